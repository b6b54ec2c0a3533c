/*
 * Builds and draws the germ and immune panels of the evolution view, the life-care button row and
 * a germ overlay on the map. BuildGerms turns a germ report and the vale's germ table into cached
 * header strings, a pool of per-strain rows and a phylogeny node list, and sets the scroll height
 * _gH. DrawGerms only reads those caches, so a build has to run before it to show current data.
 * CARE presses and map or ground clicks queue requests in _careQ, and ApplyCare drains the queue,
 * reports each outcome and calls Refresh. DrawGermMap paints the ground and water germ loads over
 * the map during repaint.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View;
using UnityEngine;

namespace Buddies.Lab
{
    internal sealed partial class LabEvolution
    {
        /// <summary>
        /// GermRow objects in _grRows are reused from build to build, and the pool only grows, so
        /// _grN, not _grRows.Count, is the number of valid rows.
        /// </summary>
        private void BuildGerms()
        {
            // Resetting first means an early return leaves an empty panel: no rows, no tree and
            // zero height.
            _grN = 0;
            _phy.Clear();
            _phyLanes = 0;
            _gH = 0f;
            // With no vale or a non-body vale, only the header is set and the summaries are
            // blanked.
            if (_v == null || !_v.BodyVale)
            {
                _grHead = "GERMS  -  a body vale only";
                _grSum1 = _grSum2 = _grSum3 = "";
                return;
            }
            GermReport g = Reports.GermReport(_v);
            // The germ table can be null before any germ has entered, so each summary below
            // branches on t.
            GermTable t = _v.Germs;
            _grHead = "GERMS  -  tiny genomes that spread, mutate and meet an immune system that remembers";
            _grSum1 = "alive " + g.Alive + "   carrying a germ " + g.Infected + " (" + Pct(g.Prevalence) + ")   sick "
                      + g.Sick + " (" + Pct(g.SickPrevalence) + ")   strains alive " + g.StrainsAlive + " of " + g.StrainsEver + " ever";
            // ByRoute is read at indices 0 to 3 as contact, food, water and ground, matching the
            // labels.
            _grSum2 = t != null
                ? "catches " + N0(g.Catches) + " (contact " + N0(t.ByRoute[0]) + ", food " + N0(t.ByRoute[1])
                  + ", water " + N0(t.ByRoute[2]) + ", ground " + N0(t.ByRoute[3]) + ")   mutant catches "
                  + N0(g.Mutants) + "   failed catches " + N0(g.SlotFails)
                : "no germ has entered this vale yet";
            _grSum3 = t != null ? "germ in the ground: " + t.Ground.Count + " cells   in the water: " + t.Water.Count + " pools / patches" : "";
            // the living strains, biggest hosts first (the top 24)
            List<GermReport.Row> li = g.Living;
            // Sorts the report's list in place: most hosts first, ties by ascending id, so the
            // order is stable between refreshes; for example, two strains with 5 hosts and ids 9
            // and 3 list id 3 first.
            li.Sort((a, b) => b.Hosts != a.Hosts ? b.Hosts.CompareTo(a.Hosts) : a.Id.CompareTo(b.Id));
            int n = Math.Min(li.Count, 24);
            for (int i = 0; i < n; i++)
            {
                GermReport.Row r = li[i];
                // The row pool grows by one only when this build needs more rows than any earlier
                // build did.
                if (_grN >= _grRows.Count) _grRows.Add(new GermRow());
                GermRow v = _grRows[_grN++];
                // If the genome string fails to parse, the swatch falls back to the dim colour.
                bool hasG = Strain.TryParse(r.Genome, out Strain sg);
                v.Hue = hasG ? StrainLook.Tint(sg) : LabStyle.Dim;
                v.SId = r.Id.ToString(IC);
                // The "from" column shows the parent id when there is one, else WILD for a wild
                // jump, else a dash.
                v.SPar = r.Parent > 0 ? r.Parent.ToString(IC) : (r.Wild ? "WILD" : "-");
                v.SHosts = r.Hosts.ToString(IC);
                v.SVir = r.Vir.ToString(IC);
                v.SRep = r.Rep.ToString(IC);
                v.SShed = r.Shed.ToString(IC);
                v.Route = r.Route;
                // Tip carries both the id text and the long tooltip, and DrawGerms draws it as the
                // id cell so hovering shows the details.
                v.Tip.text = v.SId;
                v.Tip.tooltip = "strain " + r.Id + (r.Parent > 0 ? " (a mutant of " + r.Parent + ")"
                                                     : (r.Wild ? " (jumped from the vale's wild critters)" : " (founding or arrived)"))
                    + ": attacks the " + ORG.Name(r.Trop) + ", spreads by " + RouteStr(r.Route)
                    + ". vir " + r.Vir + " (harm)  rep " + r.Rep + " (growth)  shed " + r.Shed + " (spread)  tox " + r.Tox
                    + "  likes " + r.Warm + " degrees. Hosts now " + r.Hosts + ", infections ever "
                    + r.InfEver + ", deaths " + r.Deaths + ".";
            }
            // _phy was cleared at the top, so without a germ table the tree stays empty.
            if (t != null) BuildPhylo(t, _v.Tick);
            // Height is 82 plus 22 per row (at least one, which covers the "no living strain"
            // line) plus 26 and 24, then 7 per lane plus 26 for a tree or 30 without one; for
            // example, 3 rows and 10 lanes give 82+66+26+24+70+26 = 294.
            _gH = 82f + 22f * Math.Max(1, _grN) + 26f + 24f + (_phy.Count > 0 ? (_phyLanes * 7f) + 26f : 30f);
        }

        /// <summary>
        /// Picks up to WD_TREE_MAX strains, living ones first and then dead ones, and lays them out
        /// one lane per strain in depth-first tree order, with birth and end times normalised to
        /// the span from the oldest pick to now.
        /// </summary>
        private void BuildPhylo(GermTable T, long now)
        {
            List<StrainRec> pick = new(40);
            for (int i = 0; i < T.Strains.Count; i++) if (T.Strains[i].Alive) pick.Add(T.Strains[i]);
            if (pick.Count > WD_TREE_MAX)
            {
                // too many strains alive: keep the newest
                pick.Sort((a, b) => a.Born.CompareTo(b.Born));
                pick.RemoveRange(0, pick.Count - WD_TREE_MAX);
            }
            if (pick.Count < WD_TREE_MAX)
            {
                // fill with the most recently extinct, to show the lineage's recent past
                List<StrainRec> dead = new();
                for (int i = 0; i < T.Strains.Count; i++) if (!T.Strains[i].Alive) dead.Add(T.Strains[i]);
                // The dead strains are ranked by Born, newest first, and fill only the slots that
                // remain.
                dead.Sort((a, b) => b.Born.CompareTo(a.Born));
                for (int i = 0; i < dead.Count && pick.Count < WD_TREE_MAX; i++) pick.Add(dead[i]);
            }
            // With nothing picked, _phy and _phyLanes keep the empty values BuildGerms set.
            if (pick.Count == 0) return;
            Dictionary<int, int> at = new();
            // Maps a strain id to its index in pick, so parent links resolve only among the picked
            // strains.
            for (int i = 0; i < pick.Count; i++) at[pick[i].Id] = i;
            // stable lane order = a depth-first walk of the tree (children under their parent)
            List<int>[] kid = new List<int>[pick.Count];
            List<int> roots = new();
            for (int i = 0; i < pick.Count; i++)
            {
                int pa;
                // A strain whose parent was not picked becomes a root, which keeps every pick in
                // the tree.
                if (pick[i].Parent > 0 && at.TryGetValue(pick[i].Parent, out pa))
                {
                    if (kid[pa] == null) kid[pa] = new List<int>();
                    kid[pa].Add(i);
                }
                else roots.Add(i);
            }
            // Orders siblings and roots by earlier birth, with ties broken by lower id.
            Comparison<int> older = (a, b) => pick[a].Born != pick[b].Born
                ? pick[a].Born.CompareTo(pick[b].Born) : pick[a].Id.CompareTo(pick[b].Id);
            roots.Sort(older);
            int[] lane = new int[pick.Count];
            List<int> order = new(pick.Count);
            Stack<int> st = new();
            for (int i = roots.Count - 1; i >= 0; i--) st.Push(roots[i]);
            while (st.Count > 0)
            {
                int i = st.Pop();
                // A strain's lane is its position in the walk, so a parent is always laid out
                // before its children.
                lane[i] = order.Count;
                order.Add(i);
                if (kid[i] != null)
                {
                    kid[i].Sort(older);
                    for (int c = kid[i].Count - 1; c >= 0; c--) st.Push(kid[i][c]);
                }
            }
            // t0 is the earliest birth among the picks.
            long t0 = long.MaxValue;
            for (int i = 0; i < pick.Count; i++) if (pick[i].Born < t0) t0 = pick[i].Born;
            // The span is at least 1 tick, so the division below stays finite when everything was
            // born at now.
            double span = Math.Max(1.0, now - t0);
            for (int o = 0; o < order.Count; o++)
            {
                StrainRec r = pick[order[o]];
                int pl = -1, pa; if (r.Parent > 0 && at.TryGetValue(r.Parent, out pa)) pl = lane[pa];
                // A living strain runs to now; a dead one ends at Extinct, but never before its
                // own birth.
                long end = r.Alive ? now : Math.Max(r.Born, r.Extinct);
                _phy.Add(new PhyNode
                {
                    X0 = (float)((r.Born - t0) / span), X1 = (float)((end - t0) / span),
                    Lane = o, ParentLane = pl, Hue = StrainLook.Tint(r.G), Alive = r.Alive
                });
            }
            _phyLanes = order.Count;
        }

        // ---------- the immune panel body ----------
        private void DrawImmune(Rect r)
        {
            // Without a body life selected, only a note naming the selected resident's genome kind
            // is drawn.
            if (!_conBody)
            {
                GUI.Label(new Rect(r.x, r.y + 4f, r.width, 60f), "IMMUNE: a body life only  (" + KindTag(_v.Residents[_sel]) + " genome)", LabStyle.Help);
                return;
            }
            // Content is 22 px per row plus 6, and is 18 px narrower than the view to leave room
            // for the scrollbar.
            _conScroll = GUI.BeginScrollView(r, _conScroll, new Rect(0f, 0f, r.width - 18f, _imN * 22f + 6f));
            float w = r.width - 18f;
            float labelW = FT_PH, tagW = 96f;
            // The bar keeps at least 60 px, even in a narrow panel.
            float barX = labelW + 4f, barW = Mathf.Max(60f, w - labelW - tagW - 8f);
            for (int i = 0; i < _imN; i++)
            {
                ImmRow x = _imRows[i];
                float y = i * 22f;
                // Kind 0 is a teal heading, 1 a coloured label, 2 a labelled bar with a value tag,
                // and any other kind a 16-bit pattern.
                switch (x.Kind)
                {
                    case 0: _line.normal.textColor = LabStyle.Teal; GUI.Label(new Rect(0f, y + 3f, w, 18f), x.Label, _line); break;
                    case 1: _line.normal.textColor = x.Hue; GUI.Label(new Rect(0f, y + 2f, w, 18f), x.Label, _line); break;
                    case 2:
                    {
                        float tx = 0f;
                        if (x.Swatch) { Bx(new Rect(0f, y + 6f, 8f, 10f), x.Hue); tx = 12f; }
                        _line.normal.textColor = LabStyle.Ink; GUI.Label(new Rect(tx, y + 2f, labelW - tx, 18f), x.Tip, _line);
                        var b = new Rect(barX, y + 6f, barW, 10f);
                        Bx(b, BAR_BG);
                        // The fill covers x.V of the bar width; a V of 0.5 fills half of it, inset
                        // 1 px top and bottom.
                        Bx(new Rect(b.x, b.y + 1f, b.width * x.V, b.height - 2f), x.Hue);
                        _line.normal.textColor = x.Hue; GUI.Label(new Rect(barX + barW + 4f, y + 2f, tagW, 18f), x.Text, _line);
                        break;
                    }
                    default:
                    {
                        _line.normal.textColor = LabStyle.Ink; GUI.Label(new Rect(0f, y + 2f, labelW, 18f), x.Tip, _line);
                        const int bits = 16;
                        // Sixteen cells plus three 3 px gaps need barW - 9, so each cell is that
                        // divided by 16, capped at 14 px.
                        float cell = Mathf.Min(14f, (barW - 9f) / 16f);
                        float cx = barX;
                        // The most significant bit is drawn at the left, and set bits take the row
                        // hue.
                        for (int b = bits - 1; b >= 0; b--)
                        {
                            bool on = ((x.Bits >> b) & 1) != 0;
                            Bx(new Rect(cx, y + 4f, cell - 1f, 13f), on ? x.Hue : BIT_OFF);
                            cx += cell;
                            // A gap follows bits 12, 8 and 4, and one more after bit 0 falls past
                            // the last cell.
                            if ((b & 3) == 0) cx += 3f;   // a gap after every four bits
                        }
                        _line.normal.textColor = LabStyle.Dim; GUI.Label(new Rect(barX + barW + 4f, y + 2f, tagW, 18f), x.Text, _line);
                        break;
                    }
                }
            }
            GUI.EndScrollView();
        }

        // ---------- the germ panel body ----------
        private void DrawGerms(Rect r)
        {
            // Mirrors the build's early exit, so a non-body vale gets a hint instead of the table.
            if (_v == null || !_v.BodyVale)
            {
                GUI.Label(new Rect(r.x, r.y + 4f, r.width, 60f), "GERMS: a body vale only (FOUND a vale: the founders are body lives)", LabStyle.Help);
                return;
            }
            // Scroll content height is the _gH computed by BuildGerms, so the two layouts must
            // keep the same spacing.
            _conScroll = GUI.BeginScrollView(r, _conScroll, new Rect(0f, 0f, r.width - 18f, _gH));
            float w = r.width - 18f;
            float y = 0f;
            _line.normal.textColor = LabStyle.Teal; GUI.Label(new Rect(0f, y, w, 18f), _grHead, _line); y += 20f;
            _line.normal.textColor = LabStyle.Ink; GUI.Label(new Rect(0f, y, w, 18f), _grSum1, _line); y += 20f;
            _line.normal.textColor = LabStyle.Dim; GUI.Label(new Rect(0f, y, w, 18f), _grSum2, _line); y += 20f;
            GUI.Label(new Rect(0f, y, w, 18f), _grSum3, _line); y += 22f;
            _tiny.normal.textColor = LabStyle.Dim2;
            // These header x positions match the columns drawn in each row below.
            GUI.Label(new Rect(14f, y, 40f, 16f), "strain", _tiny);
            GUI.Label(new Rect(56f, y, 40f, 16f), "from", _tiny);
            GUI.Label(new Rect(98f, y, 40f, 16f), "hosts", _tiny);
            GUI.Label(new Rect(140f, y, 70f, 16f), "spreads by", _tiny);
            GUI.Label(new Rect(212f, y, 40f, 16f), "vir", _tiny);
            GUI.Label(new Rect(254f, y, 40f, 16f), "rep", _tiny);
            GUI.Label(new Rect(296f, y, 40f, 16f), "shed", _tiny); y += 18f;
            for (int i = 0; i < _grN; i++)
            {
                GermRow v = _grRows[i];
                // The hue swatch sits left of the id at x 0, and the id column starts at 14.
                Bx(new Rect(0f, y + 5f, 8f, 11f), v.Hue);
                _line.normal.textColor = LabStyle.Ink;
                GUI.Label(new Rect(14f, y + 2f, 40f, 18f), v.Tip, _line);
                _line.normal.textColor = LabStyle.Dim; GUI.Label(new Rect(56f, y + 2f, 40f, 18f), v.SPar, _line);
                _line.normal.textColor = LabStyle.Ink; GUI.Label(new Rect(98f, y + 2f, 40f, 18f), v.SHosts, _line);
                // Route squares fill the "spreads by" column: four squares at 15 px steps.
                DrawRouteSquares(140f, y + 5f, v.Route);
                _line.normal.textColor = LabStyle.Red; GUI.Label(new Rect(212f, y + 2f, 40f, 18f), v.SVir, _line);
                _line.normal.textColor = LabStyle.Amber; GUI.Label(new Rect(254f, y + 2f, 40f, 18f), v.SRep, _line);
                _line.normal.textColor = LabStyle.Blue; GUI.Label(new Rect(296f, y + 2f, 40f, 18f), v.SShed, _line);
                y += 22f;
            }
            // This line takes the slot that _gH reserved through Math.Max(1, _grN).
            if (_grN == 0)
            {
                _line.normal.textColor = LabStyle.Dim; GUI.Label(new Rect(0f, y, w, 18f), "no living strain: the germs are gone from this vale", _line); y += 22f;
            }
            // the route legend
            Bx(new Rect(0f, y + 4f, w, 1f), LabStyle.Line); y += 8f;
            float lx = 0f;
            // Each legend entry returns the next x, 66 px further right.
            lx = LegendRoute(lx, y, ROUTE_C, "contact");
            lx = LegendRoute(lx, y, ROUTE_F, "food");
            lx = LegendRoute(lx, y, ROUTE_W, "water");
            LegendRoute(lx, y, ROUTE_G, "ground");
            y += 20f;
            _line.normal.textColor = LabStyle.Teal;
            GUI.Label(new Rect(0f, y, w, 18f), _phy.Count > 0
                ? "PHYLOGENY  (a mutant branches from its parent; time runs right; bright = alive now)"
                : "PHYLOGENY  (no strain yet)", _line);
            y += 22f;
            // the tree: lane pitch 7 px, a vertical stub joins each child to its parent's lane
            if (_phy.Count > 0 && Event.current.type == EventType.Repaint)
            {
                float pw = w - 16f;
                const float x0 = 8f;
                for (int i = 0; i < _phy.Count; i++)
                {
                    PhyNode p = _phy[i];
                    // Each lane sits 7 px below the previous one, with a 2 px top inset.
                    float ly = y + p.Lane * 7f + 2f;
                    float xa = x0 + p.X0 * pw, xb = x0 + Mathf.Max(p.X0 + 0.004f, p.X1) * pw;
                    if (p.ParentLane >= 0)
                    {
                        float py = y + p.ParentLane * 7f + 2f;
                        // The stub runs at the child's birth x between the parent and child lanes,
                        // and the extra 3 px covers the bar thickness.
                        Bx(new Rect(xa, Mathf.Min(py, ly), 1f, Mathf.Abs(ly - py) + 3f), LabStyle.Line);
                    }
                    // Extinct strains are blended 62% toward the night colour, and a tick at their
                    // end marks extinction.
                    Bx(new Rect(xa, ly, Mathf.Max(2f, xb - xa), 3f), p.Alive ? p.Hue : LabStyle.Mix(p.Hue, LabStyle.Night, 0.62f));
                    if (!p.Alive) Bx(new Rect(xb, ly - 1f, 1f, 5f), LabStyle.Dim2);   // went extinct
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Treats route as a bitmask: bit b lights square b, so route 5 (bits 0 and 2) lights the
        /// first and third squares and leaves the rest BIT_OFF.
        /// </summary>
        private void DrawRouteSquares(float x, float y, int route)
        {
            for (int b = 0; b < 4; b++) Bx(new Rect(x + b * 15f, y, 12f, 11f), (route & (1 << b)) != 0 ? ROUTE_COLS[b] : BIT_OFF);
        }
        /// <summary>
        /// Draws a colour key and its name, then returns the x where the next entry starts.
        /// </summary>
        private float LegendRoute(float x, float y, Color c, string name)
        {
            Bx(new Rect(x, y + 4f, 10f, 10f), c);
            _tiny.normal.textColor = LabStyle.Dim;
            GUI.Label(new Rect(x + 13f, y + 1f, 60f, 16f), name, _tiny);
            return x + 66f;
        }

        // ============================ LIFE CARE ============================
        // Five row buttons under the tabs. Each press queues a request; ApplyCare applies them.

        // an armed MOVE makes the player's next ground click mean "carry the buddy there"
        private void DriveGroundPick()
        {
            // The armed flag is copied into _v3 on every call, so a ground pick is consumed only
            // while a move is armed.
            if (_v3 == null) return;
            _v3.GroundPickArmed = _moveArmed;
            if (_moveArmed && _v3.TakeGroundPick(out var gx, out var gy)) FinishMove(gx, gy);
        }
        private void FinishMove(double ux, double uy)
        {
            // The move is queued as verb 4 only while the chosen sim still lives; the arm clears
            // either way.
            if (_moveSim != null && _moveSim.Alive) QueueCare(_moveSim, 4, ux, uy);
            _moveArmed = false;
            _moveSim = null;
        }

        private void MapMoveClick(Rect map, float size)
        {
            if (!_moveArmed) return;
            Event ev = Event.current;
            if (ev.type != EventType.MouseDown || ev.button != 0 || !map.Contains(ev.mousePosition)) return;
            // Converts the click to 0..1 map units with y flipped, so the bottom edge is 0; a
            // click at the map centre gives 0.5, 0.5, and the clamp pins edge clicks inside.
            double u = (ev.mousePosition.x - map.x) / size;
            double v = 1.0 - ((ev.mousePosition.y - map.y) / size);
            FinishMove(Math.Max(0, Math.Min(1, u)), Math.Max(0, Math.Min(1, v)));
            // Consuming the event stops the same click from reaching other controls.
            ev.Use();
        }
        private void DrawMoveHint(Rect r)
        {
            if (!_moveArmed) return;
            // The hint string is rebuilt only when the target sim or map mode changes, not every
            // frame.
            if (_moveHintSim != _moveSim || _moveHintMap != _map || _moveHint == null)
            {
                _moveHintSim = _moveSim; _moveHintMap = _map;
                _moveHint = "MOVE: click the " + (_map ? "map" : "ground") + " to carry " + (_moveSim != null ? NameOf(_moveSim.GenomeSeed) : "the buddy") + " there  (click MOVE again to cancel)";
            }
            string msg = _moveHint;
            // A shadow copy 1 px down and right keeps the gold text readable over the scene.
            _line.normal.textColor = TagShadow; GUI.Label(new Rect(r.x + 13f, r.y + 9f, r.width - 24f, 20f), msg, _line);
            _line.normal.textColor = LabStyle.Gold; GUI.Label(new Rect(r.x + 12f, r.y + 8f, r.width - 24f, 20f), msg, _line);
        }

        // queues a care press; ApplyCare checks that the sim is still a resident
        private void QueueCare(Sim s, int verb, double x, double y)
        {
            // A null sim is dropped here; residency is checked later in ApplyCare.
            if (s == null) return;
            _careQ.Add(new CareReq { Sim = s, Verb = verb, X = x, Y = y });
        }
        private void ApplyCare()
        {
            // Each request is rechecked when applied: the vale must exist, the sim must still be a
            // resident, and CareDoors.Apply must report success.
            if (_careQ.Count == 0) return;
            for (int i = 0; i < _careQ.Count; i++)
            {
                CareReq q = _careQ[i];
                bool ok = false;
                string why = null;
                // An exception from applying care becomes the refusal reason instead of ending the
                // loop.
                try { ok = _v != null && _v.Residents.Contains(q.Sim) && CareDoors.Apply(q.Sim, q.Verb, q.X, q.Y); }
                catch (Exception ex) { why = LabText.Ascii(ex.Message); }
                // Verb 2 gets its own refusal text about no meal being available; every other verb
                // gets a generic one.
                if (!ok && why == null) why = (q.Verb == 2) ? "no grown meal is lying anywhere" : "it could not take it just now";
                // NAMES is indexed by verb, and DrawCare uses the same indices 0 to 4 for its
                // buttons.
                string name = CareDoors.NAMES[q.Verb];
                _app.Say("EVOLUTION CARE: " + name + " " + NameOf(q.Sim.GenomeSeed) + (ok ? " -- given" : " -- did not take (" + why + ")"), ok ? MsgKind.Ok : MsgKind.Warn);
                UnityEngine.Debug.Log("[EVO-GERM] care " + name + " " + LabText.Ascii(NameOf(q.Sim.GenomeSeed)) + " tick " + (_v != null ? _v.Tick : 0).ToString(IC) + (ok ? " ok" : " refused"));
            }
            // The queue is cleared only after every request is reported, then Refresh runs once
            // for the whole batch.
            _careQ.Clear();
            Refresh();
        }

        // one row under the tabs: warm / cool / hunger / sedate / move, all engine doors.
        private void DrawCare(Rect r)
        {
            EnsureConStyles();
            Sim s = PickedLife;
            // Buttons are enabled only for a living body life that has immune state and a world.
            bool onBody = s != null && s.Alive && IsBodyLife(s) && Immune.Of(s) != null && s.World != null;
            _line.normal.textColor = LabStyle.Gold;
            GUI.Label(new Rect(r.x, r.y + 5f, 44f, 18f), "CARE", _line);
            bool prev = GUI.enabled; GUI.enabled = prev && onBody;
            const float gw = 4f;
            // The five buttons share the width left after the 48 px label, with four 4 px gaps
            // between them.
            float bw = ((r.width - 48f) - gw * 4f) / 5f;
            for (int i = 0; i < 5; i++)
            {
                var rr = new Rect(r.x + 48f + i * (bw + gw), r.y, bw, 26f);
                bool arm = (i == 4) && _moveArmed;
                if (GUI.Button(rr, new GUIContent(CareDoors.NAMES[i], CARE_TIPS[i]), arm ? LabStyle.BtnOn : LabStyle.Btn) && onBody)
                {
                    // Button 4 toggles the armed move and remembers the target; the others queue
                    // at once with zero coordinates.
                    if (i == 4) { _moveArmed = !_moveArmed; _moveSim = _moveArmed ? s : null; }   // move waits for a map click
                    else QueueCare(s, i, 0, 0);
                }
            }
            GUI.enabled = prev;
        }

        // ---------- the germ layer on the map (a body vale) ----------
        private void DrawGermMap(Rect map, float size)
        {
            // Draws only on repaint and only while the germ layer is switched on.
            if (!_germMap || Event.current.type != EventType.Repaint || _v == null) return;
            EnsureConStyles();
            GermTable T = _v.Germs;
            // The cast to UnityEngine.Object uses Unity's null check, which also treats a
            // destroyed texture as null.
            if (T == null || (UnityEngine.Object)_dot == null) return;
            int W = EnvConst.W, HH = EnvConst.H;
            // Size of one grid cell in map pixels.
            float cw = size / W, ch = size / HH;
            Color save = GUI.color;
            // the ground cells: a square per occupied cell, tinted by its strain, bright by load
            for (int i = 0; i < T.Ground.Count; i++)
            {
                EnvCell cell = T.Ground[i];
                EnvSlot best = null;
                // The cell is drawn with the strain that has the highest load among its non-null
                // slots.
                for (int s = 0; s < cell.S.Length; s++)
                { EnvSlot slot = cell.S[s]; if (slot != null && (best == null || slot.Load > best.Load)) best = slot; }
                if (best == null) continue;
                // Key is row times W plus column; with W of 64, key 130 gives column 2, row 2.
                int cx = cell.Key % W, cy = cell.Key / W;
                if (cy >= HH) continue;
                // Alpha grows with log load: load 0 gives 0.08, load 999 gives about 0.43, and it
                // caps at 0.83 from roughly 3.2 million.
                float a = Mathf.Clamp01(Mathf.Log10(best.Load + 1f) / 6.5f) * 0.75f + 0.08f;   // log load
                Color px = StrainLook.Tint(best.G); px.a = a;
                GUI.color = px;
                // Grid row 0 is drawn at the bottom of the map, and the 1 px shrink leaves a grid
                // seam.
                GUI.DrawTexture(new Rect(map.x + cx * cw, map.y + (HH - 1 - cy) * ch, cw - 1f, ch - 1f), Texture2D.whiteTexture);
            }
            // the water: a circle per pool and per patch, tinted by the loudest strain, bright by load
            for (int i = 0; i < T.Water.Count; i++)
            {
                EnvCell cell = T.Water[i];
                EnvSlot best = null;
                for (int s = 0; s < cell.S.Length; s++)
                { EnvSlot slot = cell.S[s]; if (slot != null && (best == null || slot.Load > best.Load)) best = slot; }
                if (best == null) continue;
                // Water uses the same log-load curve, scaled by FX_GAP_S with a 0.12 floor.
                float a = Mathf.Clamp01(Mathf.Log10(best.Load + 1f) / 6.5f) * FX_GAP_S + 0.12f;
                Color px = StrainLook.Tint(best.G); px.a = a;
                // Keys below 1000 name pools looked up through PoolAt; larger keys are patches
                // whose grid cell is the key minus 1000.
                if (cell.Key < 1000)
                {
                    // a pool: a circle at its engine position and size
                    if (Buddies.Evolution.Organism.Ground.PoolAt(_v, cell.Key, out PoolRead p))
                    {
                        // The radius comes from the larger pool radius relative to the vale span,
                        // scaled to map pixels, and is never below 0.7 cell.
                        float rr = Mathf.Max(cw * 0.7f, (float)(Math.Max(p.Rx, p.Ry) / _v.Span) * size);
                        float pcx = map.x + (float)p.X * size, pcy = map.y + (1f - (float)p.Y) * size;
                        // A faint blue halo marks the pool, and the strain-tinted dot inside it
                        // has 0.62 of its radius.
                        GUI.color = new Color(0.25f, 0.65f, 1f, 0.28f);
                        GUI.DrawTexture(new Rect(pcx - rr, pcy - rr, rr * 2, rr * 2), _dot);
                        GUI.color = px;
                        GUI.DrawTexture(new Rect(pcx - rr * 0.62f, pcy - rr * 0.62f, rr * 1.24f, rr * 1.24f), _dot);
                    }
                }
                else
                {
                    // The patch key decodes like a ground key once the 1000 offset is removed.
                    int tkey = cell.Key - 1000, cx = tkey % W, cy = tkey / W;
                    if (cy >= HH) continue;
                    float cx2 = map.x + (cx + 0.5f) * cw, cy2 = map.y + (HH - 1 - cy + 0.5f) * ch;
                    float rr = cw * 0.36f;
                    GUI.color = px;
                    GUI.DrawTexture(new Rect(cx2 - rr, cy2 - rr, rr * 2, rr * 2), _dot);
                }
            }
            // GUI.color is restored so later drawing is not tinted.
            GUI.color = save;
            _tiny.normal.textColor = LabStyle.Gold;
            GUI.Label(new Rect(map.x + 4f, map.y + 2f, size, 16f), "GERMS: ground cells + pools, tinted by the strain (" + T.Ground.Count + " ground, " + T.Water.Count + " water)", _tiny);
        }
    }
}

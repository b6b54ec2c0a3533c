/*
 * Builds the body console's rows for the picked life and draws the life-effect buttons, the fight
 * bench and two scripted demos over the 3-D vale. RefreshBody resets the per-read counters and
 * then calls each builder in turn. Each builder writes into reusable row pools and header strings
 * that the drawing code reads later. RefreshBench pairs the picked FORM life with its nearest
 * living FORM neighbour, and DrawBench stages or clears that duel through _v3 and shows its hit
 * points and log. The fight and groom demos are small state machines stepped each frame; they move
 * the selection, tab and speed and log their progress until they reach a final state.
 */
using System;
using System.Collections.Generic;
using Buddies.PeldeMex;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View;
using UnityEngine;

namespace Buddies.Lab
{
    // EVOLUTION: the body console's read (ORGANS, STORES, HORMONES, the AGE, IMMUNE, GERMS), the LIFE FX
    // pills over the 3-D vale, the FIGHTS tab's bench, and the bench and groom demos.
    internal sealed partial class LabEvolution
    {
        // ===================== the body console =====================

        // every body tab's rows for the picked life, rebuilt with the rest of the read
        private void RefreshBody()
        {
            // Everything is cleared before the null check, so an empty pick leaves empty tabs
            // instead of the previous life's rows.
            _hurtLines.Clear();
            // _imN is the fill mark into the pooled immune rows, so zeroing it empties that tab
            // without freeing any row objects.
            _storeN = 0; _hormN = 0; _imN = 0; _ageText = "";
            Sim r = PickedLife;
            // _conBody must be set before the builders run, because BuildOrgans and BuildImmune
            // both read it to decide whether to fill anything.
            _conBody = r != null && IsBodyLife(r);
            _conWho = r == null ? "" : NameOf(r.GenomeSeed) + "   " + KindTag(r) + (r.Alive ? "" : "   (ended)");
            // The germs tab is built ahead of the null return, so it still fills when no life is
            // picked.
            if (_con == ConTab.Germs) BuildGerms();
            if (r == null) return;
            // The chem array is fetched once and shared by the stores and hormones builders.
            float[] c = r.Chem;
            BuildOrgans(r);
            BuildHurt(r);
            BuildStores(r, c);
            BuildHormones(r, c);
            BuildAge(r);
            BuildImmune(r);
        }

        // THE ORGANS: one cell per organ in the grid's order (the born-22 grid once the genome carries
        // organs past the first seventeen), the key cell where the grid holds -1
        private void BuildOrgans(Sim r)
        {
            // A genome without a body gets only a header and a note; the cells keep whatever they
            // held before.
            if (!_conBody)
            {
                _orgHead = "ORGANS";
                _orgNote = "ORGANS: a body life only (" + KindTag(r) + " genome)";
                return;
            }
            List<OrganRow> rows = Reports.OrganReport(r);
            bool b22 = false;
            // A single organ id at or past ORG.COUNT is enough to switch the whole read to the B22
            // grid.
            foreach (var o in rows) if (o.Id >= ORG.COUNT) { b22 = true; break; }
            _grid = b22 ? ORGAN_GRID_B22 : ORGAN_GRID;
            // Cells are reallocated only when the grid length changes, for example when switching
            // between the two grids; otherwise the same objects are reused.
            if (_orgCells.Length != _grid.Length)
            {
                _orgCells = new OrgCell[_grid.Length];
                for (int i = 0; i < _orgCells.Length; i++) _orgCells[i] = new OrgCell();
            }
            // weakEff starts at 2, so the first working organ whose efficiency is below 2 takes
            // its place.
            int working = 0, present = 0; string weakest = null; double weakEff = 2;
            for (int i = 0; i < _grid.Length; i++)
            {
                var cell = _orgCells[i];
                int id = _grid[i];
                // A -1 slot is the key cell and is skipped, so its contents are left untouched.
                if (id < 0) continue;
                OrganRow o = null;
                // This is a linear search per cell; an organ missing from the report stays null
                // and is drawn as absent.
                foreach (var q in rows) if (q.Id == id) { o = q; break; }
                cell.Name = o != null ? o.Name : ORG.Name(id);
                // The hue is chosen by id modulo the palette length, so ids beyond the palette
                // repeat colours.
                cell.Hue = SRC_HUE[id % SRC_HUE.Length];
                // An organ counts as absent when it is unreported, or reported as neither present
                // nor dead; a dead organ still counts as present and is drawn as failed.
                cell.Absent = o == null || (!o.Present && !o.Dead);
                cell.Dead = o != null && o.Dead;
                if (cell.Absent || o == null)
                {
                    cell.Stl = cell.Ltl = 0f; cell.Eff = ""; cell.Foot = "not in this body"; cell.FootHue = LabStyle.Dim2;
                    cell.Edge = LabStyle.Outline; cell.HasSrc = false;
                    continue;
                }
                present++;
                cell.Stl = (float)o.Stl; cell.Ltl = (float)o.Ltl;
                cell.Eff = Pct(o.Eff);
                // the upkeep class: paid in full, short, or starved
                cell.FootHue = o.PaidPct >= 99.5 ? LabStyle.Dim : o.PaidPct >= 60 ? LabStyle.Amber : LabStyle.Red;
                // A dead organ shows FAILED in place of its paid share.
                cell.Foot = cell.Dead ? "FAILED" : "paid " + o.PaidPct.ToString("0", IC) + "%"
                    + (o.TopSource != null ? "  " + o.TopSource : "");
                cell.HasSrc = o.TopSource != null;
                cell.Edge = o.Vital ? LabStyle.Mix(LabStyle.Line, LabStyle.Gold, 0.5f) : LabStyle.Line;
                if (!cell.Dead) working++;
                // Only working organs compete for weakest, and the strict < keeps the earlier
                // organ in grid order on a tie.
                if (!cell.Dead && o.Eff < weakEff) { weakEff = o.Eff; weakest = o.Name; }
            }
            // working counts present organs that are not dead, giving for example "14 of 17
            // working".
            _orgHead = "ORGANS  -  " + working + " of " + present + " working";
            // weakest stays null when no present organ is working.
            _orgNote = weakest != null ? "the weakest: " + weakest + " at " + Pct(weakEff) + " of its function" : "no organ working";
        }

        // THE IMMUNE read: the fever, the infections, the antibody memory and the Mhc genes
        private void BuildImmune(Sim r)
        {
            // The fill mark is reset again so that a call made on its own also starts from the
            // first pooled row.
            _imN = 0;
            if (!_conBody) return;
            ImmuneReport rep = Reports.ImmuneReport(r);
            ImHead("SICKNESS + FEVER");
            // The signal runs from 0 to 255 and is scaled to the bar; it turns red at 128, so a
            // signal of 200 gives a red bar about 0.78 full.
            ImBar("sickness", rep.Signal / 255f, rep.Signal >= 128 ? LabStyle.Red : LabStyle.Amber, rep.Signal + "/255",
                "the immune signal: fever, fatigue and sleep follow it", false);
            // A negative fever is clamped to 0, so neither the bar nor the text ever shows a drop
            // below the setpoint.
            float fev = (float)Math.Max(0d, rep.Fever);
            // The bar shows the fever as a fraction of FEVER_MAX, clamped to 0..1, and it turns
            // red from 10 upward.
            ImBar("fever", Mathf.Clamp01(fev / (float)GermTune.FEVER_MAX), fev >= 10f ? LabStyle.Red : LabStyle.Amber,
                "+" + fev.ToString("0.0", IC), "the setpoint above 128 (" + rep.SetPoint.ToString("0.0", IC) + "); the body is at "
                + rep.BodyTemp.ToString("0.0", IC), false);
            ImHead("INFECTIONS (" + rep.Infections.Count + ")   caught " + rep.Caught + ", cleared " + rep.Cleared);
            if (rep.Infections.Count == 0) ImLine("no germ in this body", LabStyle.Dim);
            foreach (var inf in rep.Infections)
            {
                Color hue = Strain.TryParse(inf.Genome, out Strain g) ? StrainLook.Tint(g) : LabStyle.Dim;
                // The load is drawn on a log scale, log10(load+1)/6: a load of 999 fills half the
                // bar, and a million or more fills all of it.
                ImBar("strain " + inf.Id, Mathf.Clamp01(Mathf.Log10(inf.Load + 1f) / 6f), hue, N0(inf.Load),
                    "attacks the " + inf.OrganName + ", " + inf.Ticks + " ticks in", true);
            }
            ImHead("ANTIBODY MEMORY (" + rep.Memory.Count + " of 16)   half-life " + rep.MemHalfLife + " ticks");
            if (rep.Memory.Count == 0) ImLine("nothing remembered yet", LabStyle.Dim);
            // Memories that came from the carrier are tagged as such after their titre.
            foreach (var m in rep.Memory) ImBits("signature", m.Sig, LabStyle.Teal, "titre " + m.Titre + (m.Maternal ? " (from its carrier)" : ""));
            ImHead("MHC GENES   heterozygosity " + rep.Heterozygosity.ToString("0.00", IC));
            // Loci are shown numbered from 1, each with the count of its set bits.
            for (int i = 0; i < rep.Mhc.Length; i++) ImBits("locus " + (i + 1), rep.Mhc[i], LabStyle.Green, Immune.Popcount(rep.Mhc[i]) + " bits");
        }

        /// <summary>
        /// Pooled rows: the list grows only when the fill mark reaches its end, and every field is
        /// reset so that a reused row carries nothing over from the last read; kind 0 is a head, 1
        /// a line, 2 a bar and 3 a bit row.
        /// </summary>
        private ImmRow ImRow(int kind)
        {
            if (_imN >= _imRows.Count) _imRows.Add(new ImmRow());
            ImmRow x = _imRows[_imN++];
            x.Kind = kind; x.Label = x.Text = x.Note = ""; x.V = 0f; x.Hue = Color.white; x.Swatch = false; x.Bits = 0;
            return x;
        }
        private void ImHead(string text) { ImRow(0).Label = text; }
        private void ImLine(string text, Color hue) { ImmRow x = ImRow(1); x.Label = text; x.Hue = hue; }
        private void ImBar(string label, float v, Color hue, string text, string note, bool swatch)
        {
            ImmRow x = ImRow(2);
            // V is clamped here as well, so callers may pass any value; a null note becomes empty
            // and doubles as the tooltip.
            x.Label = label; x.V = Mathf.Clamp01(v); x.Hue = hue; x.Text = text; x.Note = note ?? ""; x.Swatch = swatch;
            x.Tip.text = label; x.Tip.tooltip = x.Note;
        }
        private void ImBits(string label, int bits, Color hue, string text)
        {
            ImmRow x = ImRow(3);
            // Only the low 16 bits are kept for drawing.
            x.Label = label; x.Bits = bits & 0xFFFF; x.Hue = hue; x.Text = text;
            x.Tip.text = label; x.Tip.tooltip = text;
        }

        // ===================== the LIFE FX pills over the 3-D =====================

        private void DrawFx(Rect r)
        {
            // Nothing is drawn until the vale and a built 3-D view both exist.
            if (_v == null || _v3 == null || !_v3.Built) return;
            // The width fits six 82 px buttons at an 86 px pitch plus 4; the panel grows to 52 px
            // tall when a caption is showing.
            var panel = new Rect(r.x + 12f, r.y + 8f, 6 * 86f + 4f, _fxCap.Length > 0 ? 52f : 30f);
            // _fxHover is updated on every GUI event, before any button is handled.
            _fxHover = panel.Contains(Event.current.mousePosition);
            // The backdrop is painted only on Repaint, tinted to FX_GAP_S alpha, and GUI.color is
            // restored afterwards so the buttons are not tinted.
            if (Event.current.type == EventType.Repaint)
            {
                Color was = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, FX_GAP_S);
                GUI.DrawTexture(new Rect(panel.x - 3f, panel.y - 3f, panel.width + 6f, panel.height + 6f), LabStyle.TexDeep);
                GUI.color = was;
            }
            float x = panel.x, y = panel.y;
            bool on = GUI.enabled;
            // The step buttons are disabled when nothing is living; the saved flag in on is
            // restored at the end.
            GUI.enabled = on && Living() > 0;
            if (GUI.Button(new Rect(x, y, 82f, 24f), FxLinkC, _fxStep == FxStep.Link ? LabStyle.BtnOn : LabStyle.Btn)) FxPress(FxStep.Link);
            x += 86f;
            if (GUI.Button(new Rect(x, y, 82f, 24f), FxCompileC, _fxStep == FxStep.Compile ? LabStyle.BtnOn : LabStyle.Btn)) FxPress(FxStep.Compile);
            x += 86f;
            if (GUI.Button(new Rect(x, y, 82f, 24f), FxFailC, _fxStep == FxStep.Fail ? LabStyle.BtnOn : LabStyle.Btn)) FxPress(FxStep.Fail);
            x += 86f;
            if (GUI.Button(new Rect(x, y, 82f, 24f), FxBootC, _fxStep == FxStep.Boot ? LabStyle.BtnOn : LabStyle.Btn)) FxPress(FxStep.Boot);
            x += 86f;
            if (GUI.Button(new Rect(x, y, 82f, 24f), FxLoopC, _fxLoop ? LabStyle.BtnOn : LabStyle.Btn))
            {
                // Pressing LOOP or STOP while the demo runs marks the demo as stopped by the user.
                if (_fxDemo) _fxDemoStopped = true;
                FxLoopStart(FxPickedOrFirst());
            }
            x += 86f;
            // STOP is enabled only while a step is running.
            GUI.enabled = on && _fxStep != FxStep.None;
            if (GUI.Button(new Rect(x, y, 82f, 24f), FxStopC, LabStyle.Btn))
            {
                if (_fxDemo) _fxDemoStopped = true;
                FxStop(null);
            }
            GUI.enabled = on;
            if (_fxCap.Length > 0)
            {
                // The caption is drawn twice: a shadow offset by 1 px, then the gold text on top.
                _line.normal.textColor = TagShadow;
                GUI.Label(new Rect(panel.x + 1f, y + 29f, panel.width, 20f), _fxCap, _line);
                _line.normal.textColor = LabStyle.Gold;
                GUI.Label(new Rect(panel.x, y + 28f, panel.width, 20f), _fxCap, _line);
            }
        }

        // ===================== the FIGHTS tab's bench =====================
        // Two FORM lives' war reads fought beside the vale on the 3-D view's bench (ghosts: the lives
        // are never written): the picked buddy against the living FORM adult standing nearest it.

        private int _bcPartner = -1;
        /// <summary>
        /// _bcLine is the status text shown above the bench buttons; _bcPartner is an index into
        /// _v.Residents, and -1 means no partner.
        /// </summary>
        private string _bcLine = "";

        private void RefreshBench()
        {
            // The partner is reset first, so every early return leaves no partner and the BENCH
            // button disabled.
            _bcPartner = -1;
            Sim p = PickedLife;
            if (_v == null || p == null || !p.Alive || !FormGenome.Is(p) || p.World == null)
            { _bcLine = "pick a living FORM buddy: the bench fights it against the FORM buddy nearest it"; return; }
            // Squared distances are compared, so no square root is needed; on a tie the strict <
            // keeps the lower index.
            double best = double.MaxValue;
            for (int i = 0; i < _v.Residents.Count; i++)
            {
                Sim o = _v.Residents[i];
                // The picked life itself is skipped by its _sel index, along with any life that is
                // dead, has no place or is not FORM.
                if (i == _sel || o == null || !o.Alive || o.World == null || !FormGenome.Is(o)) continue;
                double dx = o.World.X - p.World.X, dy = o.World.Y - p.World.Y, d = dx * dx + dy * dy;
                if (d < best) { best = d; _bcPartner = i; }
            }
            _bcLine = _bcPartner < 0 ? NameOf(p.GenomeSeed) + " has no other living FORM buddy to meet"
                : NameOf(p.GenomeSeed) + "  vs  " + NameOf(_v.Residents[_bcPartner].GenomeSeed) + "  (the nearest FORM buddy)";
        }

        private bool BenchShown { get { return _v3 != null && _v3.BenchOn; } }

        /// <summary>
        /// This must stay in step with the y advances in DrawBench; for example, three log lines
        /// give 72 + 44 + 54 + 20 + 14 = 204.
        /// </summary>
        private float BenchBlockH()
        {
            float h = 22f + 20f + 30f;
            if (BenchShown) h += 44f + Mathf.Max(1, _v3.BenchLogN) * 18f + 20f;
            else if (_v3 != null && !string.IsNullOrEmpty(_v3.BenchWhy)) h += 20f;
            return h + 14f;
        }

        private void DrawBench(ref float y, float w)
        {
            MdHead(ref y, w, "THE BENCH  -  two FORM lives' war reads fight beside the vale (the lives are never written)");
            _line.normal.textColor = _bcPartner >= 0 ? LabStyle.Ink : LabStyle.Dim2;
            GUI.Label(new Rect(8f, y, w - 8f, 18f), _bcLine, _line);
            y += 20f;
            bool on = GUI.enabled;
            // BENCH is enabled only when a partner exists and the 3-D view is built.
            GUI.enabled = on && _bcPartner >= 0 && _v3 != null && _v3.Built;
            if (GUI.Button(new Rect(8f, y, 120f, 24f), new GUIContent("BENCH", "stage the duel on the 3-D vale's bench: " + EvoValeView.BENCH_COPY), LabStyle.BtnPri))
            {
                // BenchStage returns false when it refuses, and BenchWhy holds the reason, which
                // is reported as an error.
                if (_v3.BenchStage(_sel, _bcPartner)) _app.Say("EVOLUTION: the bench -- " + _v3.BenchNameA + " vs " + _v3.BenchNameB, MsgKind.Done);
                else _app.Say("EVOLUTION: the bench -- " + LabText.Ascii(_v3.BenchWhy ?? "?"), true);
            }
            GUI.enabled = on && BenchShown;
            if (GUI.Button(new Rect(132f, y, 90f, 24f), new GUIContent("CLEAR", "take the bench's ghosts away"), LabStyle.Btn)) _v3.BenchClear();
            GUI.enabled = on;
            y += 30f;
            if (BenchShown)
            {
                HpBar(ref y, w, _v3.BenchNameA, _v3.BenchHpA + " / " + _v3.BenchMaxA, _v3.BenchHpA, _v3.BenchMaxA, FI_A);
                HpBar(ref y, w, _v3.BenchNameB, _v3.BenchHpB + " / " + _v3.BenchMaxB, _v3.BenchHpB, _v3.BenchMaxB, FI_B);
                // With no log entries, a placeholder takes one 18 px row, matching the Max(1, …)
                // in BenchBlockH.
                if (_v3.BenchLogN == 0) { _line.normal.textColor = LabStyle.Dim2; GUI.Label(new Rect(8f, y, w - 8f, 18f), "the first strike comes in a moment", _line); y += 18f; }
                for (int i = 0; i < _v3.BenchLogN; i++)
                {
                    // The coloured tick marks which side struck: actor 0 uses FI_A, any other uses
                    // FI_B.
                    Bx(new Rect(0f, y + 3f, 3f, 12f), _v3.BenchLogActor[i] == 0 ? FI_A : FI_B);
                    // Entry 0 is the line the fight demo logs for each new turn, and it is drawn
                    // brighter than the rest.
                    _line.normal.textColor = i == 0 ? LabStyle.Ink : LabStyle.Dim;
                    GUI.Label(new Rect(8f, y, w - 8f, 18f), _v3.BenchLog[i] ?? "", _line);
                    y += 18f;
                }
                _line.normal.textColor = LabStyle.Teal;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), _v3.BenchEnd ?? "", _line);
                y += 20f;
            }
            else if (_v3 != null && !string.IsNullOrEmpty(_v3.BenchWhy))
            {
                _line.normal.textColor = LabStyle.Amber;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), LabText.Ascii(_v3.BenchWhy), _line);
                y += 20f;
            }
            y += 14f;
        }

        // THE FIGHT DEMO (FightDemoArg): once the FORM vale's adults stand and the 3-D is built, the
        // best-matched pair (FdPairs) is staged on the bench, the FIGHTS tab opens on the first of them,
        // and every bench turn is logged until the duel ends; then the vale pauses.
        private int _fgState, _fgLogged, _fgTry;
        /// <summary>
        /// _fgState runs 0 staging, 1 fighting, 2 ending and 3 done; _fgWait accumulates dt before
        /// staging, and _fgT0 and _fgEndT hold the stage and end times.
        /// </summary>
        private float _fgWait, _fgT0, _fgEndT;

        private void DriveFightDemo(float dt)
        {
            // State 3 is final, and once there nothing else runs.
            if (!FightDemoArg || _fgState >= 3 || _v == null) return;
            float now = Time.unscaledTime;
            if (_fgState == 0)
            {
                _fgWait += dt;
                // The demo waits at least 2 s and for a built 3-D view, and gives up after 20 s.
                if (_fgWait < 2f || _v3 == null || !_v3.Built) { if (_fgWait > 20f) { _fgState = 3; Debug.Log("[EVO-FIGHT] demo: no 3-D vale to stage the bench on -- the demo stops"); } return; }
                List<FdPair> pairs = FdPairs();
                // _fgTry walks the pair list one pair per frame, and the demo stops once the list
                // is exhausted.
                if (_fgTry >= pairs.Count)
                {
                    _fgState = 3;
                    Debug.Log("[EVO-FIGHT] demo: " + (pairs.Count == 0 ? "no two living adult FORM lives" : "no pair could be staged") + " -- the demo stops");
                    return;
                }
                // A refused pair still uses up its try, so the next frame moves on to the next
                // pair of a freshly built list.
                FdPair p = pairs[_fgTry++];
                // Selection, tab, scroll and map are set and refreshed before staging, so the
                // FIGHTS tab shows the first life of the pair.
                _sel = p.A; _con = ConTab.Fights; _conScroll = Vector2.zero; _map = false;
                Refresh();
                if (!_v3.BenchStage(p.A, p.B)) { Debug.Log("[EVO-FIGHT] demo: the bench refused a pair: " + LabText.Ascii(_v3.BenchWhy ?? "?")); return; }
                // Speed index 1 runs the duel; the end of the demo sets it back to 0 to pause.
                _fgState = 1; _fgT0 = now; _fgLogged = 0; _speedIx = 1;
                Debug.Log("[EVO-FIGHT] demo +0.0 s: the bench stages " + LabText.Ascii(_v3.BenchNameA) + " vs " + LabText.Ascii(_v3.BenchNameB)
                          + " (|ln power ratio| " + p.Score.ToString("0.000", IC) + "); the FIGHTS tab is open");
                return;
            }
            float t = now - _fgT0;
            if (_fgState == 1)
            {
                // The tab is forced back to FIGHTS on every frame of the duel.
                _con = ConTab.Fights;
                if (!_v3.BenchOn) { _fgState = 3; Debug.Log("[EVO-FIGHT] demo +" + t.ToString("0.0", IC) + " s: the bench went away -- " + LabText.Ascii(_v3.BenchWhy ?? "cleared")); return; }
                long played = _v3.BenchTurnsPlayed;
                // A line is logged only when the played-turn count passes the last one logged.
                if (played > _fgLogged && _v3.BenchLogN > 0)
                {
                    _fgLogged = (int)played;
                    Debug.Log("[EVO-FIGHT] demo +" + t.ToString("0.0", IC) + " s: turn " + _v3.BenchTurn + "  " + LabText.Ascii(_v3.BenchLog[0] ?? "")
                              + "  HP " + _v3.BenchHpA + "/" + _v3.BenchMaxA + " vs " + _v3.BenchHpB + "/" + _v3.BenchMaxB);
                }
                // The duel counts as over when the bench is no longer live and has an end text;
                // otherwise it times out after 300 s.
                if (!_v3.BenchLive && !string.IsNullOrEmpty(_v3.BenchEnd))
                {
                    _fgState = 2; _fgEndT = now;
                    Debug.Log("[EVO-FIGHT] demo +" + t.ToString("0.0", IC) + " s: " + LabText.Ascii(_v3.BenchEnd));
                }
                else if (t > 300f) { _fgState = 3; Debug.Log("[EVO-FIGHT] demo: the duel did not end in 300 s -- the demo stops"); }
                return;
            }
            // State 2 lingers 8 s after the end before pausing the vale.
            if (now - _fgEndT > 8f) { _fgState = 3; _speedIx = 0; Debug.Log("[EVO-FIGHT] demo done; the vale is paused on the FIGHTS tab"); }
        }

        // ===================== the groom demo =====================

        // THE GROOM DEMO's vale: mind founders (grooming is a mind behaviour), stood in a row 2 u apart so
        // each has a neighbour in reach
        private ValeShared FoundGroomDemo(List<string> seeds)
        {
            ValeShared v = EvoVale.Found(_home, seeds, _lifeScale, "sgwhc", "lab-evolution-" + _deed, EvoFounders.Mind);
            // The founders stand 2 u apart so each one has a neighbour within reach.
            int placed = PlaceRow(v, 2.0);
            ValeShared.Snapshot(v);
            Debug.Log("[EVO-GROOM] demo setup: mind vale of " + v.Residents.Count + " founders; " + placed + " stood in a row 2 u apart");
            return v;
        }

        // THE GROOM DEMO (GroomDemoArg): at 10x it follows each groomer it sees -- selected, the pair framed
        // -- and logs every new groom and a status line every 5 s; after 120 s the vale pauses.
        private int _gmState, _gmSeen;
        private float _gmWait, _gmT0, _gmStat;
        /// <summary>
        /// _gmFollow holds the last pair followed as "groomer&gt;groomed" seeds.
        /// </summary>
        private string _gmFollow;

        private void DriveGroomDemo(float dt)
        {
            // State 2 is final, and nothing runs until the 3-D view is built.
            if (!GroomDemoArg || _gmState >= 2 || _v == null || _v3 == null || !_v3.Built) return;
            float now = Time.unscaledTime;
            if (_gmState == 0)
            {
                _gmWait += dt;
                // The demo waits 1.5 s before starting.
                if (_gmWait < 1.5f) return;
                // Speed index 2 is the pace the log calls 10x; FrameGroomPair has the view frame
                // both lives of a groom.
                _gmState = 1; _gmT0 = now; _gmStat = 0f; _speedIx = 2; _map = false; _con = ConTab.Mind;
                _v3.FrameGroomPair = true;
                Debug.Log("[EVO-GROOM] demo +0.0 s: vale of " + _v.Residents.Count + " (tick " + _v.Tick.ToString(IC) + "); speed 10x; following whoever grooms");
                return;
            }
            float t = now - _gmT0;
            int groomers = 0;
            for (int i = 0; i < _v.Residents.Count; i++)
            {
                Sim s = _v.Residents[i];
                if (!IsGrooming(s)) continue;
                groomers++;
                // A groom already being followed is skipped so the camera does not refocus on it
                // every frame, and the break follows at most one new groom per frame.
                string key = s.GenomeSeed + ">" + s.GroomSeed;
                if (key == _gmFollow) continue;
                _gmFollow = key; _gmSeen++;
                _sel = i; Refresh();
                // The old selection is cleared before the groomer is selected and zoomed to.
                _v3.SetSelected(-1, false); _v3.SetSelected(i, true); _v3.ZoomTo(9f, 1f);
                Debug.Log("[EVO-GROOM] demo +" + t.ToString("0.0", IC) + " s: " + LabText.Ascii(NameOf(s.GenomeSeed)) + " grooms "
                          + LabText.Ascii(NameOf(s.GroomSeed)) + " (groom #" + _gmSeen + ", its " + s.GroomN + "th)");
                break;
            }
            // _gmStat starts at 0, so the first status line comes at t = 0 and then one every 5 s.
            if (t >= _gmStat)
            {
                _gmStat = t + 5f;
                Debug.Log("[EVO-GROOM] demo +" + t.ToString("0.0", IC) + " s: tick " + _v.Tick.ToString(IC) + "  grooming now " + groomers
                          + "  drawn leaning " + _v3.GroomersNow + "  groom frames " + _v3.GroomFramesDrawn + "  grooms followed " + _gmSeen);
            }
            // After 120 s the speed is set to 0, which pauses the vale.
            if (t > 120f) { _gmState = 2; _speedIx = 0; Debug.Log("[EVO-GROOM] demo done: " + _gmSeen + " grooms followed; the vale is paused"); }
        }
    }
}

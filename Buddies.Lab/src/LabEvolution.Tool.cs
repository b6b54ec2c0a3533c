/*
 * Builds the lab's evolution workshop display from the current vale `_v`. `Refresh` turns the
 * residents, the ledger and the clock into cached rows and strings (`_rows`, `_counts`, `_ended`,
 * `_clock`, `_detail`), and the draw methods mostly read those caches. `DrawTool` lays out two
 * button strips that pick the deed, founder count, speed and view, and that found, save, open a
 * buddy or add a wanderer. `DrawViewport` draws one of three views: the wide brain, the name and
 * clock overlay over the 3-D view, or the 2-D map with things, germs, residents and the ALIVE
 * chart. Clicking a map dot sets `_sel` and refreshes at once; `EnsureStyles` must run before any
 * drawing that uses `_mono`, `_line` or `_tag`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Buddies.PeldeMex;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View;
using UnityEngine;

namespace Buddies.Lab
{
    /// <summary>
    /// The Vale workshop on the LAB's numbers: the EVOLUTION engine running an
    /// evolving lineage in the vale.
    ///
    /// FOUND a vale (a built-in deed, N founders); the clock runs at 1x / 10x /
    /// 1000x bioticks a second of the vale's own pace (3 a second), or as fast as
    /// it goes under a 12 ms/frame budget; every buddy is a dot on the ground with
    /// its name, every thing a mark; click a dot for the buddy. OPEN ON BUDDY shows
    /// the picked one on the BUDDY station. SAVE CHECKPOINT writes the cycling
    /// runner's format (vale.json + every resident).
    ///
    /// The 2-D map is the MAP; the 3-D vale -- every buddy's body and acting, the
    /// ground, sky, plants, critters, homes and things -- is the 3-D button,
    /// Buddies.Evolution.View.EvoValeView on the rig; MAP: GERMS puts the vale's
    /// disease on the map (germ loads tinted by strain).
    /// </summary>
    internal sealed partial class LabEvolution
    {
        /// <summary>
        /// Rebuilds every cached display string and row from `_v`. With no vale it empties the rows
        /// and the detail and stops, leaving the counts, the clock and the other tabs as they were.
        /// </summary>
        private void Refresh()
        {
            // The next refresh time is set first, on unscaled time, so the empty-vale return also
            // reschedules and a changed Unity timescale does not change the refresh rate.
            _refreshAt = Time.unscaledTime + 0.25f;
            if (_v == null) { _rows = new Row[0]; _detail = ""; return; }

            // One row per resident in resident order, so row i always describes `_v.Residents[i]`
            // and `_sel` indexes both.
            var rows = new Row[_v.Residents.Count];
            for (int i = 0; i < rows.Length; i++)
            {
                var r = _v.Residents[i];
                // The stage index is clamped into the table, so an out-of-range index shows the
                // first or last stage instead of throwing.
                string stage = Norvanor.LIFE_STAGES[Mathf.Clamp(r.LifeStageIdx, 0, Norvanor.LIFE_STAGES.Length - 1)];
                // Fraction of lifespan used; `Math.Max(1, ...)` avoids dividing by zero when
                // `Lifespan` is 0 or negative. Bio 1500 of Lifespan 6000 gives 0.25, shown as
                // "25.0% of life".
                double life = (double)r.Clocks.Bio / Math.Max(1, r.Lifespan);
                Color c;
                // A genome with no assigned hue falls back to teal.
                if (!_hues.TryGetValue(r.GenomeSeed, out c)) c = LabStyle.Teal;
                // A living resident's line ends with its link tag if it has one, else "asleep",
                // else its clamped last action. An ended one shows its cause ("?" when null) and
                // nothing after.
                rows[i] = new Row
                {
                    Seed = r.GenomeSeed,
                    Name = NameOf(r.GenomeSeed),
                    Hue = c,
                    Alive = r.Alive,
                    Line = "G" + Link.GenOf(r).ToString(IC) + "  "
                         + (r.Alive ? stage.ToUpperInvariant()
                                    : "ENDED (" + (r.DeathCause ?? "?") + ")") + "  "
                         + (life * 100).ToString("0.0", IC) + "% of life  -  "
                         + (r.Alive ? (LinkTag(r)
                              ?? (Mind.IsAsleep(r) ? "asleep"
                                                   : Norvanor.ACTIONS[Mathf.Clamp(r.LastAction, 0, Norvanor.ACTIONS.Length - 1)]))
                                        : ""),
                    Kind = KindTag(r),
                    Drinking = IsDrinking(r),
                    Grooming = IsGrooming(r)
                };
                // `IllMark` writes the three illness fields straight into the array element
                // through out parameters.
                IllMark(r, out rows[i].Ill, out rows[i].Fever, out rows[i].IllHue);
            }
            // The finished array is swapped in whole, so the draw code never reads a half-filled
            // set of rows.
            _rows = rows;

            // the ledger's numbers
            var L = _v.Ledger;
            // Session link counts, shown at the end of the counts line.
            var ls = Link.Stats(_v);
            int lFirst = 0, lFail = 0;
            // Ledger births split on `Ok`: successes count as first executions, the rest as failed
            // compiles. With no ledger both stay 0.
            if (L != null) foreach (var b in L.Births) { if (b.Ok) lFirst++; else lFail++; }
            int alive = 0, gen = 0;
            foreach (var r in _v.Residents)
                if (r.Alive) { alive++; int g = Link.GenOf(r); if (g > gen) gen = g; }
            // Deaths fall back to 0 when there is no ledger.
            _counts = "alive " + alive.ToString(IC) + "  -  GEN up to " + gen.ToString(IC)
                + "  -  first executions " + lFirst.ToString(IC) + "  -  failed compiles " + lFail.ToString(IC)
                + "  -  deaths " + ((L != null) ? L.Deaths.Count : 0).ToString(IC)
                + "  -  links " + ls.Links.ToString(IC) + " (this session; asks " + ls.Asks.ToString(IC) + ")";
            // the life log: the newest three deaths
            if (L != null && L.Deaths.Count > 0)
            {
                // The list is rebuilt from scratch each refresh.
                _ended.Clear();
                // Walks the deaths from newest to oldest and stops after three.
                for (int i = L.Deaths.Count - 1; i >= 0 && _ended.Count < 3; i--)
                {
                    var d = L.Deaths[i];
                    // Percent of life at death, with "?" when the lifespan is not positive: Bio
                    // 4500 of 6000 gives "75". The young count is appended only when above zero.
                    _ended.Add("tick " + d.Tick.ToString(IC) + "  " + NameOf(d.Id)
                        + " (G" + d.Gen.ToString(IC) + ") -- " + (d.Cause ?? "?")
                        + " at " + (d.Lifespan > 0 ? (100.0 * d.Bio / d.Lifespan).ToString("0", IC) : "?")
                        + "% of life" + (d.Children > 0 ? ", " + d.Children.ToString(IC) + " young" : ""));
                }
                // `_endedN` keeps the total death count; `_ended` keeps only the newest three.
                _endedN = L.Deaths.Count;
            }
            else
            {
                // With no ledger, or an empty one, the newest three entries of `_deaths` are shown
                // instead.
                _ended.Clear();
                for (int i = _deaths.Count - 1; i >= 0 && _ended.Count < 3; i--) _ended.Add(_deaths[i]);
                // In this fallback case the total comes from `_deaths`.
                _endedN = _deaths.Count;
            }
            // the clock: ticks and the vale's own time
            double hours = _v.Tick / 3.0 / 3600.0;
            // Vale hours assume 3 ticks a second at 1x: tick 32400 gives 32400 / 3 / 3600 = 3.00
            // h. The rate and per-tick cost come from `_rateShown` and `_stepMs`.
            _clock = "tick " + _v.Tick.ToString(IC) + "  (" + hours.ToString("0.00", IC) + " h of vale time at 1x)  -  "
                + _rateShown.ToString("0", IC) + " ticks/s  -  " + _stepMs.ToString("0.00", IC) + " ms a tick";
            // the picked buddy's details
            _detail = Detail();
            // The other tabs refresh in the same pass, so every panel shows the same tick.
            RefreshBrain();
            RefreshBody();
            RefreshMind();
            RefreshWords();
            RefreshFormTab();
            RefreshFights();
        }

        /// <summary>
        /// Builds the picked buddy's multi-line text. It relies on `Refresh` having already
        /// returned when `_v` is null.
        /// </summary>
        private string Detail()
        {
            // An out-of-range `_sel`, including the -1 of no pick, gives the prompt instead of a
            // detail.
            if (_sel < 0 || _sel >= _v.Residents.Count)
                return "pick a buddy on the map or in the list";
            var r = _v.Residents[_sel];
            var s = r.Chem;
            var sb = new System.Text.StringBuilder();
            // The short seed needs `GenomeSeed` to be at least 12 characters long.
            sb.Append(NameOf(r.GenomeSeed)).Append("   ").Append(r.GenomeSeed.Substring(0, 12)).Append("...\n");
            // A missing genome or meta shows "?" for species and sex and 0 genes.
            sb.Append("species ").Append(r.Genome != null && r.Genome.Meta != null ? r.Genome.Meta.Species : "?")
                .Append("  -  genome ").Append(r.Genome != null ? r.Genome.Genes.Count : 0).Append(" genes  -  sex ")
                .Append(r.Genome != null && r.Genome.Meta != null ? r.Genome.Meta.Sex : "?").Append("\n");
            // A living buddy shows its stage in capitals; an ended one shows its cause, or "?"
            // when the cause is null.
            sb.Append(r.Alive ? Norvanor.LIFE_STAGES[r.LifeStageIdx].ToUpperInvariant() : "ENDED: " + (r.DeathCause ?? "?"))
                .Append("  -  biotick ").Append(r.Clocks.Bio.ToString(IC)).Append(" of ").Append(r.Lifespan.ToString(IC))
                .Append("  -  day ").Append(r.Days)
                .Append("  -  ").Append(Mind.IsAsleep(r) ? "asleep" : "awake").Append("\n");
            // A missing brain shows 0 neurons and 0 dendrites; the action index is clamped as in
            // the row line.
            sb.Append("brain ").Append(r.Brain != null ? r.Brain.NeuronCount : 0).Append(" neurons, ")
                .Append(r.Brain != null ? r.Brain.DendCount : 0).Append(" dendrites  -  doing: ")
                .Append(Norvanor.ACTIONS[Mathf.Clamp(r.LastAction, 0, Norvanor.ACTIONS.Length - 1)]).Append("\n\n");
            // Each `Bar` reads one fixed slot of the `Chem` array, three bars per line; the label
            // is the name the display gives that slot.
            sb.Append(Bar("glucose", s[1])).Append(Bar("ATP", s[2])).Append(Bar("reserve", s[24])).Append('\n');
            sb.Append(Bar("hunger", s[16])).Append(Bar("fatigue", s[17])).Append(Bar("pain", s[18])).Append('\n');
            sb.Append(Bar("fear", s[19])).Append(Bar("lonely", s[20])).Append(Bar("bored", s[21])).Append('\n');
            sb.Append(Bar("curious", s[22])).Append(Bar("mastery", s[23])).Append(Bar("toxin", s[7])).Append('\n');
            sb.Append(Bar("adrenalin", s[9])).Append(Bar("cortisol", s[10])).Append(Bar("serotonin", s[11])).Append('\n');
            sb.Append(Bar("dopamine", s[12])).Append(Bar("oxytocin", s[13])).Append(Bar("lymph", s[25])).Append('\n');
            // The link section goes into the same builder, between the bars and the life log.
            LinkDetail(r, sb);
            sb.Append("\nLIFE LOG\n");
            // Only the last eight log entries are listed, newest first. With 20 entries, first is
            // 12 and i runs from 19 down to 12.
            int first = Math.Max(0, r.LifeLog.Count - 8);
            for (int i = r.LifeLog.Count - 1; i >= first; i--)
            {
                var e = r.LifeLog[i];
                // A `firstExecution` entry whose note does not already begin with "first
                // execution" is shown as exactly that. Other entries show `Note`, else `Kind`,
                // else nothing.
                string note = (e.Kind == "firstExecution" && !(e.Note ?? "").StartsWith("first execution", StringComparison.Ordinal))
                    ? "first execution" : (e.Note ?? e.Kind ?? "");
                // The tick is right-aligned to seven characters so the notes line up in the
                // monospace face.
                sb.Append("  ").Append(e.T.ToString(IC).PadLeft(7)).Append("  ").Append(LabText.Ascii(note)).Append('\n');
            }
            return sb.ToString();
        }

        // the link state of a buddy: linking, compiling, first execution or recovery
        private string LinkTag(Sim r)
        {
            // An ongoing link takes priority: a resident found in the vale's link list shows
            // LINKING with its progress, whatever else is true.
            if (_v.Links != null && Link.LinkIndex(_v, r.GenomeSeed) >= 0)
            {
                // `ViewOf` takes the resident's index, found by `IndexOf`.
                var v = Link.ViewOf(_v, _v.Residents.IndexOf(r));
                return "LINKING " + (v.LinkT * 100).ToString("0", IC) + "%";
            }
            var lk = r.Link;
            // No link state means no tag; the caller then shows sleep or the action.
            if (lk == null) return null;
            if (lk.Compiling)
            {
                // Progress uses a span of at least 1 to avoid dividing by zero. With CompileStart
                // 100, CompileEnd 300 and tick 150, this gives 50 / 200, shown as "25%".
                long span = Math.Max(1L, lk.CompileEnd - lk.CompileStart);
                return "COMPILING " + (100.0 * (_v.Tick - lk.CompileStart) / span).ToString("0", IC) + "%";
            }
            // Shown for 18 ticks after birth; a negative `BornTick` means no birth is recorded.
            if (lk.BornTick >= 0 && _v.Tick - lk.BornTick <= 18) return "FIRST EXECUTION";
            // Recovery shows only above 20; lower values give no tag.
            if (lk.Recovery > 20) return "in recovery";
            return null;
        }

        /// <summary>
        /// Appends the buddy's generation, its parents with their kinship F, its link chemistry
        /// bars and its link counters.
        /// </summary>
        private void LinkDetail(Sim r, System.Text.StringBuilder sb)
        {
            var s = r.Chem;
            var lk = r.Link;
            var dip = r.Diploid;
            sb.Append("\nTHE LINK  -  GEN ").Append(Link.GenOf(r).ToString(IC));
            // With birth parents it names carrier and sire and their kinship. Diploid without a
            // birth record means a GEN 0 recovered seed; no diploid adds nothing.
            if (dip != null && dip.Birth != null)
                sb.Append("  -  child of ").Append(NameOf(dip.Birth.CarrierId))
                  .Append(" + ").Append(NameOf(dip.Birth.SireId))
                  .Append("  -  F ").Append(Link.Kinship(_v, dip.Birth.CarrierId, dip.Birth.SireId).ToString("0.###", IC));
            else if (dip != null) sb.Append("  -  recovered from a scanned seed (GEN 0)");
            var rp = r.Rep;
            sb.Append("  -  acts ").Append(rp.A.ToString(IC)).Append(", drives ").Append(rp.D.ToString(IC)).Append('\n');
            sb.Append(Bar("link", s[33])).Append(Bar("hormone", s[36])).Append(Bar("nurture", s[34])).Append('\n');
            // `PartnerSig` is capped at 255 to fit the 0 to 255 scale `Bar` expects.
            sb.Append(Bar("recovery", s[37])).Append(Bar("store", s[39])).Append(Bar("partner", (float)Math.Min(255, r.PartnerSig))).Append('\n');
            if (lk != null)
            {
                if (lk.Compiling)
                {
                    long span = Math.Max(1L, lk.CompileEnd - lk.CompileStart);
                    // The same progress as in `LinkTag`, but shown to one decimal here.
                    sb.Append("COMPILING ").Append((100.0 * (_v.Tick - lk.CompileStart) / span).ToString("0.0", IC))
                      .Append("%  -  ").Append(lk.Young != null ? lk.Young.Count : 0).Append(" young by ")
                      .Append(NameOf(lk.CompileSire))
                      .Append(lk.CompileFail >= 0 ? "  -  it will not finish (a failed compile)" : "").Append('\n');
                }
                sb.Append("links ").Append(lk.Links.ToString(IC)).Append("  -  compiles ").Append(lk.Compiles.ToString(IC))
                  .Append("  -  young ").Append(lk.Children.ToString(IC)).Append("  -  failed compiles ").Append(lk.Failed.ToString(IC))
                  .Append("  -  fed its young ").Append(lk.Fed.ToString(IC)).Append("  -  tended ").Append(lk.Tended.ToString(IC));
                // Recovery and operator bond are appended only when positive.
                if (lk.Recovery > 0) sb.Append("  -  recovery ").Append(lk.Recovery.ToString("0", IC)).Append(" (half-life ").Append(lk.RecoveryHl.ToString("0", IC)).Append(")");
                if (lk.OperatorBond > 0) sb.Append("  -  imprinted on you ").Append(lk.OperatorBond.ToString(IC));
                sb.Append('\n');
            }
        }

        /// <summary>
        /// Renders a 0 to 255 value as a ten-cell bar plus its rounded number.
        /// </summary>
        private static string Bar(string name, float v)
        {
            // Fill is value / 255 × 10, rounded: 128 gives 5.02, so 5 cells. The clamp keeps
            // out-of-range values from breaking the bar's fixed width.
            int filled = Mathf.Clamp(Mathf.RoundToInt(v / 255f * 10f), 0, 10);
            // The name is padded to 10 characters and the number to 3, so bars line up in columns
            // with the monospace face.
            return name.PadRight(10) + new string('#', filled) + new string('.', 10 - filled) + " " + Mathf.RoundToInt(v).ToString(IC).PadLeft(3) + "   ";
        }

        // The checkpoint sources: every vale dir under LogRoot with a meta.txt (the
        // cycling runner's own), and each one's state/ subdir -- newest folder first.
        private void ScanCheckpoints()
        {
            // Collected paths use forward slashes.
            var found = new List<String>();
            try
            {
                // Top-level folders are ordered by last write time, newest first; ties are broken
                // by name, descending.
                if (Directory.Exists(LogRoot))
                    foreach (var root in Directory.GetDirectories(LogRoot).OrderByDescending(
                                 (Func<string, System.DateTime>)(d => Directory.GetLastWriteTimeUtc(d)))
                             .ThenByDescending(d => d, StringComparer.Ordinal))
                    {
                        // A top-level folder counts if it holds a meta.txt itself.
                        if (File.Exists(Path.Combine(root, "meta.txt"))) found.Add(root.Replace('\\', '/'));
                        // Subfolders are taken in ordinal name order. Each can add itself and its
                        // state/ folder, so one vale can give two entries.
                        foreach (var vale in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
                        {
                            if (File.Exists(Path.Combine(vale, "meta.txt")))
                                found.Add(vale.Replace('\\', '/'));
                            string st = Path.Combine(vale, "state");
                            if (File.Exists(Path.Combine(st, "meta.txt")))
                                found.Add(st.Replace('\\', '/'));
                        }
                        // The limit of 24 is checked only after a whole top-level folder, so the
                        // list can pass 24.
                        if (found.Count >= 24) break;
                    }
            }
            catch { /* an unreadable disk: the list keeps what was found */ }
            // Assigned even after an exception, so the list keeps whatever was found before the
            // failure.
            _checkpoints = found;
        }

        /// <summary>
        /// Builds the three text styles once. `_mono` is the guard because all three are created
        /// together.
        /// </summary>
        private void EnsureStyles()
        {
            if (_mono != null) return;
            // Uses the small style when no monospace face is set.
            _mono = new GUIStyle(LabStyle.Mono ?? LabStyle.Small); // the monospace face (deterministic columns)
            _mono.wordWrap = false; _mono.clipping = TextClipping.Clip; _mono.fontSize = 12; _mono.richText = false;
            _line = new GUIStyle(LabStyle.Small);
            _line.wordWrap = false; _line.clipping = TextClipping.Clip; _line.fontSize = 12;
            _tag = new GUIStyle(LabStyle.Small);
            // The name tag overflows its 220 px cell instead of clipping, so long names stay
            // whole.
            _tag.wordWrap = false; _tag.clipping = TextClipping.Overflow; _tag.fontSize = 13;
            _tag.fontStyle = FontStyle.Bold; _tag.alignment = TextAnchor.LowerCenter; _tag.richText = false;
        }

        // THE 3-D VALE: every buddy's name over its head; the clock at the foot,
        // the input line under it.
        private void Draw3D(Rect r)
        {
            // Labels are drawn on repaint only; they handle no input.
            if (Event.current.type != EventType.Repaint) return;
            var rows = _rows;
            // Bounded by both counts, because the rows and the 3-D view can hold different numbers
            // of residents between refreshes.
            int n = Math.Min(rows.Length, _v3.Count);
            Vector2 vp = default(Vector2);
            for (int i = 0; i < n; i++)
            {
                // `LabelVp` gives a viewport point from 0 to 1; when it returns false, no name is
                // drawn.
                if (!_v3.LabelVp(i, out vp)) continue;
                // The cell is 220 px wide, centred on the point, with its bottom 2 px above it. In
                // a 1000 × 600 rect at the origin, vp (0.5, 0.5) gives a cell at x 390, y 278.
                var cell = new Rect(r.x + vp.x * r.width - 110f, r.y + vp.y * r.height - 22f, 220f, 20f);
                // A name is skipped when the bottom centre of its cell falls outside the viewport.
                if (!r.Contains(new Vector2(cell.center.x, cell.yMax))) continue;
                // A shadow copy is drawn 1 px down and right, then the coloured name: gold when
                // picked, ink when alive, dim when ended.
                _tag.normal.textColor = TagShadow;
                GUI.Label(new Rect(cell.x + 1f, cell.y + 1f, cell.width, cell.height), rows[i].Name, _tag);
                _tag.normal.textColor = (i == _sel) ? LabStyle.Gold : (rows[i].Alive ? LabStyle.Ink : LabStyle.Dim2);
                GUI.Label(cell, rows[i].Name, _tag);
            }
            // The clock sits 44 px above the bottom, with the help line in the 20 px below it;
            // both get the same 1 px shadow.
            var clockCell = new Rect(r.x + 12f, r.yMax - 44f, r.width - 24f, 20f);
            var helpCell = new Rect(clockCell.x, clockCell.y + 20f, clockCell.width, 20f);
            _line.normal.textColor = TagShadow;
            GUI.Label(new Rect(clockCell.x + 1f, clockCell.y + 1f, clockCell.width, clockCell.height), _clock, _line);
            GUI.Label(new Rect(helpCell.x + 1f, helpCell.y + 1f, helpCell.width, helpCell.height), HELP_3D, _line);
            _line.normal.textColor = LabStyle.Ink;
            GUI.Label(clockCell, _clock, _line);
            _line.normal.textColor = LabStyle.Dim;
            GUI.Label(helpCell, HELP_3D, _line);
            // Bubbles, thought card and move hint are drawn after the names, so they lie on top.
            DrawWordBubbles(r);
            DrawThoughtCard(r);
            DrawMoveHint(new Rect(r.x, r.y, r.width, 24f));
        }

        /// <summary>
        /// Lays out two strips of buttons. x advances by each button's width plus a gap, and y
        /// moves down one row for the second strip.
        /// </summary>
        public void DrawTool(Rect r)
        {
            EnsureStyles();
            float x = r.x + 10f, y = r.y + 6f, h = 28f;
            GUI.Label(new Rect(x, y, 66f, h), "FOUND", LabStyle.Head); x += 66f;
            // line 1: the deeds, the numbers, FOUND and the views
            foreach (var d in EvoVale.DEEDS)
            {
                // The picked deed is highlighted. Clicking only selects it; the vale is founded by
                // FOUND.
                if (GUI.Button(new Rect(x, y, 84f, h), new GUIContent(d.ToUpperInvariant(),
                        "the built-in deed " + d + " -- FOUND starts a fresh vale of it"), d == _deed ? LabStyle.BtnOn : LabStyle.Btn)) _deed = d;
                x += 87f;
            }
            x += 8f;
            foreach (int n in ROSTERS)
            {
                // Founder counts come from `ROSTERS`; the picked one is highlighted.
                if (GUI.Button(new Rect(x, y, 40f, h), new GUIContent(n.ToString(IC), n.ToString() + " founders (the golden seeds)"), n == _nRes ? LabStyle.BtnOn : LabStyle.Btn)) _nRes = n;
                x += 43f;
            }
            x += 6f;
            if (GUI.Button(new Rect(x, y, 96f, h), new GUIContent("FOUND", "found a fresh vale of the picked deed with the picked number of founders (today's buddies in the Evolution engine)"), LabStyle.BtnPri))
            {
                // Founds a vale from the picked deed and count, then asks the lab to lay out
                // again.
                Found(); LabGui.Relayout();
            }
            x += 106f;
            // Flips a static flag that the next found reads; the current vale is unchanged.
            if (GUI.Button(new Rect(x, y, 56f, h), new GUIContent("BABY", "found the next vale's GEN 0 as babies (off: adolescents -- the default)"), EvoVale.FoundBabies ? LabStyle.BtnOn : LabStyle.Btn)) EvoVale.FoundBabies = !EvoVale.FoundBabies;
            x += 62f;
            if (GUI.Button(new Rect(x, y, 56f, h), new GUIContent("3-D", "the vale in the real 3-D vale look: every buddy's body and acting, the ground, sky, plants, critters, homes and things -- drag = orbit, right-drag = pan, wheel = zoom, click a buddy to follow it"), !_map ? LabStyle.BtnOn : LabStyle.Btn))
            {
                _map = false;
                // The 3-D view is built lazily: only when a vale exists and the view is missing or
                // not yet built.
                if (_v != null && (_v3 == null || !_v3.Built)) Rebuild3D();
            }
            x += 59f;
            if (GUI.Button(new Rect(x, y, 60f, h), new GUIContent("MAP", "the 2-D population map: every buddy a dot with its name, the things, the ALIVE chart"), _map ? LabStyle.BtnOn : LabStyle.Btn))
                _map = true;
            // line 2: the speeds and the runner's format
            x = r.x + 10f; y += h + 6f;
            GUI.Label(new Rect(x, y, 66f, h), "SPEED", LabStyle.Head); x += 66f;
            for (int i = 0; i < SPEEDS.Length; i++)
            {
                // Index 4 is labelled as the frame-budget speed and a speed of 0 as stopping the
                // clock. Other tooltips give the multiple of 3 bioticks a second.
                if (GUI.Button(new Rect(x, y, 64f, h), new GUIContent(SPEED_NAMES[i],
                        (i == 4) ? "as fast as " + STEP_BUDGET_MS.ToString() + " ms of each frame allows" : (SPEEDS[i] == 0 ? "stop the clock" : SPEEDS[i].ToString() + " x the vale's 3 bioticks a second")), i == _speedIx ? LabStyle.BtnOn : LabStyle.Btn)) _speedIx = i;
                x += 67f;
            }
            x += 10f;
            // `GUI.enabled` is saved, so SAVE and OPEN ON BUDDY are greyed out with no vale; it is
            // restored after ADD WANDERER.
            bool on = GUI.enabled; GUI.enabled = on && _v != null;
            if (GUI.Button(new Rect(x, y, 150f, h), new GUIContent("SAVE CHECKPOINT", "write this vale (vale.json + every resident) to D:/Buddies/logs/evolution\\lab-<time> -- the runner's format"), LabStyle.Btn)) SaveCheckpoint();
            x += 154f;
            bool picked = _v != null && _sel >= 0 && _sel < _v.Residents.Count;
            // `picked` is tested after the button call, so without a valid pick a click does
            // nothing.
            if (GUI.Button(new Rect(x, y, 120f, h), new GUIContent("OPEN ON BUDDY", "show the picked buddy on the BUDDY station, close up (its body read -- in E0 the body is still drawn from the seed)"), LabStyle.Btn) && picked)
            { _app.Buddy.Seeds = _v.Residents[_sel].GenomeSeed; _app.Buddy.Rebuild(true); _app.GoTo(StyleLabApp.Station.Buddy); }
            x += 128f;
            // ADD WANDERER is enabled only for a vale flagged `Vivarium`.
            GUI.enabled = on && _v != null && _v.Vivarium;
            if (GUI.Button(new Rect(x, y, 128f, h), new GUIContent("ADD WANDERER", "a GEN 0 wanderer from a fresh recovered seed first-executes and joins the vale at its edge -- new blood for its lineages"), LabStyle.Btn))
                AddWanderer();
            GUI.enabled = on;
            x += 136f;
            // Turning the germ layer on also switches to the map; turning it off leaves the view
            // as it is.
            if (GUI.Button(new Rect(x, y, FT_PH, h), new GUIContent("MAP: GERMS",
                    "on the 2-D MAP: germ loads on the ground cells and the pools, tinted by the strain (switches to the MAP)"),
                    _germMap ? LabStyle.BtnOn : LabStyle.Btn))
            { _germMap = !_germMap; if (_germMap) _map = true; }
            x += 108f;
            _line.normal.textColor = LabStyle.Dim;
            // `_source` fills whatever width is left at the end of the second strip.
            GUI.Label(new Rect(x, y + 4f, r.xMax - x - 6f, h), _source, _line);
        }

        /// <summary>
        /// Draws one view per call, in priority order: wide brain, then the 3-D overlay, then the
        /// 2-D map.
        /// </summary>
        public void DrawViewport(Rect r)
        {
            EnsureStyles();
            // With a vale and `BrainWide` set, the wide brain takes the whole viewport.
            if (_v != null && BrainWide) { DrawBrainWide(r); return; }
            // THE 3-D VALE: the world is drawn by the rig's own 3-D view; over it
            // the names, the clock and the input line
            if (_v != null && !_map && _v3 != null && _v3.Built && _v3.Shown)
            {
                // The overlay draws labels only; the world itself comes from the rig's 3-D view.
                Draw3D(r);
                DrawFx(r);
                DrawThoughtKey(r);
                DrawWordsKey(r);
                return;
            }
            // From here on the 2-D map is drawn; this is also the fallback when 3-D is chosen but
            // not built or shown.
            LabStyle.Fill(r, LabStyle.TexDeep);
            if (_v == null)
            {
                // Without a vale, only the help line is shown.
                GUI.Label(new Rect(r.x + 20f, r.y + 20f, r.width - 40f, 60f), "no vale -- FOUND one in the strip above", LabStyle.Help);
                return;
            }
            // With 3-D picked but not shown, `_v3Line` is shown in amber at the foot.
            if (!_map && _v3Line != null)
            {
                _line.normal.textColor = LabStyle.Amber;
                GUI.Label(new Rect(r.x + 12f, r.yMax - 24f, r.width - 24f, 20f), _v3Line, _line);
            }
            // The grid is square, sized by the smaller of width and height; 70 px of height is
            // left for the chart and caption.
            float cell = Mathf.Min(r.width - 24f, r.height - 70f);
            var grid = new Rect(r.x + 12f, r.y + 12f, cell, cell);
            // The ground texture is drawn only when it exists.
            if (Event.current.type == EventType.Repaint && _gridTex != null) GUI.DrawTexture(grid, _gridTex);
            if (Event.current.type == EventType.Repaint)
            {
                // the vale's things: a small mark on the cell, a food in amber,
                // a toy in blue, anything else dim.
                var ws = _v.Objects;
                for (int i = 0; i < ws.Count; i++)
                {
                    var o = ws[i];
                    // Absent or carried objects have no mark.
                    if (!o.Present || o.Carried) continue;
                    // The kind index is range-checked; an unknown kind gets no info and is drawn
                    // dim.
                    var info = (o.Kind >= 0 && o.Kind < Norvanor.KIND_INFO.Length) ? Norvanor.KIND_INFO[o.Kind] : null;
                    Color c = (info != null && info.Ingestible) ? LabStyle.Amber
                              : (info != null && info.Playable) ? LabStyle.Blue : LabStyle.Dim2;
                    // World positions are mapped from 0 to 1 onto the grid, with y flipped so 0 is
                    // at the bottom. Y 0.25 on a 400 px grid lands 300 px below the top.
                    var dot = new Rect(grid.x + (float)o.X * cell - 2.5f, grid.y + (1f - (float)o.Y) * cell - 2.5f, 5f, 5f);
                    var old = GUI.color; GUI.color = c;
                    GUI.DrawTexture(dot, Texture2D.whiteTexture);
                    GUI.color = old;
                }
            }
            // Germs are drawn over the things and under the buddies.
            DrawGermMap(grid, cell);
            MapMoveClick(grid, cell);
            var rows = _rows;
            // Bounded by both counts, because a resident added since the last refresh has no row
            // yet.
            for (int i = 0; i < _v.Residents.Count && i < rows.Length; i++)
            {
                var r2 = _v.Residents[i];
                var w = r2.World;
                // Residents with no `World` position are not drawn and cannot be clicked.
                if (w == null) continue;
                float px = grid.x + (float)w.X * cell;
                float py = grid.y + (1f - (float)w.Y) * cell;
                // The picked dot is 16 px instead of 12, with a 22 px gold halo drawn behind it.
                float d = (i == _sel) ? 16 : 12;
                var dotR = new Rect(px - d / 2, py - d / 2, d, d);
                if (Event.current.type == EventType.Repaint && _dot != null)
                {
                    var old = GUI.color;
                    if (i == _sel) { GUI.color = LabStyle.Gold; GUI.DrawTexture(new Rect(px - 11, py - 11, 22, 22), _dot); }
                    // Ended residents are drawn in a grey halfway between the dim and night
                    // colours.
                    GUI.color = rows[i].Alive ? rows[i].Hue : LabStyle.Mix(LabStyle.Dim2, LabStyle.Night, .5f);
                    GUI.DrawTexture(dotR, _dot);
                    GUI.color = old;
                }
                _line.normal.textColor = rows[i].Alive ? LabStyle.Ink : LabStyle.Dim2;
                // The names are not limited to repaint, unlike the dots.
                GUI.Label(new Rect(px + 9, py - 9, 180, 18), rows[i].Name, _line);
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0)
                {
                    // The hit box is 20 px around the centre. `Use` marks the event as handled, so
                    // among overlapping dots the lowest index wins.
                    if (new Rect(px - 10, py - 10, 20, 20).Contains(Event.current.mousePosition))
                    { _sel = i; Refresh(); Event.current.Use(); }
                }
            }
            // the ALIVE chart: one bar per 300 ticks, full = every resident alive
            var strip = new Rect(grid.x, grid.yMax + 8f, cell, 30f);
            // Only the bars are limited to repaint; the strip background is filled on every event.
            LabStyle.Fill(strip, LabStyle.TexPanel);
            // The chart needs at least two samples.
            if (Event.current.type == EventType.Repaint && _alive.Count > 1)
            {
                // A full bar means as many alive as there are residents now, at least 1.
                int target = Math.Max(1, _v.Residents.Count);
                // All samples share the strip width, so bars get narrower as history grows.
                float bw = strip.width / Math.Max(1, _alive.Count);
                var old = GUI.color; GUI.color = LabStyle.Green;
                for (int i = 0; i < _alive.Count; i++)
                {
                    // Bar height is its share of the target: 6 alive of 8 on a 30 px strip gives
                    // 22.5 px.
                    float h = strip.height * (_alive[i] / (float)target);
                    GUI.DrawTexture(new Rect(strip.x + i * bw, strip.yMax - h, Mathf.Max(1f, bw), h), Texture2D.whiteTexture);
                }
                GUI.color = old;
            }
            _line.normal.textColor = LabStyle.Dim;
            // The caption repeats the clock under the chart.
            GUI.Label(new Rect(grid.x, strip.yMax + 2f, r.width - 24f, 20f), "ALIVE (every 300 ticks)   " + _clock, _line);
            DrawMoveHint(new Rect(r.x, r.yMax - 52f, r.width, 24f));
        }
    }
}

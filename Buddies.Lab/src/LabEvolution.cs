/*
 * Builds the picked life's console column and runs the body demo. BuildHurt writes text lines into
 * _hurtLines, BuildAge composes _ageText, and BuildStores and BuildHormones fill pooled BarRow
 * lists through NewRow and its Head, Band, Level and Drive wrappers. Each Build* starts counting
 * from _storeN or _hormN and stores the new count back, so that count has to be zero before a
 * fresh build or the rows pile up after the old ones. DrawConTabs and DrawConsole then pick a tab
 * and draw those rows. DriveBodyDemo runs once per frame, picks a body life, cycles the tabs and
 * logs its drinking.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Buddies.Evolution;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View;
using UnityEngine;
using Organism = Buddies.Evolution.Organism;

namespace Buddies.Lab
{
    using static LabStyle;
    using static LabText;

    // The picked life's console column and the body demo.

    internal sealed partial class LabEvolution
    {
        /// <summary>
        /// Adds nothing unless the life has a hurt record and a body genome. Otherwise it adds a
        /// summary line, a worst-pain line when Binding reports one, each wound or "no wounds", the
        /// organ lines and a closing tally.
        /// </summary>
        private void BuildHurt(Sim r)
        {
            // THE BODY: the pain and wound lines -- shown only on a body genome.
            Organism.HurtLife h = Organism.Hurt.Of(r);
            // Both checks are needed, because everything below reads h and the body-only chem
            // slots.
            if (h == null || !Organism.FormGenome.Is(r)) return;
            float[] c = r.Chem;
            // The optional clauses appear only past their thresholds: bleeding above 0.001 a tick,
            // lung water above 0.5 and mobility below 0.999. A Mobility of 0.75 shows "walks at
            // 75%".
            _hurtLines.Add("THE HURT  -  pain " + h.Pain.ToString("0", IC) + ", relief " + h.Relief.ToString("0", IC)
                + ", reflex " + h.Reflex.ToString("0", IC) + "  |  blood " + c[392].ToString("0", IC)
                + (h.Bleeding > 0.001 ? " (bleeding " + h.Bleeding.ToString("0.00", IC) + " a tick)" : "")
                + (h.LungWater > 0.5 ? "  |  water in the lungs " + h.LungWater.ToString("0", IC) : "")
                + "  |  mend " + c[240].ToString("0", IC)
                + "  |  error load " + h.ErrorLoad.ToString("0.0", IC)
                + (h.Mobility < 0.999 ? "  |  walks at " + (h.Mobility * 100).ToString("0", IC) + "%" : ""));
            int work, bind; string broken;
            // work and bind index straight into REGIONS and KINDS. A broken name longer than 24
            // characters is cut to its first 8, so a 30-character name shows 8 characters and a
            // 20-character one shows in full.
            if (Organism.BodyPain.Binding(r, out work, out bind, out broken))
                _hurtLines.Add("worst pain: " + Organism.BodyPart.REGIONS[work] + ", "
                    + Organism.BodyPain.KINDS[bind] + (broken != null ? " (" + (broken.Length > 24 ? broken.Substring(0, 8) : broken) + ")" : ""));
            List<string> ws = Organism.Hurt.WoundLines(r);
            // An empty wound list still gets a line, so the wound section never disappears
            // silently.
            if (ws.Count == 0) _hurtLines.Add("no wounds");
            for (int i = 0; i < ws.Count; i++) _hurtLines.Add("  " + ws[i]);
            // THE ORGANS: the part by part hurt and what it costs the whole
            List<string> og = Organism.BodyOrganelles.Lines(r);
            for (int i = 0; i < og.Count; i++) _hurtLines.Add(og[i]);
            // Healed, Tended, Cared and Falls always print, while bite infections print only when
            // there has been at least one.
            _hurtLines.Add("taken: " + h.Wounds.Count.ToString() + " open records, " + h.Healed.ToString() + " healed, tended "
                + h.Tended.ToString() + "x, operator care " + h.Cared.ToString() + "x, falls " + h.Falls.ToString()
                + (h.WoundInfections > 0 ? ", germs through a bite " + h.WoundInfections.ToString() + "x" : ""));
        }

        // the producer name -> its DMG index, -1 when not one we kill by
        private static int SourceIx(string name)
        {
            // Matching is exact and case-sensitive (ordinal), and the first match wins if names
            // repeat. Null or empty gives -1 without scanning.
            if (string.IsNullOrEmpty(name)) return -1;
            for (int i = 0; i < DMG.NAMES.Length; i++)
                if (string.Equals(DMG.NAMES[i], name, StringComparison.Ordinal)) return i;
            return -1;
        }

        // ...one bar row from the pool (index advanced by each Build*)
        private BarRow NewRow(List<BarRow> list, ref int n)
        {
            // The pool grows only when n reaches its size, so rows are reused from build to build.
            // Each field is reset because a reused row still holds its last build's values.
            if (n >= list.Count) list.Add(new BarRow());
            BarRow r = list[n++];
            // Hi = -1 is the "no band" value that Level also sets. Tip is not reset here; Tips
            // rewrites it for the live rows.
            r.Header = false; r.Label = r.Text = r.Note = ""; r.V = 0; r.Lo = 0; r.Hi = -1; r.Hue = Teal;
            return r;
        }
        // every row's hover text is its label with its note as the tooltip,
        // so a cell that clips still reads in full
        private static void Tips(List<BarRow> list, int n)
        {
            // Only the first n rows are touched, so pooled rows past the count keep stale tips but
            // are not drawn as live.
            for (int i = 0; i < n; i++) { BarRow r = list[i]; r.Tip.text = r.Label; r.Tip.tooltip = r.Note; }
        }
        private BarRow Head(List<BarRow> list, ref int n, string text)
        { BarRow r = NewRow(list, ref n); r.Header = true; r.Label = text; return r; }
        // a 0 to 255 stock on its healthy band (the shaded window)
        private BarRow Band(List<BarRow> list, ref int n, string label, float v, float lo, float hi, string note)
        {
            BarRow r = NewRow(list, ref n);
            // Raw stocks map onto 0..1 by dividing by 255 and clamping. Glucose 130 gives V of
            // about 0.51, and its band 105..215 gives Lo of about 0.41 and Hi of about 0.84.
            r.Label = label; r.V = Mathf.Clamp01(v / 255f);
            r.Lo = Mathf.Clamp01(lo / 255f); r.Hi = Mathf.Clamp01(hi / 255f);
            r.Text = Mathf.RoundToInt(v).ToString(IC); r.Note = note ?? "";
            // The colour is red at or below 0.5 (an empty stock), amber under lo, teal over hi and
            // green inside the band. With the fat band 80..160, 70 is amber, 120 is green and 200
            // is teal.
            r.Hue = v <= 0.5f ? Red : v < lo ? Amber : v > hi ? Teal : Green;
            return r;
        }
        // a 0 to 255 stock against a fixed scale (no band)
        private BarRow Level(List<BarRow> list, ref int n, string label, float v, Color hue, string note)
        {
            BarRow r = NewRow(list, ref n);
            r.Label = label; r.V = Mathf.Clamp01(v / 255f); r.Hi = -1;
            r.Text = Mathf.RoundToInt(v).ToString(IC); r.Hue = hue; r.Note = note ?? "";
            return r;
        }
        // a drive rising toward "full": quiet until ok, then the bar climbs
        private BarRow Drive(List<BarRow> list, ref int n, string label, float v, float ok, string note)
        {
            BarRow r = NewRow(list, ref n);
            r.Label = label; r.V = Mathf.Clamp01(v / 255f);
            // The shaded window runs from 0 up to ok, so a quiet drive sits inside it.
            r.Lo = 0f; r.Hi = Mathf.Clamp01(ok / 255f);
            r.Text = Mathf.RoundToInt(v).ToString(IC); r.Note = note ?? "";
            // The colour is green up to ok, amber between ok and FD_TOTAL_S, and red at or past
            // it. For toxin with ok 20, a value of 15 is green.
            r.Hue = v <= ok ? Green : v < FD_TOTAL_S ? Amber : Red;
            return r;
        }

        // ---- STORES + HUNGERS (a body genome; the healthy band is in the note) ----
        private void BuildStores(Sim r, float[] c)
        {
            // The rows come from the shared pool, and n continues from the stored count.
            List<BarRow> rows = _storeRows;
            int n = _storeN;
            // A life without a body gets a zero count and no rows at all.
            if (!_conBody) { _storeN = 0; return; }
            double mass = Organism.Body.Mass(r);
            // Gut capacity scales with the cube root of mass, so mass 1 gives 200 and mass 8 gives
            // 400. Past 255 the line clamps to the bar's right end.
            float gutCap = (float)(200.0 * System.Math.Pow(mass, 1.0 / 3.0));
            Head(rows, ref n, "STORES  (shaded = the healthy band)");
            Band(rows, ref n, "glucose", c[1], 105f, 215f, "blood sugar: hungry under 105, digestion waits over 215");
            Band(rows, ref n, "glycogen", c[24], FT_PH, 200f, "the liver's quick store");
            Band(rows, ref n, "fat", c[46], 80f, 160f, "the long store: hunger rises under 80");
            Band(rows, ref n, "amino", c[47], 40f, 160f, "protein hunger begins under ~30");
            // The muscle band's low edge is 128 times the mass, so mass 1.5 gives 192. At mass 2
            // or above it reaches 255 and the band collapses to the bar's end.
            Band(rows, ref n, "muscle", c[FT_GN], (float)(128.0 * mass), 255f,
                "full speed from " + Mathf.RoundToInt((float)(128.0 * mass)).ToString(IC) + " at this size");
            Band(rows, ref n, "water", c[41], 145f, 195f, "thirst under 145; a full body refuses a draught");
            Head(rows, ref n, "GUT  (digesting)");
            // The four gut pools are drawn one by one and also summed for the fullness row.
            float gs = c[42], gc = c[43], gf = c[44], gp = c[45];
            float gutTot = gs + gc + gf + gp;
            Level(rows, ref n, "sugar", gs, Blue, "fast: becomes glucose");
            Level(rows, ref n, "starch", gc, Blue, "slow: becomes glucose");
            Level(rows, ref n, "fat", gf, Blue, "becomes fat");
            Level(rows, ref n, "protein", gp, Blue, "becomes amino acids");
            // Built by hand rather than through Band, because it is measured against gutCap and
            // shows "total/cap". 210 against a cap of 200 reads "210/200" in amber.
            BarRow gr = NewRow(rows, ref n);
            gr.Label = "gut full"; gr.V = Mathf.Clamp01(gutTot / 255f);
            gr.Lo = 0f; gr.Hi = Mathf.Clamp01(gutCap / 255f);
            gr.Text = Mathf.RoundToInt(gutTot).ToString(IC) + "/" + Mathf.RoundToInt(gutCap).ToString(IC);
            gr.Hue = gutTot > gutCap ? Amber : Green;
            gr.Note = "past the line a meal is refused";
            Head(rows, ref n, "WASTE");
            Drive(rows, ref n, "toxin", c[7], 20f, "the liver detoxes, the kidneys filter");
            Drive(rows, ref n, "ammonia", c[49], 20f, "made when amino acids feed the liver");
            Drive(rows, ref n, "urea", c[50], 60f, "the kidneys filter it out (costs water)");
            Head(rows, ref n, "HUNGERS  (green = quiet; red = urgent)");
            Drive(rows, ref n, "hunger", c[16], FT_PH, "it eats from about 100");
            Drive(rows, ref n, "THIRST", c[32], FT_PH, "it drinks when thirst wins the vote");
            Drive(rows, ref n, "protein", c[58], 40f, "protein hunger: it seeks seeds + greens");
            // The count is stored before Tips, so the tooltips cover exactly the rows just built.
            _storeN = n;
            Tips(rows, n);
        }

        // ---- HORMONES + pressures ----
        private void BuildHormones(Sim r, float[] c)
        {
            List<BarRow> rows = _hormRows;
            // The hormone rows are built for every life. Only the block below depends on a body.
            int n = _hormN;
            Head(rows, ref n, "HORMONES");
            Level(rows, ref n, "adrenalin", c[9], Red, "alarm: fast heart, fear");
            Level(rows, ref n, "cortisol", c[10], Amber, "stress (a long mean of it ages the body)");
            Level(rows, ref n, "serotonin", c[11], Teal, "calm, well-being");
            Level(rows, ref n, "dopamine", c[12], Gold, "reward, wanting");
            Level(rows, ref n, "oxytocin", c[13], Blue, "closeness");
            Level(rows, ref n, "link hormone", c[36], Teal, "the urge to link");
            // THE BODY pressures, the sick states and the growth hormone;
            // only the set ones show
            if (_conBody)
            {
                // These four arrays are parallel and read at the same index, so an entry added to
                // one needs a matching entry at the same position in the other three.
                int[] fp = { 52, 53, 54, 55, 56, 57, 51, 60, 59 };
                string[] fn = { "growth", "pace", "sire", "carrier", "pain relief", "bond", "sickness", "satiety", "maintenance" };
                string[] fw = { "grows the body in youth", "faster burn, faster ageing", "link drive + muscle (XY)",
                    "link hormone + nurture (XX)", "eats pain", "eats loneliness", "fever, fatigue, sleep", "a full gut: eats hunger",
                    "repair allocation: slows ageing, costs energy" };
                Color[] fh = { Green, Amber, Blue, Teal, Gold, Teal, Red, Blue, Dim };
                // A row appears only when its level is above 0.5, so the number of hormone rows
                // changes from life to life.
                for (int i = 0; i < fp.Length; i++)
                    if (c[fp[i]] > 0.5f) Level(rows, ref n, fn[i], c[fp[i]], fh[i], fw[i]);
            }
            // The sleep-pressure slot comes from TfId(6) rather than a fixed index.
            Level(rows, ref n, "sleep pressure", c[Organism.Norvanor.TfId(6)], Dim,
                "TF6: rises awake, lets sleep (TF5) fall");
            _hormN = n;
            Tips(rows, n);
        }

        // THE AGE: the chronological clock against the lifespan and, on a body life,
        // the body's own age report (BioAge, ageing rate and its factors, size).
        private void BuildAge(Sim r)
        {
            StringBuilder sb = new StringBuilder(160);
            // A lifespan of zero or less gives 0% instead of dividing by it. Bio 3000 of 12000
            // shows 25.0%.
            double frac = r.Lifespan > 0 ? (double)r.Clocks.Bio / r.Lifespan : 0;
            // The stage index is clamped into LIFE_STAGES, so an out-of-range index shows the
            // first or last stage name.
            sb.Append("AGE   Bio ").Append(r.Clocks.Bio.ToString(IC)).Append(" of ").Append(r.Lifespan.ToString(IC))
                .Append(" bioticks now (").Append((frac * 100).ToString("0.0", IC)).Append("% of life)  -  ")
                .Append(Norvanor.LIFE_STAGES[UnityEngine.Mathf.Clamp(r.LifeStageIdx, 0, Norvanor.LIFE_STAGES.Length - 1)]).Append("  -  day ")
                .Append(r.Days);
            if (_conBody)
            {
                // The extra lines come only from AgeReport on a body life. Size is scaled by 100,
                // where 50 means newborn.
                AgeReport a = Reports.AgeReport(r);
                sb.Append("\nBioAge ").Append(a.BioAge.ToString("0", IC)).Append(" (").Append((a.BioFrac * 100).ToString("0.0", IC))
                    .Append("% of life)  -  ageing x").Append(a.AgeRate.ToString("0.00", IC)).Append(a.Frail ? "  -  FRAIL" : "")
                    .Append("\n  pace x").Append(a.Pace.ToString("0.00", IC)).Append("  stress x").Append(a.Stress.ToString("0.00", IC))
                    .Append("  reserve x").Append(a.Reserve.ToString("0.00", IC)).Append("  maintenance x").Append(a.Maintenance.ToString("0.00", IC))
                    .Append("  hormesis x").Append(a.Hormesis.ToString("0.00", IC))
                    .Append("\n  size ").Append((a.Size * 100).ToString("0", IC)).Append("  (50 = born, 100 = full)");
            }
            _ageText = sb.ToString();
        }

        // THE BODY DEMO: after a settle beat it follows the THIRSTIEST BODY buddy it finds,
        // cycles the console ORGANS -> STORES -> HORMONES every 8 s, logs each DRINK act,
        // each draught (with the pond's drinkers and draughts seen) and a 5 s status line,
        // at 10x once picked, and follows another body buddy when the picked one ends.
        private void DriveBodyDemo(float dt)
        {
            // Does nothing at all unless the demo flag is set, it hasn't stopped, both views exist
            // and the 3D view is built.
            if (!BodyDemoArg || _bdStopped || _v == null || _v3 == null || !_v3.Built) return;
            if (!_bdOn)
            {
                // Before a pick, dt builds up until the 1.5 s settle beat has passed.
                _bdWait += dt;
                if (_bdWait < 1.5f) return;                 // the settle beat
                // Finds the lowest c[41] (water) among living body lives. The strict < keeps the
                // earlier index on a tie.
                int best = -1; float low = 1e9f; float living = 0;
                for (int i = 0; i < _v.Residents.Count; i++)
                {
                    Sim q = _v.Residents[i];
                    if (q == null || !q.Alive || q.World == null || !IsBodyLife(q)) continue;
                    living++;
                    if (q.Chem[41] < low) { low = q.Chem[41]; best = i; }
                }
                // With no candidate it retries every frame. Once more than 12 s have passed it
                // stops for good.
                if (best < 0) { if (_bdWait > 12f) { _bdStopped = true; Debug.Log("[EVO-BODY] demo: no living BODY buddy in this vale -- the demo stops"); } return; }
                // The timers use unscaled time, so they count real seconds even at 10x. Setting
                // _bdNext to 0 makes the first console cycle fire this same frame.
                _bdOn = true; _bdT0 = Time.unscaledTime; _bdNext = 0f; _bdStat = 0f;
                _speedIx = 2;                               // 10x from the start
                BdPick(best);
                Debug.Log("[EVO-BODY] demo +0.0 s: body vale of " + _v.Residents.Count.ToString()
                    + " (" + ((int)living).ToString() + " living BODY lives, tick " + _v.Tick.ToString(IC)
                    + "); picked and followed " + Ascii(NameOf(_v.Residents[best].GenomeSeed))
                    + " (the thirstiest: water " + low.ToString("0", IC) + "); speed 10x");
            }
            float el = Time.unscaledTime - _bdT0;
            Sim r = PickedLife;
            // If the picked life is gone, it follows the first living body life by index. If there
            // is none, it keeps returning each frame, and the rest of the demo waits for the next
            // frame either way.
            if (r == null || !r.Alive)
            {
                for (int i = 0; i < _v.Residents.Count; i++)
                {
                    Sim q = _v.Residents[i];
                    if (q != null && q.Alive && q.World != null && IsBodyLife(q))
                    { BdPick(i); Debug.Log("[EVO-BODY] demo +" + el.ToString("0.0", IC) + " s: the picked buddy ended; following " + Ascii(NameOf(q.GenomeSeed))); break; }
                }
                return;
            }
            if (el >= _bdNext)                              // the 8 s console cycle
            {
                // The cycle runs Organs, Stores, Hormones and back to Organs. Any other tab jumps
                // to Organs.
                _con = _con == ConTab.Organs ? ConTab.Stores : _con == ConTab.Stores ? ConTab.Hormones : ConTab.Organs;
                _conScroll = Vector2.zero;
                Refresh();
                _bdNext = el + 8f;
                Debug.Log("[EVO-BODY] demo +" + el.ToString("0.0", IC) + " s: console " + _con.ToString().ToUpperInvariant() + "  " + BdVitals(r));
            }
            int act = r.LastAction;
            // Only a change in LastAction is seen. Of the changes, only act 8 (logged as DRINK) is
            // reported.
            if (act != _bdLastAct)
            {
                _bdLastAct = act;
                if (act == 8)
                    Debug.Log("[EVO-BODY] demo +" + el.ToString("0.0", IC) + " s: its act is DRINK  (leaning to the water: "
                        + (_v3.IsDrinkingView(_sel) ? "yes" : "not yet") + ")  " + BdVitals(r));
            }
            int drinks = r.Body != null ? r.Body.Drinks : 0;
            // BdPick sets -1, so the first frame after a pick takes the current count as its
            // baseline instead of logging it as a draught.
            if (_bdDrinks < 0) _bdDrinks = drinks;
            // Each change counts as one draught, even if Drinks jumped by more than one between
            // frames.
            if (drinks != _bdDrinks)
            {
                _bdDrinks = drinks; _bdDraughts++;
                Debug.Log("[EVO-BODY] demo +" + el.ToString("0.0", IC) + " s: a draught (#" + drinks.ToString()
                    + ") -- the pond rings; drinkers in the vale now " + _v3.DrinkersNow.ToString()
                    + ", draughts seen " + _v3.DraughtsSeen.ToString());
            }
            // The status line repeats every 5 s, measured from the last one printed.
            if (el >= _bdStat + 5f)
            {
                _bdStat = el;
                Debug.Log("[EVO-BODY] demo +" + el.ToString("0.0", IC) + " s: tick " + _v.Tick.ToString(IC) + "  " + BdVitals(r) + "  drinkers " + _v3.DrinkersNow.ToString());
            }
        }

        private void BdPick(int i)
        {
            // The seed of the picked life is kept alongside its index. The act and drink trackers
            // go back to their "unknown" -1 values.
            _sel = i;
            _bdSeed = _v.Residents[i].GenomeSeed;
            _bdLastAct = -1; _bdDrinks = -1;
            Refresh();
            // Clears every selection (-1) before marking the new one, then zooms the camera onto
            // it.
            _v3.SetSelected(-1, false); _v3.SetSelected(_sel, true);
            _v3.ZoomTo(11f, 1.10f);
            // Leaves the Life tab for Organs so the demo opens on body pages. Any other tab is
            // kept as it is.
            if (_con == ConTab.Life) _con = ConTab.Organs;
        }

        private string BdVitals(Sim r)
        {
            float[] c = r.Chem;
            StringBuilder sb = new StringBuilder(160);
            // The act name's index is clamped into ACTIONS, so an out-of-range action prints the
            // first or last name.
            sb.Append(Ascii(NameOf(r.GenomeSeed))).Append(' ').Append(KindTag(r)).Append("  act ")
              .Append(Norvanor.ACTIONS[UnityEngine.Mathf.Clamp(r.LastAction, 0, Norvanor.ACTIONS.Length - 1)])
              .Append("  water ").Append(c[41].ToString("0", IC))
              .Append("  thirst ").Append(c[32].ToString("0", IC))
              .Append("  glucose ").Append(c[1].ToString("0", IC))
              .Append("  fat ").Append(c[46].ToString("0", IC))
              .Append("  hunger ").Append(c[16].ToString("0", IC))
              .Append("  draughts ").Append((r.Body != null ? r.Body.Drinks : 0));
            // The weakest-organ clause is added only on a body life while the Organs tab is
            // showing.
            if (_conBody && _con == ConTab.Organs)
            {
                List<OrganRow> rows = Reports.OrganReport(r);
                double worst = 2; string cause = "-";
                // worst starts at 2, so any present organ below 200% efficiency replaces it.
                // Organs that are not present are skipped.
                for (int i = 0; i < rows.Count; i++) if (rows[i].Present && rows[i].Eff < worst) { worst = rows[i].Eff; cause = rows[i].Name; }
                sb.Append("  weakest organ ").Append(cause).Append(" ").Append((worst * 100).ToString("0", IC)).Append("%");
            }
            return sb.ToString();
        }

        // ===================== THE CONSOLE (the BottomRight column) =====================

        // a right-aligned line style and the small tag style (built once)
        private void EnsureConStyles()
        {
            // A non-null _lineR means both styles already exist, so they are built only once.
            if (_lineR != null) return;
            _lineR = new GUIStyle(_line) { alignment = TextAnchor.MiddleRight };
            _lineR.normal.textColor = Ink;
            _tiny = new GUIStyle(Small) { wordWrap = false, clipping = TextClipping.Clip, fontSize = 11 };
        }

        // THE ROW TAGS: the row's kind chip at the right edge, the drinking/grooming
        // mark beside it, and the sickness and fever chips while it lives.
        private void DrawRowTag(Rect rr, Row row)
        {
            EnsureConStyles();
            // The kind chip is 40 px wide and starts 66 px left of the row's right edge. The
            // drinking or grooming mark takes the last 24 px.
            Rect tg = new Rect(rr.xMax - 66f, rr.y + 4f, 40f, 16f);
            // MIND, BODY and E1 each get their own hue, and any other kind gets Dim2.
            Color hue = row.Kind == "MIND" ? Gold : row.Kind == "BODY" ? Teal : row.Kind == "E1" ? Blue : Dim2;
            // A dead row's chip gets a weaker tint (0.10 against 0.32) and grey text.
            Bx(tg, Mix(Deep, hue, row.Alive ? 0.32f : 0.10f));
            Frame1(tg, Mix(Line, hue, 0.5f));
            _tiny.alignment = TextAnchor.MiddleCenter; _tiny.normal.textColor = row.Alive ? hue : Dim2;
            GUI.Label(tg, row.Kind, _tiny);
            // _tiny is shared and changed in place, so the alignment is put back to MiddleLeft
            // after each centred label.
            _tiny.alignment = TextAnchor.MiddleLeft;
            // Drinking wins over grooming, so only one mark is ever shown.
            if (row.Drinking)
            {
                _tiny.normal.textColor = Blue; GUI.Label(new Rect(rr.xMax - 24f, rr.y + 4f, 24f, 16f), "H2O", _tiny);
            }
            else if (row.Grooming)
            {
                _tiny.normal.textColor = Mix(Red, Gold, 0.35f); GUI.Label(new Rect(rr.xMax - 24f, rr.y + 4f, 24f, 16f), "GRM", _tiny);
            }
            if (row.Alive && (row.Ill > 0 || row.Fever >= 3f))
            {
                // The sickness chips start 126 px in from the right edge, with the fever chip 32
                // px after.
                float x0 = rr.xMax - 126f;
                if (row.Ill > 0)
                {
                    Rect ig = new Rect(x0, rr.y + 4f, 30f, 16f);
                    // Ill 2 gives the "SICK" chip with a stronger red mix and Ink text. Any other
                    // positive value gives "inf" in the illness hue.
                    Color ic = row.Ill == 2 ? Mix(Red, row.IllHue, FX_FAIL_AT) : row.IllHue;
                    Bx(ig, Mix(Deep, ic, row.Ill == 2 ? FX_FAIL_AT : 0.2f)); Frame1(ig, Mix(Line, ic, 0.6f));
                    _tiny.alignment = TextAnchor.MiddleCenter; _tiny.normal.textColor = row.Ill == 2 ? Ink : ic;
                    GUI.Label(ig, row.Ill == 2 ? "SICK" : "inf", _tiny);
                    _tiny.alignment = TextAnchor.MiddleLeft;
                }
                if (row.Fever >= 3f)
                {
                    Rect fg = new Rect(x0 + 32f, rr.y + 4f, 30f, 16f);
                    // A fever of 10 or more is red, and from 3 up to 10 it is amber.
                    Color fc = row.Fever >= 10f ? Red : Amber;
                    Bx(fg, Mix(Deep, fc, 0.3f)); Frame1(fg, Mix(Line, fc, 0.6f));
                    _tiny.alignment = TextAnchor.MiddleCenter; _tiny.normal.textColor = fc;
                    GUI.Label(fg, "FEV", _tiny);
                    _tiny.alignment = TextAnchor.MiddleLeft;
                }
            }
        }

        // a flat filled box (repaint only)
        private static void Bx(Rect r, Color c)
        {
            // Paints only on Repaint events, because IMGUI runs this code on every event pass.
            if (Event.current.type != EventType.Repaint) return;
            // GUI.color is restored so later controls are not tinted.
            var o = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = o;
        }
        // a 1 px frame (the tag chips)
        private static void Frame1(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            // Top, bottom, left and right strips, each 1 px thick.
            Bx(new Rect(r.x, r.y, r.width, 1), c); Bx(new Rect(r.x, r.yMax - 1, r.width, 1), c);
            Bx(new Rect(r.x, r.y, 1, r.height), c); Bx(new Rect(r.xMax - 1, r.y, 1, r.height), c);
        }

        // the eleven tabs, wrapped three to a row so none gets clipped off (the tooltips are the docs)
        private float DrawConTabs(float x, float y, float w)
        {
            EnsureConStyles();
            string[] lab = { "LIFE", "ORGANS", "STORES", "HORMONES", "IMMUNE", "GERMS", "BRAIN", "MIND", "WORDS", "FORM", "FIGHTS" };
            string[] tip = {
                "the picked buddy's text: identity, brain, drives, THE LINK, the life log",
                "the seventeen organs: short-term over long-term health, function, upkeep paid, the top damage source (a body life)",
                "glucose, glycogen, fat, amino acids, muscle, water, the gut, the waste and the hungers against their healthy bands (a body life)",
                "adrenalin .. link hormone, E2's growth .. bond, sleep pressure, and the AGE line",
                "the picked buddy's fever and sickness, its infections, its antibody memory and its Mhc genes (a body life)",
                "the vale's germs: the living strains, who carries them, how they spread, and their family tree",
                "the picked buddy's brain as a hologram: its lobes where the genes place them, the cells lit by firing, the pathways; ACTIVITY / SIGNALS / STRUCTURE / GROWTH / GENES; click a lobe to read its program",
                "the picked buddy's self (a mind life): what it is good at, who it loves, where it belongs, what it fears; how well it predicts its own body; what it knows of its acts; its strongest memories; the others it knows",
                "the vale's coined words (a mind vale): the lexicon with meaning, coiner, how many know each and when it was born; its family tree on a time axis; the dialect share and the gap between islands; the picked buddy's own syllables and the words it holds",
                "the picked buddy's grown body (a form life): its plan (segments, limb sets, cover, tail, head), the form and the rule that named it, its growth over its life, proportions, pigment and pattern, scars, and its rarity (tier, score, the three traits that add most)",
                "the vale's contests, newest first (who, the cause, how it ended); the picked buddy's record (wins, losses, yields, status, rivals, who it fears); the current battle's HP bars and turn log; its war read (stats, moves, elements, initiative)" };
            // Three columns share the width minus two 4 px gaps, so w = 308 gives 100 px buttons.
            // Rows sit 28 px apart.
            float bw = (w - 8f) / 3f;
            // A button's index is cast to ConTab, so lab and tip must stay in the enum's order.
            // Eleven tabs make four rows, which is the 112 px returned.
            for (int i = 0; i < 11; i++)
                if (GUI.Button(new Rect(x + i % 3 * (bw + 4f), y + i / 3 * 28f, bw, 24f),
                               new GUIContent(lab[i], tip[i]), _con == (ConTab)i ? BtnOn : Btn))
                { _con = (ConTab)i; _conScroll = Vector2.zero; _refreshAt = 0; }
            return 112f;
        }

        private void DrawConsole(Rect r)
        {
            EnsureConStyles();
            // Germs, Fights and Words cover the whole vale, so they draw before the selection
            // check and work with no buddy picked.
            if (_v != null && _con == ConTab.Germs) { DrawGerms(r); return; }
            if (_v != null && _con == ConTab.Fights) { DrawFights(r); return; }
            if (_v != null && _con == ConTab.Words) { DrawWords(r); return; }
            if (_v == null || _sel < 0 || _sel >= _v.Residents.Count)
            {
                GUI.Label(new Rect(r.x, r.y, r.width, 40f), "pick a buddy on the map or in the list", Help);
                return;
            }
            _line.normal.textColor = Gold;
            GUI.Label(new Rect(r.x, r.y, r.width, 18f), _conWho, _line);
            // _conWho takes the top 18 px, and the tab body starts 20 px down.
            Rect body = new Rect(r.x, r.y + 20f, r.width, r.height - 20f);
            switch (_con)
            {
                case ConTab.Organs: DrawOrgans(body); break;
                case ConTab.Stores: DrawBars(body, _storeRows, _storeN, "STORES + HUNGERS: a body life only"); break;
                case ConTab.Immune: DrawImmune(body); break;
                case ConTab.Germs: DrawGerms(body); break;
                case ConTab.Brain: DrawBrain(body); break;
                case ConTab.Form: DrawFormTab(body); break;
                case ConTab.Mind: DrawMind(body); break;
                // Every tab not matched above falls through to the hormone bars, which have no
                // empty-state message.
                default: DrawBars(body, _hormRows, _hormN, null); break;
            }
        }
    }
}

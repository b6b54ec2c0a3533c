/*
 * Builds the species console's text and controls from a buddy's live state. In brain mode it shows
 * either the selected lobe's details or the current view mode's colour key, then the mode tabs and
 * the spin and reset buttons. In body mode SpRead resets the row count _spN and calls one tab's
 * builder, which grades chemistry read from sim.Chem by slot into bands and headlines. The life
 * instrument _li also feeds that builder through ILifeRows. SpVitalsText then draws the first _spN
 * entries of _spRows by Kind. The same partial class also runs the scrolling chip row with its
 * drag, throw and edge springs, and builds the word list for the speak tray.
 */
using System;
using System.Collections.Generic;
using Buddies.Cards.Consoles;
using Buddies.Cards.Life;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Live;
using Buddies.UI;
using UnityEngine;

namespace Buddies.Habitat
{
    // ------------------------------------------------------------------
    //  HabitatScreen.SpeciesConsole.cs -- the species console's readouts:
    //  the brain map's text, the body's stores, feelings, immunity and
    //  the germs going round, plus the chip row and the speak tray.
    // ------------------------------------------------------------------
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        // ---------- THE BRAIN MAP'S TEXT ----------
        private float SpHoloText(float y, float w, Sim sim)
        {
            float s = UIKit.Scale;
            // Clamped so that an out-of-range mode still indexes the mode arrays. For example,
            // mode 7 with five buttons reads entry 4.
            int mode = Mathf.Clamp(_hm.Mode, 0, SP_MODE_BTN.Length - 1);
            // A selected lobe with a loaded heading replaces the mode key. Otherwise the key for
            // the current view mode is shown.
            if (_hm.Sel >= 0 && _spLobeHead != null)
            {
                y += Para(new Rect(0f, y, w, 0f), _spLobeHead, HeadSty(_spLobeHue));
                y += Para(new Rect(0f, y, w, 0f), _spLobeText, Sty(HudInk, true));
                if (_spLobeOrigin != null)
                    y += Para(new Rect(0f, y, w, 0f), _spLobeOrigin, Sty(HudMuted, true));
                // A negative busy value means no reading, so the bar is left out.
                if (_spLobeBusy >= 0f)
                    y += Bar(y, w, "how busy", _spLobeBusy, _spLobeHue, _spLobeBusyT);
                y += Para(new Rect(0f, y, w, 0f), SP_UNTAP_HINT, Sty(HudDim, true));
            }
            else
            {
                y += Para(new Rect(0f, y, w, 0f), SP_MODE_HEAD[mode], HeadSty(HudTeal));
                // A mode with no text line gets a colour key instead. Mode 3 shows two fixed hues,
                // and any other mode shows the three origin hues with their key lines.
                if (SP_MODE_LINE[mode] != null)
                {
                    y += Para(new Rect(0f, y, w, 0f), SP_MODE_LINE[mode], Sty(HudInk, true));
                }
                else if (mode == 3)
                {
                    y = Swatch(y, w, Canvas2D.Hsla(46f, 96f, 62f, 1f), SP_GROW_KEY[0]);
                    y = Swatch(y, w, Canvas2D.Hsla(205f, 60f, 62f, 1f), SP_GROW_KEY[1]);
                }
                else
                {
                    for (int i = 0; i < 3; i++)
                        y = Swatch(y, w, Canvas2D.Hsla((float)HoloMind.OriginHue(i), 85f, 62f, 1f), SP_GENE_KEY[i]);
                }
                y += Para(new Rect(0f, y, w, 0f), SP_TAP_HINT, Sty(HudDim, true));
            }
            y += 6f * s;

            // The view modes, one row of tabs.
            float btnH = BtnH(HudTab(false), 26f);
            // The width assumes five tabs sharing four 4*s gaps. For example, w = 300 and s = 1
            // gives (300 - 16) / 5 = 56.8 per tab.
            float btnW = (w - 16f * s) / 5f;
            for (int i = 0; i < SP_MODE_BTN.Length; i++)
            {
                if (UIKit.FitButton(new Rect(i * (btnW + 4f * s), y, btnW, btnH), SP_MODE_BTN[i], HudTab(_hm.Mode == i)))
                {
                    _hm.SetMode(i);
                    // _conDrawT is set to 99 here and on RESET VIEW, the two buttons that change
                    // what the map shows.
                    _conDrawT = 99f;
                    ValeFeel.Chip();
                }
            }
            y += btnH + 4f * s;

            // Each of the two buttons is half the row less one gap, capped at 120*s.
            float halfW = Mathf.Min(120f * s, (w - 4f * s) / 2f);
            if (UIKit.FitButton(new Rect(0f, y, halfW, btnH), _hm.Spin ? "STOP SPIN" : "SPIN", HudTab(_hm.Spin)))
                _hm.SetSpin(!_hm.Spin, _t);
            if (UIKit.FitButton(new Rect(halfW + 4f * s, y, halfW, btnH), "RESET VIEW", HudTab(false)))
            {
                _hm.ResetView(_t);
                _conDrawT = 99f;
            }
            y += btnH + 6f * s;
            if (_spSummary != null)
                y += Para(new Rect(0f, y, w, 0f), _spSummary, Sty(HudDim, true));
            // NowText adds its own lines below the summary and returns the final height.
            return NowText(y, w);
        }

        // A colour dot and its key line.
        private float Swatch(float y, float w, Color c, string text)
        {
            float s = UIKit.Scale;
            float lineH = UIKit.LineH(UIKit.Body);
            float dot = 14f * s;
            // The dot is painted only in the Repaint pass. GUI.color takes the swatch hue but
            // keeps the current alpha, and is restored afterwards so that later controls are not
            // tinted.
            if (Event.current.type == EventType.Repaint)
            {
                Color was = UnityEngine.GUI.color;
                UnityEngine.GUI.color = new Color(c.r, c.g, c.b, was.a);
                UnityEngine.GUI.DrawTexture(new Rect(2f * s, y + (lineH - dot) / 2f, dot, dot), UIKit.Disc(Color.white, Color.white, 0.09f));
                UnityEngine.GUI.color = was;
            }
            // The key text is the swatch colour moved 30% toward white, kept on one line and
            // centred vertically on the dot.
            GUIStyle key = UIKit.Colored(UIKit.Body, Color.Lerp(c, Color.white, 0.3f));
            key.wordWrap = false;
            key.alignment = TextAnchor.MiddleLeft;
            FitLine(new Rect(dot + LIFT_IN * s, y, w - dot - GUIDE_ORBIT_MIN * s, lineH), text, key);
            // Returns the y for the next line: one body line height plus a 2*s gap.
            return y + lineH + 2f * s;
        }

        // ---------- THE BODY READOUTS ----------
        private void SpRead(Sim sim, bool brain, int tab)
        {
            // The brain path rebuilds the readout only when a map exists for this very sim. It
            // returns before _spN is reset.
            if (brain)
            {
                if (_hm.HasMap && _hm.IsFor(sim))
                    _hm.BuildReadout(sim);
                SpLobeRead(sim);
                return;
            }
            _spN = 0;
            float[] chem = sim.Chem;
            // The instrument samples the sim before any tab's rows are built. _conSlow is passed
            // through with the sample.
            _li.Sample(sim, _conSlow);
            switch (tab)
            {
                case 0:
                    _li.SysRows(sim, this);
                    return;
                case 1:
                    _li.OrgRows(sim, this);
                    SpOrganNotes(sim);
                    return;
                case 2:
                    SpStores(sim, chem);
                    return;
                case 3:
                    SpHormones(chem);
                    return;
                case 4:
                    SpImmune(sim);
                    return;
                // Tab 5 and any higher tab show the world's germs.
                default:
                    SpGerms();
                    return;
            }
        }

        private static string OrganShort(int id)
        {
            // Ids outside the table fall back to a generic label instead of throwing.
            if (id < 0 || id >= ORGAN_SHORT.Length) return "new organ";
            return ORGAN_SHORT[id];
        }

        private static string PctS(int p)
        {
            // The 101 strings from "0%" to "100%" are built once, on the first call, and reused.
            // Input is clamped, so -5 gives "0%" and 130 gives "100%".
            if (_pctS == null)
            {
                _pctS = new string[101];
                for (int i = 0; i <= 100; i++) _pctS[i] = i.ToString() + "%";
            }
            return _pctS[Mathf.Clamp(p, 0, 100)];
        }

        // 0 fine, 1 low, 2 very low, 3 high.
        private static int BandOf(float v, float lo, float hi)
        {
            // The very-low test runs first, with a floor of max(0.5, lo/2). With lo = 105: v <=
            // 52.5 gives 2, 52.5 < v < 105 gives 1, v > hi gives 3, and anything else gives 0.
            if (v <= Mathf.Max(0.5f, lo * 0.5f)) return 2;
            if (v < lo) return 1;
            if (v > hi) return 3;
            return 0;
        }

        private static Color BandCol(int b)
        {
            switch (b)
            {
                case 2: return Plain.BAD;
                case 1: return Plain.OKAY;
                case 0: return Plain.GOOD;
            }
            // Band 3 (high) and any other value take the info colour.
            return Plain.INFO;
        }

        private void SpStores(Sim sim, float[] c)
        {
            double mass = Buddies.Evolution.Organism.Body.Mass(sim);
            // The cube root of mass serves as a linear size. For example, mass 8 gives size 2,
            // which later scales the gut capacity.
            double size = Math.Pow(mass, 1.0 / 3.0);
            string[] names = { "blood sugar", "energy stored", "fat reserves", "protein", "muscle", "water" };
            // The six values line up with names, lows and highs by index. Fat reserves add two
            // slots together.
            float[] vals = { c[1], c[24], c[46] + c[207], c[47], c[48], c[41] };
            // Only the muscle threshold scales with body mass, so a heavier body needs more muscle
            // to avoid a low band.
            float[] lows = { 105f, 100f, 80f, 40f, (float)(128d * mass), 145f };
            float[] highs = { 215f, 200f, MARCH_FAR, 160f, 255f, 195f };

            int worst = 0;
            int worstAt = -1;
            for (int i = 0; i < vals.Length; i++)
            {
                int band = BandOf(vals[i], lows[i], highs[i]);
                // Keeps the first very-low store if any exists, else the first low one. The high
                // band never becomes the headline. For example, blood sugar in band 1 then protein
                // in band 2 leaves worst = 2 at index 3.
                if ((band == 2 && worst != 2) || (band == 1 && worst == 0))
                {
                    worst = band;
                    worstAt = i;
                }
            }

            float hunger = c[16];
            float thirst = c[32];
            float urgent = 180f;
            // Urgent thirst outranks urgent hunger, and both outrank any low store.
            if (thirst >= urgent) SpHeadline("Very thirsty -- it needs water", Plain.BAD);
            else if (hunger >= urgent) SpHeadline("Very hungry -- it needs food", Plain.BAD);
            else if (worst == 2) SpHeadline("Very low on " + names[worstAt], Plain.BAD);
            else if (worst == 1) SpHeadline("A little low on " + names[worstAt], Plain.OKAY);
            else SpHeadline("Well fed and watered", Plain.GOOD);
            NewRow(6);

            SpHead("its stores");
            for (int i = 0; i < vals.Length; i++)
            {
                int band = BandOf(vals[i], lows[i], highs[i]);
                // Meters show raw values over 255, while bands come from the per-store thresholds.
                SpMeter(names[i], vals[i] / 255f, BAND_WORD[band], BandCol(band));
            }

            SpHead("in its tummy");
            float gut = c[42] + c[43] + c[44] + c[45];
            // Capacity grows with size and is never below 1, which keeps the division defined. For
            // example, size 2 gives 400.
            float gutCap = Mathf.Max(1f, (float)(200d * size));
            SpMeter("food digesting", gut / gutCap, gut < 1f ? "empty" : gut > gutCap ? "very full" : "digesting", gut > gutCap ? Plain.OKAY : Plain.INFO);

            SpHead("waste to clear");
            // Waste is the largest of three scaled slots, shown against a full scale of 4. For
            // example, c[7] = 50 gives 2.5, which reads "building up".
            float waste = Mathf.Max(c[7] / 20f, Mathf.Max(c[49] / 20f, c[50] / 60f));
            SpMeter("waste", waste / 4f, waste <= 1f ? "clear" : waste <= 3f ? "building up" : "too much",
                waste <= 1f ? Plain.GOOD : waste <= 3f ? Plain.OKAY : Plain.BAD);

            SpHead("what it wants");
            SpWant("food", hunger, 100f);
            SpWant("water", thirst, 100f);
            SpWant("protein", c[58], 40f);
        }

        private void SpWant(string label, float v, float ok)
        {
            float urgent = 180f;
            // At or below ok reads fine, below 180 wants some, and 180 or more is urgent. The
            // colour follows the same three steps.
            SpMeter(label, v / 255f, v <= ok ? "fine" : v < urgent ? "wants some" : "urgent",
                v <= ok ? Plain.GOOD : v < urgent ? Plain.OKAY : Plain.BAD);
        }

        private static string HighWord(float v01)
        {
            // Thresholds apply to the 0..1 value, after the raw value has been divided by 255.
            if (v01 > CARE_HOLD_S) return "high";
            if (v01 > CS_GAP) return "some";
            return "low";
        }

        private void SpFeel(string label, float raw, Color c)
        {
            float v = raw / 255f;
            SpMeter(label, v, HighWord(v), c);
        }

        private void SpFeelBad(string label, float raw)
        {
            float v = raw / 255f;
            // The colour comes from the inverted level, so a higher reading of an unwanted feeling
            // is coloured like a lower level.
            SpMeter(label, v, HighWord(v), Plain.Level(1f - v));
        }

        private void SpHormones(float[] c)
        {
            float stress = c[10] / 255f;
            float alarm = c[9] / 255f;
            float sick = c[51] / 255f;
            float content = c[11] / 255f;
            float joy = c[12] / 255f;
            // Headline priority runs sickness, then strong stress or alarm, then mild stress or
            // alarm, then positive feelings. Comparisons use raw slots over 255.
            if (sick > 0.5f) SpHeadline("Feeling poorly", Plain.BAD);
            else if (stress > CARE_HOLD_S || alarm > 0.7f) SpHeadline("Very stressed", Plain.BAD);
            else if (stress > 0.35f || alarm > 0.45f) SpHeadline("A little on edge", Plain.OKAY);
            else if (content > 0.4f || joy > 0.4f) SpHeadline("Calm and content", Plain.GOOD);
            else SpHeadline("Calm", Plain.GOOD);
            NewRow(6);

            SpLine("What its body chemistry says it feels right now.", HudDim);
            SpFeelBad("stress", c[10]);
            SpFeelBad("alarm", c[9]);
            SpFeel("contentment", c[11], Plain.INFO);
            SpFeel("joy", c[12], Plain.ACT);
            SpFeel("love", c[13], SpLove);
            SpFeel("ready to link", c[36], Plain.INFO);
            // These rows appear only when their raw slot exceeds 0.5, so empty feelings add no
            // meters.
            if (c[57] > 0.5f) SpFeel("bonding", c[57], SpLove);
            if (c[52] > 0.5f) SpFeel("growing", c[52], Plain.GOOD);
            if (c[60] > 0.5f) SpFeel("full up", c[60], Plain.GOOD);
            if (c[56] > 0.5f) SpFeel("pain relief", c[56], Plain.INFO);
            if (c[51] > 0.5f) SpFeelBad("feeling sick", c[51]);
            // The sleepy slot index comes from Norvanor.TfId rather than a fixed number.
            SpFeel("sleepy", c[Norvanor.TfId(6)], HudMuted);
        }

        private void SpImmune(Sim sim)
        {
            ImmuneReport rep = Reports.ImmuneReport(sim);
            ImmuneLife life = Immune.Of(sim);
            int germs = rep.Infections.Count;
            float sick = Mathf.Clamp01(rep.Signal / 255f);
            double fever = Math.Max(0d, rep.Fever);
            // Healthy needs no infections, a signal under EDGE_SPEED and a fever under 2, all at
            // once. Fever is floored at 0 first.
            if (germs == 0 && sick < EDGE_SPEED && fever < 2d) SpHeadline("Healthy", Plain.GOOD);
            else if (sick >= CARE_HOLD_S || fever >= 10d) SpHeadline("Very sick -- it needs care", Plain.BAD);
            else if (germs > 0) SpHeadline(germs == 1 ? "Fighting a germ" : "Fighting " + germs.ToString() + " germs", Plain.OKAY);
            else SpHeadline("A little under the weather", Plain.OKAY);
            NewRow(6);

            // At most the first four infections get a meter.
            for (int i = 0; i < germs && i < 4; i++)
            {
                ImmuneReport.InfRow inf = rep.Infections[i];
                // The square root lifts small loads so that they stay visible. For example, a load
                // of 250000 gives 0.25, then 0.5, which reads "spreading" or "strong" depending on
                // CARE_HOLD_S.
                float load = Mathf.Sqrt(Mathf.Clamp01(inf.Load / 1e6f));
                // A negative organ id means a germ not tied to an organ.
                SpMeter("germ in its " + (inf.Organ >= 0 ? OrganShort(inf.Organ) : "body"), load,
                    load < 0.3f ? "weak" : load < CARE_HOLD_S ? "spreading" : "strong", Plain.Level(1f - load));
            }
            SpMeter("how sick", sick, sick < EDGE_SPEED ? "not sick" : sick < CARE_HOLD_S ? "a bit" : "very", Plain.Level(1f - sick));
            // The meter scale treats a fever of 24 as full, so 12 fills half the meter.
            SpMeter("fever", (float)(fever / 24d), fever < 2d ? "none" : fever < 10d ? "mild" : "high",
                fever < 2d ? Plain.GOOD : fever < 10d ? Plain.OKAY : Plain.BAD);

            float mother = 0f;
            for (int i = 0; i < rep.Memory.Count; i++)
                if (rep.Memory[i].Maternal)
                    mother = Mathf.Max(mother, Mathf.Sqrt(Mathf.Clamp01(rep.Memory[i].Titre / 4096f)));
            SpMeter("mother's protection", mother, mother > 0f ? PctS(Mathf.RoundToInt(mother * 100f)) : "worn off", mother > 0f ? Plain.INFO : HudDim);

            long now = sim.Clocks.Bio;
            if (life != null)
            {
                // Each care counts while its end time is still later than the current bio clock.
                bool med = life.MedUntil > now;
                bool warm = life.WarmUntil > now;
                bool rest = life.RestUntil > now;
                // Joins the active cares with commas only between present items. For example,
                // medicine and rest give "medicine, rest".
                string care = (med ? "medicine" : "") + (warm ? (med ? ", " : "") + "warmth" : "") + (rest ? (med || warm ? ", " : "") + "rest" : "");
                if (care.Length > 0)
                    SpLine("Getting better with your care: " + care + ".", Plain.GOOD);
            }

            int beaten = 0;
            // Only non-maternal memories count as germs this body has beaten itself.
            for (int i = 0; i < rep.Memory.Count; i++)
                if (!rep.Memory[i].Maternal) beaten++;
            SpLine(beaten > 0 ? "It remembers " + beaten.ToString() + (beaten == 1 ? " germ" : " germs") + " it has beaten, and fights them off faster." : "It has not beaten a germ yet.",
                beaten > 0 ? Plain.GOOD : HudMuted);
            SpLine("Buddies can catch germs at any age -- by touch, food, water or the ground.", HudDim);
        }

        // The germs going round the whole world, not one body.
        private void SpGerms()
        {
            ValeShared vale = _run != null ? _run.Vale : null;
            // With no runner, no shared vale, or a vale without BodyVale, only a headline is
            // shown.
            if (vale == null || !vale.BodyVale)
            {
                SpHeadline("No germs here", Plain.GOOD);
                return;
            }
            GermReport rep = Reports.GermReport(vale);
            GermTable table = vale.Germs;
            if (rep.Infected == 0)
                SpHeadline("No germs going round", Plain.GOOD);
            else
                SpHeadline(rep.Infected.ToString() + " of " + rep.Alive.ToString() + (rep.Alive == 1 ? " buddy carries" : " buddies carry") + " a germ",
                    rep.Sick > 0 ? Plain.BAD : Plain.OKAY);
            NewRow(6);

            float carrying = Mathf.Clamp01((float)rep.Prevalence);
            SpMeter("carrying a germ", carrying, PctS(Mathf.RoundToInt(carrying * 100f)), Plain.Level(1f - carrying));
            if (rep.Sick > 0)
                SpMeter("sick now", (float)rep.Sick / Mathf.Max(1, rep.Alive), rep.Sick.ToString() + " sick", Plain.BAD);

            if (table != null && rep.Catches > 0L)
            {
                int top = 0;
                // Picks the busiest of the first four routes. Ties keep the lower index.
                for (int r = 1; r < 4; r++)
                    if (table.ByRoute[r] > table.ByRoute[top]) top = r;
                SpLine("It spreads mostly by " + ROUTE_WORD[top] + ".", HudMuted);
            }

            List<GermReport.Row> kinds = rep.Living;
            // Sorts rep.Living in place: most hosts first, then lower Id, so the order stays
            // stable from frame to frame. The sort runs before SampleGerms reads the report.
            kinds.Sort((x, y) => y.Hosts != x.Hosts ? y.Hosts.CompareTo(x.Hosts) : x.Id.CompareTo(y.Id));
            _li.SampleGerms(rep, table);
            // At most eight kinds get meters, and the rest are summed into one line.
            int shown = Math.Min(kinds.Count, 8);
            if (shown > 0) SpHead("the germs, by colour");
            Strain strain = default(Strain);
            for (int i = 0; i < shown; i++)
            {
                GermReport.Row row = kinds[i];
                // A genome that does not parse draws in the dim colour instead of its strain tint.
                bool parsed = Strain.TryParse(row.Genome, out strain);
                // Eight hosts fill the meter, so more hosts than that clamp to full.
                SpMeter(row.Wild ? "a wild germ" : "a germ", Mathf.Clamp01(row.Hosts / 8f),
                    row.Hosts.ToString() + (row.Hosts == 1 ? " buddy" : " buddies"),
                    parsed ? StrainLook.Tint(strain) : HudDim);
            }
            if (kinds.Count > shown)
                SpLine("... and " + (kinds.Count - shown).ToString() + " more kinds", HudDim);
            SpLine("Germs spread, change as they go, and meet bodies that remember them.", HudDim);
        }

        private float SpVitalsText(float y, float w)
        {
            float s = UIKit.Scale;
            for (int i = 0; i < _spN; i++)
            {
                SpRow row = _spRows[i];
                // Kind 0 draws a small muted heading with at least 18*s of height. Kinds 1 and 3
                // are paragraphs, 6 and 5 hand off to the instrument and the care tools, and every
                // other kind is a bar.
                if (row.Kind == 0)
                {
                    float lineH = UIKit.LineH(UIKit.Small);
                    y += 8f * s;
                    UIKit.Label(new Rect(0f, y, w, lineH), row.Label, Sty(HudMuted, false));
                    y += Mathf.Max(18f * s, lineH + 2f * s);
                }
                else if (row.Kind == 1)
                {
                    y += Para(new Rect(0f, y, w, 0f), row.Label, Sty(row.Hue, true));
                }
                else if (row.Kind == 3)
                {
                    y += Para(new Rect(0f, y, w, 0f), row.Label, HeadSty(row.Hue)) + 2f * s;
                }
                else if (row.Kind == 6)
                {
                    y = SlInstrument(y, w);
                }
                else if (row.Kind == 5)
                {
                    y = SpCareTools(y, w);
                }
                else
                {
                    y += Bar(y, w, row.Label, row.V, row.Hue, row.Text);
                }
            }
            // An empty row list shows a placeholder, so the panel is never blank.
            if (_spN == 0)
                y += Para(new Rect(0f, y, w, 0f), "reading ...", Sty(HudDim, true));
            return y;
        }

        // ---------- THE LIFE INSTRUMENT ----------
        private void LiWire()
        {
            // The callbacks are assigned only once, guarded by _liWired.
            if (_liWired) return;
            _liWired = true;
            _li.OnTab = t =>
            {
                // A tab change also scrolls back to the top and sets _conTextT to 99.
                _vitalTab = t;
                _conTextScroll = 0f;
                _conTextT = 99f;
            };
            // Scroll requests are relative, and the total never goes above the top.
            _li.OnScrollTo = px => { _conTextScroll = Mathf.Max(0f, _conTextScroll + px); };
            _li.OnChip = () => ValeFeel.Chip();
        }

        private void SpLifeTick(float dt)
        {
            // The instrument advances only while the vitals console is open for the species view
            // and _conR exists.
            if (_con != Con.Vitals || !_conSp || _conR == null) return;
            _li.Tick();
        }

        private float SlInstrument(float y, float w)
        {
            LiWire();
            float s = UIKit.Scale;
            // The height left below this point in the view, in unscaled units. For example, view
            // 600, y 200, scroll 50 and s 2 give (600 - 250) / 2 = 175.
            float below = (_conView.height - (y + _conTextScroll)) / s;
            float end = _li.Draw(_vitalTab, 0f, y, w, w, _conView.height, below);
            // The change flag is consumed here, so each change sets _conTextT only once.
            if (_li.Changed)
            {
                _li.Changed = false;
                _conTextT = 99f;
            }
            return end;
        }

        private void SpOrganNotes(Sim sim)
        {
            SpHurt(sim);
            AgeReport age = Reports.AgeReport(sim);
            // With no age report, the life rows are skipped, but the hurt rows above still stand.
            if (age == null) return;
            SpHead("its life");
            float lived = Mathf.Clamp01((float)age.BioFrac);
            SpMeter("life so far", lived, PctS(Mathf.RoundToInt(lived * 100f)), lived < 0.75f ? Plain.INFO : Plain.OKAY);
            // Maps size 0.5..1 onto 0..1. For example, 0.75 gives 0.5, and anything under 0.5
            // gives 0.
            float grown = Mathf.Clamp01(((float)age.Size - 0.5f) / 0.5f);
            SpMeter("grown", grown, grown >= 0.99f ? "full size" : "growing", Plain.INFO);
            if (age.Frail)
                SpLine("Getting frail with age -- be gentle with it.", Plain.OKAY);
        }

        /// <summary>
        /// The instrument's rows go through the same builders as the console's own rows.
        /// </summary>
        void ILifeRows.Headline(string text, Color c) { SpHeadline(text, c); }

        void ILifeRows.Line(string text, Color c) { SpLine(text, c); }

        /// <summary>
        /// Kind 6 is the kind that SpVitalsText hands to SlInstrument.
        /// </summary>
        void ILifeRows.Instrument() { NewRow(6); }

        private bool StudioSim(float dt) { return false; }

        private bool StudioLens() { return false; }

        // ---------- THE CHIP ROW: CHIPS WITH A CENTER ----------
        // RETURNS THE CHIP UNDER A RELEASE THAT NEVER DRAGGED, ELSE -1.
        private int RoloChips(Rect view, Rolo ro, IList<string> labels, IList<Texture2D> icons, IList<bool> bright, float chipH, IList<string> ids = null)
        {
            Palette P = ArchiveTheme.P;
            float s = UIKit.Scale;
            int n = labels.Count;
            int pressed = -1;
            Event e = Event.current;

            // The first chip starts 60*s left of the centre. The same offset is added after the
            // last chip, so each end can scroll near the middle.
            float startOff = view.width * 0.5f - 60f * s;
            float gap = 8f * s;
            _roloX.Clear(); _roloW.Clear();
            float cursor = startOff;
            for (int i = 0; i < n; i++)
            {
                // Width is the label plus padding, plus room for an icon when one exists, and
                // never less than 64*s.
                float w = UIKit.Width(labels[i], UIKit.Body) + 26f * s + ((icons != null && icons[i] != null) ? chipH * 0.72f : 0f);
                w = Mathf.Max(w, 64f * s);
                _roloX.Add(cursor); _roloW.Add(w);
                cursor += w + gap;
            }
            // For example, view 400, s 1 and three 64-wide chips give content 488 and minOff -88.
            // _roloX and _roloW are refilled on every call.
            ro.Content = cursor - gap + startOff;
            float minOff = -(ro.Content - view.width);
            float maxOff = 0f;

            // DOWN.
            if (e.type == EventType.MouseDown && view.Contains(e.mousePosition))
            {
                // A press inside the view starts tracking and stops any throw.
                ro.Down = true; ro.Dragged = false; ro.DownX = e.mousePosition.x; ro.Total = 0f;
                ro.Vel = 0f; e.Use();
            }
            // DRAG.
            else if (e.type == EventType.MouseDrag && ro.Down)
            {
                ro.Off += e.delta.x; ro.Total += Mathf.Abs(e.delta.x);
                // Velocity is in pixels per second. The divisor is floored, so a zero frame time
                // cannot divide by zero.
                ro.Vel = e.delta.x / Mathf.Max(0.001f, Time.unscaledDeltaTime);
                // Movement past LIFT_IN*s turns the press into a drag. Smaller jitter still counts
                // as a tap.
                if (ro.Total > LIFT_IN * s) ro.Dragged = true;
                e.Use();
            }
            // WHEEL (for a mouse).
            else if (e.type == EventType.ScrollWheel && view.Contains(e.mousePosition))
            {
                // Uses the horizontal wheel delta when it is larger, else the vertical one through
                // WheelY.
                float delta = Mathf.Abs(e.delta.x) > Mathf.Abs(e.delta.y) ? e.delta.x : UIKit.WheelY(e);
                ro.Off -= delta * ECHO_LINGER * s; ro.Vel = 0f; e.Use();
            }
            // UP.
            else if (e.type == EventType.MouseUp && ro.Down)
            {
                ro.Down = false;
                // A tap hits only if it never dragged and is released inside the view. It is
                // tested in content coordinates by removing the scroll offset.
                if (!ro.Dragged && view.Contains(e.mousePosition))
                {
                    float rx = (e.mousePosition.x - view.x) - ro.Off;
                    for (int i = 0; i < n; i++)
                        if (rx >= _roloX[i] && rx <= _roloX[i] + _roloW[i]) { pressed = i; break; }
                }
                e.Use();
            }

            // The throw and the edge springs live in the Repaint pass.
            if (e.type == EventType.Repaint)
            {
                if (!ro.Down)
                {
                    ro.Off += ro.Vel * Time.unscaledDeltaTime;
                    // Decays the throw so that only 2% of the speed is left after one second.
                    // Speeds under 5 px/s stop outright.
                    ro.Vel *= Mathf.Pow(0.02f, Time.unscaledDeltaTime);
                    if (Mathf.Abs(ro.Vel) < 5f) ro.Vel = 0f;
                }
                // Past either bound, the offset eases back by a frame-time fraction capped at 1,
                // and the throw is cancelled.
                if (ro.Off > maxOff) { ro.Off += (maxOff - ro.Off) * Mathf.Min(1f, Time.unscaledDeltaTime * GUIDE_ORBIT_MIN); ro.Vel = 0f; }
                if (ro.Off < minOff) { ro.Off += (minOff - ro.Off) * Mathf.Min(1f, Time.unscaledDeltaTime * GUIDE_ORBIT_MIN); ro.Vel = 0f; }
            }

            UnityEngine.GUI.BeginGroup(view, GUIContent.none, GUIStyle.none);
            float sceneCenter = view.width * 0.5f;
            int near = -1; float best = 2f;
            for (int i = 0; i < n; i++)
            {
                float cx = _roloX[i] + ro.Off + _roloW[i] * 0.5f;
                // Chips more than 40*s beyond either edge are skipped.
                if (cx + _roloW[i] < -40f * s || cx - _roloW[i] > view.width + 40f * s) continue;
                float dist = Mathf.Clamp01(Mathf.Abs(cx - sceneCenter) / (view.width * 0.55f));
                // Distance from centre, normalised to 0.55 of the width, is snapped to 21 steps.
                // For example, 110 px off centre in a 400 view gives 0.5, which draws at 91% size
                // and 80% alpha.
                float sc = Mathf.Round(dist * 20f) / 20f;       // 21 steps
                float h = 1f - sc * 0.18f;
                float a = 1f - sc * 0.4f;
                if (dist < best) { best = dist; near = i; }
                Rect rr = new Rect(cx - _roloW[i] * h * 0.5f, (view.height - chipH * h) * 0.5f, _roloW[i] * h, chipH * h);
                // A tutorial target is registered only when the guide is on and this chip has an
                // id.
                if (ids != null && Guide.On && i < ids.Count && ids[i] != null) Guide.Target(ids[i], rr);
                bool bright2 = bright == null || bright[i];
                UnityEngine.GUI.color = new Color(1f, 1f, 1f, a);
                // Chips within 0.18 of centre get a teal border. Dim chips get a faded border.
                UIKit.DrawPanel(rr, A(bright2 ? P.Deep : P.Surface, HV_PHI), dist < 0.18f ? P.Teal : (bright2 ? P.Border : A(P.Border, CARE_HOLD_S)), LIFT_IN, 2f, dist < 0.18f ? 4 : 0, 2f);
                float tx = rr.x + GUIDE_ORBIT_MIN * s;
                if (icons != null && icons[i] != null)
                {
                    float sz = rr.height * 0.66f;
                    UnityEngine.GUI.DrawTexture(new Rect(tx, rr.y + (rr.height - sz) / 2f, sz, sz), icons[i]);
                    tx += sz + 6f * s;
                }
                GUIStyle chip = UIKit.Colored(UIKit.Body, bright2 ? P.Ink : P.Dim); chip.alignment = TextAnchor.MiddleLeft; chip.wordWrap = false;
                // The font shrinks with the chip, so the label fits the scaled panel.
                chip.fontSize = Mathf.RoundToInt(UIKit.Body.fontSize * h);
                UIKit.Label(new Rect(tx, rr.y, rr.xMax - tx - 6f * s, rr.height), labels[i], chip);
                // The colour is reset after each chip, so that the alpha fade does not leak into
                // later controls.
                UnityEngine.GUI.color = Color.white;
            }
            UnityEngine.GUI.EndGroup();
            // A tick as a new chip settles in the centre.
            if (near >= 0 && best < 0.18f && near != ro.Focus) { if (ro.Focus >= 0) ValeFeel.Focus(); ro.Focus = near; }
            return pressed;
        }

        // ---------- THE GRID'S CHROME ----------

        // The words on the chips: every word the body has heard leads, bright;
        // then the rest of the vocabulary; then every other word in its ledger.
        private void RefreshWords(ValeRunner.Resident r)
        {
            // _wordBright stays parallel to _words by index. Contains keeps every word to one
            // entry across the three passes.
            _words.Clear(); _wordBright.Clear();
            WordSlot[] ws = r.Sim.WordsLedger;
            if (ws != null)
                for (int i = 0; i < ws.Length; i++) if (ws[i] != null && ws[i].N > 0 && !string.IsNullOrEmpty(ws[i].W)) { _words.Add(ws[i].W); _wordBright.Add(true); }
            // Second pass: vocabulary words not yet listed, drawn dim.
            foreach (string v in Norvanor.VOCAB) if (!_words.Contains(v)) { _words.Add(v); _wordBright.Add(false); }
            // Third pass: remaining ledger words, including ones never heard.
            if (ws != null)
                for (int i = 0; i < ws.Length; i++)
                    if (ws[i] != null && !string.IsNullOrEmpty(ws[i].W) && !_words.Contains(ws[i].W)) { _words.Add(ws[i].W); _wordBright.Add(false); }
            // An id for the "hello" chip, so the tutorial points at the
            // chip itself, not the whole row.
            _wordIds.Clear();
            // The id list runs parallel to _words, and only "hello" gets a value.
            for (int i = 0; i < _words.Count; i++)
                _wordIds.Add(_words[i] == "hello" ? "vale.chip.hello" : null);
        }

        /// <summary>
        /// The heading is at least MEET_S*scale tall, or an H2 line plus 8*scale if that is taller.
        /// </summary>
        private static float TrayHead() { return Mathf.Max(MEET_S * UIKit.Scale, UIKit.LineH(UIKit.H2) + 8f * UIKit.Scale); }

        private float SpeakTrayH()
        {
            float s = UIKit.Scale;
            // Sums the top padding, the heading, a 48*s area, a row at least CON_GRAB*s tall, a
            // button row and 35*s of bottom padding.
            return 9f*s + TrayHead() + 48f*s + Mathf.Max(CON_GRAB*s, UIKit.LineH(UIKit.Small) + 6f*s) + BtnH(UIKit.Btn, 32f) + 35f*s;
        }
    }
}

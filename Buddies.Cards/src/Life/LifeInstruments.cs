/*
 * Turns one creature's simulation into six animated instrument panels: systems, organs, energy,
 * mood, immune and germs. Sample (and SampleGerms for the germs tab) copies the simulation into
 * fields, rates and ring-buffer traces. Tick runs every frame; it advances the animation phases
 * and, while the panel is on screen, redraws the current tab onto one off-screen Canvas2D at most
 * 20 times a second. Draw runs in the IMGUI pass; it presents that canvas, prints the labels over
 * it and turns short taps into selections. Each tab has one static layout function, and its draw,
 * label and tap code all call it so shapes, words and hit areas line up.
 */
using System;
using Buddies.Cards.Consoles;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using UnityEngine;
using Buddies.UI;
namespace Buddies.Cards.Life
{
    /// <summary>
    /// Holds every reading between calls, so one instance serves one panel. Reset clears the
    /// selections and Has, so Tick does nothing until the next Sample. Release frees the one canvas
    /// the instance owns.
    /// </summary>
    public sealed class LifeInstruments
    {
        /// <summary>
        /// Public tab numbers, which Draw clamps to 0..5; TABS is the count. The same numbers index
        /// TAB_NAMES, SL_ASPECT and SL_MIN_H.
        /// </summary>
        public const int SYSTEMS = 0, ORGANS = 1, ENERGY = 2, MOOD = 3, IMMUNE = 4, GERMS = 5, TABS = 6;
        /// <summary>
        /// Private copies of the tab numbers for the switch in SlTick. _slWantTab stores the public
        /// number, so each pair must keep the same value.
        /// </summary>
        const int SL_SYS = 0, SL_ORG = 1, SL_EN = 2, SL_MOOD = 3, SL_IMM = 4, SL_GERM = 5;
        /// <summary>
        /// Raised by SlSysTap with ORGANS when a selected systems node is tapped a second time, so
        /// the host can switch tabs.
        /// </summary>
        public Action<int> OnTab;
        /// <summary>
        /// Raised once by SlOrgLabels with the screen y of a focused group's top, so the host can
        /// scroll the organs list there.
        /// </summary>
        public Action<float> OnScrollTo;
        /// <summary>
        /// Called through Chip after each tap that changes a selection.
        /// </summary>
        public Action OnChip;
        /// <summary>
        /// Only ever set to true here, after a tap changes what the rows would say.
        /// </summary>
        public bool Changed;
        /// <summary>
        /// The visible height of the scroll view as passed to Draw; SlOrgLabels uses it to skip
        /// labels that lie off screen.
        /// </summary>
        float _viewH;

        /// <summary>
        /// Room for four infections, kept as parallel slots: the organ hit (or -1), the strain id,
        /// the load, the hue and the matching antibody strength, each of the last three from 0 to
        /// 1.
        /// </summary>
        readonly int[] _slImmOrg = new int[4], _slImmId = new int[4];
        readonly float[] _slImmLoad = new float[4], _slImmHue = new float[4], _slImmAb = new float[4];
        /// <summary>
        /// Room for up to 16 antibody memories (strength, and whether maternal) and up to 8
        /// open-wound angles in radians.
        /// </summary>
        readonly float[] _slMemT = new float[16], _slGapA = new float[8];
        readonly bool[] _slMemMat = new bool[16];
        /// <summary>
        /// The cached antibody phrase and the count of learned memories it was built for; -1 makes
        /// the first sample build it.
        /// </summary>
        string _slMemWord = "none yet";
        int _slMemLearned = -1;
        int _slImmN, _slMemN, _slGapN; bool _slMed, _slWarm, _slRest;
        float _slBleed, _slImmSig, _slMat;
        /// <summary>
        /// How many infections the last immune sample kept; the body headline checks it.
        /// </summary>
        int SlInfN() => _slImmN;
        /// <summary>
        /// Copies the immune and wound state into the fixed slot arrays so SlImmDraw and
        /// SlImmLabels never touch the simulation. A null immune object leaves every immune count
        /// at zero, and no wound record leaves no gaps.
        /// </summary>
        void SlImmuneSample(Sim sim, ImmuneLife im)
        {
            // Counts and flags are cleared first, so a body that loses its immune object shows
            // nothing stale.
            _slImmN = 0; _slMemN = 0; _slMat = 0; _slImmSig = 0; _slMed = _slWarm = _slRest = false;
            if (im != null)
            {
                // Takes infections in im.Inf order, skipping empty entries, and stops at four even
                // if more exist.
                for (int j = 0; j < im.Inf.Length && _slImmN < _slImmOrg.Length; j++)
                {
                    var f = im.Inf[j]; if (f == null) continue;
                    int s = _slImmN++;
                    // An organ index outside 0..63 is stored as -1, which the labels and the
                    // headline read as the whole body.
                    _slImmOrg[s] = f.G.Trop >= 0 && f.G.Trop < SL_TRACE ? f.G.Trop : -1;
                    _slImmId[s] = f.Id;
                    // The square root lifts small loads into view. A load of 250,000 gives 0.25,
                    // which becomes 0.5; any load of a million or more gives 1.
                    _slImmLoad[s] = Mathf.Sqrt(Mathf.Clamp01(f.Load / 1000000f));
                    _slImmHue[s] = StrainLook.HueDeg(f.G);
                    float da = 0;
                    // Antibody strength for this germ is the strongest memory whose Sig equals the
                    // strain's. A titre of 1024 gives sqrt(0.25) = 0.5; no match leaves 0, and
                    // then no antibody packets are drawn.
                    for (int k = 0; k < im.Mem.Length; k++)
                    {
                        var m = im.Mem[k];
                        if (m != null && m.Sig == f.G.Sig) da = Mathf.Max(da, Mathf.Sqrt(Mathf.Clamp01(m.Titre / 4096f)));
                    }
                    _slImmAb[s] = da;
                }
                int learned = 0;
                // The memory ring takes at most 16 entries. Maternal memories only raise _slMat;
                // every other memory counts as learned.
                for (int k = 0; k < im.Mem.Length && _slMemN < _slMemT.Length; k++)
                {
                    var m = im.Mem[k]; if (m == null) continue;
                    float t = Mathf.Sqrt(Mathf.Clamp01(m.Titre / 4096f));
                    _slMemT[_slMemN] = t; _slMemMat[_slMemN] = m.Maternal; _slMemN++;
                    if (m.Maternal) _slMat = Mathf.Max(_slMat, t); else learned++;
                }
                // the antibodies in words, rebuilt only when the count changes
                if (learned != _slMemLearned || _slMemWord == null)
                {
                    // For example, 3 learned gives "knows 3 germs". With none learned but a
                    // maternal memory it gives "mother's gift", and with neither it gives "none
                    // yet".
                    _slMemLearned = learned;
                    _slMemWord = learned == 1 ? "knows 1 germ" : learned > 0 ? "knows " + learned + " germs" : (_slMat > 0 ? "mother's gift" : "none yet");
                }
                // The signal is scaled from 0..255 to 0..1; it brightens the core hexagon.
                _slImmSig = Mathf.Clamp01(im.Signal / 255f);
                // Each treatment counts as active while its end time is still ahead of the
                // simulation's biological clock.
                long now = sim.Clocks.Bio; _slMed = im.MedUntil > now; _slWarm = im.WarmUntil > now; _slRest = im.RestUntil > now;
            }
            // Wounds are read even when the immune object is missing, so bleeding still shows.
            _slGapN = 0; _slBleed = 0;
            var hu = Hurt.Of(sim);
            if (hu != null)
            {
                // Bleeding is scaled by four and clamped. A value of 0.1 draws drops at 0.4
                // strength, and anything from 0.25 up draws them at full strength.
                _slBleed = Mathf.Clamp01((float)hu.Bleeding * 4f);
                for (int w = 0; w < hu.Wounds.Count && _slGapN < _slGapA.Length; w++)
                    if (hu.Wounds[w].Open) _slGapA[_slGapN++] = (hu.Wounds[w].Part * 2654435761L % 1000) / 1000f * Mathf.PI * 2;
            }
        }
        /// <summary>
        /// Key row spacing: 22 units when word and state share a line, 30 when the state sits under
        /// the word. Draw and label code must use the same step.
        /// </summary>
        const float SL_KEY_STEP1 = 22f;
        const float SL_KEY_STEP2 = 30f;
        /// <summary>
        /// _slGermIn is built on first use by SL_GERM_IN; germ rows in the key are spaced
        /// SL_GERM_STEP apart.
        /// </summary>
        static string[] _slGermIn; const float SL_GERM_STEP = 22f;
        // Where the dial and the key column land. A tall card puts the dial on top
        // and the key beneath it; a wide one puts the key to the dial's right.
        static (float R1, float CX, float CY, float KX, float KY, float KW, bool OneLine) ImLayout(float W, float H)
        {
            // Shared by SlImmDraw and SlImmLabels, so the key symbols and the key words fall on
            // the same rows.
            float R1; float CX, CY, KX, KY, KW; bool one;
            // A card counts as tall once its height is more than 5% over its width; every layout
            // in this class uses the same test.
            if (H > W * 1.05f)
            {
                // tall card: dial across the top, the column beneath
                R1 = Mathf.Max(40, Mathf.Min(W * 0.5f - 22f, H * 0.32f));
                // For example, W=200 and H=400 give R1 = max(40, min(78, 128)) = 78, a centre at
                // (100, 94), and a key starting at y=198 that is 164 wide.
                CX = W * 0.5f; CY = SL_OG_EH + R1;
                KX = 18f; KY = CY + R1 + 26f; KW = W - 36f;
            }
            else
            {
                // wide card: dial left, column right
                R1 = Mathf.Max(40, Mathf.Min(W * 0.29f, H * 0.5f - 14f));
                // For example, W=500 and H=220 give R1 = min(145, 96) = 96, CX = 112 and KX = 226,
                // so KW = 264, wide enough for one-line rows.
                CX = SL_OG_X0 + R1 + 4f; CY = H * 0.5f;
                KX = CX + R1 + 18f; KY = SL_OG_EH; KW = W - 10f - KX;
            }
            // From 190 units of key width up, each word and its state share a single line.
            one = KW >= 190f;
            return (R1, CX, CY, KX, KY, KW, one);
        }
        /// <summary>
        /// Fever is the distance of the set point above 128. When there is no body, Sample stores
        /// 128, so the fever reads as zero.
        /// </summary>
        float SlFever() => _cSet - 128f;
        Color SlFeverCol()
        {
            float fever = SlFever();
            // At 10 or more the fever is bad and from 2 it is mild. SlImmLabels, SysRows and
            // SlFootCol use the same cut-offs for their words and colours.
            return fever >= 10f ? Plain.BAD : fever >= 2f ? Plain.OKAY : SL_TEAL;
        }
        /// <summary>
        /// Draws the immune dial from the outside in: the fever glow, the skin ring with wound
        /// gaps, the memory ring, the infection clouds with antibody packets, the defence-organ
        /// arcs, the core hexagon, and the key column.
        /// </summary>
        void SlImmDraw(float W, float H)
        {
            var g = _slCv; var lay = ImLayout(W, H);
            float T = Time.unscaledTime;
            float ImX = lay.CX, CY = lay.CY, R1 = lay.R1;
            // All ring radii follow R1: the skin at R1, the fever dial at 0.8, the memory at 0.6
            // and the defence core at 0.26.
            float dialR = R1 * 0.8f, memR = R1 * 0.6f, innerR = R1 * 0.26f;
            // Fever saturates at 24 units over the set point and inflammation at 160, so both
            // become 0..1 strengths.
            float fever = Mathf.Clamp01(SlFever() / 24f); float infl = Mathf.Clamp01(_cInflam / 160f);
            Color fc = SlFeverCol();
            // fever and inflammation, glowing on the dark
            g.SetBlend(Canvas2D.Blend.Lighter);
            g.StrokeCircle(ImX, CY, dialR, Al(fc, 0.06f + 0.3f * fever + 0.08f * Mathf.Sin(T * 2.2f) * fever), 6 + 10 * fever);
            if (infl > 0.05f) g.StrokeCircle(ImX, CY, dialR, Al(Plain.BAD, 0.12f * infl * (0.7f + 0.3f * Mathf.Sin(T * 3.1f))), 14);
            g.SetBlend(Canvas2D.Blend.Over);
            // ring colour = fever, ticks = the skin's state, gaps = open wounds
            g.StrokeCircle(ImX, CY, dialR, Al(fc, 0.55f), 1.1f, 3, 3);
            // Organ 11 is the skin. Its state colour is used both for the ticks and for the first
            // symbol in the key.
            Color og = SlStateCol(SlOrganState(_slSt[11], _slEff[11]));   // skin
            // There are 24 segments of 15° each, trimmed 0.03 rad at both ends so small gaps show.
            // A segment is left out when its midpoint lies within 16° of a wound angle, so each
            // wound opens a gap of two or three segments.
            for (int i = 0; i < 24; i++)
            {
                float a0 = i * Mathf.PI / 12f + 0.03f, a1 = a0 + Mathf.PI / 12f - 0.06f;
                float mid = (a0 + a1) / 2; bool gap = false;
                for (int g2 = 0; g2 < _slGapN; g2++) if (Mathf.Abs(Mathf.DeltaAngle(mid * Mathf.Rad2Deg, _slGapA[g2] * Mathf.Rad2Deg)) < 16f) gap = true;
                if (!gap) g.StrokeArc(ImX, CY, R1, a0, a1, Al(og, 0.85f), 3);
            }
            // wounds: a blinking mark on the skin's ring, dripping while it bleeds
            for (int w = 0; w < _slGapN; w++)
            {
                // The wound mark sits on the skin ring at the wound's own angle, inside the gap
                // made above.
                float a = _slGapA[w]; float wx = ImX + Mathf.Cos(a) * R1, wy = CY + Mathf.Sin(a) * R1;
                g.FillCircle(wx, wy, 2.4f, Al(Plain.BAD, 0.6f + 0.4f * Mathf.Sin(T * 5 + w)));
                // Two drops per wound, half a cycle apart, fall 14 units while shrinking and
                // fading. They are drawn only while _slBleed is above zero.
                if (_slBleed > 0) for (int dr = 0; dr < 2; dr++)
                    { float v = Frac(T * 0.9f + dr * 0.5f + w * 0.3f); g.FillCircle(wx, wy + v * 14, 1.6f * (1 - v * 0.5f), Al(Plain.BAD, _slBleed * (1 - v))); }
            }
            // middle ring: the antibody memory, a point per remembered germ
            g.StrokeCircle(ImX, CY, memR, Al(SL_LINE, 0.18f), 1, 0, 0);
            // Memories are spread evenly and the whole ring turns at 0.22 rad/s. Maternal ones are
            // pink and learned ones teal, and a dot grows from 1.3 to 3.7 units with its titre.
            for (int i = 0; i < _slMemN; i++)
            {
                float a = T * 0.22f + i * Mathf.PI * 2 / Mathf.Max(1, _slMemN);
                float t = _slMemT[i];
                var c = _slMemMat[i] ? Canvas2D.Hsla(330f, 80, 74) : Canvas2D.Hsla(168f, 80, 66);
                g.FillCircle(ImX + Mathf.Cos(a) * memR, CY + Mathf.Sin(a) * memR, 1.3f + 2.4f * t, Al(c, 0.55f + 0.4f * t));
            }
            // inside: each infection's cloud, and its antibodies flying at it
            for (int i = 0; i < _slImmN; i++)
            {
                // A cloud's angle comes from its organ index times 0.7 plus its slot times 1.6, so
                // two infections of the same organ do not overlap. An infection with no organ uses
                // 0 for the organ part.
                float a = (_slImmOrg[i] >= 0 ? _slImmOrg[i] * 0.7f : 0) + i * 1.6f;
                // Each cloud sits halfway between the memory ring and the core.
                float rr = (memR + innerR) * 0.5f, cx = ImX + Mathf.Cos(a) * rr, cy = CY + Mathf.Sin(a) * rr;
                float ld = _slImmLoad[i]; var sc = Canvas2D.Hsla(_slImmHue[i], 80, 62);
                // A cloud has 3 to 12 particles and an orbit of 4 to 11 units, both growing with
                // load.
                int np = 3 + Mathf.RoundToInt(ld * 9); float orbit = 4 + 7 * ld;
                for (int dt = 0; dt < np; dt++)
                {
                    float u = dt * 2.399f + T * (0.6f + 0.1f * dt);           // golden angle
                    // The square root of (index+0.5)/count spreads the particles evenly over the
                    // disc's area instead of bunching them at the centre.
                    float rn = orbit * Mathf.Sqrt((dt + 0.5f) / np) * (0.85f + 0.15f * Mathf.Sin(T * 3 + dt));
                    g.FillCircle(cx + Mathf.Cos(u) * rn, cy + Mathf.Sin(u) * rn, 1.5f, Al(sc, 0.9f));
                }
                // Antibody packets run only for an infection some memory matches, and only while
                // the creature lives.
                if (_slImmAb[i] > 0 && _slAlive)   // antibodies out, aimed at this germ
                {
                    g.SetBlend(Canvas2D.Blend.Lighter);
                    // There are 2 to 5 packets, with start angles fanned about 0.35 rad apart on
                    // the memory ring, all aimed at the cloud's centre.
                    int pk = 2 + Mathf.RoundToInt(_slImmAb[i] * 3f);
                    for (int q = 0; q < pk; q++)
                    {
                        float off = (q - pk / 2f) * 0.35f;
                        SlPackets(ImX + Mathf.Cos(a + off) * memR, CY + Mathf.Sin(a + off) * memR, cx, cy, 1,
                            T * 0.8f + q * 0.37f, Canvas2D.Hsla(168, 90, 72, 0.9f), 1.3f);
                    }
                    g.SetBlend(Canvas2D.Blend.Over);
                }
            }
            // the defence organs, their state at a glance
            for (int i = 0; i < 4; i++)
            {
                // The four defence organs from SL_DEF_ORG each take a quarter of the core ring,
                // starting at the top. An organ missing from this body leaves its quarter empty.
                int id = SL_DEF_ORG[i]; byte st = _slSt[id]; if (st == 0) continue;
                int s = SlOrganState(st, _slEff[id]); float a = -Mathf.PI / 2f + i * Mathf.PI / 2f + 0.1f;
                g.StrokeArc(ImX, CY, innerR, a, a + Mathf.PI / 2f - 0.2f, Al(SlStateCol(s), 0.25f), 3);
                // A stopped organ shows only the faint track. Any other organ fills its quarter in
                // proportion to its efficiency.
                if (st != 3) g.StrokeArc(ImX, CY, innerR, a, a + (Mathf.PI / 2f - 0.2f) * Mathf.Clamp01(_slEff[id]), Al(SlStateCol(s), 0.95f), 3);
            }
            // the core: a turning hexagon, brighter with the immune signal
            for (int i = 0; i < 6; i++)
            { float a = i * Mathf.PI / 3f + Mathf.PI / 6f + T * 0.1f; _slHex[i] = new Vector2(ImX + Mathf.Cos(a) * innerR * 0.55f, CY + Mathf.Sin(a) * innerR * 0.55f); }
            g.StrokePoly(_slHex, 6, Canvas2D.Hsla(168f, 80, 66, 0.7f + 0.3f * _slImmSig), 1.1f, true);
            // defence key: one symbol per row, then a load bar per infection
            if (lay.KW > 40)
            {
                // In two-line mode each symbol drops 4 units so it sits between the word and the
                // state printed under it.
                float ky = lay.KY; float st = lay.OneLine ? SL_KEY_STEP1 : SL_KEY_STEP2; float lo = lay.OneLine ? 0f : 4f;
                // Four symbols follow SL_KEY_WORD order: a skin arc, a fever dot, an antibody dot,
                // and a ring in the colour of group 3's state.
                g.StrokeArc(lay.KX + 6f, ky + lo, 5f, Mathf.Deg2Rad * 198, Mathf.Deg2Rad * 342, og, 2.4f); ky += st;
                g.FillCircle(lay.KX + 6f, ky + lo, 4f, Al(fc, 0.8f)); ky += st;
                g.FillCircle(lay.KX + 6f, ky + lo, 2.6f, Canvas2D.Hsla(168f, 80, 66)); ky += st;
                g.StrokeCircle(lay.KX + 6f, ky + lo, 4f, Al(SlStateCol(_slGState[3]), 0.9f), 2);
                // The extra 4 units after the last symbol match the +4 in SlImmLabels. The divider
                // is then drawn 10 units above the first germ row.
                ky += st + 4f;
                g.Line(lay.KX, ky - 10f, lay.KX + lay.KW, ky - 10f, Al(SL_LINE, 0.16f), 1f);
                for (int i = 0; i < _slImmN; i++)
                {
                    g.FillCircle(lay.KX + 6f, ky, 3.2f, Canvas2D.Hsla(_slImmHue[i], 80, 62));
                    float bw = lay.KW - 16f;
                    g.FillRoundRect(lay.KX + 16f, ky + 7, bw, 3, 1.5f, Canvas2D.Rgba(8, 20, 36, 0.9f));
                    // The load bar never drops below 3 units, so a very light infection still
                    // shows. Its colour comes from Plain.Level of one minus the load, so heavier
                    // loads take the level for a lower value.
                    g.FillRoundRect(lay.KX + 16f, ky + 7, Mathf.Max(3, bw * _slImmLoad[i]), 3, 1.5f, Al(Plain.Level(1 - _slImmLoad[i]), 0.9f));
                    ky += SL_GERM_STEP;
                }
            }
        }
        // Where each infection lives, in words.
        static string[] SL_GERM_IN => _slGermIn ?? (_slGermIn = BuildGermIn());
        static string[] BuildGermIn()
        {
            var a = new string[ORGAN_SHORT.Length + 1];
            for (int i = 0; i < ORGAN_SHORT.Length; i++) a[i] = "germ: " + ORGAN_SHORT[i];
            a[ORGAN_SHORT.Length] = "germ: body"; return a;
        }
        /// <summary>
        /// Prints the key words over the symbols SlImmDraw placed. It walks the rows with the same
        /// layout, steps and +4 gap.
        /// </summary>
        void SlImmLabels(Rect local, float s, float W, float H)
        {
            var lay = ImLayout(W, H); if (lay.KW <= 40) return;
            float ky = lay.KY; float KX2 = lay.KX + 15f; float KW2 = lay.KW - 15; float st = lay.OneLine ? SL_KEY_STEP1 : SL_KEY_STEP2; bool one = lay.OneLine;
            float fever = SlFever(); int s1 = SlOrganState(_slSt[11], _slEff[11]);
            // Any open wound makes the skin read "cut open" in the mild colour. Otherwise the
            // skin's own state gives "whole" or "sore".
            SlKey(local, s, one, KX2, ky, KW2, SL_KEY_WORD[0], _slGapN > 0 ? "cut open" : (s1 == 0 ? "whole" : "sore"), _slGapN > 0 ? Plain.OKAY : SlStateCol(s1)); ky += st;
            SlKey(local, s, one, KX2, ky, KW2, SL_KEY_WORD[1], fever >= 10f ? "high" : fever >= 2f ? "mild" : "none", SlFeverCol()); ky += st;
            // Uses the phrase cached by SlImmuneSample, so the string is rebuilt only when the
            // learned count changes.
            SlKey(local, s, one, KX2, ky, KW2, SL_KEY_WORD[2], _slMemWord, _slMemN > 0 ? Plain.INFO : HudDim); ky += st;
            // Group 3's rolled-up state decides the defence word: "strong" only when the state is
            // 0.
            SlKey(local, s, one, KX2, ky, KW2, SL_KEY_WORD[3], _slGState[3] == 0 ? "strong" : "weak", SlStateCol(_slGState[3])); ky += st + 4;
            // An organ index past the end of SL_GERM_IN falls back to its last entry. Organs from
            // 40 to 63 therefore read "germ: body", like an infection with no organ.
            for (int i = 0; i < _slImmN; i++) { SlLab(new Rect(local.x + KX2 * s, local.y + (ky - 7) * s, KW2 * s, 12 * s), SL_GERM_IN[(_slImmOrg[i] >= 0 && _slImmOrg[i] < SL_GERM_IN.Length ? _slImmOrg[i] : SL_GERM_IN.Length - 1)], _slT, Canvas2D.Hsla(_slImmHue[i], 80, 74, 1)); ky += SL_GERM_STEP; }
        }
        /// <summary>
        /// In one-line mode the word fills the left 55% and the state is right-aligned in a box
        /// starting at 45%, so long words may overlap by a tenth. In two-line mode the word sits 7
        /// units above the row's y and the state 6 units below.
        /// </summary>
        void SlKey(Rect local, float s, bool one, float x, float y, float w, string word, string state, Color sc)
        {
            float h = 14 * s; Color stc = Color.Lerp(sc, Color.white, 0.2f);
            if (one)
            {
                // one compact line each, word then state
                float yy = local.y + y * s - h / 2;
                SlLab(new Rect(local.x + x * s, yy, w * 0.55f * s, h), word, _slT, HudInk);
                SlLab(new Rect(local.x + (x + w * 0.45f) * s, yy, w * 0.55f * s, h), state, _slTR, stc);
                return;
            }
            SlLab(new Rect(local.x + x * s, local.y + (y - 7) * s, w * s, h), word, _slT, HudInk);
            SlLab(new Rect(local.x + x * s, local.y + (y + 6) * s, w * s, h), state, _slT, stc);
        }
        /// <summary>
        /// Up to 12 strains are kept from the germ report.
        /// </summary>
        const int SL_STR = 12;
        /// <summary>
        /// The population counts and prevalence from the last SampleGerms call; the strain arrays
        /// below are parallel slots.
        /// </summary>
        int _slStrN, _slValeN, _slCarry, _slSickN; float _slPrev;
        readonly float[] _slStrHue = new float[12], _slStrHosts = new float[12];
        readonly float[] _slRoute = new float[4];
        readonly int[] _slStrParent = new int[12], _slStrId = new int[12];
        readonly bool[] _slStrMine = new bool[12];
        readonly float[] _slStrX = new float[12], _slStrY = new float[12];
        /// <summary>
        /// Fills the germs tab from its own report. It compares strain ids with _slImmId as left by
        /// the last Sample, so calling it after Sample rings the strains this creature carries now.
        /// </summary>
        public void SampleGerms(GermReport gr, GermTable tab)
        {
            // A null report gives zero counts, zero prevalence and no strains.
            _slValeN = gr != null ? gr.Alive : 0; _slCarry = gr != null ? gr.Infected : 0; _slSickN = gr != null ? gr.Sick : 0;
            _slPrev = gr != null ? Mathf.Clamp01((float)gr.Prevalence) : 0;
            _slStrN = 0;
            if (gr != null) for (int i = 0; i < gr.Living.Count && _slStrN < SL_STR; i++)
                {
                    // A genome that fails to parse still takes a slot, using hue 200.
                    var l = gr.Living[i]; bool ok = Strain.TryParse(l.Genome, out var g);
                    int s = _slStrN++;
                    _slStrHue[s] = ok ? Buddies.Cards.Consoles.StrainLook.HueDeg(g) : 200; _slStrHosts[s] = l.Hosts; _slStrParent[s] = l.Parent; _slStrId[s] = l.Id;
                    // A strain counts as this creature's when any current infection slot has the
                    // same id.
                    bool mine = false; for (int j = 0; j < _slImmN; j++) if (_slImmId[j] == l.Id) mine = true;
                    _slStrMine[s] = mine;
                }
            // Route shares are each route's count over the four-route total. Counts of 3, 1, 0, 0
            // give 0.75, 0.25, 0, 0; a null table or a zero total leaves all four at 0.
            long total = 0; if (tab != null) for (int i = 0; i < 4; i++) total += tab.ByRoute[i];
            for (int i = 0; i < 4; i++) _slRoute[i] = tab != null && total > 0 ? tab.ByRoute[i] / (float)total : 0;
        }
        /// <summary>
        /// Shared by SlGermDraw and SlGermLabels. Tall, W=200 and H=400 give R=74, the dial centred
        /// at y=92, lanes from y=210 and a 44-unit step. Wide, W=400 and H=200 give lanes 120 wide
        /// at x=270, a 39-unit step, and a dial of radius 88 centred at x=135.
        /// </summary>
        static (float LaneW, float AX, float Y0, float Step, float CX, float CY, float R) GeLayout(float W, float H)
        {
            float LaneW, AX, Y0, Step, CX, CY, R;
            if (H > W * 1.05f)
            {
                // tall card: the population dial across the top, the lanes below
                R = Mathf.Max(SL_KEY_STEP2, Mathf.Min(W * 0.5f - 26f, H * 0.3f));
                CX = W * 0.5f; CY = 18 + R;
                AX = 18; LaneW = W - 36; Y0 = CY + R + 44;
                // The lane step is kept between 26 and 54 units, whatever the height left under
                // the dial.
                Step = Mathf.Clamp((H - 14 - Y0) / 4f, 26f, 54f);
            }
            else
            {
                // wide card: the lanes on the right, the dial in the space left of them
                LaneW = Mathf.Clamp(W * 0.30f, 80f, 150f); AX = W - 10 - LaneW;
                Y0 = SL_KEY_STEP2; Step = (H - 44) / 4f;
                CX = (AX - 8) * 0.5f + 4; CY = H * 0.5f;
                R = Mathf.Max(SL_KEY_STEP2, Mathf.Min((AX - 20) * 0.5f, H * 0.5f - 12));
            }
            return (LaneW, AX, Y0, Step, CX, CY, R);
        }
        /// <summary>
        /// Draws the population ring, the strain family tree inside it, and the four spread-route
        /// lanes.
        /// </summary>
        void SlGermDraw(float W, float H)
        {
            var g = _slCv;
            float T = Time.unscaledTime;
            var lay = GeLayout(W, H);
            float LaneW = lay.LaneW, AX = lay.AX, declare = lay.CX, CY = lay.CY, R = lay.R;
            // the population round the ring: sick, carrying, healthy
            int ring = Mathf.Clamp(_slValeN, 0, 48);
            g.StrokeCircle(declare, CY, R, Al(SL_LINE, 0.15f), 1);
            for (int i = 0; i < ring; i++)
            {
                // The first dot starts at the top and the ring drifts at 0.03 rad/s.
                float a = -Mathf.PI / 2f + i * Mathf.PI * 2 / Mathf.Max(1, ring) + T * 0.03f;
                bool carry = i < _slCarry;
                var c = i < _slSickN ? Plain.BAD : carry ? Plain.OKAY : Canvas2D.Rgba(184, 245, 230, 0.7f);
                g.FillCircle(declare + Mathf.Cos(a) * R, CY + Mathf.Sin(a) * R, carry ? 2.6f : 2f, Al(c, carry ? 0.95f : 0.6f));
            }
            float inner = R * 0.62f;
            for (int i = 0; i < _slStrN; i++)
            {
                float a = T * 0.08f + i * Mathf.PI * 2 / Mathf.Max(1, _slStrN);
                // Even and odd strains alternate between the full inner radius and 62% of it, so
                // neighbours do not crowd.
                float rr = inner * (i % 2 == 0 ? 1 : 0.62f);
                _slStrX[i] = declare + Mathf.Cos(a) * rr; _slStrY[i] = CY + Mathf.Sin(a) * rr;
            }
            // A faint line joins each strain to its parent, but only when the parent is among the
            // sampled strains. Twelve strains at most keep this double loop small.
            for (int i = 0; i < _slStrN; i++) for (int p = 0; p < _slStrN; p++)
                    if (_slStrParent[i] == _slStrId[p] && p != i) g.Line(_slStrX[i], _slStrY[i], _slStrX[p], _slStrY[p], Canvas2D.Hsla(_slStrHue[i], 60, 60, 0.35f), 1f, true);
            for (int i = 0; i < _slStrN; i++)
            {
                var c = Canvas2D.Hsla(_slStrHue[i], 80, 62);
                // Size follows the host count, capped at 16 hosts, so a strain's radius runs from
                // 2.5 to 11.3 units.
                float rr = 2.5f + 2.2f * Mathf.Sqrt(Mathf.Min(16, _slStrHosts[i]));
                g.SetBlend(Canvas2D.Blend.Lighter);
                g.RadialFill(_slStrX[i], _slStrY[i], rr * 2.4f, Al(c, 0.3f), Al(c, 0));
                g.SetBlend(Canvas2D.Blend.Over);
                g.FillCircle(_slStrX[i], _slStrY[i], rr, Al(c, 0.9f));
                for (int t = 0; t < 6; t++) { float ta = t * Mathf.PI / 3 + T * 0.5f; g.Line(_slStrX[i] + Mathf.Cos(ta) * rr, _slStrY[i] + Mathf.Sin(ta) * rr, _slStrX[i] + Mathf.Cos(ta) * (rr + 2.2f), _slStrY[i] + Mathf.Sin(ta) * (rr + 2.2f), Al(c, 0.8f), 0.9f); }
                // A pulsing white ring marks the strains SampleGerms matched to this creature's
                // infections.
                if (_slStrMine[i]) g.StrokeCircle(_slStrX[i], _slStrY[i], rr + 5 + 1.5f * Mathf.Sin(T * 3), Al(Color.white, 0.85f), 1.2f);
            }
            // With no strains at all, a dashed ring in the good colour fills the centre.
            if (_slStrN == 0) g.StrokeCircle(declare, CY, inner * 0.5f, Al(Plain.GOOD, 0.35f), 1, 3, 3);
            // the four routes: touch, food, water, ground
            for (int i = 0; i < 4; i++)
            {
                // Lanes run top to bottom in SL_ROUTE_WORD order. A filled share is at least 4
                // units wide, and packets (1 to 5, faster with the share) move only while some
                // strain is alive.
                float y = lay.Y0 + i * lay.Step, share = _slRoute[i];
                g.FillRoundRect(AX, y + 6, LaneW, 4, 2, Canvas2D.Rgba(8, 20, 36, 0.9f));
                if (share > 0.001f) g.FillRoundRect(AX, y + 6, Mathf.Max(4, LaneW * share), 4, 2, Al(Plain.OKAY, 0.8f));
                g.StrokeRoundRect(AX, y + 6, LaneW, 4, 2, Canvas2D.Rgba(120, 200, 255, 0.28f), 0.8f);
                if (share > 0.001f && _slStrN > 0) { g.SetBlend(Canvas2D.Blend.Lighter); SlPackets(AX, y + 8, AX + LaneW, y + 8, 1 + Mathf.RoundToInt(share * 4), T * (0.2f + share), Al(Plain.OKAY, 0.9f), 1.4f); g.SetBlend(Canvas2D.Blend.Over); }
            }
        }
        /// <summary>
        /// The labels use the same layout: each route word sits 8 units above its lane and the
        /// heading 26 units above the first lane.
        /// </summary>
        void SlGermLabels(Rect local, float s, float W, float H)
        {
            var lay = GeLayout(W, H); float LaneW = lay.LaneW, AX = lay.AX;
            for (int i = 0; i < 4; i++) SlLab(new Rect(local.x + AX * s, local.y + (lay.Y0 + i * lay.Step - 8) * s, LaneW * s, 13 * s), SL_ROUTE_WORD[i], _slT, HudMuted);
            SlLab(new Rect(local.x + AX * s, local.y + (lay.Y0 - 26) * s, LaneW * s, 13 * s), "how it spreads", _slTB, HudInk);
        }
        // === ENERGY: the route rows placed by size =============================
        // A rate's packet speed: still below a small threshold, then faster with the rate.
        static float SlRatePace(float rate)
        {
            // For example, a rate of 0.01 gives 0 (no movement), a rate of 1 gives 0.8, and a rate
            // of 4 would give 2.3 but is clamped to 2.2. The sign is dropped here; callers
            // multiply it back in where direction matters.
            float a = Mathf.Abs(rate);
            return a < 0.02f ? 0f : Mathf.Clamp(0.3f + a * 0.5f, 0.3f, 2.2f);
        }
        /// <summary>
        /// Advances the energy-flow phases, one slot per flow, from the rates Sample last smoothed.
        /// Nothing moves once the creature is dead.
        /// </summary>
        void SlEnergyPhases(float dt)
        {
            if (!_slAlive) return;
            // The gut's phase runs while the tummy holds food or absorption is still going, and at
            // least 0.3 per second so the flow is never too slow to see.
            _slFlowPh[0] += dt * (_cGut > 1f || _rAbs > 0.01f ? Mathf.Max(0.3f, _slGutHz) : 0f);
            // Slots 3, 4 and 8 carry the rate's sign, so their packets run backwards while that
            // store is shrinking.
            _slFlowPh[3] += dt * SlRatePace(_rGly) * Mathf.Sign(_rGly);
            _slFlowPh[4] += dt * SlRatePace(_rFat) * Mathf.Sign(_rFat);
            _slFlowPh[5] += dt * (_cGut > 1f && _rAmino > 0.02f ? SlRatePace(_rAmino) : 0f);
            // Slot 6 takes the pace of the two stores together, unsigned; SlSysDraw multiplies it
            // by the direction of the store flow.
            _slFlowPh[6] += dt * SlRatePace(_rGly + _rFat);
            _slFlowPh[7] += dt * (_rWater > 0.02f ? SlRatePace(_rWater) : 0f);
            _slFlowPh[8] += dt * SlRatePace(_rMuscle) * Mathf.Sign(_rMuscle);
            // Wrapping by a whole 1000 keeps float precision. Packet positions only use the
            // fraction of a phase, so the wrap moves nothing.
            for (int i = 0; i < _slFlowPh.Length; i++)
                if (Mathf.Abs(_slFlowPh[i]) > 1000f) _slFlowPh[i] -= Mathf.Sign(_slFlowPh[i]) * 1000f;
        }
        // One layout for the cells -- the links and the flow packets derive
        // from it, so the drawn arrows and the moving dots always agree.
        static (bool Tall, float AX, float AY, float GW, float AH, float CW, float CH, float TW, float TH, float BR, float FootY) EnLayout(float W, float H)
        {
            // Tall cards stack the cells two across and five down; wide cards lay them five across
            // and two down.
            bool tall = H > W * 1.05f;
            float FootY = H - 8 - 28f;
            float AY = SL_OG_EH, AH = FootY - 4f - AY, AX = 14, GW = W - SL_OG_EH - SL_OG_X0;
            float CW, CH, TW, TH, BR;
            // Wide example, W=300 and H=200: GW = 272, AH = 144, so the cells are 54.4 by 72, a
            // tank is 18.5 by 48, and the burn radius is min(17.3, 16.3) = 16.3.
            if (tall) { CW = GW / 2; CH = AH / 5; TW = Mathf.Clamp(CW * 0.2f, 14, SL_KEY_STEP2); TH = Mathf.Clamp(CH - SL_KEY_STEP2, 18, 130); BR = Mathf.Min(CH * 0.3f, GW * 0.2f); }
            else { CW = GW / 5; CH = AH / 2; TW = Mathf.Clamp(CW * 0.34f, 14, SL_KEY_STEP2); TH = Mathf.Clamp(CH - 24f, 18, TW * 5); BR = Mathf.Min(TH * 0.36f, CW * 0.3f); }
            return (tall, AX, AY, GW, AH, CW, CH, TW, TH, BR, FootY);
        }
        // The nine cells in row order; cell 4 is the burn, the rest are tanks.
        static Vector2 EnCell(
            (bool Tall, float AX, float AY, float GW, float AH, float CW, float CH, float TW, float TH, float BR, float FootY) L,
            int i)
        {
            // The burn (cell 4) takes the fifth slot: the last column on wide cards, the bottom
            // row across the full width on tall ones.
            if (i == 4) return L.Tall ? new Vector2(L.AX + L.GW * 0.5f, L.AY + L.CH * 4.5f - 6) : new Vector2(L.AX + L.CW * 4.5f, L.AY + L.AH * 0.5f - 6);
            // Cells 0 to 3 fill the first line and cells 5 to 8 the second. With the wide example,
            // cell 6 lands at (95.6, 116).
            int r = i < 4 ? i : i - 5, c = i < 4 ? 0 : 1;
            if (L.Tall) { int tmp = r; r = c; c = tmp; }          // tall: the pairs run DOWN
            return new Vector2(L.AX + L.CW * (r + 0.5f), L.AY + L.CH * c + 4 + L.TH * 0.5f);
        }
        // A cell's box pulled toward another cell's centre, stopped at the
        // box's border: the single handle both ends of a line stand on.
        static Vector2 EnEdge(
            (bool Tall, float AX, float AY, float GW, float AH, float CW, float CH, float TW, float TH, float BR, float FootY) L,
            int i, Vector2 pa, Vector2 pb)
        {
            // The handle stops at the nearer of the box's sides plus 3 units, or at BR+6 for the
            // round burn. If both cell centres are the same point, it returns that centre.
            var dir = pb - pa;
            float len = dir.magnitude;
            if (len < 0.001f) return pa;
            dir /= len;
            // A direction almost parallel to one axis makes that side's distance huge, so the
            // other side is always the one used.
            float hx = i == 4 ? L.BR + 6 : (Mathf.Abs(dir.x) > 0.001f ? (L.TW * 0.5f + 3) / Mathf.Abs(dir.x) : 1e6f),
                  hy = i == 4 ? L.BR + 6 : (Mathf.Abs(dir.y) > 0.001f ? (L.TH * 0.5f + 3) / Mathf.Abs(dir.y) : 1e6f);
            // Capping the handle at 45% of the span keeps the two handles of one link from
            // crossing, even when the cells are close.
            return pa + dir * Mathf.Min(Mathf.Min(hx, hy), len * 0.45f);
        }
        // A cell's fill level 0..1 -- one reading for the tank and its flows.
        float SlEnV(int i) => i switch
        {
            0 => _cAmino / 255f,
            1 => _cGut / _cGutCap,
            2 => _cGlu / 255f,
            3 => _cAtp / 255f,
            5 => _cMuscle / 255f,
            6 => _cWater / 255f,
            7 => _cGly / 255f,
            8 => Mathf.Min(1, _cFat / 255f),
            _ => 0,
        };
        /// <summary>
        /// The colour follows which band the reading falls in. The energy tank is a fixed green,
        /// and the tummy turns the mild colour once it holds more than its capacity.
        /// </summary>
        Color SlEnCol(int i) => i switch
        {
            0 => BandCol(BandOf(_cAmino, 40, 160)),
            2 => BandCol(BandOf(_cGlu, 105, 215)),
            3 => Canvas2D.Hsla(150, 80, 60),
            5 => BandCol(BandOf(_cMuscle, _cMuscleLo, 255)),
            6 => BandCol(BandOf(_cWater, 145, 195)),
            7 => BandCol(BandOf(_cGly, 100, 200)),
            8 => BandCol(BandOf(_cFat, 80, 400)),
            _ => _cGut > _cGutCap ? Plain.OKAY : Canvas2D.Hsla(42, 85, 62),
        };
        // the healthy band's edges as FILL fractions (a tank's ticks), or -1
        void SlEnBand(int i, out float lo, out float hi)
        { lo = hi = -1; switch (i) { case 0: lo = 40 / 255f; hi = 160 / 255f; break; case 2: lo = 105 / 255f; hi = 215 / 255f; break; case 5: lo = _cMuscleLo / 255f; break; case 6: lo = 145 / 255f; hi = 195 / 255f; break; case 7: lo = 100 / 255f; hi = 200 / 255f; break; case 8: lo = 80 / 255f; break; case 1: case 3: case 4: break; } }
        /// <summary>
        /// Phase slots fed by SlEnergyPhases and read by SlEnFlow and SlSysDraw.
        /// </summary>
        readonly float[] _slFlowPh = new float[10];
        // Per link: how many packets, their phase, colour, size, and whether it flows now --
        // the flows' rates ride the packets' speed.
        bool SlEnFlow(int k, out int n, out float ph, out Color col, out float r)
        {
            n = 3; ph = 0; r = 1.5f; col = Canvas2D.Hsla(38f, 95, 66, 0.95f);
            switch (k)
            {
                case 0: n = 2; ph = _slFlowPh[5]; r = 1.4f; col = Canvas2D.Hsla(330f, 80, 72, 0.9f); return _cGut > 1f && _rAmino > 0.02f;
                case 1: ph = _slFlowPh[0]; r = 1.7f; col = Canvas2D.Hsla(42f, 100, 64, 0.95f); return _cGut > 1f || _rAbs > 0.01f;
                case 2: ph = _slBurnPh; return true;
                case 3: n = 4; ph = _slBurnPh * 1.3f; col = Canvas2D.Hsla(150f, 95, 70, 0.95f); return true;
                case 4: n = 2; ph = _slFlowPh[8]; r = 1.4f; col = Canvas2D.Hsla(330f, 80, 72, 0.9f); return SlRatePace(_rMuscle) > 0f;
                case 5: ph = _slFlowPh[3]; return SlRatePace(_rGly) > 0f;
                default: ph = _slFlowPh[4]; col = Canvas2D.Hsla(52f, 90, 72, 0.95f); return SlRatePace(_rFat) > 0f;
            }
        }
        /// <summary>
        /// Draws in layers: quiet links, moving packets on top of them with additive blend, the
        /// tanks and the burn over those, then the balance bar.
        /// </summary>
        void SlEnDraw(float W, float H)
        {
            var g = _slCv; float T = Time.unscaledTime;
            var L = EnLayout(W, H);
            // 1) the LINKS: which cell feeds which, as quiet traces only
            for (int k = 0; k < SL_EN_LINK.Length / 2; k++)
            {
                int a = SL_EN_LINK[k * 2], b = SL_EN_LINK[k * 2 + 1];
                var ca = EnCell(L, a); var cb = EnCell(L, b);
                // Each end is pulled out from its own cell toward the other cell, so the line
                // meets both box edges.
                var pA = EnEdge(L, a, ca, cb); var pB = EnEdge(L, b, cb, ca);
                SlLink(pA.x, pA.y, pB.x, pB.y);
            }
            // 2) the flows themselves, along the same links
            g.SetBlend(Canvas2D.Blend.Lighter);
            // Packets use the same cells and edges as the links, so they travel exactly along the
            // drawn lines.
            if (_slAlive) for (int k = 0; k < SL_EN_LINK.Length / 2; k++)
                    if (SlEnFlow(k, out int n, out float ph, out var col, out float r))
                    {
                        int fi = SL_EN_LINK[k * 2], ti = SL_EN_LINK[k * 2 + 1];
                        var cf = EnCell(L, fi); var tt = EnCell(L, ti);
                        var p0 = EnEdge(L, fi, cf, tt); var p1 = EnEdge(L, ti, tt, cf);
                        SlPackets(p0.x, p0.y, p1.x, p1.y, n, ph, col, r);
                    }
            if (_rWater > 0.02f && _slAlive)
            {
                var cW = EnCell(L, 6);           // water IN through the tank's top: the drink
                // Drink packets fall from 9 units above the water tank to the fluid surface, which
                // sits TH × (1 − fill) below the tank's top.
                SlPackets(cW.x, cW.y - L.TH * 0.5f - 9, cW.x, cW.y - L.TH * 0.5f + L.TH * (1 - Mathf.Clamp01(_cWater / 255f)), 3, _slFlowPh[7], Canvas2D.Hsla(205f, 95, 72, 0.95f), 1.6f);
            }
            g.SetBlend(Canvas2D.Blend.Over);
            // 3) the cells: eight tanks and the burn
            for (int i = 0; i < 9; i++)
            { if (i == 4) continue; var c = EnCell(L, i); SlEnBand(i, out float lo, out float hi); SlTank(c.x - L.TW / 2, c.y - L.TH / 2, L.TW, L.TH, SlEnV(i), SlEnCol(i), lo, hi, T); }
            Vector2 bu = EnCell(L, 4); float bR = L.BR;
            // the burn: how much of the organs' energy need is being met
            {
                // The gauge shows the average share of energy need met across the working known
                // organs, coloured by Plain.Level.
                float pd = SlPaidMean(); var pc = Plain.Level(pd);
                SlGauge(bu.x, bu.y, bR, pd, pc, 0.5f + 0.4f * Mathf.Sin(T * 2), 2f);
                // 18 bursts when the burn's radius is over 30 units, otherwise 12.
                int nb = bR > SL_KEY_STEP2 ? 18 : SL_STR;   // the ring of small bursts
                for (int i = 0; i < nb; i++)
                { float a = i * Mathf.PI * 2 / nb; float burst = Mathf.Max(0, 1 - Frac(_slBurnPh * 1.3f - (float)i / (float)nb) * 3); g.FillCircle(bu.x + Mathf.Cos(a) * (bR + 5), bu.y + Mathf.Sin(a) * (bR + 5), 1.4f + burst, Al(Color.Lerp(pc, Color.white, burst * 0.5f), 0.4f + 0.6f * burst)); }
            }
            // 4) the balance bar: stores running down or filling up
            {
                float mx = SL_OG_EH, w2 = W - 2 * SL_OG_EH, wy = L.FootY + 18f;
                // The trend is halved and clamped to ±1. A trend of −1 puts the marker a quarter
                // of the bar left of centre and colours it amber, since −0.5 is below −0.15.
                float v = Mathf.Clamp(_slTrend / 2f, -1, 1);
                g.FillRoundRect(mx, wy - 2.5f, w2, 5, 2.5f, Canvas2D.Rgba(8, 20, 36, 0.9f));
                // The left half is tinted for running down and the right half for filling up, with
                // a white tick at the centre.
                g.FillRect(mx + 2.5f, wy - 2.5f, w2 / 2 - 2.5f, 5, Al(Plain.OKAY, 0.25f));
                g.FillRect(mx + w2 / 2, wy - 2.5f, w2 / 2 - 2.5f, 5, Al(Plain.GOOD, 0.25f));
                g.Line(mx + w2 / 2, wy - 6, mx + w2 / 2, wy + 6, Canvas2D.Rgba(255, 255, 255, 0.35f), 1f);
                float ax = mx + w2 / 2 + v * (w2 / 2 - 4);
                var ac = v < -0.15f ? Plain.OKAY : v > 0.15f ? Plain.GOOD : SL_TEAL;
                g.SetBlend(Canvas2D.Blend.Lighter); g.RadialFill(ax, wy, 9, Al(ac, 0.55f), Al(ac, 0)); g.SetBlend(Canvas2D.Blend.Over);
                g.FillRoundRect(ax - 2, wy - 7, 4, 14, 2, Al(Color.Lerp(ac, Color.white, 0.4f), 0.95f));
            }
        }
        void SlLink(float ax, float ay, float bx, float by)
        { _slCv.Line(ax, ay, bx, by, Al(SL_GLOW, 0.1f), 5); _slCv.Line(ax, ay, bx, by, Al(SL_LINE, 0.26f), 1.1f); }
        /// <summary>
        /// Words under each cell, then the three balance words.
        /// </summary>
        void SlEnLabels(Rect local, float s, float W, float H)
        {
            var L = EnLayout(W, H);
            // Narrow cells: the short names, so two words never print into one another.
            string[] lon = L.CW >= 66 ? SL_EN_WORD : SL_EN_SHORT;
            for (int i = 0; i < 9; i++)
            {
                var c = EnCell(L, i);
                // Tank names sit 10 units below the tank; the burn's name sits BR+16 below its
                // centre.
                float by = i == 4 ? c.y + L.BR + SL_OG_EH : c.y + L.TH / 2 + 10;
                SlLabAt(local, s, c.x, by, L.CW, lon[i], _slTC, i == 4 ? HudMuted : HudInk);
            }
            // The words switch at ±0.3 of the raw trend, so they can differ from the marker's
            // colour, which switches at ±0.15 of half the trend.
            int b = _slTrend < -0.3f ? 0 : _slTrend > 0.3f ? 2 : 1;
            float w2 = W - 32;
            // The three words sit at 14%, 50% and 86% of the bar. The current one is printed bold
            // and coloured; the others are dimmed.
            for (int k = 0; k < 3; k++) SlLabAt(local, s, SL_OG_EH + w2 * (k == 1 ? 0.5f : k == 0 ? 0.14f : 0.86f), L.FootY + 7, w2 * 0.3f, SL_BAL_WORD[k],
                k == b ? _slTBC : _slTC, k == b ? (k == 2 ? Plain.GOOD : k == 0 ? Plain.OKAY : HudInk) : HudDim);
        }
        // === the MOOD tab: four quadrants, five trend lanes, seven wants =======
        struct MoL { public float FX, FY, F, LX, LY, LW, LH, FootY; }
        /// <summary>
        /// Tall, W=200 and H=400: FootY = 362 and F = 168 centred, with lanes from y=198, each 31.6
        /// high. Wide, W=400 and H=220: F = 158 at x=16, with lanes 194 wide from x=190.
        /// </summary>
        static MoL MoLayout(float W, float H)
        {
            var L = default(MoL);
            L.FootY = H - 8f - 30f;
            L.FY = 16f;
            if (H > W * 1.05f)
            {
                // tall card: the mood field on top, the lanes beneath
                L.F = Mathf.Max(60f, Mathf.Min(W - 32f, (L.FootY - L.FY) * 0.55f));
                L.FX = (W - L.F) * 0.5f;
                L.LX = 16f; L.LW = W - 16f - 16f;
                L.LY = L.FY + L.F + 14f;
                L.LH = Mathf.Max(18f, (L.FootY - 6f - L.LY) / 5f);
            }
            else
            {
                // wide card: the field left, the lanes right
                L.FX = 16f;
                L.F = Mathf.Max(60f, Mathf.Min(L.FootY - 8f - L.FY, W * 0.44f));
                L.LX = L.FX + L.F + 16f;
                L.LW = W - 8f - 8f - L.LX;
                L.LY = L.FY;
                L.LH = L.F / 5f;
            }
            return L;
        }
        /// <summary>
        /// The seven wants follow SL_WANT_WORD order. Any index from 6 up returns fear.
        /// </summary>
        float SlWant(int i)
        {
            switch (i)
            {
                case 0: return _cHunger;
                case 1: return _cThirst;
                case 2: return _cTired;
                case 3: return _cPain;
                case 4: return _cLonely;
                case 5: return _cBored;
                default: return _cFear;
            }
        }
        /// <summary>
        /// The mood field's x axis runs from low to good mood and its y axis from calm at the
        /// bottom to aroused at the top. The fills follow SL_QUAD_WORD order: stressed top-left,
        /// excited top-right, low bottom-left, content bottom-right.
        /// </summary>
        void SlMoodDraw(float W, float H)
        {
            var g = _slCv; var L = MoLayout(W, H);
            float T = Time.unscaledTime;
            float F = L.F, mx = L.FX + F / 2f, my = L.FY + F / 2f;
            // the four quadrants: stressed, excited, low, content
            g.FillRect(L.FX, L.FY, F / 2f, F / 2f, Canvas2D.Hsla(8f, 70, 45, 0.1f));
            g.FillRect(mx, L.FY, F / 2f, F / 2f, Canvas2D.Hsla(45f, 80, 50, 0.1f));
            g.FillRect(L.FX, my, F / 2f, F / 2f, Canvas2D.Hsla(215f, 60, 45, 0.1f));
            g.FillRect(mx, my, F / 2f, F / 2f, Canvas2D.Hsla(140f, 60, 45, 0.1f));
            g.Line(L.FX, my, L.FX + F, my, Al(SL_LINE, 0.25f), 1f);
            g.Line(mx, L.FY, mx, L.FY + F, Al(SL_LINE, 0.25f), 1f);
            for (int k = 1; k < 4; k++)
            {
                float o = F * k / 4f;
                g.Line(L.FX + o, L.FY, L.FX + o, L.FY + F, Al(SL_LINE, 0.06f), 0.8f);
                g.Line(L.FX, L.FY + o, L.FX + F, L.FY + o, Al(SL_LINE, 0.06f), 0.8f);
            }
            g.StrokeRoundRect(L.FX, L.FY, F, F, 6f, Al(SL_LINE, 0.5f), 1.1f);
            // the mood's path over the trace, the oldest faintest
            float px = 0, py = 0;
            // Walks the mood trace from oldest to newest; the trace holds up to 64 samples.
            for (int m = 0; m < _slTrN; m++)
            {
                // Adding 256, a multiple of 64, keeps the value positive before the modulo, so the
                // index is right even when the head is near zero.
                int n = (_slTrHead - (_slTrN - 1) + m + 256) % SL_TRACE;
                // Opacity falls with age over 64 samples, so the oldest segment of a full trace is
                // almost invisible.
                float age = (_slTrN - 1 - m) / 64f;
                // Mood −1..1 maps to ±0.46 F about the centre. Arousal 0..1 rises from 4% above
                // the bottom to 96%, so the path never touches the frame.
                float ex = mx + _slMoodX[n] * F * 0.46f;
                float ey = L.FY + F - _slMoodY[n] * F * 0.92f - F * 0.04f;
                if (m > 0) g.Line(px, py, ex, ey, Canvas2D.Rgba(184, 245, 230, 0.55f * (1 - age)), 1.3f, true);
                px = ex; py = ey;
            }
            // the mood now: a dot that beats with the heart
            if (_slTrN > 0)
            {
                // px and py hold the last point drawn, which is the head sample, so the dot sits
                // at the end of the path.
                float mood = _slMoodX[_slTrHead];
                var c = mood > 0.15f ? Plain.GOOD : mood < -0.15f ? Plain.BAD : SL_TEAL;
                // The dot swells up to 15% with each heartbeat, and a ring widens out from it
                // about every 1.4 seconds.
                float r = 4.5f * (1 + 0.15f * BeatShape(_slBeatPh));
                g.SetBlend(Canvas2D.Blend.Lighter);
                g.RadialFill(px, py, r * 3.2f, Al(c, 0.45f), Al(c, 0));
                g.SetBlend(Canvas2D.Blend.Over);
                g.FillCircle(px, py, r, Al(Color.Lerp(c, Color.white, 0.35f), 1f));
                g.StrokeCircle(px, py, r + 3 + 5 * Frac(T * 0.7f), Al(c, 0.6f * (1 - Frac(T * 0.7f))), 1f);
            }
            // the five hormone lanes
            if (L.LW > SL_KEY_STEP2)
            {
                // Between samples the lanes slide left by up to one step over 0.25 s, then hold
                // still until the next sample moves the head.
                float shift = Mathf.Clamp01((T - _slPrevT) / 0.25f);
                // 63 points span 62 steps, so a full lane fills LW exactly before the slide.
                float step = L.LW / 62f;
                for (int v = 0; v < 5; v++)
                {
                    // Each lane's baseline is 3 units above its bottom, and its height leaves 15
                    // units above it for the lane's name.
                    float ly = L.LY + v * L.LH + L.LH - 3f, lh = L.LH - 15f;
                    var c = Canvas2D.Hsla(SL_LANE_HUE[v], 85, 62);
                    g.Line(L.LX, ly, L.LX + L.LW, ly, Al(SL_LINE, 0.18f), 0.8f);
                    float pex = 0, pey = 0;
                    int cnt = Mathf.Min(_slTrN, 63);
                    for (int t = 0; t < cnt; t++)
                    {
                        int i = (_slTrHead - (cnt - 1) + t + 256) % SL_TRACE;
                        float ex = L.LX + L.LW - (cnt - 1 - t + shift) * step;
                        // _slTr stores the lanes one after another, 64 samples each, so lane v
                        // sample i is at v*64+i.
                        float ey = ly - lh * Mathf.Clamp01(_slTr[v * SL_TRACE + i]);
                        // Points pushed left of LX by the slide are skipped, and the first drawn
                        // segment is clipped to LX.
                        if (t > 0 && ex > L.LX) g.Line(Mathf.Max(L.LX, pex), pey, ex, ey, Al(c, 0.85f), 1.2f, true);
                        pex = ex; pey = ey;
                    }
                    if (cnt > 0) g.FillCircle(pex, pey, 2f, Al(Color.Lerp(c, Color.white, 0.4f), 1f));
                }
            }
            // the seven wants along the foot
            float ww = (W - 24f) / 7f, wy = L.FootY + 20f;
            for (int i = 0; i < 7; i++)
            {
                float v = Mathf.Clamp01(SlWant(i) / 255f);
                float bx = SL_OG_X0 + i * ww + 5f, bw = ww - 10f;
                var c = Plain.Level(1 - v);
                g.FillRoundRect(bx, wy, bw, 5, 2.5f, Canvas2D.Rgba(8, 20, 36, 0.9f));
                if (v > 0.01f) g.FillRoundRect(bx, wy, Mathf.Max(5, bw * v), 5, 2.5f, Al(c, 0.9f));
                g.StrokeRoundRect(bx, wy, bw, 5, 2.5f, Canvas2D.Rgba(120, 200, 255, 0.28f), 0.8f);
            }
        }
        void SlMoodLabels(Rect local, float s, float W, float H)
        {
            var L = MoLayout(W, H);
            // The quadrant words sit at the quarter points, 9 units inside the top or bottom edge
            // of the field.
            float F = L.F, q = F / 4f;
            SlLabAt(local, s, L.FX + q, L.FY + 9, F / 2f, SL_QUAD_WORD[0], _slTC, Canvas2D.Hsla(8f, 80, 70, 0.8f));
            SlLabAt(local, s, L.FX + 3 * q, L.FY + 9, F / 2f, SL_QUAD_WORD[1], _slTC, Canvas2D.Hsla(45f, 85, 70, 0.8f));
            SlLabAt(local, s, L.FX + q, L.FY + F - 9, F / 2f, SL_QUAD_WORD[2], _slTC, Canvas2D.Hsla(215f, 70, 75, 0.8f));
            SlLabAt(local, s, L.FX + 3 * q, L.FY + F - 9, F / 2f, SL_QUAD_WORD[3], _slTC, Canvas2D.Hsla(140f, 70, 70, 0.8f));
            if (L.LW > SL_KEY_STEP2)
                for (int i = 0; i < 5; i++) SlLab(new Rect(local.x + L.LX * s, local.y + (L.LY + i * L.LH) * s, L.LW * s, 13 * s), SL_LANE_WORD[i], _slT, Canvas2D.Hsla(SL_LANE_HUE[i], 80, 72, 1));
            float ww = (W - 24f) / 7f;
            for (int i = 0; i < 7; i++)
                SlLabAt(local, s, SL_OG_X0 + i * ww + ww / 2f, L.FootY + 9, ww, SL_WANT_WORD[i], _slTC,
                    SlWant(i) > 100f ? Color.Lerp(Plain.Level(1 - SlWant(i) / 255f), Color.white, 0.2f) : HudMuted);
        }
        /// <summary>
        /// The one canvas this instance draws every tab on; Release frees it.
        /// </summary>
        readonly Vector2[] _slHex = new Vector2[6]; readonly Buddies.UI.Canvas2D _slCv = new Buddies.UI.Canvas2D();

        /// <summary>
        /// _slDrawT starts at 99 so the first shown frame draws at once. -1 in _slDrawnTab and
        /// _slWantTab means nothing drawn or requested yet, and _slPrevT = -1 makes the first
        /// Sample count as a new simulation.
        /// </summary>
        float _slDrawT = 99; int _slShown = -99, _slDrawnTab = -1, _slWantTab = -1; float _slPrevT = -1;
        /// <summary>
        /// Per-organ readings indexed by organ id 0..63: efficiency, share of energy need met, and
        /// infection strength.
        /// </summary>
        readonly float[] _slEff = new float[64], _slPaid = new float[64], _slInf = new float[64];
        /// <summary>
        /// 32 efficiency snapshots per organ, stored organ by organ (id*32 + slot); -1 marks a slot
        /// where the organ did not exist.
        /// </summary>
        readonly float[] _slHist = new float[32 * 64];
        /// <summary>
        /// Organ state: 0 not in this body, 1 working, 2 resting, 3 stopped. _slSrc holds the worst
        /// damage source, or -1.
        /// </summary>
        readonly byte[] _slSt = new byte[64];
        readonly sbyte[] _slSrc = new sbyte[64];
        /// <summary>
        /// Ids of present organs from 40 up, the seventh group, in id order. 24 slots cover ids 40
        /// to 63.
        /// </summary>
        readonly int[] _slNewIds = new int[24];
        /// <summary>
        /// Roll-ups for the seven organ groups, written by SlGroupRead.
        /// </summary>
        readonly float[] _slGEff = new float[7], _slGMin = new float[7];
        readonly int[] _slGState = new int[7], _slGN = new int[7], _slGWorst = new int[7], _slGBad = new int[7];
        readonly string[] _slGSum = new string[7];
        /// <summary>
        /// _slOrgSel is the tapped organ. _slOrgFocus is a group waiting to be scrolled to, set by
        /// a second systems tap. _slOrgFocusShown is the group highlighted after that scroll.
        /// </summary>
        int _slOrgSel = -1, _slOrgFocus = -1, _slOrgFocusShown = -1;
        int _slSysSel = -1;
        /// <summary>
        /// SL_ORGANS matches the length of ORGAN_SHORT. SL_TRACE (64) also bounds organ ids,
        /// besides setting the length of the traces.
        /// </summary>
        const int SL_ORGANS = 40, SL_HIST = 32, SL_TRACE = 64;
        const int SL_G = 7;
        /// <summary>
        /// The organs grid's spacing: left margin, group head height, row height and gap. Other
        /// tabs also use these numbers as margins.
        /// </summary>
        const float SL_OG_SP = 5f, SL_OG_X0 = 12f, SL_OG_EH = 16f, SL_OG_CH = 34f, SL_OG_GAP = 8f;
        /// <summary>
        /// _slScr is the panel's screen rectangle at the last repaint; _slWdp and _slHdp are the
        /// same size in layout units.
        /// </summary>
        Rect _slScr; float _slWdp, _slHdp;
        Sim _slSim;
        float _slHistT; int _slHistHead;
        bool _slAlive, _slAsleep, _slHave;
        int _slNewN;
        float _cGlu, _cAtp, _cO2, _cCo2, _cWater, _cGly, _cFat, _cAmino, _cMuscle, _cGut, _cGutCap, _cWaste;
        float _cHunger, _cThirst, _cTired, _cPain, _cBlood01, _cMuscleLo;
        float _cCort, _cAdr, _cSer, _cDop, _cOxy, _cSick, _cFear, _cLonely, _cBored, _cSleepy, _cLink, _cInflam, _cMend;
        float _cTemp, _cSet, _cBrain;
        float _rGlu, _rGly, _rFat, _rAtp, _rWater, _rAmino, _rMuscle, _rAbs, _slTrend;
        /// <summary>
        /// Last sample's values, used by Sample to turn differences into per-second rates.
        /// </summary>
        float _pGlu, _pGly, _pFat, _pAtp, _pWater, _pAmino, _pMuscle; double _pAbs;
        float _slBeatHz, _slBreathHz, _slDeliver, _slNerveHz, _slGutHz;
        /// <summary>
        /// Animation phases in cycles. SlTick advances them every frame from the rates Sample
        /// computes, and wraps them at 1000.
        /// </summary>
        float _slBeatPh, _slBreathPh, _slCircPh, _slNervePh, _slGutPh, _slBurnPh;
        /// <summary>
        /// _slFaults counts SlTick throws in a row; at three, Tick stops drawing.
        /// </summary>
        int _slTrHead, _slTrN, _slFaults;
        bool _slPressing; Vector2 _slPress; float _slPressT;
        GUIStyle _slT, _slTC, _slTR, _slTB, _slTBC, _slTSrc;
        /// <summary>
        /// Turns a damage source into words, or null when there is none (−1) or the index is past
        /// the word list.
        /// </summary>
        static string SlCause(sbyte src) => src >= 0 && src < SL_SRC_WORD.Length ? SL_SRC_WORD[src] : null;
        /// <summary>
        /// An empty name comes back unchanged.
        /// </summary>
        string SlOrganNameCap(int id) { string s = OrganShort(id); return s.Length > 0 ? char.ToUpperInvariant(s[0]) + s.Substring(1) : s; }
        // The body's headline: the most urgent thing, in plain words.
        void SlBodyHeadline(Sim sim, ILifeRows R)
        {
            // worstNow starts as the first stopped organ, but each later stopped organ for which
            // ORG.IsVital is true replaces it. worstEff is the working organ with the lowest
            // efficiency; resting organs are not counted.
            int worstNow = -1, worstEff = -1; float worstE = 2f;
            for (int i = 0; i < SL_TRACE; i++)
            {
                // organs that do not exist in this body are not "stopped"
                byte st = _slSt[i]; if (st == 0) continue;
                if (st == 3) { if (worstNow < 0 || ORG.IsVital(i)) worstNow = i; }
                else if (st == 1 && _slEff[i] < worstE) { worstE = _slEff[i]; worstEff = i; }
            }
            var hu = Hurt.Of(sim);
            // Thirst or hunger from 180 up is "very"; above 100 it is plain.
            const float attn = 180f;
            // Organ 7 is the kidneys: working at under 60% efficiency adds a note about straining
            // to the thirst lines.
            bool thy = _slSt[7] == 1 && _slEff[7] < 0.6f;   // kidneys
            string head; Color col;
            // The order decides which problem wins: death, a stopped organ, bleeding, great
            // thirst, great hunger, a failing organ (under 0.3), infection, thirst, hunger, a
            // strained organ (under 0.6), then sleep or healthy.
            if (!_slAlive) { head = "Its body has stopped"; col = HudDim; }
            else if (worstNow >= 0) { head = "Its " + OrganShort(worstNow) + " has stopped working"; col = Plain.BAD; }
            else if (hu != null && hu.Bleeding > 0.01) { head = "It is bleeding -- a bandage will stop it"; col = Plain.BAD; }
            else if (_cThirst >= attn) { head = thy ? "Very thirsty -- its kidneys are straining" : "Very thirsty -- it needs water"; col = Plain.BAD; }
            else if (_cHunger >= attn) { head = "Very hungry -- it needs food"; col = Plain.BAD; }
            else if (worstEff >= 0 && worstE < 0.3f) { string cs = SlCause(_slSrc[worstEff]); head = "Its " + OrganShort(worstEff) + " is failing" + (cs != null ? " -- " + cs : ""); col = Plain.BAD; }
            else if (SlInfN() > 0) { head = "Fighting a germ in its " + (_slImmOrg[0] >= 0 ? OrganShort(_slImmOrg[0]) : "body"); col = Plain.OKAY; }
            else if (_cThirst > 100) { head = thy ? "Thirsty -- its kidneys are straining" : "Thirsty"; col = Plain.OKAY; }
            else if (_cHunger > 100) { head = "Hungry"; col = Plain.OKAY; }
            else if (worstEff >= 0 && worstE < 0.6f) { string cs = SlCause(_slSrc[worstEff]); head = "Its " + OrganShort(worstEff) + " is strained" + (cs != null ? " -- " + cs : ""); col = Plain.OKAY; }
            else if (_slAsleep) { head = "Asleep -- every system healthy"; col = Plain.GOOD; }
            else { head = "Every system healthy"; col = Plain.GOOD; }
            R.Headline(head, col);
        }
        /// <summary>
        /// Writes the systems tab's rows around the drawn instrument: the headline, then the
        /// selected node's summary or a hint, then notes on sleep, fever and digestion.
        /// </summary>
        public void SysRows(Sim sim, ILifeRows R)
        {
            SlBodyHeadline(sim, R);
            if (_slSysSel >= 0)
            {
                int g = _slSysSel, st = SlNodeState(g);
                // Reads like "Glands + defence: one strained -- its thymus is strained (old age)",
                // with the group name's first letter made upper case.
                string note = (char.ToUpperInvariant(SL_GROUP_NAME[g][0]) + SL_GROUP_NAME[g].Substring(1)) + ": " + _slGSum[g];
                // The worst organ is named only when the node has a problem and some organ was
                // found as worst.
                if (st > 0 && _slGWorst[g] >= 0)
                { string cs = SlCause(_slSrc[_slGWorst[g]]); note += " -- its " + OrganShort(_slGWorst[g]) + (_slSt[_slGWorst[g]] == 3 ? " has stopped" : _slEff[_slGWorst[g]] < 0.3f ? " is failing" : " is strained") + (cs != null ? " (" + cs + ")" : ""); }
                R.Line(note + ". Tap it again to see each organ.", SlStateCol(st));
            }
            else R.Line("Tap a part of the body to read it.", HudDim);
            R.Instrument();
            if (_slAsleep && _slAlive) R.Line("Asleep: its heart and breath slow down.", Plain.INFO);
            // Fever uses the same 2 and 10 thresholds as the immune tab.
            float f = _cSet - 128f;
            if (f >= 2f) R.Line(f >= 10 ? "It has a high fever." : "It is running a little fever.", f >= 10 ? Plain.BAD : Plain.OKAY);
            if (_cGut > 1f) R.Line("Digesting a meal -- the gold drops are food going into its blood.", Plain.INFO);
        }
        // === the ORGANS tab ====================================================
        public void OrgRows(Sim sim, ILifeRows R)
        {
            int stopN = 0, failN = 0, strainN = 0, worst = -1; float worstE = 2f;
            for (int i = 0; i < SL_TRACE; i++)
            {
                byte st = _slSt[i]; if (st == 0) continue;
                // Failing and strained counts include resting organs, but the organ named in the
                // headline comes only from working ones.
                if (st == 3) { stopN++; continue; }
                float e = _slEff[i];
                if (e < 0.3f) failN++; else if (e < 0.6f) strainN++;
                if (st == 1 && e < worstE) { worstE = e; worst = i; }
            }
            // Priority: any stopped organ, then failing, then strained, then healthy. A single
            // failing or strained organ is named; more are counted.
            if (stopN > 0) R.Headline(stopN == 1 ? "One organ has stopped working" : stopN + " organs have stopped working", Plain.BAD);
            else if (failN > 0) R.Headline(failN == 1 && worst >= 0 ? "Its " + OrganShort(worst) + " is failing" : failN + " organs are failing", Plain.BAD);
            else if (strainN > 0) R.Headline(strainN == 1 && worst >= 0 ? "Its " + OrganShort(worst) + " needs care" : strainN + " organs need care", Plain.OKAY);
            else R.Headline("All organs healthy", Plain.GOOD);
            int id = _slOrgSel;
            if (id >= 0 && id < SL_TRACE)
            {
                byte st = _slSt[id]; float e = _slEff[id];
                string cs = SlCause(_slSrc[id]);
                // Organs past the known list have no description of their own, so they get a
                // general one.
                string does = id < ORGAN_DOES.Length ? ORGAN_DOES[id] : "a part its own line grew";
                R.Line(SlOrganNameCap(id) + " -- " + does + ".", HudInk);
                if (st == 0) R.Line("This body does not have one.", HudDim);
                else if (st == 3) R.Line("It has stopped working" + (cs != null ? " -- " + cs + "." : "."), Plain.BAD);
                else if (st == 2) R.Line("Resting for now -- it works when it is needed.", Plain.INFO);
                else if (e < 0.3f) R.Line("Failing" + (cs != null ? " -- " + cs : "") + ". It needs care now.", Plain.BAD);
                else if (e < 0.6f) R.Line("Strained" + (cs != null ? " -- " + cs : "") + ".", Plain.OKAY);
                else R.Line(e >= 0.95f ? "Working well." : "Working, and mending itself.", Plain.GOOD);
                if (_slInf[id] > 0) R.Line("A germ is attacking it.", Plain.BAD);
                // Below 90% of the energy need met, the same threshold that lights the gold pip in
                // SlOrgCell.
                if (st == 1 && _slPaid[id] < 0.9f) R.Line("It is going short of energy (the gold pip).", Plain.OKAY);
            }
            else R.Line("Tap an organ to read it. Each line is its health over the last few seconds.", HudDim);
            R.Instrument();
        }
        // The name of an organ -- an organ past the known list reads as "new organ".
        public static string OrganShort(int id) => id >= 0 && id < ORGAN_SHORT.Length ? ORGAN_SHORT[id] : "new organ";
        // === shared vocabulary =================================================
        static int BandOf(float v, float lo, float hi) { if (v <= Mathf.Max(0.5f, lo * 0.5f)) return 2; if (v < lo) return 1; if (v > hi) return 3; return 0; }
        /// <summary>
        /// Critically low is bad, low is mild, healthy is good and high is informational.
        /// </summary>
        static Color BandCol(int b) => b == 2 ? Plain.BAD : b == 1 ? Plain.OKAY : b == 0 ? Plain.GOOD : Plain.INFO;
        static string[] _pctS;
        /// <summary>
        /// Percentage strings 0% to 100% are built once and reused; values outside the range are
        /// clamped.
        /// </summary>
        static string PctS(int p) { if (_pctS == null) { _pctS = new string[101]; for (int i = 0; i <= 100; i++) _pctS[i] = i + "%"; } return _pctS[Mathf.Clamp(p, 0, 100)]; }
        /// <summary>
        /// Has is true once Sample has read a simulation, until Reset or a null sample.
        /// </summary>
        public bool Has => _slHave; void Chip() { if (OnChip != null) OnChip(); }
        /// <summary>
        /// Resetting _slDrawnTab makes Draw skip presenting until a fresh frame is drawn, so a
        /// stale picture never shows.
        /// </summary>
        public void Reset() { _slDrawnTab = -1; _slHave = false; _slOrgFocus = _slOrgFocusShown = -1; _slOrgSel = -1; _slSysSel = -1; }
        public void Release() => _slCv.Release();
        // Reads the simulation once per sample; the panels only draw from these readings.
        readonly float[] _slTr = new float[SL_TRACE * 5];
        readonly float[] _slMoodX = new float[SL_TRACE], _slMoodY = new float[SL_TRACE];
        /// <summary>
        /// Reads everything the panels need from the simulation in one pass: organ states and
        /// history, group roll-ups, chemistry, brain activity, smoothed rates, rhythm speeds, trace
        /// samples, and the immune sample last. It writes only to this instance.
        /// </summary>
        public void Sample(Sim sim, BrainActivityReport ba)
        {
            // With no simulation, Has goes false and Tick stops drawing.
            if (sim == null) { _slHave = false; return; }
            float T = Time.unscaledTime;
            // A different simulation, the first sample, or a gap of over 3 s counts as new. Rates
            // then restart from zero and a history snapshot is taken at once.
            bool newSim = sim != _slSim || _slPrevT < 0 || (T - _slPrevT) > 3;
            if (sim != _slSim)
            { _slSim = sim; _slTrN = 0; _slTrHead = 0; _slHistHead = 0; for (int i = 0; i < _slHist.Length; i++) _slHist[i] = -1; _slOrgSel = _slSysSel = -1; }
            float[] c = sim.Chem; BodyLife B = sim.Body; _slAlive = sim.Alive;
            _slAsleep = Mind.IsAsleep(sim);
            for (int i = 0; i < SL_TRACE; i++)
            {
                // An organ missing from OrganLF does not exist in this body: state 0, no node drawn.
                if (!sim.OrganLF.TryGetValue(i, out double lf) || B == null) { _slSt[i] = 0; _slEff[i] = _slPaid[i] = 0; _slSrc[i] = -1; continue; }
                // A missing OrganActive entry leaves want false, so such an organ reads as
                // resting, not working.
                sim.OrganActive.TryGetValue(i, out bool want);
                bool dead = B.LT[i] <= 0;
                // A lifetime of zero or less marks the organ stopped, and its efficiency reads 0.
                _slSt[i] = (byte)(dead ? 3 : want ? 1 : 2);
                _slEff[i] = dead ? 0 : Mathf.Clamp01(B.Eff[i]);
                _slPaid[i] = Mathf.Clamp01(B.Paid[i]);
                double mx = 0.5; int src = -1;
                // Each organ has 15 damage sources. The largest above 0.5 wins, and ties keep the
                // earlier source: values 0.3, 0.9, 0.7 pick source 1, and all at or under 0.5
                // leave −1.
                for (int s = 0; s < 15; s++) { double dmg = B.Dmg[i * 15 + s]; if (dmg > mx) { mx = dmg; src = s; } }
                _slSrc[i] = (sbyte)src;
            }
            // every organ grown past the known list, in id order
            _slNewN = 0;
            // Present organs from id 40 up go into the seventh group, in id order.
            for (int id = SL_ORGANS; id < SL_TRACE && _slNewN < _slNewIds.Length; id++) if (_slSt[id] != 0) _slNewIds[_slNewN++] = id;
            // Infection marks are cleared each sample and rebuilt from the live infections.
            System.Array.Clear(_slInf, 0, _slInf.Length);
            ImmuneLife im0 = Immune.Of(sim);
            if (im0 != null) for (int i = 0; i < im0.Inf.Length; i++)
                {
                    var f = im0.Inf[i]; if (f == null) continue;
                    int t = f.G.Trop; if (t < 0 || t >= SL_TRACE) continue;
                    // The strongest infection per organ wins, and a floor of 0.08 keeps even a
                    // tiny load visible as a marker.
                    _slInf[t] = Mathf.Max(_slInf[t], Mathf.Max(0.08f, Mathf.Sqrt(Mathf.Clamp01(f.Load / 1000000f))));
                }
            // History takes a snapshot every 0.24 s, or at once for a new simulation. The head
            // moves first, then every organ's value is written at the new slot.
            if ((T - _slHistT) >= 0.24f || newSim)
            { _slHistT = T; _slHistHead = (_slHistHead + 1) % SL_HIST; for (int i = 0; i < SL_TRACE; i++) _slHist[i * SL_HIST + _slHistHead] = _slSt[i] == 0 ? -1 : _slEff[i]; }
            // per-group roll-ups, shared by the headline, the nodes and the organ rows
            for (int g = 0; g < 7; g++) SlGroupRead(g);
            // the chemistry readings
            _cGlu = Ch(c, 1); _cAtp = Ch(c, 2); _cO2 = Ch(c, 5); _cCo2 = Ch(c, 6); _cWater = Ch(c, 41);
            _cGly = Ch(c, 24); _cFat = Ch(c, 46) + Ch(c, 207); _cAmino = Ch(c, 47); _cMuscle = Ch(c, 48);
            // The muscle band's lower edge grows with body mass: 128 × mass.
            double mass = Evolution.Organism.Body.Mass(sim); _cMuscleLo = (float)(128 * mass);
            _cGut = Ch(c, 42) + Ch(c, 43) + Ch(c, 44) + Ch(c, 45);
            // Capacity grows with the cube root of mass and is never under 1. A mass of 8 gives
            // 200 × 2 = 400, so a tummy holding 200 reads half full.
            _cGutCap = Mathf.Max(1f, (float)(200.0 * System.Math.Pow(mass, 1.0 / 3.0)));
            // Waste takes the highest of three readings, each on its own scale.
            _cWaste = Mathf.Max(Ch(c, 7) / 20f, Mathf.Max(Ch(c, 49) / 20f, Ch(c, 50) / 60f));
            _cHunger = Ch(c, 16); _cThirst = Ch(c, 32); _cTired = Ch(c, 17); _cPain = Ch(c, 18);
            _cFear = Ch(c, 19); _cLonely = Ch(c, 20); _cBored = Ch(c, 21);
            _cBlood01 = Mathf.Clamp01(Ch(c, 392) / 200f);
            _cCort = Ch(c, 10); _cAdr = Ch(c, 9); _cSer = Ch(c, 11); _cDop = Ch(c, 12);
            _cOxy = Ch(c, 13); _cSick = Ch(c, 51); _cSleepy = Ch(c, Norvanor.TfId(6));
            _cLink = Ch(c, 36); _cInflam = Ch(c, 276); _cMend = Ch(c, 240);
            _cTemp = (float)sim.BodyTemp;
            // Without a body the set point stays at 128, which SlFever reads as no fever.
            _cSet = B != null ? (float)Immune.SetPoint(sim) : 128;
            _cBrain = 0;
            // Brain activity is each lobe's cell sum over its size × 90, clamped, then averaged
            // over all lobes and multiplied by 2.2. Two lobes at 0.2 and 0.3 give 0.25 × 2.2 =
            // 0.55. Lobes skipped for empty data still count in the average.
            var lobes = ba?.Lobes;
            if (lobes != null && lobes.Count > 0)
            {
                float sum = 0;
                for (int i = 0; i < lobes.Count; i++)
                {
                    var lo = lobes[i]; if (lo == null || lo.Cells == null || lo.Size == 0) continue;
                    double ssum = 0; for (int k = 0; k < lo.Cells.Length; k++) ssum += lo.Cells[k];
                    sum += Mathf.Clamp01((float)(ssum / (lo.Size * 90.0)));
                }
                _cBrain = Mathf.Clamp01(sum / lobes.Count * 2.2f);
            }
            double ab = B != null ? B.Absorbed : 0.0;
            // A new simulation has no previous values worth comparing, so all rates and the trend
            // start at zero.
            if (newSim) { _rGlu = _rGly = _rFat = _rAtp = _rWater = _rAmino = _rMuscle = _rAbs = 0; _slTrend = 0; }
            else
            {
                // Time between samples is floored at 0.05 s so a burst of samples cannot blow up a
                // rate. Each rate moves 35% of the way to the new difference per second: blood
                // sugar going 100 to 110 over 0.5 s is 20/s, so a rate that was 0 becomes 7.
                float dtA = Mathf.Max(0.05f, T - _slPrevT), k = 0.35f;
                _rGlu = Mathf.Lerp(_rGlu, (_cGlu - _pGlu) / dtA, k);
                _rGly = Mathf.Lerp(_rGly, (_cGly - _pGly) / dtA, k);
                _rFat = Mathf.Lerp(_rFat, (_cFat - _pFat) / dtA, k);
                _rAtp = Mathf.Lerp(_rAtp, (_cAtp - _pAtp) / dtA, k);
                _rWater = Mathf.Lerp(_rWater, (_cWater - _pWater) / dtA, k);
                _rAmino = Mathf.Lerp(_rAmino, (_cAmino - _pAmino) / dtA, k);
                _rMuscle = Mathf.Lerp(_rMuscle, (_cMuscle - _pMuscle) / dtA, k);
                // Only increases in the absorbed total count; a drop gives a rate of zero.
                _rAbs = Mathf.Lerp(_rAbs, (float)System.Math.Max(0, ab - _pAbs) / dtA, k);
                // The trend is the combined change of the three stores per second, smoothed much
                // more slowly (6% per sample) so the balance bar does not jitter.
                float trendInstant = ((_cGlu - _pGlu) + (_cGly - _pGly) + (_cFat - _pFat)) / dtA;
                _slTrend = Mathf.Lerp(_slTrend, trendInstant, 0.06f);
            }
            // Saved after the rates so the next sample compares against this one.
            _pGlu = _cGlu; _pGly = _cGly; _pFat = _cFat; _pAtp = _cAtp; _pWater = _cWater; _pAmino = _cAmino; _pMuscle = _cMuscle; _pAbs = ab;
            _slPrevT = T;
            // RATES (Hz) for the marching phases -- computed once per sample, read by every frame
            float paceEff = _slSt[5] == 1 ? _slEff[5] : 0;   // heart
            float lungEff = _slSt[6] == 1 ? _slEff[6] : 0;   // lungs
            float adr01 = _cAdr / 255f;
            _slDeliver = _slAlive ? 0.5f + 0.5f * paceEff : 0;
            // Awake, with a fully working heart and no adrenaline, the beat is 1.1 Hz; full
            // adrenaline (255) raises it to 2.09 Hz. Asleep the base drops to 0.75 Hz, and a heart
            // at zero efficiency slows it to 55%.
            _slBeatHz = _slAlive ? (_slAsleep ? 0.75f : 1.1f) * (0.55f + 0.45f * paceEff) * (1f + 0.9f * adr01) : 0;
            _slBreathHz = _slAlive ? (_slAsleep ? 0.17f : 0.26f) * (1f + _cCo2 / 255f + 0.7f * adr01) * (0.6f + 0.4f * lungEff) : 0;
            // Organ 28 is the nerves. Their efficiency, brain activity and sleep set how fast the
            // nerve waves run.
            _slNerveHz = _slAlive ? (0.18f + 0.9f * _cBrain) * (_slAsleep ? 0.35f : 1f) * (0.5f + 0.5f * _slEff[28]) : 0;   // nerves
            // The gut pace runs only while the tummy holds food, from 0.25 Hz up to 1.6 Hz as
            // absorption rises.
            _slGutHz = _slAlive && _cGut > 1f ? Mathf.Clamp(0.25f + _rAbs * 0.6f, 0.25f, 1.6f) : 0;
            // The trace head moves before writing, so _slTrHead always points at the newest
            // sample.
            _slTrHead = (_slTrHead + 1) % SL_TRACE; if (_slTrN < SL_TRACE) _slTrN++;
            _slTr[0 * SL_TRACE + _slTrHead] = _cCort / 255f; _slTr[1 * SL_TRACE + _slTrHead] = _cAdr / 255f;
            _slTr[2 * SL_TRACE + _slTrHead] = _cSer / 255f; _slTr[3 * SL_TRACE + _slTrHead] = _cDop / 255f;
            _slTr[4 * SL_TRACE + _slTrHead] = _cOxy / 255f;
            // Good minus bad hormones, over 765 and times 2.2, clamped to ±1. Three good ones at
            // 128 and no bad ones give 384/765 × 2.2 ≈ 1.10, clamped to 1.
            _slMoodX[_slTrHead] = Mathf.Clamp((_cSer + _cDop + _cOxy - (_cCort + _cSick + _cPain)) / (255f * 3f) * 2.2f, -1, 1);
            // Arousal from adrenaline, fear and half the dopamine over 408. Sleep cuts it to 35%.
            _slMoodY[_slTrHead] = Mathf.Clamp01((_cAdr + _cFear + 0.5f * _cDop) / 408f) * (_slAsleep ? 0.35f : 1f);
            // Reuses the immune object read above, so both passes see the same infections. It runs
            // last, after every other reading is in place.
            SlImmuneSample(sim, im0);
            _slHave = true;
        }
        /// <summary>
        /// Any bad index, missing array or NaN reads as zero.
        /// </summary>
        static float Ch(float[] c, int i) { if (c == null || i < 0 || i >= c.Length) return 0; float v = c[i]; return float.IsNaN(v) ? 0 : v; }
        // One group's roll-up from the states of its own organs.
        void SlGroupRead(int g)
        {
            int[] ids = SlGroupIds(g); int n = SlGroupLen(g);
            float scoreSum = 0, worstE = 1f;
            int present = 0, worst = -1, badN = 0, stopN = 0, failN = 0, strainN = 0;
            for (int k = 0; k < n; k++)
            {
                int id = ids[k]; byte st = _slSt[id];
                if (st == 0) continue;
                present++;
                // a stopped organ counts as the worst, below any working one
                if (st == 3)
                {
                    stopN++; badN++;
                    // The first stopped organ takes worst with −1. No working organ can go lower,
                    // so it stays the group's worst.
                    if (worstE > -1f) { worstE = -1f; worst = id; }
                    continue;
                }
                // Stopped organs add nothing to the score but still count as present, so they pull
                // the average down as zeros.
                float e = _slEff[id]; scoreSum += e;
                if (e < 0.3f) { failN++; badN++; }
                else if (e < 0.6f) { strainN++; badN++; }
                if (e < worstE) { worstE = e; worst = id; }
            }
            _slGN[g] = present;
            _slGEff[g] = present > 0 ? scoreSum / present : 0;
            // _slGMin is 0 for a group with a stopped organ and 1 for a group with no organs at
            // all.
            _slGMin[g] = Mathf.Max(0, worstE);
            _slGWorst[g] = worst;
            _slGBad[g] = badN;
            // Stopped beats failing, which beats strained; the state is 0 only when no organ is
            // below 0.6.
            _slGState[g] = stopN > 0 ? 3 : failN > 0 ? 2 : strainN > 0 ? 1 : 0;
            // For example, 6 healthy organs give "all 6 healthy", and two failing but none stopped
            // give "2 failing".
            _slGSum[g] = present == 0 ? "none" : badN == 0 ? present == 1 ? "healthy" : "all " + present + " healthy"
                : stopN > 0 ? stopN == 1 ? "one stopped" : stopN + " stopped"
                : failN > 0 ? failN == 1 ? "one failing" : failN + " failing"
                : strainN == 1 ? "one strained" : strainN + " strained";
        }
        // The fixed groups, then the organs grown past the list as the last group.
        int[] SlGroupIds(int g) => g >= ORGAN_GROUPS.Length ? _slNewIds : ORGAN_GROUPS[g];
        int SlGroupLen(int g) => g >= ORGAN_GROUPS.Length ? _slNewN : ORGAN_GROUPS[g].Length;
        /// <summary>
        /// 0 is good, 1 mild, and 2 or 3 bad.
        /// </summary>
        static Color SlStateCol(int st) => st == 1 ? Plain.OKAY : st == 0 ? Plain.GOOD : Plain.BAD;
        /// <summary>
        /// Maps an organ to a problem level: stopped 3, failing 2, strained 1, otherwise 0. An
        /// absent organ also maps to 0, so callers draw absent organs themselves.
        /// </summary>
        static int SlOrganState(byte st, float e)
        {
            if (st == 3) return 3;
            if (st == 0) return 0;
            return e < 0.3f ? 2 : e < 0.6f ? 1 : 0;
        }
        /// <summary>
        /// The "new in its kind" group is shown only when this body has organs past the known list.
        /// </summary>
        int SlOrgGroups() { return _slNewN > 0 ? 7 : 6; }
        // How many tile columns the organs grid lays out at: at least two, at most six.
        static int SlOrgCols(float W) => Mathf.Clamp(Mathf.FloorToInt((W - SL_OG_X0 - 4f) / 104f), 2, 6);
        /// <summary>
        /// Each group takes 20 units of head, one 34-unit row per line of tiles (at least one), and
        /// an 8-unit gap. SlOrgDraw, SlOrgLabels and SlOrgTap walk the same sums, so all four must
        /// change together.
        /// </summary>
        float SlOrgHeight(float W)
        {
            int cols = SlOrgCols(W);
            float y = 6;
            // Six groups of 7, 6, 8, 7, 10 and 2 organs at 3 columns need 16 rows: 6 + 6×28 +
            // 16×34 = 718.
            for (int g = 0; g < SlOrgGroups(); g++) { int n = SlGroupLen(g); y += 20 + Mathf.Max(1, (n + cols - 1) / cols) * SL_OG_CH + 8; }
            return y;
        }
        /// <summary>
        /// Draws each group as a head bar, a coloured rail down its left, the tiles in rows, and a
        /// glowing bar in any space left on the last row.
        /// </summary>
        void SlOrgDraw(float W, float H)
        {
            var g = _slCv;
            float T = Time.unscaledTime;
            int cols = SlOrgCols(W);
            float cw = (W - SL_OG_X0 - 4f) / cols;
            float y = 6;
            // Between history snapshots the traces slide left by up to one slot over 0.25 s,
            // matching the 0.24 s snapshot rate.
            float shift = Mathf.Clamp01((T - _slHistT) / 0.25f);          // the trace sliding between snapshots
            for (int gi = 0; gi < SlOrgGroups(); gi++)
            {
                int[] ids = SlGroupIds(gi); int n = SlGroupLen(gi);
                int rows = Mathf.Max(1, (n + cols - 1) / cols);
                int gs = _slGState[gi];
                float rh = rows * SL_OG_CH;
                var gcol = SlStateCol(gs);
                // the group's head (highlighted when a tap opened it)
                bool selg = _slOrgFocusShown == gi;
                // The head is lit more brightly for the group a systems tap scrolled to.
                g.FillRoundRect(0, y, W - 2, SL_OG_EH, 8, Canvas2D.Rgba(127, 227, 208, selg ? 0.2f : 0.09f));
                g.FillRoundRect(0, y, 22, 22, 7, Al(gcol, 0.85f));
                // the group's own left rail
                g.FillRect(0, y + SL_OG_EH, 5, rh + 2, Al(gcol, 0.55f));
                g.FillRoundRect(0, y + SL_OG_EH + rh - 2, 8, 5, 2.5f, Al(gcol, 0.55f));
                // a widening pulse on a group in trouble, faster when worse
                { if (gs >= 1) { float pu = Frac(T * (gs >= 2 ? 1.2f : 0.7f)); g.FillCircle(11, y + 8, 3 + 2 * pu, Al(Color.white, 0.5f * (1 - pu))); } }
                float gy = y + SL_OG_EH + 4;
                // Tiles fill left to right, then down, in the group's list order.
                for (int k = 0; k < n; k++) { int id = ids[k]; SlOrgCell(id, SL_OG_X0 + (k % cols) * cw, gy + (k / cols) * SL_OG_CH, cw, T, shift); }
                // the last row's free space: a bar in the group's colour with a travelling glow
                int tail = (n % cols); if (tail != 0)
                {
                    float rx = SL_OG_X0 + tail * cw + 6, ry = gy + (rows - 1) * SL_OG_CH + 17;
                    float rw = W - 8 - rx;
                    if (rw > 10)
                    {
                        { g.FillRoundRect(rx, ry - 2, rw, 4, 2, Al(gcol, 0.22f)); float pu = Frac(T * 0.22f + gi * 0.17f); float cx = rx + rw * pu; g.SetBlend(Canvas2D.Blend.Lighter); g.RadialFill(cx, ry, 7, Al(gcol, 0.5f), Al(gcol, 0)); g.SetBlend(Canvas2D.Blend.Over); }
                    }
                }
                // Must match the per-group sum in SlOrgHeight.
                y += 20 + rh + 8;
            }
        }
        /// <summary>
        /// One tile: a gauge for efficiency, a live wave or a history trace, a gold pip for energy
        /// shortfall, and dots circling for infection.
        /// </summary>
        void SlOrgCell(int id, float x, float y, float cw, float T, float shift)
        {
            var g = _slCv;
            byte st0 = _slSt[id];
            int s = SlOrganState(st0, _slEff[id]); float eff = _slEff[id];
            bool sel = _slOrgSel == id;
            g.FillRoundRect(x + 1, y + 1.5f, cw - 3, 31, 5, Canvas2D.Rgba(18, 44, 80, sel ? 0.55f : 0.3f));
            if (sel) g.StrokeRoundRect(x + 1, y + 1.5f, cw - 3, 31, 5, Al(SL_TEAL, 0.9f), 1.2f);
            float ix = x + 15, iy = y + 17, ir = 10, tx = x + 31, tw = cw - 38, ty = y + SL_OG_CH * 0.6f;
            float tH = SL_OG_CH * 0.26f;
            // an organ this body does not have: a dashed ring and a flat line
            if (st0 == 0) { g.StrokeCircle(ix, iy, ir * 0.8f, Canvas2D.Rgba(119, 149, 196, 0.35f), 1, 2, 2); g.Line(tx, ty + tH * 0.5f, tx + tw, ty + tH * 0.5f, Canvas2D.Rgba(119, 149, 196, 0.18f), 1f); return; }
            // A stopped organ gets a dark disc with a red cross and a flat line, and nothing more.
            if (st0 == 3)
            {
                g.FillCircle(ix, iy, ir, Canvas2D.Rgba(20, 22, 30, 0.95f)); g.StrokeCircle(ix, iy, ir, Al(Plain.BAD, 0.9f), 1.6f);
                g.Line(ix - 4.5f, iy - 4.5f, ix + 4.5f, iy + 4.5f, Plain.BAD, 1.8f); g.Line(ix + 4.5f, iy - 4.5f, ix - 4.5f, iy + 4.5f, Plain.BAD, 1.8f);
                g.Line(tx, ty + tH, tx + tw, ty + tH, Al(Plain.BAD, 0.35f), 1f);
                return;
            }
            Color c = SlStateCol(s);
            // Resting organs are drawn in soft teal, whatever their efficiency band.
            Color col = st0 == 2 ? Canvas2D.Rgba(127, 227, 208, 0.55f) : c;
            float beat = 1f;
            // The heart's gauge swells with each beat and the lungs' with each breath.
            if (id == 5) beat = 1 + 0.12f * BeatShape(_slBeatPh);                                          // heart
            else if (id == 6) beat = 1 + 0.07f * (0.5f - 0.5f * Mathf.Cos(_slBreathPh * Mathf.PI * 2));   // lungs
            SlGauge(ix, iy, ir * beat, eff, col, s >= 1 ? 0.8f : 0.35f, 2.2f);
            // heart, lungs, brain, nerves and senses draw a live wave;
            // every other organ its health history, oldest at the left
            const int N = 22; Color hc = Al(col, st0 == 2 ? 0.45f : 0.85f);
            // Ids 5, 6, 0, 28, 16, 29 and 30 draw a live wave from the phases; every other organ
            // draws its history.
            bool corish = id == 5 || id == 6 || id == 0 || id == 28 || id == 16 || id == 29 || id == 30;
            if (corish)
            {
                // A weaker organ draws a flatter wave: 25% of full height at zero efficiency.
                float amp = 0.25f + 0.75f * eff;
                float pex = 0, pey = 0;
                for (int t = 0; t <= N; t++)
                {
                    float u = t / (float)N, v;
                    // The heart's wave reaches 2.2 beats back across the tile's width, newest at
                    // the right.
                    if (id == 5) v = BeatShape(_slBeatPh - (1 - u) * 2.2f) * 1.2f - 0.15f;
                    else if (id == 6) v = 0.5f - 0.5f * Mathf.Cos((_slBreathPh - (1 - u) * 1.3f) * Mathf.PI * 2);
                    else { float pht = _slNervePh * 3 - (1 - u) * 4; v = 0.5f + 0.5f * Mathf.Sin(pht * 6.1f) * Mathf.Sin(pht * 2.3f + id) * (id == 0 ? (0.3f + 0.7f * _cBrain) : 0.6f); }
                    float ex = tx + tw * u, ey = ty + tH - tH * Mathf.Clamp01(v) * amp;
                    if (t > 0) g.Line(pex, pey, ex, ey, hc, 1.1f, true);
                    pex = ex; pey = ey;
                }
                g.FillCircle(pex, pey, 1.6f, Al(Color.Lerp(col, Color.white, 0.5f), 0.95f));
            }
            else
            {
                // 31 points over 30 gaps span the trace width. Slots marked −1 break the line, so
                // time before the organ existed shows as a gap.
                float cwdp = tw / (SL_HIST - 2);
                float pex = 0, pey = 0; bool pok = false;
                for (int t = 0; t < SL_HIST - 1; t++)
                {
                    int i = (_slHistHead - (SL_HIST - 2) + t + SL_HIST * 4) % SL_HIST;
                    float hv = _slHist[id * SL_HIST + i];
                    if (hv < 0) { pok = false; continue; }
                    float ex = tx + (t - shift) * cwdp, ey = ty + tH - tH * Mathf.Clamp01(hv);
                    // A point slid left of the edge is kept as the start of the next segment,
                    // which is then clipped at the edge.
                    if (ex < tx) { pex = ex; pey = ey; pok = true; continue; }   // keep the point left of the edge for the clipped first segment
                    if (pok) g.Line(Mathf.Max(tx, pex), pey, ex, ey, hc, 1.1f, true);
                    pex = ex; pey = ey; pok = true;
                }
                // newest point: a beacon that wavers
                if (pok) g.FillCircle(Mathf.Min(pex, tx + tw), pey, 1.6f + 0.6f * Mathf.Sin(T * 4 + id), Al(Color.Lerp(col, Color.white, 0.5f), 0.95f));
            }
            // Same threshold as OrgRows uses for "going short of energy".
            if (st0 == 1 && _slPaid[id] < 0.9f) g.FillCircle(x + cw - 7, y + 7, 2.2f, Al(Plain.OKAY, 0.6f + 0.4f * Mathf.Sin(T * 5)));
            if (_slInf[id] > 0)
            {
                // One to four red dots circle the gauge, more for a heavier infection.
                int hits = 1 + (int)(_slInf[id] * 3); float rr = ir + 3.5f;
                for (int h = 0; h < hits; h++)
                { float a = T * 1.8f + h * Mathf.PI * 2 / hits + id; g.FillCircle(ix + Mathf.Cos(a) * rr, iy + Mathf.Sin(a) * rr, 1.9f, Al(Plain.BAD, 0.95f)); }
            }
        }
        /// <summary>
        /// Prints group names, summaries and organ names over the grid, skipping anything off
        /// screen. It also handles a pending scroll request.
        /// </summary>
        void SlOrgLabels(Rect local, float s, float W, float H)
        {
            int cols = SlOrgCols(W);
            float cw = (W - SL_OG_X0 - 4f) / cols;
            float y = 6, viewH = _viewH;
            // A focus request is turned into a scroll once. The group then stays highlighted
            // through _slOrgFocusShown until a tile tap clears it.
            if (_slOrgFocus >= 0)
            {
                float fyy = 6;   // the focused group's top, by the same walk as SlOrgHeight
                for (int gf = 0; gf < _slOrgFocus && gf < SlOrgGroups(); gf++) { int n = SlGroupLen(gf); fyy += 20 + Mathf.Max(1, (n + cols - 1) / cols) * SL_OG_CH + 8; }
                OnScrollTo?.Invoke(local.y + (fyy - 4) * s);
                _slOrgFocusShown = _slOrgFocus; _slOrgFocus = -1;
            }
            for (int g = 0; g < SlOrgGroups(); g++)
            {
                int[] ids = SlGroupIds(g); int n = SlGroupLen(g);
                int rows = Mathf.Max(1, (n + cols - 1) / cols);
                float h = 20 + rows * SL_OG_CH;
                float vy = local.y + y * s;
                // A group wholly more than 20 units outside the view is skipped, but y still
                // advances so the groups below stay in place.
                if (vy + h * s <= -20 * s || vy >= viewH + 20 * s) { y += h + 8; continue; }   // fully off-screen: skip
                float gy = local.y + y * s;
                SlLab(new Rect(local.x + 28 * s, gy, (W * 0.6f - 28) * s, SL_OG_EH * s), SL_GROUP_NAME[g], _slTB, HudInk);
                SlLab(new Rect(local.x + W * 0.45f * s, gy, (W * 0.55f - 10) * s, SL_OG_EH * s), _slGSum[g] ?? "", _slTR, Color.Lerp(SlStateCol(_slGState[g]), Color.white, 0.2f));
                float gy2 = y + SL_OG_EH + 4;
                for (int k = 0; k < n; k++)
                {
                    int id = ids[k]; float px = SL_OG_X0 + (k % cols) * cw; float py = gy2 + (k / cols) * SL_OG_CH;
                    float scr = local.y + (py + 2) * s;
                    // label only the tiles inside the scroll view
                    if (scr > viewH + 4 * s || scr + SL_OG_CH * s < -4 * s) continue;
                    byte st = _slSt[id];
                    // Stopped names are red, absent names dim, organs for which ORG.IsVital is
                    // false muted, and the rest in full ink.
                    Color sc = st == 3 ? Plain.BAD
                        : st == 0 ? new Color(HudDim.r, HudDim.g, HudDim.b, 0.6f)
                        : !ORG.IsVital(id) ? HudMuted : HudInk;
                    SlLab(new Rect(local.x + (px + 31) * s, scr, (cw - 38) * s, 17 * s), OrganShort(id), _slT, sc);
                }
                y += h + 8;
            }
        }
        /// <summary>
        /// Finds the tile under a tap by walking the same group heights as SlOrgHeight. A tap on
        /// the selected tile clears the selection.
        /// </summary>
        void SlOrgTap(float x, float y, float W)
        {
            int cols = SlOrgCols(W);
            float cw = (W - SL_OG_X0 - 4f) / cols;
            float gy = 6;
            for (int g = 0; g < SlOrgGroups(); g++)
            {
                int[] ids = SlGroupIds(g); int n = SlGroupLen(g);
                int rows = Mathf.Max(1, (n + cols - 1) / cols);
                float gyTiles = gy + SL_OG_EH + 4;
                // Only the tile band of a group counts; a tap on a group head or in a gap moves on
                // to the next group.
                if (y >= gyTiles && y < gyTiles + rows * SL_OG_CH)
                {
                    if (x >= SL_OG_X0)                  // taps on the rail select nothing
                    {
                        // With 3 columns 100 wide, a tap 40 units into the tiles and 230 from the
                        // left edge lands in row 1, column 2, so k = 5.
                        int k = Mathf.FloorToInt((y - gyTiles) / SL_OG_CH) * cols + Mathf.FloorToInt((x - SL_OG_X0) / cw);
                        // The column check rejects taps in the right margin past the last column.
                        // Resetting _slDrawT makes the new selection draw on the next tick.
                        if (k >= 0 && k < n && (x - SL_OG_X0) / cw < cols) { int id = ids[k]; _slOrgSel = _slOrgSel == id ? -1 : id; _slOrgFocusShown = -1; Changed = true; _slDrawT = 99; Chip(); }
                    }
                    // Stops at the first group whose tile band holds the tap, even if no tile is
                    // there.
                    return;
                }
                gy += 20 + rows * SL_OG_CH + 8;
            }
        }
        // === the SYSTEMS tab: five nodes round the blood's loop ================
        // Node 3 (glands) also carries the "for the young" group, node 4 the new organs.
        int SlNodeState(int n)
        {
            int st = _slGState[n];
            if (n == 3) st = Mathf.Max(st, _slGState[5]);
            if (n == 4) st = Mathf.Max(st, _slGState[6]);
            return st;
        }
        /// <summary>
        /// A count-weighted mean. Four organs at 0.8 plus two at 0.5 give (3.2 + 1.0) / 6 = 0.7.
        /// </summary>
        float SlNodeEff(int n)
        {
            float sum = _slGEff[n] * _slGN[n]; int cnt = _slGN[n];
            if (n == 3) { sum += _slGEff[5] * _slGN[5]; cnt += _slGN[5]; }
            if (n == 4) { sum += _slGEff[6] * _slGN[6]; cnt += _slGN[6]; }
            return cnt > 0 ? sum / cnt : 0f;
        }
        /// <summary>
        /// Layout for the systems tab: a tank column on each side, the blood loop as an ellipse
        /// (centre CX, CY; radii EX, EY), node radius RN, heart radius RC, and the foot bars at
        /// FootY.
        /// </summary>
        struct SysL { public float FootY, TankW, TankY, TankH, LX, RX, CX, CY, EX, EY, RN, RC; }
        /// <summary>
        /// Wide example, W=360 and H=240: tanks 21.6 wide and 110 high, the loop centred at (180,
        /// 107) with radii 108 and 63.75, node radius 14.25 and heart radius 18.5.
        /// </summary>
        static SysL SysLayout(float W, float H)
        {
            var L = default(SysL);
            L.FootY = H - 8f - 26f;
            float top = 12f, h = L.FootY - 4f - top;
            bool tall = H > W * 1.05f;
            L.TankW = tall ? Mathf.Clamp(W * 0.07f, 14f, 28f) : Mathf.Clamp(W * 0.06f, 12f, 22f);
            L.TankH = h * (tall ? 0.72f : 0.58f);
            L.TankY = top + (h - L.TankH) * 0.42f;
            L.LX = 14f;
            L.RX = W - 8f - 6f - L.TankW;
            float x0 = L.LX + L.TankW + 16f, x1 = L.RX - 16f;
            L.CX = (x0 + x1) * 0.5f;
            L.CY = top + h * 0.5f;
            L.RN = tall ? Mathf.Clamp((x1 - x0) * 0.085f, 10f, 28f) : Mathf.Clamp(Mathf.Min(x1 - x0, h) * 0.075f, 10f, 21f);
            L.RC = L.RN * 1.3f;
            L.EX = (x1 - x0) * 0.5f - L.RN - 6f;
            // The vertical radius never gets so small that the top and bottom nodes touch the
            // heart.
            L.EY = Mathf.Max(h * 0.5f - L.RN - 17f, L.RC + L.RN + 4f);
            return L;
        }
        /// <summary>
        /// Node 0 sits at the top of the loop, 2 at the bottom, 3 on the right and 4 on the left.
        /// Node 1, and any other number, is the centre.
        /// </summary>
        static Vector2 SysNode(SysL L, int n)
        {
            switch (n)
            {
                case 0: return new Vector2(L.CX, L.CY - L.EY);
                case 2: return new Vector2(L.CX, L.CY + L.EY);
                case 3: return new Vector2(L.CX + L.EX, L.CY);
                case 4: return new Vector2(L.CX - L.EX, L.CY);
                default: return new Vector2(L.CX, L.CY);
            }
        }
        /// <summary>
        /// Draws the loop, spokes, nerve, tanks and pipes, then the moving blood, air, food and
        /// nerve signals, then the nodes on top and the foot bars.
        /// </summary>
        void SlSysDraw(float W, float H)
        {
            var g = _slCv; var L = SysLayout(W, H);
            float T = Time.unscaledTime;
            float beat = BeatShape(_slBeatPh), breath = 0.5f - 0.5f * Mathf.Cos(_slBreathPh * Mathf.PI * 2);
            var core = new Vector2(L.CX, L.CY);
            float bl = _cBlood01;
            // the blood's loop, brighter with more blood
            g.StrokeEllipse(L.CX, L.CY, L.EX, L.EY, Al(SL_GLOW, 0.05f + 0.07f * bl), 4 + 6 * bl);
            g.StrokeEllipse(L.CX, L.CY, L.EX, L.EY, Al(SL_LINE, 0.12f + 0.16f * bl), 1.4f);
            for (int n = 0; n < 5; n++)
            {
                if (n == 1) continue;
                var p = SysNode(L, n);
                g.Line(core.x, core.y, p.x, p.y, Al(SL_LINE, 0.16f), 1.2f);
            }
            // the nerve from the head down to the heart
            var head = SysNode(L, 0);
            // The nerve runs just right of centre, from the bottom of the head node to the top of
            // the heart.
            float nx = L.CX + L.RN * 0.42f;
            g.Line(nx, head.y + L.RN, nx, L.CY - L.RC, Canvas2D.Hsla(265f, 70, 70, 0.3f), 1.6f);
            // the stores' and the water's pipes into the loop
            float aL = Mathf.PI * 0.78f, aR = Mathf.PI * 0.22f;
            var pl = new Vector2(L.CX + Mathf.Cos(aL) * L.EX, L.CY + Mathf.Sin(aL) * L.EY);
            var pr = new Vector2(L.CX + Mathf.Cos(aR) * L.EX, L.CY + Mathf.Sin(aR) * L.EY);
            float ty = L.TankY + L.TankH * 0.72f;
            g.Line(L.LX + L.TankW, ty, pl.x, pl.y, Al(SL_LINE, 0.22f), 1.2f);
            g.Line(L.RX, ty, pr.x, pr.y, Al(SL_LINE, 0.22f), 1.2f);
            // Two half-width tanks share the left slot; the water tank takes the whole right slot.
            float hw = L.TankW * 0.5f - 1f;
            SlTank(L.LX, L.TankY, hw, L.TankH, _cGly / 255f, Canvas2D.Hsla(38f, 90, 60), 100 / 255f, 200 / 255f, T);
            SlTank(L.LX + hw + 2f, L.TankY, hw, L.TankH, Mathf.Min(1, _cFat / 255f), Canvas2D.Hsla(52f, 80, 70), 80 / 255f, -1f, T);
            SlTank(L.RX, L.TankY, L.TankW, L.TankH, _cWater / 255f, Canvas2D.Hsla(205f, 85, 60), 145 / 255f, 195 / 255f, T);
            g.SetBlend(Canvas2D.Blend.Lighter);
            // Positive when the stores shrink, so packets run from the tanks into the loop. A
            // negative value reverses them through the sign.
            float store = -(_rGly + _rFat);
            if (Mathf.Abs(store) > 0.02f && _slAlive) SlPackets(L.LX + L.TankW, ty, pl.x, pl.y, 3, Mathf.Sign(store) * _slFlowPh[6], Canvas2D.Hsla(38f, 95, 66, 0.9f), 1.6f);
            if (_rWater > 0.02f && _slAlive) SlPackets(L.RX, ty, pr.x, pr.y, 3, _slFlowPh[7], Canvas2D.Hsla(205f, 95, 70, 0.9f), 1.6f);
            // the blood's chemicals riding the loop, more dots for more of each
            int dots = 0; float[] chem = _slSim != null ? _slSim.Chem : null;
            // Each blood reading over 0.05 adds 1 to 6 dots by level, up to 64 dots in all. Each
            // reading moves at a slightly different speed and offset, so readings do not clump.
            for (int u = 0; u < SL_BLOOD_CH.Length && dots < SL_TRACE && chem != null; u++)
            {
                float v = Ch(chem, SL_BLOOD_CH[u]) / 255f;
                if (v < 0.05f) continue;
                float vv = Mathf.Min(1, v);
                int cnt = 1 + Mathf.RoundToInt(vv * 5);
                for (int x = 0; x < cnt && dots < SL_TRACE; x++, dots++)
                {
                    float a = Frac(_slCircPh * (0.9f + 0.03f * u) + u * 0.371f + (float)x / (float)cnt) * Mathf.PI * 2;
                    float wob = Mathf.Sin(T * 1.3f + u * 2.1f + x) * 2;
                    g.FillCircle(L.CX + Mathf.Cos(a) * (L.EX + wob), L.CY + Mathf.Sin(a) * (L.EY + wob), 1.2f + vv * 2.1f, Canvas2D.Hsla(SL_BLOOD_HUE[u], 92, 58 + vv * 22, 0.35f + 0.55f * vv));
                }
            }
            if (_slAlive)
            {
                // air from the heart out to each node
                var air = Canvas2D.Hsla(190f, 95, 70, 0.35f + 0.6f * Mathf.Clamp01(_cO2 / 200f));
                for (int n = 0; n < 5; n++)
                {
                    if (n == 1) continue;
                    var p = SysNode(L, n); var dir = (p - core).normalized;
                    // Packets start at the heart's rim and stop at each node's rim, so they never
                    // cross either circle.
                    SlPackets(core.x + dir.x * L.RC, core.y + dir.y * L.RC, p.x - dir.x * L.RN, p.y - dir.y * L.RN, 2, _slCircPh * 3.2f + n * 0.25f, air, 1.3f);
                }
                // food from the tummy into the blood
                if (_cGut > 1f)
                {
                    var tum = SysNode(L, 2);
                    // Food packets rise from the tummy node to the heart, running only while the
                    // tummy holds food.
                    SlPackets(tum.x - L.RN * 0.42f, tum.y - L.RN, L.CX - L.RN * 0.42f, L.CY + L.RC, 3, _slGutPh, Canvas2D.Hsla(42f, 100, 64, 0.95f), 1.7f);
                }
                SlPackets(nx, head.y + L.RN, nx, L.CY - L.RC, 2, _slNervePh * 0.8f, Canvas2D.Hsla(48f, 100, 78, 0.9f), 1.8f);
                // sparks falling into the head
                for (int k = 0; k < 6; k++)
                {
                    // Six sparks fall from 1.45 to 0.15 of the node's radius, fading as they go.
                    float ph = Frac(_slNervePh * 0.6f + k / 6f);
                    float a = k * Mathf.PI / 3f + 0.5f, rr = L.RN * (1.45f - 1.3f * ph);
                    g.FillCircle(head.x + Mathf.Cos(a) * rr, head.y + Mathf.Sin(a) * rr, 1.1f, Canvas2D.Hsla(265f, 90, 76, 0.75f * (1 - ph * 0.6f)));
                }
            }
            g.SetBlend(Canvas2D.Blend.Over);
            // Nodes draw after all packets so every node sits on top of them.
            for (int n = 0; n < 5; n++) SlSysNode(L, n, T, beat, breath);
            SlSysFoot(W, L);
        }
        /// <summary>
        /// Draws one node: the heart with lungs for node 1, a glyph gauge for the others, then
        /// organ dots, germ dots, a trouble pulse, the selection ring and a label chip.
        /// </summary>
        void SlSysNode(SysL L, int n, float T, float beat, float breath)
        {
            var g = _slCv; var p = SysNode(L, n);
            int st = SlNodeState(n); float eff = SlNodeEff(n);
            Color c = SlStateCol(st);
            bool core = n == 1; float r = core ? L.RC : L.RN;
            if (core)
            {
                // the lungs either side, filling with each breath
                Color lc = SlStateCol(SlOrganState(_slSt[6], _slEff[6]));
                // The lungs swell with each breath.
                float off = r + L.RN * 0.62f, lw = L.RN * (0.48f + 0.16f * breath), lh = L.RN * (0.82f + 0.14f * breath);
                float o2 = Mathf.Clamp01(_cO2 / 200f);
                for (int side = -1; side <= 1; side += 2)
                {
                    g.FillEllipse(p.x + side * off, p.y - 1, lw, lh, new Color(lc.r * 0.2f, lc.g * 0.25f + 0.05f, lc.b * 0.3f + 0.1f, 0.85f));
                    // The lungs' blue fill rises from the bottom with the _cO2 reading.
                    g.FillEllipse(p.x + side * off, p.y - 1 + lh * (1 - o2) * 0.5f, lw * 0.8f, lh * (0.15f + 0.8f * o2), Canvas2D.Hsla(190f, 85, 62, 0.28f + 0.3f * breath));
                    g.StrokeEllipse(p.x + side * off, p.y - 1, lw, lh, Al(lc, 0.75f), 1.2f);
                }
                // the heart in the middle, beating
                Color hc = SlStateCol(SlOrganState(_slSt[5], _slEff[5]));
                float hr = r * (1 + 0.13f * beat);
                g.SetBlend(Canvas2D.Blend.Lighter);
                g.RadialFill(p.x, p.y, hr * 2.2f, Al(hc, 0.1f + 0.22f * beat), Al(hc, 0));
                g.SetBlend(Canvas2D.Blend.Over);
                SlGauge(p.x, p.y, hr, eff, c, 0, 2.2f);
                g.FillCircle(p.x, p.y, hr * 0.45f, Al(hc, 0.35f + 0.5f * beat));
                g.StrokeCircle(p.x, p.y, hr * (1.25f + 0.35f * Frac(_slBeatPh)), Al(hc, 0.4f * (1 - Frac(_slBeatPh))), 1.1f);
            }
            else
            {
                float glow = 0.6f + 0.4f * Mathf.Sin(T * 1.6f + n);
                SlGauge(p.x, p.y, r, eff, c, glow, 2.2f);
                // Each node's glyph: brain activity for the head, tummy fill for node 2, a hexagon
                // for glands and an ellipse for the body.
                if (n == 0) g.FillCircle(p.x, p.y, r * 0.32f, Canvas2D.Hsla(265f, 85, 68, 0.35f + 0.5f * _cBrain));
                if (n == 2) g.FillCircle(p.x, p.y, r * 0.42f * Mathf.Clamp01(_cGut / _cGutCap) + 0.5f, Canvas2D.Hsla(42f, 95, 62, 0.55f));
                if (n == 3)
                {
                    for (int i = 0; i < 6; i++) { float a = i * Mathf.PI / 3f + Mathf.PI / 6f; _slHex[i] = new Vector2(p.x + Mathf.Cos(a) * r * 0.55f, p.y + Mathf.Sin(a) * r * 0.55f); }
                    _slCv.StrokePoly(_slHex, 6, Canvas2D.Hsla(168f, 80, 66, 0.75f), 1.1f, true);
                }
                if (n == 4) g.StrokeEllipse(p.x, p.y, r * 0.3f, r * 0.55f, Al(c, 0.6f), 1.1f);
            }
            // its organs as dots round the node: an arc under the heart, a full ring elsewhere
            int[] ids = SlGroupIds(n); int len = SlGroupLen(n);
            float dr = core ? r + 4.5f : r + 5.5f;
            int present = 0;
            // Present organs are counted first so the dots spread evenly; absent organs take no
            // slot.
            for (int k = 0; k < len; k++) if (_slSt[ids[k]] != 0) present++;
            int at = 0;
            // Under the heart the dots share an arc from 0.15π to 0.85π. Three organs land at
            // 0.15π, 0.5π and 0.85π, and one alone sits in the middle. Other nodes use a full ring
            // from the top.
            float span = core ? Mathf.PI * 0.7f : Mathf.PI * 2f, a0 = core ? Mathf.PI * 0.15f : -Mathf.PI / 2f;
            for (int k = 0; k < len; k++)
            {
                int id = ids[k]; byte s0 = _slSt[id]; if (s0 == 0) continue;
                float a = core ? a0 + span * (present > 1 ? (float)at / (float)(present - 1) : 0.5f) : a0 + span * at / present;
                at++;
                float dx = p.x + Mathf.Cos(a) * dr, dy = p.y + Mathf.Sin(a) * dr;
                int s = SlOrganState(s0, _slEff[id]);
                // A stopped organ shows as an empty red ring, a resting one as a faint dot, and an
                // infected one gets a red halo.
                if (s == 3) g.StrokeCircle(dx, dy, 1.9f, Plain.BAD, 0.9f);
                else
                {
                    g.FillCircle(dx, dy, 1.8f, Al(SlStateCol(s), s0 == 2 ? 0.45f : 0.95f));
                    if (_slInf[id] > 0) g.StrokeCircle(dx, dy, 3.2f, Al(Plain.BAD, 0.8f), 0.9f);
                }
            }
            // germs circling the node
            float inf = 0;
            // Germ dots show the node's strongest infection. Node 3 also looks at the "for the
            // young" group, as SlNodeState does.
            for (int k = 0; k < len; k++) inf = Mathf.Max(inf, _slInf[ids[k]]);
            if (n == 3) for (int k = 0; k < SlGroupLen(5); k++) inf = Mathf.Max(inf, _slInf[SlGroupIds(5)[k]]);
            if (inf > 0)
            {
                int hits = 1 + (int)(inf * 3); float rr = r + (core ? 4f : 9f);
                for (int h = 0; h < hits; h++)
                { float a = T * 1.8f + h * Mathf.PI * 2 / hits + n; g.FillCircle(p.x + Mathf.Cos(a) * rr, p.y + Mathf.Sin(a) * rr, 2.2f, Al(Plain.BAD, 0.95f)); }
            }
            // A ring pulses out from any node with a problem, faster for worse states. It stops
            // once the creature is dead.
            if (st >= 1 && _slAlive)
            {
                float pu = Frac(T * (st >= 2 ? 1.1f : 0.6f) + n * 0.3f);
                g.StrokeCircle(p.x, p.y, r * (1.15f + 0.7f * pu), Al(c, (st >= 2 ? 0.75f : 0.5f) * (1 - pu)), st >= 2 ? 1.8f : 1.2f);
            }
            if (_slSysSel == n) g.StrokeCircle(p.x, p.y, r + (core ? 7f : 11f), Al(SL_TEAL, 0.85f), 1.2f, 3f, 2.5f);
            var lp = SysLabelPos(L, n);
            SlChip(lp.x, lp.y, n == 1 ? 86f : 58f, 13f, c);
        }
        /// <summary>
        /// Label chip positions. The side labels are pulled in so they stay clear of the tanks, and
        /// the heart's label sits up and to the left.
        /// </summary>
        static Vector2 SysLabelPos(SysL L, int n)
        {
            var p = SysNode(L, n);
            switch (n)
            {
                case 0: return new Vector2(p.x, p.y - L.RN - 9f);
                case 2: return new Vector2(p.x, p.y + L.RN + 9f);
                case 1: return new Vector2(p.x - 58f - L.RN * 0.6f, p.y - L.RC - 8f);
                case 3: return new Vector2(Mathf.Min(p.x, L.RX - 33f), p.y + L.RN + 10f);
                default: return new Vector2(Mathf.Max(p.x, L.LX + L.TankW + 33f), p.y + L.RN + 10f);
            }
        }
        float SlFootV(int i)
        {
            switch (i)
            {
                // Each foot value is a reading scaled to 0..1. Warmth maps 96..160 onto 0..1, so
                // 128 reads as half.
                case 0: return _cO2 / 255f;
                case 1: return _cGlu / 255f;
                case 2: return _cAtp / 255f;
                case 3: return _cWater / 255f;
                case 4: return _cBlood01;
                default: return Mathf.Clamp01((_cTemp - 96f) / 64f);
            }
        }
        Color SlFootCol(int i)
        {
            switch (i)
            {
                case 1: return BandCol(BandOf(_cGlu, 105, 215));
                case 3: return BandCol(BandOf(_cWater, 145, 195));
                // Blood is good from 85%, middling from 55%, and bad below that.
                case 4: return Plain.Level(_cBlood01 >= 0.85f ? 1f : _cBlood01 >= 0.55f ? 0.45f : 0f);
                case 5:
                    {
                        float f = _cSet - 128f;
                        // Warmth uses the same fever thresholds as the immune tab; without fever
                        // it keeps its own hue.
                        return f >= 10f ? Plain.BAD : f >= 2f ? Plain.OKAY : Canvas2D.Hsla(SL_FOOT_HUE[i], 85, 62);
                    }
                default: return Canvas2D.Hsla(SL_FOOT_HUE[i], 85, 62);
            }
        }
        void SlSysFoot(float W, SysL L)
        {
            var g = _slCv;
            // Six bars share the width less 24. A glowing bead sits at each bar's current end.
            float cw = (W - 24f) / 6f, fy = L.FootY + 16f;
            g.Line(10, L.FootY + 1, W - 10, L.FootY + 1, Al(SL_LINE, 0.18f), 1f);
            for (int i = 0; i < 6; i++)
            {
                float bx = SL_OG_X0 + i * cw + 4f, bw = cw - 8f;
                float v = Mathf.Clamp01(SlFootV(i)); var c = SlFootCol(i);
                g.FillRoundRect(bx, fy, bw, 5, 2.5f, Canvas2D.Rgba(8, 20, 36, 0.9f));
                if (v > 0.01f) g.FillRoundRect(bx, fy, Mathf.Max(5, bw * v), 5, 2.5f, Al(c, 0.9f));
                g.StrokeRoundRect(bx, fy, bw, 5, 2.5f, Canvas2D.Rgba(120, 200, 255, 0.28f), 0.8f);
                g.FillCircle(bx + Mathf.Max(2.5f, bw * v - 2.5f), fy + 2.5f, 3.2f, Al(Color.Lerp(c, Color.white, 0.5f), 0.35f + 0.25f * Mathf.Sin(Time.unscaledTime * 3 + i)));
            }
        }
        /// <summary>
        /// Node names in bold over the chips, with the foot words and tank captions below.
        /// </summary>
        void SlSysLabels(Rect local, float s, float W, float H)
        {
            var L = SysLayout(W, H);
            for (int n = 0; n < 5; n++)
            {
                var p = SysLabelPos(L, n);
                SlLabAt(local, s, p.x, p.y, n == 1 ? 90f : 62f, SL_NODE_WORD[n], _slTBC, Color.Lerp(SlStateCol(SlNodeState(n)), Color.white, 0.25f));
            }
            float cw = (W - 24f) / 6f;
            for (int i = 0; i < 6; i++) SlLabAt(local, s, SL_OG_X0 + i * cw + cw / 2f, L.FootY + 8, cw, SL_FOOT_WORD[i], _slTC, HudMuted);
            SlLabAt(local, s, L.LX + L.TankW / 2f, L.TankY + L.TankH + 9, 44f, "store", _slTC, HudDim);
            SlLabAt(local, s, L.RX + L.TankW / 2f, L.TankY + L.TankH + 9, 44f, "water", _slTC, HudDim);
        }
        /// <summary>
        /// Picks the nearest node within its radius plus 12 units; the heart's reach also adds the
        /// node radius. A miss clears the selection.
        /// </summary>
        void SlSysTap(float x, float y, float W, float H)
        {
            var L = SysLayout(W, H);
            int hit = -1; float best = 1e9f;
            for (int n = 0; n < 5; n++)
            {
                var p = SysNode(L, n);
                float d = (new Vector2(x, y) - p).magnitude;
                float reach = (n == 1 ? L.RC + L.RN : L.RN) + SL_OG_X0;
                if (d < reach && d < best) { best = d; hit = n; }
            }
            if (hit < 0)
            {
                if (_slSysSel >= 0) { _slSysSel = -1; Changed = true; }
                return;
            }
            // A second tap on the selected node queues a scroll for the organs tab and asks the
            // host to switch to it.
            if (hit == _slSysSel)
            {
                // a second tap opens the organs tab at this group
                _slOrgFocus = hit; _slSysSel = -1;
                OnTab?.Invoke(ORGANS);
                Changed = true; _slDrawT = 99; Chip();
                return;
            }
            _slSysSel = hit; Changed = true; Chip();
        }
        // === drawing loop ======================================================
        public void Tick()
        {
            if (_slFaults >= 3 || !_slHave) return;
            // A frame that draws cleanly resets the fault count.
            try { SlTick(); _slFaults = 0; }
            catch (Exception e)
            {
                _slFaults++;
                if (_slFaults == 1) Debug.LogError("[LIFE] the life instruments threw: " + e);
                if (_slFaults >= 3) Debug.LogError("[LIFE] the life instruments are OFF (three throws in a row)");
            }
        }
        /// <summary>
        /// Advances every phase each frame, but redraws only when the panel was shown recently and
        /// 0.05 s have passed.
        /// </summary>
        void SlTick()
        {
            // Frame time is capped at 0.1 s so a stall does not make the animation jump.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _slBeatPh += dt * _slBeatHz;
            _slBreathPh += dt * _slBreathHz;
            float pulse = 0.55f + 0.9f * BeatShape(_slBeatPh);
            // Blood moves faster on each beat and slower when the heart delivers less.
            _slCircPh += dt * 0.085f * _slDeliver * pulse;
            _slNervePh += dt * _slNerveHz;
            _slGutPh += dt * _slGutHz;
            // The burn speeds up with the share of energy need met and slows to 60% in sleep.
            _slBurnPh += dt * (_slAlive ? 0.35f + 0.65f * SlPaidMean() : 0f) * (_slAsleep ? 0.6f : 1f);
            SlEnergyPhases(dt);
            if (_slBeatPh > 1000f) _slBeatPh -= 1000f;
            if (_slBreathPh > 1000f) _slBreathPh -= 1000f;
            if (_slCircPh > 1000f) _slCircPh -= 1000f;
            if (_slNervePh > 1000f) _slNervePh -= 1000f;
            if (_slGutPh > 1000f) _slGutPh -= 1000f;
            if (_slBurnPh > 1000f) _slBurnPh -= 1000f;
            // redraw only while the panel is shown, at most 20 times a second
            if (Time.frameCount - _slShown > 3 || _slScr.width < 8f || _slScr.height < 8f) return;
            _slDrawT += dt;
            if (_slDrawT < 0.05f) return;
            _slDrawT = 0;
            int pw = Mathf.RoundToInt(_slScr.width), ph = Mathf.RoundToInt(_slScr.height);
            float W = _slWdp, H = _slHdp;
            // Very tall canvases use 2× multisampling and the rest 4×.
            _slCv.Msaa = H > W * 1.25f ? 2 : 4;
            // If Begin fails, nothing is drawn and _slDrawnTab keeps its old tab, so Draw keeps
            // skipping a tab it has never drawn.
            if (!_slCv.Begin(W, H, pw, ph, Canvas2D.Rgba(12, 32, 56, 1f))) return;
            try
            {
                SlBack(W, H);
                switch (_slWantTab)
                {
                    case SL_SYS: SlSysDraw(W, H); break;
                    case SL_ORG: SlOrgDraw(W, H); break;
                    case SL_EN: SlEnDraw(W, H); break;
                    case SL_MOOD: SlMoodDraw(W, H); break;
                    case SL_IMM: SlImmDraw(W, H); break;
                    default: SlGermDraw(W, H); break;
                }
                // A dead creature's picture is dimmed by a dark half-clear wash.
                if (!_slAlive)
                {
                    _slCv.SetBlend(Canvas2D.Blend.Over);
                    _slCv.FillRect(0, 0, W, H, Canvas2D.Rgba(8, 16, 26, 0.5f));
                }
            }
            finally
            {
                _slCv.SetBlend(Canvas2D.Blend.Over);
                _slCv.End();
            }
            // Set only after a full draw; Draw presents the canvas only when this matches the
            // requested tab.
            _slDrawnTab = _slWantTab;
        }
        /// <summary>
        /// One beat per whole cycle: a spike at the start that decays fast, plus a smaller bump at
        /// 0.22. Phase 0 gives about 1.0 and phase 0.22 about 0.40.
        /// </summary>
        static float BeatShape(float ph)
        {
            float a = ph - Mathf.Floor(ph);
            return Mathf.Exp(-a * 14f) + 0.35f * Mathf.Exp(-Mathf.Abs(a - 0.22f) * 30f);
        }
        // the mean share of energy need met, over the working known organs
        float SlPaidMean()
        {
            float sum = 0; int n = 0;
            for (int i = 0; i < SL_ORGANS; i++) if (_slSt[i] == 1) { sum += _slPaid[i]; n++; }
            return n > 0 ? sum / n : 0f;
        }
        void SlBack(float W, float H)
        {
            var g = _slCv;
            g.SetBlend(Canvas2D.Blend.Over);
            // A radial gradient, a faint 24-unit grid and corner brackets behind every tab.
            g.RadialFillEllipse(W * 0.5f, H * 0.42f, W * 0.8f, H * 0.9f, Canvas2D.Rgba(16, 42, 74, 1f), Canvas2D.Rgba(10, 26, 46, 1f));
            Color grid = Canvas2D.Rgba(120, 200, 255, 0.045f);
            const float step = 24f;
            for (float x = step; x < W; x += step) g.Line(x, 0, x, H, grid, 0.8f);
            for (float y = step; y < H; y += step) g.Line(0, y, W, y, grid, 0.8f);
            g.Brackets(5f, 12f, Canvas2D.Rgba(127, 227, 208, 0.42f), 1.2f);
        }
        /// <summary>
        /// Keeps the colour but clamps alpha to 0..1.
        /// </summary>
        static Color Al(Color c, float a) => new Color(c.r, c.g, c.b, Mathf.Clamp01(a));
        static float Frac(float v) => v - Mathf.Floor(v);
        // n dots marching from a to b, fading in and out at the ends
        void SlPackets(float ax, float ay, float bx, float by, int n, float phase, Color col, float r)
        {
            if (n <= 0) return;
            var g = _slCv;
            for (int i = 0; i < n; i++)
            {
                float t = Frac(phase + (float)i / (float)n);
                float x = Mathf.Lerp(ax, bx, t), y = Mathf.Lerp(ay, by, t);
                float fade = Mathf.Min(1f, Mathf.Min(t, 1f - t) * 6f);
                g.FillCircle(x, y, r * 2.2f, Al(col, col.a * 0.22f * fade));
                g.FillCircle(x, y, r, Al(col, col.a * fade));
            }
        }
        // a round gauge: a dark disc, a faint ring, and an arc for the value
        void SlGauge(float x, float y, float r, float v, Color col, float glow, float w)
        {
            var g = _slCv;
            if (glow > 0) g.RadialFill(x, y, r * 2.1f, Al(col, 0.2f * glow), Al(col, 0));
            g.FillCircle(x, y, r, new Color(col.r * 0.16f + 0.02f, col.g * 0.16f + 0.05f, col.b * 0.16f + 0.09f, 0.92f));
            g.StrokeCircle(x, y, r, Al(col, 0.2f), w);
            if (v > 0.004f) g.StrokeArc(x, y, r, -Mathf.PI / 2f, -Mathf.PI / 2f + Mathf.PI * 2f * Mathf.Clamp01(v), Al(col, 0.95f), w * 1.15f);
        }
        // a tank with a wavy surface, quarter ticks and the healthy band's marks
        void SlTank(float x, float y, float w, float h, float v, Color col, float lo, float hi, float T)
        {
            var g = _slCv;
            v = Mathf.Clamp01(v);
            g.FillRoundRect(x, y, w, h, 4, Canvas2D.Rgba(8, 20, 36, 0.85f));
            float fh = (h - 3) * v;
            if (fh > 0.5f)
            {
                // The fill fades from a lighter shade at the top to a darker one at the bottom.
                g.FillRoundRectV(x + 1.5f, y + h - 1.5f - fh, w - 3, fh, 3, Al(Color.Lerp(col, Color.white, 0.25f), 0.85f), Al(col * 0.55f, 0.75f));
                float top = y + h - 1.5f - fh, wave = Mathf.Sin(T * 2.3f + x) * 0.8f;
                g.Line(x + 2, top + wave, x + w - 2, top - wave, Al(Color.Lerp(col, Color.white, 0.6f), 0.9f), 1.1f);
            }
            for (int i = 1; i < 4; i++)
            {
                float ty = y + h * i / 4f;
                g.Line(x + w - 4, ty, x + w - 1.5f, ty, Canvas2D.Rgba(255, 255, 255, 0.16f), 1f);
            }
            if (lo >= 0) { float ly = y + h - 1.5f - (h - 3) * Mathf.Clamp01(lo); g.Line(x - 3, ly, x, ly, Al(SL_TEAL, 0.7f), 1.2f); }
            if (hi >= 0) { float hy = y + h - 1.5f - (h - 3) * Mathf.Clamp01(hi); g.Line(x - 3, hy, x, hy, Al(SL_TEAL, 0.7f), 1.2f); }
            g.StrokeRoundRect(x, y, w, h, 4, Canvas2D.Rgba(120, 200, 255, 0.34f), 1.1f);
        }
        /// <summary>
        /// A dark rounded backing behind a node label, its edge in the node's state colour.
        /// </summary>
        void SlChip(float cx, float cy, float w, float h, Color edge)
        {
            _slCv.FillRoundRect(cx - w / 2, cy - h / 2, w, h, h / 2, Canvas2D.Rgba(6, 14, 26, 0.78f));
            _slCv.StrokeRoundRect(cx - w / 2, cy - h / 2, w, h, h / 2, Al(edge, 0.35f), 0.8f);
        }
        /// <summary>
        /// The organs tab returns its list height so it can scroll. Other tabs get the offered
        /// height less 8, clamped between the tab's floor and 1.9× the width (or the floor if
        /// larger). W=300 with 700 offered gives 570; 100 offered gives the floor of 168.
        /// </summary>
        public float Height(int tab, float wdp, float availDp)
        {
            if (tab == 1) return SlOrgHeight(wdp);   // the organs list scrolls at its own height
            float s = UIKit.Scale;
            float ar = wdp * SL_ASPECT[tab];
            float floor = SL_MIN_H[tab];
            // fill the space offered, never below the tab's floor nor above 1.9x the width
            float hDp = availDp - 8f;
            return UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Max(hDp, UnityEngine.Mathf.Min(ar, hDp)), floor, UnityEngine.Mathf.Max(floor, wdp * 1.9f));
        }
        /// <summary>
        /// Called in every IMGUI event. Repaint presents the canvas and prints labels; a short
        /// press inside the panel becomes a tap. It returns the y just below the panel plus a
        /// 6-pixel gap.
        /// </summary>
        public float Draw(int tab, float x, float y, float w, float viewW, float viewH, float availDp)
        {
            float s = UIKit.Scale; tab = Mathf.Clamp(tab, 0, 5);
            _viewH = viewH;
            float wdp = w / s; float hdp = Height(tab, wdp, availDp);
            Rect scr = new Rect(x, y, w, hdp * s);
            var ev = Event.current;
            if (ev.type == EventType.Repaint)
            {
                // A change of tab or size sets the redraw timer to 99 so the next tick redraws at
                // once.
                if (tab != _slWantTab || Mathf.Abs(scr.width - _slScr.width) > 0.5f || Mathf.Abs(scr.height - _slScr.height) > 0.5f) _slDrawT = 99;
                _slScr = scr; _slWdp = wdp; _slHdp = hdp;
                _slWantTab = tab;
                // SlTick checks this frame number to decide whether the panel is still on screen.
                _slShown = Time.frameCount;    // this panel was shown this frame
                // The canvas still holds another tab, so nothing is shown until SlTick draws this
                // one.
                if (_slDrawnTab != tab) return y + scr.height + 6f * s;   // nothing drawn for this tab yet
                _slCv.Present(scr, new Rect(0, 0, viewW, _viewH), 1f);
                SlStyles();
                switch (tab)
                {
                    case 0: SlSysLabels(scr, s, wdp, hdp); break; case 1: SlOrgLabels(scr, s, wdp, hdp); break; case 2: SlEnLabels(scr, s, wdp, hdp); break;
                    case 3: SlMoodLabels(scr, s, wdp, hdp); break; case 4: SlImmLabels(scr, s, wdp, hdp); break; default: SlGermLabels(scr, s, wdp, hdp); break;
                }
            }
            else if (ev.type == EventType.MouseDown && scr.Contains(ev.mousePosition)) { _slPressing = true; _slPress = ev.mousePosition; _slPressT = Time.unscaledTime; }
            else if (ev.type == EventType.MouseUp && _slPressing)
            {
                _slPressing = false;
                // A tap means the press and release are within 10 scaled pixels and 0.6 s of each
                // other, and the release is inside the panel. Only the systems and organs tabs act
                // on taps.
                if ((ev.mousePosition - _slPress).magnitude < 10 * s && Time.unscaledTime - _slPressT < 0.6f && scr.Contains(ev.mousePosition))
                {
                    float lx = (ev.mousePosition.x - scr.x) / s, ly = (ev.mousePosition.y - scr.y) / s;
                    if (tab == 0) SlSysTap(lx, ly, wdp, hdp); else if (tab == 1) SlOrgTap(lx, ly, wdp);
                }
            }
            return y + scr.height + 6f * s;
        }
        /// <summary>
        /// Styles are rebuilt only when UIKit.Small changes, so font changes reach the labels.
        /// </summary>
        void SlStyles()
        {
            if (_slT != null && _slTSrc == UIKit.Small) return;
            _slTSrc = UIKit.Small;
            _slT = new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip, richText = false, fontSize = UIKit.Fs(10.5f) };
            _slTC = new GUIStyle(_slT) { alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow };
            _slTR = new GUIStyle(_slT) { alignment = TextAnchor.MiddleRight };
            _slTB = new GUIStyle(_slT) { fontStyle = FontStyle.Bold };
            _slTBC = new GUIStyle(_slTC) { fontStyle = FontStyle.Bold };
        }
        static void SlLab(Rect r, string t, GUIStyle st, Color c)
        {
            // The colour is written onto the shared style on every call, so each label must pass
            // its own colour.
            st.normal.textColor = c;
            UIKit.Label(r, t, st);
        }
        // a label centred on (x, y) in panel units
        void SlLabAt(Rect local, float s, float x, float y, float wdp, string t, GUIStyle st, Color c)
        {
            float h = 14 * s;
            SlLab(new Rect(local.x + (x - wdp / 2f) * s, local.y + y * s - h / 2f, wdp * s, h), t, st, c);
        }

        static readonly string[] SL_KEY_WORD = { "skin", "fever", "antibodies", "defence organs" };
        /// <summary>
        /// Organ ids 10, 25, 24 and 23, drawn one per quarter of the immune core.
        /// </summary>
        static readonly int[] SL_DEF_ORG = { 10, 25, 24, 23 };
        static readonly string[] SL_ROUTE_WORD = { "touch", "food", "water", "ground" };
        static readonly string[] SL_EN_WORD = { "protein", "tummy", "blood sugar", "energy now", "used by body", "muscle", "water", "quick store", "fat" };
        static readonly string[] SL_EN_SHORT = { "protein", "tummy", "sugar", "energy", "body", "muscle", "water", "store", "fat" };
        static readonly string[] SL_BAL_WORD = { "running down", "steady", "filling up" };
        /// <summary>
        /// Seven from/to pairs of energy cell indices, in the order SlEnFlow's switch expects.
        /// </summary>
        static readonly int[] SL_EN_LINK = { 1, 0, 1, 2, 2, 3, 3, 4, 0, 5, 2, 7, 2, 8 };
        static readonly string[] SL_LANE_WORD = { "stress", "alarm", "contentment", "joy", "love" };
        static readonly int[] SL_LANE_HUE = { 8, 28, 175, 48, 330 };
        static readonly string[] SL_QUAD_WORD = { "stressed", "excited", "low", "content" };
        static readonly string[] SL_WANT_WORD = { "hungry", "thirsty", "tired", "pain", "lonely", "bored", "scared" };
        static readonly string[] ORGAN_DOES = { "thinks, learns and decides", "turn food into energy everywhere in the body", "grows a young one inside her", "takes the goodness out of food", "cleans the blood and keeps quick energy", "pumps the blood to every part", "breathe the air in", "clean the blood and keep its water right", "move it about", "keeps energy for later and keeps it warm", "fights off germs", "keeps germs and harm out", "hold it up and let it grow", "make the link with a partner", "make the rush when it is scared or excited", "the master gland -- tells the others what to do", "see the world", "breaks food down", "bites, chews and tastes", "balances the sugar in its blood", "takes the last water out of food", "holds waste water until it lets it go", "carries air, food and healing everywhere", "filters the blood and keeps germ fighters", "makes new blood", "trains its germ fighters", "sets how fast its body runs", "tells it when to sleep and when to wake", "carry messages from the body to the brain", "hear sounds", "smells food, water and friends", "tastes what is good and what is bad", "keeps it steady on its feet", "let it bend and move", "keeps it warm and dry", "make its own smell for its friends", "makes its light", "feeds and cares for its young", "its claws and horns, for play and defence", "lets it call and talk" };
        static readonly string[] SL_NODE_WORD = { "HEAD", "HEART + LUNGS", "TUMMY", "GLANDS", "BODY" };
        static readonly string[] SL_FOOT_WORD = { "air", "sugar", "energy", "water", "blood", "warmth" };
        static readonly int[] SL_FOOT_HUE = { 190, 38, 150, 205, 352, 28 };
        /// <summary>
        /// Chemistry indices for the blood dots, paired by position with SL_BLOOD_HUE.
        /// </summary>
        static readonly int[] SL_BLOOD_CH = { 5, 1, 2, 6, 7, 240, 10, 9, 11, 12, 13, 51 };
        static readonly int[] SL_BLOOD_HUE = { 190, 38, 150, 210, 280, 168, 12, 8, 175, 130, 320, 95 };
        static readonly string[] SL_SRC_WORD = { "hunger", "thirst", "poison in its blood", "overwork", "old age", "its wounds", "harm", "a fall", "burns", "the cold", "the heat", "water in its lungs", "poison", "venom", "a germ" };
        static readonly Color HudInk = new Color(228f / 255f, 238f / 255f, 252f / 255f);
        static readonly Color HudMuted = new Color(159f / 255f, 187f / 255f, 230f / 255f);
        static readonly Color HudDim = new Color(119f / 255f, 149f / 255f, 196f / 255f);
        /// <summary>
        /// Organ ids per fixed group, in display order. The order sets tile order in the grid and
        /// dot order round each systems node, and indexes SL_GROUP_NAME.
        /// </summary>
        public static readonly int[][] ORGAN_GROUPS =
        {
            new[] { 0, 16, 29, 30, 31, 32, 28 },
            new[] { 5, 6, 22, 23, 24, 39 },
            new[] { 18, 17, 3, 4, 19, 20, 7, 21 },
            new[] { 15, 27, 26, 14, 13, 10, 25 },
            new[] { 8, 12, 33, 9, 38, 11, 34, 35, 36, 1 },
            new[] { 2, 37 },
        };
        /// <summary>
        /// Short organ names indexed by organ id; its length sets the known-organ count SL_ORGANS
        /// and the size of SL_GERM_IN.
        /// </summary>
        public static readonly string[] ORGAN_SHORT = { "brain", "cells", "compile", "gut", "liver", "heart", "lungs", "kidneys", "muscle", "fat", "immune", "skin", "bones", "link", "adrenals", "pituitary", "eyes", "stomach", "mouth", "pancreas", "colon", "bladder", "blood", "spleen", "marrow", "thymus", "thyroid", "sleep clock", "nerves", "ears", "nose", "tongue", "balance", "joints", "coat", "scent", "glow", "nurture", "claws", "voice" };
        public static readonly string[] TAB_NAMES = { "SYSTEMS", "ORGANS", "ENERGY", "MOOD", "IMMUNE", "GERMS" };
        static readonly string[] SL_GROUP_NAME = { "head + senses", "heart + breath", "food + water", "glands + defence", "body + skin", "for the young", "new in its kind" };
        static readonly Color SL_LINE = new Color(120f / 255f, 200f / 255f, 1f, 0.2f);
        static readonly Color SL_GLOW = new Color(120f / 255f, 200f / 255f, 1f, 0.07f);
        static readonly Color SL_TEAL = new Color(127f / 255f, 227f / 255f, 208f / 255f, 1f);
        /// <summary>
        /// Per-tab aspect and minimum height, indexed by tab number; the organs tab's zeros go
        /// unused because it sizes to its list.
        /// </summary>
        static readonly float[] SL_ASPECT = { 0.8f, 0f, 0.7f, 0.64f, 0.7f, 0.62f };
        static readonly float[] SL_MIN_H = { 168f, 0f, 176f, 168f, 168f, 150f };
    }
}

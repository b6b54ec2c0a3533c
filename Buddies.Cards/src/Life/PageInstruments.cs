/*
 * Renders five animated card pages into a cached vector canvas and lays IMGUI text labels over it.
 * Draw runs during repaint: it records the requested page, its pixel rect, its size in layout
 * units and the frame it was shown on. Tick runs with a frame delta: it rebuilds that page's data
 * from the dossier when the dossier instance or page changes, then repaints the canvas at most
 * every 0.05 s while the page was shown within the last three frames. Each page has a Build step
 * that turns dossier data into arrays and strings, a Draw step that paints shapes in layout units,
 * and a Labels step that places text using the same geometry. Draw must run before Tick can paint
 * anything, and labels appear only once the canvas holds a drawing for the same page and dossier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.UI;

namespace Buddies.Cards.Life
{
    /// The five "instruments" pages of a card: war, genome, history, origin and home.
    /// Vector drawing through Canvas2D, so a card can have a pulse and a growing life.
    ///
    /// If the creature has died, its data is still on the dossier, so every page is
    /// still drawn in full; it is only frozen and dimmed.
    public sealed class PageInstruments
    {
        // ------------------------------------------------------------------ constants

        static readonly int[] STAGE_HUE = { 330, 190, 150, 48, 205, 265, 220 };
        /// <summary>
        /// Captions for the three home nodes, indexed like HomeNode positions and _wAt: 0 phone, 1
        /// vale, 2 home vale.
        /// </summary>
        static readonly string[] HOME_NODE = { "YOUR PHONE", "A VALE", "THE HOME VALE" };

        static readonly Color TEAL  = new Color(0.498f, 0.890f, 0.816f);
        static readonly Color LINE  = new Color(0.471f, 0.784f, 1f, 0.20f);
        static readonly Color GOLD  = new Color(1f, 0.820f, 0.25f);
        static readonly Color INK   = new Color(0.894f, 0.933f, 0.988f);
        static readonly Color MUTED = new Color(0.624f, 0.733f, 0.902f);
        static readonly Color DIM   = new Color(0.467f, 0.584f, 0.769f);

        /// <summary>
        /// Order matches the value array in WarBuild (Atk, Def, Spd, Int, Spr, Hp).
        /// </summary>
        static readonly string[] STAT_WORD = { "ATK", "DEF", "SPD", "INT", "SPR", "HP" };
        /// <summary>
        /// Maps each stat to an index in CardFacts.STAT_INK, so ATK takes entry 1 and HP takes
        /// entry 0.
        /// </summary>
        static readonly int[]    STAT_INK_AT = { 1, 2, 3, 4, 5, 0 };
        /// <summary>
        /// Follows the slot order in WarBuild. Each word is the fallback move name and the prefix
        /// of its subtitle.
        /// </summary>
        static readonly string[] SLOT_WORD = { "BASIC", "HEAVY", "TACTICAL", "ULTIMATE", "GUARD" };

        /// <summary>
        /// Page keys. Aspect, Build, Tick and Draw all switch on these, and any other string takes
        /// the HOME branch.
        /// </summary>
        public const string WAR = "war", GENOME = "genome", HISTORY = "history",
                             ORIGIN = "origin", HOME = "home";

        /// <summary>
        /// _bd and _bp are the dossier and page the per-page data was last built for, _want is the
        /// page last asked for by Draw, and _drawn is the page whose picture the canvas holds now.
        /// </summary>
        Dossier _bd; string _bp, _want, _drawn;
        /// <summary>
        /// _W and _H are the page size in layout units, which is the pixel size divided by
        /// UIKit.Scale. _px is the pixel rect from the last Draw.
        /// </summary>
        float _W, _H; Rect _px;

        readonly Canvas2D _cv = new Canvas2D();
        /// <summary>
        /// Frame of the last Draw. Tick gives up once this is more than three frames old, so a page
        /// that goes off screen stops being redrawn.
        /// </summary>
        int _shown = -99;
        /// <summary>
        /// Seconds since the last repaint. Setting it to 99 forces the next Tick to repaint
        /// straight away.
        /// </summary>
        float _drawT = 99f;
        /// <summary>
        /// False once the creature has died. Drawing then receives time 0, so every animation
        /// stands still.
        /// </summary>
        bool _alive = true;

        // Where the creature is now; -1 when unknown.
        public int Where = -1;

        /// <summary>
        /// Label styles: left, centred, right, bold, and bold centred. _lFor holds the UIKit.Small
        /// instance they were cloned from.
        /// </summary>
        GUIStyle _l, _lc, _lr, _lb, _lbc;
        GUIStyle _lFor;

        // ------------------------------------------------------------------ per-page data

        // WAR - the six stats and the filled move slots.
        string[] _stV = new string[6], _mvName = new string[5], _mvSub = new string[5];
        /// <summary>
        /// _st holds stats scaled to 0..1. The move arrays are packed, so only the first _mvN
        /// entries are filled slots.
        /// </summary>
        float[]  _st = new float[6], _mvPow = new float[5], _mvAcc = new float[5];
        int      _mvN;
        Color[]  _mvCol = new Color[5];
        /// <summary>
        /// Scratch hexagon reused by each ring and by the stat polygon. After the stat pass it
        /// holds the stat vertices that the dots and labels sit on.
        /// </summary>
        Vector2[] _poly = new Vector2[6];

        // HISTORY
        readonly List<float> _hT = new List<float>(96);
        /// <summary>
        /// Parallel to _hT, which holds each entry's position along the whole life as 0..1.
        /// </summary>
        readonly List<byte>  _hK = new List<byte>(96);              // 0 note, 1 stage, 2 milestone
        /// <summary>
        /// _hBand[i] is where stage i's band starts, as a fraction of a full life, and _hBand[top]
        /// is the end at 1. LIFE_STAGES may therefore hold at most eight stages.
        /// </summary>
        readonly float[] _hBand = new float[8];
        /// <summary>
        /// Current stage index, clamped to a band that exists.
        /// </summary>
        int _hStage;
        float _hNow, _hFull;
        bool _hEnded;
        string _hCount = "";
        string _hNowWord = "NOW";
        /// <summary>
        /// Upper-case stage names, shared by all instances and built on the first HistBuild that
        /// has a Sim.
        /// </summary>
        static string[] _stageUp;

        // ORIGIN
        readonly float[] _oB = new float[32];
        /// <summary>
        /// Origin page texts. Each is empty when its source is missing, and Lab then draws nothing.
        /// </summary>
        string _oFrom = "", _oHow = "", _oDay = "", _oKey = "";

        // HOME
        int _wAt = -1, _wDwell;
        /// <summary>
        /// _wWord is the headline and _wHome is the sentence about the built home.
        /// </summary>
        string _wWord = "", _wHome = "";
        bool _wHas;
        /// <summary>
        /// Share of home parts built, 0..1. It stays 0 when there are no parts.
        /// </summary>
        float _wFrac;

        // GENOME
        const int GEN_CAP = 14;                 // most genes drawn for one chromosome
        /// <summary>
        /// One flag byte per drawn gene position, with the bit layout given in GenBuild. _gChrom is
        /// parallel and holds the 1-based chromosome number.
        /// </summary>
        readonly List<byte> _gFlag = new List<byte>(320);
        readonly List<byte> _gChrom = new List<byte>(320);
        /// <summary>
        /// _gGenes counts gene copies over both homologs, and _gDiffer counts loci where the copies
        /// differ. Both counts cover every locus, not just the drawn ones.
        /// </summary>
        int _gGenes, _gDiffer;
        string _gCount = "", _gNone;
        /// <summary>
        /// Cached strings "0".."20", indexed by the chromosome numbers stored in _gChrom.
        /// </summary>
        static string[] _chromNo;

        // ------------------------------------------------------------------ WAR

        struct WarL
        {
            /// <summary>
            /// True when the radar and the move list sit side by side.
            /// </summary>
            public bool Wide;
            /// <summary>
            /// Centre and radius of the stat radar.
            /// </summary>
            public float CX, CY, R;
            /// <summary>
            /// Rectangle that holds the move rows.
            /// </summary>
            public float MX, MY, MW, MH;
        }

        /// <summary>
        /// Fills the WAR arrays from the entity. Missing stats give zeros, and missing moves give
        /// no rows.
        /// </summary>
        void WarBuild(Dossier d)
        {
            Entity e = d.E;
            Stats st = e != null ? e.Stats : null;
            // With no entity or no stats, all six values are 0, so the radar draws at its minimum
            // size.
            int[] v = st != null ? new int[] { st.Atk, st.Def, st.Spd, st.Int, st.Spr, st.Hp } : new int[6];
            for (int i = 0; i < 6; i++)
            {
                // A stat of 255 reaches the full radius. For example, 128 gives 0.50.
                _st[i] = Mathf.Clamp01(v[i] / 255f);
                _stV[i] = v[i].ToString(CultureInfo.InvariantCulture);
            }
            _mvN = 0;
            Moves mv = e != null ? e.Moves : null;
            if (mv == null) return;
            Move[] slots = { mv.Basic, mv.Heavy, mv.Tactical, mv.Ultimate, mv.Guard };
            // Power bars are scaled against the strongest move, but never against less than 100.
            // Powers 60 and 80 give bars of 0.6 and 0.8, while with 150 present, 150 gives 1.0 and
            // 75 gives 0.5.
            int most = 100;
            foreach (Move m in slots) if (m != null && m.Power > most) most = m.Power;
            for (int i = 0; i < 5; i++)
            {
                Move m = slots[i];
                if (m == null) continue;
                // Empty slots are skipped and filled ones packed to the front, so row n need not
                // be slot n.
                int n = _mvN++;
                _mvName[n] = string.IsNullOrEmpty(m.Name) ? SLOT_WORD[i] : m.Name.ToUpperInvariant();
                // Builds a subtitle such as "HEAVY  -  fire  -  power 80, aim 95%". The element
                // part is left out when the element is empty.
                _mvSub[n] = SLOT_WORD[i] + (string.IsNullOrEmpty(m.Element) ? "" : "  -  " + m.Element.ToLowerInvariant())
                            + "  -  power " + m.Power + ", aim " + m.Accuracy + "%";
                _mvPow[n] = Mathf.Clamp01((float)m.Power / most);
                _mvAcc[n] = Mathf.Clamp01(m.Accuracy / 100f);
                _mvCol[n] = CardFacts.ElementColor(m.Element);
            }
        }

        // Side by side on a wide card, stacked on a tall one.
        static WarL WarLay(float W, float H)
        {
            // Example: W=300, H=200 is wide. sz = min(184, 138) = 138, so R ≈ 49.7, the centre x
            // is 79 and the moves start at x 160 with width 128.
            WarL L = default(WarL);
            // The layout turns wide only when the width exceeds the height by more than 15%.
            L.Wide = W > H * 1.15f;
            if (L.Wide)
            {
                float sz = Mathf.Min(H - 16f, W * 0.46f);
                L.R = sz * 0.36f;
                L.CX = 10f + sz / 2f;
                L.CY = H / 2f;
                L.MX = 10f + sz + 12f;
                L.MY = 12f;
                L.MW = W - L.MX - 12f;
                L.MH = H - 24f;
            }
            else
            {
                // Stacked: the radar takes at most 52% of the height, and the move list fills what
                // lies below it.
                float sz = Mathf.Min(W - 20f, H * 0.52f);
                L.R = sz * 0.36f;
                L.CX = W / 2f;
                L.CY = 8f + sz / 2f;
                L.MX = 14f;
                L.MY = 8f + sz + 6f;
                L.MW = W - 28f;
                L.MH = H - L.MY - 10f;
            }
            return L;
        }

        /// <summary>
        /// Paints the radar web, the stat polygon with a rotating sweep, and one row per move with
        /// power and aim bars. T drives every animation.
        /// </summary>
        void WarDraw(float W, float H, float T)
        {
            Canvas2D cv = _cv;
            WarL L = WarLay(W, H);

            // The web: four rings and six spokes.
            for (int ring = 1; ring <= 4; ring++)
            {
                for (int i = 0; i < 6; i++)
                {
                    // Vertices start at -π/2 and step 60°, so vertex i lines up with STAT_WORD[i]
                    // and with the label positions in WarLabels.
                    float a = -Mathf.PI / 2f + i * Mathf.PI / 3f;
                    _poly[i] = new Vector2(L.CX + Mathf.Cos(a) * L.R * ring / 4f, L.CY + Mathf.Sin(a) * L.R * ring / 4f);
                }
                // The outer ring, where a stat equals 255, is drawn stronger than the three inner
                // ones.
                cv.StrokePoly(_poly, 6, Al(LINE, ring == 4 ? 0.45f : 0.18f), ring == 4 ? 1.2f : 0.8f, true);
            }
            for (int i = 0; i < 6; i++)
            {
                float a = -Mathf.PI / 2f + i * Mathf.PI / 3f;
                cv.Line(L.CX, L.CY, L.CX + Mathf.Cos(a) * L.R, L.CY + Mathf.Sin(a) * L.R, Al(LINE, 0.18f), 0.8f);
            }

            // The stats, with a radar sweep going round them.
            float sweep = (T * 0.7f) % (Mathf.PI * 2f);
            for (int i = 0; i < 6; i++)
            {
                float a = -Mathf.PI / 2f + i * Mathf.PI / 3f;
                // A floor of 0.04 keeps a zero stat from collapsing onto the centre point.
                float v = Mathf.Max(0.04f, _st[i]);
                _poly[i] = new Vector2(L.CX + Mathf.Cos(a) * L.R * v, L.CY + Mathf.Sin(a) * L.R * v);
            }
            // The fill alpha pulses between 0.11 and 0.21.
            cv.FillPoly(_poly, 6, Al(TEAL, 0.16f + 0.05f * Mathf.Sin(T * 1.7f)));
            cv.StrokePoly(_poly, 6, Al(TEAL, 0.9f), 1.6f, true);
            cv.SetBlend(Canvas2D.Blend.Lighter);
            for (int n = 0; n < 4; n++)
            {
                // A trail of four lines, each 0.07 rad behind the one before it, with alpha fading
                // from 0.32 to 0.11. At 0.7 rad/s, one turn takes about 9 s.
                float a = sweep - Mathf.PI / 2f - n * 0.07f;
                cv.Line(L.CX, L.CY, L.CX + Mathf.Cos(a) * L.R, L.CY + Mathf.Sin(a) * L.R, Al(TEAL, 0.32f - n * 0.07f), 1.6f);
            }
            for (int i = 0; i < 6; i++)
            {
                // The drawn sweep and the vertices both carry the same -π/2 offset, so this
                // compares them without it.
                float a = i * Mathf.PI / 3f;
                // near is 1 when the sweep points at the vertex and falls linearly to 0 at 40°
                // away. This makes the passing dot flare.
                float near = Mathf.Max(0f, 1f - Mathf.Abs(Mathf.DeltaAngle(sweep * Mathf.Rad2Deg, a * Mathf.Rad2Deg)) / 40f);
                Color c = CardFacts.STAT_INK[STAT_INK_AT[i]];
                cv.RadialFill(_poly[i].x, _poly[i].y, 7f + 6f * near, Al(c, 0.25f + 0.5f * near), Al(c, 0f));
                cv.FillCircle(_poly[i].x, _poly[i].y, 2.4f + 0.8f * Mathf.Sin(T * 2.2f + i), Al(Color.Lerp(c, Color.white, 0.3f), 1f));
            }
            cv.SetBlend(Canvas2D.Blend.Over);

            // The moves, one row each, with power and aim bars.
            if (_mvN == 0) return;
            // Rows are at most 44 units tall and shrink to fit the list. Each row leaves a 4-unit
            // gap.
            float rowH = Mathf.Min(44f, L.MH / _mvN), gap = 4f;
            for (int i = 0; i < _mvN; i++)
            {
                // The row's y is set here, and its height h excludes the gap.
                float y = L.MY + i * rowH, h = rowH - gap;
                Color c = _mvCol[i];
                cv.FillRoundRect(L.MX, y, L.MW, h, 6f, Canvas2D.Rgba(14f, 34f, 62f, 0.85f));
                cv.FillRoundRect(L.MX, y, 4f, h, 2f, Al(c, 0.95f));
                cv.StrokeRoundRect(L.MX, y, L.MW, h, 6f, Al(c, 0.35f), 1f);
                // The power bar is 3.5 units tall and sits 11 units above the row bottom. The aim
                // bar lies 5 units below it.
                float bx = L.MX + 10f, bw = L.MW - 18f, by = y + h - 11f;
                cv.FillRoundRect(bx, by, bw, 3.5f, 1.75f, Canvas2D.Rgba(8f, 20f, 36f, 0.95f));
                // Minimum widths keep a stub visible for very weak or inaccurate moves.
                cv.FillRoundRect(bx, by, Mathf.Max(4f, bw * _mvPow[i]), 3.5f, 1.75f, Al(c, 0.9f));
                cv.FillRoundRect(bx, by + 5f, bw, 2f, 1f, Canvas2D.Rgba(8f, 20f, 36f, 0.95f));
                cv.FillRoundRect(bx, by + 5f, Mathf.Max(3f, bw * _mvAcc[i]), 2f, 1f, Al(TEAL, 0.7f));
                cv.SetBlend(Canvas2D.Blend.Lighter);
                // A glint runs along the filled part of the power bar. Each row is phase-shifted,
                // so the glints do not move in step.
                float gx = bx + bw * _mvPow[i] * Frac(T * 0.45f + i * 0.21f);
                cv.RadialFill(gx, by + 1.75f, 6f, Al(Color.Lerp(c, Color.white, 0.5f), 0.7f), Al(c, 0f));
                cv.SetBlend(Canvas2D.Blend.Over);
            }
        }

        /// <summary>
        /// Places the stat and move text using the same WarLay geometry that WarDraw used.
        /// </summary>
        void WarLabels(Rect local, float s)
        {
            // The layout is recomputed from _W and _H, which match the sizes passed to WarDraw.
            WarL L = WarLay(_W, _H);
            for (int i = 0; i < 6; i++)
            {
                float a = -Mathf.PI / 2f + i * Mathf.PI / 3f;
                // Labels sit 14–16 units outside the outer ring, with the name above and the value
                // below.
                float x = L.CX + Mathf.Cos(a) * (L.R + 16f);
                float y = L.CY + Mathf.Sin(a) * (L.R + 14f);
                Color c = CardFacts.STAT_INK[STAT_INK_AT[i]];
                Lab(local, s, x, y - 6f, 40f, STAT_WORD[i], _lbc, c);
                Lab(local, s, x, y + 6f, 40f, _stV[i], _lc, INK);
            }
            if (_mvN == 0) return;
            // This row height must match WarDraw, so it is computed the same way but without the
            // gap.
            float rowH = Mathf.Min(44f, L.MH / _mvN);
            for (int i = 0; i < _mvN; i++)
            {
                float y = L.MY + i * rowH;
                Lab(local, s, L.MX + 10f, y + 8f, L.MW - 16f, _mvName[i], _lb, Color.Lerp(_mvCol[i], Color.white, 0.35f));
                // The subtitle is shown only when rows are at least 36 units tall.
                if (rowH >= 36f) Lab(local, s, L.MX + 10f, y + 20f, L.MW - 16f, _mvSub[i], _l, MUTED);
            }
        }

        // ------------------------------------------------------------------ HISTORY

        void HistBuild(Dossier d)
        {
            _hT.Clear(); _hK.Clear();
            Sim s = d.Sim;
            // Without a Sim the diary lists stay empty and the count line is blank. The band data
            // is left as it was.
            if (s == null) { _hCount = ""; return; }
            // top is the last stage index. Bands cover stages 0..top-1, and _hBand[top] marks the
            // end of a full life.
            int top = Norvanor.LIFE_STAGES.Length - 1;
            if (_stageUp == null)
            {
                _stageUp = new string[Norvanor.LIFE_STAGES.Length];
                for (int i = 0; i < _stageUp.Length; i++) _stageUp[i] = CardFacts.PlainStage(Norvanor.LIFE_STAGES[i]).ToUpperInvariant();
            }
            // bio is at least 1, and full is at least bio, so _hNow never exceeds 1. For example,
            // bio 300 with lifespan 1200 gives 0.25, while a lifespan of 0 gives full = bio and so
            // 1.
            double bio = Math.Max(1, s.Clocks.Bio);
            double full = Math.Max(bio, s.Lifespan > 0 ? s.Lifespan : bio);
            _hNow = (float)(bio / full);
            _hFull = (float)full;
            // Clamped to top-1, because stage top has no band of its own.
            _hStage = Mathf.Clamp(s.LifeStageIdx, 0, top - 1);
            _hEnded = !s.Alive;
            // The marker word is ENDED for a dead creature, NOW for a live dossier, and SAVED
            // otherwise.
            _hNowWord = _hEnded ? "ENDED" : d.Live ? "NOW" : "SAVED";

            // A value of -1 marks a band start that has not been placed yet.
            for (int i = 0; i <= top; i++) _hBand[i] = -1f;
            _hBand[0] = 0f;
            List<LifeLogEntry> log = s.LifeLog;
            if (log != null)
                for (int i = Math.Max(0, log.Count - 90); i < log.Count; i++)
                {
                    LifeLogEntry e = log[i];
                    if (e == null) continue;
                    // The entry's time as a fraction of a full life, clamped so that late entries
                    // sit at the right end.
                    float x = Mathf.Clamp01((float)(e.T / full));
                    string k = e.Kind ?? "", note = e.Note ?? "";
                    // A logged stage change marks where that stage's band begins.
                    if (k == "lifeEvent" && note.StartsWith("became ", StringComparison.Ordinal))
                    {
                        // Cuts the "became " prefix, which is 7 characters, and looks up the rest
                        // as a stage name.
                        int si = Array.IndexOf(Norvanor.LIFE_STAGES, note.Substring(7));
                        // Stage 0 always starts at 0 and stage top is the end, so only the middle
                        // stages can be set here. The first logged change wins.
                        if (si > 0 && si < top && _hBand[si] < 0f) _hBand[si] = x;
                    }
                    _hT.Add(x);
                    // Kind codes: 2 for milestone, 1 for lifeEvent, and 0 for anything else.
                    _hK.Add((byte)(k == "milestone" ? 2 : k == "lifeEvent" ? 1 : 0));
                }
            // Stages with no logged start are spread over their time alive.
            for (int i = 1; i < top; i++)
                if (_hBand[i] < 0f)
                    _hBand[i] = (i <= _hStage) ? _hNow * i / (_hStage + 1f) : Mathf.Max(_hNow, (float)i / top);
            // Band starts are forced not to go backwards, so an early logged start leaves later
            // bands at zero width, and those are skipped. Spread example with top 5, _hStage 2 and
            // _hNow 0.6: stage 1 is 0.2, stage 2 is 0.4, stage 3 is max(0.6, 0.6) and stage 4 is
            // 0.8.
            for (int i = 1; i < top; i++) if (_hBand[i] < _hBand[i - 1]) _hBand[i] = _hBand[i - 1];
            _hBand[top] = 1f;

            // The count covers the whole log, even though only the last 90 entries are plotted.
            int n = log?.Count ?? 0;
            _hCount = n == 0 ? "Nothing written in its diary yet."
                             : n + (n == 1 ? " moment" : " moments") + " in its diary  -  "
                               + Mathf.RoundToInt(_hNow * 100f) + "% of a full life "
                               + (_hEnded ? "lived" : "so far");
        }

        /// <summary>
        /// Draws the stage bands along a horizontal lifeline, ticks for diary entries, and the
        /// animated "now" marker.
        /// </summary>
        void HistDraw(float W, float H, float T)
        {
            Canvas2D cv = _cv;
            int top = Norvanor.LIFE_STAGES.Length - 1;
            // The lifeline sits at 56% of the height, with 16 units of margin on each side.
            // HistLabels repeats this geometry.
            float x0 = 16f, x1 = W - 16f, y = H * 0.56f, band = 16f;
            float span = x1 - x0;

            // The lifetime, banded by life stage
            for (int i = 0; i < top; i++)
            {
                float a = _hBand[i], b = _hBand[i + 1];
                // Zero-width bands, made by the clamp in HistBuild, are not drawn.
                if (b <= a) continue;
                // Past stages are filled, the current one is brightest, and future stages are
                // faint and outlined.
                bool lived = i <= _hStage;
                // Hue is chosen by stage index and wraps if there are more stages than STAGE_HUE
                // entries.
                Color c = Canvas2D.Hsla(STAGE_HUE[i % STAGE_HUE.Length], 70f, 55f, 1f);
                cv.FillRoundRect(x0 + span * a + 1f, y - band * 0.5f,
                                 Mathf.Max(2f, span * (b - a) - 2f), band, 4f,
                                 Al(c, lived ? (i == _hStage ? 0.42f : 0.26f) : 0.08f));
                if (!lived) cv.StrokeRoundRect(x0 + span * a + 1f, y - band * 0.5f,
                                 Mathf.Max(2f, span * (b - a) - 2f), band, 4f, Al(c, 0.25f), 0.8f);
            }
            cv.Line(x0, y, x1, y, Al(LINE, 0.45f), 1f);

            // Diary entries.
            for (int i = 0; i < _hT.Count; i++)
            {
                float x = x0 + span * _hT[i];
                byte k = _hK[i];
                // Milestones get the tallest gold ticks, stage events get teal ones, and notes get
                // short dim ones without a cap dot.
                float len = k == 2 ? 22f : k == 1 ? 16f : 9f;
                Color c = k == 2 ? GOLD : k == 1 ? TEAL : DIM;
                cv.Line(x, y - band * 0.5f - 2f, x, y - band * 0.5f - 2f - len, Al(c, k == 0 ? 0.45f : 0.8f), k == 0 ? 0.8f : 1.2f);
                if (k > 0) cv.FillCircle(x, y - band * 0.5f - 2f - len, k == 2 ? 2.4f : 1.8f, Al(c, 0.95f));
            }

            // "You are here", with a sweep running up to it from birth
            float xNow = x0 + span * _hNow;
            // Tick passes T = 0 for an ended life, so a frozen page has no sweep.
            if (T > 0)
            {
                // The sweep runs from birth to now, repeating about every 5.6 s.
                float sx = x0 + (xNow - x0) * Frac(T * 0.18f);
                cv.SetBlend(Canvas2D.Blend.Lighter);
                cv.FillRectV(sx - 1f, y - 34f, 2f, 44f, Al(TEAL, 0f), Al(TEAL, 0.5f));
                cv.RadialFill(sx, y, 10f, Al(TEAL, 0.35f), Al(TEAL, 0f));
                cv.SetBlend(Canvas2D.Blend.Over);
            }
            // The marker is gold while alive and dim once the life has ended.
            Color c0 = _hEnded ? DIM : GOLD;
            float pe = 0.5f + 0.5f * Mathf.Sin(T * 2.4f);
            cv.SetBlend(Canvas2D.Blend.Lighter);
            cv.RadialFill(xNow, y, 14f + 4f * pe, Al(c0, 0.35f), Al(c0, 0f));
            cv.SetBlend(Canvas2D.Blend.Over);
            cv.Line(xNow, y - 40f, xNow, y + band * 0.5f + 6f, Al(c0, 0.95f), 1.6f);
            cv.FillCircle(xNow, y - 40f, 3f, c0);
        }

        void HistLabels(Rect local, float s)
        {
            int top = Norvanor.LIFE_STAGES.Length - 1;
            // span equals x1 - x0 in HistDraw, because _W - 32 = (W - 16) - 16.
            float x0 = 16f, span = _W - 32f, y = _H * 0.56f;
            // Stage names exist only after a HistBuild that had a Sim.
            if (_stageUp == null) return;
            for (int i = 0; i < top; i++)
            {
                float a = _hBand[i], b = _hBand[i + 1];
                if (b <= a) continue;
                // Bands narrower than 34 units are left unlabelled to keep the names from
                // overlapping.
                if (span * (b - a) < 34f) continue;
                Lab(local, s, x0 + span * (a + b) * 0.5f, y + 18f, span * (b - a),
                    _stageUp[i], i == _hStage ? _lbc : _lc, i <= _hStage ? INK : DIM);
            }
            Lab(local, s, x0, y + 34f, 60f, "BORN", _l, MUTED);
            Lab(local, s, _W - 16f, y + 34f, 90f, "A FULL LIFE", _lr, DIM);
            // The marker word is centred above the top of the "now" line.
            Lab(local, s, x0 + span * _hNow, y - 50f, 70f, _hNowWord, _lbc, _hEnded ? MUTED : GOLD);
            Lab(local, s, 12f, _H - 11f, _W - 24f, _hCount, _l, MUTED);
        }

        // ------------------------------------------------------------------ ORIGIN

        void OrigBuild(Dossier d)
        {
            // The row id is read as hex pairs into 32 bytes, which takes 64 characters to fill.
            string id = d.Row?.Id ?? "";
            for (int i = 0; i < 32; i++)
            {
                int v = 0;
                // Missing pairs give 0. A pair that is not hex makes Convert throw, and that is
                // caught as 0. For example, "ff" gives 1.0 and "80" gives about 0.50.
                if (id.Length >= i * 2 + 2)
                    try { v = Convert.ToInt32(id.Substring(i * 2, 2), 16); } catch (Exception) { v = 0; }
                _oB[i] = v / 255f;
            }
            // Ids of 16 characters or more show their first 16 as two groups of 8 followed by
            // "...". Shorter ids are shown whole.
            _oKey = id.Length >= 16 ? id.Substring(0, 8).ToUpperInvariant() + " " + id.Substring(8, 8).ToUpperInvariant() + " ..." : id.ToUpperInvariant();
            string from = d.E != null ? CardFacts.PlaceName(d.E.Biome) : "";
            _oFrom = string.IsNullOrEmpty(from) ? "" : "FROM: " + from.ToUpperInvariant();
            _oHow = d.Row != null ? Dossier.HowItCame(d.Row.Provenance) : "";
            // AddedAt is read as Unix milliseconds and shown as a local date. A value of 0 or less
            // leaves the line blank.
            _oDay = d.Row != null && d.Row.AddedAt > 0
                  ? "WITH YOU SINCE " + DateTimeOffset.FromUnixTimeMilliseconds(d.Row.AddedAt).ToLocalTime()
                        .ToString("d MMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant()
                  : "";
        }

        /// <summary>
        /// Plots the 32 seed bytes as a smooth wave scrolling across a frame, with a gold read head
        /// swinging over it.
        /// </summary>
        void OrigDraw(float W, float H, float T)
        {
            Canvas2D cv = _cv;
            // The frame runs from 30 units down to 62% of the height. OrigLabels puts its text
            // lines below y1.
            float x0 = 14f, x1 = W - 14f, y0 = 30f, y1 = H * 0.62f, ym = (y0 + y1) * 0.5f;
            // The amplitude is 45% of the frame height, so a swing of ±1 stays inside the frame.
            float amp = (y1 - y0) * 0.45f;
            float w = x1 - x0;

            cv.StrokeRoundRect(x0 - 4f, y0 - 8f, w + 8f, y1 - y0 + 16f, 6f, Al(LINE, 0.4f), 1f);
            cv.Line(x0, ym, x1, ym, Al(LINE, 0.25f), 0.8f);

            // The seed bytes, read as a drifting wave: each step between neighbouring
            // bytes is smoothstepped.
            int cols = 96;
            // The wave shifts by 0.08 of the width per second, so a full loop takes 12.5 s.
            float drift = T * 0.08f;
            float px = 0f, py = 0f;
            for (int c = 0; c <= cols; c++)
            {
                float u = c / (float)cols;
                // Maps the column to a byte position 0..32 and wraps it. For example, 0.5 gives
                // 16, which lies between bytes 16 and 17.
                float br = Frac(u + drift) * 32;
                int i0 = Mathf.FloorToInt(br) % 32, i1 = (i0 + 1) % 32;
                float f = br - Mathf.Floor(br);
                // Smoothstep f²(3-2f) eases each step between neighbouring bytes.
                f = Mathf.Lerp(_oB[i0], _oB[i1], f * f * (3f - 2f * f));
                // Byte values 0..1 become -1..1, and higher bytes are drawn higher.
                float val = f * 2f - 1f;
                float x = x0 + w * u, y = ym - val * amp;
                // Each segment joins the previous column. Column 0 only sets the start point.
                if (c > 0) cv.Line(px, py, x, y, Al(TEAL, 0.85f), 1.3f, true);
                px = x; py = y;
            }

            // The read head, sweeping to and fro.
            float hx = x0 + w * (0.5f + 0.42f * Mathf.Sin(T * 0.5f));
            // The head swings between 8% and 92% of the width, taking about 12.6 s for one swing
            // cycle.
            cv.SetBlend(Canvas2D.Blend.Lighter);
            cv.FillRectV(hx - 8f, y0 - 4f, 16f, (y1 - y0) + 8f, Al(GOLD, 0f), Al(GOLD, 0.18f));
            cv.SetBlend(Canvas2D.Blend.Over);
            cv.Line(hx, y0 - 6f, hx, y1 + 6f, Al(GOLD, 0.8f), 1f);
            cv.StrokeCircle(hx, ym, 9f + 2f * Mathf.Sin(T * 3f), Al(GOLD, 0.7f), 1f);
        }

        void OrigLabels(Rect local, float s)
        {
            // Matches y1 in OrigDraw, so the three text lines sit just below the frame.
            float y1 = _H * 0.62f;
            Lab(local, s, 14f, 14f, _W * 0.5f, "SEED SIGNAL", _lb, TEAL);
            // Right-aligned anchor, position = right edge: the key ends 14px in,
            // symmetrically with the read's left edge.
            Lab(local, s, _W - 14f, 14f, _W * 0.5f, _oKey, _lr, MUTED);
            Lab(local, s, 14f, y1 + 22f, _W - 28f, _oFrom, _lb, INK);
            Lab(local, s, 14f, y1 + 38f, _W - 28f, _oHow, _l, MUTED);
            Lab(local, s, 14f, y1 + 54f, _W - 28f, _oDay, _l, DIM);
        }

        // ------------------------------------------------------------------ HOME

        void HomeBuild(Dossier d)
        {
            // Where overrides everything. When Where is unknown, a live or resident dossier counts
            // as 1, and any other counts as 0.
            int at = Where;
            if (at < 0) at = (d.Live || d.Row?.Status == "resident") ? 1 : 0;
            // Code 1 picks the vale node, codes 2, 3 and 4 pick the phone node, and 0 or any other
            // code picks the home vale. So an unknown place that is neither live nor resident
            // shows as "HERE, IN YOUR HOME VALE".
            switch (at)
            {
            case 1: _wAt = 1; _wWord = d.Live ? "LIVING IN A VALE NOW" : "LIVES IN A VALE"; break;
            case 4: _wAt = 0; _wWord = "ON YOUR PHONE";      break;
            case 2: _wAt = 0; _wWord = "ON THE MARKET";      break;
            case 3: _wAt = 0; _wWord = "IN A CAPSULE";       break;
            default: _wAt = 2; _wWord = "HERE, IN YOUR HOME VALE"; break;
            }
            DwellingReport w = null;
            // A HomeRead that throws is treated the same as having no report.
            try { w = d.HomeRead(); } catch (Exception) { w = null; }
            _wHas = w != null && w.Has;
            // The parts count is clamped and has a floor of 1. For example, 5 set of 3 reads "3 of
            // 3", and 0 parts reads "0 of 1".
            _wHome = w == null ? "It has never lived in a vale." :
                     !w.Has    ? "No home of its own yet." :
                     w.Den > 0 ? "It keeps a den in its vale." :
                                 "Its home in the vale: " + Mathf.Clamp(w.PartsSet, 0, Mathf.Max(1, w.Parts))
                                     + " of " + Mathf.Max(1, w.Parts) + " parts built.";
            // The fraction is computed only when Parts is positive, so there is no division by
            // zero.
            _wFrac = w != null && w.Has && w.Parts > 0 ? Mathf.Clamp01((float)w.PartsSet / w.Parts) : 0f;
        }

        /// <summary>
        /// Places the three nodes across the card at 18%, 50% and 82% of the width. The middle node
        /// is 6% of the height lower.
        /// </summary>
        static Vector2 HomeNode(float W, float H, int i)
        {
            float y = H * 0.42f;
            if (i == 1) return new Vector2(W * 0.50f, y + H * 0.06f);
            return i == 0 ? new Vector2(W * 0.18f, y) : new Vector2(W * 0.82f, y);
        }

        void HomeDraw(float W, float H, float T)
        {
            Canvas2D cv = _cv;
            // The node radius is at most 10% of the width and 20% of the height. HomeLabels
            // repeats this.
            float r = Mathf.Min(W * 0.10f, H * 0.20f);
            for (int l = 0; l < 2; l++)
            {
                // The links run 0→1 and 1→2. Each is shortened by r horizontally so it starts and
                // ends at a circle's side.
                Vector2 a = HomeNode(W, H, l == 0 ? 0 : 1), b = HomeNode(W, H, l == 0 ? 1 : 2);
                cv.Line(a.x + r, a.y, b.x - r, b.y, Al(LINE, 0.35f), 1.1f);
                // A dot travels along each link.
                float e = Frac(T * 0.12f + l * 0.5f);
                Vector2 d = Vector2.Lerp(new Vector2(a.x + r, a.y), new Vector2(b.x - r, b.y), e);
                // Alpha follows sin(eπ), so each dot fades in and out at the ends. The second link
                // runs half a cycle behind the first, and each trip takes about 8.3 s.
                cv.FillCircle(d.x, d.y, 1.6f, Al(TEAL, 0.5f * Mathf.Sin(e * Mathf.PI)));
            }
            Vector2 am = HomeNode(W, H, 0), bm = HomeNode(W, H, 2);
            // A short stem hangs below each end node.
            cv.Line(am.x, am.y + r, am.x, am.y + r + 10f, Al(LINE, 0.25f), 0.8f);
            cv.Line(bm.x, bm.y + r, bm.x, bm.y + r + 10f, Al(LINE, 0.25f), 0.8f);

            for (int i = 0; i < 3; i++)
            {
                Vector2 n = HomeNode(W, H, i);
                // Only the node matching _wAt is highlighted.
                bool on = i == _wAt;
                cv.FillCircle(n.x, n.y, r, Canvas2D.Rgba(14f, 34f, 62f, 0.9f));
                cv.StrokeCircle(n.x, n.y, r, Al(on ? GOLD : TEAL, on ? 0.95f : 0.35f), on ? 1.6f : 1f);
                // Three small symbols, drawn: a phone, a vale, the home vale.
                if (i == 0)                        // phone
                {
                    cv.StrokeRoundRect(n.x - r * 0.32f, n.y - r * 0.52f, r * 0.64f, r * 1.04f, 3f, Al(TEAL, 0.6f), 1f);
                }
                else if (i == 1)                   // vale: ground, with the home built so far on it
                {
                    cv.FillEllipse(n.x, n.y + r * 0.25f, r * 0.62f, r * 0.24f, Al(Canvas2D.Hsla(140f, 50f, 40f, 1f), 0.6f));
                    // The built block is at least 30% wide, so a started home stays visible even
                    // with few parts.
                    if (_wHas) cv.FillRect(n.x - r * 0.20f, n.y - r * 0.05f,
                                           r * 0.40f * Mathf.Max(0.3f, _wFrac), r * 0.25f, Al(GOLD, 0.8f));
                }
                else                               // home vale
                {
                    cv.FillEllipse(n.x, n.y + r * 0.25f, r * 0.62f, r * 0.24f, Al(Canvas2D.Hsla(205f, 50f, 45f, 1f), 0.6f));
                    cv.StrokeRoundRect(n.x - r * 0.25f, n.y - r * 0.35f, r * 0.50f, r * 0.45f, 2f, Al(TEAL, 0.6f), 1f);
                }

                if (on)
                {
                    cv.SetBlend(Canvas2D.Blend.Lighter);
                    // A ring expands from 1.1r to 1.7r while fading out, once about every 1.7 s.
                    float e = Frac(T * 0.6f);
                    cv.StrokeCircle(n.x, n.y, r * (1.1f + 0.6f * e), Al(GOLD, 0.6f * (1f - e)), 1.4f);
                    cv.RadialFill(n.x, n.y - r * 0.2f, r * 0.5f, Al(GOLD, 0.45f + 0.2f * Mathf.Sin(T * 2.5f)), Al(GOLD, 0f));
                    cv.SetBlend(Canvas2D.Blend.Over);
                    cv.FillCircle(n.x, n.y - r * 0.2f, 3.2f, GOLD);
                }
            }
        }

        void HomeLabels(Rect local, float s)
        {
            // This must match the radius in HomeDraw so the captions sit just below each circle.
            float r = Mathf.Min(_W * 0.10f, _H * 0.20f);
            for (int i = 0; i < 3; i++)
            {
                Vector2 n = HomeNode(_W, _H, i);
                // Captions are 32% of the width wide and centred under each node. The current node
                // is bold and gold.
                Lab(local, s, n.x, n.y + r + 16f, _W * 0.32f, HOME_NODE[i], i == _wAt ? _lbc : _lc, i == _wAt ? GOLD : MUTED);
            }
            Lab(local, s, _W / 2f, 14f, _W - 24f, _wWord, _lbc, INK);
            Lab(local, s, _W / 2f, _H - 12f, _W - 24f, _wHome, _lc, MUTED);
        }

        // ------------------------------------------------------------------ GENOME

        void GenBuild(Dossier d)
        {
            _gFlag.Clear(); _gChrom.Clear();
            _gGenes = 0; _gDiffer = 0; _gNone = null;
            // With no paired genome, only a message is shown, and GenLabels returns after drawing
            // it.
            DiploidGenome dip = d.Sim?.Diploid;
            if (dip == null) { _gNone = "No paired copies were saved for this buddy's genes."; _gCount = ""; return; }

            var other = new Dictionary<ulong, Allele>();
            // Both homologs are indexed over chromosomes 0..19, so each must hold at least 20
            // chromosomes.
            for (int c = 0; c < 20; c++)
            {
                Chromosome a = dip.Homologs[0][c], b = dip.Homologs[1][c];
                // Counts every entry of both copies, including null ones.
                int ga = a?.Genes.Count ?? 0, gb = b?.Genes.Count ?? 0;
                _gGenes += ga + gb;
                other.Clear();
                // Indexes copy b by locus. If a locus repeats, the later allele wins.
                if (b != null) foreach (Allele x in b.Genes) if (x != null) other[x.Locus] = x;

                // The union of the loci on this chromosome, in order of first appearance.
                // Differences are counted over all of it; at most GEN_CAP of it is drawn.
                var union = new List<ulong>(ga + gb);
                var seen = new HashSet<ulong>();
                if (a != null) foreach (Allele x in a.Genes) if (x != null && seen.Add(x.Locus)) union.Add(x.Locus);
                if (b != null) foreach (Allele x in b.Genes) if (x != null && seen.Add(x.Locus)) union.Add(x.Locus);

                var fromA = new Dictionary<ulong, Allele>();
                // fromA indexes copy a by locus. If a locus repeats, the later allele wins.
                if (a != null) foreach (Allele x in a.Genes) if (x != null) fromA[x.Locus] = x;
                int k = union.Count;
                // A chromosome with no loci adds no flags and no seam.
                if (k == 0) continue;
                int n = Mathf.Min(GEN_CAP, k);

                // Differences over all of it.
                for (int i = 0; i < k; i++)
                {
                    fromA.TryGetValue(union[i], out Allele fa);
                    other.TryGetValue(union[i], out Allele fb);
                    // A locus counts as different when either copy lacks it or their signatures
                    // differ.
                    if (fa == null || fb == null || Sig(fa) != Sig(fb)) _gDiffer++;
                }

                for (int i = 0; i < n; i++)
                {
                    // With more than GEN_CAP loci, evenly spaced ones are sampled. For k=30 the
                    // indices are 0, 2, 4, 6, 8, 10, 12, 15, 17, 19, 21, 23, 25 and 27.
                    int at = (n == k) ? i : Mathf.FloorToInt((float)(i * k) / n);
                    fromA.TryGetValue(union[at], out Allele ga2);
                    other.TryGetValue(union[at], out Allele gb2);
                    //   bit 0-1   that copy has a gene there    bit 2-3   that copy is silenced there
                    //   bit 4     the two differ                bit 5     first gene of its chromosome
                    byte f = 0;
                    if (ga2 != null) f |= 1;
                    if (gb2 != null) f |= 2;
                    if (ga2 != null && ga2.Silent) f |= 4;
                    if (gb2 != null && gb2.Silent) f |= 8;
                    if (ga2 == null || gb2 == null || Sig(ga2) != Sig(gb2)) f |= 16;
                    // Bit 5 marks the chromosome's first drawn gene. GenDraw puts a seam line
                    // there and GenLabels puts the number there.
                    if (i == 0) f |= 32;
                    // Stored 1-based, 1..20, to index _chromNo directly.
                    _gFlag.Add(f); _gChrom.Add((byte)(c + 1));
                }
            }
            // "N0" adds thousands separators, for example 1,234.
            _gCount = _gGenes.ToString("N0", CultureInfo.InvariantCulture) + " gene copies  -  "
                      + _gDiffer + " places where its two copies differ";
            if (_chromNo == null)
            {
                // Built once and shared by all instances.
                _chromNo = new string[20 + 1];
                for (int i = 0; i <= 20; i++)
                    _chromNo[i] = i.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Folds an allele's gene fields and its silent flag into one long, so two alleles can be
        /// compared by value. The silent flag is the lowest bit, and a null gene gives just 0 or 1.
        /// </summary>
        static long Sig(Allele a)
        {
            Gene g = a.Gene;
            return g == null ? (a.Silent ? 1L : 0L)
                 : (((long)g.Type * 1000003L + g.Value * 7919L + g.Rate * 131L + g.Gain * 31L + g.Threshold * 17L + g.Chem * 7L + g.HalfLife) * 2L
                       + (a.Silent ? 1L : 0L));
        }

        // The pitch between genes follows the card's width, kept between 9 and 16.
        float GenSpacing(float W) { return Mathf.Max(9f, Mathf.Min(16f, W / 34f)); }

        /// <summary>
        /// Draws the sampled genes as a twisting double strand that scrolls sideways. Rungs come
        /// first, then the two copies' gene dots on top.
        /// </summary>
        void GenDraw(float W, float H, float T)
        {
            Canvas2D cv = _cv;
            int n = _gFlag.Count;
            if (n == 0) return;
            // The strand swings up to 22% of the height, and never more than 34 units.
            float mid = H * 0.5f, amp = Mathf.Min(H * 0.22f, 34f);
            float sp = GenSpacing(W);
            // visible is how many gene columns fit between the 12-unit margins.
            float visible = (W - 24f) / sp;
            // The strand scrolls only when there are more genes than fit. It moves 1.6 genes per
            // second and wraps at n.
            float scroll = n > visible ? (T * 1.6f) % n : 0f;
            int start = Mathf.FloorToInt(scroll);
            float frac = scroll - start;
            // Two extra columns cover the partly visible columns at each edge.
            int cols = Mathf.Min(n, Mathf.CeilToInt(visible) + 2);
            for (int layer = 0; layer < 2; layer++)
                for (int i = 0; i < cols; i++)
                {
                    // Indices wrap, so the strand loops seamlessly.
                    int k = (start + i) % n;
                    // For example, with sp 10 and frac 0.3, column 0 sits at x 9 and column 1 at x
                    // 19.
                    float x = 12f + (i - frac) * sp;
                    if (x < 6f || x > W - 6f) continue;
                    byte f = _gFlag[k];
                    // The phase varies with x and time, so the two strands cross like a helix. ya
                    // and yb are mirror images about mid.
                    float ph = x * 0.055f + T * 1.1f;
                    float sn = Mathf.Sin(ph), cs = Mathf.Cos(ph);
                    float ya = mid - amp * sn, yb = mid + amp * sn;

                    bool dif = (f & 16) != 0;
                    // Layer 0 draws rungs and seams for every column before layer 1 draws any
                    // dots, so dots always sit on top.
                    if (layer == 0)
                    {
                        cv.Line(x, ya, x, yb, dif ? Al(GOLD, 0.3f + 0.25f * (0.5f + 0.5f * Mathf.Sin(T * 3f + k))) : Al(TEAL, 0.14f), dif ? 1.4f : 0.9f);
                        if ((f & 32) != 0) cv.Line(x - sp * 0.5f, mid - amp - 10f, x - sp * 0.5f, mid + amp + 10f, Al(LINE, 0.35f), 0.8f);
                        continue;
                    }
                    for (int pair = 0; pair < 2; pair++)
                    {
                        // Bit 0 is copy a and bit 1 is copy b. A copy without that locus leaves a
                        // gap.
                        bool parted = (f & (pair == 0 ? 1 : 2)) != 0;
                        if (!parted) continue;
                        bool silenced = (f & (pair == 0 ? 4 : 8)) != 0;
                        float y = pair == 0 ? ya : yb;
                        // faceSide runs from 0.2 to 1.0, opposite for the two strands, so one dot
                        // grows while the other shrinks.
                        float faceSide = 0.6f + 0.4f * (pair == 0 ? cs : -cs);   // widen on the close face
                        // Differing loci are gold. Otherwise copy a is pink and copy b is blue,
                        // matching the captions in GenLabels.
                        Color c = dif ? GOLD : (pair == 0 ? Canvas2D.Hsla(330f, 80f, 72f, 1f) : Canvas2D.Hsla(205f, 85f, 68f, 1f));
                        float rad = 2.1f + 1.1f * faceSide;
                        if (silenced)
                        {
                            // A hollow gene is a silenced one.
                            cv.StrokeCircle(x, y, rad, Al(c, 0.45f * faceSide + 0.2f), 1f);
                        }
                        else
                        {
                            if (dif)
                            {
                                cv.SetBlend(Canvas2D.Blend.Lighter);
                                cv.RadialFill(x, y, rad * 3f, Al(c, 0.30f), Al(c, 0f));
                                cv.SetBlend(Canvas2D.Blend.Over);
                            }
                            cv.FillCircle(x, y, rad, Al(c, 0.5f + 0.5f * faceSide));
                        }
                    }
                }
        }

        void GenLabels(Rect local, float s)
        {
            // When there is no genome data, only the message is drawn.
            if (_gNone != null) { Lab(local, s, _W / 2f, _H / 2f, _W - 20f, _gNone, _lc, MUTED); return; }
            Lab(local, s, 12f, 12f, _W * 0.60f, "MOTHER'S COPY", _lb, Canvas2D.Hsla(330f, 80f, 76f, 1f));
            Lab(local, s, 12f, _H - 26f, _W * 0.60f, "FATHER'S COPY", _lb, Canvas2D.Hsla(205f, 85f, 74f, 1f));
            Lab(local, s, _W - 12f, 12f, _W * 0.50f, "gold = the copies differ", _lr, GOLD);
            Lab(local, s, 12f, _H - 11f, _W - 24f, _gCount, _l, MUTED);
            int n = _gFlag.Count; if (n == 0) return;
            // The same pitch and scroll as GenDraw.
            float sp = GenSpacing(_W);
            float visible = (_W - 24f) / sp;
            // Uses Time.unscaledTime, like the t that Tick passes to GenDraw, and 0 once dead.
            // This keeps the numbers on the same seams as the drawing.
            float scroll = n > visible ? ((_alive ? Time.unscaledTime : 0f) * 1.6f) % n : 0f;
            int start = Mathf.FloorToInt(scroll);
            float frac = scroll - start;
            int cols = Mathf.Min(n, Mathf.CeilToInt(visible) + 2);
            // Truncated to whole units. This is only used to lift the numbers above the strand.
            int amp = (int)Mathf.Min(_H * 0.22f, 34f);
            for (int i = 0; i < cols; i++)
            {
                int k = (start + i) % n;
                // Only seam columns get a number.
                if ((_gFlag[k] & 32) == 0) continue;          // first gene of a chromosome
                // The seam line is half a column left of its gene.
                float x = 12f + (i - frac) * sp - sp * 0.5f;  // at its dash
                // Numbers too close to either edge are dropped.
                if (x < 8f || x > _W - 16f) continue;
                // The chromosome's number, above its seam.
                Lab(local, s, x + 3f, _H * 0.5f - amp - 14f, 30f, _chromNo[_gChrom[k]], _l, DIM);
            }
        }

        // ------------------------------------------------------------------ shared

        public static float Aspect(string page)
        {
            // Returns a fixed ratio for each page key. HOME and any unknown key share 0.62.
            switch (page)
            {
            case WAR:     return 0.78f;
            case GENOME:  return 0.56f;
            case HISTORY: return 0.50f;
            case ORIGIN:  return 0.52f;
            default:      return 0.62f;
        }
        }

        // Frees the cached drawing.
        public void Release() { _cv.Release(); }

        // Redraws the cached drawing for the page last asked for, a few times a second,
        // while that page is on screen.
        public void Tick(float dt, Dossier d)
        {
            // Does nothing unless a page was requested, Draw ran within the last three frames, and
            // the rect is at least 8 px in both directions.
            if (d == null || _want == null || Time.frameCount - _shown > 3 || _px.width < 8f || _px.height < 8f) return;
            try
            {
                // Rebuilds only when the dossier instance or the page changes. A changed dossier
                // that is the same instance keeps its old data.
                if (!ReferenceEquals(d, _bd) || _bp != _want)
                {
                    _bd = d;
                    _bp = _want;
                    // A dossier without a Sim counts as alive.
                    _alive = d.Sim == null || d.Sim.Alive;
                    Build(d, _want);
                    // Fresh data forces an immediate repaint.
                    _drawT = 99f;
                }
                _drawT += dt;
                // Throttles repaints to about 20 per second.
                if (_drawT < 0.05f) return;
                _drawT = 0f;
                // If Begin fails, nothing is drawn and _drawn keeps its old value, so labels stay
                // hidden for a new page.
                if (!_cv.Begin(_W, _H, Mathf.RoundToInt(_px.width), Mathf.RoundToInt(_px.height), Canvas2D.Rgba(12f, 32f, 56f, 1f))) return;
                try
                {
                    Back(_W, _H);
                    // Time 0 freezes every animation of an ended life.
                    float t = _alive ? Time.unscaledTime : 0f;
                    switch (_want)
                    {
                    case WAR:     WarDraw(_W, _H, t); break;
                    case GENOME:  GenDraw(_W, _H, t); break;
                    case HISTORY: HistDraw(_W, _H, t); break;
                    case ORIGIN:  OrigDraw(_W, _H, t); break;
                    default:      HomeDraw(_W, _H, t); break;
                    }
                    // A life that has ended stands still, dimmed.
                    if (!_alive)
                    {
                        _cv.SetBlend(Canvas2D.Blend.Over);
                        _cv.FillRect(0f, 0f, _W, _H, Canvas2D.Rgba(8f, 16f, 26f, 0.42f));
                    }
                }
                finally
                {
                    // Runs even when a page's drawing throws, so the blend is reset and End is
                    // always paired with Begin.
                    _cv.SetBlend(Canvas2D.Blend.Over);
                    _cv.End();
                }
                // Marked only after a successful repaint. Draw checks it before presenting.
                _drawn = _want;
            }
            catch (Exception e)
            {
                // Clearing _want makes Tick return until the next Draw requests a page again.
                _want = null;
                Debug.LogError("[CARD] page instrument " + _bp + ": " + e);
            }
        }

        /// <summary>
        /// Dispatches to the page's Build. An unknown page builds HOME, matching the default
        /// branches elsewhere.
        /// </summary>
        void Build(Dossier d, string page)
        {
            switch (page)
            {
            case WAR:     WarBuild(d); break;
            case GENOME:  GenBuild(d); break;
            case HISTORY: HistBuild(d); break;
            case ORIGIN:  OrigBuild(d); break;
            default:      HomeBuild(d); break;
            }
        }

        void Styles()
        {
            // The styles are rebuilt only when UIKit.Small becomes a different instance.
            if (_l != null && _lFor == UIKit.Small) return;
            _lFor = UIKit.Small;
            _l  = new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip, richText = false, fontSize = UIKit.Fs(10.5f) };
            // Centred labels overflow their box instead of clipping.
            _lc = new GUIStyle(_l){ alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow };
            _lr = new GUIStyle(_l){ alignment = TextAnchor.MiddleRight };
            _lb = new GUIStyle(_l){ fontStyle = FontStyle.Bold };
            _lbc= new GUIStyle(_lc){ fontStyle = FontStyle.Bold };
        }

        /// <summary>
        /// Draws one line of text. x and y are in layout units and are scaled by s. x is the left
        /// edge, centre or right edge according to the style's alignment, and y is the centre of a
        /// 14-unit row. For example, a centred label with x 100, w 40 and s 2 starts at local.x +
        /// 160 and is 80 wide.
        /// </summary>
        static void Lab(Rect local, float s, float x, float y, float w, string t, GUIStyle st, Color c)
        {
            // Empty text draws nothing, so blank page strings simply vanish.
            if (string.IsNullOrEmpty(t)) return;
            float h = 14f * s;
            // Sets the colour on the shared style for this call. Every call sets its own colour.
            st.normal.textColor = c;
            float lx = st.alignment == TextAnchor.MiddleCenter ? x - w / 2f :
                       st.alignment == TextAnchor.MiddleRight  ? x - w : x;
            UIKit.Label(new Rect(local.x + lx * s, local.y + y * s - h / 2f, w * s, h), t, st);
        }

        public void Draw(string page, Rect local, Rect clip)
        {
            // Only acts on Repaint events, so layout and input events change nothing.
            if (Event.current.type != EventType.Repaint) return;
            float u = UIKit.Scale;
            // A new page, or a size change of more than half a pixel, forces the next Tick to
            // repaint.
            if (page != _want || Mathf.Abs(local.width - _px.width) > 0.5f || Mathf.Abs(local.height - _px.height) > 0.5f) _drawT = 99f;
            _want = page;
            _px = local;
            _W = local.width / u;
            _H = local.height / u;
            // Records this frame so Tick knows the page is still on screen.
            _shown = Time.frameCount;

            // Labels only go over a drawing made for this page and this dossier.
            if (_drawn != page || !ReferenceEquals(_bd, _bdShown(page))) return;
            // The cached drawing is presented first, so the labels land on top of it.
            _cv.Present(local, clip, 1f);
            // Styles must exist before any Labels call uses them.
            Styles();
            switch (page)
            {
            case WAR:     WarLabels(local, u); break;
            case GENOME:  GenLabels(local, u); break;
            case HISTORY: HistLabels(local, u); break;
            case ORIGIN:  OrigLabels(local, u); break;
            default:      HomeLabels(local, u); break;
            }
        }

        /// <summary>
        /// Returns the built dossier only when it was built for this page, so Draw's check also
        /// fails while data for another page is loaded.
        /// </summary>
        Dossier _bdShown(string page) => _bp == page ? _bd : null;

        /// <summary>
        /// Fills the card with a radial gradient, a 24-unit faint grid and corner brackets before
        /// each page is drawn.
        /// </summary>
        void Back(float W, float H)
        {
            Canvas2D cv = _cv;
            cv.SetBlend(Canvas2D.Blend.Over);
            cv.RadialFillEllipse(W * 0.5f, H * 0.45f, W * 0.8f, H * 0.95f, Canvas2D.Rgba(16f, 42f, 74f, 1f), Canvas2D.Rgba(10f, 26f, 46f, 1f));
            Color grid = Canvas2D.Rgba(120f, 200f, 255f, 0.045f);
            // Grid lines start at 24 and stop before the edge, so none runs along the border.
            for (float x = 24f; x < W; x += 24f) cv.Line(x, 0f, x, H, grid, 0.8f);
            for (float y = 24f; y < H; y += 24f) cv.Line(0f, y, W, y, grid, 0.8f);
            cv.Brackets(5f, 12f, Canvas2D.Rgba(127f, 227f, 208f, 0.42f), 1.2f);
        }

        /// <summary>
        /// Returns the colour with its alpha replaced and clamped to 0..1. Animated alphas may go
        /// out of range.
        /// </summary>
        static Color Al(Color c, float a) { return new Color(c.r, c.g, c.b, Mathf.Clamp01(a)); }
        /// <summary>
        /// Returns the fractional part, which is always in [0, 1) for finite values, even for
        /// negative input. For example, -0.25 gives 0.75.
        /// </summary>
        static float Frac(float v) { return v - Mathf.Floor(v); }
    }
}

/*
 * Paints a metabolism chamber from the report's M36 rate data and the sim's chemical levels, and
 * turns the same data into bar rows and one-line sentences. Draw and each static helper read
 * ba.M36 on their own, and the instance keeps no fields, so nothing is shared between calls.
 * Enzyme factors are found by exact name, "respiration" and "reserve release". Draw paints with
 * Over blending, switches to Lighter for the molecules, then restores Over.
 */
using System;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.UI;
using UnityEngine;

namespace Buddies.Cards.Consoles
{
    /// <summary>The <c>energy-map</c> frame: metabolic regulation.</summary>
    /// <remarks>
    /// <para>Bag + accent + title + subtitle + the chamber painting + the two
    /// bar columns + the enzymes card + the notes. Every number comes from the
    /// stores the organism opened for itself; nothing here is a guess.</para>
    /// </remarks>
    public sealed class EnergyMap
    {
        public const float W = 480f;
        public const float H = 170f;

        public const string TITLE = "ENERGY · metabolic regulation";

        public const string KSUB =
            "Every reaction in buddy’s metabolism belongs to an ENZYME, and its " +
            "chemicals regulate those enzymes one at a time. Full energy tells " +
            "respiration to ease off; plenty of sugar tells the body to store; " +
            "and the reserve is only released when sugar AND energy are both " +
            "short — two separate signals resolving on one reaction, which is " +
            "the thing a single dial can never say. Age slows it all down a " +
            "little, an infection speeds it up, and sleep genuinely costs less " +
            "than being awake. 1.00 means unregulated; below that the reaction " +
            "is being held back, above it, pushed.";

        public const string KSUB_BOLD = "1.00 means unregulated";

        public const string SEP_ORGAN  = "the organ clock";
        public const string LABEL_ORG  = "metabolism, right now";
        public const string LABEL_GLOBAL = "the old global dial";

        /// <summary>
        /// Pairs ordered slow, hot, steady, each awake then asleep, to match the index si * 2 +
        /// (asleep ? 1 : 0) in Draw.
        /// </summary>
        static readonly string[] STATUS =
        {
            "burning slow · awake", "burning slow · asleep",
            "burning hot · awake",  "burning hot · asleep",
            "steady burn · awake",  "steady burn · asleep",
        };

        /// <summary>
        /// Paint the chamber: the glucose and ATP tanks, the gauge on the
        /// membrane and the molecules flowing from one tank to the other.
        /// </summary>
        public void Draw(Canvas2D c, Sim sim, BrainActivityReport ba, float T)
        {
            if (c == null) return;
            c.Alpha = 1f;
            c.SetBlend(Canvas2D.Blend.Over);
            c.FillRect(0, 0, W, H, NorvanorCss.LiveCanvas);
            RateReport m = ba != null ? ba.M36 : null;

            if (m == null)
            {
                ConsoleKit.Dim(c, W, H, "metabolism quiet");
                return;
            }

            // The tank centres sit symmetrically on the 480-wide canvas (57.6 and 480 − 57.6). y
            // is the tanks' bottom edge, and each tank rises bh above it.
            float y = 105.4f, gX = 57.6f, aX = 422.4f;
            const float bw = 48f, bh = 71.4f;
            float[] chem = sim != null ? sim.Chem : null;
            // Levels are divided by 255, so a chemical at 255 fills its tank and one at 127.5
            // fills half of it.
            float gl = ConsoleKit.Ch(chem, 1) / 255f;
            float at = ConsoleKit.Ch(chem, 2) / 255f;

            // Both factors default to 1, the unregulated value, when the enzyme is not listed. If
            // a name appears twice, the last match wins.
            double respF = 1, storeF = 1;
            var E = m.Enz;
            for (int i = 0; E != null && i < E.Count; i++)
            {
                if (E[i].Name == "respiration") respF = E[i].M;
                if (E[i].Name == "reserve release") storeF = E[i].M;
            }
            // An organ clock of 0 or NaN is read as 1, so the molecule speed and count below never
            // collapse to zero.
            double org = m.Organ != 0 && !double.IsNaN(m.Organ) ? m.Organ : 1;
            bool awake = m.Awake;
            // Sleep halves the pace, which is then scaled by the organ clock. For example, asleep
            // with an organ clock of 1.2 gives 0.6.
            float base_ = (float)((awake ? 1.0 : 0.5) * org);

            ConsoleKit.StrokeRRect(c, gX - bw / 2f, y - bh, bw, bh, 4f,
                Canvas2D.Rgba(120, 200, 255, 0.30f), 1.2f);
            // The fill is inset 1.5 px, and Max(0, …) keeps the height from going negative when
            // the tank is nearly empty.
            float gp = bh * gl;
            c.FillRoundRect(gX - bw / 2f + 1.5f, y - gp, bw - 3f,
                Mathf.Max(0f, gp - 1.5f), 3f, Canvas2D.Hsla(38, 90, 60, 0.6f));

            ConsoleKit.StrokeRRect(c, aX - bw / 2f, y - bh, bw, bh, 4f,
                Canvas2D.Rgba(120, 255, 180, 0.30f), 1.2f);
            float ap = bh * at;
            c.FillRoundRect(aX - bw / 2f + 1.5f, y - ap, bw - 3f,
                Mathf.Max(0f, ap - 1.5f), 3f, Canvas2D.Hsla(150, 90, 58, 0.6f));

            // The chamber: glucose → ATP across the membrane, in the middle.
            float memY = y - bh * 0.5f;
            // This is the horizontal centre of the canvas (W / 2), where the gauge sits on the
            // membrane.
            float chL = 240f;
            c.Line(gX + bw / 2f, memY, aX - bw / 2f, memY,
                Canvas2D.Rgba(150, 200, 240, 0.25f), 6f);

            // The gauge on the membrane: respiration crossing the middle, a
            // tick above or below by how far the enzyme has been eased.
            double span = m.Max - m.Min;
            // A zero or NaN range falls back to 1 so the division below stays finite.
            if (span == 0 || double.IsNaN(span)) span = 1;
            float mf = ConsoleKit.Clamp01((float)((respF - m.Min) / span));
            // At mf = 1, drag is 0 and each tick runs 12 px, from ±14 to ±2. At mf = 0.5 it runs
            // from ±14 to ±8. At the minimum it shrinks to nothing.
            float drag = (1f - mf) * 12f;
            // The gauge turns orange (hue 18) once respiration exceeds 1.02; otherwise it is hue
            // 190.
            Color rg = Canvas2D.Hsla(respF > 1.02 ? 18 : 190, 85, 62, 0.8f);
            c.Line(chL, memY - 14f, chL, memY - drag - 2f, rg, 2f);
            c.Line(chL, memY + 14f, chL, memY + drag + 2f, rg, 2f);

            c.SetBlend(Canvas2D.Blend.Lighter);
            // The count is the rounded 6 × base_, with a floor of 3. Awake at organ 1 gives 6
            // molecules; asleep gives 3.
            int n = Mathf.Max(3, (int)ConsoleKit.JsRound(6f * base_));
            float x0 = gX + bw / 2f, x1 = aX - bw / 2f;
            for (int i = 0; i < n; i++)
            {
                // Each molecule's phase is staggered by i / n and advances at 0.4 × base_ per unit
                // of T. The % 1 wraps it back to the glucose side, and its hue shifts from 38 to
                // 148 as it crosses.
                float f = (T * 0.4f * base_ + (float)i / n) % 1f;
                float x = x0 + (x1 - x0) * f;
                c.FillCircle(x, memY, 2.2f,
                    Canvas2D.Hsla(ConsoleKit.JsRound(38 + f * 110), 90, 66, 0.8f));
            }
            c.SetBlend(Canvas2D.Blend.Over);

            // The reserve, and a bar under the whole thing.
            if (storeF > 1.02)
            {
                // The alpha pulses between 0 and 0.6 at sin(4T), but only while the reserve is
                // being released above 1.02.
                Color sg = Canvas2D.Hsla(28, 90, 60, ConsoleKit.Q3(0.3f + 0.3f * Mathf.Sin(T * 4f)));
                ConsoleKit.GlyphText(c, "reserve", false, true, gX, y - bh - 6f, 10f, sg, sg, false);
            }

            Color lb = Canvas2D.Rgba(180, 215, 245, 0.85f);
            ConsoleKit.TextAlpha(c, "glucose", gX, y + 14f, 11f, lb, true);
            ConsoleKit.TextAlpha(c, "ATP", aX, y + 14f, 11f, lb, true);
            // The status index is 0 (slow) below 0.85, 1 (hot) above 1.02, and 2 (steady) between
            // them. For example, respF 1.1 while asleep gives index 3, "burning hot · asleep".
            int si = respF < 0.85 ? 0 : (respF > 1.02 ? 1 : 2);
            Color sc = si == 1 ? Canvas2D.Rgba(255, 170, 110, 0.9f)
                : (si == 0 ? Canvas2D.Rgba(120, 200, 255, 0.85f)
                : Canvas2D.Rgba(160, 200, 240, 0.8f));
            ConsoleKit.TextAlpha(c, STATUS[si * 2 + (awake ? 0 : 1)], 8f, 14f, 11f, sc, false);
        }

        // ----- The bar graph -----

        /// <summary>One row of the min/max bar; -1 low, 1 high.</summary>
        public struct EnzBar
        {
            public string Name;
            public string Value;
            /// <summary>
            /// Frac is the enzyme's position between Min and Max, clamped to 0..1. Pct is the same
            /// position rounded to 0..100.
            /// </summary>
            public float Frac;
            public int Pct;
            /// <summary>
            /// The dead band for Dir is 0.97 to 1.03, which reads as 0.
            /// </summary>
            public int Dir;
        }

        /// <summary>Fill the graph; returns the number of rows used.</summary>
        public static int EnzBars(BrainActivityReport ba, EnzBar[] rows)
        {
            RateReport m = ba != null ? ba.M36 : null;
            // Returns 0 when the report, its enzyme list or the caller's row array is missing.
            if (m == null || m.Enz == null || rows == null) return 0;

            int n = 0;
            // At most rows.Length enzymes are written, and any beyond that are dropped.
            for (int i = 0; i < m.Enz.Count && n < rows.Length; i++)
            {
                EnzRow e = m.Enz[i];
                // For example, with Min 0.5, Max 1.5 and M 1.2, p is 70: Frac 0.7, Pct 70, Value
                // "1.20", Dir 1. When Max equals Min, p is infinite or NaN. Infinity clamps, and
                // NaN becomes 0 below.
                double p = (e.M - m.Min) / (m.Max - m.Min) * 100;
                double q = Math.Max(0, Math.Min(100, p));
                q = double.IsNaN(q) ? 0 : JsNum.MathRound(q);
                rows[n++] = new EnzBar
                {
                    Name = e.Name,
                    Frac = double.IsNaN(p) ? 0f : (float)Math.Max(0, Math.Min(1, p / 100.0)),
                    Pct = (int)q,
                    Value = JsNum.ToFixed(JsNum.MathRound(e.M * 100) / 100, 2),
                    Dir = e.M < 0.97 ? -1 : (e.M > 1.03 ? 1 : 0),
                };
            }
            // Rows past n keep whatever an earlier call left in them, so only the first n are
            // current.
            return n;
        }

        /// <summary>The one empty sentence, or null when there is something to show.</summary>
        public static string EnzEmpty(BrainActivityReport ba)
        {
            RateReport m = ba != null ? ba.M36 : null;
            if (m == null) return null;
            // Any present report yields one of these two sentences, chosen by Open.
            return m.Open
                ? "nothing is regulating anything yet."
                : "its regulation has not switched on yet — a newborn body runs its chemistry flat out, and learns to throttle it as it grows.";
        }

        /// <summary>The organ clock, one line of fact.</summary>
        public static string OrganLine(BrainActivityReport ba)
        {
            RateReport m = ba != null ? ba.M36 : null;
            if (m == null) return null;
            // Rounded to two places. For example, an organ clock of 0.876 reads "0.88×  ·  awake".
            return JsNum.ToFixed(JsNum.MathRound(m.Organ * 100) / 100, 2)
                + "×  ·  " + (m.Awake ? "awake" : "asleep");
        }

        /// <summary>The old per-brain dial — the one it replaced.</summary>
        public static string GlobalLine(BrainActivityReport ba)
        {
            RateReport m = ba != null ? ba.M36 : null;
            if (m == null) return null;
            return JsNum.ToFixed(JsNum.MathRound(m.Global * 100) / 100, 2)
                + "×  ·  " + (Math.Abs(m.Global - 1) < 1e-6
                    ? "never written, as it never has been" : "in use");
        }

        /// <summary>The plain-English sentence the openness buys, read off the live store.</summary>
        public static string NowLine(BrainActivityReport ba)
        {
            RateReport m = ba != null ? ba.M36 : null;
            if (m == null) return null;

            // Until the store opens, a fixed sentence is returned and the enzymes are not read.
            if (!m.Open)
            {
                return "Buddy is a classic life, still short of "
                    + Math.Round(30.0).ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                    + "% of its life. Its reactions all run at whatever rate its "
                    + "genes set, with nothing regulating them until then.";
            }

            // Nullable, so an enzyme that is absent adds no sentence at all. If a name repeats,
            // the last match wins.
            double? r = null, s = null;
            for (int i = 0; m.Enz != null && i < m.Enz.Count; i++)
            {
                if (m.Enz[i].Name == "respiration") r = m.Enz[i].M;
                if (m.Enz[i].Name == "reserve release") s = m.Enz[i].M;
            }

            var b = new System.Text.StringBuilder(256);
            if (r != null)
            {
                // Uses the same 0.85 and 1.02 cut-offs as Draw's status line, so the sentence
                // agrees with the painted label.
                b.Append(r < 0.85
                    ? "Buddy has energy to spare, so it is burning sugar more slowly than its genes alone would."
                    : r > 1.02
                        ? "Buddy is running hot — it is burning sugar faster than its genes alone would."
                        : "Buddy is burning sugar at about the rate its genes set.");
            }
            if (s != null)
            {
                // The reserve uses wider cut-offs, 0.70 and 1.10, than the 1.02 at which Draw
                // shows the reserve glow.
                b.Append(s < 0.70 ? " It is holding on to its reserve."
                    : s > 1.10 ? " It is drawing the reserve down."
                    : " Its reserve is roughly steady.");
            }
            // Always appended, so an open report with no enzymes still yields one sentence.
            b.Append(m.Awake
                ? " It is awake, and paying full price for it."
                : " It is asleep, and its body is costing it less.");
            return b.ToString();
        }
    }
}

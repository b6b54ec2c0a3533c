using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.UI;

namespace Buddies.Cards.Consoles
{
    /// <summary>The immune system, drawn as a surface around the body rather than as a bar
    /// chart: the body and its capacity, a mark for each strain that is present with a ring
    /// where antibody is banked against it, the reserve glowing in the middle while the blood
    /// is drawing on it, and what is breaking in.</summary>
    public sealed class ImmuneMap
    {
        /// <summary>
        /// Fixed panel size; the drawing below places its centre and text rows in these same units,
        /// so changing W or H also means moving those.
        /// </summary>
        public const float W = 480f, H = 180f;

        public const string TITLE = "IMMUNITY · defence & reserve";

        public const string KSUB =
            "A CLASSIC life (a species life has its own IMMUNE page): buddy can be ill, and it can starve. There is a RESERVE — sugar put by while it is eating well and drawn back out when it is not — and it gets hungry because that reserve is FALLING, not because its blood sugar is low, which is why it goes looking for food before anything is actually wrong. The world it lives in has bacteria in it: each strain wears a different marker, buddy is born with a smattering of matching antibodies, makes more of the ones it needs, and remembers. Making them costs immune capacity, which youth and calm build and stress and age take away — and it costs the reserve. Fighting an illness spends the very thing that lets you fight it, so there is a depth from which nothing comes back.";

        /// <summary>
        /// Rounds 30 and formats it invariantly once, so every "opens at" message reads "30"
        /// whatever the thread culture is.
        /// </summary>
        static readonly string OpenPct = ((int)Math.Round(30.0)).ToString(CultureInfo.InvariantCulture);

        public const string SEP_TITRE = "what it can fight, and what is fighting it";

        public struct Row
        {
            public string Label;
            public string Value;
            public bool Mono;
        }

        public struct TitreBar
        {
            public string Label;
            public string Value;
            public int Pct;
            public bool Here;
        }

        /// <summary>
        /// The cache keys start as NaN and MinValue so the first compare always differs and the
        /// line gets built. NaN never equals itself, but _resLine being null covers the first call
        /// anyway.
        /// </summary>
        double _resK = double.NaN, _capK = double.NaN;
        string _resLine;
        /// <summary>
        /// _loadK starts at -1, outside the buckets 0 to 3, so the first call always rebuilds the
        /// load line.
        /// </summary>
        int    _loadK = -1, _worstK = int.MinValue, _knownK = int.MinValue;

        string _loadLine;

        public void Draw(Canvas2D c, Sim sim, BrainActivityReport ba, float T)
        {
            if (c == null) return;
            c.Alpha = 1f;
            c.SetBlend(Canvas2D.Blend.Over);
            c.FillRect(0, 0, W, H, NorvanorCss.LiveCanvas);
            HealthReport m = ba != null ? ba.M31 : null;
            // With no health report there is nothing to draw past the background; the dimmed
            // message replaces the map.
            if (m == null) { ConsoleKit.Dim(c, W, H, "no body yet"); return; }
            // A report that is not open yet carries no meaningful reserve or strains, so the map
            // is skipped entirely.
            if (!m.Open) { ConsoleKit.Dim(c, W, H, "no germ reaches it before " + OpenPct + "% of its life"); return; }

            // Centre x is 240 * 0.84 = 201.6, pushed left of the panel's middle; the ring radius
            // is min(240, 90) * 0.66 = 59.4.
            const float cx = 240f * 0.84f, cy = 93.6f;
            float rR = Mathf.Min(240f, 90f) * 0.66f;
            // Report values run 0 to 255, and Nz is applied before the scale, so each lands near 0
            // to 1. Stress 51 gives 0.2.
            float stress = (float)(ConsoleKit.Nz(m.Stress) / 255.0);
            float cap    = (float)(ConsoleKit.Nz(m.Capacity) / 255.0);
            float res    = (float)(ConsoleKit.Nz(m.Reserve) / 255.0);
            int known = m.Known;
            // A faint red wash is drawn only above 5% stress; its alpha is at most 0.1 at full
            // stress.
            if (stress > 0.05f)
                c.FillRect(0, 0, W, H, Canvas2D.Hsla(2f, 80f, 50f, ConsoleKit.Q3(stress * 0.1f)));

            // its capacity and its centre
            ConsoleKit.Circle(c, cx, cy, rR, Canvas2D.Hsla(190f, 85f, 60f, ConsoleKit.Q3(0.2f + cap * 0.6f)),
                2f + cap * 4f);
            c.SetBlend(Canvas2D.Blend.Lighter);

            // pulses running round the capacity ring, more of them the more strains it knows
            int drip = Mathf.Min(28, known * 3 + 4);
            Color cdrip = Canvas2D.Hsla(190f, 90f, 68f, 0.7f);
            for (int i = 0; i < drip; i++)
            {
                // Each pulse is spaced 1/drip of a turn from the next and all advance 0.3 turns
                // per unit of T; drip is at least 4, so the division is safe.
                float a = ((T * 0.3f) + (float)i / drip) % 1f * (float)(Math.PI * 2.0);
                c.FillCircle(cx + Mathf.Cos(a) * rR, cy + Mathf.Sin(a) * rR, 1.8f, cdrip);
            }
            c.SetBlend(Canvas2D.Blend.Over);

            // the strains on their own angles: bright where the bank is up to them
            List<Titre> titre = m.Titre;
            Color cbank = Canvas2D.Hsla(2f, 85f, 60f, 0.85f);
            for (int t = 0; titre != null && t < titre.Count; t++)
            {
                Titre e = titre[t];
                // Strains with under 1 unit present get no mark, even if antibody is banked
                // against them.
                if (ConsoleKit.Nz(e.Ag) < 1.0) continue;
                float ag = Mathf.Min(1f, (float)(e.Ag / 255.0));
                float ab = Mathf.Min(1f, (float)(ConsoleKit.Nz(e.Ab) / 255.0));
                float a = t * 1.7f + T * 0.5f;
                // More of a strain sits nearer the centre: ag 1 puts it at 0.2 * rR, a trace sits
                // near 0.9 * rR.
                float here = rR * (0.2f + (1f - ag) * 0.7f);
                float x = cx + Mathf.Cos(a) * here, y = cy + Mathf.Sin(a) * here;
                c.FillCircle(x, y, 2.5f + ag * 3f, cbank);
                // a ring on the capacity edge for what it has banked against it
                if (ab > 0.05f)
                {
                    ConsoleKit.Circle(c, cx + Mathf.Cos(a) * rR, cy + Mathf.Sin(a) * rR, 4f + Mathf.Sin(T * 5f + t) * 2f,
                        Canvas2D.Hsla(150f, 90f, 65f, ConsoleKit.Q3(0.3f + ab * 0.5f)), 1.5f);
                }
            }

            // the reserve is the glow in the middle: the smaller it gets the more has been drawn out
            bool mob = ConsoleKit.Nz(m.Mobilising) > 0.01;
            float rCore = rR * 0.5f;
            // The +4 keeps a visible glow at zero reserve. At res 1 the radius becomes rCore + 4,
            // which exceeds rCore, so the else branch caps it.
            float innerR = rCore * res + 4f;
            Color amber = Canvas2D.Hsla(38f, 90f, 64f, ConsoleKit.Q3(0.4f + res * 0.5f));
            Color edge  = Canvas2D.Hsla(28f, 90f, 52f, 0f);
            if (innerR <= rCore)
            {
                // The outer colour is lerped by innerR / rCore so a small core fades only part
                // way, rather than jumping to the full edge colour.
                c.RadialFill(cx, cy, innerR, amber, Color.Lerp(amber, edge, innerR / rCore));
            }
            else
            {
                // a full reserve fills the whole soft middle, fading out to its edge
                c.RadialFill(cx, cy, rCore, amber, edge);
            }
            if (mob)
            {
                Color cdraw = Canvas2D.Hsla(28f, 90f, 60f, ConsoleKit.Q3(0.3f + 0.3f * Mathf.Sin(T * 4f)));
                ConsoleKit.GlyphText(c, "drawing", true, true, cx, cy + rR * 0.5f + 12f, 10f, cdraw, cdraw, false);
            }

            ConsoleKit.TextAlpha(c, ResLine(m), 8f, 14f, 11f, Canvas2D.Rgba(180f, 215f, 245f, 0.85f), false);
            // The colour threshold at 60 matches the bucket 1/2 split in LoadLine, so the line
            // turns red exactly when the text says ILL.
            ConsoleKit.TextAlpha(c, LoadLine(m, known), 8f, 171f, 11f,
                m.Load < 60 ? Canvas2D.Rgba(120f, 240f, 170f, 0.85f) : Canvas2D.Rgba(255f, 120f, 120f, 0.9f), false);
        }

        /// <summary>The top line: the reserve and the capacity, rounded.</summary>
        string ResLine(HealthReport m)
        {
            // the line is only rebuilt when the rounded figures change
            double reserve = JsNum.MathRound(m.Reserve), capacity = JsNum.MathRound(m.Capacity);
            // Comparing only the rounded values avoids building a new string every frame while the
            // raw figures drift by fractions.
            if (_resLine == null || reserve != _resK || capacity != _capK)
            {
                _resK = reserve; _capK = capacity;
                _resLine = "reserve " + ConsoleKit.Str(reserve) + " · capacity " + ConsoleKit.Str(capacity);
            }
            return _resLine;
        }

        string LoadLine(HealthReport m, int known)
        {
            // Load buckets are: under 1 not ill, under 60 carrying, under 140 ill, otherwise
            // gravely ill. These must stay in step with Rows and NowLine.
            int bucket = m.Load < 1.0 ? 0 : m.Load < 60 ? 1 : m.Load < 140 ? 2 : 3;
            // Worst and known also key the cache, because they appear in the text even when the
            // bucket holds.
            if (_loadLine == null || bucket != _loadK || m.Worst != _worstK || known != _knownK)
            {
                _loadK = bucket; _worstK = m.Worst; _knownK = known;
                string worst = m.Worst.ToString(CultureInfo.InvariantCulture);
                string how = bucket == 0 ? "not ill"
                           : bucket == 1 ? "carrying something"
                           : bucket == 2 ? "ILL — strain " + worst : "GRAVELY ILL — strain " + worst;
                _loadLine = how + " · knows " + known.ToString(CultureInfo.InvariantCulture);
            }
            return _loadLine;
        }

        /// <summary>The right-hand column: the reserve and whether it is filling or being
        /// drawn, the capacity, how ill it is, its stress, and the strains it knows.</summary>
        public static int Rows(BrainActivityReport ba, Row[] rows)
        {
            HealthReport m = ba != null ? ba.M31 : null;
            // This fills exactly six rows; a shorter array gets nothing and returns 0 rather than
            // a partial fill.
            if (m == null || rows == null || rows.Length < 6) return 0;
            int strains = m.Titre != null ? m.Titre.Count : 0;
            rows[0] = new Row { Label = "the reserve", Value = ConsoleKit.RoundStr(m.Reserve) + " of 255", Mono = true };
            // The reserve is treated as being drawn down only above 6. Smaller Mobilising values
            // fall through to fed or steady.
            rows[1] = new Row { Label = "and which way it is going", Mono = false,
                Value = !m.Open ? "not yet — it opens at " + OpenPct + "% of its life"
                      : m.Mobilising > 6.0 ? "being drawn DOWN — this is what is making it hungry"
                      : m.Fed ? "filling — it has eaten recently and all is well"
                      :                 "holding steady" };
            rows[2] = new Row { Label = "immune capacity", Value = ConsoleKit.RoundStr(m.Capacity) + " of 255", Mono = true };
            string load = ConsoleKit.RoundStr(m.Load), worst = m.Worst.ToString(CultureInfo.InvariantCulture);
            rows[3] = new Row { Label = "how ill it is", Mono = false,
                Value = m.Load < 1.0 ? "not ill"
                      : m.Load < 60 ? "carrying something (" + load + ")"
                      : m.Load < 140 ? "ILL — strain " + worst + " (" + load + ")"
                      : "GRAVELY ILL — strain " + worst + " (" + load + ")"
                      };
            // Stress is rounded to one decimal: 37.46 shows as 37.5.
            rows[4] = new Row { Label = "stress", Value = ConsoleKit.Str(JsNum.MathRound(m.Stress * 10.0) / 10.0) + " of 255", Mono = true };
            rows[5] = new Row { Label = "illnesses it has learned", Mono = true,
                Value = m.Known.ToString(CultureInfo.InvariantCulture) + " of " + strains.ToString(CultureInfo.InvariantCulture)
                      + (m.Immunised == 0 ? "" : "  · " + m.Immunised.ToString(CultureInfo.InvariantCulture) + " remembered for good") };
            return 6;
        }

        /// <summary>One bar per strain it holds anything of: how much antibody it has banked
        /// against it, and how much of the strain is present now.</summary>
        public static int Titres(BrainActivityReport ba, TitreBar[] rows)
        {
            HealthReport m = ba != null ? ba.M31 : null;
            if (m == null || m.Titre == null || rows == null) return 0;
            int n = 0;
            for (int i = 0; i < m.Titre.Count && n < rows.Length; i++)
            {
                Titre e = m.Titre[i];
                // Antibody is shown as a percentage of 255, capped at 100. For example, Ab 300
                // gives 100 and Ab 51 gives 20.
                int pct = (int)JsNum.MathRound(Math.Min(100.0, e.Ab / 255.0 * 100.0));
                // Strains with neither antibody nor presence of at least 1 are skipped, but the
                // label keeps the list index i, so strain numbers can have gaps.
                if (e.Ab < 1.0 && e.Ag < 1.0) continue;
                // Presence here needs more than 1, while the skip above needs at least 1. So Ag
                // exactly 1 is listed but not marked as here.
                bool here = e.Ag > 1.0;
                rows[n++] = new TitreBar
                {
                    Label = "strain " + i.ToString(CultureInfo.InvariantCulture) + (here ? " · here now" : ""),
                    Pct = pct,
                    Here = here,
                    Value = ConsoleKit.RoundStr(e.Ab) + (here ? " / " + ConsoleKit.RoundStr(e.Ag) : "")
                };
            }
            return n;
        }

        /// <summary>The empty-list line for the second hub: why there is nothing to say yet.</summary>
        public static string TitreEmpty(BrainActivityReport ba)
        {
            HealthReport m = ba != null ? ba.M31 : null;
            if (m == null) return null;
            if (!m.Open) return "no germ is let in before " + OpenPct + "% of its life, so it has met none.";
            return "it has met nothing yet.";
        }

        /// <summary>One plain sentence about what the immune system is doing right now, from
        /// the same report the rows are read from.</summary>
        public static string NowLine(BrainActivityReport ba)
        {
            HealthReport m = ba != null ? ba.M31 : null;
            if (m == null) return null;
            if (!m.Open)
                return "Buddy is a classic life, and a classic life is kept clear of germs until " + OpenPct + "% of it is lived "
                     + "(a species life can catch one from birth, with its mother’s antibodies to cover it). Its reserve and "
                     + "immune system open then.";
            // Illness is checked before low reserve, so an ill buddy with an empty reserve gets
            // the illness sentence.
            if (m.Load >= 60.0)
                return "Buddy is ill. It is carrying strain " + m.Worst.ToString(CultureInfo.InvariantCulture)
                     + ", and it is spending its reserve to fight it — which is exactly why an illness is dangerous when the "
                     + "reserve is low. It has " + ConsoleKit.RoundStr(m.Reserve) + " left.";
            if (m.Reserve < 40.0)
                return "Buddy’s reserve is nearly empty. It is not in danger yet, but it has very little left to spend on "
                     + "anything that goes wrong.";
            return "Buddy is well. It is carrying " + ConsoleKit.RoundStr(m.Reserve) + " of reserve and " + ConsoleKit.RoundStr(m.Capacity)
                 + " of immune capacity, and it knows " + m.Known.ToString(CultureInfo.InvariantCulture)
                 + " of the " + (m.Titre != null ? m.Titre.Count : 0).ToString(CultureInfo.InvariantCulture)
                 + " strains its world can throw at it.";
        }
    }
}

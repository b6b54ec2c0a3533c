using System;
using System.Collections.Generic;

namespace Buddies.Data.Circuit
{
    /// <summary>
    /// One earned service mark: its kind ("ember", "crystal", "orbital", "veteran"), its hue in
    /// degrees, where a growth roots (Cy, Side) and the parts it is built from. Each part is a
    /// row of numbers read by the mark's own builder in <see cref="ServiceMarksView"/>.
    /// </summary>
    public sealed class ServiceMark
    {
        public string Kind;
        public double Hue;
        public double Cy;
        public int Side;
        public readonly List<double[]> Items = new List<double[]>();
    }

    /// <summary>
    /// Which marks a veteran wears, from its service (battles fought, won or lost) and its seed.
    /// The same seed and service always give the same marks.
    /// </summary>
    public static class ServiceMarkMath
    {
        /// <summary>The service at which each mark is earned, in order.</summary>
        public static readonly int[] Tiers = { 10, 25, 50, 100 };
        public static readonly string[] Names = { "EMBER SCARS", "CRYSTAL GROWTH", "ORBITAL SHARDS", "VETERAN AURA" };
        static readonly string[] KINDS = { "ember", "crystal", "orbital", "veteran" };

        /// <summary>How many marks a service count has earned.</summary>
        public static int Count(int svc)
        {
            int n = 0;
            while (n < Tiers.Length && svc >= Tiers[n]) n++;
            return n;
        }

        public static List<ServiceMark> Marks(string seed, int svc)
        {
            var marks = new List<ServiceMark>();
            int n = Count(svc);
            for (int i = 0; i < n; i++)
            {
                // Each mark rolls from its own stream, so earning a later mark never changes an
                // earlier one.
                var r = new Roll(seed + "|" + KINDS[i]);
                var m = new ServiceMark { Kind = KINDS[i], Hue = r.Range(0, 360), Cy = r.Range(0.2, 0.8), Side = r.Next() < 0.5 ? -1 : 1 };
                // Service past the tier adds to the mark, up to a cap.
                int extra = Math.Min(6, (svc - Tiers[i]) / Tiers[0]);
                switch (i)
                {
                    case 0:
                        for (int k = 0, c = 6 + extra; k < c; k++)
                            m.Items.Add(new[] { r.Range(0.50, 0.78), r.Range(0.64, 0.86), r.Range(0.5, 1.2), r.Range(0.40, 0.85), r.Next() < 0.25 ? 1.0 : 0.0 });
                        break;
                    case 1:
                        for (int k = 0, c = 3 + extra / 2; k < c; k++)
                            m.Items.Add(new[] { r.Range(0.2, 2.6), r.Range(0.02, 0.06), r.Range(0.012, 0.03) });
                        break;
                    case 2:
                        // the twin suns: two shards half a turn apart on neighbouring lanes
                        double ph = r.Range(0, Math.PI * 2);
                        for (int k = 0; k < 2; k++)
                            m.Items.Add(new[] { ph + k * Math.PI, r.Range(0.40, 0.50), r.Range(2.0, 3.4), r.Range(0.0, 0.6) });
                        break;
                    default:
                        for (int k = 0, c = 3 + extra / 3; k < c; k++)
                            m.Items.Add(new[] { r.Range(-0.6, 0.6), r.Range(0.6, 0.95), r.Range(0.3, 0.8) });
                        break;
                }
                marks.Add(m);
            }
            return marks;
        }

        /// <summary>A small seeded stream (FNV-1a of the text, then xorshift).</summary>
        struct Roll
        {
            uint _s;
            public Roll(string text)
            {
                uint h = 2166136261u;
                foreach (char ch in text ?? "") { h ^= ch; h *= 16777619u; }
                _s = h == 0 ? 1u : h;
            }
            public double Next()
            {
                _s ^= _s << 13; _s ^= _s >> 17; _s ^= _s << 5;
                return _s / 4294967296.0;
            }
            public double Range(double lo, double hi) { return lo + (hi - lo) * Next(); }
        }
    }
}

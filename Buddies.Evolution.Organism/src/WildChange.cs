using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>The change layer: a per-cell offset on the ground's height in centimetres, the
    /// eco-round at which each cell was last disturbed (-1 for never), and the dens dug so far.
    /// </summary>
    public sealed class ChangeState
    {
        public readonly short[] Delta = new short[256];
        public readonly long[] Disturbed = new long[256];
        public readonly List<DenSpot> Dens = new List<DenSpot>();
        public int Erosions, Slips, Digs;

        public ChangeState()
        {
            // -1 marks a cell never disturbed. AgeOf relies on this mark, since eco-round 0 is
            // itself a real round.
            for (int i = 0; i < Disturbed.Length; i++) Disturbed[i] = -1;
        }
    }

    public sealed class DenSpot
    {
        public double X, Y;
        public int Kind;         // WildChange.DEN_BURROW / DEN_PREDATOR
        public string Owner = "";
        public int Animal;       // which kind made it
        public long Made;
    }

    public static class WildChange
    {
        public const int DELTA_MAX = 200;     // 2 metres of relief, up or down
        public const int MAX_DENS = 32;
        public const int ERODE_CELLS = 8;     // candidates per wet round
        private const double ERODE_DROP = 0.3;    // metres of drop to the lowest neighbour before it wears
        private const double SLIP_DROP = 1.5;     // a drop this steep may slip
        private const int ERODE_CM = 1, ERODE_N = 2;
        private const int SLIP_CM = 6, SLIP_ODDS = 2000;

        public const int DEN_BURROW = 0, DEN_PREDATOR = 1;

        /// <summary>
        /// The change layer is created on first write. The readers treat a missing layer as "no
        /// change" instead of creating one.
        /// </summary>
        internal static ChangeState Of(WildsState w) { return w.Change ?? (w.Change = new ChangeState()); }

        /// <summary>What this cell's ground is worth without recomputing the heightfield.</summary>
        public static int DeltaAt(ValeShared v, double x, double y)
        {
            var w = v != null ? v.Wilds : null;
            // DeltaAt gives centimetres, while H below turns them into metres by dividing by 100.
            return w != null && w.Change != null ? w.Change.Delta[WildWeb.Cell(x, y)] : 0;
        }

        public static long AgeOf(WildsState w, int c)
        {
            var ch = w.Change;
            // The age is in eco-rounds, and -1 means the cell was never touched.
            return ch == null || ch.Disturbed[c] < 0 ? -1 : w.Eco - ch.Disturbed[c];
        }

        internal static void Disturb(WildsState w, double x, double y)
        {
            Of(w).Disturbed[WildWeb.Cell(x, y)] = w.Eco;
        }

        private static void Move(ChangeState ch, int c, int cm)
        {
            int d = ch.Delta[c] + cm;
            // The sum is clamped to ±DELTA_MAX before the cast, so a short can never wrap.
            ch.Delta[c] = (short)(d < -DELTA_MAX ? -DELTA_MAX : d > DELTA_MAX ? DELTA_MAX : d);
        }

        private static double H(ValeShared v, ChangeState ch, int c)
        {
            int d = 16;
            // This is the centre of cell c on the 16×16 grid in unit coordinates, e.g. cell 17 is
            // at (1.5/16, 1.5/16).
            double x = (c % d + .5) / d, y = (c / d + .5) / d;
            return (v.Ground != null ? Ground.Y(v, x, y) : 0) + (ch != null ? ch.Delta[c] / 100.0 : 0);
        }

        /// <summary>Once an eco-round: when it is wet, each of a few checked cells wears a
        /// centimetre off itself onto its lowest neighbour if the drop is steep enough — or more,
        /// now and then, when it slips.</summary>
        internal static void EcoRound(ValeShared v, WildsState w, WeatherNow now)
        {
            if (v.Ground == null) return;
            bool heavy = now.Event == ClimateEvent.STORM;
            // A storm wears the ground even when it is dry; otherwise the wetness has to reach
            // 160.
            if (now.Wet < 160 && !heavy) return;   // the ground has to go soft

            var web = w.Web;
            var ch = Of(w);
            int n = 16, total = n * n;
            // A storm checks three times as many cells.
            for (int t = heavy ? ERODE_CELLS * 3 : ERODE_CELLS, k = 0; k < t; k++)
            {
                // The cell is picked by a hash of the eco-round and slot, so a rerun of the same
                // round wears the same cells. Two slots may pick the same cell.
                int c = (int)(Wilds.H(v, 729792u, (uint)(w.Eco * 64 + k)) % (uint)total);
                int cx = c % n, cy = c / n;
                int low = -1; double best = 0;
                double h = H(v, ch, c);
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        int nx = cx + dx, ny = cy + dy;
                        if (nx < 0 || ny < 0 || nx >= n || ny >= n) continue;
                        int o = ny * n + nx;
                        double drop = h - H(v, ch, o);
                        // Only a strictly lower neighbour qualifies, and the steepest drop wins;
                        // edge cells simply have fewer neighbours.
                        if (drop > best) { best = drop; low = o; }
                    }
                if (low < 0 || best < ERODE_DROP) continue;

                // A slip needs both a drop of 1.5 m or more and a 1-in-2000 hash roll. It uses a
                // different salt so that it is independent of the cell choice.
                bool slip = best >= SLIP_DROP && Wilds.H(v, 729793u, (uint)(w.Eco * 64 + k)) % SLIP_ODDS == 0;
                int cm = slip ? SLIP_CM : ERODE_CM;
                // Whatever the cell loses, the low neighbour gains. Clamping at ±DELTA_MAX can
                // still break that balance at the limits.
                Move(ch, c, -cm);
                Move(ch, low, cm);
                if (web != null)
                {   // soil and litter wash down with it, never more than the cell holds
                    // Slips carry up to 8 soil, plain wear up to ERODE_N. Min keeps a cell from
                    // going below zero.
                    int sn = Math.Min(web.SoilN[c], slip ? 8 : ERODE_N); web.SoilN[c] -= sn; web.SoilN[low] += sn;
                    int ln = Math.Min(web.LitterN[c], 1); web.LitterN[c] -= ln; web.LitterN[low] += ln;
                }
                // Both ends of the move are marked disturbed.
                ch.Disturbed[c] = w.Eco; ch.Disturbed[low] = w.Eco;
                if (slip) ch.Slips++; else ch.Erosions++;
            }
        }

        /// <summary>Dig a den at a spot she has decided on. When the list is full, the first
        /// predator den makes room; with none to give way, nothing is dug.</summary>
        internal static bool Dig(ValeShared v, WildsState w, double x, double y, int kind, string owner, int animal)
        {
            if (WildSwitch.NoBuilding) return false;
            var ch = Of(w);
            if (ch.Dens.Count >= MAX_DENS)
            {
                int worst = -1;
                for (int i = 0; i < ch.Dens.Count; i++)
                    if (ch.Dens[i].Kind == DEN_PREDATOR) { worst = i; break; }
                if (worst < 0) return false;
                ch.Dens.RemoveAt(worst);
            }
            int c = WildWeb.Cell(x, y);
            // Digging takes 3 cm off the cell, subject to the same clamp.
            Move(ch, c, -3);   // the first scoop
            ch.Disturbed[c] = w.Eco;
            ch.Digs++;
            ch.Dens.Add(new DenSpot { X = x, Y = y, Kind = kind, Owner = owner ?? "", Animal = animal, Made = v.Tick });
            return true;
        }

        /// <summary>The first den within reach u of the spot, kind &lt;0 for either; -1 for none.</summary>
        public static int DenNear(ValeShared v, double x, double y, double u, int kind)
        {
            var w = v.Wilds;
            var ch = w != null ? w.Change : null;
            if (ch == null) return -1;
            for (int i = 0; i < ch.Dens.Count; i++)
            {
                var d = ch.Dens[i];
                if (kind >= 0 && d.Kind != kind) continue;
                // Dens are checked in list order and the first one within reach is returned, not
                // the nearest.
                if (Wilds.DistU(v, x, y, d.X, d.Y) <= u) return i;
            }
            return -1;
        }
    }
}

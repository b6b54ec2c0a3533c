/*
 * Turns a FORM life's body phenotype and genome, plus its live chemistry when a Sim is given, into
 * a battle Entity, and wraps the battle engine's start, turn and end readings. GenomeNumbers reads
 * brain cells, learning, the chem-10 half-life and the arousal gain. RawsQ and ElementScoresQ turn
 * body and genome numbers into six raw stats and seven element scores in a 2^30 fixed-point
 * ledger. TableStatQ places each raw stat in the generated per-stat distribution table to get a
 * 10-to-255 scale. Build multiplies that scale by the live state multipliers and derives moves,
 * labels, affinities, passive and AI weights from the same numbers; the double-valued methods only
 * convert into and out of this fixed-point path.
 */
using System;
using System.Globalization;
using System.Text;
using Buddies.Core.Pixels;

namespace Buddies.Core.Organism
{
    public static class FormWar
    {
        // Stat vector indices: HP ATK DEF SPD INT SPR.
        public const int HP = 0, ATK = 1, DEF = 2, SPD = 3, INT = 4, SPR = 5, N_STATS = 6;
        /// <summary>
        /// Slot order matches SLOTS, the moves array in Build and the indices of ev.Labels.
        /// </summary>
        public const int SL_BASIC = 0, SL_HEAVY = 1, SL_TACTICAL = 2, SL_ULT = 3, SL_GUARD = 4;
        /// <summary>
        /// Element scores, OPPOSITE, Tables.ELEMENTS_GEN2 and Tables.CATALYSTS_GEN2 are all indexed
        /// by these numbers, so their orders must agree.
        /// </summary>
        public const int E_THERMAL = 0, E_VOLT = 1, E_CRYO = 2, E_CORROSIVE = 3,
            E_VOID = 4, E_PLASMA = 5, E_KINETIC = 6, N_EL = 7;

        // LEARN blend weights: half at 20 uses, use 0.2, watch 0.05.
        public const double LEARN_HALF = 20, LEARN_USE = 0.2, LEARN_WATCH = 0.05;

        // A weapon byte of 64 (of 255) or more counts.
        public const double WEAPON_ON = 0.25098039215686274;

        /// <summary>
        /// Serves only as the low hue bound of the thermal walk bonus: a hue of 50 or less, or of
        /// 330 or more, gets it.
        /// </summary>
        public const int MOVE_CAP = 50;
        /// <summary>
        /// SPR scales by this reference over the genome's half-life, so a genome at the reference
        /// gets a factor of 1.
        /// </summary>
        public const double CORT_HL_REF = 3000;
        /// <summary>
        /// Arousal deviation is measured from this low value in span units; the default arousal is
        /// the low plus half the span, 227.5.
        /// </summary>
        public const double AROUSAL_LO = 200;
        public const double AROUSAL_SPAN = 55;
        /// <summary>
        /// Integer twins of the doubles above, fed to ExactMath.Of and Ratio so the fixed-point
        /// path never passes through a double.
        /// </summary>
        private const int CORT_HL_REF_I = 3000;
        private const int AROUSAL_LO_I = 200;
        private const int AROUSAL_SPAN_I = 55;
        public const int WEAPON_ON_BYTE = 64;

        // One unit in the 2^30 fixed-point ledger.
        private const long BASE = 1L << 30;

        /// <summary>
        /// Used only to name stats in trace messages.
        /// </summary>
        public static readonly string[] STAT_NAMES = { "HP", "ATK", "DEF", "SPD", "INT", "SPR" };
        /// <summary>
        /// Keys passed to Moves.Get by MoveText, one per slot index.
        /// </summary>
        public static readonly string[] SLOTS = { "basic", "heavy", "tactical", "ultimate", "guard" };
        /// <summary>
        /// Weak element for each top element, by index: a thermal top (0) is weak to cryo (2), and
        /// a volt top (1) is weak to kinetic (6).
        /// </summary>
        public static readonly int[] OPPOSITE = { 2, 6, 0, 0, 5, 4, 1 };
        /// <summary>
        /// Indexed by p.Cover (0 to 4); each value is added to 1 for the HP multiplier, so cover 2
        /// gives HP × 1.4.
        /// </summary>
        private static readonly long[] ARMOUR = Hundredths(0, 10, 40, 35, 30);
        /// <summary>
        /// DEF multiplier per cover; cover 0 has fur added on top in RawsQ.
        /// </summary>
        private static readonly long[] COVER_DEF = Hundredths(100, 85, 180, 165, 155);
        /// <summary>
        /// SPD multiplier per cover, 1.0 for cover 0 down to 0.75 for cover 2.
        /// </summary>
        private static readonly long[] COVER_SPD = Hundredths(100, 95, 75, 85, 90);
        /// <summary>
        /// 0.3 is the soft-bound offset of every move's power and the head-fraction origin of the
        /// void score; 0.33, 0.67 and 0.75 are bulk exponents, 1.2 is the shell bash signal and
        /// 0.55 is the INT head-fraction reference.
        /// </summary>
        private static readonly long C03 = ExactMath.Ratio(3, 10);
        private static readonly long C033 = ExactMath.Ratio(33, 100);
        private static readonly long C067 = ExactMath.Ratio(67, 100);
        private static readonly long C075 = ExactMath.Ratio(75, 100);
        private static readonly long C12 = ExactMath.Ratio(12, 10);
        private static readonly long C055 = ExactMath.Ratio(55, 100);
        /// <summary>
        /// Indexed by the form number, so it needs one entry for each form that FormOf or ClassifyQ
        /// can return.
        /// </summary>
        public static readonly string[] ULT_LABEL =
            { "flurry", "stampede", "sky dive", "constrict", "web storm", "facet lance", "quake", "engulf" };

        /// <summary>
        /// Turns integer hundredths into fixed-point values, for example 85 into 0.85 × 2^30.
        /// </summary>
        private static long[] Hundredths(params int[] h)
        {
            var a = new long[h.Length];
            for (int i = 0; i < h.Length; i++)
                a[i] = ExactMath.Ratio(h[i], 100);
            return a;
        }

        /// Genome-derived numbers: cells, learning, cortisol half-life and
        /// adrenalin arousal gain.
        public static FormWarGenome GenomeNumbers(Genome g)
        {
            // Scans the genes once, sums into longs, and turns each sum into a fixed value with a
            // default when nothing was found.
            var f = new FormWarGenome();
            int lobes = 0;
            long bellSum = 0, founderSum = 0, cortQ = 0, arousalQ = 0;
            bool cortSeen = false, arousalSeen = false;
            if (g != null && g.Genes != null)
                for (int i = 0; i < g.Genes.Count; i++)
                {
                    // Only the first chem-10 Chem gene and the first chem-9 Emitter at locus
                    // "arousal" are read; the seen flags make later ones ignored.
                    var ge = g.Genes[i];
                    if (ge.Type == GeneType.MindLobe)
                    {
                        // Cells are the summed W × H of all MindLobe genes; the long cast keeps
                        // the product from overflowing int. Lobes of 4 × 5 and 3 × 2 give 26
                        // cells.
                        bellSum += ge.W * (long)ge.H;
                        if (ge.Learn != null && ge.Learn.Length > 0)
                        {
                            // Each lobe's learn ratio is Learn[0] over its role's founder value,
                            // so Learn[0] of 30 against a founder 20 gives 1.5; lobes with no
                            // Learn data or a non-positive founder value are skipped.
                            int r0 = MindLearn.Founder(ge.Role)[0];
                            if (r0 > 0) { founderSum = checked(founderSum + ExactMath.Ratio(ge.Learn[0], r0)); lobes++; }
                        }
                    }
                    else if (ge.Type == GeneType.Chem && ge.Chem == 10 && !cortSeen)
                    { cortQ = ge.HalfLife; cortSeen = true; }
                    else if (ge.Type == GeneType.Emitter && ge.Chem == 9
                             && ge.Locus == "arousal" && !arousalSeen)
                    {
                        arousalQ = ge.Gain;
                        arousalSeen = true;
                    }
                }
            // The mean learn ratio over counted lobes, rounded; with none counted, learning is
            // 1.0.
            f.LearnQ = lobes > 0 ? ExactMath.DivRound(founderSum, lobes) : BASE;
            long cells = bellSum;
            // Missing counts how many of the three readings fell back to a default, so it ends
            // between 0 and 3.
            if (cells <= 0) { cells = 1; f.Missing++; MindTrace.Hit(null, "war read: no MindLobe genes -- 1 cell"); }
            f.CellsQ = ExactMath.Of(cells);
            // A brain without the cortisol half-life gene reads the reference.
            if (!cortSeen)
            { f.CortHlQ = ExactMath.Of(CORT_HL_REF_I); f.Missing++; MindTrace.Hit(null, "war read: no cortisol half-life gene -- the reference"); }
            else f.CortHlQ = ExactMath.Of(cortQ);
            // Adrenalin emitter gain; without the emitter, the founders' middle.
            if (!arousalSeen)
            {
                // With this default, Build's deviation is 27.5, which meets the tactical overclock
                // threshold (2 × 27.5 ≥ 55) but not the laststand one (4 × 27.5 < 165).
                f.ArousalQ = ExactMath.Of(AROUSAL_LO_I) + ExactMath.Ratio(AROUSAL_SPAN_I, 2); // 227.5 exact
                f.Missing++;
                MindTrace.Hit(null, "war read: no adrenalin arousal emitter -- the founders' middle");
            }
            else f.ArousalQ = ExactMath.Of(arousalQ);

            // These doubles mirror the fixed fields for reading; every calculation in this class
            // uses the Q fields.
            f.Cells = ExactBoundary.ToDouble(f.CellsQ);
            f.Learn = ExactBoundary.ToDouble(f.LearnQ);
            f.CortHl = ExactBoundary.ToDouble(f.CortHlQ);
            f.Arousal = ExactBoundary.ToDouble(f.ArousalQ);
            return f;
        }

        public static double Bulk(FormPhen p)
        {
            // Double view of BulkQ.
            return ExactBoundary.ToDouble(BulkQ(p));
        }

        public static double Muscle(FormPhen p)
        {
            return ExactBoundary.ToDouble(MuscleQ(p));
        }

        /// <summary>
        /// Equals HornQ's hornLen × 10 / 12 in doubles, and zero without a horn.
        /// </summary>
        public static double Horn(Traits.TraitTree t)
        {
            return t.hornType <= 0 ? 0 : t.hornLen / 1.2;
        }

        /// <summary>The weapons combination.</summary>
        public static double Weapons(FormPhen p, double bulk)
        {
            // The bulk passes through FromDouble, so it is rounded into the ledger before WeaponsQ
            // runs.
            return ExactBoundary.ToDouble(WeaponsQ(p, ExactBoundary.FromDouble(bulk)));
        }

        /// <summary>Working wings: wing lift exceeds the adult mass.</summary>
        public static bool WorkingWings(FormPhen p)
        {
            // Wings count only when there is a pair and their lift at the adult mass exceeds that
            // mass; this gates the SPD × 1.3 and the Spectral-Ether class.
            return p.WingPairs > 0 && p.WingLiftQ(p.Q.AdultMass) > p.Q.AdultMass;
        }

        public static long BulkQ(FormPhen p)
        {
            var q = p.Q;
            // Bulk is adult mass × girth × stature × the first segment girth, with a non-positive
            // segment girth treated as 1.
            return ExactMath.Mul(ExactMath.Mul(ExactMath.Mul(q.AdultMass, q.Girth), q.Stature),
                q.SegGirth0 > 0 ? q.SegGirth0 : BASE);
        }

        public static long MuscleQ(FormPhen p)
        {
            // Muscle is limb girth × paw size; Build takes its square root for the power terms.
            return ExactMath.Mul(p.Q.LimbGirth, p.Q.PawSize);
        }

        public static long HornQ(FormPhenQ q)
        {
            // The same hornLen / 1.2 as Horn, done as × 10 / 12 in the ledger.
            return q.HornType <= 0 ? 0 : ExactMath.Frac(q.HornLen, 10, 12);
        }

        public static long WeaponsQ(FormPhen p, long bulk)
        {
            var q = p.Q;
            // Weighted sum of weapons scaled by bulk^(BWeapon − 1): each claw adds 1/12, so 4
            // claws, jaws 0.5 and nothing else give 1/3 + 0.175 ≈ 0.51 before scaling.
            return ExactMath.Mul(
                ExactMath.Ratio(25L * q.Claws, 300) + ExactMath.Frac(q.Jaws, 35, 100)
                    + ExactMath.Frac(HornQ(q), 30, 100) + ExactMath.Frac(q.Spines, 15, 100)
                    + ExactMath.Frac(q.TailClub, 30, 100),
                ExactMath.Pow(bulk, q.BWeapon - BASE));
        }

        /// <summary>Raw stats, uncapped.</summary>
        public static void Raws(FormPhen p, FormWarGenome gn, double[] o)
        {
            // Runs the fixed path and converts each of the six results; o must hold at least six
            // entries.
            var Q = new long[N_STATS];
            RawsQ(p, gn, Q);
            for (int i = 0; i < N_STATS; i++)
                o[i] = ExactBoundary.ToDouble(Q[i]);
        }

        /// <summary>The exact-path raw stats: each reference is one decimal
        /// literal, realized into the fixed-point ledger and kept there.</summary>
        public static void RawsQ(FormPhen p, FormWarGenome gn, long[] o)
        {
            var q = p.Q;
            long bulk = BulkQ(p);
            long muscle = MuscleQ(p);
            // Shared by DEF and SPD, so both scale with the cube-root-like bulk^0.33.
            long b033 = ExactMath.Pow(bulk, C033);

            // HP is bulk^0.75 × (1 + armour), so bulk 1 with cover 3 gives 1.35.
            o[HP] = ExactMath.Mul(ExactMath.Pow(bulk, C075), BASE + ARMOUR[p.Cover]);
            o[ATK] = ExactMath.Mul(ExactMath.Mul(muscle, ExactMath.Pow(bulk, C067)), BASE + WeaponsQ(p, bulk));
            // Only uncovered bodies (cover 0) add fur: 0.4 × fur length × fur density on top of
            // the 1.0 base.
            long coverDef = COVER_DEF[p.Cover]
                            + (p.Cover == 0
                                ? ExactMath.Frac(ExactMath.Mul(q.FurLen, q.FurDens), 4, 10)
                                : 0);
            // Girth adds half its excess over 1, so girth 1.4 gives a factor of 1.2 and girth 0.8
            // gives 0.9.
            o[DEF] = ExactMath.Mul(ExactMath.Mul(b033, coverDef), BASE + ExactMath.DivRound(q.Girth - BASE, 2));
            // No legs gives 0.8 with fins, else 0.6 plus 0.4 × elongation; one pair gives 1.0, two
            // 1.15, three 1.2 and four or more 1.25.
            long legMul = p.LegPairs == 0
                ? (p.FinPairs > 0 ? ExactMath.Ratio(8, 10) : ExactMath.Ratio(6, 10) + ExactMath.Frac(q.Elongation, 4, 10))
                : p.LegPairs == 1 ? BASE
                : p.LegPairs == 2 ? ExactMath.Ratio(115, 100)
                : p.LegPairs == 3 ? ExactMath.Ratio(120, 100)
                : ExactMath.Ratio(125, 100);
            // Speed grows with limb length × leg length and falls with bulk^0.33, then takes the
            // leg and cover multipliers.
            long legSpd = ExactMath.Mul(
                ExactMath.Mul(ExactMath.Div(ExactMath.Mul(q.LimbLen, q.LegLen), b033), legMul),
                COVER_SPD[p.Cover]);
            o[SPD] = WorkingWings(p) ? ExactMath.Frac(legSpd, 13, 10) : legSpd;

            // INT is cells × learning × (head fraction / 0.55) × (1 + eyes / 10); 26 cells,
            // learning 1, head 0.55 and 2 eyes give 31.2.
            o[INT] = ExactMath.Mul(ExactMath.Mul(ExactMath.Mul(gn.CellsQ, gn.LearnQ),
                ExactMath.Div(q.HeadFrac, C055)), BASE + ExactMath.Ratio(q.EyeCount, 10));
            // SPR is (3000 / half-life) × (2.1 − tempo), so a half-life of 3000 and tempo 1.1 give
            // 1.0, and a shorter half-life raises it.
            o[SPR] = ExactMath.Mul(ExactMath.Div(ExactMath.Of(CORT_HL_REF_I), gn.CortHlQ),
                ExactMath.Ratio(21, 10) - q.Tempo);
        }

        // ---- Distribution table ----

        /// <summary>Position in the generation's sorted raw distribution.</summary>
        public static double Cdf(double[] q, double x)
        {
            // q must be sorted ascending with at least two entries; the result is the fractional
            // rank, 0 at the first entry and 1 at the last. With q = {10, 20, 30, 40, 50}, x = 25
            // gives 0.375.
            int hi = q.Length - 1;
            // Below the table it extrapolates at half a unit per lower-half spread, going
            // negative: with the table above, x = 5 gives −0.125.
            if (x < q[0])
            {
                double half = q[hi / 2] - q[0];
                return half > 0 ? 0.5 * (x - q[0]) / half : 0;
            }
            // Above the table it extends past 1 the same way: x = 60 gives 1.25.
            if (x > q[hi])
            {
                double half = q[hi] - q[hi / 2];
                return 1.0 + (half > 0 ? 0.5 * (x - q[hi]) / half : 0);
            }
            // Binary search for the first entry not below x, which exists because x ≤ q[hi] here.
            int lo = 0, up = hi;
            while (lo < up)
            {
                int mid = (lo + up) >> 1;
                if (q[mid] < x) lo = mid + 1;
                else up = mid;
            }
            // A run of equal entries takes its middle rank, so x = 30 in the table above gives (2
            // + 2) / 2 / 4 = 0.5.
            if (q[lo] == x)
            {
                int e = lo; while (e < hi && q[e + 1] == x) e++;
                return (lo + e) / 2.0 / hi;
            }
            // Linear interpolation between the two bracketing entries; lo is at least 1 here
            // because x > q[0].
            return (lo - 1 + (x - q[lo - 1]) / (q[lo] - q[lo - 1])) / hi;
        }

        /// <summary>Exact-path position: the table crossing in long
        /// distances, one divide for the whole leg.</summary>
        public static long CdfQ(long[] q, long x)
        {
            // Same steps as Cdf, with ranks and results in the ledger so that 1.0 is BASE.
            int hi = q.Length - 1;
            if (x < q[0])
            {
                long half = q[hi / 2] - q[0];
                // Dividing by 2 × half gives the 0.5 factor in a single division.
                return half > 0 ? ExactMath.Div(x - q[0], 2 * half) : 0;
            }
            if (x > q[hi])
            {
                long half = q[hi] - q[hi / 2];
                return BASE + (half > 0 ? ExactMath.Div(x - q[hi], 2 * half) : 0);
            }
            int lo = 0, up = hi;
            while (lo < up)
            {
                int mid = (lo + up) >> 1;
                if (q[mid] < x) lo = mid + 1;
                else up = mid;
            }
            if (q[lo] == x)
            {
                int e = lo; while (e < hi && q[e + 1] == x) e++;
                // The middle rank of a tied run as one exact ratio, (lo + e) / (2 × hi).
                return ExactMath.Ratio(lo + e, 2L * hi);
            }
            // The whole index plus the in-gap fraction is divided by hi once, with rounding.
            return ExactMath.DivRound(ExactMath.Of(lo - 1) + ExactMath.Div(x - q[lo - 1], q[lo] - q[lo - 1]), hi);
        }

        public static double TableStat(int stat, double raw)
        {
            return ExactBoundary.ToDouble(TableStatQ(stat, ExactBoundary.FromDouble(raw)));
        }

        public static long TableStatQ(int stat, long raw)
        {
            // Throws when the distribution table has not been generated, so Build cannot run
            // before it exists.
            if (StatTableV2.Q == null)
                throw new InvalidOperationException("StatTableV2 not generated (run.sh form table <path>)");
            // Maps the rank to 10 + 245 × rank: rank 0 gives 10, rank 1 gives 255 and rank 0.5
            // gives 132.5; extrapolated ranks fall outside that range.
            return ExactMath.Of(10) + 245 * CdfQ(StatTableV2.Q[stat], raw);
        }

        /// <summary>The seven element scores.  Runtime state is passed in
        /// by the caller.</summary>
        public static void ElementScores(FormPhen p, FormWarGenome gn, double pace,
            double adrNow, double gutEff, double[] e)
        {
            // The runtime doubles are rounded into the ledger and the seven scores are converted
            // back; e must hold seven entries.
            var e63 = new long[N_EL];
            ElementScoresQ(p, gn, ExactBoundary.FromDouble(pace), ExactBoundary.FromDouble(adrNow),
                ExactBoundary.FromDouble(gutEff), e63);
            for (int i = 0; i < N_EL; i++)
                e[i] = ExactBoundary.ToDouble(e63[i]);
        }

        /// <summary>Exact element scores: every term against its single
        /// decimal, arousal against 200.</summary>
        public static void ElementScoresQ(FormPhen p, FormWarGenome gn, long pace, long adrNow, long gutEff, long[] e)
        {
            var q = p.Q;
            long bulk = BulkQ(p);
            long muscle = MuscleQ(p);
            // Hues up to 50, or from 330, earn the thermal walk bonus.
            bool walk = q.Hue <= MOVE_CAP || q.Hue >= 330;
            // Kinetic adds 0.5 for covers 2 and 3 and 0.3 for cover 4 on top of half of muscle and
            // 0.3 of bulk.
            e[E_KINETIC] = ExactMath.Frac(muscle, 5, 10) + ExactMath.Frac(bulk, 3, 10)
                          + (p.Cover == 2 || p.Cover == 3 ? ExactMath.Ratio(5, 10)
                             : p.Cover == 4 ? ExactMath.Ratio(3, 10) : 0);
            // The pace term is 0.3 × (pace − 128) / 128, zero at pace 128 and negative below it.
            e[E_THERMAL] = ExactMath.Frac(q.Tempo, 6, 10) + (walk ? ExactMath.Ratio(4, 10) : 0)
                           + ExactMath.Frac(pace - ExactMath.Of(128), 3, 1280);
            // Only girth above 1 adds to cryo; thinner bodies add nothing rather than subtracting.
            e[E_CRYO] = ExactMath.Frac(ExactMath.Mul(q.FurLen, q.FurDens), 8, 10)
                             + ExactMath.Frac(ExactMath.Max(0, q.Girth - BASE), 4, 10)
                             + (p.Cover == 4 ? ExactMath.Ratio(2, 10) : 0);
            // The adrenalin emitter gain.
            e[E_VOLT] = ExactMath.Frac(gn.ArousalQ - ExactMath.Of(AROUSAL_LO_I), 5, 550)
                        + (q.Antenna ? ExactMath.Ratio(6, 10) : 0)
                        + ExactMath.Frac(q.FurSpike, 4, 10) + ExactMath.Frac(adrNow, 3, 2550);
            // Plasma is glow plus wire plus 0.5 when Scan is set.
            e[E_PLASMA] = q.Glow + q.Wire + (q.Scan ? ExactMath.Ratio(5, 10) : 0);
            // Each tooth adds 0.2 to corrosive, plus 0.9 of jaws and 0.2 of gut efficiency.
            e[E_CORROSIVE] = ExactMath.Frac(q.Jaws, 9, 10) + ExactMath.Ratio(2L * q.Teeth, 10)
                           + ExactMath.Frac(gutEff, 2, 10);
            // Void counts head fraction above 0.3 at 1.2 per unit, so smaller heads subtract;
            // exactly two eyes add 0.6.
            e[E_VOID] = ExactMath.Frac(q.HeadFrac - C03, 12, 10)
                        + (q.EyeCount == 2 ? ExactMath.Ratio(6, 10) : 0)
                        + ExactMath.Frac(q.Translu, 3, 10);
        }

        private static int TopOf(long[] e, MoveDef[] pool)
        {
            // Picks the pool entry whose element scores highest; entries whose element is not in
            // ELEMENTS_GEN2 are skipped, ties keep the earlier entry, and the result is 0 when
            // none match.
            int best = 0;
            long bestV = 0;
            bool found = false;
            for (int i = 0; i < pool.Length; i++)
            {
                int ei = Array.IndexOf(Tables.ELEMENTS_GEN2, pool[i].Element);
                if (ei >= 0 && (!found || e[ei] > bestV)) { bestV = e[ei]; best = i; found = true; }
            }
            return best;
        }

        private static int TopElement(long[] e)
        {
            // Ties keep the lower index, so thermal wins a tie with any other element.
            int b = 0;
            for (int i = 1; i < N_EL; i++)
                if (e[i] > e[b]) b = i;
            return b;
        }

        /// <summary>moveDef.build with the flavour element override.</summary>
        private static Move Mv(MoveDef d, int power, int acc, int energy, string element = null)
        {
            // Builds a fresh Move from the definition's text with the computed numbers; a non-null
            // element replaces the definition's.
            return new Move { Name = d.Name, Element = element ?? d.Element,
                Description = d.Description, Power = power, Accuracy = acc, Energy = energy };
        }

        /// <summary>Integer round of k * x, once after the multiply.</summary>
        private static int RI(long k, long x)
        {
            // x is a ledger value, so k × x is k times its value in the ledger, rounded once: 60
            // with x = 0.5 gives 30; checked throws on overflow.
            return ExactMath.RoundInt(checked(k * x));
        }

        /// <summary>
        /// 1 − e^(−x): 0 at 0 and rising toward 1; used only for the bond sum in EntityOf.
        /// </summary>
        private static double Sb(double x) { return 1 - Math.Exp(-x); }
        private static long SBQ(long x) { return ExactMath.SoftBound(x); }

        /// <summary>Hard covers (2, 3, 4).</summary>
        private static bool Hard(int cover) { return cover == 2 || cover == 3 || cover == 4; }

        /// <summary>EntityOf with the full game state folded: genome-derived
        /// numbers plus the live sim's chemistry, capacity curves and gut.</summary>
        public static Entity EntityOf(Sim sim, string name = null, string rarity = null,
            FormWarUses uses = null, double status = 0)
        {
            // Throws for a Sim that is not a FORM life.
            if (!FormGenome.Is(sim))
                throw new ArgumentException("FormWar.EntityOf: not a FORM life");
            var p = FormPhen.Of(sim);
            var d = Reports.FormOf(sim);
            var gn = GenomeNumbers(sim.Genome);
            var c = sim.Chem;
            // The diploid id when the Sim has one, else its genome seed; it seeds the name and
            // SeedKey.
            string id = sim.Diploid != null ? sim.Diploid.Id : sim.GenomeSeed;
            // Injury divided by 200.
            double fall = sim.Injury / AROUSAL_LO;
            double forceAdr = c[51] / 255.0;
            double excrete = c[17] / 255.0, ingest = c[16] / 255.0;
            double adrNow = c[9];
            double sex = Math.Max(c[54], c[55]);
            double cort = c[10], pace = c[53];
            // Current mass over adult mass, with 1 when the adult mass is not positive; each state
            // row raises it to that stat's bulk exponent.
            double cal = p.AdultMass > 0 ? d.Mass / p.AdultMass : 1;
            double trk = Body.Eff(sim, 5), wav = Body.Eff(sim, 6);
            double clb = Body.Eff(sim, 4), eye = Body.Eff(sim, 7),
                movSpd = Body.Eff(sim, 8), gutEff = Body.Eff(sim, 3);
            double eat = c[48] / 60.0, eGut = ((double)c[46] + c[207]) / 60.0;
            BodyLife bl = sim.Body;
            // Without a body record both readings are 0, so the SPR row takes no cortisol penalty
            // and no hormesis bonus.
            double gadr = bl != null ? bl.CortAvg : 0, ego = bl != null ? bl.Hormesis : 0;
            double gSoc = 0; // bond sum, uncapped
            if (sim.Play != null)
                foreach (var fr in sim.Play.Friends) if (fr.Bond > 0) gSoc += fr.Bond;
            // One multiplier per stat in HP, ATK, DEF, SPD, INT, SPR order; Build multiplies each
            // table stat by it, so a row of 0.8 cuts that stat by a fifth.
            var state = new[]
            {
                Math.Pow(cal, 0.75) * (trk + wav + clb + eye) / 4 * (1 - 0.5 * fall),
                Math.Pow(cal, 0.67) * movSpd * (0.8 + LEARN_USE * eat)
                    * (1 + 0.15 * sex / 255 + 0.15 * adrNow / 255)
                    * (1 - 0.3 * excrete) * (1 - 0.3 * ingest),
                Math.Pow(cal, 0.33) * (1 - 0.4 * fall) * (1 - 0.3 * forceAdr)
                    * (0.9 + 0.1 * eGut),
                (1 + (pace - 128) / 256.0) * (trk + wav + movSpd) / 3
                    * (1 - 0.3 * excrete) * (1 - LEARN_USE * fall),
                (1 - 0.3 * excrete) * (1 - 0.3 * forceAdr),
                (1 - 0.3 * Math.Max(0, gadr - 40) / 215.0)
                    * (1 + 0.1 * Math.Min(255, ego) / 255)
                    * (1 + 0.1 * Sb(gSoc / 100))
                    * (1 + 0.1 * status)
            };
            // Starting energy fraction, reduced by excretion and ingestion; it goes to
            // ev.EnergyStart.
            double energy = (1 - 0.5 * excrete) * (1 - 0.3 * ingest);
            var stateQ = new long[N_STATS];
            for (int i = 0; i < N_STATS; i++)
                stateQ[i] = ExactBoundary.FromDouble(state[i]);
            // Pace, adrenalin, sex and cortisol stay in their raw chemistry scale; only the
            // container changes to the ledger.
            return Build(p, gn, d.Form, id, name, rarity, uses, state, stateQ, energy,
                ExactBoundary.FromDouble(pace),
                ExactBoundary.FromDouble(adrNow),
                ExactBoundary.FromDouble(gutEff),
                ExactBoundary.FromDouble(sex),
                ExactBoundary.FromDouble(cort), sim);
        }

        /// <summary>Pure body numbers only -- the founder reads and the
        /// census tables.</summary>
        public static Entity EntityOf(FormPhen p, Genome genome, string id, string name = null)
        {
            // All state multipliers are 1 and stateQ is null, so each stat is its table value
            // alone.
            var state = new double[N_STATS];
            for (int i = 0; i < N_STATS; i++) state[i] = 1;
            // Neutral runtime values: pace 128 zeroes the thermal pace term, adrenalin and the sex
            // and cortisol readings are 0, and gut efficiency is 1.
            return Build(p, GenomeNumbers(genome), p.ClassifyQ(p.Q.AdultMass), id, name, null, null,
                state, null, 1, ExactMath.Of(128), 0, BASE, 0, 0, null);
        }

        private static Entity Build(FormPhen p, FormWarGenome gn, int form, string id, string name,
            string rarity, FormWarUses uses, double[] state, long[] stateQ, double energy,
            long pace, long adr, long eGut, long sex, long cort, Sim sim)
        {
            // Builds every part from the same body, genome and runtime numbers: stats first, then
            // element scores, moves, labels, affinities, class, passive and AI weights.
            var q = p.Q;
            var ev = new EvoWar();
            string hex = Entity.NormHex(id);
            Brain br = sim != null ? sim.Brain : null;

            var raw63 = new long[N_STATS];
            RawsQ(p, gn, raw63);
            var raw = new double[N_STATS];
            var genRaw = new double[N_STATS];
            var k = new int[N_STATS];
            for (int i = 0; i < N_STATS; i++)
            {
                // Each raw stat is placed in its own stat's distribution table.
                long gv = TableStatQ(i, raw63[i]);
                raw[i] = ExactBoundary.ToDouble(raw63[i]);
                genRaw[i] = ExactBoundary.ToDouble(gv);
                ev.Raw[i] = raw[i]; ev.Gen[i] = genRaw[i]; ev.State[i] = state[i];
                // Stat = table value × state multiplier, rounded; 132.5 × 0.8 gives 106.
                int s = ExactMath.RoundInt(stateQ == null ? gv : ExactMath.Mul(gv, stateQ[i]));
                // Stats may exceed 255; such cases are traced but kept.
                if (s > 255)            // no ceiling on stats
                    MindTrace.Hit(br, "war read: " + STAT_NAMES[i] + " " + s + " past 255 (no cap)");
                // Stats below 1 are traced and raised to 1.
                if (s < 1)
                { MindTrace.Hit(br, "war read: " + STAT_NAMES[i] + " " + s + " held at 1"); s = 1; }
                k[i] = s;
            }

            long bulk = BulkQ(p);
            long muscle = MuscleQ(p);
            long weapons = WeaponsQ(p, bulk);
            long BW = ExactMath.Pow(bulk, q.BWeapon - BASE);
            long horn = HornQ(q);
            // Square root of muscle, shared by the basic and heavy power terms.
            long sqrtS = ExactMath.Sqrt(muscle);

            // Soft-bounded weapon strength of claws, teeth and horn; it sets the crit multiplier.
            long bmA = SBQ(ExactMath.Frac(ExactMath.Ratio(q.Claws, 3) + ExactMath.Ratio(3L * q.Teeth, 10) + horn, 12, 10));
            // Soft-bounded eye term, centred on an eye size of 0.5 (1 << 29 is half of BASE) and
            // scaled up by eye count; it raises every accuracy and the tactical power.
            long bmB = SBQ(ExactMath.Mul(ExactMath.Frac(q.EyeSize - (1L << 29), 12, 10), BASE + ExactMath.Ratio(q.EyeCount, 4)));

            var e = new long[N_EL];
            ElementScoresQ(p, gn, pace, adr, eGut, e);
            for (int i = 0; i < N_EL; i++) ev.Elements[i] = ExactBoundary.ToDouble(e[i]);
            int topI = TopElement(e);
            bool hard = Hard(p.Cover);
            bool shellOrPlate = p.Cover == 2 || p.Cover == 3;

            // Arousal above 200: the default 227.5 gives 27.5.
            long deviation = gn.ArousalQ - ExactMath.Of(AROUSAL_LO_I);
            bool instinctOvr = 2 * deviation >= ExactMath.Of(AROUSAL_SPAN_I);
            bool struggleAuto = 4 * deviation >= ExactMath.Of(165);        // 55 * 3

            // Claws weigh a third each; jaws count only when their byte reaches 64.
            long clawW = ExactMath.Ratio(q.Claws, 3);
            long jawW = q.JawsByte >= WEAPON_ON_BYTE ? (long)q.Jaws : 0;
            string bLabel;
            long bSig;
            // With no claws or jaws the basic move is a paw strike, whose signal is (pawSize −
            // 0.7) / 0.7; paw size 1.05 gives 0.5.
            if (clawW <= 0 && jawW <= 0)
            {
                bLabel = "paw strike";
                // (pawSize - 0.7) / 0.7
                bSig = ExactMath.Frac(q.PawSize - ExactMath.Ratio(7, 10), 10, 7);
            }
            else if (clawW >= jawW) { bLabel = "claw swipe"; bSig = ExactMath.Mul(clawW, BW); }
            else { bLabel = "bite"; bSig = ExactMath.Mul(jawW, BW); }

            // Power is 40 to 100 and accuracy 90 to 100, each from a soft bound; the basic move's
            // element follows the best-scoring pool entry.
            var basic = Mv(Tables.ARSENAL_BASIC[TopOf(e, Tables.ARSENAL_BASIC)],
                40 + RI((60), SBQ(C03 + ExactMath.Mul(ExactMath.Frac(bSig, 15, 10), sqrtS))), 90 + RI((10), bmB), 0);

            // Heavy candidates in label order; bulk is always a candidate, so body slam wins when
            // the others are zero.
            var heavyLabels = new[] { "horn charge", "tail sweep", "shell bash", "wing dive", "body slam" };
            var heavySigs = new[]
            {
                q.HornType > 0 ? ExactMath.Mul(ExactMath.Frac(horn, 15, 10), BW) : 0,
                ExactMath.Mul((p.Tail >= 2 ? q.TailLen : 0) + ExactMath.Frac(q.TailClub, 15, 10), BW),
                shellOrPlate ? C12 : 0,
                p.WingPairs > 0 ? ExactMath.Frac(q.LimbLen, 11, 10) : 0,
                bulk
            };
            // Ties keep the earlier candidate.
            int hi = 0;
            for (int i = 1; i < heavySigs.Length; i++) if (heavySigs[i] > heavySigs[hi]) hi = i;
            long heavyW = heavySigs[hi];
            // Power is 80 plus up to 75, accuracy 75 plus up to 15, energy 15 plus up to 15 from
            // the soft-bounded winning signal.
            var heavy = Mv(Tables.ARSENAL_HEAVY[TopOf(e, Tables.ARSENAL_HEAVY)],
                80 + RI((75), SBQ(C03 + ExactMath.Mul(ExactMath.Frac(heavyW, 9, 10), sqrtS))), 75 + RI((15), bmB),
                15 + RI((15), SBQ(heavyW)));

            // Chosen in priority order: four or more leg pairs, then antenna, then jaws, then
            // arousal at least half a span above 200, else repair.
            string tacticalName = p.LegPairs >= 4 ? "Signal Jammer" : q.Antenna ? "Neural Dampener"
                : jawW > 0 ? "Armor Etch" : instinctOvr ? "System Overclock" : "Repair Protocol";
            string tacticalLabel = p.LegPairs >= 4 ? "web trap" : q.Antenna ? "antenna buzz"
                : jawW > 0 ? "acid bite" : instinctOvr ? "adrenal rush" : "lick wounds";
            MoveDef tacticalDef = null;
            // The last definition with a matching name is used.
            foreach (var d in Tables.ARSENAL_TACTICAL)
                if (d.Name == tacticalName) { tacticalDef = d; }
            // Mean of muscle and the eye term, feeding the tactical power.
            long bond = ExactMath.DivRound(muscle + bmB, 2);
            var tactical = Mv(tacticalDef, 60 + RI((45), SBQ(C03 + bond)), 85 + RI((15), bmB), 10 + RI((15), SBQ(ExactMath.DivRound(bulk, 2))));

            // Power is 150 plus up to 99, with accuracy and energy fixed at 100.
            var ultimate = Mv(Tables.ARSENAL_ULTIMATE[TopOf(e, Tables.ARSENAL_ULTIMATE)],
                150 + RI((99), SBQ(C03 + ExactMath.Mul(ExactMath.Frac(ExactMath.Sqrt(ExactMath.Mul(bulk, muscle)), 8, 10), BASE + weapons))),
                100, 100);

            // The first guard definition, always with a Neutral element.
            var guard = Mv(Tables.ARSENAL_GUARD[0], 0, 100, 0, "Neutral");

            var moves = new[] { basic, heavy, tactical, ultimate, guard };
            // Only the four attack slots learn; guard is left out. Power gains 0.2 × uses / (uses
            // + 20) plus 0.05 × watched / (watched + 20): 20 uses and no watching give × 1.1, so
            // 100 becomes 110.
            if (uses != null)
                for (int i = 0; i < 4; i++)
                {
                    long usesV = Math.Max(0, uses.Uses[i]), watchV = Math.Max(0, uses.Watched[i]);
                    long escF = BASE + ExactMath.Ratio(2 * usesV, 10 * (usesV + 20))
                        + ExactMath.Ratio(5 * watchV, 100 * (watchV + 20));
                    moves[i].Power = RI(moves[i].Power, escF);
                }

            ev.Labels[SL_BASIC] = bLabel;
            ev.Labels[SL_HEAVY] = heavyLabels[hi];
            ev.Labels[SL_TACTICAL] = tacticalLabel;
            // Ultimate label by form number.
            ev.Labels[SL_ULT] = ULT_LABEL[form];
            ev.Labels[SL_GUARD] = hard ? "shell guard" : "brace";

            var names = Tables.ELEMENTS_GEN2;
            // Resistant to the top element, weak to its opposite; cover 4 adds a volt immunity
            // unless volt is the top or the weak element.
            int oppI = OPPOSITE[topI];
            var aff = new Affinities
            {
                Resistant = new[] { names[topI] },
                Weak = new[] { names[oppI] },
                Immune = p.Cover == 4 && oppI != E_VOLT && topI != E_VOLT
                    ? new[] { names[E_VOLT] } : new string[0],
            };

            // First match wins: cover 4, then cover 1, then working wings, then the top element;
            // volt and plasma share a class.
            string classification = p.Cover == 4 ? "Crystalline-Entity"
                : p.Cover == 1 ? "Organic-Hybrid"
                : WorkingWings(p) ? "Spectral-Ether"
                : topI == E_VOLT || topI == E_PLASMA ? "Techno-Construct"
                : topI == E_THERMAL ? "Volcanic-Elemental"
                : topI == E_VOID ? "Spectral-Ether"
                : "Organic-Hybrid";

            // First match wins, so spines at or above 64 give thorns even for a hard cover.
            if (q.SpinesByte >= WEAPON_ON_BYTE) ev.Passive = "thorns";
            else if (hard) ev.Passive = "bulwark";
            else if (jawW > 0) ev.Passive = "lifesteal";
            else if (topI == E_THERMAL) ev.Passive = "overclock";
            else if (struggleAuto) ev.Passive = "laststand";
            else ev.Passive = "regen";

            // Boldness is tanh of (sex − cortisol) / 64, so it stays between −1 and 1 and rises
            // with sex and falls with cortisol.
            long bold = ExactMath.Tanh(ExactMath.DivRound(sex - cort, 64));
            ev.Boldness = ExactBoundary.ToDouble(bold);
            var ai = ev.Ai;
            // Each weight is (c + k × bold) / 100, so bold shifts a weight by at most k
            // hundredths.
            ai[0] = Ai(78, 15, bold);
            ai[1] = Ai(55, -25, bold);
            ai[6] = Ai(50, -25, bold);
            ai[3] = Ai(28, -10, bold);
            ai[4] = Ai(35, -10, bold);
            ai[5] = Ai(60, -15, bold);
            ai[7] = Ai(30, 10, bold);
            ai[8] = Ai(106, 20, bold);
            ev.Prefer = uses != null ? uses.Prefer : null;
            // YieldBelow = (255 − persistence) / 255 × (1 − bold / 2); with bold 0, persistence 0
            // gives 1 and persistence 255 gives 0.
            ev.YieldBelow = ExactBoundary.Ratio(checked((255L - p.Persistence) * (2147483648L - bold)), 510L * BASE);
            ev.EnergyStart = energy;

            // rolledMax runs from 120 toward 200 with bmA, so the crit multiplier runs from 1.2
            // toward 2.0.
            int rolledMax = ExactMath.RoundInt(ExactMath.Of(120) + 80 * bmA);
            // A null name or rarity falls back to the phonetic name from the id and Common;
            // Resilience is floor(SPR × 95 / 255), 95 at SPR 255.
            var entity = new Entity
            {
                Name = name ?? PhoneticName(hex),
                Classification = classification,
                Rarity = rarity ?? "Common",
                FormFactor = FormGenes.FORM_NAMES[form],
                Catalyst = Tables.CATALYSTS_GEN2[topI],
                Stats = new Stats
                {
                    Hp = k[HP], Atk = k[ATK], Def = k[DEF], Spd = k[SPD], Int = k[INT], Spr = k[SPR],
                    CritMultiplier = ExactBoundary.Ratio(rolledMax, 100),
                    Resilience = (int)ExactMath.FloorDiv(k[SPR] * 95L, 255),
                },
                Moves = new Moves
                {
                    Basic = moves[0], Heavy = moves[1], Tactical = moves[2], Ultimate = moves[3], Guard = moves[4],
                    Passive = new PassiveMove
                    {
                        Name = Passives.ByKey(ev.Passive).Label,
                        Description = Passives.ByKey(ev.Passive).Desc,
                    },
                },
                Combat = new CombatNames
                {
                    Basic = moves[0].Name, Heavy = moves[1].Name, Tactical = moves[2].Name,
                    Ultimate = moves[3].Name, Guard = moves[4].Name, Passive = Passives.ByKey(ev.Passive).Label,
                },
                Affinities = aff,
                Jitters = new string[0],
                SeedKey = id,
                Evo = ev,
                OriginFragment = "Grown from its genes.",
                VisualSummary = "",
            };
            return entity;
        }

        /// <summary>Ai row: (c + k * bold) / 100 in the fixed-point ledger.</summary>
        private static double Ai(int c, int k, long bold)
        {
            // (c × BASE + k × bold) over 100 × BASE: c = 78, k = 15 gives 0.78 at bold 0 and 0.93
            // at bold 1.
            return ExactBoundary.Ratio(checked(c * BASE + k * bold), 100L * BASE);
        }

        /// <summary>Encounter identity from the hex id: uppercase initial.</summary>
        public static string PhoneticName(string hex)
        {
            // Takes the hex characters at 0, 8, … 56, so hex needs at least 57 characters; each
            // gives one syllable, with "ka" for a character that is not a hex digit.
            var sb = new StringBuilder();
            for (int i = 0; i < 64; i += 8)
            {
                int d = JsMath.HexNibble(hex[i]);
                sb.Append(d >= 0 ? Tables.PHONETICS[d] : "ka");
            }
            string n = sb.ToString();
            return char.ToUpperInvariant(n[0]) + n.Substring(1);
        }

        /// <summary>label -- name (element) power / accuracy % / energy E.</summary>
        public static string MoveText(Entity e, int slot)
        {
            // Produces text like "bite -- Name (Volt) 72 / 95 % / 0 E"; the label is empty when
            // the entity has no Evo record.
            var m = e.Moves.Get(SLOTS[slot]);
            string lbl = e.Evo != null ? e.Evo.Labels[slot] : "";
            var inv = CultureInfo.InvariantCulture;
            return lbl + " -- " + m.Name + " (" + m.Element + ") " + m.Power.ToString(inv) + " / " + m.Accuracy.ToString(inv) + " % / " + m.Energy.ToString(inv) + " E";
        }

        public static string BattleId(int round, string pair)
        {
            // Round 3 with pair "ab" gives "VB:3:ab".
            return "VB:" + round.ToString(CultureInfo.InvariantCulture) + ":" + pair;
        }

        public static BattleState Start(Entity a, Entity b, string soul, int round, string pair)
        {
            // Starts the battle with an id built from the round and pair.
            return Battle.InitEvo(a, b, soul, round, BattleId(round, pair));
        }

        public static BattleState Turn(BattleState st, out string action)
        {
            // The AI picks an action from the current state, the turn runs, and the chosen action
            // is passed back.
            action = SmartAi.Choose(st);
            return Battle.ExecuteTurn(st, action);
        }

        /// <summary>The HP delta a turn put on `side`.</summary>
        public static int HpLost(BattleState before, BattleState after, int side)
        {
            // Positive when the side lost HP over the turn, negative when it healed.
            return before.Participants[side].CurrentHp - after.Participants[side].CurrentHp;
        }

        /// <summary>End reason: "" in flight, "yield" or "ko".</summary>
        public static string EndKind(BattleState st)
        {
            // An active battle reports ""; otherwise the newest yield or win log decides, and "ko"
            // is the fallback.
            if (st.IsActive) return "";
            for (int i = st.Logs.Count - 1; i >= 0; i--)
            {
                string k = st.Logs[i].Kind;
                if (k == "yield") return "yield";
                if (k == "win") return "ko";
            }
            return "ko";
        }
    }
}

/*
 * Turns a FORM life's genes, body and chemistry into a battle Entity, and runs fights between two
 * such Entities. GenomeNumbers reads brain size, learning, cortisol and arousal from the genome.
 * RawsQ combines these with body geometry into six raw stats, and TableStatQ ranks each against a
 * generated quantile table to give a value from 10 to 255. Build serves both the living read,
 * which scales each stat by state factors from chemistry, organs and bonds, and the bare-genome
 * read, which uses factor 1; it also derives element scores, five moves, affinities, class,
 * passive and AI weights. Most arithmetic is fixed point through ExactMath, with double wrappers
 * converting at the edges, and Start, Turn and EndKind drive a battle through Pixels.Battle.
 */
using System;

namespace Buddies.Evolution.Organism
{
    /// Battle reads for FORM lives: genes and body (FormPhen/FormGenes/FormReport)
    /// become a battle Entity, and two Entities fight turn by turn.
    public static class FormWar
    {
        /// Stat order HP/ATK/DEF/SPD/INT/SPR; 5 move slots.
        public static readonly string[] STAT_NAMES = { "HP", "ATK", "DEF", "SPD", "INT", "SPR" };
        /// <summary>
        /// Slot names in SL_BASIC..SL_GUARD order; MoveText maps a slot index to the key passed to
        /// Moves.Get, and Build fills Labels in the same order.
        /// </summary>
        public static readonly string[] SLOTS = { "basic", "heavy", "tactical", "ultimate", "guard" };
        /// Def order THERMAL VOLT CRYO CORROSIVE VOID PLASMA KINETIC; OPPOSITE[e] is e's
        /// strong element (thermal<->cryo, volt<->kinetic, void<->plasma, corrosive -> thermal).
        public static readonly int[] OPPOSITE = { 2, 6, 0, 0, 5, 4, 1 };

        /// <summary>
        /// Indices into the six-stat arrays: raws, quantile table columns and the Stats fields.
        /// N_STATS sizes those arrays.
        /// </summary>
        public const int HP = 0, ATK = 1, DEF = 2, SPD = 3, INT = 4, SPR = 5, N_STATS = 6;
        public const int SL_BASIC = 0, SL_HEAVY = 1, SL_TACTICAL = 2, SL_ULT = 3, SL_GUARD = 4;
        /// <summary>
        /// Element indices follow the order of OPPOSITE and of the score array that ElementScoresQ
        /// fills; TopElement returns one of these.
        /// </summary>
        public const int E_THERMAL = 0, E_VOLT = 1, E_CRYO = 2, E_CORROSIVE = 3, E_VOID = 4, E_PLASMA = 5, E_KINETIC = 6, N_EL = 7;

        /// <summary>
        /// Build's familiarity boost writes the same 20, 0.2 and 0.05 as literals.
        /// </summary>
        public const double LEARN_HALF = 20.0, LEARN_USE = 0.2, LEARN_WATCH = 0.05;
        /// <summary>
        /// Fractional form of WEAPON_ON_BYTE, 64 of 255.
        /// </summary>
        public const double WEAPON_ON = 64.0 / 255.0;
        public const int MOVE_CAP = 50;
        // The cortisol half-life reference, the arousal middle, and the weapon threshold.
        public const double CORT_HL_REF = 3000.0;
        public const double AROUSAL_LO = 200.0, AROUSAL_SPAN = 55.0;
        /// <summary>
        /// Integer copies used where the fixed-point code needs exact whole values; AROUSAL_LO_I
        /// plus half of AROUSAL_SPAN_I, 227.5, is the default arousal when no emitter gene is
        /// found.
        /// </summary>
        private const int CORT_HL_REF_I = 3000, AROUSAL_LO_I = 200, AROUSAL_SPAN_I = 55;
        /// <summary>
        /// A jaws or spines byte at or above this counts as present; it gates the jaws fraction and
        /// the thorns passive in Build.
        /// </summary>
        public const int WEAPON_ON_BYTE = 64;

        // Hundredths: cover C00 SOFT, C01 AEROBLADE, C02 FOREST, C03 CRYSTALSOUL, C04 CLOAK.
        private static long[] Hundredths(params int[] h)
        {
            // Converts each whole hundredth to an exact fixed-point fraction, so 85 becomes 0.85;
            // the arrays below are indexed by cover value 0..4.
            long[] a = new long[h.Length];
            for (int i = 0; i < h.Length; i++) a[i] = ExactMath.Ratio(h[i], 100);
            return a;
        }
        /// <summary>
        /// Per-cover HP armour (HP is scaled by 1 + armour), DEF multiplier and SPD multiplier.
        /// SOFT changes nothing, and the hard covers trade speed for defence: FOREST gives 1.8x DEF
        /// but 0.75x SPD.
        /// </summary>
        private static readonly long[] ARMOUR   = Hundredths(0, 10, 40, 35, 30);
        private static readonly long[] COVER_DEF = Hundredths(100, 85, 180, 165, 155);
        private static readonly long[] COVER_SPD = Hundredths(100, 95, 75, 85, 90);
        /// <summary>
        /// Fixed scales used below: 0.3 is the base of every move-power softbound, 0.33, 0.67 and
        /// 0.75 are bulk exponents for DEF, ATK and HP, 1.2 is the soft-shell heavy mass, and 0.55
        /// normalises head fraction for INT.
        /// </summary>
        private static readonly long C03 = ExactMath.Ratio(3, 10);
        private static readonly long C033 = ExactMath.Ratio(33, 100);
        private static readonly long C067 = ExactMath.Ratio(67, 100);
        private static readonly long C075 = ExactMath.Ratio(75, 100);
        private static readonly long C12 = ExactMath.Ratio(12, 10);
        private static readonly long C055 = ExactMath.Ratio(55, 100);
        /// <summary>
        /// Softbound 1 - e^-x: 0 maps to 0, 1 to about 0.632, and large x approaches 1. SBQ is the
        /// fixed-point form used in every move power.
        /// </summary>
        private static double SB(double x) { return 1.0 - Math.Exp(-x); }
        private static long SBQ(long x) { return ExactMath.SoftBound(x); }
        /// <summary>
        /// True for FOREST, CRYSTALSOUL and CLOAK; these give the shell guard label and the bulwark
        /// passive.
        /// </summary>
        private static bool Hard(int cover) { return cover == 2 || cover == 3 || cover == 4; }

        // ---- reads --------------------------------------------------------------

        public static FormWarGenome GenomeNumbers(Genome g)
        {
            // Scans every gene once. MindLobe genes add W*H cells and, when they carry learn
            // values, a share of Learn[0] over the founder's value for that role. Only the first
            // cortisol chemistry gene and the first adrenalin emitter on the arousal locus are
            // read.
            FormWarGenome w = new FormWarGenome();
            int nf = 0;
            long cells = 0, shareSum = 0;
            long cort = 0;
            long adr = 0;
            // The flags stop later duplicates of the cortisol and arousal genes from overwriting
            // the first ones found.
            bool haveCort = false, haveAdr = false;
            if (g != null && g.Genes != null)
                for (int i = 0; i < g.Genes.Count; i++)
                {
                    Gene ge = g.Genes[i];
                    if (ge.Type == GeneType.MindLobe)
                    {
                        cells += (long)ge.W * (long)ge.H;
                        if (ge.Learn != null && ge.Learn.Length > 0)
                        {
                            int[] lf = MindLearn.Founder(ge.Role);
                            // A founder value of zero skips the gene, so it adds neither to the
                            // sum nor to the divisor; checked makes an overflowing sum throw.
                            if (lf[0] > 0) { shareSum = checked(shareSum + ExactMath.Ratio(ge.Learn[0], lf[0])); nf++; }
                        }
                    }
                    else if (ge.Type == GeneType.Chemistry && ge.Chem == Chem.CORTISOL && !haveCort)
                    { cort = ge.HalfLife; haveCort = true; }
                    else if (ge.Type == GeneType.Emitter && ge.Chem == Chem.ADRENALIN && ge.Locus == "arousal" && !haveAdr)
                    { adr = ge.Gain; haveAdr = true; }
                }
            // Rounded mean share; shares 0.8 and 1.2 give 1.0. With no usable learn gene the
            // multiplier is 1.
            w.LearnQ = nf > 0 ? ExactMath.DivRound(shareSum, nf) : ExactMath.ONE;
            // Each missing read falls back to a default, bumps Missing and is traced: 1 cell, the
            // 3000 half-life, and arousal 200 + 55/2 = 227.5.
            if (cells <= 0) { cells = 1; w.Missing++; MindTrace.Hit(null, "war read: no MindLobe genes -- 1 cell"); }
            w.CellsQ = ExactMath.Of(cells);
            if (!haveCort) { w.CortHlQ = ExactMath.Of(CORT_HL_REF_I); w.Missing++;
                MindTrace.Hit(null, "war read: no cortisol half-life gene -- the reference"); }
            else w.CortHlQ = ExactMath.Of(cort);
            if (!haveAdr) { w.ArousalQ = ExactMath.Of(AROUSAL_LO_I) + ExactMath.Ratio(AROUSAL_SPAN_I, 2); w.Missing++;
                MindTrace.Hit(null, "war read: no adrenalin arousal emitter -- the founders' middle"); }
            else w.ArousalQ = ExactMath.Of(adr);
            // The double copies mirror the exact values for float readers; RawsQ and Build compute
            // from the Q fields.
            w.Cells = ExactBoundary.ToDouble(w.CellsQ);
            w.Learn = ExactBoundary.ToDouble(w.LearnQ);
            w.CortHl = ExactBoundary.ToDouble(w.CortHlQ);
            w.Arousal = ExactBoundary.ToDouble(w.ArousalQ);
            return w;
        }
        public static double Bulk(FormPhen p)
        {
            // The double wrappers go through the fixed-point readers, so both forms agree up to
            // conversion.
            return ExactBoundary.ToDouble(BulkQ(p));
        }
        public static double Muscle(FormPhen p)
        {
            return ExactBoundary.ToDouble(MuscleQ(p));
        }
        public static double Horn(Traits.TraitTree t)
        {
            // Horn length divided by 1.2, and zero without a horn type; HornQ computes the same on
            // the fixed-point body.
            return t.hornType <= 0 ? 0.0 : t.hornLen / 1.2;
        }
        public static double Weapons(FormPhen p, double bulk)
        {
            return ExactBoundary.ToDouble(WeaponsQ(p, ExactBoundary.FromDouble(bulk)));
        }
        /// "Wings work" as body geometry: present and lifting more than the body it lifts.
        public static bool WorkingWings(FormPhen p)
        {
            // Lift is evaluated at adult mass and must strictly exceed it; a wingless body fails
            // the first test.
            return p.WingPairs > 0 && p.WingLiftQ(p.Q.AdultMass) > p.Q.AdultMass;
        }
        public static long BulkQ(FormPhen p)
        {
            // Adult mass x girth x stature x first segment girth; a non-positive segment girth
            // counts as 1 so it cannot zero the product.
            FormPhenQ w = p.Q;
            return ExactMath.Mul(ExactMath.Mul(ExactMath.Mul(w.AdultMass, w.Girth), w.Stature),
                                 w.SegGirth0 > 0 ? w.SegGirth0 : ExactMath.ONE);
        }
        public static long MuscleQ(FormPhen p)
        {
            // Muscle is limb girth times paw size.
            return ExactMath.Mul(p.Q.LimbGirth, p.Q.PawSize);
        }
        public static long HornQ(FormPhenQ q)
        {
            return q.HornType <= 0 ? 0L : ExactMath.Frac(q.HornLen, 10, 12);
        }
        public static long WeaponsQ(FormPhen p, long bulk)
        {
            FormPhenQ w = p.Q;
            // Weapon mass is claws/12 plus 0.35 jaws, 0.3 horn, 0.15 spines and 0.3 tail club.
            long wm = ExactMath.Ratio(25 * w.Claws, 300) + ExactMath.Frac(w.Jaws, 35, 100) +
                      ExactMath.Frac(HornQ(w), 30, 100) + ExactMath.Frac(w.Spines, 15, 100) +
                      ExactMath.Frac(w.TailClub, 30, 100);
            // Scaled by bulk^(BWeapon - 1): BWeapon 1 leaves the mass unchanged, and higher values
            // favour larger bodies.
            return ExactMath.Mul(wm, ExactMath.Pow(bulk, w.BWeapon - ExactMath.ONE));
        }

        // ---- raws, scores, elements ---------------------------------------------

        public static void Raws(FormPhen p, FormWarGenome gn, double[] o)
        {
            // Computes exactly, then converts each of the six values; o needs at least N_STATS
            // entries.
            long[] q = new long[FormWar.N_STATS];
            RawsQ(p, gn, q);
            for (int i = 0; i < FormWar.N_STATS; i++) o[i] = ExactBoundary.ToDouble(q[i]);
        }
        public static void RawsQ(FormPhen p, FormWarGenome gn, long[] o)
        {
            FormPhenQ w = p.Q;
            // arm = bulk^0.33 is both the DEF base and the SPD divisor, so a heavier body defends
            // better and moves slower.
            long bulk = BulkQ(p), muscle = MuscleQ(p);
            long arm = ExactMath.Pow(bulk, C033);
            // HP is bulk^0.75 raised by the cover's armour; FOREST gives x1.4.
            o[HP]  = ExactMath.Mul(ExactMath.Pow(bulk, C075), ExactMath.ONE + ARMOUR[p.Cover]);
            // ATK is muscle x bulk^0.67 x (1 + weapon mass).
            o[ATK] = ExactMath.Mul(ExactMath.Mul(muscle, ExactMath.Pow(bulk, C067)),
                                   ExactMath.ONE + WeaponsQ(p, bulk));
            // Only SOFT cover adds fur: 0.4 x fur length x density on top of its 1.0 factor.
            long coverDef = COVER_DEF[p.Cover] + (p.Cover == Cover.C00SOFT ? ExactMath.Frac(ExactMath.Mul(w.FurLen, w.FurDens), 4, 10) : 0L);
            // Girth above 1 adds half its excess, so girth 1.4 gives x1.2; girth below 1 lowers
            // DEF.
            o[DEF] = ExactMath.Mul(ExactMath.Mul(arm, coverDef), ExactMath.ONE + ExactMath.DivRound(w.Girth - ExactMath.ONE, 2));
            // Spring by leg pairs. Legless bodies get 0.8 with fins, or 0.6 + 0.4 elongation
            // without. One, two, three and four or more pairs give 1.0, 1.15, 1.2 and 1.25.
            long springQ = p.LegPairs == 0
                ? (p.FinPairs > 0 ? ExactMath.Ratio(8, 10) : ExactMath.Ratio(6, 10) + ExactMath.Frac(w.Elongation, 4, 10))
                : p.LegPairs == 1 ? ExactMath.ONE
                : p.LegPairs == 2 ? ExactMath.Ratio(115, 100)
                : p.LegPairs == 3 ? ExactMath.Ratio(12, 10)
                : ExactMath.Ratio(125, 100);
            // SPD is limb length x leg length over arm, times spring and the cover's speed factor;
            // working wings add 30%.
            long spd = ExactMath.Mul(ExactMath.Mul(ExactMath.Div(ExactMath.Mul(w.LimbLen, w.LegLen), arm), springQ),
                                     COVER_SPD[p.Cover]);
            o[SPD] = WorkingWings(p) ? ExactMath.Frac(spd, 13, 10) : spd;
            // INT is cells x mean learn share x (head fraction / 0.55) x (1 + eyes/10); two eyes
            // give x1.2.
            o[INT] = ExactMath.Mul(ExactMath.Mul(ExactMath.Mul(gn.CellsQ, gn.LearnQ), ExactMath.Div(w.HeadFrac, C055)),
                                   ExactMath.ONE + ExactMath.Ratio(w.EyeCount, 10));
            // SPR is 3000 over the cortisol half-life, times 2.1 minus tempo. Half-life 3000 and
            // tempo 1 give 1.1, and a shorter half-life raises it.
            o[SPR] = ExactMath.Mul(ExactMath.Div(ExactMath.Of(CORT_HL_REF_I), gn.CortHlQ), ExactMath.Ratio(21, 10) - w.Tempo);
        }
        public static double Cdf(double[] q, double x)
        {
            // q is an ascending quantile table of n+1 points. The result is the position of x
            // within the table as a fraction, extended linearly outside it.
            int n = q.Length - 1;
            // Below the table, the lower half's slope is halved, so x one lower-half width under
            // q[0] gives -0.5. A flat lower half gives 0.
            if (x < q[0]) return q[n / 2] - q[0] > 0 ? 0.5 * (x - q[0]) / (q[n / 2] - q[0]) : 0.0;
            // Above the table, the value passes 1 in the same way, using the upper half.
            if (x > q[n]) return 1.0 + (q[n] - q[n / 2] > 0 ? 0.5 * (x - q[n]) / (q[n] - q[n / 2]) : 0.0);
            int lo = 0, hi = n;                // lower bound: first i with q[i] >= x
            while (lo < hi) { int mid = (lo + hi) >> 1; if (q[mid] < x) lo = mid + 1; else hi = mid; }
            // An exact hit on a run of equal entries returns the run's middle index: q =
            // {0,10,10,30,40} and x = 10 give (1+2)/2/4 = 0.375.
            if (q[lo] == x) { int t = lo; while (t < n && q[t + 1] == x) t++; return (lo + t) / 2.0 / n; }
            // Otherwise it interpolates between q[lo-1] and q[lo]. lo is at least 1 here, because
            // x >= q[0] and q[lo] != x. For q = {0,10,20,30,40} and x = 25, lo = 3 and the result
            // is (2 + 0.5)/4 = 0.625.
            return (lo - 1 + (x - q[lo - 1]) / (q[lo] - q[lo - 1])) / n;
        }
        public static long CdfQ(long[] q, long x)
        {
            // Fixed-point twin of Cdf with the same branches and edge cases.
            int n = q.Length - 1;
            if (x < q[0]) return q[n / 2] - q[0] > 0 ? ExactMath.Div(x - q[0], 2 * (q[n / 2] - q[0])) : 0L;
            if (x > q[n]) return ExactMath.ONE + (q[n] - q[n / 2] > 0 ? ExactMath.Div(x - q[n], 2 * (q[n] - q[n / 2])) : 0L);
            int lo = 0, hi = n;
            while (lo < hi) { int mid = (lo + hi) >> 1; if (q[mid] < x) lo = mid + 1; else hi = mid; }
            if (q[lo] == x) { int t = lo; while (t < n && q[t + 1] == x) t++; return ExactMath.Ratio(lo + t, 2L * n); }
            return ExactMath.DivRound(ExactMath.Of(lo - 1) + ExactMath.Div(x - q[lo - 1], q[lo] - q[lo - 1]), n);
        }
        public static double TableStat(int stat, double raw)
        {
            return ExactBoundary.ToDouble(TableStatQ(stat, ExactBoundary.FromDouble(raw)));
        }
        public static long TableStatQ(int stat, long raw)
        {
            // The generated quantile table must be loaded before any stat can be read.
            if (StatTableV2.Q == null) throw new InvalidOperationException("StatTableV2 not generated (run.sh form table <path>)");
            // Maps the CDF onto 10..255 across the table, so CDF 0.5 gives 132.5; raws outside the
            // table fall below 10 or rise above 255.
            return ExactMath.Of(10) + 245L * CdfQ(StatTableV2.Q[stat], raw);
        }
        public static void ElementScores(FormPhen p, FormWarGenome gn, double pace, double adrNow, double gutEff, double[] e)
        {
            // Scores land in the THERMAL..KINETIC order of the E_ constants.
            long[] s = new long[7];
            ElementScoresQ(p, gn, ExactBoundary.FromDouble(pace), ExactBoundary.FromDouble(adrNow),
                           ExactBoundary.FromDouble(gutEff), s);
            for (int k = 0; k < 7; k++) e[k] = ExactBoundary.ToDouble(s[k]);
        }
        public static void ElementScoresQ(FormPhen p, FormWarGenome gn, long pace, long adrNow, long gutEff, long[] e)
        {
            FormPhenQ w = p.Q;
            long bulk = BulkQ(p), muscle = MuscleQ(p);
            // Hue of 50 or less, or of 330 or more, counts as vivacious and adds 0.4 to THERMAL.
            bool vivacious = w.Hue <= MOVE_CAP || !(w.Hue < 330);
            // KINETIC is half the muscle plus 0.3 bulk, with 0.5 added for FOREST or CRYSTALSOUL
            // and 0.3 for CLOAK.
            e[E_KINETIC]  = ExactMath.Frac(muscle, 5, 10) + ExactMath.Frac(bulk, 3, 10)
                            + (p.Cover == Cover.C02FOREST || p.Cover == Cover.C03CRYSTALSOUL ? ExactMath.Ratio(5, 10)
                               : p.Cover == Cover.C04CLOAK ? ExactMath.Ratio(3, 10) : 0L);
            // THERMAL is 0.6 tempo plus the hue bonus plus 3/1280 per unit of pace above 128, so
            // pace 128 adds nothing and pace 256 adds 0.3.
            e[E_THERMAL]  = ExactMath.Frac(w.Tempo, 6, 10) + (vivacious ? ExactMath.Ratio(4, 10) : 0L)
                            + ExactMath.Frac(pace - ExactMath.Of(128), 3, 1280);
            // CRYO reads fur, girth above 1, and 0.2 for CLOAK.
            e[E_CRYO]     = ExactMath.Frac(ExactMath.Mul(w.FurLen, w.FurDens), 8, 10)
                            + ExactMath.Frac(ExactMath.Max(0, w.Girth - ExactMath.ONE), 4, 10)
                            + (p.Cover == Cover.C04CLOAK ? ExactMath.Ratio(2, 10) : 0L);
            // VOLT gains 1/110 per unit of arousal above 200 (0.25 at the default 227.5), 0.6 with
            // an antenna, 0.4 x fur spike, and up to 0.3 from current adrenalin at 255.
            e[E_VOLT]     = ExactMath.Frac(gn.ArousalQ - ExactMath.Of(AROUSAL_LO_I), 5, 550)
                            + (w.Antenna ? ExactMath.Ratio(6, 10) : 0L) + ExactMath.Frac(w.FurSpike, 4, 10)
                            + ExactMath.Frac(adrNow, 3, 2550);
            // PLASMA, CORROSIVE and VOID read glow, wiring and scan; jaws, teeth and gut; and head
            // size, two eyes and translucency. A head fraction under 0.3 subtracts from VOID.
            e[E_PLASMA]   = w.Glow + w.Wire + (w.Scan ? ExactMath.Ratio(5, 10) : 0L);
            e[E_CORROSIVE]= ExactMath.Frac(w.Jaws, 9, 10) + ExactMath.Ratio(2 * w.Teeth, 10) + ExactMath.Frac(gutEff, 2, 10);
            e[E_VOID]     = ExactMath.Frac(w.HeadFrac - C03, 12, 10) + (w.EyeCount == 2 ? ExactMath.Ratio(6, 10) : 0L)
                            + ExactMath.Frac(w.Translu, 3, 10);
        }

        // ---- move text ------------------------------------------------------------

        /// The pool entry whose element scores highest; the first pool entry is the fallback.
        static int TopOf(long[] e, Pixels.MoveDef[] pool)
        {
            int top = 0;                                // first pool element is the fallback
            long best = long.MinValue;
            bool have = false;
            for (int i = 0; i < pool.Length; i++)
            {
                // A pool entry's element is located in ELEMENTS_GEN2, and that index reads e.
                // Entries with an unlisted element are skipped, and only a strictly higher score
                // replaces the pick, so ties keep the earlier entry.
                int k = Array.IndexOf(Pixels.Tables.ELEMENTS_GEN2, pool[i].Element);
                if (k >= 0 && (!have || e[k] > best)) { best = e[k]; top = i; have = true; }
            }
            return top;
        }
        static int TopElement(long[] e)
        {
            int top = 0;
            // The strict comparison keeps the lowest index on ties, so all-equal scores give
            // THERMAL.
            for (int k = 1; k < N_EL; k++) if (e[k] > e[top]) top = k;
            return top;
        }
        static Pixels.Move Mv(Pixels.MoveDef d, int power, int acc, int energy, string element = null)
        {
            // Copies name and description from the definition; a given element replaces the
            // definition's.
            return new Pixels.Move { Name = d.Name, Element = element ?? d.Element,
                Description = d.Description, Power = power, Accuracy = acc, Energy = energy };
        }
        /// <summary>
        /// Fixed-point k x x rounded to an int; checked makes an overflowing product throw rather
        /// than wrap.
        /// </summary>
        static int RI(long k, long x) { return ExactMath.RoundInt(checked(k * x)); }

        // ---- the reading apparatus --------------------------------------------------

        /// A living FORM life -> Entity: its genes, body and current chemistry.
        /// Readers only: nothing in this method touches the sim.
        public static Pixels.Entity EntityOf(Sim sim, string name = null, string rarity = null, FormWarUses uses = null,
                                             double status = 0.0)
        {
            // Only FORM lives can be read; anything else throws before any state is touched.
            if (!FormGenome.Is(sim)) throw new ArgumentException("FormWar.EntityOf: not a FORM life");
            FormPhen phen = FormPhen.Of(sim);
            FormReport rpt = Reports.FormOf(sim);
            FormWarGenome gn = GenomeNumbers(sim.Genome);
            float[] chem = sim.Chem;
            // The diploid id is preferred over the genome seed when present; Build passes it
            // through Entity.NormHex for the default name.
            string id = sim.Diploid != null ? sim.Diploid.Id : sim.GenomeSeed;
            // Injury is divided by 200, and the fatigue, hunger and sickness levels by 255.
            // Adrenalin, sex, cortisol and pace stay on the raw scale because the formulas below,
            // Build and ElementScoresQ scale them.
            double injury = sim.Injury / AROUSAL_LO;
            double sickness = chem[51] / 255.0;
            double fatigue = chem[Chem.FATIGUE] / 255.0;
            double hunger = chem[Chem.HUNGER] / 255.0;
            double adr = chem[Chem.ADRENALIN];
            double sex = Math.Max(chem[54], chem[55]);
            double cort = chem[Chem.CORTISOL];
            double pace = chem[53];
            // A zero adult mass gives a mass ratio of 1 rather than a division by zero.
            double massRatio = phen.AdultMass > 0 ? rpt.Mass / phen.AdultMass : 1.0;
            double heartEff = Body.Eff(sim, ORG.HEART), lungsEff = Body.Eff(sim, ORG.LUNGS),
                   liverEff = Body.Eff(sim, ORG.LIVER), kidneysEff = Body.Eff(sim, ORG.KIDNEYS),
                   muscleEff = Body.Eff(sim, ORG.MUSCLE), gutEff = Body.Eff(sim, ORG.GUT);
            // Stored muscle and fat become factors by dividing by 60.
            double muscle = chem[Norvanor.STORED_MUSCLE] / 60.0;
            double fat = ((double)chem[Norvanor.STORED_FAT] + chem[Norvanor.STORED_BODYFAT]) / 60.0;
            BodyLife body = sim.Body;
            double cortAvg = body != null ? body.CortAvg : 0.0;
            double hor = body != null ? body.Hormesis : 0.0;
            double affection = 0;
            // Only positive bonds add to affection; negative bonds do not subtract.
            if (sim.Play != null)
                foreach (Friend fr in sim.Play.Friends) if (fr.Bond > 0) affection += fr.Bond;
            double[] raw = new double[6];                 // the life's state factors
            // HP state is mass ratio^0.75 x the mean of heart, lung, liver and kidney efficiency x
            // (1 - injury/2). A full-mass, fully efficient, uninjured life gives 1.
            raw[0] = Math.Pow(massRatio, 0.75) * (heartEff + lungsEff + liverEff + kidneysEff) / 4 * (1.0 - 0.5 * injury);
            // ATK state rises with stored muscle and by up to 15% each for sex drive and adrenalin
            // at 255. It falls by up to 30% each for fatigue and hunger.
            raw[1] = Math.Pow(massRatio, 0.67) * muscleEff * (0.8 + 0.2 * muscle) * (1.0 + 0.15 * sex / 255 + 0.15 * adr / 255)
                     * (1.0 - 0.3 * fatigue) * (1.0 - 0.3 * hunger);
            raw[2] = Math.Pow(massRatio, 0.33) * (1.0 - 0.4 * injury) * (1.0 - 0.3 * sickness) * (0.9 + 0.1 * fat);
            // SPD state treats pace 128 as neutral; pace 256 gives x1.5.
            raw[3] = (1.0 + (pace - 128) / 256) * (heartEff + lungsEff + muscleEff) / 3
                     * (1.0 - 0.3 * fatigue) * (1.0 - 0.2 * injury);
            raw[4] = (1.0 - 0.3 * fatigue) * (1.0 - 0.3 * sickness);
            // Average cortisol above 40 costs up to 30% at 255. Hormesis (capped at 255), bonds
            // and status each add up to 10%; affection 100 adds about 6.3%.
            raw[5] = (1.0 - 0.3 * Math.Max(0.0, cortAvg - 40) / 215)
                     * (1.0 + 0.1 * Math.Min(255.0, hor) / 255)
                     * (1.0 + 0.1 * SB(affection / 100))
                     * (1.0 + 0.1 * status);

            // Starting energy is halved by full fatigue and cut a further 30% by full hunger.
            double energy = (1.0 - 0.5 * fatigue) * (1.0 - 0.3 * hunger);
            long[] rawq = new long[N_STATS];
            for (int i = 0; i < N_STATS; i++) rawq[i] = ExactBoundary.FromDouble(raw[i]);
            // raw is the per-stat state and rawq its exact form, which Build multiplies into each
            // generated stat.
            return Build(phen, gn, rpt.Form, id, name, rarity, uses, raw, rawq, energy,
                         ExactBoundary.FromDouble(pace), ExactBoundary.FromDouble(adr),
                         ExactBoundary.FromDouble(gutEff),
                         ExactBoundary.FromDouble(sex),
                         ExactBoundary.FromDouble(cort), sim);
        }

        /// A BARE genome -> Entity: no life, so no experience, no uses, no state
        /// (the token catalog's read).
        public static Pixels.Entity EntityOf(FormPhen p, Genome genome, string id, string name = null)
        {
            // All state factors are 1 and stateQ is null, so each stat is the table value
            // unchanged. Pace 128, adrenalin 0, gut 1, and equal sex and cortisol leave the
            // element and boldness terms neutral.
            double[] ones = new double[6];
            for (int i = 0; i < 6; i++) ones[i] = 1.0;
            return Build(p, GenomeNumbers(genome), p.ClassifyQ(p.Q.AdultMass), id, name, null, null, ones, null,
                         1.0, ExactMath.Of(128), 0L, ExactMath.ONE, 0L, 0L, null);
        }

        // One assembly site for the Entity.  `state` = the life's state factors per stat,
        // `energy` the starting energy fraction.
        static Pixels.Entity Build(FormPhen p, FormWarGenome gn, int form,
            string id, string name, string rarity, FormWarUses uses,
            double[] state, long[] stateQ, double energy,
            long pace, long adr, long eGut, long sex, long cort, Sim sim)
        {
            FormPhenQ q = p.Q;
            Pixels.EvoWar ew = new Pixels.EvoWar();
            string hex = Pixels.Entity.NormHex(id);
            // Trace hits go to the life's brain; the bare read passes null.
            Brain brain = sim != null ? sim.Brain : null;
            long[] rawq = new long[N_STATS];
            RawsQ(p, gn, rawq);
            int[] stt = new int[6];
            for (int k = 0; k < 6; k++)
            {
                // Each stat is the table stat times the state factor, rounded: a generated 200
                // with state 0.9 gives 180.
                long g = TableStatQ(k, rawq[k]);            // generated stat 10..255, exact CDF boundary
                ew.Raw[k] = ExactBoundary.ToDouble(rawq[k]);
                ew.Gen[k] = ExactBoundary.ToDouble(g);
                ew.State[k] = state[k];
                int d = ExactMath.RoundInt(stateQ == null ? g : ExactMath.Mul(g, stateQ[k]));
                // Values above 255 are kept and only traced, while values below 1 are raised to 1.
                if (d > 255) MindTrace.Hit(brain, "war read: " + STAT_NAMES[k] + " " + d + " past 255 (no cap)");
                if (d < 1)   { MindTrace.Hit(brain, "war read: " + STAT_NAMES[k] + " " + d + " held at 1"); d = 1; }
                stt[k] = d;
            }
            long bulk = BulkQ(p), muscle = MuscleQ(p);
            long weap = WeaponsQ(p, bulk);
            long bw = ExactMath.Pow(bulk, q.BWeapon - ExactMath.ONE);   // weapon factor = own bulk^(b_weapon-1)
            long horn = HornQ(q);
            // rt = sqrt(muscle) scales the basic and heavy move powers.
            long rt = ExactMath.Sqrt(muscle);
            // attack softbounds 1.2 x (claws/3 + 0.3 teeth + horn); it sets the crit multiplier.
            long attack = SBQ(ExactMath.Frac(ExactMath.Ratio(q.Claws, 3) + ExactMath.Ratio(3 * q.Teeth, 10) + horn, 12, 10));
            // mind softbounds (eye size - 0.5) x 1.2 x (1 + eyes/4); it adds to every accuracy and
            // to the tactical mass.
            long mind = SBQ(ExactMath.Mul(ExactMath.Frac(q.EyeSize - ExactMath.HALF, 12, 10),
                                          ExactMath.ONE + ExactMath.Ratio(q.EyeCount, 4)));
            long[] elScore = new long[N_EL];
            ElementScoresQ(p, gn, pace, adr, eGut, elScore);
            for (int k = 0; k < N_EL; k++) ew.Elements[k] = ExactBoundary.ToDouble(elScore[k]);
            // The top element chooses the resistance, weakness, catalyst, class and thermal
            // passive.
            int topEl = TopElement(elScore);
            bool hardShell = Hard(p.Cover);
            bool softShell = p.Cover == Cover.C02FOREST || p.Cover == Cover.C03CRYSTALSOUL;
            long arous = gn.ArousalQ - ExactMath.Of(AROUSAL_LO_I);
            // Arousal at least 27.5 above 200, half the span, counts as aroused, and at least
            // 41.25, three quarters of it, as frenzied. The default 227.5 is aroused but not
            // frenzied.
            bool aroused = 2 * arous >= ExactMath.Of(AROUSAL_SPAN_I);
            bool frenzied = 4 * arous >= ExactMath.Of(3 * AROUSAL_SPAN_I);
            long clawsTh = ExactMath.Ratio(q.Claws, 3);                         // claw fraction
            long jawsF = q.JawsByte >= WEAPON_ON_BYTE ? q.Jaws : 0L;            // jaws on, as the fraction
            // Claws win ties with jaws. With neither present, paw size above 0.7 sets the strike,
            // at 10/7 per unit.
            string basicN; long basicP;
            if (clawsTh <= 0 && jawsF <= 0)                         // both off: paw strike
            { basicN = "paw strike"; basicP = ExactMath.Frac(q.PawSize - ExactMath.Ratio(7, 10), 10, 7); }
            else if (clawsTh >= jawsF) { basicN = "claw swipe"; basicP = ExactMath.Mul(clawsTh, bw); }        // >= : tie -> claws
            else                       { basicN = "bite";       basicP = ExactMath.Mul(jawsF, bw); }
            // Basic power is 40 + 60 x SB(0.3 + 1.5 x basicP x sqrt(muscle)); basicP 0 gives about
            // 56. Accuracy is 90 + 10 x mind and energy is 0. The definition is the basic pool
            // entry whose element scores highest.
            Pixels.Move basic = Mv(Pixels.Tables.ARSENAL_BASIC[TopOf(elScore, Pixels.Tables.ARSENAL_BASIC)],
                40 + RI(60, SBQ(C03 + ExactMath.Mul(ExactMath.Frac(basicP, 15, 10), rt))), 90 + RI(10, mind), 0);
            string[] heavyN = { "horn charge", "tail sweep", "shell bash", "wing dive", "body slam" };
            // Heavy candidates are horn (only with a horn type), tail length when Tail is 2 or
            // more plus club, soft shell 1.2, wing limb length x 1.1, and bulk. Horn and tail are
            // scaled by the weapon factor.
            long hornMass = q.HornType > 0 ? ExactMath.Mul(ExactMath.Frac(horn, 15, 10), bw) : 0L;
            long tailMass = ExactMath.Mul((p.Tail >= 2 ? q.TailLen : 0L) + ExactMath.Frac(q.TailClub, 15, 10), bw);
            long shellMass = softShell ? C12 : 0L;
            long wingMass = p.WingPairs > 0 ? ExactMath.Frac(q.LimbLen, 11, 10) : 0L;
            long[] heavyMass = { hornMass, tailMass, shellMass, wingMass, bulk };   // tie -> earlier key
            int heavyI = 0;
            // Only a strictly larger mass replaces the pick, so ties keep the earlier candidate.
            for (int i = 1; i < heavyMass.Length; i++) if (heavyMass[i] > heavyMass[heavyI]) heavyI = i;
            long heavyM = heavyMass[heavyI];
            // Heavy power is 80 + 75 x SB(0.3 + 0.9 x mass x sqrt(muscle)), and the energy cost
            // rises from 15 toward 30 with the mass.
            Pixels.Move heavy = Mv(Pixels.Tables.ARSENAL_HEAVY[TopOf(elScore, Pixels.Tables.ARSENAL_HEAVY)],
                80 + RI(75, SBQ(C03 + ExactMath.Mul(ExactMath.Frac(heavyM, 9, 10), rt))), 75 + RI(15, mind),
                15 + RI(15, SBQ(heavyM)));
            string tacName, tacLabel;
            // The first matching rule picks the tactical move: four or more leg pairs, then
            // antenna, then jaws, then arousal, else the healing move.
            if (p.LegPairs >= 4) { tacName = "Signal Jammer"; tacLabel = "web trap"; }            // arachnid
            else if (q.Antenna) { tacName = "Neural Dampener"; tacLabel = "antenna buzz"; }      // antenna on
            else if (jawsF > 0) { tacName = "Armor Etch"; tacLabel = "acid bite"; }              // acid jaws
            else if (aroused) { tacName = "System Overclock"; tacLabel = "adrenal rush"; }       // high adrenalin
            else { tacName = "Repair Protocol"; tacLabel = "lick wounds"; }                      // healing body
            Pixels.MoveDef tacDef = null;
            // Looks the definition up by name and keeps the last match; Mv reads its fields, so
            // the table must hold every name above.
            foreach (Pixels.MoveDef d in Pixels.Tables.ARSENAL_TACTICAL) if (d.Name == tacName) tacDef = d;
            // Tactical mass averages muscle and mind, and its energy cost grows from 10 toward 25
            // with half the bulk.
            long tacMass = ExactMath.DivRound(muscle + mind, 2);
            Pixels.Move tactical = Mv(tacDef, 60 + RI(45, SBQ(C03 + tacMass)), 85 + RI(15, mind),
                10 + RI(15, SBQ(ExactMath.DivRound(bulk, 2))));
            // Ultimate power is 150 + 99 x SB(0.3 + 0.8 x sqrt(bulk x muscle) x (1 + weapon
            // mass)), with 100 accuracy and 100 energy.
            Pixels.Move ult = Mv(Pixels.Tables.ARSENAL_ULTIMATE[TopOf(elScore, Pixels.Tables.ARSENAL_ULTIMATE)],
                150 + RI(99, SBQ(C03 + ExactMath.Mul(ExactMath.Frac(ExactMath.Sqrt(ExactMath.Mul(bulk, muscle)), 8, 10), ExactMath.ONE + weap))),
                100, 100);
            // Guard takes the first guard entry with power 0, full accuracy, no cost and a neutral
            // element.
            Pixels.Move guard = Mv(Pixels.Tables.ARSENAL_GUARD[0], 0, 100, 0, "Neutral");
            Pixels.Move[] mov = { basic, heavy, tactical, ult, guard };
            // Familiarity: power*(1 + 0.2 u/(u+20) + 0.05 v/(v+20)) over uses u and watched v.
            if (uses != null)
                for (int k = 0; k < 4; k++)
                {
                    // Counts below 0 are clamped to 0. u = v = 20 gives 1 + 0.1 + 0.025 = 1.125,
                    // turning power 80 into 90, and the boost stays under 1.25. The guard slot is
                    // left out.
                    long u = Math.Max(0, uses.Uses[k]), v = Math.Max(0, uses.Watched[k]);
                    long eG = ExactMath.ONE + ExactMath.Ratio(2 * u, 10 * (u + 20)) + ExactMath.Ratio(5 * v, 100 * (v + 20));
                    mov[k].Power = RI(mov[k].Power, eG);
                }
            ew.Labels[0] = basicN; ew.Labels[1] = heavyN[heavyI]; ew.Labels[2] = tacLabel;
            // ULT_LABEL is indexed by form and must cover it.
            ew.Labels[3] = ULT_LABEL[form]; ew.Labels[4] = hardShell ? "shell guard" : "brace";
            string[] gen2 = Pixels.Tables.ELEMENTS_GEN2;
            // Resistant to the top element and weak to its OPPOSITE, so a THERMAL top is weak to
            // CRYO.
            int topG = OPPOSITE[topEl];
            Pixels.Affinities aff = new Pixels.Affinities();
            aff.Resistant = new[] { gen2[topEl] };
            aff.Weak = new[] { gen2[topG] };
            // CLOAK grants VOLT immunity unless VOLT is already the resistance or the weakness.
            aff.Immune = p.Cover == Cover.C04CLOAK && topG != E_VOLT && topEl != E_VOLT ? new[] { gen2[E_VOLT] } : new string[0];
            string cls;
            // The first matching rule sets the class: cover, then working wings, then the top
            // element.
            if (p.Cover == Cover.C04CLOAK) cls = "Crystalline-Entity";
            else if (p.Cover == Cover.C01AEROBLADE) cls = "Organic-Hybrid";
            else if (WorkingWings(p)) cls = "Spectral-Ether";
            else if (topEl == E_VOLT || topEl == E_PLASMA) cls = "Techno-Construct";
            else if (topEl == E_THERMAL) cls = "Volcanic-Elemental";
            else if (topEl == E_VOID) cls = "Spectral-Ether";
            else cls = "Organic-Hybrid";
            // Passive priority is spines present, hard shell, jaws, THERMAL top, frenzy, then
            // regen.
            if (q.SpinesByte >= WEAPON_ON_BYTE) ew.Passive = "thorns";
            else if (hardShell) ew.Passive = "bulwark";
            else if (jawsF > 0) ew.Passive = "lifesteal";                       // acid jaws
            else if (topEl == E_THERMAL) ew.Passive = "overclock";
            else if (frenzied) ew.Passive = "laststand";
            else ew.Passive = "regen";
            // Boldness is tanh((sex - cortisol)/64), between -1 and 1; equal levels give 0.
            long bold = ExactMath.Tanh(ExactMath.DivRound(sex - cort, 64));
            ew.Boldness = ExactBoundary.ToDouble(bold);
            double[] ai = ew.Ai;
            // Each AI weight is (c + k x boldness)/100, so ai[0] is 0.78 at boldness 0 and 0.93 at
            // boldness 1.
            ai[0] = Ai(MOVE_CAP + 28, 15, bold);
            ai[1] = Ai(55, -25, bold);
            ai[6] = Ai(MOVE_CAP, -25, bold);
            ai[3] = Ai(28, -10, bold);
            ai[4] = Ai(35, -10, bold);
            ai[5] = Ai(60, -15, bold);
            ai[7] = Ai(30, 10, bold);
            ai[8] = Ai(MOVE_CAP + 56, 20, bold);
            ew.Prefer = uses != null ? uses.Prefer : null;
            // The yield threshold is (255 - persistence)/255 x (2 - boldness)/2. Persistence 0
            // with boldness 0 gives 1.0, full persistence gives 0, and boldness 1 halves it.
            ew.YieldBelow = ExactBoundary.Ratio(checked((255L - p.Persistence) * (2 * ExactMath.ONE - bold)), 255L * 2 * ExactMath.ONE);
            ew.EnergyStart = energy;
            // The passive's label and description come from the key chosen above.
            Pixels.PassiveMove passive = new Pixels.PassiveMove
            {
                Name = Pixels.Passives.ByKey(ew.Passive).Label,
                Description = Pixels.Passives.ByKey(ew.Passive).Desc
            };
            // Name defaults to the phonetic name, rarity to Common, and the catalyst follows the
            // top element. CritMultiplier is round(120 + 80 x attack)/100, so 1.2 at attack 0.
            // Resilience is floor(SPR x 95/255), so SPR 255 gives 95.
            return new Pixels.Entity
            {
                Name = name ?? PhoneticName(hex),
                Classification = cls,
                Rarity = rarity ?? "Common",
                FormFactor = FormGenes.FORM_NAMES[form],
                Catalyst = Pixels.Tables.CATALYSTS_GEN2[topEl],
                Stats = new Pixels.Stats
                {
                    Hp = stt[HP], Atk = stt[ATK], Def = stt[DEF], Spd = stt[SPD], Int = stt[INT], Spr = stt[SPR],
                    CritMultiplier = ExactBoundary.Ratio(ExactMath.RoundInt(ExactMath.Of(120) + 80L * attack), 100),
                    Resilience = (int)ExactMath.FloorDiv(stt[SPR] * 95L, 255)
                },
                Moves = new Pixels.Moves
                {
                    Basic = basic, Heavy = heavy, Tactical = tactical, Ultimate = ult, Guard = guard,
                    Passive = passive
                },
                Combat = new Pixels.CombatNames
                {
                    Basic = basic.Name, Heavy = heavy.Name, Tactical = tactical.Name,
                    Ultimate = ult.Name, Guard = guard.Name, Passive = passive.Name
                },
                Affinities = aff,
                Jitters = new string[0],
                SeedKey = id,
                Evo = ew,
                OriginFragment = "Grown from its genes.",
                VisualSummary = ""
            };
        }
        private static double Ai(int c, int k, long bold)
        {
            // checked guards the product; the 2 x 50 denominator makes this (c + k x bold)/100.
            return ExactBoundary.Ratio(checked(c * ExactMath.ONE + k * bold), 2 * MOVE_CAP * ExactMath.ONE);
        }

        /// A phonetic name from every 8th hex digit of the id.
        public static string PhoneticName(string hex)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(16);
            // Reads hex positions 0, 8, ..., 56, so the id needs at least 57 characters and yields
            // eight syllables. A character that is not a hex digit gives ka.
            for (int i = 0; i < 64; i += 8)
            {
                int b = Pixels.JsMath.HexNibble(hex[i]);
                sb.Append(b < 0 ? "ka" : Pixels.Tables.PHONETICS[b]);
            }
            string s = sb.ToString();
            // Capitalises only the first letter.
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// "<<label>> -- <<move name>> (<<type>>) <<power>> / <<acc>> % /
        /// <<energy>> E", power/acc/energy are the ENTITY values.
        public static string MoveText(Pixels.Entity e, int slot)
        {
            // The slot indexes SLOTS; the label is empty when the entity has no Evo reads.
            Pixels.Move m = e.Moves.Get(SLOTS[slot]);
            string label = e.Evo != null ? e.Evo.Labels[slot] : "";
            // Numbers use the invariant culture so the text is the same in every locale.
            return label + " -- " + m.Name + " (" + m.Element + ") " +
                m.Power.ToString(System.Globalization.CultureInfo.InvariantCulture) + " / " +
                m.Accuracy.ToString(System.Globalization.CultureInfo.InvariantCulture) + " % / " +
                m.Energy.ToString(System.Globalization.CultureInfo.InvariantCulture) + " E";
        }

        // ---- battle ---------------------------------------------------------------

        // The id is round-numbered and pair-keyed; the client just plays turns.
        public static string BattleId(int round, string pair)
        {
            // Round 3 with pair AB gives VB:3:AB.
            return "VB:" + round.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + pair;
        }
        public static Pixels.BattleState Start(Pixels.Entity a, Pixels.Entity b, string soul, int round, string pair)
        {
            // Start seeds the state with the soul and this id; each Turn then advances it by one
            // action.
            return Pixels.Battle.InitEvo(a, b, soul, round, BattleId(round, pair));
        }
        /// SmartAi.Choose names the side-0 action; ExecuteTurn plays it.
        public static Pixels.BattleState Turn(Pixels.BattleState st, out string action)
        {
            // Only the side-0 action is chosen here, and it is also handed back through action.
            action = Pixels.SmartAi.Choose(st);
            return Pixels.Battle.ExecuteTurn(st, action);
        }
        public static int HpLost(Pixels.BattleState before, Pixels.BattleState after, int side)
        {
            // Positive when the side lost HP between the two states, negative if it gained HP.
            return before.Participants[side].CurrentHp - after.Participants[side].CurrentHp;
        }
        public static string EndKind(Pixels.BattleState st)
        {
            // An active battle has no end kind.
            if (st.IsActive) return "";
            // Scans from the newest log entry, so the latest yield or win decides; a finished
            // battle with neither counts as ko.
            for (int i = st.Logs.Count - 1; i >= 0; i--)
            {
                string k = st.Logs[i].Kind;
                if (k == "yield") return "yield";
                if (k == "win")   return "ko";
            }
            return "ko";
        }

        // ---- move-text constants ----------------------------------------------
        /// Ultimate labels per form.
        public static readonly string[] ULT_LABEL = {
            "flurry", "stampede", "sky dive", "constrict", "web storm",
            "facet lance", "quake", "engulf" };
    }
}

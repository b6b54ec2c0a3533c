/*
 * Behaviour genes (reflexes, sleep instincts, detectors, and voice, form, open and track genes
 * handed to their own modules) get locus lengths, ranges, defaults, sanitising, shape tests,
 * merging and point and jump mutation here, and then drive the brain. Of gathers a sim's reflex,
 * instinct and detector value arrays once and caches them on Brain.Behave. BiasWith turns reflexes
 * into act biases, Senses writes detector features from Field into input cells, and InstinctTick
 * replays instincts through Rehearse while asleep. FindCandidate must run before Groom and the
 * T_FRIEND and SIG_FRIEND reads, because it sets GroomCand. Groom counts grooms in GroomN, which
 * Round consumes at the round's close.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The brain's behaviour genes: reflexes that bias the act choice, sleep instincts rehearsed while
    /// asleep, and detectors that write sensed features into the brain's input cells.
    /// </summary>
    public static class MindBehave
    {
        /// <summary>
        /// Reflex record layout: R_N (9) values in this order; R_PRE and R_POST are percentages
        /// around 100, and R_THR only matters with F_URGENT.
        /// </summary>
        public const int R_ACT = 0, R_SRC1 = 1, R_SRC2 = 2, R_TARGET = 3, R_GAIN = 4,
            R_PRE = 5, R_POST = 6, R_FLAGS = 7, R_THR = 8, R_N = 9;
        /// <summary>
        /// Src reads a source below the chem array length as a chem cell, and the SIG_ codes as
        /// named signals; SRC_NONE marks an absent second source and is also the top of a source's
        /// range.
        /// </summary>
        public const int SRC_NONE = 1023, SIG_PARTNER = 600, SIG_YOUNG = 601, SIG_WATER = 602, SIG_GUT = 603, SIG_FRIEND = 604, SIG_RIVAL = 605;
        /// <summary>
        /// Target conditions tested in BiasWith before a reflex fires; T_NONE and any unlisted
        /// value pass unconditionally, and Range caps a target at T_RIVAL.
        /// </summary>
        public const int T_NONE = 0, T_EAT_REACH = 1, T_EAT_FAR = 2, T_PLAY_REACH = 3, T_PLAY_FAR = 4, T_WATER = 5, T_FRIEND = 6, T_RIVAL = 7, N_TARGET = 8;
        /// <summary>
        /// Bit flags of a reflex; all four ORed give 15, the range top in Range.
        /// </summary>
        public const int F_LATE = 1, F_GAIN = 2, F_GUT = 4, F_URGENT = 8;
        /// <summary>
        /// Instinct layout: act, chem, amount, condition count, then MAX_COND slots of four (kind,
        /// cell, level, dir), so I_N is 4 + 4 * 3 = 16.
        /// </summary>
        public const int I_ACT = 0, I_CHEM = 1, I_AMOUNT = 2, I_NC = 3, I_COND = 4, I_N = I_COND + 4 * MAX_COND;
        public const int MAX_COND = 3;
        /// <summary>Detector gene: one cell += weight * feature. A detector's target must be a free band.</summary>
        public const int D_FEAT = 0, D_WEIGHT = 1, D_KIND = 2, D_CELL = 3, D_N = 4;

        /// <summary>
        /// InstinctTick fires only when Bio is a multiple of this, and picks instinct (Bio / 24)
        /// mod count, so the instincts are replayed in turn.
        /// </summary>
        public const int INSTINCT_EVERY = 24;              // bio cycles between sleep reps
        /// <summary>
        /// First slot of the founder block; FounderBlock takes one slot per gene, so 7 acts, 16
        /// reflexes, 6 instincts and 6 detectors put the words at slot 515.
        /// </summary>
        public const int SLOT_BEHAVE = 480;
        public const int CHROM_BEHAVE = 6;
        /// <summary>
        /// Reward amount of the founder instincts; Rehearse learns at rate 96 / 255, about 0.38.
        /// </summary>
        public const int INSTINCT_AMOUNT = 96;
        /// <summary>
        /// Detector target cells; CELL_EDIBLE (20) is also the bottom of the free band that Point
        /// and Senses enforce. With DETECTOR_WEIGHT 40 a feature of 1.0 adds 255 * 0.4 = 102 to its
        /// cell.
        /// </summary>
        public const int CELL_EDIBLE = 20, CELL_PROTEIN = 21, CELL_WATER = 22, CELL_DANGER = 23, CELL_ALIVE = 24, CELL_MOVING = 25, DETECTOR_WEIGHT = 40;

        /// <summary>Grooming radii, one source for the rule and its tests.</summary>
        public const double GROOM_SEE_U = 8.0, GROOM_TOUCH_U = 2.6, GROOM_RELIEF = 1.5, GROOM_OXY = 2.0, GROOM_COMFORT = 1.0, GROOM_BOND = 0.15, GROOM_CONTACT = 3.0;
        /// <summary>
        /// Indices into the N_FEAT (12) feature vector; FT_SUGAR through FT_WATER are five
        /// consecutive entries that BuildProps fills from stimulus channels.
        /// </summary>
        public const int FT_EDIBLE = 0, FT_PLAYABLE = 1, FT_SUGAR = 2, FT_STARCH = 3, FT_FAT = 4, FT_PROTEIN = 5, FT_WATER = 6, FT_MASS = 7, FT_LASTING = 8, FT_DANGER = 9, FT_ALIVE = 10, FT_MOVING = 11, N_FEAT = 12;

        /// <summary>
        /// Per-kind feature table, built lazily by the first Props call and indexed by kind.
        /// </summary>
        private static float[][] _props;

        /// <summary>Value count per locus of a behaviour gene.</summary>
        public static int LenOf(GeneType t)
        {
            // Voice genes have FT_MOVING (11) values; types not listed get length 0, so Sanitize
            // returns an empty array for them.
            if (t == GeneType.Voice) return FT_MOVING;
            if (t == GeneType.Detector) return D_N;
            if (t == GeneType.SleepInstinct) return I_N;
            if (t == GeneType.Reflex) return R_N;
            return 0;
        }

        /// <summary>
        /// Counts form, open and track genes as behaviour genes too; the methods below route those
        /// to their own modules first.
        /// </summary>
        public static bool IsBehave(GeneType t) { return t == GeneType.Reflex || t == GeneType.SleepInstinct || t == GeneType.Detector || t == GeneType.Voice
            || t == GeneType.Form || OpenGenes.Is(t) || B22Hooks.IsTrackGene(t); }

        /// <summary>Clamp every value to its locus range; short arrays first get defaults.</summary>
        public static int[] Sanitize(GeneType t, int[] v)
        {
            // Form, open and track genes are sanitised by their own modules before the
            // length-based path runs.
            if (t == GeneType.Form) return FormGenes.Sanitize(v);
            if (OpenGenes.Is(t)) return OpenGenes.Sanitize(t, v);
            if (B22Hooks.IsTrackGene(t)) return B22Hooks.GeneSanitize(t, v);
            int n = LenOf(t);
            int[] o = new int[n];
            for (int i = 0; i < n; i++)
            {
                // A null or short array is padded with Default values and values past the locus
                // count are dropped. For example, a 5-long reflex array gains pre 100, post 100,
                // flags 0 and thr 180.
                int x = v != null && i < v.Length ? v[i] : Default(t, i);
                Range(t, i, out int lo, out int hi);
                // An out-of-range value is traced, then held at the nearer bound; a reflex gain of
                // 1500 becomes 1000.
                if (x < lo || x > hi)
                {
                    MindTrace.Hit(null, Norvanor.GENE_TYPES[(int)t] + " value " + i + " held at its range (" + x + ")");
                    x = x < lo ? lo : hi;
                }
                o[i] = x;
            }
            return o;
        }

        /// <summary>
        /// Defaults: reflex src2 SRC_NONE, gain, pre and post 100 (a factor of 1), thr 180;
        /// detector weight 100, kind 6, cell 20; voice loci come from MindWords, and everything
        /// else is 0.
        /// </summary>
        private static int Default(GeneType t, int i)
        {
            if (t == GeneType.Reflex)
            {
                switch (i) { case R_SRC2: return SRC_NONE; case R_GAIN: case R_PRE: case R_POST: return 100; case R_THR: return 180; default: return 0; }
            }
            if (t == GeneType.Detector)
            {
                switch (i) { case D_WEIGHT: return 100; case D_KIND: return 6; case D_CELL: return CELL_EDIBLE; default: return 0; }
            }
            if (t == GeneType.Voice) return MindWords.VoiceDefault(i);
            return 0;
        }

        /// <summary>Locus range. Reflex sources allow SRC_NONE.</summary>
        public static void Range(GeneType t, int i, out int lo, out int hi)
        {
            // Any locus not listed below, such as an instinct's chem-free amount or a condition
            // level, keeps 0..255.
            lo = 0; hi = 255;
            if (t == GeneType.Reflex)
            {
                if (i == R_ACT) { hi = 63; return; }
                if (i == R_SRC1 || i == R_SRC2) { hi = SRC_NONE; return; }
                if (i == R_TARGET) { hi = T_RIVAL; return; }
                if (i == R_GAIN || i == R_PRE || i == R_POST) { hi = 1000; return; }
                if (i == R_FLAGS) { hi = F_URGENT | F_GUT | F_GAIN | F_LATE; return; }
                if (i == R_THR) { hi = 254; return; }
                return;
            }
            if (t == GeneType.SleepInstinct)
            {
                if (i == I_ACT) { hi = 63; return; }
                if (i == I_CHEM) { hi = 511; return; }
                if (i == I_NC) { hi = MAX_COND; return; }
                // Condition slots repeat every four loci: k 0 is the kind (up to 23), 1 the cell
                // (up to 63), 2 the level (0..255), 3 the dir (0 or 1). Index 9 gives (9 - 4) % 4
                // = 1, a cell.
                if (i >= I_COND) { int k = (i - I_COND) % 4; if (k == 0) { hi = CELL_DANGER; return; } if (k == 1) { hi = 63; return; } if (k == 3) { hi = 1; return; } }
                return;
            }
            if (t == GeneType.Detector)
            {
                if (i == D_FEAT) { hi = FT_MOVING; return; }
                if (i == D_WEIGHT) { hi = 1000; return; }
                if (i == D_KIND) { hi = CELL_DANGER; return; }
                if (i == D_CELL) { hi = 63; return; }
                return;
            }
            if (t == GeneType.Voice) { MindWords.VoiceRange(i, out lo, out hi); return; }
        }

        /// <summary>Shape of a behaviour gene (not values): two such genes combine; otherwise they stack.</summary>
        public static bool SameShape(Gene a, Gene b)
        {
            // The shape loci are the identity of a gene: a reflex's act, sources and target; an
            // instinct's act; a detector's feature, kind and cell; every voice gene shares one
            // shape. Tuning loci are excluded so that Merge can average them.
            if (a.Type == GeneType.Form) return b.Type == GeneType.Form && a.Vals != null && b.Vals != null && FormGenes.SameShape(a, b);
            if (OpenGenes.Is(a.Type)) return OpenGenes.SameShape(a, b);
            if (B22Hooks.IsTrackGene(a.Type)) return B22Hooks.GeneSameShape(a, b);
            int[] A = a.Vals, B = b.Vals;
            if (A == null || B == null || A.Length != B.Length) return false;
            if (a.Type == GeneType.Reflex) return A[R_ACT] == B[R_ACT] && A[R_SRC1] == B[R_SRC1] && A[R_SRC2] == B[R_SRC2] && A[R_TARGET] == B[R_TARGET];
            if (a.Type == GeneType.SleepInstinct) return A[I_ACT] == B[I_ACT];
            if (a.Type == GeneType.Detector) return A[D_FEAT] == B[D_FEAT] && A[D_KIND] == B[D_KIND] && A[D_CELL] == B[D_CELL];
            if (a.Type == GeneType.Voice) return true;
            return false;
        }

        /// <summary>Average values of shape-equal behaviour genes: the tuning loci only.</summary>
        public static int[] Merge(GeneType t, int[] b, int[] o)
        {
            if (t == GeneType.Form) return FormGenes.Merge(b, o);
            if (OpenGenes.Is(t)) return OpenGenes.Merge(t, b, o);
            if (B22Hooks.IsTrackGene(t)) return B22Hooks.GeneMerge(t, b, o);
            // With b null the result is a copy of o, or null. With o missing or of another length,
            // b is returned copied and unchanged. Shape loci, flags and condition kinds always
            // come from b.
            if (b == null) return o != null ? (int[])o.Clone() : null;
            int[] m = (int[])b.Clone();
            if (o == null || o.Length != b.Length) return m;
            if (t == GeneType.Reflex)
                foreach (int k in new int[] { R_GAIN, R_PRE, R_POST, R_THR }) m[k] = GeneExpression.Avg(b[k], o[k]);
            else if (t == GeneType.SleepInstinct)
            {
                m[I_AMOUNT] = GeneExpression.Avg(b[I_AMOUNT], o[I_AMOUNT]);
                // a condition slot averages its level only where kind and cell agree on both sides
                for (int c = 0; c < MAX_COND; c++)
                {
                    int k = I_COND + 4 * c;
                    // A condition's level is averaged only when kind and cell match on both sides;
                    // its dir is kept from b.
                    if (b[k] == o[k] && b[k + 1] == o[k + 1]) m[k + 2] = GeneExpression.Avg(b[k + 2], o[k + 2]);
                }
            }
            else if (t == GeneType.Detector) m[D_WEIGHT] = GeneExpression.Avg(b[D_WEIGHT], o[D_WEIGHT]);
            else if (t == GeneType.Voice) for (int k = 8; k < 11; k++) m[k] = GeneExpression.Avg(b[k], o[k]);
            return m;
        }

        // ---------------------------------------------------------------- mutation operators
        internal static void Point(Allele a, GeneRng rng, Func<long, int, int> stepAbs, MutationRecord rec)
        {
            // Form, open and track genes mutate through their own modules.
            if (a.Gene.Type == GeneType.Form) { FormGenes.Point(a, rng, stepAbs, rec); return; }
            if (OpenGenes.Is(a.Gene.Type)) { OpenGenes.Point(a, rng, stepAbs, rec); return; }
            if (B22Hooks.IsTrackGene(a.Gene.Type)) { B22Hooks.GenePoint(a, rng, stepAbs, rec); return; }
            Gene g = a.Gene;
            // Repairs a value array of the wrong length before any locus is indexed.
            if (g.Vals == null || g.Vals.Length != LenOf(g.Type)) g.Vals = Sanitize(g.Type, g.Vals);
            if (g.Type == GeneType.Voice) { MindWords.PointVoice(a, rng, stepAbs, rec); return; }
            int[] v = g.Vals;
            int i;
            if (g.Type == GeneType.Reflex)
            {
                // Gain appears twice, so it is picked 2 times in 5 and pre, post and thr once
                // each; act, sources, target and flags never change here.
                int[] tune = { R_GAIN, R_GAIN, R_PRE, R_POST, R_THR };
                i = tune[rng.Below(tune.Length)];
            }
            else if (g.Type == GeneType.SleepInstinct)
            {
                // Pick 0 (1 in 8) changes the act and pick 1 the amount. With no conditions every
                // other pick also goes to the amount; otherwise a random condition's level takes
                // picks 2..5 and its cell picks 6..7.
                int pick = rng.Below(8), nc = v[I_NC];
                if (pick == 0) i = I_ACT;
                else if (pick == 1) i = I_AMOUNT;
                else if (nc == 0) i = I_AMOUNT;
                else { int c = rng.Below(nc); i = I_COND + 4 * c + (pick <= 5 ? 2 : 1); } // level mostly, cell otherwise
            }
            else i = rng.Below(3) == 0 ? D_CELL : D_WEIGHT; // detector: weight 2/3, cell 1/3
            Range(g.Type, i, out int lo, out int hi);
            int before = v[i];
            if (g.Type == GeneType.SleepInstinct && i == I_ACT)
            {
                // a different act, never the same one back
                int pick = rng.Below(9);
                // Draws from acts 0..9 without the current one: pick 0..8, shifted up at or past
                // it. With before 3, pick 3 gives 4 and pick 2 gives 2; an act above 9 always
                // lands on 0..8.
                v[i] = pick >= before ? pick + 1 : pick;
            }
            else
            {
                // one step, either direction, clamped
                bool full = (g.Type == GeneType.SleepInstinct && (i - I_COND) % 4 == 1 && i >= I_COND)
                          || (g.Type == GeneType.Detector && i == D_CELL);
                // Step scale: 16 for a cell locus; the current value (at least 1) for reflex loci
                // and detector weight, so steps grow with size; 255 for everything else. The
                // degree comes from the allele.
                int step = stepAbs(full ? 16 : Math.Max(1, (g.Type == GeneType.Reflex || i == D_WEIGHT) ? before : 255), a.Degree);
                // Computed in long so a large step cannot overflow. The step is tried upward, then
                // mirrored; a reflex gain of 950 with step 100 gives 1050, above 1000, so 850 is
                // used.
                long nv = (long)before + step;
                if (nv < lo || nv > hi) nv = (long)before - step;
                // Only when both directions leave the range is the value held at the bound, with a
                // trace.
                if (nv < lo || nv > hi) { MindTrace.Hit(null, Norvanor.GENE_TYPES[(int)g.Type] + " " + i + " held at its bound"); nv = nv < lo ? lo : hi; }
                v[i] = (int)nv;
                if (g.Type == GeneType.Detector && i == D_CELL) // the target stays in the free band of its kind
                {
                    // The free band is 20..39 for kind 1 and 20..63 otherwise, matching the cells
                    // Senses will write.
                    int lo2 = CELL_EDIBLE, hi2 = v[D_KIND] == 1 ? 39 : 63;
                    if (v[i] < lo2) v[i] = lo2; if (v[i] > hi2) v[i] = hi2;
                }
            }
            // The record carries the locus name and its value before and after for the caller.
            rec.Field = FieldName(g.Type, i); rec.Before = before; rec.After = v[i];
        }

        /// <summary>
        /// Jump changes an identity locus rather than a tuning one: a reflex's first source, an
        /// instinct condition's kind, or a detector's feature.
        /// </summary>
        internal static void Jump(Allele a, GeneRng rng, MutationRecord rec)
        {
            if (a.Gene.Type == GeneType.Form) { FormGenes.Jump(a, rng, rec); return; }
            if (OpenGenes.Is(a.Gene.Type)) { OpenGenes.Jump(a, rng, rec); return; }
            if (B22Hooks.IsTrackGene(a.Gene.Type)) { B22Hooks.GeneJump(a, rng, rec); return; }
            Gene g = a.Gene;
            if (g.Vals == null || g.Vals.Length != LenOf(g.Type)) g.Vals = Sanitize(g.Type, g.Vals);
            if (g.Type == GeneType.Voice) { MindWords.SwapSyllable(a, rng, rec); return; }
            int[] v = g.Vals;
            int i, before, after;
            if (g.Type == GeneType.Reflex)
            {
                // the reflex listens to another source
                int[] src = { 16, 17, 18, 19, 20, 21, 22, 32, 51, 33, 34, SIG_WATER, SIG_FRIEND };
                i = R_SRC1; before = v[i];
                // The new source is drawn from the list without the current one, by the same shift
                // as Point's act draw. A source not in the list can become any of the 13.
                int at = Array.IndexOf(src, before); int pick = rng.Below(at >= 0 ? src.Length - 1 : src.Length);
                after = src[at >= 0 && pick >= at ? pick + 1 : pick];
            }
            else if (g.Type == GeneType.SleepInstinct)
            {
                // a condition's kind becomes another
                int nc = v[I_NC];
                // An instinct with no conditions is left unchanged and records "none", without
                // before or after values.
                if (nc == 0) { rec.Field = "none"; return; }
                int c = rng.Below(nc); i = I_COND + 4 * c; before = v[i];
                int[] kinds = { 13, 15, 14, 6, 16 };
                int at = Array.IndexOf(kinds, before); int pick = rng.Below(at >= 0 ? kinds.Length - 1 : kinds.Length);
                after = kinds[at >= 0 && pick >= at ? pick + 1 : pick];
            }
            else
            {
                // Draws one of the other eleven features: with before 5, pick 5 gives 6 and pick 4
                // stays 4.
                i = D_FEAT; before = v[i]; // a detector watches another feature
                int pick = rng.Below(N_FEAT - 1);
                after = pick >= before ? pick + 1 : pick;
            }
            v[i] = after; rec.Field = FieldName(g.Type, i); rec.Before = before; rec.After = after;
        }

        public static string FieldName(GeneType t, int i)
        {
            if (t == GeneType.Reflex)
            {
                string[] n = { "act", "src1", "src2", "target", "gain", "pre", "post", "flags", "thr" };
                return i >= 0 && i < n.Length ? n[i] : "v" + i;
            }
            if (t == GeneType.SleepInstinct)
            {
                if (i == I_ACT) return "act"; if (i == I_CHEM) return "chem"; if (i == I_AMOUNT) return "amount"; if (i == I_NC) return "conds";
                // Index 10 gives c = 1, k = 2, named "cond1.level".
                int c = (i - I_COND) / 4, k = (i - I_COND) % 4;
                return "cond" + c + "." + (k == 0 ? "kind" : k == 1 ? "cell" : k == 2 ? "level" : "dir");
            }
            if (t == GeneType.Voice) return MindWords.VoiceField(i);
            string[] dn = { "feature", "weight", "kind", "cell" };
            return i >= 0 && i < dn.Length ? dn[i] : "v" + i;
        }

        // ---------------------------------------------------------------- founder block
        /// <summary>One reflex record. src2 defaults to no second source; thr is irrelevant without the urgency flag.</summary>
        private static int[] R(int act, int src1, int target, int pre = 100, int post = 100, int flags = 0, int src2 = SRC_NONE, int thr = 180)
        { return new int[] { act, src1, src2, target, 100, pre, post, flags, thr }; }

        /// <summary>The born reflexes: each couples an act to a sensed source and, where set, a target condition.</summary>
        public static int[][] FounderReflexes() { int h = 16, p = 21, w = 22; return new int[][] {
            R(3, h, T_EAT_REACH, pre:115, flags:F_GUT),
            R(1, h, T_EAT_FAR),
            R(4, p, T_PLAY_REACH, pre:115),
            R(1, p, T_PLAY_FAR, post:85),
            R(0, 17, T_NONE),
            R(5, 20, T_NONE),
            R(2, 19, T_NONE),
            R(1, w, T_NONE, post:55),
            R(2, w, T_NONE, post:30),
            R(6, 33, T_NONE, flags:F_LATE|F_GAIN, src2:SIG_PARTNER),
            R(7, 34, T_NONE, flags:F_LATE|F_GAIN, src2:SIG_YOUNG),
            R(8, 32, T_NONE, flags:F_LATE|F_GAIN, src2:SIG_WATER),
            R(8, 32, T_WATER, pre:200, flags:F_URGENT|F_GAIN|F_LATE),
            R(3, h, T_EAT_REACH, pre:200, flags:F_URGENT|F_GUT|F_GAIN|F_LATE),
            R(1, h, T_EAT_FAR, pre:200, flags:F_URGENT|F_LATE),
            R(9, 20, T_FRIEND, pre:115, flags:F_LATE|F_GAIN)
        }; }

        /// <summary>One instinct record: act, chemical, reward amount and up to MAX_COND conditions (kind, cell, level, dir).</summary>
        private static int[] Ins(int act, int chem, int amount, params int[] conds)
        {
            // The condition count is conds.Length / 4, so a trailing partial group is copied but
            // not counted. At most 12 values (three conditions) are copied.
            int[] v = new int[I_N];
            v[I_ACT] = act; v[I_CHEM] = chem; v[I_AMOUNT] = amount; v[I_NC] = conds.Length / 4;
            for (int i = 0; i < conds.Length && i < 4 * MAX_COND; i++) v[I_COND + i] = conds[i];
            return v;
        }

        /// <summary>The born sleep instincts, rehearsed one after another while asleep.</summary>
        public static int[][] FounderInstincts() { int m = 13, noc = 15, misc = 14, c = 6, A = INSTINCT_AMOUNT; return new int[][] {
            Ins(8, 32, A,    m,1,120,0, noc,16,64,0),
            Ins(3, 16, A,    m,0,120,0, noc,18,200,0),
            Ins(0, 17, A,    m,2,180,0, m,4,60,1),
            Ins(2, 19, A,    m,4,120,0, c,23,16,0),
            Ins(9, 20, A,    m,5,120,0, misc,0,128,0, misc,3,60,0),
            Ins(0, 51, A,    m,7,100,0)
        }; }

        /// <summary>The born detectors: edible, protein, water, danger, alive and moving.</summary>
        public static int[][] FounderDetectors()
        {
            // All founder detectors use kind 6 and weight 40; the alive detector's literal 24
            // equals CELL_ALIVE.
            int k = 6, w = DETECTOR_WEIGHT;
            return new int[][]
            {
                new int[]{ FT_EDIBLE,  w, k, CELL_EDIBLE },
                new int[]{ FT_PROTEIN, w, k, CELL_PROTEIN },
                new int[]{ FT_WATER,   w, k, CELL_WATER },
                new int[]{ FT_DANGER,  w, k, CELL_DANGER },
                new int[]{ FT_ALIVE,   w, k, 24 },
                new int[]{ FT_MOVING,  w, k, CELL_MOVING }
            };
        }

        /// <summary>
        /// Lays the founder's behaviour block: strips Instinct genes from the chromosomes, then adds the Act
        /// block, the reflexes, the sleep instincts, the detectors and the words.
        /// </summary>
        internal static void FounderBlock(FounderBlock b, Chromosome[] chroms)
        {
            // Genes of type Instinct, a different type from SleepInstinct, are removed from every
            // non-null chromosome before the block is laid.
            foreach (Chromosome ch in chroms)
            {
                if (ch == null) continue;
                ch.Genes.RemoveAll(al => al.Gene.Type == GeneType.Instinct);
            }
            // Genes take consecutive slots from SLOT_BEHAVE on chromosome CHROM_BEHAVE in a fixed
            // order: acts, reflexes, instincts, detectors, then the words.
            int s = SLOT_BEHAVE;
            // Act genes are laid with gain 128; in BiasWith an ActGain of 128 scales by exactly 1.
            foreach (int act in new int[]{ 0, 1, 2, 3, 4, 5, 9 })
                b.Add(s++, CHROM_BEHAVE, new Gene { Type = GeneType.Act, Action = act, Gain = 128, Header = GeneHeader.Mk(new[] { "*" }, 0) }, false);
            foreach (int[] v in FounderReflexes()) b.Add(s++, CHROM_BEHAVE, new Gene { Type = GeneType.Reflex, Vals = v, Header = GeneHeader.Mk(new[] { "*" }, 0) }, false);
            foreach (int[] v in FounderInstincts()) b.Add(s++, CHROM_BEHAVE, new Gene { Type = GeneType.SleepInstinct, Vals = v, Header = GeneHeader.Mk(new[] { "*" }, 0) }, false);
            foreach (int[] v in FounderDetectors()) b.Add(s++, CHROM_BEHAVE, new Gene { Type = GeneType.Detector, Vals = v, Header = GeneHeader.Mk(new[] { "*" }, 0) }, false);
            MindWords.FounderBlock(b, s++, CHROM_BEHAVE);
        }

        // ---------------------------------------------------------------- the shipped behaviour of the brain
        public static MindBehaviour Of(Sim sim)
        {
            Brain b = sim.Brain;
            if (b == null) return null;
            // After the first call the cached lists are returned, so genome edits are not seen
            // until Behave is set back to null.
            if (b.Behave != null) return b.Behave;
            MindBehaviour m = new MindBehaviour();
            Genome g = sim.Genome;
            if (g != null && g.Genes != null)
                for (int i = 0; i < g.Genes.Count; i++)
                {
                    Gene x = g.Genes[i];
                    if (x.Vals == null) continue;
                    // The gene's value arrays are added by reference, so the lists share them with
                    // the genome.
                    if (x.Type == GeneType.Reflex) m.Reflex.Add(x.Vals);
                    else if (x.Type == GeneType.SleepInstinct) m.Instincts.Add(x.Vals);
                    else if (x.Type == GeneType.Detector) m.Detectors.Add(x.Vals);
                }
            b.Behave = m;
            return m;
        }

        /// <summary>The biased act distribution from the genome's reflexes, scaled by the Act-block gains.</summary>
        public static double[] Bias(Sim sim)
        {
            Repertoire rep = sim.Rep; int A = rep.A;
            double[] b = sim.BiasBuf;
            // Reuses the sim's scratch buffer, resized to the repertoire's act count, and zeroes
            // it. Without a world or brain the result is all zeros.
            if (b == null || b.Length != A) b = sim.BiasBuf = new double[A]; else Array.Clear(b, 0, A);
            if (sim.World == null) return b;
            MindBehaviour m = Of(sim);
            return m != null ? BiasWith(sim, m.Reflex, b) : b;
        }

        /// <summary>Bias() over an explicit reflex list and a caller buffer.</summary>
        public static double[] BiasWith(Sim sim, List<int[]> reflex, double[] b)
        {
            Repertoire rep = sim.Rep; int A = rep.A;
            float[] chem = sim.Chem;
            Target o = WorldStep.AttendedObject(sim);
            // An attended object counts as within reach when closer than 0.07; the reach and
            // out-of-reach targets split on this.
            bool edible = false, playable = false; bool continuable = o != null && o.Dist < 0.07;
            if (o != null)
            {
                // perceived identity first; the kind's props otherwise
                if (MindEye.Perceived(sim, o.Idx, out double pe, out double play)) { edible = pe > 128; playable = play > 128; }
                else { float[] gp = Props(o.Kind); edible = gp != null && gp[FT_EDIBLE] > 0.5f; playable = gp != null && gp[FT_PLAYABLE] > 0.5f; }
            }
            // pass 0 = early rules, pass 1 = late rules (F_LATE), run after the Act-block gain scales the buffer
            for (int pass = 0; pass < 2; pass++)
            {
                // Scales everything the early rules added by the act's gain over 128. An early
                // dose of 0.5 on an act with gain 192 becomes 0.75, while late rules added after
                // it are scaled only if they carry F_GAIN.
                if (pass == 1) for (int i = 0; i < A; i++) if (rep.ActGain[i] != 128) b[i] *= rep.ActGain[i] / 128.0;
                for (int rn = 0; rn < reflex.Count; rn++)
                {
                    int[] v = reflex[rn];
                    int fl = v[R_FLAGS];
                    // A rule runs in exactly one pass: pass 1 if it has F_LATE, pass 0 otherwise.
                    if (((fl & F_LATE) != 0) != (pass == 1)) continue;
                    // Acts missing from the repertoire map outside 0..A-1 and are skipped.
                    int ai = rep.SlotOf(v[R_ACT]);
                    if (ai < 0 || ai >= A) continue;
                    switch (v[R_TARGET])
                    {
                        case T_EAT_REACH: if (!edible || !continuable) continue; break;
                        case T_EAT_FAR: if (!edible || continuable) continue; break;
                        case T_PLAY_REACH: if (!playable || !continuable) continue; break;
                        case T_PLAY_FAR: if (!playable || continuable) continue; break;
                        // Water needs a positive water signal, a friend needs a candidate from
                        // FindCandidate, and a rival is decided by Contest.
                        case T_WATER: if (!(sim.WaterSig > 0)) continue; break;
                        case T_FRIEND: if (sim.GroomCand < 0) continue; break;
                        case T_RIVAL: if (!Contest.HasRival(sim)) continue; break;
                    }
                    // an urgency rule (F_URGENT) reads its chemical relative to its threshold, 0..1 above it
                    double dose = v[R_GAIN];
                    if (v[R_PRE] != 100) dose *= v[R_PRE] / 100.0;
                    // Worked example for the urgent eating reflex: gain 100 times pre 2.0 gives
                    // 200. Cell 16 at 217.5 against thr 180 gives (217.5 - 180) / 75 = 0.5, so
                    // 100. A gut signal of 51 with F_GUT gives times 0.8, so 80, and F_GAIN at
                    // ActGain 128 leaves 80.
                    dose *= (fl & F_URGENT) != 0 ? Urgent(sim, chem, v[R_SRC1], v[R_THR]) : Src(sim, chem, v[R_SRC1]);
                    if (v[R_SRC2] != SRC_NONE) dose *= Src(sim, chem, v[R_SRC2]);
                    if (v[R_POST] != 100) dose *= v[R_POST] / 100.0;
                    if ((fl & F_GUT) != 0) dose *= 1.0 - Body.GutSig(sim) / 255.0;
                    if ((fl & F_GAIN) != 0) dose *= rep.ActGain[ai] / 128.0;
                    // Doses add, so several reflexes on the same act accumulate in its slot.
                    b[ai] += dose;
                }
            }
            return b;
        }

        /// <summary>Sense source: a chem cell or a signal.</summary>
        private static double Src(Sim sim, float[] c, int s)
        {
            // Chem indices are tested first, so a signal code only takes effect when it lies past
            // the end of the chem array. Unknown codes, SRC_NONE included, read 0.
            if (s >= 0 && s < c.Length) return c[s] / 255.0;
            if (s == SIG_PARTNER) return sim.PartnerSig / 255.0;
            if (s == SIG_YOUNG) return sim.YoungSig / 255.0;
            if (s == SIG_WATER) return sim.WaterSig / 255.0;
            if (s == SIG_GUT) return Body.GutSig(sim) / 255.0;
            if (s == SIG_FRIEND) return sim.GroomCand >= 0 ? 1.0 : 0.0;
            if (s == SIG_RIVAL) return Contest.RivalSig(sim) / 255.0;
            return 0;
        }

        private static double Urgent(Sim sim, float[] c, int s, int thr)
        {
            if (s < 0 || s >= c.Length) return 0;
            // Only chem cells are read, and a signal code gives 0. The result is 0 at or below thr
            // and rises linearly to 1 at 255: thr 180 and level 217.5 give 0.5. Thr is capped at
            // 254, so the divisor is at least 1.
            return Math.Max(0, (c[s] - (double)thr) / (255 - (double)thr));
        }

        // ---------------------------------------------------------------- grooming
        /// <summary>The best-bonded living neighbour within sight, nearest on ties.</summary>
        public static void FindCandidate(Sim sim)
        {
            sim.GroomCand = -1; sim.GroomCandD = 0;
            World w = sim.World; ValeShared vs = w != null ? w.Shared : null;
            // Needs the shared neighbour snapshot, a 2D world and a play state; otherwise the
            // candidate stays -1.
            if (vs == null || vs.Snap == null || w.Dim != 2 || sim.Play == null) return;
            // Snap and Residents are indexed alike, so the candidate is a resident index; the
            // sim's own index is skipped.
            int me = vs.Residents.IndexOf(sim); double best = -1, bestD = 0;
            for (int j = 0; j < vs.Snap.Length && j < vs.Residents.Count; j++)
            {
                if (j == me) continue;
                NeighbourSnap n = vs.Snap[j];
                if (n == null || !n.Alive) continue;
                double d = World2D.DistU(w.Span, w.X, w.Y, n.X, n.Y);
                if (d >= GROOM_SEE_U) continue;
                Sim o = vs.Residents[j]; if (o == null) continue;
                double bk = World2DKin.BondOf(sim, o.GenomeSeed);
                if (bk < 60) continue; // strangers untouched
                // Best starts at -1, so any bond of 60 or more qualifies. A higher bond wins, and
                // an equal bond wins only if nearer.
                if (bk > best || (bk == best && d < bestD)) { best = bk; bestD = d; sim.GroomCand = j; }
            }
            // The candidate's distance is kept for Groom, which does not measure it again.
            sim.GroomCandD = sim.GroomCand >= 0 ? bestD : 0;
        }

        /// <summary>Approach a close friend; once close, count the round's grooms and soothe the groomer now.</summary>
        public static void Groom(Sim sim, double sp)
        {
            World w = sim.World; ValeShared vs = w.Shared;
            int c = sim.GroomCand;
            if (vs == null || c < 0 || c >= vs.Residents.Count || c >= vs.Snap.Length) return;
            Sim o = vs.Residents[c]; NeighbourSnap n = vs.Snap[c];
            // Beyond touch range the groomer only steers toward the neighbour's snapshot position
            // at speed sp.
            if (sim.GroomCandD > GROOM_TOUCH_U) { World2DStep.SteerToward(sim, w, n.X, n.Y, sp); return; }
            // Within reach the groomer turns to face the neighbour, if the offset has a unit
            // direction.
            if (World2D.Unit(n.X - w.X, n.Y - w.Y, out double ux, out double uy)) { w.Hx = ux; w.Hy = uy; w.Facing = ux >= 0 ? 1 : -1; }
            // The partner's index and seed are stored so that Round can check the same genome
            // still sits at that index.
            sim.GroomWith = c; sim.GroomSeed = o.GenomeSeed;
            sim.GroomN++;
            // The groomer gets one unit of soothing per groom at once; the groomed one gets the
            // whole count later in Round.
            Soothe(sim, o.GenomeSeed, 1); // the toucher feels the touch now
        }

        /// <summary>A grooming's effect: one chemical down, two up, social contact up and the bond toward the other bumped.</summary>
        private static void Soothe(Sim s, string otherSeed, int n)
        {
            float[] c = s.Chem;
            // Each unit lowers chem 20 by 1.5 (not below 0) and raises chem 13 by 2 and chem 26 by
            // 1 (not above 255). With n = 4, chem 20 drops 6 and chem 13 gains 8.
            c[20] = (float)Math.Max(0, c[20] - GROOM_RELIEF * n);
            c[13] = (float)Math.Min(255, c[13] + GROOM_OXY * n);
            c[26] = (float)Math.Min(255, c[26] + GROOM_COMFORT * n);
            s.SocialContact = Math.Min(255, s.SocialContact + GROOM_CONTACT * n);
            // The bond toward the other grows by 0.15 per unit, so 0.6 for n = 4.
            World2DKin.Bump(s, otherSeed, GROOM_BOND * n);
        }

        /// <summary>Soothes each groomed resident at the round's close. The groomer must still be alive; the
        /// groomed one is soothed only if still the same genome.</summary>
        internal static void Round(ValeShared v)
        {
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim s = v.Residents[i];
                if (s == null || s.GroomN <= 0) continue;
                // The count is zeroed before any check, so a dead groomer's or a vanished
                // partner's grooms never carry into the next round.
                int n = s.GroomN; s.GroomN = 0; // consumed whatever happens
                if (!s.Alive) continue;
                int k = s.GroomWith; Sim o = k >= 0 && k < v.Residents.Count ? v.Residents[k] : null;
                // A resident shift that puts another genome at the stored index cancels the
                // soothing.
                if (o == null || !o.Alive || o.GenomeSeed != s.GroomSeed) continue;
                // Three grooms in a round soothe the groomed resident three units at once.
                Soothe(o, s.GenomeSeed, n);
            }
        }

        // ---------------------------------------------------------------- sleep instincts
        public static void InstinctTick(Sim sim)
        {
            // Runs only for a living sim whose brain has a mind and which is asleep.
            if (!sim.Alive || sim.Brain == null || !sim.Brain.Mind || !Mind.IsAsleep(sim)) return;
            if (sim.Clocks.Bio % INSTINCT_EVERY != 0) return;
            MindBehaviour m = Of(sim);
            if (m == null || m.Instincts.Count == 0) return;
            // With 6 instincts, Bio 144 gives 144 / 24 = 6 and 6 mod 6 = 0, the first instinct.
            int[] ins = m.Instincts[(int)((sim.Clocks.Bio / INSTINCT_EVERY) % m.Instincts.Count)];
            Rehearse(sim, ins, true);
        }

        /// <summary>
        /// Two forward passes with an instinct's conditions clamped onto the input lobes. Returns the strongest
        /// drive onto the instinct's act; when learning, strengthens the dendrites into that decision node.
        /// The neuron state is restored afterwards.
        /// </summary>
        public static double Rehearse(Sim sim, int[] ins, bool learn)
        {
            Brain b = sim.Brain; float[] N = sim.Neurons, D = sim.Dendrites;
            Repertoire rep = sim.Rep;
            if (b == null || N == null || b.Decision == null) return 0;
            int nnn = N.Length, nd = b.DendCount;
            // Scratch buffers are resized to the neuron count; RehN saves the live neuron state
            // and RehP holds Forward's presynaptic snapshot.
            if (sim.RehN == null || sim.RehN.Length != nnn) sim.RehN = new float[nnn];
            if (sim.RehP == null || sim.RehP.Length != nnn) sim.RehP = new float[nnn];
            Array.Copy(N, sim.RehN, nnn);
            bool haveE = sim.Elig != null && sim.Elig.Length == nd;
            // Eligibility traces are saved only when their length matches the dendrite count, and
            // are restored under the same test.
            if (haveE) { if (sim.RehE == null || sim.RehE.Length != nd) sim.RehE = new float[nd]; Array.Copy(sim.Elig, sim.RehE, nd); }
            double score = 0;
            try
            {
                bool eye = MindEye.On(b);
                // The two passes let the second see first-pass activity in the non-input lobes,
                // because Clamp only clears and writes input lobes.
                Clamp(sim, b, ins, rep);
                if (eye) MindEye.Rehearse(sim, b, false);
                Forward(sim, b);
                Clamp(sim, b, ins, rep);
                if (eye) MindEye.Rehearse(sim, b, learn);
                Forward(sim, b);
                // P is the snapshot Forward took at the start of the second pass: first-pass
                // activity with the conditions clamped again.
                float[] P = sim.RehP; Lobe dl = b.Decision; int cols = rep.A;
                int agen = rep.SlotOf(ins[I_ACT]);
                int best = -1; double bs = -1;
                if (agen >= 0)
                    for (int o = agen; o < dl.Size; o += cols)
                    {
                        int[] inc = b.Incoming[dl.Offset + o];
                        double g = 0;
                        for (int k = 0; k < inc.Length; k++)
                        { int d = inc[k]; if (b.DType[d] == 0 && (sim.Loose == null || sim.Loose[d] == 0)) g += (double)P[b.DSrc[d]] * D[d]; }
                        if (g > bs) { bs = g; best = dl.Offset + o; }
                    }
                // With no act slot or no node found the score is 0.
                score = bs < 0 ? 0 : bs;
                if (learn && best >= 0)
                {
                    // Amount over 255 is the learning rate, capped at 1; the founder amount 96
                    // gives about 0.38.
                    double rate = ins[I_AMOUNT] / 255.0;
                    if (rate > 1) rate = 1;
                    // The gate multiplies the life-stage learning factor (1 if the stage index is
                    // outside the table), the critical window, plasticity, and 1 plus 0.8 times
                    // Lp.
                    double gatei = (sim.LifeStageIdx >= 0 && sim.LifeStageIdx < Norvanor.STAGE_LEARN.Length ? Norvanor.STAGE_LEARN[sim.LifeStageIdx] : 1.0)
                        * BrainStep.CritWindow(sim) * sim.Plasticity * (1.0 + 0.8 * sim.Lp);
                    // The reward weight runs from 1 to 1.6 as chem 14 rises from 0 to 255.
                    double rw = 1.0 + 0.6 * (sim.Chem[14] / 255.0);
                    MindLearn.LearnWholeBrain(sim, b, P, D, gatei, rw, rate);
                    { double dp = MindLearn.DecisionRate(b, gatei);
                      // Only plastic dendrites into the winning node that are neither pruned nor
                      // loose grow, by dp times the source's activity over 255 times the rate, and
                      // are clamped to 0..1.
                      foreach (int d in b.Incoming[best])
                          if (b.DPlastic[d] != 0 && (sim.Pruned == null || sim.Pruned[d] == 0) && (sim.Loose == null || sim.Loose[d] == 0))
                          { double nw = D[d] + dp * (P[b.DSrc[d]] / 255.0) * rate; D[d] = (float)(nw < 0 ? 0 : nw > 1 ? 1 : nw); }
                    }
                    sim.Rehearsals++;
                }
            }
            finally
            {
                // Neurons return to their saved state even if a pass throws, so a rehearsal leaves
                // no activity behind; dendrite changes and the rehearsal count remain.
                Array.Copy(sim.RehN, sim.Neurons, nnn);
                if (haveE && sim.Elig != null && sim.Elig.Length == nd) Array.Copy(sim.RehE, sim.Elig, nd);
            }
            return score;
        }

        private static void Clamp(Sim sim, Brain b, int[] ins, Repertoire rep)
        {
            float[] N = sim.Neurons;
            // Zeroes every input lobe first, so only the instinct's conditions drive the passes.
            int nc = Math.Min(MAX_COND, ins[I_NC]);
            Lobe drive, stim; b.ById.TryGetValue("drive", out drive); b.ById.TryGetValue("stimulus", out stim);
            for (int t = 0; t < b.Lobes.Count; t++) { Lobe l = b.Lobes[t]; if (l.Input) for (int v = 0; v < l.Size; v++) N[l.Offset + v] = 0; }
            for (int c = 0; c < nc; c++)
            {
                int kind = ins[I_COND + 4 * c], cell = ins[I_COND + 4 * c + 1], level = ins[I_COND + 4 * c + 2], op = ins[I_COND + 4 * c + 3];
                Lobe L;
                // A condition is applied only when its kind names an existing input lobe and its
                // cell lies inside it; other conditions are ignored.
                if (kind >= 0 && kind < 24 && b.ById.TryGetValue(MindGenome.KINDS[kind], out L) && L.Input && cell < L.Size)
                {
                    // "<= level" keys full activation, ">= level" a mid activation
                    float act = op == 0 ? (level + 255) / 2 : level / 2;
                    N[L.Offset + cell] = act;
                    // drive cells take the same amount
                    if (kind == 13 && cell < BODY_DRIVES.Length && drive != null) { int di = rep.DriveIndex(BODY_DRIVES[cell]); if (di >= 0 && di < drive.Size) N[drive.Offset + di] = act; }
                    // Kind 13 cells 8..12 key a BODY_STORES value and kind 15 cell 16 keys -3.
                    // Every stimulus cell whose StimMap entry equals the key takes the same
                    // activation: cell 9 keys 24.
                    int keyed = (kind == 13 && cell >= 8 && cell < 8 + BODY_STORES.Length) ? BODY_STORES[cell - 8]
                              : (kind == 15 && cell == 16) ? -3
                              : int.MinValue;
                    if (keyed != int.MinValue && stim != null) for (int s = 0; s < rep.StimMap.Length && s < stim.Size; s++) if (rep.StimMap[s] == keyed) N[stim.Offset + s] = act;
                }
            }
        }

        private static void Forward(Sim sim, Brain b)
        {
            float[] N = sim.Neurons, D = sim.Dendrites, rehP = sim.RehP;
            // The snapshot freezes presynaptic activity, so every node reads pre-sweep values
            // whatever the lobe order.
            Array.Copy(N, rehP, N.Length);
            float[] IG = sim.IpGain;
            for (int t = 0; t < b.Lobes.Count; t++)
            {
                Lobe l = b.Lobes[t]; if (l.Input) continue;
                for (int k = 0; k < l.Size + l.Grown.Count; k++)
                {
                    int n = k < l.Size ? l.Offset + k : l.Grown[k - l.Size];
                    // Grown nodes past the base size are indexed through Grown; a dead grown node
                    // is zeroed and skipped.
                    if (k >= l.Size && sim.NAlive != null && sim.NAlive[n] == 0) { N[n] = 0; continue; } // pruned grown node
                    int[] inc = b.Incoming[n];
                    double ex = 0, inh = 0;
                    for (int o = 0; o < inc.Length; o++)
                    {
                        int d = inc[o];
                        if (sim.Loose != null && sim.Loose[d] != 0) continue; // pruned
                        double w = rehP[b.DSrc[d]] * (double)D[d];
                        if (b.DType[d] == 0) ex += w; else inh += w;
                    }
                    // Excitatory (type 0) and inhibitory sums go to the lobe's rule along with the
                    // node's previous value. The result is scaled by the node's intrinsic gain (1
                    // if absent) and clamped.
                    double act = SvRule.Run(l.SvRule, ex, inh, rehP[n]);
                    double ig = IG != null && n < IG.Length ? IG[n] : 1.0; // intrinsic excitability gain
                    N[n] = (float)BrainStep.ClampAct(act * ig);
                }
                // winner takes all: the losers are zeroed
                if (l.Wta)
                {
                    // Winner-take-all looks only at the base nodes; on ties the first keeps its
                    // value, and grown nodes are left as computed.
                    double bv = -1; int bi = l.Offset;
                    for (int o = 0; o < l.Size; o++) { double ao = N[l.Offset + o]; if (ao > bv) { bv = ao; bi = l.Offset + o; } }
                    for (int o = 0; o < l.Size; o++) if (l.Offset + o != bi) N[l.Offset + o] = 0;
                }
            }
        }

        // ---------------------------------------------------------------- the feature field
        // buddies: alive, with mid mass
        private static float[] BuddyProps()
        {
            // Every peer reads the same way: alive 1, mass 0.5, all other features 0.
            float[] p = new float[N_FEAT];
            p[FT_ALIVE] = 1; p[FT_MASS] = .5f;
            return p;
        }

        /// <summary>The feature vector of a kind: the shipped table, else a registered kind.</summary>
        public static float[] Props(int kind)
        {
            if (_props == null) _props = BuildProps();
            // Kinds in the shipped table come from it; higher kinds come from the registry under
            // its lock, and unknown kinds give null.
            if (kind >= 0 && kind < _props.Length) return _props[kind];
            lock (_extra) return _extra.TryGetValue(kind, out float[] p) ? p : null;
        }

        /// <summary>Publishes the feature vector of a kind beyond the shipped table.</summary>
        public static void Register(int kind, float[] props)
        {
            // Only kinds past the shipped table can be registered. The vector is stored as a copy,
            // so later edits to the caller's array do not show, and a repeat registration replaces
            // the earlier one.
            if (kind < Norvanor.KIND_INFO.Length) throw new System.ArgumentException("a registered kind lies past KIND_INFO");
            lock (_extra) _extra[kind] = (float[])props.Clone();
        }

        /// <summary>Un-publishes a registered kind.</summary>
        public static void Unregister(int kind) { lock (_extra) _extra.Remove(kind); }

        private static float[][] BuildProps()
        {
            int nAll = Norvanor.KIND_INFO.Length;
            float[][] p = new float[nAll][];
            // Five stimulus channels feed the five consecutive features FT_SUGAR through FT_WATER,
            // each divided by its maximum over all kinds.
            int[] sc = { 27, 28, 29, 30, 31 };
            int[] mx = new int[sc.Length]; // maxima over all kinds
            for (int k = 0; k < nAll; k++) for (int j = 0; j < sc.Length; j++) mx[j] = Math.Max(mx[j], Norvanor.KindStim(k, sc[j]));
            for (int k = 0; k < nAll; k++)
            {
                Norvanor.KindInfo ki = Norvanor.KIND_INFO[k];
                float[] v = new float[N_FEAT];
                v[FT_EDIBLE] = ki.Ingestible ? 1 : 0;
                v[FT_PLAYABLE] = ki.Playable ? 1 : 0;
                // A kind with stimulus 20 on a channel whose maximum is 40 reads 0.5; a channel
                // that is 0 everywhere stays 0.
                for (int j = 0; j < sc.Length; j++) v[FT_SUGAR + j] = mx[j] > 0 ? (float)(Norvanor.KindStim(k, sc[j]) / (double)mx[j]) : 0;
                // Mass 8 reads 0.5 and mass 16 or more reads 1. Danger sums stimuli 2 and 3 over
                // 80, so 30 + 10 reads 0.5. Alive and moving stay 0 in the table.
                v[FT_MASS] = (float)Math.Min(1, ki.Mass / 16.0);
                v[FT_LASTING] = ki.Persist ? 1 : 0;
                v[FT_DANGER] = (float)Math.Min(1, (Norvanor.KindStim(k, 2) + Norvanor.KindStim(k, 3)) / 80.0);
                p[k] = v;
            }
            return p;
        }

        /// <summary>The features near the organism, weighted by closeness: objects, peers and the water signal. Scratch-filled.</summary>
        public static double[] Field(Sim sim)
        {
            double[] f = sim.Feat;
            if (f == null || f.Length != N_FEAT) f = sim.Feat = new double[N_FEAT]; else Array.Clear(f, 0, N_FEAT);
            World wf = sim.World;
            if (wf == null) return f;
            // The water signal enters even outside a 2D world; objects and peers enter only in 2D.
            f[FT_WATER] += sim.WaterSig / 255.0;
            if (wf.Dim != 2) return f;
            List<WorldObject> objs2 = wf.Objects;
            for (int i = 0; i < objs2.Count; i++)
            {
                WorldObject h = objs2[i];
                if (!h.Present || h.Carried) continue;
                float[] p = Props(h.Kind);
                if (p == null) continue;
                double d = World2DStep.BrainDist(wf, h.X, h.Y);
                // Weight falls linearly from 1 at the organism to 0 at brain distance 0.55: d =
                // 0.11 gives 0.8. Sums over several sources can exceed 1.
                if (d >= 0.55) continue;
                double weight = 1.0 - d / 0.55;
                for (int j = 0; j < N_FEAT; j++) if (p[j] != 0) f[j] += p[j] * weight;
                // An object with any velocity or wind adds its weight to moving.
                if (h.Vx != 0 || h.Vy != 0 || h.Wind != 0) f[FT_MOVING] += weight;
            }
            // peers enter through the shared neighbour snapshot
            ValeShared shm = wf.Shared;
            if (shm != null && shm.Snap != null)
            {
                int me = shm.Residents.IndexOf(sim);
                for (int j = 0; j < shm.Snap.Length && j < shm.Residents.Count; j++)
                {
                    if (j == me) continue;
                    NeighbourSnap n = shm.Snap[j];
                    if (n == null || !n.Alive) continue;
                    double d = World2DStep.BrainDist(wf, n.X, n.Y); if (d >= 0.55) continue;
                    double weight = 1.0 - d / 0.55;
                    for (int k = 0; k < N_FEAT; k++) if (BUDDY[k] != 0) f[k] += BUDDY[k] * weight;
                    // A peer whose last action was 1 or 2 adds its weight to moving as well.
                    if (n.LastAction == 1 || n.LastAction == 2) f[FT_MOVING] += weight; // a walking peer reads as moving
                }
            }
            return f;
        }

        /// <summary>
        /// Writes the detector genes into their cells: the first pass clears every detector cell, the second adds
        /// 255 * feature * weight / 100, clamped.
        /// </summary>
        public static void Senses(Sim sim, Brain brain)
        {
            // Field refills the scratch vector each call, so StrongestFeature afterwards sees
            // these values.
            double[] f = Field(sim);
            MindBehaviour m = Of(sim);
            if (m == null || m.Detectors.Count == 0) return;
            float[] N = sim.Neurons;
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < m.Detectors.Count; i++)
                {
                    int[] d = m.Detectors[i];
                    // a detector writes only into the free band of its kind
                    int kind = d[D_KIND];
                    // Kind 6 may write cells 20..63 and kind 1 cells 20..39; other kinds are never
                    // written.
                    int bandTop = kind == 6 ? 63 : kind == 1 ? 39 : -1;
                    if (bandTop < 0 || d[D_CELL] < CELL_EDIBLE || d[D_CELL] > bandTop)
                    { if (pass == 0) MindTrace.Hit(brain, "detector cell " + MindGenome.KindName(kind) + " " + d[D_CELL] + " outside the free band (not written)"); continue; }
                    Lobe l;
                    if (!brain.ById.TryGetValue(MindGenome.KINDS[kind], out l) || d[D_CELL] >= l.Size) continue;
                    int n = l.Offset + d[D_CELL];
                    // Pass 0 zeroes every target before pass 1 adds, so two detectors on one cell
                    // sum instead of overwriting each other.
                    if (pass == 0) { N[n] = 0; continue; }
                    // A founder edible detector with feature 0.8 adds 255 * 0.8 * 0.4 = 81.6; the
                    // sum is clamped to 0..255.
                    double v = N[n] + 255.0 * f[d[D_FEAT]] * (d[D_WEIGHT] / 100.0);
                    N[n] = (float)(v < 0 ? 0 : v > 255 ? 255 : v);
                }
        }

        /// <summary>The strongest feature in the last field, or -1 when none is above 0.05.</summary>
        public static int StrongestFeature(Sim sim)
        {
            double[] f = sim.Feat;
            if (f == null) return -1;
            // Only features above 0.05 count; the strict comparison keeps the lower index on ties.
            int best = -1; double bv = 0.05;
            for (int i = 0; i < f.Length; i++) if (f[i] > bv) { bv = f[i]; best = i; }
            return best;
        }

        // ---------------------------------------------------------------- text
        public static string Text(Gene g)
        {
            int[] v = g.Vals;
            if (v == null) return "-";
            StringBuilder sb = new StringBuilder(64);
            if (g.Type == GeneType.Form) return FormGenes.Text(v);
            if (OpenGenes.Is(g.Type)) return OpenGenes.Text(g.Type, v);
            if (B22Hooks.IsTrackGene(g.Type)) return B22Hooks.GeneText(g.Type, v);
            if (g.Type == GeneType.Voice) return MindWords.VoiceText(v);
            if (g.Type == GeneType.Reflex)
            {
                sb.Append(ActName(v[R_ACT])).Append(" <- ").Append(SrcName(v[R_SRC1]));
                if (v[R_SRC2] != SRC_NONE) sb.Append(" x ").Append(SrcName(v[R_SRC2]));
                sb.Append(" gain ").Append(v[R_GAIN]);
                if (v[R_PRE] != 100) sb.Append(" x").Append(v[R_PRE] / 100.0);
                if (v[R_POST] != 100) sb.Append(" x").Append(v[R_POST] / 100.0);
                // Targets 1..6 get a label; T_RIVAL (7) and higher print none.
                string[] tn = { "", " (target in reach: food)", " (food out of reach)", " (toy in reach)", " (toy out of reach)", " (water near)", " (a friend in reach)" };
                if (v[R_TARGET] > 0 && v[R_TARGET] < tn.Length) sb.Append(tn[v[R_TARGET]]);
                if ((v[R_FLAGS] & F_URGENT) != 0) sb.Append(" urgent past ").Append(v[R_THR]);
                if ((v[R_FLAGS] & F_GUT) != 0) sb.Append(" x (1 - gut)");
            }
            else if (g.Type == GeneType.SleepInstinct)
            {
                for (int c = 0; c < v[I_NC] && c < MAX_COND; c++)
                {
                    int k = I_COND + 4 * c;
                    if (c > 0) sb.Append(" + ");
                    // Each condition prints as kind[cell] with dir 0 shown as ">=" and dir 1 as
                    // "<=", then the level.
                    sb.Append(MindGenome.KindName(v[k])).Append('[').Append(v[k + 1]).Append(']').Append(v[k + 3] == 0 ? " >= " : " <= ").Append(v[k + 2]);
                }
                sb.Append(" -> ").Append(ActName(v[I_ACT])).Append(" (reward ").Append(v[I_AMOUNT]).Append(')');
            }
            else if (g.Type == GeneType.Detector)
            {
                // A feature index outside the table prints "?".
                sb.Append(v[D_FEAT] >= 0 && v[D_FEAT] < N_FEAT ? FEATURES[v[D_FEAT]] : "?");
                sb.Append(" near -> ").Append(MindGenome.KindName(v[D_KIND])).Append(' ').Append(v[D_CELL]).Append(" x").Append(v[D_WEIGHT] / 100.0);
            }
            return sb.ToString();
        }

        private static string ActName(int a) { return a >= 0 && a < Norvanor.ACTIONS.Length ? Norvanor.ACTIONS[a] : "act " + a; }

        /// <summary>
        /// Codes other than the named signals print as a chem cell, SRC_NONE included; Text omits
        /// SRC_NONE for the second source.
        /// </summary>
        private static string SrcName(int s)
        {
            if (s == SIG_PARTNER) return "partner";
            if (s == SIG_YOUNG) return "young";
            if (s == SIG_WATER) return "water near";
            if (s == SIG_GUT) return "gut";
            if (s == SIG_FRIEND) return "friend near";
            if (s == SIG_RIVAL) return "rival near";
            return "chem " + s;
        }

        /// <summary>
        /// Clamp maps instinct kind 13 cells 0..7 to these drive ids by position.
        /// </summary>
        public static readonly int[] BODY_DRIVES = { 16, 32, 17, 18, 19, 20, 21, 51 };
        /// <summary>
        /// Clamp maps kind 13 cells 8..12 to these stimulus keys by position.
        /// </summary>
        private static readonly int[] BODY_STORES = { 1, 24, 46, 41, 2 };
        /// <summary>
        /// Feature names in FT_ order, used by Text.
        /// </summary>
        public static readonly string[] FEATURES = { "edible", "playable", "sugar", "starch", "fat", "protein", "water", "mass", "lasting", "danger", "alive", "moving" };
        /// <summary>
        /// Registered kinds past the shipped table; every access takes its lock.
        /// </summary>
        private static readonly Dictionary<int, float[]> _extra = new Dictionary<int, float[]>();
        /// <summary>
        /// Built once and shared by every peer contribution in Field.
        /// </summary>
        private static readonly float[] BUDDY = BuddyProps();
    }
}

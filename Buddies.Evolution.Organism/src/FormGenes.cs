/*
 * Defines the fixed layout of the eight Form shapes, where each gene is an int array whose element
 * 0 names the shape, and the operations on such arrays: sanitizing, merging two alleles, point and
 * jump mutation, text description, and encoding between trait values and stored fields. LAYOUT is
 * built once and is the shared table that every method indexes by shape and field, so the index
 * constants must match its entries. FounderBlock drives the founder path: WarForm picks a body
 * form, and FounderVals fills each shape from traits and per-form tables. AltHit may then swap
 * visible fields for a second trait set before each gene is added at slots 516 to 523. Point and
 * Jump first sanitize the allele in place, then change one field within its range.
 */
using System;
using Buddies.Evolution.Traits;

namespace Buddies.Evolution.Organism
{
    // ---------------------------------------------------------------------
    //  The Form genome: every field, its type, its range, and its default.
    //
    //  One Gene of type Form per shape, its Vals[0] the shape. Layout is
    //  [0] shape, shared by all eight. Then per shape:
    //      0 plan      [1] segments [2..5] pairs [6..13] kind[4][2]
    //                  [14..17] segLen [18..21] segGirth [22] cover
    //                  [23] tail [24] tailLen [25] elongation
    //                  [26] limbLen [27] limbGirth [28] neck
    //      1 head      [1] eyeCount [2] eyeSize [3] eyeSpread [4] pupil
    //                  [5] sclera [6] lash [7] browTilt [8] teeth [9] earType
    //                  [10] earSize [11] asymEar [12] hornType [13] hornLen
    //                  [14] hornCurl [15] hornBands [16] asymHorn [17] crest
    //                  [18] antenna [19] wingStub [20] headFrac [21] cheek
    //                  [22] asymCheek [23] blushOn [24] blinkRate [25] blinkPhase
    //      2 coat      [1] furLen [2] furDens [3] furSpike [4] furTip
    //                  [5] furDroop [6] mane [7] markStyle [8] markCount
    //                  [9] markSize [10] stitches [11] scan [12] wire
    //                  [13] bellyOn [14] bellyShift [15] bellyLight
    //                  [16] translu
    //      3 pigment   [1] hue [2] sat [3] light [4] hueSpread [5] hueDir
    //                  [6] limbShift [7] glow [8] hornHue [9] crestHue
    //                  [10] markHue [11] irisHue [12] irisHue2 [13] patFeed
    //                  [14] patKill [15] patScale [16] patContrast
    //                  [17] patHue [18] blushHue
    //      4 build     [1] girth [2] stature [3] pawSize [4] tempo
    //                  [5] archetype [6] archAmt [7] legLen [8] armLen
    //                  [9] style [10] styleAmt [11] bHead [12] bLimb
    //                  [13] bWeapon [14] bWing
    //      5 growth    [1] adultMass [2] growthRate [3] ghSens [4] neoteny
    //      6 weapons   [1] claws [2] spines [3] jaws [4] tailClub
    //      7 contest   [1] sireGain [2] carrierGain [3] assessClear [4] match
    //                  [5] persistence [6] statusPref
    //
    //  FIELD ORDER IS FROZEN.
    // ---------------------------------------------------------------------
    public static class FormGenes
    {
        /// <summary>
        /// Shape numbers index LAYOUT, SHAPE_NAMES and CHROM_OF and are the value held in element 0
        /// of every Form gene; ShapeOf treats exactly 0 to N_SHAPES - 1 as known.
        /// </summary>
        public const int S_PLAN = 0, S_HEAD = 1, S_COAT = 2, S_PIGMENT = 3,
                         S_BUILD = 4, S_GROWTH = 5, S_WEAPONS = 6, S_CONTEST = 7,
                         N_SHAPES = 8;

        /// <summary>
        /// Used by FieldName, Text and trace messages, so a field path reads as "head.eyeCount".
        /// </summary>
        public static readonly string[] SHAPE_NAMES = { "plan", "head", "coat", "pigment", "build", "growth", "weapons", "contest" };
        /// <summary>
        /// One entry per shape, handed with the slot to the block's Add in FounderBlock; plan,
        /// build, growth and weapons share one value, head, coat and pigment another.
        /// </summary>
        public static readonly int[] CHROM_OF = { 9, 10, 10, 10, 9, 9, 9, 6 };

        /// <summary>
        /// Shape, type and count fields move in whole steps, bool flips, byte maps 0..255 onto a
        /// physical range, raw is stored as is, and hue wraps on 0..359.
        /// </summary>
        public const int K_SHAPE = 0, K_TYPE = 1, K_COUNT = 2, K_BOOL = 3, K_BYTE = 4, K_RAW = 5, K_HUE = 6;

        /// <summary>
        /// Eight consecutive slots, one per shape in shape order; FounderBlock throws if its last
        /// slot is not FORM_LAST.
        /// </summary>
        public const int SLOT_FORM = 516, FORM_LAST = 523;

        /// <summary>
        /// Indexed directly by a stored limb kind in Text, so the kind must be within 0..LIMB_FIN,
        /// as the layout's range and Sanitize keep it.
        /// </summary>
        public static readonly string[] LIMB_NAMES = { "none", "leg", "arm", "wing", "fin" };
        public const int LIMB_NONE = 0, LIMB_LEG = 1, LIMB_ARM = 2, LIMB_WING = 3, LIMB_FIN = 4;
        /// <summary>
        /// Indexed by the plan's cover and tail values in Text.
        /// </summary>
        public static readonly string[] COVER_NAMES = { "fur", "soft", "shell", "carapace", "crystal" };
        public static readonly string[] TAIL_NAMES = { "none", "stub", "long", "prehensile" };
        public const int COVER_FUR = 0, COVER_SOFT = 1, COVER_SHELL = 2, COVER_CARAPACE = 3, COVER_CRYSTAL = 4;
        public const int TAIL_NONE = 0, TAIL_STUB = 1, TAIL_LONG = 2, TAIL_PREHENSILE = 3;

        /// <summary>
        /// Offsets into the plan array: segment i's pair count is at P_PAIRS + i and its k-th limb
        /// kind at P_KIND + 2 * i + k, so segment 1, pair 1 is index 6 + 3 = 9.
        /// </summary>
        public const int P_SEG = 1, P_PAIRS = 2, P_KIND = 6,
                         P_SEGLEN = 14, P_SEGGIRTH = 18, P_COVER = 22, P_TAIL = 23,
                         P_TAILLEN = 24, P_ELONG = 25, P_LIMBLEN = 26, P_LIMBGIRTH = 27, P_NECK = 28;
        /// <summary>
        /// Up to four segments of up to two limb pairs each, hence four pair counts and eight kind
        /// fields.
        /// </summary>
        public const int MAX_SEG = 4, MAX_PAIRS = 2;
        /// <summary>
        /// Field indices inside the growth, weapons, contest, pigment pattern and build shapes;
        /// they must match the entry order in BuildLayout.
        /// </summary>
        public const int G_ADULT = 1, G_RATE = 2, G_GHSENS = 3, G_NEOTENY = 4;
        public const int W_CLAWS = 1, W_SPINES = 2, W_JAWS = 3, W_TAILCLUB = 4;
        public const int C_SIRE = 1, C_CARRIER = 2, C_ASSESS = 3, C_MATCH = 4, C_PERSIST = 5, C_STATUSPREF = 6;
        public const int PG_FEED = 13, PG_KILL = 14, PG_SCALE = 15, PG_CONTRAST = 16, PG_HUE = 17;
        public const int B_HEAD = 11, B_LIMB = 12, B_WEAPON = 13, B_WING = 14;

        // the founder's body form, as WarForm picks it
        public const int F_BIPEDAL = 0, F_QUADRUPEDAL = 1, F_AERIAL = 2, F_SERPENTINE = 3,
                         F_ARACHNOID = 4, F_GEOMETRIC = 5, F_MONOLITHIC = 6, F_AMORPHOUS = 7;
        public static readonly string[] FORM_NAMES = { "Bipedal", "Quadrupedal", "Aerial", "Serpentine", "Arachnoid", "Geometric", "Monolithic", "Amorphous" };

        /// <summary>
        /// True for the kinds that step as whole values, which are also the kinds Merge keeps from
        /// the first allele instead of averaging.
        /// </summary>
        public static bool IsDiscrete(int kind) { return kind == K_SHAPE || kind == K_TYPE || kind == K_COUNT || kind == K_BOOL; }

        /// <summary>
        /// Field factories; Ty, Ct and Bo carry the trait tree key that FounderVals reads and the
        /// Visible flag that AltHit checks.
        /// </summary>
        private static FormField Sh() { return new FormField { Name = "shape", Kind = K_SHAPE, Lo = 0, Hi = 7 }; }
        private static FormField Ty(string n, int hi, int def, string tree = null, bool vis = false)
        { return new FormField { Name = n, Kind = K_TYPE, Lo = 0, Hi = hi, Def = def, Tree = tree, Visible = vis }; }
        private static FormField Ct(string n, int lo, int hi, int def, string tree = null, bool vis = false)
        { return new FormField { Name = n, Kind = K_COUNT, Lo = lo, Hi = hi, Def = def, Tree = tree, Visible = vis }; }
        private static FormField Bo(string n, string tree, bool vis = true)
        { return new FormField { Name = n, Kind = K_BOOL, Lo = 0, Hi = 1, Def = 0, Tree = tree, Visible = vis }; }
        /// <summary>
        /// A byte field is named after its tree key, stored as 0..255 with default 128, and stands
        /// for PLo..PHi once decoded; Enc and Dec convert between the two.
        /// </summary>
        private static FormField By(string tree, double lo, double hi)
        { return new FormField { Name = tree, Kind = K_BYTE, Lo = 0, Hi = 255, Def = 128, PLo = lo, PHi = hi, Tree = tree }; }
        /// <summary>
        /// Raw fields have no tree key, so founders keep their Def unless FounderVals sets them
        /// from the form tables.
        /// </summary>
        private static FormField Rw(string n, int lo, int hi, int def)
        { return new FormField { Name = n, Kind = K_RAW, Lo = lo, Hi = hi, Def = def }; }
        /// <summary>
        /// Hue fields wrap rather than clamp in Enc and Point.
        /// </summary>
        private static FormField Hu(string n, string tree)
        { return new FormField { Name = n, Kind = K_HUE, Lo = 0, Hi = 359, Def = 0, Tree = tree }; }

        /// <summary>
        /// Builds one field array per shape in the frozen order; each array's length is the gene
        /// length that Defaults, Sanitize and LenOf use.
        /// </summary>
        static FormField[][] BuildLayout()
        {
            var L = new FormField[N_SHAPES][];
            // 29 entries: shape, segments, four pair counts, eight kinds, four lengths, four
            // girths and seven body fields.
            var p = new FormField[29];
            p[0] = Sh();
            p[P_SEG] = Ct("segments", 1, 4, 1);
            for (int i = 0; i < MAX_SEG; i++)
            {
                // The default plan is one segment with two limb pairs, arms then legs, and no
                // limbs on segments 1 to 3.
                p[P_PAIRS + i] = Ct("pairs" + i, 0, 2, i == 0 ? 2 : 0);
                for (int k = 0; k < MAX_PAIRS; k++)
                    p[P_KIND + 2 * i + k] = Ty("kind" + i + "." + k, LIMB_FIN, i == 0 && k == 0 ? LIMB_ARM : i == 0 && k == 1 ? LIMB_LEG : LIMB_NONE);
                p[P_SEGLEN + i] = Rw("segLen" + i, 0, 255, 128);
                p[P_SEGGIRTH + i] = Rw("segGirth" + i, 0, 255, 128);
            }
            p[P_COVER] = Ty("cover", COVER_CRYSTAL, COVER_FUR);
            p[P_TAIL] = Ty("tail", TAIL_PREHENSILE, TAIL_NONE, null, true);
            p[P_TAILLEN] = Rw("tailLen", 0, 255, 128);
            p[P_ELONG] = Rw("elongation", 0, 255, 64);
            p[P_LIMBLEN] = Rw("limbLen", 0, 255, 128);
            p[P_LIMBGIRTH] = Rw("limbGirth", 0, 255, 128);
            p[P_NECK] = Rw("neck", 0, 255, 128);
            L[S_PLAN] = p;
            // For the other shapes the position in each initializer is the field index, so
            // inserting an entry shifts every later index and the constants that name them.
            L[S_HEAD] = new[] {
                Sh(), Ct("eyeCount", 0, 2, 1, "eyeCount", true), By("eyeSize", 0.6, 1.6), By("eyeSpread", 0.6, 1.4),
                Ty("pupil", 2, 0, "pupil", true), By("sclera", 0.8, 1.0), Bo("lash", "lash", true), By("browTilt", -0.3, 0.4),
                Ct("teeth", 0, 2, 0, "teeth", true), Ty("earType", 4, 0, "earType", true), By("earSize", 0.5, 1.6), By("asymEar", -0.08, 0.08),
                Ty("hornType", 3, 0, "hornType", true), By("hornLen", 0.0, 1.2), By("hornCurl", -1.0, 1.0), Ct("hornBands", 0, 6, 0, "hornBands", true), By("asymHorn", -0.08, 0.08),
                Ty("crest", 2, 0, "crest", true), Bo("antenna", "antenna", true), Bo("wingStub", "wingStub", true),
                By("headFrac", 0.3, 0.8), By("cheek", 0.0, 1.0), By("asymCheek", -0.08, 0.08), Bo("blushOn", "blushOn", true),
                By("blinkRate", 2.0, 6.0), By("blinkPhase", 0.0, 1.0) };
            // markSize sits at index 9; FounderVals borrows this field's 0.4..1.6 range to encode
            // the pattern scale.
            L[S_COAT] = new[] {
                Sh(), By("furLen", 0.0, 1.2), By("furDens", 0.0, 1.1), By("furSpike", 0.0, 1.0), By("furTip", 0.0, 1.0),
                By("furDroop", -0.5, 0.6), By("mane", 0.0, 1.0), Ty("markStyle", 5, 0, "markStyle", true), Ct("markCount", 0, PG_SCALE, 3, "markCount", true),
                By("markSize", 0.4, 1.6), Bo("stitches", "stitches", true), Bo("scan", "scan", true), By("wire", 0.0, 0.6),
                Bo("bellyOn", "bellyOn", true), By("bellyShift", -128, 127), By("bellyLight", 0, 51), By("translu", 0.0, 0.7) };
            // patHue has no tree key, so the trait loop never fills it; FounderVals copies it from
            // the markHue trait.
            L[S_PIGMENT] = new[] {
                Sh(), Hu("hue", "hue"), By("sat", 0.0, 100.0), By("light", 0.0, 100.0), By("hueSpread", 0.0, 255.0),
                Bo("hueDir", "hueDir", false), By("limbShift", -128.0, 127.0), By("glow", 0.0, 1.0), Hu("hornHue", "hornHue"),
                Hu("crestHue", "crestHue"), Hu("markHue", "markHue"), Hu("irisHue", "irisHue"), Hu("irisHue2", "irisHue2"),
                Rw("patFeed", 0, 255, 91), Rw("patKill", 0, 255, 189), Rw("patScale", 0, 255, 128), Rw("patContrast", 0, 255, 0),
                Hu("patHue", null), Hu("blushHue", "blushHue") };
            L[S_BUILD] = new[] {
                Sh(), By("girth", 0.5, 1.8), By("stature", 0.6, 1.4), By("pawSize", 0.7, 1.4), By("tempo", 0.4, 1.7),
                Ty("archetype", 9, 0, "archetype", false), By("archAmt", 0.5, 1.0), By("legLen", 0.3, 1.6), By("armLen", 0.5, 1.5),
                Ty("style", 4, 4, "style", false), By("styleAmt", 0.5, 1.0), Rw("bHead", 0, 255, 67), Rw("bLimb", 0, 255, 100), Rw("bWeapon", 0, 255, 136), Rw("bWing", 0, 255, 110) };
            // Growth has no tree fields, so a founder's growth values are the defaults plus the
            // form's adult mass.
            L[S_GROWTH] = new[] {
                Sh(), Rw("adultMass", 20, 255, 100), Rw("growthRate", PG_CONTRAST, 255, 128), Rw("ghSens", 0, 255, 128), Rw("neoteny", 0, 255, 128) };
            // Only claws reads a trait; jaws, spines and tailClub are set by FounderVals per form.
            L[S_WEAPONS] = new[] {
                Sh(), Ct("claws", 0, 3, 0, "claws", true), Rw("spines", 0, 255, 0), Rw("jaws", 0, 255, 0), Rw("tailClub", 0, 255, 0) };
            L[S_CONTEST] = new[] {
                Sh(), Rw("sireGain", 0, 255, 160), Rw("carrierGain", 0, 255, 80), Rw("assessClear", 0, 255, 150),
                Rw("match", 0, 255, 30), Rw("persistence", 0, 255, 159), Rw("statusPref", 0, 255, 16) };
            return L;
        }

        /// <summary>
        /// Built once at type initialization; the methods here read these arrays and never write to
        /// them.
        /// </summary>
        public static readonly FormField[][] LAYOUT = BuildLayout();

        // per-form founder body plans, indexed by the F_ numbering
        private static readonly int[][] T_PAIRS = { new[] { 2 }, new[] { 1, 1 }, new[] { 2 }, new int[3], new[] { 2, 2 }, new[] { 2 }, new[] { 2 }, new[] { 1 } };
        /// <summary>
        /// Each T_PAIRS row's length is the founder's segment count and its entries the pairs per
        /// segment, and T_KIND lists kinds two per segment, segment after segment; quadrupedal
        /// {1,0,1,0} puts one leg pair on each of two segments, and the serpentine rows give three
        /// segments with no limbs.
        /// </summary>
        private static readonly int[][] T_KIND = { new[] { 2, 1 }, new[] { 1, 0, 1, 0 }, new[] { 3, 1 }, new int[6], new[] { 1, 1, 1, 1 }, new[] { 2, 1 }, new[] { 2, 1 }, new[] { 2, 0 } };
        /// <summary>
        /// Values in COVER_ numbering; T_TAIL below uses TAIL_ numbering.
        /// </summary>
        private static readonly int[] T_COVER = { 0, 0, 0, 0, 0, 4, 2, 1 };
        // -1: the tail comes from the traits
        private static readonly int[] T_TAIL = { -1, -1, -1, 2, 1, 0, 1, 0 };
        /// <summary>
        /// This and the next four tables are per-form values written straight into the plan's raw
        /// fields.
        /// </summary>
        private static readonly int[] T_TAILLEN = { 128, 128, 128, 200, 128, 128, 128, 128 };
        private static readonly int[] T_ELONG = { 64, 128, 64, 220, 128, 64, 64, 64 };
        private static readonly int[] T_LIMBLEN = { 128, 128, 128, 128, 150, 92, 80, 128 };
        private static readonly int[] T_LIMBGIRTH = { 128, 128, 128, 128, 88, 120, 190, 128 };
        private static readonly int[] T_NECK = { 128, 128, 128, 150, 128, 128, 128, 128 };
        // rows of { form, segment, girth }
        private static readonly int[][] T_GIRTH = { new[] { 1, 1, 136 }, new[] { 3, 1, 116 }, new[] { 3, 2, 100 }, new[] { 3, 3, 88 }, new[] { 4, 1, 150 }, new[] { 6, 0, 166 } };
        /// <summary>
        /// Adult mass per form, written into the growth shape.
        /// </summary>
        private static readonly int[] T_MASS = { 100, 110, 85, 100, 90, 100, 130, 100 };

        // =====================================================================
        //  shape-generic access. vals[0] names the shape.
        // =====================================================================
        public static int ShapeOf(int[] v) { return v == null || v.Length == 0 || v[0] < 0 || v[0] >= N_SHAPES ? -1 : v[0]; }
        /// <summary>
        /// Zero for an unknown shape, so a length compared against it fails instead of indexing
        /// LAYOUT.
        /// </summary>
        public static int LenOf(int shape) { return shape < 0 || shape >= N_SHAPES ? 0 : LAYOUT[shape].Length; }

        /// <summary>
        /// The shape must be 0 to 7 since it indexes LAYOUT directly; each call returns a fresh
        /// array with the shape in element 0.
        /// </summary>
        public static int[] Defaults(int shape)
        {
            FormField[] lay = LAYOUT[shape];
            var v = new int[lay.Length];
            v[0] = shape;
            for (int i = 1; i < lay.Length; i++) v[i] = lay[i].Def;
            return v;
        }

        // an unknown shape falls back to the plan's defaults; an out-of-range
        // field is held at its range, a missing one takes its Def
        public static int[] Sanitize(int[] v)
        {
            int shape = ShapeOf(v);
            // An unknown shape yields the plan's defaults, so the result's shape can differ from
            // the input's.
            if (shape < 0) { MindTrace.Hit(null, "Form gene with no known shape (" + (v == null || v.Length == 0 ? "empty" : v[0].ToString()) + ") -- the plan's defaults"); return Defaults(S_PLAN); }
            FormField[] lay = LAYOUT[shape];
            var r = new int[lay.Length];
            r[0] = shape;
            for (int i = 1; i < lay.Length; i++)
            {
                // A short array is padded with defaults and a long one loses its extra entries,
                // since the result is sized by the layout.
                int x = i < v.Length ? v[i] : lay[i].Def;
                // Out-of-range values are clamped to the nearer bound and traced: a head gene with
                // eyeCount 5 comes back with 2.
                if (x < lay[i].Lo || x > lay[i].Hi) { MindTrace.Hit(null, "Form " + SHAPE_NAMES[shape] + "." + lay[i].Name + " held at its range (" + x + ")"); x = x < lay[i].Lo ? lay[i].Lo : lay[i].Hi; }
                r[i] = x;
            }
            return r;
        }

        // two Form genes pair only on the same known shape and length
        public static bool SameShape(Gene a, Gene b)
        {
            // The equal-length test matters because Merge blends index by index.
            int sa = ShapeOf(a.Vals), sb = ShapeOf(b.Vals);
            return sa >= 0 && sa == sb && a.Vals.Length == b.Vals.Length;
        }

        // the two alleles blended: byte, raw and hue fields averaged, the
        // discrete fields kept from the first
        public static int[] Merge(int[] b, int[] o)
        {
            // With no first allele the second comes back as a copy, so the result never shares an
            // array with an input.
            if (b == null) return o != null ? (int[])o.Clone() : null;
            var m = (int[])b.Clone();
            int shape = ShapeOf(b);
            // Any mismatch in length or shape returns the first allele's copy unchanged.
            if (o == null || o.Length != b.Length || shape < 0 || ShapeOf(o) != shape) return m;
            FormField[] lay = LAYOUT[shape];
            for (int i = 1; i < lay.Length && i < m.Length; i++)
            {
                int kind = lay[i].Kind;
                // Shape, type, count and bool fields fall through and stay as in the first allele.
                if (kind == K_BYTE || kind == K_RAW) m[i] = GeneExpression.Avg(b[i], o[i]);
                else if (kind == K_HUE) m[i] = GeneExpression.AvgHue(b[i], o[i]);
            }
            return m;
        }

        // the field's path name, "shape.field"
        public static string FieldName(int[] v, int i)
        {
            int shape = ShapeOf(v);
            // An index outside the layout shows as "v" plus the index, e.g. "head.v30", and an
            // unknown shape gives only "v30".
            return shape >= 0 ? SHAPE_NAMES[shape] + "." + (i >= 0 && i < LAYOUT[shape].Length ? LAYOUT[shape][i].Name : "v" + i) : "v" + i;
        }

        // One point mutation: a random field of the allele steps within its
        // range.
        internal static void Point(Allele a, GeneRng rng, System.Func<long, int, int> stepAbs, MutationRecord rec)
        {
            Gene g = a.Gene;
            // Sanitize replaces the gene's array, so the allele holds an in-range array after the
            // call even when the step changes nothing.
            g.Vals = Sanitize(g.Vals);
            int[] v = g.Vals;
            FormField[] lay = LAYOUT[v[0]];
            // Adding 1 keeps field 0, the shape, from being drawn.
            int i = 1 + rng.Below(lay.Length - 1);
            int before = v[i];
            int after = before;
            FormField fd = lay[i];
            switch (fd.Kind)
            {
                // Draws among the other n values by skipping the current one: with Lo 0, Hi 4 and
                // before 2, draws 0..3 map to 0, 1, 3 and 4.
                case K_TYPE: { int n = fd.Hi - fd.Lo; if (n > 0) { int k = rng.Below(n); after = fd.Lo + (k >= before - fd.Lo ? k + 1 : k); } break; }
                // One step up or down; a step past a bound is reversed, so segments 4 stepping +1
                // becomes 3, and a one-value range stays put.
                case K_COUNT: { int d = rng.Below(2) == 0 ? -1 : 1; after = before + d; if (after < fd.Lo || after > fd.Hi) after = before - d; if (after < fd.Lo || after > fd.Hi) after = before; break; }
                case K_BOOL: after = before == 0 ? 1 : 0; break;
                case K_HUE:
                    {
                        int step = stepAbs(360, a.Degree);
                        // The double modulo keeps negative results in range: 10 with a step of -30
                        // gives -20 % 360 = -20, then 340.
                        after = ((before + step) % 360 + 360) % 360;
                        break;
                    }
                default:
                    {
                        // Byte and raw fields take a step scaled to their span, at least 1,
                        // computed in long so before plus step cannot overflow.
                        int amt = stepAbs(Math.Max(1, fd.Hi - fd.Lo), a.Degree);
                        long c = (long)before + amt;
                        // A step past a bound is reflected: raw 250 with step 10 tries 260, then
                        // 240; if both directions overshoot, the reflected value is clamped to the
                        // bound it crosses.
                        if (c < fd.Lo || c > fd.Hi) c = (long)before - amt;
                        if (c < fd.Lo || c > fd.Hi) { MindTrace.Hit(null, "Form " + FieldName(v, i) + " held at its bound"); c = c < fd.Lo ? fd.Lo : fd.Hi; }
                        after = (int)c;
                        break;
                    }
            }
            v[i] = after;
            // The record names the field as "form." plus its path, e.g. "form.head.pupil".
            rec.Field = "form." + FieldName(v, i);
            rec.Before = before;
            rec.After = after;
        }

        // One jump: a random type field of the allele takes another value;
        // a shape without one records no change
        internal static void Jump(Allele a, GeneRng rng, MutationRecord rec)
        {
            Gene g = a.Gene;
            g.Vals = Sanitize(g.Vals);
            int[] v = g.Vals;
            FormField[] lay = LAYOUT[v[0]];
            int n = 0;
            // Plan, head, coat and build have type fields; pigment, growth, weapons and contest
            // have none.
            for (int i = 1; i < lay.Length; i++) if (lay[i].Kind == K_TYPE) n++;
            // Such a jump records only the shape with "none" and leaves Before and After
            // untouched.
            if (n == 0) { rec.Field = "form." + SHAPE_NAMES[v[0]] + " none"; return; }
            int k = rng.Below(n), pick = -1;
            // Counts k down across the type fields to reach the k-th one.
            for (int i = 1; i < lay.Length; i++) if (lay[i].Kind == K_TYPE) { if (k-- == 0) { pick = i; break; } }
            FormField fd = lay[pick];
            int old = v[pick], span = fd.Hi - fd.Lo, nv = old;
            // The same skip-the-current draw as Point's type case, so a field with two or more
            // values always changes.
            if (span > 0) { int d = rng.Below(span); nv = fd.Lo + (d >= old - fd.Lo ? d + 1 : d); }
            v[pick] = nv;
            rec.Field = "form." + FieldName(v, pick);
            rec.Before = old;
            rec.After = nv;
        }

        // The one-line description of a Form gene.
        public static string Text(int[] v)
        {
            int shape = ShapeOf(v);
            if (shape < 0) return "form ?";
            var sb = new System.Text.StringBuilder(96).Append("form ").Append(SHAPE_NAMES[shape]).Append(':');
            // Stored values are used as array indices, so the array must be in range, as Sanitize
            // leaves it. The default plan prints "form plan: 1 segment(s) [arm+leg] cover fur,
            // tail none, elongation 64, limbs 128/128", and a segment with no pairs shows "-".
            if (shape == S_PLAN)
            {
                sb.Append(' ').Append(v[P_SEG]).Append(" segment(s)");
                for (int i = 0; i < v[P_SEG]; i++)
                {
                    sb.Append(i == 0 ? " [" : " | ");
                    for (int k = 0; k < v[P_PAIRS + i]; k++) sb.Append(k > 0 ? "+" : "").Append(LIMB_NAMES[v[P_KIND + 2 * i + k]]);
                    if (v[P_PAIRS + i] == 0) sb.Append("-");
                }
                sb.Append("] cover ").Append(COVER_NAMES[v[P_COVER]]).Append(", tail ").Append(TAIL_NAMES[v[P_TAIL]]).Append(", elongation ").Append(v[P_ELONG]).Append(", limbs ").Append(v[P_LIMBLEN]).Append('/').Append(v[P_LIMBGIRTH]);
            }
            else
            {
                FormField[] lay = LAYOUT[shape];
                int shown = 0;
                // Other shapes list at most their first eight fields as name and value; " ..."
                // marks a layout of more than nine entries, so growth, weapons and contest print
                // in full.
                for (int i = 1; i < lay.Length && shown < 8; i++, shown++) sb.Append(' ').Append(lay[i].Name).Append(' ').Append(v[i]);
                if (lay.Length > 9) sb.Append(" ...");
            }
            return sb.ToString();
        }

        // the founder's body form, read off two hex digits of its seed
        public static int WarForm(string seed)
        {
            // Digits 20 and 21 of the normalized hex form a byte 0..255, taken modulo 8: digits 3
            // and a give 58, and 58 % 8 = 2, Aerial. The normalized string must be at least 22
            // characters.
            string hex = Rng.NormHex(seed);
            return (Rng.HexVal(hex[20]) * 16 + Rng.HexVal(hex[21])) % FORM_NAMES.Length;
        }

        private static double Get(TraitTree t, string key)
        {
            // Booleans read as 1 or 0; anything else is cast to double, so a tree value read here
            // must be a double or a bool.
            object x = t.Get(key);
            if (x is bool) return (bool)x ? 1 : 0;
            return (double)x;
        }

        // a trait value to its stored field value, held at the field's range
        private static int Enc(FormField f, double x, string where)
        {
            if (f.Kind == K_BYTE)
            {
                // Maps PLo..PHi linearly onto 0..255 with Math.Round's default round-half-to-even:
                // eyeSize 1.1 on 0.6..1.6 gives 127.5, stored as 128.
                int b = (int)Math.Round((x - f.PLo) / (f.PHi - f.PLo) * 255.0);
                if (b < 0 || b > 255) { MindTrace.Hit(null, "Form founder " + f.Name + " " + JsNum.ToFixed(x, 4) + " outside its range (" + where + ") -- held"); b = b < 0 ? 0 : 255; }
                return b;
            }
            // hueDir is stored by sign, negative as 0 and zero or positive as 1; Dec maps these
            // back to -1 and 1.
            if (f.Name == "hueDir") return x < 0 ? 0 : 1;
            int n = (int)Math.Round(x);
            // Hues wrap instead of clamping: 370 becomes 10 and -20 becomes 340.
            if (f.Kind == K_HUE) return (n % 360 + 360) % 360;
            if (n < f.Lo || n > f.Hi) { MindTrace.Hit(null, "Form founder " + f.Name + " " + n + " outside its range (" + where + ") -- held"); n = n < f.Lo ? f.Lo : f.Hi; }
            return n;
        }

        // a stored field value back to its trait value
        public static double Dec(FormField f, int v)
        {
            // Inverse of the byte encoding up to rounding: eyeSize 128 decodes to 0.6 + 128/255,
            // about 1.102. Count, type, raw and hue values come back as stored.
            if (f.Kind == K_BYTE) return f.PLo + v / 255.0 * (f.PHi - f.PLo);
            if (f.Name == "hueDir") return v == 0 ? -1 : 1;
            return v;
        }

        // a founder's values for one shape: the traits where the field has a
        // tree, the form's body plan, pattern and weapons on top
        public static int[] FounderVals(int shape, int form, TraitTree t)
        {
            // Every field with a tree key is filled from the traits; the plan has none, so all its
            // values come from the form tables below.
            int[] v = Defaults(shape);
            FormField[] lay = LAYOUT[shape];
            for (int i = 1; i < lay.Length; i++)
                if (lay[i].Tree != null) v[i] = Enc(lay[i], Get(t, lay[i].Tree), "seed");
            if (shape == S_PLAN)
            {
                int[] pairs = T_PAIRS[form];
                // The row length sets the segment count, and segments past it get zero pairs.
                v[P_SEG] = pairs.Length;
                for (int i = 0; i < MAX_SEG; i++)
                {
                    v[P_PAIRS + i] = i < pairs.Length ? pairs[i] : 0;
                    for (int k = 0; k < MAX_PAIRS; k++)
                    {
                        int j = 2 * i + k;
                        // Kinds beyond the row's length, including all kinds of unused segments,
                        // become LIMB_NONE.
                        v[P_KIND + j] = j < T_KIND[form].Length ? T_KIND[form][j] : 0;
                    }
                }
                v[P_COVER] = T_COVER[form];
                // A T_TAIL entry of -1 takes the tail from the traits.
                v[P_TAIL] = T_TAIL[form] >= 0 ? T_TAIL[form] : t.tail;
                v[P_TAILLEN] = T_TAILLEN[form];
                v[P_ELONG] = T_ELONG[form];
                v[P_LIMBLEN] = T_LIMBLEN[form];
                v[P_LIMBGIRTH] = T_LIMBGIRTH[form];
                v[P_NECK] = T_NECK[form];
                // T_GIRTH overrides single segments, e.g. quadrupedal segment 1 becomes 136; every
                // unlisted segment keeps 128.
                foreach (int[] row in T_GIRTH)
                    if (row[0] == form) v[P_SEGGIRTH + row[1]] = row[2];
            }
            else if (shape == S_PIGMENT)
            {
                int style = t.markStyle;
                // Style 0 turns the pattern's contrast off. Style 3, styles 2 and 4, and every
                // other style each get their own feed and kill pair. Contrast is then 64 + 16 per
                // mark, capped at 255, so 3 marks give 112.
                if (style == 0) v[PG_CONTRAST] = 0;
                else
                {
                    if (style == 3) { v[PG_FEED] = 109; v[PG_KILL] = 112; }
                    else if (style == 2 || style == 4) { v[PG_FEED] = 146; v[PG_KILL] = 153; }
                    else { v[PG_FEED] = 91; v[PG_KILL] = 189; }
                    v[PG_CONTRAST] = Math.Min(255, 64 + 16 * t.markCount);
                }
                // The markSize trait is encoded through the coat's markSize range, so both genes
                // store the trait on the same scale.
                v[PG_SCALE] = Enc(LAYOUT[S_COAT][9], t.markSize, "seed");
                // The trait value is copied without wrapping to 0..359.
                v[PG_HUE] = t.markHue;
            }
            else if (shape == S_GROWTH)
            {
                // Only adult mass depends on the form; the other growth fields keep their
                // defaults.
                v[G_ADULT] = T_MASS[form];
            }
            else if (shape == S_WEAPONS)
            {
                // Jaws start at 20 per tooth; arachnoid and serpentine forms replace that value,
                // while geometric and monolithic forms keep it and add spines or a tail club.
                v[W_JAWS] = 20 * t.teeth;
                if (form == F_ARACHNOID) v[W_JAWS] = 255;
                else if (form == F_SERPENTINE) v[W_JAWS] = 128;
                else if (form == F_GEOMETRIC) v[W_SPINES] = 170;
                else if (form == F_MONOLITHIC) v[W_TAILCLUB] = 128;
            }
            return v;
        }

        // whether a visible field of the founder carries a second allele
        public static bool AltHit(string hex, int shape, int i, int form)
        {
            // Only visible fields can carry a second allele.
            if (!LAYOUT[shape][i].Visible) return false;
            // In the plan only the tail can, and only for forms that take their tail from the
            // traits: bipedal, quadrupedal and aerial.
            if (shape == S_PLAN && (i != P_TAIL || T_TAIL[form] >= 0)) return false;
            // The FNV-1a hash of seed, shape and field decides: a field passes when the hash's low
            // four bits are zero, one in sixteen hash values, and the same inputs always give the
            // same answer.
            return (Rng.Fnv1a("VB-FORM-ALT|" + hex + "|" + shape + "|" + i) & 15u) == 0u;
        }

        // the founder's eight Form genes, one per shape, at their fixed slots
        internal static void FounderBlock(FounderBlock b)
        {
            string hex = b.SeedHex;
            int form = WarForm(hex);
            TraitTree traits = TraitsFor.Compute(hex);
            // The second trait set is computed only when a field first passes AltHit, from the
            // SHA-256 hex of the seed plus "|alt".
            TraitTree alt = null;
            int slot = SLOT_FORM;
            for (int shape = 0; shape < N_SHAPES; shape++)
            {
                int[] vals = FounderVals(shape, form, traits);
                FormField[] lay = LAYOUT[shape];
                bool differs = false;
                for (int i = 1; i < lay.Length; i++)
                {
                    if (!AltHit(hex, shape, i, form)) continue;
                    if (alt == null) alt = TraitsFor.Compute(GeneticsHash.Hex(GeneticsHash.Sha256(hex + "|alt")));
                    // In the plan only the tail passes AltHit, so the alternative there is the alt
                    // traits' tail; other shapes encode the alt trait exactly as the primary one.
                    int x = shape == S_PLAN ? alt.tail : Enc(lay[i], Get(alt, lay[i].Tree), "alt");
                    if (x != vals[i])
                    {
                        differs = true;
                        // Homolog 1 takes the alternative while homolog 0 keeps the primary value,
                        // so the two copies differ at that field.
                        if (b.Homolog == 1) vals[i] = x;
                    }
                }
                // Dominance is given only when some field differs: homolog 0 maps d to 128 + d/2
                // and homolog 1 to d/4, so d = 100 gives 178 and 25.
                Func<int, int> dominance = null;
                if (differs)
                    dominance = b.Homolog == 0 ? (Func<int, int>)(d => 128 + (d >> 1)) : d => d >> 2;
                var gene = new Gene { Type = GeneType.Form, Vals = vals, Header = GeneHeader.Mk(new[] { "*" }, 0) };
                // Slots rise from SLOT_FORM in shape order, each gene going with its shape's
                // CHROM_OF entry.
                b.Add(slot++, CHROM_OF[shape], gene, false, dominance);
            }
            // Eight shapes must end exactly at FORM_LAST; any other count throws before the block
            // is used.
            if (slot - 1 != FORM_LAST) throw new InvalidOperationException("the form block's slots moved (" + (slot - 1) + ")");
        }
    }
}

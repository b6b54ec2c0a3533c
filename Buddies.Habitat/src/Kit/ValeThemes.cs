/*
 * Builds the landscape theme specs for the four vale themes and the separate lab theme, and
 * returns them by name. Each private Make method puts together one ThemeSpec from FillKind and
 * FillCat literals, using the small builder helpers and the Draw wrappers. The static dictionary
 * runs every Make method once, when the class is initialized. Get looks a name up there and falls
 * back to the abyssal spec, so all callers share one instance per name, and IsBuiltIn relies on
 * that to test by reference. LandOf and IsTheme know only the four vale names and send anything
 * else, lab included, to the natural land shape or to false.
 */
using System;
using System.Collections.Generic;
using Buddies.UI;
using UnityEngine;

namespace Buddies.Habitat.Kit
{
    /// <summary>
    /// "Vale" landscape themes: abyssal, crystal, volcanic and digital, each
    /// with its own land shape, prop categories, ground cover, sky looks and
    /// field/grass/river/atmosphere settings. The cool, neutral sci-fi "Lab"
    /// palette is kept as a separate named theme alongside them. Unknown
    /// names resolve to the abyssal theme.
    /// </summary>
    public static class ValeThemes
    {
        /// <summary>
        /// Theme names are matched case-sensitively everywhere in this class. IsTheme uses ==,
        /// LandOf uses a string switch, and the dictionary uses StringComparer.Ordinal, so a name
        /// with a capital letter, such as "Abyssal", matches none of them.
        /// </summary>
        public const string Abyssal = "abyssal";
        public const string Crystal = "crystal";
        public const string Volcanic = "volcanic";
        public const string Digital = "digital";
        /// <summary>
        /// Holds only the four vale names, in the same order as the Make methods below. Lab is left
        /// out, as it is in IsTheme.
        /// </summary>
        public static readonly string[] Names = { Abyssal, Crystal, Volcanic, Digital };
        /// <summary>
        /// Names the same theme that Get returns for a null or unrecognised name. Get indexes the
        /// Abyssal key directly and does not read this constant, so editing Fallback alone leaves
        /// Get's fallback unchanged.
        /// </summary>
        public const string Fallback = Abyssal;
        /// <summary>
        /// Lab has its own entry in the dictionary, so Get("lab") returns the lab spec. It is still
        /// outside Names and IsTheme, and LandOf gives it the natural land shape.
        /// </summary>
        public const string Lab = "lab";

        public static bool IsTheme(string t)
        {
            // Plain equality, so null gives false without throwing, and Lab or any other string
            // also gives false.
            return t == Abyssal || t == Crystal || t == Volcanic || t == Digital;
        }

        /// <summary>
        /// Picks the LandSpec factory that matches a vale name. A C# switch on a null string falls
        /// to default, so null, Lab and any unknown name all get LandSpec.Natural(). Get differs
        /// here: for those names it falls back to the abyssal theme, so LandOf("lab") and
        /// Get("lab") do not follow the same fallback rule.
        /// </summary>
        public static LandSpec LandOf(string theme)
        {
            switch (theme)
            {
                case Abyssal: return LandSpec.Abyssal();
                case Crystal: return LandSpec.Crystal();
                case Volcanic: return LandSpec.Volcanic();
                case Digital: return LandSpec.Digital();
                default: return LandSpec.Natural();
            }
        }

        /// <summary>
        /// Kind names kept in ordinal alphabetical order. Several of them, such as datanode,
        /// cybertree, wireshroom and tower, also appear as K values in the theme lists below.
        /// </summary>
        public static readonly string[] CoolGlowKinds =
        {
            "arch", "beacon", "bigcrystal", "crystalcluster", "crystaltree",
            "cybertree", "datanode", "datatree", "fern", "footpath", "monolith",
            "pillar", "platform", "reed", "runestone", "stream", "totem",
            "tower", "wireshroom",
        };

        /// <summary>
        /// Filled once during static initialization by running each Make method, so every Get for
        /// the same key returns the same ThemeSpec object. A change made to that object through one
        /// caller is seen by every later caller. The collection initializer calls Add, so adding a
        /// duplicate key would throw while the type is being initialized.
        /// </summary>
        private static readonly Dictionary<string, ThemeSpec> _specs =
            new Dictionary<string, ThemeSpec>(StringComparer.Ordinal)
            {
                { Lab, MakeLab() },
                { Abyssal, MakeAbyssal() },
                { Crystal, MakeCrystal() },
                { Volcanic, MakeVolcanic() },
                { Digital, MakeDigital() },
            };

        /// <summary>
        /// Returns the stored spec for an exact ordinal match, including Lab. A null name skips the
        /// lookup, because Dictionary.TryGetValue throws on a null key. Any miss, such as "Crystal"
        /// with a capital C, returns the abyssal spec, so callers never receive null from this
        /// method.
        /// </summary>
        public static ThemeSpec Get(string theme)
        {
            ThemeSpec s;
            if (theme != null && _specs.TryGetValue(theme, out s))
                return s;
            // Indexing cannot throw here, because the static initializer always adds the Abyssal
            // key.
            return _specs[Abyssal];
        }

        /// <summary>True when the spec is one of the built-in theme instances
        /// held here (compared by identity).</summary>
        public static bool IsBuiltIn(ThemeSpec spec)
        {
            if (spec == null) return false;
            // Scans all five stored specs and compares by reference. A ThemeSpec whose fields
            // equal a built-in one but which is a different object, for example one a caller
            // constructed, still returns false.
            foreach (var kv in _specs)
                if (ReferenceEquals(kv.Value, spec)) return true;
            return false;
        }

        // --- tiny literal builders ---------------------------------------
        private static FillKind Kd(string k, double upto, double footR,
            Draw s, Draw h, Draw w, Draw tx, Draw tz,
            Draw hue, Draw sat, Draw br)
        {
            // Copies each argument into the field of the same role, in parameter order: k, upto
            // and footR, then the draws S, H, W, Tx, Tz, Hue, Sat and Br. Most callers pass the
            // last three by name to mark them as the colour draws. In every list in this file the
            // Upto values rise from entry to entry, and the last entry is 2.0.
            return new FillKind
            { K = k, Upto = upto, FootR = footR, S = s, H = h, W = w, Tx = tx, Tz = tz, Hue = hue, Sat = sat, Br = br };
        }
        /// <summary>
        /// Calls f.Clone() and sets a new K and Upto on the copy only. For example, With(pineTop,
        /// "pine2", 0.28) keeps pineTop's footR and all its draws, but gets its own kind name and
        /// its own place in the list. Nothing here assigns to f.
        /// </summary>
        private static FillKind With(FillKind f, string k, double upto)
        { var c = f.Clone(); c.K = k; c.Upto = upto; return c; }
        /// <summary>
        /// Works like With but keeps the kind name. It is used where one base kind needs a
        /// different Upto in another list, for example At(succulentCover, 0.30) in the crystal
        /// glade or At(mossFar, 0.80) in the volcanic ashfield.
        /// </summary>
        private static FillKind At(FillKind f, double upto) { var c = f.Clone(); c.Upto = upto; return c; }
        /// <summary>
        /// Builds a category whose tag strings are all passed explicitly, and any of them may be
        /// null. Many categories pass null for TX, THue or TSat. Cat never sets Centres, Spread,
        /// Coherence, Bank, Front or Once, so those keep whatever defaults FillCat gives them.
        /// </summary>
        private static FillCat Cat(string name, string pos, string ktag, string ts, string th, string tw,
            string tx, string tz, string thue, string tsat, string tr, string tv, int bas, params FillKind[] kinds)
        {
            return new FillCat
            { Name = name, Pos = pos, KTag = ktag, TS = ts, TH = th, TW = tw, TX = tx, TZ = tz,
              THue = thue, TSat = tsat, TR = tr, TV = tv, Base = bas, Kinds = kinds };
        }
        /// <summary>
        /// Builds a cover patch and derives all ten tag strings from the single prefix p. For
        /// example, Patch("reedbeds", ":AR", ...) gives KTag ":ARk", TS ":ARs", TH ":ARh", TW
        /// ":ARw", TX ":ARx", TZ ":ARz", THue ":ARu" and TSat ":ARa", with both TR and TV equal to
        /// ":AR". Unlike Cat it never leaves a tag null, and it also sets the centre count, spread
        /// and coherence.
        /// </summary>
        private static FillCat Patch(string name, string p, int bas, int centres, double spread,
            double coherence, params FillKind[] kinds)
        {
            return new FillCat
            { Name = name, Pos = p, KTag = p + "k", TS = p + "s", TH = p + "h", TW = p + "w",
              TX = p + "x", TZ = p + "z", THue = p + "u", TSat = p + "a", TR = p, TV = p,
              Base = bas, Centres = centres, Spread = spread, Coherence = coherence, Kinds = kinds };
        }
        /// <summary>
        /// Sets Bank on the category it is given and returns that same object, so it can wrap a Cat
        /// call inline. Only abyssal's banks category uses it.
        /// </summary>
        private static FillCat Bank(FillCat c) { c.Bank = true; return c; }
        /// <summary>
        /// Sets Front and Once on the same object and returns it. It is called only for crystal's
        /// jewels patch, which passes true for once.
        /// </summary>
        private static FillCat Front(FillCat c, bool once) { c.Front = true; c.Once = once; return c; }
        /// <summary>
        /// L, C and Cn forward to Draw.Lin, Draw.Const and Draw.Cen. N0 and JV are properties that
        /// read Draw.None and Draw.Jv again on every access.
        /// </summary>
        private static Draw L(double a, double b) { return Draw.Lin(a, b); }
        private static Draw C(double a) { return Draw.Const(a); }
        private static Draw Cn(double a) { return Draw.Cen(a); }
        private static Draw N0 { get { return Draw.None; } }
        private static Draw JV { get { return Draw.Jv; } }

        // --- Lab ---------------------------------------------------------
        private static ThemeSpec MakeLab()
        {
            // pineTop and cyberTop share the same S, H, W, Tx and Tz draws. pineTop leaves Hue and
            // Sat at N0, while cyberTop sets them, so the six tree entries made from these two
            // differ only in K, Upto and colour draws.
            var pineTop = Kd("pine", 0.18, 1.25, L(1.5, 2.7), L(0.7, 1.2), L(0.62, 0.85), Cn(0.16), Cn(0.16), N0, N0, JV);
            // The datatree copy at 0.78 and the crystaltree copy at 0.90 inherit cyberTop's hue,
            // sat and JV brightness.
            var cyberTop = Kd("cybertree", 0.64, 1.25, L(1.5, 2.7), L(0.7, 1.2), L(0.62, 0.85), Cn(0.16), Cn(0.16),
                hue: L(0.45, 0.5), sat: L(0.2, 0.35), br: JV);
            // Ends the trees list at Upto 2.0 and differs from the trees only in its S draw.
            var bushNear = Kd("bush", 2.0, 1.25, L(1.0, 1.1), L(0.7, 1.2), L(0.62, 0.85), Cn(0.16), Cn(0.16), N0, N0, JV);
            // Leads the rocks list at 0.28, with rock and pebbles copies after it. The bigcrystal
            // entry repeats these size and offset draws and adds its own hue and a constant sat.
            var rockBig = Kd("rock2", 0.28, 0.78, L(0.6, 2.3), L(0.6, 1.0), L(0.7, 0.9), Cn(0.34), Cn(0.34), N0, N0, JV);
            // Leads the plants list. Like every base fern, reed, succulent and wireshroom kind in
            // this file, it has N0 for Tx and a Cn draw for Tz.
            var fern = Kd("fern", 0.32, 0.5, L(0.7, 1.6), L(0.72, 0.85), L(0.72, 0.8), N0, Cn(0.2), N0, N0, JV);

            // The lab spec sets only Name, D = 1.0, a count range of 0 to 4000 and eight Cats,
            // with larger Base values than any vale theme. Everything else is left at ThemeSpec's
            // defaults: target and cover ranges, Signature, Cover, Shapes, Grounds, Pad, the three
            // looks, and the field, grass, circuit, river and atmosphere settings. Its tags such
            // as ":T", ":RK" and ":F" are the same strings the vale themes use for the matching
            // roles.
            return new ThemeSpec
            {
                Name = Lab,
                D = 1.0,
                CountMin = 0, CountMax = 4000,
                Cats = new[]
                {
                    Cat("trees", ":T", ":tk", ":ts", ":th", ":tw", ":tx", ":tz", ":thu", ":tsa", ":t", ":t", 320,
                        pineTop,
                        With(pineTop, "pine2", 0.28),
                        With(pineTop, "tree", 0.50),
                        cyberTop,
                        With(cyberTop, "datatree", 0.78),
                        With(cyberTop, "crystaltree", 0.90),
                        bushNear),
                    Cat("rocks", ":RK", ":rkk", ":rks", ":rkh", ":rkw", ":rkx", ":rkz", ":rch", null, ":rk", ":rk", 150,
                        rockBig,
                        With(rockBig, "rock", 0.62),
                        With(rockBig, "pebbles", 0.86),
                        Kd("bigcrystal", 2.0, 0.78, L(0.6, 2.3), L(0.6, 1.0), L(0.7, 0.9), Cn(0.34), Cn(0.34),
                            hue: L(0.5, 0.45), sat: C(0.30), br: JV)),
                    Cat("plants", ":F", ":fkk", ":fs", ":fh", ":fw", null, ":fz", null, null, ":f", ":f", 300,
                        fern,
                        With(fern, "reed", 0.54),
                        With(fern, "succulent", 0.70),
                        With(fern, "shroom", 0.86),
                        With(fern, "wireshroom", 2.0)),
                    Cat("flowers", ":BL", null, ":bls", ":blh", null, null, null, ":blc", ":bsa", ":bl", ":bl", 90,
                        Kd("flower", 2.0, 0.48, L(0.6, 1.0), L(0.85, 0.5), N0, N0, N0,
                            hue: L(0.0, 1.0), sat: L(0.25, 0.35), br: JV)),
                    Cat("crystals", ":XC", null, ":ccs", ":cch", null, null, null, ":cchu", ":ccsa", ":cc", ":cc", 52,
                        Kd("crystalcluster", 2.0, 0.70, L(0.8, 1.5), L(0.8, 0.6), N0, N0, N0,
                            hue: L(0.5, 0.45), sat: L(0.30, 0.25), br: JV)),
                    Cat("moss", ":MO", null, ":mos", null, ":mow", null, null, null, null, ":mo", ":mo", 150,
                        Kd("mosspatch", 2.0, 0.62, L(1.0, 1.7), N0, L(0.8, 0.7), N0, N0, N0, N0, JV)),
                    Cat("nodes", ":ND", null, ":nds", null, null, null, null, null, null, ":nd", ":nd", 48,
                        Kd("datanode", 2.0, 0.58, L(0.8, 1.0), N0, N0, N0, N0, C(0.5), C(0.2), JV)),
                    Cat("beacons", ":BE", null, ":bes", null, null, null, null, null, null, ":be", ":be", 12,
                        Kd("beacon", 2.0, 1.30, L(1.5, 1.3), N0, N0, N0, N0, N0, N0, N0)),
                },
            };
        }

        // --- Abyssal -----------------------------------------------------
        private static ThemeSpec MakeAbyssal()
        {
            // Leads the kelp list at 0.30. Its pine2, tree and cybertree copies keep its Hue, Sat
            // and Br draws. The crystaltree and bush entries that follow are built fresh, each
            // with its own colour draws.
            var willow = Kd("willow", 0.30, 1.25, L(1.3, 2.1), L(0.8, 1.1), L(0.62, 0.8), Cn(0.24), Cn(0.24),
                hue: L(0.48, 0.08), sat: L(0.08, 0.12), br: L(0.28, 0.17));
            // Used only in the banks category, which Bank marks. reedCover below has the same kind
            // and the same draws apart from three things: Upto is 0.50, S ends at 1.3 instead of
            // 1.4, and br starts at 0.80 instead of 0.85.
            var reedBank = Kd("reed", 0.62, 0.5, L(0.8, 1.4), L(0.8, 0.8), L(0.72, 0.6), N0, Cn(0.25),
                hue: L(0.47, 0.10), sat: L(0.3, 0.35), br: L(0.85, 0.4));
            // Leads the plants list at 0.28. Its copies follow at 0.48, 0.70, 0.88 and 2.0, so
            // here reed comes last.
            var fern = Kd("fern", 0.28, 0.5, L(0.7, 1.5), L(0.72, 0.85), L(0.72, 0.8), N0, Cn(0.2),
                hue: L(0.48, 0.14), sat: L(0.3, 0.3), br: L(0.75, 0.4));
            // Leads the rocks list. The separate bigcrystal entry at 2.0 shares its size draws but
            // uses a constant sat and its own hue and br.
            var rockBig = Kd("rock2", 0.30, 0.78, L(0.6, 2.0), L(0.6, 0.9), L(0.7, 0.9), Cn(0.34), Cn(0.34),
                hue: L(0.56, 0.08), sat: L(0.12, 0.15), br: L(0.45, 0.30));
            // Leads the reedbeds patch, followed by fern at 0.80 and wireshroom at 2.0.
            var reedCover = Kd("reed", 0.50, 0.5, L(0.8, 1.3), L(0.8, 0.8), L(0.72, 0.6), N0, Cn(0.25),
                hue: L(0.47, 0.10), sat: L(0.3, 0.35), br: L(0.80, 0.40));
            // Like every mosspatch kind here, it has N0 for H, Tx and Tz. It matches the seamoss
            // category's draws except that S ends at 1.4 and W at 0.6.
            var mossCover = Kd("mosspatch", 0.30, 0.62, L(1.0, 1.4), N0, L(0.8, 0.6), N0, N0,
                hue: L(0.46, 0.10), sat: L(0.20, 0.15), br: L(0.40, 0.20));
            // Second in the seafloor patch at 0.48, with its shroom copy at 0.64. Flower, pebbles
            // and grasswedge are built fresh after it.
            var succulentCover = Kd("succulent", 0.48, 0.5, L(0.7, 1.2), L(0.72, 0.6), L(0.72, 0.6), N0, Cn(0.20),
                hue: L(0.48, 0.14), sat: L(0.30, 0.30), br: L(0.70, 0.35));

            // Every Signature name is a K in this theme's Cats: reed and fern in banks and plants,
            // and shroom and wireshroom in plants. CircuitOn is false here, while the other three
            // vale themes turn it on. StarCount falls from Night to Golden to Day (320, 180, 120),
            // and Night, Golden and Day all share the Rim string of Night and Golden. Shapes has
            // four entries with oval listed twice.
            return new ThemeSpec
            {
                Name = Abyssal,
                D = 0.5,
                CountMin = 400, CountMax = 820,
                TargetMin = 230, TargetMax = 300,
                CoverDensMin = 0.10, CoverDensMax = 0.13,
                Signature = new[] { "reed", "fern", "wireshroom", "shroom" },
                SignatureMin = 0.25,
                Cats = new[]
                {
                    Cat("kelp", ":T", ":tk", ":ts", ":th", ":tw", ":tx", ":tz", ":thu", ":tsa", ":t", ":t", 100,
                        willow,
                        With(willow, "pine2", 0.42),
                        With(willow, "tree", 0.54),
                        With(willow, "cybertree", 0.70),
                        Kd("crystaltree", 0.80, 1.25, L(1.3, 2.1), L(0.8, 1.1), L(0.62, 0.8), Cn(0.24), Cn(0.24),
                            hue: L(0.46, 0.14), sat: L(0.25, 0.20), br: L(0.60, 0.30)),
                        Kd("bush", 2.0, 1.00, L(0.9, 1.0), L(0.8, 1.1), L(0.62, 0.8), Cn(0.24), Cn(0.24),
                            hue: L(0.48, 0.08), sat: L(0.08, 0.12), br: L(0.30, 0.17))),
                    Bank(Cat("banks", ":AB", ":abk", ":abs", ":abh", ":abw", null, ":abz", ":abu", ":aba", ":ab", ":ab", 120,
                        reedBank,
                        With(reedBank, "fern", 0.82),
                        With(reedBank, "wireshroom", 2.0))),
                    Cat("plants", ":F", ":fkk", ":fs", ":fh", ":fw", null, ":fz", ":fhu", ":fsa", ":f", ":f", 150,
                        fern,
                        With(fern, "succulent", 0.48),
                        With(fern, "shroom", 0.70),
                        With(fern, "wireshroom", 0.88),
                        With(fern, "reed", 2.0)),
                    Cat("rocks", ":RK", ":rkk", ":rks", ":rkh", ":rkw", ":rkx", ":rkz", ":rch", ":rsa", ":rk", ":rk", 60,
                        rockBig,
                        With(rockBig, "rock", 0.62),
                        With(rockBig, "pebbles", 0.90),
                        Kd("bigcrystal", 2.0, 0.78, L(0.6, 2.0), L(0.6, 0.9), L(0.7, 0.9), Cn(0.34), Cn(0.34),
                            hue: L(0.46, 0.10), sat: C(0.55), br: L(1.0, 0.30))),
                    Cat("coral", ":XC", null, ":ccs", ":cch", null, null, null, ":cchu", ":ccsa", ":cc", ":cc", 40,
                        Kd("crystalcluster", 2.0, 0.70, L(0.8, 1.3), L(0.8, 0.6), N0, N0, N0,
                            hue: L(0.42, 0.18), sat: L(0.35, 0.30), br: L(0.90, 0.40))),
                    Cat("lotus", ":BL", null, ":bls", ":blh", null, null, null, ":blc", ":bsa", ":bl", ":bl", 34,
                        Kd("flower", 2.0, 0.48, L(0.6, 1.0), L(0.85, 0.5), N0, N0, N0,
                            hue: L(0.44, 0.24), sat: L(0.35, 0.30), br: JV)),
                    Cat("seamoss", ":MO", null, ":mos", null, ":mow", null, null, ":mou", ":mosa", ":mo", ":mo", 70,
                        Kd("mosspatch", 2.0, 0.62, L(1.0, 1.7), N0, L(0.8, 0.7), N0, N0,
                            hue: L(0.46, 0.10), sat: L(0.20, 0.15), br: L(0.40, 0.20))),
                    Cat("lures", ":LN", null, ":lns", ":lnh", null, null, null, null, null, ":ln", ":ln", 10,
                        Kd("lantern", 2.0, 0.90, L(1.1, 0.9), L(0.9, 0.4), N0, N0, N0, hue: N0, sat: N0, br: JV)),
                    Cat("buoys", ":BE", null, ":bes", null, null, null, null, null, null, ":be", ":be", 6,
                        Kd("beacon", 2.0, 1.30, L(1.5, 1.3), N0, N0, N0, N0, N0, N0, N0)),
                },
                Cover = new[]
                {
                    Patch("reedbeds", ":AR", 60, 12, 7.5, 0.7, reedCover,
                        With(reedCover, "fern", 0.80),
                        With(reedCover, "wireshroom", 2.0)),
                    Patch("seafloor", ":AF", 70, 16, 9.0, 0.6,
                        mossCover,
                        succulentCover,
                        With(succulentCover, "shroom", 0.64),
                        Kd("flower", 0.76, 0.48, L(0.6, 0.9), L(0.85, 0.4), N0, N0, N0,
                            hue: L(0.44, 0.24), sat: L(0.35, 0.30), br: JV),
                        Kd("pebbles", 0.88, 0.78, L(0.6, 1.4), L(0.6, 0.6), L(0.7, 0.6), N0, N0,
                            hue: L(0.56, 0.08), sat: L(0.12, 0.15), br: L(0.40, 0.25)),
                        Kd("grasswedge", 2.0, 0.40, L(0.9, 1.1), L(0.8, 0.8), L(0.7, 0.6), N0, Cn(0.3),
                            hue: L(0.47, 0.08), sat: L(0.30, 0.30), br: L(0.60, 0.35))),
                },
                Shapes = new[] { "oval", "round", "rect", "oval" },
                Grounds = new[] { "#0c1a26", "#0a2030", "#0e2432" },
                Pad = "#060e16",
                Pattern = "aurora",
                NebHueA = 188, NebHueB = 168, NebHueC = 212,
                Night = new ThemeLook
                {
                    Top = "#010512", Mid = "#041a2e", Horiz = "#07384a", Dome = 0.85,
                    NebCount = 9, NebDensity = 0.55, NebSoft = 0.7,
                    StarCount = 320, StarBright = 0.45, StarSize = 0.7,
                    Key = "#6fb8e8", KeyI = 0.75, Amb = "#0c2638", AmbI = 0.55,
                    Rim = "#53e6ff", RimI = 0.9, Glow = 1.2,
                },
                Golden = new ThemeLook
                {
                    Top = "#04122a", Mid = "#0d3a52", Horiz = "#1f6f78", Dome = 0.95,
                    NebCount = 8, NebDensity = 0.45, NebSoft = 0.6,
                    StarCount = 180, StarBright = 0.25, StarSize = 0.8,
                    Key = "#8fd0e0", KeyI = 1.0, Amb = "#173a48", AmbI = 0.65,
                    Rim = "#53e6ff", RimI = 0.7, Glow = 0.95,
                },
                Day = new ThemeLook
                {
                    Top = "#06243c", Mid = "#145a70", Horiz = "#3a9aa0", Dome = 1.0,
                    NebCount = 7, NebDensity = 0.30, NebSoft = 0.55,
                    StarCount = 120, StarBright = 0.12, StarSize = 0.8,
                    Key = "#bfe8f0", KeyI = 1.25, Amb = "#2a5868", AmbI = 0.75,
                    Rim = "#7fe8ff", RimI = 0.5, Glow = 0.75,
                },
                FieldStyle = "energy",
                FieldColor = "#53e6ff",
                FieldHeight = 5.0,
                FieldOpacity = 0.07,
                FieldPulse = 0.35,
                FieldGrid = 0.18,
                FieldCornerR = 0.2,
                GrassCoverage = 0.4,
                GrassColor = "#2e9488",
                GrassBladeH = 1.2,
                GrassBladeW = 1.1,
                GrassVariance = 1.2,
                GrassDens = 0.3,
                CircuitOn = false,
                CircuitColor = "#53e6ff",
                CircuitDensity = 0.6,
                CircuitSpeed = 0.6,
                RiverOn = true,
                RiverColor = "#53e6ff",
                RiverW0 = 2.4,
                RiverWR = 0.6,
                RiverSpeed = 0.5,
                AtmosStars = 1.3,
                AtmosPlanets = 1.0,
                AtmosCodeRain = 0.0,
                City = false,
                DfDensity = 1.0,
                DfClustering = 0.50,
                DfBrightness = 0.90,
                DfSize = 1.0,
                DfNebCount = 3,
                DfHueA = 195, DfHueB = 175, DfHueC = 220,
                DfBright = 0.9,
                Wind = 0.2,
            };
        }

        // --- Crystal -----------------------------------------------------
        private static ThemeSpec MakeCrystal()
        {
            // crystalTree and cyberTree share the same size and offset draws, and differ in kind,
            // Upto and colour draws. Only cyberTree gets datatree and pine2 copies, so those two
            // carry cyberTree's colours, not crystalTree's.
            var crystalTree = Kd("crystaltree", 0.62, 1.25, L(1.5, 2.4), L(0.75, 1.1), L(0.62, 0.8), Cn(0.14), Cn(0.14),
                hue: L(0.50, 0.42), sat: L(0.35, 0.30), br: L(0.95, 0.35));
            var cyberTree = Kd("cybertree", 0.72, 1.25, L(1.5, 2.4), L(0.75, 1.1), L(0.62, 0.8), Cn(0.14), Cn(0.14),
                hue: L(0.70, 0.10), sat: L(0.25, 0.20), br: L(0.55, 0.25));
            // Leads spires at 0.62, with its spire copy at 0.86. The monolith at 2.0 repeats these
            // size draws but has its own hue, a constant sat and its own br.
            var crystalSpire = Kd("bigcrystal", 0.62, 1.0, L(1.0, 1.9), L(0.8, 0.9), L(0.7, 0.6), Cn(0.3), Cn(0.3),
                hue: L(0.50, 0.42), sat: L(0.40, 0.25), br: L(1.00, 0.35));
            // Leads shards at 0.50, followed by rock at 0.68 and pebbles at 2.0, all sharing these
            // draws.
            var rockShard = Kd("rock2", 0.50, 0.78, L(0.6, 2.0), L(0.6, 1.0), L(0.7, 0.9), Cn(0.34), Cn(0.34),
                hue: L(0.64, 0.06), sat: L(0.04, 0.08), br: L(1.2, 0.40));
            // Leads the plants list at 0.30. Its flower, fern and wireshroom copies follow at
            // 0.52, 0.72 and 2.0.
            var succulentTop = Kd("succulent", 0.30, 0.5, L(0.7, 1.4), L(0.72, 0.8), L(0.72, 0.7), N0, Cn(0.2),
                hue: L(0.70, 0.20), sat: L(0.30, 0.30), br: L(0.80, 0.35));
            // Shares succulentTop's colour draws but has a different Upto and different S, H and W
            // draws. Every use in the glade resets Upto through At or With, so its own 0.22 never
            // sets its place there.
            var succulentCover = Kd("succulent", 0.22, 0.5, L(0.7, 1.2), L(0.72, 0.7), L(0.72, 0.6), N0, Cn(0.2),
                hue: L(0.70, 0.20), sat: L(0.30, 0.30), br: L(0.80, 0.35));

            // Crystal is the only theme whose Cover has a Front patch. That patch is jewels: 4
            // centres, spread 2.6, coherence 1.0 and a single crystalcluster kind at 2.0, marked
            // Once. Glade holds eight kinds, from a crystalcluster at 0.12 up to grasswedge at
            // 2.0. All three Signature kinds appear in the grove, spires and clusters categories.
            // Wind is 0.0, as in Digital.
            return new ThemeSpec
            {
                Name = Crystal,
                D = 0.5,
                CountMin = 320, CountMax = 640,
                TargetMin = 210, TargetMax = 280,
                CoverDensMin = 0.06, CoverDensMax = 0.08,
                Signature = new[] { "crystaltree", "bigcrystal", "crystalcluster" },
                SignatureMin = 0.20,
                Cats = new[]
                {
                    Cat("grove", ":T", ":tk", ":ts", ":th", ":tw", ":tx", ":tz", ":thu", ":tsa", ":t", ":t", 120,
                        crystalTree,
                        cyberTree,
                        With(cyberTree, "datatree", 0.78),
                        With(cyberTree, "pine2", 0.88),
                        Kd("bush", 2.0, 1.00, L(1.0, 1.0), L(0.75, 1.1), L(0.62, 0.8), Cn(0.14), Cn(0.14),
                            hue: L(0.70, 0.10), sat: L(0.25, 0.20), br: L(0.55, 0.25))),
                    Cat("spires", ":XB", ":xbk", ":xbs", ":xbh", ":xbw", ":xbx", ":xbz", ":xbu", ":xba", ":xb", ":xb", 60,
                        crystalSpire,
                        With(crystalSpire, "spire", 0.86),
                        Kd("monolith", 2.0, 1.00, L(1.0, 1.9), L(0.8, 0.9), L(0.7, 0.6), Cn(0.3), Cn(0.3),
                            hue: L(0.72, 0.06), sat: C(0.30), br: L(0.50, 0.20))),
                    Cat("clusters", ":XC", null, ":ccs", ":cch", null, null, null, ":cchu", ":ccsa", ":cc", ":cc", 80,
                        Kd("crystalcluster", 2.0, 0.70, L(0.8, 1.5), L(0.8, 0.6), N0, N0, N0,
                            hue: L(0.50, 0.45), sat: L(0.35, 0.30), br: L(1.00, 0.35))),
                    Cat("shards", ":RK", ":rkk", ":rks", ":rkh", ":rkw", ":rkx", ":rkz", ":rch", ":rsa", ":rk", ":rk", 40,
                        rockShard,
                        With(rockShard, "rock", 0.68),
                        With(rockShard, "pebbles", 2.0)),
                    Cat("plants", ":F", ":fkk", ":fs", ":fh", ":fw", null, ":fz", ":fhu", ":fsa", ":f", ":f", 50,
                        succulentTop,
                        With(succulentTop, "flower", 0.52),
                        With(succulentTop, "fern", 0.72),
                        With(succulentTop, "wireshroom", 2.0)),
                    Cat("moss", ":MO", null, ":mos", null, ":mow", null, null, ":mou", ":mosa", ":mo", ":mo", 28,
                        Kd("mosspatch", 2.0, 0.62, L(1.0, 1.7), N0, L(0.8, 0.7), N0, N0,
                            hue: L(0.72, 0.10), sat: L(0.30, 0.20), br: L(0.55, 0.30))),
                    Cat("nodes", ":ND", null, ":nds", null, null, null, null, null, null, ":nd", ":nd", 14,
                        Kd("datanode", 2.0, 0.58, L(0.8, 1.0), N0, N0, N0, N0, C(0.52), C(0.30), JV)),
                },
                Cover = new[]
                {
                    Front(Patch("jewels", ":XJ", 32, 4, 2.6, 1.0,
                        Kd("crystalcluster", 2.0, 0.70, L(1.1, 0.8), L(0.9, 0.4), N0, N0, N0,
                            hue: L(0.50, 0.42), sat: L(0.40, 0.25), br: L(1.05, 0.35))), true),
                    Patch("glade", ":XG", 55, 16, 9.0, 0.65,
                        Kd("crystalcluster", 0.12, 0.70, L(0.6, 0.6), L(0.8, 0.5), N0, N0, N0,
                            hue: L(0.50, 0.42), sat: L(0.35, 0.30), br: L(0.95, 0.35)),
                        At(succulentCover, 0.30),
                        With(succulentCover, "flower", 0.46),
                        With(succulentCover, "fern", 0.55),
                        With(succulentCover, "wireshroom", 0.66),
                        Kd("mosspatch", 0.84, 0.62, L(1.0, 1.4), N0, L(0.8, 0.6), N0, N0,
                            hue: L(0.72, 0.10), sat: L(0.30, 0.20), br: L(0.50, 0.25)),
                        Kd("pebbles", 0.93, 0.78, L(0.6, 1.4), L(0.6, 0.6), L(0.7, 0.6), N0, N0,
                            hue: L(0.64, 0.06), sat: L(0.04, 0.08), br: L(1.0, 0.40)),
                        Kd("grasswedge", 2.0, 0.40, L(0.9, 1.0), L(0.8, 0.7), L(0.7, 0.6), N0, Cn(0.3),
                            hue: L(0.72, 0.10), sat: L(0.30, 0.30), br: L(0.70, 0.30))),
                },
                Shapes = new[] { "hex", "rect", "oval", "hex" },
                Grounds = new[] { "#150f2a", "#1a1238", "#120c24" },
                Pad = "#0a0716",
                Pattern = "banded",
                NebHueA = 272, NebHueB = 190, NebHueC = 318,
                Night = new ThemeLook
                {
                    Top = "#04020c", Mid = "#120a2c", Horiz = "#28185a", Dome = 0.90,
                    NebCount = 10, NebDensity = 0.6, NebSoft = 0.5,
                    StarCount = 360, StarBright = 0.55, StarSize = 0.8,
                    Key = "#b8a8ff", KeyI = 0.85, Amb = "#1c1438", AmbI = 0.6,
                    Rim = "#53e6ff", RimI = 1.0, Glow = 1.15,
                },
                Golden = new ThemeLook
                {
                    Top = "#140a30", Mid = "#4a2a78", Horiz = "#a060b0", Dome = 0.95,
                    NebCount = 9, NebDensity = 0.5, NebSoft = 0.5,
                    StarCount = 220, StarBright = 0.30, StarSize = 0.9,
                    Key = "#ffb8e8", KeyI = 1.3, Amb = "#3a2450", AmbI = 0.70,
                    Rim = "#b48cff", RimI = 0.8, Glow = 0.85,
                },
                Day = new ThemeLook
                {
                    Top = "#22184a", Mid = "#5a4a9a", Horiz = "#b8a8e8", Dome = 1.0,
                    NebCount = 8, NebDensity = 0.35, NebSoft = 0.5,
                    StarCount = 140, StarBright = 0.15, StarSize = 1.0,
                    Key = "#e8e0ff", KeyI = 1.5, Amb = "#5a4a80", AmbI = 0.8,
                    Rim = "#7fe8ff", RimI = 0.6, Glow = 0.6,
                },
                FieldStyle = "glass",
                FieldColor = "#b48cff",
                FieldHeight = 8.0,
                FieldOpacity = 0.08,
                FieldPulse = 0.20,
                FieldGrid = 0.30,
                FieldCornerR = 0.20,
                GrassCoverage = 0.30,
                GrassColor = "#7a5ac8",
                GrassBladeH = 0.9,
                GrassBladeW = 1.0,
                GrassVariance = 1.0,
                GrassDens = 0.20,
                CircuitOn = true,
                CircuitColor = "#b48cff",
                CircuitDensity = 0.6,
                CircuitSpeed = 0.7,
                RiverOn = true,
                RiverColor = "#7fe8ff",
                RiverW0 = 1.8,
                RiverWR = 0.4,
                RiverSpeed = 1.1,
                AtmosStars = 1.4,
                AtmosPlanets = 2.0,
                AtmosCodeRain = 0.25,
                City = false,
                DfDensity = 1.1,
                DfClustering = 0.45,
                DfBrightness = 1.0,
                DfSize = 1.0,
                DfNebCount = 4,
                DfHueA = 275, DfHueB = 190, DfHueC = 320,
                DfBright = 1.0,
                Wind = 0.0,
            };
        }

        // --- Volcanic ------------------------------------------------------
        private static ThemeSpec MakeVolcanic()
        {
            // rockNear and rockFar share the kind name rock but not their draws. In boulders the
            // order is rockNear at 0.30, its rock2 and pebbles copies at 0.62 and 0.80, rockFar at
            // 0.90, and rockFar's rock2 copy at 2.0. So one list holds two rock and two rock2
            // entries, each pair with different colour draws.
            var rockNear = Kd("rock", 0.30, 0.85, L(0.8, 2.2), L(0.6, 1.1), L(0.7, 0.9), Cn(0.34), Cn(0.34),
                hue: L(0.93, 0.05), sat: L(0.04, 0.06), br: L(0.20, 0.18));
            var rockFar = Kd("rock", 0.90, 0.85, L(0.6, 1.2), L(0.5, 0.6), L(0.7, 0.9), Cn(0.34), Cn(0.34),
                hue: L(0.04, 0.035), sat: L(0.8, 0.15), br: L(1.25, 0.35));
            // Leads structures at 0.50, ahead of the lantern at 0.90 and the torii at 2.0.
            var snagNear = Kd("snag", 0.50, 1.10, L(1.4, 1.6), L(0.8, 0.9), L(0.75, 0.6), Cn(0.18), Cn(0.18),
                hue: L(0.05, 0.03), sat: L(0.10, 0.10), br: L(0.25, 0.15));
            // Leads charred at 0.40, with pine and pine2 copies at 0.70 and 2.0 that keep its
            // colour draws.
            var snagFar = Kd("snag", 0.40, 1.10, L(1.3, 1.8), L(0.8, 0.9), L(0.62, 0.6), Cn(0.20), Cn(0.20),
                hue: L(0.04, 0.04), sat: L(0.10, 0.10), br: L(0.18, 0.14));
            // Appears three times: as itself at 0.40 in plants, as a shroom copy at 0.85 in
            // plants, and moved to 0.94 by At in the ashfield.
            var succulentNear = Kd("succulent", 0.40, 0.5, L(0.6, 1.2), L(0.7, 0.8), L(0.72, 0.7), N0, Cn(0.2),
                hue: L(0.03, 0.05), sat: L(0.35, 0.40), br: L(0.50, 0.40));
            // Sits at its own 0.70 in plants, between succulentNear and the shroom copy. In the
            // ashfield At moves it to 0.62.
            var grasswedgeBase = Kd("grasswedge", 0.70, 0.40, L(0.9, 1.0), L(0.7, 0.7), L(0.7, 0.6), N0, Cn(0.3),
                hue: L(0.05, 0.04), sat: L(0.05, 0.10), br: L(0.30, 0.25));
            // Its Upto of 2.0 makes it the sole and last kind of lavamoss. At moves it to 0.80
            // inside the ashfield, so there it is not the last entry.
            var mossFar = Kd("mosspatch", 2.0, 0.62, L(1.0, 1.6), N0, L(0.8, 0.7), N0, N0,
                hue: L(0.03, 0.05), sat: L(0.70, 0.20), br: L(0.90, 0.40));
            // Leads the ashfield at 0.32 and is used nowhere else.
            var pebblesCover = Kd("pebbles", 0.32, 0.85, L(0.8, 1.4), L(0.6, 0.6), L(0.7, 0.6), N0, N0,
                hue: L(0.93, 0.05), sat: C(0.05), br: L(0.25, 0.20));

            // Volcanic has the longest Signature, eight names, each used as a K in its Cats. Its
            // SignatureMin of 0.40 and Wind of 0.35 are the highest of the four vale specs. It has
            // a single Cover patch. FieldCornerR is 0.0 here, as in Digital.
            return new ThemeSpec
            {
                Name = Volcanic,
                D = 0.5,
                CountMin = 280, CountMax = 520,
                TargetMin = 200, TargetMax = 270,
                CoverDensMin = 0.045, CoverDensMax = 0.065,
                Signature = new[] { "rock", "rock2", "pebbles", "snag", "lantern", "torii", "pine", "pine2" },
                SignatureMin = 0.40,
                Cats = new[]
                {
                    Cat("boulders", ":RK", ":rkk", ":rks", ":rkh", ":rkw", ":rkx", ":rkz", ":rch", ":rsa", ":rk", ":rk", 170,
                        rockNear,
                        With(rockNear, "rock2", 0.62),
                        With(rockNear, "pebbles", 0.80),
                        rockFar,
                        With(rockFar, "rock2", 2.0)),
                    Cat("structures", ":VS", ":vsk", ":vss", ":vsh", ":vsw", ":vsx", ":vsz", ":vsu", ":vsa", ":vs", ":vs", 60,
                        snagNear,
                        Kd("lantern", 0.90, 1.10, L(1.1, 0.9), L(0.9, 0.4), L(0.9, 0.3), N0, N0, hue: N0, sat: N0, br: JV),
                        Kd("torii", 2.0, 1.10, L(1.3, 1.0), L(0.9, 0.3), L(0.85, 0.3), N0, N0,
                            hue: L(0.02, 0.03), sat: L(0.50, 0.30), br: L(0.70, 0.30))),
                    Cat("charred", ":T", ":tk", ":ts", ":th", ":tw", ":tx", ":tz", ":thu", ":tsa", ":t", ":t", 28,
                        snagFar,
                        With(snagFar, "pine", 0.70),
                        With(snagFar, "pine2", 2.0)),
                    Cat("plants", ":F", ":fkk", ":fs", ":fh", ":fw", null, ":fz", ":fhu", ":fsa", ":f", ":f", 36,
                        succulentNear,
                        grasswedgeBase,
                        With(succulentNear, "shroom", 0.85),
                        Kd("flower", 2.0, 0.50, L(0.6, 0.9), L(0.8, 0.5), N0, N0, Cn(0.2),
                            hue: L(0.02, 0.06), sat: L(0.60, 0.30), br: JV)),
                    Cat("slabs", ":PL", ":plk", ":pls", ":plh", ":plw", null, null, ":plu", null, ":pl", ":pl", 14,
                        Kd("rock2", 2.0, 0.85, L(1.8, 1.4), L(0.25, 0.25), L(0.9, 0.5), N0, N0,
                            hue: L(0.93, 0.05), sat: C(0.05), br: L(0.22, 0.12))),
                    Cat("lavamoss", ":MO", null, ":mos", null, ":mow", null, null, ":mou", ":mosa", ":mo", ":mo", 22,
                        mossFar),
                },
                Cover = new[]
                {
                    Patch("ashfield", ":VA", 50, 16, 9.0, 0.6,
                        pebblesCover,
                        At(grasswedgeBase, 0.62),
                        At(mossFar, 0.80),
                        At(succulentNear, 0.94),
                        Kd("flower", 2.0, 0.50, L(0.6, 0.9), L(0.8, 0.5), N0, N0, Cn(0.2),
                            hue: L(0.02, 0.06), sat: L(0.60, 0.30), br: JV)),
                },
                Shapes = new[] { "round", "hex", "rect", "round" },
                Grounds = new[] { "#0a0708", "#0c0809", "#080506" },
                Pad = "#040203",
                Pattern = "gradient",
                NebHueA = 338, NebHueB = 14, NebHueC = 318,
                Night = new ThemeLook
                {
                    Top = "#030106", Mid = "#140512", Horiz = "#3e100a", Dome = 0.80,
                    NebCount = 5, NebDensity = 0.14, NebSoft = 0.8,
                    StarCount = 200, StarBright = 0.30, StarSize = 0.8,
                    Key = "#ff8040", KeyI = 0.50, Amb = "#120508", AmbI = 0.45,
                    Rim = "#ff6a2a", RimI = 0.9, Glow = 1.15,
                },
                Golden = new ThemeLook
                {
                    Top = "#0a030c", Mid = "#260914", Horiz = "#7a2a10", Dome = 0.90,
                    NebCount = 5, NebDensity = 0.18, NebSoft = 0.8,
                    StarCount = 120, StarBright = 0.18, StarSize = 0.9,
                    Key = "#ff9a50", KeyI = 1.0, Amb = "#22090a", AmbI = 0.55,
                    Rim = "#ff7a3a", RimI = 0.75, Glow = 0.9,
                },
                Day = new ThemeLook
                {
                    Top = "#120710", Mid = "#361016", Horiz = "#9a3a14", Dome = 0.95,
                    NebCount = 4, NebDensity = 0.14, NebSoft = 0.8,
                    StarCount = 80, StarBright = 0.10, StarSize = 1.0,
                    Key = "#ffb880", KeyI = 1.25, Amb = "#2e1414", AmbI = 0.65,
                    Rim = "#ff8a4a", RimI = 0.5, Glow = 0.65,
                },
                FieldStyle = "lines",
                FieldColor = "#ff7a3a",
                FieldHeight = 6.0,
                FieldOpacity = 0.06,
                FieldPulse = 0.50,
                FieldGrid = 0.10,
                FieldCornerR = 0.0,
                GrassCoverage = 0.28,
                GrassColor = "#463a38",
                GrassBladeH = 0.7,
                GrassBladeW = 1.0,
                GrassVariance = 1.3,
                GrassDens = 0.15,
                CircuitOn = true,
                CircuitColor = "#ff5a1f",
                CircuitDensity = 0.9,
                CircuitSpeed = 0.5,
                RiverOn = true,
                RiverColor = "#ff7a2a",
                RiverW0 = 2.2,
                RiverWR = 0.6,
                RiverSpeed = 0.6,
                AtmosStars = 0.8,
                AtmosPlanets = 1.0,
                AtmosCodeRain = 0.0,
                City = false,
                DfDensity = 0.8,
                DfClustering = 0.50,
                DfBrightness = 0.70,
                DfSize = 1.0,
                DfNebCount = 2,
                DfHueA = 345, DfHueB = 15, DfHueC = 300,
                DfBright = 0.7,
                Wind = 0.35,
            };
        }

        // --- Digital -----------------------------------------------------
        private static ThemeSpec MakeDigital()
        {
            // Leads dataforest at 0.40. The cybertree, crystaltree and pine copies at 0.80, 0.86
            // and 0.93 keep its draws, and a fresh bush with the same colours closes the list at
            // 2.0.
            var datatree = Kd("datatree", 0.40, 1.25, L(1.5, 2.3), L(0.75, 1.1), L(0.62, 0.8), Cn(0.12), Cn(0.12),
                hue: L(0.49, 0.07), sat: L(0.30, 0.35), br: L(0.55, 0.30));
            // Uses Cn(0.06) for both offsets, the smallest Cn in this file, and a constant hue.
            // The beacon, pillar and monolith copies in structures inherit both.
            var tower = Kd("tower", 0.34, 1.20, L(1.4, 1.5), L(0.8, 0.8), L(0.8, 0.5), Cn(0.06), Cn(0.06),
                hue: C(0.52), sat: L(0.15, 0.15), br: L(0.45, 0.25));
            // Leads wireplants at 0.36. wireshroomCover below has the same colour draws but Upto
            // 0.75 and different S, H and W draws.
            var wireshroomTop = Kd("wireshroom", 0.36, 0.5, L(0.7, 1.4), L(0.72, 0.85), L(0.72, 0.7), N0, Cn(0.2),
                hue: L(0.48, 0.08), sat: L(0.30, 0.30), br: L(0.70, 0.40));
            // Its hue is a constant draw, and its rock and pebbles copies at 0.70 and 2.0 carry
            // that hue too.
            var rockDigital = Kd("rock2", 0.40, 0.78, L(0.6, 1.8), L(0.6, 1.0), L(0.7, 0.9), Cn(0.34), Cn(0.34),
                hue: C(0.58), sat: L(0.08, 0.10), br: L(0.40, 0.25));
            // Leads the nodefield patch at 0.50. The nodes category builds its own datanode Kd
            // with the same draws but Upto 2.0, so changing this local does not change that
            // category.
            var datanode = Kd("datanode", 0.50, 0.58, L(0.8, 1.0), N0, N0, N0, N0,
                hue: L(0.49, 0.06), sat: C(0.30), br: L(0.85, 0.35));
            // Second in the nodefield at 0.75, followed by a reed copy at 2.0.
            var wireshroomCover = Kd("wireshroom", 0.75, 0.5, L(0.7, 1.2), L(0.72, 0.7), L(0.72, 0.6), N0, Cn(0.2),
                hue: L(0.48, 0.08), sat: L(0.30, 0.30), br: L(0.70, 0.40));
            // Leads the wiregrass patch at 0.20, with a succulent copy at 0.36 ahead of the fresh
            // mosspatch, grasswedge and pebbles kinds.
            var fernCover = Kd("fern", 0.20, 0.5, L(0.7, 1.2), L(0.72, 0.7), L(0.72, 0.6), N0, Cn(0.2),
                hue: L(0.48, 0.08), sat: L(0.30, 0.30), br: L(0.60, 0.35));
            // The only kind in the circuitmoss category. The wiregrass mosspatch at 0.56 repeats
            // its colour draws with a shorter S and W.
            var circuitMoss = Kd("mosspatch", 2.0, 0.62, L(1.0, 1.7), N0, L(0.8, 0.7), N0, N0,
                hue: L(0.50, 0.04), sat: L(0.25, 0.20), br: L(0.50, 0.30));

            // Digital is the only Make method that sets City to true. Of the four vale specs it
            // has the highest FieldHeight, CircuitDensity, CircuitSpeed, RiverSpeed and
            // AtmosCodeRain. All five Signature names are K values in dataforest, structures or
            // nodes. Shapes lists rect twice, at the first and third positions.
            return new ThemeSpec
            {
                Name = Digital,
                D = 0.5,
                CountMin = 360, CountMax = 720,
                TargetMin = 210, TargetMax = 290,
                CoverDensMin = 0.085, CoverDensMax = 0.11,
                Signature = new[] { "datatree", "cybertree", "datanode", "tower", "beacon" },
                SignatureMin = 0.20,
                Cats = new[]
                {
                    Cat("dataforest", ":T", ":tk", ":ts", ":th", ":tw", ":tx", ":tz", ":thu", ":tsa", ":t", ":t", 110,
                        datatree,
                        With(datatree, "cybertree", 0.80),
                        With(datatree, "crystaltree", 0.86),
                        With(datatree, "pine", 0.93),
                        Kd("bush", 2.0, 1.00, L(1.0, 1.0), L(0.75, 1.1), L(0.62, 0.8), Cn(0.12), Cn(0.12),
                            hue: L(0.49, 0.07), sat: L(0.30, 0.35), br: L(0.55, 0.30))),
                    Cat("structures", ":DS", ":dsk", ":dss", ":dsh", ":dsw", ":dsx", ":dsz", ":dsu", ":dsa", ":ds", ":ds", 40,
                        tower,
                        With(tower, "beacon", 0.58),
                        With(tower, "pillar", 0.78),
                        With(tower, "monolith", 2.0)),
                    Cat("nodes", ":ND", null, ":nds", null, null, null, null, ":ndu", null, ":nd", ":nd", 80,
                        Kd("datanode", 2.0, 0.58, L(0.8, 1.0), N0, N0, N0, N0,
                            hue: L(0.49, 0.06), sat: C(0.30), br: L(0.85, 0.35))),
                    Cat("wireplants", ":F", ":fkk", ":fs", ":fh", ":fw", null, ":fz", ":fhu", ":fsa", ":f", ":f", 70,
                        wireshroomTop,
                        With(wireshroomTop, "reed", 0.66),
                        With(wireshroomTop, "fern", 0.82),
                        With(wireshroomTop, "succulent", 2.0)),
                    Cat("datapaths", ":FP", null, ":fps", null, ":fpw", null, null, null, null, ":fp", ":fp", 18,
                        Kd("footpath", 2.0, 0.90, L(1.2, 1.2), N0, L(0.8, 0.5), N0, N0,
                            hue: C(0.50), sat: C(0.20), br: JV)),
                    Cat("platforms", ":PL", null, ":pls", ":plh", null, null, null, null, null, ":pl", ":pl", 12,
                        Kd("platform", 2.0, 1.20, L(1.4, 1.2), L(0.8, 0.6), N0, N0, N0,
                            hue: C(0.52), sat: C(0.20), br: L(0.60, 0.20))),
                    Cat("rocks", ":RK", ":rkk", ":rks", ":rkh", ":rkw", ":rkx", ":rkz", null, ":rsa", ":rk", ":rk", 22,
                        rockDigital,
                        With(rockDigital, "rock", 0.70),
                        With(rockDigital, "pebbles", 2.0)),
                    Cat("circuitmoss", ":MO", null, ":mos", null, ":mow", null, null, ":mou", ":mosa", ":mo", ":mo", 20,
                        circuitMoss),
                },
                Cover = new[]
                {
                    Patch("nodefield", ":DN", 45, 12, 7.0, 0.75,
                        datanode,
                        wireshroomCover,
                        With(wireshroomCover, "reed", 2.0)),
                    Patch("wiregrass", ":DW", 55, 15, 9.0, 0.6,
                        fernCover,
                        With(fernCover, "succulent", 0.36),
                        Kd("mosspatch", 0.56, 0.62, L(1.0, 1.4), N0, L(0.8, 0.6), N0, N0,
                            hue: L(0.50, 0.04), sat: L(0.25, 0.20), br: L(0.50, 0.30)),
                        Kd("grasswedge", 0.86, 0.40, L(0.9, 1.0), L(0.8, 0.7), L(0.7, 0.6), N0, Cn(0.3),
                            hue: L(0.49, 0.06), sat: L(0.30, 0.30), br: L(0.55, 0.30)),
                        Kd("pebbles", 2.0, 0.78, L(0.6, 1.2), L(0.6, 0.6), L(0.7, 0.6), N0, N0,
                            hue: C(0.58), sat: L(0.08, 0.10), br: L(0.40, 0.25))),
                },
                Shapes = new[] { "rect", "hex", "rect", "oval" },
                Grounds = new[] { "#081018", "#0a1420", "#06121a" },
                Pad = "#03070b",
                Pattern = "gradient",
                NebHueA = 186, NebHueB = 160, NebHueC = 292,
                Night = new ThemeLook
                {
                    Top = "#010208", Mid = "#031022", Horiz = "#06304a", Dome = 0.90,
                    NebCount = 7, NebDensity = 0.45, NebSoft = 0.5,
                    StarCount = 400, StarBright = 0.50, StarSize = 0.6,
                    Key = "#7ab8ff", KeyI = 0.80, Amb = "#0a1a2a", AmbI = 0.55,
                    Rim = "#53e6ff", RimI = 1.2, Glow = 1.25,
                },
                Golden = new ThemeLook
                {
                    Top = "#06102a", Mid = "#103a5a", Horiz = "#2a8aa0", Dome = 0.95,
                    NebCount = 7, NebDensity = 0.4, NebSoft = 0.5,
                    StarCount = 240, StarBright = 0.30, StarSize = 0.7,
                    Key = "#9fd8ff", KeyI = 1.1, Amb = "#16304a", AmbI = 0.65,
                    Rim = "#53e6b8", RimI = 0.9, Glow = 1.0,
                },
                Day = new ThemeLook
                {
                    Top = "#0a2038", Mid = "#1a5a7a", Horiz = "#4ab0c8", Dome = 1.0,
                    NebCount = 6, NebDensity = 0.25, NebSoft = 0.5,
                    StarCount = 150, StarBright = 0.15, StarSize = 0.8,
                    Key = "#d8f0ff", KeyI = 1.4, Amb = "#2a4a60", AmbI = 0.8,
                    Rim = "#53e6ff", RimI = 0.6, Glow = 0.7,
                },
                FieldStyle = "energy",
                FieldColor = "#53e6ff",
                FieldHeight = 10.0,
                FieldOpacity = 0.10,
                FieldPulse = 0.60,
                FieldGrid = 0.55,
                FieldCornerR = 0.0,
                GrassCoverage = 0.35,
                GrassColor = "#2aa0b8",
                GrassBladeH = 1.0,
                GrassBladeW = 0.8,
                GrassVariance = 0.8,
                GrassDens = 0.20,
                CircuitOn = true,
                CircuitColor = "#53e6ff",
                CircuitDensity = 1.3,
                CircuitSpeed = 1.3,
                RiverOn = true,
                RiverColor = "#53e6ff",
                RiverW0 = 1.6,
                RiverWR = 0.4,
                RiverSpeed = 1.6,
                AtmosStars = 1.0,
                AtmosPlanets = 2.0,
                AtmosCodeRain = 0.8,
                City = true,
                DfDensity = 1.2,
                DfClustering = 0.35,
                DfBrightness = 1.0,
                DfSize = 0.9,
                DfNebCount = 3,
                DfHueA = 190, DfHueB = 160, DfHueC = 290,
                DfBright = 0.9,
                Wind = 0.0,
            };
        }
    }
}

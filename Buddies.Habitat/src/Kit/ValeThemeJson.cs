/*
 * Serializes a ThemeSpec to compact JSON and reads it back, repairing each value on the way in.
 * ToJson walks the spec with small append helpers (S, N, B, T, D, Strs). Each helper writes its
 * own leading comma, so every JSON object is opened by one member written directly. Parse starts
 * from Default() and hands the parsed root object to ParseRoot, which overwrites fields one at a
 * time through a per-call Ctx that clamps or rejects values and records a note for each repair;
 * Look, Cats, Kind, DrawOf, Words and ParseLand read the nested parts. IsLegal runs Check, a
 * separate read-only pass that reports the first field outside its bounds.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Buddies.Habitat.Kit
{
    /// <summary>Themes as portable JSON text. A theme is written out and parsed back
    /// into a ThemeSpec; parsing sanitizes every field into its legal range, so a
    /// hostile or torn file degrades toward the stock theme instead of throwing.</summary>
    public static class ValeThemeJson
    {
        /// <summary>
        /// Written as the "v" member. ParseRoot notes any other value but still reads the rest of
        /// the file.
        /// </summary>
        public const int Version = 1;
        /// <summary>
        /// Compared against string.Length, so the limit is 1,048,576 UTF-16 chars, not bytes.
        /// Longer text is not parsed at all and yields the stock theme.
        /// </summary>
        public const int MaxText = 1 << 20; // 1 MiB

        // List caps.
        public const int MaxCats = 16;
        /// <summary>
        /// Limit on kinds per cat. Cats stops reading a cat's kinds once this many usable ones are
        /// kept.
        /// </summary>
        public const int MaxKinds = 32;
        /// <summary>
        /// Limit on shapes kept by Words. Check also rejects a shapes list longer than this.
        /// </summary>
        public const int MaxShapes = 8;
        /// <summary>
        /// Limit on ground colours kept by Words. Check also rejects a grounds list longer than
        /// this.
        /// </summary>
        public const int MaxGrounds = 8;
        /// <summary>
        /// Limit on signature entries kept by Kinds. Check also rejects a longer signature.
        /// </summary>
        public const int MaxSignature = 32;
        /// <summary>
        /// Length limit passed to CleanText for each of a cat's eleven tag strings, both when
        /// parsing and in CheckCats.
        /// </summary>
        public const int MaxTag = 32;
        /// <summary>
        /// Length limit passed to CleanText for a cat's name, both when parsing and in CheckCats.
        /// </summary>
        public const int MaxCatName = 32;
        /// <summary>
        /// Length limit passed to CleanText for the theme label, on read and in Check.
        /// </summary>
        public const int MaxLabel = 48;

        // Value ranges.
        public const int MaxBase = 1000;
        /// <summary>
        /// Upper bound for a cat's centres count. Int rounds after clamping, so the stored value is
        /// a whole number in 0..64.
        /// </summary>
        public const int MaxCentres = 64;
        /// <summary>
        /// Shared upper bound for countMin, countMax, targetMin and targetMax.
        /// </summary>
        public const int MaxCount = 4000;
        /// <summary>
        /// Per-look bound on nebCount. Each of night, golden and day is clamped separately.
        /// </summary>
        public const int MaxNebCount = 63;
        /// <summary>
        /// Per-look bound on starCount, applied through Int.
        /// </summary>
        public const int MaxStarCount = 3400;
        /// <summary>
        /// Bound on the theme-level dfNebCount.
        /// </summary>
        public const int MaxDfNebCount = 12;
        public const double MaxD = 4.0;
        public const double MaxSpread = 60.0;
        /// <summary>
        /// Shared upper bound. Besides a kind's footR, it caps circuitSpeed, riverW0, riverWR,
        /// riverSpeed, starSize, the key, ambient and rim intensities, and each land weight.
        /// Changing it moves all of those bounds together.
        /// </summary>
        public const double MaxFootR = 10.0;
        public const double MaxCoverDens = 1.0;
        /// <summary>
        /// Bound used by the Hue slot's whole range and by centred draws outside the Lean slot.
        /// </summary>
        public const double MaxDrawAbs = 1000.0;

        // Stock defaults.
        private const string DTop = "#7fb0d4";
        private const string DMid = "#a8cbe4";
        private const string DHoriz = "#d8ecf2";
        private const string DKey = "#fff4e0";
        private const string DAmb = "#bfd0e0";
        private const string DRim = "#bfe0ff";
        private const string DShape = "rect";
        private const string DGround = "#8fbf8a";
        private const string DPad = "#1e2a33";
        private const string DPattern = "gradient";
        /// <summary>
        /// These three are paired with Or on write and NumOr on read. A zero value counts as unset
        /// and becomes the stock value, e.g. a field height of 0 becomes 22.
        /// </summary>
        private const double DFieldHeight = 22.0;
        private const double DStarSize = 1.0;
        private const double DRiverSpeed = 1.0;
        private const string DFieldStyle = "energy";
        private const string DFieldColor = "#a8ecff";
        private const string DGrassColor = "#ffffff";
        private const string DCircuitColor = "#53e6b8";
        private const string DRiverColor = "#7fe8ff";

        /// <summary>Names an authored theme may not take.</summary>
        public static readonly string[] Reserved = { "vale", "preview", "small", "grand",
            "abyssal", "crystal", "volcanic", "digital", "lab", "base", "authored" };

        /// <summary>
        /// Closed vocabulary for shapes. Words and Check accept only these strings, while grounds
        /// are validated as colours instead.
        /// </summary>
        public static readonly string[] ShapeNames = { "rect", "round", "oval", "hex" };
        /// <summary>
        /// Allowed pattern words. Enum rejects anything else case-sensitively and keeps the
        /// previous value.
        /// </summary>
        public static readonly string[] PatternNames = { "gradient", "aurora", "banded", "clouds" };
        /// <summary>
        /// Allowed field styles, checked the same way as patterns.
        /// </summary>
        public static readonly string[] FieldStyleNames = { "lines", "glass", "energy", "none" };

        // Draw mode names, indexed by Draw.Mode.
        private static readonly string[] DrawModes = { "none", "const", "lin", "cen", "jv" };
        /// <summary>
        /// Each Mode value must equal its name's position in DrawModes. DrawOf turns a name into a
        /// mode with Array.IndexOf, and its switch uses the literal indexes 0, 1, 3 and 4, with lin
        /// as the fallthrough.
        /// </summary>
        private const int ModeNone = 0;
        private const int ModeConst = 1;
        private const int ModeLin = 2;
        private const int ModeCen = 3;
        private const int ModeJv = 4;

        /// <summary>A theme name is an id; reserved words excluded.</summary>
        public static bool ValidId(string id)
        {
            // Both tests must pass. A name listed in Reserved is rejected whatever IsId says about
            // it.
            return ValeLayoutJson.IsId(id) && Array.IndexOf(Reserved, id) < 0;
        }

        /// <summary>The stock theme. Every call builds fresh arrays and looks, so two
        /// themes never share one mutable array.</summary>
        public static ThemeSpec Default()
        {
            // Numeric fields and any fields not assigned below keep the values a bare ThemeSpec
            // starts with. Name is set to empty rather than null, which both ParseRoot and Check
            // accept.
            var t = new ThemeSpec();
            t.Name = ""; t.Signature = new string[0];
            t.Cats = new FillCat[0]; t.Cover = new FillCat[0];
            // One-element lists, so the stock shapes and grounds are never empty, as Check
            // requires.
            t.Shapes = new[] { DShape }; t.Grounds = new[] { DGround };
            t.Pad = DPad; t.Pattern = DPattern;
            // Three separate DefaultLook calls, so night, golden and day can be edited
            // independently.
            t.Night = DefaultLook(); t.Golden = DefaultLook(); t.Day = DefaultLook();
            t.FieldStyle = DFieldStyle; t.FieldColor = DFieldColor; t.FieldHeight = DFieldHeight;
            t.GrassColor = DGrassColor; t.CircuitColor = DCircuitColor; t.RiverColor = DRiverColor;
            return t;
        }

        private static ThemeLook DefaultLook()
        {
            return new ThemeLook { Top = DTop, Mid = DMid, Horiz = DHoriz,
                Key = DKey, Amb = DAmb, Rim = DRim };
        }

        /// <summary>
        /// Zero means unset. Or(0, 22) gives 22 and Or(5, 22) gives 5, so an explicit zero is never
        /// written for the fields routed through it.
        /// </summary>
        private static double Or(double v, double dflt) { return v == 0.0 ? dflt : v; }

        // ------------------------------------------------------------------ W R I T E

        /// <summary>Compact JSON; a null theme writes the stock one.</summary>
        public static string ToJson(ThemeSpec t)
        {
            // A null spec is not an error here; the caller gets the stock theme's text.
            if (t == null) t = Default();
            var sb = new StringBuilder(16384);
            // The header members come first without a trailing comma. Every later helper starts
            // its own member with a comma.
            sb.Append("{\"kind\":\"theme\",\"v\":").Append(Version);
            // Null strings are written as empty and a null kit as "base", so none of these three
            // is ever written as JSON null.
            S(sb, "name", t.Name ?? ""); S(sb, "label", t.Label ?? ""); S(sb, "kit", t.Kit ?? "base");
            N(sb, "d", t.D);
            N(sb, "countMin", t.CountMin); N(sb, "countMax", t.CountMax);
            N(sb, "targetMin", t.TargetMin); N(sb, "targetMax", t.TargetMax);
            N(sb, "coverDensMin", t.CoverDensMin); N(sb, "coverDensMax", t.CoverDensMax);
            // Signature entries are written in order, with null entries skipped by Strs.
            sb.Append(",\"signature\":"); Strs(sb, t.Signature);
            N(sb, "signatureMin", t.SignatureMin);
            sb.Append(",\"cats\":"); WriteCats(sb, t.Cats);
            sb.Append(",\"cover\":"); WriteCats(sb, t.Cover);
            // An empty or missing shapes list is written as the single stock shape, matching
            // Check's rule that the list is non-empty.
            sb.Append(",\"shapes\":"); Strs(sb, (t.Shapes != null && t.Shapes.Length > 0)
                ? t.Shapes : new[] { DShape });
            // Same fallback for grounds, using the stock ground colour.
            sb.Append(",\"grounds\":"); Strs(sb, (t.Grounds != null && t.Grounds.Length > 0)
                ? t.Grounds : new[] { DGround });
            S(sb, "pad", t.Pad ?? DPad); S(sb, "pattern", t.Pattern ?? DPattern);
            N(sb, "nebHueA", t.NebHueA); N(sb, "nebHueB", t.NebHueB); N(sb, "nebHueC", t.NebHueC);
            sb.Append(",\"night\":"); WriteLook(sb, t.Night);
            sb.Append(",\"golden\":"); WriteLook(sb, t.Golden);
            sb.Append(",\"day\":"); WriteLook(sb, t.Day);
            S(sb, "fieldStyle", t.FieldStyle ?? DFieldStyle); S(sb, "fieldColor", t.FieldColor ?? DFieldColor);
            // Written through Or, so a zero height goes out as 22. NumOr reads a zero back the
            // same way.
            N(sb, "fieldHeight", Or(t.FieldHeight, DFieldHeight));
            N(sb, "fieldOpacity", t.FieldOpacity); N(sb, "fieldPulse", t.FieldPulse);
            N(sb, "fieldGrid", t.FieldGrid); N(sb, "fieldCornerR", t.FieldCornerR);
            N(sb, "grassCoverage", t.GrassCoverage); N(sb, "grassBladeH", t.GrassBladeH);
            N(sb, "grassBladeW", t.GrassBladeW); N(sb, "grassVariance", t.GrassVariance);
            S(sb, "grassColor", t.GrassColor ?? DGrassColor);
            N(sb, "grassDens", t.GrassDens);
            B(sb, "circuitOn", t.CircuitOn); S(sb, "circuitColor", t.CircuitColor ?? DCircuitColor);
            N(sb, "circuitDensity", t.CircuitDensity); N(sb, "circuitSpeed", t.CircuitSpeed);
            B(sb, "riverOn", t.RiverOn); S(sb, "riverColor", t.RiverColor ?? DRiverColor);
            N(sb, "riverW0", t.RiverW0); N(sb, "riverWR", t.RiverWR);
            // River speed goes through Or like field height, so zero is written as 1.
            N(sb, "riverSpeed", Or(t.RiverSpeed, DRiverSpeed));
            N(sb, "atmosStars", t.AtmosStars); N(sb, "atmosPlanets", t.AtmosPlanets);
            N(sb, "atmosCodeRain", t.AtmosCodeRain);
            B(sb, "city", t.City);
            N(sb, "dfDensity", t.DfDensity); N(sb, "dfClustering", t.DfClustering);
            N(sb, "dfBrightness", t.DfBrightness); N(sb, "dfSize", t.DfSize);
            N(sb, "dfNebCount", t.DfNebCount);
            N(sb, "dfHueA", t.DfHueA); N(sb, "dfHueB", t.DfHueB); N(sb, "dfHueC", t.DfHueC);
            N(sb, "dfBright", t.DfBright);
            N(sb, "wind", t.Wind);
            // The land member is written only when a LandSpec is present. ParseRoot changes Land
            // only when the key holds an object.
            if (t.Land != null) WriteLand(sb, t.Land);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>The land overlay: every knob's [lo, hi], both odds, nine weights
        /// and the family.</summary>
        private static void WriteLand(StringBuilder sb, LandSpec L)
        {
            // The first knob opens the object without a comma, so the N calls after the loop can
            // prefix their own comma.
            sb.Append(",\"land\":{");
            bool fc = true;
            foreach (LandSpec.Knob kn in LandSpec.Knobs)
            {
                // Each Knob supplies its key and accessor. The range is written as "key":[lo,hi]
                // in the order of LandSpec.Knobs.
                LandRange r = kn.Get(L);
                if (!fc) sb.Append(',');
                fc = false;
                sb.Append('"').Append(kn.Key).Append("\":[");
                KitJson.Num(sb, r.Lo); sb.Append(',');
                KitJson.Num(sb, r.Hi); sb.Append(']');
            }
            N(sb, "streamOdds", L.StreamOdds);
            N(sb, "rimPondOdds", L.RimPondOdds);
            sb.Append(",\"weights\":["); // always writes nine
            // Exactly nine values are written. A missing or short array is padded with 0, and
            // entries past the ninth are not written; e.g. seven weights give those seven values,
            // then 0, 0.
            for (int i = 0; i < 9; i++)
            {
                if (i > 0) sb.Append(',');
                KitJson.Num(sb, (L.Weights != null && i < L.Weights.Length) ? L.Weights[i] : 0.0);
            }
            sb.Append(']');
            N(sb, "family", L.Family);
            sb.Append('}');
        }

        /// <summary>
        /// Member writers. Each prefixes a comma, so it may only follow a member already written in
        /// the current object.
        /// </summary>
        private static void S(StringBuilder sb, string k, string v) { sb.Append(",\"").Append(k).Append("\":"); KitJson.Str(sb, v); }
        private static void N(StringBuilder sb, string k, double v) { sb.Append(",\"").Append(k).Append("\":"); KitJson.Num(sb, v); }
        private static void B(StringBuilder sb, string k, bool v) { sb.Append(",\"").Append(k).Append("\":").Append(v ? "true" : "false"); }
        /// <summary>
        /// Tags are nullable. Null is written as JSON null, so Tag reads it back as null rather
        /// than an empty string.
        /// </summary>
        private static void T(StringBuilder sb, string k, string tag)
        {
            sb.Append(",\"").Append(k).Append("\":");
            if (tag == null) sb.Append("null"); else KitJson.Str(sb, tag);
        }

        /// <summary>
        /// Null entries are skipped, so the written array may be shorter than the source. A null
        /// array writes [].
        /// </summary>
        private static void Strs(StringBuilder sb, string[] a)
        {
            sb.Append('[');
            bool first = true;
            if (a != null) foreach (string s in a)
            {
                if (s == null) continue;
                if (!first) sb.Append(',');
                first = false;
                KitJson.Str(sb, s);
            }
            sb.Append(']');
        }

        /// <summary>
        /// Null cats are skipped, and a null array writes an empty list.
        /// </summary>
        private static void WriteCats(StringBuilder sb, FillCat[] cats)
        {
            sb.Append('[');
            bool fc = true;
            if (cats != null) foreach (FillCat c in cats)
            {
                if (c == null) continue;
                if (!fc) sb.Append(',');
                fc = false;
                WriteCat(sb, c);
            }
            sb.Append(']');
        }

        /// <summary>
        /// The name is written first and opens the object without a comma. The eleven tags, the
        /// numbers and the flags follow, then the kinds array.
        /// </summary>
        private static void WriteCat(StringBuilder sb, FillCat c)
        {
            sb.Append("{\"name\":"); KitJson.Str(sb, c.Name ?? "");
            T(sb, "pos", c.Pos); T(sb, "kTag", c.KTag);
            T(sb, "ts", c.TS); T(sb, "th", c.TH); T(sb, "tw", c.TW);
            T(sb, "tx", c.TX); T(sb, "tz", c.TZ);
            T(sb, "tHue", c.THue); T(sb, "tSat", c.TSat);
            T(sb, "tr", c.TR); T(sb, "tv", c.TV);
            N(sb, "base", c.Base); B(sb, "bank", c.Bank);
            N(sb, "centres", c.Centres); N(sb, "spread", c.Spread);
            N(sb, "coherence", c.Coherence);
            B(sb, "front", c.Front); B(sb, "once", c.Once);
            sb.Append(",\"kinds\":[");
            bool fk = true;
            if (c.Kinds != null) foreach (FillKind k in c.Kinds)
            {
                if (k == null) continue;
                if (!fk) sb.Append(',');
                fk = false;
                // "k" opens each kind object. The eight draw slots follow through D.
                sb.Append("{\"k\":"); KitJson.Str(sb, k.K ?? "");
                N(sb, "upto", k.Upto); N(sb, "footR", k.FootR);
                D(sb, "s", k.S); D(sb, "h", k.H); D(sb, "w", k.W);
                D(sb, "tx", k.Tx); D(sb, "tz", k.Tz);
                D(sb, "hue", k.Hue); D(sb, "sat", k.Sat); D(sb, "br", k.Br);
                sb.Append('}');
            }
            sb.Append("]}");
        }

        /// <summary>A Draw is written as [modeName, args...].</summary>
        private static void D(StringBuilder sb, string k, Draw d)
        {
            // Output shapes are ["const",a], ["lin",a,b], ["cen",a], ["jv"] and ["none"]. B is
            // written only for lin, the only mode DrawLegal lets carry a non-zero B.
            sb.Append(",\"").Append(k).Append("\":[\"");
            switch (d.Mode)
            {
                case ModeConst: sb.Append("const\","); KitJson.Num(sb, d.A); break;
                case ModeLin: sb.Append("lin\","); KitJson.Num(sb, d.A); sb.Append(','); KitJson.Num(sb, d.B); break;
                case ModeCen: sb.Append("cen\","); KitJson.Num(sb, d.A); break;
                case ModeJv: sb.Append("jv\""); break;
                // Any mode outside the known constants is written as none, which DrawOf reads back
                // as Draw.None.
                default: sb.Append("none\""); break;
            }
            sb.Append(']');
        }

        private static void WriteLook(StringBuilder sb, ThemeLook lk)
        {
            // A null look, and each null colour inside it, is written as the stock value. starSize
            // goes through Or like fieldHeight.
            ThemeLook l = lk ?? DefaultLook();
            sb.Append("{\"top\":"); KitJson.Str(sb, l.Top ?? DTop);
            S(sb, "mid", l.Mid ?? DMid); S(sb, "horiz", l.Horiz ?? DHoriz);
            N(sb, "dome", l.Dome);
            N(sb, "nebCount", l.NebCount); N(sb, "nebDensity", l.NebDensity); N(sb, "nebSoft", l.NebSoft);
            N(sb, "starCount", l.StarCount); N(sb, "starBright", l.StarBright);
            N(sb, "starSize", Or(l.StarSize, DStarSize));
            S(sb, "key", l.Key ?? DKey); N(sb, "keyI", l.KeyI);
            S(sb, "amb", l.Amb ?? DAmb); N(sb, "ambI", l.AmbI);
            S(sb, "rim", l.Rim ?? DRim); N(sb, "rimI", l.RimI);
            N(sb, "glow", l.Glow);
            sb.Append('}');
        }

        // ------------------------------------------------------------------ R E A D

        /// <summary>Parse a theme file. ALWAYS returns a theme and never throws into
        /// the caller: a dirty file degrades range-wise toward the stock theme, a torn
        /// one is the whole stock theme (warning names it). Lists survive while any
        /// element is usable.</summary>
        public static ThemeSpec Parse(string json, out string warning)
        {
            // Ctx lives for this one call and gathers every repair note. Its Summary becomes the
            // warning.
            var ctx = new Ctx();
            ThemeSpec t;
            try
            {
                // Built first so that fields the file omits or gets wrong keep stock values;
                // ParseRoot only overwrites.
                t = Default();
                // Missing text and oversize text are both noted, and neither is handed to the JSON
                // parser.
                if (json == null) { ctx.Note("no text (the default theme)"); }
                else if (json.Length > MaxText) { ctx.Note("theme text over " + MaxText + " chars (the default theme)"); }
                else
                {
                    string err;
                    // Anything but a top-level object makes root null, e.g. an array or a bare
                    // number. err separates malformed text from valid JSON of the wrong shape.
                    var root = KitJson.Parse(json, out err) as Dictionary<string, object>;
                    if (root == null) ctx.Note(err != null ? "not JSON (" + err + ")" : "not a JSON object");
                    else ParseRoot(ctx, root, t);
                }
            }
            catch (Exception e)
            {
                // A fault part-way through could leave t half overwritten, so it is replaced with
                // a fresh stock theme rather than returned partly parsed.
                ctx.Note("sanitizer fault " + e.GetType().Name + " (the default theme)");
                t = Default();
            }
            // Empty string when nothing was noted, so callers can test the warning's length.
            warning = ctx.Summary();
            return t;
        }

        private static void ParseRoot(Ctx c, Dictionary<string, object> j, ThemeSpec T)
        {
            // A wrong kind or version is only noted; the rest of the object is read under the same
            // rules.
            if (KitJson.Str(j, "kind") != "theme") c.Note("kind not 'theme'");
            // v must be a JSON number equal to Version. A string "1" fails the double test and is
            // noted.
            if (!j.TryGetValue("v", out object vo) || !(vo is double) || (double)vo != Version)
                c.Note("v not " + Version);
            if (j.TryGetValue("name", out object no) && no != null)
            {
                // An explicit empty name is accepted. A non-string or non-id name is noted, and
                // the name Default set stays.
                if (no is string s && (s.Length == 0 || ValeLayoutJson.IsId(s))) T.Name = s;
                else c.Note("name not an id ([a-z0-9-], 1..24)");
            }
            // Text returns empty when the key is absent, so Label is never null after this.
            T.Label = c.Text(j, "label", MaxLabel, "label");
            if (j.TryGetValue("kit", out object ko) && ko != null)
            {
                // An invalid kit reference is noted and leaves Kit as it was.
                if (ko is string kr && ValeLayoutJson.IsKitRef(kr)) T.Kit = kr;
                else c.Note("kit not 'base' or a family id");
            }
            // Each Num or Int call passes the current field as its default. An absent or unusable
            // key therefore leaves the value Default produced.
            T.D = c.Num(j, "d", T.D, 0.0, MaxD, "d");
            T.CountMin = c.Int(j, "countMin", T.CountMin, 0, MaxCount, "countMin");
            T.CountMax = c.Int(j, "countMax", T.CountMax, 0, MaxCount, "countMax");
            // An inverted range is repaired by raising the max. countMin 50 with countMax 10 ends
            // as 50..50, which satisfies Check's rule that countMax is bounded below by countMin.
            if (T.CountMax < T.CountMin) { c.Note("countMax under countMin"); T.CountMax = T.CountMin; }
            T.TargetMin = c.Int(j, "targetMin", T.TargetMin, 0, MaxCount, "targetMin");
            T.TargetMax = c.Int(j, "targetMax", T.TargetMax, 0, MaxCount, "targetMax");
            if (T.TargetMax < T.TargetMin) { c.Note("targetMax under targetMin"); T.TargetMax = T.TargetMin; }
            T.CoverDensMin = c.Num(j, "coverDensMin", T.CoverDensMin, 0.0, MaxCoverDens, "coverDensMin");
            T.CoverDensMax = c.Num(j, "coverDensMax", T.CoverDensMax, 0.0, MaxCoverDens, "coverDensMax");
            if (T.CoverDensMax < T.CoverDensMin) { c.Note("coverDensMax under coverDensMin"); T.CoverDensMax = T.CoverDensMin; }
            // Signature is rebuilt from the file alone; an absent key gives an empty list.
            T.Signature = Kinds(c, j, "signature", MaxSignature);
            T.SignatureMin = c.Num(j, "signatureMin", T.SignatureMin, 0.0, 1.0, "signatureMin");
            // Cats and cover use the same reader, each with its own MaxCats cap.
            T.Cats = Cats(c, j, "cats");
            T.Cover = Cats(c, j, "cover");
            // Shapes are checked against ShapeNames. Grounds pass null for allowed, which makes
            // Words test colours instead.
            T.Shapes = Words(c, j, "shapes", MaxShapes, T.Shapes, ShapeNames);
            T.Grounds = Words(c, j, "grounds", MaxGrounds, T.Grounds, null);
            T.Pad = c.Color(j, "pad", T.Pad, "pad");
            T.Pattern = c.Enum(j, "pattern", T.Pattern, "pattern", PatternNames);
            T.NebHueA = c.Num(j, "nebHueA", T.NebHueA, 0.0, 360.0, "nebHueA");
            T.NebHueB = c.Num(j, "nebHueB", T.NebHueB, 0.0, 360.0, "nebHueB");
            T.NebHueC = c.Num(j, "nebHueC", T.NebHueC, 0.0, 360.0, "nebHueC");
            T.Night = Look(c, j, "night");
            T.Golden = Look(c, j, "golden");
            T.Day = Look(c, j, "day");
            T.FieldStyle = c.Enum(j, "fieldStyle", T.FieldStyle, "fieldStyle", FieldStyleNames);
            T.FieldColor = c.Color(j, "fieldColor", T.FieldColor, "fieldColor");
            // Uses the stock height, not T.FieldHeight, as the default. A missing or zero value
            // becomes 22; anything else is clamped into [0.5, 200].
            T.FieldHeight = c.NumOr(j, "fieldHeight", DFieldHeight, 0.5, 200.0, "fieldHeight");
            T.FieldOpacity = c.Num(j, "fieldOpacity", T.FieldOpacity, 0.0, 1.0, "fieldOpacity");
            T.FieldPulse = c.Num(j, "fieldPulse", T.FieldPulse, 0.0, 5.0, "fieldPulse");
            T.FieldGrid = c.Num(j, "fieldGrid", T.FieldGrid, 0.0, 2.0, "fieldGrid");
            T.FieldCornerR = c.Num(j, "fieldCornerR", T.FieldCornerR, 0.0, 1.0, "fieldCornerR");
            T.GrassCoverage = c.Num(j, "grassCoverage", T.GrassCoverage, 0.0, 1.0, "grassCoverage");
            T.GrassBladeH = c.Num(j, "grassBladeH", T.GrassBladeH, 0.05, 5.0, "grassBladeH");
            T.GrassBladeW = c.Num(j, "grassBladeW", T.GrassBladeW, 0.05, 5.0, "grassBladeW");
            T.GrassVariance = c.Num(j, "grassVariance", T.GrassVariance, 0.0, 4.0, "grassVariance");
            T.GrassColor = c.Color(j, "grassColor", T.GrassColor, "grassColor");
            T.GrassDens = c.Num(j, "grassDens", T.GrassDens, 0.0, 4.0, "grassDens");
            T.CircuitOn = c.Bool(j, "circuitOn", T.CircuitOn, "circuitOn");
            T.CircuitColor = c.Color(j, "circuitColor", T.CircuitColor, "circuitColor");
            // The lower bound is above zero, so a zero density in the file is clamped up to 0.06
            // with a note.
            T.CircuitDensity = c.Num(j, "circuitDensity", T.CircuitDensity, 0.06, 4.3, "circuitDensity");
            T.CircuitSpeed = c.Num(j, "circuitSpeed", T.CircuitSpeed, 0.0, MaxFootR, "circuitSpeed");
            T.RiverOn = c.Bool(j, "riverOn", T.RiverOn, "riverOn");
            T.RiverColor = c.Color(j, "riverColor", T.RiverColor, "riverColor");
            T.RiverW0 = c.Num(j, "riverW0", T.RiverW0, 0.1, MaxFootR, "riverW0");
            T.RiverWR = c.Num(j, "riverWR", T.RiverWR, 0.0, MaxFootR, "riverWR");
            // Same zero-means-stock rule as fieldHeight, with speeds clamped into [0.01,
            // MaxFootR].
            T.RiverSpeed = c.NumOr(j, "riverSpeed", DRiverSpeed, 0.01, MaxFootR, "riverSpeed");
            T.AtmosStars = c.Num(j, "atmosStars", T.AtmosStars, 0.0, 5.0, "atmosStars");
            T.AtmosPlanets = c.Num(j, "atmosPlanets", T.AtmosPlanets, 0.0, 12.0, "atmosPlanets");
            T.AtmosCodeRain = c.Num(j, "atmosCodeRain", T.AtmosCodeRain, 0.0, 1.0, "atmosCodeRain");
            T.City = c.Bool(j, "city", T.City, "city");
            T.DfDensity = c.Num(j, "dfDensity", T.DfDensity, 0.0, 5.0, "dfDensity");
            T.DfClustering = c.Num(j, "dfClustering", T.DfClustering, 0.0, 1.0, "dfClustering");
            T.DfBrightness = c.Num(j, "dfBrightness", T.DfBrightness, 0.0, 4.0, "dfBrightness");
            T.DfSize = c.Num(j, "dfSize", T.DfSize, 0.0, 5.0, "dfSize");
            T.DfNebCount = c.Int(j, "dfNebCount", T.DfNebCount, 0, MaxDfNebCount, "dfNebCount");
            T.DfHueA = c.Num(j, "dfHueA", T.DfHueA, 0.0, 360.0, "dfHueA");
            T.DfHueB = c.Num(j, "dfHueB", T.DfHueB, 0.0, 360.0, "dfHueB");
            T.DfHueC = c.Num(j, "dfHueC", T.DfHueC, 0.0, 360.0, "dfHueC");
            T.DfBright = c.Num(j, "dfBright", T.DfBright, 0.0, 4.0, "dfBright");
            // The only theme-level number allowed to be negative.
            T.Wind = c.Num(j, "wind", T.Wind, -5.0, 5.0, "wind");
            if (j.TryGetValue("land", out object lo2) && lo2 != null)
            {
                // A land value that is not an object is noted, and Land keeps its previous value.
                if (lo2 is Dictionary<string, object> lj) T.Land = ParseLand(c, lj);
                else c.Note("land not an object");
            }
        }

        /// <summary>Land overlay: each knob is [lo, hi] (absent keeps stock), both
        /// odds, up to nine weights and the family.</summary>
        private static LandSpec ParseLand(Ctx c, Dictionary<string, object> d)
        {
            // Starts from a fresh LandSpec, so every knob, odds value, weight and family the file
            // omits keeps LandSpec's own value.
            var L = new LandSpec();
            foreach (LandSpec.Knob kn in LandSpec.Knobs)
            {
                if (!d.TryGetValue(kn.Key, out object v) || v == null)
                    continue; // absent: stock inherited
                // Only a two-element array of two numbers is used. [0.2], [0.2,0.4,0.6] and
                // ["a",1] are all noted and skipped.
                var pair = v as List<object>;
                double? lo = (pair != null && pair.Count == 2) ? KitJson.NumOf(pair[0]) : null;
                double? hi = (pair != null && pair.Count == 2) ? KitJson.NumOf(pair[1]) : null;
                if (!lo.HasValue || !hi.HasValue)
                {
                    c.Note("land." + kn.Key + " not [lo, hi] (the default)");
                    continue; // stock inherited
                }
                // Each end is clamped into the knob's [Min, Max] on its own, then an inverted pair
                // is closed by raising hi. With bounds [0,1], [1.5, 0.3] becomes lo 1, hi 0.3,
                // then [1, 1], with two notes.
                double l = Math.Max(kn.Min, Math.Min(kn.Max, lo.Value));
                double h = Math.Max(kn.Min, Math.Min(kn.Max, hi.Value));
                if (l != lo.Value || h != hi.Value) c.Note("land." + kn.Key + " clamped");
                if (h < l) { c.Note("land." + kn.Key + " hi under lo"); h = l; }
                kn.Set(L, new LandRange(l, h));
            }
            L.StreamOdds = c.Num(d, "streamOdds", L.StreamOdds, 0.0, 1.0, "land.streamOdds");
            L.RimPondOdds = c.Num(d, "rimPondOdds", L.RimPondOdds, 0.0, 1.0, "land.rimPondOdds");
            // A wrong-length array is noted but still read. Only the first nine entries are used,
            // and slots the file does not supply, or supplies as non-numbers, keep their current
            // values.
            var wj = KitJson.Arr(d, "weights");
            if (wj != null)
            {
                if (wj.Count != 9) c.Note("land.weights not " + 9 + " numbers");
                for (int i = 0; i < 9 && i < wj.Count; i++)
                {
                    double? w = KitJson.NumOf(wj[i]);
                    if (!w.HasValue) { c.Note("land.weights[" + i + "] not a number"); continue; }
                    // Each weight is clamped to [0, MaxFootR]; e.g. -2 becomes 0 with a note.
                    double t = Math.Max(0.0, Math.Min(MaxFootR, w.Value));
                    if (t != w.Value) c.Note("land.weights[" + i + "] clamped");
                    L.Weights[i] = t;
                }
            }
            else if (KitJson.Has(d, "weights") && d["weights"] != null)
                c.Note("land.weights not an array");
            // Family is a whole number in 0..4, rounded half up by Int.
            L.Family = c.Int(d, "family", L.Family, 0, 4, "land.family");
            return L;
        }

        private static ThemeLook Look(Ctx c, Dictionary<string, object> j, string key)
        {
            // An absent key quietly gives the stock look, and a present non-object is noted and
            // does the same. Each present field is then checked on its own, so one bad colour does
            // not discard the rest of the look.
            var d = KitJson.Obj(j, key);
            if (d == null) { if (KitJson.Has(j, key) && j[key] != null) c.Note(key + " not an object"); return DefaultLook(); }
            var lk = DefaultLook();
            lk.Top = c.Color(d, "top", lk.Top, key + ".top");
            lk.Mid = c.Color(d, "mid", lk.Mid, key + ".mid");
            lk.Horiz = c.Color(d, "horiz", lk.Horiz, key + ".horiz");
            lk.Dome = c.Num(d, "dome", lk.Dome, 0.0, 4.0, key + ".dome");
            lk.NebCount = c.Int(d, "nebCount", lk.NebCount, 0, MaxNebCount, key + ".nebCount");
            lk.NebDensity = c.Num(d, "nebDensity", lk.NebDensity, 0.0, 4.0, key + ".nebDensity");
            lk.NebSoft = c.Num(d, "nebSoft", lk.NebSoft, 0.0, 4.0, key + ".nebSoft");
            lk.StarCount = c.Int(d, "starCount", lk.StarCount, 0, MaxStarCount, key + ".starCount");
            lk.StarBright = c.Num(d, "starBright", lk.StarBright, 0.0, 4.0, key + ".starBright");
            // starSize uses NumOr, so zero or absent gives 1.
            lk.StarSize = c.NumOr(d, "starSize", DStarSize, 0.05, MaxFootR, key + ".starSize");
            lk.Key = c.Color(d, "key", lk.Key, key + ".key");
            lk.KeyI = c.Num(d, "keyI", lk.KeyI, 0.0, MaxFootR, key + ".keyI");
            lk.Amb = c.Color(d, "amb", lk.Amb, key + ".amb");
            lk.AmbI = c.Num(d, "ambI", lk.AmbI, 0.0, MaxFootR, key + ".ambI");
            lk.Rim = c.Color(d, "rim", lk.Rim, key + ".rim");
            lk.RimI = c.Num(d, "rimI", lk.RimI, 0.0, MaxFootR, key + ".rimI");
            lk.Glow = c.Num(d, "glow", lk.Glow, 0.0, 3.0, key + ".glow");
            return lk;
        }

        private static FillCat[] Cats(Ctx c, Dictionary<string, object> j, string key)
        {
            var arr = KitJson.Arr(j, key);
            // A non-array value is noted. Either way the result is an empty list, not the previous
            // cats.
            if (arr == null) { if (KitJson.Has(j, key) && j[key] != null) c.Note(key + " not an array"); return new FillCat[0]; }
            var list = new List<FillCat>();
            for (int i = 0; i < arr.Count; i++)
            {
                // The cap is tested before each element against cats already kept, so dropped
                // entries do not use up slots. Once 16 are kept, the loop stops with one note even
                // if every remaining entry would have been dropped.
                if (list.Count >= MaxCats) { c.Note(key + " capped at " + MaxCats); break; }
                string P = key + "[" + i + "]";
                var d = arr[i] as Dictionary<string, object>;
                // Non-object entries are dropped, and later entries are still read.
                if (d == null) { c.Note(P + " not an object (dropped)"); continue; }
                var cat = new FillCat { Name = c.Text(d, "name", MaxCatName, P + ".name") };
                // Each tag stays null when absent, or becomes a CleanText-limited string.
                cat.Pos = c.Tag(d, "pos", P);
                cat.KTag = c.Tag(d, "kTag", P);
                cat.TS = c.Tag(d, "ts", P);
                cat.TH = c.Tag(d, "th", P);
                cat.TW = c.Tag(d, "tw", P);
                cat.TX = c.Tag(d, "tx", P);
                cat.TZ = c.Tag(d, "tz", P);
                cat.THue = c.Tag(d, "tHue", P);
                cat.TSat = c.Tag(d, "tSat", P);
                cat.TR = c.Tag(d, "tr", P);
                cat.TV = c.Tag(d, "tv", P);
                cat.Base = c.Int(d, "base", cat.Base, 0, MaxBase, P + ".base");
                cat.Bank = c.Bool(d, "bank", cat.Bank, P + ".bank");
                cat.Centres = c.Int(d, "centres", cat.Centres, 0, MaxCentres, P + ".centres");
                cat.Spread = c.Num(d, "spread", cat.Spread, 0.0, MaxSpread, P + ".spread");
                cat.Coherence = c.Num(d, "coherence", cat.Coherence, 0.0, 1.0, P + ".coherence");
                cat.Front = c.Bool(d, "front", cat.Front, P + ".front");
                cat.Once = c.Bool(d, "once", cat.Once, P + ".once");
                // A missing or non-array kinds member leaves the list empty, so the cat is dropped
                // below.
                var karr = KitJson.Arr(d, "kinds");
                var kinds = new List<FillKind>();
                if (karr != null) for (int k = 0; k < karr.Count; k++)
                {
                    if (kinds.Count >= MaxKinds) { c.Note(P + ".kinds capped at " + MaxKinds); break; }
                    // Kind returns null for a non-object as well as for an unknown k, so both are
                    // reported with the same note.
                    FillKind kd = Kind(c, karr[k] as Dictionary<string, object>, P + ".kinds[" + k + "]");
                    if (kd != null) kinds.Add(kd); else c.Note(P + ".kinds[" + k + "] dropped (k not a kit name)");
                }
                // A cat with no usable kind is discarded whole, including the tags and numbers
                // already read for it.
                if (kinds.Count == 0) { c.Note(P + " has no kind (dropped)"); continue; }
                cat.Kinds = kinds.ToArray();
                list.Add(cat);
            }
            return list.ToArray();
        }

        private static FillKind Kind(Ctx c, Dictionary<string, object> d, string P)
        {
            // A non-object kind entry arrives here as null.
            if (d == null) return null;
            string name = KitJson.Str(d, "k");
            // The kind name must pass IsKind, otherwise the whole kind is rejected.
            if (!ValeLayoutJson.IsKind(name)) return null;
            var kd = new FillKind { K = name };
            // upto is clamped into [0, 2] and footR into [0, MaxFootR].
            kd.Upto = c.Num(d, "upto", kd.Upto, 0.0, 2.0, P + ".upto");
            kd.FootR = c.Num(d, "footR", kd.FootR, 0.0, MaxFootR, P + ".footR");
            // The Fld argument picks the bounds DrawOf and DrawLegal apply to each slot: three
            // size slots, two lean slots, then hue, saturation and brightness.
            kd.S = DrawOf(c, d, "s", Fld.Scale, P);
            kd.H = DrawOf(c, d, "h", Fld.Scale, P);
            kd.W = DrawOf(c, d, "w", Fld.Scale, P);
            kd.Tx = DrawOf(c, d, "tx", Fld.Lean, P);
            kd.Tz = DrawOf(c, d, "tz", Fld.Lean, P);
            kd.Hue = DrawOf(c, d, "hue", Fld.Hue, P);
            kd.Sat = DrawOf(c, d, "sat", Fld.Sat, P);
            kd.Br = DrawOf(c, d, "br", Fld.Bright, P);
            return kd;
        }

        /// <summary>
        /// Slot categories that Range maps to bounds. Hue has no case of its own and takes Range's
        /// default.
        /// </summary>
        private enum Fld { Scale, Lean, Hue, Sat, Bright }

        /// <summary>A slot's source range [lo, hi], and whether centred and jitter
        /// draws are allowed in it.</summary>
        private static void Range(Fld f, out double lo, out double hi, out bool cen, out bool jv)
        {
            switch (f)
            {
                // Scale stays in [0.01, 60] and cannot be centred. Lean covers [-π, π]. Sat is [0,
                // 1] with neither centred nor jitter draws. Bright is [0, 4]. Hue takes the wide
                // ±1000 default with both allowed.
                case Fld.Scale: lo = 0.01; hi = MaxSpread; cen = false; jv = true; break;
                case Fld.Lean: lo = -Math.PI; hi = Math.PI; cen = true; jv = true; break;
                case Fld.Sat: lo = 0.0; hi = 1.0; cen = false; jv = false; break;
                case Fld.Bright: lo = 0.0; hi = 4.0; cen = false; jv = true; break;
                default: lo = -MaxDrawAbs; hi = MaxDrawAbs; cen = true; jv = true; break;
            }
        }

        /// <summary>Does Draw d stay inside its slot's range?</summary>
        private static bool DrawLegal(Draw d, Fld f)
        {
            double lo, hi, x;
            bool cen, jv;
            Range(f, out lo, out hi, out cen, out jv);
            // A NaN or infinite parameter fails every mode before the switch.
            if (double.IsNaN(d.A) || double.IsInfinity(d.A) || double.IsNaN(d.B) || double.IsInfinity(d.B))
                return false;
            switch (d.Mode)
            {
                // none and jv carry no parameters, so both A and B must be zero; jv is also
                // refused where the slot forbids jitter.
                case ModeNone: return d.A == 0.0 && d.B == 0.0;
                case ModeJv: return jv && d.A == 0.0 && d.B == 0.0;
                // B must be zero and A inside the slot. A Sat const of 0.5 passes; 1.2 fails.
                case ModeConst: return d.B == 0.0 && d.A >= lo && d.A <= hi;
                case ModeCen:
                    // Centred draws are refused for Scale and Sat. The size limit is 2π for Lean
                    // and 1000 elsewhere, independent of lo and hi.
                    if (!cen || d.B != 0.0) return false;
                    x = Math.Abs(d.A);
                    return x <= (f == Fld.Lean ? 2.0 * Math.PI : MaxDrawAbs);
                case ModeLin:
                    // Hue lin only bounds the size of A and B. Other slots need both ends, A and
                    // A+B, inside [lo, hi]: Scale lin(1, 70) reaches 71 > 60 and fails, while
                    // lin(40, -10) spans 40..30 and passes.
                    if (f == Fld.Hue) return Math.Abs(d.A) <= MaxDrawAbs && Math.Abs(d.B) <= MaxDrawAbs;
                    return d.A >= lo && d.A <= hi && d.A + d.B >= lo && d.A + d.B <= hi;
                default: return false;
            }
        }

        private static Draw DrawOf(Ctx c, Dictionary<string, object> d, string key, Fld f, string P)
        {
            // An absent or null key gives Draw.None without a note, the same value the writer
            // turns into ["none"].
            if (!d.TryGetValue(key, out object v) || v == null) return Draw.None; // omitted: stock
            string where = P + "." + key;
            var tup = v as List<object>;
            // The mode is the index of the first element's string in DrawModes. A non-array, an
            // empty array, a non-string first element or an unknown name gives -1.
            int mode = (tup != null && tup.Count >= 1 && tup[0] is string ms) ? Array.IndexOf(DrawModes, ms) : -1;
            if (mode < 0) { c.Note(where + " not a draw"); return Draw.None; }
            // Missing or non-number parameters read as null. Elements past the third are ignored.
            double? x = tup.Count >= 2 ? KitJson.NumOf(tup[1]) : null;
            double? y = tup.Count >= 3 ? KitJson.NumOf(tup[2]) : null;
            Draw r;
            switch (mode)
            {
                // none ignores any arguments given with it.
                case 0: return Draw.None;
                case 4: r = Draw.Jv; break;
                case 1:
                    if (!x.HasValue) { c.Note(where + " needs a number"); return Draw.None; }
                    r = Draw.Const(x.Value); break;
                case 3:
                    if (!x.HasValue) { c.Note(where + " needs a number"); return Draw.None; }
                    r = Draw.Cen(x.Value); break;
                // Index 2, lin, the only mode that needs two numbers.
                default:
                    if (!x.HasValue || !y.HasValue) { c.Note(where + " needs two numbers"); return Draw.None; }
                    r = Draw.Lin(x.Value, y.Value); break;
            }
            // A legal draw is returned as built. Otherwise one repair is tried per mode before
            // falling back to Draw.None.
            if (DrawLegal(r, f)) return r;
            double lo, hi;
            bool cen, jv;
            Range(f, out lo, out hi, out cen, out jv);
            // const is repaired by clamping A into [lo, hi]; B is already zero. A Sat const of 1.4
            // becomes const 1 with a note.
            if (r.Mode == ModeConst)
            {
                c.Note(where + " clamped");
                r.A = Math.Max(lo, Math.Min(hi, r.A));
                return r;
            }
            // Centred draws are repaired only in slots that allow them, by clamping A to ±2π for
            // Lean or ±1000 otherwise.
            if (r.Mode == ModeCen && cen)
            {
                double mx = f == Fld.Lean ? 2.0 * Math.PI : MaxDrawAbs;
                c.Note(where + " clamped");
                r.A = Math.Max(-mx, Math.Min(mx, r.A));
                return r;
            }
            // Only hue lin is reshaped, by clamping A and B each into ±1000. A lin draw in any
            // other slot that leaves its range, such as Scale lin(1, 70), is replaced by Draw.None
            // instead.
            if (r.Mode == ModeLin && f == Fld.Hue)
            {
                c.Note(where + " clamped");
                r.A = Math.Max(lo, Math.Min(hi, r.A));
                r.B = Math.Max(lo, Math.Min(hi, r.B));
                return r;
            }
            // Reached for jv in Sat, cen in Scale or Sat, and lin outside its range in a non-hue
            // slot.
            c.Note(where + " could leave its range (the default draw)");
            return Draw.None;
        }

        /// <summary>
        /// Non-strings and unknown kind names are counted and reported as one total. Kept entries
        /// stay in file order.
        /// </summary>
        private static string[] Kinds(Ctx c, Dictionary<string, object> j, string key, int max)
        {
            var arr = KitJson.Arr(j, key);
            if (arr == null) { if (KitJson.Has(j, key) && j[key] != null) c.Note(key + " not an array"); return new string[0]; }
            var list = new List<string>();
            int bad = 0;
            for (int i = 0; i < arr.Count; i++)
            {
                // The cap counts kept entries only, tested before each element, as in Cats.
                if (list.Count >= max) { c.Note(key + " capped at " + max); break; }
                var s = arr[i] as string;
                if (ValeLayoutJson.IsKind(s)) list.Add(s); else bad++;
            }
            if (bad > 0) c.Note(key + ": " + bad + " not kit names (dropped)");
            return list.ToArray();
        }

        /// <summary>
        /// Without allowed, each entry must be a colour. Every fallback returns a clone of dflt, so
        /// the result is never the caller's own array.
        /// </summary>
        private static string[] Words(Ctx c, Dictionary<string, object> j, string key, int max, string[] dflt, string[] allowed)
        {
            var arr = KitJson.Arr(j, key);
            if (arr == null)
            {
                if (KitJson.Has(j, key) && j[key] != null) c.Note(key + " not an array");
                return (string[])dflt.Clone();
            }
            var list = new List<string>();
            int bad = 0;
            for (int i = 0; i < arr.Count; i++)
            {
                if (list.Count >= max) { c.Note(key + " capped at " + max); break; }
                var s = arr[i] as string;
                // A null allowed means any string IsColor accepts; otherwise the string must be in
                // allowed.
                bool ok = s != null && (allowed != null ? Array.IndexOf(allowed, s) >= 0 : ValeLayoutJson.IsColor(s));
                if (ok) list.Add(s); else bad++;
            }
            if (bad > 0) c.Note(key + ": " + bad + " dropped");
            // An empty result falls back to a copy of dflt, keeping the list non-empty as Check
            // requires. This covers both a literal [] and a list whose entries were all dropped.
            if (list.Count == 0) { c.Note(key + " empty (the default)"); return (string[])dflt.Clone(); }
            return list.ToArray();
        }

        // ------------------------------------------------------------------ L E G A L

        /// <summary>Is every field inside its legal range? problem names the first
        /// one that is not (or the fault the check hit).</summary>
        public static bool IsLegal(ThemeSpec t, out string problem)
        {
            problem = null;
            // Check changes nothing. An exception is turned into a "check fault" message, so
            // IsLegal returns false instead of throwing.
            try { problem = Check(t); }
            catch (Exception e) { problem = "check fault " + e.GetType().Name; }
            return problem == null;
        }

        private static string R(double v, double min, double max, string name)
        {
            // Returns null when v is finite and inside [min, max], else a message such as "d
            // outside [0,4]". Results chain with ??, so the first failure in a chain wins.
            return (double.IsNaN(v) || double.IsInfinity(v) || v < min || v > max)
                ? name + " outside [" + min + "," + max + "]" : null;
        }

        private static string Check(ThemeSpec t)
        {
            if (t == null) return "null spec";
            // Same name rule as ParseRoot: empty, or an id.
            if (t.Name == null || (t.Name.Length > 0 && !ValeLayoutJson.IsId(t.Name))) return "name";
            // Label must already be what CleanText would produce at MaxLabel; any text CleanText
            // would change counts as illegal.
            if (t.Label == null || t.Label != ValeLayoutJson.CleanText(t.Label, MaxLabel)) return "label";
            if (!ValeLayoutJson.IsKitRef(t.Kit)) return "kit";
            // The order of this chain decides which problem is reported first. countMax and
            // targetMax are bounded below by their mins, so inverted pairs fail here.
            string e = R(t.D, 0.0, MaxD, "d")
                ?? R(t.CountMin, 0, MaxCount, "countMin") ?? R(t.CountMax, t.CountMin, MaxCount, "countMax")
                ?? R(t.TargetMin, 0, MaxCount, "targetMin") ?? R(t.TargetMax, t.TargetMin, MaxCount, "targetMax")
                ?? R(t.CoverDensMin, 0.0, MaxCoverDens, "coverDensMin") ?? R(t.CoverDensMax, t.CoverDensMin, MaxCoverDens, "coverDensMax")
                ?? R(t.SignatureMin, 0.0, 1.0, "signatureMin");
            if (e != null) return e;
            // Unlike shapes and grounds, an empty signature is legal; only null or an over-long
            // list fails.
            if (t.Signature == null || t.Signature.Length > MaxSignature) return "signature";
            foreach (string s in t.Signature) if (!ValeLayoutJson.IsKind(s)) return "signature kind";
            string e2 = CheckCats(t.Cats, "cats") ?? CheckCats(t.Cover, "cover");
            if (e2 != null) return e2;
            // Shapes must be non-empty, at most MaxShapes long, and drawn from ShapeNames.
            if (t.Shapes == null || t.Shapes.Length == 0 || t.Shapes.Length > MaxShapes) return "shapes";
            foreach (string s in t.Shapes) if (Array.IndexOf(ShapeNames, s) < 0) return "shape";
            if (t.Grounds == null || t.Grounds.Length == 0 || t.Grounds.Length > MaxGrounds) return "grounds";
            foreach (string s in t.Grounds) if (!ValeLayoutJson.IsColor(s)) return "ground";
            // Pad colour and pattern word share one message.
            if (!ValeLayoutJson.IsColor(t.Pad) || Array.IndexOf(PatternNames, t.Pattern) < 0) return "pad / pattern";
            string e3 = R(t.NebHueA, 0.0, 360.0, "nebHueA") ?? R(t.NebHueB, 0.0, 360.0, "nebHueB")
                ?? R(t.NebHueC, 0.0, 360.0, "nebHueC")
                ?? CheckLook(t.Night, "night") ?? CheckLook(t.Golden, "golden") ?? CheckLook(t.Day, "day");
            if (e3 != null) return e3;
            if (Array.IndexOf(FieldStyleNames, t.FieldStyle) < 0 || !ValeLayoutJson.IsColor(t.FieldColor)
                || !ValeLayoutJson.IsColor(t.GrassColor) || !ValeLayoutJson.IsColor(t.CircuitColor)
                || !ValeLayoutJson.IsColor(t.RiverColor)) return "field / grass / circuit / river words";
            // Last chain, ending with CheckLand. CheckLand returns null for a missing land, so
            // Land is optional.
            return R(t.FieldHeight, 0.5, 200.0, "fieldHeight") ?? R(t.FieldOpacity, 0.0, 1.0, "fieldOpacity")
                ?? R(t.FieldPulse, 0.0, 5.0, "fieldPulse") ?? R(t.FieldGrid, 0.0, 2.0, "fieldGrid")
                ?? R(t.FieldCornerR, 0.0, 1.0, "fieldCornerR")
                ?? R(t.GrassCoverage, 0.0, 1.0, "grassCoverage") ?? R(t.GrassBladeH, 0.05, 5.0, "grassBladeH")
                ?? R(t.GrassBladeW, 0.05, 5.0, "grassBladeW") ?? R(t.GrassVariance, 0.0, 4.0, "grassVariance")
                ?? R(t.GrassDens, 0.0, 4.0, "grassDens")
                ?? R(t.CircuitDensity, 0.06, 4.3, "circuitDensity") ?? R(t.CircuitSpeed, 0.0, MaxFootR, "circuitSpeed")
                ?? R(t.RiverW0, 0.1, MaxFootR, "riverW0") ?? R(t.RiverWR, 0.0, MaxFootR, "riverWR")
                ?? R(t.RiverSpeed, 0.01, MaxFootR, "riverSpeed")
                ?? R(t.AtmosStars, 0.0, 5.0, "atmosStars") ?? R(t.AtmosPlanets, 0.0, 12.0, "atmosPlanets")
                ?? R(t.AtmosCodeRain, 0.0, 1.0, "atmosCodeRain")
                ?? R(t.DfDensity, 0.0, 5.0, "dfDensity") ?? R(t.DfClustering, 0.0, 1.0, "dfClustering")
                ?? R(t.DfBrightness, 0.0, 4.0, "dfBrightness") ?? R(t.DfSize, 0.0, 5.0, "dfSize")
                ?? R(t.DfNebCount, 0.0, MaxDfNebCount, "dfNebCount")
                ?? R(t.DfHueA, 0.0, 360.0, "dfHueA") ?? R(t.DfHueB, 0.0, 360.0, "dfHueB") ?? R(t.DfHueC, 0.0, 360.0, "dfHueC")
                ?? R(t.DfBright, 0.0, 4.0, "dfBright") ?? R(t.Wind, -5.0, 5.0, "wind")
                ?? CheckLand(t.Land);
        }

        /// <summary>Each knob inside its range, nine weights, odds and family.</summary>
        private static string CheckLand(LandSpec L)
        {
            // A missing land overlay is legal, unlike a missing look.
            if (L == null) return null;
            foreach (LandSpec.Knob kn in LandSpec.Knobs)
            {
                LandRange r = kn.Get(L);
                // hi is bounded below by lo, the rule ParseLand enforces by raising hi.
                string e = R(r.Lo, kn.Min, kn.Max, "land." + kn.Key + ".lo")
                    ?? R(r.Hi, r.Lo, kn.Max, "land." + kn.Key + ".hi");
                if (e != null) return e;
            }
            // Exactly nine finite weights in [0, MaxFootR] are required.
            if (L.Weights == null || L.Weights.Length != 9) return "land.weights";
            for (int i = 0; i < 9; i++)
            {
                string e = R(L.Weights[i], 0.0, MaxFootR, "land.weights");
                if (e != null) return e;
            }
            return R(L.StreamOdds, 0.0, 1.0, "land.streamOdds") ?? R(L.RimPondOdds, 0.0, 1.0, "land.rimPondOdds")
                ?? R(L.Family, 0, 4, "land.family");
        }

        private static string CheckLook(ThemeLook l, string P)
        {
            // Every look must be present, since Parse always fills all three.
            if (l == null) return P + " null";
            if (!ValeLayoutJson.IsColor(l.Top) || !ValeLayoutJson.IsColor(l.Mid) || !ValeLayoutJson.IsColor(l.Horiz)
                || !ValeLayoutJson.IsColor(l.Key) || !ValeLayoutJson.IsColor(l.Amb) || !ValeLayoutJson.IsColor(l.Rim))
                return P + " colour";
            return R(l.Dome, 0.0, 4.0, P + ".dome")
                ?? R(l.NebCount, 0, MaxNebCount, P + ".nebCount") ?? R(l.NebDensity, 0.0, 4.0, P + ".nebDensity")
                ?? R(l.NebSoft, 0.0, 4.0, P + ".nebSoft")
                ?? R(l.StarCount, 0, MaxStarCount, P + ".starCount") ?? R(l.StarBright, 0.0, 4.0, P + ".starBright")
                ?? R(l.StarSize, 0.05, MaxFootR, P + ".starSize")
                ?? R(l.KeyI, 0.0, MaxFootR, P + ".keyI") ?? R(l.AmbI, 0.0, MaxFootR, P + ".ambI")
                ?? R(l.RimI, 0.0, MaxFootR, P + ".rimI") ?? R(l.Glow, 0.0, 3.0, P + ".glow");
        }

        /// <summary>cats/cover: counts, names, tags, at least one kind per cat,
        /// numeric fields inside their ranges and every draw inside its slot's
        /// range.</summary>
        private static string CheckCats(FillCat[] cats, string P)
        {
            // A null array or more than 16 entries fails. An empty array is legal.
            if (cats == null || cats.Length > MaxCats) return P + " count";
            for (int i = 0; i < cats.Length; i++)
            {
                FillCat c = cats[i];
                string Q = P + "[" + i + "]";
                // A null cat is reported as a kinds problem, since every cat needs 1..32 kinds.
                if (c == null || c.Kinds == null || c.Kinds.Length == 0 || c.Kinds.Length > MaxKinds) return Q + " kinds";
                if (c.Name == null || c.Name != ValeLayoutJson.CleanText(c.Name, MaxCatName)) return Q + ".name";
                string[] tags = new[] { c.Pos, c.KTag, c.TS, c.TH, c.TW, c.TX, c.TZ, c.THue, c.TSat, c.TR, c.TV };
                // Null tags are allowed. A non-null tag must be unchanged by CleanText at MaxTag.
                foreach (string t in tags) if (t != null && t != ValeLayoutJson.CleanText(t, MaxTag)) return Q + " tag";
                string e = R(c.Base, 0.0, MaxBase, Q + ".base") ?? R(c.Centres, 0, MaxCentres, Q + ".centres")
                    ?? R(c.Spread, 0.0, MaxSpread, Q + ".spread") ?? R(c.Coherence, 0.0, 1.0, Q + ".coherence");
                if (e != null) return e;
                for (int k = 0; k < c.Kinds.Length; k++)
                {
                    FillKind kd = c.Kinds[k];
                    string R2 = Q + ".kinds[" + k + "]";
                    if (kd == null || !ValeLayoutJson.IsKind(kd.K)) return R2 + ".k";
                    e = R(kd.Upto, 0.0, 2.0, R2 + ".upto") ?? R(kd.FootR, 0.0, MaxFootR, R2 + ".footR");
                    if (e != null) return e;
                    // Each draw slot is checked with the same Fld category that Kind uses when
                    // parsing it.
                    if (!DrawLegal(kd.S, Fld.Scale) || !DrawLegal(kd.H, Fld.Scale) || !DrawLegal(kd.W, Fld.Scale)
                        || !DrawLegal(kd.Tx, Fld.Lean) || !DrawLegal(kd.Tz, Fld.Lean)
                        || !DrawLegal(kd.Hue, Fld.Hue) || !DrawLegal(kd.Sat, Fld.Sat) || !DrawLegal(kd.Br, Fld.Bright))
                        return R2 + " draw";
                }
            }
            return null;
        }

        // ------------------------------------------------------------------ P A R S E  H E L P E R S

        /// <summary>One parse's accumulating warnings, and field readers. Every
        /// reader accepts a null dictionary and then returns its default.</summary>
        private sealed class Ctx
        {
            /// <summary>
            /// Notes in the order they were recorded, so the summary lists earlier repairs first.
            /// </summary>
            private readonly List<string> _w = new List<string>();

            public void Note(string m) { _w.Add(m); }

            public string Summary()
            {
                if (_w.Count == 0) return "";
                // The header counts every note, but only the first 16 are listed, with MaxCats
                // reused as the limit. For example, 20 notes give 16 entries followed by "; +4
                // more".
                var sb = new StringBuilder("theme sanitized (" + _w.Count + "): ");
                for (int i = 0; i < _w.Count && i < MaxCats; i++) { if (i > 0) sb.Append("; "); sb.Append(_w[i]); }
                if (_w.Count > MaxCats) sb.Append("; +" + (_w.Count - MaxCats) + " more");
                return sb.ToString();
            }

            /// <summary>A number clamped into [min,max]; absent = default; a non-number
            /// or non-finite value is noted and reads as the default.</summary>
            public double Num(Dictionary<string, object> d, string key, double dflt, double min, double max, string path)
            {
                // Absent or JSON null silently gives the default; only wrong-type, non-finite or
                // out-of-range values are noted. An out-of-range value returns the nearer bound:
                // with [0, 4], 7 returns 4.
                if (d == null || !d.TryGetValue(key, out object v) || v == null) return dflt;
                // Numbers must arrive as double, so a quoted "3" is noted and reads as the
                // default.
                if (!(v is double)) { Note(path + " not a number"); return dflt; }
                double x = (double)v;
                if (double.IsNaN(x) || double.IsInfinity(x)) { Note(path + " not finite"); return dflt; }
                if (x < min) { Note(path + " clamped"); return min; }
                if (x > max) { Note(path + " clamped"); return max; }
                return x;
            }

            /// <summary>As Num, but an explicit 0 reads as the default (and is not
            /// noted).</summary>
            public double NumOr(Dictionary<string, object> d, string key, double dflt, double min, double max, string path)
            {
                if (d == null || !d.TryGetValue(key, out object v) || v == null) return dflt;
                // An explicit zero short-circuits to the default before Num runs, so it is neither
                // clamped nor noted.
                if (v is double && (double)v == 0.0) return dflt;
                return Num(d, key, dflt, min, max, path);
            }

            public int Int(Dictionary<string, object> d, string key, int dflt, int min, int max, string path)
            {
                // Num clamps first, so with integer bounds the rounded result stays inside them.
                // Rounding is half up: 2.5 becomes 3 and 2.4 becomes 2.
                return (int)Math.Floor(Num(d, key, dflt, min, max, path) + 0.5);
            }

            public bool Bool(Dictionary<string, object> d, string key, bool dflt, string path)
            {
                if (d == null || !d.TryGetValue(key, out object v) || v == null) return dflt;
                // Only JSON booleans count; strings such as "true" and the numbers 0 and 1 are
                // noted and read as the default.
                if (v is bool) return (bool)v;
                Note(path + " not true / false");
                return dflt;
            }

            public string Color(Dictionary<string, object> d, string key, string dflt, string path)
            {
                if (d == null || !d.TryGetValue(key, out object v) || v == null) return dflt;
                var s = v as string;
                // A bad colour is noted and the previous value is kept, not blanked.
                if (s == null || !ValeLayoutJson.IsColor(s)) { Note(path + " not a #rgb/#rrggbb colour"); return dflt; }
                return s;
            }

            public string Enum(Dictionary<string, object> d, string key, string dflt, string path, string[] allowed)
            {
                if (d == null || !d.TryGetValue(key, out object v) || v == null) return dflt;
                var s = v as string;
                // Matching is exact string equality, so "Aurora" is not accepted for "aurora".
                if (s != null && Array.IndexOf(allowed, s) >= 0) return s;
                Note(path + " not one of " + string.Join("|", allowed));
                return dflt;
            }

            public string Text(Dictionary<string, object> d, string key, int max, string path)
            {
                // Absence reads as empty text with no note, unlike Tag, which returns null.
                if (d == null || !d.TryGetValue(key, out object v) || v == null) return "";
                var s = v as string;
                if (s == null) { Note(path + " not a string"); return ""; }
                // The cleaned text is kept even when it differs from the input; the note only
                // records that a change was made.
                string c = ValeLayoutJson.CleanText(s, max);
                if (c != s) Note(path + " cleaned");
                return c;
            }

            public string Tag(Dictionary<string, object> d, string key, string P)
            {
                // Absent tags stay null, which keeps them distinct from empty strings through a
                // write and re-read.
                if (d == null || !d.TryGetValue(key, out object v) || v == null) return null;
                var s = v as string;
                if (s == null) { Note(P + "." + key + " not a string"); return null; }
                string c = ValeLayoutJson.CleanText(s, MaxTag);
                if (c != s) Note(P + "." + key + " cleaned");
                return c;
            }
        }
    }
}

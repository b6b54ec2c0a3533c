/*
 * Reads habitat layout JSON into a ValeLayout, repairing every field it reads into a fixed range.
 * It can also check a layout against those same ranges and write one back as JSON in a fixed
 * order. Parse starts from a default layout and passes the decoded root to ParseRoot. ParseRoot
 * fills the v3 fields, the optional env block, the physics tuning and the placed things. Only when
 * v is exactly 4 does it call ParseV4, which reaches the ground through ParseGround and
 * ParseFrontier. Each repair is recorded in a per-call Ctx notebook that becomes the warning text,
 * IsLegal runs the Check family over the bounds the parsers clamp to, and ToJson with its Write
 * helpers emits keys in a fixed order with ordinally sorted override keys so equal layouts give
 * equal text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Buddies.Core;

namespace Buddies.Habitat.Kit
{
    /// <summary>
    /// The habitat's layout on disk. v3: `{v, seed, tod, dens, buddy, env?, phys, placed[], origin?}`.
    /// v4 adds `name, theme, kit, home, bookmarks[], slots[], meta{lab, made}, heart[], pond[],
    /// meadows[], ground{}, buddies`. Three laws:
    ///
    /// 1. No exception crosses this boundary. A missing file, wrong types, levels that do not exist,
    ///    placements of kinds that do not: bad input degrades, it never throws. Every malformed field
    ///    drops to its default and the rest stands; a JSON root that is not an object is "no layout".
    /// 2. Every number that lands is finite and inside its documented range.
    /// 3. No `Unity.*` type ever.
    /// </summary>
    public static class ValeLayoutJson
    {
        /// <summary>The wire caps, exported so every quota prints the same number it enforces.</summary>
        public const int MaxPlaced = 4000;

        /// <summary>
        /// Caps on list sizes, string lengths and coordinate ranges, shared by the parsers, the
        /// legality checks and the writer, so changing one value changes what every side enforces.
        /// MaxXZ bounds every x and z coordinate, and MinY..MaxY bounds the optional y of a placed
        /// thing. The View*, Pond* and Meadow* pairs bound camera views, the pond radius and meadow
        /// radius and height. MaxOverrides also caps the ground giants, and MaxPlaced also caps a
        /// sky's star count.
        /// </summary>
        public const int MaxPaths = 64;
        public const int MaxPathPoints = 512;
        public const int MaxKindLen = 32;
        public const int MaxNote = 200;
        public const int MaxSeedLen = 64;
        public const int MaxOverrides = 256;
        public const double MaxXZ = 1000d;
        public const double MinY = -100d;
        public const double MaxY = 500d;
        public const int MaxName = 48;
        public const int MaxIdLen = 24;
        public const int MaxMeta = 48;
        public const int MaxBookmarks = 8;
        public const int MaxSlots = 16;
        public const double ViewPhiMin = 0.05;
        public const double ViewPhiMax = 1.6;
        public const double ViewRadiusMin = 2d;
        public const double ViewRadiusMax = 140d;
        public const double ViewTargetMax = 1000d;
        public const double PondRMin = 2d;
        public const double PondRMax = 40d;
        public const double MeadowRMin = 1d;
        public const double MeadowRMax = 120d;
        public const double MeadowHMin = 0.2;
        public const double MeadowHMax = 4d;
        public const int MaxMeadows = 16;

        /// <summary>
        /// The only accepted values for a slot hint's bp. Both the slot parser and CheckV4 look
        /// values up here with Array.IndexOf, so a null or unknown bp gives -1 and the slot is
        /// dropped or refused.
        /// </summary>
        public static readonly string[] SlotKeys = { "path", "shelter" };

        /// <summary>
        /// Bad input does not reach the caller as an exception: the work runs inside a try, and a
        /// fault of any kind swaps the half-filled layout for a new default and adds one note. A
        /// null result from KitJson.Parse, or a root that is not an object, also ends with the
        /// default layout. The warning is empty when nothing needed repair; otherwise it is the Ctx
        /// summary.
        /// </summary>
        public static ValeLayout Parse(string json, out string warning)
        {
            // One notebook per call, so notes never carry over from one parse to the next.
            var W_ = new Ctx();
            ValeLayout L;
            try
            {
                L = NewDefault();
                string perr;
                // The as-cast turns an array, string or number root into null, so it takes the
                // same path as text that failed to parse; perr tells the two cases apart in the
                // note.
                var root = KitJson.Parse(json, out perr) as Dictionary<string, object>;
                if (root == null)
                {
                    W_.W.Add(perr != null ? "not JSON (" + perr + ")" : "not a JSON object");
                }
                else
                {
                    ParseRoot(W_, root, L);
                }
            }
            catch (Exception e)
            {
                W_.W.Add("sanitizer fault " + e.GetType().Name + " (defaults used)");
                // A fresh default rather than L, because ParseRoot may have stopped partway and
                // left fields taken from the bad input.
                L = NewDefault();
            }
            // The summary is taken after both paths, so notes gathered before a fault still appear
            // next to the fault note.
            warning = W_.Summary();
            return L;
        }

        /// <summary>
        /// Dens starts at 1, the same fallback ParseRoot uses for a missing dens, so the default
        /// layout and one parsed from an empty object agree on it.
        /// </summary>
        static ValeLayout NewDefault()
        {
            return new ValeLayout { Dens = 1 };
        }

        // ------------------------------------------------------------------ validators

        static readonly string[] TuneKeys = { "buddyR", "solidFactor", "solidMinR", "climbFactor",
            "climbMaxTop", "softFactor", "softMinBendTop", "cell", "deflectPasses", "brushTol",
            "backtrackSteps", "buddyH", "stepUp", "bendMax", "climbEase", "bendIn", "bendOut" };

        /// <summary>
        /// Accepts '#' followed by exactly 3 or 6 hex digits in either case: '#Fa0' and '#12abEF'
        /// pass, while '#ff00' (length 5) and 'fff' (no '#') fail. Ctx.Color and every colour check
        /// in Check rely on this one test.
        /// </summary>
        public static bool IsColor(string s)
        {
            if (s == null || (s.Length != 4 && s.Length != 7) || s[0] != '#') return false;
            for (var i = 1; i < s.Length; i++)
            {
                var c = s[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            }
            return true;
        }

        /// <summary>
        /// A kind is 1 to MaxKindLen (32) characters of lower-case ASCII letters, digits and '_',
        /// so 'tree_2' passes while 'Tree' and 'tree-2' fail. It is used for placed kinds and for
        /// classOverride keys.
        /// </summary>
        public static bool IsKind(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > MaxKindLen) return false;
            for (var i = 0; i < s.Length; i++)
                if (!((s[i] >= 'a' && s[i] <= 'z') || (s[i] >= '0' && s[i] <= '9') || s[i] == '_')) return false;
            return true;
        }

        /// <summary>
        /// Keeps printable ASCII (32..126) up to MaxSeedLen characters and skips everything else
        /// instead of rejecting the seed; null, or an input with nothing left, gives 'vale-6'.
        /// Cleaning an already cleaned seed changes nothing, which lets Check test a seed with
        /// L.Seed == CleanSeed(L.Seed).
        /// </summary>
        public static string CleanSeed(string s)
        {
            if (s == null) return "vale-6";
            var sb = new StringBuilder();
            for (var i = 0; i < s.Length && sb.Length < MaxSeedLen; i++)
            {
                var c = s[i];
                if (c >= 32 && c <= 126) sb.Append(c);
            }
            return sb.Length == 0 ? "vale-6" : sb.ToString();
        }

        /// <summary>
        /// Unlike CleanText, non-ASCII characters are kept: only control characters below 32 and
        /// DEL (127) are removed, and the result is cut at MaxNote (200) UTF-16 units. Null stays
        /// null, so an absent note stays absent, and Check compares a note to its cleaned form.
        /// </summary>
        static string CleanNote(string s)
        {
            if (s == null) return null;
            var sb = new StringBuilder();
            for (var i = 0; i < s.Length && sb.Length < MaxNote; i++)
            {
                var c = s[i];
                if (c >= 32 && c != 127) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>The record's origin: lower-case letters, digits, '_' and '-', at most <see cref="MaxKindLen"/>.</summary>
        internal static string CleanOrigin(string s)
        {
            // Null becomes the empty string, which ToJson treats as no origin and leaves out.
            // Characters outside the allowed set are skipped, not rejected: 'My-Lab!' becomes
            // 'y-ab'.
            if (s == null) return "";
            var sb = new StringBuilder();
            for (var i = 0; i < s.Length && sb.Length < MaxKindLen; i++)
            {
                var c = s[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-') sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reduces a hue into [0,1) by subtracting its floor: 2.3 gives about 0.3, and -0.25 gives
        /// -0.25 - (-1) = 0.75. For a tiny negative input the subtraction can round up to exactly
        /// 1, and the guard maps that case to 0. This keeps the upper bound open, as Check's hue
        /// limit of 0.9999999999999999 requires.
        /// </summary>
        static double Wrap01(double h)
        {
            var x = h - Math.Floor(h);
            return x >= 1 ? 0 : x;
        }

        /// <summary>Authored names and blurbs: printable ASCII only, <= max.</summary>
        public static string CleanText(string s, int max)
        {
            // Null text or a non-positive max gives '' rather than null, so callers can compare
            // the result directly. Characters outside 32..126 are skipped, and the loop stops once
            // max characters are kept; the capacity argument only sizes the builder.
            if (s == null || max <= 0) return "";
            var sb = new StringBuilder(Math.Min(s.Length, max));
            for (var i = 0; i < s.Length && sb.Length < max; i++)
            {
                var c = s[i];
                if (c >= 32 && c <= 126) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// An id is 1 to MaxIdLen (24) characters of lower-case letters, digits and '-'.
        /// Underscores, which IsKind allows, are refused here.
        /// </summary>
        public static bool IsId(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > MaxIdLen) return false;
            for (var i = 0; i < s.Length; i++)
                if (!((s[i] >= 'a' && s[i] <= 'z') || (s[i] >= '0' && s[i] <= '9') || s[i] == '-')) return false;
            return true;
        }

        /// <summary>Habitat themes: "" (inherit the device theme) or an id.</summary>
        public static bool IsThemeRef(string s)
        {
            // Null is refused but the empty string is accepted, so a theme that lands from JSON is
            // either '' or an id.
            return s != null && (s.Length == 0 || IsId(s));
        }

        /// <summary>Kit families: "base" or a valid family id.</summary>
        public static bool IsKitRef(string s)
        {
            // 'base' is tested first, so it is accepted whatever ValeThemeJson.ValidId would say
            // about it; any other value, null included, is decided by ValidId.
            return s == "base" || ValeThemeJson.ValidId(s);
        }

        /// <summary>
        /// Inputs already in [-π, π] are returned unchanged, which keeps the callers' 'wrapped'
        /// notes silent for them. Other inputs are shifted by a whole number of turns: t = 4 gives
        /// (4+π)/(2π) ≈ 1.14, floor 1, so the result is 4 - 2π ≈ -2.28. The final clamp catches
        /// floating rounding that could leave the shifted value a hair outside the range.
        /// </summary>
        public static double WrapPi(double t)
        {
            if (t >= -Math.PI && t <= Math.PI) return t;
            var v = t - Math.PI * 2 * Math.Floor((t + Math.PI) / (Math.PI * 2));
            if (v < -Math.PI) v = -Math.PI; else if (v > Math.PI) v = Math.PI;
            return v;
        }

        // ------------------------------------------------------------------ parse

        static void ParseRoot(Ctx c, Dictionary<string, object> j, ValeLayout L)
        {
            L.V = 3; // `v` is self-declared: only an exact 4 turns on the v4 fields.

            // The seed may be a string or a whole number. A finite integral double below 1e15 in
            // magnitude is printed in invariant culture, so 42 becomes '42'. The 1e15 bound keeps
            // the value an exact integer for the long conversion. A value of 1.5, an object or a
            // boolean leaves seedRaw null and adds a note.
            object sv;
            string seedRaw = null;
            if (j.TryGetValue("seed", out sv) && sv != null)
            {
                seedRaw = sv as string;
                if (seedRaw == null && sv is double)
                {
                    var d = (double)sv;
                    if (!double.IsNaN(d) && !double.IsInfinity(d) && d == Math.Floor(d) && Math.Abs(d) < 1e15)
                        seedRaw = ((long)d).ToString(CultureInfo.InvariantCulture);
                }
                if (seedRaw == null) c.Note("seed not a string");
            }
            var seed = CleanSeed(seedRaw);
            // Only a non-empty raw seed that changed is noted. An empty string silently becomes
            // the fallback seed, and a missing seed was already silent.
            if (seedRaw != null && seedRaw.Length > 0 && seed != seedRaw) c.Note("seed cleaned");
            L.Seed = seed;

            // Each scalar here falls back to its default with a note when the value has the wrong
            // type or is not an allowed word. dens is clamped into 0..4, so 7 lands as 4. buddy is
            // false only for an explicit JSON false, and an origin that is not a string cleans
            // down to ''.
            L.Tod = c.Enum(j, "tod", "day", "tod", "day", "golden", "night");
            L.Dens = c.Num(j, "dens", 1, 0, 4, "dens");
            L.Buddy = c.NotFalse(j, "buddy");
            L.Origin = CleanOrigin(KitJson.Str(j, "origin"));

            // env is all-or-nothing: ParseEnv runs only when sky, light, terrain and field are all
            // objects. Otherwise L.Env keeps the value the default layout gave it, and a note is
            // left. The optional sub-blocks such as grass are handled inside ParseEnv.
            var envObj = KitJson.Obj(j, "env");
            if (envObj != null)
            {
                var sky = KitJson.Obj(envObj, "sky");
                var light = KitJson.Obj(envObj, "light");
                var terr = KitJson.Obj(envObj, "terrain");
                var field = KitJson.Obj(envObj, "field");
                if (sky != null && light != null && terr != null && field != null)
                    L.Env = ParseEnv(c, envObj, sky, light, terr, field);
                else
                    c.Note("env incomplete (needs sky, light, terrain, field): the no-env path");
            }
            else if (KitJson.Has(j, "env") && j["env"] != null)
            {
                c.Note("env not an object");
            }

            // ParsePhys writes into the PhysTune the default layout already holds, so keys missing
            // from the file keep that object's values. A missing or non-object phys leaves it
            // untouched.
            ParsePhys(c, KitJson.Obj(j, "phys"), L.Phys);

            // Placed entries are read in order until MaxPlaced have been kept. The cap counts kept
            // entries, not input positions, so dropped entries do not use up places. Rejected
            // entries are gathered into one summary note rather than a note each. A placed value
            // that is not an array gets its own note, while null or absence is silent.
            var placed = KitJson.Arr(j, "placed");
            if (placed != null)
            {
                var bad = 0;
                for (var i = 0; i < placed.Count; i++)
                {
                    if (L.Placed.Count >= MaxPlaced)
                    {
                        c.Note("placed capped at " + MaxPlaced);
                        break;
                    }
                    var p = ParsePlaced(c, placed[i] as Dictionary<string, object>, i);
                    if (p != null) L.Placed.Add(p);
                    else bad++;
                }
                if (bad > 0) c.Note(bad + " placed entries dropped");
            }
            else if (KitJson.Has(j, "placed") && j["placed"] != null)
            {
                c.Note("placed not an array");
            }

            // Only a JSON number exactly equal to 4 switches the layout to v4. The string '4', 4.5
            // or any other value leaves V at 3, and the v4 fields are then never read, which keeps
            // them at the defaults CheckV4 demands of a v3 layout.
            object ver;
            if (j.TryGetValue("v", out ver) && ver is double && (double)ver == 4)
            {
                L.V = 4;
                ParseV4(c, j, L);
            }
        }

        /// <summary>v4 fields: name, theme, kit, camera views, slot hints, meta, heart, pond, meadows,
        /// ground and the buddy head count. Everything defaults: a v4 file without them is a v3 file.</summary>
        static void ParseV4(Ctx c, Dictionary<string, object> j, ValeLayout L)
        {
            // Each v4 field below stands alone: a wrong type adds a note and leaves that one field
            // at its default, while the others still parse.
            L.Name = Text(c, j, "name", MaxName, "name");
            object o;
            // A theme present as JSON null is skipped silently. A non-string becomes null under
            // the cast, and IsThemeRef refuses it like any other invalid value.
            if (j.TryGetValue("theme", out o) && o != null)
            {
                var s = o as string;
                if (IsThemeRef(s)) L.Theme = s;
                else c.Note("theme not 'authored' or an id");
            }

            if (j.TryGetValue("kit", out o) && o != null)
            {
                var s = o as string;
                if (IsKitRef(s)) L.Kit = s;
                else c.Note("kit not 'base' or a family id");
            }

            // home is optional. When it is an object, ParseView fills a fresh LayoutView, so keys
            // it lacks take LayoutView's own defaults.
            if (j.TryGetValue("home", out o) && o != null)
            {
                var h = o as Dictionary<string, object>;
                if (h != null) L.Home = ParseView(c, h, "home");
                else c.Note("home not an object");
            }

            // Up to MaxBookmarks (8) views are kept. A non-object entry counts as dropped, but an
            // object entry is always kept, because ParseView repairs values rather than rejecting
            // them.
            var bms = KitJson.Arr(j, "bookmarks");
            if (bms != null)
            {
                var bad = 0;
                for (var i = 0; i < bms.Count; i++)
                {
                    if (L.Bookmarks.Count >= MaxBookmarks)
                    {
                        c.Note("bookmarks capped at " + MaxBookmarks);
                        break;
                    }
                    var d = bms[i] as Dictionary<string, object>;
                    if (d != null) L.Bookmarks.Add(ParseView(c, d, "bookmarks[" + i + "]"));
                    else bad++;
                }
                if (bad > 0) c.Note(bad + " bookmarks dropped");
            }
            else if (KitJson.Has(j, "bookmarks") && j["bookmarks"] != null)
            {
                c.Note("bookmarks not an array");
            }

            var slots = KitJson.Arr(j, "slots");
            if (slots != null)
            {
                var bad = 0;
                for (var i = 0; i < slots.Count; i++)
                {
                    if (L.Slots.Count >= MaxSlots)
                    {
                        c.Note("slots capped at " + MaxSlots);
                        break;
                    }
                    // A slot needs a bp of 'path' or 'shelter' plus numeric x and z; failing any
                    // of these drops the whole slot. The coordinates of a kept slot are clamped
                    // into ±MaxXZ, with a note when they move.
                    var d = slots[i] as Dictionary<string, object>;
                    var bp = KitJson.Str(d, "bp");
                    double? sx = KitJson.Num(d, "x"), sz = KitJson.Num(d, "z");
                    if (Array.IndexOf(SlotKeys, bp) < 0 || sx == null || sz == null)
                    {
                        bad++;
                        continue;
                    }
                    L.Slots.Add(new SlotHint
                    {
                        Bp = bp,
                        X = Clamp(c, sx.Value, -MaxXZ, MaxXZ, "slots[" + i + "].x"),
                        Z = Clamp(c, sz.Value, -MaxXZ, MaxXZ, "slots[" + i + "].z"),
                    });
                }
                if (bad > 0) c.Note(bad + " slots dropped (bp path | shelter, finite x / z)");
            }
            else if (KitJson.Has(j, "slots") && j["slots"] != null)
            {
                c.Note("slots not an array");
            }

            // meta keeps only lab and made, each cleaned to at most MaxMeta printable ASCII
            // characters. A missing key becomes '' rather than null, which CheckV4 requires of a
            // present meta.
            if (j.TryGetValue("meta", out o) && o != null)
            {
                var d = o as Dictionary<string, object>;
                if (d != null)
                {
                    L.Meta = new LayoutMeta
                    {
                        Lab = Text(c, d, "lab", MaxMeta, "meta.lab"),
                        Made = Text(c, d, "made", MaxMeta, "meta.made"),
                    };
                }
                else c.Note("meta not an object");
            }

            // heart must be an array of exactly two numbers [x, z]. A three-element array, or one
            // holding a non-number, fails Nums, and the heart stays unset with a note.
            if (j.TryGetValue("heart", out o) && o != null)
            {
                var v = Nums(o as List<object>, 2);
                if (v != null) L.Heart = new[] { Clamp(c, v[0], -MaxXZ, MaxXZ, "heart.x"), Clamp(c, v[1], -MaxXZ, MaxXZ, "heart.z") };
                else c.Note("heart not [x, z]");
            }

            // pond is [x, z, r], with the radius clamped into PondRMin..PondRMax, so r = 0.5 lands
            // as 2 with a note.
            if (j.TryGetValue("pond", out o) && o != null)
            {
                var v = Nums(o as List<object>, 3);
                if (v != null) L.Pond = new[]
                {
                    Clamp(c, v[0], -MaxXZ, MaxXZ, "pond.x"), Clamp(c, v[1], -MaxXZ, MaxXZ, "pond.z"),
                    Clamp(c, v[2], PondRMin, PondRMax, "pond.r"),
                };
                else c.Note("pond not [x, z, r]");
            }

            // Meadows are [x, z, r, h] rows. A row of the wrong length or with a non-number is
            // counted and dropped, and reading stops at MaxMeadows kept rows. The height upper
            // bound of 4.0 has the same value as MeadowHMax, which CheckV4 also uses.
            var meads = KitJson.Arr(j, "meadows");
            if (meads != null)
            {
                var bad = 0;
                for (var i = 0; i < meads.Count; i++)
                {
                    if (L.Meadows.Count >= MaxMeadows)
                    {
                        c.Note("meadows capped at " + MaxMeadows);
                        break;
                    }
                    var v = Nums(meads[i] as List<object>, 4);
                    if (v == null) { bad++; continue; }
                    var P = "meadows[" + i + "]";
                    L.Meadows.Add(new[]
                    {
                        Clamp(c, v[0], -MaxXZ, MaxXZ, P + ".x"), Clamp(c, v[1], -MaxXZ, MaxXZ, P + ".z"),
                        Clamp(c, v[2], MeadowRMin, MeadowRMax, P + ".r"),
                        Clamp(c, v[3], MeadowHMin, 4.0, P + ".h"),
                    });
                }
                if (bad > 0) c.Note(bad + " meadows dropped (each [x, z, r, h])");
            }
            else if (KitJson.Has(j, "meadows") && j["meadows"] != null)
            {
                c.Note("meadows not an array");
            }

            if (j.TryGetValue("ground", out o) && o != null)
            {
                var d = o as Dictionary<string, object>;
                if (d != null) L.Ground = ParseGround(c, d);
                else c.Note("ground not an object");
            }

            // the ground reads the world size of THIS layout
            if (L.Ground != null) L.Ground.BindWorld(ValeMath.WorldOf(L));

            // buddies is rounded half up, then clamped into 1..8: 2.5 becomes 3, and 0.2 rounds to
            // 0 and is clamped to 1 with a note. An absent or null buddies leaves L.Buddies
            // unchanged; CheckV4 accepts that value anywhere from 0 to 8.
            if (j.TryGetValue("buddies", out o) && o != null)
            {
                var v = KitJson.NumOf(o);
                if (v != null)
                {
                    var n = Math.Floor(v.Value + 0.5);
                    L.Buddies = (int)Clamp(c, n, 1, 8, "buddies");
                }
                else c.Note("buddies not a number");
            }
        }

        /// <summary>A liquid id: rounded to a whole number and clamped to 0..4.</summary>
        static double LiqOf(Ctx c, double v, string P)
        {
            // Rounds half up before clamping: 2.6 gives 3 with a 'rounded' note, -0.7 rounds to -1
            // and is clamped to 0, and 9 is clamped to 4. A result of 0 is the value that makes a
            // basin keep its 7-number form and lets a channel leave liq out when written.
            var l = Math.Floor(v + 0.5);
            if (l != v) c.Note(P + " rounded");
            if (l < 0) { c.Note(P + " clamped"); return 0; }
            if (l > 4) { c.Note(P + " clamped"); return 4; }
            return l;
        }

        static ValeGround ParseGround(Ctx c, Dictionary<string, object> d)
        {
            // Each container below is parsed on its own, so a wrong shape drops only that
            // container or row. base is clamped to ±64 and defaults to 0.
            var G = new ValeGround();
            G.Base = c.Num(d, "base", 0, -64, 64, "ground.base");

            // Bumps are [x, z, r, h, steep] rows, at most 64. r is kept in 0.05..512, h in ±64 and
            // steep in 0..1, each with a note when clamped.
            var bumps = KitJson.Arr(d, "bumps");
            if (bumps != null)
            {
                var bad = 0;
                for (var i = 0; i < bumps.Count; i++)
                {
                    if (G.Bumps.Count >= 64) { c.Note("ground.bumps capped at " + 64); break; }
                    var v = Nums(bumps[i] as List<object>, 5);
                    if (v == null) { bad++; continue; }
                    var P = "ground.bumps[" + i + "]";
                    G.Bumps.Add(new[]
                    {
                        Clamp(c, v[0], -MaxXZ, MaxXZ, P + ".x"), Clamp(c, v[1], -MaxXZ, MaxXZ, P + ".z"),
                        Clamp(c, v[2], 0.05, 512, P + ".r"),
                        Clamp(c, v[3], -64, 64, P + ".h"),
                        Clamp(c, v[4], 0, 1, P + ".steep"),
                    });
                }
                if (bad > 0) c.Note(bad + " ground.bumps dropped (each [x, z, r, h, steep])");
            }
            else if (KitJson.Has(d, "bumps") && d["bumps"] != null) c.Note("ground.bumps not an array");

            // Basins are read before channels, yet the outlet in column 6 names a channel. It is
            // therefore copied raw here and resolved against the finished channel list at the end
            // of this method.
            var basins = KitJson.Arr(d, "basins");
            if (basins != null)
            {
                var bad = 0;
                for (var i = 0; i < basins.Count; i++)
                {
                    if (G.Basins.Count >= 12) { c.Note("ground.basins capped at " + 12); break; }
                    var row = basins[i] as List<object>;
                    // A row may hold 7 numbers, or 8 with a liquid id. Nums returns null for any
                    // other length, so the second call succeeds only on an 8-number row.
                    var v = Nums(row, 7) ?? Nums(row, 8);
                    if (v == null) { bad++; continue; }
                    var P = "ground.basins[" + i + "]";
                    var liq = v.Length > 7 ? LiqOf(c, v[7], P + ".liq") : 0;
                    // A liquid that rounds to 0 stores the 7-number form, so a trailing 0 and a
                    // 7-number row parse alike and are written back as 7 numbers.
                    var R = new double[liq != 0 ? 8 : 7];
                    R[0] = Clamp(c, v[0], -MaxXZ, MaxXZ, P + ".x");
                    R[1] = Clamp(c, v[1], -MaxXZ, MaxXZ, P + ".z");
                    R[2] = Clamp(c, v[2], 0.05, 512, P + ".rx");
                    R[3] = Clamp(c, v[3], 0.05, 512, P + ".rz");
                    R[4] = Clamp(c, v[4], 0.01, 64, P + ".depth");
                    R[5] = Clamp(c, v[5], 0, 1, P + ".usual");
                    R[6] = v[6];
                    if (liq != 0) R[7] = liq;
                    G.Basins.Add(R);
                }
                if (bad > 0) c.Note(bad + " ground.basins dropped (each [x, z, rx, rz, depth, usual, out(, liq)])");
            }
            else if (KitJson.Has(d, "basins") && d["basins"] != null) c.Note("ground.basins not an array");

            // At most 4 channels are kept. ParseChannel returns null for a non-object or for an
            // entry with fewer than two usable points, and that counts as dropped.
            var chans = KitJson.Arr(d, "channels");
            if (chans != null)
            {
                var bad = 0;
                for (var i = 0; i < chans.Count; i++)
                {
                    if (G.Channels.Count >= 4) { c.Note("ground.channels capped at " + 4); break; }
                    var ch = ParseChannel(c, chans[i] as Dictionary<string, object>, "ground.channels[" + i + "]");
                    if (ch != null) G.Channels.Add(ch); else bad++;
                }
                if (bad > 0) c.Note(bad + " ground.channels dropped (each {pts: >= 2 x, z points, w, depth, from, to, ford, fordRise})");
            }
            else if (KitJson.Has(d, "channels") && d["channels"] != null) c.Note("ground.channels not an array");

            // the giants, stored [kind, x, z, reach, canopy, h, float, var, rot, span]
            var gs = KitJson.Arr(d, "giants");
            // At most MaxOverrides (256) giant rows of exactly 10 numbers are kept. kind rounds
            // half up and must land in 0..31, or the row is dropped. float becomes 1 at 0.5 or
            // more and 0 below it, var rounds and clamps into 0..63, and rot is wrapped into [-π,
            // π]. Each of these changes leaves a note, unlike the silent var and rotation repairs
            // on flora.
            if (gs != null)
            {
                var bad = 0;
                for (var i = 0; i < gs.Count; i++)
                {
                    if (G.Giants.Count >= MaxOverrides) { c.Note("ground.giants capped at " + MaxOverrides); break; }
                    var v = Nums(gs[i] as List<object>, 10);
                    if (v == null) { bad++; continue; }
                    var P = "ground.giants[" + i + "]";
                    var kind = Math.Floor(v[0] + 0.5);
                    // The range test runs on the rounded kind, so 31.4 survives as 31 while 31.6
                    // rounds to 32 and the row is dropped.
                    if (kind < 0 || kind >= 32) { bad++; continue; }
                    if (kind != v[0]) c.Note(P + ".kind rounded");
                    double fl = v[6] >= 0.5 ? 1 : 0;
                    if (fl != v[6]) c.Note(P + ".float -> " + fl);
                    var vr = Math.Floor(v[7] + 0.5);
                    if (vr < 0) vr = 0; if (vr > 63) vr = 63;
                    if (vr != v[7]) c.Note(P + ".var -> " + vr);
                    var rot = WrapPi(v[8]);
                    if (rot != v[8]) c.Note(P + ".rot wrapped");
                    G.Giants.Add(new[]
                    {
                        kind,
                        Clamp(c, v[1], -MaxXZ, MaxXZ, P + ".x"), Clamp(c, v[2], -MaxXZ, MaxXZ, P + ".z"),
                        Clamp(c, v[3], 0, 512, P + ".r"), Clamp(c, v[4], 0, 512, P + ".canopy"),
                        Clamp(c, v[5], 0, 512, P + ".h"), fl, vr, rot,
                        Clamp(c, v[9], 0, 512, P + ".span"),
                    });
                }
                if (bad > 0) c.Note(bad + " ground.giants dropped (each [kind 0.." + 31 + ", x, z, r, canopy, h, float, var, rot, span])");
            }
            else if (KitJson.Has(d, "giants") && d["giants"] != null) c.Note("ground.giants not an array");

            // Relief, surface, flora, decks and marks do not refer to basins or channels, so they
            // can be parsed before the index fix-up that follows.
            ParseFrontier(c, d, G);

            // Cross-references are resolved only now that both the basin and channel lists are
            // final. Each outlet is rounded and must name an existing channel, otherwise it
            // becomes -1. With 2 channels, 1.4 becomes 1 and 2 becomes -1.
            for (var i = 0; i < G.Basins.Count; i++)
            {
                var r = G.Basins[i];
                var o = Idx(r[6], G.Channels.Count);
                if (o != r[6]) c.Note("ground.basins[" + i + "].out -> " + o);
                r[6] = o; // an unresolvable outlet becomes -1
            }
            // Channel ends name basins, and the ford is an index checked against ch.N. Each rounds
            // half up, and a value out of range turns into -1, the explicit 'none' that IsIdx
            // accepts.
            for (var i = 0; i < G.Channels.Count; i++)
            {
                var ch = G.Channels[i];
                var P = "ground.channels[" + i + "]";
                var from = (int)Idx(ch.From, G.Basins.Count);
                var to = (int)Idx(ch.To, G.Basins.Count);
                var ford = (int)Idx(ch.FordAt, ch.N);
                if (from != ch.From) c.Note(P + ".from -> " + from);
                if (to != ch.To) c.Note(P + ".to -> " + to);
                if (ford != ch.FordAt) c.Note(P + ".ford -> " + ford);
                ch.From = from; ch.To = to; ch.FordAt = ford;
            }
            return G;
        }

        /// <summary>An index into a list of <paramref name="count"/>, or -1 (no outlet / no basin).</summary>
        static double Idx(double v, int count)
        {
            // Rounds half up, then keeps the index only if it lies in 0..count-1: Idx(1.6, 3) is
            // 2, Idx(-0.4, 3) is 0 and Idx(3, 3) is -1. With a count of 0, every input gives -1.
            var i = Math.Floor(v + 0.5);
            return i >= 0 && i < count ? i : -1;
        }

        static GroundChannel ParseChannel(Ctx c, Dictionary<string, object> d, string P)
        {
            // The channel is dropped when the entry is not an object or has no pts array.
            if (d == null) return null;
            var pts = KitJson.Arr(d, "pts");
            if (pts == null) return null;
            // pts is a flat list read two numbers at a time as x, z pairs. A pair containing a
            // non-number is skipped whole, and reading stops at 64 kept numbers, which is 32
            // points. Kept coordinates are clamped into ±MaxXZ.
            var flat = new List<double>();
            var pbad = 0;
            for (var k = 0; k + 1 < pts.Count; k += 2)
            {
                if (flat.Count >= 64) { c.Note(P + ".pts capped at " + 32 + " points"); break; }
                var px = KitJson.NumOf(pts[k]);
                var pz = KitJson.NumOf(pts[k + 1]);
                if (px == null || pz == null) { pbad++; continue; }
                flat.Add(Clamp(c, px.Value, -MaxXZ, MaxXZ, P + ".x"));
                flat.Add(Clamp(c, pz.Value, -MaxXZ, MaxXZ, P + ".z"));
            }
            if ((pts.Count & 1) == 1) c.Note(P + ".pts: an odd last number ignored");
            if (pbad > 0) c.Note(P + ".pts: " + pbad + " bad points dropped");
            // Fewer than 4 kept numbers means fewer than the two points CheckGround requires, so
            // the channel is dropped.
            if (flat.Count < 4) return null;
            var ch = new GroundChannel { Pts = flat.ToArray() };
            // w and depth default to the GroundChannel's initial values. from, to and ford default
            // to -1 through IntOf, and ParseGround later resolves them against the real list
            // sizes.
            ch.W = c.Num(d, "w", ch.W, 0.05, 512, P + ".w");
            ch.Depth = c.Num(d, "depth", ch.Depth, 0.01, 64, P + ".depth");
            ch.From = IntOf(c, d, "from", P);
            ch.To = IntOf(c, d, "to", P);
            ch.FordAt = IntOf(c, d, "ford", P);
            ch.FordRise = c.Num(d, "fordRise", 0, 0, 64, P + ".fordRise");
            object ov;
            // liq is optional: absent or null keeps the channel's initial value, a number is
            // rounded and clamped by LiqOf, and anything else is noted and ignored.
            if (d.TryGetValue("liq", out ov) && ov != null)
            {
                var lv = KitJson.NumOf(ov);
                if (lv != null) ch.Liq = (int)LiqOf(c, lv.Value, P + ".liq");
                else c.Note(P + ".liq not a number");
            }
            return ch;
        }

        /// <summary>The 65x65 relief grid, the base64 surface picture (4096 ids below 16), the flora,
        /// the decks and the corner marks. Every container degrades alone: a wrong count, bad base64
        /// or an unknown kind drops that one container or row, and the ground stands.</summary>
        static void ParseFrontier(Ctx c, Dictionary<string, object> d, ValeGround G)
        {
            object o;
            // relief must be a list of exactly 4225 entries (65 by 65). Any other count drops it
            // whole with a note, and G.Relief stays as the new ValeGround set it.
            if (d.TryGetValue("relief", out o) && o != null)
            {
                var arr = o as List<object>;
                if (arr == null) c.Note("ground.relief not an array");
                else if (arr.Count != 4225)
                    c.Note("ground.relief dropped (" + arr.Count + " numbers, need " + 4225 + ")");
                else
                {
                    var r = new double[4225];
                    int bad = 0, clamped = 0;
                    for (var i = 0; i < r.Length; i++)
                    {
                        var v = KitJson.NumOf(arr[i]);
                        // a non-number lands 0 (flat) and is counted
                        if (v == null) { bad++; continue; }
                        // Heights are clamped to ±64 and rounded to hundredths with Math.Round,
                        // which by default rounds halves to even. So 1.234 becomes 1.23, and -70
                        // becomes -64 and adds one to the clamped count.
                        var val = v.Value;
                        if (val < -64) { val = -64; clamped++; }
                        else if (val > 64) { val = 64; clamped++; }
                        r[i] = Math.Round(val * 100) / 100; // centimetres
                    }
                    if (bad > 0) c.Note("ground.relief: " + bad + " non-numbers -> 0");
                    if (clamped > 0)
                        c.Note("ground.relief: " + clamped + " heights clamped to +-" + 64);
                    G.Relief = r;
                }
            }

            // surface must be a base64 string that decodes to exactly 4096 bytes. A
            // FormatException from malformed text is caught here, so it drops only the surface
            // instead of reaching Parse's catch-all, which would discard the whole layout.
            if (d.TryGetValue("surface", out o) && o != null)
            {
                var s = o as string;
                byte[] buf = null;
                if (s == null) c.Note("ground.surface not a string");
                else
                {
                    try { buf = Convert.FromBase64String(s); }
                    catch (FormatException) { buf = null; }
                    if (buf == null) c.Note("ground.surface dropped (not base64)");
                    else if (buf.Length != 4096)
                    {
                        c.Note("ground.surface dropped (" + buf.Length + " bytes, need " + 4096 + ")");
                        buf = null;
                    }
                }
                if (buf != null)
                {
                    // Bytes of 16 or more are replaced by 0 in place and counted in a single note
                    // before the buffer is stored.
                    int over = 0;
                    for (var i = 0; i < buf.Length; i++)
                        if (buf[i] >= 16) { buf[i] = 0; over++; }
                    if (over > 0) c.Note("ground.surface: " + over + " unknown ids -> theme");
                    G.Surface = buf;
                }
            }

            // Flora rows are [kind, x, z, s, rot, var], at most 2000, and the rounded kind must
            // fall in 0..13. Rotation is wrapped and var clamped into 0..63 without notes, while
            // x, z and s are clamped with notes.
            var fl = KitJson.Arr(d, "flora");
            if (fl != null)
            {
                var bad = 0;
                for (var i = 0; i < fl.Count; i++)
                {
                    if (G.Flora.Count >= 2000) { c.Note("ground.flora capped at " + 2000); break; }
                    var v = Nums(fl[i] as List<object>, 6);
                    if (v == null) { bad++; continue; }
                    var kind = Math.Floor(v[0] + 0.5);
                    if (kind < 0 || kind >= 14) { bad++; continue; }
                    var vr = Math.Floor(v[5] + 0.5);
                    if (vr < 0) vr = 0; if (vr > 63) vr = 63;
                    G.Flora.Add(new[]
                    {
                        kind,
                        Clamp(c, v[1], -MaxXZ, MaxXZ, "ground.flora.x"), Clamp(c, v[2], -MaxXZ, MaxXZ, "ground.flora.z"),
                        Clamp(c, v[3], 0.05, 32, "ground.flora.s"), WrapPi(v[4]), vr,
                    });
                }
                if (bad > 0) c.Note(bad + " ground.flora dropped (each [kind 0.." + 13 + ", x, z, s, rot, var])");
            }
            else if (KitJson.Has(d, "flora") && d["flora"] != null) c.Note("ground.flora not an array");

            // Decks are 9-number rows [ax, az, bx, bz, w, za, zb, sag, form], at most 8. The form
            // in the last column rounds half up and must be 0, 1 or 2, otherwise the deck is
            // dropped.
            var dk = KitJson.Arr(d, "decks");
            if (dk != null)
            {
                var bad = 0;
                for (var i = 0; i < dk.Count; i++)
                {
                    if (G.Decks.Count >= 8) { c.Note("ground.decks capped at " + 8); break; }
                    var v = Nums(dk[i] as List<object>, 9);
                    if (v == null) { bad++; continue; }
                    var form = Math.Floor(v[8] + 0.5);
                    if (form < 0 || form >= 3) { bad++; continue; }
                    var P = "ground.decks[" + i + "]";
                    G.Decks.Add(new[]
                    {
                        Clamp(c, v[0], -MaxXZ, MaxXZ, P + ".ax"), Clamp(c, v[1], -MaxXZ, MaxXZ, P + ".az"),
                        Clamp(c, v[2], -MaxXZ, MaxXZ, P + ".bx"), Clamp(c, v[3], -MaxXZ, MaxXZ, P + ".bz"),
                        Clamp(c, v[4], 0.1, 64, P + ".w"),
                        Clamp(c, v[5], -64, 64, P + ".za"),
                        Clamp(c, v[6], -64, 64, P + ".zb"),
                        Clamp(c, v[7], -64, 64, P + ".sag"),
                        form,
                    });
                }
                if (bad > 0) c.Note(bad + " ground.decks dropped (each [ax, az, bx, bz, w, za, zb, sag, form 0.." + 2 + "])");
            }
            else if (KitJson.Has(d, "decks") && d["decks"] != null) c.Note("ground.decks not an array");

            // Marks are [kind, x, z, r] rows, at most 32, and only kinds 0..3 survive rounding.
            var mk = KitJson.Arr(d, "marks");
            if (mk != null)
            {
                var bad = 0;
                for (var i = 0; i < mk.Count; i++)
                {
                    if (G.Marks.Count >= 32) { c.Note("ground.marks capped at " + 32); break; }
                    var v = Nums(mk[i] as List<object>, 4);
                    if (v == null) { bad++; continue; }
                    var kind = Math.Floor(v[0] + 0.5);
                    // corner kinds only
                    if (kind < 0 || kind >= 4) { bad++; continue; }
                    G.Marks.Add(new[]
                    {
                        kind, Clamp(c, v[1], -MaxXZ, MaxXZ, "ground.marks.x"),
                        Clamp(c, v[2], -MaxXZ, MaxXZ, "ground.marks.z"), Clamp(c, v[3], 0, 512, "ground.marks.r"),
                    });
                }
                if (bad > 0) c.Note(bad + " ground.marks dropped (each [kind 0.." + 3 + ", x, z, r])");
            }
            else if (KitJson.Has(d, "marks") && d["marks"] != null) c.Note("ground.marks not an array");
        }

        /// <summary>
        /// Reads an index field with a default of -1 and a range of ±1e6, then rounds half up: 2.4
        /// gives 2 with a 'rounded' note. The ±1e6 clamp keeps the int cast well inside int range
        /// before ParseGround checks the value against the real list sizes.
        /// </summary>
        static int IntOf(Ctx c, Dictionary<string, object> d, string key, string P)
        {
            var v = c.Num(d, key, -1, -1e6, 1e6, P + "." + key);
            var n = Math.Floor(v + 0.5);
            if (n != v) c.Note(P + "." + key + " rounded");
            return (int)n;
        }

        /// <summary>n finite doubles from a JSON array, or null.</summary>
        static double[] Nums(List<object> a, int n)
        {
            // The row must have exactly n elements. One element that KitJson.NumOf rejects voids
            // the whole row, so callers count it as a single dropped row.
            if (a == null || a.Count != n) return null;
            var v = new double[n];
            for (var i = 0; i < n; i++)
            {
                var x = KitJson.NumOf(a[i]);
                if (x == null) return null;
                v[i] = x.Value;
            }
            return v;
        }

        static LayoutView ParseView(Ctx c, Dictionary<string, object> d, string P)
        {
            // A new LayoutView supplies the defaults, and any field that is missing or malformed
            // keeps its default. theta is wrapped rather than clamped, so 7 becomes about 0.72.
            // phi, radius and the target coordinates are clamped into their View* and MaxXZ
            // ranges.
            var v = new LayoutView();
            v.Name = Text(c, d, "name", MaxName, P + ".name");
            object o;
            if (d.TryGetValue("theta", out o) && o != null)
            {
                var n = KitJson.NumOf(o);
                if (n != null)
                {
                    v.Theta = WrapPi(n.Value);
                    if (v.Theta != n.Value) c.Note(P + ".theta wrapped");
                }
                else c.Note(P + ".theta not a finite number");
            }
            v.Phi = c.Num(d, "phi", v.Phi, ViewPhiMin, ViewPhiMax, P + ".phi");
            v.Radius = c.Num(d, "radius", v.Radius, ViewRadiusMin, ViewRadiusMax, P + ".radius");
            v.Tx = c.Num(d, "tx", v.Tx, -MaxXZ, MaxXZ, P + ".tx");
            v.Ty = c.Num(d, "ty", v.Ty, -MaxXZ, MaxXZ, P + ".ty");
            v.Tz = c.Num(d, "tz", v.Tz, -MaxXZ, MaxXZ, P + ".tz");
            return v;
        }

        static string Text(Ctx c, Dictionary<string, object> d, string key, int max, string path)
        {
            object o;
            // A null dictionary, a missing key or JSON null give '' silently. Only a present value
            // of the wrong type, or text changed by CleanText, is noted. The result is never null,
            // which the name and meta checks rely on.
            if (d == null || !d.TryGetValue(key, out o) || o == null) return "";
            var s = o as string;
            if (s == null) { c.Note(path + " not a string"); return ""; }
            var t = CleanText(s, max);
            if (t != s) c.Note(path + " cleaned");
            return t;
        }

        /// <summary>One placed thing: `{k, x, z, y?, s?, h?, w?, ry?, tx?, tz?, hue?, sat?, bright?, m?}`.
        /// Returns null when there is no usable kind or position: such an entry is dropped (law 1).</summary>
        static Placed ParsePlaced(Ctx c, Dictionary<string, object> d, int i)
        {
            // A non-object entry, an invalid kind or a missing x or z makes the entry unusable.
            // Every other field is optional and repaired instead.
            if (d == null) return null;
            var k = KitJson.Str(d, "k");
            if (!IsKind(k)) return null;
            double? x = KitJson.Num(d, "x"), z = KitJson.Num(d, "z");
            if (x == null || z == null) return null;
            var P = "placed[" + i + "]";
            var p = new Placed { K = k };
            p.X = Clamp(c, x.Value, -MaxXZ, MaxXZ, P + ".x");
            p.Z = Clamp(c, z.Value, -MaxXZ, MaxXZ, P + ".z");
            object o;
            if (d.TryGetValue("y", out o) && o != null)
            {
                var v = KitJson.NumOf(o);
                if (v != null) p.Y = Clamp(c, v.Value, MinY, MaxY, P + ".y");
                else c.Note(P + ".y not a finite number");
            }
            p.S = PosScale(c, d, "s", P);
            p.H = PosScale(c, d, "h", P);
            p.W = PosScale(c, d, "w", P);
            // ry is clamped to ±3600 rather than wrapped, and the tilts tx and tz are clamped to
            // ±π; hue below is the only field here that wraps instead of clamping.
            p.Ry = c.Num(d, "ry", 0, -3600, 3600, P + ".ry");
            p.Tx = c.Num(d, "tx", 0, -Math.PI, Math.PI, P + ".tx");
            p.Tz = c.Num(d, "tz", 0, -Math.PI, Math.PI, P + ".tz");
            // wrap the hue into [0,1)
            if (d.TryGetValue("hue", out o) && o != null)
            {
                var v = KitJson.NumOf(o);
                if (v != null) p.Hue = Wrap01(v.Value);
                else c.Note(P + ".hue not a finite number");
            }
            // sat defaults to 0 and bright to 1, both clamped with a note, to the same bounds
            // Check applies to every placed thing.
            p.Sat = c.Num(d, "sat", 0, 0, 1, P + ".sat");
            p.Bright = c.Num(d, "bright", 1, 0, 4, P + ".bright");
            // The note m must be a string. CleanNote strips control characters and caps it at
            // MaxNote, and a note is added when the text changed.
            if (d.TryGetValue("m", out o) && o != null)
            {
                if (o is string ms)
                {
                    var t = CleanNote(ms);
                    if (t != ms) c.Note(P + ".m cleaned");
                    p.Note = t;
                }
                else c.Note(P + ".m not a string");
            }
            return p;
        }

        /// <summary>Missing/0 -> 1, non-number or NaN/Inf -> 1 (noted), else clamped to 0.01..60.</summary>
        static double PosScale(Ctx c, Dictionary<string, object> d, string key, string P)
        {
            object o;
            // Traced: 0 gives 1 with no note, 0.005 gives 0.01 and 75 gives 60, each with a note,
            // and -3 also lands as 0.01 because it is below the lower bound.
            if (!d.TryGetValue(key, out o) || o == null) return 1;
            if (!(o is double)) { c.Note(P + "." + key + " not a number"); return 1; }
            var v = (double)o;
            if (double.IsNaN(v) || double.IsInfinity(v)) { c.Note(P + "." + key + " not finite"); return 1; }
            if (v == 0) return 1;
            if (v < 0.01) { c.Note(P + "." + key + " clamped"); return 0.01; }
            if (v > 60) { c.Note(P + "." + key + " clamped"); return 60; }
            return v;
        }

        /// <summary>Clamp with a note when it had to clamp. Out-of-range is not garbage (law 1); every
        /// input here is already finite.</summary>
        static double Clamp(Ctx c, double x, double min, double max, string path)
        {
            // The note names the field by its path, for example 'placed[3].x clamped', so the
            // warning summary points at the exact value that moved.
            if (x < min) { c.Note(path + " clamped"); return min; }
            if (x > max) { c.Note(path + " clamped"); return max; }
            return x;
        }

        static void ParsePhys(Ctx c, Dictionary<string, object> phys, PhysTune T)
        {
            // A missing or non-object phys leaves T exactly as it was.
            if (phys == null) return;
            var tune = KitJson.Obj(phys, "tune");
            if (tune != null)
            {
                // Each tune value falls back to the current field of T, so keys absent from the
                // file keep what the PhysTune already held. deflectPasses and backtrackSteps go
                // through Ctx.Int and are rounded half up.
                T.BuddyR = c.Num(tune, "buddyR", T.BuddyR, 0.05, 10, "phys.buddyR");
                T.SolidFactor = c.Num(tune, "solidFactor", T.SolidFactor, 0, 4, "phys.solidFactor");
                T.SolidMinR = c.Num(tune, "solidMinR", T.SolidMinR, 0, 10, "phys.solidMinR");
                T.ClimbFactor = c.Num(tune, "climbFactor", T.ClimbFactor, 0, 4, "phys.climbFactor");
                T.ClimbMaxTop = c.Num(tune, "climbMaxTop", T.ClimbMaxTop, 0, 50, "phys.climbMaxTop");
                T.SoftFactor = c.Num(tune, "softFactor", T.SoftFactor, 0, 4, "phys.softFactor");
                T.SoftMinBendTop = c.Num(tune, "softMinBendTop", T.SoftMinBendTop, 0, 10, "phys.softMinBendTop");
                T.Cell = c.Num(tune, "cell", T.Cell, 0.5, 64, "phys.cell");
                T.DeflectPasses = c.Int(tune, "deflectPasses", T.DeflectPasses, 0, 32, "phys.deflectPasses");
                T.BrushTol = c.Num(tune, "brushTol", T.BrushTol, 0, 10, "phys.brushTol");
                T.BacktrackSteps = c.Int(tune, "backtrackSteps", T.BacktrackSteps, 0, 32, "phys.backtrackSteps");
                T.BuddyH = c.Num(tune, "buddyH", T.BuddyH, 0.1, 20, "phys.buddyH");
                T.StepUp = c.Num(tune, "stepUp", T.StepUp, 0, 20, "phys.stepUp");
                T.BendMax = c.Num(tune, "bendMax", T.BendMax, 0, 3.2, "phys.bendMax");
                T.ClimbEase = c.Num(tune, "climbEase", T.ClimbEase, 0, 100, "phys.climbEase");
                T.BendIn = c.Num(tune, "bendIn", T.BendIn, 0, 100, "phys.bendIn");
                T.BendOut = c.Num(tune, "bendOut", T.BendOut, 0, 100, "phys.bendOut");
            }
            // classOverride maps a kind to 'soft', 'climb' or 'solid'. Keys are sorted before the
            // loop, so when more than MaxOverrides are valid, the same ones are kept every time.
            // An invalid key or value is dropped and noted, unless the value is null or false. An
            // invalid key appears as '?' in the note.
            var ov = KitJson.Obj(phys, "classOverride");
            if (ov != null)
            {
                var keys = new List<string>(ov.Keys);
                keys.Sort(StringComparer.Ordinal); // deterministic: the sanitized layout must be reproducible
                foreach (var k in keys)
                {
                    var v = ov[k] as string;
                    if (!IsKind(k) || (v != "soft" && v != "climb" && v != "solid"))
                    {
                        if (ov[k] != null && !(ov[k] is bool && (bool)ov[k] == false))
                            c.Note("phys.classOverride." + (IsKind(k) ? k : "?") + " dropped");
                        continue;
                    }
                    if (T.ClassOverride.Count >= MaxOverrides) { c.Note("phys.classOverride capped"); break; }
                    T.ClassOverride[k] = v;
                }
            }
        }

        static ValeEnv ParseEnv(Ctx c, Dictionary<string, object> env, Dictionary<string, object> sky, Dictionary<string, object> light,
                                Dictionary<string, object> terrain, Dictionary<string, object> field)
        {
            // The four required blocks are parsed from the objects ParseRoot already checked.
            // grass, circuit, textRiver, weather and cycles replace the ValeEnv defaults only when
            // present as objects.
            var E = new ValeEnv();
            E.Glow = c.Num(env, "glow", 0, 0, 3, "env.glow");
            E.TodT = c.Num(env, "todT", 1, 0, 1, "env.todT");
            E.Sky = ParseSky(c, sky, true, "sky");
            E.Terrain = ParseTerrain(c, terrain);
            E.Field = ParseField(c, field);
            E.Light = ParseLight(c, light, "light");

            var grass = KitJson.Obj(env, "grass");
            if (grass != null) E.Grass = ParseGrass(c, grass);
            var circ = KitJson.Obj(env, "circuit");
            if (circ != null) E.Circuit = ParseCircuit(c, circ);
            var riv = KitJson.Obj(env, "textRiver");
            if (riv != null) E.TextRiver = ParseRiver(c, riv);
            var wth = KitJson.Obj(env, "weather");
            if (wth != null)
            {
                E.Weather = new WeatherEnv
                {
                    Mode = c.Enum(wth, "mode", "sim", "weather.mode", "sim", "on", "off"),
                    Wind = c.Num(wth, "wind", 0, -5, 5, "weather.wind"),
                };
            }
            var cyc = KitJson.Obj(env, "cycles");
            if (cyc != null)
            {
                // Only night, golden and day are read, in that order, and other keys under cycles
                // are ignored. Each present cycle gets its own CycleLook: its sky is parsed
                // without the main-sky-only fields, and its light and glow are set only when
                // given.
                var names = new[] { "night", "golden", "day" };
                for (var i = 0; i < names.Length; i++)
                {
                    var cd = KitJson.Obj(cyc, names[i]);
                    if (cd == null) continue;
                    var cl = new CycleLook();
                    var cs = KitJson.Obj(cd, "sky");
                    if (cs != null) cl.Sky = ParseSky(c, cs, false, "cycles." + names[i] + ".sky");
                    var cli = KitJson.Obj(cd, "light");
                    if (cli != null) cl.Light = ParseLight(c, cli, "cycles." + names[i] + ".light");
                    object go;
                    if (cd.TryGetValue("glow", out go) && go != null)
                    {
                        var v = KitJson.NumOf(go);
                        if (v != null) cl.Glow = Clamp(c, v.Value, 0, 3, "cycles." + names[i] + ".glow");
                        else c.Note("cycles." + names[i] + ".glow not a finite number");
                    }
                    E.Cycles[names[i]] = cl;
                }
            }
            return E;
        }

        static SkyEnv ParseSky(Ctx c, Dictionary<string, object> s, bool full, string P)
        {
            // Colours start from the SkyEnv defaults and keep them when a value is not a valid
            // #rgb/#rrggbb string. pattern must be one of gradient, aurora, banded or clouds.
            var sk = new SkyEnv();
            sk.Top = c.Color(s, "top", sk.Top, P + ".top");
            sk.Mid = c.Color(s, "mid", sk.Mid, P + ".mid");
            sk.Horiz = c.Color(s, "horiz", sk.Horiz, P + ".horiz");
            sk.DomeBright = c.Num(s, "domeBright", 1, 0, 4, P + ".domeBright");
            sk.Pattern = c.Enum(s, "pattern", "gradient", P + ".pattern", "gradient", "aurora", "banded", "clouds");
            // When a neb object is present, its missing fields take the constants written here,
            // not the values sk.Neb started with. When neb is absent, sk.Neb is left untouched.
            var neb = KitJson.Obj(s, "neb");
            if (neb != null)
            {
                sk.Neb.Count = c.Int(neb, "count", 7, 0, 64, P + ".neb.count");
                sk.Neb.Density = c.Num(neb, "density", 0.2, 0, 4, P + ".neb.density");
                sk.Neb.Softness = c.Num(neb, "softness", 0.55, 0, 4, P + ".neb.softness");
                sk.Neb.HueA = c.Num(neb, "hueA", 286, 0, 360, P + ".neb.hueA");
                sk.Neb.HueB = c.Num(neb, "hueB", 196, 0, 360, P + ".neb.hueB");
                sk.Neb.HueC = c.Num(neb, "hueC", 320, 0, 360, P + ".neb.hueC");
                sk.Neb.Seed = c.Int(neb, "seed", 0, 0, 1000000000, P + ".neb.seed");
            }
            // Stars follow the same rule. count is capped at MaxPlaced, and a size of 0 means the
            // default 1 through NumOr.
            var stars = KitJson.Obj(s, "stars");
            if (stars != null)
            {
                sk.Stars.Count = c.Int(stars, "count", 200, 0, MaxPlaced, P + ".stars.count");
                sk.Stars.Brightness = c.Num(stars, "brightness", 0.15, 0, 4, P + ".stars.brightness");
                sk.Stars.Size = c.NumOr(stars, "size", 1, 0.05, 10, P + ".stars.size");
                // twinkle: boolean or a number 0..1
                object tw;
                // twinkle accepts a boolean, stored as 1 or 0, or a number clamped to 0..1.
                // WriteSky writes exactly 0 and 1 back as booleans.
                if (stars.TryGetValue("twinkle", out tw) && tw != null)
                {
                    if (tw is bool) sk.Stars.Twinkle = (bool)tw ? 1 : 0;
                    else sk.Stars.Twinkle = c.Num(stars, "twinkle", 0, 0, 1, P + ".stars.twinkle");
                }
            }
            // city, atmos and deepField belong only to the main sky. Cycle skies, parsed with full
            // set to false, skip them, and CheckSky returns before checking them. city is true
            // unless the file says false.
            if (full)
            {
                sk.City = c.NotFalse(s, "city");
                var at = KitJson.Obj(s, "atmos");
                if (at != null)
                    sk.Atmos = new AtmosEnv
                    {
                        Stars = c.Num(at, "stars", 1, 0, 5, "atmos.stars"),
                        Planets = c.Num(at, "planets", 2, 0, 12, "atmos.planets"),
                        CodeRain = c.Num(at, "codeRain", 0, 0, 1, "atmos.codeRain"),
                    };
                var df = KitJson.Obj(s, "deepField");
                if (df != null)
                {
                    // Deep-field values default to what sk.DeepField already holds, so a partial
                    // block changes only the keys it names.
                    var D = sk.DeepField;
                    D.Density = c.Num(df, "density", D.Density, 0, 5, "deepField.density");
                    D.Clustering = c.Num(df, "clustering", D.Clustering, 0, 1, "deepField.clustering");
                    D.Brightness = c.Num(df, "brightness", D.Brightness, 0, 4, "deepField.brightness");
                    D.Size = c.Num(df, "size", D.Size, 0, 5, "deepField.size");
                    D.NebCount = c.Int(df, "nebCount", D.NebCount, 0, 12, "deepField.nebCount");
                    D.NebHueA = c.Num(df, "nebHueA", D.NebHueA, 0, 360, "deepField.nebHueA");
                    D.NebHueB = c.Num(df, "nebHueB", D.NebHueB, 0, 360, "deepField.nebHueB");
                    D.NebHueC = c.Num(df, "nebHueC", D.NebHueC, 0, 360, "deepField.nebHueC");
                    D.NebBright = c.Num(df, "nebBright", D.NebBright, 0, 4, "deepField.nebBright");
                }
            }
            return sk;
        }

        static TerrainEnv ParseTerrain(Ctx c, Dictionary<string, object> t)
        {
            var tr = new TerrainEnv();
            // Width and depth are taken only as a pair of positive numbers, then clamped to
            // 8..400. If either is missing or not positive, both keep their defaults, with a note
            // when one of them was given.
            double? tw = KitJson.Num(t, "w"), td = KitJson.Num(t, "d");
            if (tw != null && td != null && tw.Value > 0 && td.Value > 0)
            {
                tr.W = Clamp(c, tw.Value, 8, 400, "terrain.w");
                tr.D = Clamp(c, td.Value, 8, 400, "terrain.d");
            }
            else if (KitJson.Has(t, "w") || KitJson.Has(t, "d")) c.Note("terrain w/d not both > 0 (default 124 x 72)");
            tr.Cz = c.Num(t, "cz", -22, -400, 400, "terrain.cz");
            tr.Shape = c.Enum(t, "shape", "rect", "terrain.shape", "rect", "round", "oval", "hex");
            tr.CornerR = c.Num(t, "cornerR", 0, 0, 1, "terrain.cornerR");
            double? rough = KitJson.Num(t, "roughness");
            // roughness and height bypass Ctx.Num: a missing or negative value, or any value
            // KitJson.Num yields as null, becomes 1. Anything above 5 is cut to 5 without a note,
            // so 7 gives 5 and -2 gives 1.
            tr.Roughness = rough != null && rough.Value >= 0 ? Math.Min(rough.Value, 5) : 1;
            double? hgt = KitJson.Num(t, "height");
            tr.Height = hgt != null && hgt.Value >= 0 ? Math.Min(hgt.Value, 5) : 1;
            tr.Ground = c.Color(t, "ground", "#8fbf8a", "terrain.ground");
            tr.Material = c.Enum(t, "material", "lambert", "terrain.material", "lambert", "toon", "matte");
            tr.Edge = c.Enum(t, "edge", "slab", "terrain.edge", "slab", "none");
            return tr;
        }

        static FieldEnv ParseField(Ctx c, Dictionary<string, object> f)
        {
            var fe = new FieldEnv();
            // style must be lines, glass, energy or none. height treats 0 as 'use 22' through
            // NumOr and clamps to 0.5..200. The pad is parsed only when present, and cap is true
            // unless explicitly false.
            fe.Style = c.Enum(f, "style", "lines", "field.style", "lines", "glass", "energy", "none");
            fe.CornerR = c.Num(f, "cornerR", 0, 0, 1, "field.cornerR");
            fe.Height = c.NumOr(f, "height", 22, 0.5, 200, "field.height");
            fe.Color = c.Color(f, "color", "#a8ecff", "field.color");
            fe.Opacity = c.Num(f, "opacity", 0.05, 0, 1, "field.opacity");
            fe.Pulse = c.Num(f, "pulse", 0, 0, 5, "field.pulse");
            fe.Grid = c.Num(f, "grid", 0, 0, 2, "field.grid");
            var p = KitJson.Obj(f, "pad");
            if (p != null)
            {
                fe.Pad.Color = c.Color(p, "color", "#1e2a33", "field.pad.color");
                fe.Pad.Cap = c.NotFalse(p, "cap");
            }
            return fe;
        }

        static LightEnv ParseLight(Ctx c, Dictionary<string, object> l, string P)
        {
            var lt = new LightEnv();
            // Colours and the key and ambient intensities default to LightEnv's own values, while
            // the rim intensity defaults to 0 whatever lt.RimI started as.
            lt.KeyColor = c.Color(l, "keyColor", lt.KeyColor, P + ".keyColor");
            lt.KeyI = c.Num(l, "keyI", lt.KeyI, 0, 10, P + ".keyI");
            lt.AmbColor = c.Color(l, "ambColor", lt.AmbColor, P + ".ambColor");
            lt.AmbI = c.Num(l, "ambI", lt.AmbI, 0, 10, P + ".ambI");
            lt.RimColor = c.Color(l, "rimColor", lt.RimColor, P + ".rimColor");
            lt.RimI = c.Num(l, "rimI", 0, 0, 10, P + ".rimI");
            return lt;
        }

        static GrassEnv ParseGrass(Ctx c, Dictionary<string, object> g)
        {
            // Every grass value is clamped with a note. coverage defaults to 0, and density and
            // the blade sizes default to 1.
            return new GrassEnv
            {
                Coverage = c.Num(g, "coverage", 0, 0, 1, "grass.coverage"),
                Density = c.Num(g, "density", 1, 0, 4, "grass.density"),
                BladeH = c.Num(g, "bladeH", 1, 0.05, 5, "grass.bladeH"),
                BladeW = c.Num(g, "bladeW", 1, 0.05, 5, "grass.bladeW"),
                Variance = c.Num(g, "variance", 1, 0, 4, "grass.variance"),
                Color = c.Color(g, "color", "#ffffff", "grass.color"),
            };
        }

        static CircuitEnv ParseCircuit(Ctx c, Dictionary<string, object> ci)
        {
            var ce = new CircuitEnv();
            // on uses Truthy, so true, a non-zero number or a non-empty string switches the
            // circuit on. style has only one allowed word, so any other word is noted and replaced
            // by 'traces'.
            ce.On = c.Truthy(ci, "on");
            ce.Density = c.NumOr(ci, "density", 1, 0.05, 5, "circuit.density");
            ce.Color = c.Color(ci, "color", "#53e6b8", "circuit.color");
            ce.Speed = c.Num(ci, "speed", 0, 0, 10, "circuit.speed");
            ce.Style = c.Enum(ci, "style", "traces", "circuit.style", "traces");
            var paths = KitJson.Arr(ci, "paths");
            // A path is kept only if it has at least two points after ParsePath drops the bad
            // ones. A single-point or non-array path is noted as dropped, and at most MaxPaths are
            // kept.
            if (paths != null)
                for (var i = 0; i < paths.Count; i++)
                {
                    if (ce.Paths.Count >= MaxPaths) { c.Note("circuit.paths capped at " + MaxPaths); break; }
                    var pl = ParsePath(c, paths[i] as List<object>, "circuit.paths[" + i + "]");
                    if (pl != null && pl.Count >= 2) ce.Paths.Add(pl); else c.Note("circuit.paths[" + i + "] dropped");
                }
            return ce;
        }

        static TextRiverEnv ParseRiver(Ctx c, Dictionary<string, object> tr)
        {
            var rv = new TextRiverEnv();
            rv.On = c.Truthy(tr, "on");
            rv.Color = c.Color(tr, "color", "#7fe8ff", "textRiver.color");
            rv.Speed = c.NumOr(tr, "speed", 1, 0.01, 10, "textRiver.speed");
            rv.Width = c.NumOr(tr, "width", 1.6, 0.1, 20, "textRiver.width");
            // The river path is optional and may end up empty: ParsePath keeps whatever valid
            // points remain, and CheckPath allows zero points for the river.
            var pl = KitJson.Arr(tr, "path");
            if (pl != null)
            {
                var pth = ParsePath(c, pl, "textRiver.path");
                if (pth != null) rv.Path = pth;
            }
            return rv;
        }

        /// <summary>A polyline; bad points dropped, a non-array becomes null (the caller decides fallback).</summary>
        static List<double[]> ParsePath(Ctx c, List<object> pts, string P)
        {
            // Each point must be an array of at least two entries whose first two are numbers;
            // extra entries are ignored, and bad points are counted into one note. At most
            // MaxPathPoints (512) points are kept, and each coordinate is clamped to ±MaxXZ.
            if (pts == null) return null;
            var outPts = new List<double[]>();
            var bad = 0;
            for (var i = 0; i < pts.Count; i++)
            {
                if (outPts.Count >= MaxPathPoints) { c.Note(P + " capped at " + MaxPathPoints + " points"); break; }
                var p = pts[i] as List<object>;
                double? px = p != null && p.Count >= 2 ? KitJson.NumOf(p[0]) : null;
                double? pz = p != null && p.Count >= 2 ? KitJson.NumOf(p[1]) : null;
                if (px == null || pz == null) { bad++; continue; }
                outPts.Add(new[] { Clamp(c, px.Value, -MaxXZ, MaxXZ, P + ".x"), Clamp(c, pz.Value, -MaxXZ, MaxXZ, P + ".z") });
            }
            if (bad > 0) c.Note(P + ": " + bad + " bad points dropped");
            return outPts;
        }

        // ------------------------------------------------------------------ legality

        /// <summary>The self-check: every parsed layout must pass it, and anything written should
        /// pass it first. Returns false with the first problem found.</summary>
        public static bool IsLegal(ValeLayout L, out string problem)
        {
            // Any exception from Check, such as one from a null block it dereferences, becomes a
            // problem string, so IsLegal itself reports rather than throws.
            problem = null;
            try { problem = Check(L); }
            catch (Exception e) { problem = "check fault " + e.GetType().Name; }
            return problem == null;
        }

        /// <summary>
        /// Returns null when v is finite and inside [min, max]; otherwise it returns a message such
        /// as 'dens=5 outside [0,4]'. The 'R' format prints the double so that it round-trips. NaN
        /// is caught by the explicit test, since every comparison with NaN is false and the range
        /// tests alone would let it through.
        /// </summary>
        static string R(double v, double min, double max, string name)
        {
            if (double.IsNaN(v) || double.IsInfinity(v) || v < min || v > max)
                return name + "=" + v.ToString("R", CultureInfo.InvariantCulture) + " outside [" + min + "," + max + "]";
            return null;
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure. The ?? chains rely on R
        /// returning null for a pass, so the first non-null message wins.
        /// </summary>
        static string Check(ValeLayout L)
        {
            if (L == null) return "null layout";
            if (L.V != 3 && L.V != 4) return "v not 3 or 4";
            // Seed and origin must equal their own cleaned form. This holds for anything the
            // cleaners produced, because cleaning a second time changes nothing.
            if (L.Seed == null || L.Seed != CleanSeed(L.Seed)) return "seed";
            if (L.Tod != "day" && L.Tod != "golden" && L.Tod != "night") return "tod";
            string s;
            if ((s = R(L.Dens, 0, 4, "dens")) != null) return s;
            if (L.Origin == null || L.Origin != CleanOrigin(L.Origin)) return "origin";
            // CheckV4 runs for every layout, not only v4 ones, because it also enforces that a v3
            // layout carries only default v4 fields.
            if ((s = CheckV4(L)) != null) return s;
            if (L.Phys == null) return "phys null";
            var T = L.Phys;
            if ((s = R(T.BuddyR, 0.05, 10, "buddyR") ?? R(T.SolidFactor, 0, 4, "solidFactor") ??
                     R(T.SolidMinR, 0, 10, "solidMinR") ?? R(T.ClimbFactor, 0, 4, "climbFactor") ??
                     R(T.ClimbMaxTop, 0, 50, "climbMaxTop") ?? R(T.SoftFactor, 0, 4, "softFactor") ??
                     R(T.SoftMinBendTop, 0, 10, "softMinBendTop") ?? R(T.Cell, 0.5, 64, "cell") ??
                     R(T.DeflectPasses, 0, 32, "deflectPasses") ?? R(T.BrushTol, 0, 10, "brushTol") ??
                     R(T.BacktrackSteps, 0, 32, "backtrackSteps") ?? R(T.BuddyH, 0.1, 20, "buddyH") ??
                     R(T.StepUp, 0, 20, "stepUp") ?? R(T.BendMax, 0, 3.2, "bendMax") ??
                     R(T.ClimbEase, 0, 100, "climbEase") ?? R(T.BendIn, 0, 100, "bendIn") ??
                     R(T.BendOut, 0, 100, "bendOut")) != null) return s;
            // The override map is limited to MaxOverrides entries, with kind keys and one of the
            // three class words, matching what ParsePhys lets in.
            if (T.ClassOverride.Count > MaxOverrides) return "classOverride count";
            foreach (var kv in T.ClassOverride)
                if (!IsKind(kv.Key) || kv.Value != "soft" && kv.Value != "climb" && kv.Value != "solid")
                    return "classOverride " + kv.Key;
            // Each placed thing is checked against the ranges ParsePlaced clamps to, with y and
            // hue checked only when set. The hue bound 0.9999999999999999 is the largest double
            // below 1, so 1 itself is refused, as Wrap01 guarantees on parse.
            if (L.Placed.Count > MaxPlaced) return "placed count";
            for (var i = 0; i < L.Placed.Count; i++)
            {
                var p = L.Placed[i];
                var P = "placed[" + i + "]";
                if (p == null) return P + " null";
                if (!IsKind(p.K)) return P + ".k";
                if ((s = R(p.X, -MaxXZ, MaxXZ, P + ".x") ?? R(p.Z, -MaxXZ, MaxXZ, P + ".z") ??
                         (p.Y.HasValue ? R(p.Y.Value, MinY, MaxY, P + ".y") : null) ??
                         R(p.S, 0.01, 60, P + ".s") ?? R(p.H, 0.01, 60, P + ".h") ??
                         R(p.W, 0.01, 60, P + ".w") ?? R(p.Ry, -3600, 3600, P + ".ry") ??
                         R(p.Tx, -Math.PI, Math.PI, P + ".tx") ?? R(p.Tz, -Math.PI, Math.PI, P + ".tz") ??
                         (p.Hue.HasValue ? R(p.Hue.Value, 0, 0.9999999999999999, P + ".hue") : null) ??
                         R(p.Sat, 0, 1, P + ".sat") ?? R(p.Bright, 0, 4, P + ".bright")) != null) return s;
                if (p.Note != null && p.Note != CleanNote(p.Note)) return P + ".m";
            }

            var E = L.Env;
            // A layout without env passes from here. A present env must have every sub-block
            // non-null, including grass, circuit, textRiver, weather and cycles, which ParseEnv
            // replaces only when the file has them.
            if (E == null) return null;
            if (E.Sky == null || E.Terrain == null || E.Field == null || E.Light == null || E.Grass == null ||
                E.Circuit == null || E.TextRiver == null || E.Weather == null || E.Cycles == null)
                return "env block null";
            if ((s = R(E.Glow, 0, 3, "glow") ?? R(E.TodT, 0, 1, "todT") ??
                     CheckSky(E.Sky, true, "sky") ?? CheckLight(E.Light, "light")) != null) return s;
            var T2 = E.Terrain;
            if ((s = R(T2.W, 8, 400, "terrain.w") ?? R(T2.D, 8, 400, "terrain.d") ??
                     R(T2.Cz, -400, 400, "terrain.cz") ?? R(T2.CornerR, 0, 1, "terrain.cornerR") ??
                     R(T2.Roughness, 0, 5, "terrain.roughness") ?? R(T2.Height, 0, 5, "terrain.height")) != null) return s;
            // Enumerations are compared with the same word lists ParseTerrain and ParseField
            // accept, so adding a word means updating both sides.
            if ((T2.Shape != "rect" && T2.Shape != "round" && T2.Shape != "oval" && T2.Shape != "hex") ||
                !IsColor(T2.Ground) ||
                (T2.Material != "lambert" && T2.Material != "toon" && T2.Material != "matte") ||
                (T2.Edge != "slab" && T2.Edge != "none")) return "terrain enum/colour";
            var F = E.Field;
            if ((s = R(F.CornerR, 0, 1, "field.cornerR") ?? R(F.Height, 0.5, 200, "field.height") ??
                     R(F.Opacity, 0, 1, "field.opacity") ?? R(F.Pulse, 0, 5, "field.pulse") ??
                     R(F.Grid, 0, 2, "field.grid")) != null) return s;
            if ((F.Style != "lines" && F.Style != "glass" && F.Style != "energy" && F.Style != "none") ||
                !IsColor(F.Color) || F.Pad == null || !IsColor(F.Pad.Color)) return "field enum/colour";
            var G = E.Grass;
            if ((s = R(G.Coverage, 0, 1, "grass.coverage") ?? R(G.Density, 0, 4, "grass.density") ??
                     R(G.BladeH, 0.05, 5, "grass.bladeH") ?? R(G.BladeW, 0.05, 5, "grass.bladeW") ??
                     R(G.Variance, 0, 4, "grass.variance")) != null) return s;
            if (!IsColor(G.Color)) return "grass.color";
            var C = E.Circuit;
            if ((s = R(C.Density, 0.05, 5, "circuit.density") ?? R(C.Speed, 0, 10, "circuit.speed")) != null) return s;
            // Every circuit path needs at least two points, the same minimum ParseCircuit applies;
            // the river path, checked next with a minimum of 0, may be empty.
            if (!IsColor(C.Color) || C.Style != "traces" || C.Paths == null || C.Paths.Count > MaxPaths) return "circuit";
            for (var i = 0; i < C.Paths.Count; i++)
                if ((s = CheckPath(C.Paths[i], 2, "circuit.paths")) != null) return s;
            var Rv = E.TextRiver;
            if ((s = R(Rv.Speed, 0.01, 10, "textRiver.speed") ?? R(Rv.Width, 0.1, 20, "textRiver.width") ??
                     CheckPath(Rv.Path, 0, "textRiver.path")) != null) return s;
            if (!IsColor(Rv.Color)) return "textRiver.color";
            // && binds tighter than ||, so the wind is tested only when the mode is valid. The
            // single return therefore yields the range message when the wind failed, and
            // 'weather.mode' when the mode failed, because s is still null from the passing checks
            // above.
            if (E.Weather.Mode != "sim" && E.Weather.Mode != "on" && E.Weather.Mode != "off" ||
                (s = R(E.Weather.Wind, -5, 5, "weather.wind")) != null) return s ?? "weather.mode";
            // Cycle entries may only be keyed night, golden or day and may not be null; each part
            // they carry is checked with the reduced sky rules.
            foreach (var kv in E.Cycles)
            {
                if (kv.Key != "night" && kv.Key != "golden" && kv.Key != "day" || kv.Value == null) return "cycles key " + kv.Key;
                if (kv.Value.Sky != null && (s = CheckSky(kv.Value.Sky, false, "cycles.sky")) != null) return s;
                if (kv.Value.Light != null && (s = CheckLight(kv.Value.Light, "cycles.light")) != null) return s;
                if (kv.Value.Glow.HasValue && (s = R(kv.Value.Glow.Value, 0, 3, "cycles.glow")) != null) return s;
            }
            return null;
        }

        /// <summary>v4 block checks: the lists are never null, a v3 layout carries only defaults, and
        /// every v4 field is in range.</summary>
        static string CheckV4(ValeLayout L)
        {
            // The three lists must exist for every version, because the checks below index into
            // them without null tests.
            if (L.Bookmarks == null || L.Slots == null) return "v:4 lists null";
            if (L.Meadows == null) return "v:4 lists null";
            // A v3 layout is legal only with every v4 field at its default, so code that sets a v4
            // field must also set V to 4 or the check fails.
            if (L.V != 4)
            {
                if (L.Name != "" || L.Theme != "" || L.Kit != "base" || L.Home != null || L.Bookmarks.Count != 0 ||
                    L.Slots.Count != 0 || L.Meta != null || L.Heart != null || L.Pond != null || L.Meadows.Count != 0 ||
                    L.Ground != null || L.Buddies != 0)
                    return "v:4 fields on a v:3 layout (set V = 4)";
                return null;
            }
            // 0 passes here as unset, although a v4 file that carries buddies always parses to
            // 1..8.
            if (L.Buddies < 0 || L.Buddies > 8) return "buddies";
            string s;
            if (L.Ground != null && (s = CheckGround(L.Ground)) != null) return s;
            // heart and pond are optional, but when present they must have exactly 2 and 3
            // elements in range. The specific range message is reduced to 'heart' or 'pond'.
            if (L.Heart != null && (L.Heart.Length != 2 ||
                (s = R(L.Heart[0], -MaxXZ, MaxXZ, "heart.x") ?? R(L.Heart[1], -MaxXZ, MaxXZ, "heart.z")) != null))
                return "heart";
            if (L.Pond != null && (L.Pond.Length != 3 ||
                (s = R(L.Pond[0], -MaxXZ, MaxXZ, "pond.x") ?? R(L.Pond[1], -MaxXZ, MaxXZ, "pond.z") ??
                     R(L.Pond[2], PondRMin, PondRMax, "pond.r")) != null))
                return "pond";
            if (L.Meadows.Count > MaxMeadows) return "meadows count";
            for (var i = 0; i < L.Meadows.Count; i++)
            {
                var m = L.Meadows[i];
                if (m == null || m.Length != 4 ||
                    (s = R(m[0], -MaxXZ, MaxXZ, "m.x") ?? R(m[1], -MaxXZ, MaxXZ, "m.z") ??
                         R(m[2], MeadowRMin, MeadowRMax, "m.r") ??
                         R(m[3], MeadowHMin, 4.0, "m.h")) != null)
                    return "meadows[" + i + "]";
            }
            // Text fields must already be in cleaned form, exactly as Text and CleanText produce
            // them.
            if (L.Name == null || L.Name != CleanText(L.Name, MaxName)) return "name";
            if (!IsThemeRef(L.Theme)) return "theme";
            if (!IsKitRef(L.Kit)) return "kit";
            string vs;
            if (L.Home != null && (vs = CheckView(L.Home, "home")) != null) return vs;
            if (L.Bookmarks.Count > MaxBookmarks) return "bookmarks count";
            for (var i = 0; i < L.Bookmarks.Count; i++)
            {
                if (L.Bookmarks[i] == null) return "bookmarks[" + i + "] null";
                if ((vs = CheckView(L.Bookmarks[i], "bookmarks[" + i + "]")) != null) return vs;
            }
            if (L.Slots.Count > MaxSlots) return "slots count";
            for (var i = 0; i < L.Slots.Count; i++)
            {
                var h = L.Slots[i];
                var P = "slots[" + i + "]";
                if (h == null) return P + " null";
                if (Array.IndexOf(SlotKeys, h.Bp) < 0) return P + ".bp";
                if ((vs = R(h.X, -MaxXZ, MaxXZ, P + ".x") ?? R(h.Z, -MaxXZ, MaxXZ, P + ".z")) != null) return vs;
            }
            var mt = L.Meta;
            // meta is optional. When present, both strings must be non-null and in cleaned form,
            // which the parser ensures by turning missing keys into ''.
            if (mt != null && (mt.Lab == null || mt.Lab != CleanText(mt.Lab, MaxMeta) ||
                               mt.Made == null || mt.Made != CleanText(mt.Made, MaxMeta)))
                return "meta";
            return null;
        }

        /// <summary>Ground legality: every container capped, every row of its fixed width and in range.</summary>
        static string CheckGround(ValeGround G)
        {
            // Every container list must exist, even when empty, because the loops below index
            // their rows without null checks on the lists.
            if (G.Bumps == null || G.Basins == null || G.Channels == null || G.Giants == null ||
                G.Flora == null || G.Decks == null || G.Marks == null)
                return "ground lists null";
            string s;
            if ((s = R(G.Base, -64, 64, "ground.base")) != null) return s;
            // These counts mirror the caps in ParseGround and ParseFrontier: 64 bumps, 12 basins,
            // 4 channels, MaxOverrides giants, 2000 flora, 8 decks and 32 marks.
            if (G.Bumps.Count > 64 || G.Basins.Count > 12 ||
                G.Channels.Count > 4 || G.Giants.Count > MaxOverrides ||
                G.Flora.Count > 2000 || G.Decks.Count > 8 ||
                G.Marks.Count > 32) return "ground count";
            for (var i = 0; i < G.Bumps.Count; i++)
            {
                var r = G.Bumps[i];
                var P = "ground.bumps[" + i + "]";
                if (r == null || r.Length != 5) return P;
                if ((s = R(r[0], -MaxXZ, MaxXZ, P + ".x") ?? R(r[1], -MaxXZ, MaxXZ, P + ".z") ??
                         R(r[2], 0.05, 512, P + ".r") ?? R(r[3], -64, 64, P + ".h") ??
                         R(r[4], 0, 1, P + ".steep")) != null) return s;
            }
            for (var i = 0; i < G.Basins.Count; i++)
            {
                var r = G.Basins[i];
                var P = "ground.basins[" + i + "]";
                if (r == null || (r.Length != 7 && r.Length != 8)) return P;
                // An 8-number basin must carry a whole liquid from 1 to 4. A liquid of 0 is legal
                // only in the 7-number form that ParseGround and BasinRows produce.
                if (r.Length == 8 && (r[7] < 1 || r[7] >= 5 || r[7] != Math.Floor(r[7]))) return P + ".liq";
                if ((s = R(r[0], -MaxXZ, MaxXZ, P + ".x") ?? R(r[1], -MaxXZ, MaxXZ, P + ".z") ??
                         R(r[2], 0.05, 512, P + ".rx") ?? R(r[3], 0.05, 512, P + ".rz") ??
                         R(r[4], 0.01, 64, P + ".depth") ?? R(r[5], 0, 1, P + ".usual")) != null) return s;
                // The outlet must be -1 or a whole index into the channel list, which is how the
                // fix-up in ParseGround leaves it.
                if (!IsIdx(r[6], G.Channels.Count)) return P + ".out";
            }
            for (var i = 0; i < G.Channels.Count; i++)
            {
                var c = G.Channels[i];
                var P = "ground.channels[" + i + "]";
                // Channel points are a flat, even-length array of 4 to 64 numbers, that is 2 to 32
                // points, matching ParseChannel's limits.
                if (c == null || c.Pts == null || (c.Pts.Length & 1) == 1 || c.Pts.Length < 4 || c.Pts.Length > 64) return P + ".pts";
                for (var k = 0; k < c.Pts.Length; k++) if ((s = R(c.Pts[k], -MaxXZ, MaxXZ, P + ".pts")) != null) return s;
                if ((s = R(c.W, 0.05, 512, P + ".w") ?? R(c.Depth, 0.01, 64, P + ".depth") ??
                         R(c.FordRise, 0, 64, P + ".fordRise")) != null) return s;
                if (!IsIdx(c.From, G.Basins.Count) || !IsIdx(c.To, G.Basins.Count) || !IsIdx(c.FordAt, c.N)) return P + " index";
                // Liquid ids on channels run 0..4, and 0 is allowed here, unlike on 8-number
                // basins.
                if (c.Liq < 0 || c.Liq >= 5) return P + ".liq";
            }
            for (var i = 0; i < G.Giants.Count; i++)
            {
                var v = G.Giants[i];
                var P = "ground.giants[" + i + "]";
                if (v == null || v.Length != 10) return P;
                if (v[0] < 0 || v[0] >= 32 || v[0] != Math.Floor(v[0])) return P + ".kind";
                if ((s = R(v[1], -MaxXZ, MaxXZ, P + ".x") ?? R(v[2], -MaxXZ, MaxXZ, P + ".z") ??
                         R(v[3], 0, 512, P + ".r") ?? R(v[4], 0, 512, P + ".canopy") ??
                         R(v[5], 0, 512, P + ".h") ?? R(v[8], -Math.PI, Math.PI, P + ".rot") ??
                         R(v[9], 0, 512, P + ".span")) != null) return s;
                // float must be exactly 0 or 1, and var a whole number in 0..63, the only values
                // ParseGround writes.
                if (v[6] != 0 && v[6] != 1) return P + ".float";
                if (v[7] < 0 || v[7] > 63 || v[7] != Math.Floor(v[7])) return P + ".var";
            }
            // relief and surface are optional. When set, they must hold exactly 4225 heights
            // within ±64 and 4096 ids below 16.
            if (G.Relief != null)
            {
                if (G.Relief.Length != 4225) return "ground.relief length";
                for (var i = 0; i < G.Relief.Length; i++)
                    if ((s = R(G.Relief[i], -64, 64, "ground.relief")) != null) return s;
            }
            if (G.Surface != null)
            {
                if (G.Surface.Length != 4096) return "ground.surface length";
                for (var i = 0; i < G.Surface.Length; i++)
                    if (G.Surface[i] >= 16) return "ground.surface id";
            }
            for (var i = 0; i < G.Flora.Count; i++)
            {
                var r = G.Flora[i];
                var P = "ground.flora[" + i + "]";
                if (r == null || r.Length != 6) return P;
                if (r[0] < 0 || r[0] >= 14 || r[0] != Math.Floor(r[0])) return P + ".kind";
                if ((s = R(r[1], -MaxXZ, MaxXZ, P + ".x") ?? R(r[2], -MaxXZ, MaxXZ, P + ".z") ??
                         R(r[3], 0.05, 32, P + ".s") ?? R(r[4], -Math.PI, Math.PI, P + ".rot")) != null) return s;
                if (r[5] < 0 || r[5] > 63 || r[5] != Math.Floor(r[5])) return P + ".var";
            }
            for (var i = 0; i < G.Decks.Count; i++)
            {
                var r = G.Decks[i];
                var P = "ground.decks[" + i + "]";
                if (r == null || r.Length != 9) return P;
                if ((s = R(r[0], -MaxXZ, MaxXZ, P + ".ax") ?? R(r[1], -MaxXZ, MaxXZ, P + ".az") ??
                         R(r[2], -MaxXZ, MaxXZ, P + ".bx") ?? R(r[3], -MaxXZ, MaxXZ, P + ".bz") ??
                         R(r[4], 0.1, 64, P + ".w") ??
                         R(r[5], -64, 64, P + ".za") ??
                         R(r[6], -64, 64, P + ".zb") ??
                         R(r[7], -64, 64, P + ".sag")) != null) return s;
                // form is the last of the nine deck numbers and must be a whole 0, 1 or 2.
                if (r[8] < 0 || r[8] >= 3 || r[8] != Math.Floor(r[8])) return P + ".form";
            }
            for (var i = 0; i < G.Marks.Count; i++)
            {
                // corner kinds only
                var r = G.Marks[i];
                var P = "ground.marks[" + i + "]";
                if (r == null || r.Length != 4) return P;
                if (r[0] < 0 || r[0] >= 4 || r[0] != Math.Floor(r[0])) return P + ".kind";
                if ((s = R(r[1], -MaxXZ, MaxXZ, P + ".x") ?? R(r[2], -MaxXZ, MaxXZ, P + ".z") ??
                         R(r[3], 0, 512, P + ".r")) != null) return s;
            }
            return null;
        }

        /// <summary>-1 (explicit "none") or an in-range record index.</summary>
        static bool IsIdx(double v, int count) { return v == -1 || (v >= 0 && v < count && v == Math.Floor(v)); }

        /// <summary>
        /// Callers pass only non-null views: home is tested before the call, and a null bookmark is
        /// reported before CheckView is reached.
        /// </summary>
        static string CheckView(LayoutView v, string P)
        {
            if (v.Name == null || v.Name != CleanText(v.Name, MaxName)) return P + ".name";
            return R(v.Theta, -Math.PI, Math.PI, P + ".theta") ?? R(v.Phi, ViewPhiMin, ViewPhiMax, P + ".phi") ??
                   R(v.Radius, ViewRadiusMin, ViewRadiusMax, P + ".radius") ?? R(v.Tx, -MaxXZ, MaxXZ, P + ".tx") ??
                   R(v.Ty, -MaxXZ, MaxXZ, P + ".ty") ?? R(v.Tz, -MaxXZ, MaxXZ, P + ".tz");
        }

        static string CheckPath(List<double[]> poly, int minPts, string P)
        {
            // The point count must lie between minPts and MaxPathPoints, and each point must be an
            // [x, z] pair within ±MaxXZ.
            if (poly == null || poly.Count > MaxPathPoints || poly.Count < minPts) return P + " size";
            for (var i = 0; i < poly.Count; i++)
            {
                var pt = poly[i];
                if (pt == null || pt.Length != 2) return P + " point";
                string s;
                if ((s = R(pt[0], -MaxXZ, MaxXZ, P + ".x") ?? R(pt[1], -MaxXZ, MaxXZ, P + ".z")) != null) return s;
            }
            return null;
        }

        static string CheckSky(SkyEnv s, bool full, string P)
        {
            // Cycle skies pass full as false and return after the star checks, so atmos and
            // deepField are checked only on the main sky. The integer counts pass through R as
            // doubles.
            if (s.Neb == null || s.Stars == null || s.DeepField == null) return P + " block null";
            if (!IsColor(s.Top) || !IsColor(s.Mid) || !IsColor(s.Horiz)) return P + " colour";
            if (s.Pattern != "gradient" && s.Pattern != "aurora" && s.Pattern != "banded" && s.Pattern != "clouds") return P + ".pattern";
            string r;
            if ((r = R(s.DomeBright, 0, 4, P + ".domeBright") ?? R(s.Neb.Count, 0, 64, P + ".neb.count") ??
                     R(s.Neb.Density, 0, 4, P + ".neb.density") ?? R(s.Neb.Softness, 0, 4, P + ".neb.softness") ??
                     R(s.Neb.HueA, 0, 360, P + ".neb.hueA") ?? R(s.Neb.HueB, 0, 360, P + ".neb.hueB") ??
                     R(s.Neb.HueC, 0, 360, P + ".neb.hueC") ?? R(s.Neb.Seed, 0, 1e9, P + ".neb.seed") ??
                     R(s.Stars.Count, 0, MaxPlaced, P + ".stars.count") ?? R(s.Stars.Brightness, 0, 4, P + ".stars.brightness") ??
                     R(s.Stars.Size, 0.05, 10, P + ".stars.size") ?? R(s.Stars.Twinkle, 0, 1, P + ".stars.twinkle")) != null) return r;
            if (!full) return null;
            if (s.Atmos != null && (r = R(s.Atmos.Stars, 0, 5, "atmos.stars") ?? R(s.Atmos.Planets, 0, 12, "atmos.planets") ??
                                        R(s.Atmos.CodeRain, 0, 1, "atmos.codeRain")) != null) return r;
            var D = s.DeepField;
            return R(D.Density, 0, 5, "deepField.density") ?? R(D.Clustering, 0, 1, "deepField.clustering") ??
                   R(D.Brightness, 0, 4, "deepField.brightness") ?? R(D.Size, 0, 5, "deepField.size") ??
                   R(D.NebCount, 0, 12, "deepField.nebCount") ?? R(D.NebHueA, 0, 360, "deepField.nebHueA") ??
                   R(D.NebHueB, 0, 360, "deepField.nebHueB") ?? R(D.NebHueC, 0, 360, "deepField.nebHueC") ??
                   R(D.NebBright, 0, 4, "deepField.nebBright");
        }

        static string CheckLight(LightEnv l, string P)
        {
            // All three light colours must be valid, even when the matching intensity is 0.
            if (!IsColor(l.KeyColor) || !IsColor(l.AmbColor) || !IsColor(l.RimColor)) return P + " colour";
            return R(l.KeyI, 0, 10, P + ".keyI") ?? R(l.AmbI, 0, 10, P + ".ambI") ?? R(l.RimI, 0, 10, P + ".rimI");
        }

        // ------------------------------------------------------------------ write

        /// <summary>Deterministic: fixed field order, classOverride keys sorted ordinally.
        /// <see cref="IsLegal"/> should pass before anything reaches this.</summary>
        public static string ToJson(ValeLayout L)
        {
            // A null layout is written as NewDefault() would be. Keys come out in a fixed order,
            // so equal layouts produce equal text.
            var sb = new StringBuilder(64 * 1024);
            if (L == null) L = NewDefault();
            var v4 = L.V == 4;
            // The version key follows L.V == 4. Any other V, including values Check refuses, is
            // written as 3, and the v4 block is then omitted entirely.
            sb.Append(v4 ? "{\"v\":4,\"seed\":" : "{\"v\":3,\"seed\":");
            KitJson.Str(sb, L.Seed ?? "vale-6");
            sb.Append(",\"tod\":"); KitJson.Str(sb, L.Tod ?? "day");
            sb.Append(",\"dens\":"); KitJson.Num(sb, L.Dens);
            sb.Append(",\"buddy\":").Append(L.Buddy ? "true" : "false");
            if (L.Env != null) { sb.Append(",\"env\":"); WriteEnv(sb, L.Env); }
            // phys is always written, with a fresh PhysTune standing in when the layout has none,
            // while env is written only when present.
            sb.Append(",\"phys\":"); WritePhys(sb, L.Phys ?? new PhysTune());
            sb.Append(",\"placed\":[");
            var first = true;
            for (var i = 0; i < L.Placed.Count; i++)
            {
                var p = L.Placed[i];
                if (p == null) continue; // legality refuses this layout; the writer still stays safe
                if (!first) sb.Append(',');
                first = false;
                // Every placed entry starts with k, so F can always put a comma before its field.
                // The optional y and hue are left out when unset, while s, h, w and the angles are
                // always written, with tz before tx.
                sb.Append("{\"k\":"); KitJson.Str(sb, p.K);
                F(sb, "x", p.X); F(sb, "z", p.Z); if (p.Y != null) F(sb, "y", p.Y.Value);
                F(sb, "s", p.S);
                F(sb, "h", p.H); F(sb, "w", p.W);
                F(sb, "ry", p.Ry); F(sb, "tz", p.Tz); F(sb, "tx", p.Tx);
                if (p.Hue != null) F(sb, "hue", p.Hue.Value);
                F(sb, "sat", p.Sat); F(sb, "bright", p.Bright);
                if (p.Note != null) { sb.Append(",\"m\":"); KitJson.Str(sb, p.Note); }
                sb.Append('}');
            }
            sb.Append(']');
            // An empty origin is left out of the text.
            if (!string.IsNullOrEmpty(L.Origin)) { sb.Append(",\"origin\":"); KitJson.Str(sb, L.Origin); }
            if (v4) WriteV4(sb, L);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>v4 fields after buddy/phys/placed/(origin). `home` and `meta` are written as null
        /// when absent.</summary>
        static void WriteV4(StringBuilder sb, ValeLayout L)
        {
            // name, theme and kit are always written, and null stands for an absent home or meta.
            // ParseV4 skips null values, so these read back as unset.
            sb.Append(",\"name\":"); KitJson.Str(sb, L.Name ?? "");
            sb.Append(",\"theme\":"); KitJson.Str(sb, L.Theme ?? "");
            sb.Append(",\"kit\":"); KitJson.Str(sb, L.Kit ?? "base");
            sb.Append(",\"home\":");
            if (L.Home != null) WriteView(sb, L.Home); else sb.Append("null");
            // lists are non-null by the legality check; written defensively anyway so a half-made
            // record is still valid JSON
            sb.Append(",\"bookmarks\":[");
            var first = true;
            if (L.Bookmarks != null) foreach (var b in L.Bookmarks) if (b != null) { if (!first) sb.Append(','); first = false; WriteView(sb, b); }
            sb.Append("],\"slots\":[");
            first = true;
            if (L.Slots != null) foreach (var h in L.Slots) if (h != null)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('{'); KS(sb, "bp", h.Bp ?? "", true); K(sb, "x", h.X, false); K(sb, "z", h.Z, false); sb.Append('}');
            }
            sb.Append("],\"meta\":");
            if (L.Meta != null) { sb.Append('{'); KS(sb, "lab", L.Meta.Lab ?? "", true); KS(sb, "made", L.Meta.Made ?? "", false); sb.Append('}'); }
            else sb.Append("null");
            // heart and pond are written only when they have exactly the shapes the parser
            // accepts, and meadows only when at least one row exists; meadow rows of the wrong
            // shape are skipped.
            if (L.Heart != null && L.Heart.Length == 2)
            {
                sb.Append(",\"heart\":["); KitJson.Num(sb, L.Heart[0]); sb.Append(','); KitJson.Num(sb, L.Heart[1]); sb.Append(']');
            }
            if (L.Pond != null && L.Pond.Length == 3)
            {
                sb.Append(",\"pond\":["); KitJson.Num(sb, L.Pond[0]); sb.Append(','); KitJson.Num(sb, L.Pond[1]);
                sb.Append(','); KitJson.Num(sb, L.Pond[2]); sb.Append(']');
            }
            if (L.Meadows != null && L.Meadows.Count > 0)
            {
                sb.Append(",\"meadows\":[");
                first = true;
                foreach (var m in L.Meadows) if (m != null && m.Length == 4)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('['); KitJson.Num(sb, m[0]); sb.Append(','); KitJson.Num(sb, m[1]);
                    sb.Append(','); KitJson.Num(sb, m[2]); sb.Append(','); KitJson.Num(sb, m[3]);
                    sb.Append(']');
                }
                sb.Append(']');
            }
            if (L.Ground != null) WriteGround(sb, L.Ground);
            // A buddies of 0 is left out, so it reads back as unset instead of being clamped up to
            // 1 by ParseV4.
            if (L.Buddies > 0) { sb.Append(",\"buddies\":"); KitJson.Num(sb, L.Buddies); }
        }

        /// <summary>The ground block: fixed-width rows in fixed order; optional containers omitted when empty.</summary>
        static void WriteGround(StringBuilder sb, ValeGround G)
        {
            // bumps, basins, channels and giants are always written, even as empty arrays. relief
            // and surface are written only at their exact sizes, and flora, decks and marks only
            // when non-empty.
            sb.Append(",\"ground\":{\"base\":"); KitJson.Num(sb, G.Base);
            sb.Append(",\"bumps\":"); Rows(sb, G.Bumps, 5);
            sb.Append(",\"basins\":"); BasinRows(sb, G.Basins);
            sb.Append(",\"channels\":[");
            var first = true;
            // Null channels, and channels without points, are skipped. Each channel is written
            // with its flat pts array and all of its numeric fields; liq is left out when 0, so
            // ParseChannel leaves it at its initial value on the way back.
            foreach (var c in G.Channels) if (c != null && c.Pts != null)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"pts\":[");
                for (var k = 0; k < c.Pts.Length; k++) { if (k > 0) sb.Append(','); KitJson.Num(sb, c.Pts[k]); }
                sb.Append(']');
                K(sb, "w", c.W, false); K(sb, "depth", c.Depth, false); K(sb, "from", c.From, false);
                K(sb, "to", c.To, false); K(sb, "ford", c.FordAt, false); K(sb, "fordRise", c.FordRise, false);
                if (c.Liq != 0) K(sb, "liq", c.Liq, false);
                sb.Append('}');
            }
            sb.Append("],\"giants\":"); Rows(sb, G.Giants, 10);
            // Heights are rounded to hundredths again on write, so a relief set in code with finer
            // values loses that detail in the text.
            if (G.Relief != null && G.Relief.Length == 4225)
            {
                sb.Append(",\"relief\":[");
                // centimetre rounding keeps the text short
                for (var i = 0; i < G.Relief.Length; i++) { if (i > 0) sb.Append(','); KitJson.Num(sb, Math.Round(G.Relief[i] * 100) / 100); }
                sb.Append(']');
            }
            if (G.Surface != null && G.Surface.Length == 4096)
            {
                sb.Append(",\"surface\":");
                // The surface bytes go out as one base64 string, the form ParseFrontier decodes
                // with Convert.FromBase64String.
                KitJson.Str(sb, Convert.ToBase64String(G.Surface));
            }
            if (G.Flora != null && G.Flora.Count > 0) { sb.Append(",\"flora\":"); Rows(sb, G.Flora, 6); }
            if (G.Decks != null && G.Decks.Count > 0) { sb.Append(",\"decks\":"); Rows(sb, G.Decks, 9); }
            if (G.Marks != null && G.Marks.Count > 0) { sb.Append(",\"marks\":"); Rows(sb, G.Marks, 4); }
            sb.Append('}');
        }

        /// <summary>Basins may carry 8 numbers (the liquid); a liquid of 0 is written as the 7-number row.</summary>
        static void BasinRows(StringBuilder sb, List<double[]> rows)
        {
            sb.Append('[');
            var first = true;
            if (rows != null) foreach (var r in rows) if (r != null && (r.Length == 7 || r.Length == 8))
            {
                // An 8-number row is cut to 7 when its liquid is 0, so a row ending in 0 is
                // written as its first seven numbers.
                var n = r.Length == 8 && r[7] != 0 ? 8 : 7;
                if (!first) sb.Append(',');
                first = false;
                sb.Append('[');
                for (var i = 0; i < n; i++) { if (i > 0) sb.Append(','); KitJson.Num(sb, r[i]); }
                sb.Append(']');
            }
            sb.Append(']');
        }

        /// <summary>A `[[n,...],[n,...]]` block at fixed width n, rows out of shape dropped (they cannot parse back).</summary>
        static void Rows(StringBuilder sb, List<double[]> rows, int n)
        {
            sb.Append('[');
            var first = true;
            // Null rows and rows of the wrong width are skipped rather than padded, so the written
            // array may hold fewer rows than the list.
            if (rows != null) foreach (var r in rows) if (r != null && r.Length == n)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('[');
                for (var i = 0; i < n; i++) { if (i > 0) sb.Append(','); KitJson.Num(sb, r[i]); }
                sb.Append(']');
            }
            sb.Append(']');
        }

        /// <summary>One view: `{name, theta, phi, radius, tx, ty, tz}` (fixed order).</summary>
        static void WriteView(StringBuilder sb, LayoutView v)
        {
            sb.Append('{');
            // A null name is written as ''. The numbers are written as stored, without clamping
            // again.
            KS(sb, "name", v.Name ?? "", true);
            K(sb, "theta", v.Theta, false); K(sb, "phi", v.Phi, false); K(sb, "radius", v.Radius, false);
            K(sb, "tx", v.Tx, false); K(sb, "ty", v.Ty, false); K(sb, "tz", v.Tz, false);
            sb.Append('}');
        }

        /// <summary>
        /// F always puts a comma first, so it is used only after a key has already been written. K,
        /// KS and KB take a first flag that leaves out the comma before an object's opening key.
        /// </summary>
        static void F(StringBuilder sb, string k, double v) { sb.Append(",\"").Append(k).Append("\":"); KitJson.Num(sb, v); }
        static void K(StringBuilder sb, string k, double v, bool first) { if (!first) sb.Append(','); sb.Append('"').Append(k).Append("\":"); KitJson.Num(sb, v); }
        static void KS(StringBuilder sb, string k, string v, bool first) { if (!first) sb.Append(','); sb.Append('"').Append(k).Append("\":"); KitJson.Str(sb, v); }
        static void KB(StringBuilder sb, string k, bool v, bool first) { if (!first) sb.Append(','); sb.Append('"').Append(k).Append("\":").Append(v ? "true" : "false"); }

        static void WriteEnv(StringBuilder sb, ValeEnv E)
        {
            // Each env block is written in full, with a fresh default object standing in for any
            // null block, so the output always has the four blocks ParseRoot needs before it runs
            // ParseEnv.
            sb.Append('{');
            K(sb, "glow", E.Glow, true);
            sb.Append(",\"sky\":"); WriteSky(sb, E.Sky ?? new SkyEnv(), true);
            var T = E.Terrain ?? new TerrainEnv();
            sb.Append(",\"terrain\":{"); K(sb, "w", T.W, true); K(sb, "d", T.D, false); K(sb, "cz", T.Cz, false);
            KS(sb, "shape", T.Shape, false); K(sb, "cornerR", T.CornerR, false);
            K(sb, "roughness", T.Roughness, false); K(sb, "height", T.Height, false);
            KS(sb, "ground", T.Ground, false); KS(sb, "material", T.Material, false); KS(sb, "edge", T.Edge, false); sb.Append('}');
            var F = E.Field ?? new FieldEnv();
            sb.Append(",\"field\":{"); KS(sb, "style", F.Style, true); K(sb, "cornerR", F.CornerR, false);
            K(sb, "height", F.Height, false); KS(sb, "color", F.Color, false); K(sb, "opacity", F.Opacity, false);
            K(sb, "pulse", F.Pulse, false); K(sb, "grid", F.Grid, false);
            var P = F.Pad ?? new PadEnv();
            sb.Append(",\"pad\":{"); KS(sb, "color", P.Color, true); KB(sb, "cap", P.Cap, false); sb.Append("}}");
            sb.Append(",\"light\":"); WriteLight(sb, E.Light ?? new LightEnv());
            var G = E.Grass ?? new GrassEnv();
            sb.Append(",\"grass\":{"); K(sb, "coverage", G.Coverage, true); K(sb, "density", G.Density, false);
            K(sb, "bladeH", G.BladeH, false); K(sb, "bladeW", G.BladeW, false); KS(sb, "color", G.Color, false);
            K(sb, "variance", G.Variance, false); sb.Append('}');
            var C = E.Circuit ?? new CircuitEnv();
            sb.Append(",\"circuit\":{"); KB(sb, "on", C.On, true); K(sb, "density", C.Density, false);
            KS(sb, "color", C.Color, false); K(sb, "speed", C.Speed, false); KS(sb, "style", C.Style, false);
            sb.Append(",\"paths\":[");
            if (C.Paths != null) for (var i = 0; i < C.Paths.Count; i++) { if (i > 0) sb.Append(','); WritePath(sb, C.Paths[i]); }
            sb.Append("]}");
            var Rv = E.TextRiver ?? new TextRiverEnv();
            sb.Append(",\"textRiver\":{"); KB(sb, "on", Rv.On, true); KS(sb, "color", Rv.Color, false);
            K(sb, "speed", Rv.Speed, false); K(sb, "width", Rv.Width, false);
            sb.Append(",\"path\":"); WritePath(sb, Rv.Path); sb.Append('}');
            var Wh = E.Weather ?? new WeatherEnv();
            sb.Append(",\"weather\":{"); KS(sb, "mode", Wh.Mode, true); K(sb, "wind", Wh.Wind, false); sb.Append('}');
            // camera is written as a fixed empty block; ParseEnv does not read it.
            sb.Append(",\"camera\":{\"home\":null,\"bookmarks\":[]}");
            sb.Append(",\"cycles\":{");
            // Cycles are written in the order night, golden, day, and skipped when absent or null.
            // Inside a cycle, the f2 flag decides whether a comma comes before light or glow.
            var cn = new[] { "night", "golden", "day" };
            var firstC = true;
            for (var i = 0; i < cn.Length; i++)
            {
                CycleLook cl;
                if (E.Cycles == null || !E.Cycles.TryGetValue(cn[i], out cl) || cl == null) continue;
                if (!firstC) sb.Append(',');
                firstC = false;
                sb.Append('"').Append(cn[i]).Append("\":{");
                var f2 = true;
                if (cl.Sky != null) { sb.Append("\"sky\":"); WriteSky(sb, cl.Sky, false); f2 = false; }
                if (cl.Light != null) { if (!f2) sb.Append(','); sb.Append("\"light\":"); WriteLight(sb, cl.Light); f2 = false; }
                if (cl.Glow.HasValue) K(sb, "glow", cl.Glow.Value, f2);
                sb.Append('}');
            }
            sb.Append('}');
            // todT comes after the cycles object, and K adds the separating comma.
            K(sb, "todT", E.TodT, false);
            sb.Append('}');
        }

        static void WriteSky(StringBuilder sb, SkyEnv s, bool full)
        {
            sb.Append('{');
            KS(sb, "top", s.Top, true); KS(sb, "mid", s.Mid, false); KS(sb, "horiz", s.Horiz, false);
            K(sb, "domeBright", s.DomeBright, false); KS(sb, "pattern", s.Pattern, false);
            var n = s.Neb ?? new NebEnv();
            sb.Append(",\"neb\":{"); K(sb, "count", n.Count, true); K(sb, "density", n.Density, false);
            K(sb, "softness", n.Softness, false); K(sb, "hueA", n.HueA, false); K(sb, "hueB", n.HueB, false);
            K(sb, "hueC", n.HueC, false); K(sb, "seed", n.Seed, false); sb.Append('}');
            var st = s.Stars ?? new StarsEnv();
            sb.Append(",\"stars\":{"); K(sb, "count", st.Count, true); K(sb, "brightness", st.Brightness, false);
            K(sb, "size", st.Size, false);
            // A twinkle of exactly 0 or 1 is written as false or true; any other value is written
            // as the number.
            if (st.Twinkle == 0 || st.Twinkle == 1) KB(sb, "twinkle", st.Twinkle == 1, false);
            else K(sb, "twinkle", st.Twinkle, false);
            sb.Append('}');
            // Only the main sky writes city, atmos and deepField, matching what ParseSky reads
            // when full is set.
            if (full)
            {
                KB(sb, "city", s.City, false);
                if (s.Atmos != null)
                {
                    sb.Append(",\"atmos\":{"); K(sb, "stars", s.Atmos.Stars, true); K(sb, "planets", s.Atmos.Planets, false);
                    K(sb, "codeRain", s.Atmos.CodeRain, false); sb.Append('}');
                }
                var d = s.DeepField ?? new DeepFieldEnv();
                sb.Append(",\"deepField\":{"); K(sb, "density", d.Density, true); K(sb, "clustering", d.Clustering, false);
                K(sb, "brightness", d.Brightness, false); K(sb, "size", d.Size, false); K(sb, "nebCount", d.NebCount, false);
                K(sb, "nebHueA", d.NebHueA, false); K(sb, "nebHueB", d.NebHueB, false); K(sb, "nebHueC", d.NebHueC, false);
                K(sb, "nebBright", d.NebBright, false); sb.Append('}');
            }
            sb.Append('}');
        }

        static void WriteLight(StringBuilder sb, LightEnv l)
        {
            sb.Append('{');
            KS(sb, "keyColor", l.KeyColor, true); K(sb, "keyI", l.KeyI, false);
            KS(sb, "ambColor", l.AmbColor, false); K(sb, "ambI", l.AmbI, false);
            KS(sb, "rimColor", l.RimColor, false); K(sb, "rimI", l.RimI, false);
            sb.Append('}');
        }

        static void WritePath(StringBuilder sb, List<double[]> poly)
        {
            sb.Append('[');
            if (poly != null) for (var i = 0; i < poly.Count; i++)
            {
                if (i > 0) sb.Append(',');
                var p = poly[i];
                // A missing coordinate is written as 0, so the output stays a list of [x, z]
                // pairs.
                sb.Append('['); KitJson.Num(sb, p != null && p.Length > 0 ? p[0] : 0); sb.Append(',');
                KitJson.Num(sb, p != null && p.Length > 1 ? p[1] : 0); sb.Append(']');
            }
            sb.Append(']');
        }

        static void WritePhys(StringBuilder sb, PhysTune T)
        {
            sb.Append("{\"tune\":{");
            K(sb, "buddyR", T.BuddyR, true); K(sb, "solidFactor", T.SolidFactor, false); K(sb, "solidMinR", T.SolidMinR, false);
            K(sb, "climbFactor", T.ClimbFactor, false); K(sb, "climbMaxTop", T.ClimbMaxTop, false);
            K(sb, "softFactor", T.SoftFactor, false); K(sb, "softMinBendTop", T.SoftMinBendTop, false);
            K(sb, "cell", T.Cell, false); K(sb, "deflectPasses", T.DeflectPasses, false);
            K(sb, "brushTol", T.BrushTol, false); K(sb, "backtrackSteps", T.BacktrackSteps, false);
            K(sb, "buddyH", T.BuddyH, false); K(sb, "stepUp", T.StepUp, false); K(sb, "bendMax", T.BendMax, false);
            K(sb, "climbEase", T.ClimbEase, false); K(sb, "bendIn", T.BendIn, false); K(sb, "bendOut", T.BendOut, false);
            sb.Append("},\"classOverride\":{");
            // Override keys are sorted ordinally, as in ParsePhys, so the map's own enumeration
            // order never affects the text. The first key is written without a leading comma.
            var keys = new List<string>(T.ClassOverride.Keys);
            keys.Sort(StringComparer.Ordinal);
            for (var i = 0; i < keys.Count; i++)
                KS(sb, keys[i], T.ClassOverride[keys[i]], i == 0);
            sb.Append("}}");
        }

        // ------------------------------------------------------------------ the sanitizer's notebook

        /// <summary>Collects the warnings of one parse and reads typed, range-checked values.</summary>
        sealed class Ctx
        {
            /// <summary>
            /// W holds every note in the order it was added; one Ctx lives for a single Parse call.
            /// </summary>
            public readonly List<string> W = new List<string>();

            public void Note(string m) { W.Add(m); }

            /// <summary>
            /// Returns '' when nothing was noted. Otherwise it gives the total count followed by
            /// the first 16 notes and '+N more' for the rest, so 20 notes list 16 and end with ';
            /// +4 more'.
            /// </summary>
            public string Summary()
            {
                if (W.Count == 0) return "";
                var sb = new StringBuilder("layout sanitized (" + W.Count + "): ");
                for (var i = 0; i < W.Count && i < 16; i++)
                {
                    if (i > 0) sb.Append("; ");
                    sb.Append(W[i]);
                }
                if (W.Count > 16) sb.Append("; +" + (W.Count - 16) + " more");
                return sb.ToString();
            }

            /// <summary>
            /// A null dictionary, a missing key or JSON null give the default with no note. A value
            /// that is not a boxed double, or is NaN or infinite, gives the default with a note. A
            /// finite number is clamped to min..max, with a note when it moves.
            /// </summary>
            public double Num(Dictionary<string, object> d, string key, double dflt, double min, double max, string path)
            {
                object o;
                if (d == null || !d.TryGetValue(key, out o) || o == null) return dflt;
                if (!(o is double)) { Note(path + " not a number"); return dflt; }
                var v = (double)o;
                if (double.IsNaN(v) || double.IsInfinity(v)) { Note(path + " not finite"); return dflt; }
                if (v < min) { Note(path + " clamped"); return min; }
                if (v > max) { Note(path + " clamped"); return max; }
                return v;
            }

            /// <summary>Like <see cref="Num"/>, but 0 also means "use the default".</summary>
            public double NumOr(Dictionary<string, object> d, string key, double dflt, double min, double max, string path)
            {
                object o;
                if (d == null || !d.TryGetValue(key, out o) || o == null) return dflt;
                // An exact 0 returns the default without a note, before Num could clamp it. Every
                // other value, wrong types included, goes through Num.
                if (o is double && (double)o == 0) return dflt;
                return Num(d, key, dflt, min, max, path);
            }

            public int Int(Dictionary<string, object> d, string key, int dflt, int min, int max, string path)
            {
                // Rounds the checked value half up: 2.5 gives 3 and -2.5 gives -2. The int bounds
                // are converted to double for Num, so the result lies within min..max.
                return (int)Math.Floor(Num(d, key, dflt, min, max, path) + 0.5);
            }

            public string Color(Dictionary<string, object> d, string key, string dflt, string path)
            {
                object o;
                if (d == null || !d.TryGetValue(key, out o) || o == null) return dflt;
                var s = o as string;
                // Non-strings, and strings that are not #rgb or #rrggbb, are replaced by the
                // default with a note. An accepted value is kept as written, letter case included.
                if (s == null || !IsColor(s)) { Note(path + " not a #rgb/#rrggbb colour"); return dflt; }
                return s;
            }

            public string Enum(Dictionary<string, object> d, string key, string dflt, string path, params string[] allowed)
            {
                object o;
                if (d == null || !d.TryGetValue(key, out o) || o == null) return dflt;
                // Matching is exact and case-sensitive, so 'Day' is not 'day'. A non-string value
                // and an unknown word both get the note that lists the allowed words.
                var s = o as string;
                if (s != null)
                    for (var i = 0; i < allowed.Length; i++)
                        if (s == allowed[i]) return s;
                Note(path + " not one of " + string.Join("|", allowed));
                return dflt;
            }

            /// <summary>True unless the key holds the boolean false.</summary>
            public bool NotFalse(Dictionary<string, object> d, string key)
            {
                object o;
                // JSON null also counts as true here, because only a boxed boolean false returns
                // false.
                if (d == null || !d.TryGetValue(key, out o)) return true;
                return !(o is bool) || (bool)o;
            }

            public bool Truthy(Dictionary<string, object> d, string key)
            {
                object o;
                // Booleans are taken as they are, and a number is true unless it is 0 or NaN. A
                // string is true when non-empty, and any other non-null value, such as an object
                // or array, is true.
                if (d == null || !d.TryGetValue(key, out o) || o == null) return false;
                if (o is bool) return (bool)o;
                if (o is double)
                {
                    var v = (double)o;
                    return v != 0 && !double.IsNaN(v);
                }
                var s = o as string;
                return s == null || s.Length > 0;
            }
        }
    }
}

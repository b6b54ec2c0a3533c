using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Buddies.Data.Market;
using Buddies.Habitat.Kit;

namespace Buddies.Lab
{
    /// <summary>
    /// Everything the blueprint lab knows about the parent kit: the fixed palette key set,
    /// the group names, and the numeric ranges. One copy, so the page and the parser
    /// cannot drift apart.
    /// </summary>
    internal static class KitSpec
    {
        // global x is held to +-12%, and every x group to [GroupLo, GroupHi]
        public const double SilLo = 0.88, SilHi = 1.12;
        public const double FacetsLo = 0.5, FacetsHi = 2.0;
        public const double GlowLo = 0.5,  GlowHi = 2.0;
        public const double JitterLo = 0.0, JitterHi = 2.0;
        public const int LabelMax = 48;             // printable ASCII

        /// <summary>
        /// The four groups, in their fixed order.
        /// </summary>
        public static readonly string[] Groups = { "trees", "plants", "rocks", "structures" };

        /// <summary>The component kinds each group holds, in the order of Groups.</summary>
        public static readonly string[] GroupKinds =
        {
            "pine  pine2  tree  cybertree  datatree  crystaltree  bush",
            "fern  reed  succulent  flower  shroom  wireshroom",
            "rock  rock2  pebbles  crystalcluster  bigcrystal",
            "tower  monolith  arch  pillar  platform  totem  beacon"
        };

        /// <summary>The section each key sits under.</summary>
        public static readonly string[] Sections = { "TREES", "PLANTS", "ROCKS + STONE", "CRYSTALS", "GLOW", "SPARE" };

        /// <summary>
        /// One palette key: its shipped colour, the section it is filed under, and what it colours.
        /// </summary>
        public sealed class PalKey
        {
            public readonly string Key;      // the shipped kit.json key
            public readonly string Default;  // the shipped hex
            public readonly int Section;     // index into Sections
            public readonly string Gloss;    // the thing it colours (short, for the row)
            public readonly string Tip;      // the fuller answer: which components
            public PalKey(string key, string def, int section, string gloss, string tip)
            {
                Key = key; Default = def; Section = section; Gloss = gloss; Tip = tip;
            }
        }

        /// <summary>
        /// The palette, in the shipped section order, with the shipped default colours.
        /// </summary>
        public static readonly PalKey[] Palette = {
            new PalKey("trunk",  "#4a3b30", 0, "tree trunks",        "the trunk of the pine and of the leafy tree"),
            new PalKey("trunkD", "#38302a", 5, "(spare)",            "the parent's second trunk colour -- nothing reads it; it is kept only so a family file can carry it"),

            new PalKey("pineB",  "#2f5d46", 0, "pine, lower tiers",  "the pine's lowest branch tiers (the tiers blend up to the tip colour)"),
            new PalKey("pineT",  "#7ec276", 0, "pine, top tiers",    "the pine's top branch tiers"),

            new PalKey("pine2B", "#27503f", 0, "squat pine, lower",  "the squat pine's lowest tiers"),
            new PalKey("pine2T", "#5da868", 0, "squat pine, top",    "the squat pine's top tiers"),

            new PalKey("canopy", "#63b25e", 0, "leafy crown, bush",  "the light leaf tone of the leafy tree's crown and of the bush"),
            new PalKey("canopyD","#3f8a4f", 0, "crown, dark leaves", "the dark leaf tone: every crown blob is a mix of the dark and the light tone"),

            new PalKey("cybtrunk","#232c3e", 0, "cyber trunk, towers", "the dark trunk of the cyber and data trees -- also the tower's body and the totem's blocks"),
            new PalKey("cybcan", "#2c4458", 0, "cyber crown, caps",   "the cyber tree's crown -- also the data tree's inner core, the monolith's cap and the arch's top beam"),
            new PalKey("mint",   "#53e6b8", 4, "circuits, rims",     "glowing mint: the circuit traces on the cyber and data trees, the monolith's edge lines, the platform's rim"),
            new PalKey("cyan",   "#53e6ff", 4, "windows, wires",     "the main glow: tower windows, the data tree's wire crown, the arch line, pillar bands, beacon bulbs, the path strip and the stream"),
            new PalKey("iceblue","#aef4ff", 4, "tips, beads",        "the pale glow: reed bands and tips, crystal tips, the crystal tree's wires, the tower's beacon, the stream's bars"),

            new PalKey("crytrunk","#3a3550",0, "crystal tree trunk", "the trunk of the crystal tree"),
            new PalKey("cry1",   "#66e6ff", 3, "crystal 1",          "the four crystal colours: the crystal tree's jewels, the crystal cluster and the big crystal take them in turn"),
            new PalKey("cry2",   "#ff7ad6", 3, "crystal 2",          "crystal colour 2 (see crystal 1)"),
            new PalKey("cry3",   "#b48cff", 3, "crystal 3",          "crystal colour 3 (see crystal 1)"),
            new PalKey("cry4",   "#7dffd8", 3, "crystal 4, wire shroom", "crystal colour 4 -- also the glow of the wire mushroom"),

            new PalKey("fernB",  "#2c7a62", 1, "fern, frond base",   "the base of the fern's fronds (they blend up to the tip colour)"),
            new PalKey("fernT",  "#55c9a0", 1, "fern, frond tips",   "the tips of the fern's fronds"),
            new PalKey("fernG",  "#66ffd8", 4, "fern ribs",          "the glowing rib along the fern's fronds"),

            new PalKey("succ",   "#6fae7f", 1, "succulent body",     "the succulent's leaves"),
            new PalKey("succTip","#9a7ab8", 1, "succulent tips",     "the succulent's leaf tips and heart"),

            new PalKey("petal",  "#d8e8ff", 1, "flower petals",      "the flower's petals"),
            new PalKey("bulb",   "#f2d8ff", 4, "flower heart",       "the flower's glowing heart"),
            new PalKey("stem",   "#3f7a52", 1, "flower stem",        "the flower's stem"),

            new PalKey("capV",   "#8a5aa0", 1, "mushroom cap",       "the mushroom's cap"),
            new PalKey("stemW",  "#cfd8dc", 1, "mushroom stem",      "the mushroom's stem"),
            new PalKey("pink",   "#ff9ad8", 4, "mushroom rim",       "the mushroom's glowing rim and dots"),

            new PalKey("reed",   "#9fb8c8", 1, "reed stalks",        "the reed's stalks"),

            new PalKey("rock",   "#566178", 2, "round rock, pebbles","the round rock and the pebbles"),
            new PalKey("rock2",  "#3d4458", 2, "sharp rock",         "the sharp rock"),

            new PalKey("grassB", "#5da868", 1, "grass, blade base",  "the base of the grass blades (also the grass carpet's own look)"),
            new PalKey("grassT", "#b8e08a", 1, "grass, blade tip",   "the tips of the grass blades"),

            new PalKey("stone",  "#8792a6", 2, "pillar, platform",   "the pillar and the platform"),
            new PalKey("moss",   "#2f6b57", 1, "moss patch",         "the flat moss patch"),

            new PalKey("monoZ",  "#2a3346", 2, "monolith, arch, posts", "the dark stone of the monolith, the arch's legs, the totem's blocks, the beacon and data-node poles and the path's base")
        };

        private static readonly Dictionary<string, PalKey> _byKey = BuildIndex();
        private static Dictionary<string, PalKey> BuildIndex()
        {
            var d = new Dictionary<string, PalKey>(StringComparer.Ordinal);
            // Keys are unique in Palette; if one were repeated the later entry would win.
            foreach (var k in Palette) d[k.Key] = k;
            return d;
        }

        /// <summary>The palette entry for a shipped key, or null if there is no such key.</summary>
        public static PalKey Key(string key) => key != null && _byKey.TryGetValue(key, out var k) ? k : null;

        /// <summary>
        /// Half-away-from-zero rounding -- C#'s Math.Round defaults to banker's rounding.
        /// </summary>
        public static double Q(double v, int decimals) => Math.Round(v, decimals, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Tightest floor for one group so that global times group stays at or above SilLo, rounded
        /// up to three decimals so a value on the bound still passes; the 1e-9 keeps an exact
        /// quotient from being pushed up a step by float noise. Example: global 1.1 gives 0.88/1.1
        /// = 0.8, so the floor is max(0.88, 0.8) = 0.88; global 0.9 gives 0.9777..., rounded up to
        /// 0.978. A zero or negative global would divide badly, so it falls back to the plain
        /// range.
        /// </summary>
        public static double GroupLo(double global) => global <= 0 ? SilLo : Math.Max(SilLo, Math.Ceiling(SilLo / global * 1000 - 1e-9) / 1000);
        /// <summary>
        /// Mirror of GroupLo: the ceiling for one group so global times group stays at or below
        /// SilHi, rounded down to three decimals. Example: global 1.1 gives 1.12/1.1 = 1.01818...,
        /// so the group may go no higher than 1.018; global 0.9 gives 1.244, clamped to 1.12.
        /// </summary>
        public static double GroupHi(double global) => global <= 0 ? SilHi : Math.Min(SilHi, Math.Floor(SilHi / global * 1000 + 1e-9) / 1000);

        /// <summary>
        /// The hex gate: an optional '#' and six hex digits; a shorthand is expanded to six.
        /// The result is always lower-case "#rrggbb", so values compare as text.
        /// </summary>
        public static bool TryHex(string s, out string hex)
        {
            hex = null;
            if (s == null) return false;
            s = s.Trim();
            if (s.StartsWith("#", StringComparison.Ordinal)) s = s.Substring(1);
            // Shorthand "abc" becomes "aabbcc"; this runs after the '#' is stripped, so "#abc"
            // works too. The digits are not checked until the loop below.
            if (s.Length == 3) s = new string(new[] { s[0], s[0], s[1], s[1], s[2], s[2] });
            if (s.Length != 6) return false;
            for (int i = 0; i < 6; i++)
            {
                char c = s[i];
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!ok) return false;
            }
            // Lower-cased so equal colours compare equal as plain text.
            hex = "#" + s.ToLowerInvariant();
            return true;
        }

        /// <summary>
        /// The player's words: at most LabelMax characters of printable ASCII, a space is
        /// allowed inside. Anything else (an accented letter, a tab) is refused.
        /// </summary>
        public static bool GoodLabel(string s)
        {
            if (s == null || s.Length > LabelMax) return false;
            // Only 0x20 to 0x7e pass; a null or over-long string is refused before this loop.
            for (int i = 0; i < s.Length; i++) if (s[i] < 0x20 || s[i] > 0x7e) return false;
            return true;
        }
    }

    /// <summary>
    /// The whole blueprint: the five globals, the per-group sizes and the palette overrides.
    /// </summary>
    internal sealed class KitParams
    {
        /// <summary>The save's name of this blueprint.</summary>
        public string Id = "";
        /// <summary>The family's and the button's name.</summary>
        public string Label = "";
        /// <summary>Palette overrides, by shipped key. Only keys that differ from the default live here.</summary>
        public readonly Dictionary<string, string> Pal = new Dictionary<string, string>(StringComparer.Ordinal);
        public double Facets = 1.0, Glow = 1.0, Jitter = 1.0, Height = 1.0, Width = 1.0;
        /// <summary>Per-group height and width, in the order of KitSpec.Groups.</summary>
        public readonly double[] GH = { 1.0, 1.0, 1.0, 1.0 }, GW = { 1.0, 1.0, 1.0, 1.0 };

        /// <summary>A full copy.</summary>
        public KitParams Clone()
        {
            var p = new KitParams
            {
                Id = Id, Label = Label,
                Facets = Facets, Glow = Glow, Jitter = Jitter, Height = Height, Width = Width
            };
            foreach (var kv in Pal) p.Pal[kv.Key] = kv.Value;
            for (int i = 0; i < 4; i++) { p.GH[i] = GH[i]; p.GW[i] = GW[i]; }
            return p;
        }

        /// <summary>The hex a shipped key will actually be built with -- override first, else the default.</summary>
        public string PalOf(string key)
            => Pal.TryGetValue(key, out var h) ? h : KitSpec.Key(key)?.Default ?? "#000000";

        /// <summary>True when this key differs from the shipped prototype.</summary>
        public bool PalAway(string key)
        {
            var k = KitSpec.Key(key);
            // An override equal to the default does not count as a change, though SetPal already
            // keeps such entries out of Pal.
            return k != null && Pal.TryGetValue(key, out var h) && !string.Equals(h, k.Default, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Set (default -> remove) one palette entry; the hex is already checked.</summary>
        public void SetPal(string key, string hex)
        {
            if (KitSpec.Key(key) == null) return;
            // Setting a key back to its shipped colour removes the override, so Pal only ever
            // holds differences; Canon and IsIdentity both rely on that, and the compare ignores
            // case because the shipped defaults and checked hex are both lower-case but callers
            // may not be.
            if (string.Equals(hex, KitSpec.Key(key).Default, StringComparison.OrdinalIgnoreCase)) Pal.Remove(key);
            else Pal[key] = hex.ToLowerInvariant();
        }

        /// <summary>How many palette keys are off the shipped colours.</summary>
        public int PalChanged()
        {
            int n = 0;
            foreach (var k in KitSpec.Palette) if (PalAway(k.Key)) n++;
            return n;
        }

        /// <summary>
        /// Pull every group back inside the margin -- keep a value moving, never refuse.
        /// Returns true if anything moved.
        /// </summary>
        public bool Fit(List<string> notes)
        {
            bool moved = false;
            double lo = KitSpec.GroupLo(Height), hi = KitSpec.GroupHi(Height);
            double lo2 = KitSpec.GroupLo(Width), hi2 = KitSpec.GroupHi(Width);
            for (int i = 0; i < 4; i++)
            {
                // Clamp into the band set by the global; if the global sits at either end of its
                // range the band is narrower than the raw group range, so valid-looking input can
                // still move here.
                double h = Math.Max(lo, Math.Min(hi, GH[i]));
                double w = Math.Max(lo2, Math.Min(hi2, GW[i]));
                // Exact comparison is intended: a value already inside the band comes back
                // unchanged from Max/Min, so only a real move is noted.
                if (h != GH[i]) { Note(notes, KitSpec.Groups[i] + " height pulled back to " + KitJson.NumText(h) + " (global x group stays within +-12%)"); GH[i] = h; moved = true; }
                if (w != GW[i]) { Note(notes, KitSpec.Groups[i] + " width pulled back to " + KitJson.NumText(w) + " (global x group stays within +-12%)"); GW[i] = w; moved = true; }
            }
            return moved;
        }

        /// <summary>True when this is the shipped prototype exactly.</summary>
        public bool IsIdentity()
        {
            if (Pal.Count != 0) return false;
            // Exact compare to 1: Num and Fit hand back 1 or the input unchanged, so the shipped
            // value stays exact.
            if (Facets != 1 || Glow != 1 || Jitter != 1 || Height != 1 || Width != 1) return false;
            return GroupsIdentity();
        }

        private bool GroupsIdentity()
        {
            for (int i = 0; i < 4; i++) if (GH[i] != 1 || GW[i] != 1) return false;
            return true;
        }

        /// <summary>
        /// Everything the look depends on, and nothing else: the save's and the button's
        /// labels change no pixel, so they are left out.
        /// </summary>
        public string GenKey()
        {
            // Copy first so clearing the names does not touch this instance; two blueprints that
            // differ only in id or label then yield the same key.
            var p = Clone(); p.Id = ""; p.Label = "";
            return p.Canon();
        }

        /// <summary>
        /// The fixed text form of the blueprint: a set key order, 2-space indent,
        /// non-default groups and palette overrides only.
        /// </summary>
        public string Canon()
        {
            var sb = new StringBuilder(2048);
            sb.Append("{\n");
            // Id is written only when set, which is what lets GenKey drop it from the key by
            // blanking it.
            if (Id.Length > 0) { sb.Append("  \"id\": "); KitJson.Str(sb, Id); sb.Append(",\n"); }
            sb.Append("  \"label\": "); KitJson.Str(sb, Label); sb.Append(",\n");
            sb.Append("  \"facets\": ").Append(KitJson.NumText(Facets)).Append(",\n");
            sb.Append("  \"jitter\": ").Append(KitJson.NumText(Jitter)).Append(",\n");
            sb.Append("  \"glow\": ").Append(KitJson.NumText(Glow)).Append(",\n");
            sb.Append("  \"height\": ").Append(KitJson.NumText(Height)).Append(",\n");
            sb.Append("  \"width\": ").Append(KitJson.NumText(Width)).Append(",\n");
            sb.Append("  \"groups\": {");
            bool first = true;
            for (int i = 0; i < 4; i++)
            {
                // Groups at exactly 1 by 1 are left out, so a blueprint that never touched a group
                // writes the same text as one that set it to 1.
                if (GH[i] == 1 && GW[i] == 1) continue;
                sb.Append(first ? "\n" : ",\n"); first = false;
                sb.Append("    \"").Append(KitSpec.Groups[i]).Append("\": {\"height\": ").Append(KitJson.NumText(GH[i]))
                  .Append(", \"width\": ").Append(KitJson.NumText(GW[i])).Append('}');
            }
            // An empty section closes on the same line as "{", giving "{}"; a filled one closes on
            // its own indented line.
            sb.Append(first ? "},\n" : "\n  },\n");
            sb.Append("  \"palette\": {");
            first = true;
            // Walks Palette rather than Pal so overrides always come out in the fixed shipped
            // order, whatever order the dictionary holds them in.
            foreach (var k in KitSpec.Palette)
                if (Pal.TryGetValue(k.Key, out var h))
                {
                    sb.Append(first ? "\n" : ",\n"); first = false;
                    sb.Append("    \"").Append(k.Key).Append("\": \"").Append(h).Append('"');
                }
            sb.Append(first ? "}\n" : "\n  }\n");
            sb.Append('}');
            return sb.ToString();
        }

        private static void Note(List<string> notes, string s) { if (notes != null) notes.Add(s); }

        /// <summary>
        /// Read what the player sent and keep every legal part of it -- a bad value
        /// keeps the rest. Unknown keys are dropped and noted.
        /// </summary>
        public static KitParams Parse(string json, List<string> notes, out string why)
        {
            why = null;
            // Any non-object root, an array or a bare number included, fails here the same way as
            // text that is not JSON.
            var root = KitJson.Parse(json, out var err) as Dictionary<string, object>;
            if (root == null)
            {
                why = err != null ? "not JSON (" + err + ")" : "not a JSON object";
                return null;
            }
            var p = new KitParams();
            foreach (var kv in root)
            {
                var v = kv.Value;
                switch (kv.Key)
                {
                    case "id":
                        // the deed catalogue's id rule
                        if (v is string s && DeedCatalogue.ValidId(s)) p.Id = s; else Note(notes, "'id' is not usable (a-z 0-9 '-', 1 to 24, not a reserved word) -- dropped");
                        break;
                    case "label":
                        if (!(v is string s2)) { Note(notes, "'label' is not text -- dropped"); break; }
                        p.Label = CleanLabel(s2, notes);
                        break;
                    case "palette":
                        ReadPalette(p, v, notes);
                        break;
                    case "facets": p.Facets = Num(v, "facets", KitSpec.FacetsLo, KitSpec.FacetsHi, notes); break;
                    case "jitter": p.Jitter = Num(v, "jitter", KitSpec.JitterLo, KitSpec.JitterHi, notes); break;
                    case "glow":   p.Glow   = Num(v, "glow", KitSpec.GlowLo, KitSpec.GlowHi, notes); break;
                    case "height": p.Height = Num(v, "height", KitSpec.SilLo, KitSpec.SilHi, notes); break;
                    case "width":  p.Width  = Num(v, "width", KitSpec.SilLo, KitSpec.SilHi, notes); break;
                    case "groups":
                        ReadGroups(p, v, notes);
                        break;
                    default:
                        Note(notes, "unknown key '" + Plain(kv.Key) + "' -- dropped (the generator refuses unknown keys)");
                        break;
                }
            }
            // Must run after every key is read: the group bounds depend on the final global height
            // and width, and JSON key order is free, so "groups" may arrive before "height".
            p.Fit(notes);
            return p;
        }

        private static string Plain(string s)
        {
            // printable ASCII only, at most 40 characters
            var sb = new StringBuilder(); string t = s ?? "";
            // Used only to echo an unknown key back into a note, so odd characters in input cannot
            // put control characters into the notes.
            for (int i = 0; i < t.Length; i++) { char c = t[i]; sb.Append(c >= 0x20 && c < 0x7f ? c : '?'); }
            return sb.Length > 40 ? sb.ToString(0, 40) : sb.ToString();
        }

        private static string CleanLabel(string s, List<string> notes)
        {
            if (KitSpec.GoodLabel(s)) return s;
            // replace what is not printable and cut to LabelMax
            var sb = new StringBuilder(); string t = s;
            // Length is checked before each append, so the result is never longer than LabelMax;
            // each unprintable character becomes one '?' rather than being dropped.
            for (int i = 0; i < t.Length; i++) { char c = t[i]; if (sb.Length >= KitSpec.LabelMax) break; sb.Append(c >= 0x20 && c <= 0x7e ? c : '?'); }
            Note(notes, "'label' was not 48 plain characters -- cleaned");
            return sb.ToString();
        }

        private static double Num(object v, string key, double lo, double hi, List<string> notes)
        {
            var n = KitJson.NumOf(v);
            // A missing or non-numeric value falls back to 1, the shipped value; a value out of
            // range is clamped to the nearest end rather than reset.
            if (n == null) { Note(notes, "'" + key + "' is not a number -- the shipped value (1) is used"); return 1; }
            double x = n.Value;
            if (x < lo) { Note(notes, "'" + key + "' " + KitJson.NumText(x) + " is below " + KitJson.NumText(lo) + " -- raised"); return lo; }
            if (x > hi) { Note(notes, "'" + key + "' " + KitJson.NumText(x) + " is above " + KitJson.NumText(hi) + " -- lowered"); return hi; }
            return x;
        }

        private static void ReadPalette(KitParams p, object v, List<string> notes)
        {
            if (!(v is Dictionary<string, object> d)) { Note(notes, "'palette' is not an object -- dropped"); return; }
            foreach (var kv in d)
            {
                var k = KitSpec.Key(kv.Key);
                if (k == null) { Note(notes, "palette key '" + Plain(kv.Key) + "' is not a key of the parent's palette -- dropped"); continue; }
                // A key that exists but carries a bad colour is dropped, leaving any earlier value
                // for that key in place.
                if (!(kv.Value is string s) || !KitSpec.TryHex(s, out var hex))
                {
                    Note(notes, "palette." + kv.Key + " is not \"#rrggbb\" -- dropped");
                    continue;
                }
                p.SetPal(kv.Key, hex);
            }
        }

        private static void ReadGroups(KitParams p, object v, List<string> notes)
        {
            if (!(v is Dictionary<string, object> d)) { Note(notes, "'groups' is not an object -- dropped"); return; }
            foreach (var kv in d)
            {
                int gi = Array.IndexOf(KitSpec.Groups, kv.Key);
                if (gi < 0) { Note(notes, "unknown group '" + Plain(kv.Key) + "' -- dropped (trees plants rocks structures)"); continue; }
                if (!(kv.Value is Dictionary<string, object> g)) { Note(notes, "groups." + kv.Key + " is not an object -- dropped"); continue; }
                foreach (var gv in g)
                {
                    // Group values are first checked against the full SilLo to SilHi range; the
                    // tighter band that depends on the global is applied later by Fit.
                    if (gv.Key == "height") p.GH[gi] = Num(gv.Value, "groups." + kv.Key + ".height", KitSpec.SilLo, KitSpec.SilHi, notes);
                    else if (gv.Key == "width") p.GW[gi] = Num(gv.Value, "groups." + kv.Key + ".width", KitSpec.SilLo, KitSpec.SilHi, notes);
                    else Note(notes, "groups." + kv.Key + "." + Plain(gv.Key) + ": only height / width -- dropped");
                }
            }
        }
    }

    /// <summary>One row of the fit report.</summary>
    internal struct FitRow
    {
        public string Name;
        public int TrisBase, TrisFam;
        public double Rxz, Top;
        public bool Ok;
        /// <summary>
        /// The larger absolute deviation of the two measures, whichever sign it has.
        /// </summary>
        public double Worst => Math.Max(Math.Abs(Rxz), Math.Abs(Top));
    }

    /// <summary>
    /// One generate-or-look run and the state the page reads from it: the paths, the
    /// progress, the log, the fit rows and the events not yet taken.
    /// </summary>
    internal sealed class KitJob
    {
        public const int DefaultTimeoutMs = 180000;

        public string Id = "";
        public string Exe = "";
        public string Script = "";
        public string BaseGlb = "";
        public string OutDir = "";
        public string ParamsText = "";
        public bool LookOnly = false;      // one cheap look, nothing saved
        public bool WantVale = true;
        public int TimeoutMs = DefaultTimeoutMs;
        public string WorkFile = "";       // OutDir/<id>.work.json
        public string ProvFile = "";       // OutDir/<id>.params.json
        public string Glb = "", Look = "", Vale = "";

        public readonly object Sync = new object();
        public volatile bool Done;
        public volatile bool CancelFlag;
        public volatile bool Cancelled;
        public volatile bool ExportOk;
        public volatile bool LookReady;
        public volatile bool ValeReady;
        public volatile bool GateFail;
        /// <summary>
        /// Written by the run and read by the page without a lock, hence volatile; Step starts at
        /// -1 so "nothing announced yet" differs from stage 0.
        /// </summary>
        public volatile int Step = -1, StepNo;      // Step = last announced index, StepNo = stages announced
        public volatile string StepName = "", Latest = "", Fail;
        /// <summary>
        /// A look-only run has a single stage; a full run has two, or three when the vale picture
        /// is wanted.
        /// </summary>
        public int StepsTotal => LookOnly ? 1 : (WantVale ? 3 : 2);
        public string TrisLine = "", WorstLine = "", GlbLine = "";
        public int LogVersion;
        public readonly List<string> Log = new List<string>();
        public readonly List<FitRow> Rows = new List<FitRow>();
        public Process Proc;
        public readonly Stopwatch Clock = new Stopwatch();
        public DateTime StartUtc;

        public void Prepare()
        {
            // Must be called after Id and OutDir are set; every output path derives from them.
            WorkFile = Path.Combine(OutDir, Id + ".work.json");
            ProvFile = Path.Combine(OutDir, Id + ".params.json");
            Glb = Path.Combine(OutDir, Id + ".glb");
            Look = Path.Combine(OutDir, Id + "-look.png");
            Vale = Path.Combine(OutDir, Id + "-vale.png");
        }

        /// <summary>
        /// Returns a snapshot so the page can read it while the run keeps adding lines.
        /// </summary>
        public string[] LogCopy() { lock (Sync) return Log.ToArray(); }
        public List<FitRow> RowsCopy() { lock (Sync) return new List<FitRow>(Rows); }

        /// <summary>Events since the last call; each one is handed out once.</summary>
        public readonly List<string> Events = new List<string>();
        public readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);
        public List<string> TakeEvents()
        {
            // The copy and the clear happen under one lock so an event added meanwhile is neither
            // lost nor handed out twice.
            lock (Sync) { var r = new List<string>(Events); Events.Clear(); return r; }
        }
    }
}

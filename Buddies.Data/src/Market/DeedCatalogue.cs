/*
 * Keeps the fixed list of built-in vales, and reads and writes the catalogue of lab deeds and kit
 * families. Parse turns raw JSON into a Catalogue. It checks each row in turn and drops only the
 * rows that fail. ToJson writes the same shape back, so its output parses again. Every lab row
 * carries an MD5 and byte-count pin, and once a file's bytes are in hand, Check compares them with
 * that pin through Md5Hex. Ids pass through ValidId, so a lab entry can never take the id of a
 * built-in deed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Buddies.Evolution.Organism;

namespace Buddies.Data.Market
{
    /// <summary>
    /// THE DEED CATALOGUE: the built-in vales, and the reader and writer of the published
    /// catalogue file. The file is JSON:
    ///   {"v":1,"deeds":[{"id","name","blurb","tint","kind","file","kit","price","md5","bytes","made"}...],
    ///          "kits":[{"id","label","file","md5","bytes","made"}...]}
    /// A row that does not read is named in the warnings and dropped; the rest still count.
    /// </summary>
    public static class DeedCatalogue
    {
        /// <summary>
        /// Builds a built-in row with an empty File, leaves Md5 and Bytes at their defaults, and
        /// sets BuiltIn, so these rows carry none of the pin that Parse requires of catalogue rows.
        /// </summary>
        static DeedRow B(string id, string name, string blurb, string tint, string kind, int price)
        {
            return new DeedRow { Id = id, Name = name, Blurb = blurb, Tint = tint, Kind = kind, File = "", Price = price, BuiltIn = true };
        }

        /// <summary>The built-in deeds, in the shelf order of the vale's own list.</summary>
        public static readonly IReadOnlyList<DeedRow> BuiltIn = Array.AsReadOnly(new[]
        {
            B("vale", "THE VALE", "96 x 66 - the home meadow", "#2a4a6a", "authored", 0),
            B("small", "THE CLOSE VALE", "88 round - the pocket crater", "#2d5f4a", "authored", 400),
            B("grand", "THE GRAND VALE", "128 x 80 - the long walk", "#2a4a6a", "authored", 500),
            B("abyssal", "THE ABYSSAL VALE", "124 x 92 - a roomy sea trench", "#1d5a78", "themed", 400),
            B("crystal", "THE CRYSTAL VALE", "124 round - a roomy crystal bowl", "#6a4c9c", "themed", 400),
            B("volcanic", "THE EMBER VALE", "124 x 92 - a roomy lava lake", "#7a2f22", "themed", 400),
            B("digital", "THE DIGITAL VALE", "124 x 92 - roomy floating islands", "#1f6f6a", "themed", 400),
            B("trench", "THE TRENCH", "140 x 100 - a deep sea crack", "#1a4e6e", "themed", 600),
            B("coral", "THE CORAL SHELVES", "120 x 90 - glowing steps to a lake", "#2a7a8a", "themed", 600),
            B("glass", "THE GLASS CANYON", "160 x 110 - made for one", "#7a5ac8", "themed", 750),
            B("geode", "THE GEODE", "140 round - a giant crystal bowl", "#5a3a8a", "themed", 600),
            B("magma", "THE MAGMA LAKE", "140 x 110 - a lake of lava", "#8a3a1a", "themed", 600),
            B("cinder", "THE CINDER FIELDS", "130 x 100 - craters and hot springs", "#8a6a3a", "themed", 600),
            B("latency", "THE LATENCY DESERT", "160 x 120 - made for one", "#c08a50", "themed", 750),
            B("fragments", "THE FRAGMENTED SECTORS", "130 x 100 - islands over the void", "#2a4a8a", "themed", 600),
            B("jungle", "THE FRACTAL JUNGLE", "130 x 100 - deep green ravines", "#2a7a4a", "themed", 600),
            B("summit", "THE SUMMIT", "160 round - made for one", "#5a7aa8", "themed", 750),
        });

        // Words a lab id may not take: every built-in deed, and the names the vale gives itself.
        static readonly string[] Reserved = { "preview", "base", "authored", "themed", "lab" };

        /// <summary>A lab deed or kit id: a-z, 0-9 and '-', 1 to 24 characters, not a reserved word.</summary>
        public static bool ValidId(string id)
        {
            // Checks run cheapest first: length, then each character, then the reserved words,
            // then every built-in id. Uppercase fails the character test, so "Vale" is rejected
            // there, while "vale" passes it and is then rejected as a built-in id; a 25-character
            // id fails before any loop runs.
            if (string.IsNullOrEmpty(id) || id.Length > 24) return false;
            foreach (char c in id) if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-')) return false;
            if (Array.IndexOf(Reserved, id) >= 0) return false;
            foreach (var d in BuiltIn) if (d.Id == id) return false;
            return true;
        }

        /// <summary>Lowercase hex MD5 of the bytes ("" for none).</summary>
        public static string Md5Hex(byte[] bytes)
        {
            // A null array gives "", which IsMd5 never accepts as a pin.
            if (bytes == null) return "";
            using (MD5 md5 = MD5.Create())
            {
                var sb = new StringBuilder(32);
                // MD5 yields 16 bytes and "x2" writes each as two lowercase hex digits, giving the
                // 32 characters in 0-9 and a-f that IsMd5 demands of catalogue rows. The invariant
                // culture keeps the output the same under any machine locale.
                foreach (byte b in md5.ComputeHash(bytes)) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>The pin: null when the bytes are the ones the row names, else why not.</summary>
        public static string Check(DeedRow r, byte[] bytes) => r == null ? "no row" : Pin("the deed " + r.Id, r.Md5, r.Bytes, bytes);
        public static string Check(KitRow r, byte[] bytes) => r == null ? "no row" : Pin("the kit family " + r.Id, r.Md5, r.Bytes, bytes);

        /// <summary>
        /// Size is tested before hashing, so a short file is reported by its length, e.g. "900
        /// bytes, the catalogue says 1024", without computing the MD5. A null md5 is compared and
        /// printed as "", so it never equals a real hash.
        /// </summary>
        static string Pin(string what, string md5, int size, byte[] bytes)
        {
            if (bytes == null) return what + ": its file is missing";
            if (bytes.Length != size) return what + ": its file is " + bytes.Length + " bytes, the catalogue says " + size;
            string got = Md5Hex(bytes);
            if (got != (md5 ?? "")) return what + ": md5 " + got + " is not the catalogue's " + (md5 ?? "");
            return null;
        }

        /// <summary>Reads a catalogue file. Never throws: a file that does not read gives an empty
        /// catalogue and a warning, a row that does not read is dropped with a warning.</summary>
        public static Catalogue Parse(string raw, List<string> warnings)
        {
            // Every early return hands back this same empty Catalogue, so callers always get an
            // object to work with.
            var cat = new Catalogue();
            JObj o = null;
            // Null input is read as "" and a leading byte-order mark is trimmed before parsing.
            // Any exception from the parser is caught here, which is what lets Parse keep its
            // promise never to throw.
            try { o = Json.Parse((raw ?? "").TrimStart('\uFEFF')) as JObj; }
            catch (Exception e) { Warn(warnings, "CATALOGUE: unreadable (" + e.Message + ")"); return cat; }
            if (o == null) { Warn(warnings, "CATALOGUE: not a JSON object"); return cat; }
            // A "deeds" value that is not an array is skipped with no warning and leaves Deeds
            // empty; the same holds for "kits" below.
            var deeds = o["deeds"] as List<object>;
            if (deeds != null)
                for (int i = 0; i < deeds.Count; i++)
                {
                    var d = deeds[i] as JObj;
                    string why = null;
                    // Missing strings read as "" and missing numbers as 0 through Str and Int, so
                    // the checks below never meet null. Only marketName and desc stay null when
                    // absent, which lets ToJson tell absent from empty.
                    var row = d == null ? null : new DeedRow
                    {
                        Id = Str(d, "id"), Name = Str(d, "name"), Blurb = Str(d, "blurb"), Tint = Str(d, "tint"),
                        Kind = Str(d, "kind"), File = Str(d, "file"), Kit = Str(d, "kit"), Price = Int(d, "price"),
                        Md5 = Str(d, "md5"), Bytes = Int(d, "bytes"), Made = Str(d, "made"),
                        MarketName = d.Has("marketName") ? Str(d, "marketName") : null, Desc = d.Has("desc") ? Str(d, "desc") : null,
                    };
                    // The first failing test gives the reason, and later tests rely on earlier
                    // ones: the file test needs Kind already known to be authored or themed. An
                    // authored row must name a file such as deeds/x.json, and a themed one
                    // themes/x.json.
                    if (row == null) why = "not an object";
                    else if (!ValidId(row.Id)) why = "id '" + row.Id + "' is not a lab deed id";
                    else if (row.Name.Length == 0) why = "no name";
                    else if (row.Kind != "authored" && row.Kind != "themed") why = "kind not authored | themed";
                    else if (!SafeFile(row.File, row.Kind == "authored" ? "deeds/" : "themes/", ".json")) why = "file '" + row.File + "' is not under " + (row.Kind == "authored" ? "deeds/" : "themes/");
                    else if (!IsMd5(row.Md5) || row.Bytes <= 0) why = "no md5 / byte pin";
                    // The index counts dropped rows too, so the warning points at the right entry
                    // in the raw file.
                    if (why != null) { Warn(warnings, "CATALOGUE: deed row " + i + " dropped -- " + why); continue; }
                    // The kit defaults to "base" only after validation, so a stored row always
                    // names a kit family. "base" is a reserved word, so no lab kit can take this
                    // default id.
                    if (row.Kit.Length == 0) row.Kit = "base";
                    cat.Deeds.Add(row);
                }
            var kits = o["kits"] as List<object>;
            if (kits != null)
                for (int i = 0; i < kits.Count; i++)
                {
                    var k = kits[i] as JObj;
                    string why = null;
                    var row = k == null ? null : new KitRow
                    {
                        Id = Str(k, "id"), Label = Str(k, "label"), File = Str(k, "file"),
                        Md5 = Str(k, "md5"), Bytes = Int(k, "bytes"), Made = Str(k, "made"),
                    };
                    // Kit rows obey the same id and pin rules as deeds, but their file must be a
                    // .glb under kits/.
                    if (row == null) why = "not an object";
                    else if (!ValidId(row.Id)) why = "id '" + row.Id + "' is not a lab kit id";
                    else if (!SafeFile(row.File, "kits/", ".glb")) why = "file '" + row.File + "' is not under kits/";
                    else if (!IsMd5(row.Md5) || row.Bytes <= 0) why = "no md5 / byte pin";
                    if (why != null) { Warn(warnings, "CATALOGUE: kit row " + i + " dropped -- " + why); continue; }
                    cat.Kits.Add(row);
                }
            return cat;
        }

        /// <summary>The catalogue as the file Parse reads.</summary>
        public static string ToJson(Catalogue c)
        {
            // Writes "v" as 1, then the two arrays in list order, with the field names Parse
            // reads. Null strings are written as "", so a freshly built row still serialises.
            var w = new Json.W(new StringBuilder(1024)).Obj().Key("v").Int(1).Key("deeds").Arr();
            foreach (var d in c.Deeds)
            {
                w.Obj().Key("id").Str(d.Id).Key("name").Str(d.Name ?? "").Key("blurb").Str(d.Blurb ?? "").Key("tint").Str(d.Tint ?? "")
                    .Key("kind").Str(d.Kind ?? "").Key("file").Str(d.File ?? "").Key("kit").Str(d.Kit ?? "base").Key("price").Int(d.Price)
                    .Key("md5").Str(d.Md5 ?? "").Key("bytes").Int(d.Bytes).Key("made").Str(d.Made ?? "");
                // marketName is left out when null or empty, while desc is written whenever it is
                // non-null, even empty. Parse therefore restores an empty desc as "", but a
                // missing or empty marketName comes back as null.
                if (!string.IsNullOrEmpty(d.MarketName)) w.Key("marketName").Str(d.MarketName);
                if (d.Desc != null) w.Key("desc").Str(d.Desc);
                w.End();
            }
            w.EndArr().Key("kits").Arr();
            foreach (var k in c.Kits)
                w.Obj().Key("id").Str(k.Id).Key("label").Str(k.Label ?? "").Key("file").Str(k.File ?? "")
                    .Key("md5").Str(k.Md5 ?? "").Key("bytes").Int(k.Bytes).Key("made").Str(k.Made ?? "").End();
            return w.EndArr().End().ToString();
        }

        static void Warn(List<string> w, string line) { if (w != null) w.Add(line); }
        /// <summary>
        /// A missing key or a non-string value reads as "".
        /// </summary>
        static string Str(JObj o, string k) => o[k] as string ?? "";
        /// <summary>
        /// JSON numbers arrive as double. A non-number or a value outside int range becomes 0, and
        /// a fraction is cut toward zero, so 12.9 gives 12 and -3.5 gives -3; Parse then rejects a
        /// byte count of zero or less.
        /// </summary>
        static int Int(JObj o, string k) => o[k] is double d && d >= int.MinValue && d <= int.MaxValue ? (int)d : 0;
        /// <summary>
        /// Accepts only the lowercase form Md5Hex writes, so a hash in capitals fails.
        /// </summary>
        static bool IsMd5(string s)
        {
            if (s == null || s.Length != 32) return false;
            foreach (char c in s) if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) return false;
            return true;
        }
        // A relative file under its folder: no rooted path, no '..', no backslash, the right ending.
        static bool SafeFile(string f, string dir, string ext)
            => f.StartsWith(dir, StringComparison.Ordinal) && f.EndsWith(ext, StringComparison.Ordinal)
               && f.IndexOf("..", StringComparison.Ordinal) < 0 && f.IndexOf('\\') < 0 && f.IndexOf(':') < 0;
    }
}

/*
 * Publishes a deed's JSON file or a kit's GLB file into the game's vale folder and records it as a
 * catalogue row. PublishDeed and BakeKit work the same way. Each trims and checks its inputs and
 * loads the catalogue through Read. It refuses an id that already has a row, and refuses a target
 * file that holds other bytes. It then writes the file and a history copy, appends a row carrying
 * the MD5, size and date, and rewrites the whole catalogue through WriteCatalogue. Finally it
 * reads the catalogue back and runs DeedCatalogue.Check against the file on disk before reporting
 * success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Buddies.Data.Market;
using Buddies.Habitat.Kit;

namespace Buddies.Lab
{
    /// <summary>
    /// The Deeds and Kits bench's publish bodies: the lab writes the engine's
    /// OWN catalogue rows by the engine's OWN rules. A published deed/kit is
    /// forever -- the panel never overwrites a catalogue row, nor a file with
    /// other bytes. Every write goes through the SAME parser and the SAME Check
    /// the engine uses, and the panel re-reads and re-checks what it wrote
    /// before it calls it published. No Unity references.
    /// </summary>
    internal static class LabPublish
    {
        /// <summary>The shop's vale folder under StreamingAssets.</summary>
        public static string Vale
        {
            // Resolves to LabPaths.Root/Assets/StreamingAssets/vale. The two-argument Path.Combine
            // is chained once per folder level.
            get { return Path.Combine(Path.Combine(Path.Combine(LabPaths.Root, "Assets"), "StreamingAssets"), "vale"); }
        }

        public static string CatalogueFile
        {
            get
            {
                // Resolves to Assets/_Project/Presets/Resources/Vale/catalogue.json, so the
                // catalogue sits outside the vale folder that holds the published files.
                return Path.Combine(Path.Combine(Path.Combine(Path.Combine(Path.Combine(Path.
                    Combine(LabPaths.Root, "Assets"), "_Project"), "Presets"), "Resources"),
                    "Vale"), "catalogue.json");
            }
        }

        /// <summary>The engine's catalogue parser -- same rules, same row shape.</summary>
        public static Catalogue Read(List<string> warnings)
        {
            try
            {
                // A missing catalogue is an empty Catalogue, not a failure, so the first publish
                // starts from no rows. Null is returned only when reading or parsing throws.
                if (!File.Exists(CatalogueFile)) return new Catalogue();
                return DeedCatalogue.Parse(LabDisk.Decode(File.ReadAllBytes(CatalogueFile)), warnings);
            }
            catch (Exception e)
            {
                // The warnings list may be null. When it is given, the exception text becomes the
                // message callers show for a null result.
                if (warnings != null) warnings.Add("the catalogue did not read: " + e.Message);
                return null;
            }
        }

        private static string Today()
        {
            // Local date in yyyy-MM-dd form; the invariant culture keeps the digits and separators
            // the same on any machine locale. It is stored in each row's Made.
            return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>Plain printable ASCII, 1 to max characters.</summary>
        private static bool Ascii(string s, int max)
        {
            // Accepts only characters 32..126, so tab, newline and any non-ASCII letter fail.
            // Length counts UTF-16 chars; for example, "Old Mill" is 8 and passes with max 48.
            if (s == null || s.Length == 0 || s.Length > max) return false;
            foreach (char c in s)
                if (c < 32 || c > '~') return false;
            return true;
        }

        /// <summary>
        /// Publish a deed: its file under StreamingAssets/vale (deeds/<id>.json
        /// for an authored deed, themes/<id>.json for a themed one), a
        /// history copy, and its catalogue row -- the PRICE is the panel's own.
        /// </summary>
        public static bool PublishDeed(string id, string name, string blurb, string tint,
                                       int price, string kind, string text, string kit, out string msg)
        {
            // Null inputs become "" so the checks below reject them with a message instead of
            // throwing.
            id = (id ?? "").Trim();
            name = (name ?? "").Trim();
            blurb = (blurb ?? "").Trim();
            tint = (tint ?? "").Trim();
            // An empty kit means "base", which needs no kit row in the catalogue.
            kit = string.IsNullOrEmpty(kit) ? "base" : kit;
            if (!DeedCatalogue.ValidId(id))
            {
                msg = "the id must be a-z, 0-9 and '-' (1 to 24), and not a built-in deed's";
                return false;
            }
            if (!Ascii(name, 48)) { msg = "the name must be 1 to 48 plain characters (A-Z, 0-9, punctuation)"; return false; }
            // The blurb is optional: empty passes, anything else must be 1 to 96 printable
            // characters.
            if (blurb.Length > 0 && !Ascii(blurb, 96)) { msg = "the blurb must be plain characters, at most 96"; return false; }
            if (!ValeLayoutJson.IsColor(tint)) { msg = "the tint must be a colour like #2a4a6a"; return false; }
            if (price < 1 || price > 100000) { msg = "the price must be 1 to 100000 bits"; return false; }
            if (kind != "authored" && kind != "themed") { msg = "unknown deed kind '" + kind + "'"; return false; }

            var warnings = new List<string>();
            Catalogue cat = Read(warnings);
            // With no readable catalogue nothing is written; the collected warnings, joined with "
            // | ", are the whole message.
            if (cat == null) { msg = string.Join(" | ", warnings.ToArray()); return false; }
            foreach (DeedRow r in cat.Deeds)
                if (r.Id == id)
                {
                    // A row in the catalogue is a published deed, forever:
                    // the panel never overwrites it -- publish under a new id.
                    msg = "'" + id + "' is already published -- a published deed is forever: publish the new version under a new id";
                    return false;
                }
            // A non-base kit must already have a row in cat.Kits, which BakeKit adds, so a kit
            // family is baked before a deed names it.
            if (kit != "base")
            {
                bool baked = false;
                foreach (KitRow kr in cat.Kits)
                    if (kr.Id == kit) baked = true;
                if (!baked)
                {
                    msg = "the kit family '" + kit + "' is not baked yet -- BAKE it in KITS first";
                    return false;
                }
            }

            // The row keeps a '/' path; only the disk path uses the platform separator. For
            // example, an authored id "old-mill" gives "deeds/old-mill.json".
            string relFile = (kind == "authored" ? "deeds/" : "themes/") + id + ".json";
            string file = Path.Combine(Vale, relFile.Replace('/', Path.DirectorySeparatorChar));
            byte[] bytes = LabDisk.Utf8.GetBytes(text ?? "");
            // Bounds the UTF-8 size: empty text is refused, and so is anything over 1048576 bytes.
            if (bytes.Length == 0 || bytes.Length > 1048576)
            { msg = "the file is " + bytes.Length + " bytes (1 .. 1 MB)"; return false; }
            try
            {
                // An existing file with identical bytes passes, so publishing the same text again
                // for an id with no row still goes through.
                if (File.Exists(file) && !LabDisk.SameBytes(File.ReadAllBytes(file), bytes))
                {
                    // Same rule as the row: a published file is forever -- an
                    // identical file is still accepted.
                    msg = relFile + " already exists with other bytes -- refused (a published file is forever)";
                    return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, bytes);
                // The history bucket follows the kind ("deed" or "theme"); the copy holds exactly
                // the bytes just written.
                string hist = Path.Combine(LabPaths.History(kind == "authored" ? "deed" : "theme"), id + ".json");
                Directory.CreateDirectory(Path.GetDirectoryName(hist));
                File.WriteAllBytes(hist, bytes);

                // The tint is lowered, so "#2A4A6A" is stored as "#2a4a6a". Md5 and Bytes come
                // from the same byte array written to disk, which is what Check compares later.
                var row = new DeedRow
                {
                    Id = id, Name = name, Blurb = blurb, Tint = tint.ToLowerInvariant(),
                    Kind = kind, File = relFile, Kit = kit, Price = price,
                    Md5 = DeedCatalogue.Md5Hex(bytes), Bytes = bytes.Length, Made = Today(),
                };
                cat.Deeds.Add(row);
                // By this point the deed file and the history copy are already on disk; a failed
                // catalogue write returns its own message.
                if (!WriteCatalogue(cat, out msg)) return false;
                // Read back and let the engine's own Check pass before the
                // panel calls it published.
                Catalogue re = Read(warnings);
                DeedRow check = null;
                if (re != null)
                    foreach (DeedRow r in re.Deeds) if (r.Id == id) check = r;
                // Check receives the row as parsed back and the file as re-read from disk. Null
                // means it passed; any string is the reason it did not.
                string why = check != null ? DeedCatalogue.Check(check, File.ReadAllBytes(file))
                                           : "the row did not read back";
                if (why != null) { msg = "WRITTEN BUT NOT VERIFIED: " + why; return false; }
                LabDisk.Info("[LAB] published deed '" + id + "' (" + kind + ", " + price + " bits, kit " + kit
                    + ") md5 " + row.Md5 + " " + row.Bytes + " bytes");
                // Recording the bake is best effort: an exception there neither fails nor undoes
                // the publish.
                try { LabDisk.Baked(kind == "authored" ? "deed" : "theme", id); }
                catch { }
                msg = "PUBLISHED '" + name + "' (" + id + ", " + price + " bits) -- the next build ships it; offline it is open, online it needs its price row (the build's migration)";
                return true;
            }
            catch (Exception e)
            {
                // Any I/O exception in the steps above ends here as false; files written before
                // the throw stay where they are.
                msg = "publish failed: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// BAKE a new look family: the GLB at kits/<id>.glb, its history copy,
        /// and its catalogue row.
        /// </summary>
        public static bool BakeKit(string id, string label, string glbPath, out string msg)
        {
            id = (id ?? "").Trim();
            label = (label ?? "").Trim();
            if (!DeedCatalogue.ValidId(id)) { msg = "the id must be a-z, 0-9 and '-' (1 to 24)"; return false; }
            if (!Ascii(label, 48)) { msg = "the label must be 1 to 48 plain characters"; return false; }
            // The GLB path is used as given, without trimming, and must already exist.
            if (!File.Exists(glbPath)) { msg = "no GLB at " + glbPath; return false; }

            var warnings = new List<string>();
            Catalogue cat = Read(warnings);
            if (cat == null) { msg = string.Join(" | ", warnings.ToArray()); return false; }
            foreach (KitRow r in cat.Kits)
                if (r.Id == id) { msg = "the family '" + id + "' is already baked -- a baked family is forever: bake the new look under a new id"; return false; }
            try
            {
                byte[] bytes = File.ReadAllBytes(glbPath);
                string relFile = "kits/" + id + ".glb";
                // The disk path uses the platform separator, while relFile keeps '/' for the row.
                string file = Path.Combine(Vale, "kits" + Path.DirectorySeparatorChar + id + ".glb");
                if (File.Exists(file) && !LabDisk.SameBytes(File.ReadAllBytes(file), bytes))
                { msg = relFile + " exists with other bytes -- refused"; return false; }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, bytes);
                string hist = Path.Combine(LabPaths.History("kit"), id + ".glb");
                Directory.CreateDirectory(Path.GetDirectoryName(hist));
                File.WriteAllBytes(hist, bytes);

                var row = new KitRow { Id = id, Label = label, File = relFile, Md5 = DeedCatalogue.Md5Hex(bytes), Bytes = bytes.Length, Made = Today() };
                cat.Kits.Add(row);
                // Same read-back and Check as a deed, so a kit is only reported baked once its row
                // parses and matches the bytes on disk.
                if (!WriteCatalogue(cat, out msg)) return false;
                Catalogue re = Read(warnings);
                KitRow check = null;
                if (re != null) foreach (KitRow r in re.Kits) if (r.Id == id) check = r;
                string why = check != null ? DeedCatalogue.Check(check, File.ReadAllBytes(file)) : "the row did not read back";
                if (why != null) { msg = "WRITTEN BUT NOT VERIFIED: " + why; return false; }
                // The success message is set before recording the bake, so a throw in Baked still
                // returns true with it.
                msg = "BAKED the kit family '" + label + "' (" + id + ") -- the next build ships it";
                try { LabDisk.Baked("kit", id); }
                catch { }
                return true;
            }
            catch (Exception e)
            {
                msg = "bake failed: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Serialises the whole catalogue with DeedCatalogue.ToJson and replaces the file in one
        /// WriteAllBytes. On success msg is null.
        /// </summary>
        private static bool WriteCatalogue(Catalogue cat, out string msg)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CatalogueFile));
                File.WriteAllBytes(CatalogueFile, LabDisk.Utf8.GetBytes(DeedCatalogue.ToJson(cat)));
                msg = null;
                return true;
            }
            catch (Exception e)
            {
                msg = "the catalogue did not write: " + e.Message;
                return false;
            }
        }
    }
}

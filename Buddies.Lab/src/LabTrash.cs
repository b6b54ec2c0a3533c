using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Buddies.Body.Kit;
using Buddies.Data.Market;

namespace Buddies.Lab
{
    // Lets the operator delete his own working files, and only BY MOVING THEM INTO A TRASH FOLDER WITH A
    // TIMESTAMP, so the undo stays. Everything the GAME ships has an identity (a manifest entry, a
    // catalogue row, a file in the Vale deed folders or the baked kit folders) and is refused BEFORE
    // anything moves; a starter proposal from tools\blender\families is not the operator's file either.
    // The receipt says exactly where each file went.
    internal static class LabTrash
    {
        public static readonly string[] Kinds =
            { "buddy-tune", "voice", "moves", "ui", "layout", "theme", "kit", "text", "sound" };

        public static bool Has(string kind) { return Array.IndexOf(Kinds, kind) >= 0; }

        public static string Dir(string kind) { return Path.Combine(Path.Combine(LabPaths.Lab, "trash"), kind ?? ""); }

        // The one-to-one working file a kind's NAME leads to: the kit params folder for a kit, the
        // preset file for every other kind.
        public static string WorkingFile(string kind, string name)
        {
            if (kind == "kit") return Path.Combine(LabKitFiles.ParamsDir, name + ".json");
            return LabPaths.PresetFile(kind, name);
        }

        public static bool PlainName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 96 || name[0] == '.' || name.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        // null when DELETE will move `name`'s <kind> files, else the reason in the plain words the Lab speaks.
        public static string Refusal(string kind, string name)
        {
            if (!Has(kind)) return "DELETE does not know the kind '" + kind + "'";
            if (!PlainName(name)) return "'" + name + "' is not a file name DELETE will touch";
            string working = WorkingFile(kind, name);
            try
            {
                if (!File.Exists(working))
                {
                    if (kind == "kit" && File.Exists(Path.Combine(LabKits.StartersDir, name + ".json")))
                        return "A STARTER PROPOSAL -- '" + name + "' ships with the lab's tools (tools\\blender\\families), it is not a file of yours";
                    return "there is no saved " + kind + " file '" + name + "' (" + working + ") -- it may be gone already";
                }
                if (Array.IndexOf(LabDisk.Kinds, kind) >= 0) return PresetRefusal(kind, name);
                return DeedRefusal(kind, name);
            }
            catch (Exception e) { return "CANNOT TELL WHAT THE GAME SHIPS (" + LabText.Ascii(e.Message) + ") -- nothing is deleted"; }
        }

        private static string PresetRefusal(string kind, string name)
        {
            List<string> problems = new List<string>();
            Dictionary<string, PresetKit.Entry> manifest = LabDisk.ReadManifest(problems);
            if (problems.Count > 0)
                return "CANNOT TELL WHAT THE GAME SHIPS: the game's manifest has problems (" + LabText.Ascii(string.Join("; ", problems.ToArray())) + ") -- fix manifest.json first";
            PresetKit.Entry baked;
            if (manifest != null && manifest.TryGetValue(kind, out baked) && baked.name == name)
                return "BAKED -- BAKE ANOTHER FIRST: '" + name + "' is the game's " + kind + " (manifest.json names it, md5 " + LabText.Short(baked.md5) +
                       ") -- bake another " + kind + " first, then this file can go";
            return null;
        }

        // Only a file whose NAME the catalogue, the Vale folders or the published history vouch for is
        // ship-born; any other layout, theme or kit stays deletable.
        private static string DeedRefusal(string kind, string name)
        {
            if (kind != "layout" && kind != "theme" && kind != "kit") return null;
            List<string> problems = new List<string>();
            Catalogue catalogue = LabPublish.Read(problems);
            if (catalogue == null || problems.Count > 0)
                return "CANNOT TELL WHAT THE GAME SHIPS: the catalogue has problems (" + LabText.Ascii(string.Join(" | ", problems.ToArray())) + ") -- fix catalogue.json first";
            if (kind == "kit")
            {
                foreach (KitRow k in catalogue.Kits)
                    if (k.Id == name) return "PUBLISHED -- OPERATORS OWN IT: the kit family '" + name + "' is baked into the game (the catalogue lists it) -- a baked family is forever; its params file stays so the look can always be reproduced";
                if (File.Exists(Path.Combine(LabKitFiles.Shipped, name + ".glb")) || File.Exists(Path.Combine(LabPaths.History("kit"), name + ".glb")))
                    return "PUBLISHED -- OPERATORS OWN IT: a baked kit file named '" + name + "' is in the game's folders -- a baked family is forever";
                return null;
            }
            foreach (DeedRow d in catalogue.Deeds)
                if (d.Id == name) return "PUBLISHED -- OPERATORS OWN IT: '" + name + "' is a published deed (the catalogue lists it, " + d.Price + " bits) -- a published deed is forever";
            string asDeed = Path.Combine(Path.Combine(LabPublish.Vale, kind == "layout" ? "deeds" : "themes"), name + ".json");
            string asOther = Path.Combine(Path.Combine(LabPublish.Vale, kind == "layout" ? "themes" : "deeds"), name + ".json");
            string published = Path.Combine(LabPaths.History(kind == "layout" ? "deed" : "theme"), name + ".json");
            if (File.Exists(asDeed) || File.Exists(asOther) || File.Exists(published))
                return "PUBLISHED -- OPERATORS OWN IT: a deed file named '" + name + "' is in the game's folders -- a published deed is forever";
            return null;
        }

        // Every working-tree copy naming kind/name: for a kit also its .glb, its .params.json stamp and
        // its two preview images.
        private static List<KeyValuePair<string, string>> FilesOf(string kind, string name)
        {
            List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();
            if (kind == "kit")
            {
                string outDir = LabKitFiles.OutDir;
                files.Add(new KeyValuePair<string, string>(Path.Combine(outDir, name + ".glb"), ".glb"));
                files.Add(new KeyValuePair<string, string>(Path.Combine(outDir, name + ".params.json"), ".params.json"));
                files.Add(new KeyValuePair<string, string>(Path.Combine(outDir, name + "-look.png"), "-look.png"));
                files.Add(new KeyValuePair<string, string>(Path.Combine(outDir, name + "-vale.png"), "-vale.png"));
            }
            files.Add(new KeyValuePair<string, string>(WorkingFile(kind, name), ".json"));
            return files;
        }

        // Moves the file(s) into <lab>/trash/<kind>/<name>.<yyyyMMdd-HHmmss>[.ext]; `msg` is the receipt the
        // caller prints (exact paths, and where to move a file back to undo it). Refuses first, always.
        public static bool Delete(string kind, string name, out string msg)
        {
            string refusal = Refusal(kind, name);
            if (refusal != null) { msg = "DELETE REFUSED: " + refusal; return false; }
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            List<string[]> moved = new List<string[]>();      // {source, target}, undone if any move fails
            string receipt = null;
            try
            {
                string dir = Dir(kind);
                Directory.CreateDirectory(dir);
                foreach (KeyValuePair<string, string> f in FilesOf(kind, name))
                    if (File.Exists(f.Key))
                    {
                        string target = Free(Path.Combine(dir, name + "." + stamp + f.Value));
                        File.Move(f.Key, target);
                        moved.Add(new string[] { f.Key, target });
                        if (f.Value == ".json") receipt = target;
                    }
            }
            catch (Exception e)
            {
                foreach (string[] m in moved) try { File.Move(m[1], m[0]); } catch { }
                msg = "DELETE FAILED: " + LabText.Ascii(e.Message) + " -- nothing was removed";
                return false;
            }
            int extra = moved.Count - 1;
            msg = "DELETED " + kind + " '" + name + "' -- its file was MOVED to StyleLab\\trash\\" + kind + "\\" +
                  (receipt != null ? Path.GetFileName(receipt) : name + "." + stamp + ".json") +
                  (extra > 0 ? " (+ " + extra + " generated file" + (extra == 1 ? "" : "s") + ")" : "") + "; to undo, move it back";
            LabDisk.Info("[LAB] " + LabText.Ascii(msg));
            return true;
        }

        // The trash folder is a RECEIPT: two deletions in the same second must not share a name, and a moved
        // file is never overwritten.
        private static string Free(string path)
        {
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path), ext = Path.GetExtension(path), stem = Path.GetFileNameWithoutExtension(path);
            for (int n = 2; n < 1000; n++)
            {
                string candidate = Path.Combine(dir, stem + "-" + n + ext);
                if (!File.Exists(candidate)) return candidate;
            }
            return path;
        }
    }
}

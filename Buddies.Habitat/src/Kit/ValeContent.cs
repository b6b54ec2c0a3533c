/* WHERE THE VALE GETS ITS THINGS -- portable, no Unity: the kit files
   and the authored layout files under the vale/ folder. */

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Buddies.Habitat.Kit {
    public static class ValeContent {
        public const string StreamingFolder = "vale";

        /* THE FILE NAMES */
        public const string ValeKitFile  = "vale-kit.glb";
        public const string ExtraKitFile = "extra-kit.glb";
        public const string ItemKitFile  = "item-kit.glb";
        public const string ForageKitFile = "forage-kit.glb";
        public const string NestKitFile = "nest-kit.glb";
        public const string SmallLayoutFile = "BuddyHabitat.small.holodeck.json";
        public const string ValeLayoutFile = "BuddyHabitat.holodeck.json";
        public const string GrandLayoutFile = "BuddyHabitat.grand.holodeck.json";

        /* The file an authored vale's layout rides, null for generated vales. */
        public static string AuthoredLayoutFile(string deed) {
            switch (deed) {
                case "small":
                case "close": return SmallLayoutFile;
                // The deed "vale" is matched through StreamingFolder, so renaming that folder
                // constant changes which deed this is.
                case StreamingFolder: return ValeLayoutFile;
                case "grand": return GrandLayoutFile;
                default: return null;
            }
        }
        /* The fixed seed of an authored vale, null for generated vales. */
        public static string AuthoredSeed(string deed) {
            switch (deed) {
                case "small":
                // "close" is another name for "small": it gets the same file and seed, and its
                // Origin is written as "small".
                case "close": return "vale-s6";
                case StreamingFolder: return "vale-6";
                case "grand": return "vale-g6";
                default: return null;
            }
        }
        public static bool IsAuthored(string deed) { return AuthoredLayoutFile(deed) != null; }
        public static bool IsTheme(string deed) { return ValeThemes.IsTheme(deed); }

        /* Every kit, each read alone: a missing or bad kit only warns. */
        public static ValeKits LoadKits(string folder,
                                        List<string> warnings) {
            return LoadKits(FolderReader(folder), warnings);
        }
        public static ValeKits LoadKits(Func<string, byte[]> read,
                                        List<string> warnings) {
            return new ValeKits {
                Vale  = LoadKit(read, StreamingFolder, ValeKitFile,  false, warnings),
                Extra = LoadKit(read, "extra", ExtraKitFile, false, warnings),
                Item  = LoadKit(read, "item", ItemKitFile, false, warnings),
                Forage = LoadKit(read, "forage", ForageKitFile, true, warnings),
                Nest = LoadKit(read, "nest", NestKitFile, true, warnings)
            };
        }

        static KitSet LoadKit(Func<string, byte[]> read, string kit, string file,
                              bool dotOnly, List<string> warnings) {
            byte[] raw = null;
            string thrown = null;
            // A read that throws is treated like a missing file, and the exception's type name
            // goes into the warning.
            try { if (read != null) raw = read(file); }
            catch (Exception e) { thrown = e.GetType().Name; }
            if (raw == null) {
                // Even a missing kit returns a KitSet rather than null; its warning makes Ok
                // false.
                var miss = new KitSet {
                    Name = kit,
                    Warning = "VALE KIT " + kit + ": MISSING " + file +
                              (thrown != null ? " (" + thrown + ")" : "")
                };
                Add(warnings, miss.Warning);
                return miss;
            }
            KitSet k = ValeGlb.Read(raw, kit, dotOnly);
            /* the manifest check warns, it never rejects */
            string why = ValeManifest.Check(file, raw);
            // A manifest complaint is added after any warning from the reader, joined with "; ".
            if (why != null) k.Warning = k.Warning.Length > 0 ? k.Warning + "; " + why : why;
            if (k.Warning.Length > 0) Add(warnings, k.Warning);
            return k;
        }

        /* An authored layout; an unknown deed or a missing file reads as
           an empty layout and warns. */
        public static ValeLayout LoadAuthoredLayout(string folder, string deed,
                                                    List<string> warnings) {
            return LoadAuthoredLayout(FolderReader(folder), deed, warnings);
        }
        public static ValeLayout LoadAuthoredLayout(Func<string, byte[]> read,
                                                    string deed,
                                                    List<string> warnings) {
            string file = AuthoredLayoutFile(deed), why;
            if (file == null) {
                Add(warnings, "VALE LAYOUT: unknown deed '" + deed + "'");
                // A fallback empty layout comes from parsing "{}", so it carries the reader's
                // defaults and not a bare object.
                return ValeLayoutJson.Parse("{}", out _);
            }
            byte[] raw = null;
            string thrown = null;
            try { if (read != null) raw = read(file); }
            catch (Exception e) { thrown = e.GetType().Name; }
            if (raw == null) {
                Add(warnings, "VALE LAYOUT: MISSING " + file + (thrown != null ? " (" + thrown + ")" : ""));
                return ValeLayoutJson.Parse("{}", out _);
            }
            /* a layout that fails the manifest check still parses */
            why = ValeManifest.Check(file, raw);
            if (why != null) Add(warnings, why);
            ValeLayout L = ValeLayoutJson.Parse(Encoding.UTF8.GetString(raw), out why);
            if (why.Length > 0) Add(warnings, "VALE LAYOUT " + file + ": " + why);
            // Origin is only filled in when the file leaves it empty, so an origin the file sets
            // is kept.
            if (string.IsNullOrEmpty(L.Origin))
                L.Origin = deed == "close" ? "small" : deed;
            return L;
        }

        /* How the host assembles a vale: authored deeds -> the authored
           files; every other deed -> ValeGen over the world seed. Kits are
           not part of this. */
        public static ValeLayout LayoutFor(string deed, string worldSeedHex,
                                           Func<string, byte[]> read,
                                           List<string> warnings) {
            if (IsAuthored(deed))
                return LoadAuthoredLayout(read, deed, warnings);
            // An unknown deed still yields a generated vale; this only adds a warning.
            if (!ValeThemes.IsTheme(deed))
                Add(warnings, "VALE LAYOUT: unknown deed '" + deed + "' (generated as abyssal)");
            return ValeGen.Generate(worldSeedHex, deed);
        }

        /* A file that does not exist reads as null. */
        static Func<string, byte[]> FolderReader(string folder) {
            return (string name) => {
                string p = Path.Combine(folder ?? "", name);
                // A missing file returns null, which LoadKit and LoadAuthoredLayout then report as
                // MISSING. Errors from reading a file that exists still throw, and those callers
                // catch them.
                return File.Exists(p) ? File.ReadAllBytes(p) : null;
            };
        }
        static void Add(List<string> warnings, string w) {
            if (warnings != null && !string.IsNullOrEmpty(w)) warnings.Add(w);
        }

        /* The three authored deeds. */
        public static readonly string[] AuthoredDeeds = { "small", "vale", "grand" };
    }
}

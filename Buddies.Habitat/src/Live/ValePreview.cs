using System;
using System.IO;
using Buddies.Data;
using Buddies.Data.Market;
using UnityEngine;

namespace Buddies.Habitat.Live {
    // The private archive preview.
    public static class ValePreview {
        public const string Flag = "-vale-preview";
        public const string Slot = "sandbox-preview";
        public const string Deed = "preview";     // the user preset slot label

        public static bool Asked { get { return false; } }

        public static bool Latched {
            // This is true only when the archive is latched on this preview's slot; a latch on any
            // other slot gives false.
            get { return ArchiveSlot.Latched && ArchiveSlot.Active == Slot; }
        }
        // Why the private preview refused, for the log.
        public static string Refused { get; private set; }

        public static bool Latch(string who) {
            return false;
        }

        // The preview's own kit file. Returns null for an invalid kit id.
        public static string KitFile(string id) {
            // Only a valid id is ever placed into the file name.
            if (!DeedCatalogue.ValidId(id)) return null;
            return Path.Combine(Path.Combine(Application.persistentDataPath,
                "preset-preview"), "kit-" + id + ".glb");
        }

        static bool Has(string flag) {
            string[] args;
            // If the arguments cannot be read, the flag counts as absent.
            try { args = Environment.GetCommandLineArgs(); } catch (Exception) { return false; }
            return args != null && Array.IndexOf(args, flag) >= 0;
        }
    }
}

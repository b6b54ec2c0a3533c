using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Buddies.Habitat.Kit
{
    /// <summary>
    /// The vale's content pins: the md5 each shipped kit is exported as. The opt-in kits (wilds,
    /// hearth, craft, frontier) are refused unless their bytes are the pinned ones; the scenery
    /// files are only warned about.
    /// </summary>
    public static class ValeManifest
    {
        public const string WildsFile = "wilds-kit.glb";
        public const string HearthFile = "hearth-kit.glb";
        public const string CraftFile = "craft-kit.glb";
        public const string FrontierFile = "frontier-kit.glb";

        /// <summary>file -> pinned md5</summary>
        public static readonly Dictionary<string, string> Pins = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { WildsFile, "1b8361a5c999c5a78d3214c6c1f1601e" },
            { HearthFile, "a60b76fafeb5e6b6c3a60e32341fc219" },
            { CraftFile, "a9bb01cbdcfab7364997a714a2e52b49" },
            { FrontierFile, "9a184c63166dbb4aa01e63c1ba2a59f5" },
        };

        /// <summary>Why a file's bytes are not the pinned ones, or null when they are (or the
        /// file has no pin).</summary>
        public static string Check(string file, byte[] raw)
        {
            string pin;
            if (file == null || !Pins.TryGetValue(file, out pin)) return null;
            if (raw == null) return "VALE MANIFEST: MISSING " + file;
            string got = Md5Hex(raw);
            return got == pin ? null : "VALE MANIFEST: " + file + " MD5 MISMATCH got " + got + " pinned " + pin;
        }

        /// <summary>Every pinned file among those read (file -> md5) whose md5 is not its pin.</summary>
        public static List<string> Problems(Dictionary<string, string> md5)
        {
            var w = new List<string>();
            if (md5 == null) return w;
            foreach (var kv in md5)
            {
                string pin;
                if (Pins.TryGetValue(kv.Key, out pin) && kv.Value != pin)
                    w.Add("VALE MANIFEST: " + kv.Key + " MD5 MISMATCH got " + kv.Value + " pinned " + pin);
            }
            return w;
        }

        public static string CheckWilds(byte[] raw) { return Kit("wilds", WildsFile, raw); }
        public static string CheckHearth(byte[] raw) { return Kit("hearth", HearthFile, raw); }
        public static string CheckCraft(byte[] raw) { return Kit("craft", CraftFile, raw); }
        public static string CheckFrontier(byte[] raw) { return Kit("frontier", FrontierFile, raw); }

        // an opt-in kit: present and exactly the pinned bytes, or why not
        static string Kit(string name, string file, byte[] raw)
        {
            if (raw == null || raw.Length == 0) return "VALE KIT " + name + ": MISSING " + file;
            string got = Md5Hex(raw), pin = Pins[file];
            return got == pin ? null : "VALE KIT " + name + ": MD5 MISMATCH " + file + " got " + got + " pinned " + pin;
        }

        static string Md5Hex(byte[] b)
        {
            using (var md5 = MD5.Create())
            {
                var h = md5.ComputeHash(b);
                var sb = new StringBuilder(32);
                foreach (var x in h) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}

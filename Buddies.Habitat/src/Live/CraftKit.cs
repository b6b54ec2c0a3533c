using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using StringComparer = System.StringComparer;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// The catalogue's per-class information for the craft arrangement, parsed from its
    /// text file. It reads ANCHOR rows (per class key: slot mode x y z scale yaw roll),
    /// REF rows (named values, and lamp_light &lt;base&gt; x y z light points), ORN rows
    /// (ornament anchors: tag:X,Y,Z,Nx,Ny,Nz) and a count of piece lines. A '#' line
    /// may carry the file's md5 as "(md5 …,".
    /// </summary>
    public sealed class CraftKitInfo
    {
        public struct Anchor
        {
            public int Slot;                 // kit slot
            public char Mode;                // the mode column's first letter; 'c' when empty
            public float X, Y, Z;
            public float Scale;
            public float Yaw, Roll;
        }
        public int Lines;                    // non-empty lines read
        public int Pieces;                   // piece lines counted (lit/hue/seam/glow/wire)
        public string Md5 = "";
        // class key → its anchors, in the file's order
        public readonly Dictionary<string, Anchor[]> Anchors = new Dictionary<string, Anchor[]>(StringComparer.Ordinal);
        public struct Orn { public char Tag; public float X, Y, Z, Nx, Ny, Nz; }
        // base name → its ornament anchors (tag, position, normal), in the file's order
        public readonly Dictionary<string, Orn[]> Ornaments = new Dictionary<string, Orn[]>(StringComparer.Ordinal);
        // base name → the lamp's light point (REF lamp_light <base> x y z)
        public readonly Dictionary<string, Vector3> LampLight = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        // REF name → its named values
        readonly Dictionary<string, Dictionary<string, float>> _ref = new Dictionary<string, Dictionary<string, float>>(StringComparer.Ordinal);

        public float Ref(string baseName, string key, float fallback)
        {
            return baseName != null && _ref.TryGetValue(baseName, out Dictionary<string, float> d) && d.TryGetValue(key, out float v) ? v : fallback;
        }

        public static CraftKitInfo Parse(string text, out int bad)
        {
            bad = 0;
            var info = new CraftKitInfo();
            // Null or empty text gives an empty info with bad left at 0.
            if (string.IsNullOrEmpty(text)) return info;
            var acc = new Dictionary<string, List<Anchor>>(StringComparer.Ordinal);
            char[] ws = new[] { ' ', '\t' };
            foreach (string raw in text.Split('\n'))
            {
                string ln = raw.Trim();
                if (ln.Length == 0) continue;
                info.Lines++;
                if (ln[0] == '#')
                {
                    int at = ln.IndexOf("(md5 ", StringComparison.Ordinal);
                    // Only the first '#' line carrying a md5 sets it; a "(md5 " with no comma
                    // after it is ignored.
                    if (info.Md5.Length == 0 && at >= 0)
                    {
                        int end = ln.IndexOf(',', at);
                        if (end > at + 5) info.Md5 = ln.Substring(at + 5, end - at - 5).Trim();
                    }
                    continue;
                }
                string[] t = ln.Split(ws, StringSplitOptions.RemoveEmptyEntries);
                // A throw on any data line counts as one bad line, and parsing moves on to the
                // next.
                try
                {
                    // An ANCHOR row with fewer than ten tokens matches no branch and is neither
                    // counted bad nor stored.
                    if (t[0] == "ANCHOR" && t.Length >= 10)
                    {
                        var a = default(Anchor);
                        if (!int.TryParse(t[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out a.Slot)) { bad++; continue; }
                        a.Mode = t[3].Length > 0 ? t[3][0] : 'c';
                        if (!F(t[4], out a.X) || !F(t[5], out a.Y) || !F(t[6], out a.Z) ||
                            !F(t[7], out a.Scale) || !F(t[8], out a.Yaw) || !F(t[9], out a.Roll)) { bad++; continue; }
                        // Anchors for the same key gather across the whole file in its order and
                        // are turned into arrays only at the end.
                        if (!acc.TryGetValue(t[1], out List<Anchor> lst)) acc[t[1]] = lst = new List<Anchor>(8);
                        lst.Add(a);
                    }
                    else if (t[0] == "REF" && t.Length >= 3)
                    {
                        if (t[1] == "lamp_light")                       // REF lamp_light <base> x y z
                        {
                            // lamp_light rows are kept apart from the named values; a later row
                            // for the same base wins.
                            if (t.Length >= 6 && F(t[3], out float lx) && F(t[4], out float ly) && F(t[5], out float lz))
                                info.LampLight[t[2]] = new Vector3(lx, ly, lz);
                            else bad++;
                            continue;
                        }
                        if (!info._ref.TryGetValue(t[1], out Dictionary<string, float> d)) info._ref[t[1]] = d = new Dictionary<string, float>(StringComparer.Ordinal);
                        for (int i = 2; i + 1 < t.Length; i++)
                        {
                            // a non-numeric name followed by its number
                            if (!F(t[i], out _) && F(t[i + 1], out float v)) { d[t[i]] = v; i++; }
                        }
                    }
                    else if (t[0] == "ORN" && t.Length >= 3)
                    {
                        var o = new List<Orn>(12);
                        for (int i = 2; i < t.Length; i++)
                        {
                            string tok = t[i];
                            if (tok.Length >= 3 && tok[1] == ':')
                            {
                                string[] q = tok.Substring(2).Split(',');
                                // A short ornament token counts as bad but does not drop the row's
                                // other anchors.
                                if (q.Length < 6) { bad++; continue; }
                                // tag:X,Y,Z,Nx,Ny,Nz
                                var d = new Orn { Tag = tok[0] };
                                if (F(q[0], out d.X) && F(q[1], out d.Y) && F(q[2], out d.Z) &&
                                    F(q[3], out d.Nx) && F(q[4], out d.Ny) && F(q[5], out d.Nz)) o.Add(d); else bad++;
                            }
                        }
                        // A repeated ORN base name replaces the earlier row instead of adding to
                        // it.
                        info.Ornaments[t[1]] = o.ToArray();
                    }
                    else if (t.Length >= 3 && (t[1] == "lit" || t[1] == "hue" || t[1] == "seam" || t[1] == "glow" || t[1] == "wire")) info.Pieces++;
                }
                catch (Exception) { bad++; }
            }
            foreach (KeyValuePair<string, List<Anchor>> kv in acc) info.Anchors[kv.Key] = kv.Value.ToArray();
            return info;
        }

        static bool F(string s, out float v)
        {
            // The invariant culture makes '.' the decimal mark whatever the machine's locale.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }
    }
}

using System.Collections.Generic;

namespace Buddies.Habitat.Kit
{
    /// <summary>
    /// How a kit piece meets a body: "soft" bends and never blocks, "climb" may be walked over
    /// while low, "solid" blocks. A layout's PhysTune.ClassOverride wins over the kind's own
    /// class; a kind the table does not name is solid. NoBend kinds are flat covers that neither
    /// bend nor block.
    /// </summary>
    public static class ValePhys
    {
        internal static readonly Dictionary<string, string> Table = new Dictionary<string, string>
        {
            { "grasswedge", "soft" }, { "fern", "soft" }, { "reed", "soft" }, { "succulent", "soft" },
            { "flower", "soft" }, { "shroom", "soft" }, { "wireshroom", "soft" }, { "bush", "soft" },
            { "mosspatch", "soft" }, { "datanode", "soft" }, { "pebbles", "soft" }, { "footpath", "soft" },
            { "stream", "soft" },
            { "rock", "climb" }, { "rock2", "climb" }, { "platform", "climb" }, { "crystalcluster", "climb" },
            { "tree", "solid" }, { "pine", "solid" }, { "pine2", "solid" }, { "cybertree", "solid" },
            { "datatree", "solid" }, { "crystaltree", "solid" }, { "bigcrystal", "solid" }, { "monolith", "solid" },
            { "pillar", "solid" }, { "tower", "solid" }, { "totem", "solid" }, { "beacon", "solid" }, { "arch", "solid" },
        };
        internal static readonly HashSet<string> NoBendSet = new HashSet<string> { "pebbles", "footpath", "mosspatch", "stream" };

        public static bool IsClass(string s) { return s == "soft" || s == "climb" || s == "solid"; }

        /// <summary>The kind's own class, before any layout override.</summary>
        public static string DefaultClassOf(string kind)
        {
            string c;
            return kind != null && Table.TryGetValue(kind, out c) ? c : "solid";
        }

        public static string ClassOf(string kind, PhysTune ph)
        {
            string c;
            if (kind != null && ph != null && ph.ClassOverride != null
                && ph.ClassOverride.TryGetValue(kind, out c) && !string.IsNullOrEmpty(c)) return c;
            return DefaultClassOf(kind);
        }

        public static bool NoBend(string kind) { return kind != null && NoBendSet.Contains(kind); }
    }
}

using System.Collections.Generic;

namespace Buddies.Habitat.Kit
{
    /// <summary>
    /// How a kit piece meets a walking buddy: soft (it bends through), climb (it steps up) or
    /// solid (it goes round); the layout's phys overrides win over the table. Pieces that lie flat
    /// never bend.
    /// </summary>
    public static class ValePhys
    {
        static readonly Dictionary<string, string> Table = new Dictionary<string, string>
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

        static readonly HashSet<string> Flat = new HashSet<string> { "pebbles", "footpath", "mosspatch", "stream" };

        public static bool IsClass(string c) { return c == "soft" || c == "climb" || c == "solid"; }

        /// <summary>The table's class for a kind; an unlisted kind is solid.</summary>
        public static string DefaultClassOf(string kind)
        {
            string c;
            return kind != null && Table.TryGetValue(kind, out c) ? c : "solid";
        }

        /// <summary>The layout's override for the kind, else the table's class.</summary>
        public static string ClassOf(string kind, PhysTune t)
        {
            string c;
            if (kind != null && t != null && t.ClassOverride.TryGetValue(kind, out c) && IsClass(c)) return c;
            return DefaultClassOf(kind);
        }

        public static bool NoBend(string kind) { return kind != null && Flat.Contains(kind); }
    }
}

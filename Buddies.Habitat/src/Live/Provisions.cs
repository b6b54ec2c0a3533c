using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using UnityEngine;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// The Provisions shelf's goods and the refusal rule for placing them:
    /// meals are consumables, keepsakes are keepable but capped (two of a kind
    /// in the vale), and the vale has a limited number of object rows, so the
    /// shelf turns the newest away rather than pile things up forever.
    /// </summary>
    public static class Provisions
    {
        /// <summary>
        /// KEEP_CAP: how many present, persistent objects of one kind block another keepsake of
        /// that kind. ROOM: headroom kept below the 96-row limit in Refusal.
        /// </summary>
        public const int KEEP_CAP = 2, ROOM = 3;

        public sealed class Item
        {
            public readonly string Id, Name, Shelf, Glyph, Desc;
            public readonly int Kind;
            public readonly bool Keep;
            public Item(string id, string shelf, string name, string glyph, int kind, bool keep, string desc)
            { Id = id; Shelf = shelf; Name = name; Glyph = glyph; Kind = kind; Keep = keep; Desc = desc; }
        }

        public static readonly Item[] ALL = {
            new Item("meal",    "PROVISIONS", "MEAL POD",   "pod",     0, false, "a warm ration -- they walk over and eat it"),
            new Item("berry",   "PROVISIONS", "BERRY",      "berry",  10, false, "a small sweet find"),
            new Item("herb",    "PROVISIONS", "HERB SPRIG", "herb",    5, false, "gentle medicine for a sore buddy"),
            new Item("toy",     "KEEPSAKES",  "TOY ORB",    "orb",     1, true,  "stays in the vale -- play forever"),
            new Item("blossom", "KEEPSAKES",  "BLOSSOM",    "blossom", 8, true,  "something lovely to keep"),
            new Item("geode",   "KEEPSAKES",  "GEODE",      "geode",   9, true,  "a glittering curiosity") };

        /// <summary>
        /// Linear scan with ordinal, case-sensitive comparison; returns null for an unknown or null
        /// id.
        /// </summary>
        public static Item ById(string id)
        {
            foreach (var it in ALL) if (it.Id == id) return it;
            return null;
        }

        /// <summary>Why this row cannot be served right now (null = fine).</summary>
        public static string Refusal(ValeShared v, Item it)
        {
            // Null vale or item yields a refusal string rather than an exception, so callers can
            // show it directly.
            if (v == null || it == null) return "THE VALE IS NOT READY";
            int same = 0;
            foreach (WorldObject o in v.Objects)
            {
                if (o == null || !o.Present) continue;          // absent = dead
                // Only present, persistent objects of the same Kind count toward the keepsake cap;
                // the count is gathered for every item but checked only when Keep is set.
                if (o.Kind == it.Kind && o.Persist) same++;     // persistent = keepable
            }
            if (it.Keep && same >= KEEP_CAP)
                return "THE VALE ALREADY HOLDS " + KEEP_CAP + " OF THE " + it.Name + " -- let them enjoy those first";
            int dead = 0;                                       // absent consumables still hold their rows
            foreach (WorldObject o in v.Objects) if (o != null && !o.Present && o.Ttl < 0) dead++;
            // Refuses when live rows plus ROOM would exceed 96, but only while absent rows still
            // holding their slots number ROOM or fewer. Example: 96 rows with 2 absent gives 96 -
            // 2 + 3 = 97 > 96, refused; with 4 absent it passes.
            if (v.Objects.Count - dead + ROOM > 96 && dead <= ROOM)
                return "THE VALE IS FULL OF THINGS -- let them eat or play first";
            return null;
        }
    }
}

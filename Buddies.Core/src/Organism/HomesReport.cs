using System.Collections.Generic;

namespace Buddies.Core.Organism {
    // A general "how are the homes doing" read (pure Core) for the shell's HomesWindow, built by
    // zoo.HomesReport(): the settlement summary (founded / raised / pieces set / fumbles / nights /
    // visits / arrangings / memorials, the commons' presence) and one row per dwelling - whose home, what
    // it is (a wall count + the G_* Form), whether it's up, lit, a memorial, whether its owner is here -
    // everything, and nothing withheld.
    public sealed class HomeRow {
        public int Id;              // the home piece's id (scope for the "who lives here" / "look" readouts)
        public int Form;            // its house Form (0 = a hut; the root piece when it has walls)
        public int Stage, Parts, PartsSet; // its building stage; how many pieces it takes; how many are set
        public int Decor, Nights, Guests, Softness;
        /// <summary>
        /// An empty string is a real value here: the home's maker built it, so it does not mean
        /// "unknown".
        /// </summary>
        public string Owner;        // the builder's family name (or "", if it's the home's maker)
        public bool Memorial, Away, OwnerHome;
        public long Done;           // the age it first stood (-1 = not yet built)
    }

    public sealed class HomesReport {
        public int Founded, Finished, Pieces, Fumbles, Nights; // the settlement's home life so far
        public int Visits, Gifts, Arranges, Memorials, NoRoom; // visits home / housewarming gifts / new places for a thing / goodbyes / "no room"
        /// <summary>
        /// Huts is counted out of Founded, so it is at most Founded.
        /// </summary>
        public int Huts;             // of the Founded, how many are still a simple hut (no walls raised)
        public bool Commons;         // the common room explorers raise over time (shared by all)
        /// <summary>
        /// This starts at -1 so that an unfilled report already reads "not yet lit". HomeRow.Done
        /// gets no such default and reads 0.
        /// </summary>
        public long CommonsLit = -1; // its age when first lit (-1 = not yet)
        public int CommonsStage;     // 0 = a campfire, a couple of pieces = a common room
        /// <summary>
        /// The list is readonly and never null. It holds one row per dwelling, and an empty list
        /// means no homes.
        /// </summary>
        public readonly List<HomeRow> Rows = new List<HomeRow>();
    }
}

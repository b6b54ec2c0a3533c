/*
 * Plain records with public mutable fields and no behaviour: a per-dwelling report, one row per
 * home, and a homes summary that gathers those rows in a list.
 */
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    public sealed class DwellingReport
    {
        public bool Has;
        public int Form, Group, Hue, Door, Window;
        public int Stage, Parts, PartsSet;
        /// <summary>
        /// The field is readonly and starts as an empty list, so it is never null; items are added
        /// in place and the list itself cannot be swapped.
        /// </summary>
        public readonly List<DecorItem> Decor = new List<DecorItem>();
        public int Softness, Nights, Guests;
        public double Rw;
        public ulong Mask;
        public long Done;
        public int Den;
        public int Skill, Built, Fumbled, Practice;
        public int Arranged, Visits, GiftsGiven, Tended;
        public int Firsts;
        public int TasteColour, TasteOrder, TasteHue;
        public readonly List<string> Builders = new List<string>();
        public string TasteWords;
    }

    public sealed class HomeRow
    {
        public int Id, Form, Stage, Parts, PartsSet, Decor, Nights, Guests, Softness;
        public string Owner;
        public bool Memorial, Away, OwnerHome;
        public long Done;
    }

    public sealed class HomesReport
    {
        public int Founded, Finished, Pieces, Fumbles, Nights;
        public int Visits, Gifts, Arranges, Memorials, NoRoom;
        public int Huts;
        public bool Commons;
        public int CommonsStage;
        /// <summary>
        /// Starts at -1, whereas every other numeric field here defaults to zero.
        /// </summary>
        public long CommonsLit = -1;
        /// <summary>
        /// Starts empty and cannot be reassigned; rows are added in place.
        /// </summary>
        public readonly List<HomeRow> Rows = new List<HomeRow>();
    }
}

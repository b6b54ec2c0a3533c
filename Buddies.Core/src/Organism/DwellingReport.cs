using System.Collections.Generic;

namespace Buddies.Core.Organism {
    // A general "look at someone's place" read (pure Core) for the shell's HomeWindow: whose home it
    // is, what it is, what it's built with (adobe / log / woven, any number of walls), whether it's
    // lit, how long it's stood, how many decorations, who raised it, and whether the visitor HAS been
    // there (how many times this VISIT, where they knocked; the place's guests; the resident's own play
    // with it - builds / fumbles) - everything, seen or not, and nothing withheld. Built by
    // zoo.HomeReport(buddyId).
    public sealed class DwellingReport {
        /// <summary>
        /// When this is false, the window shows "no one there" and ignores the other fields.
        /// </summary>
        public bool Has;            // someone's near enough to read (else the window shows "no one there")
        public int Form, Group;     // the house's Forms (one Group per wall) and its G_* Form (0 = a hut)
        public int Hue, Door, Window, Stage;
        public int Parts, PartsSet; // how many pieces its outside takes; how many are set
        public int Softness;        // how much the builder's fumbling showed in it (0 = neat; bigger = wonkier)
        public int Nights;          // how long it has stood to be come back to
        public int Guests;          // how many beings it has hosted (kept up to host the next)
        public double Rw;           // proportional Size
        public ulong Mask;          // the recognisable identity (colour-blind)
        /// <summary>
        /// Done has no initializer, so a fresh report reads 0, not -1, until it is filled. Only an
        /// explicit -1 means "not yet built".
        /// </summary>
        public long Done;           // the age it first stood (-1 = not yet built)
        public int Den, Skill, Built, Fumbled; // the RESIDENT's own play with their den
        public int Practice;        // the skill they'd still like to do more of (0 = nothing in particular)
        /// <summary>
        /// -1 means there is not enough yet to go on. A caller has to check it before reading
        /// TasteOrder or TasteHue.
        /// </summary>
        public int TasteColour;     // what their own home says they're fond of, strongest (0 colour / 1 order / 2 hue / -1 not enough yet)
        public int TasteOrder;
        /// <summary>
        /// Read TasteHue only when TasteColour is 2. Otherwise it may hold any value, including 0,
        /// which is not a real hue.
        /// </summary>
        public int TasteHue;        // meaningful only when TasteColour == 2
        public string TasteWords;   // the same, in plain words (e.g. "Their home's mostly green.")
        public int Arranged;        // how many things this home has been given a new place by
        public int Visits;          // how many beings have been to THIS home - HOSPITALITY, on the door at every visit
        public int GiftsGiven;      // how many gifts this resident has put somewhere - KINDNESS, at the resident's own end
        public int Tended;          // how many things their home has been spruced up with - TENDING
        public int Firsts;          // how many things about their place this visitor had never met before - their eyes OPENING
        /// <summary>
        /// The list is readonly and created with the report, so it is never null and the filler
        /// only adds to it. Count is the number of decorations, with one entry per piece and no
        /// separate total kept.
        /// </summary>
        public readonly List<DecorItem> Decor = new List<DecorItem>(); // what's about it (one entry per piece - Count = HOW MANY)
        public readonly List<string> Builders = new List<string>();    // who helped raise it ("you," / "B<id>")
    }
}

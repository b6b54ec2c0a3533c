using System;
using System.Collections.Generic;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Cards
{
    /// <summary>
    /// How PLAY reads, named once: bond words, counts and the witnessed-moves lines.
    /// </summary>
    public static class PlayText
    {
        /// <summary>
        /// "CLOSE FRIEND" from this bond upward.
        /// </summary>
        public const double CLOSE = 150d;

        public static string BondWord(double bond, bool isBest)
        {
            // isBest wins regardless of bond. Otherwise 150 and up is a close friend, 60 to below
            // 150 a friend, and anything lower, including negatives, an acquaintance.
            return isBest ? "BEST FRIEND" : bond >= CLOSE ? "CLOSE FRIEND" : bond >= 60 ? "FRIEND" : "ACQUAINTANCE";
        }

        /// <summary>"4 shows" / "1 show".</summary>
        public static string Many(int n, string one, string many)
        {
            // Only exactly 1 takes the singular, so 0 and negatives read as plural, as in "0
            // shows".
            return n.ToString() + " " + (n == 1 ? one : many);
        }

        /// <summary>"4 - 2 of them new".</summary>
        public static string Seen(int seen, int fresh)
        {
            // The "new" part is left out when fresh is zero or negative.
            return seen.ToString() + (fresh > 0 ? " - " + fresh.ToString() + " of them new" : "");
        }

        /// <summary>"Skittles - SPIN - 2 shows": the moves in slot order, the unnamed by their slot name.</summary>
        public static string Witnessed(string name, string[] moves, int slots, int shows)
        {
            var ms = new List<string>();
            // Bits 0 to 4 of slots choose the moves in slot order, and higher bits are ignored. A
            // missing or empty move name falls back to the slot's name in upper case.
            for (int k = 0; k < 5; k++)
                if ((slots & (1 << k)) != 0)
                    ms.Add(moves != null && k < moves.Length && !string.IsNullOrEmpty(moves[k]) ? moves[k] : PlaySlot.NAMES[k].ToUpperInvariant());
            return (string.IsNullOrEmpty(name) ? "A BUDDY" : name) + (ms.Count > 0 ? " - " + string.Join(", ", ms.ToArray()) : "") + " - " + Many(shows, "show", "shows");
        }

        /// <summary>The same moves in the same order, as a list to show as chips.</summary>
        public static List<string> SeenMoves(string[] moves, int slots)
        {
            var ms = new List<string>();
            // This must stay in step with Witnessed so the chips and the line list the same moves
            // in the same order.
            for (int k = 0; k < 5; k++)
                if ((slots & (1 << k)) != 0)
                    ms.Add(moves != null && k < moves.Length && !string.IsNullOrEmpty(moves[k]) ? moves[k] : PlaySlot.NAMES[k].ToUpperInvariant());
            return ms;
        }

        /// <summary>The records' footer: "Cinnabar - 2 bouts together".</summary>
        public static string Together(string name, int bouts)
        {
            // A zero or negative count reads "no bouts together yet" instead of a count.
            return (string.IsNullOrEmpty(name) ? "A BUDDY" : name) + " - " + (bouts <= 0 ? "no bouts together yet" : Many(bouts, "bout", "bouts") + " together");
        }
    }
}

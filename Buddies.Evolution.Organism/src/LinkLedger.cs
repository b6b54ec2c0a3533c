/*
 * Plain data for the vale's link state. LinkPair describes one pairing between two seeds as it
 * moves through the LinkPhase values. LinkLedger holds the arrival, birth, death and departure
 * records that LinkJson saves, reads and prints.
 */
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    public static class LinkPhase
    {
        public const int DISPLAY = 1, JOIN = 2, DONE = 3;
        /// <summary>
        /// Index 0 is "none", so NAMES[Phase] lines up with the constants 1 to 3.
        /// </summary>
        public static readonly string[] NAMES = new string[] { "none", "display", "join", "done" };
    }

    public sealed class LinkPair
    {
        public string A, B;
        public int Phase = LinkPhase.DISPLAY;
        public long R0, Rp;
        public int Slot = -1;
        public int React = -1;
        /// <summary>
        /// LinkJson does not save Ia and Ib, so they return to -1 after a read.
        /// </summary>
        public int Ia = -1, Ib = -1;
    }

    public sealed class LedgerArrival
    {
        public long Tick;
        public string Id;
        public int Kind;
        public string Genome;
    }
    public sealed class LedgerBirth
    {
        public long Tick;
        public string Id, Carrier, Sire;
        public int Gen, Litter;
        public bool Ok;
        public string Reason;
        public string Genome;
    }
    public sealed class LedgerDeath
    {
        public long Tick;
        public string Id, Cause, Sex;
        public int Gen, Stage, Lifespan, Children;
        public long Bio;
        /// <summary>
        /// A BioAge of -1 means unset; LinkJson then omits it from both JSON and text.
        /// </summary>
        public double BioAge = -1;
    }
    public sealed class LedgerDeparture
    {
        public long Tick;
        public string Id;
        public string To;
    }
    public sealed class LinkLedger
    {
        /// <summary>
        /// IsEmpty looks only at the four record lists; the internal indexes and Kin are ignored.
        /// </summary>
        public bool IsEmpty => Arrivals.Count == 0 && Births.Count == 0 && Deaths.Count == 0 && Departures.Count == 0;
        public readonly List<LedgerArrival> Arrivals = new List<LedgerArrival>();
        public readonly List<LedgerBirth> Births = new List<LedgerBirth>();
        public readonly List<LedgerDeath> Deaths = new List<LedgerDeath>();
        public readonly List<LedgerDeparture> Departures = new List<LedgerDeparture>();
        internal Dictionary<string, int> BirthOf;
        internal int BirthIndexed;
        internal Dictionary<string, int> ArrivalOf;
        internal int ArrivalIndexed;
        internal readonly Dictionary<string, double> Kin = new Dictionary<string, double>();
    }
}

/*
 * Per-organism link state. LinkLife holds ask, intent, gift and compile timing, the young being
 * compiled, counters and the raised-with list, with -1 marking unset ticks and rounds. LinkStats
 * holds running counters as longs.
 */
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    public sealed class LinkStats
    {
        public long Asks, Yeses, Links, Broken, Compiles, Born, Failed, Tended, Fed;
    }
    public sealed class LinkYoung
    {
        public DiploidGenome Genome;
        public bool Ok;
        public string Reason;
        public bool Witnessed;
        /// <summary>
        /// A young's id is its genome's id, or null when no genome is set.
        /// </summary>
        public string Id => Genome == null ? null : Genome.Id;
    }
    public sealed class RaisedWith
    {
        public string Seed;
        public int Ticks;
    }
    public sealed class LinkLife
    {
        public long AskRound = -1;
        public string AskTo;
        public int AskSlot = -1;
        public long Cool = -1;
        public long Intent = -1;
        public string IntentTo;
        public string GiftTo;
        public long GiftRound = -1;
        public long CompileStart = -1, CompileEnd = -1, CompileFail = -1;
        public string CompileSire;
        public List<LinkYoung> Young;
        public double Recovery, RecoveryHl;
        public int Links, Compiles, Children, Failed, Tended, Fed;
        public long BornTick = -1;
        public int OperatorBond;
        public List<RaisedWith> Raised;
        public long DiedTick = -1;
        /// <summary>
        /// Compiling depends on CompileStart alone; ReadLife clears the other compile fields
        /// whenever it is negative.
        /// </summary>
        public bool Compiling => CompileStart >= 0;

        /// <summary>
        /// True when every field still has its initializer value, with an empty Young or Raised
        /// list counted the same as null. ReadLife uses this to return null instead of a default
        /// record.
        /// </summary>
        public bool IsDefault()
        {
            return AskRound == -1 && AskTo == null && AskSlot == -1 && Cool == -1 && Intent == -1 && IntentTo == null
                && GiftTo == null && GiftRound == -1 && CompileStart == -1 && CompileEnd == -1 && CompileFail == -1
                && CompileSire == null && (Young == null || Young.Count == 0) && Recovery == 0 && RecoveryHl == 0
                && Links == 0 && Compiles == 0 && Children == 0 && Failed == 0 && Tended == 0 && Fed == 0
                && BornTick == -1 && OperatorBond == 0 && (Raised == null || Raised.Count == 0) && DiedTick == -1;
        }
    }
}

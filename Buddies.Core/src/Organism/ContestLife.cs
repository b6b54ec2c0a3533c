/*
 * Plain data records for contests: a fixed-size ring of recent bout entries, running totals,
 * per-rival records, a report snapshot, the state of one bout in progress and per-organism contest
 * state. Only ContestLog has logic: Next hands out reused entries in write order, and At reads
 * them back newest first.
 */
namespace Buddies.Core.Organism
{
    /// <summary>Ring of past bouts.</summary>
    public sealed class ContestLog
    {
        /// <summary>
        /// Written counts every entry ever handed out and never wraps, so the slot for the next
        /// write is always Written % N.
        /// </summary>
        public const int N = 16; public long Written;
        /// <summary>
        /// Stays below N until the ring has filled once, then stays at N.
        /// </summary>
        public int Count => Written < N ? (int)Written : N;
        public readonly ContestLogEntry[] Ring = new ContestLogEntry[N];
        /// <summary>
        /// Filling every slot up front means Next never returns null, and entries are reused rather
        /// than replaced.
        /// </summary>
        public ContestLog() { for (int k = 0; k < N; k++) Ring[k] = new ContestLogEntry(); }
        /// <summary>
        /// k = 0 is the newest entry; with Written = 20, k = 0 reads slot 19 % 16 = 3 and k = 15
        /// reads slot 4; an out-of-range k yields null.
        /// </summary>
        public ContestLogEntry At(int k) => k < 0 || k >= Count ? null! : Ring[(int)((Written - 1 - k) % N)];
        /// <summary>
        /// Once 16 entries exist this returns the oldest slot, which the caller must overwrite in
        /// full.
        /// </summary>
        internal ContestLogEntry Next() { var e = Ring[Written % N]; Written++; return e; }
    }

    public sealed class ContestTotals
    {
        public long Started, Battles, Wounds, Kos;
        public readonly long[] ByCause = new long[4];
        public readonly long[] ByOutcome = new long[7];
    }

    public sealed class RivalRecord
    {
        public string Seed; public int Contests, Wins, Losses, Yields, Fear, Cause; public long LastTick;
    }

    public sealed class ContestReport
    {
        public bool Valid; public int Status; public int Contests, Wins, Losses, Yields, Withdrew, Kos, Draws;
        public int DefeatsInRow; public bool Passive; public int Drive; public string CueRival, AfraidOf;
        public bool InContest; public string Opponent; public int Cue = -1, Hp, MaxHp, OppHp, OppMaxHp, Turn;
        public int Phase = -1, Cause = -1; public readonly int[] Uses = new int[5], Watched = new int[5];
        public readonly System.Collections.Generic.List<RivalRecord> Rivals = new();
    }

    public sealed class ContestBout
    {
        public string A, B; public int Cause, Phase; public long R0, Rp, T0; public int Tussles, Turn, Outcome;
        public Buddies.Core.Pixels.Entity? EA, EB; public Buddies.Core.Pixels.BattleState? Battle;
        public long NextTurn; public readonly double[] Spent = new double[2]; public readonly bool[] Capped = new bool[2];
        public int MaxTussles = 1; public int Ia = -1, Ib = -1; public double La, Lb; public int Winner = -1, Withdrawer = -1, Concede = -1;
    }

    public sealed class ContestLife
    {
        public int Status = 1000, Contests, Wins, Losses, Yields, Withdrew, Kos, Draws, DefeatsInRow;
        public string? ChallengeTo; public long Cool = -1, ChallengeRound = -1; public int ChallengeCause = -1, Cue = -1;
        public int RivalSig, RivalIdx = -1, FearIdx = -1; public readonly System.Collections.Generic.List<RivalRecord> Rivals = new();
        public readonly FormWarUses Uses = new(); public int RetreatRun; public int Crowd;
        public string? RivalSeed; public double RivalD; public ContestReport? Report;
    }
}

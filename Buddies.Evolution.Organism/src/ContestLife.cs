/*
 * Holds contest state as plain public fields: running totals, per-rival records, a snapshot
 * report, the live bout and a ContestLife with its own counters and rivals. ContestLog is the only
 * type with logic: a fixed ring of 16 preallocated entries. Next hands out the slot to overwrite,
 * and At reads entries back from newest to oldest. Many index and marker fields start at -1 rather
 * than 0.
 */
using System.Collections.Generic;
using Buddies.Evolution.Pixels;

namespace Buddies.Evolution.Organism
{
    public sealed class ContestLogEntry
    {
        public long Tick;
        public string ASeed;
        public string BSeed;
        public int Cause;
        public int Outcome;
        public int Winner;
        public int Turns;
    }

    public sealed class ContestLog
    {
        public const int N = 16;

        /// <summary>
        /// The constructor fills every slot, so no slot starts null, and Next reuses these objects
        /// instead of creating new ones.
        /// </summary>
        public readonly ContestLogEntry[] Ring = new ContestLogEntry[N];

        /// <summary>
        /// Counts every entry ever taken through Next and is not capped at N, so the next slot to
        /// write is Written % N.
        /// </summary>
        public long Written;

        /// <summary>
        /// Equals Written until the ring has filled, then stays at N.
        /// </summary>
        public int Count
        {
            get
            {
                if (Written >= N) return N;
                return (int)Written;
            }
        }

        public ContestLog()
        {
            for (int i = 0; i < N; i++) Ring[i] = new ContestLogEntry();
        }

        /// <summary>
        /// Index 0 is the newest entry, and anything outside 0..Count-1 gives null. For example,
        /// with Written 20, k 0 reads slot 19 % 16 = 3 and k 15 reads slot 4, which is the oldest
        /// entry kept.
        /// </summary>
        public ContestLogEntry At(int k)
        {
            if (k < 0 || k >= Count) return null;
            return Ring[(int)((Written - 1 - k) % N)];
        }

        /// <summary>
        /// The returned entry still holds whatever values it had before, so the caller must set
        /// every field it needs. For example, at Written 16 this returns slot 0, which drops the
        /// oldest entry, and Written becomes 17.
        /// </summary>
        internal ContestLogEntry Next()
        {
            ContestLogEntry e = Ring[(int)(Written % N)];
            Written++;
            return e;
        }
    }

    public sealed class ContestTotals
    {
        public long Started;
        public long Battles;
        public long Wounds;
        public long Kos;
        public readonly long[] ByCause = new long[4];
        public readonly long[] ByOutcome = new long[7];
    }

    public sealed class RivalRecord
    {
        public string Seed;
        public int Contests;
        public int Wins;
        public int Losses;
        public int Yields;
        public int Fear;
        public int Cause;
        public long LastTick;
    }

    public sealed class ContestReport
    {
        public bool Valid;
        public int Status;
        public int Contests;
        public int Wins;
        public int Losses;
        public int Yields;
        public int Withdrew;
        public int Kos;
        public int Draws;
        public int DefeatsInRow;
        public bool Passive;
        public int Drive;
        public int Cue = -1;
        public string CueRival;
        public string AfraidOf;
        public bool InContest;
        public string Opponent;
        public int Hp;
        public int MaxHp;
        public int OppHp;
        public int OppMaxHp;
        public int Turn;
        public int Phase = -1;
        public int Cause = -1;
        public readonly int[] Uses = new int[5];
        public readonly int[] Watched = new int[5];
        public readonly List<RivalRecord> Rivals = new List<RivalRecord>();
    }

    public sealed class ContestBout
    {
        public Entity EA;
        public Entity EB;
        public BattleState Battle;
        public string A;
        public string B;
        public int Ia = -1;
        public int Ib = -1;
        public int Cause;
        public int Phase;
        public int MaxTussles = 1;
        public long R0;
        public long Rp;
        public long T0;
        public int Tussles;
        public int Turn;
        public long NextTurn;
        public int Winner = -1;
        public int Withdrawer = -1;
        public int Concede = -1;
        public int Outcome;
        public readonly double[] Spent = new double[2];
        public readonly bool[] Capped = new bool[2];
        public double La;
        public double Lb;
    }

    public sealed class ContestLife
    {
        public int Status = 1000;
        public int Contests;
        public int Wins;
        public int Losses;
        public int Yields;
        public int Withdrew;
        public int Kos;
        public int Draws;
        public int DefeatsInRow;

        public readonly List<RivalRecord> Rivals = new List<RivalRecord>();
        public string ChallengeTo;
        public long Cool = -1L;
        public long ChallengeRound = -1L;
        public int ChallengeCause = -1;
        public int Cue = -1;
        public int RivalIdx = -1;
        public int FearIdx = -1;
        public int RivalSig;
        public int RetreatRun;
        public int Crowd;
        public string RivalSeed;
        public double RivalD;

        public readonly FormWarUses Uses = new FormWarUses();

        /// <summary>
        /// Null until something assigns it.
        /// </summary>
        public ContestReport Report;
    }
}

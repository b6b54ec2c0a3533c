namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The phases of a contest, as the <c>contest</c> lines name them.
    /// </summary>
    public static class ContestPhase
    {
        /// <summary>The stake is displayed.</summary>
        public const int DISPLAY = 0;
        /// <summary>Each side sizes the other up.</summary>
        public const int SIZING = 1;
        /// <summary>A tussle.</summary>
        public const int TUSSLE = 2;
        /// <summary>A battle.</summary>
        public const int BATTLE = 3;
        /// <summary>The aftermath.</summary>
        public const int AFTERMATH = 4;
        public static readonly string[] NAMES = { "display", "sizing up", "tussle", "battle", "aftermath" };
    }

    /// <summary>Why a contest was fought.</summary>
    public static class ContestCause
    {
        public const int MATE = 0, SPACE = 1, HOME = 2, FOOD = 3, N = 4;
        public static readonly string[] NAMES = { "mate", "space", "home", "food" };
    }

    /// <summary>How a contest ended.</summary>
    public static class ContestOutcome
    {
        public const int NONE = 0;
        public const int WITHDREW = 1;
        public const int RETREAT = 2;
        public const int YIELD = 3;
        public const int KO = 4;
        public const int DRAW = 5;
        public const int BROKEN = 6;
        public const int N = 7;
        public static readonly string[] NAMES = { "", "withdrew", "retreated", "yielded", "knocked out", "draw", "broken off" };
    }

    /// <summary>One contest event: its kind, the two sides by roster index and by seed, the
    /// cause and phase, when it happened, and for a move the turn, actor, damage and the
    /// sides' hit points, and the outcome and winner.</summary>
    public sealed class ContestEvent
    {
        /// <summary>The record's kind.</summary>
        public int Kind;
        /// <summary>Roster indices of the two sides (valid only as long as the roster stands
        /// under the same indices).</summary>
        public int A = -1, B = -1;
        /// <summary>The two sides' seeds — the names that survive a roster rebuild.</summary>
        public string ASeed, BSeed;
        public int Cause, Phase;
        public long Round = -1, Tick = -1;
        public int Turn, Actor = -1, Slot = -1;
        /// <c>null</c> on a record that is no move.
        public string Move;
        /// <summary>
        /// Winner stays -1 when there is none.
        /// </summary>
        public int Damage, HpA, HpB, MaxHpA, MaxHpB, Outcome, Winner = -1;
    }

    /// <summary>The contest feed: a bounded ring of the last 32 records, reused in place.</summary>
    public sealed class ContestFeed
    {
        public const int N = 32;
        /// <summary>
        /// Count grows up to N and then stays there.
        /// </summary>
        public int Count => Written >= N ? N : (int)Written;

        /// <summary>How many records have ever been written (monotone).</summary>
        public long Written;
        public readonly ContestEvent[] Ring = new ContestEvent[N];

        public ContestFeed() { for (int i = 0; i < N; i++) Ring[i] = new ContestEvent(); }

        /// <summary><c>At(0)</c> is the newest record.</summary>
        public ContestEvent At(int k) => k < 0 || k >= Count ? null : Ring[(int)((Written - 1 - k) % N)];

        internal ContestEvent Next()
        {
            // The oldest slot is overwritten and reset to defaults, so any reference kept from an
            // earlier At now sees the new record.
            var r = Ring[(int)(Written % N)];
            Written++;
            r.Round = -1; r.Tick = -1; r.Kind = 0;
            r.A = r.B = -1;
            r.ASeed = r.BSeed = null;
            r.Cause = r.Phase = 0;
            r.Turn = 0; r.Actor = -1; r.Slot = -1; r.Move = null;
            r.Damage = 0; r.HpA = r.HpB = r.MaxHpA = r.MaxHpB = 0;
            r.Outcome = 0; r.Winner = -1;
            return r;
        }
    }
}

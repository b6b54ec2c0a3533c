namespace Buddies.Data.Circuit
{
    /// <summary>The day's signal claim as DailySignal.Next works it out: whether it pays, the streak
    /// it lands on, and the reward broken into its parts. The default value is "already claimed".</summary>
    public struct DailyResult
    {
        public bool Paid;
        public int Streak;
        public bool Spliced;          // a missed day forgiven (once a month)
        public bool IsMilestone;      // every 7th day
        public int Reward;            // the whole payout
        public int Base, StreakBonus, Milestone, TokenBonus, BadgeBonus;
        public string FreePiece;      // a wardrobe piece granted with the claim, or null
    }
}

namespace Buddies.Data.Circuit
{
    /// <summary>The feat keys the circuit's facts read from the archive's feat ledger: the flags a
    /// battle (or a recovery) reports once, and the tallies the commendations count.</summary>
    public static class Feats
    {
        public static readonly string[] FlagKeys =
        {
            "oneHitWonder", "oneHitWorry", "flawless", "sweptAside", "comeback", "lastStand",
            "underdog", "swift", "allInLoss", "sawDraw", "nightOwl", "earlyBird",
        };

        public static readonly string[] NumKeys =
        {
            "bigPot", "biggestDeck", "lessons", "liftedCalm", "raisedTogether", "builtStructures",
            "residentsEver", "wordsSpoken", "cleanBuild", "elders", "reborn", "handFed",
            "valesFounded", "sunbeam", "inducted",
        };
    }
}

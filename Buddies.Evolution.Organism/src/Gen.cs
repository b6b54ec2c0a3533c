namespace Buddies.Evolution.Organism
{
    /// <summary>The generated world's shipped things.</summary>
    public static class Gen
    {
        /// <summary>The object kinds of the shipped things that stand for a footprint disc.</summary>
        public enum Kind
        {
            Dispenser = 7,
            Plush = 11,
            Easel = 12,
            Cairn = 16,
        }
    }
}

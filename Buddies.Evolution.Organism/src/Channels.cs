namespace Buddies.Evolution.Organism
{
    /// <summary>The need channels a mind's control search serves.</summary>
    public static class Channels
    {
        public enum Basic { Food = 0, Water = 1 }
    }
}

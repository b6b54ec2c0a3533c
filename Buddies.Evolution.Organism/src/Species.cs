namespace Buddies.Evolution.Organism
{
    /// <summary>The nine critter species of the wilds, by species number (the same order as the
    /// animal kinds MOTH through SKIMMER, <see cref="WildKinds.OfSpecies"/>).</summary>
    public static class Species
    {
        public static readonly string[] NAMES =
            { "moth", "prism-fly", "beetle", "hopper", "firefly", "snail", "worm", "bird", "skimmer" };

        /// <summary>The fliers: the two flutterers, the firefly and the bird.</summary>
        public static bool Flies(int s) { return s == 0 || s == 1 || s == 4 || s == 7; }
    }
}

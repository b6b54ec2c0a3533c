namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The standing between a critter slot (species S, index I) and a resident (Seed): 0..255,
    /// and whether the critter has become its companion.
    /// </summary>
    public sealed class CritterBond
    {
        public int S, I;
        public string Seed;
        public int Value;
        public bool Companion;
    }
}

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// A critter slot resting on a resident (Seed) until a round, with the spot the resident
    /// stood on when it landed.
    /// </summary>
    public sealed class CritterPerch
    {
        public int S, I;
        public string Seed;
        public long Until;
        public double PX, PY;
    }
}

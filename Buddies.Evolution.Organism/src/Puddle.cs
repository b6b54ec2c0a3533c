namespace Buddies.Evolution.Organism
{
    /// <summary>A rain puddle: where it lies and how much water it holds (0..255).</summary>
    public sealed class Puddle
    {
        public double X, Y;
        public int Water;
    }
}

namespace Buddies.Evolution.Organism
{
    /// <summary>The whole-map passability field: one cell per cell of the world's grid.</summary>
    public static class Passability
    {
        public const int COARSE_N = World2D.GN;
    }
}

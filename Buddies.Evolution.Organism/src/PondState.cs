namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The pond: centre and radii in world fractions, and the water level 120..1000.
    /// </summary>
    public sealed class PondState
    {
        public double X, Y, Rx, Ry;
        public int Level;
    }
}

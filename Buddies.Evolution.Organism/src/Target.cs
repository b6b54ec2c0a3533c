namespace Buddies.Evolution.Organism
{
    /// <summary>A world object picked out to act on: its slot, its kind, how far it is and on
    /// which side (+1 right, -1 left, 0 unknown); in a 2-D world also the unit direction to it.</summary>
    public sealed class Target
    {
        public int Idx;
        public int Kind;
        public double Dist;
        public int Dir;
        public double Dx, Dy;
    }
}

using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>One development effector gene and whether it is ready to fire.</summary>
    public sealed class DevGene
    {
        public int Hid;
        public string Action, Src, Dst;
        public int Tf;
        public double Level;
        public int Threshold, Fired, Budget;
        public bool Expressing, Ready;
    }
}

using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>One enzyme group's rate multiplier.</summary>
    public sealed class EnzRow
    {
        public int N;
        public string Name;
        public double M;
    }
}

using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>One chemical place (a lobe's compartment) of the brain's space.</summary>
    public sealed class Place
    {
        public string Id;
        public double V, Act;
        public int Deg;
        public bool Spawned;
    }
}

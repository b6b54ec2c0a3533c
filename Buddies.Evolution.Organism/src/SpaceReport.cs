/*
 * Plain report holder with public fields only; the lists and the peak stay at their defaults until
 * assigned.
 */
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>Module 30: chemical space (diffusion between lobes).</summary>
    public sealed class SpaceReport
    {
        public List<Place> Places;
        public BiochemStep.Peak Peak;
        public double Spread;
        public int Edges, Chems;
        public List<string> Isolated;
        public int Built;
        public bool HasSpace;
    }
}

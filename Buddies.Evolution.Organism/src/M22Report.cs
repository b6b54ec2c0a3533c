/*
 * Plain counters, a stress level and a flag in public fields, with no behaviour of its own.
 */
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>Module 22: neurons grown during life.</summary>
    public sealed class M22Report
    {
        public int GrownNeurons, AliveGrown, GrownDends, Births, Deaths;
        public double NeuroStress;
        public bool Growing;
    }
}

using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>Module 21: loose synapses and their recycling.</summary>
    public sealed class M21Report
    {
        public int LooseDends;
        public double LooseFrac;
        public int Migrations;
        public bool Recycling;
    }
}

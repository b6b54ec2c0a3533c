using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>Module 31a: the animal's own body: reserves, infection and defence.</summary>
    public sealed class HealthReport
    {
        public bool Open;
        public double Reserve, Capacity, Mobilising;
        public bool Fed;
        public double Load;
        public int Worst;
        public double WorstV;
        public List<Titre> Titre;
        public int Known;
        public double Stress, Toxin;
        public int Immunised;
    }
}

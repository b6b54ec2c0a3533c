using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>Module 36: decision tempo and the reaction rates.</summary>
    public sealed class RateReport
    {
        public bool Open;
        public List<EnzRow> Enz;
        public double Organ;
        public bool Awake;
        public double Global, Min, Max;
    }
}

using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>Module 19: the whole-brain learning rule's state.</summary>
    public sealed class M19Report
    {
        public int LearningDends;
        public double LearningFrac, EligMean, WSlowGap, Modulator, ChangePos, Ach, Ne, Sero;
    }
}

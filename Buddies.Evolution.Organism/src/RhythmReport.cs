/*
 * Plain report holder: public fields only, no behaviour; every value, including the tick counts,
 * is set by whoever builds the report.
 */
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>Module 28: the day rhythm.</summary>
    public sealed class RhythmReport
    {
        public double Wake, Rest, Light, Dawn, Ratchet;
        public bool Asleep;
        public double Phase;
        public int Days, Period;
        public long LastWake, SinceWake;
        public bool Lit;
        public double LightLevel;
        public bool EverLit, EverSlept, Steering;
        public int Diffs, Ratchets;
    }
}

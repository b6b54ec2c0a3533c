/*
 * Plain data holder with public fields and no logic; whatever fills it sets every value, and the
 * arrays stay null until assigned.
 */
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>Where the animal has settled on the strip.</summary>
    public sealed class HomeReport
    {
        public int N, Home;
        public double X;
        public int Zone;
        public double[] Ca;
        public double Scent;
        public int Grad;
        public bool At;
        public double Comfort;
        public int Arrivals, SettledAt;
        public double[] Dwell;
    }
}

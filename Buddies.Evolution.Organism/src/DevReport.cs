using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>Module 27: development (the transcription factors, the effectors and the grown lobes).</summary>
    public sealed class DevReport
    {
        public double[] Tf;
        public List<DevGene> Genes;
        public List<DevLobeView> Lobes;
        public List<DevLogEntry> Log;
        public int Built;
        public double[] Mod;
        public int Expressed, Silenced, Effectors, GrownTract, NextTick;
    }
}

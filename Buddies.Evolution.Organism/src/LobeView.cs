using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>One lobe as the brain inspector shows it: its shape, its cells' activity and how busy it is.</summary>
    public sealed class LobeView
    {
        public string Id;
        public int W, H, Size, Active;
        public double Max;
        public bool Wta, Input, Spawned;
        public double[] Cells;
    }
}

using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>A lobe grown during life.</summary>
    public sealed class DevLobeView
    {
        public string Id;
        public int Hid, Cells, Alive;
    }
}

/*
 * Holds three lists of integer arrays that callers fill and read directly.
 */
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    public sealed class MindBehaviour
    {
        /// <summary>
        /// Readonly only fixes each list reference; the contents remain changeable.
        /// </summary>
        public readonly List<int[]> Reflex = new List<int[]>();
        public readonly List<int[]> Instincts = new List<int[]>();
        public readonly List<int[]> Detectors = new List<int[]>();
    }
}

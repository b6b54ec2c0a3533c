/*
 * Groups three separate lists of integer arrays on one sealed object, each created empty when the
 * object is built.
 */
using System.Collections.Generic;
using Buddies.Core.Interfaces;
using Buddies.Core.Utility;
using Buddies.Core.World;

namespace Buddies.Core.Organism
{
    public sealed class MindBehaviour
    {
        /// <summary>
        /// Readonly fixes each list reference, but callers can still add, remove or change the
        /// arrays inside.
        /// </summary>
        public readonly List<int[]> Reflex = new List<int[]>();
        public readonly List<int[]> Instincts = new List<int[]>();
        public readonly List<int[]> Detectors = new List<int[]>();
    }
}

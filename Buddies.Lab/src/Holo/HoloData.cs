using System.Collections.Generic;
using Buddies.Habitat.Kit;

namespace Buddies.Lab.Holo
{
    /// <summary>
    /// Snapping settings for the holo: grid size and angle step.
    /// </summary>
    public sealed class HoloSnap
    {
        /// <summary>
        /// Snapping applies only while this is true; Grid and Angle keep their values when it is
        /// off.
        /// </summary>
        public bool On;
        public double Grid = 1.0;
        public double Angle = 15.0;
    }

    /// <summary>
    /// One saved arrangement: a name and the items placed in it.
    /// </summary>
    public sealed class HoloPrefab
    {
        public string Name = "";
        /// <summary>
        /// Readonly fixes the list instance, but its contents can still change.
        /// </summary>
        public readonly List<Placed> Items = new List<Placed>();
    }
}

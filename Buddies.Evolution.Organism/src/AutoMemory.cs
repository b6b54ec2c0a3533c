namespace Buddies.Evolution.Organism
{
    /// <summary>One autobiographical event — what happened, the felt state around it, and
    /// how close the fitness component was to firing.</summary>
    public sealed class AutoMemory
    {
        public long T;                                  // environment time the event closed
        public int Cell;                                // world grid cell of the organism's position
        public int Landmark;                            // nearest landmark index, or -1
        public int Act;
        /// <summary>
        /// Starts at -1 so that an event whose kind was never assigned stays distinct from kind 0.
        /// </summary>
        public int Kind = -1;
        public float Valence, Arousal, Relief, Importance, Surprise;
        public string Comp1, Comp2;                     // components closest to firing for that act
        public double D0;                               // distance to fire Comp1 at the event
        public bool Closed;
    }
}

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The bookkeeping of one wild object lying in the world: which object, when it was made,
    /// its rot countdown (-1 never rots), how long it has lain still, and an offer to the hand.
    /// </summary>
    public sealed class WildThing
    {
        public int ObjId;
        public int Kind;
        public long Tick;
        public int Rot;
        public int Still;
        public double X, Y;
        public bool Offered;
        /// <summary>The genome seed of the buddy offering it; null when not offered.</summary>
        public string Giver;
        public long OfferRound = -1;

        // The wild web's share: the parent's genome, the father's, the seed inside, N and E.
        public WildGenome Gen;
        public WildGenome Dad;
        public WildGenome Kid;
        public int N, E;
    }
}

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// A buried thing: its object kind, where it lies, who buried it ("" for the world,
    /// "curator" for the hand), when, and whether it is a larder or a planting.
    /// </summary>
    public sealed class CacheSpot
    {
        public int Id;
        public int Kind;
        public double X, Y;
        public string By = "";
        public long Tick;
        public bool Larder;
        public bool Planted;

        // The wild web's share: the seed genome and the N and E it holds.
        public WildGenome Gen;
        public int N, E;
    }
}

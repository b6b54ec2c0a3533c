namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// How a buddy stores food, Nature.Cache: 0 scatters it about and remembers where, 1 keeps a
    /// larder beside home.
    /// </summary>
    public static class CacheStyle
    {
        public static readonly string[] KEYS = { "scatter-hoarder", "larder-hoarder" };
    }
}

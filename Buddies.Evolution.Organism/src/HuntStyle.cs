namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// How a buddy goes after a critter, Nature.Hunt: 0 chases, 1 watches, 2 stalks, 3 picks any
    /// of them each time.
    /// </summary>
    public static class HuntStyle
    {
        public static readonly string[] KEYS = { "chaser", "watcher", "stalker", "bit of everything" };
    }
}

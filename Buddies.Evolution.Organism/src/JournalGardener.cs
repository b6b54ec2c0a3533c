namespace Buddies.Evolution.Organism
{
    /// <summary>A resident who planted in the wilds, and how many plants it has standing.</summary>
    public sealed class JournalGardener
    {
        public string Seed;
        public int Plants;
    }
}

using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>One learned situation category of the world model: how often it was met, its word, its best action and that action's value.</summary>
    public sealed class Category
    {
        public int N;
        public string Word, Act;
        public double Val;
    }
}

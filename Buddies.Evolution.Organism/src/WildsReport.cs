using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>One animal's life in the wilds: its nature and what it has done there.</summary>
    public sealed class WildsReport
    {
        public int Group, Hunt, Cache, FavFam, FavSpecies, Loves, Dislikes;
        public string Personality;
        public int Garden, KnownSpecies, KnownFlora, CompanionS, Firsts;
        public int Buried, Dug, Forgot, Faked, Raided, Shared, SproutsSeen, Planted,
            Chases, Pounces, Studies, Catches, Splashes, Sheltered, Huddles, Shakes, Finds, Gifts;
        public readonly List<Keepsake> Keepsakes = new List<Keepsake>();
    }
}

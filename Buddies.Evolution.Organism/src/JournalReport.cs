using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>The wilds' journal: who has been seen, the plants by family and stage, the
    /// weather now, next and lately, the pond and the gardeners.</summary>
    public sealed class JournalReport
    {
        public int SeenMask;
        public int SpellsSeen, Theme;
        public bool Night;
        public readonly long[] SeenAt = new long[9];
        public readonly int[] Pop = new int[9];
        /// <summary>Plants by family (4) and stage (6).</summary>
        public readonly int[,] ByStage = new int[4, 6];
        public WeatherNow Now;
        public int NextKind;
        public readonly int[] LastKinds = new int[12];
        public int LastN;
        public bool HasPond;
        public float PondLevel01;
        public int Puddles;
        public readonly List<JournalGardener> Gardeners = new List<JournalGardener>();
        public int Companions;
        public int Sprouts, Fruits, Burials, Finds, Keepsakes, HandPlanted, Withered, Rotted, Drops;
    }
}

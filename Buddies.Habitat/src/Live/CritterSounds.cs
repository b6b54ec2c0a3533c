using UnityEngine;

namespace Buddies.Habitat.Live
{
    /// The wilds' sounds: each happening is counted when fired and its level kept in [0, 1]; a
    /// placed happening plays through the ambience at its spot. Ids follow the ambience's wilds
    /// table: 0 wet, 1 wind, 2 splash, 3 birds, 4 fireflies, 5 dig.
    public static class CritterSounds
    {
        public const int WET = 0, WIND = 1, SPLASH = 2, BIRDS = 3, FIREFLIES = 4, DIG = 5, COUNT = 6;
        public static readonly string[] NAMES =
            { "wilds.wet", "wilds.wind", "wilds.splash", "wilds.birds", "wilds.fireflies", "wilds.dig" };
        public static readonly int[] Fired = new int[COUNT];
        public static readonly float[] Level = new float[COUNT];

        /// <summary>A happening at <paramref name="where"/>: counted, its level clamped to 0..1
        /// and played there. Unknown ids are ignored.</summary>
        public static void Hook(int id, Vector3 where, float level)
        {
            if (id < 0 || id >= COUNT) return;
            Fired[id]++;
            Level[id] = level < 0 ? 0 : level > 1 ? 1 : level;
            ValeAmbience.Wilds(id, where, Level[id]);
        }

        /// <summary>A standing level (the weather's wet and wind, the birds' share of their cap):
        /// the level only, never counted as fired.</summary>
        public static void Ambient(int id, float level)
        {
            if (id < 0 || id >= COUNT) return;
            Level[id] = level < 0 ? 0 : level > 1 ? 1 : level;
        }
    }
}

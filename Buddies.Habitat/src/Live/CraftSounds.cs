
/*
 * Keeps a fire count and a last level for each sound id in fixed arrays. Hook counts a fire,
 * clamps the level to 0 to 1, and passes it to ValeAmbience; Ambient only stores the level.
 */
namespace Buddies.Habitat.Live {
    public static class CraftSounds {
        public const int CHIME = 0, SPLASH = 1, SLIDE = 2, SWING = 3, KITE = 4, MAKE = 5, COUNT = 6;
        public static readonly string[] NAMES =
            { "craft.chime", "craft.splash", "craft.slide", "craft.swing", "craft.kite", "craft.make" };
        public static readonly int[] Fired = new int[COUNT];
        public static readonly float[] Level = new float[COUNT];

        public static void Hook(int id, double ux, double uy, float level) {
            // Ids outside 0 to COUNT-1 are ignored.
            if (id < 0 || id >= COUNT) return;
            Fired[id]++;
            Level[id] = level < 0 ? 0 : level > 1 ? 1 : level;
            ValeAmbience.Craft(id, Level[id]);
        }
        public static void Ambient(int id, float level) {
            if (id < 0 || id >= COUNT) return;
            Level[id] = level < 0 ? 0 : level > 1 ? 1 : level;
        }
    }
}

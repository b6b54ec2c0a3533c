using System;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;

namespace Buddies.Evolution.View.Live
{
    /// <summary>
    /// How a world object (a Norvanor.KIND_INFO kind) looks lying in the vale: its kit piece,
    /// the hue of its pod and halo when the kit has none, and how it lies. Food and other
    /// ingestibles (and the plush) lie on a ground glint, the building stuff and the treasures
    /// rest leaning on their own pose, the rest float and spin over a round halo.
    /// </summary>
    public static class ObjectLook
    {
        static readonly int[] HUE =
        {
            32, 200, 48, 280, 110, 135, 70, 190, 320, 260,
            345, 300, 28, 26, 105, 215, 40, 18, 185, 170,
        };

        /// <summary>The kind's kit piece, its variant picked by the id; null when the kits lack it.</summary>
        public static KitMeshData MeshFor(ValeKits K, int kind, int id)
        {
            if (K == null) return null;
            int v = (int)(((uint)unchecked(id * -1640531535) >> 9) % 3u);
            int rel = kind == 17 ? 0 : kind == 18 ? 1 : kind == 19 ? 2 : -1;
            if (rel >= 0 && K.Nest != null) return K.Nest.Get(RoomDecor.NEST_VAR[rel][v]) ?? K.Nest.Get(RoomDecor.NEST_VAR[rel][0]);
            if (kind == 13 && K.Forage != null) return K.Forage.Get("stick");
            if (kind == 14 && K.Forage != null) return K.Forage.Get(RoomDecor.LEAF_VAR[v]) ?? K.Forage.Get("leaf");
            if (kind == 15 && K.Forage != null) return K.Forage.Get(RoomDecor.PEBBLE_VAR[v]) ?? K.Forage.Get("pebble");
            if (kind == 11 && K.Nest != null) return K.Nest.Get("plush");
            if (K.Item != null && kind >= 0 && kind < Norvanor.KIND_INFO.Length) return K.Item.Get(Norvanor.KIND_INFO[kind].Name);
            return null;
        }

        public static int Hue(int kind) { return kind >= 0 && kind < HUE.Length ? HUE[kind] : 190; }

        public static bool Edible(int kind) { return kind >= 0 && kind < Norvanor.KIND_INFO.Length && Norvanor.KIND_INFO[kind].Ingestible; }

        public static bool Haloed(int kind) { return Edible(kind) || kind == 11; }

        public static bool Rests(int kind) { return kind == 13 || kind == 14 || kind == 15 || kind == 17 || kind == 18 || kind == 19; }

        /// <summary>A resting prop's own pose from its id: size 0.85..1.15, a turn, a lean and a roll in radians.</summary>
        public static void RestPose(int id, out float rk, out float turn, out float lean, out float roll)
        {
            ulong h = LifeHash.Fin((ulong)(uint)id * 0x9E3779B97F4A7C15UL);
            rk = 0.85f + 0.3f * LifeHash.H01(h, 0);
            turn = (float)(2 * Math.PI) * LifeHash.H01(h, 1);
            lean = 0.5f * (LifeHash.H01(h, 2) - 0.5f);
            roll = 0.4f * (LifeHash.H01(h, 3) - 0.5f);
        }
    }
}

/* The vale KIT: the world's prop pieces as named meshes, read from
   glb files. */

using System;
using System.Collections.Generic;

namespace Buddies.Habitat.Kit {
    /* One drawable piece: positions, normals, colors, triangles and
       its bounds. */
    public sealed class KitMeshData {
        public string Name;
        public float[] Pos;     // x,y,z per vertex
        public float[] Nrm;     // x,y,z per vertex
        public float[] Col;
        public int[] Tri;
        public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

        public int VertexCount { get { return Pos == null ? 0 : Pos.Length / 3; } }
        public int TriCount { get { return Tri == null ? 0 : Tri.Length / 3; } }

        /// <summary>
        /// The furthest bound from the origin on either the x or the z axis, a square reach rather
        /// than a true radius. Bounds of -2..1 on x and -3..0.5 on z give 3.
        /// </summary>
        public float RadiusXZ {
            get {
                float a = Math.Max(Math.Abs(MinX), Math.Abs(MaxX));
                float b = Math.Max(Math.Abs(MinZ), Math.Abs(MaxZ));
                return Math.Max(a, b);
            }
        }
        public float TopY { get { return MaxY; } }
    }

    public sealed class KitSet {
        public string Name = "";
        public string Md5 = "";
        public string Warning = "";
        /* the kit's named pieces */
        public readonly Dictionary<string, KitMeshData> Pieces =
            new Dictionary<string, KitMeshData>();

        /// <summary>
        /// A kit with any warning is not Ok, even when it still holds pieces.
        /// </summary>
        public bool Ok { get { return Warning.Length == 0 && Pieces.Count > 0; } }
        public KitMeshData Get(string name) {
            KitMeshData d;
            return name != null && Pieces.TryGetValue(name, out d) ? d : null;
        }
    }

    /* Every vale kit, each read alone. */
    public sealed class ValeKits {
        public KitSet Vale;
        public KitSet Extra;
        public KitSet Item;
        public KitSet Forage;
        public KitSet Nest;
        public KitSet Frontier;

        /* A scenery piece: the vale kit first, else the extra kit. */
        public KitMeshData Scenery(string name) {
            // The vale kit wins when both kits hold the same name.
            KitMeshData d = Vale != null ? Vale.Get(name) : null;
            return d != null ? d : (Extra != null ? Extra.Get(name) : null);
        }
        /* The frontier kit's named piece; null without that kit. */
        public KitMeshData FrontierPiece(string name) {
            if (Frontier == null) {
                return null;
            }
            return Frontier.Get(name);
        }
    }
}

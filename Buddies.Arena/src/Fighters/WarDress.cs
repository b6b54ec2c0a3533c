using System;
using System.Collections;
using System.Collections.Generic;
using Buddies.Body.Kit;
using UnityEngine;

namespace Buddies.Body
{
    /// <summary>
    /// The war dress pieces: one mesh per recipe name (WarDressRecipe, "met_chest_a") from
    /// Resources/WarDress, loaded on first ask and kept; the shader they are drawn with.
    /// </summary>
    public sealed class WarDressKit
    {
        public const string Folder = "WarDress/";
        readonly Dictionary<string, Mesh> _mesh = new Dictionary<string, Mesh>();
        public Shader Shader { get; private set; }

        /// <summary>The kit, built over a frame so a screen's opening does not stall on it.</summary>
        public static IEnumerator Load(Action<WarDressKit> done)
        {
            var k = new WarDressKit { Shader = BuddyLook.Shader("Toon") };
            yield return null;
            done(k);
        }

        /// <summary>The piece's mesh, or null when the kit has none of that name.</summary>
        public Mesh MeshOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Mesh m;
            if (!_mesh.TryGetValue(name, out m))
            {
                m = Resources.Load<Mesh>(Folder + name);
                _mesh[name] = m;
            }
            return m;
        }
    }

    /// <summary>
    /// A buddy's war dress: the seed's suit (WarDressRecipe) up to the tier its arena level has
    /// earned, each piece hung on its anchor part of the figure and painted from the seed's dress
    /// palette. A later call replaces the earlier dress.
    /// </summary>
    public static class WarDress
    {
        const string Root = "war-dress";

        /// <summary>Dresses the figure; answers how many pieces went on.</summary>
        public static int Attach(BuddyFigure fig, WarDressKit kit, string seed, string formFactor, string materiality, int level)
        {
            if (fig == null || fig.Space == null) return 0;
            Transform old = Find(fig.Space, Root);
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);
            if (kit == null || string.IsNullOrEmpty(seed)) return 0;
            var host = new GameObject(Root).transform;
            host.SetParent(fig.Space, false);
            var mats = new Dictionary<string, Material>();
            DressPalette pal = WarDressRecipe.Palette(seed, materiality);
            int n = 0;
            foreach (DressPiece p in WarDressRecipe.Build(seed, formFactor, materiality))
            {
                if (p.Tier > level) continue;
                if (p.Unless != null && Find(fig.Space, p.Unless) != null) continue;
                Transform at = Find(fig.Space, p.Anchor);
                Mesh m = kit.MeshOf(p.Mesh ?? p.Piece);
                if (at == null || m == null) continue;
                var go = new GameObject("dress-" + p.Piece);
                go.transform.SetParent(at, false);
                go.transform.localPosition = new Vector3(p.Px, p.Py, p.Pz);
                go.transform.localRotation = Quaternion.Euler(p.Rx, p.Ry, p.Rz);
                go.transform.localScale = new Vector3(p.Sx, p.Sy, p.Sz);
                go.AddComponent<MeshFilter>().sharedMesh = m;
                go.AddComponent<MeshRenderer>().sharedMaterial = MatOf(mats, kit, pal, p.Slot);
                n++;
            }
            return n;
        }

        /// <summary>One material per paint slot: body, shade, panel, accent and the two glows.</summary>
        static Material MatOf(Dictionary<string, Material> mats, WarDressKit kit, DressPalette pal, string slot)
        {
            string s = slot ?? "body";
            Material m;
            if (mats.TryGetValue(s, out m)) return m;
            DressRgb c = pal.Of(s);
            m = new Material(kit.Shader) { name = "war-dress-" + s };
            m.SetVector("_Color", new Vector4(c.R, c.G, c.B, 1f));
            if (s == "glow" || s == "glow2") m.SetVector("_Emissive", new Vector4(c.R, c.G, c.B, 1f));
            mats[s] = m;
            return m;
        }

        static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = Find(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }
    }
}

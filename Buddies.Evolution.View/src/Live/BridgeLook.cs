using System;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View.Stage;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using UnityEngine;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// A crafted bridge's look: its planks laid end to end along the deck (Craft.BridgeEnds) over
    /// the ford, lifted clear of the water and arched, sized, spaced and tinted by the bridge's
    /// form (Craft.BridgeFormOf). The planks are the bridge's parts in build order: the built
    /// ones bake solid (the glowing forms with a light strip on top), the rest as the holo
    /// blueprint with its edges.
    /// </summary>
    public static class BridgeLook
    {
        public const int PARTS = 20;
        const double LIFT = 0.35;

        // per form, pier .. data: the arch's rise, a plank's thickness and width, the open share
        // of each plank's pitch, its colour, and whether it glows
        static readonly double[] RISE = { 0.15, 1.1, 0.45, 0.6, 0.0, 0.8, 0.9, 0.1, 0.5 };
        static readonly double[] THICK = { 0.14, 0.1, 0.08, 0.22, 0.1, 0.12, 0.16, 0.3, 0.05 };
        static readonly double[] WIDTH = { 1.3, 1.1, 1.2, 1.0, 1.6, 1.1, 1.2, 1.4, 1.0 };
        static readonly double[] GAP = { 0.12, 0.08, 0.02, 0.1, 0.45, 0.15, 0.2, 0.06, 0.3 };
        static readonly string[] TINT = { "#a8794f", "#cfe6ff", "#c9a86a", "#6f5138", "#5fae6a", "#9fe3ff", "#ff8a7a", "#4a4a52", "#60ffd0" };
        static readonly bool[] GLOWS = { false, true, false, false, false, true, false, false, true };

        static readonly StructurePart[] _parts = MakeParts();
        static readonly KitMeshData _plank = Box();
        static readonly Vector3[] _outline = new Vector3[5];

        /// <summary>The bridge's parts for StructureParts: PARTS planks along a unit span.</summary>
        public static StructurePart[] Placeholder() { return _parts; }

        /// <summary>What the look depends on besides pieces and stage: the form and the deck's direction.</summary>
        public static int ViewSig(ValeShared v, Structure st)
        {
            if (v == null || st == null) return 0;
            return (Craft.BridgeFormOf(v, st) + 1) * 16 + (st.Rot & 15);
        }

        public static void Bake(ValeShared v, Structure st, ValeWorld W, ValeMath.Terrain terrain, int solid,
            ValeMeshBuilder bSolid, ValeMeshBuilder bTwin, ValeMeshBuilder bHolo, ValeMeshBuilder bEdge, ValeMeshBuilder bWire,
            WireLanes lanes, bool pulse, Vector3[] centres, ref Bounds box, ref bool boxed)
        {
            int form = Math.Max(0, Math.Min(BridgeForm.COUNT - 1, Craft.BridgeFormOf(v, st)));
            Craft.BridgeEnds(v, st, out double ax, out double ay, out double bx, out double by);
            double wax = (ax - 0.5) * W.Span, waz = W.Cz + (ay - 0.5) * W.Span;
            double wbx = (bx - 0.5) * W.Span, wbz = W.Cz + (by - 0.5) * W.Span;
            double ha = terrain != null ? terrain.Y(wax, waz) : 0.0, hb = terrain != null ? terrain.Y(wbx, wbz) : 0.0;
            double dx = wbx - wax, dz = wbz - waz, len = Math.Sqrt(dx * dx + dz * dz);
            if (len < 1e-6) return;
            // The frame's local x runs from end a to end b.
            KitBake.Frame f = KitBake.Frame.At((wax + wbx) * 0.5, (waz + wbz) * 0.5, 0, Math.Atan2(-dz / len, dx / len), null);
            Vector4 tc = ThreeCol.Hex(TINT[form]);
            Color tint = new Color(tc.x, tc.y, tc.z, 1f);
            float code = HomeLook.Code(0, 0, 0);
            int n = _parts.Length;
            double pitch = len / n;
            for (int i = 0; i < n; i++)
            {
                double t = (i + 0.5) / n, lx = (t - 0.5) * len;
                double y = ha + (hb - ha) * t + LIFT + RISE[form] * Math.Sin(Math.PI * t);
                // Each plank leans with the deck under it.
                double slope = ((hb - ha) + RISE[form] * Math.PI * Math.Cos(Math.PI * t)) / len;
                ThreeXform xf = ThreeXform.Make(lx, 0, 0, 0, 0, Math.Atan(slope), pitch * (1 - GAP[form]), THICK[form], WIDTH[form]);
                if (i < centres.Length) centres[i] = new Vector3((float)(f.X + lx * f.C), (float)y, (float)-(f.Z - lx * f.S));
                if (i < solid)
                {
                    KitBake.Tris(bSolid, _plank, xf, ref f, y, 0, 0, tint, 0f, ref box, ref boxed);
                    if (GLOWS[form])
                    {
                        ThreeXform strip = ThreeXform.Make(lx, 0, 0, 0, 0, Math.Atan(slope), pitch * (1 - GAP[form]) * 0.8, 0.02, WIDTH[form] * 0.3);
                        KitBake.Tris(bTwin, _plank, strip, ref f, y, THICK[form] * 0.5 + 0.01, 2, new Color(0.9f, 0.95f, 1f, 1f), 0f, ref box, ref boxed);
                    }
                }
                else
                {
                    KitBake.Tris(bHolo, _plank, xf, ref f, y, 0, 1, Color.white, (float)t, ref box, ref boxed);
                    if (pulse) Outline(bWire, lanes, xf, ref f, y, code);
                    else KitBake.Edges(bEdge, _plank, xf, ref f, y, 0);
                }
            }
        }

        /// <summary>A blueprint plank's top edge as one wire lane.</summary>
        static void Outline(ValeMeshBuilder b, WireLanes lanes, ThreeXform xf, ref KitBake.Frame f, double y, float code)
        {
            float L = 0f;
            for (int k = 0; k < 5; k++)
            {
                double px = (k == 1 || k == 2) ? 0.5 : -0.5, pz = (k == 2 || k == 3) ? 0.5 : -0.5;
                xf.Point(px, 0.5, pz, out double lx, out double ly, out double lz);
                double wx = f.X + lx * f.C + lz * f.S, wz = f.Z - lx * f.S + lz * f.C;
                _outline[k] = new Vector3((float)wx, (float)(y + ly), (float)-wz);
                if (k > 0) L += (_outline[k] - _outline[k - 1]).magnitude;
            }
            HomeBake.Lane(b, _outline, 5, L, code, Color.white, lanes, null);
        }

        static StructurePart[] MakeParts()
        {
            var p = new StructurePart[PARTS];
            for (int i = 0; i < PARTS; i++)
                p[i] = new StructurePart { Kit = "bridge_plank", CraftBridge = true, X = (i + 0.5f) / PARTS - 0.5f, Sx = 1f / PARTS, Sy = 1f, Sz = 1f };
            return p;
        }

        /// <summary>The unit plank: a box from -0.5 to 0.5, four flat-shaded vertices a face.</summary>
        static KitMeshData Box()
        {
            var pos = new float[72]; var nrm = new float[72]; var tri = new int[36];
            int v = 0, q = 0;
            for (int axis = 0; axis < 3; axis++)
                for (int sgn = -1; sgn <= 1; sgn += 2)
                {
                    int u = (axis + 1) % 3, w = (axis + 2) % 3;
                    for (int c = 0; c < 4; c++)
                    {
                        float cu = (c == 1 || c == 2) ? 0.5f : -0.5f, cw = c >= 2 ? 0.5f : -0.5f;
                        pos[v * 3 + axis] = 0.5f * sgn; pos[v * 3 + u] = cu; pos[v * 3 + w] = cw;
                        nrm[v * 3 + axis] = sgn;
                        v++;
                    }
                    int b0 = v - 4;
                    // The winding follows the face's side so every face points out.
                    if (sgn > 0) { tri[q++] = b0; tri[q++] = b0 + 1; tri[q++] = b0 + 2; tri[q++] = b0; tri[q++] = b0 + 2; tri[q++] = b0 + 3; }
                    else { tri[q++] = b0; tri[q++] = b0 + 2; tri[q++] = b0 + 1; tri[q++] = b0; tri[q++] = b0 + 3; tri[q++] = b0 + 2; }
                }
            return new KitMeshData { Name = "bridge_plank", Pos = pos, Nrm = nrm, Tri = tri,
                MinX = -0.5f, MinY = -0.5f, MinZ = -0.5f, MaxX = 0.5f, MaxY = 0.5f, MaxZ = 0.5f };
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using UnityEngine;
using UnityEngine.Rendering;
using Buddies.Evolution.View.Stage;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// The critters' meshes, one per species, cut once from the wilds kit ("critter_" and the
    /// species name). Shared by every critter view; until it is ready, or once it is refused,
    /// the critters are drawn as points.
    /// </summary>
    public static class CritterKit
    {
        static readonly Mesh[] _mesh = new Mesh[9];

        public static bool Ready { get; private set; }
        public static bool Loading { get; private set; }
        public static string Problem { get; private set; }

        public static void Use(KitSet wilds)
        {
            for (int s = 0; s < _mesh.Length; s++)
            {
                WildsPiece p = WildsPiece.Of(wilds != null ? wilds.Get("critter_" + Species.NAMES[s].Replace('-', '_')) : null);
                _mesh[s] = p == null ? null : new Mesh { name = p.Name, vertices = p.P, normals = p.N, colors32 = p.C, triangles = p.T };
            }
            Ready = true; Loading = false; Problem = null;
        }

        public static void Refuse(string why)
        {
            Ready = false; Loading = false;
            Problem = string.IsNullOrEmpty(why) ? "the wilds kit did not load" : why;
        }

        /// <summary>Reads the vale content itself and takes its wilds kit, or its refusal.</summary>
        public static IEnumerator Load()
        {
            Loading = true;
            ValeAssets got = null;
            yield return ValeAssets.Load(a => got = a);
            if (got != null && got.Wilds != null) Use(got.Wilds);
            else Refuse(got != null ? got.WildsProblem : null);
        }

        /// <summary>The species' mesh, null while the kit is not ready or lacks it.</summary>
        internal static Mesh MeshOf(int s) { return Ready && s >= 0 && s < _mesh.Length ? _mesh[s] : null; }
    }

    /// <summary>
    /// The vale's critter field drawn: every live critter slot (Critters.At) as its species' mesh
    /// or a point, eased toward where the field holds it this round. Fireflies count while the
    /// night is down; a skimmer's every move over the water is kept as a stroke for the pond's
    /// ripples; a hunt's spark flashes its critter.
    /// </summary>
    public sealed class CritterView : IDisposable
    {
        const int STROKES = 16;
        const float STROKE_U = 0.3f;
        /// <summary>Each species' hue, moth to skimmer.</summary>
        static readonly int[] HUE = { 275, 190, 110, 38, 56, 300, 16, 205, 172 };

        sealed class Body
        {
            public GameObject G;
            public MeshFilter F;
            public MeshRenderer R;
            public bool Live, Kit;
            public Vector3 P, LastStroke;
            public float Spark;
        }

        readonly Transform _root;
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        readonly Body[] _b = new Body[Critters.SLOTS];
        readonly Material[] _mat = new Material[9];
        readonly Mesh _point;
        readonly Vector3[] _strokeP = new Vector3[STROKES];
        readonly float[] _strokeT = new float[STROKES];
        int _strokes;
        float _t;

        /// <summary>The fireflies lit this frame.</summary>
        public int Fireflies { get; private set; }
        /// <summary>Every skimmer stroke so far; it only grows.</summary>
        public int StrokeCount { get { return _strokes; } }

        public CritterView(Transform world)
        {
            _root = new GameObject("vale-critters").transform;
            _root.SetParent(world, false);
            for (int s = 0; s < _mat.Length; s++)
            {
                _mat[s] = ValeMats.Make("ValeWildsLit", "critter-" + Species.NAMES[s], (int)RenderQueue.Geometry, ValeBlend.Opaque, true, true, CullMode.Back, _owned);
                Vector4 c = ThreeCol.Hsl(HUE[s] / 360.0, 0.7, 0.6);
                _mat[s].SetVector(ValeIds.Color, c);
            }
            _point = Octahedron(0.09f);
            _owned.Add(_point);
        }

        public void Tick(float dt, float t, ValeShared v, List<ResidentView> views, Camera cam, ValeWorld W, ValeMath.Terrain T,
                         double speed, bool on, bool shed, float nightness)
        {
            _t = t;
            Fireflies = 0;
            bool show = on && v != null && v.Wilds != null && !v.Wilds.Disabled;
            double now = v != null ? v.Round : 0;
            // Faster runs ease harder, so the bodies keep up with the field.
            float ease = 1f - Mathf.Exp(-dt * 6f * Mathf.Max(1f, (float)speed));
            for (int s = 0; s < 9; s++)
                for (int i = 0; i < Critters.Cap(s); i++)
                {
                    int k = Critters.Slot(s, i);
                    Body b = _b[k] ?? (_b[k] = NewBody(s, k));
                    double x, y, z; int state;
                    // A shedding stage draws every other critter.
                    if (!show || (shed && (i & 1) == 1) || !Critters.At(v, s, i, now, out x, out y, out z, out state))
                    {
                        if (b.Live) { b.G.SetActive(false); b.Live = false; }
                        continue;
                    }
                    Vector3 goal = ResidentView.UnitToUnity(W, T, x, y) + Vector3.up * (float)z;
                    if (!b.Live) { b.P = goal; b.LastStroke = goal; b.Live = true; b.G.SetActive(true); }
                    Vector3 was = b.P;
                    b.P = Vector3.Lerp(b.P, goal, ease);
                    Mesh m = CritterKit.MeshOf(s);
                    if ((m != null) != b.Kit) { b.Kit = m != null; b.F.sharedMesh = m ?? _point; }
                    Vector3 d = b.P - was; d.y = 0f;
                    if (d.sqrMagnitude > 1e-6f) b.G.transform.localRotation = Quaternion.LookRotation(d.normalized, Vector3.up);
                    b.Spark = Mathf.Max(0f, b.Spark - dt * 2f);
                    b.G.transform.localPosition = b.P;
                    b.G.transform.localScale = Vector3.one * (1f + 0.8f * b.Spark);
                    if (s == 4 && nightness > 0.3f) Fireflies++;
                    if (s == 8 && (goal - b.LastStroke).sqrMagnitude > STROKE_U * STROKE_U)
                    {
                        b.LastStroke = goal;
                        _strokeP[_strokes % STROKES] = goal;
                        _strokeT[_strokes % STROKES] = t;
                        _strokes++;
                    }
                }
        }

        /// <summary>Where critter i of species s is drawn, if it is.</summary>
        public bool WorldOf(int s, int i, out Vector3 at)
        {
            at = Vector3.zero;
            Body b = s >= 0 && s < 9 && i >= 0 && i < Critters.Cap(s) ? _b[Critters.Slot(s, i)] : null;
            if (b == null || !b.Live) return false;
            at = b.P;
            return true;
        }

        /// <summary>A hunt's spark on one critter.</summary>
        public void SparkAt(int s, int i)
        {
            Body b = s >= 0 && s < 9 && i >= 0 && i < Critters.Cap(s) ? _b[Critters.Slot(s, i)] : null;
            if (b != null) b.Spark = 1f;
        }

        /// <summary>The o-th newest stroke (0 the newest) of the last 16, with its age in seconds.</summary>
        public bool Stroke(int o, out Vector3 at, out float age)
        {
            at = Vector3.zero; age = 0f;
            if (o < 0 || o >= STROKES || o >= _strokes) return false;
            int k = (_strokes - 1 - o) % STROKES;
            at = _strokeP[k];
            age = Mathf.Max(0f, _t - _strokeT[k]);
            return true;
        }

        Body NewBody(int s, int k)
        {
            var b = new Body { G = new GameObject("critter" + k) };
            b.G.transform.SetParent(_root, false);
            b.F = b.G.AddComponent<MeshFilter>();
            b.F.sharedMesh = _point;
            b.R = b.G.AddComponent<MeshRenderer>();
            b.R.sharedMaterial = _mat[s];
            b.R.shadowCastingMode = ShadowCastingMode.Off;
            b.G.SetActive(false);
            return b;
        }

        /// <summary>The point a critter is drawn as without its mesh: a small octahedron.</summary>
        static Mesh Octahedron(float r)
        {
            var v = new[] { new Vector3(r, 0, 0), new Vector3(-r, 0, 0), new Vector3(0, r, 0), new Vector3(0, -r, 0), new Vector3(0, 0, r), new Vector3(0, 0, -r) };
            var t = new[] { 2, 4, 0, 2, 0, 5, 2, 5, 1, 2, 1, 4, 3, 0, 4, 3, 5, 0, 3, 1, 5, 3, 4, 1 };
            var m = new Mesh { name = "critter-point", vertices = v, triangles = t };
            m.RecalculateNormals();
            return m;
        }

        public void Dispose()
        {
            foreach (UnityEngine.Object o in _owned) ThreeToUnity.Kill(o);
            _owned.Clear();
            if (_root != null) ThreeToUnity.Kill(_root.gameObject);
        }
    }
}

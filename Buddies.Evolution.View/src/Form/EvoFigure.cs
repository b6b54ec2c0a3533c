using System;
using System.Collections.Generic;
using Buddies.Body;
using Buddies.Body.Kit;
using Buddies.Core.Traits;
using Buddies.Evolution.Organism;
using Buddies.Evolution.Traits;
using UnityEngine;

namespace Buddies.Evolution.View.Form
{
    /// <summary>
    /// An evolved buddy's body: the buddy figure (head, face, eyes, fur, heart, the detail and
    /// its pattern and scars) over the body its plan lays out. For the forms 1..7 the buddy's
    /// own torso, belly, limbs, wings and tail step aside and the <see cref="EvoBodyLayout"/>
    /// prims stand in their place, laid out again from the form's rig on every pose; a bipedal
    /// plan keeps the buddy's own body. The prims are plain renderers under the root, named as
    /// the layout names them, so the print capture reads them like any part.
    /// </summary>
    public sealed class EvoFigure : IDisposable
    {
        // The buddy's body parts a laid-out form replaces (name prefixes under the root).
        static readonly string[] BODY_PARTS = { "torso", "belly", "armU", "armL", "legU", "legL", "hand", "foot", "wing", "tail" };
        // Lightness per material slot round the body colour; slot 8 is the highlight.
        static readonly double[] SLOT_L = { 0, 0.08, -0.1, 0.14, -0.16, 0.04, 0.2, -0.06, 0.36, -0.22 };

        readonly BuddyFigure _b;
        readonly BuddyDetail _d = new BuddyDetail();
        readonly List<MeshRenderer> _replaced = new List<MeshRenderer>();
        readonly List<GameObject> _prims = new List<GameObject>();
        readonly Dictionary<int, Mesh> _meshes = new Dictionary<int, Mesh>();
        readonly Material[] _mats = new Material[SLOT_L.Length];
        EvoBodyLayout _layout;
        Transform _body;
        Mesh _sphere;

        public readonly EvoPlan Plan;
        /// <summary>The camera in root space, for what draws toward the eye.</summary>
        public Vector3 EyeLocal;
        public int PatKind = -1, PatHue;
        public float PatFeed, PatKill, PatScale = 1f, PatContrast;

        public EvoFigure(PartsKit kit, BuddyTune tune, EvoPlan plan)
        {
            _b = new BuddyFigure(kit, tune);
            Plan = plan;
        }

        /// <summary>The buddy figure under the form, for what rides on its body (a form's summon).</summary>
        public static implicit operator BuddyFigure(EvoFigure f) => f?._b;

        public TraitTree T => _b.T;
        public BodySpec B => _b.B;
        public Transform Space => _b.Space;
        public Transform Root => _b.Root;
        public Transform BodyG => _b.BodyG;
        public Transform HeadG => _b.HeadG;
        public Vector3 HeadPos => _b.HeadPos;
        public float[] ArmK => _b.ArmK;
        public FaceState Face { get => _b.Face; set => _b.Face = value; }
        public float ReachK { get => _b.ReachK; set => _b.ReachK = value; }
        public float MouthFx { get => _b.MouthFx; set => _b.MouthFx = value; }
        public float HeartFx { get => _b.HeartFx; set => _b.HeartFx = value; }
        public float EyeGlowK { get => _b.EyeGlowK; set => _b.EyeGlowK = value; }
        public Color EyeGlowColor { get => _b.EyeGlowColor; set => _b.EyeGlowColor = value; }
        public string PatternInfo => _b.PatternInfo;
        public int DetailParts => _b.DetailParts;
        /// <summary>The body is the plan's laid-out prims, not the buddy's own torso.</summary>
        public bool PrintableBody => EvoBodyLayout.Has(Plan);
        /// <summary>Light quads of a projected form; this figure draws its body as prims, so none.</summary>
        public int ProjQuads => 0;

        public void SetFxLight(bool on, Vector4 col, Vector4 dir) { _b.SetFxLight(on, col, dir); }

        public void Build(TraitTree tt, Transform parent)
        {
            _d.PatKind = PatKind; _d.PatHue = PatHue; _d.PatFeed = PatFeed; _d.PatKill = PatKill;
            _d.PatScale = PatScale; _d.PatContrast = PatContrast;
            _b.Detail = _d;
            _b.Build(tt, parent);
            _replaced.Clear();
            if (!PrintableBody) return;
            _layout = new EvoBodyLayout(Plan);
            _body = new GameObject("evoBody").transform;
            _body.SetParent(_b.Root, false);
            foreach (MeshRenderer r in _b.Root.GetComponentsInChildren<MeshRenderer>(true))
                foreach (string p in BODY_PARTS)
                    if (r.gameObject.name.StartsWith(p, StringComparison.Ordinal)) { _replaced.Add(r); break; }
            Vector3 c = ThreeGeo.Col(tt.hue, tt.sat, tt.light);
            for (int k = 0; k < _mats.Length; k++)
            {
                _mats[k] = new Material(BuddyLook.Shader("Toon"));
                _mats[k].SetVector("_Color", ThreeGeo.V4(ThreeGeo.Col(tt.hue + (k == 9 ? tt.hueSpread : 0), tt.sat, tt.light + SLOT_L[k])));
            }
            _sphere = ThreeGeo.Sphere(20, 14);
        }

        /// <summary>Its age and scars, as the life reports them.</summary>
        public void SetBody(float lifeF, FormScar[] scars, int count)
        {
            _d.LifeF = lifeF;
            int n = scars == null ? 0 : Math.Min(count, Math.Min(scars.Length, BuddyDetail.MAX_SCARS));
            for (int i = 0; i < n; i++)
                _d.Scars[i] = new BuddyScar { Part = scars[i].Part, TexU = scars[i].U, TexV = scars[i].V, Size = scars[i].Size, Healed = scars[i].Healed };
            _d.ScarCount = n;
            _b.SetBody(_d);
        }

        public void Pose(EvoRig rig, BuddyState S)
        {
            _b.Pose(RigOf(rig), S);
            if (_layout == null) return;
            foreach (MeshRenderer r in _replaced) r.enabled = false;
            _layout.Fill(rig, S.t, S.moving, S.walkP, 0.5, 0.5, 0.5, 0);
            for (int i = 0; i < _layout.Prims.Count; i++)
            {
                EvoPrim p = _layout.Prims[i];
                GameObject g = i < _prims.Count ? _prims[i] : NewPrim();
                if (g.name != p.Name || g.GetComponent<MeshFilter>().sharedMesh != MeshOf(p))
                {
                    g.name = p.Name;
                    g.GetComponent<MeshFilter>().sharedMesh = MeshOf(p);
                    g.GetComponent<MeshRenderer>().sharedMaterial = _mats[Math.Max(0, Math.Min(_mats.Length - 1, p.Mat))];
                }
                g.SetActive(true);
                Transform t = g.transform;
                t.localPosition = new Vector3((float)p.C.x, (float)p.C.y, (float)p.C.z);
                Vector3 fwd = new Vector3((float)p.Z.x, (float)p.Z.y, (float)p.Z.z), up = new Vector3((float)p.Y.x, (float)p.Y.y, (float)p.Y.z);
                t.localRotation = Quaternion.LookRotation(fwd, up);
                t.localScale = new Vector3((float)p.Sx, (float)p.Sy, (float)p.Sz);
            }
            for (int i = _layout.Prims.Count; i < _prims.Count; i++) _prims[i].SetActive(false);
        }

        /// <summary>The renderers the figure is drawn with.</summary>
        public int CountRenderers()
        {
            return Space == null ? 0 : Space.GetComponentsInChildren<MeshRenderer>(true).Length;
        }

        GameObject NewPrim()
        {
            var g = new GameObject("prim");
            g.transform.SetParent(_body, false);
            g.AddComponent<MeshFilter>();
            g.AddComponent<MeshRenderer>();
            _prims.Add(g);
            return g;
        }

        /// <summary>A prim's mesh: the unit sphere, or its shape's mesh for its seed.</summary>
        Mesh MeshOf(EvoPrim p)
        {
            EvoBodyLayout.MeshOf(p.Shape, p.Seed, out float[] v, out int[] tri);
            if (tri.Length == 0) return _sphere;
            int key = p.Shape * 1000003 + p.Seed;
            if (_meshes.TryGetValue(key, out Mesh m)) return m;
            var pts = new Vector3[v.Length / 3];
            for (int i = 0; i < pts.Length; i++) pts[i] = new Vector3(v[i * 3], v[i * 3 + 1], v[i * 3 + 2]);
            m = new Mesh { name = "evo-shape" + p.Shape, vertices = pts, triangles = tri };
            m.RecalculateNormals();
            _meshes[key] = m;
            return m;
        }

        /// <summary>
        /// The buddy figure's rig read off the form's rig: the same posture and ears, and its
        /// first two legs, feet and arms. A form with fewer (its own body stands in for the
        /// buddy's limbs then) gives the buddy's limbs folded at the body's centre.
        /// </summary>
        static Rig RigOf(EvoRig e)
        {
            var r = new Rig
            {
                grip = e.grip, blink = e.blink, gaitK = e.gaitK, farIdx = e.farIdx, bellyShift = e.bellyShift, fluff = e.fluff,
                strideL = e.strideL, awv = e.awv, lgw = e.lgw, stanceHalf = e.stanceHalf, pawHalf = e.pawHalf, pawH = e.pawH,
                awvB = e.awvB, cxb = e.cxb, headX = e.headX, f = e.f, tilt = e.tilt, rH = e.rH, bodyW = e.bodyW, bodyH = e.bodyH,
                headCy = e.headCy, bodyCy = e.bodyCy, hop = e.hop, side = e.side, wsc = e.wsc, youth = e.youth, elder = e.elder,
                pose = e.pose, Ht = e.Ht, faceShift = e.faceShift, floorY = e.floorY, breath = e.breath, ears = e.ears,
                legs = new RigLeg[2], feet = new RigFoot[2], arms = new RigArm[2]
            };
            for (int i = 0; i < 2; i++)
            {
                double sgn = i != 0 ? 1 : -1;
                EvoLeg l = e.legs != null && i < e.legs.Length ? e.legs[i] : null;
                r.legs[i] = l != null ? new RigLeg { x = l.x, y0 = l.y0, y1 = l.y1, kx = l.kx, ky = l.ky }
                    : new RigLeg { x = e.cxb, y0 = e.bodyCy, y1 = e.bodyCy, kx = e.cxb, ky = e.bodyCy };
                EvoFoot f = e.feet != null && i < e.feet.Length ? e.feet[i] : null;
                r.feet[i] = f != null ? new RigFoot { x = f.x, y = f.y, sgn = f.sgn, rot = f.rot }
                    : new RigFoot { x = e.cxb, y = e.bodyCy, sgn = sgn };
                EvoArm a = e.arms != null && i < e.arms.Length ? e.arms[i] : null;
                r.arms[i] = a != null ? new RigArm { sx = a.sx, sy = a.sy, hx = a.hx, hy = a.hy, sgn = a.sgn, ex = a.ex, ey = a.ey }
                    : new RigArm { sx = e.cxb, sy = e.bodyCy, hx = e.cxb, hy = e.bodyCy, sgn = sgn, ex = e.cxb, ey = e.bodyCy };
            }
            return r;
        }

        public void Dispose()
        {
            foreach (Mesh m in _meshes.Values) UnityEngine.Object.Destroy(m);
            _meshes.Clear();
            foreach (Material m in _mats) if (m != null) UnityEngine.Object.Destroy(m);
            if (_sphere != null) UnityEngine.Object.Destroy(_sphere);
            _b.Dispose();
        }
    }
}

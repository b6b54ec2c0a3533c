using System;
using System.Collections.Generic;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View.Stage;
using Buddies.Habitat.Kit;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;
using ValeMath = Buddies.Habitat.Kit.ValeMath;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;

namespace Buddies.Evolution.View.Live;

/// <summary>
/// The kit's own field bodies, drawn as its own pieces and its own art: the
/// exhibit's snack and toy, its dispenser, its easel and paint, its forage cairn
/// building itself up, and each citizen's hollow -- one a kind, at rest in the world.
/// </summary>
public sealed class ObjectsView : IDisposable
{
    public int DispenserIdx  { get; private set; } = -1;
    public int EaselIdx      { get; private set; } = -1;
    public int CairnIdx      { get; private set; } = -1;

    /// <summary>Where the held body rides this frame (world space), or null to lift it
    /// off its own cell.</summary>
    public Vector3? HeldWorld;
    /// <summary>Extra glow on the held body's halo.</summary>
    public float OfferGlow;

    /// <summary>Index of the body nearest a screen point within <paramref name="tolPx"/>
    /// pixels, or -1.</summary>
    public int Pick(Camera cam, Vector2 screen, float tolPx)
    {
        if (cam == null) return -1;
        int best = -1; float bd = tolPx;
        foreach (var s in _slots)
        {
            // Slots with no index are left over from a past frame and are never picked.
            if (s == null || !s.G.activeSelf || s.Idx < 0) continue;
            Vector3 sp = cam.WorldToScreenPoint(s.G.transform.position);
            // Points behind the camera are skipped.
            if (sp.z <= 0) continue;
            float d = (new Vector2(sp.x, sp.y) - screen).magnitude;
            if (d < bd) { bd = d; best = s.Idx; }
        }
        return best;
    }
    private static bool HitAny(GameObject g, Ray ray)
    {
        if (g == null || !g.activeInHierarchy) return false;
        foreach (var r in g.GetComponentsInChildren<Renderer>())
            if (r.enabled && r.bounds.IntersectRay(ray)) return true;
        return false;
    }
    /// <summary>Did this screen ray land on the dispenser housing? Any child counts
    /// (the body, the panel, the chute).</summary>
    public bool HitDispenser(Ray ray) => DispenserIdx >= 0 && HitAny(_disp, ray);
    public bool HitEasel(Ray ray) => EaselIdx >= 0 && HitAny(_easel, ray);
    public bool HitCairn(Ray ray) => CairnIdx >= 0 && HitAny(_cairn, ray);
    /// <summary>The housing rattles and the panel shows the dispensed kind.</summary>
    public void DispenseFx(int kind) { _dispKind = kind; _dispT = _t; }
    /// <summary>A point's current place (where the held snack follows the eye from).</summary>
    public Vector3 WorldOf(int idx)
    {
        foreach (var s in _slots)
            if (s != null && s.Idx == idx && s.G.activeSelf) return s.G.transform.position;
        if (idx == DispenserIdx && _disp != null) return _disp.transform.position;
        if (idx == EaselIdx && _easel != null) return _easel.transform.position;
        if (idx == CairnIdx && _cairn != null) return _cairn.transform.position;
        return Vector3.zero;
    }

    private const int POOL = 96, FX = 6, CAIRN_PIECES = 80, NEST_SLOTS = 24;
    /// <summary>The height a carried thing rides above its cell.</summary>
    private const float CARRY_LIFT = 0.9f;

    private readonly Transform _root;
    private readonly List<UnityEngine.Object> _owned = new();
    private readonly Dictionary<KitMeshData, Mesh> _meshes = new();
    private readonly ValeKits _K;
    private Mesh _pod, _halo, _box, _plane, _ring, _disc, _glint;
    private Material _twinMat, _twinOfferMat;

    private sealed class Slot
    {
        public GameObject G, Halo;
        public MeshFilter MF, HaloMF;
        public Material Mat, HaloMat;
        public int Id = -2, Kind = -9, Idx = -1;
        public float Born;                    // eased 0..1 on spawn
        public KitMeshData Km;                // the kind's mesh (null = the icosa pod)
        public bool Pod;
        public float Lift;                    // +model height the mesh needs off its transform
        public Vector3 Cur;
        public bool CurSet;
        public bool HaloDisc;
        /// <summary>The kind's glowing second mesh: a child of the body, sharing its
        /// place/spin/bounce/scale. Inactive when the kind has none.</summary>
        public GameObject Twin;
        public MeshFilter TwinMF;
        public MeshRenderer TwinR;
        public KitMeshData TwinKm;
        public bool Offered;
    }
    private readonly Slot[] _slots = new Slot[POOL];
    private readonly int[] _objSlot = new int[POOL];   // list index -> slot this frame (-1)
    private readonly bool[] _claimed = new bool[POOL];
    private readonly bool[] _drawn = new bool[POOL];

    private sealed class Gather
    {
        public GameObject G, Halo;
        public MeshFilter MF;
        public Material Mat, HaloMat;
        public bool On;
        public float T0, Sc;
        public int To = -1;
        public bool Into, Ret;
        public Vector3 IntoP;
    }
    private readonly Gather[] _fx = new Gather[FX];

    /// <summary>What a drawn body looked like the last frame it was drawn.</summary>
    private struct Seen
    {
        public Vector3 P;
        public int Kind, Id, Frame, Idx;
        public float Sc;
        public KitMeshData Km;
        public bool Ret;
    }
    private readonly Dictionary<int, Seen> _seen = new();
    private int _frame;

    /// <summary>
    /// The hold table is static, so every view shares it; the constructor empties it.
    /// </summary>
    private static int _holdN;
    private static int[] _holdId = new int[8];
    private static float[] _holdTo = new float[8];

    private int _panelKind = -99, _dispN = -1;
    private int _dispKind;
    private float _dispT = -99, _nudgeT = -99;
    private readonly Dictionary<int, Texture2D> _panelTex = new();
    private GameObject _disp;
    private Material _panelMat;
    private Transform _chute, _plate;
    private float _t;

    private GameObject _easel;
    private Texture2D _paintTex;
    private float _paintT = -9;

    private GameObject _cairn;
    private Mesh _pileSolid, _pileHolo;
    private MeshRenderer _pileSolidR, _pileHoloR;
    private Material _pileHoloMat;
    private readonly KitMeshData[] _pileKm = new KitMeshData[CAIRN_PIECES];
    private readonly ThreeXform[] _pileXf = new ThreeXform[CAIRN_PIECES];
    private ValeMeshBuilder _pileB, _pileHB;
    private int _cairnN = -1, _cairnHolo = -1;

    public ObjectsView(Transform parent, ValeKits kits)
    {
        _root = new GameObject("vale-objects").transform;
        _root.SetParent(parent, false);
        _K = kits;
        _twinMat = ValeMats.Make("ValeGlow", "obj-wild-glow", 2712,
            ValeBlend.AddGlow, fog: true, zwrite: true, cull: UnityEngine.Rendering.CullMode.Off, owned: _owned);
        _twinMat.SetVector(ValeIds.Color, Vector4.one);
        _twinMat.SetFloat(ValeIds.Opacity, 0.62f);
        _twinOfferMat = ValeMats.Make("ValeGlow", "obj-wild-offered", 2712,
            ValeBlend.AddGlow, fog: true, zwrite: true, cull: UnityEngine.Rendering.CullMode.Off, owned: _owned);
        _twinOfferMat.SetVector(ValeIds.Color, Vector4.one);
        _twinOfferMat.SetFloat(ValeIds.Opacity, 1f);
        _pod = Keep(Icosa(0.5f));
        _halo = Keep(Sphere(0.7, 12, 10));
        _box = Keep(Box());
        _plane = Keep(Plane());
        _ring = Keep(RingMesh(2.1, 2.9, 40));
        _disc = Keep(RingMesh(0, 2.0, 32));
        _glint = Keep(SoftDisc(2.0f, 28));
        for (int i = 0; i < POOL; i++)
        {
            var s = new Slot();
            s.G = Go("obj" + i, _root, _pod, s.Mat = Lit("obj-lit"));
            s.MF = s.G.GetComponent<MeshFilter>();
            s.Halo = Go("halo", s.G.transform, _halo, s.HaloMat = Glow("obj-halo", 2710, false));
            s.HaloMF = s.Halo.GetComponent<MeshFilter>();
            s.Twin = Go("wild-glow", s.G.transform, _halo, _twinMat);
            s.TwinMF = s.Twin.GetComponent<MeshFilter>();
            s.TwinR = s.Twin.GetComponent<MeshRenderer>();
            s.Twin.SetActive(false);
            s.G.SetActive(false);
            _slots[i] = s;
        }
        _holdN = 0;
        for (int i = 0; i < FX; i++)
        {
            var f = new Gather();
            f.G = Go("gather" + i, _root, _pod, f.Mat = Lit("gather-lit"));
            f.MF = f.G.GetComponent<MeshFilter>();
            f.Halo = Go("halo", f.G.transform, _halo, f.HaloMat = Glow("gather-halo", 2710, false));
            f.G.SetActive(false);
            _fx[i] = f;
        }
        BuildDispenser();
        BuildEasel();
        BuildCairn();
    }

    /// <summary>The composed-mode gate (UiLayout): whether the world's things are drawn
    /// from one shared pool in list order rather than kept per body.</summary>
    private static bool Orb => UiLayout.KB(UiSchema.ValeObjectsOrb);
    /// <summary>The kit's bobble head: the icosa pod a snack draws as when its kind has
    /// no kit mesh, and the mesh its gathering plate shares.</summary>
    public static Mesh MakePod() => Icosa(0.5f);

    /// <summary>Hide a handed-over body by id until <paramref name="until"/>.</summary>
    public static void HoldBack(int id, float until)
    {
        // An existing hold on this id is overwritten in place, so one id never has two entries.
        for (int k = 0; k < _holdN; k++)
            if (_holdId[k] == id) { _holdTo[k] = until; return; }
        // When the table is full, holds ending more than 2 s before the new one are dropped first.
        // The arrays double only if nothing can be dropped. For example, with until = 10, holds
        // ending before 8 go.
        if (_holdN >= _holdId.Length)
        {
            // drop the holds that ended well before this one
            int keep = 0;
            for (int k = 0; k < _holdN; k++)
            {
                if (_holdTo[k] < until - 2f) continue;
                _holdId[keep] = _holdId[k];
                _holdTo[keep] = _holdTo[k];
                keep++;
            }
            _holdN = keep;
            if (_holdN >= _holdId.Length)
            {
                Array.Resize(ref _holdId, _holdId.Length * 2);
                Array.Resize(ref _holdTo, _holdTo.Length * 2);
            }
        }
        _holdId[_holdN] = id;
        _holdTo[_holdN] = until;
        _holdN++;
    }
    /// <summary>
    /// Only the first entry for an id counts, which the in-place update in HoldBack keeps as the
    /// only one.
    /// </summary>
    private static bool HeldBack(int id, float t)
    {
        for (int k = 0; k < _holdN; k++)
            if (_holdId[k] == id) return _holdTo[k] > t;
        return false;
    }
    /// <summary>Did this body's hold end within the last 1.5 s? It then shows at once
    /// rather than easing in.</summary>
    private static bool JustHandedOver(int id, float t)
    {
        for (int k = 0; k < _holdN; k++)
            if (_holdId[k] == id) return _holdTo[k] <= t && _holdTo[k] > t - 1.5f;
        return false;
    }

    private static Mesh Icosa(float r)
    {
        float p = (1f + Mathf.Sqrt(5f)) / 2f;
        Vector3[] v =
        {
            new(-1,p,0), new(1,p,0), new(-1,-p,0), new(1,-p,0), new(0,-1,p), new(0,1,p),
            new(0,-1,-p), new(0,1,-p), new(p,0,-1), new(p,0,1), new(-p,0,-1), new(-p,0,1)
        };
        int[] tris =
        {
            0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
            3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1
        };
        var b = new ValeMeshBuilder("pod");
        for (int t = 0; t < tris.Length; t += 3)
        {
            Vector3 a = v[tris[t]].normalized * r, q = v[tris[t + 1]].normalized * r, w = v[tris[t + 2]].normalized * r;
            // mirrored in z: the source art faces the other way
            a.z = -a.z; q.z = -q.z; w.z = -w.z;
            Vector3 n = Vector3.Cross(w - a, q - a).normalized;
            int ia = b.V(a, n, Color.white), ib = b.V(q, n, Color.white), ic = b.V(w, n, Color.white);
            b.TriThree(ia, ib, ic);
        }
        return b.ToMesh(MeshTopology.Triangles);
    }
    private static Mesh Sphere(double r, int ws, int hs)
    {
        var b = new ValeMeshBuilder("halo");
        ValeGeo.Sphere(b, r, ws, hs, ThreeXform.Identity(), Color.white, null);
        return b.ToMesh(MeshTopology.Triangles);
    }
    private static Mesh Box()
    {
        var b = new ValeMeshBuilder("box");
        ValeGeo.Box(b, ThreeXform.Identity(), Color.white, Vector4.zero, Vector4.zero);
        return b.ToMesh(MeshTopology.Triangles);
    }
    private static Mesh Plane()
    {
        var b = new ValeMeshBuilder("plane");
        ValeGeo.PlaneQuad(b, 1, 1, ThreeXform.Identity(), Color.white, 1, 1, Vector4.zero);
        return b.ToMesh(MeshTopology.Triangles);
    }
    private static Mesh RingMesh(double inner, double outer, int segs)
    {
        var b = new ValeMeshBuilder("ring");
        // the ring lies flat in the XY plane; a -PI/2 turn about x lays it in the floor
        ValeGeo.Ring(b, inner, outer, segs, ThreeXform.Make(
            0, 0, 0, -Math.PI / 2, 0, 0, 1, 1, 1), Color.white);
        return b.ToMesh(MeshTopology.Triangles);
    }
    /// <summary>A flat glint on the ground: opaque at the centre, 0.55 alpha at the inner
    /// ring, fading out to the rim.</summary>
    private static Mesh SoftDisc(float r, int segs)
    {
        var b = new ValeMeshBuilder("ground-glint");
        int centre = b.V(Vector3.zero, Vector3.up, new Color(1f, 1f, 1f, 1f));
        var inner = new int[segs + 1];
        var outer = new int[segs + 1];
        for (int k = 0; k <= segs; k++)
        {
            float a = (float)k / segs * Mathf.PI * 2f;
            float cs = Mathf.Cos(a), sn = Mathf.Sin(a);
            inner[k] = b.V(new Vector3(cs * r * 0.55f, 0, sn * r * 0.55f), Vector3.up, new Color(1f, 1f, 1f, 0.55f));
            outer[k] = b.V(new Vector3(cs * r, 0, sn * r), Vector3.up, new Color(1f, 1f, 1f, 0f));
        }
        for (int k = 0; k < segs; k++)
        {
            b.TriThree(centre, inner[k], inner[k + 1]);
            b.TriThree(inner[k], outer[k], outer[k + 1]);
            b.TriThree(inner[k], outer[k + 1], inner[k + 1]);
        }
        return b.ToMesh(MeshTopology.Triangles);
    }
    /// <summary>Switch a slot's halo between the round glow and the ground glint; back
    /// on the glow its transform is reset under the body.</summary>
    private void HaloMode(Slot s, bool disc)
    {
        if (s.HaloDisc == disc) return;
        s.HaloDisc = disc;
        s.HaloMF.sharedMesh = disc ? _glint : _halo;
        if (!disc)
        {
            var h = s.Halo.transform;
            h.localPosition = Vector3.zero;
            h.localRotation = Quaternion.identity;
            h.localScale = Vector3.one;
        }
    }
    private Mesh Keep(Mesh m) { _owned.Add(m); return m; }

    /// <summary>One kit mesh, baked once: the mesh one snack kind draws as. Negated z (the
    /// same flip as the pod icosa) with the baked normals and colours carried on.</summary>
    private Mesh MeshOf(KitMeshData k)
    {
        if (k == null) return null;
        if (_meshes.TryGetValue(k, out Mesh hit)) return hit;
        var b = new ValeMeshBuilder("kit-" + k.Name);
        int n = k.VertexCount;
        for (int v = 0; v < n; v++)
        {
            Color c = k.Col != null
                ? new Color(k.Col[v * 4], k.Col[v * 4 + 1], k.Col[v * 4 + 2], k.Col[v * 4 + 3])
                : Color.white;
            b.V(new Vector3(k.Pos[v * 3], k.Pos[v * 3 + 1], -k.Pos[v * 3 + 2]),
                new Vector3(k.Nrm[v * 3], k.Nrm[v * 3 + 1], -k.Nrm[v * 3 + 2]), c, Vector4.zero, Vector4.zero, Vector4.zero);
        }
        for (int t = 0; t + 2 < k.Tri.Length; t += 3) b.TriThree(k.Tri[t], k.Tri[t + 1], k.Tri[t + 2]);
        hit = Keep(b.ToMesh(MeshTopology.Triangles));
        _meshes[k] = hit;
        return hit;
    }

    private Material Lit(string name)
    {
        var m = ValeMats.Make("ValeLit", name, 2000,
            ValeBlend.Opaque, fog: true, zwrite: true,
            cull: UnityEngine.Rendering.CullMode.Off, owned: _owned);
        m.SetVector(ValeIds.Color, Vector4.one);
        return m;
    }
    private Material Glow(string name, int queue, bool additive)
    {
        var m = ValeMats.Make("ValeGlow", name, queue,
            additive ? ValeBlend.AddGlow : ValeBlend.Screen,
            fog: true, zwrite: false, cull: UnityEngine.Rendering.CullMode.Off, owned: _owned);
        m.SetVector(ValeIds.Color, Vector4.one);
        m.SetFloat(ValeIds.Opacity, 0.30f);
        return m;
    }
    private static GameObject Go(string name, Transform parent, Mesh mesh, Material mat)
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent, false);
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = g.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return g;
    }
    private static void Place(Transform t, double px, double py, double pz,
        double rx, double ry, double rz, double sx, double sy, double sz)
    {
        t.localPosition = new Vector3((float)px, (float)py, (float)-pz);
        // The x and y turns are negated along with z to match the mirrored axis, so the art's
        // poses keep their handedness.
        t.localRotation = Quaternion.AngleAxis((float)(-rx * Mathf.Rad2Deg), Vector3.right)
                        * Quaternion.AngleAxis((float)(-ry * Mathf.Rad2Deg), Vector3.up)
                        * Quaternion.AngleAxis((float)(rz * Mathf.Rad2Deg), Vector3.forward);
        t.localScale = new Vector3((float)sx, (float)sy, (float)sz);
    }
    private static Vector4 LinHex(int hex) => ThreeCol.Int(hex);
    private static Vector4 LinHsl(double hDeg, double s, double l) => ThreeCol.Hsl((hDeg % 360) / 360.0, s, l);

    // ---- the dispenser (a crate, a panel, a chute, a lock plate) ----

    private void BuildDispenser()
    {
        _disp = new GameObject("dispenser");
        _disp.transform.SetParent(_root, false);
        var body = Go("body", _disp.transform, _box, Lit("disp-body"));
        body.GetComponent<MeshRenderer>().sharedMaterial.SetVector(ValeIds.Color, LinHex(0x2a3646));
        Place(body.transform, 0, 1.8, 0, 0, 0, 0, 2.2, 3.6, 1.8);
        _panelMat = ValeMats.Make("ValeTex", "disp-panel", 2800,
            ValeBlend.Normal, fog: true, zwrite: false, cull: UnityEngine.Rendering.CullMode.Off, owned: _owned);
        _panelMat.SetVector(ValeIds.Color, Vector4.one);
        _panelMat.SetFloat(ValeIds.Opacity, 0.85f);
        var f = Go("panel", _disp.transform, _plane, _panelMat);
        Place(f.transform, 0, 2.5, 0.92, 0, 0, 0, 1.4, 1.05, 1.0);
        var c = Go("chute", _disp.transform, _box, Lit("disp-chute"));
        c.GetComponent<MeshRenderer>().sharedMaterial.SetVector(ValeIds.Color, LinHex(0x161e28));
        Place(c.transform, 0, 0.55, 0.86, 0, 0, 0, 1.1, 0.55, 0.7);
        _chute = c.transform;
        var p = Go("lock-plate", _disp.transform, _box, Lit("disp-plate"));
        p.GetComponent<MeshRenderer>().sharedMaterial.SetVector(ValeIds.Color,
            LinHex(0x1f6b7a) + LinHex(0x0d3a44) * Mathf.PI);
        Place(p.transform, 0, 0.06, 0, 0, 0, 0, 2.7, 0.12, 2.3);
        _plate = p.transform;
        _disp.SetActive(false);
    }
    private Texture2D PanelTex(int kind)
    {
        if (_panelTex.TryGetValue(kind, out var hit)) return hit;
        var cv = new ValeCanvas(128, 96);
        Solid(cv, 0, 0, 128, 96, "#062830");
        var line = ValeCanvas.Hex(0, "#7fe8ff");
        cv.StrokePolyline(new List<double[]> { new double[] { 3, 3 }, new double[] { 125, 3 }, new double[] { 125, 93 }, new double[] { 3, 93 }, new double[] { 3, 3 } }, 4, line);
        if (kind <= -10)
        {
            // Kinds from -10 to -15 are the refill gauge: -10 - kind gives 0..5 fifths. For
            // example, -13 gives 3/5, a 55 px bar. The bar never drops below 4 px.
            double frac = Math.Max(0, Math.Min(5, -10 - kind)) / 5.0;
            Solid(cv, 18, 30, 92, 14, "#3f6e7e");
            Solid(cv, 18, 30, Math.Max(4, 92 * frac), 14, "#ffc14a");
            cv.FillText("REFILL", 64, 78, 18, true, line);
        }
        else if (kind == 0 || kind == 1 || kind == 5)
        {
            string tint = kind == 0 ? "#ffc14a" : kind == 1 ? "#53e6b8" : "#7fb2ff";
            if (kind == 0) Disc(cv, 64, 36, 17, tint);
            else if (kind == 1)
                cv.StrokePolyline(new List<double[]> { new double[] { 64, 18 }, new double[] { 82, 36 }, new double[] { 64, 54 }, new double[] { 46, 36 }, new double[] { 64, 18 } }, 18, ValeCanvas.Hex(0, tint));
            else { Solid(cv, 56, 18, 16, 38, tint); Solid(cv, 45, 29, 38, 16, tint); }
            cv.FillText(kind == 0 ? "FOOD" : kind == 1 ? "TOY" : "HERB", 64, 86, 22, true, ValeCanvas.Hex(0, tint));
        }
        else
        {
            for (int j = 0; j < 3; j++) Disc(cv, 40 + j * 24, 38, 6, "#3f6e7e");
            cv.FillText("READY", 64, 80, 20, true, line);
        }
        // Each panel texture is made once per kind and kept until Dispose.
        hit = ValePaint.ToTexture(cv, true, false, "disp-panel-" + kind);
        _owned.Add(hit);
        _panelTex[kind] = hit;
        return hit;
    }
    private static void Solid(ValeCanvas c, double x, double y, double w, double h, string hex)
    {
        var col = ValeCanvas.Hex(0, hex);
        c.FillRectV(x, y, w, h, y, y + h, new[] { col, new ValeCanvas.Stop(1, col.R, col.G, col.B, col.A) });
    }
    private static void Disc(ValeCanvas c, double x, double y, double r, string hex)
    {
        var col = ValeCanvas.Hex(0, hex);
        c.FillDiscRadial(x, y, r, new[] { col, new ValeCanvas.Stop(1, col.R, col.G, col.B, col.A) });
    }

    // ---- the easel and its paint ----

    private void BuildEasel()
    {
        _easel = new GameObject("easel");
        _easel.transform.SetParent(_root, false);
        var wood = Lit("easel-wood");
        wood.SetVector(ValeIds.Color, LinHex(0x6b4a2b));
        Place(Go("frame", _easel.transform, _box, wood).transform, 0, 2.6, 0, 0, 0, 0, 5.4, 4.1, 0.18);
        Place(Go("leg1", _easel.transform, _box, wood).transform, -2, 2.05, 0.14, 0, 0, 0.12, 0.22, 4.3, 0.22);
        Place(Go("leg2", _easel.transform, _box, wood).transform, 2, 2.05, 0.14, 0, 0, -0.12, 0.22, 4.3, 0.22);
        Place(Go("leg3", _easel.transform, _box, wood).transform, 0, 2.1, -1.1, 0.34, 0, 0, 0.22, 4.5, 0.22);
        _paintTex = new Texture2D(160, 120, TextureFormat.RGBA32, false, false)
        {
            name = "easel-paint", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
        };
        _owned.Add(_paintTex);
        var ping = ValeMats.Make("ValeTex", "easel-art", 2800,
            ValeBlend.Normal, fog: true, zwrite: true,
            cull: UnityEngine.Rendering.CullMode.Off, owned: _owned);
        ping.SetTexture(ValeIds.MainTex, _paintTex);
        ping.SetVector(ValeIds.Color, Vector4.one);
        ping.SetFloat(ValeIds.Opacity, 1f);
        var art = Go("art", _easel.transform, _plane, ping);
        Place(art.transform, 0, 2.6, 0.16, 0, 0, 0, 4.9, 3.7, 1.0);
        _easel.SetActive(false);
    }
    /// <summary>Draw one citizen's canvas -- 16x12 cells that a stroke has wet -- into the
    /// 160x120 painting: the parchment ground, then each cell wetter than 6 in the colour
    /// its stroking angle gives (hue off the angle, saturation 0.68, lightness 0.36 plus
    /// up to 0.46 with how wet the cell is).</summary>
    private void PaintCanvas(World w)
    {
        // the parchment ground
        var px = new Color32[160 * 120];
        var ground = new Color32(0xef, 0xe6, 0xd6, 0xff);
        for (int k = 0; k < px.Length; k++) px[k] = ground;
        if (w != null && w.PaintV != null && w.PaintH != null)
        {
            int cols = 16, rows = 12;
            float cwPx = 160f / cols, chPx = 120f / rows;
            for (int ry = 0; ry < rows; ry++)
            for (int rx = 0; rx < cols; rx++)
            {
                int i = ry * cols + rx;
                double v = w.PaintV[i];
                if (v < 6) continue;
                // the stroking angle, 0..256, as a hue in degrees
                double ang = w.PaintH[i] % 256f / 256.0 * 360.0;
                double lit = 0.36 + 0.46 * Math.Min(1.0, v / 255.0);
                ThreeCol.CssHsl(Math.Round(ang), 0.68, Math.Round(lit * 100) / 100.0,
                    out double r, out double g, out double bl);
                var col = new Color32((byte)Math.Round(r * 255), (byte)Math.Round(g * 255),
                    (byte)Math.Round(bl * 255), 0xff);
                // Each 10x10 px cell is widened by up to a pixel, clamped to the texture, so no
                // seam shows between cells.
                int x0 = (int)(rx * cwPx), x1 = Math.Min(160, (int)Math.Ceiling((rx + 1) * cwPx + 0.6));
                int y0 = (int)(ry * chPx), y1 = Math.Min(120, (int)Math.Ceiling((ry + 1) * chPx + 0.6));
                for (int yy = y0; yy < y1; yy++)
                for (int xx = x0; xx < x1; xx++)
                    px[(119 - yy) * 160 + xx] = col;
            }
        }
        _paintTex.SetPixels32(px);
        _paintTex.Apply(false, false);
    }

    // ---- the forage cairn ----

    private static readonly string[] CAIRN_MIX =
        { "pebble_b", "pebble", "pebble_a", "pebble_b", "mud", "pebble", "stick_a", "pebble_b", "leaf_b", "pebble_a", "bark", "pebble" };

    private void BuildCairn()
    {
        _cairn = new GameObject("cairn");
        _cairn.transform.SetParent(_root, false);
        for (int i = 0; i < CAIRN_PIECES; i++)
        {
            var k = _K != null && _K.Forage != null ? _K.Forage.Get(CAIRN_MIX[i % CAIRN_MIX.Length]) : null;
            double frac = i / (double)CAIRN_PIECES;
            double ang = i * 2.3999632;  // the golden angle
            // Each piece moves inward as the pile rises. Its radius is 1.55 times (1 - i/80),
            // scaled between 0.6 and 1.0 by a hash of i, so the cairn tapers to a point at about
            // 3.6 units up.
            double rr = 1.55 * (1 - frac) * (0.6 + 0.4 * ((uint)(i * -1640531535 >>> 8) % 100u) / 100.0);
            // A per-piece hash drives the scale (1..1.7), pitch, yaw and roll, so the pile looks
            // the same on every build.
            uint sd = (uint)((i + 1) * -1640531535 ^ (i + 1) * 40503);
            double sc = 1.0 + (sd >> 4 & 0xffu) / 255.0 * 0.7;
            double ph = ((sd >> 12 & 0xffu) / 255.0 - 0.5) * 1.0;
            double ya = (sd >> 20 & 0x1ffu) / 511.0 * 6.2831853;
            double pt = ((sd >> 6 & 0x3fu) / 63.0 - 0.5) * 0.8;
            _pileKm[i] = k;
            _pileXf[i] = ThreeXform.Make(Math.Cos(ang) * rr, 0.18 + frac * 3.4, Math.Sin(ang) * rr,
                ph, ya, pt, sc, sc, sc);
        }
        // Only the first piece is checked; if it has no mesh, the whole forage kit is taken as
        // absent.
        if (_pileKm[0] == null)
            Debug.LogWarning("[VALE] the forage kit is missing -- the cairn pile draws nothing");
        _pileSolid = Keep(new Mesh { name = "cairn-pile" });
        _pileHolo = Keep(new Mesh { name = "cairn-blueprint" });
        _pileSolid.MarkDynamic();
        _pileHolo.MarkDynamic();
        _pileSolidR = Go("pile", _cairn.transform, _pileSolid, Lit("cairn-piece")).GetComponent<MeshRenderer>();
        _pileHoloMat = HoloKit.Fill("cairn-blueprint", _owned);
        _pileHoloR = Go("pile-blueprint", _cairn.transform, _pileHolo, _pileHoloMat).GetComponent<MeshRenderer>();
        _pileB = KitBake.Stream("cairn-pile", true);
        _pileHB = KitBake.Stream("cairn-blueprint", true);
        _cairn.SetActive(false);
    }
    public int PileN => _cairnN;
    public int PileHolo => _cairnHolo;
    /// <summary>The pile for a cairn: with a structure, the pieces it has taken grown
    /// solid and the rest of the 80 drawn as blueprint; without one, the largest cairn
    /// count any resident's world holds, all solid.</summary>
    private void CairnPile(ValeRunner run, Structure st)
    {
        int solid, holo;
        if (st != null)
        {
            var spec = World2DBuild.Of(st.Bp);
            solid = PileSolid(st.Pieces, spec?.Need[2] ?? 0);
            holo = CAIRN_PIECES - solid;
        }
        else
        {
            solid = 0;
            foreach (var m in run.Residents)
            {
                World w = m.Sim.World;
                if (w != null) solid = Math.Max(solid, w.CairnN);
            }
            solid = Math.Min(CAIRN_PIECES, solid);
            holo = 0;
        }
        // A rebuild happens only when the solid or blueprint count changes. The pieces and their
        // poses are fixed at build time, so the counts alone decide the mesh.
        if (solid == _cairnN && holo == _cairnHolo) return;  // only the piece count is read
        _cairnN = solid; _cairnHolo = holo;
        var fr = KitBake.Frame.At(0, 0, 0, 0, null);
        var bnd = new Bounds();
        bool hasB = false;
        KitBake.Reset(_pileB);
        KitBake.Reset(_pileHB);
        // Pieces with no forage mesh are skipped but still take their place in the order, so a
        // missing kit leaves gaps rather than moving pieces along.
        for (int i = 0; i < solid + holo && i < CAIRN_PIECES; i++)
        {
            var k = _pileKm[i];
            if (k == null) continue;
            if (i < solid)
                KitBake.Tris(_pileB, k, _pileXf[i], ref fr, 0, 0, 0, Color.white, 0, ref bnd, ref hasB);
            else
                // blueprint pieces, each with its own grey
                KitBake.Tris(_pileHB, k, _pileXf[i], ref fr, 0, 0, 1,
                    Color.white, i * 0.6180339887f % 1f, ref bnd, ref hasB);
        }
        KitBake.Into(_pileSolid, _pileB, MeshTopology.Triangles);
        KitBake.Into(_pileHolo, _pileHB, MeshTopology.Triangles);
        _pileSolidR.enabled = !_pileB.Empty;
        _pileHoloR.enabled = !_pileHB.Empty;
    }
    /// <summary>How many of the cairn's 80 pieces draw solid: the taken share of the
    /// pieces needed, rounded, times 80.</summary>
    public static int PileSolid(int pieces, int need)
    {
        // With a need of zero or less, nothing is solid; this also guards the division below.
        if (need <= 0) return 0;
        double frac = Math.Max(0, Math.Min(need, pieces)) / (double)need;
        // Pieces are clamped to 0..need, then the taken share is rounded to the nearest 80th. For
        // example, 3 of 7 gives 0.4286 × 80 = 34.3, which rounds to 34 solid pieces.
        return Math.Min(CAIRN_PIECES, (int)Math.Floor(frac * 80 + 0.5));
    }

    // ---- the dispenser housing ----
    private void Dispenser(WorldObject o, Vector3 p, float t, ValeRunner run)
    {
        _disp.SetActive(true);
        float dt1 = Mathf.Max(0, 1 - (t - _dispT) / 0.6f);
        float locked = Mathf.Max(0, 1 - (t - _dispT) / 1.4f);
        float flash = locked > 0 ? 0.55f + 0.45f * Mathf.Sin((t - _dispT) * 26.0f) : 0;
        // the panel's glow line: breathing, lit by the dispense, washed by the lock flash
        _panelMat.SetFloat(ValeIds.Opacity, Mathf.Min(1, 0.55f + 0.3f * (0.5f + 0.5f * Mathf.Sin(t * 2.2f))
            + dt1 * 0.4f + locked * 0.3f));
        float b = 1f + locked * flash * 1.1f;
        _panelMat.SetVector(ValeIds.Color, new Vector4(b, b, b, 1));
        var show = t - _dispT < 6 ? _dispKind : -1;
        // Only when no dispense has shown in the last 6 s does the wind level pick a gauge step.
        // Wind 128 gives -15 and wind 255 gives -10; below 128, the panel shows READY.
        if (show < 0 && o.Wind >= 128)
        {
            // a wound-down dispenser shows the refill gauge, -10 (full) to -15 (empty)
            show = -10 - Mathf.RoundToInt(Mathf.Clamp01((float)(1 - (o.Wind - 128) / 127.0)) * 5f);
        }
        if (show != _panelKind)
        {
            _panelKind = show;
            _panelMat.SetTexture(ValeIds.MainTex, PanelTex(show));
        }
        _plate.gameObject.SetActive(o.Locked);
        // a resident conversing at the dispenser gives it a twitch
        float nudge = 0;
        foreach (var m in run.Residents)
        {
            var sim = m.Sim;
            // A match starts a 0.5 s twitch. The 0.6 s gap stops a resident who keeps conversing
            // from restarting the twitch every frame.
            if (sim.LastAction == 4 && sim.Attend != null && sim.Attend.Kind == 7 && t - _nudgeT > 0.6f)
            {
                _nudgeT = t;
                break;
            }
        }
        float nd = t - _nudgeT;
        nudge = nd < 0.5f ? Mathf.Sin(nd * 40) * (1 - nd / 0.5f) : 0;
        _disp.transform.localPosition = p + new Vector3(nudge * 0.12f, 0, 0);
        _disp.transform.localRotation = Quaternion.AngleAxis(nudge * 0.05f * Mathf.Rad2Deg, Vector3.forward);
        _chute.localScale = new Vector3(1.1f * (1 + dt1 * 0.15f), 0.55f * (1 + dt1 * 0.45f), 0.7f);
    }

    // ---- the objects: eased pods, kept when taken; gathers to the resident's mouth ----
    private void AssignSlots(List<WorldObject> objs, int held, float t)
    {
        // take the slot a body had last frame (so it eases in place)
        Array.Clear(_claimed, 0, POOL);
        int n = Math.Min(objs.Count, POOL);
        for (int i = 0; i < n; i++) _objSlot[i] = -1;
        for (int i = 0; i < n; i++)
        {
            var o = objs[i];
            // This must use the same test as the draw loop, or a slot is claimed and then never
            // drawn; a mismatch frees it at the end of the frame and the body snaps back in.
            if (!DrawsAsThing(o, i, held, t)) continue;
            for (int s = 0; s < POOL; s++)
                if (!_claimed[s] && _slots[s].Id == o.Id) { _claimed[s] = true; _objSlot[i] = s; break; }
        }
        int free = 0;
        for (int i = 0; i < n; i++)
        {
            var o = objs[i];
            if (_objSlot[i] >= 0 || !DrawsAsThing(o, i, held, t)) continue;
            while (free < POOL && _claimed[free]) free++;
            // Once every slot is taken, later bodies keep -1 and are skipped this frame.
            if (free >= POOL) break;
            _claimed[free] = true;
            _objSlot[i] = free;
        }
    }
    /// <summary>Is this body drawn as a pooled thing right now? The dispenser, the easel
    /// and the cairn are drawn on their own, and a body held back is hidden unless it is
    /// the held one.</summary>
    private static bool DrawsAsThing(WorldObject o, int i, int held, float t)
        => o != null && o.Present && o.Kind != 7 && o.Kind != 12
            && o.Kind != 16 && (held == i || !HeldBack(o.Id, t));
    /// <summary>Ease a kept pod toward its own world: smooth on a short hop, snap on the
    /// first frame of a life or a jump of more than 3 units.</summary>
    private static void EaseTo(Slot s, float dt, ref double x3, ref float y, ref double z3)
    {
        // Chart z is stored negated, the same flip Place and ToUnity use, so the comparison
        // happens in the root's local space.
        var w = new Vector3((float)x3, y, (float)-z3);
        // A jump of more than 3 units (9 squared) snaps the body rather than sliding it across the
        // ground.
        if (!s.CurSet || (w - s.Cur).sqrMagnitude > 9f) { s.Cur = w; s.CurSet = true; }
        else s.Cur += (w - s.Cur) * Mathf.Min(1, dt * 9);
        x3 = s.Cur.x;
        y = s.Cur.y;
        z3 = -s.Cur.z;
    }
    private void UpdateGathers(float dt, float t, List<ResidentView> views)
    {
        foreach (var f in _fx)
        {
            if (!f.On) continue;
            float k = (t - f.T0) / 0.55f;
            // A gather lasts 0.55 s and then hides itself.
            if (k >= 1) { f.On = false; f.G.SetActive(false); continue; }
            var tf = f.G.transform;
            if (f.Into)
                // the snack flies to its build site
                tf.localPosition += (f.IntoP - tf.localPosition) * Mathf.Min(1, dt * 7f);
            else if (f.To >= 0 && views != null && f.To < views.Count)
            {
                Vector3 target = views[f.To].Pos + Vector3.up * 1.488f;  // the mouth
                tf.localPosition += (target - tf.localPosition) * Mathf.Min(1, dt * 8f);
            }
            else
                // nobody near: it just drifts up
                tf.localPosition += Vector3.up * dt * 0.8f;
            if (f.Ret)
                tf.localScale = Vector3.one * (f.Sc * Mathf.Max(0.001f, 1 - k));
            else
            {
                tf.localScale = Vector3.one * Mathf.Max(0.001f, 1 - k) * (f.To >= 0 ? 0.8f : 0.7f);
                tf.localRotation *= Quaternion.AngleAxis(-dt * 5f * Mathf.Rad2Deg, Vector3.up);
                f.HaloMat.SetFloat(ValeIds.Opacity, 0.45f * (1 - k));
            }
        }
    }

    // ---- the citizens' hollows ----
    private sealed class NestRing
    {
        public GameObject G;
        public Material Ring, Pool;
        public readonly GameObject[] Nest = new GameObject[NEST_SLOTS];
        public int NestN = -1;
        public Sim Of;
    }
    private readonly List<NestRing> _hearths = new();

    /// <summary>One citizen's hollow, built once and then recoloured when the run puts a
    /// new body behind that index.</summary>
    private NestRing HearthFor(Sim s, int i, double hueDeg)
    {
        while (_hearths.Count <= i)
        {
            var h = new NestRing();
            h.G = new GameObject("hearth" + _hearths.Count);
            h.G.transform.SetParent(_root, false);
            h.Ring = Glow("hearth-ring", 2710, true);
            h.Pool = Glow("hearth-pool", 2710, true);
            Go("ring", h.G.transform, _ring, h.Ring);
            Go("pool", h.G.transform, _disc, h.Pool).transform.localPosition = new Vector3(0, -0.02f, 0);
            for (int k = 0; k < NEST_SLOTS; k++)
            {
                var nest = Go("nest" + k, h.G.transform, _box, Lit("nest"));
                nest.SetActive(false);
                h.Nest[k] = nest;
            }
            h.G.SetActive(false);
            _hearths.Add(h);
        }
        var v = _hearths[i];
        // A new body behind the same index resets the nest count, so the nest is rebuilt for it.
        if (v.Of != s)
        {
            v.Of = s;
            v.NestN = -1;
            v.Ring.SetVector(ValeIds.Color, LinHsl(hueDeg, 0.78, 0.62));
            v.Pool.SetVector(ValeIds.Color, LinHex(0xff9a3c));
        }
        return v;
    }
    private void NestOf(NestRing h, World w)
    {
        // The count is capped at 24 slots. The nest is rebuilt only when this capped count
        // changes, not when the piece makeup changes.
        int gone = Math.Min(NEST_SLOTS, w.NestN);
        // repaint only when that number moves
        if (gone == h.NestN) return;
        h.NestN = gone;
        // the nest pieces in order: NestComp[c] pieces of kind 17, 18, 19
        var order = new List<int>();
        int[] kinds = { 17, 18, 19 };
        if (w.NestComp != null)
            for (int c = 0; c < 3 && c < w.NestComp.Length; c++)
                for (int n = (int)Math.Round(w.NestComp[c]); n > 0 && order.Count < NEST_SLOTS; n--)
                    order.Add(kinds[c]);
        for (int k = 0; k < NEST_SLOTS; k++)
        {
            var nest = h.Nest[k];
            if (k < order.Count)
            {
                var km = ObjectLook.MeshFor(_K, order[k], (k + 1) * -1640531535);
                if (km == null) { nest.SetActive(false); continue; }
                nest.GetComponent<MeshFilter>().sharedMesh = MeshOf(km);
                double ang = k * 2.3999632;
                double rr = 2.0 + (k % 4) * 0.26;
                Place(nest.transform, Math.Cos(ang) * rr, 0.16 + (k % 3) * 0.06, Math.Sin(ang) * rr,
                    0, ang, 0, 0.6, 0.6, 0.6);
                nest.SetActive(true);
            }
            else nest.SetActive(false);
        }
    }
    private void Hearths(ValeRunner run, ValeWorld W, ValeMath.Terrain terrain, float t)
    {
        float pulse = 0.5f + 0.5f * Mathf.Sin(t * 0.9f);
        int i = 0;
        for (; i < run.Residents.Count; i++)
        {
            var m = run.Residents[i];
            World w = m.Sim.World;
            var h = HearthFor(m.Sim, i, m.T.hue);
            if (w == null || w.Home < 0 || !m.Sim.Alive) h.G.SetActive(false);
            else if (HomeLook.Active && Hearth.HomeOf(m.Sim) >= 0) h.G.SetActive(false);
            else
            {
                // the home cell on the 16-wide chart (a 1-D world sits on the middle row)
                int cx = w.Dim == 2 ? w.Home % 16 : w.Home;
                int cy = w.Dim == 2 ? w.Home / 16 : 8;
                Vector3 p = ToUnity(W, terrain, (cx + 0.5) / 16.0, (cy + 0.5) / 16.0, out _, out _);
                h.G.SetActive(true);
                h.G.transform.localPosition = p + Vector3.up * 0.12f;
                h.Ring.SetFloat(ValeIds.Opacity, 0.22f + 0.16f * pulse);
                h.Pool.SetFloat(ValeIds.Opacity, 0.07f + 0.06f * pulse);
                NestOf(h, w);
            }
        }
        for (; i < _hearths.Count; i++) _hearths[i].G.SetActive(false);
    }

    /// <summary>A cell on the chart: ux/uy in 0..1 (x right, y down), on the terrain.</summary>
    private static Vector3 ToUnity(ValeWorld W, ValeMath.Terrain terrain, double ux, double uy,
        out double x3, out double z3)
    {
        x3 = (ux - 0.5) * W.Span;
        z3 = W.Cz + (uy - 0.5) * W.Span;
        double y = terrain != null ? terrain.Y(x3, z3) : 0;
        return new Vector3((float)x3, (float)y, (float)-z3);
    }

    /// <summary>One frame: the dispenser, the easel, the cairn, the pooled bodies, the
    /// gathers of bodies gone since last frame, and the residents' hollows.</summary>
    public void Update(float dt, float t, ValeRunner run, ValeWorld W,
        ValeMath.Terrain terrain, List<ResidentView> views)
    {
        if (run == null) return;
        _t = t;
        if (WildsLook.Active)
        {
            float k = WildsLook.KGlow;
            // The 0.9 here is the carry-lift constant used as the base of the glow's shimmer,
            // giving a factor of 0.8 to 1.0.
            _twinMat.SetFloat(ValeIds.Opacity, 0.62f * k * (CARRY_LIFT + 0.1f * Mathf.Sin(t * 1.4f)));
            _twinOfferMat.SetFloat(ValeIds.Opacity, k * (0.95f + 0.35f * (0.5f + 0.5f * Mathf.Sin(t * 3.2f))));
        }
        var v = run.Vale;
        var objs = v.Objects;
        int held = v.Held;
        DispenserIdx = -1; EaselIdx = -1; CairnIdx = -1;
        int dn = 0;
        foreach (var m in run.Residents) dn += m.Sim.Dispensed;
        if (_dispN < 0) _dispN = dn;
        else if (dn > _dispN) { _dispN = dn; _dispT = t; _dispKind = 0; }
        int used = 0;
        bool onDisp = false;
        bool onEasel = false;
        bool onCairn = false;
        bool orb = Orb;
        if (!orb)
        {
            AssignSlots(objs, held, t);
            Array.Clear(_drawn, 0, POOL);
        }
        for (int i = 0; i < objs.Count; i++)
        {
            var o = objs[i];
            if (o == null || !o.Present) continue;
            Vector3 pos = ToUnity(W, terrain, o.X, o.Y, out double x3, out double z3);
            // A held body is offset by the difference to the fingertip point, or lifted by 0.9
            // when there is none. The dispenser, easel and cairn take the same offset.
            Vector3 ride = held == i ? (HeldWorld.HasValue ? HeldWorld.Value - pos : Vector3.up * CARRY_LIFT) : Vector3.zero;
            if (o.Kind == 7) { DispenserIdx = i; Dispenser(o, pos + ride, t, run); onDisp = true; continue; }
            if (o.Kind == 12)
            {
                EaselIdx = i;
                onEasel = true;
                _easel.SetActive(true);
                _easel.transform.localPosition = pos + ride;
                // The canvas is repainted at most once every 0.8 s, because it scans and uploads
                // the whole texture.
                if (t - _paintT > 0.8f) { _paintT = t; PaintCanvas(BusiestPainter(run)); }
                continue;
            }
            if (o.Kind == 16)
            {
                // the cairn: one pile a frame, on a free site or a cairn structure's own
                int sidx = World2DBuild.StructureOfSite(v, i);
                // At most one cairn is drawn each frame. A site owned by a structure with a
                // blueprint other than "cairn" draws nothing here.
                if ((sidx >= 0 && v.Structures[sidx].Bp != "cairn") || onCairn) continue;
                CairnIdx = i;
                onCairn = true;
                _cairn.SetActive(true);
                _cairn.transform.localPosition = pos + ride;
                CairnPile(run, sidx >= 0 ? v.Structures[sidx] : null);
                continue;
            }
            bool carried = held == i;
            if (!carried && HeldBack(o.Id, t)) continue;
            int si;
            if (orb)
            {
                if (used >= POOL) continue;
                si = used++;
            }
            else
            {
                // Indices past the pool size never got a slot in AssignSlots.
                si = i < POOL ? _objSlot[i] : -1;
                if (si < 0) continue;
                _drawn[si] = true;
            }
            var s = _slots[si];
            s.Idx = i;
            // A new id in the slot restarts the spawn fade and the easing. A body whose hold ended
            // within 1.5 s shows at full size straight away, since its handover animation has
            // already played.
            if (s.Id != o.Id) { s.Born = JustHandedOver(o.Id, t) ? 1f : 0f; s.Id = o.Id; s.CurSet = false; }
            var km = ObjectLook.MeshFor(_K, o.Kind, o.Id);
            if (s.Kind != o.Kind || s.Km != km)
            {
                s.Kind = o.Kind; s.Km = km; s.Pod = km == null;
                // the mesh's own height off its origin, so every snack rests on the ground
                var mesh = km != null ? MeshOf(km) : _pod;
                s.MF.sharedMesh = mesh;
                // How far the mesh reaches below its origin, so the body can be raised to rest on
                // the ground.
                s.Lift = -mesh.bounds.min.y;
                int hue = ObjectLook.Hue(o.Kind);
                s.Mat.SetVector(ValeIds.Color, km != null ? Vector4.one : LinHsl(hue, 0.72, 0.6));
                s.HaloMat.SetVector(ValeIds.Color, LinHsl(hue, 0.72, 0.6));
            }
            // the kind's glowing second mesh; a slot changing kind re-picks it, and the
            // material only changes when the offered state flips
            var twin = WildsLook.FindGlow(o.Kind, o.Id);
            // The twin is only swapped when the glow mesh changes. The offered material is then
            // reset, so the check below sets it again.
            if (twin != s.TwinKm)
            {
                s.TwinKm = twin;
                if (twin != null) s.TwinMF.sharedMesh = MeshOf(twin);
                s.Twin.SetActive(twin != null);
                s.Offered = false;
                s.TwinR.sharedMaterial = _twinMat;
            }
            if (twin != null)
            {
                bool off = WildsLook.Offered(i);
                if (off != s.Offered)
                {
                    s.Offered = off;
                    s.TwinR.sharedMaterial = off ? _twinOfferMat : _twinMat;
                }
            }
            s.Born = Mathf.Min(1f, s.Born + dt * 2.4f);
            float size = ObjectLook.Edible(o.Kind) ? 0.8f : 0.62f;
            float born = 0.15f + 0.85f * s.Born * s.Born;
            float bob = Mathf.Sin(t * 1.6f + i) * 0.1f;
            s.G.SetActive(true);
            // a haloed kind lies on a ground glint instead of its round halo (own path only)
            bool patch = !orb && !carried && ObjectLook.Haloed(o.Kind);
            // A carried body is placed directly each frame; clearing this makes it snap to the
            // ground on release rather than drift down.
            if (carried) s.CurSet = false;
            float sizeO = size;   // the body's own pod size
            if (ObjectLook.Rests(o.Kind))
            {
                // a prop at rest: leaning, sunk, turned by its own pose
                ObjectLook.RestPose(o.Id, out float rk, out float turn, out float lean, out float roll);
                if (s.HaloDisc) HaloMode(s, false);
                s.Halo.SetActive(false);
                float y = carried ? CARRY_LIFT + pos.y : pos.y + size * 0.16f * rk + bob * 0.2f;
                if (carried && HeldWorld.HasValue)
                {
                    // the one you are holding rides your fingertip
                    x3 = HeldWorld.Value.x; y = HeldWorld.Value.y + bob * 0.3f;
                    z3 = -HeldWorld.Value.z;
                }
                else if (!orb && !carried) EaseTo(s, dt, ref x3, ref y, ref z3);
                Place(s.G.transform, x3, y, z3, lean, turn, roll,
                    size * born * rk, size * born * rk, size * born * rk);
                sizeO = size * rk;
            }
            else if (patch)
            {
                ObjectLook.RestPose(o.Id, out _, out float turn, out float lean, out float roll);
                float size2 = size * born;
                // the body sits on the ground, the glint lies flat just above it
                float y = pos.y + s.Lift * size2 + 0.02f;
                EaseTo(s, dt, ref x3, ref y, ref z3);
                Place(s.G.transform, x3, y, z3, lean * 0.6f, turn, roll * 0.6f, size2, size2, size2);
                HaloMode(s, true);
                s.Halo.SetActive(true);
                var hq = s.Halo.transform;
                // The glint is placed in world space with no rotation, so it stays flat and
                // unscaled by the body's lean and spin.
                hq.rotation = Quaternion.identity;
                hq.position = _root.TransformPoint(new Vector3(
                    (float)x3, pos.y + 0.045f, (float)-z3));
                // The glint's size is divided by the body's own scale to cancel what the parent
                // applies. The 0.05 floor keeps the first spawn frames from blowing it up.
                hq.localScale = Vector3.one * ((ObjectLook.Edible(o.Kind) ? 0.62f : 0.5f) * (0.35f + 0.65f * born) / (2 * Mathf.Max(0.05f, size2)));
                s.HaloMat.SetFloat(ValeIds.Opacity, (0.28f + 0.08f * Mathf.Sin(t * 2.4f + i)) * born);
                sizeO = size;
            }
            else
            {
                if (s.HaloDisc) HaloMode(s, false);
                s.Halo.SetActive(true);
                float hb = carried ? OfferGlow : 0;
                s.HaloMat.SetFloat(ValeIds.Opacity, 0.34f * (0.8f + 0.2f * Mathf.Sin(t * 3f + i))
                    + hb * (0.1f + 0.06f * Mathf.Sin(t * 7f)));
                s.Halo.transform.localScale = Vector3.one * (1f + hb * (0.12f + 0.06f * Mathf.Sin(t * 7f)));
                float y = carried ? CARRY_LIFT + pos.y : pos.y + size * 0.5f + bob;
                if (carried && HeldWorld.HasValue)
                {
                    x3 = HeldWorld.Value.x; y = HeldWorld.Value.y + bob * 0.4f;
                    z3 = -HeldWorld.Value.z;
                }
                Place(s.G.transform, x3, y, z3, 0, t * 0.6f + i, 0, size * born, size * born, size * born);
            }
            // Records where and how each drawn body looked this frame; a body whose record is not
            // refreshed next frame is treated as gone and gets a gather from this spot.
            _seen[o.Id] = new Seen
            {
                P = s.G.transform.localPosition,
                Kind = o.Kind, Id = o.Id, Frame = _frame, Idx = i,
                Sc = orb ? size : sizeO,
                Km = km,
                Ret = !orb,
            };
        }
        if (!onDisp) _disp.SetActive(false);
        if (!onEasel) _easel.SetActive(false);
        if (!onCairn) _cairn.SetActive(false);
        else if (_cairnHolo > 0) _pileHoloMat.SetFloat(ValeIds.Opacity, HoloKit.FillOpacity(t));
        int live = used;
        // In the shared-pool mode the slots are filled in order, so every slot from the first
        // unused one up to 96 is hidden and unbound.
        if (orb) for (; used < POOL; used++) { _slots[used].G.SetActive(false); _slots[used].Idx = -1; }
        else
        {
            // free the slots nothing was drawn in this frame
            live = 0;
            for (int s = 0; s < POOL; s++)
            {
                var sl = _slots[s];
                if (_drawn[s]) { live++; continue; }
                if (sl.G.activeSelf) sl.G.SetActive(false);
                // Resetting the id keeps a freed slot from being matched in the next frame's first
                // pass to a body that has since moved to another slot.
                sl.Idx = -1; sl.Id = -2; sl.CurSet = false;
            }
        }
        // When every pool slot is drawn, the gone-since-last-frame check and the frame counter
        // both wait, so records from a full frame are not taken as departures.
        if (live < POOL)
        {
            // a body gone since last frame lifts off where it lay, unless it is now carried
            List<int> off = null;
            // Any record not stamped with this frame's counter belongs to a body that was not
            // drawn this frame, whether it left the list, was held back or was skipped.
            foreach (var kvp in _seen) if (kvp.Value.Frame != _frame) (off ??= new()).Add(kvp.Key);
            if (off != null)
            {
                foreach (int id in off)
                {
                    var rec = _seen[id];
                    _seen.Remove(id);
                    // A gather only starts when the body at the old index is gone, is now a
                    // different id, or is not carried, so a body that is picked up does not also
                    // fly off as a gather.
                    if (rec.Idx < 0 || rec.Idx >= objs.Count || objs[rec.Idx] == null
                        || objs[rec.Idx].Id != rec.Id || !objs[rec.Idx].Carried)
                        SpawnGather(rec, t, views, IntoSite(rec, v, W, terrain));
                }
            }
            // The counter only moves when the check above runs, so the records and the counter
            // stay in step.
            _frame++;
        }
        UpdateGathers(dt, t, views);
        Hearths(run, W, terrain, t);
    }

    /// <summary>Where a taken material snack flies to: the nearest structure within 4.4
    /// units on the floor, 1.6 above a cairn or the carry height above any other. Non-
    /// material kinds, or none near, have no site.</summary>
    private static Vector3? IntoSite(Seen rec, ValeShared v, ValeWorld W, ValeMath.Terrain terrain)
    {
        if (!WorldStep.IsMaterial(rec.Kind) || v.Structures == null) return null;
        float best = 4.4f;
        Vector3? hit = null;
        for (int s = 0; s < v.Structures.Count; s++)
        {
            var ts = v.Structures[s];
            // Distance is measured on the floor plane only, in the same root space as the recorded
            // position.
            Vector3 sp = ToUnity(W, terrain, ts.X, ts.Y, out _, out _);
            float dx = sp.x - rec.P.x, dz = sp.z - rec.P.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            if (d >= best) continue;
            best = d;
            // Each closer structure replaces the previous one, so the nearest site under 4.4 wins.
            hit = sp + Vector3.up * (ts.Bp == "cairn" ? 1.6f : CARRY_LIFT);
        }
        return hit;
    }

    /// <summary>The world with the most painted cells (wetter than 8): the one the easel
    /// shows.</summary>
    private World BusiestPainter(ValeRunner run)
    {
        World best = null;
        int bestN = -1;
        foreach (var m in run.Residents)
        {
            World w = m.Sim.World;
            if (w == null || w.PaintV == null) continue;
            int n = 0;
            for (int k = 0; k < w.PaintV.Length; k++) if (w.PaintV[k] > 8) n++;
            if (n > bestN) { bestN = n; best = w; }
        }
        return best;
    }

    /// <summary>Start a gather for a body gone since last frame: it flies to its build
    /// site, or to the mouth of the nearest resident within 7 units, shrinking away.</summary>
    private void SpawnGather(Seen rec, float t, List<ResidentView> views, Vector3? into)
    {
        int to = -1;
        // The floor distance is measured without height: the vertical part is taken off the
        // squared 3-D distance.
        float best = 49f;   // 7 x 7, squared
        if (into == null && views != null)
            for (int i = 0; i < views.Count; i++)
            {
                float d = (views[i].Pos - rec.P).sqrMagnitude;
                d -= (views[i].Pos.y - rec.P.y) * (views[i].Pos.y - rec.P.y);   // floor distance
                if (d < best) { best = d; to = i; }
            }
        // A gather takes the first free one of the six. When all are running, the body leaves no
        // gather.
        foreach (var f in _fx)
        {
            if (f.On) continue;
            f.On = true;
            f.T0 = t;
            f.To = to;
            f.Sc = rec.Sc;
            f.Into = into.HasValue;
            f.IntoP = into ?? Vector3.zero;
            f.Ret = rec.Ret;
            f.G.SetActive(true);
            // The gather starts at the exact spot and size the body was last drawn, so the
            // handover does not jump.
            f.G.transform.localPosition = rec.P;
            f.G.transform.localScale = Vector3.one * rec.Sc;
            f.Halo.SetActive(!rec.Ret);
            f.MF.sharedMesh = rec.Km != null ? MeshOf(rec.Km) : _pod;
            int hue = ObjectLook.Hue(rec.Kind);
            f.Mat.SetVector(ValeIds.Color, rec.Km != null ? Vector4.one : LinHsl(hue, 0.72, 0.6));
            f.HaloMat.SetVector(ValeIds.Color, LinHsl(hue, 0.72, 0.66));
            return;
        }
        // pool full: no gather is shown
    }

    public void Dispose()
    {
        // Everything this view made is tracked in the owned list and destroyed here, including
        // cached meshes and panel textures; the caches are only cleared after that.
        foreach (var o in _owned) ThreeToUnity.Kill(o);
        _owned.Clear();
        _meshes.Clear();
        _panelTex.Clear();
        if (_root != null) ThreeToUnity.Kill(_root.gameObject);
    }
}

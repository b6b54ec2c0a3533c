/*
 * Pools and drives the arena's effect shapes: each public shape method takes a pooled entry
 * through Get, sets its start and end size, colours, life and material settings, and returns it
 * for the caller to adjust further. Tick must run once per frame. It ages every live entry, kills
 * it when its life runs out, eases its size and opacity, places its transform, and rebuilds the
 * vertex data of beam, bolt and trail entries. Fixed kinds draw shared meshes built once in the
 * constructor, while ribbon kinds write through one set of scratch arrays into their own dynamic
 * mesh. Colours and opacity reach each renderer through one reused property block.
 */
using System;
using System.Collections.Generic;
using Buddies.Habitat.Stage;
using UnityEngine;
using UnityEngine.Rendering;
using Buddies.Cards;

namespace Buddies.Arena.Fx
{
  /// <summary>
  /// The shape store. A pool recycled by kind: fixed kinds share one constant mesh,
  /// ribbon kinds own a dynamic mesh. Each entry has its own Material; colors go
  /// through a shared MaterialPropertyBlock.
  ///
  /// Entries stay in the pool and are reused once Kill frees them.
  /// </summary>
  public sealed class FxMeshes : IDisposable
  {
    /// <summary>
    /// Parent of every entry's GameObject, so destroying it in Dispose takes all of them down.
    /// </summary>
    private readonly Transform _root;
    private readonly Shader _sh;
    /// <summary>
    /// Every entry ever created, alive or dead; the list only grows, and Get reuses dead entries of
    /// the same kind.
    /// </summary>
    private readonly List<FxShape> _all = new List<FxShape>(64);
    /// <summary>
    /// One mesh per fixed kind, shared by every entry of that kind. Beam, Bolt and Trail have no
    /// entry here, so they must be requested with dynamic set to true.
    /// </summary>
    private readonly Dictionary<Shape, Mesh> _static = new Dictionary<Shape, Mesh>();
    /// <summary>
    /// Cleared and refilled for each renderer in Tick, so one entry's colours never carry over to
    /// the next.
    /// </summary>
    private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
    private static readonly int IdColor = Shader.PropertyToID("_Color");
    private static readonly int IdColor2 = Shader.PropertyToID("_Color2");
    private static readonly int IdOpacity = Shader.PropertyToID("_Opacity");

    // ribbon scratch: shared, allocated once
    private readonly Vector3[] _rv = new Vector3[260];
    private readonly Vector2[] _ruv = new Vector2[260];
    private readonly Color[] _rc = new Color[260];
    /// <summary>
    /// The scratch arrays cap one ribbon at 260 vertices (130 strip points) and 780 indices, which
    /// is three per vertex, enough for the six indices each point pair after the first adds.
    /// </summary>
    private readonly int[] _rt = new int[780];
    /// <summary>
    /// Holds the bolt's 13 jittered points or a beam's two endpoints; trails use their own point
    /// array.
    /// </summary>
    private readonly Vector3[] _pts = new Vector3[40];
    private readonly Vector3[] _fork = new Vector3[5];

    /// <summary>
    /// Counted on each read by scanning the whole pool.
    /// </summary>
    public int LiveCount
    {
      get { int n = 0; foreach (var s in _all) if (s.Alive) n++; return n; }
    }

    /// <summary>
    /// Requested visibility; Tick applies it on the next call and records the applied state in
    /// _hiddenOn.
    /// </summary>
    public bool Hidden;
    private bool _hiddenOn;

    /// <summary>
    /// A missing shader is only logged, so entries are still created with a null-shader material.
    /// The seed fixes the random sequence that bolts and their forks draw from.
    /// </summary>
    public FxMeshes(Transform parent, int seed)
    {
      _root = new GameObject("arena-fx-shapes").transform;
      _root.SetParent(parent, false);
      _sh = Resources.Load<Shader>("ArenaFxMesh");
      if (_sh == null) Debug.LogError("[ARENA] shader ArenaFxMesh missing from Arena/Resources");
      _r = new System.Random(seed);
      _static[Shape.Ring] = RingMesh(64, 0.84f, 1.0f);
      _static[Shape.Disc] = QuadMesh(true);
      _static[Shape.Glyph] = QuadMesh(false);
      _static[Shape.Dome] = SphereMesh(24, 12, true);
      _static[Shape.Orb] = SphereMesh(24, 16, false);
      _static[Shape.Shell] = IcoMesh();
      _static[Shape.Pillar] = CylinderMesh(20, false);
      _static[Shape.Spike] = SpikeMesh(6);
      _static[Shape.Vortex] = RingMesh(72, 0.18f, 1.0f);
    }

    /// <summary>
    /// Used only by bolt building, so bolt shapes repeat for the same seed and the same order of
    /// calls.
    /// </summary>
    private readonly System.Random _r;
    private float R() { return (float)_r.NextDouble(); }

    // ---------------------------------------------------------------------
    // acquire

    private FxShape Get(Shape kind, int mode, ValeBlend blend, int queue, bool dynamic)
    {
      // A linear scan over the pool: the first dead entry of the requested kind is reused;
      // otherwise a new GameObject with its own renderer and material is added.
      FxShape s = null;
      foreach (var c in _all)
        if (!c.Alive && c.Kind == kind) { s = c; break; }
      if (s == null)
      {
        s = new FxShape { Kind = kind };
        s.Go = new GameObject("fx-" + kind);
        s.Go.transform.SetParent(_root, false);
        s.Mf = s.Go.AddComponent<MeshFilter>();
        s.Mr = s.Go.AddComponent<MeshRenderer>();
        s.Mr.shadowCastingMode = ShadowCastingMode.Off;
        s.Mr.receiveShadows = false;
        s.Mr.lightProbeUsage = LightProbeUsage.Off;
        s.Mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        s.Mat = new Material(_sh) { name = "fx-" + kind };
        s.Mat.SetTexture("_MainTex", FxAtlas.Tex);
        s.Mr.sharedMaterial = s.Mat;
        // Each ribbon entry owns its mesh because its vertices change every rebuild; fixed kinds
        // point at the shared mesh.
        if (dynamic) { s.Dyn = new Mesh { name = "fx-dyn-" + kind }; s.Dyn.MarkDynamic(); s.Mf.sharedMesh = s.Dyn; }
        else s.Mf.sharedMesh = _static[kind];
        _all.Add(s);
      }
      // Reused entries keep the values of their last use, so every per-shape setting and material
      // property is reset here before the caller's shape method overrides the ones it needs.
      s.Alive = true; s.Age = 0f; s.Go.SetActive(true);
      s.OnTick = null; s.Track = null; s.Follow = null; s.TrailN = 0;
      s.Angle = 0f; s.Spin = 0f; s.A0 = 1f; s.A1 = 0f; s.Fade = 0.6f;
      s.RiseSpeed = 0f; s.CameraFacing = false; s.GrowEase = Grow.OutCubic; s.GrowTime = -1f;
      s.Up = Vector3.up; s.Stretch = 1f; s.SizeK = FxScale.Size;
      // While hidden, new or reused entries start disabled; Tick re-enables them when Hidden is
      // cleared.
      if (_hiddenOn) s.Mr.enabled = false;
      // Each shape method passes its own queue number, which fixes the draw order between kinds.
      s.Mat.renderQueue = queue;
      s.Mat.SetFloat("_Mode", mode);
      s.Mat.SetFloat("_Hex", 0f); s.Mat.SetFloat("_Noise", 0.5f);
      s.Mat.SetFloat("_Power", 2.5f); s.Mat.SetFloat("_Core", 0.15f);
      s.Mat.SetVector("_Scroll", Vector4.zero); s.Mat.SetVector("_Ring", Vector4.zero);
      s.Mat.SetFloat("_Cull", 0f);
      s.Mat.SetFloat("_ZWrite", 0f);
      ValeMats.SetBlend(s.Mat, blend);
      return s;
    }

    /// <summary>
    /// Glow and Add map to their own blend; every other value falls back to Normal.
    /// </summary>
    private static ValeBlend Vb(FxBlend b)
    {
      switch (b) { case FxBlend.Glow: return ValeBlend.NormalGlow; case FxBlend.Add: return ValeBlend.Add; default: return ValeBlend.Normal; }
    }

    // ---------------------------------------------------------------------
    // the shapes

    public FxShape Ring(Vector3 at, Vector3 normal, Color c, float r0, float r1, float life, FxBlend b = FxBlend.Add, float thickness = 0.16f)
    {
      var s = Get(Shape.Ring, 0, Vb(b), 3052, false);
      // The normal is normalized here because Tick builds the rotation from it with
      // FromToRotation.
      s.Pos = at; s.Up = normal.normalized; s.R0 = r0; s.R1 = r1;
      s.Life = life * FxScale.Life; s.Col = c; s.Col2 = Color.white;
      s.H0 = s.H1 = thickness;
      return s;
    }

    public FxShape Decal(Vector3 at, Color c, Color c2, float r0, float r1, float life, FxBlend b = FxBlend.Glow, float ringR = 0f, float ringW = 0f, float noise = 0.5f)
    {
      // Lifted 0.03 units above the given point and always laid flat with an up normal. ringR and
      // ringW go to the material's _Ring vector unchanged.
      var s = Get(Shape.Disc, 4, Vb(b), 3041, false);
      s.Pos = at + Vector3.up * 0.03f; s.Up = Vector3.up; s.R0 = r0; s.R1 = r1;
      s.Life = life * FxScale.Life; s.Col = c; s.Col2 = c2; s.Fade = 0.5f;
      s.Mat.SetVector("_Ring", new Vector4(ringR, ringW, 0f, 0f));
      s.Mat.SetFloat("_Noise", noise);
      return s;
    }

    public FxShape Glyph(Vector3 at, Spr glyph, Color c, float size, float life, bool flat = false, FxBlend b = FxBlend.Add)
    {
      // flat false makes the glyph face the camera in Tick; SetUvRect then points the material at
      // this glyph's tile in the atlas.
      var s = Get(Shape.Glyph, 3, Vb(b), 3066, false);
      s.Pos = at; s.R0 = s.R1 = size; s.Life = life * FxScale.Life; s.Col = c;
      s.Glyph = glyph; s.CameraFacing = !flat; s.Up = Vector3.up; s.Fade = 0.4f;
      SetUvRect(s, glyph);
      return s;
    }

    public FxShape Dome(Vector3 at, Color c, Color c2, float r0, float r1, float life, bool hex, FxBlend b = FxBlend.Add)
    {
      var s = Get(Shape.Dome, 1, Vb(b), 3050, false);
      s.Pos = at; s.R0 = r0; s.R1 = r1; s.Life = life * FxScale.Life;
      s.Col = c; s.Col2 = c2; s.Up = Vector3.up;
      // hex only switches _Hex between 0 and a fixed 2.6.
      s.Mat.SetFloat("_Hex", hex ? 2.6f : 0f);
      s.Mat.SetFloat("_Power", 2.2f); s.Mat.SetFloat("_Core", 0.05f);
      return s;
    }

    public FxShape Orb(Vector3 at, Color c, Color core, float r0, float r1, float life, FxBlend b = FxBlend.Add, float power = 1.6f, float coreK = 0.55f)
    {
      var s = Get(Shape.Orb, 1, Vb(b), 3056, false);
      s.Pos = at; s.R0 = r0; s.R1 = r1; s.Life = life * FxScale.Life;
      s.Col = c; s.Col2 = core; s.Fade = 0.3f;
      s.Mat.SetFloat("_Power", power); s.Mat.SetFloat("_Core", coreK);
      return s;
    }

    public FxShape Shell(Vector3 at, Color c, Color c2, float r, float h, float life, FxBlend b = FxBlend.Normal)
    {
      var s = Get(Shape.Shell, 1, Vb(b), 3054, false);
      s.Pos = at; s.R0 = s.R1 = r; s.H0 = s.H1 = h;
      s.Life = life * FxScale.Life; s.Col = c; s.Col2 = c2; s.Fade = 0.25f;
      s.Mat.SetFloat("_Power", 1.4f); s.Mat.SetFloat("_Core", 0.35f);
      return s;
    }

    public FxShape Pillar(Vector3 at, Color c, Color core, float r, float h, float life, FxBlend b = FxBlend.Add)
    {
      var s = Get(Shape.Pillar, 2, Vb(b), 3051, false);
      // Starts at 20% height and full radius, and eases to full height at 40% radius, so the
      // column grows up while narrowing.
      s.Pos = at; s.R0 = r; s.R1 = r * 0.4f; s.H0 = h * 0.2f; s.H1 = h;
      s.Life = life * FxScale.Life; s.Col = c; s.Col2 = core;
      s.GrowEase = Grow.OutCubic;
      s.Mat.SetVector("_Scroll", new Vector4(0f, -1.4f, 0f, 0f));
      s.Mat.SetFloat("_Noise", 0.6f);
      return s;
    }

    public FxShape Spike(Vector3 at, Vector3 up, Color c, Color c2, float r, float h, float life, FxBlend b = FxBlend.Normal)
    {
      var s = Get(Shape.Spike, 1, Vb(b), 3053, false);
      // Height starts at 0.01 and eases with OutBack, which overshoots the final height before
      // settling.
      s.Pos = at; s.Up = up.normalized; s.R0 = s.R1 = r; s.H0 = 0.01f; s.H1 = h;
      s.Life = life * FxScale.Life; s.Col = c; s.Col2 = c2;
      s.GrowEase = Grow.OutBack; s.Fade = 0.3f;
      s.Mat.SetFloat("_Power", 1.2f); s.Mat.SetFloat("_Core", 0.6f);
      // Depth writing is turned on only for the Normal blend; the other blends leave it off as Get
      // set it.
      s.Mat.SetFloat("_ZWrite", b == FxBlend.Normal ? 1f : 0f);
      return s;
    }

    public FxShape Vortex(Vector3 at, Vector3 normal, Color c, Color c2, float r0, float r1, float life, float spin, FxBlend b = FxBlend.Add)
    {
      var s = Get(Shape.Vortex, 4, Vb(b), 3055, false);
      s.Pos = at; s.Up = normal.normalized; s.R0 = r0; s.R1 = r1;
      s.Life = life * FxScale.Life; s.Col = c; s.Col2 = c2; s.Spin = spin; s.Fade = 0.3f;
      // Besides the spin angle added each tick, the material gets a fixed ring band, noise level
      // and scroll vector.
      s.Mat.SetVector("_Ring", new Vector4(0.62f, 0.4f, 0f, 0f));
      s.Mat.SetFloat("_Noise", 0.8f);
      s.Mat.SetVector("_Scroll", new Vector4(0.6f, 0.3f, 0f, 0f));
      return s;
    }

    public FxShape Beam(Vector3 a, Vector3 b, Color c, Color core, float width, float life, FxBlend bl = FxBlend.Add)
    {
      // R0 and R1 are set to 1 so the shared growth step in Tick yields a steady scale; the beam's
      // width comes from Width.
      var s = Get(Shape.Beam, 2, Vb(bl), 3058, true);
      s.A = a; s.B = b; s.Width = width; s.Life = life * FxScale.Life;
      s.Col = c; s.Col2 = core; s.Fade = 0.35f;
      s.R0 = s.R1 = 1f;
      s.Mat.SetVector("_Scroll", new Vector4(-3.2f, 0f, 0f, 0f));
      s.Mat.SetFloat("_Noise", 0.55f);
      return s;
    }

    public FxShape Bolt(Vector3 a, Vector3 b, Color c, Color core, float width, float life, int forks = 2, float jag = 0.32f, float reseed = 0.05f)
    {
      // Always additive, whatever the caller wants; forks, jag and reseed control the shape
      // BuildBolt draws.
      var s = Get(Shape.Bolt, 2, ValeBlend.Add, 3059, true);
      s.A = a; s.B = b; s.Width = width; s.Life = life * FxScale.Life;
      s.Col = c; s.Col2 = core; s.Forks = forks; s.Jag = jag;
      // ReseedT starts at zero, so the first Tick builds the bolt straight away.
      s.Reseed = reseed; s.ReseedT = 0f; s.Fade = 0.3f;
      s.Mat.SetFloat("_Noise", 0.15f);
      return s;
    }

    public FxShape Trail(Func<Vector3> track, Color c, Color core, float width, float life, float step = 0.016f)
    {
      var s = Get(Shape.Trail, 2, ValeBlend.Add, 3057, true);
      s.Track = track; s.Width = width; s.Life = life * FxScale.Life; s.Col = c; s.Col2 = core;
      // Fade 1 with A0 and A1 both 1 keeps opacity at 1 for the whole life; the fade along the
      // trail comes from vertex alpha in AppendStrip instead.
      s.TrailStep = step; s.TrailAcc = 0f; s.TrailN = 0; s.Fade = 1f;
      s.A0 = 1f; s.A1 = 1f;
      s.Mat.SetFloat("_Noise", 0.2f);
      return s;
    }

    // ---------------------------------------------------------------------

    public void Clear()
    {
      // Kills live entries but keeps them in the pool for reuse.
      foreach (var s in _all) if (s.Alive) s.Kill();
    }

    /// <summary>Move every shape and rebuild the dynamic meshes.</summary>
    public void Tick(float dt, Camera cam)
    {
      // Without a camera, ribbons and billboards face the world origin.
      var camPos = cam != null ? cam.transform.position : Vector3.zero;
      // The renderer switch runs only when the flag changes, not every frame.
      if (Hidden != _hiddenOn)
      {
        _hiddenOn = Hidden;
        for (int i = 0; i < _all.Count; i++)
          if (_all[i].Mr != null) _all[i].Mr.enabled = !Hidden;
      }
      for (int n = 0; n < _all.Count; n++)
      {
        var s = _all[n];
        if (!s.Alive) continue;
        s.Age += dt;
        // An entry whose age reaches its life is killed before anything else is computed, so zero
        // or negative life ends it on its first tick.
        if (s.Age >= s.Life) { s.Kill(); continue; }
        float t = s.Age / s.Life;
        // With GrowTime above zero, growth completes after GrowTime seconds; otherwise it spans
        // the whole life through t.
        float g = EaseK(s.GrowEase, s.GrowTime > 0f ? Mathf.Clamp01(s.Age / s.GrowTime) : t);
        float k = FxScale.W * s.SizeK;
        // With R0 1, R1 3 and OutCubic at t 0.5, g is 0.875 and r is 2.75 before the global and
        // per-shape size factors.
        float r = Mathf.Lerp(s.R0, s.R1, g) * k;
        float h = Mathf.Lerp(s.H0, s.H1, g) * k;
        float fadeIn = 1f - s.Fade;
        // Opacity holds at A0 until the last Fade share of life, then eases linearly to A1; with
        // Fade 0.6 at t 0.7, (0.7 - 0.4) / 0.6 = 0.5, so opacity is halfway. The Max keeps a zero
        // Fade from dividing by zero.
        float a = t < fadeIn ? s.A0 : Mathf.Lerp(s.A0, s.A1, (t - fadeIn) / Mathf.Max(0.0001f, s.Fade));
        s.Angle += s.Spin * dt;
        if (s.RiseSpeed != 0f) s.Pos += s.Up * s.RiseSpeed * k * dt;
        // Following a transform overrides any rise applied on the line above.
        if (s.Follow != null) s.Pos = s.Follow.position + s.FollowOffset;
        // The callback may kill the entry; if it does, the entry is skipped before its transform
        // and colours are touched.
        if (s.OnTick != null) { s.OnTick(s, t); if (!s.Alive) continue; }

        var tr = s.Go.transform;
        switch (s.Kind)
        {
          case Shape.Ring:
          case Shape.Disc:
          case Shape.Vortex:
          {
            tr.position = s.Pos;
            // Turns the mesh's up axis onto the entry's normal, then applies the spin around that
            // axis.
            tr.rotation = Quaternion.FromToRotation(Vector3.up, s.Up) * Quaternion.AngleAxis(s.Angle, Vector3.up);
            // The disc quad is built in the XY plane, so this extra quarter turn lays it into the
            // ring's XZ plane.
            if (s.Kind == Shape.Disc) tr.rotation *= Quaternion.AngleAxis(90f, Vector3.right);
            tr.localScale = new Vector3(r, r, r);
          } break;
          case Shape.Glyph:
          {
            // billboard toward the camera unless laid flat
            tr.position = s.Pos;
            // Looks along the camera-to-glyph line with the camera's up, then spins within the
            // glyph's own plane; flat glyphs lie in the ground plane and spin about world up.
            if (s.CameraFacing && cam != null)
              tr.rotation = Quaternion.LookRotation(tr.position - camPos, cam.transform.up) * Quaternion.AngleAxis(s.Angle, Vector3.forward);
            else
              tr.rotation = Quaternion.AngleAxis(s.Angle, Vector3.up) * Quaternion.AngleAxis(90f, Vector3.right);
            tr.localScale = new Vector3(r, r, r);
          } break;
          case Shape.Dome:
          case Shape.Orb:
          {
            tr.position = s.Pos;
            tr.rotation = Quaternion.AngleAxis(s.Angle, Vector3.up);
            // Only domes take Stretch, which scales height against radius.
            tr.localScale = new Vector3(r, r * (s.Kind == Shape.Dome ? s.Stretch : 1f), r);
          } break;
          case Shape.Shell:
          {
            tr.position = s.Pos; tr.rotation = Quaternion.AngleAxis(s.Angle, Vector3.up);
            tr.localScale = new Vector3(r, h, r);
          } break;
          case Shape.Pillar:
          case Shape.Spike:
          {
            tr.position = s.Pos;
            tr.rotation = Quaternion.FromToRotation(Vector3.up, s.Up) * Quaternion.AngleAxis(s.Angle, Vector3.up);
            tr.localScale = new Vector3(r, h, r);
          } break;
          case Shape.Beam:
          {
            BuildRibbon(s, cam, s.A, s.B, 1, 0f);
            // Ribbon vertices are written in world positions, so the object transform is reset to
            // the origin with no rotation and unit scale.
            tr.position = Vector3.zero; tr.rotation = Quaternion.identity; tr.localScale = Vector3.one;
          } break;
          case Shape.Bolt:
          {
            s.ReseedT -= dt;
            // The bolt is rebuilt only every Reseed seconds, so its jagged shape holds between
            // rebuilds rather than changing every frame.
            if (s.ReseedT <= 0f) { s.ReseedT = s.Reseed; BuildBolt(s, cam); }
            tr.position = Vector3.zero; tr.rotation = Quaternion.identity; tr.localScale = Vector3.one;
          } break;
          case Shape.Trail:
          {
            BuildTrail(s, cam, dt);
            tr.position = Vector3.zero; tr.rotation = Quaternion.identity; tr.localScale = Vector3.one;
          } break;
        }

        // The block is copied into the renderer on SetPropertyBlock, so one instance can be reused
        // for every entry.
        _mpb.Clear();
        _mpb.SetColor(IdColor, s.Col);
        _mpb.SetColor(IdColor2, s.Col2);
        _mpb.SetFloat(IdOpacity, a);
        s.Mr.SetPropertyBlock(_mpb);
      }
    }

    /// <summary>
    /// Maps progress k from 0 to 1 onto growth progress; every curve starts at 0 and ends at 1. At
    /// k 0.5, OutQuad gives 0.75 and OutCubic gives 0.875.
    /// </summary>
    private static float EaseK(Grow e, float k)
    {
      switch (e)
      {
        case Grow.Linear: return k;
        case Grow.OutQuad: return 1f - (1f - k) * (1f - k);
        case Grow.OutCubic: { float a = 1f - k; return 1f - a * a * a; }
        // Overshoots past 1 before settling, so sizes briefly exceed R1 and H1.
        case Grow.OutBack: { const float a = 1.70158f; float t = k - 1f; return 1f + (a + 1f) * t * t * t + a * t * t; }
        case Grow.InQuad: return k * k;
        // Ease-in-out quadratic for any other value: at k 0.25 it gives 0.125, and at k 0.75 it
        // gives 0.875.
        default: return k < 0.5f ? 2f * k * k : 1f - (-2f * k + 2f) * (-2f * k + 2f) / 2f;
      }
    }

    // ---------------------------------------------------------------------
    // ribbons: camera-facing quad strips

    private void BuildRibbon(FxShape s, Camera cam, Vector3 a, Vector3 b, int segs, float jag)
    {
      // A straight two-point strip of uniform width and alpha; only the endpoints and the width
      // are used.
      _pts[0] = a; _pts[1] = b;
      Emit(s.Dyn, cam, _pts, 2, s.Width * (FxScale.W * s.SizeK), 0f, true);
    }

    private void BuildBolt(FxShape s, Camera cam)
    {
      // Twelve segments give 13 points, well within _pts and the scratch buffers.
      int segs = 12;
      var a = s.A; var b = s.B;
      var d = b - a; float len = d.magnitude;
      var fwd = len > 0.0001f ? d / len : Vector3.up;
      var toCam = cam != null ? cam.transform.forward : Vector3.forward;
      // Side and alt form a frame across the bolt direction, relative to the camera's view
      // direction. The bolt jitters mostly sideways on screen and half as much in depth.
      var side = Vector3.Cross(fwd, toCam).normalized;
      var alt = Vector3.Cross(side, fwd).normalized;
      int vcount = 0, tcount = 0;
      for (int i = 0; i <= segs; i++)
      {
        float f = i / (float)segs;
        var p = a + d * f;
        float wobble = Mathf.Sin(f * Mathf.PI);
        // Sin(f * PI) is zero at both ends, so the endpoints stay pinned. For a bolt 10 long with
        // jag 0.32, the sideways offset reaches at most 0.384 at the middle.
        var off = (side * (R() * 2f - 1f) + alt * (R() * 2f - 1f) * 0.5f) * s.Jag * len * 0.12f * wobble;
        _pts[i] = p + off;
      }
      AppendStrip(cam, _pts, segs + 1, s.Width * (FxScale.W * s.SizeK), ref vcount, ref tcount, 1f);
      // side arcs that dead-end
      for (int k = 0; k < s.Forks; k++)
      {
        // Fork roots are drawn from points 2 through 9, which keeps branches off the endpoints.
        // Each branch runs 12% to 30% of the bolt length over five points, at 55% width and 0.7
        // alpha.
        int at = 2 + _r.Next(segs - 4);
        var branch = (fwd + side * (R() * 2f - 1f) * 1.2f + alt * (R() * 1.4f - 0.2f)).normalized;
        float ll = len * (0.12f + 0.18f * R());
        for (int j = 0; j < 5; j++)
          _fork[j] = _pts[at] + branch * ll * (j / 4f) + side * (R() * 2f - 1f) * ll * 0.12f;
        AppendStrip(cam, _fork, 5, s.Width * (FxScale.W * s.SizeK) * 0.55f, ref vcount, ref tcount, 0.7f);
      }
      // Forks are appended to the same buffers after the main strip, so the whole bolt goes into
      // the mesh in one upload.
      s.Dyn.Clear(false);
      s.Dyn.SetVertices(_rv, 0, vcount);
      s.Dyn.SetUVs(0, _ruv, 0, vcount);
      s.Dyn.SetColors(_rc, 0, vcount);
      s.Dyn.SetTriangles(_rt, 0, tcount, 0, false);
      // The bounds are centred between the endpoints and padded by 4 beyond the length, enough to
      // cover the jitter and forks.
      s.Dyn.bounds = new Bounds((a + b) * 0.5f, Vector3.one * (len + 4f));
    }

    private void BuildTrail(FxShape s, Camera cam, float dt)
    {
      // Without a tracking delegate, the trail keeps its existing points and just redraws them.
      if (s.Track != null)
      {
        s.TrailAcc += dt;
        var head = s.Track();
        // A new point is recorded on the first sample and then once every TrailStep seconds. When
        // the buffer is full, the oldest point is shifted out. Between samples, the newest point
        // is moved onto the head, so the tip follows smoothly.
        if (s.TrailN == 0 || s.TrailAcc >= s.TrailStep)
        {
          s.TrailAcc = 0f;
          if (s.TrailN < s.TrailPts.Length) s.TrailPts[s.TrailN++] = head;
          else { Array.Copy(s.TrailPts, 1, s.TrailPts, 0, s.TrailPts.Length - 1); s.TrailPts[s.TrailPts.Length - 1] = head; }
        }
        else s.TrailPts[s.TrailN - 1] = head;
      }
      // A strip needs at least two points; until then, the mesh is emptied so that nothing is
      // drawn.
      if (s.TrailN < 2) { s.Dyn.Clear(false); return; }
      Emit(s.Dyn, cam, s.TrailPts, s.TrailN, s.Width * (FxScale.W * s.SizeK), 0f, false);
    }

    /// <summary>Camera-facing quad strip along a polyline, tapered and faded along its length unless uniform.</summary>
    private void Emit(Mesh m, Camera cam, Vector3[] pts, int n, float width, float a, bool uniform)
    {
      int vc = 0, tc = 0;
      // Uniform strips keep full width and alpha; otherwise the strip tapers and fades toward its
      // first point.
      AppendStrip(cam, pts, n, width, ref vc, ref tc, 1f, !uniform);
      m.Clear(false);
      m.SetVertices(_rv, 0, vc); m.SetUVs(0, _ruv, 0, vc); m.SetColors(_rc, 0, vc);
      m.SetTriangles(_rt, 0, tc, 0, false);
      var mid = pts[0];
      for (int i = 1; i < n; i++) mid += pts[i];
      mid /= n;
      // The bounds are a fixed 60-unit cube around the average point, not the strip's actual
      // extent.
      m.bounds = new Bounds(mid, Vector3.one * 60f);
    }

    private void AppendStrip(Camera cam, Vector3[] pts, int n, float width, ref int vcount, ref int tcount, float alpha, bool taper = false)
    {
      var camPos = cam != null ? cam.transform.position : Vector3.zero;
      for (int i = 0; i < n; i++)
      {
        // Points beyond the 260-vertex scratch capacity are silently dropped.
        if (vcount + 2 > _rv.Length) break;
        var p = pts[i];
        // Each point faces its next point; the last one reuses the direction from the previous
        // point, so callers pass at least two points.
        var forward = i < n - 1 ? pts[i + 1] - p : p - pts[i - 1];
        var toCam = (p - camPos).normalized;
        var side = Vector3.Cross(forward, toCam).normalized;
        // Tapered strips go from 15% width at the first point to full width at the last; alpha
        // likewise rises from 0 to the given alpha.
        float f = taper ? Mathf.Lerp(0.15f, 1f, i / (float)Mathf.Max(1, n - 1)) : 1f;
        float w = width * f * 0.5f;
        float along = i / (float)Mathf.Max(1, n - 1);
        _rv[vcount] = p - side * w; _ruv[vcount] = new Vector2(along, 0f);
        _rc[vcount] = new Color(1f, 1f, 1f, taper ? along * alpha : alpha);
        _rv[vcount + 1] = p + side * w; _ruv[vcount + 1] = new Vector2(along, 1f);
        _rc[vcount + 1] = _rc[vcount];
        if (i > 0 && tcount + 6 <= _rt.Length)
        {
          // o is the previous point pair, so the two triangles join the previous pair (o, o+1) to
          // the current pair (o+2, o+3).
          int o = vcount - 2;
          _rt[tcount++] = o; _rt[tcount++] = o + 1; _rt[tcount++] = o + 3;
          _rt[tcount++] = o; _rt[tcount++] = o + 3; _rt[tcount++] = o + 2;
        }
        vcount += 2;
      }
    }

    // ---------------------------------------------------------------------

    private static void SetUvRect(FxShape s, Spr glyph)
    {
      // The code uses the atlas rect's z and w as the tiling and its x and y as the offset.
      var uv = FxAtlas.Uv(glyph);
      // xy = tile, zw = offset
      s.Mat.SetVector("_MainTex_ST", new Vector4(uv.z, uv.w, uv.x, uv.y));
    }

    // geometry

    private static Mesh RingMesh(int seg, float inner, float outer)
    {
      var m = new Mesh { name = "fx-ring" };
      // seg + 1 vertex pairs repeat the first angle at the end, so u runs from 0 to 1 without
      // wrapping back across the seam.
      var v = new Vector3[(seg + 1) * 2];
      var uv = new Vector2[v.Length];
      var col = new Color[v.Length];
      var t = new int[seg * 6];
      var nrm = new Vector3[v.Length];
      for (int i = 0; i <= seg; i++)
      {
        float a = i / (float)seg * Mathf.PI * 2f;
        float c = Mathf.Cos(a), sn = Mathf.Sin(a);
        v[i * 2] = new Vector3(c * inner, 0f, sn * inner);
        v[i * 2 + 1] = new Vector3(c * outer, 0f, sn * outer);
        uv[i * 2] = new Vector2(i / (float)seg, 0f);
        uv[i * 2 + 1] = new Vector2(i / (float)seg, 1f);
        col[i * 2] = col[i * 2 + 1] = Color.white;
        nrm[i * 2] = nrm[i * 2 + 1] = Vector3.up;
      }
      for (int i = 0; i < seg; i++)
      {
        int o = i * 2, tt = i * 6;
        // Each segment is a quad from the inner and outer vertices at this angle and the next,
        // lying flat in XZ with normals facing up.
        t[tt] = o; t[tt + 1] = o + 2; t[tt + 2] = o + 1;
        t[tt + 3] = o + 1; t[tt + 4] = o + 2; t[tt + 5] = o + 3;
      }
      m.vertices = v; m.uv = uv; m.colors = col; m.normals = nrm; m.triangles = t;
      m.RecalculateBounds();
      return m;
    }

    private static Mesh QuadMesh(bool disc)
    {
      var m = new Mesh { name = disc ? "fx-disc" : "fx-quad" };
      // A unit quad in the XY plane facing -Z, so a glyph scaled by r is r wide.
      m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f) };
      m.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
      m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
      m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
      m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
      if (disc)
      {
        var v = m.vertices;
        // The disc quad is doubled to span -1 to 1, so a scale of r gives radius r like the ring.
        for (int i = 0; i < 4; i++) v[i] = v[i] * 2f;
        m.vertices = v;
      }
      m.RecalculateBounds();
      return m;
    }

    private static Mesh SphereMesh(int lon, int lat, bool hemi)
    {
      var m = new Mesh { name = hemi ? "fx-dome" : "fx-orb" };
      // An extra row and column repeat the first latitude and longitude so UVs reach 1. Row 0 is
      // the top pole, where every vertex in the row sits at the same point.
      int rows = lat + 1, cols = lon + 1;
      var v = new Vector3[rows * cols];
      var nrm = new Vector3[v.Length];
      var uv = new Vector2[v.Length];
      var col = new Color[v.Length];
      var t = new List<int>();
      for (int i = 0; i < rows; i++)
      {
        for (int j = 0; j < cols; j++)
        {
          float pitch = i / (float)lat;
          // The hemisphere stops at the equator, while the full sphere runs to the bottom pole; on
          // a unit sphere, each position doubles as its normal.
          float pl = hemi ? pitch * Mathf.PI * 0.5f : pitch * Mathf.PI;
          float ya = j / (float)lon * Mathf.PI * 2f;
          var p = new Vector3(Mathf.Sin(pl) * Mathf.Cos(ya), Mathf.Cos(pl), Mathf.Sin(pl) * Mathf.Sin(ya));
          int k = i * cols + j;
          v[k] = p; nrm[k] = p;
          uv[k] = new Vector2(j / (float)lon, pitch);
          col[k] = Color.white;
        }
      }
      for (int i = 0; i < lat; i++)
        for (int j = 0; j < lon; j++)
        {
          // b is the vertex directly below a in the next row, and the two triangles fill the cell
          // between them.
          int a = i * cols + j, b = a + cols;
          t.Add(a); t.Add(b); t.Add(a + 1);
          t.Add(a + 1); t.Add(b); t.Add(b + 1);
        }
      m.vertices = v; m.normals = nrm; m.uv = uv; m.colors = col; m.triangles = t.ToArray();
      m.RecalculateBounds();
      return m;
    }

    private static Mesh CylinderMesh(int seg, bool capped)
    {
      var m = new Mesh { name = "fx-pillar" };
      var v = new Vector3[(seg + 1) * 2];
      var nrm = new Vector3[v.Length];
      var uv = new Vector2[v.Length];
      var col = new Color[v.Length];
      var t = new int[seg * 6];
      // An open tube of unit radius from height 0 to 1, with no caps; u runs along the height and
      // v around the tube.
      for (int i = 0; i <= seg; i++)
      {
        float a = i / (float)seg * Mathf.PI * 2f;
        float c = Mathf.Cos(a), sn = Mathf.Sin(a);
        v[i * 2] = new Vector3(c, 0f, sn);
        v[i * 2 + 1] = new Vector3(c, 1f, sn);
        nrm[i * 2] = nrm[i * 2 + 1] = new Vector3(c, 0f, sn);
        uv[i * 2] = new Vector2(0f, i / (float)seg);
        uv[i * 2 + 1] = new Vector2(1f, i / (float)seg);
        col[i * 2] = Color.white;
        // Top vertices carry alpha 0.15, so the column fades toward its top.
        col[i * 2 + 1] = new Color(1f, 1f, 1f, 0.15f);
      }
      for (int i = 0; i < seg; i++)
      {
        int o = i * 2, tt = i * 6;
        t[tt] = o; t[tt + 1] = o + 1; t[tt + 2] = o + 2;
        t[tt + 3] = o + 2; t[tt + 4] = o + 1; t[tt + 5] = o + 3;
      }
      m.vertices = v; m.normals = nrm; m.uv = uv; m.colors = col; m.triangles = t;
      m.RecalculateBounds();
      return m;
    }

    private static Mesh SpikeMesh(int sides)
    {
      var m = new Mesh { name = "fx-spike" };
      var v = new List<Vector3>(); var nrm = new List<Vector3>(); var uv = new List<Vector2>();
      var col = new List<Color>(); var t = new List<int>();
      // One triangle per side from the base ring to an apex at height 1. Each triangle has its own
      // vertices so it keeps a flat normal. The base is left open.
      for (int i = 0; i < sides; i++)
      {
        float a = i / (float)sides * Mathf.PI * 2f;
        float b = (i + 1) / (float)sides * Mathf.PI * 2f;
        var p0 = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        var p1 = new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b));
        var apex = new Vector3(0f, 1f, 0f);
        var fn = Vector3.Cross(p1 - p0, apex - p0).normalized;
        // The normal is flipped if it points toward the axis, so every face normal points outward.
        if (Vector3.Dot(fn, p0 + p1) < 0f) fn = -fn;
        int o = v.Count;
        v.Add(p0); v.Add(p1); v.Add(apex);
        nrm.Add(fn); nrm.Add(fn); nrm.Add(fn);
        uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(0.5f, 1f));
        col.Add(Color.white); col.Add(Color.white); col.Add(Color.white);
        t.Add(o); t.Add(o + 2); t.Add(o + 1);
      }
      m.SetVertices(v); m.SetNormals(nrm); m.SetUVs(0, uv); m.SetColors(col); m.SetTriangles(t, 0);
      m.RecalculateBounds();
      return m;
    }

    private static Mesh IcoMesh()
    {
      // A faceted sphere: every triangle gets its own flat normal
      var m = SphereMesh(10, 6, false);
      // Unwelds a 10-by-6 sphere so every triangle gets its own three vertices. That gives 120
      // triangles and 360 vertices, each with a flat outward normal and a constant mid-texture UV.
      var v = m.vertices;
      var idx = m.triangles;
      var nv = new Vector3[idx.Length];
      var nn = new Vector3[idx.Length];
      var nu = new Vector2[idx.Length];
      var nc = new Color[idx.Length];
      var nt = new int[idx.Length];
      for (int i = 0; i < idx.Length; i += 3)
      {
        var p0 = v[idx[i]]; var p1 = v[idx[i + 1]]; var p2 = v[idx[i + 2]];
        var n = Vector3.Cross(p1 - p0, p2 - p0).normalized;
        // The flip makes the normal point away from the sphere's centre, whatever the winding.
        if (Vector3.Dot(n, p0 + p1 + p2) < 0f) n = -n;
        nv[i] = p0; nv[i + 1] = p1; nv[i + 2] = p2;
        nn[i] = nn[i + 1] = nn[i + 2] = n;
        nu[i] = nu[i + 1] = nu[i + 2] = new Vector2(0.5f, 0.5f);
        nc[i] = nc[i + 1] = nc[i + 2] = Color.white;
        nt[i] = i; nt[i + 1] = i + 1; nt[i + 2] = i + 2;
      }
      // The temporary smooth sphere is destroyed once its vertices have been copied.
      UnityEngine.Object.DestroyImmediate(m);
      var flat = new Mesh { name = "fx-shell" };
      flat.vertices = nv; flat.normals = nn; flat.uv = nu; flat.colors = nc; flat.triangles = nt;
      flat.RecalculateBounds();
      return flat;
    }

    public void Dispose()
    {
      // Releases every material and dynamic mesh, then the shared meshes, and finally the root
      // object that parents all entry GameObjects.
      foreach (var s in _all)
      {
        if (s.Mat != null) ArenaUtil.Kill(s.Mat);
        if (s.Dyn != null) ArenaUtil.Kill(s.Dyn);
      }
      foreach (var m in _static.Values) if (m != null) ArenaUtil.Kill(m);
      if (_root != null) ArenaUtil.Kill(_root.gameObject);
    }
  }
}

/*
 * Drives two pieces of the Wilds' live presentation. SkyFx builds one mesh of 480 quads. Every
 * vertex sits at the origin and carries only a corner offset and hashed per-particle values, so
 * the material's shader must place and expand them. Each Update reads the sim weather, eases it,
 * writes the stage's weather inputs and a set of shader globals, and enables the renderer only
 * while a precipitation layer is active. Release puts the stage and globals back to neutral.
 * WildWebView is a static single instance, rebuilt whenever the shared state object changes; each
 * Frame maps living animals onto fixed slots, eases their positions and headings, and issues
 * immediate DrawMesh calls for them and for dens.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View.Stage;
using Buddies.Habitat.Kit;
using UnityEngine;
using Buddies.Habitat.Stage;
using ValeStage = Buddies.Habitat.Stage.ValeStage;
using Buddies.Habitat.Live;

namespace Buddies.Evolution.View.Live
{
    /// <summary>Whole-world weather presentation for the Vale Wilds.  The weather is read from
    /// the shared sim state each frame, eased, and pushed to shader globals and to the stage.
    ///
    /// Two precipitation layers (the current kind and the next) cross-fade by the weather's
    /// blend; a single particle pool draws both.</summary>
    public sealed class SkyFx : IDisposable
    {
        /// <summary>Size of the precipitation particle pool.</summary>
        public const int POOL = 480;
        /// <summary>Half-size of the precipitation box around the camera's ground point.</summary>
        private const float BOX = 34f;
        /// <summary>
        /// Height of the precipitation box, sent as the x component of the IdBoxH global.
        /// </summary>
        private const float BOX_H = 18f;
        /// <summary>Easing rate per second for the weather values.</summary>
        private const float EASE = 0.6f;

        /// <summary>
        /// Parent object for the renderer; Show toggles it and Dispose destroys it.
        /// </summary>
        private readonly Transform _root;
        /// <summary>
        /// Objects this instance creates: the mesh, plus whatever ValeMats.Make registers here.
        /// Dispose destroys each of them.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        private readonly Material _mat;
        private readonly Mesh _mesh;
        private readonly UnityEngine.MeshRenderer _r;
        /// <summary>
        /// Eased weather values that Update moves toward the sim's targets; _dim starts at 1, the
        /// neutral value Release also gives the stage.
        /// </summary>
        private float _wet;
        private float _wind;
        private float _dim = 1f;
        private float _mist;
        /// <summary>
        /// Mirrors the root's active state, which starts true; Update also reads it to decide
        /// whether to enable the renderer.
        /// </summary>
        private bool _shown = true;
        /// <summary>
        /// When set, the next Update copies the targets directly instead of easing toward them;
        /// Release sets it again.
        /// </summary>
        private bool _first = true;
        private UnityEngine.Vector2 _dir = new UnityEngine.Vector2(1, 0);

        /// <summary>The current weather as read from the sim.</summary>
        public WeatherNow Now;
        public float Wet01 { get { return _wet; } }
        public float Wind01 { get { return _wind; } }
        public float Dim { get { return _dim; } }
        public float Mist01 { get { return _mist; } }
        /// <summary>
        /// Precipitation mode of the current-kind layer, or 0 when that layer's density is at most
        /// 1e-3.
        /// </summary>
        public int ModeA { get; private set; }
        /// <summary>
        /// Same for the next-kind layer; it is also 0 when that layer was merged into layer A.
        /// </summary>
        public int ModeB { get; private set; }
        /// <summary>
        /// 1 only when the pool is both shown and enabled, since the whole pool is a single
        /// renderer.
        /// </summary>
        public int Draws { get { return _shown && _r.enabled ? 1 : 0; } }
        /// <summary>
        /// Always 960 (two triangles per pool quad), however many particles are active.
        /// </summary>
        public int Tris { get { return POOL * 2; } }
        /// <summary>
        /// Estimate of active particles: 240 times the summed density of the active layers.
        /// </summary>
        public int Particles { get; private set; }

        public SkyFx(Transform parent, ValeWorld W, UnityEngine.Texture glyphs)
        {
            _root = new UnityEngine.GameObject("vale-wilds-sky").transform;
            _root.SetParent(parent, false);
            // Render queue 2723 with additive glow and culling off, so quads are visible from
            // either side.
            _mat = ValeMats.Make("ValeWildsFx", "wilds-sky", 2723,
                ValeBlend.AddGlow, true, false, UnityEngine.Rendering.CullMode.Off, _owned);
            _mat.SetFloat(ValeIds.Mode, 2f);
            _mat.SetFloat(ValeIds.Opacity, 1f);
            _mat.SetVector(ValeIds.Color, UnityEngine.Vector4.one);
            // The glyph texture is optional; when it is null the material's main texture is left
            // unset.
            if (glyphs != null) _mat.SetTexture(ValeIds.MainTex, glyphs);

            // The first two arguments match four vertices and six indices for each pool particle.
            var buf = new WildsBuf(POOL * 4, POOL * 6, false, 3);
            UnityEngine.Color32 call = new UnityEngine.Color32(255, 255, 255, 255);
            for (int i = 0; i < POOL; i++)
            {
                // The particle index is the hash seed, so every build produces the same spawn
                // values.
                uint s = (uint)i;
                // Per-particle hashed spawn values; the first component of d1 alternates 0/1.
                var d0 = new UnityEngine.Vector4(WildsLook.H01(s, 0x5C1), WildsLook.H01(s, 0x5C2),
                    WildsLook.H01(s, 0x5C3), 0f);
                var d1 = new UnityEngine.Vector4(i & 1, WildsLook.H01(s, 0x5C4),
                    WildsLook.H01(s, 0x5C5), WildsLook.H01(s, 0x5C6));
                // Index of this quad's first vertex, which Quad uses to join the four vertices
                // below into two triangles.
                int b = buf.Count;
                // All four vertices share position, normal, colour and spawn data; only the corner
                // offset, running (-1,-1), (1,-1), (1,1), (-1,1), tells them apart.
                buf.V(UnityEngine.Vector3.zero, UnityEngine.Vector3.up, call, new UnityEngine.Vector4(-1, -1, 0, 0), d0, d1);
                buf.V(UnityEngine.Vector3.zero, UnityEngine.Vector3.up, call, new UnityEngine.Vector4(1, -1, 0, 0), d0, d1);
                buf.V(UnityEngine.Vector3.zero, UnityEngine.Vector3.up, call, new UnityEngine.Vector4(1, 1, 0, 0), d0, d1);
                buf.V(UnityEngine.Vector3.zero, UnityEngine.Vector3.up, call, new UnityEngine.Vector4(-1, 1, 0, 0), d0, d1);
                buf.Quad(b);
            }
            // Registered in _owned so Dispose destroys it.
            _mesh = new Mesh();
            _mesh.name = "wilds-sky";
            _owned.Add(_mesh);
            // Bounds are passed explicitly because bounds computed from the all-zero vertices
            // would be a point. For example, a Span of 100 gives a 280 by 60 by 280 box centred at
            // (0, 10, -Cz).
            float span = (float)W.Span * 2f + 80f;
            buf.Into(_mesh, UnityEngine.MeshTopology.Triangles,
                new UnityEngine.Bounds(new UnityEngine.Vector3(0, 10, -(float)W.Cz), new UnityEngine.Vector3(span, 60, span)));
            _r = WildsLook.Renderer(_root, "wilds-sky", _mesh, _mat);
            _r.enabled = false;   // hidden until an Update finds a precipitation mode
        }

        /// <summary>
        /// Does nothing when the state is unchanged. Hiding takes effect at once; showing
        /// re-enables the renderer only at the next Update.
        /// </summary>
        public void Show(bool on)
        {
            if (on == _shown) return;
            _shown = on;
            _root.gameObject.SetActive(on);
        }

        /// <summary>One frame of weather presentation.  <paramref name="stage"/> may be null;
        /// the shader globals are still set.</summary>
        public void Update(float dt, float t, ValeShared v, ValeStage stage, UnityEngine.Camera cam,
            int theme, bool shed)
        {
            // Without wilds data, nothing is updated, not even the shader globals.
            if (v == null || v.Wilds == null) return;
            // Kept public so other code can read the raw weather for this tick.
            Now = Weather.At(v, v.Tick);
            // Byte blend to 0..1; for example, 128 gives about 0.502, an even mix of the two
            // kinds.
            float bl = Now.Blend / 255f;
            // Kind indices are clamped to 0..7 before they index DIM and MIST.
            int k = UnityEngine.Mathf.Clamp(Now.Kind, 0, 7);
            int nx = UnityEngine.Mathf.Clamp(Now.Next, 0, 7);
            float wet = Now.Wet / 255f, wind = Now.Wind / 255f;
            // Dim and mist blend linearly between the current and the next kind.
            float dim = WildsLook.DIM[k] + (WildsLook.DIM[nx] - WildsLook.DIM[k]) * bl;
            float mist = WildsLook.MIST[k] + (WildsLook.MIST[nx] - WildsLook.MIST[k]) * bl;
            // The sign of the wind's y component is flipped when it becomes the view direction.
            var dir = new UnityEngine.Vector2((float)Now.WindDx, (float)-Now.WindDy);
            // The first frame after construction or Release snaps to the targets, so the view does
            // not fade in from defaults.
            if (_first)
            {
                _first = false;
                _wet = wet; _wind = wind; _dim = dim; _mist = mist; _dir = dir;
            }
            else
            {
                // Easing factor per frame, capped at 1. At 60 fps it is about 0.01; a frame of
                // 1.67 s or longer jumps straight to the target.
                float ez = UnityEngine.Mathf.Min(1f, dt * EASE);
                _wet += (wet - _wet) * ez; _wind += (wind - _wind) * ez;
                _dim += (dim - _dim) * ez; _mist += (mist - _mist) * ez;
                _dir += (dir - _dir) * ez;
            }
            if (stage != null)
            {
                // Kinds 3 and 4 count as wet whether they are the current or the next kind.
                bool wetKind = k == 3 || k == 4 || nx == 3 || nx == 4;
                stage.SimWeather = wetKind && _wet > 0.08f && WildsLook.KWeather > 0.001f;
                // For example, eased wet 0.5 gives 0.7; with KWeather 2 the cap of 1.5 applies, so
                // SimRain is 1.05.
                stage.SimRain = UnityEngine.Mathf.Clamp01(_wet * 1.4f) * UnityEngine.Mathf.Min(1.5f, WildsLook.KWeather);
                stage.SimWind = _wind * 1.2f;
                // The direction is normalised only when it is long enough; a near-zero vector
                // becomes zero rather than an unstable unit vector.
                stage.SimWindDir = _dir.sqrMagnitude > 1e-4f ? _dir.normalized : UnityEngine.Vector2.zero;
                // Values within 0.002 of 1 snap to exactly 1, and mist below 0.004 snaps to 0, so
                // a finished fade leaves clean neutral values.
                stage.SimDim = UnityEngine.Mathf.Abs(_dim - 1f) < 0.002f ? 1f : _dim;
                stage.SimMist = _mist < 0.004f ? 0f : _mist;
            }
            // Night factor from the stage, or 0 when there is no stage; it fills the sky global
            // and fades precipitation colours.
            float lamp = stage != null ? stage.Nightness : 0f;
            UnityEngine.Shader.SetGlobalVector(WildsLook.IdSky,
                new UnityEngine.Vector4(_wet, _wind, lamp, WildsLook.KReact));
            // Each kind maps to a precipitation mode for the theme; mode 0 means the layer draws
            // nothing.
            int pa = WildsLook.Precip(k, theme);
            int pb = WildsLook.Precip(nx, theme);
            // The layers cross-fade by blend. For example, with bl 0.25 the current layer keeps
            // 75% of its density and the next gets 25%.
            float da = WildsLook.PrecipDensity(k, Now.Wet) * (1f - bl);
            float db = WildsLook.PrecipDensity(nx, Now.Wet) * bl;
            // Two layers of the same mode merge into one stream.
            if (pa == pb && pa != 0) { da = UnityEngine.Mathf.Max(da + db, 0); db = 0; }
            // Global rain scale: KRainN times KWeather over 240, clamped to 0..1 and halved when
            // shed is set. KRainN 240 with KWeather 1 gives 1, or 0.5 with shed.
            float rain = UnityEngine.Mathf.Clamp01(WildsLook.KRainN * WildsLook.KWeather / 240f)
                * (shed ? 0.5f : 1f);
            da *= rain; db *= rain;
            // Layer A's look: two scalars and a colour for its mode, with the kind-4 flag passed
            // separately.
            WildsLook.PrecipLook(pa, k == 4, out float dA, out float bA, out UnityEngine.Vector4 ca);
            UnityEngine.Shader.SetGlobalVector(WildsLook.IdPA, new UnityEngine.Vector4(pa, da, dA, bA));
            // Colours go through Night so some modes dim after dark.
            UnityEngine.Shader.SetGlobalVector(WildsLook.IdPCA, Night(ca, pa, lamp));
            WildsLook.PrecipLook(pb, nx == 4, out float dB2, out float bB2, out UnityEngine.Vector4 cb);
            UnityEngine.Shader.SetGlobalVector(WildsLook.IdPB, new UnityEngine.Vector4(pb, db, dB2, bB2));
            UnityEngine.Shader.SetGlobalVector(WildsLook.IdPCB, Night(cb, pb, lamp));
            // The reported modes fall to 0 when density is negligible, and the renderer enable
            // below depends on them.
            ModeA = da > 1e-3f ? pa : 0;
            ModeB = db > 1e-3f ? pb : 0;
            // For example, active densities of 0.6 and 0.3 give round(240 × 0.9) = 216.
            Particles = Mathf.RoundToInt(240f * (((ModeA != 0 ? da : 0)
                + (ModeB != 0 ? db : 0))));
            // Wind global = (dir.x, dir.y, wind strength, 0).
            UnityEngine.Shader.SetGlobalVector(WildsLook.IdWind,
                new UnityEngine.Vector4(_dir.x, _dir.y, _wind, 0f));
            // Without a camera, the precipitation box is centred on the world origin.
            UnityEngine.Vector3 fp = cam != null ? GroundPoint(cam) : UnityEngine.Vector3.zero;
            // Box global holds the ground point, lowered by 0.4, with BOX = 34 in w.
            UnityEngine.Shader.SetGlobalVector(WildsLook.IdBox, new UnityEngine.Vector4(fp.x, fp.y - 0.4f, fp.z, BOX));
            UnityEngine.Shader.SetGlobalVector(WildsLook.IdBoxH, new UnityEngine.Vector4(BOX_H, 0, 0, 0));
            // The pool draws only while a precipitation mode is active; clear weather renders nothing.
            _r.enabled = _shown && (ModeA != 0 || ModeB != 0);
        }

        /// <summary>Night fades the alpha of precipitation modes 1, 2, 4 and 8.</summary>
        private static UnityEngine.Vector4 Night(UnityEngine.Vector4 col, int mode, float night)
        {
            // Alpha is scaled by 1 − 0.45 × night; at full night it keeps 55%.
            if (mode == 1 || mode == 2 || mode == 4 || mode == 8) col.w *= 1f - 0.45f * night;
            return col;
        }

        /// <summary>Resets the stage's weather inputs and clears the shader globals.</summary>
        public void Release(ValeStage stage)
        {
            // The stage gets neutral inputs: no weather flag, zero wind and direction, dim 1, no
            // mist.
            if (stage != null)
            {
                stage.SimWeather = false;
                stage.SimRain = -1f;
                stage.SimWind = 0;
                stage.SimWindDir = UnityEngine.Vector2.zero;
                stage.SimDim = 1f;
                stage.SimMist = 0f;
            }
            // Only the sky, mist and two layer globals are zeroed; IdWind, IdBox, IdBoxH and the
            // colour globals keep their last values.
            UnityEngine.Shader.SetGlobalVector(WildsLook.IdSky, UnityEngine.Vector4.zero);
            UnityEngine.Shader.SetGlobalVector(WildsLook.IdMist, UnityEngine.Vector4.zero);
            UnityEngine.Shader.SetGlobalVector(WildsLook.IdPA, UnityEngine.Vector4.zero);
            UnityEngine.Shader.SetGlobalVector(WildsLook.IdPB, UnityEngine.Vector4.zero);
            // Makes the next Update snap to the weather instead of easing from the released
            // values.
            _first = true;
            if (_r != null) _r.enabled = false;
        }

        /// <summary>Where the camera looks at the floor (y 0.5), or 24 units ahead when it
        /// does not look down onto it.</summary>
        private static UnityEngine.Vector3 GroundPoint(UnityEngine.Camera cam)
        {
            UnityEngine.Vector3 o = cam.transform.position;
            UnityEngine.Vector3 fwd = cam.transform.forward;
            // The ray is intersected with the floor only when the camera points down by more than
            // 0.05 in forward y.
            if (fwd.y < -0.05f)
            {
                // Distance along forward to the plane y = 0.5. For example, a camera at y 20.5
                // looking with forward.y −0.5 gets tt = 40.
                float tt = (0.5f - o.y) / fwd.y;
                // Hits closer than 0.5 or farther than 120 units are rejected, and the fallback
                // point 24 units ahead is used instead.
                if (tt > 0.5f && tt < 120f) return o + fwd * tt;
            }
            return o + fwd * 24f;
        }

        /// <summary>
        /// Destroys owned assets and the root, but leaves the stage and globals alone; Release
        /// handles those.
        /// </summary>
        public void Dispose()
        {
            foreach (UnityEngine.Object o in _owned) ThreeToUnity.Kill(o);
            _owned.Clear();
            if (_root != null) ThreeToUnity.Kill(_root.gameObject);
        }

    }

    /// <summary>The Wilds' moving life: prowlers, ticks, motes and mites, plus dens.</summary>
    public sealed class WildWebView : IDisposable
    {
        /// <summary>
        /// Number of slots. Animals beyond 144 in one frame get no slot and are not drawn.
        /// </summary>
        private const int MAX = 144;
        /// <summary>
        /// Rate of the exponential easing that Tick applies to positions and headings.
        /// </summary>
        private const float EASE = 6f;
        /// <summary>
        /// Also the eye height in the prowler mesh.
        /// </summary>
        private const float PROWLER_H = 0.32f;
        private const float MOTE_H = 0.12f;
        /// <summary>
        /// These codes are compared with the sim's Class, Kind and Mode values to pick which
        /// animals to draw and how.
        /// </summary>
        private const int CPROWLER = 2;
        private const int CMOTE = 3;
        private const int KTICK = 25;
        private const int KMITE = 48;
        private const int DSTALK = 5;
        private const int DSTRIKE = 6;
        /// <summary>
        /// Index into the animal's Gen values that sets prowler size.
        /// </summary>
        private const int GP_SIZE = 1;

        /// <summary>
        /// The single instance and the shared-state object it was built for; Frame compares that
        /// object by reference.
        /// </summary>
        private static WildWebView _one;
        private static ValeShared _for;

        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Sim id held by each slot, −1 when free; _p, _yaw and _live are indexed by the same slot.
        /// </summary>
        private readonly int[] _id = new int[MAX];
        private readonly UnityEngine.Vector3[] _p = new UnityEngine.Vector3[MAX];
        private readonly float[] _yaw = new float[MAX];
        private readonly bool[] _live = new bool[MAX];
        private readonly Mesh _prowler, _tick, _mote, _den;
        private readonly Material _mProwler, _mHunt, _mTick, _mMite, _mMote, _mDen;
        /// <summary>
        /// Accumulated time that drives the motes' bobbing.
        /// </summary>
        private float _t;

        private static readonly UnityEngine.Vector4 COL_PROWLER = new UnityEngine.Vector4(0.62f, 0.32f, 1f, 1);
        private static readonly UnityEngine.Vector4 COL_HUNT = new UnityEngine.Vector4(1, 0.25f, 0.55f, 1);
        private static readonly UnityEngine.Vector4 COL_TICK = new UnityEngine.Vector4(1, 0.52f, 0.18f, 1);
        private static readonly UnityEngine.Vector4 COL_MITE = new UnityEngine.Vector4(0.42f, 1, 0.62f, 1);
        private static readonly UnityEngine.Vector4 COL_MOTE = new UnityEngine.Vector4(0.62f, 0.86f, 1, 1);
        private static readonly UnityEngine.Vector4 COL_DEN = new UnityEngine.Vector4(0.2f, 0.17f, 0.14f, 1);

        /// <summary>The sim/view seam.  Rebuilds its fixed pools when the shared state is replaced.</summary>
        public static void Frame(float dt, ValeShared v, ValeWorld W, ValeMath.Terrain T,
            UnityEngine.Camera cam, bool on)
        {
            // Any missing input skips the frame; the existing instance is kept, not disposed.
            if (!on || v == null || v.Wilds == null || v.Wilds.Web == null || cam == null) return;
            // A new shared-state object disposes the old instance and builds a fresh one with
            // empty slots.
            if (_one == null || !ReferenceEquals(_for, v)) { if (_one != null) _one.Dispose(); _one = new WildWebView(); _for = v; }
            _one.Tick(dt, v, W, T, cam);
        }
        /// <summary>
        /// Drops the instance and its assets; the next Frame builds a new one.
        /// </summary>
        public static void Close()
        {
            if (_one != null) { _one.Dispose(); _one = null; }
            _for = null;
        }
        /// <summary>The climate text for the current weather.</summary>
        public static string YearLine(ValeShared v)
        {
            // Returns an empty string when there is no web state.
            if (v == null || v.Wilds == null || v.Wilds.Web == null) return "";
            return Climate.Text(Weather.At(v, v.Tick));
        }

        private WildWebView()
        {
            _prowler = Keep(Prowler());
            _tick = Keep(Gem(0.5f, 0.35f));
            _mote = Keep(Gem(0.5f, 0.5f));
            // A 12-segment ring, 0.9 outer and 0.6 inner radius, used for dens.
            _den = Keep(Ring(0.9f, 0.6f, 12));
            _mProwler = Lit("web-prowler", COL_PROWLER);
            _mHunt = Glow("web-prowler-hunt", COL_HUNT, 0.9f);
            _mTick = Lit("web-tick", COL_TICK);
            _mMite = Glow("web-mite", COL_MITE, 0.85f);
            _mMote = Glow("web-mote", COL_MOTE, 0.7f);
            _mDen = Lit("web-den", COL_DEN);
            // All slots start free.
            for (int i = 0; i < MAX; i++) _id[i] = -1;
        }
        private Mesh Keep(Mesh m) { _owned.Add(m); return m; }
        /// <summary>Opaque lit material with rim light.</summary>
        private Material Lit(string name, UnityEngine.Vector4 col)
        {
            // Queue 2000, opaque, with the rim term set to 1.
            UnityEngine.Material m = ValeMats.Make("ValeHearthLit", name, 2000,
                ValeBlend.Opaque, true, true, UnityEngine.Rendering.CullMode.Off, _owned);
            m.SetVector(ValeIds.Color, col);
            m.SetFloat(ValeIds.Rim, 1f);
            return m;
        }
        private Material Glow(string name, UnityEngine.Vector4 col, float opacity)
        {
            // Queue 2713 with additive glow; opacity sets how strong the glow is.
            UnityEngine.Material m = ValeMats.Make("ValeHearthGlow", name, 2713,
                ValeBlend.AddGlow, true, false, UnityEngine.Rendering.CullMode.Off, _owned);
            m.SetVector(ValeIds.Color, col);
            m.SetFloat(ValeIds.Opacity, opacity);
            return m;
        }

        private void Tick(float dt, ValeShared v, ValeWorld W, ValeMath.Terrain T, UnityEngine.Camera cam)
        {
            _t += dt;
            WebState ws = v.Wilds.Web;
            // Frame-rate-independent easing factor: at dt 1/60 it is about 0.095 per frame.
            float k = 1f - UnityEngine.Mathf.Exp(-EASE * dt);
            // Flags are cleared so that any slot not refreshed below is freed after the loop.
            for (int i = 0; i < MAX; i++) _live[i] = false;
            for (int i = 0; i < ws.Animals.Count; i++)
            {
                WildAnimal a = ws.Animals[i];
                // Draws living animals whose class is prowler or mote, or whose kind is tick.
                if (!a.Alive || (a.Class != CPROWLER && a.Kind != KTICK
                    && a.Class != CMOTE)) continue;
                // A negative slot means all slots are taken, and the animal is skipped.
                int s = Slot(a.Id);
                if (s < 0) continue;
                // Height above ground: prowlers 0.32, motes bob 0.12 ± 0.05 with a phase from
                // their id, ticks 0.06.
                float h = a.Class == CPROWLER ? PROWLER_H
                    : (a.Class == CMOTE ? MOTE_H + 0.05f * UnityEngine.Mathf.Sin(_t * 2.1f + a.Id)
                        : 0.06f);
                UnityEngine.Vector3 to = ResidentView.UnitToUnity(W, T, a.X, a.Y)
                    + UnityEngine.Vector3.up * h;
                // A slot taking a new id snaps to the target with heading 0, so it does not ease
                // from the previous occupant.
                if (_id[s] != a.Id) { _id[s] = a.Id; _p[s] = to; _yaw[s] = 0; }
                UnityEngine.Vector3 dp = to - _p[s];
                // Heading updates only when the gap exceeds 0.02 units, so a resting animal keeps
                // its last heading; Atan2(x, z) makes 0° face +z.
                if (dp.sqrMagnitude > 4e-4f)
                    _yaw[s] = UnityEngine.Mathf.LerpAngle(_yaw[s],
                        UnityEngine.Mathf.Atan2(dp.x, dp.z) * UnityEngine.Mathf.Rad2Deg, k);
                _p[s] += dp * k;
                _live[s] = true;
                // Uniform scale: prowlers 0.6 + P/200 (P 40 gives 0.8), ticks 0.12, motes and
                // mites 0.08.
                float sc = a.Class == CPROWLER ? 0.6f + a.Gen.P(GP_SIZE) / 200f
                    : (a.Kind == KTICK ? MOTE_H : 0.08f);
                UnityEngine.Matrix4x4 mx = UnityEngine.Matrix4x4.TRS(_p[s],
                    UnityEngine.Quaternion.Euler(0, _yaw[s], 0),
                    new UnityEngine.Vector3(sc, sc, sc));
                if (a.Class == CPROWLER)
                {
                    // Drawn for this camera only, without casting or receiving shadows.
                    UnityEngine.Graphics.DrawMesh(_prowler, mx, _mProwler, 0, cam, 0, null, false, false);
                    // Prowlers in the two hunting modes get a second glowing shell, 8% larger.
                    if (a.Mode == DSTALK || a.Mode == DSTRIKE)
                        UnityEngine.Graphics.DrawMesh(_prowler,
                            mx * UnityEngine.Matrix4x4.Scale(new UnityEngine.Vector3(1.08f, 1.08f, 1.08f)),
                            _mHunt, 0, cam, 0, null, false, false);
                }
                else if (a.Kind == KTICK)
                    UnityEngine.Graphics.DrawMesh(_tick, mx, _mTick, 0, cam, 0, null, false, false);
                else
                    UnityEngine.Graphics.DrawMesh(_mote, mx,
                        a.Kind == KMITE ? _mMite : _mMote, 0, cam, 0, null, false, false);
            }
            // Slots not filled this frame are freed, so a vanished animal's slot can be reused
            // next frame.
            for (int i = 0; i < MAX; i++) if (!_live[i]) _id[i] = -1;
            // Dens: a lit ring flat on the ground.
            ChangeState wc = v.Wilds.Change;
            // Dens are skipped when there is no change state.
            if (wc != null)
                for (int i = 0; i < wc.Dens.Count; i++)
                {
                    DenSpot d = wc.Dens[i];
                    // Kind-1 dens are drawn larger; the ring is raised 0.02 above the terrain and
                    // scaled only in x and z.
                    float sc = d.Kind == 1 ? 1.1f : 0.7f;
                    UnityEngine.Graphics.DrawMesh(_den,
                        UnityEngine.Matrix4x4.TRS(ResidentView.UnitToUnity(W, T, d.X, d.Y)
                            + UnityEngine.Vector3.up * 0.02f, UnityEngine.Quaternion.identity,
                            new UnityEngine.Vector3(sc, 1f, sc)),
                        _mDen, 0, cam, 0, null, false, false);
                }
        }
        /// <summary>
        /// Returns the slot already holding id or, failing that, the first free one; −1 when none
        /// is free. The scan runs to the end so an existing slot always wins over a free one.
        /// </summary>
        private int Slot(int id)
        {
            int free = -1;
            for (int i = 0; i < MAX; i++)
            {
                if (_id[i] == id) return i;
                if (free < 0 && _id[i] < 0 && !_live[i]) free = i;
            }
            return free;
        }
        /// <summary>Flat-shaded mesh from a triangle list: one normal per face, white vertex colours.</summary>
        private static Mesh Build(string name, System.Collections.Generic.List<UnityEngine.Vector3> tris)
        {
            Mesh m = new Mesh(); m.name = name;
            UnityEngine.Vector3[] p = tris.ToArray();
            UnityEngine.Vector3[] n = new UnityEngine.Vector3[p.Length];
            UnityEngine.Color32[] col = new UnityEngine.Color32[p.Length];
            int[] ix = new int[p.Length];
            // Every triangle gets its own face normal from the cross product of its edges, so its
            // winding sets the direction.
            for (int i = 0; i + 2 < p.Length; i += 3)
            {
                UnityEngine.Vector3 face = UnityEngine.Vector3.Cross(p[i + 1] - p[i], p[i + 2] - p[i]).normalized;
                n[i] = n[i + 1] = n[i + 2] = face;
            }
            for (int i = 0; i < p.Length; i++)
            {
                col[i] = new UnityEngine.Color32(255, 255, 255, 255);
                // Identity indices with no shared vertices, which is what makes the shading flat.
                ix[i] = i;
            }
            m.vertices = p; m.normals = n; m.colors32 = col;
            m.SetIndices(ix, UnityEngine.MeshTopology.Triangles, 0);
            m.RecalculateBounds();
            return m;
        }
        /// <summary>A faceted octahedron around a center with the given half-extents.</summary>
        private static void Octa(System.Collections.Generic.List<UnityEngine.Vector3> t, UnityEngine.Vector3 c, float lx, float ly, float lz)
        {
            // The px and nx points lie on the z axis and pz and nz on the x axis; lx, ly and lz
            // are the half-extents along x, y and z.
            UnityEngine.Vector3 px = c + new UnityEngine.Vector3(0, 0, lz), nx = c - new UnityEngine.Vector3(0, 0, lz);
            UnityEngine.Vector3 py = c + new UnityEngine.Vector3(0, ly, 0), ny = c - new UnityEngine.Vector3(0, ly, 0);
            UnityEngine.Vector3 pz = c + new UnityEngine.Vector3(lx, 0, 0), nz = c - new UnityEngine.Vector3(lx, 0, 0);
            UnityEngine.Vector3[] ring = { px, nz, nx, pz };
            // Each edge of the four-point ring makes one upper and one lower triangle: 8 faces, 24
            // vertices.
            for (int i = 0; i < 4; i++)
            {
                UnityEngine.Vector3 a = ring[i], bq = ring[(i + 1) % 4];
                t.Add(py); t.Add(bq); t.Add(a);
                t.Add(ny); t.Add(a); t.Add(bq);
            }
        }
        private static Mesh Prowler()
        {
            // Body, head, eyes, four legs and tail as low-poly facets.
            System.Collections.Generic.List<UnityEngine.Vector3> t = new System.Collections.Generic.List<UnityEngine.Vector3>();
            // Body first, then head; the two eyes sit at PROWLER_H.
            Octa(t, new UnityEngine.Vector3(0, 0.05f, 0), 0.22f, 0.18f, 0.55f);
            Octa(t, new UnityEngine.Vector3(0, 0.16f, 0.58f), 0.14f, 0.12f, 0.2f);
            Octa(t, new UnityEngine.Vector3(0.08f, PROWLER_H, 0.52f), 0.03f, 0.1f, 0.03f);
            Octa(t, new UnityEngine.Vector3(-0.08f, PROWLER_H, 0.52f), 0.03f, 0.1f, 0.03f);
            // Bit 0 of i picks the side and bit 1 picks front or back, giving four legs at ±0.14,
            // ±0.32.
            for (int i = 0; i < 4; i++)
                Octa(t, new UnityEngine.Vector3((i & 1) == 0 ? 0.14f : -0.14f, -0.2f,
                    (i & 2) == 0 ? 0.32f : -0.32f), 0.04f, 0.14f, 0.04f);
            // The tail extends behind the body along −z.
            Octa(t, new UnityEngine.Vector3(0, 0.1f, -0.7f), 0.03f, 0.03f, 0.22f);
            return Build("web-prowler", t);
        }
        private static Mesh Gem(float w, float h)
        {
            System.Collections.Generic.List<UnityEngine.Vector3> t = new System.Collections.Generic.List<UnityEngine.Vector3>();
            // w is used for both x and z, so the gem is symmetric about its vertical axis.
            Octa(t, UnityEngine.Vector3.zero, w, h, w);
            return Build("web-gem", t);
        }
        private static Mesh Ring(float ro, float ri, int seg)
        {
            System.Collections.Generic.List<UnityEngine.Vector3> t = new System.Collections.Generic.List<UnityEngine.Vector3>();
            for (int i = 0; i < seg; i++)
            {
                // Each segment spans one equal angle step; 12 segments give 24 triangles.
                float a = i * UnityEngine.Mathf.PI * 2f / seg, b = (i + 1) * UnityEngine.Mathf.PI * 2f / seg;
                UnityEngine.Vector3 r0 = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(a) * ro, 0, UnityEngine.Mathf.Sin(a) * ro);
                UnityEngine.Vector3 r1 = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(b) * ro, 0, UnityEngine.Mathf.Sin(b) * ro);
                UnityEngine.Vector3 s0 = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(a) * ri, 0, UnityEngine.Mathf.Sin(a) * ri);
                UnityEngine.Vector3 s1 = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(b) * ri, 0, UnityEngine.Mathf.Sin(b) * ri);
                t.Add(r0); t.Add(s0); t.Add(r1);
                t.Add(r1); t.Add(s0); t.Add(s1);
            }
            return Build("web-den", t);
        }
        /// <summary>
        /// Destroys the meshes and materials. Drawing is immediate, so no GameObjects need cleanup.
        /// </summary>
        public void Dispose()
        {
            foreach (UnityEngine.Object o in _owned) ThreeToUnity.Kill(o);
            _owned.Clear();
        }
    }
}

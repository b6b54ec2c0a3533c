/*
 * Turns the sim's current weather into a precipitation layer and a set of shared weather values.
 * The constructor builds one mesh of POOL quads and leaves its renderer disabled. Every vertex of
 * that mesh sits at the origin, and the vertices differ only in corner offsets and per-quad
 * values. Update runs each frame: it samples the weather, eases wetness, wind, dim, mist and wind
 * direction toward their targets, and writes them into the stage's Sim fields and into global
 * shader vectors. It turns the renderer on only when a precipitation mode has visible density.
 * Release puts the stage fields back and zeroes the globals, and Dispose destroys what the object
 * owns.
 */
using System.Collections.Generic;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using UnityEngine;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;
using WildsBuf = Buddies.Evolution.View.Live.WildsBuf;
using WildsLook = Buddies.Evolution.View.Live.WildsLook;

namespace Buddies.Habitat.Live
{
        public sealed class SkyFx : System.IDisposable
        {
                /// <summary>
                /// Number of quads in the mesh; Tris counts two triangles per quad, and Particles
                /// is scaled from it.
                /// </summary>
                public const int POOL = 480;
                /// <summary>
                /// Sent to the shader as the fourth component of the box vector, next to the ground
                /// point in front of the camera.
                /// </summary>
                private const float BOX = 34f;
                private const float BOX_H = 18f;
                /// <summary>
                /// Easing rate per second: k = min(1, dt * 0.6), so at 60 fps about 1% of the
                /// remaining gap closes each frame, and any frame of 1.67 s or longer snaps to the
                /// target.
                /// </summary>
                private const float EASE = 0.6f;
                private readonly Transform _root;
                private readonly Material _mat;
                private readonly Mesh _mesh;
                private readonly MeshRenderer _r;
                /// <summary>
                /// Eased copies of the weather targets that Update moves toward each frame; these
                /// are what reach the stage and the shaders.
                /// </summary>
                private float _wet, _wind, _mist;
                /// <summary>
                /// The weather sample read by the latest Update.
                /// </summary>
                public WeatherNow Now;
                public float Wet01 { get { return _wet; } }
                public float Wind01 { get { return _wind; } }
                public float Dim { get { return _dim; } }
                public float Mist01 { get { return _mist; } }
                public int ModeA { get; private set; }
                public int ModeB { get; private set; }
                public int Draws { get { return _shown && _r.enabled ? 1 : 0; } }
                public int Tris { get { return POOL * 2; } }
                public int Particles { get; private set; }
                private readonly List<Object> _owned = new List<Object>();
                /// <summary>
                /// Show flips this flag, and Draws and Update combine it with the active modes.
                /// </summary>
                private bool _shown = true;
                /// <summary>
                /// True until the first Update and again after Release, so the eased values jump
                /// straight to their targets instead of easing from stale ones.
                /// </summary>
                private bool _first = true;
                private float _dim = 1f;
                private Vector2 _dir = new Vector2(1f, 0f);

                public SkyFx(Transform parent, ValeWorld W, Texture glyphs)
                {
                        _root = new GameObject("vale-wilds-sky").transform;
                        _root.SetParent(parent, false);
                        _mat = ValeMats.Make("ValeWildsFx", "wilds-sky", 2723, ValeBlend.AddGlow,
                                true, false, UnityEngine.Rendering.CullMode.Off, _owned);
                        _mat.SetFloat(ValeIds.Mode, 2f);
                        _mat.SetFloat(ValeIds.Opacity, 1f);
                        _mat.SetVector(ValeIds.Color, Vector4.one);
                        if (glyphs != null) _mat.SetTexture(ValeIds.MainTex, glyphs);
                        // Room for POOL quads, with four vertices and six indices each.
                        WildsBuf b = new WildsBuf(POOL * 4, POOL * 6, false, 3);
                        Color32 w = new Color32(255, 255, 255, 255);
                        for (int i = 0; i < POOL; i++)
                        {
                                // Each quad gets three row values and three hashed met values from
                                // WildsLook.H01, using its index and a distinct constant for each
                                // value; met.x alternates 0 and 1 with the parity of the index.
                                uint s = (uint)i;
                                Vector4 row = new Vector4(WildsLook.H01(s, 1473u), WildsLook.H01(s, 1474u),
                                        WildsLook.H01(s, 1475u), 0f);
                                Vector4 met = new Vector4(i & 1, WildsLook.H01(s, 1476u),
                                        WildsLook.H01(s, 1477u), WildsLook.H01(s, 1478u));
                                // The vertex count before this quad's four vertices, so Quad(o)
                                // indexes exactly these corners.
                                int o = b.Count;
                                // All four corners share position zero and normal up; only the
                                // corner offsets (-1,-1), (1,-1), (1,1), (-1,1) tell them apart.
                                b.V(Vector3.zero, Vector3.up, w, new Vector4(-1f, -1f, .0f, .0f), row, met);
                                b.V(Vector3.zero, Vector3.up, w, new Vector4( 1f, -1f, .0f, .0f), row, met);
                                b.V(Vector3.zero, Vector3.up, w, new Vector4( 1f,  1f, .0f, .0f), row, met);
                                b.V(Vector3.zero, Vector3.up, w, new Vector4(-1f,  1f, .0f, .0f), row, met);
                                b.Quad(o);
                        }
                        _mesh = new Mesh { name = "wilds-sky" };
                        _owned.Add(_mesh);
                        // The vertices all lie at the origin, so explicit bounds supply the area
                        // the layer covers. For example, W.Span 100 gives 280 units in x and z,
                        // centred at height 10 and z = -Cz.
                        float span = (float)W.Span * 2f + 80f;
                        b.Into(_mesh, MeshTopology.Triangles, new Bounds(
                                new Vector3(0f, 10f, -(float)W.Cz), new Vector3(span, 60f, span)));
                        _r = WildsLook.Renderer(_root, "wilds-sky", _mesh, _mat);
                        // Stays off until Update finds a precipitation mode with density.
                        _r.enabled = false;
                }

                public void Show(bool on)
                {
                        // Repeated calls with the same value do nothing. The renderer's own
                        // enabled flag is left for the next Update to set.
                        if (on == _shown) return;
                        _shown = on;
                        _root.gameObject.SetActive(on);
                }

                /// Tick once per frame, always, weather on or off, so turning the
                /// toggle off can never strand a sim field it took over.
                public void Update(float dt, float t, ValeShared v, ValeStage stage, Camera cam, int theme, bool shed)
                {
                        // With no Wilds state the method returns before anything is written, so
                        // the stage keeps its previous Sim values.
                        if (v == null || v.Wilds == null) return;
                        Now = Weather.At(v, v.Tick);
                        // Blend becomes a 0..1 fraction from the current kind a toward the next
                        // kind c. Both kinds are clamped to 0..7 so they can index DIM and MIST.
                        float bl = Now.Blend / 255f;
                        int a = Mathf.Clamp(Now.Kind, 0, 7);
                        int c = Mathf.Clamp(Now.Next, 0, 7);
                        float wetT = Now.Wet / 255f;
                        float windT = Now.Wind / 255f;
                        // Linear mix between the two kinds. For example, DIM[a] 1, DIM[c] 0.6 and
                        // Blend 128 give bl ≈ 0.502 and dimT ≈ 0.799.
                        float dimT = WildsLook.DIM[a] + (WildsLook.DIM[c] - WildsLook.DIM[a]) * bl;
                        float mistT = WildsLook.MIST[a] + (WildsLook.MIST[c] - WildsLook.MIST[a]) * bl;
                        Vector2 dirT = new Vector2((float)Now.WindDx, -(float)Now.WindDy);
                        if (_first)
                        {
                                _first = false;
                                _wet = wetT;
                                _wind = windT;
                                _dim = dimT;
                                _mist = mistT;
                                _dir = dirT;
                        }
                        else
                        {
                                // The Min keeps k at 1 or below, so a long frame lands on the
                                // target instead of overshooting it.
                                float k = Mathf.Min(1f, dt * EASE);
                                _wet += (wetT - _wet) * k;
                                _wind += (windT - _wind) * k;
                                _dim += (dimT - _dim) * k;
                                _mist += (mistT - _mist) * k;
                                _dir += (dirT - _dir) * k;
                        }
                        if (stage != null)
                        {
                                // SimWeather is on only when the current or next kind is 3 or 4,
                                // the eased wetness is above 0.08 and KWeather is above 0.001.
                                bool cloud = a == 3 || a == 4
                                        || c == 3 || c == 4;
                                stage.SimWeather = cloud && _wet > 0.08f
                                        && WildsLook.KWeather > 0.001f;
                                // For example, _wet 0.5 gives 0.7, which is then scaled by
                                // KWeather capped at 1.5.
                                stage.SimRain = Mathf.Clamp01(_wet * 1.4f)
                                        * Mathf.Min(1.5f, WildsLook.KWeather);
                                stage.SimWind = _wind * 1.2f;
                                // A near-zero direction is sent as zero rather than normalising a
                                // tiny vector.
                                stage.SimWindDir = _dir.sqrMagnitude > 1e-4f
                                        ? _dir.normalized : Vector2.zero;
                                // Dim within 0.002 of 1 snaps to exactly 1, and mist below 0.004
                                // snaps to 0, so the easing tail settles on neutral values.
                                stage.SimDim = Mathf.Abs(_dim - 1f) < 2e-3f ? 1f : _dim;
                                stage.SimMist = _mist < 4e-3f ? 0f : _mist;
                        }
                        float night = stage != null ? stage.Nightness : 0f;
                        Shader.SetGlobalVector(WildsLook.IdSky, new Vector4(_wet, _wind, night, WildsLook.KReact));
                        int mode = WildsLook.Precip(a, theme);
                        int next = WildsLook.Precip(c, theme);
                        // Cross-fade: the current kind's density is weighted by 1 - bl and the
                        // next kind's by bl.
                        float inA = WildsLook.PrecipDensity(a, Now.Wet) * (1f - bl);
                        float inB = WildsLook.PrecipDensity(c, Now.Wet) * bl;
                        // When both kinds share one non-zero mode, their densities merge into slot
                        // A, so a single layer draws both.
                        if (mode == next && mode != 0)
                        {
                                inA = Mathf.Max(inA + inB, 0f);
                                inB = 0f;
                        }
                        // Global scale, clamped to 0..1 and halved when shed. For example, KRainN
                        // 240 and KWeather 1 give 1, or 0.5 with shed.
                        float weather = Mathf.Clamp01(WildsLook.KRainN * WildsLook.KWeather / 240f) * (shed ? 0.5f : 1f);
                        inA *= weather;
                        inB *= weather;
                        float fa, fb;
                        Vector4 ca, cb;
                        // Looked up from the mode and from whether the kind is 4; fa and fb are
                        // reused for slot B below.
                        WildsLook.PrecipLook(mode, a == 4, out fa, out fb, out ca);
                        Shader.SetGlobalVector(WildsLook.IdPA, new Vector4(mode, inA, fa, fb));
                        Shader.SetGlobalVector(WildsLook.IdPCA, Night(ca, mode, night));
                        WildsLook.PrecipLook(next, c == 4, out fa, out fb, out cb);
                        Shader.SetGlobalVector(WildsLook.IdPB, new Vector4(next, inB, fa, fb));
                        Shader.SetGlobalVector(WildsLook.IdPCB, Night(cb, next, night));
                        // Densities at or below 0.001 count as mode 0, so stats and renderer
                        // visibility ignore them.
                        ModeA = inA > 1e-3f ? mode : 0;
                        ModeB = inB > 1e-3f ? next : 0;
                        // For example, inA 0.6 and inB 0.2 give 480 * 0.5 * 0.8 = 192.
                        Particles = Mathf.RoundToInt(POOL * 0.5f
                                * ((ModeA != 0 ? inA : 0f)
                                + (ModeB != 0 ? inB : 0f)));
                        Shader.SetGlobalVector(WildsLook.IdWind, new Vector4(_dir.x, _dir.y, _wind, 0f));
                        Vector3 c0 = cam != null ? GroundPoint(cam) : Vector3.zero;
                        // The box is centred 0.4 below the ground point, or at the origin when
                        // there is no camera.
                        Shader.SetGlobalVector(WildsLook.IdBox, new Vector4(c0.x, c0.y - 0.4f, c0.z, BOX));
                        Shader.SetGlobalVector(WildsLook.IdBoxH, new Vector4(BOX_H, 0f, 0f, 0f));
                        _r.enabled = _shown && (ModeA != 0 || ModeB != 0);
                }

                /// Some precipitation modes fade their alpha as night falls.
                private static Vector4 Night(Vector4 col, int mode, float night)
                {
                        // At full night these four modes keep 55% of their alpha; night 0.5 keeps
                        // 77.5%.
                        if (mode == 1 || mode == 2
                                || mode == 4 || mode == 8)
                                col.w *= 1f - night * 0.45f;
                        return col;
                }

                /// <summary>
                /// Casts the view ray onto the plane y = 0.5 when the camera looks down more than
                /// slightly. A hit between 0.5 and 120 units away is used; otherwise the point 24
                /// units ahead is returned. For example, camera y 10.5 and forward.y -0.5 give q =
                /// 20.
                /// </summary>
                private static Vector3 GroundPoint(Camera cam)
                {
                        Vector3 p = cam.transform.position;
                        Vector3 d = cam.transform.forward;
                        if (d.y < -0.05f)
                        {
                                float q = (0.5f - p.y) / d.y;
                                if (q > 0.5f && q < 120f) return p + d * q;
                        }
                        return p + d * 24f;
                }

                /// <summary>
                /// Sets the stage's Sim fields to fixed values and zeroes four global vectors. It
                /// also hides the renderer and re-arms the first-frame snap.
                /// </summary>
                public void Release(ValeStage stage)
                {
                        if (stage != null)
                        {
                                stage.SimWeather = false;
                                stage.SimRain = -1f;
                                stage.SimWind = 0f;
                                stage.SimWindDir = Vector2.zero;
                                stage.SimDim = 1f;
                                stage.SimMist = 0f;
                        }
                        Shader.SetGlobalVector(WildsLook.IdSky, Vector4.zero);
                        Shader.SetGlobalVector(WildsLook.IdMist, Vector4.zero);
                        Shader.SetGlobalVector(WildsLook.IdPA, Vector4.zero);
                        Shader.SetGlobalVector(WildsLook.IdPB, Vector4.zero);
                        _first = true;
                        if (_r != null) _r.enabled = false;
                }

                public void Dispose()
                {
                        // Destroys the mesh and every other registered object, then the root
                        // object with its renderer.
                        foreach (Object o in _owned) ThreeToUnity.Kill(o);
                        _owned.Clear();
                        if (_root != null) ThreeToUnity.Kill(_root.gameObject);
                }
        }
}

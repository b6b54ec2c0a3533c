/*
 * Builds renderer pieces and runs the per-frame update for the vale scene. Residents set by
 * SetResidents sit in two fixed 8-slot arrays, _res and _trail, which StepTrails eases each frame
 * and ApplyGlobals sends to shaders as global vector arrays. Tick does nothing until _built and
 * then calls each update in a fixed order. See-through works by re-sampling whether the segment
 * from the camera to the followed resident passes through any vertical cylinder in _solids or
 * _seeOcc. GovernorStep reacts to sustained low fps by disabling renderer groups one at a time and
 * finally lowering the resolution scale.
 */
using System.Collections.Generic;
using Buddies.Habitat.Kit;
using UnityEngine;
using UnityEngine.Rendering;

namespace Buddies.Habitat.Stage
{
    public sealed partial class ValeStage
    {
        private sealed class CircuitPath
        {
            public double[] X, Z, Cum;
            public double Total, Sp, Ph;
        }
        private sealed class Stop
        {
            public ValeLook Src;
            public SkyEnv Sky;
            public Vector4 Key, Amb, Rim, Ground, Flora, DomeC, Top, Mid, Horiz;
            public float KeyI, AmbI, RimI, Glow, Grid, Win, DomeBright;
        }
        // ---------- build ----------
        private Renderer AddPiece(string name, Mesh mesh, Material mat)
        {
            // Returns null and creates nothing when either input is missing, so callers must
            // accept a null renderer.
            if (mesh == null || mat == null) return null;
            _owned.Add(mesh);
            var go = new GameObject(name);
            go.transform.SetParent(_root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            // These renderers take no part in Unity's shadow, light-probe, reflection-probe or
            // dynamic occlusion work.
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            r.allowOcclusionWhenDynamic = false;
            // Every piece goes into _renderers, which CountDraws and CountTris walk.
            _renderers.Add(r);
            return r;
        }
        private Renderer AddPiece(string name, ValeMeshBuilder b, MeshTopology topo, float margin, Material mat,
            bool dynamic = false, Bounds? bounds = null)
        {
            // A null or empty builder yields no mesh and no GameObject.
            if (b == null || b.Empty) return null;
            return AddPiece(name, b.ToMesh(topo, margin, dynamic, bounds), mat);
        }
        /// <summary>
        /// Counts renderers that are enabled and whose own GameObject is activeSelf, so groups
        /// disabled by GovernorStep drop out of the count.
        /// </summary>
        private int CountDraws()
        {
            int n = 0;
            foreach (var r in _renderers)
                if (r != null && r.enabled && r.gameObject.activeSelf) n++;
            return n;
        }
        private int CountTris()
        {
            // Sums in a long and clamps to int.MaxValue on return. Only Triangles submeshes count,
            // each index count divided by 3, so 3000 indices give 1000 triangles. A mesh shared by
            // two renderers is counted twice.
            long total = 0;
            foreach (var r in _renderers)
            {
                if (r == null) continue;
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var m = mf.sharedMesh;
                for (int sm = 0; sm < m.subMeshCount; sm++)
                    if (m.GetTopology(sm) == MeshTopology.Triangles) total += m.GetIndexCount(sm) / 3;
            }
            return (int)System.Math.Min(int.MaxValue, total);
        }
        // ---------- per-frame ----------
        /// <summary>Ground Y at (x, z) in UNITY space. Source space is z/-z mirrored.</summary>
        public float GroundY(float xUnity, float zUnity)
        {
            // Returns 0 until the terrain exists. Unity (3, 5) queries _T.Y(3, -5). Ty, below,
            // takes source-space coordinates directly and has no null check.
            if (_T == null) return 0f;
            return (float)_T.Y(xUnity, -zUnity);
        }
        private double Ty(double x, double z) { return _T.Y(x, z); }

        public void SetResidents(Vector4[] posRadius, int count)
        {
            // Takes the smallest of count, array length and 8: count 10 with a 12-element array
            // gives 8, and a null array gives 0, which clears every slot.
            int n = posRadius == null ? 0 : System.Math.Min(System.Math.Min(count, posRadius.Length), 8);
            float a = (_L != null && _L.Phys != null) ? (float)_L.Phys.BuddyR : 1f;
            for (int i = 0; i < 8; i++)
            {
                if (i < n)
                {
                    var p = posRadius[i];
                    // A non-positive radius falls back to BuddyR, or to 1 without physics tuning.
                    if (p.w <= 0f) p.w = a;
                    // New resident: don't let the trail race in from a stale position.
                    if (i >= _resCount || _trail[i].w <= 0f) _trail[i] = new Vector4(p.x, p.y, p.z, 1f);
                    _res[i] = p;
                }
                else { _res[i] = new Vector4(0f, -999f, 0f, 0f); _trail[i] = new Vector4(0f, -999f, 0f, 0f); }
            }
            _resCount = n;
        }

        private void StepTrails(float dt)
        {
            // Exponential follow. With the default BendOut of 4 and dt 0.1, the trail closes 40%
            // of the gap. When dt is 0.25 or more it snaps straight onto the resident.
            float rate = Mathf.Min(1f, dt * (float)(_L != null && _L.Phys != null ? _L.Phys.BendOut : 4));
            for (int i = 0; i < _resCount; i++)
            {
                var t = _trail[i];
                var p = _res[i];
                t.x += (p.x - t.x) * rate;
                t.y += (p.y - t.y) * rate;
                t.z += (p.z - t.z) * rate;
                t.w = 1f;
                _trail[i] = t;
            }
        }

        public void ApplyBuddyLights()
        {
            Shader.SetGlobalVector(ValeIds.BL_KeyDir, (Vector4)KeyDirU);
            Shader.SetGlobalVector(ValeIds.BL_RimDir, (Vector4)RimDirU);
            Shader.SetGlobalVector(ValeIds.BL_KeyCol, SimDim == 1 ? _keyCol : Dimmed(_keyCol, SimDim));
            Shader.SetGlobalVector(ValeIds.BL_RimCol, SimDim == 1 ? _rimCol : Dimmed(_rimCol, SimDim));
            // Ambient dims half as much as key and rim: with SimDim 0.4 the key is scaled by 0.4
            // but the ambient by 0.7.
            Shader.SetGlobalVector(ValeIds.BL_Amb, SimDim == 1 ? _ambCol : Dimmed(_ambCol, 0.5f + 0.5f * SimDim));
            Shader.SetGlobalFloat(ValeIds.BL_Raw, 1);
        }

        // ---------- see through ----------
        public bool SeeHidden { get { return _seeHid; } }

        /// <summary>
        /// Reports 0 whenever SeeReveal is off, even though SeeTick then sets _seeS to 1.
        /// </summary>
        public float SeeLevel { get { return SeeReveal ? _seeS : 0f; } }

        /// <summary>
        /// A vertical cylinder at (X, Z) with radius R spanning heights Y0 to Y1, tested by HitAny.
        /// </summary>
        private struct Solid { public float X, Z, R, Y0, Y1; public string K; }
        private void ApplyLights()
        {
            Shader.SetGlobalVector(ValeIds.KeyDir, (Vector4)KeyDirU);
            Shader.SetGlobalVector(ValeIds.RimDir, (Vector4)RimDirU);
            Shader.SetGlobalVector(ValeIds.KeyCol, SimDim == 1f ? _keyCol : Dimmed(_keyCol, SimDim));
            Shader.SetGlobalVector(ValeIds.RimCol, SimDim == 1f ? _rimCol : Dimmed(_rimCol, SimDim));
            Shader.SetGlobalVector(ValeIds.Amb, SimDim == 1f ? _ambCol : Dimmed(_ambCol, 0.5f + 0.5f * SimDim));
            _dimApplied = SimDim;
        }
        /// <summary>
        /// Scales RGB only and keeps w.
        /// </summary>
        private static Vector4 Dimmed(Vector4 c, float k) { return new Vector4(c.x * k, c.y * k, c.z * k, c.w); }

        /// <summary>Governor: one step down after sustained low fps while _tier is "auto".</summary>
        public void GovernorStep(float fps)
        {
            if (_tier != "auto") return;
            // Frames below 26 fps count up. Any other frame counts down by one instead of
            // resetting, so intermittent dips still build up.
            if (fps > 0f && fps < 26f) _lowFrames++;
            else _lowFrames = System.Math.Max(0, _lowFrames - 1);
            // A step needs more than 30 net low frames. Each step resets the counter, so the next
            // one needs another 31.
            if (_lowFrames <= 30) return;
            if (_gov == "full" && _floraR.Count > 0)
            {
                foreach (var r in _floraR) if (r != null) r.enabled = false;
                _gov = "no-flora"; _lowFrames = 0; return;
            }
            // Steps go flora, then grass, then glow, then resolution. A group with no renderers is
            // skipped, so with no flora the first step takes grass.
            if ((_gov == "full" || _gov == "no-flora") && _grassR.Count > 0)
            {
                foreach (var r in _grassR) if (r != null) r.enabled = false;
                _gov = "no-grass"; _lowFrames = 0; return;
            }
            if ((_gov == "no-grass" || (_gov == "no-flora" && _grassR.Count == 0)) && _glowR.Count > 0)
            {
                foreach (var r in _glowR) if (r != null) r.enabled = false;
                _gov = "no-glow"; _lowFrames = 0;
                _wildsShed = true;
                return;
            }
            if (_gov == "no-glow" && _resScale > 0.99f)
            {
                // 512/672 is about 0.762. After dpr2 no further step applies.
                _resScale = 512f / 672f; _gov = "dpr2"; _lowFrames = 0; // the genuine LAST step
            }
        }

        // ---------- frame ----------
        public void Tick(float dt, float time, Camera cam)
        {
            if (!_built) return;
            _time = time;
            Shader.SetGlobalFloat(ValeIds.Time, time);
            // Trails and SeeTick run before ApplyGlobals, which sends this frame's _trail, _seeS
            // and _seeWho to shaders.
            StepTrails(dt);
            UpdateFraming(dt, cam);
            UpdateCircuit(time);
            UpdateAtmos(time);
            UpdateRiver(dt);
            UpdateWeather(dt);
            SeeTick(dt, cam);
            ApplyGlobals(dt);
            ApplyWeatherLook();
            GiantsTick(cam);
        }
        private void ApplyGlobals(float dt)
        {
            // Parity mode zeroes wind sway amplitude and glow breath, sets glow boost to 1, and
            // prevents see-through.
            bool rich = !Fx.parity;
            Shader.SetGlobalVectorArray(ValeIds.Buddies, _res);
            Shader.SetGlobalVectorArray(ValeIds.Trail, _trail);
            Shader.SetGlobalFloat(ValeIds.BuddyCount, _resCount);
            var P = _L != null && _L.Phys != null ? _L.Phys : new PhysTune();
            Shader.SetGlobalVector(ValeIds.BendK, new Vector4(Fx.bends ? 1f : 0f,
                (float)P.BendMax, (float)P.BuddyH, Fx.bendTrail ? 1f : 0f));
            float wind = (float)((_E != null && _E.Weather != null ? _E.Weather.Wind : 0d) + SimWind);
            // With no wind the direction is (0.8, 0.35) normalised, about (0.916, 0.401). Wind
            // leans it along x, and a non-zero SimWindDir replaces it. Sway amplitude grows by 0.8
            // per unit of absolute wind.
            Vector2 wd = new Vector2(0.8f + wind, 0.35f); wd.Normalize();
            if (SimWindDir.sqrMagnitude > 1e-6f) wd = SimWindDir.normalized;
            Shader.SetGlobalVector(ValeIds.Wind, new Vector4(wd.x, wd.y, rich ? Fx.wind * (1f + Mathf.Abs(wind) * 0.8f) : 0f, 0f));
            Shader.SetGlobalVector(ValeIds.GlowK, new Vector4(rich ? Fx.glowBoost : 1f,
                rich ? Fx.glowBreath : 0f, 0f, 0f));
            Shader.SetGlobalFloat(ValeIds.FaceSign, FaceSign);
            bool so = rich && Fx.seeThrough && _resCount > 0 && _seeS > 0f;
            Shader.SetGlobalVector(ValeIds.SeeK, new Vector4(
                Fx.seeRadius, Fx.seeHeight, so ? 1f : 0f, Fx.seeBody));
            Shader.SetGlobalVector(ValeIds.SeeT, new Vector4(
                SeeReveal ? _seeWho : -1f, _seeS, 0f, 0f));
            // Keywords on the four materials change only when the state flips, not every frame.
            if (so != _seeOn)
            {
                _seeOn = so;
                SeeVariant(_mLit, so); SeeVariant(_mGrass, so);
                SeeVariant(_mGiant, so); SeeVariant(_mFlora, so);
            }
            ApplyDetailLook();
        }
        private static void SeeVariant(Material m, bool on)
        {
            if (m == null) return;
            if (on) m.EnableKeyword(SeeKeyword); else m.DisableKeyword(SeeKeyword);
        }

        /// <summary>See-through sustain: only while something actually obscures the chosen
        /// resident from the camera, re-sampled every SEE_CHECK seconds.</summary>
        private void SeeTick(float dt, UnityEngine.Camera cam)
        {
            if (!SeeReveal)
            {
                _seeS = 1f; _seeWho = -1;
                return;
            }
            int who = SeeFollow >= 0 && SeeFollow < _resCount ? SeeFollow : -1;
            if (who != _seeWho)
            {
                // A new target resets the state. The huge _seeClear lets the first hidden sample
                // start a fade, the huge _seeAge keeps the one-shot envelope finished until then,
                // and _seeChk 0 forces an immediate check.
                _seeWho = who; _seeHid = false; _seeClear = 1e9f; _seeAge = 1e9f; _seeChk = 0f; _seeHoldK = 0f;
            }
            _seeS = 0f;
            if (who < 0 || cam == null || Fx.parity || !Fx.seeThrough || SeeStrength <= 0f || SeeSeconds <= 0f)
            {
                _seeHoldK = 0f;
                return;
            }
            _seeChk -= dt;
            if (_seeChk <= 0f)
            {
                _seeChk = SEE_CHECK;
                bool h = Hidden(cam.transform.position, _res[who]);
                // A fade restarts only when the target goes from visible to hidden after at least
                // 1 s of clear samples, so a brief gap does not retrigger it.
                if (h) { if (!_seeHid && _seeClear >= 1f) _seeAge = 0f; _seeClear = 0f; }
                else { _seeClear += SEE_CHECK; }
                _seeHid = h;
            }
            if (SeeHold)
            {
                float tH = _seeHid ? 1f : 0f;
                // Hold mode eases _seeHoldK toward 1 at rate 1/SEE_IN while hidden and back at
                // 1/SEE_HOLD_OUT. It is then shaped by the smoothstep k²(3−2k), so k 0.5 gives
                // 0.5.
                _seeHoldK = Mathf.MoveTowards(_seeHoldK, tH, dt / (tH > _seeHoldK ? SEE_IN : SEE_HOLD_OUT));
                _seeS = Mathf.Clamp01(SeeStrength) * _seeHoldK * _seeHoldK * (3f - 2f * _seeHoldK);
                return;
            }
            _seeAge += dt;
            if (_seeAge >= SeeSeconds) return;
            // One-shot envelope: it rises over ain, which shrinks when SeeSeconds is under 1, and
            // falls over the last 40%. With SeeSeconds 5, aout is 2, and at age 4 the fall factor
            // is 0.5.
            float ain = Mathf.Min(SEE_IN, SeeSeconds * SEE_IN), aout = SeeSeconds * 0.4f;
            float aEnv = Mathf.Min(_seeAge / ain, 1f) * Mathf.Clamp01((SeeSeconds - _seeAge) / aout);
            _seeS = Mathf.Clamp01(SeeStrength) * aEnv * aEnv * (3f - 2f * aEnv);
        }
        private bool Hidden(Vector3 c, Vector4 foot)
        {
            // The sight target is the foot raised by seeHeight. A camera directly above the target
            // has a horizontal length near zero and counts as unobstructed.
            float ex = foot.x - c.x, ey = foot.y + Fx.seeHeight - c.y, ez = foot.z - c.z;
            float a = ex * ex + ez * ez;
            if (a < 1e-6f) return false;
            return HitAny(_solids, c, ex, ey, ez, a) || HitAny(_seeOcc, c, ex, ey, ez, a);
        }
        private static bool HitAny(List<Solid> L, Vector3 c, float ex, float ey, float ez, float a)
        {
            for (int i = 0; i < L.Count; i++)
            {
                var s = L[i];
                float ox = c.x - s.X, oz = c.z - s.Z;
                // Solves |o + t·e|² = R² in XZ, with t measured along the camera-to-target
                // segment. A non-positive discriminant means the line misses the circle.
                float b = ox * ex + oz * ez, cc = ox * ox + oz * oz - s.R * s.R;
                float disc = b * b - a * cc;
                if (disc <= 0f) continue;
                float sq = Mathf.Sqrt(disc);
                // Only the segment c→foot: an infinite-line hit does not block the sight.
                float t0 = Mathf.Max((-b - sq) / a, 0.02f), t1 = Mathf.Min((-b + sq) / a, 0.92f);
                if (t0 >= t1) continue;
                float ya = c.y + ey * t0, yb = c.y + ey * t1;
                // Blocks when the sight line's height range over the overlap touches the
                // cylinder's Y0–Y1 span.
                if (Mathf.Max(ya, yb) >= s.Y0 && Mathf.Min(ya, yb) <= s.Y1) return true;
            }
            return false;
        }
        private static double Clamp01(double v)
        {
            if (v < 0d) return 0d;
            // NaN maps to 1 rather than 0.
            if (v > 1d || double.IsNaN(v)) return 1d;
            return v;
        }
    }
}

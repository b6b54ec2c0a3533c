/*
 * Builds the stage's sky: an inner dome, a dome-star field, three shells of far "void" stars,
 * nebula billboards and a text banner. Each frame it fades these against each other according to
 * how far the camera orbits. UpdateFraming turns OrbitR into a 0–1 framing factor and eases dome,
 * banner, star-layer, nebula, fog and wall opacities toward targets derived from it. The build
 * methods fill the material, renderer and array fields that UpdateFraming reads, and ClearRefs
 * returns those and other stage fields to their starting values. Star layers and nebulae start
 * dark and only appear through the framing fade.
 */
using System;
using Buddies.Core;
using Buddies.Data;
using Buddies.Habitat.Kit;
using UnityEngine;
using UnityEngine.Rendering;
using ThreeJs = Buddies.Evolution.View.Stage.ThreeJs;
using ThreeXform = Buddies.Evolution.View.Stage.ThreeXform;

namespace Buddies.Habitat.Stage
{
    public sealed partial class ValeStage
    {
        void ClearRefs()
        {
            // Drops every material, mesh and renderer reference and restores fade state to its
            // starting values: dome fully opaque, banner and star layers dark, atmosphere marked
            // visible.
            _mDome = _mText = _mAtmosStars = _mRain = null;
            _mDomeStars = null;
            // Three slots, one per star layer that BuildVoid creates through StarLayer.
            for (int i = 0; i < 3; i++) { _mVoid[i] = null; _voidOp[i] = 0f; }
            _nebN = 0;
            // Eight slots, matching the nebula cap that BuildVoid applies.
            for (int i = 0; i < 8; i++) _nebOp[i] = 0f;
            _domeOp = 1f;
            _textOp = 0f;
            _text = null;
            _atmosR.Clear();
            // Starts as visible, so UpdateFraming only toggles the atmosphere renderers when its
            // computed state differs.
            _atmosVisible = true;
            _mLit = _mGlow = _mGrass = _mWindows = _mGround = _mGrid = _mWall = _mWire = null;
            _mPillars = null;
            _wallGlass = false;
            _gridBase = 0f;
            _grassR.Clear();
            _glowR.Clear();
            _mGiant = _mGiantGlow = null;
            _mSeam = null;
            _domeR = _domeStarsR = null;
            _fxs = _fzs = null;
            _pal = null;
            _mFlora = _mFloraGlow = null;
            _floraR.Clear();
            _mDeck = _mDeckGlow = null;
            _mMotes = _mSwarm = _mDrizzle = _mTraces = _mNodes = _mPulses = _mRiver = null;
            _mRiverBed = null;
            _drizzleR = null;
            _riverGlyphOp = 0.55f;
            _riverBedOp = 0f;
            _riverWarm = false;
            _circuitPath = 0;
            _pulseMesh = null;
            _pulseV = null;
            _paths.Clear();
            _riverSp = 0f;
            _riverOff = 0f;
            _drift = 0f;
            for (int i = 0; i < 3; i++) _skyTex[i] = null;
        }

        float OrbitR(Camera cam)
        {
            // An explicit non-negative OrbitRadius wins; 24 is used when there is no camera.
            if (OrbitRadius >= 0f) return OrbitRadius;
            if (cam == null) return 24f;
            Vector3 p = cam.transform.position, f = cam.transform.forward;
            // Solves p.y + t·f.y = 2 for the distance along the view ray to the plane y = 2. This
            // is only done for downward rays and accepted only inside (0.5, 400). Example: camera
            // at y = 22 with f.y = −0.5 gives t = 40.
            if (f.y < -0.001f) { float t = (2f - p.y) / f.y; if (t > 0.5f && t < 400f) return t; }
            // Otherwise falls back to the straight distance to the converted point (0, 1.5, Cz),
            // clamped to [0.5, 400].
            return Mathf.Clamp(Vector3.Distance(p, ToUnity(0, 1.5, _W.Cz)), 0.5f, 400f);
        }

        void UpdateFraming(float dt, Camera cam)
        {
            float t = _time;
            float OR = OrbitR(cam);
            // Custom worlds scale the step with their width, with a floor of 26; others use a
            // fixed 92.
            float step = _W.Custom ? Mathf.Max(26f, (float)(_W.W * 0.74)) : 92f;
            // Framing is 0 up to half a step and rises linearly to 1. Non-custom example: OR 46
            // gives 0, OR 66 gives 0.5, OR 86 and beyond give 1.
            float framing = Mathf.Clamp01((OR - step * 0.5f) / (_W.Custom ? step * 0.435f : 40f));
            // Closes this fraction of the remaining gap each frame. It is capped at 1, so a frame
            // of a third of a second or longer snaps straight to the target.
            float ge = Mathf.Min(1f, dt * 3f);
            _textOp += (framing * 0.98f - _textOp) * ge;
            if (_mText != null) _mText.SetFloat(ValeIds.Opacity, _textOp);
            if (_text != null && cam != null)
            {
                Vector3 p = cam.transform.position, f0 = cam.transform.forward;
                Vector2 fh = new Vector2(f0.x, f0.z); float fm = fh.magnitude;
                // A camera looking straight up or down has no horizontal heading, so +z is used
                // instead.
                if (fm < 1e-5f) { fh = new Vector2(0, 1); fm = 1f; }
                fh /= fm;
                // The banner stays 40 units ahead along the camera's horizontal heading at a fixed
                // height of 24, turned so its local forward matches that heading.
                _text.position = new Vector3(p.x + fh.x * 40f, 24f, p.z + fh.y * 40f);
                _text.rotation = Quaternion.LookRotation(new Vector3(fh.x, 0f, fh.y), Vector3.up);
            }
            // The dome fades out as framing grows and reaches zero once framing is about 0.77
            // (1/1.3).
            _domeOp += (Mathf.Max(0f, 1f - framing * 1.3f) - _domeOp) * ge;
            if (_domeOp < 0f) _domeOp = 0f;
            if (_mDome != null) _mDome.SetFloat(ValeIds.Opacity, _domeOp);
            // Dome stars take the same value through their Fade property, so they vanish together
            // with the dome.
            if (_mDomeStars != null) _mDomeStars.SetFloat(ValeIds.Fade, _domeOp);
            for (int i = 0; i < 3; i++)
            {
                // a shared shimmer; opacity only
                if (_mVoid[i] == null) continue;
                // The shimmer sh swings between 0.7 and 1.0, so each layer's target is framing ×
                // base × a value in that range.
                float sh = 0.7f + 0.3f * (0.5f + 0.5f * Mathf.Sin(t * _voidPs[i] + _voidPp[i]));
                _voidOp[i] += (framing * _voidBase[i] * sh - _voidOp[i]) * ge;
                _mVoid[i].SetFloat(ValeIds.Opacity, _voidOp[i]);
            }
            for (int i = 0; i < _nebN; i++)
            {
                // Nebula shimmer swings between 0.6 and 1.0. Only the first _nebN entries change;
                // the rest stay at the zero set by ClearRefs or BuildVoid.
                float sh = 0.6f + 0.4f * (0.5f + 0.5f * Mathf.Sin(t * _nebPs[i] + _nebPp[i]));
                _nebOp[i] += (framing * _nebBase[i] * sh - _nebOp[i]) * ge;
            }
            // All eight slots are uploaded as one global array. Each nebula quad carries its own
            // index i in its vertex data.
            Shader.SetGlobalFloatArray(ValeIds.NebOp, _nebOp);
            // the fog band around the orbit distance, following the framing
            float span = (float)(Mathf.Sqrt((float)(_W.W * _W.W + _W.D * _W.D)) * 0.5f);
            // Example: W 80 and D 60 give span 50. At OR 46 with framing 0 the band is 31 to 166;
            // at OR 86 with framing 1 it is 53.5 to 138.5.
            float fogFar = OR + span * (2.4f - 1.35f * framing);
            float fogNear = Mathf.Max(0.1f, OR - span * (0.3f + 0.35f * framing));
            Shader.SetGlobalVector(ValeIds.FogNF, new Vector4(fogNear, fogFar, 0f, 0f));
            Shader.SetGlobalVector(ValeIds.FogCol, new Vector4(0f, 0f, 6f / 255f, 1f));
            if (_mWall != null)
            {
                float wall;
                // With an env, a missing Field falls back to a default FieldEnv. The live pulse is
                // weighted down as framing rises, a framing-driven glow is added, and the sum is
                // capped at 1.
                if (_E != null)
                {
                    Buddies.Habitat.Kit.FieldEnv li = _E.Field ?? new Buddies.Habitat.Kit.FieldEnv();
                    // Oscillates between 0.2 and 1.0 times Opacity; a higher Pulse makes it
                    // oscillate faster.
                    float livW = (float)li.Opacity * (0.6f + 0.4f * Mathf.Sin(t * (1f + (float)li.Pulse * 4f)));
                    wall = Mathf.Min(1f, livW * (1f - framing * 0.55f) + framing
                        * (0.16f + 0.08f * Mathf.Sin(t * 1.6f)));
                    // Glass walls keep 40% of the computed opacity.
                    if (_wallGlass) wall *= 0.4f;
                }
                else wall = (0.4f + framing * 0.55f) * (0.7f + 0.3f * Mathf.Sin(t * 1.6f));
                _mWall.SetFloat(ValeIds.Opacity, wall);
            }
            // Atmosphere renderers show when there is no dome or the dome opacity is above 0.22.
            // They are touched only on a change of state, not every frame.
            bool on = _mDome == null || _domeOp > 0.22f;
            if (on != _atmosVisible) { _atmosVisible = on;
                foreach (Renderer rr in _atmosR) if (rr != null) rr.enabled = on; }
        }

        /// The dome stars: for buddies with a live env the per-stop star payload,
        /// for the rest the authored per-stop star intensity. Then the farther-out
        /// detail field.
        void BuildDomeStars()
        {
            // Each star carries one alpha per stop in a Vector3, so a single mesh serves all three
            // stops.
            ValeMeshBuilder B = PointsB("vale-dome-stars");
            string seed = _seed;
            int idx = 0;
            float[] starSum = new float[3];
            // Env path: the star count is the largest Count over the three stops. Star i lights
            // only in the stops whose Count exceeds i, and its size comes from the stop where it
            // is brightest; a Size of 0 counts as 1.
            if (_E != null)
            {
                Buddies.Habitat.Kit.StarsEnv[] stars = new Buddies.Habitat.Kit.StarsEnv[3];
                int n = 0;
                for (int k = 0; k < 3; k++)
                {
                    // A stop's own sky takes precedence over the env-wide sky.
                    Buddies.Habitat.Kit.SkyEnv tk = _stops[k].Sky ?? _E.Sky;
                    stars[k] = tk?.Stars ?? new Buddies.Habitat.Kit.StarsEnv();
                    n = Mathf.Max(n, stars[k].Count); starSum[k] = (float)stars[k].Brightness;
                }
                for (int i = 0; i < n; i++)
                {
                    // Positions come from hashes of the seed, so a given seed always yields the
                    // same sky. u spans 0–1024 around the dome, and y spans 70–320 down from its
                    // top.
                    double u = Buddies.Habitat.Kit.ValeMath.H01(seed + ":sx" + I(i)) * 1024;
                    double y = 70 + Buddies.Habitat.Kit.ValeMath.H01(seed + ":sy" + I(i)) * 250;
                    double tw = Buddies.Habitat.Kit.ValeMath.H01(seed + ":sa" + I(i));
                    double tm = Buddies.Habitat.Kit.ValeMath.H01(seed + ":sr" + I(i));
                    Vector3 al = default; float mx = -1f; double szv = 1;
                    for (int k = 0; k < 3; k++)
                        if (i < stars[k].Count)
                        {
                            float av = (float)((0.3 + tw * 0.7) * stars[k].Brightness);
                            al[k] = av; if (av > mx) { mx = av; szv = stars[k].Size == 0 ? 1 : stars[k].Size; }
                        }
                    double px = (0.9 + tm * 0.9) * szv;
                    // Point size is 3 + 0.9·px, capped at 5.2. Example: tm 0.5 and szv 1 give px
                    // 1.35 and a size of about 4.2.
                    DomeStar(B, u, y, new Color(1, 1, 1), (float)Math.Min(5.2, 3 + px * 0.9), al, idx++);
                }
            }
            else
            {
                // Env-less path: 360 stars, where a hash above 0.93 marks a star as bright (larger
                // and 1.5× alpha). Each stop's alpha is clamped to 1.
                for (int k = 0; k < 3; k++) starSum[k] = (float)_stops[k].Src.Star;
                for (int i = 0; i < 360; i++)
                {
                    double u = Buddies.Habitat.Kit.ValeMath.H01(seed + ":sx" + I(i)) * 1024;
                    double y = 40 + Buddies.Habitat.Kit.ValeMath.H01(seed + ":sy" + I(i)) * 360;
                    bool br = Buddies.Habitat.Kit.ValeMath.H01(seed + ":sb" + I(i)) > 0.93;
                    double tw = Buddies.Habitat.Kit.ValeMath.H01(seed + ":sa" + I(i));
                    double tm = Buddies.Habitat.Kit.ValeMath.H01(seed + ":sr" + I(i));
                    double px = (0.8 + tm) * (br ? 2.4 : 1);
                    Vector3 al = default;
                    for (int k = 0; k < 3; k++)
                        al[k] = (float)Math.Min(1, (0.32 + tw * 0.68) * _stops[k].Src.Star * (br ? 1.5 : 1));
                    DomeStar(B, u, y, new Color(0.93f, 0.96f, 1f), (float)Math.Min(5.2, 3 + px * 0.6), al, idx++);
                }
            }
            // The detail field is 700 stars drawn from a single FNV-1a hash of the seed, indexed
            // per star and channel.
            ulong dh = Buddies.Habitat.Kit.ValeMath.Fnv1a(seed + ":detail-stars");
            Vector3 gz = default;
            // A stop's detail stars are off at a star sum of 0.15 or less and reach 0.9 at 0.4.
            // Example: a sum of 0.25 gives 0.36.
            for (int k = 0; k < 3; k++) gz[k] = 0.9f * Mathf.Clamp01((starSum[k] - 0.15f) / 0.25f);
            for (int i = 0; i < 700; i++)
            {
                double u = ValePaint.U01(dh, i, 0) * 1024;
                // The 1.35 power skews y toward small values, which DomeStar places nearer the top
                // of the dome.
                double y = 14 + Math.Pow(ValePaint.U01(dh, i, 1), 1.35) * 300;
                double tw = ValePaint.U01(dh, i, 2);
                bool br = ValePaint.U01(dh, i, 3) > 0.97;
                double tp = ValePaint.U01(dh, i, 5);
                // Hash above 0.9 gives warm stars, 0.6 to 0.9 gives blue, and the rest are white.
                Color col = tp > 0.9 ? new Color(1f, 0.87f, 0.75f)
                          : tp > 0.6 ? new Color(0.8f, 0.88f, 1f) : new Color(1, 1, 1);
                float glow = (float)(0.18 + tw * tw * 0.82);
                DomeStar(B, u, y, col, br ? 4.8f : (float)(3 + ValePaint.U01(dh, i, 4) * 0.9),
                    gz * glow, idx++);
            }
            // Additive, with queue 2601, right after the dome's 2600.
            _mDomeStars = ValeMats.Make("ValePoints", "vale-dome-stars",
                2601, ValeBlend.Add, false, false, CullMode.Off, _owned);
            _mDomeStars.SetFloat(ValeIds.Shape, 4f);
            _mDomeStars.SetFloat(ValeIds.Opacity, 1.6f);
            _mDomeStars.SetFloat(ValeIds.Fade, 1f);
            _domeStarsR = AddPiece("vale-dome-stars", B, MeshTopology.Triangles, 2f, _mDomeStars);
        }

        static void DomeStar(ValeMeshBuilder b, double x, double y, Color col, float cssPx,
            Vector3 alphas, int idx)
        {
            // x (0–1024) maps to a full turn of longitude and y (0–512) to the polar angle from
            // the top, on a radius of 105 inside the 110 dome. Example: x 256 and y 256 give (0,
            // 0, 105) before ToUnity.
            double lon = x / 1024.0 * Math.PI * 2, la = y / 512.0 * Math.PI;
            Vector3 p = ToUnity(-Math.Cos(lon) * Math.Sin(la) * 105, Math.Cos(la) * 105,
                Math.Sin(lon) * Math.Sin(la) * 105);
            // The three per-stop alphas ride in the last three components of the extra vector.
            AddPoint(b, p, col, cssPx, 1, new Vector4(8f, alphas.x, alphas.y, alphas.z), idx);
        }

        void BuildDome()
        {
            // 110u, inside the void's 340
            ValeMeshBuilder b = new ValeMeshBuilder("vale-dome", true, true, 1);
            // A 110-radius sphere with 32×16 segments. Front-face culling leaves only the inside
            // faces, which are what the camera sees from within.
            ValeGeo.Sphere(b, 110, 32, 16, ThreeXform.Identity(), UnityEngine.Color.white);
            _mDome = ValeMats.Make("ValeSky", "vale-dome", 2600, ValeBlend.Normal, false, false, CullMode.Front, _owned);
            _mDome.SetFloat(ValeIds.Opacity, 1f);
            _domeR = AddPiece("vale-dome", b, MeshTopology.Triangles, 0f, _mDome);
        }

        // ---------------------------------------------------------------- sky + framing

        /// The three-plane sky's far stars (tags vd/vs/vb) and the standalone
        /// billboards that read as nebulae.
        void BuildVoid()
        {
            // Every star layer and nebula is centred on (0, 12, Cz).
            string seed = _seed; double cz = _W.Cz;
            double cy = 12;
            // A missing sky or deep field falls back to a default DeepFieldEnv.
            Buddies.Habitat.Kit.DeepFieldEnv dfE = _E != null && _E.Sky != null && _E.Sky.DeepField != null
                ? _E.Sky.DeepField : new Buddies.Habitat.Kit.DeepFieldEnv();
            double dfDens = dfE.Density, dfClu = dfE.Clustering;
            double dfBr = dfE.Brightness, dfSz = dfE.Size;
            // Three shells: many small stars far out, fewer mid-sized, and a few large additive
            // ones nearer. Counts and sizes scale with the env's density and size, and each base
            // opacity is capped at 1.
            StarLayer(0, (int)ThreeJs.Round(820 * dfDens), "vd", 1.4 * dfSz, false, 80, 340, seed, cz, cy, dfClu);
            _voidBase[0] = (float)Math.Min(1, 0.42 * dfBr);
            StarLayer(1, (int)ThreeJs.Round(240 * dfDens), "vs", 2.3 * dfSz, false, 95, 300, seed, cz, cy, dfClu);
            _voidBase[1] = (float)Math.Min(1, 0.6 * dfBr);
            StarLayer(2, (int)ThreeJs.Round(26 * dfDens), "vb", 4.4 * dfSz, true, 110, 250, seed, cz, cy, dfClu);
            _voidBase[2] = (float)Math.Min(1, 0.85 * dfBr);
            double[] nhues = { dfE.NebHueA, dfE.NebHueB, dfE.NebHueC };
            double[] radii = { 150, 205, 175 };
            // Rounded and clamped to 0–8 so every nebula fits the fixed opacity arrays.
            int nebN = Math.Min(8, Math.Max(0, (int)ThreeJs.Round(dfE.NebCount)));
            ValeMeshBuilder NB = new ValeMeshBuilder("vale-void-nebs", false, true, 3);
            for (int i = 0; i < nebN; i++)
            {
                // Hue and radius cycle through three values by index.
                double hue = nhues[i % 3], R = radii[i % 3];
                // uz lies between −0.1 and 0.7, keeping nebulae near or above the horizon. rr
                // completes the unit-sphere point, and height is squashed by 0.7.
                double uz = ValeMath.H01(seed + "nbu" + I(i)) * 0.8 - 0.1;
                double ang = ValeMath.H01(seed + "nbt" + I(i)) * 6.28318;
                double B = 70 + ValeMath.H01(seed + "nbs" + I(i)) * 70;
                double rr = Math.Sqrt(Math.Max(0, 1 - Math.Min(1, uz * uz)));
                double qx = Math.Cos(ang) * rr * R, qy = cy + uz * R * 0.7,
                       az = cz + Math.Sin(ang) * rr * R;
                // e2 is the unit direction from the nebula toward the centre (0, cy, cz).
                Vector3 e2 = new Vector3(0 - (float)qx, (float)(cy - qy), (float)(cz - az)).normalized;
                // u is horizontal and perpendicular to e2. When e2 is vertical it falls back to
                // the x axis to avoid a zero-length vector.
                double ux = e2.z, uy = 0, uw = -e2.x;
                double ul = Math.Sqrt(ux * ux + uw * uw); if (ul < 1e-9) { ux = 1; uw = 0; ul = 1; }
                ux /= ul; uw /= ul;
                // v = e2 × u, so u and v span a quad that faces the centre.
                double vx = e2.y * uw - e2.z * uy, vy = e2.z * ux - e2.x * uw, vw = e2.x * uy - e2.y * ux;
                // The radial gradient stops at 0, 0.4 and 1 travel as vertex colour plus two extra
                // vectors. The outer stop has zero alpha.
                ValeCanvas.Stop c0 = ValeCanvas.Hsla(0, hue, 70, 62, 0.5), c1 = ValeCanvas.Hsla(0.4, hue, 65, 48, 0.22),
                    c2 = ValeCanvas.Hsla(1, hue, 60, 40, 0);
                Color colp = new Color((float)c0.R, (float)c0.G, (float)c0.B, (float)c0.A);
                Vector4 pr = new Vector4((float)c1.R, (float)c1.G, (float)c1.B, (float)c1.A),
                    rd = new Vector4((float)c2.R, (float)c2.G, (float)c2.B, 0);
                int vs = NB.Count;
                // Z is the half-side; the quad's side B lies between 70 and 140.
                double Z = B * 0.5;
                for (int k = 0; k < 4; k++)
                {
                    // k = 0..3 walks the corners (−1,−1), (1,−1), (1,1), (−1,1) for NB.Quad.
                    int si = k is 0 or 3 ? -1 : 1, sj = k < 2 ? -1 : 1;
                    NB.V(ToUnity(qx + (ux * si + vx * sj) * Z, qy + (0 + vy * sj) * Z, az + (uw * si + vw * sj) * Z),
                        Vector3.up, colp, new Vector4(si, sj, i, 0), pr, rd);
                }
                NB.Quad(vs);
                // Base opacity is 0.10 to 0.15 times NebBright; the phase is 2·i, so nebulae
                // shimmer out of step.
                _nebBase[i] = (float)((0.1 + ValeMath.H01(seed + "nbo" + I(i)) * 0.05) * dfE.NebBright);
                _nebPs[i] = (float)(0.4 + ValeMath.H01(seed + "nbp" + I(i)) * 0.3);
                _nebPp[i] = i * 2;
                _nebOp[i] = 0;
            }
            _nebN = nebN;
            // The material and piece are created only when there is at least one nebula.
            if (nebN > 0)
            {
                Material NM = ValeMats.Plain("ValeNeb", "vale-void-nebs", 2610, _owned);
                AddPiece("vale-void-nebs", NB, MeshTopology.Triangles, 0f, NM);
            }
        }

        void StarLayer(int li, int n, string tag, double size, bool additive,
            double rMin, double rMax, string seed, double cz, double CY, double CLU)
        {
            // An empty layer creates nothing and leaves _mVoid[li] as it was, which is null after
            // ClearRefs, so UpdateFraming skips it.
            if (n <= 0) return;
            ValeMeshBuilder b = PointsB("vale-void-" + tag);
            for (int i = 0; i < n; i++)
            {
                double uz, ang;
                // Cluster centres hash only the seed and cluster index, not the tag, so all three
                // layers share the same ten clusters. Members are jittered by ±0.225 in uz and
                // ±0.35 rad in angle.
                if (ValeMath.H01(seed + tag + "k" + I(i)) < CLU)                  // a star's home is one of ten clusters
                {
                    int cj = ThreeJs.Or0(ValeMath.H01(seed + tag + "ki" + I(i)) * 10);
                    uz = ValeMath.H01(seed + "ku" + I(cj)) * 2 - 1
                        + (ValeMath.H01(seed + tag + "ju" + I(i)) - 0.5) * 0.45;
                    ang = ValeMath.H01(seed + "kt" + I(cj)) * 6.28318
                        + (ValeMath.H01(seed + tag + "jt" + I(i)) - 0.5) * 0.7;
                }
                else
                {
                    uz = ValeMath.H01(seed + tag + "u" + I(i)) * 2 - 1;
                    ang = ValeMath.H01(seed + tag + "t" + I(i)) * 6.28318;
                }
                // Jitter can push uz past ±1; clamping keeps the square root below real and the
                // star on the sphere.
                if (uz < -1) uz = -1; else if (uz > 1) uz = 1;
                // Each star's radius lies between rMin and rMax; height is squashed by 0.8.
                double R = rMin + ValeMath.H01(seed + tag + "r" + I(i)) * (rMax - rMin);
                double r = Math.Sqrt(Math.Max(0, 1 - uz * uz));
                double cv = ValeMath.H01(seed + tag + "cv" + I(i));
                float cr, cgl, cb2;
                // Hash above 0.9 gives warm, 0.62 to 0.9 gives blue, and the rest are near white.
                if (cv > 0.9) { cr = 1f; cgl = 0.82f; cb2 = 0.6f; }
                else if (cv > 0.62) { cr = 0.72f; cgl = 0.84f; cb2 = 1f; }
                else { cr = 0.92f; cgl = 0.95f; cb2 = 1f; }
                // Brightness from 0.32 to 1 scales the tint.
                float bri = (float)(0.32 + ValeMath.H01(seed + tag + "b" + I(i)) * 0.68);
                AddPoint(b, ToUnity(
                    Math.Cos(ang) * r * R,
                    CY + uz * R * 0.8,
                    cz + Math.Sin(ang) * r * R),
                    new UnityEngine.Color(cr * bri, cgl * bri, cb2 * bri), (float)size, 1,
                    UnityEngine.Vector4.zero, i);
            }
            // Queue 2611 + li orders the layers after the nebulae' 2610. The bright layer adds;
            // the others use premultiplied blending.
            Material m = ValeMats.Make("ValePoints", "vale-void-" + tag,
                2611 + li, additive ? ValeBlend.Add : ValeBlend.Premul, false, false, CullMode.Off, _owned);
            m.SetFloat(ValeIds.Opacity, 0f);            // start dark; the framing fade raises it
            _mVoid[li] = m;
            _voidOp[li] = 0;
            AddPiece("vale-void-" + tag, b, MeshTopology.Triangles, 2f, m);
        }

        void BuildFraming()
        {
            // The banner texture goes on _owned next to the materials.
            Texture2D tex = ValePaint.ToTexture(ValePaint.ContainText(_seed),
                true, false, "vale-containment-banner"); _owned.Add(tex);
            ValeMeshBuilder bn = new ValeMeshBuilder("vale-banner", false, true, 2);
            int bs = bn.Count;
            // A 30 × 4.55 quad with normals toward −z and UVs at its corners.
            bn.V(new Vector3(-15, -2.275f, 0), UnityEngine.Vector3.back, UnityEngine.Color.white, new Vector4(0, 0), UnityEngine.Vector4.zero, UnityEngine.Vector4.zero);
            bn.V(new Vector3( 15, -2.275f, 0), UnityEngine.Vector3.back, UnityEngine.Color.white, new Vector4(1, 0), UnityEngine.Vector4.zero, UnityEngine.Vector4.zero);
            bn.V(new Vector3( 15, 2.275f, 0), UnityEngine.Vector3.back, UnityEngine.Color.white, new Vector4(1, 1), UnityEngine.Vector4.zero, UnityEngine.Vector4.zero);
            bn.V(new Vector3(-15, 2.275f, 0), UnityEngine.Vector3.back, UnityEngine.Color.white, new Vector4(0, 1), UnityEngine.Vector4.zero, UnityEngine.Vector4.zero);
            bn.Quad(bs);
            _mText = ValeMats.Make("ValeTex", "vale-banner", 2800, ValeBlend.Normal, false, false, CullMode.Off, _owned);
            _mText.SetTexture(ValeIds.MainTex, tex);
            _mText.SetFloat(ValeIds.Opacity, 0f);       // fades in with the framing
            Renderer br = AddPiece("vale-banner", bn, MeshTopology.Triangles, 0f, _mText);
            // AddPiece may return null; _text then stays null and UpdateFraming leaves the banner
            // unplaced. Otherwise the height of 24 matches the per-frame placement.
            if (br != null) { _text = br.transform; _text.localPosition = new Vector3(0f, 24f, 0f); }
        }
    }
}

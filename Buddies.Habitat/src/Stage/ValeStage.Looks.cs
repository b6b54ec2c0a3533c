/*
 * Builds and animates the stage's look: an optional atmosphere layer of stars, planets, rings and
 * code-rain strips, three time-of-day stops with their sky textures, and the blend that turns a
 * time-of-day value into light colours, material settings and shader globals. Build clears earlier
 * objects, reads the layout, runs PrepareLooks before any builder so the stops exist, and calls
 * SetTod only after every builder has run and _built is set. SetTod blends two entries of _stops
 * into fields such as _lglow, _lflora and _night. ApplyLookToMaterials, ApplyDetailLook,
 * UpdateAtmos and the bloom properties then read those fields. Textures and materials made here go
 * into _owned, which Clear destroys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Habitat.Kit;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;
using ThreeJs = Buddies.Evolution.View.Stage.ThreeJs;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;
using ThreeXform = Buddies.Evolution.View.Stage.ThreeXform;

namespace Buddies.Habitat.Stage {
    public sealed partial class ValeStage {
        /// <summary>
        /// Build calls this only when the environment has Sky.Atmos. Every random value is a
        /// ValeMath.H01 hash of the seed plus a tag and an index, so one seed always gives the same
        /// sky. Each non-null renderer is kept in _atmosR.
        /// </summary>
        void BuildAtmosEnv() {
            // The suffix keeps these hash keys apart from keys made from the bare seed.
            string seed = _seed + ":atm";
            var A = _E.Sky.Atmos;
            var dens = _L.Dens;

            // Starfield - 520*stars*max(SEAM_W,dens) points, always Add.
            int STAR = (int)ThreeJs.Round(520 * A.Stars * Math.Max(SEAM_W, dens));
            // Here cheap is true when Fx.parity is off. It picks the point size, the extra shape
            // settings and whether twinkle data is written.
            bool cheap = !Fx.parity;
            if (STAR > 0) {
                var sv = PointsB("vale-atmos-stars");
                for (var i = 0; i < STAR; i++) {
                    // az spans one full turn. el runs from 0.08 to 1.36 radians away from straight
                    // up, and cos(1.36) is about 0.21, so every star stays above the horizontal
                    // plane.
                    var az = ValeMath.H01(seed + "sa" + I(i)) * 6.2832;
                    var el = 0.08 + ValeMath.H01(seed + "sb" + I(i)) * 1.28;
                    var T = ValeMath.H01(seed + "sc" + I(i));
                    var col = ThreeCol.Hsl(SEAM_FLAT + 0.12 * T, FR_MIX, 0.7 + SEAM_W * T);
                    // Twinkle data goes into the per-point vector only when cheap and Fx.twinkle
                    // are both set; otherwise the vector is zero.
                    var aux = cheap && Fx.twinkle
                        ? new UnityEngine.Vector4(6f, (float)T, (float)ValeMath.H01(seed + "sd" + I(i)), 0)
                        : UnityEngine.Vector4.zero;
                    // Places the point on a sphere of radius 100, with y = cos(el) as the up axis.
                    // el = 0 gives (0, 100, 0) before the z flip in ToUnity.
                    AddPoint(sv, ToUnity(Math.Sin(el) * Math.Cos(az) * 100,
                                         Math.Cos(el) * 100,
                                         Math.Sin(el) * Math.Sin(az) * 100),
                             Lc(col), cheap ? 1.2f : SEE_HOLD_OUT, 0, aux, i);
                }
                // Additive blend with culling off. Passing _owned registers the material so Clear
                // destroys it.
                _mAtmosStars = ValeMats.Make("ValePoints", "vale-atmos-stars", 2620,
                    ValeBlend.Add, false, false, UnityEngine.Rendering.CullMode.Off, _owned);
                // The shape and size floats are set only in cheap mode; otherwise the material
                // keeps what ValeMats.Make gave it.
                if (cheap) {
                    _mAtmosStars.SetFloat(ValeIds.Shape, 4f);
                    _mAtmosStars.SetFloat(ValeIds.MaxCss, 4.5f);
                }
                // AddPiece can return null, so only a real renderer is tracked.
                var rs = AddPiece("vale-atmos-stars", sv, MeshTopology.Triangles, 2f,
                    _mAtmosStars, false);
                if (rs != null) _atmosR.Add(rs);
            }

            // Planets
            int NP = ThreeJs.Or0(A.Planets);
            // Bodies and rings use separate builders so each gets its own material: opaque planets
            // and translucent rings.
            var pb = new ValeMeshBuilder("vale-atmos-planets", true, true, 1);
            var prb = new ValeMeshBuilder("vale-atmos-rings", true, true, 2);
            for (var j = 0; j < NP; j++) {
                // Radius runs from 2.5 to 7.5. el runs from 0.25 to 1.0 away from up, on a shell
                // of radius 90, inside the star shell at 100.
                var r = 2.5 + ValeMath.H01(seed + "pr" + I(j)) * 5;
                var h = ValeMath.H01(seed + "ph" + I(j));
                var az = ValeMath.H01(seed + "pa" + I(j)) * 6.2832;
                var el = 0.25 + ValeMath.H01(seed + "pb" + I(j)) * 0.75;
                var rr = Math.Sin(el) * Math.Cos(az) * 90;
                var vr = Math.Cos(el) * 90;
                var zz = Math.Sin(el) * Math.Sin(az) * 90;
                var col = ThreeCol.Hsl(h, 0.5, 0.5);
                // The emission colour uses the same hue as the body, scaled by 0.7. It is passed
                // to the sphere as a vector with w = 0.
                var em = ThreeCol.Scale(ThreeCol.Hsl(h, DECK_LIGHT_RAIL_H, 0.28), 0.7);
                ValeGeo.Sphere(pb, r, 22, 16, ThreeXform.Make(rr, vr, zz, 0, 0, 0, 1, 1, 1), Lc(col),
                    new UnityEngine.Vector4(em.x, em.y, em.z, 0f));
                // About half the planets get a ring, from 1.4r to 2.1r with 40 segments. It shares
                // the planet's centre, with a fixed 1.1 tilt and a hashed second angle of up to 3
                // radians.
                if (ValeMath.H01(seed + "prr" + I(j)) > .5) {
                    ValeGeo.Ring(prb, r * 1.4, r * 2.1, 40,
                        ThreeXform.Make(rr, vr, zz, 1.1,
                            ValeMath.H01(seed + "prx" + I(j)) * 3, SEAM_W, 1, 1, 1), Lc(ThreeCol.Hsl(h, DECK_LIGHT_RAIL_H, 0.65)));
                }
            }
            // A piece and its material are made only when the builder holds geometry.
            if (!pb.Empty) {
                var p1 = ValeMats.Plain("ValePlanet", "vale-atmos-planets", 2000, _owned);
                var rsP = AddPiece("vale-atmos-planets", pb, MeshTopology.Triangles, 0, p1, false);
                if (rsP != null) _atmosR.Add(rsP);
            }
            if (!prb.Empty) {
                var rg = ValeMats.Make("ValeGlow", "vale-atmos-rings", 2622,
                    ValeBlend.Normal, false, false, UnityEngine.Rendering.CullMode.Off, _owned);
                // Rings keep a fixed opacity of 0.4; nothing in the look code changes it later.
                rg.SetFloat(ValeIds.Opacity, 0.4f);
                var rs = AddPiece("vale-atmos-rings", prb, MeshTopology.Triangles, 0, rg, false);
                if (rs != null) _atmosR.Add(rs);
            }

            // Code rain - textured strips behind and beside the platform.
            double CODE_RAIN = A.CodeRain;
            // Below 0.01 there is no rain at all. Otherwise N = round(30 * CODE_RAIN); for
            // example, 0.5 gives 15 strips.
            if (CODE_RAIN > 0.01) {
                int N = (int)ThreeJs.Round(30 * CODE_RAIN);
                var rb = new ValeMeshBuilder("vale-atmos-rain", false, true, 2);
                for (var i = 0; i < N; i++) {
                    double side = ValeMath.H01(seed + "cw" + I(i));
                    double x0, z;
                    // The side hash picks a place. Below DECK_LIGHT_RAIL_H a strip sits past the
                    // far edge in z, 1 to 7 units beyond Cz - D/2, spread over 1.05 of the width.
                    // Otherwise it stands at x = ±(W/2 + 1), and the left side is chosen when the
                    // hash is below GRASS_G.
                    if (side < DECK_LIGHT_RAIL_H) {
                        x0 = (ValeMath.H01(seed + "cx" + I(i)) - .5) * _W.W * 1.05;
                        z = _W.Cz - _W.D / 2 - 1.0 - ValeMath.H01(seed + "cd" + I(i)) * 6;
                    } else {
                        x0 = (side < GRASS_G ? -1 : 1) * (_W.W / 2 + 1);
                        z = _W.Cz + (ValeMath.H01(seed + "cz" + I(i)) - .5) * _W.D;
                    }
                    // Length runs from 8 to 20. Centring at L/2 + 0.5 puts the bottom edge 0.5
                    // above the base height; L = 12 gives a centre at 6.5, spanning 0.5 to 12.5.
                    double L = 8 + ValeMath.H01(seed + "ch" + I(i)) * 12;
                    double th = ValeMath.H01(seed + "co" + I(i));
                    double sp = 0.15 + ValeMath.H01(seed + "cs" + I(i)) * 0.5;
                    // Side strips get a quarter turn on the second rotation argument; back strips
                    // get none.
                    var Xc = ThreeXform.Make(x0, L / 2 + .5, z, 0,
                        side >= DECK_LIGHT_RAIL_H ? Math.PI / 2 : 0, 0, 1, 1, 1);
                    // Width runs from 2 to 3.5, with max(1, round(L/4)) segments along the length;
                    // L = 12 gives 3. The vector carries the hashed offset th and a negative
                    // scroll speed of -0.96 * sp.
                    ValeGeo.PlaneQuad(rb, 2 + ValeMath.H01(seed + "cwd" + I(i)) * 1.5, L, Xc,
                        UnityEngine.Color.white, 1,
                        Math.Max(1, ThreeJs.Round(L / 4)),
                        new UnityEngine.Vector4(0, (float)th, 0, (float)(-sp*0.96)));
                }
                // The texture must be the last item added to _owned, because the SetTexture call
                // below reads it back as the final element.
                _owned.Add(ValePaint.ToTexture(ValePaint.CodeRainTex(), false, true, "vale-code-rain"));
                // In cheap mode the blend is Alpha; otherwise it is Add.
                _mRain = ValeMats.Make("ValeTex", "vale-atmos-rain", 2624,
                    cheap ? ValeBlend.Alpha : ValeBlend.Add, false, false, UnityEngine.Rendering.CullMode.Off, _owned);
                _mRain.SetTexture(ValeIds.MainTex, _owned[_owned.Count - 1] as UnityEngine.Texture);
                var rs = AddPiece("vale-atmos-rain", rb, MeshTopology.Triangles, 0, _mRain, false);
                if (rs != null) _atmosR.Add(rs);
            }
        }

        /// <summary>
        /// Per-frame star opacity is (0.45 + 0.5 * min(1.4, glow)) * (0.82 + 0.18 * sin(1.5t)).
        /// With glow = 1 it swings between about 0.61 and 0.95, once every 2π/1.5 ≈ 4.2 seconds. It
        /// does nothing before the star material exists or while the atmosphere is hidden.
        /// </summary>
        void UpdateAtmos(float time) {
            if (_mAtmosStars == null || !_atmosVisible) return;
            _mAtmosStars.SetFloat(ValeIds.Opacity,
                (0.45f + Mathf.Min(1.4f, _lglow) * 0.5f) * (0.82f + 0.18f * Mathf.Sin(time * 1.5f)));
        }

        /// <summary>
        /// Turns a look's hex strings and doubles into vectors and floats once, so SetTod can blend
        /// stops without parsing. Src and Sky are kept for sky-texture matching and for BlendLook.
        /// Flora and DomeC go through ThreeCol.Int rather than ThreeCol.Hex.
        /// </summary>
        ValeStage.Stop Resolve(Buddies.Habitat.Kit.ValeLook k) => new Stop {
            Src = k, Sky = k.Sky,
            Key = ThreeCol.Hex(k.Key), Amb = ThreeCol.Hex(k.Amb), Rim = ThreeCol.Hex(k.Rim),
            KeyI = (float)k.KeyI, AmbI = (float)k.AmbI, RimI = (float)k.RimI,
            Glow = (float)k.Glow, Grid = (float)k.Grid, Win = (float)k.Win,
            Ground = ThreeCol.Hex(k.Ground), Flora = ThreeCol.Int(k.Flora),
            DomeBright = (float)k.DomeBright, DomeC = ThreeCol.Int(k.DomeC),
            Top = ThreeCol.Hex(k.SkyTop), Mid = ThreeCol.Hex(k.SkyMid), Horiz = ThreeCol.Hex(k.Horiz),
        };
        /// <summary>
        /// Fills the three stops from StopNames and drops the cached sky textures; earlier textures
        /// stay in _owned until Clear. In continuous-day mode all three are made up front, because
        /// SetTod can blend any neighbouring pair. Otherwise SkyTex builds them on demand.
        /// </summary>
        void PrepareLooks() {
            for (var i = 0; i < 3; i++) { _stops[i] = Resolve(Buddies.Habitat.Kit.ValeMath.Td(_L, StopNames[i])); _skyTex[i] = null; }
            if (Fx.continuousDay) for (var i = 0; i < 3; i++) SkyTex(i);
        }
        Texture2D SkyTex(int i) {
            if (_skyTex[i] != null) return _skyTex[i];
            // Before painting, reuses another stop's texture when the sky matches. In env mode the
            // match is the same Sky object; otherwise SkyTop, Neb and Star must all be equal. A
            // shared texture is not added to _owned again, so it is destroyed once.
            for (var j = 0; j < 3; j++) if (j != i && _skyTex[j] != null) {
                var same = _E != null ? ReferenceEquals(_stops[j].Sky, _stops[i].Sky)
                            : _stops[j].Src.SkyTop == _stops[i].Src.SkyTop && _stops[j].Src.Neb == _stops[i].Src.Neb && _stops[j].Src.Star == _stops[i].Src.Star;
                if (same) return _skyTex[i] = _skyTex[j];
            }
            // In this method cheap holds Fx.parity itself and is passed to the painters.
            bool cheap = Fx.parity;
            // Env mode falls back from the stop's Sky to the environment's Sky, and then to a new
            // SkyEnv.
            var t = ValePaint.ToTexture(_E != null
                ? ValePaint.SkyTextureEnv(_seed, _stops[i].Sky ?? _E.Sky ?? new SkyEnv(), cheap)
                : ValePaint.SkyTexture(_seed, _stops[i].Src, cheap), true, false, "vale-sky-" + StopNames[i]);
            _owned.Add(t);
            return _skyTex[i] = t;
        }
        public void SetTod(double todT) {
            _todT = Clamp01(todT);
            // Returns only when nothing is built and the stops were never prepared, since there is
            // then nothing to blend.
            if (!_built && _stops[0] == null) return;
            int a, b; float f;
            if (!Fx.continuousDay) {
                var key = Buddies.Habitat.Kit.ValeMath.TodOf(_todT);
                int i = key == "night" ? 0 : key == "golden" ? 1 : 2;
                a = i; b = i; f = 0;
            } else if (_todT <= .5) { a = 0; b = 1; f = (float)(_todT / .5); }
            else { a = 1; b = 2; f = (float)((_todT - .5) / .5); }
            // Near the ends the pair snaps to one stop. This lets the dome, star weights and
            // BlendLook take their single-stop paths. At f ≥ 0.9995 the stop becomes b with f = 0.
            if (f <= .0005f) b = a;
            if (f >= .9995f) { a = b; f = 0; }
            var X = _stops[a]; var Y = _stops[b];
            _lk = L4(X.Key, Y.Key, f); _la = L4(X.Amb, Y.Amb, f); _lr = L4(X.Rim, Y.Rim, f);
            _lkI = Lf(X.KeyI, Y.KeyI, f); _laI = Lf(X.AmbI, Y.AmbI, f); _lrI = Lf(X.RimI, Y.RimI, f);
            _lglow = Lf(X.Glow, Y.Glow, f); _lgrid = Lf(X.Grid, Y.Grid, f); _lwin = Lf(X.Win, Y.Win, f);
            _lground = L4(X.Ground, Y.Ground, f); _lflora = L4(X.Flora, Y.Flora, f);
            _ltop = L4(X.Top, Y.Top, f); _lmid = L4(X.Mid, Y.Mid, f); _lhoriz = L4(X.Horiz, Y.Horiz, f);
            // Maps glow 0.35 and below to 0 and glow 1 or more to 1; glow 0.675 gives 0.5.
            _night = Mathf.Clamp01((_lglow - .35f) / .65f);
            _lookPublic = BlendLook(X.Src, Y.Src, f);

            // Light colours are premultiplied by intensity with alpha forced to 1. Rim light
            // exists only in env mode and above an intensity of 0.001; otherwise it is black.
            _keyCol = _lk * _lkI; _keyCol.w = 1;
            _ambCol = _la * _laI; _ambCol.w = 1;
            _rimCol = _E != null && _lrI > .001f ? _lr * _lrI : UnityEngine.Vector4.zero; _rimCol.w = 1;
            // ApplyLights reads the three colours above, so it must come after them.
            ApplyLights();

            if (_mDome != null) {
                // In env mode the dome tint is a grey from DomeBright; otherwise it is the stop's
                // DomeC colour.
                var cA = _E != null ? new UnityEngine.Vector4(X.DomeBright, X.DomeBright, X.DomeBright, 1) : X.DomeC;
                var cB = _E != null ? new UnityEngine.Vector4(Y.DomeBright, Y.DomeBright, Y.DomeBright, 1) : Y.DomeC;
                // SkyTex may paint the textures here on first use. Mix is 0 when both sides are
                // the same stop.
                _mDome.SetTexture(ValeIds.MainTex, SkyTex(a)); _mDome.SetTexture(ValeIds.SkyB, SkyTex(b));
                _mDome.SetVector(ValeIds.Color, cA); _mDome.SetVector(ValeIds.ColorB, cB);
                _mDome.SetFloat(ValeIds.Mix, a == b ? 0 : f);
            }
            if (_mDomeStars != null) {
                // Per-stop weights indexed by stop number. a = 1, b = 2, f = 0.3 gives (0, 0.7,
                // 0.3, 0); a single stop gets a weight of 1.
                var w = new UnityEngine.Vector4(0, 0, 0, 0);
                w[a] += 1f - (a == b ? 0 : f);
                if (a != b) w[b] += f;
                _mDomeStars.SetVector(ValeIds.StopW, w);
                // Star brightness comes from DomeBright, or from the luminance of DomeC, blended
                // and never below 0.75.
                float fa = _E != null ? X.DomeBright : Lum(X.DomeC), fb = _E != null ? Y.DomeBright : Lum(Y.DomeC);
                var s = Mathf.Max(0.75f, Lf(fa, fb, a == b ? 0 : f));
                _mDomeStars.SetVector(ValeIds.Color, new UnityEngine.Vector4(s, s, s, 1));
            }
            ApplyLookToMaterials();
            // Detail globals are pushed only after Build has finished. Build's own call comes
            // after _built is set, so it does reach them.
            if (_built) ApplyDetailLook();
        }
        /// <summary>
        /// Rec. 709 luma weights on the linear channels.
        /// </summary>
        static float Lum(UnityEngine.Vector4 c) => 0.2126f * c.x + 0.7152f * c.y + 0.0722f * c.z;

        /// <summary>
        /// Pushes the blended values into whichever materials exist; any can be null when its
        /// builder made nothing. Glow opacities use 0.45 + 0.55g, so g = 1 gives 1.0. Ground colour
        /// and grid opacity apply only outside env mode, and the grid only when _circuitPath is 0.
        /// </summary>
        void ApplyLookToMaterials() {
            float g = _lglow;
            if (_mGlow != null) _mGlow.SetFloat(ValeIds.Opacity, 0.45f + g * 0.55f);
            if (_mLit != null) _mLit.SetVector(ValeIds.Color, _lflora);
            if (_mGiant != null) _mGiant.SetVector(ValeIds.Color, _lflora);
            if (_mGiantGlow != null) _mGiantGlow.SetFloat(ValeIds.Opacity, 0.45f + g * 0.55f);
            if (_mSeam != null) _mSeam.SetFloat(ValeIds.Opacity, SeamOpacity(g));
            if (_mFlora != null) _mFlora.SetVector(ValeIds.Color, _lflora);
            if (_mFloraGlow != null) _mFloraGlow.SetFloat(ValeIds.Opacity, 0.45f + g * 0.55f);
            if (_mGround != null && _E == null) _mGround.SetVector(ValeIds.Color, _lground);
            if (_mMotes != null) _mMotes.SetFloat(ValeIds.Opacity, SEE_IN + g * 0.3f);
            if (_mWindows != null) _mWindows.SetFloat(ValeIds.Opacity, _E != null ? 0.35f + Mathf.Min(1f, g) * 0.55f : 0.35f + _lwin * 0.65f);
            if (_mRain != null) _mRain.SetFloat(ValeIds.Opacity, 0.45f + Mathf.Min(1.4f, g) * 0.35f);
            if (_mGrid != null && _E == null && _circuitPath == 0) _mGrid.SetFloat(ValeIds.Opacity, 0.12f + _lgrid * GIANT_SEAM_W);
        }

        /// <summary>
        /// Sets shader globals from _night. Haze alpha is Fx.haze * night, but only when Fx.parity
        /// is off, and 0 otherwise. The rim tint falls back to the key colour when the rim colour's
        /// channels sum to 0.02 or less. Surf packs the facet, sheen and rim strengths, zeroed in
        /// parity mode, with night in w.
        /// </summary>
        void ApplyDetailLook() {
            bool detail = !Fx.parity;
            float f = _night;
            var haze = ThreeCol.Display(ThreeCol.Scale(ThreeCol.Lerp(_lhoriz, _lmid, 0.35f), FR_SLOPE_G));
            haze.w = detail ? Fx.haze * f : 0;
            UnityEngine.Shader.SetGlobalVector(ValeIds.Haze, haze);
            UnityEngine.Shader.SetGlobalVector(ValeIds.SheenCol, ThreeCol.Scale(ThreeCol.Lerp(_lhoriz, _ltop, SEE_IN), FR_MIX + 0.65 * f));
            var rimT = (_lr.x + _lr.y + _lr.z) > 0.02f ? _lr : _lk;
            UnityEngine.Shader.SetGlobalVector(ValeIds.RimTint, ThreeCol.Scale(rimT, f));
            UnityEngine.Shader.SetGlobalVector(ValeIds.Surf, new UnityEngine.Vector4(detail ? Fx.facet : 0, detail ? Fx.sheen : 0, detail ? Fx.rim : 0, f));
        }

        /// <summary>
        /// Plain linear interpolation with no clamping; f = 0 returns a and f = 1 returns b.
        /// </summary>
        static UnityEngine.Vector4 L4(UnityEngine.Vector4 a, UnityEngine.Vector4 b, float f) => a + (b - a) * f;
        static float Lf(float a, float b, float f) => a + (b - a) * f;
        // Continuous colours/intensities blend, the rest switches at the midpoint.
        static Buddies.Habitat.Kit.ValeLook BlendLook(Buddies.Habitat.Kit.ValeLook a, Buddies.Habitat.Kit.ValeLook b, float f) {
            // Returns a itself at f ≤ 0 or when both are the same object, so no copy is made.
            // Otherwise it builds a new look.
            if (f <= 0 || ReferenceEquals(a, b)) return a;
            return new Buddies.Habitat.Kit.ValeLook {
                SkyTop = LerpHex(a.SkyTop, b.SkyTop, f), SkyMid = LerpHex(a.SkyMid, b.SkyMid, f),
                Horiz = LerpHex(a.Horiz, b.Horiz, f),
                Sky = f < .5f ? a.Sky : b.Sky, DomeBright = a.DomeBright + (b.DomeBright - a.DomeBright) * f,
                DomeC = f < .5f ? a.DomeC : b.DomeC,
                Neb = a.Neb + (b.Neb - a.Neb) * f, Star = a.Star + (b.Star - a.Star) * f,
                Fog = a.Fog, FogN = a.FogN + (b.FogN - a.FogN) * f, FogF = a.FogF + (b.FogF - a.FogF) * f,
                Key = LerpHex(a.Key, b.Key, f), KeyI = a.KeyI + (b.KeyI - a.KeyI) * f,
                Amb = LerpHex(a.Amb, b.Amb, f), AmbI = a.AmbI + (b.AmbI - a.AmbI) * f,
                Rim = LerpHex(a.Rim, b.Rim, f), RimI = a.RimI + (b.RimI - a.RimI) * f,
                Glow = a.Glow + (b.Glow - a.Glow) * f, Grid = a.Grid + (b.Grid - a.Grid) * f,
                Ground = LerpHex(a.Ground, b.Ground, f), Flora = f < .5f ? a.Flora : b.Flora,
                Win = a.Win + (b.Win - a.Win) * f,
            };
        }
        /// <summary>
        /// Parses both colours, interpolates them with ThreeCol.Lerp and passes each channel
        /// through LinearToSrgb. It clamps to [0, 1], scales to 0–255 and rounds. A channel of 0.5
        /// after conversion becomes 128, written as "80" in the lowercase "#rrggbb" result.
        /// </summary>
        static string LerpHex(string a, string b, float f) {
            var A = ThreeCol.Hex(a); var B = ThreeCol.Hex(b);
            var C = ThreeCol.Lerp(A, B, f);
            int r = (int)Math.Round(Math.Min(1, Math.Max(0, Buddies.Habitat.Kit.ValeMath.LinearToSrgb(C.x))) * 255);
            int g = (int)Math.Round(Math.Min(1, Math.Max(0, Buddies.Habitat.Kit.ValeMath.LinearToSrgb(C.y))) * 255);
            int bl = (int)Math.Round(Math.Min(1, Math.Max(0, Buddies.Habitat.Kit.ValeMath.LinearToSrgb(C.z))) * 255);
            return "#" + r.ToString("x2") + g.ToString("x2") + bl.ToString("x2");
        }
        public Buddies.Habitat.Kit.ValeWorld World => _W;
        public Buddies.Habitat.Kit.ValeMath.Terrain Terrain => _T;
        public Buddies.Habitat.Kit.ValeLook Look => _lookPublic;
        public Buddies.Habitat.Kit.ValeLayout Layout => _L;
        public string Governor => _gov;
        /// <summary>
        /// The low tier always reports the wilds as shed, whatever the flag says.
        /// </summary>
        public bool WildsShed => _wildsShed || _tier == "low";
        /// <summary>
        /// Any unknown value becomes "auto". Flora and grass show only on auto or high, and glow
        /// pieces hide only on low. Only low lowers the resolution scale. The governor label
        /// mirrors the tier, with auto shown as "full", and the low-frame count and shed flag
        /// restart.
        /// </summary>
        public void SetTier(string tier) {
            _tier = tier == "low" || tier == "mid" || tier == "high" ? tier : "auto";
            bool flora = _tier == "auto" || _tier == "high", glow = _tier != "low";
            foreach (var r in _floraR) if (r != null) r.enabled = flora;
            foreach (var r in _grassR) if (r != null) r.enabled = flora;
            foreach (var r in _glowR) if (r != null) r.enabled = glow;
            _resScale = _tier == "low" ? 0.7619048f : 1f;
            _gov = _tier == "auto" ? "full" : _tier;
            _lowFrames = 0; _wildsShed = false;
        }
        public float ResolutionScale => _resScale;
        public int DrawCalls => CountDraws();
        public int Triangles => _tris;
        public double TodT => _todT;
        public float Nightness => _night;
        /// <summary>
        /// Zero in parity mode. With bloomNight set, bloom moves from 0.45 * bloom by day to
        /// bloomNight at full night. Otherwise it is bloom * (0.45 + 0.55 * night); bloom 1 at
        /// night 0.5 gives 0.725.
        /// </summary>
        public float BloomAmount => Fx.parity ? 0
            : Fx.bloomNight > 0 ? Mathf.Lerp(Fx.bloom * .45f, Fx.bloomNight, _night)
            : Fx.bloom * (.45f + .55f * _night);
        /// <summary>
        /// A night scatter of 0 or less means the day scatter is used at every night level.
        /// </summary>
        public float BloomScatter => Mathf.Lerp(Fx.bloomScatter, Fx.bloomScatterNight > 0 ? Fx.bloomScatterNight : Fx.bloomScatter, _night);
        public float BloomRadius => Mathf.Lerp(1f, Mathf.Max(1f, Fx.bloomRadiusNight), _night);
        /// <summary>
        /// Negates z; every position in this file passes through this one flip.
        /// </summary>
        public static UnityEngine.Vector3 ToUnity(double x, double y, double z) =>
            new UnityEngine.Vector3((float)x, (float)y, (float)-z);

        /// <summary>
        /// Set at the end of Build and cleared by Dispose only when it still points at that stage.
        /// </summary>
        public static ValeStage Current { get; private set; }

        readonly UnityEngine.Mesh[] _em = new UnityEngine.Mesh[3];
        readonly UnityEngine.Vector3[][] _eOrig = new UnityEngine.Vector3[3][];
        readonly UnityEngine.Vector3[][] _eWork = new UnityEngine.Vector3[3][];
        readonly List<int> _hidden = new List<int>();
        readonly List<UnityEngine.Renderer> _floraR = new List<UnityEngine.Renderer>();
        int _famGround = -1;
        readonly List<ValeStage.Solid> _seeOcc = new List<ValeStage.Solid>();
        UnityEngine.Color _giantFam = UnityEngine.Color.white;
        float _riverGlyphOp = 0.55f;
        readonly List<ValeStage.CircuitPath> _paths = new List<ValeStage.CircuitPath>();
        float _drizzleOp = 0.5f;
        readonly List<UnityEngine.Renderer> _grassR = new List<UnityEngine.Renderer>();
        readonly List<UnityEngine.Renderer> _glowR = new List<UnityEngine.Renderer>();
        readonly List<ValeStage.Solid> _solids = new List<ValeStage.Solid>();
        readonly UnityEngine.Material[] _mVoid = new UnityEngine.Material[3];
        readonly float[] _voidBase = new float[3];
        readonly float[] _voidPs = { 0.8f, 1.3f, 2.1f };
        readonly float[] _voidPp = { 0f, 1.1f, 2.4f };
        readonly float[] _voidOp = new float[3];
        readonly float[] _nebBase = new float[8];
        readonly float[] _nebPs = new float[8];
        readonly float[] _nebPp = new float[8];
        readonly float[] _nebOp = new float[8];
        float _domeOp = 1f;
        readonly List<UnityEngine.Renderer> _atmosR = new List<UnityEngine.Renderer>();
        bool _atmosVisible = true;
        /// <summary>
        /// Indexed as SetTod maps them: 0 for night, 1 for golden, 2 for any other key.
        /// </summary>
        readonly ValeStage.Stop[] _stops = new ValeStage.Stop[3];
        /// <summary>
        /// Parallel to _stops. Entries can share one texture object when their skies match.
        /// </summary>
        readonly UnityEngine.Texture2D[] _skyTex = new UnityEngine.Texture2D[3];
        public ValeFx Fx = ValeFx.Detail();
        public float OrbitRadius = -1f;
        public float SimRain = -1f;
        public float SimDim = 1f;
        string _tier = "auto";
        Buddies.Habitat.Kit.ValeWorld _W = new Buddies.Habitat.Kit.ValeWorld();
        string _seed = "vale-6";
        /// <summary>
        /// Starts at the end of the range, which is stop 2 in continuous mode.
        /// </summary>
        double _todT = 1d;
        /// <summary>
        /// Everything here is destroyed by Clear. The rain material reads its texture as the last
        /// entry.
        /// </summary>
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        readonly List<UnityEngine.Renderer> _renderers = new List<UnityEngine.Renderer>();
        string _gov = "full";
        float _resScale = 1f;
        readonly UnityEngine.Vector4[] _res = new UnityEngine.Vector4[8];
        readonly UnityEngine.Vector4[] _trail = new UnityEngine.Vector4[8];
        float _dimApplied = 1f;
        public int SeeFollow = -1;
        public float SeeStrength = 0.45f;
        public float SeeSeconds = 3f;
        int _seeWho = -1;
        float _seeAge = 1e9f;
        float _seeClear = 1e9f;
        float _seeS = 1f;

        /// <summary>
        /// Kits fall back to an empty set. Each slot of _res and _trail starts at (0, -999, 0, 0).
        /// </summary>
        public ValeStage(UnityEngine.Transform parent, Buddies.Habitat.Kit.ValeKits kits) {
            _parent = parent;
            _kits = kits ?? new Buddies.Habitat.Kit.ValeKits();
            for (var i = 0; i < 8; i++) {
                _res[i] = new UnityEngine.Vector4(0, -999, 0, 0);
                _trail[i] = new UnityEngine.Vector4(0, -999, 0, 0);
            }
        }

        /// <summary>
        /// Clears any earlier build first. A null Env selects the default builders instead of the
        /// env ones. PrepareLooks must run before BuildDome so the stops exist. Once all pieces
        /// exist, SetTod pushes the current look into them, followed by ApplyGlobals and one Tick.
        /// </summary>
        public void Build(Buddies.Habitat.Kit.ValeLayout layout, double todT) {
            Clear();
            _L = layout ?? new Buddies.Habitat.Kit.ValeLayout();
            _E = _L.Env;
            // An empty seed falls back to the same value as the field's default.
            _seed = string.IsNullOrEmpty(_L.Seed) ? "vale-6" : _L.Seed;
            _W = Buddies.Habitat.Kit.ValeMath.WorldOf(_L);
            _frontier = FrontierSurface() != null;
            _T = new Buddies.Habitat.Kit.ValeMath.Terrain(_seed, _W, _E != null) { Flat = _L.FlatDisc };
            // A GroundHeight override wins. Otherwise ground data sets the height only when there
            // is no flat disc.
            if (GroundHeight != null) _T.Height = GroundHeight;
            else if (_L.Ground != null && _L.FlatDisc == null) {
                var ground = _L.Ground;
                // Captures the layout's ground in a local, so the height function keeps using this
                // layout's data.
                _T.Height = (x, z) => Buddies.Habitat.Kit.ValeLand.Height(ground, x, z);
            }
            // Resets governor state but keeps the tier chosen by SetTier.
            _todT = Clamp01(todT);
            _gov = "full"; _lowFrames = 0; _resScale = 1f; _wildsShed = false;
            _root = new UnityEngine.GameObject("vale-stage").transform;
            if (_parent != null) _root.SetParent(_parent, false);

            PrepareLooks();
            BuildDome();
            if (!Fx.parity) BuildDomeStars();
            BuildVoid();
            if (_E != null) BuildPlatformEnv(); else BuildPlatformDefault();
            if (_E != null) BuildDeckEnv(); else BuildDeckDefault();
            if (_E == null || (_E.Circuit != null && _E.Circuit.On)) {
                if (_E != null) BuildCircuitEnv(); else BuildCircuit();
            }
            if (_E != null && _E.Sky != null && _E.Sky.City) BuildCityEnv();
            if (_E == null && !_W.Custom) BuildCityDefault();
            BuildMotes();
            BuildInstances();
            BuildGiants();
            BuildFlora();
            BuildDecks();
            if (_E != null) {
                BuildGrassEnv();
                if (_E.Sky != null && _E.Sky.Atmos != null) BuildAtmosEnv();
                if (_E.TextRiver != null && _E.TextRiver.On) BuildTextRiver();
            }
            BuildSwarm();
            BuildDrizzle();
            BuildFraming();
            FitSky();

            _built = true;
            Current = this;
            // Triangles are counted once, after every builder has run.
            _tris = CountTris();
            SetTod(_todT);
            ApplyGlobals(0f);
            Tick(1f, _time, null);
        }

        public void Dispose() {
            Clear();
            if (ReferenceEquals(Current, this)) Current = null;
        }

        /// <summary>
        /// Works when nothing was built, because a null root is skipped. The root hierarchy goes
        /// first, then every owned texture and material. Reference lists and flags are then reset,
        /// so a later Build starts from nothing.
        /// </summary>
        void Clear() {
            if (_root != null) ThreeToUnity.Kill(_root.gameObject);
            _root = null;
            foreach (var o in _owned) ThreeToUnity.Kill(o);
            _owned.Clear();
            _renderers.Clear();
            ClearRefs();
            EditClear();
            _seeOn = false; _built = false; _tris = 0;
            MarksOn = false;
        }
    }
}

/*
 * Builds the stage's static geometry and per-frame shader state for ValeStage. FrGiant and Mini
 * place kit-mesh frames into the lit and glow builders through AddPiece. They add the frames'
 * triangle counts to FrGiantTris and GiantTris, and register cylinder-like Solid records in
 * _solids and _seeOcc. BuildPlatformEnv, BuildPlatformDefault and BuildDeckEnv turn the world
 * rectangle (_W) and the environment settings (_E) into ground, slab, grid, wall, wire and pillar
 * meshes. They keep the materials they create in fields such as _mGround, which SetMarks later
 * edits. GiantsTick pushes the camera cutaway sphere and seam vector as shader globals each frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using K = Buddies.Habitat.Kit;
using B = Buddies.Habitat.Stage.ValeMeshBuilder;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;
using ThreeJs = Buddies.Evolution.View.Stage.ThreeJs;
using ThreeXform = Buddies.Evolution.View.Stage.ThreeXform;

namespace Buddies.Habitat.Stage
{
    public sealed partial class ValeStage
    {
        /// <summary>frontier giant = native GLB kit frame (Three.js GroundGiant.js): the prefetched frame is tinted by its substrate family and put on the ground; false when no usable frame exists</summary>
        private bool FrGiant(int i, double[] g, B lit, B glow, K.KitSet fk)
        {
            // The giant record is read by fixed slot: 0 gives code, 1 and 2 the ground center, 3
            // rad, 5 till (the scale), 7 ci, 8 sweep (the yaw used in the transform) and 9 heave.
            int code = (int)g[0], ci = (int)g[7];
            int shape = K.GroundGiant.Shape(ci), fam = K.GroundGiant.Family(ci);
            K.FrontierGiant fg = K.FrontierFrames.Giant(code, shape);
            if (fg == null) return false;                      // no kit frame for this shape
            K.KitMeshData fr = fk.Get(fg.Name);
            if (fr == null) return false;                      // frame not prefetched
            double cx = g[1], cz = g[2], rad = g[3], till = g[5], sweep = g[8], heave = g[9];
            // Written as a negated comparison so that a NaN scale is rejected as well as any scale
            // of 0.05 or less.
            if (!(till > 0.05)) return false;
            bool mirror = K.FrontierFrames.Mirrored(shape);    // mirrored shapes: negative z scale
            // sz flips both the den's local z offset and the transform's z scale, so mirrored
            // shapes are reflected as a whole.
            double sz = mirror ? -1 : 1;
            double fy;
            // fx2/fz2 stay at the center unless the scaffold branch moves them; they anchor the
            // den roof solid further down.
            double fx2 = cx, fz2 = cz;                   // den anchor
            double fsx = 0, fed = 0;
            if (code == 15 || code == 16)                // scaffold frame: anchor on trunk and den
            {
                // The den offset is scaled by till, mirrored by sz and passed with sweep through
                // Local. The foot height is then taken from the lower of the two samples at trunk
                // and den. GlassK floors the sampled radius, so a tiny frame still samples a
                // usable area.
                Local(cx, cz, sweep, fg.DenX * till, fg.DenZ * till * sz, out fx2, out fz2);
                fy = Math.Min(FootMin(cx, cz, Math.Max(GlassK, fg.Trunk * till)),
                              FootMin(fx2, fz2, Math.Max(GlassK, fg.DenR * till * DECK_LIGHT_RAIL_H))) - 0.12;
            }
            else if (code == 17)                         // centered tube: endcaps at ±sx with a gap under the roof
            {
                // Example: heave 6 gives fsx 3, so the endcaps are sampled at local x = ±3; with
                // no heave the kit's FootDx times till is used instead.
                fsx = (heave > 0 ? heave * 0.5 : fg.FootDx * till);   // per-giant heave from variant layout (half-run = endcap position)
                // The endcap radius never drops below SEAM_W, and the same fed is reused for the
                // endcap solids and the tube roof.
                fed = Math.Max(SEAM_W, fg.FootR * till);
                double ax, az, bx, bz;
                Local(cx, cz, sweep, fsx, 0, out ax, out az);
                Local(cx, cz, sweep, -fsx, 0, out bx, out bz);
                // The tube rests on the lower of its two endcap feet, lowered by 0.12 like the
                // other branches, so neither end floats.
                fy = Math.Min(FootMin(ax, az, fed), FootMin(bx, bz, fed)) - 0.12;
            }
            else fy = FootMin(cx, cz, Math.Max(GlassK, fg.Trunk * till)) - 0.12;   // single trunk foot
            // substrate family tint
            K.FrontierFrames.Tint(fam, code, false, out float tr, out float tg, out float tb, out float gr, out float gg, out float gb);
            // Tint returns linear-free RGB triples for body and glow through out parameters; each
            // channel goes through Lin before the opaque colors are built.
            Color tint = new Color(Lin(tr), Lin(tg), Lin(tb), 1f), glowCol = new Color(Lin(gr), Lin(gg), Lin(gb), 1f);
            // One transform serves body and glow parts: translate to the foot point, yaw by sweep,
            // scale uniformly by till with z multiplied by sz.
            var mat = ThreeXform.Make(cx, fy, cz, 0, sweep, 0, till, till, till * sz);
            Vector3 place = ToUnity(cx, fy, cz);     // ground kit-mesh placement
            // The phase is derived from the giant index, and the body and glow parts receive the
            // same value.
            float giantPh = Phase(i + 7919);
            AddPiece(lit, fr, mat, tint, fr.MaxY, place, giantPh, 0f, 0f, mirror);
            // Both counters accumulate across every placed giant; FrGiantTris counts only frontier
            // giants, GiantTris also counts mini frames.
            FrGiantTris += fr.TriCount; GiantTris += fr.TriCount;
            // The glow part is optional: a missing glow mesh still leaves the giant placed and the
            // method returning true.
            K.KitMeshData glowData = fk.Get(fg.Glow);
            if (glowData != null)                  // family-glow parts
            { AddPiece(glow, glowData, mat, glowCol, fr.MaxY, place, giantPh, 0f, 0f, mirror); FrGiantTris += glowData.TriCount; GiantTris += glowData.TriCount; }
            // frame body solids: endcaps and roof for the tube, trunk and roof for scaffolds, trunk and canopy otherwise
            Vector3 c = ToUnity(cx, fy, cz);
            // Spans from the foot up one full till; its radius stays unset until the non-tube path
            // assigns bodyR.
            var giantSolid = new Solid { X = c.x, Z = c.z, Y0 = (float)fy, Y1 = (float)(fy + till), K = "giant " + K.GroundGiant.KEYS[code] };
            if (code == 17)                              // center-tube: two endcaps under the roof
            {
                // s takes -1 and +1, giving one endcap solid at each end; each goes into both
                // _solids and _seeOcc.
                for (int s = -1; s <= 1; s += 2)
                {
                    double ax, az;
                    Local(cx, cz, sweep, fsx * s, 0, out ax, out az);
                    Vector3 pe = ToUnity(ax, fy, az);
                    var es = new Solid { X = pe.x, Z = pe.z, R = (float)fed, Y0 = (float)fy, Y1 = (float)(fy + till), K = giantSolid.K };
                    _solids.Add(es); _seeOcc.Add(es);
                }
                // The roof goes only into _seeOcc, not _solids. It starts GapH*till above the
                // foot, leaving the gap below free, and its radius covers both endcaps: fsx 3 with
                // fed 0.5 gives 3.5. The early return means a tube never adds giantSolid.
                _seeOcc.Add(new Solid { X = c.x, Z = c.z, R = (float)(fsx + fed), Y0 = (float)(fy + fg.GapH * till), Y1 = (float)(fy + till), K = "tube roof" });
                return true;
            }
            // The record's own radius wins when positive; otherwise the kit trunk scaled by till
            // is used, and if both are zero or less no body solid is added.
            double bodyR = rad > 0 ? rad : fg.Trunk * till;
            if (bodyR > 0) { giantSolid.R = (float)bodyR; _solids.Add(giantSolid); }
            // For scaffolds, the trunk occluder uses the larger of bodyR and the scaled trunk, and
            // the den roof sits over the den anchor from RoofY*till upward. Other shapes get a
            // canopy occluder only when the scaled canopy is wider than bodyR; its base is at
            // least SEAM_W*till above the foot.
            if (code == 15 || code == 16)                // see-through: trunk cuts light, roof occupies
            {
                Vector3 cr = ToUnity(fx2, fy, fz2);
                _seeOcc.Add(new Solid { X = c.x, Z = c.z, R = (float)Math.Max(bodyR, fg.Trunk * till), Y0 = (float)fy, Y1 = (float)(fy + till), K = "rock" });
                _seeOcc.Add(new Solid { X = cr.x, Z = cr.z, R = (float)(fg.DenR * till + SEAM_W), Y0 = (float)(fy + fg.RoofY * till), Y1 = (float)(fy + till), K = "rock roof" });
            }
            else if (fg.Canopy > 0 && fg.Canopy * till > bodyR)
                _seeOcc.Add(new Solid { X = c.x, Z = c.z, R = (float)(fg.Canopy * till), Y0 = (float)(fy + Math.Max(SEAM_W, (double)fg.Z0) * till), Y1 = (float)(fy + till), K = "canopy" });
            return true;
        }
        /// <summary>frontier mini shapes: cluster of native GLB frames around the mini's center, snapped to the floor (Three.js giantMini)</summary>
        private bool Mini(int i, double[] g, B lit, B glow)
        {
            // Shape comes from the same index decoding as FrGiant, but minis use the GiantKit
            // lookups in Put rather than the prefetched KitSet.
            int ci = (int)g[7], shape = K.GroundGiant.Shape(ci);
            double cx = g[1], cz = g[2];
            // foot is floored at SEAM_W and rs at DECK_LIGHT_RAIL_H, so an empty or zero record
            // still yields a small visible cluster.
            double foot = Math.Max(SEAM_W, g[5]), sweep = g[8], rs = Math.Max(DECK_LIGHT_RAIL_H, g[9]);
            K.GiantFrame mf = K.ValeGiants.MiniOf(ci);   // this shape's cluster frame
            // Example: shape 1 with rs 3 gives 5 frames, shape 7 with rs 2 gives 3, shape 4 gives
            // 3, and shapes 5 and 6 or above 7 give 1.
            int n = shape <= 2 ||                          // free-frame shapes and tube: 3 frames (5 for big rolls)
                    shape == 7 ? (rs > 2.2 ? 5 : 3) :
                    shape <= 4 ? 3 :                       // 3 frames
                    1;                                      // single frame
            bool any = false;
            for (int k = 0; k < n; k++)
            {
                // Each frame's angle steps by a fixed amount from sweep plus a GH-based offset, so
                // the frames spread around the center without lining up.
                double ph = sweep + k * 2.399963 + GH(i, k, 1) * DECK_LIGHT_RAIL_H;
                // The first frame sits exactly at the center; the others sit at a radius of rs
                // times FR_MIX plus a GH-scaled SEAM_FLAT.
                double r = k == 0 ? 0 : rs * (FR_MIX + SEAM_FLAT * GH(i, k, 2));
                // The z offset is subtracted, matching the sign convention used for ph in Put's
                // rotation.
                double fcx = cx + Math.Cos(ph) * r, fcz = cz - Math.Sin(ph) * r;
                // Size band per shape: example shape 3 gives foot*1.6 for the center frame and a
                // smaller GH-varied size for the rest, while shapes 5 and 6 size from rs instead
                // of foot.
                double want = shape <= 2 ? foot * (0.75 + 0.5 * GH(i, k, 3)) :
                              shape <= 4 ? foot * (k == 0 ? 1.6 : 0.7 + SEAM_W * GH(i, k, 3)) :
                              shape <= 6 ? rs * 1.5 :
                              foot * (DECK_LIGHT_RAIL_H + GlassK * GH(i, k, 3));
                // The floor sample radius is a fraction of the frame size (GlassK for width-driven
                // frames, 0.2 otherwise), but never below 0.15.
                double want2 = Math.Max(0.15, want * (mf.ByWidth ? GlassK : 0.2));
                // Lowered 0.03 under the lowest sampled floor so the frame's base does not show a
                // gap on slopes.
                double fcy = FootMin(fcx, fcz, want2) - 0.03;
                // Seeds i*8+k use 0..4 of each giant's block of 8, and the partner frames below
                // use 5 and 6, so no two frames of one giant share a phase seed.
                any |= Put(mf, fcx, fcy, fcz, ph, want, want, i * 8 + k, lit, glow);
            }
            // Partners sit on a ring at 0.85*rs, use the fixed third mini frame, and are scaled
            // from foot rather than rs.
            if (shape == 5 || shape == 6)   // two extra partner frames around the cluster
            {
                for (int k = 1; k <= 2; k++)
                {
                    double ph = sweep + k * 3.1 + GH(i, k, 4);
                    double kr = rs * 0.85;
                    double fcx = cx + Math.Cos(ph) * kr, fcz = cz - Math.Sin(ph) * kr;
                    double a = foot * (0.5 + SEAM_W * GH(i, k, 5));
                    any |= Put(K.ValeGiants.Minis[2], fcx, FootMin(fcx, fcz, 0.2) - 0.03, fcz, ph, a, a, i * 8 + 4 + k, lit, glow);
                }
            }
            // False only when no frame mesh at all was found in the kit.
            return any;
        }
        // places one giant kit frame with its optional glow, hue and seam parts (giantPut)
        private bool Put(K.GiantFrame f, double x, double y, double z, double rot, double sxz, double sy, int seed, B lit, B glow)
        {
            // A missing base mesh skips the frame entirely, including any suffixed parts.
            K.KitMeshData md = GiantKit.Get(f.Name);
            if (md == null) return false;
            // xz and y scale are separate parameters, though every caller passes the same value
            // for both.
            var mat = ThreeXform.Make(x, y, z, 0, rot, 0, sxz, sy, sxz);
            Vector3 place = ToUnity(x, y, z);     // giant GLB placement
            float miniPh = Phase(seed + 7919);    // bob phase per frame
            // The base body is drawn untinted; every part uses md.MaxY of the base mesh, so all
            // parts share one height reference.
            AddPiece(lit, md, mat, Color.white, md.MaxY, place, miniPh, 0f, 0f, false);
            GiantTris += md.TriCount;
            // Parts are looked up by suffixing the frame name; each suffix is optional and only
            // adds triangles when present.
            K.KitMeshData glMd = GiantKit.Get(f.Name + "_glow");
            if (glMd != null)                  // emission part (pale core)
            { AddPiece(glow, glMd, mat, new Color(0.9f, 0.95f, 1f, 1f), md.MaxY, place, miniPh, 0f, 0f, false); GiantTris += glMd.TriCount; }
            K.KitMeshData fshMd = GiantKit.Get(f.Name + "_hue"), fslMd = GiantKit.Get(f.Name + "_seam");
            // hue and seam parts take the giant family color
            if (fshMd != null) { AddPiece(glow, fshMd, mat, _giantFam, md.MaxY, place, miniPh, 0f, 0f, false); GiantTris += fshMd.TriCount; }
            if (fslMd != null) { AddPiece(glow, fslMd, mat, _giantFam, md.MaxY, place, miniPh, 0f, 0f, false); GiantTris += fslMd.TriCount; }
            return true;
        }


        /// <summary>per frame: camera cutaway sphere ahead of the camera at orbit distance (xyz = center, w = GiantCutR; zero when off) and the seam vector, as shader globals</summary>
        private void GiantsTick(Camera cam)
        {
            // Nothing is set when neither giant material exists.
            if (_mGiant == null && _mGiantGlow == null) return;
            // Property ids are resolved once; int.MinValue marks them as not yet looked up.
            if (_idGiantCut == int.MinValue) { _idGiantCut = Shader.PropertyToID("_GiantCut"); _idGiantSeam = Shader.PropertyToID("_GiantSeam"); }
            // Stays all zero, meaning the cutaway is off, when there is no camera, the orbit
            // radius is 0.5 or less, or GiantCutR is not positive.
            Vector4 kv = Vector4.zero;
            if (cam != null && OrbitRadius > 0.5f && GiantCutR > 0f)
            { var ct = cam.transform; var p = ct.position + ct.forward * OrbitRadius; kv = new Vector4(p.x, p.y, p.z, GiantCutR); }
            Shader.SetGlobalVector(_idGiantCut, kv);
            Shader.SetGlobalVector(_idGiantSeam, _giantSeam);   // set each frame so edits apply live
        }

        /// <summary>
        /// Looked up lazily on first use and cached in _idMarks, with int.MinValue as the not-yet
        /// sentinel.
        /// </summary>
        private static int IdMarks { get { if (_idMarks == int.MinValue) _idMarks = Shader.PropertyToID("_Marks"); return _idMarks; } }

        /// <summary>marks toggle for the ground, grass and lit materials</summary>
        public bool MarksOn { get; private set; }
        /// <summary>
        /// MarksOn is recorded even when some materials are still null; those are skipped without
        /// error.
        /// </summary>
        public void SetMarks(bool on)
        {
            MarksOn = on;
            // Each material gets its own mode value (ground 1, grass 2, lit 3), and 0 means off.
            MarksOf(_mGround, on, 1f); MarksOf(_mGrass, on, 2f); MarksOf(_mLit, on, 3f);
        }
        private static void MarksOf(Material m, bool on, float mode)
        {
            if (m == null) return;
            m.SetFloat(IdMarks, on ? mode : 0f);
            // The keyword toggles the shader variant, while the float selects the mode inside it.
            if (on) m.EnableKeyword("_VALE_MARKS"); else m.DisableKeyword("_VALE_MARKS");
        }

        // flat-shaded triangle (Three.js flatShaded:true): one face normal computed in 3d for all three vertices
        private static void AddFlatTri(B b, double ax, double ay, double az, double bx, double by, double bz,
            double cx, double cy, double cz, Vector4 facet) { AddFlatTri(b, ax, ay, az, bx, by, bz, cx, cy, cz, facet, Color.white); }
        /// <summary>带顶点色的平面三角</summary>
        private static void AddFlatTri(B b, double ax, double ay, double az, double bx, double by, double bz,
            double cx, double cy, double cz, Vector4 facet, Color c)
        {
            // Edge vectors both start at b: b→c and b→a. Their cross product gives the face normal
            // in Three.js coordinates.
            double a1 = cx - bx, a2 = cy - by, a3 = cz - bz, a4 = ax - bx, a5 = ay - by, a6 = az - bz;
            double nx = a2 * a6 - a3 * a5, ny = a3 * a4 - a1 * a6, nz = a1 * a5 - a2 * a4, nl = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // A degenerate triangle (zero area) keeps a zero normal instead of dividing by zero.
            if (nl > 1e-12) { nx /= nl; ny /= nl; nz /= nl; }
            Vector3 n = new Vector3((float)nx, (float)ny, (float)(-nz));   // z flipped to Unity's handedness
            // Each triangle gets three vertices of its own, so neighbors never share a normal;
            // this is what makes the shading flat.
            int p0 = b.V(ToUnity(ax, ay, az), n, c, Vector4.zero, Vector4.zero, facet);
            int p1 = b.V(ToUnity(bx, by, bz), n, c, Vector4.zero, Vector4.zero, facet);
            int p2 = b.V(ToUnity(cx, cy, cz), n, c, Vector4.zero, Vector4.zero, facet);
            b.TriThree(p0, p1, p2);
        }
        // per-facet jitter: deterministic offset per 2x2 cell pair and triangle half
        private static Vector4 FacetJitter(int i, int j, int half)
        {
            // integer avalanche hash (wraps at 32 bits); two 10-bit fields centered on 0
            int k = (i >> 1) * 73856093 ^ (j >> 1) * 19349663 ^ half * 83492791;
            // Mixes the bits of k with shifts and a multiply in unchecked 32-bit arithmetic; the
            // unsigned casts make the right shifts logical.
            int h = (k ^ (int)((uint)k >> 13)) * 1540483477;
            h ^= (int)((uint)h >> 15);
            // Example: low bits 0 give -0.5 and 1023 give +0.5; the next 10 bits feed cv the same
            // way.
            float cu = ((uint)(h & 1023)) / 1023f - 0.5f;    // 10 bits → [-0.5..0.5]
            float cv = (((uint)h >> 10) & 1023) / 1023f - 0.5f;
            // After the 0.7 scale the offset lies in ±0.35 on x and z. Cells ix 4 and 5 share i>>1
            // = 2, so paired cells get the same jitter per half.
            return new Vector4(cu * 0.7f, 0f, cv * 0.7f, 0f);
        }
        // floor with per-point height over the terrain footprint, plus a rim skirt down to the slab bottom (terrain.edge) and an optional underside cap (pad.cap)
        private void BuildPlatformEnv()
        {
            // The frontier ground replaces this whole build, including the slab.
            if (_frontier) { BuildFrontierGround(FrontierSurface()); return; }
            K.TerrainEnv te = _E.Terrain ?? new K.TerrainEnv();
            // slab bottom; lowered below the lowest ground when a layout ground is present
            double TBOT = -2.6;
            double hx = _W.W / 2, hz = _W.D / 2, cz = _W.Cz;
            // Roughly one cell per world unit, but at least 24 per axis: width 10 gives 24 cells
            // of about 0.4167.
            int gx = Math.Max(24, (int)ThreeJs.Round(_W.W)), gz = Math.Max(24, (int)ThreeJs.Round(_W.D));
            double sx = _W.W / gx, sz = _W.D / gz;
            var ground = new B("vale-ground", true, true, 3);
            // facet jitter only when not in parity mode and facet is on
            bool jit = !Fx.parity && Fx.facet > 0f;
            for (int iz = 0; iz < gz; iz++)
            for (int ix = 0; ix < gx; ix++)
            {
                double ax = -hx + ix * sx, az = cz - hz + iz * sz, bx = ax + sx, bz = az + sz;
                // A cell is kept or dropped whole by testing only its center, so the footprint
                // edge is stepped at cell size.
                if (!K.ValeMath.InFoot(te, _W, (ax + bx) / 2, (az + bz) / 2)) continue;
                // Two triangles per cell share the diagonal from (ax,az) to (bx,bz); every corner
                // is lowered 0.02 below the Ty value.
                AddFlatTri(ground, ax, Ty(ax, az) - 0.02, az, bx, Ty(bx, bz) - 0.02, bz, bx, Ty(bx, az) - 0.02, az, jit ? FacetJitter(ix, iz, 0) : Vector4.zero);
                AddFlatTri(ground, ax, Ty(ax, az) - 0.02, az, ax, Ty(ax, bz) - 0.02, bz, bx, Ty(bx, bz) - 0.02, bz, jit ? FacetJitter(ix, iz, 1) : Vector4.zero);
                // Example: a lowest corner at -3 lowers TBOT to -3 minus DECK_LIGHT_RAIL_H;
                // without a layout ground TBOT stays -2.6.
                if (_L.Ground != null)   // keep the slab bottom below the lowest ground
                {
                    double vTop = Math.Min(Math.Min(Ty(ax, az), Ty(bx, az)), Math.Min(Ty(ax, bz), Ty(bx, bz))) - DECK_LIGHT_RAIL_H;
                    if (vTop < TBOT) TBOT = vTop;
                }
            }
            // "toon" selects mode 1 and "matte" mode 2; "lambert", a null material and any other
            // string fall back to mode 0.
            string gm = te.Material ?? "lambert";
            _mGround = ValeMats.Make("ValeLit", "vale-ground", 2000, ValeBlend.Opaque, true, true, CullMode.Back, _owned);
            _mGround.SetFloat(ValeIds.Mode, gm == "toon" ? 1f : gm == "matte" ? 2f : 0f);
            _mGround.SetVector(ValeIds.Color, ThreeCol.Hex(string.IsNullOrEmpty(te.Ground) ? "#8fbf8a" : te.Ground));
            _mGround.SetFloat(ValeIds.Glass, 1f);
            AddPiece("vale-ground", ground, MeshTopology.Triangles, 0, _mGround, false);

            // Only the exact string "none" skips the skirt; a null Edge still builds it.
            if (te.Edge != "none")   // rim skirt from the ground edge down to the slab bottom
            {
                var ring = K.ValeMath.FootRing(te, _W, 0);
                var slab = new B("vale-slab", true, true, 3);
                for (int i = 0; i < ring.Count; i++)
                {
                    // The modulo wraps the last ring point back to the first, closing the skirt.
                    var a = ring[i]; var b = ring[(i + 1) % ring.Count];
                    // The skirt top is lifted 0.05 above the ground line so it meets the ground's
                    // rim without a visible seam.
                    AddFlatTri(slab, a[0], Ty(a[0], a[1]) + 0.05, a[1], b[0], Ty(b[0], b[1]) + 0.05, b[1], b[0], TBOT, b[1], Vector4.zero);
                    AddFlatTri(slab, a[0], Ty(a[0], a[1]) + 0.05, a[1], b[0], TBOT, b[1], a[0], TBOT, a[1], Vector4.zero);
                }
                var padv = _E.Field != null && _E.Field.Pad != null ? _E.Field.Pad : new K.PadEnv();
                // The cap is a fan from (0, TBOT, cz) to each ring edge, which covers the ring
                // only when that point lies inside it.
                if (padv.Cap) for (int i = 0; i < ring.Count; i++)   // pad.cap sealing cap
                { var a = ring[i]; var b = ring[(i + 1) % ring.Count]; AddFlatTri(slab, 0, TBOT, cz, a[0], TBOT, a[1], b[0], TBOT, b[1], Vector4.zero); }
                // Culling is off, so the skirt and cap show from either side whatever the winding
                // of each ring.
                var slabMat = ValeMats.Make("ValeLit", "vale-slab", 2000, ValeBlend.Opaque, true, true, CullMode.Off, _owned);
                slabMat.SetVector(ValeIds.Color, ThreeCol.Hex(string.IsNullOrEmpty(padv.Color) ? "#1e2a33" : padv.Color));
                AddPiece("vale-slab", slab, MeshTopology.Triangles, 0, slabMat, false);
            }
        }

        /// <summary>default platform: smooth-shaded height grid over the whole world rectangle, with a skirt and underside cap as the slab</summary>
        private void BuildPlatformDefault()
        {
            // Unlike BuildPlatformEnv, no footprint test is applied: the grid covers the full
            // rectangle.
            double W = _W.W, D = _W.D, cz = _W.Cz;
            double TBOT = -2.6;
            // At least 8 cells per axis; example 8 by 8 cells gives 9*9 = 81 shared vertices.
            int gx = Math.Max(8, (int)ThreeJs.Round(_W.W)), gz = Math.Max(8, (int)ThreeJs.Round(_W.D));
            int W1 = gx + 1, count = W1 * (gz + 1);
            var px = new double[count]; var py = new double[count]; var pz = new double[count];
            double sx = W / gx, sz = D / gz;
            for (int iz = 0; iz <= gz; iz++)
                for (int ix = 0; ix <= gx; ix++)
                {
                    int v = iz * W1 + ix;
                    px[v] = ix * sx - W / 2;
                    pz[v] = iz * sz - D / 2 + cz;
                    py[v] = Ty(px[v], pz[v]) - 0.02;   // terrain height minus a small nudge
                }
            var tris = new List<int>();
            for (int iz = 0; iz < gz; iz++)
                for (int ix = 0; ix < gx; ix++)
                {
                    // a and d are on row iz, b and c on row iz+1; each cell is split along the b–d
                    // diagonal.
                    int a = ix + W1 * iz, b = ix + W1 * (iz + 1), c = ix + 1 + W1 * (iz + 1), d = ix + 1 + W1 * iz;
                    tris.Add(a); tris.Add(b); tris.Add(d);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                }
            // vertex normals: sum of face normals, z flipped to Unity's handedness
            var nxa = new double[count]; var nya = new double[count]; var nza = new double[count];
            // Face normals are summed unnormalized, so larger triangles weigh more in each vertex
            // normal.
            for (int t = 0; t < tris.Count; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                double e1x = px[c] - px[b], e1y = py[c] - py[b], e1z = pz[c] - pz[b];
                double e2x = px[a] - px[b], e2y = py[a] - py[b], e2z = pz[a] - pz[b];
                double nx = e1y * e2z - e1z * e2y, ny = e1z * e2x - e1x * e2z, nz = e1x * e2y - e1y * e2x;
                nxa[a] += nx; nya[a] += ny; nza[a] += nz;
                nxa[b] += nx; nya[b] += ny; nza[b] += nz;
                nxa[c] += nx; nya[c] += ny; nza[c] += nz;
            }
            var ground = new B("vale-ground", true, true, 3);
            for (int v = 0; v < count; v++)
            {
                double len = Math.Sqrt(nxa[v] * nxa[v] + nya[v] * nya[v] + nza[v] * nza[v]);
                // A vertex with a zero normal sum keeps a zero normal instead of producing NaN.
                if (len < 1e-12) len = 1;
                ground.V(ToUnity(px[v], py[v], pz[v]), new Vector3((float)(nxa[v] / len), (float)(nya[v] / len), (float)(-nza[v] / len)), Color.white, Vector4.zero, Vector4.zero, Vector4.zero);
            }
            for (int i = 0; i < tris.Count; i += 3) ground.TriThree(tris[i], tris[i + 1], tris[i + 2]);
            _mGround = ValeMats.Make("ValeLit", "vale-ground", 2000, ValeBlend.Opaque, true, true, CullMode.Back, _owned);
            _mGround.SetFloat(ValeIds.Glass, 1f);
            AddPiece("vale-ground", ground, MeshTopology.Triangles, 0, _mGround, false);

            // slab: skirt from each grid edge down to the slab bottom
            var slab = new B("vale-slab", true, true, 3);
            // V maps grid coordinates to the shared vertex index; S builds a two-triangle skirt
            // quad from edge vertex a to b down to TBOT.
            Func<int, int, int> V = (ix, iz) => iz * W1 + ix;
            Action<int, int> S = (a, b) =>
            {
                AddFlatTri(slab, px[a], py[a], pz[a], px[b], py[b], pz[b], px[b], TBOT, pz[b], Vector4.zero);
                AddFlatTri(slab, px[a], py[a], pz[a], px[b], TBOT, pz[b], px[a], TBOT, pz[a], Vector4.zero);
            };
            // Each side walks its edge once, with the argument order set per side; together they
            // ring the whole grid border.
            for (int ix = 0; ix < gx; ix++) { S(V(ix + 1, 0), V(ix, 0)); S(V(ix, gz), V(ix + 1, gz)); }
            for (int iz = 0; iz < gz; iz++) { S(V(0, iz + 1), V(0, iz)); S(V(gx, iz), V(gx, iz + 1)); }
            // underside cap
            int p00 = V(0, 0), p10 = V(gx, 0), p11 = V(gx, gz), p01 = V(0, gz);
            // The underside cap is a single quad between the four grid corners at TBOT, split into
            // two triangles.
            AddFlatTri(slab, px[p00], TBOT, pz[p00], px[p10], TBOT, pz[p10], px[p11], TBOT, pz[p11], Vector4.zero);
            AddFlatTri(slab, px[p00], TBOT, pz[p00], px[p11], TBOT, pz[p11], px[p01], TBOT, pz[p01], Vector4.zero);
            var slabMat = ValeMats.Make("ValeLit", "vale-slab", 2000, ValeBlend.Opaque, true, true, CullMode.Off, _owned);
            slabMat.SetVector(ValeIds.Color, ThreeCol.Int(0x1e2a33));
            AddPiece("vale-slab", slab, MeshTopology.Triangles, 0, slabMat, false);
        }

        // one line segment
        private void Seg(B b, double ax, double ay, double az, double bx, double by, double bz)
        {
            // Each segment adds two fresh vertices, so no vertices are shared between segments.
            int i1 = b.V(ToUnity(ax, ay, az), Color.white), i2 = b.V(ToUnity(bx, by, bz), Color.white);
            b.Line(i1, i2);
        }
        // deck field: floor grid, wall around the footprint, wall wire and corner pillars
        private void BuildDeckEnv()
        {
            // A missing field falls back to a default FieldEnv; the terrain may stay null and is
            // passed through as is.
            K.FieldEnv fe = _E.Field ?? new K.FieldEnv();
            K.TerrainEnv te = _E.Terrain;
            Vector4 fc = ThreeCol.Hex(string.IsNullOrEmpty(fe.Color) ? "#a8ecff" : fe.Color);
            // A grid value of 0.001 or below skips the grid, but the wall and pillars are still
            // built.
            if (fe.Grid > 0.001) // deck.field.grid = 0 omits the grid
            {
                var grid = new B("vale-grid", false, true, 0);
                double hx = _W.W / 2, hz = _W.D / 2, g2 = _W.Cz;
                // Lines run every 2 units along x, drawn in 0.5 steps so they follow Ty; a step is
                // kept when its start point is inside the footprint.
                for (double x = -hx; x <= hx; x += 2)
                    for (double z = g2 - hz; z < g2 + hz; z += 0.5)
                        if (K.ValeMath.InFoot(te, _W, x, z)) Seg(grid, x, Ty(x, z) + 0.02, z, x, Ty(x, z + 0.5) + 0.02, z + 0.5);
                for (double z = g2 - hz; z <= g2 + hz; z += 2)
                    for (double x = -hx; x < hx; x += 0.5)
                        if (K.ValeMath.InFoot(te, _W, x, z)) Seg(grid, x, Ty(x, z) + 0.02, z, x + 0.5, Ty(x + 0.5, z) + 0.02, z);
                _mGrid = ValeMats.Make("ValeLine", "vale-grid", 2700, ValeBlend.Add, true, false, CullMode.Off, _owned);
                _mGrid.SetVector(ValeIds.Color, fc);
                // Example: grid 1 gives opacity 0.15; _gridBase keeps the same value.
                _mGrid.SetFloat(ValeIds.Opacity, (float)(0.05 + fe.Grid * 0.1));
                _gridBase = (float)(0.05 + fe.Grid * 0.1);   // base grid opacity
                AddPiece("vale-grid", grid, MeshTopology.Lines, 0, _mGrid, false);
            }

            string st = fe.Style ?? "energy";
            // "none" returns only after the grid, so a grid can exist without any wall.
            if (st == "none") return;
            if (_frontier) { BuildFrontierField(fe, te ?? new K.TerrainEnv(), fc, st); return; }

            // wall along the footprint ring, height h
            List<double[]> ring = K.ValeMath.FootRing(te, _W, 0, fe.CornerR);
            // A height of exactly 0 means unset and becomes 22.
            double h = fe.Height != 0 ? fe.Height : 22;
            var wall = new B("vale-field-wall", true, true, 2);
            // Wall quads start at the Ty value of each ring point and rise by h, so the top
            // follows the ground's shape.
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i]; var b = ring[(i + 1) % ring.Count];
                double ay = Ty(a[0], a[1]), by = Ty(b[0], b[1]);
                AddFlatTri(wall, a[0], ay, a[1], b[0], by, b[1], b[0], by + h, b[1], Vector4.zero);
                AddFlatTri(wall, a[0], ay, a[1], b[0], by + h, b[1], a[0], ay + h, a[1], Vector4.zero);
            }
            // Glass and any unknown style use normal blending, while "energy" uses additive
            // blending.
            _wallGlass = st == "glass";
            if (_wallGlass) _mWall = ValeMats.Make("ValeGlow", "vale-field-wall", 2730, ValeBlend.Normal, false, false, CullMode.Off, _owned);
            else if (st == "energy") _mWall = ValeMats.Make("ValeGlow", "vale-field-wall", 2730, ValeBlend.Add, false, false, CullMode.Off, _owned);
            else _mWall = ValeMats.Make("ValeGlow", "vale-field-wall", 2730, ValeBlend.Normal, false, false, CullMode.Off, _owned);
            _mWall.SetVector(ValeIds.Color, fc);
            // Glass opacity is floored at 0.04 and then scaled by GlassK; energy is floored at
            // 0.05; other styles use the raw opacity.
            _mWall.SetFloat(ValeIds.Opacity, (float)(_wallGlass ? Math.Max(0.04, fe.Opacity) * GlassK          // glass wall: thin pane
                                  : st == "energy" ? Math.Max(0.05, fe.Opacity) : fe.Opacity));
            AddPiece("vale-field-wall", wall, MeshTopology.Triangles, 0, _mWall, false);

            // Example: h 22 gives horizontal lines at 0, 2.5, … 20; the next step, 22.5, passes h,
            // so no line sits exactly at the top.
            if (!_wallGlass)   // wall wire: horizontal lines every 2.5 and a vertical at each ring point
            {
                var wire = new B("vale-field-wire", false, true, 0);
                for (int i = 0; i < ring.Count; i++)
                {
                    var a = ring[i]; var b = ring[(i + 1) % ring.Count];
                    double ay = Ty(a[0], a[1]), by = Ty(b[0], b[1]);
                    for (double y = 0; y <= h; y += 2.5) Seg(wire, a[0], ay + y, a[1], b[0], by + y, b[1]);
                    Seg(wire, a[0], ay, a[1], a[0], ay + h, a[1]);
                }
                // Wire opacity uses the same formula as the grid, so it tracks the field's grid
                // setting.
                _mWire = ValeMats.Make("ValeLine", "vale-field-wire", 2731, ValeBlend.Normal, false, true, CullMode.Off, _owned);
                _mWire.SetVector(ValeIds.Color, fc);
                _mWire.SetFloat(ValeIds.Opacity, (float)(0.05 + fe.Grid * 0.1));
                AddPiece("vale-field-wire", wire, MeshTopology.Lines, 0, _mWire, false);
            }

            // Pillars sit at the corners of the world rectangle, not on the footprint ring, so
            // they can stand apart from a rounded or cut wall.
            var corners = new[] { new[] { -_W.W / 2, _W.Cz - _W.D / 2 }, new[] { _W.W / 2, _W.Cz - _W.D / 2 }, new[] { -_W.W / 2, _W.Cz + _W.D / 2 }, new[] { _W.W / 2, _W.Cz + _W.D / 2 } };
            var pil = new B("vale-field-pillars", true, true, 2);
            // Each pillar is a cylinder of radius 0.11 with 8 sides, centered at half height so it
            // spans from the Ty value at its corner up to h above it.
            for (int i = 0; i < 4; i++) ValeGeo.Cylinder(pil, 0.11, 0.11, h, 8, ThreeXform.Make(corners[i][0], Ty(corners[i][0], corners[i][1]) + h / 2, corners[i][1], 0, 0, 0, 1, 1, 1), Color.white);
            _mPillars = ValeMats.Make("ValeGlow", "vale-field-pillars", 2732, ValeBlend.Normal, false, true, CullMode.Back, _owned);
            _mPillars.SetVector(ValeIds.Color, fc);
            _mPillars.SetFloat(ValeIds.Opacity, 0.35f);
            AddPiece("vale-field-pillars", pil, MeshTopology.Triangles, 0, _mPillars, false);
        }
    }
}

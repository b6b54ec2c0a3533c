/*
 * Builds the vale's scenery meshes and keeps the list of solid obstacles that come out of them.
 * The static constructor fills shared tables: ground colour rows, family rock, sway strengths and
 * light directions. BuildInstances groups the layout's placed pieces by kind and bakes them
 * through AddInstance and AddPiece into a lit, a grass and a glow builder, recording a Solid for
 * each piece tall enough. SolidsNear and InSolid then answer collision questions over that list in
 * two steps. BuildGrassEnv scatters and bakes grass blades in chunks, the city and text-river
 * builders add their own meshes, and UpdateRiver animates the river each frame.
 */
using System;
using System.Collections.Generic;
using Buddies.Habitat.Kit;
using UnityEngine;
using UnityEngine.Rendering;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;
using ThreeJs = Buddies.Evolution.View.Stage.ThreeJs;
using ThreeXform = Buddies.Evolution.View.Stage.ThreeXform;

namespace Buddies.Habitat.Stage
{
    // The placed pieces, the grass, the city and the text river, the solids the camera keeps
    // clear of, and the stage's tables.
    public sealed partial class ValeStage
    {
        /// <summary>
        /// Runs once before ValeStage is first used, so every stage shares these tables. In
        /// SurfRows the theme row has three strata after its two turf colours, and every other row
        /// has two.
        /// </summary>
        static ValeStage()
        {
            // the surfaces' ground rows: turf, lighter turf, then the rock strata
            SurfRows = new[]
            {
                new[] { "8fbf8a", "9fcf9a", "7a776e", "6a675f", "8a867c" },   // theme
                new[] { "d8c8a0", "e6d8b4", "b49c78", "a08a68", "c2ac88" },   // sand
                new[] { "5a5654", "6a6664", "3a3634", "4a4644" },             // ash
                new[] { "e8e4dc", "f4f0ea", "c8c0b4", "b8b0a4" },             // salt
                new[] { "cfe8f4", "e0f2fa", "9cc4dc", "88b4cc" },             // ice
                new[] { "eef4f8", "fafcff", "c8d4dc", "b4c0c8" },             // snow
                new[] { "a8d8e8", "c0e8f4", "6aa8c8", "5898b8" },             // glass
                new[] { "2a2630", "3a3640", "1a161e", "24202a" },             // obsidian
                new[] { "4a4442", "5a5452", "34302e", "3e3a38" },             // basalt
                new[] { "5f8c50", "6f9c60", "4a6a3c", "587a48" },             // moss
                new[] { "e8c8b0", "f4d8c4", "c8a088", "b89078" },             // coral sand
                new[] { "2a3a4a", "34465a", "1e2a38", "28364a" },             // data tile
                new[] { "c8b4f0", "d8c8f8", "9a82d8", "8a72c8" },             // crystal
                new[] { "8a847c", "9a948c", "6a645c", "78726a" },             // scree
                new[] { "d8c850", "e8d868", "a89838", "988830" },             // sulfur
                new[] { "b8a88a", "c8b89a", "988a70", "a89a80" },             // path
            };
            // the families' own rock strata
            FamRock = new[]
            {
                new[] { "7a776e", "6a675f", "8a867c", "5e5a54" },   // natural
                new[] { "2e4a5a", "24404e", "38586a", "1e3644" },   // abyssal
                new[] { "8a7ab8", "7a6aa8", "9a8ac8", "6a5a98" },   // crystal
                new[] { "3a3434", "2e2828", "4a4242", "5a2e24" },   // volcanic
                new[] { "34404e", "2a3644", "3e4c5c", "24303c" },   // digital
            };
            // the physical classes are the kit's own table (ValePhys), one copy
            PhysClass = ValePhys.Table;
            // Kinds in NoBend never sway or bend, whatever SwayOf says, and they never become
            // solids.
            NoBend = ValePhys.NoBendSet;
            // Sway strength per kind, from 0.16 for reeds down to 0.012 for cybertree and
            // datatree. A soft kind missing here falls back to 0.08 in BuildInstances; any other
            // missing kind gets 0.
            SwayOf = new Dictionary<string, float>
            {
                { "reed", 0.16f }, { "grasswedge", 0.14f }, { "fern", 0.12f }, { "flower", 0.12f },
                { "bush", 0.05f }, { "succulent", 0.035f }, { "shroom", 0.03f }, { "wireshroom", 0.04f },
                { "datanode", 0.03f }, { "tree", 0.025f }, { "pine", 0.02f }, { "pine2", 0.02f },
                { "willow", 0.05f }, { "cybertree", 0.012f }, { "datatree", 0.012f },
            };
            StopNames = new[] { "night", "golden", "day" };
            // Both light directions are unit vectors. The key light leans toward negative x and z,
            // the rim light toward positive x and z, and both point upward.
            KeyDirU = new Vector3(-6f, 12f, -6f).normalized;
            RimDirU = new Vector3(8f, 6f, 10f).normalized;
            // the shader ids are fetched on first use
            _idGiantCut = _idGiantSeam = _idMarks = _idMist = int.MinValue;
            // int.MinValue marks an id not yet looked up. SetHomeDiscs checks this mark before its
            // first Shader.PropertyToID calls.
            _idHomeDiscs = _idHomeDiscN = _idHomesMode = int.MinValue;
        }

        /// <summary>A kit piece's physical class: the layout's override, else the table, else solid.</summary>
        string ClassOf(string k)
        {
            // Before a layout is loaded _L is null, and only the table and the solid fallback
            // decide.
            return ValePhys.ClassOf(k, _L != null ? _L.Phys : null);
        }

        /// <summary>A placement's sway phase, 0..1, hashed from its index.</summary>
        static float Phase(int i)
        {
            // Mixes the index with multiplies and xor-shifts and keeps 24 bits, so dividing by
            // 2^24 gives a value in [0, 1) that never reaches 1. Neighbouring indices land far
            // apart, so adjacent pieces sway out of step.
            uint h = (uint)(i * -1640531535);
            h = (h ^ (h >> 15)) * 739982445u;
            return ((h ^ (h >> 12)) & 0xFFFFFF) / 16777216f;
        }

        /// <summary>
        /// The invariant culture keeps hash keys such as ":gu12" identical on every locale, so a
        /// seed always scatters the same grass and towers.
        /// </summary>
        static string I(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Bakes one kit piece into a builder through its transform, tinted, with its sway pivot,
        /// phase and bend in the second and third uv sets. A mirrored piece (negative scale)
        /// keeps its faces outward by turning its triangles the other way.
        /// </summary>
        static void AddPiece(ValeMeshBuilder b, KitMeshData m, ThreeXform xf, Color inst, float topY, Vector3 pivot,
                             float phase, float sway, float bendR, bool mirror = false)
        {
            // first is the builder's vertex count before this piece, and the piece's own 0-based
            // triangle indices are shifted by it.
            int first = b.Count;
            int n = m.VertexCount;
            var pos = m.Pos;
            var nrm = m.Nrm;
            var col = m.Col;
            var piv = new Vector4(pivot.x, pivot.y, pivot.z, phase);
            // inv turns local height into a 0..1 fraction of topY. A top of 0.0001 or less gives
            // every vertex height 0 instead of dividing by zero.
            float inv = topY > 0.0001f ? 1f / topY : 0f;
            for (int i = 0; i < n; i++)
            {
                // Normals are used only when the array covers all n vertices, otherwise every
                // vertex keeps an up normal. Colours likewise need 4·n floats or the plain
                // instance tint is used.
                double nx = 0, ny = 1, nz = 0;
                xf.Point(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2], out double px, out double py, out double pz);
                if (nrm != null && nrm.Length >= n * 3) xf.Normal(nrm[i * 3], nrm[i * 3 + 1], nrm[i * 3 + 2], out nx, out ny, out nz);
                var c = inst;
                if (col != null && col.Length >= n * 4)
                    c = new Color(col[i * 4] * inst.r, col[i * 4 + 1] * inst.g, col[i * 4 + 2] * inst.b, col[i * 4 + 3] * inst.a);
                // h is measured on the untransformed y, so scale and rotation do not change it.
                // Example: a vertex at y 1.5 on a piece with topY 2 gets 0.75.
                float h = Mathf.Clamp01(pos[i * 3 + 1] * inv);
                // Z is negated for both position and normal on the way into the builder. The phase
                // rides in the pivot vector's w, and the last slot of the third set stays 0.
                b.V(new Vector3((float)px, (float)py, (float)-pz), new Vector3((float)nx, (float)ny, (float)-nz), c, piv,
                    new Vector4(h, sway, bendR, 0f), Vector4.zero);
            }
            var tri = m.Tri;
            if (tri != null)
                for (int t = 0; t + 2 < tri.Length; t += 3)
                {
                    if (mirror) b.Tri(first + tri[t], first + tri[t + 1], first + tri[t + 2]);
                    else b.TriThree(first + tri[t], first + tri[t + 1], first + tri[t + 2]);
                }
        }

        // ---------------- the placed pieces -------------

        void BuildInstances()
        {
            // Needs _L and rebuilds _solids from scratch, so index lists taken from SolidsNear
            // before this call no longer match.
            var placed = _L.Placed;
            var kinds = new List<string>();
            var byKind = new Dictionary<string, List<int>>();
            for (int i = 0; i < placed.Count; i++)
            {
                // A null kind is grouped under the empty string like any other kind.
                string k = placed[i].K ?? "";
                if (HideKinds != null && HideKinds.Contains(k)) continue;
                // Kinds are grouped in first-seen order, so each kind's geometry is looked up once
                // and the bake order stays stable.
                if (!byKind.TryGetValue(k, out var list))
                {
                    byKind[k] = list = new List<int>();
                    kinds.Add(k);
                }
                list.Add(i);
            }
            // A layout without physics tuning uses a default PhysTune, so the bend thresholds
            // always have values.
            var ph = _L.Phys ?? new PhysTune();
            _solids.Clear();
            var lit = new ValeMeshBuilder("vale-lit", true, true, 3);
            var grass = new ValeMeshBuilder("vale-grasswedge", true, true, 3);
            var glow = new ValeMeshBuilder("vale-glow", true, true, 3);
            if (EditMode) EditBegin(placed.Count);
            foreach (var kind in kinds)
            {
                // A kind with neither a lit nor a glow mesh is skipped entirely, solids included.
                var geo = Sc(kind);
                var geoGlow = ScGlow(kind);
                if (geo == null && geoGlow == null) continue;
                // When both meshes exist, topY comes from the lit mesh, so a piece's lit and glow
                // parts share one height scale for sway.
                float topY = geo != null ? geo.MaxY : geoGlow.MaxY;
                // soft requires the lit mesh, because AddInstance computes the bend radius from
                // its size.
                bool soft = geo != null && ClassOf(kind) == "soft";
                if (!SwayOf.TryGetValue(kind, out float sway))
                    sway = ClassOf(kind) == "soft" && !NoBend.Contains(kind) ? 0.08f : 0f;
                // NoBend overrides even an explicit SwayOf entry.
                if (NoBend.Contains(kind)) sway = 0f;
                // Placed grasswedge pieces go into the grass builder so that their renderer joins
                // _grassR; every other kind shares the lit builder. The final true asks for solids
                // and edit ranges.
                foreach (int i in byKind[kind])
                    AddInstance(i, placed[i], kind, geo, geoGlow, topY, soft, sway, ph, kind == "grasswedge" ? grass : lit, glow, true);
            }
            // Both the lit mesh and the placed grass mesh render with _mLit, so the home-disc
            // change SetHomeDiscs makes to _mLit reaches both.
            _mLit = ValeMats.Make("ValeLit", "vale-lit", 2000, ValeBlend.Opaque, true, true, CullMode.Off, _owned);
            _mLit.SetFloat(ValeIds.Rim, 1f);
            _mLit.SetFloat(ValeIds.SeeThrough, 1f);
            var litR = AddPiece("vale-lit", lit, MeshTopology.Triangles, 2f, _mLit, EditMode);
            var grassR = AddPiece("vale-grasswedge", grass, MeshTopology.Triangles, 2f, _mLit, EditMode);
            if (grassR != null) _grassR.Add(grassR);
            _mGlow = ValeMats.Make("ValeGlow", "vale-glow", 2710, ValeBlend.NormalGlow, true, false, CullMode.Off, _owned);
            _mGlow.SetFloat(ValeIds.SeeThrough, 1f);
            var glowR = AddPiece("vale-glow", glow, MeshTopology.Triangles, 2f, _mGlow, EditMode);
            if (glowR != null) _glowR.Add(glowR);
            if (EditMode) EditMeshes(litR, grassR, glowR);
        }

        void AddInstance(int i, Placed e, string kind, KitMeshData geo, KitMeshData geoGlow, float topY, bool soft, float sway,
                         PhysTune ph, ValeMeshBuilder litB, ValeMeshBuilder glowB, bool solids)
        {
            // An explicit Y wins; otherwise the piece sits on the terrain height at its x and z.
            double y = e.Y.HasValue ? e.Y.Value : Ty(e.X, e.Z);
            // A zero width or height factor means 1, so an unset field leaves the piece at its
            // base scale S.
            double w = e.W == 0 ? 1 : e.W;
            double h = e.H == 0 ? 1 : e.H;
            // Ry is stored in degrees and converted to radians here. The width factor scales both
            // plan axes, the height factor only y.
            var xf = ThreeXform.Make(e.X, y, e.Z, e.Tx, e.Ry * Math.PI / 180, e.Tz, e.S * w, e.S * h, e.S * w);
            var pivot = ToUnity(e.X, y, e.Z);
            float phase = Phase(i);
            // Example: a soft piece with RadiusXZ 0.4, S 2, W 1 and SoftFactor 1.5 gets a bend
            // radius of 0.4 × 2 × 1.5 = 1.2, provided TopY × S × H reaches SoftMinBendTop.
            float bendR = 0f;
            // Only soft pieces tall enough to reach SoftMinBendTop get a bend radius. Others
            // ignore passing buddies.
            if (soft && !NoBend.Contains(kind) && geo.TopY * e.S * h >= ph.SoftMinBendTop)
                bendR = (float)(geo.RadiusXZ * e.S * w * ph.SoftFactor);
            // Solids come from build-time bakes only. Grass, flat ground covers and pieces under
            // 0.45 tall are excluded.
            if (solids && geo != null && kind != "grasswedge" && !NoBend.Contains(kind) && geo.MaxY * e.S * h >= 0.45)
            {
                // A solid is an upright cylinder centred on the pivot in Unity space. Its radius
                // is the mesh's plan radius scaled by width, shrunk to 85 % for the "solid" class,
                // and it spans the scaled MinY to MaxY above the base y. Example: RadiusXZ 1, S
                // 1.5, W 1 and class solid give R = 1.275.
                float sw = (float)(e.S * w), sh = (float)(e.S * h);
                _solids.Add(new Solid
                {
                    X = pivot.x, Z = pivot.z,
                    R = geo.RadiusXZ * sw * (ClassOf(kind) == "solid" ? 0.85f : 1f),
                    Y0 = (float)y + geo.MinY * sh, Y1 = (float)y + geo.MaxY * sh,
                    K = kind,
                });
            }
            if (geo != null)
            {
                int start = litB.Count;
                // Hue, saturation and brightness become one instance tint, which AddPiece
                // multiplies into the mesh's own vertex colours.
                ValeMath.TintColor(e.Hue, e.Sat, e.Bright, out double r, out double g, out double b);
                AddPiece(litB, geo, xf, new Color((float)r, (float)g, (float)b, 1f), topY, pivot, phase, sway, bendR);
                // In edit mode each placement's vertex range is recorded per builder slot: 0 for
                // lit, 1 for grass, 2 for glow. Calls with solids false record nothing.
                if (EditMode && solids) EditRange(i, kind == "grasswedge" ? 1 : 0, start, litB.Count - start);
            }
            if (geoGlow != null)
            {
                int start = glowB.Count;
                double bright = e.Bright == 0 ? 1 : e.Bright;
                // Brightness above 1 warms the glow's red channel by 0.3 per unit. Zero means 1.
                AddPiece(glowB, geoGlow, xf, new Color((float)(0.9 + (bright - 1) * 0.3), 0.95f, 1f, 1f), topY, pivot, phase, sway, bendR);
                if (EditMode && solids) EditRange(i, 2, start, glowB.Count - start);
            }
        }

        // ---------------- the solids the camera and the bodies keep clear of -------------

        public int SolidCount => _solids.Count;

        /// <summary>The solids whose plan footprint comes within reach of c.</summary>
        public void SolidsNear(Vector3 c, float reach, List<int> near)
        {
            // near is cleared first, so one list can be reused across calls. It receives indices
            // into _solids, which stay valid until the next BuildInstances.
            near.Clear();
            for (int i = 0; i < _solids.Count; i++)
            {
                var s = _solids[i];
                float dx = s.X - c.x, dz = s.Z - c.z;
                // Example: with reach 0.5, a solid of radius 1 counts when its plan distance is
                // under 1.5; a distance of exactly 1.5 does not.
                float r = reach + s.R;
                // This is a plan-view test. Heights are not considered here, and InSolid checks
                // them.
                if (dx * dx + dz * dz < r * r) near.Add(i);
            }
        }

        /// <summary>Whether p lies inside one of the near solids, grown by pad.</summary>
        public bool InSolid(Vector3 p, List<int> near, float pad)
        {
            for (int i = 0; i < near.Count; i++)
            {
                var s = _solids[near[i]];
                // A point above or below the height band is skipped before the plan test. pad
                // grows both the band and the radius.
                if (p.y < s.Y0 - pad || p.y > s.Y1 + pad) continue;
                float dx = p.x - s.X, dz = p.z - s.Z;
                float r = s.R + pad;
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        /// <summary>The homes' grass discs (x, z, radius) the meadow yields to.</summary>
        public void SetHomeDiscs(Vector4[] discs, int n)
        {
            // The three ids are fetched together on the first call only.
            if (_idHomeDiscs == int.MinValue)
            {
                _idHomeDiscs = Shader.PropertyToID("_HearthDiscs");
                _idHomeDiscN = Shader.PropertyToID("_HearthDiscN");
                _idHomesMode = Shader.PropertyToID("_HomesMode");
            }
            bool on = discs != null && n > 0;
            if (on)
            {
                Shader.SetGlobalVectorArray(_idHomeDiscs, discs);
                // The count is clamped to the array length so shaders never read past what was
                // sent.
                Shader.SetGlobalFloat(_idHomeDiscN, Math.Min(n, discs.Length));
            }
            else Shader.SetGlobalFloat(_idHomeDiscN, 0f);
            // The grass and lit materials get different mode values, 1 and 2. Either material is
            // null until its build has run, and HomesOf then skips it, so this call only reaches
            // materials already built.
            HomesOf(_mGrass, on, 1f);
            HomesOf(_mLit, on, 2f);
        }

        static void HomesOf(Material m, bool on, float mode)
        {
            if (m == null) return;
            // Mode and keyword change together: off sets the mode to 0 and disables the keyword.
            m.SetFloat(_idHomesMode, on ? mode : 0f);
            if (on) m.EnableKeyword("_VALE_HOMES");
            else m.DisableKeyword("_VALE_HOMES");
        }

        // ---------------- the grass -------------

        void BuildGrassEnv()
        {
            // A missing grass block falls back to a default GrassEnv.
            var grass = _E.Grass ?? new GrassEnv();
            double coverage = grass.Coverage;
            double dens = _L.Dens;
            var blade = Sc("grasswedge");
            // && binds tighter than ||, so this returns when both density and coverage are
            // negligible, or when the kit has no grasswedge blade.
            if (dens <= 0.001 && coverage <= 0.001 || blade == null) return;
            string s = _seed;
            var terrain = _E.Terrain;
            double w = _W.W;
            // zFront and zBack are the world's depth edges on either side of its centre Cz.
            double zFront = _W.Cz + _W.D / 2, zBack = _W.Cz - _W.D / 2;
            var xs = new List<double>();
            var zs = new List<double>();
            // Example: density 1 gives 1400 scattered blades, the first 620 spread evenly and the
            // other 780 in clumps; density 0.5 gives 700 and 310.
            int total = (int)ThreeJs.Round(1400 * dens);
            int uniform = (int)ThreeJs.Round(620 * dens);
            var clumpX = new double[30];
            var clumpZ = new double[30];
            // The thirty clump centres span 95 % of the width and start 2 in from the back edge.
            // Every hash here uses its own prefix, so no two draws repeat each other.
            for (int i = 0; i < 30; i++)
            {
                clumpX[i] = (ValeMath.H01(s + "GRCX" + I(i)) - 0.5) * w * 0.95;
                clumpZ[i] = zBack + 2 + ValeMath.H01(s + "GRCZ" + I(i)) * (zFront - (zBack + 2));
            }
            for (int i = 0; i < total; i++)
            {
                double x, z;
                if (i < uniform)
                {
                    x = (ValeMath.H01(s + ":gu" + I(i)) - 0.5) * w * 0.95;
                    z = zFront - ValeMath.H01(s + ":guz" + I(i)) * _W.D;
                }
                else
                {
                    // Each clumped blade picks a centre, an angle and a radius up to 7. The 0.6
                    // power pushes radii outward: a draw of 0.5 gives about 4.6 instead of 3.5.
                    int c = ThreeJs.Or0(ValeMath.H01(s + "GRPC" + I(i)) * 30);
                    double a = ValeMath.H01(s + "GRPA" + I(i)) * 6.28;
                    double r = Math.Pow(ValeMath.H01(s + "GRPR" + I(i)), 0.6) * 7;
                    x = clumpX[c] + Math.Cos(a) * r;
                    z = clumpZ[c] + Math.Sin(a) * r;
                }
                // A 2.8 × 2.6 patch around the centre (|x| under 1.4 and z above −2.6) is kept
                // free of clump and scatter blades.
                if ((!(Math.Abs(x) < 1.4) || !(z > -2.6)) && ValeMath.InFoot(terrain, _W, x, z, 1))
                {
                    xs.Add(x);
                    zs.Add(z);
                }
            }
            if (coverage > 0.001)
            {
                // Coverage shrinks the grid step from 2.7 toward 0.55. Example: coverage 1 gives
                // 0.55. The loops stop once 42000 blades exist.
                double step = 2.7 - coverage * 2.15;
                // The grid walks the full width rather than 95 % of it, from the back edge to the
                // front, and jitters each point by up to ±0.55 of a step. The 42000 cap counts the
                // scattered blades already in xs.
                double gx = -_W.W / 2;
                while (gx <= _W.W / 2 && xs.Count < 42000)
                {
                    double gz = zBack;
                    while (gz <= zFront && xs.Count < 42000)
                    {
                        // The key is the grid point printed to one decimal, so each point's jitter
                        // depends only on its position and the seed.
                        string key = ThreeJs.Fixed(gx, 1) + ThreeJs.Fixed(gz, 1);
                        double x = gx + (ValeMath.H01(s + ":cx" + key) - 0.5) * step * 1.1;
                        double z = gz + (ValeMath.H01(s + ":cz" + key) - 0.5) * step * 1.1;
                        if ((!(Math.Abs(x) < 1.4) || !(z > -2.6)) && ValeMath.InFoot(terrain, _W, x, z, 0.8))
                        {
                            xs.Add(x);
                            zs.Add(z);
                        }
                        gz += step;
                    }
                    gx += step;
                }
            }
            // Meadows or a heart in the layout add points through ValeDesign.MeadowPoints, and the
            // same flag later lifts and widens blades there.
            bool meadows = _L.Meadows != null && _L.Meadows.Count > 0 || _L.Heart != null;
            if (meadows) ValeDesign.MeadowPoints(_L, _W, xs, zs);
            // With no points the method returns before any grass material is made.
            if (xs.Count == 0) return;

            _mGrass = ValeMats.Make("ValeLit", "vale-grass", 2000, ValeBlend.Opaque, true, true, CullMode.Off, _owned);
            _mGrass.SetVector(ValeIds.Color, ThreeCol.Hex(string.IsNullOrEmpty(grass.Color) ? "#ffffff" : grass.Color));
            _mGrass.SetFloat(ValeIds.Rim, 1f);
            _mGrass.SetFloat(ValeIds.SeeThrough, 1f);
            var ph = _L.Phys ?? new PhysTune();
            float sway = SwayOf["grasswedge"];
            bool soft = ClassOf("grasswedge") == "soft";
            ValeMeshBuilder chunk = null;
            int chunkN = 0;
            for (int i = 0; i < xs.Count; i++)
            {
                // Blades are split into pieces of 4096 each, so each mesh stays a bounded size.
                if (chunk == null || i % 4096 == 0)
                {
                    // A builder is flushed and replaced every 4096 blades. Example: 9000 blades
                    // make vale-grass-0 and vale-grass-1 with 4096 each, and the last 808 are
                    // flushed after the loop as vale-grass-2.
                    if (chunk != null)
                    {
                        var r = AddPiece("vale-grass-" + chunkN.ToString(), chunk, MeshTopology.Triangles, 2f, _mGrass);
                        if (r != null) _grassR.Add(r);
                        chunkN++;
                    }
                    chunk = new ValeMeshBuilder("vale-grass-" + chunkN.ToString(), true, true, 3);
                    if (i == 0) _grassR.Clear();
                }
                double x = xs[i], z = zs[i];
                // Example: Variance 0.5, BladeH 1 and a draw of 0.5 give a size of (0.85 + 0.5) ×
                // 1 = 1.35.
                double size = (0.85 + ValeMath.H01(s + ":gh" + I(i)) * 2 * grass.Variance) * grass.BladeH;
                double bw = (0.75 + ValeMath.H01(s + ":gw" + I(i)) * 0.85) * grass.BladeW;
                double y = Ty(x, z);
                // Width also scales with size, so taller blades are wider as well. sh then
                // stretches height alone by a factor from 0.6 to 1.8.
                double sw = size * bw;
                double sh = size * (0.6 + ValeMath.H01(s + ":ghh" + I(i)) * 1.2);
                if (meadows)
                {
                    double lift = ValeDesign.GrassLift(_L, x, z);
                    sh *= lift;
                    sw *= ValeDesign.GrassWiden(lift);
                }
                // Each blade tilts by up to ±0.2 about x and ±0.15 about z, and may face any
                // direction.
                var xf = ThreeXform.Make(x, y, z, (ValeMath.H01(s + ":gx" + I(i)) - 0.5) * 0.4, ValeMath.H01(s + ":gr" + I(i)) * 6.28,
                                         (ValeMath.H01(s + ":gl" + I(i)) - 0.5) * 0.3, sw, sh, sw);
                // Variance 0 gives every blade brightness 1. Variance 1 spreads it over 0.85 to
                // 1.19.
                double v = 1 - (1 - (0.85 + ValeMath.H01(s + ":gJV" + I(i)) * 0.34)) * grass.Variance;
                // shift raises red and lowers blue by 0.6 of that amount. With Variance 0 both
                // terms vanish and blades come out white, so their colour comes from _mGrass
                // alone.
                double shift = (ValeMath.H01(s + ":gc" + I(i)) - 0.5) * 0.16 * grass.Variance;
                var col = new Color((float)Math.Max(0, v + shift), (float)v, (float)Math.Max(0, v - shift * 0.6), 1f);
                // Bending is off entirely under Fx.parity. Otherwise the same SoftMinBendTop test
                // and radius formula as for placed pieces apply.
                float bendR = !Fx.parity && soft && blade.TopY * sh >= ph.SoftMinBendTop ? (float)(blade.RadiusXZ * sw * ph.SoftFactor) : 0f;
                // The phase uses i + 7919, so a blade and a placed piece with the same index do
                // not share a phase. The blade's MaxY serves as its topY.
                AddPiece(chunk, blade, xf, col, blade.MaxY, ToUnity(x, y, z), Phase(i + 7919), sway, bendR);
            }
            if (chunk != null)
            {
                var r = AddPiece("vale-grass-" + chunkN.ToString(), chunk, MeshTopology.Triangles, 2f, _mGrass);
                if (r != null) _grassR.Add(r);
            }
        }

        // ---------------- the city -------------

        void BuildCityEnv()
        {
            // Scatters 28 towers across 95 % of the width, 4 to 12 behind the world's back edge.
            // Heights run from 4 to 14 and widths from 1.4 to 3.6, and each tower is turned by up
            // to 0.4 radians.
            string s = _seed;
            double span = _W.W * 0.95;
            double zBack = _W.Cz - _W.D / 2 - 4;
            var towers = new ValeMeshBuilder("vale-city", true, true, 3);
            var windows = new ValeMeshBuilder("vale-windows", false, true, 3);
            for (int i = 0; i < 28; i++)
            {
                double x = (ValeMath.H01(s + ":tw" + I(i)) - 0.5) * span;
                double z = zBack - ValeMath.H01(s + ":twz" + I(i)) * 8;
                double h = 4 + ValeMath.H01(s + ":twh" + I(i)) * 10;
                double w = 1.4 + ValeMath.H01(s + ":tww" + I(i)) * 2.2;
                double y = Ty(x, _W.Cz - _W.D / 2) + h / 2 - 0.3;
                ValeGeo.Box(towers, ThreeXform.Make(x, y, z, 0, ValeMath.H01(s + ":twr" + I(i)) * 0.4, 0, w, h, w), Color.white, Vector4.zero, Vector4.zero);
                // Each tower gets at least four window points on its +z face, placed 0.51 of its
                // width from the centre so they sit just in front of the box. They spread over 80
                // % of the width and 90 % of the height.
                int n = 4 + ThreeJs.Or0(ValeMath.H01(s + ":wn" + I(i)) * 10);
                for (int k = 0; k < n; k++)
                    AddPoint(windows, ToUnity(x + (ValeMath.H01(s + ":wx" + I(i) + "_" + I(k)) - 0.5) * w * 0.8,
                                              y - h / 2 + 0.3 + ValeMath.H01(s + ":wy" + I(i) + "_" + I(k)) * h * 0.9,
                                              z + w * 0.51), Color.white, 0.18f, 0, Vector4.zero, 0f);
            }
            FinishCity(towers, windows);
        }

        /// <summary>
        /// Uses the same hash keys as BuildCityEnv, so the towers match one for one in height,
        /// width and turn. They are placed over a fixed 118-wide strip at z −52 to −60 on flat
        /// ground instead of the terrain.
        /// </summary>
        void BuildCityDefault()
        {
            string s = _seed;
            var towers = new ValeMeshBuilder("vale-city", true, true, 3);
            var windows = new ValeMeshBuilder("vale-windows", false, true, 3);
            for (int i = 0; i < 28; i++)
            {
                double x = (ValeMath.H01(s + ":tw" + I(i)) - 0.5) * 118;
                double z = -52 - ValeMath.H01(s + ":twz" + I(i)) * 8;
                double h = 4 + ValeMath.H01(s + ":twh" + I(i)) * 10;
                double w = 1.4 + ValeMath.H01(s + ":tww" + I(i)) * 2.2;
                ValeGeo.Box(towers, ThreeXform.Make(x, h / 2 - 0.3, z, 0, ValeMath.H01(s + ":twr" + I(i)) * 0.4, 0, w, h, w), Color.white, Vector4.zero, Vector4.zero);
                int n = 4 + ThreeJs.Or0(ValeMath.H01(s + ":wn" + I(i)) * 10);
                for (int k = 0; k < n; k++)
                    AddPoint(windows, ToUnity(x + (ValeMath.H01(s + ":wx" + I(i) + "_" + I(k)) - 0.5) * w * 0.8,
                                              0.3 + ValeMath.H01(s + ":wy" + I(i) + "_" + I(k)) * h * 0.9,
                                              z + w * 0.51), Color.white, 0.18f, 0, Vector4.zero, 0f);
            }
            FinishCity(towers, windows);
        }

        void FinishCity(ValeMeshBuilder tw, ValeMeshBuilder win)
        {
            // The towers cull back faces, while every other material in this file draws both
            // sides.
            var mCity = ValeMats.Make("ValeLit", "vale-city", 2000, ValeBlend.Opaque, true, true, CullMode.Back, _owned);
            mCity.SetVector(ValeIds.Color, ThreeCol.Int(1713206));
            AddPiece("vale-city", tw, MeshTopology.Triangles, 0f, mCity);
            // Under Fx.parity the windows lose their glow blend.
            _mWindows = ValeMats.Make("ValePoints", "vale-windows", 2630, Fx.parity ? ValeBlend.Normal : ValeBlend.NormalGlow, true, true, CullMode.Off, _owned);
            _mWindows.SetVector(ValeIds.Color, ThreeCol.Int(8382719));
            _mWindows.SetFloat(ValeIds.Shape, 0f);
            AddPiece("vale-windows", win, MeshTopology.Triangles, 1f, _mWindows);
        }

        // ---------------- the text river -------------

        void BuildTextRiver()
        {
            var river = _E.TextRiver;
            List<double[]> path;
            // With no path, or a single point, a straight river runs across the width, 4 in from
            // each side and a quarter of the depth behind the centre.
            if (river.Path == null || river.Path.Count <= 1)
                path = new List<double[]>
                {
                    new[] { -_W.W / 2 + 4, _W.Cz - _W.D / 4 },
                    new[] { _W.W / 2 - 4, _W.Cz - _W.D / 4 },
                };
            else path = river.Path;
            // A zero width means 1.6.
            double width = river.Width != 0 ? river.Width : 1.6;
            var b = new ValeMeshBuilder("vale-river", false, true, 2);
            for (int i = 0; i < path.Count - 1; i++)
            {
                // Bad points and segments shorter than 0.5 are skipped, which leaves a gap rather
                // than a stretched quad.
                if (path[i] == null || path[i + 1] == null || path[i].Length < 2 || path[i + 1].Length < 2) continue;
                double x0 = path[i][0], z0 = path[i][1], x1 = path[i + 1][0], z1 = path[i + 1][1];
                double len = Hypot(x1 - x0, z1 - z0);
                if (len < 0.5) continue;
                double mx = (x0 + x1) / 2, mz = (z0 + z1) / 2;
                // Each segment is one flat quad centred on its midpoint, 0.12 above the terrain
                // there and turned to run along the segment. It is split into about one strip per
                // 3 units, with at least one: a segment 10 long gets 3.
                var xf = ThreeXform.Make(mx, Ty(mx, mz) + 0.12, mz, -Math.PI / 2, 0, -Math.Atan2(z1 - z0, x1 - x0), 1, 1, 1);
                ValeGeo.PlaneQuad(b, len, width, xf, Color.white, Math.Max(1, ThreeJs.Round(len / 3)), 1, Vector4.zero);
            }
            // An empty builder returns before any texture or material is created.
            if (b.Empty) return;
            var tex = ValePaint.ToTexture(Fx.parity ? ValePaint.RiverTex(river.Color) : ValePaint.RiverTexDetail(river.Color, _seed), false, true, "vale-river-glyphs");
            _owned.Add(tex);
            _mRiver = ValeMats.Make("ValeTex", "vale-river", 2703, Fx.parity ? ValeBlend.Add : ValeBlend.AddGlow, true, false, CullMode.Off, _owned);
            // Under parity the glyphs draw at half the opacity, 0.55 against 1.1, with the plain
            // additive blend.
            _riverGlyphOp = Fx.parity ? 0.55f : 1.1f;
            _mRiver.SetTexture(ValeIds.MainTex, tex);
            _mRiver.SetFloat(ValeIds.Opacity, _riverGlyphOp);
            // Speed defaults to 1. UpdateRiver moves the offset by 0.96 × _riverSp per second, so
            // speed 1 gives about 0.115.
            _riverSp = (float)((river.Speed != 0 ? river.Speed : 1) * 0.12);
            AddPiece("vale-river", b, MeshTopology.Triangles, 0f, _mRiver);
            // The glowing bed is built only outside parity, and a river without a colour uses the
            // default hex.
            if (!Fx.parity) BuildRiverBed(path, width, string.IsNullOrEmpty(river.Color) ? "#7fe8ff" : river.Color);
        }

        void BuildRiverBed(List<double[]> path, double width, string color)
        {
            var pts = new List<double[]>();
            foreach (var p in path)
            {
                if (p == null || p.Length < 2) continue;
                // Points closer than 0.5 to the previous kept point are dropped, so tangents below
                // never come from near-zero spans.
                if (pts.Count > 0 && Hypot(p[0] - pts[pts.Count - 1][0], p[1] - pts[pts.Count - 1][1]) < 0.5) continue;
                pts.Add(new[] { p[0], p[1] });
            }
            // With fewer than two kept points there is no bed.
            if (pts.Count < 2) return;
            double[] across = { -1, -0.5, 0, 0.5, 1 };
            // The bed is 1.7 times the glyph width: width 1.6 gives a half-width of 1.36 and a bed
            // 2.72 wide.
            double half = width * 1.7 / 2;
            var b = new ValeMeshBuilder("vale-river-bed", true, true, 2);
            for (int i = 0; i < pts.Count; i++)
            {
                // The tangent runs from the previous to the next point, so inner points take the
                // mean direction and each end uses its single neighbour. The side vector (−dz, dx)
                // is that tangent turned a quarter turn in plan.
                var prev = pts[Math.Max(0, i - 1)];
                var next = pts[Math.Min(pts.Count - 1, i + 1)];
                double dx = next[0] - prev[0], dz = next[1] - prev[1];
                double len = Math.Sqrt(dx * dx + dz * dz);
                if (len < 1e-9) { dx = 1; dz = 0; len = 1; }
                dx /= len; dz /= len;
                double sx = -dz, sz = dx;
                // The bed sits 0.1 above the terrain, just under the glyph quads at 0.12.
                double y = Ty(pts[i][0], pts[i][1]) + 0.1;
                for (int k = 0; k < across.Length; k++)
                {
                    double a = across[k];
                    // Vertex alpha falls off across the bed: 1 at the centre, about 0.35 at ±0.5
                    // and 0 at the edges.
                    double alpha = Math.Pow(1 - Math.Abs(a), 1.5);
                    b.V(ToUnity(pts[i][0] + sx * a * half, y, pts[i][1] + sz * a * half), Vector3.up,
                        new Color(1f, 1f, 1f, (float)alpha), Vector4.zero, Vector4.zero, Vector4.zero);
                }
            }
            // Vertices were laid out five per path point, so vertex i·5 + k is point i, column k.
            // Each cell between two neighbouring rows becomes two triangles.
            int cols = across.Length;
            for (int i = 0; i < pts.Count - 1; i++)
                for (int k = 0; k < cols - 1; k++)
                {
                    int v0 = i * cols + k, v1 = (i + 1) * cols + k;
                    b.TriThree(v0, v1, v0 + 1);
                    b.TriThree(v0 + 1, v1, v1 + 1);
                }
            _mRiverBed = ValeMats.Make("ValeGlow", "vale-river-bed", 2702, ValeBlend.AddGlow, true, false, CullMode.Off, _owned);
            _mRiverBed.SetVector(ValeIds.Color, ThreeCol.Hex(color));
            _riverBedOp = 0.38f;
            _mRiverBed.SetFloat(ValeIds.Opacity, _riverBedOp);
            // Beds whose hue is under 60° pulse in opacity at 0.5 Hz.
            _riverWarm = HueDeg(color) < 60;
            AddPiece("vale-river-bed", b, MeshTopology.Triangles, 0f, _mRiverBed);
        }

        /// <summary>
        /// Converts RGB to a hue in degrees. C#'s % keeps the sign of (g − b), so a red-led colour
        /// with more blue than green comes out negative and is lifted by 360: r 1, g 0, b 0.5 gives
        /// −30, then 330, which is not warm.
        /// </summary>
        static double HueDeg(string hex)
        {
            ValeMath.HexToSrgb(hex, out double r, out double g, out double b);
            double max = Math.Max(r, Math.Max(g, b));
            double min = Math.Min(r, Math.Min(g, b));
            double d = max - min;
            // Grey colours have no hue and return 180, which counts as not warm.
            if (d < 1e-6) return 180;
            double h = max == r ? 60 * ((g - b) / d % 6)
                     : max == g ? 60 * ((b - r) / d + 2)
                     : 60 * ((r - g) / d + 4);
            return h < 0 ? h + 360 : h;
        }

        void UpdateRiver(float dt)
        {
            if (_mRiver == null) return;
            // The offset only ever decreases, and subtracting its floor wraps it back into range:
            // −0.3 becomes 0.7.
            _riverOff -= _riverSp * 0.96f * dt;
            // The scroll offset is kept in [0, 1).
            _riverOff -= Mathf.Floor(_riverOff);
            _mRiver.SetVector(ValeIds.Scroll, new Vector4(_riverOff, 0f, 0f, 0f));
            if (_riverWarm && !Fx.parity)
            {
                // Glyphs and bed are scaled by the same factor, from 0.75 to 1.25, always from
                // their stored base opacities, so the pulse never builds up over frames.
                float k = 1f + 0.25f * Mathf.Sin(_time * Mathf.PI);
                _mRiver.SetFloat(ValeIds.Opacity, _riverGlyphOp * k);
                if (_mRiverBed != null) _mRiverBed.SetFloat(ValeIds.Opacity, _riverBedOp * k);
            }
        }
    }
}

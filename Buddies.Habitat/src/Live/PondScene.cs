/*
 * Builds and animates the vale's pond along one of two paths picked by Build. With simulation
 * ground, GroundBuild and GroundRebake bake bed, surface, lattice and lava meshes from up to 12
 * pools and 4 channels, and GroundTick rebakes when the levels move. Otherwise a parametric pond
 * is laid out from the wilds' PondView, with a jittered rim, a curved stream and an eased level.
 * Both paths share one overlay mesh whose vertex and UV1 copies are rewritten and uploaded on each
 * Update. Positions are worked out in simulation coordinates and written to Unity with z negated.
 * The constructor creates all meshes and materials into _owned, and Dispose destroys them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;
using WildsBuf = Buddies.Evolution.View.Live.WildsBuf;
using WildsLook = Buddies.Evolution.View.Live.WildsLook;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// The pond: a body of water riding the vale's terrain, drawn as a bed, a faceted surface, a lattice
    /// under it and an overlay of water line, ripples, fragments, glints and stream glyphs, with lily pads,
    /// an inflow stream and puddles. With the simulation's ground present the meshes are baked from its
    /// pools and channels; otherwise a parametric pond is built from the wilds' pond view.
    /// </summary>
    public sealed class PondScene : IDisposable
    {
        // ------------------------------------------------------------ ground-riding

        private const int G_SEG = 40, G_SEG_SMALL = 18, G_POOLS = 12, G_CHANS = 4;
        /// Band value at the waterline.
        private const float G_WL = 0.8f;
        /// Band value at the top of the shore step.
        private const float G_SHORE = 0.9f;
        /// <summary>
        /// Sent as the third component of the pond-level global in ground mode. The parametric path
        /// puts its eased deep share in that slot.
        /// </summary>
        private const float G_HEART = 0.35f;
        /// Heights above the level of the shore step and of the rim.
        private const float G_SHORE_H = 0.12f, G_RIM_H = 0.25f;
        /// Bed lift above the ground.
        private const float G_LIFT_BED = 0.05f;
        private const float G_LAT_DEPTH = 0.12f;
        /// How often the levels are checked for a rebake, and the level change that triggers one.
        private const float G_BAKE_S = 0.5f, G_MOVE = 0.01f;
        /// <summary>
        /// _gm marks the ground-riding path and switches Polar, RnOf, OverY and Update over to it.
        /// _gFan is set when the glyph channel ends in pool 0, so glyphs past the path's end run on
        /// to the centre instead of being faded out.
        /// </summary>
        private bool _gm, _gFan;
        /// <summary>
        /// _pondLv is the ground path's water level, normally pool 0's level. _rxE and _rzE are the
        /// shoreline's largest x and z reach plus 0.3, and are sent as the pond's extent.
        /// </summary>
        private float _pondLv, _rxE, _rzE;
        /// <summary>
        /// Bake buffers for bed, surface and lattice. They are allocated on the first rebake and
        /// cleared and refilled on each later one.
        /// </summary>
        private WildsBuf _gBed, _gSurf, _gLatB;
        /// <summary>
        /// Starts at 99 so the first GroundTick is already past G_BAKE_S and checks for a rebake at
        /// once.
        /// </summary>
        private float _gBakeT = 99f;
        /// <summary>
        /// Ground.WaterStamp at the last rebake. -1 never matches, so a fresh build always reads as
        /// changed.
        /// </summary>
        private int _gStamp = -1;
        /// <summary>
        /// _gLv and _gCd hold each pool's level and each channel's depth at the last bake, and
        /// GroundTick compares them against G_MOVE. _shoreR holds the shoreline distance at each of
        /// the SEG angles.
        /// </summary>
        private readonly float[] _gLv = new float[G_POOLS], _gCd = new float[G_CHANS], _shoreR = new float[SEG];
        /// <summary>
        /// Half-width of the glyph path at each of its STREAM_N samples; only the ground path uses
        /// it.
        /// </summary>
        private readonly float[] _pathW = new float[STREAM_N];
        /// <summary>
        /// Scratch for one pool: ring points in Unity coordinates, with their bands in _gR at the
        /// same index.
        /// </summary>
        private readonly List<Vector3> _gP = new List<Vector3>();
        private readonly List<float> _gR = new List<float>();
        /// <summary>
        /// Scratch for one channel. Course points are kept in simulation x and z with y unused. Per
        /// point the lists hold the water surface (_gCs), the left and right reach (_gCl, _gCr) and
        /// the width (_gCw). _gArc holds arc lengths for GlyphPath.
        /// </summary>
        private readonly List<Vector3> _gC = new List<Vector3>();
        private readonly List<float> _gCs = new List<float>(), _gCl = new List<float>(), _gCr = new List<float>(), _gCw = new List<float>(), _gArc = new List<float>();

        // Liquid kind per pool and per channel: 0 water, 1 lava, the others tinted water.
        private readonly int[] _gLiq = new int[G_POOLS], _gCLiq = new int[G_CHANS];
        /// <summary>
        /// The layout's depth for each channel, 1.0 when unknown; LAVA_CHAN_FILL scales it.
        /// </summary>
        private readonly double[] _gCDepth = new double[G_CHANS];
        /// <summary>
        /// Holds the meshes added through Keep and is the list handed to ValeMats.Make and
        /// GlyphAtlas. Dispose destroys every entry.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Shader keyword turned on for bed and surface while any pool is tinted, and always on for
        /// the lava material.
        /// </summary>
        private const string LIQ_KW = "_WILDS_LIQ";
        /// The least depth a lava channel opens with, as a share of its channel depth.
        private const double LAVA_CHAN_FILL = 0.6;
        /// <summary>
        /// Set by GroundLiquids from the liquid kinds of the pools and channels.
        /// </summary>
        private bool _anyLava, _anyTint;
        /// <summary>
        /// Lava material, mesh, renderer and buffer are created together the first time any lava is
        /// seen, and are kept for later builds. While _gLavaB is null, every lava pool and lava
        /// channel is skipped.
        /// </summary>
        private UnityEngine.Material _mLava;
        private UnityEngine.Mesh _lava;
        private UnityEngine.MeshRenderer _rLava;
        private WildsBuf _gLavaB;
        /// <summary>
        /// Colour table for LiqTint, filled on first use and shared by all instances.
        /// </summary>
        private static Vector4[] _liqCol;
        /// <summary>
        /// Pool 0's bottom, or one unit under _pondLv when there is no pool 0. GroundStreams sets
        /// it, and GroundLattice reads it through LminOf.
        /// </summary>
        private float _lmin0;
        /// <summary>
        /// Extra reach added to each side of a channel's half-width before EdgeOut searches for its
        /// bank.
        /// </summary>
        private const double CraftTuneBank = 1.5;

        /// <summary>
        /// Switches to the ground path and lays out the pond from pool 0. Liquids are read first
        /// because a lava pool 0 cannot serve as the pond. GroundRebake then sets the shoreline and
        /// Centre, so it must run before BuildPads and BuildOver, which place things relative to
        /// them. GroundWaterLine needs the overlay array that BuildOver makes.
        /// </summary>
        private void GroundBuild(ValeShared v)
        {
            _gm = true;
            _gStamp = -1;
            _gBakeT = 99f;
            var bed = _rBed;
            var sfc = _rSurf;
            bool on = false;
            // All four renderers start hidden. GroundRebake re-enables bed and surface according
            // to what they hold, and GroundTick decides the lattice.
            _rUnder.enabled = _rOver.enabled = sfc.enabled = bed.enabled = on;
            PadCount = 0;
            HasStream = false;
            Signature = 0;
            Tris = 0;
            // The ground path follows the shoreline rather than a rim jitter, so the jitter is set
            // to 1 and JitAt returns 1 everywhere.
            for (int k = 0; k < SEG; k++)
                _jit[k] = 1f;
            _jitMax = 1f;
            // Has starts as whether the wilds report a pond, and is narrowed below to also require
            // a usable pool 0.
            Has = Wilds.PondOf(v, out PondView p);
            GroundLiquids(v);

            // Pool 0 serves as the pond only when it exists, is not a puddle and is not lava
            // (liquid kind 1).
            bool oPool = Ground.PoolAt(v, 0, out PoolRead o) && !o.Puddle && _gLiq[0] != 1;
            double span = _W.Span;
            if (oPool)
            {
                // Pool positions run 0 to 1 across the span and are centred on the vale, so X 0.75
                // on a span of 64 gives x 16. Pool radii are already in world units, unlike
                // PondView's, which are multiplied by span below. Both are kept at 0.5 or more.
                _cx3 = (o.X - 0.5) * span;
                _cz3 = _W.Cz + (o.Y - 0.5) * span;
                _rx3 = Math.Max(0.5, o.Rx);
                _rz3 = Math.Max(0.5, o.Ry);
                _pondLv = (float)o.Level;
            }
            else if (Has)
            {
                // Without a usable pool 0, the wilds pond still places the centre, with its level
                // taken from the ground there.
                _cx3 = (p.X - 0.5) * span;
                _cz3 = _W.Cz + (p.Y - 0.5) * span;
                _rx3 = Math.Max(0.5, p.Rx * span);
                _rz3 = Math.Max(0.5, p.Ry * span);
                _pondLv = GroundY(_cx3, _cz3);
            }
            else
            {
                // No pond: a unit disc at the vale centre.
                _cx3 = 0;
                _cz3 = _W.Cz;
                _rx3 = _rz3 = 1.0;
                _pondLv = GroundY(0.0, _W.Cz);
            }
            // From here on, Has holds only when the wilds report a pond and pool 0 qualifies. The
            // fallback branches above still fix a centre for the overlay to be built around.
            Has &= oPool;
            Palette();
            // Rebaking first sets Centre, RadiusU and the shoreline. Pads are laid afterwards
            // because PadCount is 0 at this point, so the rebake itself skips them.
            GroundRebake(v);
            if (Has)
                BuildPads(v);
            // All overlay quads start at Centre, so the overlay is built only once Centre is
            // known.
            BuildOver(v);
            GroundWaterLine();
            Signature = GroundSig();
            // Water and shore shares stay at 1 on the ground path, so ripples, fragments and
            // glints, which scale by _wl, reach across the whole shoreline.
            _wl = 1f;
            _shore = 1f;
            _lineWl = -9f;
        }

        /// <summary>
        /// Per-frame upkeep on the ground path: a rebake when the water has moved, the level and
        /// extent globals, the puddle globals, and the lattice's night-scaled opacity.
        /// </summary>
        private void GroundTick(float dt, ValeShared v, ValeStage stage)
        {
            // The timer resets only on a rebake. Once half a second has passed, the checks run
            // every frame until one finds a change.
            _gBakeT += dt;
            if (_gBakeT >= G_BAKE_S)
            {
                // A changed water stamp alone forces a rebake. Otherwise any pool level or channel
                // depth that moved more than G_MOVE does, for example a level going from 2.000 to
                // 2.015. The loops stop at the first change found.
                bool d = Ground.WaterStamp(v) != _gStamp;
                for (int i = Math.Min(Ground.PoolCount(v), G_POOLS), k = 0; k < i && !d; k++)
                    if (Ground.PoolAt(v, k, out PoolRead q) && Math.Abs((float)q.Level - _gLv[k]) > G_MOVE)
                        d = true;
                for (int i = Math.Min(Ground.ChannelCount(v), G_CHANS), k = 0; k < i && !d; k++)
                    if (Math.Abs((float)Ground.ChannelDepth(v, k) - _gCd[k]) > G_MOVE)
                        d = true;
                if (d)
                {
                    _gBakeT = 0;
                    GroundRebake(v);
                    GroundWaterLine();
                }
            }
            // The bands are baked into the vertices, so this global only carries the fixed
            // thresholds: waterline, 1, G_HEART and the shore step.
            Shader.SetGlobalVector(WildsLook.IdPondLv, new Vector4(G_WL, 1f, G_HEART, G_SHORE));
            // The extent is zero while hidden or when there is no pond.
            Shader.SetGlobalVector(WildsLook.IdPondE,
                (Has && _shown) ? new Vector4(Centre.x, Centre.z, _rxE, _rzE) : Vector4.zero);
            GroundPuddles(v);
            var nt = stage != null ? stage.Nightness : 0f;
            // Opacity rises with nightness: 0.42 times KLattice times 0.55 by day, up to 0.42
            // times KLattice times 1.4 at full night.
            _mUnder.SetFloat(ValeIds.Opacity, 0.42f * WildsLook.KLattice * (0.55f + 0.85f * nt));
            // The lattice is drawn only with a pond, a nonzero lattice setting and baked lines.
            _rUnder.enabled = Has && WildsLook.KLattice > 0.001f && _under.vertexCount > 0;
        }

        /// <summary>
        /// Fills the puddle globals from wet pools other than the pond, skipping lava pools, in
        /// pool order until the PUD slots are full. Each radius is that of a disc with the pool's
        /// wet cell area, times 1.1. For example, 20 wet cells of area 1 give sqrt(20/π) times 1.1,
        /// about 2.78.
        /// </summary>
        private void GroundPuddles(ValeShared v)
        {
            int n = Math.Min(Ground.PoolCount(v), G_POOLS);
            int u = 0;
            // Cell area comes from the ground when present; otherwise the span is cut into 64
            // cells a side, so a span of 64 gives an area of 1.
            double span = _W.Span, ca = v.Ground != null ? v.Ground.CellArea : span / 64.0 * (span / 64.0);
            for (int i = 0; i < n && !(u >= PUD); i++)
                if (Ground.PoolAt(v, i, out PoolRead q) && q.Wet > 0 && (i != 0 || !Has))
                {
                    // A lava pool is drawn by the lava mesh, not as a water disc.
                    if (_gLiq[i] == 1)
                        continue;
                    // The pool's level becomes y, and z is stored negated to match Centre. The
                    // radius is 0 while hidden.
                    double x = (q.X - 0.5) * span, z = _W.Cz + (q.Y - 0.5) * span;
                    _pud[u++] = new Vector4(
                        (float)x, (float)q.Level, (float)-z,
                        _shown ? (float)Math.Sqrt(q.Wet * ca / Math.PI) * 1.1f : 0f);
                }
            // Leftover slots get a zero vector, which PuddleUnder and the rain ripples read as no
            // puddle.
            for (; u < PUD; u++)
                _pud[u] = Vector4.zero;
            Shader.SetGlobalVectorArray(WildsLook.IdPuddles, _pud);
        }

        /// <summary>
        /// Folds the centre at 1/4096 resolution, the pad count, the theme and the level in
        /// hundredths into one integer, exposed as Signature. Unlike the parametric formula it
        /// includes the level, so it changes when the pond rises or falls.
        /// </summary>
        private int GroundSig()
        {
            return 17 + (int)(_cx3 * 4096.0) * 31 + (int)(_cz3 * 4096.0) * 961
                   + PadCount * 7 + _theme + 5003 + Mathf.RoundToInt(_pondLv * 100f) * 7919;
        }

        /// <summary>Rebakes the bed, surface, lattice and lava meshes from the simulation's current pools
        /// and channels.</summary>
        private void GroundRebake(ValeShared v)
        {
            // The stamp is stored first so GroundTick compares against this bake.
            _gStamp = Ground.WaterStamp(v);
            // The level follows pool 0 on each rebake while pool 0 is the pond.
            if (Has && Ground.PoolAt(v, 0, out PoolRead oP))
                _pondLv = (float)oP.Level;
            // The shoreline must come before Centre, the pads and the lattice, which read _shoreR,
            // RadiusU or the extents.
            GroundShore();
            Centre = new Vector3((float)_cx3, _pondLv, (float)-_cz3);
            // Pads are re-laid only once they exist. The signature is refreshed because the level
            // and shoreline under them may have moved.
            if (Has && PadCount > 0)
            {
                BuildPads(v);
                Signature = GroundSig();
            }
            // Allocated once with a capacity of 8192 (2048 for lattice lines) and cleared on each
            // rebake.
            if (_gBed == null)
            {
                _gBed = new WildsBuf(8192, 8192, true, 2);
                _gSurf = new WildsBuf(8192, 8192, true, 2);
                _gLatB = new WildsBuf(2048, 2048, false, 2);
            }
            _gBed.Clear();
            _gSurf.Clear();
            _gLatB.Clear();
            if (_gLavaB != null)
                _gLavaB.Clear();
            int n = Math.Min(Ground.PoolCount(v), G_POOLS);
            // Levels are recorded for every pool, dry ones included, so GroundTick can notice them
            // filling. Lava pools go to the lava mesh when it exists, and other pools are drawn
            // only while wet. Pool 0 is drawn here like the rest.
            for (int i = 0; i < n; i++)
                if (Ground.PoolAt(v, i, out PoolRead q))
                {
                    _gLv[i] = (float)q.Level;
                    if (_gLiq[i] == 1)
                    {
                        if (_gLavaB != null)
                            GroundLava(q);
                    }
                    else if (q.Wet > 0)
                        GroundPool(q, _gLiq[i]);
                }
            // Streams run after the pools so their ribbons append to the same buffers. They run
            // before the lattice because they set _lmin0, which LminOf hands to it.
            GroundStreams(v);
            if (Has)
                GroundLattice();
            _gBed.Into(_bed, MeshTopology.Triangles, _bounds);
            _gSurf.Into(_surf, MeshTopology.Triangles, _bounds);
            _gLatB.Into(_under, MeshTopology.Lines, _bounds);
            _rBed.enabled = _gBed.Count > 0;
            _rSurf.enabled = _gSurf.Count > 0;
            // Overlay quads count as two triangles per four vertices.
            Tris = _gBed.I.Count / 3 + _gSurf.I.Count / 3 + _ovN / 2;
            if (_gLavaB != null)
            {
                _gLavaB.Into(_lava, MeshTopology.Triangles, _bounds);
                _rLava.enabled = _gLavaB.Count > 0;
                Tris += _gLavaB.I.Count / 3;
            }
        }

        /// <summary>The band of a ground height against a level: below G_WL under water, G_WL to G_SHORE up
        /// the shore step, G_SHORE to 1 up the rim, above 1 dry ground.</summary>
        private static float Band(float h, float L, float depthMax, bool puddle)
        {
            // Worked with L 2 and depthMax 1: h 1.5 gives d 0.5 and band 0.4; h 2.06 is 0.06 up
            // the shore step, band 0.85; h 2.24 is 0.12 up the rim, band 0.948; h 2.47 is past the
            // rim, band 1.11. The bands join at every boundary except a 0.01 jump at the rim top,
            // so dry ground always lies above 1.
            if (h < L)
            {
                float d = Mathf.Clamp01((L - h) / depthMax);
                // Puddles scale the depth share by 0.45, so their bands never fall below 0.44.
                if (puddle)
                    d *= 0.45f;
                return G_WL * (1f - d);
            }
            float above = h - L;
            if (above < G_SHORE_H)
                return G_WL + (G_SHORE - G_WL) * above / G_SHORE_H;
            float rim = above - G_SHORE_H;
            if (rim >= G_RIM_H)
                return 1f + (rim - G_RIM_H) + 0.01f;
            return G_SHORE + (1f - G_SHORE) * rim / G_RIM_H;
        }

        /// <summary>One pool by rings and segments, banded against its level.</summary>
        private void GroundPool(PoolRead q, int liq)
        {
            // Lays a ring grid over the pool's ellipse. Puddles and pools under 4.5 in radius use
            // the 6 small rings and 18 segments; others use 13 rings and 40 segments. Vertex
            // r*seg+k is ring r, segment k; its height comes from the ground and its band from
            // Band against the level.
            double span = _W.Span;
            double x0 = (q.X - 0.5) * span, z0 = _W.Cz + (q.Y - 0.5) * span;
            bool small = q.Puddle || Math.Max(q.Rx, q.Ry) < 4.5;
            float[] rings = small ? G_RINGS_SMALL : G_RINGS;
            int seg = small ? G_SEG_SMALL : G_SEG, nr = rings.Length;
            // The depth used for banding is the level above the bottom, at least G_LIFT_BED; a
            // level of 2 over a bottom of 1.2 gives 0.8.
            float L = (float)q.Level, lift = Mathf.Max(G_LIFT_BED, (float)(q.Level - q.Lmin));
            _gP.Clear();
            _gR.Clear();
            for (int r = 0; r < nr; r++)
                for (int k = 0; k < seg; k++)
                {
                    double th = k * 2 * Math.PI / seg;
                    double a = x0 + Math.Cos(th) * q.Rx * rings[r], b = z0 + Math.Sin(th) * q.Ry * rings[r];
                    float y = GroundY(a, b);
                    // z is negated here, as everywhere the code moves from simulation to Unity
                    // coordinates.
                    _gP.Add(new Vector3((float)a, y, (float)-b));
                    _gR.Add(Band(y, L, lift, q.Puddle));   // below G_WL under water, above 1 dry ground
                }
            Color32 cw = new Color32(255, 255, 255, 255);
            // The hash seed comes from the pool's position, so facet shades stay put across
            // rebakes.
            uint ih = (uint)(q.X * 4096.0) * 7u + (uint)(q.Y * 4096.0) * 13u;
            for (int r = 0; r + 1 < nr; r++)
                for (int k = 0; k < seg; k++)
                {
                    int a = r * seg + k, b = r * seg + (k + 1) % seg;
                    int c = (r + 1) * seg + (k + 1) % seg, d = (r + 1) * seg + k;
                    uint h = ih + (uint)(r * 64 + k);
                    uint h2 = h + 4096u;
                    float sh = WildsLook.H01(h, 3053u), sh2 = WildsLook.H01(h, 3054u);
                    // Ring 0 has radius 0, so all its points share the centre and each segment
                    // there needs only one triangle.
                    if (r == 0)
                        BandTri(a, d, c, sh, h, L, liq, cw);
                    else
                    {
                        // Outer rings split each quad in two. The second triangle gets its own
                        // shade and hash so the two facets differ.
                        BandTri(a, b, c, sh, h, L, liq, cw);
                        BandTri(a, c, d, sh2, h2, L, liq, cw);
                    }
                }
        }
        /// <summary>One ground triangle banded by its three corners: a bed facet where any corner is not
        /// dry ground, and a surface facet at the level where any corner is under water. A liquid pool
        /// takes its own tint.</summary>
        private void BandTri(int i0, int i1, int i2, float sh, uint h, float L, int liq, Color32 cw)
        {
            // Worked with bands 0.5, 0.85 and 1.2: at least one corner is not dry, so a bed facet
            // is added, and 0.5 is below G_WL, so a surface facet is added too. With all three
            // bands above 1, nothing is drawn.
            float b0 = _gR[i0], b1 = _gR[i1], b2 = _gR[i2];
            // Tinted pools colour the whole triangle by its mean band; plain water (kind 0) stays
            // white.
            if (liq != 0)
                cw = LiqTint(liq, (b0 + b1 + b2) * (1f / 3f));
            var p0 = _gP[i0];
            var p1 = _gP[i1];
            var p2 = _gP[i2];
            if (b0 <= 1f || b1 <= 1f || b2 <= 1f)
                Tri3(_gBed, p0 + Vector3.up * G_LIFT_BED, b0, p1 + Vector3.up * G_LIFT_BED, b1,
                     p2 + Vector3.up * G_LIFT_BED, b2, sh, 0, cw);
            if (b0 < G_WL || b1 < G_WL || b2 < G_WL)
            {
                // Surface corners are flattened to the level, so the water stays flat while the
                // bed follows the ground.
                p0.y = L;
                p1.y = L;
                p2.y = L;
                Facet(_gSurf, p0, b0, p1, b1, p2, b2, h, cw);
            }
        }

        /// <summary>The shoreline: for each angle, the distance from the centre at which the ground first
        /// rises to the level, bounded by the pond's ellipse.</summary>
        private void GroundShore()
        {
            // Finds, at each of the SEG angles, how far the water reaches before the ground rises
            // to the level. rx starts at 0.5, so RadiusU never falls below it.
            float rx = 0.5f, cr = 0f, sx = 0f;
            for (int i = 0; i < SEG; i++)
            {
                // The ellipse radius at angle th is rx*rz/sqrt((rz cos)²+(rx sin)²). With rx 4 and
                // rz 2, it is 4 at 0 degrees and 2 at 90 degrees.
                double th = i * 2 * Math.PI / SEG;
                double cs = Math.Cos(th), sn = Math.Sin(th);
                // Out to the ellipse exactly: the pool is never wider than it.
                double r = _rx3 * _rz3 / Math.Sqrt(Math.Max(1e-9, _rz3 * cs * (_rz3 * cs) + _rx3 * sn * (_rx3 * sn)));
                // ok is the furthest wet distance seen so far and dr the first dry one. dr stays
                // at the ellipse when the ground never rises.
                double ok = 0, dr = r;
                // When the centre itself is not under water, the distance is 0, which is clamped
                // to 0.05 below.
                if (GroundY(_cx3, _cz3) >= _pondLv)
                    dr = 0;                                    // the centre itself is dry
                else
                {
                    // A walk in 0.25 steps finds the first dry step, and six halvings then narrow
                    // the crossing to within 0.25/64.
                    for (double t = 0.25; t <= r; t += 0.25)
                        if (GroundY(_cx3 + cs * t, _cz3 + sn * t) >= _pondLv) { dr = t; break; }
                        else ok = t;
                    for (int it = 0; it < 6 && dr > ok; it++)           // bisect the crossing
                    {
                        double m = (ok + dr) / 2;
                        if (GroundY(_cx3 + cs * m, _cz3 + sn * m) >= _pondLv)
                            dr = m;
                        else
                            ok = m;
                    }
                }
                // Each distance is kept at 0.05 or more. RadiusU takes the largest, and the
                // extents take the largest x and z projections.
                float rn = (float)Math.Max(0.05d, dr);
                _shoreR[i] = rn;
                rx = Mathf.Max(rx, rn);
                sx = Mathf.Max(sx, Mathf.Abs(rn * (float)cs));
                cr = Mathf.Max(cr, Mathf.Abs(rn * (float)sn));
            }
            RadiusU = rx;
            // Adds a 0.3 margin beyond the furthest shoreline point.
            _rxE = sx + 0.3f;
            _rzE = cr + 0.3f;
        }

        /// <summary>
        /// Interpolates linearly between shoreline samples, wrapped in angle. th π/2 gives p 7 and
        /// exactly _shoreR[7]; th −0.1 wraps to about 27.55, blending _shoreR[27] with _shoreR[0].
        /// The clamp on k covers rounding that lands t on SEG.
        /// </summary>
        private float ShoreAt(float th)
        {
            float p = th / (2 * Mathf.PI) * SEG;
            // Wrap to one cycle before the integer floor.
            float t = p - Mathf.Floor(p / SEG) * SEG;
            int k = (int)t;
            float f = t - k;
            if (k >= SEG) k = SEG - 1;
            return _shoreR[k] + (_shoreR[(k + 1) % SEG] - _shoreR[k]) * f;
        }

        /// <summary>
        /// A point at share rn of the shoreline at angle th. Its height ignores the ground: the
        /// level plus lift minus LIFT_SURF, at least 0.008. The parametric lifts that callers pass
        /// therefore land just above the water: pads at 0.093 sit 0.008 up and fragments at 0.12
        /// sit 0.035 up.
        /// </summary>
        private Vector3 GroundPolar(float th, float rn, float lift)
        {
            float rho = ShoreAt(th) * rn;
            double x = _cx3 + Math.Cos(th) * rho, z = _cz3 + Math.Sin(th) * rho;
            return new Vector3((float)x, _pondLv + Mathf.Max(0.008f, lift - LIFT_SURF), (float)-z);
        }

        /// <summary>How far out a point sits, as a share of the shoreline distance at its angle.</summary>
        private float GroundRn(Vector3 p)
        {
            // The point's z is negated back to simulation space, and the shoreline distance is
            // floored at G_LIFT_BED before dividing. A point 3 out where the shore is 4 gives
            // 0.75.
            double dx = p.x - _cx3, dz = -p.z - _cz3;
            float th = Mathf.Atan2((float)dz, (float)dx);
            return (float)Math.Sqrt(dx * dx + dz * dz) / Mathf.Max(G_LIFT_BED, ShoreAt(th));
        }

        /// <summary>
        /// Rewrites the SEG water-line quads along the shoreline, each a strip LINE_W either side
        /// of it, pushed radially from Centre. It needs the overlay from BuildOver. Without a pond
        /// it folds each quad onto Centre so the quad has no area.
        /// </summary>
        private void GroundWaterLine()
        {
            if (_ov == null)
                return;
            _lineWl = _wl;
            _lineShore = _shore;
            for (int k = 0; k < SEG; k++)
            {
                int b0 = _oLine + k * 4;
                if (!Has)
                {
                    for (int v = 0; v < 4; v++)
                        _ov[b0 + v] = Centre;
                    continue;
                }
                float t0 = k * Mathf.PI * 2f / SEG, t1 = (k + 1) * Mathf.PI * 2f / SEG;
                // A lift of 0.105 lands 0.02 above the level through GroundPolar.
                Vector3 a = GroundPolar(t0, 1f, 0.105f), b = GroundPolar(t1, 1f, 0.105f);
                Vector3 ra = a - Centre, rb = b - Centre;
                ra.y = 0;
                rb.y = 0;
                ra.Normalize();
                rb.Normalize();
                _ov[b0] = a - ra * LINE_W;
                _ov[b0 + 1] = b - rb * LINE_W;
                _ov[b0 + 2] = b + rb * LINE_W;
                _ov[b0 + 3] = a + ra * LINE_W;
            }
        }

        /// <summary>
        /// Builds the lattice under the water on a grid stepping 0.93 in x and 1.0738715 in z, with
        /// rows shifted by half a step. Around each grid point it draws three edges of radius 0.62,
        /// at angles 0 to 180 degrees in 60-degree steps. All lines sit flat, 0.12 below the level.
        /// An edge is kept only when at least one end is under water.
        /// </summary>
        private void GroundLattice()
        {
            float extent = RadiusU * 1.02f;
            float yC = _pondLv - 0.12f;
            // The depth used for banding runs from the level down to pool 0's bottom, as
            // GroundStreams recorded it.
            float lift = Mathf.Max(G_LIFT_BED, _pondLv - LminOf());
            // Index ranges wide enough to cover the extent plus two steps; b also spans the
            // half-step shift that a introduces.
            int la = (int)(extent / 0.93f) + 2, lb = (int)(extent / 1.0738715f) + 2;
            int beat = 0;
            Color32 cw = new Color32(255, 255, 255, 255);
            for (int a = -la; a <= la; a++)
                for (int b = -lb - la; b <= lb + la; b++)
                {
                    float ax = 0.93f * a;
                    float ay = 1.0738715f * (b + a * 0.5f);
                    // Grid points further out than the extent plus one edge radius cannot reach
                    // the pond.
                    if (ax * ax + ay * ay > (extent + 0.62f) * (extent + 0.62f))
                        continue;
                    for (int k = 0; k < 3; k++)
                    {
                        float t0 = k * Mathf.PI / 3f, t1 = (k + 1) * Mathf.PI / 3f;
                        double x0 = _cx3 + ax + 0.62f * Math.Cos(t0), z0 = _cz3 + ay + 0.62f * Math.Sin(t0);
                        double x1 = _cx3 + ax + 0.62f * Math.Cos(t1), z1 = _cz3 + ay + 0.62f * Math.Sin(t1);
                        double y0 = GroundY(x0, z0), y1 = GroundY(x1, z1);
                        float b0 = Band((float)y0, _pondLv, lift, false), b1 = Band((float)y1, _pondLv, lift, false);
                        if (b0 >= G_WL && b1 >= G_WL)
                            continue;
                        // Drawn edges alternate phase between 0 and 1. The phase goes into UV1
                        // beside each end's band.
                        float ph = (beat++ & 1) == 1 ? 1f : 0f;
                        int i0 = _gLatB.V(new Vector3((float)x0, yC, (float)-z0), Vector3.up, cw, Vector4.zero,
                                          new Vector4(b0, ph, 0, 0), Vector4.zero);
                        int i1 = _gLatB.V(new Vector3((float)x1, yC, (float)-z1), Vector3.up, cw, Vector4.zero,
                                          new Vector4(b1, ph, 0, 0), Vector4.zero);
                        _gLatB.Line(i0, i1);
                    }
                }
        }

        /// <summary>
        /// Returns the pool-0 bottom that GroundStreams cached during the current rebake.
        /// </summary>
        private float LminOf()
            => _lmin0;

        /// <summary>The streams as the simulation carved them: each channel's course subdivided, its
        /// surface carried at the ground plus the channel depth and lifted by the ford, cut off where it
        /// reaches a wet downstream pool, and drawn as a water ribbon with a bed skirt (lava channels as a
        /// lava ribbon). The chosen channel also lays the glyph path.</summary>
        private void GroundStreams(ValeShared v)
        {
            // Records pool 0's bottom for the lattice and clears the stream state, which GlyphPath
            // sets again if a channel qualifies.
            _lmin0 = Ground.PoolAt(v, 0, out PoolRead o0) ? (float)o0.Lmin : _pondLv - 1f;
            HasStream = false;
            _gFan = false;
            int nc = Math.Min(Ground.ChannelCount(v), G_CHANS);
            // Without a spec there are no fords, no downstream cuts and no spring preference.
            GroundSpec gsp = v.Ground != null ? v.Ground.Spec : null;
            // The glyph path follows the first non-lava channel springing from outside any pool, else the
            // first non-lava channel.
            int shMask = -1;
            // Glyph path preference: the first non-lava channel whose spec has From below 0, else
            // the first non-lava channel, else none (−1).
            for (int k = 0; k < nc; k++)
            {
                GroundChannelSpec cs = gsp != null && k < gsp.Channels.Length ? gsp.Channels[k] : null;
                if (cs != null && cs.From < 0 && _gCLiq[k] != 1)
                {
                    shMask = k;
                    break;
                }
            }
            if (shMask < 0)
                for (int k = 0; k < nc; k++)
                    if (_gCLiq[k] != 1)
                    {
                        shMask = k;
                        break;
                    }
            var cw = new Color32(255, 255, 255, 255);
            double span = _W.Span;
            for (int c = 0; c < nc; c++)
            {
                // Depth is recorded for GroundTick even for channels that are skipped below.
                _gCd[c] = (float)Ground.ChannelDepth(v, c);
                int n = Ground.ChannelPts(v, c);
                // A course needs at least two points, and lava channels also need the lava buffer.
                if (n < 2)
                    continue;
                bool lava = _gCLiq[c] == 1;
                if (lava && _gLavaB == null)
                    continue;
                _gC.Clear();
                _gCs.Clear();
                _gCw.Clear();
                GroundChannelSpec cs = gsp != null && c < gsp.Channels.Length ? gsp.Channels[c] : null;
                // prev and prw are the previous point, pw is its width, prod is the arc length so
                // far, and sinkArc is the arc at the ford point, −1 until one is met.
                double prev = 0, prw = 0, pw = 0, prod = 0, sinkArc = -1;
                double depth = 0;   // the channel's depth below its surface
                for (int q = 0; q < n; q++)
                    if (Ground.ChannelAt(v, c, q, out double qx, out double qz,
                                         out double qt, out double qd, out double qw, out bool qSink))
                    {
                        double x0 = (qx - 0.5) * span, z0 = _W.Cz + (qz - 0.5) * span;
                        if (q == 0)
                        {
                            // The first point fixes the depth carried down the whole course: its
                            // surface qd minus its terrain qt. A lava channel is deepened to at
                            // least LAVA_CHAN_FILL of its layout depth, so depth 0.4 in a channel
                            // of 1.0 becomes 0.6, and qd follows.
                            depth = qd - qt;
                            // A lava channel opens at least LAVA_CHAN_FILL of its depth.
                            if (lava && depth < LAVA_CHAN_FILL * _gCDepth[c])
                            {
                                depth = LAVA_CHAN_FILL * _gCDepth[c];
                                qd = qt + depth;
                            }
                        }
                        if (q > 0)
                        {
                            // Each segment is cut into steps of at most 0.8, so a length of 2
                            // gives 3 steps of about 0.67. Each step takes the terrain height
                            // minus FordUp plus the depth, and a width interpolated between the
                            // two points.
                            double dx = x0 - prev, dz = z0 - prw;
                            double len = Math.Sqrt(dx * dx + dz * dz);
                            int m = Math.Max(1, (int)Math.Ceiling(len / 0.8));
                            for (int j = 1; j <= m; j++)
                            {
                                double t = (double)j / m;
                                double px = prev + dx * t, pz = prw + dz * t;
                                _gC.Add(new Vector3((float)px, 0, (float)pz));
                                _gCs.Add((float)(SimY(px, pz) - FordUp(cs, prod + len * t, sinkArc)
                                                 + depth));
                                _gCw.Add((float)(pw + (qw - pw) * t));
                            }
                            prod += len;
                        }
                        else
                        {
                            _gC.Add(new Vector3((float)x0, 0, (float)z0));
                            _gCs.Add((float)qd);
                            _gCw.Add((float)qw);
                        }
                        // Steps before the ford point were computed without the ford's arc being
                        // known.
                        if (qSink)
                            sinkArc = prod;
                        prev = x0;
                        prw = z0;
                        pw = qw;
                    }
                // Once a ford has been met, the surface after the first point is recomputed with
                // the ford's arc. The arc is summed again from the stored points.
                if (sinkArc >= 0)
                {
                    // With the ford's arc known, lift the whole course again.
                    double bw = 0;
                    for (int q = 1; q < _gC.Count; q++)
                    {
                        Vector3 st = _gC[q] - _gC[q - 1];
                        st.y = 0;
                        bw += st.magnitude;
                        _gCs[q] = (float)(SimY(_gC[q].x, _gC[q].z) - FordUp(cs, bw, sinkArc) + depth);
                    }
                }
                PoolRead dp;
                // When the channel runs into a wet pool, the course ends at the first step whose
                // terrain is more than 0.02 below that pool's level. That step's surface is held
                // between 0.005 and G_LIFT_BED above the pool: for a pool at 1.0, a surface of 1.3
                // becomes 1.05 and one of 0.9 becomes 1.005.
                if (cs != null && cs.To >= 0 && Ground.PoolAt(v, cs.To, out dp) && dp.Wet > 0)
                {
                    float dl = (float)dp.Level;
                    for (int q = 1; q < _gC.Count; q++)
                        if (SimY(_gC[q].x, _gC[q].z) < dl - 0.02)
                        {
                            _gCs[q] = Mathf.Max(dl + 0.005f, Mathf.Min(_gCs[q], dl + G_LIFT_BED));
                            int at2 = q + 1;
                            if (at2 >= _gC.Count)
                                break;
                            _gC.RemoveRange(at2, _gC.Count - at2);
                            _gCs.RemoveRange(at2, _gCs.Count - at2);
                            _gCw.RemoveRange(at2, _gCw.Count - at2);
                            break;
                        }
                }
                int ns = _gC.Count;
                if (ns < 2)
                    continue;
                _gCl.Clear();
                _gCr.Clear();
                // For each point, the tangent is taken across its neighbours and the normal is
                // turned from it. Each side searches out to half the width plus CraftTuneBank plus
                // 0.5, so a width of 2 searches 3.
                for (int k = 0; k < ns; k++)
                {
                    Vector3 ft = _gC[Math.Max(0, k - 1)], nx = _gC[Math.Min(ns - 1, k + 1)];
                    double tx = nx.x - ft.x, tz = nx.z - ft.z, tl = Math.Sqrt(tx * tx + tz * tz);
                    // Coincident neighbours fall back to the x axis.
                    if (tl < 1e-6)
                    {
                        tx = 1;
                        tz = 0;
                        tl = 1;
                    }
                    double nxv = -tz / tl, nzv = tx / tl;
                    double halfW = _gCw[k] * 0.5 + CraftTuneBank + 0.5;
                    _gCl.Add(EdgeOut(_gC[k].x, _gC[k].z, nxv, nzv, _gCs[k], (float)depth, halfW));
                    _gCr.Add(EdgeOut(_gC[k].x, _gC[k].z, -nxv, -nzv, _gCs[k], (float)depth, halfW));
                }
                for (int k = 0; k + 1 < ns; k++)
                {
                    // Each segment uses its own normal, with the reaches found at its two ends and
                    // the corners set at the surface heights.
                    Vector3 P0 = _gC[k], P1 = _gC[k + 1];
                    double tx = P1.x - P0.x, tz = P1.z - P0.z, tl = Math.Sqrt(tx * tx + tz * tz);
                    if (tl < 1e-6)
                        continue;
                    double nxv = -tz / tl, nzv = tx / tl;
                    Vector3 a0 = W3(P0.x + nxv * _gCl[k], P0.z + nzv * _gCl[k], _gCs[k]),
                        b0 = W3(P0.x - nxv * _gCr[k], P0.z - nzv * _gCr[k], _gCs[k]);
                    Vector3 a1 = W3(P1.x + nxv * _gCl[k + 1], P1.z + nzv * _gCl[k + 1], _gCs[k + 1]),
                        b1 = W3(P1.x - nxv * _gCr[k + 1], P1.z - nzv * _gCr[k + 1], _gCs[k + 1]);
                    // A hash per channel and segment, used for shading.
                    uint h = (uint)(c * 4096 + k);
                    if (lava)
                        LavaRibbon(P0, P1, a0, b0, a1, b1, _gCs[k], _gCs[k + 1], WildsLook.H01(h, 3146u));
                    else
                    {
                        // Water ribbons are two surface facets with band 0 at every corner.
                        Facet(_gSurf, a0, 0f, b0, 0f, b1, 0f, (uint)(c * 4096 + 8192 + k), cw);
                        Facet(_gSurf, a0, 0f, b1, 0f, a1, 0f, (uint)(c * 4096 + 12288 + k), cw);
                        // Bed skirt on the ground under the water ribbon.
                        double sk0 = Math.Min(_gCw[k] * 0.5, (double)Math.Min(_gCl[k], _gCr[k])),
                            sk1 = Math.Min(_gCw[k + 1] * 0.5, (double)Math.Min(_gCl[k + 1], _gCr[k + 1]));
                        Vector3 a0e = D3(P0.x + nxv * sk0, P0.z + nzv * sk0),
                            b0e = D3(P0.x - nxv * sk0, P0.z - nzv * sk0);
                        Vector3 a1e = D3(P1.x + nxv * sk1, P1.z + nzv * sk1),
                            b1e = D3(P1.x - nxv * sk1, P1.z - nzv * sk1);
                        float shade = WildsLook.H01(h, 3146u);
                        Tri3(_gBed, a0e, 2f, b0e, 2f, b1e, 2f, shade, 1f, cw);
                        Tri3(_gBed, a0e, 2f, b1e, 2f, a1e, 2f, shade, 1f, cw);
                    }
                }
                // Only the chosen channel lays the glyph path, from the same trimmed course its
                // ribbon was built on.
                if (c == shMask)
                    GlyphPath(v, c, ns);
            }
        }

        /// <summary>The terrain's height function, or the ground height when it has none.</summary>
        private double SimY(double x3, double z3)
        {
            // Uses the terrain's height delegate when the terrain has one; otherwise the height
            // GroundY gives.
            var height = _T != null ? _T.Height : null;
            return height != null ? height(x3, z3) : GroundY(x3, z3);
        }

        /// <summary>The ford's lift at a point of the course: the channel's ford rise, smoothstepped down
        /// to nothing 2.5 away from the ford's arc, or 0 without a ford.</summary>
        private static double FordUp(GroundChannelSpec cs, double arc, double fordArc)
        {
            // A smoothstep of closeness to the ford. With a rise of 0.5, the lift is 0.5 at the
            // ford, 0.25 at 1.25 away, and 0 from 2.5 away onwards.
            if (cs == null || fordArc < 0 || cs.FordRise <= 0)
                return 0d;
            double d = Math.Abs(arc - fordArc);
            if (d >= 2.5)
                return 0d;
            double s = 1d - d / 2.5;
            return cs.FordRise * s * s * (3d - 2d * s);
        }

        /// <summary>How far out across the course the water can reach: out until the ground rises to the
        /// surface, or less where the bank falls through the bed; never under 0.1.</summary>
        private float EdgeOut(float x, float z, double nx, double nz, float surf, float depth, double reach)
        {
            // Walks outward in 0.2 steps up to reach. Ground at or above the surface marks the
            // bank, which is refined by five halvings. Ground more than depth plus 0.15 below the
            // surface returns the last wet distance; with a surface of 2 and depth 0.5, that
            // threshold is 1.35. When neither happens the full reach is kept. Results never drop
            // below 0.1.
            double ok = 0, dy = reach;
            bool cross = false;
            for (double t = 0.2d; t <= reach; t += 0.2d)
            {
                float ya = GroundY(x + nx * t, z + nz * t);
                if (ya >= surf)
                {
                    dy = t;
                    cross = true;
                    break;
                }
                if (ya < surf - depth - 0.15f)
                    return (float)Math.Max(0.1d, ok);                 // the bank fell through the bed
                ok = t;
            }
            if (cross)
                for (int it = 0; it < 5; it++)
                {
                    double m = (ok + dy) / 2;
                    if (GroundY(x + nx * m, z + nz * m) >= surf)
                        dy = m;
                    else
                        ok = m;
                }
            return (float)Math.Max(0.1d, dy);
        }

        /// <summary>
        /// Converts simulation x and z to Unity at a given height, with z negated.
        /// </summary>
        private static Vector3 W3(double x3, double z3, float y)
            => new Vector3((float)x3, y, (float)-z3);
        /// <summary>
        /// The same conversion, at the ground height plus 0.035.
        /// </summary>
        private Vector3 D3(double x3, double z3)
            => new Vector3((float)x3, GroundY(x3, z3) + 0.035f, (float)-z3);

        /// <summary>The glyph path sampled along the channel's course, with its half-widths, sides, length
        /// and the direction the glyphs run on into the pond.</summary>
        private void GlyphPath(ValeShared v, int c, int ns)
        {
            // Resamples the course into STREAM_N points spaced evenly by arc length. Courses
            // shorter than 2 are skipped, which leaves HasStream false.
            float L = 0;
            var arc = _gArc;
            arc.Clear();
            arc.Add(0);
            for (int k = 1; k < ns; k++)
            {
                Vector3 st = _gC[k] - _gC[k - 1];
                st.y = 0;
                L += st.magnitude;
                arc.Add(L);
            }
            if (L < 2f)
                return;
            int k2 = 0;
            // Sample i sits at arc L*i/19. k2 only moves forward and stops at ns−2, so k2+1 stays
            // in range. Surface height and reach are interpolated like the position; the narrower
            // side gives the width, which is at least 0.3.
            for (int i = 0; i < STREAM_N; i++)
            {
                float s = L * i / (STREAM_N - 1);
                while (k2 + 1 < ns - 1 && arc[k2 + 1] < s)
                    k2++;
                float e = arc[k2 + 1] > arc[k2] ? Mathf.Clamp01((s - arc[k2]) / (arc[k2 + 1] - arc[k2])) : 0;
                var a = _gC[k2];
                var b = _gC[k2 + 1];
                float y = Mathf.Lerp(_gCs[k2], _gCs[k2 + 1], e);
                _path[i] = new Vector3(Mathf.Lerp(a.x, b.x, e), y, -Mathf.Lerp(a.z, b.z, e));
                _pathW[i] = Mathf.Max(0.3f, Mathf.Min(Mathf.Lerp(_gCl[k2], _gCl[k2 + 1], e),
                                                      Mathf.Lerp(_gCr[k2], _gCr[k2 + 1], e)));
            }
            // Sides are perpendiculars of the central difference, and the length sums the
            // horizontal steps, as in StreamPath.
            _pathLen = 0f;
            for (int i = 0; i < STREAM_N; i++)
            {
                var d = _path[Math.Min(STREAM_N - 1, i + 1)] - _path[Math.Max(0, i - 1)];
                d.y = 0;
                d.Normalize();
                _side[i] = new Vector3(-d.z, 0, d.x);
                if (i > 0)
                {
                    var de = _path[i] - _path[i - 1];
                    de.y = 0;
                    _pathLen += de.magnitude;
                }
            }
            // A channel that ends in the pond itself runs its glyphs on to the centre; otherwise they carry
            // on along the path's last step.
            {
                GroundSpec gsp = v.Ground != null ? v.Ground.Spec : null;
                // Fanning needs a pond and a channel whose spec ends in pool 0. The inward
                // direction then points from the path's end to Centre; otherwise it follows the
                // last step. Forward is the fallback for a zero vector.
                _gFan = Has && gsp != null && c < gsp.Channels.Length && gsp.Channels[c].To == 0;
                Vector3 end = _path[STREAM_N - 1];
                _inward = _gFan ? Centre - end : _path[STREAM_N - 1] - _path[STREAM_N - 2];
                _inward.y = 0;
                if (_inward.sqrMagnitude < 1e-6f)
                    _inward = Vector3.forward;
                _inward.Normalize();
            }
            Spring = _path[0];
            StreamMid = _path[STREAM_N / 2];
            HasStream = true;
        }

        /// <summary>
        /// Assigns a liquid kind to each pool and channel from the layout, sets the keywords, and
        /// creates the lava resources the first time lava appears. Without layout ground, every
        /// kind stays 0 (water). Kinds outside 1 to 4 read as water.
        /// </summary>
        private void GroundLiquids(ValeShared v)
        {
            _anyLava = _anyTint = false;
            for (int i = 0; i < G_POOLS; i++)
            {
                _gLiq[i] = 0;
            }
            for (int i = 0; i < G_CHANS; i++)
            {
                _gCLiq[i] = 0;
                _gCDepth[i] = 1.0;
            }
            var G = _L != null ? _L.Ground : null;
            // Each pool takes the liquid of the layout basin at its position; the channels take theirs
            // when the layout lists the same number of channels.
            if (G != null)
            {
                double span = _W.Span;
                // Each pool takes the kind of the layout basin at its position.
                for (int i = Math.Min(Ground.PoolCount(v), G_POOLS), k = 0; k < i; k++)
                    if (Ground.PoolAt(v, k, out PoolRead q))
                    {
                        int b = BasinNear(G, k, (q.X - 0.5) * span, _W.Cz + (q.Y - 0.5) * span);
                        int w = b >= 0 ? ValeGround.BasinLiq(G.Basins[b]) : 0;
                        _gLiq[k] = w > 0 && w < 5 ? w : 0;
                    }
                int nchan = Ground.ChannelCount(v);
                // Channels are matched by index, and only when the layout and the simulation count
                // the same number of channels. Depth falls back to 1.0.
                if (G.Channels.Count == nchan)
                    for (int i = 0; i < nchan && i < G_CHANS; i++)
                    {
                        var ch = G.Channels[i];
                        if (ch != null)
                        {
                            _gCLiq[i] = ch.Liq > 0 && ch.Liq < 5 ? ch.Liq : 0;
                            _gCDepth[i] = ch.Depth > 0 ? ch.Depth : 1.0;
                        }
                    }
            }
            // The flags are taken from all G_POOLS slots, not only the live pools; slots past the
            // pool count were reset to 0 above.
            for (int i = 0; i < G_POOLS; i++)
                if (_gLiq[i] == 1)
                    _anyLava = true;
                else if (_gLiq[i] != 0)
                    _anyTint = true;
            for (int i = 0; i < G_CHANS; i++)
                if (_gCLiq[i] == 1)
                    _anyLava = true;
            Kw(_mBed, _anyTint);
            Kw(_mSurf, _anyTint);
            if (_anyLava && _mLava == null)
            {
                _mLava = ValeMats.Make("ValeWildsWater", "wilds-lava",
                                       2000, ValeBlend.Opaque, true, true, CullMode.Back, _owned);
                _mLava.SetFloat(WildsLook.IdLayer, 3f);
                _mLava.EnableKeyword(LIQ_KW);
                _lava = Keep(new Mesh { name = "wilds-lava" });
                _rLava = WildsLook.Renderer(_root, "wilds-lava", _lava, _mLava);
                _gLavaB = new WildsBuf(8192, 8192, true, 2);
            }
            // Kept hidden until GroundRebake enables it according to what the lava buffer holds.
            if (_rLava != null)
                _rLava.enabled = false;
            // Logs the kinds only when some liquid is not plain water.
            if (_anyLava || _anyTint)
                Debug.Log("[VALE] the liquids: "
                          + (_anyLava ? "lava " : "") + (_anyTint ? "tinted water" : "")
                          + " (pools " + string.Join(",", Array.ConvertAll(_gLiq,
                              delegate (int x) { return x.ToString(); })) + ")");
        }

        /// <summary>
        /// Sets or clears the liquid keyword; a null material is skipped.
        /// </summary>
        private static void Kw(Material m, bool on)
        {
            if (m == null)
                return;
            if (on)
                m.EnableKeyword(LIQ_KW);
            else
                m.DisableKeyword(LIQ_KW);
        }

        /// <summary>The layout basin at a pool's position, trying the same ordinal first; -1 for none.</summary>
        private static int BasinNear(ValeGround G, int i, double x, double z)
        {
            // Tries the basin with the pool's own index first, then scans them all. A basin counts
            // when it lies within a distance of 1: a pool at (3.2, 5.0) and a basin at (3.6, 5.5)
            // are 0.41 apart squared, so they match.
            var bs = G.Basins;
            if (i < bs.Count && NearBasin(bs[i], x, z))
                return i;
            for (int k = 0; k < bs.Count; k++)
                if (NearBasin(bs[k], x, z))
                    return k;
            return -1;
        }

        /// <summary>
        /// A basin entry needs at least seven values; the first two are its position.
        /// </summary>
        private static bool NearBasin(double[] b, double x, double z)
        {
            if (b == null || b.Length < 7)
                return false;
            double dx = b[0] - x, dz = b[1] - z;
            return dx * dx + dz * dz < 1.0;
        }

        /// <summary>A liquid's colour for a band: under water the deep-to-shore ramp, above it the rim
        /// colour fading out up to the dry ground. Kinds without a palette stay white.</summary>
        private static Color32 LiqTint(int liq, float band)
        {
            // Each tinted kind has three palette entries: deep, shore and rim. Kind 2 uses entries
            // 0 to 2, kind 3 entries 3 to 5, and kind 4 entries 6 to 8; other kinds get white.
            if (_liqCol == null)
            {
                string[] hex = { "0a3a5a", "4ad8c8", "e8f0f0", "1a8aa8", "8af0f0",
                                 "e8dcc0", "c09a20", "f0e070", "f0e070" };
                var cols = new Vector4[hex.Length];
                for (int i = 0; i < hex.Length; i++)
                    cols[i] = ThreeCol.Hex("#" + hex[i]);
                _liqCol = cols;
            }
            int o = liq == 4 ? 6 : liq == 3 ? 3 : liq == 2 ? 0 : -1;
            if (o < 0)
                return new Color32(255, 255, 255, 255);
            Vector4 col;
            float alpha;
            // Under the waterline, the colour ramps from deep to shore by band/G_WL at alpha 0.75.
            // Above it, the rim colour fades from 0.6 at the waterline to 0 at band 1.
            if (band < G_WL)
            {
                col = Vector4.Lerp(_liqCol[o], _liqCol[o + 1], band / G_WL);
                alpha = 0.75f;
            }
            else
            {
                col = _liqCol[o + 2];
                alpha = 0.6f * Mathf.Clamp01((1f - band) / (1f - G_WL));
            }
            // The alpha byte stores 1 minus the alpha: band 0.4 gives 63, and band 0.9 gives an
            // alpha of 0.3, stored as 178.
            return new Color32((byte)Mathf.Clamp(col.x * 255f, 0, 255), (byte)Mathf.Clamp(col.y * 255f, 0, 255),
                               (byte)Mathf.Clamp(col.z * 255f, 0, 255), (byte)Mathf.Clamp((1f - alpha) * 255f, 0, 255));
        }

        /// <summary>A lava pool's surface level: its usual level where that stands above the bottom,
        /// otherwise its current level.</summary>
        private static float LavaLevel(PoolRead q)
            => (float)(q.Usual > q.Lmin + 0.02 ? q.Usual : q.Level);

        /// <summary>A lava pool by rings and segments, banded against its level: a lava sheet at the level
        /// and a wall skin on the ground around it.</summary>
        private void GroundLava(PoolRead q)
        {
            // Lava pools stand at LavaLevel: their usual level when that is more than 0.02 above
            // the bottom, else the current one. A pool whose level is within 0.02 of its bottom
            // draws nothing. Otherwise the grid matches GroundPool's, banded without puddle
            // scaling and shaded with its own salts.
            float L0 = LavaLevel(q);
            if (!(L0 > q.Lmin + 0.02))
                return;
            double span = _W.Span;
            double x0 = (q.X - 0.5) * span, z0 = _W.Cz + (q.Y - 0.5) * span;
            bool small = q.Puddle || Math.Max(q.Rx, q.Ry) < 4.5;
            float[] rings = small ? G_RINGS_SMALL : G_RINGS;
            int seg = small ? G_SEG_SMALL : G_SEG, nr = rings.Length;
            float lift = Mathf.Max(G_LIFT_BED, L0 - (float)q.Lmin);
            _gP.Clear();
            _gR.Clear();
            for (int r = 0; r < nr; r++)
                for (int k = 0; k < seg; k++)
                {
                    double th = k * 2 * Math.PI / seg;
                    double a = x0 + Math.Cos(th) * q.Rx * rings[r], b = z0 + Math.Sin(th) * q.Ry * rings[r];
                    float y = GroundY(a, b);
                    _gP.Add(new Vector3((float)a, y, (float)-b));
                    _gR.Add(Band(y, L0, lift, false));
                }
            uint ih = (uint)(q.X * 4096.0) * 7u + (uint)(q.Y * 4096.0) * 13u;
            for (int r = 0; r + 1 < nr; r++)
                for (int k = 0; k < seg; k++)
                {
                    int a = r * seg + k, b = r * seg + (k + 1) % seg;
                    int c = (r + 1) * seg + (k + 1) % seg, d = (r + 1) * seg + k;
                    int h = (int)ih + (r * 64 + k);
                    float sh = WildsLook.H01((uint)h, 6778u), sh2 = WildsLook.H01((uint)h, 6779u);
                    if (r == 0)
                        LavaTri(a, d, c, sh, L0);
                    else
                    {
                        LavaTri(a, b, c, sh, L0);
                        LavaTri(a, c, d, sh2, L0);
                    }
                }
        }

        /// <summary>
        /// A triangle with any corner under the waterline adds a lava sheet at L, each corner
        /// carrying its depth below L. A triangle with a corner at or above the waterline and a
        /// corner that is not dry adds a wall skin on the lifted ground, with depth 0. A triangle
        /// on the shore gets both.
        /// </summary>
        private void LavaTri(int i0, int i1, int i2, float shade, float L)
        {
            float b0 = _gR[i0], b1 = _gR[i1], b2 = _gR[i2];
            var p0 = _gP[i0];
            var p1 = _gP[i1];
            var p2 = _gP[i2];
            if (b0 < G_WL || b1 < G_WL || b2 < G_WL)
            {
                Vector3 p0d = new Vector3(p0.x, L, p0.z), p1d = new Vector3(p1.x, L, p1.z), p2d = new Vector3(p2.x, L, p2.z);
                TriUp(_gLavaB, LavaV(p0d, b0, 0, L - p0.y, shade), LavaV(p1d, b1, 0, L - p1.y, shade),
                      LavaV(p2d, b2, 0, L - p2.y, shade));
            }
            // The wall skin on the shore: any corner at or above the waterline, none all dry.
            if (b0 >= G_WL || b1 >= G_WL || b2 >= G_WL)
            {
                if (b0 <= 1 || b1 <= 1 || b2 <= 1)
                {
                    Vector3 lift = Vector3.up * G_LIFT_BED;
                    TriUp(_gLavaB, LavaV(p0 + lift, b0, 1, 0, shade), LavaV(p1 + lift, b1, 1, 0, shade),
                          LavaV(p2 + lift, b2, 1, 0, shade));
                }
            }
        }

        /// <summary>
        /// Lava vertices pack band, kind (0 for sheet, 1 for wall), depth and shade into UV0.
        /// </summary>
        private int LavaV(Vector3 p, float band, float kind, float depth, float shade)
            => _gLavaB.V(p, Vector3.up, new Color32(255, 255, 255, 255), new Vector4(band, kind, depth, shade),
                         Vector4.zero, Vector4.zero);

        /// <summary>One segment of a lava channel: two quads from each bank to the centre line, every
        /// vertex carrying its depth under the channel's surface.</summary>
        private void LavaRibbon(Vector3 p0, Vector3 p1, Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1,
                                float sA, float sB, float shade)
        {
            // The centre line runs from a2 at P0 to b2 at P1. One quad joins the a bank to it and
            // the other joins it to the b bank, with TriUp fixing each triangle's winding.
            Vector3 a2 = W3(p0.x, p0.z, sA), b2 = W3(p1.x, p1.z, sB);
            int ia0 = LavaFlow(a0, sA, shade), ia2 = LavaFlow(a2, sA, shade), ib0 = LavaFlow(b0, sA, shade);
            int ia1 = LavaFlow(a1, sB, shade), ib2 = LavaFlow(b2, sB, shade), ib1 = LavaFlow(b1, sB, shade);
            TriUp(_gLavaB, ia0, ia2, ib2);
            TriUp(_gLavaB, ia0, ib2, ia1);
            TriUp(_gLavaB, ia2, ib0, ib1);
            TriUp(_gLavaB, ia2, ib1, ib2);
        }

        /// <summary>
        /// Channel lava uses a fixed band of 0.4 and its depth over the ground at the vertex, never
        /// negative.
        /// </summary>
        private int LavaFlow(Vector3 p, float level, float shade)
            => LavaV(p, 0.4f, 0f, Mathf.Max(0f, level - GroundY(p.x, -p.z)), shade);

        // ------------------------------------------------------------ data & state

        public bool Has { get; private set; }
        /// <summary>
        /// Pond centre in Unity space. y is the level on the ground path and the ground height on
        /// the parametric path.
        /// </summary>
        public Vector3 Centre { get; private set; }
        /// <summary>
        /// The furthest shoreline distance on the ground path, the larger semi-axis on the
        /// parametric path, and 0 without a pond.
        /// </summary>
        public float RadiusU { get; private set; }
        public bool HasStream { get; private set; }
        /// <summary>The middle of the stream's path.</summary>
        public Vector3 StreamMid { get; private set; }
        /// <summary>The start of the stream's path.</summary>
        public Vector3 Spring { get; private set; }
        /// <summary>
        /// 3 to 5 pads depending on RadiusU; the pad arrays hold 6.
        /// </summary>
        public int PadCount { get; private set; }
        /// <summary>
        /// An integer summary of the pond's layout; on the parametric path with no pond it is 1
        /// plus the theme.
        /// </summary>
        public int Signature { get; private set; }
        /// <summary>
        /// Ripple slots whose end time is still ahead, counted on each Ripples call.
        /// </summary>
        public int RipplesLive { get; private set; }
        /// <summary>
        /// Enabled renderers, counted only while shown with a pond.
        /// </summary>
        public int Draws => !_shown || !Has ? 0 : (_rBed.enabled ? 1 : 0) + (_rUnder.enabled ? 1 : 0)
                                                  + (_rSurf.enabled ? 1 : 0) + (_rOver.enabled ? 1 : 0)
                                                  + (_rLava != null && _rLava.enabled ? 1 : 0);
        public int Tris { get; private set; }

        /// <summary>
        /// Angular segments for the rim, the shoreline samples and the water-line quads.
        /// </summary>
        private const int SEG = 28;
        /// <summary>
        /// Puddle slots in the shader's puddle array.
        /// </summary>
        private const int PUD = 8;
        private const int PUD_SEG = 10;
        /// <summary>
        /// Samples along the stream path.
        /// </summary>
        private const int STREAM_N = 20;
        /// <summary>
        /// Overlay quad counts for each group.
        /// </summary>
        public const int N_RIPPLE = 24;
        public const int N_FRAG = 70;
        public const int N_GLINT = 16;
        public const int N_GLYPH = 300;

        private readonly Transform _root;
        private readonly Material _mBed, _mSurf, _mUnder, _mOver;
        private readonly Mesh _bed, _surf, _under, _over;
        private readonly MeshRenderer _rBed, _rSurf, _rUnder, _rOver;
        /// <summary>
        /// _W gives span and Cz. _T may be null, in which case ground heights read 0.
        /// </summary>
        private readonly ValeWorld _W;
        private readonly ValeMath.Terrain _T;
        private readonly ValeLayout _L;
        /// <summary>
        /// Fixed at construction and passed to every Into.
        /// </summary>
        private readonly Bounds _bounds;
        /// <summary>
        /// Pond centre and semi-axes in simulation space, with z not negated.
        /// </summary>
        private double _cx3, _cz3, _rx3, _rz3;
        /// <summary>
        /// _shore is the eased shore share and _deep is the deep share; both belong to the
        /// parametric path.
        /// </summary>
        private float _shore;
        private float _deep;
        /// <summary>
        /// Horizontal length of the stream path; glyph speeds are divided by it.
        /// </summary>
        private float _pathLen;
        /// <summary>
        /// The direction glyphs travel past the path's end.
        /// </summary>
        private Vector3 _inward;
        /// <summary>
        /// CPU copies of the overlay's vertex positions and UV1. The overlay passes rewrite them
        /// and Update uploads them.
        /// </summary>
        private Vector3[] _ov;
        private Vector4[] _ou1;
        private int _ovN;
        /// <summary>
        /// Offsets of each overlay group in the vertex arrays, at four vertices per quad.
        /// </summary>
        private int _oLine, _oRip, _oFrag, _oGlint, _oGlyph;
        /// <summary>
        /// Next ripple slot. Ripples reuse slots in a ring, overwriting the oldest.
        /// </summary>
        private int _ripNext;
        /// <summary>
        /// Fractional rain ripples carried over between frames.
        /// </summary>
        private float _ripAcc;
        /// <summary>
        /// Time since the last critter sample, used when no Strokes source is set.
        /// </summary>
        private float _skimT;
        /// <summary>
        /// When set, ripples come from its strokes instead of from sampled critters.
        /// </summary>
        public CritterView Strokes;
        /// <summary>
        /// Counts rain ripples; it is hashed to place each one.
        /// </summary>
        private uint _ripSeq;

        private bool _shown = true;
        // -- the rim jitter of the parametric path (the ground-riding path keeps it at 1)
        private readonly float[] _jit = new float[SEG];
        /// <summary>
        /// Largest smoothed jitter, used to size the lattice, the stream rim and the extent.
        /// </summary>
        private float _jitMax = 1f;
        private int _theme = -1;
        // -- the water's level, eased
        private float _wl = -1f;
        private readonly Vector3[] _path = new Vector3[STREAM_N];
        private readonly Vector3[] _side = new Vector3[STREAM_N];
        /// <summary>
        /// Pad positions, yaws and scales: 6 slots for at most 5 pads.
        /// </summary>
        private readonly Vector3[] _padAt = new Vector3[6];
        private readonly float[] _padYaw = new float[6], _padSc = new float[6];
        /// <summary>
        /// Parametric puddle slots. The puddle's exact position is its key, alongside its current
        /// and target radius and an in-use flag.
        /// </summary>
        private readonly double[] _pux = new double[PUD], _puy = new double[PUD];
        private readonly float[] _pr = new float[PUD], _prWant = new float[PUD];
        private readonly bool[] _puse = new bool[PUD];
        /// <summary>
        /// Puddle globals holding Unity x, y, z and radius; an empty slot is a zero vector.
        /// </summary>
        private readonly Vector4[] _pud = new Vector4[PUD];
        /// <summary>
        /// Per fragment: starting angle, radius share and angular speed.
        /// </summary>
        private readonly float[] _fTh = new float[N_FRAG], _fRn = new float[N_FRAG], _fW = new float[N_FRAG];
        /// <summary>
        /// Per glyph: starting phase, speed and lateral offset.
        /// </summary>
        private readonly float[] _gS = new float[N_GLYPH], _gSp = new float[N_GLYPH], _gLat = new float[N_GLYPH];
        /// <summary>
        /// End time of each ripple slot.
        /// </summary>
        private readonly float[] _ripR = new float[N_RIPPLE];
        private float _lineWl = -9f;              // what the current water line was geometrised for
        private float _lineShore = -9f;
        private int _strokeSeen = -1;             // Strokes.StrokeCount last seen, -1 before the first read
        private float[] _wadeT = new float[64];   // when each view last stirred the water
        // The act round of each view's last splash, so a splash fires once per round.
        private long[] _splashRound = new long[64];
        // -- geometry for the parametric path and the overlay
        private const int SURF_RINGS = 11;
        /// <summary>
        /// Heights above the ground on the parametric path for bed, lattice, surface and overlay.
        /// GroundPolar subtracts LIFT_SURF from whatever lift it is given.
        /// </summary>
        private const float LIFT_BED = 0.04f;
        private const float LIFT_LAT = 0.06f;
        private const float LIFT_SURF = 0.085f, LIFT_OVER = 0.11f;
        private const float LINE_W = 0.075f, RIM = 0.07f;            // the water line's half thickness; the rim's step
        /// <summary>
        /// Parametric ring radii. The bed uses all of them, out to 1.1 past the rim; the surface
        /// uses the first SURF_RINGS, out to 1.
        /// </summary>
        private static readonly float[] RINGS = { 0, .2f, .36f, .5f, .62f, .72f, .8f, .87f, .93f, .975f, 1, 1.035f, 1.07f, 1.1f };
        /// <summary>
        /// Ring radii for ground pools, large and small.
        /// </summary>
        private static readonly float[] G_RINGS = { 0, .12f, .24f, .36f, .48f, .58f, .67f, .75f, .82f, .88f, .93f, .97f, 1 };
        private static readonly float[] G_RINGS_SMALL = { 0, .3f, .55f, .75f, .9f, 1 };
        /// <summary>
        /// Flags for the per-frame overlay upload. They skip user notification, bounds
        /// recalculation, index validation and the bone bounds reset.
        /// </summary>
        private const MeshUpdateFlags FAST = MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontRecalculateBounds
                | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds;

        /// <summary>
        /// Creates the root object, four materials, four meshes and their renderers, then builds.
        /// The bed is opaque with back faces culled, and the surface blends normally. The lattice
        /// and overlay glow additively with culling off, told apart by Mode 0 and 1. Layer floats
        /// mark the bed as 0 and the surface as 1; lava takes 3.
        /// </summary>
        public PondScene(Transform parent, ValeShared v, ValeLayout L, ValeWorld W, ValeMath.Terrain T)
        {
            _root = new GameObject("vale-wilds-pond").transform;
            _root.SetParent(parent, false);
            _W = W;
            _T = T;
            _L = L;
            _bounds = PondBounds(W, L, T);
            _mBed = ValeMats.Make("ValeWildsWater", "wilds-pond-bed", 2000, ValeBlend.Opaque, true, true, CullMode.Back, _owned);
            _mBed.SetFloat(WildsLook.IdLayer, 0f);
            _mSurf = ValeMats.Make("ValeWildsWater", "wilds-pond-surface", 2650, ValeBlend.Normal, true, false, CullMode.Back, _owned);
            _mSurf.SetFloat(WildsLook.IdLayer, 1f);
            _mSurf.SetFloat(ValeIds.Opacity, 1f);
            _mUnder = ValeMats.Make("ValeWildsFx", "wilds-pond-lattice", 2645, ValeBlend.AddGlow, true, false, CullMode.Off, _owned);
            _mUnder.SetFloat(ValeIds.Mode, 0f);
            _mOver = ValeMats.Make("ValeWildsFx", "wilds-pond-over", 2655, ValeBlend.AddGlow, true, false, CullMode.Off, _owned);
            _mOver.SetFloat(ValeIds.Mode, 1f);
            _mOver.SetTexture(ValeIds.MainTex, WildsLook.GlyphAtlas(_owned));
            _mOver.SetFloat(ValeIds.Opacity, 1f);
            _bed = Keep(new Mesh { name = "wilds-pond-bed" });
            _surf = Keep(new Mesh { name = "wilds-pond-surface" });
            _under = Keep(new Mesh { name = "wilds-pond-lattice" });
            _over = Keep(new Mesh { name = "wilds-pond-over" });
            // The overlay mesh is rewritten every frame.
            _over.MarkDynamic();
            _rBed = WildsLook.Renderer(_root, "wilds-pond-bed", _bed, _mBed);
            _rUnder = WildsLook.Renderer(_root, "wilds-pond-lattice", _under, _mUnder);
            _rSurf = WildsLook.Renderer(_root, "wilds-pond-surface", _surf, _mSurf);
            _rOver = WildsLook.Renderer(_root, "wilds-pond-over", _over, _mOver);
            Build(v);
        }

        /// <summary>
        /// Registers a mesh for Dispose and returns it.
        /// </summary>
        private Mesh Keep(Mesh m)
        {
            _owned.Add(m);
            return m;
        }

        /// <summary>Terrain-aware bounds when the layout carries a full 65x65 relief, the vale's plain
        /// bounds otherwise.</summary>
        private static Bounds PondBounds(ValeWorld W, ValeLayout L, ValeMath.Terrain T)
        {
            ValeGround g = L != null ? L.Ground : null;
            if (g == null || g.Relief == null || g.Relief.Length != 65 * 65)
                return WildsLook.ValeBounds(W);
            return WildsLook.ValeBounds(W, T);
        }

        /// <summary>
        /// Hiding also zeroes the pond extent global. Puddle radii go to 0 on the next update,
        /// since they read _shown.
        /// </summary>
        public void Show(bool on)
        {
            if (on == _shown)
                return;
            _shown = on;
            _root.gameObject.SetActive(on);
            if (!on)
                Shader.SetGlobalVector(WildsLook.IdPondE, Vector4.zero);
        }

        /// <summary>
        /// Picks the path: the ground path when the simulation has ground, else the parametric one.
        /// Each path first resets renderers, pads, stream and counts.
        /// </summary>
        private void Build(ValeShared v)
        {
            _theme = WildsLook.Theme;
            if (Ground.Has(v))
            {
                GroundBuild(v);
                return;
            }
            _gm = false;
            Has = Wilds.PondOf(v, out PondView p);
            _rUnder.enabled = _rOver.enabled = _rSurf.enabled = _rBed.enabled = false;
            PadCount = 0;
            HasStream = false;
            Signature = 0;
            Tris = 0;
            // With no pond, the bed and surface still carry the puddle discs, the overlay still
            // exists, and the pond globals are zeroed.
            if (!Has)
            {
                // Centre falls back to the vale middle so overlay quads and puddle discs have a
                // point to sit on.
                Centre = WildsLook.Ground(_W, _T, 0.5, 0.5);
                RadiusU = 0f;
                Shader.SetGlobalVector(WildsLook.IdPondE, Vector4.zero);
                Shader.SetGlobalVector(WildsLook.IdPondLv, Vector4.zero);
                Palette();
                BuildBed(v);
                BuildSurface();
                _under.Clear();
                BuildOver(v);
                Signature = 1 + _theme;
                _wl = -1f;
                _lineWl = -9f;
                return;
            }
            double span = _W.Span;
            _cx3 = (p.X - 0.5) * span;
            _cz3 = _W.Cz + (p.Y - 0.5) * span;
            _rx3 = p.Rx * span;
            _rz3 = p.Ry * span;
            Centre = new Vector3((float)_cx3, GroundY(_cx3, _cz3), (float)-_cz3);
            RadiusU = (float)Math.Max(_rx3, _rz3);
            // Rim jitter: a random radius per segment, smoothed with its two neighbours.
            var raw = new float[SEG];
            // Rim jitter per segment is 1 ± 0.06 from a hash, then smoothed with weights 0.25, 0.5
            // and 0.25. A raw 1.06 between 0.94 and 1.00 gives 1.015.
            for (int k = 0; k < SEG; k++)
                raw[k] = 1f + (U01(Wilds.H(v, 1953u, (uint)k)) - 0.5f) * 0.12f;
            // _jitMax tracks the largest smoothed value.
            _jitMax = 0f;
            for (int k = 0; k < SEG; k++)
            {
                _jit[k] = 0.5f * raw[k] + 0.25f * (raw[(k + SEG - 1) % SEG] + raw[(k + 1) % SEG]);
                _jitMax = Mathf.Max(_jitMax, _jit[k]);
            }
            // BuildBed also lays the stream path through StreamPath, and the glyphs follow that
            // path.
            Palette();
            BuildBed(v);
            BuildSurface();
            BuildLattice();
            BuildPads(v);
            BuildOver(v);
            // The signature folds in the position at 1/65536 resolution, the pad count and the
            // theme.
            Signature = 17 + (int)(p.X * 65536.0) * 31 + (int)(p.Y * 65536.0) * 961 + PadCount * 7 + _theme;
            _wl = -1f;
            _lineWl = -9f;
        }

        /// <summary>
        /// Pushes the theme's pond palette into shader globals and the lattice colour into its
        /// material.
        /// </summary>
        private void Palette()
        {
            WildsLook.PondPal pal = WildsLook.Pond(_theme);
            Shader.SetGlobalVector(WildsLook.IdBedA, pal.BedA);
            Shader.SetGlobalVector(WildsLook.IdBedB, pal.BedB);
            Shader.SetGlobalVector(WildsLook.IdBedC, pal.BedC);
            Shader.SetGlobalVector(WildsLook.IdBedD, pal.BedD);
            Shader.SetGlobalVector(WildsLook.IdBedE, pal.BedE);
            Shader.SetGlobalVector(WildsLook.IdBedF, pal.BedF);
            Shader.SetGlobalVector(WildsLook.IdSurfA, pal.SurfA);
            Shader.SetGlobalVector(WildsLook.IdSurfB, pal.SurfB);
            _mUnder.SetVector(ValeIds.Color, pal.Lattice);
            _mOver.SetVector(ValeIds.Color, Vector4.one);
        }

        /// <summary>
        /// Terrain height at simulation x and z, or 0 without terrain.
        /// </summary>
        private float GroundY(double x3, double z3)
        {
            if (_T == null)
                return 0f;
            return (float)_T.Y(x3, z3);
        }

        /// <summary>
        /// The top 24 bits of a hash, scaled to [0, 1).
        /// </summary>
        private static float U01(uint h)
            => (h >> 8) * (1f / 16777216f);

        /// <summary>
        /// Jitter interpolated by angle, wrapped the same way as in ShoreAt.
        /// </summary>
        private float JitAt(float th)
        {
            float p = th / (2 * Mathf.PI) * SEG;
            float t = p - Mathf.Floor(p / SEG) * SEG;
            int k = (int)t;
            float f = t - k;
            if (k >= SEG) k = SEG - 1;
            return _jit[k] + (_jit[(k + 1) % SEG] - _jit[k]) * f;
        }

        /// <summary>
        /// A point at share rn of the rim at angle th, lifted above the ground. The ground path
        /// hands this to GroundPolar.
        /// </summary>
        private Vector3 Polar(float th, float rn, float lift)
        {
            if (_gm)
                return GroundPolar(th, rn, lift);
            float rho = JitAt(th) * rn;
            double x = _cx3 + Math.Cos(th) * _rx3 * rho, z = _cz3 + Math.Sin(th) * _rz3 * rho;
            return new Vector3((float)x, GroundY(x, z) + lift, (float)-z);
        }

        /// <summary>
        /// The share of the rim at which a Unity point sits, or 99 without a pond so every in-pond
        /// test fails. Parametric example: with semi-axes 4 and 2, a point 2 out along x gives 0.5
        /// divided by the jitter there.
        /// </summary>
        public float RnOf(Vector3 p)
        {
            if (!Has)
                return 99f;
            if (_gm)
                return GroundRn(p);
            double dx = (p.x - _cx3) / _rx3, dz = (-p.z - _cz3) / _rz3;
            float th = Mathf.Atan2((float)dz, (float)dx);
            return (float)Math.Sqrt(dx * dx + dz * dz) / JitAt(th);
        }

        /// <summary>Adds a triangle wound to face up.</summary>
        private static void TriUp(WildsBuf b, int i0, int i1, int i2)
        {
            // The sign of the cross product's y component picks one of the two windings, so every
            // triangle ends up turned the same way when seen from above.
            Vector3 p0 = b.P[i0];
            Vector3 e1 = b.P[i1] - p0, e2 = b.P[i2] - p0;
            if (e1.z * e2.x - e1.x * e2.z >= 0f)
                b.Tri(i0, i1, i2);
            else
                b.Tri(i0, i2, i1);
        }

        /// <summary>
        /// Converts a colour to bytes with a given alpha, clamped.
        /// </summary>
        private static Color32 C(Vector4 c, float a)
        {
            return new Color32((byte)Mathf.Clamp(c.x * 255f, 0, 255), (byte)Mathf.Clamp(c.y * 255f, 0, 255),
                               (byte)Mathf.Clamp(c.z * 255f, 0, 255), (byte)Mathf.Clamp(a * 255f, 0, 255));
        }

        /// <summary>
        /// Parametric bed: 13 ring bands over 28 segments, out to 1.1 of the jittered rim, each
        /// vertex storing its ring radius as its band. Then come the stream channel, when a path is
        /// found, and the puddle discs. Tris accumulates from the reset in Build.
        /// </summary>
        private void BuildBed(ValeShared v)
        {
            var buf = new WildsBuf(4096, 4096, true, 2);
            Color32 cw = new Color32(255, 255, 255, 255);
            for (int r = 0; Has && r + 1 < RINGS.Length; r++)
                for (int k = 0; k < SEG; k++)
                {
                    float t0 = k * Mathf.PI * 2f / SEG, t1 = (k + 1) * Mathf.PI * 2f / SEG;
                    float ra = RINGS[r], rb = RINGS[r + 1];
                    float sh = WildsLook.H01((uint)(r * 64 + k), 3053u), sh2 = WildsLook.H01((uint)(r * 64 + k), 3054u);
                    if (r == 0)
                        Tri3(buf, Polar(0f, 0f, LIFT_BED), 0f, Polar(t0, rb, LIFT_BED), rb, Polar(t1, rb, LIFT_BED), rb, sh, 0f, cw);
                    else
                    {
                        Tri3(buf, Polar(t0, ra, LIFT_BED), ra, Polar(t1, ra, LIFT_BED), ra, Polar(t1, rb, LIFT_BED), rb, sh, 0f, cw);
                        Tri3(buf, Polar(t0, ra, LIFT_BED), ra, Polar(t1, rb, LIFT_BED), rb, Polar(t0, rb, LIFT_BED), rb, sh2, 0f, cw);
                    }
                }
            if (Has && StreamPath(v))
                BuildChannel(buf);
            PuddleDiscs(buf, 0.035f);
            buf.Into(_bed, MeshTopology.Triangles, _bounds);
            _rBed.enabled = buf.Count > 0;
            Tris += buf.I.Count / 3;
        }

        /// <summary>
        /// Bed vertices store band, layer and shade in UV0 and face up.
        /// </summary>
        private void Tri3(WildsBuf b, Vector3 p0, float rn0, Vector3 p1, float rn1, Vector3 p2, float rn2,
                          float shade, float layer, Color32 c)
        {
            int i0 = b.V(p0, Vector3.up, c, new Vector4(rn0, layer, 0f, shade), Vector4.zero, Vector4.zero);
            int i1 = b.V(p1, Vector3.up, c, new Vector4(rn1, layer, 0f, shade), Vector4.zero, Vector4.zero);
            int i2 = b.V(p2, Vector3.up, c, new Vector4(rn2, layer, 0f, shade), Vector4.zero, Vector4.zero);
            TriUp(b, i0, i1, i2);
        }

        /// <summary>One disc per puddle slot, placed by the shader from the puddle globals.</summary>
        private void PuddleDiscs(WildsBuf b, float lift)
        {
            // Each disc's vertices all sit at Centre. UV0 holds 0 at the centre and 1 on the rim,
            // layer 2, the puddle slot and a shade. UV1 holds a rim offset of radius 0.88 to 1.12
            // and the lift.
            Color32 cw = new Color32(255, 255, 255, 255);
            for (int p = 0; p < PUD; p++)
                for (int k = 0; k < PUD_SEG; k++)
                {
                    float t0 = k * Mathf.PI * 2f / PUD_SEG, t1 = (k + 1) * Mathf.PI * 2f / PUD_SEG;
                    float r0 = 0.88f + 0.24f * WildsLook.H01((uint)(p * 16 + k), 2829u);
                    float r1 = 0.88f + 0.24f * WildsLook.H01((uint)(p * 16 + (k + 1) % PUD_SEG), 2829u);
                    float sh = WildsLook.H01((uint)(p * 16 + k), 2830u);
                    Vector3 up = Vector3.up;
                    int i0 = b.V(Centre, up, cw, new Vector4(0f, 2f, p, sh), new Vector4(0f, 0f, lift, 0f), Vector4.zero);
                    int i1 = b.V(Centre, up, cw, new Vector4(1f, 2f, p, sh),
                                 new Vector4(Mathf.Cos(t1) * r1, Mathf.Sin(t1) * r1, lift, 0f), Vector4.zero);
                    int i2 = b.V(Centre, up, cw, new Vector4(1f, 2f, p, sh),
                                 new Vector4(Mathf.Cos(t0) * r0, Mathf.Sin(t0) * r0, lift, 0f), Vector4.zero);
                    b.Tri(i0, i1, i2);
                }
        }

        /// <summary>
        /// Parametric surface: the inner 10 ring bands out to the jittered rim at LIFT_SURF, then
        /// the puddle discs at 0.075.
        /// </summary>
        private void BuildSurface()
        {
            var buf = new WildsBuf(3072, 3072, true, 2);
            Color32 cw = new Color32(255, 255, 255, 255);
            for (int r = 0; Has && r + 1 < SURF_RINGS; r++)
                for (int k = 0; k < SEG; k++)
                {
                    float t0 = k * Mathf.PI * 2f / SEG, t1 = (k + 1) * Mathf.PI * 2f / SEG;
                    float ra = RINGS[r], rb = RINGS[r + 1];
                    if (r == 0)
                        Facet(buf, Polar(0f, 0f, LIFT_SURF), 0f, Polar(t0, rb, LIFT_SURF), rb, Polar(t1, rb, LIFT_SURF), rb, (uint)k, cw);
                    else
                    {
                        Facet(buf, Polar(t0, ra, LIFT_SURF), ra, Polar(t1, ra, LIFT_SURF), ra, Polar(t1, rb, LIFT_SURF), rb,
                              (uint)(r * 64 + k), cw);
                        Facet(buf, Polar(t0, ra, LIFT_SURF), ra, Polar(t1, rb, LIFT_SURF), rb, Polar(t0, rb, LIFT_SURF), rb,
                              (uint)(r * 64 + k + 4096), cw);
                    }
                }
            PuddleDiscs(buf, 0.075f);
            buf.Into(_surf, MeshTopology.Triangles, _bounds);
            _rSurf.enabled = buf.Count > 0;
            Tris += buf.I.Count / 3;
        }

        /// <summary>A surface triangle with one slightly tilted normal and shade per facet.</summary>
        private void Facet(WildsBuf b, Vector3 p0, float rn0, Vector3 p1, float rn1, Vector3 p2, float rn2, uint h, Color32 c)
        {
            // The normal tilts up to 0.12 in x and z before normalising; facets that share a hash
            // are shaded alike.
            float nx = (WildsLook.H01(h, 64193u) - 0.5f) * 0.24f;
            float nz = (WildsLook.H01(h, 64194u) - 0.5f) * 0.24f;
            float sh = WildsLook.H01(h, 64195u);
            Vector3 n = new Vector3(nx, 1f, nz).normalized;
            int i0 = b.V(p0, n, c, new Vector4(rn0, 0f, 0f, sh), Vector4.zero, Vector4.zero);
            int i1 = b.V(p1, n, c, new Vector4(rn1, 0f, 0f, sh), Vector4.zero, Vector4.zero);
            int i2 = b.V(p2, n, c, new Vector4(rn2, 0f, 0f, sh), Vector4.zero, Vector4.zero);
            TriUp(b, i0, i1, i2);
        }

        /// <summary>
        /// Parametric lattice: the same grid as GroundLattice, but each end follows the ground at
        /// LIFT_LAT. An edge is dropped only when both ends lie beyond 1.03 of the rim.
        /// </summary>
        private void BuildLattice()
        {
            var buf = new WildsBuf(2048, 2048, false, 2);
            float extent = RadiusU * _jitMax * 1.02f;
            int la = (int)(extent / 0.93f) + 2, lb = (int)(extent / 1.0738715f) + 2;
            Color32 cw = new Color32(255, 255, 255, 255);
            int beat = 0;
            for (int a = -la; a <= la; a++)
                for (int b = -lb - la; b <= lb + la; b++)
                {
                    float ax = 0.93f * a;
                    float ay = 1.0738715f * (b + a * 0.5f);
                    if (ax * ax + ay * ay > (extent + 0.62f) * (extent + 0.62f))
                        continue;
                    for (int k = 0; k < 3; k++)
                    {
                        float t0 = k * Mathf.PI / 3f, t1 = (k + 1) * Mathf.PI / 3f;
                        double x0 = _cx3 + ax + 0.62f * Math.Cos(t0), z0 = _cz3 + ay + 0.62f * Math.Sin(t0);
                        double x1 = _cx3 + ax + 0.62f * Math.Cos(t1), z1 = _cz3 + ay + 0.62f * Math.Sin(t1);
                        Vector3 p0 = new Vector3((float)x0, GroundY(x0, z0) + LIFT_LAT, (float)-z0);
                        Vector3 p1 = new Vector3((float)x1, GroundY(x1, z1) + LIFT_LAT, (float)-z1);
                        float rn0 = RnOf(p0), rn1 = RnOf(p1);
                        if (rn0 > 1.03f && rn1 > 1.03f)
                            continue;
                        float ph = (beat++ & 1) == 1 ? 1f : 0f;
                        int i0 = buf.V(p0, Vector3.up, cw, Vector4.zero, new Vector4(rn0, ph, 0f, 0f), Vector4.zero);
                        int i1 = buf.V(p1, Vector3.up, cw, Vector4.zero, new Vector4(rn1, ph, 0f, 0f), Vector4.zero);
                        buf.Line(i0, i1);
                    }
                }
            buf.Into(_under, MeshTopology.Lines, _bounds);
            _rUnder.enabled = buf.Count > 0;
        }

        private void BuildPads(ValeShared v)
        {
            // There are 3 pads, plus one more past RadiusU 4.5 and another past 5.5. Angles are
            // spaced evenly and nudged by up to 0.6 of a spacing, with radii from 0.18 to 0.46 of
            // the rim. With 4 pads and a hash of 0.5, pad 1 sits at 0.325 of a turn.
            int n = 3 + (RadiusU > 4.5f ? 1 : 0) + (RadiusU > 5.5f ? 1 : 0);
            for (int i = 0; i < n; i++)
            {
                float th = ((float)i / n + U01(Wilds.H(v, 1954u, (uint)i)) * 0.6f / n) * Mathf.PI * 2f;
                float rn = 0.18f + 0.28f * U01(Wilds.H(v, 1955u, (uint)i));
                _padAt[i] = Polar(th, rn, 0.093f);
                _padYaw[i] = U01(Wilds.H(v, 1956u, (uint)i)) * Mathf.PI * 2f;
                _padSc[i] = 1.1f + 0.3f * U01(Wilds.H(v, 1957u, (uint)i));
            }
            PadCount = n;
        }

        /// <summary>
        /// Meaningful only for i below PadCount.
        /// </summary>
        public void PadAt(int i, out Vector3 at, out float yaw, out float scale)
        {
            at = _padAt[i];
            yaw = _padYaw[i];
            scale = _padSc[i];
        }

        /// <summary>The parametric stream: of twelve directions, the one whose open run from the rim
        /// crosses the fewest footprints and structures (the shortest on a tie), bent into a quadratic
        /// curve from its spring to the rim.</summary>
        private bool StreamPath(ValeShared v)
        {
            // Tries 12 direction slots in a hashed order that steps by 5, which visits each slot
            // once: a start of 7 gives 7, 0, 5, 10 and so on. Each run goes out from just past the
            // rim in 0.5 steps while ValeMath.InFoot holds and x stays 3 inside the span's edge.
            // Runs under 6 are dropped, and longer ones are capped at 26.
            HasStream = false;
            TerrainEnv env = _L != null && _L.Env != null ? _L.Env.Terrain : null;
            int best = -1, bestCross = int.MaxValue;
            double bestLen = 1e9, bestPhi = 0;
            for (int i = 0; i < 12; i++)
            {
                int slot = (int)((i * 5 + (long)(Wilds.H(v, 22288u, 0u) % 12u)) % 12L);
                // Within its slot, the angle falls between a quarter and three quarters of the
                // slot's width.
                double phi = (slot + 0.25 + U01(Wilds.H(v, 22289u, (uint)slot)) * 0.5) * Math.PI * 2.0 / 12.0;
                double cs = Math.Cos(phi), sn = Math.Sin(phi);
                double r0 = Math.Max(_rx3, _rz3) * _jitMax * 1.08;
                double run = 0;
                for (double d = r0 + 1.0; d < r0 + 30.0; d += 0.5)
                {
                    double x = _cx3 + cs * d, z = _cz3 + sn * d;
                    if (!ValeMath.InFoot(env, _W, x, z, 3.0) || Math.Abs(x) > _W.Span * 0.5 - 3.0)
                        break;
                    run = d - r0;
                }
                if (run < 6.0)
                    continue;
                if (run > 26.0)
                    run = 26.0;
                // The fewest crossings wins, with the shorter run winning a tie.
                int cross = Crossings(v, phi, r0, run);
                if (cross < bestCross || cross == bestCross && run < bestLen)
                {
                    bestCross = cross;
                    bestLen = run;
                    best = slot;
                    bestPhi = phi;
                }
            }
            if (best < 0)
                return false;
            double c0 = Math.Cos(bestPhi), s0 = Math.Sin(bestPhi);
            double rim = Math.Max(_rx3, _rz3) * _jitMax * 1.08;
            float th = (float)bestPhi;
            // The mouth sits at 0.96 of the rim and the spring at the run's end on the ground. The
            // path is a quadratic curve between them, with its control point pushed sideways by up
            // to 16% of the chord.
            Vector3 mouth = Polar(th, 0.96f, 0f);
            double sx = _cx3 + c0 * (rim + bestLen), sz = _cz3 + s0 * (rim + bestLen);
            Vector3 spring = new Vector3((float)sx, GroundY(sx, sz), (float)-sz);
            Vector3 chord = mouth - spring;
            chord.y = 0f;
            float len = chord.magnitude;
            if (len < 1f)
                return false;
            Vector3 dir = chord / len;
            Vector3 side = new Vector3(-dir.z, 0f, dir.x);
            float bow = (U01(Wilds.H(v, 22290u, (uint)best)) - 0.5f) * 0.32f * len;
            Vector3 ctrl = (spring + mouth) * 0.5f + side * bow;
            for (int i = 0; i < STREAM_N; i++)
            {
                float t = i / (float)(STREAM_N - 1);
                float u = 1f - t;
                // Each sample is then dropped onto the ground.
                Vector3 p = u * u * spring + 2f * u * t * ctrl + t * t * mouth;
                p.y = GroundY(p.x, -p.z);
                _path[i] = p;
            }
            _pathLen = 0f;
            for (int i = 0; i < STREAM_N; i++)
            {
                var d = _path[Math.Min(STREAM_N - 1, i + 1)] - _path[Math.Max(0, i - 1)];
                d.y = 0f;
                d.Normalize();
                _side[i] = new Vector3(-d.z, 0f, d.x);
                if (i > 0)
                {
                    var de = _path[i] - _path[i - 1];
                    de.y = 0f;
                    _pathLen += de.magnitude;
                }
            }
            // Glyphs past the mouth head for the centre.
            _inward = Centre - mouth;
            _inward.y = 0f;
            _inward.Normalize();
            Spring = spring;
            StreamMid = _path[STREAM_N / 2];
            HasStream = true;
            return true;
        }

        /// <summary>How many footprint discs and structures a run out from the rim passes near, summed
        /// over every metre of it.</summary>
        private int Crossings(ValeShared v, double phi, double r0, double len)
        {
            // Samples each metre of the run and, at each sample, counts every footprint disc and
            // structure within its radius plus 0.8, so long passes weigh more. Positions are
            // turned back into 0-to-1 coordinates for the lookup, and distances are measured in
            // world units. Discs of kind −1000 are skipped, and structures without a blueprint
            // take radius 2.
            int hits = 0;
            double span = _W.Span;
            double cs = Math.Cos(phi), sn = Math.Sin(phi);
            int nd = World2DFoot.Count(v);
            for (double d = r0; d <= r0 + len; d++)
            {
                double x = _cx3 + cs * d, z = _cz3 + sn * d;
                double u = x / span + 0.5, w = (z - _W.Cz) / span + 0.5;
                for (int j = 0; j < nd; j++)
                {
                    World2DFoot.Disc(v, j, out double fx, out double fy, out double fr, out double fw, out int fk);
                    if (fk == -1000)
                        continue;
                    double ex = (u - fx) * span, ey = (w - fy) * span;
                    if (ex * ex + ey * ey < (fr + 0.8) * (fr + 0.8))
                        hits++;
                }
                if (v.Structures != null)
                    for (int q = 0; q < v.Structures.Count; q++)
                    {
                        Structure st = v.Structures[q];
                        BlueprintSpec bp = World2DBuild.Of(st.Bp);
                        double rr = bp != null ? bp.R : 2.0;
                        double ex = (u - st.X) * span, ey = (w - st.Y) * span;
                        if (ex * ex + ey * ey < (rr + 0.8) * (rr + 0.8))
                            hits++;
                    }
            }
            return hits;
        }

        /// <summary>The parametric stream's bed: a ribbon widening towards the pond.</summary>
        private void BuildChannel(WildsBuf b)
        {
            // A bed ribbon 0.5 to each side at the spring, widening to 0.95 at the mouth. Each
            // corner sits 0.035 above the ground, with band 2 and layer 1.
            Color32 cw = new Color32(255, 255, 255, 255);
            for (int i = 0; i + 1 < STREAM_N; i++)
            {
                float s0 = i / (float)(STREAM_N - 1), s1 = (i + 1) / (float)(STREAM_N - 1);
                float w0 = (1f + 0.9f * s0) * 0.5f, w1 = (1f + 0.9f * s1) * 0.5f;
                Vector3 a0 = _path[i] + _side[i] * w0, b0 = _path[i] - _side[i] * w0;
                Vector3 a1 = _path[i + 1] + _side[i + 1] * w1, b1 = _path[i + 1] - _side[i + 1] * w1;
                a0.y = GroundY(a0.x, -a0.z) + 0.035f;
                b0.y = GroundY(b0.x, -b0.z) + 0.035f;
                a1.y = GroundY(a1.x, -a1.z) + 0.035f;
                b1.y = GroundY(b1.x, -b1.z) + 0.035f;
                float shade = WildsLook.H01((uint)i, 3146u);
                Tri3(b, a0, 2f, b0, 2f, b1, 2f, shade, 1f, cw);
                Tri3(b, a0, 2f, b1, 2f, a1, 2f, shade, 1f, cw);
            }
        }

        /// <summary>The overlay: water line, ripples, fragments, glints and stream glyphs, one quad each,
        /// moved every frame.</summary>
        private void BuildOver(ValeShared v)
        {
            // Lays one quad per water-line segment, ripple, fragment, glint and glyph, in that
            // order, all starting at Centre. UV0 carries a corner sign, a size and a shape code,
            // and UV1 carries per-group data. Line and ripple quads have size 0 because their
            // corners are written directly. Fragment, glint and glyph parameters come from hashes
            // of their index.
            WildsLook.PondPal pal = WildsLook.Pond(_theme);
            int verts = 4 * (SEG + N_RIPPLE + N_FRAG + N_GLINT + N_GLYPH);
            var buf = new WildsBuf(verts, verts * 2, false, 2);
            _oLine = buf.Count;
            Color32 line = C(pal.Line, 0.95f);
            for (int k = 0; k < SEG; k++)
                Quad(buf, Centre, line, 0f, 5f, Vector4.zero);
            _oRip = buf.Count;
            Color32 ring = C(Vector4.Lerp(pal.Line, Vector4.one, 0.5f), 0.85f);
            // Ripples start with a birth time of −99.
            for (int i = 0; i < N_RIPPLE; i++)
                Quad(buf, Centre, ring, 0f, 2f, new Vector4(-99f, 1f, 0f, 0f));
            _oFrag = buf.Count;
            for (int i = 0; i < N_FRAG; i++)
            {
                uint h = (uint)i;
                _fTh[i] = WildsLook.H01(h, 241u) * Mathf.PI * 2f;
                // The square root spreads fragments evenly over the area instead of bunching them
                // at the centre.
                _fRn[i] = 0.08f + 0.84f * Mathf.Sqrt(WildsLook.H01(h, 242u));
                _fW[i] = (WildsLook.H01(h, 243u) - 0.5f) * 0.09f;
                bool big = WildsLook.H01(h, 244u) < 0.15f;
                float size = big ? 0.09f + 0.06f * WildsLook.H01(h, 245u) : 0.035f + 0.03f * WildsLook.H01(h, 245u);
                Quad(buf, Centre, C(Vector4.Lerp(pal.Frag, Vector4.one, WildsLook.H01(h, 246u) * 0.5f), 0.85f),
                     size, big ? 1f : 0f, new Vector4(0f, 1f, 0f, i & 1));
            }
            _oGlint = buf.Count;
            for (int k = 0; k < N_GLINT; k++)
                Quad(buf, Centre, C(pal.Glint, 1f), 0.16f + 0.08f * WildsLook.H01((uint)k, 97u), 4f,
                     new Vector4(WildsLook.H01((uint)k, 98u), 0f, 0f, k & 1));
            _oGlyph = buf.Count;
            for (int i = 0; i < N_GLYPH; i++)
            {
                uint h = (uint)i;
                _gS[i] = WildsLook.H01(h, 81u);
                _gSp[i] = 1f + 0.8f * WildsLook.H01(h, 82u);
                _gLat[i] = WildsLook.H01(h, 83u) - 0.5f;
                bool glyph = WildsLook.H01(h, 84u) < 0.62f;
                float size = glyph ? 0.07f + 0.05f * WildsLook.H01(h, 85u) : 0.025f + 0.025f * WildsLook.H01(h, 85u);
                float cell = Mathf.Floor(WildsLook.H01(h, 86u) * 16f);
                Quad(buf, Centre, C(Vector4.Lerp(pal.Glyph, Vector4.one, WildsLook.H01(h, 87u) * 0.45f), 0.9f),
                     size, glyph ? 3f : 0f, new Vector4(cell, 1f, 0f, i & 1));
            }
            buf.Into(_over, MeshTopology.Triangles, _bounds);
            _ovN = buf.Count;
            // Copies are kept for per-frame rewriting, and the ripples are reset to ended.
            _ov = buf.P.ToArray();
            _ou1 = buf.U1.ToArray();
            _rOver.enabled = _ovN > 0;
            for (int i = 0; i < N_RIPPLE; i++)
                _ripR[i] = 0f;
            Tris += _ovN / 2;
        }

        /// <summary>
        /// Four vertices at one point, told apart only by their UV0 corner signs.
        /// </summary>
        private static void Quad(WildsBuf b, Vector3 at, Color32 c, float size, float shape, Vector4 u1)
        {
            int b0 = b.Count;
            b.V(at, Vector3.up, c, new Vector4(-1f, -1f, size, shape), u1, Vector4.zero);
            b.V(at, Vector3.up, c, new Vector4(1f, -1f, size, shape), u1, Vector4.zero);
            b.V(at, Vector3.up, c, new Vector4(1f, 1f, size, shape), u1, Vector4.zero);
            b.V(at, Vector3.up, c, new Vector4(-1f, 1f, size, shape), u1, Vector4.zero);
            b.Quad(b0);
        }

        /// <summary>
        /// Moves a whole quad to one point; only its UV0 corner values separate its vertices.
        /// </summary>
        private void SetQuad(int b0, Vector3 at)
        {
            _ov[b0] = at;
            _ov[b0 + 1] = at;
            _ov[b0 + 2] = at;
            _ov[b0 + 3] = at;
        }

        private void SetU1(int b0, Vector4 u)
        {
            _ou1[b0] = u;
            _ou1[b0 + 1] = u;
            _ou1[b0 + 2] = u;
            _ou1[b0 + 3] = u;
        }

        /// <summary>
        /// Per frame, a theme change rebuilds first. Then come the ground tick or the parametric
        /// puddles, then the parametric level (ripples read _wl), then the overlay passes, whose
        /// arrays are uploaded last with FAST.
        /// </summary>
        public void Update(float dt, float t, ValeShared v, ValeStage stage, List<ResidentView> views, float rain, bool shed)
        {
            if (WildsLook.Theme != _theme)
                Build(v);
            if (_gm)
                GroundTick(dt, v, stage);
            else
                Puddles(v, dt);
            Shader.SetGlobalVector(WildsLook.IdHalf, new Vector4(shed ? 1f : 0f, 0f, 0f, 0f));
            // Level runs only on the parametric path, and only while the wilds still report a
            // pond.
            if (!_gm && Has && Wilds.PondOf(v, out PondView p))
                Level(dt, p, stage);
            Ripples(dt, t, v, views, rain);
            Fragments(t);
            Stream(t);
            // Only the first _ovN entries are uploaded.
            _over.SetVertices(_ov, 0, _ovN, FAST);
            _over.SetUVs(1, _ou1, 0, _ovN, FAST);
        }

        /// <summary>The parametric pond's level, eased towards the pond view's water and shore.</summary>
        private void Level(float dt, PondView p, ValeStage stage)
        {
            // Targets are the water share clamped to 0.3..1 and a shore no lower than the water.
            // The first call snaps to them; later calls ease by min(1, 0.8 times dt), about 0.0133
            // a frame at 60 fps. The deep share is DeepR over the smaller semi-axis times the
            // water share. The water line is rebuilt only after the level or shore moves past its
            // threshold.
            float want = Mathf.Clamp(p.Water01, 0.3f, 1f);
            float shoreWant = Mathf.Max(want, p.Shore01);
            if (_wl < 0f)
            {
                _wl = want;
                _shore = shoreWant;
            }
            else
            {
                float k = Mathf.Min(1f, dt * 0.8f);
                _wl += (want - _wl) * k;
                _shore += (shoreWant - _shore) * k;
            }
            float deepMax = (float)Math.Min(_rx3, _rz3) * _wl;
            _deep = deepMax > 0.01f ? Mathf.Clamp01((float)p.DeepR / deepMax) : 0f;
            Shader.SetGlobalVector(WildsLook.IdPondLv, new Vector4(_wl, _shore + RIM, _deep, _shore));
            float ext = (_shore + RIM) * _jitMax;
            Shader.SetGlobalVector(WildsLook.IdPondE, new Vector4(Centre.x, Centre.z, (float)_rx3 * ext, (float)_rz3 * ext));
            var nt = stage != null ? stage.Nightness : 0f;
            _mUnder.SetFloat(ValeIds.Opacity, 0.42f * WildsLook.KLattice * (0.55f + 0.85f * nt));
            _rUnder.enabled = WildsLook.KLattice > 0.001f && _under.vertexCount > 0;
            if (Mathf.Abs(_wl - _lineWl) > 0.0015f || Mathf.Abs(_shore - _lineShore) > 0.003f)
                WaterLine();
        }

        /// <summary>The parametric path's puddles: each wilds puddle keeps its slot while it lasts and its
        /// radius eases towards its wetness.</summary>
        private void Puddles(ValeShared v, float dt)
        {
            // Up to PUD wilds puddles each keep a slot keyed by their exact position. A new puddle
            // takes the first free slot and starts from radius 0; extra puddles are left out.
            // Targets are 0.5 plus 0.5 times wet. A puddle no longer listed targets 0 and frees
            // its slot once its radius is under 0.02. Radii ease by min(1, 0.9 times dt).
            int n = Wilds.PuddleCount(v);
            for (int i = 0; i < PUD; i++)
                _prWant[i] = 0f;
            for (int i = 0; i < n; i++)
                if (Wilds.PuddleAt(v, i, out double x, out double y, out float wet))
                {
                    int slot = -1;
                    for (int j = 0; j < PUD; j++)
                        if (_puse[j] && _pux[j] == x && _puy[j] == y)
                        {
                            slot = j;
                            break;
                        }
                    if (slot < 0)
                        for (int j = 0; j < PUD; j++)
                            if (!_puse[j])
                            {
                                slot = j;
                                _puse[j] = true;
                                _pux[j] = x;
                                _puy[j] = y;
                                _pr[j] = 0f;
                                break;
                            }
                    if (slot >= 0)
                        _prWant[slot] = (float)(0.5 + 0.5 * wet);
                }
            for (int j = 0; j < PUD; j++)
            {
                if (!_puse[j])
                {
                    _pud[j] = Vector4.zero;
                    continue;
                }
                _pr[j] += (_prWant[j] - _pr[j]) * Mathf.Min(1f, dt * 0.9f);
                if (_prWant[j] <= 0f && _pr[j] < 0.02f)
                {
                    _puse[j] = false;
                    _pud[j] = Vector4.zero;
                }
                else
                {
                    Vector3 g = WildsLook.Ground(_W, _T, _pux[j], _puy[j]);
                    _pud[j] = new Vector4(g.x, g.y, g.z, _shown ? _pr[j] : 0f);
                }
            }
            Shader.SetGlobalVectorArray(WildsLook.IdPuddles, _pud);
        }

        private void WaterLine()
        {
            // Uses the same quad layout as GroundWaterLine, but on the jittered rim at the eased
            // water share.
            _lineWl = _wl;
            _lineShore = _shore;
            for (int k = 0; k < SEG; k++)
            {
                float t0 = k * Mathf.PI * 2f / SEG, t1 = (k + 1) * Mathf.PI * 2f / SEG;
                Vector3 a = Polar(t0, _wl, LIFT_OVER), b = Polar(t1, _wl, LIFT_OVER);
                Vector3 ra = a - Centre, rb = b - Centre;
                ra.y = 0f;
                rb.y = 0f;
                ra.Normalize();
                rb.Normalize();
                int b0 = _oLine + k * 4;
                _ov[b0] = a - ra * LINE_W;
                _ov[b0 + 1] = b - rb * LINE_W;
                _ov[b0 + 2] = b + rb * LINE_W;
                _ov[b0 + 3] = a + ra * LINE_W;
            }
        }

        /// <summary>Ripples from rain on the pond and its puddles, from residents splashing and wading,
        /// and from skimming strokes or, without strokes, from the critters over the water.</summary>
        private void Ripples(float dt, float t, ValeShared v, List<ResidentView> views, float rain)
        {
            // Rain ripples per second are rain times (3 + 0.9 times RadiusU), so rain 1 on a pond
            // of radius 5 gives 7.5. Each ripple is placed by hashing _ripSeq, within 0.92 of the
            // water share, with the square root spreading them over the area. Half of them also
            // ripple the puddle in slot _ripSeq mod 8 when its radius is over 0.1.
            _ripAcc += dt * rain * (3f + RadiusU * 0.9f);
            while (_ripAcc >= 1f)
            {
                _ripAcc--;
                _ripSeq++;
                float th = WildsLook.H01(_ripSeq, 161u) * Mathf.PI * 2f;
                float rn = Mathf.Sqrt(WildsLook.H01(_ripSeq, 162u)) * _wl * 0.92f;
                if (Has)
                    Spawn(t, Polar(th, rn, 0.1f), 0.35f + 0.45f * WildsLook.H01(_ripSeq, 163u),
                          1.1f + 0.5f * WildsLook.H01(_ripSeq, 164u));
                int pd = (int)(_ripSeq % 8u);
                if (_pud[pd].w > 0.1f && WildsLook.H01(_ripSeq, 165u) < 0.5f)
                {
                    float pa = WildsLook.H01(_ripSeq, 166u) * Mathf.PI * 2f;
                    float pr = _pud[pd].w * 0.6f * WildsLook.H01(_ripSeq, 167u);
                    Spawn(t, new Vector3(_pud[pd].x + Mathf.Cos(pa) * pr, _pud[pd].y + 0.07f, _pud[pd].z + Mathf.Sin(pa) * pr),
                          0.22f + 0.2f * WildsLook.H01(_ripSeq, 168u), 0.9f);
                }
            }
            // Per-view timers double in size, or grow to the view count, when the views outnumber
            // them.
            if (views != null && views.Count > _wadeT.Length)
            {
                int size = Math.Max(views.Count, _wadeT.Length * 2);
                Array.Resize(ref _wadeT, size);
                Array.Resize(ref _splashRound, size);
            }
            if (views != null)
                for (int i = 0; i < views.Count && i < _wadeT.Length; i++)
                {
                    ResidentView rv = views[i];
                    if (rv == null || rv.R == null || rv.R.Sim == null)
                        continue;
                    Vector3 pos = rv.Pos;
                    float rvRn = RnOf(pos);
                    // Act code 5 splashes once per act round. It spawns three growing ripples 0.18
                    // apart when the view is inside 1.05 of the water share or over a puddle.
                    if (Reports.WildsActOf(rv.R.Sim, out WildsActView act) && act.Act == 5 && act.ActRound != _splashRound[i])
                    {
                        _splashRound[i] = act.ActRound;
                        if (rvRn <= _wl * 1.05f || PuddleUnder(pos))
                            for (int m = 0; m < 3; m++)
                                Spawn(t + m * 0.18f, pos + Vector3.up * 0.1f, 1.2f + 0.3f * m, 1.6f + 0.2f * m);
                    }
                    // A wading view ripples at most once every 0.55 seconds.
                    if (rvRn <= _wl && t - _wadeT[i] > 0.55f)
                    {
                        _wadeT[i] = t;
                        Spawn(t, new Vector3(pos.x, OverY(pos), pos.z), 0.9f, 1.4f);
                    }
                }
            // Queued drinks ripple where they land in water, sized by their k, and the queue is
            // emptied on each update.
            for (int i = 0; i < _drinks.Count; i++)
            {
                Vector4 d = _drinks[i];
                var at = new Vector3(d.x, d.y, d.z);
                if (RnOf(at) <= _wl * 1.05f || PuddleUnder(at))
                    Spawn(t, new Vector3(at.x, OverY(at), at.z), 0.35f + 0.55f * d.w, 1f + 0.5f * d.w);
            }
            _drinks.Clear();
            if (Strokes != null)
            {
                int n = Strokes.StrokeCount;
                // The first read, or a count that went down, only resets the baseline.
                if (_strokeSeen < 0 || n < _strokeSeen)
                    _strokeSeen = n;
                // Reads at most 16 new strokes per update, at indices min(new, 16)−1 down to 0.
                // Each ripple is backdated by its stroke's age.
                for (int o = Mathf.Min(n - _strokeSeen, 16) - 1; o >= 0; o--)
                    if (Strokes.Stroke(o, out Vector3 sp, out float age))
                    {
                        var sAt = new Vector3(sp.x, OverY(sp), sp.z);
                        if (RnOf(sAt) <= _wl)
                            Spawn(t - age, sAt, 0.3f, 0.9f);
                    }
                _strokeSeen = n;
            }
            else
                _skimT += dt;
            // Without strokes, up to six critters reported for 8 by Wilds.Pop and Critters.At are
            // sampled every half second, and ripple where they are over the water.
            if (Strokes == null && _skimT >= 0.5f)
            {
                _skimT = 0f;
                for (int n = Wilds.Pop(v, 8), i = 0; i < n && i < 6; i++)
                    if (Critters.At(v, 8, i, (double)v.Round, out double cx, out double cy, out double cz, out int ck))
                    {
                        Vector3 cAt = WildsLook.Ground(_W, _T, cx, cy);
                        if (RnOf(cAt) <= _wl)
                            Spawn(t, new Vector3(cAt.x, OverY(cAt) + 0.01f, cAt.z), 0.3f, 0.9f);
                    }
            }
            int live = 0;
            for (int i = 0; i < N_RIPPLE; i++)
                if (_ripR[i] > t)
                    live++;
            RipplesLive = live;
        }

        /// <summary>A drinking buddy's mouth at the water: a ripple there on the next update, sized
        /// by k (a draught 1, a sip less), when it is over the pond or a puddle.</summary>
        public void QueueDrink(Vector3 at, float k)
        {
            // Queues at most 16 drinks between updates and drops later ones; k is clamped to 0..1.
            if (_drinks.Count < 16) _drinks.Add(new Vector4(at.x, at.y, at.z, Mathf.Clamp01(k)));
        }

        /// <summary>
        /// Drinks queued since the last Ripples call, stored as position and strength.
        /// </summary>
        private readonly List<Vector4> _drinks = new List<Vector4>(16);

        /// <summary>
        /// True when the point lies horizontally inside the radius of any live puddle.
        /// </summary>
        private bool PuddleUnder(Vector3 at)
        {
            for (int i = 0; i < PUD; i++)
            {
                Vector4 p = _pud[i];
                if (p.w <= 0f)
                    continue;
                float dx = at.x - p.x, dz = at.z - p.z;
                if (dx * dx + dz * dz < p.w * p.w)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Writes a square of half-size r around the point into the next ripple slot, with birth
        /// and life in UV1. The slot counts as live until born plus life.
        /// </summary>
        private void Spawn(float born, Vector3 at, float r, float life)
        {
            int slot = _ripNext;
            _ripNext = (_ripNext + 1) % N_RIPPLE;
            int b0 = _oRip + slot * 4;
            _ov[b0] = at + new Vector3(-r, 0f, -r);
            _ov[b0 + 1] = at + new Vector3(r, 0f, -r);
            _ov[b0 + 2] = at + new Vector3(r, 0f, r);
            _ov[b0 + 3] = at + new Vector3(-r, 0f, r);
            SetU1(b0, new Vector4(born, life, 0f, 0f));
            _ripR[slot] = born + life;
        }

        private void Fragments(float t)
        {
            // The number of fragments shown scales with KFragments, and the rest get UV1 z set to
            // 1. Each shown fragment orbits at its own angular speed, at a radius breathing
            // between 0.94 and 1 of its share of 0.95 of the water share.
            int nf = Has ? Mathf.Clamp(Mathf.RoundToInt(N_FRAG * WildsLook.KFragments), 0, N_FRAG) : 0;
            for (int i = 0; i < N_FRAG; i++)
            {
                int b0 = _oFrag + i * 4;
                if (i >= nf)
                {
                    SetU1(b0, new Vector4(0f, 1f, 1f, i & 1));
                    continue;
                }
                float th = _fTh[i] + _fW[i] * t;
                float rn = _fRn[i] * _wl * 0.95f * (0.97f + 0.03f * Mathf.Sin(t * 0.31f + i));
                SetQuad(b0, Polar(th, rn, 0.12f + 0.02f * Mathf.Sin(t * 0.8f + i * 1.7f)));
                SetU1(b0, new Vector4(0f, 1f, 0f, i & 1));
            }
            // Glints pulse once per cycle of 2.6 to 4 seconds, with strength sin² of the cycle's
            // phase, and move to a new hashed spot each cycle. Period 3 and offset 0.2 at t 4.5
            // give phase 1.7, cycle 1 and a strength of about 0.65.
            int ng = Has ? Mathf.Clamp(Mathf.RoundToInt(N_GLINT * WildsLook.KFragments), 0, N_GLINT) : 0;
            for (int g = 0; g < N_GLINT; g++)
            {
                int b0 = _oGlint + g * 4;
                if (g >= ng)
                {
                    SetU1(b0, new Vector4(0f, 1f, 1f, g & 1));
                    continue;
                }
                float period = 2.6f + 1.4f * WildsLook.H01((uint)g, 99u);
                float ph = t / period + WildsLook.H01((uint)g, 100u);
                uint cycle = (uint)Mathf.FloorToInt(ph);
                float k = Mathf.Sin((ph - Mathf.Floor(ph)) * Mathf.PI);
                k *= k;
                float th = WildsLook.H01(cycle * 31u + (uint)g, 101u) * Mathf.PI * 2f;
                float rn = Mathf.Sqrt(WildsLook.H01(cycle * 31u + (uint)g, 102u)) * _wl * 0.9f;
                SetQuad(b0, Polar(th, rn, 0.13f));
                SetU1(b0, new Vector4(WildsLook.H01((uint)g, 98u), k, 0f, g & 1));
            }
        }

        /// <summary>The stream glyphs: each runs down the path at its own pace, then on into the pond
        /// past the path's end.</summary>
        private void Stream(float t)
        {
            // Each glyph's position s runs from 0 to 1.2 at its own speed over the path length. A
            // speed of 1.4 over a path 14 long advances 0.1 a second, so one loop takes 12
            // seconds. Below 1 the glyph follows the path, fading in over the first twelfth; from
            // 1 to 1.2 it runs past the end.
            int n = HasStream ? Mathf.Clamp(Mathf.RoundToInt(N_GLYPH * WildsLook.KFragments), 0, N_GLYPH) : 0;
            float spread = 0.95f;
            for (int i = 0; i < N_GLYPH; i++)
            {
                int b0 = _oGlyph + i * 4;
                if (i >= n || _pathLen < 1f)
                {
                    // Hidden glyphs keep their atlas cell in UV1 x.
                    SetU1(b0, new Vector4(_ou1[b0].x, 1f, 1f, i & 1));
                    continue;
                }
                float s = Frac(_gS[i] + t * _gSp[i] / _pathLen) * 1.2f;
                Vector3 at;
                float fade = 1f;
                if (s < 1f)
                {
                    float f = s * (STREAM_N - 1);
                    int k = Mathf.Min(STREAM_N - 2, (int)f);
                    float e = f - k;
                    Vector3 p = Vector3.Lerp(_path[k], _path[k + 1], e);
                    Vector3 sd = Vector3.Lerp(_side[k], _side[k + 1], e);
                    // Spread across the channel: 0.7 of the path width on the ground path. On the
                    // parametric path it is the bed half-width times 0.85, widening further past
                    // three quarters of the way.
                    float half = _gm
                        ? Mathf.Lerp(_pathW[k], _pathW[k + 1], e) * 0.7f
                        : (1f + 0.9f * s) * 0.5f * 0.85f * (1f + Mathf.Max(0f, s - 0.75f) * 2.4f);
                    at = p + sd * (_gLat[i] * 2f * half);
                    at.y = p.y + 0.1f + 0.03f * Mathf.Sin(t * 3f + i);
                    fade = Mathf.Clamp01(s * 12f);
                }
                else
                {
                    // Past the end, u runs from 0 to 1, carrying the glyph inward by up to min(6,
                    // 0.8 times RadiusU) while its spread grows from 1.5 to 5 times. On the ground
                    // path without a fan these glyphs are hidden; otherwise they fade out.
                    float u = (s - 1f) / 0.2f;
                    Vector3 end = _path[STREAM_N - 1];
                    Vector3 sd = _side[STREAM_N - 1];
                    at = end + _inward * (u * Mathf.Min(6f, RadiusU * 0.8f)) + sd * (_gLat[i] * 2f * spread * (1.5f + 3.5f * u));
                    at.y = _gm ? _pondLv + 0.05f : GroundY(at.x, -at.z) + LIFT_OVER + 0.02f;
                    fade = _gm && !_gFan ? 0f : 1f - u;
                }
                SetQuad(b0, at);
                SetU1(b0, new Vector4(_ou1[b0].x, fade, 0f, i & 1));
            }
        }

        private static float Frac(float x)
            => x - Mathf.Floor(x);

        /// <summary>
        /// Overlay height for ripples: just under LIFT_OVER above the ground on the parametric
        /// path, and 0.03 above the level on the ground path.
        /// </summary>
        private float OverY(Vector3 at)
        {
            if (!_gm)
                return GroundY(at.x, -at.z) + LIFT_OVER - 0.01f;
            return _pondLv + 0.03f;
        }

        /// <summary>
        /// Zeroes the extent and puddle globals, then destroys every owned object and the root.
        /// </summary>
        public void Dispose()
        {
            Shader.SetGlobalVector(WildsLook.IdPondE, Vector4.zero);
            for (int i = 0; i < PUD; i++)
                _pud[i] = Vector4.zero;
            Shader.SetGlobalVectorArray(WildsLook.IdPuddles, _pud);
            foreach (UnityEngine.Object o in _owned)
                ThreeToUnity.Kill(o);
            _owned.Clear();
            if (_root != null)
                ThreeToUnity.Kill(_root.gameObject);
        }
    }
}

/*
 * Builds a vale's decks, logs how arch-supported decks sit on their arches, and runs the edit-mode
 * tools for hiding and redrawing placed units. BuildDecks turns each deck row of the layout's
 * ground into plank, rail and post geometry, or into a glow strip for vine decks. It sends decks
 * with fix 0 to ArchDeckCheck, which only compares heights and logs the result. Unit meshes are
 * looked up by kind, first in the current family and then in the scenery kit. Hiding needs
 * EditBegin, then EditRange for each placement, then EditMeshes. HidePlaced can then collapse or
 * restore vertex ranges in working copies of the meshes' vertex arrays. DrawLive rebuilds a
 * separate overlay from the listed placements and leaves the baked meshes as they are.
 */
using System;
using System.Collections.Generic;
using Buddies.Habitat.Kit;
using UnityEngine;
using UnityEngine.Rendering;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;

namespace Buddies.Habitat.Stage
{
    /// <summary>
    /// A VALE, built on screen. Geometry and materials are built into a handful
    /// of meshes; placed units can be hidden and shown again in edit mode by
    /// rewriting vertex arrays, and a live overlay redraws chosen placements.
    /// </summary>
    public sealed partial class ValeStage
    {
        // ----- the plain deck ---------------------------------------------------
        //
        // A run of planks across each deck's centreline with rails, or, for a
        // vine deck, a strip of light with light rails. A deck whose fix is 0
        // stands on an arch and is only checked against it (ArchDeckCheck).
        private double[] _fxs;
        private double[] _fzs;
        private double _frMaxY;
        private double _frMinY;
        private UnityEngine.Material _mDeck;
        private UnityEngine.Material _mDeckGlow;

        /// <summary>
        /// The target plank length along the run: a deck gets n = max(4, ceil(len / 0.9)) planks,
        /// so a 10-unit run gets ceil(11.1) = 12.
        /// </summary>
        private const double DECK_STEP_U = 0.9;
        /// <summary>
        /// The plank thickness that Slab hangs below the deck curve.
        /// </summary>
        private const double DECK_PLANK_T = 0.12;
        /// <summary>
        /// The gap between wood planks in world units; BuildDecks turns it into a fraction of the
        /// run, so a 10-unit run gets 0.006.
        /// </summary>
        private const double DECK_GAP = 0.06;
        /// <summary>
        /// The rail height above the deck curve; wood posts run from 0.12 below the deck up to this
        /// height.
        /// </summary>
        private const double DECK_RAIL_H = 1.0;
        /// <summary>
        /// The vine rails are flat quads 0.08 tall, centred at this height above the deck curve.
        /// </summary>
        private const double DECK_LIGHT_RAIL_H = 0.6;

        /// <summary>
        /// Counts wood and vine decks that were actually drawn; arch decks, short runs and short
        /// rows are not counted.
        /// </summary>
        public int DecksDrawn { get; private set; }

        // ----- the frontier and its seams -----------------------------------------
        private bool _frontier;
        private UnityEngine.Material _mSeam;
        private UnityEngine.Renderer _domeR;
        private UnityEngine.Renderer _domeStarsR;
        private const double FR_SUB_U = 1.3;
        private const double FR_CLIFF_G = 1.0;
        private const double FR_SLOPE_G = 0.45;
        private const double FR_STRATA_U = 2.4;
        private const double FR_MIX = 0.35;
        private const double SEAM_FLAT = 0.55;
        private const double SEAM_CLIFF = 1.3;
        private const double SEAM_DROP = 1.2;
        private const double SEAM_W = 0.3;
        private const double SEAM_LIFT = 0.06;
        private const double SEAM_LIFT_IN = 0.12;
        private static readonly string[][] SurfRows;
        private static readonly string[][] FamRock;
        private UnityEngine.Color[][] _pal;
        private const double GRASS_G = 0.8;

        // ----- giants --------------------------------------------------------------
        public KitSet GiantKit;
        public float GiantCutR;
        public const float GIANT_CUT_V45 = 3.2f;
        private UnityEngine.Material _mGiant;
        private UnityEngine.Material _mGiantGlow;
        private UnityEngine.Vector4 _giantSeam;
        private static int _idGiantCut;
        private static int _idGiantSeam;
        private const float GIANT_SEAM_W = 0.16f;
        private const double GIANT_SINK = 0.12;

        // ----- ground, grid, walls ---------------------------------------------------
        private UnityEngine.Material _mGround;
        private UnityEngine.Material _mGrid;
        private UnityEngine.Material _mWall;
        private UnityEngine.Material _mWire;
        private UnityEngine.Material _mPillars;
        private bool _wallGlass;
        private static int _idMarks;
        private const double GlassK = 0.4;
        private float _gridBase;

        // ----- motes, circuits, river, weather -----------------------------------------
        private UnityEngine.Material _mMotes;
        private UnityEngine.Material _mSwarm;
        private UnityEngine.Material _mDrizzle;
        private UnityEngine.Material _mTraces;
        private UnityEngine.Material _mNodes;
        private UnityEngine.Material _mPulses;
        private UnityEngine.Material _mRiver;
        private UnityEngine.Material _mRiverBed;
        private float _riverBedOp;
        private bool _riverWarm;
        private UnityEngine.Renderer _drizzleR;
        private int _circuitPath;
        private UnityEngine.Mesh _pulseMesh;
        private UnityEngine.Vector3[] _pulseV;
        private float _riverSp;
        private float _riverOff;
        private float _drift;
        private static int _idMist;
        private bool _mistOn;

        // ----- scenery ---------------------------------------------------------------
        private UnityEngine.Material _mLit;
        private UnityEngine.Material _mGlow;
        private UnityEngine.Material _mGrass;
        private UnityEngine.Material _mWindows;
        private static int _idHomeDiscs;
        private static int _idHomeDiscN;
        private static int _idHomesMode;
        private static readonly Dictionary<string, string> PhysClass;
        private static readonly HashSet<string> NoBend;
        private static readonly Dictionary<string, float> SwayOf;

        // ----- sky and text ------------------------------------------------------------
        private UnityEngine.Material _mDome;
        private UnityEngine.Material _mText;
        private UnityEngine.Material _mAtmosStars;
        private UnityEngine.Material _mRain;
        private UnityEngine.Material _mDomeStars;
        private int _nebN;
        private float _textOp;
        private UnityEngine.Transform _text;
        private static readonly string[] StopNames;

        // ----- the stage's state -----------------------------------------------------------
        private readonly UnityEngine.Transform _parent;
        private readonly ValeKits _kits;
        private UnityEngine.Transform _root;
        private ValeLayout _L;
        private ValeEnv _E;
        private ValeMath.Terrain _T;
        private float _night;
        private ValeLook _lookPublic;
        private int _tris;
        private int _lowFrames;
        private float _time;
        private bool _built;
        private int _resCount;
        public HashSet<string> HideKinds;
        public Func<double, double, double> GroundHeight;
        public bool EditMode;

        /// <summary>
        /// The end heights d[5] and d[6] are blended linearly, and the sag d[7] is taken off
        /// through 4t(1-t), which peaks at 1 when t is 0.5. With d5=2, d6=4 and d7=1, t=0.5 gives 3
        /// - 1 = 2. A negative sag lifts the middle instead. t is clamped to 0..1.
        /// </summary>
        private static double DeckY(double[] d, double t)
        {
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            return d[5] + (d[6] - d[5]) * t - d[7] * 4.0 * t * (1.0 - t);
        }

        /// <summary>
        /// Fills one opaque builder with wood decks and one glow builder with vine decks, then
        /// makes a material and a piece only for a builder that got geometry.
        /// </summary>
        private void BuildDecks()
        {
            // The count is reset first, so it reads 0 after an early return too.
            DecksDrawn = 0;
            var gr = _L != null ? _L.Ground : null;
            // No layout, no ground, no deck rows, or a flat-disc layout: nothing is built.
            if (gr == null || gr.Decks == null || gr.Decks.Count == 0 || _L.FlatDisc != null) return;

            var b = new ValeMeshBuilder("vale-decks", true, true, 2);
            var bg = new ValeMeshBuilder("vale-decks-glow", true, true, 2);
            // Both colours are converted to linear here, once, and reused for every plank and
            // post.
            var wood = LinC("8a6a48");
            var post = LinC("3a5a3a");
            for (int i = 0; i < gr.Decks.Count; i++)
            {
                var d = gr.Decks[i];
                // A deck row needs at least nine values: A (0,1), B (2,3), width (4), end
                // heights (5,6), sag (7) and fix (8); shorter rows are skipped.
                if (d == null || d.Length < 9) continue;
                double ax = d[0], az = d[1], bx = d[2], bz = d[3];
                double width = Math.Max(SEAM_W, d[4]); // the road's full width, at its ground's scale
                double dx = bx - ax, dz = bz - az;
                double len = Math.Sqrt(dx * dx + dz * dz);
                // Runs shorter than 0.5 are dropped before the direction is normalised, so there
                // is no division by a near-zero length.
                if (len < 0.5) continue;
                dx /= len; dz /= len;
                // Across the run: the rails and a plank's span.
                double nx = -dz, nz = dx;
                double hw = width * 0.5;
                // The fix is d[8] truncated to an int: 0 sends the deck to the arch check, 2 makes
                // a vine deck, and any other value makes a wood deck.
                int fix = (int)d[8];
                int n = Math.Max(4, (int)Math.Ceiling(len / DECK_STEP_U));
                if (fix == 0) { ArchDeckCheck(i, d, ax, az, bx, bz); continue; }
                bool vine = fix == 2;
                for (int k = 0; k < n; k++)
                {
                    // Each plank covers the slice from u to u2 of the run. For n=12, plank 0
                    // covers 0 to 0.0833.
                    double u = (double)k / n;
                    double u2 = (double)(k + 1) / n;
                    // Half the gap is trimmed from each end of the slice. With len 10, gap 0.006
                    // gives plank 0 the range t0=0.003 to t1=0.0803. The Min and Max keep t0 at or
                    // below u2 and t1 at or above t0, so an oversized gap shrinks the plank to
                    // nothing rather than inverting it.
                    double gap = vine ? 0 : DECK_GAP / len;
                    double t0 = Math.Min(u2, u + gap * 0.5);
                    double t1 = Math.Max(t0, u2 - gap * 0.5);
                    double x0 = ax + dx * len * t0, z0 = az + dz * len * t0;
                    double x1 = ax + dx * len * t1, z1 = az + dz * len * t1;
                    // Heights come from the trimmed ends, so each plank follows the deck's sag.
                    double y0 = DeckY(d, t0), y1 = DeckY(d, t1);
                    if (vine)
                    {
                        // A vine deck: a strip of light with a light rail on each side.
                        Quad(bg, x0 - nx * hw, y0 - 0.01, z0 - nz * hw, x1 - nx * hw, y1 - 0.01, z1 - nz * hw,
                             x1 + nx * hw, y1 - 0.01, z1 + nz * hw, x0 + nx * hw, y0 - 0.01, z0 + nz * hw,
                             new Color(1f, 1f, 1f, 0.75f));
                        for (int side = -1; side <= 1; side += 2)
                        {
                            // The light rails stand 0.05 outside each edge, as thin vertical quads
                            // that follow the curve.
                            double ox = nx * side * (hw + 0.05), oz = nz * side * (hw + 0.05);
                            Quad(bg, x0 + ox, y0 + DECK_LIGHT_RAIL_H - 0.04, z0 + oz,
                                 x1 + ox, y1 + DECK_LIGHT_RAIL_H - 0.04, z1 + oz,
                                 x1 + ox, y1 + DECK_LIGHT_RAIL_H + 0.04, z1 + oz,
                                 x0 + ox, y0 + DECK_LIGHT_RAIL_H + 0.04, z0 + oz, Color.white);
                        }
                    }
                    else
                    {
                        // The shade is 0.88 + 0.24 * GH(i, k, 5), set per deck and per plank; a GH
                        // value of 0.5 leaves the wood colour unchanged.
                        float tint = 0.88f + 0.24f * (float)GH(i, k, 5);
                        var col = new Color(wood.r * tint, wood.g * tint, wood.b * tint, 1f);
                        // The half-width vector (nx*hw, nz*hw) spans the plank across the whole
                        // deck width.
                        Slab(b, x0, y0, z0, x1, y1, z1, nx * hw, nz * hw, DECK_PLANK_T, col);
                        for (int side = -1; side <= 1; side += 2)
                        {
                            // Rails use the untrimmed u and u2, so the rail runs on unbroken
                            // across the gaps between planks.
                            double ox = nx * side * (hw + 0.04), oz = nz * side * (hw + 0.04);
                            Bar(b, ax + dx * len * u + ox, DeckY(d, u) + DECK_RAIL_H, az + dz * len * u + oz,
                                ax + dx * len * u2 + ox, DeckY(d, u2) + DECK_RAIL_H, az + dz * len * u2 + oz, 0.05, post);
                            // A post stands at the start of every third plank, 0.04 outside each
                            // edge.
                            if (k % 3 == 0)
                                Bar(b, x0 + ox, y0 - 0.12, z0 + oz, x0 + ox, y0 + DECK_RAIL_H, z0 + oz, 0.05, post);
                        }
                        // Posts only stand at plank starts, so the last plank adds a closing pair
                        // at the far end of the run.
                        if (k == n - 1)
                            for (int side = -1; side <= 1; side += 2)
                                Bar(b, x1 + nx * side * (hw + 0.04), y1 - 0.12, z1 + nz * side * (hw + 0.04),
                                    x1 + nx * side * (hw + 0.04), y1 + DECK_RAIL_H, z1 + nz * side * (hw + 0.04), 0.05, post);
                    }
                }
                // Reached by both wood and vine decks.
                DecksDrawn++;
            }
            // The deck material is created only when some wood deck was drawn.
            if (!b.Empty)
            {
                _mDeck = ValeMats.Make("ValeLit", "vale-decks", 2000,
                    ValeBlend.Opaque, true, true, CullMode.Off, _owned);
                _mDeck.SetVector(ValeIds.Color, Vector4.one); _mDeck.SetFloat(ValeIds.Rim, 1f);
                AddPiece("vale-decks", b, MeshTopology.Triangles, 0, _mDeck);
            }
            if (!bg.Empty)
            {
                double fr, fg, fb;
                // The glow colour is the land family's light colour, converted with Lin before it
                // goes into the material.
                ValeGiants.FamilyLight(LandFamily(), out fr, out fg, out fb);
                _mDeckGlow = ValeMats.Make("ValeGlow", "vale-decks-glow", 2710,
                    ValeBlend.NormalGlow, true, false, CullMode.Off, _owned);
                _mDeckGlow.SetVector(ValeIds.Color, new Vector4(Lin(fr), Lin(fg), Lin(fb), 1f));
                _mDeckGlow.SetFloat(ValeIds.Opacity, 0.85f);
                AddPiece("vale-decks-glow", bg, MeshTopology.Triangles, 0, _mDeckGlow);
            }
            Debug.Log("[VALE] decks: " + DecksDrawn + " drawn (vine / light) of " + gr.Decks.Count);
        }

        /// <summary>
        /// A deck over an arch (fix 0) is not drawn; its middle is checked against
        /// the back of the nearest ARCH giant, and the gap between them is logged.
        /// </summary>
        private void ArchDeckCheck(int i, double[] d, double ax, double az, double bx, double bz)
        {
            var gr = _L.Ground;
            // The search radius is half the deck's length plus 4, compared squared. A 12-unit deck
            // searches within 10 units of its middle, so ad starts at 100.
            double mx = (ax + bx) * 0.5, mz = (az + bz) * 0.5;
            double halfLen = Math.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az)) * 0.5;
            int ai = -1;
            double ad = (halfLen + 4) * (halfLen + 4);
            for (int k = 0; k < gr.Giants.Count; k++)
            {
                var g = gr.Giants[k];
                // Only giant rows of kind 9 with at least ten values are candidates; the distance
                // is measured from g[1], g[2] to the deck's middle.
                if (g == null || g.Length < 10 || (int)g[0] != 9) continue;
                double ex = g[1] - mx, ez = g[2] - mz;
                double ed = ex * ex + ez * ez;
                if (ed < ad) { ad = ed; ai = k; }
            }
            // This is the deck's height at t=0.5, the lowest point of a positive sag.
            double midY = DeckY(d, 0.5);
            if (ai < 0)
            {
                Debug.LogWarning("[VALE] deck " + i + " (arch): no ARCH giant within "
                    + (halfLen + 4).ToString("0.0")
                    + " u of its middle -- the deck's middle at " + midY.ToString("0.00")
                    + " u has no stone under it");
                return;
            }
            // The arch's feet.
            var g2 = gr.Giants[ai];
            // If no frame comes back, the check ends without logging anything.
            var fr = ValeGiants.Frame(9, (int)g2[7], g2[4]);
            if (fr == null) return;
            // g2[5] scales the frame, and g2[8] is an angle whose cosine and negated sine give the
            // axis along which the two feet are spread.
            double scl = g2[5], ang = g2[8];
            double lx = Math.Cos(ang), lz = -Math.Sin(ang);
            // The feet sit FootDx*scale on either side of the giant's position, with a sampling
            // radius of at least SEAM_W.
            double rdx = fr.FootDx * scl;
            double rdr = Math.Max(SEAM_W, fr.FootR * scl);
            // The arch's back is the lower of the two foot minima, minus 0.12, plus the frame
            // height times the scale.
            double backY = Math.Min(
                      FootMin(g2[1] + lx * rdx, g2[2] + lz * rdx, rdr),
                      FootMin(g2[1] - lx * rdx, g2[2] - lz * rdx, rdr))
                  - 0.12 + fr.H * scl;
            // A positive gap means the deck's middle is above the arch's back. With midY 5.30 and
            // backY 5.00, the gap is +0.30, which is past 0.25 and is logged as a warning.
            double gap = midY - backY;
            string msg = "[VALE] deck " + i + " (arch): the arch's back at " + backY.ToString("0.00")
                + " u, the deck's middle at " + midY.ToString("0.00") + " u -- gap "
                + gap.ToString("+0.00;-0.00") + " u";
            if (Math.Abs(gap) > 0.25)
                Debug.LogWarning(msg + " (the feet " + (gap > 0 ? "float over" : "sink into") + " the stone)");
            else
                Debug.Log(msg);
        }

        // The deck's hexes, in linear.
        private static Color LinC(string hex)
        {
            // The hex is given without a leading '#', so one is added; the colour is opaque.
            var c = ThreeCol.Hex("#" + hex);
            return new Color(c.x, c.y, c.z, 1f);
        }

        /// <summary>
        /// Two triangles, a-b-c and a-c-d, share the a-c diagonal, so the corners must be passed in
        /// order around the quad.
        /// </summary>
        private static void Quad(ValeMeshBuilder b, double ax, double ay, double az,
            double bx, double by, double bz, double cx, double cy, double cz,
            double dx, double dy, double dz, Color col)
        {
            AddFlatTri(b, ax, ay, az, bx, by, bz, cx, cy, cz, Vector4.zero, col);
            AddFlatTri(b, ax, ay, az, cx, cy, cz, dx, dy, dz, Vector4.zero, col);
        }

        // A plank with its far end at a lower cut: top, thickness, two ends.
        private static void Slab(ValeMeshBuilder b, double x0, double y0, double z0,
            double x1, double y1, double z1, double hx, double hz, double t, Color c)
        {
            // The top face runs from one edge (-h) to the other (+h); the side and end faces use
            // 0.8 of the colour and hang t below the top.
            Quad(b, x0 - hx, y0, z0 - hz, x1 - hx, y1, z1 - hz, x1 + hx, y1, z1 + hz, x0 + hx, y0, z0 + hz, c);
            var q = new Color(c.r * 0.8f, c.g * 0.8f, c.b * 0.8f, 1f);
            for (int s = -1; s <= 1; s += 2)
                Quad(b, x0 + hx * s, y0, z0 + hz * s, x1 + hx * s, y1, z1 + hz * s,
                    x1 + hx * s, y1 - t, z1 + hz * s, x0 + hx * s, y0 - t, z0 + hz * s, q);
            Quad(b, x0 - hx, y0, z0 - hz, x0 + hx, y0, z0 + hz, x0 + hx, y0 - t, z0 + hz, x0 - hx, y0 - t, z0 - hz, q);
            Quad(b, x1 - hx, y1, z1 - hz, x1 + hx, y1, z1 + hz, x1 + hx, y1 - t, z1 + hz, x1 - hx, y1 - t, z1 - hz, q);
        }

        // A straight square bar from A to B, half-width r.
        private static void Bar(ValeMeshBuilder b, double ax, double ay, double az,
            double bx, double by, double bz, double r, Color c)
        {
            double dx = bx - ax, dy = by - ay, dz = bz - az;
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Bars shorter than 1e-6 are skipped; normalising them would divide by almost zero.
            if (len < 1e-6) return;
            dx /= len; dy /= len; dz /= len;
            // Any perpendicular, then the bar's own square across.
            double px, py, pz;
            // A near-vertical bar (|dy| > 0.9) is crossed with the X axis instead of the Y axis.
            // This keeps the perpendicular away from zero length. The two branches give d × X and
            // d × Y.
            if (Math.Abs(dy) > 0.9) { px = 0; py = dz; pz = -dy; }
            else { px = -dz; py = 0; pz = dx; }
            double pl = Math.Sqrt(px * px + py * py + pz * pz);
            px = px / pl * r; py = py / pl * r; pz = pz / pl * r;
            // q = d × p is perpendicular to both d and p, and has length r because d is a unit
            // vector.
            double qx = dy * pz - dz * py, qy = dz * px - dx * pz, qz = dx * py - dy * px;
            // The four corners ±p and ±q lie r from the axis; each pass joins one corner to the
            // next quarter-turn corner along the bar's whole length.
            for (int k = 0; k < 4; k++)
            {
                double ux = (k == 0) ? px : (k == 1) ? qx : (k == 2) ? -px : -qx;
                double uy = (k == 0) ? py : (k == 1) ? qy : (k == 2) ? -py : -qy;
                double uz = (k == 0) ? pz : (k == 1) ? qz : (k == 2) ? -pz : -qz;
                double vx = (k == 0) ? qx : (k == 1) ? -px : (k == 2) ? -qx : px;
                double vy = (k == 0) ? qy : (k == 1) ? -py : (k == 2) ? -qy : py;
                double vz = (k == 0) ? qz : (k == 1) ? -pz : (k == 2) ? -qz : pz;
                Quad(b, ax + ux, ay + uy, az + uz, bx + ux, by + uy, bz + uz, bx + vx, by + vy, bz + vz, ax + vx, ay + vy, az + vz, c);
            }
        }
        // ----- a fixed asset's skin ----------------------------------------------
        /// <summary>
        /// The kit family currently being drawn. A mesh is looked up by KIND, so
        /// swapping the family re-skins whatever unit sits at an anchor without
        /// touching the placed slot.
        /// </summary>
        private KitSet _family;

        public KitSet Family { get { return _family; } }

        /// <summary>
        /// Only swaps the reference; later Sc and ScGlow lookups use the new family.
        /// </summary>
        public void SetFamily(KitSet family)
        {
            _family = family;
        }

        // ---------- the kit's own mesh, else the scenery kit's -----------------------
        // Every placed unit's KIND resolves through the loaded family first, and
        // only then through the scenery kit.
        private KitMeshData Sc(string name)
        {
            // A family that lacks the kind falls through to the scenery kit.
            KitMeshData d = _family != null ? _family.Get(name) : null;
            return d != null ? d : _kits.Scenery(name);
        }
        private KitMeshData ScGlow(string kind)
        {
            // When the family has the base kind, the glow comes only from the family, even if it
            // is null; the scenery glow is used only when the family lacks the base kind.
            if (_family != null && _family.Get(kind) != null) return _family.Get(kind + "_glow");
            return _kits.Scenery(kind + "_glow");
        }

        public bool Built { get { return _built; } }

        /// <summary>The stage's ground height for a room position (m).</summary>
        public float GroundThree(double x, double z)
        {
            // Returns 0 until a terrain has been set.
            return _T != null ? (float)_T.Y(x, z) : 0f;
        }

        // ---------- the live placed set: per-placement vertex collapse -----------
        //
        // Each placed unit's verts sit in its builder's storage at its build-order
        // index. The stage keeps its own copy of each readable mesh's vertex
        // array, and a collapse rewrites that copy into the mesh.

        private int[] _rB0;     // per placement: builder of its primary verts (lit/grass)
        private int[] _rS0;     // per placement: start index in that builder
        private int[] _rN0;     // count
        private int[] _rS2;     // same for the glow builder
        private int[] _rN2;

        private UnityEngine.GameObject _liveGo;
        private UnityEngine.Mesh _liveLit, _liveGlow, _ovMesh;
        private UnityEngine.Material _mOverlay;
        private UnityEngine.Material _mFlora, _mFloraGlow;

        private const double FLORA_TILE = 32.0;

        /// <summary>Start the books: every placement's ranges are unset (-1).</summary>
        private void EditBegin(int n)
        {
            // All five arrays are sized to the placement count; a start of -1 marks a placement
            // with no verts in that builder.
            _rB0 = new int[n]; _rS0 = new int[n]; _rN0 = new int[n];
            _rS2 = new int[n]; _rN2 = new int[n];
            for (int i = 0; i < n; i++) { _rS0[i] = -1; _rS2[i] = -1; }
            _hidden.Clear();
        }

        /// <summary>One placement's range in its builder.</summary>
        private void EditRange(int i, int builder, int start, int count)
        {
            // Calls made before EditBegin, out of range, or with zero count are ignored; builder 2
            // fills the glow slots, and any other builder number fills the primary slot.
            if (_rS0 == null || i < 0 || i >= _rS0.Length || count <= 0) return;
            if (builder == 2) { _rS2[i] = start; _rN2[i] = count; return; }
            _rB0[i] = builder; _rS0[i] = start; _rN0[i] = count;
        }

        /// <summary>Take the meshes' own vertex arrays as the restorable originals; a mesh that is not readable is left out.</summary>
        private void EditMeshes(UnityEngine.Renderer lit, UnityEngine.Renderer grass, UnityEngine.Renderer glow)
        {
            // The order lit, grass, glow makes slots 0, 1 and 2 match the builder numbers stored
            // by EditRange.
            UnityEngine.Renderer[] rs = new UnityEngine.Renderer[] { lit, grass, glow };
            for (int m = 0; m < 3; m++)
            {
                _em[m] = null; _eOrig[m] = null; _eWork[m] = null;
                var mf = rs[m] != null ? rs[m].GetComponent<UnityEngine.MeshFilter>() : null;
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                _em[m] = mf.sharedMesh;
                // Mesh.vertices returns a copy, and _eWork is cloned from that copy, so collapsing
                // edits never touch the originals used by Restore.
                _eOrig[m] = _em[m].vertices;
                _eWork[m] = (UnityEngine.Vector3[])_eOrig[m].Clone();
            }
        }

        /// <summary>Forget the books, the captured vertex arrays and the live overlay.</summary>
        private void EditClear()
        {
            _rB0 = _rS0 = _rN0 = _rS2 = _rN2 = null;
            for (int m = 0; m < 3; m++) { _em[m] = null; _eOrig[m] = null; _eWork[m] = null; }
            _hidden.Clear();
            _liveGo = null; _liveLit = _liveGlow = null; _ovMesh = null; _mOverlay = null;
        }

        /// <summary>
        /// Collapse exactly the LIVE SET: every hidden placement's verts down to one
        /// point. The sent list is the WHOLE wanted set, so anything previously
        /// hidden but absent from the list is put back first, and only then are the
        /// listed placements collapsed. An empty or absent list == show all. Never
        /// rebuilds a mesh.
        /// </summary>
        public void HidePlaced(System.Collections.Generic.IList<int> idx)
        {
            // Does nothing before EditBegin or outside edit mode. With {3, 5} hidden and idx [5,
            // 7]: 3 and 5 are restored, then 5 and 7 are collapsed, so {5, 7} is left hidden.
            // Duplicate indices are skipped.
            if (_rS0 == null || !EditMode) return;
            var dirty = new bool[3];
            for (int h = 0; h < _hidden.Count; h++) Restore(_hidden[h], dirty);
            _hidden.Clear();
            if (idx != null)
                for (int j = 0; j < idx.Count; j++)
                {
                    int i = idx[j];
                    if (i < 0 || i >= _rS0.Length || _hidden.Contains(i)) continue;
                    Collapse(i, dirty);
                    _hidden.Add(i);
                }
            // Only meshes whose working array changed are uploaded.
            for (int m = 0; m < 3; m++)
                if (dirty[m] && _em[m] != null) _em[m].SetVertices(_eWork[m]);
        }

        /// <summary>Put every hidden placement back, bit for bit.</summary>
        public void ShowAllPlaced() { HidePlaced(null); }

        private void Collapse(int i, bool[] dirty)
        {
            if (_rS0[i] >= 0)
            {
                int b = _rB0[i];
                var a = _eWork[b];
                if (a != null)
                {
                    // Every vert in the range is moved onto the range's first vert, so its
                    // triangles have zero area and vanish; the loop stops at the array's end.
                    Vector3 p = a[_rS0[i]];
                    for (int t = _rS0[i]; t < _rS0[i] + _rN0[i] && t < a.Length; t++) a[t] = p;
                    dirty[b] = true;
                }
            }
            if (_rS2[i] >= 0)
            {
                var a = _eWork[2];
                if (a != null)
                {
                    Vector3 p = a[_rS2[i]];
                    for (int t = _rS2[i]; t < _rS2[i] + _rN2[i] && t < a.Length; t++) a[t] = p;
                    dirty[2] = true;
                }
            }
        }

        private void Restore(int i, bool[] dirty)
        {
            if (_rS0 == null || i < 0 || i >= _rS0.Length) return;
            if (_rS0[i] >= 0)
            {
                int b = _rB0[i];
                if (_eWork[b] != null)
                {
                    // The copy length is clamped to the array's end, mirroring the bound used by
                    // Collapse.
                    Array.Copy(_eOrig[b], _rS0[i], _eWork[b], _rS0[i],
                        Math.Min(_rN0[i], _eWork[b].Length - _rS0[i]));
                    dirty[b] = true;
                }
            }
            if (_rS2[i] >= 0 && _eWork[2] != null)
            {
                Array.Copy(_eOrig[2], _rS2[i], _eWork[2], _rS2[i],
                    Math.Min(_rN2[i], _eWork[2].Length - _rS2[i]));
                dirty[2] = true;
            }
        }

        // ---------- the live overlay -------------------------------------------------
        //
        // The listed placements, each as its whole unit at its current anchor,
        // drawn into the live overlay's own meshes; the baked meshes stay as they are.
        public void DrawLive(System.Collections.Generic.IList<int> idx,
            System.Collections.Generic.IList<Placed> placed)
        {
            // Needs a built stage with a root and the lit and glow materials; otherwise the
            // overlay is left as it was.
            if (!_built || _root == null || _mLit == null || _mGlow == null) return;
            var bl = new ValeMeshBuilder("vale-live-lit", true, true, 3);
            var bg = new ValeMeshBuilder("vale-live-glow", true, true, 3);
            // A default PhysTune is used when the layout has none.
            PhysTune pt = _L != null && _L.Phys != null ? _L.Phys : new PhysTune();
            if (idx != null && placed != null)
                for (int j = 0; j < idx.Count; j++)
                {
                    int i = idx[j];
                    if (i < 0 || i >= placed.Count || placed[i] == null) continue;
                    Placed p = placed[i];
                    // A null kind becomes the empty string, so the lookups and dictionary calls
                    // never receive null.
                    string kid = p.K ?? "";
                    KitMeshData md = Sc(kid);
                    KitMeshData mg = ScGlow(kid);
                    // A placement is skipped only when neither a main mesh nor a glow mesh
                    // resolves; maxY then comes from whichever one exists.
                    if (md == null && mg == null) continue;
                    float maxY = md != null ? md.MaxY : mg.MaxY;
                    bool soft = md != null && ClassOf(kid) == "soft";
                    float sway;
                    // Sway comes from the table if listed, else 0.08 for soft-class kinds not in
                    // NoBend, else 0. NoBend then forces 0 even over a table value.
                    if (!SwayOf.TryGetValue(kid, out sway)) sway = (ClassOf(kid) == "soft" && !NoBend.Contains(kid)) ? 0.08f : 0f;
                    if (NoBend.Contains(kid)) sway = 0f;
                    AddInstance(i, p, kid, md, mg, maxY, soft, sway, pt, bl, bg, false);
                }
            // Creates the overlay objects on first use, before the fills below need them.
            EnsureLive();
            // The margin of 2 grows the bounds by 2 units on each side, because Bounds.Expand adds
            // its amount to the total size.
            FillMesh(_liveLit, bl, MeshTopology.Triangles, 2f);
            FillMesh(_liveGlow, bg, MeshTopology.Triangles, 2f);
        }

        public void ClearLive()
        {
            // Empties the overlay meshes but keeps their objects for the next DrawLive.
            if (_liveLit != null) _liveLit.Clear();
            if (_liveGlow != null) _liveGlow.Clear();
        }

        /// <summary>The live overlay's gameObject, parented under the stage root.</summary>
        private void EnsureLive()
        {
            // Runs once; the meshes go into _owned alongside the other stage meshes.
            if (_liveGo != null) return;
            _liveGo = new UnityEngine.GameObject("vale-live");
            _liveGo.transform.SetParent(_root, false);
            _liveLit = new UnityEngine.Mesh(); _liveLit.name = "vale-live-lit";
            _liveGlow = new UnityEngine.Mesh(); _liveGlow.name = "vale-live-glow";
            _owned.Add(_liveLit); _owned.Add(_liveGlow);
            LiveRenderer("vale-live-lit", _liveLit, _mLit);
            LiveRenderer("vale-live-glow", _liveGlow, _mGlow);
        }

        /// <summary>A no-shadow/no-probe renderer child.</summary>
        private void LiveRenderer(string name, UnityEngine.Mesh mesh, UnityEngine.Material mat)
        {
            var go = new UnityEngine.GameObject(name);
            go.transform.SetParent(_liveGo.transform, false);
            go.AddComponent<UnityEngine.MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<UnityEngine.MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        private static void FillMesh(UnityEngine.Mesh m, ValeMeshBuilder b, UnityEngine.MeshTopology topo, float margin)
        {
            if (m == null) return;
            // Clearing first means an empty builder leaves an empty mesh rather than stale
            // geometry.
            m.Clear();
            if (b == null || b.Empty) return;
            // 32-bit indices are chosen when the builder's count exceeds 65535, the limit of
            // 16-bit indices.
            m.indexFormat = b.Count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            m.SetVertices(b.P);
            if (b.N != null) m.SetNormals(b.N);
            if (b.C != null) m.SetColors(b.C);
            if (b.U0 != null) m.SetUVs(0, b.U0);
            if (b.U1 != null) m.SetUVs(1, b.U1);
            if (b.U2 != null) m.SetUVs(2, b.U2);
            // Bounds are recalculated from the new vertices, then padded by the margin.
            m.SetIndices(b.I, topo, 0, true);
            if (margin > 0f) { var bd = m.bounds; bd.Expand(margin * 2f); m.bounds = bd; }
        }

        // ---------- lighting ---------------------------------------------------
        private static readonly UnityEngine.Vector3 KeyDirU;
        private static readonly UnityEngine.Vector3 RimDirU;
        private UnityEngine.Vector4 _keyCol, _rimCol, _ambCol;

        // ---------- look --------------------------------------------------------
        private UnityEngine.Vector4 _lk, _la, _lr;     // sun key / ambient / moonlight
        private UnityEngine.Vector4 _lground, _lflora; // ground + flora tints
        private UnityEngine.Vector4 _ltop, _lmid, _lhoriz; // sky
        private float _lkI, _laI, _lrI;                // the same three, as intensities
        private float _lglow;
        private float _lgrid, _lwin;
        public bool SimWeather;
        public float SimWind;
        public UnityEngine.Vector2 SimWindDir;
        public float SimMist;
        private bool _wildsShed;
        private const string SeeKeyword = "_VALE_SEE";
        private bool _seeOn;
        public bool SeeReveal;
        public bool SeeHold;
        private float _seeHoldK;
        private const float SEE_HOLD_OUT = 0.6f;
        private bool _seeHid;
        private float _seeChk;   // seconds until the next ground height check
        /// <summary>
        /// Ground height checks run every 0.125 seconds.
        /// </summary>
        private const float SEE_CHECK = 1f / 8f;
        private const float SEE_IN = 1f / 4f;
        private const float SEE_CLEAR = 1f;

        // ---------- draw ---------------------------------------------------------
        public static float FaceSign = 0f;
    }
}

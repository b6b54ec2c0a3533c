/*
 * Places design pieces on a district layout and shapes the ground beneath them. Comp.Put sizes a
 * piece from hashed draws keyed by tag and index, so the same inputs give the same piece. Put
 * rejects the piece if it falls outside allowed zones or is crowded, and otherwise records it and
 * reserves its footprint. Scatter, Circle and Along call Put using uv samplers, rings or paths.
 * Frontier wraps a Comp and carves a relief grid in local coordinates. It adds giants, flora,
 * marks, decks, basins and channels to the ground, converting z through Wz, and keeps a 6-metre
 * hash of taken discs that Fill checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Scan;
using Buddies.Cards;
using Buddies.Core;
using Buddies.Net;
using Buddies.Body;
using Buddies.UI;
using Buddies.Data;

namespace Buddies.Habitat.Kit
{
    public static partial class ValeDesign
    {
        internal sealed partial class Comp
        {
            /// <summary>
            /// Try to put one apparatus. Returns null when it does not fit.
            /// </summary>
            public Placed Put(Pc pc, double x, double z, string tag, int i, double face = -1, double? y = null, bool force = false, double sMul = 1)
            {
                // Tries counts every call, forced ones included; Rejected grows only on the two
                // refusal paths, and Why[4] singles out crowding.
                Tries++;
                // Each trait has its own draw salted by a trait name, so traits vary
                // independently. sMul applies after the lerp: S0 1, S1 2, draw 0.5, sMul 2 gives
                // scale 3.
                double sc = Lerp(pc.S0, pc.S1, U(tag, "s", i)) * sMul;
                double s = Lerp(pc.H0, pc.H1, U(tag, "h", i));
                double w = Lerp(pc.W0, pc.W1, U(tag, "w", i));

                // The radius grows with overall scale and width factor, and top with scale and
                // height factor. For example, KitR 2, sc 1.5 and w 0.8 give r 2.4, and margin is r
                // times Foot.
                double r = KitR(pc.K) * sc * w;
                double top = KitTop(pc.K) * sc * s;
                double margin = r * pc.Foot;
                // flat is passed to Crowded and also decides whether the margin is reserved as
                // ground or as body at the end.
                bool flat = Bulk(pc.K, top) == 0;

                // force skips both checks, yet the forced piece still reserves its margin below,
                // so later pieces avoid it.
                if (!force && !Allowed(pc.K, x, z, r, top)) { Rejected++; return null; }
                if (!force && Crowded(x, z, margin, flat)) { Why[4]++; Rejected++; return null; }

                // A face of zero or more is the yaw itself; any negative face draws a yaw in
                // [0,360). Tilts stay zero unless Lean is positive, and then lie in [-Lean/2,
                // Lean/2). Hue wraps and saturation clamps to [0,1].
                var it = new Placed
                {
                    K = pc.K, X = x, Z = z, Y = y, S = sc, H = s, W = w,
                    Ry = face >= 0 ? face : U(tag, "r", i) * 360.0,
                    Tx = pc.Lean > 0 ? (U(tag, "tx", i) - 0.5) * pc.Lean : 0,
                    Tz = pc.Lean > 0 ? (U(tag, "tz", i) - 0.5) * pc.Lean : 0,
                    Hue = Wrap(pc.Hue + (U(tag, "hu", i) - 0.5) * pc.HueJ),
                    Sat = Clamp01(pc.Sat + (U(tag, "sa", i) - 0.5) * pc.SatJ),
                    Bright = Lerp(pc.Br0, pc.Br1, U(tag, "br", i)),
                };

                // NoTint overrides the jittered hue and saturation after they are drawn;
                // brightness keeps its draw.
                if (pc.NoTint) { it.Hue = 0.33; it.Sat = 0; }

                // The piece is recorded and its margin reserved, so every later Crowded check sees
                // it.
                L.Placed.Add(it);
                if (flat) AddGround(x, z, margin); else AddBody(x, z, margin);
                return it;
            }

            /// <summary>
            /// Returns how many of the n requested pieces landed. The pick loop reads wts[m] for
            /// every kind in mix, so wts must be at least as long as mix.
            /// </summary>
            public int Scatter(Pc[] mix, double[] wts, Func<double, double, double[]> at, int n, string tag, int tries = 12)
            {
                int made = 0;
                double total = 0;
                // Worked pick: with weights {1,3} and a draw of 0.5, pick is 2. That fails 2<1,
                // drops to 1, then passes 1<3, choosing kind 1.
                for (int i = 0; i < wts.Length; i++) total += wts[i];

                for (int k = 0; k < n; k++)
                {
                    // Weighted pick, decorrelated from the position draw by hashing the index with a kind salt.
                    double pick = U(tag, "k", k) * total;
                    // Defaulting to the last kind covers a pick left at or above the final weight.
                    // If all weights are zero, every pick lands there.
                    int ix = mix.Length - 1;
                    for (int m = 0; m < mix.Length; m++) { if (pick < wts[m]) { ix = m; break; } pick -= wts[m]; }

                    // A crowded sample is retried at a new point rather than dropped.
                    for (int attempt = 0; attempt < tries; attempt++)
                    {
                        // k*64+attempt gives each attempt distinct draws while tries stays at 64
                        // or below. The same idx reaches Put, so a retry also redraws the piece's
                        // traits.
                        int idx = k * 64 + attempt;
                        double[] pt = at(U(tag, "u", idx), U(tag, "v", idx));
                        if (Put(mix[ix], pt[0], pt[1], tag, idx) != null) { made++; break; }
                    }
                }
                return made;
            }

            /// <summary>
            /// Single-kind form: one weight of 1, so every pick takes pc.
            /// </summary>
            public int Scatter(Pc pc, Func<double, double, double[]> at, int n, string tag, int tries = 12) =>
                Scatter(new Pc[] { pc }, new[] { 1.0 }, at, n, tag, tries);

            // uv samplers. All take u,v in [0,1) and return {x, z} in ground space.
            public Func<double, double, double[]> Disc(double cx, double cz, double r) =>
                (u, v) => { Dir(u, out var dx, out var dz); double rr = r * Math.Sqrt(v); return new[] { cx + dx * rr, cz + dz * rr }; };

            /// <summary>
            /// Interpolating the squared radius keeps density even over the annulus: r0 2, r1 4, v
            /// 0.5 gives sqrt(10), about 3.16. u sweeps the bearing from a0 to a1.
            /// </summary>
            public Func<double, double, double[]> Ring(double cx, double cz, double r0, double r1, double a0 = 0, double a1 = 1) =>
                (u, v) => { Dir(a0 + (a1 - a0) * u, out var dx, out var dz); double rr = Math.Sqrt(r0 * r0 + (r1 * r1 - r0 * r0) * v); return new[] { cx + dx * rr, cz + dz * rr }; };

            /// <summary>
            /// Linear in both axes, so samples are uniform over the rectangle.
            /// </summary>
            public Func<double, double, double[]> Rect(double x0, double z0, double x1, double z1) =>
                (u, v) => new[] { x0 + (x1 - x0) * u, z0 + (z1 - z0) * v };

            /// <summary>
            /// u picks an arc-length point; v below 0.5 puts the sample on one side, otherwise the
            /// other. The offset grows from gap at v 0.5 to gap+halfW at v 0 or 1, so v 0.25 gives
            /// gap+halfW/2 on the first side.
            /// </summary>
            public Func<double, double, double[]> Band(List<double[]> path, double gap, double halfW)
            {
                // The path length is computed once and captured, so later edits to path are not
                // reflected in it.
                double tot = Len(path);
                return (u, v) =>
                {
                    At(path, u * tot, out double x, out double z, out double dx, out double dz);
                    double l = (v < 0.5 ? -1 : 1), off = gap + Math.Abs(v - 0.5) * 2 * halfW;
                    return new[] { x + dx * off * l, z + dz * off * l };
                };
            }

            /// <summary>
            /// The ground the district is allowed to live on.
            /// </summary>
            public Func<double, double, double[]> Pad() =>
                Rect(-W.W / 2.0, W.Cz - W.D / 2.0, W.W / 2.0, W.Cz + W.D / 2.0);

            /// <summary>
            /// One ring of n at radius r starting at bearing a0, its radius jittered by up to jit metres.
            /// gapA, gapW: opens a lane on the ring. face turns each piece toward the centre.
            /// </summary>
            public int Circle(Pc pc, double cx, double cz, double r, int n, double a0, string tag, double jit = 0,
                              double gapA = -1, double gapW = 0, bool face = false, bool force = false)
            {
                // Returns the number placed; gap-skipped and rejected slots are not counted.
                int made = 0;
                for (int i = 0; i < n; i++)
                {
                    // Bearings step by 1/n from a0, matching the [0,1) bearing Dir takes in the
                    // samplers. Gap example: gapA 0.98, a 0.02 gives a distance of 0.04, so with
                    // gapW 0.05 that slot is skipped.
                    double a = a0 + (double)i / n;
                    // Distance both ways because the bearing wraps.
                    if (gapA >= 0 && Math.Abs(a - gapA - Math.Floor(a - gapA + 0.5)) < gapW) continue;
                    Dir(a, out double dx, out double dz);
                    double rr = r + J(tag, i, jit);
                    // Facing uses the vector back toward the centre. The ring index i keys the
                    // piece's draws, and force passes straight to Put.
                    if (Put(pc, cx + dx * rr, cz + dz * rr, tag, i, face ? FaceDeg(-dx, -dz) : -1, force: force) != null) made++;
                }
                return made;
            }

            /// <summary>Regular placements along a path between two normalized arc-length points.</summary>
            public int Along(Pc pc, List<double[]> path, double step, double jit, string tag, double f0 = 0, double f1 = 1, double off = 0)
            {
                double tot = Len(path);
                int made = 0, i = 0;
                // The 1e-9 slack keeps the end point when the span is an exact multiple of step:
                // tot 10, step 2.5 gives five placements. step must be positive for the loop to
                // end.
                for (double d = f0 * tot; d <= f1 * tot + 1e-9; d += step, i++)
                {
                    At(path, d, out double x, out double z, out double tx, out double tz);
                    // The offset is applied along the direction At returns, so a constant off
                    // shifts every piece the same way relative to the path.
                    double o = off + J(tag, i, jit);
                    if (Put(pc, x + tx * o, z + tz * o, tag, i) != null) made++;
                }
                return made;
            }

            /// <summary>
            /// Open the landform this build will sit on.
            /// </summary>
            public LandBuild LandBegin(LandSpec spec)
            {
                // The build reaches this Comp's zone tests and reservations only through the
                // delegates set next, so they must be assigned before any build step uses them.
                var b = new LandBuild(S, spec, T, W);
                // FreeFor asks as kind "giant" with top 99 and tests crowding as a non-flat body.
                b.FreeFor = (x, z, r) => Allowed("giant", x, z, r, 99) && !Crowded(x, z, r, false);
                b.KeepOut = (x, z, r, bulk) => Keep(x, z, r, bulk);
                b.KeepSegOut = (x0, z0, x1, z1, r, bulk) => KeepSeg(x0, z0, x1, z1, r, bulk);
                b.Claim = (x, z, r) => Claim(x, z, r);
                b.KeepStrip();
                b.KeepArrival();
                // The heart applies only if Heart was called earlier, so it must precede LandBegin
                // to affect the land.
                if (L.Heart != null) b.Heart(L.Heart[0], L.Heart[1]);
                // GroundAt and LandEnd read Land, so LandEnd needs LandBegin to have run first.
                Land = b;
                return b;
            }

            /// <summary>Finish the land build and hand its ground to the layout.</summary>
            public void LandEnd() { Land.Finish(); L.Ground = Land.G; }

            /// <summary>
            /// Height reads as zero until a land build exists.
            /// </summary>
            public double GroundAt(double x, double z) => Land == null ? 0 : ValeLand.Height(Land.G, x, z);
            public void Heart(double x, double z) { L.Heart = new[] { x, z }; }
            public void Pond(double x, double z, double r) { L.Pond = new[] { x, z, r }; }

            /// <summary>
            /// Meadows stop at 16; further calls are ignored without notice.
            /// </summary>
            public void Meadow(double x, double z, double r, double h = 1) { if (L.Meadows.Count < 16) L.Meadows.Add(new[] { x, z, r, h }); }

            public void Slot(string bp, double x, double z)
            {
                // Slots are capped at 16 the same way.
                if (L.Slots.Count < 16) L.Slots.Add(new SlotHint { Bp = bp, X = x, Z = z });
            }

            /// <summary>Authored view. A home view replaces the home; any other joins up to eight bookmarks.</summary>
            public void View(string name, double theta, double phi, double radius, double tx, double ty, double tz, bool home = false)
            {
                var b = new LayoutView
                {
                    Name = name, Theta = ValeLayoutJson.WrapPi(theta), Phi = phi, Radius = radius,
                    Tx = tx, Ty = ty, Tz = tz
                };
                if (home) L.Home = b; else if (L.Bookmarks.Count < 8) L.Bookmarks.Add(b);
            }
        }

        internal sealed partial class Frontier
        {
            /// <summary>
            /// Frontier keeps its own relief grid R in local coordinates and writes results into
            /// the land build's ground G.
            /// </summary>
            public readonly Comp C;
            public readonly ValeRelief R;
            public readonly LandBuild Land;
            public readonly ValeGround G;
            /// <summary>
            /// Cz is the world z of the district centre, so local z plus Cz is world z. Local x
            /// needs no shift.
            /// </summary>
            public readonly double Cz, M;
            public readonly int Family;
            /// <summary>
            /// 64 by 64 cell classes (DRY, SHORE, WET), built on the first Fill.
            /// </summary>
            byte[] _wet;
            /// <summary>
            /// Filled totals pieces placed by Fill across calls.
            /// </summary>
            public int Filled, Pruned;
            /// <summary>
            /// DenPiece scales a piece so its reference height times the scale reaches at least
            /// this value.
            /// </summary>
            public const double HEADROOM = 3.3;
            /// <summary>
            /// Fill filters only on Where values 0, 1 and 2, so ANY (3) accepts every cell.
            /// </summary>
            public const int DRY = 0, SHORE = 1, WET = 2, ANY = 3;
            /// <summary>
            /// Only WADE_U is read in this class: it widens each giant's keep-out beyond its
            /// claimed radius.
            /// </summary>
            const double PAD_U = 1,
                REACH_U = 4.454545454545454,
                WADE_U = 0.6;
            /// <summary>
            /// Taken discs {x, z, r}, bucketed by the 6-metre cell of their centre.
            /// </summary>
            readonly Dictionary<long, List<double[]>> _hash = new Dictionary<long, List<double[]>>();
            /// <summary>
            /// Indices into G.Giants of giants created through Fill.
            /// </summary>
            readonly List<int> _fillG = new List<int>();

            public Frontier(Comp c, string tag, int family)
            {
                // LandBegin must run before G is read, because the ground comes from the new
                // build. The relief is sized to the world's width and depth around Cz.
                C = c; Cz = c.W.Cz; M = c.Mx; Family = family;
                var spec = Quiet(family);
                Land = c.LandBegin(spec);
                G = Land.G;
                G.BindWorld(c.W);
                R = new ValeRelief(c.S, tag, c.W.W, c.W.D, Cz);
            }

            /// <summary>
            /// Every feature range and odds value is zero, so the land build asks for no random
            /// features of its own.
            /// </summary>
            static LandSpec Quiet(int family) => new LandSpec
            {
                Hills = new LandRange(0, 0),
                Hollows = new LandRange(0, 0),
                Ridges = new LandRange(0, 0),
                Terraces = new LandRange(0, 0),
                Swells = new LandRange(0, 0),
                Puddles = new LandRange(0, 0),
                Landmarks = new LandRange(0, 0),
                Groves = new LandRange(0, 0),
                Mixed = new LandRange(0, 0),
                Minis = new LandRange(0, 0),
                Floaters = new LandRange(0, 0),
                Arches = new LandRange(0, 0),
                Spires = new LandRange(0, 0),
                Upfalls = new LandRange(0, 0),
                RimPondOdds = 0, StreamOdds = 0, Family = family,
            };

            public double Wx(double lx) => lx;
            public double Wz(double lz) => lz + Cz;

            /// <summary>
            /// Folds kinds 15 to 31 onto lower kinds when FrontierOldKinds is set: for example 23
            /// becomes 8 and 30 becomes 2; other kinds pass through.
            /// </summary>
            static int OldKind(int k) => k switch
            {
                15 or 16 or 17 => 9,
                18 or 19 or 21 or 24 => 8,
                20 or 22 => 7,
                23 => 8,
                25 or 26 or 27 or 28 or 29 => 0,
                30 => 2,
                31 => 1,
                _ => k,
            };

            /// <summary>
            /// One far site piece. r is the foot radius, canopy the overhang, h its height, shape its variant, rot its facing.
            /// </summary>
            public void Giant(int kind, double x, double z, double r, double canopy, double h, int shape, double rot, double span)
            {
                // Giants stop at 256. Extra calls are dropped before any keep or claim, so they
                // reserve nothing.
                if (G.Giants.Count >= 256) return;
                int k = ValeDesign.FrontierOldKinds ? OldKind(kind) : kind;
                double zc = Wz(z);
                // The variant comes from the family and the low three bits of shape.
                int vr = GroundGiant.Var(Family, shape & 7);
                // For kinds below 15, except 11 and view-only kinds, a found frame overrides the
                // passed sizes.
                if (k < 15 && k != 11 && !GroundGiant.ViewOnly(k))
                {
                    var fr = ValeGiants.Frame(k, vr, canopy);
                    if (fr != null)
                    {
                        if (k == 5)
                        {
                            // Kind 5 takes its radius from the frame's trunk-to-height ratio:
                            // Trunk 0.5, H 4, h 8 gives r 1, and canopy drops to zero.
                            r = h * fr.Trunk / fr.H; canopy = 0;
                        }
                        else if (GroundGiant.TwoFeet(k))
                        {
                            // Two-foot kinds are raised until the gap clears 2.7: GapH 0.3 at h 6
                            // gives only 1.8, so h becomes 9.
                            if (fr.GapH * h < 2.7) h = 2.7 / fr.GapH;
                            span = fr.Span * h; r = fr.FootR * h;
                        }
                        else if (GroundGiant.OneDisc(k)) { r = fr.Trunk * h; canopy = fr.Canopy * h; }
                    }
                }
                // Row: kind, x, world z, radius, canopy, height, 0, variant, wrapped yaw, span.
                G.Giants.Add(new[] { (double)k, x, zc, r, canopy, h, 0, vr, ValeLayoutJson.WrapPi(rot), span });
                // A radius of zero or less reserves nothing; otherwise the keep-out is WADE_U
                // wider than the claim.
                if (r > 0) { C.Keep(x, zc, r + WADE_U, 1); C.Claim(x, zc, r); }
            }

            /// <summary>
            /// Place one piece at height h, sized by its frame's own foot and canopy.
            /// </summary>
            public void Piece(int kind, double x, double z, double h, int shape, double rot)
            {
                var fr = FrontierFrames.Giant(kind, shape);
                // Without a frame the piece still goes down, with radius 0.3 and no canopy.
                if (fr == null) { Giant(kind, x, z, 0.3, 0, h, shape, rot, 0); return; }
                Giant(kind, x, z, h * fr.Trunk, h * fr.Canopy, h, shape, rot, kind == 17 ? h * fr.Span : 0);
                // Kind 17 stands on two feet, one each side of x,z along the yaw direction at
                // FootDx*h. Each foot gets its own keep, claim and hash disc 0.5 wider than the
                // foot.
                if (kind == 17)
                {
                    ValeLand.RotDir(ValeLayoutJson.WrapPi(rot), out double rx, out double rz);
                    double dx = fr.FootDx * h, fr0 = fr.FootR * h;
                    for (int sd = -1; sd <= 1; sd += 2)
                    {
                        double gx = x + rx * dx * sd, gz = z + rz * dx * sd;
                        C.Keep(gx, Wz(gz), fr0 + WADE_U, 1); C.Claim(gx, Wz(gz), fr0);
                        Take(gx, gz, fr0 + 0.5);
                    }
                }
            }

            /// <summary>The extent the scatter must reserve around a site piece.</summary>
            public static double Extent(int kind, int shape, double h)
            {
                var fr = FrontierFrames.Giant(kind, shape);
                // Half the larger frame dimension, scaled, plus 0.8: W 4, D 6, h 2 gives 6.8.
                // Without a frame it is 0.3h.
                return fr != null ? 0.5 * Math.Max(fr.W, fr.D) * h + 0.8 : 0.3 * h;
            }

            public static double NatH(int kind, int shape, double k)
            {
                var fr = FrontierFrames.Giant(kind, shape);
                // The frame's natural height times k, or 4k without a frame.
                return (fr == null ? 4f : fr.Natural) * k;
            }

            public double DenPiece(int kind, double x, double z, double fx, double fz, double hMin, int shape, int markKind)
            {
                var fr = FrontierFrames.Giant(kind, shape);
                double fl = Math.Sqrt(fx * fx + fz * fz);
                // A zero facing falls back to +x so the division below stays defined.
                if (fl < 1e-9) { fx = 1; fz = 0; fl = 1; }
                fx /= fl; fz /= fl;
                // Reference height: gap height for kind 17, roof height otherwise, and 0.5 without
                // a frame.
                double ry = fr != null ? (kind == 17 ? fr.GapH : fr.RoofY) : 0.5;
                // With ry 0.5 the scale is 6.6 unless hMin is larger. ry is floored at 0.1, which
                // caps this term at 33.
                double s = Math.Max(hMin, HEADROOM / Math.Max(0.1, ry));
                double gx = fr != null ? fr.DenX * s : 0;
                // Mirrored shapes flip the sideways den offset.
                double gz = fr != null ? fr.DenZ * s * (FrontierFrames.Mirrored(shape) ? -1 : 1) : 0;
                double r = fr != null ? fr.DenR * s : 2.5;
                // The piece is shifted back along the facing by gx and sideways by gz, so the den
                // point x,z ends up at the frame's den offset.
                double tx = x - fx * gx + fz * gz, tz = z - fz * gx - fx * gz;
                Piece(kind, tx, tz, s, shape, ValeDesign.RotOf(fx, fz));
                Mark(markKind, x, z, Math.Max(1.5, r));
                // The den disc is reserved 1.5 beyond its radius.
                Take(x, z, r + 1.5);
                // The tower's own footprint, so a keep near it cannot sit on the shaft.
                Take(tx, tz, (fr != null ? fr.Trunk * s : 1) + 0.5);
                return s;
            }

            public void Floater(double x, double z, double lift, double size, int shape, double rot)
            {
                if (G.Giants.Count >= 256) return;
                // Floaters go in as kind 12 with zero radius and canopy, lift in the height slot,
                // 1 in the seventh slot and size last. They make no keep or claim.
                G.Giants.Add(new[] { 12.0, x, Wz(z), 0.0, 0.0, lift, 1.0, GroundGiant.Var(Family, shape & 7),
                    ValeLayoutJson.WrapPi(rot), size });
            }

            public void Flora(int kind, double x, double z, double s, double rot, int shape)
            {
                // Flora is capped at 2000, marks at 32 and decks at 8; extra calls are ignored.
                if (G.Flora.Count >= 2000) return;
                G.Flora.Add(new[] { (double)kind, x, Wz(z), s, ValeLayoutJson.WrapPi(rot), GroundGiant.Var(Family, shape & 7) });
            }

            public void Mark(int kind, double x, double z, double r)
            {
                if (G.Marks.Count < 32) G.Marks.Add(new[] { (double)kind, x, Wz(z), r });
            }

            /// <summary>A walkable top bridging a channel end to end.</summary>
            public void Deck(double ax, double az, double bx, double bz, double w, double za, double zb, double sag, int form)
            {
                // Only the endpoint z values are shifted to world; za and zb are stored as given.
                if (G.Decks.Count < 8) G.Decks.Add(new[] { ax, Wz(az), bx, Wz(bz), w, za, zb, sag, (double)form });
            }

            public void Fill(string tag, params Item[] items)
            {
                // Wetness is classified once, from the relief as it stands at the first Fill.
                // Later carving does not change the classes.
                if (_wet == null) Wetness();
                for (int ii = 0; ii < items.Length; ii++)
                {
                    var it = items[ii];
                    int put = 0, tries = 0;
                    string key = "fill." + tag + "." + ii;
                    // Each item gets at most 30 tries per wanted piece, so N 10 allows 300 tries.
                    // It stops as soon as N are placed.
                    while (put < it.N && tries < it.N * 30)
                    {
                        int t = tries++;
                        // Samples stay 2 metres inside each edge of the relief, centred on the
                        // local origin.
                        double lx = (R.U(key + "x", t) - 0.5) * (R.W - 4);
                        double lz = (R.U(key + "z", t) - 0.5) * (R.D - 4);
                        int c = R.CellOf(lx, lz);
                        if (c < 0 || !R.InFoot(lx, lz, 2)) continue;
                        byte w = _wet[c];
                        // Where 0, 1 and 2 require that exact class; any other value skips this
                        // filter.
                        if (it.Where == 0 && w != 0) continue;
                        if (it.Where == 1 && w != 1) continue;
                        if (it.Where == 2 && w != 2) continue;
                        if (R.CellGrade(c) > it.Slope) continue;
                        double y = R.CellH(c);
                        if (y < it.ZMin || y > it.ZMax) continue;
                        if (it.Mask != null && !it.Mask(lx, lz)) continue;
                        // Vegetation clumps when asked: thresholded low-frequency noise.
                        if (it.Clump > 0)
                        {
                            // Noise at 0.35 gives a zero argument to Smooth. The draw passes with
                            // probability gate squared, which thins the low-noise areas.
                            double gate = ValeRelief.Smooth((R.Noise(lx, lz, it.Clump, 900 + it.Salt) - 0.35) * 2.2);
                            if (R.U(key + "c", t) > gate * gate) continue;
                        }
                        double sv = it.S0 + (it.S1 - it.S0) * R.U(key + "s", t);
                        // RadOf, when present, sizes the reservation from the drawn size and the
                        // count placed so far.
                        double rr = it.RadOf != null ? it.RadOf(sv, put) : it.Rad;
                        if (rr > 0 && !Free(lx, lz, rr)) continue;
                        // A piece with positive radius is tested against zones as a tall body (top
                        // 99) at half its radius, never below 0.4.
                        if (!C.Allowed("giant", Wx(lx), Wz(lz), Math.Max(0.4, rr * 0.5), rr > 0 ? 99 : 0)) continue;
                        int first = G.Giants.Count;
                        it.Fn(lx, lz, sv, put);
                        // Every giant added by Fn during this placement is recorded, however many
                        // there are.
                        for (int i = first; i < G.Giants.Count; i++) _fillG.Add(i);
                        // Reserving right after placement lets later tries within this same Fill
                        // avoid the new piece.
                        if (rr > 0) Take(lx, lz, rr);
                        put++;
                    }
                    Filled += put;
                }
            }

            public void Take(double x, double z, double r)
            {
                // A disc is stored only under its centre's cell; Free makes up for this by
                // scanning neighbouring cells.
                long k = Key(x, z);
                if (!_hash.TryGetValue(k, out var l)) _hash[k] = l = new List<double[]>();
                l.Add(new[] { x, z, r });
            }

            public bool Clear(double x, double z, double r) => Free(x, z, r);

            bool Free(double x, double z, double r)
            {
                int cx = (int)Math.Floor(x / 6.0), cz = (int)Math.Floor(z / 6.0);
                // The extra 12 metres finds any stored disc of radius up to 12 whose centre lies
                // in a farther cell. For r 3 the reach is 3, a 7 by 7 block.
                int reach = (int)Math.Ceiling((r + 12.0) / 6.0);
                for (int gx = cx - reach; gx <= cx + reach; gx++)
                {
                    for (int gz = cz - reach; gz <= cz + reach; gz++)
                    {
                        // The key is built the same way as in Key.
                        if (!_hash.TryGetValue(((long)gx << 32) ^ (uint)gz, out var list)) continue;
                        foreach (var o in list)
                        {
                            double dx = x - o[0], dz = z - o[1], rr = r + o[2];
                            // The test is strict, so discs that only touch count as free.
                            if (dx * dx + dz * dz < rr * rr) return false;
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// The x cell fills the high 32 bits; the uint cast keeps a negative z cell from
            /// sign-extending over them.
            /// </summary>
            static long Key(double x, double z) =>
                ((long)(int)Math.Floor(x / 6.0) << 32) ^ (uint)(int)Math.Floor(z / 6.0);

            void Wetness()
            {
                // The current relief is pushed into the ground first, so the levels and UnderUsual
                // see its present shape.
                G.Relief = R.ToRelief();
                var levels = ValeLand.Levels.Of(G);
                _wet = new byte[4096];
                // A cell is WET when UnderUsual holds at its centre, converted to world z.
                for (int i = 0; i < 4096; i++)
                    if (ValeLand.UnderUsual(G, levels, R.CX[i], Wz(R.CZ[i]), 0.05)) _wet[i] = WET;

                // A dry cell beside a wet one is shore.
                for (int row = 0; row < 64; row++)
                {
                    for (int col = 0; col < 64; col++)
                    {
                        int i = row * 64 + col;
                        if (_wet[i] != DRY) continue;
                        // Only the four edge neighbours count, so a diagonal wet cell does not
                        // make shore. Only WET neighbours are tested, so new SHORE cells do not
                        // spread.
                        bool shore = (col > 0 && _wet[i - 1] == WET) || (col < 63 && _wet[i + 1] == WET)
                                     || (row > 0 && _wet[i - 64] == WET) || (row < 63 && _wet[i + 64] == WET);
                        if (shore) _wet[i] = SHORE;
                    }
                }
            }

            public void Cut(double[] p, Func<double, double> fl, double floorW, double wallW, double strata, double jag, int salt)
            {
                // Floors narrower than 8 reserve the whole polyline; wider floors reserve a single
                // lane from the path start to PathAt(p, LawnH).
                if (floorW < 8) Lane(p, floorW / 2 + 0.5);
                else
                {
                    PathAt(p, 0, out double sx, out double sz);
                    PathAt(p, LawnH, out double ex, out double ez);
                    Lane(sx, sz, ex, ez, floorW / 2);
                }
                // The length is floored so along/len stays defined on a zero-length path.
                double len = Math.Max(1e-9, ValeRelief.PolyLen(p));
                for (int i = 0; i < 4225; i++)
                {
                    double d = ValeRelief.PolyDist(p, R.X[i], R.Z[i], out double along);
                    if (jag > 0) d += jag * R.Fbm(R.X[i], R.Z[i], 9, salt, 2);
                    // t runs from 0 at the floor edge to 1 at the top of the wall; points beyond
                    // the wall are left alone.
                    double t = (d - floorW / 2) / wallW;
                    if (t >= 1) continue;
                    // Squaring eases the wall: t 0.5 becomes 0.25.
                    t = ValeRelief.PowQ(ValeRelief.Clamp01(t), 2);
                    double floor = fl(ValeRelief.Clamp01(along / len));
                    // Floor 2, height 10, t 0.25 gives 4.
                    double h = floor + (R.H[i] - floor) * t;
                    // Strata quantise downward from the floor: with strata 1.5, a rise of 2.0
                    // becomes 1.5.
                    if (strata > 0 && t < 1) h = floor + Math.Floor((h - floor) / strata) * strata;
                    // Cutting only lowers the ground, so overlapping cuts keep the deeper result.
                    if (h < R.H[i]) R.H[i] = h;
                }
            }

            public void Lane(double x0, double z0, double x1, double z1, double r)
            {
                double len = ValeRelief.Dist(x0, z0, x1, z1);
                // Discs go at most 3 metres apart: a length of 10 gives n 4, so five discs.
                int n = Math.Max(1, (int)Math.Ceiling(len / 3));
                for (int i = 0; i <= n; i++)
                {
                    double t = (double)i / n;
                    Take(x0 + (x1 - x0) * t, z0 + (z1 - z0) * t, r);
                }
                // The world keep-out uses bulk 0, unlike channels, which use -1 and 1.
                C.KeepSeg(x0, Wz(z0), x1, Wz(z1), r, 0);
            }

            public void Lane(double[] p, double r)
            {
                // Each pair of consecutive points becomes one lane segment.
                for (int i = 0; i + 3 < p.Length; i += 2) Lane(p[i], p[i + 1], p[i + 2], p[i + 3], r);
            }

            public void Notch(double x0, double z0, double x1, double z1, double w, double top)
            {
                // The floor ramps from the ground height at the start to top at the end.
                double start = R.At(x0, z0);
                double len = ValeRelief.Dist(x0, z0, x1, z1);
                if (len < 1e-9) return;
                var seg = new[] { x0, z0, x1, z1 };
                Lane(x0, z0, x1, z1, w / 2 + 1);
                for (int i = 0; i < 4225; i++)
                {
                    double d = ValeRelief.PolyDist(seg, R.X[i], R.Z[i], out double along);
                    // The argument is 1 at half the width and falls to 0 two metres beyond it.
                    double k = ValeRelief.Smooth((w / 2 + 2 - d) / 2);
                    if (k <= 0) continue;
                    double floor = start + (top - start) * ValeRelief.Clamp01(along / len);
                    double h = R.H[i] * (1 - k) + floor * k;
                    // Only lowers, like Cut.
                    if (h < R.H[i]) R.H[i] = h;
                }
            }

            public void Way(double x0, double z0, double x1, double z1, double w, double h0, double h1, double blend)
            {
                double len = ValeRelief.Dist(x0, z0, x1, z1);
                if (len < 1e-9) return;
                var seg = new[] { x0, z0, x1, z1 };
                Lane(x0, z0, x1, z1, w / 2 + 1);
                for (int i = 0; i < 4225; i++)
                {
                    double d = ValeRelief.PolyDist(seg, R.X[i], R.Z[i], out double along);
                    // Unlike Notch, the blend always applies, so a Way can raise the ground as
                    // well as lower it.
                    double k = ValeRelief.Smooth((w / 2 + blend - d) / blend);
                    if (k <= 0) continue;
                    double h = h0 + (h1 - h0) * ValeRelief.Clamp01(along / len);
                    R.H[i] = R.H[i] * (1 - k) + h * k;
                }
            }

            public void Spur(double x0, double z0, double h0, double x1, double z1, double h1, double w, double side)
            {
                double len = ValeRelief.Dist(x0, z0, x1, z1);
                if (len < 1e-9) return;
                var seg = new[] { x0, z0, x1, z1 };
                Lane(x0, z0, x1, z1, w / 2 + 1);
                for (int i = 0; i < 4225; i++)
                {
                    double d = ValeRelief.PolyDist(seg, R.X[i], R.Z[i], out double along);
                    // Beyond the half width the ridge falls by side per metre: side 0.5 at 4
                    // metres out gives 2 below the crest line.
                    double h = h0 + (h1 - h0) * ValeRelief.Clamp01(along / len) - Math.Max(0, d - w / 2) * side;
                    // Only raises, so a spur never digs.
                    if (h > R.H[i]) R.H[i] = h;
                }
            }

            public void Blocks(ReliefMask m, double cell, double step, int levels, double scale, int salt)
            {
                for (int i = 0; i < 4225; i++)
                {
                    if (!m(R.X[i], R.Z[i])) continue;
                    // Snaps each point to the centre of its block, measured from -Span, so every
                    // point in a block shares one noise sample.
                    double bx = (Math.Floor((R.X[i] + R.Span) / cell) + 0.5) * cell - R.Span;
                    double bz = (Math.Floor((R.Z[i] + R.Span) / cell) + 0.5) * cell - R.Span;
                    // Worked: noise 0.5 with 4 levels gives (0.8-0.3)*4 = 2, which is then clamped
                    // to [0, levels-1].
                    int level = (int)Math.Floor((R.Noise(bx, bz, scale, salt) * 1.6 - 0.3) * levels);
                    if (level < 0) level = 0;
                    if (level >= levels) level = levels - 1;
                    R.H[i] += level * step;
                }
            }

            public double MeanGrade(int c)
            {
                // Averages the grade over the cell and up to eight neighbours, so a corner cell
                // averages four.
                int row = c / 64, col = c % 64;
                double sum = 0;
                int n = 0;
                for (int dr = -1; dr <= 1; dr++)
                {
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        int rr = row + dr, cc = col + dc;
                        if (rr < 0 || cc < 0 || rr >= 64 || cc >= 64) continue;
                        sum += R.CellGrade(rr * 64 + cc);
                        n++;
                    }
                }
                return sum / n;
            }

            public static void PathAt(double[] p, double t, out double x, out double z)
            {
                // t is clamped, so values outside [0,1] snap to the path ends.
                double want = ValeRelief.Clamp01(t) * ValeRelief.PolyLen(p);
                double run = 0;
                x = p[0];
                z = p[1];
                for (int i = 0; i + 3 < p.Length; i += 2)
                {
                    double seg = ValeRelief.Dist(p[i], p[i + 1], p[i + 2], p[i + 3]);
                    // The final segment takes any overshoot, and a zero-length segment yields its
                    // start. Example: points (0,0),(4,0),(4,3) at t 0.5 land at (3.5,0).
                    if (run + seg >= want || i + 4 >= p.Length)
                    {
                        double f = seg > 1e-9 ? ValeRelief.Clamp01((want - run) / seg) : 0;
                        x = p[i] + (p[i + 2] - p[i]) * f;
                        z = p[i + 1] + (p[i + 3] - p[i + 1]) * f;
                        return;
                    }
                    run += seg;
                }
            }

            public static void PathNormal(double[] p, double t, out double nx, out double nz)
            {
                // A central difference over 0.02 of the path length each side, clamped at the
                // ends, gives the direction.
                PathAt(p, Math.Max(0, t - 0.02), out double ax, out double az);
                PathAt(p, Math.Min(1, t + 0.02), out double bx, out double bz);
                double dx = bx - ax, dz = bz - az;
                double len = Math.Sqrt(dx * dx + dz * dz);
                if (len < 1e-9) { nx = 0; nz = 1; return; }
                // The tangent is turned a quarter turn to (-dz, dx); a degenerate span returns
                // (0,1).
                nx = -dz / len;
                nz = dx / len;
            }

            public int Basin(double x, double z, double rx, double rz, double depth, double usual, int liq)
            {
                int ix = G.Basins.Count;
                // At most 12 basins; returns -1 when full, otherwise the new index.
                if (ix >= 12) return -1;
                // Rows have 7 values, or 8 when a liquid is given; slot 6 starts at -1.
                G.Basins.Add(liq != 0
                    ? new[] { x, Wz(z), rx, rz, depth, usual, -1, liq }
                    : new[] { x, Wz(z), rx, rz, depth, usual, -1 });
                return ix;
            }

            public void Liq(int bi, int liq)
            {
                if (bi < 0 || bi >= G.Basins.Count) return;
                double[] old = G.Basins[bi];
                // The row is rebuilt at 7 or 8 values, so setting liq to 0 drops the liquid slot.
                // An index out of range is ignored.
                var b = new double[liq != 0 ? 8 : 7];
                for (int i = 0; i < 7; i++) b[i] = old[i];
                if (liq != 0) b[7] = liq;
                G.Basins[bi] = b;
            }

            public int Channel(double[] p, double w, double depth, int liq, int to)
            {
                // At most 4 channels, and p needs at least two points; otherwise returns -1.
                if (G.Channels.Count >= 4 || p == null || p.Length < 4) return -1;
                // Points are clamped 1 metre inside the relief bounds and z is converted to world.
                double hx = R.W / 2 - 1, hz = R.D / 2 - 1;
                var pts = new List<double[]>();
                for (int i = 0; i + 1 < p.Length; i += 2)
                    pts.Add(new[] { Math.Max(-hx, Math.Min(hx, p[i])), Wz(Math.Max(-hz, Math.Min(hz, p[i + 1]))) });
                // Polylines with more than 32 points are passed through ValeGen.Resample.
                if (pts.Count > 32) pts = ValeGen.Resample(pts, 31);
                var flat = new double[pts.Count * 2];
                for (int i = 0; i < pts.Count; i++) { flat[2 * i] = pts[i][0]; flat[2 * i + 1] = pts[i][1]; }
                // A dry channel gets a ford at its midpoint.
                int ford = liq == 0 && pts.Count >= 3 ? pts.Count / 2 : -1;
                double rise = 0;
                if (ford >= 0)
                {
                    // A dry channel gets a minimum depth. Its ford rise is 0.55*depth - 0.25, so
                    // depth 2 gives 0.85.
                    const double minDepth = 1.2722222222222226;
                    if (depth < minDepth) depth = minDepth;
                    rise = 0.55 * depth - 0.25;
                }
                G.Channels.Add(new GroundChannel
                {
                    Pts = flat, W = w, Depth = depth, From = -1, To = to, FordAt = ford, FordRise = rise, Liq = liq
                });
                double keep = w * 0.5 + 1.5;
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    // Two keep-outs per segment: bulk -1 at keep and bulk 1 one metre wider. For w
                    // 4 that is 3.5 and 4.5.
                    C.KeepSeg(pts[i][0], pts[i][1], pts[i + 1][0], pts[i + 1][1], keep, -1);
                    C.KeepSeg(pts[i][0], pts[i][1], pts[i + 1][0], pts[i + 1][1], keep + 1, 1);
                }
                // Take works in local coordinates, so Cz is subtracted back from the stored world
                // z.
                for (int i = 0; i < pts.Count; i++) Take(pts[i][0], pts[i][1] - Cz, keep);
                return G.Channels.Count - 1;
            }

            /// <summary>
            /// Each site kind uses its own mark kind (0 to 3) and reserves a hash disc wider than
            /// its mark: +2 for a site, +1.5 for a den or cave, and a fixed 4.5 around a camp's
            /// radius of 3.
            /// </summary>
            public void Site(double x, double z, double r) { Mark(0, x, z, r); Take(x, z, r + 2); }
            public void Den(double x, double z, double r) { Mark(1, x, z, r); Take(x, z, r + 1.5); }
            public void Camp(double x, double z) { Mark(2, x, z, 3); Take(x, z, 4.5); }
            public void Cave(double x, double z, double r) { Mark(3, x, z, r); Take(x, z, r + 1.5); }
        }
    }
}

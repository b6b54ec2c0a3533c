/*
 * Keeps one shared inventory of what blocks walking on a simulation's ground: keepout discs from
 * loose objects, arena scenery and other layers, wall segments grouped under homes, and water
 * reported by the ground layer. Rebuild refills the inventory and compares it with a stored
 * signature, so a change marks the cached nav grid dirty and NavGrid rasterizes it again on the
 * next read. Walking checks, goal deflection, placement of things and residents, pocket closing
 * and split tests all read these same arrays. Most entry points go through Fresh, which builds the
 * inventory once before first use. Positions are in unit space, and radii and distances are in
 * span units, so every offset is multiplied by the world's span before it is compared.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The ground the buddies walk on: one keepout disc per grounded thing and per
    /// scenery piece, wall segments grouped under their homes, and the water the
    /// ground reports solid. Walking checks, destination deflection, placement of
    /// things and residents, pocket closing and the nav grid all read this one
    /// inventory.
    /// </summary>
    public static class World2DFoot
    {
        /// <summary>The dispenser's keepout radius.</summary>
        public const double DISPENSER_R = 1.42;
        /// <summary>The easel's keepout radius.</summary>
        public const double EASEL_R = 2.7;
        /// <summary>The plush's keepout radius.</summary>
        public const double PLUSH_R = 0.21;
        /// <summary>A finished cairn's keepout radius.</summary>
        public const double CAIRN_R = 1.55;

        /// <summary>The buddies' default hitbox radius.</summary>
        public const double BUDDY_R = 1d;

        /// <summary>The default number of goal deflection passes.</summary>
        public const int DEFLECT_PASSES = 4;

        /// <summary>Extra clearance a deflected goal keeps past a keepout.</summary>
        public const double RIM_MARGIN = 0.25;

        /// <summary>The arrival tolerance.</summary>
        public const double ARRIVE_U = 0.22;

        /// <summary>Clearance between a placed thing and another keepout.</summary>
        public const double OBJ_CLEAR = 0.3;

        /// <summary>
        /// Object kind codes this file knows. KindR gives any other kind a keepout of 0, and
        /// Rebuild skips such objects, so they never block.
        /// </summary>
        private const int KIND_DISPENSER = 7;
        private const int KIND_PLUSH = 11;
        private const int KIND_EASEL = 12;
        private const int KIND_CAIRN = 16;

        /// <summary>The index <see cref="InsideRes"/> returns for water.</summary>
        private const int FOOT_WATER = 268435456;

        /// <summary>
        /// Side of the square nav grid. Every grid array here has GRID*GRID bytes, stored row-major
        /// at r*GRID+c, and cell centres sit at (c+0.5)/GRID in unit space.
        /// </summary>
        private const int GRID = 64;
        /// <summary>
        /// Upper bound on stored scenery discs. SetScenery drops any input past it.
        /// </summary>
        private const int MAX_SCENERY = 512;

        /// <summary>Source of the nav grid stamps.</summary>
        private static long _navSeq;
        /// <summary>
        /// Per-thread scratch buffers for NavScratch, CutsGround and CutFlood. Each thread
        /// allocates its own on first use, so concurrent callers never share them. _cutGen is the
        /// current flood generation: a cell counts as seen when _cutSeen holds that generation, so
        /// the buffer does not need clearing between floods.
        /// </summary>
        [ThreadStatic] private static byte[] _cutNav, _cutMark;
        [ThreadStatic] private static int[] _cutQueue, _cutSeen, _cutRing;
        [ThreadStatic] private static int _cutGen;

        /// <summary>The keepout cap for a site that is not finished.</summary>
        private static double SiteCap(FootLayer f)
        {
            // Subtracts the body radius and the margins that Goal and AtRadius add, so an
            // unfinished site's keepout plus those margins totals at most 3.4. With the default
            // BuddyR of 1, the cap is 3.4 - 1 - 0.25 - 0.22 - 0.05 = 1.88.
            return 3.4 - f.BuddyR - RIM_MARGIN - ARRIVE_U - 0.05;
        }

        // ---- the inventory -------------------------------------------------------

        /// <summary>The simulation's ground, created on first use.</summary>
        public static FootLayer Of(ValeShared v)
        {
            if (v == null) return null;
            // The layer is created lazily and stored on the shared state, so every caller holding
            // the same ValeShared sees one inventory.
            return v.Foot ?? (v.Foot = new FootLayer());
        }

        /// <summary>The same ground through a body's world.</summary>
        public static FootLayer Of(World w)
        {
            if (w == null || w.Shared == null) return null;
            return Of(w.Shared);
        }

        /// <summary>Stores the arena's scenery discs (x, y, r per disc) with their
        /// names, the buddy hitbox and the deflection budget, then settles the
        /// world on the new ground.</summary>
        public static int SetScenery(ValeShared v, IList<double[]> discs, IList<string> names,
            double buddyR, int deflectPasses)
        {
            if (v == null) return 0;
            FootLayer f = Of(v);
            int n = 0;
            // Input past MAX_SCENERY is ignored. n counts only accepted discs, so the tails of the
            // new arrays can hold unused entries, and SN bounds every later read.
            int cnt = discs != null ? Math.Min(discs.Count, MAX_SCENERY) : 0;
            double[] sx = new double[cnt], sy = new double[cnt], sr = new double[cnt];
            string[] nm = new string[cnt];
            for (int i = 0; i < cnt; i++)
            {
                // A disc is skipped when it is null, has fewer than three values, is not finite,
                // or has a radius outside (0, 64]. Skipped discs leave no gap in the stored
                // arrays.
                double[] d = discs[i]; if (d == null || d.Length < 3) continue;
                if (!Js.IsFinite(d[0]) || !Js.IsFinite(d[1]) || !Js.IsFinite(d[2])) continue;
                if (d[2] <= 0 || d[2] > 64) continue;
                sx[n] = Js.Clamp01(d[0]); sy[n] = Js.Clamp01(d[1]); sr[n] = d[2];
                string nm0 = names != null && i < names.Count ? names[i] : null;
                // A missing or empty name becomes "rock", which is also the name What falls back
                // to.
                nm[n] = string.IsNullOrEmpty(nm0) ? "rock" : nm0; n++;
            }
            f.SX = sx; f.SY = sy; f.SR = sr; f.SName = nm; f.SN = n;
            // A non-finite hitbox falls back to BUDDY_R. Finite values are clamped to [0, 4], so 5
            // becomes 4 and -1 becomes 0.
            f.BuddyR = Js.IsFinite(buddyR) ? (buddyR < 0 ? 0 : buddyR > 4 ? 4 : buddyR) : BUDDY_R;
            // The deflection budget is clamped to [1, 16], so Goal always runs at least one pass.
            f.DeflectPasses = deflectPasses < 1 ? 1 : (deflectPasses > 16 ? 16 : deflectPasses);
            // SigN = -1 makes Fresh rebuild and makes the disc signature compare unequal. NavDirty
            // drops the cached raster. Settle then rebuilds at once and moves anything the new
            // scenery now covers.
            f.NavDirty = true; f.SigN = -1;
            return Settle(v, true);
        }

        /// <summary>The number of scenery discs stored.</summary>
        public static int SceneryCount(ValeShared v)
        {
            FootLayer f = v != null ? v.Foot : null;
            return f == null ? 0 : f.SN;
        }

        /// <summary>The keepout radius for a thing kind (0 = none).</summary>
        public static double KindR(int kind)
        {
            switch (kind)
            {
                case KIND_DISPENSER: return DISPENSER_R;
                case KIND_EASEL: return EASEL_R;
                case KIND_PLUSH: return PLUSH_R;
                case KIND_CAIRN: return CAIRN_R;
                default: return 0;
            }
        }

        /// <summary>The keepout of a structure's site this turn, graded by its
        /// stage and capped by <see cref="SiteCap"/> until finished. 0 when there
        /// is no structure, no blueprint or the blueprint is a path.</summary>
        public static double SiteR(ValeShared v, Structure st)
        {
            if (st == null) return 0;
            BlueprintSpec sp = World2DBuild.Of(st.Bp);
            if (sp == null || sp.Key == "path") return 0;
            // The stage is clamped to 0..3 and the blueprint radius is scaled by stage/3. For sp.R
            // = 3 this gives 0, 1, 2 or 3. Below stage 3 the value is capped by SiteCap, so with
            // the default BuddyR stage 2 gives 1.88 instead of 2.
            int stg = st.Stage < 0 ? 0 : (st.Stage > 3 ? 3 : st.Stage);
            double r = sp.R * stg / 3.0;
            if (stg < 3)
            {
                double cap = SiteCap(Of(v));
                if (r > cap) r = cap;
            }
            return r > 0 ? r : 0;
        }

        /// <summary>One object's keepout this turn: a site's own grade, else its
        /// kind's table.</summary>
        private static double ObjectR(ValeShared v, int i, WorldObject o)
        {
            // Only cairn-kind objects can be sites. A cairn linked to a structure uses that
            // structure's graded keepout, which can be 0 and is then skipped by Rebuild. An
            // unlinked cairn uses CAIRN_R.
            if (o.Kind == KIND_CAIRN)
            {
                int st = World2DBuild.StructureOfSite(v, i);
                if (st >= 0) return SiteR(v, v.Structures[st]);
            }
            return KindR(o.Kind);
        }

        private static bool IsSite(ValeShared v, int i) { return World2DBuild.StructureOfSite(v, i) >= 0; }

        // ---- the layers ----------------------------------------------------------

        /// <summary>Appends a disc.</summary>
        internal static void AddDisc(FootLayer f, double x, double y, double r, int src)
        {
            // Goes through Add, so the stored keepout P is the disc radius plus the BuddyR current
            // at the time of the call.
            Add(f, x, y, r, src);
        }

        /// <summary>Appends a wall segment with its radius and keepout.</summary>
        internal static void AddWall(FootLayer f, double ax, double ay, double bx, double by,
            double r, double p, int src)
        {
            // All seven wall arrays grow together by doubling, so any wall index is valid in each
            // of them. Precondition: the arrays start with a nonzero length, since doubling a
            // count of 0 gives 0.
            if (f.WN == f.WAX.Length)
            {
                int c = f.WN * 2;
                Array.Resize(ref f.WAX, c); Array.Resize(ref f.WAY, c);
                Array.Resize(ref f.WBX, c); Array.Resize(ref f.WBY, c);
                Array.Resize(ref f.WR, c); Array.Resize(ref f.WP, c); Array.Resize(ref f.WSrc, c);
            }
            f.WAX[f.WN] = ax; f.WAY[f.WN] = ay; f.WBX[f.WN] = bx; f.WBY[f.WN] = by;
            // WR is the wall's own radius, read by InsideRaw and InsideObj. WP is the keepout a
            // body centre must stay outside, read by InsideRes, StepOk, Goal, AtRadius and the nav
            // raster. src is handed back to Hearth.FootWhat by What.
            f.WR[f.WN] = r; f.WP[f.WN] = p; f.WSrc[f.WN] = src; f.WN++;
        }

        /// <summary>Appends a home: a body within radius rU of (x,y) may be walled by
        /// the segments [s0,s1).</summary>
        internal static void AddHome(FootLayer f, double x, double y, double rU, int s0, int s1)
        {
            // Homes grow by doubling like the other layers. Their segment ranges are half-open
            // indices into the wall arrays. HR is in span units, and Rasterize also closes the
            // whole home disc on the nav grid.
            if (f.HN == f.HX.Length)
            {
                int c = f.HN * 2;
                Array.Resize(ref f.HX, c); Array.Resize(ref f.HY, c); Array.Resize(ref f.HR, c);
                Array.Resize(ref f.HS0, c); Array.Resize(ref f.HS1, c);
            }
            f.HX[f.HN] = x; f.HY[f.HN] = y; f.HR[f.HN] = rU;
            f.HS0[f.HN] = s0; f.HS1[f.HN] = s1; f.HN++;
        }

        /// <summary>Squared scaled distance from a point to its clamped foot on wall j;
        /// the foot is returned in (qx,qy).</summary>
        private static double WallD2(FootLayer f, int j, double span, double px, double py,
            out double qx, out double qy)
        {
            // Projects the point onto the segment in unit space and clamps t to [0,1], so the foot
            // stays on the segment. A zero-length wall degenerates to its first endpoint. Example:
            // wall (0,0)-(1,0), point (0.5,0.1), span 10 gives t = 0.5, foot (0.5,0), and a result
            // of (0.1*10)^2 = 1.
            double ax = f.WAX[j], ay = f.WAY[j];
            double dx = f.WBX[j] - ax, dy = f.WBY[j] - ay;
            double l2 = dx * dx + dy * dy;
            double t = l2 > 0 ? ((px - ax) * dx + (py - ay) * dy) / l2 : 0;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            qx = ax + dx * t; qy = ay + dy * t;
            double xl = (px - qx) * span, yl = (py - qy) * span;
            return xl * xl + yl * yl;
        }

        /// <summary>Whether (x,y) lies within home h's radius plus reach.</summary>
        private static bool NearHome(FootLayer f, int h, double span, double x, double y, double reach)
        {
            // Compares in span units, with reach widening the home's radius. A point exactly on
            // the limit counts as outside.
            double xl = (x - f.HX[h]) * span, yl = (y - f.HY[h]) * span;
            double lim = f.HR[h] + reach;
            return xl * xl + yl * yl < lim * lim;
        }

        /// <summary>Squared scaled distance between two segments; 0 on a strict
        /// proper crossing.</summary>
        private static double SegSegD2(double span, double p0x, double p0y, double p1x, double p1y,
            double ax, double ay, double bx, double by)
        {
            // c0 and c1 give the sides of a and b relative to the first segment, and c2 and c3
            // give the sides of p0 and p1 relative to the second. Strictly opposite signs in both
            // pairs mean a proper crossing. Otherwise the closest approach of two non-crossing
            // segments lies at an endpoint of one of them, so the four endpoint-to-segment
            // distances suffice. Touching or collinear cases fall through to that path, where an
            // endpoint lying on the other segment yields 0.
            double d1x = p1x - p0x, d1y = p1y - p0y, d2x = bx - ax, d2y = by - ay;
            double c0 = d1x * (ay - p0y) - d1y * (ax - p0x), c1 = d1x * (by - p0y) - d1y * (bx - p0x);
            double c2 = d2x * (p0y - ay) - d2y * (p0x - ax), c3 = d2x * (p1y - ay) - d2y * (p1x - ax);
            if (((c0 > 0 && c1 < 0) || (c0 < 0 && c1 > 0)) && ((c2 > 0 && c3 < 0) || (c2 < 0 && c3 > 0))) return 0;
            double q = PtSeg2(span, p0x, p0y, ax, ay, bx, by);
            double t;
            if ((t = PtSeg2(span, p1x, p1y, ax, ay, bx, by)) < q) q = t;
            if ((t = PtSeg2(span, ax, ay, p0x, p0y, p1x, p1y)) < q) q = t;
            if ((t = PtSeg2(span, bx, by, p0x, p0y, p1x, p1y)) < q) q = t;
            return q;
        }

        /// <summary>Squared point-to-segment distance, scaled.</summary>
        private static double PtSeg2(double span, double px, double py,
            double ax, double ay, double bx, double by)
        {
            // The same clamped projection as WallD2, taking explicit endpoints instead of a wall
            // index.
            double dx = bx - ax, dy = by - ay;
            double l2 = dx * dx + dy * dy;
            double t = l2 > 0 ? ((px - ax) * dx + (py - ay) * dy) / l2 : 0;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            double xl = (px - ax - dx * t) * span, yl = (py - ay - dy * t) * span;
            return xl * xl + yl * yl;
        }

        public static int WallCount(ValeShared v)
        {
            FootLayer f = v != null ? v.Foot : null;
            return f == null ? 0 : f.WN;
        }

        /// <summary>
        /// Reads the raw arrays without checks. v.Foot must exist and j must be below WallCount.
        /// </summary>
        public static void Wall(ValeShared v, int j, out double ax, out double ay,
            out double bx, out double by, out double p, out int src)
        {
            FootLayer f = v.Foot;
            ax = f.WAX[j]; ay = f.WAY[j]; bx = f.WBX[j]; by = f.WBY[j];
            p = f.WP[j]; src = f.WSrc[j];
        }

        private static void Add(FootLayer f, double x, double y, double r, int src)
        {
            // Disc arrays grow by doubling, with the same nonzero-start precondition as the wall
            // arrays.
            if (f.N == f.X.Length)
            {
                int c = f.N * 2;
                Array.Resize(ref f.X, c); Array.Resize(ref f.Y, c);
                Array.Resize(ref f.R, c); Array.Resize(ref f.P, c); Array.Resize(ref f.Src, c);
            }
            // P is the radius plus BuddyR at the time of adding. A change to BuddyR therefore
            // reaches existing discs only through the next Rebuild.
            f.X[f.N] = x; f.Y[f.N] = y; f.R[f.N] = r; f.P[f.N] = r + f.BuddyR;
            f.Src[f.N] = src; f.N++;
        }

        /// <summary>Rebuilds the inventory: grounded objects, scenery, wilds, hearth
        /// walls and craft discs, then compares the nav signature and marks the nav
        /// grid dirty when anything moved.</summary>
        public static void Rebuild(ValeShared v)
        {
            if (v == null) return;
            FootLayer f = Of(v);
            // Only the counts are reset. Array entries past the new counts are stale and are never
            // read, because every loop is bounded by N, WN or HN.
            f.N = 0;
            f.WN = 0;
            f.HN = 0;
            List<WorldObject> objs = v.Objects;
            if (objs != null)
            {
                for (int i = 0; i < objs.Count; i++)
                {
                    WorldObject o = objs[i];
                    // Absent, carried and held objects do not block the ground.
                    if (o == null || !o.Present || o.Carried || i == v.Held) continue;
                    if (!Js.IsFinite(o.X) || !Js.IsFinite(o.Y)) continue;
                    double r = ObjectR(v, i, o);
                    if (r <= 0) continue;
                    // An object for which Hearth.ThingInWay reports true, tested at its
                    // body-widened radius, gets no disc.
                    if (v.Hearth != null && Hearth.ThingInWay(v, o.X, o.Y, r + f.BuddyR))
                        continue;
                    Add(f, o.X, o.Y, r, i);
                }
            }
            // per-arena scenery, in scene order, src=-1-i
            for (int i = 0; i < f.SN; i++) Add(f, f.SX[i], f.SY[i], f.SR[i], -1 - i);
            // The other layers append after the objects and scenery. Wall segments and homes come
            // only from Hearth.FootWalls.
            if (v.Wilds != null) Wilds.FootDiscs(v, f);
            if (v.Hearth != null) Hearth.FootWalls(v, f);
            if (v.Craft != null) Craft.FootDiscs(v, f);

            // the disc signature: any change marks the nav grid dirty
            bool discsSame = f.SigN == f.N;
            if (f.SigX.Length < f.N)
            {
                // Growing the signature arrays always counts as a change.
                int c = Math.Max(f.N, f.SigX.Length * 2);
                Array.Resize(ref f.SigX, c); Array.Resize(ref f.SigY, c); Array.Resize(ref f.SigP, c);
                discsSame = false;
            }
            for (int i = 0; i < f.N; i++)
            {
                double nx, ny, np;
                NavDisc(v, f, i, out nx, out ny, out np);
                // Every entry is still written after the first difference, so the signature is
                // fully current when this loop ends.
                if (discsSame && (f.SigX[i] != nx || f.SigY[i] != ny || f.SigP[i] != np))
                    discsSame = false;
                f.SigX[i] = nx; f.SigY[i] = ny; f.SigP[i] = np;
            }
            if (!discsSame) { f.SigN = f.N; f.NavDirty = true; }

            bool wallsSame = f.SigWN == f.WN;
            // Each wall takes four slots, c to c+3, holding its endpoints. Reallocation discards
            // the old contents, so it always counts as a change.
            if (f.SigW.Length < f.WN * 4) { f.SigW = new double[Math.Max(f.WN * 4, f.SigW.Length * 2)]; wallsSame = false; }
            for (int j = 0; j < f.WN; j++)
            {
                int c = j * 4;
                if (wallsSame && (f.SigW[c] != f.WAX[j] || f.SigW[c + 1] != f.WAY[j]
                    || f.SigW[c + 2] != f.WBX[j] || f.SigW[c + 3] != f.WBY[j])) wallsSame = false;
                f.SigW[c] = f.WAX[j]; f.SigW[c + 1] = f.WAY[j];
                f.SigW[c + 2] = f.WBX[j]; f.SigW[c + 3] = f.WBY[j];
            }
            if (!wallsSame) { f.SigWN = f.WN; f.NavDirty = true; }

            // The stamp is -1 when there is no ground layer, so adding or removing the ground also
            // dirties the nav grid.
            int stamp = v.Ground != null ? Ground.WayStamp(v) : -1;
            if (stamp != f.SigGround) { f.SigGround = stamp; f.NavDirty = true; }
        }

        private static bool AnyFoot(ValeShared v, FootLayer f)
        {
            // True when any obstacle source exists. Callers skip all keepout work when it is
            // false, and NavGrid then returns the base grid unchanged.
            return f.N > 0 || f.WN > 0 || v.Ground != null;
        }

        /// <summary>The nav grid's own disc: an unlocked object's disc is centred on
        /// its grid cell and widened by half a cell diagonal; every other disc is
        /// taken as it stands.</summary>
        private static void NavDisc(ValeShared v, FootLayer f, int i, out double cx, out double cy, out double rr)
        {
            // A non-negative src marks an object disc. Scenery and layer discs have negative src
            // and are taken as stored.
            int src = f.Src[i];
            if (src >= 0 && src < v.Objects.Count && !v.Objects[src].Locked)
            {
                // Snapping to the cell centre means the raster changes only when the object
                // crosses into another cell. Widening by half a cell diagonal, in span units,
                // covers any position inside that cell. Example: span 64 with GRID 64 makes a cell
                // 1 span unit wide, so the widening is about 0.707.
                cx = (World2D.Idx(f.X[i], GRID) + 0.5) / GRID;
                cy = (World2D.Idx(f.Y[i], GRID) + 0.5) / GRID;
                rr = f.P[i] + v.Span / GRID * 0.7071067811865476;
                return;
            }
            cx = f.X[i];
            cy = f.Y[i];
            rr = f.P[i];
        }

        /// <summary>The ground, rebuilt first if it was never built.</summary>
        private static FootLayer Fresh(ValeShared v)
        {
            // SigN is negative only before the first Rebuild and after SetScenery. Later changes
            // to objects are not picked up here, so callers that need them must call Rebuild or
            // Settle.
            FootLayer f = Of(v);
            if (f.SigN < 0) Rebuild(v);
            return f;
        }

        public static int Count(ValeShared v)
        {
            FootLayer f = v != null ? v.Foot : null;
            return f == null ? 0 : f.N;
        }

        public static void Disc(ValeShared v, int i, out double x, out double y, out double r,
            out double p, out int src)
        {
            FootLayer f = v.Foot;
            // Reads the raw arrays without checks. v.Foot must exist and i must be below Count.
            x = f.X[i]; y = f.Y[i]; r = f.R[i]; p = f.P[i]; src = f.Src[i];
        }

        public static double BuddyROf(ValeShared v)
        {
            FootLayer f = v != null ? v.Foot : null;
            return f == null ? BUDDY_R : f.BuddyR;
        }

        /// <summary>The first keepout a resident at (x,y) stands in: a disc index,
        /// N + wall index, <see cref="FOOT_WATER"/>, or -1 when free.</summary>
        private static int InsideRes(ValeShared v, FootLayer f, double x, double y)
        {
            // Returns the first hit in this order, not the nearest: discs, then walls of homes
            // whose radius contains the point, then water. Wall hits are offset by N, so disc and
            // wall indices share one range.
            double sp = v.Span;
            for (int i = 0; i < f.N; i++)
            {
                double dx = (x - f.X[i]) * sp, dy = (y - f.Y[i]) * sp;
                if (dx * dx + dy * dy < f.P[i] * f.P[i]) return i;
            }
            for (int h = 0; h < f.HN; h++)
            {
                if (!NearHome(f, h, sp, x, y, 0)) continue;
                for (int j = f.HS0[h]; j < f.HS1[h]; j++)
                {
                    double qx, qy;
                    if (WallD2(f, j, sp, x, y, out qx, out qy) < f.WP[j] * f.WP[j]) return f.N + j;
                }
            }
            if (v.Ground != null && Ground.SolidAt(v, x, y)) return FOOT_WATER;
            return -1;
        }

        /// <summary>The first keepout a thing of radius selfR at (x,y) overlaps,
        /// ignoring the discs of object self; same encoding as
        /// <see cref="InsideRes"/>.</summary>
        private static int InsideObj(ValeShared v, FootLayer f, double x, double y, int self, double selfR)
        {
            // Uses each disc's own radius R, not P, plus selfR and OBJ_CLEAR. Walls use WR in the
            // same way. Example: a plush (0.21) needs its centre at least 1.42 + 0.21 + 0.3 = 1.93
            // span units from a dispenser's centre.
            double sp = v.Span;
            for (int i = 0; i < f.N; i++)
            {
                // A negative self skips no disc. OpenForThing passes int.MinValue for exactly
                // this.
                if (self >= 0 && f.Src[i] == self) continue;
                double dx = (x - f.X[i]) * sp, dy = (y - f.Y[i]) * sp;
                double lim = f.R[i] + selfR + OBJ_CLEAR;
                if (dx * dx + dy * dy < lim * lim) return i;
            }
            for (int h = 0; h < f.HN; h++)
            {
                if (!NearHome(f, h, sp, x, y, selfR + OBJ_CLEAR)) continue;
                for (int j = f.HS0[h]; j < f.HS1[h]; j++)
                {
                    double qx, qy;
                    double lim = f.WR[j] + selfR + OBJ_CLEAR;
                    if (WallD2(f, j, sp, x, y, out qx, out qy) < lim * lim) return f.N + j;
                }
            }
            if (v.Ground != null && Ground.SolidAt(v, x, y)) return FOOT_WATER;
            return -1;
        }

        public static bool OpenFor(ValeShared v, double x, double y)
        {
            if (v == null) return true;
            // The grid is tested first. A missing layer means no keepouts, and no rebuild is
            // triggered here, so the result reflects the inventory as last built.
            if (!World2D.IsOpen(v.Grid, x, y)) return false;
            FootLayer f = v.Foot;
            return f == null || InsideRes(v, f, x, y) < 0;
        }

        public static bool OpenForThing(ValeShared v, double x, double y, int kind)
        {
            if (v == null) return true;
            if (!World2D.IsOpen(v.Grid, x, y)) return false;
            FootLayer f = v.Foot;
            // int.MinValue means no disc is excluded as the thing's own.
            return f == null || InsideObj(v, f, x, y, int.MinValue, KindR(kind)) < 0;
        }

        public static bool InsideAny(ValeShared v, double x, double y)
        {
            FootLayer f = v != null ? v.Foot : null;
            // Keepouts and water only, with no grid test. The result is false when the layer was
            // never created.
            return f != null && InsideRes(v, f, x, y) >= 0;
        }

        /// <summary>Whether (x,y) is within margin of any disc's or wall's own
        /// radius.</summary>
        public static bool InsideRaw(ValeShared v, double x, double y, double margin)
        {
            // Uses the own radii R and WR with no BuddyR. It scans every wall rather than only
            // walls near a home, and it ignores water.
            FootLayer f = v != null ? v.Foot : null;
            if (f == null) return false;
            double sp = v.Span;
            for (int i = 0; i < f.N; i++)
            {
                double dx = (x - f.X[i]) * sp, dy = (y - f.Y[i]) * sp;
                double lim = f.R[i] + margin;
                if (dx * dx + dy * dy < lim * lim) return true;
            }
            for (int j = 0; j < f.WN; j++)
            {
                double qx, qy;
                double lim = f.WR[j] + margin;
                if (WallD2(f, j, sp, x, y, out qx, out qy) < lim * lim) return true;
            }
            return false;
        }

        /// <summary>Whether a step from (x0,y0) to (x1,y1) is allowed: it may not go
        /// deeper into any keepout, nor from dry ground onto water.</summary>
        public static bool StepOk(ValeShared v, double x0, double y0, double x1, double y1)
        {
            // Only a step that ends inside a keepout and gets closer to it is rejected. A body
            // that already overlaps a keepout can walk out but not in. Example: for a disc with P
            // = 2, a body at distance 1.5 may step to 1.8 but not to 1.2. Squared distances are
            // compared directly.
            FootLayer f = Fresh(v);
            double sp = v.Span;
            for (int i = 0; i < f.N; i++)
            {
                double dx1 = (x1 - f.X[i]) * sp, dy1 = (y1 - f.Y[i]) * sp;
                double d1 = dx1 * dx1 + dy1 * dy1;
                if (d1 < f.P[i] * f.P[i])
                {
                    double dx0 = (x0 - f.X[i]) * sp, dy0 = (y0 - f.Y[i]) * sp;
                    if (d1 < dx0 * dx0 + dy0 * dy0) return false;
                }
            }
            for (int h = 0; h < f.HN; h++)
            {
                // Only walls of homes whose radius contains the destination are checked, each with
                // the same "not deeper" rule as the discs.
                if (!NearHome(f, h, sp, x1, y1, 0)) continue;
                for (int j = f.HS0[h]; j < f.HS1[h]; j++)
                {
                    double qx, qy;
                    double d1 = WallD2(f, j, sp, x1, y1, out qx, out qy);
                    if (d1 < f.WP[j] * f.WP[j] && d1 < WallD2(f, j, sp, x0, y0, out qx, out qy)) return false;
                }
            }
            // A body already on water may keep moving, but a step from dry ground onto water is
            // refused.
            if (v.Ground != null && Ground.SolidAt(v, x1, y1) && !Ground.SolidAt(v, x0, y0)) return false;
            return true;
        }

        /// <summary>Whether the straight line is open on the grid, over the ground,
        /// and clear of every keepout it does not start inside.</summary>
        public static bool LineClear(ValeShared v, byte[] grid, double x0, double y0, double x1, double y1)
        {
            // The grid line test comes first. With no shared state, it is the only test.
            if (!World2DNav.LineOpen(grid, x0, y0, x1, y1)) return false;
            if (v == null) return true;
            if (v.Ground != null && !Ground.LineClear(v, x0, y0, x1, y1)) return false;
            FootLayer f = Fresh(v);
            if (f.N == 0 && f.WN == 0) return true;
            double sp = v.Span;
            // The endpoints are scaled into span units once, so the projection below works
            // directly against keepouts in span units.
            double ax = x0 * sp, ay = y0 * sp, bx = x1 * sp, by = y1 * sp;
            double dx = bx - ax, dy = by - ay;
            double l2 = dx * dx + dy * dy;
            for (int i = 0; i < f.N; i++)
            {
                double cx = f.X[i] * sp, cy = f.Y[i] * sp;
                double p2 = f.P[i] * f.P[i];
                double sx = ax - cx, sy = ay - cy;
                // A keepout that contains the start is skipped, so a body standing inside one can
                // still plan a way out.
                if (sx * sx + sy * sy < p2) continue;
                // t picks the point on the segment closest to the disc centre, clamped to the
                // segment. The line is blocked when that point lies within P.
                double t = l2 > 0 ? ((cx - ax) * dx + (cy - ay) * dy) / l2 : 0;
                if (t < 0) t = 0; else if (t > 1) t = 1;
                double ex = ax + dx * t - cx, ey = ay + dy * t - cy;
                if (ex * ex + ey * ey < p2) return false;
            }
            for (int h = 0; h < f.HN; h++)
            {
                double hr = f.HR[h];
                // A home is skipped when the line never comes within its radius of the home's
                // centre.
                if (PtSeg2(sp, f.HX[h], f.HY[h], x0, y0, x1, y1) >= hr * hr) continue;
                for (int j = f.HS0[h]; j < f.HS1[h]; j++)
                {
                    double p2 = f.WP[j] * f.WP[j];
                    double qx, qy;
                    // A wall whose keepout already holds the start is skipped, matching the disc
                    // rule above.
                    if (WallD2(f, j, sp, x0, y0, out qx, out qy) < p2) continue;
                    if (SegSegD2(sp, x0, y0, x1, y1, f.WAX[j], f.WAY[j], f.WBX[j], f.WBY[j]) < p2) return false;
                }
            }
            return true;
        }

        /// <summary>Moves a destination that lies inside a keepout out to where a
        /// resident can stand, pushing away from the keepouts (towards (fx,fy) when
        /// the push has no direction) and snapping to the nearest free cell if that
        /// fails. Returns true when the target was changed.</summary>
        public static bool Goal(ValeShared v, ref double tx, ref double ty, double fx, double fy)
        {
            if (v == null || !Js.IsFinite(tx) || !Js.IsFinite(ty)) return false;
            FootLayer f = Fresh(v);
            // Returns false, with the target untouched, when there are no keepouts or the target
            // is already free.
            if (!AnyFoot(v, f) || InsideRes(v, f, tx, ty) < 0) return false;
            double sp = v.Span;
            double x = tx, y = ty;
            // In each pass, every disc and wall the point lies within keep = keepout + RIM_MARGIN
            // of pushes it away, weighted by its penetration. The summed push moves the point in
            // unit space. Example: one disc with P = 2 at (0.5,0.5), span 20, target (0.55,0.5):
            // the distance is 1, so the push is 1.25 and x becomes 0.6125, exactly at keep. The
            // next pass finds no hits and stops.
            for (int pass = 0; pass < f.DeflectPasses; pass++)
            {
                double px = 0, py = 0;
                int hits = 0;
                for (int i = 0; i < f.N; i++)
                {
                    double keep = f.P[i] + RIM_MARGIN;
                    double ex = (x - f.X[i]) * sp, ey = (y - f.Y[i]) * sp;
                    double d2 = ex * ex + ey * ey;
                    if (d2 < keep * keep)
                    {
                        double d = Math.Sqrt(d2), ux, uy;
                        Away(f, i, sp, ex, ey, d, fx, fy, out ux, out uy);
                        px += ux * (keep - d);
                        py += uy * (keep - d);
                        hits++;
                    }
                }
                // Unlike InsideRes, deflection scans every wall, not just walls near a home.
                for (int j = 0; j < f.WN; j++)
                {
                    double qx, qy;
                    double keep = f.WP[j] + RIM_MARGIN;
                    double d2 = WallD2(f, j, sp, x, y, out qx, out qy);
                    if (d2 < keep * keep)
                    {
                        double d = Math.Sqrt(d2), ux, uy;
                        WallAway(f, j, sp, x, y, qx, qy, d, fx, fy, out ux, out uy);
                        px += ux * (keep - d);
                        py += uy * (keep - d);
                        hits++;
                    }
                }
                if (hits == 0) break;
                x += px / sp;
                y += py / sp;
            }

            // push the last deepest overlap out to its rim
            int disc = -1;
            double worst = 1e-9;
            for (int i = 0; i < f.N; i++)
            {
                double keep = f.P[i] + RIM_MARGIN;
                double ex = (x - f.X[i]) * sp, ey = (y - f.Y[i]) * sp;
                double depth = keep - Math.Sqrt(ex * ex + ey * ey);
                if (depth > worst) { worst = depth; disc = i; }
            }
            int wall = -1;
            for (int j = 0; j < f.WN; j++)
            {
                double qx, qy;
                double depth = f.WP[j] + RIM_MARGIN - Math.Sqrt(WallD2(f, j, sp, x, y, out qx, out qy));
                // A wall replaces the chosen disc only when it is strictly deeper, so a disc wins
                // a tie.
                if (depth > worst) { worst = depth; wall = j; disc = -1; }
            }
            if (wall >= 0)
            {
                double qx, qy, ux, uy;
                double d = Math.Sqrt(WallD2(f, wall, sp, x, y, out qx, out qy));
                double keep = f.WP[wall] + RIM_MARGIN;
                WallAway(f, wall, sp, x, y, qx, qy, d, fx, fy, out ux, out uy);
                // The point goes to keep beyond the wall's foot along the away direction,
                // converted back to unit space.
                x = qx + ux * keep / sp;
                y = qy + uy * keep / sp;
            }
            else if (disc >= 0)
            {
                double keep = f.P[disc] + RIM_MARGIN;
                double ex = (x - f.X[disc]) * sp, ey = (y - f.Y[disc]) * sp;
                double ux, uy;
                Away(f, disc, sp, ex, ey, Math.Sqrt(ex * ex + ey * ey), fx, fy, out ux, out uy);
                x = f.X[disc] + ux * keep / sp;
                y = f.Y[disc] + uy * keep / sp;
            }
            x = World2D.ClampWall(x);
            y = World2D.ClampWall(y);
            // If the deflected point is closed on the grid or still blocked, possibly by another
            // keepout, the original target is snapped to the nearest free cell instead. If that
            // also fails, the method returns false and tx, ty keep their values.
            if (!World2D.IsOpen(v.Grid, x, y) || InsideRes(v, f, x, y) >= 0)
            {
                x = tx;
                y = ty;
                if (!SnapRes(v, f, ref x, ref y)) return false;
            }
            tx = x;
            ty = y;
            return true;
        }

        /// <summary>The unit direction away from wall j; on the wall itself, the
        /// wall's normal on the side of (fx,fy).</summary>
        private static void WallAway(FootLayer f, int j, double span, double x, double y,
            double qx, double qy, double d, double fx, double fy, out double ux, out double uy)
        {
            // Off the wall, the direction runs from the foot to the point. On the wall it is the
            // segment's normal on the side of (fx,fy). A zero-length or non-finite wall falls back
            // to +x, because the negated comparison also rejects NaN.
            if (d > 1e-9)
            {
                ux = (x - qx) * span / d;
                uy = (y - qy) * span / d;
                return;
            }
            double dx = f.WBX[j] - f.WAX[j], dy = f.WBY[j] - f.WAY[j];
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (!(len > 0))
            {
                ux = 1; uy = 0;
                return;
            }
            double nx = -dy / len, ny = dx / len;
            if ((fx - qx) * nx + (fy - qy) * ny < 0) { nx = -nx; ny = -ny; }
            ux = nx; uy = ny;
        }

        /// <summary>The unit direction away from disc i; at its centre, towards
        /// (fx,fy), else +x.</summary>
        private static void Away(FootLayer f, int i, double span, double ex, double ey, double d,
            double fx, double fy, out double ux, out double uy)
        {
            // Away from the centre when the point is off it. At the centre it points towards
            // (fx,fy), and it falls back to +x when (fx,fy) is the centre too.
            if (d > 1e-9)
            {
                ux = ex / d; uy = ey / d;
                return;
            }
            double gx = (fx - f.X[i]) * span, gy = (fy - f.Y[i]) * span;
            double gl = Math.Sqrt(gx * gx + gy * gy);
            if (gl > 1e-9)
            {
                ux = gx / gl; uy = gy / gl;
                return;
            }
            ux = 1; uy = 0;
        }

        /// <summary>The arrival radius at (x,y): baseU, widened by how far a keepout
        /// the spot lies in would hold a body off it.</summary>
        public static double AtRadius(ValeShared v, double x, double y, double baseU)
        {
            FootLayer f = v != null ? v.Foot : null;
            // Reads the inventory as last built, without Fresh, and ignores water.
            if (f == null || (f.N == 0 && f.WN == 0)) return baseU;
            double best = baseU;
            double sp = v.Span;
            for (int i = 0; i < f.N; i++)
            {
                double dx = (x - f.X[i]) * sp, dy = (y - f.Y[i]) * sp;
                double d2 = dx * dx + dy * dy;
                if (d2 < f.P[i] * f.P[i])
                {
                    // This is how far Goal would move the spot to reach the keepout's rim, plus
                    // the arrival tolerance and a small slack. Example: P = 2 and a distance of 1
                    // give 2 + 0.25 - 1 + 0.22 + 0.05 = 1.52. The largest such value wins, and the
                    // result never drops below baseU.
                    double r = f.P[i] + RIM_MARGIN - Math.Sqrt(d2) + ARRIVE_U + 0.05;
                    if (r > best) best = r;
                }
            }
            for (int j = 0; j < f.WN; j++)
            {
                double qx, qy;
                double d2 = WallD2(f, j, sp, x, y, out qx, out qy);
                if (d2 < f.WP[j] * f.WP[j])
                {
                    double r = f.WP[j] + RIM_MARGIN - Math.Sqrt(d2) + ARRIVE_U + 0.05;
                    if (r > best) best = r;
                }
            }
            return best;
        }

        /// <summary>Moves (x,y) to the centre of the nearest open inner grid cell a
        /// resident can stand in.</summary>
        private static bool SnapRes(ValeShared v, FootLayer f, ref double x, ref double y)
        {
            // Scans every inner cell, leaving out the border rows and columns. A byte of 0 means
            // open. Distance is measured in unit space to the cell centre. InsideRes runs only for
            // cells nearer than the best so far, and the strict comparison keeps the first cell in
            // row-major order on ties. The result is false when the grid is missing or has the
            // wrong size, or when no cell qualifies, and x, y are then unchanged.
            byte[] grid = v.Grid;
            if (grid == null || grid.Length != GRID * GRID) return false;
            int best = -1;
            double bestD = double.MaxValue;
            for (int r = 1; r < GRID - 1; r++)
            {
                for (int c = 1; c < GRID - 1; c++)
                {
                    if (grid[r * GRID + c] != 0) continue;
                    double cx = (c + 0.5) / GRID, cy = (r + 0.5) / GRID;
                    double dx = cx - x, dy = cy - y;
                    double d2 = dx * dx + dy * dy;
                    if (d2 < bestD && InsideRes(v, f, cx, cy) < 0) { bestD = d2; best = r * GRID + c; }
                }
            }
            if (best < 0) return false;
            x = (best % GRID + 0.5) / GRID;
            y = (best / GRID + 0.5) / GRID;
            return true;
        }

        /// <summary>Finds a spot for a thing of radius selfR: where it is if free,
        /// else the nearest free inner cell, else any open cell.</summary>
        private static bool PlaceThing(ValeShared v, FootLayer f, ref double x, ref double y, int self, double selfR)
        {
            if (!Js.IsFinite(x) || !Js.IsFinite(y)) return false;
            byte[] grid = v.Grid;
            // A spot that is already free is kept as is, so a thing is only moved when it must be.
            if (World2D.IsOpen(grid, x, y) && InsideObj(v, f, x, y, self, selfR) < 0) return true;
            if (grid != null && grid.Length == GRID * GRID)
            {
                int best = -1;
                double bestD = double.MaxValue;
                for (int r = 1; r < GRID - 1; r++)
                {
                    for (int c = 1; c < GRID - 1; c++)
                    {
                        if (grid[r * GRID + c] != 0) continue;
                        double cx = (c + 0.5) / GRID, cy = (r + 0.5) / GRID;
                        double dx = cx - x, dy = cy - y;
                        double d2 = dx * dx + dy * dy;
                        // Same nearest-inner-cell scan as SnapRes, but tested with the thing's
                        // radius and clearance and with its own discs excluded.
                        if (d2 < bestD && InsideObj(v, f, cx, cy, self, selfR) < 0) { bestD = d2; best = r * GRID + c; }
                    }
                }
                if (best >= 0)
                {
                    x = (best % GRID + 0.5) / GRID;
                    y = (best / GRID + 0.5) / GRID;
                    return true;
                }
            }
            // The last resort is World2D.SnapOpen, which receives only the grid and not the
            // keepouts.
            return World2D.SnapOpen(grid, ref x, ref y);
        }

        /// <summary>Moves a spot for a thing of the given kind to where it fits;
        /// leaves it unchanged when no spot is found.</summary>
        public static void ThingAt(ValeShared v, int kind, int self, ref double x, ref double y)
        {
            if (v == null) return;
            FootLayer f = Fresh(v);
            if (!AnyFoot(v, f)) return;
            double ox = x, oy = y;
            // If no spot is found, the original position is restored, since PlaceThing may have
            // written partial results.
            if (!PlaceThing(v, f, ref x, ref y, self, KindR(kind)))
            {
                x = ox;
                y = oy;
            }
        }

        public static bool ThingFits(ValeShared v, int kind, int self, double x, double y)
        {
            // The grid is tested even when v is null. A spot must also pass Hearth.InsideIndex,
            // which PlaceThing does not consult.
            if (!World2D.IsOpen(v != null ? v.Grid : null, x, y)) return false;
            if (v == null) return true;
            FootLayer f = Fresh(v);
            if (AnyFoot(v, f) && InsideObj(v, f, x, y, self, KindR(kind)) >= 0) return false;
            return v.Hearth == null || Hearth.InsideIndex(v, x, y) < 0;
        }

        /// <summary>Moves a resident's spot to open ground when it is blocked.</summary>
        public static void ResidentAt(ValeShared v, ref double x, ref double y)
        {
            if (v == null) return;
            FootLayer f = Fresh(v);
            if (!AnyFoot(v, f)) return;
            // A spot that is open and free is kept. If SnapRes finds no cell, the spot stays
            // unchanged.
            if (World2D.IsOpen(v.Grid, x, y) && InsideRes(v, f, x, y) < 0) return;
            SnapRes(v, f, ref x, ref y);
        }

        internal static bool FootOk(ValeShared v, double x, double y)
        {
            FootLayer f = v.Foot;
            // Reads the inventory as last built, without Fresh.
            return World2D.IsOpen(v.Grid, x, y) && (f == null || InsideRes(v, f, x, y) < 0);
        }

        internal static bool SnapFoot(ValeShared v, ref double x, ref double y)
        {
            if (!Js.IsFinite(x) || !Js.IsFinite(y)) return false;
            FootLayer f = Fresh(v);
            // Same as ResidentAt, but it builds the inventory if needed, rejects non-finite input
            // and reports whether a free spot was reached.
            if (World2D.IsOpen(v.Grid, x, y) && InsideRes(v, f, x, y) < 0) return true;
            return SnapRes(v, f, ref x, ref y);
        }

        /// <summary>Rebuilds the ground and moves loose objects and ground-level
        /// residents out of any keepout they stand in. Returns how many moved; with
        /// record, each freed resident is noted with what held it.</summary>
        public static int Settle(ValeShared v, bool record)
        {
            if (v == null) return 0;
            Rebuild(v);
            FootLayer f = v.Foot;
            if (!AnyFoot(v, f)) return 0;
            int moved = 0;
            List<WorldObject> objs = v.Objects;
            for (int i = 0; i < objs.Count; i++)
            {
                WorldObject o = objs[i];
                // Locked objects and structure sites are never moved. Their discs stay where they
                // are, and other things are moved away from them instead.
                if (o == null || !o.Present || o.Carried || o.Locked || i == v.Held) continue;
                if (!Js.IsFinite(o.X) || !Js.IsFinite(o.Y) || IsSite(v, i)) continue;
                double r = KindR(o.Kind);
                // The kind radius is used rather than the site grade, which is safe because sites
                // were already skipped on the line above.
                if (InsideObj(v, f, o.X, o.Y, i, r) < 0) continue;
                double nx = o.X, ny = o.Y;
                if (!PlaceThing(v, f, ref nx, ref ny, i, r)) continue;
                if (nx == o.X && ny == o.Y) continue;
                o.X = nx; o.Y = ny;
                o.Vx = 0; o.Vy = 0;
                moved++;
                // Disc positions are patched in place, so objects and residents settled later in
                // this call see the moved disc. The nav signature is left as it was, so the next
                // Rebuild detects the change.
                for (int k = 0; k < f.N; k++)
                {
                    if (f.Src[k] == i) { f.X[k] = nx; f.Y[k] = ny; }
                }
            }
            for (int j = 0; j < v.Residents.Count; j++)
            {
                Sim s = v.Residents[j];
                World w = s != null ? s.World : null;
                if (w == null || !s.Alive || w.Carried || w.Dim != 2 || !ReferenceEquals(w.Shared, v)) continue;
                // A raised resident keeps its level while a deck is under it. Otherwise it is
                // dropped to ground level and checked like any other resident.
                if (w.Lv != 0)
                {
                    if (Ground.DeckUnder(v, w.X, w.Y) >= 0) continue;
                    w.Lv = 0;
                }
                int hit = InsideRes(v, f, w.X, w.Y);
                if (hit < 0) continue;
                double nx = w.X, ny = w.Y;
                // World2DStep.Landing2D chooses where the resident ends up. If it returns the same
                // spot, the resident counts as not moved.
                World2DStep.Landing2D(s, ref nx, ref ny);
                if (nx == w.X && ny == w.Y) continue;
                w.X = nx; w.Y = ny;
                moved++;
                // Entries are appended and never cleared here; ClearRecord empties the list.
                // UnstuckFrom returns the first entry for a resident.
                if (record) f.Unstuck.Add(new KeyValuePair<Sim, string>(s, What(v, f, hit)));
            }
            return moved;
        }

        /// <summary>A readable name for the keepout <see cref="InsideRes"/>
        /// returned.</summary>
        private static string What(ValeShared v, FootLayer f, int i)
        {
            // Decodes InsideRes's encoding. Values of N and above are walls, src at or below -4000
            // is Craft, -1000 to -3999 is Wilds, other negative values are scenery, and
            // non-negative values are objects. Example: src -3 gives "the " plus scenery 2's name.
            if (i == FOOT_WATER) return "the rising water";
            if (i >= f.N) return Hearth.FootWhat(v, f.WSrc[i - f.N]);
            int src = f.Src[i];
            if (src <= -4000) return Craft.FootWhat(v, src);
            if (src <= -1000) return Wilds.FootWhat(v, src);
            if (src < 0)
            {
                int s = -1 - src;
                return "the " + (s < f.SN ? f.SName[s] : "rock");
            }
            int st = World2DBuild.StructureOfSite(v, src);
            if (st >= 0)
            {
                BlueprintSpec sp = World2DBuild.Of(v.Structures[st].Bp);
                // A cairn blueprint reads "the cairn". Any other blueprint uses its own Name as
                // stored.
                if (sp != null) return sp.Key != "cairn" ? sp.Name : "the cairn";
            }
            WorldObject o = src < v.Objects.Count ? v.Objects[src] : null;
            int kind = o != null ? o.Kind : -1;
            switch (kind)
            {
                case KIND_EASEL: return "the easel";
                case KIND_DISPENSER: return "the dispenser";
                case KIND_CAIRN: return "the cairn";
                case KIND_PLUSH: return "the plush";
                default: return "a thing";
            }
        }

        /// <summary>What a resident was freed from at the last recorded settle, or
        /// null.</summary>
        public static string UnstuckFrom(Sim sim)
        {
            World w = sim != null ? sim.World : null;
            FootLayer f = w != null && w.Shared != null ? w.Shared.Foot : null;
            if (f == null) return null;
            // Linear search by reference, returning the first entry recorded for this resident.
            for (int i = 0; i < f.Unstuck.Count; i++)
            {
                if (ReferenceEquals(f.Unstuck[i].Key, sim)) return f.Unstuck[i].Value;
            }
            return null;
        }

        public static int UnstuckCount(ValeShared v)
        {
            FootLayer f = v != null ? v.Foot : null;
            return f == null ? 0 : f.Unstuck.Count;
        }

        internal static void ClearRecord(ValeShared v)
        {
            FootLayer f = v != null ? v.Foot : null;
            if (f != null && f.Unstuck.Count > 0) f.Unstuck.Clear();
        }

        internal static void SetArrived(Sim sim, bool on)
        {
            World w = sim != null ? sim.World : null;
            ValeShared v = w != null ? w.Shared : null;
            if (v == null) return;
            int idx = v.Residents.IndexOf(sim);
            if (idx < 0) return;
            FootLayer f = Of(v);
            // Flags are indexed by the resident's position. The array is reallocated, all false,
            // when the resident count has changed, but only when setting a flag. Clearing a flag
            // on a stale-sized array does nothing.
            if (f.Arrived.Length != v.Residents.Count)
            {
                if (!on) return;
                f.Arrived = new bool[v.Residents.Count];
            }
            f.Arrived[idx] = on;
        }

        public static bool Arrived(Sim sim)
        {
            World w = sim != null ? sim.World : null;
            ValeShared v = w != null ? w.Shared : null;
            FootLayer f = v != null ? v.Foot : null;
            if (f == null) return false;
            int idx = v.Residents.IndexOf(sim);
            // Index bounds are checked, so a stale-sized array reads false rather than throwing.
            return idx >= 0 && idx < f.Arrived.Length && f.Arrived[idx];
        }

        // ---- pockets and the nav grid --------------------------------------------

        /// <summary>Closes open grid cells that cannot be reached from the open
        /// cell nearest the middle once the scenery discs and the ground are
        /// stamped in; objects left on closed cells are snapped back to open ground.
        /// Returns the number of cells closed.</summary>
        public static int ClosePockets(ValeShared v)
        {
            if (v == null || v.Grid == null || v.Grid.Length != GRID * GRID) return 0;
            Rebuild(v);
            FootLayer f = Of(v);
            double sp = v.Span;
            // The flood works on a scratch copy. Only discs with negative src, meaning scenery and
            // layer discs, are stamped in. Object discs and walls are left out.
            byte[] cut = new byte[GRID * GRID];
            Array.Copy(v.Grid, cut, GRID * GRID);
            for (int i = 0; i < f.N; i++)
            {
                if (f.Src[i] >= 0) continue;
                double cx = f.X[i], cy = f.Y[i], p = f.P[i];
                double pu = p / sp, p2 = p * p;
                int c0 = Math.Max(0, World2D.Idx(cx - pu, GRID) - 1);
                int c1 = Math.Min(GRID - 1, World2D.Idx(cx + pu, GRID) + 1);
                int r0 = Math.Max(0, World2D.Idx(cy - pu, GRID) - 1);
                int r1 = Math.Min(GRID - 1, World2D.Idx(cy + pu, GRID) + 1);
                for (int r = r0; r <= r1; r++)
                {
                    for (int c = c0; c <= c1; c++)
                    {
                        int k = r * GRID + c;
                        if (cut[k] != 0) continue;
                        double dx = ((c + 0.5) / GRID - cx) * sp, dy = ((r + 0.5) / GRID - cy) * sp;
                        if (dx * dx + dy * dy < p2) cut[k] = 1;
                    }
                }
            }
            // Water from the ground layer is rasterized into the scratch copy as well.
            if (v.Ground != null) Ground.RasterInto(v, cut);

            // The flood starts from the cell World2D.SnapOpen picks near the middle of the base
            // grid.
            double sx = 0.5, sy = 0.5;
            World2D.SnapOpen(v.Grid, ref sx, ref sy);
            int start = World2D.GridIndex(sx, sy);
            // If a stamped disc covers that cell, square rings up to 6 cells out are searched row
            // by row for an uncovered cell. If none is found, nothing is closed.
            if (cut[start] != 0)
            {
                int sc = start % GRID, sr = start / GRID;
                start = -1;
                for (int ring = 1; ring <= 6 && start < 0; ring++)
                {
                    for (int r = sr - ring; r <= sr + ring && start < 0; r++)
                    {
                        for (int c = sc - ring; c <= sc + ring && start < 0; c++)
                        {
                            if (c >= 0 && r >= 0 && c < GRID && r < GRID
                                && Math.Max(Math.Abs(c - sc), Math.Abs(r - sr)) == ring
                                && cut[r * GRID + c] == 0)
                                start = r * GRID + c;
                        }
                    }
                }
                if (start < 0) return 0;
            }

            bool[] seen = new bool[GRID * GRID];
            int[] queue = new int[GRID * GRID];
            int head = 0, tail = 0;
            seen[start] = true;
            queue[tail++] = start;
            // Links are read four ints at a time, and only the first two, the from-cell and
            // to-cell, are used here. They let the flood cross between cells that are not
            // neighbours.
            int[] links = v.Ground != null ? Ground.LinksOf(v) : null;
            while (head < tail)
            {
                int cur = queue[head++];
                int cc = cur % GRID, cr = cur / GRID;
                if (links != null)
                {
                    for (int k = 0; k + 3 < links.Length; k += 4)
                    {
                        if (links[k] != cur) continue;
                        int to = links[k + 1];
                        if (cut[to] == 0 && !seen[to]) { seen[to] = true; queue[tail++] = to; }
                    }
                }
                // Eight-way flood. A diagonal step is refused unless both orthogonal side cells
                // are open, so the flood never squeezes between two blocked corners.
                for (int dr = -1; dr <= 1; dr++)
                {
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        if (dc == 0 && dr == 0) continue;
                        int nc = cc + dc, nr = cr + dr;
                        if (nc < 0 || nr < 0 || nc >= GRID || nr >= GRID) continue;
                        // a diagonal needs both sides open
                        if (dc != 0 && dr != 0 && (cut[cr * GRID + nc] != 0 || cut[nr * GRID + cc] != 0)) continue;
                        int nk = nr * GRID + nc;
                        if (cut[nk] == 0 && !seen[nk]) { seen[nk] = true; queue[tail++] = nk; }
                    }
                }
            }

            // cell is a cell's width in span units, and reach is a constant less about half a cell
            // diagonal. rc bounds the square search in cells. Example: span 64 gives cell = 1,
            // reach ≈ 3.747 and rc = 4.
            double cell = sp / GRID;
            double reach = 4.454545454545454 - cell * 0.70711;
            int rc = (int)Math.Ceiling(reach / cell);
            int closed = 0;
            for (int k = 0; k < GRID * GRID; k++)
            {
                // Cells already closed and cells the flood reached are left alone.
                if (v.Grid[k] != 0 || seen[k]) continue;
                // An open, uncovered cell the flood did not reach is an isolated pocket, and it is
                // closed.
                if (cut[k] == 0)
                {
                    v.Grid[k] = 1;
                    closed++;
                    continue;
                }
                // a cell under a keepout stays open when reached ground is near it
                int kc = k % GRID, kr = k / GRID;
                bool near = false;
                for (int r = Math.Max(0, kr - rc); r <= Math.Min(GRID - 1, kr + rc) && !near; r++)
                {
                    for (int c = Math.Max(0, kc - rc); c <= Math.Min(GRID - 1, kc + rc) && !near; c++)
                    {
                        if (!seen[r * GRID + c]) continue;
                        double dx = (c - kc) * cell, dy = (r - kr) * cell;
                        if (dx * dx + dy * dy <= reach * reach) near = true;
                    }
                }
                if (!near)
                {
                    v.Grid[k] = 1;
                    closed++;
                }
            }
            if (closed == 0) return 0;
            // Any present object now standing on a closed cell is snapped to open ground. This
            // also covers cells that were closed before this call.
            for (int i = 0; i < v.Objects.Count; i++)
            {
                WorldObject o = v.Objects[i];
                if (o == null || !o.Present || v.Grid[World2D.GridIndex(o.X, o.Y)] == 0) continue;
                double ox = o.X, oy = o.Y;
                if (World2D.SnapOpen(v.Grid, ref ox, ref oy)) { o.X = ox; o.Y = oy; }
            }
            // The base grid itself changed, so the raster is marked dirty and the inventory is
            // rebuilt from the moved objects.
            f.NavDirty = true;
            Rebuild(v);
            return closed;
        }

        /// <summary>The grid cell box around a disc of keepout p, clamped to the
        /// grid; false when the unclamped box left the grid.</summary>
        private static bool CutBox(ValeShared v, double x, double y, double p,
            out int c0, out int c1, out int r0, out int r1)
        {
            // The box is padded by one cell on each side of the disc's bounds. It returns false
            // whenever the padded box crosses the grid edge, even though the clamped box is still
            // returned.
            double pu = p / v.Span;
            c0 = World2D.Idx(x - pu, GRID) - 1;
            c1 = World2D.Idx(x + pu, GRID) + 1;
            r0 = World2D.Idx(y - pu, GRID) - 1;
            r1 = World2D.Idx(y + pu, GRID) + 1;
            bool inside = c0 >= 0 && r0 >= 0 && c1 < GRID && r1 < GRID;
            if (c0 < 0) c0 = 0;
            if (r0 < 0) r0 = 0;
            if (c1 > GRID - 1) c1 = GRID - 1;
            if (r1 > GRID - 1) r1 = GRID - 1;
            return inside;
        }

        /// <summary>Whether the whole cell box around a disc is open on the nav
        /// grid.</summary>
        internal static bool OpenRound(ValeShared v, double x, double y, double p)
        {
            if (v == null || v.Grid == null || v.Grid.Length != GRID * GRID) return true;
            long stamp;
            byte[] nav = NavGrid(v, v.Grid, out stamp);
            int c0, c1, r0, r1;
            // A disc whose padded box leaves the grid is never counted as open. Every cell in the
            // box, including the corners outside the disc, must be open on the nav grid.
            if (!CutBox(v, x, y, p, out c0, out c1, out r0, out r1)) return false;
            for (int r = r0; r <= r1; r++)
            {
                for (int c = c0; c <= c1; c++)
                {
                    if (nav[r * GRID + c] != 0) return false;
                }
            }
            return true;
        }

        /// <summary>A per-thread copy of the nav grid to draw into.</summary>
        internal static byte[] NavScratch(ValeShared v)
        {
            if (v == null || v.Grid == null || v.Grid.Length != GRID * GRID) return null;
            long stamp;
            byte[] nav = NavGrid(v, v.Grid, out stamp);
            // Each thread reuses one buffer, so the next call on the same thread overwrites what
            // an earlier call returned.
            if (_cutNav == null) _cutNav = new byte[GRID * GRID];
            Array.Copy(nav, _cutNav, GRID * GRID);
            return _cutNav;
        }

        /// <summary>Closes the cells of nav whose centres lie within keepout p of
        /// (x,y).</summary>
        internal static void DrawDisc(ValeShared v, byte[] nav, double x, double y, double p)
        {
            int c0, c1, r0, r1;
            // Only open cells whose centres lie strictly within p are closed. Cells already closed
            // are skipped.
            CutBox(v, x, y, p, out c0, out c1, out r0, out r1);
            double sp = v.Span;
            double p2 = p * p;
            for (int r = r0; r <= r1; r++)
            {
                for (int c = c0; c <= c1; c++)
                {
                    int k = r * GRID + c;
                    if (nav[k] != 0) continue;
                    double dx = ((c + 0.5) / GRID - x) * sp, dy = ((r + 0.5) / GRID - y) * sp;
                    if (dx * dx + dy * dy < p2) nav[k] = 1;
                }
            }
        }

        /// <summary>Whether a disc of keepout p at (x,y) would split the open ground
        /// around it: the open cells bordering the disc are connected with the disc
        /// cells open, and checked again with them closed.</summary>
        internal static bool CutsGround(ValeShared v, byte[] nav, double x, double y, double p)
        {
            if (v == null || nav == null || nav.Length != GRID * GRID) return false;
            // The first call on a thread allocates all four scratch buffers together.
            if (_cutMark == null)
            {
                _cutMark = new byte[GRID * GRID];
                _cutQueue = new int[GRID * GRID];
                _cutSeen = new int[GRID * GRID];
                _cutRing = new int[GRID * GRID];
            }
            // marks: 1 = under the disc, 2 = bordering cell, 3 = reached, 4 = done
            byte[] mark = _cutMark;
            int[] ring = _cutRing;
            Array.Clear(mark, 0, GRID * GRID);
            int c0, c1, r0, r1;
            CutBox(v, x, y, p, out c0, out c1, out r0, out r1);
            double sp = v.Span;
            double p2 = p * p;
            int inside = 0;
            // Marks the open cells the disc would cover. If it covers none, it cannot split
            // anything.
            for (int r = r0; r <= r1; r++)
            {
                for (int c = c0; c <= c1; c++)
                {
                    int k = r * GRID + c;
                    if (nav[k] != 0) continue;
                    double dx = ((c + 0.5) / GRID - x) * sp, dy = ((r + 0.5) / GRID - y) * sp;
                    if (dx * dx + dy * dy < p2)
                    {
                        mark[k] = 1;
                        inside++;
                    }
                }
            }
            if (inside == 0) return false;
            int rn = 0;
            // Border cells are the open, uncovered eight-way neighbours of covered cells. Each is
            // recorded once in ring.
            for (int r = r0; r <= r1; r++)
            {
                for (int c = c0; c <= c1; c++)
                {
                    if (mark[r * GRID + c] != 1) continue;
                    for (int dr = -1; dr <= 1; dr++)
                    {
                        for (int dc = -1; dc <= 1; dc++)
                        {
                            int nc = c + dc, nr = r + dr;
                            if (nc < 0 || nr < 0 || nc >= GRID || nr >= GRID) continue;
                            int nk = nr * GRID + nc;
                            if (mark[nk] == 0 && nav[nk] == 0)
                            {
                                mark[nk] = 2;
                                ring[rn++] = nk;
                            }
                        }
                    }
                }
            }
            // Zero or one border cell cannot be split.
            if (rn <= 1) return false;
            int[] links = v.Ground != null ? Ground.LinksOf(v) : null;
            int left = rn;
            // Each unvisited border cell starts a group. The first flood, with the disc open,
            // turns every border cell it reaches to 3 and counts the group. The second flood, with
            // the disc closed, counts how many of those 3s it can still reach; fewer means closing
            // the disc separates the group, so it cuts. The group's 3s then become 4, and left
            // counts border cells not yet grouped. Example: a disc plugging a one-cell corridor
            // has a group of 2, and the second flood reaches 0 of 1.
            for (int i = 0; i < rn; i++)
            {
                int s = ring[i];
                if (mark[s] != 2) continue;
                mark[s] = 3;
                int got = 1 + CutFlood(nav, mark, links, s, true, left - 1);
                if (got > 1 && CutFlood(nav, mark, links, s, false, got - 1) < got - 1) return true;
                for (int j = i; j < rn; j++)
                {
                    if (mark[ring[j]] == 3) mark[ring[j]] = 4;
                }
                left -= got;
                if (left <= 1) break;
            }
            return false;
        }

        /// <summary>Floods the open nav cells from start and counts the bordering
        /// cells reached, up to want. With today the disc cells are walkable and
        /// reached cells are marked; without, the disc cells are closed and the
        /// marked cells are counted.</summary>
        private static int CutFlood(byte[] nav, byte[] mark, int[] links, int start, bool today, int want)
        {
            // Generation stamps replace clearing seen between floods. At int.MaxValue the buffer
            // is cleared and counting restarts at 1.
            if (want <= 0) return 0;
            int[] queue = _cutQueue;
            int[] seen = _cutSeen;
            int gen = _cutGen = _cutGen + 1;
            if (gen == int.MaxValue)
            {
                Array.Clear(seen, 0, seen.Length);
                _cutGen = gen = 1;
            }
            int head = 0, tail = 0, found = 0;
            seen[start] = gen;
            queue[tail++] = start;
            while (head < tail)
            {
                int cur = queue[head++];
                int cc = cur % GRID, cr = cur / GRID;
                if (links != null)
                {
                    for (int k = 0; k + 3 < links.Length; k += 4)
                    {
                        if (links[k] != cur) continue;
                        int to = links[k + 1];
                        if (to < 0 || to >= GRID * GRID || nav[to] != 0 || seen[to] == gen) continue;
                        // With today false, disc cells (mark 1) are impassable, both as targets
                        // and as the side cells of a diagonal step below.
                        if (!today && mark[to] == 1) continue;
                        seen[to] = gen;
                        queue[tail++] = to;
                        // With today true, reached border cells become 3 and are counted. With
                        // today false, cells already marked 3 are counted. The flood returns as
                        // soon as want is reached.
                        if (today ? mark[to] == 2 : mark[to] == 3)
                        {
                            if (today) mark[to] = 3;
                            if (++found == want) return found;
                        }
                    }
                }
                for (int dr = -1; dr <= 1; dr++)
                {
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        if (dc == 0 && dr == 0) continue;
                        int nc = cc + dc, nr = cr + dr;
                        if (nc < 0 || nr < 0 || nc >= GRID || nr >= GRID) continue;
                        if (dc != 0 && dr != 0)
                        {
                            int side1 = cr * GRID + nc, side2 = nr * GRID + cc;
                            if (nav[side1] != 0 || nav[side2] != 0
                                || (!today && (mark[side1] == 1 || mark[side2] == 1))) continue;
                        }
                        int nk = nr * GRID + nc;
                        if (nav[nk] != 0 || seen[nk] == gen) continue;
                        if (!today && mark[nk] == 1) continue;
                        seen[nk] = gen;
                        queue[tail++] = nk;
                        if (today ? mark[nk] == 2 : mark[nk] == 3)
                        {
                            if (today) mark[nk] = 3;
                            if (++found == want) return found;
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>The grid with every keepout rasterized into it, cached until the
        /// ground or the base grid changes; stamp identifies the raster.</summary>
        public static byte[] NavGrid(ValeShared v, byte[] grid, out long stamp)
        {
            stamp = 0L;
            // stamp stays 0 whenever the base grid is returned unchanged: no shared state, a
            // wrong-sized grid, or no obstacle sources.
            if (v == null || grid == null || grid.Length != GRID * GRID) return grid;
            FootLayer f = Fresh(v);
            if (!AnyFoot(v, f)) return grid;
            // The raster is rebuilt when it was never made, when it is dirty, or when a different
            // base grid array is passed in, compared by reference.
            if (f.Nav == null || f.NavDirty || f.NavBase != grid) Rasterize(v, f, grid);
            stamp = f.NavStamp;
            return f.Nav;
        }

        private static void Rasterize(ValeShared v, FootLayer f, byte[] grid)
        {
            if (f.Nav == null) f.Nav = new byte[GRID * GRID];
            Array.Copy(grid, f.Nav, GRID * GRID);
            double sp = v.Span;
            for (int i = 0; i < f.N; i++)
            {
                // Uses the signature discs, which are in NavDisc form, so the raster matches
                // exactly what Rebuild compared.
                double cx = f.SigX[i], cy = f.SigY[i], p = f.SigP[i];
                double pu = p / sp;
                int c0 = Math.Max(0, World2D.Idx(cx - pu, GRID) - 1);
                int c1 = Math.Min(GRID - 1, World2D.Idx(cx + pu, GRID) + 1);
                int r0 = Math.Max(0, World2D.Idx(cy - pu, GRID) - 1);
                int r1 = Math.Min(GRID - 1, World2D.Idx(cy + pu, GRID) + 1);
                double p2 = p * p;
                for (int r = r0; r <= r1; r++)
                {
                    for (int c = c0; c <= c1; c++)
                    {
                        int k = r * GRID + c;
                        if (f.Nav[k] != 0) continue;
                        double dx = ((c + 0.5) / GRID - cx) * sp, dy = ((r + 0.5) / GRID - cy) * sp;
                        if (dx * dx + dy * dy < p2) f.Nav[k] = 1;
                    }
                }
            }
            for (int j = 0; j < f.WN; j++)
            {
                // Each wall's bounding box is padded by its keepout and one cell. Cells within WP
                // of the segment are then closed.
                double pu = f.WP[j] / sp;
                double x0 = Math.Min(f.WAX[j], f.WBX[j]) - pu;
                double x1 = Math.Max(f.WAX[j], f.WBX[j]) + pu;
                double y0 = Math.Min(f.WAY[j], f.WBY[j]) - pu;
                double y1 = Math.Max(f.WAY[j], f.WBY[j]) + pu;
                int c0 = Math.Max(0, World2D.Idx(x0, GRID) - 1);
                int c1 = Math.Min(GRID - 1, World2D.Idx(x1, GRID) + 1);
                int r0 = Math.Max(0, World2D.Idx(y0, GRID) - 1);
                int r1 = Math.Min(GRID - 1, World2D.Idx(y1, GRID) + 1);
                double p2 = f.WP[j] * f.WP[j];
                for (int r = r0; r <= r1; r++)
                {
                    for (int c = c0; c <= c1; c++)
                    {
                        int k = r * GRID + c;
                        double qx, qy;
                        if (f.Nav[k] == 0 && WallD2(f, j, sp, (c + 0.5) / GRID, (r + 0.5) / GRID, out qx, out qy) < p2)
                            f.Nav[k] = 1;
                    }
                }
            }
            // Every home's whole disc is closed on the nav grid, so the inside of a home is left
            // out of grid routes entirely.
            for (int h = 0; h < f.HN; h++)
            {
                double hr = f.HR[h];
                double pu = hr / sp;
                double hx = f.HX[h], hy = f.HY[h];
                double p2 = hr * hr;
                int c0 = Math.Max(0, World2D.Idx(hx - pu, GRID) - 1);
                int c1 = Math.Min(GRID - 1, World2D.Idx(hx + pu, GRID) + 1);
                int r0 = Math.Max(0, World2D.Idx(hy - pu, GRID) - 1);
                int r1 = Math.Min(GRID - 1, World2D.Idx(hy + pu, GRID) + 1);
                for (int r = r0; r <= r1; r++)
                {
                    for (int c = c0; c <= c1; c++)
                    {
                        int k = r * GRID + c;
                        if (f.Nav[k] != 0) continue;
                        double dx = ((c + 0.5) / GRID - hx) * sp, dy = ((r + 0.5) / GRID - hy) * sp;
                        if (dx * dx + dy * dy < p2) f.Nav[k] = 1;
                    }
                }
            }
            // Ground water is drawn last, over the keepouts.
            if (v.Ground != null) Ground.RasterInto(v, f.Nav);
            f.NavBase = grid;
            f.NavDirty = false;
            // Interlocked gives each raster a unique, increasing stamp, even across threads and
            // different grounds.
            f.NavStamp = Interlocked.Increment(ref _navSeq);
        }
    }
}

/*
 * Keeps a per-vale footprint layer of solid discs and wall segments and answers placement,
 * movement and pathing questions against it, together with the 64×64 byte grid and the optional
 * Ground. Positions are in unit coordinates and radii in pixels, with coordinates times v.Span
 * giving pixels. Rebuild refills the discs from present, uncarried, unheld objects, from the
 * scenery set by SetScenery and from the wilds, hearth and craft contributors, then compares a
 * signature so NavGrid re-rasterizes its cached nav grid only when a disc, a wall or the ground
 * stamp changed. Residents are tested against each obstacle's resident band P, which is the solid
 * radius plus BuddyR. Placed objects are tested against the solid radius plus their own radius and
 * OBJ_CLEAR. Goal, Settle, ResidentAt, ThingAt and ClosePockets move goals, residents, objects or
 * grid cells out of the footprint, falling back to the nearest open interior cell.
 */
using System.Collections.Generic;

namespace Buddies.Evolution.Organism {

    // The footprint layer: discs and wall segments that residents and placed
    // objects may not stand in, on top of the byte grid.
    public static class World2DFoot {

        /// <summary>
        /// Solid radii in pixels for the object kinds KindR knows. Each disc's resident band P adds
        /// BuddyR on top, so with a BuddyR of 1.0 an easel blocks residents within 3.7 pixels of
        /// its centre.
        /// </summary>
        public const double DISPENSER_R = 1.42;
        public const double EASEL_R = 2.7;
        public const double PLUSH_R = 0.21;
        public const double CAIRN_R = 1.55;

        /// <summary>
        /// BUDDY_R is what BuddyROf reports when a vale has no layer. RIM_MARGIN is the extra
        /// clearance Goal pushes past a band and AtRadius adds back. ARRIVE_U is arrival slack used
        /// by AtRadius and SiteCap. OBJ_CLEAR is the gap InsideObj keeps between a placed object's
        /// disc and any other solid.
        /// </summary>
        public const double BUDDY_R = 1.0;
        public const int DEFLECT_PASSES = 4;
        public const double RIM_MARGIN = 0.25;
        public const double ARRIVE_U = 0.22;
        public const double OBJ_CLEAR = 0.3;

        // Returned by the inside tests when the ground itself is solid there.
        const int GROUND_HIT = 1 << 28;

        /// <summary>
        /// Process-wide counter shared by every layer. Rasterize increments it atomically, so each
        /// fresh nav raster gets a stamp no other raster has had.
        /// </summary>
        static long _navSeq;
        /// <summary>
        /// Largest radius an unfinished build site may take. With BuddyR 1.0 it is 3.4 − 1.0 − 0.25
        /// − 0.22 − 0.05 = 1.88. The same terms appear in AtRadius, so a capped site's band P = r +
        /// BuddyR keeps AtRadius's widened radius at the site's centre, P + RIM_MARGIN + ARRIVE_U +
        /// 0.05, at or below 3.4.
        /// </summary>
        static double SiteCap(FootLayer f) {
            return 3.4 - f.BuddyR - RIM_MARGIN - ARRIVE_U - 0.05;
        }

        /// <summary>
        /// Creates the layer on first request and stores it on the vale, so later calls share one
        /// instance. It returns null only for a null vale.
        /// </summary>
        public static FootLayer Of(ValeShared v) {
            if (v == null) return null;
            return v.Foot ?? (v.Foot = new FootLayer());
        }

        /// <summary>
        /// Returns null when the world has no shared vale, rather than creating one.
        /// </summary>
        public static FootLayer Of(World w) {
            return w == null || w.Shared == null ? null : Of(w.Shared);
        }

        /// <summary>
        /// Replaces the scenery discs wholesale from [x, y, r] entries. BuddyR is clamped to 0..4,
        /// with a non-finite value giving 1.0, and the pass count is clamped to 1..16. Resetting
        /// SigN to −1 makes the next disc signature compare unequal, so the nav raster is marked
        /// dirty. The call ends by settling everything with recording on and returns how many
        /// things moved.
        /// </summary>
        public static int SetScenery(ValeShared v, IList<double[]> discs, IList<string> names, double buddyR, int deflectPasses) {
            if (v == null) return 0;
            FootLayer f = Of(v);
            int n = 0;
            // Only the first 512 entries are read. Entries that are short, non-finite or have r
            // outside (0, 64] are dropped without using a slot, so SN can be smaller than the
            // arrays.
            int cap = discs == null ? 0 : System.Math.Min(discs.Count, 512);
            double[] sx = new double[cap], sy = new double[cap], sr = new double[cap];
            string[] snm = new string[cap];
            for (int i = 0; i < cap; i++) {
                double[] d = discs[i];
                if (d == null || d.Length < 3) continue;
                if (!(Js.IsFinite(d[0]) && Js.IsFinite(d[1]) && Js.IsFinite(d[2]))) continue;
                if (d[2] <= 0 || d[2] > 64) continue;
                sx[n] = Js.Clamp01(d[0]);
                sy[n] = Js.Clamp01(d[1]);
                sr[n] = d[2];
                // Names are matched by entry position, so when entry 1 is dropped, entry 2's name
                // still goes with entry 2's disc. A missing or empty name becomes "rock".
                string nm = names != null && i < names.Count ? names[i] : null;
                snm[n] = string.IsNullOrEmpty(nm) ? "rock" : nm;
                n++;
            }
            f.SX = sx; f.SY = sy; f.SR = sr; f.SName = snm; f.SN = n;
            // BuddyR must be set before Settle's Rebuild, because Add bakes it into each disc's
            // band P when the disc is inserted.
            f.BuddyR = Js.IsFinite(buddyR) ? (buddyR < 0 ? 0 : buddyR > 4.0 ? 4.0 : buddyR) : 1.0;
            f.DeflectPasses = deflectPasses < 1 ? 1 : deflectPasses > 16 ? 16 : deflectPasses;
            f.NavDirty = true;
            f.SigN = -1;
            return Settle(v, true);
        }

        /// <summary>
        /// Counts only the valid scenery discs kept by SetScenery, not the entries passed in.
        /// </summary>
        public static int SceneryCount(ValeShared v) {
            FootLayer f = v == null ? null : v.Foot;
            return f == null ? 0 : f.SN;
        }

        // The disc a shipped object stands for, by kind; 0 when it has none.
        public static double KindR(int kind) {
            // Values are pixel radii. Kinds not listed get 0, and Rebuild gives no disc at all to
            // objects with a radius of 0.
            switch (kind) {
                case (int)Gen.Kind.Dispenser: return DISPENSER_R;
                case (int)Gen.Kind.Easel: return EASEL_R;
                case (int)Gen.Kind.Plush: return PLUSH_R;
                case (int)Gen.Kind.Cairn: return CAIRN_R;
            }
            return 0;
        }

        // The disc a standing build site stands for: its blueprint's radius scaled
        // by the stage reached, capped while unfinished.
        public static double SiteR(ValeShared v, Structure st) {
            if (st == null) return 0;
            BlueprintSpec bp = World2DBuild.Of(st.Bp);
            // Path blueprints, and sites whose blueprint cannot be found, never block.
            if (bp == null || bp.Key == "path") return 0;
            // Example: a blueprint radius of 6 at stage 2 gives 4, which the cap of 1.88 (BuddyR
            // 1.0) cuts down. The full radius applies only at stage 3, and stage 0 gives no disc.
            int stage = st.Stage < 0 ? 0 : st.Stage > 3 ? 3 : st.Stage;
            double r = bp.R * stage / 3.0;
            if (stage < 3) {
                double cap = SiteCap(Of(v));
                if (r > cap) r = cap;
            }
            return r > 0 ? r : 0;
        }

        // A cairn that is a build site takes the site's radius; anything else its kind's.
        static double ObjectR(ValeShared v, int i, WorldObject o) {
            // Only cairns are looked up as sites. A site's radius follows its stage, while a cairn
            // that is not a site keeps CAIRN_R.
            if (o.Kind == (int)Gen.Kind.Cairn) {
                int s = World2DBuild.StructureOfSite(v, i);
                if (s >= 0) return SiteR(v, v.Structures[s]);
            }
            return KindR(o.Kind);
        }

        /// <summary>
        /// True when object i is the site of some structure. Settle uses this to leave build sites
        /// where they are.
        /// </summary>
        static bool IsSite(ValeShared v, int i) {
            return World2DBuild.StructureOfSite(v, i) >= 0;
        }

        /// <summary>
        /// Entry point for code outside this class to add a disc. The band P is derived from the
        /// layer's current BuddyR.
        /// </summary>
        internal static void AddDisc(FootLayer f, double x, double y, double r, int src) {
            Add(f, x, y, r, src);
        }

        // A solid segment at radius r with a resident band p.
        internal static void AddWall(FootLayer f, double ax, double ay, double bx, double by, double r, double p, int src) {
            // Grows all seven parallel wall arrays together by doubling, so index j means the same
            // wall in each. Unlike discs, the resident band p is supplied by the caller rather
            // than derived from BuddyR.
            if (f.WN == f.WAX.Length) {
                int cap = f.WN * 2;
                System.Array.Resize(ref f.WAX, cap);
                System.Array.Resize(ref f.WAY, cap);
                System.Array.Resize(ref f.WBX, cap);
                System.Array.Resize(ref f.WBY, cap);
                System.Array.Resize(ref f.WR, cap);
                System.Array.Resize(ref f.WP, cap);
                System.Array.Resize(ref f.WSrc, cap);
            }
            f.WAX[f.WN] = ax; f.WAY[f.WN] = ay; f.WBX[f.WN] = bx; f.WBY[f.WN] = by;
            f.WR[f.WN] = r; f.WP[f.WN] = p; f.WSrc[f.WN] = src;
            f.WN++;
        }

        /// <summary>
        /// A home is a bounding circle over the walls from HS0 up to but not including HS1, with HR
        /// compared against pixel distances. InsideRes, InsideObj, StepOk and LineClear only test
        /// walls of homes near the point, and Rasterize shuts each home's whole circle.
        /// </summary>
        internal static void AddHome(FootLayer f, double x, double y, double rU, int s0, int s1) {
            if (f.HN == f.HX.Length) {
                int cap = f.HN * 2;
                System.Array.Resize(ref f.HX, cap);
                System.Array.Resize(ref f.HY, cap);
                System.Array.Resize(ref f.HR, cap);
                System.Array.Resize(ref f.HS0, cap);
                System.Array.Resize(ref f.HS1, cap);
            }
            f.HX[f.HN] = x; f.HY[f.HN] = y; f.HR[f.HN] = rU; f.HS0[f.HN] = s0; f.HS1[f.HN] = s1;
            f.HN++;
        }

        // Squared distance in pixels from a point to wall j, with the nearest point on it.
        static double WallD2(FootLayer f, int j, double span, double px, double py, out double qx, out double qy) {
            // Projects the point onto the segment, clamping t to 0..1 so the ends are measured to
            // the endpoints. A zero-length wall (den 0) measures to point A. Coordinates stay in
            // unit space and only the final difference is scaled by span into pixels.
            double ax = f.WAX[j], ay = f.WAY[j];
            double dx = f.WBX[j] - ax, dy = f.WBY[j] - ay;
            double den = dx * dx + dy * dy;
            double t = den > 0 ? ((px - ax) * dx + (py - ay) * dy) / den : 0;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            qx = ax + dx * t;
            qy = ay + dy * t;
            double ex = (px - qx) * span, ey = (py - qy) * span;
            return ex * ex + ey * ey;
        }

        static bool NearHome(FootLayer f, int h, double span, double x, double y, double reach) {
            // Strict test: a point exactly HR + reach pixels from the centre counts as outside.
            double dx = (x - f.HX[h]) * span, dy = (y - f.HY[h]) * span, t = f.HR[h] + reach;
            return dx * dx + dy * dy < t * t;
        }
        // SEGMENT × SEGMENT closest approach, in PIXELS. Proper crossing is 0; else
        // the minimum over the four endpoint×other-segment terms.
        static double SegSegD2(double span, double p0x, double p0y, double p1x, double p1y, double ax, double ay, double bx, double by) {
            // d1 and d2 give the sides of a and b against line p0→p1, and d3 and d4 give the sides
            // of p0 and p1 against line a→b. Strictly opposite signs on both pairs mean a proper
            // crossing. Touching or collinear cases fall through to the endpoint terms, which give
            // 0 when an endpoint lies on the other segment.
            double ux = p1x - p0x, uy = p1y - p0y, vx = bx - ax, vy = by - ay;
            double d1 = ux * (ay - p0y) - uy * (ax - p0x), d2 = ux * (by - p0y) - uy * (bx - p0x);
            double d3 = vx * (p0y - ay) - vy * (p0x - ax), d4 = vx * (p1y - ay) - vy * (p1x - ax);
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return 0;
            double best = PtSeg2(span, p0x, p0y, ax, ay, bx, by), d;
            if ((d = PtSeg2(span, p1x, p1y, ax, ay, bx, by)) < best) best = d;
            if ((d = PtSeg2(span, ax, ay, p0x, p0y, p1x, p1y)) < best) best = d;
            if ((d = PtSeg2(span, bx, by, p0x, p0y, p1x, p1y)) < best) best = d;
            return best;
        }
        /// <summary>
        /// Same clamped projection as WallD2 but on raw coordinates, with the result in squared
        /// pixels.
        /// </summary>
        static double PtSeg2(double span, double px, double py, double ax, double ay, double bx, double by) {
            double dx = bx - ax, dy = by - ay, den = dx * dx + dy * dy;
            double t = den > 0 ? ((px - ax) * dx + (py - ay) * dy) / den : 0;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            double ex = (px - ax - dx * t) * span, ey = (py - ay - dy * t) * span;
            return ex * ex + ey * ey;
        }

        public static int WallCount(ValeShared v) {
            FootLayer f = v == null ? null : v.Foot;
            return f == null ? 0 : f.WN;
        }

        public static void Wall(ValeShared v, int j, out double ax, out double ay, out double bx, out double by, out double p, out int src) {
            // No checks are made: the vale must already have a layer and j must be below
            // WallCount.
            FootLayer f = v.Foot;
            ax = f.WAX[j]; ay = f.WAY[j]; bx = f.WBX[j]; by = f.WBY[j]; p = f.WP[j]; src = f.WSrc[j];
        }

        /// <summary>
        /// Stores both the solid radius R and the resident band P = R + BuddyR. With BuddyR 1.0, a
        /// 1.42 dispenser gets a P of 2.42.
        /// </summary>
        static void Add(FootLayer f, double x, double y, double r, int src) {
            if (f.N == f.X.Length) {
                int cap = f.N * 2;
                System.Array.Resize(ref f.X, cap);
                System.Array.Resize(ref f.Y, cap);
                System.Array.Resize(ref f.R, cap);
                System.Array.Resize(ref f.P, cap);
                System.Array.Resize(ref f.Src, cap);
            }
            f.X[f.N] = x; f.Y[f.N] = y; f.R[f.N] = r; f.P[f.N] = r + f.BuddyR; f.Src[f.N] = src;
            f.N++;
        }

        /// <summary>
        /// Clears discs, walls and homes, then refills them in a fixed order. Objects come first,
        /// so their disc order follows object order and Src is the object index. Scenery follows
        /// with Src −1 − k, then the wilds, hearth and craft contributors. Objects that are absent,
        /// carried, held or at a non-finite position contribute nothing.
        /// </summary>
        public static void Rebuild(ValeShared v) {
            if (v == null) return;
            FootLayer f = Of(v);
            f.N = 0;
            f.WN = 0;
            f.HN = 0;
            List<WorldObject> objs = v.Objects;
            if (objs != null) {
                for (int i = 0; i < objs.Count; i++) {
                    WorldObject o = objs[i];
                    if (o == null || !o.Present || o.Carried || i == v.Held) continue;
                    if (!(Js.IsFinite(o.X) && Js.IsFinite(o.Y))) continue;
                    double r = ObjectR(v, i, o);
                    if (r > 0) Add(f, o.X, o.Y, r, i);
                }
            }
            for (int k = 0; k < f.SN; k++) Add(f, f.SX[k], f.SY[k], f.SR[k], -1 - k);
            if (v.Wilds != null) Wilds.FootDiscs(v, f);
            if (v.Hearth != null) Hearth.FootWalls(v, f);
            if (v.Craft != null) Craft.FootDiscs(v, f);
            // Only a changed disc, wall or ground marks the nav raster dirty.
            bool same = f.SigN == f.N;
            // The disc signature stores NavDisc's quantised centre and band, not the raw ones, so
            // a loose object moving within its cell leaves it unchanged. A change in disc count,
            // or an array that had to grow, counts as a change.
            if (f.SigX.Length < f.N) {
                int cap = System.Math.Max(f.N, f.SigX.Length * 2);
                System.Array.Resize(ref f.SigX, cap);
                System.Array.Resize(ref f.SigY, cap);
                System.Array.Resize(ref f.SigP, cap);
                same = false;
            }
            for (int i = 0; i < f.N; i++) {
                double sx, sy, sp;
                NavDisc(v, f, i, out sx, out sy, out sp);
                // All entries are copied even after a difference is found, so the arrays always
                // match the current discs when Rasterize reads them.
                if (same && (f.SigX[i] != sx || f.SigY[i] != sy || f.SigP[i] != sp)) same = false;
                f.SigX[i] = sx; f.SigY[i] = sy; f.SigP[i] = sp;
            }
            if (!same) { f.SigN = f.N; f.NavDirty = true; }

            // Each wall takes four slots of SigW, holding its two endpoints.
            bool sameW = f.SigWN == f.WN;
            if (f.SigW.Length < f.WN * 4) {
                f.SigW = new double[System.Math.Max(f.WN * 4, f.SigW.Length * 2)];
                sameW = false;
            }
            for (int i = 0; i < f.WN; i++) {
                int o = i * 4;
                if (sameW && (f.SigW[o] != f.WAX[i] || f.SigW[o + 1] != f.WAY[i]
                           || f.SigW[o + 2] != f.WBX[i] || f.SigW[o + 3] != f.WBY[i])) sameW = false;
                f.SigW[o] = f.WAX[i]; f.SigW[o + 1] = f.WAY[i]; f.SigW[o + 2] = f.WBX[i]; f.SigW[o + 3] = f.WBY[i];
            }
            if (!sameW) { f.SigWN = f.WN; f.NavDirty = true; }

            // A vale without ground compares as −1 against the last stamp.
            int gw = v.Ground != null ? Ground.WayStamp(v) : -1;
            if (gw != f.SigGround) { f.SigGround = gw; f.NavDirty = true; }
        }

        /// <summary>
        /// Returns the 64×64 grid with footprint obstacles shut, plus a stamp that changes whenever
        /// it is rebuilt. A null vale, a grid of another size, or a vale with no discs, walls or
        /// ground gets the input grid back with stamp 0. The raster is redone when NavDirty is set
        /// or a different grid array, compared by reference, is passed. The returned array is the
        /// layer's own buffer and is overwritten on the next rasterize.
        /// </summary>
        public static byte[] NavGrid(ValeShared v, byte[] grid, out long stamp) {
            stamp = 0;
            int g = 64;
            if (v == null || grid == null || grid.Length != g * g) return grid;
            FootLayer f = Fresh(v);
            if (!AnyFoot(v, f)) return grid;
            if (f.Nav == null || f.NavDirty || f.NavBase != grid) Rasterize(v, f, grid);
            stamp = f.NavStamp;
            return f.Nav;
        }

        /// <summary>
        /// Ground alone counts as a footprint, so vales with only ground still get rasters and
        /// snapping.
        /// </summary>
        static bool AnyFoot(ValeShared v, FootLayer f) {
            return f.N != 0 || f.WN != 0 || v.Ground != null;
        }

        static void NavDisc(ValeShared v, FootLayer f, int i, out double cx, out double cy, out double rr) {
            int s = f.Src[i];
            // A loose disc is one whose Src is an unlocked object. Scenery, contributor discs with
            // negative Src, and locked objects keep their exact centre and band.
            if (s >= 0 && s < v.Objects.Count && !v.Objects[s].Locked) {
                // A loose object's disc is centred on its cell and widened by half a cell diagonal.
                int dNav = 64;
                cx = (World2D.Idx(f.X[i], dNav) + 0.5) / dNav;
                cy = (World2D.Idx(f.Y[i], dNav) + 0.5) / dNav;
                // With span 640 a cell is 10 pixels, so the band grows by about 7.07 pixels. That
                // is the most the real centre can lie from its cell centre, so the widened disc
                // covers the real one wherever in the cell the object stands.
                rr = f.P[i] + v.Span / dNav * 0.7071067811865476;
            } else {
                cx = f.X[i];
                cy = f.Y[i];
                rr = f.P[i];
            }
        }

        /// <summary>
        /// Rebuilds only while the signature is reset (SigN below 0, as SetScenery leaves it).
        /// Otherwise the discs stay as last built, even if objects have moved since.
        /// </summary>
        static FootLayer Fresh(ValeShared v) {
            FootLayer f = Of(v);
            if (f.SigN < 0) Rebuild(v);
            return f;
        }

        public static int Count(ValeShared v) {
            FootLayer f = v == null ? null : v.Foot;
            return f == null ? 0 : f.N;
        }

        public static void Disc(ValeShared v, int i, out double x, out double y, out double r, out double p, out int src) {
            // No checks are made: the vale must already have a layer and i must be below Count.
            FootLayer f = v.Foot;
            x = f.X[i]; y = f.Y[i]; r = f.R[i]; p = f.P[i]; src = f.Src[i];
        }

        public static double BuddyROf(ValeShared v) {
            FootLayer f = v == null ? null : v.Foot;
            // Falls back to BUDDY_R when no layer exists yet.
            return f == null ? World2DFoot.BUDDY_R : f.BuddyR;
        }

        // Returns the disc or wall index, or -1: discs are 0..N-1, walls N..N+WN-1.
        static int InsideRes(ValeShared v, FootLayer f, double x, double y) {
            // Tests a resident against the bands. A disc hits when the pixel distance is strictly
            // below P. Walls are tried only inside a home circle containing the point and hit
            // below WP. Discs are checked before walls and walls before ground, and the first hit
            // in index order is returned, not the deepest.
            double span = v.Span;
            for (int i = 0; i < f.N; i++) {
                double dx = (x - f.X[i]) * span, dy = (y - f.Y[i]) * span, t = f.P[i];
                if (dx * dx + dy * dy < t * t) return i;
            }
            for (int h = 0; h < f.HN; h++) {
                if (!NearHome(f, h, span, x, y, 0)) continue;
                for (int s = f.HS0[h]; s < f.HS1[h]; s++) {
                    double wqx, wqy;
                    double d = WallD2(f, s, span, x, y, out wqx, out wqy), t = f.WP[s];
                    if (d < t * t) return f.N + s;
                }
            }
            if (v.Ground != null && Ground.SolidAt(v, x, y)) return GROUND_HIT;
            return -1;
        }

        static int InsideObj(ValeShared v, FootLayer f, double x, double y, int self, double selfR) {
            // Like InsideRes, but for an object of radius selfR: it keeps R + selfR + OBJ_CLEAR
            // from each disc's solid radius and from each wall's WR, ignoring the resident bands,
            // and skips discs whose Src is self. Example: a 2.7 easel must stay at least 3.21
            // pixels from a 0.21 plush's centre. Homes are widened by the same amount so walls
            // near a home's rim are not missed.
            double span = v.Span;
            for (int i = 0; i < f.N; i++) {
                if (self >= 0 && f.Src[i] == self) continue;
                double dx = (x - f.X[i]) * span, dy = (y - f.Y[i]) * span;
                double t = f.R[i] + selfR + OBJ_CLEAR;
                if (dx * dx + dy * dy < t * t) return i;
            }
            for (int h = 0; h < f.HN; h++) {
                if (!NearHome(f, h, span, x, y, selfR + OBJ_CLEAR)) continue;
                for (int s = f.HS0[h]; s < f.HS1[h]; s++) {
                    double wqx, wqy;
                    double d = WallD2(f, s, span, x, y, out wqx, out wqy);
                    double t = f.WR[s] + selfR + OBJ_CLEAR;
                    if (d < t * t) return f.N + s;
                }
            }
            if (v.Ground != null && Ground.SolidAt(v, x, y)) return GROUND_HIT;
            return -1;
        }

        // A RESIDENT's foot: the grid AND the scenery.
        public static bool OpenFor(ValeShared v, double x, double y) {
            // A null vale places no limit, and with no layer only the grid counts. The layer is
            // read as it is, never rebuilt, and ground is consulted only through an existing
            // layer.
            if (v == null) return true;
            if (!World2D.IsOpen(v.Grid, x, y)) return false;
            FootLayer f = v.Foot;
            return f == null || InsideRes(v, f, x, y) < 0;
        }

        // A placed OBJECT's, at that object's OWN radius.
        public static bool OpenForThing(ValeShared v, double x, double y, int kind) {
            if (v == null) return true;
            if (!World2D.IsOpen(v.Grid, x, y)) return false;
            FootLayer f = v.Foot;
            // Passing int.MinValue as self means no disc is skipped, so an object whose own disc
            // is already at this spot is blocked by it.
            return f == null || InsideObj(v, f, x, y, int.MinValue, KindR(kind)) < 0;
        }

        // Inside anything at all — the stranded test.
        public static bool InsideAny(ValeShared v, double x, double y) {
            FootLayer f = v == null ? null : v.Foot;
            // Checks resident bands and ground but not the byte grid, and is false when no layer
            // exists.
            return f != null && InsideRes(v, f, x, y) >= 0;
        }

        // Inside a disc or wall's solid radius grown by margin; strict.
        public static bool InsideRaw(ValeShared v, double x, double y, double margin) {
            // Uses the solid radii R and WR plus margin rather than the resident bands. It tests
            // every wall without home culling and ignores ground and the grid.
            FootLayer f = v == null ? null : v.Foot;
            if (f == null) return false;
            double span = v.Span;
            for (int i = 0; i < f.N; i++) {
                double dx = (x - f.X[i]) * span, dy = (y - f.Y[i]) * span;
                double t = f.R[i] + margin;
                if (dx * dx + dy * dy < t * t) return true;
            }
            for (int s = 0; s < f.WN; s++) {
                double wqx, wqy;
                double d = WallD2(f, s, span, x, y, out wqx, out wqy), t = f.WR[s] + margin;
                if (d < t * t) return true;
            }
            return false;
        }

        // A step may not go deeper into a disc or wall than where it started, nor
        // climb onto solid ground from open ground.
        public static bool StepOk(ValeShared v, double x0, double y0, double x1, double y1) {
            // For each obstacle whose band contains the end point, compares squared pixel
            // distances at start and end. Equal depth is allowed, so sliding along or backing out
            // of a band passes, while moving closer to the centre fails. Example: starting 1.5
            // pixels from a centre with P 2.42, ending at 1.6 passes and ending at 1.4 fails.
            // Walls are checked only within homes containing the end point, and v must not be
            // null.
            FootLayer f = Fresh(v);
            double span = v.Span;
            for (int i = 0; i < f.N; i++) {
                double xx = (x1 - f.X[i]) * span, yy = (y1 - f.Y[i]) * span;
                double went = xx * xx + yy * yy, t = f.P[i] * f.P[i];
                if (went < t) {
                    double ox = (x0 - f.X[i]) * span, oy = (y0 - f.Y[i]) * span;
                    if (went < ox * ox + oy * oy) return false;
                }
            }
            for (int h = 0; h < f.HN; h++) {
                if (!NearHome(f, h, span, x1, y1, 0)) continue;
                for (int s = f.HS0[h]; s < f.HS1[h]; s++) {
                    double wqx, wqy;
                    double went = WallD2(f, s, span, x1, y1, out wqx, out wqy);
                    double t = f.WP[s] * f.WP[s];
                    if (went < t && went < WallD2(f, s, span, x0, y0, out wqx, out wqy)) return false;
                }
            }
            if (v.Ground != null && Ground.SolidAt(v, x1, y1) && !Ground.SolidAt(v, x0, y0)) return false;
            return true;
        }

        // A straight line is clear when the grid, the ground and every disc and wall
        // allow it; a line starting inside an obstacle may leave it.
        public static bool LineClear(ValeShared v, byte[] grid, double x0, double y0, double x1, double y1) {
            // Checks the grid first, then ground, then the footprint; each layer can only reject.
            if (!World2DNav.LineOpen(grid, x0, y0, x1, y1)) return false;
            if (v == null) return true;
            if (v.Ground != null && !Ground.LineClear(v, x0, y0, x1, y1)) return false;
            FootLayer f = Fresh(v);
            if (f.N == 0 && f.WN == 0) return true;
            double span = v.Span;
            double ax = x0 * span, ay = y0 * span, bx = x1 * span, by = y1 * span;
            double dx = bx - ax, dy = by - ay, den = dx * dx + dy * dy;
            // For each disc, clamped projection finds the closest point of the pixel-space segment
            // to the centre, and a pass nearer than the band P blocks. Discs whose band already
            // contains the start are skipped, so a resident standing inside can walk out.
            for (int i = 0; i < f.N; i++) {
                double cx = f.X[i] * span, cy = f.Y[i] * span;
                double t2 = f.P[i] * f.P[i];
                double ex = ax - cx, ey = ay - cy;
                if (ex * ex + ey * ey < t2) continue;
                double t = den > 0 ? ((cx - ax) * dx + (cy - ay) * dy) / den : 0;
                if (t < 0) t = 0; else if (t > 1) t = 1;
                double fx = ax + dx * t - cx, fy = ay + dy * t - cy;
                if (fx * fx + fy * fy < t2) return false;
            }
            // A home is skipped when the whole line stays at least HR pixels from its centre.
            // Within a home, walls whose band contains the start are skipped, and the rest block
            // when the closest approach between line and wall is under WP.
            for (int h = 0; h < f.HN; h++) {
                double hx = f.HX[h], hy = f.HY[h], rr = f.HR[h];
                if (PtSeg2(span, hx, hy, x0, y0, x1, y1) >= rr * rr) continue;
                for (int s = f.HS0[h]; s < f.HS1[h]; s++) {
                    double st2 = f.WP[s] * f.WP[s];
                    double wqx, wqy;
                    if (WallD2(f, s, span, x0, y0, out wqx, out wqy) < st2) continue;
                    double wallQ = SegSegD2(span, x0, y0, x1, y1, f.WAX[s], f.WAY[s], f.WBX[s], f.WBY[s]);
                    if (wallQ < st2) return false;
                }
            }
            return true;
        }

        // Pushes a goal that lies inside the footprint out to open ground. Returns
        // true when the goal was moved.
        public static bool Goal(ValeShared v, ref double tx, ref double ty, double fx, double fy) {
            // Does nothing for non-finite targets, or when the target is already clear of every
            // band and of ground; this check ignores the grid.
            if (v == null || !Js.IsFinite(tx) || !Js.IsFinite(ty)) return false;
            FootLayer f = Fresh(v);
            if (!AnyFoot(v, f) || InsideRes(v, f, tx, ty) < 0) return false;
            double span = v.Span;
            double x = tx, y = ty;
            // Each pass sums a push from every disc and wall whose reach (band plus RIM_MARGIN)
            // holds the point, each as long as reach minus distance along the away direction, then
            // moves by the total. Passes stop early once nothing overlaps. Example: a point 1
            // pixel from a disc with P 2 has reach 2.25 and is pushed 1.25 pixels straight out.
            // Pushes from overlapping obstacles can cancel, so the loop is bounded by
            // DeflectPasses and a final step follows.
            for (int pass = 0; pass < f.DeflectPasses; pass++) {
                double dx = 0, dy = 0;
                int k = 0;
                for (int i = 0; i < f.N; i++) {
                    double reach = f.P[i] + RIM_MARGIN;
                    double ex = (x - f.X[i]) * span, ey = (y - f.Y[i]) * span;
                    double d = ex * ex + ey * ey;
                    if (d >= reach * reach) continue;
                    double d0 = System.Math.Sqrt(d);
                    double px, py;
                    Away(f, i, span, ex, ey, d0, fx, fy, out px, out py);
                    dx += px * (reach - d0);
                    dy += py * (reach - d0);
                    k++;
                }
                for (int s = 0; s < f.WN; s++) {
                    double wqx, wqy;
                    double reach = f.WP[s] + RIM_MARGIN;
                    double dd = WallD2(f, s, span, x, y, out wqx, out wqy);
                    if (dd >= reach * reach) continue;
                    double d0 = System.Math.Sqrt(dd);
                    double px, py;
                    WallAway(f, s, span, x, y, wqx, wqy, d0, fx, fy, out px, out py);
                    dx += px * (reach - d0);
                    dy += py * (reach - d0);
                    k++;
                }
                if (k == 0) break;
                // Pushes are in pixels; dividing by span returns to unit coordinates.
                x += dx / span;
                y += dy / span;
            }
            // The deepest remaining intrusion, disc or wall, is resolved last.
            int far = -1;
            // Only intrusions deeper than 1e-9 pixels count. A later wall deeper than every disc
            // clears far, so the wall branch is taken.
            double farGot = 1e-9;
            for (int i = 0; i < f.N; i++) {
                double reach = f.P[i] + RIM_MARGIN;
                double dx = (x - f.X[i]) * span, dy = (y - f.Y[i]) * span;
                double grace = reach - System.Math.Sqrt(dx * dx + dy * dy);
                if (grace > farGot) { farGot = grace; far = i; }
            }
            int farWall = -1;
            for (int s = 0; s < f.WN; s++) {
                double wqx, wqy;
                double grace = f.WP[s] + RIM_MARGIN - System.Math.Sqrt(WallD2(f, s, span, x, y, out wqx, out wqy));
                if (grace > farGot) { farGot = grace; farWall = s; far = -1; }
            }
            // The chosen obstacle puts the point exactly on its reach: for a wall, that far from
            // its nearest point q along the away direction; for a disc, that far from the centre.
            // Other obstacles may still cover that point, which the check below catches.
            if (farWall >= 0) {
                double qx, qy;
                double d0 = System.Math.Sqrt(WallD2(f, farWall, span, x, y, out qx, out qy));
                double reach = f.WP[farWall] + RIM_MARGIN;
                double px, py;
                WallAway(f, farWall, span, x, y, qx, qy, d0, fx, fy, out px, out py);
                x = qx + px * reach / span;
                y = qy + py * reach / span;
            } else if (far >= 0) {
                double reach = f.P[far] + RIM_MARGIN;
                double ex = (x - f.X[far]) * span, ey = (y - f.Y[far]) * span;
                double px, py;
                Away(f, far, span, ex, ey, System.Math.Sqrt(ex * ex + ey * ey), fx, fy, out px, out py);
                x = f.X[far] + px * reach / span;
                y = f.Y[far] + py * reach / span;
            }
            // After World2D.ClampWall, a point still on a closed cell or inside any band falls
            // back to the open interior cell nearest the original target. If there is none, the
            // target is left unchanged and false is returned.
            x = World2D.ClampWall(x);
            y = World2D.ClampWall(y);
            if (!World2D.IsOpen(v.Grid, x, y) || InsideRes(v, f, x, y) >= 0) {
                x = tx;
                y = ty;
                if (!SnapRes(v, f, ref x, ref y)) return false;
            }
            tx = x;
            ty = y;
            return true;
        }

        // Unit direction away from wall j; on the wall itself, its normal facing (fx, fy).
        static void WallAway(FootLayer f, int j, double span, double x, double y, double qx, double qy, double d, double fx, double fy, out double ux, out double uy) {
            // Normally returns the unit vector from the nearest point q to the point, in pixels.
            // On the wall itself it uses the normal (−dy, dx)/len, flipped to face (fx, fy) as
            // seen from q. A zero-length wall, or one giving NaN, falls back to +x.
            if (d > 1e-9) {
                ux = (x - qx) * span / d;
                uy = (y - qy) * span / d;
                return;
            }
            double dx = f.WBX[j] - f.WAX[j], dy = f.WBY[j] - f.WAY[j];
            double len = System.Math.Sqrt(dx * dx + dy * dy);
            if (!(len > 0)) { ux = 1; uy = 0; return; }
            double nx = -dy / len, ny = dx / len;
            if ((fx - qx) * nx + (fy - qy) * ny < 0) { nx = -nx; ny = -ny; }
            ux = nx;
            uy = ny;
        }

        // Unit direction away from disc i; at its centre, toward (fx, fy).
        static void Away(FootLayer f, int i, double span, double ex, double ey, double d, double fx, double fy, out double ux, out double uy) {
            // At the centre the direction points toward (fx, fy), so the goal is pushed out on
            // that point's side. If (fx, fy) is also at the centre, it falls back to +x.
            if (d > 1e-9) {
                ux = ex / d;
                uy = ey / d;
                return;
            }
            double ax = (fx - f.X[i]) * span, ay = (fy - f.Y[i]) * span;
            double len = System.Math.Sqrt(ax * ax + ay * ay);
            if (len > 1e-9) {
                ux = ax / len;
                uy = ay / len;
                return;
            }
            ux = 1;
            uy = 0;
        }

        // The arrival radius at a point: widened so a goal inside the footprint
        // counts as reached from its rim.
        public static double AtRadius(ValeShared v, double x, double y, double baseU) {
            // r starts at baseU and is compared with pixel quantities. For each band holding the
            // point, need is the distance out to the band plus RIM_MARGIN along the radius, plus
            // ARRIVE_U and 0.05. Example: P 2 and a point 0.5 pixels from the centre give 2 + 0.25
            // − 0.5 + 0.22 + 0.05 = 2.02. The largest need wins, never below baseU, and ground is
            // not considered.
            FootLayer f = v == null ? null : v.Foot;
            if (f == null || (f.N == 0 && f.WN == 0)) return baseU;
            double r = baseU;
            double span = v.Span;
            for (int i = 0; i < f.N; i++) {
                double dx = (x - f.X[i]) * span, dy = (y - f.Y[i]) * span;
                double d = dx * dx + dy * dy;
                if (d < f.P[i] * f.P[i]) {
                    double need = f.P[i] + RIM_MARGIN - System.Math.Sqrt(d) + ARRIVE_U + 0.05;
                    if (need > r) r = need;
                }
            }
            for (int s = 0; s < f.WN; s++) {
                double wqx, wqy;
                double d = WallD2(f, s, span, x, y, out wqx, out wqy);
                if (d < f.WP[s] * f.WP[s]) {
                    double need = f.WP[s] + RIM_MARGIN - System.Math.Sqrt(d) + ARRIVE_U + 0.05;
                    if (need > r) r = need;
                }
            }
            return r;
        }

        // The nearest open interior cell centre a resident may stand on.
        static bool SnapRes(ValeShared v, FootLayer f, ref double x, ref double y) {
            // Scans the 62×62 interior cells, excluding the border row and column, for the open
            // cell centre nearest in unit distance that no band or ground covers. Ties keep the
            // first cell in row-major order. InsideRes runs only for cells nearer than the current
            // best. x and y are written only on success, so a false return leaves them as given.
            byte[] grid = v.Grid;
            int g = 64;
            if (grid == null || grid.Length != g * g) return false;
            int best = -1;
            double bestD = double.MaxValue;
            for (int iy = 1; iy < g - 1; iy++) {
                for (int ix = 1; ix < g - 1; ix++) {
                    if (grid[iy * g + ix] != 0) continue;
                    double cx = (ix + 0.5) / g, cy = (iy + 0.5) / g;
                    double dx = cx - x, dy = cy - y, d = dx * dx + dy * dy;
                    if (d < bestD && InsideRes(v, f, cx, cy) < 0) { bestD = d; best = iy * g + ix; }
                }
            }
            if (best < 0) return false;
            x = (best % g + 0.5) / g;
            y = (best / g + 0.5) / g;
            return true;
        }

        // Keeps a placed object where it is when it fits, else moves it to the
        // nearest cell centre that does, else to any open cell.
        static bool PlaceThing(ValeShared v, FootLayer f, ref double x, ref double y, int self, double selfR) {
            // First keeps a position that already fits. Next it searches interior cell centres
            // like SnapRes, but with InsideObj clearances and the object's own disc ignored. Last
            // it falls back to World2D.SnapOpen, which is given only the grid, so the result may
            // still overlap the footprint.
            if (!Js.IsFinite(x) || !Js.IsFinite(y)) return false;
            byte[] grid = v.Grid;
            if (World2D.IsOpen(grid, x, y) && InsideObj(v, f, x, y, self, selfR) < 0) return true;
            int g = 64;
            if (grid != null && grid.Length == g * g) {
                int best = -1;
                double bestD = double.MaxValue;
                for (int iy = 1; iy < g - 1; iy++) {
                    for (int ix = 1; ix < g - 1; ix++) {
                        if (grid[iy * g + ix] != 0) continue;
                        double cx = (ix + 0.5) / g, cy = (iy + 0.5) / g;
                        double dx = cx - x, dy = cy - y, d = dx * dx + dy * dy;
                        if (d < bestD && InsideObj(v, f, cx, cy, self, selfR) < 0) { bestD = d; best = iy * g + ix; }
                    }
                }
                if (best >= 0) {
                    x = (best % g + 0.5) / g;
                    y = (best / g + 0.5) / g;
                    return true;
                }
            }
            return World2D.SnapOpen(grid, ref x, ref y);
        }

        public static void ThingAt(ValeShared v, int kind, int self, ref double x, ref double y) {
            // Leaves x and y alone when there is no footprint, and restores them if every
            // placement step fails.
            if (v == null) return;
            FootLayer f = Fresh(v);
            if (!AnyFoot(v, f)) return;
            double ox = x, oy = y;
            if (!PlaceThing(v, f, ref x, ref y, self, KindR(kind))) {
                x = ox;
                y = oy;
            }
        }

        public static bool ThingFits(ValeShared v, int kind, int self, double x, double y) {
            // Unlike OpenForThing, this rebuilds when needed and skips the object's own disc. It
            // also rejects points Hearth.InsideIndex reports, even when no footprint exists. With
            // a null vale, only World2D.IsOpen on a null grid decides.
            if (!World2D.IsOpen(v != null ? v.Grid : null, x, y)) return false;
            if (v == null) return true;
            FootLayer f = Fresh(v);
            if (AnyFoot(v, f) && InsideObj(v, f, x, y, self, KindR(kind)) >= 0) return false;
            return v.Hearth == null || Hearth.InsideIndex(v, x, y) < 0;
        }

        public static void ResidentAt(ValeShared v, ref double x, ref double y) {
            // A resident already on an open cell outside every band stays put. Otherwise it goes
            // to SnapRes's nearest cell, or stays where it was if none is found.
            if (v == null) return;
            FootLayer f = Fresh(v);
            if (!AnyFoot(v, f)) return;
            if (World2D.IsOpen(v.Grid, x, y) && InsideRes(v, f, x, y) < 0) return;
            SnapRes(v, f, ref x, ref y);
        }

        internal static bool FootOk(ValeShared v, double x, double y) {
            // Reads the layer as it is, without Fresh, and v must not be null.
            FootLayer f = v.Foot;
            return World2D.IsOpen(v.Grid, x, y) && (f == null || InsideRes(v, f, x, y) < 0);
        }

        internal static bool SnapFoot(ValeShared v, ref double x, ref double y) {
            // Like ResidentAt, but reports success and rejects non-finite points; v must not be
            // null.
            if (!Js.IsFinite(x) || !Js.IsFinite(y)) return false;
            FootLayer f = Fresh(v);
            if (World2D.IsOpen(v.Grid, x, y) && InsideRes(v, f, x, y) < 0) return true;
            return SnapRes(v, f, ref x, ref y);
        }

        // Moves loose objects and residents that stand inside the footprint out to
        // open ground; returns how many moved. With record, notes what each
        // resident was freed from.
        public static int Settle(ValeShared v, bool record) {
            // Rebuild runs first so the discs reflect current objects. Objects are handled one at
            // a time, and each moved object's disc is updated in place so later objects are placed
            // around its new position. Residents are checked afterwards against those final
            // positions. Locked and held objects and build sites are never moved.
            if (v == null) return 0;
            Rebuild(v);
            FootLayer f = v.Foot;
            if (!AnyFoot(v, f)) return 0;
            int moved = 0;
            List<WorldObject> objs = v.Objects;
            for (int i = 0; i < objs.Count; i++) {
                WorldObject o = objs[i];
                if (o == null || !o.Present || o.Carried || o.Locked || i == v.Held) continue;
                if (!(Js.IsFinite(o.X) && Js.IsFinite(o.Y)) || IsSite(v, i)) continue;
                double r = KindR(o.Kind);
                if (InsideObj(v, f, o.X, o.Y, i, r) < 0) continue;
                double x = o.X, y = o.Y;
                if (!PlaceThing(v, f, ref x, ref y, i, r)) continue;
                // Unchanged coordinates count as not moved, even when PlaceThing succeeded. A
                // moved object's velocity is zeroed.
                if (x == o.X && y == o.Y) continue;
                o.X = x;
                o.Y = y;
                o.Vx = 0;
                o.Vy = 0;
                moved++;
                for (int k = 0; k < f.N; k++) {
                    if (f.Src[k] == i) { f.X[k] = x; f.Y[k] = y; }
                }
            }
            for (int j = 0; j < v.Residents.Count; j++) {
                Sim sim = v.Residents[j];
                World w = sim != null ? sim.World : null;
                if (w == null || !sim.Alive || w.Carried || w.Dim != 2 || w.Shared != v) continue;
                // A resident on a raised level keeps it while a deck lies beneath. Otherwise it is
                // brought down to level 0 before the footprint test.
                if (w.Lv != 0) {
                    if (Ground.DeckUnder(v, w.X, w.Y) >= 0) continue;
                    w.Lv = 0;
                }
                int hit = InsideRes(v, f, w.X, w.Y);
                if (hit < 0) continue;
                double x = w.X, y = w.Y;
                // Landing2D picks the spot, and only an actual change counts. With record, the
                // obstacle's name is appended. Entries build up until ClearRecord; a resident
                // moved twice gets two entries, and UnstuckFrom returns the first.
                World2DStep.Landing2D(sim, ref x, ref y);
                if (x == w.X && y == w.Y) continue;
                w.X = x;
                w.Y = y;
                moved++;
                if (record) f.Unstuck.Add(new KeyValuePair<Sim, string>(sim, What(v, f, hit)));
            }
            return moved;
        }

        // A readable name for the obstacle an inside test returned.
        static string What(ValeShared v, FootLayer f, int i) {
            // Maps an inside-test result back to its source, checking GROUND_HIT first, then wall
            // indices (N and above) via WSrc. Disc Src ranges follow: −4000 and below is craft,
            // −1000 down to −3999 is wilds, other negatives are scenery index −1 − src, and
            // non-negatives are object indices. A build site uses its blueprint name, and a cairn
            // blueprint reads "the cairn".
            if (i == GROUND_HIT) return "the rising water";
            if (i >= f.N) return Hearth.FootWhat(v, f.WSrc[i - f.N]);
            int src = f.Src[i];
            if (src <= -4000) return Craft.FootWhat(v, src);
            if (src <= -1000) return Wilds.FootWhat(v, src);
            if (src < 0) {
                int k = -1 - src;
                return "the " + (k < f.SN ? f.SName[k] : "rock");
            }
            int site = World2DBuild.StructureOfSite(v, src);
            if (site >= 0) {
                BlueprintSpec bp = World2DBuild.Of(v.Structures[site].Bp);
                if (bp != null) return bp.Key == "cairn" ? "the cairn" : bp.Name;
            }
            WorldObject o = src < v.Objects.Count ? v.Objects[src] : null;
            switch (o != null ? o.Kind : -1) {
                case (int)Gen.Kind.Easel: return "the easel";
                case (int)Gen.Kind.Dispenser: return "the dispenser";
                case (int)Gen.Kind.Cairn: return "the cairn";
                case (int)Gen.Kind.Plush: return "the plush";
            }
            return "a thing";
        }

        public static string UnstuckFrom(Sim sim) {
            // Linear search returning the first name recorded for this resident, or null when
            // there is none.
            World w = sim != null ? sim.World : null;
            FootLayer f = w != null && w.Shared != null ? w.Shared.Foot : null;
            if (f == null) return null;
            for (int i = 0; i < f.Unstuck.Count; i++) {
                if (f.Unstuck[i].Key == sim) return f.Unstuck[i].Value;
            }
            return null;
        }

        public static int UnstuckCount(ValeShared v) {
            FootLayer f = v == null ? null : v.Foot;
            return f == null ? 0 : f.Unstuck.Count;
        }

        internal static void ClearRecord(ValeShared v) {
            FootLayer f = v == null ? null : v.Foot;
            if (f != null && f.Unstuck.Count > 0) f.Unstuck.Clear();
        }

        internal static void SetArrived(Sim sim, bool on) {
            // Arrived is indexed by position in Residents. It is reallocated, dropping every flag,
            // when setting a flag while its length no longer matches the resident count. Clearing
            // while the array is stale does nothing.
            World w = sim != null ? sim.World : null;
            ValeShared v = w != null ? w.Shared : null;
            if (v == null) return;
            int i = v.Residents.IndexOf(sim);
            if (i < 0) return;
            FootLayer f = Of(v);
            if (f.Arrived.Length != v.Residents.Count) {
                if (!on) return;
                f.Arrived = new bool[v.Residents.Count];
            }
            f.Arrived[i] = on;
        }

        public static bool Arrived(Sim sim) {
            // False for unknown residents or indices beyond the array.
            World w = sim != null ? sim.World : null;
            ValeShared v = w != null ? w.Shared : null;
            FootLayer f = v != null ? v.Foot : null;
            if (f == null) return false;
            int i = v.Residents.IndexOf(sim);
            return i >= 0 && i < f.Arrived.Length && f.Arrived[i];
        }

        // Closes open grid cells that cannot be reached from the open cell nearest
        // the centre once scenery and ground are counted, then moves objects off
        // closed cells. Returns how many cells were closed.
        public static int ClosePockets(ValeShared v) {
            // Works on a copy named shut, where only discs with negative Src (scenery and
            // contributor discs, not objects) are closed at their resident band, plus the ground
            // raster. The real grid is changed only at the end.
            int g = 64;
            if (v == null || v.Grid == null || v.Grid.Length != g * g) return 0;
            Rebuild(v);
            FootLayer f = Of(v);
            double span = v.Span;
            byte[] shut = new byte[g * g];
            System.Array.Copy(v.Grid, shut, g * g);
            for (int i = 0; i < f.N; i++) {
                if (f.Src[i] >= 0) continue;
                ShutDisc(shut, g, span, f.X[i], f.Y[i], f.P[i]);
            }
            if (v.Ground != null) Ground.RasterInto(v, shut);

            // The flood starts from the grid's open cell nearest the centre. If that cell is
            // covered in shut, rings at Chebyshev distance 1 to 6 around it are searched for an
            // uncovered cell. If none is found, nothing is closed.
            double sx = 0.5, sy = 0.5;
            World2D.SnapOpen(v.Grid, ref sx, ref sy);
            int start = World2D.GridIndex(sx, sy);
            if (shut[start] != 0) {
                int scx = start % g, scy = start / g;
                start = -1;
                for (int ring = 1; ring <= 6 && start < 0; ring++) {
                    for (int iy = scy - ring; iy <= scy + ring && start < 0; iy++) {
                        for (int ix = scx - ring; ix <= scx + ring && start < 0; ix++) {
                            if (ix < 0 || iy < 0 || ix >= g || iy >= g) continue;
                            if (System.Math.Max(System.Math.Abs(ix - scx), System.Math.Abs(iy - scy)) != ring) continue;
                            if (shut[iy * g + ix] == 0) start = iy * g + ix;
                        }
                    }
                }
                if (start < 0) return 0;
            }

            bool[] seen = new bool[g * g];
            int[] queue = new int[g * g];
            int head = 0, tail = 0;
            seen[start] = true;
            queue[tail++] = start;
            // Ground links are read in groups of four ints, from-cell then to-cell, letting the
            // flood jump between cells that are not neighbours.
            int[] links = v.Ground != null ? Ground.LinksOf(v) : null;
            while (head < tail) {
                int c = queue[head++];
                int cx = c % g, cy = c / g;
                if (links != null) {
                    for (int k = 0; k + 3 < links.Length; k += 4) {
                        if (links[k] != c) continue;
                        int to = links[k + 1];
                        if (shut[to] == 0 && !seen[to]) { seen[to] = true; queue[tail++] = to; }
                    }
                }
                // Eight-way flood through cells open in shut. seen marks each cell once, so the
                // queue of g*g entries cannot overflow.
                for (int oy = -1; oy <= 1; oy++) {
                    for (int ox = -1; ox <= 1; ox++) {
                        if (ox == 0 && oy == 0) continue;
                        int nx = cx + ox, ny = cy + oy;
                        if (nx < 0 || ny < 0 || nx >= g || ny >= g) continue;
                        // A diagonal step needs both side cells open.
                        if (ox != 0 && oy != 0 && (shut[cy * g + nx] != 0 || shut[ny * g + cx] != 0)) continue;
                        int n = ny * g + nx;
                        if (shut[n] == 0 && !seen[n]) { seen[n] = true; queue[tail++] = n; }
                    }
                }
            }

            // Unreached cells that are open in shut are cut off and closed. Unreached cells
            // covered by a disc or ground stay open while a reached cell centre lies within reach
            // pixels, where reach subtracts half a cell diagonal. Example: span 64 makes a cell 1
            // pixel, reach ≈ 3.747, and rc = 4 cells are searched each way.
            double cell = span / g;
            double reach = 4.454545454545454 - cell * 0.70711;
            int rc = (int)System.Math.Ceiling(reach / cell);
            int closed = 0;
            for (int c = 0; c < g * g; c++) {
                if (v.Grid[c] != 0 || seen[c]) continue;
                if (shut[c] == 0) {
                    v.Grid[c] = 1;
                    closed++;
                    continue;
                }
                // A covered cell stays open while reached cells lie close by.
                int cx = c % g, cy = c / g;
                bool near = false;
                for (int iy = System.Math.Max(0, cy - rc); iy <= System.Math.Min(g - 1, cy + rc) && !near; iy++) {
                    for (int ix = System.Math.Max(0, cx - rc); ix <= System.Math.Min(g - 1, cx + rc) && !near; ix++) {
                        if (!seen[iy * g + ix]) continue;
                        double dx = (ix - cx) * cell, dy = (iy - cy) * cell;
                        if (dx * dx + dy * dy <= reach * reach) near = true;
                    }
                }
                if (!near) {
                    v.Grid[c] = 1;
                    closed++;
                }
            }
            // When something closed, every present object on a now-closed cell is moved to an open
            // one by SnapOpen, or kept in place if that fails. The layer is then rebuilt with the
            // nav raster marked dirty.
            if (closed == 0) return 0;
            for (int i = 0; i < v.Objects.Count; i++) {
                WorldObject o = v.Objects[i];
                if (o == null || !o.Present || v.Grid[World2D.GridIndex(o.X, o.Y)] == 0) continue;
                double ox = o.X, oy = o.Y;
                if (World2D.SnapOpen(v.Grid, ref ox, ref oy)) {
                    o.X = ox;
                    o.Y = oy;
                }
            }
            f.NavDirty = true;
            Rebuild(v);
            return closed;
        }

        // Marks every open cell whose centre lies within p pixels of (cx, cy).
        static void ShutDisc(byte[] cells, int g, double span, double cx, double cy, double p) {
            // p is in pixels and ru is the same radius in unit coordinates. The bounding box gets
            // one extra cell on each side and is clamped to the grid. Cells already closed are
            // left as they are, and the centre test is strict.
            double ru = p / span;
            double p2 = p * p;
            int x0 = System.Math.Max(0, World2D.Idx(cx - ru, g) - 1);
            int x1 = System.Math.Min(g - 1, World2D.Idx(cx + ru, g) + 1);
            int y0 = System.Math.Max(0, World2D.Idx(cy - ru, g) - 1);
            int y1 = System.Math.Min(g - 1, World2D.Idx(cy + ru, g) + 1);
            for (int iy = y0; iy <= y1; iy++) {
                for (int ix = x0; ix <= x1; ix++) {
                    int c = iy * g + ix;
                    if (cells[c] != 0) continue;
                    double dx = ((ix + 0.5) / g - cx) * span, dy = ((iy + 0.5) / g - cy) * span;
                    if (dx * dx + dy * dy < p2) cells[c] = 1;
                }
            }
        }

        /// <summary>
        /// Refreshes the cached raster from the given grid. Discs come from the signature arrays
        /// (quantised centres, widened bands), walls shut cells whose centres lie within their band
        /// WP, each home shuts its whole HR circle, and ground is drawn last. Remembering the base
        /// grid by reference and taking a new stamp lets NavGrid and its callers detect a changed
        /// raster.
        /// </summary>
        static void Rasterize(ValeShared v, FootLayer f, byte[] grid) {
            int g = 64;
            if (f.Nav == null) f.Nav = new byte[g * g];
            System.Array.Copy(grid, f.Nav, g * g);
            double span = v.Span;
            for (int i = 0; i < f.N; i++) ShutDisc(f.Nav, g, span, f.SigX[i], f.SigY[i], f.SigP[i]);
            for (int s = 0; s < f.WN; s++) {
                // Bounding box of the segment grown by its band and one cell, clamped to the grid;
                // only cells inside it are measured.
                double ru = f.WP[s] / span;
                int x0 = System.Math.Max(0, World2D.Idx(System.Math.Min(f.WAX[s], f.WBX[s]) - ru, g) - 1);
                int x1 = System.Math.Min(g - 1, World2D.Idx(System.Math.Max(f.WAX[s], f.WBX[s]) + ru, g) + 1);
                int y0 = System.Math.Max(0, World2D.Idx(System.Math.Min(f.WAY[s], f.WBY[s]) - ru, g) - 1);
                int y1 = System.Math.Min(g - 1, World2D.Idx(System.Math.Max(f.WAY[s], f.WBY[s]) + ru, g) + 1);
                double p2 = f.WP[s] * f.WP[s];
                for (int iy = y0; iy <= y1; iy++) {
                    for (int ix = x0; ix <= x1; ix++) {
                        int c = iy * g + ix;
                        double wqx, wqy;
                        if (f.Nav[c] == 0 && WallD2(f, s, span, (ix + 0.5) / g, (iy + 0.5) / g, out wqx, out wqy) < p2) f.Nav[c] = 1;
                    }
                }
            }
            for (int h = 0; h < f.HN; h++) ShutDisc(f.Nav, g, span, f.HX[h], f.HY[h], f.HR[h]);
            if (v.Ground != null) Ground.RasterInto(v, f.Nav);
            f.NavBase = grid;
            f.NavDirty = false;
            f.NavStamp = System.Threading.Interlocked.Increment(ref _navSeq);
        }
    }
}

/*
 * Builds fur tufts as tapered strands for ears, tails and legs, and draws strands as round cones
 * into the voxel grid, each tagged with its part's writer id. It then plans and applies the
 * print's colours. WriterOf gives each part a byte id, and RasterStrands makes that id the grid's
 * current writer. NewPlan maps writer ids to zones and colours, ChooseColours averages each zone's
 * colour over the surface cells, and Join merges zones down to the printer's filament count.
 * LateCuts carves features whose colour was merged away, and Paint relabels surface cells by zone,
 * cleans tiny patches and turns zones into filament numbers. ChooseColours stores the plan in
 * c.Plan, so it must run before LateCuts and Paint.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Body.Print
{
    public static partial class PrintForge
    {
        /// <summary>
        /// Appends tufts to res in three groups. Every random jitter comes from one generator
        /// seeded from fur.seed, so the same seed and part list always give the same tufts, but any
        /// added or removed tr.Next call shifts every later tuft. rMin is the thinnest tip radius,
        /// and hem caps how far leg tufts reach upward.
        /// </summary>
        private static void PartFur(Ctx c, System.Collections.Generic.List<Strand> res,
            Look L, double rMin, double hem, uint nseed)
        {
            var fur = c.In.Fur; var K = c.K;
            double fu = Clamp01(fur.fur), sp = Clamp01(fur.spike);
            double H = c.U(K.heightMm); V3 up = new V3(0, 1, 0);
            V3 down = new V3(0, -1, 0);
            var tr = new Rng(fur.seed ^ 0xBB67AE85u);
            // fu and sp are clamped to 0..1, and si is Sm over the larger of fu and 0.8·sp; with
            // si at 0.05 or less no ear tufts are made.
            double si = Sm(0.45, 0.95, Math.Max(sp * 0.8, fu));

            // ==== ears and free-standing parts: tufts at the lowest corner ====
            if (si > 0.05)
            {
                foreach (var p in c.In.Parts)
                {
                    // Only parts with Mass 3, or Thin ear parts with Sink 1, get tip tufts.
                    if (p.Mass != 3
                        && !(p.Role == PrintRole.Thin && p.Sink == 1 && Is(p, "ear"))) continue;
                    var world = World(p);
                    if (world.Length == 0) continue;
                    // The tip is the lowest world point (the first one wins on ties) and ctr is
                    // the mean of all points, so the tufts follow the centre-to-tip direction.
                    V3 tip = world[0]; V3 ctr = new V3();
                    foreach (var w in world)
                    {
                        if (w.y < tip.y) tip = w;
                        ctr += w;
                    }
                    ctr *= 1.0 / world.Length;
                    V3 nrm = (tip - ctr).Norm;
                    double ell = (tip - ctr).Len;
                    // n is 1 for si below about 0.455, 2 up to about 0.909 and 3 at si 1; lat
                    // spreads them side by side, e.g. n = 3 gives −0.45, 0 and 0.45, each plus up
                    // to ±0.075 jitter.
                    int n = 1 + (int)(si * 2.2);
                    for (int i = 0; i < n; i++)
                    {
                        double lat = (i - (n - 1) * 0.5) * 0.45 + (tr.Next() - 0.5) * 0.15;
                        // The side axis is perpendicular to both the tip direction and FaceDir, so
                        // the spread runs across the face, and each tuft also leans slightly down.
                        V3 axs = V3.Cross(nrm, c.In.Fur.FaceDir).Norm;
                        V3 off = (nrm + axs * lat + down * 0.2).Norm;
                        double L0 = ell * (0.25 + 0.35 * si) * (0.8 + 0.4 * tr.Next());
                        // Roots sit 22% of the way back from the tip toward the centre. The length
                        // is 25–60% of the tip distance, scaled at random by 0.8–1.2, and bend
                        // −0.35 curls the tuft downward.
                        V3 root = tip - nrm * (ell * 0.22);
                        // The root radius is at least 1.6·rMin; the tip radius is rMin when c.Fil
                        // is set and 0.7·rMin otherwise.
                        var st = Tuft(root, off, L0, Math.Max(rMin * 1.6, H * 0.011 * (0.8 + fu)),
                            c.Fil ? rMin : rMin * 0.7, -0.35);
                        res.Add(Own(c, p, st));
                    }
                }
            }

            // ==== tails: a ring of tufts round each sphere, more at the tip ====
            // The tails are sorted by name, so the last one (the tip) is the
            // same whatever order the parts came in.
            var tails = new System.Collections.Generic.List<PrintPart>();
            foreach (var p in c.In.Parts)
                if (Is(p, "tail") && p.UnitSphere) tails.Add(p);
            // Tails need fu above 0.15. away is the tail's running direction: from the first to
            // the last sphere in name order, or from the body centre for a single sphere.
            if (tails.Count > 0 && fu > 0.15)
            {
                tails.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name));
                V3 away = tails.Count > 1
                    ? (tails[tails.Count - 1].M.T - tails[0].M.T).Norm
                    : (tails[0].M.T - c.In.Fur.BodyC).Norm;
                for (int q = 0; q < tails.Count; q++)
                {
                    var tl = tails[q];
                    V3 base_ = tl.M.T;
                    // hr is the mean of the sphere's three half sizes.
                    double hr = (tl.M.SphereHalf().x + tl.M.SphereHalf().y + tl.M.SphereHalf().z) / 3.0;
                    bool tip = q == tails.Count - 1;
                    // Each sphere gets (int)(4 + 5·fu) tufts and the last sphere gets three more,
                    // so fu = 1 gives 9, and 12 at the tip.
                    int count = (int)(4 + 5 * fu) + (tip ? 3 : 0);
                    for (int i = 0; i < count; i++)
                    {
                        double th = Math.PI * 2 * (i + 0.5 * tr.Next()) / count;
                        // t1 and t2 span the plane across away. When away is nearly vertical, its
                        // cross product with down is 0.1 long or less, and FaceDir builds the
                        // frame instead.
                        var t1 = V3.Cross(away, down).Len > 0.1 ? V3.Cross(away, down).Norm : V3.Cross(away, c.In.Fur.FaceDir).Norm;
                        V3 t2 = V3.Cross(away, t1).Norm;
                        V3 dir = t1 * Math.Cos(th) + t2 * Math.Sin(th);
                        // Roots lie on a ring 0.55·hr out from the centre and 0.3·hr back along
                        // away. Tufts point mostly along away, flare out more as sp grows, and
                        // lift upward only when droop is positive.
                        V3 root = base_ + dir * (hr * 0.55) - away * (hr * 0.3);
                        V3 d = (away + dir * (0.18 + 0.15 * sp) + up * (0.25 * Math.Max(0, fur.droop))).Norm;
                        // Length grows with fu and is 1.4 times longer on the tip sphere; e.g. hr
                        // 2, fu 1, a tip sphere and a draw of 0.5 give 2·2.4·1.4·1.0 = 6.72. Bend
                        // 0.15·(1 − sp) curls unspiked fur slightly up and leaves fully spiked fur
                        // straight.
                        double len = hr * (0.9 + 1.5 * fu) * (tip ? 1.4 : 1.0) * (0.8 + 0.4 * tr.Next());
                        var s = Tuft(root, d, len, Math.Max(rMin * 1.4, hr * 0.5),
                            c.Fil ? rMin : rMin * 0.7, 0.15 * (1 - sp));
                        res.Add(Own(c, tl, s));
                    }
                }
            }
            // ==== legs: a ring of tufts round each leg ====
            if (fu > 0.35)
                foreach (var p in c.In.Parts)
                {
                    // Leg tufts need fu above 0.35 and go only on parts that Is matches to legL.
                    if (!Is(p, "legL")) continue;
                    var world = World(p);
                    if (world.Length == 0) continue;
                    // The box of the world points gives the leg's centre, a radius of half its
                    // wider horizontal extent, and a ring height 35% of the way up from its
                    // bottom.
                    V3 lo = new V3(1e9, 1e9, 1e9), hi = new V3(-1e9, -1e9, -1e9);
                    foreach (var w in world) Grow(ref lo, ref hi, w);
                    V3 ctr = (lo + hi) * 0.5;
                    double rr = Math.Max(hi.x - lo.x, hi.z - lo.z) * 0.5;
                    double ringY = lo.y + (hi.y - lo.y) * 0.35;
                    // fu 0.5 gives (int)9 = 9 tufts, and each angle carries up to 0.4 of a step of
                    // jitter.
                    int rings = (int)(6 + 6 * fu);
                    for (int i = 0; i < rings; i++)
                    {
                        double th = Math.PI * 2 * (i + 0.4 * tr.Next()) / rings;
                        V3 a = new V3(Math.Cos(th), 0, Math.Sin(th));
                        double yy = ringY;
                        V3 mid = new V3(ctr.x, yy, ctr.z) + a * (rr * 0.85);
                        // Tufts lean outward and mostly up. Their length is rr·(0.9 + 1.2·fu),
                        // capped by the reach from the ring up to hem plus 0.6·rr, but that cap
                        // never drops below c.U(0.6).
                        V3 d = (a * 0.55 + up * 0.85).Norm;
                        double len = Math.Min(rr * (0.9 + 1.2 * fu),
                            Math.Max(c.U(0.6), hem - yy + rr * 0.6));
                        var s = Tuft(mid, d, len, Math.Max(rMin * 1.2, rr * 0.32), rMin, 0.2);
                        res.Add(Own(c, p, s));
                    }
                }
        }

        // ---- the tuft ----
        // Six segments from the root along d, bending upward by 'bend' as it
        // goes, the radius tapering from r0 at the root to rMin at the tip.
        private static Strand Tuft(V3 s, V3 d, double len, double r0, double rMin, double bend)
        {
            var pts = new V3[7];
            var rad = new double[7];
            V3 up = new V3(0, 1, 0);
            V3 at = s;
            for (int i = 0; i <= 6; i++)
            {
                // Point 0 is the root and each later point steps len/6, so the path is exactly len
                // long; the direction turns by bend·t toward up, so a negative bend turns it down.
                double t = i / 6.0;
                if (i > 0)
                {
                    V3 dir = (d + up * (bend * t)).Norm;
                    at += dir * (len / 6.0);
                }
                pts[i] = at;
                // The taper is 1 − t^1.4: r0 at the root, rMin at the tip, and at the midpoint
                // about 62% of the way from rMin back to r0.
                rad[i] = rMin + (r0 - rMin) * (1 - Math.Pow(t, 1.4));
            }
            return new Strand { P = pts, R = rad };
        }

        /// <summary>
        /// Widens lo and hi by a cube of each joint's radius around every joint. The caller seeds
        /// lo and hi. Each segment lies between its two end spheres, so the box holds the whole
        /// strand.
        /// </summary>
        private static void StrandBox(List<Strand> S, ref V3 lo, ref V3 hi)
        {
            foreach (var s in S)
                for (int i = 0; i < s.P.Length; i++)
                {
                    V3 r = new V3(s.R[i], s.R[i], s.R[i]);
                    Grow(ref lo, ref hi, s.P[i] - r);
                    Grow(ref lo, ref hi, s.P[i] + r);
                }
        }

        // Each segment is written with its strand's writer id; a coat strand
        // switches to the tip writer (243) from its TipFrom joint on.
        private static void RasterStrands(Grid G, List<Strand> S)
        {
            foreach (var s in S)
                for (int i = 0; i + 1 < s.P.Length; i++)
                {
                    // Without a writer layer (G.Z null), G.cur is left unchanged; otherwise writer
                    // 0 falls back to the coat strand id 241.
                    if (G.Z != null)
                        G.cur = s.W == 241 && s.TipFrom > 0 && i >= s.TipFrom
                            ? (byte)243
                            : s.W == 0 ? (byte)241 : s.W;
                    // Segment i runs from joint i to joint i+1, with the radii at those joints.
                    RoundCone(G, s.P[i], s.P[i + 1], s.R[i], s.R[i + 1], 1);
                }
        }

        /// <summary>
        /// Tags a strand with its part's writer id and returns the same strand, so it can go
        /// straight into res.Add.
        /// </summary>
        private static Strand Own(Ctx c, PrintPart p, Strand s) { s.W = WriterOf(c, p); return s; }
        private static void RoundCone(Grid G, V3 a, V3 b, double ra, double rb, byte bits)
        {
            V3 ba = b - a; double baba = V3.Dot(ba, ba);
            // A segment of near-zero length (squared length under 1e-18) is drawn as a ball of the
            // larger radius.
            if (baba < 1e-18) { G.Ball(a, Math.Max(ra, rb), bits); return; }
            // A long cone is cut into pieces a few radii long, so each one
            // scans a box not much bigger than itself.
            double piece = Math.Max(4.0 * Math.Max(ra, rb), 6.0 * G.h);
            // The split happens when the length exceeds 1.2 pieces. E.g. radii 0.2 and G.h 0.1
            // give a piece of 0.8, so a length of 2.0 becomes ceil(2.0/0.8) = 3 cones, with radii
            // interpolated linearly along the way.
            if (baba > piece * piece * 1.44)
            {
                int n = (int)Math.Ceiling(Math.Sqrt(baba) / piece);
                for (int i = 0; i < n; i++)
                {
                    double t0 = (double)i / n;
                    double t1 = (double)(i + 1) / n;
                    RoundCone(G, a + ba * t0, a + ba * t1, ra + (rb - ra) * t0, ra + (rb - ra) * t1, bits);
                }
                return;
            }
            // The exact signed distance to the round cone, with a square root
            // only on the branch taken.
            double drr = ra - rb;
            // drr, a2 and il depend only on the cone, so they are computed once outside the cell
            // loop.
            double a2 = baba - drr * drr;
            double il = 1.0 / baba;
            // The scan box is the segment's box grown by the larger radius plus 1.5·G.h, which
            // matches the farOut cut below, and then clamped to the grid.
            double pad = Math.Max(ra, rb) + 1.5 * G.h * 1.0;
            int x0 = Math.Max(0, G.Vx(Math.Min(a.x, b.x) - pad));
            int x1 = Math.Min(G.nx - 1, G.Vx(Math.Max(a.x, b.x) + pad));
            int y0 = Math.Max(0, G.Vy(Math.Min(a.y, b.y) - pad));
            int y1 = Math.Min(G.ny - 1, G.Vy(Math.Max(a.y, b.y) + pad));
            int z0 = Math.Max(0, G.Vz(Math.Min(a.z, b.z) - pad));
            int z1 = Math.Min(G.nz - 1, G.Vz(Math.Max(a.z, b.z) + pad));
            double farOut = 1.5 * G.h;
            for (int z = z0; z <= z1; z++) for (int y = y0; y <= y1; y++)
            {
                int off = (z * G.ny + y) * G.nx;
                for (int x = x0; x <= x1; x++)
                {
                    V3 pa = G.C(x, y, z) - a;
                    double xc = V3.Dot(pa, ba);
                    double y2 = xc - baba;
                    V3 x2 = pa * baba - ba * xc;
                    double x2x2 = V3.Dot(x2, x2);
                    double x1y2 = xc * xc * baba;
                    double y1y2 = y2 * y2 * baba;
                    double sx1 = Math.Sign(drr) * drr * drr * x2x2;
                    double d;
                    // d is negative inside. The first branch measures to the sphere at the rb end,
                    // the second to the sphere at the ra end, and the third to the cone's side.
                    if (Math.Sign(y2) * a2 * y1y2 > sx1) d = Math.Sqrt(x2x2 + y1y2) * il - rb;
                    else if (Math.Sign(xc) * a2 * x1y2 < sx1) d = Math.Sqrt(x2x2 + x1y2) * il - ra;
                    else d = (Math.Sqrt(x2x2 * a2 * il) + xc * drr) * il - ra;
                    // Cells farther out than the cap are left alone.
                    if (d > farOut) continue;
                    // G.Add receives −d, so the values it gets grow positive inward.
                    G.Add(off + x, -d, bits);
                }
            }
            // A negative result from G.At skips the forcing below.
            int cell = G.At(a);
            if (cell >= 0)
            {
                // The cone's start cell is always solid, even for a cone
                // thinner than a voxel.
                G.g[cell] |= (byte)(bits | 1);
                // An F value at or below zero is raised to 0.25, and when a writer layer exists
                // the cell also takes G.cur.
                if (G.F[cell] <= 0f) { G.F[cell] = 0.25f; if (G.Z != null) G.Z[cell] = G.cur; }
            }
        }

        private static bool Lash(PrintPart p)
        { return Is(p, "dtEye") && p.Name.Contains(".lash"); }
        /// <summary>
        /// Mass 3 counts as free-standing whatever the part's name.
        /// </summary>
        private static bool FreeStanding(PrintPart p)
        {
            return p.Mass == 3 || Is(p, "ear") || Is(p, "horn")
                || Is(p, "crest") || Is(p, "antStalk") || Is(p, "wing");
        }

        // Writer ids: 1..239 are the parts in order, 240 is any part past
        // those or not in the input, 0 when no colour is being printed.
        private static byte WriterOf(Ctx c, PrintPart p)
        {
            // With colour off, every part gets writer 0, which RasterStrands maps to the coat
            // strand writer 241.
            if (!c.Colour) return 0;
            // The map is built once, on first use, from c.In.Parts and kept in c.Writers, so later
            // changes to the part list are not seen. A part listed twice keeps its later index.
            if (c.Writers == null)
            {
                c.Writers = new Dictionary<PrintPart, byte>();
                for (int i = 0; i < c.In.Parts.Count; i++)
                    c.Writers[c.In.Parts[i]] = (byte)(i < 239 ? i + 1 : 240);
            }
            byte w;
            // A part missing from the list gets 240.
            if (!c.Writers.TryGetValue(p, out w)) return 240;
            return w;
        }

        // Filament printers need thicker walls and deeper marks.
        private static void Filament(PrintKnobs K)
        {
            // Each knob is only raised to a floor, never lowered, so a second call changes
            // nothing. Heart relief is raised only if it is already on, and any plate other than 2
            // turns the base on.
            K.minWallMm = Math.Max(K.minWallMm, K.fdmWallMm);
            K.bridgeMm = Math.Max(K.bridgeMm, 0.5f);
            K.grooveMm = Math.Max(K.grooveMm, K.fdmGrooveMm);
            K.strandMm = Math.Max(K.strandMm, K.fdmGrooveMm);
            K.eyeDepthMm = Math.Max(K.eyeDepthMm, 0.6f);
            K.strandDepthMm = Math.Max(K.strandDepthMm, 0.4f);
            K.scarDepthMm = Math.Max(K.scarDepthMm, 0.5f);
            K.padMm = Math.Max(K.padMm, 0.4f);
            if (K.heartReliefMm > 0f) K.heartReliefMm = Math.Max(K.heartReliefMm, 0.4f);
            K.plateDepthMm = Math.Max(K.plateDepthMm, 0.6f);
            K.plateTextMm = Math.Max(K.plateTextMm, 4f);
            if (K.plate != 2) K.baseOn = true;
        }

        private static PrintZone ZoneOfPart(PrintPart p)
        {
            // Checks run in order and the first match wins. A part named belly is Belly even if it
            // has mass. Any part with the default role, the Head role, positive Mass or an ear
            // match is Coat before any name test below.
            string n = p.Name ?? "";
            if (n == "belly") return PrintZone.Belly;
            if (p.Role == default(PrintRole) || p.Role == PrintRole.Head || p.Mass > 0 || Is(p, "ear"))
                return PrintZone.Coat;
            if (Is(p, "arm") || Is(p, "leg") || Is(p, "hand") || Is(p, "foot") || Is(p, "tail") || Is(p, "antStalk"))
                return PrintZone.Limbs;
            // Eye parts whose name ends in .white are White; every other eye part is Dark.
            if (Is(p, "eye"))
                return n.EndsWith(".white", StringComparison.Ordinal) ? PrintZone.White : PrintZone.Dark;
            if (Is(p, "dtEye") || Is(p, "brow")) return PrintZone.Dark;
            if (Is(p, "cheek")) return PrintZone.Blush;
            if (Is(p, "fang") || Is(p, "tooth") || Is(p, "teeth")) return PrintZone.White;
            if (Is(p, "horn") || Is(p, "crest") || Is(p, "dtHornBand") || Is(p, "wing")) return PrintZone.Horn;
            if (Is(p, "antTip")) return PrintZone.Iris;
            // Remaining Carve parts fall to Dark, and anything left after that is Extra.
            if (Is(p, "dtClaw") || p.Role == PrintRole.Pad) return PrintZone.Paws;
            if (p.Role == PrintRole.Carve) return PrintZone.Dark;
            return PrintZone.Extra;
        }

        /// <summary>
        /// Zone 1 is the coat zone that writer 241 and the grey fallback use, and 13 is the zone
        /// given to writer 240.
        /// </summary>
        private static bool BodyZone(int z)
        {
            return z == 1 || z == 2 || z == 10 || z == 13 || z == Z_BASE;
        }

        private static ColourPlan NewPlan(Ctx c)
        {
            var P = new ColourPlan();
            var inp = c.In;
            var paint = inp.Paint;
            // All 256 writer slots start with no colour (−1) and no eye (−1).
            for (int w = 0; w < 256; w++) { P.RgbOfW[w] = -1; P.EyeOfW[w] = -1; }
            int coat = MidRgb(paint.Coat, paint.CoatLow);
            int mouth = -1;
            // A pattern is used only when the fur has a pattern field and the paint gives it a
            // colour. PatK = 1/Mix, so Mix 0.25 lets any mask value above 0.125 pass ZoneAt's 0.5
            // test.
            bool pat = inp.Fur != null && inp.Fur.Pattern != null && inp.Fur.Pattern.Field != null
                && paint.Pattern >= 0;
            if (pat)
            {
                P.Pat = inp.Fur.Pattern;
                P.PatK = 1.0 / Math.Max(1e-6, P.Pat.Mix);
                P.PatRgb = paint.Pattern;
            }
            for (int i = 0; i < inp.Parts.Count && i < 239; i++)
            {
                var part = inp.Parts[i];
                int w = i + 1;
                PrintZone zone = ZoneOfPart(part);
                P.ZoneOfW[w] = (byte)zone;
                // A part's own colour wins. Coat parts without one take the coat's mid colour, and
                // other parts stay −1, so they add area but no colour.
                P.RgbOfW[w] = part.Rgb >= 0 ? part.Rgb : zone == PrintZone.Coat ? coat : -1;
                // Only coat parts with mass or fur keep their inverse transform, which ZoneAt uses
                // to test the pattern in the part's own space.
                if (pat && zone == PrintZone.Coat && (part.Mass > 0 || part.Furred))
                {
                    P.MassOfW[w] = part;
                    P.MassInv[w] = part.M.Inverse();
                }
                // The mouth colour comes from the first Carve part that has a colour.
                if (part.Role == PrintRole.Carve && part.Rgb >= 0 && mouth < 0) mouth = part.Rgb;
            }
            // The fixed writers: stray parts, coat strands, pattern, tips,
            // heart, base, letters, mouth, iris and pupil.
            P.ZoneOfW[240] = 13;
            // Writers 240 and up have fixed roles. Writer 242 takes zone 4 and the pattern colour
            // only when a pattern exists, and 243 takes zone 12 only when a tip colour is set;
            // otherwise both act as coat.
            P.ZoneOfW[241] = 1;
            P.RgbOfW[241] = coat;
            P.ZoneOfW[242] = pat ? (byte)4 : (byte)1;
            P.RgbOfW[242] = pat ? paint.Pattern : coat;
            P.ZoneOfW[243] = paint.Tip >= 0 ? (byte)12 : (byte)1;
            P.RgbOfW[243] = paint.Tip >= 0 ? paint.Tip : coat;
            P.ZoneOfW[244] = 8;
            P.RgbOfW[244] = paint.Heart;
            P.ZoneOfW[245] = Z_BASE;
            P.ZoneOfW[246] = Z_LETTERS;
            P.ZoneOfW[247] = 5;
            P.RgbOfW[247] = mouth;
            P.ZoneOfW[248] = 7;
            P.ZoneOfW[249] = 5;
            // The iris and pupil writers take the first eye's colours; with no eyes they stay −1.
            if (inp.Eyes.Count > 0)
            {
                P.RgbOfW[248] = inp.Eyes[0].IrisRgb;
                P.RgbOfW[249] = inp.Eyes[0].PupilRgb;
            }
            P.Eyes = new EyeRule[inp.Eyes.Count];
            for (int e = 0; e < inp.Eyes.Count; e++)
            {
                var eye = inp.Eyes[e];
                var rule = new EyeRule
                {
                    cw = eye.White.T, ci = eye.Iris.T, cp = eye.Pupil.T,
                    ii = eye.Iris.Inverse(), pi = eye.Pupil.Inverse(),
                    IrisRgb = eye.IrisRgb, PupilRgb = eye.PupilRgb
                };
                // The eye axis runs from the white's centre to the pupil's. If normalising gave a
                // vector shorter than 0.5, the face direction is used instead.
                rule.a = (rule.cp - rule.cw).Norm;
                if (rule.a.Len < 0.5 && inp.Fur != null) rule.a = inp.Fur.FaceDir;
                P.Eyes[e] = rule;
                // The eye's white is the nearest ".white" eye part.
                int best = -1;
                double bestD = 1e18;
                for (int i = 0; i < inp.Parts.Count && i < 239; i++)
                {
                    var part = inp.Parts[i];
                    if (!Is(part, "eye") || !part.Name.EndsWith(".white", StringComparison.Ordinal)) continue;
                    double dist = (part.M.T - rule.cw).Len;
                    if (dist < bestD) { bestD = dist; best = i; }
                }
                if (best >= 0) P.EyeOfW[best + 1] = e;
            }
            return P;
        }

        /// <summary>
        /// Returns the zone for a surface point written by w, with its colour in rgb; zone 0 means
        /// the writer takes no colour.
        /// </summary>
        private static int ZoneAt(ColourPlan P, byte w, V3 p, out int rgb)
        {
            int zone = P.ZoneOfW[w];
            rgb = P.RgbOfW[w];
            if (zone == 0) return 0;
            int eye = P.EyeOfW[w];
            if (eye >= 0)
            {
                var e = P.Eyes[eye];
                // Only the half in front of the white centre along the eye axis can be pupil or
                // iris. The point is slid along the axis into the pupil's, then the iris's, centre
                // plane before the EllD test, so each mark is that section pushed along the axis.
                // The pupil is tested first, so it wins where both tests pass.
                if (V3.Dot(p - e.cw, e.a) > 0)
                {
                    if (EllD(e.pi, p - e.a * V3.Dot(p - e.cp, e.a)) >= 0) { rgb = e.PupilRgb; return 5; }
                    if (EllD(e.ii, p - e.a * V3.Dot(p - e.ci, e.a)) >= 0) { rgb = e.IrisRgb; return 7; }
                }
                return zone;
            }
            var mass = P.MassOfW[w];
            // For other writers with a pattern mass, the point becomes zone 4 where the mask,
            // taken in the mass's own space and scaled by PatK, exceeds 0.5.
            if (mass != null && P.Pat.Mask(P.MassInv[w].P(p), mass.Face) * P.PatK > 0.5)
            {
                rgb = P.PatRgb;
                return 4;
            }
            return zone;
        }

        // Each zone's colour is the average, in Lab, of its surface cells,
        // weighted by how many open faces each one has.
        private static void ChooseColours(Ctx c)
        {
            var G = c.G;
            byte[] g = G.g, Z = G.Z;
            int nx = G.nx, ny = G.ny, nz = G.nz, sxy = nx * ny;
            var P = c.Plan = NewPlan(c);
            // Border cells are skipped so that Open can read all six neighbours without leaving
            // the grid.
            for (int z = 1; z < nz - 1; z++) for (int y = 1; y < ny - 1; y++)
            {
                int row = (z * ny + y) * nx;
                for (int x = 1; x < nx - 1; x++)
                {
                    int i = row + x;
                    if ((g[i] & 1) == 0) continue;
                    int open = Open(g, i, nx, sxy);
                    // Only solid cells with an open face and a writer count. Each cell is weighted
                    // by its number of open faces, so a corner cell with 3 open faces counts three
                    // times.
                    if (open == 0) continue;
                    byte w = Z[i];
                    if (w == 0) continue;
                    int rgb;
                    int zone = ZoneAt(P, w, G.C(x, y, z), out rgb);
                    if (zone == 0) continue;
                    // Faces counts every surface face of the zone, coloured or not; SW counts only
                    // those with a known colour.
                    P.Faces[zone] += open;
                    if (rgb >= 0)
                    {
                        double l, la, lb;
                        Lab(rgb, out l, out la, out lb);
                        P.SL[zone] += l * open;
                        P.SA[zone] += la * open;
                        P.SB[zone] += lb * open;
                        P.SW[zone] += open;
                    }
                }
            }
            for (int z = 1; z < ZONES; z++)
                P.Rgb[z] = P.SW[z] > 0 ? RgbOf(P.SL[z] / P.SW[z], P.SA[z] / P.SW[z], P.SB[z] / P.SW[z]) : -1;
            // With no coat colour at all, the coat becomes grey, and every other zone without a
            // colour then copies the coat's.
            if (P.Rgb[1] < 0)
            {
                P.Rgb[1] = 0x9C9C9C;
                c.R.ColourNotes.Add("the coat's colour was not in the source: grey stands in");
            }
            for (int z = 1; z < ZONES; z++)
                if (P.Rgb[z] < 0) P.Rgb[z] = P.Rgb[1];
            Join(c, P);
        }

        // How many of a cell's six neighbours are empty.
        private static int Open(byte[] g, int i, int nx, int sxy)
        {
            // i must not be on the grid's border.
            int n = 0;
            if ((g[i - 1] & 1) == 0) n++;
            if ((g[i + 1] & 1) == 0) n++;
            if ((g[i - nx] & 1) == 0) n++;
            if ((g[i + nx] & 1) == 0) n++;
            if ((g[i - sxy] & 1) == 0) n++;
            if ((g[i + sxy] & 1) == 0) n++;
            return n;
        }

        // Merges zones until no more are left than the printer has
        // filaments: each time the cheapest pair, the smaller one printed in
        // the colour of the larger, the cost being their Lab distance times
        // the smaller one's area.  Pairs touching the eye's dark and white
        // are joined last, but the iris may always give way to them.
        private static void Join(Ctx c, ColourPlan P)
        {
            // At least two filaments are kept whatever colours says. The base and letters zones
            // never count toward the limit and get their filaments afterwards.
            int most = Math.Max(2, c.K.colours);
            bool[] live = new bool[ZONES];
            double[] area = new double[ZONES];
            int count = 0;
            double[] L = new double[ZONES];
            double[] A = new double[ZONES];
            double[] B = new double[ZONES];
            for (int z = 1; z < ZONES; z++)
            {
                P.Into[z] = z;
                Lab(P.Rgb[z], out L[z], out A[z], out B[z]);
                if (z != Z_BASE && z != Z_LETTERS && P.Faces[z] > 0)
                {
                    live[z] = true;
                    area[z] = P.Faces[z];
                    count++;
                }
            }
            // mm2 turns a face count into square millimetres for the notes and the report
            // threshold.
            double mm2 = c.G.h * c.scale * c.G.h * c.scale * 0.667;
            while (count > most)
            {
                double bestCost = double.MaxValue;
                int from = -1, to = -1;
                bool bestEye = true;
                for (int s = 1; s < ZONES; s++)
                {
                    if (!live[s]) continue;
                    for (int t = s + 1; t < ZONES; t++)
                    {
                        if (!live[t]) continue;
                        int small = area[s] < area[t] ? s : t;
                        int big = small == s ? t : s;
                        bool sEye = s == 5 || s == 6;
                        bool tEye = t == 5 || t == 6;
                        bool eye = sEye || tEye;
                        if (s == 7 && tEye) { small = s; big = t; eye = false; }
                        else if (t == 7 && sEye) { small = t; big = s; eye = false; }
                        // Cost is (Lab distance + 0.5) × the smaller area, so even identical
                        // colours cost their area; e.g. a distance of 10 and a smaller area of 200
                        // give 2100.
                        double cost = (Math.Sqrt((L[s] - L[t]) * (L[s] - L[t]) + (A[s] - A[t]) * (A[s] - A[t])
                            + (B[s] - B[t]) * (B[s] - B[t])) + 0.5) * area[small];
                        // Any pair not touching zones 5 or 6 beats any pair that does. Between
                        // pairs of the same kind the lower cost wins, and on equal cost the first
                        // pair scanned stays. An iris pair with zone 5 or 6 counts as not touching
                        // them, and the iris is always the one merged.
                        if (eye != bestEye ? !eye : cost < bestCost)
                        {
                            bestCost = cost;
                            from = small;
                            to = big;
                            bestEye = eye;
                        }
                    }
                }
                if (from < 0) break;
                // Only joins of at least 0.5 mm² are reported to the user; every join goes to the
                // notes.
                if (area[from] * mm2 >= 0.5)
                    c.R.ColourNotes.Add("joined: " + ZONE_WORDS[from] + ", printed in the colour of " + ZONE_WORDS[to]);
                c.R.Notes.Add("colour join: " + ZONE_FILE[from] + " -> " + ZONE_FILE[to] + "  "
                    + (area[from] * mm2).ToString("0") + " mm2 of #" + P.Rgb[from].ToString("X6")
                    + " now #" + P.Rgb[to].ToString("X6"));
                live[from] = false;
                area[to] += area[from];
                count--;
                // Every zone already pointing at from is redirected, so a joined zone's Into
                // always names a live zone.
                for (int z = 1; z < ZONES; z++)
                    if (P.Into[z] == from) P.Into[z] = to;
            }
            for (int z = 1; z < ZONES; z++)
                if (live[z]) P.Kept.Add(z);
            // Kept is ordered by area, largest first, with ties broken by zone number, so filament
            // 1 is the biggest zone.
            P.Kept.Sort((x, y) => area[x] != area[y] ? area[y].CompareTo(area[x]) : x.CompareTo(y));
            P.N = P.Kept.Count;
            // A zone's filament is the 1-based position in Kept of the zone it was joined into.
            for (int z = 1; z < ZONES; z++)
                if (z != Z_BASE && z != Z_LETTERS && P.Faces[z] > 0)
                    P.Fil[z] = (byte)(P.Kept.IndexOf(P.Into[z]) + 1);
            // With no counted surface at all, the coat alone takes filament 1.
            if (P.N == 0)
            {
                P.Kept.Add(1);
                P.N = 1;
                P.Fil[1] = 1;
            }
            // The base takes the main filament, the letters the one that
            // stands out most from it.
            P.Fil[Z_BASE] = 1;
            int main = P.Kept[0];
            int letters = 1;
            double far = -1;
            // The letters take the kept zone farthest from the main one in Lab, the earlier zone
            // on ties. With only one kept zone, the letters share filament 1 with the base.
            for (int k = 1; k < P.N; k++)
            {
                int z = P.Kept[k];
                double dist = Math.Sqrt((L[z] - L[main]) * (L[z] - L[main]) + (A[z] - A[main]) * (A[z] - A[main])
                    + (B[z] - B[main]) * (B[z] - B[main]));
                if (dist > far) { far = dist; letters = k + 1; }
            }
            P.Fil[Z_LETTERS] = (byte)letters;
        }

        // Features whose colour was joined away are cut into the surface.
        private static void LateCuts(Ctx c)
        {
            var P = c.Plan;
            c.G.cur = 0;
            // The mouth is carved only when mouthCarve is on and zone 5 shares the coat's
            // filament. The note appears only if some Carve part exists.
            if (c.K.mouthCarve && P.FilOf(5) == P.FilOf(1))
            {
                bool carved = false;
                foreach (var p in c.In.Parts)
                    if (p.Role == PrintRole.Carve) { Mouth(c, p, true); carved = true; }
                if (carved)
                    c.R.ColourNotes.Add("relief: the dark has no filament of its own, so the mouth is a groove");
            }
            if (c.K.eyeMarks != 1 || c.In.Eyes.Count == 0) return;
            // Ring means the iris shares the white's filament. Dimple means the pupil shares the
            // filament it sits on, which is the iris's, or the white's if the iris has none. With
            // neither, nothing is engraved.
            int white = P.Fil[6], iris = P.Fil[7], pupil = P.Fil[5];
            P.Ring = iris != 0 && iris == white;
            P.Dimple = pupil != 0 && pupil == (iris != 0 ? iris : white);
            if (!P.Ring && !P.Dimple) return;
            c.G.cur = 0;
            foreach (var eye in c.In.Eyes) Engrave(c, eye, P.Ring, P.Dimple);
            if (P.Ring)
                c.R.ColourNotes.Add("relief: the irises have no filament of their own, so each one's ring is engraved");
            if (P.Dimple)
                c.R.ColourNotes.Add("relief: the pupils have no filament of their own, so each one is a dimple");
        }

        // The 26 neighbour offsets, as (x, y, z) triples.
        private static int[] Offsets26()
        {
            // 3 × 26 = 78 values, with z changing slowest and x fastest, and the centre skipped.
            int[] o = new int[78];
            int k = 0;
            for (int z = -1; z <= 1; z++)
                for (int y = -1; y <= 1; y++)
                    for (int x = -1; x <= 1; x++)
                    {
                        if (x == 0 && y == 0 && z == 0) continue;
                        o[k++] = x;
                        o[k++] = y;
                        o[k++] = z;
                    }
            return o;
        }

        // Surface cells get their zone, then their filament; inner cells
        // and the grid's border get none.
        private static void Paint(Ctx c)
        {
            var G = c.G;
            byte[] g = G.g, Z = G.Z;
            var P = c.Plan;
            int nx = G.nx, ny = G.ny, nz = G.nz, sxy = nx * ny;
            int total = g.Length;
            // First pass: border, empty and fully enclosed cells lose their label, and surface
            // cells get flag 128 with their writer replaced by its zone.
            for (int z = 0; z < nz; z++) for (int y = 0; y < ny; y++)
            {
                int row = (z * ny + y) * nx;
                bool edge = z == 0 || y == 0 || z == nz - 1 || y == ny - 1;
                for (int x = 0; x < nx; x++)
                {
                    int i = row + x;
                    if (edge || x == 0 || x == nx - 1 || (g[i] & 1) == 0 || Open(g, i, nx, sxy) == 0)
                    {
                        Z[i] = 0;
                        continue;
                    }
                    g[i] |= 128;
                    byte w = Z[i];
                    int rgb;
                    Z[i] = (byte)(w == 0 ? 0 : ZoneAt(P, w, G.C(x, y, z), out rgb));
                }
            }
            // CleanPatches needs the 128 flags and the zone labels from the first pass, so it must
            // run before they are cleared below.
            CleanPatches(c);
            int filled = Inward(c);
            if (filled > 0)
                c.R.Notes.Add("colour: " + filled.ToString() + " cells no colour reached took the coat's");
            for (int i = 0; i < total; i++)
            {
                // Each solid cell trades the zone in its low seven bits for a filament, empty
                // cells get 0, and bits 64 and 128 are cleared.
                Z[i] = (g[i] & 1) != 0 ? P.FilOf(Z[i] & 127) : (byte)0;
                g[i] &= 63;
            }
            int moved = LabelsWellComposed(G);
            if (moved > 0)
                c.R.Notes.Add("colour: " + moved.ToString() + " cells at a seam's bad corner moved to the neighbouring filament");
            // E.g. Small 3 reads "too small to print: 3 tiny patches of …", and 1 drops the "es".
            for (int z = 1; z < ZONES; z++)
                if (P.Small[z] > 0)
                    c.R.ColourNotes.Add("too small to print: " + P.Small[z].ToString() + " tiny patch"
                        + (P.Small[z] == 1 ? "" : "es") + " of " + ZONE_WORDS[z] + " (under "
                        + c.K.patchMm.ToString("0.0") + " mm) took the colour round them");
        }

        // A connected patch of one filament smaller than the smallest
        // printable patch takes the zone that borders it most.
        private static void CleanPatches(Ctx c)
        {
            var G = c.G;
            byte[] g = G.g, Z = G.Z;
            var P = c.Plan;
            int nx = G.nx, ny = G.ny, sxy = nx * ny;
            int total = g.Length;
            // across is patchMm measured in cells, and most is the largest patch, in cells, that
            // gets merged: patchMm 1 and G.h·scale 0.2 give across 5 and most round(25·0.6) = 15.
            double across = c.K.patchMm / Math.Max(1e-6, G.h * c.scale);
            int most = (int)Math.Round(across * across * 0.6);
            // When most is under 2, no patch is cleaned.
            if (most < 2) return;
            var stack = new IntRing();
            var cells = new List<int>(most + 2);
            int[] around = new int[ZONES];
            for (int o = 0; o < total; o++)
            {
                // Seeds are surface cells (bit 128) with a zone that no earlier fill has reached
                // (bit 64 clear).
                if ((g[o] & 192) != 128 || Z[o] == 0) continue;
                int zone = Z[o];
                byte fil = P.FilOf(zone);
                cells.Clear();
                Array.Clear(around, 0, ZONES);
                bool big = false;
                stack.Clear();
                // Bit 64 marks a cell as reached and stays set after the fill, so each surface
                // cell is filled from exactly one seed.
                g[o] |= 64;
                stack.Push(o);
                while (stack.Count > 0)
                {
                    int t = stack.Pop();
                    if (!big)
                    {
                        cells.Add(t);
                        // Once the patch passes most cells it counts as big. Counting stops, but
                        // the fill goes on so that all its cells are marked.
                        if (cells.Count > most) big = true;
                    }
                    // Neighbours come from the 26 triples in N26, read as x, y and z steps, which
                    // relies on every 128-flagged cell being off the border, as Paint's first pass
                    // leaves them. The fill joins cells of the same filament, so two zones sharing
                    // one form a single patch. Each other-filament surface cell adds to around
                    // once per patch cell it touches.
                    for (int u = 0; u < 26; u++)
                    {
                        int v = t + N26[u * 3] + N26[u * 3 + 1] * nx + N26[u * 3 + 2] * sxy;
                        if ((g[v] & 128) == 0 || Z[v] == 0) continue;
                        if (P.FilOf(Z[v]) == fil)
                        {
                            if ((g[v] & 64) == 0) { g[v] |= 64; stack.Push(v); }
                        }
                        else if (!big) around[Z[v]]++;
                    }
                }
                if (big) continue;
                int into = 0;
                // The zone touched most wins, with the lowest zone number winning a tie; a patch
                // with no such neighbour is left as it is.
                for (int w = 1; w < ZONES; w++)
                    if (around[w] > (into == 0 ? 0 : around[into])) into = w;
                if (into == 0) continue;
                foreach (int cell in cells) Z[cell] = (byte)into;
                // Small counts the patch against its old zone, for Paint's note.
                P.Small[zone]++;
            }
        }
    }
}

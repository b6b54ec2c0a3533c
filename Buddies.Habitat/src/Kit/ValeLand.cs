using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Buddies.Habitat.Kit
{
    /// <summary>
    /// The shape of a valley, as mathematics. Heights are pure functions of coordinates: give it
    /// a ground and a point and it returns a height. So the same code drives the rendered mesh and
    /// the navigation surface.
    /// </summary>
    public static class ValeLand
    {
        // ---- the default metric ---------------------------------------------------------------------
        public const double BANK_U        = 1.5;    // a channel's banks, this far beyond either edge of its bed.
        public const double FORD_HALF     = 2.5;    // half the run of a ford: how far along the watercourse the bed rises, before and after it.
        public const double LOOKOUT_R     = 8.0;
        public const double LOOKOUT_H     = 2.5;
        public const double LOOKOUT_BUILD = 2.9;
        public const double CLIFF_G       = 1.2;
        public const double CLIMB_BUILD   = 0.95;

        // ---- a level ---------------------------------------------------------------------------------

        /// <summary>
        /// The three levels a basin settles to: the rim of its bowl (<see cref="Spill"/>), the lowest ground
        /// in it (<see cref="Floor"/>), and the height a still day leaves its water at (<see cref="Usual"/>),
        /// between the two.
        /// </summary>
        public sealed class Levels
        {
            public double[] Spill;
            public double[] Floor;
            public double[] Usual;

            /// <summary>Pure function of the ground. Idempotent; nothing stored, so nothing to keep in step.</summary>
            public static Levels Of(ValeGround G)
            {
                int n = G != null ? G.Basins.Count : 0;
                var L = new Levels { Spill = new double[n], Floor = new double[n], Usual = new double[n] };
                for (int i = 0; i < n; i++)
                {
                    L.Floor[i] = ValeLand.Floor(G, i);
                    // Clamped so a rim lower than the sampled floor cannot give a negative water
                    // depth.
                    L.Spill[i] = Math.Max(L.Floor[i], ValeLand.Spill(G, i));
                    // Basins[i][5] is the fraction from floor to spill; e.g. floor 2, spill 6 and
                    // 0.25 give a usual level of 3.
                    L.Usual[i] = L.Floor[i] + G.Basins[i][5] * (L.Spill[i] - L.Floor[i]);
                }
                return L;
            }
        }

        /// <summary>The hermite step every bump and basin falls off by.</summary>
        static double Sm(double t)
        {
            return t * t * (3.0 - 2.0 * t);
        }

        // ---- height ---------------------------------------------------------------------------------

        /// <summary>Ground height at (x, z). A sum of bumps, basins, channels, then the relief grid.</summary>
        public static double Height(ValeGround G, double x, double z)
        {
            if (G == null)
            {
                return 0.0;
            }
            double h = G.Base;
            var bs = G.Bumps;
            for (int k = 0; k < bs.Count; k++)
            {
                var b = bs[k];
                double rx = x - b[0], rz = z - b[1];
                double r2 = b[2] * b[2];
                double d2 = rx * rx + rz * rz;
                if (d2 >= r2)
                {
                    continue;
                }
                // Falls from 1 at the centre to 0 at radius b[2], measured on squared distance, so
                // the edge meets the flat ground with no crease.
                double u = Sm(1.0 - d2 / r2);
                // b[4] sharpens the profile: a middle value u = 0.5 with b[4] = 1 becomes 0.75,
                // while u = 0 and u = 1 stay fixed, so neither the peak height nor the footprint
                // changes.
                u *= 1.0 + b[4] * (1.0 - u);
                // b[3] is the signed peak height; a negative value makes a dip.
                h += b[3] * u;
            }
            var bm = G.Basins;
            for (int k = 0; k < bm.Count; k++)
            {
                var b = bm[k];
                // The basin is an ellipse with half-axes b[2] along x and b[3] along z, normalised
                // so its rim sits at l2 = 1.
                double rx = (x - b[0]) / b[2], rz = (z - b[1]) / b[3];
                double l2 = rx * rx + rz * rz;
                if (l2 >= 1.0)
                {
                    continue;
                }
                // b[4] is the depth at the centre; the same step gives a zero slope at the rim.
                h -= b[4] * Sm(1.0 - l2);
            }
            var chs = G.Channels;
            for (int k = 0; k < chs.Count; k++)
            {
                // Every channel is cut after the bumps and basins, so a bed sinks through hills
                // and lake floors alike.
                h -= ChannelCut(chs[k], x, z);
            }
            // The rough ground rides on top of the smooth terms.
            if (G.Relief != null)
            {
                h += ReliefAt(G, x, z);
            }
            return h;
        }

        /// <summary>The relief grid's height at (x, z): 65 by 65 samples over a square span, read bilinearly
        /// and held at the grid's edge outside it.</summary>
        public static double ReliefAt(ValeGround G, double x, double z)
        {
            double[] r = G != null ? G.Relief : null;
            // Any other length reads as no relief, so a malformed grid adds nothing rather than
            // indexing out of range.
            if (r == null || r.Length != 65 * 65)
            {
                return 0.0;
            }
            // A non-positive span means the ground carries no placement of its own, so the fixed
            // 124 metre square centred at z = -22 is used.
            bool own = G.ReliefSpan > 0.0;
            double span = own ? G.ReliefSpan : 124.0;
            double cz = own ? G.ReliefCz : -22.0;
            // Maps x from -span/2..span/2 onto grid 0..64, with z centred on cz; e.g. span 124, x
            // = 31 gives gx = (0.25 + 0.5) * 64 = 48.
            double gx = (x / span + 0.5) * 64.0;
            double gz = ((z - cz) / span + 0.5) * 64.0;
            // Written as !(gx > 0) so a NaN coordinate also clamps to the first column instead of
            // giving a bad index.
            if (!(gx > 0.0))
            {
                gx = 0.0;
            }
            else if (gx > 64.0)
            {
                gx = 64.0;
            }
            if (!(gz > 0.0))
            {
                gz = 0.0;
            }
            else if (gz > 64.0)
            {
                gz = 64.0;
            }
            int ix = (int)Math.Floor(gx);
            int iz = (int)Math.Floor(gz);
            // At exactly 64 the cell drops back to 63 with fx = 1, so at + 1 and at + 66 stay
            // inside the 65 by 65 array.
            if (ix >= 64)
            {
                ix = 63;
            }
            if (iz >= 64)
            {
                iz = 63;
            }
            double fx = gx - ix;
            double fz = gz - iz;
            // Row-major with 65 samples per row; at + 65 is the same column one row further along
            // z.
            int at = iz * 65 + ix;
            double lo = r[at] + (r[at + 1] - r[at]) * fx;
            double hi = r[at + 65] + (r[at + 66] - r[at + 65]) * fx;
            return lo + (hi - lo) * fz;
        }

        /// <summary>Grows a ground from a seed and a spec, and writes it into the layout.</summary>
        public static LandBuild Grow(string seed, LandSpec spec, ValeLayout L)
        {
            TerrainEnv env = L.Env.Terrain;
            ValeWorld w = ValeMath.WorldOf(env);
            LandBuild ss = new LandBuild(new ValeGen.Seq(seed ?? ""), spec, env, w);
            ss.KeepStrip();
            ss.KeepArrival();
            ss.TallFrontZ = w.Cz + w.D * 0.1;
            ss.TallSideX = w.W * 0.36;

            double rtx = 0.0, rtz = w.Cz - 12.0;
            bool ok = false;
            for (int k = 0; k < 80 && !ok; k++)
            {
                // The angle is kept between 0.55 and 0.95 of a turn and the distance between 12
                // and 19 metres from the centre; the site stays at the centre's back edge if none
                // of the 80 tries fits.
                double a = 0.55 + ss.U("heart", "a", k) * 0.40, dist = 12.0 + ss.U("heart", "d", k) * 7.0;
                double cx, cz;
                ValeDesign.Dir(a, out cx, out cz);
                double hx = cx * dist, hz = w.Cz + cz * dist;
                if (ValeMath.InFoot(env, w, hx, hz, 7.5))
                {
                    rtx = hx;
                    rtz = hz;
                    ok = true;
                }
            }
            ss.Heart(rtx, rtz);

            double pr = Math.Min(ss.In(spec.PondR, "pond", "r", 0), Math.Min(w.W, w.D) * 0.15);

            double ddp = ss.In(spec.PondDepth, "pond", "d", 0);
            double ppu = ss.In(spec.PondUsual, "pond", "u", 0);
            double paa = ss.In(new LandRange(0.82, 1.22), "pond", "a", 0);
            double pcx = 0.0;
            double pcz = w.Cz;
            double scale = 0.0;
            bool got = false;
            for (int sc = 0; sc < 3 && !got; sc++)
            {
                // The pond's expected water radius is turned into a clearance; the larger of paa
                // and 1/paa covers the long axis of a stretched pond.
                scale = pr * 0.791 / UsualK(ppu) * Math.Max(paa, 1.0 / paa);
                for (int k = 0; k < 80 && !got; k++)
                {
                    // The margin of scale on each side keeps the whole pond inside the world's
                    // width.
                    double x = (ss.U("pond", "x", sc * 100 + k) - 0.5) * (w.W - 2 * scale);
                    double z = w.Cz + (ss.U("pond", "z", sc * 100 + k) - 0.5) * (w.D - 2 * scale);
                    // Keeps the pond clear of the home site by its own radius plus 11 metres.
                    if (Dist(x, z, rtx, rtz) < scale + 8.0 + 3.0)
                    {
                        continue;
                    }
                    if (Dist(x, z, 0.0, w.Cz) < scale + 4.0)
                    {
                        continue;
                    }
                    if (!ValeMath.InFoot(env, w, x, z, scale + BANK_U))
                    {
                        continue;
                    }
                    if (!ss.Ok(x, z, scale + 1.0, 4, scale + BANK_U))
                    {
                        continue;
                    }
                    pcx = x;
                    pcz = z;
                    got = true;
                }
                // Each failed round shrinks the pond by a fifth; after three rounds, pr has gone
                // down by a factor of 0.512.
                if (!got)
                {
                    pr *= 0.8;
                }
            }
            if (!got)
            {
                // Undoes one of the shrinks so the fallback pond matches the last size tried.
                pr *= 1.25;
                scale = pr * 0.791 / UsualK(ppu);
                // The fallback places the pond on the far side of the world centre from the home
                // site, just clear of the centre.
                double ux = -rtx, uz = w.Cz - rtz;
                // The floor on the length avoids dividing by zero when the home site sits at the
                // centre.
                double ul = Math.Max(1e-6, Math.Sqrt(ux * ux + uz * uz));
                pcx = ux / ul * (scale + 4.0);
                pcz = w.Cz + uz / ul * (scale + 4.0);
            }

            int ncv = ss.Count(spec.Coves, "coves");
            ss.MainPond(pcx, pcz, pr, ddp, ppu, paa, ss.U("pond", "t", 0), ncv);

            if (ss.U("stream", "on", 0) < spec.StreamOdds)
            {
                double spx = 0.0, spz = 0.0;
                bool fnd = false;
                double hlt = ss.In(spec.HillTop, "hill", "top", 0);
                double hlr = ss.In(spec.HillR, "hill", "r", 0) * ss.RScale;
                for (int k = 0; k < 160 && !fnd; k++)
                {
                    double x = (ss.U("spring", "x", k) - 0.5) * (w.W - hlr);
                    double z = w.Cz + (ss.U("spring", "z", k) - 0.5) * (w.D - hlr);
                    double dm = Dist(x, z, pcx, pcz);
                    // The spring must sit beyond the pond and the hill's shoulder, yet within 45
                    // metres of the pond's edge, so the stream has a sensible length.
                    if (dm < scale + hlr * 0.6 + 6.0)
                    {
                        continue;
                    }
                    if (dm > scale + 45.0)
                    {
                        continue;
                    }
                    if (Dist(x, z, rtx, rtz) < 8.0 + hlr * 0.8)
                    {
                        continue;
                    }
                    if (!ss.Ok(x, z, hlr * 0.6, 1, hlr * 0.3))
                    {
                        continue;
                    }
                    // Stops the stream from cutting across the direct line between home and pond.
                    if (SegDist(rtx, rtz, x, z, pcx, pcz) < 11.0)
                    {
                        continue;
                    }
                    spx = x;
                    spz = z;
                    fnd = true;
                }
                // Runs only when the first search failed: looser rules, and the hill is made
                // smaller to fit.
                for (int k = 0; k < 160 && !fnd; k++)
                {
                    double x = (ss.U("spring2", "x", k) - 0.5) * (w.W - 6.0);
                    double z = w.Cz + (ss.U("spring2", "z", k) - 0.5) * (w.D - 6.0);
                    if (Dist(x, z, pcx, pcz) < scale + 4.0)
                    {
                        continue;
                    }
                    if (Dist(x, z, rtx, rtz) < 11.0)
                    {
                        continue;
                    }
                    if (!ValeMath.InFoot(env, w, x, z, 3.0))
                    {
                        continue;
                    }
                    if (SegDist(rtx, rtz, x, z, pcx, pcz) < 8.0)
                    {
                        continue;
                    }
                    spx = x;
                    spz = z;
                    fnd = true;
                    hlr *= 0.75;
                }
                if (fnd)
                {
                    // The hill faces the home site.
                    double facing = TurnOf(rtx - spx, rtz - spz);
                    ss.Hill(spx, spz, hlt, hlr, facing, ss.In(spec.Steep, "hill", "s", 0), "spring");
                    var path = ss.StreamPath(spx, spz, pcx, pcz, hlr * 0.45, scale * 0.45);
                    double wd = ss.In(spec.StreamW, "stream", "w", 0);
                    double stm = ss.In(spec.StreamDepth, "stream", "d", 0);
                    ss.Stream(path, wd, stm, ss.In(spec.FordWade, "stream", "f", 0), 0.0, w.Cz, 0);

                    // The same path, handed to the text river, so printed water runs where the channel runs.
                    if (L.Env.TextRiver.On)
                    {
                        // Uses the channel's stored points rather than the path passed in, so the
                        // printed river matches what Stream actually laid.
                        L.Env.TextRiver.Path = ToList(ss.G.Channels[ss.StreamIdx].Pts);
                        L.Env.TextRiver.Width = Math.Max(0.1, Math.Min(20.0, wd));
                    }
                }
            }

            // The relief and decorations are drawn after the pond and stream, with the channels
            // already in place.
            ss.DrawRelief();
            ss.DrawGiants();
            ss.DrawSurreal();
            ss.DrawMinis();
            ss.Finish();

            L.Ground = ss.G;
            L.Heart = new[] { rtx, rtz };
            L.Pond = ss.PondHint();
            return ss;
        }

        /// <summary>The scale factor for a basin whose water settles at the given fraction of its depth,
        /// found by bisection on the hermite step.</summary>
        public static double UsualK(double usual)
        {
            // The step gives 1 - Sm(1 - l2) of the depth at squared radius l2, so the water line
            // sits where Sm(t) = 1 - usual.
            double tgt = 1.0 - usual;
            if (tgt <= 0.0)
            {
                // A full basin (usual >= 1) keeps the whole radius.
                return 1.0;
            }
            if (tgt >= 1.0)
            {
                // An empty basin shrinks to a small floor so the scale never reaches zero.
                return 0.05;
            }
            // The step is increasing on 0..1, so bisection finds where it meets the target.
            double a = 0.0, z = 1.0;
            // Forty halvings narrow the interval to about 1e-12, well beyond the precision any
            // radius needs.
            for (int it = 0; it < 40; it++)
            {
                double m = (a + z) * 0.5;
                if (Sm(m) < tgt)
                {
                    a = m;
                }
                else
                {
                    z = m;
                }
            }
            double t = (a + z) * 0.5;
            // t = 1 - l2, so this is the water line's radius as a fraction of the basin's; e.g.
            // usual 0.5 gives t = 0.5 and about 0.707.
            return Math.Sqrt(1.0 - t);
        }

        internal static double Dist(double x0, double z0, double x1, double z1)
        {
            double dx = x1 - x0, dz = z1 - z0;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        internal static double SegDist(double px, double pz, double ax, double az, double bx, double bz)
        {
            double dx = bx - ax, dz = bz - az;
            double l2 = dx * dx + dz * dz;
            double u = l2 > 1e-12 ? ((px - ax) * dx + (pz - az) * dz) / l2 : 0.0;
            if (u < 0.0)
            {
                u = 0.0;
            }
            if (u > 1.0)
            {
                u = 1.0;
            }
            double ex = ax + dx * u - px, ez = az + dz * u - pz;
            return Math.Sqrt(ex * ex + ez * ez);
        }

        internal static double TurnOf(double dx, double dz)
        {
            return ValeDesign.TurnOf(dx, dz);
        }

        /// <summary>A flat point array as the list of pairs the text river wants. Fresh, so the river's
        /// path shares no array with the ground.</summary>
        internal static List<double[]> ToList(double[] pts)
        {
            var path = new List<double[]>();
            for (int k = 0; k + 1 < pts.Length; k += 2)
            {
                path.Add(new[] { pts[k], pts[k + 1] });
            }
            return path;
        }

        /// <summary>A one-line account of a ground: its bumps, basins, channels and giants.</summary>
        public static string Describe(ValeGround G)
        {
            if (G == null)
            {
                return "no ground";
            }
            // Giant kinds outside 0..31 are ignored in the count but still add to the total.
            int[] kinds = new int[32];
            foreach (double[] gi in G.Giants)
            {
                int k = (int)gi[0];
                if (k >= 0 && k < kinds.Length)
                {
                    kinds[k]++;
                }
            }
            var sb = new StringBuilder();
            int up = 0, down = 0;
            foreach (double[] b in G.Bumps)
            {
                if (b[3] > 0.0)
                {
                    up++;
                }
                else
                {
                    down++;
                }
            }
            sb.Append(G.Bumps.Count).Append(" bumps (").Append(up).Append(" up, ").Append(down).Append(" down), ")
              .Append(G.Basins.Count).Append(" basins, ").Append(G.Channels.Count).Append(" channels");
            foreach (GroundChannel ch in G.Channels)
            {
                sb.Append(" [").Append(ch.N).Append(" pts, W ").Append(ch.W.ToString("0.0", CultureInfo.InvariantCulture))
                  .Append(", depth ").Append(ch.Depth.ToString("0.0", CultureInfo.InvariantCulture))
                  .Append(", from ").Append(ch.From).Append(" to ").Append(ch.To)
                  .Append(", ford @").Append(ch.FordAt).Append(" +").Append(ch.FordRise.ToString("0.00", CultureInfo.InvariantCulture))
                  .Append(']');
            }
            sb.Append(", ").Append(G.Giants.Count).Append(" giants (");
            bool first = true;
            for (int k = 0; k < kinds.Length; k++)
            {
                if (kinds[k] > 0)
                {
                    if (!first)
                    {
                        sb.Append(", ");
                    }
                    first = false;
                    sb.Append(GroundGiant.KEYS[k]).Append(' ').Append(kinds[k]);
                }
            }
            sb.Append(')');
            return sb.ToString();
        }

        /// <summary>How far a channel cuts the ground down at (x, z): its depth, eased off toward its banks,
        /// and less near a ford.</summary>
        public static double ChannelCut(GroundChannel ch, double x, double z)
        {
            if (ch == null || ch.Pts == null || ch.Pts.Length < 4)
            {
                return 0.0;
            }
            // The cut reaches past the bed by BANK_U on each side; e.g. W = 3 gives a half-width
            // of 3.
            double half = ch.W * 0.5 + BANK_U;
            double best = double.MaxValue, at = 0.0;
            double dist = 0.0;
            // The centre of the ford, measured by the same walk that finds the nearest point.
            double fordAt = 0.0;
            // Pts is flat x,z pairs, so this is the number of points, one more than the number of
            // segments.
            int segs = ch.Pts.Length / 2;
            var pts = ch.Pts;
            for (int i = 0; i + 1 < segs; i++)
            {
                double ax = pts[2 * i], az = pts[2 * i + 1];
                double bx = pts[2 * i + 2], bz = pts[2 * i + 3];
                double dx = bx - ax, dz = bz - az;
                double l2 = dx * dx + dz * dz;
                double l = Math.Sqrt(l2);
                // The ford's centre is stored as a distance along the path; segment FordAt starts
                // at the running length so far.
                if (i == ch.FordAt)
                {
                    fordAt = dist;
                }
                // Clamp, so a reach past either end is measured to the nearest end rather than sliding down
                // the continued line.
                double u = l2 > 0.0 ? ((x - ax) * dx + (z - az) * dz) / l2 : 0.0;
                if (u < 0.0)
                {
                    u = 0.0;
                }
                else if (u > 1.0)
                {
                    u = 1.0;
                }
                double px = ax + dx * u - x, pz = az + dz * u - z;
                double d2 = px * px + pz * pz;
                if (d2 < best)
                {
                    best = d2;
                    // The nearest point is kept as an arc length, so the ford test measures along
                    // the watercourse and not in a straight line.
                    at = dist + u * l;
                }
                dist += l;
            }
            // A ford index on the last point has no segment of its own, so it sits at the path's
            // end.
            if (ch.FordAt == segs - 1)
            {
                fordAt = dist;
            }
            if (best >= half * half)
            {
                return 0.0;
            }
            // Near a ford the bed rises by FordRise, easing back to the full depth FORD_HALF along the run
            // on either side. Outside that stretch the reach is untouched.
            double rise = 0.0;
            if (ch.FordAt >= 0 && ch.FordAt < segs && ch.FordRise > 0.0)
            {
                double off = at - fordAt;
                if (off < 0)
                {
                    off = -off;
                }
                if (off < FORD_HALF)
                {
                    // The rise is capped at the depth, so a ford never lifts the bed above the
                    // surrounding ground.
                    rise = Math.Min(ch.FordRise, ch.Depth) * Sm(1.0 - off / FORD_HALF);
                }
            }
            // Eases to zero at the bank edge; on the centreline with no ford the full depth is
            // cut.
            return (ch.Depth - rise) * Sm(1.0 - best / (half * half));
        }

        /// <summary>The squared distance from (x, z) to the nearest point on an outline.</summary>
        public static double Dist2ToPoly(double[] p, double x, double z)
        {
            double best = double.MaxValue;
            int n = p.Length / 2;
            // A single point is an outline with no segments, so the distance is measured to the
            // point itself.
            if (n == 1)
            {
                double dx = x - p[0], dz = z - p[1];
                return dx * dx + dz * dz;
            }
            for (int i = 0; i + 1 < n; i++)
            {
                double ax = p[2 * i], az = p[2 * i + 1], bx = p[2 * i + 2], bz = p[2 * i + 3];
                double dx = bx - ax, dz = bz - az;
                double l2 = dx * dx + dz * dz;
                double u = l2 > 1e-12 ? ((x - ax) * dx + (z - az) * dz) / l2 : 0.0;
                if (u < 0.0)
                {
                    u = 0.0;
                }
                else if (u > 1.0)
                {
                    u = 1.0;
                }
                double ex = ax + dx * u - x, ez = az + dz * u - z;
                double d2 = ex * ex + ez * ez;
                if (d2 < best)
                {
                    best = d2;
                }
            }
            return best;
        }

        /// <summary>The nearest point on an outline, as (px, pz).</summary>
        public static void NearestOnPoly(double[] p, double x, double z, out double px, out double pz)
        {
            double best = double.MaxValue;
            int n = p.Length / 2;
            px = p[0];
            pz = p[1];
            for (int i = 0; i + 1 < n; i++)
            {
                double ax = p[2 * i], az = p[2 * i + 1], bx = p[2 * i + 2], bz = p[2 * i + 3];
                double dx = bx - ax, dz = bz - az;
                double l2 = dx * dx + dz * dz;
                double u = l2 > 1e-12 ? ((x - ax) * dx + (z - az) * dz) / l2 : 0.0;
                if (u < 0.0)
                {
                    u = 0.0;
                }
                else if (u > 1.0)
                {
                    u = 1.0;
                }
                double cx = ax + dx * u, cz = az + dz * u;
                double ex = cx - x, ez = cz - z;
                double d2 = ex * ex + ez * ez;
                if (d2 < best)
                {
                    best = d2;
                    px = cx;
                    pz = cz;
                }
            }
        }

        /// <summary>Sine as the design computes it.</summary>
        public static double DSin(double x) { return ValeDesign.DSin(x); }

        /// <summary>
        /// Cosine as the sine a quarter turn on, so both come from the same design sine.
        /// </summary>
        public static double DCos(double x) { return ValeDesign.DSin(x + Math.PI / 2.0); }

        /// <summary>The walking direction for a rotation: (dx, dz) = (cos, -sin) of it.</summary>
        public static void RotDir(double rot, out double dx, out double dz)
        {
            dx = DCos(rot);
            dz = -DSin(rot);
        }

        public const double SPILL_MARGIN = 0.0;

        public const double BANK_MARGIN = 1.0;

        /// <summary>
        /// Unit directions every 22.5 degrees round the circle, DX16 as the x part and DY16 as the
        /// z part.
        /// </summary>
        static readonly double[] DX16 = new double[] { 1.0, 0.9238795325112867, 0.7071067811865476, 0.3826834323650898, 0.0, -0.3826834323650898, -0.7071067811865476, -0.9238795325112867, -1.0, -0.9238795325112867, -0.7071067811865476, -0.3826834323650898, 0.0, 0.3826834323650898, 0.7071067811865476, 0.9238795325112867 };

        static readonly double[] DY16 = new double[] { 0.0, 0.3826834323650898, 0.7071067811865476, 0.9238795325112867, 1.0, 0.9238795325112867, 0.7071067811865476, 0.3826834323650898, 0.0, -0.3826834323650898, -0.7071067811865476, -0.9238795325112867, -1.0, -0.9238795325112867, -0.7071067811865476, -0.3826834323650898 };

        /// <summary>The height a basin spills at: the lowest of sixteen points round its rim, leaving out
        /// those an inflow cuts, unless that leaves none.</summary>
        public static double Spill(ValeGround G, int bi)
        {
            double[] b = G.Basins[bi];
            double wall = double.MaxValue;
            double rim = double.MaxValue;
            for (int k = 0; k < 16; k++)
            {
                // Points on the basin's own ellipse, scaled by b[2] and b[3].
                double sx = b[0] + DX16[k] * b[2], sz = b[1] + DY16[k] * b[3];
                double here = Height(G, sx, sz);
                if (here < rim)
                {
                    rim = here;
                }
                if (InflowCarve(G, bi, sx, sz))
                {
                    continue;
                }
                if (here < wall)
                {
                    wall = here;
                }
            }
            // If every rim point lies in an inflow, the plain lowest point is used so a value is
            // always returned.
            return wall != double.MaxValue ? wall : rim;
        }

        /// <summary>An inflow's bank is cut into the ground, so the ground there reads low and a
        /// sampler would take the mouth for the lowest point of the rim and size to that. True where
        /// (x, z) lies within the banks of a channel flowing into the basin.</summary>
        public static bool InflowCarve(ValeGround G, int bi, double x, double z)
        {
            for (int i = 0; i < G.Channels.Count; i++)
            {
                GroundChannel ch = G.Channels[i];
                if (ch == null || ch.To != bi || ch.Pts == null || ch.Pts.Length < 4)
                {
                    continue;
                }
                double top = ch.W * 0.5 + BANK_U;
                if (Dist2ToPoly(ch.Pts, x, z) < top * top)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The deepest the bowl is, sampled at its centre and on six rings of 36 points.</summary>
        public static double Floor(ValeGround G, int bi)
        {
            double[] b = G.Basins[bi];
            double deep = Height(G, b[0], b[1]);
            int k;
            for (k = 1; k <= 6; k++)
            {
                for (int j = 0; j < 36; j++)
                {
                    double cx, cz;
                    ValeDesign.Dir(j / 36.0, out cx, out cz);
                    // Rings at 1/6.5 to 6/6.5 of the radii stay inside the rim, where the basin
                    // still cuts the ground.
                    double frac = k / 6.5;
                    double h = Height(G, b[0] + cx * b[2] * frac, b[1] + cz * b[3] * frac);
                    if (h < deep)
                    {
                        deep = h;
                    }
                }
            }
            return deep;
        }

        /// <summary>Still weather leaves the water a fixed ratio of the way from floor to spill, read off
        /// the ground rather than recorded, so a level and the ground it stands on cannot drift apart.</summary>
        public static double Usual(ValeGround G, int bi)
        {
            double flo = Floor(G, bi);
            double spill = Spill(G, bi);
            if (spill < flo)
            {
                spill = flo;
            }
            return flo + G.Basins[bi][5] * (spill - flo);
        }

        // ---- water -----------------------------------------------------------------------------------

        /// <summary>True when (x, z) is in water: inside a lake's rim below its spill, or over a channel's
        /// bed below the channel's bank height.</summary>
        public static bool UnderHighWater(ValeGround G, Levels lv, double x, double z)
        {
            if (G == null)
            {
                return false;
            }
            double gy = Height(G, x, z);
            for (int i = 0; i < G.Basins.Count; i++)
            {
                double[] b = G.Basins[i];
                double rx = (x - b[0]) / b[2], rz = (z - b[1]) / b[3];
                if (rx * rx + rz * rz >= 1.0)
                {
                    continue;
                }
                // The test compares ground height to the spill, so high water covers everything
                // inside the ellipse that lies lower than the rim.
                if (gy < lv.Spill[i] + SPILL_MARGIN)
                {
                    return true;
                }
            }
            for (int i = 0; i < G.Channels.Count; i++)
            {
                GroundChannel ch = G.Channels[i];
                if (ch == null || ch.Pts == null || ch.Pts.Length < 4)
                {
                    continue;
                }
                double top = ch.W * 0.5 + BANK_U;
                if (Dist2ToPoly(ch.Pts, x, z) >= top * top)
                {
                    continue;
                }
                double nx, nz;
                NearestOnPoly(ch.Pts, x, z, out nx, out nz);
                // The bank height is read at the nearest point on the centreline plus the channel
                // depth, so it rises and falls along with the bed.
                double b0 = Height(G, nx, nz);
                if (gy < b0 + ch.Depth + BANK_MARGIN)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>For gated interactions that should only happen while the player is actually in water.</summary>
        public static bool UnderUsual(ValeGround G, Levels lv, double x, double z, double depth)
        {
            if (G == null)
            {
                return false;
            }
            double gy = Height(G, x, z);
            for (int i = 0; i < G.Basins.Count; i++)
            {
                double[] b = G.Basins[i];
                double rx = (x - b[0]) / b[2], rz = (z - b[1]) / b[3];
                double d = rx * rx + rz * rz;
                if (d >= 1.0)
                {
                    continue;
                }
                // Depth asks for at least that much water above the ground; 0 means any wet point.
                if (gy < lv.Usual[i] - depth)
                {
                    return true;
                }
            }
            for (int i = 0; i < G.Channels.Count; i++)
            {
                GroundChannel ch = G.Channels[i];
                if (ch == null || ch.Pts == null || ch.Pts.Length < 4)
                {
                    continue;
                }
                double top = ch.W * 0.5 + BANK_U;
                if (Dist2ToPoly(ch.Pts, x, z) >= top * top)
                {
                    continue;
                }
                double nx, nz;
                NearestOnPoly(ch.Pts, x, z, out nx, out nz);
                double b0 = Height(G, nx, nz);
                // A channel's usual level is taken as half its depth above the centreline's bed.
                if (gy < b0 + ch.Depth * 0.5 - depth)
                {
                    return true;
                }
            }
            return false;
        }

        // ---- prominence ------------------------------------------------------------------------------

        /// <summary>How far (x, z) stands above the ground around it: its height less the mean height over
        /// itself and eight rings of samples out to 8 metres.</summary>
        public static double Prominence(ValeGround G, double x, double z)
        {
            double high = Height(G, x, z);
            int atUsed = 1;
            for (int r = 1; r <= 8; r++)
            {
                // Rings at 1 to 8 metres, with 8r samples each: 288 samples plus the centre
                // itself.
                double rr = 8.0 * r / 8.0;
                int n = 8 * r;
                for (int k = 0; k < n; k++)
                {
                    double cx, cz;
                    ValeDesign.Dir((k + 0.5) / n, out cx, out cz);
                    high += Height(G, x + cx * rr, z + cz * rr);
                    atUsed++;
                }
            }
            // The centre is also counted in the mean, so a flat ground gives 0.
            return Height(G, x, z) - high / atUsed;
        }

        /// <summary>The steepest the ground is, in metres rise per metre across, along the straight line
        /// from (x0, z0) to (x1, z1): the largest change between samples at most half a metre apart,
        /// divided by their spacing.</summary>
        public static double MaxGrade(ValeGround G, double x0, double z0, double x1, double z1)
        {
            double dx = x1 - x0, dz = z1 - z0;
            double len = Math.Sqrt(dx * dx + dz * dz);
            if (len < 1e-9)
            {
                return 0.0;
            }
            // Samples are at most 0.5 metres apart; e.g. a 1.2 metre line gives 3 steps of 0.4.
            int n = Math.Max(1, (int)Math.Ceiling(len / 0.5));
            double step = len / n;
            double prev = Height(G, x0, z0);
            double worst = 0.0;
            for (int k = 1; k <= n; k++)
            {
                double u = (double)k / (double)n;
                double cur = Height(G, x0 + dx * u, z0 + dz * u);
                double g = Math.Abs(cur - prev) / step;
                if (g > worst)
                {
                    worst = g;
                }
                prev = cur;
            }
            return worst;
        }

        // ---- the terrain the walker walks --------------------------------------------------------------

        /// <summary>The generated terrain, for the walker to build its surface from. The height is
        /// ValeLand.Height, so the mesh and the pathfinding share one ground.</summary>
        public static ValeMath.Terrain TerrainOf(ValeLayout L, ValeWorld W)
        {
            var t = new ValeMath.Terrain(L != null ? L.Seed : null, W, L != null && L.Env != null);
            if (L != null && L.Ground != null)
            {
                ValeGround G = L.Ground;
                // Captures this ground, so a later change to L.Ground does not reach a terrain
                // already built.
                t.Height = (x, z) => Height(G, x, z);
            }
            return t;
        }
    }
}

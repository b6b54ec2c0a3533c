using System;
using System.Collections.Generic;
using System.Globalization;

namespace Buddies.Habitat.Kit
{
    // ---
    // ValeMath - the vale's shared arithmetic: string hashes, the terrain under
    // the pieces, the footprint the ground covers, the time-of-day looks and the
    // colour conversions (text/int/HSL colours in sRGB, rendered in linear light).
    // No Unity types.
    // ---
    public static class ValeMath
    {
        // ─── hashes ──────────────────────────────────────────────────────

        /// <summary>FNV-1a 32 over the string's UTF-16 code units (the same walk ValeGen.Seq
        /// feeds); null hashes as the empty string.</summary>
        public static uint Fnv1a(string s)
        {
            uint h = 2166136261;
            if (s != null) for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619; }
            return h;
        }

        /// <summary>A string's hash in [0, 1): never reaches 1.</summary>
        public static double H01(string s) { return Fnv1a(s) / 4294967296.0; }

        // ─── the world a layout stands on ───────────────────────────────

        /// <summary>The world of a terrain: its size, centre and relief. A null terrain is the
        /// no-env world (124 x 72 at z = -22); a terrain from an env is Custom.</summary>
        public static ValeWorld WorldOf(TerrainEnv t)
        {
            if (t == null) return new ValeWorld();
            double w = t.W > 0 ? t.W : 124, d = t.D > 0 ? t.D : 72;
            return new ValeWorld
            {
                W = w, D = d, Cz = t.Cz, Height = t.Height, Rough = t.Roughness,
                X0 = -w / 2 + 2, X1 = w / 2 - 2,
                ObjZ0 = t.Cz - 4, ObjZ1 = t.Cz + d / 2 - 4,
                Custom = true,
            };
        }

        public static ValeWorld WorldOf(ValeEnv env) { return WorldOf(env != null ? env.Terrain : null); }

        public static ValeWorld WorldOf(ValeLayout L) { return WorldOf(L != null ? L.Env : null); }

        // ─── the footprint ──────────────────────────────────────────────

        /// <summary>
        /// Whether (x, z) lies on the ground's footprint, at least `inset` inside its edge. The
        /// footprint is centred at (0, W.Cz): a rect (corners rounded by CornerR), a round disc
        /// (the shorter side across), an oval (W x D) or a hex (points at +-W/2 on the x axis).
        /// </summary>
        public static bool InFoot(TerrainEnv t, ValeWorld W, double x, double z, double inset = 0)
        {
            if (W == null) W = WorldOf(t);
            string shape = t != null && t.Shape != null ? t.Shape : "rect";
            double hx = W.W / 2 - inset, hz = W.D / 2 - inset;
            if (hx <= 0 || hz <= 0) return false;
            double dx = x, dz = z - W.Cz;
            switch (shape)
            {
                case "round":
                {
                    double r = Math.Min(W.W, W.D) / 2 - inset;
                    return r > 0 && dx * dx + dz * dz <= r * r;
                }
                case "oval":
                    return (dx * dx) / (hx * hx) + (dz * dz) / (hz * hz) <= 1;
                case "hex":
                {
                    // |z| under the flat top, and inside the two slanted sides.
                    double ax = Math.Abs(dx), az = Math.Abs(dz);
                    if (az > hz) return false;
                    return ax <= hx - (hx / 2) * (az / hz);
                }
                default:
                {
                    double ax = Math.Abs(dx), az = Math.Abs(dz);
                    if (ax > hx || az > hz) return false;
                    double cr = Math.Min(Math.Max(0, (t != null ? t.CornerR : 0) - inset), Math.Min(hx, hz));
                    if (cr <= 0) return true;
                    double cx = hx - cr, cz = hz - cr;
                    if (ax <= cx || az <= cz) return true;
                    double ex = ax - cx, ez = az - cz;
                    return ex * ex + ez * ez <= cr * cr;
                }
            }
        }

        /// <summary>
        /// The footprint's edge as a closed ring of [x, z] points (the last joins the first),
        /// `inset` inside the edge. The walk starts at the back right and goes back edge (x
        /// falling), left edge, front edge (x rising), right edge. A corner override of 0 or more
        /// raises a rect's corner radius; -1 keeps the terrain's own.
        /// </summary>
        public static List<double[]> FootRing(TerrainEnv t, ValeWorld W, double inset, double crOverride = -1)
        {
            if (W == null) W = WorldOf(t);
            string shape = t != null && t.Shape != null ? t.Shape : "rect";
            double hx = Math.Max(0.01, W.W / 2 - inset), hz = Math.Max(0.01, W.D / 2 - inset), cz = W.Cz;
            var pts = new List<double[]>();
            if (shape == "round" || shape == "oval")
            {
                double rx = shape == "round" ? Math.Max(0.01, Math.Min(W.W, W.D) / 2 - inset) : hx;
                double rz = shape == "round" ? rx : hz;
                const int N = 96;
                // angle 0 points to +x; a quarter turn reaches the back (+z), matching the rect walk.
                for (int i = 0; i < N; i++)
                {
                    double a = Math.PI / 4 + 2 * Math.PI * i / N;
                    pts.Add(new[] { Math.Cos(a) * rx, cz + Math.Sin(a) * rz });
                }
                return pts;
            }
            if (shape == "hex")
            {
                pts.Add(new[] { hx / 2, cz + hz });
                pts.Add(new[] { -hx / 2, cz + hz });
                pts.Add(new[] { -hx, cz });
                pts.Add(new[] { -hx / 2, cz - hz });
                pts.Add(new[] { hx / 2, cz - hz });
                pts.Add(new[] { hx, cz });
                return pts;
            }
            double cr0 = t != null ? t.CornerR : 0;
            double cr = crOverride >= 0 ? Math.Max(cr0, crOverride) : cr0;
            cr = Math.Min(Math.Max(0, cr - inset), Math.Min(hx, hz));
            if (cr <= 0)
            {
                pts.Add(new[] { hx, cz + hz });
                pts.Add(new[] { -hx, cz + hz });
                pts.Add(new[] { -hx, cz - hz });
                pts.Add(new[] { hx, cz - hz });
                return pts;
            }
            // four arcs, each from the end of one straight edge to the start of the next
            const int ARC = 8;
            double[][] centres =
            {
                new[] { -(hx - cr), cz + hz - cr, Math.PI / 2 },
                new[] { -(hx - cr), cz - (hz - cr), Math.PI },
                new[] { hx - cr, cz - (hz - cr), Math.PI * 1.5 },
                new[] { hx - cr, cz + hz - cr, 0.0 },
            };
            foreach (var c in centres)
                for (int k = 0; k <= ARC; k++)
                {
                    double a = c[2] + (Math.PI / 2) * k / ARC;
                    pts.Add(new[] { c[0] + Math.Cos(a) * cr, c[1] + Math.Sin(a) * cr });
                }
            return pts;
        }

        // ─── the terrain ────────────────────────────────────────────────

        /// <summary>
        /// The ground's height field: smooth seeded relief over the world, scaled by the world's
        /// Height and Rough. Height, when set, replaces the relief (a built ground); Flat, when
        /// set ([x, z, radius, blend, y]), levels a disc to y and blends back to the ground over
        /// `blend` units.
        /// </summary>
        public sealed class Terrain
        {
            public readonly string Seed;
            public readonly ValeWorld World;
            public readonly bool Env;
            /// <summary>A height that replaces the seeded relief (x, z) -> y; null keeps the relief.</summary>
            public Func<double, double, double> Height;
            /// <summary>A levelled disc [x, z, radius, blend, y]; null for none.</summary>
            public double[] Flat;

            readonly uint _h;
            readonly double _amp, _rough;

            public Terrain(string seed, ValeWorld world, bool env)
            {
                Seed = seed ?? "";
                World = world ?? new ValeWorld();
                Env = env;
                _h = Fnv1a(Seed + ":terrain");
                // The no-env vale keeps low rolling ground; an env's terrain scales by its own
                // height and roughness.
                _amp = env ? 1.6 * World.Height : 0.9;
                _rough = env ? Math.Max(0, World.Rough) : 1;
            }

            /// <summary>The seeded relief alone, before any ground or flat disc.</summary>
            public double Raw(double x, double z)
            {
                if (_amp == 0) return 0;
                double n = Noise(x / 23.0, z / 23.0, 0) * 0.75
                         + Noise(x / 9.5, z / 9.5, 1) * 0.25 * _rough;
                return n * _amp;
            }

            /// <summary>The ground's height at (x, z).</summary>
            public double Y(double x, double z)
            {
                double y = Height != null ? Height(x, z) : Raw(x, z);
                var f = Flat;
                if (f == null || f.Length < 3) return y;
                double dx = x - f[0], dz = z - f[1];
                double d = Math.Sqrt(dx * dx + dz * dz), r = f[2];
                double blend = f.Length > 3 ? f[3] : 0;
                double fy = f.Length > 4 ? f[4] : y;
                if (d <= r) return fy;
                if (blend <= 0 || d >= r + blend) return y;
                double s = (d - r) / blend;
                s = s * s * (3 - 2 * s);
                return fy + (y - fy) * s;
            }

            // smooth value noise in -1..1 on a unit lattice
            double Noise(double x, double z, int layer)
            {
                double fx = Math.Floor(x), fz = Math.Floor(z);
                int ix = (int)fx, iz = (int)fz;
                double tx = x - fx, tz = z - fz;
                tx = tx * tx * (3 - 2 * tx); tz = tz * tz * (3 - 2 * tz);
                double a = Lat(ix, iz, layer), b = Lat(ix + 1, iz, layer);
                double c = Lat(ix, iz + 1, layer), e = Lat(ix + 1, iz + 1, layer);
                double ab = a + (b - a) * tx, ce = c + (e - c) * tx;
                return ab + (ce - ab) * tz;
            }

            double Lat(int x, int z, int layer)
            {
                uint h = _h ^ (uint)layer * 0x9e3779b9u;
                h ^= (uint)x * 0x85ebca6bu; h = (h << 13) | (h >> 19);
                h ^= (uint)z * 0xc2b2ae35u; h *= 0x27d4eb2fu;
                h ^= h >> 16; h *= 0x85ebca6bu; h ^= h >> 13;
                return h / 2147483648.0 - 1.0;
            }
        }

        // ─── time of day ────────────────────────────────────────────────

        /// <summary>The look stop nearest a time of day: below 0.25 night, below 0.75 golden,
        /// else day.</summary>
        public static string TodOf(double todT) { return todT < 0.25 ? "night" : todT < 0.75 ? "golden" : "day"; }

        /// <summary>A clock (fraction of a day from midnight) to the look's time of day: midnight
        /// is 0 (night), six in the morning and evening 0.5 (golden), noon 1 (day).</summary>
        public static double TodTFromClock(double dayFrac)
        {
            double f = dayFrac - Math.Floor(dayFrac);
            return 0.5 - 0.5 * Math.Cos(2 * Math.PI * f);
        }

        /// <summary>
        /// A layout's look at one stop ("night", "golden", "day"). With an env the look is the
        /// env's sky, light and glow, with the stop's cycle look over it; without one, the classic
        /// vale's own three looks.
        /// </summary>
        public static ValeLook Td(ValeLayout L, string tod)
        {
            int i = tod == "night" ? 0 : tod == "golden" ? 1 : 2;
            var E = L != null ? L.Env : null;
            if (E == null) return Classic(i);
            CycleLook c = null;
            if (tod != null) E.Cycles.TryGetValue(tod, out c);
            SkyEnv sky = c != null && c.Sky != null ? c.Sky : E.Sky ?? new SkyEnv();
            LightEnv li = c != null && c.Light != null ? c.Light : E.Light ?? new LightEnv();
            double glow = c != null && c.Glow.HasValue ? c.Glow.Value : E.Glow;
            var k = Classic(i);
            k.Sky = sky;
            k.SkyTop = sky.Top; k.SkyMid = sky.Mid; k.Horiz = sky.Horiz;
            k.DomeBright = sky.DomeBright;
            k.Key = li.KeyColor; k.KeyI = li.KeyI;
            k.Amb = li.AmbColor; k.AmbI = li.AmbI;
            k.Rim = li.RimColor; k.RimI = li.RimI;
            k.Glow = glow;
            k.Grid = E.Field != null ? E.Field.Grid : 0;
            k.Ground = E.Terrain != null && !string.IsNullOrEmpty(E.Terrain.Ground) ? E.Terrain.Ground : k.Ground;
            k.Neb = sky.Neb != null ? sky.Neb.Density / 0.2 : k.Neb;
            k.Star = sky.Stars != null ? sky.Stars.Brightness / 0.15 : k.Star;
            return k;
        }

        // the classic vale's looks: night, golden, day
        static ValeLook Classic(int i)
        {
            switch (i)
            {
                case 0:
                    return new ValeLook
                    {
                        SkyTop = "#05070f", SkyMid = "#0d1428", Horiz = "#1b2540",
                        Key = "#9fb4ff", KeyI = 0.35, Amb = "#2a3560", AmbI = 0.5, Rim = "#6f8cff", RimI = 0.4,
                        Glow = 1.0, Grid = 0.6, Ground = "#3c5a48", Win = 1.0,
                        DomeBright = 0.6, DomeC = 0x8090ff, Neb = 1.4, Star = 1.6, Fog = 2, FogN = 30, FogF = 170,
                        Flora = 0x9fb0d8,
                    };
                case 1:
                    return new ValeLook
                    {
                        SkyTop = "#4a3f7a", SkyMid = "#c98d5e", Horiz = "#f2d9a8",
                        Key = "#ffc98a", KeyI = 1.2, Amb = "#b08fa0", AmbI = 0.7, Rim = "#ffb070", RimI = 0.3,
                        Glow = 0.6, Grid = 0.3, Ground = "#7a9a6a", Win = 0.6,
                        DomeBright = 0.9, DomeC = 0xffd0a0, Neb = 0.6, Star = 0.4, Fog = 4, FogN = 34, FogF = 180,
                        Flora = 0xffe0c0,
                    };
                default:
                    return new ValeLook
                    {
                        SkyTop = "#7fb0d4", SkyMid = "#a8cbe4", Horiz = "#d8ecf2",
                        Key = "#fff4e0", KeyI = 1.5, Amb = "#bfd0e0", AmbI = 0.85, Rim = "#bfe0ff", RimI = 0,
                        Glow = 0.35, Grid = 0.15, Ground = "#8fbf8a", Win = 0,
                        DomeBright = 1, DomeC = 0xffffff, Neb = 0.2, Star = 0, Fog = 6, FogN = 34, FogF = 190,
                        Flora = 0xffffff,
                    };
            }
        }

        // ─── colour ─────────────────────────────────────────────────────

        /// <summary>One sRGB channel (0..1) to linear light.</summary>
        public static double SrgbToLinear(double c)
        {
            return c < 0.04045 ? c * 0.0773993808 : Math.Pow(c * 0.9478672986 + 0.0521327014, 2.4);
        }

        /// <summary>One linear channel to sRGB (0..1).</summary>
        public static double LinearToSrgb(double c)
        {
            return c < 0.0031308 ? c * 12.92 : 1.055 * Math.Pow(c, 0.41666) - 0.055;
        }

        /// <summary>'#rgb' or '#rrggbb' text to sRGB channels 0..1; anything else is white.</summary>
        public static void HexToSrgb(string hex, out double r, out double g, out double b)
        {
            int v = ParseHex(hex);
            r = ((v >> 16) & 255) / 255.0; g = ((v >> 8) & 255) / 255.0; b = (v & 255) / 255.0;
        }

        /// <summary>'#rrggbb' text to linear channels.</summary>
        public static void HexToLinear(string hex, out double r, out double g, out double b)
        {
            HexToSrgb(hex, out r, out g, out b);
            r = SrgbToLinear(r); g = SrgbToLinear(g); b = SrgbToLinear(b);
        }

        /// <summary>0xrrggbb to linear channels.</summary>
        public static void IntToLinear(int v, out double r, out double g, out double b)
        {
            r = SrgbToLinear(((v >> 16) & 255) / 255.0);
            g = SrgbToLinear(((v >> 8) & 255) / 255.0);
            b = SrgbToLinear((v & 255) / 255.0);
        }

        /// <summary>HSL (each 0..1, hue wrapping) in sRGB to linear channels.</summary>
        public static void Hsl(double h, double s, double l, out double r, out double g, out double b)
        {
            h -= Math.Floor(h);
            s = s < 0 ? 0 : s > 1 ? 1 : s;
            l = l < 0 ? 0 : l > 1 ? 1 : l;
            if (s == 0) r = g = b = l;
            else
            {
                double q = l <= 0.5 ? l * (1 + s) : l + s - l * s;
                double p = 2 * l - q;
                r = Hue(p, q, h + 1.0 / 3); g = Hue(p, q, h); b = Hue(p, q, h - 1.0 / 3);
            }
            r = SrgbToLinear(r); g = SrgbToLinear(g); b = SrgbToLinear(b);
        }

        /// <summary>
        /// A placed piece's tint in linear light: no hue is white, a hue (degrees) is that hue at
        /// the piece's saturation; brightness scales it (0 counts as 1).
        /// </summary>
        public static void TintColor(double? hue, double sat, double bright, out double r, out double g, out double b)
        {
            double k = bright == 0 ? 1 : bright;
            if (!hue.HasValue) { r = g = b = k; return; }
            Hsl(hue.Value / 360.0, sat, 0.5 + 0.5 * (1 - Math.Max(0, Math.Min(1, sat))), out r, out g, out b);
            r *= k; g *= k; b *= k;
        }

        static double Hue(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 0.5) return q;
            if (t < 2.0 / 3) return p + (q - p) * 6 * (2.0 / 3 - t);
            return p;
        }

        static int ParseHex(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return 0xffffff;
            string s = hex[0] == '#' ? hex.Substring(1) : hex;
            if (s.Length == 3) s = new string(new[] { s[0], s[0], s[1], s[1], s[2], s[2] });
            int v;
            if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return 0xffffff;
            return v;
        }
    }
}

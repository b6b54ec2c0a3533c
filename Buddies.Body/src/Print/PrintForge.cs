/*
 * Turns the fur settings into a list of tapered strands for the print grid. LookOf first maps the
 * hair flags to field constants. PlanCoat then gathers the furred parts into an area-weighted
 * triangle table, places a head whorl and cowlicks, and publishes them in c.Flow. It then samples
 * roots and rejects those on the face, heart, belly, hem, feet, clefts or crowded spots. Each
 * surviving root gets a direction from FlowAt, and Lock grows it into strands. Every random choice
 * comes, in a fixed order, from one Rng seeded from F.seed, plus hash-based value noise keyed by a
 * second seed. Lock reads c.Flow and c.LockW, so both must be set before it runs.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Body.Print
{
    /// <summary>The closed-form fur forge (<see cref="PlanCoat"/>): a deterministic flow field
    /// over the furred parts, hair clumps seeded over their surfaces and locked into tapered
    /// solid strands for the print grid.</summary>
    public static partial class PrintForge
    {
        // Grid owner bytes.
        private const byte W_NONE = 0, W_OTHER = 240, W_STRAND = 241, W_STRAND_PAT = 242,
            W_TIP = 243, W_HEART = 244, W_BASE = 245, W_LETTER = 246, W_MOUTH = 247,
            W_IRIS = 248, W_PUPIL = 249;

        /// <summary>
        /// ZONES matches the 16 entries of ZONE_FILE and ZONE_WORDS, and each Z_ constant indexes
        /// both arrays, e.g. Z_COAT 1 is "coat", Z_DARK 5 is "dark" and Z_LETTERS 15 is "letters".
        /// </summary>
        private const int ZONES = 16;
        private const int Z_COAT = 1, Z_DARK = 5, Z_WHITE = 6, Z_IRIS = 7, Z_BASE = 14,
            Z_LETTERS = 15;
        private static readonly string[] ZONE_FILE = { "none", "coat", "belly", "blush", "pattern",
            "dark", "white", "iris", "heart", "horn", "limbs", "paws", "tips", "extra", "base",
            "letters" };
        private static readonly string[] ZONE_WORDS = { "none", "coat", "belly", "blush", "pattern",
            "dark", "white", "iris", "heart", "horn", "limbs", "paws", "tips", "extra", "base",
            "letters" };
        private static readonly int[] N26 = Offsets26();
        private static readonly bool[] CRIT = Critical();
        /// <summary>
        /// FIL_NAME and FIL_RGB line up by index: each array has nine entries, and each FIL_RGB
        /// entry is a 24-bit value.
        /// </summary>
        private static readonly string[] FIL_NAME = { "cream", "pink", "black", "grey",
            "brown", "tan", "yellow", "red", "white" };
        private static readonly int[] FIL_RGB = { 0xFBECDC, 0xE37D92, 0x21201E, 0xD6D2CA, 0x725444, 0xD7BC87, 0xF4D26E, 0xD93D34, 0xFBF1E6 };
        /// <summary>
        /// These are single-bit values 32, 64 and 128, so their bits don't overlap the cell flags
        /// SOLID to PART (1 to 16).
        /// </summary>
        private const byte COAT = 32, MARK = 64, MARK2 = 128;
        /// <summary>
        /// E0[i] and E1[i] form twelve index pairs over 0..7, and the two indices of each pair
        /// differ in exactly one bit (1, 2 or 4).
        /// </summary>
        private static readonly int[] E0 = { 0, 2, 4, 6, 0, 1, 4, 5, 0, 1, 2, 3 };
        private static readonly int[] E1 = { 1, 3, 5, 7, 2, 3, 6, 7, 4, 5, 6, 7 };
        private static readonly Dictionary<char, string> GLYPH = new Dictionary<char, string> {
            {'A',"1.24 6 5 0 -6 5 0 -6 5~3.74 2 1.2 0 3.6 0~ m1.76 0 2.24 6 3.76 0 4.24 0 5 6 6.24 0 m4.5 4 3.7 0"},
            {'B',"0.7 0 0.7 -6 3.6 -6 4.3 -3.9 3.6 -2.1 5.1 -0.8 4.7 0 m2 -4.7 3.3 -4.7 4 -4.3 3.8 -3.4 2.8 -3.2 1.8 -3.1 m2.1 -1.9 3.4 -1.9 4.2 -1.4 3.9 -0.8 3 -0.6 2.1 -0.6"},
            {'C',"1.24 5.2 0 0 -5.2 0 0 -5.2 0"},
            {'D',"0.7 0 0.7 -6 3.6 -6 5.5 -4.3 6 -3 5.5 -1.6 3.6 0"},
            {'E',"0.7 5.5 0.7 -6 5 -6~0.7 -3.1 4.3 -3.1"},
            {'F',"0.7 4.7 0.7 -6 4.9 -6~0.7 -3 4.1 -3"},
            {'G',"1.24 5.4 -1.2 0 -5.4 -1.2 0 -5.4 -1.2~0.7 3.2 1.2 1.2 1.5 4.2 3.2"},
            {'H',"0.7 0 0.7 -6 5.4 -6 5.4 0"},
            {'I',"0.7 4.2 0.7 0 4.2 0 2.45 0 2.45 -6 4.2 -6 2.45 -6"},
            {'J',"0.7 1 3.5 3.2 5.9 1 5.9 -6"},
            {'K',"0.7 0 0.7 -6 0.7 -3 5.5 -6 3.5 -3 5 0"},
            {'L',"0.7 0 0.7 -6 5 -6"},
            {'M',"0.7 0 0.7 -6 3.15 -1.5 5.6 -6 5.6 0 5.4 -1"},
            {'N',"0.7 0 0.7 -6 5.45 -1 5.45 -6 5.4 -5"},
            {'O',"1.24 5.2 0 0 -5.2 0 0 -5.2 0"},
            {'P',"0.7 0 0.7 -6 3.75 -6 4.55 -4.8 3.75 -3.4 3.4 -3.3"},
            {'Q',"1.24 5.2 0 0 -5.2 0 0 -5.2 0 m2.9 -3.6 6 2.4"},
            {'R',"0.7 0 0.7 -6 3.75 -6 4.55 -4.8 3.75 -3.4 3.4 -3.3 m1.8 -2.7 5.6 0"},
            {'S',"1.2 4.9 -0.9 1.2 0.5 3.1 3.5 1 5.4 0.6 4.7 -2.6 0.8 -3.2 -0.5 -4.8 2 -6 4.6 -3.7"},
            {'T',"0.7 4.9 1.1 -4.9 -4 4.1 1.1 -4.9 1.1 0"},
            {'U',"1.24 5.6 -3.9 0 0.7 -6 5.5 -6 5.5 -2.5"},
            {'V',"1.24 4.8 6 0 -4.8 6 0 -4.8 6"},
            {'W',"1.24 6.3 6.1 0 -2 6 0 -5.3 6 1.3 6 2.8"},
            {'X',"0.7 5 0.7 0 5 0"},
            {'Y',"0.7 4.7 2 0 -2 0 -2 -4.7 2.3 -6"},
            {'Z',"1.24 5.2 6 0 -5.2 0 0 -5.2 0"},
            {'a',"1.3 4.4 1.3 0 4.2 0 4.7 0 5.6 0.9 5.4 2.4 4.8 3.1 0.2 3.1 -1.7 2 -2 0.3 -1.1 -0.8 -0.2 -2.7 1.4 -4.5 3.6 -4 3.9 -2.8 -0.5 -2.9 -0.9 -2 3.6 -2.5 3.8 -1.7 3.8 -1.1 2.8 -2.1 1.8 -2.9 2.7 -2.9 3.4 -2.8 3.8 -2.3 3.6 -1.8 3.2 -0.5 1.8 -0.5 0.8 -0.8 0.6 -1.2 0.8 -1.7 1.7 -1.7 2.8 -1.1 3.6 -0.4 3.9 3.6 3.5 4.8 2.8 5.5 1.3"},
            {'b',"0.7 0 0.7 -6 1.7 -6 2.1 0 2.7 1.3 3.8 1.7 5 0.5 4.9 -1.6 3.7 -3.2 1.7 -3.4 2.8 -2.3 4 -2.6 5.2 -1.2 4.9 0.3 4 2.5 2.4 3.7 1.1 3.6"},
            {'c',"0.6 3.3 1 1 1.7 1.7 3.1 3.2 2.3 4.5 1.6 2 1.3 0 0.9 -0.9 2 -2 3.8 -2 3.6 4.6 4.8 2.9"},
            {'d',"0.7 4.7 -6 0.7 0 0 1.1 0 2.3 1.3 3.3 1.7 4.1 0.1 3.9 -2.3 2.8 -4.3 1.4 -3.2 2.5 -2.6 3.8 -2.8 4.9 -1.4 4.7 0.3 3.8 2.5 2.4 3.7 2.1 3.6 3.7 3.5 4.8 2.8 5.4 1.3"},
            {'e',"0.9 4.6 0.9 1 4.3 1 4.9 0.3 5.3 -0.5 4.9 -1.5 3.5 -2.3 0.8 -2.3 0.6 -1.3 1.5 -0.9 2.9 -0.9 3.8 -1.1 4 -1.8 3.4 -2.9 1.5 -3.3 -0.4 -2.4 -0.6 0.6 1.3 2.1 3.9 2.5 5.1 1.1 5.4 -0.4 4.8 -1.3"},
            {'f',"1.25 5 -0 0.4 5 -0.8 5.7 -2.3 5.1 -3.8 3.5~0.8 -4.1 4.3 -4.1"},
            {'g',"1.3 4.4 1.3 0 4.2 0 4.7 0 5.6 0.9 5.4 2.4 4.8 3.1 0.2 3.1 -1.7 2 -2 0.3 -1.1 -0.8 -0.2 -2.7 1.4 -4.5 4.3 -4.7 4.9 -3.4 3.8 -2.2 3.6 -0.2 4.7 -5 5.7 -6 4.9 -6.9 3.5 -7 1.2~4.6 -2 3.6"},
            {'h',"0.7 0 0.7 -6 1.6 -6 2.1 -4.1 2.7 -1.3 3.7 -2.3 5.2 -2.8 5.1 -1.9 4.8 -0.7 3.9 -0.4 4.8 0"},
            {'i',"1 2.4 1 0 2.4 0 3.1 0 -1.9 0 -2.7 0 -2.7 -4.8 2.8 -4.8~2 -4 2.6~3 -3.3 3.6~3 -5.4 3.6"},
            {'j',"1.4 3 -3.2 2.7 -3.6 2.6 -3.6 1.9 -3.2 1.5 -2.3 1.3 -1.5 1.3 0 0.9 3 -7 3.8~3.4 -5.4 4.1"},
            {'k',"0.7 0 0.7 -6 0.7 -2.5 1.9 -2.5 4.9 0 1.2 -2.5 4.5 -4.1"},
            {'l',"1.1 5.5 -3.4 0.9 -6.6 -0.2 -6.8 -2.3"},
            {'m',"0.6 0 0.9 -4.8 2.9 -4.8 1.7 -3.9 1.4 -3.6 1.4 -0.9 2.4 0 0 -3.9 1.6 -3.6 3.6 -3.3 4.8 -4.6 4.6 -3.6 3.5 -3.8 0 -3.5 2.1 -3.9 3.9 -4.1 4.8 -1.9 4.7 -0.7 4.2 0.1 3.2 0.1 2.5 -0.6 2.4 -2 2.4 -3.4 1.9 -3.9 1.6 -3.6 1.8 -3.4 1.7 -2.7 1.6 -2.4 3.8 -6.8 6.6 -4.6 6.5 -2.4 5.7 0.3 5 0.6 4 -0.3 3.9 -1.9 3.7 -2.5 3.5 -3.1"},
            {'n',"0.7 3.7 1.1 0 2.9 0 3.3 -0.9 3.5 -1.5 3.4 -1.6 2.8 -1.6 0.6 0 3 -4.1 3.7 -3.2 4.1 -1.6 4 -2.3 4.1 -3.4 4.8 -4.6 4.9 -3.8 4.9 -3.4 4.4 -2.9 3.6 -2 2.4 -2 1.7 -2.3 1.7 -3.3 1.8 -3.9 1.7 -3.4 1.4 -2.8 0.8 -3"},
            {'o',"1 0.1 1 1 0.4 3.3 -0.9 4.6 -1.1 3 -2.4 1.2 -3.5 1 -4.7 2 -4.9 3.5 4 4.3 5.2 3.4 5.3 2.7 5 2.1 4.2 1.9 3.4 2.3 3.3 3 4.6 5 5.1 4.3"},
            {'p',"0.7 1.9 -4.3 0.7 0 0.7 -6 1.6 -6 1.8 -3.9 2.2 -3.2 2.9 -2.4 3.9 -2.1 5 -2.6 5.2 -3.3 5.1 -4.2 4.1 -5.1 3.3 -5.1 2.2 -4.3 2.1 -3.8 3.4 -3.1 3.5"},
            {'q',"1 4.4 1.8 0.9 2.9 -0.5 3.6 -1.9 4.5 -2.6 5.2 -1.9 5.1 0.1 3.6 -0.4 2.5 -2 3.2 -2.7 4.7 -2.9 4.7 -1.1 3.8 0.5 2.6 2.3 3.3 3.2 4.5 3.1 4.8 2.3 5.7 1.3"},
            {'r',"0.9 3.7 0.9 0 3.4 -3.9 4 -3.3 5.1 -0.5 4.9 -1.3 3.4 -2.4 3.3 -2"},
            {'s',"0.9 4.6 1.5 0.8 3.6 1.7 4.4 0.2 3.6 -1.6 2.1 -2.7 0.4 -3.3 -0.2 -4.3 0.6 -4.9 2.7 -3.3 4 -0.8 2.6 -0.7 1.2 -0.4 0.3 -0.8 -0.2 -0.9"},
            {'t',"1.25 3.4 -2.5 0.6 -4.5 -1 -5.4 -2.4 -5.5 -3.9 -4.6 -4.5 -3 -4.9 -1.3~0.7 -3.4 4.3 -3.4"},
            {'u',"0.9 0.2 2 0.6 2.7 1.5 3.3 2 4.1 0.8 4.5 2.4 4.1 3.2 3.3 3.2 3.8 2.2 3.4 1.4 2.5 0.4 1.6 1.3 3.1 -2.8 4.8 -3.2 4.9 -4 4.9 -3.6 4.7 -3.1 4.1 -2.1 3.2 -1.9 2.5 -2.4 1.4 -2.9 -0.6 -2.3 -2.5 -0.6 -2.7 -2.7 -2.5 -3.6 -1.7 -3.5 -1"},
            {'v',"0.7 3.4 0.7 0 3.4 0 -3.4 0 0 -3.4 0"},
            {'w',"0.7 3.5 0.7 0 3.5 0 -2 0 0 -3.4 0 -3.8 1.1 -1.5 2.4 -0.9 3.7 -2.5 5 -3.8 4.9 -1.2 3.6 1.1"},
            {'x',"0.7 3.9 0.7 0 3.9 0 -0.4 0 0 -2 0 -3.3 -2.7 -0.7 -3.3 -0.4 0.9 -1.8 3.5 -3.8 3.6"},
            {'y',"0.7 3.6 1.5 0 3.6 0 4.1 0 5.1 1 5.1 2.8 3.1 8.2 3.3 9.3 2.7 10.5 2.1 10.8 0.4 10.2 -0.8 9.3 -1.1 8 0.8 8.7 1.1 9.4 1 9.6 0.4 9 0.2 8.2 1.1 8.1 1.7 8.1 2.1 7.4 2.4 5.6 2.2 5.6 3 1.4 2.1 4.3 3 4.4"},
            {'z',"0.7 3.4 -3.3 0 0.7 0 -3.3 0 0 -2 0 -3.3 0.4 -0.9 1.7 -0.5 2.5 -0.7 2.7 -1.3"},
            {'é',"1.3 4.4 1.3 0 4.2 0 4.7 0 5.6 0.9 5.4 2.4 4.8 3.1 0.2 3.1 -1.7 2 -2 0.3 -1.1 -0.8 -0.2 -2.7 1.4 -4.5 3.6 -4 3.9 -2.8 -0.5 -2.9 -0.9 -2 3.6 -2.5 3.8 -1.7 3.8 -1.1 2.8 -2.1 1.8 -2.9 2.7 -2.9 3.4 -2.8 3.8 -2.3 3.6 -1.8 3.2 -0.5 1.8 -0.5 0.8 -0.8 0.6 -1.2 0.8 -1.7 1.7 -1.7 2.8 -1.1 3.6 -0.4 3.9 3.6 3.5 4.8 2.8 5.5 1.3~m1.7 -7.2 3.2 -2.4 4.7 -2.3"},
        };
        private const double ADV = 5.2, GH = 6;

        private static readonly int[] DX = { 104, 152 }, DY = { 19, 19 }, DZ = { 29, 29 };

        // Grid cell flags.
        private const byte SOLID = 1, BODY = 2, HEAD = 4, CRISP = 8, PART = 16;

        /// <summary>Wire-format generation.</summary>
        public const int VERSION = 3;

        public static long MAXN = 120000;
        private const float FMAX = 3f;

        internal static System.Action<int, int, int, double, V3, float[], byte[]> Probe;

        /// <summary>
        /// Mixes the lattice coordinates and the seed with multiplies and xor-shifts. It keeps the
        /// low 24 bits and divides by 2^24, so the result lies in [0, 1) and is the same for the
        /// same inputs.
        /// </summary>
        private static double Hash3(int x, int y, int z, uint seed)
        {
            int h = (int)seed ^ (x * unchecked((int)0x8DA6B343))
                              ^ (y * unchecked((int)0xD8163841))
                              ^ (z * unchecked((int)0xCB1AB31F));
            h = (h ^ ((int)((uint)h >> 16))) * unchecked((int)0x7FEB352D);
            h = (h ^ ((int)((uint)h >> 15))) * unchecked((int)0x846CA68B);
            return (uint)((h ^ ((int)((uint)h >> 16))) & 0xFFFFFF) / 16777216.0;
        }

        private static double Noise(V3 p, uint seed)
        {
            // Math.Floor keeps the fraction non-negative for negative coordinates, e.g. x = -0.5
            // gives ix = -1 and u = 0.5.
            int ix = (int)Math.Floor(p.x), iy = (int)Math.Floor(p.y), iz = (int)Math.Floor(p.z);
            double u = p.x - ix, v = p.y - iy, w = p.z - iz;
            // Applies the smoothstep weight u²(3−2u), so the noise has no kinks at lattice faces.
            // For example, u = 0.25 becomes 0.15625.
            u = u * u * (3 - 2 * u);
            v = v * v * (3 - 2 * v);
            w = w * w * (3 - 2 * w);
            // Trilinear blend of the eight corner hashes. Each is in [0, 1) and the weights are
            // convex, so Noise also stays in [0, 1). Callers map it to [−1, 1) with 2·Noise−1.
            double n00 = Lerp(Hash3(ix, iy, iz, seed), Hash3(ix + 1, iy, iz, seed), u);
            double n10 = Lerp(Hash3(ix, iy + 1, iz, seed), Hash3(ix + 1, iy + 1, iz, seed), u);
            double n01 = Lerp(Hash3(ix, iy, iz + 1, seed), Hash3(ix + 1, iy, iz + 1, seed), u);
            double n11 = Lerp(Hash3(ix, iy + 1, iz + 1, seed), Hash3(ix + 1, iy + 1, iz + 1, seed), u);
            return Lerp(Lerp(n00, n10, v), Lerp(n01, n11, v), w);
        }

        private static double Lerp(double a, double b, double t) { return a + (b - a) * t; }

        /// <summary>Shared smoothstep (single source in PrintPattern).</summary>
        private static double Sm(double a, double b, double x) { return PrintPattern.Smooth(a, b, x); }

        /// <summary>
        /// Rotates v about axis k by ang using the Rodrigues formula. The result is a pure rotation
        /// only when k has unit length; callers pass the normalized surface normal n.
        /// </summary>
        private static V3 Rot(V3 v, V3 k, double ang)
        {
            double c = Math.Cos(ang), s = Math.Sin(ang);
            return v * c + V3.Cross(k, v) * s + k * (V3.Dot(k, v) * (1 - c));
        }

        /// <summary>
        /// Combines m[0], m[4] and m[8] into x, and likewise for y and z, then normalizes. PlanCoat
        /// uses this to get the world triangle normal in the part's frame, as nLoc, for its
        /// direction-based length fall-offs.
        /// </summary>
        private static V3 NormalLocal(Aff M, V3 n)
        {
            double[] m = M.m;
            return new V3(m[0] * n.x + m[4] * n.y + m[8] * n.z,
                          m[1] * n.x + m[5] * n.y + m[9] * n.z,
                          m[2] * n.x + m[6] * n.y + m[10] * n.z).Norm;
        }

        /// <summary>The hair flags → closed-form field constants.</summary>
        private static Look LookOf(PrintFur F, PrintKnobs K)
        {
            // Clamping keeps every constant in a fixed range. droop is limited to [−0.35, 0.55]:
            // negative droop becomes curl and positive droop becomes gravity.
            double fur = Clamp01(F.fur), spike = Clamp01(F.spike), dens = Clamp01(F.dens);
            double droop = Math.Max(-0.35, Math.Min(0.55, F.droop));
            Look l = new Look();
            l.sleek = 1 - Sm(0.1, 0.3, fur);
            // The tip angle ends at bend below the tangent. spike = 0 gives lift 30° and bend 34°,
            // while spike = 1 gives 60° and 12°.
            l.lift = (30 + 30 * spike) * Math.PI / 180.0;
            l.bend = (34 - 22 * spike) * Math.PI / 180.0;
            l.curl = Math.Max(0, -droop) * 1.6;
            l.grav = Math.Max(0, droop) * (1.25 - 0.9 * spike);
            l.lenK = 1.9 - 0.45 * spike;
            // Width relative to vox ranges from 0.07128 (fur 1, dens 0, spike 0) down to 0.01224
            // (fur 0, dens 1, spike 1).
            l.wRel = (0.018 + 0.036 * fur) * (1.2 - 0.4 * dens) * (1.1 - 0.25 * spike);
            l.spaceK = 1.95 - 0.6 * dens;
            l.split = Sm(0.35, 0.85, F.tip);
            l.ruff = Clamp01(F.mane);
            l.clumpK = (0.35 + 0.55 * (1 - dens)) * K.furClump;
            l.kE = 0.5;
            // For K.kind 1 the hair lies flatter and bends more. It has no curl and no tip split,
            // and only 60% of the droop pull.
            if (K.kind == 1)
            {
                l.lift *= 0.55;
                l.curl = 0;
                l.bend += 14.0 * Math.PI / 180.0;
                l.grav *= 0.6;
                l.split = 0;
            }
            l.wave = 0.35 * (1 - spike) * (0.4 + 0.6 * fur);
            return l;
        }

        // ---- the forge: fur, closed form (flow field → clumps → locked strands) ----
        private static List<Strand> PlanCoat(Ctx c, Grid G)
        {
            // Returns an empty list when there is no fur, no furred part or no usable triangle.
            // Otherwise it also sets c.Flow and c.R.Clumps.
            PrintFur F = c.In.Fur;
            PrintKnobs K = c.K;
            List<Strand> res = new List<Strand>();
            if (F == null) return res;
            Look l = LookOf(F, K);
            // Every later rng.Next() call, including those inside the rnd lambda, consumes this
            // single stream. Adding, removing or reordering any draw shifts all later choices and
            // changes the whole coat.
            Rng rng = new Rng(F.seed ^ 0x6A09E667u);
            // Noise is keyed by nseed instead of rng, so noise lookups never consume draws from
            // the random stream.
            uint nseed = F.seed * 2654435761u + 7u;
            // vox (c.U of K.heightMm) sets the overall scale: the field frequency 3.2/vox, the
            // nominal strand width and the 0.12·vox length ceiling all follow it.
            double vox = c.U(K.heightMm);
            double rMin = c.U(K.minWallMm) * 0.5;

            // Up is −y here (back is also passed as Up), so a larger y is lower. The face
            // direction is flattened onto the xz plane, and +z is used when its horizontal length
            // is 0.2 or less.
            V3 back = new V3(0, -1, 0), face = F.FaceDir;
            face = new V3(face.x, 0, face.z); face = face.Len > 0.2 ? face.Norm : new V3(0, 0, 1);
            V3 lat = V3.Cross(back, face).Norm;
            // A point whose direction from F.HeadC has a dot product with FaceDir above cosFace
            // lies in the bare face area. For example, faceClear 60 gives a threshold of 0.5.
            double cosFace = Math.Cos(K.faceClear * Math.PI / 180);

            // Parts in world: Mass > 0 is authored, otherwise the Furred flag decides.
            List<Mass> masses = new List<Mass>();
            foreach (PrintPart pt in c.In.Parts)
            {
                // An authored Mass wins. Otherwise, furred parts become kind 2 when they have the
                // Head role and kind 1 when they don't. Kinds 0 and 3 get no coat.
                int kind = pt.Mass > 0 ? pt.Mass
                         : pt.Furred ? (pt.Role == PrintRole.Head ? 2 : 1) : 0;
                if (kind == 0 || kind == 3) continue;
                Mass m = new Mass { Part = pt, Inv = pt.M.Inverse(),
                    Kind = kind, Face = pt.Mass > 0 ? pt.Face : kind == 2 };
                V3 lo = new V3(1e9, 1e9, 1e9), hi = new V3(-1e9, -1e9, -1e9);
                // C and E are the centre and half-extent of the box over pt.V, read as x,y,z
                // triples. Later the local root li is measured against them to get loc, which is
                // about −1..1 across the part.
                for (int i = 0; i + 2 < pt.V.Length; i += 3)
                    Grow(ref lo, ref hi, new V3(pt.V[i], pt.V[i + 1], pt.V[i + 2]));
                m.C = (lo + hi) * 0.5; m.E = (hi - lo) * 0.5;
                // The authored FurLen is used as-is. Otherwise FurLen0 is divided by the mean
                // SphereHalf component, e.g. 0.3 with half-sizes (1, 2, 3) gives 0.15.
                m.Len = pt.Mass > 0 && pt.FurLen > 0
                    ? pt.FurLen
                    : FurLen0(F) / Math.Max(1e-06, (pt.M.SphereHalf().x + pt.M.SphereHalf().y
                                                 + pt.M.SphereHalf().z) / 3.0);
                m.Droop = pt.FurDroop; m.Skirt = pt.Skirt;
                masses.Add(m);
            }
            if (masses.Count == 0) return res;
            // headR is the largest distance from F.HeadC to any head-mass vertex. It stays 0
            // without a head mass, which removes the cowlick effect and the face-rest stop in
            // Lock.
            double headR = 0;
            foreach (Mass m in masses)
                if (m.Kind == 2)
                    foreach (V3 q in World(m.Part))
                    {
                        double dd = (q - F.HeadC).Len;
                        headR = Math.Max(headR, dd);
                    }

            V3 heartC = default(V3);
            // heartR = −1 means there is no heart; the root test only excludes when heartR > 0.
            double heartR = -1;
            if (c.In.Heart != null)
            {
                heartC = c.In.Heart.M.T;
                V3 hx = c.In.Heart.M.D(new V3(1, 0, 0));
                heartR = hx.Len * 0.5 * K.heartSize * 1.45 + c.U(1.2);
            }
            Aff beltM = null;
            // Only the last part named "belly" that is a unit sphere sets beltM. Roots whose image
            // under its 1.12-scaled inverse has length below 1 are skipped.
            foreach (PrintPart pt in c.In.Parts)
                if (pt.Name == "belly" && pt.UnitSphere)
                    beltM = pt.M.Scaled(1.12).Inverse();
            double feetTopY = double.PositiveInfinity, feetBottomY = double.NegativeInfinity;
            List<V3[]> feet = new List<V3[]>();
            double feetPad = c.U(0.7);
            // Each foot box is padded by c.U(0.7) on every side. feetTopY only records whether any
            // foot exists. feetBottomY, the largest y and so the lowest point, places the hem
            // c.U(0.9) above it.
            foreach (PrintPart pt in c.In.Parts)
                if (Is(pt, "foot"))
                {
                    V3 lo = new V3(1e9, 1e9, 1e9), hi = new V3(-1e9, -1e9, -1e9);
                    Box(pt, ref lo, ref hi);
                    feetTopY = Math.Min(feetTopY, lo.y);
                    feetBottomY = Math.Max(feetBottomY, hi.y);
                    feet.Add(new V3[] { lo - new V3(feetPad, feetPad, feetPad), hi + new V3(feetPad, feetPad, feetPad) });
                }
            // With no feet the hem is +∞, so no root or strand point is ever cut at the hem.
            double hemY = double.IsPositiveInfinity(feetTopY) ? double.PositiveInfinity
                        : feetBottomY - c.U(0.9);
            // The whorl spin takes two draws: a random sign and a magnitude of 0.35–0.8, scaled by
            // furComb.
            double spin = (rng.Next() < 0.5 ? -1 : 1) * (0.35 + 0.45 * rng.Next()) * K.furComb;

            // The flow field: whorl on the head, cowlicks, noise.
            V3 whorl = F.HeadC + back * (headR * 0.9)
                     - face * (headR * (0.15 + 0.25 * rng.Next()))
                     + lat * (headR * (rng.Next() - 0.5) * 0.35);
            // The whorl above sits 0.9·headR up from the head centre, 0.15–0.4·headR away from the
            // face and within ±0.175·headR sideways. cowN is 1 for a draw below 0.4, 2 below 0.8,
            // and otherwise 3.
            int cowN = 1 + (int)(rng.Next() * 2.5);
            List<V3> cows = new List<V3>(); List<double> cowA = new List<double>();
            List<V3[]> tris = new List<V3[]>(); List<Mass> triOf = new List<Mass>();
            List<double> cum = new List<double>(); double area = 0;
            foreach (Mass m in masses)
            {
                V3[] P = World(m.Part);
                for (int t = 0; t + 2 < m.Part.Tri.Length; t += 3)
                {
                    V3 a = P[m.Part.Tri[t]], bq = P[m.Part.Tri[t + 1]], cq = P[m.Part.Tri[t + 2]];
                    double ar = V3.Cross(bq - a, cq - a).Len * 0.5;
                    // Degenerate triangles are dropped, so every cum entry is strictly larger than
                    // the one before and no zero-area triangle can be sampled.
                    if (ar < 1e-14) continue;
                    area += ar; tris.Add(new V3[] { a, bq, cq }); triOf.Add(m); cum.Add(area);
                }
            }
            if (tris.Count == 0) return res;
            Func<V3> rnd = () =>
            {   // area-weighted triangle + barycentric
                double u = rng.Next() * area;
                // A negative BinarySearch result is the complement of the first entry larger than
                // u. For example, with cum [3, 7, 10] and u = 5 it gives ~1, so t = 1. The clamp
                // handles u at the very top.
                int t = cum.BinarySearch(u);
                if (t < 0) t = ~t; if (t >= tris.Count) t = tris.Count - 1;
                V3[] q = tris[t];
                double a = rng.Next(), b = rng.Next();
                // Folding a + b > 1 back into the triangle keeps the barycentric sample uniform
                // over its area.
                if (a + b > 1) { a = 1 - a; b = 1 - b; }
                return q[0] + (q[1] - q[0]) * a + (q[2] - q[0]) * b;
            };
            for (int i = 0; i < cowN; i++)
            {
                cows.Add(rnd());
                // Each cowlick takes its position first and then a twist of 1.2–2.6 radians with a
                // random sign, scaled by furComb.
                cowA.Add((rng.Next() < 0.5 ? -1 : 1) * (1.2 + 1.4 * rng.Next()) * K.furComb);
            }
            // c.Flow has to be published here, before any Lock call, because Lock reads
            // c.Flow.Feet for its stop test.
            double fieldF = 3.2 / vox;
            c.Flow = new FlowPlan { L = l, Face = face, Lat = lat, Up = back, Whorl = whorl,
                Spin = spin, HeadR = headR, FieldF = fieldF, Hem = hemY, Cows = cows,
                CowA = cowA, NSeed = nseed, Feet = feet };

            // ---- density ----
            double nomW = Math.Max(rMin * 1.6, l.wRel * vox);
            // nomW is at least 1.6·rMin. Spacing shrinks with the square root of furDensity, which
            // is floored at 0.2, so very low densities are held at the 0.2 value.
            double space = nomW * l.spaceK / Math.Sqrt(Math.Max(0.2, (double)K.furDensity));
            // fhMin is the reach of a lead point's pull: 2.4 to 4.0 times the spacing, growing as
            // dens falls.
            double fhMin = space * (2.4 + 1.6 * (1.0 - Clamp01(F.dens)));
            List<V3> hqLead = new List<V3>();
            {
                // About 0.9 lead points per disc of radius fhMin over the total area, never more
                // than 400.
                int tA = (int)Math.Min(400.0, area / (Math.PI * fhMin * fhMin) * 0.9);
                for (int i = 0; i < tA; i++) hqLead.Add(rnd());
            }

            double fldRef = 3.2 / vox;
            double cellRef = space * 0.55;
            {
                Dictionary<long, List<V3>> gch = new Dictionary<long, List<V3>>();
                Dictionary<long, List<double>> gch2 = new Dictionary<long, List<double>>();
                // At most 9000 clumps (1.3 per space² of area, plus one) are accepted, with ten
                // attempts allowed per clump.
                int clumpCap = (int)Math.Min(9000.0, area / (space * space) * 1.3) + 1;
                int tries = clumpCap * 10, accepted = 0;
                for (int attempt = 0; attempt < tries && accepted < clumpCap; attempt++)
                {
                    double u = rng.Next() * area;
                    int t = cum.BinarySearch(u);
                    if (t < 0) t = ~t; if (t >= tris.Count) t = tris.Count - 1;
                    V3[] q = tris[t];
                    double a = rng.Next(), b = rng.Next();
                    if (a + b > 1) { a = 1 - a; b = 1 - b; }
                    // All seven draws of an attempt happen before any rejection test, so the
                    // stream advances by the same amount whether the root is kept or not.
                    double rW = rng.Next(), rLen = rng.Next(), rJit1 = rng.Next(), rJit2 = rng.Next();
                    V3 nr = q[0] + (q[1] - q[0]) * a + (q[2] - q[0]) * b;
                    Mass mz = triOf[t];
                    bool onHead = mz.Kind == 2;
                    V3 nrm = V3.Cross(q[1] - q[0], q[2] - q[0]).Norm;
                    V3 wc = onHead ? F.HeadC : F.BodyC;
                    // The triangle normal is flipped to point away from the head or body centre,
                    // whatever the winding order.
                    if (V3.Dot(nrm, nr - wc) < 0) nrm = nrm * -1;
                    int occ = G.At(nr);
                    // When G.At gives a non-negative index, that cell's flag byte must not carry
                    // PART or the other region's flag: a head root in a BODY cell is skipped, and
                    // so is a body root in a HEAD cell.
                    if (occ >= 0 && (G.g[occ] & PART) != 0) continue;
                    if (occ >= 0 && (G.g[occ] & (onHead ? BODY : HEAD)) != 0) continue;
                    V3 relN = nr - F.HeadC;
                    V3 fce = relN.Norm;
                    if (onHead && V3.Dot(fce, F.FaceDir) > cosFace) continue; // face rest
                    if (!onHead && heartR > 0 && (nr - heartC).Len < heartR) continue;
                    if (beltM != null && beltM.P(nr).Len < 1) continue;
                    if (nr.y > hemY || InFeet(feet, nr)) continue;
                    V3 li = mz.Inv.P(nr);
                    V3 nLoc = NormalLocal(mz.Part.M, nrm);
                    // Parted is called with k = 2.6, which widens each slit's half-width 2.6 times
                    // so the cleft stays bare.
                    if (Parted(c, mz, li, 2.6)) continue; // the cleft
                    // Length fades where the local normal points along +y, where it points along
                    // +z on Face masses, and along li.y by Skirt. For example, nLoc.y ≥ 0.75
                    // leaves a factor of 0.15.
                    double lenF = (1 - 0.85 * Sm(0.25, 0.75, nLoc.y))
                               * (mz.Face ? (1 - 0.95 * Sm(0.45, 0.8, nLoc.z)) : 1)
                               * (1 - mz.Skirt * Sm(0.18, 0.85, li.y));
                    // This local E0 hides the static E0 index array for the rest of the loop body.
                    double E0 = mz.Len * mz.Part.M.D(nLoc).Len * lenF * l.kE * K.furLen;
                    V3 loc = new V3((li.x - mz.C.x) / Math.Max(1e-06, mz.E.x),
                                    (li.y - mz.C.y) / Math.Max(1e-06, mz.E.y),
                                    (li.z - mz.C.z) / Math.Max(1e-06, mz.E.z));
                    double ruffF = 1, shellF = 1;
                    // Body fur grows longer toward low loc.y (ruff), on the back side and at the
                    // collar. Head fur grows longer toward −z, at the low-y crest when spiky, and
                    // at the sides when not.
                    if (!onHead)
                    {
                        double bw = l.ruff * Sm(-0.35, -0.85, loc.y);
                        ruffF *= 1 + 0.9 * bw; shellF *= 1 + 0.35 * bw;
                        double backW = Clamp01(F.fur) * Sm(0.25, 0.6, loc.z) * Sm(0.5, -0.2, loc.y);
                        ruffF *= 1 + 0.25 * backW;
                        double collar = Sm(-0.2, -0.6, loc.z) * Sm(-0.1, 0.5, loc.y);
                        ruffF *= 1 + 0.18 * collar;
                    }
                    else
                    {
                        double tz2 = Sm(0.05, -0.55, loc.z);
                        ruffF *= 1 + 0.65 * l.ruff * tz2;
                        shellF *= 1 + 0.3 * l.ruff * tz2;
                        ruffF *= 1 + 0.55 * Clamp01(F.spike) * Sm(-0.45, -0.9, loc.y);
                        ruffF *= 1 + 0.45 * (1 - Clamp01(F.spike)) * Sm(0.5, 0.85, Math.Abs(loc.x))
                                 * Sm(-0.3, 0.2, loc.y);
                    }
                    // jL varies the length by up to ±38% times furVar, following smooth noise at
                    // the field frequency.
                    double jL = 1 + 0.38 * K.furVar * (2 * Noise(nr * fldRef, nseed) - 1);
                    // The pattern mask is normalized by Mix. Patterned roots grow up to 55% longer
                    // and unpatterned ones 12% shorter, both scaled by furPattern.
                    double msk = F.Pattern != null
                               ? F.Pattern.Mask(li, mz.Face) / Math.Max(1e-06, F.Pattern.Mix) : 0;
                    double fp = 1 + 0.55 * K.furPattern * msk
                              - 0.12 * K.furPattern * (F.Pattern != null ? 1 - msk : 0);
                    // Sleek fur loses up to 65% of its length, except where the ruff fall-off
                    // gives part of it back.
                    E0 *= ruffF * jL * fp * (1 - 0.65 * l.sleek * (1 - l.ruff * Sm(-0.3, -0.85,
                                          onHead ? -loc.z : loc.y)));
                    E0 = Math.Min(E0, vox * 0.12);
                    // After the 0.12·vox ceiling, any root shorter than c.U(0.55) is dropped.
                    if (E0 < c.U(0.55)) continue;
                    double r0 = Math.Max(rMin * 1.5, nomW * shellF * (0.8 + 0.4 * rW) * (0.85 + 0.3 * msk));
                    double spaceS = r0 * l.spaceK / Math.Sqrt(Math.Max(0.2, (double)K.furDensity));

                    // Poisson-style spacing against already accepted clumps.
                    long key = HashKey(nr, cellRef);
                    bool blocked = false;
                    // Poisson-style rejection scans every hash cell within reach, e.g. spaceS 1.1
                    // and cellRef 0.5 give reach 3, which is 7³ cells. A neighbour blocks the root
                    // when it is nearer than the smaller of the two spacings.
                    int reach = (int)Math.Ceiling(spaceS / cellRef);
                    for (int dz = -reach; dz <= reach && !blocked; dz++)
                        for (int dy = -reach; dy <= reach && !blocked; dy++)
                            for (int dx = -reach; dx <= reach && !blocked; dx++)
                            {
                                List<V3> near;
                                long nk = HashKey(nr + new V3(dx * cellRef, dy * cellRef, dz * cellRef), cellRef);
                                if (!gch.TryGetValue(nk, out near)) continue;
                                List<double> nearR = gch2[nk];
                                for (int j = 0; j < near.Count; j++)
                                    if ((near[j] - nr).Len < Math.Min(spaceS, nearR[j])) { blocked = true; break; }
                            }
                    if (blocked) continue;
                    List<V3> cell;
                    if (!gch.TryGetValue(key, out cell))
                    {
                        cell = new List<V3>(2);
                        gch[key] = cell;
                        gch2[key] = new List<double>(2);
                    }
                    // The root is recorded before the Eb length test, so a root too short to lock
                    // still keeps its neighbourhood clear.
                    cell.Add(nr);
                    gch2[key].Add(spaceS);

                    V3 dir = FlowAt(c, nr, nrm, onHead, face, lat, back, whorl, spin, headR,
                                    cows, cowA, nseed, fldRef, l);
                    V3 lean = default(V3);
                    // Clumps lean toward the nearest lead point within fhMin. The lean is
                    // projected onto the tangent plane and fades linearly, e.g. cd = fhMin/2 gives
                    // strength clumpK·0.275.
                    if (hqLead.Count > 0 && l.clumpK > 0)
                    {
                        // clumps lean toward the nearest lead point
                        double cd = 1e18; V3 cBest = nr;
                        foreach (V3 bq in hqLead) { double dd = (bq - nr).Len; if (dd < cd) { cd = dd; cBest = bq; } }
                        if (cd < fhMin)
                        {
                            V3 ld = cBest - nr;
                            ld -= nrm * V3.Dot(ld, nrm);
                            lean = ld * (l.clumpK * 0.55 * (1 - cd / fhMin));
                        }
                    }
                    double Eb = E0 * l.lenK * (0.85 + 0.3 * rLen);
                    // Only clumps at least 2.6 times their width long become strands, and only
                    // those count toward accepted and the cap.
                    if (Eb >= r0 * 2.6)
                    {
                        // Lock tags its strands with c.LockW, so the tag must be set just before
                        // each call.
                        c.LockW = msk > 0.5 ? W_STRAND_PAT : W_STRAND;
                        Lock(c, res, nr, nrm, dir, lean, Eb, r0, E0,
                             l, rMin, hemY, F, cosFace, headR, rJit1, rJit2);
                        accepted++;
                    }
                }
                c.R.Clumps = accepted;
            }
            // PartFur runs only after every clump is placed and appends to the same list.
            if (K.furParts) PartFur(c, res, l, rMin, hemY, nseed);
            return res;
        }

        private static bool InFeet(List<V3[]> feet, V3 q)
        {
            if (feet == null) return false;
            // The test uses strict inequalities, so a point exactly on a padded box face counts as
            // outside.
            foreach (V3[] o in feet)
                if (q.x > o[0].x && q.x < o[1].x && q.y > o[0].y && q.y < o[1].y
                                 && q.z > o[0].z && q.z < o[1].z) return true;
            return false;
        }

        private static bool Parted(Ctx c, Mass m, V3 l, double k)
        {
            PrintFur F = c.In.Fur;
            if (F == null || F.Slits.Count == 0) return false;
            // A slit only affects masses of its own kind: 2 for head masses and 1 for all others.
            int want = m.Kind == 2 ? 2 : 1;
            foreach (PrintSlit s in F.Slits)
            {
                if (s.Mass != want) continue;
                V3 d = l - s.P;
                double a = V3.Dot(d, s.T);
                // Clamps the projection to ±HalfLen, so the distance is measured to the slit
                // segment and its end points. The root is parted when that distance is under
                // HalfW·k, e.g. 0.1·2.6 = 0.26.
                a = a < -s.HalfLen ? -s.HalfLen : a > s.HalfLen ? s.HalfLen : a;
                if ((d - s.T * a).Len < s.HalfW * k) return true;
            }
            return false;
        }

        /// <summary>One strand direction at root s; <paramref name="face"/> is this root's
        /// facing.</summary>
        private static V3 FlowAt(Ctx c, V3 s, V3 n, bool onHead, V3 face, V3 lat, V3 up,
                                 V3 whorl, double spin, double headR, List<V3> cows, List<double> cowA,
                                 uint nseed, double fieldF, Look L)
        {
            PrintFur F = c.In.Fur;
            PrintKnobs K = c.K;
            V3 down = up * -1, d;
            if (!onHead)
            {
                // On the body, hair falls down and is pushed sideways away from the midline:
                // mostly on the side away from the face (sleek), less on the face side (spread).
                // At sx = 0, Math.Sign is 0 and there is no push.
                V3 r = s - F.BodyC;
                double sx = V3.Dot(r, lat), fc = V3.Dot(r.Norm, face);
                d = down;
                double sleek = Sm(0, 0.55, -fc) * K.furComb;
                double spread = Sm(0.1, 0.7, fc) * 0.35 * K.furComb;
                d += lat * (Math.Sign(sx) * (0.85 * sleek + spread));
            }
            else
            {
                // On the head, hair runs radially from the whorl within the tangent plane and is
                // twisted by spin, which fades as exp(−rr/(0.8·headR)). Toward the face it blends
                // into a forward-down brow direction, fully once fcP ≥ 0.55.
                V3 dd = s - whorl;
                dd -= n * V3.Dot(dd, n);
                double rr = dd.Len;
                V3 w3 = Rot(rr > 1e-9 ? dd * (1 / rr) : down, n,
                            spin * Math.Exp(-rr / Math.Max(1e-06, headR * 0.8)));
                double fcP = V3.Dot((s - F.HeadC).Norm, F.FaceDir);
                double sm = Sm(-0.3, 0.55, fcP);
                V3 brow = down * 0.55 - F.FaceDir * 0.85;
                d = w3 * (1 - sm) + brow * (1.6 * sm) + down * 0.25;
            }
            for (int i = 0; i < cows.Count; i++)
            {
                // Cowlicks twist within 0.7·headR by cowA·(1−dist/rad)². For example, at half the
                // radius the twist is a quarter of cowA.
                double dist = (s - cows[i]).Len, rad = headR * 0.7;
                if (dist < rad)
                    d = Rot(d - n * V3.Dot(d, n), n, cowA[i] * (1 - dist / rad) * (1 - dist / rad));
            }
            // The noise twist is ±0.45 radians times furComb, shrinking to 40% of that at full
            // spike.
            double rnd = (2 * Noise(s * (fieldF * 1.7) + new V3(17.3, 5.1, 9.7), nseed) - 1)
                    * 0.45 * (1 - 0.6 * Clamp01(F.spike)) * K.furComb;
            // Removes the normal component so hair lies along the surface. When nothing is left, n
            // × lat is used instead.
            d -= n * V3.Dot(d, n);
            if (d.Len < 1e-06) d = V3.Cross(n, lat);
            return Rot(d.Norm, n, rnd);
        }

        /// <summary>Grows one clump along its bend (8 segments, stopping at the hem, the feet
        /// and the face) and adds its tapered strands to <paramref name="res"/>.</summary>
        private static void Lock(Ctx c, List<Strand> res, V3 s, V3 n, V3 t, V3 lean,
            double len, double w, double E, Look L,
            double rMin, double hem, PrintFur F, double cosFace, double headR, double j3, double j4)
        {
            // s2 is the cross-strand axis used for side offsets, split and wave. The root starts
            // 0.55·w inside the surface so the strand is buried in the shell.
            V3 s2 = V3.Cross(n, t).Norm, edgeG = new V3(0, 1, 0);
            V3[] pts = new V3[9], nrm = new V3[9];
            V3 r = s - n * (w * 0.55);
            pts[0] = r; nrm[0] = n;
            double stp = len / 8;
            int topI = 8;
            // cap limits how far any point may rise above the root along n. It is lower when c.Fil
            // is set.
            double cap = c.Fil ? E * 0.7 + w * 0.6 : E * 1.15 + w;
            for (int i = 1; i <= 8; i++)
            {
                double f = (double)i / 8;
                // The angle starts at lift and drops by (lift+bend)·f^1.3, with j3 trimming the
                // bend by up to 15%, while curl adds f². With 30° lift and 34° bend, f = 0.5 gives
                // about 4°.
                double ang = L.lift - (L.lift + L.bend) * Math.Pow(f, 1.3) * (1 - 0.15 * j3)
                    + L.curl * f * f;
                V3 dir = (t * Math.Cos(ang) + n * Math.Sin(ang) + lean * (f * 1.4 / Math.Max(1e-09, len))
                          + edgeG * (L.grav * f * 1.3)).Norm;
                V3 p = r + dir * stp;
                // height cap, inward only
                double dpr = V3.Dot(p - s, n);
                if (dpr > cap) p -= n * (dpr - cap);
                // Reaching the hem, a foot box or the face rest near the head ends the strand at
                // the previous point, and topI records how many segments were kept.
                if (p.y > hem || InFeet(c.Flow.Feet, p))
                {
                    topI = i - 1;
                    break;
                }
                if ((p - F.HeadC).Len < headR * 1.05)
                    if (V3.Dot((p - F.HeadC).Norm, F.FaceDir) > cosFace)
                    {
                        topI = i - 1;
                        break;
                    }
                pts[i] = p; nrm[i] = n;
                r = p;
            }
            // Fewer than two segments make no strand at all.
            if (topI < 2) return;
            double eMin = c.Fil ? rMin : Math.Max(rMin * 0.6, 0.9 * c.U(c.K.voxelMm));
            // A clump splits into 1–5 side-by-side strands, about one per 1.9·rMin of width. For
            // example, w = 4·rMin gives 2.
            int nA = (int)Math.Max(1, Math.Min(5, Math.Round(w / (rMin * 1.9))));
            double rR = Math.Max(rMin * 1.05, w / (1 + 0.65 * (nA - 1))), span = nA == 1 ? 0 : w - rR;
            for (int a = 0; a < nA; a++)
            {
                double lat = nA == 1 ? 0 : ((2.0 * a / (nA - 1)) - 1) * span / Math.Max(1e-12, w);
                // jIx lies in (0.82, 1], so mIx never exceeds topI and never falls below 2, which
                // keeps every pts index within range.
                double jIx = 1 - 0.18 * Hash3(a, (int)((j3 * 1e6)), 3, 77);
                int mIx = (int)Math.Max(2, Math.Round(topI * jIx));
                V3[] sp = new V3[mIx + 1]; double[] sr = new double[mIx + 1];
                for (int i = 0; i <= mIx; i++)
                {
                    // tt is measured against topI, not mIx, so a strand shortened by jIx stops
                    // before its taper reaches zero.
                    double tt = (double)i / topI, taper = Math.Pow(1 - tt, 0.75);
                    double split = L.split * Sm(0.62, 1.0, tt) * 0.9, taper2 = taper + split;
                    double wav = L.wave * w * Math.Sin(Math.PI * tt * 1.6 + j4 * 6.283) * tt;
                    sp[i] = pts[i] + s2 * (lat * w * taper2 + wav) + nrm[i] * (Math.Abs(lat) * -0.25 * w * taper);
                    // The radius runs from rR at the root toward eMin as 1−tt^2.2, thinning mostly
                    // near the tip.
                    sr[i] = eMin + (rR - eMin) * (1 - Math.Pow(tt, 2.2));
                }
                // TipFrom marks the last 40% of points as tip, e.g. mIx 8 gives 5. Strands with
                // fewer than four segments get 0.
                res.Add(new Strand { P = sp, R = sr, W = c.LockW,
                    TipFrom = mIx >= 4 ? (int)Math.Ceiling(mIx * 0.6) : 0 });
            }
        }
    }
}

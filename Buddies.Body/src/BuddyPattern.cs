using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace Buddies.Body
{
    /// <summary>
    /// A reaction–diffusion field, grown from one constant feed kill pair — not read from a table.
    ///
    /// Gray-Scott on a periodic N x N grid, one cell per pixel, seeded with sixteen patches
    /// and a little noise. After growth the v field is normalised to [0,1], then measured:
    /// coverage, blob count, gradient coherence and wavelength, from which the kind is chosen.
    /// Results are cached per quantised feed/kill pair.
    /// </summary>
    public sealed class BuddyPattern
    {
        public const int N = 64;
        public const int STEPS = 2600;

        // Kinds. Chosen by measurement on the evolved field, not by name.
        public const int K_FLAT = 0;
        public const int K_SPOTS = 1;
        public const int K_STRIPES = 2;
        public const int K_LABYRINTH = 3;
        public const int K_HOLES = 4;
        public static readonly string[] KIND_NAMES = { "flat", "spots", "stripes", "labyrinth", "holes" };

        public float[] Field;           // N*N, normalised to [0,1] after growth
        public float Coverage;          // fraction of cells above 0.5
        public int Kind;
        public bool Flat;
        public float Wavelength;        // first autocorrelation peak, in cells
        public int Blobs;               // 4-connected regions above 0.5, of 3 cells or more
        public float Coherence;         // gradient structure-tensor coherence, 0..1
        public double Ms;               // growth time, ms

        // ── Cache ──────────────────────────────────────────────────────────
        static readonly Dictionary<long, BuddyPattern> _cache = new Dictionary<long, BuddyPattern>();
        static readonly object _lock = new object();

        public static long KeyOf(float feed, float kill)
        {
            // Feed and kill are quantised to steps of 0.0004, so nearby pairs share one cache
            // entry. For example, 0.0351 and 0.0353 both round to 88 steps. Kill takes the low 24
            // bits and feed the bits above, so a kill step count beyond 24 bits would overlap
            // feed.
            long b = (long)Math.Round(feed / 0.0004f), a = (long)Math.Round(kill / 0.0004f);
            return (b << 24) | (a & 0xFFFFFF);
        }

        // The quantised operating point the cache actually grows at. A caller logging
        // the value it asked for can disagree with the grown pattern by up to 0.0002;
        // log this pair instead whenever the pair and the pattern have to agree.
        public static void Quantise(float feed, float kill, out float f, out float k)
        {
            f = (float)Math.Round(feed / 0.0004f) * 0.0004f;
            k = (float)Math.Round(kill / 0.0004f) * 0.0004f;
        }

        public static BuddyPattern Of(float feed, float kill)
        {
            long key = KeyOf(feed, kill);
            // Growth runs outside the lock, so two threads that miss on the same key can both grow
            // it. The second insert check below keeps the first result, and every caller sees one
            // instance.
            lock (_lock) { if (_cache.TryGetValue(key, out var hit)) return hit; }
            Quantise(feed, kill, out float qf, out float qk);
            // Growth runs at the quantised pair, so the cached pattern matches what Quantise
            // reports and not the raw input.
            var p = Grow(qf, qk);
            lock (_lock)
            {
                if (_cache.TryGetValue(key, out var raced)) return raced;   // another thread won
                _cache[key] = p;
            }
            return p;
        }

        /// <summary>
        /// Whether Of(feed, kill) is already cached. Growth is the one
        /// expensive step, so a caller that must bound its frame cost asks
        /// here first.
        /// </summary>
        public static bool Ready(float feed, float kill)
        {
            long key = KeyOf(feed, kill);
            lock (_lock) { return _cache.ContainsKey(key); }
        }

        public static int CacheCount { get { lock (_lock) { return _cache.Count; } } }

        /// <summary>
        /// Returns the pattern for the operating point. A flat or holes result
        /// is replaced by the canonical pattern for `patKind` (1 spots, 2 stripes,
        /// 3 labyrinth; anything else falls back to spots). `substituted` tells
        /// the caller whether that replacement happened.
        /// </summary>
        public static BuddyPattern Resolve(float feed, float kill, int patKind, out bool substituted)
        {
            var p = Of(feed, kill);
            substituted = false;
            // A flat or holes result is never returned; any other kind passes through unchanged.
            if (!p.Flat && p.Kind != K_HOLES) return p;
            Canonical(patKind, out float cf, out float ck);
            substituted = true;
            // The canonical pairs grow a non-flat pattern only if their measured result says so.
            // Resolve does not check the replacement again.
            var cp = Of(cf, ck);
            return cp;
        }

        // ── Growth ───────────────────────────────────────────────────────────
        public static BuddyPattern Grow(float feed, float kill)
        {
            var sw = Stopwatch.StartNew();
            int n = N;
            var u = new float[n * n]; var v = new float[n * n];
            var un = new float[n * n]; var vn = new float[n * n];
            for (int i = 0; i < n * n; i++) u[i] = 1f;

            // The seed derives from the cache key, so the same quantised pair always grows the
            // same field. Grow is repeatable for one pair, and Hash is stable across runs.
            uint seed = 0x2545F491u ^ (uint)KeyOf(feed, kill);
            for (int b = 0; b < 16; b++)                        // 16 seed patches on a 4 x 4 layout
            {
                // Each patch centre falls in its 16-cell tile at offset 4 to 11. With a radius of
                // 4 the patches can reach into a neighbouring tile, and the wrap below handles
                // edges.
                int cx = (b % 4) * 16 + 4 + (int)(Next(ref seed) % 8);
                int cy = (b / 4) * 16 + 4 + (int)(Next(ref seed) % 8);
                for (int dy = -4; dy <= 4; dy++)
                    for (int dx = -4; dx <= 4; dx++)
                    {
                        // Adding n before the modulo keeps negative offsets in range, since C# %
                        // keeps the sign of the dividend.
                        int x = (cx + dx + n) % n, y = (cy + dy + n) % n;
                        u[y * n + x] = 0.5f; v[y * n + x] = 0.25f;
                    }
            }
            for (int i = 0; i < n * n; i++)                     // plus 2 percent noise
                v[i] += (Next(ref seed) % 1024) / 1023f * 0.02f;

            // 9-point Laplacian, (0.05/0.2) diagonal / orthogonal.
            // Periodic wrap is a table, not a per-cell modulo.
            var xm = new int[n]; var xp = new int[n];
            // These tables assume the grid is periodic. Changing N rebuilds them, but the seed
            // layout above still assumes N = 64.
            for (int i = 0; i < n; i++) { xm[i] = (i + n - 1) % n; xp[i] = (i + 1) % n; }

            for (int t = 0; t < STEPS; t++)
            {
                for (int y = 0; y < n; y++)
                {
                    // Row offsets are precomputed once per row, and the column neighbours come
                    // from the wrap tables.
                    int y0 = ((y + n - 1) % n) * n, y1 = y * n, y2 = ((y + 1) % n) * n;
                    for (int x = 0; x < n; x++)
                    {
                        int xl = xm[x], xr = xp[x], i = y1 + x;
                        float uc = u[i], vc = v[i];
                        // The weights are 4 x 0.2 + 4 x 0.05 = 1, so the stencil minus the centre
                        // cell sums to zero on a uniform field.
                        float lu = 0.2f * (u[y0 + x] + u[y2 + x] + u[y1 + xl] + u[y1 + xr])
                                 + 0.05f * (u[y0 + xl] + u[y0 + xr] + u[y2 + xl] + u[y2 + xr]) - uc;
                        float lv = 0.2f * (v[y0 + x] + v[y2 + x] + v[y1 + xl] + v[y1 + xr])
                                 + 0.05f * (v[y0 + xl] + v[y0 + xr] + v[y2 + xl] + v[y2 + xr]) - vc;
                        float uvv = uc * vc * vc;
                        // The explicit Euler step uses diffusion factors 0.667 for u and 0.3335
                        // for v, a 2:1 ratio. Both are folded into the step with dt = 1, so
                        // raising them risks instability.
                        un[i] = uc + 0.667f * lu - uvv + feed * (1f - uc);
                        // All reads come from u and v and all writes go to un and vn. The swap
                        // below is what makes each step see only the previous one.
                        vn[i] = vc + 0.3335f * lv + uvv - (feed + kill) * vc;
                    }
                }
                (u, un) = (un, u); (v, vn) = (vn, v);
            }

            var p = new BuddyPattern { Field = new float[n * n] };
            float mn = float.MaxValue, mx = float.MinValue;
            for (int i = 0; i < n * n; i++) { if (v[i] < mn) mn = v[i]; if (v[i] > mx) mx = v[i]; }
            // A spread under 0.04 counts as collapsed, whatever the normalisation below produces.
            p.Flat = (mx - mn) < 0.04f;                         // the v field collapsed: homogeneous
            // The floor of 1e-4 prevents division by zero when the field is perfectly uniform.
            float rg = Math.Max(1e-4f, mx - mn);
            for (int i = 0; i < n * n; i++) p.Field[i] = Math.Min(1f, Math.Max(0f, (v[i] - mn) / rg));

            p.Measure();
            // Coverage under 2 percent or over 98 percent is also treated as flat, even if the
            // spread passed.
            if (p.Coverage < 0.02f || p.Coverage > 0.98f) p.Flat = true;    // nothing worth showing
            if (p.Flat) p.Kind = K_FLAT;

            sw.Stop(); p.Ms = sw.Elapsed.TotalMilliseconds;
            return p;
        }

        static uint Next(ref uint s) { s ^= s << 13; s ^= s >> 17; s ^= s << 5; return s; }

        // ── Measurement, from the field ──────────────────────────────────────
        void Measure()
        {
            int n = N, ncell = n * n;
            // The 0.5 threshold here must match the one in Components, or coverage and blob counts
            // will describe different sets.
            int on = 0; foreach (float x in Field) if (x > 0.5f) on++;
            Coverage = (float)on / ncell;

            Components(true, out int blobs, out float area); Blobs = blobs;
            Components(false, out int holes, out float harea);

            double p = 0, q = 0, r = 0;                                 // structure-tensor coherence
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
                {
                    float xa = Field[y * n + (x + 1) % n] - Field[y * n + (x + n - 1) % n];
                    float ya = Field[((y + 1) % n) * n + x] - Field[((y + n - 1) % n) * n + x];
                    p += xa * xa; q += ya * ya; r += xa * ya;
                }
            // For the tensor [[p, r], [r, q]], diff is the eigenvalue gap and sum is the trace, so
            // the ratio is (l1 - l2) / (l1 + l2). It is 0 for isotropic gradients and 1 for one
            // dominant direction.
            double sum = p + q, diff = Math.Sqrt((p - q) * (p - q) + 4 * r * r);
            Coherence = sum > 1e-9 ? (float)(diff / sum) : 0;

            Wavelength = WaveLength();

            // The order matters: spots are tested first, and are only possible under half
            // coverage. Holes are their mirror at half coverage or more. Anything else splits on
            // coherence alone.
            if (blobs >= 3 && area < 120f && Coverage < 0.5f) Kind = K_SPOTS;
            else if (holes >= 3 && harea < 120f && Coverage >= 0.5f) Kind = K_HOLES;
            else Kind = Coherence > 0.3f ? K_STRIPES : K_LABYRINTH;
        }

        void Components(bool wantOn, out int blobs, out float meanArea)
        {
            int n = N;
            var vis = new bool[n * n];
            // The stack is sized to every cell because each cell is pushed at most once, guarded
            // by vis.
            var stack = new int[n * n];
            blobs = 0; long tot = 0;
            for (int i0 = 0; i0 < n * n; i0++)
            {
                if (vis[i0] || (Field[i0] > 0.5f) != wantOn) continue;
                int sp = 0, sz = 0; stack[sp++] = i0; vis[i0] = true;
                while (sp > 0)
                {
                    int i = stack[--sp]; sz++;
                    int x = i % n, y = i / n;
                    // Neighbours wrap, so a region crossing an edge is counted once and not twice.
                    int[] nb = { y * n + (x + 1) % n, y * n + (x + n - 1) % n, ((y + 1) % n) * n + x, ((y + n - 1) % n) * n + x };
                    foreach (int j in nb)
                        if (!vis[j] && (Field[j] > 0.5f) == wantOn) { vis[j] = true; stack[sp++] = j; }
                }
                // Regions of one or two cells count toward neither blobs nor mean area, so noise
                // specks are ignored.
                if (sz >= 3) { blobs++; tot += sz; }
            }
            meanArea = blobs > 0 ? (float)tot / blobs : 0;
        }

        // Wavelength from the autocorrelation of the field, summed over one horizontal
        // and one vertical shift per lag, for lags up to N/2.
        float WaveLength()
        {
            int n = N;
            double mu = 0;
            for (int i = 0; i < n * n; i++) mu += Field[i];
            mu /= n * n;
            var c = new double[n / 2];
            for (int lag = 0; lag < n / 2; lag++)
            {
                double s = 0;
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        s += (Field[y * n + x] - mu) * (Field[y * n + (x + lag) % n] - mu)
                           + (Field[y * n + x] - mu) * (Field[((y + lag) % n) * n + x] - mu);
                    }
                c[lag] = s;
            }
            // A zero-variance field, such as a flat result, has no wavelength and returns 0.
            if (c[0] < 1e-9) return 0;                               // nothing to measure
            // Skip the main lobe: start at the first lag where the autocorrelation is no longer positive,
            // then take the first local maximum.
            int lag0 = 1;
            while (lag0 < c.Length && c[lag0] > 0) lag0++;
            int peak = -1; double best = 0;
            for (int lag = lag0; lag < c.Length - 1; lag++)
                if (c[lag] > c[lag - 1] && c[lag] >= c[lag + 1] && c[lag] > best)
                {
                    best = c[lag]; peak = lag;
                    if (best > 0.15 * c[0]) break;                   // a strong enough peak ends the search
                }
            // When no local maximum is found, 0 is returned, and it also means "no wavelength".
            return peak > 0 ? peak : 0;
        }

        // ── Identity ─────────────────────────────────────────────────────────
        public ulong Hash()
        {
            unchecked
            {
                ulong h = 0xCBF29CE484222325UL;
                // Each cell is quantised to a byte level before an FNV-1a style mix, so tiny float
                // differences under half a level hash the same.
                foreach (float x in Field) { h ^= (ulong)(int)((x * 255) + 0.5f); h *= 0x100000001B3UL; }
                return h;
            }
        }

        // Canonical feed/kill per kind, indexed by kind (spots, stripes, labyrinth).
        // Used in place of a response that collapsed.
        public static readonly float[] CANON_FEED = { 0.035f, 0.035f, 0.045f, 0.035f };
        /// <summary>
        /// Index 0 is only reachable by direct indexing, because Canonical maps anything outside
        /// 1..3 to spots.
        /// </summary>
        public static readonly float[] CANON_KILL = { 0.0635f, 0.0635f, 0.0615f, 0.059f };

        public static void Canonical(int patKind, out float feed, out float kill)
        {
            // Out-of-range kinds fall back to spots, matching the rule described on Resolve.
            int k = patKind >= K_SPOTS && patKind <= K_LABYRINTH ? patKind : K_SPOTS;
            feed = CANON_FEED[k];
            kill = CANON_KILL[k];
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Buddies.Evolution.Organism
{
/// <summary>
/// Byte-exact replicas of the JS primitives that must match V8: double->string
/// formatting and the integer helpers.  (Pins the same
/// numeric-text convention the hash path depends on.)
/// </summary>
public static class JsNum
{
    /// <summary>digits-after-point fixed formatting of the exact value, ties rounded up (JS toFixed semantics).</summary>
    public static string ToFixed(double x, int digits)
    {
        // Non-finite values spell out JS's "NaN" and "Infinity" text, not .NET's.
        if (double.IsNaN(x)) return "NaN";
        if (double.IsPositiveInfinity(x)) return "Infinity";
        if (double.IsNegativeInfinity(x)) return "-Infinity";
        string sign = "";
        if (x < 0) { sign = "-"; x = -x; }
        // At or above 1e21 JS toFixed falls back to String(x), which here is the round-trip form.
        if (x >= 1e21) return sign + x.ToString("R", CultureInfo.InvariantCulture);
        // The double is split into an exact integer mantissa m and a binary exponent e, with x ==
        // m * 2^e, so the decimal result comes from exact integer math and not from rounded
        // floating-point text.
        long bits = BitConverter.DoubleToInt64Bits(x);
        int exp = (int)((bits >> 52) & 0x7FF);
        long frac = bits & 0xFFFFFFFFFFFFFL;
        long m; int e;
        // Subnormals have no implicit leading bit and a fixed exponent of -1074.
        if (exp == 0) { m = frac; e = -1074; }
        else { m = frac | (1L << 52); e = exp - 1075; }
        // Pow10 has 22 entries, so digits must be between 0 and 21, the same range JS toFixed
        // allows.
        BigInteger n = new BigInteger(m) * Pow10[digits];
        BigInteger q;
        if (m == 0) { q = BigInteger.Zero; }
        else if (e >= 0) { q = (new BigInteger(m) << e) * Pow10[digits]; }
        else
        {
            BigInteger den = BigInteger.One << (-e);
            BigInteger rem;
            q = BigInteger.DivRem(n, den, out rem);
            // A remainder of at least half the divisor rounds up, so an exact tie goes away from
            // zero because the sign was split off earlier. For example, 2.5 with 0 digits gives
            // "3".
            if (rem << 1 >= den) q += BigInteger.One;
        }
        string qs = q.ToString(CultureInfo.InvariantCulture);
        if (digits == 0) return sign + qs;
        // Left-pads so at least one digit is before the point. For example, q=5 with 6 digits
        // becomes "0000005", which is printed as "0.000005".
        if (qs.Length <= digits) qs = new string('0', digits + 1 - qs.Length) + qs;
        int dot = qs.Length - digits;
        return sign + qs.Substring(0, dot) + "." + qs.Substring(dot);
    }

    static readonly BigInteger[] Pow10 = BuildPow10();
    static BigInteger[] BuildPow10()
    {
        BigInteger[] p = new BigInteger[22];
        p[0] = BigInteger.One;
        for (int i = 1; i < p.Length; i++) p[i] = p[i - 1] * 10;
        return p;
    }

    public static string ToFixed6(double x) { return ToFixed(x, 6); }
    public static string ToFixed5(double x) { return ToFixed(x, 5); }
    public static string ToFixed4(double x) { return ToFixed(x, 4); }
    public static string ToFixed2(double x) { return ToFixed(x, 2); }

    /// <summary>**JS Math.round**.</summary>
    public static double MathRound(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return v;
        double f = Math.Floor(v);
        // Ties go toward +infinity as in JS Math.round: -2.5 gives -2 and 2.5 gives 3. Math.Round
        // would round to even instead.
        return (v - f >= 0.5) ? f + 1.0 : f;
    }

    /// <summary>clamp(v,lo,hi): round-then-clamp, int result.</summary>
    public static int ClampInt(double v, int lo, int hi)
    {
        v = MathRound(v);
        // NaN and infinities become lo, after rounding and before the range checks.
        if (double.IsNaN(v) || double.IsInfinity(v)) v = lo;
        if (v < lo) v = lo;
        if (v > hi) v = hi;
        return (int)v;
    }
    public static int ClampInt(int v, int lo, int hi)
    {
        return v < lo ? lo : (v > hi ? hi : v);
    }

    /// <summary>JSON string per JS JSON.stringify escaping.</summary>
    public static string JsonString(string s)
    {
        StringBuilder sb = new StringBuilder(s.Length + 2);
        sb.Append('"');
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>Same escaping, appended straight to a StringBuilder. Per-char identical to JsonString.</summary>
    public static void AppendJsonString(StringBuilder sb, string s)
    {
        sb.Append('"');
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>Appends v as invariant decimal text without allocating a string (per-thread digit buffer).</summary>
    public static void AppendInt(StringBuilder sb, long v)
    {
        if (v == 0) { sb.Append('0'); return; }
        ulong a;
        // -(v+1)+1 is done with the sign already removed, so long.MinValue gives its magnitude
        // 2^63 in ulong without overflowing.
        if (v < 0) { sb.Append('-'); a = (ulong)(-(v + 1) + 1); } else a = (ulong)v;
        // The buffer is ThreadStatic, so threads never share it. Twenty-four chars is more than
        // the 20 digits of any ulong.
        char[] b = _intBuf ?? (_intBuf = new char[24]);
        int i = b.Length;
        while (a != 0) { b[--i] = (char)('0' + (int)(a % 10)); a /= 10; }
        sb.Append(b, i, b.Length - i);
    }
    [ThreadStatic] static char[] _intBuf;

    /// <summary>JSON text of an integer: its invariant decimal digits.</summary>
    public static string JsonInt(long v) { return v.ToString(CultureInfo.InvariantCulture); }

    /// <summary>String(integer): invariant decimal text, as JS prints an integer.</summary>
    public static string IntStr(long v) { return v.ToString(CultureInfo.InvariantCulture); }
    public static string IntStr(uint v) { return v.ToString(CultureInfo.InvariantCulture); }

    /// <summary>64-char lowercase SHA-256 hex of UTF-8 text.</summary>
    public static string Sha256Hex(string s)
    {
        // Null hashes the same as the empty string.
        byte[] d = Encoding.UTF8.GetBytes(s ?? "");
        using (SHA256 h = SHA256.Create())
        {
            byte[] hh = h.ComputeHash(d);
            StringBuilder sb = new StringBuilder(64);
            for (int i = 0; i < hh.Length; i++) sb.Append(hh[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }

    public static string Sha256Hex(byte[] data)
    {
        using (SHA256 h = SHA256.Create())
        {
            byte[] hh = h.ComputeHash(data);
            StringBuilder sb = new StringBuilder(64);
            for (int i = 0; i < hh.Length; i++) sb.Append(hh[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}

/// <summary>
/// Legality of a life against its row seed.  A plain genome must hash as its seed's
/// base build or as the Vale finalization a fresh spawn leaves; a diploid genome must
/// express to its own genome and be its seed's founder or replay from its parents.
/// **LegalHashes** = both hashes a plain genome can have.  **HashOf** memoizes
/// GenomeHash per genome instance.
/// </summary>
public static class LifeGuard
{
    public const string WhySeed = "graft (genome seed != row)";
    public const string WhyGenome = "graft (genome is not its seed's)";
    public const string WhyClock = "clock";
    public const string WhyNone = "no life";
    public const string WhyLineage = "lineage (genome is not its lineage's)";
    public const string WhyParents = "lineage (a parent's genome is not held)";

    static readonly Dictionary<string, string> _base = new Dictionary<string, string>(StringComparer.Ordinal);
    static readonly Dictionary<string, string> _vale = new Dictionary<string, string>(StringComparer.Ordinal);
    static readonly object _legalGate = new object();
    static readonly Dictionary<string, string> _founder = new Dictionary<string, string>(StringComparer.Ordinal);
    const int SEEDS_MAX = 512;

    sealed class Proven
    {
        /// <summary>
        /// Weak references let proven genomes be collected; a dead target no longer compares equal,
        /// so the entry just stops matching.
        /// </summary>
        public System.WeakReference D, G, L;   // Target nulls on either collect
        public int Count, Ver;
        public string Row;
    }
    static readonly Proven[] _proven = new Proven[SEEN_MAX];
    static int _provenNext;

    /// <summary>Row-only spelling == Legal(sim,row,why,null): a born diploid then fails with WhyParents.</summary>
    public static bool Legal(Sim sim, string rowSeedHex, out string why)
    {
        return Legal(sim, rowSeedHex, out why, null);
    }

    /// <summary>Is this life legal on the row?  why names the first failed check.
    /// parentGenome looks up a parent's diploid genome by id (null = none held).</summary>
    public static bool Legal(Sim sim, string rowSeedHex, out string why, System.Func<string, DiploidGenome> parentGenome)
    {
        why = null;
        // Diploid lives go only through the lineage checks; the plain seed-hash test below never
        // applies to them.
        if (sim != null && sim.Diploid != null) return SpeciesLegal(sim, rowSeedHex, parentGenome, out why);
        Genome g = sim != null ? sim.Genome : null;
        if (g == null || g.Meta == null || g.Genes == null) { why = WhyNone; return false; }
        string hex = Rng.NormHex(rowSeedHex);
        if (Rng.NormHex(g.Meta.SeedHex) != hex) { why = WhySeed; return false; }
        string h = HashOf(g);
        bool vale = g.Meta.GenomeVersion >= 23;
        // the version's own hash type first, the other one as fallback
        if (h != (vale ? ValeHash(hex) : BaseHash(hex)) && h != (vale ? BaseHash(hex) : ValeHash(hex)))
        { why = WhyGenome; return false; }
        Clocks c = sim.Clocks;
        if (c == null || c.Bio < 0 || c.Brain < 0) { why = WhyClock; return false; }
        return true;
    }

    public static bool Legal(Sim sim, string rowSeedHex)
    {
        string why;
        return Legal(sim, rowSeedHex, out why);
    }

    /// <summary>Both hashes a plain genome of this seed may have: base, then Vale.</summary>
    public static string[] LegalHashes(string seedHex)
    {
        string hex = Rng.NormHex(seedHex);
        return new string[] { BaseHash(hex), ValeHash(hex) };
    }

    /// <summary>Lineage branch: genome IS its diploid's expression, founder IS the key's Founders product,
    /// a born child IS its key's replay from the held parents.  Fails closed.</summary>
    static bool SpeciesLegal(Sim sim, string rowSeedHex, System.Func<string, DiploidGenome> parentGenome, out string why)
    {
        why = null;
        DiploidGenome D = sim.Diploid; Genome g = sim.Genome;
        if (g == null || g.Meta == null || g.Genes == null) { why = WhyNone; return false; }
        string hex = Rng.NormHex(rowSeedHex);
        if (Rng.NormHex(D.Id) != hex || Rng.NormHex(sim.GenomeSeed) != hex
            || Rng.NormHex(g.Meta.SeedHex) != hex) { why = WhySeed; return false; }
        Clocks c = sim.Clocks;
        if (c == null || c.Bio < 0 || c.Brain < 0) { why = WhyClock; return false; }
        // this exact (diploid, genome) instance already passed against this row -> pass.
        if (WasProven(D, g, hex)) return true;
        // the live genome must hash as the diploid's expression.
        if (HashOf(g) != GenomeHash.Hash(GeneExpression.Express(D))) { why = WhyLineage; return false; }
        // founder: generation 0 and the seed's founder build for the same axes.
        if (D.Birth == null)
        {
            if (D.Generation != 0 || Breeding.GenomeHash(D) != FounderHash(hex, D.Body, D.Mind, D.Form)) { why = WhyLineage; return false; }
        }
        else
        {
            // birth: the carried key names this row at the carried generation, and
            // the replayed genome hashes exactly as the live one.
            if (D.Birth.ChildId() != hex || D.Generation != D.Birth.Generation)
            { why = WhyLineage; return false; }
            // Both parents must be held; missing either one fails with WhyParents even if the
            // replay would not need it.
            DiploidGenome cr = parentGenome != null ? parentGenome(D.Birth.CarrierId) : null;
            DiploidGenome sr = parentGenome != null ? parentGenome(D.Birth.SireId) : null;
            if (cr == null || sr == null) { why = WhyParents; return false; }
            // the replay's own reason is not reported.
            string unused;
            DiploidGenome R = Breeding.Replay(D.Birth, cr, sr, out unused);
            if (R == null || Rng.NormHex(R.Id) != hex
                || Breeding.GenomeHash(R) != Breeding.GenomeHash(D))
            { why = WhyLineage; return false; }
        }
        Prove(D, g, hex);
        return true;
    }

    /// <summary>Genome hash of the seed's founder build for the given axes, memoized per (seed, axes).</summary>
    static string FounderHash(string hex, bool body, bool mind, bool form)
    {
        // Axis precedence is form over mind over body, so only the highest set flag is in the key.
        // "|L" marks none set.
        string key = hex + (form ? "|F" : (mind ? "|M" : (body ? "|B" : "|L")));
        return Memo(_founder, key, delegate(string k) { return Breeding.GenomeHash(Founders.Build(hex, false, true, body, mind, form)); });
    }

    /// <summary>Has this (diploid, genome) instance already passed against row?  Identity, gene count
    /// and version must all still match; a collected ref just misses.</summary>
    static bool WasProven(DiploidGenome d, Genome g, string row)
    {
        lock (_seenGate)
        {
            for (int i = 0; i < SEEN_MAX; i++)
            {
                Proven p = _proven[i];
                // An instance match is not enough: replacing or resizing the gene list, or bumping
                // the version, invalidates the proof.
                if (p != null && p.D.Target == d && p.G.Target == g
                    && p.L.Target == g.Genes && p.Count == g.Genes.Count
                    && p.Ver == g.Meta.GenomeVersion && p.Row == row) return true;
            }
        }
        return false;
    }

    static void Prove(DiploidGenome d, Genome g, string row)
    {
        Proven p = new Proven {
            D = new System.WeakReference(d), G = new System.WeakReference(g),
            L = new System.WeakReference(g.Genes), Count = g.Genes.Count,
            Ver = g.Meta.GenomeVersion, Row = row };
        // The ring overwrites the oldest entry at SEEN_MAX, so proofs are only a cache and can be
        // lost.
        lock (_seenGate) { _proven[_provenNext] = p; _provenNext = (_provenNext + 1) % SEEN_MAX; }
    }

    // Shared memo for the pure-in-hex hashes: read under the lock, compute OUTSIDE it, insert under it
    // (>SEEDS_MAX wipes).
    static string Memo(Dictionary<string, string> memo, string hex, System.Func<string, string> compute)
    {
        string got;
        // compute runs outside the lock, so two threads can both compute the same key. The last
        // write wins, which is harmless because the hash is pure in hex.
        lock (_legalGate) { if (memo.TryGetValue(hex, out got)) return got; }
        got = compute(hex);
        lock (_legalGate)
        {
            // The memo is wiped wholesale at SEEDS_MAX (512) entries, not evicted per key.
            if (memo.Count >= SEEDS_MAX) memo.Clear();   // keeps the memo bounded
            memo[hex] = got;
        }
        return got;
    }

    // Hash of the plain genome built from the seed.
    static string BaseHash(string hex) { return Memo(_base, hex, delegate(string x) { return GenomeHash.Hash(GenomeBuilder.Build(x)); }); }

    /// <summary>**Vale**: build the seed's genome into a fresh sim and let the world's EnsureGenome finalize it,
    /// then take the hash it leaves; when EnsureGenome declines, the built genome's own hash.</summary>
    static string ValeHash(string hex)
    {
        return Memo(_vale, hex, delegate(string x)
        {
            Sim w = new Sim { GenomeSeed = x, Genome = GenomeBuilder.Build(x) };
            // If EnsureGenome declines, the hash is the same as BaseHash for this seed.
            if (!World2DSoc.EnsureGenome(w)) return GenomeHash.Hash(w.Genome);
            return w.GenomeHashHex;
        });
    }

    static readonly object _seenGate = new object();
    sealed class Seen
    {
        public System.WeakReference G;
        public System.WeakReference L;
        public int Count, Ver, HidNext;
        public string Seed, Species, Sex, Hash;
    }
    static readonly Seen[] _seen = new Seen[SEEN_MAX];
    static int _seenNext;
    const int SEEN_MAX = 128;

    /// <summary>True when the record still describes this exact genome instance and its meta.</summary>
    static bool Same(Seen s, Genome g)
    {
        GenomeMeta m = g.Meta;
        return s.G.Target == g && s.L.Target == g.Genes
            && s.Count == g.Genes.Count && s.Ver == m.GenomeVersion
            && s.HidNext == m.HidNext && s.Seed == m.SeedHex
            && s.Species == m.Species && s.Sex == m.Sex;
    }
    public static string HashOf(Genome g)
    {
        if (g == null || g.Meta == null || g.Genes == null) return null;
        // sweep under the lock, hash outside it, then store.
        string h;
        lock (_seenGate)
            for (int i = 0; i < SEEN_MAX; i++) { Seen s = _seen[i]; if (s != null && Same(s, g)) return s.Hash; }
        h = GenomeHash.Hash(g); Remember(g, h); return h;
    }

    /// <summary>Records hash for g: replaces the record of the same instance, else takes the next ring slot.</summary>
    public static void Remember(Genome g, string hash)
    {
        if (g == null || g.Meta == null || g.Genes == null || hash == null) return;
        GenomeMeta m = g.Meta;
        Seen nu = new Seen { G = new System.WeakReference(g), L = new System.WeakReference(g.Genes),
            Count = g.Genes.Count, Ver = m.GenomeVersion, HidNext = m.HidNext,
            Seed = m.SeedHex, Species = m.Species, Sex = m.Sex, Hash = hash };
        lock (_seenGate)
        {
            for (int i = 0; i < SEEN_MAX; i++)
            {
                Seen s = _seen[i];
                // Same-instance records are replaced in place, so stale hashes of a mutated genome
                // never sit alongside new ones.
                if (s != null && s.G.Target == g) { _seen[i] = nu; return; }
            }
            _seen[_seenNext] = nu; _seenNext = (_seenNext + 1) % SEEN_MAX;
        }
    }
}
}

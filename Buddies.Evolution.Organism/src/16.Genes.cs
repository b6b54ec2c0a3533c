/*
 * Turns genome data read from JSON into bounded form and supplies the byte and hash helpers around
 * it. SanitizeGenome copies and normalizes the meta fields, passes each gene through ClampGene,
 * caps the kept list at 16384 and then renumbers hids so each is unique. ClampGene builds a fresh
 * gene per type with clamped fields, hands value lists to outside sanitizers, and returns null
 * only for a type no case names. The two static counters are the only shared state and are updated
 * with Interlocked. GeneRng draws unbiased integers from a Mulberry32 stream, GeneticsHash hashes
 * bytes that ByteSink lays out, and ByteSource reads back the same little-endian layout and
 * length-prefixed strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Static helpers with no per-call state; the only shared state is the two counters below,
    /// bumped with Interlocked so concurrent sanitizing calls can tally without a lock.
    /// </summary>
    public static class Genes
    {
        // Genes arriving as data are clamped to legal ranges; unknown gene types are
        // dropped and tallied.
        public static long DroppedGenes;
        /// <summary>
        /// Incremented only in ClampGene's default branch, once per gene whose type no case names;
        /// DroppedGenes instead grows by the number of input entries beyond the 16384-gene cap in
        /// SanitizeGenome.
        /// </summary>
        public static long UnknownGenes;

        /// <summary>
        /// Truncates to 24 chars before filtering, so the result never exceeds 24, then drops every
        /// char outside the allowed set; e.g. "lobe-3:x!" becomes "lobe3:x". Null, or a string with
        /// no kept char, returns dflt as given, without filtering it.
        /// </summary>
        public static string CleanLocus(string s, string dflt)  // tag only --
        {                                                       // fails soft to `dflt`
            s = s ?? "";
            if (s.Length > 24) s = s.Substring(0, 24);
            var o = new StringBuilder(s.Length);
            foreach (char ch in s)
                if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')
                    || ch == '_' || ch == ':') o.Append(ch);   // keeps [a-zA-Z0-9_:]
            return o.Length > 0 ? o.ToString() : dflt;
        }

        // ---- sanitizers: gene out of JSON -> a clamped gene ------
        private static readonly int N_CHEM = 512;
        /// <summary>
        /// Accepts a known lobe id as is. A numeric string is clamped to an index in Norvanor.LOBES.
        /// Anything else maps to the first lobe.
        /// </summary>
        private static string LobeOrPick(string id)             // legalize a lobe id; unknown ->
        {                                                      // a numeric index into the lobe
            if (id != null && Norvanor.LobeIndex(id) >= 0) return id; // list, else the first lobe
            // b starts at 0, so a null or non-numeric id falls back to LOBES[0]; a numeric string
            // is clamped, so "-5" gives the first lobe and "99" gives the last when the list is
            // shorter.
            double r; int b = 0;
            if (id != null && double.TryParse(id, NumberStyles.Float, CultureInfo.InvariantCulture, out r))
                b = JsNum.ClampInt(r, 0, Norvanor.LOBES.Length - 1);
            return Norvanor.LOBES[b];
        }
        /// <summary>
        /// Sets bit i for each name found at index i in LIFE_STAGES and ignores unknown names; e.g.
        /// names at indices 0 and 2 give 1|4 = 5. Null, empty or all-unknown input yields 255, the
        /// same as "*".
        /// </summary>
        public static int StageBits(string[] stages)            // [] => 0xFF;
        {                                                      // '*' => 0xFF too
            int bits = 0;
            if (stages == null) return 255;
            foreach (var s in stages)
            {
                if (s == "*") return 255;                       // wildcard covers all; no
                int i = Array.IndexOf(Norvanor.LIFE_STAGES, s);      // need to scan further
                if (i >= 0) bits |= 1 << i;
            }
            return bits == 0 ? 255 : bits;
        }

        // SanitizeStageMask: '*' collapses to wildcard; unknown/dup stripped; all
        // unknown => wildcard.
        public static string[] SanitizeStageMask(string[] v)
        {
            if (v == null) return new[] { "*" };
            var keep = new List<string>();
            var seen = new HashSet<string>();
            // The loop also stops once keep holds as many names as LIFE_STAGES, because repeats
            // are filtered and no further name could be added. A "*" at any scanned position
            // replaces the whole result, so {known stage, "*"} returns {"*"}.
            for (int i = 0; i < v.Length && keep.Count < Norvanor.LIFE_STAGES.Length; i++)
            {
                string sName = v[i];
                if (sName == "*") return new[] { "*" };
                if (Array.IndexOf(Norvanor.LIFE_STAGES, sName) >= 0 && seen.Add(sName)) keep.Add(sName);
            }
            // An empty input or one with only unknown or repeated names returns the wildcard, so
            // the mask is never empty.
            return keep.Count > 0 ? keep.ToArray() : new[] { "*" };
        }
        // Scope: '*' or a known lobe id (capped at 16 chars, charset [a-zA-Z0-9_:]) else null ->
        // a null result is treated as absent.
        public static string SanitizeScope(string v)
        {
            if (v == null) return null;
            if (v == "*") return "*";
            // The cut to 16 happens before CleanLocus, so its 24-char cap never applies here; the
            // cleaned string survives only if LobeIndex accepts it, leaving "*" as the only
            // non-lobe value returned.
            string s = v.Length > 16 ? v.Substring(0, 16) : v;
            s = CleanLocus(s, "");
            return Norvanor.LobeIndex(s) >= 0 ? s : null;
        }

        /// <summary>
        /// Copies at most cap well-formed pairs into new arrays: null entries and entries shorter
        /// than 2 are skipped without counting toward cap, and elements past index 1 are ignored.
        /// The id is clamped to 0..511 and the second value to 1..255, so [[600,0]] becomes
        /// [[511,1]].
        /// </summary>
        static int[][] SanitizePairs(int[][] v, int cap)       // [[id,nat]...]
        {
            var outp = new List<int[]>();
            if (v != null)
                for (int i = 0; i < v.Length && outp.Count < cap; i++)
                    if (v[i] != null && v[i].Length >= 2)
                        outp.Add(new[] { JsNum.ClampInt(v[i][0], 0, N_CHEM - 1),
                                         JsNum.ClampInt(v[i][1], 1, 255) });
            return outp.ToArray();
        }

        public static Gene ClampGene(Gene g)                    // a FRESH gene, ranges clamped,
        {                                                      // off-vocabs compacted;
            if (g == null) return null;                         // unknown type DROPPED
            // A null header is replaced by a default one, so the header fields below are always
            // read from an object.
            var h0 = g.Header ?? new GeneHeader();
            // header: stage mask/wildcard; sex '*'; organ 0..63; module 0..255.
            var hdr = new GeneHeader
            {
                Stages = SanitizeStageMask(h0.Stages),
                Sex = h0.Sex == "F" || h0.Sex == "M" ? h0.Sex : "*",
                Organ = JsNum.ClampInt(h0.Organ, 0, 63),
                MutPoint = h0.MutPoint, MutDup = h0.MutDup, MutCut = h0.MutCut,
                Module = JsNum.ClampInt(h0.Module, 0, 255),
            };
            // Cis is rebuilt with clamped fields only when HasCis is set; otherwise hdr keeps the
            // default Cis and HasCis of a new GeneHeader.
            if (h0.HasCis)
            {
                hdr.HasCis = true;
                hdr.Cis = new CisCondition(JsNum.ClampInt(h0.Cis.Tf, 0, 463),
                    JsNum.ClampInt(h0.Cis.Op, 0, 1), JsNum.ClampInt(h0.Cis.Level, 0, 255));
            }
            // a '*' string is the cross-module wildcard; a valid lobe id is KEPT;
            // garbage stays absent.
            string sc = SanitizeScope(h0.Scope);
            if (sc != null) hdr.Scope = sc;
            // The output starts with only Type and the sanitized header; each case copies just its
            // own fields, so any field a case does not assign keeps the Gene default rather than
            // the input's value.
            Gene o = new Gene { Type = g.Type, Header = hdr };
            // Any nonzero hid is clamped, so a negative hid such as -7 becomes 1, and HidEarly
            // records that the input supplied one; SanitizeGenome later clears repeated hids.
            if (g.Hid != 0)   // 0 => unset
            { o.Hid = JsNum.ClampInt(g.Hid, 1, 1000000000); o.HidEarly = true; }
            switch (g.Type)
            {
                case GeneType.HalfLife:
                    o.Chem = JsNum.ClampInt(g.Chem, 0, N_CHEM - 1);
                    o.HalfLife = JsNum.ClampInt(g.HalfLife, 1, 65535); break;
                case GeneType.InitialConcentration:
                    o.Chem = JsNum.ClampInt(g.Chem, 0, N_CHEM - 1);
                    o.Value = JsNum.ClampInt(g.Value, 0, 255); break;
                case GeneType.Reaction:
                    o.In = SanitizePairs(g.In, 4); o.Out = SanitizePairs(g.Out, 4);
                    o.Rate = JsNum.ClampInt(g.Rate, 0, 255);
                    o.Enz = JsNum.ClampInt(g.Enz, 0, 31); break;   // 5-bit catalyst
                case GeneType.Emitter:
                    o.Locus = CleanLocus(g.Locus, "clock"); o.Chem = JsNum.ClampInt(g.Chem, 0, N_CHEM - 1);
                    // Any mode other than exactly "digital", including null, becomes "analog".
                    o.Mode = g.Mode == "digital" ? "digital" : "analog";
                    o.Gain = JsNum.ClampInt(g.Gain, 0, 255); o.Threshold = JsNum.ClampInt(g.Threshold, 0, 255);
                    o.FlagReset = g.FlagReset; o.FlagInvert = g.FlagInvert; o.FlagClear = g.FlagClear; break;
                case GeneType.Receptor:
                    o.Chem = JsNum.ClampInt(g.Chem, 0, N_CHEM - 1); o.Locus = CleanLocus(g.Locus, "lifeStage");
                    o.Mode = g.Mode == "digital" ? "digital" : "analog";
                    o.Threshold = JsNum.ClampInt(g.Threshold, 0, 255);
                    o.Nominal = JsNum.ClampInt(g.Nominal, 0, 255);
                    o.Gain = JsNum.ClampInt(g.Gain, 0, 255);
                    o.Reduces = g.Reduces; break;
                case GeneType.BrainLobe:
                    o.LobeId = LobeOrPick(g.LobeId);
                    o.W = JsNum.ClampInt(g.W, 1, 64);
                    o.H = JsNum.ClampInt(g.H, 1, 64);
                    o.Wta = g.Wta;
                    o.SvRule = SvRule.Legalize(g.SvRule); break;
                case GeneType.BrainTract:
                    o.Src = LobeOrPick(g.Src); o.Dst = LobeOrPick(g.Dst);
                    o.Kind = JsNum.ClampInt(g.Kind, 0, 1);
                    o.FanIn = JsNum.ClampInt(g.FanIn, 1, 8);
                    o.Plastic = g.Plastic;
                    o.SvRule = SvRule.Legalize(g.SvRule); break;
                case GeneType.Instinct:
                    // An unknown or null lobe falls back to "concept" here, not to the first lobe
                    // as LobeOrPick would give.
                    o.Lobe = (g.Lobe != null && Norvanor.LobeIndex(g.Lobe) >= 0) ? g.Lobe : "concept";
                    o.Cell = JsNum.ClampInt(g.Cell, 0, 4095);
                    o.Action = JsNum.ClampInt(g.Action, 0, 15); o.Chem = JsNum.ClampInt(g.Chem, 0, N_CHEM - 1);
                    o.Amount = JsNum.ClampInt(g.Amount, 0, 255); break;
                case GeneType.Organ:
                    o.Id = JsNum.ClampInt(g.Id, 0, 63);
                    o.LifeForce = JsNum.ClampInt(g.LifeForce, 0, 255); o.AtpDamage = JsNum.ClampInt(g.AtpDamage, 0, 255);
                    o.ClockRate = JsNum.ClampInt(g.ClockRate, 0, 255); break;
                case GeneType.Appearance:
                    o.Part = CleanLocus(g.Part, "body");
                    o.Hue = JsNum.ClampInt(g.Hue, 0, 359);
                    o.Value = JsNum.ClampInt(g.Value, 0, 255); o.Pose = JsNum.ClampInt(g.Pose, 0, 63); break;
                case GeneType.Effector:
                    o.Action = JsNum.ClampInt(g.Action, 0, Norvanor.EFFECTOR_ACTIONS.Length - 1);
                    o.Src = LobeOrPick(g.Src);
                    o.Dst = LobeOrPick(g.Dst);
                    o.Tf = JsNum.ClampInt(g.Tf, 0, 463); o.Threshold = JsNum.ClampInt(g.Threshold, 0, 255);
                    o.Amount = JsNum.ClampInt(g.Amount, 1, 64); o.Budget = JsNum.ClampInt(g.Budget, 1, 255);
                    o.Dial = JsNum.ClampInt(g.Dial, 0, Norvanor.NEUROMOD_DIALS.Length - 1);
                    o.SvRule = SvRule.Legalize(g.SvRule);
                    o.Grad = JsNum.ClampInt(g.Grad, 0, 1);  break;
                case GeneType.Differentiator:
                    o.Chem = JsNum.ClampInt(g.Chem, 0, N_CHEM - 1); o.OutChem = JsNum.ClampInt(g.OutChem, 0, N_CHEM - 1);
                    o.Gain = JsNum.ClampInt(g.Gain, 0, 255); break;
                case GeneType.Ratchet:
                    o.Chem = JsNum.ClampInt(g.Chem, 0, N_CHEM - 1); o.OutChem = JsNum.ClampInt(g.OutChem, 0, N_CHEM - 1);
                    o.Dir = JsNum.ClampInt(g.Dir, 0, 1); o.Rate = JsNum.ClampInt(g.Rate, 0, 255); break;
                case GeneType.Diffusible:
                    o.Chem = JsNum.ClampInt(g.Chem, 0, N_CHEM - 1); o.Rate = JsNum.ClampInt(g.Rate, 0, 255); break;
                case GeneType.Stimulus:
                    o.Stim = JsNum.ClampInt(g.Stim, 0, 63); o.Chem = JsNum.ClampInt(g.Chem, 0, N_CHEM - 1);
                    o.Amount = JsNum.ClampInt(g.Amount, 0, 255); o.Reduces = g.Reduces;
                    o.Vary = JsNum.ClampInt(g.Vary, 0, 1); o.Verdict = JsNum.ClampInt(g.Verdict, 0, 255); break;
                case GeneType.Drive:
                    o.Chem = JsNum.ClampInt(g.Chem, 0, N_CHEM - 1); o.Gain = JsNum.ClampInt(g.Gain, 0, 255); break;
                case GeneType.Act:
                    o.Action = JsNum.ClampInt(g.Action, 0, Norvanor.ACTIONS.Length - 1); o.Gain = JsNum.ClampInt(g.Gain, 0, 255); break;
                case GeneType.Mhc:
                    o.Id = JsNum.ClampInt(g.Id, 0, 3);
                    o.Value = JsNum.ClampInt(g.Value, 0, 65535); break;
                // ---- mind genes ------------------
                case GeneType.MindLobe:
                    o.Inst = JsNum.ClampInt(g.Inst, 1, 65535);      // 0 = NONE is invalid
                    o.LKind = JsNum.ClampInt(g.LKind, 0, 255); o.Role = JsNum.ClampInt(g.Role, 0, 2);
                    // Positions clamp to the symmetric range -127..127 on each axis.
                    o.PosX = JsNum.ClampInt(g.PosX, -127, 127);
                    o.PosY = JsNum.ClampInt(g.PosY, -127, 127);
                    o.PosZ = JsNum.ClampInt(g.PosZ, -127, 127);
                    o.Parent = JsNum.ClampInt(g.Parent, 0, 65535); o.BornGen = JsNum.ClampInt(g.BornGen, 0, 1000000000);
                    o.W = JsNum.ClampInt(g.W, 1, 64); o.H = JsNum.ClampInt(g.H, 1, 64);
                    o.Wta = g.Wta; o.SvRule = SvRule.Legalize(g.SvRule); o.Learn = MindLearn.Sanitize(g.Learn); break;
                case GeneType.MindTract:
                    o.SrcInst = JsNum.ClampInt(g.SrcInst, 1, 65535); o.DstInst = JsNum.ClampInt(g.DstInst, 1, 65535);
                    o.Kind = JsNum.ClampInt(g.Kind, 0, 1); o.FanIn = JsNum.ClampInt(g.FanIn, 1, 8);
                    o.Plastic = g.Plastic; o.Init = JsNum.ClampInt(g.Init, 1, 255);
                    o.SvRule = SvRule.Legalize(g.SvRule); break;
                // These value-list types pass Vals with the type to MindBehave.Sanitize, so their
                // ranges are decided there; the two groups below follow the same pattern with
                // OpenGenes and B22Hooks.
                case GeneType.Reflex: case GeneType.SleepInstinct: case GeneType.Detector:
                case GeneType.Voice: case GeneType.Form:
                    o.Vals = MindBehave.Sanitize(g.Type, g.Vals); break;
                case GeneType.Chemical:
                case GeneType.Variator:
                case GeneType.Switch:
                    o.Vals = OpenGenes.Sanitize(g.Type, g.Vals); break;
                // ---------- value-list genes sanitized by B22Hooks ------------------
                case GeneType.Nociceptor: case GeneType.Nature: case GeneType.Colony:
                case GeneType.Routine: case GeneType.Material:
                    o.Vals = B22Hooks.GeneSanitize(g.Type, g.Vals); break;
                default:
                    // Reaching here counts the gene and records a trace before returning null,
                    // which SanitizeGenome treats as a skip.
                    Interlocked.Increment(ref UnknownGenes);
                    MindTrace.Hit(null, "ClampGene: unknown gene type " + ((int)g.Type).ToString(CultureInfo.InvariantCulture)
                        + " -- dropped");
                    return null;   // the only drop: a gene type this build does not name
            }
            return o;
        }

        // ---- sanitizeGenome: out-of-JSON -> clamped -------------------------------------
        static string CleanSpecies(string s)
        {
            s = s ?? "";
            if (s.Length > 32) s = s.Substring(0, 32);
            var o = new StringBuilder();
            foreach (char ch in s)
                if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')
                    || ch == '_' || ch == '-') o.Append(ch);    // keeps [a-zA-Z0-9_-]
            return o.Length > 0 ? o.ToString() : "Vivarium-A";
        }

        /// <summary>
        /// Builds a new Genome from src: GenomeVersion clamped to 1..255, seed hex normalized by
        /// Rng.NormHex, species cleaned, sex "F" unless exactly "F" or "M", then genes clamped and
        /// hids unified.
        /// </summary>
        public static Genome SanitizeGenome(Genome src)         // (NO RNG)
        {
            // A null src or a null Meta reads as a default GenomeMeta.
            var m0 = src != null && src.Meta != null ? src.Meta : new GenomeMeta();
            var o = new Genome();
            int gv = JsNum.ClampInt(m0.GenomeVersion, 1, 255);
            if (gv == 0) gv = 22;
            o.Meta.GenomeVersion = gv;
            o.Meta.SeedHex = Rng.NormHex(m0.SeedHex);
            // A null or empty species, and one whose chars are all filtered away, both end as
            // "Vivarium-A".
            o.Meta.Species = CleanSpecies(string.IsNullOrEmpty(m0.Species) ? "Vivarium-A" : m0.Species);
            o.Meta.Sex = m0.Sex == "F" || m0.Sex == "M" ? m0.Sex : "F";
            // a missing gene list reads as empty
            List<Gene> genes = src != null && src.Genes != null ? src.Genes : new List<Gene>();
            // The bound counts kept genes, so genes dropped by ClampGene do not use up any of the
            // 16384 slots.
            for (int i = 0; i < genes.Count && o.Genes.Count < 16384; i++) // hostile-sizing bound
            {
                var g = ClampGene(genes[i]);
                if (g != null) o.Genes.Add(g); // unknown type dropped
            }
            // The tally is the input count minus 16384; e.g. 20000 input entries add 3616.
            if (genes.Count > 16384) System.Threading.Interlocked.Add(ref DroppedGenes, genes.Count - 16384);  // truncated (TALLIED, never silent)
            // hid unification: a positive hid survives only at its FIRST occurrence in
            // array order (repeats/<=0 -> 0); then unset genes get maxHid+1, +2, ...
            var seen = new HashSet<int>(); int maxHid = 0;
            // Worked example: hids [5,0,5,3] after clamping; this pass keeps 5 and 3 and zeroes
            // the rest with maxHid at 5, the next pass fills [5,6,7,3], and HidNext becomes 8.
            for (int i = 0; i < o.Genes.Count; i++)
            {
                int hid = o.Genes[i].Hid;
                if (hid > 0 && !seen.Contains(hid))
                { seen.Add(hid); if (hid > maxHid) maxHid = hid; }
                else o.Genes[i].Hid = 0;
            }
            for (int i = 0; i < o.Genes.Count; i++)
                if (o.Genes[i].Hid == 0) { o.Genes[i].Hid = ++maxHid; seen.Add(maxHid); }
            o.Meta.HidNext = maxHid + 1;
            return o;
        }
    }

    // The genome random stream: u32 draws from a Mulberry32 generator.
    public sealed class GeneRng
    {
        /// <summary>
        /// All generator state lives in the Mulberry32 instance; State exposes its current value.
        /// </summary>
        Mulberry32 m;
        public GeneRng(uint seed) { m = new Mulberry32(seed); }
        public uint State { get { return m.State; } }
        public uint U32() { return m.NextU32(); }
        // unbiased below(n) -- multiply-and-reject
        public int Below(int n)
        {
            // An n of 0, 1 or below returns 0 without consuming a draw.
            if (n <= 1) return 0;
            uint un = (uint)n;
            // The product of a 32-bit draw and n has its high 32 bits in 0..n-1. A low word under
            // thr, which equals 2^32 mod n, marks a biased product and is redrawn; thr is computed
            // only when low < n because thr is always below n. For n=6, thr=4, so low words 0..3
            // are rejected.
            ulong p = (ulong)U32() * un;
            uint low = (uint)p;
            if (low < un)
            {
                uint thr = unchecked((uint)(0u - un) % un);
                while (low < thr) { p = (ulong)U32() * un; low = (uint)p; }
            }
            // Range builds on this: Range(3,5) calls Below(3) and returns 3, 4 or 5, while
            // Range(5,5) or Range(5,3) returns 5 without a draw.
            return (int)(p >> 32);
        }
        // range(lo,hi) inclusive (hi<=lo => no draw, return lo)
        public int Range(int lo, int hi) { return hi > lo ? lo + Below(hi - lo + 1) : lo; }
        /// <summary>
        /// Reads the first four bytes little-endian, so d must hold at least 4 bytes; bytes 01 02
        /// 00 00 give seed 513.
        /// </summary>
        public static uint SeedFrom(byte[] d) { return (uint)(d[0] | (d[1] << 8) | (d[2] << 16) | (d[3] << 24)); }
    }

    // ---- Crypto + byte toolkit ----------------------
    public static class GeneticsHash
    {
        /// <summary>
        /// A new SHA256 instance is created per call and disposed once the hash is computed.
        /// </summary>
        public static byte[] Sha256(byte[] data)
        { using (var sha = System.Security.Cryptography.SHA256.Create()) return sha.ComputeHash(data); }
        /// <summary>
        /// Encoding.ASCII writes '?' for chars outside ASCII, and null is hashed as empty input.
        /// </summary>
        public static byte[] Sha256(string ascii) { return Sha256(Encoding.ASCII.GetBytes(ascii ?? "")); }
        public static string Hex(byte[] b)
        {   // lowercase hex form (64 chars for a 32-byte hash)
            var sb = new StringBuilder(b.Length * 2);
            for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
        public static byte[] IdBytes(string hex)                // the 32 raw bytes of a hex id
        {
            // The loop reads 64 hex digits from NormHex's result, so it relies on that result
            // having at least 64 chars; each pair is read high nibble first, so "ab..." gives a
            // first byte of 0xAB.
            string n = Rng.NormHex(hex);
            var b = new byte[32];
            for (int i = 0; i < 32; i++) b[i] = (byte)((Rng.HexVal(n[2 * i]) << 4) | Rng.HexVal(n[2 * i + 1]));
            return b;
        }
        public static string IdHex(byte[] b32) { return Hex(b32); }   // the other direction
        public static ulong U64(byte[] b, int off)              // 8 bytes as an unsigned
        {                                                      // little-endian uint64
            // The loop runs from off+7 down to off and shifts left each time, so b[off] ends up as
            // the lowest byte; bytes 01 00 00 00 00 00 00 00 read as 1. off+8 must not exceed
            // b.Length.
            ulong v = 0; for (int i = 7; i >= 0; i--) v = (v << 8) | b[off + i]; return v;
        }
        // Locus derivation: sha256(label + carrierHash + sireHash + le64(nonce) + le64(parent) + le32(a) + le32(b) + le32(c))
        public static ulong CopyLocus(string label, byte[] carrierHash, byte[] sireHash,      // deterministic ANCESTRY-
            ulong nonce, ulong parentLocus, int a, int b, int c)        // BOUND locus for a copy
        {
            // Inputs are written in a fixed order and width (the label as ASCII with no length
            // prefix, both hashes raw, then 8, 8, 4, 4 and 4 little-endian bytes), so the same
            // arguments always yield the same locus; a null hash adds no bytes because Raw skips
            // null.
            var s = new ByteSink(128);
            s.Ascii(label); s.Raw(carrierHash); s.Raw(sireHash); s.U64(nonce);
            s.U64(parentLocus); s.I32(a); s.I32(b); s.I32(c);
            byte[] h = Sha256(s.ToArray());
            // The first 8 hash bytes are read as a little-endian uint64 with bit 63 forced on, so
            // the locus is at least 2^63.
            ulong r = U64(h, 0) | (1UL << 63);                  // top bit set (never zero)
            return r;
        }
    }

    // little-endian ints / raw bytes.
    public sealed class ByteSink
    {
        /// <summary>
        /// buf is the backing store and n counts the bytes written; only the first n bytes are
        /// meaningful, and ToArray copies exactly those.
        /// </summary>
        byte[] buf; int n;
        /// <summary>
        /// Capacity is at least 16, so the doubling in Need always grows the buffer.
        /// </summary>
        public ByteSink(int cap = 4096) { buf = new byte[Math.Max(16, cap)]; }
        public int Length { get { return n; } }
        /// <summary>
        /// Doubles the capacity until n+k fits; e.g. a 16-byte buffer holding 14 bytes that needs 8
        /// more grows to 32.
        /// </summary>
        void Need(int k) { if (n + k > buf.Length) { int c = buf.Length * 2; while (c < n + k) c *= 2; Array.Resize(ref buf, c); } }
        public void U8(int v) { Need(1); buf[n++] = (byte)v; }
        public void Bool(bool v) { U8(v ? 1 : 0); }
        /// <summary>
        /// The low byte is written first and only the low 16 bits of v are kept, so 70000 is stored
        /// as 4464.
        /// </summary>
        public void U16(int v) { Need(2); buf[n++] = (byte)v; buf[n++] = (byte)(v >> 8); }
        public void U32(uint v) { Need(4); for (int i = 0; i < 4; i++) buf[n++] = (byte)(v >> (8 * i)); }
        /// <summary>
        /// A negative value is written as its two's-complement bits, so -1 becomes FF FF FF FF.
        /// </summary>
        public void I32(int v) { U32((uint)v); }
        public void U64(ulong v) { Need(8); for (int i = 0; i < 8; i++) buf[n++] = (byte)(v >> (8 * i)); }
        public void I64(long v) { U64((ulong)v); }
        public void Raw(byte[] b) { if (b == null) return; Need(b.Length); Buffer.BlockCopy(b, 0, buf, n, b.Length); n += b.Length; }
        // length-prefixed (max 255) string; non-ASCII chars become '?'
        public void Str(string s) { s = s ?? ""; int len = Math.Min(255, s.Length); U8(len); Need(len);
            // At most 255 chars follow the length byte, and each char becomes exactly one byte, so
            // the prefix always matches the bytes after it; a 300-char string is cut to its first
            // 255.
            for (int i = 0; i < len; i++) { char c = s[i]; buf[n++] = (byte)(c < 128 ? c : 63); } }
        /// <summary>
        /// Same char mapping as Str but with no length prefix and no cap, so a reader must know the
        /// length from elsewhere; CopyLocus uses it for its label.
        /// </summary>
        public void Ascii(string s) { s = s ?? ""; Need(s.Length); for (int i = 0; i < s.Length; i++) { char c = s[i]; buf[n++] = (byte)(c < 128 ? c : 63); } }
        /// <summary>
        /// Returns a copy, so later writes to the sink do not change an array already returned.
        /// </summary>
        public byte[] ToArray() { var o = new byte[n]; Buffer.BlockCopy(buf, 0, o, 0, n); return o; }
        // overwrites a 16-bit value already written at pos
        public void PatchU16(int pos, int v)
        {
            // pos must lie within bytes already written; the call never extends the buffer and
            // leaves Length unchanged.
            if (pos < 0 || pos + 2 > n) throw new ArgumentOutOfRangeException("pos");
            buf[pos] = (byte)v; buf[pos + 1] = (byte)(v >> 8);
        }
    }
    public sealed class ByteSource
    {
        /// <summary>
        /// b is never null, i is the read cursor, and end is an exclusive limit that no read may
        /// cross.
        /// </summary>
        readonly byte[] b; int i; readonly int end;
        /// <summary>
        /// A null array becomes a zero-length source, so the first read throws FormatException
        /// instead of touching null.
        /// </summary>
        public ByteSource(byte[] data) : this(data, 0, data == null ? 0 : data.Length) { }
        public ByteSource(byte[] data, int start, int count)
        {
            b = data ?? new byte[0];
            if (start < 0 || count < 0 || start > b.Length) throw new ArgumentOutOfRangeException("start");
            // A count running past the array is clamped to its end rather than rejected, so new
            // ByteSource(data, 10, 1000) over 20 bytes reads bytes 10..19.
            i = start; end = count > b.Length - start ? b.Length : start + count;
        }
        public int Position { get { return i; } }
        public bool AtEnd { get { return i >= end; } }
        public int Remaining { get { return end - i; } }
        /// <summary>
        /// Every read calls this first; a negative k or more bytes than remain throws
        /// FormatException with the position, and the cursor does not move.
        /// </summary>
        void Need(int k) { if (k < 0 || k > end - i) throw new FormatException("genetics bytes end early at " + i + " (" + k + " more wanted, " + (end - i) + " left)"); }
        public int U8() { Need(1); return b[i++]; }
        public bool Bool() { return U8() != 0; }
        public int U16() { Need(2); int v = b[i] | (b[i + 1] << 8); i += 2; return v; }
        /// <summary>
        /// The top byte shifted by 24 can set the int's sign bit; the unchecked cast keeps the bit
        /// pattern, so FF FF FF FF reads as 4294967295.
        /// </summary>
        public uint U32() { Need(4); int v = b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24); i += 4; return unchecked((uint)v); }
        public int I32() { return unchecked((int)U32()); }
        public ulong U64() { Need(8); ulong v = GeneticsHash.U64(b, i); i += 8; return v; }
        public long I64() { return unchecked((long)U64()); }
        public byte[] Raw(int k) { Need(k); var o = new byte[k]; Buffer.BlockCopy(b, i, o, 0, k); i += k; return o; }
        public string Str() { int len = U8(); Need(len); var sb = new StringBuilder(len);
            // Each byte maps to the char with the same code, so text written by ByteSink.Str reads
            // back as its ASCII chars, with '?' wherever a non-ASCII char was written.
            for (int k = 0; k < len; k++) sb.Append((char)b[i + k]); i += len; return sb.ToString(); }
        /// <summary>
        /// Reads one byte per magic char and compares it with the char code; the first mismatch
        /// throws FormatException with the cursor just past that byte, and a source shorter than
        /// magic throws from Need.
        /// </summary>
        public void Expect(string magic)
        { for (int k = 0; k < magic.Length; k++) if (U8() != magic[k]) throw new FormatException("genetics bytes: not a '" + magic + "' block"); }
    }
}

/*
 * Models a host's infections and acquired antibody memory. ImmuneLife holds four infection slots,
 * sixteen memory slots, per-strain harm accounts, timing windows and telemetry. Step runs once per
 * tick: each infection grows against fever, and memory, innate defence and NK killing cut it down.
 * The tick also boosts or creates a memory slot for the strain, deals organ damage and toxin, and
 * clears finished infections, then every titre and harm account decays. Infect fills the infection
 * slots, while BornProtected and TendTopUp copy memory from parent to young. MHC values and the
 * memory half-life are cached on ImmuneLife until Refresh clears them.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>One active infection: the strain, its load and how many ticks it has run.</summary>
    public sealed class Infection { public int Id; public Strain G; public int Load; public int Ticks; }

    /// <summary>
    /// A memory slot - TQ is the titre in Q16.16 (Titre is its integer part). Maternal marks an
    /// antibody handed over rather than earned.
    /// </summary>
    public sealed class MemSlot { public int Sig; public long TQ; public bool Maternal; public int Titre { get { return (int)(TQ >> 16); } } }

    /// <summary>Per-strain harm bookkeeping: organ damage and toxin a strain has caused in this host.</summary>
    public sealed class HarmAcct { public int Id; public int Organ; public double Dmg; public double Tox; }

    /// <summary>Living immune state - persisted.</summary>
    public sealed class ImmuneLife
    {
        /// <summary>
        /// A null entry is a free slot; Infect fills the first free one.
        /// </summary>
        public readonly Infection[] Inf = new Infection[4];
        /// <summary>
        /// A null entry is free; NewSlot overwrites the lowest-titre slot once all sixteen are
        /// used.
        /// </summary>
        public readonly MemSlot[] Mem = new MemSlot[16];
        /// <summary>
        /// Zero gives the base set point of 128; SetPoint adds SetAcc*24/255, so 255 gives 152.
        /// </summary>
        public double SetAcc;
        /// <summary>
        /// Total load scaled to 0..255 and saturating at 64000; for example, 32000 gives 127.
        /// </summary>
        public int Signal;
        /// <summary>
        /// Step multiplies each account by BodyTune.ACCOUNT_KEEP every tick and drops it once both
        /// Dmg and Tox are under 1e-6.
        /// </summary>
        public List<HarmAcct> Harm = new List<HarmAcct>();

        // telemetry - counted, never drive
        public bool Closed;
        public int Caught, Cleared, TitreCaps, Evicted;
        public int LastStim;

        /// <summary>
        /// A null MhcCache means recompute. MemHlCache holds the unscaled gene half-life, with -1
        /// meaning unset.
        /// </summary>
        internal int[] MhcCache;
        internal int MemHlCache = -1; // memory half-life read, cached
        internal int PrefCache = -1;

        /// <summary>
        /// True only when every slot is empty, every counter is zero and all three windows are
        /// negative. LastStim and AteTick are not checked.
        /// </summary>
        public bool IsDefault()
        {
            for (int k = 0; k < Inf.Length; k++) if (Inf[k] != null) return false;
            for (int k = 0; k < Mem.Length; k++) if (Mem[k] != null) return false;
            // The windows are state too - a pending one blocks a reset.
            return SetAcc == 0 && Signal == 0 && Harm.Count == 0 && !Closed && Caught == 0 && Cleared == 0
                && TitreCaps == 0 && Evicted == 0 && MedUntil < 0 && WarmUntil < 0 && RestUntil < 0;
        }

        public int InfectionCount { get { int n = 0; for (int k = 0; k < Inf.Length; k++) if (Inf[k] != null) n++; return n; } }
        public long TotalLoad { get { long t = 0; for (int k = 0; k < Inf.Length; k++) if (Inf[k] != null) t += Inf[k].Load; return t; } }
        /// <summary>
        /// Returns the first slot with a matching id; Infect refuses a second infection with the
        /// same id.
        /// </summary>
        public Infection Find(int id) { for (int k = 0; k < Inf.Length; k++) if (Inf[k] != null && Inf[k].Id == id) return Inf[k]; return null; }
        // The windows (bio-clock ticks) and the feeding stamp.
        public long MedUntil = -1, WarmUntil = -1, RestUntil = -1, AteTick = -1;
    }

    /// <summary>Immune.Report's rows.</summary>
    public sealed class ImmuneReport
    {
        public double BodyTemp;
        /// <summary>
        /// Fever is SetPoint minus the base of 128.
        /// </summary>
        public double SetPoint, Fever;
        public double Sickness;
        public int Signal;
        public int LastStim;
        public int Caught, Cleared;
        public int MemHalfLife;
        public int TitreCaps, Evicted;
        /// <summary>Fraction of MHC loci present on both homologs that differ between them.</summary>
        public double Heterozygosity;
        public sealed class InfRow { public int Id; public string Genome; public int Load, Ticks, Sig, Organ; public string OrganName; }
        public sealed class MemRow { public int Sig; public int Titre; public bool Maternal; }
        public List<InfRow> Infections = new List<InfRow>();
        public List<MemRow> Memory = new List<MemRow>();
        public int[] Mhc = new int[0];
    }

    public static class Immune
    {
        /// <summary>
        /// Heterozygosity compares only gene ids 0 through MHC_LOCI-1.
        /// </summary>
        public const int MHC_LOCI = 4;

        /// <summary>
        /// As its name says, this is ln 2 in Q32. 2^32 minus LN2_Q32/halfLife is about 2^32·(1 −
        /// ln2/hl), a per-tick keep factor that roughly halves a titre every hl ticks.
        /// </summary>
        private const long LN2_Q32 = 2977044472L;
        /// <summary>
        /// 2^32−1 in Q16.16, so a titre's integer part tops out at 65535.
        /// </summary>
        private const long TQ_MAX = 4294967295L;

        // =============================== Accessors ============================================

        public static ImmuneLife Of(Sim sim) { var b = sim == null ? null : sim.Body; return b == null ? null : b.Immune; }

        /// <summary>
        /// The MHC values this individual presents: its expressed MHC alleles on both homologs, or
        /// the haploid genome's MHC genes when there is no diploid. Cached.
        /// </summary>
        public static int[] Mhc(Sim sim)
        {
            // On a cache hit the cached array itself is returned, so callers share it; Report
            // clones it before exposing it.
            var im = Of(sim);
            if (im != null && im.MhcCache != null) return im.MhcCache;
            var vals = new List<int>(8);
            var d = sim.Diploid;
            if (d != null)
            {
                // Covers two homologs by 20 chromosome positions. Silent alleles are skipped,
                // duplicates are kept, and each value is cut to 16 bits to match strain
                // signatures.
                for (int h = 0; h < 2; h++)
                    for (int c = 0; c < 20; c++)
                    {
                        var ch = d.Homologs[h][c];
                        if (ch == null) continue;
                        for (int g = 0; g < ch.Genes.Count; g++)
                        {
                            var a = ch.Genes[g];
                            if (!a.Silent && a.Gene != null && a.Gene.Type == GeneType.Mhc) vals.Add(a.Gene.Value & 0xFFFF);
                        }
                    }
            }
            else if (sim.Genome != null)
                foreach (var g in sim.Genome.Genes)
                    if (g.Type == GeneType.Mhc) vals.Add(g.Value & 0xFFFF);
            var arr = vals.ToArray();
            // The result is cached only when an ImmuneLife exists; otherwise it is rebuilt on
            // every call.
            if (im != null) im.MhcCache = arr;
            return arr;
        }

        /// <summary>
        /// The cache holds the unscaled gene value and the scale is applied on every call, so a
        /// changed LifeScale needs no Refresh. For example, a gene half-life of 512 with LifeScale
        /// 3 gives 1536. Without an Env gene for chem 61 the half-life is 512, and it is never
        /// below 1.
        /// </summary>
        public static int MemHalfLife(Sim sim)
        {
            var im = Of(sim);
            if (im != null && im.MemHlCache > 0) return im.MemHlCache * LifeScaleOf(sim);
            int hl = 512;
            if (sim.Genome != null)
                foreach (var g in sim.Genome.Genes)
                    if (g.Type == GeneType.Env && g.Chem == 61) { hl = g.HalfLife; break; }
            if (hl < 1) hl = 1;
            if (im != null) im.MemHlCache = hl;
            // Scaled by the world's life scale.
            return hl * LifeScaleOf(sim);
        }

        /// <summary>
        /// A missing world, missing shared state or a LifeScale of 1 or less gives a factor of 1.
        /// </summary>
        private static int LifeScaleOf(Sim sim)
        {
            var sh = sim.World == null ? null : sim.World.Shared;
            return sh == null || sh.LifeScale <= 1 ? 1 : sh.LifeScale;
        }

        /// <summary>
        /// Both caches are rebuilt on their next read.
        /// </summary>
        public static void Refresh(Sim sim) { var im = Of(sim); if (im != null) { im.MhcCache = null; im.MemHlCache = -1; } }

        /// <summary>popcount of the low 16 bits.</summary>
        public static int Popcount(int x) { x &= 0xFFFF; int n = 0; while (x != 0) { x &= x - 1; n++; } return n; }

        /// <summary>
        /// Innate presentation strength 0..1024: the best bit distance between the signature,
        /// rotated by whole nibbles, and any of the host's MHC values.
        /// </summary>
        public static int PresentQ(int[] mhc, int sig)
        {
            // The best value is the Hamming distance minus 9, so only distances above 9 bits
            // count. It is capped at 7 and scaled to 1024. For example, a 12-bit distance gives 3,
            // and 3*1024/7 = 438. An empty MHC list gives 0.
            int best = 0;
            for (int r = 0; r < 4; r++)
            {
                // Rotates the 16-bit signature left by 4r bits; rotation 0 uses it as it is.
                int rot = r == 0 ? sig & 0xFFFF : ((sig << (4 * r)) | ((sig & 0xFFFF) >> (16 - 4 * r))) & 0xFFFF;
                for (int k = 0; k < mhc.Length; k++)
                {
                    int p = Popcount(mhc[k] ^ rot) - 9;
                    if (p > best) best = p;
                }
            }
            if (best > 7) best = 7;
            return best * 1024 / 7;
        }

        /// <summary>Acquired recognition in fifths: 5 minus the differing bits, floored at 0.</summary>
        public static int RecogFifths(int slotSig, int sig)
        {
            // An exact match gives 5, two differing bits give 3, and five or more give 0.
            int mism = Popcount(slotSig ^ sig);
            int f = 5 - mism;
            return f < 0 ? 0 : f;
        }

        /// <summary>Total titre-weighted recognition of <paramref name="sig"/> by this immune's memory.</summary>
        public static long NeutralQ(ImmuneLife im, int sig)
        {
            // Includes maternal slots. Each slot adds its TQ scaled by fifths, so a titre-1 slot
            // (TQ 65536) with an exact match adds 65536.
            long neut = 0;
            for (int k = 0; k < im.Mem.Length; k++)
            {
                var s = im.Mem[k]; if (s == null) continue;
                int f = RecogFifths(s.Sig, sig);
                if (f > 0) neut += s.TQ * f / 5;
            }
            return neut;
        }

        // An organ's life force as 0..1024 (0 for a dead organ) and as 0..255.
        private static int StlQ(Sim sim, int organ) { double x; if (!sim.OrganLF.TryGetValue(organ, out x) || x <= 0) return 0; var fb = sim.Body; if (fb != null && organ < fb.LT.Length && fb.LT[organ] <= 0) return 0; int q = (int)(x * 1024 / 255); return q > 1024 ? 1024 : q; }
        /// <summary>
        /// Like StlQ, but as an integer from 0 to 255 and without StlQ's LT check.
        /// </summary>
        private static int StlInt(Sim sim, int organ) { double x; if (!sim.OrganLF.TryGetValue(organ, out x) || x <= 0) return 0; return (int)(x >= 255 ? 255 : x); }

        /// <summary>
        /// Body temperature in sixteenths, floored, to match the strain's Warm*16.
        /// </summary>
        private static long Temp16(Sim sim) { return (long)Math.Floor(sim.BodyTemp * 16); }

        // ============================== Tick ======================================================

        public static void Step(Sim sim)
        {
            // A missing body or a dead sim leaves all immune state as it is for this tick.
            var bd = sim.Body;
            if (bd == null || !sim.Alive) return;
            var im = bd.Immune;
            float[] chem = sim.Chem;
            // Organ 10's life force drives NK strength (0..1024) and the flat innate kill. For
            // example, 255 gives innate 1+3 = 4 per tick, while 0 still gives 1.
            int nk = StlQ(sim, 10);
            int innate = 1 + StlInt(sim, 10) * 3 / 255;
            double fuel = chem[1];
            // chem[1] maps linearly to 0..1024 and saturates at 64; for example, 32 gives 512.
            int fuelQ = fuel <= 0 ? 0 : (fuel >= 64 ? 1024 : (int)(fuel * 1024 / 64));
            int[] mhc = Mhc(sim);
            long temp = Temp16(sim);
            int stim = 0;
            for (int n = 0; n < im.Inf.Length; n++)
            {
                var inf = im.Inf[n];
                if (inf == null) continue;
                var g = inf.G;
                long load = inf.Load;
                long neut = NeutralQ(im, g.Sig);
                // Each sixteenth above the strain's Warm cuts growth by 2/1024. At 512 sixteenths
                // over, bell reaches 0; at 256 over it is 512.
                long over = temp - g.Warm * 16L;
                long bell = over <= 0 ? 1024 : 1024 - over * 1024 / 512;
                if (bell < 0) bell = 0;
                // Logistic growth with 1e6 as the ceiling. For example, load 1000, Rep 16384 and
                // bell 1024 give 1000*16384*999000/1e6/16384 = 999, nearly doubling.
                long growth = load * g.Rep * bell / 1024;
                growth = growth * (1000000 - load) / 1000000 / 16384;
                load += growth;
                // The neutralised share is neut/(neut+2^29)/16. At neut = 2^29, a full match at
                // titre 8192, that removes 1/32 of the load. The innate amount is then taken off
                // as a flat count.
                load -= load * neut / (neut + 536870912L) / 16 + innate;
                // NK killing scales with the product of nk and fuelQ, kept in Q10; at full values
                // it removes 1/1024 of the load.
                if (load > 0) load -= load * (nk * (long)fuelQ / 1024L) / 1024 / 1024;
                // Stimulation is presentation times NK times fuel, scaled by 614/1024. With all
                // three at 1024, w is 614, and an active MedUntil window raises it to 921.
                int w = (int)((long)PresentQ(mhc, g.Sig) * nk / 1024 * fuelQ / 1024 * 614 / 1024);
                if (w > 0 && im.MedUntil > sim.Clocks.Bio) w = w * 3 / 2;
                stim += w;
                if (w > 0)
                {
                    long live = load > 0 ? load : 0;
                    MemSlot slot = null;
                    for (int z = 0; z < im.Mem.Length; z++)
                    {
                        var s = im.Mem[z];
                        if (s != null && !s.Maternal && s.Sig == g.Sig) { slot = s; break; }
                    }
                    if (slot == null) slot = NewSlot(sim, im, g.Sig, false, 65536);
                    if (slot != null)
                    {
                        // The boost has two parts. One grows with the current titre and saturates
                        // with live load. The other is a fixed (2w<<16)/1024; for example, w = 614
                        // gives 78592, about 1.2 titre.
                        long boost = slot.TQ * w / 1024 * live / ((live + 50000) * 64) + (w * 2L << 16) / 1024;
                        long tq = slot.TQ + boost;
                        if (tq > TQ_MAX) { tq = TQ_MAX; im.TitreCaps++; }
                        slot.TQ = tq;
                    }
                }
                if (load > 0)
                {
                    double frac = load / 1e6;
                    // At full load and Vir 255 this is 0.6375 per tick. Damage is applied only to
                    // an organ listed in OrganLF.
                    double dmg = g.Vir / 255.0 * frac * 0.6375;
                    bool hasOrgan = sim.OrganLF.ContainsKey(g.Trop);
                    if (dmg > 0 && hasOrgan) Body.Damage(sim, g.Trop, 3, dmg);
                    double tox = g.Tox * frac * 0.05;
                    if (tox > 0) chem[7] = (float)Math.Min(255, chem[7] + tox);
                    // Harm is booked under the infection id; only the first booking records the
                    // organ.
                    if ((dmg > 0 && hasOrgan) || tox > 0) Account(im, inf.Id, g.Trop, hasOrgan ? dmg : 0, tox);
                }
                inf.Ticks++;
                // Ticks counts the final tick too. A cleared slot becomes free for Infect, and a
                // surviving load is stored capped at 1e6.
                if (load <= 0) { im.Inf[n] = null; im.Cleared++; Ended(sim, inf.Id); }
                else inf.Load = (int)(load > 1000000 ? 1000000 : load);
            }
            im.LastStim = stim;
            // While RestUntil lies ahead on the bio clock, chem 21 and 22 lose 10% per tick.
            if (im.RestUntil > sim.Clocks.Bio)
            {
                chem[21] = (float)(chem[21] * 0.9);
                chem[22] = (float)(chem[22] * 0.9);
            }
            // Each 1024 of stimulation takes 0.05 off chem[2], never going below 0.
            if (stim > 0) chem[2] = (float)Math.Max(0, chem[2] - stim / 1024.0 * 0.05);
            long total = im.TotalLoad;
            im.Signal = total >= 64000 ? 255 : (int)(total * 255 / 64000);
            // For hl 512 the keep factor sits about 5.8 million below 2^32, roughly 0.99865 per
            // tick.
            long keep = 4294967296L - LN2_Q32 / MemHalfLife(sim);
            // Maternal antibody uses its own half-life of Lifespan/21 ticks, never under 1.
            long keepMaternal = 4294967296L - LN2_Q32 / Math.Max(1, sim.Lifespan / 21);
            for (int k = 0; k < im.Mem.Length; k++)
            {
                var s = im.Mem[k];
                if (s == null) continue;
                // The product is reinterpreted as ulong before the 32-bit shift, which keeps it
                // correct as long as TQ stays at or under TQ_MAX. Truncation means a small TQ
                // eventually reaches 0 and frees the slot.
                s.TQ = (long)((ulong)(s.TQ * (s.Maternal ? keepMaternal : keep)) >> 32);
                if (s.TQ <= 0) im.Mem[k] = null;
            }
            // Iterates backwards so RemoveAt does not skip the next account.
            for (int k = im.Harm.Count - 1; k >= 0; k--)
            {
                var h = im.Harm[k];
                h.Dmg *= BodyTune.ACCOUNT_KEEP;
                h.Tox *= BodyTune.ACCOUNT_KEEP;
                if (h.Dmg < 1e-6 && h.Tox < 1e-6) im.Harm.RemoveAt(k);
            }
        }

        /// <summary>
        /// Updates both the world-wide total and the strain's own record, if the world has a germ
        /// registry.
        /// </summary>
        private static void Ended(Sim sim, int id)
        {
            var sh = sim.World == null ? null : sim.World.Shared;
            var germs = sh == null ? null : sh.Germs;
            if (germs == null) return;
            germs.Ended++;
            var rec = germs.ById(id);
            if (rec != null) rec.Ended++;
        }

        /// <summary>
        /// Merges into the strain's existing account, or adds a new one with the organ given.
        /// </summary>
        private static void Account(ImmuneLife im, int id, int organ, double d, double tx)
        {
            for (int k = 0; k < im.Harm.Count; k++)
                if (im.Harm[k].Id == id) { im.Harm[k].Dmg += d; im.Harm[k].Tox += tx; return; }
            im.Harm.Add(new HarmAcct { Id = id, Organ = organ, Dmg = d, Tox = tx });
        }

        // A free memory slot, else the weakest one is overwritten.
        private static MemSlot NewSlot(Sim sim, ImmuneLife im, int sig, bool maternal, long tq)
        {
            // Takes the first free slot. When none is free it takes the lowest TQ, which may be a
            // maternal slot, and an eviction is counted and traced only when that titre exceeds
            // 4096.
            int free = -1, weakest = -1;
            long low = long.MaxValue;
            for (int k = 0; k < im.Mem.Length; k++)
            {
                var s = im.Mem[k];
                if (s == null) { free = k; break; }
                if (s.TQ < low) { low = s.TQ; weakest = k; }
            }
            int at = free >= 0 ? free : weakest;
            // This only happens when Mem has no slots at all.
            if (at < 0) return null;
            if (free < 0 && low >> 16 > 4096)
            {
                im.Evicted++;
                var sh = sim.World == null ? null : sim.World.Shared;
                if (sh != null) sh.Trace("germs: " + Short(sim.GenomeSeed) + " memory full -- a slot of titre " + JsNum.IntStr(low >> 16) + " evicted");
            }
            var slot = new MemSlot { Sig = sig & 0xFFFF, TQ = tq, Maternal = maternal };
            im.Mem[at] = slot;
            return slot;
        }

        private static string Short(string s)
        {
            if (s == null) return "?";
            return s.Length < 8 ? s : s.Substring(0, 8);
        }

        /// <summary>
        /// Starts an infection; a full body only takes it by displacing an infection whose load is
        /// under 1000. False when refused or already infected by that strain.
        /// </summary>
        public static bool Infect(Sim sim, int id, Strain g, int load)
        {
            // Refuses a dead host, a missing immune state or a strain already present. When all
            // four slots are full, the lowest-load infection is replaced only if its load is under
            // 1000, and that displaced infection is not counted as cleared. The new load is
            // clamped to 1..1e6.
            var im = Of(sim);
            if (im == null || !sim.Alive) return false;
            if (im.Find(id) != null) return false;
            int free = -1, weakest = -1, low = int.MaxValue;
            for (int k = 0; k < im.Inf.Length; k++)
            {
                var s = im.Inf[k];
                if (s == null) { free = k; break; }
                if (s.Load < low) { low = s.Load; weakest = k; }
            }
            int at = free >= 0 ? free : (low < 1000 ? weakest : -1);
            if (at < 0) return false;
            im.Inf[at] = new Infection { Id = id, G = g, Load = load < 1 ? 1 : (load > 1000000 ? 1000000 : load), Ticks = 0 };
            im.Caught++;
            return true;
        }

        /// <summary>Hands half of each of the carrier's titres to the young as maternal antibody.</summary>
        public static void BornProtected(Sim carrier, Sim young)
        {
            // A slot with TQ 1 halves to 0 and is skipped. Each copy goes through NewSlot, so once
            // the young's memory is full it overwrites the young's weakest slot.
            var from = Of(carrier); var to = Of(young);
            if (from == null || to == null) return;
            for (int k = 0; k < from.Mem.Length; k++)
            {
                var s = from.Mem[k];
                if (s == null) continue;
                long tq = s.TQ / 2;
                if (tq > 0) NewSlot(young, to, s.Sig, true, tq);
            }
        }

        // Tops up the young's maternal slots from the parent's matching ones, capped at half the parent's titre.
        internal static void TendTopUp(Sim parent, Sim young)
        {
            // Each maternal slot is matched to the parent's first slot with the same signature.
            // Each call adds 1/4096 of the parent's TQ, up to half of it; for a parent titre of
            // 4096 that is titre 1 per call, capped at 2048.
            var from = Of(parent); var to = Of(young);
            if (from == null || to == null) return;
            for (int k = 0; k < to.Mem.Length; k++)
            {
                var s = to.Mem[k];
                if (s == null || !s.Maternal) continue;
                for (int m = 0; m < from.Mem.Length; m++)
                {
                    var p = from.Mem[m];
                    if (p == null || p.Sig != s.Sig) continue;
                    long cap = p.TQ / 2;
                    if (s.TQ >= cap) break;
                    long tq = s.TQ + p.TQ / 4096;
                    s.TQ = tq > cap ? cap : tq;
                    break;
                }
            }
        }

        public static double SetPoint(Sim sim)
        {
            var bd = sim == null ? null : sim.Body;
            return bd == null || bd.Immune == null || bd.Immune.SetAcc == 0 ? 128 : 128 + bd.Immune.SetAcc * 24 / 255;
        }

        /// <summary>
        /// The one strain responsible for more than half of <paramref name="organ"/>'s damage; -1 none.
        /// </summary>
        public static int OrganStrain(Sim sim, int organ)
        {
            // bd.Dmg holds 15 entries per organ, so only organs 0..63 are checked. For example,
            // with total damage 10 a strain whose account holds 6 is returned, while one holding 5
            // is not.
            var bd = sim.Body; var im = bd == null ? null : bd.Immune;
            if (im == null || organ < 0 || organ >= 64) return -1;
            double total = 0;
            for (int k = 0; k < 15; k++) total += bd.Dmg[organ * 15 + k];
            int best = -1; double bestv = 0;
            foreach (var h in im.Harm) if (h.Organ == organ && h.Dmg > bestv) { bestv = h.Dmg; best = h.Id; }
            return best >= 0 && total > 0 && bestv > 0.5 * total ? best : -1;
        }

        /// <summary>Toxin twin - the strain behind more than half of the current toxin; -1 none.</summary>
        public static int ToxinStrain(Sim sim)
        {
            // The decayed Tox accounts are compared against the current chem[7]. Both the decay
            // and chem[7]'s own changes can shift which strain passes half.
            var im = Of(sim); if (im == null) return -1;
            double total = sim.Chem[7], best = 0; int bid = -1;
            foreach (var h in im.Harm) if (h.Tox > best) { best = h.Tox; bid = h.Id; }
            return bid >= 0 && total > 0 && best > 0.5 * total ? bid : -1;
        }

        /// <summary>
        /// The strain id at the end of a cause text: everything after " -- strain " must be
        /// digits, otherwise -1.
        /// </summary>
        public static int StrainOfCause(string cause)
        {
            // For example, "fell -- strain 42" gives 42. Any trailing non-digit or an empty suffix
            // gives -1. The check id > 1e8 runs before the multiply, so int never overflows.
            if (cause == null) return -1;
            int i = cause.IndexOf(" -- strain ", StringComparison.Ordinal);
            if (i < 0) return -1;
            int id = 0; i += 11;
            if (i >= cause.Length) return -1;
            while (i < cause.Length)
            {
                char ch = cause[i];
                if (ch < '0' || ch > '9' || id > 100000000) return -1;
                id = id * 10 + (ch - '0'); i++;
            }
            return id;
        }

        // ============================ Report ======================================================

        public static ImmuneReport Report(Sim sim)
        {
            // Without an immune state the report keeps its defaults, including an empty Mhc array.
            var r = new ImmuneReport();
            var im = Of(sim); if (im == null) return r;
            foreach (var s in im.Inf)
                if (s != null)
                    r.Infections.Add(new ImmuneReport.InfRow
                    {
                        Id = s.Id, Genome = s.G.Hex(), Load = s.Load, Ticks = s.Ticks, Sig = s.G.Sig,
                        Organ = s.G.Trop, OrganName = ORG.Name(s.G.Trop),
                    });
            foreach (var s in im.Mem)
                if (s != null) r.Memory.Add(new ImmuneReport.MemRow { Sig = s.Sig, Titre = s.Titre, Maternal = s.Maternal });
            // Cloned so that changes to the report cannot alter the cached MHC array.
            r.Mhc = (int[])Mhc(sim).Clone();
            r.BodyTemp = sim.BodyTemp; r.SetPoint = SetPoint(sim); r.Fever = r.SetPoint - 128;
            r.Sickness = sim.Chem[51]; r.Signal = im.Signal; r.LastStim = im.LastStim;
            r.Caught = im.Caught; r.Cleared = im.Cleared; r.MemHalfLife = MemHalfLife(sim);
            r.TitreCaps = im.TitreCaps; r.Evicted = im.Evicted;
            r.Heterozygosity = Heterozygosity(sim);
            return r;
        }

        // Per homolog the first expressed MHC allele of each gene id; loci 0..MHC_LOCI-1 present on
        // both homologs are compared. 0 without a diploid.
        public static double Heterozygosity(Sim sim)
        {
            // For example, with loci 0, 1 and 2 on both homologs and one of them differing, the
            // result is 1/3. A locus present on only one homolog is ignored.
            var d = sim.Diploid; if (d == null) return 0;
            var homA = new Dictionary<int, int>(); var homB = new Dictionary<int, int>();
            for (int h = 0; h < 2; h++)
                for (int c = 0; c < 20; c++)
                {
                    var ch = d.Homologs[h][c]; if (ch == null) continue;
                    foreach (var a in ch.Genes)
                        if (!a.Silent && a.Gene != null && a.Gene.Type == GeneType.Mhc && !(h == 0 ? homA : homB).ContainsKey(a.Gene.Id))
                            (h == 0 ? homA : homB)[a.Gene.Id] = a.Gene.Value;
                }
            int two = 0, het = 0;
            for (int id = 0; id < MHC_LOCI; id++) if (homA.TryGetValue(id, out var a1) && homB.TryGetValue(id, out var a2)) { two++; if (a1 != a2) het++; }
            return two > 0 ? (double)het / two : 0;
        }
    }
}

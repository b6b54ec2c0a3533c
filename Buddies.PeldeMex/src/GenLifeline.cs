using System;
using System.Collections.Generic;
using System.IO;
using Buddies.Evolution.Organism;

namespace Buddies.PeldeMex
{
    /// <summary>
    /// One genome’s whole life, joined from the ledger: its birth record, its death
    /// record, its departure record, its parents, and its genome.
    /// </summary>
    public sealed class GenLife
    {
        public string Id = "";
        public GenKind Kind;
        public int Gen;
        public bool Alive;
        public bool Ended;
        public bool Left;
        public string Carrier;
        public string Sire;
        public string Cause;
        public string Reason;
        public string To;
        public string Note;
        public string DeathSex;   // death record "sex": "M"/"F"

        /// <summary>Roster copies, and the row of its birth record.</summary>
        public int Copies = 1;
        public int Row = -1;

        public long Tick = -1;
        public long EndTick = -1;

        /// <summary>The live body, when there is one.</summary>
        public Sim Sim;
        internal string B64;

        private DiploidGenome _g;
        private bool _tried;

        /// <summary>The genome of any life: the live body’s, one set directly, or one
        /// read from its stored bytes — or null when none of those are here
        /// (no body, no bytes, or bytes that do not parse).</summary>
        public DiploidGenome Genome
        {
            get
            {
                if (_g != null) return _g;
                if (Sim != null && Sim.Diploid != null) return _g = Sim.Diploid;
                // A parse is attempted only once; a failed read is not retried on each access.
                if (!_tried && B64 != null)
                {
                    _tried = true;
                    GenomeStored how = default;
                    string note = null;
                    try { _g = DiploidCodec.Classify(B64, out how, out note); }
                    catch (Exception e) { _g = null; how = GenomeStored.Damaged; note = "its genome is damaged (" + e.GetType().Name + ")"; }
                    // A malformed value leaves GenomeNote null, while a damaged or unread genome
                    // gets a reason.
                    if (_g == null && how != GenomeStored.Malformed) GenomeNote = note ?? "its genome could not be read";
                }
                return _g;
            }
        }

        /// <summary>Why the bytes have no genome, where that is a truth about a life that
        /// had one (damaged or an unread version). Null for a malformed value.</summary>
        public string GenomeNote { get; private set; }

        /// <summary>
        /// Marks the parse as done, so stored bytes never replace a genome that was set directly.
        /// </summary>
        internal void SetGenome(DiploidGenome g) { _g = g; _tried = true; }

        public bool HasGenome => Genome != null;
        public bool Kept => _g != null || Sim != null || B64 != null;

        /// <summary>"F" or "M"; "?" when it is not known.</summary>
        public string Sex
        {
            get
            {
                // Sex comes from the live body first, then the death record, and only then from
                // parsing the stored genome.
                if (Sim != null && Sim.Diploid != null) return Sim.Diploid.Sex;
                if (DeathSex == "F" || DeathSex == "M") return DeathSex;
                DiploidGenome x = Genome;
                return x == null ? "?" : x.Sex;
            }
        }
        public bool IsXY => Sex == "M";
        public string SexText { get { string s = Sex; return s == "F" ? "XX" : s == "M" ? "XY" : "?"; } }

        public string KindText
        {
            get
            {
                switch (Kind)
                {
                    case GenKind.Founder: return "founder (GEN 0)";
                    case GenKind.Wanderer: return "wanderer (GEN 0, a recovered seed)";
                    case GenKind.Migrant: return "migrant (born on another island)";
                    case GenKind.Born: return "born here";
                    case GenKind.Failed: return "a failed compile";
                    case GenKind.Seed: return "a founder from a seed (sandbox)";
                    default: return "sandbox" + (string.IsNullOrEmpty(Note) ? "" : " (" + Note + ")");
                }
            }
        }

        public string StateText
        {
            get
            {
                if (Kind == GenKind.Failed) return "failed compile: " + (Reason ?? "?");
                if (Alive) return "alive" + (Copies > 1 ? " (x" + Copies + " in the roster)" : "");
                if (Left) return "left for " + (To ?? "?");
                if (Ended) return "ended: " + (Cause ?? "?");
                if (Kind == GenKind.Seed || Kind == GenKind.Sandbox) return "sandbox";
                return "not in the roster";
            }
        }
    }

    /// <summary>
    /// The whole world, assembled from a vale, a checkpoint or seeds: the ledger
    /// records, the deduplicated lineage and the live residents’ bodies.
    /// </summary>
    public sealed class GenPopulation
    {
        public ValeShared Vale;       // live vale; null for a sandbox run
        public string Source = "";
        public string Dir;            // the checkpoint’s folder, when there is one
        public long Tick;
        public int Duplicates;

        public readonly List<GenLife> Lives = new List<GenLife>();
        /// <summary>Sandbox founders get roster rows that never collide with real ones.</summary>
        public const int SANDBOX_ROW = 1 << 24;

        private readonly Dictionary<string, GenLife> _by = new Dictionary<string, GenLife>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> _phi = new Dictionary<string, double>(StringComparer.Ordinal);

        public GenLife Find(string id) { GenLife l; return id != null && _by.TryGetValue(id, out l) ? l : null; }

        /// <summary>The position of a life in <see cref="Lives"/>, or -1.</summary>
        public int IndexOf(string id)
        {
            for (int i = 0; i < Lives.Count; i++) if (Lives[i].Id == id) return i;
            return -1;
        }

        public GenLife Add(GenLife l)
        {
            GenLife x = Find(l.Id);
            if (x != null) return x;
            Lives.Add(l);
            _by[l.Id] = l;
            // Adding a life can change any cached kinship, so the memo is cleared on every insert.
            _phi.Clear();
            return l;
        }

        private int _sandbox;
        public GenLife AddSandbox(DiploidGenome g, string note)
        {
            if (g == null) return null;
            GenLife x = Find(g.Id);
            if (x != null) return x;
            GenLife fresh = new GenLife { Id = g.Id, Kind = GenKind.Sandbox, Gen = g.Generation, Note = note };
            // Each sandbox row is unique per population and above every ledger row, so sandbox
            // founders sort after real births in Phi.
            fresh.Row = SANDBOX_ROW + (++_sandbox);
            if (g.Birth != null) { fresh.Carrier = g.Birth.CarrierId; fresh.Sire = g.Birth.SireId; }
            fresh.SetGenome(g);
            return Add(fresh);
        }

        /// <summary>A live vale as it stands (memory, no disk): its residents, plus its ledger.</summary>
        public static GenPopulation FromVale(ValeShared v, string source)
        {
            GenPopulation p = new GenPopulation { Source = source ?? "a vale", Vale = v, Tick = v != null ? v.Tick : 0 };
            if (v == null) return p;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim s = v.Residents[i];
                if (s == null || string.IsNullOrEmpty(s.GenomeSeed) || s.Diploid == null) continue;
                GenLife l = p.Find(s.GenomeSeed);
                if (l != null)
                {
                    p.Duplicates++;   // the dedup that keeps inbreeding well-defined
                    l.Copies++;
                    // Among duplicate residents sharing a seed, one live copy is enough to mark
                    // the life alive.
                    if (s.Alive) { l.Alive = true; l.Ended = false; }  // later state wins
                    continue;
                }
                p.Add(new GenLife { Id = s.GenomeSeed, Sim = s, Alive = s.Alive, Ended = !s.Alive,
                    Cause = s.Alive ? null : s.DeathCause, Gen = Link.GenOf(s), Kind = GenKind.Founder });
            }
            // Residents are added first, so ledger reads keep their Sim; a life with a Sim keeps
            // its own Gen over the stored one.
            p.ReadLedger(v.Ledger, null);
            return p;
        }

        /// <summary>A folder with a vale.json: its ledger, with the seeds listed in
        /// meta.txt as the live residents. Null, with the reason, when it is not one.</summary>
        public static GenPopulation FromCheckpoint(string dir, out string why)
        {
            why = null;
            string path = Path.Combine(dir ?? "", "vale.json");
            if (!File.Exists(path)) { why = "not a checkpoint (no vale.json in " + dir + ")"; return null; }
            ValeShared v = ValeShared.FromJson(File.ReadAllText(path));
            if (v == null) { why = "its vale.json does not parse"; return null; }
            // A vale without a ledger has no lineage to read, so it is refused rather than shown
            // empty.
            if (v.Ledger == null || v.Ledger.IsEmpty) { why = "this checkpoint holds no Vivarium-B ledger (an E0 vale)"; return null; }

            List<string> listed = new List<string>();
            string meta = Path.Combine(dir, "meta.txt");
            if (File.Exists(meta))
                foreach (string line in File.ReadAllLines(meta))
                    if (line.StartsWith("seeds=", StringComparison.Ordinal))
                        foreach (string t in line.Substring("seeds=".Length).Split(new[] { ',' }, StringSplitOptions.None))
                            if (t.Length > 0) listed.Add(t.Trim());

            GenPopulation p = new GenPopulation { Source = "checkpoint " + CheckpointName(dir), Vale = v, Dir = dir, Tick = v.Tick };
            p.ReadLedger(v.Ledger, listed);
            return p;
        }

        /// <summary>Sandbox: founders regenerated from seed strings.</summary>
        public static GenPopulation FromSeeds(IList<string> seeds, string source)
        {
            GenPopulation p = new GenPopulation { Source = source ?? "founders from seeds" };
            foreach (string s in seeds) p.AddSeed(s);
            return p;
        }

        public GenLife AddSeed(string seed)
        {
            string h = SeedHex(seed);
            if (h == null) return null;
            GenLife x = Find(h);
            if (x != null) return x;
            GenLife l = new GenLife { Id = h, Kind = GenKind.Seed, Gen = 0 };
            l.SetGenome(Founders.Build(h));
            return Add(l);
        }

        /// <summary>
        /// A seed as the identity a founder would get: 64 hex digits name themselves;
        /// anything else is EvoVale.Sha256Hex(s). Null when there is nothing to key on.
        /// </summary>
        public static string SeedHex(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return null;
            // Only exactly 64 hex digits pass through unchanged, lowercased; any other string,
            // including 64 characters with a non-hex one, is hashed.
            bool hex = s.Length == 64;
            for (int i = 0; hex && i < 64; i++)
            {
                char c = char.ToLowerInvariant(s[i]);
                hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
            }
            return hex ? s.ToLowerInvariant() : EvoVale.Sha256Hex(s);
        }

        /// <summary>"site/prefix-NNN-XXXXXXXX" from ".../prefix-NNN-XXXXXXXX/state": the family
        /// prefix IS the checkpoint’s identity; a generation dir keeps its own name.</summary>
        public static string CheckpointName(string dir)
        {
            string d = (dir ?? "").TrimEnd('/', '\\');
            string name = Path.GetFileName(d);
            string outer = Path.GetFileName(Path.GetDirectoryName(d) ?? "");
            // Inside a "state" folder, the name is built from the grandparent and parent folders,
            // skipping "state" itself.
            if (name == "state") return Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(d) ?? "") ?? "") + "/" + outer;
            return outer + "/" + name;
        }

        private void ReadLedger(LinkLedger L, List<string> listed)
        {
            if (L == null) return;
            for (int i = 0; i < L.Arrivals.Count; i++)
            {
                LedgerArrival a = L.Arrivals[i];
                if (a == null || a.Id == null) continue;
                GenLife l = Find(a.Id);
                if (l == null) l = Add(new GenLife { Id = a.Id });
                if (l.Tick < 0) l.Tick = a.Tick;
                if (l.B64 == null) l.B64 = a.Genome;
                int g = GenOfSave(a.Genome);
                if (l.Sim == null && g >= 0) l.Gen = g;
                // Arrival kind 0 is a founder. Any other arrival is a migrant when its stored
                // generation is above zero, and a wanderer otherwise, including when the
                // generation cannot be read (-1).
                l.Kind = a.Kind == 0 ? GenKind.Founder : (g > 0 ? GenKind.Migrant : GenKind.Wanderer);
                if (l.Kind == GenKind.Migrant && l.Carrier == null)
                {
                    DiploidGenome g2 = l.Genome;
                    if (g2 != null && g2.Birth != null) { l.Carrier = g2.Birth.CarrierId; l.Sire = g2.Birth.SireId; }
                }
            }
            for (int i = 0; i < L.Births.Count; i++)
            {
                LedgerBirth b = L.Births[i];
                if (b == null || b.Id == null) continue;
                GenLife l = Find(b.Id);
                if (l == null) l = Add(new GenLife { Id = b.Id });
                // A birth record overrides what an arrival set. Row is its index in Births, which
                // Phi relies on as an ordering.
                l.Row = i;
                l.Kind = b.Ok ? GenKind.Born : GenKind.Failed;
                l.Carrier = b.Carrier; l.Sire = b.Sire; l.Gen = b.Gen;
                l.Tick = b.Tick;
                if (!b.Ok) l.Reason = b.Reason;
                if (l.B64 == null) l.B64 = b.Genome;
            }
            for (int i = 0; i < L.Deaths.Count; i++)
            {
                LedgerDeath d = L.Deaths[i];
                if (d == null || d.Id == null) continue;
                GenLife l = Find(d.Id);
                if (l == null) l = Add(new GenLife { Id = d.Id, Gen = d.Gen });
                l.EndTick = d.Tick; l.Cause = d.Cause; l.DeathSex = d.Sex;
                // A death never ends a life that a live body already marked alive; live state from
                // the vale wins over the ledger.
                if (!l.Alive) l.Ended = true;
            }
            for (int i = 0; i < L.Departures.Count; i++)
            {
                LedgerDeparture d = L.Departures[i];
                if (d == null || d.Id == null) continue;
                GenLife l = Find(d.Id);
                if (l == null) l = Add(new GenLife { Id = d.Id });
                l.To = d.To;
                // EndTick keeps the later of the death and departure ticks.
                if (l.EndTick < d.Tick) l.EndTick = d.Tick;
                // A departure counts only for a life that neither lives nor died here.
                if (!l.Alive && !l.Ended) l.Left = true;
            }
            // The seeds from meta.txt stand in for live residents. A seed listed k times is one
            // life with k copies, and the extra k-1 go to Duplicates.
            if (listed != null)
                foreach (GenLife l in Lives)
                    if (l.Kind != GenKind.Failed && !l.Ended)
                    {
                        int k = 0;
                        foreach (string t in listed) if (t == l.Id) k++;
                        if (k > 0) { l.Alive = true; l.Left = false; l.Copies = k; if (k > 1) Duplicates += k - 1; }
                    }
        }

        /// <summary>The gen in a genome blob: the little-endian int at bytes 37..40 of its
        /// header (the first 56 base64 characters); -1 when the string is not one.</summary>
        public static int GenOfSave(string b64)
        {
            if (string.IsNullOrEmpty(b64) || b64.Length < 56) return -1;
            try
            {
                // 56 base64 characters decode to 42 bytes, which covers bytes 37..40. The checks
                // on bytes 0 and 3 reject strings that are not genome headers.
                byte[] b = Convert.FromBase64String(b64.Substring(0, 56));
                return b.Length >= 41 && b[0] == 0x56 && b[3] == 0x47
                    ? (int)((uint)(b[37] | (b[38] << 8) | (b[39] << 16) | (b[40] << 24))) : -1;
            }
            catch (Exception) { return -1; }
        }

        // ---- inbreeding: kinship on the diploid lineage
        // (carrier/sire parent ids, 0.5 each) ------------
        public double Kinship(string a, string b)
        {
            return Phi(a, b, 0);
        }

        public double InbreedingOf(string id)
        {
            GenLife l = Find(id);
            // Only lives with a birth row and a carrier are inbred at all; founders, seeds and
            // unknown ids give 0.
            if (l == null || l.Row < 0 || l.Carrier == null) return 0;
            return Kinship(l.Carrier, l.Sire);
        }

        private int RowOf(GenLife l)
        {
            // A row counts only when both parents are known; otherwise the life is treated as a
            // root of the lineage.
            return l == null || l.Row < 0 || l.Carrier == null || l.Sire == null ? -1 : l.Row;
        }

        private double Phi(string a, string b, int depth)
        {
            // The depth cap cuts off cyclic or corrupted parent links; past 96 steps the term
            // counts as no kinship.
            if (a == null || b == null || depth > 96) return 0;
            GenLife x = Find(a);
            GenLife y = Find(b);
            int ra = RowOf(x), rb = RowOf(y);
            // Kinship of a life with itself is 0.5, raised by half its own inbreeding when both of
            // its parents are known; a life without a parent row counts as a non-inbred founder.
            if (a == b) return ra < 0 ? 0.5 : 0.5 * (1.0 + Phi(x.Carrier, x.Sire, depth + 1));
            // Two lives that both lack parent rows are taken as unrelated, including ids that are
            // not in the population at all.
            if (ra < 0 && rb < 0) return 0;
            // The cache key is order-free because kinship is symmetric, so "a|b" and "b|a" share
            // one entry.
            string key = string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
            double v;
            if (_phi.TryGetValue(key, out v)) return v;
            // Recurse through the parents of whichever side has the higher birth row. A child's
            // row always comes after its parents', so this never climbs into a descendant of the
            // other side.
            GenLife deep = ra > rb ? x : y; string other = ra > rb ? b : a;
            // Each parent gives half of its kinship with the other side. For a full sibling pair
            // with unrelated founders, this is 0.5 × (0.25 + 0.25) = 0.25.
            v = 0.5 * (Phi(deep.Carrier, other, depth + 1) + Phi(deep.Sire, other, depth + 1));
            _phi[key] = v;
            return v;
        }
    }
}

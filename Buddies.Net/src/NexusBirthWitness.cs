/*
 * Decides a pending birth by asking the nexus server to witness it, without blocking the caller.
 * CompileBegun snapshots both parents' genomes under the carrier's normalized genome seed.
 * TryWitness is then polled for each (carrier, brood) and each poll starts a background Ask,
 * harvests its finished Outcome, or waits out a backoff after a Wait. Ask calls begin to get the
 * server's nonce and parent hashes, breeds locally with that nonce, then commits. The birth is
 * accepted only if the server names the same child id and genome hash; Ask itself touches no
 * dictionary, only its own Job.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
namespace Buddies.Net
{
    /// <summary>THE SERVER WITNESSING BIRTH: nexus <c>/birth/begin</c> then <c>/birth/commit</c>.
    /// The child is bred with the server's nonce and only accepted when the server's witnessed entry
    /// names the same child. No connection = the birth waits; a verdict that says no = no birth.</summary>
    public sealed class NexusBirthWitness : IBirthWitness
    {
        /// <summary>
        /// After the nth Wait outcome the next ask starts no sooner than min(60000, 2000 &lt;&lt;
        /// min(5, n-1)) ms: 2 s, 4, 8, 16, 32, then 64 s capped to 60 s from the sixth Wait on.
        /// </summary>
        public const int BackoffFirstMs = 2000, BackoffMaxMs = 60000;
        /// <summary>
        /// Wait means ask again later, Ok means the child is accepted, and Refused means this brood
        /// is decided with no birth.
        /// </summary>
        enum Kind { Wait, Ok, Refused }
        /// <summary>
        /// Holds deep clones of both genomes, so later changes to the live Sims cannot alter what
        /// is hashed and bred.
        /// </summary>
        sealed class Pair { public DiploidGenome Carrier, Sire; public string CarrierId, SireId; }
        sealed class Outcome { public Kind K; public DiploidGenome Child; public string Why; }
        sealed class Job
        {
            public Pair P; public int Q;
            /// <summary>
            /// Run stays non-null from the start of an Ask until a poll harvests its Outcome; Waits
            /// counts the Wait outcomes seen by this job.
            /// </summary>
            public Task<Outcome> Run; public long NotBeforeMs; public int Waits;
            /// <summary>
            /// Ticket and Bred survive a Wait, so a retried commit reuses the same ticket and the
            /// same bred record instead of beginning again.
            /// </summary>
            public BirthTicket Ticket;
            public BreedResult Bred;   // bred with the server's nonce, once
            public bool Said;
        }
        /// <summary>
        /// Called afresh on every Ask; a null result, like a null factory, counts as not signed in
        /// and only waits.
        /// </summary>
        readonly Func<NexusClient> _client;
        readonly Action<string> _log;
        readonly Action<string> _alert;
        // family state under GENOME ADDRESS: value-identical genomes have equal records
        readonly Dictionary<string, Pair> _pairs = new Dictionary<string, Pair>(StringComparer.Ordinal);
        /// <summary>Asks in flight, one per (family, brood).</summary>
        readonly Dictionary<string, Job> _jobs = new Dictionary<string, Job>(StringComparer.Ordinal);

        public NexusBirthWitness(Func<NexusClient> client, Action<string> log, Action<string> alert)
        {
            _client = client; _log = log; _alert = alert;
        }
        static long NowMs() { return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond; }
        void Log(string s) { if (_log != null) _log(s); }
        static string Short(string id) { return string.IsNullOrEmpty(id) ? "?" : id.Substring(0, Math.Min(12, id.Length)); }

        public void CompileBegun(ValeShared v, Sim carrier, Sim sire, int litter)
        {
            if (carrier == null || sire == null || carrier.Diploid == null || sire.Diploid == null) return;
            // Bounds memory by forgetting every family once more than 32 are held; TryWitness
            // rebuilds a pair from the live sire if it is still present.
            if (_pairs.Count > 32) _pairs.Clear();
            string ck = Rng.NormHex(carrier.GenomeSeed);
            _pairs[ck] = new Pair
            {
                Carrier = carrier.Diploid.DeepClone(), Sire = sire.Diploid.DeepClone(),
                CarrierId = ck, SireId = Rng.NormHex(sire.GenomeSeed),
            };
            // a new conception of this family abandons every ask of this family
            foreach (var k in new List<string>(_jobs.Keys))
                if (k.StartsWith(ck + "#", StringComparison.Ordinal))
                    _jobs.Remove(k);
        }

        /// <summary>
        /// Returns false while undecided, and true once decided: child is non-null only on
        /// acceptance, and stays null on any refusal.
        /// </summary>
        public bool TryWitness(ValeShared v, Sim carrier, Sim sire, int q, out DiploidGenome child)
        {
            child = null;
            // This refusal is only logged and raises no alert, unlike the refusals that go through
            // Fail.
            if (carrier == null || carrier.Diploid == null)
            { Log("[BIRTH] witness: no carrier genome -- the young is refused"); return true; }
            // The key is the carrier id, then "#", then the brood, for example "ab12#2";
            // CompileBegun drops a family's jobs by matching that "#" prefix.
            string ck = Rng.NormHex(carrier.GenomeSeed), key = ck + "#" + q;
            Job j;
            if (!_jobs.TryGetValue(key, out j))
            {
                Pair p;
                if (!_pairs.TryGetValue(ck, out p))
                {
                    // no pair remembered: ask with the sire still in the vale
                    if (sire == null || sire.Diploid == null)
                    { Fail(ck, "its sire left the vale before the server was asked"); return true; }
                    p = new Pair
                    {
                        Carrier = carrier.Diploid.DeepClone(), Sire = sire.Diploid.DeepClone(),
                        CarrierId = ck, SireId = Rng.NormHex(sire.GenomeSeed),
                    };
                    _pairs[ck] = p;
                }
                j = new Job { P = p, Q = q }; _jobs[key] = j;
            }
            if (j.Run != null)
            {
                if (!j.Run.IsCompleted) return false;
                Outcome o;
                // Reading Result of a faulted task throws, so any fault is turned into a refusal
                // here instead of escaping to the caller.
                try { o = j.Run.Result; }
                catch (Exception ex) { o = new Outcome { K = Kind.Refused, Why = "the witness failed (" + ex.GetType().Name + ")" }; }
                // Clearing Run lets a later poll start a new Ask once NotBeforeMs has passed.
                j.Run = null;
                if (o.K == Kind.Ok) { _jobs.Remove(key); child = o.Child; return true; }
                if (o.K == Kind.Refused) { _jobs.Remove(key); Fail(ck, o.Why); return true; }
                j.Waits++;
                j.NotBeforeMs = NowMs() + Math.Min(BackoffMaxMs, BackoffFirstMs << Math.Min(5, j.Waits - 1));
                return false;
            }
            // NotBeforeMs is 0 for a new job, so its first ask starts on the first poll.
            if (NowMs() < j.NotBeforeMs) return false;
            Job jj = j;
            // Runs on the thread pool; the caller keeps polling and never awaits this task.
            j.Run = Task.Run(() => Ask(jj));
            return false;
        }

        /// <summary>
        /// Logs the refusal and raises the alert callback with the same text.
        /// </summary>
        void Fail(string carrierId, string why)
        {
            string t = "THE SERVER REFUSED A BIRTH OF " + Short(carrierId) + " - " + (why ?? "no reason given");
            Log("[BIRTH] " + t);
            if (_alert != null) _alert(t);
        }

        async Task<Outcome> Ask(Job j)
        {
            try
            {
                NexusClient c = _client != null ? _client() : null;
                if (c == null) return Wait("not signed in");
                BirthAnswer a;
                // Begin runs only once for each job, and a Wait after it keeps the ticket for the
                // next commit.
                if (j.Ticket == null)
                {
                    var t = await c.BirthBegin(j.P.CarrierId, j.P.SireId);
                    // A pending begin is a Wait, so the birth is retried with backoff and not
                    // refused.
                    if (t.Pending) return Wait("the day's births are spent: " + t.Why);   // WAITS, not denies
                    // the server never supplies a child, only the nonce: its hashes over its own parent
                    // bytes must equal the phone's before the child is bred with that nonce
                    string mch = Breeding.GenomeHash(j.P.Carrier), msh = Breeding.GenomeHash(j.P.Sire);
                    if (t.CarrierHash != mch || t.SireHash != msh)
                        return new Outcome { K = Kind.Refused, Why = "the server's parents are not the phone's ("
                            + (t.CarrierHash != mch ? "carrier" : "sire") + " genome differs)" };
                    // The child is bred from the cloned parents with the server's nonce; this is
                    // the only place Bred is set.
                    BreedResult br = Breeding.Breed(j.P.Carrier, j.P.Sire, t.Nonce, null);
                    j.Ticket = t; j.Bred = br;
                }
                a = await c.BirthCommit(j.Ticket.Ticket, j.Bred.Record.Encode());
                if (a.Ok)
                {
                    // THE SAME CHILD, ON BOTH SIDES: this lineage was bred with the SERVER's nonce
                    // (BirthBegin), so id and genome hash must match - one witness, one life
                    if (a.Child != j.Bred.Id || a.Hash != Breeding.GenomeHash(j.Bred.Child))
                        return new Outcome { K = Kind.Refused,
                            Why = "the witnessed child is not the one bred (id or genome hash differs)" };
                    Log("[BIRTH] witnessed " + Short(a.Child) + " GEN " + a.Gen + (a.Already ? " (already)" : "")
                        + " of " + Short(j.P.CarrierId) + " and " + Short(j.P.SireId));
                    return new Outcome { K = Kind.Ok, Child = j.Bred.Child };
                }
                // A pending commit also waits; any other answer that is not Ok is a refusal, with
                // "refused" used when the server gave no reason.
                if (a.Pending) return Wait("the server could not ask its witness: " + a.Why);
                return new Outcome { K = Kind.Refused, Why = string.IsNullOrEmpty(a.Why) ? "refused" : a.Why };
            }
            catch (NexusException nx)
            {
                // Only an exception of kind Refused decides against the birth; every other kind,
                // such as an offline or auth failure, waits and retries.
                if (nx.Kind == NexusFail.Refused)
                    return new Outcome { K = Kind.Refused, Why = nx.Message };
                return Wait(nx.Kind + ": " + nx.Message);
            }
            catch (Exception ex) { return new Outcome { K = Kind.Refused, Why = "the witness failed (" + ex.GetType().Name + " " + ex.Message + ")" }; }
        }

        /// <summary>
        /// Every Wait is logged with its reason, once for each attempt.
        /// </summary>
        Outcome Wait(string why)
        {
            Log("[BIRTH] waits: " + why);
            return new Outcome { K = Kind.Wait, Why = why };
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SQLite;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;

namespace Buddies.Data
{
    public sealed partial class ArchiveStore : IDisposable
    {
        // ADD: derive + insert. Dev-owned entities carry Provenance 'dev' and do not count toward capacity.
        // `life` is THIS phone's life for the seed; null derives a fresh one from the seed. `mirror`
        // inserts an account's entity WITHOUT the local cap refusing it: the server already decided.
        public EntityRow AddEntity(string seedKey, string provenance, Sim life, bool mirror)
        {
            // Gate is a C# lock and so reentrant; members called from inside it (Count, Capacity,
            // Pref, SetPref) take it again without deadlocking.
            lock (Gate)
            {
                string seed = Rng.NormHex(seedKey);
                EntityRow existing = _db.Find<EntityRow>(seed);
                // The lookup comes before the guard and the cap, so a repeated grant for a seed
                // already held returns the stored row even when the offered life would fail the
                // guard or the archive is full.
                if (existing != null) return existing;        // idempotent one-grant-per-seed
                string spoke;
                if (life != null && !Guard(life, seed, out spoke))
                    throw new InvalidOperationException("graft guard: the life is not " + seed.Substring(0, 12) + "'s -- " + spoke);
                // A mirrored add skips the cap check below, so it is allowed only when this
                // archive mirrors the account.
                if (mirror && !IsOnline)
                    throw new InvalidOperationException("only an online archive mirrors the server's ownership (" + Slot + ")");
                int have = Count;
                int cap = Capacity;
                // Count is compared with Capacity, so a full archive refuses a local grant before
                // anything is derived or written.
                if (!mirror && have >= cap) throw new ArchiveFullException(have, cap);
                EntityRow row = Derive(seed, provenance);
                Sim sim = life ?? NewLife(seed);
                // A species slot holds only diploid lives. A classic life (no Diploid) is replaced
                // by the seed's founder and warned about, never converted.
                if (SpeciesSlot && sim.Diploid == null)
                {
                    string note = "ADMIT " + seed.Substring(0, 12) + " came as a CLASSIC life -- admitted as the new species' founder of its seed instead (no backwards)";
                    Warnings.Add(note);
                    Log("[ARCHIVE] " + note);
                    sim = NewLife(seed);      // ...and is admitted AS the founder
                }
                Identity.Headers(row, sim);
                // The entity row, its save and its genome commit together, so an entity never
                // exists without its vault row.
                _db.RunInTransaction(() =>
                {
                    _db.Insert(row);
                    _db.InsertOrReplace(Pack(row.VaultKey, sim));
                    if (sim.Diploid != null) PutGenome(sim.Diploid, null);
                });
                // The in-memory genome set is updated only after the commit succeeds, so it never
                // names a genome that was rolled back.
                if (sim.Diploid != null) _genomeHeld.Add(seed);
                Log("[ARCHIVE] added " + seed.Substring(0, 12) + " " + row.Name + " (" + row.Rarity + ", " + provenance + ")");
                return row;
            }
        }

        /// <summary>
        /// The vault key "v:" + id is the same shape VaultBlob builds from a seed; both must change
        /// together.
        /// </summary>
        static EntityRow Derive(string id, string provenance)
        {
            Entity e = Entity.GenerateComplexEntity(id);
            TraitTree tree = TraitsFor.Compute(id);
            return new EntityRow
            {
                Id = id, Name = e.Name, Rarity = e.Rarity, Classification = e.Classification, FormFactor = e.FormFactor,
                Provenance = Clean(provenance, 24), Archetype = tree.archetype, Style = tree.style, Hue = tree.hue,
                Status = "archived", Bond = 0, AddedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), VaultKey = "v:" + id
            };
        }

        // VaultPack owns the payload's bytes and their sha.
        static VaultRow Pack(string key, Sim sim)
        {
            VaultBytes packed = VaultPack.Pack(sim);
            return new VaultRow
            {
                Key = key, Gz = packed.Gz, Sha = packed.Sha, JsonBytes = packed.JsonBytes,
                SavedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Bio = sim.Clocks.Bio, Alive = sim.Alive
            };
        }

        /// <summary>
        /// Lowercase hex of SHA-256: always 64 characters, compared as text with the stored Sha.
        /// </summary>
        static string Sha(byte[] b)
        {
            using (SHA256 s = SHA256.Create())
                return string.Concat(s.ComputeHash(b).Select(x => x.ToString("x2")));
        }

        // LOAD: the persisted Sim exactly. A missing row or a bad payload falls back to a fresh life
        // and warns once (never silently). The unreadable bytes are KEPT aside, and the fresh row wins.
        public Sim LoadLife(EntityRow row)
        {
            lock (Gate)
            {
                VaultRow v = _db.Find<VaultRow>(row.VaultKey);
                string why = null;
                Sim sim = null;
                string json = null;
                if (v == null || v.Gz == null) why = "missing";
                else
                    try
                    {
                        // json stays set even when a later step throws, and the refound step below
                        // relies on it to tell "bytes read but life unreadable" from "no bytes".
                        json = Unzip(v.Gz);       // keep the decompressed text: an unreadable life is still bytes to recover
                        byte[] raw = Encoding.UTF8.GetBytes(json);
                        string jsonSha = Sha(raw);
                        // Stored Sha is compared against the hash of the decompressed JSON, not of
                        // the gzip bytes.
                        if (jsonSha != v.Sha)
                        {
                            why = "checksum";
                            Sim whole = Serialize.FromJson(json);
                            string spoke = null;
                            // A checksum mismatch whose life also fails the guard is recorded as
                            // "checksum + reason" and is never repaired.
                            if (whole != null && !Guard(whole, row.Id, out spoke)) why = "checksum + " + spoke;
                            else if (whole != null && VaultPack.Pack(whole).Sha == v.Sha)
                            {
                                // Repair applies only when re-packing the parsed life reproduces
                                // the stored sha. The row's sha is then rewritten to the hash of
                                // the bytes it actually carries, and the life is returned
                                // unchanged.
                                v.Sha = jsonSha; v.JsonBytes = raw.Length;   // the row claims the bytes it carries
                                _db.Update(v);
                                Log("[ARCHIVE] repaired the checksum of " + row.Id.Substring(0, 12) + " " + row.Name + " (a purchase stored the cloud's bytes beside their re-pack's sha -- STB-02); the life is whole");
                                return whole;
                            }
                        }
                        else
                        {
                            sim = Serialize.FromJson(json);
                            if (sim == null) why = "unreadable";
                            else
                            {
                                string spoke;
                                // A readable life that belongs to another seed is treated like an
                                // unreadable one and falls through to the rebuild.
                                if (!Guard(sim, row.Id, out spoke)) { why = spoke; sim = null; }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        why = "corrupt: " + e.GetType().Name;
                        sim = null;
                        // Genome read errors are matched on message text: "newer" or "older" picks
                        // the draft note, anything else is "damaged".
                        if (e.Message != null && e.Message.StartsWith("genome unreadable: ", StringComparison.OrdinalIgnoreCase))
                            why = "genome unreadable" + (e.Message.IndexOf("newer", StringComparison.OrdinalIgnoreCase) >= 0 ? " (newer draft)"
                                : e.Message.IndexOf("older", StringComparison.OrdinalIgnoreCase) >= 0 ? " (older draft)" : " (damaged)");
                    }
                if (sim != null) return sim;
                // Before the seed's founding: an unreadable life may still be refounded from its own bytes.
                if (json != null && why != null && !why.StartsWith("checksum", StringComparison.OrdinalIgnoreCase))
                {
                    // Checksum failures are excluded from refounding; only bytes that decompressed
                    // but could not be used are refounded from their own text.
                    Sim refounded = RefoundAtRead(row, v, json);
                    if (refounded != null) return refounded;
                }
                // A genome still in the library keeps its line; otherwise the life starts again from its seed.
                DiploidGenome genome = GenomeOf(row.Id);
                // Fallback order: a stored genome is re-executed from a deep clone (so the library
                // copy is not mutated), then a species founder, then a classic life of the seed.
                sim = genome != null ? DiploidLife.FirstExecution(DiploidLife.NewSim(genome.DeepClone()))
                    : SpeciesSlot ? FounderLife(row.Id)
                    : Sim.Create(row.Id);
                VaultRow fresh = Pack(row.VaultKey, sim);
                KeptLifeRow kept = null;
                // Old bytes are kept only when a payload existed; a missing row has nothing to
                // keep aside.
                if (v != null && v.Gz != null)
                {
                    long at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // Id is the first 10 seed characters plus base-36 milliseconds, e.g. a seed
                    // starting "0123456789" kept at 1000 ms gives "0123456789-rs". Why is cut to
                    // 64 characters.
                    kept = new KeptLifeRow   // the unreadable bytes are KEPT -- named by seed and time
                    { Id = row.Id.Substring(0, 10) + "-" + Base36(at), Seed = row.Id, At = at,
                      Why = why.Length > 64 ? why.Substring(0, 64) : why,
                      Gz = v.Gz, Sha = v.Sha ?? "", JsonBytes = v.JsonBytes, Bio = v.Bio, Alive = v.Alive, SavedAt = v.SavedAt };
                }
                // The kept copy, the fresh save, a new genome and the up: ledger entry commit
                // together, so the old bytes are never lost without the replacement written.
                _db.RunInTransaction(() =>
                {
                    if (kept != null) _db.InsertOrReplace(kept);
                    _db.InsertOrReplace(fresh);
                    // Only a genomeless fallback stores a new genome: a stored one is never overwritten by the rebuild
                    if (genome == null && sim.Diploid != null) PutGenome(sim.Diploid, null);
                    // the up: ledger follows the new save inside the same transaction
                    if (IsOnline) SetPref(UpPref + row.Id, fresh.Sha);
                });
                if (genome == null && sim.Diploid != null) _genomeHeld.Add(row.Id);
                string note = "VAULT " + why + " for " + row.Id.Substring(0, 12) + " " + BuddyName.Shown(row) + " -- " + (kept != null ? "the old life KEPT aside (" + kept.Id + "), " : "")
                    + (genome != null ? "a fresh life of its stored genome (its first execution)" : "a fresh life from the seed");
                Warnings.Add(note);
                Log("[ARCHIVE] " + note);
                ArchiveAlerts.Raise((kept != null ? "A LIFE COULD NOT BE READ - " : "A LIFE WAS MISSING - ") + BuddyName.Shown(row) + (genome != null ? " starts again from its own genome" : " starts again from its seed")
                    + (kept != null ? "; the old life is KEPT aside, nothing deleted" : "") + " (" + why + ")");
                return sim;
            }
        }

        // Kept lives, newest first.
        public List<KeptLifeRow> KeptLives()
        {
            lock (Gate)
                return _db.Table<KeptLifeRow>().OrderByDescending((KeptLifeRow k) => k.At).ToList();
        }

        // A Sim that has thrown in its vale is never saved: the stored row stays as it was and a log line speaks.
        bool SkipFaulted(EntityRow row, Sim sim, string where)
        {
            // A faulted life is skipped before the guard, so SaveLife and SaveVale return quietly
            // instead of throwing for it.
            if (!ValeShared.FaultedIn(sim)) return false;
            string id = row != null && row.Id != null ? row.Id : "?";
            Log("[VALE] " + where + ": " + id.Substring(0, Math.Min(12, id.Length)) + " " + (row != null ? row.Name : "?") + " threw in its vale -- its half-stepped life is NOT saved, the last saved row is kept");
            return true;
        }

        // SAVE: write the Sim and update the entity row (so cards stay cheap).
        public void SaveLife(EntityRow row, Sim sim)
        {
            if (SkipFaulted(row, sim, "SaveLife")) return;
            // The row keeps `sim`'s id, so a life that fails the guard must never be written under it.
            string spoke;
            // The guard runs before any write, so a grafted life throws and leaves the stored row
            // untouched.
            if (!Guard(sim, row.Id, out spoke))
                throw new InvalidOperationException("graft guard: " + spoke + " -- row " + row.Id);
            // Packing and header updates run outside the lock. Headers changes the row object in
            // memory even when nothing is later written.
            VaultRow pack = Pack(row.VaultKey, sim);
            bool heads = Identity.Headers(row, sim);
            lock (Gate)
            {
                // A genome-less life without new headers writes its save and stops.
                if (sim.Diploid == null && !heads) { _db.InsertOrReplace(pack); return; }
                _db.RunInTransaction(() =>
                {
                    _db.InsertOrReplace(pack);
                    EnsureGenome(sim);
                    if (heads) _db.Update(row);
                });
            }
        }

        static string Unzip(byte[] gzBytes)
        {
            // Decompression assumes UTF-8, matching Gzip and Pack's hashing of the UTF-8 JSON.
            using (MemoryStream inMs = new MemoryStream(gzBytes))
            using (GZipStream gz = new GZipStream(inMs, CompressionMode.Decompress))
            using (StreamReader r = new StreamReader(gz, Encoding.UTF8)) return r.ReadToEnd();
        }

        // ----- spec CRUD (entity / vault / kv) -----
        public List<EntityRow> All()
        {
            lock (Gate)
                return _db.Table<EntityRow>().ToList();
        }
        public EntityRow Get(string id)
        {
            lock (Gate)
                return _db.Find<EntityRow>(Rng.NormHex(id));
        }
        public void Update(EntityRow row)
        {
            lock (Gate)
                _db.Update(row);
        }
        // Compressed save bytes held by the vault
        public int VaultBytes()
        {
            // Every vault row, payload included, is loaded to sum the sizes; heads-only reads use
            // VaultHeads instead.
            lock (Gate)
                return _db.Table<VaultRow>().ToList().Sum(v => v.Gz != null ? v.Gz.Length : 0);
        }
        public string Pref(string key, string dflt = "")
        {
            lock (Gate)
            {
                PrefRow row = _db.Find<PrefRow>(key);
                return row != null ? row.Value : dflt;
            }
        }
        public void SetPref(string key, string value)
        {
            lock (Gate)
                _db.InsertOrReplace(new PrefRow { Key = Clean(key, 96), Value = value ?? "" });
        }

        // Slots: base 50 + the bought extras, capped at another 50.
        public int ExtraSlots
        {
            get
            {
                // Stored extras are clamped to 0..BaseCapacity, and unparsable text reads as 0,
                // e.g. "75" reads as 50 when the base is 50.
                lock (Gate)
                    return int.TryParse(Pref(SlotsPref, "0"), out int n) ? Math.Max(0, Math.Min(BaseCapacity, n)) : 0;
            }
        }
        public int Capacity
        {
            get
            {
                // Example: base 50, extras 12, BornSlots 3 gives 65. The home role adds 100000,
                // which in practice lifts the cap.
                lock (Gate)
                    return BaseCapacity + ExtraSlots + BornSlots + (_homeRole ? 100000 : 0);
            }
        }
        public bool HasRoom
        {
            get { lock (Gate) return Count < Capacity; }
        }
        public int AddSlots(int pack)
        {
            lock (Gate)
            {
                // Only the listed pack sizes are accepted; any other value throws before the pref
                // changes.
                if (Array.IndexOf(SlotPacks, pack) < 0) throw new ArgumentException("slot packs are 1, 5 or 10 (got " + pack + ")");
                int extra = ExtraSlots;
                // Buying past the ceiling is clamped, e.g. 48 extras + a pack of 5 stores 50. The
                // returned capacity counts neither BornSlots nor the home role.
                int extra2 = Math.Min(BaseCapacity, extra + pack);
                SetPref(SlotsPref, extra2.ToString());
                Log("[ARCHIVE] slots +" + pack + " -> capacity " + (BaseCapacity + extra2));
                return BaseCapacity + extra2;
            }
        }

        // ----- starter bits (kv ledger) -----
        // Bits always reflect the ledger BALANCE (derived, not the entity row).
        // An archive whose ledger is the server's never mints a wallet: it opens at 0 until the server's
        // balance is mirrored. An offline archive opens with StartBits.
        public int Bits
        {
            get
            {
                lock (Gate)
                {
                    // The balance is the newest ledger row by Id, not a sum of deltas, so rows
                    // must be appended in order.
                    LedgerRow last = _db.Table<LedgerRow>().OrderByDescending(r => r.Id).FirstOrDefault();
                    if (last != null) return last.Balance;
                    if (ServerLedger) return 0;
                    // This getter writes: the first read of an empty offline ledger inserts the
                    // opening row.
                    _db.Insert(new LedgerRow { At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Delta = StartBits, Reason = "opening balance", Balance = StartBits });
                    return StartBits;
                }
            }
        }
        void Closed(string what)
        {
            if (ServerLedger)
                throw new InvalidOperationException("BD-110: the online archive's bits are the server's -- '" + what + "' must go through the Nexus");
        }
        public bool SpendBits(int n, string reason)
        {
            lock (Gate)
            {
                // The server-ledger check runs before the amount check, so even a zero spend
                // throws on an online archive.
                Closed(reason);
                // A non-positive amount succeeds without writing a row.
                if (n <= 0) return true;
                int bal = Bits;
                // Returns false with no row written when the balance is short, so the balance
                // never goes below zero here.
                if (bal < n) return false;
                _db.Insert(new LedgerRow { At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Delta = -n, Reason = Clean(reason, 48), Balance = bal - n });
                Log("[ARCHIVE] spent " + n + " bits (" + reason + ") -> " + (bal - n));
                return true;
            }
        }
        public int EarnBits(int n, string reason)
        {
            lock (Gate)
            {
                Closed(reason);
                int bal = Bits;
                // Non-positive earnings return the current balance and record nothing.
                if (n <= 0) return bal;
                _db.Insert(new LedgerRow { At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Delta = n, Reason = Clean(reason, 48), Balance = bal + n });
                return bal + n;
            }
        }
        // The server is the ledger here: note what it said. A PENDING result records no delta.
        public int MirrorPaid(ServerPaid paid, string reason)
        {
            lock (Gate)
            {
                if (!ServerLedger) throw new InvalidOperationException("MirrorPaid: an offline archive keeps its own ledger");
                // A pending result writes delta 0 but still takes the server's balance, clamped to
                // at least 0. Reason is cut to 48 characters.
                _db.Insert(new LedgerRow { At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Delta = paid.Pending ? 0 : paid.Paid, Reason = Clean((paid.Pending ? "pending " : "server ") + reason + (paid.Already ? " already" : ""), 48), Balance = Math.Max(0, paid.Balance) });
                return Math.Max(0, paid.Balance);
            }
        }
        public int MirrorBalance(int serverBalance)   // the balance only, nothing minted here
        {
            lock (Gate)
            {
                if (!ServerLedger) throw new InvalidOperationException("MirrorBalance: an offline archive keeps its own ledger");
                LedgerRow last = _db.Table<LedgerRow>().OrderByDescending(r => r.Id).FirstOrDefault();
                // An unchanged balance writes nothing, so repeated mirrors do not grow the ledger.
                if (last != null && last.Balance == serverBalance) return serverBalance;
                // Delta is measured against the last row, e.g. last 120 and server 90 gives -30. A
                // first mirror's delta is the whole balance.
                _db.Insert(new LedgerRow { At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Delta = serverBalance - (last != null ? last.Balance : 0), Reason = "server balance", Balance = Math.Max(0, serverBalance) });
                return serverBalance;
            }
        }

        // ----- lives as the account holds them -----
        public VaultRow VaultHead(EntityRow row)
        {
            lock (Gate)
                return row == null ? null : _db.Find<VaultRow>(row.VaultKey);
        }
        // Adopt the account's save as this life's row. A different local save is PARKED as an echo first
        // (never deleted): the cloud file and this phone's local save are never merged -- one whole life wins.
        public void AdoptLife(EntityRow row, byte[] gz, string sha, int jsonBytes, Sim sim)
        {
            if (row == null || sim == null || gz == null) throw new ArgumentException("AdoptLife: nothing to adopt");
            string spoke;
            // The guard runs before the lock and before any write, so a foreign life is refused
            // with the local save untouched.
            if (!Guard(sim, row.Id, out spoke))
                throw new InvalidOperationException("graft guard: " + spoke + " -- row " + row.Id);
            lock (Gate)
            {
                VaultRow cur = _db.Find<VaultRow>(row.VaultKey);
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                EchoRow echo = null;
                // A local save is parked only when it differs by sha; identical bytes are simply
                // replaced.
                if (cur != null && cur.Gz != null && cur.Sha != sha)
                    echo = new EchoRow
                    {
                        Id = row.Id.Substring(0, 10) + "-" + Base36(now) + "-d" + Base36(Math.Max(0, cur.Bio)),
                        Seed = row.Id, At = now, Reason = "diverged", Name = row.Name,
                        Stage = "", Cause = "a further-along copy came from the account",
                        Bio = cur.Bio,
                        Gz = cur.Gz, Sha = cur.Sha, LastNote = ""
                    };
                var nv = new VaultRow { Key = row.VaultKey, Gz = gz, Sha = sha,
                    JsonBytes = jsonBytes, SavedAt = now, Bio = sim.Clocks.Bio, Alive = sim.Alive };
                _db.RunInTransaction(() =>
                {
                    if (echo != null) _db.Insert(echo);
                    _db.InsertOrReplace(nv);
                    if (sim.Diploid != null) PutGenome(sim.Diploid, null);
                });
                // The genome set is keyed by the genome's own normalised id, which the guard ties
                // to the row's seed.
                if (sim.Diploid != null) _genomeHeld.Add(Rng.NormHex(sim.Diploid.Id));
                Log("[ARCHIVE] adopted the account's life for " + row.Id.Substring(0, 12) + " (bio " + nv.Bio + ")" + (echo != null ? " -- this phone's copy kept as echo " + echo.Id : ""));
            }
        }
        // Depart: the row leaves the life ring for the departed roster with its last save bytes, its vault
        // row is deleted, and every habitat roster naming it is rewritten.
        public void Depart(string seed, string reason)
        {
            lock (Gate)
            {
                EntityRow row = Get(seed);
                if (row == null) return;
                VaultRow v = _db.Find<VaultRow>(row.VaultKey);
                DepartedRow d = new DepartedRow { Id = row.Id, Name = row.Name, Reason = Clean(reason, 48),
                    At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    Gz = v != null ? v.Gz : null, Sha = v != null ? v.Sha : "" };   // the stored row's bytes and claim
                // Rosters are rewritten in memory first, then stored inside the transaction
                // together with the delete.
                var rosters = new List<HabitatRow>();
                foreach (HabitatRow h in Habitats())
                {
                    // Rosters are comma-separated seed ids; empty entries are dropped when a
                    // roster is rewritten.
                    List<string> parts = (h.Roster ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (parts.Remove(row.Id)) { h.Roster = string.Join(",", parts); rosters.Add(h); }
                }
                _db.RunInTransaction(() =>
                {
                    _db.InsertOrReplace(d);
                    _db.Delete<EntityRow>(row.Id);        // out of the life ring -- the bond lives in `departed`
                    if (v != null) _db.Delete<VaultRow>(v.Key);
                    foreach (HabitatRow h in rosters) _db.InsertOrReplace(h);
                });
                Log("[ARCHIVE] " + row.Id.Substring(0, 12) + " " + row.Name + " left the account (" + reason + ") -- its last life kept");
            }
        }
        public int DepartedCount
        {
            get { lock (Gate) return _db.Table<DepartedRow>().Count(); }
        }

        // ----- vault heads and blobs -----
        public List<VaultRow> VaultHeads()   // heads only: no payload bytes are read
        {
            // Columns are listed explicitly so Gz is never read; the returned rows have a null Gz.
            lock (Gate) return _db.Query<VaultRow>("select Key, Sha, JsonBytes, Bio, Alive, SavedAt from vault");
        }
        public VaultRow VaultBlob(string seed)
        {      // the body blob for ONE seed, decompression deferred to the caller
            lock (Gate) return _db.Find<VaultRow>("v:" + Rng.NormHex(seed));
        }

        // A fresh life of the seed, run through its first ten steps.
        public static Sim PureHatch(string seed)
        {
            Sim sim = Sim.Create(Rng.NormHex(seed));
            // Ten single steps; changing the count or the step size changes every hatch derived
            // from a seed.
            for (int i = 0; i < 10; i++) sim = Step.Run(sim, 1);
            return sim;
        }

        public void MirrorRecord(ServerCard c)
        {
            lock (Gate)
            {
                // Records that don't carry a 64-character hex seed are ignored.
                if (c == null || !IsHex64(c.Seed)) return;
                BattleRecRow cur = BattleRec(c.Seed);
                // The write is skipped only when the counts match and the row already exists in
                // storage, so a default record is still persisted once.
                if (cur.Wins == c.Wins && cur.Losses == c.Losses && cur.Draws == c.Draws
                    && cur.Battles == c.Battles && _db.Find<BattleRecRow>(cur.Id) != null) return;
                // Negative counts from the server are stored as 0.
                cur.Wins = Math.Max(0, c.Wins); cur.Losses = Math.Max(0, c.Losses);
                cur.Draws = Math.Max(0, c.Draws); cur.Battles = Math.Max(0, c.Battles);
                _db.InsertOrReplace(cur);
            }
        }
        public List<LedgerRow> Ledger(int last = 50)
        {
            lock (Gate)
                return _db.Table<LedgerRow>().OrderByDescending(r => r.Id).Take(last).ToList();
        }
        // Every entity the cap counts (dev-owned ones excluded).
        public int CountCapped()
        {
            lock (Gate)
                return _db.Table<EntityRow>().Where(r => r.Provenance != "dev").Count();
        }

        // ----- the per-account FEAT ledger -----
        public int Feat(string key)
        {
            lock (Gate)
                return int.TryParse(Pref("feat:" + key, "0"), out int v) ? v : 0;
        }
        public int AddFeat(string key, int n = 1)
        {
            lock (Gate)
            {
                // Read and write share the lock, so concurrent increments are not lost. n may be
                // negative.
                int value = Feat(key) + n;
                SetPref("feat:" + key, value.ToString());
                return value;
            }
        }
        // A record stands -- it never goes DOWN.
        public void SetFeatMax(string key, int v)
        {
            lock (Gate)
                if (v > Feat(key)) SetPref("feat:" + key, v.ToString());
        }
        // A feat that counts DISTINCT things pays once: the flag is checked and written in ONE transaction.
        public bool AddFeatOnce(string flag, string feat)
        {
            lock (Gate)
            {
                string key = Clean(flag, 96);
                // A flag that cleans to empty never pays, and any non-empty stored value counts as
                // already paid.
                if (key.Length == 0 || Pref(key, "") != "") return false;
                _db.RunInTransaction(() => { SetPref(key, "1"); AddFeat(feat, 1); });
                return true;
            }
        }

        // ----- the vale -----
        public HabitatRow Habitat(string deedId)
        {
            lock (Gate) return _db.Find<HabitatRow>(Clean(deedId, 24));
        }
        public List<HabitatRow> Habitats()
        {
            lock (Gate) return _db.Table<HabitatRow>().ToList();
        }
        public List<string> FoundedDeedIds()   // every founded vale in one pass
        {
            lock (Gate) return _db.QueryScalars<string>("select DeedId from habitat");
        }
        public List<EntityRow> Residents()
        {
            lock (Gate) return _db.Table<EntityRow>().Where(r => r.Status == "resident").ToList();
        }

        // The curator's soul: minted ONCE from a secure random source and held in the archive's prefs.
        public string CuratorSoul()
        {
            lock (Gate)
            {
                string s = Pref("curator_soul", "");
                // A stored value that is not 64 hex characters is replaced by a freshly minted
                // soul.
                if (IsHex64(s)) return s;
                byte[] b = new byte[32];
                // 32 bytes from the platform's cryptographic generator give the 64-character
                // lowercase hex soul.
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
                s = string.Concat(b.Select(x => x.ToString("x2")));
                SetPref("curator_soul", s);
                Log("[ARCHIVE] minted the curator soul " + s.Substring(0, 12));
                return s;
            }
        }
        // The vale's row and its residents' saves and rows, written in ONE transaction.
        public void SaveVale(HabitatRow row, IList<KeyValuePair<EntityRow, Sim>> lives)
        {
            // A faulted resident is left out of the save; its last saved row is kept.
            List<KeyValuePair<EntityRow, Sim>> guarded = null;
            // The filtered list is built only once a faulted life appears; the entries before it
            // are copied then.
            for (int i = 0; i < lives.Count; i++)
            {
                if (SkipFaulted(lives[i].Key, lives[i].Value, "SaveVale"))
                {
                    if (guarded == null)
                    {
                        guarded = new List<KeyValuePair<EntityRow, Sim>>(lives.Count);
                        for (int j = 0; j < i; j++) guarded.Add(lives[j]);
                    }
                }
                else if (guarded != null) guarded.Add(lives[i]);
            }
            // Faulted residents are dropped from both the writes and the guard below.
            if (guarded != null) lives = guarded;
            // Every resident passes the same guard as SaveLife before anything is written.
            var packs = new List<VaultRow>();
            // All guards run before the lock is taken, so one foreign life throws before any
            // resident is written.
            foreach (KeyValuePair<EntityRow, Sim> kv in lives)
            {
                string spoke;
                if (!Guard(kv.Value, kv.Key.Id, out spoke))
                    throw new InvalidOperationException("graft guard: " + spoke + " -- row " + kv.Key.Id);
                packs.Add(Pack(kv.Key.VaultKey, kv.Value));
                Identity.Headers(kv.Key, kv.Value);
            }
            lock (Gate)
            {
                row.SavedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _db.RunInTransaction(() =>
                {
                    foreach (var p in packs) _db.InsertOrReplace(p);
                    // Residents are updated, not inserted, so each must already have an entity
                    // row.
                    foreach (KeyValuePair<EntityRow, Sim> kv in lives) { _db.Update(kv.Key); EnsureGenome(kv.Value); }
                    _db.InsertOrReplace(row);
                });
            }
        }
        public void SaveHabitat(HabitatRow row)
        {
            lock (Gate)
            {
                row.SavedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _db.InsertOrReplace(row);
            }
        }
        // An old vale is KEPT aside, not discarded.
        public KeptValeRow KeepVale(HabitatRow h, string why)
        {
            lock (Gate)
            {
                // Without vale bytes there is nothing to keep and null is returned.
                if (h == null || h.ValeGz == null) return null;
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                string deed = Clean(h.DeedId, 24);
                string id = deed + "-" + Base36(now);   // event-stamped
                // Same-millisecond collisions take suffixes -2, -3 and so on until the id is free.
                for (int reroll = 2; _db.Find<KeptValeRow>(id) != null; reroll++) id = deed + "-" + Base36(now) + "-" + reroll;
                // Reasons are cut to 200 characters.
                string reason = why ?? ""; if (reason.Length > 200) reason = reason.Substring(0, 200);
                var kept = new KeptValeRow { Id = id, DeedId = deed, WorldSeed = h.WorldSeed ?? "", Theme = h.Theme ?? "",
                    LayoutGz = h.LayoutGz, Roster = h.Roster ?? "", ValeGz = h.ValeGz, ValeSha = h.ValeSha ?? "",
                    SavedAt = h.SavedAt, KeptAt = now, Why = reason };
                _db.Insert(kept);
                string lived = h.ValeSha ?? "";
                Log("[ARCHIVE] the vale " + deed + " was KEPT aside as " + id + " (" + h.ValeGz.Length + " B gz, sha " + lived.Substring(0, Math.Min(12, lived.Length)) + ") -- " + reason);
                return kept;
            }
        }
        public List<KeptValeRow> KeptVales()
        {
            lock (Gate) return _db.Table<KeptValeRow>().OrderByDescending(k => k.KeptAt).ToList();
        }

        // The sync's write: holds the Gate across the read-compare-write window, so the vale is only replaced
        // when it still carries the sha the sync read; a refusal changes nothing.
        public string ReplaceVale(HabitatRow incoming, string seenSha, string why, out KeptValeRow kept)
        {
            kept = null;
            if (incoming == null || string.IsNullOrEmpty(incoming.DeedId)) return "no vale to write";
            KeptValeRow keptRow = null;
            string refused = null;
            lock (Gate)
            {
                _db.RunInTransaction(() =>
                {
                    // The compare runs inside the transaction and the lock, so no other write can
                    // land between the read and the replace.
                    HabitatRow now = _db.Find<HabitatRow>(Clean(incoming.DeedId, 24));
                    // A missing vale and a null sha both read as "", matching a null or empty
                    // seenSha.
                    string nowSha = (now == null ? "" : now.ValeSha) ?? "";
                    if (nowSha != (seenSha ?? ""))
                    {
                        refused = "the vale changed since the sync read it (" + (nowSha.Length > 0 ? nowSha.Substring(0, Math.Min(12, nowSha.Length)) : "none") + ")";
                        return;
                    }
                    // The replaced vale is kept inside the same transaction, so it commits or
                    // rolls back with the new one.
                    if (now != null && now.ValeGz != null) keptRow = KeepVale(now, why);
                    incoming.SavedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    _db.InsertOrReplace(incoming);
                });
            }
            kept = keptRow;
            // Null means written; any text is the refusal, and a refusal writes nothing.
            return refused;
        }

        // ----- byte helpers -----
        public static byte[] Gzip(string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text ?? "");
            using (MemoryStream ms = new MemoryStream())
            {
                // The gzip stream is disposed before ToArray so its footer is flushed, and
                // leaveOpen keeps the memory stream readable afterwards.
                using (GZipStream gz = new GZipStream(ms, CompressionLevel.Fastest, true)) gz.Write(b, 0, b.Length);
                return ms.ToArray();
            }
        }
        public static string Gunzip(byte[] gz) { return gz != null ? Unzip(gz) : null; }
        /// <summary>
        /// Null hashes the same as an empty string.
        /// </summary>
        public static string Sha256Hex(string text) { return Sha(Encoding.UTF8.GetBytes(text ?? "")); }
    }
}

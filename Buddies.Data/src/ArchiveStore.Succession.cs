/*
 * Moves buddies into and through the archive's genome-based life: importing backed-up genome rows,
 * admitting children and founders, carrying old lives over to the new species, and reading the
 * wall board. Genome rows are proven before they are written and go through PutGenome, mostly
 * inside a SQLite transaction together with the entity and vault rows they belong with; the
 * _genomeHeld set is updated after the write. The succession runs in two steps: SuccessionPending
 * lists the ids still to be founded, after a once-per-edition sweep of older genome rows, and
 * UpgradeOne then founds each one. UpgradeOne keeps a classic life as a fossil and turns an ended
 * life into a memorial. RefoundAtRead does the same for one life at load time after setting the
 * old life aside. Most public members take Gate and call each other while holding it, which works
 * because a C# lock can be re-entered on the same thread.
 */
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data.Market;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SQLite;

namespace Buddies.Data
{
    /// <summary>The archive: a SQLite database holding every buddy it has learnt about,
    /// once. The entity row holds the identity headers and a pointer to the gzipped life.</summary>
    public sealed partial class ArchiveStore : System.IDisposable
    {
        /// <summary>
        /// Returns how many new genome rows were written. A row is accepted only after ProveGenome
        /// checks it against its id, its hash and its parents. An id already held with the same
        /// hash counts as accepted but not as added, and one held with a different hash is never
        /// overwritten. Every id still refused at the end gets one warning with its last reason.
        /// </summary>
        int ImportGenomesLocked(BackupGenome[] rows)
        {
            // Genomes accepted during this import, keyed by the trimmed lowercase id, so a child
            // later in the file can find a parent written earlier in this run.
            var proven = new Dictionary<string, DiploidGenome>(System.StringComparer.Ordinal);
            // Parent lookup handed to ProveGenome: an empty id gives null, otherwise this import's
            // accepted genomes are searched first and GenomeOf is the fallback.
            System.Func<string, DiploidGenome> parent = pid =>
            {
                if (string.IsNullOrEmpty(pid)) return null;
                DiploidGenome p;
                return proven.TryGetValue(Rng.NormHex(pid), out p) ? p : GenomeOf(pid);
            };
            // Null rows are dropped and at most 20000 rows are looked at; rows beyond that are
            // ignored without a warning, though the log still reports the full file length.
            var work = rows.Where(r => r != null).Take(20000).ToList();
            int added = 0;
            // Last refusal reason per id. An entry is removed once its id is written or found
            // already held with the same content, so only ids still refused at the end are
            // reported; several bad rows sharing one id leave a single entry.
            var last = new Dictionary<string, string>(System.StringComparer.Ordinal);
            // Two passes let a child that comes before its parent in the file be proven: on the
            // first pass it is set aside on a lineage refusal, and by the second its parent may
            // have been accepted. Deferred rows keep their order, and a lineage refusal on the
            // second pass is final.
            for (int pass = 0; pass < 2 && work.Count > 0; pass++)
            {
                var next = new List<BackupGenome>();
                foreach (var row in work)
                {
                    // Ids are trimmed and lowercased before the 64-hex check, so upper- and
                    // lowercase copies of an id name the same row.
                    var fid = (row.id ?? "").Trim().ToLowerInvariant();
                    if (!IsHex64(fid)) { last[fid] = "not an id"; continue; }
                    byte[] block;
                    // A block that is not valid base64 refuses the row; a null block is treated as
                    // empty rather than thrown on.
                    try { block = System.Convert.FromBase64String(row.block ?? ""); }
                    catch { last[fid] = "unreadable"; continue; }
                    // An already-held id is never rewritten: a matching hash makes it usable as a
                    // parent for the rest of the import, and a different hash is refused.
                    var held = _db.Find<GenomeRow>(fid);
                    if (held != null)
                    {
                        if (held.Hash != (row.hash ?? "")) last[fid] = "held here with another content -- never replaced";
                        else { last.Remove(fid); var g0 = GenomeOf(fid); if (g0 != null) proven[fid] = g0; }
                        continue;
                    }
                    DiploidGenome g;
                    var why = ProveGenome(block, fid, row.hash, parent, out g);
                    // Only this exact lineage reason defers a row, and only on pass 0; any other
                    // reason refuses it at once.
                    if (why == "lineage (a parent's genome is not held)" && pass == 0) { next.Add(row); continue; }
                    if (why != null) { last[fid] = why; continue; }
                    var gr = GenomeRowOf(g);
                    // Each accepted genome is committed in its own transaction before the next row
                    // is examined.
                    _db.RunInTransaction(() => PutGenome(g, gr));
                    proven[fid] = g;
                    _genomeHeld.Add(fid);
                    last.Remove(fid);
                    added++;
                }
                work = next;
            }
            // Ids shorter than 12 characters, including the empty one from a missing id, are shown
            // whole.
            foreach (var kv in last) Warnings.Add("IMPORT: genome " + (kv.Key.Length >= 12 ? kv.Key.Substring(0, 12) : kv.Key) + " refused (" + kv.Value + ")");
            // Nothing is logged when nothing was written and nothing refused, for example when
            // every row was already held with matching content.
            if (added > 0 || last.Count > 0)
                Log("[ARCHIVE] import: " + added + " genome rows written, " + last.Count + " refused (" + rows.Length + " in the file)");
            return added;
        }

        /// <summary>
        /// Writes a live buddy's genome row unless its id is already in _genomeHeld. The id is
        /// normalised first, so the cache check uses the same form as TakeChild. Sims that are null
        /// or have no diploid genome are ignored.
        /// </summary>
        void EnsureGenome(Sim sim)
        {
            if (sim == null || sim.Diploid == null) return;
            var hex = Rng.NormHex(sim.Diploid.Id);
            if (_genomeHeld.Contains(hex)) return;
            PutGenome(sim.Diploid, null);
            _genomeHeld.Add(hex);
        }

        public int BornSlots
        {
            // The count is kept as a pref string. A missing or unparseable value reads as 0, and a
            // negative one is clamped to 0; for example, "-3" gives 0.
            get { lock (Gate) { int n; return int.TryParse(Pref(BornSlotsPref, "0"), out n) ? System.Math.Max(0, n) : 0; } }
        }

        /// <summary>A child born on this device enters the archive as a resident with its own slot.</summary>
        public EntityRow AddBorn(Sim child) { return TakeChild(child, "born", "resident", 0d, null); }

        /// <summary>The one door through which a child enters the archive as a life: one entity
        /// per child, guarded by the lineage guard, its genome written in the same transaction.
        /// Throws if the child is not legal.</summary>
        EntityRow TakeChild(Sim child, string provenance, string status, double bond, string name, bool bornSlot = true)
        {
            // A child is a diploid life with a birth record; founders have no birth record and are
            // refused here.
            if (child == null || child.Diploid == null || child.Diploid.Birth == null)
                throw new ArgumentException("AddBorn: not a child (a species life with a birth record)");
            // The normalised id is both the entity key and the genome key, and VaultKey is derived
            // from it.
            var id = Rng.NormHex(child.Diploid.Id);
            lock (Gate)
            {
                // Taking the same child twice returns the stored row unchanged, with no guard
                // check, no new slot and no write.
                var existing = _db.Find<EntityRow>(id);
                if (existing != null) return existing;
                string refusal;
                // The lineage guard runs before anything is written; a refusal throws, so nothing
                // is stored.
                if (!Guard(child, id, out refusal))
                    throw new InvalidOperationException("lineage guard: the child " + id.Substring(0, 12) + " is refused -- " + refusal);
                // The carrier's archive row, if held, supplies a name to Identity.ChildName; a
                // carrier not in the archive passes null.
                var carrier = _db.Find<EntityRow>(Rng.NormHex(child.Diploid.Birth.CarrierId));
                // Bond is clamped to 0..1 with NaN treated as 0; for example, 1.7 stores 1. An
                // invalid or absent name falls back to the derived child name.
                var row = new EntityRow
                {
                    Id = id,
                    Name = CleanName(name) ?? Identity.ChildName(id, carrier != null ? carrier.Name : null),
                    Rarity = "",
                    Classification = "",
                    FormFactor = "",
                    Provenance = Clean(provenance, 24),
                    Status = status,
                    Bond = Math.Max(0d, Math.Min(1d, double.IsNaN(bond) ? 0d : bond)),
                    AddedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    VaultKey = "v:" + id,
                };
                // The identity headers on the entity row come from the child itself.
                Identity.Headers(row, child);
                var pack = Pack(row.VaultKey, child);
                var gr = GenomeRowOf(child.Diploid);
                // The new slot count is computed before the transaction, and BornSlots re-enters
                // Gate. Children admitted from a genome pass bornSlot false and leave the count as
                // it is.
                int born = BornSlots + (bornSlot ? 1 : 0);
                // The entity, the vault pack, the genome row and the slot count commit together or
                // not at all.
                _db.RunInTransaction(() =>
                {
                    _db.Insert(row);
                    _db.InsertOrReplace(pack);
                    PutGenome(child.Diploid, gr);
                    if (bornSlot) SetPref(BornSlotsPref, born.ToString());
                });
                // The held-genome cache is updated only after the transaction has run.
                _genomeHeld.Add(id);
                CustodyOfBirth(row, child);
                Log("[ARCHIVE] " + (status == "resident" ? "born " : "child taken in (" + row.Provenance + ") ") + id.Substring(0, 12) + " " + row.Name
                    + " (GEN " + child.Diploid.Generation + ", carrier " + child.Diploid.Birth.CarrierId.Substring(0, 12)
                    + ", sire " + child.Diploid.Birth.SireId.Substring(0, 12) + ") -- its own slot (capacity " + Capacity + ")");
                return row;
            }
        }

        /// <summary>Admits a buddy from a held genome (or the given life): a founder through
        /// AddEntity, a child through TakeChild.</summary>
        public EntityRow AdmitFromGenome(string id, string provenance, string name, Buddies.Evolution.Organism.Sim given = null)
        {
            var g = given != null ? given.Diploid : GenomeOf(id);
            if (g == null) return null;
            var sim = given ?? Buddies.Evolution.Organism.DiploidLife.FirstExecution(Buddies.Evolution.Organism.DiploidLife.NewSim(g.DeepClone()));
            if (g.Birth == null) return AddEntity(id, provenance, sim, true);
            lock (Gate) return TakeChild(sim, provenance, "archived", 0d, name, false);
        }

        /// <summary>
        /// Accepts only 2 to 24 ASCII letters. For example, "Mo" passes, while "Jo-Jo" or a name
        /// with an accented letter gives null, so the caller falls back to a derived name.
        /// </summary>
        static string CleanName(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length < 2 || s.Length > 24) return null;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))) return null;
            }
            return s;
        }

        /// <summary>THE SUCCESSION: the buddies still waiting to be founded as the new species.
        /// Once per edition, genome rows of an older edition are removed (their buddies are
        /// founded fresh); unreadable ones are kept exactly as they are and reported.</summary>
        public List<string> SuccessionPending()
        {
            // Without a species slot, nothing is pending and neither the sweep nor the scan runs.
            var pending = new List<string>();
            if (!SpeciesSlot) return pending;
            // Unreadable-genome reports are collected under the lock and raised after it is
            // released.
            List<string> unread = null;
            lock (Gate)
            {
                // The edition sweep runs once. The pref is set after the loop whether or not
                // unreadable rows were found, so they are reported only on that run.
                if (Pref(EditionPref, "") != EditionDone)
                {
                    int removed = 0;
                    // The same stored/reason pair is passed out on every iteration. Classify is
                    // relied on to overwrite both, and a stale reason could otherwise carry into
                    // the next row's warning.
                    GenomeStored stored = default(GenomeStored);
                    string reason = null;
                    foreach (var g in _db.Query<GenomeRow>("select * from genomes"))
                    {
                        DiploidCodec.Classify(g.Block, out stored, out reason);
                        // Rows of an older edition are deleted from the table and from both
                        // caches. Their entities then show up below as having no genome row and
                        // are founded fresh.
                        if (DiploidCodec.Refound(stored))
                        {
                            _db.Delete<GenomeRow>(g.Id);
                            _genomes.Remove(g.Id);
                            _genomeHeld.Remove(g.Id);
                            removed++;
                        }
                        else if (stored != GenomeStored.Current)
                        {
                            // A row that is neither to be founded fresh nor current is left
                            // untouched and only reported.
                            if (unread == null) unread = new List<string>();
                            var gid = g.Id ?? "";
                            unread.Add("GENOME " + gid.Substring(0, Math.Min(12, gid.Length)) + ": " + (reason ?? "no genome block") + " -- KEPT exactly as it is (never founded fresh)");
                        }
                    }
                    SetPref(EditionPref, EditionDone);
                    if (removed > 0)
                        Log("[ARCHIVE] THE RE-FOUNDING: " + removed + " genome rows of an older edition removed -- their buddies are founded fresh as edition 3");
                }
                // First pending group: entities with no genome row, oldest first, with the id as
                // tie-breaker.
                pending.AddRange(_db.QueryScalars<string>("select e.Id from entities e left join genomes g on g.Id = e.Id where g.Id is null order by e.AddedAt, e.Id"));
                // Second group: entities that do have a genome row but whose stored life text
                // never mentions "diploid", so it cannot overlap the first group. The scan is
                // marked done only when it finds none, so it repeats on each call while any
                // remain.
                if (Pref(ScanPref, "") != ScanDone)
                {
                    int classic = 0;
                    foreach (var e in _db.Query<EntityRow>("select e.* from entities e join genomes g on g.Id = e.Id order by e.AddedAt, e.Id"))
                    {
                        var vault = _db.Find<VaultRow>(e.VaultKey);
                        // A missing vault, a missing blob or a blob that fails to unzip is skipped
                        // rather than listed, and does not stop the scan from being marked done.
                        if (vault == null || vault.Gz == null) continue;
                        string json;
                        try { json = Unzip(vault.Gz); }
                        catch (Exception) { continue; }
                        if (json.IndexOf("\"diploid\"", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            pending.Add(e.Id);
                            classic++;
                        }
                    }
                    if (classic == 0) SetPref(ScanPref, ScanDone);
                    else Log("[ARCHIVE] SUCCESSION: " + classic + " buddies hold a genome row but still a CLASSIC life -- pending");
                }
            }
            // One alert covers all unreadable rows, with a singular or plural message.
            if (unread != null)
            {
                foreach (var w in unread)
                {
                    Warnings.Add(w);
                    Log("[ARCHIVE] " + w);
                }
                ArchiveAlerts.Raise(unread.Count + (unread.Count == 1 ? " GENOME COULD NOT BE READ" : " GENOMES COULD NOT BE READ") + " - kept exactly as they are, nothing founded fresh");
            }
            return pending;
        }

        /// <summary>
        /// Picks the new life's bio age so it lands in the same one-of-seven life-stage band the
        /// classic life was in, keeping the classic fraction of life where the band allows. Band s
        /// runs from ceil(s*L/7) to ceil((s+1)*L/7)-1. Example: L=700, stage 2 and frac 0.1 give
        /// 70, which is clamped up to 200 (band 200..299). If now is 250, still in stage 2, then
        /// 250 is returned, so the age never moves backward within the stage. A lifespan of 0 or
        /// less returns now.
        /// </summary>
        public static long FounderAge(int stage, double frac, long lifespan, long now)
        {
            if (lifespan <= 0) return now;
            long age = (long)System.Math.Floor(frac * lifespan);
            long lo = (long)System.Math.Ceiling((double)stage * lifespan / 7.0);
            long hi = (long)System.Math.Ceiling((double)(stage + 1) * lifespan / 7.0) - 1;
            if (age < lo) age = lo;
            if (age > hi) age = hi;
            if (age < now && (int)System.Math.Floor((double)now / lifespan * 7.0) == stage) age = now;
            return age;
        }

        /// <summary>
        /// Discards the founded life and otherwise behaves as the overload below.
        /// </summary>
        public SuccessionStep UpgradeOne(EntityRow row, out string why)
        {
            Sim upgraded;
            return UpgradeOne(row, out why, out upgraded);
        }

        /// <summary>
        /// Passes no server hash, so the founder is built without any server comparison.
        /// </summary>
        public SuccessionStep UpgradeOne(EntityRow row, out string why, out Sim upgraded)
        {
            return UpgradeOne(row, null, out why, out upgraded);
        }

        /// <summary>Founds one buddy as the new species from its genome. A classic life is kept
        /// as a fossil; an ended life (or a founder that fails its check) becomes a memorial.
        /// A server hash that differs from the phone's founder leaves the buddy as it was.</summary>
        public SuccessionStep UpgradeOne(EntityRow row, string serverHash, out string why, out Sim upgraded)
        {
            why = null;
            upgraded = null;
            // A null row is reported as skipped, not failed.
            if (row == null)
            {
                why = "no such buddy";
                return SuccessionStep.Skipped;
            }
            string id = row.Id;
            Sim classic = null;
            bool ended = false;
            bool refound = false;
            string cause = null;
            string memorial = null;
            VaultRow vault;
            // Only this read holds Gate. Building the founder runs unlocked, and the transaction
            // below re-reads the vault to catch a change in between.
            lock (Gate) vault = _db.Find<VaultRow>(row.VaultKey);
            if (vault != null && vault.Gz != null)
            {
                string json = null;
                try
                {
                    json = Unzip(vault.Gz);
                    // The classic life is trusted only when the SHA of the unzipped text matches
                    // the stored one; a mismatch or any parse error leaves classic null.
                    if (Sha(Encoding.UTF8.GetBytes(json)) == vault.Sha) classic = Serialize.FromJson(json);
                }
                catch (Exception) { classic = null; }
                // A life that did not parse, or parsed without a diploid genome, is checked for a
                // diploid field to see whether it is an older-edition species life.
                if (json != null && (classic == null || classic.Diploid == null))
                {
                    JObj obj = null;
                    try { obj = Json.Parse(json) as JObj; }
                    catch (Exception) { obj = null; }
                    // Uses the parsed field when the text is a JSON object, and otherwise a plain
                    // text search for the key.
                    bool hasDiploid = obj != null
                        ? obj["diploid"] != Json.Undefined && obj["diploid"] != null
                        : json.IndexOf("\"diploid\"", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (hasDiploid)
                    {
                        // These defaults are kept when the JSON did not parse as an object and the
                        // key was found only by text search.
                        GenomeStored stored = GenomeStored.Damaged;
                        string reason = "its life could not be read";
                        if (obj != null) DiploidCodec.Classify(obj["diploid"] as string, out stored, out reason);
                        // A diploid key whose value is not a string classifies as Absent and is
                        // treated as damaged instead.
                        if (obj != null && stored == GenomeStored.Absent)
                        {
                            stored = GenomeStored.Damaged;
                            reason = "its genome is damaged (not a text)";
                        }
                        // A genome that is not to be founded fresh fails with a warning and leaves
                        // the life untouched. Current here means the genome itself is fine but the
                        // life failed to load.
                        if (!DiploidCodec.Refound(stored))
                        {
                            why = (stored == GenomeStored.Current ? "its life could not be read" : reason) + " -- KEPT exactly as it is, not founded fresh";
                            string warning = "SUCCESSION " + id.Substring(0, 12) + " " + BuddyName.Shown(row) + ": " + why;
                            Warnings.Add(warning);
                            Log("[ARCHIVE] " + warning);
                            return SuccessionStep.Failed;
                        }
                        // An older-edition life is not kept as a classic life, so no fossil is
                        // made and no age is carried over. Its alive flag decides whether it
                        // becomes a memorial, with deathCause, or else "ended", as the cause.
                        classic = null;
                        refound = true;
                        if (obj != null && obj["alive"] is bool && !(bool)obj["alive"])
                        {
                            ended = true;
                            cause = obj["deathCause"] as string ?? "ended";
                        }
                    }
                }
                // Any other unreadable life fails without a warning.
                if (classic == null && !refound)
                {
                    why = "its life could not be read -- left as it is (the archive keeps it on its next load)";
                    return SuccessionStep.Failed;
                }
                string refusal;
                // A classic life must pass the guard under its archive id before anything is done
                // with it.
                if (classic != null && !Guard(classic, id, out refusal))
                {
                    why = "graft guard - " + refusal;
                    return SuccessionStep.Failed;
                }
                // A classic life that is already a species life is not founded again. Only its
                // missing genome row is written, when PutGenome reports a write, and the step
                // counts as skipped.
                if (classic != null && classic.Diploid != null)
                {
                    try
                    {
                        lock (Gate)
                        {
                            if (PutGenome(classic.Diploid, null))
                            {
                                _genomeHeld.Add(id);
                                why = "a species life whose genome row was missing -- the row written";
                                Log("[ARCHIVE] SUCCESSION " + id.Substring(0, 12) + " " + row.Name + " -- " + why);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        why = "its genome row could not be written (" + ex.Message + ")";
                        return SuccessionStep.Failed;
                    }
                    if (why == null) why = "already the new species";
                    return SuccessionStep.Skipped;
                }
                // A dead classic life becomes a memorial of the new species, carrying its own
                // death cause.
                if (classic != null && !classic.Alive)
                {
                    ended = true;
                    cause = classic.DeathCause ?? "ended";
                }
            }
            // The founder genome is built from the buddy's id. When no vault or blob existed,
            // control reaches here with no classic life and the buddy is simply founded.
            var genome = Founders.Build(id, false, true, true, true, true);
            // A null serverHash skips the comparison. A non-empty mismatch fails and leaves the
            // buddy unchanged. An empty hash means the server holds no founder, so the local
            // founder is used with a warning and an alert.
            if (serverHash != null && Breeding.GenomeHash(genome) != serverHash)
            {
                if (serverHash.Length > 0)
                {
                    why = "the server's founder is not the phone's (genome hash differs) -- it stays as it was";
                    string warning = "SUCCESSION " + id.Substring(0, 12) + " " + BuddyName.Shown(row) + ": " + why;
                    Warnings.Add(warning);
                    Log("[ARCHIVE] " + warning);
                    return SuccessionStep.Failed;
                }
                string note = "SUCCESSION " + id.Substring(0, 12) + " " + BuddyName.Shown(row) + ": the server holds no founder row for it -- founded on this phone; the next sync asks the server again";
                Warnings.Add(note);
                Log("[ARCHIVE] " + note);
                ArchiveAlerts.Raise("THE SERVER HOLDS NO FOUNDER FOR " + BuddyName.Upper(row) + " - founded on this phone; the next sync asks again");
            }
            Sim life;
            if (!ended)
            {
                // A founder that fails its viability check is not dropped: it becomes a memorial,
                // with the check code as its cause.
                var check = Viability.Check(genome);
                if (check.Ok && check.Life != null)
                {
                    life = check.Life;
                }
                else
                {
                    ended = true;
                    cause = "failed its check: " + check.Code;
                    memorial = "its founder failed its check (" + (check.Reason ?? check.Code.ToString()) + ") -- a memorial of the new species, the classic life kept as its fossil";
                    string warning = "SUCCESSION " + id.Substring(0, 12) + " " + BuddyName.Shown(row) + ": " + memorial;
                    Warnings.Add(warning);
                    Log("[ARCHIVE] " + warning);
                    ArchiveAlerts.Raise("THE SUCCESSION MADE " + BuddyName.Upper(row) + " A MEMORIAL - its founder failed its check; the old life is kept as a fossil");
                    life = null;
                }
            }
            else
            {
                life = null;
            }
            // A memorial is a fresh life of the founder genome run through Step.Die, with the
            // cause cut to 48 characters. A failure here fails the whole step before anything is
            // written.
            if (ended)
            {
                if (memorial == null) memorial = "its classic life had ended -- a memorial of the new species, the classic life kept as its fossil";
                try
                {
                    life = DiploidLife.NewSim(genome);
                    Step.Die(life, Clean(cause, 48));
                }
                catch (Exception ex)
                {
                    why = "its memorial could not be made (" + ex.GetType().Name + " " + ex.Message + ")";
                    return SuccessionStep.Failed;
                }
            }
            // For a living founder, a first log entry at time 0 is replaced with a firstExecution
            // entry recording the recovery.
            if (!ended && life.LifeLog.Count > 0 && life.LifeLog[0].T == 0L)
                life.LifeLog[0] = new LifeLogEntry { T = 0L, Kind = "firstExecution", Note = "first execution -- recovered from a scanned seed" };
            // The classic life's progress carries over: its bio clock over its lifespan, capped at
            // 1, goes through FounderAge. The stage index is then set to the classic one if it
            // differs.
            if (classic != null && !ended)
            {
                double frac = classic.Lifespan > 0 ? Math.Min(1d, (double)classic.Clocks.Bio / classic.Lifespan) : 0d;
                long age = FounderAge(classic.LifeStageIdx, frac, life.Lifespan, life.Clocks.Bio);
                Buddies.Evolution.Organism.Body.SetAge(life, age);
                if (life.LifeStageIdx != classic.LifeStageIdx) life.LifeStageIdx = classic.LifeStageIdx;
            }
            // Bond 0..1 maps to 0..255 using Math.Round's default to-even rounding; for example,
            // 0.5 gives 127.5, which rounds to 128. It is applied only to a living life and only
            // when above 0.
            int bond = (int)Math.Round(Math.Max(0d, Math.Min(1d, row.Bond)) * 255d);
            if (bond > 0 && !ended) Link.LifeOf(life).OperatorBond = bond;
            string illegal;
            // The final life, living or memorial, must pass the guard before any write.
            if (!Guard(life, id, out illegal))
            {
                why = "the founder is not legal - " + illegal;
                return SuccessionStep.Failed;
            }
            // The headers, pack and genome row are built before the transaction, so the
            // transaction itself only checks and writes.
            Identity.Headers(row, life);
            VaultRow pack = Pack(row.VaultKey, life);
            GenomeRow gr = GenomeRowOf(life.Diploid);
            EchoRow fossil = null;
            // The fossil keeps the classic life's original compressed bytes and SHA; vault is
            // always set here, since classic is only ever read from a vault. It also stores a
            // summary: milestones counted, words whose count is above 0, and the last non-empty
            // log note. Its id is the first 10 id characters plus "-fossil", so a later fossil for
            // the same buddy replaces it.
            if (classic != null)
            {
                int firsts = 0;
                string lastNote = "";
                if (classic.LifeLog != null)
                {
                    foreach (var entry in classic.LifeLog)
                    {
                        if (entry.Kind == "milestone") firsts++;
                        if (!string.IsNullOrEmpty(entry.Note)) lastNote = entry.Note;
                    }
                }
                int words = 0;
                if (classic.WordsLedger != null)
                {
                    foreach (var slot in classic.WordsLedger)
                        if (slot != null && slot.N > 0) words++;
                }
                fossil = new EchoRow
                {
                    Id = id.Substring(0, 10) + "-fossil",
                    Seed = id,
                    At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    Reason = "classic",
                    Name = row.Name,
                    Stage = classic.LifeStageIdx >= 0 && classic.LifeStageIdx < Norvanor.LIFE_STAGES.Length ? Norvanor.LIFE_STAGES[classic.LifeStageIdx] : "",
                    Cause = ended && classic.DeathCause != null ? classic.DeathCause : "the classic life -- kept as a fossil when its seed was founded as the new species",
                    Bio = classic.Clocks.Bio,
                    Days = classic.Days,
                    Heard = classic.HeardTotal,
                    Words = words,
                    Firsts = firsts,
                    LastNote = Clean(lastNote, 80),
                    Gz = vault.Gz,
                    Sha = vault.Sha,
                };
            }
            string refused = null;
            lock (Gate)
            {
                // This check runs inside the transaction. If the vault's SHA or presence changed
                // since the read, or the genome row now holds a founder with another hash, the
                // lambda returns before writing anything and the reason is reported.
                _db.RunInTransaction(() =>
                {
                    var current = _db.Find<VaultRow>(row.VaultKey);
                    if ((current == null) != (vault == null) || (current != null && current.Sha != vault.Sha))
                    {
                        refused = "its life changed while it was upgraded -- left for the next run";
                        return;
                    }
                    var heldGenome = _db.Find<GenomeRow>(id);
                    if (heldGenome != null && heldGenome.Hash != gr.Hash)
                    {
                        var heldHash = heldGenome.Hash ?? "";
                        refused = "its genome row holds another founder (" + heldHash.Substring(0, Math.Min(12, heldHash.Length)) + ") -- left as it is";
                        return;
                    }
                    // The fossil, the new vault pack, the genome row and the updated entity row
                    // commit together.
                    if (fossil != null) _db.InsertOrReplace(fossil);
                    _db.InsertOrReplace(pack);
                    PutGenome(life.Diploid, gr);
                    _db.Update(row);
                });
                if (refused == null) _genomeHeld.Add(id);
            }
            if (refused != null)
            {
                why = refused;
                return SuccessionStep.Failed;
            }
            // The stage index is clamped to 0..7 before the stage is named.
            if (refound && !ended)
                why = "founded fresh as edition 3 (THE RE-FOUNDING)";
            else
                why = ended ? memorial : "founded as the new species (" + Norvanor.LIFE_STAGES[Math.Max(0, Math.Min(7, life.LifeStageIdx))] + ")"
                    + (fossil != null ? ", the classic life kept as fossil " + fossil.Id : "");
            Log("[ARCHIVE] SUCCESSION " + id.Substring(0, 12) + " " + row.Name + " -- " + why);
            // The founded life is handed out only on Upgraded.
            upgraded = life;
            return SuccessionStep.Upgraded;
        }

        /// <summary>THE RE-FOUNDING at the read: a life whose genome is of an older edition is
        /// kept aside as a kept life and founded again for this version. Null when it is not
        /// such a life or could not be founded again.</summary>
        Sim RefoundAtRead(EntityRow row, VaultRow v, string json)
        {
            // Label for the logs: the first 12 id characters and the name.
            string label = row.Id.Substring(0, Math.Min(12, row.Id.Length)) + " " + row.Name;
            try
            {
                var obj = Json.Parse(json) as JObj;
                if (obj == null) return null;
                // Only a life whose diploid field is present and classifies as to be founded fresh
                // is handled; anything else returns null without touching the archive.
                object diploid = obj["diploid"];
                if (diploid == Json.Undefined || diploid == null) return null;
                GenomeStored stored = default(GenomeStored);
                string reason = null;
                DiploidCodec.Classify(diploid as string, out stored, out reason);
                if (!DiploidCodec.Refound(stored)) return null;
                // An older-edition genome row for the same id is removed first. Otherwise
                // UpgradeOne would find a row with another hash and refuse the new founder.
                var held = _db.Find<GenomeRow>(row.Id);
                if (held != null)
                {
                    GenomeStored heldStored = default(GenomeStored);
                    string heldReason = null;
                    DiploidCodec.Classify(held.Block, out heldStored, out heldReason);
                    if (DiploidCodec.Refound(heldStored))
                    {
                        _db.Delete<GenomeRow>(held.Id);
                        _genomes.Remove(held.Id);
                        _genomeHeld.Remove(held.Id);
                    }
                }
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The old life is set aside before the upgrade and stays even if founding fails.
                // Its id ends in the current time in base 36, so each call makes a distinct row
                // unless two fall in the same millisecond.
                var kept = new KeptLifeRow
                {
                    Id = row.Id.Substring(0, 10) + "-" + Base36(now),
                    Seed = row.Id,
                    At = now,
                    Why = "older draft (THE RE-FOUNDING)",
                    Gz = v.Gz,
                    Sha = v.Sha ?? "",
                    JsonBytes = v.JsonBytes,
                    Bio = v.Bio,
                    Alive = v.Alive,
                    SavedAt = v.SavedAt,
                };
                _db.InsertOrReplace(kept);
                string why;
                Sim life;
                // No server hash is passed, so the founder is built locally without comparison.
                var step = UpgradeOne(row, null, out why, out life);
                if (step != SuccessionStep.Upgraded || life == null)
                {
                    Log("[ARCHIVE] THE RE-FOUNDING at the read: " + label + " was NOT founded again (" + step + ": " + why + ") -- the archive keeps it the old way");
                    return null;
                }
                Log("[ARCHIVE] THE RE-FOUNDING at the read: " + label + " founded again for this version (" + why + "); the old life KEPT aside (" + kept.Id + ")");
                // The alert wording depends on whether the founded life is alive or a memorial.
                ArchiveAlerts.Say(BuddyName.Upper(row) + (life.Alive ? " WAS FOUNDED AGAIN FOR THIS VERSION - its old life is kept" : " IS REMEMBERED IN THIS VERSION - its life had ended"));
                return life;
            }
            catch (Exception ex)
            {
                // Any exception is logged and null is returned, so the caller reads the life the
                // old way.
                Log("[ARCHIVE] THE RE-FOUNDING at the read: " + label + " could not be founded again (" + ex.GetType().Name + ": " + ex.Message + ") -- the archive keeps it the old way");
                return null;
            }
        }

        public List<EchoRow> EchoesOfReason(string reason)
        {
            // Returns every echo with exactly this reason, such as "classic" for the fossils made
            // by UpgradeOne.
            lock (Gate) return _db.Table<EchoRow>().Where(e => e.Reason == reason).ToList();
        }

        void EnsureWallTables()
        {
            // The flag is set only outside a transaction, so a table created inside one that could
            // still roll back is created again on the next call.
            if (_wallReady) return;
            _db.CreateTable<WallSlotRow>(CreateFlags.None);
            if (!_db.IsInTransaction) _wallReady = true;
        }

        static long WallNow()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        bool PieceHeld(string id)
        {
            // A piece counts as held if this archive owns it or the wardrobe marks it free.
            return OwnsPiece(id) || Wardrobe.IsFree(id);
        }

        /// <summary>THE WALL: slot key -> buddy id, only well-formed slots and ids.</summary>
        public Dictionary<string, string> WallSlots()
        {
            lock (Gate)
            {
                // Slots whose key or buddy id is malformed are left out; a later row with the same
                // key overwrites an earlier one.
                EnsureWallTables();
                var slots = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var slot in _db.Table<WallSlotRow>())
                {
                    if (WallRules.IsSlotKey(slot.Key) && IsHex64(slot.Seed)) slots[slot.Key] = slot.Seed;
                }
                return slots;
            }
        }

        public bool WallClaimed(string id)
        {
            // A reward counts as claimed when its pref holds any non-empty value; a null or empty
            // id is never claimed.
            lock (Gate) return !string.IsNullOrEmpty(id) && Pref(WallClaimPrefix + id, "") != "";
        }

        /// <summary>The wall as this device holds it: slots, grades, counts, rewards and the
        /// rewards already claimed.</summary>
        public WallBoard Wall(long nowMs)
        {
            // Builds the board under one lock. Each distinct buddy on the wall is graded once,
            // from whether it is held, when it was added and its battle count (0 with no record);
            // counts, rewards and the claimed rewards follow from the slots and grades.
            lock (Gate)
            {
                var board = new WallBoard();
                foreach (var kv in WallSlots()) board.Slots[kv.Key] = kv.Value;
                var entities = new Dictionary<string, EntityRow>(StringComparer.Ordinal);
                foreach (var entity in _db.Table<EntityRow>()) entities[entity.Id] = entity;
                var recs = BattleRecs();
                foreach (var seed in new HashSet<string>(board.Slots.Values))
                {
                    EntityRow entity;
                    BattleRecRow rec;
                    bool held = entities.TryGetValue(seed, out entity);
                    recs.TryGetValue(seed, out rec);
                    board.Grades[seed] = WallRules.GradeOf(held, held ? entity.AddedAt : 0L, rec != null ? rec.Battles : 0, nowMs);
                }
                board.Counts = WallRules.Count(board.Slots, board.GradeOf);
                board.Rewards = WallRules.Rewards(board.Counts);
                // Claimed rewards are found by scanning pref keys; only valid reward ids with a
                // non-empty value count.
                foreach (var key in _db.QueryScalars<string>("select Key from prefs where Key like 'wallcl:%'"))
                {
                    var rewardId = key.Substring(WallClaimPrefix.Length);
                    if (WallRules.IsRewardId(rewardId) && Pref(key, "") != "") board.Claimed.Add(rewardId);
                }
                return board;
            }
        }

        public Market.WallCounts WallCounts(long nowMs)
        {
            // Builds the whole board only to return its counts.
            lock (Gate) return Wall(nowMs).Counts;
        }

        public string WallGrade(string seed, long nowMs)
        {
            lock (Gate)
            {
                // A buddy not in the archive is graded as not held, added at 0 and with 0 battles.
                var row = Get(seed);
                return WallRules.GradeOf(row != null, row != null ? row.AddedAt : 0L, row != null ? BattleRec(row.Id).Battles : 0, nowMs);
            }
        }
    }
}

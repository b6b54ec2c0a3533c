using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Data {
    public sealed partial class ArchiveStore : IDisposable {
        [Serializable]
        public sealed class BackupFile {
            public int v = 1;
            public string slot;
            public long exportedAt;
            public BackupEntry[] entries;
            public BackupGenome[] genomes;
        }
        [Serializable]
        public sealed class BackupEntry {
            public string id;
            public string provenance;
            public double bond;
            public string status;
            public string gz;            // base64
            public string sha;
            public string name;          // name at export (diagnostics only)
        }

        /// <summary>v2 (v40.3): genome blocks with their ledger rows -- an
        /// archive moved to a new device keeps the species, not just the
        /// creatures. v1 files (no genomes) import as before.</summary>
        [Serializable]
        public sealed class BackupGenome {
            public string id;
            public string block;         // base64 canonical block
            public string hash;          // content hash
            public int gen;
            public string carrier;       // null for a lab-grown line
            public string sire;
        }

        /// <summary>v2 backup: every life -- and its genome block -- as
        /// the bytes that were saved, i.e. exactly what was verified.</summary>
        public string ExportBackupJson() {
            lock (Gate) {
                var rows = All();
                var f = new BackupFile {
                    v = 2, slot = Slot, exportedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    entries = new BackupEntry[rows.Count]
                };
                for (int i = 0; i < rows.Count; i++) {
                    // A row whose vault is missing exports an empty gz and sha. On import, an
                    // empty gz reads as "no life in the file".
                    var v = _db.Find<VaultRow>(rows[i].VaultKey);
                    f.entries[i] = new BackupEntry {
                        id = rows[i].Id, provenance = rows[i].Provenance, bond = rows[i].Bond,
                        status = rows[i].Status,
                        gz = v != null ? Convert.ToBase64String(v.Gz) : "",
                        sha = v != null ? v.Sha : "",
                        name = rows[i].Name
                    };
                }
                var gr = GenomesFor(rows.Select(r => r.Id));
                f.genomes = new BackupGenome[gr.Count];
                for (int i = 0; i < gr.Count; i++)
                    f.genomes[i] = new BackupGenome {
                        id = gr[i].Id, block = Convert.ToBase64String(gr[i].Block),
                        hash = gr[i].Hash, gen = gr[i].Gen,
                        carrier = gr[i].Carrier ?? "", sire = gr[i].Sire ?? ""
                    };
                // Everything is read under Gate, so the entries and genomes come from one
                // consistent moment.
                return UnityEngine.JsonUtility.ToJson(f);
            }
        }
        /// <summary>Imports a backup file -> [imported, already, refused]. A
        /// life keeps its own bond and provenance and is born at rest (the
        /// guard settles it -- never asleep); a reborn that is here again is
        /// alive again.</summary>
        public int[] ImportBackupJson(string json) {
            lock (Gate) {
                int imported = 0, already = 0, refused = 0;
                BackupFile f;
                try { f = UnityEngine.JsonUtility.FromJson<BackupFile>(json); }
                catch { f = null; }
                if (f == null || f.entries == null) {
                    Warnings.Add("IMPORT: not a backup file");
                    // A file that cannot be parsed, or has no entries, counts as a single refusal.
                    return new[] { 0, 0, 1 };
                }
                ImportGenomes(f.genomes);
                // Ids are trimmed and lower-cased so that genome and entry ids match whatever case
                // the file used.
                var gens = new Dictionary<string, int>(StringComparer.Ordinal);
                if (f.genomes != null)
                    foreach (var gr in f.genomes)
                        if (gr != null) gens[(gr.id ?? "").Trim().ToLowerInvariant()] =
                            !string.IsNullOrEmpty(gr.carrier) ? Math.Max(1, gr.gen) : gr.gen;
                // At most 5000 non-null entries are taken. They are ordered by the generation
                // recorded for their genome (0 when none), so lower generations are added before
                // higher ones.
                foreach (var en in f.entries.Where(x => x != null).Take(5000)
                             .OrderBy(x => { int g; return gens.TryGetValue(
                                 (x.id ?? "").Trim().ToLowerInvariant(), out g) ? g : 0; }).ToList()) {
                    string id = (en.id ?? "").Trim().ToLowerInvariant();
                    // Ids are checked before any Substring(0, 12) below, so the warnings never see
                    // a short id.
                    if (!IsHex64(id)) { refused++; continue; }
                    // An id already present counts as already and is never overwritten, so
                    // importing the same file twice imports nothing the second time.
                    if (_db.Find<EntityRow>(id) != null) { already++; continue; }
                    // v2 restore capacity (the v40.2 refusal is now the case
                    // it guards): a life whose block ships in the file is a
                    // carrier, so it needs no body capacity -- it is refused
                    // only when it has no genome AND the archive is full.
                    int gi;
                    // Known means the file ships a genome for this id with a generation above
                    // zero. Only unknown lives are held to the HasRoom limit.
                    bool known = gens.TryGetValue(id, out gi) && gi > 0;
                    if (!known && !HasRoom) { refused++; continue; }
                    Sim s = null, life = null;
                    string why = string.IsNullOrEmpty(en.gz) ? "no life in the file" : null;
                    if (why == null)
                        try {
                            string json2 = Unzip(Convert.FromBase64String(en.gz));
                            s = Serialize.FromJson(json2);
                            if (s == null) why = "unreadable";
                            else if (Sha(Encoding.UTF8.GetBytes(json2)) != en.sha) why = "checksum";
                            // A diploid life is a species life -- a classic archive
                            // never holds one (v31.0). Settled as it can be: the
                            // founder genome below is the continuation.
                            else if (s.Diploid != null && !SpeciesSlot)
                                why = "a species life -- the " + Slot + " archive is classic in v46";
                            // v28.3: import settles through the same guard as
                            // every other resume path
                            else if (Guard(s, id, out why)) life = s;
                        } catch (Exception ex) { why = "unreadable (" + ex.GetType().Name + ")"; }
                    // a life born in a vale is never rebuilt from its founder
                    // genome: that genome IS the ancestor's, and the id names
                    // an individual (v32.1 -- the seed path is gone)
                    bool bornInVale = known || (s != null && s.Diploid != null
                        && s.Diploid.Birth != null);
                    // Only a species archive rebuilds from a stored genome. This covers every
                    // failure reason, including an empty gz.
                    var fresh = life == null && SpeciesSlot ? GenomeOf(id) : null;
                    if (life == null && fresh != null) {
                        life = DiploidLife.FirstExecution(DiploidLife.NewSim(fresh.DeepClone()));
                        bornInVale = fresh.Birth != null;
                        Warnings.Add("IMPORT: life for " + id.Substring(0, 12)
                            + " " + why + " -- starts again from its own genome");
                    } else if (life == null && bornInVale) {
                        refused++;
                        Warnings.Add("IMPORT: " + id.Substring(0, 12) + " refused (" + why
                            + ") -- a buddy born in a vale cannot be found again from its id");
                        continue;
                    } else if (life == null && s != null) {
                        Warnings.Add("IMPORT: life for " + id.Substring(0, 12)
                            + " refused (" + why + ") -- fresh life from the seed");
                    } else if (life == null && en.gz != null && en.gz.Length > 0) {
                        // only when a file SHIPPED a life and it failed to parse --
                        // eggs carry no life block by design and say nothing here
                        Warnings.Add("IMPORT: life for " + id.Substring(0, 12)
                            + " " + why + " -- fresh life from the seed");
                    }
                    string prov = Clean(en.provenance, 24);
                    string via = prov != null && prov.Length > 0 ? prov : "import";
                    try {
                        // A vale-born life goes through TakeChild, not AddEntity. It is archived
                        // and keeps its name and bond.
                        if (bornInVale) TakeChild(life, via, "archived", en.bond, en.name, true);
                        else {
                            var n = AddEntity(id, via, life);
                            // Bond is clamped to [0, 1] and NaN becomes 0. For example, 1.7 is
                            // stored as 1 and -0.2 as 0.
                            n.Bond = Math.Max(0, Math.Min(1, double.IsNaN(en.bond) ? 0 : en.bond));
                            _db.Update(n);
                        }
                        imported++;
                    } catch (Exception ex) {
                        refused++;
                        Warnings.Add("IMPORT: " + id.Substring(0, 12) + " refused (" + ex.Message + ")");
                    }
                }
                return new[] { imported, already, refused };
            }
        }

        /// <summary>The hash of the saved life behind a row, or null when
        /// the vault holds none.</summary>
        public string VaultSha(EntityRow row) {
            lock (Gate) {
                var v = _db.Find<VaultRow>(row.VaultKey);
                return v != null ? v.Sha : null;
            }
        }

        /// <summary>Every echo kept for a seed, newest first.</summary>
        public List<EchoRow> Echoes(string seed) {
            lock (Gate) {
                string id = Rng.NormHex(seed);
                return _db.Table<EchoRow>().Where(e => e.Seed == id)
                    .OrderByDescending(e => e.At).ToList();
            }
        }

        /// <summary>Starts an ended life again from its seed. The ended life
        /// is kept as an echo, the buddy leaves every vale roster and the
        /// new life is returned; null with the reason when it cannot.</summary>
        public Sim Rebirth(EntityRow row, out EchoRow echo, out string why) {
            lock (Gate) {
                echo = null;
                why = null;
                if (row == null) { why = "no such buddy"; return null; }
                var vault = _db.Find<VaultRow>(row.VaultKey);
                Sim ended = null;
                try {
                    if (vault != null && vault.Gz != null) {
                        string json = Unzip(vault.Gz);
                        // A vault whose hash does not match is treated like an unreadable one.
                        // Rebirth then stops with "could not be read".
                        if (Sha(Encoding.UTF8.GetBytes(json)) == vault.Sha)
                            ended = Serialize.FromJson(json);
                    }
                } catch { ended = null; }
                if (ended == null) { why = "its life could not be read"; return null; }
                string guard;
                if (!Guard(ended, row.Id, out guard)) { why = "graft guard - " + guard; return null; }
                // Only an ended life can be reborn. The guard is checked first, so a failed graft
                // guard is reported even for a living buddy.
                if (ended.Alive) { why = "it is still alive"; return null; }
                if (SpeciesSlot && ended.Diploid != null && ended.Diploid.Birth != null) {
                    why = "a buddy born in a vale cannot be found again from its id - its life is kept as it ended";
                    return null;
                }
                Sim fresh;
                if (SpeciesSlot) fresh = FounderLife(row.Id);
                else {
                    fresh = Sim.Create(row.Id);
                    // A classic rebirth starts from Sim.Create and then runs 10 single steps.
                    for (int i = 0; i < 10; i++) fresh = Step.Run(fresh, 1);
                }
                Identity.Headers(row, fresh);
                var pack = Pack(row.VaultKey, fresh);
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                int firsts = 0;
                string lastNote = "";
                if (ended.LifeLog != null)
                    foreach (var entry in ended.LifeLog) {
                        if (entry.Kind == "milestone") firsts++;
                        if (!string.IsNullOrEmpty(entry.Note)) lastNote = entry.Note;
                    }
                int words = 0;
                if (ended.WordsLedger != null)
                    foreach (var slot in ended.WordsLedger)
                        if (slot != null && slot.N > 0) words++;
                var ec = new EchoRow {
                    Id = row.Id.Substring(0, 10) + "-" + Base36(now) + "-" + Base36(Math.Max(0L, ended.Clocks.Bio)),
                    Seed = row.Id, At = now, Reason = "rebirth", Name = row.Name,
                    Stage = ended.LifeStageIdx >= 0 && ended.LifeStageIdx < Norvanor.LIFE_STAGES.Length
                        ? Norvanor.LIFE_STAGES[ended.LifeStageIdx] : "",
                    Cause = ended.DeathCause ?? "",
                    Bio = ended.Clocks.Bio, Days = ended.Days, Heard = ended.HeardTotal,
                    Words = words, Firsts = firsts, LastNote = Clean(lastNote, 80),
                    Gz = vault.Gz, Sha = vault.Sha
                };
                var rosters = new List<HabitatRow>();
                foreach (var h in Habitats()) {
                    // The roster is a comma list. Empty pieces are dropped, so a trailing comma or
                    // an empty roster is harmless.
                    var ids = (h.Roster ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (ids.Remove(row.Id)) {
                        h.Roster = string.Join(",", ids);
                        rosters.Add(h);
                    }
                }
                // The status change is set before the transaction but only saved inside it,
                // together with the echo, the new pack and the rosters.
                row.Status = "archived";
                _db.RunInTransaction(() => {
                    _db.Insert(ec);
                    _db.InsertOrReplace(pack);
                    if (fresh.Diploid != null) PutGenome(fresh.Diploid, null);
                    _db.Update(row);
                    foreach (var h in rosters) _db.InsertOrReplace(h);
                });
                // _genomeHeld is updated only after the transaction has committed.
                if (fresh.Diploid != null) _genomeHeld.Add(row.Id);
                AddFeat("reborn", 1);
                Log("[ARCHIVE] rebirth " + row.Id.Substring(0, 12) + " " + row.Name
                    + " -- the ended life kept as echo " + ec.Id + " (" + ec.Cause + ", "
                    + ec.Days.ToString() + " days)");
                echo = ec;
                return fresh;
            }
        }

        private static string Base36(long v) {
            // Zero and negative values both give "0". For example, 1295 becomes "zz" and 36
            // becomes "10".
            if (v <= 0L) return "0";
            var sb = new StringBuilder();
            for (; v > 0L; v /= 36L)
                sb.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(v % 36L)]);
            return sb.ToString();
        }

        /// <summary>v41.0: a restore point for a deed -- its vale plus the
        /// life of every buddy settled there, as the bytes that were saved,
        /// i.e. exactly what was verified. The file is the whole card: a
        /// player can file it away, import it later,
        /// and the archive puts back what happened (and nothing else).</summary>
        [Serializable]
        public sealed class RestoreRow {
            /// <summary>
            /// A row with no key restores the vale of its deed. A row with a key restores one vault
            /// life.
            /// </summary>
            public string key;           // null => the vale row itself (a deed id)
            public string deed;
            public string gz;            // base64
            public string sha;
            public int jsonBytes;
            public long savedAt;
            // the hash the file expects this row to have NOW -- a point taken
            // at 10:00 must not roll progress back when imported at 11:00
            public string expectSha;
        }

        [Serializable]
        public sealed class RestoreFile {
            public int v = 1;
            public string slot;
            public string why;
            public RestoreRow[] rows;
        }

        /// <summary>The restore rows for a deed: its vale, then every life
        /// settled there. Null when the deed holds no vale.</summary>
        public RestoreFile Snapshot(string deedId, string why) {
            lock (Gate) {
                var h = Habitat(deedId);
                // Without a saved vale state there is nothing to restore to, so no point is taken.
                if (h == null || h.ValeGz == null) return null;
                var rows = new List<RestoreRow> {
                    new RestoreRow { deed = h.DeedId, gz = Convert.ToBase64String(h.ValeGz),
                        sha = h.ValeSha, savedAt = h.SavedAt }
                };
                // Roster ids are normalised the same way as the vault keys. A buddy with no saved
                // life is left out of the point.
                foreach (var id in (h.Roster ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
                    // a vault row is keyed by "v:" + the normalised hex,
                    // and its sha is the digest of the saved json -- the file
                    // carries both, so import refuses a tampered or mismatched
                    // row with the verified wording instead of copying raw
                    var v = _db.Find<VaultRow>("v:" + Rng.NormHex(id));
                    if (v != null && v.Gz != null)
                        rows.Add(new RestoreRow { key = v.Key, gz = Convert.ToBase64String(v.Gz),
                            sha = v.Sha, jsonBytes = v.JsonBytes, savedAt = v.SavedAt });
                }
                return new RestoreFile { slot = Slot, why = why, rows = rows.ToArray() };
            }
        }

        /// <summary>The hash a row has in THIS archive at this moment -- the
        /// reference the file was cut against. Null for a life deleted since.</summary>
        public string CurrentSha(RestoreRow r) {
            lock (Gate) {
                if (!string.IsNullOrEmpty(r.key)) {
                    var v = _db.Find<VaultRow>(r.key);
                    return v != null ? v.Sha : null;
                }
                var h = _db.Find<HabitatRow>(r.deed ?? "");
                return h != null ? h.ValeSha : null;
            }
        }

        /// <summary>Puts restore rows back -> null on success,
        /// otherwise why nothing was written. Every row is read and qualified
        /// BEFORE the transaction; a failure writes nothing.</summary>
        public string RestoreRows(RestoreFile f) {
            lock (Gate) {
                // An empty file or a slot mismatch is refused before any row is read.
                if (f == null || f.rows == null || f.rows.Length == 0) return "an empty restore file";
                if (f.slot != Slot)
                    return "the file is for the '" + f.slot + "' archive, this is '" + Slot + "'";
                var lives = new List<VaultRow>();
                var vales = new List<HabitatRow>();
                foreach (var r in f.rows) {
                    string label = !string.IsNullOrEmpty(r.key)
                        ? r.key.Substring(0, Math.Min(DeckNameMax, r.key.Length)) : "vale " + r.deed;
                    byte[] gz;
                    string json;
                    try {
                        gz = Convert.FromBase64String(r.gz ?? "");
                        json = Unzip(gz);
                    } catch (Exception ex) {
                        return label + ": unreadable (" + ex.GetType().Name + ")";
                    }
                    // Each row is checked for its checksum, for existing here, and for not having
                    // changed since expectSha. The first failure returns and nothing is written.
                    if (Sha(Encoding.UTF8.GetBytes(json)) != r.sha) return label + ": checksum";
                    string current = CurrentSha(r);
                    if (current == null) return label + ": not in this archive";
                    // A row whose current hash is not the one the point expected is refused, so
                    // any progress made since the point was taken is never rolled back.
                    if (current != r.expectSha) return label + ": changed since the restore point was taken";
                    if (!string.IsNullOrEmpty(r.key)) {
                        Sim life = null;
                        try { life = Serialize.FromJson(json); } catch { }
                        // The key must be "v:" plus the normalised hex of its own id. A key with
                        // any other form fails this check as graft guard.
                        string id = r.key.StartsWith("v:", StringComparison.Ordinal) ? r.key.Substring(2) : "";
                        if (life == null || "v:" + Rng.NormHex(id) != r.key || !Guard(life, id))
                            return label + ": graft guard";
                        lives.Add(new VaultRow { Key = r.key, Gz = gz, Sha = r.sha,
                            JsonBytes = r.jsonBytes, SavedAt = r.savedAt });
                    } else {
                        ValeShared vale = null;
                        try { vale = ValeShared.FromJson(json); } catch { }
                        if (vale == null) return label + ": the vale state does not parse";
                        // CurrentSha has already found this habitat, so h is non-null here.
                        var h = _db.Find<HabitatRow>(r.deed);
                        h.ValeGz = gz;
                        h.ValeSha = r.sha;
                        h.SavedAt = r.savedAt;
                        vales.Add(h);
                    }
                }
                // Writes happen only after every row has passed, all in one transaction.
                _db.RunInTransaction(() => {
                    foreach (var v in lives) _db.InsertOrReplace(v);
                    foreach (var h in vales) _db.InsertOrReplace(h);
                });
                Log("[ARCHIVE] restored " + lives.Count.ToString() + " lives + " + vales.Count.ToString()
                    + " vale(s) in " + System.IO.Path.GetFileName(Path) + " (" + f.why + ")");
                return null;
            }
        }

        /// <summary>
        /// Keeps only letters, digits, '-', '_', ' ' and ':', then cuts the result to max
        /// characters. Null becomes "".
        /// </summary>
        private static string Clean(string s, int max) {
            if (s == null) return "";
            var sb = new StringBuilder();
            foreach (char c in s)
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ' ' || c == ':')
                    sb.Append(c);
            string t = sb.ToString();
            return t.Length <= max ? t : t.Substring(0, max);
        }

        public void Dispose() {
            // Disposed is set under Gate after the database has been closed.
            lock (Gate) {
                _db.Close();
                Disposed = true;
            }
        }

        public bool Disposed { get; private set; }

        public static readonly string[] BlueprintKeys = { "wall", "arch", "lantern", "shrine" };
        private static readonly Random _dailyDice = new Random();
        public static Func<DiploidGenome, long> WeightOf = HomeTrack.Weight;
        public static Func<long, bool> TooHeavy = HomeTrack.IsHomeOnly;
        public static Func<long> ValeBudget = () => 0L;
        public static readonly KeyValuePair<string, int>[] StarterFood = {
            new KeyValuePair<string, int>("meal", 20),
            new KeyValuePair<string, int>("berry", 20),
            new KeyValuePair<string, int>("herb", 5),
            new KeyValuePair<string, int>("toy", 2),
            new KeyValuePair<string, int>("blossom", 3),
            new KeyValuePair<string, int>("geode", 2)
        };
        private static readonly string[] TroveKinds = {
            "frame", "border", "theme", "badge", "token", "music", "finish",
            "title", "wall", "doctrine", "backdrop", "lens", "sigil", "chip"
        };
        public static readonly int[] SlotPacks = { 1, 5, 10 };

        /// <summary>The outcome of a market action: why it was refused, what
        /// was paid, the balance after, and the seeds and pieces it gave.</summary>
        public sealed class MarketResult {
            public string Why;
            public int Paid;
            public int Balance;
            public readonly List<string> Seeds = new List<string>();
            public readonly List<string> Pieces = new List<string>();
        }
    }
}

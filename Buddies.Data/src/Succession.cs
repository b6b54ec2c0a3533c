using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data.Market;

namespace Buddies.Data
{
    /// <summary>What one run of the succession found.</summary>
    public sealed class SuccessionReport
    {
        public int Total, Done;
        public int Upgraded, Skipped, Shelved, Failed;
        public int Memorials;
        public string BackupPath;
        public readonly List<string> Problems = new List<string>();
        public bool Complete;
        /// <summary>The run could not read the server: the caller waits and may tell the player.</summary>
        public bool Waiting;
        public string WaitWhy;
    }

    /// <summary>The read could not happen right now (lock, server).</summary>
    public sealed class SuccessionWait : Exception
    {
        public SuccessionWait(string why) : base(why) { }
    }

    /// <summary>Upgrades classic lives of a species slot to species lives, one by one or in a
    /// batched, resumable run.</summary>
    public static class Succession
    {
        /// <summary>The batch read the caller supplies for an online store: reasons per id.</summary>
        public static Func<ArchiveStore, IList<string>, Dictionary<string, string>> Server;

        /// <summary>Rows per batch read.</summary>
        public const int Batch = 16;

        /// <summary>The preference holding the path of the one backup the first run writes.</summary>
        public const string BackupPref = "succession_backup";

        /// <summary>True when a species slot holds lives still to upgrade.</summary>
        public static bool Needed(ArchiveStore store)
        {
            return store != null && store.SpeciesSlot && store.SuccessionPending().Count > 0;
        }

        /// <summary>How many lives wait.</summary>
        public static int Pending(ArchiveStore store)
        {
            return store != null && store.SpeciesSlot ? store.SuccessionPending().Count : 0;
        }

        /// <summary>Upgrades a classic life met in a species slot. Online, the server is asked
        /// for this row alone (up to four seconds). Returns the freshly loaded life when the
        /// upgrade went through or was skipped; otherwise raises an alert and returns `life`.</summary>
        public static Sim Ensure(ArchiveStore store, EntityRow row, Sim life)
        {
            if (store == null || row == null || life == null || !store.SpeciesSlot
                || Identity.IsSpecies(life))
            {
                return life;
            }
            string reason = null;
            if (store.IsOnline && Server != null)
            {
                try
                {
                    Dictionary<string, string> one = null;
                    Func<ArchiveStore, IList<string>, Dictionary<string, string>> ask = Server;
                    bool got = Task.Run(() =>
                    {
                        // Any failure of the server read is swallowed to a null map, which leaves
                        // reason null as when offline.
                        try { one = ask.Invoke(store, new[] { row.Id }); }
                        catch (Exception) { one = null; }
                    }).Wait(4000);
                    if (got && one != null)
                    {
                        string s;
                        // An answered read with no entry for this row passes an empty reason,
                        // which differs from null (no answer at all).
                        reason = one.TryGetValue(row.Id, out s) ? s : "";
                    }
                }
                catch (Exception) { reason = null; }
            }
            string newId;
            Sim upgraded;
            SuccessionStep done = store.UpgradeOne(row, reason, out newId, out upgraded);
            // Substring(0, 12) assumes row ids of at least 12 characters; a shorter id throws
            // here.
            store.Log("[SUCCESSION] safety net: " + row.Id.Substring(0, 12) + " " + row.Name
                + " reached a species door as a classic life -> " + done + " (" + newId + ")");
            if (done == SuccessionStep.Upgraded || done == SuccessionStep.Skipped)
            {
                // The life is reloaded from the store because an upgrade or skip may have replaced
                // the stored row.
                return store.LoadLife(row);
            }
            ArchiveAlerts.Raise("A CLASSIC BUDDY COULD NOT BE UPGRADED - " + BuddyName.Upper(row)
                + " (" + newId + ")");
            return life;
        }

        /// <summary>Runs the succession for a species slot: writes the backup first (once),
        /// then upgrades every pending row, reading the server in batches when online.
        /// `progress(done,total,what)` is the caller's; `limit` caps the rows of this run.</summary>
        public static SuccessionReport Run(ArchiveStore store, string backupDir,
            Action<int, int, string> progress = null, int limit = int.MaxValue)
        {
            var rep = new SuccessionReport();
            if (store == null) { throw new ArgumentNullException("store"); }
            if (!store.SpeciesSlot) { rep.Complete = true; return rep; }
            bool online = store.IsOnline;
            // Online with no reader, the run stops before any backup or upgrade, so nothing
            // changes.
            if (online && Server == null)
            {
                // No read available - the caller waits.
                rep.Waiting = true; rep.WaitWhy = "no way to the server";
                return rep;
            }

            var pending = store.SuccessionPending();
            rep.Total = pending.Count;
            // An empty pending list still reports the recorded backup path, if any.
            if (pending.Count == 0) { rep.Complete = true; rep.BackupPath = store.Pref(BackupPref, ""); return rep; }

            // The backup is written first; a retried run reuses the file.
            string have = store.Pref(BackupPref, "");
            // A recorded path whose file has gone is treated as no backup and a new file is
            // written.
            if (have.Length > 0 && File.Exists(have)) { rep.BackupPath = have; }
            else
            {
                Directory.CreateDirectory(backupDir);
                string bp = Path.Combine(backupDir, "archive-backup-"
                    + store.Slot.Replace(':', '-') + "-before-the-succession-"
                    + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                File.WriteAllText(bp, store.ExportBackupJson());
                // The path is saved only after the file is fully written, so a crash mid-write
                // leads to a fresh backup on the next run.
                store.SetPref(BackupPref, bp);
                rep.BackupPath = bp;
                store.Log("[SUCCESSION] the archive backed up first: " + bp);
            }
            if (progress != null) { progress(0, rep.Total, "backup written"); }

            Dictionary<string, string> batch = null;          // current batch read's reasons map
            int batchEnd = 0;                                 // first index past the current batch
            // `limit` counts rows handled in this run, so a limited run leaves the rest pending
            // for a later one.
            for (int i = 0; i < pending.Count && rep.Done < limit; i++)
            {
                var row = store.Get(pending[i]);
                string reason = null;
                if (online && row != null)
                {
                    // Ids are sent in pending order, in chunks of Batch rows.
                    if (i >= batchEnd || batch == null)
                    {
                        var chunk = new List<string>(Batch);
                        for (int k = i; k < pending.Count && chunk.Count < Batch; k++) { chunk.Add(pending[k]); }
                        batchEnd = i + chunk.Count;
                        try { batch = Server(store, chunk); }
                        catch (SuccessionWait w) { rep.Waiting = true; rep.WaitWhy = w.Message; break; }
                        if (batch == null) { rep.Waiting = true; rep.WaitWhy = "the server gave no answer"; break; }
                    }
                    // A row the server left out of its answer gets an empty reason, as in Ensure.
                    if (!batch.TryGetValue(pending[i], out reason)) { reason = ""; }
                }
                string newId = null;
                SuccessionStep step;
                try
                {
                    Sim upgraded;
                    // A row gone from the archive counts as skipped, and its id is never sent to
                    // the server, which also skips batch bookkeeping for it.
                    step = row == null ? SuccessionStep.Skipped
                        : store.UpgradeOne(row, online ? reason : null, out newId, out upgraded);
                    if (row == null) { newId = "no longer in the archive"; }
                }
                catch (Exception e)
                {
                    step = SuccessionStep.Failed;
                    newId = "error: " + e.GetType().Name + " " + e.Message;
                }
                rep.Done++;
                switch (step)
                {
                    case SuccessionStep.Upgraded:
                        rep.Upgraded++;
                        // The upgrade signals a memorial only through the text of newId, so such
                        // rows are both counted as upgraded and listed as problems.
                        if (newId != null && newId.IndexOf("memorial", StringComparison.Ordinal) >= 0)
                        {
                            rep.Memorials++;
                            rep.Problems.Add(pending[i].Substring(0, 12) + " "
                                + (row != null ? row.Name : "") + ": " + newId);
                        }
                        break;
                    case SuccessionStep.Skipped: rep.Skipped++; break;
                    case SuccessionStep.Shelved:
                        rep.Shelved++;
                        rep.Problems.Add(pending[i].Substring(0, 12) + " "
                            + (row != null ? row.Name : "") + ": " + newId);
                        break;
                    default:
                        rep.Failed++;
                        rep.Problems.Add(pending[i].Substring(0, 12) + " "
                            + (row != null ? row.Name : "") + ": " + newId);
                        ArchiveAlerts.Raise("THE SUCCESSION COULD NOT UPGRADE "
                            + (row != null ? BuddyName.Upper(row) : pending[i].Substring(0, 12))
                            + " - it stays as it was (" + newId + ")");
                        break;
                }
                if (progress != null) { progress(rep.Done, rep.Total, (row != null ? BuddyName.Shown(row) : pending[i].Substring(0, 12)) + " - " + newId); }
            }
            // A run cut short by `limit` is incomplete but not waiting; a run cut short by the
            // server is both.
            rep.Complete = rep.Done >= rep.Total && !rep.Waiting;
            store.Log("[SUCCESSION] " + store.Slot + ": " + rep.Upgraded + " upgraded, "
                + rep.Skipped + " skipped, " + rep.Memorials + " memorials, "
                + rep.Shelved + " shelved, " + rep.Failed + " failed"
                + (rep.Complete ? "" : " -- " + (rep.Total - rep.Done) + " left for the next run"
                    + (rep.Waiting ? " (THE SERVER DID NOT ANSWER: " + rep.WaitWhy + ")" : "")));
            return rep;
        }
    }
}

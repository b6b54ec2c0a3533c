/*
 * Runs one sync pass between the signed-in account on the server and the local archive slot that
 * belongs to that account, plus smaller background pushes of the same data. Sync guards against
 * running twice, reads the account once, then mirrors the account's figures into the archive. It
 * then applies new purchases, merges account state, reconciles lives and takes in home custody and
 * parcels, in that order, with a single ArchiveStore opened for the pass and disposed at the end.
 * Uplink, UplinkSoon and UplinkStateSoon push lives and state without pulling anything. The two
 * queue flags make sure at most one of each background push is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Buddies.Data;
using Buddies.Evolution.Organism;

namespace Buddies.Net
{
    public static partial class Nexus
    {
        /// <summary>
        /// The time the profile was last read, in realtimeSinceStartup seconds. It starts at -999
        /// so the first RefreshProfileSoon passes any age check below 999 seconds.
        /// </summary>
        static float _profileAt = -999f;
        /// <summary>
        /// Set while a delayed uplink or state uplink is waiting or running, and cleared in Later's
        /// finally. A second request in that window is dropped rather than queued.
        /// </summary>
        static volatile bool _uplinkQueued, _stateQueued;

        /// <summary>
        /// Opens the account slot's archive bound to the current key. Every caller disposes it,
        /// either in Sync's finally or through a using block.
        /// </summary>
        static ArchiveStore OpenAccountStore()
        {
            var st = new ArchiveStore(Application.persistentDataPath, AccountSlot) { Log = s => Debug.Log(s) };
            st.BindOwner(CurrentKey);
            return st;
        }

        /// <summary>
        /// One wallet cycle: the account's figures mirrored into its archive, the purchases it has
        /// not applied yet applied, the account state merged both ways, the lives pushed or pulled
        /// (the larger life wins), departures only on two looks, and the home custody and parcels.
        /// Null when it ran (the outcome is in State and Banner), else a line for the player.
        /// </summary>
        public static async Task<string> Sync()
        {
            // The guards run in this order so the player gets the most basic missing condition
            // first. Nothing is opened or sent until all three pass.
            if (!SignedIn) return "SIGN IN FIRST";
            if (!ArchiveSlot.IsOnline || ArchiveSlot.Active != AccountSlot) return "SWITCH TO ONLINE TO SYNC";
            if (_syncing) return "A SYNC IS RUNNING - ONE MOMENT";
            // The flag is set before the first await, so a second Sync started during this one
            // returns the busy line instead of interleaving.
            _syncing = true;
            if (State != St.Online) State = St.Connecting;
            var rep = new SyncReport();
            ArchiveStore st = null;
            try
            {
                st = OpenAccountStore();
                await FlushSettles();
                // Asking since the archive's BuySeq limits the purchase list to orders this
                // archive has not applied yet.
                JObj acc = await Rpc("account", Body().Key("since").Int(st.BuySeq).Key("client").Int(ClientVersion).End().ToString());
                Profile(acc);
                // A newer server stops the pass before any mirror or write, so the archive is left
                // as it was.
                if (ServerVersion > ClientVersion)
                {
                    State = St.Skewed;
                    Banner = "THE SERVER IS NEWER THAN THIS APP - UPDATE THE APP";
                    return null;
                }
                st.MirrorCapacity(J.Int(acc, "Capacity", st.Capacity));
                st.MirrorPieces(Strings(acc["Pieces"]));
                st.MirrorListed(Strings(acc["Listed"]));
                st.MirrorSealed(Strings(acc["Sealed"]));
                st.MirrorTrades(J.Int(acc, "Trades", 0));
                // Apply overwrites Bits with each order's own reported balance. Capturing the
                // account's current balance here and restoring it after the loop keeps the newest
                // figure. Example: account says 120, an older order reports 80; Bits reads 120
                // again after the loop.
                int balance = Bits;   // the account's balance now, not an older order's
                foreach (object x in J.Arr(acc["Purchases"]))
                {
                    var p = J.Read<Purchase>(J.Obj(x));
                    // Orders at or below BuySeq were applied before, and an order without an Id
                    // carries nothing to grant, so both are skipped.
                    if (p.Seq <= st.BuySeq || p.Id.Length == 0) continue;
                    await Apply(st, p);
                    rep.Bought++;
                }
                Bits = balance;
                st.MirrorBalance(balance);
                rep.Bits = balance;
                var notices = new List<Notice>();
                foreach (object x in J.Arr(acc["Notices"])) notices.Add(J.Read<Notice>(J.Obj(x)));
                if (notices.Count > 0) NexusMarket.Notify(notices, CurrentKey);

                // State is merged before lives, and lives before home, each awaited in turn. A
                // failure in one leaves the later steps unrun for this pass.
                await PutState(st, J.Obj(acc["State"]));
                await Lives(st, J.Arr(acc["Lives"]), rep);
                await Home(st, acc, rep);

                LastSync = DateTime.UtcNow;
                State = St.Online;
                Banner = rep.Warning;
                Debug.Log("[NEXUS] synced: " + rep.Line());
                Touch();
                return null;
            }
            catch (NexusException e)
            {
                Heard(e);
                // An Offline failure leaves State as it is. Other kinds move a pass that was still
                // Connecting to Offline, while an already Online state is kept.
                if (e.Kind != NexusFail.Offline && SignedIn && State == St.Connecting) State = St.Offline;
                Debug.LogWarning("[NEXUS] sync: " + e.Kind + " " + e.Message);
                return null;
            }
            finally
            {
                _syncing = false;
                if (st != null) st.Dispose();
            }
        }

        /// <summary>
        /// Collects only the string entries of a JSON array; numbers, objects and nulls in it are
        /// dropped.
        /// </summary>
        static List<string> Strings(object v)
        {
            var o = new List<string>();
            foreach (object x in J.Arr(v)) if (x is string s) o.Add(s);
            return o;
        }

        static void Profile(JObj acc)
        {
            // An avatar seed is kept only when it passes the 64-hex check, otherwise it is
            // cleared. Negative counts are raised to zero.
            Name = J.Ascii(J.Str(acc, "Name"), 16);
            AvatarSeed = J.IsHex64(J.Str(acc, "Avatar")) ? J.Str(acc, "Avatar") : "";
            Bits = Math.Max(0, J.Int(acc, "Bits", 0));
            Wins = Math.Max(0, J.Int(acc, "Wins", 0));
            Losses = Math.Max(0, J.Int(acc, "Losses", 0));
            // The win/loss record counts as known only when the account actually sent a Wins
            // field, not when the zeros above are defaults.
            RecordKnown = acc.Has("Wins");
            ServerVersion = J.Int(acc, "Version", 0);
            _profileAt = Time.realtimeSinceStartup;
        }

        /// <summary>The account state (inventory, stims, plans, looks, decorations, wall) merged
        /// with this archive's and written back.</summary>
        static async Task PutState(ArchiveStore st, JObj state)
        {
            // Opens the request object and its nested "state" object. MergeAccountState fills the
            // inner one and the two End calls close both before sending.
            Json.W w = J.W(4096).Obj().Key("state").Obj();
            NexusMarket.MergeAccountState(st, state, w);
            w.End().End();
            await Rpc("state_put", w.ToString());
        }

        /// <summary>Every life both ways: the larger one wins, a life the account has and this
        /// archive lacks joins it. A buddy leaves this archive only when two looks at the
        /// account both miss it and the account would not take its life (CloudMerge.Departures).</summary>
        static async Task Lives(ArchiveStore st, List<object> heads, SyncReport rep)
        {
            var cloud = new Dictionary<string, JObj>(StringComparer.Ordinal);
            // Only heads whose Seed passes the 64-hex check are kept. A seed listed twice keeps
            // its later head.
            foreach (object x in heads) { JObj h = J.Obj(x); if (h != null && J.IsHex64(J.Str(h, "Seed"))) cloud[J.Str(h, "Seed")] = h; }
            var local = new Dictionary<string, EntityRow>(StringComparer.Ordinal);
            foreach (EntityRow r in st.All()) if (J.IsHex64(r.Id)) local[r.Id] = r;
            // The plan lists cloud seeds missing locally (Add) and local seeds missing from the
            // cloud (Depart). Departures are only candidates until the second look below.
            CloudMerge.CollectionPlan plan = CloudMerge.Collection(cloud.Keys, local.Keys);
            var upload = new Dictionary<string, CloudMerge.Upload>(StringComparer.Ordinal);
            foreach (string seed in local.Keys)
            {
                VaultRow v = st.VaultHead(local[seed]);
                JObj h;
                bool haveCloud = cloud.TryGetValue(seed, out h);
                // The way is chosen from both sides' blob presence, Bio and Sha. A side without
                // data passes 0 and an empty Sha.
                CloudMerge.Way way = CloudMerge.Life(v != null && v.Gz != null, v != null ? v.Bio : 0, v != null ? v.Sha : "",
                    haveCloud, haveCloud ? J.Long(h, "Bio", 0) : 0, haveCloud ? J.Str(h, "Sha") : "");
                if (way == CloudMerge.Way.Push)
                {
                    try { if (await PushLife(st, local[seed], v)) { rep.LivesUp++; upload[seed] = CloudMerge.Upload.Accepted; } }
                    catch (NexusException e) when (e.Kind == NexusFail.Refused)
                    {
                        // A refusal is recorded per seed so Departures can keep a buddy whose life
                        // the account would not take. A push that sends nothing leaves no entry.
                        upload[seed] = CloudMerge.Upload.Refused;
                        rep.Refused++;
                        Debug.Log("[NEXUS] the account did not take the life of " + seed.Substring(0, 12) + " (" + e.Message + ")");
                    }
                }
                else if (way == CloudMerge.Way.Pull) { if (await PullLife(st, seed, local[seed], rep)) rep.LivesDown++; }
                else rep.LivesKept++;
            }
            foreach (string seed in plan.Add)
                if (await PullLife(st, seed, null, rep)) rep.Joined++;
            // The second account read is made only when there is something that might leave. Only
            // its Lives list is used, as the second look.
            if (plan.Depart.Count == 0) return;
            var second = new List<string>();
            foreach (object x in J.Arr((await Rpc("account", Body().Key("since").Int(long.MaxValue / 2).Key("client").Int(ClientVersion).End().ToString()))["Lives"]))
                second.Add(J.Str(J.Obj(x), "Seed"));
            CloudMerge.DeparturePlan dp = CloudMerge.Departures(local.Keys, cloud.Keys, second, upload);
            // A seed leaves only when the departure plan says so, with the reason from dp.Why; the
            // rest are counted as held.
            foreach (string seed in dp.Leave) { st.Leave(seed, dp.Why[seed]); rep.Departed++; }
            foreach (string seed in dp.Stay) rep.Held++;
        }

        /// <summary>The account's home custody mirrored here, and the parcels the account carried
        /// to this side taken in.</summary>
        static async Task Home(ArchiveStore st, JObj acc, SyncReport rep)
        {
            var lines = new List<CustodyLine>();
            foreach (object x in J.Arr(acc["Custody"])) lines.Add(J.Read<CustodyLine>(J.Obj(x)));
            // An empty custody list leaves the archive's custody untouched rather than clearing
            // it.
            if (lines.Count > 0) st.MirrorCustody(lines);
            foreach (object x in J.Arr(acc["Parcels"]))
            {
                JObj p = J.Obj(x);
                // Only parcels addressed to this archive's role are taken: ToHome ones on the home
                // side, the others elsewhere.
                if (p == null || J.Bool(p, "ToHome") != st.IsHomeRole) continue;
                var items = new List<ParcelLine>();
                foreach (object y in J.Arr(p["Items"])) { JObj l = J.Obj(y); if (l != null) items.Add(new ParcelLine { Item = J.Str(l, "item"), N = J.Int(l, "n", 0) }); }
                bool already;
                string why = st.TakeInParcel(J.Str(p, "Id"), items, J.Bool(p, "ToHome"), true, out already);
                if (why != null) { rep.Warn("a parcel from the account was not taken in (" + why + ")"); continue; }
                // The server is told a parcel was taken only after TakeInParcel returned no
                // reason, so a refused parcel stays with the account.
                await Rpc("parcel_taken", Body().Key("Id").Str(J.Str(p, "Id")).End().ToString());
            }
        }

        static async Task<bool> PushLife(ArchiveStore st, EntityRow row, VaultRow v)
        {
            // Returns false without any request when there is no stored blob or LifeBlob.Up
            // declines it. A Refused failure from life_put propagates to the caller.
            if (v == null || v.Gz == null) return false;
            CloudLife c = LifeBlob.Up(row.Id, v.Gz, v.Sha, v.JsonBytes, v.Bio, v.Alive, row.Provenance ?? "");
            if (c == null) return false;
            await Rpc("life_put", LifeJson(c));
            return true;
        }

        public static string LifeJson(CloudLife c)
        {
            // The writer's buffer is sized from the blob length plus 512 for the remaining fields.
            return J.W(c.Gz.Length + 512).Obj().Key("Seed").Str(c.Seed).Key("Gz").Str(c.Gz).Key("Sha").Str(c.Sha)
                .Key("JsonBytes").Int(c.JsonBytes).Key("Bio").Int(c.Bio).Key("Alive").Bool(c.Alive).Key("Origin").Str(c.Origin).End().ToString();
        }

        static async Task<bool> PullLife(ArchiveStore st, string seed, EntityRow row, SyncReport rep)
        {
            var c = J.Read<CloudLife>(await Rpc("life_get", Body().Key("Seed").Str(seed).End().ToString()));
            byte[] gz; string json, why;
            Sim sim = LifeBlob.Accept(c, st.GenomeOf, out gz, out json, out why);
            // A refused life counts against the report and returns false, so the caller does not
            // count it as pulled or joined.
            if (sim == null) { rep.Refused++; rep.Warn("the account's life of " + seed.Substring(0, 12) + " was refused (" + why + ")"); return false; }
            if (row == null) row = st.AddEntity(seed, "cloud", sim, true);
            // When the blob does not state its JSON size, the UTF-8 byte count of the accepted
            // JSON is recorded instead.
            st.AdoptLife(row, gz, c.Sha, c.JsonBytes > 0 ? c.JsonBytes : System.Text.Encoding.UTF8.GetByteCount(json), sim);
            return true;
        }

        /// <summary>Applies one paid order to the archive: its grant, the lives that came with it,
        /// and the balance the server reported.</summary>
        public static async Task Apply(ArchiveStore st, Purchase p, string listing = null)
        {
            // Returns without any effect on a null store or order.
            if (st == null || p == null) return;
            var lives = new Dictionary<string, KeyValuePair<byte[], Sim>>(StringComparer.Ordinal);
            foreach (string seed in p.LifeSeeds)
            {
                if (!J.IsHex64(seed)) continue;
                // A life bundled with the order is used first; only a missing one is fetched, and
                // only while signed in.
                CloudLife c = p.Lives.FirstOrDefault(x => x.Seed == seed);
                if (c == null && SignedIn)
                {
                    try { c = J.Read<CloudLife>(await Rpc("life_get", Body().Key("Seed").Str(seed).Key("Listing").Str(listing ?? "").End().ToString())); }
                    catch (NexusException e) { Debug.LogWarning("[NEXUS] the life of " + seed.Substring(0, 12) + " did not come (" + e.Message + ") -- it hatches anew"); }
                }
                if (c == null) continue;
                byte[] gz; string json, why;
                Sim sim = LifeBlob.Accept(c, st.GenomeOf, out gz, out json, out why);
                if (sim != null) lives[seed] = new KeyValuePair<byte[], Sim>(gz, sim);
                else Debug.LogWarning("[NEXUS] the life of " + seed.Substring(0, 12) + " was refused (" + why + ") -- it hatches anew");
            }
            // The home vale's food, stims and plans come only in the phone's parcels.
            if (p.Id.Length > 0) st.ApplyPurchase(NexusMarket.Grant(p), lives, !st.IsHomeRole);
            // A negative Bits means the order reported no balance, so the current one is kept.
            if (p.Bits >= 0) { Bits = p.Bits; st.MirrorBalance(p.Bits); }
            Touch();
        }

        /// <summary>The archive's lives and account state go up now.</summary>
        public static async Task Uplink()
        {
            // Uplink reads the account to learn which lives it already holds, then pushes each
            // local life whose head blob differs by Sha, and finally merges state.
            if (!SignedIn || !ArchiveSlot.IsOnline || ArchiveSlot.Active != AccountSlot) return;
            using (ArchiveStore st = OpenAccountStore())
            {
                JObj acc = await Rpc("account", Body().Key("since").Int(st.BuySeq).Key("client").Int(ClientVersion).End().ToString());
                var cloud = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (object x in J.Arr(acc["Lives"])) { JObj h = J.Obj(x); if (h != null) cloud[J.Str(h, "Seed")] = J.Str(h, "Sha"); }
                foreach (EntityRow r in st.All())
                {
                    VaultRow v = st.VaultHead(r);
                    string sha;
                    // A life is skipped when it has no blob or the account's Sha matches; unknown
                    // seeds and changed ones are pushed.
                    if (v == null || v.Gz == null || (cloud.TryGetValue(r.Id, out sha) && sha == v.Sha)) continue;
                    await PushLife(st, r, v);
                }
                await PutState(st, J.Obj(acc["State"]));
            }
        }

        /// <summary>Soon (off the caller's frame): the lives and state go up.</summary>
        public static void UplinkSoon()
        {
            // The flag is raised before the delayed job starts and cleared in Later's finally,
            // even when the job throws.
            if (_uplinkQueued || !SignedIn || !ArchiveSlot.IsOnline) return;
            _uplinkQueued = true;
            Background(Later(Uplink, () => _uplinkQueued = false), "uplink");
        }

        /// <summary>Soon: only the account state (looks, decorations, wall) goes up.</summary>
        public static void UplinkStateSoon()
        {
            if (_stateQueued || !SignedIn || !ArchiveSlot.IsOnline) return;
            _stateQueued = true;
            // This state-only push still reads the account first, because PutState merges with the
            // account's current state.
            Background(Later(async () =>
            {
                using (ArchiveStore st = OpenAccountStore())
                {
                    JObj acc = await Rpc("account", Body().Key("since").Int(st.BuySeq).Key("client").Int(ClientVersion).End().ToString());
                    await PutState(st, J.Obj(acc["State"]));
                }
            }, () => _stateQueued = false), "state uplink");
        }

        static async Task Later(Func<Task> job, Action done)
        {
            // The half-second delay runs the job off the caller's frame and lets several quick
            // requests share one push.
            await Task.Delay(500);
            try { await job(); }
            finally { done(); }
        }

        /// <summary>The profile (name, picture, record) is read again when older than `age` seconds.</summary>
        public static void RefreshProfileSoon(float age)
        {
            // The timestamp moves before the read starts, so calls within age seconds start no
            // second read even if this one fails. Example: age 60, last read at 100 s, now 130 s
            // gives 30 < 60 and returns.
            if (!SignedIn || Time.realtimeSinceStartup - _profileAt < age) return;
            _profileAt = Time.realtimeSinceStartup;
            Background(ReadProfile(), "profile");
        }

        static async Task ReadProfile()
        {
            Profile(await Rpc("account", Body().Key("since").Int(long.MaxValue / 2).Key("client").Int(ClientVersion).End().ToString()));
            Touch();
        }

        /// <summary>A SOLD notice was shown: the server hears which was the newest seen.</summary>
        public static void SeenNotices(long id)
        {
            if (!SignedIn) return;
            // The report runs in the background; the caller does not wait for it.
            Background(Rpc("notices_seen", Body().Key("Id").Int(id).End().ToString()), "notices seen");
        }
    }
}

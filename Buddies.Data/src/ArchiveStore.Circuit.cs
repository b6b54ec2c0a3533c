using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data.Circuit;
using SQLite;

namespace Buddies.Data
{
    public sealed partial class ArchiveStore : IDisposable
    {
        /// <summary>
        /// One buddy's parts, ready to seal into a capsule - and refused, with a reason, if the
        /// archive cannot make one. A buddy in a vale stays a vale's: bring it home first.
        /// </summary>
        public StasisParts StasisOf(string seed, out string why)
        {
            // Every check below runs under Gate, so the row, vault and battle record are read from
            // one consistent moment.
            lock (Gate) { Closed("make a capsule");
            why = null;
            var row = Get(seed);
            if (row == null) {
                why = "not in this archive"; return null;
            }
            if (row.Status == "resident") {
                why = "it lives in a vale - bring it home first"; return null;
            }
            // A buddy that is off the shelf is refused, and its shelf tag, lowercased, is given as
            // the reason.
            if (OffShelf(row.Id)) {
                why = "it is " + ShelfTag(row.Id).ToLowerInvariant(); return null;
            }

            LoadLife(row);
            var v = _db.Find<VaultRow>(row.VaultKey);
            // Without the compressed life and a 64-hex sha the capsule could not be checked again
            // on redeem, so it is refused here instead.
            if (v == null || v.Gz == null || !IsHex64(v.Sha)) {
                why = "its life could not be read"; return null;
            }
            var br = _db.Find<BattleRecRow>(row.Id);
            var deco = Decor(row.Id);
            return new StasisParts {
                Seed = row.Id,
                Name = row.Name,
                Rarity = row.Rarity,
                Nick = deco?.Nick ?? "",
                Sha = v.Sha,
                Gz = v.Gz,
                JsonBytes = v.JsonBytes,
                Bio = v.Bio,
                Alive = v.Alive,
                Soul = Soul12,
                Wins = br?.Wins ?? 0,
                Losses = br?.Losses ?? 0,
                Draws = br?.Draws ?? 0,
                Battles = br?.Battles ?? 0
            };
            }
        }

        /// <summary>
        /// Seal one buddy out of this archive and into a capsule the store keeps - together with the
        /// capsule's own transfer record, one transaction. Refused if the life changed since the
        /// capsule was made.
        /// </summary>
        public void ReleaseIntoCapsule(StasisParts p, string code)
        {
            EntityRow row; long now;
            lock (Gate) { Closed("make a capsule");
            if (p == null || string.IsNullOrEmpty(code))
                throw new ArgumentException("ReleaseIntoCapsule: no capsule");
            row = Get(p.Seed);
            if (row == null)
                throw new InvalidOperationException(
                    "ReleaseIntoCapsule: " + p.Seed.Substring(0, 12) + " is not in this archive");
            var v = _db.Find<VaultRow>(row.VaultKey);
            // Comparing the sha with the one taken when the capsule was made keeps a capsule from
            // sealing a life that has moved on since.
            if (v == null || v.Sha != p.Sha)
                throw new InvalidOperationException(
                    "ReleaseIntoCapsule: the life changed since the capsule was made -- make it again");
            now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _db.RunInTransaction(() => {
                // InsertOrReplace keeps a single wall row per seed, so sealing the same seed again
                // overwrites its earlier capsule entry.
                _db.InsertOrReplace(new CapsuleMadeRow {
                    Seed = row.Id, Name = row.Name, Rarity = row.Rarity,
                    Code = code, Chars = code.Length, At = now
                });
                // The battle record is deleted before the entity goes, and all of it shares one
                // transaction, so a failure leaves the buddy fully in place.
                _db.Delete<BattleRecRow>(row.Id);
                RemoveEverywhere(row);
                _db.Insert(new TradeRow {
                    Dir = "out", Seed = row.Id, Other = "", OtherSoul = "",
                    Kind = "stasis", Fee = 0, At = now
                });
            });
            // The feat and the log run only after the commit, so a failed transaction counts
            // nothing.
            AddFeat("capsules_made", 1);
            Log("[CAPSULE] " + row.Id.Substring(0, 12) + " " + row.Name +
                " sealed into a stasis capsule (" + code.Length + " chars) -- it left this archive with its life");
        } }

        public List<CapsuleMadeRow> CapsulesMade() {
            lock (Gate) return _db.Table<CapsuleMadeRow>().OrderByDescending(c => c.At).ToList();
        }

        public CapsuleMadeRow CapsuleMade(string seed) {
            lock (Gate) return _db.Find<CapsuleMadeRow>(Rng.NormHex(seed));
        }

        /// <summary>Take a capsule back off the wall; the row is keyed on the seed.</summary>
        public void ForgetCapsule(string seed) {
            lock (Gate) {
                string id = Rng.NormHex(seed);
                _db.Delete<CapsuleMadeRow>(id);
                // Math.Min guards against ids shorter than 12 characters, since the seed is not
                // checked here.
                Log("[CAPSULE] forgot the capsule of " + id.Substring(0, Math.Min(12, id.Length)));
            }
        }

        /// <summary>
        /// Redeem a capsule into this archive - one transaction: curator fee, archive row, life,
        /// battle record, nick, and the transfer record. Refused:
        ///   - anything that is not a stasis, web or pb capsule
        ///   - a seed this archive already holds
        ///   - a stasis capsule whose life fails the guard, or whose sha is not hex
        /// A fee the archive cannot cover, and a full archive, are refusals with the numbers.
        /// A capsule of this archive's own soul comes back without a fee.
        /// </summary>
        public CapsuleOut RedeemCapsule(CapsuleIn c) {
            lock (Gate) {
            Closed("redeem a capsule");
            var r = new CapsuleOut();
            string id = Rng.NormHex(c == null ? "" : c.Seed ?? "");
            // An id that is not 64 hex characters after normalising, or any kind outside stasis,
            // web and pb, is refused before anything else is looked at.
            if (c == null || !IsHex64(id)
                || c.Kind != "stasis" && c.Kind != "web" && c.Kind != "pb")
            { r.Why = "not a capsule"; return r; }
            r.Seed = id;
            // A seed already held is refused before the fee or room checks, so a duplicate never
            // costs bits.
            if (Get(id) != null) { r.Why = "you already hold this buddy"; return r; }
            // A capsule counts as coming back only when it names a soul and that soul is this
            // archive's own; an empty FromSoul never matches, so it always pays the fee.
            bool back = !string.IsNullOrEmpty(c.FromSoul) && c.FromSoul == Soul12;
            int fee = back ? 0 : CapsuleFee;
            // Room is checked before the fee so a full archive reports its count and capacity even
            // when bits are also short.
            if (!HasRoom) {
                r.Why = "the archive is full (" + Count + " of " + Capacity + ")";
                return r;
            }
            // This is only a pre-check for the message; the spend inside the transaction can still
            // refuse and leave r.Why set.
            if (Bits < fee) {
                r.Why = "the curator fee is " + fee + " bits (you hold " + Bits + ")";
                return r;
            }
            // The life is checked before any write, so a refused capsule writes nothing.
            if (c.Kind == "stasis") {
                string why;
                if (c.Life == null || !Guard(c.Life, id, out why) || c.Gz == null || c.Gz.Length == 0
                    || !IsHex64(c.Sha)) { r.Why = "the capsule's life did not pass the check"; return r; }
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string prov = c.Kind == "stasis" ? "capsule" : c.Kind == "web" ? "web code" : "pb capsule";
            _db.RunInTransaction(() => {
                // Returning from the lambda here ends the transaction with nothing written; the
                // caller sees r.Why and stops before the feat and the log.
                if (fee > 0 && !SpendBits(fee, "capsule fee " + id.Substring(0, 8))) {
                    r.Why = "the curator fee is " + fee + " bits"; return;
                }
                // Only a stasis capsule carries a life; web and pb capsules hatch a fresh life
                // from the seed.
                EntityRow row = AddEntity(id, prov, c.Kind == "stasis" ? c.Life : Hatch(id));
                if (c.Kind == "stasis")
                    _db.InsertOrReplace(new VaultRow {
                        Key = row.VaultKey, Gz = c.Gz, Sha = c.Sha, JsonBytes = c.JsonBytes,
                        SavedAt = now, Bio = c.Life.Clocks.Bio, Alive = c.Life.Alive
                    });
                // A record of all zeros writes no battle row, which matches how a buddy with no
                // battles looks when it is sealed.
                if (c.Kind == "stasis" && (c.Wins + c.Losses + c.Draws + c.Battles) > 0) {
                    var br = _db.Find<BattleRecRow>(id) ?? new BattleRecRow { Id = id };
                    br.Wins = Clamp(c.Wins);
                    br.Losses = Clamp(c.Losses);
                    br.Draws = Clamp(c.Draws);
                    // Battles is never less than wins plus losses plus draws, so a capsule with
                    // wins 3, losses 2, draws 0 and battles 1 stores battles 5.
                    br.Battles = Math.Max(Clamp(c.Battles), br.Wins + br.Losses + br.Draws);
                    _db.InsertOrReplace(br);
                }
                // This reads c.Nick.Length, so a capsule with a null Nick throws here inside the
                // transaction.
                if (c.Nick.Length > 0) SetDecor(new DecorRow { Seed = id, Nick = c.Nick });
                // Taking back your own capsule removes its wall row and the newest matching "out"
                // trade, so a seal and its return leave the trade count as it was.
                if (back) {
                    _db.Delete<CapsuleMadeRow>(id);
                    int last = _db.ExecuteScalar<int>(
                        "select coalesce(max(Id), 0) from trades where Dir = 'out' and Seed = ?", id);
                    // Only the single highest trade id for this seed is removed; earlier seals of
                    // the same seed stay in the ledger.
                    if (last > 0) _db.Delete<TradeRow>(last);
                } else {
                    _db.Insert(new TradeRow {
                        Dir = "in", Seed = id, Other = c.From ?? "", OtherSoul = c.FromSoul ?? "",
                        Kind = c.Kind, Fee = fee, At = now
                    });
                }
                r.Name = row.Name; r.Fee = fee; r.Back = back; r.Balance = Bits;
            });
            // The fee refusal is only known after the transaction, so the feat and the log must
            // wait until r.Why has been checked.
            if (r.Why != null) return r;
            if (!back) AddFeat("capsules_in", 1);
            // When the capsule is not coming back, a missing or empty From is logged as a
            // curator.
            Log("[CAPSULE] redeemed " + id.Substring(0, 12) + " " + r.Name + " (" + c.Kind +
                (back ? ", taken back" : ", from " + (!string.IsNullOrEmpty(c.From) ? c.From : "a curator")) +
                ") for " + fee + " bits");
            return r;
        } }

        /// <summary>
        /// Keeps the imported counts between 0 and 1,000,000, so a negative or huge count from a
        /// capsule cannot be stored.
        /// </summary>
        static int Clamp(int v) { return Math.Max(0, Math.Min(1000000, v)); }

        /// <summary>Trades out, and trades in from another soul; the server ledger keeps its own count.</summary>
        public int TradeCount() { lock (Gate) {
            // On the server ledger the count is whatever MirrorTrades last stored, not anything
            // counted locally.
            if (ServerLedger) return PrefNum("trades_server");
            // Trades in from this archive's own soul are not counted, and a taken-back capsule has
            // already had its "out" row removed, so a round trip adds nothing.
            return _db.ExecuteScalar<int>(
                "select count(*) from trades where Dir = 'out' or (Dir = 'in' and OtherSoul <> ?)", Soul12);
        } }

        /// <summary>
        /// Negative counts are ignored, and the pref is written only when the value changes.
        /// </summary>
        public void MirrorTrades(int n) { lock (Gate) { if (!ServerLedger || n < 0) return; if (PrefNum("trades_server") != n) SetPref("trades_server", n.ToString(CultureInfo.InvariantCulture)); } }

        public List<TradeRow> Trades(int last = 50) { lock (Gate) {
            // At least one row is always asked for, even when last is zero or negative.
            return _db.Table<TradeRow>().OrderByDescending(t => t.Id).Take(Math.Max(1, last)).ToList();
        } }

        int PrefNum(string key) {
            // A missing or unparsable pref reads as 0.
            int v; return int.TryParse(Pref(key, "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        static string Num(long v) { return v.ToString(CultureInfo.InvariantCulture); }

        public int SignalStreak { get { lock (Gate) return PrefNum(DailyStreak); } }
        public int SignalBest { get { lock (Gate) return PrefNum(DailyBest); } }

        public bool SignalCollected(DateTime local) { lock (Gate) return Pref(DailyLast, "") == LocalDays.Of(local); }

        /// <summary>
        /// Claim the day: pay Next's reward and move the refs - or report already-paid and
        /// change nothing.
        /// </summary>
        public DailyResult CollectDailySignal(DateTime local) { lock (Gate) return CollectDailySignal(local, null); }

        /// <summary>
        /// A peek, not the first half of the claim: Next over the same refs, and nothing written.
        /// </summary>
        public DailyResult DailySignalPreview(DateTime local) { lock (Gate) {
            var d = local.Date;
            return DailySignal.Next(Pref(DailyLast, null), PrefNum(DailyStreak), Pref(DailySplice, null),
                LocalDays.Of(d), LocalDays.Of(d.AddDays(-1)), LocalDays.Of(d.AddDays(-2)),
                LocalDays.Month(d), TokenPiecesOwned(), Equipped("badge").Length > 0,
                out _);
        } }

        /// <summary>Owned token pieces - the claim's reward reads this count.</summary>
        public int TokenPiecesOwned() { lock (Gate) {
            int n = 0;
            foreach (var id in OwnedPieces()) {
                var item = Market.Cosmetics.Of(id);
                if (item != null && item.Kind == "token") n++;
            }
            return n;
        } }

        /// <summary>
        /// The natural die on [0,1): DailyRoll clamped into range when set, the sandbox's high roll,
        /// or the shared dice.
        /// </summary>
        double Roll01()
        {
            if (DailyRoll != null)
            {
                double r = DailyRoll();
                // An injected roll is clamped to [0, 1): negatives become 0, and 1 or more becomes
                // just under 1.
                return r < 0 ? 0 : (r >= 1 ? 0.9999999999 : r);
            }
            // The sandbox always rolls high, so a roll-gated free piece there depends only on how
            // FreePieceDue treats 0.99.
            if (IsSandbox) return 0.99;
            // The shared dice are locked on their own because Random is not thread-safe.
            lock (_dailyDice) return _dailyDice.NextDouble();
        }

        /// <summary>The claim with the free piece taken from what the server paid, if anything.</summary>
        public DailyResult CollectDailySignal(DateTime local, ServerPaid paid)
            { lock (Gate) return CollectDailySignal(local, paid, paid == null ? null : paid.Piece); }

        /// <summary>
        /// CollectDailySignal with the free piece taken from the server: without a payment the piece
        /// is rolled here, with one only the server's piece is granted.
        /// </summary>
        public DailyResult CollectDailySignal(DateTime local, ServerPaid paid, string freePiece) { lock (Gate) {
            var d = local.Date;
            string today = LocalDays.Of(d), yesterday = LocalDays.Of(d.AddDays(-1)), twoAgo = LocalDays.Of(d.AddDays(-2));
            var r = default(DailyResult);
            int bal = 0;
            _db.RunInTransaction(() => {
                string sp;
                r = DailySignal.Next(Pref(DailyLast, null), PrefNum(DailyStreak), Pref(DailySplice, null),
                    today, yesterday, twoAgo, LocalDays.Month(d), TokenPiecesOwned(),
                    Equipped("badge").Length > 0, out sp);
                // A claim already made writes no prefs, pays nothing and logs nothing.
                if (!r.Paid) return;                       // already claimed: change nothing, pay nothing
                SetPref(DailyLast, today);
                SetPref(DailyStreak, Num(r.Streak));
                // The best streak only ever rises.
                if (r.Streak > PrefNum(DailyBest)) SetPref(DailyBest, Num(r.Streak));
                if (sp != null) SetPref(DailySplice, sp);
                bal = paid == null ? EarnBits(r.Reward, "daily signal")
                    : MirrorPaid(paid, "daily signal");
                if (paid == null) {
                    var pool = Market.PieceGrants.Pool(PieceHeld);
                    // Both draws call Roll01 separately, so with an injected DailyRoll each call
                    // takes its own value.
                    if (pool.Count > 0 && (r.IsMilestone || DailySignal.FreePieceDue(r.Streak, false, Roll01()))) {
                        var pick = Market.PieceGrants.Pick(pool, Roll01());
                        if (pick != null) { SetPref("owned:" + pick.Id, "1"); r.FreePiece = pick.Id; }
                    }
                }
                else if (!paid.Already && !string.IsNullOrEmpty(freePiece)
                        && Market.Cosmetics.Of(freePiece) != null)
                    { SetPref("owned:" + freePiece, "1"); r.FreePiece = freePiece; }
                // Task ledgers from any day but today are cleared on each paid claim; today's keys
                // stay.
                _db.Execute("delete from prefs where Key like 'task:%' and Key not like ?", "task:" + today + ":%");
            });
            if (r.Paid)
                Log("[CIRCUIT] daily signal " + today + " day " + r.Streak +
                    (r.Spliced ? " SPLICED" : "") + (r.IsMilestone ? " MILESTONE" : "") +
                    " +" + r.Reward + (r.TokenBonus > 0 ? " (tokens +" + r.TokenBonus + ")" : "") +
                    (r.BadgeBonus > 0 ? " (badge +" + r.BadgeBonus + ")" : "") +
                    (r.FreePiece != null ? " free piece " + r.FreePiece : "") + " -> " + bal);
            return r;
        } }

        static string TaskKey(string day, int i) { return "task:" + day + ":" + i.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// The checklist panel's read: today's tasks with live progress, claims, and the
        /// all-tasks latch.
        /// </summary>
        public TasksToday Tasks(DateTime local) { lock (Gate) {
            string day = LocalDays.Of(local);
            var t = new TasksToday { Day = day, AllBonus = Pref("task:" + day + ":all", "") == "1" };
            var list = SignalTasks.ForDay(day);
            for (int i = 0; i < list.Count; i++) {
                var s = new TaskState {
                    Index = i, Task = list[i],
                    Claimed = Pref(TaskKey(day, i) + ":claimed", "") == "1",
                    Got = list[i].Live ? Math.Min(list[i].Need,
                            _db.ExecuteScalar<int>("select count(*) from entities where FormFactor = ?", list[i].Form))
                        : Math.Min(list[i].Need, PrefNum(TaskKey(day, i))),
                };
                t.Tasks.Add(s);
            }
            return t;
        } }

        /// <summary>
        /// Count one event into the day's task ledgers; returns the tasks it newly completed, or null.
        /// </summary>
        public List<SignalTask> TaskEvent(string kind, DateTime local, string elem = null, string mode = null, int n = 1)
        { lock (Gate) {
            string day = LocalDays.Of(local);
            var list = SignalTasks.ForDay(day);
            List<SignalTask> done = null;
            _db.RunInTransaction(() => {
            for (int i = 0; i < list.Count; i++)
                if (SignalTasks.Counts(list[i], kind, elem, mode))
                {
                    int got = PrefNum(TaskKey(day, i));
                    if (SignalTasks.Tick(list[i], ref got, n)) (done ?? (done = new List<SignalTask>())).Add(list[i]);
                    SetPref(TaskKey(day, i), Num(got));
                }
            });
            if (done != null) Log("[CIRCUIT] task complete (" + kind + "): " +
                string.Join(", ", done.Select(x => x.Label).ToArray()));
            return done;
        } }

        /// <summary>Claim done task <paramref name="i"/>: reward, and the latch-once all bonus.</summary>
        public ClaimResult ClaimTask(int i, DateTime local) { lock (Gate) return ClaimTask(i, local, null); }

        /// <summary>
        /// Null when claimable; otherwise the Why a refused claim would return. out reward and
        /// allBonus let the panel show the row's bits and the bonus without re-deriving them.
        /// </summary>
        public string TaskClaimable(int i, DateTime local, out int reward, out bool allBonus)
        { lock (Gate) { reward = 0; allBonus = false;
            var tk = Tasks(local);
            if (i < 0 || i >= tk.Tasks.Count) return "no such task";
            var t = tk.Tasks[i];
            if (t.Claimed) return "already claimed";
            if (!t.Done) return "not complete yet";
            reward = t.Task.Reward;
            // The all bonus goes only to the claim that leaves no other task unclaimed, and only
            // while the day's latch is unset.
            bool others = true;                              // every OTHER task claimed -> this claim is the last one
            foreach (var o in tk.Tasks) if (o.Index != i && !o.Claimed) others = false;
            allBonus = others && !tk.AllBonus;
            return null; } }

        public ClaimResult ClaimTask(int i, DateTime local, ServerPaid paid)
        { lock (Gate) {
            var r = default(ClaimResult);
            _db.RunInTransaction(() => {
                // The task state is re-read inside the transaction, so two claims at once cannot
                // both pay.
                var tk = Tasks(local);
                if (i < 0 || i >= tk.Tasks.Count) { r.Why = "no such task"; return; }
                var t = tk.Tasks[i];
                if (t.Claimed) { r.Why = "already claimed"; return; }
                if (!t.Done) { r.Why = "not complete yet"; return; }
                SetPref(TaskKey(tk.Day, i) + ":claimed", "1");
                r.Paid = t.Task.Reward;
                bool others = true;
                foreach (var o in tk.Tasks) if (o.Index != i && !o.Claimed) others = false;
                bool lastOne = others && !tk.AllBonus;
                if (lastOne) { SetPref("task:" + tk.Day + ":all", "1"); r.Bonus = 20; }
                if (paid == null) {
                    r.Balance = EarnBits(r.Paid, "signal task");
                    // Without a server payment the bonus is a second earn, and Balance ends as the
                    // figure after both.
                    if (lastOne) r.Balance = EarnBits(r.Bonus, "all signals answered");
                } else r.Balance = MirrorPaid(paid, lastOne ? "signal task + all signals" : "signal task");
            });
            Log("[CIRCUIT] claim task " + i + " -> " + (r.Why ??
                ("+" + r.Paid + (r.Bonus > 0 ? " +" + r.Bonus + " ALL" : "") + " = " + r.Balance)));
            return r;
        } }

        public bool CommendationClaimed(string id) { lock (Gate) return Pref("achv:" + id, "") != ""; }

        public int ClaimedCount() {
            lock (Gate) return _db.ExecuteScalar<int>("select count(*) from prefs where Key like 'achv:%'");
        }

        /// <summary>Applied over the facts on the server ledger only.</summary>
        public FactsOverride FactsOverride { get; set; }

        /// <summary>The circuit's evaluable facts from the stores - one call the claim and board dials read.</summary>
        public CircuitFacts Facts() { lock (Gate) {
            var f = new CircuitFacts {
                Wins = _db.ExecuteScalar<int>("select count(*) from battles where Result = 'won'"),
                Battles = _db.ExecuteScalar<int>("select count(*) from battles")
            };
            var names = new HashSet<string>();
            var held = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in _db.Table<EntityRow>()) {
                f.Archive++;
                held.Add(row.Id);
                if (!string.IsNullOrEmpty(row.FormFactor)) f.Forms.Add(row.FormFactor);
                int r = Array.IndexOf(Tables.RARITIES_GEN2, row.Rarity);
                if (r >= 0) f.RarityCount[r]++;
                // TwinNames is set as soon as any non-empty name is seen a second time.
                if (!string.IsNullOrEmpty(row.Name) && !names.Add(row.Name)) f.TwinNames = true;
            }
            f.Bits = Bits;
            f.SurvivalBest = Math.Max(Feat("survStreak"),
                _db.ExecuteScalar<int>("select coalesce(max(PWins), 0) from battles where Mode = 'survival'"));
            f.SignalStreak = PrefNum(DailyStreak);
            f.Claimed = ClaimedCount();
            foreach (var key in Feats.FlagKeys) if (Feat(key) > 0) f.Flags.Add(key);
            foreach (var key in Feats.NumKeys) f.Nums[key] = Feat(key);
            MarketFacts(f, held, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // The override applies only on the server ledger, after the local facts are gathered.
            if (ServerLedger && FactsOverride != null) FactsOverride.ApplyTo(f);
            return f;
        } }

        /// <summary>The Bazaar leg of the facts.</summary>
        void MarketFacts(CircuitFacts f, HashSet<string> held, long nowMs) {
            var ids = OwnedWardrobePieces();
            f.Pieces = ids.Count;
            foreach (var id in ids) {
                f.Owned.Add(id);
                var li = Buddies.Data.Market.Cosmetics.Of(id);
                if (li != null && li.Rot != null) f.Limited++;
            }
            foreach (var id in Buddies.Data.Market.Wardrobe.FreeIds()) f.Owned.Add(id);
            foreach (var doc in Buddies.Data.Market.PieceGrants.EarnedDoctrines(WonModes()))
                f.EarnedDoctrines.Add(doc);
            f.Packs = BuysOf("pack:");
            f.Caches = BuysOf("cache:");
            f.Donated = BuysOf("extract");
            f.Trades = TradeCount();
            // Decors of seeds no longer held are skipped, so sealed buddies do not count as
            // decorated.
            foreach (var d in Decors()) if (d != null && held.Contains(d.Seed))
                if (!string.IsNullOrEmpty(d.Frame) || !string.IsNullOrEmpty(d.Border) || !string.IsNullOrEmpty(d.Finish))
                    f.Decorated++;
            var w = Wall(nowMs);
            f.WallFilled = w.Counts.Filled;
            f.WallTotal = w.Counts.Total;
            f.WallPct = w.Counts.Pct;
            f.WallRelics = w.Counts.Relics;
            f.WallAny = Buddies.Data.Market.WallRules.AnyFilled(w.Slots);
            f.WallRelic = Buddies.Data.Market.WallRules.HasRelic(w.Slots, w.GradeOf);
            f.WallMinimalist = Buddies.Data.Market.WallRules.Minimalist(w.Slots);
            f.WallOneOfEach = Buddies.Data.Market.WallRules.OneOfEach(w.Slots);
        }

        /// <summary>A commendation may pay once.</summary>
        public ClaimResult ClaimCommendation(string id) { lock (Gate) return ClaimCommendation(id, null); }

        /// <summary>
        /// The presentation check against the ledger's own facts: null when claimable, otherwise
        /// the Why a refused claim would return.
        /// </summary>
        public string CommendationClaimable(string id) { lock (Gate) {
            var c = Commendations.Of(id);
            if (c == null) return "unknown commendation";
            if (CommendationClaimed(c.Id)) return "already claimed";
            if (!Commendations.Ready(c, Facts())) return "not earned yet";
            return null;
        } }

        public ClaimResult ClaimCommendation(string id, ServerPaid paid) { lock (Gate) {
            var c = Commendations.Of(id);
            var r = default(ClaimResult);
            if (c == null) { r.Why = "unknown commendation"; return r; }
            _db.RunInTransaction(() => {
                if (CommendationClaimed(c.Id)) { r.Why = "already claimed"; return; }
                // A server payment skips the local facts check and pays the server's amount.
                if (paid == null && !Commendations.Ready(c, Facts())) { r.Why = "not earned yet"; return; }
                // The claim stores its time in milliseconds, and any non-empty value counts as
                // claimed.
                SetPref("achv:" + c.Id, Num(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                r.Paid = paid == null ? c.Bits : paid.Paid;
                r.Balance = paid == null ? EarnBits(c.Bits, "commendation " + c.Name)
                    : MirrorPaid(paid, "commendation " + c.Name);
                if (!string.IsNullOrEmpty(c.Unlock)) SetPref("owned:" + c.Unlock, "1");
            });
            Log("[CIRCUIT] claim commendation " + id + " -> " +
                (r.Why != null ? r.Why : "+" + r.Paid + " = " + r.Balance +
                    (c.Unlock != null ? " unlock " + c.Unlock : "")));
            return r;
        } }

        /// <summary>Ids owned under one key prefix: "owned:&lt;kind&gt;:&lt;id&gt;" -> id.</summary>
        public List<string> Owned(string kind) {
            lock (Gate) {
                string pre = "owned:" + kind + ":";
                // A like pattern is used, so an underscore or % in kind also matches other
                // characters.
                return _db.QueryScalars<string>("select Key from prefs where Key like ?", pre + "%")
                    .Select(k => k.Substring(pre.Length)).ToList();
            }
        }

        /// <summary>The newest unclaimed sortie.</summary>
        public SortieRow ActiveSortie() { lock (Gate)
            return _db.Query<SortieRow>("select * from sorties where Claimed = 0 order by Id desc limit 1").FirstOrDefault(); }

        public List<SortieRow> SortieLog(int n = SortieLogKeep) { lock (Gate)
            return _db.Query<SortieRow>("select * from sorties where Claimed = 1 order by Id desc limit ?",
                Math.Max(1, n)); }

        /// <summary>The active sortie carrying this seed, or null once it has ended.</summary>
        public SortieRow AwayOn(string seed, long nowMs) { lock (Gate) {
            var s = ActiveSortie();
            // A sortie whose end time has passed gives null even before it is claimed.
            if (s == null || nowMs >= s.EndsAt) return null;
            string n = Rng.NormHex(seed);
            return Array.IndexOf(s.SeedList(), n) >= 0 ? s : null;
        } }

        /// <summary>
        /// Launch the wing at nowMs for hrs hours. A Nexus dispatch passes serverId, recorded once;
        /// the companion passes none.
        /// </summary>
        public string DispatchSortie(IList<string> seeds, string fam, int hrs, long nowMs)
            { lock (Gate) return DispatchSortie(seeds, fam, hrs, nowMs, null); }

        public string DispatchSortie(IList<string> seeds, string fam, int hrs, long nowMs, string serverId)
        {
            string why;
            var ids = new List<string>();
            long restNow, ends;
            lock (Gate) { why = SortieArgs(seeds, fam, hrs, out ids);
            if (why != null) return why;
            if (serverId != null && !IsSortieServerId(serverId))
                return "the Nexus's sortie id is malformed";
            // With hrs 8, ends is nowMs plus 28,800,000.
            ends = nowMs + (long)hrs * 3600000L;
            // A dispatch from the server checks rest against the later of its time and the local
            // clock, so a stale T0 cannot clear a rest that is still running.
            restNow = serverId != null ? Math.Max(nowMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) : nowMs;
            _db.RunInTransaction(() => {
                // re-checked inside the transaction: two dispatches can pass the pre-check together
                why = SortieRefusal(ids, restNow);
                if (why != null) return;
                // A server id is recorded only once; a replayed dispatch is refused.
                if (serverId != null
                    && _db.ExecuteScalar<int>("select count(*) from sorties where ServerId = ?", serverId) > 0)
                { why = "that sortie is already recorded"; return; }
                var brows = new List<BattleRecRow>();
                // The rest end is set to the sortie's end, so every buddy rests until it returns.
                foreach (var s in ids) { var br = BattleRec(s); br.RestUntil = ends; br.RestMs = hrs * 3600000L; brows.Add(br); }
                _db.Insert(new SortieRow { Seeds = string.Join(",", ids.ToArray()), Fam = fam, Hrs = hrs, T0 = nowMs, EndsAt = ends, ServerId = serverId });
                foreach (var br in brows) _db.InsertOrReplace(br);
            });
            Log("[CIRCUIT] sortie " + fam + " " + hrs + "h " + string.Join(",", ids.Select(x => x.Substring(0, 8)).ToArray()) +
                (serverId != null ? " (the Nexus's " + serverId + ", T0 " + Num(nowMs) + ")" : "") +
                " -> " + (why ?? "AWAY"));
            return why; }
        }

        /// <summary>
        /// The pre-dispatch refusal, the same SortieRefusal the dispatch re-checks. Null when the
        /// wing would pack.
        /// </summary>
        public string SortieDispatchable(IList<string> seeds, string fam, int hrs, long nowMs) { lock (Gate) {
            List<string> ids;
            return SortieArgs(seeds, fam, hrs, out ids) ?? SortieRefusal(ids, nowMs); } }
    }
}

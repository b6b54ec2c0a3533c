using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data.Circuit;
using SQLite;

namespace Buddies.Data
{
    public sealed partial class ArchiveStore : IDisposable
    {
        /// <summary>The war's marks for this buddy: its wins and losses together. Reads straight from the data file.</summary>
        public int ServiceOf(string seed)
        {
            // Wins and losses are summed from the same battle record; draws do not count towards
            // service.
            lock (Gate)
            {
                var b = BattleRec(seed);
                return b.Wins + b.Losses;
            }
        }

        /// <summary>Home marks: how many of this service a loop ceremony has already counted.</summary>
        public int MarksSeen(string seed) { lock (Gate) return PrefNum("marks:" + Rng.NormHex(seed)); }
        public void SetMarksSeen(string seed, int n) { lock (Gate) SetPref("marks:" + Rng.NormHex(seed), Num(n)); }

        /// <summary>A sandbox-only lever: raises a buddy's record, never lowers it; any other store refuses.</summary>
        public void DevSetService(string seed, int wins, int losses)
        {
            lock (Gate)
            {
                // Only a sandbox store accepts this; every other store throws before reading or
                // writing, so a live record cannot be touched through this path.
                if (!IsSandbox) throw new InvalidOperationException("DevSetService refused: not a sandbox store (BD-69) " + Slot);
                var b = BattleRec(seed);
                // Each field takes the larger of the stored and requested value, so a call can
                // only raise the record. A call with 2 wins against a stored 5 leaves 5.
                b.Wins = Math.Max(b.Wins, wins);
                b.Losses = Math.Max(b.Losses, losses);
                // Battles is lifted to at least wins plus losses plus draws, so the total never
                // falls below its parts. With 5 wins, 3 losses, 1 draw and 7 battles stored,
                // battles becomes 9.
                b.Battles = Math.Max(b.Battles, b.Wins + b.Losses + b.Draws);
                _db.InsertOrReplace(b);
            }
        }

        /// <summary>
        /// Returns a refusal text, or null when the arguments are acceptable. On refusal, ids may
        /// be null (wrong count) or hold the normalised seeds (later checks).
        /// </summary>
        private static string SortieArgs(IList<string> seeds, string fam, int hrs, out List<string> ids)
        {
            ids = null;
            // Exactly three seeds are required; null or any other count is refused before
            // normalising.
            if (seeds == null || seeds.Count != 3) return "a sortie takes three buddies";
            ids = seeds.Select(Rng.NormHex).ToList();
            // Seeds are compared after normalising, so two spellings of one seed count as a
            // duplicate and the squad is refused.
            if (ids.Distinct().Count() != 3 || ids.Any(x => !IsHex64(x))) return "three different buddies";
            if (Array.IndexOf(Sorties.Fams, fam) < 0) return "unknown family";
            if (Array.IndexOf(Sorties.Hours, hrs) < 0) return "4, 8 or 12 hours";
            return null;
        }

        /// <summary>
        /// Checks the store rather than the arguments: only one unclaimed sortie may exist, and
        /// every member must be archived and not resting at nowMs.
        /// </summary>
        private string SortieRefusal(IList<string> ids, long nowMs)
        {
            if (ActiveSortie() != null) return "one sortie at a time";
            foreach (var seed in ids)
            {
                if (Get(seed) == null) return "not in the archive";
                // A rest that ends exactly at nowMs no longer blocks; only RestUntil strictly
                // after now refuses.
                if (BattleRec(seed).RestUntil > nowMs) return "resting";
            }
            return null;
        }

        private static bool IsSortieServerId(string s)
        {
            // A server id is 'S' followed by 24 lowercase hex digits, 25 characters in all;
            // uppercase hex is rejected.
            if (s == null || s.Length != 25 || s[0] != 'S') return false;
            for (var i = 1; i < s.Length; i++)
            {
                var c = s[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }

        /// <summary>On the clock: pick the debrief up — the squad pays and the log stays — when the
        /// squad is back. While it runs the answer says how long.</summary>
        public ClaimResult ClaimSortie(long nowMs, Func<string, string> famOf, out SortieDebrief debrief) { lock (Gate) return ClaimSortie(nowMs, famOf, out debrief, null); }
        /// <summary>The summit's "This card" paragraph: the same pure resolution ClaimSortie
        /// uses, read WITHOUT claiming — nothing paid, nothing stamped, nothing claimed, under the SAME
        /// key the debrief would carry (the sortie's ServerId). No debrief when none runs or one
        /// is still out.</summary>
        public string SortiePreview(long nowMs, Func<string, string> famOf, out SortieDebrief debrief, out string key)
        {
            lock (Gate)
            {
                debrief = default(SortieDebrief);
                key = null;
                var row = ActiveSortie();
                if (row == null) return "no sortie out";
                // Before EndsAt nothing is resolved and no key is given; the out values stay at
                // their defaults.
                if (nowMs < row.EndsAt) return "the squad returns in " + Sorties.HM(row.EndsAt - nowMs);
                debrief = Sorties.Resolve(row.SeedList(), row.T0, row.Fam, row.Hrs, famOf);
                // Prefers the server id as the key. Without one, a local key is built from start
                // time, family and hours, so a preview and a later claim of the same row share the
                // key.
                key = !string.IsNullOrEmpty(row.ServerId) ? row.ServerId : "s" + Num(row.T0) + "-" + row.Fam + "-" + Num(row.Hrs);
                return null;
            }
        }

        /// <summary>With a server payment the paid amount and balance are the server's own;
        /// without one the debrief earns its bits here.</summary>
        public ClaimResult ClaimSortie(long nowMs, Func<string, string> famOf, out SortieDebrief debrief, ServerPaid paid)
        {
            lock (Gate)
            {
                // Results are gathered in locals because the transaction body is a lambda and
                // cannot assign the out parameter.
                var res = default(ClaimResult);
                var deb = default(SortieDebrief);
                _db.RunInTransaction(() =>
                {
                    var row = ActiveSortie();
                    if (row == null) { res.Why = "no sortie out"; return; }
                    // An early return inside the transaction leaves the row unclaimed and pays
                    // nothing; only res.Why is set.
                    if (nowMs < row.EndsAt) { res.Why = "the squad returns in " + Sorties.HM(row.EndsAt - nowMs); return; }
                    deb = Sorties.Resolve(row.SeedList(), row.T0, row.Fam, row.Hrs, famOf);
                    // The row is stamped claimed with the resolved tier, bits and log before any
                    // payment. The log is kept newline-joined.
                    row.Claimed = 1; row.Tier = deb.Tier; row.Bits = deb.Bits; row.Log = string.Join("\n", deb.Log.ToArray()); row.ClaimedAt = nowMs;
                    _db.Update(row);
                    // With a server payment, the reported amount and balance come from the server;
                    // otherwise the resolved bits are earned locally. Both are never applied.
                    res.Paid = paid == null ? deb.Bits : paid.Paid;
                    res.Balance = paid == null ? EarnBits(deb.Bits, "sortie " + deb.Tier) : MirrorPaid(paid, "sortie " + deb.Tier);
                    // Keeps only the newest eight claimed sorties by Id and deletes older claimed
                    // rows. An unclaimed row is never touched by this delete.
                    _db.Execute("delete from sorties where Claimed = 1 and Id not in (select Id from sorties where Claimed = 1 order by Id desc limit ?)", SortieLogKeep);
                });
                debrief = deb;
                // A refusal logs only its reason; a claim logs tier, bits, affinity and the new
                // balance.
                Log.Invoke("[CIRCUIT] sortie debrief -> " + (res.Why ?? deb.Tier + " +" + deb.Bits + " aff " + deb.Aff + " = " + res.Balance));
                return res;
            }
        }

        /// <summary>M7's server close (tools/account.js closeQuestsAndSorties after a 'lapsed'
        /// settle): the local debrief was never taken, so the map showed "run out" forever —
        /// retire exactly that row. NO balance and NO bits in the result: the server's ledger is
        /// the truth and the next seal carries it down.</summary>
        public bool RetireLapsedSortie(string serverId, long nowMs)
        {
            var done = false;
            lock (Gate)
            {
                // A null or empty server id is refused up front, so a row without a server id can
                // never match and be retired.
                if (string.IsNullOrEmpty(serverId)) return false;
                _db.RunInTransaction(() =>
                {
                    var row = ActiveSortie();
                    // Only the active row carrying this exact server id is retired. A different or
                    // already claimed sortie leaves the store unchanged and returns false.
                    if (row == null || row.ServerId != serverId) return; // already read: nothing to retire, nothing changed
                    // Retirement pays nothing and writes no balance; the row is stamped as claimed
                    // so it stops showing as out.
                    row.Claimed = 1; row.Tier = "LAPSED"; row.Bits = 0; row.Log = "a newer sortie was sent from another phone"; row.ClaimedAt = nowMs;
                    _db.Update(row);
                    // Applies the same eight-row trim as a normal claim, so retired rows share the
                    // history cap.
                    _db.Execute("delete from sorties where Claimed = 1 and Id not in (select Id from sorties where Claimed = 1 order by Id desc limit 8)");
                    done = true;
                });
                Log.Invoke("[CIRCUIT] sortie " + serverId + " LAPSED on the server -> " + (done ? "retired here" : "no such active row"));
            }
            return done;
        }

        /// <summary>Every server claim refused at this seal. A string PREFIX set, today three shapes:
        /// "commend:&lt;code&gt;", "task:&lt;dd/MM&gt;:&lt;id&gt;[:all]", and "wall:&lt;id&gt;". Locally redeemable things this
        /// device has no longer holds are MARKED redeemed so the next closing stops offering them; nothing else moves —
        /// the authoritative effect already happened server-side.</summary>
        public int MarkServerClaims(ICollection<string> claims, DateTime local)
        {
            lock (Gate)
            {
                // With no server ledger, or a null list, nothing is marked and zero is returned.
                if (!ServerLedger || claims == null) return 0;
                var n = 0;
                var today = LocalDays.Of(local);
                _db.RunInTransaction(() =>
                {
                    foreach (var c in claims)
                    {
                        // Prefixes are matched ordinally, so case or culture never changes which
                        // branch a claim takes.
                        if (c.StartsWith("commend:", StringComparison.Ordinal))
                        {
                            var code = c.Substring(8);
                            var d = Commendations.Of(code);
                            // Unknown codes and codes already claimed are skipped, so repeated
                            // claims are counted once.
                            if (d == null || CommendationClaimed(code)) continue;
                            SetPref("achv:" + code, Num(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                            // A commendation with an unlock also marks that item owned; one
                            // without an unlock only records the claim time.
                            if (!string.IsNullOrEmpty(d.Unlock)) SetPref("owned:" + d.Unlock, "1");
                            n++;
                        }
                        else if (c.StartsWith("task:" + today + ":", StringComparison.Ordinal))
                        {
                            var id = c.Substring("task:".Length + today.Length + 1);
                            // The id "all" marks the day's whole-set claim; any other id marks
                            // that one task's claimed key.
                            var key = id == "all" ? "task:" + today + ":all" : "task:" + today + ":" + id + ":claimed";
                            if (Pref(key, "") == "1") continue;
                            SetPref(key, "1");
                            n++;
                        }
                        else if (c.StartsWith("wall:", StringComparison.Ordinal))
                        {
                            var key = c.Substring("wall:".Length);
                            // Ids that wall rules do not recognise, or that are already claimed,
                            // are skipped.
                            if (!Buddies.Data.Market.WallRules.IsRewardId(key) || WallClaimed(key)) continue;
                            SetPref(WallClaimPrefix + key, Num(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                            n++;
                        }
                    }
                });
                // Returns how many claims were newly marked, not how many arrived.
                return n;
            }
        }

        public List<BattleRow> Replays(int n = ReplaysKeep)
        {
            // Only battles with a non-empty script are replays; n below 1 is raised to 1, and the
            // newest come first.
            lock (Gate) { return _db.Query<BattleRow>("select * from battles where Script is not null and Script != '' order by Id desc limit ?", Math.Max(1, n)); }
        }

        public BattleRow Battle(int id) { lock (Gate) { return _db.Find<BattleRow>(id); } }

        /// <summary>Keep only what travels back: a script is made of its own letters and digits and nothing
        /// else — never emoji, codes or the journal notes. Empty when it does not look like one.</summary>
        public static string CleanScript(string s)
        {
            // Null, empty or over-long input returns the empty string rather than a partial
            // script.
            if (string.IsNullOrEmpty(s) || s.Length > ScriptMax) return "";
            // A single character outside the allowed set rejects the whole script instead of
            // stripping it.
            foreach (var c in s) if ("bhtugcTUDNXF0123456789".IndexOf(c) < 0) return "";
            return s;
        }

        private void RecordFeatsOf(BattleRow b)
        {
            // Unknown flags are ignored; a null Feats string splits to one empty entry, which no
            // flag key matches.
            foreach (var f in (b.Feats ?? "").Split(',')) if (Array.IndexOf(Feats.FlagKeys, f) >= 0) SetFeatMax(f, 1);
            if (b.Result == "won" && b.Ante > 0) SetFeatMax("bigPot", b.Ante);
            // Deck size counts team entries not starting with '~'. An empty team counts as zero.
            if (b.Mode == "war") SetFeatMax("biggestDeck", string.IsNullOrEmpty(b.Team) ? 0 : b.Team.Split(',').Count(x => !x.StartsWith("~", StringComparison.Ordinal)));
            if (b.Mode == "survival") SetFeatMax("survStreak", b.PWins);
        }
        private static string CleanFeats(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var keep = new List<string>();
            // Keeps only known flags, drops duplicates and keeps first-seen order.
            foreach (var f in s.Split(',')) if (Array.IndexOf(Feats.FlagKeys, f) >= 0 && !keep.Contains(f)) keep.Add(f);
            return string.Join(",", keep.ToArray());
        }

        // ============================================================ Home network

        /// <summary>Is this store the account's home archive?</summary>
        public bool IsHomeRole => _homeRole;
        /// <summary>Custody's place ids: 1 the home vale, 0 a phone.</summary>
        private int Place => _homeRole ? 1 : 0;

        // ============================================================ Home: custody by store
        // holder 1 = the home vale, 0 = a phone. Moves = the move counter the seed binds; MoveId = the change being waited on HERE; PairId = the tickets that moved it; At = when it last changed.

        /// <summary>Every store keeps its own copy of the custody table; a counter shared by every store in the
        /// process says whether anything changed, so the table is re-read only then.</summary>
        private void EnsureCustody()
        {
            // The shared version is read with a volatile read, so a bump from another store on
            // another thread is seen here.
            var ver = Volatile.Read(ref CustodyVersion);
            if (_custodyReady && _custodyVer == ver) return;
            // Tables are created once per store. Later version changes only reload the dictionary.
            if (!_custodyReady) { _db.CreateTable<CustodyRow>(CreateFlags.None); _db.CreateTable<HomeMoveRow>(CreateFlags.None); _db.CreateTable<HomeLogRow>(CreateFlags.None); _custodyReady = true; }
            _custody = new Dictionary<string, CustodyRow>(StringComparer.Ordinal);
            // The cache is rebuilt from scratch, so rows deleted elsewhere also vanish from it.
            foreach (var c in _db.Table<CustodyRow>().ToList()) _custody[c.Seed] = c;
            _custodyVer = ver;
        }

        private void PutCustody(CustodyRow c)
        {
            _db.InsertOrReplace(c);
            _custody[c.Seed] = c;
            // Bumping the shared counter makes every other store reload; this store records the
            // new value so it does not reload its own write.
            _custodyVer = Interlocked.Increment(ref CustodyVersion);
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the cached custody row; an unknown seed gives
        /// null.
        /// </summary>
        public CustodyRow CustodyOf(string seed) { lock (Gate) { EnsureCustody(); CustodyRow r; return _custody.TryGetValue(Rng.NormHex(seed ?? ""), out r) ? new CustodyRow { Seed = r.Seed, Holder = r.Holder, Moves = r.Moves, MoveId = r.MoveId, PairId = r.PairId, HomeOnly = r.HomeOnly, Weight = r.Weight, Pending = r.Pending, At = r.At } : null; } }
        /// <summary>
        /// A buddy with no custody row has made zero moves.
        /// </summary>
        public int CustodyMoves(string seed) { var r = CustodyOf(seed); return r == null ? 0 : r.Moves; }

        /// <summary>Does THIS store hold the buddy's life? The vale: only when its custody row says the vale
        /// holds it. A phone: when there is no row, or the row puts it on the phone. Every refusal reads this
        /// — never the absence of a file.</summary>
        public bool HeldHere(string seed) { lock (Gate) { EnsureCustody(); CustodyRow r; var away = _custody.TryGetValue(Rng.NormHex(seed ?? ""), out r); return _homeRole ? away && r.Holder == 1 : !away || r.Holder == 0; } }
        /// <summary>A heavy buddy that is too heavy for a phone and still waits on this one until the
        /// home vale takes it. The ONE screen for anything that would show or touch that life.</summary>
        public bool WaitsForHome(string seed) { lock (Gate) { EnsureCustody(); CustodyRow r; return !_homeRole && _custody.TryGetValue(Rng.NormHex(seed ?? ""), out r) && r.HomeOnly && r.Holder == 0; } }
        /// <summary>The row says the buddy is away from here: the vale sees anything it does not hold; a phone sees home custody or a buddy too heavy for its own life.</summary>
        private bool IsAtHome(string seed)
        {
            EnsureCustody();
            CustodyRow r;
            var hasRow = _custody.TryGetValue(seed, out r);
            // The seed must already be normalised, since it is looked up as given. A phone treats
            // a home-only row as away even while it holds it.
            return _homeRole ? !hasRow || r.Holder != 1 : hasRow && (r.Holder == 1 || r.HomeOnly);
        }
        private HashSet<string> HomeSeeds()
        {
            EnsureCustody();
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (_homeRole)
            {
                // The vale lists every archived entity it does not hold, including ones with no
                // custody row.
                foreach (var seed in _db.QueryScalars<string>("select Id from entities"))
                    if (!_custody.TryGetValue(seed, out var r) || r.Holder != 1) set.Add(seed);
            }
            else
            {
                foreach (var r in _custody.Values) if (r.Holder == 1 || r.HomeOnly) set.Add(r.Seed);
            }
            return set;
        }
        private string AwayTag(string seed)
        {
            if (!IsAtHome(seed)) return null;
            if (_homeRole) return SHELF_ON_PHONE;
            // Reached only on a phone with a row, since IsAtHome returned true; Holder 0 here
            // means a home-only buddy still waiting.
            return _custody[seed].Holder == 1 ? SHELF_AT_HOME : SHELF_HOME_ONLY;
        }

        /// <summary>One line for a buddy's scene on the shelf: where its life is and what it's doing there. Empty when the life is here.</summary>
        public string CustodyNote(string seed)
        {
            lock (Gate)
            {
                seed = Rng.NormHex(seed ?? "");
                var away = IsAtHome(seed);
                // Empty means the life is here; the shelf shows no note.
                if (!away) return "";
                if (_homeRole) return "THIS BUDDY IS ON THE PHONE - MOVE IT HERE TO LET IT LIVE";
                var row = _custody[seed];
                return row.Holder == 1
                    ? (row.HomeOnly
                        ? "HOME ONLY - IT IS TOO HEAVY FOR A PHONE AND LIVES AT THE HOME VALE"
                        : "LIVING AT THE HOME VALE - VIEW ONLY UNTIL YOU MOVE IT BACK")
                    : "HOME ONLY - TOO HEAVY FOR A PHONE; IT WAITS HERE UNTIL THE HOME VALE TAKES IT";
            }
        }

        /// <summary>Would sealing now be refused by this phone's own custody row? The phone shows WHY on the
        /// move/carry screens rather than a silent disabled button; the refusal still bites.</summary>
        public string WhyNotToPhone(string seed)
        {
            var row = CustodyOf(seed);
            return row == null || !row.HomeOnly ? null : "TOO HEAVY FOR A PHONE - IT CAN ONLY LIVE AT THE HOME VALE";
        }

        public long WeightOfGenome(DiploidGenome g)
        {
            if (g == null) return 0;
            // Weight is never negative; a throwing computation is logged and counts as zero.
            try { return Math.Max(0L, WeightOf(g)); }
            catch (Exception x) { Log.Invoke("[HOME] weight failed: " + x.GetType().Name + " " + x.Message); return 0; }
        }
        public long WeightOfSeed(string seed) { lock (Gate) return WeightOfGenome(GenomeOf(seed)); }

        /// <summary>The residency quota: on only off the home vale and when the budget is above zero.</summary>
        public bool ValeBudgetOn { get { return !_homeRole && ValeBudget() > 0; } }
        /// <summary>
        /// Each buddy weighs at least 1, so even a zero-weight buddy uses budget. Three buddies of
        /// weight 0, 5 and 2 total 1 + 5 + 2 = 8.
        /// </summary>
        public long ValeWeight(IEnumerable<string> seeds) { long s = 0; if (seeds != null) foreach (var x in seeds) s += Math.Max(1L, WeightOfCached(x)); return s; }

        private long WeightOfCached(string seed)
        {
            lock (Gate)
            {
                string h = Rng.NormHex(seed ?? "");
                long w;
                if (_weights.TryGetValue(h, out w)) return w;
                w = WeightOfGenome(GenomeOf(h));
                // Once the cache passes 512 entries it is cleared wholesale instead of evicting
                // single entries.
                if (_weights.Count > 512) _weights.Clear();
                _weights[h] = w;
                return w;
            }
        }

        public bool OverValeBudget(IEnumerable<string> residents, string extra)
        {
            // With the budget off this is always false; the extra buddy is added at weight at
            // least 1 on top of the residents.
            return ValeBudgetOn && ValeWeight(residents) + (extra != null ? Math.Max(1L, WeightOfCached(extra)) : 0L) > ValeBudget();
        }

        public string HomePairId { get { lock (Gate) return Pref(PairIdPref, ""); } }
        public string HomePairKey { get { lock (Gate) return Pref(PairKeyPref, ""); } }

        /// <summary>Do the tickets still have their matching key? A pair id alone is not the pair.</summary>
        public bool HomePaired { get { lock (Gate) return IsHex64(Pref(PairKeyPref, "")) && Pref(PairIdPref, "").Length == 16; } }

        public void SetHomePair(string id16, string key64)
        {
            lock (Gate)
            {
                if (id16 == null || id16.Length != 16 || !IsHex64(key64)) throw new ArgumentException("SetHomePair: a 16-hex id and a 64-hex key");
                SetPref(PairIdPref, id16);
                SetPref(PairKeyPref, key64);
                SetPref(PairAtPref, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));
                Log.Invoke("[HOME] paired " + id16);
            }
        }

        public void ClearHomePair()
        {
            // Removes the id, key and pairing time together, so no half pairing is left behind.
            lock (Gate) { _db.Execute("delete from prefs where Key = ? or Key = ? or Key = ?", PairIdPref, PairKeyPref, PairAtPref); Log.Invoke("[HOME] unpaired"); }
        }

        /// <summary>Change parts: the buddy's STORED life. Stored TEXT travels as TEXT so what
        /// gets sealed is what is on disk; the genome rides as ITS blob too. Under the lock.</summary>
        public HomeMoveParts HomeMovePartsOf(string seed, bool toHome, string moveId, string pair, out string why, bool withGenomes = true, bool pickUp = false)
        {
            lock (Gate)
            {
                EnsureCustody();
                why = null; seed = Rng.NormHex(seed ?? "");
                var row = Get(seed);
                if (row == null) { why = "not in this archive"; return null; }
                // This store must hold THIS buddy's life; a pick-up reads it while it is absent.
                if (!pickUp && !HeldHere(seed)) { why = _homeRole ? "it is on the phone" : "it is already away from this phone"; return null; }
                // A pick-up skips the holding and residency checks, since it reads a life that is
                // absent from here.
                if (!pickUp && row.Status == "resident") { why = "it lives in a vale - bring it home first"; return null; }
                if (IsListed(seed) || IsSealed(seed)) { why = "it is " + (IsSealed(seed) ? "in a capsule" : "on the market"); return null; }
                _custody.TryGetValue(seed, out var prev);
                // Only one pending move per buddy is allowed.
                if (prev != null && prev.Pending != 0) { why = "a move of it is already on its way"; return null; } // sealing a second change over a pending one would let whichever ticket lands second overwrite the custody write
                var homeOnly = prev != null && prev.HomeOnly;
                // A known home-only buddy is refused before its life is loaded; the check is
                // repeated after the weight is computed.
                if (!toHome && homeOnly) { why = "too heavy for a phone"; return null; }
                LoadLife(row); // the seal reads the stored text or re-derives a genesis buddy
                var v = _db.Find<VaultRow>(row.VaultKey);
                // A vault row without blob data or a valid 64-hex hash cannot be sealed.
                if (v == null || v.Gz == null || !IsHex64(v.Sha)) { why = "its life could not be read"; return null; }
                var b = _db.Find<BattleRecRow>(row.Id);
                var d = Decor(row.Id);
                var g = GenomeOf(seed);
                // Without a genome, the last recorded weight is reused, or zero when there is no
                // row.
                var w = g != null ? WeightOfGenome(g) : (prev != null ? prev.Weight : 0);
                // The seal computes whether THIS buddy is too heavy to ever live on a phone, ONCE.
                var p = new HomeMoveParts { Seed = seed, MoveId = moveId, Pair = pair ?? "", Moves = (prev != null ? prev.Moves : 0) + 1, ToHome = toHome, HomeOnly = homeOnly || TooHeavy(w), Weight = w,
                    Stasis = new StasisParts { Seed = row.Id, Name = row.Name, Rarity = row.Rarity, Nick = d != null ? (d.Nick ?? "") : "", Sha = v.Sha, Gz = v.Gz, JsonBytes = v.JsonBytes, Bio = v.Bio, Alive = v.Alive,
                        Soul = Soul12, Wins = b != null ? b.Wins : 0, Losses = b != null ? b.Losses : 0, Draws = b != null ? b.Draws : 0, Battles = b != null ? b.Battles : 0 } };
                // This catches a buddy that becomes home-only through its newly computed weight.
                if (!toHome && p.HomeOnly) { why = "too heavy for a phone"; return null; }
                if (withGenomes) foreach (var gr in GenomesFor(new[] { seed })) p.Genomes.Add(new BackupGenomeRow { Id = gr.Id, Block = Convert.ToBase64String(gr.Block), Hash = gr.Hash, Gen = gr.Gen });
                return p;
            }
        }

        /// <summary>The single-buddy move's commit: the gates, then custody, the rosters and the sealed
        /// move in ONE transaction.</summary>
        public string CommitMoveOut(HomeMoveParts p, string moveText, bool server)
        {
            lock (Gate)
            {
                EnsureCustody();
                if (p == null || p.Stasis == null) return "no move";
                var row = Get(p.Seed);
                if (row == null) return "it left this archive meanwhile";
                var v = _db.Find<VaultRow>(row.VaultKey);
                // The stored hash must still equal the sealed one; any change to the life after
                // sealing refuses the commit.
                if (v == null || v.Sha != p.Stasis.Sha) return "its life changed since the move was sealed - seal it again";
                _custody.TryGetValue(p.Seed, out var prev);
                // The count stored now must be exactly one less than the sealed count, so a second
                // commit of the same parts, or a commit after another move, is refused.
                if ((prev != null ? prev.Moves : 0) != p.Moves - 1) return "its custody changed meanwhile";
                if (!server && string.IsNullOrEmpty(moveText)) return "no move file";
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // A server-ticketed move settles at once; a file move stays pending until settled
                // or aborted.
                var c = new CustodyRow { Seed = p.Seed, Holder = p.ToHome ? 1 : 0, Moves = p.Moves, MoveId = p.MoveId, PairId = p.Pair ?? "", HomeOnly = p.HomeOnly, Weight = p.Weight, Pending = server ? 0 : 1, At = now };
                _db.RunInTransaction(() =>
                {
                    // The custody write and leaving rosters happen in one transaction, together
                    // with the move row for file moves.
                    PutCustody(c); LeaveRostersAndDecks(row);
                    if (!server) _db.InsertOrReplace(new HomeMoveRow { MoveId = p.MoveId, Seed = p.Seed, Dir = "out", Moves = p.Moves, State = "sealed", Text = moveText, At = now });
                });
                Log.Invoke("[HOME] move " + p.MoveId + " sealed: " + p.Seed.Substring(0, 12) + " " + row.Name + " -> " + (p.ToHome ? "the home vale" : "the phone") + " (move " + p.Moves + (server ? ", the server's ticket" : "") + ")");
                // Only server moves finish leaving right away; file moves finish when they settle.
                if (server) FinishLeaving(row, p.ToHome);
                return null;
            }
        }

        public List<HomeMoveRow> MovesWaiting() { lock (Gate) { EnsureCustody(); return _db.Table<HomeMoveRow>().Where(m => m.Dir == "out" && m.State == "sealed").ToList(); } }

        /// <summary>The moves this store SENT that have not settled yet — the recovery list's own
        /// question. "sent" names a delivery, nothing more.</summary>
        public List<HomeMoveRow> MovesSent() { lock (Gate) { EnsureCustody(); return _db.Table<HomeMoveRow>().Where(m => m.Dir == "out" && m.State == "sent").ToList(); } }
        public HomeMoveRow MoveRowOf(string moveId) { lock (Gate) { EnsureCustody(); return _db.Find<HomeMoveRow>(moveId ?? ""); } }
        public void MarkMoveSent(string moveId)
        {
            lock (Gate)
            {
                EnsureCustody();
                var m = _db.Find<HomeMoveRow>(moveId ?? "");
                // Only a sealed outgoing move becomes sent; any other state is left as it is.
                if (m == null || m.Dir != "out" || m.State != "sealed") return;
                m.State = "sent"; m.SentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _db.Update(m);
            }
        }
        public void ReopenMove(string moveId)
        {
            lock (Gate)
            {
                EnsureCustody();
                var m = _db.Find<HomeMoveRow>(moveId ?? "");
                // Only a sent move returns to sealed, so it will be offered again.
                if (m == null || m.Dir != "out" || m.State != "sent") return;
                m.State = "sealed";
                _db.Update(m);
            }
        }

        /// <summary>The side that SENT a move gets the far side's verdict and settles:
        /// a refusal means the buddy's life never changed hands here, so the move closes,
        /// life stays on the shelf, and custody returns to this place. Any move not yet done may abort.</summary>
        public bool AbortMoveOut(string moveId, string why)
        {
            lock (Gate)
            {
                EnsureCustody();
                var seed = _db.Find<HomeMoveRow>(moveId ?? "");
                // A done move cannot be aborted; a sealed or sent one can.
                if (seed == null || seed.Dir != "out" || seed.State == "done") return false;
                _custody.TryGetValue(seed.Seed, out var cur);
                _db.RunInTransaction(() =>
                {
                    seed.State = "done"; seed.Text = ""; _db.Update(seed);
                    // Custody returns here only if the row still names this move. The move count
                    // still rises, so parts sealed before the abort no longer commit.
                    if (cur != null && cur.MoveId == moveId) { cur.Holder = Place; cur.Moves = cur.Moves + 1; cur.Pending = 0; cur.At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); PutCustody(cur); }
                });
                Log.Invoke("[HOME] move " + moveId + " refused by the other side (" + why + "): " + seed.Seed.Substring(0, 12) + " stays here");
                return true;
            }
        }

        /// <summary>The bank's own receipt about a buddy that departed: settle this
        /// side's move out of it as if the move completed here — same custody row, same endpoint state.
        /// Only a "sealed" or "sent" move with the matching move count settles; a done one already has.
        /// Under the lock.</summary>
        public bool SettleMoveOut(string moveId, string seed, int moves)
        {
            lock (Gate)
            {
                EnsureCustody();
                var m = _db.Find<HomeMoveRow>(moveId ?? "");
                if (m == null || m.Dir != "out" || m.Seed != Rng.NormHex(seed ?? "")) return false;
                // Settling twice returns true without changing anything.
                if (m.State == "done") return true;
                if (moves != m.Moves) return false;                         // the move identity on the row
                if (m.State != "sealed" && m.State != "sent") return false;
                _custody.TryGetValue(m.Seed, out var cur);
                var row = Get(m.Seed);
                _db.RunInTransaction(() =>
                {
                    m.State = "done"; m.Text = ""; _db.Update(m);
                    // Settlement only clears pending; the holder set at commit is kept.
                    if (cur != null && cur.MoveId == moveId) { cur.Pending = 0; PutCustody(cur); }
                });
                // The direction is read from custody. A missing row counts as a move to a phone.
                if (row != null) FinishLeaving(row, cur != null && cur.Holder == 1);
                Log.Invoke("[HOME] move " + moveId + " settled (receipt) for " + m.Seed.Substring(0, 12));
                return true;
            }
        }

        private void FinishLeaving(EntityRow row, bool toHome)
        {
            // Only a vale without the server ledger, sending to a phone, removes the buddy; every
            // other case keeps the local rows.
            if (_homeRole && !toHome && !ServerLedger)
            {
                // A vale without the server ledger dissolves the buddy everywhere once it has left for a phone.
                _db.RunInTransaction(() => RemoveEverywhere(row));
            }
        }

    }
}

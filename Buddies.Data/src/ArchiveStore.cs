using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Buddies.Core;
using Organism = Buddies.Evolution.Organism;
using SQLite;

namespace Buddies.Data
{
    public sealed partial class ArchiveStore : IDisposable
    {
        public const int MaxSavedDecks = 8, DeckSeedsMax = 8, DeckNameMax = 14, SheetsMax = 65536;
        const string OpenBattlePref = "arena_open_battle";
        public const int BlueprintMax = 999;
        const string BpPref = "bp:", BpHeld = "bp_held";
        public const int CapsuleFee = 10;
        public const string DailyLast = "daily_last", DailyStreak = "daily_streak", DailyBest = "daily_best", DailySplice = "daily_splice";
        public const int SortieLogKeep = 8, ReplaysKeep = 10, ScriptMax = 24000;
        public Func<double> DailyRoll;
        public const string SHELF_AT_HOME = "AT HOME", SHELF_HOME_ONLY = "HOME ONLY", SHELF_ON_PHONE = "ON THE PHONE";
        public const int HOLDER_PHONE = 0, HOLDER_HOME = 1;
        public static bool AtHomeApp;
        bool _custodyReady;
        static int CustodyVersion;
        Dictionary<string, CustodyRow> _custody;
        const string PairIdPref = "home:pair", PairKeyPref = "home:pairKey", PairAtPref = "home:pairAt";
        public const int DecorFrame = 1, DecorBorder = 2, DecorFinish = 4, DecorNick = 8, DecorFav = 16, DecorAll = 31;
        public const string DeedPiecePrefix = "deed:";
        const string OwnedDeedPref = "owned:deed:";
        const string KeptPref = "eco:kept";
        public const string StarterDeed = "vale";
        bool _ecoKept;
        public const int FoodMax = 9999;
        const string FoodPref = "eco:food";
        bool _ecoFood;
        public const string PicturePref = "operator_picture";
        public const int ParcelMaxN = 999;
        const string FollowLooksPref = "home:followLooks";
        public static int LooksVersion;
        bool _parcelReady;
        public const int PrintPrice = 1000, PrintPriceBefore = 100;
        const string BornSlotsPref = "archive_born_slots";
        public const string ShelvedPref = "succession:shelved:", ScanPref = "succession:scan", ScanDone = "v47.2";
        public const string EditionPref = "succession:edition", EditionDone = "3.4";
        const string WallClaimPrefix = "wallcl:";
        bool _wallReady;
        public readonly string Slot;
        public readonly string Path;
        readonly SQLiteConnection _conn;
        public const string Practice = "practice";
        public const string UpPref = "up:";
        public const int StartBits = 120, BaseCapacity = 50, MaxCapacity = 100;
        const string SlotsPref = "archive_slots";
        public const int BackupVersion = 2;

        public BattleRecRow BattleRec(string seed)
        {
            lock (Gate)
            {
                var s = Organism.Rng.NormHex(seed);
                var r = _db.Find<BattleRecRow>(s);
                if (r == null) r = new BattleRecRow { Id = s };
                return r;
            }
        }
        // ---- the arena: wagers, meters, decks ---------------------------

        public bool EscrowAnte(int ante) { lock (Gate) return SpendBits(ante, "arena ante"); }

        /// <summary>A rested seed cannot walk into the arena tired. The feature pipeline asks this BEFORE it
        /// spends a bit on an opening, where the returned reason becomes the toast and the load stays
        /// replayable instead of failing halfway through.</summary>
        public string CanEngage(string stim, IList<RestSet> rests, long nowMs)
        {
            lock (Gate)
            {
                if (!string.IsNullOrEmpty(stim) && StimCount(stim) <= 0) return "stim";
                foreach (var r in rests ?? new List<RestSet>())
                {
                    var b = BattleRec(r.Seed);
                    // Compares against the value the caller saw when it planned the rest; a
                    // mismatch means the stored rest moved since then, so the caller must rebuild
                    // from the current record rather than overwrite it.
                    if (b.RestUntil != r.Was) return "changed";   // it booted meanwhile, so answer from what IS there
                    if (b.RestUntil > nowMs) return "resting";
                }
                return null;
            }
        }

        public string EngageArena(int ante, string stim, IList<RestSet> rests, long nowMs) { lock (Gate) return EngageArena(ante, stim, rests, nowMs, null); }

        /// <summary>The whole opening, transactionally: charge the ante, check the rest, decrement the stim, restamp each
        /// meter. Returns the FIRST reason it refused (a toast to the player) and commits nothing in that case, so an
        /// opening never half-lands: no bits taken for a seed that was resting, no stim burned without a battle.</summary>
        public string EngageArena(int ante, string stim, IList<RestSet> rests, long nowMs, ServerPaid paid)
        {
            // Assigned inside the transaction lambda, whose early returns only leave the lambda;
            // the transaction still commits, so every refusal returns before any row is written.
            var why = (string)null;
            lock (Gate)
            {
                why = null;
                _db.RunInTransaction(() =>
                {
                    // With a server-paid ante the local balance is not checked here; the server's
                    // figure is mirrored instead.
                    if (paid == null && ante > 0 && Bits < ante) { why = "bits"; return; }
                    if (!string.IsNullOrEmpty(stim) && StimCount(stim) <= 0) { why = "stim"; return; }
                    // Validate EVERY seed before any meter is touched, then settle: no toast can answer after money or fatigue moved.
                    var ready = new List<BattleRecRow>();
                    foreach (var r in rests ?? new List<RestSet>())
                    {
                        // BattleRec re-enters the same lock, which is allowed because the lock is
                        // reentrant on this thread.
                        var b = BattleRec(r.Seed);
                        if (b.RestUntil != r.Was) { why = "changed"; return; }
                        if (b.RestUntil > nowMs) { why = "resting"; return; }
                        // Meters are stamped on the in-memory rows only; nothing is written until
                        // every seed has passed both checks.
                        b.RestUntil = r.RestUntil; b.RestMs = r.RestMs; b.Fatigue = r.Level;
                        ready.Add(b);
                    }
                    if (paid != null) MirrorPaid(paid, "arena ante");
                    else if (ante > 0) SpendBits(ante, "arena ante");
                    // The stim count floors at zero, so a repeated opening never stores a negative
                    // count.
                    if (!string.IsNullOrEmpty(stim)) SetPref("feat:stim:" + Clean(stim, 16), Math.Max(0, StimCount(stim) - 1).ToString());
                    foreach (var b in ready) _db.InsertOrReplace(b);
                });
                Log("[ARCHIVE] engage ante " + ante + (string.IsNullOrEmpty(stim) ? "" : " stim " + stim) + " rest " + ((rests != null ? rests.Count : 0)) + " -> " + (why ?? "OK"));
                return why;
            }
        }

        public int StimCount(string key) { lock (Gate) return Feat("stim:" + Clean(key, 16)); }

        public static int ArenaPayout(string result, int ante)
        {
            return Circuit.ArenaPay.Payout(result, ante);
        }

        public static int ArenaPayout(string mode, string result, int ante, int pwins) => Circuit.ArenaPay.Payout(mode, result, ante, pwins);
        public static int ArenaPayout(string mode, string result, int ante, int pwins, bool featured) => Circuit.ArenaPay.Payout(mode, result, ante, pwins, featured);

        public int RecordBattle(BattleRow b, IEnumerable<string> log)
        {
            lock (Gate) return RecordBattle(b, log, null);
        }

        public int RecordBattle(BattleRow b, IEnumerable<string> log, IList<KeyValuePair<string, string>> perCard)
        {
            lock (Gate) return RecordBattle(b, log, perCard, null, null);
        }

        /// <summary>One battle in ONE transaction: the outcome row, each card's archival record, and the bits paid
        /// including any feature earnings (colors, appetite, opening). Everything else on BattleRow was precomputed by
        /// the pure layers and simply recorded; the payout and each card's wins/losses are computed in this class,
        /// not trusted from the caller.</summary>
        public int RecordBattle(BattleRow b, IEnumerable<string> log, IList<KeyValuePair<string, string>> perCard, ServerPaid paid, IList<ServerCard> serverCards)
        {
            lock (Gate)
            {
            // Without a server payment the settlement goes through Closed first, which may refuse
            // the offline path before any field is touched.
            if (paid == null) Closed("arena settlement");
            if (b == null || string.IsNullOrEmpty(b.Lead)) throw new ArgumentException("a battle needs its lead");
            b.Lead = Organism.Rng.NormHex(b.Lead);
            if (b.At == 0) b.At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            b.RivalName = Clean(b.RivalName ?? "", 48);
            b.Mode = Clean(b.Mode ?? "single", 16);
            b.RivalKind = Clean(b.RivalKind ?? "", 16);
            b.Team = CleanSeeds(b.Team);
            b.RivalTeam = CleanSeeds(b.RivalTeam);
            b.Detail = Clean(b.Detail ?? "", 48);
            b.Doctrine = Clean(b.Doctrine ?? "", 24);
            b.Stim = Clean(b.Stim ?? "", 16);
            b.Script = CleanScript(b.Script);
            b.Feats = CleanFeats(b.Feats);
            b.Season = Math.Max(0, b.Season);
            b.Refereed = Clean(b.Refereed ?? "", 12);
            b.RivalDoctrine = Clean(b.RivalDoctrine ?? "", 24);
            // Any side other than 1 reads as 0, so the stored side is always 0 or 1.
            b.Side = b.Side == 1 ? 1 : 0;
            b.Room = Math.Max(0, b.Room);
            // Rules is clamped into 27..999; for example 5 becomes 27 and 5000 becomes 999.
            b.Rules = b.Rules < 27 ? 27 : Math.Min(b.Rules, 999);
            b.BattleKey = CleanKey(b.BattleId, b.BattleKey);
            b.Sheets = CleanSheets(b.Sheets);
            if (!ValidResult(b.Result)) throw new ArgumentException("unknown battle result " + b.Result);
            // With no per-card list the lead alone is tallied, with the battle's own result.
            var cards = (perCard != null && perCard.Count > 0) ? perCard : new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(b.Lead, b.Result) };
            foreach (var c in cards) if (!ValidResult(c.Value)) throw new ArgumentException("unknown card result " + c.Value);
            // Only the first 4000 log lines are joined and gzipped; later lines are dropped.
            if (log != null) { var text = string.Join("\n", log.Take(4000)); b.LogGz = Gzip(text); }
            int bal = 0;
            _db.RunInTransaction(() =>
            {
                bal = Bits;
                // Authoritative payout: the pure rule from the mode + result + ante. A caller-stamped payout is never trusted blind.
                int pay = paid != null ? Math.Max(0, paid.Paid) : ArenaPayout(b.Mode, b.Result, Math.Max(0, b.Ante), b.PWins, b.Season > 0);
                var detail = "arena " + b.Mode + " " + b.Result + (b.Season > 0 && b.Result == "won" ? " season" : "");
                if (paid != null) bal = MirrorPaid(paid, detail);
                else if (pay > 0) { _db.Insert(new LedgerRow { At = b.At, Delta = pay, Reason = Clean(detail, 48), Balance = bal + pay }); bal += pay; }
                b.Payout = pay;
                var tallied = new HashSet<string>();
                foreach (var c in cards)
                {
                    var seed = Organism.Rng.NormHex(c.Key);
                    // A seed listed twice in the per-card list is tallied only once.
                    if (!tallied.Add(seed)) continue;
                    var r = BattleRec(seed);
                    r.Battles++;
                    // BestStreak only rises; a loss or forfeit resets Streak to zero but leaves
                    // BestStreak.
                    if (c.Value == "won") { r.Wins++; r.Streak++; r.BestStreak = Math.Max(r.BestStreak, r.Streak); }
                    else if (c.Value == "draw") { r.Draws++; }                      // a draw keeps the streak, as the arena has always read it
                    else { r.Losses++; r.Streak = 0; }
                    var co = serverCards == null ? null : serverCards.FirstOrDefault(x => x != null && x.Seed == seed);
                    // Server card totals replace the local tallies just computed, clamped at zero,
                    // while the streak fields stay local.
                    if (co != null) { r.Wins = Math.Max(0, co.Wins); r.Losses = Math.Max(0, co.Losses); r.Draws = Math.Max(0, co.Draws); r.Battles = Math.Max(0, co.Battles); }
                    // Only the lead's record earns; with an ante of 50 and a payout of 120 it
                    // gains 70, and a lost ante shows as a negative amount.
                    if (seed == b.Lead) r.BitsEarned += pay - Math.Max(0, b.Ante);  // won-minus-paid IS the earnings, feature pay included
                    r.LastAt = b.At;
                    _db.InsertOrReplace(r);
                }
                RecordFeatsOf(b);                                  // the feature render's ledger acknowledgment
                _db.Insert(b);
            });
            Log("[ARCHIVE] battle " + b.Mode + " " + b.Result + " ante " + b.Ante + " paid " + b.Payout + " -> " + bal
                + " (" + b.Lead.Substring(0, 8) + " vs " + (b.Rival ?? "?").Substring(0, Math.Min(8, (b.Rival ?? "?").Length)) + ", " + cards.Count + " records)");
            return bal;
            }
        }
        static bool ValidResult(string r) { return r == "won" || r == "lost" || r == "draw" || r == "forfeit"; }
        static string CleanSheets(string s)
        {
            // Only a text that starts with '{', fits SheetsMax and has no control characters is
            // kept; anything else is stored as empty.
            if (string.IsNullOrEmpty(s) || s.Length > SheetsMax || s[0] != '{') return "";
            for (int i = 0; i < s.Length; i++) if (s[i] < 32) return "";
            return s;
        }
        /// <summary>A replay key is "&lt;battleId&gt;." plus 32 lowercase hex characters, and answers only for its own battle.</summary>
        static string CleanKey(string battleId, string key)
        {
            // The length check is the id, one dot and 32 characters; a key copied from another
            // battle fails the prefix test.
            if (string.IsNullOrEmpty(battleId) || key == null || key.Length != battleId.Length + 33 || !key.StartsWith(battleId + ".", StringComparison.Ordinal)) return "";
            for (int i = battleId.Length + 1; i < key.Length; i++) { var ch = key[i]; if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f')) return ""; }
            return key;
        }

        /// <summary>Roster seeds: comma-joined sha256 hex, strangers as "~"+seed, capped like the client's side.</summary>
        static string CleanSeeds(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(); int count = 0;
            foreach (var part in s.Split(','))
            {
                bool ghost = part.StartsWith("~", StringComparison.Ordinal);
                var seed = ghost ? part.Substring(1) : part;
                // Malformed parts are skipped rather than failing the whole roster, and seeds past
                // DeckSeedsMax are dropped silently.
                if (!IsHex64(seed) || count >= DeckSeedsMax) continue;
                if (sb.Length > 0) sb.Append(',');
                if (ghost) sb.Append('~');
                sb.Append(seed); count++;
            }
            return sb.ToString();
        }

        public List<BattleRow> Battles(int last = 20)
        {
            lock (Gate) return _db.Table<BattleRow>().OrderByDescending(r => r.Id).Take(last).ToList();
        }

        /// <summary>A card's own battles, as lead or as a team member, regardless of which profile was up.
        /// Newest first, same shape as Battles().</summary>
        public List<BattleRow> BattlesOf(string seed, int last = 12)
        {
            lock (Gate)
            {
                var s = Organism.Rng.NormHex(seed);
                // Team is matched with LIKE on the full 64-character seed, which also matches a
                // stranger entry written as "~"+seed.
                return _db.Query<BattleRow>("select * from battles where Lead = ? or Team like ? order by Id desc limit ?", s, "%" + s + "%", Math.Max(1, last));
            }
        }

        /// <summary>Modes this operator has ever won: the local ledger and, on a server-backed archive, the last
        /// gated snapshot, unioned.</summary>
        public HashSet<string> WonModes()
        {
            lock (Gate)
            {
                var offline = new HashSet<string>(_db.QueryScalars<string>("select distinct Mode from battles where Result = 'won'"));
                if (ServerLedger)
                    foreach (var m in Pref("won_modes_cloud", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        offline.Add(m);
                return offline;
            }
        }

        /// <summary>The gated snapshot of the ledger's won modes, refreshed at login from the server's
        /// battle history (the client stores no user id: the server derives the keys).</summary>
        public void SetCloudWonModes(IEnumerable<string> modes)
        {
            lock (Gate)
            {
                // Only the known mode names are kept, sorted ordinally, so the stored snapshot is
                // stable for the same set.
                var keep = modes.Where(m => m == "single" || m == "trio" || m == "squad" || m == "gauntlet" || m == "war" || m == "blitz" || m == "survival").Distinct().OrderBy(m => m, StringComparer.Ordinal);
                SetPref("won_modes_cloud", string.Join(",", keep.ToArray()));
            }
        }

        public void SetBattlePayout(string battleId, int payout)
        {
            lock (Gate) _db.Execute("update battles set Payout = ? where BattleId = ?", Math.Max(0, payout), battleId ?? "");
        }

        /// <summary>A server referee's answer lands on the already-archived BattleRow: either the gate ruled (the row says
        /// ruled, the result and the payout are rewritten) or the host's report agreed (the row says ok, so a transcript
        /// rendered from it can show it was checked). One UPDATE.</summary>
        public void SetBattleVerdict(string battleId, string result, int payout)
        {
            lock (Gate)
            {
                if (result != "won" && result != "lost" && result != "draw" && result != "forfeit") return;
                // Refereed is computed from the row's old Result before Result is overwritten,
                // because SQL reads the pre-update values in a SET list.
                _db.Execute("update battles set Refereed = case when Result = ? then 'ok' else 'ruled' end, Result = ?, Payout = ? where BattleId = ?", result, result, Math.Max(0, payout), battleId ?? "");
            }
        }

        public void SetBattleRefereed(string battleId, string refereed)
        {
            lock (Gate)
            {
                if (refereed != "ok" && refereed != "ruled" && refereed != "pending" && refereed != "disputed") return;
                _db.Execute("update battles set Refereed = ? where BattleId = ?", refereed, battleId ?? "");
            }
        }
        public bool HasBattle(string battleId)
        {
            lock (Gate) return !string.IsNullOrEmpty(battleId) && _db.ExecuteScalar<int>("select count(*) from battles where BattleId = ?", battleId) > 0;
        }

        /// <summary>An opening that never landed: null means none is stored. The kind recorded with it comes back
        /// through <paramref name="kind"/>.</summary>
        public string OpenBattle(out string kind)
        {
            lock (Gate)
            {
                var v = Pref(OpenBattlePref, "");
                // A stored value without '|' at a position past 0, including the empty cleared
                // value, reads as no open battle.
                int i = v.IndexOf('|');
                kind = i > 0 ? v.Substring(i + 1) : "";
                return i > 0 ? v.Substring(0, i) : null;
            }
        }

        public void SetOpenBattle(string battle, string kind)
        {
            lock (Gate)
            {
                // '|' separates the id from the kind, so an id holding one could not be read back.
                if (string.IsNullOrEmpty(battle) || battle.IndexOf('|') >= 0) throw new ArgumentException("not a battle id: " + battle);
                SetPref(OpenBattlePref, battle + "|" + Clean(kind ?? "", 16));
            }
        }

        public void ClearOpenBattle(string battle)
        {
            lock (Gate)
            {
                string kind;
                // Only the battle currently stored is cleared, so a stale caller cannot wipe a
                // newer opening.
                if (!string.IsNullOrEmpty(battle) && OpenBattle(out kind) == battle) SetPref(OpenBattlePref, "");
            }
        }

        public List<ArenaDeckRow> ArenaDecks()
        {
            lock (Gate) return _db.Table<ArenaDeckRow>().OrderBy(r => r.Id).ToList();
        }

        /// <summary>Save a named deck; returns null or the reason it was refused.</summary>
        public string SaveArenaDeck(string name, IList<string> seeds)
        {
            lock (Gate)
            {
              // The cap is checked before cleaning, so a full set refuses even a deck that would
              // be invalid anyway.
              if (_db.Table<ArenaDeckRow>().Count() >= MaxSavedDecks) return "8 saved decks max -- delete one first";
              var team = CleanSeeds(string.Join(",", (seeds ?? new List<string>()).Select(Organism.Rng.NormHex)));
              if (team.Length == 0) return "pick at least one buddy first";
              var n = Clean(name ?? "", DeckNameMax).Trim();
              // The default name counts existing decks, so names can repeat after a deletion.
              if (n.Length == 0) n = "DECK " + (_db.Table<ArenaDeckRow>().Count() + 1);
              _db.Insert(new ArenaDeckRow { Name = n, Seeds = team, At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
              return null;
            }
        }

        public void RenameArenaDeck(int id, string name)
        {
            lock (Gate)
            {
                var d = _db.Find<ArenaDeckRow>(id); if (d == null) return;
                var n = Clean(name ?? "", DeckNameMax).Trim(); if (n.Length == 0) return;
                d.Name = n; _db.Update(d);
            }
        }

        public void DeleteArenaDeck(int id) { lock (Gate) _db.Delete<ArenaDeckRow>(id); }

        // ---- blueprints -------------------------------------------------

        /// <summary>A blueprint key names the shop catalog item "blueprint:"+key, which must be of kind blueprint.</summary>
        public static bool IsBlueprintKey(string key)
        {
            var it = string.IsNullOrEmpty(key) ? null : Market.MarketItems.Of("blueprint:" + key);
            return it != null && it.Kind == "blueprint";
        }

        /// <summary>The satchel: copies of a blueprint, CAPPED AT 999. Above that a purchase is refused
        /// outright (never silently truncated) and the only way to make space is USING a copy.</summary>
        public int BlueprintCount(string key)
        {
            // A stored value is clamped into 0..BlueprintMax on read, and a key that is not a
            // blueprint always counts zero.
            lock (Gate) return IsBlueprintKey(key) ? Math.Max(0, Math.Min(BlueprintMax, PrefNum(BpPref + key))) : 0;
        }

        /// <summary>Spend one copy; false when none is held.</summary>
        public bool UseBlueprint(string key)
        {
            lock (Gate)
            {
                if (!IsBlueprintKey(key)) return false;
                var left = -1;
                _db.RunInTransaction(() =>
                {
                    // Count and decrement run in one transaction so two uses cannot both take the
                    // last copy.
                    var n = BlueprintCount(key); if (n <= 0) return;
                    left = n - 1; SetPref(BpPref + key, Num(left));
                });
                if (left >= 0) Log("[MARKET] blueprint " + key + " set down -> " + left + " left in the satchel");
                return left >= 0;
            }
        }

        public void AddBlueprint(string key, int n)
        {
            lock (Gate)
            {
                if (!IsBlueprintKey(key) || n <= 0) return;
                // The sum is done in long and capped at BlueprintMax, so a large n never
                // overflows; the held marker is set on every add.
                _db.RunInTransaction(() => { SetPref(BpPref + key, Num(Math.Min(BlueprintMax, (long)BlueprintCount(key) + n))); SetPref(BpHeld, "1"); });
            }
        }

        public bool BuyBlueprint(string key, int qty) { lock (Gate) return BuyBlueprintOffline(key, qty).Why == null; }

        /// <summary>Blueprints go through the SAME gated order as supplies and packs. The bits tally here
        /// is the door price, and the log row names what was bought. Refusals come back in Why; an over-cap purchase
        /// is a local adjudication.</summary>
        public MarketResult BuyBlueprintOffline(string key, int qty)
        {
            lock (Gate)
            {
                Closed("blueprints");   // gated (anti-cheat)
                var r = new MarketResult();
                var it = IsBlueprintKey(key) ? Market.MarketItems.Of("blueprint:" + key) : null;
                if (it == null) { r.Why = "unknown blueprint"; return r; }
                if (qty < 1 || qty > it.QtyMax) { r.Why = "a blueprint is bought 1 to " + it.QtyMax + " at a time"; return r; }
                // Over-cap is refused whole rather than trimmed, e.g. 995 held plus 10 bought is
                // refused.
                if (BlueprintCount(key) + qty > BlueprintMax) { r.Why = "the satchel holds at most " + BlueprintMax + " of a blueprint"; return r; }
                int total = it.Price * qty;
                _db.RunInTransaction(() =>
                {
                    // Returning from the lambda after a failed spend leaves the blueprint count
                    // and purchase log untouched.
                    if (!SpendBits(total, "blueprint " + key + " x" + qty)) { r.Why = "not enough bits"; return; }
                    AddBlueprint(key, qty);
                    // One row per purchase, named exactly what was bought (the copy count included), so an
                    // online archive can replay the dialog's tally as one verified, gated order.
                    LogBuy(NewBuyId(), it.Item, qty, total, "blueprint=" + key + ";n=" + qty, false, 0);
                    r.Paid = -total; r.Balance = Bits;
                });
                Log("[MARKET] blueprint " + key + " x" + qty + " -> " + (r.Why ?? "-" + total + " = " + r.Balance + ", " + BlueprintCount(key) + " in the satchel"));
                return r;
            }
        }

        /// <summary>The whole per-operator set of held blueprints.</summary>
        public Dictionary<string, int> BlueprintsAll()
        {
            lock (Gate) { var m = new Dictionary<string, int>(); foreach (var k in BlueprintKeys) { var n = BlueprintCount(k); if (n > 0) m[k] = n; } return m; }
        }

        /// <summary>Adopt a cloud set ONCE, only where none of it is held (a fresh add, like AdoptMarket).</summary>
        public void AdoptBlueprints(IDictionary<string, int> bp)
        {
            lock (Gate)
            {
                // The held marker makes adoption happen at most once even when the earlier cloud
                // set granted nothing.
                if (!ServerLedger || bp == null || Pref(BpHeld, "") == "1" || BlueprintsAll().Count > 0) return;   // the once-marker survives a boot that grants nothing
                // Each value is capped before adding; non-positive entries are skipped.
                _db.RunInTransaction(() => { foreach (var kv in bp) if (kv.Value > 0) AddBlueprint(kv.Key, Math.Min(BlueprintMax, kv.Value)); });
            }
        }

        void EnsureCapsuleTables() { _db.CreateTable<CapsuleMadeRow>(); _db.CreateTable<TradeRow>(); }

        /// <summary>The first 12 hex characters of the pairing soul (this device's identity for handle
        /// claims and capsule seals).</summary>
        public string Soul12 { get { lock (Gate) return CuratorSoul().Substring(0, 12); } }

        // ---------------- sealing: a buddy INSIDE a capsule -----------------
        //
        // A sealed buddy carries a "sealed:" prefs marker; sealing takes it out of every roster and arena deck,
        // and a resident one is archived.

        public bool IsSealed(string seed) { lock (Gate) return Pref("sealed:" + Organism.Rng.NormHex(seed), "") == "1"; }

        public HashSet<string> SealedSeeds()
        {
            // Substring(7) strips the "sealed:" prefix, leaving the seed.
            lock (Gate) return new HashSet<string>(_db.QueryScalars<string>("select Key from prefs where Key like 'sealed:%'").Select(k => k.Substring(7)));
        }

        /// <summary>Set or clear the sealed tag. SEALING is an ONLINE-ONLY capability: an archive without the server
        /// ledger refuses outright. Sealing a held seed marks it and takes it out of every roster and arena deck.</summary>
        public void SetSealed(string seed, bool on)
        {
            lock (Gate)
            {
                if (!ServerLedger)
                    throw new InvalidOperationException("SetSealed: only an online archive holds sealed buddies (offline, a capsule's buddy leaves)");
                var s = Organism.Rng.NormHex(seed);
                var key = "sealed:" + s;
                // Clearing needs no held row; sealing an unknown seed does nothing.
                if (!on) { _db.Execute("delete from prefs where Key = ?", key); return; }
                var row = Get(s);
                if (row == null) return;
                _db.RunInTransaction(() =>
                {
                    SetPref(key, "1");
                    // The seed leaves every roster and arena deck, and a RESIDENT buddy is archived.
                    LeaveRostersAndDecks(row);
                });
            }
        }

        /// <summary>The SERVER's tag authority. MIRROR semantics: a held seed in the list takes the marker, and a
        /// marked seed missing from it has it CLEARED.</summary>
        public void MirrorSealed(IEnumerable<string> seeds)
        {
            lock (Gate)
            {
                if (!ServerLedger) return;
                var got = new HashSet<string>(seeds.Where(IsHex64));
                // The key list is materialized before deleting so the query result is not read
                // while rows are removed.
                foreach (var k in _db.QueryScalars<string>("select Key from prefs where Key like 'sealed:%'").ToList())
                    if (!got.Contains(k.Substring(7))) _db.Execute("delete from prefs where Key = ?", k);
                // Only held, not yet sealed seeds are sealed, so repeated mirrors do not pull
                // rosters again.
                foreach (var s in got) if (Get(s) != null && !IsSealed(s)) SetSealed(s, true);
            }
        }

        // ---------------- shelves: the operator's command ---------------

        /// <summary>Any away tag: listed, sealed, or at home. The shelf DEFAULT is home, and home is the residue.</summary>
        public bool OffShelf(string seed) { lock (Gate) return IsListed(seed) || IsSealed(seed) || IsAtHome(seed); }

        /// <summary>The shelves as one set (sealed marks + marketplace listings + home notes), so
        /// the buddies screen can group its single scan without a per-row query; exactly OffShelf(seed) for every seed.</summary>
        public HashSet<string> OffShelfSeeds()
        {
            lock (Gate) { var s = ListedSeeds(); s.UnionWith(SealedSeeds()); s.UnionWith(HomeSeeds()); return s; }
        }

        /// <summary>The shelf single source: sealed first, then listed, else the away tag.</summary>
        public string ShelfTag(string seed) { lock (Gate) return IsSealed(seed) ? "IN A CAPSULE" : (IsListed(seed) ? "ON THE MARKET" : AwayTag(seed)); }

        /// <summary>A sealed buddy leaves every habitat roster and every arena deck; a resident one is archived.</summary>
        void LeaveRostersAndDecks(EntityRow row)
        {
            foreach (var h in Habitats())
            {
                var l = (h.Roster ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Rows are rewritten only when the seed was actually present.
                if (l.Remove(row.Id)) { h.Roster = string.Join(",", l); _db.InsertOrReplace(h); }
            }
            foreach (var d in _db.Table<ArenaDeckRow>().ToList())
            {
                var l = (d.Seeds ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (l.Remove(row.Id)) { d.Seeds = string.Join(",", l); _db.Update(d); }
            }
            // RESIDENT goes to ARCHIVED; any other state is left as it is.
            if (row.Status == "resident") { row.Status = "archived"; _db.Update(row); }
        }
    }
}

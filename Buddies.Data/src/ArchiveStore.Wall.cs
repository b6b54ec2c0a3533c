using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SQLite;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data.Market;

namespace Buddies.Data
{
    /// <summary>
    /// The Archive as it stands on disk: one SQLite database per slot (offline, online,
    /// online:&lt;uid12&gt;, practice, sandbox-&lt;name&gt;), holding the buddies, the Wall of
    /// Collections and the market purchases of that slot.
    /// </summary>
    public sealed partial class ArchiveStore : IDisposable
    {
        private readonly bool _homeRole = AtHomeApp;
        private int _custodyVer = -1;
        private readonly Dictionary<string, long> _weights = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, Buddies.Evolution.Organism.DiploidGenome> _genomes = new Dictionary<string, Buddies.Evolution.Organism.DiploidGenome>(StringComparer.Ordinal);
        private readonly HashSet<string> _genomeHeld = new HashSet<string>(StringComparer.Ordinal);
        public readonly List<string> Warnings = new List<string>();
        public Action<string> Log = _ => { };
        // Thread-safety: one store is shared by several threads, so every public
        // operation takes this gate. Instance fields are never touched outside it.
        private readonly object Gate = new object();
        public ArchiveStore(string folder, string slot)
        {
            if (!ValidSlot(slot))
                throw new ArgumentException("unknown archive slot '" + slot + "' (offline | online | online:<uid12> | practice | sandbox-<name>): a store never falls back to another slot (BD-69)");
            Slot = slot;
            Directory.CreateDirectory(folder);
            // ':' becomes '-', which is not allowed in file names on Windows. Example:
            // "online:0123456789ab" gives "archive-online-0123456789ab.db".
            Path = System.IO.Path.Combine(folder, "archive-" + Slot.Replace(':', '-') + ".db");
            // A failure while creating the tables closes the handle before it leaves the
            // constructor. FullMutex: every Gate contract assumes SERIALIZED sqlite.
            _conn = new SQLiteConnection(Path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);
            // Any failure while opening the tables closes the connection and rethrows, so no
            // half-open handle is kept.
            try { OpenTables(); }
            catch { try { _conn.Dispose(); } catch { } _conn = null; throw; }
        }
        // Creates the schema; run once by the constructor.
        private void OpenTables()
        {
            lock (Gate)
            {
                // WAL puts the -wal and -shm files beside the database; the file helpers below
                // always treat all three together.
                _db.ExecuteScalar<string>("PRAGMA journal_mode=WAL");
                _db.CreateTable<EntityRow>();
                _db.CreateTable<VaultRow>();
                _db.CreateTable<PrefRow>();
                _db.CreateTable<LedgerRow>();
                _db.CreateTable<HabitatRow>();
                _db.CreateTable<EchoRow>();
                _db.CreateTable<BattleRecRow>();
                _db.CreateTable<BattleRow>();
                _db.CreateTable<ArenaDeckRow>();
                _db.CreateTable<SortieRow>();
                _db.CreateTable<DepartedRow>();
                _db.CreateTable<KeptLifeRow>();
                _db.CreateTable<KeptValeRow>();
                EnsureMarketTables();
                EnsureWallTables();
                EnsureCapsuleTables();
                EnsureSpeciesTables();
            }
        }
        // -- who may read this copy as authoritative ---------------------------------
        /// <summary>Bind this online archive to its account: the first uid sticks, a different
        /// account is refused, and the curator soul is derived once from the uid.</summary>
        public void BindOwner(string uid)
        {
            lock (Gate) {
                if (!IsOnline) throw new InvalidOperationException("BindOwner: not an online archive (" + Slot + ")");
                string owner = Pref("cloud_owner", "");
                // A non-empty different owner is refused; the first uid bound is kept for good.
                if (owner.Length > 0 && owner != uid)
                    throw new InvalidOperationException("this online archive belongs to another account -- refused (" + Slot + ")");
                // A null uid is stored as empty, so the next call can still bind an owner.
                if (owner.Length == 0) SetPref("cloud_owner", uid ?? "");
                // The soul is written only when the stored value is not valid hex64, so an
                // existing soul survives later binds.
                if (!IsHex64(Pref("curator_soul", "")))
                    SetPref("curator_soul", Sha256Hex("BUDDIES_CURATOR_SOUL|" + uid));
            }
        }
        public string SqliteVersion { get { lock (Gate) { return _db.ExecuteScalar<string>("select sqlite_version()"); } } }
        public int Count { get { lock (Gate) { return _db.Table<EntityRow>().Count(); } } }
        /// <summary>True for exactly 64 lowercase hex characters.</summary>
        public static bool IsHex64(string s)
        {
            if (s == null || s.Length != 64) return false;
            foreach (char c in s)
                if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) return false;
            return true;
        }
        /// <summary>A seed key from free text: a hex64 key is taken as it is, any other text
        /// is hashed (SHA-256, lowercase hex).</summary>
        public static string SeedFromText(string text)
        {
            // Trimmed and lowercased only to test for hex64; otherwise the raw text, untrimmed, is
            // what gets hashed.
            string key = (text ?? "").Trim().ToLowerInvariant();
            if (IsHex64(key)) return key;
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")).Select(b => b.ToString("x2")));
        }
        public EntityRow AddEntity(string seedKey, string provenance)
        {
            lock (Gate) { return AddEntity(seedKey, provenance, (Sim)null); }
        }
        public EntityRow AddEntity(string seedKey, string provenance, Sim life)
        {
            lock (Gate) { return AddEntity(seedKey, provenance, life, false); }
        }
        /// <summary>Place a buddy on every wall slot the Assign rule gives it; returns the
        /// labels of the slots revealed.</summary>
        public List<string> WallAssign(string seed) {
            lock (Gate) {
                EnsureWallTables();
                EntityRow row = Get(seed);
                if (row == null) return new List<string>();
                // Assign sees every slot, filled or not; the slots it returns are overwritten by
                // InsertOrReplace.
                List<string> keys = WallRules.Assign(WallSlots(), row.Id);
                if (keys.Count > 0) {
                    long now = WallNow();
                    _db.RunInTransaction(() => {
                        foreach (string k in keys) _db.InsertOrReplace(new WallSlotRow { Key = k, Seed = row.Id, At = now });
                    });
                    // row.Id is taken to be at least 12 characters; a shorter id would make
                    // Substring throw.
                    Log("[WALL] " + row.Id.Substring(0, 12) + " " + row.Name + " set: " + keys.Count + " slot(s) revealed");
                }
                return keys.Select(k => WallRules.Label(k)).ToList();
            }
        }
        /// <summary>The auto-fill: offers every buddy (oldest first, with its battle count) to
        /// the AutoFill rule and records the slots it places. Returns how many slots were
        /// revealed now.</summary>
        public int WallAutoFill(long nowMs) {
            lock (Gate) {
                EnsureWallTables();
                // Buddies with no battle record are offered with 0 battles.
                Dictionary<string, BattleRecRow> recs = BattleRecs();
                List<WallMember> members = _db.Table<EntityRow>().ToList()
                    .OrderBy(r => r.AddedAt).ThenBy(r => r.Id, StringComparer.Ordinal)
                    .Select(r => {
                        BattleRecRow rec;
                        recs.TryGetValue(r.Id, out rec);
                        return new WallMember { Seed = r.Id, AddedAt = r.AddedAt, Battles = rec != null ? rec.Battles : 0 };
                    }).ToList();
                List<KeyValuePair<string, string>> placed = WallRules.AutoFill(WallSlots(), members, nowMs);
                if (placed.Count > 0) {
                    _db.RunInTransaction(() => {
                        foreach (KeyValuePair<string, string> p in placed) _db.InsertOrReplace(new WallSlotRow { Key = p.Key, Seed = p.Value, At = nowMs });
                    });
                }
                Log("[WALL] auto-fill: " + placed.Count + " slot(s) revealed from " + members.Count + " buddies");
                return placed.Count;
            }
        }
        /// <summary>Re-set one slot to a buddy that carries its value. Returns null on
        /// success, else the reason.</summary>
        public string WallReplace(string key, string seed) {
            lock (Gate) {
                EnsureWallTables();
                if (!WallRules.IsSlotKey(key)) return "no such slot";
                EntityRow row = Get(seed);
                if (row == null) return "not in this archive";
                // The check uses the stored row's id, not the raw argument, so the case and
                // spacing of the input do not matter.
                if (!WallRules.Carries(key, row.Id)) return "no resonance - that buddy does not carry " + WallRules.ValueOf(key);
                _db.InsertOrReplace(new WallSlotRow { Key = key, Seed = row.Id, At = WallNow() });
                Log("[WALL] " + key + " re-set to " + row.Id.Substring(0, 12) + " " + row.Name);
                return null;
            }
        }
        /// <summary>Probe: is this reward claimable? Returns null and the [amount] when it
        /// is, else the reason.</summary>
        public string WallClaimable(string id, long nowMs, out int amount) {
            lock (Gate) {
                amount = 0;
                if (!WallRules.IsRewardId(id)) return "unknown reward";
                if (WallClaimed(id)) return "already claimed";
                WallBoard b = Wall(nowMs);
                WallReward w = b.Rewards.FirstOrDefault(r => r.Id == id);
                if (w == null || !w.Met) return "not earned yet";
                amount = WallRules.PaidBits(w.Bits, b.Counts.Relics);
                return null;
            }
        }
        private void WallStims(int focus, int overclock, int plating, WallClaimResult r) {
            if (focus > 0) AddFeat("stim:focus", focus);
            if (overclock > 0) AddFeat("stim:overclock", overclock);
            if (plating > 0) AddFeat("stim:plating", plating);
            r.Focus += focus; r.Overclock += overclock; r.Plating += plating;
        }
        /// <summary>The offline claim: pays the reward's bits, stims, piece and buddy in one
        /// transaction and marks it claimed.</summary>
        public WallClaimResult WallClaim(string id, long nowMs) {
            lock (Gate) {
                Closed("the collections wall");
                EnsureWallTables();
                var r = new WallClaimResult { Id = id };
                if (!WallRules.IsRewardId(id)) { r.Why = "unknown reward"; return r; }
                _db.RunInTransaction(() => {
                    // The claimed check runs again inside the transaction, so two claims of one id
                    // cannot both pay out.
                    if (WallClaimed(id)) { r.Why = "already claimed"; return; }
                    WallBoard b = Wall(nowMs);
                    WallReward w = b.Rewards.FirstOrDefault(x => x.Id == id);
                    if (w == null || !w.Met) { r.Why = "not earned yet"; return; }
                    // The payout depends on the relic count at claim time, the same rule
                    // WallClaimable uses to report the amount.
                    int paid = WallRules.PaidBits(w.Bits, b.Counts.Relics);
                    r.Name = w.Name; r.Bits = paid; r.Balance = EarnBits(paid, "wall " + id);
                    WallStims(w.Focus, w.Overclock, w.Plating, r);
                    if (w.Cos) { r.Piece = WallRules.PieceOf(id); SetPref("owned:" + r.Piece, "1"); }
                    // The fourth argument true marks a wall grant; the pack path calls the
                    // overload that passes false.
                    if (w.Ent) { r.Seed = WallRules.SeedOf(id, b.Counts.Relics); AddEntity(r.Seed, "wall", Hatch(r.Seed), true); }
                    // The claim marker is written last, in the same transaction as the payout, so
                    // a failure leaves the reward unclaimed and unpaid.
                    SetPref(WallClaimPrefix + id, WallNow().ToString(CultureInfo.InvariantCulture));
                });
                Log("[WALL] claim " + id + " -> " + (r.Why ?? ("+" + r.Bits + " = " + r.Balance
                    + (r.Piece != null ? " piece " + r.Piece : "")
                    + (r.Seed != null ? " buddy " + r.Seed.Substring(0, 12) : "")
                    + (r.Note != null ? " (" + r.Note + ")" : ""))));
                return r;
            }
        }
        /// <summary>The online mirror: apply the SERVER's decision -- the amount it paid, and
        /// unless it was already paid the stims, the piece and the buddy. A buddy a full
        /// archive cannot take becomes +2 FOCUS. The claim is recorded either way.</summary>
        public WallClaimResult WallClaim(string id, ServerPaid paid, string piece, string seed, bool full = false) {
            lock (Gate) {
                if (paid == null) throw new ArgumentNullException(nameof(paid));
                if (!ServerLedger) throw new InvalidOperationException("WallClaim(paid): only an online archive mirrors the server's claim");
                EnsureWallTables();
                var r = new WallClaimResult { Id = id, Already = paid.Already };
                // Definitions come from empty counts. Whether the reward was earned is the
                // server's decision, not checked here.
                WallReward def = WallRules.RewardOf(new WallCounts(), id);
                if (def == null) { r.Why = "unknown reward"; return r; }
                _db.RunInTransaction(() => {
                    if (WallClaimed(id)) { r.Why = "already claimed"; return; }
                    r.Name = def.Name;
                    // A pending payment reports 0 bits, while MirrorPaid still records it.
                    r.Bits = paid.Pending ? 0 : paid.Paid; // a pending payment reports 0
                    r.Balance = MirrorPaid(paid, "wall " + id);
                    // When the server says the reward was already paid, only the bits are
                    // mirrored; stims, piece and buddy are not given again.
                    if (!paid.Already)
                    {
                        WallStims(def.Focus, def.Overclock, def.Plating, r);
                        // An unknown or empty piece id grants nothing, and the claim is still
                        // recorded.
                        if (def.Cos && !string.IsNullOrEmpty(piece) && Cosmetics.Of(piece) != null)
                        { SetPref("owned:" + piece, "1"); r.Piece = piece; }
                        // The ENTITY: a verified hex64 lands at created_from 'wall'; when the
                        // seed is not one and the archive is full, the reward becomes +2 FOCUS.
                        if (def.Ent)
                        {
                            string key = (seed ?? "").Trim().ToLowerInvariant();
                            if (IsHex64(key))
                            {
                                if (Get(key) == null) { AddEntity(key, "wall", Hatch(key), true); r.Seed = key; }
                                else r.Note = "the reward buddy is already in your archive";
                            }
                            else if (full)
                            {
                                WallStims(2, 0, 0, r);
                                r.Note = "the archive is full - the reward buddy became +2 FOCUS";
                            }
                        }
                    }
                    // The claim is recorded even when nothing but bits was applied, so a replay is
                    // refused as already claimed.
                    SetPref(WallClaimPrefix + id, WallNow().ToString(CultureInfo.InvariantCulture));
                });
                Log("[WALL] claim " + id + " (server) -> " + (r.Why ?? ((paid.Already ? "already " : "+") + r.Bits + " = " + r.Balance
                    + (r.Piece != null ? " piece " + r.Piece : "")
                    + (r.Seed != null ? " buddy " + r.Seed.Substring(0, 12) : ""))));
                return r;
            }
        }
        /// <summary>Export the wall state: every filled slot and every claimed reward id.</summary>
        public WallState WallExport() {
            lock (Gate) {
                var s = new WallState();
                foreach (KeyValuePair<string, string> kv in WallSlots()) s.Slots[kv.Key] = kv.Value;
                foreach (string id in WallRules.RewardIds)
                    if (WallClaimed(id)) s.Claimed.Add(id);
                return s;
            }
        }
        /// <summary>Adopt an account's wall: fills only EMPTY slots with a valid seed that
        /// carries the slot's value, and marks claimed rewards not yet claimed here. Returns
        /// how many slots and claims were adopted.</summary>
        public int AdoptWall(IDictionary<string, string> slots, IEnumerable<string> claimed) {
            lock (Gate) {
                EnsureWallTables();
                int n = 0;
                Dictionary<string, string> mine = WallSlots();
                long now = WallNow();
                _db.RunInTransaction(() => {
                    if (slots != null)
                        foreach (KeyValuePair<string, string> kv in slots)
                        {
                            string seed = (kv.Value ?? "").Trim().ToLowerInvariant();
                            // Only empty slots are filled; a slot already set here is never
                            // overwritten by the account's copy.
                            if (WallRules.IsSlotKey(kv.Key) && IsHex64(seed) && !mine.ContainsKey(kv.Key) && WallRules.Carries(kv.Key, seed))
                            {
                                _db.InsertOrReplace(new WallSlotRow { Key = kv.Key, Seed = seed, At = now });
                                // The slot is added to mine so that a later duplicate key in the
                                // same input is not counted twice.
                                mine[kv.Key] = seed;
                                n++;
                            }
                        }
                    if (claimed != null)
                        foreach (string id in claimed)
                            if (WallRules.IsRewardId(id) && !WallClaimed(id))
                            {
                                SetPref(WallClaimPrefix + id, now.ToString(CultureInfo.InvariantCulture));
                                n++;
                            }
                });
                if (n > 0) Log("[WALL] adopted " + n + " slot(s) / claim(s) from the account");
                return n;
            }
        }
        /// <summary>Every grantable piece not yet owned; with [inStock] only those in stock.</summary>
        public List<CosItem> PiecePool(DateTime local, bool inStock) {
            lock (Gate) {
                var pool = new List<CosItem>();
                foreach (CosItem it in Cosmetics.All)
                {
                    if (!PieceGrants.Grantable(it) || OwnsPiece(it.Id)) continue;
                    if (!inStock || Cosmetics.Available(it, local, OwnsPiece)) pool.Add(it);
                }
                return pool;
            }
        }
        /// <summary>Free pieces, owned pieces, and doctrines earned by winning their mode.</summary>
        public bool HoldsPiece(string id) {
            lock (Gate) {
                if (Wardrobe.IsFree(id) || OwnsPiece(id)) return true;
                return PieceGrants.IsBaseDoctrine(id) && PieceGrants.EarnedDoctrines(WonModes()).Contains(id);
            }
        }
        public ArchiveStore.MarketResult OpenPack(string pack, DateTime local)
        {
            lock (Gate) {
            Closed("supply packs");
            var r = new MarketResult();
            if (Array.IndexOf(MarketRules.Packs, pack) < 0) { r.Why = "unknown pack"; return r; }
            // Room BEFORE charge: a full archive is charged nothing.
            int pl = pack == "triad" ? 3 : (pack == "trove" ? 1 : 0);
            // Room is checked with Count before any bits are spent. Example: 9 of 10 held and a
            // triad brings 3, so 12 > 10 and the pack is refused with nothing charged.
            if (pl > 0 && Count + pl > Capacity) { r.Why = "the archive is full (" + Count + " of " + Capacity + ") - the pack brings " + pl + (pl == 1 ? " buddy" : " buddies"); return r; }
            string today = DayKey(local);
            int price = MarketRules.PackPrice(pack, today);
            Random rng = MarketRules.NewRandom();
            // The pool holds only grantable, unowned, in-stock pieces. Pieces are taken out of it
            // as they are drawn, so one pack never gives the same piece twice.
            List<CosItem> pool = PiecePool(local, true);
            int salvage = 0;
            _db.RunInTransaction(() => {
                // SpendBits runs first inside the transaction; when it fails, nothing else in the
                // lambda runs and no piece or buddy is given.
                if (!SpendBits(price, "pack " + pack)) { r.Why = "not enough bits"; return; }
                if (pack == "triad")
                {
                    for (int i = 0; i < 3; i++) { string seed = MarketRules.ScarceFresh(rng); AddEntity(seed, "pack", Hatch(seed)); r.Seeds.Add(seed); }
                }
                else if (pack == "crate")
                {
                    List<CosItem> prices = pool.Where(x => x.Cost >= 900).ToList();
                    // The crate's headline draw prefers pieces costing 900 or more. With none of
                    // those it draws from the whole pool, and with an empty pool it adds nothing
                    // and is not salvaged.
                    CosItem kept = prices.Count > 0 ? prices[rng.Next(prices.Count)] : (pool.Count > 0 ? pool[rng.Next(pool.Count)] : null);
                    if (kept != null) { r.Pieces.Add(kept.Id); pool.Remove(kept); }
                    for (int i = 0; i < 2; i++) // the kit: two general pieces
                    {
                        if (pool.Count > 0) { var it = pool[rng.Next(pool.Count)]; r.Pieces.Add(it.Id); pool.Remove(it); }
                        else salvage += 300; // salvaged
                    }
                }
                else // trove: a skin + a tint + a sigil, each one of the three cheapest of its kind
                {
                    foreach (string kind in TroveKinds)
                    {
                        List<CosItem> of = pool.Where(x => x.Kind == kind).OrderBy(x => x.Cost).Take(3).ToList();
                        if (of.Count > 0) { CosItem it = of[rng.Next(of.Count)]; r.Pieces.Add(it.Id); pool.Remove(it); }
                        else salvage += 300;
                    }
                    // And a buddy, to hatch anew.
                    string fresh = MarketRules.FreshSeed(rng); AddEntity(fresh, "pack", Hatch(fresh)); r.Seeds.Add(fresh);
                }
                foreach (string id in r.Pieces) SetPref("owned:" + id, "1");
                // When nothing was salvaged, the balance is read back after the spend instead of
                // being returned by EarnBits.
                int endBal = salvage > 0 ? EarnBits(salvage, "pack salvage") : Bits;
                LogBuy(NewBuyId(), "pack:" + pack, 1, price - salvage,
                    "seeds=" + string.Join(",", r.Seeds) + ";pieces=" + string.Join(",", r.Pieces) + ";salvage=" + salvage, false, 0);
                // Paid is negative for a cost. It is positive when salvage outweighs the price.
                r.Paid = -(price - salvage); r.Balance = endBal;
            });
            if (r.Why == null) Log("[MARKET] opened " + pack + " for " + price + ": " + r.Seeds.Count + " buddies, " + r.Pieces.Count + " pieces, salvage " + salvage);
            return r; }
        }
        public ArchiveStore.MarketResult OpenCache(string tier, DateTime local)
        {
            lock (Gate) {
            Closed("the mystery vault");
            var r = new MarketResult();
            int lo, hi; bool stock;
            if (tier == "surplus")      { lo = 0;    hi = 900;           stock = true;  }
            else if (tier == "sealed")  { lo = 900;  hi = 2000;          stock = true;  }
            else if (tier == "black")   { lo = 2000; hi = int.MaxValue;  stock = false; }
            else { r.Why = "unknown cache"; return r; }
            // PITY: every 10th cache bought also admits the limited pieces above the tier's floor.
            bool pity = (BuysOf("cache:") + 1) % 10 == 0;
            List<CosItem> pool = PiecePool(local, false)
                .Where(it => (it.Cost > lo && it.Cost <= hi && (!stock || Cosmetics.Available(it, local, OwnsPiece)))
                    || (pity && it.Limited && it.Cost > lo)).ToList();
            // An empty pool is refused before any price is taken, so a cache never charges for
            // nothing.
            if (pool.Count == 0) { r.Why = "the vault holds nothing more for you in that tier"; return r; }
            int price = MarketItems.PriceOf("cache:" + tier);
            Random rng = MarketRules.NewRandom();
            _db.RunInTransaction(() => {
                if (!SpendBits(price, "cache " + tier)) { r.Why = "not enough bits"; return; }
                CosItem it = pool[rng.Next(pool.Count)];
                SetPref("owned:" + it.Id, "1");
                LogBuy(NewBuyId(), "cache:" + tier, 1, price, "pieces=" + it.Id + (pity ? ";pity=1" : ""), false, 0);
                r.Pieces.Add(it.Id); r.Paid = -price; r.Balance = Bits;
            });
            return r; }
        }
        /// <summary>Buy one piece from the wardrobe. Hidden pieces and base doctrines are
        /// earned, never sold.</summary>
        public ArchiveStore.MarketResult BuyPiece(string id, DateTime local)
        {
            lock (Gate) {
            Closed("the wardrobe");
            var r = new MarketResult();
            CosItem it = Cosmetics.Of(id);
            if (it == null) { r.Why = "unknown piece"; return r; }
            // EARNED plates and capsules are never sold.
            if (it.Hidden) { r.Why = "that piece is earned, not sold"; return r; }
            // Also never sold: an EARNED doctrine plate.
            if (PieceGrants.IsBaseDoctrine(it.Id)) { r.Why = "that doctrine is earned in the arena (the first win in its mode)"; return r; }
            // HoldsPiece also counts free pieces and earned doctrines, so none of them can be
            // bought a second time.
            if (HoldsPiece(id)) { r.Why = "that piece is already yours"; return r; }
            // The weekly special is always in stock, at its weekly price.
            bool week = Cosmetics.WeeklySpecial(local) == it;
            if (!week && !Cosmetics.Available(it, local, OwnsPiece)) { r.Why = "that piece is not in stock today"; return r; }
            int price = week ? Cosmetics.WeeklyPrice(it) : it.Cost;
            _db.RunInTransaction(() => {
                if (!SpendBits(price, "piece " + it.Name)) { r.Why = "not enough bits"; return; }
                SetPref("owned:" + it.Id, "1");
                LogBuy(NewBuyId(), "piece:" + it.Id, 1, price, "pieces=" + it.Id + (week ? ";weekly=1" : ""), false, 0);
                r.Pieces.Add(it.Id); r.Paid = -price; r.Balance = Bits;
            });
            return r; }
        }
        private static string DayKey(DateTime local) { return local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        // Slot validation: the known roles, CLOSED. 'online:<uid12>' is the account's own
        // archive -- each account gets its own file, so two different accounts can never
        // share a catalog. 'practice' is a DEDICATED archive for the replayable tutorial.
        public static bool ValidSlot(string slot)
        {
            if (slot == "offline" || slot == "online" || slot == Practice) return true;
            // The uid is 12 lowercase hex characters.
            if (slot != null && slot.Length == "online:000000000000".Length && slot.StartsWith("online:", StringComparison.Ordinal))
            {
                for (int i = "online:".Length; i < slot.Length; i++)
                { char c = slot[i]; if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) return false; }
                return true;
            }
            // A disposable account archive, lower alnum + '-' only.
            if (slot == null || slot.Length < "sandbox-k".Length || slot.Length > 32 || !slot.StartsWith("sandbox-", StringComparison.Ordinal)) return false;
            for (int i = "sandbox-".Length; i < slot.Length; i++)
            { char c = slot[i]; if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-')) return false; }
            return true;
        }
        /// <summary>The files of an account's own archive triple that may be DELETED, and
        /// only when the slot PARSES as online:&lt;12 hex&gt;.</summary>
        public static string[] AccountFiles(string folder, string slot)
        {
            // The SAME closed grammar ValidSlot enforces.
            if (slot == null || !slot.StartsWith("online:", StringComparison.Ordinal)
                || slot.Length != "online:".Length + 12 || !ValidSlot(slot))
                throw new ArgumentException("not an account's archive slot '" + slot + "' -- only online:<uid12> is ever deleted (BD-69)");
            string p = System.IO.Path.Combine(folder, "archive-" + slot.Replace(':', '-') + ".db");
            // The path is built exactly as the constructor builds it, so the files deleted are the
            // slot's own files.
            return new[] { p, p + "-wal", p + "-shm" };
        }
        /// <summary>The practice archive's file triple -- the files 'start fresh' empties.</summary>
        public static string[] PracticeFiles(string folder)
        {
            return PracticeFiles(folder, Practice);
        }
        /// <summary>A replay wipes ITS OWN slot triple, and only when the slot IS the
        /// practice slot.</summary>
        public static string[] PracticeFiles(string folder, string slot)
        {
            // Ordinal comparison: any other slot, including null, is refused before any path is
            // built.
            if (!string.Equals(slot, Practice, StringComparison.Ordinal))
                throw new ArgumentException("not the practice archive's slot '" + slot + "' -- only practice is ever emptied by a replay (BD-69)");
            if (folder == null) throw new ArgumentNullException(nameof(folder));
            string p = System.IO.Path.Combine(folder, "archive-practice.db");
            return new[] { p, p + "-wal", p + "-shm" };
        }
        /// <summary>The database file triple for a slot. Any paired WAL/SHM is part of
        /// the same identity and may never be reused independently.</summary>
        public static string[] SlotFiles(string folder, string slot)
        {
            if (!ValidSlot(slot))
                throw new ArgumentException("unknown archive slot '" + slot + "' (BD-69)");
            if (folder == null) throw new ArgumentNullException(nameof(folder));
            string p = System.IO.Path.Combine(folder, "archive-" + slot.Replace(':', '-') + ".db");
            return new[] { p, p + "-wal", p + "-shm" };
        }
        /// <summary>Set a slot's triple aside, never deleting it: every existing member moves
        /// (rename, nothing copied or destroyed) to '&lt;file&gt;.corrupt-&lt;utc-basic&gt;'; a
        /// same-stamp collision gets -2, -3, ... suffixes. A member that does not exist is
        /// skipped. Returns the database's destination, or null when it did not exist.</summary>
        public static string SetAside(string folder, string slot, DateTime utc)
        {
            string[] files = SlotFiles(folder, slot);
            // Example: 14:05:09 UTC on 3 March 2024 gives "20240303T140509Z". utc is formatted as
            // given and is not converted from local time first.
            string stamp = utc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            string dest = null;
            var moved = new List<KeyValuePair<string, string>>();
            try
            {
                foreach (string f in files)
                {
                    if (!File.Exists(f)) continue;
                    string d = f + ".corrupt-" + stamp;
                    int n = 2;
                    while (File.Exists(d)) d = f + ".corrupt-" + stamp + "-" + (n++);
                    // File.Move refuses an existing destination, so a file that appears between
                    // the check above and this move raises here and the whole set is rolled back.
                    File.Move(f, d); // source exists, destination does not -> atomic, no overwrite
                    moved.Add(new KeyValuePair<string, string>(f, d));
                    // Only the database itself (files[0]) sets the returned path; when it does not
                    // exist the WAL and SHM may still move and the result stays null.
                    if (f == files[0]) dest = d;
                }
            }
            catch
            {
                // All-or-nothing at the SLOT level: a partial set-aside set is the
                // exact mixed state the guard exists to prevent. Restore in reverse.
                for (int i = moved.Count - 1; i >= 0; i--)
                    try { File.Move(moved[i].Value, moved[i].Key); } catch { }
                throw;
            }
            return dest;
        }

        /// <summary>True for the dedicated replay archive.</summary>
        public bool IsPractice { get { return string.Equals(Slot, Practice, StringComparison.Ordinal); } }
        public bool IsSandbox { get { return Slot.StartsWith("sandbox-", StringComparison.Ordinal); } }
        public bool IsOnline { get { return Slot.StartsWith("online:", StringComparison.Ordinal); } }
        public bool ServerLedger { get { return IsOnline; } }
        private SQLiteConnection _db { get { return _conn; } }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using Buddies.Data.Market;
using SQLite;
using UnityEngine;

namespace Buddies.Data
{
    public sealed partial class ArchiveStore : IDisposable
    {
        /// <summary>
        /// Accept a buddy's move: the destination's answer to the sender's offer (p.41d). The life
        /// passes ONE gate here before anything is seated, and the record is seated through the same
        /// seat as every other buddy (TakeChild / AddEntity). Idempotent on the move id: a retried
        /// POST /move answers Already and changes nothing.
        /// </summary>
        public HomeMoveResult TakeInMove(HomeMoveIn m)
        {
            EntityRow row;
            long now;
            string id;
            HomeMoveResult r;
            CustodyRow cur;
            lock (Gate)
            {
                EnsureCustody();
                r = new HomeMoveResult();
                // A move must carry a 64-hex seed and sha, a life and a non-empty body; anything
                // else is refused before any lookup, so a null move never reaches the ledger.
                if (m == null || !IsHex64((m.Seed != null) ? m.Seed : "") || m.Life == null || m.Gz == null || m.Gz.Length == 0 || !IsHex64((m.Sha != null) ? m.Sha : ""))
                {
                    r.Why = "not a move";
                    return r;
                }
                id = m.Seed;
                r.Seed = id;
                r.Moves = m.Moves;
                // The move id is checked before the pairing and count checks, so a retry of a move
                // already taken answers Already even if the custody count has since moved past it.
                if (_db.Find<HomeMoveRow>((m.MoveId != null) ? m.MoveId : "") != null)
                {
                    r.Already = true;                 // a retried POST; nothing to change
                    // Already reports the current name only; the seat, vault and custody rows are
                    // left exactly as the first acceptance wrote them.
                    r.Name = (Get(id) != null) ? Get(id).Name : "";
                    return r;
                }
                // A server ledger takes moves from any pairing; a device takes only those stamped
                // with its own pair id, and a null pair never equals the stored preference.
                if (m.Pair != Pref(PairIdPref, "") && !ServerLedger)
                {
                    r.Why = "it came from another pairing";
                    return r;
                }
                _custody.TryGetValue(id, out cur);
                // The move count only grows: an equal count is a replay of the move already held,
                // so both equal and lower counts are refused. With this archive at move 4, a move
                // 4 or 3 is turned away and move 5 is taken.
                if (cur != null && m.Moves <= cur.Moves)
                {
                    r.Why = "an older move of this buddy (move " + m.Moves + ", this archive is at " + cur.Moves + ")";
                    return r;
                }
                // A heavy buddy's body can come from a desktop only (2f); a phone refuses in the same
                // shape it gives any other bad move, so the sender keeps it and asks again later.
                if (!_homeRole && m.HomeOnly)
                {
                    r.Why = "too heavy for a phone";
                    return r;
                }
                // GENOME SHIP (2d): the body's own parts arrive with the move, BEFORE the check
                // below reads this archive's parts.
                if (m.Genomes.Count > 0)
                    ImportGenomes(m.Genomes.Select(g => new BackupGenome { id = g.Id, block = g.Block, hash = g.Hash, gen = g.Gen }).ToArray());
                string bad;
                if (!Guard(m.Life, id, out bad))
                {
                    r.Why = "its life did not pass the check (" + bad + ")";
                    return r;
                }
                row = Get(id);
                now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // A buddy already seated here keeps its row; only a buddy new to this archive is
                // seated, through the birth seat when its life carries a birth record and the
                // plain seat otherwise.
                if (row == null)
                {
                    try
                    {
                        row = (m.Life.Diploid != null && m.Life.Diploid.Birth != null)
                              ? TakeChild(m.Life, "home", "archived", 0d, m.Name, false)
                              : AddEntity(id, "home", m.Life);
                    }
                    catch (ArchiveFullException)
                    {
                        r.Why = "the archive is full";
                        return r;
                    }
                    catch (InvalidOperationException ex)
                    {
                        r.Why = "its life was refused (" + ex.Message + ")";
                        return r;
                    }
                }
                _db.RunInTransaction(() =>
                {
                    var vr = new VaultRow { Key = row.VaultKey, Gz = m.Gz, Sha = m.Sha, JsonBytes = m.JsonBytes, SavedAt = now, Bio = m.Life.Clocks.Bio, Alive = m.Life.Alive };
                    var prior = _db.Find<VaultRow>(row.VaultKey);
                    // When the stored body differs from the arriving one, the old body is kept as
                    // a "diverged" echo before the vault row is replaced; a first arrival or an
                    // identical sha writes no echo.
                    if (prior != null && prior.Sha != m.Sha && prior.Gz != null)      // divergence while we were apart
                        _db.Insert(new EchoRow { Id = id.Substring(0, 10) + "-" + Base36(now) + "-h" + Base36(Math.Max(0L, prior.Bio)),
                            Seed = id, At = now, Reason = "diverged", Name = row.Name, Stage = "",
                            Cause = "it came back from " + (_homeRole ? "the phone" : "the home vale"), Bio = prior.Bio, Gz = prior.Gz, Sha = prior.Sha, LastNote = "" });
                    _db.InsertOrReplace(vr);
                    if (m.Life.Diploid != null)
                        PutGenome(m.Life.Diploid, null);
                    if (m.Wins + m.Losses + m.Draws + m.Battles > 0)
                    {
                        var rec = _db.Find<BattleRecRow>(id) ?? new BattleRecRow { Id = id };
                        rec.Wins = Clamp(m.Wins); rec.Losses = Clamp(m.Losses);
                        // Battles is never less than wins plus losses plus draws: 3 wins, 1 loss,
                        // 0 draws and a sent total of 2 store 4 battles.
                        rec.Draws = Clamp(m.Draws); rec.Battles = Math.Max(Clamp(m.Battles), rec.Wins + rec.Losses + rec.Draws);
                        _db.InsertOrReplace(rec);
                    }
                    // A nickname from the move is applied only when this archive has no decor row
                    // for the buddy, so a local nickname is never overwritten.
                    if (m.Nick.Length > 0 && Decor(id) == null)
                        SetDecor(new DecorRow { Seed = id, Nick = m.Nick });
                    PutCustody(new CustodyRow { Seed = id, Holder = Place, Moves = m.Moves, MoveId = m.MoveId,
                        PairId = m.Pair ?? "", HomeOnly = m.HomeOnly || (cur != null && cur.HomeOnly), Weight = m.Weight,
                        Pending = 0, At = now });
                    // This row is what makes a retried POST answer Already; it is written in the
                    // same transaction as the custody row, so both land or neither does.
                    _db.Insert(new HomeMoveRow { MoveId = m.MoveId, Seed = id, Dir = "in", Moves = m.Moves, State = "taken", Text = "", At = now });
                    // A body that comes in through a move rests archived, never resident.
                    if (row.Status == "resident")
                    {
                        row.Status = "archived";
                        _db.Update(row);
                    }
                });
                // Marked after the transaction has committed, so a failed write leaves the
                // in-memory set unchanged.
                _genomeHeld.Add(id);
                r.Name = row.Name;
                Log("[HOME] move " + m.MoveId + " taken in: " + id.Substring(0, 12) + " " + row.Name + " (move " + m.Moves + ", " + (_homeRole ? "now at the home vale" : "back on the phone") + ")");
                return r;
            }
        }

        /// <summary>The moves this archive has taken in, newest first, for the archive window's home log (p.41d).</summary>
        public List<HomeMoveRow> MovesTakenIn(int last = 50)
        {
            lock (Gate)
            {
                EnsureCustody();
                return _db.Table<HomeMoveRow>().Where(m => m.Dir == "in").OrderByDescending(m => m.At)
                    .Take(Math.Max(1, last)).ToList();
            }
        }

        /// <summary>The custody ledger in the wire shape, sorted by seed so two archives answering the
        /// same way print the same bytes.</summary>
        public List<CustodyLine> CustodyManifest()
        {
            lock (Gate)
            {
                EnsureCustody();
                // Ordinal ordering keeps the output independent of the culture, so two archives
                // with the same ledger print the same bytes.
                return _custody.Values.OrderBy(c => c.Seed, StringComparer.Ordinal).Select(c => new CustodyLine
                {
                    Seed = c.Seed, Holder = c.Holder, Moves = c.Moves,
                    MoveId = c.MoveId ?? "", Pair = c.PairId ?? "", HomeOnly = c.HomeOnly, Weight = c.Weight
                }).ToList();
            }
        }

        /// <summary>Fold a peer's custody lines into this ledger, the higher count winning; returns how
        /// many lines took. At equal counts only the HOME ONLY flag may be added.</summary>
        public int MergeCustody(IEnumerable<CustodyLine> lines)
        {
            if (lines == null) return 0;
            lock (Gate)
            {
                EnsureCustody();
                var took = 0;
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                foreach (var c in lines)
                {
                    if (c == null || !IsHex64(c.Seed ?? "") || (c.Holder != 0 && c.Holder != 1)) continue;
                    // The count is held to 0..1,000,000 before comparing, so a negative or huge
                    // count from a peer cannot win on its own.
                    var moves = Math.Max(0, Math.Min(1000000, c.Moves));
                    CustodyRow cur;
                    _custody.TryGetValue(c.Seed, out cur);
                    // A seed missing from this ledger counts as 0, so a first line at move 0 only
                    // ties and is ignored unless it raises HOME ONLY.
                    var have = cur != null ? cur.Moves : 0;
                    if (moves < have) { continue; }
                    if (moves == have)
                    {
                        // A tied count keeps this ledger, with one claim that flows the right way
                        // only: a line may say this buddy is a heavy one, never the other way.
                        if (cur != null && moves == have && c.HomeOnly && !cur.HomeOnly)
                        {
                            // The weight only grows with the flag, so a tie never lowers a weight
                            // already recorded.
                            cur.HomeOnly = true; cur.Weight = Math.Max(cur.Weight, c.Weight);
                            PutCustody(cur);
                            took++;
                        }
                        continue;
                    }
                    // A higher count naming this side as holder is skipped; custody reaches this
                    // side only through a taken move, never from a peer's claim.
                    if (c.Holder == Place) continue;
                    // A higher count for another home: the custody lands here so the row and the
                    // count agree, and a resident body held here leaves its rosters and decks.
                    {
                        var row = new CustodyRow { Seed = c.Seed, Holder = c.Holder, Moves = moves,
                            MoveId = (c.MoveId ?? "").Length <= 32 ? (c.MoveId ?? "") : "",
                            PairId = (c.Pair ?? "").Length <= 32 ? (c.Pair ?? "") : "",
                            HomeOnly = c.HomeOnly || (cur != null && cur.HomeOnly),
                            Weight = Math.Max(0L, c.Weight), Pending = 0, At = now };
                        var held = Get(c.Seed);
                        _db.RunInTransaction(() =>
                        {
                            PutCustody(row);
                            // The body leaves its rosters and decks in the same transaction that
                            // hands custody away, so a buddy held elsewhere is never left playing
                            // here.
                            if (held != null && held.Status == "resident")
                                LeaveRostersAndDecks(held);
                        });
                        took++;
                        Log("[HOME] custody: " + c.Seed.Substring(0, 12) + " is held by " + (c.Holder == 1 ? "the home vale" : "the phone") + " (move " + moves + ", the higher count wins)");
                    }
                }
                return took;
            }
        }

        /// <summary>Mirror the archive's custody manifest into this resident ledger, on a server store
        /// only. A line that moves a resident body held here away takes it off its rosters and decks.
        /// Returns how many lines took.</summary>
        public int MirrorCustody(IEnumerable<CustodyLine> lines)
        {
            if (lines == null) return 0;
            lock (Gate)
            {
                // Checked inside the lock, before EnsureCustody, so a device store returns 0
                // without touching the ledger.
                if (!ServerLedger) return 0;           // only a server store mirrors ledgers
                EnsureCustody();
                var took = 0;
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                foreach (var c in lines)
                {
                    if (c == null || !IsHex64(c.Seed ?? "") || (c.Holder != 0 && c.Holder != 1)) continue;
                    CustodyRow cur;
                    _custody.TryGetValue(c.Seed, out cur);
                    var moves = Math.Max(0, Math.Min(1000000, c.Moves));
                    // A line that matches the stored row in every mirrored field with nothing
                    // pending is skipped and not counted; unlike MergeCustody any difference is
                    // taken, even a lower count.
                    if (cur != null && cur.Holder == c.Holder && cur.Moves == moves
                        && cur.HomeOnly == c.HomeOnly && cur.Weight == c.Weight && cur.Pending == 0) continue;
                    var row = new CustodyRow { Seed = c.Seed, Holder = c.Holder, Moves = moves,
                        MoveId = (c.MoveId ?? "").Length <= 32 ? (c.MoveId ?? "") : "",
                        PairId = "", HomeOnly = c.HomeOnly, Weight = Math.Max(0L, c.Weight),
                        Pending = 0, At = now };
                    var held = Get(c.Seed);
                    _db.RunInTransaction(() =>
                    {
                        PutCustody(row);
                        // IsAtHome is read after PutCustody inside the transaction, so it sees the
                        // holder this line has just written.
                        if (held != null && held.Status == "resident" && IsAtHome(c.Seed))
                            LeaveRostersAndDecks(held); // the mirrored move: the ledger already holds it
                    });
                    took++;
                }
                return took;
            }
        }

        /// <summary>Heavy buddies that wait here for the home vale: HOME ONLY custody held on the phone,
        /// sorted by seed.</summary>
        public List<string> WaitingForHome()
        {
            lock (Gate)
            {
                EnsureCustody();
                // Holder 0 is the phone side and 1 the home vale, as the logs in MergeCustody name
                // them.
                return _custody.Values.Where(c => c.HomeOnly && c.Holder == 0).Select(c => c.Seed)
                    .OrderBy(s => s, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>A child arrived: a heavy one's custody settles at once where it was born, as does
        /// any child born at the home vale; a light one on a phone gets none.</summary>
        private void CustodyOfBirth(EntityRow row, Sim child)
        {
            // Only rows born here get custody at birth; bought, reclaimed or moved buddies are
            // handled elsewhere.
            if (row == null || child == null || child.Diploid == null || row.Provenance != "born") return;
            var w = WeightOfGenome(child.Diploid);
            // A heavy buddy born on a phone is kept, but the row says HOME ONLY and rests archived.
            var heavy = TooHeavy(w);
            if (!heavy && !_homeRole) return;              // phone and light: an ordinary exhibit child
            EnsureCustody();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _db.RunInTransaction(() =>
            {
                // A child born at the home vale starts at move 1 and one born on a phone at move
                // 0, so a first move off a phone, at count 1 or more, beats the birth row.
                PutCustody(new CustodyRow { Seed = row.Id, Holder = Place, Moves = (_homeRole ? 1 : 0), MoveId = "",
                    PairId = Pref(PairIdPref, ""), HomeOnly = heavy, Weight = w, Pending = 0, At = now });
                if (!_homeRole) { row.Status = "archived"; _db.Update(row); }   // a heavy child on a phone rests archived
                if (_homeRole)
                    _db.Insert(new HomeLogRow { At = now, Kind = "birth", Seed = row.Id,
                        Name = row.Name, Note = "GEN " + child.Diploid.Generation + (heavy ? ", HOME ONLY" : "") });
            });
            Log("[HOME] a child " + row.Id.Substring(0, 12) + " " + row.Name + (_homeRole ? " was born at the home vale" : " is too heavy for a phone -- it waits for the home vale") + " (weight " + w + ")");
        }

        /// <summary>The home log's deaths: record one death by seed, once.</summary>
        public void NoteHomeDeath(string seed, string name, string cause)
        {
            lock (Gate)
            {
                EnsureCustody();
                var hex = Buddies.Evolution.Organism.Rng.NormHex((seed != null) ? seed : "");
                // Deaths are keyed by the normalised seed, so a repeat call, or a seed given in a
                // different case, does not log the death twice.
                if (_db.Table<HomeLogRow>().Where(l => l.Kind == "death" && l.Seed == hex).Count() > 0) return;
                _db.Insert(new HomeLogRow { At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Kind = "death",
                    Seed = hex, Name = name ?? "", Note = cause ?? "" });
            }
        }

        /// <summary>This home's log after a time, oldest first, at most 200 lines (1c)</summary>
        public List<HomeLogRow> HomeLogSince(long since)
        {
            // Lines are paged by Id rather than At, in insert order, with 200 at most per call.
            lock (Gate) { EnsureCustody(); return _db.Table<HomeLogRow>().Where(l => l.At > since).OrderBy(l => l.Id).Take(200).ToList(); }
        }

        /// <summary>Buddies whose custody is at the home vale (1c).</summary>
        public List<EntityRow> HomeHeld()
        {
            // The whole entity table is read and filtered in memory against the custody map,
            // because the filter cannot be run as SQL.
            lock (Gate) { EnsureCustody(); return _db.Table<EntityRow>().ToList().Where(e => { CustodyRow c; return _custody.TryGetValue(e.Id, out c) && c.Holder == 1; }).ToList(); }
        }

        /// <summary>The buddies held at the home vale that are not resident (1c).</summary>
        public List<EntityRow> HomeHeldArchived() => HomeHeld().Where(e => e.Status != "resident").ToList();

        /// <summary>The last time this home brought out the weekly postcard; 0 if never.</summary>
        public long PostcardAt
        {
            // A missing or unparsable stored value reads as 0, the same as never.
            get { lock (Gate) { long v; return long.TryParse(Pref("home:postAt", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0L; } }
        }
        public void MarkPostcard(long at)
        {
            lock (Gate) { SetPref("home:postAt", at.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>Its children (1e: the shelf view), read off the genome records whose carrier or
        /// sire is this id, oldest generation first.</summary>
        public List<string> ChildrenOf(string id)
        {
            var r = new List<string>();
            // Without the species slot there are no genome records to read, so the list is empty.
            if (string.IsNullOrEmpty(id) || !SpeciesSlot) return r;
            var hex = Buddies.Evolution.Organism.Rng.NormHex(id);
            lock (Gate)
                try { r.AddRange(_db.QueryScalars<string>(
                    "select Id from genomes where lower(Carrier) = ? or lower(Sire) = ? order by Gen, At, Id", hex, hex)); }
                catch (Exception ex) { Log("[ARCHIVE] children of " + (hex.Length > 12 ? hex.Substring(0, 12) : hex) + ": " + ex.Message); }
            return r;
        }

        /// <summary>The freight the Curator carried in, newest first (1i).</summary>
        public List<HomeParcelRow> ParcelsRecent(int last)
        {
            lock (Gate) { EnsureParcels(); return _db.Table<HomeParcelRow>().OrderByDescending(p => p.At).Take(Math.Max(1, last)).ToList(); }
        }

        /// <summary>How many of an item this archive has bought in all, for the shelf's figures.</summary>
        public int BoughtTotal(string item)
        {
            lock (Gate)
            {
                if (string.IsNullOrEmpty(item) || item.Length > 64) return 0;
                var v = _db.ExecuteScalar<long>("select coalesce(sum(Qty), 0) from market_buys where Item = ?", item);
                // The sum is read as a long and clamped into 0..int.MaxValue before the cast, so a
                // negative or huge total cannot wrap.
                return (int)Math.Max(0L, Math.Min(int.MaxValue, v));
            }
        }

        /// <summary>The who-has-been-here flag (1i): set once blueprints were ever held, or while any are held.</summary>
        public bool BlueprintsEverHeld()
        {
            lock (Gate) return Pref(BpHeld, "") == "1" || BlueprintsAll().Count > 0;
        }

        // ---- THE MARKET (2g): the bits sink, the trade floor, catalog offers ----

        private void EnsureMarketTables()
        {
            _db.CreateTable<MarketBuyRow>(SQLite.CreateFlags.None);
            _db.CreateTable<CuratorPoolRow>(SQLite.CreateFlags.None);
            _db.CreateTable<DecorRow>(SQLite.CreateFlags.None);
        }

        /// <summary>A purchase id: L + the time in hex + 8 random hex; the prefix is time-sortable.</summary>
        public static string NewBuyId()
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            // Eight hex digits of time, then eight random hex digits; the time part sorts by
            // creation only while its hex length stays the same.
            return "L" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString("x") + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        void LogBuy(string id, string item, int qty, int total, string grant, bool online, long seq)
        {
            _db.InsertOrReplace(new MarketBuyRow { Id = Clean(id, 64), Seq = seq, At = NowMs(),
                Item = Clean(item, 64), Qty = qty, Total = total, Grant = Clean(grant, 2000), Online = online });
        }

        /// <summary>A purchase by its id</summary>
        public MarketBuyRow Buy(string id) { lock (Gate) return _db.Find<MarketBuyRow>(id); }

        /// <summary>The purchase records, newest first</summary>
        public List<MarketBuyRow> Buys(int last = 200)
        {
            lock (Gate) return _db.Table<MarketBuyRow>().OrderByDescending(r => r.At).Take(last).ToList();
        }

        /// <summary>How many purchase records have an item starting with the prefix</summary>
        public int BuysOf(string itemPrefix)
        {
            // A LIKE pattern: a prefix holding % or _ matches more than its literal text.
            lock (Gate) return _db.ExecuteScalar<int>("select count(*) from market_buys where Item like ?", itemPrefix + "%");
        }

        /// <summary>True if this exact item (a catalog id, "stim:vita", "slots:5", "offer:day:slot") was ever bought here</summary>
        public bool Bought(string item)
        {
            lock (Gate) return _db.ExecuteScalar<int>("select count(*) from market_buys where Item = ?", item) > 0;
        }

        /// <summary>Buy archive slots in packs of 1, 5 or 10, up to an archive of 100 (p.41c)</summary>
        public MarketResult BuySlots(int pack)
        {
            lock (Gate)
            {
                Closed("archive slots");
                var r = new MarketResult();
                var price = MarketItems.SlotPrice(pack);
                if (price <= 0) { r.Why = "slot packs are 1, 5 or 10"; return r; }
                // The 100 cap is checked before payment, so an over-cap pack costs nothing.
                if (Capacity + pack > 100)
                { r.Why = "the archive holds at most " + 100 + " (it holds " + Capacity + ")"; return r; }
                _db.RunInTransaction(() =>
                {
                    // Returning from inside the transaction commits nothing written; on a failed
                    // spend no slots and no purchase record are added.
                    if (!SpendBits(price, "archive slots +" + pack)) { r.Why = "not enough bits"; return; }
                    AddSlots(pack);
                    LogBuy(NewBuyId(), "slots:" + pack, 1, price, "slots=" + pack, false, 0);
                    r.Paid = -price; r.Balance = Bits;
                });
                return r;
            }
        }

        /// <summary>Buy stims, 1..5 at once (p.41c)</summary>
        public MarketResult BuyStim(string key, int n)
        {
            lock (Gate)
            {
                Closed("stims");
                var r = new MarketResult();
                var price = MarketItems.StimPrice(key);
                // An unknown key and a count outside 1..5 give the same answer.
                if (price <= 0 || n < 1 || n > 5) { r.Why = "unknown stim"; return r; }
                _db.RunInTransaction(() =>
                {
                    if (!SpendBits(price * n, "stim " + key + " x" + n)) { r.Why = "not enough bits"; return; }
                    AddFeat("stim:" + key, n);
                    LogBuy(NewBuyId(), "stim:" + key, n, price * n, "stim=" + key + ";n=" + n, false, 0);
                    r.Paid = -price * n; r.Balance = Bits;
                });
                return r;
            }
        }

        /// <summary>The seed of this archive's market offer at a slot ("0".."3" catalog, "deal" the
        /// Mender's deal) for a day; null for anything else (2g).</summary>
        public string OfferSeed(string day, string slot)
        {
            lock (Gate)
            {
                var soul = CuratorSoul();
                if (slot == "deal") return MarketRules.DealSeed(soul, day);
                int i;
                // Only slots "0" to "3" and "deal" have a seed; any other slot, or a slot that
                // does not parse, gives null.
                return int.TryParse(slot, out i) && i >= 0 && i < 4 ? MarketRules.OfferSeed(soul, day, i) : null;
            }
        }

        /// <summary>The price of one of the day's offers: the deal's price for the Mender's deal, the
        /// offer price for a catalog slot.</summary>
        public static int OfferPriceOf(string seed, string slot)
        {
            return slot == "deal" ? MarketRules.DealPrice(seed) : MarketRules.OfferPrice(seed);
        }

        /// <summary>True if this archive already bought the day's offer at the slot</summary>
        public bool OfferSold(string day, string slot)
        {
            lock (Gate) return Bought("offer:" + day + ":" + slot);
        }

        /// <summary>Buy one of the day's offered buddies by its slot; it hatches into the archive and
        /// the purchase is recorded with its seed (p.54c)</summary>
        public MarketResult BuyOffer(string day, string slot)
        {
            lock (Gate)
            {
                Closed("the trade floor");
                var r = new MarketResult();
                var seed = OfferSeed(day, slot);
                if (seed == null) { r.Why = "no such offer"; return r; }
                // Each offer seed can be held only once per archive, so an offer already owned is
                // refused even on a new day.
                if (Get(seed) != null) { r.Why = "already in your archive"; return r; }
                // The sold check keys on day and slot, the same string BuyOffer logs, so each slot
                // sells at most once a day.
                if (OfferSold(day, slot)) { r.Why = "sold out today"; return r; }
                if (!HasRoom) { r.Why = "the archive is full (" + Count + " of " + Capacity + ")"; return r; }
                var price = OfferPriceOf(seed, slot);
                _db.RunInTransaction(() =>
                {
                    if (!SpendBits(price, ((slot == "deal") ? "the deal " : "trade floor ") + seed.Substring(0, 8))) { r.Why = "not enough bits"; return; }
                    AddEntity(seed, (slot == "deal") ? "deal" : "market", Hatch(seed));
                    LogBuy(NewBuyId(), "offer:" + day + ":" + slot, 1, price, "seeds=" + seed, false, 0);
                    r.Paid = -price; r.Balance = Bits; r.Seeds.Add(seed);
                });
                return r;
            }
        }

        /// <summary>Extract a buddy for bits: its body and its life go to the Curator's pool and the
        /// row leaves everywhere, in one transaction. Reclaiming a pool buddy re-homes the unchanged
        /// bytes (2g)</summary>
        public MarketResult Extract(string seed)
        {
            lock (Gate)
            {
                Closed("extract");
                var r = new MarketResult();
                var row = Get(seed);
                if (row == null) { r.Why = "not in this archive"; return r; }
                // The pay is worked out from the seed alone, before the row is removed.
                var pay = MarketRules.ExtractPay(row.Id);
                var v = _db.Find<VaultRow>(row.VaultKey);
                var rec = _db.Find<BattleRecRow>(row.Id);
                _db.RunInTransaction(() =>
                {
                    _db.InsertOrReplace(new CuratorPoolRow { Seed = row.Id, Name = row.Name, At = NowMs(),
                        Gz = (v != null) ? v.Gz : null, Sha = (v != null) ? v.Sha : "", JsonBytes = (v != null) ? v.JsonBytes : 0,
                        Bio = (v != null) ? v.Bio : 0L, Alive = (v == null) || v.Alive, Wins = (rec != null) ? rec.Wins : 0, Losses = (rec != null) ? rec.Losses : 0 });
                    RemoveEverywhere(row);
                    r.Balance = EarnBits(pay, "extract " + row.Name);
                    LogBuy(NewBuyId(), "extract", 1, -pay, "seeds=" + row.Id, false, 0);
                    r.Paid = pay; r.Seeds.Add(row.Id);
                });
                // The donation feat is counted after the transaction, outside it.
                AddFeat("donated", 1);
                Log("[MARKET] extracted " + row.Id.Substring(0, 12) + " " + row.Name + " -> the Curator (+" + pay + "), its life with it");
                return r;
            }
        }

        /// <summary>The pool's buddies (1i's reclaim view)</summary>
        public List<CuratorPoolRow> CuratorPool()
        {
            lock (Gate) return _db.Table<CuratorPoolRow>().ToList();
        }

        /// <summary>The day's rotation of the pool, the same for a given day.</summary>
        public List<CuratorPoolRow> CuratorOffers(string day, int n)
        {
            lock (Gate)
            {
                // Sorting by the hash of day and seed gives the same order to everyone for a day
                // and a new order the next day.
                return CuratorPool().OrderBy(p => MarketRules.Sha(day + "|" + p.Seed), StringComparer.Ordinal).Take(Math.Max(1, n)).ToList();
            }
        }

        /// <summary>Reclaim from the pool: one at the Curator's price, or three as the CURATOR'S PACK at
        /// the pack price. The stored life comes back when it is legal; otherwise the seed hatches anew.</summary>
        public MarketResult Reclaim(IList<string> seeds)
        {
            lock (Gate)
            {
                Closed("reclaim");
                var r = new MarketResult();
                // Exactly one or three distinct seeds; duplicates are refused so the pack cannot
                // be made from one buddy counted three times.
                if (seeds == null || (seeds.Count != 1 && seeds.Count != 3) || seeds.Distinct().Count() != seeds.Count)
                { r.Why = "reclaim one buddy, or three as the CURATOR'S PACK"; return r; }
                var rows = seeds.Select(s => _db.Find<CuratorPoolRow>(Buddies.Evolution.Organism.Rng.NormHex(s))).ToList();
                if (rows.Any(x => x == null)) { r.Why = "the Curator no longer holds it"; return r; }
                // Room is checked for the whole set before payment, so a pack is never partly
                // reclaimed.
                if (Count + rows.Count > Capacity) { r.Why = "the archive is full (" + Count + " of " + Capacity + ")"; return r; }
                var solo = rows.Sum(x => MarketRules.CuratorPrice(x.Seed));
                var price = (rows.Count == 3) ? MarketRules.CuratorPackPrice(solo) : solo;
                _db.RunInTransaction(() =>
                {
                    if (!SpendBits(price, (rows.Count == 3) ? "the curator's pack" : "reclaim " + rows[0].Name)) { r.Why = "not enough bits"; return; }
                    foreach (var x in rows)
                    {
                        Sim life = null;
                        if (x.Gz != null)
                            try
                            {
                                life = Serialize.FromJson(Unzip(x.Gz));
                                // A stored life that fails the legality check, or will not unzip
                                // or parse, is dropped and the seed hatches fresh.
                                if (life != null && !LifeGuard.Legal(life, x.Seed)) life = null;
                            }
                            catch (Exception) { life = null; }
                        var e = AddEntity(x.Seed, "curator", life ?? Hatch(x.Seed));
                        // The stored body is restored only with a stored life that passed; a fresh
                        // hatch gets no old vault bytes.
                        if (life != null && x.Gz != null)
                            _db.InsertOrReplace(new VaultRow { Key = e.VaultKey, Gz = x.Gz, Sha = x.Sha, JsonBytes = x.JsonBytes,
                                SavedAt = NowMs(), Bio = x.Bio, Alive = x.Alive });
                        _db.Delete<CuratorPoolRow>(x.Seed);
                        r.Seeds.Add(x.Seed);
                    }
                    LogBuy(NewBuyId(), "reclaim", rows.Count, price, "seeds=" + string.Join(",", r.Seeds), false, 0);
                    r.Paid = -price; r.Balance = Bits;
                });
                return r;
            }
        }

        /// <summary>A buddy leaves WITH its life (2d): its row is removed everywhere in one transaction.</summary>
        public void Leave(string seed, string reason)
        {
            lock (Gate)
            {
                var row = Get(seed);
                if (row == null) return;
                _db.RunInTransaction(() => RemoveEverywhere(row));
                Log("[ARCHIVE] " + row.Id.Substring(0, 12) + " " + row.Name + " left (" + reason + ") -- its life went with it");
            }
        }
    }
}

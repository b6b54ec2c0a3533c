using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using SQLite;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data.Market;

namespace Buddies.Data
{
    public sealed partial class ArchiveStore : IDisposable
    {
        /// <summary>Battles this archive lost or forfeited.</summary>
        public int BattlesLost()
        {
            lock (Gate) return _db.ExecuteScalar<int>("select count(*) from battles where Result = 'lost' or Result = 'forfeit'");
        }

        /// <summary>Battles this archive won.</summary>
        public int BattlesWon()
        {
            lock (Gate) return _db.ExecuteScalar<int>("select count(*) from battles where Result = 'won'");
        }

        void EnsureParcels()
        {
            if (_parcelReady) return;
            _db.CreateTable<HomeParcelRow>();
            _parcelReady = true;
        }

        /// <summary>True for the market items that may travel in a parcel: provisions and blueprints.</summary>
        public static bool IsParcelItem(string item)
        {
            // Items longer than 40 characters are refused before any lookup.
            var it = string.IsNullOrEmpty(item) || item.Length > 40 ? null : MarketItems.Of(item);
            return it != null && (it.Kind == "prov" || it.Kind == "blueprint");
        }

        /// <summary>How many of a parcel item this archive holds.</summary>
        public int ParcelCount(string item)
        {
            lock (Gate)
            {
                var it = IsParcelItem(item) ? MarketItems.Of(item) : null;
                if (it == null) return 0;
                if (it.Kind == "blueprint") return BlueprintCount(it.Key);
                return Inventory(it.Key);
            }
        }

        /// <summary>Every parcel item held here at least once, with its count.</summary>
        public List<ParcelLine> SendableItems()
        {
            lock (Gate)
            {
                var lines = new List<ParcelLine>();
                foreach (var it in MarketItems.All)
                {
                    if (it.Kind != "prov" && it.Kind != "blueprint") continue;
                    int n = ParcelCount(it.Item);
                    if (n > 0) lines.Add(new ParcelLine { Item = it.Item, N = n });
                }
                return lines;
            }
        }

        public static string ItemName(string item)
        {
            var it = MarketItems.Of(item ?? "");
            if (it == null) return (item ?? "").ToUpperInvariant();
            return it.Name;
        }

        void AddParcelCount(string item, int n)
        {
            var it = MarketItems.Of(item);
            if (it == null || n == 0) return;
            if (it.Kind == "blueprint")
            {
                // Blueprint counts are clamped to 0..999 and worked in long so adding n cannot
                // overflow int; e.g. 998 held plus 5 stores 999.
                SetPref(BpPref + it.Key, Num(Math.Max(0L, Math.Min(999L, (long)BlueprintCount(it.Key) + n))));
                // A flag is set once any blueprint count has been written, whatever the resulting
                // count.
                SetPref(BpHeld, "1");
                return;
            }
            if (it.Kind == "prov")
                SetPref("inv:" + Clean(it.Key, 24), Num(Math.Max(0L, Math.Min(FoodCap, (long)Inventory(it.Key) + n))));
        }

        static string LinesText(IEnumerable<ParcelLine> lines)
        {
            // Counts are written culture-invariant so LinesOf reads them back on any device
            // locale.
            return string.Join(",", lines.Select(l => l.Item + "=" + l.N.ToString(CultureInfo.InvariantCulture)).ToArray());
        }

        /// <summary>Reads the "item=n,item=n" text of a parcel, keeping only valid parcel items.</summary>
        public static List<ParcelLine> LinesOf(string text)
        {
            var lines = new List<ParcelLine>();
            foreach (var part in (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                // A part needs at least one character before "="; a part with no "=", a leading
                // "=" or a count that is not an integer is dropped. Parsing is culture-invariant
                // to match LinesText.
                if (eq > 0 && int.TryParse(part.Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                {
                    var item = part.Substring(0, eq);
                    // Counts outside 1..999 are dropped, so an empty or all-invalid text yields an
                    // empty list.
                    if (IsParcelItem(item) && n > 0 && n <= ParcelMaxN) lines.Add(new ParcelLine { Item = item, N = n });
                }
            }
            return lines;
        }

        public static string ParcelWords(IEnumerable<ParcelLine> lines)
        {
            return string.Join(", ", lines.Select(l => l.N.ToString() + " " + ItemName(l.Item)).ToArray());
        }

        /// <summary>Seals an outgoing parcel: the items leave this archive now. Returns null, or why not.</summary>
        public string SealParcel(string id, IList<ParcelLine> lines, bool toHome, string text, bool server)
        {
            lock (Gate)
            {
                EnsureParcels();
                // A side may only seal parcels bound for the other side: the phone sends to the
                // home vale and the home vale to the phone.
                if (_homeRole == toHome)
                    return _homeRole ? "the home vale only sends items to the phone" : "the phone only sends items to the home vale";
                if (string.IsNullOrEmpty(id) || lines == null || lines.Count == 0) return "nothing to send";
                // The parcel id is the row key, so a second seal under the same id is refused
                // before any item is taken out.
                if (_db.Find<HomeParcelRow>(id) != null) return "that parcel was sent already";
                // Lines are grouped by item so two lines of the same item are checked against the
                // count as one sum; checking each line alone would let "a=5,a=5" pass with only 5
                // held.
                foreach (var group in lines.GroupBy(x => x.Item))
                {
                    int n = group.Sum(x => x.N);
                    if (!IsParcelItem(group.Key) || n < 1 || n > ParcelMaxN) return "that is not an item that travels";
                    if (ParcelCount(group.Key) < n) return "not enough " + ItemName(group.Key).ToLowerInvariant() + " to send";
                }
                // The counts are taken down and the row is written in one transaction, so items
                // never leave without a sealed parcel to bring them back.
                _db.RunInTransaction(() =>
                {
                    foreach (var l in lines) AddParcelCount(l.Item, -l.N);
                    _db.Insert(new HomeParcelRow {
                        Id = id, Dir = "out", ToHome = toHome, Items = LinesText(lines), State = "sealed",
                        Text = text ?? "", Server = server, At = NowMs() });
                });
                Log("[HOME] parcel " + id + " sealed -> " + (toHome ? "the home vale" : "the phone") + ": " + LinesText(lines) + (server ? " (the account)" : ""));
                return null;
            }
        }

        public List<HomeParcelRow> ParcelsWaiting(bool server)
        {
            lock (Gate)
            {
                EnsureParcels();
                return _db.Table<HomeParcelRow>().Where(p => p.Dir == "out" && p.State == "sealed" && p.Server == server).ToList();
            }
        }

        public List<HomeParcelRow> ParcelsSent(bool server)
        {
            lock (Gate)
            {
                EnsureParcels();
                return _db.Table<HomeParcelRow>().Where(p => p.Dir == "out" && p.State == "sent" && p.Server == server).ToList();
            }
        }

        public HomeParcelRow ParcelOf(string id)
        {
            lock (Gate)
            {
                EnsureParcels();
                return _db.Find<HomeParcelRow>(id ?? "");
            }
        }

        /// <summary>The latest parcels taken in here, newest first.</summary>
        public List<HomeParcelRow> ParcelsTakenIn(int last)
        {
            lock (Gate)
            {
                EnsureParcels();
                return _db.Table<HomeParcelRow>().Where(p => p.Dir == "in").OrderByDescending(p => p.At).Take(Math.Max(1, last)).ToList();
            }
        }

        public int ParcelsOnTheWay()
        {
            lock (Gate)
            {
                EnsureParcels();
                return _db.Table<HomeParcelRow>().Count(p => p.Dir == "out" && (p.State == "sealed" || p.State == "sent"));
            }
        }

        void ParcelState(string id, string from, string to, bool dropText)
        {
            var row = _db.Find<HomeParcelRow>(id ?? "");
            // The change applies only to outgoing rows still in the expected state; a null from
            // skips the state check. Any other row is left as it is.
            if (row == null || row.Dir != "out" || (from != null && row.State != from)) return;
            row.State = to;
            if (to == "sent") row.SentAt = NowMs();
            if (dropText) row.Text = "";
            _db.Update(row);
        }

        public void MarkParcelSent(string id)
        {
            lock (Gate)
            {
                EnsureParcels();
                ParcelState(id, "sealed", "sent", false);
            }
        }

        public void ReopenParcel(string id)
        {
            lock (Gate)
            {
                EnsureParcels();
                ParcelState(id, "sent", "sealed", false);
            }
        }

        /// <summary>Marks an outgoing parcel as arrived. True if it is (or already was) done.</summary>
        public bool SettleParcel(string id)
        {
            lock (Gate)
            {
                EnsureParcels();
                var row = _db.Find<HomeParcelRow>(id ?? "");
                if (row == null || row.Dir != "out") return false;
                // Settling twice reports true, but a returned parcel cannot be settled: its items
                // are back here already.
                if (row.State == "done") return true;
                if (row.State == "returned") return false;
                row.State = "done";
                row.Text = "";
                _db.Update(row);
                Log("[HOME] parcel " + id + " arrived: " + row.Items);
                return true;
            }
        }

        /// <summary>Brings an undelivered outgoing parcel back: its items return to this archive.</summary>
        public bool ReturnParcel(string id, string why)
        {
            lock (Gate)
            {
                EnsureParcels();
                var row = _db.Find<HomeParcelRow>(id ?? "");
                // A parcel that arrived or already came back gives nothing back, so its items can
                // never return twice.
                if (row == null || row.Dir != "out" || row.State == "done" || row.State == "returned") return false;
                _db.RunInTransaction(() =>
                {
                    // The items are read back from the stored text through LinesOf, so only valid
                    // parcel items with counts of 1 to 999 are returned.
                    foreach (var l in LinesOf(row.Items)) AddParcelCount(l.Item, l.N);
                    row.State = "returned";
                    row.Text = "";
                    _db.Update(row);
                });
                Log("[HOME] parcel " + id + " came back (" + why + "): " + row.Items);
                return true;
            }
        }

        /// <summary>Takes an incoming parcel's items into this archive. Returns null, or why not;
        /// <paramref name="already"/> is set when the parcel was taken in before.</summary>
        public string TakeInParcel(string id, IList<ParcelLine> lines, bool toHome, bool server, out bool already)
        {
            already = false;
            lock (Gate)
            {
                EnsureParcels();
                var row = _db.Find<HomeParcelRow>(id ?? "");
                // An id already held decides the answer before anything else: a parcel taken in
                // before reports success with already set, so a repeated delivery adds nothing.
                if (row != null)
                {
                    if (row.Dir == "in") { already = true; return null; }
                    return "a parcel this side sent";
                }
                // The parcel must be bound for this side, and its route must match the ledger: an
                // online archive takes only account parcels, an offline one only direct ones.
                if (_homeRole != toHome) return "it came the wrong way";
                if (ServerLedger && !server) return "an online archive's items travel through the account";
                if (!ServerLedger && server) return "an offline archive takes no items from the account";
                if (lines == null || lines.Count == 0) return "an empty parcel";
                foreach (var group in lines.GroupBy(x => x.Item))
                {
                    var it = IsParcelItem(group.Key) ? MarketItems.Of(group.Key) : null;
                    int n = group.Sum(x => x.N);
                    if (it == null || n < 1 || n > ParcelMaxN) return "an item this app does not know";
                    // Each summed item must fit under its cap before anything is added;
                    // AddParcelCount would clamp an overflow, so the extra would be lost silently.
                    if (it.Kind == "prov" && (long)Inventory(it.Key) + n > FoodCap)
                        return "the satchel holds at most " + FoodCap + " " + it.Name.ToLowerInvariant();
                    if (it.Kind == "blueprint" && BlueprintCount(it.Key) + n > BlueprintMax)
                        return "the satchel holds at most " + BlueprintMax + " " + it.Name.ToLowerInvariant();
                }
                // Counts and the "in" row are written together, so a retry after a failure neither
                // doubles the items nor loses them.
                _db.RunInTransaction(() =>
                {
                    foreach (var l in lines) AddParcelCount(l.Item, l.N);
                    _db.Insert(new HomeParcelRow {
                        Id = id, Dir = "in", ToHome = toHome, Items = LinesText(lines), State = "taken",
                        Text = "", Server = server, At = NowMs() });
                });
                Log("[HOME] parcel " + id + " taken in (" + (_homeRole ? "at the home vale" : "on the phone") + "): " + LinesText(lines));
                return null;
            }
        }

        /// <summary>Whether the home vale wears what the phone wears (on unless switched off).</summary>
        public bool FollowPhoneLooks
        {
            get { lock (Gate) return Pref(FollowLooksPref, "1") == "1"; }
            set { lock (Gate) SetPref(FollowLooksPref, value ? "1" : "0"); }
        }

        /// <summary>Every slot's worn piece, with "" for slots that have been set but hold nothing.</summary>
        public Dictionary<string, string> LooksWorn()
        {
            lock (Gate)
            {
                var worn = EquippedAll();
                // Slots set to nothing have an "eqset:" pref but no worn piece; they are added as
                // "" so the other side can clear that slot too. The 6 skips "eqset:".
                foreach (var key in _db.QueryScalars<string>("select Key from prefs where Key like 'eqset:%'"))
                {
                    var slot = key.Substring(6);
                    if (!worn.ContainsKey(slot)) worn[slot] = "";
                }
                return worn;
            }
        }

        /// <summary>At the home vale, takes in the phone's owned pieces and, when following the
        /// phone, what it wears. Returns how many things changed.</summary>
        public int ApplyLooks(IEnumerable<string> owned, IDictionary<string, string> worn, bool copyOwned)
        {
            lock (Gate)
            {
                // Only the home vale takes in the phone's looks; on the phone this changes
                // nothing.
                if (!_homeRole) return 0;
                int changed = 0;
                int deeds = 0;
                // Read once before the transaction so the whole apply uses one setting.
                bool follow = FollowPhoneLooks;
                _db.RunInTransaction(() =>
                {
                    if (copyOwned && owned != null)
                    {
                        foreach (var piece in owned)
                        {
                            var key = Clean(piece, 64);
                            if (key.Length > 0 && !OwnsPiece(key))
                            {
                                SetPref("owned:" + key, "1");
                                changed++;
                                if (IsDeedPiece(key)) deeds++;
                            }
                        }
                    }
                    if (follow && worn != null)
                    {
                        foreach (var kv in worn)
                        {
                            var slot = Clean(kv.Key, 16);
                            var look = kv.Value ?? "";
                            if (slot.Length == 0 || Equipped(slot) == look) continue;
                            // A piece is worn only when owned here, possibly by the pieces copied
                            // just above, or free; an empty look always clears the slot.
                            if (look.Length > 0 && !OwnsPiece(look) && !Wardrobe.IsFree(look)) continue;
                            Equip(slot, look);
                            changed++;
                        }
                    }
                });
                if (changed > 0)
                {
                    // LooksVersion is bumped only when something changed, so readers can tell a
                    // stale view.
                    Interlocked.Increment(ref LooksVersion);
                    Log("[HOME] the phone's looks: " + changed + " change" + (changed == 1 ? "" : "s")
                        + (deeds > 0 ? " (" + deeds + " vale" + (deeds == 1 ? "" : "s") + " the phone bought)" : "")
                        + (follow ? "" : " (pieces only - FOLLOW THE PHONE is off)"));
                }
                return changed;
            }
        }

        /// <summary>Drops a vale from a sandbox archive so it is founded again from its layout.</summary>
        public bool DropSandboxHabitat(string deedId)
        {
            // Checked before the lock so a non-sandbox store throws without touching the database.
            if (!IsSandbox)
                throw new InvalidOperationException("DropSandboxHabitat: only a sandbox archive may drop a vale (BD-69) -- this store is " + Slot);
            lock (Gate)
            {
                int n = _db.Delete<HabitatRow>(Clean(deedId, 24));
                if (n > 0) Log("[ARCHIVE] sandbox " + Slot + ": the vale " + Clean(deedId, 24) + " dropped (founded again from its layout)");
                return n > 0;
            }
        }

        /// <summary>
        /// The 3D print's price as shown: the full offline price when not online or when the
        /// server's mark is missing or out of range, else the online price.
        /// </summary>
        public static int PrintPriceShown(bool online, int serverNexus)
        {
            // A missing or out-of-range server mark (below 0 or 52 and up) falls back to the full
            // offline price.
            if (!online || serverNexus < 0 || serverNexus >= 52) return PrintPrice;
            return 100;
        }

        static string PrintKey(string seed) { return "print:" + Rng.NormHex(seed ?? ""); }

        /// <summary>True if this archive's buddy may be 3D-printed, as recorded in this archive's
        /// prefs (a server-paid print is mirrored into them).</summary>
        public bool PrintUnlocked(string seed) { return !string.IsNullOrEmpty(seed) && Pref(PrintKey(seed), "") == "1"; }

        /// <summary>Buys the buddy's 3D print in the OFFLINE archive: the bits come out of this
        /// file's ledger.</summary>
        public MarketResult UnlockPrintOffline(string seed)
        {
            lock (Gate)
            {
                Closed("the 3D print");
                var r = new MarketResult();
                var hex = Rng.NormHex(seed ?? "");
                // The seed must normalise to 64 hex characters and name a buddy held in this
                // archive.
                if (hex.Length != 64 || _db.Find<EntityRow>(hex) == null) { r.Why = "that buddy is not in this archive"; return r; }
                if (PrintUnlocked(hex)) { r.Why = "its 3D print is already unlocked"; return r; }
                _db.RunInTransaction(() =>
                {
                    // When the bits fall short the transaction's body returns early, so no pref or
                    // buy record is written and r.Why carries the reason.
                    if (!SpendBits(PrintPrice, "3d print")) { r.Why = "not enough bits"; return; }
                    SetPref(PrintKey(hex), "1");
                    LogBuy(NewBuyId(), "print:" + hex.Substring(0, 12), 1, PrintPrice, "seed=" + hex, false, 0);
                    r.Paid = -PrintPrice; r.Balance = Bits;
                });
                Log("[ARCHIVE] 3d print " + hex.Substring(0, 12) + " -> " + (r.Why ?? "UNLOCKED"));
                return r;
            }
        }

        /// <summary>A server-paid print, mirrored into the archive -- same rule as a
        /// shop buy: the server debited, the mirror chronicles the print.</summary>
        public void MirrorPrint(string seed, ServerPaid paid)
        {
            lock (Gate)
            {
                // Only an archive whose ledger is kept by the server may mirror a server-paid
                // print.
                if (!ServerLedger) throw new InvalidOperationException("MirrorPrint: an offline archive keeps its own ledger");
                var hex = Rng.NormHex(seed ?? "");
                if (hex.Length != 64) return;
                _db.RunInTransaction(() =>
                {
                    SetPref(PrintKey(hex), "1");
                    MirrorPaid(paid, "3d print");
                });
                Log("[ARCHIVE] 3d print " + hex.Substring(0, 12) + " -> the server's unlock mirrored (paid " + paid.Paid + ")");
            }
        }

        /// <summary>The ids marked as seen.</summary>
        public HashSet<string> Seen()
        {
            lock (Gate)
            {
                var seen = new HashSet<string>();
                foreach (var row in _db.Query<PrefRow>("select * from prefs where Key like 'seen:%'"))
                    if (row.Key.Length > 5) seen.Add(row.Key.Substring(5));
                return seen;
            }
        }

        public void MarkSeen(string id)
        {
            lock (Gate)
            {
                // Only 64-hex ids are recorded, and an id already seen is not written again.
                if (IsHex64(id) && Pref("seen:" + id, "") != "1") SetPref("seen:" + id, "1");
            }
        }

        /// <summary>Battle records by id.</summary>
        public Dictionary<string, BattleRecRow> BattleRecs()
        {
            lock (Gate)
            {
                var recs = new Dictionary<string, BattleRecRow>();
                foreach (var row in _db.Table<BattleRecRow>()) recs[row.Id] = row;
                return recs;
            }
        }

        public int HabitatCount { get { lock (Gate) return _db.Table<HabitatRow>().Count(); } }
        public int EchoCount { get { lock (Gate) return _db.Table<EchoRow>().Count(); } }
        public int BattleCount { get { lock (Gate) return _db.Table<BattleRow>().Count(); } }
        public int ResidentCount { get { lock (Gate) return _db.Table<EntityRow>().Where(r => r.Status == "resident").Count(); } }

        /// <summary>The balance after the latest ledger entry, or null with an empty ledger.</summary>
        public int? LastBalance
        {
            get
            {
                lock (Gate)
                {
                    var last = _db.Table<LedgerRow>().OrderByDescending(r => r.Id).FirstOrDefault();
                    return last?.Balance;
                }
            }
        }

        /// <summary>Opens an empty ledger at a starting balance. False if it already has entries
        /// or the balance is negative.</summary>
        public bool OpenLedgerAt(int balance, string reason)
        {
            lock (Gate)
            {
                // A ledger with any entry is never reopened, so its balance history stays one
                // chain.
                if (_db.Table<LedgerRow>().Count() > 0 || balance < 0) return false;
                _db.Insert(new LedgerRow {
                    At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Delta = balance, Reason = Clean(reason, 48), Balance = balance });
                Log("[ARCHIVE] ledger opened at " + balance + " bits (" + reason + ")");
                return true;
            }
        }

        /// <summary>The archive file's size on disk, its write-ahead log included.</summary>
        public long FileBytes
        {
            get
            {
                long total = 0;
                // The shared-memory file is left out of the size; only the database and its
                // write-ahead log count.
                foreach (var suffix in new[] { "", "-wal" })
                {
                    try
                    {
                        var info = new FileInfo(Path + suffix);
                        if (info.Exists) total += info.Length;
                    }
                    catch { }
                }
                return total;
            }
        }

        /// <summary>Moves the offline archive and its side files into a backup folder.
        /// Returns the names of the files moved.</summary>
        public static List<string> SetAsideOffline(string folder, string backupDir)
        {
            var file = System.IO.Path.Combine(folder, "archive-offline.db");
            var moved = new List<string>();
            if (!File.Exists(file)) return moved;
            Directory.CreateDirectory(backupDir);
            // The side files are moved with the database so a later open does not pair the
            // backup's log with a new file.
            foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
            {
                var from = file + suffix;
                if (!File.Exists(from)) continue;
                var to = System.IO.Path.Combine(backupDir, System.IO.Path.GetFileName(from));
                // An existing backup file stops the move with an exception; files moved before it
                // stay moved.
                if (File.Exists(to)) throw new IOException("the backup already holds " + to);
                File.Move(from, to);
                moved.Add(System.IO.Path.GetFileName(from));
            }
            return moved;
        }

        public bool SpeciesSlot
        {
            get { return Slot == "offline" || Slot == "online" || IsOnline || IsPractice || IsSandbox; }
        }

        /// <summary>A founder's life grown from its seed alone, at its first execution.</summary>
        public static Sim FounderLife(string seed) { return DiploidLife.FirstExecution(DiploidLife.NewFounder(Rng.NormHex(seed), true, true, true)); }

        /// <summary>Hatches the buddy of this seed (<see cref="SpeciesLife"/>).</summary>
        public Sim Hatch(string seed) { return SpeciesLife(seed); }

        Sim NewLife(string id) { return SpeciesLife(id); }

        /// <summary>A buddy's life: grown from its stored genome when one is held and verifies,
        /// else from its seed as a founder.</summary>
        public Sim SpeciesLife(string id)
        {
            var g = GenomeOf(id);
            // An id with no genome, or one that is unreadable or does not verify, grows as a
            // founder from its seed.
            if (g == null) return FounderLife(id); // no genome held for this id
            // a copy, so the cached genome is never changed
            return DiploidLife.FirstExecution(DiploidLife.NewSim(g.DeepClone()));
        }

        /// <summary>This save's saveable seam applied to one buddy's root (<see cref="LifeGuard"/>).</summary>
        public bool Guard(Sim sim, string rowSeed, out string why)
        {
            return LifeGuard.Legal(sim, rowSeed, out why, GenomeOf);
        }
        bool Guard(Sim sim, string rowSeed)
        {
            return Guard(sim, rowSeed, out var _);
        }

        /// <summary>
        /// Declares the species tables (idempotent).
        /// </summary>
        void EnsureSpeciesTables()
        {
            _db.CreateTable<GenomeRow>();
        }

        /// <summary>The stored genome for an id, or null when none is held, it cannot be read,
        /// or it does not match its id and hash.</summary>
        public DiploidGenome GenomeOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var key = Rng.NormHex(id);
            lock (Gate)
            {
                // Only verified genomes enter the cache, so a cached one needs no second check.
                if (_genomes.TryGetValue(key, out var cached)) return cached;
                var row = _db.Find<GenomeRow>(key);
                if (row == null || row.Block == null) return null;
                try { cached = DiploidCodec.Decode(row.Block); }
                catch (Exception ex) { Log("[ARCHIVE] GENOME " + key.Substring(0, 12) + " unreadable (" + ex.GetType().Name + ") -- not used"); return null; }
                // A genome is used only when it decodes to its own key and its hash matches the
                // stored one.
                if (Rng.NormHex(cached.Id) != key || Breeding.GenomeHash(cached) != row.Hash)
                { Log("[ARCHIVE] GENOME " + key.Substring(0, 12) + " does not verify (id / hash) -- not used"); return null; }
                _genomes[key] = cached;
                return cached;
            }
        }

        /// <summary>Genome rows held here.</summary>
        public int GenomeCount { get { lock (Gate) return _db.Table<GenomeRow>().Count(); } }
        /// <summary>The stored row for one id, its block usable or empty.</summary>
        public GenomeRow GenomeHead(string id) { lock (Gate) return string.IsNullOrEmpty(id) ? null : _db.Find<GenomeRow>(Rng.NormHex(id)); }

        /// <summary>A computed genome's row, with its hash and the time it was written.</summary>
        static GenomeRow GenomeRowOf(DiploidGenome d)
        {
            var birth = d.Birth;
            return new GenomeRow {
                Id = Rng.NormHex(d.Id), Block = DiploidCodec.Encode(d), Hash = Breeding.GenomeHash(d), Gen = d.Generation,
                Carrier = birth != null ? birth.CarrierId : "", Sire = birth != null ? birth.SireId : "",
                At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        }
        /// <summary>Stores one genome row. Returns whether a row was written: the same content
        /// writes nothing. A held row with other content is replaced only when its stored kind
        /// may be refounded; otherwise this throws.</summary>
        bool PutGenome(DiploidGenome d, GenomeRow pre = null)
        {
            if (d == null) return false;
            var idHex = Rng.NormHex(d.Id);
            var has = _db.Find<GenomeRow>(idHex);
            // A precomputed row may be passed in to skip encoding and hashing again.
            var row = pre ?? GenomeRowOf(d);
            if (has != null)
            {
                // Rows are compared by hash only: the same hash means the same content, so nothing
                // is written.
                if (has.Hash == row.Hash) return false; // the same skeleton, held once
                DiploidCodec.Classify(has.Block, out var oldKind, out _);
                // Content that differs is replaced only when its stored kind may be refounded; any
                // other held genome is never overwritten.
                if (!DiploidCodec.Refound(oldKind))
                    throw new InvalidOperationException("genome table: " + idHex.Substring(0, 12)
                        + " is held with another content (" + (has.Hash ?? "").Substring(0, Math.Min(12, (has.Hash ?? "").Length))
                        + ") -- never replaced");
                _db.Delete<GenomeRow>(idHex); _genomes.Remove(idHex); _genomeHeld.Remove(idHex);
                Log("[ARCHIVE] GENOME " + idHex.Substring(0, Math.Min(12, idHex.Length))
                    + ": the row of an older draft replaced by this build's (THE RE-FOUNDING)");
            }
            // The cache entry is dropped so the next GenomeOf reads and verifies the new row.
            _db.Insert(row); _genomes.Remove(idHex); return true;
        }

        /// <summary>The stored rows of these genomes and all their held ancestors, oldest
        /// generation first, each row's block kept as stored. Missing ancestors are skipped.</summary>
        List<GenomeRow> GenomesFor(IEnumerable<string> ids)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var stack = new Stack<string>();
            var genomes = new List<GenomeRow>();
            foreach (var id in ids) if (!string.IsNullOrEmpty(id)) stack.Push(Rng.NormHex(id));
            while (stack.Count > 0)
            {
                var id = stack.Pop();
                // The seen set stops a lineage shared by several ids, or a loop, from being walked
                // twice.
                if (!seen.Add(id)) continue;
                var row = _db.Find<GenomeRow>(id);
                if (row == null || row.Block == null) continue;
                genomes.Add(row);
                if (!string.IsNullOrEmpty(row.Carrier)) stack.Push(Rng.NormHex(row.Carrier));
                if (!string.IsNullOrEmpty(row.Sire)) stack.Push(Rng.NormHex(row.Sire));
            }
            // Sorted by generation, then id, so parents come before children whenever their
            // generations are lower, and the order is stable.
            genomes.Sort((a, b) => a.Gen != b.Gen ? a.Gen.CompareTo(b.Gen) : string.CompareOrdinal(a.Id, b.Id));
            return genomes;
        }

        /// <summary>Proves a shipped genome block: it must decode, land on the row's own id and
        /// hash, and match its lineage -- a founder must be exactly the founder built from its id,
        /// a child must be an honest replay of its birth from its parents' genomes. Returns null
        /// when proved, else why not.
        /// </summary>
        static string ProveGenome(byte[] block, string id, string hash, Func<string, DiploidGenome> parent, out DiploidGenome genome)
        {
            genome = null;
            if (block == null || block.Length == 0) return "no block";
            DiploidGenome d;
            try { d = DiploidCodec.Decode(block); }
            catch (Exception ex) { return "unreadable (" + ex.GetType().Name + ")"; }
            if (d == null) return "unreadable";
            var did = Rng.NormHex(d.Id);
            if (did != Rng.NormHex(id ?? "")) return "not the row's id";
            var dhash = Breeding.GenomeHash(d);
            if (dhash != (hash ?? "")) return "the hash does not verify";
            if (d.Birth == null)
            {
                // A founder has no birth, must be generation 0, and must rebuild to the same hash
                // from its id and traits.
                if (d.Generation != 0) return "a founder of GEN " + d.Generation;
                if (Breeding.GenomeHash(Founders.Build(did, false, true, d.Body, d.Mind, d.Form)) != dhash)
                    return "lineage (genome is not its lineage's)";
            }
            else
            {
                // A child's birth must name this id and generation before its parents are looked
                // up.
                if (d.Birth.ChildId() != did || d.Generation != d.Birth.Generation)
                    return "lineage (genome is not its lineage's)";
                // the birth is replayed from both parents' genomes and must land on this id and hash
                var ca = parent(d.Birth.CarrierId);
                var sa = parent(d.Birth.SireId);
                // A child cannot be proved without both parents' genomes, so parents must be
                // proved or held first.
                if (ca == null || sa == null) return "lineage (a parent's genome is not held)";
                var replayed = Breeding.Replay(d.Birth, ca, sa, out var whyRefused);
                // The replay from the parents must land on this exact id and hash.
                if (replayed == null || Rng.NormHex(replayed.Id) != did || Breeding.GenomeHash(replayed) != dhash)
                    return "lineage (genome is not its lineage's)"
                        + (string.IsNullOrEmpty(whyRefused) ? "" : " -- " + whyRefused);
            }
            genome = d;
            return null;
        }

        /// <summary>
        /// Imports genome rows from a backup into this archive.
        /// </summary>
        public int ImportGenomes(BackupGenome[] rows)
        {
            if (rows == null || rows.Length == 0) return 0;
            lock (Gate) return ImportGenomesLocked(rows);
        }
    }
}

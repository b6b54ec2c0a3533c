// STAND-IN for the Nexus account server: the account's calls (profile, state, lives, market,
// capsules, claims, home custody). Bits and items are kept by a ledger archive per account that
// runs the game's own offline market rules on the server's side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Buddies.Data;
using Buddies.Data.Market;
using Buddies.Evolution.Organism;
using Buddies.Net;

namespace NexusServer
{
    public sealed partial class StandIn
    {
        public const int Version = 64;
        readonly Dictionary<string, ArchiveStore> _ledgers = new Dictionary<string, ArchiveStore>();

        ArchiveStore Ledger(User u)
        {
            ArchiveStore st;
            if (_ledgers.TryGetValue(u.Id, out st)) return st;
            string d = Path.Combine(_dir, "ledger", u.Id);
            Directory.CreateDirectory(d);
            st = new ArchiveStore(d, "offline") { Log = s => { } };
            _ledgers[u.Id] = st;
            return st;
        }

        string LifeFile(string uid, string seed) { return Path.Combine(_dir, "lives", uid, seed + ".json"); }

        JsonObject LifeOf(string uid, string seed)
        {
            string f = LifeFile(uid, seed);
            return File.Exists(f) ? JsonNode.Parse(File.ReadAllText(f)) as JsonObject : null;
        }

        static CloudLife Cloud(JsonObject o)
        {
            return new CloudLife { Seed = Str(o, "Seed"), Gz = Str(o, "Gz"), Sha = Str(o, "Sha"), JsonBytes = Int(o, "JsonBytes"),
                Bio = Long(o, "Bio"), Alive = Bool(o, "Alive"), Origin = Str(o, "Origin") };
        }

        /// <summary>The game's own gate on a life: it must unzip, hash to its sha and be what it claims.</summary>
        static Sim Verified(JsonObject life, out string why)
        {
            byte[] gz; string json;
            return LifeBlob.Accept(Cloud(life), out gz, out json, out why);
        }

        void KeepLife(string uid, JsonObject life)
        {
            User u;
            if (_db.Users.TryGetValue(uid, out u)) u.Gone.Remove(Str(life, "Seed"));
            string f = LifeFile(uid, Str(life, "Seed"));
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, life.ToJsonString());
        }

        IEnumerable<string> LivesOf(string uid)
        {
            string d = Path.Combine(_dir, "lives", uid);
            if (!Directory.Exists(d)) return new string[0];
            return Directory.GetFiles(d, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(x => x, StringComparer.Ordinal);
        }

        /// <summary>A buddy leaves one account (its life, its ledger row) and, with a taker, joins
        /// the taker's.</summary>
        void Transfer(User from, User to, string seed, JsonObject life)
        {
            if (life == null) life = LifeOf(from.Id, seed);
            if (File.Exists(LifeFile(from.Id, seed))) File.Delete(LifeFile(from.Id, seed));
            from.Gone.Add(seed);
            Ledger(from).Leave(seed, "left the account");
            if (to == null || life == null) return;
            KeepLife(to.Id, life);
            string why;
            Sim sim = Verified(life, out why);
            if (sim != null && Ledger(to).Get(seed) == null)
            {
                try { Ledger(to).AddEntity(seed, "trade", sim, true); } catch (Exception) { /* a full ledger: the life is still kept */ }
            }
        }

        JsonObject Rpc(string fn, User u, JsonObject q)
        {
            switch (fn)
            {
                case "account": return Account(u, q);
                case "state_put":
                    {
                        JsonNode s; if (!q.TryGetPropertyValue("state", out s) || !(s is JsonObject)) throw new Refuse(400, "bad_state", "no state object");
                        u.State = s.ToJsonString();
                        return new JsonObject { ["Ok"] = true };
                    }
                case "life_put": return LifePut(u, q);
                case "life_get":
                    {
                        string seed = Str(q, "Seed");
                        JsonObject l = J64(seed) ? LifeOf(u.Id, seed) : null;
                        if (l == null) throw new Refuse(404, "no_life", "the account holds no life of that buddy");
                        return l;
                    }
                case "rename": return Rename(u, q);
                case "picture":
                    {
                        string seed = Str(q, "Seed");
                        if (!J64(seed) || LifeOf(u.Id, seed) == null) return new JsonObject { ["Ok"] = false, ["Why"] = "that buddy is not the account's" };
                        u.Avatar = seed;
                        return new JsonObject { ["Ok"] = true, ["Avatar"] = seed };
                    }
                case "notices_seen": u.NoticesSeen = Math.Max(u.NoticesSeen, Long(q, "Id")); return new JsonObject { ["Ok"] = true };
                case "account_delete": return Delete(u);

                case "buy": return Buy(u, Str(q, "Item"), Math.Max(1, Int(q, "Qty")));
                case "buy_piece": return Order(u, "piece:" + Str(q, "Item"), st => st.BuyPiece(Str(q, "Item"), DateTime.Now), null);
                case "buy_offer": return Order(u, "offer:" + Str(q, "Day") + ":" + Str(q, "Slot"), st => st.BuyOffer(Str(q, "Day"), Str(q, "Slot")), null);
                case "open_pack": return Order(u, "pack:" + Str(q, "Item"), st => st.OpenPack(Str(q, "Item"), DateTime.Now), null);
                case "open_cache": return Order(u, "cache:" + Str(q, "Item"), st => st.OpenCache(Str(q, "Item"), DateTime.Now), null);
                case "extract":
                    {
                        JsonObject o = Order(u, "extract", st => st.Extract(Str(q, "Seed")), null);
                        Transfer(u, null, Str(q, "Seed"), null);
                        return o;
                    }
                case "reclaim": return Order(u, "reclaim", st => st.Reclaim(Strs(q, "Seeds")), null);
                case "day_seeds":
                    {
                        ArchiveStore st = Ledger(u);
                        var seeds = new List<string>();
                        for (int i = 0; i < MarketRules.OfferSlots; i++) seeds.Add(st.OfferSold(Str(q, "Day"), i.ToString()) ? "" : st.OfferSeed(Str(q, "Day"), i.ToString()) ?? "");
                        return new JsonObject { ["Seeds"] = Arr(seeds), ["Deal"] = st.OfferSeed(Str(q, "Day"), "deal") ?? "" };
                    }
                case "seed_cards":
                    {
                        var cards = new JsonArray();
                        foreach (string s in Strs(q, "Seeds").Where(J64).Distinct().Take(32))
                        {
                            int offer = ArchiveStore.OfferPriceOf(s, "0");
                            cards.Add(new JsonObject { ["Seed"] = s, ["Offer"] = offer, ["Extract"] = offer / 2 });
                        }
                        return new JsonObject { ["Cards"] = cards };
                    }
                case "curator_offers":
                    {
                        var offers = new JsonArray();
                        foreach (CuratorPoolRow r in Ledger(u).CuratorOffers(Str(q, "Day"), Math.Max(0, Math.Min(12, Int(q, "N")))))
                            offers.Add(new JsonObject { ["Seed"] = r.Seed, ["Price"] = ArchiveStore.OfferPriceOf(r.Seed, "curator") });
                        return new JsonObject { ["Offers"] = offers };
                    }
                case "listings": return Listings(u);
                case "list": return List(u, q);
                case "unlist":
                    {
                        ListingRec l;
                        if (!_db.Listings.TryGetValue(Str(q, "Id"), out l) || l.Seller != u.Id) throw new Refuse(404, "no_listing", "no such listing of yours");
                        _db.Listings.Remove(l.Id);
                        return new JsonObject { ["Ok"] = true };
                    }
                case "buy_listing": return BuyListing(u, q);

                case "capsule_make": return CapsuleMake(u, q);
                case "capsule_peek": return CapsulePeek(u, q);
                case "capsule_redeem": return CapsuleRedeem(u, q);
                case "capsule_recall":
                    {
                        Capsule c;
                        if (!_db.Capsules.TryGetValue(Str(q, "Cap"), out c) || c.From != u.Id) throw new Refuse(404, "no_capsule", "no such capsule of yours");
                        if (c.State != "open") return new JsonObject { ["Ok"] = false, ["State"] = c.State };
                        c.State = "recalled";
                        return new JsonObject { ["Ok"] = true, ["State"] = c.State };
                    }
                case "capsules_mine": return CapsulesMine(u);

                case "claim": return Claim(u, q);
                case "sortie_begin":
                    {
                        var seeds = Strs(q, "Seeds").Where(J64).Distinct().ToList();
                        int hrs = Int(q, "Hrs");
                        if (seeds.Count == 0 || hrs < 1 || hrs > 24) throw new Refuse(400, "bad_sortie", "a sortie needs a squad and 1-24 hours");
                        long t0 = NowMs();
                        return new JsonObject { ["Id"] = "S" + RandomHex(8), ["Fam"] = Str(q, "Fam"), ["Seeds"] = Arr(seeds), ["Hrs"] = hrs,
                            ["T0"] = t0, ["Ends"] = t0 + hrs * 3600000L };
                    }
                case "facts": return Facts(u);
                case "custody_move":
                    {
                        string seed = Str(q, "Seed"), prev; int moves = Int(q, "Moves");
                        if (!J64(seed)) throw new Refuse(400, "bad_seed", "not a buddy");
                        int was = u.Custody.TryGetValue(seed, out prev) ? int.Parse(prev.Split('|')[1]) : 0;
                        if (was >= moves) return new JsonObject { ["Ok"] = false, ["Already"] = was == moves, ["Moves"] = was, ["Why"] = was == moves ? "" : "its custody moved on since" };
                        u.Custody[seed] = (Bool(q, "ToHome") ? "1" : "0") + "|" + moves + "|" + Str(q, "MoveId") + "|" + (Bool(q, "HomeOnly") ? "1" : "0") + "|" + Long(q, "Weight");
                        return new JsonObject { ["Ok"] = true, ["Moves"] = moves, ["Holder"] = Bool(q, "ToHome") ? 1 : 0, ["Seed"] = seed, ["MoveId"] = Str(q, "MoveId"),
                            ["HomeOnly"] = Bool(q, "HomeOnly"), ["Weight"] = Long(q, "Weight") };
                    }
                case "parcel_taken":
                    u.Parcels.RemoveAll(x => Str(JsonNode.Parse(x) as JsonObject, "Id") == Str(q, "Id"));
                    return new JsonObject { ["Ok"] = true };
                case "parcel_send":
                    {
                        JsonNode items; q.TryGetPropertyValue("Items", out items);
                        if (!(items is JsonArray ia) || ia.Count == 0) return new JsonObject { ["Ok"] = false, ["Why"] = "an empty parcel" };
                        u.Parcels.Add(q.ToJsonString());
                        return new JsonObject { ["Ok"] = true };
                    }
            }
            return Arena(fn, u, q);
        }

        internal static bool J64(string s) { return J.IsHex64(s); }

        JsonObject Account(User u, JsonObject q)
        {
            ArchiveStore st = Ledger(u);
            long since = Long(q, "since");
            var orders = new JsonArray();
            foreach (string o in u.Orders) { var p = JsonNode.Parse(o) as JsonObject; if (Long(p, "Seq") > since) orders.Add(p); }
            var notices = new JsonArray();
            foreach (string n in u.Notices) { var p = JsonNode.Parse(n) as JsonObject; if (Long(p, "Id") > u.NoticesSeen) notices.Add(p); }
            var lives = new JsonArray();
            foreach (string seed in LivesOf(u.Id))
            {
                JsonObject l = LifeOf(u.Id, seed);
                lives.Add(new JsonObject { ["Seed"] = seed, ["Sha"] = Str(l, "Sha"), ["Bio"] = Long(l, "Bio") });
            }
            return new JsonObject
            {
                ["Name"] = u.Name, ["Avatar"] = u.Avatar, ["Bits"] = st.Bits, ["Wins"] = u.Wins, ["Losses"] = u.Losses,
                ["Version"] = Version, ["Capacity"] = st.Capacity, ["Pieces"] = Arr(st.OwnedPieces()),
                ["Listed"] = Arr(_db.Listings.Values.Where(l => l.Seller == u.Id).Select(l => l.Seed)),
                ["Sealed"] = Arr(_db.Capsules.Values.Where(c => c.From == u.Id && c.State == "open").Select(c => c.Seed)),
                ["Trades"] = u.Trades, ["State"] = JsonNode.Parse(u.State ?? "{}"),
                ["Purchases"] = orders, ["Notices"] = notices, ["Lives"] = lives,
                ["Custody"] = Custody(u), ["Parcels"] = new JsonArray(u.Parcels.Select(x => JsonNode.Parse(x)).ToArray()),
            };
        }

        static JsonArray Custody(User u)
        {
            var a = new JsonArray();
            foreach (var kv in u.Custody)
            {
                string[] c = kv.Value.Split('|');
                a.Add(new JsonObject { ["Seed"] = kv.Key, ["Holder"] = int.Parse(c[0]), ["Moves"] = int.Parse(c[1]), ["MoveId"] = c[2],
                    ["HomeOnly"] = c.Length > 4 && c[3] == "1", ["Weight"] = c.Length > 4 ? long.Parse(c[4]) : 0 });
            }
            return a;
        }

        JsonObject LifePut(User u, JsonObject q)
        {
            string seed = Str(q, "Seed"), why;
            if (!J64(seed)) throw new Refuse(400, "bad_seed", "not a buddy");
            if (u.Gone.Contains(seed)) throw new Refuse(409, "gone", "that buddy left the account");
            if (Str(q, "Gz").Length > LifeBlob.MaxB64) throw new Refuse(413, "too_large", "the life is larger than the server keeps");
            Sim sim = Verified(q, out why);
            if (sim == null) throw new Refuse(400, "life_refused", "the life was refused: " + why);
            // A life another account holds is not this account's to keep.
            foreach (string other in _db.Users.Keys)
                if (other != u.Id && File.Exists(LifeFile(other, seed))) throw new Refuse(409, "not_yours", "that buddy is another account's");
            KeepLife(u.Id, new JsonObject { ["Seed"] = seed, ["Gz"] = Str(q, "Gz"), ["Sha"] = Str(q, "Sha"), ["JsonBytes"] = Int(q, "JsonBytes"),
                ["Bio"] = Long(q, "Bio"), ["Alive"] = Bool(q, "Alive"), ["Origin"] = Str(q, "Origin") });
            ArchiveStore st = Ledger(u);
            if (st.Get(seed) == null)
            {
                try { st.AddEntity(seed, "cloud", sim, true); } catch (Exception) { /* the ledger is full: the life is still kept */ }
            }
            return new JsonObject { ["Ok"] = true };
        }

        JsonObject Rename(User u, JsonObject q)
        {
            string want = NexusClient.CleanName(Str(q, "Name"));
            if (!NexusClient.NameRuleOk(want)) return new JsonObject { ["Result"] = "refused", ["Why"] = "names: 3-16 letters, numbers, _ . -" };
            if (_db.Users.Values.Any(x => x.Id != u.Id && string.Equals(x.Name, want, StringComparison.OrdinalIgnoreCase)))
                return new JsonObject { ["Result"] = "taken", ["Name"] = u.Name };
            bool kept = want != Str(q, "Name");
            u.Name = want;
            return new JsonObject { ["Result"] = kept ? "kept" : "took", ["Name"] = want };
        }

        JsonObject Delete(User u)
        {
            if (_db.Rooms.Values.Any(r => r.Status == "open" && (r.Host == u.Id || r.Guest == u.Id))) return new JsonObject { ["ok"] = false, ["why"] = "room" };
            if (_db.Queue.Any(x => x.Uid == u.Id && x.State == "waiting")) return new JsonObject { ["ok"] = false, ["why"] = "queue" };
            _db.Users.Remove(u.Id);
            foreach (var k in _db.Access.Where(kv => kv.Value.Uid == u.Id).Select(kv => kv.Key).ToList()) _db.Access.Remove(k);
            foreach (var k in _db.Refresh.Where(kv => kv.Value == u.Id).Select(kv => kv.Key).ToList()) _db.Refresh.Remove(k);
            foreach (var k in _db.Listings.Where(kv => kv.Value.Seller == u.Id).Select(kv => kv.Key).ToList()) _db.Listings.Remove(k);
            string d = Path.Combine(_dir, "lives", u.Id);
            if (Directory.Exists(d)) Directory.Delete(d, true);
            ArchiveStore st;
            if (_ledgers.TryGetValue(u.Id, out st)) { st.Dispose(); _ledgers.Remove(u.Id); }
            return new JsonObject { ["ok"] = true };
        }

        // ---------------------------------------------------------------- orders

        JsonObject Buy(User u, string item, int qty)
        {
            int colon = item.IndexOf(':');
            string kind = colon > 0 ? item.Substring(0, colon) : item, key = colon > 0 ? item.Substring(colon + 1) : "";
            qty = Math.Min(qty, 99);
            switch (kind)
            {
                case "slots": { int n; if (!int.TryParse(key, out n)) break; return Order(u, item, st => st.BuySlots(n), o => o["N"] = n); }
                case "stim": return Order(u, item, st => st.BuyStim(key, qty), o => { o["Stim"] = key; o["N"] = qty; o["Qty"] = qty; });
                case "prov": return Order(u, item, st => st.BuyProvisionOffline(key, qty), o => { o["Prov"] = key; o["N"] = qty; o["Qty"] = qty; });
                case "blueprint": return Order(u, item, st => st.BuyBlueprintOffline(key, qty), o => { o["Blueprint"] = key; o["N"] = qty; o["Qty"] = qty; });
                case "deed": return Order(u, item, st => st.BuyDeedOffline(key), o => o["Deed"] = key);
            }
            throw new Refuse(400, "unknown_item", "the market sells no " + item);
        }

        /// <summary>One order on the account's ledger: the market's own rule decides; what it gave
        /// (buddies, pieces, room, bits back) is the order the client applies.</summary>
        JsonObject Order(User u, string item, Func<ArchiveStore, ArchiveStore.MarketResult> run, Action<JsonObject> more)
        {
            ArchiveStore st = Ledger(u);
            var before = new HashSet<string>(st.OwnedPieces());
            int cap0 = st.Capacity;
            ArchiveStore.MarketResult r = run(st);
            if (r.Why != null) throw new Refuse(400, "refused", r.Why);
            var pieces = st.OwnedPieces().Where(p => !before.Contains(p)).ToList();
            foreach (string p in r.Pieces) if (!pieces.Contains(p)) pieces.Add(p);
            var o = new JsonObject
            {
                ["Id"] = "o" + (++_db.Seq), ["Seq"] = _db.Seq, ["Item"] = item, ["Qty"] = 1,
                ["Total"] = Math.Max(0, -r.Paid), ["Paid"] = r.Paid, ["Salvage"] = r.Paid > 0 ? r.Paid : 0,
                ["Slots"] = Math.Max(0, st.Capacity - cap0), ["Seeds"] = Arr(r.Seeds), ["Pieces"] = Arr(pieces),
                ["Bits"] = st.Bits,
            };
            if (more != null) more(o);
            u.Orders.Add(o.ToJsonString());
            return o;
        }

        JsonObject Listings(User u)
        {
            var mine = new JsonArray(); var others = new JsonArray();
            foreach (ListingRec l in _db.Listings.Values.OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                var o = new JsonObject { ["Id"] = l.Id, ["Seed"] = l.Seed, ["Seller"] = l.SellerName, ["Price"] = l.Price, ["Life"] = LifeOf(l.Seller, l.Seed) != null };
                (l.Seller == u.Id ? mine : others).Add(o);
            }
            return new JsonObject { ["Mine"] = mine, ["Others"] = others };
        }

        JsonObject List(User u, JsonObject q)
        {
            string seed = Str(q, "Seed"); int price = Int(q, "Price");
            if (!J64(seed) || LifeOf(u.Id, seed) == null) throw new Refuse(400, "not_yours", "the account holds no life of that buddy - sync first");
            if (price < 1 || price > 1000000) throw new Refuse(400, "bad_price", "a price of 1 to 1000000 bits");
            if (_db.Listings.Values.Any(l => l.Seed == seed)) throw new Refuse(409, "listed", "that buddy is listed already");
            var rec = new ListingRec { Id = "L" + RandomHex(6), Seed = seed, Seller = u.Id, SellerName = u.Name, Price = price };
            _db.Listings[rec.Id] = rec;
            return new JsonObject { ["Ok"] = true, ["Id"] = rec.Id };
        }

        JsonObject BuyListing(User u, JsonObject q)
        {
            ListingRec l;
            if (!_db.Listings.TryGetValue(Str(q, "Id"), out l)) throw new Refuse(404, "no_listing", "that listing is gone");
            if (l.Seller == u.Id) throw new Refuse(400, "own_listing", "that listing is your own - unlist it");
            User seller;
            if (!_db.Users.TryGetValue(l.Seller, out seller)) throw new Refuse(404, "no_listing", "that listing is gone");
            JsonObject life = LifeOf(l.Seller, l.Seed);
            if (!Ledger(u).SpendBits(l.Price, "market " + l.Id)) throw new Refuse(400, "refused", "not enough bits");
            Ledger(seller).EarnBits(l.Price, "sold " + l.Id);
            _db.Listings.Remove(l.Id);
            Transfer(seller, u, l.Seed, life);
            u.Trades++; seller.Trades++;
            seller.Notices.Add(new JsonObject { ["Id"] = ++_db.Seq, ["Seed"] = l.Seed, ["Buyer"] = u.Name, ["Price"] = l.Price }.ToJsonString());
            var o = new JsonObject
            {
                ["Id"] = "o" + (++_db.Seq), ["Seq"] = _db.Seq, ["Item"] = "listing:" + l.Id, ["Total"] = l.Price, ["Paid"] = -l.Price,
                ["Seeds"] = Arr(new[] { l.Seed }), ["LifeSeeds"] = Arr(life != null ? new[] { l.Seed } : new string[0]),
                ["Life"] = life != null, ["Bits"] = Ledger(u).Bits,
            };
            u.Orders.Add(o.ToJsonString());
            if (life != null) o["Lives"] = new JsonArray { life.DeepClone() };
            return o;
        }

        // ---------------------------------------------------------------- capsules

        static string KeyHash(string key) { return Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(key.ToUpperInvariant()))); }

        JsonObject CapsuleMake(User u, JsonObject q)
        {
            string seed = Str(q, "Seed"), why;
            int price = Math.Max(0, Math.Min(1000000, Int(q, "Price")));
            var life = new JsonObject { ["Seed"] = seed, ["Gz"] = Str(q, "Gz"), ["Sha"] = Str(q, "Sha"), ["JsonBytes"] = Int(q, "JsonBytes"),
                ["Bio"] = Long(q, "Bio"), ["Alive"] = Bool(q, "Alive"), ["Origin"] = "capsule" };
            if (!J64(seed) || Verified(life, out why) == null) throw new Refuse(400, "life_refused", "the capsule's life was refused");
            if (_db.Capsules.Values.Any(c => c.Seed == seed && c.State == "open")) throw new Refuse(409, "sealed", "that buddy is in a capsule already");
            foreach (string other in _db.Users.Keys)
                if (other != u.Id && File.Exists(LifeFile(other, seed))) throw new Refuse(409, "not_yours", "that buddy is another account's");
            if (!Ledger(u).SpendBits(CapsuleKit.Fee, "capsule fee")) throw new Refuse(400, "refused", "not enough bits for the capsule fee");
            string cap = RandomHex(8).ToUpperInvariant(), key = RandomHex(16).ToUpperInvariant();
            _db.Capsules[cap] = new Capsule { Cap = cap, KeyHash = KeyHash(key), Seed = seed, From = u.Id, FromName = u.Name, Price = price, At = NowMs(), Life = life.ToJsonString() };
            KeepLife(u.Id, life);
            return new JsonObject { ["Cap"] = cap, ["Key"] = key, ["Seed"] = seed, ["From"] = u.Name, ["State"] = "open", ["Price"] = price, ["Life"] = true };
        }

        Capsule Find(JsonObject q)
        {
            Capsule c;
            string cap = Str(q, "Cap").ToUpperInvariant(), key = Str(q, "Key");
            if (!CapsuleKit.IsCapId(cap) || !_db.Capsules.TryGetValue(cap, out c) || !CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(c.KeyHash), Encoding.ASCII.GetBytes(KeyHash(key))))
                throw new Refuse(404, "no_capsule", "no such capsule");
            return c;
        }

        JsonObject CapsulePeek(User u, JsonObject q)
        {
            Capsule c = Find(q);
            return new JsonObject { ["Cap"] = c.Cap, ["Seed"] = c.Seed, ["From"] = c.FromName, ["State"] = c.State, ["Price"] = c.Price,
                ["Fee"] = CapsuleKit.Fee, ["Mine"] = c.From == u.Id, ["Life"] = c.Life.Length > 0, ["Held"] = c.State == "open", ["Taker"] = c.TakerName };
        }

        JsonObject CapsuleRedeem(User u, JsonObject q)
        {
            Capsule c = Find(q);
            if (c.From == u.Id) throw new Refuse(400, "own_capsule", "that capsule is your own - recall it");
            if (c.State == "taken" && c.Taker == u.Id)
            {
                // Redeemed before (its answer was lost on the way): the same order again.
                string was = u.Orders.LastOrDefault(x => Str(JsonNode.Parse(x) as JsonObject, "Item") == "capsule:" + c.Cap);
                if (was != null)
                {
                    var again = JsonNode.Parse(was) as JsonObject;
                    again["Already"] = true;
                    JsonObject kept = LifeOf(u.Id, c.Seed);
                    if (kept != null) again["Lives"] = new JsonArray { kept };
                    return again;
                }
            }
            if (c.State != "open") throw new Refuse(409, "capsule_" + c.State, "the capsule was " + c.State + " already");
            User from;
            _db.Users.TryGetValue(c.From, out from);
            if (!Ledger(u).SpendBits(c.Price, "capsule " + c.Cap)) throw new Refuse(400, "refused", "not enough bits");
            if (from != null) { Ledger(from).EarnBits(c.Price, "capsule " + c.Cap + " taken"); from.Trades++; }
            u.Trades++;
            c.State = "taken"; c.Taker = u.Id; c.TakerName = u.Name;
            var life = JsonNode.Parse(c.Life) as JsonObject;
            if (from != null) Transfer(from, u, c.Seed, life);
            else KeepLife(u.Id, life);
            var o = new JsonObject
            {
                ["Id"] = "o" + (++_db.Seq), ["Seq"] = _db.Seq, ["Item"] = "capsule:" + c.Cap, ["Total"] = c.Price, ["Paid"] = -c.Price,
                ["Seeds"] = Arr(new[] { c.Seed }), ["LifeSeeds"] = Arr(new[] { c.Seed }), ["Life"] = true, ["Bits"] = Ledger(u).Bits,
            };
            u.Orders.Add(o.ToJsonString());
            o["Lives"] = new JsonArray { life };
            return o;
        }

        JsonObject CapsulesMine(User u)
        {
            var open = new JsonArray(); var closed = new JsonArray();
            foreach (Capsule c in _db.Capsules.Values.Where(x => x.From == u.Id || x.Taker == u.Id).OrderBy(x => x.At))
            {
                bool mine = c.From == u.Id;
                var row = new JsonObject { ["Cap"] = c.Cap, ["Seed"] = c.Seed, ["State"] = c.State, ["Dir"] = mine ? "out" : "in",
                    ["Other"] = mine ? c.TakerName : c.FromName, ["At"] = DateTimeOffset.FromUnixTimeMilliseconds(c.At).ToString("yyyy-MM-dd"),
                    ["Price"] = c.Price, ["Life"] = c.Life.Length > 0 };
                (c.State == "open" ? open : closed).Add(row);
            }
            return new JsonObject { ["Open"] = open, ["Closed"] = closed, ["Trades"] = u.Trades };
        }

        // ---------------------------------------------------------------- claims and facts

        public const int ClaimMax = 2000;

        JsonObject Claim(User u, JsonObject q)
        {
            string kind = Str(q, "Kind"), id = Str(q, "Id");
            if (kind.Length == 0 || kind.Length > 16 || id.Length == 0 || id.Length > 80) throw new Refuse(400, "bad_claim", "not a claim");
            ArchiveStore st = Ledger(u);
            string k = kind + ":" + id;
            if (u.Claims.Contains(k)) return new JsonObject { ["Paid"] = 0, ["Balance"] = st.Bits, ["Already"] = true };
            int bits = Math.Max(0, Math.Min(ClaimMax, Int(q, "Bits")));
            u.Claims.Add(k);
            int bal = bits > 0 ? st.EarnBits(bits, "claim " + k) : st.Bits;
            return new JsonObject { ["Paid"] = bits, ["Balance"] = bal, ["Already"] = false };
        }

        JsonObject Facts(User u)
        {
            ArchiveStore st = Ledger(u);
            int Of(string prefix) { return u.Orders.Count(o => (JsonNode.Parse(o) as JsonObject)?["Item"]?.GetValue<string>()?.StartsWith(prefix, StringComparison.Ordinal) == true); }
            return new JsonObject
            {
                ["Wins"] = u.Wins, ["Battles"] = u.Wins + u.Losses + u.Draws, ["Archive"] = LivesOf(u.Id).Count(), ["Bits"] = st.Bits,
                ["Claimed"] = u.Claims.Count, ["Packs"] = Of("pack:"), ["Caches"] = Of("cache:"), ["Trades"] = u.Trades,
                ["Pieces"] = st.OwnedPieces().Count, ["Donated"] = 0, ["Limited"] = 0, ["Survival"] = 0, ["Streak"] = 0,
                ["Rarity"] = new JsonArray(), ["Forms"] = new JsonArray(), ["Registry"] = new JsonObject(),
            };
        }
    }
}

/*
 * Operator, market, capsule and circuit calls on Nexus, each a body from Body() sent through Rpc.
 * Market purchases go through Order, which closes the body and reads a Purchase. List answers are
 * read item by item with J.Read, so an item that is not an object still gives a default entry.
 * Calls that change what the operator owns keep shared state current: Rename and SetPicture update
 * Name or AvatarSeed and call Touch, Claim sets Bits, CapsuleRedeem applies the purchase to the
 * archive, and capsule creation and recall start a background Sync that is not awaited.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Buddies.Data;
using Buddies.Evolution.Organism;

namespace Buddies.Net
{
    public static partial class Nexus
    {
        // ---------------------------------------------------------------- the operator

        public enum NameResult { Took, Advisory, Taken, Refused }

        /// <summary>
        /// Result, the accepted name, and an upper-case line to show the player.
        /// </summary>
        public sealed class RenameAnswer
        {
            public NameResult Result;
            public string Name = "";
            public string Line = "";
        }

        /// <summary>RENAME: the server decides; a name another operator holds is refused.</summary>
        public static async Task<RenameAnswer> Rename(string want)
        {
            JObj a = await Rpc("rename", Body().Key("Name").Str(want ?? "").End().ToString());
            // The server's name is cut to 16 printable ASCII characters before it is stored or
            // shown.
            string r = J.Str(a, "Result"), got = J.Ascii(J.Str(a, "Name"), 16);
            var o = new RenameAnswer { Name = got };
            // "took" and "kept" both adopt the server's name into Name. "taken" and any other
            // result leave Name unchanged.
            if (r == "took") { o.Result = NameResult.Took; Name = got; o.Line = "YOU ARE " + got.ToUpperInvariant() + " NOW"; }
            else if (r == "kept") { o.Result = NameResult.Advisory; Name = got; o.Line = "THE NEXUS KEPT THE NAME " + got.ToUpperInvariant(); }
            else if (r == "taken") { o.Result = NameResult.Taken; o.Line = "THAT NAME IS TAKEN - TRY ANOTHER"; }
            else { o.Result = NameResult.Refused; o.Line = J.Str(a, "Why").Length > 0 ? J.Ascii(J.Str(a, "Why"), 60).ToUpperInvariant() : "THAT NAME WAS REFUSED"; }
            // Touch runs after every outcome, including a refusal.
            Touch();
            return o;
        }

        /// <summary>The operator's picture: null when the server took it (AvatarSeed is what it stored).</summary>
        public static async Task<string> SetPicture(string seed)
        {
            // Only NexusException is turned into text; any other exception reaches the caller.
            try
            {
                JObj a = await Rpc("picture", Body().Key("Seed").Str(seed ?? "").End().ToString());
                if (!J.Bool(a, "Ok")) return J.Ascii(J.Str(a, "Why"), 60).ToUpperInvariant();
                // The stored value is whatever the server returns under Avatar, not the seed that
                // was sent.
                AvatarSeed = J.Str(a, "Avatar");
                Touch();
                return null;
            }
            catch (NexusException e) { return e.Say(); }
        }

        // ---------------------------------------------------------------- the market

        static Task<Purchase> Order(string fn, Json.W body) { return Rpc<Purchase>(fn, body.End().ToString()); }

        public static Task<Purchase> Buy(string item, int qty)
        { return Order("buy", Body().Key("Item").Str(item ?? "").Key("Qty").Int(qty)); }

        public static Task<Purchase> BuyPiece(string id, string day)
        { return Order("buy_piece", Body().Key("Item").Str(id ?? "").Key("Day").Str(day ?? "")); }

        public static Task<Purchase> BuyOffer(string day, string slot)
        { return Order("buy_offer", Body().Key("Day").Str(day ?? "").Key("Slot").Str(slot ?? "")); }

        public static Task<Purchase> OpenPack(string pack, string day)
        { return Order("open_pack", Body().Key("Item").Str(pack ?? "").Key("Day").Str(day ?? "")); }

        public static Task<Purchase> OpenCache(string tier, string day)
        { return Order("open_cache", Body().Key("Item").Str(tier ?? "").Key("Day").Str(day ?? "")); }

        public static Task<Purchase> Extract(string seed)
        { return Order("extract", Body().Key("Seed").Str(seed ?? "")); }

        public static Task<Purchase> Reclaim(IList<string> seeds)
        {
            Json.W w = Body().Key("Seeds").Arr();
            foreach (string s in seeds ?? new List<string>()) w.Str(s);
            // Only the array is closed here; Order closes the outer object.
            return Order("reclaim", w.EndArr());
        }

        /// <summary>The day's seeds for this curator (empty = a vacant slot) and the deal's seed.</summary>
        public static async Task<KeyValuePair<List<string>, string>> DaySeeds(string soul, string day)
        {
            JObj a = await Rpc("day_seeds", Body().Key("Soul").Str(soul ?? "").Key("Day").Str(day ?? "").End().ToString());
            return new KeyValuePair<List<string>, string>(Strings(a["Seeds"]), J.Str(a, "Deal"));
        }

        public static async Task<List<SeedCard>> SeedCards(IList<string> seeds)
        {
            Json.W w = Body().Key("Seeds").Arr();
            foreach (string s in seeds) w.Str(s);
            JObj a = await Rpc("seed_cards", w.EndArr().End().ToString());
            var o = new List<SeedCard>();
            // An item that is not an object gives J.Obj null, which Fill ignores, so the list gets
            // a default card in its place.
            foreach (object x in J.Arr(a["Cards"])) o.Add(J.Read<SeedCard>(J.Obj(x)));
            return o;
        }

        public static async Task<List<CuratorOffer>> CuratorOffers(string day, int n)
        {
            JObj a = await Rpc("curator_offers", Body().Key("Day").Str(day ?? "").Key("N").Int(n).End().ToString());
            var o = new List<CuratorOffer>();
            foreach (object x in J.Arr(a["Offers"])) o.Add(J.Read<CuratorOffer>(J.Obj(x)));
            return o;
        }

        /// <summary>The market's listings: this operator's own (key) and the others' (value).</summary>
        public static async Task<KeyValuePair<List<Listing>, List<Listing>>> Listings()
        {
            JObj a = await Rpc("listings", "{}");
            var mine = new List<Listing>(); var others = new List<Listing>();
            foreach (object x in J.Arr(a["Mine"])) mine.Add(J.Read<Listing>(J.Obj(x)));
            foreach (object x in J.Arr(a["Others"])) others.Add(J.Read<Listing>(J.Obj(x)));
            return new KeyValuePair<List<Listing>, List<Listing>>(mine, others);
        }

        /// <summary>List a buddy at a price; its life goes up with it.</summary>
        public static async Task List(string seed, int price)
        {
            Json.W w = Body().Key("Seed").Str(seed ?? "").Key("Price").Int(price);
            // The answer is not read; failures arrive only as exceptions.
            await Rpc("list", w.End().ToString());
        }

        public static Task Unlist(string id) { return Rpc("unlist", Body().Key("Id").Str(id ?? "").End().ToString()); }

        public static Task<Purchase> BuyListing(string id) { return Order("buy_listing", Body().Key("Id").Str(id ?? "")); }

        // ---------------------------------------------------------------- capsules

        public static Task<global::Buddies.Net.CapsulePeek> CapsulePeek(string cap, string key)
        { return Rpc<global::Buddies.Net.CapsulePeek>("capsule_peek", Body().Key("Cap").Str(cap ?? "").Key("Key").Str(key ?? "").End().ToString()); }

        /// <summary>Redeem a ticket: the buddy (and its life) joins this archive.</summary>
        public static async Task<Purchase> CapsuleRedeem(ArchiveStore st, string cap, string key)
        {
            Purchase p = await Order("capsule_redeem", Body().Key("Cap").Str(cap ?? "").Key("Key").Str(key ?? ""));
            // The archive is updated from the purchase before the caller sees it.
            await Apply(st, p);
            return p;
        }

        public static async Task<global::Buddies.Net.CapsulesMine> CapsulesMine(ArchiveStore st)
        {
            JObj a = await Rpc("capsules_mine", "{}");
            var m = new global::Buddies.Net.CapsulesMine();
            foreach (object x in J.Arr(a["Open"])) m.Open.Add(J.Read<CapsuleRow>(J.Obj(x)));
            foreach (object x in J.Arr(a["Closed"])) m.Closed.Add(J.Read<CapsuleRow>(J.Obj(x)));
            m.Trades = J.Int(a, "Trades", 0);
            // The trade count is copied into the store when one is given.
            if (st != null) st.MirrorTrades(m.Trades);
            return m;
        }

        /// <summary>Seal a buddy into a capsule the server keeps; its life goes with the ticket.</summary>
        public static async Task<CapsuleTicket> CapsuleOpen(ArchiveStore st, string seed, string mode, int price)
        {
            string why;
            // StasisOf returns null with a reason when the buddy cannot be packed; the throw below
            // happens before any network call.
            StasisParts sp = st.StasisOf(seed, out why);
            if (sp == null) throw new ArgumentException(why ?? "that buddy cannot travel");
            // The mode defaults to "give", a negative price is sent as 0, and the packed bytes go
            // as base64.
            CapsuleTicket t = await Rpc<CapsuleTicket>("capsule_make", Body().Key("Seed").Str(sp.Seed).Key("Mode").Str(mode ?? "give")
                .Key("Price").Int(Math.Max(0, price)).Key("Nick").Str(sp.Nick ?? "").Key("Sha").Str(sp.Sha)
                .Key("Gz").Str(Convert.ToBase64String(sp.Gz)).Key("JsonBytes").Int(sp.JsonBytes).Key("Bio").Int(sp.Bio)
                .Key("Alive").Bool(sp.Alive).End().ToString());
            // A null Ticket is raised as a server failure even though the call itself succeeded.
            if (t.Ticket == null) throw new NexusException(NexusFail.Server, 200, "", "capsule: the server's ticket is not a ticket");
            // The sync runs in the background and is not awaited, so the ticket returns at once.
            Background(Sync(), "sync after a capsule");
            return t;
        }

        /// <summary>
        /// The selling form of CapsuleOpen, with the mode fixed to "sell".
        /// </summary>
        public static Task<CapsuleTicket> CapsuleMake(ArchiveStore st, string seed, int price) { return CapsuleOpen(st, seed, "sell", price); }

        /// <summary>Take an untaken capsule back: (true, "") or (false, the state it reached).</summary>
        public static async Task<KeyValuePair<bool, string>> CapsuleRecall(ArchiveStore st, string cap, string seed)
        {
            JObj a = await Rpc("capsule_recall", Body().Key("Cap").Str(cap ?? "").Key("Seed").Str(seed ?? "").End().ToString());
            bool ok = J.Bool(a, "Ok");
            if (ok) Background(Sync(), "sync after a recall");
            // The server's State is returned in both cases; a successful recall also starts a
            // background sync.
            return new KeyValuePair<bool, string>(ok, J.Str(a, "State"));
        }

        // ---------------------------------------------------------------- the circuit

        /// <summary>One claim, stamped once by the server: what it paid and the balance.</summary>
        public static async Task<ServerPaid> Claim(string kind, string id, int bits)
        {
            JObj a = await Rpc("claim", Body().Key("Kind").Str(kind ?? "").Key("Id").Str(id ?? "").Key("Bits").Int(bits).End().ToString());
            var p = J.Read<ServerPaid>(a);
            // The balance comes from the server's stamped answer, not from the bits that were
            // asked for.
            Bits = p.Balance;
            return p;
        }

        public static Task<SortieTicket> SortieBegin(string fam, int hrs, IList<string> squad)
        {
            Json.W w = Body().Key("Fam").Str(fam ?? "").Key("Hrs").Int(hrs).Key("Seeds").Arr();
            foreach (string s in squad ?? new List<string>()) w.Str(s);
            return Rpc<SortieTicket>("sortie_begin", w.EndArr().End().ToString());
        }

        public static Task<ServerFacts> Facts() { return Rpc<ServerFacts>("facts", "{}"); }
    }
}

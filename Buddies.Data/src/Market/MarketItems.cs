using System;
using System.Collections.Generic;

namespace Buddies.Data.Market
{
    /// <summary>
    /// The shelf: exactly what the client Market window shows on its BROWSE and HOME tabs.
    /// One row per item the server will sell: the wire token, the kind the client groups it
    /// under, the name printed over its photo, the price, and the stack it arrives in.
    /// </summary>
    public static class MarketItems
    {
        /// <summary>
        /// Row order is the browse order that OfKind yields. Tokens are "kind:key", and the PriceOf
        /// helpers build them by prefixing the kind. A repeated token would be overwritten by its
        /// later row in the lookup.
        /// </summary>
        public static readonly MarketItem[] All =
        {
            new MarketItem("slots:1",  "slots", "1 ARCHIVE SLOT",   300,  1, "Room for one more buddy"),
            new MarketItem("slots:5",  "slots", "5 ARCHIVE SLOTS", 1350,  1, "Room for five more buddies - a little cheaper"),
            new MarketItem("slots:10", "slots", "10 ARCHIVE SLOTS",2400,  1, "Room for ten more buddies - the best deal"),

            new MarketItem("prov:meal",    "prov", "MEAL POD",    8,10, "A warm meal - your buddy trots over and tucks in"),
            new MarketItem("prov:berry",   "prov", "BERRY",       5,10, "A sweet little berry to snack on"),
            new MarketItem("prov:herb",    "prov", "HERB SPRIG", 10,10, "Soothing herbs for a buddy who feels poorly"),
            new MarketItem("prov:toy",     "prov", "TOY ORB",    15,10, "A bouncy toy that stays in the vale for good"),
            new MarketItem("prov:blossom", "prov", "BLOSSOM",     9,10, "A pretty flower for your buddy to keep"),
            new MarketItem("prov:geode",   "prov", "GEODE",      14,10, "A sparkly rock - buddies love to inspect it"),

            new MarketItem("deed:small",      "deed", "THE CLOSE VALE", 400, 1, "A small, cosy home for your buddies"),
            new MarketItem("deed:grand",      "deed", "THE GRAND VALE", 500, 1, "The biggest vale - lots of room to roam"),
            new MarketItem("deed:abyssal",    "deed", "THE ABYSSAL VALE", 400, 1, "A deep, dark ocean world"),
            new MarketItem("deed:crystal",    "deed", "THE CRYSTAL VALE", 400, 1, "A glittering world of crystal and light"),
            new MarketItem("deed:volcanic",   "deed", "THE EMBER VALE", 400, 1, "A warm world of fire and glowing rock"),
            new MarketItem("deed:digital",    "deed", "THE DIGITAL VALE", 400, 1, "A buzzing world made of signals"),
            new MarketItem("deed:trench",     "deed", "THE TRENCH", 600, 1, "A deep crack in the sea floor - glowing vents below"),
            new MarketItem("deed:coral",      "deed", "THE CORAL SHELVES", 600, 1, "Glowing coral steps down to a salty lake"),
            new MarketItem("deed:glass",      "deed", "THE GLASS CANYON", 750, 1, "A quiet maze of glass - made for one buddy"),
            new MarketItem("deed:geode",      "deed", "THE GEODE", 600, 1, "A huge crystal bowl with caves in its walls"),
            new MarketItem("deed:magma",      "deed", "THE MAGMA LAKE", 600, 1, "Warm lava and black rock - it never hurts"),
            new MarketItem("deed:cinder",     "deed", "THE CINDER FIELDS", 600, 1, "Craters full of warm springs"),
            new MarketItem("deed:latency",    "deed", "THE LATENCY DESERT", 750, 1, "Dunes, spikes and one lonely hill - made for one buddy"),
            new MarketItem("deed:fragments",  "deed", "THE FRAGMENTED SECTORS", 600, 1, "Floating islands joined by bridges of light"),
            new MarketItem("deed:jungle",     "deed", "THE FRACTAL JUNGLE", 600, 1, "A thick jungle with deep ravines and rope bridges"),
            new MarketItem("deed:summit",     "deed", "THE SUMMIT", 750, 1, "One great snowy mountain - made for one buddy"),

            new MarketItem("stim:overclock", "stim", "OVERCLOCK", 60,5, "Your lead buddy hits harder for one battle"),
            new MarketItem("stim:plating",   "stim", "PLATING",   60,5, "Your lead buddy is tougher for one battle"),
            new MarketItem("stim:focus",     "stim", "FOCUS",     50,5, "Your lead buddy starts a battle with extra energy"),

            new MarketItem("pack:triad",  "pack", "SIGNAL TRIAD", 780, 1, "Three surprise buddies - most are common, a lucky few are rare"),
            new MarketItem("pack:crate",  "pack", "SURPLUS CRATE",1950, 1, "Three wardrobe surprises you do not have yet - one is a big one"),
            new MarketItem("pack:trove",  "pack", "CURATOR'S TROVE",7200,1,"One wardrobe surprise of every kind, plus a surprise buddy"),

            new MarketItem("cache:surplus", "cache", "SURPLUS CACHE", 600, 1, "One wardrobe surprise you do not have yet"),
            new MarketItem("cache:sealed",  "cache", "SEALED CACHE",  1500, 1, "One fancier wardrobe surprise"),
            new MarketItem("cache:black",   "cache", "BLACK CACHE",   3600, 1, "One top-shelf wardrobe surprise - it may be a rare LIMITED one"),

            new MarketItem("blueprint:wall",    "blueprint", "DRY-STONE WALL",180,9, BlueprintDesc),
            new MarketItem("blueprint:arch",    "blueprint", "STONE ARCH",    260,9, BlueprintDesc),
            new MarketItem("blueprint:lantern", "blueprint", "LANTERN POST",  120,9, BlueprintDesc),
            new MarketItem("blueprint:shrine",  "blueprint", "THE SHRINE",    320,9, BlueprintDesc),
        };

        /// <summary>
        /// This has to stay a const. Static fields initialise in textual order, so a static
        /// readonly string declared after All would still be null when All's rows are built.
        /// </summary>
        private const string BlueprintDesc = "Set it down in the vale and your buddies build it together";

        private static Dictionary<string, MarketItem> _by;

        /// <summary>The built-in catalogue by item token, built once on first use.</summary>
        private static Dictionary<string, MarketItem> By()
        {
            // This builds lazily without a lock. Two threads may each build a dictionary, but each
            // is filled in full before it is assigned, so a reader only ever gets a complete one.
            if (_by == null)
            {
                Dictionary<string, MarketItem> by = new Dictionary<string, MarketItem>(StringComparer.Ordinal);
                foreach (MarketItem it in All) by[it.Item] = it;
                // Assign only after the loop, so no reader sees a half-filled dictionary.
                _by = by;
            }
            return _by;
        }

        public static MarketItem Of(string item)
        {
            // Dictionary lookups throw on a null key, so null is answered here.
            if (item == null) return null;
            MarketItem it;
            // Built-ins are looked up first, so a published deed can never stand in for a built-in
            // token.
            if (By().TryGetValue(item, out it)) return it;
            // The published set is an immutable snapshot, so readers need no lock.
            Pub p = _pub;
            // Reads _pub once, so both the lookup and the result come from the same snapshot.
            return p.By.TryGetValue(item, out it) ? it : null;
        }

        /// <summary>Every item of one kind, in the order the browse tab shows it.</summary>
        public static IEnumerable<MarketItem> OfKind(string kind)
        {
            // Built-in rows come first, in table order. Published deeds are appended only under
            // "deed".
            foreach (MarketItem it in All) if (it.Kind == kind) yield return it;
            // The tools are fixed; the market catalogue is not.
            if (kind == "deed")
            {
                // Take the snapshot once. If the set is swapped during the loop, this enumeration
                // stays on the old set.
                Pub p = _pub;
                foreach (MarketItem it in p.Items) yield return it;
            }
        }

        /// <summary>
        /// An unknown token prices at 0, so 0 cannot tell an unknown item from a published deed
        /// priced at 0.
        /// </summary>
        public static int PriceOf(string item) { MarketItem it = Of(item); return it == null ? 0 : it.Price; }
        /// <summary>
        /// For example, SlotPrice(5) reads "slots:5" and gives 1350, while SlotPrice(3) has no row
        /// and gives 0.
        /// </summary>
        public static int SlotPrice(int pack) { return PriceOf("slots:" + pack); }
        public static int StimPrice(string key) { return PriceOf("stim:" + key); }
        public static int ProvPrice(string key) { return PriceOf("prov:" + key); }
        public static int DeedPrice(string deed) { return PriceOf("deed:" + deed); }
        public static int BlueprintPrice(string key) { return PriceOf("blueprint:" + key); }

        // ---- what a given server actually charges ---------------------------------------------

        /// <summary>
        /// The first server nexus that speaks the current prices. A server below it still charges
        /// the older deed prices in `_beforeV5011`.
        /// </summary>
        public const int PricesNexus = 52;

        /// <summary>
        /// The deed prices before the v5.0.11 repricing.
        /// </summary>
        private static readonly Dictionary<string, int> _beforeV5011 = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "deed:small",        60 }, { "deed:grand",          120 }, { "deed:abyssal",  90 }, { "deed:crystal",   90 },
            { "deed:volcanic",     90 }, { "deed:digital",         90 }, { "deed:trench",   120 }, { "deed:coral",    120 },
            { "deed:glass",       150 }, { "deed:geode",          120 }, { "deed:magma",    120 }, { "deed:cinder",   120 },
            { "deed:latency",     150 }, { "deed:fragments",      120 }, { "deed:jungle",   120 }, { "deed:summit",   150 },
            { "deed:buddiestestdeed01", 150 },
        };

        /// <summary>
        /// The price an item cost on the build a server was delivered from. Only a server that
        /// speaks a pre-v5.0.11 build's prices gets anything but the current table - the rest of
        /// the catalogue has never moved - so for everything else this IS `PriceOf`.
        /// </summary>
        public static int OnlinePriceOf(string item, int serverNexus)
        {
            // A negative nexus counts as current. For example, "deed:small" costs 60 at nexus 51
            // and 400 at nexus 52.
            int price;
            if (serverNexus >= 0 && serverNexus < PricesNexus && item != null
                && _beforeV5011.TryGetValue(item, out price)) return price;
            // Tokens missing from the old table, such as "slots:1", or a null item, fall through
            // to the current price.
            return PriceOf(item);
        }

        // ---- published authored deeds ---------------------------------------------------------

        /// <summary>
        /// The deeds the roster has granted, in roster order. The reference is swapped whole
        /// (a freshly built array, never mutated in place), so a reader can never see one half
        /// old and half new.
        /// </summary>
        public static IReadOnlyList<DeedRow> PublishedDeeds
        {
            // The read-only wrapper stops callers from writing into the shared array.
            get { return _pub.RowsRO; }
        }

        /// <summary>The roster row a deed id was granted under, or null.</summary>
        public static DeedRow PublishedDeed(string id)
        {
            DeedRow r;
            // Null is checked first because the dictionary throws on a null key.
            return id != null && _pub.Row.TryGetValue(id, out r) ? r : null;
        }

        /// <summary>How many times the published set has been replaced, ever - only this class swaps
        /// the array, so the number only ever climbs.</summary>
        public static int PublishedVersion { get { return _pub.Version; } }

        /// <summary>
        /// The published set, swapped as one object. `List.Add` is not safe against a reader
        /// enumerating, so nobody enumerates the array that is being added to: a fresh one is
        /// built and published whole, and every reader sees either the old set or the new one,
        /// never a half. The version rides the same reference.
        /// </summary>
        private static volatile Pub _pub = new Pub(new List<DeedRow>(), new List<MarketItem>(), 0);

        /// <summary>
        /// Every field is readonly and set once in the constructor, so a published Pub never
        /// changes after the swap.
        /// </summary>
        private sealed class Pub
        {
            public readonly DeedRow[] Rows;
            public readonly IReadOnlyList<DeedRow> RowsRO;
            public readonly MarketItem[] Items;
            public readonly Dictionary<string, MarketItem> By;
            public readonly Dictionary<string, DeedRow> Row;
            public readonly int Version;

            public Pub(List<DeedRow> rows, List<MarketItem> items, int version)
            {
                // The lists are copied, so later changes to the caller's lists cannot reach the
                // published arrays.
                Rows = rows.ToArray();
                RowsRO = Array.AsReadOnly(Rows);
                Items = items.ToArray();
                Version = version;
                By = new Dictionary<string, MarketItem>(StringComparer.Ordinal);
                // If ids repeated, the later row would win. SetPublished already refuses
                // duplicates, so each id maps to exactly one row.
                foreach (MarketItem it in Items) By[it.Item] = it;
                Row = new Dictionary<string, DeedRow>(StringComparer.Ordinal);
                foreach (DeedRow r in Rows) Row[r.Id] = r;
            }
        }

        /// <summary>
        /// Replace the published set. A row that is not a valid authored or themed deed, is
        /// priced out of range, repeats an id, or names an item the built-in catalogue already
        /// sells is refused and not registered. Each refusal is handed back to be printed.
        /// Returns how many rows were kept.
        /// </summary>
        public static int SetPublished(IList<DeedRow> rows, List<string> refused = null)
        {
            // The checks run in order and only the first failing reason is reported for a row.
            List<DeedRow> kept = new List<DeedRow>();
            List<MarketItem> shelf = new List<MarketItem>();
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            // This holds only the built-in catalogue. Previously published deeds are not
            // consulted, because the whole set is replaced.
            Dictionary<string, MarketItem> have = By();
            // A null list publishes an empty set, and the version still goes up.
            if (rows != null) foreach (DeedRow r in rows)
            {
                string why = null;
                // An id joins `ids` only once the checks before it pass, so an invalid row does
                // not block a later valid row with the same id.
                if (r == null) why = "no row";
                else if (r.BuiltIn) why = "a built-in deed (it lives in code)";
                else if (!DeedCatalogue.ValidId(r.Id)) why = "not a lab deed id";
                else if (r.Kind != "authored" && r.Kind != "themed")
                    why = "kind not authored | themed";
                else if (r.Price < 0 || r.Price > 1000000)
                    why = "price outside 0.." + 1000000;
                else if (!ids.Add(r.Id)) why = "a second row for the same id";
                else if (have.ContainsKey("deed:" + r.Id)) why = "the market already sells that item";
                if (why != null)
                {
                    // The id is run through Ascii because it is printed inside quotes in a log
                    // line.
                    if (refused != null) refused.Add("MARKET: published deed '" + Ascii(r == null ? null : r.Id) + "' not registered -- " + why);
                    continue;
                }
                kept.Add(r);
                // MarketName wins when it is non-empty. The description falls back from Desc to
                // Blurb to "".
                shelf.Add(new MarketItem("deed:" + r.Id, "deed",
                    string.IsNullOrEmpty(r.MarketName) ? r.Name : r.MarketName, r.Price, 1,
                    r.Desc ?? r.Blurb ?? ""));
            }
            // Readers switch to the new set all at once here, and the version rises by exactly
            // one.
            _pub = new Pub(kept, shelf, _pub.Version + 1);
            return kept.Count;
        }

        /// <summary>An id as printable ASCII, at most 24 characters, for a log line.</summary>
        private static string Ascii(string s)
        {
            if (s == null) return "?";
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            // This stops at 24 characters. Control characters, non-ASCII and the apostrophe become
            // '?', so an id cannot break the quoted log line.
            foreach (char ch in s) { if (b.Length >= 24) break; b.Append(ch >= 32 && ch <= 126 && ch != '\'' ? ch : '?'); }
            return b.ToString();
        }
    }
}

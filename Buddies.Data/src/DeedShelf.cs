using System.Collections.Generic;
using Buddies.Data.Market;
using UnityEngine;

namespace Buddies.Data
{
    /// <summary>The deed catalogue shipped as Resources/Vale/catalogue, read once and fed to the
    /// market's published shelf (MarketItems.SetPublished). The built-in deeds always come first
    /// and are all that is in force when the file is missing; every problem found is logged.</summary>
    public static class DeedShelf
    {
        private static readonly object _gate = new object();
        private static volatile bool _loaded;
        private static IReadOnlyList<DeedRow> _all = DeedCatalogue.BuiltIn;
        private static IReadOnlyList<DeedRow> _published = System.Array.AsReadOnly(new DeedRow[0]);
        private static IReadOnlyList<KitRow> _kits = System.Array.AsReadOnly(new KitRow[0]);
        private static IReadOnlyList<string> _warnings = System.Array.AsReadOnly(new string[0]);
        private static string _source = "not read yet";

        /// <summary>Reads the catalogue before the first scene loads.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void AtBoot() { Load(); }

        /// <summary>True once the read has run (whatever it found).</summary>
        public static bool Loaded => _loaded;
        /// <summary>All deeds in force: the built-in ones first, then the published ones.</summary>
        public static IReadOnlyList<DeedRow> All { get { Load(); return _all; } }
        /// <summary>Just the rows the file published.</summary>
        public static IReadOnlyList<DeedRow> Published { get { Load(); return _published; } }
        /// <summary>The kit families of the catalogue.</summary>
        public static IReadOnlyList<KitRow> Kits { get { Load(); return _kits; } }
        /// <summary>Every catalogue problem found.</summary>
        public static IReadOnlyList<string> Warnings { get { Load(); return _warnings; } }
        /// <summary>Where the deeds came from (one line).</summary>
        public static string Source { get { Load(); return _source; } }

        /// <summary>A deed by id, or null when it is not in force.</summary>
        public static DeedRow Of(string id)
        {
            if (id == null) { return null; }
            var all = All;
            for (int i = 0; i < all.Count; i++) { if (all[i].Id == id) { return all[i]; } }
            return null;
        }
        /// <summary>A kit family by id, or null.</summary>
        public static KitRow KitOf(string id)
        {
            if (id == null) { return null; }
            var kits = Kits;
            for (int i = 0; i < kits.Count; i++) { if (kits[i].Id == id) { return kits[i]; } }
            return null;
        }
        /// <summary>Every deed id in force, in shelf order.</summary>
        public static List<string> Ids()
        {
            var all = All;
            var list = new List<string>(all.Count);
            for (int i = 0; i < all.Count; i++) { list.Add(all[i].Id); }
            return list;
        }

        /// <summary>Reads the catalogue once. When the asset cannot be loaded here, nothing is
        /// marked read and the built-in deeds stay in force until a later call succeeds.</summary>
        public static void Load()
        {
            // The unlocked check relies on _loaded being volatile and set last, after Apply has
            // published every list; the locked check stops a second thread from applying twice.
            if (_loaded) { return; }
            lock (_gate)
            {
                if (_loaded) { return; }
                TextAsset ta;
                try { ta = Resources.Load<TextAsset>("Vale/catalogue"); }
                catch (System.Exception define)
                {
                    // Loading an asset off the main thread throws; keep the built-ins and retry later.
                    Debug.LogError("[VALE] the deed catalogue cannot be read here (" +
                                   define.GetType().Name + ": " + define.Message +
                                   ") -- the seven built-in deeds only until it is (DeedShelf.Load" +
                                   " runs on the main thread)");
                    // Returning without setting _loaded leaves the built-ins in force and lets a
                    // later call on the main thread try again.
                    return;
                }
                if (ta == null)
                {
                    // A missing file still counts as read: Apply clears any published deeds in the
                    // market and the built-ins become the whole shelf.
                    Apply(new Catalogue(), new List<string>(), "none shipped");
                    Debug.Log("[VALE] deed catalogue: none shipped (Resources/Vale/catalogue)" +
                              " -- the seven built-in deeds");
                    _loaded = true;
                    return;
                }
                // The byte count and MD5 go into the source line so a shipped catalogue can be
                // matched to what was read.
                var bytes = ta.bytes;
                string raw = ta.text;
                var warn = new List<string>();
                // Parse reports problems into warn rather than throwing, so a bad file still
                // produces whatever rows it could read.
                var cat = DeedCatalogue.Parse(raw, warn);
                Apply(cat, warn, "catalogue " + Plural(cat.Deeds.Count, "published deed") + ", "
                    + Plural(cat.Kits.Count, "kit family", "kit families") + ", "
                    + (bytes != null ? bytes.Length : 0) + " bytes md5 " + DeedCatalogue.Md5Hex(bytes));
                // Set only after Apply has replaced every list, so a reader that sees true also
                // sees the new lists.
                _loaded = true;
            }
        }

        private static void Apply(Catalogue c, List<string> warn, string source)
        {
            var snotes = new List<string>();
            // The market may drop or note rows of its own; its notes join the parse warnings so
            // every problem is logged together.
            MarketItems.SetPublished(c.Deeds, snotes);
            warn.AddRange(snotes);

            // Published rows are taken back from the market after SetPublished, not from the
            // parsed catalogue, so the shelf holds only what the market accepted.
            var pub = new List<DeedRow>(MarketItems.PublishedDeeds);
            var all = new List<DeedRow>(DeedCatalogue.BuiltIn.Count + pub.Count);
            // Built-ins come first, so Of and Ids find a built-in deed before a published row with
            // the same id.
            foreach (var d in DeedCatalogue.BuiltIn) { all.Add(d); }
            all.AddRange(pub);

            _published = pub.AsReadOnly();
            _kits = new List<KitRow>(c.Kits).AsReadOnly();
            _all = all.AsReadOnly();
            _warnings = new List<string>(warn).AsReadOnly();
            _source = source;

            foreach (var w in warn) { Debug.LogError("[VALE] " + w); }
            // A run with no published deeds, no kits and no warnings logs nothing here, leaving
            // the "none shipped" line as the only message.
            if (pub.Count > 0 || c.Kits.Count > 0 || warn.Count > 0)
            {
                Debug.Log("[VALE] deed catalogue: " + source
                    + (warn.Count > 0 ? " -- " + Plural(warn.Count, "problem") + " (LOUD above)" : "")
                    + (pub.Count > 0 ? " -- published: " + Names(pub) : ""));
            }
        }

        private static string Names(List<DeedRow> l)
        {
            var ids = new string[l.Count];
            for (int i = 0; i < l.Count; i++) { ids[i] = l[i].Id; }
            return string.Join(" ", ids);
        }

        private static string Plural(int n, string one, string many = null)
        {
            // Plural(1, "problem") gives "1 problem" and Plural(3, "problem") gives "3 problems";
            // `many` covers irregular forms such as "kit families".
            return n + " " + (n == 1 ? one : (many ?? one + "s"));
        }
    }
}

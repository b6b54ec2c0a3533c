using System;
using System.Collections.Generic;
using System.Globalization;
using Buddies.Data;
using Buddies.Data.Circuit;
using Buddies.Data.Market;
using UnityEngine;

namespace Buddies.Cards.Codex
{
    // The lists the chapters name by hand (CodexText.ListNames - paged
    // with L/R). REGISTERED so a Codex file never needs editing to get
    // a new list: the builtins ("commendations", "shelves") register
    // themselves here, anything else calls Register().
    //
    // Rows() NEVER returns null and NEVER empty - a page about nothing
    // but a NO RECORD line is a silent failure. Any failed asking
    // returns a row that says what happened and LOGS, once.
    public static class CodexLists
    {
        /// <summary>
        /// Keyed by exact ordinal name. A later Register under the same name replaces the earlier
        /// provider, builtins included.
        /// </summary>
        static readonly Dictionary<string, Func<List<CodexRow>>> _providers =
            new Dictionary<string, Func<List<CodexRow>>>(StringComparer.Ordinal);

        // The LOUD-ONCE register. An empty or failing provider SAYS so -
        // but once per name per session, not per drawn frame. LATE
        // binding is legal: a fresh Register() clears the name so a
        // later failure is said again.
        static readonly HashSet<string> _said =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The builtins are set before any Register call can run, so a mod registering
        /// "commendations" or "shelves" replaces them instead of being overwritten by them.
        /// </summary>
        static CodexLists()
        {
            _providers["commendations"] = CommendationRows;
            _providers["shelves"] = ShelfRows;
        }

        public static string[] Names
        {
            get { return CodexText.ListNames; }
        }

        // A mod adds a LIST from anywhere, and the chapter opens it
        // with ("LIST <name>"). A name that is not a chapter list name
        // is logged but still registered; asking for one nothing
        // registered says LIST X NOT AVAILABLE.
        public static void Register(string name, Func<List<CodexRow>> rows)
        {
            // A null or empty name, or a null provider, registers nothing and leaves any existing
            // provider for that name in place.
            if (string.IsNullOrEmpty(name) || rows == null)
            {
                Debug.LogError("[CODEX] CodexLists.Register needs a list name and a provider");
                return;
            }
            // This is only logged. The provider is still stored below, and Rows() serves it to
            // anyone asking by that name.
            if (!CodexText.IsListName(name))
            {
                Debug.LogError("[CODEX] CodexLists.Register: '" + name +
                    "' is not a list a chapter may name (" +
                    string.Join(", ", CodexText.ListNames) + ")");
            }
            _providers[name] = rows;
            // Clearing the said mark lets a failure of the new provider be logged even if the old
            // one already logged under this name.
            _said.Remove(name);
        }

        public static bool Has(string name)
        {
            return name != null && _providers.ContainsKey(name);
        }

        // Every caller can hand what this returns straight to the
        // drawer and the renderer - a missing provider is the same
        // SAID error row as a broken one, not a NO RECORD line.
        public static List<CodexRow> Rows(string name)
        {
            Func<List<CodexRow>> provider;
            // A null name takes the same path as an unregistered one and gets the error row.
            if (name == null || !_providers.TryGetValue(name, out provider))
            {
                return Loud(name, "no provider is registered");
            }
            List<CodexRow> rows;
            // A null return counts as an empty list, so it falls through to the "no rows" error
            // below.
            try { rows = provider() ?? new List<CodexRow>(); }
            catch (Exception e)
            {
                // The exception message passes through CodexText.Ascii before reaching the log and
                // the row text.
                return Loud(name, "its provider threw " +
                    e.GetType().Name + ": " + CodexText.Ascii(e.Message));
            }
            return rows.Count == 0
                ? Loud(name, "its provider returned no rows")
                : rows;
        }

        static List<CodexRow> Loud(string name, string why)
        {
            // A null name is tracked as "", so a null request also logs only once. The error row
            // itself is rebuilt on every call; only the log is once.
            if (_said.Add(name ?? "")) Debug.LogError(
                "[CODEX] list '" + name + "' is NOT AVAILABLE: " + why);
            var rows = new List<CodexRow>();
            rows.Add(new CodexRow { Title = "LIST " + name + " NOT AVAILABLE",
                                    Text = "",
                                    Right = "",
                                    Error = true });
            return rows;
        }

        static string Bits(int n)
        {
            // "N0" in the invariant culture groups thousands with commas and shows no decimals:
            // 12500 gives "12,500".
            return n.ToString("N0", CultureInfo.InvariantCulture);
        }

        // ============================================================
        //  COMMENDATIONS - every one, earned or not: the full list
        //  first, then the ones still waiting.
        // ============================================================

        static List<CodexRow> CommendationRows()
        {
            // The capacity is the exact row count, one row per entry in each source list. A
            // commendation present in both lists is shown twice.
            var rows = new List<CodexRow>(
                Commendations.All.Count + Commendations.WaitingRows.Count);
            foreach (Commendation c in Commendations.All)
            {
                string note = UnlockNote(c.Unlock);
                rows.Add(new CodexRow
                {
                    Title = c.Name,
                    Text = note == null ? c.Desc : c.Desc + "  -  " + note,
                    Right = "+" + Bits(c.Bits) + " BITS"
                });
            }
            // Still waiting - with what each one waits for.
            foreach (Commendation c in Commendations.WaitingRows)
            {
                rows.Add(new CodexRow
                {
                    Title = c.Name,
                    Text = c.Desc + "  -  WAITING FOR " + c.WaitsFor,
                    Right = "+" + Bits(c.Bits) + " BITS"
                });
            }
            return rows;
        }

        // A commendation's unlock names a kind, optionally followed by
        // ":..." ("market:buy:4", "market:sell", "market"); the note
        // names the kind before the first colon. Null when there is
        // no unlock.
        internal static string UnlockNote(string unlock)
        {
            if (string.IsNullOrEmpty(unlock)) return null;
            int k = unlock.IndexOf(':');
            // Only a colon after the first character splits the string. "market:buy:4" gives
            // "MARKET", while ":x" keeps the whole string.
            string market = k > 0 ? unlock.Substring(0, k) : unlock;
            return "UNLOCKS A " + market.ToUpperInvariant() +
                " - kept for the market";
        }

        // ============================================================
        //  SHELVES - everything the player can buy, with the bit price
        //  and the one-line words it carries. DeedShelf.Load() first:
        //  the shelves are CATALOGUE data and the list may be asked
        //  for before anything has opened the catalogue.
        // ============================================================

        static readonly string[] SHELF_KIND = { "slots", "prov", "deed", "blueprint", "stim", "pack", "cache" };
        /// <summary>
        /// The three SHELF arrays are read by the same index and must keep the same length and
        /// order.
        /// </summary>
        static readonly string[] SHELF_NAME = { "ARCHIVE SLOTS", "THE PROVISIONER", "DEEDS", "BLUEPRINTS", "STIMS", "SUPPLY PACKS", "THE MYSTERY VAULT" };
        static readonly string[] SHELF_TAB = { "SHOP", "SHOP", "SHOP", "SHOP", "SHOP", "PACKS", "PACKS" };

        static List<CodexRow> ShelfRows()
        {
            DeedShelf.Load();
            var rows = new List<CodexRow>(48);
            // One set spans both passes, so each kind is headed and listed at most once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The register shelves first, in their own order...
            for (int i = 0; i < SHELF_KIND.Length; i++)
            {
                Shelf(rows, SHELF_KIND[i], SHELF_NAME[i], SHELF_TAB[i], seen);
            }
            // ...then every OTHER kind a mod has ADDED (a kind without
            // a register entry); the heading is the kind, said aloud.
            foreach (MarketItem it in MarketItems.All)
            {
                // Kinds already walked, including ones repeated by later items, return at once in
                // Shelf. This pass therefore only adds kinds with no register entry.
                Shelf(rows, it.Kind, it.Kind.ToUpperInvariant(), "SHOP", seen);
            }
            return rows;
        }

        static void Shelf(List<CodexRow> rows, string kind, string name,
                          string tab, HashSet<string> seen)
        {
            // The kind is marked seen even when it has no items, so the mod pass does not retry
            // it.
            if (!seen.Add(kind)) return;
            bool first = false;
            foreach (MarketItem it in MarketItems.OfKind(kind))
            {
                // The heading is written just before the first item, so a kind with no items
                // leaves no empty heading.
                if (!first)
                {
                    rows.Add(new CodexRow { Header = true, Title = name,
                                            Right = tab });
                    first = true;
                }
                rows.Add(new CodexRow
                {
                    Title = it.Name,
                    Text = it.Desc,
                    Right = Bits(it.Price) + " BITS"
                });
            }
        }
    }
}

/*
 * Maps a land id to its plate name, blurb, tint, world kit and file, and derives a per-curator
 * world seed. Built-in ids live in the fixed Ids array, and published ones come from MarketItems.
 * ShelfIds rebuilds a combined list only when MarketItems.PublishedVersion changes. Name and Blurb
 * try built-in cases before published rows, while Tint and File try the published row first and
 * then fall back to DeedCatalogue.BuiltIn at the id's index in Ids, so that table's order must
 * match Ids. The preview title is shared static state that SetPreviewName replaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Buddies.Data.Market;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Buddies.Habitat.Live
{
    public static class ValeDeeds
    {
        /// <summary>
        /// Not in Ids, so IsBuiltIn is false for it; Name and Blurb give it its own text.
        /// </summary>
        public const string Preview = "preview";
        public const string Showcase = "_showcase";

        public static bool IsShowcase(string id) => id == Showcase;

        /// <summary>
        /// SetPreviewName falls back to this same text when the cleaned name comes out empty.
        /// </summary>
        static string _previewTitle = "THE PREVIEW";
        static string _previewBlurb = "not baked - a lab preview";

        public static void SetPreviewName(string name)
        {
            // For example, "  moss\n" loses the newline and is trimmed to "moss", so the title
            // becomes "PREVIEW MOSS"; a null or all-control name restores "THE PREVIEW".
            var clean = Ascii(name, 48);
            _previewTitle = clean.Length > 0 ? "PREVIEW " + clean.ToUpperInvariant() : "THE PREVIEW";
        }

        // THE BUILT-INS. They never come off the shelf.
        public static readonly string[] Ids =
        {
            "vale", "small", "grand",
            "abyssal", "crystal", "volcanic", "digital", "trench", "coral", "glass",
            "geode", "magma", "cinder", "latency", "fragments", "jungle", "summit",
        };

        static string[] _shelf = Ids;
        static IReadOnlyList<string> _shelfRO = Array.AsReadOnly(Ids);
        /// <summary>
        /// Starts at 0, so while PublishedVersion is still 0 ShelfIds returns the built-ins alone
        /// without rebuilding.
        /// </summary>
        static int _shelfV = 0;

        // BUILT-INS, THEN THE PUBLISHED DEEDS, IN SHELF ORDER.
        public static IReadOnlyList<string> ShelfIds
        {
            get
            {
                var v = MarketItems.PublishedVersion;
                // The list is rebuilt only when the version changes, into a fresh array and
                // wrapper, so a list handed out earlier keeps its old contents.
                if (v != _shelfV)
                {
                    var extra = MarketItems.PublishedDeeds;
                    var all = new string[Ids.Length + extra.Count];
                    Array.Copy(Ids, all, Ids.Length);
                    // With 17 built-ins and 2 published deeds, the array has 19 slots, and the
                    // published ids go at indexes 17 and 18.
                    for (int i = 0; i < extra.Count; i++) all[Ids.Length + i] = extra[i].Id;
                    _shelf = all;
                    _shelfRO = Array.AsReadOnly(all);
                    _shelfV = v;
                }
                return _shelfRO;
            }
        }

        public static bool IsBuiltIn(string id) => Array.IndexOf(Ids, id) >= 0;

        public static bool IsPublished(string id) => MarketItems.PublishedDeed(id) != null;

        public static bool IsAuthored(string id)
        {
            // These three built-ins count as authored without any market row; any other id needs a
            // published row of kind "authored".
            if (id == "vale" || id == "small" || id == "grand") return true;
            var row = MarketItems.PublishedDeed(id);
            return row != null && row.Kind == "authored";
        }

        // A published authored deed IS an authored land.
        public static string ThemeOf(string id) => IsAuthored(id) ? "authored" : id;

        // BUILT-IN OR PUBLISHED.
        public static bool Valid(string id) => IsBuiltIn(id) || IsPublished(id);

        // THE DEED PLATE.
        public static string Name(string id)
        {
            switch (id)
            {
                case "vale": return "THE VALE";
                case "small": return "THE CLOSE VALE";
                case "grand": return "THE GRAND VALE";
                case "abyssal": return "THE ABYSSAL VALE";
                case "crystal": return "THE CRYSTAL VALE";
                case "volcanic": return "THE EMBER VALE";
                case "digital": return "THE DIGITAL VALE";
                case "trench": return "THE TRENCH";
                case "coral": return "THE CORAL SHELVES";
                case "glass": return "THE GLASS CANYON";
                case "geode": return "THE GEODE";
                case "magma": return "THE MAGMA LAKE";
                case "cinder": return "THE CINDER FIELDS";
                case "latency": return "THE LATENCY DESERT";
                case "fragments": return "THE FRAGMENTED SECTORS";
                case "jungle": return "THE FRACTAL JUNGLE";
                case "summit": return "THE SUMMIT";
                case Preview:  return _previewTitle;
                case Showcase: return "THE SHOWCASE";
                default:
                    var n = MarketItems.PublishedDeed(id);
                    // An id that is neither a built-in case nor published still gets a generic
                    // plate.
                    return n == null ? "A VALE" : n.Name;
            }
        }

        public static string Blurb(string id)
        {
            switch (id)
            {
                case "vale": return "96 x 66 - the home meadow";
                case "small": return "88 round - the pocket crater";
                case "grand": return "128 x 80 - the long walk";
                case "abyssal": return "124 x 92 - a roomy sea trench";
                case "crystal": return "124 round - a roomy crystal bowl";
                case "volcanic": return "124 x 92 - a roomy lava lake";
                case "digital": return "124 x 92 - roomy floating islands";
                case "trench": return "140 x 100 - a deep sea crack";
                case "coral": return "120 x 90 - glowing steps to a lake";
                case "glass": return "160 x 110 - made for one";
                case "geode": return "140 round - a giant crystal bowl";
                case "magma": return "140 x 110 - a lake of lava";
                case "cinder": return "130 x 100 - craters and hot springs";
                case "latency": return "160 x 120 - made for one";
                case "fragments": return "130 x 100 - islands over the void";
                case "jungle": return "130 x 100 - deep green ravines";
                case "summit": return "160 round - made for one";
                case Preview:  return _previewBlurb;
                case Showcase: return "4 homes, 4 code stages - view only";
                default:
                    var n = MarketItems.PublishedDeed(id);
                    // A published row with no blurb yields an empty string, never null.
                    return n == null ? "" : (n.Blurb ?? "");
            }
        }

        public static string Tint(string id)
        {
            var row = MarketItems.PublishedDeed(id);
            // A published row wins here even when its id matches a built-in, unlike in Name and
            // Blurb.
            if (row != null) return row.Tint;
            int i = Array.IndexOf(Ids, id);
            // An unknown id takes the tint of the first built-in entry; a known one reads the
            // entry at its own position in Ids.
            return i < 0 ? DeedCatalogue.BuiltIn[0].Tint : DeedCatalogue.BuiltIn[i].Tint;
        }

        // THE WORLD A DEED NAMES. A built-in IS base.
        public static string Kit(string id)
        {
            var row = MarketItems.PublishedDeed(id);
            // Built-ins have no market row, so they get "base", and so does a published deed whose
            // Kit is null or empty.
            return (row != null && !string.IsNullOrEmpty(row.Kit)) ? row.Kit : "base";
        }

        public static string File(string id)
        {
            var row = MarketItems.PublishedDeed(id);
            if (row != null) return row.File ?? "";
            int i = Array.IndexOf(Ids, id);
            // An id that is neither published nor built-in gets an empty path rather than null.
            return i < 0 ? "" : (DeedCatalogue.BuiltIn[i].File ?? "");
        }
        // THE WORLD DERIVES FROM CURATOR + DEED, NEVER CALIBRATES PER-DEED.
        public static string WorldSeed(string curatorSoul, string deedId)
        {
            // SHA-256 of the prefixed, pipe-joined string gives 32 bytes, written as 64 lowercase
            // hex characters; the same curator and deed always give the same seed.
            using (var sha = SHA256.Create())
                return string.Concat(System.Linq.Enumerable.Select(
                    sha.ComputeHash(Encoding.UTF8.GetBytes("BUDDIES_VALE_V1|" + curatorSoul + "|" + deedId)),
                    b => b.ToString("x2")));
        }

        // The name reaches the PLATE: the curator names her place.
        // So: printable ASCII only, control characters and newlines
        // dropped, hard-capped.
        static string Ascii(string s, int max)
        {
            // A null name becomes empty, which SetPreviewName treats as no name.
            if (s == null) return "";
            var sb = new StringBuilder();
            foreach (var ch in s)
            {
                // The cap is checked before each append, so at most max characters are kept; the
                // trim afterwards can only shorten the result.
                if (sb.Length >= max) break;
                // 32 to 126 is space through tilde, so tabs, newlines and any non-ASCII letters
                // are dropped.
                if (ch >= 32 && ch <= 126) sb.Append(ch);
            }
            return sb.ToString().Trim();
        }
    }
}

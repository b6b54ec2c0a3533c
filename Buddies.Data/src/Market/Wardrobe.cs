/*
 * Decides which wardrobe pieces are free and splits piece ids of the form "kind:value". The free
 * pieces are the listed music ids, the built-in theme ids, and any theme whose catalogue value is
 * in FreeThemes. For a theme not in the catalogue, its id suffix is checked instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Buddies.Data.Market
{
    public static class Wardrobe
    {
        public static readonly string[] Kinds = { "frame", "border", "finish", "theme", "wall", "backdrop", "lens", "sigil", "chip", "music", "title", "badge", "token", "doctrine" };

        public static readonly HashSet<string> FreeThemes = new HashSet<string>(StringComparer.Ordinal)
        {
            "vapor", "mono", "ember", "toxic", "abyssal", "solar",
            "glacier", "sakura", "mecha", "voidt", "crimson", "jade",
            "noir", "reef", "royal", "harvest", "mint", "storm",
            "rust", "orchid", "aurora2", "paper", "terminal", "amber",
        };

        public static readonly string[] BuiltInThemes = { "theme:blueprint", "theme:pixelcore", "theme:terminal", "theme:amber" };
        public static readonly string[] FreeMusic = { "music:funk", "music:circuit" };

        public static bool IsFree(string pieceId)
        {
            if (string.IsNullOrEmpty(pieceId)) return false;
            if (Array.IndexOf(FreeMusic, pieceId) >= 0) return true;
            // Beyond the listed music, only theme ids can be free.
            if (!pieceId.StartsWith("theme:", StringComparison.Ordinal)) return false;
            if (Array.IndexOf(BuiltInThemes, pieceId) >= 0) return true;
            var it = Cosmetics.Of(pieceId);
            // The catalogue value wins over the id suffix; an uncatalogued "theme:vapor" is free
            // through its suffix "vapor".
            return FreeThemes.Contains(it != null ? it.Val : pieceId.Substring(6));
        }
        public static IEnumerable<string> FreeIds()
        {
            foreach (var id in FreeMusic) yield return id;
            // Lists the free music first, then catalogue themes whose value is in FreeThemes, in
            // the order OfKind returns them.
            foreach (var it in Cosmetics.OfKind("theme")) if (FreeThemes.Contains(it.Val)) yield return it.Id;
        }
        /// <summary>
        /// Splits at the first colon: "theme:vapor" gives "theme" and "vapor", while null or an id
        /// with no colon gives empty strings.
        /// </summary>
        public static string KindOf(string pieceId) { int i = pieceId != null ? pieceId.IndexOf(':') : -1; return i > 0 ? pieceId.Substring(0, i) : ""; }
        public static string ValOf(string pieceId) { int i = pieceId != null ? pieceId.IndexOf(':') : -1; return i > 0 ? pieceId.Substring(i + 1) : ""; }
    }
}

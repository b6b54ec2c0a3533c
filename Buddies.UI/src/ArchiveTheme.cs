using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.UI
{
    /// <summary>
    /// One page palette: the colour of every role the archive's screens paint with. The theme
    /// in force is <see cref="ArchiveTheme.P"/>; the layout dials may recolour the blueprint one
    /// in place.
    /// </summary>
    public sealed class Palette
    {
        public string Id, Name;
        public Color Bg, BgTop, Surface, Deep, Border, Line, Ink, Dim, Dim2, Blue, Teal, Gold, Red, Green, Grid, Scene, Outline;
        /// <summary>One colour per rarity tier, in <see cref="ArchiveTheme.RARITIES"/> order.</summary>
        public Color[] Rar;
        /// <summary>A dark page: light ink on a ground darker than mid grey.</summary>
        public bool Dark { get { return 0.299f * Bg.r + 0.587f * Bg.g + 0.114f * Bg.b < 0.5f; } }
    }

    /// <summary>
    /// The archive's page themes: the built-in palettes, the one worn (a "theme:" piece, kept in
    /// prefs), the backdrop gradient each paints, and the rarity colours.
    /// </summary>
    public static class ArchiveTheme
    {
        public const string SNOW_ID = "pixelcore";
        const string PREF = "archive_theme";

        public static readonly string[] RARITIES = { "Common", "Uncommon", "Rare", "Epic", "Legendary", "Mythic", "Transcendent", "Singularity" };

        static readonly Color[] RAR_DARK = { C("#9fb3c8"), C("#46e08a"), C("#2fa0f2"), C("#b06cff"), C("#ffce4a"), C("#ff5d6c"), C("#39d8e0"), C("#ff8ad0") };
        static readonly Color[] RAR_LIGHT = { C("#5d6e80"), C("#1f9a55"), C("#1a6fc0"), C("#7a3ad0"), C("#b88a10"), C("#c8303e"), C("#138a94"), C("#c0488a") };

        public static readonly List<Palette> All = new List<Palette>
        {
            Make("blueprint", "BLUEPRINT", "#06121f", "#0c2440", "#0f2a48", "#081a30", "#2f6aa8", "#1c416a", "#e6f4ff", "#8fb4d6",
                 "#5d82a6", "#2fa0f2", "#39d8e0", "#ffce4a", "#ff5d6c", "#46e08a", "#16314f", "#7fd0ff", "#03080f", RAR_DARK),
            Make(SNOW_ID, "SNOW", "#e8eef5", "#ffffff", "#ffffff", "#f0f4f9", "#9fb4cc", "#c8d4e2", "#10202f", "#4a5e74",
                 "#7a8ca0", "#1a6fc0", "#138a94", "#b88a10", "#c8303e", "#1f9a55", "#d4dde8", "#1a6fc0", "#8a9cb0", RAR_LIGHT),
            Make("terminal", "TERMINAL", "#020804", "#06140a", "#0a1c10", "#041008", "#1f7a3a", "#124a24", "#8dff9a", "#4fc068",
                 "#2f8a48", "#46e08a", "#7cf0c0", "#d8ff6a", "#ff6a4a", "#46e08a", "#0c2a16", "#8dff9a", "#010402", RAR_DARK),
            Make("amber", "AMBER", "#0c0702", "#1c1006", "#24160a", "#140c04", "#a8681e", "#5a3a12", "#ffd28a", "#c8924a",
                 "#8a6230", "#ffae2e", "#ffce4a", "#ffe08a", "#ff6a4a", "#c8e05a", "#2a1a08", "#ffb04a", "#060301", RAR_DARK),
        };

        static Palette _p;
        public static event Action Changed;

        /// <summary>The palette in force: the worn theme, else the blueprint.</summary>
        public static Palette P
        {
            get
            {
                if (_p == null) _p = OfId(PlayerPrefs.GetString(PREF, "")) ?? All[0];
                return _p;
            }
        }

        static Palette Make(string id, string name, string bg, string bgTop, string surface, string deep, string border, string line,
            string ink, string dim, string dim2, string blue, string teal, string gold, string red, string green, string grid,
            string scene, string outline, Color[] rar)
        {
            return new Palette
            {
                Id = id, Name = name, Bg = C(bg), BgTop = C(bgTop), Surface = C(surface), Deep = C(deep), Border = C(border),
                Line = C(line), Ink = C(ink), Dim = C(dim), Dim2 = C(dim2), Blue = C(blue), Teal = C(teal), Gold = C(gold),
                Red = C(red), Green = C(green), Grid = C(grid), Scene = C(scene), Outline = C(outline), Rar = (Color[])rar.Clone()
            };
        }

        /// <summary>"#rrggbb" or "#rrggbbaa" to a colour; magenta for anything else.</summary>
        public static Color C(string hex)
        {
            Color c;
            return ColorUtility.TryParseHtmlString(hex, out c) ? c : new Color(1f, 0f, 1f, 1f);
        }

        static Palette OfId(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return All.Find(x => x.Id == id);
        }

        /// <summary>The palette a "theme:" piece wears, or null when no palette here carries it.</summary>
        public static Palette OfPiece(string pieceId)
        {
            if (string.IsNullOrEmpty(pieceId) || !pieceId.StartsWith("theme:", StringComparison.Ordinal)) return null;
            return OfId(pieceId.Substring(6));
        }

        /// <summary>The piece that wears this palette ("theme:" + its id); "" for none.</summary>
        public static string PieceIdOf(Palette p) { return p == null || string.IsNullOrEmpty(p.Id) ? "" : "theme:" + p.Id; }

        /// <summary>The built-in palettes are everyone's; only these are held without a piece.</summary>
        public static bool IsFree(Palette p) { return p != null && All.IndexOf(p) >= 0; }

        /// <summary>Wears the palette of a theme piece (the blueprint for none or an unknown piece) and keeps it.</summary>
        public static void ApplyPiece(string pieceId)
        {
            var p = OfPiece(pieceId) ?? All[0];
            PlayerPrefs.SetString(PREF, p.Id);
            PlayerPrefs.Save();
            Wear(p);
        }

        /// <summary>Follows the equipped theme reported by the archive; null leaves the worn one.</summary>
        public static void SyncPiece(string pieceId)
        {
            if (pieceId == null) return;
            if (PieceIdOf(P) == pieceId) return;
            ApplyPiece(pieceId);
        }

        static void Wear(Palette p)
        {
            if (ReferenceEquals(p, _p)) return;
            _p = p;
            UIKit.Flush();
            var h = Changed;
            if (h != null) { try { h(); } catch (Exception e) { Debug.LogWarning("[UI] theme changed hook: " + e.GetType().Name); } }
        }

        // ---- rarity ------------------------------------------------------

        /// <summary>The tier of a rarity name (any case); 0 for an unknown one.</summary>
        public static int RarityIndex(string rarity)
        {
            if (string.IsNullOrEmpty(rarity)) return 0;
            for (int i = 0; i < RARITIES.Length; i++)
                if (string.Equals(RARITIES[i], rarity, StringComparison.OrdinalIgnoreCase)) return i;
            return 0;
        }

        /// <summary>The worn palette's colour of a rarity.</summary>
        public static Color Rarity(string rarity)
        {
            var p = P;
            int i = RarityIndex(rarity);
            return p.Rar != null && i < p.Rar.Length ? p.Rar[i] : p.Gold;
        }

        // ---- backdrop ----------------------------------------------------

        /// <summary>
        /// The backdrop's vertical gradient, top (0) to bottom (1): the palette's top colour, a
        /// band of its deep tone, then its ground. Fills the arrays and gives the number of stops.
        /// </summary>
        public static int Stops(Palette p, Color[] cols, float[] at)
        {
            if (p == null) p = P;
            int n = Math.Min(3, Math.Min(cols.Length, at.Length));
            if (n <= 0) return 0;
            cols[0] = p.BgTop; at[0] = 0f;
            if (n > 1) { cols[1] = Color.Lerp(p.BgTop, p.Deep, 0.5f); at[1] = 0.45f; }
            if (n > 2) { cols[2] = p.Bg; at[2] = 1f; }
            return n;
        }

        /// <summary>The worn backdrop's colour at a height, 0 at the top of the screen and 1 at its foot.</summary>
        public static Color BackdropAt(float y01)
        {
            var cols = new Color[3]; var at = new float[3];
            int n = Stops(P, cols, at);
            y01 = Mathf.Clamp01(y01);
            for (int i = 1; i < n; i++)
                if (y01 <= at[i]) return Color.Lerp(cols[i - 1], cols[i], (y01 - at[i - 1]) / Mathf.Max(1e-5f, at[i] - at[i - 1]));
            return cols[n - 1];
        }

        /// <summary>The backdrop's grid lines for a palette.</summary>
        public static Color BackdropGrid(Palette p) { return (p ?? P).Grid; }
    }
}

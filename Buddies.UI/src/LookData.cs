namespace Buddies.UI
{
    /// <summary>
    /// The look tables <see cref="PageLooks"/>, <see cref="ChipKit"/> and the glyph kits read.
    /// <see cref="Pieces"/> carries the pieces every archive holds without the market (the built-in
    /// themes and the free music packs); the vector art (look layer sets, faces, chip skins) is not
    /// in this tree and stands as empty tables, so every swatch takes its plain fallback.
    /// </summary>
    public static class LookData
    {
        /// <summary>Seven strings a piece: id, kind, value, name, colour, glyph, palette ("#frame|#accent|#ink").</summary>
        public static readonly string[] Pieces =
        {
            "theme:blueprint", "theme", "blueprint", "BLUEPRINT", "", "", "#16314f|#2fa0f2|#39d8e0",
            "theme:pixelcore", "theme", "pixelcore", "SNOW", "", "", "#ffffff|#1a6fc0|#10202f",
            "theme:terminal", "theme", "terminal", "TERMINAL", "", "", "#06140a|#46e08a|#8dff9a",
            "theme:amber", "theme", "amber", "AMBER", "", "", "#1c1006|#ffae2e|#ffd28a",
            "music:funk", "music", "funk", "FUNK PACK", "#ff5d6c", "", "",
            "music:circuit", "music", "circuit", "CIRCUIT PACK", "#39d8e0", "", "",
        };

        /// <summary>Chip skins: id, style, centre colour.</summary>
        public static readonly string[] Chips = new string[0];

        /// <summary>Faces: the names, their 16x16 cell rectangles (x, y, w, h), and value-to-face pairs.</summary>
        public static readonly string[] FaceNames = new string[0];
        public static readonly int[][] FaceRects = new int[0][];
        public static readonly string[] FaceMap = new string[0];

        /// <summary>Look layer sets: key, layer count and start, polygon start and count, the layer and polygon tables, and re-hue records.</summary>
        public static readonly string[] SetKeys = new string[0];
        public static readonly int[] SetN = new int[0], SetAt = new int[0], SetPolyAt = new int[0], SetPolyN = new int[0];
        public static readonly float[] Layers = new float[0], Polys = new float[0], Rehue = new float[0];
    }
}

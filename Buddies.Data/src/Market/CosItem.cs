namespace Buddies.Data.Market
{
    /// <summary>One wardrobe piece: its id ("kind:val"), kind and value, name, price in bits and
    /// line of text; the accent colour, the theme palette ("bg|main|accent") and the glyph where
    /// the kind has one; its rotation ("weekly" | "monthly" | "mystery", null = always in stock);
    /// Hidden (earned, never sold) and Limited.</summary>
    public sealed class CosItem
    {
        public readonly string Id, Kind, Val, Name, Desc, Col, Pal, Glyph, Rot;
        public readonly string[] Palette;   // Pal split on '|', null without one
        public readonly int Cost;
        public readonly bool Hidden, Limited;

        public CosItem(string id, string kind, string val, string name, int cost, string desc,
                       string col, string pal, string glyph, string rot, bool hidden, bool limited)
        {
            Id = id; Kind = kind; Val = val; Name = name; Cost = cost; Desc = desc;
            Col = col; Pal = pal; Glyph = glyph; Rot = rot; Hidden = hidden; Limited = limited;
            Palette = pal != null ? pal.Split('|') : null;
        }
    }
}

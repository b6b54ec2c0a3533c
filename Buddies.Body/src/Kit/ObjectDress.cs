namespace Buddies.Body.Kit
{
    /// <summary>One dress piece: what it is, where it hangs, which palette slot colours it, and how it sits.</summary>
    public sealed class DressPiece
    {
        public string Piece;
        public string Anchor;
        public string Slot;
        public string Mesh;
        public string Unless;
        public int Tier;
        public bool Seam;
        public float Px, Py, Pz;
        public float Rx, Ry, Rz;
        public float Sx = 1f, Sy = 1f, Sz = 1f;
        public float Spin;
        public float Bob;

        public override string ToString()
        {
            // Without a Mesh the piece's own name is shown in its place.
            return Piece + "(" + (Mesh ?? Piece) + ")@" + Anchor + " LV" + Tier.ToString();
        }
    }

    /// <summary>
    /// The dress file's PALETTE — six named colours, one per slot — plus the FAMILY BUCKET the rig is filed under.
    /// </summary>
    public sealed class DressPalette
    {
        public DressRgb Body;
        public DressRgb Shade;
        public DressRgb Panel;
        public DressRgb Accent;
        public DressRgb Glow;
        public DressRgb Glow2;
        public string Bucket;

        public DressRgb Of(string slot)
        {
            // An unknown, empty or null slot name falls back to the Body colour.
            switch (slot)
            {
                case "shade": return Shade;
                case "panel": return Panel;
                case "accent": return Accent;
                case "glow": return Glow;
                case "glow2": return Glow2;
                default: return Body;
            }
        }
    }
}

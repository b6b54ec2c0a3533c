using System.Collections.Generic;

namespace Buddies.Data.Market
{
    /// <summary>A deed on the shelf: a built-in vale (it lives in code) or a published one, whose
    /// layout file ships under StreamingAssets/vale and is pinned by its md5 and byte count.</summary>
    public sealed class DeedRow
    {
        public string Id, Name, Blurb, Tint;
        public string Kind;            // authored | themed
        public string File;            // "deeds/<id>.json" or "themes/<id>.json"; "" for a built-in
        public string Kit = "base";    // the kit family it is drawn with
        public int Price;
        public string Md5 = "";
        public int Bytes;
        public string Made = "";       // the day it was published, yyyy-MM-dd
        public string MarketName, Desc;  // optional shelf name and text
        public bool BuiltIn;
    }

    /// <summary>A baked kit family: its GLB under StreamingAssets/vale/kits, pinned the same way.</summary>
    public sealed class KitRow
    {
        public string Id, Label;
        public string File;            // "kits/<id>.glb"
        public string Md5 = "";
        public int Bytes;
        public string Made = "";
    }

    /// <summary>The published catalogue (Resources/Vale/catalogue): its deeds and kit families.</summary>
    public sealed class Catalogue
    {
        public readonly List<DeedRow> Deeds = new List<DeedRow>();
        public readonly List<KitRow> Kits = new List<KitRow>();
    }
}

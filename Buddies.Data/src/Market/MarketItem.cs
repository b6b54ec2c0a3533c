namespace Buddies.Data.Market
{
    /// <summary>One shelf row: the wire token ("kind:key"), the kind it is grouped under, the name
    /// printed over it, the price in bits, the most bought at once, and its line of text.</summary>
    public sealed class MarketItem
    {
        public readonly string Item, Kind, Name, Desc;
        public readonly int Price, QtyMax;

        public MarketItem(string item, string kind, string name, int price, int qtyMax, string desc)
        {
            Item = item; Kind = kind; Name = name; Price = price; QtyMax = qtyMax; Desc = desc;
        }

        /// <summary>The token's key: "prov:meal" gives "meal".</summary>
        public string Key { get { int i = Item.IndexOf(':'); return i >= 0 ? Item.Substring(i + 1) : Item; } }
    }
}

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// A thing a buddy gave the hand and keeps the memory of: the object kind, rarity, when, the
    /// object id and the buddy's day. Craft, Mats and Hue are set for a crafted trinket.
    /// </summary>
    public sealed class Keepsake
    {
        public int Kind;
        public bool Rare;
        public long Tick;
        public int ObjId;
        public int Day;
        public int Craft;
        public int Mats;
        public int Hue;
    }
}

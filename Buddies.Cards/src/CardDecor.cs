namespace Buddies.Cards
{
    /// <summary>
    /// One Buddy card's cosmetics: frame, border, finish, the nickname,
    /// the favorite flag, and the stamp.
    /// </summary>
    public sealed class CardDecor
    {
        public readonly string Seed;
        public readonly string Frame;
        public readonly string Border;
        public readonly string Finish;
        public readonly string Nick;
        public readonly bool Fav;
        public readonly int Stamp;

        public CardDecor(string seed, string frame, string border,
                         string finish, string nick, bool fav, int stamp)
        {
            Seed = seed;
            Frame = frame;
            Border = border;
            Finish = finish;
            // A null nickname is stored as "", so Nick is never null.
            Nick = nick ?? "";
            Fav = fav;
            Stamp = stamp;
        }

        /// <summary>True when the given decoration matches this one.</summary>
        public bool Same(string frame, string border, string finish, string nick, bool fav)
        {
            // Nick is compared against nick ?? "" because the constructor stored null as "", so a
            // null and an empty nickname count as the same. Seed and Stamp are not compared at
            // all.
            return Frame == frame && Border == border && Finish == finish
                && Nick == (nick ?? "") && Fav == fav;
        }
    }
}

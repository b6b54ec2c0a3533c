namespace Buddies.Cards.Consoles
{
    /// <summary>A 64-bit finaliser: mixes every input bit into every output bit.</summary>
    internal static class LifeHash
    {
        public static ulong Fin(ulong z)
        {
            // Each xor-shift followed by an odd multiply spreads the high bits down into the low
            // ones, and the last shift spreads the product back.
            z = (z ^ z >> 30) * 13787848793156543929ul;
            z = (z ^ z >> 27) * 10723151780598845931ul;
            return z ^ z >> 31;
        }
    }
}

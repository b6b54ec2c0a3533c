/*
 * Six byte-sized tone values, numbered 0 (Coo) to 5 (Click).
 */
namespace Buddies.Body.Kit
{
    public enum Tone : byte
    {
        Coo,
        Blip,
        Bloop,
        Squeak,
        Purr,
        Click,
    }
}

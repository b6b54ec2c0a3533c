/*
 * An enum of eleven named zones; None is the zero, default value.
 */
namespace Buddies.Cards
{
    public enum BackZone
    {
        None,
        Screen,
        RailTop, RailBottom, RailLeft, RailRight,
        KeyFlip, KeyDecorate,
        Prev, Next,
        Dot,
    }
}

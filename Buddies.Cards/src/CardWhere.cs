/*
 * Six members; None comes last, so default(CardWhere) is Archive.
 */
namespace Buddies.Cards
{
    public enum CardWhere
    {
        Archive,
        Vale,
        Market,
        Capsule,
        Home,
        None,
    }
}

/*
 * Four byte-sized value kinds: float, integer, boolean and choice.
 */
namespace Buddies.Body.Kit
{
    public enum VKind : byte
    {
        Float,
        Int,
        Bool,
        Choice,
    }
}

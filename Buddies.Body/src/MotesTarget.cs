/*
 * Two target values: BuddyView (0) and Vale (1).
 */
namespace Buddies.Body
{
    public enum MotesTarget
    {
        BuddyView,
        Vale,
    }
}

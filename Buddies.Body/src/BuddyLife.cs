/*
 * pairs a buddy's trait tree with its body detail record
 */
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;

namespace Buddies.Body
{
    public sealed class BuddyLife
    {
        public TraitTree Tree;
        public BuddyDetail Detail;
    }
}

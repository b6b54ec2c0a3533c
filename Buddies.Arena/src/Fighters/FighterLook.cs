using Buddies.Body;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;

namespace Buddies.Arena.Fighters
{
    /// <summary>One Buddy's look for a fight: a trait tree plus its body, carrying
    /// an optional form pick (Form >= 0).</summary>
    public sealed class FighterLook
    {
        /// <summary>
        /// Trait tree that, together with Detail, gives the fighter the same look as elsewhere.
        /// </summary>
        public TraitTree Tree;
        public BuddyDetail Detail;
        /// <summary>Form pick, or -1 for the default body.</summary>
        public int Form = -1;
    }
}

namespace Buddies.Cards.Looks
{
    /// <summary>Which layers to draw.</summary>
    public enum LookPart
    {
        /// <summary>Both layers.</summary>
        All,
        /// <summary>
        /// Only the base layer.
        /// </summary>
        Base,
        Fx,
    }
}

namespace Buddies.Cards.Codex
{
    /// <summary>What a block in a chapter is, and what the game draws with it.</summary>
    public enum CodexKind
    {
        /// <summary>
        /// The text kinds are joined from consecutive lines until a blank line or marker.
        /// </summary>
        Paragraph,
        Bullet,
        Aside,
        Link,

        /// <summary>{list:NAME} -- rows the game reads out of the play data itself.</summary>
        List,

        /// <summary>
        /// '>short', '>tip' or '>careful' then TEXT -- a paragraph with a call
        /// (CodexCall).
        /// </summary>
        Callout,
    }

    /// <summary>A tip ('tip'), a caution ('careful') or neither ('short').</summary>
    public enum CodexCall : byte
    {
        /// <summary>
        /// Cast from the CallWords index; order must match.
        /// </summary>
        Short,
        Tip,
        Careful,
    }
}

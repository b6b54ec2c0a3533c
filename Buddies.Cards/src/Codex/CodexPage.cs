namespace Buddies.Cards.Codex
{
    /// <summary>The two pages of the codex.</summary>
    public enum CodexPage { Contents, Chapter }
}

/*
 * Three members; Popped comes first, so it is the default value.
 */
namespace Buddies.Cards.Codex
{
    public enum CodexBack
    {
        Popped,
        Contents,
        Close,
    }
}

/*
 * Nineteen item kinds stored in one byte each; Gap is zero, so a cleared value reads as Gap.
 */
namespace Buddies.Cards.Codex
{
    public enum CodexItemKind : byte
    {
        Gap,
        ChapterHead,
        SectionHead,
        Paragraph,
        Bullet,
        Aside,
        Link,
        ListHead,
        ListRow,
        Message,
        ContentsRow,
        ResultsHead,
        ResultRow,
        Cover,
        Chips,
        Callout,
        End,
        Group,
        Continue,
    }
}

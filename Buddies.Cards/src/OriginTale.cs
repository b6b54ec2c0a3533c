/*
 * Plain data for an origin story: text lines, kinded place lines, a caption and a frame.
 */
namespace Buddies.Cards
{
    public sealed class OriginLine
    {
        public byte Kind;
        public string Text = "";
    }

    public sealed class OriginTale
    {
        public string[] Story;
        public OriginLine[] Where;
        public string KeyCaption = "";
        public string Frame = "";
    }
}

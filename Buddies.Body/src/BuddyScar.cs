/*
 * Plain data for one mark: a part index, texture coordinates, size, Healed count, kind code, knit
 * factor, plus four kind constants.
 */
namespace Buddies.Body
{
    public struct BuddyScar
    {
        public int Part;
        public int TexU;
        public int TexV;
        public float Size;
        public long Healed;
        public int Kind;
        public float Knit;

        public const int SCAR = 0;
        public const int CRACK = 1;
        public const int SCORCH = 2;
        public const int BREAK = 3;
    }
}

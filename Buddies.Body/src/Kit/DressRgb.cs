/*
 * Colour triple; the dress code fills each channel in 0 to 1.
 */
namespace Buddies.Body.Kit
{
    public struct DressRgb
    {
        public float R;
        public float G;
        public float B;
    }
}

namespace Buddies.Cards.Art
{
    using Buddies.Cards;

    /// <summary>
    /// Where a painter puts its triangles.
    /// </summary>
    public interface ITriSink
    {
        /// <summary>
        /// One triangle: for each of its three corners a position and a colour with
        /// its alpha.
        /// </summary>
        void Tri(
            float x0, float y0, float r0, float g0, float b0, float a0,
            float x1, float y1, float r1, float g1, float b1, float a1,
            float x2, float y2, float r2, float g2, float b2, float a2);
    }
}

namespace Buddies.Habitat.Kit
{
    /// <summary>
    /// What a channel is cut as: a width, a depth, and its end links.
    /// </summary>
    public sealed class GroundChannel
    {
        /// X,Z pairs around the course.
        public double[] Pts = new double[0];
        public double W = 2.0;
        public double Depth = 1.0;
        /// <summary>
        /// A value of -1 means that end has no link.
        /// </summary>
        public int From = -1, To = -1;
        public int FordAt = -1;
        public int Liq;
        public double FordRise;
        /// <summary>
        /// A trailing odd value in Pts is ignored, and a null array counts as no points.
        /// </summary>
        public int N { get { return Pts == null ? 0 : Pts.Length / 2; } }
    }
}

using Buddies.Body.Print;

namespace Buddies.Evolution.View.Form {
    /// <summary>
    /// One prim of an <see cref="EvoBodyLayout"/>: a unit shape (0 sphere, else an
    /// <see cref="EvoBodyLayout.MeshOf"/> mesh) scaled by Sx, Sy, Sz along the axes X, Y, Z
    /// and centred on C, in rig units. Mat picks the material slot, Fur the fur channel
    /// (0 bare), Seed the shape's own dice.
    /// </summary>
    public sealed class EvoPrim {
        public string Name;
        public int Shape, Mat, Fur, Seed;
        public V3 C, X, Y, Z;
        public double Sx, Sy, Sz;

        /// <summary>The prim's map from its unit shape, as the three rows of an affine
        /// transform: each axis scaled by its semi-axis in the columns, the centre last.</summary>
        public double[] Map() {
            return new double[] {
                X.x * Sx, Y.x * Sy, Z.x * Sz, C.x,
                X.y * Sx, Y.y * Sy, Z.y * Sz, C.y,
                X.z * Sx, Y.z * Sy, Z.z * Sz, C.z };
        }
    }
}

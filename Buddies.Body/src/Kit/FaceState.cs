using System;

#nullable enable
namespace Buddies.Body.Kit
{
    /// <summary>
    /// The live face: a position along each of the <see cref="Chan.FaceCount"/>
    /// named axes, one float per axis.
    /// </summary>
    public sealed class FaceState
    {
        /// <summary>
        /// Only face axes are stored, so indexing with a body axis (FaceCount or above) throws.
        /// </summary>
        public readonly float[] V = new float[Chan.FaceCount];

        public float this[A a]
        {
            get => V[(int)(byte)a];
            set => V[(int)(byte)a] = value;
        }

        /// <summary>Zero every axis.</summary>
        public void Clear() => Array.Clear(V, 0, Chan.FaceCount);

        /// <summary>
        /// Copies values, not the array, so the two states stay independent afterwards.
        /// </summary>
        public void CopyFrom(FaceState o) => Array.Copy(o.V, V, Chan.FaceCount);

        /// <summary>Clamp every axis to its range.</summary>
        public void Clamp()
        {
            for (int i = 0; i < Chan.FaceCount; i++) V[i] = Chan.Clamp((A)(byte)i, V[i]);
        }

        public bool SameAs(FaceState o)
        {
            // Exact float equality: a NaN on any axis makes two states never the same, even a
            // state compared with itself.
            for (int i = 0; i < Chan.FaceCount; i++) if (V[i] != o.V[i]) return false;
            return true;
        }
    }
}

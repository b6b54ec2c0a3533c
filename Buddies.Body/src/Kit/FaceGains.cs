#nullable enable
namespace Buddies.Body.Kit
{
    /// <summary>
    /// How much of each part of a face the rig wants, passed to <see cref="FaceMix" />.
    /// </summary>
    public struct FaceGains
    {
        /// <summary>One whole-expression strength, multiplied into the part gains below.
        /// <c>0</c> sends every part to rest.</summary>
        public float Amount;
        /// <summary>
        /// Body has no group in FaceMix's face loop; it is read elsewhere. BigMouth only scales the
        /// overshoot past the resting caps.
        /// </summary>
        public float Mouth, Eyes, Brows, Blush, Tears, Sweat, Body, BigMouth;

        /// <summary>All ones: a "this rig means it fully" default.</summary>
        public static readonly FaceGains One = new FaceGains
        {
            Amount = 1, Mouth = 1, Eyes = 1, Brows = 1, Blush = 1, Tears = 1, Sweat = 1, Body = 1, BigMouth = 1
        };
    }
}

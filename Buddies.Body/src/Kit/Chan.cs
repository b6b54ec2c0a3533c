#nullable enable
namespace Buddies.Body.Kit
{
    /// <summary>
    /// The parameter axes. One flat byte index per axis, face first, each with a range and a
    /// readable name. The frame (<see cref="ActFrame"/>) and the live face (<see cref="FaceState"/>)
    /// use the same indexing.
    /// </summary>
    public static class Chan
    {
        /// <summary>The face axes occupy <c>[0, FaceCount)</c>.</summary>
        public const int FaceCount = 31;

        /// <summary>Count of valid parameter channel indices: <c>0 .. Count-1</c>.</summary>
        public const int Count = 66;

        /// <summary>
        /// Number of body axes, which occupy <c>[FaceCount, Count)</c>: lean, pitch/roll/yaw,
        /// squash/stretch, the hop, the arm axes and the like.
        /// </summary>
        public const int BodyCount = 35;

        /// <summary>Per channel lower bound. Indexed by the flat value.</summary>
        public static readonly float[] Min;
        /// <summary>Per channel upper bound. Indexed by the flat value.</summary>
        public static readonly float[] Max;

        /// <summary>Readable axis names for logs and tooling (indexed by A.* value).</summary>
        public static readonly string[] Names;

        static Chan()
        {
            // All three arrays are sized Count so any valid flat index can be read without a
            // bounds check per axis.
            Min = new float[Count];
            Max = new float[Count];
            Names = new string[Count];

            // Default every channel to the centred +-1 range, then widen or pin the ones that
            // want their own band.
            for (int i = 0; i < Count; i++)
            {
                // The cast through byte assumes every index below Count is a defined A value; an
                // undefined one prints as its number.
                Names[i] = ((A)(byte)i).ToString();
                Min[i] = -1f;
                Max[i] = 1f;
            }

            // Face.
            R(A.Smile, -1.0f, 1.6f);
            // Axes that only grow from zero get a zero floor so a negative value can never reach
            // the rig.
            R(A.Open, 0.0f, 1.0f);
            R(A.Wide, -0.5f, 1.0f);
            R(A.Wobble, 0.0f, 1.0f);
            R(A.Round, 0.0f, 1.0f);
            R(A.Square, 0.0f, 1.0f);
            R(A.Teeth, 0.0f, 1.0f);
            R(A.Grit, 0.0f, 1.0f);
            R(A.Tongue, 0.0f, 1.0f);
            R(A.Cat, 0.0f, 1.0f);
            R(A.Lower, 0.0f, 1.0f);
            R(A.Squeeze, 0.0f, 1.0f);
            R(A.Pupil, -0.6f, 0.6f);
            R(A.Shine, 0.0f, 1.0f);
            R(A.Shake, 0.0f, 1.0f);
            R(A.LookK, 0.0f, 1.0f);
            R(A.BrowKnit, 0.0f, 1.0f);
            R(A.Blush, 0.0f, 1.5f);
            R(A.Puff, 0.0f, 1.0f);
            R(A.Tears, 0.0f, 1.0f);
            R(A.Sweat, 0.0f, 1.0f);

            // Body.
            R(A.Lean, -0.6f, 0.6f);
            R(A.HeadTilt, -0.6f, 0.6f);
            R(A.HeadDrop, -0.4f, 0.6f);
            R(A.Crouch, -0.1f, 0.7f);
            R(A.Squash, -0.25f, 0.35f);
            R(A.EarDroop, -1f, 1f);
            R(A.EarPerk, -1f, 1f);
            R(A.ArmRaise, 0.0f, 1.2f);
            R(A.ArmTuck, 0.0f, 1.0f);
            R(A.Hop, 0.0f, 1.4f);
            R(A.ChestUp, -0.1f, 0.25f);
            R(A.HeadPitch, -0.7f, 0.7f);
            R(A.HeadYaw, -0.9f, 0.9f);
            R(A.HeadRoll, -0.6f, 0.6f);
            R(A.Up, -0.2f, 1.2f);

            // Total body: rotations in degrees, flips included, and stretch.
            R(A.Pitch, -360f, 360f);
            R(A.Roll, -360f, 360f);
            R(A.Yaw, -360f, 360f);
            R(A.Sx, -0.35f, 0.5f);
            R(A.Sy, -0.4f, 0.5f);

            // A narrow cap: at most 0.06 of tremble reaches the rig however large the request.
            R(A.Tremble, 0.0f, 0.06f);

            R(A.NX, -0.6f, 0.6f);
            R(A.NY, -0.6f, 0.9f);
            R(A.NZ, -0.4f, 0.8f);
            R(A.NK, 0.0f, 1.0f);
            R(A.NH, 0.0f, 1.0f);
            R(A.FX, -0.6f, 0.6f);
            R(A.FY, -0.6f, 0.9f);
            R(A.FZ, -0.4f, 0.8f);
            R(A.FK, 0.0f, 1.0f);
            R(A.FH, 0.0f, 1.0f);

            // Tail.
            R(A.TailWag, 0.0f, 3.0f);
            R(A.TailRate, 0.0f, 10.0f);

            // Per-ear axes.
            R(A.EarL, -1f, 1.2f);
            R(A.EarR, -1f, 1.2f);
        }

        /// <summary>
        /// R writes into Min and Max, so it must only run after both arrays exist in the static
        /// constructor.
        /// </summary>
        private static void R(A a, float lo, float hi) { Min[(int)(byte)a] = lo; Max[(int)(byte)a] = hi; }

        /// <summary>True for the face axes (<c>[0, FaceCount)</c>).</summary>
        public static bool IsFace(A a) => (byte)a < FaceCount;

        /// <summary>Clamp <paramref name="v" /> to this channel's range. A NaN is returned unchanged.</summary>
        public static float Clamp(A a, float v)
        {
            int i = (byte)a;
            // Both comparisons are false for NaN, which is why a NaN falls through to the return
            // unchanged.
            if (v < Min[i]) return Min[i];
            if (v > Max[i]) return Max[i];
            return v;
        }

        /// <summary>
        /// The mirror of a channel across the vertical line: sided axes flip their sign and the
        /// two ears swap. Every other channel maps to itself.
        /// </summary>
        public static void Mirror(int ch, out int to, out float sign)
        {
            to = ch;
            sign = 1f;
            switch ((A)(byte)ch)
            {
                case A.Skew:
                case A.Wink:
                case A.LookX:
                case A.BrowAsym:
                case A.HeadTilt:
                case A.HeadYaw:
                case A.HeadRoll:
                case A.Roll:
                case A.Yaw:
                    sign = -1f;
                    break;
                case A.EarL:
                    // The two ears swap indices here rather than flipping sign; 65 is taken as
                    // EarR and 64 as EarL, so renumbering either breaks the mirror.
                    to = 65;
                    break;
                case A.EarR:
                    to = 64;
                    break;
            }
        }
    }
}

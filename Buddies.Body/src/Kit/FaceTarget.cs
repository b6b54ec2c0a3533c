using System;

#nullable enable
namespace Buddies.Body.Kit
{
    /// <summary>
    /// A named face: a sparse set of (<see cref="A" />, value) pairs.
    /// </summary>
    public sealed class FaceTarget
    {
        public readonly string Name;
        public readonly A[] Ch;
        public readonly float[] V;

        /// <summary>Registry id. -1 until registered. Filled by FaceRegistry.Register.</summary>
        public int Id { get; internal set; } = -1;

        /// <summary>
        /// Each channel at most once, only face channels (<c>[0, <see cref="Chan.FaceCount"/>)</c>),
        /// with finite values. Anything wrong throws at load. The range is not checked here;
        /// that is left to the clamp.
        /// </summary>
        public FaceTarget(string name, A[] ch, float[] v)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("FaceTarget: a target needs a name");
            if (ch == null || v == null || ch.Length != v.Length)
                throw new ArgumentException("FaceTarget '" + name + "': the channels and the values differ in length");
            for (int i = 0; i < ch.Length; i++)
            {
                if (!Chan.IsFace(ch[i]))
                    throw new ArgumentException("FaceTarget '" + name + "': " + ch[i] + " is not a face channel");
                // Quadratic duplicate scan, cheap because a target holds at most FaceCount
                // channels.
                for (int j = 0; j < i; j++)
                    if (ch[j] == ch[i])
                        throw new ArgumentException("FaceTarget '" + name + "': " + ch[i] + " is listed twice");
                if (float.IsNaN(v[i]) || float.IsInfinity(v[i]))
                    throw new ArgumentException("FaceTarget '" + name + "': " + ch[i] + " is not a finite value");
            }
            Name = name;
            // Cloning the inputs means later edits to the caller's arrays cannot change a
            // validated target.
            Ch = (A[])ch.Clone();
            V = (float[])v.Clone();
        }

        /// <summary>
        /// Authoring shorthand: <c>FaceTarget.Of("shy", (A.Blush, .85f), (A.Shake, .35f))</c>.
        /// </summary>
        public static FaceTarget Of(string name, params (A ch, float v)[] pairs)
        {
            // A null params array becomes an empty target, which is valid and writes nothing.
            if (pairs == null) pairs = new (A, float)[0];
            var ch = new A[pairs.Length];
            var v = new float[pairs.Length];
            for (int i = 0; i < pairs.Length; i++) { ch[i] = pairs[i].ch; v[i] = pairs[i].v; }
            return new FaceTarget(name, ch, v);
        }

        /// <summary>True when this target writes the channel.</summary>
        public bool Has(A a)
        {
            for (int i = 0; i < Ch.Length; i++) if (Ch[i] == a) return true;
            return false;
        }

        /// <summary>What this target writes for a channel, or <paramref name="orElse" /> when it does not.</summary>
        public float ValueOf(A a, float orElse)
        {
            for (int i = 0; i < Ch.Length; i++) if (Ch[i] == a) return V[i];
            return orElse;
        }

        /// <summary>Overwrite the channels this target writes.</summary>
        public void ApplyTo(FaceState s)
        {
            float[] m = s.V;
            for (int i = 0; i < Ch.Length; i++) m[(int)(byte)Ch[i]] = V[i];
        }

        /// <summary>
        /// Ease toward this target by a weight in [0,1] (the intensity of an emotion).
        /// A weight that is not above 0 does nothing; above 1 counts as 1.
        /// </summary>
        public void BlendInto(FaceState s, float w)
        {
            // Written as !(w > 0) so a NaN weight is also rejected.
            if (!(w > 0f)) return;
            if (w > 1f) w = 1f;
            float[] m = s.V;
            for (int i = 0; i < Ch.Length; i++)
            {
                int k = (int)(byte)Ch[i];
                // With w = 0.5, a channel at 0 heading for 0.8 moves to 0.4 this call.
                m[k] += (V[i] - m[k]) * w;
            }
        }
    }
}

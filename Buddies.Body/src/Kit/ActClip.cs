using System;

namespace Buddies.Body.Kit
{
    /// <summary>One action: a set of channel tracks, an end behaviour, duration and fades, and named
    /// events.</summary>
    public sealed class ActClip
    {
        public string Id;
        public float Dur = 1.0f;
        public ActEnd End = ActEnd.OneShot;
        public float FadeIn = 0.10f;
        public float FadeOut = 0.18f;
        public ActTrack[] Tracks = Array.Empty<ActTrack>();
        public ActEvent[] Events = Array.Empty<ActEvent>();

        /// <summary>Derived by Seal: true iff every track drives a face channel.
        /// Big = a wide/open key rises above its rest threshold.</summary>
        public bool FaceOnly;
        public bool Big;

        /// <summary>
        /// Recomputes FaceOnly and Big from the current Tracks, so call it again after changing
        /// them. It returns this so it can be chained. With no tracks, FaceOnly is true and Big is
        /// false.
        /// </summary>
        public ActClip Seal()
        {
            bool face = true; bool big = false;
            for (int i = 0; i < Tracks.Length; i++)
            {
                ActTrack t = Tracks[i];
                if (!Chan.IsFace(t.Ch)) face = false;
                if (t.Ch == A.Wide || t.Ch == A.Open)
                    for (int k = 0; k < t.Keys.Length; k++)
                        if ((t.Ch == A.Wide && t.Keys[k].V > FaceRules.RestWide) || (t.Ch == A.Open && t.Keys[k].V > FaceRules.RestOpen)) big = true;
            }
            FaceOnly = face; Big = big;
            return this;
        }

        /// <summary>
        /// The first event with a matching name wins. A missing name returns the fallback, which is
        /// -1 by default.
        /// </summary>
        public float EventT(string name, float fallback = -1f)
        {
            for (int i = 0; i < Events.Length; i++) if (Events[i].Name == name) return Events[i].T;
            return fallback;
        }

        /// <summary>Piecewise sample of one track at phase p∈[0,1] (clamps outside the keys).</summary>
        public static float SampleTrack(ActTrack tr, float p)
        {
            ActKey[] k = tr.Keys;
            // An empty track contributes 0 rather than throwing.
            if (k.Length == 0) return 0f;
            if (p <= k[0].T) return k[0].V;
            if (p >= k[k.Length - 1].T) return k[k.Length - 1].V;
            int i = 1;
            while (i < k.Length - 1 && k[i].T < p) i++;
            // Keeps coincident keys from dividing by zero.
            float span = Math.Max(1e-5f, k[i].T - k[i - 1].T);
            float u = (p - k[i - 1].T) / span;
            // The ease comes from the destination key. Example: keys (0,0) and (1,1) with Linear
            // give 0.25 at p=0.25.
            return k[i - 1].V + (k[i].V - k[i - 1].V) * ActEases.Apply(k[i].E, u);
        }

        /// <summary>Sample this clip at phase p and write into the frame, weighted by w and the
        /// per-clip gain, through the L↔R mirror when asked. Loop clips wrap; others clamp.
        /// Weight 0 is a no-op.</summary>
        public void SampleInto(ActFrame f, float p, float w, float gain, bool mirror)
        {
            if (w <= 0f) return;
            // Wraps into [0,1): 1.25 becomes 0.25 and -0.25 becomes 0.75.
            if (End == ActEnd.Loop) p -= (float)Math.Floor(p);
            else p = p < 0f ? 0f : (p > 1f ? 1f : p);
            for (int ti = 0; ti < Tracks.Length; ti++)
            {
                ActTrack tr = Tracks[ti];
                float v = SampleTrack(tr, p);
                int comp = (byte)tr.Ch; float sign = 1f;
                // Mirroring may move the value to another component and flip its sign.
                if (mirror) Chan.Mirror(comp, out comp, out sign);
                v *= sign;
                if (tr.Add)
                {
                    // Component 48 always adds at full strength, ignoring gain.
                    float g = (comp == 48) ? 1f : gain;
                    f.Add[comp] += v * w * g;
                }
                else
                {
                    // Gain scales the distance from rest. Component 0 rests at 1, others at 0.
                    // Example: v=0.6 with gain 0.5 gives 0.8 on component 0 and 0.3 elsewhere.
                    float rest = (comp == 0) ? 1f : 0f;
                    float tv = FaceRules.IsClosure(comp, v) ? v : (rest + (v - rest) * gain);
                    // The blend weight is capped at 1 so the lerp cannot overshoot; the additive
                    // path is not capped.
                    float wt = w > 1f ? 1f : w;
                    f.P[comp] = f.P[comp] * (1f - wt) + tv * wt;
                    f.W[comp] = f.W[comp] * (1f - wt) + wt;
                }
            }
        }
    }

    /// <summary>The packed control frame a clip writes into.</summary>
    public sealed class ActFrame
    {
        /// <summary>
        /// Every channel byte used as an index must be below 66.
        /// </summary>
        public readonly float[] P = new float[66];
        public readonly float[] W = new float[66];
        public readonly float[] Add = new float[66];

        public void Clear() { Array.Clear(P, 0, P.Length); Array.Clear(W, 0, W.Length); Array.Clear(Add, 0, Add.Length); }
        public float Body(A a) { return Add[(byte)a]; }
        /// <summary>f = below(1−W) + P + Add.</summary>
        public float Over(A a, float below) { int c = (byte)a; return below * (1f - W[c]) + P[c] + Add[c]; }
        public bool AnyBody()
        {
            // Only Add at indices 31 and up counts; P and W are ignored.
            for (int a = 31; a < 66; a++) if (Add[a] != 0f) return true;
            return false;
        }
    }
}

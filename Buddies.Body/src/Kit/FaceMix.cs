using System;

#nullable enable
namespace Buddies.Body.Kit
{
    /// <summary>
    /// The face mixer: eases <see cref="Mood"/> toward a target over all 31 face
    /// axes with per-channel response rates, then applies the per-part gains
    /// to the output after easing, so toggling a part stays a short fade
    /// instead of restarting its ease.
    /// </summary>
    public sealed class FaceMix
    {
        /// <summary>
        /// These values index _g and are stored in Group, so they must stay in the range 0 to
        /// Groups-1.
        /// </summary>
        public const int GMouth = 0, GEyes = 1, GBrows = 2, GBlush = 3, GTears = 4, GSweat = 5;
        public const int Groups = 6;

        /// <summary>A frame is never stepped further than this, which keeps a long stall
        /// from teleporting the face.</summary>
        public const float MaxDt = 0.1f;

        /// <summary>The eased face, moving toward the target each frame.</summary>
        public readonly FaceState Mood = new FaceState();

        /// <summary>What composing produced last: the face actually drawn.</summary>
        public readonly FaceState Out = new FaceState();

        /// <summary>Per-channel response rate in 1/s.</summary>
        public readonly float[] Rate = new float[Chan.FaceCount];

        /// <summary>Speed multiplier over every <see cref="Rate"/>. 1 keeps the rates as they are,
        /// 0 freezes the face on its current pose, and anything non-finite or negative is treated as 1.</summary>
        public float Tempo = 1f;

        private readonly float[] _g = new float[Groups];

        /// <summary>The default response rate for a channel, what a new rig starts from.</summary>
        public static float DefaultRate(A a) => a switch
        {
            A.Pupil => 6f,
            A.Shine => 3f,
            A.Shake => 20f,
            A.LookX or A.LookY or A.LookK => 8f,
            A.Blush => 1.6f,
            A.Puff => 5f,
            A.Tears => 0.8f,
            A.Sweat => 1.2f,
            _ => (byte)a <= 10 ? 12f
                 : (byte)a <= 22 ? 16f
                 : (byte)a <= 26 ? 9f
                 : 10f,
        };

        public FaceMix()
        {
            ResetRates();
            // Both states start at rest, so the first Compose eases from rest rather than from all
            // zeros.
            ToRest(Mood);
            ToRest(Out);
        }

        /// <summary>Reset every rate to its default.</summary>
        public void ResetRates()
        {
            for (int i = 0; i < Rate.Length; i++) Rate[i] = DefaultRate((A)(byte)i);
        }

        /// <summary>Set a rest face in place.</summary>
        public static void ToRest(FaceState s) => Array.Copy(Rest, s.V, Chan.FaceCount);

        /// <summary>
        /// Put <see cref="Mood"/> on a pose at once, without easing: the target clamped
        /// to each channel's range (rest where it is null or NaN), then the resting rule.
        /// </summary>
        public void Snap(FaceState? target)
        {
            float[] m = Mood.V;
            float[] lo = Chan.Min, hi = Chan.Max;
            float[]? t = target != null ? target.V : null;
            for (int i = 0; i < Chan.FaceCount; i++)
            {
                float v = t != null ? t[i] : Rest[i];
                if (float.IsNaN(v)) v = Rest[i];
                // A target value far out of range snaps to the edge, not to rest; only NaN goes to
                // rest.
                m[i] = v < lo[i] ? lo[i] : (v > hi[i] ? hi[i] : v);
            }
            RestingRule(m);
        }

        /// <summary>
        /// One display frame: ease <see cref="Mood" /> toward <paramref name="target" />
        /// (or toward rest when null), apply the resting rule (see <see cref="RestingRule" />),
        /// then <paramref name="f" />'s overrides, the big-mouth gain and the part gains,
        /// and clamp the result into <see cref="Out"/>.
        /// </summary>
        public void Compose(float dt, FaceState? target, ActFrame? f, FaceGains g)
        {
            // A negative or NaN dt means no time passed; a long frame is stepped at most MaxDt.
            if (!(dt > 0f)) dt = 0f;
            else if (dt > MaxDt) dt = MaxDt;
            float tempo = Tempo;
            // The test also catches NaN, because a NaN fails >= 0.
            if (!(tempo >= 0f) || float.IsInfinity(tempo)) tempo = 1f;
            float[] m = Mood.V, o = Out.V, rest = Rest, lo = Chan.Min, hi = Chan.Max, rt = Rate;
            float[]? tgt = target != null ? target.V : null;
            // One exponential per distinct rate: neighbouring channels mostly share a rate, so
            // the last result is reused while the rate stays the same.
            float seed = float.NaN, amt = 0f;
            for (int i = 0; i < Chan.FaceCount; i++)
            {
                float goal = tgt != null ? tgt[i] : rest[i];
                if (float.IsNaN(goal)) goal = rest[i];
                else goal = goal < lo[i] ? lo[i] : (goal > hi[i] ? hi[i] : goal);
                float mood = m[i];
                if (float.IsNaN(mood)) mood = rest[i];
                else mood = mood < lo[i] ? lo[i] : (mood > hi[i] ? hi[i] : mood);
                float speed = rt[i] * tempo;   // the channel's rate, times the tempo, per second
                // Frame-rate independent easing: at rate 12 and dt 0.1, amt = 1 - e^-1.2 ≈ 0.70 of
                // the gap closes this frame.
                if (speed != seed) { seed = speed; amt = speed > 0f && dt > 0f ? (float)(1.0 - Math.Exp(-(double)dt * speed)) : 0f; }
                mood += (goal - mood) * amt;
                m[i] = mood < lo[i] ? lo[i] : (mood > hi[i] ? hi[i] : mood);
            }
            // The caps apply to Mood, so later overrides can still push channels 1 and 2 past them
            // in Out.
            RestingRule(m);

            if (f != null)
            {
                for (int i = 0; i < Chan.FaceCount; i++) o[i] = f.Over((A)(byte)i, m[i]);
            }
            else Array.Copy(m, o, Chan.FaceCount);

            // A big-mouth gain below 1 scales how far channels 2 and 1 reach past the resting caps.
            float big = g.BigMouth;
            if (float.IsNaN(big) || float.IsInfinity(big)) big = 1f;
            if (big < 1f)
            {
                if (big < 0f) big = 0f;
                // With big 0.5 and channel 2 at 0.52, it becomes 0.12 + 0.4 × 0.5 = 0.32.
                if (o[2] > 0.12f) o[2] = 0.12f + (o[2] - 0.12f) * big;
                if (o[1] > 0.3f) o[1] = 0.3f + (o[1] - 0.3f) * big;
            }

            float amount = Gain(g.Amount);
            _g[GMouth] = amount * Gain(g.Mouth);
            _g[GEyes] = amount * Gain(g.Eyes);
            _g[GBrows] = amount * Gain(g.Brows);
            _g[GBlush] = amount * Gain(g.Blush);
            _g[GTears] = amount * Gain(g.Tears);
            _g[GSweat] = amount * Gain(g.Sweat);
            byte[] group = Group;
            // Channel 0 is saved before the gains so the guard below can see its pre-gain value.
            float mouthIn = o[0];
            for (int i = 0; i < Chan.FaceCount; i++)
            {
                float gi = _g[group[i]];
                if (gi == 1f || FaceRules.IsClosure(i, o[i])) continue; // a gain of 1 changes nothing; closures stay as they are
                // Scaling around rest, not zero: a gain of 0 sends the channel to its rest value.
                o[i] = rest[i] + (o[i] - rest[i]) * gi;
            }
            // Pulling channel 0 toward its rest may not lift it past 0.3 when it started at or below that.
            if (mouthIn <= 0.3f && o[0] > 0.3f) o[0] = Math.Max(mouthIn, 0.3f);

            // The closing clamps: a NaN falls to rest.
            for (int i = 0; i < Chan.FaceCount; i++)
            {
                float x = o[i];
                if (float.IsNaN(x)) x = rest[i];
                o[i] = x < lo[i] ? lo[i] : (x > hi[i] ? hi[i] : x);
            }
        }

        /// <summary>Scale the body-side axes of a frame's additive layer by a gain.
        /// A gain of 1 or NaN, or a null frame, leaves it alone.</summary>
        public static void BodyGain(ActFrame? f, float gain)
        {
            if (f == null || gain == 1f || float.IsNaN(gain)) return;
            float[] bd = f.Add;
            // Only the additive layer's body slots are scaled; face slots and overrides are left
            // as they are.
            for (int i = Chan.FaceCount; i < Chan.Count; i++) bd[i] *= gain;
        }

        /// <summary>
        /// The resting rule: channel 2 never above 0.12 and channel 1 never above 0.3.
        /// </summary>
        static void RestingRule(float[] m)
        {
            if (m[2] > 0.12f) m[2] = 0.12f;
            if (m[1] > 0.3f) m[1] = 0.3f;
        }

        /// <summary>A part gain: negative values become 0, and a NaN or infinity
        /// is the default (1).</summary>
        static float Gain(float x)
        {
            if (float.IsNaN(x) || float.IsInfinity(x)) return 1f;
            return x < 0f ? 0f : x;
        }

        /// <summary>The resting face.</summary>
        public static readonly float[] Rest = MakeRest();

        /// <summary>Channel index to composition group (mouth, eyes, brows, blush, tears, sweat):
        /// which gain the composed value answers to.</summary>
        public static readonly byte[] Group = MakeGroups();

        static float[] MakeRest()
        {
            // Sized Count although only the first FaceCount entries are read, so indexing by any
            // channel stays in range.
            float[] r = new float[Chan.Count];
            // Only channel 0 rests away from zero; every other axis rests at 0.
            r[0] = 1f;
            return r;
        }

        static byte[] MakeGroups()
        {
            byte[] g = new byte[Chan.FaceCount];
            for (int i = 0; i < Chan.FaceCount; i++)
            {
                A a = (A)(byte)i;
                // Puff sits past index 10 but answers to the mouth gain; unlisted channels above
                // 26 fall back to mouth as well.
                if (i <= 10 || a == A.Puff) g[i] = GMouth;
                else if (i <= 22) g[i] = GEyes;
                else if (i <= 26) g[i] = GBrows;
                else if (a == A.Blush) g[i] = GBlush;
                else if (a == A.Tears) g[i] = GTears;
                else if (a == A.Sweat) g[i] = GSweat;
                else g[i] = GMouth;
            }
            return g;
        }
    }
}

using System;
using System.Collections.Generic;

namespace Buddies.Arena.Kit
{
    // Keyframe timeline sampler for moves. Clips add their sampled values into a frame, and
    // flavours add displayed motion on top.

    /// <summary>One keyed value on a channel.</summary>
    public struct Key
    {
        public float T;
        public float V;
        public Ease E;
        public Key(float t, float v, Ease e = Ease.InOutQuad)
        {
            T = t;
            V = v;
            E = e;
        }
    }

    /// <summary>Ordered key group applied by a choreography.</summary>
    public sealed class Track
    {
        public readonly Ch Ch;
        public readonly Key[] Keys;
        public Track(Ch ch, Key[] keys)
        {
            Ch = ch;
            Keys = keys;
        }
    }

    /// <summary>Named sample point between zero and one.</summary>
    public struct ChoreoEvent
    {
        public string Name;
        public float T;
        public ChoreoEvent(string n, float t)
        {
            Name = n;
            T = t;
        }
    }

    /// <summary>Procedural pose timeline; the host reads the sampled ChoreoFrame.</summary>
    public sealed class Choreo
    {
        public string Id;
        public float Dur;
        public bool Loop;
        public Track[] Tracks;
        public ChoreoEvent[] Events;
        /// <summary>Sample time of a named event inside one play (0..1), or the fallback when not
        /// declared.</summary>
        public float EventT(string name, float fallback = -1f)
        {
            if (Events != null)
                for (int i = 0; i < Events.Length; i++) if (Events[i].Name == name) return Events[i].T;
            return fallback;
        }
        /// <summary>True when the named event is declared on this choreography; otherwise false.</summary>
        public bool HasEvent(string name) { return EventT(name, -9f) > -9f; }
        /// <summary>
        /// Add one clip's pose at p (0..1) into `into`. `weight` scales the whole clip for
        /// the mixer's fades. Each segment eases by its end key's ease.
        /// </summary>
        public void SampleAdd(float p, ChoreoFrame into, float weight = 1f)
        {
            // A looping clip wraps into 0..1: 1.25 becomes 0.25 and -0.25 becomes 0.75. A one-shot
            // clip clamps instead.
            if (Loop) p -= (float)Math.Floor(p);
            else p = p < 0f ? 0f : (p > 1f ? 1f : p);
            for (int i = 0; i < Tracks.Length; i++)
            {
                Track tr = Tracks[i];
                Key[] k = tr.Keys;
                // A track with no keys adds nothing.
                if (k.Length == 0) continue;
                float v;
                // Before the first key or after the last key, the value holds flat.
                if (p <= k[0].T) v = k[0].V;
                else if (p >= k[k.Length - 1].T) v = k[k.Length - 1].V;
                else
                {
                    int s = 1;
                    while (s < k.Length - 1 && k[s].T < p) s++;
                    // Keys sharing a time would otherwise divide by zero.
                    float span = Math.Max(1e-5f, k[s].T - k[s - 1].T);
                    float u = (p - k[s - 1].T) / span;
                    // The segment eases by its end key. For example, keys (0,0) and (0.5,10) at
                    // p=0.25 with InOutQuad give u=0.5, so v=5.
                    v = k[s - 1].V + (k[s].V - k[s - 1].V) * Eases.Apply(k[s].E, u);
                }
                // Adds rather than sets, so the caller must Clear the frame before the first clip
                // of each frame.
                into.V[(int)tr.Ch] += v * weight;
            }
        }
    }

    /// <summary>One frame accumulated by clips and flavours.</summary>
    public sealed class ChoreoFrame
    {
        /// <summary>
        /// Every Ch value cast to an int must be below 35.
        /// </summary>
        public readonly float[] V = new float[35];
        public void Clear() { Array.Clear(V, 0, V.Length); }
        public float this[Ch c] { get { return V[(int)c]; } set { V[(int)c] = value; } }
    }

    /// <summary>Ease curves applied per key segment.</summary>
    public static class Eases
    {
        public static float Apply(Ease e, float u)
        {
            switch (e)
            {
                case Ease.Linear: return u;
                case Ease.InQuad: return u * u;
                case Ease.OutQuad: return 1f - (1f - u) * (1f - u);
                case Ease.InOutQuad:
                    // Both halves meet at u=0.5 with a value of 0.5.
                    return u < 0.5f ? 2f * u * u : 1f - (-2f * u + 2f) * (-2f * u + 2f) / 2f;
                case Ease.OutCubic: float o = 1f - u; return 1f - o * o * o;
                case Ease.InCubic: return u * u * u;
                // Overshoots past 1 near the end and settles at exactly 1 when u=1.
                case Ease.OutBack:
                    float c1 = 1.70158f, t = u - 1f;
                    return 1f + (c1 + 1f) * t * t * t + c1 * t * t;
                case Ease.InBack:
                    float c2 = 1.70158f;
                    return (c2 + 1f) * u * u * u - c2 * u * u;
                case Ease.OutElastic:
                    // The endpoints are pinned, because the formula only approaches them.
                    if (u <= 0f) return 0f; if (u >= 1f) return 1f;
                    return (float)(Math.Pow(2.0, -10f * u) * Math.Sin((u * 10f - 0.75) * (2.0 * Math.PI / 3.0))
                                   + 1.0);
                // Holds the start value for the whole segment and jumps only when u=1.
                case Ease.Step: return u < 1f ? 0f : 1f;
                default: return u;
            }
        }

        /// <summary>Sine-hump envelope: 0 outside (a,b), 1 at the middle; the "squash then bounce"
        /// flavours are built from two of these.</summary>
        public static float Env(float p, float a, float b)
        {
            // Peaks halfway through the window. For example, Env(0.14, 0, 0.28) = 1.
            return (p > a && p < b) ? (float)Math.Sin(Math.PI * (p - a) / (b - a)) : 0f;
        }
    }

    /// <summary>
    /// Displayed-motion flavour added over an authored move clip. Unknown values add nothing, and
    /// all envelopes return to zero at both ends of the clip.
    /// </summary>
    public static class Flavour
    {
        public const int None = 0,
            Overshoot = 4,
            DoublePump = 5,
            Corkscrew = 6;
        /// <summary>
        /// Converts the flavour's translation amounts to 1/60 scale. Rotation amounts are added
        /// unscaled.
        /// </summary>
        const float U = 1f / 60f;

        public static void AddTo(int v, float p, ChoreoFrame f)
        {
            switch (v)
            {
                case Overshoot:
                    f[Ch.Fwd] += (-6f * Eases.Env(p, 0f, 0.28f) + 8f * Eases.Env(p, 0.55f, 1f)) * U * 0.9f;
                    f[Ch.Up] += (-3f * Eases.Env(p, 0f, 0.25f) + 4f * Eases.Env(p, 0.6f, 1f)) * U;
                    f[Ch.Pitch] += -5f * Eases.Env(p, 0f, 0.3f) + 7f * Eases.Env(p, 0.6f, 1f);
                    f[Ch.Sy] += -0.05f * Eases.Env(p, 0f, 0.3f);
                    break;
                case DoublePump:
                    // Two full sine cycles per clip, faded in and out by the envelope.
                    float sn = (float)Math.Sin(4f * Math.PI * p) * Eases.Env(p, 0.05f, 0.95f);
                    f[Ch.Fwd] += 6f * sn * U;
                    f[Ch.Pitch] += 5f * sn;
                    f[Ch.Sx] += 0.05f * Math.Abs(sn);
                    break;
                case Corkscrew:
                    f[Ch.Pitch] += 16f * (float)Math.Sin(2f * Math.PI * p) * Eases.Env(p, 0f, 0.85f);
                    f[Ch.Yaw] += 38f * (float)Math.Sin(2f * Math.PI * p) * Eases.Env(p, 0f, 0.85f);
                    f[Ch.Sy] += -0.09f * Eases.Env(p, 0.25f, 0.8f);
                    f[Ch.Sx] += 0.07f * Eases.Env(p, 0.25f, 0.8f);
                    f[Ch.Up] += 5f * Eases.Env(p, 0.35f, 0.95f) * U;
                    break;
            }
        }
    }

    /// <summary>
    /// Variation picker: rolls among named variants but never plays the same one twice in a row for
    /// a key; a fixed seed gives the same sequence.
    /// </summary>
    public sealed class VarPicker
    {
        private readonly System.Random _r;
        private readonly Dictionary<string, int> _last = new Dictionary<string, int>();
        public VarPicker(int seed)
        {
            _r = new System.Random(seed);
        }

        public int Next(string key, int n)
        {
            // With one or no variants, 0 is returned without drawing a number or recording it.
            if (n <= 1) return 0;
            int i = _r.Next(n);
            int prev;
            // The offset runs from 1 to n-1, so a repeat always moves to a different variant. For
            // example, with n=3 and prev=1, the result is 0 or 2.
            if (_last.TryGetValue(key, out prev) && i == prev) i = (i + 1 + _r.Next(n - 1)) % n;
            _last[key] = i;
            return i;
        }
    }

    /// <summary>Keyframe authoring shorthand -- keys read as a table.</summary>
    public static class C
    {
        public static Key K(float t, float v, Ease e = Ease.InOutQuad)
        {
            return new Key(t, v, e);
        }

        public static Track T(Ch ch, params Key[] keys)
        {
            return new Track(ch, keys);
        }
        public static ChoreoEvent Ev(string n, float t = 1f)
        {
            return new ChoreoEvent(n, t);
        }
        public static Choreo Clip(string id, float dur, Track[] tracks, params ChoreoEvent[] events)
        {
            // A null event list is stored as empty, so EventT always scans safely.
            return new Choreo { Id = id, Dur = dur, Loop = false, Tracks = tracks, Events = events ?? new ChoreoEvent[0] };
        }

        public static Choreo Loop(string id, float dur, params Track[] tracks)
        {
            return new Choreo { Id = id, Dur = dur, Loop = true, Tracks = tracks, Events = new ChoreoEvent[0] };
        }

        public static Track[] Tr(params Track[] t)
        {
            return t;
        }
    }
}

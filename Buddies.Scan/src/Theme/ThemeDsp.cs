using System;

namespace Buddies.Scan.Theme
{
    // Every RANDOM value is drawn from an explicit integer seed, and doubles appear only while
    // samples are computed. A double should never feed a choice between two musical alternatives.

    public struct ThemeRng
    {
        uint _s;
        /// <summary>
        /// A zero state would keep xorshift at zero forever, so zero is replaced with a fixed
        /// nonzero seed.
        /// </summary>
        public ThemeRng(uint seed) { _s = seed == 0 ? 0x9E3779B9u : seed; }

        public uint Next()
        {
            uint x = _s;
            // Xorshift32 with shifts 13, 17 and 5; a nonzero state never becomes zero.
            x ^= x << 13; x ^= x >> 17; x ^= x << 5;
            _s = x;
            return x;
        }

        /// <summary>[0, 1). This is RENDER randomness (a noise sample's amplitude, a
        /// click's jitter). Choice randomness must use Next().</summary>
        public double Value() => (Next() >> 8) * (1.0 / 16777216.0);
        public double Signed() => Value() * 2 - 1;
    }

    public static class ThemeDsp
    {
        public const int Rate = 48000;

        /// <summary>dB to amplitude. Render math only.</summary>
        public static double Db(double db) => db <= -90 ? 0 : Math.Pow(10, db / 20);

        /// <summary>Render math only.</summary>
        public static double MidiHz(double midi) => 440.0 * Math.Pow(2, (midi - 69.0) / 12.0);

        // ── band-limited geometry ─────────────────────────────────────────
        //
        // PolyBLEP corrects the discontinuities per cycle (saw step, pulse edges). The triangle
        // has corners but no steps and is left naive.

        /// <summary>One PolyBLEP residual. <paramref name="t"/> is the wrap-normalized
        /// phase in [0,1); <paramref name="dt"/> is the per-sample phase increment.</summary>
        static double Blep(double t, double dt)
        {
            if (t < dt)
            {
                // Just after the wrap: t becomes 0..1 within one sample, and the residual goes
                // from -1 to 0.
                t /= dt;
                return t + t - t * t - 1.0;
            }
            if (t > 1.0 - dt)
            {
                // Just before the wrap: t becomes -1..0, and the residual goes from 0 to +1.
                t = (t - 1.0) / dt;
                return t * t + t + t + 1.0;
            }
            return 0.0;
        }

        public static double Osc(int wave, double ph, double dt, double w)
        {
            switch (wave)
            {
                case 1: // triangle: -1 at 0, +1 at 0.5
                    return ph < 0.5 ? 4.0 * ph - 1.0 : 3.0 - 4.0 * ph;
                case 2: // saw
                    return 2.0 * ph - 1.0 - Blep(ph, dt);
                case 3: // pulse of width w
                {
                    // Rising edge at phase 0 and falling edge at w each get a residual; p2
                    // re-wraps the phase to the falling edge.
                    double v = (ph < w ? 1.0 : -1.0) + Blep(ph, dt);
                    double p2 = ph - w; if (p2 < 0) p2 += 1.0;
                    return v - Blep(p2, dt);
                }
                default:
                    return Math.Sin(2.0 * Math.PI * ph);
            }
        }

        /// <summary>Piecewise envelope: a smoothstep attack (anti-click), then an exponential
        /// decay with the given time constant, faded out over the last 6 ms. Hard-stops at
        /// <paramref name="dur"/> so the voice frees itself — there is no release tail to forget about.</summary>
        public static double Env(double t, double attack, double tau, double dur)
        {
            if (t < 0 || t >= dur) return 0.0;
            // Attack at or below 10 microseconds is taken as an instant onset.
            double a = attack > 1e-5 ? Math.Min(1.0, t / attack) : 1.0;
            a = a * a * (3.0 - 2.0 * a); // smoothstep: continuous in value AND slope at the peak
            // Decay starts at the attack peak; tau is floored at 0.1 ms to avoid dividing by zero.
            double d = t <= attack ? 1.0 : Math.Exp(-(t - attack) / Math.Max(1e-4, tau));
            // Ramps to zero over the last 6 ms; a dur under 6 ms is scaled from the start.
            double end = (dur - t) < 0.006 ? (dur - t) / 0.006 : 1.0; // tail hand-off only
            return a * d * end;
        }

        /// <summary>Waveshaper drive: tanh saturation normalized so the output stays bounded.</summary>
        public static double Soft(double x, double drive)
        {
            if (drive <= 1e-3) return x;
            double g = 1.0 + drive * 4.0;
            // Divided by tanh(g) so an input of 1 maps to exactly 1 at any drive.
            return Math.Tanh(x * g) / Math.Tanh(g);
        }
    }

    public struct Svf
    {
        double _ic1, _ic2;

        /// <summary>Topology-preserving state-variable filter. <paramref name="cutoff"/> in Hz,
        /// <paramref name="q"/> >= 0.5. mode: 0 lp, 1 bp, >=2 hp.</summary>
        public double Run(double x, double cutoff, double q, int mode)
        {
            // Clamped to 20 Hz..21.6 kHz; tan grows without bound as the cutoff nears Nyquist.
            cutoff = Math.Max(20.0, Math.Min(cutoff, ThemeDsp.Rate * 0.45));
            double g = Math.Tan(Math.PI * cutoff / ThemeDsp.Rate);
            // Damping k is 1/q, so q is floored at 0.5 and k never exceeds 2.
            double k = 1.0 / Math.Max(0.5, q);
            double a1 = 1.0 / (1.0 + g * (g + k));
            double a2 = g * a1;
            double a3 = g * a2;
            double v3 = x - _ic2;
            double v1 = a1 * _ic1 + a2 * v3;
            double v2 = _ic2 + a2 * _ic1 + a3 * v3;
            // Trapezoidal integrator state update; the state persists per instance, so each voice
            // needs its own Svf.
            _ic1 = 2 * v1 - _ic1;
            _ic2 = 2 * v2 - _ic2;
            if (mode == 0) return v2;
            if (mode == 1) return v1;
            return x - k * v1 - v2;
        }
    }

    public sealed class ThemeRoom
    {
        // Freeverb base lengths at 44.1 kHz, scaled to 48 kHz, with the stereo spread
        // between channels (this is what makes it wide without a second reverb).
        static readonly int[] CL = { 1116, 1188, 1277, 1356 };
        static readonly int[] AL = { 556, 441 };
        const int SPREAD = 23;

        readonly double _fb, _damp;
        readonly double[][] _cb;
        readonly double[][] _ab;
        readonly int[] _ci, _ai;
        readonly double[] _cf;

        public ThemeRoom(double size, double decay, double damp)
        {
            // Size scales all delay lengths, floored at 0.2; comb 1116 at size 1 becomes 1214
            // samples.
            double scale = (ThemeDsp.Rate / 44100.0) * Math.Max(0.2, size);
            _cb = new double[8][]; _ci = new int[8]; _cf = new double[8];
            _ab = new double[4][]; _ai = new int[4];
            for (int s = 0; s < 2; s++)
            {
                for (int c = 0; c < 4; c++)
                    _cb[s * 4 + c] = new double[Math.Max(8, (int)((CL[c] + s * SPREAD) * scale))];
                for (int a = 0; a < 2; a++)
                    _ab[s * 2 + a] = new double[Math.Max(8, (int)((AL[a] + s * SPREAD) * scale))];
            }
            // Comb feedback stays in 0.70..0.98, so the tail always decays.
            _fb = 0.70 + 0.28 * Math.Max(0, Math.Min(1, decay));
            _damp = 0.05 + 0.6 * Math.Max(0, Math.Min(1, damp));
        }

        /// <summary>One mono-in, stereo-out tail. State persists across calls, so the
        /// reverb decays on its own after the dry voices have stopped.</summary>
        public void Run(double x, out double l, out double r)
        {
            l = Side(0, x);
            r = Side(1, x);
        }

        double Side(int s, double x)
        {
            double acc = 0;
            for (int c = 0; c < 4; c++)
            {
                int n = s * 4 + c;
                var b = _cb[n]; int i = _ci[n];
                double o = b[i];
                // One-pole lowpass in the feedback loop: higher damp dulls the highs faster.
                _cf[n] = o * (1.0 - _damp) + _cf[n] * _damp;
                b[i] = x + _cf[n] * _fb;
                _ci[n] = (i + 1 == b.Length) ? 0 : i + 1;
                acc += o;
            }
            acc *= 0.25;
            for (int a = 0; a < 2; a++)
            {
                int n = s * 2 + a;
                var b = _ab[n]; int i = _ai[n];
                double buf = b[i];
                // Allpass with fixed gain 0.5, run in series after the averaged combs.
                double o = -acc + buf;
                b[i] = acc + buf * 0.5;
                _ai[n] = (i + 1 == b.Length) ? 0 : i + 1;
                acc = o;
            }
            return acc;
        }
    }

    public static class Role
    {
        public const int TONE = 0, ACCENT = 1, BODY = 2, AIR = 3, GRIT = 4;
        public static readonly string[] NAMES = { "TONE", "ACCENT", "BODY", "AIR", "GRIT" };
    }
}

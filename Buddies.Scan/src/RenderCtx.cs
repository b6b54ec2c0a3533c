/*
 * Synthesizes voices sample by sample into four fixed-length buffers, a dry stereo pair and a send
 * stereo pair. Tone, Chord and Pad all go through EmitOsc, Noise runs its own filtered loop, and
 * both paths end in AccumulateVoice, which adds into the buffers rather than overwriting them.
 * Frames outside zero to Cap are dropped, so voices are clipped at either edge. Because every
 * noise burst draws from one seeded Rng, its output depends on the seed and on the order of calls.
 */
using System;

namespace Buddies.Scan
{
    /// <summary>Offline render target for synthesized sounds: tones, noise, chords and
    /// pads are mixed into stereo dry and send buffers, with one random stream shared
    /// by every voice rendered into this context.</summary>
    internal sealed class RenderCtx
    {
        /// <summary>
        /// Cap is the buffer length in frames, and every write index is checked against it.
        /// </summary>
        public readonly int SampleRate, Cap;
        public readonly Random Rng;
        public readonly double[] DryL, DryR, SendL, SendR;
        public RenderCtx(int sampleRate, int capFrames, int seed)
        { SampleRate = sampleRate; Cap = capFrames; Rng = new Random(seed);
          DryL = new double[capFrames]; DryR = new double[capFrames];
          SendL = new double[capFrames]; SendR = new double[capFrames]; }
        public double R() { return Rng.NextDouble(); }

        public void Tone(double t0, string type, double f0, double? f1 = null, double dur = 0.12,
            double? gain = null, double? pan = null, double? send = null, double? detune = null)
        { EmitOsc(t0, type, f0, f1, dur, gain ?? 0.25, 0.005, dur, pan, send, detune ?? 0); }
        public void Noise(double t0, double? freq = null, string filter = null, double dur = 0.1,
            double? gain = null, double? pan = null, double? send = null)
        {
            double g = gain ?? 0.2, f = freq ?? 2000;
            // Times convert to frames by rounding; for example, t0 = 0.5 at 44100 Hz starts at
            // frame 22050.
            int i0 = (int)Math.Round(t0 * SampleRate), n = (int)Math.Round(dur * SampleRate);
            if (n <= 0) return;
            var flt = new Biquad(filter ?? "highpass", f, SampleRate, 1);
            for (int i = 0; i < n; i++)
            {
                // Frames before zero are skipped before a random value is drawn, so they consume
                // no Rng values and never reach the filter.
                int k = i0 + i; if (k < 0) continue; if (k >= Cap) break;
                double raw = Rng.NextDouble() * 2 - 1;
                double filt = flt.Process(raw);
                double env = DspCore.DecayOnlyEnvelope((double)i / SampleRate, g, dur);
                double mono = filt * env;
                AccumulateVoice(k, mono, pan, send);
            }
        }
        public void Chord(double t0, double[] freqs, string type = null, double dur = 0.18, double gain = 0.16)
        { for (int k = 0; k < freqs.Length; k++)
            Tone(t0 + k * 0.045, type ?? "square", freqs[k], null, dur, gain, null, 0.18); }
        // pad: each frequency as a pair of voices detuned -6 and +6 cents.
        public void Pad(double t0, double[] freqs, double dur = 1.6, double? gain = null,
            double atk = 0.25, double? send = null, string type = null)
        {
            double g = gain ?? 0.05, sd = send ?? 0.4;
            string tp = type ?? "triangle";
            foreach (var f in freqs)
            { EmitOsc(t0, tp, f, null, 0, g, atk, dur, null, sd, -6);
              // Each voice gets the full gain g, so each pitch sums two detuned copies.
              EmitOsc(t0, tp, f, null, 0, g, atk, dur, null, sd, +6); }
        }

        // The oscillator phase accumulates in double precision.
        private void EmitOsc(double t0, string type, double f0, double? f1, double freqRampDur,
            double peak, double attack, double decayEnd, double? pan, double? send, double detuneCents)
        {
            int i0 = (int)Math.Round(t0 * SampleRate), n = (int)Math.Round(decayEnd * SampleRate);
            if (n <= 0) return;
            double mult = DspCore.CentsToRatio(detuneCents);
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                int k = i0 + i;
                double t = (double)i / SampleRate;
                double hz = DspCore.FreqAt(t, f0, f1, freqRampDur) * mult;
                double dph = hz / SampleRate;          // per-sample phase increment
                double w = DspCore.Wave(type, phase, dph);
                // The phase is kept in [0, 1) by dropping its whole part.
                phase += dph; phase -= Math.Floor(phase);
                // Phase still advances on skipped frames, so a voice starting before zero keeps
                // its phase.
                if (k >= 0 && k < Cap)
                {
                    double env = DspCore.AttackDecayEnvelope(t, peak, attack, decayEnd);
                    double mono = w * env;
                    AccumulateVoice(k, mono, pan, send);
                }
            }
        }

        private void AccumulateVoice(int n, double mono, double? pan, double? send)
        {
            double L, Rr;
            if (pan != null) Pan.MonoToStereo(pan.Value, mono, out L, out Rr);
            else { L = mono; Rr = mono; }
            DryL[n] += L; DryR[n] += Rr;
            // The send takes the already-panned signal scaled by the send amount; a null or zero
            // send adds nothing.
            if (send != null && send.Value != 0)
            { SendL[n] += L * send.Value; SendR[n] += Rr * send.Value; }
        }
    }
}

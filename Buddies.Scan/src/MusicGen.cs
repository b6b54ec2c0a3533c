/*
 * Generates looping procedural chiptune music for an audio callback. Each Fill first runs an
 * eighth-note step sequencer up to the end of the requested window, claiming voices from a fixed
 * 64-slot pool and stamping them with absolute start and end samples. It then renders every active
 * voice into shared dry and send buffers, passes the send through the echo network, and finishes
 * with a bus lowpass, a fixed chorus delay, master gain and a hard clip. The mode sets tempo,
 * root, scale, drum patterns and density, and the pack layers waveforms, swing, chord progression
 * and pattern overrides on top. One absolute sample counter ties sequencer and voices together,
 * and one seeded Random feeds both noise samples and musical choices.
 */
using System;
using System.Collections.Generic;
using Buddies.Net;
using Buddies.UI;

namespace Buddies.Scan
{
    /// <summary>
    /// The Live Band — procedural chiptune music. A 64-voice polyphonic synth on the same
    /// oscillator + ADSR + biquad-filter vocabulary as the SFX, with a master FX chain.
    /// </summary>
    /// <remarks>
    /// The music is <b>RENDER-PULLED SAMPLE CLOCKED</b>: the audio thread calls
    /// <see cref="Fill"/> with an exact frame count and the sequencer keys off
    /// <c>_sampleClock += frames</c>, so scheduling resolution is one frame.
    /// Voices are <b>inline fields</b> held in a fixed pool.
    /// </remarks>
    public sealed class MusicGen
    {
        /// <summary>
        /// Pool size cap: when every slot is active, FindFreeSlot returns null and the new note is
        /// silently dropped rather than stealing an older voice.
        /// </summary>
        const int MaxVoices = 64;

        // Bus / master levels.
        const double MusicBus = 0.30;
        const double Master = 0.9;
        const double ChorusWet = 0.24;
        const double ChorusSeconds = 0.012;
        const double SnareSend = 0.6833333333333333;

        /// <summary>
        /// Keyed by the name the Mode setter accepts; filled once in the static constructor and
        /// only read afterwards.
        /// </summary>
        static readonly Dictionary<string, ModeDef> Modes;
        static readonly Dictionary<string, PackDef> Packs;

        readonly int _sampleRate;
        readonly System.Random _rng;

        // Voice pool.
        readonly Voice[] _voices;
        /// <summary>
        /// Round-robin start for the free-slot search, left just past the last slot handed out so
        /// reuse spreads across the pool.
        /// </summary>
        int _scanPtr;

        // Bus FX.
        readonly EchoNetwork _space;
        readonly Biquad _busLpL, _busLpR;
        /// <summary>
        /// Fixed-length delay lines with no modulation: a sample read at _chorusIdx was written
        /// exactly one buffer length earlier.
        /// </summary>
        readonly double[] _chorusL;
        readonly double[] _chorusR;
        int _chorusIdx;

        /// <summary>
        /// Absolute frame index of the first frame the next Fill will render; RenderVoiceInto adds
        /// the in-window offset to it.
        /// </summary>
        long _sampleClock;
        /// <summary>
        /// Absolute frame at which the next sequencer step is due; starts at 0, so the first Fill
        /// schedules step 0 at frame 0.
        /// </summary>
        long _nextEventSample;
        /// <summary>
        /// Count of steps scheduled so far; step % 8 gives the eighth-note position in the bar and
        /// step / 8 the bar number.
        /// </summary>
        long _step;

        /// <summary>
        /// Defaults used until the setters are called; both must be keys of their tables for Fill
        /// to find them directly.
        /// </summary>
        string _mode = "menu";
        string _pack = "funk";
        float _intensity = 1f;

        // Dry/send/wet scratch, grown to the largest frame count requested.
        double[] _dryL = new double[0], _dryR = new double[0];
        double[] _sendL = new double[0], _sendR = new double[0];
        double[] _wetL = new double[0], _wetR = new double[0];

        static MusicGen()
        {
            Modes = new Dictionary<string, ModeDef>
            {
                { "boot", new ModeDef { Bpm = 100, Root = 60, Scale = new[] { 0, 2, 4, 7, 9, 12 },
                    Kick = new[] { 1, 0, 0, 0, 1, 0, 0, 0 }, Hat = new[] { 0, 0, 1, 0, 0, 0, 1, 0 },
                    Lead = 0.15, Density = 0.4 } },
                { "menu", new ModeDef { Bpm = 116, Root = 60, Scale = new[] { 0, 2, 4, 5, 7, 9, 11, 12 },
                    Kick = new[] { 1, 0, 0, 0, 1, 0, 0, 0 }, Hat = new[] { 0, 1, 0, 1, 0, 1, 0, 1 },
                    Lead = 0.35, Density = 0.55 } },
                { "scan", new ModeDef { Bpm = 126, Root = 62, Scale = new[] { 0, 2, 4, 7, 9, 12 },
                    Kick = new[] { 1, 0, 1, 0, 1, 0, 1, 0 }, Hat = new[] { 1, 1, 1, 1, 1, 1, 1, 1 },
                    Lead = 0.5, Density = 0.65 } },
                { "battle", new ModeDef { Bpm = 140, Root = 60, Scale = new[] { 0, 2, 4, 7, 9, 11, 12 },
                    Kick = new[] { 1, 0, 1, 1, 1, 0, 1, 0 }, Hat = new[] { 1, 1, 1, 1, 1, 1, 1, 1 },
                    Lead = 0.6, Density = 0.8 } },
                { "victory", new ModeDef { Bpm = 152, Root = 64, Scale = new[] { 0, 4, 7, 11, 12, 16 },
                    Kick = new[] { 1, 0, 0, 1, 1, 0, 1, 0 }, Hat = new[] { 1, 1, 1, 1, 1, 1, 1, 1 },
                    Lead = 0.85, Density = 0.95 } }
            };

            Packs = MusicPacks.Table();
        }

        public MusicGen(int sampleRate, int seed)
        {
            _sampleRate = sampleRate;
            _rng = new System.Random(seed);
            _voices = new Voice[MaxVoices];
            for (int i = 0; i < MaxVoices; i++) _voices[i] = new Voice(sampleRate);
            _space = new EchoNetwork(sampleRate);
            _busLpL = new Biquad("lowpass", 4600, sampleRate, 0.5);
            _busLpR = new Biquad("lowpass", 4600, sampleRate, 0.5);
            // For example, 0.012 s at 48000 Hz rounds to 576 samples, which becomes the chorus
            // delay.
            int cap = (int)Math.Round(ChorusSeconds * sampleRate);
            _chorusL = new double[cap];
            _chorusR = new double[cap];
        }

        public string Mode
        {
            get => _mode;
            // Unknown or null names are ignored and the previous mode stays in effect.
            set { if (value != null && Modes.ContainsKey(value)) _mode = value; }
        }

        public string Pack
        {
            get => _pack;
            // Unlike Mode, an unknown or null name does not keep the old value but resets the pack
            // to "funk".
            set { _pack = value != null && Packs.ContainsKey(value) ? value : "funk"; }
        }

        public float Intensity
        {
            get => _intensity;
            // Clamped into [0.4, 1.6], so a request of 2.0 is stored as 1.6; it scales bass, sub,
            // pad, arp and lead levels but not the drums.
            set { _intensity = (float)DspCore.Clamp(value, 0.4, 1.6); }
        }

        /// <summary>
        /// Only ever enlarges, and a reallocated array starts zeroed; Fill clears the first frames
        /// entries of the dry and send buffers itself on every call.
        /// </summary>
        static void Grow(ref double[] a, int n) { if (a.Length < n) a = new double[n]; }

        /// <summary>
        /// Render exactly <paramref name="frames"/> interleaved STEREO frames of music into
        /// <paramref name="interleavedStereo"/> (floats, clipped into [−1, 1]). Called by the
        /// audio thread with the exact buffer length.
        /// </summary>
        public void Fill(float[] interleavedStereo, int frames)
        {
            Grow(ref _dryL, frames); Grow(ref _dryR, frames);
            Grow(ref _sendL, frames); Grow(ref _sendR, frames);
            Grow(ref _wetL, frames); Grow(ref _wetR, frames);
            Array.Clear(_dryL, 0, frames); Array.Clear(_dryR, 0, frames);
            Array.Clear(_sendL, 0, frames); Array.Clear(_sendR, 0, frames);

            // Exclusive end of this window in absolute frames; any step due before it is scheduled
            // now, before rendering.
            long windowEndSample = _sampleClock + frames;

            ModeDef m;
            if (!Modes.TryGetValue(_mode, out m)) m = Modes["menu"];
            PackDef pk;
            if (!Packs.TryGetValue(_pack, out pk)) pk = Packs["funk"];

            double bpm = m.Bpm * pk.BpmMul;
            // Seconds per eighth-note step: at 116 BPM with BpmMul 1, 60 / 116 / 2 ≈ 0.2586 s.
            double spb = 60.0 / bpm / 2.0; // 8th-note step
            // At 48000 Hz that is 12414 samples; the floor of one keeps the scheduling loop
            // advancing even at extreme tempos. Because it is recomputed every Fill, a mode or
            // pack change alters the spacing from the next step onward.
            long stepDurationSamples = Math.Max(1, (long)Math.Round(spb * _sampleRate));

            // Events due in this span (the sequencer keys off the sample clock).
            while (_nextEventSample < windowEndSample)
            {
                // All steps in the window are scheduled before any rendering. A step that falls
                // mid-window still sounds at its exact frame, because RenderVoiceInto skips frames
                // before a voice's StartSample.
                ScheduleStep(_nextEventSample, m, pk, spb);
                _nextEventSample += stepDurationSamples;
                _step++;
            }

            // Render all active voices into the shared dry/send scratch.
            for (int i = 0; i < MaxVoices; i++)
            {
                Voice v = _voices[i];
                if (!v.Active) continue;
                // Voices whose start lies beyond this window stay active but contribute nothing
                // until a later Fill reaches them.
                RenderVoiceInto(v, frames);
            }

            // Space + bus FX + master limiter.
            _space.Process(_sendL, _sendR, _wetL, _wetR, frames);
            for (int n = 0; n < frames; n++)
            {
                // The wet buffer is read across all frames, so _space.Process supplies every
                // sample of it for this window.
                double mixL = (_dryL[n] + _wetL[n]) * MusicBus;
                double mixR = (_dryR[n] + _wetR[n]) * MusicBus;
                double fL = _busLpL.Process(mixL);
                double fR = _busLpR.Process(mixR);
                // Reading before overwriting the same slot yields the value written one full
                // buffer length earlier, a 576-sample delay at 48000 Hz.
                double cdL = _chorusL[_chorusIdx];
                double cdR = _chorusR[_chorusIdx];
                _chorusL[_chorusIdx] = fL;
                _chorusR[_chorusIdx] = fR;
                _chorusIdx++;
                if (_chorusIdx >= _chorusL.Length) _chorusIdx = 0;
                float outL = (float)((fL + cdL * ChorusWet) * Master);
                float outR = (float)((fR + cdR * ChorusWet) * Master);
                // Hard clip per sample: an output of 1.3 is written as 1.0 and −1.2 as −1.0.
                interleavedStereo[n * 2] = outL > 1f ? 1f : (outL < -1f ? -1f : outL);
                interleavedStereo[n * 2 + 1] = outR > 1f ? 1f : (outR < -1f ? -1f : outR);
            }

            // Advanced only after rendering, because RenderVoiceInto computes absolute frames from
            // the old value.
            _sampleClock = windowEndSample;
        }

        /// <summary>
        /// MIDI note number to hertz in equal temperament: 69 gives 440 Hz, 60 about 261.63 Hz, 48
        /// about 130.81 Hz.
        /// </summary>
        static double Note(int n) { return 440.0 * Math.Pow(2.0, (n - 69) / 12.0); }

        /// <summary>
        /// Envelope at t seconds from note start. DecayEnd is measured from the start, not from the
        /// end of the attack, and 0.001 serves as the near-silent floor at both ends of the
        /// exponential ramps.
        /// </summary>
        static double Env(double t, double peak, double attack, double decayEnd)
        {
            if (attack > 0.0)
            {
                if (t <= 0.0) return 0.001;
                if (t < attack) return DspCore.ExpRamp(0.001, peak, t, attack);
            }
            else if (t <= 0.0) return peak;
            if (t < decayEnd)
                return DspCore.ExpRamp(peak, 0.001, Math.Max(0.0, t - attack),
                    Math.Max(1e-6, decayEnd - attack));
            return 0.001;
        }

        /// <summary>
        /// Renders one voice for the current window, mixing equally into left and right so all
        /// voices are mono. Noise voices draw from the same _rng as the sequencer, so the arp and
        /// lead choices depend on how many noise samples were drawn before each Fill.
        /// </summary>
        void RenderVoiceInto(Voice v, int frames)
        {
            for (int n = 0; n < frames; n++)
            {
                long absSample = _sampleClock + n;
                if (absSample < v.StartSample) continue;
                if (absSample >= v.EndSample)
                {
                    // A voice frees its slot as soon as it reaches EndSample, which makes it
                    // available to the next Fill's spawns.
                    v.Active = false;
                    break;
                }
                double t = (absSample - v.StartSample) / (double)_sampleRate;
                double src;
                if (v.Kind == 2) // noise
                {
                    double nz = _rng.NextDouble() * 2 - 1;
                    src = v.Filter.Process(nz);
                }
                else
                {
                    // Only kick voices (Kind 3) sweep frequency, from Freq toward Freq2 over
                    // RampDur seconds; the other kinds hold a constant pitch.
                    double f = v.Kind == 3 ? DspCore.FreqAt(t, v.Freq, v.Freq2, v.RampDur) : v.Freq;
                    double inc = f * v.DetuneRatio / _sampleRate;
                    src = DspCore.Wave(v.Wave, v.Phase, inc);
                    v.Phase += inc;
                    // Keeps phase in [0, 1) as a cycle fraction, so it does not grow without bound
                    // over long notes.
                    v.Phase -= Math.Floor(v.Phase);
                    if (v.Kind == 1) src = v.Filter.Process(src);
                }
                // The same enveloped sample feeds the dry mix and, scaled by Send, the echo send.
                double e = src * Env(t, v.Peak, v.Attack, v.DecayEnd);
                _dryL[n] += e;
                _dryR[n] += e;
                if (v.Send > 0.0)
                {
                    double s = e * v.Send;
                    _sendL[n] += s;
                    _sendR[n] += s;
                }
            }
        }

        /// <summary>
        /// Returns null when all 64 slots are active; callers then skip the note.
        /// </summary>
        Voice FindFreeSlot()
        {
            for (int k = 0; k < MaxVoices; k++)
            {
                int idx = (_scanPtr + k) % MaxVoices;
                if (!_voices[idx].Active)
                {
                    _scanPtr = (idx + 1) % MaxVoices;
                    return _voices[idx];
                }
            }
            return null;
        }

        void SpawnOsc(long start, string wave, double freq, double peak, double attack,
            double decaySeconds, double detuneCents = 0, double send = 0)
        {
            Voice v = FindFreeSlot();
            if (v == null) return;
            v.Active = true;
            v.Kind = 0;
            v.Wave = wave;
            v.StartSample = start;
            // Voice lifetime equals the decay time: 0.16 s at 48000 Hz ends 7680 frames after
            // start.
            v.EndSample = start + (long)Math.Round(decaySeconds * _sampleRate);
            v.Phase = 0;
            v.Freq = freq;
            v.DetuneRatio = DspCore.CentsToRatio(detuneCents);
            v.Peak = peak;
            v.Attack = attack;
            v.DecayEnd = decaySeconds;
            v.Send = send;
        }

        void SpawnOscFiltered(long start, string wave, double freq, double peak, double attack,
            double decaySeconds, double lowpassHz)
        {
            Voice v = FindFreeSlot();
            if (v == null) return;
            v.Active = true;
            v.Kind = 1; // osc-filtered
            v.Wave = wave;
            v.StartSample = start;
            v.EndSample = start + (long)Math.Round(decaySeconds * _sampleRate);
            v.Phase = 0;
            v.Freq = freq;
            v.DetuneRatio = 1;
            v.Peak = peak;
            v.Attack = attack;
            v.DecayEnd = decaySeconds;
            v.Send = 0;
            // The pooled Biquad is reconfigured and reset on every spawn because the same instance
            // is reused across different notes.
            v.Filter.Configure("lowpass", lowpassHz, _sampleRate, 1.0);
            v.Filter.Reset();
        }

        void SpawnNoise(long start, string filterType, double filterFreq, double filterQ,
            double peak, double decaySeconds, double send = 0)
        {
            Voice v = FindFreeSlot();
            if (v == null) return;
            v.Active = true;
            v.Kind = 2; // noise
            v.StartSample = start;
            v.EndSample = start + (long)Math.Round(decaySeconds * _sampleRate);
            v.Peak = peak;
            // Zero attack makes Env start at full peak, giving drums an instant onset.
            v.Attack = 0;
            v.DecayEnd = decaySeconds;
            v.Send = send;
            v.Filter.Configure(filterType, filterFreq, _sampleRate, filterQ);
            v.Filter.Reset();
        }

        void SpawnKick(long start, string wave, double f0, double f1, double rampDur,
            double peak, double decaySeconds)
        {
            Voice v = FindFreeSlot();
            if (v == null) return;
            v.Active = true;
            v.Kind = 3; // kick
            v.Wave = wave;
            v.StartSample = start;
            v.EndSample = start + (long)Math.Round(decaySeconds * _sampleRate);
            v.Phase = 0;
            v.Freq = f0;
            v.Freq2 = f1;
            v.RampDur = rampDur;
            v.DetuneRatio = 1;
            v.Peak = peak;
            v.Attack = 0;
            v.DecayEnd = decaySeconds;
            v.Send = 0;
        }

        void ScheduleStep(long stepStartSample, ModeDef m, PackDef pk, double spb)
        {
            // Eight eighth-note steps per bar; beat is the position within the bar.
            int beat = (int)(_step % 8);
            // Swing: the off-beat arrives late by swing × one step.
            long when = stepStartSample + (pk.Swing > 0 && beat % 2 == 1
                ? (long)Math.Round(spb * pk.Swing * _sampleRate) : 0L);
            int section = (int)(_step / 8); // vamp position, advances one bar per section
            // Prog advances one entry per bar and wraps: with a progression of {0, 5, 7}, bar 4
            // uses 4 % 3 = 1, a shift of 5 semitones.
            int bassShift = pk.Prog != null && pk.Prog.Length > 0 ? pk.Prog[section % pk.Prog.Length] : 0;
            int[] scale = pk.Scale != null ? pk.Scale : m.Scale;
            int shift = pk.ScaleShift;
            double density = m.Density * pk.Density;
            float intensity = _intensity;

            // Patterns are indexed by beat 0 to 7, so any pack override needs at least eight
            // entries.
            int[] kickPattern = pk.Kick != null ? pk.Kick : m.Kick;
            int[] hatPattern = pk.Hat != null ? pk.Hat : m.Hat;
            int snareAt = pk.SnareAt ?? 4;

            // Kick
            if (kickPattern[beat] == 1)
                SpawnKick(when, "sine", 150, 45, 0.12, 0.5, 0.16);

            // Hat (highpass-filtered noise tick)
            if (hatPattern[beat] == 1)
                SpawnNoise(when, "highpass", 7000, 1, 0.10, 0.03, 0);

            // Snare / clap (bandpass-filtered noise crack) — density-gated so mid/low don't crash.
            if (beat == snareAt && m.Density >= 0.6)
                SpawnNoise(when, "bandpass", 1800, 0.7, 0.12, 0.14, SnareSend);

            // Bass — the per-pack pattern, a lowpass pluck.
            bool bassOn = pk.BassPat != null ? pk.BassPat[beat] != 0 : (beat % 2 == 0);
            if (bassOn)
            {
                // Walking bass takes a scale degree per step folded into one octave: with scale
                // {0,2,4,7,9,12} at step 11, index 5 gives 12 % 12 = 0.
                int bassOffset = pk.BassWalk ? (scale[(int)(_step % scale.Length)] % 12) : 0;
                // One octave below the mode root: root 60 with no shifts gives note 48, about
                // 130.81 Hz.
                int bassNote = m.Root - 12 + shift + bassShift + bassOffset;
                SpawnOscFiltered(when, pk.Bass, Note(bassNote), 0.22 * intensity, 0.010,
                    spb * 0.9, pk.Bass == "sawtooth" ? 900 : 1600);
                // Sub-bass: bare low sine doubling the bass an octave down.
                double subAmp = Math.Min(0.34, 0.16 * intensity * pk.Sub);
                // Lasts 1.6 or 2.4 steps, so the sub rings on past the next bass note.
                SpawnOsc(when, "sine", Note(bassNote - 12), subAmp, 0.020,
                    spb * (pk.Sub >= 1.5 ? 2.4 : 1.6), 0);
            }

            // Pad — on beats 0 and 4, a staggered triad an octave up.
            if (beat == 0 || beat == 4)
            {
                // Root of the pad triad follows the current bar's progression shift like the bass
                // and arp.
                int padBase = m.Root + shift + bassShift;
                for (int v = 0; v < 3; v++)
                {
                    int interval = v == 0 ? 0 : (v == 1 ? 4 : 7);
                    // Staggers the three notes by 0, 12 and 24 ms: 0, 576 and 1152 samples at
                    // 48000 Hz.
                    long offset = (long)Math.Round(v * 0.012 * _sampleRate);
                    SpawnOsc(when + offset, pk.Pad, Note(padBase + interval + 12), 0.05 * intensity,
                        0.010, spb * 1.1, 0, 0.18);
                }
            }

            // Arp — density-gated sequencer tick.
            if (_rng.NextDouble() < density)
            {
                // Strides the scale by three per step, with odd steps an octave up: in menu's
                // 8-note scale, step 5 picks index 15 % 8 = 7, which is 12, plus 12 gives 24 above
                // the root.
                int arpNote = scale[(int)(_step * 3 % scale.Length)]
                    + (_step % 2 != 0 ? 12 : 0) + (pk.Bright > 1.4 ? 12 : 0);
                SpawnOsc(when, pk.Arp, Note(m.Root + shift + bassShift + arpNote), 0.11 * intensity,
                    0.008, spb * 0.8, 0, 0.18);
            }

            // Lead — sparse unison-detuned octave blip.
            if (m.Lead > 0 && _rng.NextDouble() < m.Lead * 0.4)
            {
                int leadNote = scale[(int)((_step * 5 + 2) % scale.Length)]
                    + 24 + (pk.Bright > 1.5 ? 12 : 0);
                double f = Note(m.Root + shift + bassShift + leadNote);
                // Two copies detuned −7 and +7 cents beat against each other to thicken the blip.
                SpawnOsc(when, pk.Lead, f, 0.05 * intensity, 0.006, spb * 0.7, -7, 0.4);
                SpawnOsc(when, pk.Lead, f, 0.05 * intensity, 0.006, spb * 0.7, 7, 0.4);
            }
        }

        /// <summary>
        /// Per-mode musical settings; the Kick and Hat arrays hold 1 where a hit sounds on that
        /// eighth-note.
        /// </summary>
        struct ModeDef
        {
            public double Bpm;
            public int Root;
            public int[] Scale;
            public int[] Kick;
            public int[] Hat;
            public double Lead;
            public double Density;
        }

        // Pack pools. Each pack: bass/pad/arp/lead waveforms, bright/swing/sub/density, bpmMul,
        // scaleShift and optional overrides.
        internal struct PackDef
        {
            public string Bass, Pad, Arp, Lead;
            public double Bright, Swing, Sub, Density, BpmMul;
            public int ScaleShift;
            public int[] Scale;       // nullable ⇒ fall back to mode scale
            public int[] Prog;        // nullable
            public int[] Kick;        // nullable
            public int[] Hat;         // nullable
            public int? SnareAt;      // nullable ⇒ 4
            public int[] BassPat;     // nullable
            public bool BassWalk;
        }

        /// <summary>
        /// Pooled, reusable voice slot. Kind selects the render path: 0 plain oscillator, 1
        /// lowpass-filtered oscillator, 2 filtered noise and 3 pitch-swept kick. Fields a kind does
        /// not read are left over from earlier notes.
        /// </summary>
        sealed class Voice
        {
            public readonly Biquad Filter;

            public bool Active;
            public int Kind;
            public string Wave;
            public long StartSample;
            public long EndSample;
            public double Phase;
            public double Freq;
            public double Freq2;
            public double RampDur;
            public double DetuneRatio = 1;
            public double Peak;
            public double Attack;
            public double DecayEnd;
            public double Send;

            public Voice(int sampleRate)
            {
                // Parameters are overwritten per spawn.
                Filter = new Biquad("lowpass", 1000, sampleRate, 1);
            }
        }
    }
}

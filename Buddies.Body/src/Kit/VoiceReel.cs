using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Buddies.Body.Kit {
    /// <summary>
    /// Renders a scripted sequence of moments OFFLINE, through the SAME synth the game actor uses.
    /// A reel feeds a NoteSink, so the notes it produces ARE Voice.
    /// </summary>
    public sealed class VoiceReel {
        /// <summary>
        /// The kind picks how Next walks the reel: KIND_TALK ignores _keys and runs a fixed
        /// twelve-step exchange, the other two play _keys in order.
        /// </summary>
        private const int KIND_REEL = 0, KIND_TALK = 1, KIND_ONE = 2;

        private readonly int _kind;
        private readonly VoiceIdentity[] _vs;
        private readonly string[] _keys;
        private readonly VoiceRng _r;
        private int _i;
        public readonly uint SynthSeed;
        private readonly double _tail;

        /// <summary>
        /// All eight accent digits come from ONE hex string: every eighth character is read
        /// as a single hex digit.
        /// </summary>
        private static int[] AccentOf(string hex) {
            var o = new int[8];
            for (int k = 0; k < 8; k++) {
                char ch = hex[k * 8];
                o[k] = ch <= '9' ? ch - '0' : 10 + (ch - 'a');
            }
            return o;
        }

        public static VoiceIdentity[] ProtoVoices() {
            return new VoiceIdentity[] {
                new VoiceIdentity("A-coo",    Tone.Coo,    820, 1.10f, 7.5f, .55f, .20f,
                    AccentOf("2a9e17c04b5f8d3361e0a9f2c47d58b10e6f3a2d9c84b7e15a0f6d2c38e94b71"), 11),
                new VoiceIdentity("B-blip",   Tone.Blip,   560, 1.00f, 6.8f, .50f, .10f,
                    AccentOf("c71f04e9a2d65b3880f1c9e47a2d6b05f3e81c4a9d7026e5b8f13c0d4a69e27"), 22),
                new VoiceIdentity("C-bloop",  Tone.Bloop,  400, .95f,  5.6f, .45f, .10f,
                    AccentOf("5e03b8d1f6a9c2470e8d3b5f1a6c94e270d5f8b3c1e6a49207f4d9b1e5c83a6"), 33),
                new VoiceIdentity("D-squeak", Tone.Squeak, 900, 1.15f, 8.2f, .60f, .30f,
                    AccentOf("9b46e1a0d3f87c25e9a04d6b1f38c7e52a0d9f6b3e81c4705d2a8e6f1b9c34d"), 44)
            };
        }

        public double At = 0.10;
        public string Current = "";

        private VoiceReel(int kind, VoiceIdentity[] vs, string[] keys, uint rngSeed, uint synthSeed, double tail) {
            _kind = kind; _vs = vs; _keys = keys;
            _r = new VoiceRng(rngSeed);
            SynthSeed = synthSeed; _tail = tail;
        }

        public static VoiceReel Proto(VoiceIdentity v) {
            // The multiply wraps in unsigned arithmetic, so every seed gives a defined rng seed
            // while the synth keeps the identity's own seed.
            return new VoiceReel(KIND_REEL, new VoiceIdentity[] { v }, MOMENTS,
                                 unchecked(v.Seed * 2654435761u), v.Seed, 0);
        }

        public static VoiceReel Conversation(VoiceIdentity[] vs) {
            // Fixed seeds make a conversation render identically on every run; the 0.6 s tail is
            // added to Length once the reel is done.
            return new VoiceReel(KIND_TALK, vs, TALK, 777, 999, 0.6);
        }

        /// <summary>One named voice saying one thing.</summary>
        public static VoiceReel One(string key, VoiceIdentity v, uint seed) {
            return new VoiceReel(KIND_ONE, new VoiceIdentity[] { v }, new string[] { key }, seed, v.Seed, 0);
        }

        /// <summary>
        /// A conversation is always 12 steps: eight babbles from TALK, then four alternating
        /// giggles and laughs.
        /// </summary>
        public bool Done { get { return _kind == KIND_TALK ? _i >= 12 : _i >= _keys.Length; } }
        public int Count { get { return _kind == KIND_TALK ? 12 : _keys.Length; } }
        public int Index { get { return _i; } }
        /// <summary>
        /// The tail counts only after the last step, so a reel still being stepped reports just the
        /// time reached so far.
        /// </summary>
        public double Length { get { return At + (Done ? _tail : 0); } }

        /// <summary>
        /// Maps a babble flavour to the Kind index passed to Babble; any other suffix, such as
        /// "chatter", falls back to 0.
        /// </summary>
        private static int Kind(string k) { return k == "ask" ? 1 : k == "excited" ? 2 : k == "muse" ? 3 : 0; }

        public static float Say(string key, VoiceIdentity v, double t, VoiceRng r, NoteSink o, VoiceTune T) {
            // "babble:" is 7 characters, so Substring(7) yields the flavour. A "muse" babble runs
            // 2.4 s instead of 2.
            if (key.StartsWith("babble:", StringComparison.Ordinal))
                return VoiceSounds.Babble(v, t, key.EndsWith("muse", StringComparison.Ordinal) ? 2.4f : 2f,
                                          Kind(key.Substring(7)), r, o, T);
            // "word:" is 5 characters; the rest is spoken as the word.
            if (key.StartsWith("word:", StringComparison.Ordinal))
                return VoiceSounds.Word(v, t, key.Substring(5), r, o, T);
            return VoiceSounds.Play(VoiceSchema.SoundIndex(key), v, t, r, o, T);
        }

        public bool Next(NoteSink o, VoiceTune T) {
            if (Done) return false;
            if (_kind == KIND_TALK) {
                // Each babble uses voices in turn and lasts 0.9 to 1.7 s, because U() is in [0,1).
                // A 0.18 s gap follows it.
                if (_i < 8) {
                    var x = _vs[_i % _vs.Length];
                    Current = x.Label + " " + TALK[_i];
                    At += VoiceSounds.Babble(x, At, .9f + _r.U() * .8f, Kind(TALK[_i]), _r, o, T) + 0.18;
                } else {                                  // and they laugh at each other
                    // The laughs restart the voice rotation from the first voice. Each advances
                    // time by only 60 % of its length plus 0.05 s, so the laughs overlap.
                    int k = _i - 8;
                    var x = _vs[k % _vs.Length];
                    Current = x.Label + " " + (k % 2 == 0 ? "giggle" : "laugh");
                    At += VoiceSounds.Play(VoiceSchema.SoundIndex(k % 2 == 0 ? "giggle" : "laugh"), x, At, _r, o, T) * .6 + .05;
                }
                _i++;
                return true;
            }
            string key = _keys[_i++];
            Current = key;
            double len = Say(key, _vs[0], At, _r, o, T);
            // Only the prototype reel spaces its moments by half a second; a single line gets no
            // gap.
            At += len + (_kind == KIND_REEL ? 0.5 : 0.0);
            return true;
        }

        /// <summary>Render through VoiceSynth + NoteSink + VoiceMaster.</summary>
        public static float[] Render(VoiceReel reel, VoiceTune T, int fs) {
            var o = new NoteSink(8192);
            // Every note is collected before any synthesis, because the buffer size depends on the
            // final Length.
            while (reel.Next(o, T)) { }
            // A quarter second is added past Length so release tails are not cut. For example, 2.0
            // s at 48000 Hz gives 96000 + 12000 = 108000 samples.
            int n = (int)(reel.Length * fs) + fs / 4;
            float[] s = new float[n];
            var synth = new VoiceSynth(fs, reel.SynthSeed, T);
            var list = new List<Note>(o.Count);
            for (int i = 0; i < o.Count; i++) list.Add(o.Items[i]);
            // Notes are released in start order; a note is handed to the synth only once the
            // current 256-sample block reaches its start.
            list.Sort((a, b) => a.Start.CompareTo(b.Start));
            int q = 0;
            for (int b = 0; b < n; b += 256) {
                // This is the end time of the block in seconds. At 48000 Hz the first block ends
                // at 256/48000, about 5.3 ms.
                double end = (double)(b + 256) / fs;
                while (q < list.Count && list[q].Start < end) synth.Add(list[q++]);
                synth.Render(s, b, Math.Min(256, n - b), 1);
            }
            // Mastering runs once over the whole mono buffer, after every note has been rendered.
            new VoiceMaster(fs).Process(s, 0, n, 1, T);
            return s;
        }

        /// <summary>A mono 16-bit WAV of the rendered reel.</summary>
        public static byte[] Wav(float[] s, int fs) {
            using (var ms = new MemoryStream()) using (var w = new BinaryWriter(ms)) {
                // The data chunk holds 2 bytes per mono 16-bit sample.
                int _n = s.Length, _d = _n * 2;
                // The RIFF size counts everything after this field: the 36 header bytes plus the
                // data. One second at 48000 Hz gives 96000 + 36 = 96036.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + _d);
                // The fmt chunk is 16 bytes long, with format 1 (PCM) and 1 channel.
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
                // The byte rate is fs * 2, and the block align is 2 bytes per frame at 16 bits.
                w.Write(fs); w.Write(fs * 2); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(_d);
                for (int i = 0; i < _n; i++) {
                    float v = s[i];
                    // Samples are clamped to [-1,1] so the cast below cannot overflow a short.
                    v = v > 1f ? 1f : v < -1f ? -1f : v;
                    // Scaling by 32000 rather than 32767 leaves a little headroom below full
                    // scale.
                    w.Write((short)Math.Round(v * 32000));
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        public static readonly string[] MOMENTS = new string[] {
            "babble:chatter", "babble:ask", "babble:excited", "babble:muse",
            "word:hello", "word:play", "word:goodbye", "word:food?",
            "mumble", "hmm", "purr", "coo", "hum",
            "snore", "giggle", "laugh", "chuckle", "whee", "yay", "ooh", "aha",
            "eep", "hmph", "yawn", "sigh", "sneeze", "hiccup",
            "ow", "cryout", "whimper", "cry",
            "haa", "hoo", "hnng", "grr", "uhoh", "phew",
            "yes", "cheer", "ko", "win"
        };
        private static readonly string[] TALK = new string[] {
            "chatter", "ask", "excited", "chatter", "muse", "chatter", "ask", "excited"
        };
    }

    /// <summary>
    /// A windowed-sinc resampler. Synthesized input-rate audio is pulled from a render callback
    /// a Block at a time, buffered, and linearly interpolated to the output rate.
    ///
    /// When downsampling, every input frame first goes through a 31-tap Blackman-windowed sinc
    /// low-pass with its cutoff just under the output Nyquist. When the ratio is EXACTLY 2:1, the
    /// filter is evaluated at every other input sample only; the others are written as zero.
    /// Once a full kernel's worth of input frames has been silent, the convolution is skipped.
    /// </summary>
    public sealed class VoiceResampler {
        public const int Block = 256;     // input frames per refill
        public const int MaxChannels = 8;
        public const int Taps = 31;

        public readonly int InRate;
        public readonly int OutRate;
        private readonly double _step;
        private readonly float[] _fifo;   // interleaved, (FIFO frames * channels)
        private int _rp, _frames, _ch;    // read slot, buffered frames, cached channel count
        private double _pos;              // fractional read position
        private readonly bool _filter;    // downsampling: low-pass to the output Nyquist
        private readonly bool _half;      // EXACTLY 2:1: the evaluated half of the kernel only
        private long _abs;                // input frames since the reset
        private int _quiet;               // input frames that were all zero
        private readonly float[] _h = new float[Taps];
        private readonly float[] _block = new float[Block * MaxChannels];
        private readonly float[] _ring = new float[Taps * MaxChannels];

        public VoiceResampler(int inRate, int outRate) {
            // Both rates are floored at 8000 Hz, so the step ratio is always finite and positive.
            InRate = Math.Max(8000, inRate);
            OutRate = Math.Max(8000, outRate);
            // The step is the number of input frames advanced per output frame. For 48000 to 24000
            // it is 2.0.
            _step = (double)InRate / OutRate;
            _filter = OutRate < InRate;
            // This holds only for an exact integer 2:1 ratio. 44100 to 22050 qualifies, but 48000
            // to 22050 does not.
            _half = InRate == 2 * OutRate;
            // 4096 input frames of headroom, scaled by the rate ratio, plus slack for refills.
            _fifo = new float[(int)(4096 * Math.Max(1.0, _step) + 1024) * MaxChannels];
            // Windowed sinc
            double cutoff = 0.45 * OutRate / InRate;     // cycles per input sample
            // The taps are summed so they can be normalised to unity gain at DC.
            double sum = 0;
            int N = Taps - 1;
            for (int k = 0; k < Taps; k++) {
                // m runs from -15 to 15, centring the kernel on tap 15.
                double m = k - N / 2.0;
                // The limit of sin(2*pi*fc*m)/(pi*m) as m goes to 0 is 2*fc, which avoids dividing
                // by zero.
                double sinc = m == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * m) / (Math.PI * m);
                // These are Blackman window coefficients over k = 0..30.
                double win = 0.42 - 0.5 * Math.Cos(2 * Math.PI * k / N)
                           + 0.08 * Math.Cos(4 * Math.PI * k / N);
                _h[k] = (float)(sinc * win);
                sum += sinc * win;
            }
            // After this, the taps sum to 1, so a constant input passes through unchanged.
            for (int k = 0; k < Taps; k++) _h[k] = (float)(_h[k] / sum);
        }

        /// <summary>
        /// Add <paramref name="frames"/> of resampled, OUTPUT-rate audio into <paramref name="dst"/>
        /// (interleaved, at least frames*channels long). <paramref name="channels"/> may change on
        /// a device swap; this resets the filter state when it does.
        /// </summary>
        public void Pull(float[] dst, int frames, int channels, Action<float[], int, int> render) {
            // Channels are clamped to 1..MaxChannels because the scratch buffers are sized for
            // MaxChannels.
            channels = Math.Max(1, Math.Min(MaxChannels, channels));
            if (channels != _ch) {
                _ch = channels;
                // A channel-count change means a different device: start the filter state over.
                _frames = 0; _pos = 0; _rp = 0; _abs = 0; _quiet = 0;
                Array.Clear(_ring, 0, _ring.Length);
            }
            // This is the capacity in frames for the current channel count.
            int cap = _fifo.Length / _ch;
            for (int x = 0; x < frames; x++) {
                int i0 = (int)_pos;
                // Interpolation reads frames i0 and i0+1, so at least two frames past the read
                // point must be buffered.
                while (i0 + 1 >= _frames) {
                    if (_frames + Block > cap) {
                        // Compacting shifts _pos down, so i0 must be recomputed from it.
                        Compact();                  // try reclaiming before giving up
                        i0 = (int)_pos;
                        // If the FIFO is still full, the call returns with only the first x frames
                        // of dst added to.
                        if (_frames + Block > cap) return;
                    }
                    Fill(render);
                }
                float f = (float)(_pos - i0);
                int a = i0 * _ch, b = a + _ch, o = x * channels;
                // This linearly interpolates between neighbouring input frames and adds it to what
                // dst already holds.
                for (int c = 0; c < _ch; c++) dst[o + c] += _fifo[a + c] + (_fifo[b + c] - _fifo[a + c]) * f;
                _pos += _step;
            }
            // Consumed whole frames are dropped so the FIFO does not grow across calls.
            Compact();
        }

        private void Fill(Action<float[], int, int> render) {
            Array.Clear(_block, 0, Block * _ch);    // render ADDS, so this block must be zeroed
            render(_block, Block, _ch);
            int o0 = _frames * _ch, n = Block * _ch;
            if (!_filter) {                     // same rate or upsampling: a straight, exact copy
                Array.Copy(_block, 0, _fifo, o0, n);
                _frames += Block; _abs += Block; return;
            }
            int q = 0;
            while (q < Block) {
                // Put the frame in the ring FIRST, then compute: the cursor is already on that
                // frame, so it takes part in its own output sample.
                bool allZero = true;
                for (int c = 0; c < _ch; c++) {
                    float v = _block[q * _ch + c];
                    _ring[_rp * _ch + c] = v;
                    if (v != 0f) allZero = false;
                }
                // _quiet counts consecutive all-zero frames. Once it reaches Taps, every slot in
                // the ring is zero.
                _quiet = allZero ? _quiet + 1 : 0;
                // Half-band 2:1: overwrite the slot, then evaluate only every second input sample.
                bool evenOut = !_half || (_abs & 1) == 0;
                for (int c = 0; c < _ch; c++) {
                    float acc = 0f;
                    if (evenOut && _quiet < Taps) { // every tap of this column is 0 -> the answer IS 0
                        int k = _rp;
                        // The walk runs backwards from the newest frame, wrapping at 0, so tap t
                        // pairs with the frame t steps old.
                        for (int t = 0; t < Taps; t++) {
                            acc += _h[t] * _ring[k * _ch + c];
                            k = k == 0 ? Taps - 1 : k - 1;
                        }
                    }
                    _fifo[o0 + q * _ch + c] = acc;
                }
                // The ring cursor advances after the frame has been used, so the next frame
                // overwrites the oldest one.
                _rp = _rp + 1 == Taps ? 0 : _rp + 1;
                q++; _abs++;
            }
            _frames += Block;
        }

        private void Compact() {
            int p = (int)_pos;
            // Nothing is consumed until _pos passes a whole frame.
            if (p <= 0) return;
            if (p > _frames) p = _frames;
            // The unread frames move to the front. _pos keeps its fractional part.
            Array.Copy(_fifo, p * _ch, _fifo, 0, (_frames - p) * _ch);
            _frames -= p;
            _pos -= p;
        }
    }

    /// <summary>
    /// One concurrent voice: its own VoiceSynth, its own single-producer/single-consumer note
    /// ring, and an owner's claim on it.
    ///
    /// The PRODUCER is the game's thread (anything calling Post); it owns `_w`. The CONSUMER is
    /// the render thread; it owns `_r`. Notes are released to the synth only once the rendered
    /// block reaches their start time; `_clock` counts the frames rendered so far and is read
    /// across threads through `Interlocked`.
    /// A clear request bumps the epoch; the renderer fades what is ringing and drops the notes
    /// posted before it. Drops are counted rather than asserted away.
    /// </summary>
    public sealed class VoiceChannel {
        public readonly int Index;
        public readonly VoiceSynth Synth;   // render-only: folds the published notes
        private readonly float _fs;

        /// <summary>
        /// Mask works only because RingSize is a power of two.
        /// </summary>
        private const int RingSize = 512, Mask = 511;
        private const int Block = 256;
        private readonly Note[] _ring = new Note[RingSize];
        private readonly int[] _ringEp = new int[RingSize];
        private int _w, _r;                 // SPSC cursors
        private long _clock;                // frames rendered so far. Written by the renderer, read by the game thread.
        private int _epoch;                 // clear-request generation
        private int _seen;                  // highest epoch the renderer has acted on
        private readonly Note[] _pend = new Note[RingSize];   // published, not yet due
        private int _pn;
        public int Dropped;                 // notes that found no room in the ring or the pending list

        internal object Owner;              // who holds the channel now
        internal double BusyUntil;          // channel time it is committed until
        internal int OwnerPri = -1;

        public VoiceChannel(int index, float fs, uint seed, VoiceTune tune) {
            Index = index; _fs = fs;
            Synth = new VoiceSynth(fs, seed, tune);
        }

        /// <summary>Frames the renderer has already rendered for this channel, in seconds.</summary>
        public double Now {
            get { return (double)System.Threading.Interlocked.Read(ref _clock) / _fs; }
        }

        /// <summary>Still committed past the rendered clock.</summary>
        public bool Busy {
            get { return BusyUntil > Now; }
        }

        /// <summary>
        /// Producer only: queue a note for the renderer, tagged with the current epoch.
        /// Returns false and counts a drop when the ring is full.
        /// </summary>
        public bool Post(Note n) {
            // The ring counts as full when next == tail, so one slot is never used and at most 511
            // notes wait.
            int w = _w, next = w + 1 & Mask, tail = System.Threading.Volatile.Read(ref _r);
            if (next == tail) { System.Threading.Interlocked.Increment(ref Dropped); return false; }
            // Each note carries the epoch at the time of posting, so the renderer can discard
            // notes posted before a later clear.
            _ring[w] = n;  _ringEp[w] = _epoch;
            System.Threading.Volatile.Write(ref _w, next);  // publish the slot's contents BEFORE the index
            return true;
        }

        public void Hold(double until) { BusyUntil = until; }

        /// <summary>Cross-thread: flag a clear and drop the busy hold. Do NOT call
        /// <see cref="VoiceSynth.Fade"/> here -- the renderer owns the synth and the pending notes;
        /// it fades and drops them when it sees the new epoch.</summary>
        public void RequestClear() {
            // Only the producer writes _epoch, so a read-then-write increment needs no atomic add.
            System.Threading.Volatile.Write(ref _epoch, _epoch + 1);
            BusyUntil = 0;
            OwnerPri = -1;
        }

        /// <summary>
        /// Render thread only: drain the ring, then render the block, handing each pending note to
        /// the synth once the block reaches its start. `_clock` is advanced ONLY here.
        /// </summary>
        public void Render(float[] buf, int frames, int channels) {
            // The cursors are snapshotted once; notes posted after this wait for the next block.
            int parked = System.Threading.Volatile.Read(ref _r),
                posted = System.Threading.Volatile.Read(ref _w);
            int ep = System.Threading.Volatile.Read(ref _epoch);
            // A clear seen here fades the synth and empties the pending list before this block's
            // notes are drained.
            if (ep != _seen) Cut(ep);
            for (int p = parked; p != posted; p = p + 1 & Mask) {
                // An item posted before a clear the renderer has acted on is stale.
                int e = _ringEp[p];
                // The difference test stays correct when the epoch counter wraps around.
                if (e - _seen > 0) Cut(e);
                // Notes with an epoch older than _seen are skipped, which drops them.
                if (e == _seen) Pend(_ring[p]);
            }
            // Advancing _r frees the slots for the producer only after they have been read.
            System.Threading.Volatile.Write(ref _r, posted);
            long start = System.Threading.Interlocked.Read(ref _clock);
            for (int done = 0; done < frames;) {
                int chunk = Math.Min(Block, frames - done);
                // A note is released to the synth once its start falls before the end of this
                // chunk.
                double end = (double)(start + done + chunk) / _fs;
                int q = 0;
                while (q < _pn && _pend[q].Start < end) Synth.Add(_pend[q++]);
                // The released notes are shifted off the front, which keeps the pending list
                // sorted.
                if (q > 0) { Array.Copy(_pend, q, _pend, 0, _pn - q); _pn -= q; }
                Synth.Render(buf, done, chunk, channels);
                done += chunk;
            }
            // Publish LAST: every frame up to _clock is now rendered.
            System.Threading.Interlocked.Add(ref _clock, frames);
        }

        /// <summary>
        /// The synth is faded rather than cut, and every pending note is forgotten.
        /// </summary>
        private void Cut(int ep) { Synth.Fade(); _pn = 0; _seen = ep; }

        private void Pend(Note n) {
            if (_pn >= _pend.Length) { System.Threading.Interlocked.Increment(ref Dropped); return; }
            int i = _pn;
            // This is an insertion sort by start time. Because the comparison is strict, notes
            // with equal starts keep their posting order.
            while (i > 0 && _pend[i - 1].Start > n.Start) { _pend[i] = _pend[i - 1]; i--; }
            _pend[i] = n; _pn++;
        }
    }

    /// <summary>
    /// Routes the vale's voices between a FIXED number of channels, built once.
    /// <c>Claim</c> hands out a channel and makes refusal the NORMAL path (no channel ->
    /// null, the caller stays silent).
    /// </summary>
    public sealed class VoiceRouter {
        public const int FULL = 0, CALM = 1, OFF = 2;

        public readonly VoiceChannel[] Channels;
        public VoiceTune Tune { get; private set; }
        public int Revision { get; private set; }   // bumped on every tune change; actors re-resolve their clips

        public int Mode;                            // FULL / CALM / OFF (runtime)
        public bool Audition;                       // an audition overrules the CALM, budget and channel-count gates
        public int Floor;                           // minimum pri that sounds at all

        private double _lastIdle = -1e9;

        public VoiceRouter(float fs, int channels, VoiceTune tune) {
            Tune = tune ?? VoiceTune.Defaults();
            Channels = new VoiceChannel[Math.Max(1, channels)];
            // Each channel's seed differs by 7919, so no two channels share a synth seed.
            for (int i = 0; i < Channels.Length; i++) Channels[i] = new VoiceChannel(i, fs, (uint)(0x51ED2701u + i * 7919u), Tune);
        }

        public void SetTune(VoiceTune t) {
            if (t == null) return;
            Tune = t; Revision++;
            for (int i = 0; i < Channels.Length; i++) Channels[i].Synth.Tune = t;
        }

        /// <summary>
        /// Hand `owner` a channel for a `pri` sound, or null to say "too busy" (legitimate traffic,
        /// never an error). A returning owner KEEPS its channel unless it is busy with a higher pri.
        /// A new owner takes an idle one while fewer than the live maximum are busy; failing that,
        /// the lowest-pri busy channel may be taken if its pri is STRICTLY LOWER (its sound is cut).
        /// Same pri never steals. In CALM only pri >= 3 speaks; idle sounds (pri 0) share one budget gap.
        /// </summary>
        public VoiceChannel Claim(object owner, int pri, double now) {
            if (Mode == OFF) return null;
            // Resetting here keeps a time that went backwards from blocking idle sounds for the
            // whole budget gap.
            if (now < _lastIdle) _lastIdle = -1e9;   // time going backwards: never strand the budget
            if (!Audition && Mode == CALM && pri < 3) return null;
            if (!Audition && pri == 0 && now - _lastIdle < Tune.V[VoiceSchema.PC_BUDGET]) return null;
            int pcMax = Tune.Int(VoiceSchema.PC_MAX);
            // An audition may use every channel; otherwise the count is PC_MAX, clamped to
            // 1..Channels.Length.
            int liveMax = Audition ? Channels.Length : Math.Max(1, Math.Min(Channels.Length, pcMax));
            VoiceChannel mine = null, idle = null, ret = null; int liveCount = 0;
            for (int i = 0; i < Channels.Length; i++) {
                var c = Channels[i];
                bool busy = c.Busy;
                if (c.Owner == owner) mine = c;
                // ret tracks the busy channel with the lowest pri, which is the steal candidate.
                if (busy) { liveCount++; if (ret == null || c.OwnerPri < ret.OwnerPri) ret = c; }
                else if (idle == null && i < liveMax) idle = c;
            }
            VoiceChannel hit = null;
            if (mine != null) {
                // A busy channel of its own is kept only for an equal or higher pri.
                if (mine.Busy && pri < mine.OwnerPri) return null;
                hit = mine;
            } else if (idle != null && liveCount < liveMax) hit = idle;
            // Stealing requires a strictly lower pri, so equal pri never steals.
            if (hit == null && ret != null && ret.OwnerPri < pri) hit = ret;
            if (hit == null) return null;
            // A stolen or still-busy channel is cleared, so its old notes fade and are dropped.
            if (hit.Busy) hit.RequestClear();
            hit.Owner = owner; hit.OwnerPri = pri;
            // Only a granted idle sound spends the shared budget.
            if (pri == 0) _lastIdle = now;
            return hit;
        }

        public void Release(object owner) {
            for (int i = 0; i < Channels.Length; i++) {
                var c = Channels[i];
                // Clearing drops the busy hold, so the channel reads idle at once.
                if (c.Owner == owner) { c.RequestClear(); c.Owner = null; }
            }
        }
    }

    /// <summary>What the renderer passes in, rather than handing over a whole entity.
    /// `OnScreen`: on the vale stage's screen. `HeadPx`: the head's apparent size in screen
    /// pixels (0 = unknown). `ScreenX`: screen x offset from the horizontal centre, -1..1 -- the PAN.
    /// `Asleep`/`Dead`: a sleeping or deceased creature is quiet.
    /// `Night`: quiets idle and verb sounds.</summary>
    public struct VoiceView {
        public bool OnScreen, Asleep, Dead, Night;
        public float HeadPx, ScreenX;
        /// <summary>An SFX emitter (object or projectile), which has no head and is never asleep.</summary>
        public static VoiceView Near { get { return new VoiceView { OnScreen = true, HeadPx = 0f }; } }
    }

    /// <summary>
    /// THE SPEAKING ACTOR: one creature's voice.
    ///
    /// Each frame it reads the player's clips (three body lanes) plus two extra lanes and asks
    /// the <see cref="VoiceMap"/> which sound belongs to each clip. A clip sounds once when its
    /// phase reaches the onset; a looping sound re-voices only after the previous phrase has
    /// finished. The actor applies the pacing gaps, distance and screen gates and habituation,
    /// and hands the notes to a <see cref="VoiceChannel"/> granted by <c>VoiceRouter.Claim</c>.
    /// A refusal leaves the actor silent and is recorded in LastRefusal.
    /// </summary>
    public sealed class VoiceActor {
        public readonly VoiceIdentity Id;
        private readonly VoiceRouter _router;   // SHARED: all actors speak through it
        private readonly VoiceRng _rng;
        private uint _plays;
        private VoiceChannel _ch;
        private readonly NoteSink _sink = new NoteSink(256);

        public string LastSound = "", LastRefusal = "";
        public static string LastHeld = "";
        public static int Made;     // actors ever built
        public static int Said;     // sounds granted a channel
        public static int Held;
        public static int NoChannel;

        private const int LANES = 5;        // three body lanes + two extra lanes
        private readonly ActClip[] _cur = new ActClip[5];
        private readonly VoiceMap.Entry[] _ent = new VoiceMap.Entry[5];
        private readonly bool[] _fired = new bool[5];
        private readonly double[] _loopNext = new double[5];
        private double _lastIdle = -1e9;        // last idle sound (pri 0)
        private double _lastReaction = -1e9;    // last reaction sound (pri 2)
        private int _rev = -1;

        // HABITUATION: a sound that repeats inside a short window gets quieter.
        private readonly double[] _soundLast;   // last onset of each sound the actor could emit
        private readonly int[] _soundRepeats;   // how many times it has come around in the window

        public VoiceActor(VoiceIdentity id, VoiceRouter router) {
            Made++;
            Id = id ?? new VoiceIdentity();
            _router = router;
            // The actor's rng seed is derived from the identity's seed, so two actors with
            // different identity seeds start from different states.
            _rng = new VoiceRng(unchecked(Id.Seed ^ 0xA511E9B3u));
            int n = VoiceSchema.Sounds.Count;
            _soundLast = new double[n];
            _soundRepeats = new int[n];
            // -inf, not 0: a window read against `now == 0` would call a FIRST onset a repeat.
            for (int soundIndex = 0; soundIndex < n; soundIndex++) _soundLast[soundIndex] = -1e9;
        }

        /// <summary>
        /// A word for the creature to say. It is spoken by the next babble-like sound, or on its
        /// own once the creature is not talking; either way it is spoken once.
        /// A word with no letters (counting at most 24) clears the pending word.
        /// </summary>
        public void Say(string word) {
            if (string.IsNullOrEmpty(word)) return;
            int letters = 0;
            // Counting stops at 24 letters; only ASCII letters and '?' count.
            for (int i = 0; i < word.Length && letters < 24; i++) {
                char c = word[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '?') letters++;
            }
            _word = letters > 0 ? word : null;
        }
        private string _word;

        public void Tick(double now, ActPlayer player, VoiceView view,
                     ActClip laneA = null, float laneAPhase = 0f,
                     ActClip laneB = null, float laneBPhase = 0f) {
            if (_router == null) return;
            VoiceTune T = _router.Tune;
            if (!T.On(VoiceSchema.ON)) return;
            if (_rev != _router.Revision) {
                // A tune change can alter the mapping, so cached entries are dropped and every
                // lane resolves again.
                _rev = _router.Revision; _cache.Clear();
                for (int l = 0; l < LANES; l++) _cur[l] = null;
            }

            for (int l = 0; l < LANES; l++) {
                // The body lanes read the PLAYER; the two extra lanes come in as arguments.
                ActClip clip = l < 3 ? (player == null ? null : player.Current((ActSlot)l))
                             : l == 3 ? laneA : laneB;
                float phase = l < 3 ? (player == null ? 0f : player.Phase((ActSlot)l))
                            : l == 3 ? laneAPhase : laneBPhase;
                // A change is detected by reference, so a different clip object re-arms the onset
                // even if its content is equal.
                if (!ReferenceEquals(clip, _cur[l])) {
                    _cur[l] = clip; _fired[l] = false; _loopNext[l] = 0;
                    _ent[l] = clip == null ? new VoiceMap.Entry { Sound = -1 } : Resolve(clip, T);
                }
                if (clip == null || _ent[l].Sound < 0) continue;
                VoiceMap.Entry e = _ent[l];
                if (!_fired[l]) {
                    // A clip sounds once, when the lane's phase reaches the entry's onset.
                    if (phase + 1e-4f >= e.Onset) {
                        _fired[l] = true; Speak(e, view, now, T);
                        // _lastLen is 0 when Speak refused, so a refused loop retries after only
                        // the loop gap.
                        _loopNext[l] = now + _lastLen + T.V[VoiceSchema.PC_LOOPGAP];
                    }
                } else if (e.Loop && now >= _loopNext[l]) {
                    // A LOOPING sound re-voices while its clip holds, but only once the PREVIOUS
                    // phrase has finished.
                    Speak(e, view, now, T);
                    // A loop waits at least 0.2 s, even when a phrase is shorter or was refused.
                    _loopNext[l] = now + Math.Max(0.2, _lastLen) + T.V[VoiceSchema.PC_LOOPGAP];
                }
            }

            // A pending word is spoken on its own once no body lane is talking.
            if (_word != null && !Talking()) {
                string w = _word;
                _word = null;
                SpeakWord(w, view, now, T);
            }
        }

        private bool Talking() {
            for (int l = 0; l < 3; l++) {
                if (_cur[l] != null && _ent[l].Sound >= 0) {
                    string name = VoiceSchema.Sounds[_ent[l].Sound].Name;
                    if (name == "babble" || name == "ask" || name == "excited" || name == "muse") return true;
                }
            }
            return false;
        }

        // RESOLVE, cached on the identity of the CLIP; cleared whenever the tune changes.
        private readonly Dictionary<ActClip, VoiceMap.Entry> _cache = new Dictionary<ActClip, VoiceMap.Entry>(512);

        private VoiceMap.Entry Resolve(ActClip clip, VoiceTune T) {
            VoiceMap.Entry hit;
            if (_cache.TryGetValue(clip, out hit)) return hit;
            hit = VoiceMap.Resolve(clip, T);
            _cache[clip] = hit;
            return hit;
        }

        // `name` is a sound in VoiceSchema.Sounds, for callers outside the clip lanes.
        public void PlaySound(string name, int priority, VoiceView view, double now) {
            if (_router == null) return;
            int i = VoiceSchema.SoundIndex(name);
            if (i < 0) return;
            VoiceMap.Entry e = new VoiceMap.Entry {
                Sound = i, Onset = 0f, Priority = priority, Group = -1
            };
            Speak(e, view, now, _router.Tune);
        }

        private float _lastLen;
        private void Speak(VoiceMap.Entry e, VoiceView view, double now, VoiceTune T) {
            _lastLen = 0f;
            SoundT S = VoiceSchema.Sounds[e.Sound];
            bool aud = _router.Audition;
            int pri = e.Priority;

            // THE FLOOR: below it a sound is REFUSED -- never queued.
            if (pri < _router.Floor) {
                LastRefusal = "a life touch -- kept quiet while the lab listens (HEAR: LAB)";
                Held++; LastHeld = LastRefusal;
                return;
            }

            // An audition skips the actor's own gates.
            if (!aud) {
                string why = Refuse(e, S, view, now, T, pri);
                if (why != null) {
                    LastRefusal = why;
                    Held++; LastHeld = why;
                    return;
                }
            }
            VoiceChannel ch = _router.Claim(this, pri, now);
            if (ch == null) { LastRefusal = "the pacing law (voices at once / the vale's budget / CALM)"; NoChannel++; return; }
            _ch = ch;

                // Render straight into the channel's note ring, timestamped one latency AHEAD of
                // the channel's rendered clock.
                _sink.Clear();
                // The note is scheduled one latency ahead of the rendered clock, so it lands in a
                // block that has not yet been rendered.
                double at = ch.Now + T.V[VoiceSchema.PC_LATENCY];
                _plays = unchecked(_plays + 1);
                // The rng is reseeded from the play count, so the n-th play of an identity is
                // reproducible.
                _rng.Reseed(unchecked(Id.Seed ^ (uint)((int)_plays * unchecked((int)0x9E3779B9))));
                float len;
                if ((S.Name == "babble" || S.Name == "ask" || S.Name == "excited" || S.Name == "muse")
                        && _word != null) {
                    len = VoiceSounds.Word(Id, at, _word, _rng, _sink, T);
                    _word = null;
                } else {
                    len = VoiceSounds.Play(e.Sound, Id, at, _rng, _sink, T);
                }

                // HABITUATION, night and distance, folded into one level.
                _lastLen = len;
                float level = aud ? VoiceMap.LevelOf(e, T) : Gain(e, S, view, now, T, pri);
                // PAN: ScreenX is -1..1, scaled by the stereo width.
                float pan = Clamp(view.ScreenX, -1f, 1f) * T.F(VoiceSchema.WIDTH);
                for (int i = 0; i < _sink.Count; i++) {
                    Note n = _sink.Items[i];
                    n.Gain *= level; n.Pan = pan;
                    // The identity's trill: at least Id.Roll on every non-purr note.
                    if (Id.Roll > 0f && n.Tone != Tone.Purr && n.Trill < Id.Roll) {
                        n.Trill = Id.Roll; if (n.TrillHz <= 0f) n.TrillHz = 22f;
                    }
                    ch.Post(n);
                }
                // The hold runs from the scheduled start through the sound's length, in channel
                // time.
                ch.BusyUntil = at + len;

                if (pri == 0)      _lastIdle = now;
                else if (pri == 2) _lastReaction = now;

                // Booked for the NEXT edge's habituation test.
                if (now - _soundLast[e.Sound] < T.V[VoiceSchema.PC_HAB_WIN]) _soundRepeats[e.Sound]++;
                else _soundRepeats[e.Sound] = 0;
                _soundLast[e.Sound] = now;

                LastSound = S.Name; LastRefusal = "";
                Said++;
        }

        /// <summary>The actor's own gates: why this sound must stay silent, or null.</summary>
        private string Refuse(VoiceMap.Entry e, SoundT S, VoiceView view, double now, VoiceTune T, int pri) {
            bool ended = e.Group >= 0 && VoiceMap.GroupNames[e.Group] == "vale.ended";
            if (view.Dead && !ended) return "its life has ended";
            if (view.Asleep && pri < 3) return "asleep";
            // Only pri 3 and above ignore the screen. A HeadPx of 0 means unknown and passes the
            // size test.
            if (pri < 3 && (!view.OnScreen || (view.HeadPx > 0f && view.HeadPx < T.F(VoiceSchema.PC_LOD_PX))))
                return "too far / off screen";
            if (pri == 0 && now - _lastIdle < T.V[VoiceSchema.PC_GAP0]) return "idle gap";
            if (pri == 1 && now - _soundLast[e.Sound] < T.V[VoiceSchema.PC_GAP1]) return "verb gap";
            if (pri == 2 && now - _lastReaction < T.V[VoiceSchema.PC_GAP2]) return "reaction gap";
            return null;
        }

        /// <summary>Habituation and night in dB, then distance, the sound's level and the bus.</summary>
        private float Gain(VoiceMap.Entry e, SoundT S, VoiceView view, double now, VoiceTune T, int pri) {
            double db = 0;
            if (now - _soundLast[e.Sound] < T.V[VoiceSchema.PC_HAB_WIN])
                db += _soundRepeats[e.Sound] == 0 ? T.V[VoiceSchema.PC_HAB1] : T.V[VoiceSchema.PC_HAB2];
            if (view.Night && pri <= 1) db += T.V[VoiceSchema.PC_NIGHT];
            // This converts dB to linear gain. For example, -6 dB gives about 0.50.
            float g = (float)Math.Pow(10, db / 20);
            if (view.HeadPx > 0f)
                g *= Clamp(view.HeadPx / Math.Max(1f, T.F(VoiceSchema.PC_FAR_PX)), T.F(VoiceSchema.PC_FAR_MIN), 1f);
            g *= VoiceMap.LevelOf(e, T) * T.F(VoiceSchema.PC_BUS);
            return g;
        }

        private void SpeakWord(string w, VoiceView view, double now, VoiceTune T) {
            int wi = VoiceSchema.SoundIndex("word");
            if (wi < 0 || !T.On(VoiceSchema.Sounds[wi].On)) return;
            // A standalone word claims at pri 3, so CALM does not silence it.
            VoiceChannel ch = _router.Claim(this, 3, now);
            if (ch == null) { NoChannel++; return; }
            _sink.Clear();
            double at = ch.Now + T.V[VoiceSchema.PC_LATENCY];
            _plays = unchecked(_plays + 1);
            _rng.Reseed(unchecked(Id.Seed ^ (uint)((int)_plays * unchecked((int)0x9E3779B9))));
            float len = VoiceSounds.Word(Id, at, w, _rng, _sink, T);
            float level = _router.Audition ? 1f : T.F(VoiceSchema.Sounds[wi].Level) * T.F(VoiceSchema.PC_BUS);
            float pan = Clamp(view.ScreenX, -1f, 1f) * T.F(VoiceSchema.WIDTH);
            for (int i = 0; i < _sink.Count; i++) {
                Note n = _sink.Items[i];
                n.Gain *= level; n.Pan = pan;
                ch.Post(n);
            }
            ch.BusyUntil = at + len;
            LastSound = "word '" + w + "'";
            Said++;
        }

        public void Dispose() {
            if (_router != null) _router.Release(this);
            _ch = null;
        }

        private static float Clamp(float x, float lo, float hi) {
            // NaN maps to the lower bound rather than passing through.
            if (float.IsNaN(x)) return lo;
            return x < lo ? lo : x > hi ? hi : x;
        }
    }

    /// <summary>
    /// A note literal for the voice schema. Public fields only.
    /// </summary>
    public sealed class NoteT {
        public int At, Dur, P0, P1, P2, Jp, B0, B1, Gain, Atk, Rel, Scoop, Vib, VibHz, Trill, TrillHz, Click, Tone;
    }

    /// <summary>A sound's literal: its name, labels, knobs and notes.
    /// Public fields for the same reason as <see cref="NoteT"/>.</summary>
    public sealed class SoundT {
        public int Index;
        public string Name, Label, Help;
        public int On, Level, Jitter, Len;
        public NoteT[] Notes;
        public int[] X;
    }

    /// <summary>
    /// The sink the sound generators write notes into: a fixed array, so adding a note
    /// allocates nothing.
    /// </summary>
    public sealed class NoteSink {
        public readonly Note[] Items;
        public int Count;   // notes accepted since the last Clear()
        /// <summary>Notes refused ever for lack of capacity.</summary>
        public int Dropped;
        public NoteSink(int capacity = 512) { Items = new Note[Math.Max(16, capacity)]; }
        public void Clear() { Count = 0; }
        public void Add(Note n) {
            if (Count < Items.Length) Items[Count++] = n;
            else Dropped++;
        }
    }

    /// <summary>A small xorshift generator, seeded explicitly so every sound is reproducible.</summary>
    public sealed class VoiceRng {
        private uint s;
        /// <summary>
        /// A zero state would make xorshift return zero forever, so zero falls back to a fixed
        /// nonzero seed.
        /// </summary>
        public VoiceRng(uint seed) { s = seed != 0 ? seed : 0x9E3779B9u; }
        /// <summary>A seed of 0 falls back to the default seed.</summary>
        public void Reseed(uint seed) { s = seed != 0 ? seed : 0x9E3779B9u; }
        /// <summary>
        /// The top 24 bits, scaled by 2^-24, give a value in [0,1).
        /// </summary>
        public float U() { s ^= s << 13; s ^= s >> 17; s ^= s << 5; return (s >> 8) * (1f / 16777216f); }
        /// <summary>
        /// The result lies in [-a, a).
        /// </summary>
        public float J(float a) { return (U() * 2f - 1f) * a; }
    }
}

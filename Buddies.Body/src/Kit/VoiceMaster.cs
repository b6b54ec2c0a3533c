using System;

namespace Buddies.Body.Kit
{
    /// <summary>
    /// The MASTER BUS — the last thing the voice passes through, after the orb’s banks.
    /// It makes the whole thing sound finished instead of stacked: the top end is tamed, the bottom end is cleaned,
    /// an optional warm low shelf adds body, a safe waveshaper adds grit, a presence peak gives it bite,
    /// a high shelf can add air, a room can be added, and an optional compressor keeps it even.
    ///
    /// <para>When nothing on the bus is switched on, a block passes through untouched — you pay for none of it.</para>
    ///
    /// <para>It runs on the audio thread with plain maths (DSP Cookbook biquads), and it never allocates,
    /// locks or throws — a bad setting clamps rather than blowing up (see <see cref="VoiceTune.Sanitize"/>).</para>
    ///
    /// <para>NO UnityEngine, no Burst/SIMD type: managed code the engine can always fall back to.</para>
    /// </summary>
    public sealed class VoiceMaster
    {
        private readonly float _fs;
        // One-pole states for the cut filters and the warmth shelf.
        private float _lcL, _lcR, _lcxL, _lcxR;   // low cut (L, R)
        private float _hcL, _hcR, _hc2L, _hc2R; // high cut: two cascaded one-poles
        private float _wL, _wR;                           // warmth: low path
        // Peak (presence) and shelf (air) filter states, L/R.
        private float _p1L, _p2L, _p1R, _p2R;
        private float _a1L, _a2L, _a1R, _a2R;
        // Compressor state.
        private float _cEnv;
        // Room state.
        private readonly float[][] _comb;
        private readonly int[] _ci;
        private readonly float[] _cz;
        private readonly float[][] _ap;
        private readonly int[] _ai;
        private readonly float[] _pre;
        private int _pi;

        public VoiceMaster(float fs)
        {
            // A rate of 8 kHz or less, zero, negative or NaN falls back to 48 kHz, so every buffer
            // below has a real length and the coefficient maths never divides by zero.
            _fs = fs > 8000f ? fs : 48000f;
            // Schroeder tank: four combs + two allpasses at a musical size. Scaled to the sample rate once, here.
            double[] c = { 0.0297, 0.0371, 0.0411, 0.0437 };
            double[] a = { 0.0050, 0.0017 };
            _comb = new float[c.Length][]; _ci = new int[c.Length]; _cz = new float[c.Length];
            // Each comb is sized once from its length in seconds; at 48 kHz the first is 0.0297 ×
            // 48000 = 1425 samples. Math.Max keeps a one-sample buffer if the rate were tiny.
            for (int i = 0; i < c.Length; i++) _comb[i] = new float[Math.Max(1, (int)(c[i] * _fs))];
            _ap = new float[a.Length][]; _ai = new int[a.Length];
            for (int i = 0; i < a.Length; i++) _ap[i] = new float[Math.Max(1, (int)(a[i] * _fs))];
            // Sized for the longest pre-delay the bus supports; a longer setting is cut to this
            // length in Process.
            _pre = new float[Math.Max(1, (int)(0.10 * _fs))]; // 100 ms max gap
        }

        /// <summary>Shape a finished block in place, to the LIVE tune. Called once per block.</summary>
        public void Process(float[] buf, int offset, int frames, int channels, VoiceTune T)
        {
            float master = T.F(VoiceSchema.MASTER);
            float lowcut = T.F(VoiceSchema.LOWCUT);
            float highcut = T.F(VoiceSchema.HIGHCUT);
            float warm = T.F(VoiceSchema.WARMTH);
            float wet = T.F(VoiceSchema.ROOM_WET);
            float drive = T.F(VoiceSchema.DRIVE);
            float presence = T.F(VoiceSchema.PRESENCE);
            float air = T.F(VoiceSchema.AIR);
            float comp = T.F(VoiceSchema.COMP);

            // Cheapest possible answer when nothing on the bus is switched on: the bus is transparent by default.
            bool hasCuts = lowcut > 0f, hasEqCut = highcut > 0f, hasWarm = warm != 0f, hasRoom = wet > 0f;
            bool hasDrive = drive > 0f, hasPres = presence != 0f, hasAir = air > 0f, hasComp = comp > 0f;
            // Exact float comparisons are intended: master is read as 1 only when the tune holds
            // exactly 1.0, so any trim at all runs the full loop.
            if (master == 1f && !hasCuts && !hasEqCut && !hasWarm && !hasRoom && !hasDrive && !hasPres && !hasAir && !hasComp) return;

            // ---- coefficients, once per block (never per sample) ----
            float dgain = 1f + 6f * drive;
            // Presence and air: a peaking band and a high shelf, in series.
            float pa1 = 1f, pa2 = 0f, pa3 = 0f, pb1 = 0f, pb2 = 0f; // peak  (transparent)
            float sh1 = 1f, sh2 = 0f, sh3 = 0f, sa1 = 0f, sa2 = 0f; // shelf (transparent)
            if (hasPres) Peak(_fs, T.F(VoiceSchema.PRESENCE_HZ), 0.9, presence, out pa1, out pa2, out pa3, out pb1, out pb2);
            if (hasAir) Shelf(_fs, 9000.0, air, out sh1, out sh2, out sh3, out sa1, out sa2);
            // Compressor: threshold and ratio from the amount, few-ms attack, slower release.
            float ct = 0.25f * (1f - 0.6f * comp), cr = 1f + 3f * comp;
            // Attack and release are one-pole smoothing factors for a 4 ms and 150 ms time
            // constant, computed from the sample rate so they hold at any rate.
            float ca = 1f - (float)Math.Exp(-1.0 / (0.004 * _fs)), cc = 1f - (float)Math.Exp(-1.0 / (0.15 * _fs));
            // One-pole coefficients for the cuts and the warmth shelf.
            float aw = hasCuts ? 1f - (float)Math.Exp(-2.0 * Math.PI * lowcut / _fs) : 0f;
            // The high cut is capped at 0.45 × fs so the one-pole never reaches Nyquist.
            float ah = hasEqCut ? 1f - (float)Math.Exp(-2.0 * Math.PI * Math.Min(highcut, 0.45f * _fs) / _fs) : 0f;
            float aWarm = hasWarm ? 1f - (float)Math.Exp(-2.0 * Math.PI * T.F(VoiceSchema.WARMTH_HZ) / _fs) : 0f;
            // The shelf adds the low path on top of the dry signal, so the extra gain is the dB
            // boost as a ratio minus one: +6 dB gives about 0.995.
            float warmG = hasWarm ? (float)Math.Pow(10.0, warm / 20.0) - 1f : 0f;
            float fb = T.F(VoiceSchema.ROOM_FB), damp = T.F(VoiceSchema.ROOM_DAMP);
            // Pre-delay in samples, held to 1.._pre.Length; 0.02 s at 48 kHz is 960.
            int preN = Math.Max(1, Math.Min(_pre.Length, (int)(T.F(VoiceSchema.ROOM_PRE) * _fs)));
            for (int i = 0; i < frames; i++)
            {
                int o = (offset + i) * channels;
                // Stops rather than writing past the end when offset and frames run beyond the
                // buffer.
                if (o + channels > buf.Length) break;
                // A mono buffer is processed as two equal channels, and only the left is written
                // back.
                float l = buf[o], r = channels > 1 ? buf[o + 1] : l;

                // ---- clean up ----
                if (hasCuts)
                {
                    _lcL += (l - _lcL) * aw; l -= _lcL; // the HPF is the input minus its lowpass
                    _lcR += (r - _lcR) * aw; r -= _lcR;
                }
                if (hasEqCut)
                {
                    _hcL += (l - _hcL) * ah; _hc2L += (_hcL - _hc2L) * ah; l = _hc2L; // cascaded 12 dB/oct
                    _hcR += (r - _hcR) * ah; _hc2R += (_hcR - _hc2R) * ah; r = _hc2R;
                }

                // ---- tone ----
                if (hasWarm)
                {
                    _wL += (l - _wL) * aWarm; l += _wL * warmG;
                    _wR += (r - _wR) * aWarm; r += _wR * warmG;
                }
                if (hasDrive)
                {
                    // tanh OF the gain, dividing the gain back out: a bounded saturation, never a blow-up.
                    l = (float)Math.Tanh(dgain * l) / dgain;
                    r = (float)Math.Tanh(dgain * r) / dgain;
                }
                if (hasPres)
                {
                    // Transposed direct form II biquad; the two state values per channel carry
                    // between blocks, so a filter switched off and on resumes from its old state.
                    float y = pa1 * l + _p1L; _p1L = pa2 * l - pb1 * y + _p2L; _p2L = pa3 * l - pb2 * y; l = y;
                    y = pa1 * r + _p1R; _p1R = pa2 * r - pb1 * y + _p2R; _p2R = pa3 * r - pb2 * y; r = y;
                }
                if (hasAir)
                {
                    float y = sh1 * l + _a1L; _a1L = sh2 * l - sa1 * y + _a2L; _a2L = sh3 * l - sa2 * y; l = y;
                    y = sh1 * r + _a1R; _a1R = sh2 * r - sa1 * y + _a2R; _a2R = sh3 * r - sa2 * y; r = y;
                }

                // ---- room ----
                if (hasRoom)
                {
                    float mon = 0.5f * (l + r);
                    // Pre-delay: write now, read pre-delay samples ago — the room starts AFTER the voice.
                    int wi = _pi % preN; float pd = _pre[wi]; _pre[wi] = mon; _pi = (_pi + 1) % preN;

                    float tank = 0f;
                    for (int k = 0; k < _comb.Length; k++)
                    {
                        float[] d = _comb[k]; int j = _ci[k];
                        float read = d[j];
                        // damp near 1 holds the old value and darkens the tail; fb sets how long
                        // the tail lasts.
                        _cz[k] = read * (1f - damp) + _cz[k] * damp;   // damped feedback: HF dies, the decay stays even
                        d[j] = pd + _cz[k] * fb;
                        if (++j >= d.Length) j = 0; _ci[k] = j;
                        tank += read;
                    }
                    // Averaging the four combs keeps the tank level near that of one comb.
                    tank *= 1f / _comb.Length; // keep the sum inside [-1,1] going in
                    for (int a = 0; a < _ap.Length; a++)
                    {
                        const float g = 0.5f;
                        float[] d = _ap[a]; int j = _ai[a];
                        float buried = d[j];
                        float o2 = -tank + buried;     // feed-forward allpass: spreads without ringing
                        d[j] = tank + buried * g;
                        if (++j >= d.Length) j = 0; _ai[a] = j;
                        tank = o2;
                    }
                    // Both channels get the same mono tail, so the room adds no stereo width.
                    l += tank * wet;                    // wet added on top of the dry
                    r += tank * wet;
                }

                // ---- compress ----
                // Last, because a real source passes a real limiter AFTER its own room — and so does this voice.
                if (hasComp)
                {
                    float peak = Math.Max(Math.Abs(l), Math.Abs(r));
                    // Peak follower: rises with the attack factor and falls with the release
                    // factor.
                    _cEnv += (peak - _cEnv) * (peak > _cEnv ? ca : cc);
                    if (_cEnv > ct)
                    {
                        // Gain is (env/threshold)^(1/ratio − 1): with ratio 2 and the envelope at
                        // twice the threshold, 2^−0.5 ≈ 0.71.
                        float gc = (float)Math.Pow(_cEnv / ct, 1.0 / cr - 1.0);
                        l *= gc; r *= gc;
                    }
                    // A NaN envelope would persist in every later sample, so it is reset here.
                    if (float.IsNaN(_cEnv)) _cEnv = 0f;
                }

                l *= master; r *= master; // the finished voice's own trim, last of all
                buf[o] = l; if (channels > 1) buf[o + 1] = r;
            }
        }

        // ---- DSP Cookbook filters (RBJ) ----
        private static void Peak(float fs, double f, double q, double db, out float b0, out float b1, out float b2, out float a1, out float a2)
        {
            // A = 10^(dB/40) is the square root of the linear gain, per the cookbook; the
            // frequency is capped below Nyquist.
            double A = Math.Pow(10.0, db / 40.0), w = 2.0 * Math.PI * Math.Min(f, 0.45 * fs) / fs;
            double al = Math.Sin(w) / (2.0 * q), cw = Math.Cos(w), a0 = 1.0 + al / A;
            b0 = (float)((1.0 + al * A) / a0); b1 = (float)(-2.0 * cw / a0); b2 = (float)((1.0 - al * A) / a0);
            a1 = (float)(-2.0 * cw / a0); a2 = (float)((1.0 - al / A) / a0);
        }
        private static void Shelf(float fs, double f, double db, out float b0, out float b1, out float b2, out float a1, out float a2)
        {
            double A = Math.Pow(10.0, db / 40.0), w = 2.0 * Math.PI * Math.Min(f, 0.45 * fs) / fs;
            // With shelf slope 1 this equals sin(w)/√2, the cookbook alpha for a Butterworth-like
            // shelf.
            double cw = Math.Cos(w), al = Math.Sin(w) / 2.0 * Math.Sqrt(2.0), b = 2.0 * Math.Sqrt(A) * al;
            double a0 = (A + 1.0) - (A - 1.0) * cw + b;
            b0 = (float)(A * ((A + 1.0) + (A - 1.0) * cw + b) / a0);
            b1 = (float)(-2.0 * A * ((A - 1.0) + (A + 1.0) * cw) / a0);
            b2 = (float)(A * ((A + 1.0) + (A - 1.0) * cw - b) / a0);
            a1 = (float)(2.0 * ((A - 1.0) - (A + 1.0) * cw) / a0);
            a2 = (float)(((A + 1.0) - (A - 1.0) * cw - b) / a0);
        }
    }
}

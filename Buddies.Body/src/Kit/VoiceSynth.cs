using System;
using Buddies.Body.Kit;

#if UNITY_2017_1_OR_NEWER
#endif

namespace Buddies.Body.Kit
{
    /// <summary>
    /// A twelve-voice note synthesizer: each note is rendered from its own parameters (pitch curve, tone, vibrato, trill,
    /// envelope), optionally layered with a bass, a filtered body murmur and noise, and mixed into an interleaved or mono buffer.
    /// An optional breathing noise bed follows the share of sounding voices.
    /// </summary>
    public sealed class VoiceSynth
    {
        public const int MaxVoices = 12;
        public const float FadeS = 0.012f;   // seconds

        private readonly Slot[] _v = new Slot[MaxVoices];
        private readonly float _fs, _invFs;
        private VoiceTune _tune;
        private long _t;                     // samples written
        private uint _rng;

        private double _bedPh, _bedBreath;
        private float _bedNext = 1f, _bedAmp = 1f, _bedDrive;
        private uint _bedRng;
        private Reso _bedR1, _bedR2;

        public VoiceSynth(float sampleRate, uint seed, VoiceTune tune)
        {
            _fs = sampleRate > 8000f ? sampleRate : 48000f;
            _invFs = 1f / _fs;
            for (int k = 0; k < MaxVoices; k++) _v[k] = new Slot();
            _rng = seed != 0 ? seed : 0x2545F491u;
            _bedRng = seed ^ 0xB5297A4Du | 1;
            _tune = tune ?? VoiceTune.Defaults();
        }

        /// <summary>The numbers the next notes are played with.</summary>
        public VoiceTune Tune
        {
            get => _tune;
            set { if (value != null) _tune = value; }
        }
        public float SampleRate => _fs;

        /// <summary>Stream time in seconds.</summary>
        public double Now => _t * _invFs;

        /// <summary>True while any note is sounding or the bed has not yet faded out.</summary>
        public bool Busy
        {
            get
            {
                for (int k = 0; k < MaxVoices; k++)
                {
                    if (_v[k].On) return true;
                }
                return _bedDrive > 1e-4f;
            }
        }

        public void Clear()
        {
            for (int k = 0; k < MaxVoices; k++) _v[k].On = false;
            _bedDrive = 0f;
        }

        /// <summary>Start a release ramp of <see cref="FadeS"/> seconds on every sounding note.</summary>
        public void Fade()
        {
            long ramp = Math.Max(1L, (long)(FadeS * _fs));
            for (int k = 0; k < MaxVoices; k++)
            {
                Slot v = _v[k];
                if (!v.On) continue;
                if (v.S0 >= _t) v.On = false;            // it had not begun - it leaves at once, having voiced nothing
                else if (!v.Cut) { v.Cut = true; v.CutAt = _t; if (v.SEnd > _t + ramp) v.SEnd = _t + ramp; }
            }
        }

        /// <summary>Add a note: a free slot, else the one with the least life left.</summary>
        public void Add(Note n)
        {
            int pick = -1; long best = long.MaxValue;
            for (int k = 0; k < MaxVoices; k++)
            {
                if (!_v[k].On) { pick = k; break; }
                if (_v[k].SEnd < best) { best = _v[k].SEnd; pick = k; }
            }
            Slot v = _v[pick];
            VoiceTune T = _tune;
            v.On = true; v.N = n; v.Cut = false;
            v.S0 = (long)Math.Round(n.Start * _fs);
            if (v.S0 < _t) v.S0 = _t;
            v.S1 = v.S0 + Math.Max(1L, (long)(Math.Max(0.005f, n.Dur) * _fs));
            v.SEnd = v.S1 + (long)(Math.Max(T.F(VoiceSchema.REL_FLOOR), n.Rel) * _fs);
            if (T.F(VoiceSchema.BASS) > 0 || n.Tone == Tone.Purr && T.F(VoiceSchema.BASS_PURR) > 0)
                v.SEnd += (long)(T.F(VoiceSchema.BASS_REL) * _fs);
            v.Ph = 0; v.Ph2 = 0; v.Lp1 = v.Lp2 = v.Bp = v.Hp = 0;
            _rng ^= _rng << 13; _rng ^= _rng >> 17; _rng ^= _rng << 5;
            v.Rng = _rng | 1;
            v.PhD = (v.Rng & 0xFFFFu) / 65536.0;
            v.Ph2D = 0;
            v.PhB = (v.Rng >> 16) / 65536.0;
            v.Lp1D = 0;
            v.BpD = 0;
            v.BassF = 0;
            v.PhM = 0; v.LpM = 0; v.JitM = 1f; v.ShimM = 1f; v.NormM = 1f;
            v.LogGM = 0f; v.GPrimedM = false;
            v.RollPh = 0; v.SrcPrev = 0;
            v.RC1.Clear(); v.RC2.Clear(); v.RO1.Clear(); v.RO2.Clear();
            v.RN.Clear(); v.NRng = (v.Rng * 2654435761u) | 1u; v.NPrev = 0;
            v.Step = 0;
        }

        /// <summary>Mix one buffer of <paramref name="frames"/> frames into <paramref name="buf"/>, interleaved or mono.</summary>
        public void Render(float[] buf, int offset, int frames, int channels)
        {
            float share = 0;
            VoiceTune T = _tune;
            float bedLevel = T.F(VoiceSchema.BED_LEVEL);
            for (int k = 0; k < MaxVoices; k++)
            {
                Slot v = _v[k];
                if (!v.On) continue;
                RenderVoice(v, buf, offset, frames, channels);
                if (bedLevel > 0) share = Math.Max(share, BedShare(v, T));
                if (v.SEnd <= _t + frames) v.On = false;
            }
            if (bedLevel > 0 || _bedDrive > 1e-5f) RenderBed(buf, offset, frames, channels, share * bedLevel, T);
            _t += frames;
        }

        private void RenderVoice(Slot v, float[] buf, int offset, int frames, int channels)
        {
            Note n = v.N;
            VoiceTune T = _tune;
            long a = Math.Max(v.S0, _t);
            long z = Math.Min(v.SEnd, _t + frames);
            if (a >= z) return;
            float atkFloor = T.F(VoiceSchema.ATK_FLOOR), relFloor = T.F(VoiceSchema.REL_FLOOR);
            float minAtk = T.F(VoiceSchema.MIN_ATK), scoopTau = T.F(VoiceSchema.SCOOP_TAU), vibRamp = T.F(VoiceSchema.VIB_RAMP);
            float knee = T.F(VoiceSchema.KNEE), kneeK = T.F(VoiceSchema.KNEE_K), pitchMin = T.F(VoiceSchema.PITCH_MIN);
            float cooH2 = T.F(VoiceSchema.COO_H2), cooH2B = T.F(VoiceSchema.COO_H2B);
            float cooH3 = T.F(VoiceSchema.COO_H3), cooH3B = T.F(VoiceSchema.COO_H3B);
            float cooGain = T.F(VoiceSchema.COO_GAIN);
            float blipDuty = T.F(VoiceSchema.BLIP_DUTY);
            float blipCut = T.F(VoiceSchema.BLIP_CUT), blipCutB = T.F(VoiceSchema.BLIP_CUTB), blipCutMax = T.F(VoiceSchema.BLIP_CUTMAX);
            float blipDamp = T.F(VoiceSchema.BLIP_DAMP), blipGain = T.F(VoiceSchema.BLIP_GAIN);
            float bloopIdx = T.F(VoiceSchema.BLOOP_IDX), bloopIdxB = T.F(VoiceSchema.BLOOP_IDXB);
            float bloopSet = T.F(VoiceSchema.BLOOP_SET), bloopSetK = T.F(VoiceSchema.BLOOP_SETK), bloopTau = T.F(VoiceSchema.BLOOP_TAU);
            float bloopGain = T.F(VoiceSchema.BLOOP_GAIN);
            float sqkIdx = T.F(VoiceSchema.SQK_IDX), sqkIdxB = T.F(VoiceSchema.SQK_IDXB), sqkGain = T.F(VoiceSchema.SQK_GAIN);
            float purrDuty = T.F(VoiceSchema.PURR_DUTY);
            float purrCut = T.F(VoiceSchema.PURR_CUT), purrCutB = T.F(VoiceSchema.PURR_CUTB), purrGain = T.F(VoiceSchema.PURR_GAIN);
            double purrPow = T.V[VoiceSchema.PURR_POW];
            double clkTHz = T.V[VoiceSchema.CLKT_HZ];
            float clkTTau = T.F(VoiceSchema.CLKT_TAU), clkTGain = T.F(VoiceSchema.CLKT_GAIN);
            double clickHz = T.V[VoiceSchema.CLICK_HZ];
            float clickLvl = T.F(VoiceSchema.CLICK_LVL), clickLen = T.F(VoiceSchema.CLICK_LEN), clickTau = T.F(VoiceSchema.CLICK_TAU);
            float trillBend = T.F(VoiceSchema.TRILL_K), toneLevel = T.F(VoiceSchema.TONE_LEVEL);
            float topCoef = Coef48(T.F(VoiceSchema.TOP));
            float bassAmt = T.F(VoiceSchema.BASS), bassPurr = T.F(VoiceSchema.BASS_PURR);
            float detuneC = T.F(VoiceSchema.DETUNE), wanderC = T.F(VoiceSchema.WANDER), vibMax = T.F(VoiceSchema.VIB_MAX);
            float murLevel = T.F(VoiceSchema.MUR_LEVEL), noiseLevel = T.F(VoiceSchema.NOISE_LEVEL);
            float bassLevel = n.Tone == Tone.Purr ? bassPurr : n.Tone == Tone.Click ? 0 : bassAmt;
            float dur = Math.Max(1f, v.S1 - v.S0);
            float atkR = Math.Max(atkFloor, n.Atk);
            float relR = Math.Max(relFloor, n.Rel);
            if (minAtk > 0 && n.Tone != Tone.Click && atkR < minAtk) atkR = minAtk;
            atkR *= _fs;
            relR *= _fs;
            float vibCap = vibMax > 0 && n.VibHz > vibMax ? vibMax : n.VibHz;
            double ang = (Math.Max(-1f, Math.Min(1f, n.Pan)) + 1.0) * Math.PI * 0.25;
            double pgL = Math.Cos(ang), pgR = Math.Sin(ang);
            double ratio = detuneC > 0 ? Math.Pow(2.0, ((v.Rng & 1u) == 0 ? 1 : -1) * detuneC / 1200.0) : 1;
            float wr1 = (v.Rng & 0xFFFFu) / 65536f, wr2 = ((v.Rng >> 16) & 0xFFFFu) / 65536f;
            float bassAtk = Math.Max(0.03f, atkR / _fs * T.F(VoiceSchema.BASS_ATK)) * _fs;
            float bassTail = relR + T.F(VoiceSchema.BASS_REL) * _fs;
            for (long s = a; s < z; s++)
            {
                float u = (float)(s - v.S0) / dur; if (u > 1) u = 1;
                float tsec = (float)((s - v.S0) * _invFs);
                float sem = Quad(n.P0, n.P1, n.P2, u);
                if (n.Scoop != 0) sem -= n.Scoop * (float)Math.Exp(-tsec / scoopTau);
                if (n.Vib > 0) sem += n.Vib * (float)Math.Sin(2.0 * Math.PI * vibCap * tsec) * Math.Min(1f, tsec / vibRamp);
                if (wanderC > 0) sem += wanderC * 0.00625f * (float)(Math.Sin(2.0 * Math.PI * (wr1 + 0.73 * tsec)) +
                                                                     0.6 * Math.Sin(2.0 * Math.PI * (wr2 + 1.31 * tsec)));
                float f = n.F0 * (float)Math.Pow(2.0, sem / 12.0);
                if (f > knee) f = knee + (f - knee) * kneeK;   // soft ceiling
                if (f < pitchMin) f = pitchMin;
                float ten = n.B0 + (n.B1 - n.B0) * u; if (ten < 0) ten = 0; if (ten > 1) ten = 1;
                double inc = f * _invFs;
                v.Ph += inc; if (v.Ph >= 1) v.Ph -= Math.Floor(v.Ph);
                double Ph = v.Ph, incD = inc * ratio;
                if (detuneC > 0) { v.PhD += incD; if (v.PhD >= 1) v.PhD -= Math.Floor(v.PhD); }
                float y;
                switch (n.Tone)
                {
                    case Tone.Coo:
                    {
                        double ph = 2 * Math.PI * Ph;
                        float h2 = cooH2 + cooH2B * ten, h3 = cooH3 + cooH3B * ten * ten;
                        y = (float)(Math.Sin(ph) + h2 * Math.Sin(2 * ph) + h3 * Math.Sin(3 * ph)) * cooGain;
                        if (detuneC > 0)
                        {
                            double phD = 2 * Math.PI * v.PhD;
                            float yd = (float)(Math.Sin(phD) + h2 * Math.Sin(2 * phD) + h3 * Math.Sin(3 * phD)) * cooGain;
                            y = 0.5f * (y + yd);
                        }
                        break;
                    }
                    case Tone.Blip:
                    {
                        float duty = blipDuty;
                        float dtA = (float)inc;
                        float sq = ((float)Ph < duty ? 1f : -1f) + Blep((float)Ph, dtA) - Blep(Frac((float)Ph + 1f - duty), dtA);
                        if (detuneC > 0)
                        {
                            float phD = (float)v.PhD, incDF = (float)incD;
                            float sqD = (phD < duty ? 1f : -1f) + Blep(phD, incDF) - Blep(Frac(phD + 1f - duty), incDF);
                            sq = 0.5f * (sq + sqD);
                        }
                        float fc = Math.Min(blipCutMax, f * (blipCut + blipCutB * ten));
                        float d = (float)(2 * Math.Sin(Math.PI * Math.Min(fc * _invFs, 0.24f)));
                        float q = blipDamp;
                        v.Lp1 += d * v.Bp;
                        float hp = sq - v.Lp1 - q * v.Bp;
                        v.Bp += d * hp;
                        y = v.Lp1 * blipGain;   // low pass
                        break;
                    }
                    case Tone.Bloop:
                    {
                        float idx = (bloopIdx + bloopIdxB * ten) * (bloopSet + bloopSetK * (float)Math.Exp(-tsec / bloopTau));
                        double ph = 2 * Math.PI * Ph;
                        y = (float)Math.Sin(ph + idx * Math.Sin(ph)) * bloopGain;
                        if (detuneC > 0)
                        {
                            double phD = 2 * Math.PI * v.PhD;
                            y = 0.5f * (y + (float)Math.Sin(phD + idx * Math.Sin(phD)) * bloopGain);
                        }
                        break;
                    }
                    case Tone.Squeak:
                    {
                        v.Ph2 += inc * 2; if (v.Ph2 >= 1) v.Ph2 -= Math.Floor(v.Ph2);
                        double ph = 2 * Math.PI * Ph;
                        float idx = sqkIdx + sqkIdxB * ten;
                        y = (float)Math.Sin(ph + idx * Math.Sin(2 * Math.PI * v.Ph2)) * sqkGain;
                        if (detuneC > 0)
                        {
                            v.Ph2D += incD * 2; if (v.Ph2D >= 1) v.Ph2D -= Math.Floor(v.Ph2D);
                            double phD = 2 * Math.PI * v.PhD;
                            y = 0.5f * (y + (float)Math.Sin(phD + idx * Math.Sin(2 * Math.PI * v.Ph2D)) * sqkGain);
                        }
                        break;
                    }
                    case Tone.Purr:
                    {
                        float duty = purrDuty;
                        float dt = (float)inc;
                        float sq = ((float)Ph < duty ? 1f : -1f) + Blep((float)Ph, dt) - Blep(Frac((float)Ph + 1f - duty), dt);
                        v.Ph2 += n.TrillHz * _invFs; if (v.Ph2 >= 1) v.Ph2 -= Math.Floor(v.Ph2);
                        float cl = 0.5f + 0.5f * (float)Math.Sin(2 * Math.PI * v.Ph2);
                        cl = purrPow == 3.0 ? cl * cl * cl : (float)Math.Pow(cl, purrPow);
                        float k = 1f - (float)Math.Exp(-2 * Math.PI * (purrCut + purrCutB * ten) * _invFs);
                        v.Lp1 += (sq * cl - v.Lp1) * k;
                        v.Lp2 += (v.Lp1 - v.Lp2) * k;
                        y = v.Lp2 * purrGain;
                        break;
                    }
                    default:
                        y = (float)Math.Sin(2 * Math.PI * clkTHz * tsec) * (float)Math.Exp(-tsec / clkTTau) * clkTGain;
                        break;
                }
                if (n.Click > 0 && tsec < clickLen) y += n.Click * clickLvl * (float)Math.Sin(2 * Math.PI * clickHz * tsec) * (float)Math.Exp(-tsec / clickTau);
                if (n.Trill > 0 && n.Tone != Tone.Purr)
                {
                    float lfo = 0.5f + 0.5f * (float)Math.Sin(2 * Math.PI * n.TrillHz * tsec);
                    y *= trillBend == 1f ? 1f - n.Trill * (1f - lfo * lfo) : 1f - Math.Min(1f, n.Trill * trillBend) * (1f - lfo * lfo);
                }
                long lt = s - v.S0;
                float env;
                if (lt < atkR) env = 0.5f - 0.5f * (float)Math.Cos(Math.PI * lt / atkR);
                else if (s < v.S1) env = 1f;
                else { float w = (s - v.S1) / relR; env = w >= 1 ? 0 : 0.5f + 0.5f * (float)Math.Cos(Math.PI * w); }
                float sample = y * env * n.Gain;
                if (toneLevel != 1) sample *= toneLevel;
                if (bassLevel > 0)
                {
                    float bf = n.Tone == Tone.Purr ? f : f * 0.5f;
                    if (v.BassF <= 0) v.BassF = bf; else v.BassF += (bf - v.BassF) * 0.0025f;
                    v.PhB += v.BassF * _invFs; if (v.PhB >= 1) v.PhB -= Math.Floor(v.PhB);
                    float bassEnv;
                    if (lt < bassAtk) bassEnv = 0.5f - 0.5f * (float)Math.Cos(Math.PI * lt / bassAtk);
                    else if (s < v.S1) bassEnv = 1f;
                    else { float w = (s - v.S1) / bassTail; bassEnv = w >= 1 ? 0 : 0.5f + 0.5f * (float)Math.Cos(Math.PI * w); }
                    float under = (float)Math.Sin(2.0 * Math.PI * v.PhB);
                    if (n.Tone == Tone.Purr)
                    {
                        float amb = 0.5f + 0.5f * (float)Math.Sin(2 * Math.PI * v.Ph2);
                        under *= 0.35f + 0.65f * amb * amb;
                    }
                    sample += bassLevel * under * bassEnv * n.Gain;
                }
                if (murLevel > 0 && n.Tone != Tone.Click) sample += Murmur(v, T, f, ten, n.Trill, tsec, inc) * env * n.Gain * murLevel;
                if (noiseLevel > 0) sample += Noise(v, T, tsec) * (T.On(VoiceSchema.NOISE_ONSET) ? (float)Math.Exp(-tsec / 0.03f) : env) * n.Gain * noiseLevel;
                v.Hp += (sample - v.Hp) * topCoef;
                sample = v.Hp;
                if (v.Cut)
                {
                    float fade = 1f - (s - v.CutAt) / (FadeS * _fs);
                    sample *= fade > 0 ? fade : 0;
                }
                int p = (int)((offset + (s - _t)) * channels);
                if (p < 0 || p + channels > buf.Length) continue;
                if (channels == 1) buf[p] += sample;
                else
                {
                    buf[p] += (float)(sample * pgL);
                    buf[p + 1] += (float)(sample * pgR);
                }
            }
        }

        /// <summary>The body murmur: a jittered band-limited saw through a closed and an open resonator pair, blended by tension and loudness-normalised once per 16-sample block.</summary>
        private float Murmur(Slot v, VoiceTune T, float f, float br, float noteTrill, float tsec, double dph)
        {
            if ((v.Step++ & 15) == 0)
            {
                float closedHz = Math.Max(f * 1.04f, T.F(VoiceSchema.MUR_CLOSED));
                float closed2 = Math.Max(closedHz * 2.2f, T.F(VoiceSchema.MUR_CLOSED2));
                float openHz = Math.Max(f * 1.08f, T.F(VoiceSchema.MUR_OPEN));
                float open2 = Math.Max(openHz * 1.5f, T.F(VoiceSchema.MUR_OPEN2));
                float nyq = 0.45f * _fs;
                v.RC1.Set(Math.Min(closedHz, nyq), T.F(VoiceSchema.MUR_CLOSEDBW) + 0.12f * closedHz, _invFs);
                v.RC2.Set(Math.Min(closed2, nyq), 190f, _invFs);
                v.RO1.Set(Math.Min(openHz, nyq), 110f + 0.1f * openHz, _invFs);
                v.RO2.Set(Math.Min(open2, nyq), 220f, _invFs);
                float norm = T.F(VoiceSchema.MUR_NORM);
                if (norm > 0f)
                {
                    double w0 = 2 * Math.PI * f * _invFs;
                    double t = 0.0, u = 0.0;
                    double k = Math.Min(1.0, br * T.F(VoiceSchema.MUR_OPENBY));
                    for (int j = 1; j <= 6; j++)
                    {
                        double x = w0 * j;
                        if (x >= 2.827433388230814) break;   // 0.9 pi
                        double cx1 = Math.Cos(x), sx1 = Math.Sin(x), cx2 = Math.Cos(2 * x), sx2 = Math.Sin(2 * x);
                        double q = 1.0 / j;
                        v.RC1.Response(cx1, sx1, cx2, sx2, out double a1, out double b1);
                        v.RC2.Response(cx1, sx1, cx2, sx2, out double a2, out double b2);
                        double cr = a1 * a2 - b1 * b2, ci = a1 * b2 + b1 * a2;
                        v.RO1.Response(cx1, sx1, cx2, sx2, out a1, out b1);
                        v.RO2.Response(cx1, sx1, cx2, sx2, out a2, out b2);
                        double orr = a1 * a2 - b1 * b2, oi = a1 * b2 + b1 * a2;
                        double cw = cr * (1.0 - k) + orr * k, cx = ci * (1.0 - k) + oi * k;
                        t += q * q * (cw * cw + cx * cx); u += q * q;
                    }
                    if (u > 0.0)
                    {
                        float lg = 0.5f * (float)Math.Log((t + 1e-18) / u);
                        if (!v.GPrimedM) { v.LogGM = lg; v.GPrimedM = true; }
                        else v.LogGM += (lg - v.LogGM) * 0.5f;
                        v.NormM = (float)Math.Exp(-norm * v.LogGM);
                    }
                }
                else v.NormM = 1f;
            }
            v.PhM += dph * v.JitM;
            if (v.PhM >= 1)
            {
                v.PhM -= 1;
                v.NRng ^= v.NRng << 13; v.NRng ^= v.NRng >> 17; v.NRng ^= v.NRng << 5;
                float jitNoise = (v.NRng >> 8) * (1f / (1 << 23)) - 1f;
                v.NRng ^= v.NRng << 13; v.NRng ^= v.NRng >> 17; v.NRng ^= v.NRng << 5;
                float shimNoise = (v.NRng >> 8) * (1f / (1 << 23)) - 1f;
                v.JitM = 1f + jitNoise * T.F(VoiceSchema.MUR_JIT);
                v.ShimM = 1f + shimNoise * T.F(VoiceSchema.MUR_SHIM);
            }
            float ph = (float)v.PhM;
            float s = 2f * ph - 1f - Blep(ph, (float)dph);
            float tilt = Math.Min(4000f, f * (T.F(VoiceSchema.MUR_TILT) + T.F(VoiceSchema.MUR_TILTB) * br));  // brighter with tension, ceiling 4 kHz
            float k1 = 1f - (float)Math.Exp(-2 * Math.PI * tilt * _invFs);
            v.LpM += (s - v.LpM) * k1;
            float sV = v.LpM * v.ShimM;
            float roll = Math.Min(1f, T.F(VoiceSchema.MUR_ROLL) + noteTrill);
            if (roll > 0)
            {
                v.RollPh += T.F(VoiceSchema.MUR_ROLLHZ) * _invFs;
                if (v.RollPh >= 1) v.RollPh -= 1;
                float rw = (float)Math.Sqrt(0.5 + 0.5 * Math.Cos(2 * Math.PI * v.RollPh));
                sV *= 1f - roll * 0.92f * (1f - rw);
            }
            float c1 = v.RC2.Run(v.RC1.Run(sV));
            float open = Math.Min(1f, br * T.F(VoiceSchema.MUR_OPENBY));
            float o1 = v.RO2.Run(v.RO1.Run(sV));
            return (c1 * (1f - open) + o1 * open) * v.NormM * 0.5f;
        }

        private float Noise(Slot v, VoiceTune T, float tsec)
        {
            if ((v.Step & 15) == 0 || tsec == 0)
            {
                float nf = Math.Min(T.F(VoiceSchema.NOISE_HZ), 0.45f * _fs);
                v.RN.Set(nf, nf / Math.Max(0.2f, T.F(VoiceSchema.NOISE_Q)), _invFs);
            }
            v.NRng ^= v.NRng << 13; v.NRng ^= v.NRng >> 17; v.NRng ^= v.NRng << 5;
            float w = (v.NRng >> 8) * (1f / (1 << 23)) - 1f;
            float hp = w - v.NPrev; v.NPrev = w;                           // pre-emphasis
            return v.RN.Run(hp) * 2.5f;
        }

        private static float BedShare(Slot v, VoiceTune T)
        {
            switch (v.N.Role)
            {
                case 1: return 1f;
                case 2: return T.F(VoiceSchema.BED_TALK);
                case 3: return T.F(VoiceSchema.BED_MUMBLE);
                default: return 0f;
            }
        }

        /// <summary>A breathing noise bed: jittered impulses through two resonators, following the share of sounding voices.</summary>
        private void RenderBed(float[] buf, int offset, int frames, int channels, float target, VoiceTune T)
        {
            _bedR1.Set(T.F(VoiceSchema.BED_RES1), T.F(VoiceSchema.BED_BW1), _invFs);
            _bedR2.Set(T.F(VoiceSchema.BED_RES2), T.F(VoiceSchema.BED_BW2), _invFs);
            float rate = T.F(VoiceSchema.BED_RATE), jit = T.F(VoiceSchema.BED_JIT), mix2 = T.F(VoiceSchema.BED_MIX2);
            float inhale = T.F(VoiceSchema.BED_INHALE);
            double breath = T.V[VoiceSchema.BED_BREATH];
            float fade = 1f - (float)Math.Exp(-1.0 / (Math.Max(0.005, T.V[VoiceSchema.BED_SMOOTH]) * _fs));
            for (int k = 0; k < frames; k++)
            {
                _bedDrive += (target - _bedDrive) * fade;   // one-pole envelope
                if (_bedDrive < 1e-5f && target <= 0) { _bedDrive = 0; continue; }
                _bedPh += rate * _invFs;
                float src = 0f;
                if (_bedPh >= _bedNext)
                {
                    _bedPh -= _bedNext;
                    _bedRng ^= _bedRng << 13; _bedRng ^= _bedRng >> 17; _bedRng ^= _bedRng << 5;
                    _bedNext = 1f + (((_bedRng >> 8) * (1f / (1 << 23))) - 1f) * jit;
                    _bedRng ^= _bedRng << 13; _bedRng ^= _bedRng >> 17; _bedRng ^= _bedRng << 5;
                    _bedAmp = 1f + (((_bedRng >> 8) * (1f / (1 << 23))) - 1f) * 0.15f;
                    src = _bedAmp;
                }
                _bedBreath += breath * _invFs;
                if (_bedBreath >= 1) _bedBreath -= 1;
                double b = _bedBreath;
                float env = b < 0.56 ? (float)Math.Sin(Math.PI * b / 0.56)
                                     : inhale * (float)Math.Sin(Math.PI * (b - 0.56) / 0.44);
                env = 0.25f + 0.75f * env;
                float y = (_bedR1.Run(src) + _bedR2.Run(src) * mix2) * _bedDrive * env * 41f;
                int p = (offset + k) * channels;
                if (p + channels > buf.Length) break;
                if (channels == 1) buf[p] += y;
                else { buf[p] += y * 0.7071f; buf[p + 1] += y * 0.7071f; }
            }
        }

        /// <summary>A one-pole coefficient given at 48 kHz, scaled to this rate.</summary>
        private float Coef48(float k48)
        {
            if (_fs == 48000f) return k48;
            if (!(k48 > 0)) return 0;
            if (k48 >= 1) return 1;
            return 1f - (float)Math.Pow(1 - k48, 48000.0 / _fs);
        }

        private static float Quad(float a, float m, float c, float u)
        {
            float b = 4 * m - 3 * a - c;
            float d = 2 * (a + c) - 4 * m;
            return a + b * u + d * u * u;
        }
        private static float Frac(float x) { return x - (float)Math.Floor(x); }

        /// <summary>Two-sample polynomial band-limited step correction.</summary>
        private static float Blep(float t, float dt)
        {
            if (dt <= 0) return 0;
            if (t < dt) { float u = t / dt; return u + u - u * u - 1f; }
            if (t > 1f - dt) { float u = (t - 1f) / dt; return u * u + u + u + 1f; }
            return 0;
        }

        private sealed class Slot
        {
            public bool On;
            public Note N;
            public long S0, S1, SEnd;
            public bool Cut;
            public long CutAt;
            public double Ph, Ph2;
            public double PhD, Ph2D;        // the detuned oscillator's phases
            public double PhB;
            public float Lp1, Lp2, Bp, Hp;
            public float Lp1D, BpD;
            public float BassF;   // the held bass frequency (0 until the first sample)
            public uint Rng;
            public double PhM;               // the body murmur's saw phase
            public float LpM;                // its source filter
            public float LogGM;              // the normaliser's log gain, carried across blocks (reset at Add)
            public bool GPrimedM;            // its first block seeds LogGM without smoothing
            public double RollPh;
            public Reso RC1, RC2, RO1, RO2;  // the closing and opening resonator pairs
            public float JitM = 1f, ShimM = 1f;
            public float NormM = 1f;         // the murmur's loudness normaliser
            public float SrcPrev;
            public uint NRng;                 // the body's noise generator and pre-emphasis state
            public float NPrev;
            public Reso RN;
            public int Step;
        }
    }

    /// <summary>A two-pole resonator.</summary>
    public struct Reso
    {
        private float _a, _b, _c;
        private float _y1, _y2;

        public void Set(float f, float bw, float invFs)
        {
            double r = Math.Exp(-Math.PI * bw * invFs);
            _c = (float)(-r * r);
            _b = (float)(2 * r * Math.Cos(2 * Math.PI * f * invFs));
            _a = 1f - _b - _c;
        }

        public float Run(float x)
        {
            // a non-finite output resets the state
            float y = _a * x + _b * _y1 + _c * _y2;
            _y2 = _y1; _y1 = y;
            if (float.IsNaN(y) || float.IsInfinity(y)) { _y1 = _y2 = 0; return 0; }
            return y;
        }

        /// <summary>The resonator's complex response at angular frequency w, given the cosine and sine of w and 2w.</summary>
        public void Response(double cw, double sw, double c2, double s2, out double re, out double im)
        {
            double dre = 1 - _b * cw - _c * c2, dim = _b * sw + _c * s2, den = dre * dre + dim * dim;
            if (den < 1e-30) den = 1e-30;
            re = _a * dre / den; im = -_a * dim / den;
        }

        public void Clear() { _y1 = _y2 = 0; }
    }
}

using System;
using System.Runtime.CompilerServices;

namespace Buddies.Body.Kit
{
    /// <summary>
    /// The buddy's soundboard. One function per sound; each takes its draws in
    /// a fixed order off the shared seeded stream, so a given seed and start
    /// time always sound the same.
    /// </summary>
    public static class VoiceSounds
    {
        public const int KIND_CHATTER = 0, KIND_ASK = 1, KIND_EXCITED = 2, KIND_MUSE = 3;

        // The tuning in effect for the current Play/Word/Mumble/Babble call.
        [ThreadStatic] private static VoiceTune T;

        // Word()'s reused per-thread scratch, so many words in one frame
        // don't allocate per call.
        [ThreadStatic] private static char[] _vow;
        [ThreadStatic] private static byte[] _onset;

        // the per-syllable consonant flags Word() packs into `onset`
        private const byte ON_SOFT = 1, ON_HARD = 2, ON_GLIDE = 4, ON_R = 8;

        private static float F(int id) { return (float)T.V[id]; }
        private static double D(int id) { return T.V[id]; }

        private static Note N(VoiceIdentity v, double t, float dur,
            float p0, float p1, float p2, float b0, float b1, float gain)
        {
            // Brightness is scaled by BR_BASE + BR_BY × voice brightness, then clamped to 0..1.
            // For example, base 0.5, by 0.5 and brightness 0.4 give a factor of 0.7, so b0 0.8
            // becomes 0.56.
            float a = F(VoiceSchema.BR_BASE), b = F(VoiceSchema.BR_BY);
            return Note.Of(t, dur, v.Tone, v.F0,
                p0 * v.Range, p1 * v.Range, p2 * v.Range,
                Clamp01(b0 * (a + b * v.Bright)), Clamp01(b1 * (a + b * v.Bright)), gain);
        }

        /// <summary>N() with the over-tone shape overridden.</summary>
        private static Note Nt(VoiceIdentity v, Tone tone, double t, float dur,
            float p0, float p1, float p2, float b0, float b1, float gain)
        {
            Note n = N(v, t, dur, p0, p1, p2, b0, b1, gain);
            n.Tone = tone;
            return n;
        }

        private static float Clamp01(float x) { return x < 0f ? 0f : x > 1f ? 1f : x; }

        /// <summary>
        /// Maps a tone choice to the over-tone shape a note wears; any choice
        /// without its own shape keeps the voice's own tone.
        /// </summary>
        private static Tone ToneOf(int choice, VoiceIdentity v)
        {
            switch (choice)
            {
                case 1: return Tone.Coo;
                case 2: return Tone.Blip;
                case 3: return Tone.Bloop;
                case 4: return Tone.Squeak;
                case 5: return Tone.Purr;
                case 6: return Tone.Click;
                // Choices 7 and 8 depend on the voice's own tone: 7 keeps it unless it is blip
                // (then coo), 8 gives bloop unless it is squeak (then coo).
                case 7: return v.Tone != Tone.Blip ? v.Tone : Tone.Coo;
                case 8: return v.Tone != Tone.Squeak ? Tone.Bloop : Tone.Coo;
                default: return v.Tone;
            }
        }

        /// <summary>
        /// A tone choice held as a tuning value: zero or below keeps the voice's
        /// own tone, anything else goes through ToneOf.
        /// </summary>
        private static Tone ToneX(double choiceAsFloat, VoiceIdentity v)
        {
            // The value is rounded, so anything below 0.5 keeps the voice's own tone.
            int c = (int)Math.Round(choiceAsFloat);
            return c > 0 ? ToneOf(c, v) : v.Tone;
        }

        /// <summary>build one authored note, the schema's recipe for it, at time 't',
        /// with the sound's shared jitter and level passed in.
        /// Purely mechanical: nothing here knows WHICH note it's building.</summary>
        private static Note Tpl(NoteT n, VoiceIdentity v, double t, float jp, float lvl)
        {
            float jf = jp * F(n.Jp);
            Note note = N(v, t + D(n.At), F(n.Dur),
                F(n.P0) + jf, F(n.P1) + jf, F(n.P2) + jf,
                F(n.B0), F(n.B1), F(n.Gain) * lvl);
            note.Atk = F(n.Atk); note.Rel = F(n.Rel);
            note.Scoop = F(n.Scoop); note.Vib = F(n.Vib); note.VibHz = F(n.VibHz);
            note.Trill = F(n.Trill); note.TrillHz = F(n.TrillHz); note.Click = F(n.Click);
            // A tone choice is rounded to the nearest integer, so tuning values such as 2.4 still
            // select choice 2.
            note.Tone = ToneOf((int)Math.Round(T.V[n.Tone]), v);
            return note;
        }

        /// <summary>Plays a sound by its index in the schema: the babble kinds go
        /// to Babble, the others are built from their tuned parameters and
        /// authored notes, and a sound without its own arm plays its authored
        /// notes as written.</summary>
        public static float Play(int sound, VoiceIdentity v, double t, VoiceRng r,
            NoteSink o, VoiceTune tune)
        {
            // T is thread-static and replaced on every entry, so the helpers below read this
            // call's tuning; a null tune falls back to the defaults.
            T = tune ?? VoiceTune.Defaults();
            if (sound < 0 || sound >= VoiceSchema.Sounds.Count) return 0f;
            SoundT s = VoiceSchema.Sounds[sound];
            // A sound switched off in the tuning adds no notes, draws nothing from the random
            // stream and lasts zero seconds.
            if (!T.On(s.On)) return 0f;
            switch (s.Name)
            {
                case "babble":
                    return Babble(v, t, F(VoiceSchema.BB_SECONDS), KIND_CHATTER, r, o, T);
                case "ask":
                    return Babble(v, t, F(VoiceSchema.BB_SECONDS), KIND_ASK, r, o, T);
                case "excited":
                    return Babble(v, t, F(VoiceSchema.BB_SECONDS), KIND_EXCITED, r, o, T);
                case "muse":
                    return Babble(v, t, F(VoiceSchema.BB_SECONDS_MUSE), KIND_MUSE, r, o, T);
                // "word" needs text, so through Play it is silent; Word() sounds it instead.
                case "word":
                    return 0f;
            }
            // The shared jitter is drawn before any arm runs; moving this draw would shift every
            // later draw and change the sound for the same seed.
            float jit = r.J(F(s.Jitter));
            float lvl = F(s.Level);
            switch (s.Name)
            {
                case "giggle":
                { // a quick run of short high taps, the same pitch sliding a touch lower each one
                    // The count is a fixed minimum plus a random extra below X[1], truncated: with
                    // X[0] = 3 and X[1] = 2.5 the count is 3, 4 or 5.
                    int count = T.Int(s.X[0]) + (int)(r.U() * F(s.X[1]));
                    double from = t;
                    Tone tone = ToneX(T.V[s.X[20]], v);
                    for (int i = 0; i < count; i++)
                    {
                        float p = F(s.X[2]) - i * F(s.X[3]) + jit + r.J(F(s.X[4]));
                        Note note = N(v, from, F(s.X[5]) + r.J(F(s.X[6])),
                            p + F(s.X[7]), p + F(s.X[8]), p + F(s.X[9]),
                            F(s.X[10]), F(s.X[11]), (F(s.X[12]) - i * F(s.X[13])) * lvl);
                        note.Atk = F(s.X[14]); note.Rel = F(s.X[15]); note.Scoop = F(s.X[16]);
                        note.Tone = tone;
                        o.Add(note);
                        // a small, random gap so each is its own tap
                        from += F(s.X[17]) + r.J(F(s.X[18]));
                    }
                    // The duration is measured to where the next tap would start, plus X[19] of
                    // tail, not to the last tap's end.
                    return (float)(from - t) + F(s.X[19]);
                }
                case "laugh":
                { // ha-ha-ha: short syllables, each lower than the last, then the
                  // sound's authored closing note
                    int count = T.Int(s.X[0]) + (int)(r.U() * F(s.X[1]));
                    double from = t;
                    for (int i = 0; i < count; i++)
                    {
                        float p = F(s.X[2]) - i * F(s.X[3]) + jit;
                        Note note = N(v, from, F(s.X[4]),
                            p + F(s.X[5]), p + F(s.X[6]), p + F(s.X[7]),
                            F(s.X[8]), F(s.X[9]), F(s.X[10]) * lvl);
                        note.Atk = F(s.X[11]); note.Rel = F(s.X[12]); note.Click = F(s.X[13]);
                        o.Add(note);
                        from += F(s.X[14]) + r.J(F(s.X[15]));
                    }
                    // The closing note starts at the slot after the last syllable, so it never
                    // overlaps the run.
                    o.Add(Tpl(s.Notes[0], v, from, jit, lvl));
                    return (float)(from - t) + F(s.X[16]);
                }
                case "chuckle":
                { // a quieter laugh: the authored syllable repeated, each a step lower
                    int count = T.Int(s.X[0]);
                    double from = t;
                    for (int i = 0; i < count; i++)
                    {
                        // Every repeat reuses the single authored note, shifted X[1] lower each
                        // time; only the shared jitter varies, and no draws are taken per repeat.
                        NoteT nt = s.Notes[0];
                        float js = jit * F(nt.Jp);
                        Note note = N(v, from + D(nt.At), F(nt.Dur),
                            F(nt.P0) + js - i * F(s.X[1]), F(nt.P1) + js - i * F(s.X[1]),
                            F(nt.P2) + js - i * F(s.X[1]), F(nt.B0), F(nt.B1),
                            F(nt.Gain) * lvl);
                        note.Atk = F(nt.Atk); note.Rel = F(nt.Rel);
                        note.Scoop = F(nt.Scoop); note.Vib = F(nt.Vib);
                        note.VibHz = F(nt.VibHz); note.Trill = F(nt.Trill);
                        note.TrillHz = F(nt.TrillHz); note.Click = F(nt.Click);
                        note.Tone = ToneOf((int)Math.Round(T.V[nt.Tone]), v);
                        o.Add(note);
                        from += F(s.X[2]);
                    }
                    return (float)(from - t) + F(s.X[3]);
                }
                case "purr":
                { // a held, very buzzy note with the authored body note under it,
                  // repeated at a fixed period
                    int purrs = T.Int(s.X[0]);
                    for (int u = 0; u < purrs; u++)
                    {
                        // Purrs repeat at a fixed period from t, each with its body note at the
                        // same start. The return is the sound's authored length, not the span of
                        // the repeats.
                        double start = t + u * D(s.X[1]);
                        Note note = Note.Of(start, F(s.X[2]), Tone.Purr, v.F0 * F(s.X[3]),
                            F(s.X[4]), F(s.X[5]), F(s.X[6]), F(s.X[7]), F(s.X[8]), F(s.X[9]) * lvl);
                        note.TrillHz = F(s.X[10]) + r.J(F(s.X[11]));
                        note.Atk = F(s.X[12]); note.Rel = F(s.X[13]);
                        note.Role = Note.RolePurr;
                        o.Add(note);
                        Note body = Tpl(s.Notes[0], v, t + u * D(s.X[1]), jit, lvl);
                        body.Role = Note.RolePurr;
                        o.Add(body);
                    }
                    return F(s.Len);
                }
                case "mumble":
                { // the mumble on its own, its last syllable lifted by the sound's rise
                    return Mumble(v, t, F(VoiceSchema.MB_SECONDS), r, o, F(s.X[0]), T);
                }
                case "hum":
                { // a wordless hum: a few held syllables at authored pitches
                    // The count is clamped to 1..5 because pitches come from X[0]..X[4]; a larger
                    // value would read X[5] onward, which hold other parameters.
                    int count = System.Math.Max(1, System.Math.Min(5, T.Int(s.X[5])));
                    double from = t;
                    Tone tone = ToneX(T.V[s.X[16]], v);
                    for (int i = 0; i < count; i++)
                    {
                        // Each syllable's own pitch plus a shared offset, with the jitter scaled
                        // by X[7].
                        float p = F(s.X[i]) + F(s.X[6]) + jit * F(s.X[7]);
                        Note note = Nt(v, tone, from, i == count - 1 ? F(s.X[9]) : F(s.X[8]), p, p, p,
                            F(s.X[10]), F(s.X[10]), F(s.X[11]) * lvl);
                        note.Atk = F(s.X[12]); note.Rel = F(s.X[13]);
                        note.Role = Note.RoleMumble;
                        o.Add(note);
                        from += F(s.X[14]);
                    }
                    return (float)(from - t) + F(s.X[15]);
                }
                case "whimper":
                { // a few short notes drifting down, each quieter, with a faint tremble
                    double from = t;
                    int count = T.Int(s.X[0]);
                    Tone tone = ToneX(T.V[s.X[15]], v);
                    for (int i = 0; i < count; i++)
                    {
                        float p = F(s.X[1]) - i * F(s.X[2]) + jit;
                        Note note = Nt(v, tone, from, F(s.X[3]),
                            p, p + F(s.X[4]), p + F(s.X[5]),
                            F(s.X[6]), F(s.X[7]), (F(s.X[8]) - i * F(s.X[9])) * lvl);
                        note.Vib = F(s.X[10]); note.VibHz = F(s.X[11]);
                        note.Atk = F(s.X[12]); note.Rel = F(s.X[13]);
                        o.Add(note);
                        from += F(s.X[14]);
                    }
                    return (float)(from - t);
                }
                case "cry":
                { // four notes with vibrato, then the sound's two authored notes
                    double from = t;
                    Tone tone = ToneX(T.V[s.X[18]], v);
                    // The second note is followed by gap X[16] and the others by X[15]; the two
                    // authored notes that follow both start where the fourth note's slot ends.
                    for (int n = 0; n < 4; n++)
                    {
                        float p = F(s.X[n]);
                        Note note = Nt(v, tone, from, n == 3 ? F(s.X[7]) : F(s.X[6]),
                            p + F(s.X[4]) + jit, p + jit, p + F(s.X[5]) + jit,
                            F(s.X[8]), F(s.X[9]),
                            F(s.X[10]) * lvl);
                        note.Vib = F(s.X[11]); note.VibHz = F(s.X[12]);
                        note.Atk = F(s.X[13]); note.Rel = F(s.X[14]);
                        o.Add(note);
                        // X[16] only applies after the second note, giving the cry its uneven
                        // rhythm.
                        from += n == 1 ? D(s.X[16]) : D(s.X[15]);
                    }
                    o.Add(Tpl(s.Notes[0], v, from, jit, lvl));
                    o.Add(Tpl(s.Notes[1], v, from, jit, lvl));
                    return (float)(from - t) + F(s.X[17]);
                }
                case "cheer":
                { // several notes sliding upward each a step higher and louder,
                  // the last one held longer with a trill
                    int count = T.Int(s.X[0]);
                    double from = t;
                    for (int n = 0; n < count; n++)
                    {
                        float p = F(s.X[1]) + n * F(s.X[2]) + jit;
                        // Only the final note uses the held duration X[4] and carries the trill;
                        // with a count of 1 the only note is also the last.
                        Note note = N(v, from, n == count - 1 ? F(s.X[4]) : F(s.X[3]),
                            p + F(s.X[5]), p + F(s.X[6]), p + F(s.X[7]),
                            F(s.X[8]), F(s.X[9]), (F(s.X[10]) + n * F(s.X[11])) * lvl);
                        note.Scoop = F(s.X[12]);
                        if (n == count - 1) { note.Trill = F(s.X[13]); note.TrillHz = F(s.X[14]); }
                        o.Add(note);
                        from += F(s.X[15]);
                    }
                    return (float)(from - t) + F(s.X[16]);
                }
                case "win":
                { // opens on the sound's authored note, then four notes follow it
                    o.Add(Tpl(s.Notes[0], v, t, jit, lvl));
                    // The four notes start X[4] after the opening note, not after its end.
                    double from = t + D(s.X[4]);
                    for (int n = 0; n < 4; n++)
                    {
                        float p = F(s.X[n]);
                        Note note = N(v, from, n == 3 ? F(s.X[6]) : F(s.X[5]),
                            p + jit, p + jit + F(s.X[7]), p + jit,
                            F(s.X[8]), F(s.X[9]), F(s.X[10]) * lvl);
                        note.Scoop = F(s.X[11]);
                        o.Add(note);
                        from += F(s.X[12]);
                    }
                    return (float)(from - t) + F(s.X[13]);
                }
                case "snore":
                { // one long purr hold with the sound's authored note over it
                    Note note = Note.Of(t, F(s.X[1]), Tone.Purr, v.F0 * F(s.X[0]), F(s.X[2]), F(s.X[3]),
                        F(s.X[4]), F(s.X[5]), F(s.X[6]), F(s.X[7]) * lvl);
                    note.TrillHz = F(s.X[8]); note.Atk = F(s.X[9]); note.Rel = F(s.X[10]);
                    note.Role = Note.RolePurr;
                    o.Add(note);
                    o.Add(Tpl(s.Notes[0], v, t, jit, lvl));
                    return F(s.Len);
                }
                default:
                { // a sound with no arm of its own plays its authored notes as written
                    // Sounds without an arm of their own play every authored note relative to t,
                    // offset only by each note's own At.
                    for (int i = 0; i < s.Notes.Length; i++)
                        o.Add(Tpl(s.Notes[i], v, t, jit, lvl));
                    return F(s.Len);
                }
            }
        }

        /// <summary>
        /// Mumbled syllables for 'seconds', the pitch wandering step by step
        /// within the mumble range. 'rise' lifts the end of the last syllable.
        /// </summary>
        public static float Mumble(VoiceIdentity v, double t, float seconds, VoiceRng r,
            NoteSink o, float rise, VoiceTune tune)
        {
            T = tune ?? VoiceTune.Defaults();
            double at = t;
            float rate = v.Rate * F(VoiceSchema.MB_RATE);
            float cur = r.J(F(VoiceSchema.MB_START));
            float lo = F(VoiceSchema.MB_LO), hi = F(VoiceSchema.MB_HI);
            // Syllables keep coming while the start is within 'seconds', so the last one can run
            // past it; the return reflects the full span plus the tail.
            while (at - t < seconds)
            {
                // Any of the 8 accent slots may be picked; the modulo keeps the index in range
                // even if U() returns exactly 1.
                int ai = v.Accent[(int)(r.U() * 8) % 8];
                float pn = 1f / rate * (F(VoiceSchema.MB_LEN) + r.U() * F(VoiceSchema.MB_LENRAND));
                // The pitch walks by a jittered step and is held within [MB_LO, MB_HI] after every
                // step.
                cur += r.J(F(VoiceSchema.MB_STEP)); cur = System.Math.Max(lo, System.Math.Min(hi, cur));
                // the last syllable's end carries the rise
                float p1 = at - t + pn >= seconds ? cur + rise : cur;
                Note note = N(v, at, pn * F(VoiceSchema.MB_FILL), cur, cur + F(VoiceSchema.MB_P1),
                    p1, F(VoiceSchema.MB_BR) + F(VoiceSchema.MB_BRBY) * F(VoiceSchema.SYL_BRIGHT[ai]),
                    F(VoiceSchema.MB_B1), F(VoiceSchema.MB_GAIN));
                note.Atk = F(VoiceSchema.MB_ATK); note.Rel = F(VoiceSchema.MB_REL);
                note.Role = Note.RoleMumble;
                if (F(VoiceSchema.SYL_TRILL[ai]) > 0f) { note.Trill = F(VoiceSchema.MB_TRILL); note.TrillHz = F(VoiceSchema.MB_TRILLHZ); }
                o.Add(note);
                at += pn;
            }
            return (float)(at - t) + F(VoiceSchema.MB_TAIL);
        }

        /// <summary>Babbled syllables for 'seconds', in groups of a few, shaped
        /// by the kind: chatter, ask (rising at the end), excited (faster,
        /// higher, louder) or muse. Each syllable's shape comes from the voice's
        /// accent table.
        /// </summary>
        public static float Babble(VoiceIdentity v, double t, float seconds, int kind, VoiceRng r,
            NoteSink o, VoiceTune tune)
        {
            T = tune ?? VoiceTune.Defaults();
            bool excited = kind == KIND_EXCITED, muse = kind == KIND_MUSE, ask = kind == KIND_ASK;
            // the emotion's own character: lift, energy(rate), and loudness
            float rate = v.Rate * (excited ? F(VoiceSchema.BB_RATE_EXC) : muse ? F(VoiceSchema.BB_RATE_MUSE) : 1f);
            float lift = excited ? F(VoiceSchema.BB_LIFT_EXC) : muse ? F(VoiceSchema.BB_LIFT_MUSE) : F(VoiceSchema.BB_LIFT_CHAT);
            float gain = excited ? F(VoiceSchema.BB_GAIN_EXC) : F(VoiceSchema.BB_GAIN);
            double at = t;
            while (at - t < seconds)
            {
                int syls = 1 + (int)(r.U() * F(VoiceSchema.BB_SYLS));
                for (int i = 0; i < syls; i++)
                {
                    // Progress runs from 0 toward 1 across 'seconds'; the sine contour peaks at
                    // the middle of the babble.
                    float prog = (float)((at - t) / seconds);
                    int ai = v.Accent[(int)(r.U() * 8) % 8];
                    // The first syllable of each group has a fixed length and takes no random
                    // draw, so it draws one value fewer than the others.
                    float pn = 1f / rate * (i == 0 ? F(VoiceSchema.BB_FIRST) : F(VoiceSchema.BB_SYLLEN) + r.U() * F(VoiceSchema.BB_SYLRAND));
                    float p = lift + F(VoiceSchema.BB_CONTOUR) * (float)System.Math.Sin(prog * System.Math.PI) + r.J(F(VoiceSchema.BB_JIT))
                        + (i == 0 ? F(VoiceSchema.BB_BOOST) : 0f);
                    // Ask rises linearly after ASKFROM; every other kind falls after ENDFROM, so
                    // only ask escapes the closing fall.
                    if (ask && prog > F(VoiceSchema.BB_ASKFROM)) p += F(VoiceSchema.BB_ASK) * (prog - F(VoiceSchema.BB_ASKFROM)) / F(VoiceSchema.BB_ASKLEN);
                    if (!ask && prog > F(VoiceSchema.BB_ENDFROM)) p -= F(VoiceSchema.BB_END) * (prog - F(VoiceSchema.BB_ENDFROM)) / F(VoiceSchema.BB_ENDLEN);
                    o.Add(Syl(v, at, pn * F(VoiceSchema.BB_FILL), p, ai, gain));
                    at += pn;
                }
                // A random pause separates groups; since the loop checks only at group starts, a
                // group can run past 'seconds'.
                at += D(VoiceSchema.BB_GAP) + r.U() * D(VoiceSchema.BB_GAPRAND);
            }
            return (float)(at - t);
        }

        private static Note Syl(VoiceIdentity v, double at, float d, float p, int ai, float gain)
        {
            float b = F(VoiceSchema.SYL_BRIGHT[ai]);
            bool sof = T.On(VoiceSchema.SYL_SOFT[ai]);
            Note m = N(v, at, d, p, p + F(VoiceSchema.BB_P1), p + F(VoiceSchema.BB_P2),
                b * (sof ? F(VoiceSchema.BB_SOFTBR) : 1f), b * F(VoiceSchema.BB_ENDBR), gain);
            m.Click = F(VoiceSchema.SYL_CLICK[ai]) * F(VoiceSchema.BB_CLICK);
            m.Scoop = F(VoiceSchema.SYL_SCOOP[ai]);
            float tr = F(VoiceSchema.SYL_TRILL[ai]);
            if (tr > 0f) { m.Trill = tr; m.TrillHz = F(VoiceSchema.BB_TRILLHZ); }
            m.Atk = sof ? F(VoiceSchema.BB_SOFTATK) : F(VoiceSchema.BB_ATK);
            m.Rel = F(VoiceSchema.BB_REL);
            m.Role = Note.RoleTalk;
            return m;
        }

        /// <summary>Sounds one word: a syllable per run of vowels, the consonants
        /// before it shaping its onset (soft, hard click, glide, trilled 'r'),
        /// and a trailing '?' lifting the end.</summary>
        public static float Word(VoiceIdentity v, double t, string w, VoiceRng r,
            NoteSink o, VoiceTune tune)
        {
            T = tune ?? VoiceTune.Defaults();
            if (_vow == null) { _vow = new char[32]; _onset = new byte[32]; }
            // Scratch is sized on first use per thread and reused; the loop below caps syllables
            // at 32 so these arrays are never overrun, and input beyond 48 characters is ignored.
            int n = 0; byte cur = 0;
            int stop = w != null ? System.Math.Min(w.Length, 48) : 0;
            for (int i = 0; i < stop && n < 32; i++)
            {
                char c = w[i];
                // Only ASCII capitals are lowered (adding 32 maps 'A' to 'a'); any other character
                // passes through and counts as neither vowel nor onset consonant.
                if (c >= 'A' && c <= 'Z') c = (char)(c + 32);
                if (IsVowel(c))
                {
                    // Only the first vowel of a run opens a syllable; the previous character is
                    // lowered first so "EA" and "ea" both count as one run. The i <= 0 test keeps
                    // w[i - 1] in range.
                    if (i <= 0 || !IsVowel(Lower(w[i - 1])))
                    {
                        // a run of vowels counts as one syllable
                        _vow[n] = c; _onset[n] = cur; n++; cur = 0;
                    }
                }
                else
                {
                    if (c == 'm' || c == 'n' || c == 'b' || c == 'h') cur |= ON_SOFT;
                    if (c == 'k' || c == 't' || c == 'p' || c == 'c' || c == 'q' || c == 'd' || c == 'g') cur |= ON_HARD;
                    if (c == 'l' || c == 'w' || c == 'y' || c == 'r' || c == 'v' || c == 'j') cur |= ON_GLIDE;
                    // 'r' also set ON_GLIDE on the line above, so an 'r' onset gets both the scoop
                    // and the trill.
                    if (c == 'r') cur |= ON_R;
                }
            }
            // With no vowel at all (including a null or empty word), one plain 'a' syllable with
            // no onset is sounded, so every call adds at least one note.
            if (n == 0) { _vow[0] = 'a'; _onset[0] = 0; n = 1; }   // a word with no vowel at all still gets sounded
            // Only the last character read is checked, so a '?' lying past the 48-character cut
            // does not count.
            bool ask = stop > 0 && w[stop - 1] == '?';
            double from = t;
            // Syllable spacing scales inversely with the voice rate: at rate 2 and WD_LEN 0.2 each
            // syllable slot is 0.1 s.
            float spn = 1f / v.Rate * F(VoiceSchema.WD_LEN);
            for (int i = 0; i < n; i++)
            {
                char sv = _vow[i];
                byte wf = _onset[i];
                bool last = i == n - 1;
                float br = sv == 'i' || sv == 'y' ? F(VoiceSchema.WD_BR_I)
                    : sv == 'e' ? F(VoiceSchema.WD_BR_E)
                    : sv == 'o' ? F(VoiceSchema.WD_BR_O)
                    : sv == 'u' ? F(VoiceSchema.WD_BR_U)
                    : F(VoiceSchema.WD_BR_A);
                float p = (i == 0 ? F(VoiceSchema.WD_FIRST) : F(VoiceSchema.WD_OTHER))
                    + (ask && last ? F(VoiceSchema.WD_ASK) : 0f) + r.J(F(VoiceSchema.WD_JIT));
                bool sof = (wf & ON_SOFT) != 0;
                Note m = N(v, from, spn * F(VoiceSchema.WD_FILL), p,
                    p + (ask && last ? F(VoiceSchema.WD_P1ASK) : F(VoiceSchema.WD_P1)),
                    p - (ask && last ? -F(VoiceSchema.WD_RISEASK) : F(VoiceSchema.WD_FALL)),
                    br * (sof ? F(VoiceSchema.WD_SOFTBR) : 1f), br, F(VoiceSchema.WD_GAIN));
                m.Click = (wf & ON_HARD) != 0 ? F(VoiceSchema.WD_CLICK) : 0f;
                m.Scoop = (wf & ON_GLIDE) != 0 ? F(VoiceSchema.WD_SCOOP) : 0f;
                if ((wf & ON_R) != 0) { m.Trill = F(VoiceSchema.WD_TRILL); m.TrillHz = F(VoiceSchema.WD_TRILLHZ); }
                m.Atk = sof ? F(VoiceSchema.WD_SOFTATK) : F(VoiceSchema.WD_ATK);
                m.Role = Note.RoleTalk;
                o.Add(m);
                from += spn;
            }
            return (float)(from - t) + F(VoiceSchema.WD_TAIL);
        }

        private static bool IsVowel(char c)
        {
            return c == 'a' || c == 'e' || c == 'i' || c == 'o' || c == 'u' || c == 'y';
        }

        private static char Lower(char c)
        {
            return c >= 'A' && c <= 'Z' ? (char)(c + 32) : c;
        }
    }

    /// <summary>One already-resolved note.</summary>
    public struct Note
    {
        public double Start;
        public float Dur;
        public Tone Tone;
        public float F0;
        public float P0, P1, P2;
        public float Scoop, B0, B1;
        public float Atk, Rel, Vib, VibHz, Trill, TrillHz, Click, Gain;
        public float Pan;
        /// <summary>What part this note plays: other, purr, talk or mumble.</summary>
        public byte Role;
        public const byte RoleOther = 0, RolePurr = 1, RoleTalk = 2, RoleMumble = 3;

        public static Note Of(double start, float dur, Tone tone, float f0,
            float p0, float p1, float p2, float b0, float b1, float gain)
        {
            return new Note { Start = start, Dur = dur, Tone = tone, F0 = f0,
                P0 = p0, P1 = p1, P2 = p2, B0 = b0, B1 = b1,
                Atk = 0.008f, Rel = 0.05f, VibHz = 7f, TrillHz = 24f, Gain = gain };
        }
    }
}

/*
 * Plays animation clips in three slots, each backed by two reusable entries so an outgoing clip
 * can fade while an incoming one fades in. Play and Stop only mark entries to start, fade out or
 * be freed. Update does the per-frame work: it clamps the step, clears the last frame's events,
 * advances every entry's clock, emits crossed events for current entries, recomputes weights and
 * frees finished entries. Given a frame, it then blends every slot into it, with slot 0 ducked by
 * slot 1's weight. The query methods read a slot's current entry and ignore entries that are
 * fading out.
 */
using System;

namespace Buddies.Body.Kit {
    // The clip sequencer: each slot holds at most two entries - the outgoing one fading and the incoming one.
    // A Play takes the slot over with a crossfade; named events fire once each, by phase crossing, during Update.
    public sealed class ActPlayer {
        /// <summary>
        /// Slot s owns entries _in[2*s] and _in[2*s+1], so the entry array holds 6.
        /// </summary>
        public const int Slots = 3;
        public const float MinTempo = 0.25f;
        public const float MaxTempo = 4f;
        /// <summary>
        /// Caps one Update step, so a 0.5 s hitch advances clocks, fades and events by only 0.1 s.
        /// </summary>
        public const float MaxDt = 0.1f;
        /// <summary>
        /// Floor on clip duration that keeps the phase division T * Tempo / Dur finite for zero,
        /// negative or NaN durations.
        /// </summary>
        public const float MinDur = 0.001f;
        /// <summary>
        /// The smallest length each fade keeps when Start shrinks both fades of a short one-shot
        /// clip.
        /// </summary>
        public const float MinFade = 0.05f;
        /// <summary>
        /// Bounds the loop-event cycle walk: at MinDur, MaxTempo and MaxDt a loop clip can gain 0.1
        /// * 4 / 0.001 = 400 cycles in one step.
        /// </summary>
        const int MaxWrapsPerFrame = 64;

        /// <summary>
        /// Raised on every Start. A higher Serial marks the newer entry, which SampleSlot layers on
        /// top and Play keeps over an older entry of equal weight.
        /// </summary>
        long _serial;
        /// <summary>
        /// Three parallel arrays with the constructor's capacity; index i of each describes the
        /// same event.
        /// </summary>
        readonly string[] _evName;
        readonly ActSlot[] _evSlot;
        readonly ActClip[] _evClip;
        int _evCount;
        /// <summary>
        /// Counts events lost to a full buffer. Update and Reset clear _evCount but leave this
        /// total growing.
        /// </summary>
        int _dropped;
        /// <summary>
        /// Clamped to [0, 1] where it is used; NaN counts as 0, which means no duck.
        /// </summary>
        public float BaseDuck = 0.65f;
        readonly Inst[] _in = new Inst[Slots * 2];

        /// <summary>
        /// A capacity below 1 becomes 1. All six entries are allocated here and reused for the
        /// player's lifetime.
        /// </summary>
        public ActPlayer(int eventCapacity = 16) {
            if (eventCapacity < 1) eventCapacity = 1;
            for (int i = 0; i < _in.Length; i++) _in[i] = new Inst();
            _evName = new string[eventCapacity];
            _evSlot = new ActSlot[eventCapacity];
            _evClip = new ActClip[eventCapacity];
        }

        public void Play(ActSlot slot, ActClip clip, float tempo = 1f, float gain = 1f, bool mirror = false, float xfade = 0.1f) {
            int s = SlotIndex(slot);
            // A NaN or negative crossfade becomes 0, and FadeOut then frees the outgoing entry at
            // once instead of fading it.
            if (!(xfade > 0f)) xfade = 0f;
            // A null clip means stop: the slot fades out over xfade, or is cleared outright when
            // xfade is 0.
            if (clip == null) {
                Stop(slot, xfade);
                return;
            }
            if (float.IsNaN(tempo)) tempo = 1f;
            // Clamped to [0.25, 4]; infinities clamp to these bounds too.
            tempo = tempo < MinTempo ? MinTempo : tempo > MaxTempo ? MaxTempo : tempo;
            if (float.IsNaN(gain) || float.IsInfinity(gain)) gain = 1f;
            else if (gain < 0f) gain = 0f;
            Inst first = _in[2 * s];
            Inst second = _in[2 * s + 1];
            // Only the current entry starts fading, so Play keeps at most one current entry per
            // slot.
            if (first.Clip != null && first.Cur) FadeOut(first, xfade);
            else if (second.Clip != null && second.Cur) FadeOut(second, xfade);
            // a free entry, else the quieter (older on a tie) of the two
            Inst target;
            // With both entries busy, the one with W 0.3 is replaced rather than the one with W
            // 0.7. A fading entry picked here is restarted and its fade is dropped.
            if (first.Clip == null) target = first;
            else if (second.Clip == null) target = second;
            else target = first.W < second.W || first.W == second.W && first.Serial < second.Serial ? first : second;
            // Start makes the chosen entry current at weight 0. Its fade-in lasts at least xfade,
            // matching the outgoing fade.
            Start(target, clip, tempo, gain, mirror, xfade);
        }

        /// <summary>
        /// Only the current entry starts fading; an entry already fading keeps its own timing.
        /// </summary>
        public void Stop(ActSlot slot, float fade = 0.15f) {
            int s = SlotIndex(slot);
            Inst first = _in[2 * s];
            Inst second = _in[2 * s + 1];
            // A zero, negative or NaN fade frees both entries immediately, including one already
            // fading.
            if (!(fade > 0f)) {
                Free(first);
                Free(second);
                return;
            }
            if (first.Clip != null && first.Cur) FadeOut(first, fade);
            if (second.Clip != null && second.Cur) FadeOut(second, fade);
        }

        /// <summary>
        /// Clears every entry and this frame's events; _serial and DroppedEvents keep their values.
        /// </summary>
        public void Reset() {
            for (int i = 0; i < _in.Length; i++) Free(_in[i]);
            _evCount = 0;
        }

        /// <summary>
        /// A slot whose only occupied entry is fading out counts as idle.
        /// </summary>
        public bool Busy(ActSlot slot) { return CurOf(SlotIndex(slot)) != null; }

        public ActClip Current(ActSlot slot) {
            Inst cur = CurOf(SlotIndex(slot));
            return cur == null ? null : cur.Clip;
        }

        public float Phase(ActSlot slot) {
            Inst cur = CurOf(SlotIndex(slot));
            return cur == null ? 0f : PhaseOf(cur);
        }

        public float Seconds(ActSlot slot) {
            Inst cur = CurOf(SlotIndex(slot));
            // T is real seconds since Start, not scaled by tempo.
            return cur == null ? 0f : (float)cur.T;
        }

        // seconds left of a one-shot clip; -1 when nothing plays or the clip does not end on its own
        public float Remaining(ActSlot slot) {
            Inst cur = CurOf(SlotIndex(slot));
            if (cur == null || cur.Clip.End != ActEnd.OneShot) return -1f;
            // TEnd is Dur / Tempo. A 2 s clip at tempo 2 ends at 1 s, so at T 0.4 this returns
            // 0.6.
            double left = cur.TEnd - cur.T;
            return left > 0d ? (float)left : 0f;
        }

        public float Weight(ActSlot slot) {
            Inst cur = CurOf(SlotIndex(slot));
            return cur == null ? 0f : cur.W;
        }

        /// <summary>
        /// Unlike Weight, this sums both entries, fading ones included.
        /// </summary>
        public float TotalWeight(ActSlot slot) {
            int s = SlotIndex(slot);
            return _in[2 * s].W + _in[2 * s + 1].W;
        }

        public int EventCount { get { return _evCount; } }
        public int DroppedEvents { get { return _dropped; } }
        public int EventCapacity { get { return _evName.Length; } }

        /// <summary>
        /// Valid indices stay below EventCount and cover only events from the latest Update.
        /// </summary>
        public string EventName(int i) { EvIndex(i); return _evName[i]; }
        public ActSlot EventSlot(int i) { EvIndex(i); return _evSlot[i]; }
        public ActClip EventClip(int i) { EvIndex(i); return _evClip[i]; }

        /// <summary>
        /// Ordinal, case-sensitive match over this frame's events; dropped events are not found.
        /// </summary>
        public bool Fired(string name) {
            for (int i = 0; i < _evCount; i++)
                if (string.Equals(_evName[i], name, StringComparison.Ordinal)) return true;
            return false;
        }

        public bool Fired(ActSlot slot, string name) {
            for (int i = 0; i < _evCount; i++)
                if (_evSlot[i] == slot && string.Equals(_evName[i], name, StringComparison.Ordinal)) return true;
            return false;
        }

        public void Update(float dt, ActFrame f) {
            // NaN and negative steps become 0. A zero step still emits the phase-0 events of clips
            // started since the last Update.
            if (!(dt > 0f)) dt = 0f;
            else if (dt > MaxDt) dt = MaxDt;
            // Cleared before advancing, so the lists hold only what this call emits. Events come
            // in slot order and, within a slot, from the first entry before the second.
            _evCount = 0;
            for (int s = 0; s < Slots; s++) {
                Advance(_in[2 * s], dt, (ActSlot)s);
                Advance(_in[2 * s + 1], dt, (ActSlot)s);
            }
            // Without a frame, clocks, weights and events still advance; only the blending is
            // skipped.
            if (f == null) return;
            // the second slot's weight ducks the first slot
            float busy = _in[2].W + _in[3].W;
            if (busy > 1f) busy = 1f;
            float duck = BaseDuck;
            duck = !(duck > 0f) ? 0f : duck > 1f ? 1f : duck;
            // With BaseDuck 0.65, slot 1 at full weight scales slot 0 by 0.35, and slot 1 at half
            // weight scales it by 0.675.
            float firstMul = 1f - duck * busy;
            for (int s = 0; s < Slots; s++) SampleSlot(s, f, s == 0 ? firstMul : 1f);
        }

        void Advance(Inst r, float dt, ActSlot slot) {
            if (r.Clip == null) return;
            r.T += dt;
            if (r.Out) r.OutT += dt;
            // The phase is left unwrapped, so loop clips count past 1 and Events can tell how many
            // cycles were crossed.
            double p = r.T * r.Tempo / r.Dur;
            ActEnd end = r.Clip.End;
            // Only the current entry emits; an entry fading out stays silent.
            if (r.Cur) Events(r, p, end, slot);
            // Stored after the event check, so the next frame's search starts exactly where this
            // one ended.
            r.PPrev = p;
            r.Fresh = false;
            // Freed only after its events run, so events up to phase 1 still fire on a one-shot's
            // last frame.
            if (end == ActEnd.OneShot && r.T >= r.TEnd) {
                Free(r);
                return;
            }
            // Fade-in ramp: InDur 0.2 at T 0.05 gives 0.25. An InDur of 0 starts at full weight.
            float w = r.InDur > 0f ? (float)(r.T / r.InDur) : 1f;
            if (w > 1f) w = 1f;
            if (end == ActEnd.OneShot && r.OutFade > 0f) {
                // Tail ramp: with TEnd 1 and OutFade 0.25, T 0.9 scales the weight by 0.4.
                float tail = (float)((r.TEnd - r.T) / r.OutFade);
                if (tail < 1f) w *= tail;
            }
            if (r.Out) {
                if (r.OutT >= r.OutDur) {
                    Free(r);
                    return;
                }
                // The fade-out starts from the weight held when it began. With OutW0 0.8 and
                // OutDur 0.2, OutT 0.05 gives 0.8 * 0.75 = 0.6. A lower fade-in weight is kept
                // instead.
                if (w > r.OutW0) w = r.OutW0;
                w *= 1f - r.OutT / r.OutDur;
            }
            r.W = w;
        }

        /// <summary>
        /// An event fires when its phase falls in (PPrev, p]. A fresh entry also includes PPrev
        /// itself, so events at phase 0 fire on its first Advance.
        /// </summary>
        void Events(Inst r, double p, ActEnd end, ActSlot slot) {
            ActEvent[] evs = r.Clip.Events;
            if (evs == null || evs.Length == 0) return;
            double prev = r.PPrev;
            bool fresh = r.Fresh;
            if (end != ActEnd.Loop) {
                // Event phases above 1 never fire on a non-loop clip, and once PPrev passes 1
                // nothing fires again.
                double top = p < 1d ? p : 1d;
                for (int i = 0; i < evs.Length; i++) {
                    double t = evs[i].T;
                    if ((fresh ? t >= prev : t > prev) && t <= top) Emit(evs[i].Name, slot, r.Clip);
                }
                return;
            }
            // loop clips: every cycle crossed this frame, capped
            long last = (long)Math.Floor(p);
            long first = (long)Math.Floor(prev);
            // Past the cap, only the last 64 cycles and the current one are walked; earlier
            // crossings are skipped without counting as dropped.
            if (last - first > MaxWrapsPerFrame) first = last - MaxWrapsPerFrame;
            for (long cycle = first; cycle <= last; cycle++) {
                for (int i = 0; i < evs.Length; i++) {
                    double t = cycle + (double)evs[i].T;
                    if ((fresh ? t >= prev : t > prev) && t <= p) Emit(evs[i].Name, slot, r.Clip);
                }
            }
        }

        void Emit(string name, ActSlot slot, ActClip clip) {
            int n = _evCount;
            // When full, the new event is counted in DroppedEvents and discarded, and earlier
            // events of the frame stay.
            if (n >= _evName.Length) {
                _dropped++;
                return;
            }
            _evName[n] = name;
            _evSlot[n] = slot;
            _evClip[n] = clip;
            _evCount = n + 1;
        }

        void SampleSlot(int s, ActFrame f, float mul) {
            Inst first = _in[2 * s];
            Inst second = _in[2 * s + 1];
            bool hasFirst = first.Clip != null;
            bool hasSecond = second.Clip != null;
            if (hasFirst && hasSecond) {
                // the older entry goes under, the newer one on top
                Inst lower = first.Serial < second.Serial ? first : second;
                Inst upper = lower == first ? second : first;
                float wLower = lower.W * mul;
                float wUpper = upper.W * mul;
                // With wLower 0.3 and wUpper 0.4, shared is 0.5. If the upper clip then blends at
                // 0.4 the way SampleLower does, the lower value keeps 0.5 * 0.6 = 0.3, its own
                // weight. This applies only to channels listed in upper.Sets.
                float shared = wUpper >= 1f ? 1f : wLower / (1f - wUpper);
                if (shared > 1f) shared = 1f;
                SampleLower(lower, f, wLower, shared, upper.Sets);
                upper.Clip.SampleInto(f, PhaseOf(upper), wUpper, upper.Gain, upper.Mirror);
                return;
            }
            if (hasFirst) {
                first.Clip.SampleInto(f, PhaseOf(first), first.W * mul, first.Gain, first.Mirror);
                return;
            }
            if (hasSecond) second.Clip.SampleInto(f, PhaseOf(second), second.W * mul, second.Gain, second.Mirror);
        }

        /// <summary>
        /// Additive tracks add v * w * gain. Set tracks move P toward v * gain and W toward 1 by
        /// the same factor k.
        /// </summary>
        static void SampleLower(Inst r, ActFrame f, float w, float wShared, bool[] sets) {
            // A zero, negative or NaN weight skips the entry entirely.
            if (!(w > 0f)) return;
            float p = PhaseOf(r);
            float gain = r.Gain;
            bool mirror = r.Mirror;
            if (r.Clip.Tracks == null) return;
            foreach (ActTrack track in r.Clip.Tracks) {
                if (track == null) continue;
                float v = ActClip.SampleTrack(track, p);
                int ch = (int)track.Ch;
                float sign = 1f;
                // Chan.Mirror supplies the channel used and a sign applied to the value.
                if (mirror) Chan.Mirror(ch, out ch, out sign);
                v *= sign;
                if (track.Add) {
                    f.Add[ch] += v * w * gain;
                } else {
                    // wShared is used only on channels the upper entry also sets, and k never
                    // exceeds 1.
                    float k = sets[ch] ? wShared : w;
                    if (k > 1f) k = 1f;
                    f.P[ch] = f.P[ch] * (1f - k) + v * gain * k;
                    f.W[ch] = f.W[ch] * (1f - k) + k;
                }
            }
        }

        /// <summary>
        /// Start rewrites every per-run field, because Free clears only Clip, Cur, Out and W.
        /// </summary>
        void Start(Inst n, ActClip clip, float tempo, float gain, bool mirror, float xfade) {
            float dur = clip.Dur;
            // A zero, negative or NaN duration becomes MinDur.
            if (!(dur >= MinDur)) dur = MinDur;
            n.Clip = clip;
            n.Cur = true;
            n.Serial = ++_serial;
            n.T = 0d;
            n.PPrev = 0d;
            // With PPrev 0, this lets events at phase 0 fire on the first Advance.
            n.Fresh = true;
            n.Dur = dur;
            n.Tempo = tempo;
            n.Gain = gain;
            n.Mirror = mirror;
            n.TEnd = (double)dur / tempo;
            float fadeIn = clip.FadeIn;
            if (!(fadeIn > 0f)) fadeIn = 0f;
            // The fade-in is at least xfade, so the incoming entry rises no faster than the
            // outgoing one falls.
            if (xfade > fadeIn) fadeIn = xfade;
            float fadeOut = 0f;
            if (clip.End == ActEnd.OneShot) {
                fadeOut = clip.FadeOut;
                if (!(fadeOut > 0f)) fadeOut = 0f;
                // both fades squeezed into a short clip
                if (fadeIn + fadeOut > n.TEnd) {
                    float scale = (float)(n.TEnd / (fadeIn + fadeOut));
                    fadeIn = Math.Max(fadeIn * scale, Math.Min(fadeIn, MinFade));
                    fadeOut = Math.Max(fadeOut * scale, Math.Min(fadeOut, MinFade));
                }
            }
            n.InDur = fadeIn;
            n.OutFade = fadeOut;
            n.Out = false;
            n.OutT = 0f;
            n.OutDur = 0f;
            n.OutW0 = 0f;
            // The weight stays 0 until the first Advance, so FadeOut before then frees the entry
            // outright.
            n.W = 0f;
            bool[] sets = n.Sets;
            // Rebuilt per start after mirroring, for channels inside the array; SampleSlot reads
            // it when this entry is the upper of a slot.
            Array.Clear(sets, 0, sets.Length);
            ActTrack[] tracks = clip.Tracks;
            if (tracks != null) {
                for (int i = 0; i < tracks.Length; i++) {
                    ActTrack track = tracks[i];
                    if (track != null && !track.Add) {
                        int ch = (int)track.Ch;
                        if (mirror) {
                            float sign;
                            Chan.Mirror(ch, out ch, out sign);
                        }
                        if (ch >= 0 && ch < sets.Length) sets[ch] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Always clears Cur. An entry with no fade length or no weight is freed at once.
        /// </summary>
        static void FadeOut(Inst r, float fade) {
            r.Cur = false;
            if (!(fade > 0f) || !(r.W > 0f)) {
                Free(r);
                return;
            }
            r.Out = true;
            r.OutT = 0f;
            r.OutDur = fade;
            // Advance scales this starting weight down linearly over OutDur.
            r.OutW0 = r.W;
        }

        /// <summary>
        /// A null Clip marks the entry free; its other fields stay stale until Start overwrites
        /// them.
        /// </summary>
        static void Free(Inst r) {
            r.Clip = null;
            r.Cur = false;
            r.Out = false;
            r.W = 0f;
        }

        Inst CurOf(int s) {
            Inst first = _in[2 * s];
            Inst second = _in[2 * s + 1];
            if (first.Clip != null && first.Cur) return first;
            if (second.Clip != null && second.Cur) return second;
            return null;
        }

        /// <summary>
        /// A looping clip with Dur 1, tempo 1 and T 1.5 gives 0.5, and a wrap that rounds to 1 as a
        /// float returns 0. Non-loop phases clamp to [0, 1].
        /// </summary>
        static float PhaseOf(Inst r) {
            double p = r.T * r.Tempo / r.Dur;
            if (r.Clip.End == ActEnd.Loop) {
                float wrapped = (float)(p - Math.Floor(p));
                return wrapped >= 1f ? 0f : wrapped;
            }
            if (p >= 1d) return 1f;
            return p <= 0d ? 0f : (float)p;
        }

        /// <summary>
        /// Any value outside 0 to 2 throws before Play, Stop or a query changes anything.
        /// </summary>
        static int SlotIndex(ActSlot slot) {
            int s = (int)slot;
            if (s < 0 || s >= Slots) throw new ArgumentOutOfRangeException("slot");
            return s;
        }

        /// <summary>
        /// Checked against this frame's event count, not the capacity.
        /// </summary>
        void EvIndex(int i) {
            if (i < 0 || i >= _evCount) throw new ArgumentOutOfRangeException("i");
        }

        sealed class Inst {
            public ActClip Clip;
            /// <summary>
            /// True for the entry that queries and events use; false once it is fading out or
            /// freed.
            /// </summary>
            public bool Cur;
            public long Serial;
            /// <summary>
            /// Seconds since Start; the phase is T * Tempo / Dur.
            /// </summary>
            public double T;
            public double PPrev;
            public double TEnd;
            /// <summary>
            /// True until the first Advance, which lets events exactly at phase 0 fire.
            /// </summary>
            public bool Fresh;
            public float Dur;
            public float Tempo;
            public float Gain;
            public bool Mirror;
            public float InDur;
            public float OutFade;
            public bool Out;
            public float OutT;
            public float OutDur;
            public float OutW0;
            public float W;
            /// <summary>
            /// Indexed by channel after mirroring; true where a non-additive track of the clip
            /// writes.
            /// </summary>
            public readonly bool[] Sets = new bool[66];
        }
    }
}

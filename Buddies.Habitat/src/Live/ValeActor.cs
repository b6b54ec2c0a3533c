/*
 * Turns a simulated creature's chemistry and what it currently sees into face and body animation,
 * one tick at a time. Chemical levels and a smoothed verdict become mood weights, which Blend
 * mixes from per-mood face anchors into a target pose. The ActPlayer's three slots are fed in
 * turn: Stance holds one base pose, Act plays prioritised one-shots, and Reaction carries
 * companion, reaction, carry and touch overlays. Tick runs the steps in a fixed order, then
 * updates the player, composes the face and sums ground travel. Group ids and anchors live in
 * statics that every actor shares and that are filled once, under a lock, by the first
 * constructor. Cue only sets a flag, which the next Tick consumes.
 */
using System;
using Buddies.Body.Kit;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Habitat.Live
{
    /// <summary>Vale's inner performance: mood weights blended into one target pose,
    /// companion animation on the reaction layer, base poses mixed per tick. Callers
    /// feed cues, the actor picks the behaviour.</summary>
    public sealed class ValeActor
    {
        /// <summary>
        /// Position i here is mood i: the M_ constants index both this table and the per-mood
        /// weight and anchor arrays, so the two lists must stay in the same order.
        /// </summary>
        private static readonly string[] MOOD_NAMES =
        {
            "mood.content", "mood.calm", "mood.happy", "mood.joyful", "mood.bonded",
            "mood.playful", "mood.curious", "mood.seeking", "mood.tired", "mood.sleepy",
            "mood.bored", "mood.lonely", "mood.sad", "mood.stressed", "mood.afraid",
            "mood.hurting", "mood.cold", "mood.hot", "mood.sick", "mood.asleep", "mood.ended",
        };

        private const int M_CONTENT = 0, M_CALM = 1, M_HAPPY = 2, M_JOYFUL = 3, M_BONDED = 4,
            M_PLAYFUL = 5, M_CURIOUS = 6, M_SEEKING = 7, M_TIRED = 8, M_SLEEPY = 9,
            M_BORED = 10, M_LONELY = 11, M_SAD = 12, M_STRESSED = 13, M_AFRAID = 14,
            M_HURTING = 15, M_COLD = 16, M_HOT = 17, M_SICK = 18, M_ASLEEP = 19, M_ENDED = 20,
            M_N = 21;
        /// <summary>
        /// Sizes _w and _anchor and bounds every mood loop; it has to equal the number of names
        /// above.
        /// </summary>
        public const int MoodCount = 21;

        /// <summary>
        /// One face vector per mood, made from the rest pose with that mood's target applied; an
        /// entry is null when the registry has no such target, and Blend then skips it.
        /// </summary>
        private static float[][] _anchor;
        /// <summary>
        /// Act group id for each entry of ExprVerbs.ALL, by index; the code treats negative ids as
        /// absent.
        /// </summary>
        private static int[] _verbGroup;
        /// <summary>
        /// Act group ids shared by all actors; every play path checks for a negative id before use.
        /// </summary>
        private static int _gPet, _gPetEnd, _gPetRef, _gPraised, _gLiftH, _gLiftS, _gSetDown,
            _gOffer, _gFed, _gGift, _gTalk, _gFingerH, _gFingerW, _gNoticed, _gLessonW,
            _gLessonG, _gLessonB, _gCarry, _gCheer, _gEnded, _gReborn, _gIdleBody, _gPain,
            _gStartle, _gLandmark, _gHome, _gPlayLaugh, _gMeet, _gMeetShy, _gHeard, _gSleepIn,
            _gSleepOut, _gHungry;
        private static int _gAsk, _gPounce, _gSide, _gBelly, _gStand, _gSwat, _gWrestle,
            _gFlop, _gTumble, _gGroom, _gRun, _gTagged, _gPart, _gNo, _gShow, _gDodge, _gGuard;
        /// <summary>
        /// Group id per touch, indexed by the T_ constants in TOUCH_NAMES order.
        /// </summary>
        private static int[] _touch;
        private const int T_SMILE = 0, T_PURSE = 1, T_BROW = 2, T_GLANCE = 3, T_SLOWBLINK = 4,
            T_HUM = 5, T_SIGH = 6, T_LICK = 7, T_SCRUNCH = 8, T_PUFF = 9, T_BLEP = 10,
            T_YAWNLET = 11, T_SNEEZE = 12, T_HICCUP = 13, T_LOOKCAM = 14, T_N = 15;
        /// <summary>
        /// Checked once outside the lock and again inside it, so only the first caller fills the
        /// tables.
        /// </summary>
        private static bool _cached;
        private static readonly string[] TOUCH_NAMES =
        {
            "smile", "purse", "browflick", "glance", "slowblink", "hum", "sigh", "lick",
            "scrunch", "puff", "blep", "yawnlet", "sneeze", "hiccup", "lookcam",
        };
        private static readonly object _lock = new object();

        private readonly int _index;
        public readonly Temperament Temper;

        public readonly FaceMix Mix = new FaceMix();
        /// <summary>
        /// Slots used here: Stance for the base pose, Act for prioritised one-shots, Reaction for
        /// overlays.
        /// </summary>
        public readonly ActPlayer Player = new ActPlayer(16);
        public readonly ActFrame Frame = new ActFrame();
        public FaceGains Gains = FaceGains.One;
        public float BodyGain = 1f;
        /// <summary>
        /// At zero or below, idle touches stop; it also divides the wait between touches, with a
        /// floor of 0.1.
        /// </summary>
        public float TouchRate = 1f;
        /// <summary>
        /// Rewritten on every living, awake tick by MoodTarget, and left as it was while dead or
        /// asleep.
        /// </summary>
        public float BlinkScale = 1f;
        public string LastPlayed = "";
        private readonly FaceState _target = new FaceState();
        private readonly float[] _w = new float[MoodCount];
        /// <summary>
        /// The first tick snaps the mix straight to the target, so nothing glides in from the rest
        /// pose.
        /// </summary>
        private bool _first = true;

        private double _val;                 // mood value, low-passed: one storm is not a mood
        private ExprVerbs.Verb _lastVerb;
        /// <summary>
        /// Starts at -1, so the first Starts value seen (when it isn't -1) counts as a new verb.
        /// </summary>
        private int _lastStarts = -1;
        /// <summary>
        /// True while the Reaction slot holds a companion clip, so it can be stopped when the verb
        /// ends.
        /// </summary>
        private bool _overIsCompanion;

        /// <summary>
        /// Two pickers on separate seeded streams, so touch choices don't move the main sequence.
        /// </summary>
        private readonly VarPick _pick, _touchPick;
        private double _now;

        // the doing: one base pose at a time, picked in order: lift, pet, wrestle,
        // chase, talk, offer, finger.
        private int _baseKind;
        /// <summary>
        /// The order matters: kinds at B_LIFT and above (lift, pet) block companions, reactions and
        /// touches, and B_WRESTLE to B_CHASE take the bout speed.
        /// </summary>
        private const int B_NONE = 0, B_FINGER = 1, B_OFFER = 2, B_TALK = 3, B_WRESTLE = 4,
            B_CHASE = 5, B_LIFT = 6, B_PET = 7;
        private int _actGroup = -1;
        /// <summary>
        /// Priority of the running Act clip; while it plays, PlayAct refuses lower priorities and
        /// lets equal or higher ones replace it.
        /// </summary>
        private int _actPri;
        private bool _carryOver;
        private bool _wasAsleep, _wasDead;
        private double _talkUntil;
        /// <summary>
        /// Negative means no lesson verdict is pending.
        /// </summary>
        private double _verdictAt = -1d;
        private int _verdictGroup = -1, _verdictHabit = -1;
        /// <summary>
        /// Habit slots 0 to 18 are taken by cue indices (Events passes the cue as the habit), so
        /// these start at 19; 27 slots cover both.
        /// </summary>
        private const int H_PAIN = 19, H_STARTLE = 20, H_MARK = 21, H_HOME = 22, H_PLAY = 23,
            H_MEET = 24, H_HEARD = 25, H_HUNGRY = 26;
        /// <summary>
        /// Time each habit last fired and its repeat count (0 to 2), read by Habit.
        /// </summary>
        private readonly float[] _habitT = new float[27];
        private readonly int[] _habitN = new int[27];

        // reactions to an ongoing bout
        private bool _pIn, _pLeads, _pPuppet, _pShowPend, _pVis;
        private int _pPhase;
        private float _pDist;
        private double _pNext;
        /// <summary>
        /// -1 means no round seen yet, so the first real round number always counts as new.
        /// </summary>
        private long _pBout = -1, _pShow = -1;
        /// <summary>
        /// -99 keeps the first leader flip of a run from being taken as too soon.
        /// </summary>
        private double _pReactAt = -1, _pFlipT = -99d;
        private int _pReact = -1;
        /// <summary>
        /// Style of the current tussle in 0..1, picked when it begins; it sets how often tumbles
        /// come.
        /// </summary>
        private float _pStyle = 0.5f;
        private bool _actMirror, _baseMirror;
        /// <summary>
        /// Bout pace, 2.2 when the bout's speed is above 1.5 and 1 otherwise; it multiplies tempo
        /// and divides waits.
        /// </summary>
        private float _spd = 1f;
        private double _hungryNext = -1d;
        /// <summary>
        /// One flag per ValeCue value.
        /// </summary>
        private readonly bool[] _cue = new bool[19];

        // idle touches
        private double _touchNext = -1d, _bodyNext = -1d;
        private readonly float[] _tw = new float[T_N];

        /// <summary>Ground travel of the playing clips this tick, forward and sideways.</summary>
        public float GroundFwd, GroundSide;

        /// <summary>
        /// Loads the library before Cache reads the registries; a null seed is read as an empty
        /// seed.
        /// </summary>
        public ValeActor(string seed, double traitTempo, int index)
        {
            Library.EnsureLoaded();
            Cache();
            _index = index;
            Temper = Temperament.Of(seed ?? "", traitTempo);
            _pick = new VarPick(Temper.Seed ^ 0x5BD1E995u, 512);
            _touchPick = new VarPick(Temper.Seed ^ 0x27D4EB2Fu, 4);
            Mix.Tempo = Temper.Tempo;
            // Sets every habit as long past, so the first use of each plays at full gain.
            for (int i = 0; i < _habitT.Length; i++) _habitT[i] = -1e6f;
        }

        public float MoodWeight(int i) { return _w[i]; }
        public static string MoodName(int i) { return MOOD_NAMES[i]; }
        /// <summary>
        /// True only while the sleep-enter clip is the running Act clip.
        /// </summary>
        public bool OwnsEyes { get { return _gSleepIn >= 0 && _actGroup == _gSleepIn && Player.Busy(ActSlot.Act); } }

        private static void Cache()
        {
            if (_cached) return;
            lock (_lock)
            {
                if (_cached) return;
                _anchor = new float[MoodCount][];
                for (int i = 0; i < MoodCount; i++)
                {
                    FaceTarget t = FaceRegistry.Get(MOOD_NAMES[i]);
                    if (t == null) { _anchor[i] = null; continue; }
                    FaceState s = new FaceState();
                    FaceMix.ToRest(s);
                    t.ApplyTo(s);
                    // Cloned so each anchor keeps its own copy after the temporary state is
                    // dropped.
                    _anchor[i] = (float[])s.V.Clone();
                }
                // A fallback for the content mood, which carries the floor weight on most awake
                // ticks.
                if (_anchor[M_CONTENT] == null)
                {
                    float[] v = new float[31];
                    v[0] = 1f;
                    _anchor[M_CONTENT] = v;
                }

                _verbGroup = new int[ExprVerbs.ALL.Length];
                for (int i = 0; i < ExprVerbs.ALL.Length; i++)
                    _verbGroup[i] = G("vale.v." + ExprVerbs.ALL[i].Name);
                _gPet = G("vale.pet"); _gPetEnd = G("vale.pet.end"); _gPetRef = G("vale.pet.refused");
                _gPraised = G("vale.praised"); _gLiftH = G("vale.lift.happy"); _gLiftS = G("vale.lift.scared");
                _gSetDown = G("vale.setdown"); _gOffer = G("vale.offer"); _gFed = G("vale.fed");
                _gGift = G("vale.gift"); _gTalk = G("vale.talk"); _gFingerH = G("vale.finger.happy");
                _gFingerW = G("vale.finger.wary"); _gNoticed = G("vale.noticed"); _gLessonW = G("vale.lesson.watch");
                _gLessonG = G("vale.lesson.good"); _gLessonB = G("vale.lesson.bad"); _gCarry = G("vale.build.carry");
                _gCheer = G("vale.build.cheer"); _gEnded = G("vale.ended"); _gReborn = G("vale.reborn");
                _gIdleBody = G("vale.idle.body"); _gPain = G("vale.pain"); _gStartle = G("vale.startle");
                _gLandmark = G("vale.landmark"); _gHome = G("vale.home"); _gPlayLaugh = G("vale.play.laugh");
                _gMeet = G("vale.meet"); _gMeetShy = G("vale.meet.shy"); _gHeard = G("vale.heard");
                _gSleepIn = G("vale.sleep.enter"); _gSleepOut = G("vale.sleep.wake"); _gHungry = G("vale.hungry");
                _gAsk = G("play.ask"); _gPounce = G("play.pounce"); _gSide = G("play.sidestep");
                _gBelly = G("play.bellyup"); _gStand = G("play.standup"); _gSwat = G("play.swat");
                _gWrestle = G("play.wrestle"); _gFlop = G("play.flop"); _gTumble = G("play.tumble");
                _gGroom = G("play.groom"); _gRun = G("play.run"); _gTagged = G("play.tagged");
                _gPart = G("play.part"); _gNo = G("play.no"); _gShow = G("play.show");
                _gDodge = G("play.dodge"); _gGuard = G("play.guard");

                _touch = new int[T_N];
                for (int i = 0; i < T_N; i++) _touch[i] = G("vale.touch." + TOUCH_NAMES[i]);
                _cached = true;
            }
        }
        private static int G(string n) { return ActRegistry.IdOf(n); }

        /// <summary>
        /// Cues of one kind given before the next Tick merge into a single play.
        /// </summary>
        public void Cue(ValeCue c) { _cue[(int)c] = true; }

        /// <summary>Drive for one tick. v carries what the actor saw: holding, reaching,
        /// walking, sleep, the bouts.</summary>
        public void Tick(float dt, double t, Sim sim, ResidentExpr expr, ActorView v)
        {
            // NaN or negative dt becomes 0 and anything above 0.1 becomes 0.1, so a 0.5 s hitch
            // advances the mood and clips by 0.1 s.
            if (!(dt >= 0f)) dt = 0f; else if (dt > 0.1f) dt = 0.1f;
            _now = t;
            Frame.Clear();
            // A missing sim counts as dead, which keeps every path below that reads sim.Chem from
            // running without one.
            bool dead = v.Dead || sim == null || !sim.Alive;
            // Taken before MoodTarget clears _first, so Sleep can tell it is the first tick.
            bool firstTick = _first;

            MoodTarget(dt, sim, v, dead);
            if (_first) { Mix.Snap(_target); _first = false; }

            if (!dead)
            {
                Companion(expr);
                Reactions(sim, expr);
                States(sim, expr, v, t);
                Sleep(v, firstTick);
                // Set before Events and PlayStep, which scale approach and tussle clips by it.
                _spd = v.Play.Speed > 1.5f ? 2.2f : 1f;
                Events(v);
                PlayStep(v);
                Verdict();
                Hunger(sim, v, t);
                Touches(sim, v, t);
            }
            else
            {
                // The ended clip plays once, on the change into death; cues still drain, so Reborn
                // and Ended can still play.
                if (!_wasDead) PlayAct(_gEnded, 4);
                Events(v);
            }

            // Stored after all steps, so Sleep and the dead branch compare against the last tick.
            _wasAsleep = v.Asleep;
            _wasDead = dead;

            // Order: clips advance into Frame, the face composes from target and Frame, then
            // ground travel reads the updated phases.
            Player.Update(dt, Frame);
            Mix.Compose(dt, _target, Frame, Gains);
            GroundStep(dead || v.Asleep || v.Held || v.Play.Puppet);
        }

        // ── feeling ───────────────────────────────────────────

        private static float C(Sim s, int i)
        {
            // Maps a 0..255 level into 0..1, with NaN or non-positive values giving 0 and anything
            // above 255 giving 1; 128 becomes about 0.502.
            float v = s.Chem[i];
            return !(v > 0f) || float.IsNaN(v) ? 0f : v > 255f ? 1f : v / 255f;
        }

        private static float Pos(float x) { return x > 0f ? x : 0f; }

        private void MoodTarget(float dt, Sim sim, ActorView v, bool dead)
        {
            Array.Clear(_w, 0, MoodCount);

            // Dead or asleep, a single mood takes the whole weight and skips the chemistry.
            if (dead) { _w[M_ENDED] = 1f; Blend(); return; }
            if (v.Asleep) { _w[M_ASLEEP] = 1f; Blend(); return; }

            float pain = C(sim, 18), fright = C(sim, 19), hunger = C(sim, 16),
                  tired = C(sim, 17), lon = C(sim, 20), dull = C(sim, 21), curio = C(sim, 22);
            float stress = C(sim, 10), play = C(sim, 12), home = C(sim, 13),
                  sad = C(sim, 9), ease = C(sim, 11), sick = C(sim, 7);

            // A NaN verdict counts as 0 and the value is clamped to -1..1 before smoothing.
            double vg = sim.Verdict; if (double.IsNaN(vg)) vg = 0.0; vg = vg < -1.0 ? -1.0 : vg > 1.0 ? 1.0 : vg;
            // the mood is a glide, not a restatement of the figure each tick
            double a = 1.0 - Math.Exp(-dt / 2.0);
            // With dt 0.1, a is about 0.049; the gap halves in about 1.4 s (2 × ln 2).
            _val += (vg - _val) * a;
            float valence = (float)_val;
            // ambient temperature of the place; without a world 128 is neutral
            double amb = sim.World != null ? WorldStep.AmbTempOf(sim.World.X) : 128d;
            // Chill rises from 0 at ambient 95 to 1 at 55, and cosy from 0 at 175 to 1 at 205; the
            // neutral 128 gives 0 to both.
            float chill = Clamp01((float)((95.0 - amb) / 40.0)), cosy = Clamp01((float)((amb - 175.0) / 30.0));

            // Each weight is a slope times the excess over a threshold; valence 0.5 gives happy
            // 2.2 × 0.35 = 0.77, plus the play term.
            _w[M_HAPPY] = 2.2f * Pos(valence - 0.15f) + 0.6f * Pos(play - 0.45f);
            _w[M_JOYFUL] = 3 * Pos(valence - 0.55f);
            _w[M_BONDED] = 1.4f * Pos(home - 0.45f);
            _w[M_PLAYFUL] = 1.2f * Pos(play - 0.5f) * (1 - dull);
            _w[M_CALM] = 0.5f * Pos(ease - 0.45f) * (1 - sad);
            _w[M_CURIOUS] = 2.0f * Pos(curio - 0.45f);
            _w[M_SEEKING] = 2.4f * Pos(hunger - 0.55f);
            _w[M_TIRED] = 2.0f * Pos(tired - 0.5f);
            _w[M_SLEEPY] = 3.0f * Pos(tired - 0.78f);
            _w[M_BORED] = 1.8f * Pos(dull - 0.55f);
            _w[M_LONELY] = 2.0f * Pos(lon - 0.55f);
            _w[M_SAD] = 2.2f * Pos(-valence - 0.15f);
            _w[M_STRESSED] = 2.0f * Pos(stress - 0.6f);
            _w[M_AFRAID] = 2.6f * Pos(fright - 0.4f);
            _w[M_HURTING] = 3.0f * Pos(pain - 0.35f);
            _w[M_COLD] = 2.5f * chill;
            _w[M_HOT] = 2.5f * cosy;
            _w[M_SICK] = 2.5f * Pos(sick - 0.4f);

            // one turmoil at a time: the strongest negative sets the floor of calm
            float worst = Math.Max(Math.Max(_w[M_HURTING], _w[M_AFRAID]),
                                   Math.Max(Math.Max(_w[M_SAD], _w[M_LONELY]), Math.Max(_w[M_STRESSED], _w[M_SICK])));
            // Worst 0.5 leaves content at 1 - 0.55 = 0.45; at worst 0.8 and above it sits on the
            // 0.12 floor.
            _w[M_CONTENT] = Math.Max(0.12f, 1f - 1.1f * worst);

            // inside a bout the body is at work: a strong mood may show on the face,
            // never more than briefly take the body off it
            if (v.Play.InBout && !v.Play.Hard)
            {
                // With worst 0.4, f = 0.4, so playful is at least 0.6 and happy gains 0.24; at
                // worst 0.67 or more, f is 0.
                float f = 1f - Math.Min(1f, 1.5f * worst);
                _w[M_PLAYFUL] = Math.Max(_w[M_PLAYFUL], 1.5f * f);
                _w[M_HAPPY] += 0.6f * f;
                _w[M_BORED] = 0;
                _w[M_LONELY] *= 0.3f;
            }

            // blink scale: strain lowers it, curiosity and tiredness raise it
            float strain = Math.Min(1f, 0.5f * (_w[M_AFRAID] + _w[M_STRESSED] + _w[M_HURTING]));
            // Full strain alone gives 0.55, and the product never drops below 0.5; full curiosity
            // and full sleepiness with no strain give 1.3 × 1.25 = 1.625.
            BlinkScale = Math.Max(0.5f, (1f - 0.45f * strain) * (1f + 0.3f * Math.Min(1f, _w[M_CURIOUS])) *
                                        (1f + 0.25f * Math.Min(1f, _w[M_SLEEPY] + _w[M_TIRED])));
            Blend();
        }

        /// <summary>
        /// A weighted average of the anchors; content 0.45 and sad 0.45 give each anchor half the
        /// pose.
        /// </summary>
        private void Blend()
        {
            float[] o = _target.V;
            Array.Clear(o, 0, o.Length);
            float src = 0f;
            for (int m = 0; m < MoodCount; m++)
            {
                float w = _w[m];
                if (w <= 0f) continue;
                float[] a = _anchor[m];
                if (a == null) continue;
                src += w;
                for (int i = 0; i < o.Length; i++) o[i] += a[i] * w;
            }
            // With no usable weight the pose is all zero except its first entry, the same shape as
            // the content fallback.
            if (src <= 0f) { o[0] = 1f; return; }
            // the weights read as shares give one pose
            float inv = 1f / src;
            for (int i = 0; i < o.Length; i++) o[i] *= inv;
        }

        // ── companion animation ───────────────────────────────

        private void Companion(ResidentExpr expr)
        {
            if (expr == null) return;
            ExprVerbs.Verb cur = expr.Current;

            // A change in Starts marks a new verb; the clip starts only on that change, not on
            // every tick the verb lasts.
            if (expr.Starts != _lastStarts)
            {
                _lastStarts = expr.Starts;
                // the emotion reaches through the body only while the body is free;
                // a picked-up or carrying Vale has rules of her own
                if (cur != null && _baseKind < B_LIFT && !_carryOver)
                {
                    // A verb index past the table gives -1, so PickClip returns null and nothing
                    // plays.
                    int g = cur.Index < _verbGroup.Length ? _verbGroup[cur.Index] : -1;
                    ActClip clip = PickClip(g, 0);
                    if (clip != null)
                    {
                        // Stretches the clip over the verb: a 2 s clip on a 1 s verb plays at
                        // tempo 2; the verb duration is floored at 0.05 s.
                        float tempo = (float)(clip.Dur / Math.Max(0.05, cur.Dur));
                        Player.Play(ActSlot.Reaction, clip, tempo, Gain(0), _pick.Chance(0.5f), Math.Min(0.08f, clip.FadeIn));
                        _overIsCompanion = true;
                        LastPlayed = clip.Id;
                    }
                }
            }

            // When the verb ends, only a companion clip is stopped; reaction, carry and touch
            // overlays are left to run.
            if (_overIsCompanion && cur == null)
            {
                Player.Stop(ActSlot.Reaction, 0.18f);
                _overIsCompanion = false;
            }
            _lastVerb = cur;
        }

        private void Reactions(Sim sim, ResidentExpr expr)
        {
            int fired = expr != null ? expr.LastFired : 0;
            // LastFired is a bit mask; lift, pet and carry keep these overlays off.
            if (fired == 0 || _baseKind >= B_LIFT || _carryOver) return;
            int g = -1, habit = -1;
            // Bits are tested in the order 1, 2, 8, 16, 32, 64, 128 and the first set bit decides;
            // a mask with none of them leaves g at -1 and nothing plays.
            if ((fired & 1) != 0) { g = _gPain; habit = H_PAIN; }
            else if ((fired & 2) != 0) { g = _gStartle; habit = H_STARTLE; }
            else if ((fired & 8) != 0) { g = _gLandmark; habit = H_MARK; }
            else if ((fired & 16) != 0) { g = _gHome; habit = H_HOME; }
            else if ((fired & 32) != 0)
            {
                // Giggly 1 laughs with chance 0.8, and giggly 0 with 0.35.
                if (_pick.Chance(0.35f + 0.45f * Temper.Giggly)) { g = _gPlayLaugh; habit = H_PLAY; }
            }
            else if ((fired & 64) != 0) { g = C(sim, 19) > 0.3529412f || _pick.Chance(0.5f * Temper.Shy) ? _gMeetShy : _gMeet; habit = H_MEET; }
            else if ((fired & 128) != 0) { g = _gHeard; habit = H_HEARD; }

            ActClip clip = PickClip(g, 0);
            if (clip == null) return;
            Player.Play(ActSlot.Reaction, clip, Tempo(), Gain(0) * Habit(habit), _pick.Chance(0.5f), Math.Min(0.08f, clip.FadeIn));
            _overIsCompanion = false;
            LastPlayed = clip.Id;
        }

        // ── the doing ─────────────────────────────────────────

        private void Sleep(ActorView v, bool first)
        {
            // Skipped on the first tick, so an actor that starts asleep or awake plays no
            // transition.
            if (first) return;
            if (v.Asleep && !_wasAsleep) { PlayAct(_gSleepIn, 3); return; }
            if (!v.Asleep && _wasAsleep && !v.Held) { PlayAct(_gSleepOut, 3); }
        }

        private void Verdict()
        {
            // Fires once when its time comes and then clears itself.
            if (_verdictAt < 0d || _now < _verdictAt) return;
            _verdictAt = -1d;
            if (_verdictGroup >= 0) PlayAct(_verdictGroup, 2, _verdictHabit);
            // A lone LessonWatch schedules no verdict clip, so here the watch clip is only
            // stopped.
            if (_actGroup == _gLessonW && Player.Busy(ActSlot.Act))
                Player.Stop(ActSlot.Act, 0.3f);        // the question ended without an answer
        }

        private void Hunger(Sim sim, ActorView v, double t)
        {
            float hunger = C(sim, 16);
            // Hysteresis: below 0.45 the timer is dropped, 0.45 to 0.62 keeps it as it is, and
            // 0.62 or more arms it 1 to 3 s ahead.
            if (hunger < 0.45f) { _hungryNext = -1d; return; }
            if (hunger < 0.62f) return;                     // close — hold the timer, don't reset it
            if (_hungryNext < 0d) _hungryNext = t + 1d + 2d * _pick.Value01();
            // The clip waits for a calm, idle, still moment; when it plays, the next one is 40 to
            // 70 s away.
            if (t < _hungryNext || v.Walking || v.Asleep || _baseKind != B_NONE || Player.Busy(ActSlot.Act) || Player.Busy(ActSlot.Reaction)) return;
            PlayAct(_gHungry, 1, H_HUNGRY);
            _hungryNext = t + 40d + 30d * _pick.Value01();
        }

        private void States(Sim sim, ResidentExpr expr, ActorView v, double t)
        {
            bool pet = expr != null && expr.Held == "pat";
            // Action 5 is read as talking, and it holds the talk pose for 1.2 s after the last
            // such action.
            bool talk = sim.LastAction == 5;
            if (talk) _talkUntil = t + 1.2;
            talk = talk || t < _talkUntil;

            int kind = B_NONE, clipId = -1;
            PlayView p = v.Play;
            bool inB = p.InBout && !p.Hard && !p.Puppet && p.Visible;
            // The first true case wins, in the order lift, pet, wrestle, chase, talk, offer,
            // finger.
            if (v.Held) { kind = B_LIFT; clipId = v.Fright ? _gLiftS : _gLiftH; }
            else if (pet) { kind = B_PET; clipId = _gPet; }
            else if (inB && p.Phase == 1 /* B_TUSSLE */) { kind = B_WRESTLE; clipId = _gWrestle; }
            else if (inB && p.Phase == 4 /* B_CHASE */) { kind = B_CHASE; clipId = _gRun; }
            else if (talk) { kind = B_TALK; clipId = _gTalk; }
            else if (v.Reaching && v.Want > 0.15f) { kind = B_OFFER; clipId = _gOffer; }
            else if (v.FingerNear && !v.Walking) { kind = B_FINGER; clipId = C(sim, 19) > 0.35f ? _gFingerW : _gFingerH; }

            if (kind != _baseKind)
            {
                // Leaving a pet plays the pet-end clip, unless she is now being lifted.
                if (_baseKind == B_PET && kind != B_PET && !v.Held) PlayAct(_gPetEnd, 2);
                if (kind == B_NONE) { Player.Stop(ActSlot.Stance, 0.25f); }
                else
                {
                    // Chase takes variant 1 of the run group when p.Leads is true and the group
                    // has two variants, else variant 0.
                    ActClip clip = kind == B_CHASE ? RunClip(p.Leads) : PickClip(clipId, 0);
                    if (clip != null)
                    {
                        _baseMirror = _pick.Chance(0.5f);
                        // Only wrestle and chase poses follow the bout pace.
                        float tempo = Tempo() * ((kind >= B_WRESTLE && kind <= B_CHASE) ? _spd : 1f);
                        Player.Play(ActSlot.Stance, clip, tempo, Gain(0), _baseMirror, 0.18f);
                        LastPlayed = clip.Id;
                    }
                    // Lift and pet take over the body, so a running companion overlay is cut.
                    if (kind >= B_LIFT && _overIsCompanion) { Player.Stop(ActSlot.Reaction, 0.12f); _overIsCompanion = false; }
                }
                _baseKind = kind;
            }

            // carrying takes the reaction layer until it ends
            if (v.Carrying != _carryOver)
            {
                _carryOver = v.Carrying;
                if (_carryOver)
                {
                    ActClip cc = PickClip(_gCarry, 0);
                    if (cc != null) { Player.Play(ActSlot.Reaction, cc, Tempo(), Gain(0), false, 0.2f); _overIsCompanion = false; }
                }
                else Player.Stop(ActSlot.Reaction, 0.25f);
            }
        }

        private void Events(ActorView v)
        {
            // Each flag is cleared as it is read, so a cue plays at most once.
            for (int i = 0; i < _cue.Length; i++)
            {
                if (!_cue[i]) continue;
                _cue[i] = false;
                switch ((ValeCue)i)
                {
                    case ValeCue.Noticed: PlayAct(_gNoticed, 1, i); break;
                    case ValeCue.PetRefused: PlayAct(_gPetRef, 2, i); break;
                    case ValeCue.Praised: PlayAct(_gPraised, 2, i); break;
                    case ValeCue.Fed: PlayAct(_gFed, 2, i); break;
                    case ValeCue.Gift: PlayAct(_gGift, 2, i); break;
                    case ValeCue.LessonWatch: case ValeCue.LessonGood: case ValeCue.LessonBad:
                    {
                        // The watch clip plays now; the good or bad answer is scheduled 1.0 to 1.4
                        // s later, and Verdict plays it.
                        PlayAct(_gLessonW, 1);
                        _verdictGroup = i == (int)ValeCue.LessonGood ? _gLessonG
                                      : i == (int)ValeCue.LessonBad ? _gLessonB : -1;
                        _verdictHabit = i;
                        _verdictAt = _now + 1.0 + 0.4 * _pick.Value01();
                        break;
                    }
                    case ValeCue.BuildCheer: PlayAct(_gCheer, 1, i); break;
                    case ValeCue.SetDown: PlayAct(_gSetDown, 2, i); break;
                    case ValeCue.Ended: PlayAct(_gEnded, 4, i); break;
                    case ValeCue.Reborn: PlayAct(_gReborn, 4, i); break;
                    // an approach keeps the bout's pace
                    case ValeCue.AskPounce: PlayAct(_gPounce, 2, -1, _spd); break;
                    case ValeCue.AskSide: PlayAct(_gSide, 2, -1, _spd); break;
                    case ValeCue.AskToy: PlayAct(_gAsk, 2, -1, _spd); break;
                    case ValeCue.Asked: PlayAct(_gHeard, 2, -1, _spd); break;
                    case ValeCue.AnswerNo: PlayAct(_gNo, 2, -1, _spd); break;
                    case ValeCue.WordLearned: PlayAct(_gLessonG, 3, -1, _spd); break;
                    // Meeting a friend plays variant 0 of the part group at bout pace.
                    case ValeCue.FriendMeet: PlayVariant(_gPart, 0, 2); break;
                }
            }
        }

        /// <summary>
        /// Returns the clip it started, or null when the group is missing, the clip is missing, or
        /// a higher-priority Act is running.
        /// </summary>
        private ActClip PlayAct(int group, int pri, int habit = -1, float tempoMul = 1f)
        {
            if (group < 0) return null;
            if (Player.Busy(ActSlot.Act) && pri < _actPri) return null;
            ActClip clip = PickClip(group, 0);
            if (clip == null) return null;
            _actMirror = _pick.Chance(0.5f);
            Player.Play(ActSlot.Act, clip, Tempo() * tempoMul, Gain(0) * Habit(habit), _actMirror, 0.1f);
            _actPri = pri;
            _actGroup = group;
            LastPlayed = clip.Id;
            return clip;
        }

        /// <summary>
        /// Plays one chosen variant instead of a weighted pick, always at bout pace and with no
        /// habit damping.
        /// </summary>
        private ActClip PlayVariant(int group, int variant, int pri)
        {
            if (group < 0) return null;
            ActGroup g = ActRegistry.Get(group);
            if (g == null || variant < 0 || variant >= g.Variants.Length) return null;
            if (Player.Busy(ActSlot.Act) && pri < _actPri) return null;
            ActClip clip = g.Variants[variant];
            _actMirror = _pick.Chance(0.5f);
            Player.Play(ActSlot.Act, clip, Tempo() * _spd, Gain(0), _actMirror, 0.1f);
            _actPri = pri;
            _actGroup = group;
            LastPlayed = clip.Id;
            return clip;
        }

        /// <summary>The first run variant leads, the second chases.</summary>
        private static ActClip RunClip(bool chaser)
        {
            ActGroup g = ActRegistry.Get(_gRun);
            if (g == null || g.Variants.Length == 0) return null;
            return g.Variants[chaser && g.Variants.Length > 1 ? 1 : 0];
        }

        private float Habit(int k)
        {
            // Three pains 5 s apart get gains 1, 0.8 and 0.65; after 20 s with no repeat the count
            // falls back to 0 and the gain to 1.
            if (k < 0) return 1f;
            _habitN[k] = _now - _habitT[k] < 20d ? Math.Min(2, _habitN[k] + 1) : 0;
            // Stored as float, so the stored times lose precision as _now grows large.
            _habitT[k] = (float)_now;
            return _habitN[k] == 0 ? 1f : _habitN[k] == 1 ? 0.8f : 0.65f;
        }

        // ── bouts ─────────────────────────────────────────────

        private void PlayStep(ActorView v)
        {
            PlayView p = v.Play;
            // Dead, asleep or held counts as out of the bout, even while the view still reports
            // one.
            bool inB = p.InBout && !v.Dead && !v.Asleep && !v.Held;

            // When puppet control begins, the running Act clip and any pending show reaction are
            // dropped.
            if (p.Puppet && !_pPuppet) { Player.Stop(ActSlot.Act, 0.06f); _pReactAt = -1; _pShowPend = false; }
            _pPuppet = p.Puppet;

            // Runs before _pIn updates, so it sees the previous tick's phase, lead, distance and
            // visibility.
            if (_pIn && !inB) EndOfBout(p, v);

            if (inB)
            {
                // A new round clears the show and reaction state and lets the next tussle move
                // start at once.
                if (p.BoutRound != _pBout) { _pBout = p.BoutRound; _pShow = -1; _pShowPend = false; _pReactAt = -1; _pNext = 0; }
                if (p.Visible && !p.Puppet && !p.Hard)
                {
                    switch (p.Phase)
                    {
                        case 1 /* B_TUSSLE */: TussleStep(p); break;
                        // Grooming plays once, on entering the groom phase.
                        case 3 /* B_GROOM */: if (_pPhase != 3) PlayAct(_gGroom, 2, -1, _spd); break;
                        case 2 /* B_SHOW */: ShowStep(p); break;
                    }
                }
                // The reaction timer only lives through the show phase; any other phase cancels
                // it.
                if (p.Phase != 2 /* B_SHOW */) _pReactAt = -1;
                else if (_pReactAt >= 0 && _now >= _pReactAt && p.Visible && !p.Puppet && !p.Hard)
                {
                    _pReactAt = -1;
                    ReactStep();
                }
            }

            // Kept for next tick; _pVis updates only inside a bout, so EndOfBout reads the last
            // in-bout visibility.
            _pIn = inB;
            _pPhase = inB ? p.Phase : 0;
            _pLeads = p.Leads;
            _pDist = p.Dist;
            if (inB) _pVis = p.Visible;
        }

        private void TussleStep(PlayView p)
        {
            // A change of leader mid-tussle counts as a new round.
            bool begin = _pPhase != 1, round = !begin && p.Leads != _pLeads;
            if (round && _now - _pFlipT < 2.5) round = false;   // a flip this soon after the last isn't a new round
            if (round) _pFlipT = _now;
            if (!begin && !round && _now < _pNext) return;
            // If she leads and an opening move is still running, the first tussle move waits until
            // 0.1 s after it ends.
            if (begin && p.Leads && Player.Busy(ActSlot.Act) && IsOpener(_actGroup)) { _pNext = _now + Math.Max(0f, Player.Remaining(ActSlot.Act)) + 0.1; return; }     // let her finish the move
            int g;
            ActClip clip;
            if (begin)
            {
                _pStyle = _pick.Value01();
                g = p.Leads ? _gPounce : (_pick.Chance(0.55f) ? _gBelly : _gStand);
            }
            else if (round) g = p.Leads ? _gPounce : _gTumble;
            else
            {
                // mid-tussle the mix of moves follows the style picked at the start
                float r = _pick.Value01();
                // Tumble share is 0.45 for style below 0.4, 0.62 up to 0.7, and 0.25 above; r is
                // then rescaled over the rest.
                float kisses = _pStyle < 0.4f ? 0.45f : _pStyle < 0.7f ? 0.62f : 0.25f;
                if (r < kisses) g = _gTumble;
                else
                {
                    // With kisses 0.45 and r 0.725, r becomes 0.5, and a leader swats.
                    r = (r - kisses) / (1f - kisses);
                    if (p.Leads) g = r < 0.35f ? _gStand : (r < 0.65f ? _gSwat : _gPounce);
                    else g = r < 0.5f ? _gBelly : (r < 0.8f ? _gSwat : _gStand);
                }
            }
            clip = PlayAct(g, 2, -1, _spd);
            // A 1.2 s clip at tempo 1 and pace 2.2 takes about 0.55 s, so the next move comes 0.6
            // to 0.95 s later; with no clip the base is 1 s.
            _pNext = _now + (clip != null ? clip.Dur / Math.Max(0.25f, Tempo() * _spd) : 1.0) + 0.05 + 0.35 * _pick.Value01();
        }

        private static bool IsOpener(int g) { return g >= 0 && (g == _gPounce || g == _gSide || g == _gAsk); }

        private void ShowStep(PlayView p)
        {
            // A new show round only arms the step and returns; the choice is made on the next
            // tick.
            if (p.ShowRound >= 0 && p.ShowRound != _pShow) { _pShow = p.ShowRound; _pShowPend = true; _pReactAt = -1; return; }
            if (!_pShowPend) return;
            _pShowPend = false;
            if (p.ByMoves) return;                              // learned moves: no shouts, no reactions
            // Her own show plays the variant of its slot, with a negative slot read as 0.
            if (p.ShowMine) { PlayVariant(_gShow, p.ShowSlot < 0 ? 0 : p.ShowSlot, 3); return; }
            _pReact = p.React;
            // Slot 3 with guard at pace 2.2 waits 1.5 × 0.6 / 2.2, about 0.41 s.
            double wait = p.ShowSlot == 1 ? 0.8 : p.ShowSlot == 2 ? 0.9 : p.ShowSlot == 3 ? 1.5 : 0.42;
            if (p.React == 2 || p.React == 3) wait *= 0.6;       // dodge and guard come sooner
            _pReactAt = _now + wait / _spd;
        }

        private void ReactStep()
        {
            // Reactions 0 to 3 map to tumble, flop, dodge and guard; any other value plays
            // nothing, and the value is cleared either way.
            switch (_pReact)
            {
                case 0 /* Struck */: PlayAct(_gTumble, 3, -1, _spd); break;
                case 1 /* Fell */: PlayAct(_gFlop, 3, -1, _spd); break;
                case 2 /* Dodge */: PlayAct(_gDodge, 3, -1, _spd); break;
                case 3 /* Guard */: PlayAct(_gGuard, 3, -1, _spd); break;
            }
            _pReact = -1;
        }

        /// <summary>A seen chase ends: caught close while chased is a tag; otherwise she
        /// parts from it — the first variant for a friend, else one of the next two.</summary>
        private void EndOfBout(PlayView p, ActorView v)
        {
            _pReactAt = -1;                                      // a round that won't come can't land late
            _pShowPend = false;
            // Only a chase phase that was visible, and that ends in a normal soft state, gets an
            // ending clip.
            if (_pPhase != 4 /* B_CHASE */ || !_pVis || p.Hard || v.Dead || v.Asleep || v.Held) return;
            // Not leading and closer than 4.4 when it ends counts as caught.
            if (!_pLeads && _pDist < 4.4f) { PlayAct(_gTagged, 3, -1, _spd); return; }
            PlayVariant(_gPart, p.Friend ? 0 : (_pick.Chance(0.5f) ? 1 : 2), 2);
        }

        /// <summary>Fold this tick's running clips' root travel into the ground glide
        /// (forward and sideways), scaled by how expressive she is.</summary>
        private void GroundStep(bool off)
        {
            GroundFwd = 0f;
            GroundSide = 0f;
            if (off) return;
            float fwd = 0f, side = 0f;
            float df, ds;

            ActClip a = Player.Current(ActSlot.Act);
            float aw = 0f;
            if (a != null && PlayMotion.Sample(a, Player.Phase(ActSlot.Act), out df, out ds))
            {
                aw = Player.Weight(ActSlot.Act); if (aw > 1f) aw = 1f;
                fwd += df * aw;
                side += ds * aw * (_actMirror ? -1f : 1f);
            }
            ActClip b = Player.Current(ActSlot.Stance);
            if (b != null && PlayMotion.Sample(b, Player.Phase(ActSlot.Stance), out df, out ds))
            {
                float w = Player.Weight(ActSlot.Stance) * (1f - Player.BaseDuck * aw);
                fwd += df * w;
                side += ds * w * (_baseMirror ? -1f : 1f);
            }
            // Expressiveness is clamped to 0.8..1.2 for travel, so a very expressive temper
            // doesn't slide far.
            float ex = Temper.Expressive < 0.8f ? 0.8f : Temper.Expressive > 1.2f ? 1.2f : Temper.Expressive;
            GroundFwd = fwd * ex;
            GroundSide = side * ex;
        }

        private void Touches(Sim sim, ActorView v, double t)
        {
            // The first call sets the first touch 2 to 5 s ahead and the first body idle 8 to 26 s
            // ahead.
            if (_touchNext < 0d) { _touchNext = t + 2d + _pick.Value01() * 3d; _bodyNext = t + 8d + _pick.Value01() * 10d; }
            if (v.Asleep || v.Held || v.Walking || TouchRate <= 0f || v.Play.InBout) return;

            // A touch needs both overlay slots free and no lift or pet pose.
            if (t >= _touchNext && !Player.Busy(ActSlot.Reaction) && !Player.Busy(ActSlot.Act) && _baseKind < B_LIFT)
            {
                int k = PickTouch(sim);
                ActClip clip = k >= 0 ? PickClip(_touch[k], 0) : null;
                if (clip != null)
                {
                    Player.Play(ActSlot.Reaction, clip, Tempo(), Gain(0), _pick.Chance(0.5f), 0.1f);
                    _overIsCompanion = false;
                    LastPlayed = clip.Id;
                }
                // With expressiveness 1 and rate 1, the next touch comes 2.8 to 7.3 s later; it is
                // rescheduled even when nothing played.
                double wait = (2.8 + _pick.Value01() * 4.5) / Math.Max(0.6, Temper.Expressive) / Math.Max(0.1, TouchRate);
                _touchNext = t + wait;
            }

            if (t >= _bodyNext)
            {
                // The idle body clip goes on the Act slot with priority 0, so any PlayAct request
                // replaces it.
                if (_gIdleBody >= 0 && !Player.Busy(ActSlot.Act) && !Player.Busy(ActSlot.Reaction) && _baseKind == B_NONE)
                {
                    ActClip clip = PickClip(_gIdleBody, 0);
                    if (clip != null)
                    {
                        Player.Play(ActSlot.Act, clip, Tempo(), Gain(0) * 0.9f, _pick.Chance(0.5f), 0.15f);
                        _actPri = 0;
                        _actGroup = _gIdleBody;
                        LastPlayed = clip.Id;
                    }
                }
                // Rescheduled 9 to 21 s ahead whether or not it played.
                _bodyNext = t + 9d + _pick.Value01() * 12d;
            }
        }

        private int PickTouch(Sim sim)
        {
            // The constant terms give smile, glance, brow and others a baseline, so touches still
            // happen in a flat mood.
            float glad = _w[M_HAPPY] + _w[M_JOYFUL] + _w[M_BONDED] + _w[M_PLAYFUL] + 0.4f;
            float tired = _w[M_TIRED] + _w[M_SLEEPY];
            float bored = _w[M_BORED];
            float off = _w[M_SAD] + _w[M_LONELY];
            float curious = _w[M_CURIOUS] + 0.3f;
            float seek = _w[M_SEEKING];

            _tw[T_SMILE]     = 1.0f * glad;
            _tw[T_PURSE]     = 0.4f;
            _tw[T_BROW]      = 0.5f * curious;
            _tw[T_GLANCE]    = 1.0f * curious + 0.3f * off;
            _tw[T_SLOWBLINK] = 0.6f * glad + 0.5f * tired;
            _tw[T_HUM]       = 0.7f * glad * (1f - tired);
            _tw[T_SIGH]      = 0.8f * (off + bored) + 0.2f * tired;
            _tw[T_LICK]      = 1.2f * seek + 0.1f;
            _tw[T_SCRUNCH]   = 0.25f;
            _tw[T_PUFF]      = 0.5f * bored + 0.1f;
            _tw[T_BLEP]      = 0.35f * (glad + bored);
            _tw[T_YAWNLET]   = 1.1f * tired + 0.1f;
            _tw[T_SNEEZE]    = 0.06f;
            _tw[T_HICCUP]    = 0.04f;
            _tw[T_LOOKCAM]   = 0.8f * glad * (0.6f + Temper.Bold);

            // clips not loaded carry no weight
            float total = 0f;
            for (int i = 0; i < T_N; i++) { if (_touch[i] < 0) _tw[i] = 0f; total += _tw[i]; }
            if (total <= 0f) return -1;
            // The pick is used only if it lands in range on a touch that has weight; otherwise no
            // touch plays.
            int pick = _touchPick.Next(0, T_N, null, _tw);
            return pick >= 0 && pick < T_N && _tw[pick] > 0f ? pick : -1;
        }

        private ActClip PickClip(int group, int ctx)
        {
            if (group < 0) return null;
            ActGroup g = ActRegistry.Get(group);
            // The group picks a clip for this temperament using the shared picker.
            return g != null ? g.Pick(_pick, Temper) : null;
        }

        /// <summary>
        /// Tempo and gain are the temperament's values with a fresh jitter from the picker on each
        /// call.
        /// </summary>
        private float Tempo() { return Temper.Tempo * (1f + _pick.Jitter(0.08f)); }
        private float Gain(int ctx) { return Temper.Expressive * (1f + _pick.Jitter(0.1f)); }
        private static float Clamp01(float x) { return x < 0f ? 0f : x > 1f ? 1f : x; }
    }
}

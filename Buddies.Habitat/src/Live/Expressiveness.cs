/*
 * Runs each resident's expression playback. Tick reads the organism sim's chemistry, last action
 * and event counters. Select compares those counters with the values it remembered on the previous
 * tick to fire prioritized reactions, start a run verb, or roll a weighted idle verb from mood.
 * Expr.Sample then eases between the current verb's keyframes into an ExprFrame, and Strength
 * scales the result. Hold and Release pin a verb from outside at pain-tier priority, while Play
 * and PlayVerb start verbs directly. Landmarks separately builds display names that avoid names
 * already taken.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Habitat.Live
{
    public static class Expr
    {
        /// <summary>
        /// Normalises the phase, finds the keyframe pair around it and eases between them.
        /// Keyframes are assumed sorted by T, and arr[0] is read, so a verb needs at least one key.
        /// Example: keys at T 0, 0.5 and 1 with ph 0.7 give i = 1 and u = 0.2 / 0.5 = 0.4, which
        /// smoothstep turns into 0.352.
        /// </summary>
        public static bool Sample(ExprVerbs.Verb v, double ph, ExprFrame into)
        {
            if (v == null || into == null) return false;

            if (v.Loop)
            {
                // Keeps only the fractional part, which also wraps negative phases: -0.3 becomes
                // 0.7.
                ph -= Math.Floor(ph);
            }
            else
            {
                ph = Math.Max(0, Math.Min(1, ph));
            }

            ExprVerbs.Key[] arr = v.Kf;
            int i = 0;
            while (i < arr.Length - 1 && arr[i + 1].T < ph) i++;
            // Past the last key, b is the same key as a, so the output holds that key's values.
            ExprVerbs.Key a = arr[i], b = arr[Math.Min(arr.Length - 1, i + 1)];

            // The floor prevents division by zero when two keys share a T.
            double span = Math.Max(1e-6, b.T - a.T);
            double u = Math.Max(0, Math.Min(1, (ph - a.T) / span));
            // Smoothstep eases in and out: 0 and 1 are unchanged, 0.25 becomes 0.156, and 0.5
            // stays 0.5.
            u = u * u * (3 - 2 * u);

            double[] ac = a.Ch, bc = b.Ch, ic = into.Ch;
            // The loop length comes from the target frame, so each key's Ch and Fx arrays must be
            // at least that long.
            for (int k = 0; k < ic.Length; k++)
            {
                double x = ac[k];
                ic[k] = x + (bc[k] - x) * u;
            }

            ac = a.Fx; bc = b.Fx; ic = into.Fx;
            for (int k = 0; k < ic.Length; k++)
            {
                double x = ac[k];
                ic[k] = x + (bc[k] - x) * u;
            }

            into.Any = true;
            return true;
        }
    }

    /// <summary>
    /// A per-resident state machine that decides which verb plays, for how long, and why. Arm is
    /// the common entry point that records priority, hold and cooldown.
    /// </summary>
    public sealed class ResidentExpr
    {
        // reaction kinds and their priorities
        public const int R_PAIN = 0, R_STARTLE = 1, R_GREET = 2, R_MARK = 3, R_HOME = 4, R_PLAY = 5, R_MEET = 6, R_HEARD = 7, R_LEARN = 8, R_COUNT = 9;
        public static readonly string[] REACTIONS = { "pain", "startle", "greet", "mark", "home", "play", "meet", "heard", "learn" };
        /// <summary>
        /// Indexed by the R_ constants. Pain, startle and greet are priority 3 and the rest are 2,
        /// while run and idle verbs arm at 1.
        /// </summary>
        public static readonly int[] REACTION_PRI =   { 3,      3,         3,       2,      2,     2,      2,     2,       2 };

        // source of the current verb
        public const int SRC_NONE = 0, SRC_REACT = 1, SRC_RUN = 2, SRC_IDLE = 3, SRC_HOLD = 4, SRC_PLAY = 5, SRC_RAW = 6;

        // sim actions
        private const int ACT_SENSE = 0, ACT_AVOID = 1, ACT_ARRIVE = 2, ACT_SEEK = 3, ACT_PLAY = 4;

        // chem channels
        private const int CH_AROUSAL = 9, CH_STRESS = 10, CH_CONTENT = 11, CH_SEEK = 12, CH_BOND = 13, CH_NEED = 17,
            CH_PAIN = 18, CH_ALARM = 19, CH_AFFECTION = 20, CH_ITCH = 21, CH_CURIOSITY = 22, CH_HAPPINESS = 27;

        /// <summary>
        /// The order must match the I_ slot constants. The static constructor resolves each name
        /// through Must.
        /// </summary>
        public static readonly string[] IDLE = {
            "ponder", "sniff", "lookUp", "scratch", "groom", "stretch", "yawn", "sit", "wiggle", "shakeOff", "content", "joyHop", "nuzzle", "sulk", "surprise", "shiver", "pant"
        };

        // slots into IDLE
        private const int I_PONDER = 0, I_SNIFF = 1, I_LOOKUP = 2, I_SCRATCH = 3, I_GROOM = 4, I_STRETCH = 5, I_YAWN = 6, I_SIT = 7, I_WIGGLE = 8, I_SHAKEOFF = 9,
            I_CONTENT = 10, I_JOYHOP = 11, I_NUZZLE = 12, I_SULK = 13, I_SURPRISE = 14, I_SHIVER = 15, I_PANT = 16, I_N = 17;

        /// <summary>
        /// Indexed by the M_ constants that MoodLabel and MoodOf return.
        /// </summary>
        public static readonly string[] MOODS = { "hurting", "afraid", "stressed", "curious", "bonded", "seeking", "content", "calm" };
        private const int M_HURTING = 0, M_AFRAID = 1, M_STRESSED = 2, M_CURIOUS = 3, M_BONDED = 4, M_SEEKING = 5, M_CONTENT = 6, M_CALM = 7;

        // while a hold is holding its graph, it restarts this many seconds before it's done (no frozen interval at the wrap)
        public const double HOLD_WRAP_LEAD = 0.2;

        // verbs
        private static readonly ExprVerbs.Verb[] IDLE_V = new ExprVerbs.Verb[I_N];
        /// <summary>
        /// Holds -1 for verbs that are not idle verbs. IdleWeights uses it to damp the most
        /// recently armed idle verb.
        /// </summary>
        private static readonly int[] IDLE_SLOT = new int[ExprVerbs.ALL.Length]; // verb index -> slot

        /// <summary>
        /// These are resolved during type initialization. A missing name throws from Must, so the
        /// first use of the class fails with a TypeInitializationException.
        /// </summary>
        private static readonly ExprVerbs.Verb V_HURT = Must("hurt"), V_FEARCOWER = Must("fearCower"), V_SURPRISE = Must("surprise"), V_JOYHOP = Must("joyHop");
        private static readonly ExprVerbs.Verb V_PONDER = Must("ponder"), V_SNIFF = Must("sniff"), V_CONTENT = Must("content"), V_PLAY = Must("play");
        private static readonly ExprVerbs.Verb V_GREETOTHER = Must("greetOther"), V_SNIFFOTHER = Must("sniffOther"), V_LOOKUP = Must("lookUp"), V_RUN = Must("run");

        /// <summary>
        /// The body runs after every static field initializer, so the WHY_ arrays already exist
        /// even though they are declared further down. Prebuilding the "react:", "idle:" and
        /// "hold:" strings keeps Arm and Hold from concatenating on every start.
        /// </summary>
        static ResidentExpr()
        {
            for (int i = 0; i < ExprVerbs.ALL.Length; i++)
            {
                string n = ExprVerbs.ALL[i].Name;
                WHY_REACT[i] = "react:" + n;
                WHY_IDLE[i] = "idle:" + n;
                WHY_HOLD[i] = "hold:" + n;
                IDLE_SLOT[i] = -1;
            }
            for (int i = 0; i < I_N; i++)
            {
                IDLE_V[i] = Must(IDLE[i]);
                IDLE_SLOT[IDLE_V[i].Index] = i;
            }
        }

        private static ExprVerbs.Verb Must(string name)
        {
            ExprVerbs.Verb v = ExprVerbs.Get(name);
            if (v == null) throw new InvalidOperationException("ExprVerbs has no verb '" + name + "' (regenerate it: tools/hand-harness/gen-verbs.js)");
            return v;
        }

        //  per-resident state machine

        private static readonly string[] WHY_REACT = new string[ExprVerbs.ALL.Length];
        private static readonly string[] WHY_IDLE = new string[ExprVerbs.ALL.Length];
        private static readonly string[] WHY_HOLD = new string[ExprVerbs.ALL.Length];

        private readonly int _index;
        /// <summary>
        /// This per-resident seed makes residents roll different idle sequences, while each
        /// resident's sequence stays reproducible.
        /// </summary>
        private readonly uint _seed0;

        private ExprVerbs.Verb _verb;    // what's playing right now, or null
        private double _t;               // seconds into it
        private double _selHold;         // a verb keeps the stage until this passes
        private double _selCd = 1.5;     // between non-reaction verbs
        private int _selLast = -1;       // verb index of the last armed verb
        /// <summary>
        /// The priority of the armed verb. While _selHold is positive, only a strictly higher
        /// priority reaction may replace the verb.
        /// </summary>
        private int _selPri;
        private string _why = "init";    // why the current verb started

        private bool _rngOn;
        private uint _rng;

        private bool _primed;
        /// <summary>
        /// The pain level from the previous live tick, used to detect upward crossings of 120.
        /// </summary>
        private double _pain88;
        private int _prevAct;
        /// <summary>
        /// Snapshots of the sim's event counters. A counter that grew since the previous tick fires
        /// its reaction.
        /// </summary>
        private int _sSt, _sGr, _sVi, _sAr, _sMe, _sHe, _sLe;
        /// <summary>
        /// Tick updates this only after Select, so IdleWeights sees the previous tick's arousal.
        /// </summary>
        private double _arousalPrev;
        private readonly double[] _w = new double[I_N]; // idle weights (per-Select scratch)

        public int Index { get { return _index; } }
        public string Verb { get { return _verb == null ? null : _verb.Name; } }
        public ExprVerbs.Verb Current { get { return _verb; } }
        public double VerbT { get { return _verb == null ? 0 : _t; } }
        public string Why { get { return _why; } }
        public double HoldLeft { get { return _selHold; } }
        public int Pri { get { return _selPri; } }
        public double Cooldown { get { return _selCd; } }
        public string Last { get { return _selLast < 0 ? "" : ExprVerbs.ALL[_selLast].Name; } }

        // debug state
        public string Held { get { return _held == null ? null : _held.Name; } }
        public int Starts { get; private set; }
        public int LastSource { get; private set; }          // what started the most recent verb
        public int LastFired { get; private set; }           // reactions that started this tick
        public int LastBlocked { get; private set; }         // reactions that wanted to start this tick and were held back
        /// <summary>
        /// Cumulative counts per R_ kind. LastFired and LastBlocked are bitmasks over the same
        /// kinds for the current tick only.
        /// </summary>
        public readonly int[] Fired = new int[R_COUNT], Blocked = new int[R_COUNT];
        public double IdleWeight(int slot) { return _w[slot]; }
        public int IdlePicks { get; private set; }           // selection completions that rolled an idle verb
        public bool Busy;                                      // suppresses the learn reaction
        public float Amount = 1f;                              // expression strength (1 = unchanged)
        public float[] VerbGain;                               // per ExprVerbs.Verb.Index, multiplies Amount during playback
        public float[] IdleW;                                  // per idle slot, multiplies that slot's idle weight

        /// <summary>
        /// Each index is -1 when the effect name is absent, and Strength skips it in that case.
        /// </summary>
        private static readonly int FX_XEYES = Array.IndexOf(ExprVerbs.FX, "xeyes"), FX_HEART = Array.IndexOf(ExprVerbs.FX, "heart");

        /// <summary>
        /// The index is multiplied with unchecked wrap and XORed into a constant, so index 0 yields
        /// the constant itself.
        /// </summary>
        public ResidentExpr(int index) { _index = index; _seed0 = unchecked((uint)((int)0x9E3779B1 ^ (index * (int)0x85EBCA6B))); }

        // start a verb from outside with the given priority and optional cooldown
        public bool Play(string name, int pri, double? cd = null) { return Arm(ExprVerbs.Get(name), pri, cd, SRC_PLAY); }

        // plays a verb's curves directly, without touching priority, hold or cooldown
        public bool PlayVerb(string name)
        {
            // This leaves _selPri, _selHold, _selCd and _why as they were, so a leftover hold can
            // still protect it or expose it to reactions.
            ExprVerbs.Verb v = ExprVerbs.Get(name);
            if (v == null) return false;
            _verb = v; _t = 0; Starts++; LastSource = SRC_RAW;
            return true;
        }

        public bool Hold(string name)
        {
            ExprVerbs.Verb v = ExprVerbs.Get(name);
            if (v == null) return false;
            // Re-holding the verb that is already playing does not restart it. Example: a looping
            // verb with Dur 2 re-held at t 1.85 (> 1.8) continues from t -0.15, which Sample wraps
            // to phase 0.925.
            if (!ReferenceEquals(_verb, v)) { _verb = v; _t = 0; Starts++; LastSource = SRC_HOLD; _why = WHY_HOLD[v.Index]; }
            else if (v.Loop && _t > v.Dur - HOLD_WRAP_LEAD) _t -= v.Dur;  // re-held near the end of a loop: wrap instead of restarting
            _held = v;
            // Select counts _selHold down, so calling Hold every tick keeps it near 9 s. No
            // reaction has priority above 3, so none can interrupt while the hold lasts.
            _selHold = 9d; _selPri = 3; // pain-tier, so no reaction writes over it
            return true;
        }

        public void Release(double cd)
        {
            // The verb only stops if the held verb is still the one playing. The cooldown delays
            // the next idle pick.
            if (_held != null && ReferenceEquals(_verb, _held)) { _verb = null; _selHold = 0; _selCd = cd; }
            _held = null;
        }

        private ExprVerbs.Verb _held;

        /// <summary>
        /// The order is to reset outputs, let Select pick or replace the verb, then advance time
        /// and sample. A verb armed this tick is therefore first sampled at t = dt.
        /// </summary>
        public void Tick(double dt, Buddies.Evolution.Organism.Sim sim, bool moving, bool carried, ExprFrame outFrame)
        {
            // The negated test also maps NaN to 0. The 0.1 s cap keeps hold, cooldown and playback
            // from jumping on long frames.
            if (!(dt >= 0)) dt = 0; else if (dt > 0.1) dt = 0.1;
            // The frame is cleared even when nothing plays, so a finished verb leaves an empty
            // frame behind.
            if (outFrame != null) outFrame.Clear();
            LastFired = 0; LastBlocked = 0;

            bool alive = sim != null && sim.Alive;
            int act = sim == null ? ACT_SENSE : sim.LastAction;
            // Chemistry runs from 0 to 255, so arousal lands in 0 to 1.
            double arousal = alive ? Clamp(Or0(sim.Chem[CH_AROUSAL]) / 255d, 0, 1) : 0;
            bool sleepy = alive && Buddies.Evolution.Organism.Mind.IsAsleep(sim);

            Select(dt, sim, act, arousal, sleepy, alive, moving, carried);

            ExprVerbs.Verb v = _verb;
            if (v != null)
            {
                _t += dt;
                if (outFrame != null)
                {
                    // Phase is seconds over duration, and a zero or NaN duration counts as 1 s.
                    Live.Expr.Sample(v, _t / Or1(v.Dur), outFrame);
                    Strength(v.Index, outFrame); // Amount, then VerbGain
                }
                if (!v.Loop)
                {
                    // Looping verbs outlive their duration by 30 %, with Sample wrapping the phase
                    // meanwhile. With Dur 2, the verb drops once t exceeds 2.6.
                    if (_t >= v.Dur) { _verb = null; _selHold = 0; }
                }
                else if (_t > v.Dur * 1.3) { _verb = null; _selHold = 0; }
            }

            _arousalPrev = arousal;
        }

        
        /// <summary>
        /// A linear congruential stream in [0, 1). The first call returns the seed itself, and
        /// later calls advance the state with uint wraparound.
        /// </summary>
        private double SelRnd()
        {
            if (!_rngOn) { _rngOn = true; _rng = _seed0; }
            else _rng = unchecked(_rng * 1664525u + 1013904223u);
            return _rng / 4294967296.0;
        }

        private void Select(double dtR, Buddies.Evolution.Organism.Sim sim, int act, double arousal, bool sleepy, bool alive, bool moving, bool carried)
        {
            // Hold and cooldown keep counting down even when the organism is dead.
            _selHold = Math.Max(0, _selHold - dtR);
            _selCd = Math.Max(0, _selCd - dtR);

            if (!alive) { _prevAct = act; return; }

            float[] ch = sim.Chem;
            double cpain = Or0(ch[CH_PAIN]);
            // Priming adopts the current counters on the first live tick, so events that happened
            // earlier fire no reaction.
            if (!_primed)
            {
                _primed = true; _pain88 = cpain; _prevAct = act;
                _sSt = sim.Startles; _sGr = sim.HandVisits; _sVi = sim.MarkVisits; _sAr = sim.HomeArrivals; _sMe = sim.Meets; _sHe = sim.HeardTotal; _sLe = Lessons(sim);
            }

            // //  reactions (edge/level over the last sim tick)
            if (cpain > 120 && _pain88 <= 120) React(R_PAIN, V_HURT); // pain crossed the hurt threshold this tick
            // This is updated every live tick, so pain must fall to 120 or below before it can
            // trigger again.
            _pain88 = cpain;

            // A startle with alarm above 90 plays a cower, and otherwise a surprise.
            if (sim.Startles > _sSt) React(R_STARTLE, Or0(ch[CH_ALARM]) > 90 ? V_FEARCOWER : V_SURPRISE);
            if (sim.HandVisits > _sGr) React(R_GREET, V_JOYHOP);
            // Counters are updated whether the reaction fired, was blocked or was skipped for
            // sleep, so missed events are never replayed later.
            _sSt = sim.Startles; _sGr = sim.HandVisits;

            if (sim.MarkVisits > _sVi && !sleepy) React(R_MARK, Or0(ch[CH_CURIOSITY]) > 60 ? V_PONDER : V_SNIFF);
            _sVi = sim.MarkVisits;
            if (sim.HomeArrivals > _sAr && !sleepy) React(R_HOME, V_CONTENT);
            _sAr = sim.HomeArrivals;
            // Play reacts only on the tick the action switches to ACT_PLAY, not on every tick
            // spent playing.
            if (act == ACT_PLAY && _prevAct != ACT_PLAY && !sleepy) React(R_PLAY, V_PLAY);

            if (sim.Meets > _sMe && !sleepy) React(R_MEET, Or0(ch[CH_ALARM]) < 90 ? V_GREETOTHER : V_SNIFFOTHER);
            _sMe = sim.Meets;
            if (sim.HeardTotal > _sHe && !sleepy) React(R_HEARD, V_LOOKUP);
            _sHe = sim.HeardTotal;
            int le = Lessons(sim);
            // Learning plays its reaction only while the resident is still, awake, not carried and
            // not marked Busy.
            if (le > _sLe && !sleepy && !carried && !moving && !Busy) React(R_LEARN, V_PONDER);
            _sLe = le;

            // //  level: running
            bool flee = (act == ACT_AVOID || act == ACT_ARRIVE) && arousal > 0.6;
            // Running starts only on an empty stage, with a short 0.4 s cooldown.
            if (_verb == null && flee && moving) Arm(V_RUN, 1, 0.4, SRC_RUN);

            // //  selector: pick an idle verb
            if (_verb == null && !sleepy && !carried && _selCd <= 0 && act != ACT_AVOID && act != ACT_ARRIVE && act != ACT_SEEK)
            {
                // Weights are recomputed into the shared _w buffer right before each roll, and
                // IdleWeight exposes them afterwards.
                IdleWeights(sim);
                int pick = SelPick();
                if (pick >= 0) { Arm(IDLE_V[pick], 1, null, SRC_IDLE); IdlePicks++; }
                // The cooldown resets even when no verb was picked. It ranges from 1.6 to 8.0 s.
                // Example: a roll of 0.5 at arousal 0.5 gives 3.6 + 2.2 - 1.1 = 4.7 s.
                _selCd = Math.Max(1.6, 3.6 + SelRnd() * 4.4 - arousal * 2.2);
            }

            _prevAct = act;
        }

        /// <summary>
        /// A reaction starts when the stage is empty, the hold has expired, or it outranks the
        /// current verb. Arm sets a positive hold, so among reactions of equal priority in one
        /// tick, the earliest checked in Select wins and the rest count as blocked.
        /// </summary>
        private void React(int kind, ExprVerbs.Verb v)
        {
            int pri = REACTION_PRI[kind];
            if (_verb == null || _selHold <= 0 || pri > _selPri)
            {
                // A cooldown of 0 lets idle selection resume as soon as the reaction ends.
                Arm(v, pri, 0, SRC_REACT); // reactions interrupt cooldown
                LastFired |= 1 << kind;
                Fired[kind]++;
            }
            else // blocked: a verb of equal or higher priority holds the stage
            {
                LastBlocked |= 1 << kind;
                Blocked[kind]++;
            }
        }

        // Amount times the verb's gain scales every channel and the xeyes/heart effects;
        // a factor of exactly 1 leaves the frame untouched.
        private void Strength(int verb, ExprFrame f)
        {
            // VerbGain is applied only for indices inside its length.
            float a = Amount;
            if (VerbGain != null && verb >= 0 && verb < VerbGain.Length) a *= VerbGain[verb];
            // An exact factor of 1 skips the loops entirely.
            if (a == 1f) return;
            double mul = a;
            double[] c = f.Ch;
            for (int i = 0; i < c.Length; i++) c[i] = c[i] * mul;
            if (FX_XEYES >= 0) f.Fx[FX_XEYES] *= mul;
            if (FX_HEART >= 0) f.Fx[FX_HEART] *= mul;
        }

        /// <summary>
        /// The hold covers 85 % of the duration, so with Dur 2 it expires at 1.7 s. During the
        /// final 15 %, reactions of any priority can take over. A null cooldown keeps the existing
        /// one, and a priority of 2 or more labels _why as a reaction.
        /// </summary>
        private bool Arm(ExprVerbs.Verb v, int pri, double? cd, int src)
        {
            if (v == null) return false;
            _verb = v; _t = 0; Starts++; LastSource = src;
            _selPri = pri; _selHold = Or1(v.Dur) * 0.85; _selLast = v.Index;
            _why = pri >= 2 ? WHY_REACT[v.Index] : WHY_IDLE[v.Index];
            if (cd != null) _selCd = cd.Value;
            return true;
        }

        // //  idle picking (rolled from ch, so it answers the mood)

        private void IdleWeights(Buddies.Evolution.Organism.Sim sim)
        {
            // Builds weights from chemistry and mood: each slot gets a base value plus scaled
            // drives, followed by mood damping, a repeat penalty and caller multipliers.
            float[] ch = sim.Chem;
            double[] wt = _w;
            int lbl = MoodLabel(ch);
            double need = Or0(ch[CH_NEED]) / 255d;
            double curiosity = Or0(ch[CH_CURIOSITY]) / 255d;
            double itch = Or0(ch[CH_ITCH]) / 255d;
            double affection = Or0(ch[CH_AFFECTION]) / 255d;
            double arousal = Clamp(_arousalPrev, 0, 1);

            bool pos = lbl == M_BONDED || lbl == M_SEEKING || lbl == M_CONTENT || lbl == M_CURIOUS || lbl == M_CALM;
            bool anx = lbl == M_HURTING || lbl == M_AFRAID || lbl == M_STRESSED;
            // Without a world, 128 is used, which is neither cold (< 95) nor hot (> 175).
            double amb = sim.World == null ? 128 : Buddies.Evolution.Organism.WorldStep.AmbTempOf(sim.World.X);
            bool cold = amb < 95, hot = amb > 175;
            double happy = Buddies.Evolution.Organism.JsNum.MathRound(Or0(ch[CH_HAPPINESS]));
            double fear = Or0(ch[CH_ALARM]);
            bool nuzzleOk = happy > 60 && fear < 90;

            // Example: full curiosity (255) gives ponder a weight of 1 + 2.6 = 3.6.
            wt[I_PONDER] = 1.0 + curiosity * 2.6;
            wt[I_SNIFF] = 0.9 + curiosity * 2.0;
            wt[I_LOOKUP] = 0.6 + curiosity * 1.6;
            wt[I_SCRATCH] = 0.8 + itch * 1.6;
            wt[I_GROOM] = 0.9 + (anx ? 0.7 : 0) + (arousal < 0.3 ? 0.4 : 0);
            wt[I_STRETCH] = 0.7 + need * 1.7;
            wt[I_YAWN] = 0.4 + need * 2.6;
            wt[I_SIT] = 0.5 + need * 1.1 + (arousal < 0.3 ? 0.9 : 0);
            wt[I_WIGGLE] = 0.5 + (pos ? 1.5 : 0) + arousal * 0.8;
            wt[I_SHAKEOFF] = 0.4;
            wt[I_CONTENT] = 0.4 + (pos ? 1.3 : 0) + (arousal < 0.3 ? 0.8 : 0);
            wt[I_JOYHOP] = (pos ? 1.3 : 0.1) + arousal * 1.2;
            wt[I_NUZZLE] = nuzzleOk ? 0.8 + affection * 2.2 : 0; // lean in only when happy and not scared
            wt[I_SULK] = anx ? 1.2 + affection * 1.0 : 0.05;
            wt[I_SURPRISE] = 0.05;
            wt[I_SHIVER] = cold ? 3.2 : 0; // cold drives shiver, heat drives pant, mood decides the rest
            wt[I_PANT] = hot ? 3.2 : 0;

            // An anxious mood scales joyHop to 20 % and wiggle and content to 30 %.
            if (anx) { wt[I_JOYHOP] *= 0.2d; wt[I_WIGGLE] *= 0.3; wt[I_CONTENT] *= 0.3; } // anxious: no joy
            // The penalty applies only when the last armed verb was an idle verb. Reactions and
            // run leave the weights alone.
            if (_selLast >= 0 && IDLE_SLOT[_selLast] >= 0) wt[IDLE_SLOT[_selLast]] *= 0.25d; // less likely to repeat back to back
            float[] iw = IdleW;
            if (iw != null)
            {
                // A shorter IdleW array only affects the leading slots.
                int m = Math.Min(I_N, iw.Length);
                for (int i = 0; i < m; i++)
                {
                    float x = iw[i];
                    if (x != 1f) wt[i] *= x;
                }
            }
        }

        // weighted roll over this tick's weights with the deterministic rng stream
        private int SelPick()
        {
            // Non-positive weights are skipped both when summing and when walking. Example:
            // weights 1 and 3 with a roll of 0.5 give r = 2, which the first slot reduces to 1 and
            // the second to -2, so slot 1 is picked.
            double[] wt = _w;
            double total = 0;
            for (int i = 0; i < I_N; i++) if (wt[i] > 0) total += wt[i];
            if (total <= 0) return -1;
            double r = SelRnd() * total;
            for (int i = 0; i < I_N; i++)
            {
                if (wt[i] <= 0) continue;
                r -= wt[i];
                if (r <= 0) return i;
            }
            return -1;
        }

        // body state -> mood label: the strongest weighted signal wins (ties go to the earlier candidate),
        // and a weak best signal reads as calm.
        private static int MoodLabel(float[] c)
        {
            // Example: pain 100 and alarm 120 score 115 and 126, so the result is afraid. The
            // strict comparison in Cand means all-zero signals leave bi at -1, which reads as
            // calm.
            double stress = Or0(c[CH_STRESS]);
            double content = Or0(c[CH_CONTENT]);
            double seek = Or0(c[CH_SEEK]);
            double bond = Or0(c[CH_BOND]);
            double curious = Or0(c[CH_CURIOSITY]);
            double hurt = Or0(c[CH_PAIN]);
            double fear = Or0(c[CH_ALARM]);

            double best = 0; int bi = -1;
            Cand(hurt * 1.15d, M_HURTING, ref best, ref bi);
            Cand(fear * 1.05d, M_AFRAID, ref best, ref bi);
            Cand(stress, M_STRESSED, ref best, ref bi);
            Cand(curious * 0.9d, M_CURIOUS, ref best, ref bi);
            Cand(bond, M_BONDED, ref best, ref bi);
            Cand(seek * 0.85d, M_SEEKING, ref best, ref bi);
            Cand(content * 0.8d, M_CONTENT, ref best, ref bi);

            return bi >= 0 && best >= 26 ? bi : M_CALM; // (~10% of full scale)
        }

        private static void Cand(double v, int i, ref double best, ref int bi) { if (v > best) { best = v; bi = i; } }

        public static int MoodOf(Buddies.Evolution.Organism.Sim sim)
        {
            // A missing sim reads as calm.
            if (sim == null) return M_CALM;
            return MoodLabel(sim.Chem);
        }

        //  small helpers

        private static int Lessons(Buddies.Evolution.Organism.Sim sim) { return sim.Soc == null ? 0 : sim.Soc.Lessons; }

        // Or0 maps 0 and NaN to 0
        private static double Or0(float v) { return (v == 0f || float.IsNaN(v)) ? 0d : v; }
        /// <summary>
        /// Keeps phase division and hold length finite when a verb has no duration.
        /// </summary>
        private static double Or1(double v) { return v == 0 || double.IsNaN(v) ? 1d : v; } // 0 and NaN become 1
        private static double Clamp(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }

    }

    /// <summary>
    /// Builds unique display names for landmark kinds by stepping through ordinals until a
    /// candidate is not in the taken list.
    /// </summary>
    public static class Landmarks
    {
        private static readonly System.Collections.Generic.Dictionary<string, string> NAMES = new System.Collections.Generic.Dictionary<string, string>
        {
            {"arch","ARCH"},{"tower","TOWER"},{"monolith","MONOLITH"},{"totem","TOTEM"},
            {"beacon","BEACON"},{"bigcrystal","GREAT CRYSTAL"},{"crystaltree","CRYSTAL TREE"},{"datatree","DATA TREE"},
            {"platform","HIGH PLATFORM"},{"crystalcluster","CRYSTAL GARDEN"}
        };

        /// <summary>
        /// The empty first entry yields "THE ARCH", followed by "THE OTHER ARCH", "THE THIRD ARCH"
        /// and so on.
        /// </summary>
        private static readonly string[] ORDINAL = { "", "OTHER ", "THIRD ", "FOURTH ", "FIFTH ", "SIXTH ", "SEVENTH ", "EIGHTH " };

        public static string Name(string kind, System.Collections.Generic.IList<string> taken)
        {
            string root;
            // A null or unrecognized kind becomes "OLD STONE".
            if (kind == null || !NAMES.TryGetValue(kind, out root)) root = "OLD STONE";
            for (int i = 0; i < ORDINAL.Length; i++)
            {
                string c = "THE " + ORDINAL[i] + root;
                bool dup = false;
                if (taken != null)
                {
                    // Matching is exact and case-sensitive.
                    foreach (string t in taken) if (t == c) { dup = true; break; }
                }
                if (!dup) return c;
            }
            // Reached only when all eight candidates are taken, in which case the plain name is
            // returned again.
            return "THE " + root;
        }
    }
}

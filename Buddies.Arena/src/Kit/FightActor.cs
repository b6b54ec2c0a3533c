/*
 * Turns a per-frame FightRead plus queued cues into one composed face and body frame for a buddy.
 * Registry group ids and per-mood anchor poses are cached once and shared by all actors. Each
 * actor then builds personality-weighted variant tastes in its constructor. Each Tick clamps dt,
 * advances the clock _now and clears Frame, then builds the mood target and runs state edges,
 * cues, idle touches, the coarse readout lane, the KO lane, the player, spin and strike in that
 * order before Mix.Compose. Callers queue cues with Cue between ticks, and the KO clip is rolled
 * once per fall and read back through KoClip, KoRoot and KoFallLane.
 */
using System;
using Buddies.Body.Kit;

namespace Buddies.Arena.Kit
{
    // The fight kit's lane composer. It turns classified FightReads and queued
    // cues into bundle-lane reactions once per frame: the mood spine, the cue
    // actions, the ambient touch clock, the readout coarse lane, the KO root
    // lane, the strike lane and the spin all meet here so the buddy's reactions
    // share one clock (_now) and one settle point.
    public sealed class FightActor
    {
        /// <summary>
        /// Built from the seed, trait tempo and personality; its Seed seeds the variant picker and
        /// its Expressive and Tempo scale every clip's gain and speed.
        /// </summary>
        public readonly Temperament Temper;

        // ---- Clip kinds and base nouns ----
        public const int K_NONE = 0, K_STRIKE = 1, K_HURT = 2, K_DODGE = 3, K_KO = 4, K_RECOVER = 5,
            K_INTRO = 6, K_OTHER = 7;
        /// <summary>
        /// Base nouns as readouts report them in FightRead.Base; the coarse lane negates them into
        /// case labels so they never collide with the non-negative clip kinds.
        /// </summary>
        public const int B_STANCE = 0, B_GUARD = 1, B_WIN = 2, B_LOSE = 3, B_KO = 4;
        /// <summary>
        /// Status indices share one order with STATUS_NAMES, the fight.status.* ids cached into
        /// _gStatus and the mood slots M_STATUS+0 to M_STATUS+6, so all four must change together.
        /// </summary>
        public const int S_BURN = 0, S_FREEZE = 1, S_POISON = 2, S_STUN = 3, S_SHOCK = 4, S_JAM = 5,
            S_PHASE = 6, S_N = 7;

        /// <summary>
        /// Null gives K_NONE and any unlisted name K_OTHER, so a new strike name must be listed
        /// here or it will not start the strike lane.
        /// </summary>
        public static int KindOf(string clip)
        {
            if (clip == null) return K_NONE;
            switch (clip)
            {
                case "strike-melee": case "strike-body": case "strike-ranged":
                case "heavy-melee": case "heavy-area": case "stream":
                case "cast": case "ultimate": case "catalyst":
                    return K_STRIKE;
                case "hurt-light": case "hurt-heavy": return K_HURT;
                case "dodge": return K_DODGE;
                case "ko": return K_KO;
                case "recover": return K_RECOVER;
                case "intro": return K_INTRO;
                default: return K_OTHER;    // stance / guard / win / lose: not cues
            }
        }

        // The base lane plays ONE of these nouns at a time. Burning while winning
        // is still winning; only KO outranks the base lane.
        public static int BaseOf(string clip)
        {
            if (clip == "guard") return B_GUARD;
            if (clip == "win") return B_WIN;
            if (clip == "lose") return B_LOSE;
            if (clip == "ko") return B_KO;
            // Null or any unlisted name, stance included, falls through to B_STANCE.
            return B_STANCE;
        }

        /// <summary>
        /// Null and unknown names give -1; the StatusOn cue rejects any argument outside 0 to
        /// S_N-1, so a -1 passed through Cue plays nothing.
        /// </summary>
        public static int StatusIndex(string status)
        {
            switch (status)
            {
                case "burn": return S_BURN;
                case "freeze": return S_FREEZE;
                case "poison": return S_POISON;
                case "stun": return S_STUN;
                case "shock": return S_SHOCK;
                case "jam": return S_JAM;
                case "phase": return S_PHASE;
                default: return -1;
            }
        }

        /// <summary>
        /// Set once under _lock by Cache; every static below, _truth and _anchor included, is
        /// shared by all actors.
        /// </summary>
        static bool _cached;
        static readonly object _lock = new object();

        /// <summary>
        /// Group ids resolved by name in Cache; PlayGroup treats a negative id, or one that Get
        /// maps to null, as nothing to play.
        /// </summary>
        static int _gIntro, _gTouch, _gWindup, _gShout;
        static readonly int[] _gAfter = new int[6];      // Reading order: hit crit weak resist immune miss
        static readonly int[] _gHurt = new int[7];       // singles then guarded
        static readonly int[] _gStatus = new int[7];
        static int _gDodge, _gOff, _gLow, _gNoEn, _gKo, _gRecover, _gWon, _gLost, _gMWon, _gMLost, _gGloat, _gSulk;

        /// <summary>
        /// Indexed by group id; true marks groups whose gain is lifted to at least 1 whatever habit
        /// damping did.
        /// </summary>
        static bool[] _truth;

        // ---- Mood: always-on character states every fight has. The
        // personality mood is always present; low health only weakens it.
        static readonly string[] STATUS_NAMES = { "burn", "freeze", "poison", "stun", "shock", "jam", "phase" };
        /// <summary>
        /// Mood slots index _w, MOOD_NAMES and _anchor alike; the seven status moods run from
        /// M_STATUS to M_STATUS+6, which puts M_KO at 13, and M_N must equal MOOD_NAMES.Length.
        /// </summary>
        const int M_AGG = 0, M_DEF = 1, M_TAC = 2, M_BAL = 3, M_LOW = 4, M_CRIT = 5,
            M_STATUS = 6, M_KO = 13, M_WON = 14, M_LOST = 15, M_N = 16;
        static readonly string[] MOOD_NAMES =
        {
            "fight.mood.aggressive", "fight.mood.defensive", "fight.mood.tactical", "fight.mood.balanced",
            "fight.mood.lowhp", "fight.mood.critical", "fight.mood.burn", "fight.mood.freeze",
            "fight.mood.poison", "fight.mood.stun", "fight.mood.shock", "fight.mood.jam",
            "fight.mood.phase", "fight.mood.ko", "fight.mood.won", "fight.mood.lost"
        };
        static float[][] _anchor;               // per-mood resting pose, null when a host lacks one
        /// <summary>
        /// One seeded picker serves every roll this actor makes: clip picks, jitter, mirrors, spin
        /// direction and touch spacing.
        /// </summary>
        readonly VarPick _pick;
        /// <summary>
        /// One of M_AGG, M_DEF, M_TAC or M_BAL, used directly as the spine's index into _w.
        /// </summary>
        readonly int _persona;

        // ---- Groups + repetition habit ids ----
        const int HABIT_TOUCH = 29;

        /// <summary>
        /// Per-variant multipliers from Taste, null when the group is missing; a null array makes
        /// PlayGroup fall back to the group's own weights.
        /// </summary>
        readonly float[] _wIntro, _wTouch, _wWon, _wLost, _wMWon, _wMLost, _wGloat, _wSulk;
        readonly float[] _wAfterHit, _wAfterMiss, _wKo;

        public readonly FaceMix Mix = new FaceMix();
        public readonly ActPlayer Player = new ActPlayer(16);
        /// <summary>
        /// Cleared at the start of every Tick, then written by the coarse, KO, player, spin and
        /// strike steps before Mix.Compose reads it.
        /// </summary>
        public readonly ActFrame Frame = new ActFrame();
        public FaceGains Gains = FaceGains.One;
        /// <summary>
        /// Scales idle-touch frequency; zero, negative or NaN skips the touch and retries five
        /// seconds later.
        /// </summary>
        public float TouchRate = 1f;
        /// <summary>
        /// Set by PlayGroup and PickKo only; strike-lane picks leave it unchanged.
        /// </summary>
        public string LastPlayed = "";

        readonly float[] _w = new float[M_N];
        readonly FaceState _target = new FaceState();
        /// <summary>
        /// One pending flag and argument per FightCue value; several Cue calls of one kind before a
        /// tick collapse into a single firing with the last argument.
        /// </summary>
        readonly bool[] _cue = new bool[29];
        readonly int[] _cueArg = new int[29];
        /// <summary>
        /// Last play time and repeat count per habit slot, driving the 8-second damping in
        /// PlayGroup.
        /// </summary>
        readonly float[] _habitT = new float[30];
        readonly int[] _habitN = new int[30];

        double _now;
        bool _first = true;
        /// <summary>
        /// -1 means no base group is playing and no base noun or clip serial has been seen yet.
        /// </summary>
        int _baseGroup = -1, _lastBase = -1, _lastSerial = -1;
        /// <summary>
        /// _actPri is the priority of whatever last started on ActionHigh; lower-priority requests
        /// are refused while that slot is busy.
        /// </summary>
        int _actPri, _lastKind;
        bool _wasKo, _wasDefeated, _statusAny;
        float _idleT;
        /// <summary>
        /// Negative until the first Touches call schedules the first touch 5 to 10 seconds out.
        /// </summary>
        double _touchNext = -1d;
        ActClip _ko;
        /// <summary>
        /// True while a KO clip is held; cleared on the KO falling edge so the next fall rolls
        /// afresh.
        /// </summary>
        bool _koArmed;

        public FightActor(string seed, double traitTempo, string personality)
        {
            // Registry data must be loaded before Cache resolves ids, and Cache must finish before
            // any Taste call below reads them.
            Library.EnsureLoaded();
            Cache();
            Temper = Temperament.Of(seed ?? "", traitTempo).WithPersonality(personality);
            // Matching ignores case; null or any other personality falls back to balanced.
            _persona = Is(personality, "AGGRESSIVE") ? M_AGG
                : Is(personality, "DEFENSIVE") ? M_DEF
                : Is(personality, "TACTICAL") ? M_TAC : M_BAL;
            _pick = new VarPick(Temper.Seed ^ 1013904242u, 512);
            Mix.Tempo = Temper.Tempo;

            float bold = Temper.Bold, shy = Temper.Shy, giggly = Temper.Giggly, dramatic = Temper.Dramatic, calm = Temper.Calm;
            bool aggressive = _persona == M_AGG, defensive = _persona == M_DEF, tactical = _persona == M_TAC;

            // Each Taste pairs a variant suffix with a weight: a bold 0.5 aggressive actor gets
            // roar = 1 + 0.6 + 0.8 = 2.4.
            _wIntro = Taste(_gIntro,
                "roar", 1f + 1.2f * bold + (aggressive ? 0.8f : 0f),
                "nod", 1f + 0.6f * calm + (tactical ? 1f : 0f),
                "wave", 1f + 0.8f * giggly + (defensive ? 0.6f : 0f),
                "knuckles", 1f + 0.5f * bold + (tactical ? 0.5f : 0f),
                "pump", 1f + 0.8f * dramatic + (aggressive ? 0.5f : 0f));
            // Taunt stays rare: a neutral actor gives it 0.35 while the fidgets sit at 1 or more.
            _wTouch = Taste(_gTouch,
                "glance", 1f + 0.5f * shy,
                "bounce", 1f + 0.5f * giggly,
                "nod", 1f + 0.5f * calm,
                "taunt", 0.35f * (1f + bold + (aggressive ? 1f : 0f)));
            _wWon = Taste(_gWon,
                "cheer", 1f + 0.5f * dramatic,
                "pump", 1f + 0.5f * bold,
                "flex", 0.8f + bold,
                "spin", 0.8f + giggly,
                "laugh", 0.8f + 1.2f * giggly,
                "proud", 0.8f + calm);
            _wLost = Taste(_gLost,
                "sigh", 1f + 0.5f * calm,
                "pout", 0.8f + shy,
                "stomp", 0.6f + bold + (aggressive ? 0.6f : 0f),
                "hang", 0.9f,
                "teary", 0.7f + dramatic);
            _wMWon = Taste(_gMWon,
                "wave", 1f + 0.6f * giggly,
                "thumbs", 1f + 0.5f * bold,
                "laugh", 0.8f + giggly + 0.5f * dramatic,
                "bow", 0.7f + calm + 0.5f * shy);
            _wMLost = Taste(_gMLost,
                "cry", 0.8f + dramatic + 0.5f * shy,
                "sulk", 0.8f + 0.5f * (1f - calm) + 0.3f * bold,
                "hang", 1f + 0.3f * calm,
                "stomp", 0.6f + bold + (aggressive ? 0.8f : 0f),
                "sorry", 0.8f + shy,
                "goodsport", 0.7f + calm + (tactical || _persona == M_BAL ? 0.5f : 0f));
            _wGloat = Taste(_gGloat,
                "smug", 1f + calm,
                "laugh", 1f + giggly,
                "cheer", 1f + dramatic);
            _wSulk = Taste(_gSulk,
                "pout", 1f + 0.5f * shy,
                "grr", 1f + bold + (aggressive ? 0.8f : 0f),
                "teary", 1f + dramatic);
            // Only hit and miss get per-actor tastes; crit, weak, resist and immune afters use
            // their group weights.
            _wAfterHit = Taste(_gAfter[0],
                "smirk", 1f + 0.5f * bold + (tactical ? 0.5f : 0f),
                "nod", 1f + 0.5f * calm);
            _wAfterMiss = Taste(_gAfter[5],
                "tch", 1f,
                "stomp", 0.8f + dramatic,
                "shrug", 0.8f + calm + 0.3f * giggly);
            _wKo = Taste(_gKo,
                "tumble", 1.2f,
                "spin", 0.9f,
                "stagger", 1f,
                "topple", 0.8f + 0.5f * dramatic);
        }

        /// <summary>
        /// Degrees of the current spin, from 0 to ±360 over SPIN_S seconds, and 0 between spins.
        /// </summary>
        public float SpinYaw { get; private set; }
        public ActClip KoClip { get { return _ko; } }
        public double Now { get { return _now; } }

        /// <summary>
        /// The shout clip once the mouth has opened past 0.10 during an active strike, else null.
        /// </summary>
        public ActClip StrikeShout
        {
            get { return StrikeOn && _shoutT >= 0f ? _shout : null; }
        }

        /// <summary>
        /// Shout time times strike tempo over clip duration, clamped to 0..1; the 0.05 s floor
        /// keeps a zero-length clip from dividing by zero, and the negated test treats a NaN timer
        /// as not started.
        /// </summary>
        public float StrikeShoutPhase
        {
            get
            {
                if (_shout == null || !(_shoutT >= 0f)) return 0f;
                return Clamp01(_shoutT * _strikeTempo / Math.Max(0.05f, _shout.Dur));
            }
        }

        /// <summary>
        /// Null once the shout has peaked, so the windup lane drops out at the peak.
        /// </summary>
        public ActClip StrikeWind
        {
            get { return StrikeOn && !_peaked ? _wind : null; }
        }

        /// <summary>
        /// With tempo 1.2 and a 0.6 s windup, 0.25 s into the strike gives 0.5.
        /// </summary>
        public float StrikeWindPhase
        {
            get
            {
                if (_wind == null) return 0f;
                return Clamp01(_strikeT * _strikeTempo / Math.Max(0.05f, _wind.Dur));
            }
        }

        /// <summary>
        /// Non-null only while the readout is in KO; the held clip itself survives until the next
        /// roll.
        /// </summary>
        public ActClip KoFallLane
        {
            get { return _wasKo ? _ko : null; }
        }

        /// <summary>
        /// Gates both public strike lanes: the last kind must be a strike, NoEnergy must not have
        /// muted it, the buddy must be out of KO, and at least one strike clip must be picked.
        /// </summary>
        bool StrikeOn
        {
            get { return _lastKind == K_STRIKE && !_mute && !_wasKo && (_wind != null || _shout != null); }
        }

        /// <summary>
        /// The unlocked test skips the lock once cached; the locked test stops a second thread from
        /// repeating the work.
        /// </summary>
        static void Cache()
        {
            if (_cached) return;
            lock (_lock)
            {
                if (_cached) return;
                _gIntro = ActRegistry.IdOf("fight.intro");
                _gTouch = ActRegistry.IdOf("fight.stance.touch");
                _gWindup = ActRegistry.IdOf("fight.windup");
                _gShout = ActRegistry.IdOf("fight.shout");
                string[] afters = { "hit", "crit", "weak", "resist", "immune", "miss" };
                for (int i = 0; i < afters.Length; i++) _gAfter[i] = ActRegistry.IdOf("fight.after." + afters[i]);
                string[] hurts = { "light", "heavy", "crit", "weak", "resist", "immune", "guarded" };
                for (int i = 0; i < hurts.Length; i++) _gHurt[i] = ActRegistry.IdOf("fight.hurt." + hurts[i]);
                for (int i = 0; i < 7; i++) _gStatus[i] = ActRegistry.IdOf("fight.status." + STATUS_NAMES[i]);
                _gDodge = ActRegistry.IdOf("fight.dodge.after");
                _gOff = ActRegistry.IdOf("fight.status.off");
                _gLow = ActRegistry.IdOf("fight.lowhp");
                _gNoEn = ActRegistry.IdOf("fight.noenergy");
                _gKo = ActRegistry.IdOf("fight.ko.fall");
                _gRecover = ActRegistry.IdOf("fight.recover");
                _gWon = ActRegistry.IdOf("fight.round.won");
                _gLost = ActRegistry.IdOf("fight.round.lost");
                _gMWon = ActRegistry.IdOf("fight.match.won");
                _gMLost = ActRegistry.IdOf("fight.match.lost");
                _gGloat = ActRegistry.IdOf("fight.rival.gloat");
                _gSulk = ActRegistry.IdOf("fight.rival.sulk");

                // Truth clips escape habit dampening. The named set plus every
                // reaction variant named fight.hurt.*: a new light hurt must be
                // truth too without a second edit here.
                _truth = new bool[ActRegistry.Count];
                // Status groups count as truth except the off group; wins, intros, afters, touches
                // and match wins stay subject to damping.
                for (int i = 0; i < _truth.Length; i++)
                {
                    string n = ActRegistry.Get(i).Name;
                    _truth[i] = n.StartsWith("fight.hurt.", StringComparison.Ordinal)
                        || n == "fight.ko.fall" || n == "fight.round.lost" || n == "fight.match.lost"
                        || n == "fight.rival.sulk" || n == "fight.lowhp"
                        || (n.StartsWith("fight.status.", StringComparison.Ordinal)
                            && n != "fight.status.off");
                }

                // Each anchor is the rest state with the mood's face target applied, cloned out of
                // the scratch state; a mood with no registered target keeps a null anchor and
                // MoodTarget skips it.
                _anchor = new float[M_N][];
                for (int i = 0; i < M_N; i++)
                {
                    FaceTarget t = FaceRegistry.Get(MOOD_NAMES[i]);
                    if (t == null) continue;
                    FaceState s = new FaceState();
                    FaceMix.ToRest(s);
                    t.ApplyTo(s);
                    _anchor[i] = (float[])s.V.Clone();
                }
                _cached = true;
            }
        }

        // Per-variant multipliers layered over the group's own weights. Built
        // once per actor from already-cached refs.
        static float[] Taste(int gid, params object[] nameWeight)
        {
            // A missing group gives a null taste, which PlayGroup treats as unweighted.
            ActGroup g = ActRegistry.Get(gid);
            if (g == null) return null;
            float[] w = new float[g.Variants.Length];
            for (int i = 0; i < w.Length; i++)
            {
                w[i] = 1f;
                string id = g.Variants[i].Id ?? "";
                // Strips the group name and its dot, so in group fight.intro the variant
                // fight.intro.roar matches the key roar; an id no longer than the name plus one is
                // compared whole.
                string nm = id.Length > g.Name.Length + 1 ? id.Substring(g.Name.Length + 1) : id;
                // Arguments alternate name and weight; unlisted variants keep 1, listed ones are
                // floored at 0.05, the first match wins and an odd trailing argument is ignored.
                for (int k = 0; k + 1 < nameWeight.Length; k += 2)
                    if ((string)nameWeight[k] == nm) { w[i] = Math.Max(0.05f, (float)nameWeight[k + 1]); break; }
            }
            return w;
        }

        static bool Is(string a, string b)
        {
            return a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // ================================================================ API

        public void Cue(FightCue c, int arg = 0)
        {
            // Values outside the 29-entry queue are dropped without effect.
            int i = (int)c;
            if (i >= 0 && i < _cue.Length)
            {
                _cue[i] = true;
                _cueArg[i] = arg;
            }
        }

        static float Clamp01(float x) { return x < 0f ? 0f : (x > 1f ? 1f : x); }
        /// <summary>
        /// Smoothstep on the clamped input: 0.25 gives 0.15625, 0.5 stays 0.5, and both ends
        /// flatten.
        /// </summary>
        static float Smooth(float x) { x = Clamp01(x); return x * x * (3f - 2f * x); }

        // ---- KO ----
        // The group choice is rolled ONCE, the first time the readout enters its
        // fall, and held until recovery.
        public ActClip PickKo()
        {
            // Once armed, repeat calls from the KoFall cue and the KO edge return the held clip
            // without rolling again.
            if (_koArmed && _ko != null) return _ko;
            ActGroup sellenor = ActRegistry.Get(_gKo);
            // A missing group or empty pick leaves nothing armed, so the next call tries again.
            ActClip picked = sellenor != null ? sellenor.Pick(_pick, Temper, _wKo) : null;
            _koArmed = picked != null;
            if (picked == null) return null;
            _ko = picked;
            // One mirror flag serves the whole fall: KoLane's frame sample and KoRoot both use it.
            _koMirror = _pick.Chance(0.5f);
            // Root slots are cleared first so a previous fall's tracks cannot leak in; if a clip
            // has two tracks on one channel the later one wins.
            for (int c = 0; c < _koRoot.Length; c++) _koRoot[c] = null;
            for (int i = 0; i < picked.Tracks.Length; i++)
            {
                int c = RootIndex(picked.Tracks[i].Ch);
                if (c >= 0) _koRoot[c] = picked.Tracks[i];
            }
            LastPlayed = picked.Id;
            return picked;
        }

        // ---- KO root lane ----
        // The fall's root tracks play their OWN lane, sampled from the held KO
        // clip and mirrored with it.
        public float KoRoot(A ch, float p)
        {
            // Returns 0 with no held clip, for channels outside the six root channels, or when the
            // clip has no track there; p is clamped to 0..1.
            int c = RootIndex(ch);
            if (_ko == null || c < 0 || _koRoot[c] == null) return 0f;
            float v = ActClip.SampleTrack(_koRoot[c], p < 0f ? 0f : (p > 1f ? 1f : p));
            // Mirroring negates only Roll and HeadRoll.
            return _koMirror && (ch == A.Roll || ch == A.HeadRoll) ? -v : v;
        }
        /// <summary>
        /// Maps the six root channels to _koRoot slots 0 to 5; every other channel gives -1.
        /// </summary>
        static int RootIndex(A ch)
        {
            switch (ch)
            {
                case A.Yaw: return 0;
                case A.Pitch: return 1;
                case A.Roll: return 2;
                case A.HeadRoll: return 3;
                case A.Up: return 4;
                case A.Lean: return 5;
            }
            return -1;
        }

        // ---- One frame ----
        public void Tick(float dt, ref FightRead r)
        {
            // Negative or NaN dt becomes 0 and long steps cap at 0.1 s, so a stall advances every
            // timer by at most a tenth of a second.
            if (!(dt >= 0f)) dt = 0f; else if (dt > 0.1f) dt = 0.1f;
            _now += dt;
            Frame.Clear();
            // Kept for the StatusOff cue, which plays only once no status remains.
            _statusAny = r.Burn || r.Freeze || r.Poison || r.Stun || r.Shock || r.Jam || r.Phase;
            // The mood target is built before the first-frame snap, so that snap lands on the real
            // mood, not rest.
            MoodTarget(ref r);

            // Snap the FIRST frame: Tick #1 always precedes the first paint, so
            // nobody captures the constructor's rest with the resting brow.
            if (_first) { Mix.Snap(_target); _first = false; }
            // States runs before Cues so a new strike serial has its clips picked before a Windup
            // cue checks them, and a KO edge has stopped the slots before cues request plays.
            States(ref r, dt);
            Cues(ref r);
            Touches(ref r, dt);
            Coarse(ref r);
            KoLane(ref r, dt);
            Player.Update(dt, Frame);
            Spin(dt);
            Strike(ref r, dt);

            Mix.Compose(dt, _target, Frame, Gains);
        }

        // ---- Mood spine ----
        // Always-on character state. The spine carries the personality and the
        // between-cue life into the face every fight.
        void MoodTarget(ref FightRead r)
        {
            Array.Clear(_w, 0, M_N);
            // In KO the KO mood takes all the weight; every other mood, wins and losses included,
            // drops out.
            if (r.KoP >= 0f) { _w[M_KO] = 1f; }
            else
            {
                float hp = r.Hp;
                // Negative or NaN health reads as full health, so an unknown Hp shows no low or
                // critical mood.
                if (!(hp >= 0f)) hp = 1f;
                // Low ramps in from 30% down to 18% health and critical from 15% down to 7%; at hp
                // 0.24, low = Smooth(0.5) = 0.5 and crit = 0, so the spine weight is 0.575 and low
                // gets 0.6.
                float low = Smooth((0.30f - hp) / 0.12f);
                float crit = Smooth((0.15f - hp) / 0.08f);
                _w[_persona] = 1f - 0.85f * low;          // the always-on spine
                // Low fades as critical takes over: at hp 0.10, low is 1 and crit is Smooth(0.625)
                // ≈ 0.684, giving spine 0.15, low ≈ 0.38 and critical ≈ 1.09.
                _w[M_LOW] = 1.2f * low * (1f - crit);
                _w[M_CRIT] = 1.6f * crit;
                if (r.Burn) _w[M_STATUS + 0] = 1.8f;      // burn
                if (r.Freeze) _w[M_STATUS + 1] = 2.4f;    // freeze
                if (r.Poison) _w[M_STATUS + 2] = 1.8f;    // poison
                if (r.Stun) _w[M_STATUS + 3] = 2.4f;      // stun
                if (r.Shock) _w[M_STATUS + 4] = 1.8f;     // shock
                if (r.Jam) _w[M_STATUS + 5] = 1.8f;       // jam
                if (r.Phase) _w[M_STATUS + 6] = 1.8f;     // phase
                if (r.Defeated) _w[M_LOST] = 4f;
                else if (r.Base == 2) _w[M_WON] = 4f;     // B_WIN
            }

            float[] tv = _target.V;
            FaceMix.ToRest(_target);
            float sum = 0f;
            // Only moods with an anchor enter the sum, so a missing face target neither pulls the
            // face nor dilutes the others.
            for (int i = 0; i < M_N; i++) if (_w[i] > 0f && _anchor[i] != null) sum += _w[i];
            if (sum <= 0f) return;                        // nothing to pull toward
            // The rest written above is overwritten, and the target becomes a pure weighted
            // average of anchors; spine 0.575 and low 0.6 get shares of about 0.49 and 0.51.
            for (int i = 0; i < tv.Length; i++) tv[i] = 0f;
            float inv = 1f / sum;
            for (int i = 0; i < M_N; i++)
            {
                float k = _w[i];
                float[] a = _anchor[i];
                if (k <= 0f || a == null) continue;
                k *= inv;
                for (int c = 0; c < tv.Length; c++) tv[c] += a[c] * k;
            }
        }

        // ---- States ----
        // The base lane, the KO edges and the windup pickup that no cue carries.
        // The nouns WIN/LOSE wash the base lane to a quiet cheer or a flat line;
        // the verdict phrases land as cues.
        void States(ref FightRead r, float dt)
        {
            bool ko = r.KoP >= 0f;
            if (ko && !_wasKo)
            {
                // On the KO rising edge the base, action and face-override slots fade and the
                // action priority resets; the fall is then rolled unless a KoFall cue already
                // armed it.
                Player.Stop(ActSlot.Base, 0.2f);
                _baseGroup = -1;
                Player.Stop(ActSlot.ActionHigh, 0.15f);
                _actPri = 0;
                Player.Stop(ActSlot.FaceOverride, 0.25f);
                if (!_koArmed) PickKo();
                // Full weight from this frame, so KoLane owns the face at once.
                _koW = 1f;
            }
            if (!ko && _wasKo)
            {
                // Disarming lets the next KO roll a new fall, while the held clip stays for
                // KoLane's fade-out.
                _koArmed = false;
                // Recovery starts on the falling edge only when the readout already shows the
                // recover clip and the buddy is not defeated.
                if (r.Clip == K_RECOVER && !r.Defeated)
                    PlayGroup(_gRecover, (int)ActSlot.ActionHigh, null, 2, 22, 1f, 0.1f);
            }
            _wasKo = ko;

            // Base and defeat trackers update even during KO, so a noun change made inside a KO is
            // not acted on after it.
            if (r.Base != _lastBase || r.Defeated != _wasDefeated)
            {
                if (!ko)
                {
                    // Win and lose start their group only when it is not already the base group;
                    // any other noun stops a playing base group.
                    if (r.Base == B_WIN && _baseGroup != _gWon) PlayGroup(_gWon, 0, _wWon, 0, -1, 1f, 0.25f);
                    else if (r.Base == B_LOSE && _baseGroup != _gLost) PlayGroup(_gLost, 0, _wLost, 0, -1, 1f, 0.25f);
                    else if (r.Base != B_WIN && r.Base != B_LOSE && _baseGroup >= 0)
                    { Player.Stop(ActSlot.Base, 0.3f); _baseGroup = -1; }
                }
                _lastBase = r.Base;
                _wasDefeated = r.Defeated;
            }

            // A new serial is a new clip instance even of the same kind, so each strike rolls
            // fresh windup, shout, gain, tempo and mirror.
            if (r.ClipSerial != _lastSerial)
            {
                _lastSerial = r.ClipSerial;
                _lastKind = r.Clip;
                if (r.Clip == K_STRIKE) PickStrike();
                else { _wind = null; _shout = null; }
            }
            else if (r.Clip != _lastKind)
            {
                // With the same instance but a changed kind, the strike clips survive only while
                // the kind is still strike.
                _lastKind = r.Clip;
                if (r.Clip != K_STRIKE) { _wind = null; _shout = null; }
            }
        }

        // ---- Strike lane: the buddy's own windup and shout ----
        void PickStrike()
        {
            ActGroup g1 = ActRegistry.Get(_gWindup);
            ActGroup g2 = ActRegistry.Get(_gShout);
            _wind = g1 != null ? g1.Pick(_pick, Temper) : null;
            _shout = g2 != null ? g2.Pick(_pick, Temper) : null;
            // Gain and tempo are jittered once per strike, not per frame, so the lane holds steady
            // through the move.
            _strikeGain = Temper.Expressive * (1f + _pick.Jitter(0.1f));
            _strikeTempo = Temper.Tempo * (1f + _pick.Jitter(0.08f));
            _strikeMirror = _pick.Chance(0.5f);
            // A shout timer of -1 means not started; picking also lifts a NoEnergy mute.
            _strikeT = 0f; _shoutT = -1f;
            _peaked = false; _mute = false;
        }

        // ---- Cues ----
        // One branch handling many cues; each queued cue fires once and clears.
        void Cues(ref FightRead r)
        {
            // Cues fire in FightCue order, so within one tick a lower-numbered cue's play is
            // requested before a higher one's.
            for (int i = 0; i < _cue.Length; i++)
            {
                if (!_cue[i]) continue;
                _cue[i] = false;
                FightCue cue = (FightCue)i;
                int arg = _cueArg[i];
                // up is false during KO, which drops hurt, status, low-HP, recover and round cues;
                // intros, afters, dodges, NoEnergy and match or rival cues still play.
                bool up = r.KoP < 0f;
                switch (cue)
                {
                    case FightCue.Intro:
                        PlayGroup(_gIntro, 1, _wIntro, 1, i, 1f, 0.1f);
                        break;
                    case FightCue.Windup:
                        // During a strike readout the windup belongs to the strike lane and is
                        // picked only if neither clip was; otherwise the windup group plays as a
                        // normal action, and Shout works the same way.
                        if (r.Clip == K_STRIKE)
                        {
                            if (_wind == null && _shout == null) PickStrike();
                        }
                        else PlayGroup(_gWindup, 2, null, 0, i, 1f, 0.1f);
                        break;
                    case FightCue.Shout:
                        if (r.Clip != K_STRIKE) PlayGroup(_gShout, 2, null, 0, i, 1f, 0.1f);
                        break;
                    case FightCue.AfterHit: PlayAuto(_gAfter[0], _wAfterHit, 1, i); break;
                    case FightCue.AfterCrit: PlayAuto(_gAfter[1], null, 1, i); break;
                    case FightCue.AfterWeak: PlayAuto(_gAfter[2], null, 1, i); break;
                    case FightCue.AfterResist: PlayAuto(_gAfter[3], null, 1, i); break;
                    case FightCue.AfterImmune: PlayAuto(_gAfter[4], null, 1, i); break;
                    case FightCue.AfterMiss: PlayAuto(_gAfter[5], _wAfterMiss, 1, i); break;
                    case FightCue.HurtLight:
                    case FightCue.HurtHeavy:
                    case FightCue.HurtCrit:
                    case FightCue.HurtWeak:
                    case FightCue.HurtResist:
                    case FightCue.HurtImmune:
                    case FightCue.HurtGuarded:
                        // i - 9 indexes _gHurt, so the seven hurt cues must stay consecutive from
                        // FightCue value 9 in the order light, heavy, crit, weak, resist, immune,
                        // guarded.
                        if (up) PlayAuto(_gHurt[i - 9], null, 1, i);
                        break;
                    case FightCue.DodgeAfter: PlayAuto(_gDodge, null, 1, i); break;
                    case FightCue.StatusOn:
                        if (arg >= 0 && arg < S_N && up) PlayAuto(_gStatus[arg], null, 1, i);
                        break;
                    case FightCue.StatusOff:
                        if (!_statusAny && up) PlayAuto(_gOff, null, 1, i);
                        break;
                    case FightCue.LowHp:
                        if (up) PlayAuto(_gLow, null, 1, i);
                        break;
                    case FightCue.NoEnergy:
                        // Silences the strike lane until the next PickStrike.
                        _mute = true;
                        PlayAuto(_gNoEn, null, 1, i);
                        break;
                    case FightCue.KoFall:
                        // Arms the fall before the readout reaches KO; the KO edge in States then
                        // reuses it.
                        PickKo();
                        break;
                    case FightCue.Recover:
                        // Skipped when a recover variant already holds ActionHigh, for example one
                        // the KO falling edge started earlier in the same tick.
                        if (up && !r.Defeated && !IsOf(Player.Current(ActSlot.ActionHigh), _gRecover))
                            PlayGroup(_gRecover, 1, null, 2, i, 1f, 0.1f);
                        break;
                    case FightCue.RoundWon:
                        if (up && _baseGroup != _gWon) PlayGroup(_gWon, 0, _wWon, 0, -1, 1f, 0.25f);
                        break;
                    case FightCue.RoundLost:
                        if (up && _baseGroup != _gLost) PlayGroup(_gLost, 0, _wLost, 0, -1, 1f, 0.25f);
                        break;
                    // Match and rival verdicts use priority 3, the highest used here, so a busy
                    // lower-priority action cannot block them.
                    case FightCue.MatchWon: PlayGroup(_gMWon, 1, _wMWon, 3, -1, 1f, 0.1f); break;
                    case FightCue.MatchLost: PlayGroup(_gMLost, 1, _wMLost, 3, -1, 1f, 0.1f); break;
                    case FightCue.RivalGloat: PlayGroup(_gGloat, 1, _wGloat, 3, -1, 1f, 0.1f); break;
                    case FightCue.RivalSulk: PlayGroup(_gSulk, 1, _wSulk, 3, -1, 1f, 0.1f); break;
                }
            }
        }

        /// <summary>
        /// Compares by reference against the group's variants; a null clip or missing group gives
        /// false.
        /// </summary>
        static bool IsOf(ActClip c, int gid)
        {
            ActGroup g = ActRegistry.Get(gid);
            if (g == null || c == null) return false;
            for (int i = 0; i < g.Variants.Length; i++)
                if (g.Variants[i] == c) return true;
            return false;
        }

        /// <summary>
        /// Slot -1 lets PlayGroup route by the picked clip.
        /// </summary>
        ActClip PlayAuto(int gid, float[] weights, int pri, int habit)
        {
            return PlayGroup(gid, -1, weights, pri, habit, 1f, 0.1f);
        }

        // A negative slot lets the clip choose: face-only clips take the face
        // override, the rest the action slot. Repeats inside eight seconds are
        // damped by habit; truth clips never play below full gain.
        ActClip PlayGroup(int gid, int slot, float[] weights, int pri, int habit, float gainMul = 1f, float xfade = 0.1f)
        {
            ActGroup g = gid >= 0 ? ActRegistry.Get(gid) : null;
            if (g == null) return null;
            bool auto = slot < 0;
            // Explicit ActionHigh requests are refused before picking; equal priority is allowed
            // through.
            if (!auto && slot == (int)ActSlot.ActionHigh && Player.Busy(ActSlot.ActionHigh) && pri < _actPri) return null;
            ActClip c = weights != null ? g.Pick(_pick, Temper, weights) : g.Pick(_pick, Temper);
            if (c == null) return null;
            // Auto routing is known only after the pick, so its priority check comes second.
            ActSlot s = auto ? (c.FaceOnly ? ActSlot.FaceOverride : ActSlot.ActionHigh) : (ActSlot)slot;
            if (auto && s == ActSlot.ActionHigh && Player.Busy(ActSlot.ActionHigh) && pri < _actPri) return null;

            // Gain is Expressive times jitter times gainMul, then habit damping: plays less than 8
            // s apart step through ×1, ×0.85 and ×0.72, and stay at 0.72 until an 8 s gap resets
            // the count.
            float gain = Temper.Expressive * (1f + _pick.Jitter(0.1f)) * gainMul;
            if (habit >= 0 && habit < _habitT.Length)
            {
                // Each play restarts the habit clock, so a play every few seconds stays at the
                // lowest gain.
                if (_now - _habitT[habit] < 8d) _habitN[habit] = Math.Min(2, _habitN[habit] + 1);
                else _habitN[habit] = 0;
                _habitT[habit] = (float)_now;
                gain *= _habitN[habit] == 0 ? 1f : (_habitN[habit] == 1 ? 0.85f : 0.72f);
            }
            // Truth groups are lifted to at least full gain after damping; ids past the truth
            // table count as not truth.
            if (gid < _truth.Length && _truth[gid]) gain = Math.Max(1f, gain);

            float tempo = Temper.Tempo * (1f + _pick.Jitter(0.08f));
            Player.Play(s, c, tempo, gain, _pick.Chance(0.5f), xfade);
            // Only ActionHigh plays set the priority bar, and only Base plays record the base
            // group that States and the round cues check.
            if (s == ActSlot.ActionHigh) _actPri = pri;
            if (s == ActSlot.Base) _baseGroup = gid;
            LastPlayed = c.Id;
            return c;
        }

        // ---- Ambient touches ----
        // Small stance fidgets while the buddy idles, spaced by the touch clock.
        void Touches(ref FightRead r, float dt)
        {
            if (_touchNext < 0d) _touchNext = _now + 5d + _pick.Value01() * 5d;
            // Any non-idle frame resets idle time; a touch needs 1.5 s of unbroken idle, a due
            // touch clock, and free action and face-override slots.
            _idleT = r.Idle ? _idleT + dt : 0f;
            if (!r.Idle || _idleT < 1.5f || _now < _touchNext
                || Player.Busy(ActSlot.ActionHigh) || Player.Busy(ActSlot.FaceOverride)) return;
            float rate = TouchRate;
            if (!(rate > 0f)) { _touchNext = _now + 5d; return; }
            PlayGroup(_gTouch, 1, _wTouch, 0, HABIT_TOUCH, 0.9f, 0.12f);
            // The next touch comes 6 to 12 s later, divided by rate times expressiveness (floored
            // at 0.6, divisor at 0.2): rate 1 with Expressive 0.5 gives 10 to 20 s, rate 2 with
            // Expressive 1 gives 3 to 6 s.
            _touchNext = _now + (6d + _pick.Value01() * 6d)
                / Math.Max(0.2, rate * Math.Max(0.6, (double)Temper.Expressive));
        }

        void Set(A a, float v, float w)
        {
            // Frame.P holds weight-premultiplied values: from empty, Set(0.8, 0.5) gives P 0.4 and
            // W 0.5, and a second call gives P 0.6 and W 0.75, still 0.8 once divided; weights
            // above 1 are capped.
            int i = (int)a;
            if (w > 1f) w = 1f;
            Frame.P[i] = Frame.P[i] * (1f - w) + v * w;
            Frame.W[i] = Frame.W[i] * (1f - w) + w;
        }

        // ---- Coarse lane ----
        // The rival's mouth, squint and brow as lane weight, chosen by the clip
        // kind or, with no clip, by the base noun.
        void Coarse(ref FightRead r)
        {
            float mouth = Clamp01(r.Mouth);
            float squint = Clamp01(r.Squint);
            float brow = r.Brow < -1f ? -1f : (r.Brow > 1f ? 1f : r.Brow);
            // With no clip, the base noun picks the case as a negated B_ value; stance and KO
            // nouns match no case and leave the frame alone.
            int clip = r.Clip != K_NONE ? r.Clip
                : (r.Base == B_WIN ? -B_WIN
                : (r.Base == B_LOSE ? -B_LOSE
                : (r.Base == B_GUARD ? -B_GUARD : K_NONE)));

            switch (clip)
            {
                case K_HURT:
                    // Hurt strength is the larger of squint and 1.4 × mouth: mouth 0.5 with squint
                    // 0.3 gives 0.7.
                    float sn = Clamp01(Math.Max(squint, mouth * 1.4f));
                    if (sn <= 0.001f) break;
                    Set(A.Squeeze, squint, sn);
                    Set(A.BrowUp, -0.5f, sn);
                    Set(A.Smile, mouth * 0.5f, sn);
                    Set(A.Shake, 0.5f, sn);
                    Set(A.BrowKnit, System.Math.Max(0f, -brow), sn);
                    Set(A.BrowAsym, 0.8f, sn);
                    break;
                case K_DODGE:
                    // Dodge strength reaches full at mouth 0.40.
                    float gn = Clamp01(mouth / 0.40f);
                    if (gn <= 0.001f) break;
                    Set(A.Round, 0.7f, gn);
                    Set(A.Smile, mouth * 0.7f, gn);
                    Set(A.Lids, 0.5f, gn);
                    Set(A.BrowIn, 0.6f, gn);
                    Set(A.BrowUp, 0.2f, gn);
                    break;
                case K_RECOVER:
                    if (squint <= 0.001f) break;
                    Set(A.Lids, -1f, squint);
                    Set(A.Closed, 0.3f, squint);
                    Set(A.BrowUp, -0.2f, squint);
                    Set(A.Smile, 0.15f, squint);
                    break;
                case K_STRIKE:
                    // Only a raised brow drives the strike look, weighted by the brow itself; NaN
                    // fails the test.
                    if (!(brow > 0.05f)) break;
                    Set(A.BrowKnit, -0.9f, brow);
                    Set(A.BrowAsym, 0.7f, brow);
                    Set(A.Shine, 0.6f, brow);
                    break;
                case -B_WIN:
                    // Win applies at full weight, and the eyes close only once squint passes 0.5:
                    // squint 0.75 sets lids to -0.5.
                    Set(A.BrowUp, 1.5f, 1f);
                    Set(A.Smile, mouth * 0.45f, 1f);
                    Set(A.Open, mouth * 0.2f, 1f);
                    Set(A.Lower, squint, 1f);
                    Set(A.BrowIn, System.Math.Max(0f, -brow) * 1.5f, 1f);
                    if (squint > 0.5f)
                    {
                        Set(A.Lids, -(squint - 0.5f) * 2f, 1f);
                        Set(A.Closed, -1f, 1f);
                    }
                    break;
                case -B_LOSE:
                    // Lose strength reaches full at squint 0.6.
                    float rn = Clamp01(squint / 0.6f);
                    if (rn <= 0.001f) break;
                    Set(A.Lids, -0.45f, rn);
                    Set(A.Shine, -0.8f, rn);
                    Set(A.BrowKnit, System.Math.Max(0.2f, -brow), rn);
                    Set(A.BrowUp, -0.5f, rn);
                    Set(A.BrowUp, 0.5f, rn);
                    Set(A.LookK, 0.4f, rn);
                    break;
                case -B_GUARD:
                    // Guard is a fixed look at 0.8 weight, lowered by at least 0.15.
                    Set(A.BrowKnit, -0.55f, 0.8f);
                    Set(A.Shine, 0.45f, 0.8f);
                    Set(A.Lower, System.Math.Max(0.15f, squint), 0.8f);
                    Set(A.BrowUp, 0.25f, 0.8f);
                    break;
            }
        }

        // ---- KO lane ----
        // Overrides the lanes straight into the frame so the fall owns the face
        // for its whole length, then fades out over 0.3 s after the KO ends.
        void KoLane(ref FightRead r, float dt)
        {
            // A live KO holds full weight; afterwards the weight drops by dt/0.30 per tick.
            if (r.KoP >= 0f) _koW = 1f;
            else if (_koW > 0f) _koW = Math.Max(0f, _koW - dt / 0.30f);

            // Nothing is drawn without a held clip, even at full weight.
            if (_koW <= 0f || _ko == null) return;
            _koFrame.Clear();
            // With no live progress the held fall samples at its settled end.
            _ko.SampleInto(_koFrame, r.KoP >= 0f ? r.KoP : 1f, 1f, 1f, _koMirror);
            // Each channel's value is recovered by dividing out its weight, then blended into
            // Frame with the weight scaled by the fade, the same premultiplied form Set uses.
            for (int c = 0; c < 31; c++)
            {
                float w = _koFrame.W[c] * _koW;
                if (w <= 0f) continue;
                float v = _koFrame.W[c] > 0f ? _koFrame.P[c] / _koFrame.W[c] : 0f;
                Frame.P[c] = Frame.P[c] * (1f - w) + v * w;
                Frame.W[c] = Frame.W[c] * (1f - w) + w;
            }
        }

        bool _koMirror;
        readonly ActTrack[] _koRoot = new ActTrack[6];
        readonly ActFrame _koFrame = new ActFrame();
        float _koW;

        // ---- Spin: the viewer mirrors the same yaw ----
        const float SPIN_S = 0.55f;

        void Spin(float dt)
        {
            // A fired spin restarts the timer and rolls a direction; _spinT of -1 means no spin
            // runs.
            if (Player.Fired("spin"))
            {
                _spinT = 0f;
                _spinDir = _pick.Chance(0.5f) ? 1f : -1f;
            }
            if (_spinT < 0f) { SpinYaw = 0f; return; }
            _spinT += dt;
            float u = _spinT / SPIN_S;
            if (u >= 1f) { _spinT = -1f; SpinYaw = 0f; return; }
            // Ease-in-out cubic over SPIN_S: u 0.25 gives 22.5°, u 0.5 gives 180°, u 0.75 gives
            // 337.5°, and SpinYaw returns to 0 when the turn ends.
            float e = u < 0.5f ? 4f * u * u * u : 1f - (float)Math.Pow(-2 * u + 2, 3) / 2f;
            SpinYaw = _spinDir * 360f * e;
            // Peaks at 0.05 mid-spin and is zero at both ends.
            Frame.Add[(int)A.Yaw] += 0.05f * (float)Math.Sin(Math.PI * u);   // a small flick
        }

        // ---- The buddy's own strike: windup and shout ----
        // The wind-up builds on its own progress and settles as the shout rises
        // past the mouth's resolve.
        float _strikeGain = 1f, _strikeTempo = 1f, _shoutT = -1f, _spinT = -1f;
        float _spinDir = 1f;

        void Strike(ref FightRead r, float dt)
        {
            // Runs only during a live, unmuted strike with picked clips, out of KO; otherwise both
            // timers freeze.
            if (r.Clip != K_STRIKE || _mute || (_wind == null && _shout == null) || r.KoP >= 0f) return;
            _strikeT += dt;
            float m = Clamp01(r.Mouth);
            // The shout clock starts on the first tick the mouth passes 0.10, then runs whatever
            // the mouth does.
            if (m > 0.10f && _shoutT < 0f) _shoutT = 0f;
            if (_shoutT >= 0f) _shoutT += dt;
            // Shout weight ramps from mouth 0.05 to 0.75: mouth 0.40 gives 0.5.
            float sh = Smooth((m - 0.05f) / 0.7f);
            // Latches near mouth 0.55, where the shout weight passes 0.8, and holds until the next
            // PickStrike.
            if (sh > 0.8f) _peaked = true;                // a snap onto the peak is air, not windup
            // Windup weight builds over the first 15% of clip progress and gives way to the shout:
            // ClipP 0.075 with a closed mouth gives 0.45.
            float wn = _peaked ? 0f : Clamp01(r.ClipP / 0.15f) * (1f - sh) * 0.9f;
            if (wn > 0.001f && _wind != null)
                _wind.SampleInto(Frame, Clamp01(_strikeT * _strikeTempo / Math.Max(0.05f, _wind.Dur)), wn, _strikeGain, _strikeMirror);
            if (sh > 0.001f && _shout != null)
                _shout.SampleInto(Frame, Clamp01(_shoutT * _strikeTempo / Math.Max(0.05f, _shout.Dur)), sh, _strikeGain, _strikeMirror);
        }
        /// <summary>
        /// Windup and shout clips rolled per strike, cleared when the clip is not a strike.
        /// </summary>
        ActClip _wind, _shout;
        float _strikeT;
        /// <summary>
        /// _mute comes from a NoEnergy cue and _peaked from the shout crossing 0.8; PickStrike
        /// clears both.
        /// </summary>
        bool _strikeMirror, _mute, _peaked;
    }
}

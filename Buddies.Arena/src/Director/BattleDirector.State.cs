using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Evolution.Pixels;
using Buddies.Arena.Fx;
using Buddies.Arena.Fighters;
using Buddies.Arena.Kit;
using Buddies.Arena.Moves;

namespace Buddies.Arena.Director
{
    /// <summary>Where a battle stands: the director ticks one of these at a time.</summary>
    public enum Phase
    {
        Intro, AwaitInput, Think, Playing, Transition, Choose, Swap, MatchEnd,
    }

    /// <summary>
    /// The director's state: the two fighters and their cards, the bars the HUD reads, the
    /// script and novelty records, the tuning and the hooks, and the tick that walks the phases.
    /// </summary>
    public sealed partial class BattleDirector
    {
        // ---- the two sides ------------------------------------------
        public readonly FighterView[] F = new FighterView[2];
        public readonly Entity[] E = new Entity[2];

        /// <summary>The bars: shown hp (moves with each beat), the pale lag strip easing after it, max hp, energy.</summary>
        public readonly float[] Hp = new float[2];
        public readonly float[] HpLag = new float[2];
        public readonly float[] HpMax = new float[2];
        public readonly float[] En = new float[2];

        /// <summary>The plan's result once the match is over (0 the curator won, 1 the rival, -1 a draw); -2 while playing.</summary>
        public int MatchResult = -2;
        /// <summary>The side whose landed hits the combo counts, or -1.</summary>
        public int ComboSide = -1;
        /// <summary>The side that gave up this round, or -1.</summary>
        public int YieldedSide = -1;
        /// <summary>Consecutive rounds won per side.</summary>
        public readonly int[] Streak = new int[2];

        /// <summary>Bodies act out the clips (choreography); off, only the effects and the timing play.</summary>
        public bool ChoreoOn = true;
        /// <summary>Arena speed (the 1x/2x chip).</summary>
        public float Speed = 1f;

        public string Soul = "ARENA";
        public string BattleId = "A0";
        public string TurfName = "";
        public MatchRules Rules = MatchRules.Single();
        public MoveTune Tune = MoveTune.Defaults();

        /// <summary>Every move either side made, in the replayable script.</summary>
        public readonly BattleScript Script = new BattleScript();
        public readonly Novelty Nov = new Novelty();

        // ---- hooks --------------------------------------------------
        /// <summary>The director's log line.</summary>
        public Action<string> Log = s => Debug.Log(s);
        /// <summary>A moment the screen may answer with sound or haptics: (what, side).</summary>
        public Action<string, int> Feel = (what, side) => { };

        // ---- colours ------------------------------------------------
        static readonly Color AtkOrange = ArenaColors.Hex(0xFF9A5A, 1f);
        static readonly Color AtkRed = ArenaColors.Hex(0xFF3A3A, 1f);
        static readonly Color KoCyan = ArenaColors.Hex(0x7FE8FF, 1f);
        static readonly Color YieldInk = ArenaColors.Hex(0x8A94A8, 1f);

        /// <summary>The status keys a look is kept for, in the order the look slots use.</summary>
        static readonly string[] StatusOrder =
        {
            StatusKind.Burn, StatusKind.Freeze, StatusKind.Poison, StatusKind.Stun, StatusKind.Shock,
            StatusKind.VoidDrain, StatusKind.AtkUp, StatusKind.DefDown, StatusKind.Jam,
        };

        // ---- status looks -------------------------------------------
        static readonly Vector3 StunOrbitAt = Vector3.up * 2.9f;   // where the stun's stars orbit; KillOrbit finds them by it
        readonly bool[,] _look = new bool[2, 9];
        readonly FxShape[,] _lookShape = new FxShape[2, 9];
        readonly FxShape[] _guardDome = new FxShape[2];
        readonly Fx2Shape[] _guardGlobe = new Fx2Shape[2];
        readonly Fx2Circuit[] _koCircuit = new Fx2Circuit[2];
        readonly bool[] _koDown = new bool[2];
        readonly float[] _sparkT = new float[2];
        readonly float[] _downT = new float[2];
        readonly int[] _stLight = { -1, -1 };
        readonly int[] _stLightKind = { -1, -1 };
        readonly float[,] _stNext = new float[2, 9];
        readonly Fx2Shape[,,] _v2Look = new Fx2Shape[2, 9, V2LOOK];
        readonly System.Random _v2Rnd = new System.Random(7);

        // ---- the turn -----------------------------------------------
        readonly TurnScript _ts = new TurnScript();
        readonly List<Beat> _beats = new List<Beat>(16);
        int _bi = -1;
        int _moveSide = -1;
        float _mvSize = 1f, _mvCount = 1f, _mvLife = 1f;
        float _slowK = 1f;
        float _dodgeAt = -1f, _catalystRelease = -1f, _unphaseAt = -1f;
        int _koWinner = -1;
        float _koAt = -1f;
        int _roundWinner = -1;
        int _firstSide = -1, _extraSide = -1;
        float _ultT = -1f;
        readonly HashSet<string> _ultSeen = new HashSet<string>();
        readonly bool[] _swapSide = new bool[2];
        readonly bool[] _lowCued = new bool[2];
        int _rcuWinner = -1;
        static readonly int[] _noWins = new int[2];

        /// <summary>
        /// Moves a side's bar to what a beat left it at. A pulse is a hurt: the lag strip stays
        /// where the hp was, so the loss reads before it drains; a plain set lets it follow at
        /// once. Crossing 30% cues the fighter's fear once.
        /// </summary>
        void SetBar(int side, int hp, int en, bool pulse = false)
        {
            if (side < 0 || side > 1) return;
            CueLowHp(side, hp);
            if (pulse) HpLag[side] = Mathf.Max(HpLag[side], Hp[side]);
            Hp[side] = hp;
            En[side] = en;
            if (!pulse || hp > HpLag[side]) HpLag[side] = hp;
        }

        /// <summary>
        /// The callouts as input opens: who moves first (once per fight, as initiative was
        /// rolled) and a quicker side's extra action.
        /// </summary>
        void FirstCallout()
        {
            if (_firstSide >= 0 && F[_firstSide] != null)
            {
                string why = _firstTie ? "FIRST  (TIE)" : _firstFast ? "FIRST  (QUICKER)" : "MOVES FIRST";
                Fx.Text.Spawn(F[_firstSide].HeadWorld + Vector3.up * 1.1f, why, PopKind.Callout,
                    _firstSide == MineSide ? ArenaColors.Won : ArenaColors.Lost);
                Feel("first", _firstSide);
                _firstSide = -1;
            }
            if (_extraSide >= 0 && F[_extraSide] != null)
            {
                Fx.Text.Spawn(F[_extraSide].HeadWorld + Vector3.up * 1.1f, "EXTRA ACTION", PopKind.Callout, ArenaColors.Gold);
                Feel("extra", _extraSide);
                _extraSide = -1;
            }
        }

        /// <summary>Steps to the turn's next beat; past the last one the turn closes.</summary>
        void NextBeat()
        {
            _bi++;
            _beatStarted = false;
            _beatT = 0f;
            _beatHold = 0f;
            if (_bi < _beats.Count) return;
            EndTurn();
        }

        /// <summary>
        /// Every beat of the turn has played: a knockout (or a yield) closes the round once its
        /// fall has been seen, the move cap closes it undecided, else the next side is asked.
        /// </summary>
        void EndTurn()
        {
            _move = null; _ctx = null;
            SyncStatusLooks(true);
            int winner = _koWinner >= 0 ? _koWinner : (St.Winner.HasValue ? St.Winner.Value : -1);
            if (winner >= 0 || St.Winner.HasValue)
            {
                _koWinner = -1;
                RoundOver(winner);
                return;
            }
            if (Plan.CapReached)
            {
                Log("[ARENA] move cap " + Plan.Def.MoveCap + " reached: the round closes");
                RoundOver(-1);
                return;
            }
            Phase = Phase.AwaitInput; _phaseT = 0f;
            ReadyPoses();
            FirstCallout();
        }

        /// <summary>
        /// One real frame: arena time (hit stops, slow motion, speed), the lag strips, then the
        /// phase's own tick. The fighters, effects and camera are advanced by the rig after this.
        /// </summary>
        public void Tick(float real)
        {
            float dt = DevFreeze ? 0f : ArenaDt(real);
            LastArenaDt = dt;
            ArenaT += dt;
            _phaseT += dt;
            for (int i = 0; i < 2; i++)
            {
                // The lag strip drains at 60% of the bar a second, in arena time.
                if (HpLag[i] > Hp[i]) HpLag[i] = Mathf.Max(Hp[i], HpLag[i] - Mathf.Max(1f, HpMax[i]) * 0.6f * dt);
                else HpLag[i] = Hp[i];
            }
            if (_ultT >= 0f) UltTick(real, dt);
            if (St == null) return;
            switch (Phase)
            {
                case Phase.Intro: IntroTick(dt); break;
                case Phase.AwaitInput: AwaitTick(); break;
                case Phase.Think: ThinkTick(); break;
                case Phase.Playing: PlayTick(dt); break;
                case Phase.Transition: TransitionTick(dt); break;
                case Phase.Choose: ChooseTick(dt); break;
                case Phase.Swap: SwapTick(dt); break;
                case Phase.MatchEnd: MatchEndTick(dt); break;
            }
        }

        /// <summary>
        /// Input is open. A replay plays its next token; the rival (or the curator on AUTO) goes
        /// to think; otherwise the curator's Act is awaited.
        /// </summary>
        void AwaitTick()
        {
            if (Replay != null)
            {
                if (_phaseT < (Replay.Live ? LiveThink : ReplayThink)) return;
                _phaseT = 0f;
                ReplayStep();
                return;
            }
            int side = St.CurrentActorIndex;
            if (side == 0 && !Auto) return;
            Phase = Phase.Think; _phaseT = 0f;
            ThinkBegin();
        }

        /// <summary>The computer side decides after a beat: a tag when its card is failing, else a move.</summary>
        void ThinkTick()
        {
            if (_phaseT < ReplayThink) return;
            int side = St.CurrentActorIndex;
            Phase = Phase.AwaitInput; _phaseT = 0f;
            int tag = Plan.TagChoice(side, St);
            if (tag >= 0) { BeginTag(side, tag); return; }
            StartTurn(SmartAi.Choose(St));
        }

        /// <summary>The turn's beats, one after another: each starts, ticks its moments and holds.</summary>
        void PlayTick(float dt)
        {
            if (_bi < 0 || _bi >= _beats.Count) { NextBeat(); return; }
            Beat b = _beats[_bi];
            if (!_beatStarted)
            {
                _beatStarted = true;
                _beatT = 0f;
                BeatStart(b);
                return;
            }
            _beatT += dt;
            BeatTick(b, dt);
            if (_move != null) MoveCall(CallTick, dt);
            if (_beatT >= _beatHold) NextBeat();
        }
    }
}

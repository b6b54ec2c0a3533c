/*
 * Replays one battle's recorded beats on the 3D stage by driving fighters, camera, text pops and
 * particle effects. The intro runs on a clock (_phaseT) with one-shot flags and ends by switching
 * Phase to AwaitInput. After that, each beat passes through BeatStart, which dispatches on its
 * kind and sets _beatHold, and then through BeatTick on every frame. For attack beats, AttackBeat
 * first converts the move clip's event fractions into absolute times, and BeatTick fires charge,
 * release, dodge, strike, guard summon and impact once each as the beat clock _beatT passes them.
 * Impact then applies hit stop, knockback, popups, combo count and HP bars from the beat's
 * recorded numbers.
 */
using System;
using UnityEngine;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Habitat.Live;
using Buddies.Arena.Fx;
using Buddies.Arena.Stage;
using Buddies.Arena.Fighters;
using Buddies.Arena.Moves;
using Buddies.Arena.Kit;

namespace Buddies.Arena.Director
{
    // ------------------------------------------------------------------
    //  BattleDirector — conducts ONE battle's fighters, camera and
    //  effects by replaying the battle engine's recorded beats in
    //  sequence on the 3D stage.
    // ------------------------------------------------------------------
    public sealed partial class BattleDirector
    {
        /// <summary>
        /// Scene collaborators. Cam and Present are null-checked before every use in this file, so
        /// the intro and the beats still play without a camera rig or screen effects.
        /// </summary>
        public ArenaStage Stage;
        public FxKit Fx;
        public ArenaCamera Cam;
        public ArenaPresent Present;

        /// <summary>
        /// One-shot intro flags, each set when _phaseT passes its threshold in IntroTick. All four
        /// are cleared together when the intro ends, so a later intro plays every step again.
        /// </summary>
        private bool _appear1;
        private bool _appear0;
        private bool _vs;
        private bool _fight;

        /// <summary>
        /// Attack event times in seconds from the start of the beat, written by AttackBeat. A
        /// negative _evRelease means the beat has no release event. The _f flags mark each event as
        /// already fired, so BeatTick fires it only once.
        /// </summary>
        private float _evCharge;
        private float _evRelease = -1f;
        private float _evImpact;
        private bool _fCharge;
        private bool _fRelease;
        private bool _fImpact;
        private float _impactHold;

        /// <summary>
        /// Creature summon times and the beat end time, also from AttackBeat. When a summon cannot
        /// happen, its flag is set to true up front, so BeatTick never fires it.
        /// </summary>
        private float _evStrike;
        private float _evGuardSum;
        private float _beatEnd;
        private bool _fStrike;
        private bool _fGuardSum;
        private int _summons;
        private const float GUARD_SUMMON_S = 1.0f;

        /// <summary>
        /// The attack beat now playing. BeatTick passes it to Strike, GuardSummon and Impact when
        /// their times arrive.
        /// </summary>
        private Beat _atk;
        private float _ultLong;
        private int _ultSide;
        private float _emitT;
        private global::Buddies.Arena.Fx.Fx2 _v2Hub;
        public const float KoSparkDelay = 0.85f;
        private const int V2LOOK = 5;
        private float _v2Clock;
        private float _v2EmitT;
        private const float StunPeriod = 0.46542114f;

        private Pal _ultPal;
        private float _ultMoteAcc;
        private bool _juiceWarned;

        private const int BATTLE_BUS = 2;

        public ModePlan Plan;

        private Next _nx;
        private bool _trStepped;

        private float _chooseT;

        private BattleState _swapNext;
        private bool _swapped;
        private bool _swapHome;
        private string _swapBanner;
        private string _swapSub;
        private Color _swapCol;
        private int _swapShot;
        public const float ReplayThink = 0.5f;
        private bool _feeding;
        public const float LiveThink = 0.05f;
        public const float CloseMatch = 1.5f;
        public const float CloseGetUp = 0.2f;
        public const float CloseRival = 0.8f;
        public const float CloseHold = 0.55f;
        public const float CloseRound = 1.0f;
        public const float BannerLow = 0.68f;

        private bool _showOn;
        private int _showStep;
        private int _showMine;
        private int _showRival;
        private float _showT1;
        private float _showT2;

        private bool _rcuOn;
        private float _rcuLen;

        // ---- services -----------------------------------------------
        public Func<int, Entity, FighterView> SwapFighter;
        public Action<BattleState, BattleState, string> TurnPlayed;

        public BattleState St;
        public int TurnsPlayed;

        // sim->present bridge
        public ScriptFeed Replay;
        public string ReplayBroken;
        public bool ReplayForfeit;
        public bool Auto;
        public int Viewer;
        public bool AutoDecide;
        public bool DevFreeze;
        public int Combo;
        public bool Hurry;

        // ---- sim timing ----------------------------------------------
        private float _stop;
        /// <summary>
        /// _beatT is the time elapsed in the current beat and is compared against the _ev times.
        /// _beatHold is the value BeatStart picks for the beat. _phaseT is the clock the intro
        /// thresholds read.
        /// </summary>
        private float _slowT;
        private float _slowDur;
        private float _beatT;
        private float _beatHold;
        private bool _beatStarted;
        private float _phaseT;

        // ---- move context --------------------------------------------
        private MoveFx _move;
        private MoveCtx _ctx;

        private string _pendingAction;

        /// <summary>
        /// Phase codes passed to MoveCall. AttackBeat sends Begin, BeatTick sends Charge and
        /// Release, and Impact sends Impact.
        /// </summary>
        private const int CallBegin = 0;
        private const int CallCharge = 1;
        private const int CallRelease = 2;
        private const int CallImpact = 3;
        private const int CallTick = 4;

        private bool _firstTie;
        private bool _firstFast;
        private bool _yieldTurn;

        /// <summary>
        /// Resets both fighters to invisible in the stance pose, cuts the camera to the
        /// establishing shot and lights the ring, before IntroTick starts fading the fighters in.
        /// </summary>
        private void IntroBegin()
        {
            for (int i = 0; i < 2; i++)
            {
                F[i].Appear = 0f;
                F[i].SetBase("stance");
            }
            if (Cam != null) Cam.Go(Cam.Establish(), true);
            if (Stage != null) Stage.Ring.Ignite(0.7f);
            Feel.Invoke("intro", -1);
        }

        /// <summary>
        /// Pulls the intro clock forward to 3.1 s. The appear and VS steps, which all sit below
        /// that threshold, then fire together on the next IntroTick, and the fight banner fires
        /// once the clock passes 3.1. Max keeps an intro already past that point from rewinding.
        /// </summary>
        public void SkipIntro()
        {
            if (Phase == Phase.Intro) _phaseT = Mathf.Max(_phaseT, 3.1f);
        }

        /// <summary>
        /// Intro timeline: side 1 appears at 0.55 s, side 0 at 1.45 s, the VS banner shows at 2.35
        /// s, FIGHT at 3.1 s, and input opens at 3.45 s. Each step is checked on its own, so one
        /// large dt can fire several steps in the same call.
        /// </summary>
        private void IntroTick(float dt)
        {
            float t = _phaseT;
            if (t > 0.55f && !_appear1)
            {
                _appear1 = true; Materialise(1);
                if (Cam != null) Cam.Go(Cam.Intro(1), false);
            }
            if (t > 1.45f && !_appear0)
            {
                _appear0 = true; Materialise(0);
                if (Cam != null) Cam.Go(Cam.Intro(0), false);
            }
            if (t > 2.35f && !_vs)
            {
                _vs = true;
                if (Cam != null) Cam.Go(Cam.Broadcast(), false);
                // The names line appears only when fighter slot 0 is on side 0; in any other case
                // the banner shows a bare "VS".
                Fx.Text.ShowBanner((F[0].Side == 0
                        ? BuddyName.Upper(E[0]) + "  VS  " + BuddyName.Upper(E[1]) : "VS"),
                    "HOME TURF  " + TurfName,
                    ArenaColors.Hex(0x39D8E0, 1f), 0.75f, 0.62f, false, 0.40f);
                Feel.Invoke("banner", -1);
            }
            if (t > 3.1f && !_fight)
            {
                _fight = true;
                Fx.Text.ShowBanner("ROUND " + Round, "FIGHT!", ArenaColors.Gold,
                    0.55f, 1f, false, 0.40f);
                if (Present != null) Present.Flash(Color.white, 0.35f, 5.5f);
                Feel.Invoke("fight", -1);
            }

            // Fades in each fighter whose appear step has fired. Appear rises by dt/0.32, so the
            // fade takes 0.32 s; for example, a dt of 0.016 adds 0.05 per frame.
            for (int i = 0; i < 2; i++)
                if ((i == 1 && _appear1) || (i == 0 && _appear0))
                    F[i].Appear = Mathf.Min(1f, F[i].Appear + dt / 0.32f);

            // Forces both fighters fully visible in case a fade is still running, then resets the
            // phase clock and the intro flags before the first callout.
            if (t > 3.45f)
            {
                for (int i = 0; i < 2; i++) F[i].Appear = 1f;
                Phase = Phase.AwaitInput; _phaseT = 0f;
                _appear0 = _appear1 = _vs = _fight = false;
                FirstCallout();
            }
        }

        /// <summary>
        /// Materialisation effect for one side: a neutral light pillar at the feet, then 18
        /// particles spawned in a scattered box around the fighter and homing onto f.Motion. A
        /// shockwave, the intro clip, the intro cue and a feel event follow.
        /// </summary>
        private void Materialise(int side)
        {
            FighterView f = F[side];
            Pal p = ArenaColors.Neutral;
            Fx.M.Pillar(f.FeetWorld, p.Main, p.Core, 0.9f, 4.5f, 0.7f, FxBlend.Add);
            var cage = PSpec.Make(Spr.Code1, FxBlend.Add, p.Main, p.Core, 0.18f, 0.05f, 0.6f, 3f);
            for (int i = 0; i < 18; i++)
            {
                // The horizontal offsets come from Fx.S, the height comes from Fx.R scaled by 2.4,
                // and the whole offset is scaled by 1.6 and lifted 0.6 above the feet.
                var off = new Vector3(Fx.S(), Fx.R() * 2.4f, Fx.S()) * 1.6f;
                Fx.P.Homing(f.FeetWorld + off + Vector3.up * 0.6f, 1, in cage,
                    f.Motion, Vector3.up * 1.1f, 14f, 0.2f);
            }
            Fx.Shock(f.FeetWorld, p.Main, 2.2f, 0.45f, true, 0.15f);
            f.Play("intro", out float _);
            f.Cue(FightCue.Intro);
            Feel.Invoke("materialise", side);
        }

        void ThinkBegin()
        {
        }

        // ---- feeding the script ----------------------------------

        private void BeatStart(Beat b)
        {
            MoveTune.React rt = Tune.react;
            switch (b.Kind)
            {
                case BeatKind.Tick:
                    TickBeat(b); _beatHold = rt.holdTick; break;
                case BeatKind.Skip:
                    SkipBeat(b); _beatHold = rt.holdSkip; break;
                case BeatKind.Guard:
                    GuardBeat(b); _beatHold = rt.holdGuard; break;
                case BeatKind.Catalyst:
                    _beatHold = CatalystBeat(b); break;
                case BeatKind.Fail:
                    FailBeat(b); _beatHold = rt.holdFail; break;
                case BeatKind.Attack:
                    _beatHold = AttackBeat(b); break;
                case BeatKind.Refract:
                    RefractBeat(b); _beatHold = rt.holdRefract; break;
                case BeatKind.Apply:
                    ApplyBeat(b); _beatHold = rt.holdApply; break;
                case BeatKind.Heal:
                    HealBeat(b); _beatHold = rt.holdHeal; break;
                case BeatKind.Passive:
                    PassiveBeat(b); _beatHold = rt.holdPassive; break;
                case BeatKind.Expire:
                    ExpireBeat(b); _beatHold = rt.holdExpire; break;
                case BeatKind.Ko:
                    // When _yieldTurn is set, a KO beat plays as a yield instead; the hold stays
                    // holdKo either way.
                    if (_yieldTurn) YieldBeat(b); else KoBeat(b);
                    _beatHold = rt.holdKo; break;
            }
        }

        /// <summary>
        /// Only catalyst and attack beats have events in the middle of the beat. If a long frame
        /// crosses several event times at once, they fire in the order they are written below, all
        /// in the same tick.
        /// </summary>
        private void BeatTick(Beat b, float dt)
        {
            if (b.Kind == BeatKind.Catalyst)
            {
                // The catalyst has a single release. Setting _catalystRelease back to -1 stops it
                // from firing again.
                if (_catalystRelease >= 0f && _beatT >= _catalystRelease)
                {
                    _catalystRelease = -1f;
                    if (_move != null) MoveCall(CallRelease, 0f);
                    Feel.Invoke("catalyst-burst", b.Actor);
                }
                return;
            }

            if (b.Kind != BeatKind.Attack) return;

            if (!_fCharge && _beatT >= _evCharge)
            {
                _fCharge = true;
                if (_move != null) MoveCall(CallCharge, 0f);
            }

            // Release is skipped entirely when AttackBeat found no release event (_evRelease is
            // negative).
            if (!_fRelease && _evRelease >= 0f && _beatT >= _evRelease)
            {
                _fRelease = true;
                if (_move != null) MoveCall(CallRelease, 0f);
                Feel.Invoke("release:" + _atk.Action, _atk.Actor);
            }

            // _dodgeAt is set only for misses and is cleared when reached, so the dodge check runs
            // once. The dodge itself plays only when choreography is on.
            if (_dodgeAt >= 0f && _beatT >= _dodgeAt)
            {
                _dodgeAt = -1f;
                if (ChoreoOn) DodgeNow(F[_atk.Target]);
            }

            if (!_fStrike && _beatT >= _evStrike)
            {
                _fStrike = true;
                Strike(_atk);
            }
            if (!_fGuardSum && _beatT >= _evGuardSum)
            {
                _fGuardSum = true;
                GuardSummon(_atk);
            }
            if (!_fImpact && _beatT >= _evImpact)
            {
                _fImpact = true;
                Impact(_atk);
            }
        }

        // ---- relationship creatures --------------------------------
        private void Strike(Beat b)
        {
            FighterView a = b.Actor >= 0 && b.Actor < 2 ? F[b.Actor] : null;
            FighterView t = b.Target >= 0 && b.Target < 2 ? F[b.Target] : null;
            if (a == null || !a.HasSummon) return;
            float k = StrikeK(b);
            a.SummonTimed(false, k, t, _evImpact - _beatT, _beatEnd - _beatT, StrikeMove(b));
            _summons++;
            if (_summons <= 4)
                Log.Invoke("[ARENA-SPECIES] summon at the strike: side " + b.Actor
                    + " offence (" + b.Action + ", strength "
                    + k.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                    + ", version " + (a.SummonView == null ? "-" : (int)a.SummonView.Variant
                        + " " + a.SummonView.PatternName)
                    + ", peak in " + (_evImpact - _beatT).ToString("0.00",
                        System.Globalization.CultureInfo.InvariantCulture)
                    + " s, gone in " + (_beatEnd - _beatT).ToString("0.00",
                        System.Globalization.CultureInfo.InvariantCulture) + " s)");
        }
        /// <summary>
        /// Creature strength by slot: ultimate 1.0, heavy 0.8, tactical 0.6, and any other action
        /// 0.35. AttackBeat uses the same value for the summon lead, so the scheduled start and the
        /// summon size agree.
        /// </summary>
        private static float StrikeK(Beat b)
        {
            switch (b.Action)
            {
                case "ultimate": return 1.0f;
                case "heavy": return 0.8f;
                case "tactical": return 0.6f;
                default: return 0.35f;
            }
        }
        /// <summary>
        /// Maps the slot to a summon move; any unrecognised action maps to Basic.
        /// </summary>
        private static SummonMove StrikeMove(Beat b)
        {
            switch (b.Action)
            {
                case "ultimate": return SummonMove.Ultimate;
                case "heavy": return SummonMove.Heavy;
                case "tactical": return SummonMove.Tactical;
                default: return SummonMove.Basic;
            }
        }

        // ---- guard -------------------------------------------------
        private void GuardSummon(Beat b)
        {
            FighterView a = b.Actor >= 0 && b.Actor < 2 ? F[b.Actor] : null;
            FighterView t = b.Target >= 0 && b.Target < 2 ? F[b.Target] : null;
            if (t == null || !t.HasSummon) return;
            t.SummonTimed(true, 0.7f, a, _evImpact - _beatT, _beatEnd - _beatT,
                SummonMove.Guard);
        }

        /// <summary>
        /// Builds the attack timeline. Clip events are fractions of the clip length, converted to
        /// seconds by multiplying by dur. Impact comes from the clip's impact event if it has one,
        /// otherwise from release plus travel time, otherwise from half the clip. Example: dur 1.2
        /// with release at 0.4 gives 0.48 s; with Travel 0.6 and Speed 2, travel is 0.3, so impact
        /// lands at 0.78 s.
        /// </summary>
        private float AttackBeat(Beat b)
        {
            _atk = b;
            FighterView a = F[b.Actor];
            FighterView d = F[b.Target];
            MoveSpec spec = MoveCatalog.Of(b.Move, b.Action, b.Element);
            string pattern = MoveCatalog.Clip(b.Action, spec.Delivery);

            bool ult = b.Action == "ultimate";
            MoveTune.SlotT st = Tune.Slot(b.Action);

            Choreo ch = Clip(a, pattern, out float dur);
            a.Cue(FightCue.Windup);

            float eRelease = ch.EventT("release", -1f);
            float eImpact = ch.EventT("impact", -1f);
            // A clip without a charge event charges at 2% of its length.
            float eCharge = ch.EventT("charge", 0.02f);
            _evCharge = eCharge * dur;
            _evRelease = eRelease >= 0f ? eRelease * dur : -1f;
            // Speed is floored at 0.5 so that slow play cannot stretch travel more than twofold;
            // for example, Speed 0.25 divides by 0.5.
            float travel = spec.Travel / Mathf.Max(0.5f, Speed);
            _evImpact = eImpact >= 0f ? eImpact * dur : (_evRelease >= 0f ? _evRelease + travel : dur * 0.5f);
            _fCharge = _fRelease = _fImpact = false;

            // The context must be complete before _move is created and before CallBegin, because
            // the move reads everything from X.
            _ctx = new MoveCtx
            {
                Fx = Fx, A = a, D = d, Spec = spec, Slot = b.Action,
                Element = spec.Element,
                Pal = PalOf(spec, ArenaColors.Of(spec.Element)),
                Outcome = b.Outcome, Affinity = b.Affinity,
                Guarded = b.Guarded, Damage = b.Amount, Travel = travel,
                Power = st.power,
            };
            // heavy-hit flash reads the element's identity colour
            ArenaFeel.Element = spec.Element ?? "";
            _move = MoveFxLib.Create(spec.Identity);
            _move.X = _ctx;
            ScaleFor(spec);

            MoveCall(CallBegin, 0f);
            a.EyeColor = _ctx.Pal.Core;

            if (Cam != null)
            {
                if (ult) UltBegin(b, dur, st.shot);
                else CamShot(st.shot, b.Actor, b.Target);
            }
            Feel.Invoke("move:" + b.Action, b.Actor);

            // A miss starts the dodge 0.14 s before impact, clamped to the start of the beat.
            _dodgeAt = b.Outcome == "miss" ? Mathf.Max(0f, _evImpact - 0.14f) : -1f;

            // The beat ends after impact plus the move's linger (scaled by _mvLife, or 0.35 s with
            // no move) plus 40% of the slot hold, and never before holdAttack. Example: impact at
            // 0.78, linger 0.5 with _mvLife 1 and hold 0.5 gives 1.48 s.
            float linger = _move != null ? _move.Linger * _mvLife : 0.35f;
            float end = _evImpact + linger + st.hold * 0.4f;
            _beatEnd = Mathf.Max(end, Tune.react.holdAttack);

            // Relationship creature: sized by its own charge.
            _fStrike = !a.HasSummon;
            _evStrike = _fStrike
                ? 0f
                : Mathf.Max(0f, _evImpact - a.SummonLead(false, StrikeK(b)));
            // The guard creature appears only on a guarded hit that connects, and only when the
            // defender has a creature; misses and phased hits never trigger it.
            _fGuardSum = !b.Guarded || b.Outcome == "miss" || b.Outcome == "phased"
                || d == null || !d.HasSummon;
            _evGuardSum = _fGuardSum
                ? 0f
                : Mathf.Max(0f, _evImpact - d.SummonLead(true, 0.7f));

            return _beatEnd;
        }

        /// <summary>
        /// A target outside 0–1 is replaced by the actor's opponent. "hold" leaves the camera where
        /// it is, and any unknown shot name falls back to the attack shot.
        /// </summary>
        private void CamShot(string shot, int actor, int target)
        {
            if (target < 0 || target > 1) target = 1 - actor;
            switch (shot)
            {
                case "heavy": Cam.Go(Cam.Heavy(actor)); break;
                case "impact": Cam.Go(Cam.Impact(target)); break;
                case "wide": Cam.Go(Cam.UltWide(actor)); break;
                case "broadcast": Cam.Go(Cam.Broadcast()); break;
                case "cutin": Cam.Go(Cam.CutIn(actor), true); break;
                case "hold": break;
                default: Cam.Go(Cam.Attack(actor)); break;
            }
        }

        /// <summary>
        /// Chooses the dodge direction from the side the camera is on, ignoring height: -1 when the
        /// camera is to the fighter's right or straight ahead or behind, +1 otherwise. With no
        /// camera, toCam is -right, so the choice is +1.
        /// </summary>
        private void DodgeNow(FighterView d)
        {
            Vector3 right = Vector3.Cross(Vector3.up, d.Forward);
            Vector3 toCam = Cam != null && Cam.Cam != null
                ? Cam.Cam.transform.position - d.Home : -right;
            toCam.y = 0f;
            d.Dodge = Vector3.Dot(right, toCam) >= 0f ? -1f : 1f;
            d.Play("dodge", out float _);
        }

        private void Impact(Beat b)
        {
            FighterView a = F[b.Actor];
            FighterView d = F[b.Target];
            MoveTune.SlotT st = Tune.Slot(b.Action);
            MoveTune.React rt = Tune.react;
            // The hit counts as a KO only if the target's post-beat HP is 0 or less and the beat
            // dealt damage.
            bool ko = (b.Target == 0 ? b.Hp0 : b.Hp1) <= 0 && b.Amount > 0;

            if (_move != null) MoveCall(CallImpact, 0f);

            float hs;
            switch (b.Outcome)
            {
                case "miss":
                    Fx.Text.Spawn(d.HeadWorld + Vector3.up * 0.4f, "MISS", PopKind.Miss, ArenaColors.Miss);
                    Feel.Invoke("miss", b.Target);
                    break;
                case "phased":
                    // The defender stays phased for 0.5 s of arena time, until _unphaseAt.
                    d.Phased = true; _unphaseAt = ArenaT + 0.5f;
                    Fx.Text.Spawn(d.HeadWorld + Vector3.up * 0.4f, "PHASED", PopKind.Callout, ArenaColors.Phase);
                    if (Fx.V2)
                        PhasedV2(d);
                    else
                        Fx.Motes(d.CenterWorld, ArenaColors.Phase, 12,
                            1.4f, 0.4f, 0.16f, 0.6f, 0.6f);
                    Feel.Invoke("miss", b.Target);
                    break;
                default:
                    // Hit stop precedence: the base comes from crit, weak, or resistant/immune,
                    // else the slot's hitStop. A heavy that is not a crit is raised to at least
                    // heavyStop. An ultimate replaces the value, and a KO replaces it again. A
                    // guard is applied last as a cap, so even a guarded KO stops for at most
                    // guardStop.
                    hs = b.Outcome == "crit" ? rt.critStop
                        : b.Affinity == "weak" ? rt.weakStop
                        : b.Affinity == "resistant"
                          || b.Affinity == "immune" ? rt.resistStop : st.hitStop;
                    if (b.Action == "heavy" && b.Outcome != "crit")
                        hs = Mathf.Max(hs, rt.heavyStop);
                    if (b.Action == "ultimate") hs = rt.ultStop;
                    if (ko) hs = rt.koStop;
                    if (b.Guarded) hs = Mathf.Min(hs, rt.guardStop);

                    float trauma = b.Outcome == "crit" ? rt.critTrauma
                        : b.Affinity == "weak" ? rt.weakTrauma : st.trauma;
                    if (ko) trauma = Mathf.Max(trauma, rt.koTrauma);
                    HitStop(hs);
                    if (b.Action == "ultimate" && rt.ultSlowSec > 0f)
                        SlowMo(rt.ultSlow, rt.ultSlowSec);
                    d.HitStop(hs, recoil: true,
                        b.Outcome == "crit" ? rt.critShake : rt.hitShake);
                    a.HitStop(hs, recoil: false, rt.atkShake);

                    // Damage as a fraction of max HP, falling back to 0.1 when HpMax is 0. For
                    // example, 30 damage against 150 max HP gives 0.2, which passes the 0.18
                    // threshold and selects the heavy hurt clip.
                    float hurtFrac = HpMax[b.Target] > 0f
                        ? b.Amount / HpMax[b.Target] : 0.1f;
                    bool heavyHit = hurtFrac >= 0.18f
                        || b.Outcome == "crit" || b.Action == "ultimate";
                    string hurt = heavyHit ? "hurt-heavy" : "hurt-light";
                    // Immune targets skip the hurt clip and knockback but still flash and show
                    // numbers.
                    if (b.Affinity != "immune")
                    {
                        Clip(d, hurt, out _);
                        if (ChoreoOn)
                            d.Knock(st.knock * (b.Outcome == "crit" ? rt.critKnock : 1f)
                                * (b.Guarded ? rt.guardKnock : 1f),
                                b.Action == "ultimate" ? rt.ultLift : 0f);
                    }
                    d.Flash(Color.white, b.Outcome == "crit" ? rt.bodyFlashCrit : rt.bodyFlash,
                        b.Outcome == "crit" ? 0.08f : 0.06f);

                    if (Cam != null)
                    {
                        Cam.Trauma(trauma);
                        if (b.Outcome == "crit") Cam.Punch(rt.critPunch);
                        else if (b.Action == "heavy") Cam.Punch(rt.heavyPunch);
                        else Cam.Punch(rt.hitPunch);
                    }
                    if (b.Outcome == "crit" && Present != null)
                    {
                        Present.Flash(ArenaColors.Crit, rt.critFlash, rt.critFlashDecay);
                        Present.Aberration(rt.critAberration, rt.critAberrationSec);
                    }
                    if (b.Action == "heavy" || b.Outcome == "crit") Stage.Ring.Pulse(0.5f);

                    PopKind pk = b.Outcome == "crit" ? PopKind.Crit
                        : b.Affinity == "weak" ? PopKind.Weak
                        : b.Affinity == "resistant" ? PopKind.Resist
                        : b.Affinity == "immune" ? PopKind.Immune : PopKind.Damage;
                    // The block colour is used only when no crit or affinity colour applies;
                    // otherwise the label defaults to white.
                    Color pc = b.Outcome == "crit" ? ArenaColors.Crit
                        : b.Affinity == "weak" ? ArenaColors.Weak
                        : b.Affinity == "resistant" ? ArenaColors.Resist
                        : b.Affinity == "immune" ? ArenaColors.Immune
                        : b.Guarded ? ArenaColors.Block : Color.white;
                    Fx.Text.Spawn(d.HeadWorld + Vector3.up * 0.35f,
                        "-" + b.Amount, pk, pc);
                    if (b.Outcome == "crit") Fx.Text.Spawn(d.HeadWorld + Vector3.up * 1.15f,
                        "CRITICAL!", PopKind.Callout, ArenaColors.Crit);
                    else if (b.Affinity == "weak") Fx.Text.Spawn(d.HeadWorld + Vector3.up * 1.1f,
                        "WEAK!", PopKind.Callout, ArenaColors.Weak);
                    else if (b.Affinity == "resistant") Fx.Text.Spawn(d.HeadWorld + Vector3.up * 1.0f,
                        "RESIST", PopKind.Status, ArenaColors.Resist);
                    else if (b.Affinity == "immune") Fx.Text.Spawn(d.HeadWorld + Vector3.up * 1.0f,
                        "IMMUNE", PopKind.Status, ArenaColors.Immune);
                    if (b.Guarded) Fx.Text.Spawn(d.HeadWorld + Vector3.up * 1.0f,
                        "BLOCK", PopKind.Status, ArenaColors.Block);

                    // Counts consecutive landed hits by the same side. When the other side lands a
                    // hit the count restarts at 1, and a popup shows only from 2 hits up.
                    if (ComboSide == b.Actor) Combo++; else { ComboSide = b.Actor; Combo = 1; }
                    if (Combo >= 2)
                        Fx.Text.Spawn(a.HeadWorld + Vector3.up * 1.2f,
                            Combo + " HIT!", PopKind.Combo, ArenaColors.Hex(0x7CF0C0, 1f));

                    // The target's bar pulses and the attacker's bar updates quietly, since the
                    // beat also carries the attacker's HP and energy.
                    SetBar(b.Target, b.Target == 0 ? b.Hp0 : b.Hp1,
                        b.Target == 0 ? b.En0 : b.En1, pulse: true);
                    SetBar(b.Actor, b.Actor == 0 ? b.Hp0 : b.Hp1,
                        b.Actor == 0 ? b.En0 : b.En1, pulse: false);

                    Feel.Invoke(b.Outcome == "crit" ? "crit" : (b.Guarded ? "block" : "hit"), b.Target);
                    HitJuice(b, a, d, ko);

                    // Non-ultimate heavies and crits cut the camera to the target; ultimates keep
                    // the camera set up by UltBegin.
                    if (Cam != null && b.Action != "ultimate")
                    {
                        if (b.Action == "heavy" || b.Outcome == "crit")
                            Cam.Go(Cam.Impact(b.Target));
                    }
                    break;
            }

            // A miss or phase breaks the combo and refreshes only the attacker's bar, since the
            // default branch that updates both bars did not run.
            if (b.Outcome == "miss" || b.Outcome == "phased")
            {
                ComboSide = -1; Combo = 0;
                SetBar(b.Actor, b.Actor == 0 ? b.Hp0 : b.Hp1,
                    b.Actor == 0 ? b.En0 : b.En1, false);
            }

            CueImpact(b, ko);
        }

        // ---- non-attack beats --------------------------------------

        private void TickBeat(Beat b)
        {
            if (Fx.V2)
            {
                TickBeatV2(b);
                return;
            }
            FighterView a = F[b.Actor];
            Color c = ArenaColors.Status(b.Status);
            if (b.Status == "burn")
            {
                Fx.Flames(a.CenterWorld, ArenaColors.Thermal, 12,
                    2.4f, 0.32f, 0.45f, 0.4f, null, 2f);
                Clip(a, "hurt-light", out float _);
                a.Cue(FightCue.HurtLight);
            }
            else if (b.Status == "poison")
            {
                var spec = PSpec.Make(Spr.Bubble, FxBlend.Add, c,
                    new Color(c.r, c.g, c.b, 0f), 0.14f, 0.26f, 0.7f, 1.2f);
                spec.Gravity = -1.5f;
                Fx.P.Burst(a.CenterWorld, 12, in spec, Vector3.up, 2f, 0.5f);
                Clip(a, "hurt-light", out float _);
                a.Cue(FightCue.HurtLight);
            }
            else if (b.Status == "void_drain")
            {
                PSpec d = PSpec.Make(Spr.Soft, FxBlend.Glow, c,
                    new Color(c.r, c.g, c.b, 0f), 0.16f, 0.05f, 0.8f, 2f);
                d.Gravity = -2f;
                Fx.P.Burst(a.HeadWorld, 14, in d, Vector3.up, 0.8f, 0.4f);
            }
            // A zero amount shows no popup, but the flash, shake and bar update still run.
            if (b.Amount > 0)
                Fx.Text.Spawn(a.HeadWorld + Vector3.up * 0.4f,
                    b.Status == "void_drain" ? "-" + b.Amount + " EN" : "-" + b.Amount,
                    PopKind.Status, c);
            a.Flash(c, 0.35f, 0.12f);
            if (Cam != null) Cam.Trauma(0.05f);
            SetBar(b.Actor, b.Actor == 0 ? b.Hp0 : b.Hp1,
                b.Actor == 0 ? b.En0 : b.En1, pulse: true);
            Feel.Invoke("tick:" + b.Status, b.Actor);
        }

        /// <summary>
        /// Lost-turn beat. Freeze shows FROZEN and shatter; every other status shows STUNNED with
        /// stun-coloured sparks. The fighter freezes for 0.35 s and the camera cuts to it.
        /// </summary>
        private void SkipBeat(Beat b)
        {
            if (Fx.V2)
            {
                SkipBeatV2(b);
                return;
            }
            FighterView a = F[b.Actor];
            Fx.Text.Spawn(a.HeadWorld + Vector3.up * 0.8f,
                b.Status == "freeze" ? "FROZEN!" : "STUNNED!",
                PopKind.Callout, ArenaColors.Status(b.Status));
            a.HitStop(0.35f, recoil: true, 0.03f);
            a.Cue(FightCue.StatusOn, FightActor.StatusIndex(b.Status));
            if (b.Status == "freeze")
                Fx.Shatter(a.CenterWorld, ArenaColors.Cryo, 6, 2f);
            else
                Fx.Sparks(a.HeadWorld, ArenaColors.Status("stun"), 8,
                    3f, Vector3.up, 1.5f, 0.1f, 0.35f);
            if (Cam != null) Cam.Go(Cam.Impact(b.Actor));
            Feel.Invoke("skip", b.Actor);
        }
    }
}

/*
 * Runs the match flow of a two-sided battle: the choices between fights, tag-ins, the animated
 * swap between battle states, replay of recorded script tokens, the end-of-match and round
 * close-ups, hit and status cues, and the arena clock. Each choice or tag checks Phase, records a
 * token in Script, asks Plan for the next BattleState, and hands it to BeginSwap. SwapTick then
 * fades the fighters out, applies the new state, fades them back in and returns to AwaitInput.
 * StartTurn runs the battle rules for one action, builds the beats to play, and enters
 * Phase.Playing. During replay, tokens from Replay drive the same entry points, and any token that
 * cannot apply stops the replay through Diverge. ArenaDt turns real time into arena time, applying
 * hit stop, slow motion, Speed and Hurry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Arena.Kit;
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using Buddies.Arena.Moves;
using Buddies.Arena.Stage;

namespace Buddies.Arena.Director
{
    public sealed partial class BattleDirector
    {
        /// <summary>
        /// Phase gates nearly every entry point below, and it has a private setter, so only this
        /// class moves it.
        /// </summary>
        public Phase Phase { get; private set; }
        /// <summary>
        /// The player may act only while input is awaited, side 0 is the actor and no replay is
        /// loaded; Act relies on this.
        /// </summary>
        public bool PlayerTurn { get { return Phase == Phase.AwaitInput && St != null && St.CurrentActorIndex == 0 && Replay == null; } }
        /// <summary>
        /// Before any plan exists, these report round 1, zero moves and the _noWins array.
        /// </summary>
        public int Round { get { return Plan != null ? Plan.Round : 1; } }
        public int MoveCount { get { return Plan != null ? Plan.MoveCount : 0; } }
        public int[] RoundWins { get { return Plan != null ? Plan.RoundWins : _noWins; } }

        void ChooseTick(float dt)
        {
            // In replay, a recorded choice is consumed once the accumulated _chooseT reaches 1
            // second.
            if (Replay != null)                    // au rejeu, c'est le cahier qui choisit
            { _chooseT += dt; if (_chooseT >= 1f) ReplayChoose(); return; }
            if (!AutoDecide) return;
            _chooseT += dt;
            // Auto decisions wait until 1.4 seconds have accumulated.
            if (_chooseT < 1.4f) return;
            if (_nx.Kind == NextKind.Survival)
            {
                // The auto player cashes out at a streak of 3 or more and otherwise calls the next
                // foe; in a deploy choice, the plan picks the card.
                if (Plan.Streak >= 3) { SurvivalCashOut(); return; }
                SurvivalNext();
                return;
            }
            ChooseDeploy(Plan.AutoDeploy());
        }

        // --- les choix entre deux combats : déployer, rival suivant, encaisser, relais ---
        public bool ChooseDeploy(int idx)
        {
            // During replay, only calls made by ReplayChoose (with _feeding set) get through, so
            // outside input cannot steer a replayed match.
            if (Phase != Phase.Choose || _nx.Kind != NextKind.Choose || (Replay != null && !_feeding)) return false;
            // A downed or out-of-range card is refused with no side effect, so ReplayChoose can
            // report the divergence.
            if (idx < 0 || idx >= Plan.Team[0].Count || Plan.Team[0][idx].Down) return false;
            // The token is recorded before Plan advances, so the script order follows the plan's
            // own sequence.
            Script.Deploy(idx);
            BattleState next = Plan.Deploy(idx);
            // Only side 0 is swapped, and the camera shot goes to side 0.
            BeginSwap(next, true, false, "DEPLOY", BuddyName.Upper(next.Participants[0].Entity), ArenaColors.Hex(0x39D8E0, 1f), 0);
            Feel("deploy", 0);
            Log("[ARENA] war: the curator deploys " + next.Participants[0].Entity.Name + " (card " + idx + ")");
            return true;
        }

        public bool SurvivalNext()
        {
            if (Phase != Phase.Choose || _nx.Kind != NextKind.Survival || (Replay != null && !_feeding)) return false;
            Script.NextFoe();
            BattleState next = Plan.NextFoe();
            // The banner numbers the foe as Streak + 1; at streak 2 it reads "FOE 3". Only side 1
            // is swapped.
            BeginSwap(next, false, true, "FOE " + (Plan.Streak + 1), BuddyName.Upper(next.Participants[1].Entity), ArenaColors.Hex(0xFF9A5A, 1f), 1);
            Feel("deploy", 1);
            Log("[ARENA] survival: foe " + (Plan.Streak + 1) + " " + next.Participants[1].Entity.Name + " (HP " + next.Participants[1].MaxHp + ")");
            return true;
        }

        public bool SurvivalCashOut()
        {
            // Cashing out ends the match at once, with no swap. _phaseT is reset so the end-show
            // timings count from here.
            if (Phase != Phase.Choose || _nx.Kind != NextKind.Survival || (Replay != null && !_feeding)) return false;
            Script.CashOut();
            Plan.CashOut();
            MatchResult = Plan.Result;
            Phase = Phase.MatchEnd; _phaseT = 0f;
            // Side 0 is put in its win pose before BeginEndShow, so that side is no longer on "ko"
            // and gets no get-up delay.
            F[0].SetBase("win");
            BeginEndShow();
            Fx.Text.ShowBanner("CASHED OUT", "STREAK " + Plan.Streak, ArenaColors.Gold, 1.2f, 0.9f, false, 0.4f);
            Feel("cash-out", 0);
            Feel("match-won", 0);
            Log("[ARENA] survival: cashed out at streak " + Plan.Streak);
            return true;
        }

        public bool TagIn(int idx)
        {
            // A tag is refused for the card that is already active, as well as for downed or
            // out-of-range cards.
            if (!CanTagNow) return false;
            if (idx < 0 || idx >= Plan.Team[0].Count || idx == Plan.Active[0] || Plan.Team[0][idx].Down) return false;
            BeginTag(0, idx);
            return true;
        }

        void BeginTag(int side, int idx)
        {
            Script.Tag(side, idx);
            // This path is shared by player tags and replayed 'T'/'U' tokens. Plan builds the next
            // state from the current St.
            BattleState next = Plan.TagIn(side, idx, St);
            BeginSwap(next, side == 0, side == 1, "TAG IN", BuddyName.Upper(next.Participants[side].Entity),
                      side == 0 ? ArenaColors.Won : ArenaColors.Lost, side);
            Feel("tag", side);
            Log("[ARENA] " + (side == 0 ? "the curator" : "the rival") + " tags in " + next.Participants[side].Entity.Name + " (card " + idx + ")");
        }

        // le remplacement : la chair sortante s'efface dans une colonne, la nouvelle apparaît
        void BeginSwap(BattleState next, bool swap0, bool swap1, string banner, string sub, Color col, int shotSide)
        {
            // The target state is only stored here; SwapTick applies it once the fade-out ends.
            _swapNext = next;
            _swapSide[0] = swap0; _swapSide[1] = swap1;
            _swapped = false; _swapHome = false;
            _swapBanner = banner; _swapSub = sub; _swapCol = col; _swapShot = shotSide;
            // Clearing _move makes MoveCall a no-op, so no move effect keeps running across the
            // swap.
            _move = null; _ctx = null;
            for (int s = 0; s < 2; s++)
            {
                if (!_swapSide[s]) continue;
                FighterView f = F[s];
                // The pillar and the shock appear only at the feet of the sides being replaced.
                Fx.M.Pillar(f.FeetWorld, ArenaColors.Neutral.Main, ArenaColors.Neutral.Core, 0.8f, 4.2f, 0.55f, FxBlend.Add);
                Fx.Shock(f.FeetWorld, ArenaColors.Neutral.Main, 1.8f, 0.4f, true, 0.15f);
            }
            // SwapTick reads _phaseT as the time elapsed since this reset.
            Phase = Phase.Swap; _phaseT = 0f;
        }

        void SwapTick(float dt)
        {
            float t = _phaseT;
            bool any = _swapSide[0] || _swapSide[1];
            if (!_swapped)
            {
                for (int s = 0; s < 2; s++)
                    if (_swapSide[s]) F[s].Appear = Mathf.Max(0f, 1f - t / 0.4f);
                // When no side is swapped, there is no wait, and the state is applied on the first
                // tick.
                if (any && t < 0.4f) return;
                _swapped = true;
                for (int s = 0; s < 2; s++)
                {
                    // A swapped side is rebuilt through the SwapFighter callback when one is set.
                    // Every other fighter leaves a knockout pose through "recover", then returns
                    // to stance.
                    if (_swapSide[s] && SwapFighter != null) SwapFighter(s, _swapNext.Participants[s].Entity);
                    else
                    {
                        if (F[s].Base == "ko") { float d; F[s].Play("recover", out d, 1f); }
                        F[s].SetBase("stance");
                    }
                }
                // Effects are cleared before the new state is applied and the new fighters
                // materialise.
                Fx.Clear();
                ApplyState(_swapNext);
                for (int s = 0; s < 2; s++)
                    if (_swapSide[s]) Materialise(s);
                if (Cam != null) Cam.Go(_swapShot >= 0 ? Cam.Intro(_swapShot) : Cam.Broadcast(), false);
                Fx.Text.ShowBanner(_swapBanner, _swapSub, _swapCol, 0.9f, 0.62f, false, 0.4f);
                return;
            }
            for (int s = 0; s < 2; s++)
                if (_swapSide[s]) F[s].Appear = Mathf.Min(1f, F[s].Appear + dt / 0.32f);
            // At 1.35 s, the camera returns to the broadcast shot, only once thanks to _swapHome.
            if (any && !_swapHome && t > 1.35f)
            { _swapHome = true; if (Cam != null) Cam.Go(Cam.Broadcast(), false); }
            // The swap ends at 1.8 s if anything was replaced, or at 0.8 s otherwise. Appear is
            // forced to 1 so that a partial fade never remains.
            if (t > (any ? 1.8f : 0.8f))
            {
                F[0].Appear = 1f; F[1].Appear = 1f;
                Hurry = false;
                Phase = Phase.AwaitInput; _phaseT = 0f;
                ReadyPoses();
                FirstCallout();
            }
        }

        // --- le rejeu : chaque jeton du cahier est rejoué, ou le rejeu s'arrête ---
        void ReplayStep()
        {
            // After a forfeit or a divergence, stepping stops for good; Begin and BenchStage clear
            // both flags.
            if (ReplayForfeit || ReplayBroken != null) return;
            ScriptTok tok;
            if (!Replay.Next(out tok))
            {
                // A live script may still receive tokens, so the director waits; a closed script
                // that runs out mid-battle counts as a divergence.
                if (Replay.Live) return;
                Diverge("the script ended mid-battle");
                return;
            }
            if (tok.K == 'F')
            {
                ReplayForfeit = true;
                Log("[ARENA] replay: the curator forfeited here (token " + Replay.Pos + "/" + Replay.Count + ")");
                return;
            }
            int side = St.CurrentActorIndex;
            // 'T' tags for side 0 and 'U' for side 1. The token must belong to the side whose turn
            // it is and pass the same card checks as TagIn, plus Plan.CanTag.
            if (tok.K == 'T' || tok.K == 'U')
            {
                int ts = tok.K == 'T' ? 0 : 1;
                if (ts != side || !Plan.CanTag(ts) || tok.N < 0 || tok.N >= Plan.Team[ts].Count
                    || tok.N == Plan.Active[ts] || Plan.Team[ts][tok.N].Down)
                { Diverge("tag " + tok + " cannot apply"); return; }
                BeginTag(ts, tok.N);
                return;
            }
            // Any other token must map to a turn action; a null mapping means the token is a
            // choice token read at a turn.
            string action = BattleScript.ActionOf(tok.K);
            if (action == null) { Diverge(tok + " at a turn"); return; }
            // The cost is checked again with the same SmartAi.Affordable test that Act applies to
            // the player.
            if (!SmartAi.Affordable(St, St.Participants[side], action))
            { Diverge(tok + " is not affordable for side " + side); return; }
            StartTurn(action);
        }

        void ReplayChoose()
        {
            if (ReplayForfeit || ReplayBroken != null) return;
            ScriptTok tok;
            if (!Replay.Next(out tok)) { Diverge("the script ended at a choice"); return; }
            if (tok.K == 'F')
            {
                ReplayForfeit = true;
                Log("[ARENA] replay: the curator forfeited at a choice");
                return;
            }
            bool ok;
            // _feeding opens the guards of the choice methods for this call only; the finally
            // block closes them again even if a choice throws.
            _feeding = true;
            try
            {
                switch (tok.K)
                {
                    case 'D': ok = ChooseDeploy(tok.N); break;
                    case 'N': ok = SurvivalNext(); break;
                    case 'X': ok = SurvivalCashOut(); break;
                    default: ok = false; break;
                }
            }
            finally { _feeding = false; }
            // An unknown token kind, or a choice its method refuses, breaks the replay.
            if (!ok) Diverge(tok + " at a choice");
        }

        void Diverge(string why)
        {
            // The reason is stored with the read position over the token count, and a non-null
            // ReplayBroken halts both replay paths.
            ReplayBroken = why + " (token " + Replay.Pos + " / " + Replay.Count + ")";
            Log("[ARENA] replay DIVERGED: " + ReplayBroken);
        }

        /// <summary>
        /// A viewer value of 1 watches from side 1; any other value counts as side 0.
        /// </summary>
        int MineSide { get { return Viewer == 1 ? 1 : 0; } }

        public bool EndShowDone
        {
            // The show counts as done when it never started, when the match is not in MatchEnd, or
            // 0.55 s after the final camera step.
            get { return !_showOn || Phase != Phase.MatchEnd || _phaseT >= _showT2 + 0.55f; }
        }
        void ResetShow() { _showOn = false; _rcuOn = false; _rcuLen = 0f; _rcuWinner = -1; _lowCued[0] = _lowCued[1] = false; }

        // close-up de notre côté, puis du rival.
        void BeginEndShow()
        {
            _showOn = false;
            // Begin sets MatchResult to -2, so no show runs until a result of 0 or more exists.
            if (MatchResult < 0 || F[0] == null || F[1] == null) return;
            int mine = MineSide;
            float getup = 0f;
            // With choreography on, knocked-out fighters with faces get back up. Only our own
            // side's get-up delays the schedule, by CloseGetUp.
            if (ChoreoOn)
                for (int s2 = 0; s2 < 2; s2++)
                    if (F[s2].FaceOn && F[s2].Base == "ko")
            { F[s2].ComeTo(); if (s2 == mine) getup = CloseGetUp; }
            F[mine].Cue(MatchResult == mine ? FightCue.MatchWon : FightCue.MatchLost, 0);
            if (F[mine].FaceOn) F[mine].LookAtCamera = true;
            if (Cam != null) Cam.Go(Cam.CloseUp(mine), true);
            _showMine = mine;
            _showRival = 1 - mine;
            // Timeline: the rival close-up comes at 1.5 s plus the get-up time, and the result
            // shot 0.8 s later. With no get-up, that gives 1.5 s, 2.3 s, and EndShowDone at 2.85
            // s.
            _showT1 = 1.5f + getup;
            _showT2 = _showT1 + 0.8f;
            _showStep = 0;
            _showOn = true;
        }

        bool EndShowTick()
        {
            // Returns true while steps are still pending, and false once the show is off or
            // finished.
            if (!_showOn || _showStep >= 2) return false;
            if (_showStep == 0 && _phaseT >= _showT1)
            {
                _showStep = 1;
                F[_showMine].LookAtCamera = false;
                bool rivalWon = MatchResult == _showRival;
                // The rival gloats and looks at the camera only if it won the match; in any other
                // case it sulks.
                F[_showRival].Cue(rivalWon ? FightCue.RivalGloat : FightCue.RivalSulk, 0);
                if (rivalWon && F[_showRival].FaceOn) F[_showRival].LookAtCamera = true;
                if (Cam != null) Cam.Go(Cam.CloseUp(_showRival), true);
            }
            if (_showStep == 1 && _phaseT >= _showT2)
            {
                _showStep = 2;
                F[_showRival].LookAtCamera = false;
                if (Cam != null) Cam.Go(Cam.WinResult(MatchResult), true);
                return false;
            }
            return true;
        }

        // close-up de notre côté quand le rival gagne le round.
        void RoundCloseUp(int w)
        {
            _rcuOn = false;
            _rcuLen = 0f;
            int mine = MineSide;
            // The close-up plays only when a valid winner is the rival side; otherwise _rcuOn
            // stays false.
            if (w < 0 || w == mine || F[mine] == null) return;

            // la vie tombée se relève avant le close-up
            float getup = 0f;
            if (ChoreoOn && F[mine].FaceOn && F[mine].Base == "ko")
            { F[mine].ComeTo(); getup = CloseGetUp; }

            if (Cam != null) Cam.Go(Cam.CloseUp(mine), true);
            _rcuOn = true;
            // The close-up lasts 1 s, plus the get-up time when our fighter had to rise first.
            _rcuLen = 1.0f + getup;
            _rcuWinner = w;
        }

        void RoundCloseUpTick()
        {
            if (!_rcuOn || _phaseT < _rcuLen) return;
            _rcuOn = false;
            // Once the close-up time has passed, the camera moves to the winner's shot, once.
            if (Cam != null && _rcuWinner >= 0) Cam.Go(Cam.Win(_rcuWinner), false);
        }

        // --- cues de combat ---
        void CueImpact(Beat b, bool ko)
        {
            // Both the actor and the target must be side indices 0 or 1.
            if (b.Actor < 0 || b.Actor >= 2 || b.Target < 0 || b.Target >= 2) return;
            FighterView act = F[b.Actor];
            FighterView tar = F[b.Target];
            if (act == null || tar == null) return;
            // A self-targeted beat cues only the target's reaction; the actor's follow-up is
            // skipped.
            bool self = b.Actor == b.Target;
            if (b.Outcome == "miss") { tar.Cue(FightCue.DodgeAfter, 0); if (!self) act.Cue(FightCue.AfterMiss, 0); return; }
            // A phased hit uses the status-on cue with index 6 on the target and counts as a miss
            // for the actor.
            if (b.Outcome == "phased") { tar.Cue(FightCue.StatusOn, 6); if (!self) act.Cue(FightCue.AfterMiss, 0); return; }
            bool crit = b.Outcome == "crit";
            // Priority order: immune, then guarded, crit, weak and resistant. Otherwise the hit is
            // heavy when Amount over the target's max HP reaches 0.18, or the move is an ultimate,
            // or it knocked out. With no max HP, 0.1 is used, which alone gives a light hit.
            FightCue hurtK = b.Affinity == "immune" ? FightCue.HurtImmune
                : b.Guarded ? FightCue.HurtGuarded
                : crit ? FightCue.HurtCrit
                : b.Affinity == "weak" ? FightCue.HurtWeak
                : b.Affinity == "resistant" ? FightCue.HurtResist
                : ((HpMax[b.Target] > 0 ? b.Amount / HpMax[b.Target] : 0.1f) >= 0.18f || b.Action == "ultimate" || ko) ? FightCue.HurtHeavy : FightCue.HurtLight;
            tar.Cue(hurtK, 0);
            if (self) return;
            // Unlike the hurt cue, a crit wins over a guard here, and guarded hits share the
            // resistant follow-up.
            FightCue afterK = b.Affinity == "immune" ? FightCue.AfterImmune
                : crit ? FightCue.AfterCrit
                : b.Affinity == "weak" ? FightCue.AfterWeak
                : (b.Affinity == "resistant" || b.Guarded) ? FightCue.AfterResist
                : FightCue.AfterHit;
            act.Cue(afterK, 0);
        }

        // seuil de peur unique : 30% PV. Une fois, dans le standoff.
        void CueLowHp(int side, int hp)
        {
            // Each side gets this cue once, until ApplyState or ResetShow clears the flag.
            if (side < 0 || side > 1 || F[side] == null || _lowCued[side]) return;
            float mx = HpMax[side];
            if (mx <= 0f) return;
            // Hp[side] still holds the earlier value, so only a downward crossing of 30% fires.
            // With max 100, going from 35 to 25 fires, 25 to 20 does not, and a knockout to 0 does
            // not.
            if (Hp[side] >= 0.30f * mx && hp < 0.30f * mx && hp > 0)
            { _lowCued[side] = true; F[side].Cue(FightCue.LowHp, 0); }
        }

        static void CueStatus(FighterView f, string status, bool on)
        {
            if (f == null) return;
            int ix = FightActor.StatusIndex(status);
            // A status the lookup does not know (negative index) produces no cue.
            if (ix >= 0) f.Cue(on ? FightCue.StatusOn : FightCue.StatusOff, ix);
        }

        public float ArenaT { get; private set; }
        public float LastArenaDt { get; private set; }
        public string LastAction { get; private set; }    // dernière action jouée dans cet affrontement

        // --- la partie ---
        public void Begin(Entity p, Entity r)
        {
            // Rules.Rules is read before Begin(plan) replaces Rules, so a rules object must
            // already exist for this overload.
            Begin(new ModePlan(ModeDef.Of("single"), new[] { p.SeedKey }, null, new[] { r.SeedKey }, Soul, BattleId, Rules.Rules));
        }
        public void Begin(ModePlan plan)
        {
            Plan = plan;
            Rules = new MatchRules { Mode = plan.Def.Key, RoundTarget = plan.Def.RoundTarget,
                                     MaxRounds = plan.Def.MaxRounds, MoveCap = plan.Def.MoveCap,
                                     Rules = plan.Rules };
            // -2 marks a match with no result yet, which keeps BeginEndShow from running.
            MatchResult = -2;
            _ultSeen.Clear();
            TurnsPlayed = 0;
            Script.Clear();
            Nov.Reset();
            ReplayBroken = null; ReplayForfeit = false;
            ResetShow();
            // The opening state is applied before the intro starts, so the intro sees the new
            // fighters' values.
            ApplyState(plan.Begin());
            Phase = Phase.Intro; _phaseT = 0f;
            IntroBegin();
        }
        void ApplyState(BattleState st)
        {
            St = st; ComboSide = -1; Combo = 0;
            _lowCued[0] = _lowCued[1] = false;
            for (int i = 0; i < 2; i++)
            {
                Participant pp = st.Participants[i];
                E[i] = pp.Entity;
                // HpLag is set equal to Hp, so nothing carries over from the previous state.
                Hp[i] = HpLag[i] = pp.CurrentHp; HpMax[i] = pp.MaxHp; En[i] = pp.Energy;
            }
            ClearStatusLooks();
            SyncStatusLooks(false);
            YieldedSide = -1;
            _firstSide = _extraSide = -1; _yieldTurn = false;
            // For rules values of 4 and up, a final "first" log records who opens, whether the
            // speeds tie, and whether the opener is the FastIdx side.
            if ((int)st.Rules >= 4 && st.Logs.Count > 0 && st.Logs[st.Logs.Count-1].Kind == "first")
            { _firstSide = st.CurrentActorIndex;
              _firstTie = st.Participants[0].Entity.Stats.Spd == st.Participants[1].Entity.Stats.Spd;
              _firstFast = st.FastIdx >= 0 && st.FastIdx == _firstSide; }
            if ((int)st.Rules >= 4) Log("[ARENA-SPECIES] initiative side " + st.CurrentActorIndex + " (spd " + st.Participants[0].Entity.Stats.Spd + " vs " + st.Participants[1].Entity.Stats.Spd + ")" +
                (st.FastIdx >= 0 ? " -- side " + st.FastIdx + " is quicker: an extra action every "
                + 3 + " turns" : "") +
                ((object)st.Participants[0].Entity.Evo != null || (object)st.Participants[1].Entity.Evo != null
                 ? "" : " (two classic cards)"));
        }

        // --- le tour du joueur ---
        public bool Act(string action)
        {
            // Nothing changes when it is not the player's turn or the action is unaffordable.
            if (!PlayerTurn) return false;
            if (!SmartAi.Affordable(St, St.Participants[0], action)) return false;
            StartTurn(action);
            return true;
        }

        public void DevStage(BattleState st)
        {
            // With no plan, a single-mode plan is built from the state's seed keys. The state
            // returned by Plan.Begin is not used: St is the given state.
            if (Plan == null)
            {
                Plan = new ModePlan(ModeDef.Of("single"),
                    new[] { st.Participants[0].Entity.SeedKey }, null, new[] { st.Participants[1].Entity.SeedKey }, Soul, BattleId, st.Rules);
                Plan.Begin();
            }
            // This goes straight to AwaitInput with fighters fully shown, skipping the intro and
            // the swap.
            St = st; Phase = Phase.AwaitInput; _phaseT = 0f; MatchResult = -2;
            for (int i = 0; i < 2; i++)
            { F[i].Appear = 1f; Hp[i] = HpLag[i] = st.Participants[i].CurrentHp; HpMax[i] = st.Participants[i].MaxHp; En[i] = st.Participants[i].Energy; }
            SyncStatusLooks(false);
        }
        /// <summary>
        /// This bypasses both the PlayerTurn check and the affordability check.
        /// </summary>
        public void DevTurn(string action) { StartTurn(action); }

        // --- tapis vierge : le banc des anims 3D, UN PAS À LA FOIS ---
        public void BenchStage(BattleState st)
        {
            // Every transient turn, effect and show field is reset. Plan is set to null so that
            // DevStage builds a fresh plan from this state.
            Plan = null; _ultSeen.Clear(); _ultT = -1f; _move = null; _ctx = null; _moveSide = -1;
            _beats.Clear(); _bi = -1; _beatStarted = false;
            _stop = 0; _slowT = 0; _slowK = 1; _slowDur = 0;
            Hurry = false; _dodgeAt = _catalystRelease = _unphaseAt = -1f; _koWinner = -1; _koAt = -1f;
            _firstSide = _extraSide = -1; _yieldTurn = false; YieldedSide = -1;
            _fCharge = _fRelease = _fImpact = false;
            ComboSide = -1; Combo = 0; Streak[0] = Streak[1] = 0;
            Script.Clear(); Nov.Reset(); TurnsPlayed = 0;
            ReplayBroken = null; ReplayForfeit = false;
            ResetShow();
            FxScale.Reset();
            for (int i = 0; i < 2; i++)
            {
                // Both guard visuals are torn down: the dome and, under V2, the globe.
                if (_guardDome[i] != null) { _guardDome[i].Kill(); _guardDome[i] = null; }
                if (Fx.V2) { Guard.KillV2(i); _guardGlobe[i] = null; }
                if (F[i] != null) { F[i].Stop(); F[i].SetBase("stance"); F[i].Phased = false; F[i].LookAtCamera = false; F[i].Appear = 1f; E[i] = st.Participants[i].Entity; }
            }
            ClearStatusLooks();
            DevStage(st);
            // le défenseur déjà en Guard : posture + dôme
            for (int i = 0; i < 2; i++)
                if (F[i] != null && st.Participants[i].Guarding)
                {
                    Base(F[i], "guard");
                    ScaleFor(MoveCatalog.Of("Standard Guard", "guard", "Neutral"));
                    // The push and pop in try/finally keep the FxScale stack balanced even if
                    // raising the guard throws.
                    FxScale.Push(_mvSize, _mvCount, _mvLife);
                    try
                    {
                        if (Fx.V2) _guardGlobe[i] = Guard.RaiseV2(Fx.X2, F[i], 60f);
                        else _guardDome[i] = Guard.Raise(Fx, F[i], 60f);
                    }
                    finally { FxScale.Pop(); }
                }
        }

        // --- moteur d'effets v2 : échelle ---
        void ScaleFor(MoveSpec spec)
        {
            MoveTune.ElemT et = Tune.Elem(spec.Element);
            MoveTune.MoveT mt = Tune.Move(spec.Identity);
            // A move without tuning falls back to 1, times the element's factor: move size 1.5
            // with element size 0.8 gives 1.2. Linger comes from the move only.
            _mvSize = (mt != null ? mt.size : 1f) * et.size;
            _mvCount = (mt != null ? mt.count : 1f) * et.count;
            _mvLife = mt != null ? mt.linger : 1f;
        }
        float GrowOf(int side)
        {
            // An invalid side, or a side with no fighter, scales by 1.
            if (side < 0 || side >= 2 || F[side] == null) return 1f;
            return F[side].Growth;
        }
        void MoveCall(int what, float dt = 0f)
        {
            MoveFx m = _move; if (m == null) return;
            // Codes: 0 begin, 1 charge, 2 release, 3 impact, anything else ticks. The size is
            // multiplied by the acting fighter's Growth.
            FxScale.Push(_mvSize * GrowOf(_moveSide), _mvCount, _mvLife);
            try
            {
                switch (what) { case 0: m.Begin(); break; case 1: m.OnCharge(); break;
                                case 2: m.OnRelease(); break; case 3: m.OnImpact(); break;
                                default: m.Tick(dt); break; }
            }
            finally { FxScale.Pop(); }
        }
        Pal PalOf(MoveSpec spec, Pal dflt)
        {
            MoveTune.MoveT mt = Tune.Move(spec.Identity);
            // The palette is replaced only when the move's tuning asks for a recolor; otherwise
            // the default is kept.
            if (mt == null || !mt.recolor) return dflt;
            return new Pal(mt.core, mt.main, mt.deep);
        }

        Choreo Clip(FighterView f, string clip, out float dur)
        {
            // With choreography on, the clip really plays. Otherwise only its duration is
            // computed: Dur 1.2 at speed 1.5 gives 0.8 s.
            if (ChoreoOn) return f.Play(clip, out dur, 1f);
            int st; Choreo c = ChoreoLib.Get(f.Family, clip, 0, out st);
            dur = c.Dur / Mathf.Max(LiveThink, FamilyStyle.Speed(f.Family));
            return c;
        }
        // Posture de fond, seulement quand la chorégraphie est active.
        void Base(FighterView f, string clip) { if (ChoreoOn) f.SetBase(clip); }

        public bool ImpactFired { get { return _fImpact; } }
        public float PhaseT { get { return _phaseT; } }
        /// <summary>
        /// An ultimate counts as playing while its timer runs, or while a turn whose last action
        /// was "ultimate" is in progress.
        /// </summary>
        public bool UltPlaying { get { return _ultT >= 0f || (Phase == Phase.Playing && LastAction == "ultimate"); } }
        public float BeatT { get { return _beatT; } }           // le temps du coup en cours : c'est lui qui compte vers l'impact
        public float ImpactAt { get { return _evImpact; } }
        public bool Playing { get { return Phase == Phase.Playing; } }
        public int BeatIndex { get { return _bi; } }
        public int BeatCount { get { return _beats.Count; } }

        void StartTurn(string action)
        {
            BattleState before = St;
            // The turn is resolved first. Script, Nov and the beat builder all see the same before
            // and after states.
            BattleState after = Battle.ExecuteTurn(St, action);
            Script.Action(action);
            Nov.Turn(before, after);
            _ts.Build(before, after, action);
            if (_ts.Drift) Log("[ARENA] snapshot drift turn " + before.Turn + ": " + _ts.DriftWhy + " (snapped)");
            St = after; Plan.MoveCount++; TurnsPlayed++; LastAction = action;
            _yieldTurn = false; _extraSide = -1;
            // The scan starts at the earlier state's log count, so only entries added by this turn
            // are read.
            if ((int)after.Rules >= 4)
                for (int k = before.Logs.Count; k < after.Logs.Count; k++)
                { string lk = after.Logs[k].Kind;
                  if (lk == "yield") _yieldTurn = true;
                  else if (lk == "extra") _extraSide = after.Logs[k].ActorIdx; }
            // A failing hook is caught and logged, so it cannot stop the turn from playing.
            if (TurnPlayed != null)
                try { TurnPlayed(before, after, action); }
                catch (System.Exception fe) { Log("[ARENA-SPECIES] the turn hook failed: " + fe.GetType().Name + ": " + fe.Message); }
            _beats.Clear(); _beats.AddRange(_ts.Beats);
            _bi = -1; _beatStarted = false; Hurry = false;  // pas d'accélération pendant que le coup joue
            // The move belongs to whoever was acting before the turn resolved.
            _moveSide = before.CurrentActorIndex;
            Phase = Phase.Playing;
            NextBeat();
        }

        /// <summary>
        /// The longest pending stop is kept. Above a Speed of 1.5 it is cut to 70%, so 0.1 s
        /// becomes 0.07 s.
        /// </summary>
        public void HitStop(float seconds) { _stop = Mathf.Max(_stop, seconds * (Speed > 1.5f ? 0.7f : 1.0f)); }
        /// <summary>
        /// The strongest (lowest) factor is kept, but the timer restarts with the new length.
        /// </summary>
        public void SlowMo(float k, float seconds) { _slowK = Mathf.Min(_slowK, k); _slowT = seconds; _slowDur = seconds; }
        float ArenaDt(float real)
        {
            // Arena time freezes while the stop drains in real time.
            if (_stop > 0) { _stop -= real; return 0f; }
            float tk = 1f;
            if (_slowT > 0)
            {
                _slowT -= real;
                float elapsed = _slowDur - _slowT;
                // The slow motion eases in over its first 0.08 s and out over its last 0.4 s. With
                // k = 0.25, the middle runs at 0.25; with 0.2 s left, the tail is 0.5, giving
                // Lerp(1, 0.25, 0.5) = 0.625.
                float tail = _slowT < 0.4f ? 1f - _slowT / 0.4f : 0f;
                float head = elapsed < 0.08f ? elapsed / 0.08f : 1f;                        // accel 0.08
                tk = Mathf.Lerp(1f, _slowK, head * (1f - tail));
                // Resetting k to 1 lets the next SlowMo's Min start fresh.
                if (_slowT <= 0) _slowK = 1f;
            }
            // Example: real 0.016 at Speed 1 with Hurry on gives 0.04 s of arena time.
            return real * tk * Speed * (Hurry ? 2.5f : 1f);
        }
    }
}

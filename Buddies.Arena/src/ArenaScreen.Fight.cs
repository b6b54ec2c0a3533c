using System;
using System.Threading.Tasks;
using Buddies.Arena.Kit;
using Buddies.Data;
using Buddies.Evolution.Pixels;
using Buddies.Net;
using Buddies.Scan;
using UnityEngine;

namespace Buddies.Arena
{
    /// <summary>
    /// The ways into a fight: an engaged bout, the guided training bout, a stored battle's replay
    /// (or a watched room), a LIVE duel; and the open battle a lost session left with the Nexus.
    /// </summary>
    public sealed partial class ArenaScreen : MonoBehaviour
    {
        /// <summary>The training bout's rival: always the same seed, so every first bout is the same lesson.</summary>
        const string TrainingRival = "e8f9c7a0460c8635e23c2d23bbf17007a0002c15a5640ea26080a83ecc482004";

        /// <summary>
        /// The engaged bout: the picked team against the scouted rival team under the curator's
        /// doctrine and stim, the ante already held (EngageArena). key is the referee's battle key
        /// when the Nexus started it; the plan's ids and rules then follow the server.
        /// </summary>
        void StartFight(string stim, string battleId, int rested, string key, BattleRules rules)
        {
            ClearFight();
            _battleId = battleId;
            _usedStim = stim;
            _escrowed = _ante;
            _recBefore = _store.BattleRec(_pick.Seeds[0]);
            ReadSpecies(_pick.Seeds, _pick.Ally);
            _plan = new ModePlan(_def, _pick.Seeds, _pick.Ally, _rivalTeam, _soul,
                string.IsNullOrEmpty(key) ? battleId : key, rules,
                (int)rules >= 4 ? new CardResolver(CardOf) : null)
            {
                Doct = DoctrineUnlocked(_doctrine) ? Doctrines.Of(_doctrine) : null,
                RivalDoct = string.IsNullOrEmpty(_rivalDoct) ? null : Doctrines.Of(_rivalDoct),
                Stim = stim,
            };
            _store.SetPref("arena_last_lead", _pick.Seeds[0]);
            Debug.Log("[ARENA] fight " + battleId + ": " + _def.Key + " " + _plan.TeamLine(0) + " vs " + _plan.TeamLine(1)
                      + ", ante " + _escrowed + (stim != null ? ", stim " + stim : "")
                      + (_plan.Doct != null ? ", doctrine " + _plan.Doct.Key : "") + ", " + rested + " rested, rules " + rules);
            Enter();
        }

        /// <summary>The guided training bout: the guided buddy (else the lead) against the training rival; nothing staked or rested.</summary>
        void EngageTraining()
        {
            ReloadRows();
            _recs.Clear();
            Repick();
            string lead = !string.IsNullOrEmpty(ArenaTraining.Lead) && _rowById.ContainsKey(ArenaTraining.Lead)
                ? ArenaTraining.Lead : (_pick.Seeds.Count > 0 && !_pick.Ally[0] ? _pick.Seeds[0] : null);
            if (lead == null) { Banner("THE TRAINING NEEDS A BUDDY OF YOUR OWN"); Sfx.Play("error", 1f); return; }
            ClearFight();
            _battleId = "T" + Convert.ToString(NowMs(), 16);
            _usedStim = null;
            _escrowed = 0;
            BattleRules rules = NewRules;
            ReadSpecies(new[] { lead }, new[] { false });
            _plan = new ModePlan(ModeDef.Of(Modes.Training), new[] { lead }, null, new[] { TrainingRival }, _soul, _battleId, rules,
                (int)rules >= 4 ? new CardResolver(CardOf) : null);
            Debug.Log("[ARENA] training " + _battleId + ": " + lead + " vs the training rival");
            Enter();
        }

        /// <summary>
        /// Replays a stored battle from its record: the same plan (teams, ids, doctrines, rules and
        /// the record's own sheets) fed its script. spec: a watched room, whose fighters read the
        /// server's sheets. False when the record cannot be rebuilt.
        /// </summary>
        bool StartReplayRow(BattleRow row, bool spec)
        {
            if (row == null || string.IsNullOrEmpty(row.Script)) return false;
            ClearFight();
            BattleRules rules = ReplayPlan.RulesOf(row.Rules);
            try
            {
                _replayRow = row;
                CardResolver resolve = (int)rules >= 4 ? (spec ? new CardResolver(CardOf) : ReplayResolver(row)) : null;
                _plan = ReplayPlan.Build(row.Mode, row.Team, row.RivalTeam, row.Soul,
                    string.IsNullOrEmpty(row.BattleKey) ? row.BattleId : row.BattleKey,
                    row.Doctrine, row.Stim, row.RivalDoctrine, rules, resolve);
            }
            catch (Exception e)
            {
                _replayRow = null;
                Debug.LogError("[ARENA] replay " + row.Id + " cannot be rebuilt: " + e.Message);
                Banner("THAT BATTLE CANNOT BE REPLAYED");
                return false;
            }
            _replaying = true;
            _battleId = row.BattleId;
            _escrowed = 0;
            _usedStim = null;
            Debug.Log("[ARENA] " + (spec ? "spec room " + row.Room : "replay " + row.Id) + ": " + row.Mode + " " + row.Team
                      + " vs " + row.RivalTeam + ", " + row.Script.Length + " decisions, recorded " + row.Result);
            Enter();
            return true;
        }

        /// <summary>
        /// A LIVE duel that both phones arrived at: the room's plan for the stage, a second one
        /// (the shadow) that checks every move before it plays, and the move feed the director
        /// waits on.
        /// </summary>
        void StartLive(MpRoom room)
        {
            ClearFight();
            _live = new LiveRun { Room = room, Side = room.Side, Feed = ScriptFeed.LiveFeed(), Shadow = LivePlan(room) };
            _live.St = _live.Shadow.Begin();
            _plan = LivePlan(room);
            _battleId = room.Battle;
            _escrowed = room.Ante;
            _usedStim = null;
            Debug.Log("[ARENA] LIVE room " + room.Room + ": side " + room.Side + ", " + room.Mode + " "
                      + room.HostLead + " vs " + room.GuestLead + ", ante " + room.Ante);
            Enter();
        }

        /// <summary>At the arena's opening: settles that never reached the Nexus go out, and a battle left open is resolved.</summary>
        async void ResolveAtOpen()
        {
            try
            {
                int unsent = await Nexus.FlushSettles();
                if (this == null) return;
                if (unsent > 0) Debug.LogWarning("[ARENA] " + unsent + " finished battles still wait for the Nexus");
                await ResolveOpenBattle(true);
            }
            catch (NexusException e)
            {
                Debug.LogWarning("[ARENA] the open battle at opening: " + e.Kind + " " + e.Message);
            }
        }

        /// <summary>One resolve run: the open battle settled or returned, then the balance the lobby shows.</summary>
        async Task<bool> ResolveRun(bool leftover)
        {
            bool done = await SettleOpenBattle(leftover);
            if (this != null && _store != null) _ante = ArenaEconomy.Clamp(_ante, _store.Bits);
            return done;
        }

        // The state a finished or abandoned fight leaves behind, cleared before a new one.
        void ClearFight()
        {
            DisposeFight();
            _live = null;
            _replaying = false;
            _replayRow = null;
            _replayVerdict = null;
            _settled = false;
            _endT = 0f;
            _fightT = 0f;
            _confirmForfeit = false;
            _result = null;
            _unlocked = null;
            _log.Clear();
            _resNotes.Clear();
        }

        // Onto the stage: the fighters' clocks, the rig and its director, the fight screen.
        void Enter()
        {
            ReadLives();
            BuildFight();
            _mode = Mode.Fight;
        }
    }
}

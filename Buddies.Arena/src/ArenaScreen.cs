/*
 * Handles the arena screen's end-of-fight and per-frame HUD support: ending replays and training
 * bouts, filling the result card's notes, marking fighters, and caching the text the HUD draws.
 * Each frame, ReplayWatch waits until a replay has a result, its hold time has passed and its end
 * show has played, then EndReplay compares the run with the stored row and switches to
 * Mode.Result. After a recorded fight, CircuitAfter rebuilds _resNotes and finishes with
 * MarksAfter, which adds to the same list. TurnWatch notices when our turn begins and calls
 * MakeEff to fill _eff, which EffChip reads. Styles must run before FitName and the string helpers
 * are used, because it builds the styles they measure with and clears the fit cache.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Buddies.Arena.Director;
using Buddies.Arena.Fighters;
using Buddies.Arena.Kit;
using Buddies.Body;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Data.Circuit;
using Buddies.Habitat.Live;
using Buddies.Net;
using Buddies.Scan;
using Phase = Buddies.Arena.Director.Phase;
using UnityEngine;
using Buddies.UI;
using Buddies.UI.Kit;

namespace Buddies.Arena
{
    /// <summary>
    /// The battle screen. The fight is played from a <see cref="ModePlan"/>; a training bout is
    /// never recorded or sent anywhere.
    /// </summary>
    public sealed partial class ArenaScreen : MonoBehaviour
    {
        /// <summary>
        /// Built by SeasonLines for the season banner and the rival's home-turf line.
        /// </summary>
        string _seasonLine;
        string _turfLine;

        bool _turfFeatured;
        /// <summary>
        /// The rival seed the turf line was last built for. SeasonLines rebuilds when this differs
        /// from _rivalSeed.
        /// </summary>
        string _turfFor;

        /// <summary>
        /// Set by SortieRefusal: true only when the last check found the buddy away on a sortie.
        /// </summary>
        bool _refusalSortie;

        string _demoMode;
        bool _demoReplay;
        bool _demoReplayed;

        string _devOpen;
        string _devShow;
        string _devModeKey;
        bool _devShown;

        string _demoKind;

        string _devKind;

        bool _devHoldResult;

        float _liveDemoT;

        bool _demoUlt;

        bool _devSpecies;

        int _demoTurnSeen, _demoLogSeen;

        int _tFrames;
        int _tpP, _tpM, _tpL, _tpD;
        float _tSum, _tWorst;

        bool _confirmForfeit;
        bool _picker;
        float _pickY, _pickMax;
        bool _pickDragged;
        float _pickDownY;
        /// <summary>
        /// Seconds since the result card opened. DrawTrainingResult uses it for the title's punch,
        /// which lasts 0.35 s.
        /// </summary>
        float _resultT;
        bool _ultWasReady;

        GUIStyle _sName, _sNameR, _sSmall, _sTiny, _sTinyC, _sTinyR;
        GUIStyle _sMid, _sMid11, _sMid10, _sMidC, _sMidCW;
        GUIStyle _sBig, _sBigC, _sHuge, _sBtnLbl, _sDim, _sDimC, _sRule, _sHero, _sBal;

        float _resAimT;
        BattleRow _jackFor;
        /// <summary>
        /// Space kept at the bottom of a result card for its exit button: the button starts HeroH *
        /// s above the card's bottom and is 44 * s tall, leaving an 8 * s margin.
        /// </summary>
        const float HeroH = 52f;
        BattleRow _rcFor;
        BattleRecRow _rcRecFor;
        Doctrine _rcUnlFor;
        int _rcLv0, _rcLv1;
        string _resTitle;
        string _resLine;
        BattleRow _resFor;
        string _notesLine;
        string _whoFor;
        Owner _owner;
        Vector2 _g0;
        Vector2 _gLast;
        float _gT0;
        float _pinchD;
        bool _gMoved;
        bool _decksSheet;
        bool _doctrineSheet;
        int _pickSlot;
        string _refusal;
        string _refusalLine;
        string _refusalName;
        long _refusalLeft;
        float _stepHeld;
        float _stepNext;
        int _stepDir;
        float _delArmT;
        TouchScreenKeyboard _kb;
        int _pickVer;
        int _bitsNow;
        List<ArenaDeckRow> _decksList;

        const float ZonePad = 8f;
        const float ZoneHead = 26f;
        const string ZoneMine = "YOUR SIDE";
        const string ZoneRival = "THE RIVAL";
        float _zoneMineW, _zoneRivalW;

        ModeDef _ruleFor;
        bool _ruleWon;
        string _ruleS;
        GUIStyle _ruleSt;
        float _ruleH;
        string _hintS;
        Doctrine _chipFor;
        string _chipS;
        bool _engDuel;
        float _engW;
        string _engWOf;
        int _docPage;

        const string KDuel = "duel";
        const string KLive = "live";
        const string KSpec = "spec";
        const float LiveTurnSec = 30f;
        const float LiveStaleSec = 45f;
        const float LiveGateSec = 25f;
        const float FindSec = 60f;

        int _mineAfter;
        DuelTicket _duel;
        bool _duelBusy;
        DefenseInfo _defense;
        bool _defBusy;
        string _refNote;
        bool _ladderSheet;
        bool _ladderBusy;
        LadderInfo _ladder;
        Mp _mp;
        float _mpT;
        float _mpPollT;
        long _mpQueue;
        MpRoom _mpRoom;
        bool _mpBusy;
        MpRoom _spec;
        const float HiddenPlateH = 70f;
        Task<bool> _resolving;

        bool _compare;
        bool _bench;
        Entity _cmpA, _cmpB;
        string _cmpNameA, _cmpNameB;
        string _cmpSubA, _cmpSubB;
        string _cmpResA, _cmpResB;
        string _cmpWeakA, _cmpWeakB;
        string _cmpPasA, _cmpPasB;
        bool _planEvo;
        bool _sheetsBusy;
        int _aftWounds;

        const uint PART_SALT = 762439083u;
        const string ORIENT_PREF = "arena_orient";

        bool _following;
        bool _gravOk;
        float _followCheck;
        bool _locked;
        Mode _mode;
        ArchiveStore _store;
        string _soul;
        ValeAssets _assets;
        PartsKit _kit;
        WarDressKit _dressKit;
        BuddyTuneFile _tune;
        MoveTune _moves;
        BuddyStills _stills;
        bool _deckLock;
        bool _wagerLock;
        string _stim;
        string _doctrine;
        long _rivalMs;
        uint _nonce;
        string _rivalSeed;
        Entity _rivalE;
        TeamPick.Result _pick;
        float _recsT;
        ArenaRig _rig;
        ArenaRig _scoreRig;
        ModePlan _plan;
        string _battleId;
        int _escrowed;
        /// <summary>
        /// Set once a fight or replay has been settled. ReplayWatch and TrainingEnd return early
        /// while it is true, so each fight ends only once.
        /// </summary>
        bool _settled;
        /// <summary>
        /// Unscaled seconds counted by ReplayWatch, but only after the replay has a result.
        /// </summary>
        float _endT;
        string _usedStim;
        BattleRow _result;
        int _balance;
        BattleRecRow _recBefore;
        BattleRecRow _recAfter;
        Doctrine _unlocked;
        bool _demo;
        int _demoMatches;
        int _balBefore;
        int _season;
        bool _replaying;
        BattleRow _replayRow;
        string _replayVerdict;
        bool _nexusBusy;
        bool _settling;
        bool _demoOnline;
        HashSet<string> _docOpen;
        int _docEarned;
        float _lobbyT;
        float _perfT;
        float _perfWorst;
        float _fightT;
        int _perfN;
        float _perfSum;
        string _banner;
        float _bannerT;

        /// <summary>
        /// A row that is missing or has an empty Script cannot be replayed. A banner is shown and
        /// false is returned, so the caller can fall back.
        /// </summary>
        private bool StartReplay(int id)
        {
            var row = _store.Battle(id);
            if (row == null || string.IsNullOrEmpty(row.Script))
            {
                Banner("THAT BATTLE HAS NO REPLAY");
                return false;
            }
            return StartReplayRow(row, false);
        }

        // Ends a replay once the fight is over and its end show has played; a broken or forfeited
        // replay ends sooner.
        private void ReplayWatch(BattleDirector d)
        {
            // Checked in this order: a broken replay comes before a forfeit, and a forfeit comes
            // before a normal match end.
            if (_settled) return;
            string res = null;
            // Hold times: 2.6 s after a normal end, 0.8 s after divergence, 1 s after a forfeit.
            float hold = 2.6f;
            if (d.ReplayBroken != null)
            {
                res = "diverged";
                hold = 0.8f;
            }
            else if (d.ReplayForfeit)
            {
                res = "forfeit";
                hold = 1f;
            }
            else if (d.MatchResult != -2 && d.Phase == Phase.MatchEnd)
            {
                res = d.MatchResult == 0 ? "won" : d.MatchResult == 1 ? "lost" : "draw";
            }
            if (res == null) return;
            // Unscaled time keeps the hold in real seconds even if the time scale is changed. Both
            // the hold and EndShowDone must be true, so a long end show delays the ending past the
            // hold.
            _endT += Time.unscaledDeltaTime;
            if (_endT > hold && d.EndShowDone) EndReplay(res);
        }

        private void EndReplay(string res)
        {
            // A spectated room ends through SpecEnd instead, and nothing below runs.
            if (_spec != null)
            {
                SpecEnd(res);
                return;
            }
            _settled = true;
            var d = _rig.Dir;
            var row = _replayRow;
            // When the row's Side is 1, its stored result goes through MirrorWord before it is
            // compared with the replayed word.
            string recorded = row.Side == 1 ? MirrorWord(row.Result) : row.Result;
            // IDENTICAL needs all four to match: the same result word, every recorded decision
            // consumed, the same plan detail and the same turn count. Otherwise the verdict is
            // DIVERGED if the replay broke, or DIFFERS.
            bool same = res == recorded && d.Replay.Done && _plan.Detail() == row.Detail && d.TurnsPlayed == row.Turns;
            _replayVerdict = same ? "IDENTICAL" : res == "diverged" ? "DIVERGED" : "DIFFERS";
            string line = "[ARENA] replay " + row.Id + " ended " + res + " -- " + _replayVerdict
                + " (recorded " + row.Result + " " + row.Detail + " " + row.Turns + " turns; replayed "
                + _plan.Detail() + " " + d.TurnsPlayed + " turns, " + d.Replay.Pos + "/" + d.Replay.Count + " decisions"
                + (d.ReplayBroken != null ? "; " + d.ReplayBroken : "") + ")";
            // A matching replay is logged normally. A mismatch is logged as an error, with both
            // runs' details and the decision position.
            if (same) UnityEngine.Debug.Log(line);
            else UnityEngine.Debug.LogError(line);
            _result = row;
            _balance = _store.Bits;
            // The record, earlier record and unlock are cleared, so the card shows no record or
            // unlock changes for a replay.
            _recAfter = null;
            _recBefore = null;
            _unlocked = null;
            _resNotes.Clear();
            _resNotes.Add(_replayVerdict == "IDENTICAL" ? "THE REPLAY PLAYED OUT JUST AS IT DID" : "THE REPLAY DID NOT PLAY OUT THE SAME");
            _resultT = 0f;
            _mode = Mode.Result;
            _compare = false;
            _bench = false;
            // In demo mode, the next demo step is scheduled 4 seconds on.
            if (_demo) _demoNext = 4f;
        }

        private void WatchAgain()
        {
            if (_replayRow == null) return;
            // The id is read before DisposeFight runs, so the restart does not depend on what
            // teardown leaves in _replayRow.
            int id = _replayRow.Id;
            DisposeFight();
            // If the replay cannot restart, the screen returns to the lobby with rows reloaded and
            // the team re-picked.
            if (!StartReplay(id))
            {
                _mode = Mode.Lobby;
                ReloadRows();
                Repick();
            }
        }

        private static string BasicElem(Entity e)
        {
            // Returns null when any link in the chain is missing, instead of throwing.
            if (e == null || e.Moves == null || e.Moves.Basic == null) return null;
            return e.Moves.Basic.Element;
        }

        // The result card's notes: season bonus, feats, completed signal tasks and service marks.
        private void CircuitAfter(string result, Entity rivalLead)
        {
            _resNotes.Clear();
            try
            {
                var now = DateTime.Now;
                // The net gain fed to the earn task. For example, a payout of 120 on an ante of 50
                // gives 70, while a loss with no payout gives a negative number and no earn event.
                int earned = _result.Payout - _result.Ante;
                List<SignalTask> done = null;
                if (result == "won")
                {
                    // A win is reported with the rival lead's basic element and the mode key, so
                    // tasks can match on either.
                    done = _store.TaskEvent("win", now, BasicElem(rivalLead), _plan.Def.Key, 1);
                }
                if (earned > 0)
                {
                    var more = _store.TaskEvent("earn", now, null, null, earned);
                    if (more != null)
                    {
                        // Tasks completed by the earn event are appended to those from the win
                        // event, so both count in one note.
                        if (done == null) done = more;
                        else done.AddRange(more);
                    }
                }
                if (_result.Season > 0 && result == "won") _resNotes.Add("SEASON BONUS +25%");
                string feats = _result.Feats ?? "";
                // Feats are a comma-separated list of flags. Only flags that Commendations.OfFlag
                // turns into a feat add a note.
                foreach (var flag in feats.Split(','))
                {
                    var feat = Commendations.OfFlag(flag);
                    if (feat != null) _resNotes.Add("FEAT  " + feat.Name);
                }
                if (done != null)
                {
                    // A count of 1 gives the singular wording. For example, 3 gives "3 SIGNAL
                    // TASKS COMPLETE".
                    _resNotes.Add(done.Count <= 1 ? "SIGNAL TASK COMPLETE" : done.Count + " SIGNAL TASKS COMPLETE");
                }
                MarksAfter();
                if (feats.Length > 0 || done != null)
                {
                    UnityEngine.Debug.Log("[ARENA] circuit: feats [" + feats + "]"
                        + (done != null ? ", " + done.Count + " task(s) complete" : "")
                        + (_result.Season > 0 ? ", featured turf" : ""));
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("[ARENA] the circuit part failed: " + e);
            }
        }

        private void MarkFighter(FighterView fv, string seed)
        {
            // Nothing is attached without a figure or a seed.
            if (fv == null || fv.Fig == null || string.IsNullOrEmpty(seed)) return;
            try
            {
                int svc = _store.ServiceOf(seed);
                // The service-mark count comes from the store's service value for this seed. The
                // rig's main camera is passed when a rig exists.
                int marks = Buddies.Cards.ServiceMarks.Attach(fv.Fig, seed, svc, _rig != null ? _rig.MainCam : null);
                if (marks > 0)
                {
                    UnityEngine.Debug.Log("[ARENA] service marks x" + marks + " on " + seed.Substring(0, 8) + " (svc " + svc + ")");
                }
                // War dress is sized by the seed's battle-record level and shaped by the entity's
                // form factor and material.
                int lv = _store.BattleRec(seed).Level;
                var e = Ent(seed);
                int dress = WarDress.Attach(fv.Fig, _dressKit, seed, e != null ? e.FormFactor : null, ArenaRig.MaterialOf(e), lv);
                if (dress > 0)
                {
                    UnityEngine.Debug.Log("[ARENA] war dress LV " + lv + " x" + dress + " on " + seed.Substring(0, 8));
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[ARENA] service marks: " + ex.Message);
            }
        }

        private void MarksAfter()
        {
            foreach (var c in _plan.Team[0])
            {
                // Ally fighters are skipped, so only the player's own buddies on side 0 earn
                // marks.
                if (c.Ally) continue;
                int n = ServiceMarkMath.Count(_store.ServiceOf(c.Seed));
                // Only one note is added per fighter, naming the highest mark reached. For
                // example, with 1 mark seen and n = 3, the seen count becomes 3 and the note names
                // Names[2].
                if (n > _store.MarksSeen(c.Seed))
                {
                    _store.SetMarksSeen(c.Seed, n);
                    _resNotes.Add("SERVICE MARK  " + BuddyName.Upper(c.E) + ": " + ServiceMarkMath.Names[n - 1]);
                    UnityEngine.Debug.Log("[ARENA] service mark earned: " + c.Seed.Substring(0, 8) + " " + ServiceMarkMath.Names[n - 1]);
                }
            }
        }

        // The season and home-turf lines, rebuilt when the rival changes or once a minute.
        private void SeasonLines()
        {
            // Returns early while the rival is unchanged and fewer than 60 unscaled seconds have
            // passed since the last build.
            if (_turfFor == _rivalSeed && Time.unscaledTime - _seasonT < 60f) return;
            _turfFor = _rivalSeed;
            _seasonT = Time.unscaledTime;
            var now = DateTime.UtcNow;
            var season = Seasons.At(now);
            int fam = SeasonPay.FeaturedFamily(now);
            // The turf is featured only when the rival's family equals today's featured family.
            // With no rival, it is never featured.
            _turfFeatured = _rivalSeed != null && fam == Turf.FamilyOf(_rivalSeed);
            // Stored one-based: season index 2 gives 3, and 0 means not featured.
            _season = _turfFeatured ? season.Idx + 1 : 0;
            _turfLine = "HOME TURF  " + (_rivalSeed != null ? Turf.NameOf(_rivalSeed) : "?") + (_turfFeatured ? "   *  FEATURED +25%" : "");
            // A DaysLeft of 1 reads " DAY" and other values read " DAYS". A negative featured
            // family shows "?".
            _seasonLine = "SEASON " + (season.Idx + 1) + "  " + season.Title + "  -  " + season.DaysLeft
                + (season.DaysLeft == 1 ? " DAY" : " DAYS") + " LEFT  -  FEATURED " + (fam >= 0 ? Turf.Names[fam] : "?");
        }

        private bool SortieRefusal(string seed, Entity e, long now)
        {
            SortieRow away;
            try
            {
                // If the sortie read fails, the error is logged and the buddy is treated as not
                // away. _refusalSortie is left as it was.
                away = _store.AwayOn(seed, now);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[ARENA] sortie read: " + ex.Message);
                return false;
            }
            if (away == null)
            {
                _refusalSortie = false;
                return false;
            }
            _refusalSortie = true;
            // Clamped at zero, so a sortie that has already ended shows no time left.
            _refusalLeft = Math.Max(0L, away.EndsAt - now);
            _refusalLine = BuddyName.Shown(e.Name ?? "This buddy", seed) + " is committed to a deep signal sortie. The squad returns in "
                + Sorties.HM(_refusalLeft) + ". The deep does not return calls.";
            UnityEngine.Debug.Log("[ARENA] " + _refusalName + " is away on a sortie (" + away.Fam + ", back in " + Sorties.HM(_refusalLeft) + ")");
            return true;
        }

        private void DevStart()
        {
        }

        private void DevSeedSandbox()
        {
        }

        private void DevSheets()
        {
        }

        private void DevTick()
        {
        }

        public static ArenaScreen Live { get; private set; }

        /// <summary>
        /// Indexes MODE_NAMES by the enum's integer value, so that array's order must follow
        /// Mode's.
        /// </summary>
        public string ModeName { get { return MODE_NAMES[(int)_mode]; } }
        public bool PlayerTurn { get { return _mode == Mode.Fight && _rig != null && MyTurn(_rig.Dir); } }

        /// <summary>Your team's current energy, for the HUD's AP bar. 0 outside a fight.</summary>
        public int MyEnergy
        {
            get
            {
                var d = _rig != null ? _rig.Dir : null;
                if (_mode != Mode.Fight || d == null || d.St == null) return 0;
                // Participants is indexed by Mine, the player's side.
                return d.St.Participants[Mine].Energy;
            }
        }

        /// <summary>Whether the chosen move can be afforded -- drives the menu's grey-out.</summary>
        public bool Affordable(int slot)
        {
            var d = _rig != null ? _rig.Dir : null;
            // Outside a fight, without a director state, or with a slot outside SLOTS, every move
            // reads as unaffordable.
            if (_mode != Mode.Fight || d == null || d.St == null || slot < 0 || slot >= SLOTS.Length)
            {
                return false;
            }
            return SmartAi.Affordable(d.St, d.St.Participants[Mine], SLOTS[slot]);
        }

        // The type badge each move will hit with on the rival, precomputed when our turn begins
        // (MakeEff). null is "nothing to say".
        public string EffChip(int slot)
        {
            // Out-of-range slots get null, the same as "nothing to say".
            return slot >= 0 && slot < _eff.Length ? _eff[slot] : null;
        }

        /// <summary>The rival's name in capitals. The result is cached, and the card can ask every
        /// frame while it is open.</summary>
        public string RivalName
        {
            get
            {
                // In a fight or on its result, the rival is the director's entity on the side
                // opposite Mine. In training, it is a fixed seed's entity. Otherwise it is the
                // chosen rival.
                var nm = (_mode == Mode.Fight || _mode == Mode.Result) && _rig != null
                    ? _rig.Dir.E[1 - Mine]
                    : ArenaTraining.Asked
                        ? Ent("e8f9c7a0460c8635e23c2d23bbf17007a0002c15a5640ea26080a83ecc482004")
                        : _rivalE;
                // The upper-case name is rebuilt only when a different entity object is seen; the
                // check is by reference, not by value.
                if (!ReferenceEquals(nm, _rnFor)) { _rnFor = nm; _rnS = BuddyName.Upper(nm); }
                return _rnS;
            }
        }
        Entity _rnFor;

        /// <summary>-2 without a fight, otherwise the director's match result.</summary>
        public int MatchResult { get { return _rig != null ? _rig.Dir.MatchResult : -2; } }

        bool _turnWas;

        /// <summary>Once a frame: when our turn begins, precompute the move badges.</summary>
        private void TurnWatch(BattleDirector d)
        {
            // Badges are built only when our turn begins, not on every frame of it.
            bool t = MyTurn(d);
            if (t && !_turnWas)
            {
                MakeEff(d);
                // The guide is told a turn began, with the number of turns played so far.
                Buddies.UI.Guide.Mark("arena.turn", null, d.TurnsPlayed);
            }
            _turnWas = t;
        }

        private void MakeEff(BattleDirector d)
        {
            int me = Mine;
            var mine = d.E[me];
            var foe = d.E[1 - me];
            for (int i = 0; i < SLOTS.Length; i++)
            {
                var slot = SLOTS[i];
                // Guard and catalyst slots never get a badge, and neither does any slot when our
                // entity is missing.
                var m = mine == null || slot == "guard" || slot == "catalyst"
                    ? null
                    : mine.Moves.Get(slot);
                string tag = null;
                if (m != null && foe != null)
                {
                    double k = SmartAi.AffinityMod(m.Element, foe);
                    // Thresholds: k >= 1.4 gives WEAK, k <= 0.01 gives IMMUNE, and k < 0.9 gives
                    // RESIST. For example, 0.5 gives RESIST, while 1.0 or 1.2 gives no badge.
                    tag = k >= 1.4 ? "WEAK"
                        : k <= 0.01 ? "IMMUNE"
                        : k < 0.9 ? "RESIST" : null;
                }
                // Every slot is written on each call, so a badge from an earlier rival does not
                // persist.
                _eff[i] = tag;
            }
        }

        private void TurnReset()
        {
            // Clearing this lets the next TurnWatch see a fresh turn start and rebuild the badges.
            _turnWas = false;
            for (int i = 0; i < _eff.Length; i++) _eff[i] = null;
        }

        private bool Training { get { return _plan != null && _plan.Training; } }

        private void TrainingEnd(string result)
        {
            if (_settled) return;
            _settled = true;
            var d = _rig != null ? _rig.Dir : null;
            // Finish gets 0 for a win, -1 for a draw and 1 for anything else. The word shown comes
            // from what Finish returns.
            _trainRes = ArenaTraining.Finish(result == "won" ? 0 : result == "draw" ? -1 : 1);
            _trainWord = _trainRes == "won" ? "WON" : _trainRes == "draw" ? "DRAWN" : "LOST";
            _trainLine = BuddyName.Upper(_plan.Team[0][0].E) + " VS " + BuddyName.Upper(_plan.Team[1][0].E);
            UnityEngine.Debug.Log("[ARENA] training " + _battleId + " ended " + result + " (" + _plan.Detail() + ", " + (d != null ? d.TurnsPlayed : 0) + " turns) -- nothing recorded, nothing sent");
            // No escrow is held for a training bout, and nothing is written to the store here.
            _escrowed = 0;
            _resultT = 0f;
            _mode = Mode.Result;
            _compare = false;
            _bench = false;
            Buddies.UI.Guide.Mark("arena.result", _trainRes, 0);
        }

        private void DrawTrainingResult(float x, float w, float top, float bottom, float s, Palette t, bool land)
        {
            bool won = _trainRes == "won", draw = _trainRes == "draw";
            var req = won ? t.Gold : draw ? t.Blue : t.Red;
            float areaH = bottom - top;
            float wantH = 188f * s;
            // In landscape, the card sits on the right, at most 188 * s tall, and is centred
            // vertically in the area. Its width is ResultCardW when the refit flag is on, or half
            // the width less 6 * s otherwise. In portrait, it spans the width at the bottom.
            var card = land
                ? new Rect(x + w - (UiLayout.KB(UiSchema.ArenaResultRefit) ? ResultCardW(w, s) : w * 0.5f - 6f * s), top + (areaH - Mathf.Min(areaH, wantH)) * 0.5f, UiLayout.KB(UiSchema.ArenaResultRefit) ? ResultCardW(w, s) : w * 0.5f - 6f * s, Mathf.Min(areaH, wantH))
                : new Rect(x, bottom - wantH, w, wantH);
            card = UiLayout.Place(UiSchema.ResultCard, card, land ? UiAnchor.Right : UiAnchor.Bottom);
            UIKit.DrawPanel(card, A(t.Surface, 0.95f), req, UiSchema.ResultCard, 16f, 3f, 14f, 3f);
            HudRect(new Rect(0, 0, Screen.width, Screen.height));
            float py = card.y + 8f * s;
            float tp = Mathf.Clamp01(_resultT / 0.35f);
            // The scale rises and falls over 0.35 s. At tp = 0.5 it is 1 + 0.25 * 1 * 0.5 = 1.125,
            // and it is back to 1 at tp = 1.
            float punch = 1f + 0.25f * Mathf.Sin(tp * UnityEngine.Mathf.PI) * (1f - tp);
            var hero = new Rect(card.x + 8f * s, py, card.width - 16f * s, 36f * s);
            var m = GUI.matrix;
            GUIUtility.ScaleAroundPivot(new Vector2(punch, punch), hero.center);
            FitLabel(hero, "TRAINING COMPLETE", _sHuge, req);
            // The saved matrix is restored, so only the title is scaled.
            GUI.matrix = m;
            py += 40f * s;
            FitLabel(new Rect(card.x + 8f * s, py, card.width - 16f * s, 20f * s), _trainLine, _sMidC, t.Ink);
            py += ZoneHead * s;
            Label(new Rect(card.x, py, card.width, 34f * s), _trainWord, _sHuge, req);
            py += 38f * s;
            FitLabel(new Rect(card.x + 8f * s, py, card.width - 16f * s, 16f * s), "A TRAINING BOUT - NOTHING STAKED OR RECORDED", _sTinyC, t.Dim);
            var exit = new Rect(card.x + 8f * s, card.yMax - HeroH * s, card.width - 16f * s, 44f * s);
            if (Buddies.UI.Guide.On) Buddies.UI.Guide.Target("arena.result.exit", exit);
            if (UIKit.FitButton(exit, "EXIT", UIKit.BtnPri)) { Buddies.Scan.Sfx.Play("back", 1f); Leave(); }
        }

        // Styles are built once and held until the scale changes rather than allocated every HUD
        // pass; the text-size setting is folded in at half strength.
        private void Styles(float s)
        {
            // Half strength means a text-size setting of 1.4 gives 1.2.
            float tk = 1f + (UIKit.TextScale - 1f) * 0.5f;
            GUIStyle Mk(GUIStyle b, float px, FontStyle fs, TextAnchor a)
            {
                return new GUIStyle(b)
                {
                    fontSize = Mathf.RoundToInt(Mathf.Max(px, 10.5f) * s * tk), fontStyle = fs, alignment = a,
                    wordWrap = false, clipping = TextClipping.Clip,
                    padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0),
                };
            }

            // Styles are rebuilt only the first time or when the combined scale moves by more than
            // 0.001.
            if (Mathf.Abs(_stFor - s * tk) < 0.001f && _sName != null) return;
            _stFor = s * tk;
            // The per-name fit decision is cached per width, so it is dropped with the styles.
            _fitName.Clear(); _fitW = -1f;

            _sName = Mk(UIKit.Body, 15f, FontStyle.Bold, TextAnchor.MiddleLeft);
            _sNameR = Mk(UIKit.Body, 15f, FontStyle.Bold, TextAnchor.MiddleRight);
            _sSmall = Mk(UIKit.Small, 11f, FontStyle.Normal, TextAnchor.MiddleLeft);
            _sTiny = Mk(UIKit.Small, 9f, FontStyle.Normal, TextAnchor.MiddleLeft);
            _sTinyC = Mk(UIKit.Small, 9f, FontStyle.Normal, TextAnchor.MiddleCenter);
            _sMid = Mk(UIKit.Body, 13f, FontStyle.Bold, TextAnchor.MiddleLeft);
            _sMid11 = Mk(UIKit.Body, 11f, FontStyle.Bold, TextAnchor.MiddleLeft);
            _sMid10 = Mk(UIKit.Body, 10f, FontStyle.Bold, TextAnchor.MiddleLeft);
            _sMidC = Mk(UIKit.Body, 13f, FontStyle.Bold, TextAnchor.MiddleCenter);
            _sBig = Mk(UIKit.H2, 18f, FontStyle.Bold, TextAnchor.MiddleLeft);
            _sBigC = Mk(UIKit.H2, 18f, FontStyle.Bold, TextAnchor.MiddleCenter);
            _sHuge = Mk(UIKit.H1, 30f, FontStyle.Bold, TextAnchor.MiddleCenter);
            _sBtnLbl = Mk(UIKit.Body, 14f, FontStyle.Bold, TextAnchor.MiddleCenter);
            _sDim = Mk(UIKit.Small, 11f, FontStyle.Normal, TextAnchor.MiddleLeft);
            // Mk turns word wrap off, so the wrapped variants switch it back on afterwards.
            _sDim.wordWrap = true;
            _sTinyR = Mk(UIKit.Small, 9f, FontStyle.Normal, TextAnchor.MiddleRight);
            _sMidCW = Mk(UIKit.Body, 13f, FontStyle.Bold, TextAnchor.MiddleCenter);
            _sMidCW.wordWrap = true;
            _sDimC = Mk(UIKit.Small, 11f, FontStyle.Normal, TextAnchor.UpperCenter);
            _sDimC.wordWrap = true;
            _sRule = Mk(UIKit.Body, 12.5f, FontStyle.Normal, TextAnchor.MiddleCenter);
            _sRule.wordWrap = true;
            _sHero = Mk(UIKit.H1, 26f, FontStyle.Bold, TextAnchor.MiddleLeft);
            _sBal = Mk(UIKit.H2, 21f, FontStyle.Bold, TextAnchor.MiddleLeft);
        }

        private static float TextW(GUIStyle st, string t) { return UIKit.Width(t, st); }

        // Per-name fit decision, cached per width, so a name is measured once per resolution
        // rather than several times a frame.
        private GUIStyle FitName(string name, float width)
        {
            // A width change of more than half a pixel drops every cached choice.
            if (Mathf.Abs(_fitW - width) > 0.5f) { _fitName.Clear(); _fitW = width; }
            GUIStyle f;
            if (_fitName.TryGetValue(name, out f)) return f;
            // Tries bold 13, then 11. Bold 10 is returned even if the name still does not fit.
            f = TextW(_sMid, name) <= width ? _sMid : TextW(_sMid11, name) <= width ? _sMid11 : _sMid10;
            // The cache stops growing at 64 names. Later names are measured on every call.
            if (_fitName.Count < 64) _fitName[name] = f;
            return f;
        }

        // Per-frame read-outs: one cached string per side, re-strung only when the value changes
        // (hp/en for each fighter, round, move) instead of concatenating beside every bar,
        // every frame.
        string _roundS;
        string _mvS;
        string HpStr(int side, int hp, int max)
        {
            // Packs both values into one key. For example, 37 of 120 gives 3700120. The key stays
            // distinct while max is below 100000 and both values are non-negative.
            int k = hp * 100000 + max;
            if (_hpK[side] != k) { _hpK[side] = k; _hpS[side] = "HP " + hp + " / " + max; }
            return _hpS[side];
        }
        string EnStr(int side, int en)
        {
            if (_enK[side] != en) { _enK[side] = en; _enS[side] = "EN " + en; }
            return _enS[side];
        }
        string RoundStr(int r)
        {
            if (_roundK != r) { _roundK = r; _roundS = "ROUND " + r; }
            return _roundS;
        }
        string MvStr(int n, int cap)
        {
            // For example, move 3 of 5 gives 3005. The key stays distinct while cap is below 1000.
            int k = n * 1000 + cap;
            if (_mvK != k) { _mvK = k; _mvS = "MOVE " + n + " / " + cap; }
            return _mvS;
        }
        string BadgeStr(string kind, int stacks, int turns)
        {
            // The three fields pack into one key, so no key string is built every frame.
            long k = ((long)kind.GetHashCode() << 16) ^ ((long)stacks << 8) ^ (long)turns;
            string s;
            if (!_badge.TryGetValue(k, out s))
            {
                // A stack count appears only above 1. For example, a kind with 2 stacks and 3
                // turns reads as its short name followed by " x2 3".
                s = StatusShort(kind) + (stacks > 1 ? " x" + stacks : "") + " " + turns;
                // Badge strings stop being cached after 512 keys and are rebuilt on each call.
                if (_badge.Count < 512) _badge[k] = s;
            }
            return s;
        }
        string CostStr(int c)
        {
            string s;
            // Cost and power labels are cached per value, so each number is turned into a string
            // once.
            if (!_costS.TryGetValue(c, out s)) { s = "EN " + c; _costS[c] = s; }
            return s;
        }
        string PwrStr(int c)
        {
            string s;
            if (!_pwrS.TryGetValue(c, out s)) { s = "PWR " + c; _pwrS[c] = s; }
            return s;
        }
    }
}

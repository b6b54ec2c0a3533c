using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Buddies.Cards.Codex;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Net;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using Buddies.UI;
using Buddies.Arena.Director;
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using Buddies.Arena.Kit;

namespace Buddies.Arena
{
    // THE ARENA: the lobby where a team is picked, the fight, the settle that banks it, and the
    // way back out to the archive.
    public sealed partial class ArenaScreen : MonoBehaviour
    {
        float _seasonT = -999f;
        float _demoNext = -1f;
        float _demoLobby = 3f;
        float _devShowT = -1f;
        string _demoTurnMove = "-";
        string _demoTurnSlot = "-";
        string _rnS = "";
        readonly string[] _eff = new string[6];
        string _trainLine = "";
        string _trainWord = "";
        string _trainRes = "";
        float _pickLastY = -1f;
        string _whoMine = "YOURS";
        string _whoRival = "RIVAL";
        readonly float[] _hudLag = { -1f, -1f };
        float _stFor = -1f;
        readonly Dictionary<string, GUIStyle> _fitName = new Dictionary<string, GUIStyle>(32);
        float _fitW = -1f;
        readonly string[] _hpS = new string[2];
        readonly string[] _enS = new string[2];
        readonly int[] _hpK = { -1, -1 };
        readonly int[] _enK = { -1, -1 };
        int _roundK = -1;
        int _mvK = -1;
        readonly Dictionary<long, string> _badge = new Dictionary<long, string>(32);
        readonly Dictionary<int, string> _costS = new Dictionary<int, string>(16);
        readonly Dictionary<int, string> _pwrS = new Dictionary<int, string>(16);
        readonly Dictionary<int, string> _num = new Dictionary<int, string>(256);
        readonly Entity[] _plateE = new Entity[2];
        readonly string[] _plateN = new string[2];
        int _rollBal = int.MinValue;
        string _rollBalS = "";
        long _payK = long.MinValue;
        string _payS = "";
        int _rcBalFor = int.MinValue;
        string _rcRec = "";
        string _rcLv = "";
        string _rcBal = "";
        string _rcUnl = "";
        int _notesFor = -1;
        readonly Dictionary<long, string> _hs = new Dictionary<long, string>(128);
        string _whoMineS = "";
        List<Rect> _hudRects = new List<Rect>(32);
        List<Rect> _hudRectsNext = new List<Rect>(32);
        int _delArm = -1;
        int _renameId = -1;
        string _renameText = "";
        int _slotsVer = -1;
        int _decksN = -1;
        int _cacheFrame = -1;
        float _stimT = -10f;
        readonly int[] _stimN = new int[3];
        readonly string[] _slotLbl = new string[8];
        readonly string[] _slotTag = new string[8];
        float _zoneFor = -1f;
        int _zoneVer = -1;
        readonly GUIStyle[] _modeLblSt = new GUIStyle[8];
        readonly string[] _modeSub = new string[8];
        float _modeFitW = -1f;
        float _modeFitSt = -1f;
        int _modeFitRow = -1;
        int _modeFitVer = -1;
        float _ruleW = -1f;
        float _ruleStFor = -1f;
        int _ruleVer = -1;
        int _hintVer = -1;
        string _deckTitle = "";
        readonly float[] _stimW = new float[3];
        readonly int[] _stimWN = { -1, -1, -1 };
        float _stimWFor = -1f;
        readonly Dictionary<string, CardText> _cardText = new Dictionary<string, CardText>(8);
        int _engVer = -1;
        int _engAnte = -1;
        long _engSec = -1L;
        string _engS = "";
        string _engKind = "";
        float _engWFor = -1f;
        readonly Dictionary<string, PickWords> _pickLine = new Dictionary<string, PickWords>(64);
        string _rivalDoct = "";
        string _duelWhy = "";
        string _defLine = "";
        string _ladderWhy = "";
        readonly List<string> _ladderRows = new List<string>(26);
        readonly List<bool> _ladderMe = new List<bool>(26);
        string _ladderHead = "";
        string _ladderMine = "";
        string _ladderClaim = "";
        string _mpLine = "";
        string _mpKind = "";
        int _mpLeftKey = -2;
        string _mpLeftS = "";
        string _duelTitle = "";
        string _duelLine = "";
        int _cueKey = -1;
        string _cueS = "";
        readonly Dictionary<string, SpOwn> _sp = new Dictionary<string, SpOwn>(8);
        readonly Dictionary<string, FighterLook> _looks = new Dictionary<string, FighterLook>(16);
        readonly Dictionary<string, JObj> _srvSheets = new Dictionary<string, JObj>(8);
        string _srvText = "";
        readonly Dictionary<string, Aft> _aft = new Dictionary<string, Aft>(8);
        string _aftShort = "";
        bool _wantLand = true;
        float _lockCheck = -1f;
        string _msg = "opening the arena...";
        List<EntityRow> _rows = new List<EntityRow>();
        readonly Dictionary<string, EntityRow> _rowById = new Dictionary<string, EntityRow>();
        ModeDef _def = ModeDef.Of("single");
        readonly List<string> _deck = new List<string>(8);
        HashSet<string> _won = new HashSet<string>();
        int _ante = 10;
        string _rivalKind = "daily";
        readonly List<string> _rivalTeam = new List<string>(8);
        readonly Dictionary<string, Entity> _ents = new Dictionary<string, Entity>(64);
        readonly Dictionary<string, BattleRecRow> _recs = new Dictionary<string, BattleRecRow>(64);
        readonly Dictionary<string, float> _life = new Dictionary<string, float>();
        readonly List<string> _log = new List<string>(512);
        readonly List<string> _resNotes = new List<string>(6);
        readonly Fling _pickFling = new Fling();

        static readonly string[] MODE_NAMES = { "Loading", "Lobby", "Fight", "Result" };
        static readonly string[] MOVE_IDS = { "arena.move.basic", "arena.move.heavy", "arena.move.tactical", "arena.move.ultimate", "arena.move.guard", "arena.move.catalyst" };
        static readonly GUIContent _gc = new GUIContent();
        static readonly string[] THINK = { "THINKING.", "THINKING..", "THINKING..." };
        static readonly string[] SLOTS = { "basic", "heavy", "tactical", "ultimate", "guard", "catalyst" };
        static readonly string[] SLOT_LBL = { "BASIC", "HEAVY", "TACTICAL", "ULTIMATE", "GUARD", "CATALYST" };
        static readonly Color PwrInk = new Color(1f, 0.62f, 0.36f);
        static readonly string[] KINDS = { "daily", "random", "mirror" };
        static readonly string[] KIND_LBL = { "DAILY", "RANDOM", "MIRROR" };
        static readonly string[] OKINDS = { "duel", "live", "spec" };
        static readonly string[] OKIND_LBL = { "DUEL", "LIVE", "SPEC" };
        static readonly string[] STAT_LBL = { "HP", "ATK", "DEF", "SPD", "INT", "SPR" };

        // The words one card shows, cached with the level and record they were made for.
        sealed class CardText
        {
            public string Name;
            public string Line;
            public string Aff;
            public string Pas;
            public int Lv = -1;
            public int W = -1;
            public int L = -1;
            public string Rec = "";
        }

        // One picker row's words and their measured width.
        sealed class PickWords
        {
            public bool Res;
            public string T;
            public string Name;
            public string Where = "";
            public float W = -1f;
            public float WFor = -1f;
            public long WhereK = long.MinValue;
        }

        // A live battle in a room: which side is ours, the shadow plan, and the turn bookkeeping.
        sealed class LiveRun
        {
            public MpRoom Room;
            public int Side;
            public ScriptFeed Feed;
            public ModePlan Shadow;
            public BattleState St;
            public int Seq;
            public bool Sending;
            public bool Polling;
            public bool Settling;
            public bool Over;
            public float PollT;
            public float TurnT;
            public int NetFails;
            public int Desyncs;
            public string Violation;
            public bool MyTurn => !Over && St != null && St.CurrentActorIndex == Side;
            public float SettleT = -1f;
            public float ShowWait = -1f;
            public string Moves = "";
            public string LastSum = "";
        }

        // What one engage asked for.
        sealed class EngageArgs
        {
            public string Mode;
            public string Kind;
            public string Doct;
            public string Stim;
            public int Ante;
            public List<string> Team;
            public List<int> Allies;
            public DateTime Day;
            public long Ticket;
        }

        // A spectated fighter's own row, body and look.
        sealed class SpOwn
        {
            public EntityRow Row;
            public Entity Lived;
            public FighterLook Look;
            public float LifeF;
        }

        // The aftermath of one card: turns, hits and move uses.
        sealed class Aft
        {
            public int Turns;
            public readonly List<AftHit> Hits = new List<AftHit>(32);
            public readonly int[] Uses = new int[5];
        }

        // The lobby re-reads the pick at most once a second, and replaces it only when what it
        // would show changes (who is resting, what one slot lacks, or which seeds it chose).
        void LobbyTick()
        {
            // Unscaled time keeps this one-second rhythm steady when the game's time scale is
            // slowed or stopped.
            _lobbyT += Time.unscaledDeltaTime;
            if (_lobbyT < 1f) return;
            _lobbyT = 0f;
            string rest = _pick.Resting;
            int miss = _pick.Missing;
            string seeds = _pick.Seeds != null ? string.Join(",", _pick.Seeds.ToArray()) : "";
            // The records are cleared before the re-pick so that Resting and FormOf read the
            // current battle records, not the ones cached at the last pass.
            _recs.Clear(); // the pick reads the records as they are now
            List<string> res = _rows.Select(r => r.Id).ToList();
            var again = TeamPick.Pick(_def, _deck, res, Resting, FormOf, _soul);
            // The pick is swapped only when something it shows has changed: who rests, what one
            // slot lacks, or the seeds in order. Seeds are compared as one comma-joined string, so
            // the same seeds in a new order count as a change.
            if (again.Resting != rest || again.Missing != miss || string.Join(",", again.Seeds.ToArray()) != seeds)
            {
                _pick = again;
                // Anything keyed on _pickVer rebuilds only when this number moves, so it must move
                // on every real change and on no other.
                _pickVer++; // the same number means THE SAME PICK
                // A mirror rival is scouted again against the new pick.
                if (_rivalKind == "mirror") ScoutRival();
            }
        }

        void Settle(string result)
        {
            // Settling happens once per battle; a second call (a late forfeit, a repeated result)
            // returns here.
            if (_settled) return;
            // Training ends through its own path and returns before _settled is set, so nothing is
            // banked for it.
            if (Training) { TrainingEnd(result); return; }
            _settled = true;
            var dirS = _rig != null ? _rig.Dir : null;
            // Slot [0][0] of each team is its lead: ours on side 0, the rival on side 1.
            var lead = _plan.Team[0][0];
            var opp  = _plan.Team[1][0];
            _result = new BattleRow
            {
                Mode = _def.Key, Lead = lead.Seed, Rival = opp.Seed, RivalName = _def.Survival ? "THE CHAIN" : opp.E.Name, RivalKind = _rivalKind,
                Result = result, Ante = _escrowed, Turns = dirS != null ? dirS.TurnsPlayed : 0,
                PWins = _plan.ScoreMine, RWins = _plan.ScoreRival,
                BattleId = _battleId, Soul = _soul, Team = _plan.TeamLine(0), RivalTeam = _plan.TeamLine(1),
                Detail = _plan.Detail(), Doctrine = _plan.Doct != null ? _plan.Doct.Key : "", Stim = _usedStim ?? "",
                Script = dirS != null ? dirS.Script.ToString() : "", Season = _season,
                Feats = dirS != null ? dirS.Nov.Flags(result, _escrowed, _balBefore, lead.E.Rarity, opp.E.Rarity) : "",
                RivalDoctrine = _rivalDoct ?? "",
                // The plan's own battle id, only when it differs from the one this client holds.
                BattleKey = _plan.BattleId != _battleId ? _plan.BattleId : "", Rules = ReplayPlan.RulesNo(_plan.Rules)
            };
            // A server-kept ledger settles through the referee and returns here. Sheets are not
            // saved, the local record is not written, and AfterSettle is not called on this path.
            if (_store.ServerLedger && (!_demo || _demoOnline)) { SettleRefereed(result, lead.Seed, opp.E); return; }
            SaveSheets(); // a doctrine banked this battle is SAVED now, like any other change
            // A record that fails to write falls back to the stored balance.
            string again;
            // If writing the record throws, the balance is taken from the store's own bits, so the
            // screen still shows a number the store holds.
            try { _balance = _store.RecordBattle(_result, _log, _plan.PerCard(result)); }
            catch (Exception e) { Fail("THE RECORD FAILED", e); _balance = _store.Bits; }
            // The aftermath runs after the record is written. Its note is appended only after
            // AfterSettle has moved the screen to Result.
            again = ApplyAftermath(result);
            AfterSettle(result, lead.Seed, opp.E);
            if (again != null) _resNotes.Add(again);
        }

        // Everything a settled battle (or a refereed one that has now returned) shows: the won
        // modes, the doctrine a first win unlocks, the lead's record, and the result screen.
        void AfterSettle(string result, string leadSeed, Evolution.Pixels.Entity rivalE)
        {
            // The won modes are captured before the store is re-read. A doctrine unlocks only when
            // this mode moves from not won to won in this settle, never on later wins.
            var won0 = _won; // before now: "first win" is an EDGE, not a state
            CircuitAfter(result, rivalE);
            _won = _store.WonModes();
            RefreshDoctrines();
            _unlocked = null;
            if (result == "won" && !won0.Contains(_def.Key) && _won.Contains(_def.Key) && _def.Doctrine != null)
            {
                _unlocked = Doctrines.Of(_def.Doctrine);
                Debug.Log("[ARENA] doctrine unlocked: " + _unlocked.Name + " (the first " + _def.Label + " win)");
            }
            // The records are cleared again so the lobby's next read includes the battle just
            // banked.
            _recs.Clear(); // refresh the records the lobby will show, to include this battle
            _recAfter = _store.BattleRec(leadSeed);
            // The escrow is zeroed once the result is banked, so a later settle or refund cannot
            // count the same stake twice.
            _escrowed = 0;
            _resultT = 0;
            _mode = Mode.Result;
            // Compare and bench are closed because their stat reads belong to the match that just
            // ended.
            _compare = false; _bench = false; // the stat reads belong to the match that was asked about
            if (_demo) { _demoMatches++; _demoNext = 4f; }
            Guide.Mark("arena.result", result == "won" ? "won" : result == "draw" ? "draw" : "lost");
        }

        void Forfeit()
        {
            // After a battle has already settled, a stray forfeit must not settle it again.
            if (_mode != Mode.Fight || _settled) return;
            if (_live != null)
            {
                Debug.Log("[ARENA] LIVE forfeit room " + _live.Room.Room);
                ArenaFeel.On("match-lost", 1);
                LiveForfeitNow(); return;
            }
            // A replay has nothing at stake: forfeiting it just leaves.
            if (_replaying) { Leave(); return; }
            // The script is told of the forfeit before Settle, so the turn count and feats in the
            // record reflect the forfeit.
            if (_rig != null) _rig.Dir.Script.Forfeit();
            // The stage stops with the fight (the result does not tick it): its pops and sparks go
            // with it, as at a match's end, rather than hang frozen over the result.
            if (_rig != null) _rig.Fx.Clear();
            Debug.Log("[ARENA] forfeit " + _battleId);
            ArenaFeel.On("match-lost", 1);
            Settle("forfeit"); // banks the loss
        }

        void Rematch()
        {
            // A doctrine that stakes bits can leave less than the same stake: clamp to the
            // available bits before the next launch.
            if (_store.Bits < _ante) _ante = ArenaEconomy.Clamp(_ante, _store.Bits);
            // An online curated rival is drawn afresh from the lobby instead of reused.
            if (Online && CuratorKind(_rivalKind))
            {
                // The fight is disposed and the lobby rebuilt before a new duel or room is sought,
                // so the old match's state does not carry over.
                ToLobby();
                if (_rivalKind == KDuel) DrawDuel(); else MpFind();
                return;
            }
            Engage();
        }

        void NewRival()
        {
            DisposeFight();
            // These steps cascade. An online curated kind becomes daily, then daily becomes
            // random, which rerolls. Only a kind that is neither ends up being scouted.
            if (Online && CuratorKind(_rivalKind)) _rivalKind = "daily";
            if (_rivalKind == "daily") _rivalKind = "random";
            if (_rivalKind == "random") Reroll(); else ScoutRival();
            ReloadRows();
            _recs.Clear();
            // The pick may have been cached against the LAST fight's rivals' live decks.
            Repick();
            _mode = Mode.Lobby; Score.Moment = null; Score.Lift = 1f; Guide.Mark("arena.lobby");
        }

        void ToLobby()
        {
            DisposeFight();
            ReloadRows();
            // The pick may have been cached against the LAST fight's rivals' live decks.
            _recs.Clear();
            Repick();
            _mode = Mode.Lobby; Score.Moment = null; Score.Lift = 1f; Guide.Mark("arena.lobby");
        }

        void Leave()
        {
            // A fight leaves like a table: you say it, once. Between fights it is just the way out.
            if (_mode == Mode.Fight && !_settled && !_replaying) { _confirmForfeit = true; return; }
            // Leaving a spectated room that has not settled yet ends the watch as "left".
            if (_spec != null && !_settled) SpecEnd("left");
            // A search still in progress is cancelled before the scene is unloaded.
            if (_mp == Mp.Finding) MpCancel(null);
            // A replay that is closed returns to the Replays list.
            if (_replayRow != null && _replayRow.Id > 0) NavRadial.PendingCircuit = "replays";
            DisposeFight();
            // The score moment is this scene's own; the next screen must not inherit it.
            Score.Moment = null; Score.Lift = 1f;
            TurnToPortrait();
            Guide.Mark("arena.exit");
            SceneManager.LoadScene("Archive");
        }

        // Android BACK walks the visible state instead of walking away from the fight.
        void Back()
        {
            // Back closes the innermost layer first: refusal, ladder, search, compare, bench,
            // doctrine, decks, picker, then the forfeit prompt. Only when none of these is open
            // does it act on the fight or leave. Reordering these lines changes which layer one
            // press closes.
            if (_refusal != null) { _refusal = null; return; }
            if (_ladderSheet) { _ladderSheet = false; return; }
            if (_mp == Mp.Finding) { MpCancel("SEARCH CANCELLED - YOUR STAKE IS BACK"); return; }
            if (_compare) { _compare = false; return; }
            if (_bench) { _bench = false; return; }
            if (_doctrineSheet) { _doctrineSheet = false; return; }
            if (_decksSheet) { _decksSheet = false; return; }
            if (_picker) { _picker = false; return; }
            if (_confirmForfeit) { _confirmForfeit = false; return; }
            // During a live fight, Back only raises the forfeit prompt, and only when the guide
            // allows it. It never leaves directly from here.
            if (_mode == Mode.Fight && !_replaying) { if (Guide.Allows("arena.back")) _confirmForfeit = true; return; }
            Leave();
        }

        // The picker's own drag: touch first, else the mouse button, and the wheel scrolls too.
        void PickerDrag()
        {
            // -1 means "not pressed", since screen positions are never negative. Any y at or above
            // zero is a real press.
            float y = -1;
            Touchscreen touch = Touchscreen.current;
            // Touch wins over the mouse. The mouse is read only when no finger is down.
            if (touch != null && touch.primaryTouch.press.isPressed) y = touch.primaryTouch.position.ReadValue().y;
            Mouse m = Mouse.current;
            if (y < 0 && m != null)
            {
                float scr = m.scroll.ReadValue().y;
                // The wheel moves the list by half its delta. For example, a scroll of 120 moves
                // it by 60.
                if (Mathf.Abs(scr) > 0.01f) _pickY -= scr * 0.5f;
                if (m.leftButton.isPressed) y = m.position.ReadValue().y;
            }
            // With nothing pressed, the drag origin is forgotten and the fling coasts the list on
            // its own, within 0 to _pickMax.
            if (y < 0) { _pickLastY = -1f; _pickY = _pickFling.Tick(_pickY, _pickMax, false); return; }
            // The first pressed frame only records where the press began and starts the fling. The
            // list does not move until the next frame.
            if (_pickLastY < 0) { _pickLastY = y; _pickDownY = y; _pickDragged = _pickFling.Down(); return; }
            float prev = _pickY;
            _pickY = Mathf.Clamp(_pickY + (y - _pickLastY), 0, _pickMax);
            _pickLastY = y;
            // Past a finger's wobble: a drag, not a tap on whatever it landed on.
            if (Mathf.Abs(y - _pickDownY) > 12 * UIKit.Scale) _pickDragged = true;
            // Fling velocity is fed only once the press is a drag, so a tap leaves no momentum
            // behind.
            if (_pickDragged) _pickFling.Moved(_pickY - prev, _pickY);
            _pickY = _pickFling.Tick(_pickY, _pickMax, _pickDragged);
        }

        // A pause is not a forfeit: nothing refunds, nothing settles; the line is for diagnostics.
        void OnApplicationPause(bool paused)
        {
            if (paused) Debug.Log("[ARENA] paused " + _mode);
        }

        void OnDestroy()
        {
            // The gravity sensor is disabled on the way out, if one is there and enabled.
            try
            {
                var sensor = GravitySensor.current;
                // The gravity sensor is turned off only if it exists and is on. Any failure is
                // swallowed so the rest of the teardown still runs.
                if (sensor != null && sensor.enabled) InputSystem.DisableDevice(sensor);
            }
            catch { /* best effort */ }
            // The static Live is cleared only when it still points at this screen, so a newer
            // arena is left in place.
            if (Live == this) Live = null;
            CodexSheet.Release();
            DisposeFight();
            // Disposing the store is allowed to fail quietly; the remaining cleanup after it still
            // runs.
            if (_store != null) try { _store.Dispose(); } catch { }
            TurnToPortrait();
            // The sleep timeout goes back to the system setting so the device can sleep again
            // after the arena closes.
            Screen.sleepTimeout = SleepTimeout.SystemSetting; // never leave the whole device awake behind
        }

        // ---------------------------------------------------------------- measurement ---------
        // Frames slower than 50 ms are logged as hitches with the phase, beat and particle load;
        // every five seconds the average fps and the worst frame are logged.
        void Perf(float dt)
        {
            _fightT += dt;
            // The first two seconds of each fight are excluded from both the hitch log and the
            // averages.
            if (_fightT < 2f) return; // skip the first 2s of the fight
            _perfN++; _perfSum += dt;
            _perfWorst = Mathf.Max(_perfWorst, dt);
            // 0.05 s is the 50 ms hitch line. For example, a 0.083 s frame logs as "hitch 83 ms".
            if (dt > 0.05f) Debug.Log("[ARENA] hitch " + Mathf.RoundToInt(dt * 1000) + " ms ("
                + _rig.Dir.Phase + " beat " + _rig.Dir.BeatIndex + "/" + _rig.Dir.BeatCount + " " + (_rig.Dir.LastAction ?? "-")
                + ", particles " + _rig.Fx.P.Live + X2Pools() + ")");

            _perfT += dt;
            if (_perfT >= 5f)
            {
                // The fps is the frame count divided by the summed time. For example, 290 frames
                // over 5.0 s gives 58.0. The Max keeps the divisor from reaching zero.
                Debug.Log("[ARENA] perf " + (_perfN / Mathf.Max(0.001f, _perfSum)).ToString("0.0") + " fps (worst " + Mathf.RoundToInt(_perfWorst * 1000) + " ms)"
                    + " particles " + _rig.Fx.P.Live + " shapes " + _rig.Fx.M.LiveCount + X2Pools()
                    + " " + _rig.Dir.Phase + " " + _def.Key + " round " + _rig.Dir.Round + " mv " + _rig.Dir.MoveCount);
                // All four counters reset together, so each report covers one window of about five
                // seconds.
                _perfT = 0; _perfN = 0; _perfSum = 0; _perfWorst = 0;
            }
        }

        // The second effect pools' load, or nothing when there are none.
        string X2Pools()
        {
            var x = _rig != null ? _rig.Fx.X2 : null;
            // An empty string is returned when there is no rig or no second pool, so the log lines
            // above still join cleanly.
            return x != null ? " x2 p " + x.P.Live + " m " + x.M.LiveCount + " l " + x.L.Live + " d " + x.D.LiveCount : "";
        }

        void Banner(string s)
        {
            // A banner stays up for 3.5 s. A new banner replaces the text and restarts the timer.
            _banner = s; _bannerT = 3.5f;
            Debug.Log("[ARENA] banner: " + s); // keep mirroring to logcat for CI/regression runs
        }
    }
}

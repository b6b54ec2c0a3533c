using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Buddies.Arena.Director;
using Buddies.Arena.Fighters;
using Buddies.Arena.Kit;
using Buddies.Body;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using Buddies.Data;
using Buddies.Habitat.Live;
using Buddies.Scan;
using Buddies.Net;
using Buddies.UI;
using Debug = UnityEngine.Debug;
using Palette = Buddies.UI.Palette;

namespace Buddies.Arena
{
    // The arena scene: the lobby, the bout and everything around it.
    public sealed partial class ArenaScreen : MonoBehaviour
    {
        // ---- the screen turns with the phone ----
        // With the system auto-rotate lock off, the arena follows the phone: once the physical
        // posture agrees with the side we want (or says nothing), autorotation takes over and
        // the side it lands on is remembered. With the lock on, the screen holds the wanted
        // side and the floating TURN key is the only way to change it.
        private void TurnTick()
        {
            float dt = Time.unscaledDeltaTime;
            _lockCheck -= dt;
            if (_lockCheck <= 0f)
            {
                // The lock setting is polled every two seconds of unscaled time, so a paused
                // timescale still lets it update.
                _lockCheck = 2f;
                bool was = _locked;
                _locked = RotationLocked();
                if (was != _locked)
                    Debug.Log("[ARENA] auto-rotate " + (_locked
                             ? "LOCKED (the TURN key only)"
                             : "on (the arena follows the phone)"));
            }
            if (_locked)
            {
                if (_following)
                {
                    // Taking the lock ends following and pins the screen to the last wanted side.
                    _following = false;
                    Screen.orientation = _wantLand ? ScreenOrientation.LandscapeLeft : ScreenOrientation.Portrait;
                }
                return;
            }
            if (!_following)
            {
                _followCheck -= dt;
                if (_followCheck > 0f) return;
                int phys = Physical();
                // Following starts only once the posture agrees with the wanted side or says
                // nothing, so the screen never flips straight away to the other side.
                if (phys == 0 || (phys == 2) == _wantLand)
                {
                    _following = true;
                    Screen.autorotateToPortrait = true;
                    // Upside-down portrait is left out, so autorotation settles on portrait or one
                    // of the two landscape sides.
                    Screen.autorotateToPortraitUpsideDown = false;
                    Screen.autorotateToLandscapeLeft = true;
                    Screen.autorotateToLandscapeRight = true;
                    Screen.orientation = ScreenOrientation.AutoRotation;
                    Debug.Log("[ARENA] following the phone (" + (_wantLand ? "landscape" : "portrait") + " now)");
                    return;
                }
                // When the posture disagrees, it is checked again four times a second, not on
                // every frame.
                _followCheck = .25f;
                return;
            }
            // we follow the phone: whatever side autorotation landed on becomes the wanted one
            bool land = Screen.width > Screen.height;
            // The side autorotation chose is saved, so the next opening starts on it.
            if (land != _wantLand) { _wantLand = land;
                PlayerPrefs.SetString(ORIENT_PREF, land ? "land" : "port");
                Debug.Log("[ARENA] the phone turned the arena " + (land ? "landscape" : "portrait")); }
        }

        // 1 = the phone is held upright, 2 = lying on its side, 0 = the signal is too ambiguous
        // to trust (face-up / face-down on a table gives no axis to turn to).
        private int Physical()
        {
            // A zero answer means following can still start, because zero never blocks it.
            if (!_gravOk) return 0;
            try
            {
                // GravitySensor isn't enabled by default
                var gs = UnityEngine.InputSystem.GravitySensor.current;
                if (gs == null || !gs.enabled) return 0;
                Vector3 g = gs.gravity.ReadValue();
                float ax = Mathf.Abs(g.x), ay = Mathf.Abs(g.y);
                // gravity lying in the screen plane decides it; a tilt toward or away from the
                // screen (the device flat-ish) says nothing
                if (Mathf.Abs(g.z) > Mathf.Max(ax, ay) * 1.4f) return 0;
                // The 1.15 margin keeps near-diagonal readings at 0, so the screen only follows a
                // clear upright or sideways hold. Example: x 0.7, y 0.65 gives 0.7 > 0.7475 false
                // and 0.65 > 0.805 false, so 0.
                return ax > ay * 1.15f ? 2 : ay > ax * 1.15f ? 1 : 0;
            }
            catch { return 0; }
        }

        // Does the system auto-rotate setting hold the screen? This build never reports a lock.
        private static bool RotationLocked() => false;

        // Back to portrait only.
        private static void TurnToPortrait()
        {
            Screen.autorotateToPortrait = true;
            Screen.autorotateToLandscapeLeft = false;
            Screen.autorotateToLandscapeRight = false;
            Screen.autorotateToPortraitUpsideDown = false;
            Screen.orientation = ScreenOrientation.Portrait;
        }

        // ---- the floating TURN KEY ----
        // One tap = one turn; gold while the system rotation lock is on.
        private bool TurnKey(Rect r, Palette P)
        {
            bool tap = UIKit.Button(r, "", UIKit.Btn);
            if (Event.current.type == EventType.Repaint)
                UIKit.DrawPix(r, "rotate", _locked ? P.Gold : P.Ink, .62f);
            if (tap) Turn();
            return tap;
        }

        private IEnumerator Start()
        {
            Live = this;
            Application.targetFrameRate = 60;
            useGUILayout = UiPerf.Legacy;
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            TurnOpen();
            if (FindAnyObjectByType<AudioListener>() == null)
                gameObject.AddComponent<AudioListener>();
            DevStart();

            try
            {
                // The demo without online play uses a separate sandbox slot; every other run opens
                // the active slot.
                _store = new ArchiveStore(Application.persistentDataPath, _demo && !_demoOnline ? "sandbox-arena" : ArchiveSlot.Active)
                         { Log = m => Debug.Log(m) };
                Debug.Log("[ARENA] store " + _store.Slot + " (" + Path.GetFileName(_store.Path) + ")"
                         + (_store.IsSandbox ? " SANDBOX" : "")
                         + (_store.IsOnline ? " ONLINE (" + Nexus.Target + ")" : ""));
                // The demo never writes the real save. An online demo is the exception, and
                // only toward a LOCAL nexus.
                bool demoOnlineLocal = _demoOnline && _store.IsOnline && Nexus.Target.IsLocal;
                // Any demo that did not land on a sandbox store, and is not online against a local
                // nexus, stops here before a single write.
                if (_demo && !_store.IsSandbox && !demoOnlineLocal)
                { _msg = "THE DEMO REFUSED: not a sandbox store (BD-69 / BD-111)";
                  Debug.LogError("[ARENA] demo REFUSED: " + _store.Path); yield break; }

                DevSeedSandbox();
                _soul = _store.CuratorSoul();
                ReloadRows();
                _won     = _store.WonModes();
                RefreshDoctrines();   // only completed runs open a mode's doctrine (_won, just above)
            }
            catch (Exception ex) { Fail("THE STORE FAILED", ex); yield break; }

            // An empty archive stops here, because Repick and ScoutRival below need a row for the
            // lead.
            if (_rows.Count == 0)
            { _msg = "THE ARCHIVE IS EMPTY\nrecover a buddy first -- the arena needs a lead"; yield break; }

            _msg = "loading the arena...";
            yield return ValeAssets.Load(a => _assets = a);
            // Each stage that fails leaves its message on screen and stops Start, so the lobby is
            // never entered half-loaded.
            if (_assets == null || _assets.Kits == null || _assets.Kits.Vale == null)
            { _msg = "THE ARENA CONTENT DID NOT LOAD"; yield break; }

            _msg = "waking the fighters...";
            yield return PartsKit.Load(k => _kit = k);
            yield return WarDressKit.Load(k => _dressKit = k);
            if (_kit == null || !_kit.Ok)
            { _msg = "THE BUDDY KIT DID NOT LOAD"; yield break; }
            _tune  = BuddyTuneFile.LoadBaked();
            _moves = LoadMoves();

            _stills = gameObject.AddComponent<BuddyStills>();
            _stills.Init(_kit, _tune);
            _stills.LifeOf  = StillLife;
            _stills.LookKey = StillKey;
            ArenaFeel.Prewarm();

            LoadPrefs();
            // A replay-from screen hands over its lead through this pref; it is cleared first, so
            // it seats the lead only once.
            string rewind = _store.Pref("arena_lead", "");   // replay-from handoff
            if (!string.IsNullOrEmpty(rewind))
            {
                _store.SetPref("arena_lead", "");
                if (_rowById.ContainsKey(rewind)) SetLead(rewind);
            }
            // Training runs after the handoff, so a guided buddy replaces any handed-over lead.
            if (ArenaTraining.Asked && !string.IsNullOrEmpty(ArenaTraining.Lead) && _rowById.ContainsKey(ArenaTraining.Lead))
                SetLead(ArenaTraining.Lead);   // a training run fields the guided buddy
            _rivalMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The nonce is the low 31 bits of the clock at opening; Reroll raises it by one for
            // each fresh random draw.
            _nonce   = (uint)(_rivalMs & 0x7fffffff);
            Repick();
            if (Online)
            {
                LoadDefense();
                if (_rivalKind == KDuel) DrawDuel();
            }
            if (Online && Nexus.Ready) ResolveAtOpen();

            // Both are reset before the lobby shows, so a moment left over from an earlier fight
            // does not carry into this sitting.
            Score.Moment = null; Score.Lift = 1f;   // a fresh sitting starts without combat ceremony
            _msg = "";

            // the REPLAY loop: re-enter the bout we just saw
            string rerun = _store.Pref("arena_replay", "");
            if (!string.IsNullOrEmpty(rerun))
            {
                _store.SetPref("arena_replay", "");
                // A replay row that does not parse, or any training run, falls through to the
                // lobby.
                if (int.TryParse(rerun, out int rowId)
                    && !ArenaTraining.Asked && StartReplay(rowId)) yield break;
            }
            _mode = Mode.Lobby;
            Guide.Mark("arena.lobby");
            Debug.Log("[ARENA] lobby: mode " + _def.Key + ", deck " + _deck.Count
                     + ", fielded " + _pick.Seeds.Count
                     + (_pick.Resting != null ? " (a card rests)" : "")
                     + ", won modes " + _won.Count
                     + ", stims " + string.Join("/", Stims.All.Select(k => _store.StimCount(k).ToString()).ToArray()));
            if (_demo) _demoNext = _demoLobby;
        }

        // ---------- helpers ----------
        private static int Fnv(string s) { unchecked { uint h = 2166136261u; foreach (char c in s) { h ^= c; h *= 16777619u; } return (int)(h & 0x7fffffff); } }
        private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        private void Fail(string what, Exception ex) { _msg = $"{what}: {ex.GetType().Name}: {ex.Message}"; Debug.LogError("[ARENA] " + what + " " + ex); }

        private void ReloadRows()
        {
            var off = _store.OffShelfSeeds();
            // Off-shelf rows are dropped, and the rest are ordered by when they were added, so the
            // list order stays stable between runs.
            _rows = _store.All().Where(r => !off.Contains(r.Id)).OrderBy(r => r.AddedAt).ToList();
            _rowById.Clear();
            foreach (var r in _rows) _rowById[r.Id] = r;
        }

        // saved choices -> the current picture (clamped -- archives change between runs)
        private void LoadPrefs()
        {
            _def = ModeDef.Of(_store.Pref("arena_mode", "single"));
            _deck.Clear();
            foreach (var s in _store.Pref("arena_deck", "").Split(','))
                if (_rowById.ContainsKey(s) && !_deck.Contains(s) && _deck.Count < 8) _deck.Add(s);
            if (_deck.Count == 0)                 // a saved deck that emptied out -> the last lead
            {
                string lead = _store.Pref("arena_last_lead", "");
                if (_rowById.ContainsKey(lead)) _deck.Add(lead);
            }
            _deckLock  = _store.Pref("arena_deck_lock", "0") == "1";
            _wagerLock = _store.Pref("arena_wager_lock", "0") == "1";
            _stim = _store.Pref("arena_stim", "");
            if (!Stims.Known(_stim) || _store.StimCount(_stim) <= 0) _stim = null;
            _doctrine = _store.Pref("arena_doctrine", "");
            if (!DoctrineUnlocked(_doctrine)) _doctrine = null;
            _rivalKind = _store.Pref("arena_rival_kind", "daily");
            if (_rivalKind != "daily" && _rivalKind != "random" && _rivalKind != "mirror"
                && !(Online && CuratorKind(_rivalKind))) _rivalKind = "daily";
            // One-card rival kinds hold only in the single and blitz modes.
            if (OneCardKind(_rivalKind) && _def.Key != "single" && _def.Key != "blitz") _rivalKind = "daily";
            int.TryParse(_store.Pref("arena_ante", "10"), out _ante);
            // The saved ante is clamped to the current balance, and 10 is the default when nothing
            // is saved.
            _ante = ArenaEconomy.Clamp(_ante, _store.Bits);
        }

        private void RefreshDoctrines()
        {
            _docOpen = new HashSet<string>();
            _docEarned = 0;
            if (_store == null) return;
            var owned = new HashSet<string>(_store.OwnedPieces());
            // A mode's doctrine opens with its first completed run (_won); the others open when
            // they are free or owned.
            foreach (var d in Doctrines.All)
                if (d.UnlockMode != null ? _won.Contains(d.UnlockMode)
                        : Buddies.Data.Market.Wardrobe.IsFree("doctrine:" + d.Key) || owned.Contains("doctrine:" + d.Key))
                { _docOpen.Add(d.Key); _docEarned++; }
        }
        private bool DoctrineUnlocked(string key) { if (key == null) return false; if (_docOpen == null) RefreshDoctrines(); return _docOpen.Contains(key); }

        // pixel body by seed, cached in a small bounded dictionary
        private Entity Ent(string seed)
        {
            if (seed == null) return null;
            // When the cache passes 256 entries it is emptied all at once, not trimmed one by one,
            // so memory stays bounded at the cost of re-building bodies.
            if (!_ents.TryGetValue(seed, out var e)) { e = LobbyEnt(seed); if (_ents.Count > 256) _ents.Clear(); _ents[seed] = e; }
            return e;
        }
        // the SHAPE of a seed (memoised through the body cache above)
        private string FormOf(string seed) { var e = Ent(seed); return e == null ? "" : e.FormFactor; }
        // the arena record of a seed, re-read at most once a second
        private BattleRecRow Rec(string seed)
        {
            // The whole record cache is dropped after a second, so a rest that ends shows up
            // within about a second.
            if (Time.unscaledTime - _recsT > 1f) { _recs.Clear(); _recsT = Time.unscaledTime; }
            if (!_recs.TryGetValue(seed, out var r)) { r = _store.BattleRec(seed); _recs[seed] = r; }
            return r;
        }
        // resting is checked against the local clock, never in the demo
        private bool Resting(string seed) => !_demo && _rowById.ContainsKey(seed)
            && Buddies.Arena.Kit.Fatigue.Resting(Rec(seed).RestUntil, NowMs());
        private long RestLeft(string seed) => Buddies.Arena.Kit.Fatigue.LeftMs(Rec(seed).RestUntil, NowMs());

        // ---------- the lobby displays ----------
        private void SetMode(string key)
        {
            if (!ModeDef.Known(key) || key == _def.Key) return;
            _def = ModeDef.Of(key);
            _store.SetPref("arena_mode", key);
            if (Online) OnlineModeChanged();
            Repick();
        }

        // slot 0 is the lead
        private void SetLead(string seed) => SetDeckSlot(0, seed);

        // put a seed in a SPECIFIC deck slot: the picker's fill menu & drag-drop.
        // Re-seats an existing deck member instead of duplicating it (an exact swap with the
        // slot's occupant). Where the mode takes one of each form, a second of a form is refused.
        private bool SetDeckSlot(int slot, string seed)
        {
            if (!_rowById.ContainsKey(seed)) return false;
            if (_def.OneOfEachForm)
            {
                string form = FormOf(seed);
                // Only the slots inside the mode's cap count, and the target slot is skipped
                // because its occupant is being replaced.
                for (int i = 0; i < _deck.Count && i < _def.Cap; i++)
                    if (i != slot && _deck[i] != seed && FormOf(_deck[i]) == form)
                    { Banner("WAR TAKES ONE OF EACH FORM - YOU FIELD A " + form.ToUpperInvariant());
                      Sfx.Play("error", 1f); return false; }
            }
            int at = _deck.IndexOf(seed);
            if (at >= 0 && at != slot)
            {
                // Swapping keeps the deck free of duplicates and keeps its length.
                if (slot < _deck.Count) { _deck[at] = _deck[slot]; _deck[slot] = seed; }   // re-seat: exact swap
                else { _deck.RemoveAt(at); _deck.Add(seed); }
            }
            else if (at < 0)
            {
                if (slot < _deck.Count) _deck[slot] = seed;
                else if (_deck.Count < 8) _deck.Add(seed);
                else { Banner("THE DECK HOLDS 8 - REMOVE ONE FIRST"); return false; }
            }
            SaveDeck();
            Repick();
            return true;
        }
        private void RemoveDeckSlot(int slot)
        {
            if (slot < 0 || slot >= _deck.Count) return;
            _deck.RemoveAt(slot);
            SaveDeck();
            Repick();
        }
        private void SaveDeck() { _store.SetPref("arena_deck", string.Join(",", _deck.ToArray())); if (_deck.Count > 0) _store.SetPref("arena_last_lead", _deck[0]); }

        // a remembered lineup -> the deck: the seeds still present fill it in order (capped at 8)
        private void LoadDeck(Buddies.Data.ArenaDeckRow d)
        {
            var held = (d.Seeds ?? "").Split(',').Where(s => _rowById.ContainsKey(s))
                .Distinct().Take(8).ToList();
            if (held.Count == 0) { Banner("NONE OF THOSE BUDDIES ARE IN THIS ARCHIVE"); return; }
            // The missing count includes duplicates and any lineup entries past 8, not only seeds
            // that are gone.
            int missing = (d.Seeds ?? "").Split(',').Length - held.Count;
            _deck.Clear(); _deck.AddRange(held);
            SaveDeck();
            Repick();
            Banner("LOADED " + (d.Name ?? "DECK").ToUpperInvariant() + (missing > 0 ? $"  ({missing} no longer here)" : ""));
        }

        private void Repick()
        {
            var all = _rows.Select(r => r.Id).ToList();
            _pick = TeamPick.Pick(_def, _deck, all, Resting, FormOf, _soul);
            _pickVer++;
            ScoutRival();
        }

        private void ScoutRival()
        {
            int cap = _def.Cap;
            _rivalTeam.Clear(); _rivalDoct = "";
            // Offline falls back to the daily rival before the switch, and the fallback kind is
            // then saved.
            if (CuratorKind(_rivalKind) && !Online) _rivalKind = "daily";   // offline can't draw one
            switch (_rivalKind)
            {
                case "mirror":  _rivalTeam.AddRange(_pick.Seeds.Take(cap)); break;
                case "random":  for (int i = 0; i < cap; i++) _rivalTeam.Add(Rivals.RandomSeed(_rivalMs, _nonce, i)); break;
                case KDuel:
                    if (DuelReady)
                    {
                        // a drawn team too thin for the line pads out with Rivals.PadSeed below
                        _rivalTeam.AddRange(_duel.Team.Take(cap));
                        _rivalDoct = _duel.Doctrine;
                        break;
                    }
                    for (int i = 0; i < cap; i++) _rivalTeam.Add(Rivals.DailySeed(_soul, DateTime.Now, i));
                    break;   // no drawn duel yet -> the daily, never a dead end
                default:        for (int i = 0; i < cap; i++) _rivalTeam.Add(Rivals.DailySeed(_soul, DateTime.Now, i)); break;
            }
            DuelWords();
            while (_rivalTeam.Count < cap) _rivalTeam.Add(Rivals.PadSeed(_rivalTeam.Count > 0 ? _rivalTeam[0] : "x", _rivalTeam.Count));
            _rivalSeed = _rivalTeam[0];
            _rivalE = Ent(_rivalSeed);
            _store.SetPref("arena_rival_kind", _rivalKind);
            _whoRival = (_rivalKind == "mirror" ? "MIRROR  " : "RIVAL  ") + (_rivalE.Rarity ?? "").ToUpperInvariant();
        }

        // a fresh rival draw
        private void Reroll() { _rivalMs = NowMs(); _nonce++; ScoutRival(); }

        private float LifeOf(string seed) => _life.TryGetValue(seed, out var f) ? f : .35f;

        // every own fighter's clock: its sim time over its lifespan
        private void ReadLives()
        {
            _life.Clear();
            var sw = Stopwatch.StartNew();
            foreach (var e in _plan.Team[Mine])   // only this device's side needs its clock
                if (!e.Ally && !_life.ContainsKey(e.Seed) && _rowById.TryGetValue(e.Seed, out var row))
                {
                    if (_sp.TryGetValue(e.Seed, out var sp))
                        _life[e.Seed] = Mathf.Max(.02f, Mathf.Min(1f, sp.LifeF));
                    else
                        try { var sim = _store.LoadLife(row); _life[e.Seed] = sim == null ? .35f : (float)System.Math.Max(.02, System.Math.Min(1.0, sim.Clocks.Bio / (double)System.Math.Max(1, sim.Lifespan))); }
                        catch (Exception ex) { Debug.Log("[ARENA] life unreadable (" + ex.Message + ") -- a prime-age look"); }
                }
            Debug.Log("[ARENA] read " + _life.Count + " lives in " + sw.ElapsedMilliseconds + " ms");
        }

        // the sun's height for the backdrop, from the local time of day
        private static double TodNow() { double hh = DateTime.Now.Hour + DateTime.Now.Minute / 60.0;
            // Example: 12:00 gives sin(pi/2) = 1, while 18:00 and 06:00 give 0; night hours come
            // out negative and are clamped to 0.
            return Math.Max(0, Math.Min(1, Math.Sin((hh - 6) / 12.0 * Math.PI))); }

        // ---------- engage: the wager, the fatigue, the one transaction ----------
        private void Engage()
        {
            // a guided training run takes its own path
            if (ArenaTraining.Asked) { EngageTraining(); return; }
            // The rows, records and pick are reloaded so the fatigue and refusals below judge the
            // archive as it is now.
            ReloadRows();
            _recs.Clear();
            Repick();
            if (_pick.Missing > 0)
            { Banner($"NEEDS {_pick.Missing} MORE READY BUDDIES - rest them or change the mode");
              Sfx.Play("error", 1f); return; }
            if (_pick.Resting != null) { ShowRefusal(_pick.Resting); return; }

            int bits = _store.Bits;
            // The balance may have dropped since the lobby was drawn, so the ante is clamped again
            // against it.
            _ante = ArenaEconomy.Clamp(_ante, bits);   // the wager you see is the wager you bet
            _balBefore = bits;
            long now = NowMs();
            // fatigue for the side that FOUGHT -- but not the scripted demo
            var rests = new List<RestSet>();
            // Only the player's own non-ally fighters gain fatigue; Was keeps the old rest-until
            // time.
            if (!_demo)
                for (int i = 0; i < _pick.Seeds.Count; i++)
                    if (!_pick.Ally[i])
                    {
                        var rec = _store.BattleRec(_pick.Seeds[i]);
                        Buddies.Arena.Kit.Fatigue.Apply(now, rec.RestUntil, rec.Fatigue, out int lv, out long ms, out long until);
                        rests.Add(new RestSet { Seed = _pick.Seeds[i], Level = lv, RestMs = ms, RestUntil = until, Was = rec.RestUntil });
                    }
            string stim = _stim != null && _store.StimCount(_stim) > 0 ? _stim : null;
            if (_store.ServerLedger)
            { if (OneCardKind(_rivalKind)) { MpFind(); return; } EngageOnline(stim, rests, now); return; }
            string why = _store.EngageArena(_ante, stim, rests, now);
            if (why != null) { EngageRefused(why); return; }
            // The battle id is an "A" followed by the hex clock in milliseconds; demo runs add the
            // match count.
            StartFight(stim, "A" + Convert.ToString(NowMs(), 16) + (_demo ? "D" + _demoMatches : ""),
                               rests.Count, null, NewRules);
        }

        // The engine's refusal, surfaced
        private void EngageRefused(string why)
        {
            _recs.Clear(); Repick();
            if (why == "resting" && _pick.Resting != null) { ShowRefusal(_pick.Resting); return; }
            Banner(why == "bits" ? "NOT ENOUGH BITS FOR THAT WAGER"
                 : why == "stim" ? "THAT STIM IS SPENT"
                 : "SOMETHING CHANGED - TRY AGAIN");
        }

        // ---------- ONLINE engage ----------
        private void EngageOnline(string stim, List<RestSet> rests, long now)
        {
            if (_nexusBusy) return;
            if (!Nexus.Ready)
            { Banner(Nexus.Banner ?? "THE NEXUS IS NOT CONNECTED - online battles wait for it"); Sfx.Play("error", 1f); return; }
            EngageRefereed(stim, rests, now);
        }

        // the fight's rig, director hooks and the turn feed
        private void BuildFight()
        {
            DisposeFight();
            // Rules 4 and above turn on evolution looks and the aftermath turn hook.
            _planEvo = (int)_plan.Rules >= 4;
            Card la = _plan.Team[0][0], ra = _plan.Team[1][0];
            string theme = Turf.ThemeOf(ra.Seed);
            int field = Fnv(_battleId);
            // The rival's real life is only known when this device plays side 1; otherwise it gets
            // the default 0.35.
            float rivalLife = Mine == 1 ? LifeOf(ra.Seed) : .35f;
            _rig = ArenaRig.Build(transform, gameObject, _assets.Kits, _kit, _tune,
                                  theme, TodNow(), la.E, TraitsFor.Compute(la.Seed), LifeOf(la.Seed),
                                  ra.E, TraitsFor.Compute(ra.Seed), rivalLife, _soul, _plan.BattleId, field, _moves,
                                  _planEvo ? LookOfEntity : (Func<Entity, FighterLook>)null);
            _rig.LifeOf = LifeOf;
            _rig.Dir.TurnPlayed = _planEvo && !_replaying && !Training ? AftermathTurn : (Action<BattleState, BattleState, string>)null;
            MarkFighter(_rig.Dir.F[0], la.Seed); MarkFighter(_rig.Dir.F[1], ra.Seed);
            var swap = _rig.Dir.SwapFighter;
            // The original swap hook is wrapped, so fighters swapped in are marked the same way as
            // the openers.
            _rig.Dir.SwapFighter = (side, e) => { var v = swap(side, e); MarkFighter(v, e.SeedKey); return v; };
            // The kept log stops at 4000 lines; the console still gets every line.
            _rig.Dir.Log = s => { if (_log.Count < 4000) _log.Add(s); Debug.Log(s); };
            _rig.Dir.Viewer = Mine;
            // a device's own verdict is judged against its own fighter
            _rig.Dir.Feel = Mine == 1 ? (e, sd) => ArenaFeel.On(e, sd == 0 || sd == 1 ? 1 - sd : sd) : (Action<string, int>)ArenaFeel.On;
            _rig.Dir.Auto         = _demo && !_replaying && _live == null;   // a PvP turn waits for its chooser
            _rig.Dir.AutoDecide   = _demo && !_replaying && _live == null;
            _rig.Dir.Replay       = _replaying ? new ScriptFeed(_replayRow.Script) : (_live != null ? _live.Feed : null);
            _rig.Dir.Begin(_plan);
            // Setting -1 forces the HUD to read again on the next frame.
            _hudLag[0] = _hudLag[1] = -1f;   // forced read next Update
            _compare = false; _bench = false; TurnReset();
            Guide.Mark("arena.fight");
        }

        // ---------- the movepool tuner ----------
        // The "moves" preset, else the code defaults; a bad preset is refused and logged.
        private static MoveTune LoadMoves()
        {
            string raw = Buddies.Body.PresetStore.Text("moves", out var path);
            if (raw == null) return MoveTune.Defaults();
            var tune = MoveTune.FromJson(raw, out string err);
            if (err != null) Buddies.Body.PresetStore.Fail("moves", path, err);
            else Debug.Log("[ARENA] moves preset '" + (tune.name.Length > 0 ? tune.name : MoveTune.CleanName(path))
                          + "'" + (tune.SameAs(MoveTune.Defaults()) ? " (= the code defaults)" : ""));
            return tune;
        }

        private void DisposeFight()
        {
            if (_rig == null) return;
            try { _rig.Dispose(); }
            catch (Exception e) { Debug.Log("[ARENA] dispose: " + e.Message); }
            _rig = null;
        }

        // ---------- per-frame ----------
        private void Update()
        {
            TurnTick();   // the screen turns with the phone whatever this frame shows
            if (_stills != null) _stills.Pump();
            if (UnityEngine.InputSystem.Keyboard.current != null
                && UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame)
            { if (Buddies.Cards.Codex.CodexSheet.Visible) Buddies.Cards.Codex.CodexSheet.Back(); else Back(); }   // ESC closes the deepest open thing first
            DevTick();
            if (_picker || _decksSheet) PickerDrag();
            if (_mode == Mode.Lobby) { LobbyTick(); MpTick(); }
            if (_mode == Mode.Result) ResultAim(Time.unscaledDeltaTime);
            // This runs before the fight check, so the old moment is dropped even outside a fight.
            if (_rig != _scoreRig) { _scoreRig = _rig; Score.Moment = null; Score.Lift = 1f; }   // a new venue sheds the old moment at once
            if (_mode != Mode.Fight || _rig == null) return;
            ResultAim(0f);
            GestureTick();
            Perf(Time.unscaledDeltaTime);
            _rig.Frame(Studio.Dt(Time.unscaledDeltaTime));
            ArenaFeel.Score(_rig.Dir, _rig.Dir.UltPlaying);
            var dir = _rig.Dir;
            if (Guide.On) TurnWatch(dir);

            // an online duel reads its own end
            if (_live != null) { LiveTick(dir); return; }
            // the replay reader -- the feed runs the script
            if (_replaying) { ReplayWatch(dir); return; }
            // -2 means no result yet; settling waits 2.6 seconds and the end show, and _settled
            // makes it happen once.
            if (dir.MatchResult != -2 && dir.Phase == Director.Phase.MatchEnd && !_settled)
            {
                _endT += Time.unscaledDeltaTime;
                if (_endT > 2.6f && dir.EndShowDone) Settle(dir.MatchResult == 0 ? "won" : dir.MatchResult == 1 ? "lost" : "draw");
            }
        }
    }
}

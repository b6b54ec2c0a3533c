/*
 * Answers questions about the vale screen for outside callers: whether it is ready, who is
 * followed, what that resident thinks or needs, and whether the archive holds an id, with answers
 * cached for half a second. It routes each pointer gesture to the console, the UI or the world. It
 * times frames in dev builds and runs a scripted 66-second hand demo against sandbox archives
 * only. It carries a resident through death, echo, burial and rebirth: OnDied starts an echo clock
 * in _echoT, EchoTick ages and fades it, and RebirthHere replaces the dead resident's view with a
 * fresh one. Several steps look up a resident's view by its run index, so _views is kept in the
 * same order as the run's residents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Buddies.Cards.Life;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;

namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        /// <summary>
        /// Points at the screen that was enabled most recently, so other code can reach it without
        /// a reference.
        /// </summary>
        public static HabitatScreen Live { get; private set; }

        private void OnEnable()
        {
            // The last screen to be enabled wins, even if an older one is still live.
            Live = this;
        }

        private void OnDisable()
        {
            // Clears only when this screen is still the current one, so a newer screen enabled
            // before this one is disabled keeps its reference.
            if (ReferenceEquals(Live, this))
            {
                Live = null;
            }
        }

        /// <summary>
        /// Whether the screen is fully built, shows no message, is not leaving and has been open
        /// long enough to settle.
        /// </summary>
        public bool Ready => _run != null && _stage != null && _hrow != null
                              && string.IsNullOrEmpty(_msg) && !_leaving && _openT >= READY_S;

        /// <summary>How many residents are in the vale (0 before the table is built).</summary>
        public int ResidentCount
        {
            get { return _run == null ? 0 : _run.Residents.Count; }
        }

        /// <summary>v18n: the followed resident's index, -1 when there is no selection.</summary>
        public int FollowedIndex =>
            _run == null || _sel < 0 || _sel >= _run.Residents.Count || _sel >= _views.Count ? -1 : _sel;

        /// <summary>The followed resident's Seed, null when there is no selection.</summary>
        public string FollowedSeed
        {
            get
            {
                // Goes through FollowedIndex, which has already checked the index against both the
                // residents and the views, so the lookup below cannot go out of range.
                int i = FollowedIndex;
                return i < 0 ? null : _run.Residents[i].Seed;
            }
        }

        /// <summary>
        /// The followed resident, or the first resident when none is followed, so the Followed
        /// getters still report on someone without a selection; null only when there is no table or
        /// it is empty.
        /// </summary>
        private Buddies.Habitat.Live.ValeRunner.Resident FocusRes
        {
            get
            {
                if (_run == null || _run.Residents.Count == 0) return null;
                int i = FollowedIndex;
                return i < 0 ? _run.Residents[0] : _run.Residents[i];
            }
        }

        public bool FollowedAsleep
        {
            get
            {
                var r = FocusRes;
                return r != null && Reports.IsAsleep(r.Sim);
            }
        }
        public string FollowedThought
        {
            get
            {
                var r = FocusRes;
                // A dead resident has no thought, and neither has an empty vale.
                if (r == null || !r.Sim.Alive) return null;
                int i = FollowedIndex;
                // the line the screen is showing for the followed resident; else the plain line
                if (!Classic && i >= 0 && _thFor == i && !string.IsNullOrEmpty(_thShown)) return _thShown;
                return Buddies.Habitat.Live.ThoughtWords.Line(r.Sim);
            }
        }
        public string FollowedNeed
        {
            get
            {
                var r = FocusRes;
                // Null both when there is no resident and when the focused one is dead.
                return r == null || !r.Sim.Alive ? null : Buddies.Habitat.Live.ThoughtWords.Need(r.Sim);
            }
        }

        public int NeedHunger
        {
            get
            {
                var r = FocusRes;
                // Reports 0 when there is no resident or it is dead, so callers never see a band
                // for a dead resident.
                return r == null || !r.Sim.Alive ? 0 : Buddies.Habitat.Live.ThoughtWords.HungerBand(r.Sim);
            }
        }

        /// <summary>
        /// The Care value is cast and used as an index, so the order of that enum must match the
        /// order of CARE_IDS.
        /// </summary>
        public string CareStyle => CARE_IDS[(int)Care];

        /// <summary>
        /// Whether the archive holds `id` (a food by its provision id, else a blueprint). Answers
        /// are kept per id for half a second, and while a save is in flight the last answer stands.
        /// </summary>
        public bool SatchelHas(string id)
        {
            if (_store == null || string.IsNullOrEmpty(id)) return false;
            // An id counts as food when Provisions.ById resolves it; any other id is checked as a
            // blueprint below.
            bool food = Buddies.Habitat.Live.Provisions.ById(id) != null;
            if (food && !_store.ServerLedger) return true; // without a server ledger food is unlimited
            // Linear search over the used slots only, with an exact ordinal match; slot stays -1
            // for an id not asked about before.
            int slot = -1;
            for (int i = 0; i < _satN; i++)
            {
                if (string.Equals(_satId[i], id, StringComparison.Ordinal)) { slot = i; break; }
            }
            float now = Time.unscaledTime;
            // A cached answer younger than half a second is returned as is: stored at 10.0 s, a
            // call at 10.3 s reuses it and a call at 10.6 s asks the store again.
            if (slot >= 0 && now - _satT[slot] < 0.5f) return _satVal[slot];
            // While a save runs the store is not queried; an id with no cached answer then reads
            // as not held.
            if (_saveBusy) return slot >= 0 && _satVal[slot];
            bool q;
            try
            {
                // A blueprint must pass IsBlueprintKey before its count is asked, so an unknown id
                // never reaches BlueprintCount.
                q = food ? _store.Inventory(id) > 0 : ArchiveStore.IsBlueprintKey(id) && _store.BlueprintCount(id) > 0;
            }
            catch (Exception e)
            {
                Debug.LogError("[VALE] guide satchel: " + e.Message);
                q = false; // treated as not held
            }
            if (slot < 0)
            {
                // A new id takes the next free slot; once every slot is used, each new id lands in
                // slot 0 and replaces whatever was there.
                slot = _satN < _satId.Length ? _satN++ : 0;
                _satId[slot] = id;
            }
            // Failed lookups are cached too, so a store that throws is asked again only after half
            // a second.
            _satVal[slot] = q;
            _satT[slot] = now;
            return q;
        }

        /// <summary>
        /// Clips `r` to the band between the chrome's top and bottom edges; `r` unchanged when
        /// too little of it would be left.
        /// </summary>
        private UnityEngine.Rect ClearChrome(UnityEngine.Rect r)
        {
            // Example: r from 0 to 800 with chrome edges at 50 and 700 gives the band 50 to 700;
            // the result never reaches past r itself.
            float yMin = Mathf.Max(r.yMin, Buddies.UI.Guide.ChromeTop);
            float yMax = Mathf.Min(r.yMax, Buddies.UI.Guide.ChromeBottom);
            // When less than 60 scaled pixels would be left, the clip would leave too little to
            // use, so r is returned untouched.
            return yMax - yMin < 60f * Buddies.UI.UIKit.Scale ? r : Rect.MinMaxRect(r.xMin, yMin, r.xMax, yMax);
        }

        private void GuideTick()
        {
            // A gap of more than one frame means this tick was skipped; rebasing to the current
            // sheet keeps a change made meanwhile from being marked late as new.
            int f = Time.frameCount;
            if (f - _guideFrame > 1) _guideSheet = _sheet; // no tick on the last frame - rebase
            _guideFrame = f;
            // Only a change of sheet sends a mark, and only the listed sheets have a case, so
            // closing to no sheet sends nothing.
            if (_sheet != _guideSheet)
            {
                _guideSheet = _sheet;
                switch (_sheet)
                {
                    case Sheet.Settings: Buddies.UI.Guide.Mark("vale.sheet", "settings"); break;
                    case Sheet.Roster: Buddies.UI.Guide.Mark("vale.sheet", "roster"); break;
                    case Sheet.Deeds: Buddies.UI.Guide.Mark("vale.sheet", "deeds"); break;
                    case Sheet.Marks: Buddies.UI.Guide.Mark("vale.sheet", "marks"); break;
                    case Sheet.Speak: Buddies.UI.Guide.Mark("vale.tray", "speak"); break;
                    case Sheet.Give: Buddies.UI.Guide.Mark("vale.tray", "give"); break;
                }
            }
            // while the guide wants the buddy, keep its frame on the buddy's name box each frame
            if (string.Equals(Buddies.UI.Guide.WantedId, "vale.buddy", StringComparison.Ordinal))
            {
                GuideBuddyBox();
            }
        }

        /// <summary>
        /// Whether a wheel or pinch at `guiPos` belongs to the world: not while a sheet is open,
        /// and not over the UI, the console canvas or the guide's region.
        /// </summary>
        private bool WheelIsWorld(Vector2 guiPos)
        {
            // An open sheet claims every wheel or pinch, even one over empty world.
            if (AnySheet || InUi(guiPos)) return false;
            // The console canvas only counts while a console is open.
            if (_con != Con.None && _conCanvasVis.Contains(guiPos)) return false;
            if (Buddies.UI.Guide.On && Buddies.UI.Guide.Over(guiPos)) return false;
            return true;
        }

        /// <summary>
        /// v18n: decides once per gesture who owns the pointers - the console, the UI or the world.
        /// Touches are read first; the left mouse button only when no finger is down.
        /// </summary>
        private void GestureOwner()
        {
            // n counts pressed points copied into _ownPts and is capped at its length, so extra
            // fingers are ignored.
            int n = 0;
            var ts = UnityEngine.InputSystem.Touchscreen.current;
            if (ts != null)
            {
                foreach (var t in ts.touches)
                {
                    if (!t.press.isPressed) continue;
                    if (n >= _ownPts.Length) break;
                    Vector2 p = t.position.ReadValue();
                    // The input system measures y from the bottom of the screen; flipping it gives
                    // GUI coordinates, which the Rect checks below use.
                    _ownPts[n++] = new Vector2(p.x, Screen.height - p.y);
                }
            }
                var m = UnityEngine.InputSystem.Mouse.current;
                // The mouse is read only when no finger is down, so a touch device that also
                // reports a mouse does not give a second point.
                if (n == 0 && m != null && m.leftButton.isPressed)
                {
                    Vector2 p = m.position.ReadValue();
                    _ownPts[n++] = new Vector2(p.x, Screen.height - p.y);
                }
            // With nothing pressed the owner is cleared, which is what ends a gesture.
            if (n == 0)
            {
                _own = Own.None;
                return;
            }
            // A gesture keeps the owner it started with.
            if (_own != Own.None) return;
            // in classic mode an open sheet takes every press
            bool cns = false, any = AnySheet && Classic;
            for (int i = 0; i < n; i++)
            {
                // Priority is console, then UI, then world: a press inside the console canvas
                // together with a press over the UI gives Console.
                if (_con != Con.None && _conCanvasVis.Contains(_ownPts[i])) cns = true;
                if (InUi(_ownPts[i])) any = true;
                // v19j (guide): a press over the guide's region belongs to the UI
                if (Buddies.UI.Guide.On && Buddies.UI.Guide.Over(_ownPts[i])) any = true;
            }
            // Outside classic mode, a gesture that hits nothing first closes an open floating
            // sheet or menu, and is then the UI's.
            if (!Classic && !cns && !any && (AnySheet || _moreOpen) && CloseFloating()) _own = Own.Ui;
            else _own = cns ? Own.Console : any ? Own.Ui : Own.World;
        }

        /// <summary>
        /// With the Conditional attribute, calls to this method are removed when BUDDIES_DEV is not
        /// defined, so none of this timing runs in other builds.
        /// </summary>
        [System.Diagnostics.Conditional("BUDDIES_DEV")]
        private void FrameBegin()
        {
            float dt = Time.unscaledDeltaTime;
            int gc = GC.CollectionCount(0);
            // A frame longer than 50 ms counts as a hitch; the _gcPrev check skips it while no
            // earlier frame has been recorded.
            if (_gcPrev >= 0 && dt > 0.05f)
            {
                _hitchN++;
                _hitchMs += dt * 1000d;
                var laps = new StringBuilder();
                double main = 0d;
                // _lapPrev holds the laps of the frame that just ended; all buckets add into main,
                // and only those of at least 1 ms are named in the log.
                for (int i = 0; i < _lapPrev.Length; i++)
                {
                    main += _lapPrev[i];
                    if (_lapPrev[i] >= 1d)
                    {
                        laps.Append(' ').Append(LapNames[i]).Append(' ').Append(_lapPrev[i].ToString("0"));
                    }
                }
                // gc is the gen-0 collection count since the last frame, and shifting the byte
                // count right by 20 gives whole megabytes.
                Debug.Log("[VALE] hitch " + (dt * 1000f).ToString("0") + " ms | main " + main.ToString("0") + " ms:" + laps
                          + " | gc +" + (gc - _gcPrev) + " | save " + (_busyPrev ? "busy" : "idle")
                          + " | heap " + (GC.GetTotalMemory(false) >> 20) + " MB | tick "
                          + (_run != null ? _run.Vale.Tick : -1L));
            }
            _gcPrev = gc;
            _busyPrev = _saveBusy;
            // Copies then clears the laps, so FrameBegin must run once per frame before any Lap,
            // or one frame's time would mix into the next.
            Array.Copy(_lap, _lapPrev, _lap.Length);
            Array.Clear(_lap, 0, _lap.Length);
            // Restarting the stopwatch here makes the first Lap measure from the start of the
            // frame.
            _lapSw.Reset();
            _lapSw.Start();
        }

        [System.Diagnostics.Conditional("BUDDIES_DEV")]
        private void Lap(int i)
        {
            // Adds the time since the last Lap or FrameBegin to bucket i and restarts the clock,
            // so successive laps split the frame without overlap.
            _lap[i] += _lapSw.Elapsed.TotalMilliseconds;
            _lapSw.Reset();
            _lapSw.Start();
        }

        [System.Diagnostics.Conditional("BUDDIES_DEV")]
        private void GuiBegin()
        {
            _guiT0 = Time.realtimeSinceStartupAsDouble;
        }

        [System.Diagnostics.Conditional("BUDDIES_DEV")]
        private void GuiEnd()
        {
            // GUI time goes into bucket 10 using its own clock, apart from the stopwatch the other
            // laps share; _lap must therefore have at least 11 entries.
            _lap[10] += (Time.realtimeSinceStartupAsDouble - _guiT0) * 1000d;
        }

        private string PerfAudit()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            // The first call only starts the window and returns an empty string; later calls
            // report the seconds and hitches since the call before.
            string line = _realPerf0 >= 0d
                ? " real " + (now - _realPerf0).ToString("0.00") + " s hitches " + _hitchN + " (" + _hitchMs.ToString("0") + " ms)"
                : "";
            _realPerf0 = now;
            _hitchN = 0;
            _hitchMs = 0d;
            return line;
        }

        private void HandDemo(float dt)
        {
            // Runs only with the dev flag set, at least one view and a camera; DemoView relies on
            // that non-empty check.
            if (!_devHand || _views.Count == 0 || _cam == null) return;
            // The demo changes residents and saves, so it refuses any store that is not a sandbox
            // and turns itself off with the scripted press released.
            if (!_store.IsSandbox)
            {
                Debug.LogError("[VALE] hand-demo REFUSED: the store is " + Path.GetFileName(_store.Path) + ", not a sandbox");
                _devHand = false;
                _devN = 0;
                Banner("THE SCRIPTED HAND REFUSED: NOT A SANDBOX ARCHIVE");
                return;
            }
            _handDemoT += dt;
            // The script loops every 66 seconds, with time taken from dt on each call.
            float t = _handDemoT % 66f;
            // Phases start at the bounds listed in order; for example, t = 27.5 is past 26 and
            // under 29, so it is phase 5.
            int phase = t < 3f ? 0 : t < LIFT_IN ? 1 : t < GUIDE_ORBIT_MIN ? 2 : t < 20f ? 3 : t < 26f ? 4
                      : t < 29f ? 5 : t < 33f ? 6 : t < 36f ? 7 : t < 43f ? 8 : t < 57f ? 9 : t < 60f ? 10 : 11;
            // True on the first frame of a phase, which the cases use for one-time setup.
            bool entered = phase != _handPhase;
            _handPhase = phase;
            int n = _views.Count;
            switch (phase)
            {
                case 0:
                    if (entered)
                    {
                        _devN = 0;
                        _sheet = Sheet.None;
                        ResetView();
                        Debug.Log("[VALE] hand-demo 0 overview, residents " + n);
                    }
                    break;
                case 1:
                {
                    var v = DemoView(0);
                    if (entered)
                    {
                        Select(0);
                        _devN = 0;
                    }
                    // k is progress through a 7-second span from t = 3; for the first 8 percent of
                    // it (0.56 s) no press is held.
                    float k = (t - 3f) / 7f;
                    if (k < 0.08f)
                    {
                        _devN = 0;
                        break;
                    }
                    Vector3 grip = v.Pos + Vector3.up * 1.2f;
                    // While _g still holds its default, the press stays on the grip point; the
                    // sideways carry only begins once _g has changed.
                    if (_g == default)
                    {
                        _devN = 1;
                        _devP0 = Scr(grip);
                        break;
                    }
                    _radWant = GUIDE_ORBIT_MIN;
                    Vector3 side = _cam.transform.right;
                    // Flattening the camera's right vector keeps the carry horizontal, so it moves
                    // across the ground and not up or down with the camera's tilt.
                    side.y = 0f;
                    side.Normalize();
                    Vector3 carry = grip + side * 6f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((k - LIFT_PH_MIN) / CARE_HOLD_S));
                    _devN = 1;
                    _devP0 = Scr(carry + Vector3.up * 2.896f);
                    // k - dt/7 is last frame's k, so this logs on exactly the one frame that
                    // crosses the midpoint.
                    if (k > 0.5f && k - dt / 7f <= 0.5f)
                    {
                        Debug.Log("[VALE] hand-demo 1 carrying " + v.R.Name + " held " + v.Held + " fright " + v.Fright
                                  + " sim carried " + v.R.Sim.World.Carried + " state " + _g
                                  + " cam " + _cam.transform.position + " tgt " + _tgt);
                    }
                    break;
                }
                case 2:
                    if (entered)
                    {
                        _devN = 0;
                        var v = DemoView(0);
                        Debug.Log("[VALE] hand-demo 2 released " + v.R.Name + " (set down queued)");
                    }
                    break;
                case 3:
                {
                    var v = DemoView(1);
                    if (entered)
                    {
                        _devN = 0;
                        // Math.Min keeps the index in range with fewer residents; with one
                        // resident every phase selects resident 0.
                        Select(Math.Min(1, n - 1));
                        Debug.Log("[VALE] hand-demo 3 select " + v.R.Name + " hunger " + v.R.Sim.Chem[16].ToString("0")
                                  + " asleep " + Reports.IsAsleep(v.R.Sim));
                    }
                    // True only on the frame whose time passes 13.5 s, as last frame's t was still
                    // at or below it; the other timed steps use the same test.
                    if (t > 13.5f && t - dt <= 13.5f)
                    {
                        GiveBegin(v.R, Buddies.Habitat.Live.Provisions.ById("meal"));
                    }
                    if (t > 17.5f && t - dt <= 17.5f)
                    {
                        Debug.Log("[VALE] hand-demo 3 held " + _heldIdx + " gift " + _giftPending
                                  + " offered to " + (_offerTo != null ? _offerTo.Name : "-")
                                  + " reach " + (_offerTo != null ? Reports.Reach(_offerTo.Sim).ToString("0.00") : "-")
                                  + " vale held " + _run.Vale.Held);
                    }
                    break;
                }
                case 4:
                {
                    var v = DemoView(2);
                    if (entered)
                    {
                        // A gift still held from phase 3 is put down at the held point, with its
                        // height read from the terrain at x and -z.
                        if (_giftPending && _heldIdx >= 0)
                        {
                            DropHeld(new Vector3(_heldPoint.x, (float)_terrain.Y(_heldPoint.x, -_heldPoint.z), _heldPoint.z));
                        }
                        _devN = 0;
                        Select(Math.Min(2, n - 1));
                        Debug.Log("[VALE] hand-demo 4 pet " + v.R.Name + " touches before " + v.R.Sim.TouchTotal);
                    }
                    if (t > 21.5f && t - dt <= 21.5f)
                    {
                        // The pet position is read once, so the press stays on the same screen
                        // point from 21.5 to 25.8 s even if the resident moves.
                        _petAt = Scr(v.Pos + Vector3.up * 1.1f);
                    }
                    if (t > 21.5f && t < 25.8f)
                    {
                        _devN = 1;
                        _devP0 = _petAt;
                    }
                    else
                    {
                        _devN = 0;
                    }
                    if (t > 25.9f && t - dt <= 25.9f)
                    {
                        Debug.Log("[VALE] hand-demo 4 pet done, touches " + v.R.Sim.TouchTotal + " verb " + v.Expr.Verb);
                    }
                    break;
                }
                case 5:
                    if (entered)
                    {
                        _devN = 0;
                        var v = DemoView(3);
                        Select(Math.Min(3, n - 1));
                        PraiseOnce(v.R, v);
                        Debug.Log("[VALE] hand-demo 5 praise " + v.R.Name);
                    }
                    break;
                case 6:
                {
                    var v = DemoView(0);
                    if (entered)
                    {
                        Select(0);
                        _sheet = Sheet.Speak;
                        Debug.Log("[VALE] hand-demo 6 speak tray on " + v.R.Name);
                    }
                    if (t > 31f && t - dt <= 31f)
                    {
                        SpeakTo(v.R, v, "hello");
                        Debug.Log("[VALE] hand-demo 6 said hello, heard " + v.R.Sim.HeardTotal);
                    }
                    break;
                }
                case 7:
                    if (entered)
                    {
                        _sheet = Sheet.Give;
                        Debug.Log("[VALE] hand-demo 7 give tray");
                    }
                    break;
                case 8:
                {
                    if (entered)
                    {
                        _sheet = Sheet.None;
                        _sel = -1;
                        _follow = false;
                        // The dispenser steps run only when the run reports one; without it, only
                        // the log line runs.
                        int idx = _run.DispenserIdx();
                        if (idx >= 0)
                        {
                            Vector3 at = _objects.WorldOf(idx);
                            _tgt = at + Vector3.up * 2f;
                            _radWant = 20f;
                            OpenDispenser(Scr(at + Vector3.up * 2f));
                        }
                        Debug.Log("[VALE] hand-demo 8 dispenser idx " + idx);
                    }
                    if (t > 38.5f && t - dt <= 38.5f)
                    {
                        // The dispenser panel is closed before dispensing; the result comes back
                        // later through the callback, not on this frame.
                        _dispOpen = false;
                        _run.Dispense(0, ok =>
                        {
                            if (ok)
                            {
                                _objects.DispenseFx(0);
                                Buddies.Habitat.Live.ValeFeel.Dispense();
                            }
                            Debug.Log("[VALE] hand-demo 8 dispense food " + ok);
                        });
                    }
                    if (t > 40f && t - dt <= 40f)
                    {
                        int idx = _run.DispenserIdx();
                        if (idx >= 0)
                        {
                            // Locked at 40 s and unlocked at 42 s, each logging the lock state the
                            // callback reports.
                            _run.Lock(idx, true, now => Debug.Log("[VALE] hand-demo 8 lock -> locked " + now));
                        }
                    }
                    if (t > 42f && t - dt <= 42f)
                    {
                        int idx = _run.DispenserIdx();
                        if (idx >= 0)
                        {
                            _run.Lock(idx, false, now => Debug.Log("[VALE] hand-demo 8 unlock -> locked " + now));
                        }
                    }
                    break;
                }
                case 9:
                    if (entered)
                    {
                        StartTour();
                        Debug.Log("[VALE] hand-demo 9 tour " + _markNames.Count + " landmarks: " + string.Join(", ", _markNames.ToArray()));
                    }
                    break;
                case 10:
                    if (entered)
                    {
                        _tour = -1;
                        _sheet = Sheet.Marks;
                        Debug.Log("[VALE] hand-demo 10 landmarks sheet");
                    }
                    break;
                case 11:
                    if (entered)
                    {
                        _sheet = Sheet.None;
                        ResetView();
                        _run.Speed = 8d;
                        Debug.Log("[VALE] hand-demo 11 8x");
                    }
                    // Speed over 1.5 means 8x is still on; once it is set back to 1x the test
                    // fails, so this runs once per loop.
                    if (t > 64f && _run.Speed > 1.5)
                    {
                        Debug.Log("[VALE] hand-demo 11 back to 1x, tick " + _run.Vale.Tick);
                        _run.Speed = 1d;
                    }
                    break;
            }
        }

        private Buddies.Habitat.Live.ResidentView DemoView(int i)
        {
            // Clamps to the last view, so a short list reuses its last resident; the list must not
            // be empty.
            return _views[Math.Min(i, _views.Count - 1)];
        }

        private Vector2 Scr(Vector3 w)
        {
            // Drops the depth, keeping only the screen x and y.
            Vector3 s = WorldToScreen(w);
            return new Vector2(s.x, s.y);
        }

        private void DevUpdate(float dt)
        {
        }

        private void DemoColumnEnd(bool now, string what)
        {
            // Acts only when asked now, in column mode, with room to scroll and not yet at the
            // end; once at the end later calls return here, so it logs once.
            if (!now || !_conCol || _conScrollMax <= 0f || _conTextScroll >= _conScrollMax) return;
            _conTextScroll = _conScrollMax;
            Debug.Log("[VALE] v16-demo " + what + " column scrolled to its end (" + _conScrollMax.ToString("0") + " px under the view)");
        }

        private void DemoV16(float dt)
        {
        }

        private static bool Crossed(float t, float mark, float dt)
        {
            // True on the frame t reaches the mark: with mark 5, t 5.01 and dt 0.02 it fires; the
            // next frame, at 5.03, it does not.
            return t >= mark && t - dt < mark;
        }

        private void DemoB8(float dt)
        {
        }

        private void DevB8Gui(float x, float w, float bottom)
        {
        }

        private void DevB8Close()
        {
        }

        private void DemoAct(float dt)
        {
        }

        private static string MoodMix(Buddies.Habitat.Live.ValeActor actor)
        {
            var sb = new StringBuilder();
            // Walks all 21 moods and lists those weighing 0.05 or more, as name:0.00 with the
            // mood. prefix cut off; returns "-" when none qualify.
            for (int m = 0; m < 21; m++)
            {
                float w = actor.MoodWeight(m);
                if (w < 0.05f) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(Buddies.Habitat.Live.ValeActor.MoodName(m).Replace("mood.", "")).Append(':').Append(w.ToString("0.00"));
            }
            return sb.Length > 0 ? sb.ToString() : "-";
        }

        private void DevCraftStart()
        {
        }

        private string DevCraftSlot()
        {
            return null;
        }

        private void DevCraftSeed(ArchiveStore store)
        {
        }

        private void DemoCraft(float dt)
        {
        }

        private void DevHearthStart()
        {
        }

        private string DevHearthSlot()
        {
            return null;
        }

        private void DevHearthSeed(ArchiveStore store)
        {
        }

        private void DevHearthOpen()
        {
        }

        private void DemoHearth(float dt)
        {
        }

        private void DemoLook(float dt)
        {
        }

        private void DevPlayStart()
        {
        }

        private string DevPlaySlot()
        {
            return null;
        }

        private void DevPlaySeed(ArchiveStore store)
        {
        }

        private void DemoPlay(float dt)
        {
            DemoLook(dt);
        }

        private void DevWildsStart()
        {
        }

        private string DevWildsSlot()
        {
            return null;
        }

        private void DevWildsSeed(ArchiveStore store)
        {
        }

        private void WildsDevTheme()
        {
        }

        private void DemoWilds(float dt)
        {
        }

        private void OnDied(Buddies.Habitat.Live.ValeRunner.Resident r)
        {
            string cause = Buddies.Body.DeathWords.Plain(r.Sim.DeathCause);
            // Shows the cause in capitals in the banner, then hands the body over with BodyDied.
            Banner("THE LIFE OF " + r.ShownUpper + " HAS ENDED - " + cause.ToUpperInvariant());
            Buddies.Habitat.Live.ValeFeel.Death();
            BodyDied(r);
            // Starts the echo clock that EchoTick ages and EchoGone reads; a resident with no
            // entry counts as gone.
            _echoT[r] = 0f;
            int i = _run.IndexOf(r);
            // The view is found by the resident's run index, so a resident with no matching view
            // gets the banner but no pulse or bubble.
            if (i >= 0 && i < _views.Count)
            {
                var v = _views[i];
                _fx.Pulse(v.Pos, EchoCol(r, 0.55f), 0.4f, 6.5f, BUB_LIFE, 0.75f);
                Bubble(v, "a memorial to the one life it lived", BubbleDim);
            }
            // A console open on this resident is closed, so it does not go on showing a life that
            // has ended.
            if (_con != Con.None && ReferenceEquals(_conR, r))
            {
                CloseConsole();
            }
            Save("death", false);
        }

        private static Color EchoCol(Buddies.Habitat.Live.ValeRunner.Resident r, float light)
        {
            // Hue in degrees is scaled to 0 to 1 for Hsl; saturation is fixed and only the
            // lightness changes between callers.
            return ThreeCol.Hsl(r.T.hue / 360d, 0.45, light);
        }

        private bool EchoGone(Buddies.Habitat.Live.ValeRunner.Resident r)
        {
            // In species mode an echo never counts as gone.
            if (_run != null && _run.Species) return false;
            float age;
            // A resident with no echo entry counts as gone, and so does one whose echo is 26.6 s
            // old or more.
            return !_echoT.TryGetValue(r, out age) || age >= 26.6f;
        }

        private void EchoTick(float dt)
        {
            if (_echoT.Count == 0) return;
            // The keys are copied first because the loop writes and removes entries, which would
            // break a live enumeration of the dictionary.
            _echoKeys.Clear();
            foreach (var r in _echoT.Keys)
            {
                _echoKeys.Add(r);
            }
            _echoMoteT += dt;
            // One mote timer serves every echo, so at most one round of motes goes out every 0.42
            // s.
            bool mote = _echoMoteT > 0.42f;
            if (mote) _echoMoteT = 0f;
            bool faded = false;
            foreach (var r in _echoKeys)
            {
                float age = _echoT[r] + dt;
                _echoT[r] = age;
                int i = _run.IndexOf(r);
                // An echo whose resident has left the run or has no view is dropped.
                if (i < 0 || i >= _views.Count)
                {
                    _echoT.Remove(r);
                    continue;
                }
                var v = _views[i];
                // Motes come only during the linger time, with a chance that goes from HV_PHI
                // toward 0.35 as the echo ages.
                if (mote && age < ECHO_LINGER && UnityEngine.Random.value < Mathf.Lerp(HV_PHI, 0.35f, age / ECHO_LINGER))
                {
                    _fx.Sparkles(v.Pos + Vector3.up * CARE_HOLD_S, EchoCol(r, 0.78f), 2, LIFT_OUT);
                }
                if (age >= ECHO_LINGER && !_run.Species)
                {
                    float k = (age - ECHO_LINGER) / ECHO_FADE;
                    // Vanish at zero marks the first fading frame, so the burst and landmark sound
                    // play once as the fade starts.
                    if (v.Vanish <= 0f)
                    {
                        _fx.Pulse(v.Pos, EchoCol(r, 0.82f), 0.3f, 4.2f, TALK_VOICE_S, 0.9f);
                        _fx.Sparkles(v.Head, EchoCol(r, 0.86f), 18, LIFT_OUT);
                        Buddies.Habitat.Live.ValeFeel.Landmark();
                    }
                    // k runs from 0 at the end of the linger to 1 after ECHO_FADE more seconds;
                    // halfway through the fade Vanish is 0.5.
                    v.Vanish = Mathf.Clamp01(k);
                    if (k >= 1f) faded = true;
                }
            }
            // Saves when any echo has reached full fade on this tick.
            if (faded)
            {
                Save("echo", false);
            }
        }

        private void Bury(Buddies.Habitat.Live.ResidentView v, Buddies.Habitat.Live.ValeRunner.Resident r)
        {
            // _burying and _buryT are parallel lists and must stay the same length and order.
            _burying.Add(v);
            _buryT.Add(0f);
            if (_fx != null)
            {
                Color col = EchoCol(r, 0.82f);
                _fx.Pulse(v.Pos, col, 0.3f, IMM_IDLE, GLANCE_S, 0.8f);
                _fx.Sparkles(v.Pos + Vector3.up * 0.4f, col, 12, LIFT_OUT);
            }
        }

        private void BuryTick(float dt)
        {
            // Walking backwards lets RemoveAt drop an entry without skipping the next one.
            for (int i = _burying.Count - 1; i >= 0; i--)
            {
                float t = _buryT[i] + dt;
                _buryT[i] = t;
                var v = _burying[i];
                // After 1.5 s, or when the view is null, the view is disposed and both list
                // entries are removed together.
                if (t >= 1.5f || v == null)
                {
                    if (v != null) v.Dispose();
                    _burying.RemoveAt(i);
                    _buryT.RemoveAt(i);
                }
                else
                {
                    // Passes progress from 0 to 1: at t = 0.75 s the view gets 0.5.
                    v.BuryFrame(t / 1.5f);
                }
            }
        }

        private void BuryClear()
        {
            // Disposes every pending view before emptying both lists, so none is left behind when
            // burial is cut short.
            for (int i = 0; i < _burying.Count; i++)
            {
                if (_burying[i] != null) _burying[i].Dispose();
            }
            _burying.Clear();
            _buryT.Clear();
        }

        private void RebirthHere(Buddies.Habitat.Live.ValeRunner.Resident r)
        {
            int i = _run.IndexOf(r);
            // Only a resident the run knows of and that is dead can be reborn.
            if (i < 0 || r.Sim.Alive) return;
            if (_showcase)
            {
                ShowcaseNo();
                return;
            }
            // Without world data the spot falls back to 0.5, 0.5; OpenCellNear may move it before
            // arrival.
            double x = r.Sim.World != null ? r.Sim.World.X : 0.5;
            double y = r.Sim.World != null ? r.Sim.World.Y : 0.5;
            // Rebirth goes through the store, so it waits for a save in flight; if the wait fails,
            // the player is asked to tap again.
            if (!WaitSave())
            {
                Banner("STILL SAVING - TAP REBIRTH AGAIN IN A MOMENT");
                return;
            }
            EchoRow echo;
            string why;
            // The store returns the new mind, or null with a reason that is shown in capitals,
            // with "?" when none is given.
            var sim = _store.Rebirth(r.Row, out echo, out why);
            if (sim == null)
            {
                Banner("REBIRTH REFUSED - " + (why ?? "?").ToUpperInvariant());
                Buddies.Habitat.Live.ValeFeel.Refuse();
                return;
            }
            // The spot is read before the old view is disposed, because the effects below play
            // there.
            Vector3 at = _views[i].Pos;
            _echoT.Remove(r);
            // The resident and its view are removed at the same index, so _views stays in the same
            // order as the run's residents.
            _run.Leave(r);
            _views[i].Dispose();
            _views.RemoveAt(i);
            // Keeps the selection on the same resident: with _sel 3 and i 1, _sel becomes 2; the
            // reborn resident itself loses the selection.
            if (_sel == i)
            {
                _sel = -1;
                _follow = false;
            }
            else if (_sel > i)
            {
                _sel--;
            }
            OpenCellNear(ref x, ref y);
            // If the run does not take the resident now, the rebirth still holds and is saved, and
            // the resident comes back at the next visit.
            if (!_run.Arrive(r.Row, sim, x, y))
            {
                Banner(r.ShownUpper + " IS REBORN - IT WAKES IN THE VALE AT THE NEXT VISIT");
                Save("rebirth", false);
                return;
            }
            // The new view goes on the end of the list, matching where the run puts the arrival,
            // so Select picks it below.
            var view = new Buddies.Habitat.Live.ResidentView(_run.Find(r.Row.Id), _views.Count, _kit, _tune, _world);
            _views.Add(view);
            view.Cue(Buddies.Habitat.Live.ValeCue.Reborn);
            _fx.Pulse(at, new Color(1f, 0.86f, 0.45f), 0.3f, DEN_CUT, LIFT_OUT, HV_PHI);
            _fx.Sparkles(at + Vector3.up * GLANCE_S, new Color(1f, 0.9f, 0.55f), 36, LIFT_OUT);
            Bubble(view, "a new life - the same being, a fresh mind", BubbleGold);
            Banner(r.ShownUpper + " IS REBORN - ITS LAST LIFE IS KEPT AMONG ITS ECHOES");
            Buddies.Habitat.Live.ValeFeel.Rebirth();
            Save("rebirth", false);
            // Selects the reborn resident after the save, at its new last index.
            Select(_views.Count - 1);
            Debug.Log("[VALE] rebirth " + r.Name + " at " + x.ToString("0.000") + "," + y.ToString("0.000")
                      + " -- echo " + (echo != null ? echo.Id : "?"));
        }

    }
}

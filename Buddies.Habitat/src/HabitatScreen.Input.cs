using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Buddies.Habitat.Live;
using Buddies.UI;
using Buddies.Data;
using Buddies.Core;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen : MonoBehaviour, Buddies.Cards.Life.ILifeRows
    {
        /// Eases the camera's lift (tilt and pull-back) so the orbit never passes through the ground.
        void CameraLift(float dt)
        {
            float target = 0f, rTarget = 0f;
            // Terrain Y is sampled at (x, -z): world z maps to the terrain's second axis with its
            // sign flipped, and every terrain lookup here follows that rule.
            if (_terrain != null && _tgt.y < (float)_terrain.Y(_tgt.x, -_tgt.z) + READY_S)
            {
                // target below the ground surface: hold the current lift
                target = _liftPh;
                rTarget = _liftRad;
            }
            else if (_terrain != null && !OrbitClears(_tgt, _th, _ph, _rad))
            {
                // Orbit angle would cross the ground: lower the tilt,
                // else pull the camera in.
                bool fit = false;
                float easy = -1f, hard = _ph;
                // Step the tilt down from the current angle until an orbit clears; easy is the
                // first clearing tilt, hard the last failing one. The loop stops near 0.12 rad, so
                // a very flat orbit is never tried.
                for (float cand = _ph - LIFT_PH_STEP; cand >= 0.1199f; cand -= LIFT_PH_STEP)
                {
                    if (OrbitClears(_tgt, _th, cand, _rad))
                    {
                        easy = cand;
                        break;
                    }

                    hard = cand;
                }

                if (easy >= 0f)
                {
                    float g = easy, bad = hard;
                    // Four halvings between the failing and clearing tilts narrow the gap to a
                    // sixteenth of LIFT_PH_STEP, keeping as much of the user's tilt as the ground
                    // allows.
                    for (int b = 0; b < 4; b++)
                    {
                        float mid = (g + bad) * 0.5f;
                        if (OrbitClears(_tgt, _th, mid, _rad)) g = mid; else bad = mid;
                    }
                    // The lift is stored as how far the tilt drops, not as a tilt. With _ph 1.0
                    // and g 0.7 the target lift is 0.3.
                    target = _ph - g;
                    fit = true;
                }
                else
                {
                    // No tilt clears, so settle at LIFT_PH_MIN (or lower if the orbit is already
                    // lower) and try pulling the camera in instead.
                    float ph = Mathf.Min(_ph, LIFT_PH_MIN);
                    target = _ph - ph;
                    // Pull in by 2 units at a time, never closer than a radius of 4.
                    for (float d = _rad - 2f; d >= 4f; d -= 2f)
                    {
                        if (OrbitClears(_tgt, _th, ph, d))
                        {
                            rTarget = _rad - d;
                            fit = true;
                            break;
                        }
                    }
                    // Nothing clears even at radius 4, so pull in as far as that floor allows. The
                    // clamp below keeps at least 1 unit of radius.
                    if (!fit) rTarget = Mathf.Max(0f, _rad - 4f);
                }
            }
            // Exponential ease toward the target. Rising and falling use different rates (LIFT_IN
            // and LIFT_OUT), and the factor is capped at 1 so a long frame cannot overshoot.
            _liftPh += (target - _liftPh) * Mathf.Min(1f, dt * (target > _liftPh ? LIFT_IN : LIFT_OUT));
            _liftRad += (rTarget - _liftRad) * Mathf.Min(1f, dt * (rTarget > _liftRad ? LIFT_IN : LIFT_OUT));
            // Snap tiny residues to zero so an eased-out lift ends exactly at rest.
            if (_liftPh < 0.0001f) _liftPh = 0f;
            if (_liftRad < 0.001f) _liftRad = 0f;
            // a lift can never fold the camera out through the ground, or
            // past the confinement floor
            if (_liftPh > _ph - 0.05f) _liftPh = Mathf.Max(0f, _ph - 0.05f);
            if (_liftRad > _rad - 1f) _liftRad = Mathf.Max(0f, _rad - 1f);
        }
        /// The pan height rides the ground under the camera target.
        void PanRide()
        {
            if (_terrain == null) return;
            // The pan pivot sits 1.5 units above the ground under the target. _panYT is set
            // alongside it and used outside this method.
            _panY = (float)_terrain.Y(_tgt.x, -_tgt.z) + 1.5f;
            _panYT = 0.9f;
        }
        void Select(int i) => Select(i, false);

        void Select(int i, bool calm)
        {
            if (i < 0 || i >= _views.Count)
            {
                _sel = -1; _follow = false; return;
            }
            // Only a change of resident resets _pairK; selecting the same resident again keeps it.
            if (_sel != i) _pairK = 0f;
            _sel = i; _follow = true; _tour = -1;
            _haloOpenT = Time.unscaledTime;
            _haloTouchT = _haloOpenT;        // opening counts as using it
            _moreOpen = false;               // each Buddy closes theirs again
            // A calm select (from petting) never moves the camera. Otherwise a far view is pulled
            // in to CF_RAD_MAX and a steep tilt is eased to HV_PHI.
            if (!calm && _rad > 20f) _radWant = CF_RAD_MAX;
            if (!calm && _ph > 1.02f) _phWant = HV_PHI;
            ValeFeel.Select();
            CfWatched(i);
            _views[i].Cue(ValeCue.Noticed);
            Guide.Mark("vale.select", _views[i].R.Seed);
        }
        static bool Finite(Vector3 v) =>
            float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

        // --- screen-space cards + input ------------------------------------
        /// A GUI screen coordinate (origin top-left) is over some card or halo —
        /// the camera leaves it alone, because the card is what they read.
        bool InUi(Vector2 guiPos)
        {
            if (Buddies.UI.NoticeCard.Over(guiPos)) return true;
            foreach (var r in _uiRects)
                if (r.Contains(guiPos)) return true;
            return false;
        }

        /// The camera rect as a fraction of the screen (normalised, bottom-left).
        /// Full screen when there is no view.
        Rect CamViewport => _view != null ? _view.Viewport : new Rect(0f, 0f, 1f, 1f);

        /// Screen pixels → the camera's own pixel space.
        Vector2 ScreenToCam(Vector2 screen)
        {
            Rect vp = CamViewport;
            // Screen pixel to a 0..1 fraction of the camera rect. The Max(1, …) guards against
            // division by zero for a rect with zero width or height.
            float u = (screen.x - vp.x * Screen.width) / Mathf.Max(1f, vp.width * Screen.width);
            float v = (screen.y - vp.y * Screen.height) / Mathf.Max(1f, vp.height * Screen.height);
            return new Vector2(u * _cam.pixelWidth, v * _cam.pixelHeight);
        }
        float CamPerScreen() =>
            _cam.pixelWidth / Mathf.Max(1f, CamViewport.width * Screen.width);
        Ray ScreenRay(Vector2 screen) => _cam.ScreenPointToRay(ScreenToCam(screen));
        /// World → screen pixels, the inverse of ScreenRay: camera pixel space → the camera rect's
        /// span on the screen. z keeps the camera depth.
        Vector3 WorldToScreen(Vector3 world)
        {
            Vector3 p = _cam.WorldToScreenPoint(world);
            Rect vp = CamViewport;
            return new Vector3(
                vp.x * Screen.width + p.x / Mathf.Max(1f, _cam.pixelWidth) * vp.width * Screen.width,
                vp.y * Screen.height + p.y / Mathf.Max(1f, _cam.pixelHeight) * vp.height * Screen.height,
                p.z);
        }
        /// True when a screen point lies on the camera's picture, not in a margin around it.
        bool InValeView(Vector2 screen)
        {
            Rect vp = CamViewport;
            return screen.x >= vp.x * Screen.width
                && screen.x <= vp.xMax * Screen.width
                && screen.y >= vp.y * Screen.height
                && screen.y <= vp.yMax * Screen.height;
        }

        /// The resident under a screen point (nearest hit along the ray), or -1.
        int ResidentUnder(Vector2 screen)
        {
            Ray ray = ScreenRay(screen);
            int best = -1;
            float bestPix = float.MaxValue;  // nearest hit
            {
                for (int i = 0; i < _views.Count; i++)
                    if (_views[i].Hit(ray, out float s) && s < bestPix) { bestPix = s; best = i; }
            }
            return best;
        }

        /// A screen point → its point on the ground; false when the ray never meets it.
        bool GroundPoint(Vector2 screen, out Vector3 p) => PlanePoint(screen, 0f, out p);
        /// Marches the screen ray against the terrain raised by `lift`, then bisects the crossing.
        bool PlanePoint(Vector2 screen, float lift, out Vector3 p)
        {
            Ray ray = ScreenRay(screen);
            p = default;
            Vector3 o = ray.origin, d = ray.direction;
            // lipReserve bounds how fast the ray's height above the terrain can shrink per unit of
            // travel. It uses vertical speed plus horizontal speed times 6.5, which is taken as
            // the terrain's steepest slope. Dividing the current clearance by it gives a step that
            // cannot jump past the ground.
            float hd = Mathf.Sqrt(d.x * d.x + d.z * d.z);
            float lipReserve = Mathf.Abs(d.y) + 6.5f * hd;
            float t = 0f;
            float py = o.y - ((float)_terrain.Y(o.x, -o.z) + lift);
            // A ray that starts at or below the ground, or has almost no direction, falls back to
            // the flat-plane estimate.
            if (py <= 0f || lipReserve < 1e-5f) return PlaneFlat(ray, lift, out p);
            for (int i = 0; i < MARCH_MAX; i++)
            {
                // The step never falls below MARCH_MIN and grows with distance (t times
                // MARCH_GROW), so far-off ground costs few samples. The clearance term keeps steps
                // small near the ground.
                float st = Mathf.Max(MARCH_MIN, Mathf.Max(py / lipReserve, t * MARCH_GROW));
                float t2 = t + st;
                if (t2 > MARCH_FAR) break;
                Vector3 q = o + d * t2;
                float y2 = q.y - ((float)_terrain.Y(q.x, -q.z) + lift);
                if (y2 <= 0f)
                {
                    float a = t, b = t2;
                    // Eight halvings of the crossing bracket leave an error of step/256. b always
                    // stays on or below the ground, so the result is never above the surface.
                    for (int k = 0; k < 8; k++)
                    {
                        float m = (a + b) * 0.5f;
                        Vector3 c = o + d * m;
                        if (c.y - ((float)_terrain.Y(c.x, -c.z) + lift) > 0f) a = m; else b = m;
                    }
                    p = o + d * b;
                    return true;
                }
                t = t2; py = y2;
            }
            // Running out of steps or passing MARCH_FAR without a crossing falls back to the plane
            // estimate.
            return PlaneFlat(ray, lift, out p);
        }
        bool PlaneFlat(Ray ray, float lift, out Vector3 p)
        {
            p = default;
            if (Mathf.Abs(ray.direction.y) < 0.0001f) return false;
            float pl = lift;
            // Three fixed-point passes: hit a flat plane at the current height, read the terrain
            // there, and aim again. A hit behind the ray origin fails.
            for (int i = 0; i < 3; i++)
            {
                float t = (pl - ray.origin.y) / ray.direction.y;
                if (t <= 0f) return false;
                p = ray.origin + ray.direction * t;
                pl = (float)_terrain.Y(p.x, -p.z) + lift;
            }
            return true;
        }

        /// Ground → Habitat unit coordinates; true when the point is inside the margins and open
        /// (for a thing of `thingKind` when one is given).
        bool GroundOpen(Vector3 p, int thingKind = -1)
        {
            Habitat.Live.ResidentView.UnityToUnit(_W, p, out double fx, out double fy);
            // A 2% margin on every side of the unit square counts as closed ground.
            if (fx < 0.02 || fy < 0.02 || fx > 0.98 || fy > 0.98) return false;
            if (thingKind >= 0) return World2DFoot.OpenForThing(_run.Vale, fx, fy, thingKind);
            return World2DFoot.OpenFor(_run.Vale, fx, fy);
        }

        /// The resident-pick tolerance: a fingertip, not a mathematical cursor.
        float PickTol => Mathf.Max(14f * UIKit.Scale, Mathf.Min(Screen.width, Screen.height) * 0.055f);

        /// Reads keyboard, mouse and touch each frame and drives the camera and the gestures.
        void HandleInput(float dt)
        {
            // While the codex sheet is up it takes all input, and Escape only steps back within
            // it.
            if (Buddies.Cards.Codex.CodexSheet.Visible)
            {
                if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
                    Buddies.Cards.Codex.CodexSheet.Back();
                return;
            }
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                // Escape closes the innermost thing first: the build view, then the top card, then
                // the home view. It leaves only when none was open and the guide allows it.
                if (!CloseBuild() && !CloseTop() && !CloseHomeView() &&
                    Guide.Allows("vale.back")) Leave();
                return;
            }
            int fingers = 0;
            int tid0 = -1, tid1 = -1;
            Vector2 first = Vector2.zero, second = Vector2.zero;
            var ts = Touchscreen.current;
            if (ts != null)
                foreach (var t in ts.touches)
                    if (t.press.isPressed)
                    {
                        // Only the first two pressed touches are tracked, in the order the touch
                        // list gives them.
                        if (fingers == 0) { first = t.position.ReadValue(); tid0 = t.touchId.ReadValue(); }
                        else if (fingers == 1) { second = t.position.ReadValue(); tid1 = t.touchId.ReadValue(); }
                        fingers++;
                    }
            if (fingers > 0) TouchWake();

            // mouse stands in for a single finger in the editor
            var m = Mouse.current;
            if (fingers == 0 && m != null)
            {
                // a large wheel reading is counted in 120ths of a notch; a small one is taken as it is
                float scroll = m.scroll.ReadValue().y;
                Vector2 mp = m.position.ReadValue();
                // With n notches, the radius scales by 0.85^n, so one notch in is -15%. The result
                // is clamped to 4..110.
                float n = Mathf.Abs(scroll) > 20f ? scroll / 120f : scroll;
                // WheelIsWorld takes GUI coordinates (origin top-left), so the y axis is flipped
                // here.
                bool overWorld = WheelIsWorld(new Vector2(mp.x, Screen.height - mp.y));
                if (Mathf.Abs(n) > 0.01f && overWorld)
                {
                    float prevRad = _rad;
                    _rad = Mathf.Clamp(_rad * Mathf.Pow(0.85f, n), 4f, 110f);
                    _radWant = -1f;
                    CfZoomed();
                    if (Guide.On) GuideZoomed(prevRad);
                }
                if ((m.rightButton.isPressed || m.middleButton.isPressed) && (overWorld || _rpHas))
                {
                    if (_rpHas) Pan(mp - _rpLast);
                    _rpLast = mp; _rpHas = true;
                }
                else _rpHas = false;

                // keyboard orbit / pan — screen-relative WASD (W away, A left, S toward,
                // D right) while the user is not typing into a field, plus Q/E orbit.
                var kb = Keyboard.current;
                if (kb != null && GUIUtility.keyboardControl == 0)
                {
                    Vector2 k = Vector2.zero;
                    if (kb.wKey.isPressed || kb.upArrowKey.isPressed)    k.y -= 1;
                    if (kb.sKey.isPressed || kb.downArrowKey.isPressed)  k.y += 1;
                    if (kb.aKey.isPressed || kb.leftArrowKey.isPressed)  k.x += 1;
                    if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) k.x -= 1;
                    // Keyboard pan runs at 520 screen-pixel equivalents per second, independent of
                    // frame rate. Diagonals are normalized so they are no faster.
                    if (k.sqrMagnitude > 0f) Pan(k.normalized * 520f * dt);
                    if (kb.qKey.isPressed) { _th += TALK_VOICE_S * dt; _phWant = -1f; _tour = -1; }  // orbit left
                    if (kb.eKey.isPressed) { _th -= TALK_VOICE_S * dt; _phWant = -1f; _tour = -1; }  // orbit right
                }

                if (m.leftButton.isPressed)
                {
                    first = m.position.ReadValue();
                    fingers = 1;
                }
            }
            // A developer override replaces the live fingers entirely. Touch ids are cleared, so
            // carry ownership cannot match.
            if (_devHand || _devB8 || _devGuide) { fingers = _devN; first = _devP0; tid0 = tid1 = -1; }

            // A sheet or console already owns the screen: a fresh press goes to the UI
            // and is consumed whole, never falling through to the camera or the world.
            if (fingers > 0)
            {
                if (_own == Own.Ui || _own == Own.Console)
                {
                    // A press that starts while the UI owns the screen is turned into a UI
                    // gesture. Once it is a UI gesture it stays one until every finger lifts.
                    if (_g == G.None || _g == G.Down || _g == G.Pinch) { _g = G.Ui; _pinchD = 0f; }
                    if (_g == G.Ui) return;
                }
            }

            bool carrying = _g == G.CarryRes || _g == G.CarryObj;
            if (!carrying)
                _carryId = NO_ID;                // nothing is held
            else if (_carryId >= 0 && fingers >= 1 && tid0 != _carryId)
            {
                if (fingers >= 2 && tid1 == _carryId)
                {
                    // the held finger is the second contact: make it the first
                    Vector2 tp = first; first = second; second = tp;
                    int ti = tid0; tid0 = tid1; tid1 = ti;
                }
                else
                {
                    // the held finger is gone: the carry ends and this gesture is spent
                    EndCarryNow();
                    // G.Spent swallows the rest of this touch, so the leftover fingers cannot
                    // start an orbit or a pinch.
                    _g = G.Spent;
                    _cp2Has = false;
                    return;
                }
            }

            // A second finger during a carry steers the camera.
            if (fingers >= 2 && carrying) CarryCamera(first, second);
            else _cp2Has = false;

            // Two fingers: a camera gesture (pinch zoom + pan)
            if (fingers >= 2 && !carrying && _g != G.Spent)
            {
                if (_g == G.Ui) return;
                if (_g == G.Pet) EndPet();        // two fingers mid-stroke is
                                                 // the camera, not petting
                _g = G.Pinch; _fingerOnGround = false;
                float d = (first - second).magnitude;
                Vector2 mid = (first + second) * 0.5f;
                if (_pinchD > 1f && d > 1f)
                {
                    float prevRad = _rad;
                    // Radius scales by the inverse ratio of finger spread. Spreading from 100 px
                    // to 200 px halves the radius. Nothing happens until a previous spread exists.
                    _rad = Mathf.Clamp(_rad * _pinchD / d, 4f, 110f);
                    _radWant = -1f;
                    CfZoomed();
                    Pan(mid - _pinchMid);                // two fingers pan together
                    if (Guide.On) GuideZoomed(prevRad);
                }
                _pinchD = d; _pinchMid = mid;
                return;
            }
            // Clearing the spread stops a later pinch from zooming against a stale distance.
            _pinchD = 0f;

            if (fingers >= 1)
            {
                // GUI coordinates for the hit tests in BeginPress flip y, since Input System
                // positions start bottom-left.
                Vector2 gp = new Vector2(first.x, Screen.height - first.y);
                if (_g == G.None) BeginPress(first, gp);

                if (_g == G.Ui || _g == G.Pinch || _g == G.Spent) return;

                if (_g == G.Place) { PlaceTrack(first); return; }

                Vector2 delta = first - _gLast;
                _gLast = first;
                float travel = (first - _gStart).magnitude;
                float held = Time.unscaledTime - _gT0;

                if (_g == G.Down)
                {
                    // Moving a resident quickly (before CARE_HOLD_S) lifts it. A long still hold
                    // pets it instead, and a slow drag falls through to orbit.
                    if (_gRes >= 0 && travel > 14f * UIKit.Scale && held < CARE_HOLD_S)
                        BeginLift(_gRes, first);
                    else if ((_gDisp || _gBig) && travel > 9f * UIKit.Scale)
                        // a dispenser or an easel carries on any move, not on a long hold
                        BeginCarryObj(_gObj, first, false);
                    else if (travel > 14f * UIKit.Scale) _g = G.Drag;
                    else if (_gRes >= 0 && held > 0.35f) BeginPet(_gRes);
                    else if (_gThing && _pkIdx == _gObj && held > 0.35f)
                        BeginCarryObj(_gObj, first, true);    // HOLD a thing on it → carry it
                }
                if (_g == G.CarryRes || _g == G.CarryObj)
                {
                    // the carrying finger is claimed once per carry
                    if (_carryId == NO_ID) { _carryId = tid0; _edgeT = 0f; _cp2Has = false; }
                }
                if (_g == G.Drag)
                {
                    _phWant = -1f; _tour = -1;
                    _th -= delta.x * 0.0055f;                    // direct orbit (no inertia)
                    // Tilt is clamped to 0.22..1.5 rad on every drag step.
                    _ph = Mathf.Clamp(_ph + delta.y * 0.0042f,    // drag up raises the camera
                        0.22f, 1.5f);
                    if (Guide.On) { _orbTh += delta.x * 0.0055f; _orbPh += delta.y * 0.0042f; }
                }
                if (_g == G.Pet) PetTick(dt);
                if (_g == G.CarryRes) CarryResTick(dt, first);
                if (_g == G.CarryObj) CarryObjTick(dt, first);
                if ((_g == G.Down || _g == G.Pet) && GroundPoint(first, out Vector3 gp2))
                {
                    _fingerOnGround = true;
                    _fingerPoint = gp2;
                    // Hand positions go to the run at most once per CS_GAP seconds, not every
                    // frame.
                    _handT -= dt;
                    if (_handT <= 0f)
                    {
                        _handT = CS_GAP;
                        Habitat.Live.ResidentView.UnityToUnit(_W, gp2, out double hx, out double hy);
                        _run.Hand(hx, hy);
                    }
                }
                else _fingerOnGround = false;
            }
            else
            {
                if (_g == G.Down)
                {
                    // recorded before either tap branch, so the double-tap check always sees it
                    bool dbl = Time.unscaledTime - _lastTapT < 0.32f
                        && (_gStart - _lastTap).magnitude < 40f * UIKit.Scale;
                    _lastTapT = Time.unscaledTime; _lastTap = _gStart;
                    // a tap anywhere but on a thing clears the thing pick
                    if (!_gThing) PickClear();
                    if (_gThing) PickSelect(_gObj);
                    else if (_gRes >= 0) Select(_gRes);
                    else if (_gDisp) OpenDispenser(_gStart);
                    else if (_gSite >= 0) OpenSiteCard(_gSite);
                    else if (_gHome >= 0) OpenHome(_gHome);
                    else if (dbl)
                    {
                        // a double tap on empty space reorients the view
                        ResetView();
                        Guide.Mark("vale.home");
                    }
                    else if (!_giftPending)
                    {
                        _sel = -1; _follow = false;
                        HomeTapAway();               // tap empty ground → back home (unless mid-gift)
                    }
                }
                else if (_g == G.Pet) EndPet();
                else if (_g == G.CarryRes) EndLift();
                else if (_g == G.CarryObj) EndCarryObj();
                else if (_g == G.Place) PlaceCommit();
                if (Guide.On) GuideGestureEnd();
                // Every gesture field is reset on release, so the next press starts clean.
                _g = G.None; _fingerOnGround = false; _gRes = -1; _gObj = -1; _gSite = -1; _gHome = -1;
                _gDisp = false; _gBig = false; _gThing = false;
            }
        }

        /// A finger just went DOWN — opens a gesture
        void BeginPress(Vector2 p0, Vector2 gp)
        {
            _gStart = p0; _gLast = p0; _gT0 = Time.unscaledTime; _petT = 0f;
            _gRes = -1; _gObj = -1; _gSite = -1; _gHome = -1;
            _gDisp = false; _gBig = false; _gThing = false;
            // Sheets and cards are tested before anything else, so a press on them never reaches
            // the world.
            if (AnySheet || InUi(gp)) { _g = G.Ui; return; }  // a sheet or card is its own screen —
                                                      // nothing on it may move the room
            // any touch stops the tour and is consumed whole
            if (_tour >= 0) { _tour = -1; _g = G.Ui; return; }
            if (Placing) { _g = G.Place; PlaceTrack(p0); return; }
            CloseDispenser();
            CloseSiteCard();       // one small card at a time — any earlier tap clears it
            if (_giftPending && _heldIdx >= 0)
            {
                Vector3 tvis = WorldToScreen(_heldPoint);
                // the gift is grabbable where it sits on screen, with a forgiving tolerance
                if (tvis.z > 0f && (new Vector2(tvis.x, tvis.y) - p0).magnitude
                        < PickTol * TALK_VOICE_S)
                {
                    _giftPending = false;
                    _g = G.CarryObj;             // lifted again
                    ValeFeel.Take();
                    return;
                }
                DropHeld(_heldPoint);            // a stray tap set the gift down, left unclaimed
            }
            _g = G.Down;             // still deciding: tap=commit, drag=orbit
            // Residents are tested before objects, so a resident standing in front of a dispenser
            // takes the tap.
            _gRes = ResidentUnder(p0);
            if (_gRes >= 0) return;

            Ray br = ScreenRay(p0);
            if (_objects.HitDispenser(br)) { _gDisp = true; _gObj = _objects.DispenserIdx; return; }
            int hit = _objects.Pick(_cam, ScreenToCam(p0), PickTol * CamPerScreen());
            if (hit >= 0)
            {
                if (!TwoTap) { BeginCarryObj(hit, p0, true); return; }  // MOVE mode — press to pick up
                // INSPECT mode — a short still tap opens the card
                _gThing = true; _gObj = hit; return;
            }
            if (_objects.HitEasel(br)) { _gBig = true; _gObj = _objects.EaselIdx; return; }
            if (_objects.HitCairn(br))
            {
                // tap the cairn → the visit card, the same card as the sign
                int ci = SiteIdOfObject(_objects.CairnIdx);
                if (ci >= 0) { _gSite = ci; return; }
                _gBig = true; _gObj = _objects.CairnIdx; return;
            }
            int s = SiteUnder(p0, br);
            if (s >= 0) { _gSite = s; return; }
            int hIdx = HomeUnder(p0, br);
            if (hIdx >= 0) { _gHome = hIdx; return; }
        }

        /// A ground point snapped to a pad centre on the grid, keeping its height.
        Vector3 OverPad(Vector3 p)
        {
            Habitat.Live.ResidentView.UnityToUnit(_W, p, out double u, out double v);
            // kept strictly inside the walls before snapping
            u = World2D.ClampWall(u); v = World2D.ClampWall(v);
            World2D.SnapPad(_run.Vale.Grid, ref u, ref v);
            Vector3 got = Habitat.Live.ResidentView.UnitToUnity(_W, _terrain, u, v);
            // Only x and z are snapped; the caller's height is kept.
            return new Vector3(got.x, p.y, got.z);
        }

        /// Edge auto-pan: while a held finger parks in an edge band of the free rect we slide
        /// the pivot (`_tgt`) along the view's own screen axes, so the camera helps reach the
        /// rest of the habitat. Held → ramps in after a short grace; leave the band → ends.
        void EdgePan(Vector2 finger, float dt)
        {
            if (_cam == null) return;
            float kx = UIKit.Scale;
            Rect fr = _free.width > 60f * kx && _free.height > 60f * kx
                ? _free
                : new Rect(0f, 0f, Screen.width, Screen.height);
            float px = finger.x, py = Screen.height - finger.y;
            // The edge band is EDGE_BAND of the free rect, but never thinner than MEET_S scaled
            // pixels.
            float bx = Mathf.Max(MEET_S * kx, fr.width * EDGE_BAND);
            float by = Mathf.Max(MEET_S * kx, fr.height * EDGE_BAND);
            // signed strike -1..1 (0 = outside the band, ±1 at the window edge)
            float stx = px < fr.xMin + bx ? -Mathf.Clamp01((fr.xMin + bx - px) / bx)
                      : px > fr.xMax - bx ? Mathf.Clamp01((px - (fr.xMax - bx)) / bx) : 0f;
            // Screen y is flipped to GUI y here, so a finger in the top band gives sty > 0, which
            // moves the pivot away from the camera.
            float sty = py < fr.yMin + by ? Mathf.Clamp01((fr.yMin + by - py) / by)
                      : py > fr.yMax - by ? -Mathf.Clamp01((py - (fr.yMax - by)) / by) : 0f;
            if (stx == 0f && sty == 0f) { _edgeT = 0f; return; }

            _edgeT += dt;
            // After 0.4 s of grace the speed ramps up over 0.9 s with a smoothstep. Slide speed
            // scales with radius, so it feels the same at any zoom.
            float ramp = Mathf.Clamp01((_edgeT - 0.4f) / 0.9f);
            if (ramp <= 0f) return;                                  // grace: no reflex slide on touch
            ramp = ramp * ramp * (3f - 2f * ramp);                   // ease-in
            Vector3 right = _cam.transform.right; right.y = 0f;
            right = right.sqrMagnitude > 1e-6f ? right.normalized : Vector3.right;
            Vector3 fwd = Vector3.ProjectOnPlane(_cam.transform.forward, Vector3.up);
            fwd = fwd.sqrMagnitude > 1e-6f ? fwd.normalized : Vector3.forward;
            _follow = false; _tour = -1;
            _tgt += (right * stx + fwd * sty) * (_rad * EDGE_SPEED * ramp * dt);
            // The pivot is kept 2 units inside the habitat's width and depth, centred on z = -Cz.
            float xz = (float)_W.W * 0.5f - 2f, zz = (float)_W.D * 0.5f - 2f;
            _tgt.x = Mathf.Clamp(_tgt.x, -xz, xz);
            _tgt.z = Mathf.Clamp(_tgt.z, -(float)_W.Cz - zz, -(float)_W.Cz + zz);
            PanRide();
        }

        void CarryCamera(Vector2 p0, Vector2 p1)
        {
            if (!_cp2Has)
            {
                _cp2Has = true; _cp0Last = p0; _cp2Last = p1; return;
            }
            // Both finger vectors are measured from the carrying finger's previous position. Their
            // length ratio zooms and the angle between them orbits.
            Vector2 vp = _cp2Last - _cp0Last;
            Vector2 cv = p1 - _cp0Last;
            float pd = vp.magnitude, cd = cv.magnitude;
            float rest = ECHO_LINGER * UIKit.Scale;
            // Spans shorter than ECHO_LINGER scaled pixels are ignored, because their angle and
            // ratio are too noisy.
            if (pd > rest && cd > rest)
            {
                float prevRad = _rad;
                _rad = Mathf.Clamp(_rad * pd / cd, 4f, 110f);
                _radWant = -1f; _phWant = -1f; _tour = -1;
                CfZoomed();
                float rotated = Mathf.DeltaAngle(
                    Mathf.Atan2(vp.y, vp.x) * Mathf.Rad2Deg,
                    Mathf.Atan2(cv.y, cv.x) * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                _th -= rotated;              // twisting the fingers swings the habitat under them
                if (Guide.On) GuideZoomed(prevRad);
            }
            _cp0Last = p0; _cp2Last = p1;
        }

        void EndCarryNow()
        {
            if (_g == G.CarryRes) EndLift();
            else if (_g == G.CarryObj) EndCarryObj();
            _fingerOnGround = false;
            _gRes = -1; _gObj = -1; _gSite = -1; _gHome = -1; _gDisp = false; _gBig = false; _gThing = false;
            _carryId = NO_ID;                   // Release the held identity; the carry is over.
        }

        void Pan(Vector2 px)
        {
            if (px.sqrMagnitude < 0.01f || _cam == null) return;
            _follow = false;
            _tour = -1;
            _cfFly = -1;
            // Pixels → world along the camera's SCREEN axes (right / away).
            float wpp = _rad * 0.0022f;
            Vector3 right = _cam.transform.right;
            // Forward is flattened onto the ground, so panning never changes height. PanRide then
            // sets the height from the terrain.
            Vector3 fwdH = Vector3.ProjectOnPlane(_cam.transform.forward, Vector3.up).normalized;
            _tgt += (-right * px.x - fwdH * px.y) * wpp;
            // Pan allows 8 units past the half-span, which is looser than the edge auto-pan limit.
            float xr = (float)_W.Span * 0.5f + 8f;
            _tgt.x = Mathf.Clamp(_tgt.x, -xr, xr);
            _tgt.z = Mathf.Clamp(_tgt.z, -(float)_W.Cz - xr, -(float)_W.Cz + xr);
            PanRide();
        }

        // --- the pet stroke -----------------------------------------------
        void BeginPet(int i)
        {
            _g = G.Pet; _petT = 0f; _petAnswer = 0;
            if (_sel != i) Select(i, true);
        }

        /// While the pat is held, stroke at a steady beat and send each pat to the run.
        void PetTick(float dt)
        {
            if (_gRes < 0 || _gRes >= _views.Count) return;
            var v = _views[_gRes];
            v.Expr.Hold("pat");                  // her being-patted face
            _petT -= dt;
            if (_petT <= 0f)
            {
                // One pat goes out every 0.33 s while the finger is held. The first pat goes out
                // at once, because BeginPet sets _petT to 0.
                _petT = 0.33f;
                ValeFeel.PatStroke();
                _petFlash = 1f; _petWho = _gRes;
                _fx.Hearts(v.Head + Vector3.up * 0.45f, 1);
                _run.Pet(v.R, (bool ok) =>
                {
                    // The callback may arrive later; v is captured from this tick and its hearts
                    // show only on success.
                    if (ok && v != null)
                    {
                        _fx.Hearts(v.Head + Vector3.up * CARE_HOLD_S, 3);
                        ValeFeel.PatHeart();
                    }
                    if (Guide.On) GuidePetAnswer(ok, true);
                });
            }
        }

        void EndPet()
        {
            // The index is checked because the views list may have changed since the pet began.
            if (_gRes >= 0 && _gRes < _views.Count) _views[_gRes].Expr.Release(0.8);
            _g = G.None;
        }
    }
}

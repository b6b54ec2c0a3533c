/*
 * Runs the vale's per-frame camera, card and wilds behaviour on the shared HabitatScreen fields.
 * The craft view is shown or hidden by a knob and dropped for good if it throws. A "creature
 * first" mode queues an open on one buddy through _cfOpenFor, and CfTick consumes it once; taps
 * start a fly through _cfFly, which CfTick eases and cancels. CfTick also sizes the orbit radius
 * around speech sheets, steers theta clear of stage solids and drives a night glow. Closing lines
 * and the watched buddy go to the archive, the wild views are built in CrittersOpen before
 * CrittersTick uses them, and a few dev helpers pick the save slot and time of day.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Buddies.Body;
using Buddies.Cards;
using Buddies.Cards.Life;
using Buddies.Core;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using Buddies.Scan;
using Buddies.UI;
using B = Buddies.UI.Kit.UiSchema;
using Buddies.UI.Kit;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;
using VM = Buddies.Habitat.Kit.ValeMath;
using RV = Buddies.Habitat.Live.ResidentView;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;
namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        // The craft view: the knob vale.craft switches the drawn things on or off; a view that
        // fails is disposed and the vale carries on without it.
        private void CraftTick(float dt)
        {
            // With no craft view or run there is nothing to tick; after a failure _craft is null,
            // so a disposed view stays off for the rest of the session.
            if (_craft == null || _run == null)
            {
                return;
            }
            bool on = ThingLook.KnobOn;
            // _craftKnobWas holds the last seen knob state, so the log and the homes' reopen
            // happen once per flip rather than every frame.
            if (on != _craftKnobWas)
            {
                _craftKnobWas = on;
                Debug.Log("[CRAFT] the knob vale.craft is "
                    + (on ? "ON: the things are drawn" : "OFF: v44's look (the things are still made in the sim)"));
                HearthReopenForTrinkets();
            }
            try
            {
                // Show gets the current knob every frame, so turning it off hides the view; only
                // Tick is skipped while off.
                _craft.Show(on);
                if (on)
                {
                    _craft.Tick(dt, _t, _run.Vale, _stage, _views, _fx);
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[VALE] the craft view stopped: " + e);
                Banner("THE CRAFT VIEW STOPPED - " + e.GetType().Name);
                // Dispose sits in its own try so a second failure during teardown cannot escape;
                // nulling _craft then makes the guard above return on later frames, and _craftOff
                // keeps the reason.
                try { _craft.Dispose(); }
                catch { }
                _craft = null;
                _craftOff = "stopped: " + e.GetType().Name;
                return;
            }
            // Reached only when the craft view survived this frame, because the catch returns
            // first.
            DemoCraft(dt);
        }

        // The craft knob flipped: the homes' view reopens so the rooms' trinkets are drawn the new way.
        private void HearthReopenForTrinkets()
        {
            // The reopen is skipped when the homes' view is not up or the vale has no homes.
            if (_homes == null || _run == null || Hearth.HomeCount(_run.Vale) == 0)
            {
                return;
            }
            HearthOpen();
            Debug.Log("[CRAFT] the homes' view reopened: the rooms' trinkets drawn "
                + (ThingLook.KnobOn ? "in their designs" : "as v44's found things"));
        }
        // ---------------- Creature first: the vale opens on a buddy ----------------

        private void CfReset()
        {
            // -1 means no pending open, no fly and no glow owner; NaN in _cfThWant means no theta
            // glide, matching CfTick's float.IsNaN test.
            _cfOpenFor = -1;
            _cfFly = -1;
            _cfStage = false;
            _cfWatch = null;
            _cfTopNeed = _cfBotNeed = 0;
            _cfBudOk = false;
            _cfThWant = float.NaN;
            _cfGlowFor = -1;
            MomentsReset();
        }

        // Distance scale: a buddy's body measured as camera height on its visible span.
        private static float CfBodyH(RV v) { return Mathf.Clamp((v.Head.y - v.DrawnPos.y) / 0.78f, 0.8f, 8f); }

        // The eye line for the framing: with the open on and the guide away, framed by the body.
        private float CfEyeY(RV v)
        {
            // With the open off or the guide up, the fixed TALK_VOICE_S is used; otherwise the eye
            // sits at 0.56 of the body height, e.g. 5 gives 2.8.
            return !_cfOpen || Guide.On ? TALK_VOICE_S : CfBodyH(v) * 0.56f;
        }

        // The orbit radius at which the buddy fills frac of the screen height.
        private float CfRadFor(RV v, float frac)
        {
            // Half the vertical view angle as a tangent: 52 degrees when the screen is taller than
            // wide, 42 otherwise.
            float halfT = Mathf.Tan((Screen.height > Screen.width ? 52f : 42f) * 0.5f * Mathf.Deg2Rad);
            // The visible height at distance r is 2·r·halfT, so r = bodyH / (frac·2·halfT); in
            // landscape halfT ≈ 0.384, and bodyH 5 with frac 0.5 gives about 13.0 before the
            // 5..CF_RAD_MAX clamp. frac is floored at 0.05 so the division stays finite.
            return Mathf.Clamp(CfBodyH(v) / (Mathf.Max(0.05f, frac) * 2f * halfT), 5f, CF_RAD_MAX);
        }

        // The vale opens on a buddy (the last one watched, else the neediest). True when it fired.
        private bool CfOpenOn()
        {
            // No open when the B.ValeOpenBuddy check fails, the guide is up, no views exist or
            // there is no run.
            if (!UiLayout.KB(B.ValeOpenBuddy) || Guide.On || _views.Count == 0 || _run == null)
            {
                return false;
            }
            string how = "last watched";
            // The archived watched buddy wins; the neediest is the fallback, and with neither
            // found the open does not fire.
            int h = CfWatchedHere();
            if (h < 0)
            {
                h = CfNeediest();
                how = "most in need";
            }
            if (h < 0)
            {
                return false;
            }
            Select(h, true);
            _haloTouchT = -99f;
            // Setting _cfOpenFor makes the next CfTick snap the camera onto this buddy.
            _cfOpenFor = h;
            Debug.Log("[VALE] creature first: the vale opens on " + _run.Residents[h].Shown + " (" + how + ")");
            return true;
        }

        /// <summary>
        /// Queues an open on index i for the next CfTick under the same switch and guide conditions
        /// as CfOpenOn; an out-of-range index is ignored and leaves any pending open in place.
        /// </summary>
        private void CfOpenClose(int i)
        {
            if (UiLayout.KB(B.ValeOpenBuddy) && !Guide.On && i >= 0 && i < _views.Count)
            {
                _cfOpenFor = i;
            }
        }

        // The record id archived as watched: the record's Watched, else the device's
        // preference line for this deed.
        private int CfWatchedHere()
        {
            string id = null;
            // _cfWatchSaved is refreshed from the record before the lookup, so CfWatchPersist
            // later compares against what the record already holds.
            _cfWatchSaved = _hrow != null ? _hrow.Watched : null;
            try
            {
                id = _cfWatchSaved;
                if (id == null && _store != null && _deed != null)
                {
                    // The preference line is the deed, a space, then the id; a deed "abc" with
                    // line "abc 42" gives cut 3, which equals the deed length, so the id becomes
                    // "42", while "abcd 42" gives cut 4 and is rejected.
                    string line = _store.Pref(WATCH_PREF, "") ?? "";
                    int cut = line.IndexOf(' ');
                    // cut > 0 rejects a line with no space (IndexOf gives -1) or one that starts
                    // with a space.
                    if (cut > 0 && cut == _deed.Length
                        && string.CompareOrdinal(line, 0, _deed, 0, cut) == 0)
                    {
                        id = line.Substring(cut + 1);
                    }
                }
            }
            catch (Exception e)
            {
                // A failed store read is only logged; id keeps whatever it held, null or the
                // record's value.
                Debug.Log("[VALE] watched: " + e.Message);
            }
            if (string.IsNullOrEmpty(id))
            {
                return -1;
            }
            // Bounded by both lists so the index returned is valid for residents and views; only a
            // living sim whose seed equals the id by content matches, and the first such wins.
            for (int i = 0; i < _run.Residents.Count && i < _views.Count; i++)
            {
                ValeRunner.Resident r = _run.Residents[i];
                if (r.Sim != null && r.Sim.Alive && r.Seed != null && r.Seed == id)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Scores each living resident with chem data as the largest of c[16], 1.25·c[18],
        /// 0.8·c[17] and 0.9·c[20]; e.g. c[16] 0.4 and c[18] 0.4 scores 0.5. s starts at -1, so the
        /// first scored resident is taken even at zero; the strict &gt; keeps the earlier index on
        /// ties, and -1 means no living resident.
        /// </summary>
        private int CfNeediest()
        {
            int k = -1;
            double s = -1;
            for (int i = 0; i < _run.Residents.Count && i < _views.Count; i++)
            {
                Sim sim = _run.Residents[i].Sim;
                if (sim == null || !sim.Alive || sim.Chem == null)
                {
                    continue;
                }
                float[] c = sim.Chem;
                double b = Math.Max(Math.Max((double)c[16], c[18] * 1.25), Math.Max(c[17] * 0.8, c[20] * 0.9));
                if (b > s)
                {
                    s = b;
                    k = i;
                }
            }
            return k;
        }

        /// <summary>
        /// Records the seed of view i's resident as the watched one and passes it to BuddyFocus
        /// under the active archive slot unless in showcase; CfWatchPersist copies it into the
        /// record later.
        /// </summary>
        private void CfWatched(int i)
        {
            if (i >= 0 && i < _views.Count && _views[i].R != null)
            {
                _cfWatch = _views[i].R.Seed;
                if (!_showcase)
                {
                    BuddyFocus.Watched(ArchiveSlot.Active, _cfWatch);
                }
            }
        }

        // The closing line each living buddy leaves, written from its own state.
        private void CfLeft()
        {
            // Showcase runs and a missing run leave no closing lines.
            if (_showcase || _run == null)
            {
                return;
            }
            string arch = ArchiveSlot.Active;
            for (int i = 0; i < _run.Residents.Count; i++)
            {
                ValeRunner.Resident r = _run.Residents[i];
                Sim sim = r.Sim;
                // Only living residents with a seed get a line; dead ones keep whatever was stored
                // before.
                if (sim != null && sim.Alive && !string.IsNullOrEmpty(r.Seed))
                {
                    string words = null;
                    // If CfLeftWords throws, words stays null and BuddyFocus.Left is still called,
                    // the same as a buddy with no line.
                    try
                    {
                        words = CfLeftWords(sim);
                    }
                    catch (Exception e)
                    {
                        Debug.Log("[VALE] left words: " + e.Message);
                    }
                    BuddyFocus.Left(arch, r.Seed, words);
                }
            }
        }

        // The closing prose forgets every buddy.
        private void CfLeftForget()
        {
            // Unlike CfLeft, every seeded resident is cleared with null, living or not.
            if (_showcase || _run == null)
            {
                return;
            }
            string arch = ArchiveSlot.Active;
            for (int i = 0; i < _run.Residents.Count; i++)
            {
                if (!string.IsNullOrEmpty(_run.Residents[i].Seed))
                {
                    BuddyFocus.Left(arch, _run.Residents[i].Seed, null);
                }
            }
        }

        // One buddy's closing line, written from its own state (null: no line).
        private string CfLeftWords(Sim sim)
        {
            // The order of checks sets the priority: asleep, then hurting, then a loud drive, then
            // the last action.
            if (Reports.IsAsleep(sim))
            {
                return Reports.HearthActOf(sim, out HearthActView ha) && ha.InBed
                    ? "Asleep in its bed when you left."
                    : "Asleep when you left.";
            }
            if (ThoughtWords.Mood(sim) == "hurting")
            {
                return "Hurting when you left.";
            }
            string drive = ThoughtWords.LoudestDrive(sim, out int band);
            // A drive needs band 2 or more; band 3 and up takes column 2 of its CF_NEED_WORDS row,
            // band 2 takes column 1, so column 0 is not read here.
            if (drive != null && band >= 2)
            {
                // A drive not listed in CF_NEED_FACE falls through to the action line.
                int row = Array.IndexOf(CF_NEED_FACE, drive);
                if (row >= 0)
                {
                    return CF_NEED_WORDS[row][band >= 3 ? 2 : 1] + " when you left.";
                }
            }
            // During the first 3 seconds of _openT, a buddy not asleep, hurting or loudly driven
            // gets no line.
            if (_openT < 3f)
            {
                return null;
            }
            string act = ThoughtWords.ActWhenLeft(sim.LastAction);
            // The act text gets its first letter raised, so an act "resting" becomes "Resting when
            // you left."; a null act gives no line.
            return act == null ? null : char.ToUpperInvariant(act[0]) + act.Substring(1) + " when you left.";
        }

        // The watched buddy is archived only when it changes.
        private void CfWatchPersist()
        {
            if (_showcase || _hrow == null || string.IsNullOrEmpty(_cfWatch))
            {
                return;
            }
            // An unchanged watched buddy writes nothing, so the record is touched only on a
            // change.
            if (_cfWatch == _cfWatchSaved)
            {
                return;
            }
            _hrow.Watched = _cfWatch;
            _cfWatchSaved = _cfWatch;
        }

        // A face tap: a followed buddy is let go, a selected one is followed, any other is flown to.
        private bool CfFaceTap(int i)
        {
            // False when the B.ValeFaceGo check fails, the guide is up or the index is out of
            // range, so the caller can treat the tap some other way.
            if (!UiLayout.KB(B.ValeFaceGo) || Guide.On || i < 0 || i >= _views.Count)
            {
                return false;
            }
            // Repeated taps cycle: an unselected face is flown to and selected, a selected one is
            // followed, a followed one is released.
            if (_sel == i && _follow)
            {
                _sel = -1;
                _follow = false;
                _cfFly = -1;
                return true;
            }
            if (_sel == i)
            {
                _follow = true;
                // Following cancels any fly; CfTick also drops a fly whenever _follow is set.
                _cfFly = -1;
                _pairK = 0;
                _followK = 1;
                ValeFeel.Select();
                return true;
            }
            CfGoTo(i);
            return true;
        }

        // GO TO: fly onto the buddy (the radius drawn in only when that is a zoom in) and select it.
        private void CfGoTo(int i)
        {
            if (i < 0
                || i >= _views.Count)
            {
                return;
            }
            RV v = _views[i];
            Select(i, true);
            // Flying and following are exclusive, so following is cleared before the fly starts.
            _follow = false;
            _panYT = 0;
            // -1 clears the pending radius and phi targets so no other glide competes with the
            // fly.
            _radWant = -1;
            _phWant = -1;
            _cfFly = i;
            _cfFlyK = 0;
            // The fly starts from the current target and radius, not from the buddy.
            _cfFlyFrom = _tgt;
            _cfFlyRad0 = _rad;
            // Min means a fly never zooms out: _rad 10 with a framing radius 14 keeps 10 and
            // _cfFlyZoom stays false; _rad 20 with framing 12 zooms from 20 to 12.
            _cfFlyRad1 = Mathf.Min(_rad, CfRadFor(v, UiLayout.K(B.ValeOpenFrac)));
            _cfFlyZoom = _cfFlyRad1 < _rad - 0.1f;
        }

        private void CfZoomed()
        {
            // Marks that the player zoomed during the stage, so the stage neither reframes nor
            // restores the radius, and stops the fly's radius lerp.
            _cfStageZoomed = true;
            _cfFlyZoom = false;
        }

        // ---------------- Focus mode ----------------

        // Once a frame: reads the layout switches, opens the fly toward a newcomer, drives the
        // fly, decides the stage, guards the camera's theta and ticks the night glow.
        private void CfTick(float dt, bool handBusy)
        {
            _cfOpen = UiLayout.KB(B.ValeOpenBuddy);
            _cfStageOn = UiLayout.KB(B.ValeStageUp);
            _cfFace = UiLayout.KB(B.ValeFaceGo);
            _cfSee = UiLayout.KB(B.ValeSeeHold);
            _cfGlow = UiLayout.KB(B.ValeNightGlow);
            // A selection counts only when it is valid in both the views and the residents.
            bool selOk = _sel >= 0 && _sel < _views.Count && _sel < _run.Residents.Count;

            if (!selOk)
            {
                _cfTopNeed = 0;
                _cfBotNeed = 0;
            }
            else if (Time.unscaledTime - _cfTopT > CS_GAP)
            {
                // Once CS_GAP has passed since _cfTopT, the top need shrinks by 70·UIKit.Scale per
                // second, never below 0; at scale 1 and dt 0.1 that is 7 per frame. The bottom
                // need is not decayed here.
                _cfTopNeed = Mathf.Max(0, _cfTopNeed - 70 * UIKit.Scale * dt);
            }

            if (_cfOpenFor >= 0)
            {
                // _cfOpenFor is cleared before use so the snap happens in one frame only.
                int oi = _cfOpenFor;
                _cfOpenFor = -1;
                if (oi < _views.Count)
                {
                    RV v = _views[oi];
                    // The open snaps rather than glides: target at the eye line, radius from
                    // B.ValeOpenFrac, phi clamped between HV_PHI and 1.12 rad, theta guarded at
                    // once.
                    _tgt = v.Pos + Vector3.up * CfEyeY(v);
                    _rad = CfRadFor(v, UiLayout.K(B.ValeOpenFrac));
                    _radWant = -1;
                    _ph = Mathf.Clamp(_ph, HV_PHI, 1.12f);
                    _phWant = -1;
                    CfGuardTheta(true);
                }
            }

            if (_cfFly >= 0)
            {
                // The fly is dropped when its index is past the views, the selection moved, the
                // buddy is followed, the hand is busy, a home is open or a tour runs.
                if ((_cfFly >= _views.Count || _cfFly != _sel || _follow) || handBusy
                    || _hvHome >= 0 || _tour >= 0)
                {
                    _cfFly = -1; // superseded: the buddy left, was followed, or the vale went elsewhere
                }
                else
                {
                    // Progress takes 0.9 s; k is the smoothstep 3k²−2k³, so progress 0.25 gives
                    // about 0.156 and 0.5 gives 0.5.
                    _cfFlyK = Mathf.Min(1, _cfFlyK + dt / 0.9f);
                    float k = _cfFlyK * _cfFlyK * (3 - 2 * _cfFlyK);
                    RV v = _views[_cfFly];
                    // The end point is re-read each frame, so the fly tracks a buddy that moves
                    // meanwhile.
                    _tgt = Vector3.Lerp(_cfFlyFrom, v.Pos + Vector3.up * CfEyeY(v), k);
                    if (_cfFlyZoom)
                    {
                        _rad = Mathf.Lerp(_cfFlyRad0, _cfFlyRad1, k);
                    }
                    // At the end of a fly the theta guard glides rather than snaps.
                    if (_cfFlyK >= 1)
                    {
                        _cfFly = -1;
                        if (_cfOpen)
                        {
                            CfGuardTheta(false);
                        }
                    }
                }
            }

            // The stage: a followed buddy with a speech layer up; its end restores the radius
            // unless the player zoomed.
            bool session = ConsoleOpen || _sheet == Sheet.Speak || _sheet == Sheet.Give;
            // The stage needs the stage switch, no Classic, a valid selection being followed, a
            // speech layer, a free hand, no home open and no guide.
            bool stage = _cfStageOn && !Classic && selOk && _follow && session
                && !handBusy && _hvHome < 0 && !Guide.On;
            if (stage && !_cfStage)
            {
                _cfStage = true;
                _cfStageZoomed = false;
                // The radius to restore is the pending want if there is one, else the current
                // radius.
                _cfStageRad0 = _radWant > 0 ? _radWant : _rad;
            }
            if (stage)
            {
                // Reframing stops once the player zoomed, while _pairK is not near 0, or when the
                // free band is 40 px or less.
                if (!_cfStageZoomed && _pairK < 0.01f && _free.height > 40)
                {
                    // The room left between the stacks, floored at 40% of the band: free 800 with
                    // needs 300 and 250 gives 250, raised to 320.
                    float inner = Mathf.Max(_free.height * 0.4f,
                        _free.height - _cfTopNeed - _cfBotNeed);
                    float rWant = CfRadFor(_views[_sel],
                        UiLayout.K(B.ValeStageFrac) * inner / Mathf.Max(1, Screen.height));
                    float cur = _radWant > 0 ? _radWant : _rad;
                    // An 8% dead band keeps small changes in the needs from retargeting the radius
                    // every frame; at a radius of 12 a change must exceed 0.96.
                    if (Mathf.Abs(rWant - cur) > cur * 0.08f)
                    {
                        _radWant = rWant;
                    }
                }
            }
            else if (_cfStage)
            {
                _cfStage = false;
                // The radius comes back only when the player did not zoom, the hand is free and no
                // home is open.
                if (!_cfStageZoomed && !handBusy && _hvHome < 0)
                {
                    _radWant = _cfStageRad0;
                }
            }

            // One bounded theta guard step every CS_GAP seconds while the open is held close in.
            if (_cfOpen && selOk && _rad < GUIDE_ORBIT_MIN && _hvHome < 0
                && !Guide.On)
            {
                _cfGuardT -= dt;
                if (_cfGuardT <= 0)
                {
                    // Resetting the timer to CS_GAP allows at most one guard step per CS_GAP
                    // seconds.
                    _cfGuardT = CS_GAP;
                    CfGuardTheta(false);
                }
            }

            // The theta glide toward a guard's target (3 rad/s).
            if (!float.IsNaN(_cfThWant))
            {
                // DeltaAngle works in degrees and returns the shortest signed difference, so theta
                // always glides the short way round.
                float d = Mathf.DeltaAngle(_th * 57.29578f, _cfThWant * 57.29578f) * Mathf.Deg2Rad;
                // The glide ends within 0.01 rad of the target, or as soon as _g is G.Drag or
                // G.Pinch.
                if (Mathf.Abs(d) < 0.01f || _g == G.Drag || _g == G.Pinch)
                {
                    _cfThWant = float.NaN;
                }
                else
                {
                    // Each frame covers min(1, 3·dt) of the remaining angle; at dt 0.1 that is
                    // 30%, an easing approach rather than a fixed speed.
                    _th += d * Mathf.Min(1, dt * 3);
                }
            }

            CfGlowTick(selOk);
        }

        // The theta the guard looks for: the nearest theta either side whose camera point is
        // clear of the stage solids. snap: set at once; otherwise glided to.
        private void CfGuardTheta(bool snap)
        {
            // Without stage solids there is nothing to steer around.
            if (_stage == null || _stage.SolidCount == 0)
            {
                return;
            }
            // The lift offsets are taken off so the test uses the orbit's base phi and radius; a
            // base radius of 0.5 or less is left alone.
            float ph = _ph - _liftPh, rad = _rad - _liftRad;
            if (rad <= 0.5f)
            {
                return;
            }
            // Solids within rad + 1 of the target are gathered into the reused _cfNear list, and
            // only those are tested.
            _stage.SolidsNear(_tgt, rad + 1, _cfNear);
            // A camera already clear of the solids by the 0.3 margin keeps its theta.
            if (_cfNear.Count == 0 || !_stage.InSolid(CfCamAt(_th, ph, rad), _cfNear, 0.3f))
            {
                return;
            }
            // Tries up to 8 steps of READY_S on each side, the minus side first, so the nearest
            // clear theta wins and ties go to the minus side; if none of the 16 is clear, theta is
            // unchanged.
            for (int s = 1; s <= 8; s++)
            {
                for (int d = -1; d <= 1; d += 2)
                {
                    float th = _th + d * s * READY_S;
                    if (!_stage.InSolid(CfCamAt(th, ph, rad), _cfNear, 0.3f))
                    {
                        if (snap)
                        {
                            _th = th;
                            _cfThWant = float.NaN;
                        }
                        else
                        {
                            _cfThWant = th;
                        }
                        return;
                    }
                }
            }
        }

        // The camera position at (th, ph, rad) (the orbit's own arithmetic).
        private Vector3 CfCamAt(float th, float ph, float rad)
        {
            float sp = Mathf.Sin(ph);
            // Phi is measured from straight up and theta around the target: ph 0 puts the camera
            // above it, and th 0 with ph π/2 puts it on the −z side.
            return _tgt + rad * new Vector3(
                sp * Mathf.Sin(th), Mathf.Cos(ph), -sp * Mathf.Cos(th));
        }

        // The free band with the stacks' top and bottom needs taken off.
        private Rect CfStageRect(Rect fr)
        {
            if (!_cfStageOn || _sel < 0)
            {
                return fr;
            }
            // The top need is capped at 34% of the band height and the bottom need at 26%.
            float top = Mathf.Min(_cfTopNeed, fr.height * 0.34f);
            float bot = Mathf.Min(_cfBotNeed, fr.height * 0.26f);
            // The bottom edge is kept at least 8 px below the new top, so the rect cannot turn
            // inside out when the band is short.
            return Rect.MinMaxRect(fr.x, fr.y + top, fr.xMax, Mathf.Max(fr.y + top + 8, fr.yMax - bot));
        }

        // The selected buddy's screen box, worked out on repaint only.
        private void CfBudBox(bool selOk)
        {
            // Only the repaint event recomputes the box; other events keep the last one.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            // The flag is cleared before the checks, so a box from an earlier frame is not used
            // when they fail.
            _cfBudOk = false;
            if (!(_cfStageOn || UiLayout.KB(B.ValeMoments)) || !selOk || _cam == null)
            {
                return;
            }
            RV v = _views[_sel];
            Vector3 f = WorldToScreen(v.DrawnPos), t = WorldToScreen(v.Head + Vector3.up * 0.3f);
            // A point with z at or below 0 is treated as off the view, so no box is made.
            if (f.z <= 0 || t.z <= 0)
            {
                return;
            }
            // The y values are flipped against Screen.height, giving sy for the top over the head
            // and fy for the feet in top-down coordinates.
            float sy = Screen.height - t.y, fy = Screen.height - f.y;
            // The box is at least 8 px tall, 0.85 as wide as it is tall, and centred on the feet's
            // x.
            float ch = Mathf.Max(8, fy - sy), cw = ch * 0.85f;
            _cfBud = new Rect(f.x - cw / 2, sy, cw, ch);
            _cfBudOk = true;
        }

        // A card over the buddy's box moves to its right, else its left; when neither side
        // clears, the card keeps its place.
        private void CfDock(ref float x, ref float y, float w, float h, Rect free)
        {
            // No docking without the stage switch, a box made this repaint, or a band at least 8
            // px wide.
            if (!_cfStageOn || !_cfBudOk || free.width < 8)
            {
                return;
            }
            Rect b = _cfBud;
            float k = UIKit.Scale;
            Rect card = new Rect(x, y, w, h);
            if (!card.Overlaps(b))
            {
                return;
            }
            // The new y centres the card on the box, clamped inside the band with 4·scale margins;
            // the Max keeps the upper bound from falling below the lower one for a tall card.
            float nd = Mathf.Clamp(b.center.y - h / 2, free.y + 4 * k, Mathf.Max(free.y + 4 * k, free.yMax - h - 4 * k));
            // The right side is tried first with an 8·scale gap: at scale 1, a box ending at 300
            // and a card 200 wide in a band ending at 600 gives 508 ≤ 596, so x becomes 308.
            if (b.xMax + 8 * k + w <= free.xMax - 4 * k)
            {
                x = b.xMax + 8 * k;
                y = nd;
            }
            else if (b.x - 8 * k - w >= free.x + 4 * k)
            {
                x = b.x - 8 * k - w;
                y = nd;
            }
        }

        // The night light: the selected living buddy, not carried, wears a soft light in a hue
        // from its own colour during the night part of the day.
        private void CfGlowTick(bool selOk)
        {
            if (_fx == null)
            {
                return;
            }
            // Night is a time of day in [0, 0.25).
            bool nightOk = _todT >= 0 && _todT < 0.25;
            bool wantOn = _cfGlow && nightOk && selOk
                && _views[_sel].R != null && _views[_sel].R.Sim != null && _views[_sel].R.Sim.Alive
                && _carry != _views[_sel];
            if (!wantOn)
            {
                // The glow is switched off once, on the first frame it stops being wanted, by
                // passing null with strength 0.
                if (_cfGlowFor != -1)
                {
                    _cfGlowFor = -1;
                    _fx.NightGlow(null, _cfGlowCol, 1, 0);
                }
                return;
            }
            RV v = _views[_sel];
            // The colour is worked out only when the glowing buddy changes; Hsl takes the hue in
            // 0..1, so the hue is divided by 360, with saturation 0.78 and lightness 0.62.
            if (_cfGlowFor != _sel)
            {
                _cfGlowFor = _sel;
                _cfGlowCol = ThreeCol.Hsl(v.R.T.hue / 360.0, 0.78, 0.62);
            }
            // The glow is sized by the buddy's body height and uses the strength from
            // B.ValeNightGlowA.
            _fx.NightGlow(v.DrawnPos, _cfGlowCol, CfBodyH(v), UiLayout.K(B.ValeNightGlowA));
        }

        // ---------------- The living wilds ----------------

        // The wild view opens: the critter kit loaded or refused, the views made, the name table
        // hooked and the snow colour set from the wilds' theme.
        private void CrittersOpen()
        {
            // Closing first disposes any earlier views and unhooks names, so opening twice does
            // not leave views behind.
            CrittersClose();
            if (_world == null || _run == null)
            {
                return;
            }
            // The kit is started only if it is not ready, not loading and not failed; preloaded
            // assets come first, then a recorded problem, else a coroutine load.
            if (!CritterKit.Ready && !CritterKit.Loading && CritterKit.Problem == null)
            {
                if (_assets != null && _assets.Wilds != null)
                {
                    CritterKit.Use(_assets.Wilds);
                }
                else if (_assets != null && !string.IsNullOrEmpty(_assets.WildsProblem))
                {
                    CritterKit.Refuse(_assets.WildsProblem);
                }
                else
                {
                    StartCoroutine(CritterKit.Load());
                }
            }
            _critters = new CritterView(_world);
            _web = new WildWebView();
            // The delegate is made once and reused, so CrittersClose can check by equality whether
            // NameOf is still this hook.
            if (_cwNames == null)
            {
                _cwNames = CritterName;
            }
            ThoughtWords.NameOf = _cwNames;
            WildsState wb = _run.Vale != null ? _run.Vale.Wilds : null;
            int wildTheme = wb != null ? wb.Theme : 0;
            // Theme 3 gets a dark grey snow, theme 2 a pale blue one, and any other theme,
            // including no wilds, a near white.
            BodyTraces.SnowColour = wildTheme == 3 ? new Vector4(0.36f, 0.34f, 0.35f, 1)
                : wildTheme == 2 ? new Vector4(0.8f, 0.94f, 1, 1) : new Vector4(0.92f, 0.96f, 1, 1);
            // Clearing _cwOf makes the next CritterWatch pass take a fresh baseline for every slot
            // instead of announcing bits the buddies already had.
            for (int i = 0; i < _cwOf.Length; i++)
            {
                _cwOf[i] = null;
                _cwPounce[i] = _cwDig[i] = _cwSplash[i] = -1;
            }
            _cwT = 0;
            _cwAmbT = 0;
            _cwKitSaid = false;
            Debug.Log("[VALE] critters: the view is up (" + Critters.SLOTS + " critter slots; the kit "
                + (CritterKit.Ready ? "ready" : CritterKit.Problem != null ? "FAILED" : "loading") + ")");
        }

        private void CrittersClose()
        {
            if (_critters != null)
            {
                _critters.Dispose();
                _critters = null;
            }
            if (_web != null)
            {
                _web.Dispose();
                _web = null;
            }
            // NameOf is cleared only if it still points at this screen's hook, so another hook set
            // since is left alone.
            if (_cwNames != null && ThoughtWords.NameOf == _cwNames)
            {
                ThoughtWords.NameOf = null;
            }
            // -1 is the same no-weather value CrittersTick sets when there are no wilds.
            RV.WildsWeather = -1;
        }

        // The shown name of the resident whose seed (or genome seed) matches.
        private string CritterName(string seed)
        {
            // Returns null without a run or seed; otherwise the first resident whose Seed or sim
            // GenomeSeed equals the seed by ordinal comparison, else null.
            if (_run == null || seed == null)
            {
                return null;
            }
            for (int i = 0; i < _run.Residents.Count; i++)
            {
                ValeRunner.Resident r = _run.Residents[i];
                if (r == null)
                {
                    continue;
                }
                if (string.Equals(r.Seed, seed, StringComparison.Ordinal)
                    || (r.Sim != null && string.Equals(r.Sim.GenomeSeed, seed, StringComparison.Ordinal)))
                {
                    return r.Shown;
                }
            }
            return null;
        }

        // Every open frame: the weather for the buddies' glances, the critter figures, the web,
        // the ambience, and with wilds present the gazes, the lessons and the ambient sounds.
        private void CrittersTick(float dt)
        {
            if (_critters == null || _run == null || _stage == null)
            {
                return;
            }
            ValeShared v = _run.Vale;
            WildsState wb = v != null ? v.Wilds : null;
            // Without wilds the buddies see weather -1.
            RV.WildsWeather = wb != null ? Weather.At(v, v.Tick).Kind : -1;
            // Touch needs both wilds checks to pass; it is handed to the critters, the web and the
            // ambience, where it also zeroes the firefly count.
            bool touchOn = UiLayout.KB(B.ValeWildsCritters) && UiLayout.KB(B.ValeWilds);
            bool shed = _stage.WildsShed;
            _critters.Tick(dt, _t, v, _views, _cam, _W, _terrain, _run.Speed, touchOn,
                shed, _stage.Nightness);
            if (_web != null)
            {
                _web.Tick(dt, v, _W, _terrain, _cam, _views, touchOn);
            }
            ValeAmbience.Cam = _cam;
            ValeAmbience.Tick(dt, _stage.Nightness, v, touchOn ? _critters.Fireflies : 0, wb != null && UiLayout.KB(B.ValeWilds));

            // The banner shows once per open, since CrittersOpen clears _cwKitSaid.
            if (!_cwKitSaid && CritterKit.Problem != null)
            {
                _cwKitSaid = true;
                Banner("THE WILDS KIT DID NOT LOAD - the critters are drawn as points");
            }
            // The gazes, lessons and ambient sounds below all need a wilds state.
            if (wb == null)
            {
                return;
            }

            CritterGaze();
            CritterWatch(dt);
            CritterAmbient(dt, v);
        }

        // Each buddy glances at what its wild act is about; a hunt sparks at its halfway round,
        // and new act rounds hook the dig and splash sounds.
        private void CritterGaze()
        {
            // n is bounded by _cwOf's length so the per-slot arrays stay in range.
            int n = Math.Min(_views.Count, _cwOf.Length);
            for (int v = 0; v < n; v++)
            {
                RV rv = _views[v];
                if (!rv.WildsAny)
                {
                    continue;
                }
                WildsActView a = rv.WildsNow;
                // Acts 3, 4, 8 and 9 look at a critter found by S and I; 1, 2, 14 and 17 at the
                // ground point X, Y; 12 and 11 at that point raised by GLYPH_LIFE or GLANCE_S; 13
                // at the camera; other acts get no glance.
                switch (a.Act)
                {
                    case 3:
                    case 4:
                    case 8:
                    case 9:
                        Vector3 spot;
                        // S below 0 means no critter, and a failed WorldOf lookup also skips the
                        // glance.
                        if (a.S >= 0 && _critters.WorldOf(a.S, a.I, out spot))
                        {
                            rv.GlanceAt(spot, 0.3f);
                        }
                        break;
                    case 1:
                    case 2:
                    case 14:
                    case 17:
                        rv.GlanceAt(RV.UnitToUnity(_W, _terrain, a.X, a.Y), 0.3f);
                        break;
                    case 12:
                        rv.GlanceAt(RV.UnitToUnity(_W, _terrain, a.X, a.Y) + Vector3.up * GLYPH_LIFE, 0.3f);
                        break;
                    case 11:
                        rv.GlanceAt(RV.UnitToUnity(_W, _terrain, a.X, a.Y) + Vector3.up * GLANCE_S, 0.3f);
                        break;
                    case 13:
                        if (_cam != null)
                        {
                            rv.GlanceAt(_cam.transform.position, 0.3f);
                        }
                        break;
                }
                // The spark fires once per act round, when the vale round reaches the act round
                // plus half of ACT_ROUNDS[4]; with ActRound 10 and a length of 6 it fires at round
                // 13.
                if (a.Act == 4
                    && a.ActRound != _cwPounce[v]
                    && _run.Vale.Round >= a.ActRound + WildsTune.ACT_ROUNDS[4] / 2)
                {
                    _cwPounce[v] = a.ActRound;
                    if (a.S >= 0)
                    {
                        _critters.SparkAt(a.S, a.I);
                    }
                }
                // Each new act round hooks its sound once; storing the round in _cwDig or
                // _cwSplash stops repeats within it.
                if ((a.Act == 2 || a.Act == 1
                        || a.Act == 17)
                    && a.ActRound != _cwDig[v])
                {
                    _cwDig[v] = a.ActRound;
                    CritterSounds.Hook(5, rv.Pos, 1f);
                }
                if (a.Act == 5 && a.ActRound != _cwSplash[v])
                {
                    _cwSplash[v] = a.ActRound;
                    CritterSounds.Hook(2, rv.Pos, 1f);
                }
            }
        }

        // Every CS_GAP seconds: a buddy's new firsts or newly known species become its lesson
        // line, with a glyph and feel when loud. A new sim only records its bits.
        private void CritterWatch(float dt)
        {
            // The countdown limits lesson checks to one pass every CS_GAP seconds.
            _cwT -= dt;
            if (_cwT > 0)
            {
                return;
            }
            _cwT = CS_GAP;
            float t = Time.unscaledTime;
            int n = Math.Min(_views.Count, _cwOf.Length);
            for (int v = 0; v < n; v++)
            {
                RV rv = _views[v];
                Sim sim = rv.R.Sim;
                WildsLife life = sim != null ? sim.Wilds : null;
                // A new sim in a slot only records its current bits, so what it already knew is
                // never announced.
                if (!ReferenceEquals(_cwOf[v], sim))
                {
                    _cwOf[v] = sim;
                    _cwFirsts[v] = life != null ? life.Firsts : 0;
                    _cwKnown[v] = life != null ? life.KnownSpecies : 0;
                    continue;
                }
                if (life == null || !sim.Alive)
                {
                    continue;
                }
                // Only bits newly set since the last pass count: before 0b0101 and now 0b0111
                // gives 0b0010. The stored bits are updated even when nothing is new.
                int nf = life.Firsts & ~_cwFirsts[v], nk = life.KnownSpecies & ~_cwKnown[v];
                _cwFirsts[v] = life.Firsts;
                _cwKnown[v] = life.KnownSpecies;
                if (nf == 0 && nk == 0)
                {
                    continue;
                }
                // The 32768 bit among the new firsts has priority; new first bits without it
                // produce no line.
                if ((nf & 32768) != 0)
                {
                    rv.LessonLine = "learned to garden";
                    rv.LessonT0 = t;
                    // The glyph appears only when Loud(v) is true, and the feel plays only for the
                    // selected buddy.
                    if (Loud(v))
                    {
                        rv.GlyphTex = PlayGlyphs.Garden();
                        rv.GlyphBad = false;
                        rv.GlyphT0 = t;
                        if (v == _sel)
                        {
                            ValeFeel.Lesson();
                        }
                    }
                }
                else if (nk != 0)
                {
                    int sp = 0;
                    // Picks the lowest new species bit from 0 to 8, e.g. nk 0b1100 gives 2; new
                    // bits only above 8 leave sp at 9.
                    while (sp < 9 && (nk & (1 << sp)) == 0)
                    {
                        sp++;
                    }
                    rv.LessonLine = ThoughtWords.Discovered(sp);
                    rv.LessonT0 = t;
                    if (Loud(v))
                    {
                        rv.GlyphTex = PlayGlyphs.Discovery();
                        rv.GlyphBad = false;
                        rv.GlyphT0 = t;
                        if (v == _sel)
                        {
                            ValeFeel.Lesson();
                        }
                    }
                }
            }
        }

        // Once a second: the wet, wind and bird ambience from the weather and the bird population.
        private void CritterAmbient(float dt, ValeShared v)
        {
            _cwAmbT -= dt;
            if (_cwAmbT > 0)
            {
                return;
            }
            // Ambience is updated once a second, not every frame.
            _cwAmbT = 1;
            WeatherNow wx = Weather.At(v, v.Tick);
            // Wet and wind are scaled by 1/255; channel 3 is the vale's population of kind 3 over
            // its cap, the cap floored at 1.
            CritterSounds.Ambient(0, wx.Wet / 255f);
            CritterSounds.Ambient(1, wx.Wind / 255f);
            CritterSounds.Ambient(3, Wilds.Pop(v, 3) / (float)Math.Max(1, Critters.Cap(3)));
        }

        // The debug save's slot: the sandboxes' names, else the active archive slot.
        private string DevSlot()
        {
            // The preview sandbox takes precedence over the hand flags.
            if (_devPreview)
            {
                return "sandbox-preview";
            }
            if (_devHand || _devV16 || _devB8 || _devAct)
            {
                return "sandbox-hand";
            }
            return ArchiveSlot.Active;
        }

        /// <summary>
        /// Does nothing with the store.
        /// </summary>
        private void DevSeedSandbox(ArchiveStore store)
        {
        }

        /// <summary>
        /// Always false, so the preview is not refused here.
        /// </summary>
        private bool DevPreviewRefused()
        {
            return false;
        }

        /// <summary>
        /// Always true.
        /// </summary>
        private bool DevPreviewBegin()
        {
            return true;
        }

        private string DevPreviewText()
        {
            // Callers get the preview text or an exception; an empty or null text counts as
            // absent.
            if (string.IsNullOrEmpty(_previewText))
            {
                throw new InvalidOperationException("the deed preview is DEV-only: it opens only in the latched preview sandbox with a pushed layout");
            }
            return _previewText;
        }

        // The preview's own kit; "base" until set.
        private string DevPreviewKit()
        {
            return _previewKit ?? "base";
        }

        /// <summary>
        /// Returns the cached family only when its id equals kit by string content; any other kit,
        /// or no cache, gives null.
        /// </summary>
        private KitSet DevPreviewFamily(string kit)
        {
            if (_previewFamilyId != null && _previewFamilyId == kit)
            {
                return _previewFamily;
            }
            return null;
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        private void DevPreviewLoadKit()
        {
        }

        /// <summary>
        /// Always false, so no dev restore is reported.
        /// </summary>
        private bool DevRestore(ArchiveStore store)
        {
            return false;
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        private void DevStart()
        {
        }

        // This frame's time of day: the clock (DayFrac) unless a sandbox holds it fixed.
        private double TodNow()
        {
            // A non-negative _devTod overrides the clock; any negative value means the clock's
            // time.
            return _devTod >= 0 ? _devTod : VM.TodTFromClock(DayFrac());
        }
    }
}

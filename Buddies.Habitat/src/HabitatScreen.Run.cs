/*
 * Opens a deed's vale, first loading its kit family in a coroutine when that family is still
 * pending, and then drives every per-frame system from Update. Bodies join through Invite and
 * leave through stasis, set-aside, growing up, burial or echo cleanup. Each removal keeps _views
 * parallel to the runner's residents and shifts the index fields _sel, _gRes and _petWho so they
 * still name the same body. Saves either run on the caller's thread or go to a thread-pool worker
 * that sets _saveBusy and freezes the runner's clock. PollSave later thaws the clock, and WaitSave
 * blocks any roster change while a save is still writing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Buddies.Body;
using Buddies.Cards.Life;
using Buddies.Core;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;

namespace Buddies.Habitat
{
    /// <summary>
    /// THE VALE as one screen in the app: opens a deed's vale and its kit
    /// family, lets bodies arrive, rest in stasis, be born, grow up or be
    /// buried, runs the world and the lens each frame, and saves every life
    /// and the vale itself (round-robin, or whole, on a background thread).
    /// </summary>
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        /// <summary>
        /// True only when the deed names a kit family other than empty or "base" that has neither
        /// loaded nor recorded a FamilyWhy result. For the "preview" deed whose family is not on
        /// the shelf, the dev preview family decides instead.
        /// </summary>
        private bool FamilyPending(string deed)
        {
            var fam = KitOfDeed(deed);
            if (string.IsNullOrEmpty(fam) || fam == "base") return false;
            if (deed == "preview" && DeedShelf.KitOf(fam) == null)
                return DevPreviewFamily(fam) == null;
            return ValeAssets.Family(fam) == null && ValeAssets.FamilyWhy(fam) == null;
        }
        /// <summary>
        /// A coroutine that does nothing when the family is not pending. For a shelf-less preview
        /// family it loads the dev kit at once and stops.
        /// </summary>
        private System.Collections.IEnumerator PrepareFamily(string deed)
        {
            if (!FamilyPending(deed)) yield break;
            string fam = KitOfDeed(deed);
            if (deed == "preview" && DeedShelf.KitOf(fam) == null)
            {
                DevPreviewLoadKit();
                yield break;
            }
            // _msg shows the loading text only while LoadFamily's enumerator runs, then gets back
            // whatever it held before.
            string keep = _msg;
            _msg = "loading the kit family " + fam + "...";
            yield return ValeAssets.LoadFamily(fam, null);
            _msg = keep;
        }
        /// <summary>
        /// The current vale always closes first with the tag "switch". A vale whose family is ready
        /// opens in this same frame; otherwise opening waits on a coroutine.
        /// </summary>
        private void EnterDeed(string deed)
        {
            Close("switch");
            if (!FamilyPending(deed))
            {
                // An exception from Open goes to Fail and does not propagate to the caller.
                try { Open(deed); }
                catch (System.Exception e) { Fail("THE VALE FAILED TO OPEN", e); }
                return;
            }
            StartCoroutine(EnterAfterFamily(deed));
        }

        /// <summary>
        /// Open runs only after the nested family coroutine has finished, whatever the load's
        /// outcome, and any failure goes to Fail.
        /// </summary>
        private System.Collections.IEnumerator EnterAfterFamily(string deed)
        {
            yield return PrepareFamily(deed);

            try { Open(deed); }
            catch (System.Exception e) { Fail("THE VALE FAILED TO OPEN", e); }
        }
        /// <summary>The home view of the kit's layout (v:4).</summary>
        private void HomeView()
        {
            // The camera stays untouched when there is no layout, no home, or any of the six home
            // values is NaN or infinite.
            var h = _layout != null ? _layout.Home : null;
            if (h == null) return;
            if (!IsFinite(h.Theta) || !IsFinite(h.Phi)
                || !IsFinite(h.Radius)) return;        // a bad home is not a crash
            if (!(IsFinite(h.Tx) && IsFinite(h.Ty)
                && IsFinite(h.Tz))) return;
            _tgt = ValeStage.ToUnity(h.Tx, h.Ty, h.Tz);
            // Radius is clamped to 4..110 and phi to 0.22..1.5, while theta is taken as is. For
            // example, a home radius of 200 gives 110. Setting _radWant and _phWant to -1 leaves
            // no pending zoom or tilt; Update treats a negative _radWant as none.
            _rad = Mathf.Clamp((float)h.Radius, 4f, 110f);
            _radWant = -1f;
            _th = (float)h.Theta;
            _ph = Mathf.Clamp((float)h.Phi, 0.22f, 1.5f);
            _phWant = -1f;
            // Following is switched off so the frame's follow step does not pull the target away
            // from the home view.
            _follow = false;
            UnityEngine.Debug.Log("[VALE] home view (v:4): theta "
                + h.Theta.ToString("0.00") + " phi " + h.Phi.ToString("0.00")
                + " radius " + h.Radius.ToString("0.0") + " target "
                + h.Tx.ToString("0.0") + ", " + h.Ty.ToString("0.0") + ", "
                + h.Tz.ToString("0.0"));
        }

        private static bool IsFinite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        // =================== starting ===================

        private bool ArriveAt(EntityRow row, Sim life, int slot)
        {
            // Places slot k at angle k*2.39996 rad and distance 0.06+0.035k around the plate
            // centre, with y squashed by 0.7. Slot 0 lands at (0.56, 0.5); slot 2 has angle 4.80
            // and distance 0.13, giving about (0.511, 0.409).
            double a = slot * 2.39996, rr = 0.06 + 0.035 * slot;
            double ux = 0.5 + Math.Cos(a) * rr, uy = 0.5 + Math.Sin(a) * rr * 0.7;
            // The spiral spot is moved to the nearest open cell before the runner's Arrive decides
            // whether the body joins.
            OpenCellNear(ref ux, ref uy);
            return _run.Arrive(row, life, ux, uy);
        }
        /// <summary>Nudge (ux, uy) to the nearest open plate cell (ring by ring at this plate's own
        /// resolution), so a buddy spawns in the living part of the window.</summary>
        private void OpenCellNear(ref double ux, ref double uy)
        {
            // A zero grid byte is an open cell. The search walks square rings of growing Chebyshev
            // radius L around the start cell, row by row from the ring's top-left corner, and
            // moves the spot to the centre of the first open cell. With n=64 and ux=0.511, cx is
            // 32; if that cell is closed and (31, cy-1) is open, ux becomes 31.5/64.
            byte[] g = _run.Vale.Grid; int n = _run.Vale.GridN;
            if (g == null || n <= 0) return;
            // Clamping keeps an input of exactly 1.0 inside the last cell.
            int cx = Mathf.Clamp((int)(ux * n), 0, n - 1), cy = Mathf.Clamp((int)(uy * n), 0, n - 1);
            for (int L = 0; L < n; L++)
            {
                for (int dy = -L; dy <= L; dy++)
                {
                    for (int dx = -L; dx <= L; dx++)
                    {
                        // Cells inside the ring were already tried at smaller L, so only the
                        // ring's border counts.
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != L) continue;
                        int ix = cx + dx, iy = cy + dy;
                        // Cells off the plate or with a nonzero byte are passed over.
                        if (ix < 0 || iy < 0 || ix >= n || iy >= n || g[iy * n + ix] != 0) continue;
                        ux = (ix + 0.5) / n; uy = (iy + 0.5) / n; return;
                    }
                }
            }
            // a fully closed plate: the caller's own spot stands
        }
        /// <summary>ADD: a picked body arrives as a resident of this vale.</summary>
        private int Invite(EntityRow row)
        {
            // Every refusal below shows a banner and returns -1. A body that already lives here
            // returns its resident index instead of being added twice.
            if (_showcase) { UnityEngine.Debug.Log("[VALE] invite: " + row.Id.Substring(0, 12) + " " + row.Name + " not added -- THE SHOWCASE is view only"); ShowcaseNo(); return -1; }
            var res = _run.Find(row.Id);
            if (res != null)
            {
                UnityEngine.Debug.Log("[VALE] invite: " + row.Id.Substring(0, 12) + " " + row.Name
                    + " already lives here -- followed, not woken twice");
                Banner(BuddyName.Upper(row) + " ALREADY LIVES HERE");
                return _run.IndexOf(res);
            }
            // A species vale counts only adults against RosterCap but stops at 24 residents in
            // all. Any other vale counts every resident. With a cap of 4, a species vale with 3
            // adults and 10 young still takes one more.
            if (_run.Species ? _run.Adults() >= RosterCap || _run.Residents.Count
                            >= 24
                             : _run.Residents.Count >= RosterCap)
            { Banner("THE VALE IS FULL (" + RosterCap + ")"); return -1; }
            if (_store.ValeBudgetOn)
            {
                // The budget check weighs the current residents' seeds plus the newcomer's id.
                var in2 = new List<string>(_run.Residents.Count);
                for (int i = 0; i < _run.Residents.Count; i++) in2.Add(_run.Residents[i].Seed);
                if (_store.OverValeBudget(in2, row.Id))
                { Banner(BuddyName.Upper(row) + " IS TOO HEAVY FOR THE ROOM LEFT IN THE VALE"); return -1; }
            }
            string tag = _store.ShelfTag(row.Id);
            if (tag != null)
            { Banner(BuddyName.Upper(row) + " IS " + tag + " - it cannot live in a vale"); return -1; }
            // Loading, and in a species vale first giving the body a species life, happens before
            // the alive and species checks, so those checks see the life that would join.
            Sim life = _store.LoadLife(row);
            // a species vale gives a body its species life before it joins
            if (_run.Species && !Identity.IsSpecies(life)) life = Succession.Ensure(_store, row, life);
            if (!life.Alive)
            { Banner(BuddyName.Upper(row) + " IS AN ECHO - it cannot live in a vale"); return -1; }
            // This mismatch catches a non-species life left in a species vale after Ensure, or a
            // species life offered to a non-species vale.
            if (Identity.IsSpecies(life) != _run.Species)
            {
                Banner("A VALE HAS ONE SPECIES - " + BuddyName.Upper(row) + " CANNOT LIVE HERE");
                UnityEngine.Debug.LogWarning("[VALE] invite REFUSED " + row.Id.Substring(0, 12) + " " + row.Name
                    + " -- A VALE HAS ONE SPECIES (nothing changed)");
                return -1;
            }
            // The body is not added while a background save may still be packing the vale.
            if (!WaitSave()) { Banner("STILL SAVING - TAP TO INVITE AGAIN IN A MOMENT"); return -1; }
            // The current count becomes the slot, so each newcomer takes the next spiral spot. The
            // resident read back below is the last one in the list.
            if (!ArriveAt(row, life, _run.Residents.Count)) return -1;
            // ONE RESIDENCE: moving is OUT then IN - pull the body off any other den's
            // roster once it has joined this one, or two dens would each carry its own copy of it.
            foreach (var other in _store.Habitats())
            {
                if (other.DeedId == _deed) continue;
                // Rosters are comma-separated ids. Only the first match is removed, and only dens
                // that actually changed are written back.
                var keep = System.Linq.Enumerable.ToList((other.Roster ?? "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries));
                if (!keep.Remove(row.Id)) continue;
                other.Roster = string.Join(",", keep);
                _store.SaveHabitat(other);
            }
            var r = _run.Residents[_run.Residents.Count - 1];
            // The view's index is the count before adding, which keeps views and residents in the
            // same order.
            _views.Add(new ResidentView(r, _views.Count, _kit, _tune, _world));
            Haptics.Buzz(new[] { 14, 30, 20 });
            Save("invite", false);
            Guide.Mark("vale.woke", r.Seed, 0);
            return -1;
        }

        // =================== per-body controls ===================

        /// <summary>STASIS: the body leaves the vale and its life is saved
        /// as it stands.</summary>
        private void ToStasis(ValeRunner.Resident r)
        {
            // The index is looked up before the showcase and save checks, and an unknown resident
            // is ignored silently.
            int i = _run.IndexOf(r);
            if (i < 0) return;
            if (_showcase) { ShowcaseNo(); return; }
            // As with inviting, the resident list must not change while a background save may
            // still be packing it.
            if (!WaitSave()) { Banner("STILL SAVING - TAP TO STASIS AGAIN IN A MOMENT"); return; }
            LetGoNow();
            _run.Leave(r);
            _store.SaveLife(r.Row, r.Sim);
            _store.Update(r.Row);
            // The view at the same index goes with the resident. The selection is cleared outright
            // rather than shifted.
            _views[i].Dispose(); _views.RemoveAt(i);
            _sel = -1; _follow = false;
            Save("stasis", false);
        }
        /// <summary>A resident stopped in its own life: the log and the
        /// banner say WHICH body stopped.</summary>
        private void OnSetAside(ValeRunner.Resident r, int i, string error)
        {
            // The log names the body by the first 12 characters of its seed and its slot.
            UnityEngine.Debug.LogError("[VALE] SET ASIDE " + r.Seed.Substring(0, 12) + " " + r.Name
                + " (slot " + i + "): its step threw -- " + error
                + " (the runner's log holds the exception)");
            Banner(r.ShownUpper + " STOPPED IN THE VALE AND WAS SET ASIDE - ITS LAST SAVED LIFE IS KEPT");
            // a set-aside body is taken OUT OF THE ROOM: everything that pointed at it lets go
            _echoT.Remove(r);
            if (_con != Con.None && _conR == r) CloseConsole();
            if (_offerTo == r) _offerTo = null;
            // The index is range-checked before the views list is touched.
            if (i >= 0 && i < _views.Count)
            {
                var v = _views[i];
                // A carried view is dropped from the hand: a carry gesture falls to Spent and the
                // hand light goes off.
                if (_carry == v)
                {
                    _carry = null;
                    if (_g == G.CarryRes) _g = G.Spent;
                    if (_fx != null) _fx.HandLight(null, false);
                }
                v.Dispose(); _views.RemoveAt(i);
            }
            // Each index into the views either clears when it named the removed slot or moves down
            // by one when it lay above it. With views 0..3, removing 1 turns _sel 3 into 2, the
            // same body.
            if (_gRes == i) { _gRes = -1; if (_g == G.Pet) _g = G.Spent; }
            else if (_gRes > i) _gRes--;
            if (_petWho == i) _petWho = -1;
            else if (_petWho > i) _petWho--;                                   // the pet stays the same body
            if (_sel == i) { _sel = -1; _follow = false; }
            else if (_sel > i) _sel--;
            // An exception from the store update is only logged, so the vale save below still
            // runs.
            if (!_showcase)
                try { _store.Update(r.Row); }                                  // the last WRITTEN life stands
                catch (System.Exception e) { UnityEngine.Debug.LogError("[VALE] set aside: the row " + r.Seed.Substring(0, 12) + " not updated: " + e.Message); }
            Save("set aside", false);
        }

        /// <summary>
        /// Read from PlayerPrefs on each use, with a default of 4 and a clamp to 1..8; a stored 0
        /// gives 1 and 12 gives 8.
        /// </summary>
        private int RosterCap { get { return Mathf.Clamp(PlayerPrefs.GetInt("vale_roster_cap", 4), 1, 8); } }

        private void OnBorn(ValeRunner.Resident r)
        {
            // The newborn's view is appended at index Count so that it matches the runner's newest
            // resident.
            _views.Add(new ResidentView(r, _views.Count, _kit, _tune, _world));
            Banner(r.ShownUpper + " WAS BORN IN THE VALE - it brought its own slot");
            MomentAdd(_views.Count - 1, MOMENT_BORN);
            // the family grew: the whole vale is saved
            SaveFull("born");
        }
        /// <summary>A resident that grew up or was buried leaves the room
        /// for the archive.</summary>
        private void OnGone(ValeRunner.Resident r, int i, string why)
        {
            _echoT.Remove(r);
            if (_con != Con.None && _conR == r) CloseConsole();          // ...and its thoughts
            if (_offerTo == r) _offerTo = null;                                // and any line to it
            if (i >= 0 && i < _views.Count)
            {
                var v = _views[i];
                if (_carry == v)
                {
                    _carry = null;
                    if (_g == G.CarryRes) _g = G.Spent;
                    if (_fx != null) _fx.HandLight(null, false);
                }
                _views.RemoveAt(i);
                if (why == "buried" && v.R != null && !v.Held)
                    Bury(v, r);                      // its view runs out, its memorial rises
                else v.Dispose();
            }
            if (_gRes == i) { _gRes = -1; if (_g == G.Pet) _g = G.Spent; }
            else if (_gRes > i) _gRes--;
            if (_petWho == i) _petWho = -1;
            else if (_petWho > i) _petWho--;       // the pet stays the same body
            if (_sel == i) { _sel = -1; _follow = false; }
            else if (_sel > i) _sel--;
            Banner(why == "buried"
                ? "THE BODY OF " + r.ShownUpper + " WAS LAID TO REST - a memorial in the archive"
                : r.ShownUpper + " HAS GROWN UP AND MOVED OUT TO THE ARCHIVE");
            // it just succeeded: its full life goes down now
            SaveFull(why);
        }

        // =================== the day ===================

        private static double DayFrac()
        {
            // The fraction of the local day elapsed; 18:00:00 gives 1080/1440 = 0.75.
            var now = DateTime.Now;
            return (now.Hour * 60 + now.Minute + now.Second / 60.0) / 1440.0;
        }
        private double DayLevel()
        {
            // A dev time of day picks one of three fixed levels: 0.87 from 0.99, 0.5 from 0.49,
            // otherwise 0.
            if (_devTod >= 0.0)
            {
                if (_devTod >= 0.99) return 0.87;
                if (_devTod >= 0.49) return 0.5;
                return 0.0;
            }
            double hour = DateTime.Now.Hour + DateTime.Now.Minute / 60.0;
            // Real light follows a sine from 06:00 to 18:00, clamped to 0..1. Noon gives 1, 15:00
            // gives sin(0.75π) ≈ 0.71, and night hours go negative and clamp to 0.
            return Math.Max(0.0, Math.Min(1.0, Math.Sin((hour - 6.0) / 12.0 * Math.PI)));
        }

        // =================== the frame ===================

        private void Update()
        {
            if (_run == null || _stage == null || _paused) return;
            if (CatchUpFrame()) return;
            SheetSoundWatch();
            // The step is capped at 0.1 s, so a long hitch does not jump the world forward in one
            // step.
            float dt = Mathf.Min(0.1f, Studio.Dt(Time.unscaledDeltaTime));
            _t += dt;
            _openT += dt;
            // The "vale.open" mark is sent once, after READY_S seconds open.
            if (!_openMarked && _openT >= READY_S)
            {
                _openMarked = true;
                Guide.Mark("vale.open", null, 0);
            }
            _fpsT += dt;
            _fpsN++;
            // FPS is averaged over windows of at least 0.5 s; 28 frames in 0.5 s gives 56 fps,
            // which feeds the stage governor.
            if (_fpsT >= 0.5f)
            {
                _fps = _fpsN / _fpsT;
                _fpsT = 0f; _fpsN = 0;
                _stage.GovernorStep(_fps);
            }
            // Polling comes before stepping, so the clock thaws on the first frame after a
            // background save ends.
            PollSave();
            if (_owed > 0 && !_run.Frozen)
            {
                // Owed steps run at most 45 per frame, and only while the clock is not frozen; 100
                // owed takes 45, 45 and then 10.
                int n = Math.Min(_owed, 45);
                _run.StepNow(n);
                _owed -= n;
            }
            else if (!StudioSim(dt)) _run.Tick(dt);
            _dayT += dt;
            // Daylight and time of day refresh every 1.2 s, and the stage only hears of a time
            // change larger than 0.002.
            if (_dayT > 1.2f)
            {
                _dayT = 0f;
                _run.Daylight(DayLevel() * 255.0);
                double tod = TodNow();
                if (Math.Abs(tod - _todT) > 0.002)
                {
                    _todT = tod;
                    _stage.SetTod(_todT);
                }
            }
            Score.Moment = _todT >= 0.0 && _todT < 0.25 ? "vale-night" : null;
            GestureOwner();
            HandleInput(dt);
            // Leaving from the input (back, escape) closed the vale under this frame.
            if (_run == null) return;
            ConsoleTick(dt);
            EchoTick(dt);
            ImmersiveTick(dt);
            HeldTick(dt);
            TourTick(dt);
            DeedsTick();
            DevUpdate(dt);
            DemoPlay(dt);
            Vector3? finger = _fingerOnGround ? _fingerPoint : (Vector3?)null;
            if (_g != G.CarryRes && _g != G.CarryObj && !_giftPending)
                _fx.HandLight(finger, false, 0.7f);
            // Only the first eight views feed the stage's resident positions.
            int shown = Math.Min(8, _views.Count);
            MotesPick(dt);
            for (int i = 0; i < _views.Count; i++)
            {
                var v = _views[i];
                v.Update(dt, _t, _W, _terrain, _cam, finger, _views);
                if (i < 8) _resPos[i] = new Vector4(v.Pos.x, v.Pos.y, v.Pos.z, 1.1f);
                if (v.JustLanded)
                {
                    // The landing pulse takes its colour from the resident's hue, given in degrees
                    // and turned into 0..1.
                    _fx.Pulse(v.Pos, ThreeCol.Hsl(v.R.T.hue / 360.0, 0.78, 0.62), 0.5f, BUB_LIFE, 0.85f, 0.8f);
                    ValeFeel.SetDown();
                }
            }
            WatchLives(dt);
            PlayWatch(dt);
            ClearingTick(dt);
            _stage.SetResidents(_resPos, shown);
            _fx.Update(dt, _t, _cam);
            _stage.OrbitRadius = _rad - _liftRad;
            _stage.GiantCutR = UiLayout.KB(UiSchema.ValeCamCut) ? BUB_LIFE : 0f;
            if (_hvHome >= 0 && _homes != null && _homes.Homes.DenOf(_hvHome) != 0)
                _stage.GiantCutR = DEN_CUT;
            bool seeHold = UiLayout.KB(UiSchema.ValeSeeHold);
            _stage.SeeReveal = true;
            // The see-through follow names the selection only while following or holding, and only
            // when the camera radius is 21 or less.
            _stage.SeeFollow = (_follow || seeHold) && _sel >= 0 && _rad <= 21f ? _sel : -1;
            _stage.SeeHold = seeHold;
            _stage.SeeStrength = UiLayout.K(seeHold ? UiSchema.ValeSeeHoldStrength : UiSchema.ValeSeeStrength);
            _stage.SeeSeconds = UiLayout.K(UiSchema.ValeSeeSecs);
            _stage.Tick(dt, _t, _cam);
            _objects.Update(dt, _t, _run, _W, _terrain, _views);
            BuildTick(dt);
            WildsTick(dt);
            HearthTick(dt);
            CraftTick(dt);
            CrittersTick(dt);
            MovesTick(dt);
            _stage.ApplyBuddyLights();
            bool handBusy = _g == G.CarryRes || _g == G.CarryObj || _g == G.Pet;
            // A busy hand zeroes the follow weight, which then climbs back to 1 over 1.2 s.
            if (handBusy) _followK = 0f;
            else if (_followK < 1f) _followK = Mathf.Min(1f, _followK + dt / 1.2f);
            BuryTick(dt);
            CfTick(dt, handBusy);
            if (_follow && _sel >= 0 && _sel < _views.Count && !handBusy)
            {
                // Aims at the followed body's eye height and blends toward a pair's midpoint with
                // a smoothstep of _pairK. _pairK moves by dt/0.9 per frame, so _pairK = 0.5 gives
                // k = 0.5.
                Vector3 aim = _views[_sel].Pos + Vector3.up * CfEyeY(_views[_sel]);
                Vector3 pairAt;
                float pairNeed;
                bool paired = FollowPair(out pairAt, out pairNeed);
                if (paired)
                {
                    // The last pair point is kept, so when pairing ends the aim eases back from
                    // where it was.
                    _pairAt = pairAt;
                    _pairNeed = pairNeed;
                }
                _pairK = Mathf.MoveTowards(_pairK, paired ? 1f : 0f, dt / 0.9f);
                if (_pairK > 0f)
                {
                    float k = _pairK * _pairK * (3f - 2f * _pairK);
                    aim = Vector3.Lerp(aim, _pairAt, k);
                    // The radius widens toward the pair's need only while no zoom is pending.
                    if (paired && _rad < _pairNeed && _radWant < 0f)
                        _rad += (_pairNeed - _rad) * Mathf.Min(1f, dt * 1.2f * k);
                }
                // The target eases at a rate of 2.5 per second, scaled from CS_GAP up to 1 as the
                // follow weight recovers.
                _tgt += (aim - _tgt) * Mathf.Min(1f, dt * 2.5f * Mathf.Lerp(CS_GAP, 1f, _followK));
            }
            PlaceCamera();
            if (!StudioLens()) FrameLens(dt);
            if (Guide.On) GuideTick();
            _saveT += dt;
            AutosaveTick();
            // A fault banner appears only when the count of system faults changes.
            if (_run != null && _run.Vale != null && _run.Vale.SystemFaults.Count != _faultN)
            {
                _faultN = _run.Vale.SystemFaults.Count;
                string fault = _run.Vale.FaultBanner();
                if (fault != null) Banner(fault);
            }
            if (_bannerT > 0f)
            {
                // The front banner stays until its timer runs out. It is then removed and the next
                // banner gets a fresh DEN_CUT.
                _bannerT -= dt;
                if (_bannerT <= 0f && _banners.Count > 0)
                {
                    _banners.RemoveAt(0);
                    if (_banners.Count > 0) _bannerT = DEN_CUT;
                }
            }
        }

        // =================== the followed pair ===================

        private int FollowPartner()
        {
            // A bout partner's index points into the vale's residents and is mapped back to a view
            // by matching the Sim object.
            BoutView bout = default(BoutView);
            Sim me = _views[_sel].R.Sim;
            if (_run == null || !Reports.BoutOf(me, out bout) || bout.Partner < 0
                || bout.Partner >= _run.Vale.Residents.Count) return -1;
            Sim partner = _run.Vale.Residents[bout.Partner];
            for (int i = 0; i < _views.Count; i++)
                if (i != _sel && _views[i].R.Sim == partner) return i;
            return -1;
        }
        /// <summary>
        /// The pair source is chosen in order: life focus, bout partner, contest foe, then
        /// grooming. The frame point is the midpoint lifted by GLANCE_S, and the radius need is 9
        /// plus the distance times TALK_VOICE_S.
        /// </summary>
        private bool FollowPair(out Vector3 at, out float need)
        {
            at = Vector3.zero;
            need = 0f;
            if (_run == null || _sel < 0 || _sel >= _views.Count) return false;
            if (_life != null && _life.Focus(_sel, out at, out need)) return true;
            int other = FollowPartner();
            if (other < 0) other = ContestPartner(_sel);
            if (other < 0) other = GroomPartner(_sel);
            if (other < 0 || other >= _views.Count) return false;
            Vector3 a = _views[_sel].DrawnPos, b = _views[other].DrawnPos;
            at = (a + b) * 0.5f + Vector3.up * GLANCE_S;
            need = 9f + Vector3.Distance(a, b) * TALK_VOICE_S;
            return true;
        }
        private int ContestPartner(int i)
        {
            // Only contests in phases 0 to 3 count. The foe is found by seed and mapped to a
            // roster index other than i.
            var bouts = _run.Vale != null ? _run.Vale.Contests : null;
            if (bouts == null) return -1;
            string seed = _views[i].R.Sim.GenomeSeed;
            if (seed == null) return -1;
            for (int j = 0; j < bouts.Count; j++)
            {
                var bout = bouts[j];
                if (bout == null) continue;
                if (bout.Phase != 0 && bout.Phase != 1 && bout.Phase != 2 && bout.Phase != 3) continue;
                string foe = seed == bout.A ? bout.B : seed == bout.B ? bout.A : null;
                if (foe == null) continue;
                int k = RosterOf(foe);
                if (k >= 0 && k != i) return k;
            }
            return -1;
        }
        private int GroomPartner(int i)
        {
            // The body's own grooming target wins when its last action is 9; otherwise the first
            // living body grooming it is used.
            Sim me = _views[i].R.Sim;
            if (me.Alive && me.LastAction == 9 && me.GroomWith >= 0 && me.GroomWith < _views.Count && me.GroomWith != i)
                return me.GroomWith;
            for (int j = 0; j < _views.Count; j++)
            {
                if (j == i) continue;
                Sim other = _views[j].R.Sim;
                if (other.Alive && other.LastAction == 9 && other.GroomWith == i) return j;
            }
            return -1;
        }

        private void Banner(string text)
        {
            // When more than six banners are waiting the oldest is dropped, so at most seven are
            // held. The timer starts only when idle, so the shown banner is not cut short.
            if (_banners.Count > 6) _banners.RemoveAt(0);
            _banners.Add(text);
            if (_bannerT <= 0f) _bannerT = DEN_CUT;
            UnityEngine.Debug.Log("[VALE] banner: " + text);
        }

        private void MotesPick(float dt)
        {
            var motes = _tune != null && _tune.fx != null ? _tune.fx.motes : null;
            if (motes == null || !motes.on || !motes.vale || _cam == null || _views.Count == 0) return;
            // A change in view count resets the timer, so a new set of motes is picked this frame.
            // Otherwise picks run every CS_GAP seconds.
            if (_views.Count != _motesN)
            {
                _motesN = _views.Count;
                _motesT = 0f;
            }
            _motesT -= dt;
            if (_motesT > 0f) return;
            _motesT = CS_GAP;
            ResidentView.PickMotes(_views, _cam.transform.position, motes.valeNearest);
        }

        // =================== saving ===================

        private void Save(string tag) { Save(tag, true, -1); }
        private void Save(string tag, bool sync) { Save(tag, sync, -1); }

        private void AutosaveTick()
        {
            // A pending full save comes first whenever no save is busy.
            if (_fullDue != null && _run != null && !_saveBusy)
            {
                Save(_fullDue, false, -1);
                return;
            }
            if (_run == null || _saveBusy || _run.Residents.Count == 0)
            {
                // An empty vale still saves every 20 s.
                if (_run != null && _run.Residents.Count == 0 && _saveT >= 20f) Save("20s", false, -1);
                return;
            }
            // Residents are saved round robin within a 20 s cycle. With 4 residents one life goes
            // every 5 s, tagged "rr 1/4" through "rr 4/4", and the vale itself is packed each
            // time.
            float every = 20f / _run.Residents.Count;
            if (_saveT < every) return;
            int next = _rrNext % _run.Residents.Count;
            _rrNext = next + 1;
            Save("rr " + (next + 1) + "/" + _run.Residents.Count, false, next);
        }
        private void SaveFull(string tag)
        {
            if (_run == null) return;
            // A null tag becomes "full".
            _fullDue = tag ?? "full";
        }
        private void Save(string tag, bool sync, int only)
        {
            if (_run == null || _hrow == null || _store == null) return;
            // The showcase writes nothing and only resets the timer and any pending full save.
            if (_showcase)
            {
                _saveT = 0f;
                _fullDue = null;
                return;
            }
            if (!WaitSave())
            {
                // A save that cannot start is kept as a pending full save under its own tag.
                _fullDue = tag;
                UnityEngine.Debug.LogError("[VALE] SAVE DEFERRED (" + tag + "): the last save is still writing -- this one (every life + the vale) starts the moment it is done");
                Banner("SAVING - THE LAST SAVE IS STILL WRITING");
                return;
            }
            // The tick is finished before any state is read; only a full save clears the pending
            // mark.
            _run.FinishTick();
            _saveT = 0f;
            if (only < 0) _fullDue = null;
            try
            {
                // Dead residents whose echo is done leave and are stored, with the same index
                // shifting as other removals. ToList keeps the resident list from changing under
                // the loop.
                foreach (var r in _run.Residents.Where(x => !x.Sim.Alive && EchoGone(x)).ToList())
                {
                    int i = _run.IndexOf(r);
                    _run.Leave(r);
                    _store.SaveLife(r.Row, r.Sim);
                    _store.Update(r.Row);
                    if (i >= 0 && i < _views.Count)
                    {
                        _views[i].Dispose();
                        _views.RemoveAt(i);
                    }
                    if (_gRes == i) { _gRes = -1; if (_g == G.Pet) _g = G.Spent; }
                    else if (_gRes > i) _gRes--;
                    if (_petWho == i) _petWho = -1;
                    else if (_petWho > i) _petWho--;
                    if (_sel == i) { _sel = -1; _follow = false; }
                    else if (_sel > i) _sel--;
                }
                // The roster is rebuilt from the residents that remain after the cleanup.
                _hrow.Roster = string.Join(",", _run.Residents.Select(x => x.Seed));
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogError("[VALE] SAVE FAILED (" + tag + "): " + e);
                Banner("SAVE FAILED - " + e.GetType().Name);
                // A cleanup failure abandons the whole save.
                return;
            }
            var lives = _run.Lives();
            // A round-robin slot saves only that life; a slot out of range saves every life.
            if (only >= 0 && only < lives.Count)
                lives = new List<KeyValuePair<EntityRow, Sim>> { lives[only] };
            // Locals tie the worker to this save's vale, row and store, whatever happens to the
            // fields afterwards.
            var vale = _run.Vale;
            var hrow = _hrow;
            var store = _store;
            long tick = vale.Tick;
            int count = lives.Count;
            Action work = () =>
            {
                var sw = Stopwatch.StartNew();
                // The vale is packed and its gz and hash are set on the row before the store
                // writes the row and the lives together.
                var packed = VaultPack.PackVale(vale);
                hrow.ValeGz = packed.Gz;
                hrow.ValeSha = packed.Sha;
                store.SaveVale(hrow, lives);
                _saveMs = sw.Elapsed.TotalMilliseconds;
            };
            _saveTag = tag;
            if (sync)
            {
                try
                {
                    work();
                    UnityEngine.Debug.Log("[VALE] saved (" + tag + ", sync) residents " + count + " vale tick " + tick
                        + " in " + _saveMs.ToString("0") + " ms");
                }
                catch (System.Exception e)
                {
                    UnityEngine.Debug.LogError("[VALE] SAVE FAILED (" + tag + "): " + e);
                    Banner("SAVE FAILED - " + e.GetType().Name);
                }
                return;
            }
            // Busy and frozen are set before queuing, so the vale clock holds while the worker
            // reads the vale. The finally block clears busy even on failure, and the error text is
            // left for PollSave.
            _saveBusy = true;
            _run.Frozen = true;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try { work(); }
                catch (System.Exception e) { _saveErr = e.GetType().Name + ": " + e.Message; }
                finally { _saveBusy = false; }
            });
        }
        private bool WaitSave()
        {
            // Blocks the main thread, polling every 4 ms for up to 10 s. After one timeout,
            // further calls in the same frame return false at once instead of blocking again.
            if (!_saveBusy) return true;
            if (_joinFailF == Time.frameCount) return false;
            var sw = Stopwatch.StartNew();
            while (_saveBusy && sw.ElapsedMilliseconds < 10000L) System.Threading.Thread.Sleep(4);
            if (!_saveBusy) return true;
            _joinFailF = Time.frameCount;
            UnityEngine.Debug.LogError("[VALE] the background save (" + _saveTag + ") is still writing after 10 s");
            return false;
        }
        private void JoinSave()
        {
            while (!WaitSave()) _joinFailF = -1;
        }
        private void PollSave()
        {
            // Acts only once a background save has ended while the runner is still frozen. It
            // thaws the clock and reports the error or the success a single time.
            if (_saveBusy || _run == null || !_run.Frozen) return;
            _run.Frozen = false;
            if (_saveErr != null)
            {
                UnityEngine.Debug.LogError("[VALE] SAVE FAILED (" + _saveTag + "): " + _saveErr);
                Banner("SAVE FAILED - " + _saveErr);
                _saveErr = null;
                return;
            }
            UnityEngine.Debug.Log("[VALE] saved (" + _saveTag + ", background) vale tick " + _run.Vale.Tick
                + " in " + _saveMs.ToString("0") + " ms (clock held)");
        }
    }
}

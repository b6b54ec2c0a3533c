using System;
using Buddies.Cards.Life;
using Buddies.Cards;
using Buddies.Data;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Live;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Habitat
{
    // THE HOMES: the hearth's view over the vale (the homes, their paintings, the cutaway, the
    // meeting fire and the camps), and the home a tap opens — its sheet and the camera on it.
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        // ---------------- the homes' view ----------------

        /// <summary>Build and adopt the homes' view on the vale that is up now. A missing kit or
        /// a failed build names itself and leaves the hearth living undrawn.</summary>
        private void HearthOpen()
        {
            // Any earlier view is closed first, so reopening never leaves two on the stage.
            HearthClose();
            _homesKnobWas = HomeLook.KnobOn;
            if (_run == null || _stage == null) return;
            if (_assets == null || _assets.Hearth == null)
            {
                string why = _assets != null && !string.IsNullOrEmpty(_assets.HearthProblem)
                    ? _assets.HearthProblem : "the hearth kit did not load";
                Debug.LogError("[VALE] the homes' view is OFF: " + why
                    + " -- the homes are still built and lived in (the sim runs), they are just not drawn");
                Banner("THE HOMES ARE NOT DRAWN - " + WildsClip(why));
                return;
            }
            try
            {
                _homes = new HomesScene(_world, _assets.Hearth, _assets.Kits, _assets.Wilds, _run.Vale, _W, _terrain);
                DevHearthOpen();
                Debug.Log("[HEARTH] view open: homes " + Hearth.HomeCount(_run.Vale)
                    + ", kit " + _assets.Hearth.Pieces.Count + " pieces md5 " + _assets.Hearth.Md5
                    + ", knob " + (HomeLook.KnobOn ? "on" : "OFF")
                    + (Hearth.Faulted(_run.Vale) ? ", THE HEARTH IS FAULTED THIS SESSION (the homes stand as they were)" : ""));
            }
            catch (Exception e)
            {
                string why = "the homes' view failed to open: " + e.GetType().Name + ": " + e.Message;
                Debug.LogError("[VALE] " + why + "\n" + e);
                Banner("THE HOMES ARE NOT DRAWN - " + WildsClip(why));
                if (_homes != null) { try { _homes.Dispose(_stage); } catch { } _homes = null; }
            }
        }

        /// <summary>The one place the homes' view is destroyed. Idempotent.</summary>
        private void HearthClose()
        {
            if (_homes == null) return;
            try { _homes.Dispose(_stage); }
            catch (Exception e) { Debug.LogError("[VALE] homes close: " + e.Message); }
            _homes = null;
        }

        private void HearthTick(float dt)
        {
            if (_homes == null || _run == null) return;
            bool on = HomeLook.KnobOn;
            if (on != _homesKnobWas)
            {
                _homesKnobWas = on;
                Debug.Log("[HEARTH] the knob vale.hearth is " + (on ? "ON: the homes are drawn" : "OFF: the homes are still lived in, just not drawn"));
            }
            try
            {
                _homes.Show(on, _stage);
                if (on) _homes.Tick(dt, _t, _run.Vale, _stage, _cam, CutFocus(), _fx);
            }
            catch (Exception e)
            {
                Debug.LogError("[VALE] the homes' view stopped: " + e);
                Banner("THE HOMES' VIEW STOPPED - " + e.GetType().Name);
                try { _homes.Dispose(_stage); } catch { }
                _homes = null;
                return;
            }
            DemoHearth(dt);
        }

        // The home the cutaway opens: the one being looked at, else the one the followed buddy
        // is inside; -1 for none.
        private int CutFocus()
        {
            if (_hvHome >= 0) return _hvHome;
            if (!_follow || _sel < 0 || _sel >= _run.Residents.Count) return -1;
            var w = _run.Residents[_sel].Sim != null ? _run.Residents[_sel].Sim.World : null;
            return w != null ? Hearth.InsideHome(_run.Vale, w.X, w.Y) : -1;
        }

        // ---------------- the home a tap opens ----------------

        /// The home under a screen point (nearest lot along the ray, not behind the ground), or -1.
        private int HomeUnder(Vector2 p0, Ray ray)
        {
            if (_homes == null || !_homes.Shown) return -1;
            float until = 1e6f;
            if (GroundPoint(p0, out Vector3 ground)) until = (ground - ray.origin).magnitude + 1f;
            return _homes.Homes.HitHome(ray, until);
        }

        /// <summary>Look at one home: its sheet opens and the camera frames it.</summary>
        private void OpenHome(int id)
        {
            if (_run == null || id < 0) return;
            _hvHome = id;
            if (_hmId != id) { _hmId = id; _hmRows = null; }
            _hmDirty = true;
            _sheet = Sheet.Home;
            _sel = -1; _follow = false; _tour = -1; _cardId = -1;
            if (_homes != null && _homes.Homes.Place(id, out Vector3 c, out float rw, out float floorY, out float top))
            {
                _tgt = new Vector3(c.x, floorY + Mathf.Max(1f, (top - floorY) * 0.5f), c.z);
                _radWant = Mathf.Clamp(rw * 3.2f, 9f, CF_RAD_MAX);
            }
            ValeFeel.Sheet();
            Guide.Mark("vale.home.open", id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>Leave the home view; false when none was open.</summary>
        private bool CloseHomeView()
        {
            bool was = _hvHome >= 0 || _sheet == Sheet.Home;
            _hvHome = -1;
            if (_sheet == Sheet.Home) _sheet = Sheet.None;
            return was;
        }

        // A tap on empty ground while a home is looked at goes back to the vale's home view.
        private void HomeTapAway()
        {
            if (!CloseHomeView()) return;
            ResetView();
        }

        /// <summary>THE HOME sheet in its rect: the rows read when missing or stale, drawn, and
        /// its shut taking the home view down with it.</summary>
        private void HomeSheet(Rect r, int id)
        {
            if (_run == null || id < 0) return;
            if (id != _hmId) { _hmId = id; _hmRows = null; }
            // Built at most once a frame, whichever layout asks first.
            if ((_hmRows == null || _hmRowsId != _hmId || _hmVale != _run.Vale || _hmDirty) && _hmFrame != Time.frameCount)
            {
                _hmFrame = Time.frameCount;
                if (!HomeBuild()) return;
                _hmHW = -1f;
            }
            if (HomeDraw(r)) { CloseHomeView(); ValeFeel.Sheet(); }
        }

        /// <summary>The sheet's own deadline: its rows are read again every ValeHomeRate
        /// seconds, and at once when the vale moved past the tick they were read at.</summary>
        private void HomeSheetTick(float dt)
        {
            if (_sheet != Sheet.Home || _run == null) { if (_sheet != Sheet.Home) _hvHome = -1; return; }
            _hmT -= dt;
            if (_hmT <= 0f && _run.Vale.Tick != _hmTick) _hmDirty = true;
        }

        /// <summary>A buddy's shown name by its seed: living here, remembered, or from the
        /// archive's row; null when none is known.</summary>
        private string HomeName(string seed)
        {
            if (string.IsNullOrEmpty(seed) || seed == "curator") return null;
            int ix = ResidentBySeed(seed);
            if (ix >= 0) return _run.Residents[ix].Shown;
            if (_hmNames.TryGetValue(seed, out string known)) return known;
            string name = null;
            try
            {
                var row = _store != null ? _store.Get(seed) : null;
                if (row != null) name = BuddyName.Shown(row);
            }
            catch (Exception) { name = null; }
            // A miss is remembered too, so an unknown seed is not looked up on every build.
            _hmNames[seed] = name;
            return name;
        }

        /// <summary>What one buddy inside a home is doing, in the sheet's words; null for nothing
        /// in particular.</summary>
        private static string HomeDoing(HearthActView a, bool asleep)
        {
            if (asleep) return a.InBed ? "asleep in its bed" : "asleep";
            switch (a.Act)
            {
                case HearthAct.SETIN: return "setting a piece in";
                case HearthAct.FUMBLE: return "oops -- dropped a piece";
                case HearthAct.MAKE_BED: return "making its bed";
                case HearthAct.ARRANGE:
                case HearthAct.TO_ARRANGE: return "arranging its things";
                case HearthAct.ADMIRE: return "admiring its things";
                case HearthAct.STRETCH: return "stretching after a good sleep";
                case HearthAct.PRACTICE: return "piling a little hut";
                case HearthAct.WARM: return "warming at the hearth";
                case HearthAct.TEND: return "laying blossoms";
                case HearthAct.GIFT_HOME: return "bringing a gift";
                case HearthAct.BEDDING: return "fetching something for its bed";
                case HearthAct.FETCHING: return "fetching something for the home";
                case HearthAct.VISITING: return "visiting";
                case HearthAct.SHELTER_HOME: return "waiting out the weather";
            }
            return a.InBed ? "in its bed" : null;
        }
    }
}

/*
 * Draws the deeds sheet, opens and runs the vale's wilds view, and brings the whole screen up at
 * start. Start opens the archive store, settles which deed to open, then loads the vale kits and
 * the buddy kit, builds the world root and camera, and finally calls Open. WildsOpen, WildsTick
 * and WildsClose share _wilds and _wildsOff. A failed build or frame disposes the scene and
 * records why, while the ecosystem keeps running undrawn. DeedSheet is immediate-mode GUI that
 * runs on every GUI event, so it notes which row button was clicked and acts on it only after the
 * row loop ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Buddies.Cards;
using Buddies.Cards.Life;
using Buddies.UI;
using Buddies.UI.Kit;
using Buddies.Body;
using Buddies.Core;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;
using Buddies.Net;
using Buddies.Scan;
using Buddies.Data;
using WildsLook = Buddies.Evolution.View.Live.WildsLook;

namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        /// <summary>THE DEEDS, open in place over this vale: every deed, its
        /// landscape, what lives there and what it costs.</summary>
        void DeedSheet(float x, float y, float w, float h)
        {
            // The rows are built lazily; entering a deed sets _deedRows back to null, so the next
            // opening rebuilds them.
            var p = ArchiveTheme.P; float S = UIKit.Scale;
            if (_deedRows == null) BuildDeedRows();
            var full = new Rect(x, y, w, h);
            UIKit.DrawPanel(full, A(p.Surface, 0.97f), p.Border, UiSchema.ValeSheet,
                            12f, 2.5f, 0f, 3f);
            Ui(full);
            float tx = full.x + 14f * S;
            float tw = full.width - GLYPH_DP * S;
            float ty = full.y + LIFT_IN * S;
            float tH = UIKit.LineH(UIKit.H2);
            float bH = UIKit.LineH(UIKit.Body);
            float sH = UIKit.LineH(UIKit.Small);
            float gH = BtnH(UIKit.BtnPri, GLYPH_DP);
            UIKit.Label(new Rect(tx, ty, tw, tH), "THE DEEDS", UIKit.Colored(UIKit.H2, p.Teal));
            // The check button closes the sheet and returns before anything else is drawn or
            // handled in this event.
            if (UIKit.IconButton(new Rect(full.xMax - 42f * S, full.y + 8f * S, 32f * S, 32f * S), "check", p.Ink))
            { _sheet = Sheet.None; return; }
            ty += Mathf.Max(26f * S, tH + 4f * S);
            var dim = UIKit.Colored(UIKit.Small, p.Dim);
            dim.wordWrap = true;
            // The wrapped height is measured first so the list starts below this text at any
            // width; ty then moves down by at least 34*S.
            float dh = UIKit.TextH(dim, "each vale is a program your uplink runs, with its own residents. only the one running lives; the others rest, saved, until you run them again.", tw);
            UIKit.Label(new Rect(tx, ty, tw, dh), "each vale is a program your uplink runs, with its own residents. only the one running lives; the others rest, saved, until you run them again.", dim);
            ty += Mathf.Max(34f * S, dh + 4f * S);
            var area = new Rect(full.x + 6f * S, ty, full.width - 12f * S, full.yMax - ty - 8f * S);
            // Row height is the larger of 104*S and the stacked contents: name, sub line, two
            // resident lines, the action button and padding, plus one small line when _deedFor is
            // set. With S=1, bH=20, sH=16 and gH=36 that sums to 122.
            float rowH = Mathf.Max(104f * S, 6f * S + bH + sH + 2f * S + 2f * sH + 4f * S + gH + 6f * S
                                             + (_deedFor ? sH : 0f));
            float gap  = 8f * S;
            float artH = 88f * S;
            // Drawing happens only on Repaint, but the buttons run on every event so that clicks
            // are seen.
            bool ev = Event.current.type == EventType.Repaint;
            // These hold the id of a clicked deed, so the action runs once, after the group closes
            // and the row loop has finished.
            string goD = null, buyD = null;
            GUI.BeginGroup(area);
            // Rows are laid out in group coordinates, shifted up by the scroll amount.
            float acc = -_deedScroll;
            foreach (var c in _deedRows)
            {
                bool cur = c.Cur;
                var row = new Rect(4f * S, acc, area.width - 8f * S, rowH);
                // Rows wholly above or below the visible area are skipped, but acc still advances
                // for them so the total height stays right.
                if (row.yMax > 0 && row.y < area.height)
                {
                    UIKit.DrawPanel(row, cur ? A(p.Deep, 0.94f) : A(p.Surface, 0.7f),
                                    cur ? p.Teal : p.Border, 12f, cur ? 2.5f : 1.6f,
                                    cur ? 6f : 0f, 0f);
                    // The art box is 16:9 at artH tall (88*S gives about 156*S wide) and is
                    // centred vertically in the row.
                    var ar = new Rect(row.x + 8f * S, row.y + (rowH - artH) / 2f, artH * 16f / 9f, artH);
                    // Without a texture, a vertical gradient from the deed's tint to the deep
                    // colour fills the art box.
                    if (ev && c.Tex != null) GUI.DrawTexture(ar, c.Tex, ScaleMode.ScaleAndCrop);
                    else if (ev) GUI.DrawTexture(ar, UIKit.VGradient(c.Tint,
                                                 A(p.Deep, 1f)));
                    // The fill is fully transparent, so this call draws only a frame around the
                    // art.
                    UIKit.DrawPanel(ar, new Color(0f, 0f, 0f, 0f), A(cur ? p.Teal : p.Border, 0.8f), 8f, 1.4f, 0f, 0f);
                    if (c.Pic != null && ev)
                    { var pst = UIKit.Colored(UIKit.Small, A(p.Ink, 0.8f));
                      pst.alignment = TextAnchor.MiddleCenter; pst.wordWrap = true;
                      UIKit.Label(ar, c.Pic, pst); }
                    float rx = ar.xMax + 10f * S, rw = row.xMax - rx - 8f * S;
                    float by = row.y + 6f * S;
                    FitLine(new Rect(rx, by, rw, bH), c.Name,
                            UIKit.Colored(UIKit.Body, cur ? p.Teal : p.Ink));
                    by += bH;
                    FitLine(new Rect(rx, by, rw, sH), c.Sub,
                            UIKit.Colored(UIKit.Small, p.Dim));
                    by += sH + 2f * S;
                    if (c.For != null)
                    { FitLine(new Rect(rx, by, rw, sH), c.For,
                              UIKit.Colored(UIKit.Small, p.Teal));
                      by += sH; }
                    if (ev)
                    { var wst = UIKit.Colored(UIKit.Small, p.Ink);
                      wst.wordWrap = true;
                      // The residents text gets two small lines of height less the style's
                      // padding, so it wraps inside that box.
                      UIKit.Label(new Rect(rx, by, rw, 2f * sH - wst.padding.vertical), c.Who, wst); }
                    if (c.Founded != null)
                        FitLine(new Rect(rx, row.yMax - 6f * S - sH, rw * 0.6f, sH), c.Founded,
                                UIKit.Colored(UIKit.Small, p.Dim));
                    var actions = new Rect(row.xMax - 90f * S, row.yMax - 6f * S - gH, 82f * S, gH);
                    // There are three cases: the current deed shows a label, an unheld deed shows
                    // a buy button or a price note, and a held deed shows ENTER.
                    if (cur)
                    { var ost = UIKit.Colored(UIKit.Small, p.Teal);
                      ost.alignment = TextAnchor.MiddleCenter;
                      FitLine(actions, "YOU ARE HERE", ost); }
                    else if (!c.Held)
                    {
                        if (c.Buy)
                        {
                            if (ev)
                            {
                                var cst = UIKit.Colored(UIKit.Small, p.Gold);
                                cst.alignment = TextAnchor.MiddleRight;
                                // The price is right-aligned across the text column, just above
                                // the BUY button.
                                FitLine(new Rect(rx, actions.y - sH - 2f * S, row.xMax - 8f * S - rx, sH), c.Price, cst);
                            }
                            if (UIKit.FitButton(actions, "BUY", UIKit.BtnPri))
                                buyD = c.Id;
                        }
                        else if (ev)
                        { var jst = UIKit.Colored(UIKit.Small, p.Gold);
                          jst.alignment = TextAnchor.MiddleCenter; jst.wordWrap = true;
                          UIKit.Label(new Rect(actions.x - 40f * S, actions.y - sH,
                                               actions.width + 40f * S, actions.height + sH), c.Price, jst); }
                    }
                    else if (UIKit.FitButton(actions, "ENTER", UIKit.BtnPri))
                        goD = c.Id;
                }
                acc += rowH + gap;
            }
            GUI.EndGroup();
            // acc ended at -scroll + n*(rowH+gap), so adding the scroll back gives the full
            // content height. For example, 5 rows of 122+8 give 650; with an area 400 tall the
            // scroll can reach 250.
            float deedH = acc + _deedScroll, deedMax = deedH - area.height;
            var deedEv = Event.current;
            // A drag moves the content with the pointer. The clamp to [0, max(0, deedMax)] stops a
            // list shorter than the area from scrolling, and Use() consumes the event.
            if (deedEv.type == EventType.MouseDrag && area.Contains(deedEv.mousePosition))
            { _deedScroll = Mathf.Clamp(_deedScroll - deedEv.delta.y, 0f, Mathf.Max(0f, deedMax)); deedEv.Use(); }
            else if (deedEv.type == EventType.ScrollWheel && area.Contains(deedEv.mousePosition))
            { _deedScroll = Mathf.Clamp(_deedScroll + UIKit.WheelY(deedEv) * 18f * S, 0f, Mathf.Max(0f, deedMax)); deedEv.Use(); }
            if (deedMax > 0f)
            {
                // thumb is the visible fraction of the content and frac is the scroll position
                // from 0 to 1. Max(1, deedH) keeps the division away from zero.
                float thumb = area.height / Mathf.Max(1f, deedH), frac = Mathf.Clamp01(_deedScroll / deedMax);
                Plain.ScrollBar(new Rect(area.xMax - 7f * S, area.y + 2f * S, LIFT_IN * S, area.height - 4f * S), thumb, frac, false);
                Plain.MoreBelow(area, thumb, frac);
            }
            // Entering closes the sheet and drops the rows before EnterDeed, while buying leaves
            // the sheet open. If both were set, ENTER wins.
            if (goD != null) { _sheet = Sheet.None; _deedRows = null; EnterDeed(goD); }
            else if (buyD != null) BuyDeedHere(buyD);
        }

        /// <summary>Each deed's landscape hue for the deed rows: a published
        /// deed takes its registry tint, any other a fixed hue.</summary>
        static Color ThemeTint(string id)
        {
            // Published deeds use their registry hues.
            if (ValeDeeds.IsPublished(id))
                return ArchiveTheme.C(ValeDeeds.Tint(id));
            // Fallback hues otherwise.
            switch (id)
            {
                case "abyssal":      return ArchiveTheme.C("#1d5a78");
                case "crystal":      return ArchiveTheme.C("#6a4c9c");
                case "volcanic":     return ArchiveTheme.C("#7a2f22");
                case "digital":      return ArchiveTheme.C("#1f6f6a");
                case "small":        return ArchiveTheme.C("#2d5f4a");
                case SHOWCASE_LAYOUT: return ArchiveTheme.C("#3a4f7a");
                case "trench":       return ArchiveTheme.C("#1a4e6e");
                case "coral":        return ArchiveTheme.C("#2a7a8a");
                case "glass":        return ArchiveTheme.C("#7a5ac8");
                case "geode":        return ArchiveTheme.C("#5a3a8a");
                case "magma":        return ArchiveTheme.C("#8a3a1a");
                case "cinder":       return ArchiveTheme.C("#8a6a3a");
                case "latency":      return ArchiveTheme.C("#c08a50");
                case "fragments":    return ArchiveTheme.C("#2a4a8a");
                case "jungle":       return ArchiveTheme.C("#2a7a4a");
                case "summit":       return ArchiveTheme.C("#5a7aa8");
                // Any id not listed above, including an unknown one, gets this default hue.
                default:             return ArchiveTheme.C("#2a4a6a");
            }
        }

        /// <summary>Build and adopt the vale's wilds view on the vale that is
        /// up now. A build failure names itself and leaves the ecosystem
        /// running undrawn.</summary>
        void WildsOpen()
        {
            // Any previous scene is closed and the state reset first, so reopening never leaves
            // two scenes bound. Setting _wildsKnobWas to true means the first tick logs only if
            // the knob is off.
            WildsClose();
            _wildsOff = null;
            _wildsPerfT = 0f;
            _wildsKnobWas = true;
            // Without a run or a stage nothing is built, and _wildsOff stays null.
            if (_run == null || _stage == null) return;
            var v = _run.Vale;
            // A missing wilds kit is logged as an error and shown on a banner, with the reason
            // kept in _wildsOff; the sim goes on.
            if (_assets == null || _assets.Wilds == null)
            {
                _wildsOff = _assets != null && !string.IsNullOrEmpty(_assets.WildsProblem)
                    ? _assets.WildsProblem : "the wilds kit did not load";
                Debug.LogError("[VALE] the wilds view is OFF: " + _wildsOff
                    + " -- the ecosystem still lives (the sim runs), it is just not drawn");
                Banner("THE WILDS ARE NOT DRAWN - " + WildsClip(_wildsOff));
                return;
            }
            // A vale without wilds is not an error: it gets a plain log and no banner.
            if (v.Wilds == null)
            {
                _wildsOff = "this vale has no wilds";
                Debug.Log("[WILDS] view: this vale has no wilds -- nothing to draw");
                return;
            }
            try
            {
                WildsDevTheme();
                _wilds = new WildsScene(_world, _assets.Wilds, v, _layout, _W, _terrain, _stage);
                var fv = _wilds.Flora;
                var pz = _wilds.Pond;
                Debug.Log("[WILDS] view open: plants " + Buddies.Evolution.Organism.Wilds.FloraCount(v)
                    + ", pond " + (pz.Has
                        ? "r " + pz.RadiusU.ToString("0.0") + " u, pads " + pz.PadCount
                          + ", stream " + (pz.HasStream ? "yes" : "no")
                        : "none")
                    + ", puddles " + Buddies.Evolution.Organism.Wilds.PuddleCount(v)
                    + ", theme " + v.Wilds.Theme
                    + (WildsLook.ViewTheme >= 0
                        ? " (view " + WildsLook.ViewTheme + ")" : "")
                    + ", kit " + _assets.Wilds.Pieces.Count + " pieces"
                    + (fv.KitComplete ? "" : " MISSING " + fv.Missing)
                    + ", knob " + (WildsLook.KnobOn ? "on" : "OFF"));
                // An incomplete kit still opens the view; the missing pieces are only reported on
                // a banner.
                if (!fv.KitComplete) Banner("THE WILDS KIT LACKS PIECES - " + WildsClip(fv.Missing));
            }
            catch (Exception ex)
            {
                _wildsOff = "the wilds view failed to open: " + ex.GetType().Name + ": " + ex.Message;
                Debug.LogError("[VALE] " + _wildsOff + "\n" + ex);
                Banner("THE WILDS ARE NOT DRAWN - " + WildsClip(_wildsOff));
                // A partly built scene is disposed and any error from that is swallowed, so the
                // first failure is the one that gets reported.
                if (_wilds != null) { try { _wilds.Dispose(_stage); } catch { } _wilds = null; }
            }
        }

        void WildsClose()
        {
            // A failed dispose is logged, but _wilds is still cleared, and WildsLook.Unbind runs
            // whether or not a scene existed.
            if (_wilds != null)
            {
                try { _wilds.Dispose(_stage); }
                catch (Exception ex) { Debug.LogError("[VALE] wilds close: " + ex.Message); }
                _wilds = null;
            }
            WildsLook.Unbind();
        }

        void WildsTick(float dt)
        {
            // Once the view is closed or stopped this returns at once, so after a failure it stays
            // off until WildsOpen runs again.
            if (_wilds == null || _run == null) return;
            // The knob drives the view live.
            bool on = WildsLook.KnobOn;
            // The knob's state is logged only when it changes.
            if (on != _wildsKnobWas)
            {
                _wildsKnobWas = on;
                Debug.Log("[WILDS] the knob vale.wilds is " + (on ? "ON: the wilds are drawn" : "OFF: v42.1's vale (the ecosystem still lives)"));
            }
            try
            {
                // Show runs on every tick with the knob's state, so turning the knob off hides the
                // scene without disposing it; Tick runs only while it is on.
                _wilds.Show(on, _stage);
                // The pond gets the current critters on every tick.
                _wilds.Pond.Strokes = _critters;
                if (on) _wilds.Tick(dt, _t, _run.Vale, _stage, _cam, _views);
            }
            catch (Exception ex)
            {
                // Any exception disposes the scene and records why in _wildsOff; DemoWilds is
                // skipped for that frame, and later ticks return early.
                Debug.LogError("[VALE] the wilds view stopped: " + ex);
                Banner("THE WILDS VIEW STOPPED - " + ex.GetType().Name);
                try { _wilds.Dispose(_stage); } catch { }
                _wilds = null;
                _wildsOff = "stopped: " + ex.GetType().Name;
                return;
            }
            // DemoWilds runs only after a view tick that succeeded.
            DemoWilds(dt);
        }

        /// <summary>Banner-safe text: clipped to 90 characters.</summary>
        static string WildsClip(string s)
        {
            // Null or empty input gives "".
            if (string.IsNullOrEmpty(s)) return "";
            // A string of exactly 90 characters is returned unchanged; one of 120 becomes its
            // first 90 plus "...", 93 characters in all.
            return s.Length <= 90 ? s : s.Substring(0, 90) + "...";
        }

        /// <summary>Open the screen: the store and the deed to open, the vale
        /// kits, the buddy kit, the world root and camera, then the vale.</summary>
        IEnumerator Start()
        {
            ApplyFrameRate();
            useGUILayout = UiPerf.Legacy;
            _imm = PS("vale_immersive", "off") == "on";
            _wasLand = Screen.width > Screen.height;
            TouchWake();
            // The device never sleeps, and it may rotate to every orientation except portrait
            // upside down.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Screen.autorotateToPortrait = true;
            Screen.autorotateToLandscapeLeft = true;
            Screen.autorotateToLandscapeRight = true;
            Screen.autorotateToPortraitUpsideDown = false;
            Screen.orientation = ScreenOrientation.AutoRotation;
            // An AudioListener is added only when the scene has none.
            if (FindAnyObjectByType<AudioListener>() == null)
                gameObject.AddComponent<AudioListener>();
            DeedShelf.Load();
            DevStart();
            DevPlayStart();
            DevWildsStart();
            DevHearthStart();
            bool restored = false, refused = false;
            try
            {
                // The slot is the first non-null of the hearth, wilds, play and plain dev slots,
                // checked in that order.
                _store = new ArchiveStore(Application.persistentDataPath,
                                          DevHearthSlot() ?? DevWildsSlot() ?? DevPlaySlot() ?? DevSlot())
                         { Log = Debug.Log };
                Debug.Log("[VALE] store " + _store.Slot + " (" + System.IO.Path.GetFileName(_store.Path) + ")");
                // The preview refusal is checked before any seeding; a refused preview skips the
                // whole block.
                refused = DevPreviewRefused();
                if (!refused)
                {
                    restored = DevRestore(_store);
                    DevSeedSandbox(_store);
                    DevPlaySeed(_store);
                    DevWildsSeed(_store);
                    DevHearthSeed(_store);
                    _soul = _store.CuratorSoul();
                    // OpenDeed, when set, overrides the stored "vale_deed" preference, which
                    // itself defaults to "vale".
                    _deed = !string.IsNullOrEmpty(OpenDeed) ? OpenDeed : _store.Pref("vale_deed", "vale");
                    // A deed that is invalid and not a showcase falls back to "vale". Showcase
                    // deeds also skip the holding check below.
                    if (!ValeDeeds.Valid(_deed) && !ValeDeeds.IsShowcase(_deed)) _deed = "vale";
                    if (!ValeDeeds.IsShowcase(_deed) && !_store.HoldsDeed(_deed))
                    {
                        Debug.Log("[VALE] the deed " + _deed + " is not held by this account -- the base vale");
                        _deed = "vale";
                    }
                    // If the preview fails to begin, that counts as refused too.
                    refused = !DevPreviewBegin();
                }
            }
            catch (Exception ex)
            {
                Fail("THE STORE FAILED", ex);
                yield break;
            }
            // Both flags are already computed, so this works like ||. A restored store or a
            // refused preview ends Start here, before any kit loads.
            if (restored | refused) yield break;

            _msg = "loading the vale kits...";
            // The coroutine waits until the loader's callback has set _assets.
            yield return ValeAssets.Load(a => _assets = a);
            if (_assets == null || !_assets.Ok)
            {
                // At most six warnings are shown.
                _msg = "THE VALE CONTENT DID NOT LOAD\n"
                     + (_assets != null ? string.Join("\n", _assets.Warnings.Take(6)) : "");
                yield break;
            }
            // Only the first warning goes on the banner.
            if (_assets.Warnings.Count > 0) Banner("CONTENT WARNING: " + _assets.Warnings[0]);
            // A deed this build can't found falls back to "vale", unless it is the preview, a
            // showcase, or already has a saved habitat in the store.
            if (_deed != "preview" && !ValeDeeds.IsShowcase(_deed) && !_assets.CanFound(_deed)
                && _store.Habitat(_deed) == null)
            {
                Debug.LogError("[VALE] the deed " + _deed + " cannot be founded here ("
                    + (_assets.DeedProblem.ContainsKey(_deed) ? _assets.DeedProblem[_deed] : "its content is not in this build")
                    + ") -- the base vale");
                Banner("THE DEED " + ValeDeeds.Name(_deed) + " IS NOT AVAILABLE IN THIS BUILD - THE BASE VALE OPENS");
                _deed = "vale";
            }

            _msg = "waking the buddies...";
            yield return PartsKit.Load(k => _kit = k);
            if (_kit == null || !_kit.Ok)
            {
                _msg = "THE BUDDY KIT DID NOT LOAD";
                yield break;
            }
            _tune = BuddyTuneFile.LoadBaked();

            // The world root is parented under this object with its local transform kept, since
            // false is passed.
            _world = new GameObject("vale-world").transform;
            _world.SetParent(transform, false);
            _cam = Camera.main;
            // When the scene has no main camera, one is created and tagged MainCamera.
            if (_cam == null)
            {
                var camGo = new GameObject("Main Camera");
                camGo.tag = "MainCamera";
                _cam = camGo.AddComponent<Camera>();
            }
            _view = gameObject.AddComponent<ValeView>();
            _view.Init(_cam);
            // The family for the chosen deed is prepared before Open runs.
            yield return PrepareFamily(_deed);
            try
            {
                Open(_deed);
            }
            catch (Exception ex)
            {
                Fail("THE VALE FAILED TO OPEN", ex);
                yield break;
            }
            // This runs only after Open succeeds: the score moment is cleared, lift is set to 1
            // and _msg is emptied.
            Score.Moment = null;
            Score.Lift = 1f;
            _msg = "";
        }

        /// <summary>A failed open: a calm message for the player, the
        /// technical line kept aside, the whole exception in the log.</summary>
        void Fail(string what, Exception ex)
        {
            // Only the exact text "THE STORE FAILED" picks the archive message; any other value of
            // what gets the vale message.
            _msg = (what == "THE STORE FAILED" ? "YOUR ARCHIVE COULD NOT BE READ JUST NOW." : "THE VALE COULD NOT OPEN THIS TIME.")
                 + "\nYOUR BUDDIES ARE SAFE - GO BACK AND TRY AGAIN.";
            // The technical line is kept in _msgTech, apart from the player's message.
            _msgTech = what + ": " + ex.GetType().Name + ": " + ex.Message;
            Debug.LogError("[VALE] " + what + " " + ex);
        }
    }
}

/*
 * Draws the Home tab's scrolling dossier pages, runs the live creature in the card window and its
 * enlarged inspect view, draws the guide's animated pictures, and formats text for the items page.
 * LiveWake and LiveInspect call LiveBuild to make a stage for the current buddy. LiveTick then
 * advances the clock _lvT, steps the stage, sizes the viewport and reframes the camera through the
 * _lvFit countdown; in inspect it also decodes the render into _lvOut, which DrawInspectStage
 * paints and turns by drag and wheel. A _lvT of -1 means asleep, and outside inspect the stage is
 * disposed once the clock passes 6.2 seconds. LiveRelease tears down the whole rig.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Buddies.Body;
using Buddies.Body.Kit;
using Buddies.Cards;
using Buddies.Data;
using Buddies.UI;
using UnityEngine;

namespace Buddies.Shell
{
    /// <summary>
    /// The Home tab: a buddy's card, with its creature alive in the card window.
    ///
    /// Clicking the window wakes the creature; enlarging the card lets you inspect
    /// it: drag the creature to turn it, the wheel zooms, FACE FRONT turns it back.
    /// The same page draws the guide's pictures and the items page's lines.
    /// </summary>
    public sealed partial class HomeShell : MonoBehaviour
    {
        /// <summary>
        /// Draws an optional title bar, a background panel, and the dossier panel inside the list
        /// scroller. contentH is carried between frames: it is measured on Repaint and used as the
        /// scroll height on later events.
        /// </summary>
        void DrawPages(Buddies.UI.Palette P, float s, Rect area, DossierPanel panel, List<DSection> secs, Dossier d, bool inputOn,
HomeList list, ref float contentH, string title)
        {
            // Below 40 scaled pixels there is no room for a page, and null sections draw nothing.
            if (area.height < 40f * s || secs == null) return;
            Event e = Event.current;
            if (title != null)
            {
                Rect header = new Rect(area.x, area.y, area.width, 36f * s);
                if (e.type == EventType.Repaint)
                {
                    UIKit.DrawPanel(header, Color.Lerp(P.Deep, P.Teal, 0.25f), P.Teal, 10f, 2f, 0, 0);
                    Tx(new Rect(header.x + 14f * s, header.y, header.width - 20f * s, header.height), title, _oNav, P.Ink);
                }
                // The header takes 36*s plus a 6*s gap from the top; with s = 1 and a 500-pixel
                // area, 458 pixels remain for the page.
                area = new Rect(area.x, header.yMax + 6f * s, area.width, area.height - header.height - 6f * s);
            }
            if (e.type == EventType.Repaint)
                UIKit.DrawPanel(area, Color.Lerp(P.Surface, P.Deep, 0.5f), P.Border, 14f, 1.5f, 0, 0);
            Rect inner = new Rect(area.x + 8f * s, area.y + 8f * s, area.width - 16f * s, area.height - 16f * s);
            // The painted width is 14*s narrower than the scroller's inner rect, so the panel
            // leaves a strip free on the right.
            Rect paint = new Rect(inner.x, inner.y, inner.width - 14f * s, inner.height);
            // Dragging inside the panel is handled only when input is on and the GUI is enabled.
            if (inputOn && GUI.enabled) panel.HandleDrag();
            // A wheel turned over the holo pane belongs to the pane, not to the page.
            bool blocked = panel.HoloScreenRect.width > 0f && panel.HoloScreenRect.Contains(e.mousePosition);
            // onStage is false only for a wheel event over the holo pane; for that event the list
            // does not begin, so the page does not scroll.
            bool onStage = !(e.type == EventType.ScrollWheel && blocked);
            // The scroll height never drops below the visible height, so a short page gets no
            // negative range.
            float height = Mathf.Max(contentH, inner.height);
            if (onStage && !panel.OwnsGesture) list.Begin(inner, height, s);
            // The panel draws shifted by the list's current scroll offset.
            panel.ExternalOffset = list.Y;
            panel.Draw(paint, secs, d);
            // The height is taken only on Repaint, after the panel has laid itself out, and the
            // next event scrolls by it.
            if (e.type == EventType.Repaint) contentH = panel.ContentHeight;
            list.End(inner, height, s);
            // While there is more below, a tag at the foot says so.
            if (e.type == EventType.Repaint && list.Max > 1f && list.Y < list.Max - 2f)
            {
                // The caption's width is measured again only when the text scale _oK changes, so a
                // steady frame does no measuring.
                if (Mathf.Abs(_cpMoreK - _oK) > 0.0001f) // the caption is wider at TEXT SIZE 2
                {
                    _cpMoreK = _oK;
                    _cpMoreW = UIKit.Width(CpMore, _oChip) + 28f * s; // the room it asks for at this size
                }
                // The tag is capped at the page width minus 20*s, so it stays inside a narrow
                // page.
                float tagW = Mathf.Min(_cpMoreW, paint.width - 20f * s), tagH = 26f * s;
                Rect tag = new Rect(paint.center.x - tagW / 2f, inner.yMax - tagH - 6f * s, tagW, tagH);
                UIKit.DrawPanel(tag, new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.94f), P.Gold, 9f, 1.5f, 4f, 0f);
                Tx(tag, CpMore, _oChip, P.Gold);
            }
        }

        // ── The live card ------------------------------------------------------

        /// <summary>True while the small card's creature is awake (not while
        /// inspecting).</summary>
        bool LiveWaking => _lvStage != null && !_lvInspect && _lvT >= 0f;

        /// <summary>
        /// Inspecting is tracked apart from waking, because the inspect view keeps the stage even
        /// when the clock is off.
        /// </summary>
        bool LiveInspecting => _lvInspect;
        /// <summary>
        /// The small card may show the live image only when framing is done (_lvFit 0) and the view
        /// is enabled with a render target; otherwise there is nothing framed to show.
        /// </summary>
        bool LiveWindowReady =>
            _lvStage != null && !_lvInspect && _lvFit == 0 && _lvView != null && _lvView.enabled && _lvView.Target != null;

        /// <summary>The creature the stage is showing.</summary>
        StageActor LiveActor => _lvStage != null && _lvStage.Creatures.Count > 0 ? _lvStage.Creatures[0].Actor : null;

        /// <summary>
        /// Makes sure a stage exists for the buddy on the card and returns whether one does. The
        /// camera rig is made once and reused, and any earlier stage is disposed before a new one
        /// is built.
        /// </summary>
        bool LiveBuild()
        {
            // Reusing the existing stage keeps _lvT and _lvFit as they were, so a redraw does not
            // restart a waking.
            if (_lvStage != null && _lvId == _cpId) return true; // both timers survive the re-render
            // Any missing kit, tune, store or id fails the build. Kind 2 fails silently; the other
            // cases show a wait notice.
            if (_cpKit == null || _cpTune == null || _store == null || _cpId == null || _cpKind == 2)
            {
                if (_cpKind != 2) Toast("ONE MOMENT - THE BUDDY IS STILL BEING MADE READY");
                return false;
            }
            // One stage at a time: whatever built before leaves before this one comes in.
            LiveDisposeStage();
            // The rig (root, world, camera, view) is built on the first build only and stays until
            // LiveRelease destroys it. Its root sits 6000 units along x, away from the origin.
            if (_lvGo == null)
            {
                _lvGo = new GameObject("home-card-live");
                _lvGo.transform.SetParent(transform, false);
                _lvGo.transform.position = new Vector3(6000f, 0f, 0f);
                _lvWorld = new GameObject("home-card-world").transform;
                _lvWorld.SetParent(_lvGo.transform, false);
                GameObject camGo = new GameObject("home-card-cam");
                camGo.transform.SetParent(_lvGo.transform, false);
                _lvCam = camGo.AddComponent<Camera>();
                _lvView = _lvGo.AddComponent<BuddyView>();
                _lvView.Init(_lvCam);
                _lvView.Present = false;
                _lvView.SetBackground(BuddyStage.Background(false));
            }
            try
            {
                // The lights are set before the stage is made.
                BuddyLook.SetLights(false, true, _cpTune.form.shade);
                // LiveLook is handed in as the stage's look callback, so the clock fields below
                // drive the creature's state on every step.
                _lvStage = CardScreen.CardStageOf(_cpKit, _cpTune, _cpDress, _store, _cpId,
                                                  _lvWorld, LiveLook, _lvCam);
            }
            catch (Exception ex)
            {
                // On failure the stage is left null and the rig stays for the next try.
                Debug.LogError("[HOME] the live card: " + ex);
                _lvStage = null;
                return false;
            }
            _lvId = _cpId;
            _lvView.Fx = _lvStage.Fx;
            _lvView.enabled = true;
            // A fit count of 2 makes LiveTick frame the creature on its second tick, not on the
            // first.
            _lvFit = 2;
            // Each new stage starts with the camera at the front-facing angles.
            _lvStage.CamTheta = CardScreen.FaceThetaNow;
            _lvStage.CamPhi = CardScreen.FacePhiNow;
            return true;
        }

        /// <summary>
        /// Chooses the creature's state from the clock. While holding in inspect, arousal is pinned
        /// at 0.33. With the clock off or past 6.2 seconds it rests. Otherwise the glimpse plays at
        /// the clock's time, so _lvT = 3 gives GlimpseLook(3, S).
        /// </summary>
        void LiveLook(BuddyStage.Creature c, BuddyState S)
        {
            if (_lvHold) { S.arousal = 0.33; return; }
            if (_lvT < 0f || _lvT > 6.2f) { CardScreen.RestLook(S); return; }
            CardScreen.GlimpseLook(_lvT, S);
        }

        /// <summary>
        /// A click while the creature is already awake does not restart the clock; it only plays
        /// the click sound. Sound failures are swallowed, so a missing clip cannot break the click.
        /// </summary>
        void LiveWake()
        {
            if (_lvInspect || !LiveBuild()) return;
            if (_lvT < 0f)
            {
                _lvT = 0f;
                LiveActor?.Wake();
            }
            try { Snd.Play("click"); } catch (Exception) { }
        }

        /// <summary>
        /// Switches the enlarged view on or off; asking for the current state does nothing.
        /// </summary>
        void LiveInspect(bool on)
        {
            if (on == _lvInspect) return;
            if (on)
            {
                // Entering builds the stage if needed, turns on idle life and wakes a sleeping
                // creature, so the inspect view always starts with a running clock.
                if (!LiveBuild()) return;
                _lvInspect = true;
                _lvHold = false;
                _lvFit = 2;
                _lvStage.IdleLife = true;
                if (_lvT < 0f) { _lvT = 0f; LiveActor?.Wake(); }
                try { Snd.Play("card.expand"); } catch (Exception) { }
                return;
            }
            _lvInspect = false;
            _lvDrag = false;
            // The stage may already be gone (buddy changed or disposed); then there is nothing to
            // restore.
            if (_lvStage == null) return;
            _lvStage.IdleLife = false;
            if (_lvHold)
            {
                _lvHold = false;
                // A creature that was holding resumes at 5 seconds, so the small card shows it for
                // 1.2 seconds more before the 6.2-second limit puts it to sleep.
                _lvT = 5f;
            }
            // Leaving inspect turns the camera back to the front and reframes it for the small
            // window two ticks later.
            _lvStage.CamTheta = CardScreen.FaceThetaNow;
            _lvStage.CamPhi = CardScreen.FacePhiNow;
            _lvFit = 2;
            try { Snd.Play("click"); } catch (Exception) { }
        }

        /// <summary>
        /// Runs once per frame with the frame's time step. The order matters: clock, hold,
        /// disposal, step, viewport, framing, camera, then decode.
        /// </summary>
        void LiveTick(float dt)
        {
            if (_lvStage == null) return;
            // If another buddy now owns the card, the stage is stale and is torn down.
            if (_lvId != _cpId) { LiveStop(); return; } // another buddy took the card

            // The clock stands still while the creature holds.
            if (_lvT >= 0f && !_lvHold) _lvT += dt;
            if (_lvInspect && !_lvHold)
            {
                // Let a running gesture reach its hand-over before the creature holds still.
                StageActor a = LiveActor;
                bool gesturing = a != null && a.Player.Busy(ActSlot.Limbs);
                // While a limb gesture is before its hand-over phase, the clock is capped at 4.9
                // seconds, so the glimpse does not run out under the gesture.
                if (gesturing && a.Player.Phase(ActSlot.Limbs) < LvHandover)
                {
                    if (_lvT > 4.9f) _lvT = 4.9f;
                }
                else
                {
                    // A gesture already past its hand-over is only stopped, blending out over 0.35
                    // seconds.
                    if (gesturing) a.Player.Stop(ActSlot.Limbs, 0.35f); // past the gesture's own return: only stop the arm
                    a?.SetMood("mood.content");
                    _lvHold = true;
                    // Once holding, the clock is parked at LvHoldClock and no longer advances
                    // until inspect ends.
                    _lvT = LvHoldClock;
                }
            }
            // Outside inspect, a sleeping creature or one past 6.2 seconds loses its stage, so a
            // waking lasts about 6.2 seconds of frame time.
            if (!_lvInspect && (_lvT < 0f || _lvT > 6.2f)) { LiveDisposeStage(); return; }

            _lvStage.Step(dt);
            float cardW, cardH;
            if (_lvInspect)
            {
                // Inspect sizes the render from the rect DrawInspectStage last recorded, minus its
                // 3-pixel border on each side, and never below 16 pixels.
                cardW = Mathf.Max(16f, _lvRect.width - 6f);
                cardH = Mathf.Max(16f, _lvRect.height - 6f);
            }
            else
            {
                // The small card scales its window by the wanted card width over 380; a width of
                // 760 doubles the window.
                float upscale = _cpWantW / 380f;
                cardW = Mathf.Max(16f, CardPainter.Window.width * upscale);
                cardH = Mathf.Max(16f, CardPainter.Window.height * upscale);
            }
            // The viewport is a fraction of the screen. Max(1, ...) guards against a zero screen
            // size, and Clamp01 keeps a card larger than the screen within the frame.
            _lvView.Viewport = new Rect(0f, 0f, Mathf.Clamp01(cardW / Mathf.Max(1, Screen.width)),
                                        Mathf.Clamp01(cardH / Mathf.Max(1, Screen.height)));
            // _lvFit counts down one per tick, and framing runs when it reaches 0: from 2 that is
            // the second tick. If framing fails, the count goes back to 2 and it tries again two
            // ticks later.
            if (_lvFit > 0 && --_lvFit == 0 && !(_lvInspect ? CardScreen.FrameWhole(_lvStage, _lvWorld, cardW / cardH)
                                                            : CardScreen.FrameWindow(_lvStage, _lvWorld, cardW / cardH)))
                _lvFit = 2; // the body spawns late — look again until it exists

            // The camera is placed every tick, so drag and wheel changes to the angles and radius
            // show on the next frame.
            _lvStage.PlaceCamera(_lvCam);

            // The inspect image is decoded only after framing, so no unframed picture reaches
            // _lvOut.
            if (_lvInspect && _lvView.Target != null && _lvFit == 0)
            {
                if (_lvDecode == null) _lvDecode = new Material(BuddyLook.Shader("Decode")) { hideFlags = HideFlags.DontSave };
                RenderTexture src = _lvView.Target;
                // _lvOut is passed by reference with the source's size and an sRGB read-write
                // mode.
                CpRt(ref _lvOut, src.width, src.height, RenderTextureReadWrite.sRGB, "home-card-inspect");
                // With no bloom target, a black texture stands in, so the decode adds no bloom.
                _lvDecode.SetTexture("_Bloom", _lvView.BloomTarget != null ? _lvView.BloomTarget : Texture2D.blackTexture);
                _lvDecode.SetFloat("_BloomK", _lvView.BloomAmount);
                Graphics.Blit(src, _lvOut, _lvDecode);
            }
        }

        /// <summary>
        /// Frees the stage and resets the clock to -1 (asleep), the hold and the fit count, and
        /// disables the view; the rig stays for reuse. A failing Dispose is only logged, so the
        /// fields are still reset.
        /// </summary>
        void LiveDisposeStage()
        {
            if (_lvStage != null)
            {
                try { _lvStage.Dispose(); }
                catch (Exception e) { Debug.LogWarning("[HOME] the live card's stage: " + e.Message); }
            }
            _lvStage = null;
            _lvId = null;
            _lvT = -1f;
            _lvHold = false;
            _lvFit = 0;
            if (_lvView != null) _lvView.enabled = false;
        }

        /// <summary>
        /// Also leaves inspect and ends any drag, so no half-open view outlives the stage.
        /// </summary>
        void LiveStop()
        {
            _lvInspect = false;
            _lvDrag = false;
            LiveDisposeStage();
        }

        /// <summary>
        /// Full teardown: the stage, the rig's objects, the decoded render texture (released before
        /// it is destroyed) and the decode material.
        /// </summary>
        void LiveRelease()
        {
            LiveStop();
            if (_lvGo != null)
            {
                Destroy(_lvGo);
                _lvGo = null;
                _lvView = null;
                _lvCam = null;
                _lvWorld = null;
            }
            if (_lvOut != null)
            {
                _lvOut.Release();
                Destroy(_lvOut);
                _lvOut = null;
            }
            if (_lvDecode != null)
            {
                Destroy(_lvDecode);
                _lvDecode = null;
            }
        }

        // INSPECT: the enlarged card, turned by dragging the creature.
        void DrawInspectStage(Palette P, float s, Rect r, bool inputOn)
        {
            Event e = Event.current;
            // The rect is kept for LiveTick, which sizes the inspect render from it on the next
            // tick.
            _lvRect = r;
            Rect paneR = new Rect(r.x + 3f * s, r.y + 3f * s, r.width - 6f * s, r.height - 6f * s);
            if (e.type == EventType.Repaint)
            {
                UIKit.DrawPanel(r, new Color(0.040f, 0.070f, 0.125f), P.Teal, 16f, 2.5f, 8f, 0f);
                // The live image is drawn only once framing has settled and a stage exists.
                if (_lvOut != null && _lvFit == 0 && _lvStage != null) GUI.DrawTexture(paneR, _lvOut, ScaleMode.ScaleAndCrop, false);
                else
                {
                    // Until the live card is up there is no image: a breathing
                    // disc waits in its place.
                    Color was = GUI.color;
                    // The disc's alpha pulses between 0.10 and 0.40, one beat about every 2.1
                    // seconds.
                    GUI.color = new Color(1, 1, 1, 0.25f + 0.15f * Mathf.Sin(Time.unscaledTime * 3f));
                    float ph = r.width * 0.25f;
                    GUI.DrawTexture(new Rect(r.center.x - ph / 2f, r.center.y - ph / 2f, ph, ph), UIKit.Disc(P.Line, P.Line, 0.05f));
                    GUI.color = was;
                }
                Rect tagR = new Rect(r.x + 12f * s, r.y + 12f * s, 104f * s, 24f * s);
                UIKit.DrawPanel(tagR, new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.9f), P.Teal, 8f, 1.5f, 0f, 0f);
                Tx(tagR, "INSPECT", _oChip, P.Teal);
            }
            float buttonH = 40f * s, buttonGap = 8f * s;
            // Each button is at most 150*s wide, and narrower when half the width, less three
            // gaps, is smaller.
            float buttonW = Mathf.Min(150f * s, (r.width - 3f * buttonGap) / 2f);
            // The bottom band holds one line of hint text above the buttons; its height is the
            // button height plus that line and the margins.
            Rect handR = new Rect(r.x, r.yMax - buttonH - 12f * s - UIKit.LineH(_oSmall) - 6f * s, r.width, buttonH + 12f * s + UIKit.LineH(_oSmall) + 6f * s);
            if (e.type == EventType.Repaint)
            {
                // The band is filled with the deep colour at an alpha of LvHandover.
                Fill(new Rect(r.x + 3f * s, handR.y, r.width - 6f * s, handR.height - 3f * s), new Color(P.Deep.r, P.Deep.g, P.Deep.b, LvHandover));
                Tx(new Rect(r.x + 12f * s, handR.y + 4f * s, r.width - 24f * s, UIKit.LineH(_oSmall)), "DRAG TO TURN IT  -  THE WHEEL ZOOMS", _oSmallC, P.Ink);
            }
            Rect faceR = new Rect(r.center.x - buttonW - buttonGap / 2f, r.yMax - buttonH - 10f * s, buttonW, buttonH);
            Rect doneR = new Rect(r.center.x + buttonGap / 2f, r.yMax - buttonH - 10f * s, buttonW, buttonH);
            if (UIKit.FitButton(faceR, "FACE FRONT", UIKit.Btn) && _lvStage != null)
            {
                _lvStage.CamTheta = CardScreen.FaceThetaNow;
                _lvStage.CamPhi = CardScreen.FacePhiNow;
                // A fit count of 1 reframes on the very next tick, which is quicker than the 2
                // used after a build.
                _lvFit = 1; // reframe on the next tick
            }
            // DONE returns at once, so this event reaches no drag or wheel code after inspect has
            // ended.
            if (UIKit.FitButton(doneR, "DONE", UIKit.BtnPri)) { LiveInspect(false); return; }
            if (!inputOn || !GUI.enabled || _lvStage == null) return;

            // Only the area above the bottom band starts a drag, so a press on the buttons never
            // turns the creature.
            Rect overR = new Rect(r.x, r.y, r.width, handR.y - r.y);
            if (e.type == EventType.MouseDown && e.button == 0 && overR.Contains(e.mousePosition))
            {
                _lvDrag = true;
                _lvLast = e.mousePosition;
                e.Use();
                return;
            }
            if (e.type == EventType.MouseDrag && _lvDrag)
            {
                Vector2 dPos = e.mousePosition - _lvLast;
                _lvLast = e.mousePosition;
                // Horizontal drag turns the camera by 0.01 radians per pixel, so 100 pixels is one
                // radian.
                _lvStage.CamTheta -= dPos.x * 0.010f;
                // The vertical angle is kept between 0.2 and pi minus 0.2 radians, so the camera
                // never passes over a pole.
                _lvStage.CamPhi = Mathf.Clamp(_lvStage.CamPhi - dPos.y * 0.008f, 0.2f, 2.9415927f);
                e.Use();
                return;
            }
            // rawType still sees a release that the event system has marked for another control,
            // so a drag always ends when the button comes up.
            if (e.rawType == EventType.MouseUp && _lvDrag)
            {
                _lvDrag = false;
                // The release ends our own drag, so nothing under us takes it.
                if (e.type == EventType.MouseUp) { e.Use(); return; }
            }
            else if (e.type == EventType.ScrollWheel && r.Contains(e.mousePosition))
            {
                // Each wheel unit scales the distance by 10 percent, kept within 0.8 to 12. At a
                // radius of 4, one unit gives 4.4.
                _lvStage.CamRadius = Mathf.Clamp(_lvStage.CamRadius * (1f + 0.10f * UIKit.WheelY(e)), 0.8f, 12f);
                e.Use();
            }
        }

        // ── Pages --------------------------------------------------------------

        /// <summary>Turns the guide by <paramref name="d"/> pages, held between the
        /// first and the last of <see cref="HelpTitles"/>.</summary>
        void HelpTurn(int d)
        {
            // At either end the page stays the same, and nothing else happens: no sound and no
            // scroll reset.
            int at = Mathf.Clamp(_helpAt + d, 0, HelpTitles.Length - 1);
            if (at == _helpAt) return;
            _helpAt = at;
            // A new page opens at its top.
            _helpBody.Y = 0f;
            try { Snd.Play("click"); } catch (Exception) { }
        }

        /// <summary>Marks the guide as read, once and for good.</summary>
        void GuideSeen()
        {
            // The first-reader flag clears on every call, but the preference is written and saved
            // only the first time.
            _helpFirst = false;
            if (PlayerPrefs.GetInt(GuideSeenPref, 0) == 1) return;
            PlayerPrefs.SetInt(GuideSeenPref, 1);
            PlayerPrefs.Save();
        }

        /// <summary>CONTINUE at the end of the guide: it is marked read, a first
        /// reader is welcomed, and the Home tab opens.</summary>
        void GuideDone()
        {
            // The flag is read before GuideSeen clears it, so the welcome still knows this was a
            // first reading.
            bool first = _helpFirst;
            GuideSeen();
            if (first) HomeActivity.Add("WELCOME TO YOUR HOME VALE", HomeActivity.Kind.Good);
            Go(Page.Home);
        }

        /// <summary>A guide page's picture, drawn from panels and pixel glyphs.</summary>
        void HelpPicture(Palette P, float s, Rect pic, int page)
        {
            // Every size derives from the picture: shapes are 70 percent of its height, and the
            // side anchors sit at 20 and 80 percent of its width.
            float cy = pic.center.y, bh = pic.height * 0.7f;
            float t = Time.unscaledTime;
            float left = pic.x + pic.width * 0.2f, right = pic.x + pic.width * 0.8f, mid = pic.center.x;
            switch (page)
            {
                case 0: // a phone and a PC tied together, a heart bobbing between them
                    HelpPhone(P, s, new Vector2(left, cy), bh, "user");
                    HelpPc(P, s, new Vector2(right, cy), bh, "house");
                    HelpLink(P, s, left + bh * 0.4f, right - bh * 0.85f, cy, t, null, false);
                    // The heart rises by up to 5 percent of the shape height, bouncing with the
                    // absolute value of a sine.
                    UIKit.DrawPix(new Rect(mid - bh * 0.2f, cy - bh * 0.2f - bh * 0.05f * Mathf.Abs(Mathf.Sin(t * 2.4f)), bh * 0.4f, bh * 0.4f), "heart", P.Red);
                    break;
                case 1: // a phone and a PC with one row of options between them
                    HelpPhone(P, s, new Vector2(left, cy), bh, "user");
                    HelpPc(P, s, new Vector2(right, cy), bh, "house");
                    float cell = bh * 0.26f;
                    float cellGap = bh * 0.06f;
                    // The row is centred on four cells and three gaps.
                    float rowX = mid - (4 * cell + 3 * cellGap) / 2f;
                    string[] optGlyph = { "star", "heart", "bolt", "eye" };
                    Color[] optCol = { P.Gold, P.Red, P.Teal, P.Green };
                    for (int k = 0; k < 4; k++)
                    {
                        Rect c = new Rect(rowX + k * (cell + cellGap), cy - cell / 2f, cell, cell);
                        UIKit.DrawPanel(c, new Color(optCol[k].r * 0.28f, optCol[k].g * 0.28f, optCol[k].b * 0.28f, 1f), optCol[k], 8f, 2f, 0, 0);
                        UIKit.DrawPix(c, optGlyph[k], Color.white, 0.62f);
                    }
                    Tx(new Rect(mid - 120f * s, cy + cell / 2f + 4f * s, 240f * s, UIKit.LineH(_oSmallC ?? _s)), "SAME ON BOTH", _oSmallC ?? _s, P.Green);
                    break;
                case 2: // a phone and a PC joined by a letter
                    HelpPhone(P, s, new Vector2(left, cy), bh, "deck");
                    HelpPc(P, s, new Vector2(right, cy), bh, "house");
                    HelpLink(P, s, left + bh * 0.4f, right - bh * 0.85f, cy, t, "mail", true);
                    break;
                case 3: // a play sent from the PC into a vale
                    HelpPc(P, s, new Vector2(left + bh * 0.2f, cy), bh, "house");
                    HelpVale(P, s, new Rect(right - bh * 1.1f, cy - bh * 0.45f, bh * 1.6f, bh * 0.9f), t, true);
                    HelpLink(P, s, left + bh * 1.05f, right - bh * 1.2f, cy, t, "play", true);
                    break;
                case 4: // a vale with its four needs beside it
                    HelpVale(P, s, new Rect(mid - bh * 1f, cy - bh * 0.5f, bh * 2f, bh), t, true);
                    string[] needG = { "berry", "heart", "mail", "eye" };
                    Color[] needC = { P.Green, P.Red, P.Gold, P.Teal };
                    for (int k = 0; k < 4; k++)
                    {
                        // The first two needs sit left of the vale and the last two right; k % 2
                        // drops the second of each pair by 0.46 of the shape height.
                        float x = k < 2 ? mid - bh * 1.55f : mid + bh * 1.2f;
                        float y = cy - bh * 0.38f + (k % 2) * bh * 0.46f;
                        float size = bh * 0.3f;
                        Rect ic = new Rect(x, y, size, size);
                        GUI.DrawTexture(ic, UIKit.Disc(new Color(needC[k].r * 0.25f, needC[k].g * 0.25f, needC[k].b * 0.25f, 1f), needC[k], 0.08f));
                        UIKit.DrawPix(ic, needG[k], needC[k], 0.55f);
                    }
                    break;
                case 5: // a letter sent from the PC to the phone
                    HelpPc(P, s, new Vector2(left + bh * 0.2f, cy), bh, "house");
                    HelpPhone(P, s, new Vector2(right, cy), bh, "deck");
                    HelpLink(P, s, left + bh * 1.05f, right - bh * 0.4f, cy, t, "mail", true);
                    break;
                default: // three key caps and a gear
                    // The default case covers every page past 5. Key width is capped at 20 percent
                    // of the picture width, so three keys fit a narrow picture.
                    float kw = Mathf.Min(bh * 1.1f, pic.width * 0.2f);
                    float kh = bh * 0.52f;
                    float kg = bh * 0.25f;
                    float kx0 = mid - (3 * kw + 2 * kg) / 2f;
                    for (int k = 0; k < 3; k++)
                    {
                        Rect kr = new Rect(kx0 + k * (kw + kg), cy - kh / 2f - bh * 0.08f, kw, kh);
                        UIKit.DrawPanel(kr, P.Surface, P.Border, 10f, 2f, 0f, 4f);
                        Tx(kr, HelpKeysCaps[k], _oSmallC ?? _s, P.Ink);
                    }
                    UIKit.DrawPix(new Rect(mid - bh * 0.14f, cy + bh * 0.28f, bh * 0.28f, bh * 0.28f), "gear", P.Teal);
                    break;
            }
        }
        /// <summary>
        /// The phone's width is 52 percent of its height, with a short bar near the top and the
        /// glyph centred on the body.
        /// </summary>
        static void HelpPhone(Palette P, float s, Vector2 c, float h, string glyph)
        {
            float w = h * 0.52f;
            Rect body = new Rect(c.x - w / 2f, c.y - h / 2f, w, h);
            UIKit.DrawPanel(body, P.Deep, P.Teal, 10f, 2.2f, 4f, 2f);
            Fill(new Rect(c.x - w * 0.16f, body.y + 5f * s, w * 0.32f, 3f * s), new Color(P.Teal.r, P.Teal.g, P.Teal.b, 0.6f));
            UIKit.DrawPix(new Rect(c.x - w * 0.32f, c.y - w * 0.32f, w * 0.64f, w * 0.64f), glyph, P.Teal);
        }
        /// <summary>
        /// The screen takes 78 percent of the height. A stand fills the rest less 8*s, and a base
        /// bar sits at the bottom.
        /// </summary>
        static void HelpPc(Palette P, float s, Vector2 c, float h, string glyph)
        {
            float ww = h * 1.3f, wh = h * 0.78f;
            Rect screen = new Rect(c.x - ww / 2f, c.y - h / 2f, ww, wh);
            UIKit.DrawPanel(screen, P.Deep, P.Gold, 10f, 2.2f, 4f, 2f);
            Fill(new Rect(c.x - 3f * s, screen.yMax + 2f * s, 6f * s, h - wh - 8f * s), new Color(P.Gold.r, P.Gold.g, P.Gold.b, 0.6f));
            Fill(new Rect(c.x - ww * 0.22f, c.y + h / 2f - 6f * s, ww * 0.44f, 4f * s), new Color(P.Gold.r, P.Gold.g, P.Gold.b, 0.6f));
            UIKit.DrawPix(new Rect(c.x - wh * 0.3f, screen.center.y - wh * 0.3f, wh * 0.6f, wh * 0.6f), glyph, P.Gold);
        }
        /// <summary>
        /// A vale panel with a ground strip on its lower 38 percent, a glyph at top left, and a
        /// hopping heart when life is on.
        /// </summary>
        static void HelpVale(Palette P, float s, Rect r, float t, bool life)
        {
            UIKit.DrawPanel(r, Color.Lerp(P.Deep, P.Green, 0.12f), P.Green, 12f, 2f, 4f, 2f);
            Fill(new Rect(r.x + 4f * s, r.y + r.height * 0.62f, r.width - 8f * s, r.height * 0.38f - 6f * s), new Color(P.Green.r, P.Green.g, P.Green.b, 0.22f));
            UIKit.DrawPix(new Rect(r.x + r.width * 0.08f, r.y + r.height * 0.12f, r.height * 0.4f, r.height * 0.4f), "vale", P.Green);
            if (life)
            {
                float sh = r.height * 0.34f;
                // The heart hops up to 10 percent of the panel height, with about 1.05 seconds per
                // hop.
                float hop = Mathf.Abs(Mathf.Sin(t * 3f)) * r.height * 0.1f;
                UIKit.DrawPix(new Rect(r.center.x + r.width * 0.08f, r.y + r.height * 0.58f - sh - hop, sh, sh), "heart", P.Red);
            }
        }
        /// <summary>The tie between two screens: a dashed track, with a traveller
        /// crossing it from left to right.</summary>
        static void HelpLink(Palette P, float s, float x0, float x1, float y, float t, string traveller, bool oneWay)
        {
            // A track shorter than 10*s is not drawn at all.
            if (x1 <= x0 + 10f * s) return;
            Color track = new Color(P.Teal.r, P.Teal.g, P.Teal.b, 0.55f);
            // The dashes are 6*s long, starting every 12*s, and stop 4*s short of the end.
            for (float x = x0; x < x1 - 4f * s; x += 12f * s) Fill(new Rect(x, y - 1.5f * s, 6f * s, 3f * s), track);
            if (oneWay) UIKit.DrawPix(new Rect(x1 - 8f * s, y - 9f * s, 18f * s, 18f * s), "play", P.Teal);
            // The traveller crosses once every 1/0.45, about 2.2 seconds, and then jumps back to
            // the start.
            float loop = (t * 0.45f) % 1f;
            float tx = Mathf.Lerp(x0, x1 - 20f * s, loop);
            float size = 22f * s;
            // With no traveller glyph, a small dot moves along the track instead.
            if (traveller == null)
            {
                GUI.DrawTexture(new Rect(tx - 5f * s, y - 5f * s, 10f * s, 10f * s), UIKit.Disc(P.Teal, P.Teal, 0.01f));
                return;
            }
            UIKit.DrawPix(new Rect(tx - size / 2f, y - size / 2f - 14f * s, size, size), traveller, P.Gold);
        }

        // ── The items page ------------------------------------------------------

        /// <summary>The wrapped styles the texts are measured AND painted with.</summary>
        void ItemsStyles()
        {
            // The styles are rebuilt only when the UI scale or text scale changes.
            float k = UIKit.Scale * UIKit.TextScale;
            if (_itWrap != null && Mathf.Abs(k - _itK) < 0.0001f) return;
            _itK = k;
            // Setting _itMeasK to -1 makes it differ from any real scale, so measurements keyed to
            // it no longer match.
            _itMeasK = -1f;
            _itWrap = new GUIStyle(UIKit.Small) { fontSize = UIKit.Fs(11f), alignment = TextAnchor.UpperLeft, wordWrap = true, richText = false, clipping = TextClipping.Clip };
            _itWrapB = new GUIStyle(UIKit.Body) { fontSize = UIKit.Fs(12.5f), alignment = TextAnchor.UpperLeft, wordWrap = true, richText = false, clipping = TextClipping.Clip };
        }

        /// <summary>The line a blueprint carries, by its key.</summary>
        static string ItemsBpLine(string key)
        {
            // An unknown or null key falls through to the generic line.
            switch (key)
            {
                case "wall": return "A LOW STONE WALL. SET IT DOWN AND YOUR BUDDIES STACK IT TOGETHER, STONE BY STONE.";
                case "arch": return "A STONE ARCH TO WALK UNDER. SET IT DOWN AND YOUR BUDDIES RAISE IT TOGETHER.";
                case "lantern": return "A LANTERN POST FOR THE VALE. SET IT DOWN AND YOUR BUDDIES BUILD IT TOGETHER.";
                case "shrine": return "A LITTLE SHRINE. SET IT DOWN AND YOUR BUDDIES BUILD IT TOGETHER, PIECE BY PIECE.";
                default: return "SET IT DOWN IN THE VALE AND YOUR BUDDIES BUILD IT TOGETHER.";
            }
        }

        /// <summary>The stamp a receipt carries: time for today, the full date otherwise.</summary>
        static string ItemsWhen(long ms)
        {
            // A zero or negative time gives no stamp.
            if (ms <= 0) return "";
            DateTimeOffset when = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
            DateTime d = when.DateTime;
            // A time on today's local date gives "TODAY" plus hours and minutes. Any other date
            // gives day, short month and time, upper-cased in the invariant culture, so the month
            // name does not change with the system language.
            return d.Date == DateTime.Now.Date
                ? "TODAY " + d.ToString("HH:mm", CultureInfo.InvariantCulture)
                : d.ToString("d MMM HH:mm", CultureInfo.InvariantCulture).ToUpperInvariant();
        }
    }
}

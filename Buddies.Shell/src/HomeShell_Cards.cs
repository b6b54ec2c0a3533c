/*
 * Runs the home screen's card panel. A per-frame update opens a queued card, keeps a baked picture
 * of its face in render textures and runs a foil shader over it. Alongside it, the IMGUI draw code
 * lays out the panel, toolbar, card, action buttons and tabbed pages. The two halves meet through
 * the shared _cp fields: DrawCardPanel writes the card's on-screen size into _cpWantW and
 * _cpWantH, UpdateCardPanel bakes _cpFace and the mask at that size, and CpFoil writes _cpOut,
 * which DrawCardFace shows. ReleaseCardPanel destroys the textures and material, and CpRt and
 * CpFoil recreate them on demand.
 */
using System.Collections.Generic;
using Buddies.Body;
using Buddies.Core;
using Buddies.Cards;
using Looks = Buddies.Cards.Looks;
using Buddies.UI;
using UnityEngine;

namespace Buddies.Shell
{
    public sealed partial class HomeShell : MonoBehaviour
    {
        /// <summary>The card's page. Opens on the next paint; the animation loop calls this,
        /// since MainLoop only repaints when it is asked.</summary>
        private void UpdateCardPanel()
        {
            // _cpFirst asks for the first row and _cpPending for a named id; the block below
            // serves either request and then clears both.
            if (_cpPending != null || _cpFirst)
            {
                // A LIVE card waits for its LOOK too, but only for 8 seconds.
                bool litReady = _cpShotMode == 0 || _cpKit != null;
                // Because && binds tighter than ||, eight seconds after _cpPendAt the open fires
                // regardless of rows or a loaded _cpKit.
                if (_rows.Count > 0 && litReady || Time.unscaledTime - _cpPendAt > 8f)
                {
                    // With _cpFirst and no rows the target is null, so nothing opens, but both
                    // requests are still dropped.
                    string to = _cpFirst ? (_rows.Count > 0 ? _rows[0].Id : null) : _cpPending;
                    _cpPending = null;
                    _cpFirst = false;
                    if (to != null && RowOf(to) != null)
                    {
                        // The panel gets every row id in list order, and this becomes the deck
                        // that the previous and next steps walk.
                        List<string> ids = new List<string>();
                        foreach (Row r in _rows)
                        {
                            ids.Add(r.Id);
                        }
                        OpenCardPanel(to, ids);
                        // The requested live mode is applied only after OpenCardPanel has set up
                        // the card.
                        if (_cpShotMode == 1)
                        {
                            LiveWake();
                        }
                        else if (_cpShotMode == 2)
                        {
                            LiveInspect(true);
                        }
                    }
                    // Reset even when the target row was gone and nothing opened, so a stale mode
                    // cannot apply to a later open.
                    _cpShotMode = 0;
                }
            }
            if (!_cpOpen || _cpId == null)
            {
                return;
            }
            // Frame time is capped at 50 ms, so a 0.4 s hitch advances the panels and the live
            // view by only 0.05 s.
            float dt = Mathf.Min(0.05f, Time.unscaledDeltaTime);
            _cpPanel.Tick(dt, _cpD);
            _cpFilePanel.Tick(dt, null);
            LiveTick(dt);
            // _cpWantW comes from DrawCardPanel's layout; below 32 px, or without facts to paint,
            // nothing is baked or foiled.
            if (_cpWantW < 32 || _cpFacts == null)
            {
                return;
            }
            // DECORATIONS, re-picked when the zoom step changes or a layer is evicted.
            if (_cpDeco != null)
            {
                // The decoration scale is quantized from the width ratio to the 380-unit card.
                // Small resizes keep the same layers, and only a new step or an evicted layer
                // fetches them again.
                float k = CardLooks.QuantK(_cpWantW / 380f);
                bool evicted = (_cpFr != null && _cpFr.Evicted) || (_cpBd != null && _cpBd.Evicted);
                if (k != _cpDecoK || evicted)
                {
                    _cpDecoK = k;
                    _cpFr = _cpDeco.Frame != null ? CardLooks.CardLayer("frame", _cpDeco.Frame, Looks.LookPart.Base, k) : null;
                    _cpBd = _cpDeco.Border != null ? CardLooks.CardLayer("border", _cpDeco.Border, Looks.LookPart.Base, k) : null;
                }
            }
            // Bit 1 marks a ready frame and bit 2 a ready border; a change in either forces a
            // rebake, so a layer appears once it has loaded.
            int deco = (_cpFr != null && _cpFr.Ready ? 1 : 0) | (_cpBd != null && _cpBd.Ready ? 2 : 0);
            Texture still = null;
            if (_stills != null)
            {
                // The stills source is sized to the painter's window, scaled from 380x684 card
                // space to the wanted pixels; for example, a 300-wide window on a 190-pixel-wide
                // card maps to 150.
                _stills.SleepSize(
                    Mathf.RoundToInt(CardPainter.Window.width * _cpWantW / 380f),
                    Mathf.RoundToInt(CardPainter.Window.height * _cpWantH / 684f));
                _stills.SleepKey(CardScreen.FaceKeyNow);
                _stills.SleepHold = false;
                // Prefetch wishes go out once per card, because the reference check skips them
                // until _cpId changes. A next card exists from two cards up, a previous one only
                // from three, since with two it would equal next; n=5 at index 0 gives next 1 and
                // previous (0-1+5)%5=4.
                if (!ReferenceEquals(_cpWantsFor, _cpId))
                {
                    _cpWantsFor = _cpId;
                    int n = _cpDeck.Count;
                    string nxt = n > 1 ? _cpDeck[(_cpAt + 1) % n] : null;
                    string prv = n > 2 ? _cpDeck[(_cpAt - 1 + n) % n] : null;
                    _stills.SleepWants(_cpId, nxt, prv, null, null);
                }
                // The still may be null while it is not ready; the null is baked in, and the later
                // arrival, being a different reference, triggers a rebake.
                still = _stills.GetSleep(_cpId);
            }
            // Waking, inspecting and kind 2 each change the painted face, so any change in these
            // bits invalidates the bake.
            int lookBits = (LiveWaking ? 1 : 0) | (LiveInspecting ? 2 : 0)
                | (_cpKind == 2 ? 4 : 0);  // the ARRIVED stamp
            // The inputs are compared with the snapshot recorded after the last bake; sizes may
            // drift by one pixel without a rebake, which absorbs layout rounding.
            bool needBake = !_cpBaked || _cpBakedId != _cpId || !ReferenceEquals(still, _cpBakedStill)
                            || deco != _cpBakedDeco
                            || Mathf.Abs(_cpWantW - _cpBakedW) > 1 || Mathf.Abs(_cpWantH - _cpBakedH) > 1
                            || lookBits != _cpBakedLook;
            // Rebakes are throttled to one per 0.12 s, so a continuous resize repaints the face at
            // most about eight times a second.
            if (needBake && Time.unscaledTime - _cpBakeAt >= 0.12f)
            {

                _cpBakeAt = Time.unscaledTime;
                // Sizes are clamped to 64..2048 px, while the snapshot keeps the unclamped wanted
                // size, so a card held above 2048 does not rebake every frame.
                int w = Mathf.Clamp(_cpWantW, 64, 2048);
                int h = Mathf.Clamp(_cpWantH, 64, 2048);
                // KeysMask 6 covers indices 1 and 2, the same two keys DrawCardFace makes
                // clickable; kind 2 gets 0.
                var look = new Buddies.Cards.CardPainter.Look
                {
                    Pressed = -1, Still = still, CanBattle = true,
                    NoKeys = true, KeysMask = _cpKind == 2 ? 0 : (1 << 1) + (1 << 2),
                    Waking = LiveWaking, Inspect = LiveInspecting,
                };
                if (_cpFr != null && _cpFr.Ready)
                {
                    look.FrameTex = _cpFr.Tex;
                    look.FrameRect = new Rect(_cpFr.X, _cpFr.Y, _cpFr.W, _cpFr.H);
                }
                if (_cpBd != null && _cpBd.Ready)
                {
                    look.BorderTex = _cpBd.Tex;
                    look.BorderRect = new Rect(_cpBd.X, _cpBd.Y, _cpBd.W, _cpBd.H);
                }
                if (_cpDeco != null)
                {
                    look.Nick = _cpDeco.Nick;
                }
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    // The face target is recreated only when the clamped size changes. The canvas
                    // paints in 380x684 card units onto w by h pixels over a transparent clear,
                    // then its texture is copied into _cpFace.
                    CpRt(ref _cpFace, w, h, RenderTextureReadWrite.Linear, "home-card-face");
                    if (_cpC.Begin(380f, 684f, w, h, new Color(0, 0, 0, 0)))
                    {
                        CardPainter.Paint(_cpC, _cpFacts, false, look);
                        _cpC.End();
                        Graphics.Blit(_cpC.Texture, _cpFace);
                    }
                    // THE FOIL MASK, at half the card's size.
                    if (_cpM.Begin(380f, 684f,
                                   Mathf.Max(32, w / 2), Mathf.Max(32, h / 2), new Color(0, 0, 0, 0)))
                    {
                        // The mask pass repaints the same facts with the mask flag into _cpM,
                        // whose texture CpFoil binds as the foil mask; it is never below 32 px, so
                        // a 100x180 card gives 50x90.
                        CardPainter.Paint(_cpM, _cpFacts, true, look);
                        _cpM.End();
                    }
                    _cpBaked = true;
                }
                catch (System.Exception ex)
                {
                    // A failed bake leaves _cpBaked false, so DrawCardFace shows the placeholder
                    // instead.
                    Debug.LogError("[HOME] the card's face: " + ex);
                    _cpBaked = false;
                }
                // The snapshot is recorded even after a failure, so the bake is tried again only
                // when one of its inputs changes.
                _cpBakedId = _cpId;
                _cpBakedStill = still;
                _cpBakedDeco = deco;
                _cpBakedLook = lookBits;
                _cpBakedW = _cpWantW;
                _cpBakedH = _cpWantH;
                // Only bakes slower than 30 ms are logged.
                if (sw.ElapsedMilliseconds > 30)
                {
                    Debug.Log("[HOME] card face baked " + w + "x" + h + " in "
                              + sw.ElapsedMilliseconds + " ms");
                }
            }
            // The foil runs every frame, not only after a bake, since its view, light and shine
            // move with time; it is skipped while inspecting.
            if (_cpBaked && _cpFace != null && !LiveInspecting)
            {
                CpFoil();
            }
        }

        /// <summary>A card render target, (re)created at "w".."h" - the panel's own zoom.</summary>
        private static void CpRt(ref RenderTexture rt, int w, int h, RenderTextureReadWrite rw,
            string name)
        {
            // Reuse depends on size alone; the read/write mode is not compared, so a target kept
            // at the same size keeps the mode it was created with.
            if (rt != null && rt.width == w && rt.height == h)
            {
                return;
            }
            // The old target is released and destroyed before it is replaced, so its GPU memory is
            // not left behind.
            if (rt != null)
            {
                rt.Release();
                Destroy(rt);
            }
            // There is no depth buffer and no mip chain, because the target only receives 2D
            // blits.
            rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, rw)
            {
                name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
                useMipMap = false
            };
            rt.Create();
        }

        /// <summary>The foil pass. The shader is loaded from Resources (CardFoil).</summary>
        private void CpFoil()
        {
            // The material is built once. If the shader cannot be loaded, the pass is skipped and
            // the load is tried again next frame, leaving _cpOut as it was.
            if (_cpFoil == null)
            {
                Shader sh = Resources.Load<Shader>("CardFoil");
                if (sh == null)
                {
                    return;
                }
                _cpFoil = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            }
            // The output matches the face size but is sRGB, while the face is linear.
            CpRt(ref _cpOut, _cpFace.width, _cpFace.height, RenderTextureReadWrite.sRGB, "home-card-lit");
            float t = Time.unscaledTime;
            // The view direction drifts slowly around straight-on: x swings by ±0.1 with a period
            // of about 14 s (2π/0.45) and y by ±0.06 with about 20 s, so the sheen moves without
            // input.
            Vector3 view = new Vector3(
                0.1f * Mathf.Sin(t * 0.45f), 0.06f * Mathf.Sin(t * 0.31f + 1.3f), 1f).normalized;
            // The light direction is fixed; its w is set to 1 or 0.65 by SysSheet.CardMotion.
            Vector3 lt = new Vector3(-0.45f, 0.55f, 1f).normalized;
            Material m = _cpFoil;
            CardFacts f = _cpFacts;
            // The painter's window is in 380x684 card units and becomes 0..1 UV with y flipped,
            // because card space grows downward and UV upward; yMax 684 maps to v 0.
            Rect w = CardPainter.Window;
            m.SetTexture(P_Face, _cpFace);
            m.SetTexture(P_Mask, _cpM.Texture);
            // Without a ready live window, the buddy and bloom inputs are black and P_Live's y is
            // 0, so the shader gets no live picture.
            bool gw = LiveWindowReady;
            m.SetTexture(P_Buddy, gw ? _lvView.Target : Texture2D.blackTexture);
            m.SetTexture(P_Bloom, gw && _lvView.BloomTarget != null ? _lvView.BloomTarget : Texture2D.blackTexture);
            // P_View carries the time in w, so the shader can animate as well.
            m.SetVector(P_View, new Vector4(view.x, view.y, view.z, t));
            m.SetVector(P_Light, new Vector4(lt.x, lt.y, lt.z, SysSheet.CardMotion ? 1f : 0.65f));
            // The shine sweeps from -0.6 to 2.2 every 6.5 s and then jumps back; at t=3.25 it is
            // 0.5*2.8-0.6=0.8.
            float shine = Mathf.Repeat(t / 6.5f, 1f) * 2.8f - 0.6f;
            // Without facts, tier, foil kind and hue fall back to 0.
            m.SetVector(P_Look, new Vector4(f != null ? f.Tier : 0, f != null ? f.FoilKind : 0,
                f != null ? f.FoilHue : 0f, shine));
            // THE FOIL's window - the PAINTER's.
            m.SetVector(P_Win, new Vector4(w.xMin / 380f, 1f - w.yMax / 684f,
                w.xMax / 380f, 1f - w.yMin / 684f));
            m.SetVector(P_WinR, new Vector4(0.014619883f, 0.5555556f, 0f, 0f));
            m.SetVector(P_WinPic, new Vector4(1f, 1f, 0f, 0f));
            m.SetVector(P_Live, new Vector4(gw ? _lvView.BloomAmount : 0f, gw ? 1f : 0f, 1f, 1f));
            m.SetVector(P_Card, new Vector4(380f, 684f, 0f, 0f));
            m.SetVector(P_FxBA, Vector4.zero);
            m.SetVector(P_FxFA, Vector4.zero);
            m.SetVector(P_FinA, Vector4.zero);
            // _cpOut is cleared to transparent, with the previously active target restored, so the
            // blit writes over no leftover from an earlier card.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = _cpOut;
            GL.Clear(false, true, new Color(0, 0, 0, 0));
            RenderTexture.active = prev;
            // Blit binds _cpFace as the main texture and writes the foiled card into _cpOut with
            // pass 0.
            Graphics.Blit(_cpFace, _cpOut, m, 0);
        }

        /// <summary>
        /// Closes the panel and frees its GPU resources. The textures and material are nulled so
        /// CpRt and CpFoil rebuild them on the next open, and a null _cpOut makes DrawCardFace show
        /// the placeholder.
        /// </summary>
        private void ReleaseCardPanel()
        {
            LiveRelease();
            _cpC.Release();
            _cpM.Release();
            _cpPanel.Release();
            _cpFilePanel.Release();
            _cpOpen = false;
            if (_cpFace != null)
            {
                _cpFace.Release();
                Destroy(_cpFace);
                _cpFace = null;
            }
            if (_cpOut != null)
            {
                _cpOut.Release();
                Destroy(_cpOut);
                _cpOut = null;
            }
            if (_cpFoil != null)
            {
                Destroy(_cpFoil);
                _cpFoil = null;
            }
        }

        /// <summary>THE CARD PANEL - scrim, size, input, and the card panel's close button.</summary>
        private void DrawCardPanel(Palette P, float s, bool inputOn)
        {
            Event e = Event.current;
            Scrim();
            // The panel spans the screen minus an 18-unit margin, is capped at 1680 units wide and
            // is centered; at s=1 on 1920x1080 it is 1680 wide at x=120 and 1044 tall.
            float tw = Screen.width, th = Screen.height, margin = 18f * s;
            float panelW = Mathf.Min(tw - 2f * margin, 1680f * s), panelH = th - 2f * margin;
            Rect panel = new Rect(Mathf.Round((tw - panelW) / 2f), Mathf.Round(margin), panelW, panelH);
            // A press outside the panel closes it and consumes the event, so the click does not
            // reach anything behind the scrim.
            if (inputOn && e.type == EventType.MouseDown && !panel.Contains(e.mousePosition))
            {
                CloseCardPanel();
                e.Use();
                return;
            }
            if (inputOn && e.type == EventType.KeyDown && e.keyCode == KeyCode.LeftArrow)
            {
                CpStep(-1);
                e.Use();
            }
            else if (inputOn && e.type == EventType.KeyDown && e.keyCode == KeyCode.RightArrow)
            {
                CpStep(1);
                e.Use();
            }
            // Tab key widths are measured once per _oK value and then reused; _cpTabMax, the
            // widest, sizes the tab column.
            if (_cpTabK != _oK)
            {
                _cpTabK = _oK;
                _cpTabMax = 0f;
                for (int i = 0; i < CpTabs.Length; i++)
                {
                    _cpTabW[i] = UIKit.Width(CpTabs[i], _oNav) + 30f * s;
                    _cpTabMax = Mathf.Max(_cpTabMax, _cpTabW[i]);
                }
            }
            // GUI.enabled is saved here and restored before every return below, so disabling input
            // does not leak into later GUI code.
            bool was = GUI.enabled;
            GUI.enabled = was && inputOn;
            if (e.type == EventType.Repaint)
            {
                UIKit.DrawPanel(panel, P.Surface, P.Teal, 18f, 2.5f, 10f, 3f);
            }

            float tbCtl = AskEvery * s;
            // The toolbar is AskEvery*s tall, and its 38-unit buttons are centered in it and
            // nudged 2 units down.
            float tbCy = panel.y + (tbCtl - 38f * s) / 2f + 2f * s;
            Rect closeR = new Rect(panel.xMax - 18f * s - 120f * s, tbCy, 120f * s, 38f * s);
            if (UIKit.FitButton(closeR, "CLOSE  X", UIKit.Btn))
            {
                CloseCardPanel();
                GUI.enabled = was;
                return;
            }
            // Toolbar controls are placed right to left: rx starts left of CLOSE and moves past
            // NEXT, the count and PREVIOUS, leaving the rest of the row for the title.
            float rx = closeR.x - 14f * s;
            if (_cpDeck.Count > 1)
            {
                Rect rn = new Rect(rx - 110f * s, tbCy, 110f * s, 38f * s); rx = rn.x - 6f * s;
                Rect pos = new Rect(rx - 90f * s, tbCy, 90f * s, 38f * s); rx = pos.x - 6f * s;
                Rect rp = new Rect(rx - 110f * s, tbCy, 110f * s, 38f * s); rx = rp.x - 14f * s;
                if (UIKit.FitButton(rp, "<  PREVIOUS", UIKit.Btn)) CpStep(-1);
                Tx(pos, _cpCount, _oSmallC, P.Dim);
                if (UIKit.FitButton(rn, "NEXT  >", UIKit.Btn)) CpStep(1);
            }
            // With no card id, only the frame, close button and step buttons are drawn.
            if (_cpId == null)
            {
                GUI.enabled = was;
                return;
            }
            float rightX = panel.x + 20f * s;
            float rightW = Mathf.Max(40f * s, rx - rightX);
            // Toolbar: the name, then its line of facts.
            float th32 = UIKit.LineH(_oWord);
            Tx(new Rect(rightX, panel.y + 6f * s, rightW, th32), _cpName, _oWord, P.Ink);
            // Kind 2 gets a red chip 2, kind 1 a green chip 0, and any other kind a gold chip 1.
            Color tint = _cpKind == 2 ? P.Red : (_cpKind == 1 ? P.Green : P.Gold);
            int chip = _cpKind == 2 ? 2 : (_cpKind == 1 ? 0 : 1);
            float chipW = chip == 1 ? _chipW1 : (chip == 0 ? _chipW0 : _chipW2);
            float fy = panel.y + 9f * s + th32;
            float fx = rightX;
            Chip(new Rect(fx, fy, Mathf.Min(chipW, rightW), 20f * s), Chip3[chip], tint, false);
            fx += chipW + 6f * s;
            // The arrived chip is shown only when it fits in the title width, and the location
            // text takes whatever width is left, never less than zero.
            if (_cpArrived && fx + _chipW3 <= rightX + rightW)
            {
                Chip(new Rect(fx, fy, _chipW3, 20f * s), Chip3[3], P.Gold, true);
                fx += _chipW3 + 6f * s;
            }
            Tx(new Rect(fx + 2f * s, fy, Mathf.Max(0f, rightX + rightW - fx - 2f * s), 20f * s), _cpWhere, _oSmall, P.Dim);
            if (e.type == EventType.Repaint)
            {
                Fill(new Rect(panel.x + 16f * s, panel.y + tbCtl, panel.width - 32f * s, 1.5f * s),
                    new Color(P.Teal.r, P.Teal.g, P.Teal.b, 0.35f));
            }
            Rect blocA = new Rect(panel.x + 16f * s, panel.y + tbCtl + 12f * s,
                                  panel.width - 32f * s, panel.height - tbCtl - 26f * s);
            // The card fills the block's height at the 380:684 ratio but takes at most 38% of its
            // width; a 1000x900 block caps the width at 380, so the height becomes 684, centered
            // vertically.
            float cardH = blocA.height, cardW = cardH * 380f / 684f;
            float cardMax = blocA.width * 0.38f;
            if (cardW > cardMax)
            {
                cardW = cardMax;
                cardH = cardW * 684f / 380f;
            }
            Rect card = new Rect(Mathf.Round(blocA.x),
                                 Mathf.Round(blocA.y + (blocA.height - cardH) / 2f),
                                 Mathf.Round(cardW), Mathf.Round(cardH));
            // These pixel sizes drive the bake in UpdateCardPanel, so the face is rendered at the
            // size it is drawn.
            _cpWantW = (int)card.width;
            _cpWantH = (int)card.height;
            // While inspecting, the stage replaces the face; UpdateCardPanel skips the foil in the
            // same state.
            if (LiveInspecting)
            {
                DrawInspectStage(P, s, card, inputOn);
            }
            else
            {
                DrawCardFace(P, s, card, inputOn);
            }

            // --- actions + the skills list ---
            float rx4 = card.xMax + 20f * s;
            float rw = blocA.xMax - rx4;
            // With less than 200 units of room, the actions, hint and pages are not drawn.
            if (rw < 200f * s)
            {
                GUI.enabled = was;
                return;
            }
            float cy = blocA.y;
            float btnH = 44f * s;
            float btnGap = 10f * s;
            // Kind 2 gets no primary button, and only kind 0 gets SEND BACK. When both buttons do
            // not fit, sfW shrinks them together: 400 units for 300+10+290 gives sfW 0.667, or
            // about 200 and 193 wide.
            float dW = (_cpKind == 2 ? 0f : 300f * s), sW = _cpKind == 0 ? 290f * s : 0f;
            float needW = dW + sW + (dW > 0f && sW > 0f ? btnGap : 0f);
            float sfW = Mathf.Min(1f, rw / Mathf.Max(1f, needW));
            float thx = rx4;
            if (dW > 0f)
            {
                Rect db = new Rect(thx, cy, dW * sfW, btnH);
                thx = db.xMax + btnGap * sfW;
                if (_cpKind == 0)
                {
                    // Both actions stop the live view before acting on the card's row, and they do
                    // nothing if the row is gone.
                    if (UIKit.FitButton(db, _cpWake, UIKit.BtnPri))
                    {
                        Row wr = RowOf(_cpId);
                        if (wr != null)
                        {
                            LiveStop();
                            WakeOs(wr);
                        }
                    }
                }
                else
                {
                    if (UIKit.FitButton(db, "GO TO IT", UIKit.BtnPri))
                    {
                        Row nr = RowOf(_cpId);
                        if (nr != null)
                        {
                            LiveStop();
                            GoToIt(nr);
                        }
                    }
                }
                if (e.type == EventType.Repaint) Plain.Act(db, 0.5f);
            }
            if (sW > 0f)
            {
                Rect send = new Rect(thx, cy, sW * sfW, btnH);
                bool was3 = GUI.enabled;
                // Send is disabled while this card may not be sent or another send is in progress.
                GUI.enabled = was3 && _cpSendOk && !_sending;
                if (UIKit.FitButton(send, "SEND BACK TO THE PHONE", UIKit.Btn))
                {
                    Row nr = RowOf(_cpId);
                    if (nr != null)
                    {
                        AskSendBack(nr);
                    }
                }
                GUI.enabled = was3;
            }
            if (dW + sW > 0f) cy += btnH + 6f * s;
            // The hint's wrapped height is measured again only when the hint string reference
            // changes or the width moves by more than half a unit.
            if (!ReferenceEquals(_cpHintFor, _cpHint) || Mathf.Abs(_cpHintW - rw) > 0.5f)
            {
                _cpHintFor = _cpHint;
                _cpHintW = rw;
                _cpHintH = Mathf.Max(UIKit.LineH(_oSmall), UIKit.TextH(_s, _cpHint, rw));
            }
            Tx(new Rect(rx4, cy, rw, _cpHintH), _cpHint, _s,
               _cpKind == 0 && !_cpSendOk ? P.Gold : P.Dim);
            cy += _cpHintH + 8f * s;
            float panelBottom = blocA.yMax;
            // At 1150 units or more the file gets its own left column, so tab 0 leaves the tab
            // keys (from=1) and a selected tab 0 moves to tab 2.
            bool two = rw >= 1150f * s;
            // A negative tab means none has been chosen yet, and the first pick depends on the
            // layout.
            if (_cpTab < 0)
            {
                _cpTab = two ? 2 : 0;
            }
            if (two && _cpTab == 0)
            {
                _cpTab = 2;
            }
            int from = two ? 1 : 0, n = CpTabs.Length;
            float tabH = 36f * s, gx = 6f * s;
            float sideW = _cpTabMax + 4f * s;
            float key2 = 30f * s, gap2 = 4f * s;
            // Tabs go in a side column when the keys, 30 units each with 4-unit gaps, fit in the
            // remaining height; four keys need 4*34-4=132 units. Otherwise they wrap in rows above
            // the page.
            bool col = (n - from) * (key2 + gap2) - gap2 <= panelBottom - cy;
            float pX = rx4, pW = rw;
            if (two)
            {
                // THE FILE sits LEFT of the page, each with its OWN scroll.
                float fw = Mathf.Round(rw * 0.36f);
                Rect bf = new Rect(rx4, cy, fw, panelBottom - cy);
                DrawPages(P, s, bf, _cpFilePanel, _cpFileSecs, null, inputOn,
                          _cpFileList, ref _cpFileH, "THE FILE");
                pX = rx4 + fw + 12f * s;
                pW = rw - fw - 12f * s;
            }
            float paneY = cy;
            if (col)
            {
                // The column sits at the right edge of the page area, and the page narrows by its
                // width plus a 10-unit gap.
                DrawCpTabsColumn(new Rect(pX + pW - sideW, cy, sideW, panelBottom - cy), from, key2, gap2);
                pW -= sideW + 10f * s;
            }
            else
            {
                // The pane starts 8 units below the last row of wrapped keys.
                paneY = DrawCpTabs(new Rect(pX, cy, pW, 0f), from, tabH, gx) + 8f * s;
            }
            Rect pane = new Rect(pX, paneY, pW, panelBottom - paneY);
            // Tab 0 shows the file pages in the pane, and every other tab shows a dossier page.
            if (_cpTab == 0)
            {
                DrawPages(P, s, pane, _cpFilePanel, _cpFileSecs, null, inputOn,
                          _cpFileList, ref _cpFileH, null);
            }
            else
            {
                DrawDossierPage(P, s, pane, inputOn);
            }
            GUI.enabled = was;
        }

        /// <summary>THE CARD'S FACE - the baked output art, or a placeholder in the panel's
        /// colors; clicks on the card's buttons wake or inspect the buddy.</summary>
        private void DrawCardFace(Palette P, float s, Rect card, bool inputOn)
        {
            Event e = Event.current;
            if (e.type == EventType.Repaint)
            {
                // The baked picture is shown only if it belongs to the current card. Otherwise a
                // placeholder in the card's ring color shows a disc whose alpha pulses between 0.1
                // and 0.4, with a period of about 2.1 s.
                if (_cpBaked && _cpBakedId == _cpId && _cpOut != null)
                {
                    GUI.DrawTexture(card, _cpOut, ScaleMode.StretchToFill, true);
                }
                else
                {
                    Color ring = (_cpFacts != null ? _cpFacts.Rc : P.Line);
                    UIKit.DrawPanel(card, new Color(0.04f, 0.07f, 0.125f), ring, 16f, 2.5f, 0f, 0f);
                    Color prev2 = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, 0.25f + 0.15f * Mathf.Sin(Time.unscaledTime * 3f));
                    float pr = card.width * 0.3f;
                    GUI.DrawTexture(new Rect(card.center.x - pr / 2f, card.center.y - pr / 2f, pr, pr),
                        UIKit.Disc(P.Line, P.Line, 0.05f));
                    GUI.color = prev2;
                }
            }
            // Kind 2 is baked with KeysMask 0, and here its face takes no clicks.
            if (_cpKind == 2 || !inputOn)
            {
                return;
            }
            // THE KEYS ARE THE WINDOW'S OWN, scaled into the panel - two of the six.
            float kx = card.width / 380f, ky = card.height / 684f;
            // Mask 6 keeps buttons 1 and 2, the same bits baked into KeysMask. Each hit box is the
            // painter's button rect in card units, padded 6 left and 4 up and made 12 wider and 18
            // taller, then scaled by kx and ky to the drawn card.
            for (int i = 0; i < 6; i++)
            {
                if ((6 & (1 << i)) == 0)
                {
                    continue;
                }
                Rect b = CardPainter.ButtonRect(i, false), r = new Rect(
                    card.x + (b.x - 6f) * kx, card.y + (b.y - 4f) * ky,
                    (b.width + 12f) * kx, (b.height + 18f) * ky);
                // The hover glow is a square 1.5 times the hit box's width, centered on it, and is
                // drawn only while the GUI is enabled.
                if (e.type == EventType.Repaint && GUI.enabled && r.Contains(e.mousePosition))
                {
                    Color hover = GUI.color;
                    GUI.color = new Color(P.Teal.r, P.Teal.g, P.Teal.b, 0.45f);
                    GUI.DrawTexture(new Rect(r.center.x - r.width * 0.75f, r.center.y - r.width * 0.75f,
                        r.width * 1.5f, r.width * 1.5f), NavRadial.Soft());
                    GUI.color = hover;
                }
                // An invisible button takes the click, while the baked face shows the key itself.
                if (!Buddies.UI.UIKit.Button(r, "", GUIStyle.none))
                {
                    continue;
                }
                if (i == 1)
                {
                    LiveWake();
                }
                else if (i == 2)
                {
                    LiveInspect(true);
                }
            }
        }

        /// <summary>The card panel's tabs, wrapped to the pane's width.</summary>
        private float DrawCpTabs(Rect r, int from, float th, float g)
        {
            float x = r.x, y = r.y;
            for (int i = from; i < CpTabs.Length; i++)
            {
                float w = _cpTabW[i];
                // A key wraps only when it is not first in its row, so a key wider than the row
                // stays alone on its row, clipped to the row's width.
                if (x > r.x && x + w > r.xMax)
                {
                    x = r.x;
                    y += th + g;
                }
                CpTabKey(new Rect(x, y, Mathf.Min(w, r.width), th), i);
                x += w + g;
            }
            // Returns the bottom of the last row, which DrawCardPanel uses to place the page.
            return y + th;
        }

        /// <summary>The card panel's tabs as one column, one key per row.</summary>
        private void DrawCpTabsColumn(Rect r, int from, float th, float g)
        {
            float y = r.y;
            for (int i = from; i < CpTabs.Length; i++)
            {
                CpTabKey(new Rect(r.x, y, r.width, th), i);
                y += th + g;
            }
        }

        /// <summary>One card tab key - flips what the page below it shows.</summary>
        private void CpTabKey(Rect r, int i)
        {
            if (UIKit.FitButton(r, CpTabs[i], i == _cpTab ? UIKit.BtnPri : UIKit.Btn))
            {
                if (i != _cpTab)
                {
                    // Switching tabs resets the page scroll and sets _cpPageH to -1 so DrawPages
                    // measures again. The file's scroll resets only on a switch to tab 0, so the
                    // two-column file list keeps its place.
                    _cpTab = i;
                    _cpPageList.Y = 0f;
                    _cpPageH = -1f;
                    if (i == 0) _cpFileList.Y = 0f;
                    // Any exception from the click sound is swallowed, so a failed sound cannot
                    // break the tab switch.
                    try { Snd.Play("click", 1f, 0f); } catch (System.Exception) { }
                }
            }
        }

        /// <summary>The one-column tabs page - the dossier's tab for the current card tab.</summary>
        private void DrawDossierPage(Palette P, float s, Rect area, bool inputOn)
        {
            // Without a dossier, a notice replaces the pages.
            if (_cpD == null)
            {
                if (Event.current.type == UnityEngine.EventType.Repaint)
                {
                    UIKit.DrawPanel(area, UnityEngine.Color.Lerp(P.Surface, P.Deep, 0.35f), P.Border,
                        14f, 2f, 0f, 3f);
                }
                Tx(new UnityEngine.Rect(area.x + 16f * s, area.y + 12f * s, area.width - 32f * s,
                                        UIKit.LineH(_oBody)),
                    "ITS SAVED LIFE COULD NOT BE READ - ITS PAGES ARE NOT SHOWN", _oBody, P.Gold);
                return;
            }
            // Card tab i shows dossier tab i-1, clamped to the dossier's range, so card tab 3
            // shows TABS[2]. Tab 0 would clamp to TABS[0], but DrawCardPanel sends tab 0 to the
            // file pages instead.
            int p = UnityEngine.Mathf.Clamp(_cpTab - 1, 0, Dossier.TABS.Length - 1);
            DrawPages(P, s, area, _cpPanel, _cpD.Tab(Dossier.TABS[p]), _cpD, inputOn, _cpPageList, ref _cpPageH, null);
        }
    }
}

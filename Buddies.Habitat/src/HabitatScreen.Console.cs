using System;
using UnityEngine;
using Buddies.UI;
using TVitals = Buddies.Cards.Consoles.VitalsBars;
using Buddies.Cards.Consoles;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen
    {
        // ── THE WINDOW-VIEW ──
        // DrawConsole lays out the console window: docked right in landscape, a draggable
        // bottom sheet in portrait.
        Rect DrawConsole(float x, float w, float top, float bottom)
        {
            var P = ArchiveTheme.P; float S = UIKit.Scale;
            bool land = Screen.width > Screen.height;                // landscape → dock right
            bool br = _con == Con.Brain; int tab = br ? _brainTab : _vitalTab;
            var names = ConsoleTabNames(br);
            float ww = land ? Mathf.Min(w * 0.46f, 520f * S) : w;    // landscape: docked right, map beside it
            float lineH = UIKit.LineH(UIKit.H2), sub = UIKit.LineH(UIKit.Small);
            // the screen's TAB buttons wear HudTab
            float btnH = BtnH(HudTab(false), 26f);
            float titleH = Mathf.Max(44f * S, lineH + sub + 10f * S);
            float tabH = btnH + 4f * S, pad = 8f * S, inner = ww - 2f * pad;
            bool hasC = ConsoleHasCanvas(br, tab);
            float portCanvasH = hasC ? inner * ConsoleAspect(br, tab) : 0f;
            // window height: CONTENT-BASED (title + tabs + canvas + text), capped at the screen.
            float hMax = (bottom - top) * (land ? 0.96f : 0.8f);
            float want = titleH + tabH + pad * 3f + portCanvasH + 150f * S; // content min + safe area
            // The height is the larger of the content need and a share of the zone, capped at
            // hMax, so a short reading still gets a steady window size. For example, with a
            // 1000-point zone in portrait, hMax is 800 and the floor is 520.
            float wh = Mathf.Min(hMax, Mathf.Max(want, (bottom - top) * (land ? CARE_HOLD_S : 0.52f)));
            float posX = land ? x + w - ww : x;
            // A negative or NaN _conWinY marks the window as never placed, so the first open docks
            // it flush with the bottom edge of the zone.
            if (_conWinY < 0f || float.IsNaN(_conWinY)) _conWinY = bottom - wh;  // first open: docked at the bottom
            // Re-clamped every frame because wh changes with the tab and the screen size, so a
            // window dragged earlier can't end up hanging off the zone.
            _conWinY = Mathf.Clamp(_conWinY, top, bottom - wh);                  // dragged within the zone
            var rect = new Rect(posX, land ? top : _conWinY, ww, land ? bottom - top : wh);
            _conRect = rect;
            Ui(rect);

            // the window is seen through the view's frost glass where there is one
            if (Event.current.type == EventType.Repaint)
            {
                var frost = (_view != null) ? _view.Frost : null;
                if (frost != null)
                {
                    var av = CamViewport;
                    // The window rect is mapped into the camera viewport's 0..1 space so the frost
                    // texture is sampled under the exact patch the window covers.
                    float fx = (rect.x - av.x * Screen.width) / (av.width * Screen.width);
                    float fxr = (rect.xMax - av.x * Screen.width) / (av.width * Screen.width);
                    // GUI y runs downward and texture v runs upward, so the bottom edge (yMax)
                    // gives the low v and the top edge gives the high v.
                    float fyLo = (Screen.height - rect.yMax - av.y * Screen.height) / (av.height * Screen.height);
                    float fyHi = (Screen.height - rect.y - av.y * Screen.height) / (av.height * Screen.height);
                    DrawRaw(rect, frost, new Rect(fx, fyLo, fxr - fx, fyHi - fyLo));
                    // The same UV rect is handed back to the view as FrostProbe, matching the
                    // patch just drawn.
                    _view.FrostProbe = new Rect(fx, fyLo, fxr - fx, fyHi - fyLo);
                }
                // Without frost the tint has to hide the world by itself, so it uses a fixed 0.86
                // alpha instead of _glassA.
                Tint(rect, new Color(0.03137255f, 0.05882353f, 0.09411765f, frost != null ? _glassA : 0.86f));
            }
            UIKit.DrawPanel(new Rect(rect.x - 1f * S, rect.y - 1f * S, rect.width + 2f * S, rect.height + 2f * S),
                Color.clear, new Color(0.49803922f, 0.8901961f, 0.8156863f, 0.1f), 13f, 1f, 0f, 0f);
            UIKit.DrawPanel(rect, Color.clear, new Color(0.49803922f, 0.8901961f, 0.8156863f, 0.36f), 12f, 1.2f, 10f, 0f);
            // TITLE ROW · live dot + title + resident, the LIFE/BRAIN switch and close
            var tb = new Rect(rect.x, rect.y, rect.width, titleH);
            if (Event.current.type == EventType.Repaint)
            {
                Tint(new Rect(tb.x + 2f * S, tb.y + 2f * S, tb.width - 4f * S, tb.height - 2f * S),  // a hair inside the edge so the
                     new Color(0.039215688f, 0.0627451f, 0.101960786f, 0.35f));                         // rounded corners don't ring it
                Tint(new Rect(tb.x + 4f * S, tb.yMax - 1f * S, tb.width - 8f * S, 1f * S), new Color(0.49803922f, 0.8901961f, 0.8156863f, 0.22f));
            }
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3.2f);
            float ty = tb.y + (titleH - lineH - sub) / 2f;
            var dot = new Rect(tb.x + 12f * S, ty + lineH / 2f - 4f * S, 8f * S, 8f * S);
            UIKit.DrawPanel(dot, P.Green, P.Green, 4f, 0.5f, 3f, 0f);
            var gc = GUI.color;
            // The glow layer is multiplied into GUI.color's alpha by pulse (0..1 at 3.2 rad/s),
            // and the colour is restored right after so later drawing isn't faded.
            GUI.color = new Color(gc.r, gc.g, gc.b, gc.a * pulse);
            UIKit.DrawPanel(dot, Color.Lerp(P.Green, Color.white, 0.3f), Color.Lerp(P.Green, Color.white, 0.3f), 4f, 0.5f, 7f, 0f);
            GUI.color = gc;
            string title = br ? "BRAIN SCAN" : "LIFE SUPPORT";
            GlowLabel(new Rect(tb.x + 26f * S, ty, tb.width - 150f * S, lineH), title, new Color(0.72156864f, 0.9607843f, 0.9019608f), UIKit.H2);
            var rarity = UIKit.Colored(UIKit.Small, ArchiveTheme.Rarity(_conR.Row.Rarity));
            UIKit.FitRaw(new Rect(tb.x + 26f * S, ty + lineH, tb.width - 150f * S, sub), _conR.Shown, rarity, 0.62f);
            if (UIKit.FitButton(new Rect(tb.xMax - 116f * S, tb.y + (titleH - btnH) / 2f, 76f * S, btnH), br ? "LIFE" : "BRAIN", HudTab(false)))
            { OpenConsole(_conR, br ? Con.Vitals : Con.Brain); return rect; }
            if (UIKit.IconButton(new Rect(tb.xMax - 36f * S, tb.y + (titleH - 30f * S) / 2f, 30f * S, 30f * S), "check", new Color(0.72156864f, 0.9607843f, 0.9019608f)))
            { CloseConsole(); return rect; }

            // TAB ROW (directly under the title row): the switchable views, equal width.
            float tabY = tb.yMax + 6f * S, tabW = (rect.width - 2f * pad - (names.Length - 1) * 4f * S) / names.Length;
            for (int i = 0; i < names.Length; i++)
            {
                // The "&& i != tab" check means tapping the open tab does not reset the scroll or
                // replay the chip.
                if (UIKit.FitButton(new Rect(rect.x + pad + i * (tabW + 4f * S), tabY, tabW, tabH - 4f * S), names[i], HudTab(i == tab)) && i != tab)
                {
                    if (br) _brainTab = i; else _vitalTab = i;
                    // Setting the timers to 99 forces the canvas and text to redraw on the next
                    // check instead of waiting for their interval.
                    _conTextScroll = 0f; _conDrawT = 99f; _conTextT = 99f;
                    Buddies.Habitat.Live.ValeFeel.Chip();
                }
            }
            float bodyY = tabY + tabH + 2f * S;
            // the reading
            // FIXED PROPORTIONS (the screen must not jump): the canvas claims its FULL width and the
            // height its draw needs; the text takes a FIXED MINIMUM whenever the window can spare it.
            float canvasH = portCanvasH;
            var body = new Rect(rect.x + pad, bodyY, rect.width - 2f * pad, Mathf.Max(0f, rect.yMax - pad - bodyY));
            _conView = body;
            // tiny window? canvas and text scroll together in one column
            _conCol = hasC && canvasH + 6f * S + CON_MIN_READOUT * S > body.height;
            if (!_conCol) _conDragBar = false;  // scroll away / resize: never strand a grab on a hidden bar
            // Scroll input is taken before the canvas input, so a press on the grab strip is used
            // up before the canvas can claim it as a tap.
            if (_conCol) ConsoleScrollInput(body, rect.xMax);
            if (hasC)
            {
                // In column mode the canvas scrolls up with the text by the same _conTextScroll
                // offset.
                _conCanvasRect = new Rect(rect.x + pad, bodyY - (_conCol ? _conTextScroll : 0f), inner, canvasH);
                // the VISIBLE part of the canvas (clipped by the text column) takes input / tap-feedback
                float vx0 = Mathf.Max(_conCanvasRect.x, body.x), vy0 = Mathf.Max(_conCanvasRect.y, body.y);
                float vx1 = Mathf.Min(_conCanvasRect.xMax, body.xMax), vy1 = Mathf.Min(_conCanvasRect.yMax, body.yMax);
                // When the canvas has scrolled fully out of view, the visible rect is zero-sized
                // so Contains never takes a touch there.
                _conCanvasVis = vx1 > vx0 && vy1 > vy0 ? Rect.MinMaxRect(vx0, vy0, vx1, vy1) : new Rect(0, 0, 0, 0);
                _conCanvas.Present(_conCanvasRect, body, 1f);
                if (_conSp && br && tab == 0) SpHoloLabels(_conCanvasRect, body);
                // Outside column mode the text starts below the canvas. In column mode ConsoleText
                // is given the canvas height as a leading offset instead.
                if (!_conCol) bodyY += canvasH + 6f * S;
                ConsoleCanvasInput();
            }
            else { _conCanvasRect = new Rect(0, 0, 0, 0); _conCanvasVis = _conCanvasRect; }
            var textR = _conCol ? body : new Rect(rect.x + pad, bodyY, rect.width - 2f * pad, rect.yMax - bodyY - pad);
            ConsoleText(textR, br, tab, _conCol ? canvasH + 6f * S : 0f);
            if (_conCol) ConsoleScrollBar(body);
            // scanlines over the whole window
            if (Event.current.type == EventType.Repaint)
            {
                if (_scan == null)
                {
                    // The texture is 1×4 with point filtering and repeat wrapping: three clear
                    // rows and one faint row make one hard-edged scanline every fourth row.
                    _scan = new Texture2D(1, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point, name = "hud-scan" };
                    _scan.SetPixels(new[] { Color.clear, Color.clear, Color.clear,
                                             new Color(0.49803922f, 0.8901961f, 0.8156863f, 0.028f) });
                    _scan.Apply();
                }
                // one scanline period every 4·S points
                GUI.DrawTextureWithTexCoords(rect, _scan, new Rect(0, 0, 1, rect.height / (4f * S)));
            }
            // Title drag is handled last, so the buttons in the title row get the MouseDown first.
            ConsoleTitleDrag(tb, top, bottom, wh, land);
            return rect;
        }

        /// <summary>Shifts the main camera's projection centre off-axis while the console is open,
        /// so the world sits beside the window: centred in the part left of it in landscape,
        /// between the top bar and the window in portrait.</summary>
        void ConsoleLens()
        {
            if (_cam == null) return;
            if (_con == Con.None) return;
            bool land = Screen.width > Screen.height;
            float cx = 0f, cy = 0f;
            if (land)
            {
                float wl = _conRect.x * 0.5f;                 // centre of the part left of the window
                // The pixel position is mapped to NDC -1..1. For example, with the window at
                // x=1000 on a 2000-wide screen, wl=500 and cx=-0.5.
                cx = 2f * wl / Screen.width - 1f;
            }
            else
            {
                float tlb = 70f * UIKit.Scale, wt = _conRect.y;
                float lift = (tlb + wt) * 0.5f;                // centre between the top bar and the window
                // Flipped because GUI y grows downward while NDC y grows upward. For example,
                // tlb=70 and wt=930 on a 1000-high screen give lift=500 and cy=0.
                cy = 1f - 2f * lift / (float)Screen.height;
            }
            var c = Matrix4x4.Perspective(_cam.fieldOfView, _cam.aspect, _cam.nearClipPlane, _cam.farClipPlane);
            // Setting the third column of the projection moves the vanishing point by (cx, cy) in
            // NDC without changing the field of view.
            c[0, 2] = -cx; c[1, 2] = -cy;
            _cam.projectionMatrix = c;
        }

        // the console's tab faces: UIKit's Tab/TabOn recoloured, rebuilt when UIKit's Tab changes.
        static GUIStyle HudTab(bool on)
        {
            // The cache is keyed on the UIKit.Tab instance, so a restyle that swaps the style
            // object rebuilds both faces.
            if (_hudTab == null || _hudTabSrc != UIKit.Tab)
            {
                _hudTabSrc = UIKit.Tab;
                _hudTab = new GUIStyle(UIKit.Tab); _hudTabOn = new GUIStyle(UIKit.TabOn);
                _hudTab.normal.textColor = new Color(0.6039216f, 0.8745098f, 0.80784315f);
                _hudTab.hover.textColor = _hudTab.normal.textColor; _hudTab.active.textColor = _hudTab.normal.textColor;
                _hudTabOn.normal.textColor = new Color(0.91764706f, 1f, 0.972549f);
                _hudTabOn.hover.textColor = _hudTabOn.normal.textColor; _hudTabOn.active.textColor = _hudTabOn.normal.textColor;
            }
            return on ? _hudTabOn : _hudTab;
        }
        static void Tint(Rect r, Color c)
        {
            var o = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, UIKit.Solid(Color.white));
            GUI.color = o;
        }
        static void GlowLabel(Rect r, string text, Color c, GUIStyle baseStyle)
        {
            var glow = UIKit.Colored(baseStyle, new Color(0.49803922f, 0.8901961f, 0.8156863f, 0.16f));
            float off = 1.2f * UIKit.Scale;
            UIKit.Label(new Rect(r.x - off, r.y, r.width, r.height), text, glow);
            UIKit.Label(new Rect(r.x + off, r.y, r.width, r.height), text, glow);
            UIKit.Label(new Rect(r.x, r.y - off, r.width, r.height), text, glow);
            UIKit.Label(new Rect(r.x, r.y + off, r.width, r.height), text, glow);
            UIKit.Label(r, text, UIKit.Colored(baseStyle, c));
        }
        // draws a texture region through pass 2 of the Canvas2D shader
        static void DrawRaw(Rect r, Texture t, Rect uv)
        {
            if (_rawMat == null)
            {
                var s = Resources.Load<Shader>("Canvas2D");
                if (s != null) _rawMat = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
            }
            // If the Canvas2D shader can't be loaded, nothing is drawn. Loading is tried again on
            // every call while _rawMat is null.
            if (_rawMat == null) return;
            Graphics.DrawTexture(r, t, uv, 0, 0, 0, 0, Color.white, _rawMat, 2);
        }

        // ── scroll bar / title drag / canvas input ──

        // dragging the grab strip along the column's right edge scrolls the text.
        void ConsoleScrollInput(Rect view, float rightEdge)
        {
            var e = Event.current; float S = UIKit.Scale;
            var barR = Rect.MinMaxRect(view.xMax - CON_GRAB * S, view.y, rightEdge, view.yMax);
            // The drag only starts when there is something to scroll.
            if (e.type == EventType.MouseDown && _conScrollMax > 0f && barR.Contains(e.mousePosition))
            { _conDragBar = true; e.Use(); return; }
            if (e.type == EventType.MouseDrag && _conDragBar)
            {
                float th = ConsoleThumbH(view), track = Mathf.Max(1f, view.height - th);
                // Finger movement is scaled from the free track to the content: moving the thumb
                // across the whole track scrolls the whole _conScrollMax.
                _conTextScroll = Mathf.Clamp(_conTextScroll + e.delta.y * _conScrollMax / track, 0f, _conScrollMax);
                e.Use(); return;
            }
            if (e.type == EventType.MouseUp && _conDragBar) { _conDragBar = false; e.Use(); }
        }
        float ConsoleThumbH(Rect view)
            => Mathf.Max(28f * UIKit.Scale, view.height * view.height / Mathf.Max(1f, view.height + _conScrollMax));
        void ConsoleScrollBar(Rect view)
        {
            if (Event.current.type != EventType.Repaint || _conScrollMax <= 0f) return;
            float S = UIKit.Scale, frac = view.height / Mathf.Max(1f, view.height + _conScrollMax);
            float at = Mathf.Clamp01(_conTextScroll / _conScrollMax);
            Plain.ScrollBar(new Rect(view.xMax - 3f * S, view.y, 10f * S, view.height), frac, at, _conDragBar);
            // and the more-below hint under the text
            Plain.MoreBelow(view, frac, at);
        }

        // the title row is the drag handle; its right buttons are not.
        void ConsoleTitleDrag(Rect tb, float top, float bottom, float wh, bool land)
        {
            var e = Event.current; float S = UIKit.Scale;
            // The rightmost 88·S of the title row is left out so presses on the switch and close
            // buttons aren't taken as drags.
            if (e.type == EventType.MouseDown && tb.Contains(e.mousePosition) && e.mousePosition.x < tb.xMax - 88f * S)
            { _conDragTitle = true; e.Use(); return; }
            if (e.type == EventType.MouseDrag && _conDragTitle)
            {
                // In landscape the window is docked full height, so the drag is taken but the
                // window does not move.
                if (!land) _conWinY = Mathf.Clamp(_conWinY + e.delta.y, top, bottom - wh);
                e.Use(); return;
            }
            if (e.type == EventType.MouseUp && _conDragTitle) { _conDragTitle = false; e.Use(); }
        }

        // ── the canvas takes touches ── on the brain's first tab a drag spins the holo, a tap
        // picks, a second quick tap resets; elsewhere a drag scrolls the column and a tap goes
        // to ConsoleCanvasTap.
        void ConsoleCanvasInput()
        {
            var e = Event.current; var r = _conCanvasRect;
            // one gesture: down on the visible canvas, a drag past 8·S cancels the tap,
            // an up within 0.5 s taps.
            if (e.type == EventType.MouseDown && _conCanvasVis.Contains(e.mousePosition))
            {
                _conDragCanvas = true; _conPressed = true; _conPress = e.mousePosition; _conPressT = Time.unscaledTime; e.Use(); return;
            }
            if (!_conDragCanvas) return;
            if (e.type == EventType.MouseDrag)
            {
                // Once the pointer moves more than 8·S from the press, the gesture can no longer
                // become a tap.
                if ((e.mousePosition - _conPress).magnitude > 8f * UIKit.Scale) _conPressed = false;
                // Spin is held back until the press leaves the tap radius, and while _conPinch is
                // non-zero, so a pinch doesn't also rotate. The delta is scaled to the 560×430
                // canvas units.
                if (_con == Con.Brain && _brainTab == 0) { if (_conPinch == 0f && !_conPressed) { HoloDrag(e.delta.x / r.width * 560f, e.delta.y / r.height * 430f); _conDrawT = 99f; } }
                else if (_conCol && !_conPressed) _conTextScroll = Mathf.Clamp(_conTextScroll - e.delta.y, 0f, _conScrollMax);
                e.Use(); return;
            }
            if (e.type == EventType.MouseUp)
            {
                _conDragCanvas = false;
                // the TAP fires on up — a press held still and shorter than 0.5 s; two within 0.32 s reset
                if (_conPressed && Time.unscaledTime - _conPressT < 0.5f)
                {
                    var cp = ToCanvas(e.mousePosition);
                    // A second tap within 0.32 s of the last one is a double tap. On the brain's
                    // first tab it resets the holo instead of picking.
                    bool dbl = Time.unscaledTime - _conLastTap < 0.32f;
                    _conLastTap = Time.unscaledTime;
                    if (_con == Con.Brain && _brainTab == 0) { if (dbl) HoloReset(); else HoloPick(cp.x, cp.y); }
                    else ConsoleCanvasTap(cp);
                    _conDrawT = 99f; Buddies.Habitat.Live.ValeFeel.Chip();
                }
                e.Use();
            }
        }
        bool ConsoleHasCanvas(bool br, int tab)
        {
            // With _conSp on, only brain tab 0 has a canvas. Every vitals tab is text only.
            if (_conSp && !br) return false;
            // Vitals tab 1 (the bars) has no canvas. This must stay in step with the tabs
            // ConsoleCanvasMore draws.
            if (!br) return tab == 0 || tab == 2 || tab == 3;
            return tab == 0;
        }
        float ConsoleAspect(bool br, int tab)
        {
            if (br) return 430f / 560f;          // 430/560 — the same flat window
            if (_conSp) return 220f / 352f;      // the standalone map's own window
            if (tab == 2) return 170f / 480f;    // the energy map
            if (tab == 0) return 430f / 560f;    // the body map
            return 180f / 480f;                  // the immune map
        }
        // the bespoke canvases — SAME reader-draw as the world cards and the panel view.
        void ConsoleCanvasMore(Sim sim, BrainActivityReport ba, float T, int pxW, int pxH)
        {
            bool br = _con == Con.Brain; int tab = br ? _brainTab : _vitalTab;
            if (_conSp && !br) return;
            if (!br && tab == 0)
            {
                _conCanvasW = 560f; _conCanvasH = 430f;
                if (_conCanvas.Begin(560f, 430f, pxW, pxH, NorvanorCss.Bg)) { _body.Draw(_conCanvas, sim, ba, T, "high"); _conCanvas.End(); }
            }
            else if (!br && tab == 2)
            {
                _conCanvasW = 480f; _conCanvasH = 170f;
                if (_conCanvas.Begin(480f, 170f, pxW, pxH, NorvanorCss.Bg)) { _energy.Draw(_conCanvas, sim, ba, T); _conCanvas.End(); }
            }
            else if (!br && tab == 3)
            {
                _conCanvasW = 480f; _conCanvasH = 180f;
                if (_conCanvas.Begin(480f, 180f, pxW, pxH, NorvanorCss.Bg)) { _immune.Draw(_conCanvas, sim, ba, T); _conCanvas.End(); }
            }
        }
        void ConsoleCanvasTap(Vector2 cp)
        {
            if (_con == Con.Vitals && _vitalTab == 0 && !_conSp) { _body.Tap(cp.x, cp.y); _conTextT = 99f; }
        }

        // refreshes the reading behind the open tab's text.
        void ConsoleTextRead()
        {
            var sim = _conR.Sim; var ba = _liveBA.R; bool br = _con == Con.Brain; int tab = br ? _brainTab : _vitalTab;
            // NowRead also runs in _conSp mode, because it comes before the early return below.
            if (br && tab == 0) NowRead(sim, ba);
            if (_conSp && (!br || tab == 0)) { SpRead(sim, br, tab); return; }
            if (br && tab == 1) _nFire = _fire.Build(sim, ba, _fireRows);
            // A slower report is read when one exists, falling back to the live one.
            if (br && tab == 2) RewireRead(sim, _conSlow != null ? _conSlow : ba);
            if (!br && tab == 0) { _body.Read(sim, ba, out _bmTitle, out _bmBody, out _bmLive); _bmKey = _body.Legend(sim, ba); }
            if (!br && tab == 1) VitalsRead(sim);
            if (!br && tab == 2) _nEnz = EnergyMap.EnzBars(ba, _enz);
            if (!br && tab == 3) { _nIm = ImmuneMap.Rows(ba, _imRows); _nTitre = ImmuneMap.Titres(ba, _titre); }
        }
        /// <summary>
        /// NaN maps to 0. Other values are scaled from 0..255 down to 0..1 and clamped.
        /// </summary>
        static float G255(double v) => double.IsNaN(v) ? 0f : Mathf.Clamp01((float)(v / 255.0));

        // the vitals bars, each value read through the glass readout.
        void VitalsRead(Sim sim)
        {
            _nVb = TVitals.Build(sim, _vbars);
            for (int i = 0; i < _nVb; i++)
            {
                // Falls back to the raw text when the glass readout gives null.
                ref var b = ref _vbars[i]; b.Text = Readout.ValueOn(_vbars[i].Text, Readout.Glass) ?? _vbars[i].Text;
            }
        }
    }
}

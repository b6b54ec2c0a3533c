using System;
using UnityEngine;
using Buddies.Cards.Consoles;
using Buddies.Cards.Life;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine.InputSystem;
using U = Buddies.UI.UIKit;

namespace Buddies.Habitat
{
    /// The aquarium room.
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        bool ConsoleOpen => _con != Con.None;

        //  THE COMMAND DECK -- the footer.

        Rect DrawDock(Rect free, bool land, bool live)
        {
            Palette p = ArchiveTheme.P;
            float s = UIKit.Scale;
            var r = _run.Residents[_sel]; bool alive = r.Sim.Alive;
            // A dead resident shows only the single rebirth key.
            int n = alive ? CARE_LABELS.Length : 1;
            float g = 6 * s, gg = UiLayout.K(UiSchema.ValeDockH) * s;
            Rect dr;
            if (land)
            {
                float dw = UiLayout.K(UiSchema.ValeDockLandW) * s;
                float dh = Mathf.Min(free.height, n * (gg * 0.88f) + (n - 1) * g);
                dr = new Rect(free.xMax - dw, free.y + 2 * s, dw, dh);
            }
            else
                dr = new Rect(free.x, free.yMax - gg, free.width, gg);
            dr = UiLayout.Place(UiSchema.ValeDock, dr, land ? UiAnchor.Right : UiAnchor.Bottom);
            if (live) Ui(dr);//dead zone: no row may eat a tap

            GUIStyle cap = UIKit.Colored(UIKit.Small, p.Dim);
            cap.alignment = TextAnchor.MiddleCenter; cap.fontStyle = FontStyle.Bold;
            GUIStyle capInv = UIKit.Colored(UIKit.Small, Color.white);
            capInv.alignment = TextAnchor.MiddleCenter; capInv.fontStyle = FontStyle.Bold;
            // Keys share the dock length equally after the gaps. For example, 6 keys in a 400px
            // dock with 6px gaps are (400-30)/6 = 61.7px each.
            float kh = land ? (dr.height - (n - 1) * g) / n : (dr.width - (n - 1) * g) / n;
            int pressed = -1;
            for (int i = 0; i < n; i++)
            {
                Rect kr = land ? new Rect(dr.x, dr.y + i * (kh + g), dr.width, kh)
                               : new Rect(dr.x + i * (kh + g), dr.y, kh, dr.height);
                kr = UiLayout.Place(UiSchema.ValeDockKey, kr);
                if (alive) Guide.Target(CARE_TARGETS[i], kr);
                bool emph = alive && i < 2;
                UIKit.DrawPanel(kr, emph ? A(p.Blue, 0.92f) : A(p.Deep, 0.86f),
                    emph ? p.Blue : p.Border, UiSchema.ValeDockKey);
                //THE ART. dock keys were text-only -- the drawn Glyphs live
                //only in the shed. Pixel-art above the label turns the row
                //into a control strip: one recognisable icon each, glanceable
                //at 360dp, and the same sprites the shed and the Guide's
                //figure now share. Ornamental at strip size (no Ui() row
                //inside a dock cell).
                float ig = Mathf.Min(kr.height * 0.42f, CON_GRAB * s);
                UIKit.DrawPix(new Rect(kr.center.x - ig / 2f, kr.y + kr.height * 0.40f - ig / 2f, ig, ig),
                    alive ? CARE_ICONS[i] : "plus", emph ? Color.white : p.Ink);
                string clab = alive ? CARE_LABELS[i] : (Armed("rebirth:" + r.Row.Id) ? "TAP AGAIN" : "REBIRTH");
                FitLine(new Rect(kr.x + 2 * s, kr.yMax - UIKit.LineH(cap) - 3 * s, kr.width - 4 * s, UIKit.LineH(cap)),
                    clab, emph ? capInv : cap);
                if (live && UIKit.Button(Modal.Hit(kr), "", GUIStyle.none)) pressed = i;
                // Key index 5 serves as the anchor for the overflow panel.
                if (alive && i == 5) _moreAnchor = kr;
                if (alive) _careKeyR[i] = kr;
            }
            // Zero keys means KeysUnder finds no overlap when the resident is dead.
            _careKeyN = alive ? n : 0;
            if (pressed >= 0)
            {
                if (!alive)
                {
                    //Held resident: REBIRTH is destructive --
                    //ARM FIRST, and it says exactly what it does.
                    string rk = "rebirth:" + r.Row.Id;
                    // Rebirth takes two taps. The first only arms the key, and the second clears
                    // the arm and rebirths.
                    if (!Armed(rk)) Arm(rk);
                    else { _armKey = null; RebirthHere(r); }
                }
                else CareKey(pressed);
            }
            return dr;
        }

        //  MORE -- the overflow.

        void DrawMore()
        {
            Palette p = ArchiveTheme.P;
            float s = UIKit.Scale;
            var r = _run.Residents[_sel];
            var mv = _views[_sel];
            bool isForm = Identity.IsForm(r.Sim) && r.Sim.Alive && !_showcase;
            float bh = BtnH(U.Btn);
            float gap = 8 * s, pw = 152 * s;
            float marg = 60 * s;
            float maxBottom = Screen.height - gap;
            int keys = isForm ? 6 : 2;
            // Use two columns when a single column of keys plus gaps would not fit between the top
            // margin and the bottom gap. For example, 6 keys of 48px with 8px gaps need 6*48 + 7*8
            // = 344px. If that exceeds the space, the panel becomes 2 columns of 3 rows.
            int cols = (keys * bh + (keys + 1) * gap > maxBottom - marg) ? 2 : 1;
            // This is ceiling division, so 6 keys in 2 columns give 3 rows and 2 keys in 1 column
            // give 2 rows.
            int rows = (keys + cols - 1) / cols;
            float w = cols * pw + (cols + 1) * gap;
            float h = rows * bh + (rows + 1) * gap;

            Rect anchor = _moreAnchor;
            // Four sides, least overlap with the care row.
            Rect best = new Rect(0, 0, w, h); float bestOv = float.MaxValue;
            // The candidates are 0 above the anchor, 1 below it, 2 to its right and 3 to its left.
            // Each is clamped to the screen, and the first one that covers no care key wins
            // outright.
            for (int c = 0; c < 4; c++)
            {
                float x0 = c < 2 ? anchor.center.x - w / 2f : (c == 2 ? anchor.xMax + gap : anchor.x - gap - w);
                float y0 = c == 0 ? anchor.y - h - gap : (c == 1 ? anchor.yMax + gap : anchor.center.y - h / 2f);
                // The Max keeps the clamp range valid when the panel is wider or taller than the
                // space. In that case it pins to the gap or the margin instead of inverting the
                // bounds.
                Rect cand = new Rect(Mathf.Clamp(x0, gap, Mathf.Max(gap, Screen.width - w - gap)),
                    Mathf.Clamp(y0, marg, Mathf.Max(marg, maxBottom - h)), w, h);
                float ov = KeysUnder(cand);
                // A candidate replaces the current best only if it covers at least half a square
                // pixel less. This keeps the earlier side on near-ties, so the panel does not
                // flicker between sides.
                if (ov < bestOv - 0.5f) { best = cand; bestOv = ov; if (ov <= 0f) break; }
            }
            Rect mr = UiLayout.Place(UiSchema.ValeMore, best, UiAnchor.TopLeft);
            UIKit.DrawPanel(mr, A(p.Surface, 0.96f), p.Border, UiSchema.ValeMore, 12f, 2.5f, 6, 3);
            Ui(mr); _moreRect = mr; Modal.Cover(0, mr);
            float kw = (mr.width - (cols + 1) * gap) / cols;
            Rect MC(int i) => MoreCell(mr, i, cols, kw, bh, gap);

            Rect pet = MC(0);
            Guide.Target("vale.more.pet", pet);
            if (U.FitButton(pet, "PET", U.Btn))
            { PetOnce(r, mv); _haloTouchT = Time.unscaledTime; MoreShut(); }

            // The two-tap law holds under GUIDE too.
            string sk = "stasis:" + r.Row.Id;
            bool sArmed = Armed(sk);
            if (U.FitButton(MC(1), sArmed ? "TAP AGAIN" : "TO STASIS", sArmed ? U.BtnPri : U.Btn))
            {
                // Under a guide step that disallows stasis, the tap only refreshes the idle timer
                // and never arms.
                if (!sArmed) { if (Guide.Allows("vale.stasis")) Arm(sk); _moreT = Time.unscaledTime; }
                else { _armKey = null; MoreShut(); ToStasis(r); }
            }

            if (isForm)
            {
                for (int i = 0; i < 4; i++)
                    if (U.FitButton(MC(2 + i), CareDoors.NAMES[i], U.Btn))
                    { CareGive(r, mv, i); _haloTouchT = Time.unscaledTime; MoreShut(); }
            }
        }

        //How many of my care keys a candidate panel would sit on (area).
        float KeysUnder(Rect q)
        {
            float s = 0f;
            for (int i = 0; i < _careKeyN; i++)
            {
                var kr = _careKeyR[i];
                float w = Mathf.Min(q.xMax, kr.xMax) - Mathf.Max(q.x, kr.x);
                float h = Mathf.Min(q.yMax, kr.yMax) - Mathf.Max(q.y, kr.y);
                if (w > 0 && h > 0) s += w * h;
            }
            return s;
        }

        void MoreShut() { _moreOpen = false; Modal.Uncover(0); }

        //Click-away / idle close.
        void MoreAutoClose()
        {
            if (!_moreOpen) return;
            Event ev = Event.current; float t = Time.unscaledTime;
            //A step (GUIDE) may park the pointer anywhere while it waits.
            if (Guide.On) _moreT = t;
            if (ev.type == EventType.MouseDown)
            {
                var pm = ev.mousePosition;
                if (_moreRect.Contains(pm)) _moreT = t;
                //Only a press the OVERLAY sees away-closes it; presses the
                //harnesses (and native) add elsewhere do not reach it, /arm
                //does not ride them -- and may now say so.
                else if (!_moreAnchor.Contains(pm) && InUi(pm)) MoreShut();
            }
            else if (ev.type == EventType.Repaint && t - _moreT > 6f) MoreShut();
        }

        static Rect MoreCell(Rect mr, int i, int cols, float kw, float bh, float g)
            => new Rect(mr.x + g + (i % cols) * (kw + g), mr.y + g + (i / cols) * (bh + g), kw, bh);

        Rect SheetRect(float x, float w, Rect pill, float bottom, bool land)
        {
            float s = UIKit.Scale;
            Rect sr;
            if (land)
            {
                float sw = Mathf.Min(w, Screen.width * UiLayout.K(UiSchema.ValeSheetLandW));
                sr = new Rect(x + w - sw, pill.yMax + 8 * s, sw, bottom - pill.yMax - 8 * s);
            }
            else
            {
                float auto = pill.yMax + 8 * s;
                float def = Mathf.Max(auto, Screen.height * (1f - UiLayout.K(UiSchema.ValeSheetH)));
                // Before any drag, _sheetTopPx is negative and the default height applies. After a
                // drag, the top is clamped between just under the pill and 120px above the bottom,
                // so the sheet can neither cover the pill nor collapse.
                float top = _sheetTopPx < 0 ? def : Mathf.Clamp(_sheetTopPx, auto, bottom - 120 * s);
                sr = new Rect(x, top, w, bottom - top);
            }
            return UiLayout.Place(UiSchema.ValeSheet, sr, land ? UiAnchor.Right : UiAnchor.Bottom);
        }

        void SheetHandle(Rect sr, bool land, Rect pill)
        {
            Palette p = ArchiveTheme.P;
            float s = UIKit.Scale;
            Event ev = Event.current;
            //The handle is the grab ANCHOR, not
            //the whole boundary drag. In-world the drag crush-solved the fish
            //to uFrame 0.049 (0.0032 at peak) and sat there -- the sheet
            //boundary now steps over the bezel and never touches the tank.
            Rect u = land ? new Rect(sr.x - LIFT_IN * s, sr.center.y - MEET_S * s, 20 * s, 60 * s)
                          : new Rect(sr.center.x - 60 * s, sr.y - LIFT_IN * s, 120 * s, CON_GRAB * s);
            if (ev.type == EventType.Repaint)
            {
                Rect gr = land ? new Rect(sr.x - 3 * s, sr.center.y - 22 * s, 4 * s, 44 * s)
                               : new Rect(sr.center.x - 22 * s, sr.y + 4 * s, 44 * s, 4 * s);
                Color c = GUI.color; GUI.color = new Color(p.Dim.r, p.Dim.g, p.Dim.b, 0.8f * c.a);
                GUI.DrawTexture(gr, U.Solid(Color.white)); GUI.color = c;
            }
            Ui(u);
            if (ev.type == EventType.MouseDown && u.Contains(ev.mousePosition))
            { _sheetDrag = true; ev.Use(); }
            else if (ev.type == EventType.MouseDrag && _sheetDrag)
            {
                // The first drag seeds the stored top from the sheet's current y before adding the
                // delta. Landscape ignores vertical drag because its width is fixed.
                if (!land) _sheetTopPx = (_sheetTopPx < 0 ? sr.y : _sheetTopPx) + ev.delta.y;
                ev.Use();
            }
            else if (ev.type == EventType.MouseUp && _sheetDrag)
            {
                _sheetDrag = false; ev.Use();
                //Flung past the floor -> closed (a landscape rail cannot
                //lift off its meeting edge -- it is a flap closed or open).
                if (land || (_sheetTopPx >= 0 && _sheetTopPx > Screen.height * 0.72f)) CloseFloating();
            }
        }

        //One sound per REAL transition -- including the canvas's own
        //close button and slide-away. The drag moves the dirty flags only.
        void SheetSoundWatch()
        {
            int s = (int)_sheet, cn = (int)_con;
            // The first call only records the current states, so entering the screen with a sheet
            // already up plays no sound.
            if (_sndSheet < 0) { _sndSheet = s; _sndCon = cn; return; }
            if (s == _sndSheet && cn == _sndCon) return;
            // A change in both sheet and console counts as an open if either one moved to a new
            // non-zero state. This means a sheet-to-console swap plays one open and never a close.
            bool open = (s != 0 && s != _sndSheet) || (cn != 0 && cn != _sndCon);
            bool shut = (s == 0 && _sndSheet != 0) || (cn == 0 && _sndCon != 0);
            _sndSheet = s; _sndCon = cn;
            //A commit across species changes SHAPE, not presence: the sheet is
            //still up. The impact is the beat, not a close-then-open.
            if (open) ValeFeel.SheetMoved(true); else if (shut) ValeFeel.SheetMoved(false);
        }

        void OpenConsole(ValeRunner.Resident r, Con c)
        {
            if (r == null || !r.Sim.Alive) return;
            //Console up-close: the tank yields the
            //canvas EXACTLY as PEEK/LOOK mode -- never a second screen.
            if (_con == c && _conR == r) { CloseConsole(); return; }
            // The lens goes to Peek only when coming from no console. Switching between consoles
            // keeps whatever lens the player has.
            if (_con == Con.None) _lens = LensState.Peek;
            // The timers are set to 99 so the next tick refreshes the brain report and redraws the
            // canvas at once instead of waiting a full interval.
            _conR = r; SpeciesConsoleFor(r); _con = c; _conSlowT = 99f; _conDrawT = 99f; _conTextT = 99f; _conTextScroll = 0f;
            _conDragBar = false;
            _sheet = Sheet.None; _dispOpen = false; //the console wins
            _tour = -1;
            int i = _run.IndexOf(r);
            // Selecting a different resident handles following through Select. When the resident
            // is already selected, following is switched on directly.
            if (i >= 0 && i != _sel) Select(i); else _follow = true;
            ValeFeel.Sheet();
        }

        void CloseConsole()
        {
            if (_con == Con.None) return;
            _con = Con.None; _conR = null; _conSlow = null; _conDragBar = false; _conCol = false; _conCanvasVis = new Rect(0, 0, 0, 0);
            //The console unwinds at TANK depth -- borrow the
            //glass's slot, THEN release it. WantFrost goes
            //false before the reset so no late frame re-frosts the wall.
            if (_view != null) _view.WantFrost = false;
            if (_cam != null && Classic) _cam.ResetProjectionMatrix();
            ValeFeel.Sheet();
        }

        //Console up-close: frost the wall with no sheet and MEASURE the real
        //persisted frame against the GLASS BACKDROP (the ~30dp between the
        //bezel and the canvas card -- the fish panel repaints there every
        //CS_GAP, so its luma is live; a constant tint cannot be judged on the
        //canvas, which is already dark). Frosted luma < 0.15 -> the glass
        //likely reads BLACK. The tint RISES with the frost (proven line:
        //frost 1.000 luma 0.053 -> 0.88; frost 0.896 luma 0.122 -> 0.82) --
        //a frosted wall is MUTED, so white flippers on near-black luma 0.01
        //gave 14.2:1 measured while the old ceiling 0.55 gave 12.5 (the 13:1
        //the rule wants, verified over the real persisted frame buffer).
        void ConsoleTick(float dt)
        {
            if (_con == Con.None) return;
            // The console closes itself if its resident has died or is no longer in the run.
            if (_conR == null || _run.IndexOf(_conR) < 0 || !_conR.Sim.Alive) { CloseConsole(); return; }
            if (_view != null) _view.WantFrost = true; //re-frosts on any repaint
            float luma = (_view != null) ? _view.FrostLuma : -1f;
            float want = 0.66f; //no reading yet -- a mid glass over unknown glass
            if (luma >= 0f)
            {
                if (luma <= 0.15f) want = 0.42f; //black glass reads soft, not a slab
                else want = Mathf.Clamp((luma - 0.15f) / Mathf.Max(0.01f, luma - 0.055f), 0.42f, 0.88f);
            }
            // The tint eases toward its target at 0.9 per second, so a jump from 0.42 to 0.88
            // takes about half a second rather than one frame.
            _glassA = Mathf.MoveTowards(_glassA, want, dt * 0.9f);
            _glassLogT -= dt;
            if (_glassLogT <= 0f && luma >= 0f)
            { _glassLogT = 5f; Debug.Log("[VALE] console glass: backdrop luma " + luma.ToString("0.00") + " -> tint " + _glassA.ToString("0.00") + " (want " + want.ToString("0.00") + ")"); }
            _conSlowT += dt; _conDrawT += dt;
            if (_conSlowT >= CS_GAP) { _conSlowT = 0f; _conSlow = Reports.BrainActivity(_conR.Sim); }
            //Hold-pinch zoom runs ahead of the frame: two fingers,
            //MOVE datum -- New-Input-System only, both systems coexist (the
            //boot's InputSystemUIInputModule replacement is what makes the
            //Touchscreen writes land).
            var ts = Touchscreen.current;
            if (_con == Con.Brain && _brainTab == 0 && ts != null)
            {
                int fn = 0; Vector2 pa = Vector2.zero, pb = Vector2.zero;
                // Only the first two pressed touches are read, and the pinch runs only when
                // exactly two are down. A third finger resets the pinch datum.
                foreach (var td in ts.touches) if (td.press.isPressed) { if (fn == 0) pa = td.position.ReadValue(); else if (fn == 1) pb = td.position.ReadValue(); fn++; }
                if (fn == 2)
                {
                    // Input System positions have a bottom-left origin, while IMGUI rects have a
                    // top-left origin. The y axis is flipped before any hit test.
                    Vector2 a = new Vector2(pa.x, Screen.height - pa.y), b = new Vector2(pb.x, Screen.height - pb.y);
                    Vector2 mid = (a + b) * 0.5f; float d = (a - b).magnitude;
                    // The first frame of a pinch only records the distance. Zoom applies from the
                    // second frame as the ratio of the new distance to the last one.
                    if (_conPinch > 0 && d > 1f && _own == Own.Console && _conCanvasVis.Contains(mid))
                    { var cp = ToCanvas(mid); HoloZoom(d / _conPinch, cp.x, cp.y); _conDrawT = 99f; }
                    _conPinch = d;
                }
                else _conPinch = 0;
            }
            var mouse = Mouse.current;
            if (mouse != null)
            {
                float sc = mouse.scroll.ReadValue().y;
                Vector2 m = mouse.position.ReadValue(), mg = new Vector2(m.x, Screen.height - m.y);
                bool ht = _con == Con.Brain && _brainTab == 0;
                if (Mathf.Abs(sc) > 0.01f && ht && _conCanvasVis.Contains(mg))
                { var cp = ToCanvas(mg); HoloZoom(sc > 0 ? 1.14f : 0.877193f, cp.x, cp.y); _conDrawT = 99f; } //anchored at the cursor: the hovered point stays ~100%
                else if (Mathf.Abs(sc) > 0.01f && _conCol && _conView.Contains(mg))
                    _conTextScroll = Mathf.Clamp(_conTextScroll - Mathf.Sign(sc) * 60f * UIKit.Scale, 0f, _conScrollMax);
            }
            // Redraws are capped at 20 per second. They are skipped until the canvas rect has a
            // real width.
            if (_conDrawT >= 0.05f && _conCanvasRect.width > 8f)
            { _conDrawT = 0f; RenderConsoleCanvas(); }
        }
        Vector2 ToCanvas(Vector2 gui) => new Vector2((gui.x - _conCanvasRect.x) / _conCanvasRect.width * _conCanvasW, (gui.y - _conCanvasRect.y) / _conCanvasRect.height * _conCanvasH);
        void RenderConsoleCanvas()
        {
            var s = _conR.Sim; var ba = _liveBA.Refresh(s, _conSlow); int cw = Mathf.RoundToInt(_conCanvasRect.width), ch = Mathf.RoundToInt(_conCanvasRect.height); float tt = _t;
            if (_con == Con.Brain && _brainTab == 0) { if (_conSp) { SpHoloDraw(s, tt, cw, ch); return; }
                _conCanvasW = 560f; _conCanvasH = 430f;
                if (_conCanvas.Begin(560f, 430f, cw, ch, Canvas2D.Rgba(12, 32, 56, 1))) { _holo.Draw(_conCanvas, s, ba, tt, "high"); _conCanvas.End(); } }
            else ConsoleCanvasMore(s, ba, tt, cw, ch);
        }
    }
}

/*
 * Draws the Vale's immediate-mode GUI on each OnGUI pass: a top pill with the title, time of day
 * and buttons, a tray of resident faces, and whichever tray, dock, halo or sheet is open, then
 * works out the free stage rectangle left between them. DrawGuiClearing calls DrawPill first and
 * stops at once if it returns a negative-width rect, then calls DrawResidents, then trims the
 * stage by each piece it draws. Only on Repaint does it store that stage in _free and swap the
 * double-buffered _uiRects lists. FrameLens reads _free to ease the camera's projection off-centre
 * toward the stage, and ThoughtTick debounces the selected resident's thought line. MakeRound
 * turns a standing picture into a 96-pixel round texture.
 */
using System;
using System.Linq;
using Buddies.Cards;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using Buddies.Habitat.Live;
using Buddies.UI;
using UnityEngine;
using Buddies.Cards.Codex;
using Buddies.Cards.Life;
using Buddies.UI.Kit;
using Buddies.Scan;

namespace Buddies.Habitat
{
    /// <summary>The Vale, where the Buddies live around you.</summary>
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        // Cuts the top square of a standing picture into a soft-edged round portrait.
        private static Texture2D MakeRound(Texture2D st)
        {
            // Output buffer, row-major, indexed y * 96 + x.
            var px = new Color32[96 * 96];
            // Share of the source height to skip so that the sampled area is square. For a 96x192
            // source this is 1 - 0.5 = 0.5, so v runs over 0.5..1, the top half in Unity's
            // bottom-up UV space. A source wider than it is tall clamps to 0 and uses its full
            // height.
            var skyFrac = Mathf.Clamp01(1f - st.width / (float)Mathf.Max(1, st.height));
            for (var y = 0; y < 96; y++)
            {
                for (var x = 0; x < 96; x++)
                {
                    // Samples at pixel centres, hence the +.5.
                    var u = (x + .5f) / 96f;
                    var v = skyFrac + (y + .5f) / 96f * (1f - skyFrac);
                    var c = st.GetPixelBilinear(u, v);
                    var dx = (x + .5f) / 96f * 2f - 1f;
                    var dy = (y + .5f) / 96f * 2f - 1f;
                    // The distance from the centre is in [-1, 1] units, where one pixel is 1/48.
                    // Scaling by 48 gives a feathered edge about one pixel wide, so alpha is 1
                    // inside r = 1 - 1/48 and 0 at r >= 1, including the corners.
                    var a = Mathf.Clamp01((1f - Mathf.Sqrt(dx * dx + dy * dy)) * 96f * .5f);
                    // The Color is converted to Color32 on assignment, so channels are quantised
                    // to bytes here.
                    px[y * 96 + x] = new Color(c.r, c.g, c.b, a);
                }
            }
            // No mipmaps, and Clamp wrap stops bilinear filtering from bleeding the opposite edge
            // into the rim.
            var t = new Texture2D(96, 96, TextureFormat.RGBA32, false, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "vale-portrait" };
            t.SetPixels32(px);
            // Uploads without mipmaps and marks the texture no longer readable, dropping its CPU
            // copy, so its pixels cannot be read back later.
            t.Apply(false, true);
            return t;
        }

        /// <summary>Who they are thinking about now. A new sentence replaces the shown one only after it has held
        /// for a while and the old one has been up long enough.</summary>
        private void ThoughtTick()
        {
            // With no valid selection the tracker resets, so the next selection starts fresh
            // through the branch below.
            if (_sel < 0 || _sel >= _run.Residents.Count) { _thFor = -1; _thShown = null; return; }
            var s = _run.Residents[_sel].Sim;
            var t = Time.unscaledTime;
            // A dead resident has no thought (null).
            var now = s.Alive ? ThoughtWords.Line(s) : null;
            // Switching to another resident shows their current line immediately, with no hold.
            if (_thFor != _sel) { _thFor = _sel; _thShown = now; _thCand = now; _thShownT = t; _thCandT = t; return; }
            // A new candidate is taken only when it differs both by reference and by ==, and its
            // arrival restarts the hold timer.
            if (!ReferenceEquals(now, _thCand) && now != _thCand) { _thCand = now; _thCandT = t; }
            // Promotion needs both timers. For example, with a hold of 2 and a minimum of 5, a
            // line shown at t=0 and a candidate arriving at t=1 is promoted at t=5 rather than
            // t=3.
            if (!ReferenceEquals(_thCand, _thShown) && t - _thCandT >= UiLayout.K(UiSchema.ValeThoughtHold) && t - _thShownT >= UiLayout.K(UiSchema.ValeThoughtMin)) { _thShown = _thCand; _thShownT = t; }
        }


        /// <summary>The lens's off-centre axis, eased in NDC toward the centre of the free stage.</summary>
        private void FrameLens(float dt)
        {
            if (_cam == null) return;
            // The classic view keeps its projection untouched. Only the console gets its own lens.
            if (Classic) { if (ConsoleOpen) ConsoleLens(); return; }   // the classic view stays where it was put
            var ax = 0f;
            var ay = 0f;
            // With the guide on, the stage is trimmed by ClearChrome. Otherwise it goes through
            // CfStageRect.
            var r = Guide.On ? ClearChrome(_free) : _free;
            if (!Guide.On) r = CfStageRect(r);
            // A stage 8px or smaller leaves the target at 0, 0, so the lens eases back to centre.
            if (r.width > 8f && r.height > 8f)
            {
                // Converts the GUI centre, whose y runs down, to NDC. A centre at 3/4 of the
                // screen width gives 0.5, and a centre at 1/4 of the screen height gives y = 0.5.
                // Both are clamped to ±0.8.
                ax = Mathf.Clamp(2f * r.center.x / Screen.width - 1f, -.8f, .8f);
                ay = Mathf.Clamp(1f - 2f * r.center.y / Screen.height, -.8f, .8f);
            }
            // An exponential ease step, capped at 1 so that a long frame snaps to the target
            // instead of overshooting.
            var k = Mathf.Min(1f, dt * UiLayout.K(UiSchema.ValeFrameEase));
            _lensNdcX += (ax - _lensNdcX) * k;
            _lensNdcY += (ay - _lensNdcY) * k;
            // Near zero, the default projection is restored so the camera follows its own fov and
            // aspect changes again.
            if (Mathf.Abs(_lensNdcX) < .0001f && Mathf.Abs(_lensNdcY) < .0001f) { _cam.ResetProjectionMatrix(); return; }
            var p = Matrix4x4.Perspective(_cam.fieldOfView, _cam.aspect, _cam.nearClipPlane, _cam.farClipPlane);
            // Unity's view space looks down -z, so clip w is -z. These two terms add ndc·w to clip
            // x and y, shifting every projected point by _lensNdcX, _lensNdcY, which puts the
            // camera axis on the stage centre.
            p[0, 2] = -_lensNdcX;
            p[1, 2] = -_lensNdcY;
            _cam.projectionMatrix = p;
        }

        // Closes every floating sheet, the dispenser and the overflow; returns whether anything was open.
        private bool CloseFloating()
        {
            // Reads the open state before everything is cleared, to report it.
            var any = _sheet != Sheet.None || _dispOpen || _moreOpen;
            _sheet = Sheet.None; _dispOpen = false; _moreOpen = false;
            // Resets the sheet position to -1, the same value every sheet-opening path sets, and
            // drops any drag in progress.
            _sheetTopPx = -1f; _sheetDrag = false;
            // The sheet sound plays only when something actually closed.
            if (any) ValeFeel.Sheet();
            return any;
        }

        // An overshooting ease-out over [0, 1].
        private static float Ease(float u)
            => UIKit.Bezier(.34f, 1.56f, .64f, 1f, Mathf.Clamp01(u));

        /// <summary>The clear Vale: the top pill, the residents' faces, the trays and sheets, and the free stage
        /// that is left between them.</summary>
        private void DrawGuiClearing()
        {
            var pal = ArchiveTheme.P;
            var s = UIKit.Scale;
            var safe = Screen.safeArea;
            var land = Screen.width > Screen.height;
            // Left edge of the content inside the safe area.
            var px = safe.x + LIFT_IN * s;
            var pw = safe.width - 20f * s;
            // Screen.safeArea has its origin at the bottom-left, so Screen.height - safe.yMax is
            // the GUI y of the safe top edge. This value is the pill's top, not a bottom.
            var bottom = Screen.height - safe.yMax + 8f * s;
            // The GUI y of the safe bottom edge less 8, which is the lower limit for the face
            // tray.
            var top = Screen.height - safe.y - 8f * s;
            // In immersive mode the chrome fades with its own alpha.
            var cA = _imm ? _chromeA : 1f;
            // Below 5% alpha the chrome is still drawn but takes no input.
            var live = cA > .05f;
            var prev = GUI.color;                   // the Vale's own draws SET GUI.color, so restore it after

            MoreAutoClose();
            BannerTap();
            GUI.color = new Color(1, 1, 1, cA);
            var pill = DrawPill(px, pw, bottom, land, live);
            GUI.color = prev;
            // A negative-width rect means the back button was pressed and the screen has been
            // left, so nothing else is drawn.
            if (pill.width < 0f) return;
            var rTop = BannerTop(pill.yMax + 6f * s);
            var holdW = land ? pw * CARE_HOLD_S : pw;
            // In landscape the banner is a centred strip no wider than 560 scaled pixels.
            if (land) holdW = Mathf.Min(pw * CARE_HOLD_S, 560f * s);
            rTop = BannerPlace(land ? px + (pw - holdW) / 2f : px, holdW, rTop);
            _topClear = rTop;

            rTop = ShowcasePill(px, pw, rTop);

            // The residents fade with the chrome.
            GUI.color = new Color(1, 1, 1, cA);
            var cards = DrawResidents(px, pw, pill.yMax + LIFT_IN * s, top, land, live);
            GUI.color = prev;
            // Both lists are checked, because a selection index has to be valid in _run.Residents
            // and in _views.
            var sel = _sel >= 0 && _sel < _run.Residents.Count && _sel < _views.Count;
            // In landscape the stage lies right of the face column; in portrait it lies between
            // the pill and the face row.
            var stage = land ? Rect.MinMaxRect(cards.xMax + 8f * s, pill.yMax + 6f * s, px + pw, top)
                             : Rect.MinMaxRect(px, pill.yMax + 6f * s, px + pw, cards.y - 8f * s);
            if (Guide.On) stage = ClearChrome(stage);

            // The console takes priority over trays and dock, and the stage is cut back to the
            // console's near edge.
            if (ConsoleOpen) { var cp = DrawLens(stage, land); stage = land ? Rect.MinMaxRect(stage.x, stage.y, cp.x - 8f * s, stage.yMax) : Rect.MinMaxRect(stage.x, stage.y, stage.xMax, cp.y - 8f * s); }
            else if (sel && (_sheet == Sheet.Speak || _sheet == Sheet.Give))
            {
                var r = _run.Residents[_sel];
                // The Give tray's height depends on its width, which is half the stage in
                // landscape.
                var th = _sheet == Sheet.Speak ? SpeakTrayH() : GiveTrayH(land ? stage.width * .5f : stage.width);
                // In landscape the tray sits right-aligned, as wide as the smaller of 55% of the
                // stage or the schema's screen fraction, and no taller than the stage.
                var tray = land ? new Rect(stage.xMax - Mathf.Min(stage.width * .55f, Screen.width * UiLayout.K(UiSchema.ValeSheetLandW)), stage.y, Mathf.Min(stage.width * .55f, Screen.width * UiLayout.K(UiSchema.ValeSheetLandW)), Mathf.Min(th, stage.height))
                                : new Rect(stage.x, stage.yMax - th, stage.width, th);
                tray = UiLayout.Place(UiSchema.ValeTray, tray, land ? UiAnchor.TopRight : UiAnchor.Bottom);
                if (_sheet == Sheet.Speak) SpeakTray(tray, r, _views[_sel]); else GiveTray(tray, r);
                // The stage ends 8 scaled pixels short of the tray.
                stage = land ? Rect.MinMaxRect(stage.x, stage.y, tray.x - 8f * s, stage.yMax) : Rect.MinMaxRect(stage.x, stage.y, stage.xMax, tray.y - 8f * s);
            }
            else if (sel && _sheet == Sheet.None && _cardId < 0 && !Placing && _tour < 0 && Care == CareKind.Dock)
            { GUI.color = new Color(1, 1, 1, cA); var nc = DrawDock(stage, land, live); GUI.color = prev; stage = land ? Rect.MinMaxRect(stage.x, stage.y, nc.x - 8f * s, stage.yMax) : Rect.MinMaxRect(stage.x, stage.y, stage.xMax, nc.y - 8f * s); }
            else if (!sel && (_sheet == Sheet.Speak || _sheet == Sheet.Give)) _sheet = Sheet.None;   // the person it was for has gone
            CfBudBox(sel);

            // Name tag above the chosen resident.
            if (sel && _heldIdx < 0) DrawTag(stage, ConsoleOpen);

            // The halo appears only when no care mode, sheet, console, card, placement or tour
            // claims the stage.
            if (sel && Care == CareKind.None && _sheet == Sheet.None && !ConsoleOpen && _cardId < 0 && !Placing && _tour < 0)
            { GUI.color = new Color(1, 1, 1, cA); DrawHalo(stage, live); GUI.color = prev; }

            // The overflow only shows while nothing else owns the stage.
            if (_moreOpen && sel && !ConsoleOpen && _sheet == Sheet.None && _cardId < 0 && !Placing && _tour < 0) DrawMore(); else MoreShut();

            // A short cue above the one you last patted, fading out.
            if (_petFlash > 0f && _petWho >= 0 && _petWho < _views.Count && _cam != null)
            {
                // The cue loses 0.8 per second, so from 1 it lasts 1.25 s.
                _petFlash -= Time.unscaledDeltaTime * 0.8f;
                var w = WorldToScreen(_views[_petWho].Head + Vector3.up * .9f);
                // A positive z means the head is in front of the camera.
                if (w.z > 0f)
                {
                    // Alpha is 1.5 × the flash value, clamped, so the text stays solid until the
                    // flash drops to about 0.67.
                    var q = UIKit.Colored(UIKit.Small, A(BubbleCare, Mathf.Clamp01(_petFlash * 1.5f)));
                    q.alignment = TextAnchor.MiddleCenter;
                    // Screen.height - w.y turns screen y into GUI y. The label rises by MEET_S
                    // scaled pixels as the flash runs out.
                    UIKit.Label(new Rect(w.x - 120f * s, Screen.height - w.y - MEET_S * s * (1f - _petFlash), 240f * s, Mathf.Max(18f * s, UIKit.LineH(UIKit.Small))), "~ you pat them gently ~", q);
                }
            }

            TourCaption(stage.x, stage.width, stage.yMax + 8f * s);

            // The hint counts down only while the Vale is idle, has residents and has no one
            // selected. Alpha is the remaining time, clamped, so it fades over its final second.
            if (_hintT > 0f && _sheet == Sheet.None && _sel < 0 && _tour < 0 && !Placing && _cardId < 0 && _run.Residents.Count > 0)
            {
                _hintT -= Time.unscaledDeltaTime;
                var q2 = UIKit.Colored(UIKit.Small, A(pal.Dim, Mathf.Clamp01(_hintT))); q2.alignment = TextAnchor.MiddleCenter; q2.wordWrap = true;
                var hh = Mathf.Max(32f * s, WrapH(q2, HINT, stage.width));
                UIKit.Label(new Rect(stage.x, stage.yMax - hh - 2f * s, stage.width, hh), HINT, q2);
            }

            DispenserMenu();

            // These six sheets share one rect from SheetRect.
            if (_sheet == Sheet.Roster || _sheet == Sheet.Deeds || _sheet == Sheet.Marks || _sheet == Sheet.Settings || _sheet == Sheet.Journal || _sheet == Sheet.Home)
            {
                var sr = SheetRect(px, pw, pill, top, land);
                if (_sheet == Sheet.Roster) RosterSheet(sr.x, sr.y, sr.width, sr.height);
                else if (_sheet == Sheet.Deeds) DeedSheet(sr.x, sr.y, sr.width, sr.height);
                else if (_sheet == Sheet.Marks) MarksSheet(sr.x, sr.y, sr.width, sr.height);
                else if (_sheet == Sheet.Journal) JournalSheet(sr.x, sr.y, sr.width, sr.height);
                else if (_sheet == Sheet.Home) HomeSheet(sr, _hmId);
                else SettingsSheet(sr.x, sr.y, sr.width, sr.height);
                SheetHandle(sr, land, pill);
                // Mathf.Min stops the stage from growing when the sheet lies outside it.
                stage = land ? Rect.MinMaxRect(stage.x, stage.y, Mathf.Min(stage.xMax, sr.x - 8f * s), stage.yMax)
                             : Rect.MinMaxRect(stage.x, stage.y, stage.xMax, Mathf.Min(stage.yMax, sr.y - 8f * s));
            }

            HandPills(stage);
            MomentsDraw(stage);
            EmptyValeCard(stage);

            BannerDraw();

            // OnGUI runs several event passes per frame, and only the Repaint pass commits the
            // stage and the collected UI rects. The list gathered this frame becomes current and
            // the old one is cleared to gather the next.
            if (Event.current.type == EventType.Repaint)
            {
                _free = stage; _haloTop = _haloTopNext; _haloTopNext = float.MaxValue;
                var sw = _uiRects; _uiRects = _uiRectsNext; _uiRectsNext = sw; _uiRectsNext.Clear();
            }
        }

        /// <summary>The top pill: back, the deed's name and the time of day, then the deeds, journal, settings,
        /// marks, help and speed buttons.</summary>
        private Rect DrawPill(float x, float w, float top, bool land, bool live)
        {
            var pal = ArchiveTheme.P;
            var s = UIKit.Scale;
            var ph = UiLayout.K(UiSchema.ValePillH) * s;
            var pa = UiLayout.K(UiSchema.ValePillA);
            // The back disc sets the height of every round button in the pill.
            var h = ph - LIFT_IN * s;                                // the back disc is the reference height
            var cy = top + ph / 2f;
            // Width taken by the buttons on the right.
            var lbW = 6f * s + (60 + (_markNames.Count > 0 ? 26 : 0) + 26 + 58) * s + 6f * s * 5f + JournalSlot(h + 6f * s);

            Rect pill;
            Rect marks;
            if (land)
            {
                // The title pill on the left, the buttons in their own box on the right.
                var pw = Mathf.Min(UiLayout.K(UiSchema.ValeLandPillW) * s, w - lbW - GUIDE_ORBIT_MIN * s);
                pill = UiLayout.Place(UiSchema.ValePill, new Rect(x, top, pw, ph), UiAnchor.TopLeft);
                marks = new Rect(x + w - lbW, pill.y, lbW, pill.height);
                UIKit.DrawPanel(pill, A(pal.Surface, pa), pal.Border, UiSchema.ValePill, ph / s / 2f);
                UIKit.DrawPanel(marks, A(pal.Surface, pa), pal.Border, UiSchema.ValePill, ph / s / 2f);
                if (live) { Ui(pill); Ui(marks); }
            }
            else
            {
                pill = UiLayout.Place(UiSchema.ValePill, new Rect(x, top, w, ph), UiAnchor.TopLeft);
                marks = pill;
                UIKit.DrawPanel(pill, A(pal.Surface, pa), pal.Border, UiSchema.ValePill, ph / s / 2f);
                if (live) Ui(pill);
            }
            // UiLayout.Place may move the pill, so the centre line is taken again.
            cy = pill.center.y;

            var back = new Rect(pill.x + 5f * s, cy - h / 2f, h, h);
            Guide.Target("vale.back", back);
            if (live) Hint.For(back, HN_BACK, HW_BACK);
            // Leaving returns the negative-width sentinel that DrawGuiClearing checks for.
            if (live && UIKit.Button(back, "", GUIStyle.none) && Guide.Allows("vale.back")) { Leave(); return new Rect(0, 0, -1, -1); }
            if (Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(back, UIKit.Disc(A(pal.Deep, .9f), pal.Border, 0.09f));
                // Tints the icon with the ink colour but keeps the current alpha, so it fades with
                // the chrome.
                var pre = GUI.color; GUI.color = new Color(pal.Ink.r, pal.Ink.g, pal.Ink.b, pre.a);
                var pad = h * 0.22f;
                GUI.DrawTexture(new Rect(back.x + pad, back.y + pad, h - 2f * pad, h - 2f * pad), UIKit.Icon("back"));
                GUI.color = pre;
            }

            // The time of day, named.
            var phase = _todT < .25f ? "NIGHT" : _todT < .75f ? (DayFrac() < .5f ? "DAWN" : "GOLDEN HOUR") : "DAY";
            var lx = back.xMax + 8f * s;
            var rx = land ? pill.xMax - 8f * s : marks.xMax - lbW;
            var dn = UIKit.Colored(UIKit.H2, pal.Teal);
            var dp = UIKit.Colored(UIKit.Small, pal.Dim);
            var sunW = UIKit.Width(phase, dp) + 20f * s;
            // The title always gets at least MEET_S scaled pixels, even if it then overlaps the
            // phase text.
            var nameW = Mathf.Max(MEET_S * s, rx - lx - sunW - 6f * s);
            var dayline = ValeDeeds.Name(_deed);
            FitLine(new Rect(lx, cy - UIKit.LineH(UIKit.H2) / 2f, nameW, UIKit.LineH(UIKit.H2)), dayline, dn);
            // The sun icon follows the title's visible width, which is capped at the space it was
            // given.
            var afterTitle = lx + Mathf.Min(nameW, UIKit.Width(dayline, dn)) + 8f * s;
            if (Event.current.type == EventType.Repaint)
            {
                var prev = GUI.color;
                // At night the sun icon is drawn at 55% alpha.
                GUI.color = new Color(1, 1, 1, prev.a * (phase == "NIGHT" ? .55f : 1f));
                GUI.DrawTexture(new Rect(afterTitle, cy - 7f * s, 14f * s, 14f * s), UIKit.Icon("sun"));
                GUI.color = prev;
            }
            FitLine(new Rect(afterTitle + 18f * s, cy - UIKit.LineH(UIKit.Small) / 2f, Mathf.Max(0, Mathf.Min(sunW, rx - afterTitle - 18f * s)), UIKit.LineH(UIKit.Small)), phase, dp);

            // Faded chrome shows the title only, with no buttons or hints.
            if (!live) return pill;

            // The buttons are laid out right to left. Each takes its rect from cx, then cx moves
            // to 6 scaled pixels left of it.
            var cx = marks.xMax - 6f * s;
            var gear = new Rect(cx - 58f * s, cy - h / 2f, 58f * s, h); cx = gear.x - 6f * s;
            // The deed rows are cleared on every toggle and rebuilt only when the sheet opens.
            if (UIKit.FitButton(gear, "DEEDS", UIKit.Chip) && Guide.Allows("vale.deeds")) { _sheet = _sheet == Sheet.Deeds ? Sheet.None : Sheet.Deeds; _deedRows = null; _sheetTopPx = -1f; if (_sheet == Sheet.Deeds) { CaptureDeedPicture(); BuildDeedRows(); } ValeFeel.Sheet(); }
            Hint.For(gear, HN_DEEDS, HW_DEEDS);
            // JournalKey places the journal button and returns the next free x.
            cx = JournalKey(cx, cy, h);
            var face = new Rect(cx - h, cy - h / 2f, h, h); cx = face.x - 6f * s;
            Guide.Target("vale.gear", face);
            if (UIKit.Button(face, "", GUIStyle.none)) { _sheet = _sheet == Sheet.Settings ? Sheet.None : Sheet.Settings; _sheetTopPx = -1f; ValeFeel.Sheet(); }
            Hint.For(face, HN_GEAR, HW_GEAR);
            if (Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(face, UIKit.Disc(A(pal.Deep, .9f), _sheet == Sheet.Settings ? pal.Teal : pal.Line, 0.09f));
                var prev = GUI.color;
                GUI.color = new Color(1, 1, 1, prev.a);
                GUI.DrawTexture(new Rect(face.x + h * READY_S, face.y + h * READY_S, h * CARE_HOLD_S, h * CARE_HOLD_S), UIKit.Icon("gear"));
                GUI.color = prev;
            }
            if (_markNames.Count > 0)
            {
                var mk = new Rect(cx - h, cy - h / 2f, h, h); cx = mk.x - 6f * s;
                if (UIKit.Button(mk, "", GUIStyle.none)) { _sheet = _sheet == Sheet.Marks ? Sheet.None : Sheet.Marks; _sheetTopPx = -1f; ValeFeel.Sheet(); }
                Hint.For(mk, HN_MARKS, HW_MARKS);
                if (Event.current.type == EventType.Repaint) { GUI.DrawTexture(mk, UIKit.Disc(A(pal.Deep, .9f), _sheet == Sheet.Marks ? pal.Teal : pal.Line, 0.09f)); UIKit.DrawPix(mk, "mark", pal.Ink, 0.56f); }
            }
            var help = new Rect(cx - h, cy - h / 2f, h, h); cx = help.x - 6f * s;
            if (UIKit.FitButton(help, "?", UIKit.Chip)) { CodexSheet.Show("vale", CodexSection()); ValeFeel.Sheet(); }
            Hint.For(help, HN_HELP, HW_HELP);
            // Speed above 1.5 counts as fast, so the button toggles between 1 and 8.
            var fast = _run.Speed > 1.5;
            var spd = new Rect(cx - 34f * s, cy - h / 2f, 34f * s, h);
            if (UIKit.FitButton(spd, fast ? "8x" : "1x", fast ? UIKit.BtnPri : UIKit.Chip) && Guide.Allows("vale.speed")) { _run.Speed = fast ? 1 : 8; ValeFeel.Speed(!fast); Banner(fast ? "TIME RUNS AT ITS OWN PACE AGAIN (1x)" : "TIME RUNS 8x -- they live, eat and age eight times faster while you watch"); }
            Hint.For(spd, HN_SPEED, _run.Speed > 1.5 ? HW_SLOW : HW_FAST);
            return pill;
        }

        /// <summary>Everyone, as little faces along an edge, with a plus at the end that opens the roster.</summary>
        private Rect DrawResidents(float x, float w, float top, float bottom, bool land, bool live)
        {
            var pal = ArchiveTheme.P;
            var s = UIKit.Scale;
            var n = _run.Residents.Count;
            var baseD = UiLayout.K(UiSchema.ValeResD) * s;
            var gap = UiLayout.K(UiSchema.ValeResGap) * s;
            var pad = 6f * s;
            // Length available along the edge: the height in landscape, the width in portrait,
            // less the padding.
            var avail0 = (land ? bottom - top : w) - 2f * pad - 4f * s;
            // If the faces don't fit, d is solved from n·(d + gap) + 0.86·d = avail, with a floor
            // of 18. For avail 400, n = 10 and gap 6, d = (400 - 60) / 10.86 ≈ 31.3.
            if (n * (baseD + gap) + baseD * 0.86f > avail0) baseD = Mathf.Max(18f * s, (avail0 - n * gap) / (n + 0.86f));
            var selD = baseD + 4f * s;
            // The selected face is 4 scaled pixels larger, and the plus takes 0.86 of a face.
            var along = n * (baseD + gap) + (selD - baseD) + baseD * 0.86f;

            var tray = land
                ? new Rect(x, top, selD + 2f * pad, Mathf.Min(bottom - top, along + 2f * pad))
                : new Rect(x, bottom - selD - 2f * pad, Mathf.Min(w, along + 2f * pad), selD + 2f * pad);
            tray = UiLayout.Place(UiSchema.ValeResidents, tray, land ? UiAnchor.TopLeft : UiAnchor.BottomLeft);
            // A corner radius of half the short side makes the tray a pill.
            UIKit.DrawPanel(tray, A(pal.Deep, .55f), A(pal.Border, .7f), UiSchema.ValeResidents, (land ? tray.width : tray.height) / s / 2f, 1.5f);
            if (live) Ui(tray);

            var cx = land ? tray.center.x : tray.x + pad + selD / 2f;
            var cy = land ? tray.y + pad + selD / 2f : tray.center.y;
            var picked = -1;
            for (var i = 0; i < n; i++)
            {
                var r = _run.Residents[i];
                var sel = i == _sel;
                var d = sel ? selD : baseD;
                var rr = new Rect(cx - d / 2f, cy - d / 2f, d, d);
                if (Event.current.type == EventType.Repaint)
                {
                    // The selected face's ring shows rarity; the others show mood.
                    var ring = sel ? ArchiveTheme.Rarity(r.Row.Rarity) : MoodColor(ThoughtWords.Mood(r.Sim));
                    // The extra outer ring appears when following, when ValeFaceGo is off, or
                    // while the guide is on.
                    if (sel && (_follow || !UiLayout.KB(UiSchema.ValeFaceGo) || Guide.On))
                        UIKit.DrawPanel(new Rect(rr.x - 3f * s, rr.y - 3f * s, rr.width + 6f * s, rr.height + 6f * s), new Color(0, 0, 0, 0), ring, d / s / 2f + 3f, 2.4f, 7f);
                    GUI.DrawTexture(rr, UIKit.Disc(A(pal.Deep, 1f), ring, sel ? .1f : .08f));
                    // The round portrait inside its padding, or the first letter of the name
                    var inset = d * (sel ? 0.10f : 0.08f);
                    var inner = new Rect(rr.x + inset, rr.y + inset, rr.width - 2 * inset, rr.height - 2 * inset);
                    // Uses the cached round portrait for this seed if there is one, and otherwise
                    // the name's initial.
                    if (_round.TryGetValue(r.Seed, out var face) && face != null)
                    {
                        GUI.DrawTexture(inner, face);
                    }
                    else { var f = UIKit.Colored(UIKit.H2, ring); f.alignment = TextAnchor.MiddleCenter; UIKit.Label(inner, FirstLetter(r.Shown), f); }
                }
                // The tap is only recorded here and acted on after the loop, so the selection
                // doesn't change in the middle of drawing.
                if (live && UIKit.Button(Modal.Hit(rr), "", GUIStyle.none)) picked = i;
                // The cursor advances by this face's own size, so the selected face pushes the
                // rest along by its extra 4 scaled pixels.
                if (land) cy += d + gap; else cx += d + gap;
            }
            // The plus at the row's end opens the roster
            var plus = new Rect(cx - baseD * .43f, cy - baseD * .43f, baseD * .86f, baseD * .86f);
            if (live && UIKit.Button(Modal.Hit(plus), "", GUIStyle.none) && Guide.Allows("vale.roster")) { _sheet = _sheet == Sheet.Roster ? Sheet.None : Sheet.Roster; _sheetTopPx = -1f; ValeFeel.Sheet(); }
            if (live) Hint.For(plus, HN_WAKE, HW_WAKE);
            if (Event.current.type == EventType.Repaint)
            { GUI.DrawTexture(plus, UIKit.Disc(A(pal.Deep, .9f), n == 0 ? Plain.ACT : pal.Line, 0.09f)); UIKit.DrawPix(plus, "plus", n == 0 ? Plain.ACT : pal.Teal, 0.5f); }
            // An empty Vale gives the plus the shared add-button treatment.
            if (n == 0 && live && _sheet != Sheet.Roster) Plain.Act(plus, 1f);
            // While the empty-Vale card is up it points at the plus itself.
            if (!_emptyCardOn) Guide.Target("vale.plus", plus);
            // CfFaceTap can consume the tap. Otherwise tapping the selected face deselects it and
            // stops following, and tapping any other face selects it.
            if (picked >= 0 && !CfFaceTap(picked))
            {
                if (_sel == picked) { _sel = -1; _follow = false; }
                else Select(picked);
            }
            // The tray is returned so that the caller can cut the stage at its edge.
            return tray;
        }

        // The first letter of a name, cached per name.
        private static string FirstLetter(string n)
        {
            // Null or empty names show "?".
            if (string.IsNullOrEmpty(n)) return "?";
            if (!_letters.TryGetValue(n, out var s))
            {
                // Takes the first UTF-16 char only, so a character built from a surrogate pair
                // gives half a pair.
                s = n.Substring(0, 1).ToUpperInvariant();
                // The whole cache is dropped once it holds more than 64 names, so it never grows
                // past 65.
                if (_letters.Count > 64) _letters.Clear();      // roster churn would otherwise grow this forever
                _letters[n] = s;
            }
            return s;
        }
    }
}

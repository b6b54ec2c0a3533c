/*
 * Draws the view side of the THEME station and drives its big-view camera. DrawViewport, DrawTool
 * and DrawPanel each show a loading or failure screen until `_loaded` is set and `_spec` exists;
 * after that they draw from the shared slot state. `_big` chooses the view: zero or more shows the
 * big overlay for that slot, negative shows the sheet of cells. Whenever `_version` differs from
 * `_jobVer`, the slots belong to an older edit, and the labels say so. BigTick reads the mouse
 * into `_orbit`, applies the orbit to `_cam`, then ticks `_stage` with the current time of day.
 */
using System;
using Buddies.Evolution;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using UnityEngine;

namespace Buddies.Lab
{
    /// <summary>
    /// The THEME station: pick a theme, edit it and see eight landscapes made from it under eight base seeds,
    /// each with its verdict. Click one for the big view (orbit it, change the time of day), or OPEN it in
    /// HABITAT to finish it by hand. Built-ins are read-only: the first edit makes a working copy.
    /// </summary>
    internal sealed partial class LabTheme : IBench
    {
        /// <summary>Copies the orbit's pose.</summary>
        void CopyOrbit(ValeOrbit o)
        {
            // Only the target, radius and the two angles are copied; anything else `_orbit` holds
            // stays as it was.
            _orbit.Target = o.Target;
            _orbit.Radius = o.Radius;
            _orbit.Phi = o.Phi;
            _orbit.Theta = o.Theta;
        }

        /// <summary>THE gate projection camera on the current layout.</summary>
        void FrameProj()
        {
            // Builds the world from the current layout, asks ValeOrbit for the projection pose,
            // copies it in and raises `_orbitSet`.
            CopyOrbit(ValeOrbit.Projection(ValeMath.WorldOf(CurrentLayout())));
            _orbitSet = true;
        }

        /// <summary>THE gate's near-front camera on the current layout.</summary>
        void FrameNear()
        {
            CopyOrbit(ValeOrbit.NearFront(ValeMath.WorldOf(CurrentLayout())));
            _orbitSet = true;
        }

        /// <summary>
        /// Runs in a fixed order: input first, so this frame's drag or zoom reaches the camera;
        /// then Apply, so the stage ticks with the moved camera and the matching radius.
        /// </summary>
        void BigTick(float dt)
        {
            BigInput();
            _orbit.Apply(_cam);
            _stage.OrbitRadius = _orbit.Radius;
            _stage.Tick(dt, _time, _cam);
        }

        bool InView(Vector2 mp)
        {
            Rect r = _app.ViewPx;
            // InputSystem measures y up from the bottom of the screen, while ViewPx is tested
            // top-down, so y is flipped first: on a 1080-px screen a mouse y of 1000 becomes 80,
            // near the top.
            float y = Screen.height - mp.y;                 // the gesture path reads the mouse straight from InputSystem
            return mp.x >= r.x && mp.x <= r.xMax && y >= r.y && y <= r.yMax;
        }

        /// <summary>
        /// A small gesture machine on `_gest`: 0 is idle, 1 orbits, 2 pans. A gesture starts only
        /// on a press inside the view. Once started it keeps running outside the view until every
        /// button is up.
        /// </summary>
        void BigInput()
        {
            UnityEngine.InputSystem.Mouse m = UnityEngine.InputSystem.Mouse.current;
            if (m == null) return;
            Vector2 p = m.position.ReadValue();
            bool inView = InView(p);
            var kb = UnityEngine.InputSystem.Keyboard.current;
            bool shift = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
            float wheel = m.scroll.ReadValue().y;
            // The wheel zooms only while idle and over the view. Wheel down scales the radius by
            // 1.12, wheel up by 0.88, clamped to 4..110: radius 50 goes to 56, while 105 would
            // give 117.6 and stops at 110.
            if (_gest == 0 && inView && Mathf.Abs(wheel) > 0.01f)
                _orbit.Radius = Mathf.Clamp(_orbit.Radius * (wheel < 0 ? 1.12f : 0.88f), 4f, 110f);
            bool lDown = m.leftButton.wasPressedThisFrame;
            bool rDown = m.rightButton.wasPressedThisFrame || m.middleButton.wasPressedThisFrame;
            bool btns = m.leftButton.isPressed || m.rightButton.isPressed || m.middleButton.isPressed;
            if (_gest == 0)
            {
                if (inView && (lDown || rDown))
                {
                    // Right or middle press, or shift with left, starts a pan; a plain left press
                    // starts an orbit. `_last` holds the press point, and the early return means
                    // the press frame itself moves nothing.
                    _gest = rDown || shift ? 2 : 1;
                    _last = p;
                }
                return;
            }
            // The delta is taken from the previous frame and `_last` moves on each frame, so
            // motion is applied once and never accumulates.
            Vector2 d = p - _last;
            _last = p;
            if (_gest == 2)
            {
                // The pan step scales with the radius, so the on-screen speed stays similar at any
                // zoom: at radius 50 each pixel moves the target 0.08 units, so a 100-px drag
                // moves it 8.
                float per = _orbit.Radius * 0.0016f;        // pan with the camera plane
                _orbit.Target += _cam.transform.right * (d.x * per) + _cam.transform.up * (-d.y * per);
            }
            else
            {
                // Theta turns 0.008 per pixel. Phi turns 0.006 per pixel and is held between 0.2
                // and 1.52, just short of π/2.
                _orbit.Theta -= d.x * 0.008f;              // horizontal drag orbits the yaw
                _orbit.Phi = Mathf.Clamp(_orbit.Phi + d.y * 0.006f, 0.2f, 1.52f);
            }
            // The gesture ends on the first frame with no button held; that frame's delta has
            // already been applied.
            if (!btns) _gest = 0;
        }

        /// <summary>One plain dial for the whole shift: 0 night .. 1 day.</summary>
        void SetTod(double t)
        {
            // Clamped to 0..1 and stored in PlayerPrefs, so the dial keeps its value between
            // sessions.
            _tod = Math.Max(0, Math.Min(1, t));
            PlayerPrefs.SetFloat("lab.theme.tod", (float)_tod);
            // The big view's stage takes the new time of day at once.
            if (_big >= 0 && _stage != null && _stage.Built && _stageHolds == _big)
                _stage.SetTod(_tod);
        }

        /// <summary>
        /// Prefers the built-in name when set, else the spec's Name, else empty. The value is
        /// returned only when ValeLayoutJson.IsThemeRef accepts it; otherwise the result is empty.
        /// </summary>
        string ThemeIdForHabitat() =>
            (_builtin.Length > 0 ? _builtin : (_spec != null ? _spec.Name : "")) is string b && ValeLayoutJson.IsThemeRef(b)
                ? b
                : "";

        void OpenInHabitat(int i)
        {
            if (_app.Habitat == null) return;
            // The index is clamped to 0..7, so a stray index opens the first or last slot instead
            // of throwing.
            Slot s = _slots[Mathf.Clamp(i, 0, 7)];
            if (s.Layout == null)
            {
                _app.Say("landscape #" + (s.Index + 1) + " is not made yet -- a moment", true);
                return;
            }
            string id = ThemeIdForHabitat();
            // Example: theme id "dunes", base seed "abc", slot index 2 gives "dunes-abc-3" before
            // Slug with 48. With no usable id the name starts with "draft" and an empty id is
            // passed on.
            string name = Slug((id.Length > 0 ? id : "draft") + "-" + _baseSeed + "-" + (s.Index + 1), 48);
            // A FAIL verdict does not block the hand-off; it only changes the message to a
            // warning.
            if (s.Verdict == "FAIL") _app.Say("landscape #" + (s.Index + 1) + " has a FAIL (see CHECK) -- opened anyway: fix it by hand in HABITAT", true);
            else _app.Say("LANDSCAPE #" + (s.Index + 1) + " opened in HABITAT as '" + name + "' (" + s.Layout.Placed.Count + " pieces)", false);
            IBench ib = _app.Habitat as IBench;
            // The hand-off is wrapped as an action so it can run either at once or after the
            // unsaved-work prompt answers.
            Action go = () =>
            {
                _app.Habitat.OpenLayout(s.Layout, name, id);
                _app.GoTo(StyleLabApp.Station.Habitat);
            };
            if (ib != null && ib.BenchUnsaved > 0) _app.Bench.AskUnsaved(ib, go, null);  // Habitat holds unsaved work: say what it would lose
            else go();
        }

        /// <summary>
        /// Three forms: no spec; a built-in shown upper-case and read-only; or the lab id (or "(not
        /// saved yet)"), with a leading star when Dirty and the label in quotes, e.g. * mytheme
        /// "Dusk".
        /// </summary>
        private string ThemeTitle()
        {
            if (_spec == null) return "(no theme)";
            if (_builtin.Length > 0) return _builtin.ToUpperInvariant() + " (built-in, read-only)";
            string file = _labId.Length > 0 ? _labId : "(not saved yet)";
            return (Dirty ? "* " : "") + file + (_spec.Label.Length > 0 ? "  \"" + _spec.Label + "\"" : "");
        }

        private string Progress()
        {
            // While an edit is pending, the slot counts describe the old theme, so only the pause
            // or wait message shows. The pause message also gives the estimated tries a pass.
            if (_version != _jobVer) return _paused ? "paused: a heavy fill (about " + (long)EstTries(_spec) + " tries a pass) -- REFRESH NOW in the FILL tab" : "waiting for the edit to rest ...";
            int made = 0, drawn = 0;
            // Made counts Phase 2 and up. Drawn counts only Phase 3 with no error whose DrawnStop
            // matches the current time-of-day stop, so changing the stop lowers the drawn count.
            foreach (var s in _slots) { if (s.Phase >= 2) made++; if (s.Phase == 3 && s.Error.Length == 0 && s.DrawnStop == StopOf(_tod)) drawn++; }
            // In the big view only the checked count is reported, e.g. "checked 5 of" followed by
            // Landscapes.
            if (_big >= 0) return made < Landscapes ? "checked " + made + " of " + Landscapes : "all eight checked";
            return drawn >= Landscapes ? "all eight drawn" : "made " + made + " of " + Landscapes + ", drawn " + drawn + " of " + Landscapes;
        }

        private static void EnsureStyles()
        {
            // The styles are static and built once; `_center` is the marker that they exist. Each
            // style is a copy of a LabStyle base, so tinting them leaves the shared bases alone.
            if (_center != null) return;
            _center = new GUIStyle(LabStyle.Small) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            _chip = new GUIStyle(LabStyle.Small) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip };
            _chip.normal.textColor = LabStyle.Ink;
            _head = new GUIStyle(LabStyle.Value) { clipping = TextClipping.Clip };
            _wrap = new GUIStyle(LabStyle.Help);
            _okWrap = new GUIStyle(LabStyle.Help); _okWrap.normal.textColor = LabStyle.Green;
            _warnWrap = new GUIStyle(LabStyle.Help); _warnWrap.normal.textColor = LabStyle.Amber;
            _failWrap = new GUIStyle(LabStyle.Help); _failWrap.normal.textColor = LabStyle.Red;
            _texTeal = LabStyle.Solid(LabStyle.Teal);
            _texDim = LabStyle.Solid(new Color(0.02f, 0.05f, 0.10f, 0.50f));
            _texPass = LabStyle.Solid(new Color(0.05f, 0.40f, 0.22f, 0.95f));
            _texWarn = LabStyle.Solid(new Color(0.55f, 0.36f, 0.02f, 0.95f));
            _texFail = LabStyle.Solid(new Color(0.62f, 0.10f, 0.14f, 0.95f));
        }

        /// <summary>
        /// Any verdict other than FAIL or WARN, including an unknown one, gets the pass colour.
        /// </summary>
        private static Texture2D ChipTex(string verdict)
            => verdict == "FAIL" ? _texFail : (verdict == "WARN" ? _texWarn : _texPass);


        // ---------------------------------------------------------------- hosting

        /// <summary>The shared viewport. Before the catalog arrives: a quiet loading / failure screen.</summary>
        internal void DrawViewport(Rect vr)
        {
            EnsureStyles();
            // Until the catalog is loaded and a spec is open, this screen replaces both views.
            if (!_loaded || _spec == null)
            {
                LabStyle.Fill(vr, LabStyle.TexPage);
                GUILayout.BeginArea(new Rect(vr.x + 30f, vr.y + 30f, Mathf.Min(620f, vr.width - 60f), 150f));
                GUILayout.Label(_failed ? "THE THEME STATION IS NOT AVAILABLE" : "loading the vale kits ...", LabStyle.Head);
                if (_failed)
                {
                    GUILayout.Label(_contentWhy, LabStyle.Help);
                    if (GUILayout.Button("TRY AGAIN", LabStyle.BtnPri, GUILayout.Width(120f), GUILayout.Height(28f)))
                    {
                        // TRY AGAIN clears the failure, reloads, and opens the first theme if
                        // loading worked but left no spec.
                        _failed = false;
                        LoadContent();
                        if (_loaded && _spec == null) OpenFirst();
                        LabGui.Relayout();
                    }
                }
                GUILayout.EndArea();
                return;
            }
            if (_big >= 0)
            {
                DrawBigOverlay(vr);
                return;
            }
            DrawSheet(vr);
        }


        // ---------------------------------------------------------------- overlays

        /// <summary>One landscape, big: orbit it, edit the theme and watch it redraw, Esc back to the eight.</summary>
        void DrawBigOverlay(Rect vr)
        {
            // The map inset fills the area below a 36-px band that holds the header.
            Slot s = _slots[_big];
            DrawMapInset(new Rect(vr.x, vr.y + 36f, vr.width, vr.height - 36f), s.Map, 0.24f);
            Rect head = new Rect(vr.x + 8f, vr.y + 6f, vr.width - 16f, 24f);
            GUI.DrawTexture(head, LabStyle.TexShade);
            string txt = "LANDSCAPE #" + (_big + 1) + " of " + Landscapes
                + "   " + (s.Verdict.Length > 0 ? s.Verdict + "   " + s.Info : "making ...") + "   seed " + s.Seed.Substring(0, 8) + "   (" + StopNames[StopOf(_tod)] + ")"
                + "   drag = orbit  right-drag = pan  wheel = zoom  F = frame  Esc = the sheet";
            GUI.Label(new Rect(head.x + 8f, head.y, head.width - 16f, head.height), txt, _head);
            // The stage counts as fresh only when it is built and holds this slot. If it is not
            // fresh, the badge shows the slot's error or a making note. If it is fresh but an edit
            // is pending, it says the view is redrawing.
            bool fresh = _stage != null && _stage.Built && _stageHolds == _big;
            if (!fresh || _version != _jobVer)
            {
                string msg = !fresh ? (s.Error.Length > 0 ? s.Error : "making landscape #" + (_big + 1) + " ...") : "redrawing after the edit ...";
                Rect badge = new Rect(vr.x + vr.width * 0.5f - 160f, vr.y + vr.height * 0.5f - 18f, 320f, 36f);
                GUI.DrawTexture(badge, LabStyle.TexShade);
                GUI.Label(badge, msg, _center);
            }
            if (s.Report != null)
            {
                // Non-pass lines are counted first to size the box at 8 px plus 16 px a line:
                // three lines give 56 px, placed 8 px above the bottom and at most 760 px wide.
                int n = 0;
                foreach (CheckLine line in s.Report.Lines) if (line.Level != CheckLevel.Pass) n++;
                if (n > 0)
                {
                    float bh = 8 + n * 16;
                    Rect b = new Rect(vr.x + 8f, vr.yMax - bh - 8f, Mathf.Min(vr.width - 16f, 760f), bh);
                    GUI.DrawTexture(b, LabStyle.TexShade);
                    float y = b.y + 4f;
                    foreach (CheckLine line in s.Report.Lines)
                    {
                        if (line.Level == CheckLevel.Pass) continue;
                        GUI.Label(new Rect(b.x + 8f, y, b.width - 16f, 16f), (line.Level == CheckLevel.Fail ? "FAIL  " : "WARN  ") + line.Text, line.Level == CheckLevel.Fail ? LabStyle.StatusWarn : LabStyle.Status);
                        y += 16f;
                    }
                }
            }
        }

        /// <summary>THE SHEET: eight cells across the viewport; plus the heavy-fill notice.</summary>
        void DrawSheet(Rect vr)
        {
            LabStyle.Fill(vr, LabStyle.TexPage);
            GUI.Label(new Rect(vr.x + 12f, vr.y + 6f, vr.width - 24f, 24f),
                "LANDSCAPES of " + ThemeTitle() + "   --   base seed '" + _baseSeed + "'   --   " + Progress(), _head);
            // The grid loses 24 px to the header, 24 px to margins and 22 px to the hint line at
            // the foot.
            Rect grid = new Rect(vr.x + 12f, vr.y + 12f + 24f, vr.width - 24f, vr.height - 24f - 24f - 22f);
            const float capH = 34f;
            // Cell size: the largest 16:9 that fits 8 cells for the column count (1..4) that packs the most.
            int best = 4;
            // A layout must beat 40 px to win. If none does, the sheet falls back to four columns
            // of 40-px cells.
            float bestW = 40f;
            // Example: a 1200×600 grid with eight cells gives 292.5 px at 4 columns (width-bound),
            // 283.3 at 3 (height-bound) and 192.9 at 2, so four columns win.
            for (int cols = 1; cols <= 4; cols++)
            {
                int rows = (Landscapes + cols - 1) / cols;
                float w2 = (grid.width - (cols - 1) * 10f) / cols;
                float h2 = (grid.height - (rows - 1) * 10f) / rows - capH;
                float cw = Mathf.Min(w2, h2 * 16f / 9f);
                if (cw > bestW) { bestW = cw; best = cols; }
            }
            int gridRows = (Landscapes + best - 1) / best;
            float cellW = bestW, cellH = cellW * 9f / 16f;
            float wall = best * cellW + (best - 1) * 10f;
            float hall = gridRows * (cellH + capH) + (gridRows - 1) * 10f;
            // The block is centred in the grid; Max(0) keeps it at the top-left edge if it is
            // larger than the grid.
            float x0 = grid.x + Mathf.Max(0f, (grid.width - wall) * 0.5f), y0 = grid.y + Mathf.Max(0f, (grid.height - hall) * 0.5f);
            for (int i = 0; i < Landscapes; i++)
            {
                // Cells fill row by row: with four columns, slot 5 sits in column 1 of row 1.
                Rect r = new Rect(x0 + (i % best) * (cellW + 10f), y0 + (i / best) * (cellH + capH + 10f), cellW, cellH);
                DrawCell(i, r, capH);
            }
            // The heavy-fill notice shows only while paused with an edit pending.
            if (_paused && _version != _jobVer)
            {
                Rect badge = new Rect(vr.x + vr.width * 0.5f - 190f, vr.y + vr.height * 0.5f - 34f, 380f, 68f);
                GUI.DrawTexture(badge, LabStyle.TexShade);
                GUI.Label(new Rect(badge.x + 10f, badge.y + 4f, badge.width - 20f, 30f), "this fill is heavy (about " + (long)EstTries(_spec) + " tries a pass): the landscapes wait", _center);
                if (GUI.Button(new Rect(badge.x + 90f, badge.y + 34f, 200f, 28f), new GUIContent("REFRESH NOW", "make the eight landscapes anyway (it may take a few seconds)"), LabStyle.BtnPri))
                {
                    // REFRESH NOW forces the run and unpauses. It sets `_editAt` to -100, well
                    // before any realtime clock value.
                    _forceRefresh = true;
                    _paused = false;
                    _editAt = -100f;
                    LabGui.Relayout();
                }
            }
            GUI.Label(new Rect(vr.x + 12f, vr.yMax - 24f, vr.width - 24f, 20f),
                "click a landscape for the big view (orbit it, change the time of day, edit the theme and watch it redraw) -- OPEN puts it in HABITAT to finish by hand", LabStyle.Small);
        }

        void DrawCell(int i, Rect r, float capH)
        {
            Slot s = _slots[i];
            bool selected = i == _sel;
            // The 2-px frame turns teal for the selected slot.
            GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), selected ? _texTeal : LabStyle.TexLine);
            if (s.Thumb != null)
            {
                GUI.DrawTexture(r, s.Thumb, ScaleMode.StretchToFill, false);
                DrawMapInset(r, s.Map, 0.34f);      // mini map
            }
            else
            {
                GUI.DrawTexture(r, LabStyle.TexDeep);
                // Without a thumbnail the cell shows the error, else a note for the phase: 0
                // waiting, 1 checking, any higher phase drawing.
                string msg = s.Error.Length > 0 ? s.Error : (s.Phase == 0 ? "waiting ..." : (s.Phase == 1 ? "checking ..." : "drawing ..."));
                GUI.Label(new Rect(r.x + 8f, r.y, r.width - 16f, r.height), msg, _center);
            }
            // A stale thumbnail, or one drawn at another time of day, is dimmed.
            bool otherStop = s.Phase == 3 && s.Error.Length == 0 && s.DrawnStop >= 0 && s.DrawnStop != StopOf(_tod);
            if ((s.Stale || otherStop) && s.Thumb != null) GUI.DrawTexture(r, _texDim);
            if (s.Verdict.Length > 0)
            {
                Rect chip = new Rect(r.x + 6f, r.y + 6f, 48f, 18f);
                GUI.DrawTexture(chip, ChipTex(s.Verdict));
                GUI.Label(chip, s.Verdict, _chip);
            }
            string tip = s.Verdict.Length > 0 ? s.Tip + "\n(click: the big view)" : "click: the big view";
            // An invisible button over the whole cell carries the tooltip and opens the big view.
            // The OPEN button sits in the caption row below the cell, which is why the caption is
            // 62 px narrower.
            if (GUI.Button(r, new GUIContent("", tip), GUIStyle.none)) { PickLandscape(i); LabGui.Relayout(); }
            GUI.Label(new Rect(r.x, r.yMax + 3f, r.width - 62f, capH - 3f),
                "#" + (i + 1) + "   " + (s.Info.Length > 0 ? s.Info : "...") + "\nseed " + s.Seed.Substring(0, 8), LabStyle.Small);
            // OPEN is disabled until the slot has a layout. GUI.enabled is put back afterwards, so
            // later controls are not greyed and stay off under a sheet.
            bool en = GUI.enabled;
            GUI.enabled = en && s.Layout != null;
            if (GUI.Button(new Rect(r.xMax - 58f, r.yMax + 5f, 58f, 20f), new GUIContent("OPEN", "open this landscape in the HABITAT station, to finish it by hand"), LabStyle.BtnTiny))
            {
                // OPEN also selects the slot, so the tool bar's OPEN then names the same
                // landscape.
                _sel = i;
                OpenInHabitat(i);
                LabGui.Relayout();
            }
            GUI.enabled = en;
        }


        // ---------------------------------------------------------------- tool bar (fixed under the viewport)

        internal void DrawTool(Rect r)
        {
            // Lays out two rows: first the theme, undo, seed and slot picks; then view, time of
            // day, camera, hand-off and progress.
            EnsureStyles();
            GUILayout.BeginArea(new Rect(r.x + 8f, r.y + 4f, r.width - 16f, r.height - 6f));
            if (!_loaded || _spec == null)
            {
                GUILayout.Label(_failed ? "THEME: " + _contentWhy : "THEME: loading the vale kits ...", _failed ? LabStyle.StatusWarn : LabStyle.Small);
                GUILayout.EndArea();
                return;
            }
            var ev = Event.current;
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(ThemeTitle(), _origin), _head, GUILayout.Width(250f), GUILayout.Height(26f));
            bool en = GUI.enabled;
            // UNDO and REDO are greyed when they have nothing to do; the saved `en` is put back
            // afterwards.
            GUI.enabled = en && CanUndo;
            if (GUILayout.Button(new GUIContent("UNDO " + _undo.Count, "ctrl Z -- up to " + UndoDepth + " steps"), LabStyle.Btn, GUILayout.Width(66f), GUILayout.Height(26f))) { Undo(); LabGui.Relayout(); }
            GUI.enabled = en && CanRedo;
            if (GUILayout.Button(new GUIContent("REDO", "ctrl Y / ctrl shift Z"), LabStyle.Btn, GUILayout.Width(56f), GUILayout.Height(26f))) { Redo(); LabGui.Relayout(); }
            GUI.enabled = en;
            GUILayout.Space(10f);
            GUILayout.Label(new GUIContent("SEED", "the BASE seed: the eight landscapes are seeds 'seed-0' .. 'seed-7' (hashed). Type one (Enter applies it at once), or REROLL."), LabStyle.Small, GUILayout.Width(34f), GUILayout.Height(26f));
            GUI.SetNextControlName("th.seed");
            string nseed = GUILayout.TextField(_seedEdit, 40, LabStyle.Field, GUILayout.Width(124f), GUILayout.Height(24f));
            // Each keystroke updates the draft and stamps the time it last changed.
            if (nseed != _seedEdit) { _seedEdit = nseed; _seedAt = Time.realtimeSinceStartup; }
            // Enter in the seed field applies the seed at once, clears the stamp, drops focus and
            // uses the event, so no later control also sees the Enter.
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter) && GUI.GetNameOfFocusedControl() == "th.seed") { _seedAt = -10f; SetBaseSeed(_seedEdit, true); GUIUtility.keyboardControl = 0; ev.Use(); }
            if (GUILayout.Button(new GUIContent("REROLL", "eight new landscapes: a new random base seed"), LabStyle.Btn, GUILayout.Width(66f), GUILayout.Height(26f))) Reroll();
            GUILayout.Space(8f);
            // --- eight thumbnail buttons: how they came out (green / amber / red), click = the big view ---
            for (int i = 0; i < Landscapes; i++)
            {
                Slot s = _slots[i];
                Color prev = GUI.contentColor;
                // The slot number is tinted by verdict, and dim while there is none.
                GUI.contentColor = s.Verdict == "FAIL" ? LabStyle.Red : (s.Verdict == "WARN" ? LabStyle.Amber : (s.Verdict == "PASS" ? LabStyle.Green : LabStyle.Dim));
                if (LabGui.Pick(_big == i, new GUIContent((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), "landscape #" + (i + 1) + (s.Verdict.Length > 0 ? ": " + s.Verdict + ", " + s.Info : "") + " -- the big view"), GUILayout.Width(28f), GUILayout.Height(26f)))
                {
                    // The colour is restored before PickLandscape and again after the button, so
                    // it is back to normal on both paths.
                    GUI.contentColor = prev;
                    PickLandscape(i);
                    LabGui.Relayout();
                }
                GUI.contentColor = prev;
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // SHEET leaves the big view only when it is open; clicking it on the sheet does
            // nothing.
            if (LabGui.Pick(_big < 0, new GUIContent("SHEET", "all eight landscapes at once (Esc in the big view)"), GUILayout.Width(64f), GUILayout.Height(24f))) { if (_big >= 0) { ExitBig(); LabGui.Relayout(); } }
            GUILayout.Space(6f);
            GUILayout.Label(new GUIContent("TIME " + StopNames[StopOf(_tod)], "the time of day of the landscapes: night / golden / day. The sheet shows the nearest of the three; the big view blends live."), LabStyle.Small, GUILayout.Width(86f), GUILayout.Height(24f));
            for (int i = 0; i < 3; i++)
                if (LabGui.Pick(StopOf(_tod) == i, new GUIContent(i == 0 ? "N" : (i == 1 ? "G" : "D"), StopNames[i]), GUILayout.Width(26f), GUILayout.Height(24f))) SetTod(StopTod(i));
            float nt = GUILayout.HorizontalSlider((float)_tod, 0f, 1f, LabStyle.Slider, LabStyle.Thumb, GUILayout.Width(110f));
            // SetTod runs only on a real move, so it does not write the preference on every GUI
            // pass.
            if (Mathf.Abs(nt - (float)_tod) > 0.0001f) SetTod(nt);
            GUILayout.Space(8f);
            // FRAME and NEAR are enabled only in the big view, where the orbit camera is in use.
            GUI.enabled = en && _big >= 0;
            if (GUILayout.Button(new GUIContent("FRAME", "F: the thumbnails' camera (the gate's projection)"), LabStyle.Btn, GUILayout.Width(60f), GUILayout.Height(24f))) FrameProj();
            if (GUILayout.Button(new GUIContent("NEAR", "the gate's near-front camera: down on the pad from the front"), LabStyle.Btn, GUILayout.Width(56f), GUILayout.Height(24f))) FrameNear();
            // OPEN is enabled only once the selected slot has a layout.
            GUI.enabled = en && _slots[_sel].Layout != null;
            GUILayout.Space(8f);
            if (GUILayout.Button(new GUIContent("OPEN #" + (_sel + 1) + " IN HABITAT", "hand landscape #" + (_sel + 1) + " to the HABITAT station: finish it by hand, then PUBLISH it there as an authored deed"), LabStyle.BtnPri, GUILayout.Width(150f), GUILayout.Height(24f)))
            {
                OpenInHabitat(_sel);
                LabGui.Relayout();
            }
            GUI.enabled = en;
            GUILayout.Space(8f);
            GUILayout.Label(Progress(), LabStyle.Small, GUILayout.Height(24f));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }


        // ---------------------------------------------------------------- the control panel

        internal void DrawPanel(Rect pr)
        {
            EnsureStyles();
            // Without a loaded spec the panel shows only the load error or the loading note.
            if (!_loaded || _spec == null)
            {
                GUI.Label(new Rect(pr.x + 14f, pr.y + 14f, pr.width - 28f, 120f), _failed ? _contentWhy : "loading the vale kits ...", LabStyle.Status);
                return;
            }
            // Help line + dock at the bottom; tabs under the header.
            GUILayout.BeginArea(new Rect(pr.x + 10f, pr.y + 8f, pr.width - 18f, pr.height - 16f - 58f));
            DrawHeader();
            GUILayout.BeginHorizontal();
            for (int i = 0; i < TABS.Length; i++)
                if (GUILayout.Button(TABS[i], _tab == i ? LabStyle.TabOn : LabStyle.Tab, GUILayout.Height(26f)))
                {
                    // Leave the tab and whatever value you typed there is forgotten.
                    _tab = i;
                    _scroll = Vector2.zero;
                    LabGui.ForgetEdits();
                    LabGui.Relayout();
                }
            GUILayout.EndHorizontal();
            _scroll = GUILayout.BeginScrollView(_scroll, false, true);
            // Tabs 0..6 each map to one drawer; any other index draws an empty page.
            switch (_tab)
            {
                case 0: DrawFile(); break;
                case 1: DrawLook(); break;
                case 2: DrawWorld(); break;
                case 3: DrawLand(); break;
                case 4: DrawFill(); break;
                case 5: DrawCheck(); break;
                case 6: DrawPublish(); break;
            }
            GUILayout.Space(10f);
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // Dock: the tooltip's plain words.
            const float dockH = 58f;
            Rect hr = new Rect(pr.x + 10f, pr.yMax - dockH - 4f, pr.width - 20f, dockH);
            LabStyle.Fill(hr, LabStyle.TexDeep);
            // GUI.tooltip holds the tip of the hovered control drawn earlier in this pass, so the
            // dock must be drawn after the panel to show it.
            string tip = GUI.tooltip;
            GUI.Label(new Rect(hr.x + 8f, hr.y + 5f, hr.width - 16f, hr.height - 8f),
                string.IsNullOrEmpty(tip) ? "point at any control for what it does in plain words.   amber label = away from the theme as opened / saved; d = back to it   (a built-in theme is read-only: the first edit makes a working copy)" : tip,
                LabStyle.Help);
        }
    }
}

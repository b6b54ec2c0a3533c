/*
 * Draws the IMGUI editor for a sound theme in three parts: a top strip of audition controls, a
 * middle pane of collapsible key, instrument and spec groups, and a right panel for saving,
 * loading, baking and editing the selected recipe. The entry draws call Styles and EnsureTheme
 * first, and the three top-level ones rebuild cached label text only on Repaint while _textDirty
 * is set. Every committed edit ends in ThemeTouched. Descriptor-driven knobs all pass through
 * DrawFd, which compares a working object against a default object. Destructive actions share one
 * _confirm key and _confirmUntil deadline, so arming one disarms any other.
 */
using System;
using Buddies.Scan;
using Buddies.Scan.Theme;
using UnityEngine;

namespace Buddies.Lab
{
    // The sound theme tool: edit the instruments (waveform + FM math per voice) and the
    // per-event recipes (note, gestures, level) live, listen, SAVE / LOAD a named theme,
    // reset recipes to the code's, and BAKE THEME (the one deliberate step that rewrites
    // the game's sound preset, behind a second click).
    internal sealed partial class LabSound
    {
        // The theme tool's top strip: the selection, the volume and the audition buttons.
        internal void DrawThemeTool(Rect r)
        {
            Styles();
            EnsureTheme();
            // Cached label strings are rebuilt at most once per frame, on the Repaint event,
            // rather than on every IMGUI event that runs this method.
            if (_textDirty) { if (Event.current.type == EventType.Repaint) RefreshThemeTexts(); }
            GUILayout.BeginArea(new Rect(r.x + 10, r.y + 5, r.width - 20, r.height - 8));
            GUILayout.BeginHorizontal();
            GUILayout.Label(G_SELECTED, LabStyle.Head, GUILayout.Width(86));
            GUILayout.Label(_selTitle, LabStyle.Value, GUILayout.Width(520), GUILayout.Height(RowH));
            GUILayout.FlexibleSpace();
            DrawModeSwitch();
            GUILayout.Space(10);
            GUILayout.Label(G_VOL, LabStyle.Small, GUILayout.Width(50));
            float v = Sfx.Volume;
            float nv = GUILayout.HorizontalSlider(v, 0f, 1f, LabStyle.Slider, LabStyle.Thumb,
                GUILayout.Width(90));
            // Sfx.Volume is written only when the slider really moved, so an idle slider does not
            // reassign the volume on every event.
            if (Mathf.Abs(nv - v) > 0.0001f) Sfx.Volume = nv;
            // The percentage shows the value read before this event's change, rounded; for example
            // 0.456 shows as 46%.
            GUILayout.Label(Mathf.RoundToInt(v * 100) + "%", LabStyle.Value, GUILayout.Width(40));
            GUILayout.EndHorizontal();
            GUILayout.Space(3);
            GUILayout.BeginHorizontal();
            Recipe cur = CurRecipe();
            // GUI.enabled is saved, then PLAY, variant, step, PLAY ALL and PLAY SHIPPED are
            // disabled when no recipe is selected. It is restored before REEL, so REEL and STOP
            // stay clickable.
            bool en = GUI.enabled; GUI.enabled = en && cur != null;
            if (GUILayout.Button(T_TPLAY, LabStyle.BtnPri,
                GUILayout.Width(70), GUILayout.Height(26))) ThemePlay();
            if (cur != null && cur.Variants > 1)
            {
                GUILayout.Space(6);
                GUILayout.Label(T_VARIANT, LabStyle.Head, GUILayout.Width(64));
                // At most three variant buttons are offered even when the recipe has more
                // variants; indices start at 1.
                for (int v2 = 1; v2 <= cur.Variants && v2 <= 3; v2++)
                    if (LabGui.Pick(_plVar == v2, N_TXT[v2],
                        GUILayout.Width(28), GUILayout.Height(26))) _plVar = v2;
            }
            if (cur != null && cur.Steps > 0)
            {
                GUILayout.Space(6);
                GUILayout.Label(T_STEP, LabStyle.Head, GUILayout.Width(40));
                // top is the highest step index offered, Steps - 1 capped at MaxG; for example
                // Steps = 5 with a larger MaxG gives 0..4.
                int top = Math.Min(cur.Steps - 1, MaxG);
                if (GUILayout.Button("-", LabStyle.Btn, GUILayout.Width(26), GUILayout.Height(26)))
                    _plStep = Math.Max(0, Math.Min(top, _plStep) - 1);
                // The shown step is clamped for display only; _plStep itself is not written back
                // here.
                GUILayout.Label(N_TXT[Math.Max(0, Math.Min(top, _plStep))], LabStyle.Value,
                    GUILayout.Width(LibRowH));
                if (GUILayout.Button("+", LabStyle.Btn, GUILayout.Width(26), GUILayout.Height(26)))
                    _plStep = Math.Min(top, _plStep + 1);
                GUILayout.Label(OF_TXT[top], LabStyle.Small, GUILayout.Width(40));
            }
            GUILayout.Space(6);
            if (GUILayout.Button(T_TALL, LabStyle.Btn, GUILayout.Width(84), GUILayout.Height(26)))
                ThemePlayAll();
            if (GUILayout.Button(T_TSHIP, LabStyle.Btn, GUILayout.Width(112), GUILayout.Height(26)))
                ThemePlayShipped();
            GUI.enabled = en;
            if (GUILayout.Button(T_TREEL, LabStyle.Btn, GUILayout.Width(62), GUILayout.Height(26)))
                ThemeReel();
            if (GUILayout.Button(T_TSTOP, LabStyle.Btn, GUILayout.Width(62), GUILayout.Height(26)))
                ThemeStopAudition();
            GUILayout.Space(10);
            // A non-empty bake note takes the slot ahead of the audition info.
            GUILayout.Label(_bakeNote.Length > 0 ? _bakeNote : _audInfo, LabStyle.Small,
                GUILayout.MinWidth(120), GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        // One theme control: ints go through LabGui.Int, floats through LabGui.Float
        // (kept to six decimals). Returns true on a committed change.
        private bool DrawFd<T>(Fd<T> d, T obj, T def, int ki)
        {
            // ki selects which of the descriptor's control keys to use, so one descriptor list can
            // drive several objects without key clashes.
            string key = d.Keys[ki];
            if (d.IsInt)
            {
                // The int path rounds both the current and the default value to the nearest
                // integer. Min and Max are truncated to int bounds.
                int val = (int)Math.Round(d.Get(obj));
                if (LabGui.Int(key, d.Gc, ref val, (int)d.Min, (int)d.Max,
                    (int)Math.Round(d.Get(def)), LabelW))
                { d.Set(obj, val); return true; }
                return false;
            }
            else
            {
                float val = (float)d.Get(obj);
                if (LabGui.Float(key, d.Gc, ref val, d.Min, d.Max, (float)d.Get(def), LabelW))
                { d.Set(obj, Math.Round(val, 6)); return true; }
                return false;
            }
        }

        // One collapsible group heading; returns whether the group is open.
        private bool GroupHead(int gi)
        {
            // A click flips the open flag and asks for a relayout, because the group's controls
            // appear or vanish.
            if (GUILayout.Button(_thOpen[gi] ? G_OPEN[gi] : G_SHUT[gi], LabStyle.Group,
                GUILayout.Height(26), GUILayout.ExpandWidth(true)))
            { _thOpen[gi] = !_thOpen[gi]; LabGui.Relayout(); }
            return _thOpen[gi];
        }

        // ---------- THEME PANE (the whole middle column) ----------
        private void DrawThemePane(Rect r)
        {
            Styles();
            EnsureTheme();
            if (_textDirty) { if (Event.current.type == EventType.Repaint) RefreshThemeTexts(); }
            LabStyle.Fill(r, LabStyle.TexPanel);
            GUILayout.BeginArea(new Rect(r.x + 8, r.y + 6, r.width - 16, r.height - 10));
            GUILayout.BeginHorizontal();
            GUILayout.Label(T_THEMEHEAD, LabStyle.Head, GUILayout.Width(100));
            GUILayout.Label(T_START, LabStyle.Small, GUILayout.Width(66));
            // One pick button is drawn per base id. The one whose id equals _thStartId shows as
            // selected, and clicks go through the confirm rule in RequestBase.
            for (int b = 0; b < BASE_IDS.Length; b++)
                if (LabGui.Pick(_thStartId == BASE_IDS[b], T_BASE[b],
                    GUILayout.Height(LibRowH), GUILayout.ExpandWidth(true)))
                    RequestBase(BASE_IDS[b]);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(T_CLIPID, LabStyle.Label, GUILayout.Width(LabelW));
            // Naming the field lets code elsewhere identify its keyboard focus.
            GUI.SetNextControlName("sound-themeid");
            string idt = GUILayout.TextField(_th.Id, LabStyle.Field,
                GUILayout.Width(110), GUILayout.Height(LibRowH));
            if (idt != _th.Id)
            {
                // Typed text is passed through FilterId. Only a change that survives filtering
                // updates the id and marks the theme touched, so a rejected keystroke leaves
                // everything as it was.
                string cl = FilterId(idt);
                if (cl != _th.Id) { _th.Id = cl; ThemeTouched(); }
            }
            GUILayout.Label(_clipHint, LabStyle.Small, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            GUILayout.Space(2);
            // The vertical scrollbar is always shown, so the width does not jump when groups open.
            _thScroll = GUILayout.BeginScrollView(_thScroll, false, true);
            // Group heading indices run 0 to 6. 0 is the key, 1 and 2 are the Tone and Accent
            // instruments (control-key index 0 and 1), and 3 to 6 show spec groups 1 to 4.
            DrawGroupKey();
            DrawGroupPatch(1, _th.Tone, _thStart.Tone, 0);
            DrawGroupPatch(2, _th.Accent, _thStart.Accent, 1);
            DrawGroupSpec(3, 1);
            DrawGroupSpec(4, 2);
            DrawGroupSpec(5, 3);
            DrawGroupSpec(6, 4);
            GUILayout.Space(10);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        // A base click erases edits made to the current base's build, so while such
        // edits exist it takes a second click within a few seconds; otherwise it passes.
        private void RequestBase(string id)
        {
            // The confirm key carries the base id, so arming one base and then clicking another
            // only re-arms instead of switching.
            string key = "thbase:" + id;
            // The switch happens at once when this base was clicked again before the deadline, or
            // when the working theme does not differ from its start.
            if ((_confirm == key && Time.unscaledTime < _confirmUntil)
                || !ThemeDiffers(_th, _thStart))
            {
                _confirm = null;
                ThemePickBase(id);
                return;
            }
            // Otherwise the click only arms this base for four seconds and explains what a second
            // click will do.
            _confirm = key; _confirmUntil = Time.unscaledTime + 4f;
            _app.Say("the theme sliders have changes of yours -- click " + id.ToUpperInvariant()
                + " again to replace them (the recipes stay)", true);
        }

        // The key group: root, the five scale steps (with a button back to the start),
        // and the spec knobs of group 0.
        private void DrawGroupKey()
        {
            if (!GroupHead(0)) return;
            GUILayout.Label(_keyText, LabStyle.Value);
            int root = _th.Root;
            // Root is limited to 36..84, with the start theme's root as the default.
            if (LabGui.Int("thm:root", T_ROOT, ref root, 36, 84, _thStart.Root, LabelW))
            { _th.Root = root; ThemeTouched(); }
            GUILayout.BeginHorizontal();
            bool dev = false;
            // dev is true when any of the five scale steps differs from the start. It tints the
            // label and enables the reset button.
            for (int k = 0; k < 5; k++) if (_th.Scale[k] != _thStart.Scale[k]) dev = true;
            GUILayout.Label(T_SCALE, dev ? LabStyle.LabelOn : LabStyle.Label,
                GUILayout.Width(LabelW));
            for (int k = 0; k < 5; k++)
            {
                // The slider's float is rounded and clamped to 0..11; for example a drag to 4.6
                // stores 5.
                int cur = Mathf.Clamp(Mathf.RoundToInt(GUILayout.HorizontalSlider(_th.Scale[k],
                    0, 11, LabStyle.Slider, LabStyle.Thumb, GUILayout.MinWidth(28),
                    GUILayout.ExpandWidth(true))), 0, 11);
                GUILayout.Label(N_TXT[cur], LabStyle.Value, GUILayout.Width(LibRowH));
                if (cur != _th.Scale[k]) { _th.Scale[k] = cur; ThemeTouched(); }
            }
            // Button is evaluated before dev, so the control is drawn in every pass, but its click
            // resets the five steps only when something deviates.
            if (GUILayout.Button(T_SCALED, dev ? LabStyle.BtnTiny : LabStyle.BtnTinyOff,
                GUILayout.Width(20), GUILayout.Height(18)) && dev)
            { for (int k = 0; k < 5; k++) _th.Scale[k] = _thStart.Scale[k]; ThemeTouched(); }
            GUILayout.EndHorizontal();
            // Group-0 spec knobs follow the scale row, edited against the start theme.
            for (int di = 0; di < SpecDefs.Length; di++)
                if (SpecDefs[di].Group == 0 && DrawFd(SpecDefs[di], _th, _thStart, 0))
                    ThemeTouched();
        }

        // One instrument: the waveform picker, an FM note when FM is on, and its
        // visible knobs.
        private void DrawGroupPatch(int gi, ThemePatch p, ThemePatch def, int ki)
        {
            if (!GroupHead(gi)) return;
            GUILayout.BeginHorizontal();
            GUILayout.Label(T_WAVE, p.Wave != def.Wave ? LabStyle.LabelOn : LabStyle.Label,
                GUILayout.Width(LabelW));
            // Four waveform choices, indexed 0 to 3. The label turns amber when the choice differs
            // from the default instrument.
            for (int w = 0; w < 4; w++)
                if (LabGui.Pick(p.Wave == w, WAVE_TXT[w],
                    GUILayout.Height(20), GUILayout.ExpandWidth(true)))
                { p.Wave = w; ThemeTouched(); }
            GUILayout.EndHorizontal();
            // A blank label is drawn when FM is off, which keeps the row height the same either
            // way.
            GUILayout.Label(p.FmIndex > 0 ? FM_ON : " ", LabStyle.Small);
            // Hidden descriptors are skipped. The rest draw against the default instrument with
            // this instrument's key index.
            for (int di = 0; di < PatchDefs.Length; di++)
                if (!PatchDefs[di].Hidden && DrawFd(PatchDefs[di], p, def, ki))
                    ThemeTouched();
        }

        /// <summary>
        /// Draws the spec knobs whose Group equals group under heading gi, always against the start
        /// theme with key index 0.
        /// </summary>
        private void DrawGroupSpec(int gi, int group)
        {
            if (!GroupHead(gi)) return;
            for (int di = 0; di < SpecDefs.Length; di++)
                if (SpecDefs[di].Group == group && DrawFd(SpecDefs[di], _th, _thStart, 0))
                    ThemeTouched();
        }

        // The right pane: the header (save, load, bake), the selected recipe, and a
        // pinned help band at the bottom.
        internal void DrawThemePanel(Rect pr)
        {
            Styles();
            EnsureTheme();
            Event ev = Event.current;
            // Ctrl or Cmd+Z is consumed only when no control has keyboard focus, so text fields
            // keep their own undo. The theme itself only explains the ways back.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Z
                && (ev.control || ev.command) && GUIUtility.keyboardControl == 0)
            { ev.Use(); _app.Say("THEME has no undo: a d button goes back to the start, RECIPE TO CODE resets a recipe, LOAD brings a saved theme back (the autosave keeps your last work)", false); }
            // Space plays the selected recipe under the same no-focus rule.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Space
                && GUIUtility.keyboardControl == 0) { ev.Use(); ThemePlay(); }
            if (_textDirty) { if (Event.current.type == EventType.Repaint) RefreshThemeTexts(); }
            // The area stops 64 px plus margins above the bottom, leaving room for the pinned help
            // band.
            GUILayout.BeginArea(new Rect(pr.x + 10, pr.y + 8, pr.width - 18,
                pr.height - 16 - 64));
            DrawThemeHeader();
            _scroll = GUILayout.BeginScrollView(_scroll, false, true);
            DrawRecipe();
            GUILayout.Space(10);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            // Pinned footer: shows the hovered control's tooltip, or the general help.
            Rect band = new Rect(pr.x + 10, pr.yMax - 64 - 4, pr.width - 20, 64);
            LabStyle.Fill(band, LabStyle.TexDeep);
            // The band is drawn after the area, so GUI.tooltip already holds the tooltip of any
            // hovered control drawn above.
            string ttp = GUI.tooltip;
            GUI.Label(new Rect(band.x + 8, band.y + 5,
                band.width - 16, band.height - 8), string.IsNullOrEmpty(ttp)
                ? "point at any slider for what it does.   amber label = away from its start (d = back to it).   Space = play.   PLAY hears the working theme; PLAY SHIPPED hears the game's clip.   BAKE THEME changes the game."
                : ttp,
                LabStyle.Help);
        }

        private void DrawThemeHeader()
        {
            // The edited-count text is rebuilt only on Repaint and only when the count changed;
            // for example 3 gives "3 recipes edited".
            if (_edCount != _edShown && Event.current.type == EventType.Repaint)
            {
                _edShown = _edCount;
                _edText = _edCount == 0 ? "every recipe = the code's"
                    : _edCount == 1 ? "1 recipe edited" : _edCount + " recipes edited";
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("SOUND THEME", LabStyle.Title, GUILayout.Width(160));
            GUILayout.Label("one set of instruments, one key, one room -- every sound of the game",
                LabStyle.Small, GUILayout.Height(28));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(_gcWork, LabStyle.Value, GUILayout.ExpandWidth(false));
            GUILayout.Label(_thDirty ? T_UNSAVED : T_NOTDIRTY,
                _thDirty ? LabStyle.LabelOn : LabStyle.Small, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            GUILayout.Label(_edText, LabStyle.Small, GUILayout.ExpandWidth(false));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(T_SAVE, LabStyle.BtnPri, GUILayout.Width(62), GUILayout.Height(26)))
            {
                // SAVE uses the current theme name when there is one (passing true), else the
                // trimmed typed name (passing false), else it asks for a name.
                if (_thName.Length > 0) ThemeSave(_thName, true);
                else if (_thSaveName.Trim().Length > 0) ThemeSave(_thSaveName.Trim(), false);
                else _app.Say("type a name in the box, then SAVE AS", true);
                LabGui.Relayout();
            }
            GUI.SetNextControlName("sound-themename");
            _thSaveName = GUILayout.TextField(_thSaveName, LabStyle.Field,
                GUILayout.MinWidth(90), GUILayout.ExpandWidth(true), GUILayout.Height(RowH));
            if (GUILayout.Button(T_SAVEAS, LabStyle.Btn, GUILayout.Width(80), GUILayout.Height(26)))
            {
                if (_thSaveName.Trim().Length == 0) _app.Say("type a name in the box first", true);
                else ThemeSave(_thSaveName.Trim(), false);
                LabGui.Relayout();
            }
            if (GUILayout.Button(T_LOAD, _thFilesOpen ? LabStyle.BtnOn : LabStyle.Btn,
                GUILayout.Width(66), GUILayout.Height(26)))
            {
                // Opening the list rescans the saved files; closing it does not.
                _thFilesOpen = !_thFilesOpen;
                if (_thFilesOpen) RefreshThemeFiles();
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();
            if (_thFilesOpen)
            {
                if (_thFiles.Count == 0)
                    GUILayout.Label("no saved theme yet: SAVE AS a name first", LabStyle.Help);
                else
                {
                    _thFilesScroll = GUILayout.BeginScrollView(_thFilesScroll, false, true,
                        GUILayout.Height(Mathf.Min(7, _thFiles.Count) * 24 + 6));
                    for (int fi = 0; fi < _thFiles.Count; fi++)
                    {
                        // A row is armed only while its own key is the pending confirm and the
                        // deadline has not passed.
                        bool armed = _confirm == _thFileKeys[fi]
                            && Time.unscaledTime < _confirmUntil;
                        if (GUILayout.Button(armed
                            ? "CLICK AGAIN TO LOAD (your unsaved edits are replaced)    "
                                + _thFiles[fi]
                            : _thFileLines[fi], armed ? LabStyle.BtnWarn : LabStyle.Row,
                            GUILayout.Height(LibRowH)))
                        {
                            // With unsaved edits, the first click only arms that row for four
                            // seconds. A clean theme, or an armed row, loads at once.
                            if (_thDirty && !armed)
                            { _confirm = _thFileKeys[fi]; _confirmUntil = Time.unscaledTime + 4f; }
                            else
                            {
                                // The file name is taken before the list closes and the load runs.
                                string pick = _thFiles[fi];
                                _confirm = null; _thFilesOpen = false;
                                ThemeLoadFile(pick);
                                LabGui.Relayout();
                            }
                        }
                    }
                    GUILayout.EndScrollView();
                }
            }
            // The restore band shows only while restore text is pending, with RESTORE and DISCARD
            // as the two ways out.
            if (_thRestoreText != null)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("found " + _thRestoreNote, LabStyle.LabelOn,
                    GUILayout.ExpandWidth(true));
                if (GUILayout.Button(T_RESTORE, LabStyle.BtnPri, GUILayout.Width(82)))
                { ThemeRestore(); LabGui.Relayout(); }
                if (GUILayout.Button(T_DISCARD, LabStyle.Btn, GUILayout.Width(80)))
                { ThemeDropRestore(); LabGui.Relayout(); }
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(T_BAKENAME, LabStyle.Head, GUILayout.Width(66));
            GUI.SetNextControlName("sound-bakename");
            _bakeName = GUILayout.TextField(_bakeName, LabStyle.Field, GUILayout.MinWidth(90),
                GUILayout.ExpandWidth(true), GUILayout.Height(RowH));
            // The bake confirm uses its own fixed key and a five-second window.
            bool bc = _confirm == "thbake" && Time.unscaledTime < _confirmUntil;
            bool ben = GUI.enabled;
            // BAKE is disabled while either _bake or _ship is set.
            GUI.enabled = ben && _bake == null && _ship == null;
            if (GUILayout.Button(bc ? T_BAKE2 : T_BAKE, bc ? LabStyle.BtnWarn : LabStyle.BtnPri,
                GUILayout.Width(bc ? 230 : 110), GUILayout.Height(26)))
            {
                // A null bake name is treated as empty before trimming.
                string bn = (_bakeName ?? "").Trim();
                // The armed click bakes directly. BakeBlock was checked on the click that armed
                // it.
                if (bc)
                {
                    _confirm = null;
                    BakeTheme();
                }
                else
                {
                    // BakeBlock returns a reason string to refuse, or null to allow arming with a
                    // warning.
                    string why = BakeBlock(bn, _th.Id);
                    if (why != null) _app.Say("BAKE THEME REFUSED: " + why, MsgKind.Refused);
                    else
                    {
                        _confirm = "thbake"; _confirmUntil = Time.unscaledTime + 5f;
                        _app.Say("BAKE THEME '" + bn + "' (clip id '" + _th.Id
                            + "') will REWRITE the game's sound preset -- click again to bake",
                            MsgKind.Warn);
                    }
                }
                LabGui.Relayout();
            }
            GUI.enabled = ben;
            GUILayout.EndHorizontal();
            GUILayout.Space(4);
        }

        // ---------- the recipe panel (bottom right) ----------
        private void DrawRecipe()
        {
            GUILayout.Label(_selTitle, LabStyle.Head);
            // Beds return early with an explanation, because the theme does not render them.
            if (_selKind == KindBed)
            {
                GUILayout.Label("A bed is looped RECORDED ambience (the vale's day, night, wind, rain, water, fireflies): it keeps its real clips; the theme does not render it. Switch to EVENTS to edit a bed.", LabStyle.Help);
                return;
            }
            Recipe rc = CurRecipe();
            if (rc == null)
            {
                GUILayout.Label("this id has no theme recipe (it is not an event of the game's catalogue) -- pick an event in the list", LabStyle.Help);
                return;
            }
            Recipe code = CodeRecipe(rc.Id);
            // A recipe counts as edited only when a code recipe exists for its id and differs from
            // it.
            bool dev = code != null && RecipeDiffers(rc, code);
            GUILayout.Label(dev ? "edited: differs from the code's recipe" : "= the code's recipe",
                dev ? LabStyle.LabelOn : LabStyle.Small);
            GUILayout.Label(_recInfo, LabStyle.Small);
            // Without a code recipe, each control's default is its own current value.
            Recipe def = code ?? rc;
            for (int di = 0; di < RecipeDefs.Length; di++)
            {
                Fd<Recipe> d = RecipeDefs[di];
                if (!d.Hidden && DrawFd(d, rc, def, 0))
                {
                    ThemeTouched();
                    // Int fields can change Variants or Steps, so the audition variant and step
                    // are clamped again. For example, Variants dropping from 3 to 2 moves _plVar 3
                    // to 2, and Steps 0 forces step 0.
                    if (d.IsInt)
                    {
                        if (rc.Variants > 1) _plVar = Math.Max(1, Math.Min(rc.Variants, _plVar));
                        else _plVar = 1;
                        _plStep = rc.Steps > 0 ? Math.Max(0, Math.Min(rc.Steps - 1, _plStep)) : 0;
                        LabGui.Relayout();
                    }
                }
            }
            bool en = GUI.enabled;
            // RECIPE TO CODE is clickable only when the recipe differs from the code's.
            GUI.enabled = en && dev;
            if (GUILayout.Button(T_RTC, LabStyle.Btn, GUILayout.Height(RowH))) RecipeToCode(rc);
            GUI.enabled = en;
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            // The heading is chosen by the gesture count, capped at MaxG.
            GUILayout.Label(GESTS_HEAD[Math.Min(MaxG, rc.G.Length)], LabStyle.Head,
                GUILayout.ExpandWidth(true));
            // ADD is disabled once the recipe holds MaxG gestures; only the first MaxG are drawn.
            bool addable = rc.G.Length < MaxG;
            GUI.enabled = en && addable;
            if (GUILayout.Button(T_ADDG, LabStyle.Btn, GUILayout.Width(110), GUILayout.Height(RowH)))
                AddGesture(rc);
            GUI.enabled = en;
            GUILayout.EndHorizontal();
            for (int i = 0; i < rc.G.Length && i < MaxG; i++) DrawGesture(rc, code, i);
            GUILayout.Space(10);
            // ALL RECIPES TO CODE resets every recipe, so it takes a second click.
            bool ac = _confirm == "thallcode" && Time.unscaledTime < _confirmUntil;
            if (GUILayout.Button(ac ? "CLICK AGAIN: EVERY RECIPE TO THE CODE'S"
                : "ALL RECIPES TO CODE", ac ? LabStyle.BtnWarn : LabStyle.Btn,
                GUILayout.Height(RowH)))
            {
                if (ac) { _confirm = null; AllRecipesToCode(); }
                else { _confirm = "thallcode"; _confirmUntil = Time.unscaledTime + 4f; }
            }
        }

        private void AddGesture(Recipe rc)
        {
            // The guard repeats the button's limit, so no call grows the array past MaxG.
            if (rc.G.Length >= MaxG) return;
            Gesture[] nw = new Gesture[rc.G.Length + 1];
            Array.Copy(rc.G, nw, rc.G.Length);
            // The new gesture is appended at the end, with role 0, start 0, duration 80, degree 0
            // and octave 1, and is opened for editing.
            nw[nw.Length - 1] = new Gesture { Role = 0, At = 0, Dur = 80, Degree = 0, Octave = 1 };
            rc.G = nw;
            _gOpen[nw.Length - 1] = true;
            ThemeTouched();
            LabGui.Relayout();
        }

        private void RemoveGesture(Recipe rc, int i)
        {
            // Removal is refused when only one gesture is left, so this method never empties a
            // recipe.
            if (rc.G.Length <= 1) return;
            Gesture[] nw = new Gesture[rc.G.Length - 1];
            int w = 0;
            // The copy skips index i and keeps the others in order.
            for (int k = 0; k < rc.G.Length; k++) if (k != i) nw[w++] = rc.G[k];
            rc.G = nw;
            // Open flags above i shift down by one, so each remaining gesture keeps its own
            // expanded state.
            for (int k = i; k < 11; k++) _gOpen[k] = _gOpen[k + 1];
            // LabGui.ForgetEdits runs before the change is signalled, because the controls after
            // index i now show different gestures.
            LabGui.ForgetEdits();
            ThemeTouched();
            LabGui.Relayout();
        }
    }
}

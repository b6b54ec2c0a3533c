/*
 * Draws the sound station's immediate-mode GUI: the workshop panel that edits the selected event
 * or bed of the shared tune, and the library shelf that auditions clips and adds them to the tune.
 * DrawPanel is the entry point each GUI pass: it handles the undo and play keys first, then lays
 * out the header, the event or bed editor and a tooltip strip. Every slider or button that changes
 * an event calls Edited (or EditedBed for a bed), and structural changes also ask LabGui.Relayout.
 * Fields such as _confirm, _libViewDirty and _addLayer carry state between passes, so a click can
 * take effect on a later pass.
 */
using System;
using System.Collections.Generic;
using Buddies.Cards;
using Buddies.Shell;
using UnityEngine;
using Tune = Buddies.Scan.SoundTune;

namespace Buddies.Lab
{
    // The lab's SOUND station: the tune every cue resolves through, heard live.
    // An event is its classic recipe plus up to six layers of clips of its own,
    // every number a slider. The library shelf lists clips to audition and ADD
    // to the selected layer (or bed).
    //
    //   Space play   UNDO or ctrl+z undo   d back to the default
    //   SAVE keeps the TUNE in the working sound preset
    //
    // Nothing replaces the game's own sounds until a tune is BAKED into the
    // build (FILES & BUILD > SHIP IT): with nothing baked the game plays its
    // classic sounds.
    internal sealed partial class LabSound : IPresetHost
    {
        // ---- a setting cycled through a list ----------------------------

        // "TONE:  <  sine  >" as a cycle row: what < / > do to idx. True when
        // the value changed.
        private bool Cycler(float x, float y, float w, GUIContent head,
                            List<string> vals, ref int idx)
        {
            // The head label is drawn before the empty check, so an empty list still shows its
            // caption but offers no buttons and never reports a change.
            GUI.Label(new Rect(x, y, 56f, RowH), head, LabStyle.Head);
            int n = vals.Count;
            if (n == 0) return false;
            // An index left past the end, for example after the list shrank, falls back to entry 0
            // silently; this alone does not count as a change.
            if (idx >= n) idx = 0;
            bool ch = false;
            // Stepping wraps both ways: with 5 values, < from 0 gives (0-1+5)%5 = 4, and > from 4
            // gives 0.
            if (GUI.Button(new Rect(x + 58f, y, RowH, RowH), "<", LabStyle.Btn))
            { idx = (idx - 1 + n) % n; ch = true; }
            // The middle button shows the current value and jumps back to entry 0, which is drawn
            // in the plain style while every other entry is highlighted, so entry 0 is the neutral
            // choice.
            if (GUI.Button(new Rect(x + 84f, y, Mathf.Max(20f, w - 84f - 26f), RowH),
                           vals[idx], idx == 0 ? LabStyle.Btn : LabStyle.BtnOn))
            { idx = 0; ch = true; }
            if (GUI.Button(new Rect(x + w - RowH, y, RowH, RowH), ">", LabStyle.Btn))
            { idx = (idx + 1) % n; ch = true; }
            return ch;
        }

        // ---- the library shelf feeding the selected event ----------------

        private void DrawLibrary(Rect r)
        {
            LabStyle.Fill(r, LabStyle.TexPanel);
            float x = r.x + 8f, w = r.width - 16f, y = r.y + 6f;
            GUI.Label(new Rect(x, y, 90f, RowH), G_LIB, LabStyle.Head);
            GUI.Label(new Rect(x + 92f, y, Mathf.Max(10f, w - 92f - 176f), RowH),
                      _libHead, LabStyle.Small);
            if (GUI.Button(new Rect(x + w - 172f, y, 84f, RowH), G_FOLDER, LabStyle.Btn))
                OpenLibraryFolder();
            if (GUI.Button(new Rect(x + w - 84f, y, 84f, RowH), G_REFRESH, LabStyle.Btn))
                _libReload = true;
            y += 30f;

            // The reload waits for a Layout event, so the Layout and Repaint passes of one frame
            // draw the same rows and IMGUI's control count stays consistent.
            if (_libReload && Event.current.type == EventType.Layout)
            {
                _libReload = false;
                LoadLibrary(true);
                RebuildLibView();
            }
            // While _libWhy holds a message, that message is all the shelf shows, and the search,
            // cycles and list are skipped.
            if (_libWhy != null)
            {
                GUI.Label(new Rect(x, y, w, Mathf.Max(20f, r.yMax - y - 4f)),
                          _libWhy, LabStyle.Help);
                return;
            }

            // the picks
            GUI.Label(new Rect(x, y, 46f, RowH), G_FIND, LabStyle.Head);
            GUI.SetNextControlName("sound-libfind");
            string fi = GUI.TextField(new Rect(x + 48f, y, w - 48f, RowH), _libFind, LabStyle.Field);
            // A changed search marks the filtered view for rebuilding and scrolls back to the top,
            // so the old offset is not applied to a shorter list.
            if (fi != _libFind)
            { _libFind = fi; _libViewDirty = true; _libScroll = Vector2.zero; }
            y += 28f;
            float half = w * 0.64f;
            if (Cycler(x, y, half, G_SLOT, _slots, ref _slotIdx))
            { _libViewDirty = true; _libScroll = Vector2.zero; }
            if (GUI.Button(new Rect(x + half + 4f, y, w - half - 4f, RowH), G_THISEVENT,
                           LabStyle.Btn))
            {
                // Looks for the selected event's id among the slots; only a match past entry 0
                // counts, and anything else, including a selected bed, gets a spoken hint instead.
                int at = _selKind == KindEvent ? _slots.IndexOf(_selId) : -1;
                if (at > 0)
                { _slotIdx = at; _libViewDirty = true; _libScroll = Vector2.zero; }
                else
                    _app.Say("no library clip was proposed for '" + _selId
                             + "' -- pick a SLOT or FIND by name", true);
            }
            y += 28f;
            if (Cycler(x, y, w, G_CAT, _cats, ref _catIdx))
            { _libViewDirty = true; _libScroll = Vector2.zero; }
            y += 30f;

            // the shelf's draw list, scrolling, clicked to AUDITION, ADD per row
            Rect list = new Rect(r.x + 4f, y, r.width - 8f,
                                 Mathf.Max(30f, r.yMax - y - 46f - 6f));
            // The content is 18 pixels narrower than the list, leaving space for the vertical
            // scrollbar.
            float vw = list.width - 18f;
            _libScroll = GUI.BeginScrollView(list, _libScroll,
                                             new Rect(0f, 0f, vw, _libView.Count * LibRowH));
            // Only rows that can be visible, plus one row of margin on each side, are drawn. For
            // example, scrolled exactly 10 rows down, first is 9, and last is the row at the
            // bottom edge plus one, clamped to the view's end.
            int first = Mathf.Max(0, (int)(_libScroll.y / LibRowH) - 1);
            int last = Mathf.Min(_libView.Count - 1,
                                 (int)((_libScroll.y + list.height) / LibRowH) + 1);
            int addAt = -1;
            for (int i = first; i <= last; i++)
            {
                int ci = _libView[i];
                // The view holds indices into _lib; an index past the library's end stops the loop
                // instead of reading out of range.
                if (ci >= _lib.Count) break;
                LibClip c = _lib[ci];
                float ry = i * LibRowH;
                // Clicking a row selects it and plays the clip with zero gain, pitch and pan
                // offsets.
                if (GUI.Button(new Rect(0f, ry, vw - 52f, 21f), c.Id,
                               _libSel == ci ? LabStyle.RowOn : LabStyle.Row))
                { _libSel = ci; AuditionClip(c.Id, 0f, 0f, 0f); }
                // The description column starts at 45% of the width, but no further than 220
                // pixels, and ends 56 pixels short of the right edge so it stays clear of the ADD
                // button.
                GUI.Label(new Rect(Mathf.Min(220f, vw * 0.45f), ry,
                                   Mathf.Max(10f, vw - Mathf.Min(220f, vw * 0.45f) - 56f), 21f),
                          c.Line, LabStyle.LabelDim);
                // ADD only records the clicked clip's index here.
                if (GUI.Button(new Rect(vw - 48f, ry, 46f, 21f), G_ADD, LabStyle.BtnPri))
                    addAt = ci;
            }
            GUI.EndScrollView();
            GUI.Label(new Rect(x, list.yMax + 3f, w, 46f),
                      _libSel >= 0 && _libSel < _lib.Count ? _lib[_libSel].Detail
                      : "click a clip to hear it;  ADD puts it in the layer (or bed) selected at the right",
                      LabStyle.Small);
            // The recorded ADD is applied once, after the row loop and the scroll view have ended,
            // and the index is checked against _lib again first.
            if (addAt >= 0 && addAt < _lib.Count) AddFromLibrary(_lib[addAt]);
        }

        // ---- the workshop panel (right of the index) ------------------

        internal void DrawPanel(Rect pr)
        {
            // Music and theme modes hand the whole panel to their own drawers and skip the key
            // handling below.
            Styles();
            if (_mode == ModeMusic) { DrawMusicPanel(pr); return; }
            if (_mode == ModeTheme) { DrawThemePanel(pr); return; }

            EventType et = Event.current.type;
            // Ctrl+Z (or Cmd+Z) and Space act only when no control holds keyboard focus, so they
            // don't take keys meant for a text field. Each one consumes the event so nothing else
            // reacts to it.
            if (et == EventType.KeyDown && Event.current.keyCode == KeyCode.Z &&
                (Event.current.control || Event.current.command) &&
                GUIUtility.keyboardControl == 0)
            { Event.current.Use(); Undo(); }
            else if (et == EventType.KeyDown && Event.current.keyCode == KeyCode.Space &&
                     GUIUtility.keyboardControl == 0)
            { Event.current.Use(); Play(false); }
            else if ((et == EventType.MouseDown && pr.Contains(Event.current.mousePosition)) ||
                     et == EventType.KeyDown)
                BeginEdit();

            // The area is 64 pixels shorter than the panel, which keeps the bottom free for the
            // hint strip drawn after it.
            GUILayout.BeginArea(new Rect(pr.x + 10f, pr.y + 8f, pr.width - 18f, pr.height - 16f - 64f));
            DrawHeader();
            _scroll = GUILayout.BeginScrollView(_scroll, false, true);
            if (_selKind == KindEvent) DrawEvent();
            else if (_selKind == KindBed) DrawBed();
            else GUILayout.Label("pick an event or a bed in the list at the left", LabStyle.Help);
            GUILayout.Space(10f);
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            Rect hint = new Rect(pr.x + 10f, pr.yMax - 64f - 4f, pr.width - 20f, 64f);
            LabStyle.Fill(hint, LabStyle.TexDeep);
            // GUI.tooltip holds the tooltip of the control under the pointer, as set by controls
            // drawn earlier in this pass. That is why the strip is drawn last, and why it shows
            // the general help when nothing is hovered.
            string tip = GUI.tooltip;
            GUI.Label(new Rect(hint.x + 8f, hint.y + 5f, hint.width - 16f, hint.height - 8f),
                      string.IsNullOrEmpty(tip) ? "point at any slider for what it does.   amber label = away from its default (d = back to it).   Space = play.   ctrl+z = undo.   an event not in the tune plays its classic recipe; its first edit adds it."
                      : tip, LabStyle.Help);
        }

        // ---- header: which sound, bake state, save, undo, reset ---------

        private void DrawHeader()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("SOUND", LabStyle.Title, GUILayout.Width(90f));
            GUILayout.Label("layered sounds on seven buses -- every number a slider, heard live", LabStyle.Small,
                            GUILayout.Height(28f));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(_workingName.Length > 0
                                ? "working: '" + _workingName + "'" : "working: (not saved yet)",
                                "the working sound preset SAVE writes to (PRESETS lists them all)"),
                            LabStyle.Value, GUILayout.ExpandWidth(false));
            GUILayout.Space(8f);
            // Only the first matching state is shown: a bake problem, then nothing baked, then a
            // difference from the baked tune, then equal to it.
            if (BakedSt.Problem != null)
                GUILayout.Label(new GUIContent("baked: PROBLEM", BakedSt.Label), LabStyle.LabelOn,
                                GUILayout.ExpandWidth(false));
            else if (!BakedSt.Ok)
                GUILayout.Label(new GUIContent("nothing baked: the game plays its classic sounds",
                                BakedSt.Label + " -- SAVE AS a name, then BAKE it (the bar, or FILES & BUILD > SHIP IT)"),
                                LabStyle.LabelOn, GUILayout.ExpandWidth(false));
            else if (_dirtyBaked)
                GUILayout.Label(new GUIContent("changed vs BAKED", "differs from what the next APK ships (" + BakedSt.Label + ")"), LabStyle.LabelOn, GUILayout.ExpandWidth(false));
            else
                GUILayout.Label(new GUIContent("= BAKED", "equals what the next APK ships (" + BakedSt.Label + ")"), _stGreen, GUILayout.ExpandWidth(false));
            if (_dirtyWorking)
            {
                GUILayout.Space(8f);
                GUILayout.Label(new GUIContent("unsaved", "changes not in the working preset file yet -- SAVE keeps them"), LabStyle.LabelOn, GUILayout.ExpandWidth(false));
            }
            GUILayout.FlexibleSpace();
            GUILayout.Label(Tune.Events.Count.ToString() + " events, " +
                            Tune.Beds.Count.ToString() + " beds", LabStyle.Small,
                            GUILayout.ExpandWidth(false));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("SAVE", _workingName.Length > 0
                                     ? "write the tune into '" + _workingName + "'" : "type a name, then SAVE AS"), LabStyle.BtnPri,
                                 GUILayout.Width(62f), GUILayout.Height(26f)))
            {
                // SAVE writes to the working preset when one is named. Without one it falls back
                // to the name typed in the box, and only complains when the box is blank after
                // trimming.
                if (_workingName.Length > 0) _app.Presets.Save(this, _workingName);
                else if (_saveName.Trim().Length > 0) _app.Presets.Save(this, _saveName);
                else _app.Say("type a name in the box, then SAVE AS", true);
                LabGui.Relayout();
            }
            GUI.SetNextControlName("sound-savename");
            _saveName = GUILayout.TextField(_saveName, LabStyle.Field,
                                            GUILayout.MinWidth(100f), GUILayout.ExpandWidth(true),
                                            GUILayout.Height(RowH));
            if (GUILayout.Button(new GUIContent("SAVE AS", "save the tune as a NEW working sound preset (a-z, 0-9, '-'); the name goes inside the file"), LabStyle.Btn,
                                 GUILayout.Width(80f), GUILayout.Height(26f)))
            {
                if (_saveName.Trim().Length == 0) _app.Say("type a name in the box first", true);
                else _app.Presets.Save(this, _saveName);
                LabGui.Relayout();
            }
            // The UNDO button uses the dimmed style when there is nothing to undo, but it still
            // calls Undo when clicked.
            if (GUILayout.Button(new GUIContent("UNDO " + UndoCount.ToString(), "take back the last change (ctrl+z) -- 64 steps"),
                                 UndoCount > 0 ? LabStyle.Btn : LabStyle.BtnTinyOff,
                                 GUILayout.Width(74f), GUILayout.Height(26f)))
                Undo();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // All two-click buttons share _confirm. The first click arms one action for 4 seconds
            // of unscaled time, which keeps running even at time scale zero, and arming a
            // different action replaces it. For example, TUNE TO THE BAKED clicked at t=10 and
            // again at t=12 resets, while a second click at t=15 only re-arms.
            bool cb = _confirm == "baked" && Time.unscaledTime < _confirmUntil;
            bool ce = _confirm == "empty" && Time.unscaledTime < _confirmUntil;
            if (GUILayout.Button(new GUIContent(cb ? "CLICK AGAIN: TUNE TO THE BAKED" : "TUNE TO THE BAKED",
                                     "the whole tune back to what the game ships (read from disk) -- two clicks; UNDO brings your work back"),
                                 cb ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Height(RowH)))
            {
                if (cb) { _confirm = null; ResetTune(true); }
                else { _confirm = "baked"; _confirmUntil = Time.unscaledTime + 4f; }
            }
            if (GUILayout.Button(new GUIContent(ce ? "CLICK AGAIN: EMPTY TUNE" : "EMPTY TUNE (all classic)",
                                     "no events, no beds: every sound its classic recipe, as the game was before this station -- two clicks; UNDO brings your work back"),
                                 ce ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Height(RowH)))
            {
                if (ce) { _confirm = null; ResetTune(false); }
                else { _confirm = "empty"; _confirmUntil = Time.unscaledTime + 4f; }
            }
            GUILayout.EndHorizontal();

            // RestoreNote is read once into a local; a non-null value offers the RESTORE and
            // DISCARD row, and both actions relayout afterwards.
            string rn = RestoreNote;
            if (rn != null)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("found " + rn, LabStyle.LabelOn, GUILayout.ExpandWidth(true));
                if (GUILayout.Button("RESTORE", LabStyle.BtnPri, GUILayout.Width(82f)))
                { Restore(); LabGui.Relayout(); }
                if (GUILayout.Button("DISCARD", LabStyle.Btn, GUILayout.Width(80f)))
                { DropRestore(); LabGui.Relayout(); }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(4f);
        }

        // ---- the event editor: its merge into the recipe, its layers ----

        private void DrawEvent()
        {
            Buddies.Scan.SoundEvent ev = CurEvent();
            // The event counts as in the tune only when the tune's lookup returns this very
            // object, so an event that CurEvent built but that the tune does not hold shows as not
            // in the tune.
            bool inTune = Tune.Find(ev.Id) == ev;
            GUILayout.Label(_selTitle, LabStyle.Head);
            GUILayout.Label(inTune ? "in the tune"
                                : "not in the tune yet: it plays its classic recipe as today. Its first edit adds it (the recipe kept at 0 dB).",
                            inTune ? LabStyle.Small : LabStyle.Help);
            GUILayout.Label(G_BUS, LabStyle.Label);
            DrawBusChoice(ref ev.Bus, ev);
            DrawClassic(ev);
            // Each slider reports true only when its value changed, and only then is the event
            // passed to Edited.
            if (LabGui.Float(K_CLASSICGAIN, G_CLASSICGAIN, ref ev.ClassicGain, -60f, 12f, _defClassicGain, LabelW)) Edited(ev);
            if (LabGui.Float(K_GAIN, G_GAIN, ref ev.Gain, -60f, 12f, 0f, LabelW)) Edited(ev);
            if (LabGui.Float(K_RATION, G_RATION, ref ev.Ration, 0f, 1000f, 0f, LabelW)) Edited(ev);
            if (LabGui.Float(K_STREAKSTEP, G_STREAKSTEP, ref ev.StreakStep, -3f, 3f, 0f, LabelW)) Edited(ev);
            // The integer settings go through a local copy, and the event is written back and
            // marked edited only when the slider reports a change.
            int sm = ev.StreakMax;
            if (LabGui.Int(K_STREAKMAX, G_STREAKMAX, ref sm, 0, 24, 0, LabelW)) { ev.StreakMax = sm; Edited(ev); }
            if (LabGui.Float(K_STREAKWIN, G_STREAKWIN, ref ev.StreakWindow, 0f, 2000f, 0f, LabelW)) Edited(ev);
            if (LabGui.Float(K_DUCK, G_DUCK, ref ev.Duck, 0f, 1f, 0f, LabelW)) Edited(ev);
            if (LabGui.Float(K_DUCKHOLD, G_DUCKHOLD, ref ev.DuckHold, 0f, 3000f, 0f, LabelW)) Edited(ev);
            int pr = ev.Prio;
            if (LabGui.Int(K_PRIO, G_PRIO, ref pr, 0, 9, 1, LabelW)) { ev.Prio = pr; Edited(ev); }

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            // The heading is chosen by layer count, which the ADD LAYER guard keeps within 0 to 6.
            GUILayout.Label(LAYERS_HEAD[ev.Layers.Length], LabStyle.Head,
                            GUILayout.ExpandWidth(true));
            bool can = GUI.enabled;
            // The add button is disabled at six layers, and the previous GUI.enabled is restored
            // right after, so an outer disabled state still carries through.
            GUI.enabled = can && ev.Layers.Length < 6;
            if (GUILayout.Button(G_ADDLAYER, LabStyle.Btn,
                                 GUILayout.Width(100f), GUILayout.Height(RowH)))
            { AddLayer(ev); Edited(ev); LabGui.Relayout(); }
            GUI.enabled = can;
            GUILayout.EndHorizontal();
            if (ev.Layers.Length == 0)
                GUILayout.Label("no layer yet: the event is its classic recipe alone. ADD LAYER (or the library's ADD) makes one.", LabStyle.Help);
            for (int i = 0; i < ev.Layers.Length; i++) DrawLayer(ev, i);

            GUILayout.Space(10f);
            // The drop confirmation is keyed to this event's id, so an armed drop does not carry
            // over to another selected event.
            bool cd = _confirm == ("drop:" + ev.Id) && Time.unscaledTime < _confirmUntil;
            // Dropping is only possible for an event the tune actually holds.
            bool bOld = GUI.enabled; GUI.enabled = bOld && inTune;
            if (GUILayout.Button(new GUIContent(cd ? "CLICK AGAIN: DROP IT FROM THE TUNE"
                                     : "DROP FROM THE TUNE",
                                     "take this event out of the tune: it goes back to its classic recipe (or to silence, for a new moment). UNDO brings it back."),
                                 cd ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Height(RowH)))
            {
                if (cd)
                {
                    _confirm = null;
                    // The second click removes the event, calls Reindex on the tune, clears _ghost
                    // and calls Touched, and then relayouts. UNDO is the way back.
                    Tune.Events.Remove(ev);
                    Tune.Reindex();
                    _ghost = null;
                    Touched();
                    LabGui.Relayout();
                }
                else { _confirm = "drop:" + ev.Id; _confirmUntil = Time.unscaledTime + 4.0f; }
            }
            GUI.enabled = bOld;
        }

        // the shared bus list (event and bed): 4 + 3 rows of buttons
        private void DrawBusChoice(ref int bus, object owner)
        {
            // The click is collected in want and applied after the buttons are drawn. Buttons 0 to
            // 3 go on the first row and 4 to 6 on the second.
            int want = bus;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < 7; i++)
            {
                if (i == 4) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                if (LabGui.Pick(bus == i, BUS_GC[i], GUILayout.Height(LibRowH),
                                GUILayout.MinWidth(50f), GUILayout.ExpandWidth(true)))
                    want = i;
            }
            GUILayout.EndHorizontal();
            if (want != bus)
            {
                bus = want;
                // The owner's type decides which edit hook runs, so one bus picker serves both
                // events and beds; an owner of any other type gets the new bus but no hook.
                if (owner is Buddies.Scan.SoundEvent se) Edited(se);
                else if (owner is Buddies.Scan.SoundBed sb) EditedBed(sb);
            }
        }

        // the classic recipe: which game synthesizer the event merges into (none
        // makes the event silent bar its layers), via a cycle in the synth's
        // own name order
        private void DrawClassic(Buddies.Scan.SoundEvent ev)
        {
            string[] names = Buddies.Scan.SfxSynth.Names;
            // An empty Classic maps to -1, the (none) entry; a name that is not in the synth list
            // also gives -1.
            int cur = ev.Classic.Length == 0 ? -1 : System.Array.IndexOf(names, ev.Classic);
            int want = cur;
            GUILayout.BeginHorizontal();
            GUILayout.Label(G_CLASSIC, ev.Classic.Length > 0 ? LabStyle.Label
                                        : LabStyle.LabelDim, GUILayout.Width(LabelW));
            if (GUILayout.Button("<", LabStyle.Btn, GUILayout.Width(RowH), GUILayout.Height(20f)))
                want = cur < 0 ? names.Length - 1 : cur - 1;
            if (GUILayout.Button(ev.Classic.Length > 0 ? ev.Classic : "(none)",
                                 _classicOpen ? LabStyle.BtnOn : LabStyle.Btn,
                                 GUILayout.MinWidth(80f), GUILayout.ExpandWidth(true),
                                 GUILayout.Height(20f)))
            {
                _classicOpen = !_classicOpen;
                LabGui.Relayout();
            }
            if (GUILayout.Button(">", LabStyle.Btn, GUILayout.Width(RowH), GUILayout.Height(20f)))
                want = cur + 1 >= names.Length ? -1 : cur + 1;
            GUILayout.EndHorizontal();
            if (_classicOpen)
            {
                // The open grid starts at -1, so its first row holds (none) and the first four
                // names, and each row after holds five names. For example, 12 names give the rows
                // -1..3, 4..8 and 9..11.
                for (int start = -1; start < names.Length; start += 5)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(59f);
                    for (int n = start; n < Math.Min(names.Length, start + 5); n++)
                        if (LabGui.Pick(cur == n, n < 0 ? "(none)" : names[n],
                                        GUILayout.Height(20f), GUILayout.MinWidth(54f)))
                        { want = n; _classicOpen = false; }
                    GUILayout.EndHorizontal();
                }
                GUILayout.Space(3f);
            }
            if (want != cur)
            {
                ev.Classic = want < 0 ? "" : names[want];
                if (ev.Classic.Length > 0)
                {
                    // A newly picked synth whose gain sits at the slider floor of -60 dB is raised
                    // to 0 dB, so the choice can be heard. The synth is then prewarmed.
                    if (ev.ClassicGain <= -60f) ev.ClassicGain = 0f;
                    Buddies.Scan.Sfx.Prewarm(ev.Classic);
                }
                Edited(ev);
                LabGui.Relayout();
            }
        }

        // one layer: clips (with delete), then the layer's own sliders
        private void DrawLayer(Buddies.Scan.SoundEvent ev, int i)
        {
            Buddies.Scan.SoundLayer la = ev.Layers[i];
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            // Clicking a layer's header makes it the target that the library's ADD uses, and that
            // header is drawn in its highlighted form.
            if (GUILayout.Button(_addLayer == i ? LAYER_ON[i] : LAYER_OFF[i],
                                 LabStyle.Group, GUILayout.Height(26f), GUILayout.ExpandWidth(true)))
                _addLayer = i;
            // The clip-count caption is capped at MaxG, so CLIPS_TXT is never indexed past that
            // entry.
            GUILayout.Label(CLIPS_TXT[Math.Min(la.Clips.Length, MaxG)], LabStyle.Small,
                            GUILayout.Width(56f));
            if (GUILayout.Button(G_REMOVELAYER, LabStyle.Btn,
                                 GUILayout.Width(74f), GUILayout.Height(RowH)))
            {
                // Removing a layer is followed by Edited and a relayout, like the other structural
                // changes.
                RemoveLayer(ev, i);
                Edited(ev);
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();
            if (la.Clips.Length == 0)
                GUILayout.Label("      no clip: this layer is silent. Click a clip in the library at the left, then ADD.", LabStyle.Help);
            for (int c = 0; c < la.Clips.Length; c++)
            {
                string id = la.Clips[c];
                GUILayout.BeginHorizontal();
                GUILayout.Space(14f);
                // Auditioning a clip from a layer applies that layer's gain, pitch and pan, unlike
                // the library rows, which play it with zero offsets.
                if (GUILayout.Button(G_AUD, LabStyle.Btn, GUILayout.Width(44f), GUILayout.Height(20f)))
                    AuditionClip(id, la.Gain, la.Pitch, la.Pan);
                GUILayout.Label(id, LabStyle.Label, GUILayout.ExpandWidth(true));
                LibClip lc;
                // A clip id that is absent from the library's id map still shows, with a
                // placeholder instead of its description.
                GUILayout.Label(_libById.TryGetValue(id, out lc) ? lc.Line : "(not in the library)", LabStyle.LabelDim, GUILayout.Width(150f));
                if (GUILayout.Button("x", LabStyle.Btn,
                                     GUILayout.Width(26f), GUILayout.Height(20f)))
                { la.Clips = RemoveAt(la.Clips, c); Edited(ev); LabGui.Relayout(); }
                GUILayout.EndHorizontal();
            }
            // Each slider's key comes from LK, indexed by layer and by setting, so each of the six
            // layers keeps its own keys for all nine settings.
            if (LabGui.Float(LK[i, 0], G_LGAIN, ref la.Gain, -60f, 12f, 0f, LabelW)) Edited(ev);
            if (LabGui.Float(LK[i, 1], G_LGAINR, ref la.GainRand, 0f, 12f, 0f, LabelW)) Edited(ev);
            if (LabGui.Float(LK[i, 2], G_LPITCH, ref la.Pitch, -24f, RowH, 0f, LabelW)) Edited(ev);
            if (LabGui.Float(LK[i, 3], G_LPITCHR, ref la.PitchRand, 0f, 12f, 0f, LabelW)) Edited(ev);
            if (LabGui.Float(LK[i, 4], G_LDELAY, ref la.Delay, 0f, 2000f, 0f, LabelW)) Edited(ev);
            if (LabGui.Float(LK[i, 5], G_LSTART, ref la.Start, 0f, 5000f, 0f, LabelW)) Edited(ev);
            if (LabGui.Float(LK[i, 6], G_LPAN, ref la.Pan, -1f, 1f, 0f, LabelW)) Edited(ev);
            if (LabGui.Float(LK[i, 7], G_LPANR, ref la.PanRand, 0f, 1f, 0f, LabelW)) Edited(ev);
            // Chance runs from 0 to 1, and 1 is its default.
            if (LabGui.Float(LK[i, 8], G_LCHANCE, ref la.Chance, 0f, 1f, 1f, LabelW)) Edited(ev);
        }
    }
}

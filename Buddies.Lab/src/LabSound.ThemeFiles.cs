/*
 * Draws the editor for one ambient bed, and manages the THEME working state: a copy of a base
 * ThemeSpec plus copies of every code recipe, compared with their code models through Fd field
 * descriptors. Theme files are JSON built by ThemeText and read by ThemeApply. ThemeApply rebuilds
 * from a base theme and the code recipes, then overlays clamped values from the file. Saving,
 * loading, autosave and restore all go through these two methods. EnsureTheme must run before the
 * theme state is used, and most theme methods check _thReady. Edits raise _thDirty and _textDirty,
 * and RefreshThemeTexts rebuilds the cached header strings when _textDirty is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using Buddies.Body.Kit;
using Buddies.Cards;
using Buddies.Scan;
using Buddies.Scan.Theme;
using Buddies.Shell;

namespace Buddies.Lab
{
    internal sealed partial class LabSound : IPresetHost
    {
        // ---- The BEDS mode: the ambient loops --------------------------------

        /// <summary>The selected bed: its bus, gain, pitch, fade, clips and a hand-set audition level.</summary>
        private void DrawBed()
        {
            SoundBed b = CurBed();
            // The lookup must return this very object, not merely a bed with the same id, for the
            // bed to count as in the tune.
            bool inTune = Tune.FindBed(b.Id) == b; // false: not in the tune yet, its first edit adds it
            GUILayout.Label(_selTitle, LabStyle.Head);
            GUILayout.Label(inTune ? "in the tune" : "not in the tune yet: its first edit adds it. A bed with no clip is silent.",
                inTune ? LabStyle.Small : LabStyle.Help);
            GUILayout.Label("A bed is a looped ambience: the vale sets its LEVEL from the sky (0 .. 1) and it fades "
                + "toward it over FADE seconds. Clips are picked at random each time it starts.", LabStyle.Help);

            GUILayout.Label(G_BUS, LabStyle.Label);
            DrawBusChoice(ref b.Bus, b);
            // Only a slider that reports a change calls EditedBed, so drawing or auditioning a bed
            // never adds it to the tune by itself.
            if (LabGui.Float(K_BGAIN, G_BGAIN, ref b.Gain, -60f, 12f, -12f, LabelW)) EditedBed(b);
            if (LabGui.Float(K_BPITCH, G_BPITCH, ref b.Pitch, -12f, 12f, 0f, LabelW)) EditedBed(b);
            if (LabGui.Float(K_BFADE, G_BFADE, ref b.Fade, 0f, 10f, 2.5f, LabelW)) EditedBed(b);

            // ---- The clips: the bank's clips, in plain words (up to MaxG)
            GUILayout.Space(6f);
            GUILayout.Label("CLIPS   " + b.Clips.Length + " / " + MaxG, LabStyle.Head);
            if (b.Clips.Length == 0)
                GUILayout.Label("no clip: click one in the library at the left, then ADD.", LabStyle.Help);
            for (int i = 0; i < b.Clips.Length; i++)
            {
                string id = b.Clips[i];
                GUILayout.BeginHorizontal();
                GUILayout.Space(14f);
                if (GUILayout.Button(G_AUD, LabStyle.Btn, GUILayout.Width(44f), GUILayout.Height(20f)))
                    AuditionClip(id, b.Gain, b.Pitch, 0f);
                GUILayout.Label(id, LabStyle.Label, GUILayout.ExpandWidth(true));
                LibClip lc;
                // A clip id the library does not hold is still listed, marked as missing, so a bed
                // can keep ids whose clips have left the library.
                GUILayout.Label(_libById.TryGetValue(id, out lc) ? lc.Line : "(not in the library)",
                    LabStyle.LabelDim, GUILayout.Width(150f));
                if (GUILayout.Button("x", LabStyle.Btn, GUILayout.Width(26f), GUILayout.Height(20f)))
                {
                    // RemoveAt gives a new array that replaces b.Clips, so the loop bound reads
                    // the shorter length on its next pass; Relayout follows because the row count
                    // changed in the middle of the draw.
                    b.Clips = RemoveAt(b.Clips, i);
                    EditedBed(b);
                    LabGui.Relayout();
                }
                GUILayout.EndHorizontal();
            }

            // ---- Audition: pull the bed's level by hand and listen
            GUILayout.Space(6f);
            GUILayout.Label("AUDITION", LabStyle.Head);
            float lvl = BedLevelOf(b.Id);
            // Taken before the slider, so the "playing at" line depends on whether the bed was
            // sounding when this draw began.
            bool was = lvl > 0f;
            if (LabGui.Float(K_BLVL, G_BLVL, ref lvl, 0f, 1f, 0f, LabelW)) SetBedLevel(b.Id, lvl);
            // BedNow is the level the bed has reached so far, while lvl is the level set by hand;
            // the two differ while the fade is running.
            if (was) GUILayout.Label("playing at " + SoundBank.BedNow(b.Id).ToString("0.00", CultureInfo.InvariantCulture)
                + " of " + lvl.ToString("0.00", CultureInfo.InvariantCulture)
                + " (it fades in over the fade time)", LabStyle.Small);

            GUILayout.Space(10f);
            // Two-click confirm: the first click stores "dropbed:" plus the id and a deadline 4 s
            // ahead in unscaled time. A second click on the same bed before the deadline drops it,
            // and unscaled time keeps the window valid while game time is paused or scaled.
            bool ask = _confirm == "dropbed:" + b.Id && Time.unscaledTime < _confirmUntil;
            bool en = GUI.enabled;
            // The button is greyed out for a bed that is not in the tune; the earlier enabled
            // state is put back after it.
            GUI.enabled = en && inTune;
            if (GUILayout.Button(new GUIContent(ask ? "CLICK AGAIN: DROP IT FROM THE TUNE" : "DROP FROM THE TUNE",
                    "take this bed out of the tune: the vale plays nothing for it. UNDO brings it back."),
                    ask ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Height(RowH)))
            {
                if (ask)
                {
                    _confirm = null;
                    SetBedLevel(b.Id, 0f); // it must not keep sounding after it leaves the tune
                    // The bed leaves the list only after its level is zeroed; the tune is then
                    // reindexed, the ghost bed cleared, and Touched records the change.
                    Tune.Beds.Remove(b);
                    Tune.Reindex();
                    _ghostBed = null;
                    Touched();
                    LabGui.Relayout();
                }
                else { _confirm = "dropbed:" + b.Id; _confirmUntil = Time.unscaledTime + 4f; }
            }
            GUI.enabled = en;
        }

        // =====================================================================
        //  THEME mode (the whole game's sound) -- paths, text helpers, the
        //  working copy and its files
        // =====================================================================

        /// <summary>The theme files' folder: <c>themes/&lt;name&gt;.json</c> under the lab folder.</summary>
        private static string ThemesDir { get { return Path.Combine(LabPaths.Lab, "themes"); } }
        /// <summary>The theme bake tree, under the library root.</summary>
        private static string BakeRoot { get { return Path.Combine(LibraryRoot, "bake"); } }
        /// <summary>The unsaved theme work.</summary>
        private static string ThemeAutosavePath { get { return Path.Combine(LabPaths.Autosave, "sound-theme.json"); } }

        /// <summary>Fills the cached number, gesture-count and group-title texts.</summary>
        private static void FillTexts()
        {
            // Slot i holds the text of i, so drawing code looks number labels up instead of
            // formatting them. d runs up to MaxG inclusive, so GEST_TXT and GESTS_HEAD need MaxG +
            // 1 slots.
            for (int i = 0; i < N_TXT.Length; i++) N_TXT[i] = i.ToString(CultureInfo.InvariantCulture);
            for (int d = 0; d <= MaxG; d++)
            {
                // Exactly 1 takes the singular: 0 gives "0 gestures", 1 gives "1 gesture".
                GEST_TXT[d] = d + (d == 1 ? " gesture" : " gestures");
                GESTS_HEAD[d] = "GESTURES   " + d + " / " + MaxG;
            }
            for (int o = 0; o < OF_TXT.Length; o++) OF_TXT[o] = "of " + o;
            for (int g = 0; g < GROUP_TITLE.Length; g++)
            {
                // The "v" and ">" prefixes match the open and shut marks RefreshThemeTexts puts on
                // gesture headers.
                G_OPEN[g] = "v   " + GROUP_TITLE[g];
                G_SHUT[g] = ">   " + GROUP_TITLE[g];
            }
        }

        /// <summary>Copy every published field of an object (Fd-driven) to another.</summary>
        private static void CopyDefs<T>(Fd<T>[] defs, T src, T dst)
        {
            // Values pass through each descriptor's Get and Set as doubles; a field with no
            // descriptor is not copied.
            for (int i = 0; i < defs.Length; i++) defs[i].Set(dst, defs[i].Get(src));
        }

        /// <summary>Does any published field differ between the two objects?</summary>
        private static bool DiffDefs<T>(Fd<T>[] defs, T a, T b)
        {
            for (int i = 0; i < defs.Length; i++)
                if (Math.Abs(defs[i].Get(a) - defs[i].Get(b)) > 1e-9) return true;
            return false;
        }

        /// <summary>A field-copy of a theme (the Scale array too, so an edit cannot
        /// reach the codes' own scale).</summary>
        private static ThemeSpec CopyTheme(ThemeSpec s)
        {
            // Id, Name, Root and Scale have no descriptors and are copied by hand. Tone and Accent
            // are filled into the objects the new ThemeSpec already holds.
            ThemeSpec d = new ThemeSpec { Id = s.Id, Name = s.Name, Root = s.Root, Scale = (int[])s.Scale.Clone() };
            CopyDefs(SpecDefs, s, d);
            CopyDefs(PatchDefs, s.Tone, d.Tone);
            CopyDefs(PatchDefs, s.Accent, d.Accent);
            return d;
        }

        private static bool ThemeDiffers(ThemeSpec a, ThemeSpec b)
        {
            // Name is not compared, so a rename alone does not make two themes differ.
            if (a.Root != b.Root || a.Id != b.Id) return true;
            // Only the first five scale entries are compared, so both arrays must hold at least
            // five.
            for (int i = 0; i < 5; i++) if (a.Scale[i] != b.Scale[i]) return true;
            return DiffDefs(SpecDefs, a, b) || DiffDefs(PatchDefs, a.Tone, b.Tone) || DiffDefs(PatchDefs, a.Accent, b.Accent);
        }

        /// <summary>Is a working recipe any different from its code model?</summary>
        private static bool RecipeDiffers(Recipe a, Recipe b)
        {
            // The lengths are checked first so that the gesture loop can index b.G at every i of
            // a.G.
            if (a.G.Length != b.G.Length || DiffDefs(RecipeDefs, a, b)) return true;
            for (int i = 0; i < a.G.Length; i++) if (DiffDefs(GestDefs, a.G[i], b.G[i])) return true;
            return false;
        }

        /// <summary>The code model of a recipe id, or null.</summary>
        private static Recipe CodeRecipe(string id)
        {
            return ThemeRecipes.Get(id);
        }

        /// <summary>First entry into THEME mode.</summary>
        private void EnsureTheme()
        {
            if (_thReady) return;
            _thReady = true;
            FillTexts();
            // The starting base is "neon", the same fallback ThemeApply uses for an unknown base
            // id.
            _thStartId = "neon";
            _thStart = ThemeSpec.Get(_thStartId);
            _th = CopyTheme(_thStart);
            foreach (KeyValuePair<string, Recipe> kv in ThemeRecipes.All())
            {
                // Each code recipe is copied, so edits never reach the code models that
                // RecipeDiffers and ThemeStateOf compare against.
                Recipe c = kv.Value.Copy();
                _rcList.Add(c);
                _rc[c.Id] = c;
            }
            _thName = "";
            _thDirty = false;
            for (int g = 0; g < MaxG; g++) _gOpen[g] = g < 2; // the first two gestures start open
            // The file list is filled before the autosave check, which may leave a restore offer
            // in _thRestoreText.
            RefreshThemeFiles();
            CheckThemeAutosave();
            _textDirty = true;
        }

        /// <summary>The recipe the THEME selection points at (null: a theme row, or nothing).</summary>
        private Recipe CurRecipe()
        {
            // Only an event-kind selection maps to a recipe, and its _selId is used as the recipe
            // id.
            if (!_thReady || _selKind != KindEvent) return null;
            Recipe c;
            return _rc.TryGetValue(_selId, out c) ? c : null;
        }

        /// <summary>Selecting a recipe resets its preview and opens its first gestures.</summary>
        private void ThemeSelected()
        {
            if (!_thReady) return;
            // Uses the same open rule as EnsureTheme; the preview variant goes back to 1 and the
            // step to 0.
            for (int g = 0; g < MaxG; g++) _gOpen[g] = g < 2;
            _plVar = 1;
            _plStep = 0;
            _textDirty = true;
        }

        /// <summary>A THEME-side edit happened: dirty, autosave, refresh, fresh rows.</summary>
        private void ThemeTouched()
        {
            _thDirty = true;
            _textDirty = true;
            // The autosave deadline is 3 s after the latest edit, and each further edit pushes it
            // back again.
            _thAutosaveAt = Time.unscaledTime + 3f;
            _rowsDirty = true;
        }

        // ---- The mode switch ---------------------------------------------------

        private void SetMode(int m)
        {
            if (m == _mode) return;
            // Theme state is built before the switch, so the first THEME draw already has it. The
            // music tune is flushed only when leaving music mode.
            if (m == ModeTheme) EnsureTheme();
            if (_mode == ModeMusic) MusicFlushTune();
            _mode = m;
            _confirm = null;
            StopAudition();
            _rowsDirty = true;
            _rowsAt = 0f;
            _scroll = Vector2.zero;
            // Clearing the confirm key and stopping the audition keep a pending drop or a playing
            // clip from carrying over into the new mode.
            LabGui.ForgetEdits(); // each mode's width math re-measures on its first draw
            if (m == 2) MusicEnter();
            // The messages use the same numbering as the check above: 2 is music, 1 is theme,
            // anything else is events.
            _app.Say(m == 2 ? "SOUND > MUSIC: pick a pack at the left, PLAY the studio's render or PLAY CLASSIC (today's synth), tune it at the right, RENDER, then SHIP and BUILD" :
                (m == 1 ? "SOUND > THEME: the whole game's sound is one theme -- slide it at the middle, edit a recipe at the right, PLAY to hear it, SAVE / BAKE THEME when it sounds right" : "SOUND > EVENTS: the layered tune (the clips, the buses, the beds)"), false);
            LabGui.Relayout();
        }

        private void RefreshThemeTexts()
        {
            // Cleared first, so the early return for a non-recipe selection still counts as
            // refreshed.
            _textDirty = false;
            StringBuilder k = new StringBuilder();
            _thWorkText = _thName.Length > 0 ? "working: '" + _thName + "'" : "working: (not saved yet)";
            _gcWork.text = _thWorkText;
            // An empty theme id shows as "?" in the clip hint.
            _clipHint = "th-" + (_th.Id.Length > 0 ? _th.Id : "?") + "-tap ...";
            k.Append(NoteName(_th.Root)).Append("  =  ");
            // The key row is the root name, then one name per scale entry at root plus that
            // offset.
            for (int i = 0; i < _th.Scale.Length; i++) k.Append(i > 0 ? "  " : "").Append(NoteName(_th.Root + _th.Scale[i]));
            _keyText = k.ToString();
            Recipe r = CurRecipe();
            if (r == null) { _recInfo = ""; return; }
            // The bus is clamped into BUS_LOUD's range, so a bus of -1 reads as bus 0 and one past
            // the end reads as the last bus.
            int bus = Math.Max(0, Math.Min(ThemeSynth.BUS_LOUD.Length - 1, r.Bus));
            // The loudest figure is bus loudness plus recipe level: with a bus at -18 dB and level
            // 2.5, it shows -15.5 dB.
            _recInfo = "bus " + SoundBuses.LABELS[bus] + "  --  loudest 50 ms at "
                + (ThemeSynth.BUS_LOUD[bus] + r.Level).ToString("0.0", CultureInfo.InvariantCulture)
                + " dB (bus " + ThemeSynth.BUS_LOUD[bus].ToString("0", CultureInfo.InvariantCulture)
                + " dB + level " + r.Level.ToString("0.0", CultureInfo.InvariantCulture) + ")";
            // Headers are built only for the first MaxG gestures. The role is clamped to 0..4
            // before it indexes Role.NAMES.
            for (int g = 0; g < r.G.Length && g < MaxG; g++)
            {
                Gesture x = r.G[g];
                StringBuilder h = new StringBuilder();
                h.Append(_gOpen[g] ? "v   " : ">   ").Append("GESTURE ").Append(g + 1).Append("   ")
                    .Append(Role.NAMES[Math.Max(0, Math.Min(4, x.Role))]).Append("   at ")
                    .Append(x.At.ToString("0", CultureInfo.InvariantCulture)).Append(" ms   ")
                    .Append(x.Dur.ToString("0", CultureInfo.InvariantCulture)).Append(" ms   degree ").Append(x.Degree);
                // The octave shows only when it is nonzero, and the repeat only when it is above
                // 1.
                if (x.Octave != 0) h.Append("  oct ").Append(x.Octave);
                if (x.Rep > 1) h.Append("   x").Append(x.Rep);
                _gHead[g] = h.ToString();
            }
        }

        /// <summary>"C4" style name of a midi note (gestures and the key row).</summary>
        private static string NoteName(int midi)
        {
            // A negative note is treated as 0 so that the index and the octave stay non-negative.
            if (midi < 0) midi = 0;
            return NOTE_NAMES[midi % MaxG] + (midi / MaxG - 1).ToString(CultureInfo.InvariantCulture);
        }

        private int ThemeStateOf(string id, out string text)
        {
            Recipe r;
            // Returns 0 for no recipe or before theme setup, 1 for edited, and 2 otherwise, with
            // the matching text in text.
            if (!_thReady || !_rc.TryGetValue(id, out r)) { text = "NO RECIPE"; return 0; }
            Recipe code = CodeRecipe(id);
            // Every call that finds an edited recipe bumps _edCount. A recipe with no code model
            // never counts as edited.
            if (code != null && RecipeDiffers(r, code)) { _edCount++; text = "EDITED"; return 1; }
            // The index is capped at MaxG, the last slot FillTexts fills.
            text = GEST_TXT[Math.Min(MaxG, r.G.Length)];
            return 2;
        }

        // ---- The theme files on disk -------------------------------------------

        private void RefreshThemeFiles()
        {
            // The three lists are cleared before the try, so a missing folder or a listing failure
            // leaves them empty.
            _thFiles.Clear(); _thFileLines.Clear(); _thFileKeys.Clear();
            try
            {
                if (!Directory.Exists(ThemesDir)) return;
                string[] paths = Directory.GetFiles(ThemesDir, "*.json");
                // Sorted ordinally while ignoring case, so the list order does not depend on the
                // culture.
                Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
                foreach (string p in paths)
                {
                    string id = Path.GetFileNameWithoutExtension(p);
                    // Files whose names fail ValidName are left out of the list, though they stay
                    // on disk.
                    if (!PresetKit.ValidName(id)) continue;
                    _thFiles.Add(id);
                    // The id, key and line lists grow together and stay parallel by index.
                    _thFileKeys.Add("thload:" + id);
                    _thFileLines.Add(id + "      " + File.GetLastWriteTime(p).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                }
            }
            catch (Exception e) { Debug.LogWarning("[LAB] sound themes: cannot list " + LabText.Ascii(ThemesDir) + ": " + LabText.Ascii(e.Message)); }
        }

        private bool ThemeSave(string name, bool overwrite)
        {
            if (!PresetKit.ValidName(name)) { _app.Say("a theme name is a-z, 0-9 and '-' (1 to 48 characters, not starting with '-')", true); return false; }
            try
            {
                Directory.CreateDirectory(ThemesDir);
                string p = Path.Combine(ThemesDir, name + ".json");
                // Writes a .tmp first and copies it over the target, so a failed write throws
                // before the target is touched.
                string tmp = p + ".tmp";
                // The existence check comes before any write, so refusing to overwrite leaves the
                // disk unchanged.
                if (File.Exists(p) && !overwrite) { _app.Say("a theme '" + name + "' exists -- type another name (SAVE overwrites the working one)", true); return false; }
                File.WriteAllBytes(tmp, LabDisk.Utf8.GetBytes(ThemeText(name)));
                File.Copy(tmp, p, true);
                File.Delete(tmp);
                _thName = name;
                _thSaveName = "";
                _textDirty = true;
                _thDirty = false;
                // Once the work is saved, no autosave is pending, the autosave file is deleted
                // with any error ignored, and the restore offer is dropped.
                _thAutosaveAt = -1f;
                try { File.Delete(ThemeAutosavePath); } catch { }
                _thRestoreText = null;
                // Refreshed so that a newly created file shows in the list.
                RefreshThemeFiles();
                _app.Say("saved the theme '" + name + "' -> " + p, MsgKind.Done);
                return true;
            }
            catch (Exception e) { _app.Say("saving the theme failed: " + LabText.Ascii(e.Message), true); return false; }
        }

        private bool ThemeLoadFile(string name)
        {
            try
            {
                string p = Path.Combine(ThemesDir, name + ".json");
                if (!File.Exists(p)) { _app.Say("no theme file '" + name + "'", true); return false; }
                string err;
                // ThemeApply changes the working state only on success, so a bad file leaves the
                // current theme and recipes as they were.
                if (!ThemeApply(LabDisk.Decode(File.ReadAllBytes(p)), out err)) { _app.Say("'" + name + "' does not read as a sound theme: " + err, true); return false; }
                _thName = name;
                _thDirty = false;
                _thAutosaveAt = -1f;
                _confirm = null;
                _textDirty = true;
                // The edit state is forgotten because the loaded values replace whatever fields
                // were being edited.
                LabGui.ForgetEdits();
                _app.Say("loaded the theme '" + name + "' (" + _rcList.Count + " recipes)", MsgKind.Done);
                return true;
            }
            catch (Exception e) { _app.Say("loading the theme failed: " + LabText.Ascii(e.Message), true); return false; }
        }

        /// <summary>The exchange file (kind sound-theme): the working theme and every recipe.</summary>
        private string ThemeText(string name)
        {
            StringBuilder b = new StringBuilder(96 * 1024);
            CultureInfo iv = CultureInfo.InvariantCulture;
            // The base id is written so that ThemeApply can rebuild from the same base before
            // overlaying the file's values.
            b.Append("{\n \"kind\": \"sound-theme\", \"v\": 1, \"name\": \"").Append(JEsc(name))
                .Append("\", \"base\": \"").Append(JEsc(_thStartId)).Append("\",\n");
            // Id, name, root and scale are written by hand; every descriptor-driven field follows
            // through WriteDefs.
            b.Append(" \"theme\": {\"id\": \"").Append(JEsc(_th.Id)).Append("\", \"name\": \"").Append(JEsc(_th.Name))
                .Append("\", \"root\": ").Append(_th.Root.ToString(iv)).Append(", \"scale\": [");
            for (int i = 0; i < _th.Scale.Length; i++) b.Append(i > 0 ? ", " : "").Append(_th.Scale[i].ToString(iv));
            b.Append("],\n  ");
            WriteDefs(b, SpecDefs, _th);
            b.Append(",\n  \"tone\": {");
            WriteDefs(b, PatchDefs, _th.Tone);
            b.Append("},\n  \"accent\": {");
            WriteDefs(b, PatchDefs, _th.Accent);
            b.Append("}},\n \"recipes\": [");
            for (int i = 0; i < _rcList.Count; i++)
            {
                Recipe r = _rcList[i];
                // Recipes are written in _rcList order, with a comma before every entry but the
                // first.
                b.Append(i == 0 ? "\n  " : ",\n  ").Append("{\"id\": \"").Append(JEsc(r.Id)).Append("\", ");
                WriteDefs(b, RecipeDefs, r);
                b.Append(", \"g\": [");
                for (int g = 0; g < r.G.Length; g++)
                {
                    // Gestures are written one object per line inside the recipe's "g" array.
                    b.Append(g == 0 ? "\n    {" : ",\n    {");
                    WriteDefs(b, GestDefs, r.G[g]);
                    b.Append('}');
                }
                b.Append("]}");
            }
            b.Append("\n ]\n}\n");
            return b.ToString();
        }

        private static void WriteDefs<T>(StringBuilder sb, Fd<T>[] defs, T obj)
        {
            CultureInfo iv = CultureInfo.InvariantCulture;
            for (int i = 0; i < defs.Length; i++)
            {
                Fd<T> d = defs[i];
                // Integer fields are rounded, so 3.6 becomes 4. Other fields are rounded to 6
                // places with trailing zeros dropped: 0.1234567 becomes "0.123457" and 2.0 becomes
                // "2".
                double v = d.Get(obj);
                // The field name goes in as the descriptor holds it.
                sb.Append(i > 0 ? ", \"" : "\"").Append(d.Name).Append("\": ");
                if (d.IsInt) sb.Append(((int)Math.Round(v)).ToString(iv));
                else sb.Append(Math.Round(v, 6).ToString("0.######", iv));
            }
        }

        /// <summary>A clamped number of a theme document key, or the default.</summary>
        private static double Rd(Dictionary<string, object> o, string k, double def, double min, double max, bool isInt)
        {
            object v;
            double r = def;
            // Only a double is accepted, so a missing key, a string such as "60", NaN or infinity
            // all fall back to def.
            if (o != null && o.TryGetValue(k, out v) && v is double) { r = (double)v; if (double.IsNaN(r) || double.IsInfinity(r)) r = def; }
            if (isInt) r = Math.Round(r);
            // Rounding happens before clamping, and the default is clamped too: with range 36..84,
            // 59.6 becomes 60 and 90 becomes 84.
            return r < min ? min : (r > max ? max : r);
        }

        private static void ReadDefs<T>(Fd<T>[] defs, T obj, Dictionary<string, object> o)
        {
            for (int i = 0; i < defs.Length; i++)
            {
                Fd<T> d = defs[i];
                // The object's current value is the default, so a key the document lacks keeps the
                // base or code value already in place.
                d.Set(obj, Rd(o, d.Name, d.Get(obj), d.Min, d.Max, d.IsInt));
            }
        }

        private static Dictionary<string, object> Dict(Dictionary<string, object> o, string k)
        {
            object v;
            // A value of another type gives null; ReadDefs with a null dictionary then keeps every
            // current value.
            return o != null && o.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }

        private static List<object> Arr(Dictionary<string, object> o, string k)
        {
            object v;
            return o != null && o.TryGetValue(k, out v) ? v as List<object> : null;
        }

        /// <summary>An id filtered the way a path is asserted: a-z 0-9 only, up to MaxG.</summary>
        private static string FilterId(string s)
        {
            StringBuilder b = new StringBuilder();
            string f = s ?? "";
            for (int i = 0; i < f.Length; i++)
            {
                char c = char.ToLowerInvariant(f[i]);
                // Characters are lowered, only a-z and 0-9 are kept, and the result stops at MaxG
                // characters: "Neon-2" becomes "neon2".
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) { b.Append(c); if (b.Length >= MaxG) break; }
            }
            return b.ToString();
        }

        /// <summary>Is this a path-safe theme/recipe id?</summary>
        private static bool ValidThemeId(string s)
        {
            // An id is valid only if filtering leaves it unchanged, so "neon2" passes while "Neon"
            // and "neon-2" fail.
            return !string.IsNullOrEmpty(s) && s.Length <= MaxG && FilterId(s) == s;
        }

        /// <summary>Replaces the whole working theme state from a sound-theme
        /// exchange file text; the base theme first, then the recipes. Returns false,
        /// never throws.</summary>
        private bool ThemeApply(string text, out string why)
        {
            why = null;
            Dictionary<string, object> o;
            // Only a top-level JSON object is accepted; a parse error is caught and reported in
            // why.
            try { o = PresetKit.ReadJson(text) as Dictionary<string, object>; }
            catch (Exception e) { why = "not JSON (" + LabText.Ascii(e.Message) + ")"; return false; }
            if (o == null) { why = "not a JSON object"; return false; }
            if (Str(o, "kind") != "sound-theme") { why = "not a sound theme file (kind '" + LabText.Ascii(Str(o, "kind")) + "')"; return false; }
            string bid = Str(o, "base");
            // An unknown or missing base falls back to "neon".
            if (Array.IndexOf(BASE_IDS, bid) < 0) bid = "neon";
            ThemeSpec codeTh = ThemeSpec.Get(bid);
            // Starting from a copy of the base means any key the file lacks keeps the base value.
            ThemeSpec th = CopyTheme(codeTh);
            Dictionary<string, object> td = Dict(o, "theme");
            if (td != null)
            {
                string did = FilterId(Str(td, "id"));
                // The id is filtered, and an id that filters to nothing keeps the base id.
                if (did.Length > 0) th.Id = did;
                string dn = PresetKit.Ascii(Str(td, "name")).Trim();
                // The name is made ASCII, trimmed and cut to 24 characters; an empty result keeps
                // the base name.
                if (dn.Length > 0) th.Name = dn.Length > 24 ? dn.Substring(0, 24) : dn;
                th.Root = (int)Rd(td, "root", th.Root, 36, 84, true);
                List<object> sc = Arr(td, "scale");
                for (int i = 0; i < th.Scale.Length; i++)
                {
                    // The base fixes the scale length: extra file entries are ignored, missing
                    // ones keep the base value, and each is rounded and clamped to 0..11, so 12.4
                    // becomes 11.
                    if (sc != null && i < sc.Count && sc[i] is double)
                    { double nno = (double)sc[i]; if (!double.IsNaN(nno) && !double.IsInfinity(nno)) th.Scale[i] = (int)Math.Max(0.0, Math.Min(11.0, Math.Round(nno))); }
                }
                ReadDefs(SpecDefs, th, td);
                ReadDefs(PatchDefs, th.Tone, Dict(td, "tone"));
                ReadDefs(PatchDefs, th.Accent, Dict(td, "accent"));
            }
            List<Recipe> rcs = new List<Recipe>();
            Dictionary<string, Recipe> rc = new Dictionary<string, Recipe>(StringComparer.Ordinal);
            // Recipes restart from the code models, not the current working ones, so a recipe
            // absent from the file goes back to its code form.
            foreach (KeyValuePair<string, Recipe> kv in ThemeRecipes.All())
            {
                Recipe c = kv.Value.Copy();
                rcs.Add(c);
                rc[c.Id] = c;
            }
            List<object> rl = Arr(o, "recipes");
            if (rl != null)
                foreach (object re in rl)
                {
                    Dictionary<string, object> rr = re as Dictionary<string, object>;
                    Recipe cur;
                    // Entries that are not objects or whose id is not a code recipe are skipped,
                    // so a file cannot add recipes.
                    if (rr == null || !rc.TryGetValue(Str(rr, "id"), out cur)) continue;
                    ReadDefs(RecipeDefs, cur, rr);
                    List<object> gs = Arr(rr, "g");
                    // A recipe with no "g" array keeps its code gestures.
                    if (gs == null) continue;
                    List<Gesture> gg = new List<Gesture>();
                    foreach (object ge in gs)
                    {
                        // At most MaxG gestures are read, and later ones are ignored.
                        if (gg.Count >= MaxG) break;
                        Dictionary<string, object> g = ge as Dictionary<string, object>;
                        if (g == null) continue;
                        // Each gesture starts from a fresh Gesture, so a key it lacks keeps that
                        // type's own initial value.
                        Gesture gx = new Gesture();
                        ReadDefs(GestDefs, gx, g);
                        gg.Add(gx);
                    }
                    // A list that yields no gestures keeps the code gestures instead of leaving
                    // the recipe empty.
                    if (gg.Count > 0) cur.G = gg.ToArray();
                }
            // The working state is replaced only here, after all parsing, so the earlier false
            // returns leave it untouched.
            _th = th;
            _thStart = codeTh;
            _thStartId = bid;
            _rcList.Clear(); _rc.Clear();
            // The lists are rebuilt in code-recipe order, matching EnsureTheme.
            foreach (Recipe c in rcs) { _rcList.Add(c); _rc[c.Id] = c; }
            _textDirty = true;
            _rowsDirty = true;
            _rowsAt = 0f;
            return true;
        }

        private void ThemeAutosave(bool quitting)
        {
            // Writes only after setup and only with unsaved changes; the current name, possibly
            // empty, goes into the file.
            if (!_thReady || !_thDirty) return;
            try
            {
                Directory.CreateDirectory(LabPaths.Autosave);
                File.WriteAllBytes(ThemeAutosavePath, LabDisk.Utf8.GetBytes(ThemeText(_thName)));
            }
            catch (Exception e) { Debug.LogWarning("[LAB] sound theme autosave failed: " + LabText.Ascii(e.Message)); }
        }

        private void CheckThemeAutosave()
        {
            try
            {
                if (!File.Exists(ThemeAutosavePath)) return;
                string text = LabDisk.Decode(File.ReadAllBytes(ThemeAutosavePath));
                Dictionary<string, object> o = PresetKit.ReadJson(text) as Dictionary<string, object>;
                // Only a readable sound-theme file is offered for restore, and any error clears
                // the offer.
                if (o == null || Str(o, "kind") != "sound-theme") return;
                string nm = Str(o, "name");
                // The text is held until ThemeRestore or ThemeDropRestore uses it.
                _thRestoreText = text;
                _thRestoreNote = "unsaved theme work from " + File.GetLastWriteTime(ThemeAutosavePath)
                    .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                    + (nm.Length > 0 ? " (on '" + LabText.Ascii(nm) + "')" : "");
            }
            catch { _thRestoreText = null; }
        }

        private void ThemeRestore()
        {
            if (_thRestoreText == null) return;
            string err;
            if (ThemeApply(_thRestoreText, out err))
            {
                // The name is read again from the stored text and kept only if ValidName accepts
                // it.
                Dictionary<string, object> o = PresetKit.ReadJson(_thRestoreText) as Dictionary<string, object>;
                string nm = Str(o, "name");
                _thName = PresetKit.ValidName(nm) ? nm : "";
                _textDirty = true;
                // Restored work stays dirty and gets a fresh autosave deadline, so it is kept
                // until it is saved.
                _thDirty = true;
                _thAutosaveAt = Time.unscaledTime + 3f;
                LabGui.ForgetEdits();
                _app.Say("restored " + _thRestoreNote + " -- SAVE it to keep it", MsgKind.Done);
            }
            else _app.Say("restore failed: " + err, true);
            _thRestoreText = null; // a restore is used once, not nagged after every start
        }

        private void ThemeDropRestore()
        {
            _thRestoreText = null;
            // The autosave file is removed so it is not offered on the next start; a delete error
            // is ignored.
            try { File.Delete(ThemeAutosavePath); } catch { }
        }

        /// <summary>Loads a base theme into the working theme state.</summary>
        private void ThemePickBase(string id)
        {
            ThemeSpec codeTh = ThemeSpec.Get(id);
            _thStartId = id;
            _thStart = codeTh;
            _th = CopyTheme(codeTh);
            _confirm = null;
            // Only the theme is replaced; the recipes stay as they are.
            ThemeTouched(); // dirty, so the autosave / a quitting save catches the base change
            LabGui.ForgetEdits();
            _app.Say("the working theme is " + codeTh.Name + " again (the recipes are untouched; every d button now goes back to " + codeTh.Name + ")", false);
            LabGui.Relayout();
        }
    }
}

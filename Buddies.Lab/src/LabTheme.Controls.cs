/*
 * Draws the immediate-mode GUI controls of the THEME tab and writes each edit into the working
 * theme `_spec`. `_ref` supplies the default values: rows that differ from it are highlighted, and
 * their small "d" button puts the default back. The shared row widgets are a slider with a number
 * box, an int row, a hex colour row with an HSV picker, choice chips and a text row. The FILE page
 * and the LOOK page are built from them, and the FT/IT/BT/CT wrappers pass the row label to Touch
 * whenever a value changes. Text typed but not yet accepted is kept per control key in `_nf` and
 * `_hexEdit`, and fold states are kept in `_fold`. Only the row whose key is in `_pickKey` shows
 * its HSV sliders. The layout calls run once per GUI event, so every Begin has its End in the same
 * pass, and LabGui.Relayout is requested after clicks that change what is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Buddies.Shell;
using UnityEngine;

namespace Buddies.Lab
{
    /// <summary>THEME tab: the three times of day of one theme's look, its name and its kit family.
    /// Built-ins are code (read-only): the first edit makes a working copy that SAVE AS keeps under an id
    /// of your own.</summary>
    internal sealed partial class LabTheme : IBench
    {
        // ------------------------------------------------------------- header

        private void DrawHeader()
        {
            // The header is two lines: the tab title with its blurb, then the working theme's
            // title (its origin as the tooltip) and a status label on the right.
            GUILayout.BeginHorizontal();
            GUILayout.Label("THEME", LabStyle.Title, GUILayout.Width(96));
            GUILayout.Label("a vale's palette, its fill and its kit -- and eight vales of it", LabStyle.Small,
                            GUILayout.Height(28));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("working: " + ThemeTitle(), _origin), _head,
                            GUILayout.MinWidth(120), GUILayout.ExpandWidth(true));
            GUILayout.FlexibleSpace();
            // The status is chosen in this order: a non-empty `_builtin` shows READ-ONLY,
            // otherwise Dirty shows "unsaved", otherwise "saved".
            if (_builtin.Length > 0)
                GUILayout.Label(new GUIContent("READ-ONLY", "a built-in theme is code the arena draws from: it " +
                                "never changes. The first edit makes a working copy."), LabStyle.LabelOn,
                                GUILayout.ExpandWidth(false));
            else if (Dirty)
                GUILayout.Label(new GUIContent("unsaved", "changes not in a lab theme file yet -- SAVE / SAVE " +
                                "AS keeps them (FILE tab)"), LabStyle.LabelOn, GUILayout.ExpandWidth(false));
            else
                GUILayout.Label("saved", LabStyle.Label, GUILayout.ExpandWidth(false));
            GUILayout.EndHorizontal();
            // An empty `_genWarn` draws nothing, so the warning line takes no space until a
            // GENERATE sets it.
            if (_genWarn.Length > 0)   // why a GENERATE refused
                GUILayout.Label(_genWarn, _warnWrap);
        }

        // ------------------------------------------------------ fold / numbers

        /// <summary>A collapsible group header (click to show/hide), remembered per tab section.</summary>
        private bool Fold(string key, string title, string tip, bool dflt)
        {
            // The open state comes from `_fold`, and `dflt` is used only until the first click
            // stores a value for this key. The method returns the state from before this event's
            // click, and the flipped state shows on the next pass.
            bool open;
            if (!_fold.TryGetValue(key, out open)) open = dflt;
            if (GUILayout.Button(new GUIContent((open ? "-  " : "+  ") + title, tip), LabStyle.Group))
            {
                _fold[key] = !open;
                // Relayout makes the new open or closed state draw at once rather than one frame
                // late.
                LabGui.Relayout();
            }
            return open;
        }

        /// <summary>A number rounded to at most <paramref name="dec"/> decimals, invariant culture.</summary>
        private static string F(double v, int dec)
        {
            // `dec` is clamped to 0..4, which also keeps Math.Round inside its allowed digit
            // range. Midpoints round to even by default: F(0.125, 2) gives 0.12.
            dec = Math.Max(0, Math.Min(4, dec));
            double r = Math.Round(v, dec);
            // The '#' digits are optional, so trailing zeros drop out. F(2.0, 2) gives "2" and
            // F(0.5, 2) gives "0.5", always with a '.' decimal point whatever the user's culture.
            return r.ToString(dec == 0 ? "0" : dec == 1 ? "0.#" : dec == 2 ? "0.##"
                            : dec == 3 ? "0.###" : "0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>One number box, drawn as TEXT. A typed number is rounded, clamped to the hard range and
        /// written back at once; plain nonsense is ignored; ENTER ends the edit.</summary>
        /// <returns>true when the value changed.</returns>
        private static bool NumBox(string key, ref double v, double hardMin, double hardMax, int dec, float width)
        {
            // While this box has focus and `_nf` holds typed text for it, that text is shown
            // instead of the formatted value. This lets half-typed input such as "1." or "-"
            // survive from one frame to the next.
            bool focused = GUI.GetNameOfFocusedControl() == key;
            string shown;
            if (!focused || !_nf.TryGetValue(key, out shown)) shown = F(v, dec);
            Event e = Event.current;
            // ENTER drops keyboard focus and forgets the typed text, so the box then shows the
            // formatted, clamped value. This is handled before the TextField is drawn, so the
            // field already sees the focus gone.
            if (focused && e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
            {
                GUIUtility.keyboardControl = 0;
                _nf.Remove(key);
            }
            // The name is set just before the field so that GetNameOfFocusedControl returns `key`
            // exactly when this box has focus.
            GUI.SetNextControlName(key);
            string now = GUILayout.TextField(shown, LabStyle.Field, GUILayout.Width(width));
            // The text differs from what was shown only when the user typed in this pass.
            if (now != shown)
            {
                // The raw text is stored even when it does not parse, so unparseable input stays
                // in the box while `v` keeps its old value.
                _nf[key] = now;
                float f;
                if (LabGui.TryParse(now, out f))
                {
                    // The parsed number is rounded to `dec` and then clamped to the hard range.
                    // With a hard range of 0..4 and dec 2, typing "5.678" gives 5.68 and then 4,
                    // while the box keeps showing "5.678" until focus leaves.
                    double p = Math.Max(hardMin, Math.Min(hardMax, Math.Round(f, dec)));
                    // Retyping the same value, or a value that rounds to it, is not reported as a
                    // change.
                    if (Math.Abs(p - v) > 1e-12) { v = p; return true; }
                }
            }
            else if (!focused) _nf.Remove(key);   // the typed form ends with the edit: never an echo
            return false;
        }

        /// <summary>One named number row: slider + box + D.</summary>
        /// <returns>true when the value changed.</returns>
        private bool Row(string key, string label, string tip, ref double v, double slMin, double slMax,
                         double hardMin, double hardMax, double def, int dec)
        {
            // `back` means the value differs from its default: the label is highlighted and the
            // "d" button becomes active.
            bool back = Math.Abs(v - def) > 1e-9;
            bool changed = false;
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(label, tip), back ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(LW));
            // The slider range can be narrower than the hard range. Star size slides over 0.2..3
            // but accepts 0.05..10, so a typed 7 shows the thumb pinned at 3.
            float cur = (float)Math.Max(slMin, Math.Min(slMax, v));
            float got = GUILayout.HorizontalSlider(cur, (float)slMin, (float)slMax, LabStyle.Slider, LabStyle.Thumb,
                                                   GUILayout.MinWidth(60), GUILayout.ExpandWidth(true));
            // The result is compared with the clamped thumb value, so drawing the slider never
            // pulls an out-of-range typed value into range; only a real drag does.
            if (Mathf.Abs(got - cur) > 1e-7f)
            {
                // A dragged value is rounded and clamped like a typed one. The typed text is
                // dropped and focus is taken from the box so that the box shows the slider's value
                // at once.
                v = Math.Max(hardMin, Math.Min(hardMax, Math.Round(got, dec)));
                _nf.Remove(key);
                if (GUI.GetNameOfFocusedControl() == key) GUIUtility.keyboardControl = 0;
                changed = true;
            }
            // The box edits the same `v` after the slider, so in a pass where both act the typed
            // value is the one that stays.
            if (NumBox(key, ref v, hardMin, hardMax, dec, 62f)) changed = true;
            // The button is drawn on every pass to keep the layout the same, but a click acts only
            // while the value differs from its default.
            if (GUILayout.Button(new GUIContent("d", "back to " + F(def, dec) + " (the theme as opened / saved)"),
                                 back ? LabStyle.BtnTiny : LabStyle.BtnTinyOff, GUILayout.Width(20),
                                 GUILayout.Height(18)) && back)
            {
                // Resetting also forgets any typed text, so the box shows the default and not
                // stale input.
                v = def;
                _nf.Remove(key);
                changed = true;
            }
            GUILayout.EndHorizontal();
            return changed;
        }

        /// <summary>Row over an int parameter.</summary>
        private bool RowI(string key, string label, string tip, ref int v, int slMin, int slMax, int hardMin,
                         int hardMax, int def)
        {
            // The int is edited as a double with 0 decimals and is written back only on a change.
            // Row has already rounded it, so the Math.Round here only turns it back into an int.
            double dv = v;
            if (!Row(key, label, tip, ref dv, slMin, slMax, hardMin, hardMax, def, 0)) return false;
            v = (int)Math.Round(dv);
            return true;
        }

        /// <summary>
        /// The "th." prefix forms the control key used by Row, and a change hands the row label to
        /// Touch.
        /// </summary>
        private void FT(string key, string label, string tip, ref double v, double slMin, double slMax,
                        double hardMin, double hardMax, double def, int dec)
        {
            if (Row("th." + key, label, tip, ref v, slMin, slMax, hardMin, hardMax, def, dec)) Touch(label);
        }

        /// <summary>
        /// The int version of FT: the same "th." key prefix, and Touch on a change.
        /// </summary>
        private void IT(string key, string label, string tip, ref int v, int slMin, int slMax, int hardMin,
                        int hardMax, int def)
        {
            if (RowI("th." + key, label, tip, ref v, slMin, slMax, hardMin, hardMax, def)) Touch(label);
        }

        /// <summary>
        /// LabGui.Bool draws the switch and reports a change, which goes to Touch just as in FT.
        /// </summary>
        private void BT(string key, string label, string tip, ref bool v, bool def)
        {
            if (LabGui.Bool("th." + key, new GUIContent(label, tip), ref v, def, LW)) Touch(label);
        }

        /// <summary>
        /// A colour row under a "th." key, passing its label to Touch on a change.
        /// </summary>
        private void CT(string key, string label, string tip, ref string v, string def)
        {
            if (Col("th." + key, label, tip, ref v, def)) Touch(label);
        }

        /// <summary>A row of choice chips.</summary>
        /// <returns>true on a change.</returns>
        private bool Choice(string label, string tip, ref string cur, string[] choices, string def)
        {
            // Choices are compared ordinally, so case matters both for the highlight and for which
            // chip shows as picked. Unlike the number rows, this row has no "d" button.
            bool changed = false, back = !string.Equals(cur, def, StringComparison.Ordinal);
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(label, tip), back ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(LW));
            // Every choice is drawn as a chip. A click on the chip that is already current is
            // ignored, so `changed` is set only for a real switch.
            foreach (string cat in choices)
                if (LabGui.Pick(cat == cur, cat, GUILayout.Height(22)) && cat != cur)
                {
                    cur = cat;
                    changed = true;
                }
            GUILayout.EndHorizontal();
            return changed;
        }

        /// <summary>A plain text row (the name).</summary>
        /// <returns>true when the value changed.</returns>
        private bool TextRow(string key, string label, string tip, ref string v, int max)
        {
            // The TextField's max length stops typing beyond `max`. Any difference from `v` counts
            // as a change. DrawFile passes the label already coalesced to an empty string.
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(label, tip), LabStyle.Label, GUILayout.Width(LW));
            GUI.SetNextControlName(key);
            string now = GUILayout.TextField(v ?? "", max, LabStyle.Field);
            GUILayout.EndHorizontal();
            if (now == v) return false;
            v = now;
            return true;
        }

        /// <summary>A colour row: a swatch, the hex box, and an HSV picker behind the hue -- the H S V sliders
        /// appear only while the row's own colour box is open, so the vale's palette rows stay one line high.</summary>
        private bool Col(string key, string label, string tip, ref string hex, string def)
        {
            bool changed = false, picker = false;
            // The default is compared ignoring case, so "#ABCDEF" and "#abcdef" both count as the
            // default.
            bool back = !string.Equals(hex, def, StringComparison.OrdinalIgnoreCase);
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(label, tip), back ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(LW));
            Color sw;
            // A null or unparseable hex shows a black swatch, while the text box keeps the text as
            // it is.
            if (!ColorUtility.TryParseHtmlString(hex ?? "", out sw)) sw = Color.black;
            Rect r = GUILayoutUtility.GetRect(26, 18, GUILayout.Width(26), GUILayout.Height(18));
            // GetRect runs on every event so the layout stays the same, but the swatch is painted
            // only on Repaint.
            if (Event.current.type == EventType.Repaint)
            {
                // GUI.color is restored so that the controls drawn after the swatch are not
                // tinted.
                Color prev = GUI.color;
                GUI.color = sw;
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = prev;
            }
            bool focused = GUI.GetNameOfFocusedControl() == key;
            string shown;
            // This uses the same typed-text scheme as NumBox, but keeps the text in `_hexEdit`.
            if (!focused || !_hexEdit.TryGetValue(key, out shown)) shown = hex ?? "";
            GUI.SetNextControlName(key);
            // Seven characters is exactly enough for a "#rrggbb" value.
            string now = GUILayout.TextField(shown, 7, LabStyle.Field, GUILayout.Width(80));
            if (now != shown)
            {
                _hexEdit[key] = now;
                // Only text that IsColor accepts is written, in lower case. Anything else stays in
                // the box and leaves `hex` unchanged.
                if (Buddies.Habitat.Kit.ValeLayoutJson.IsColor(now)) { hex = now.ToLowerInvariant(); changed = true; }
            }
            else if (!focused) _hexEdit.Remove(key);
            // Only the row whose key is in `_pickKey` shows the sliders, so opening another row's
            // picker closes this one.
            bool open = _pickKey == key;
            if (GUILayout.Button(new GUIContent(open ? "hsv -" : "hsv +",
                    "pick the colour with hue / saturation / value sliders"), LabStyle.BtnTiny, GUILayout.Width(46),
                    GUILayout.Height(18)))
            {
                // Clicking an open picker clears `_pickKey` to close it; otherwise this row's key
                // takes it.
                _pickKey = open ? "" : key;
                _pickHex = "";   // re-seed the sliders from THIS colour when the picker next opens
                LabGui.Relayout();   // the + reads - at once, not a frame late
            }
            if (GUILayout.Button(new GUIContent("d", "back to " + def + " (the theme as opened / saved)"),
                                 back ? LabStyle.BtnTiny : LabStyle.BtnTinyOff, GUILayout.Width(20),
                                 GUILayout.Height(18)) && back)
            {
                // Resetting also clears the typed text and the picker seed, so open sliders
                // re-read the default colour.
                hex = def;
                _hexEdit.Remove(key);
                changed = true;
                _pickHex = "";
            }
            GUILayout.EndHorizontal();
            if (open)
            {
                Color cur;
                // A colour that does not parse seeds the sliders from black.
                if (!ColorUtility.TryParseHtmlString(hex ?? "", out cur)) cur = Color.black;
                string cs = (hex ?? "").ToLowerInvariant();
                // The sliders are reseeded from the hex only when it differs from the last seed. A
                // slider change stores its own hex as the seed, so dragging is not snapped back to
                // values recomputed from the 8-bit colour.
                if (_pickHex != cs) { Color.RGBToHSV(cur, out _ph, out _ps, out _pv); _pickHex = cs; }
                // The non-short-circuit '|' draws all three sliders on every event even after an
                // earlier one has changed. With '||' the later sliders would be skipped in that
                // pass and the layout would differ.
                if (picker | HsvSlider("hue", ref _ph) | HsvSlider("saturation", ref _ps) | HsvSlider("value", ref _pv))
                {
                    // The slider values are clamped to 0..1, turned into RGB, and written as "#"
                    // plus six lower-case hex digits, leaving out alpha.
                    Color nc = Color.HSVToRGB(Mathf.Clamp01(_ph), Mathf.Clamp01(_ps), Mathf.Clamp01(_pv));
                    hex = "#" + ColorUtility.ToHtmlStringRGB(nc).ToLowerInvariant();
                    // The stored seed matches the new hex, so the next pass keeps the slider
                    // values as dragged.
                    _pickHex = hex;
                    _hexEdit.Remove(key);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>One 0..1 HSV slider, indented under the row's label column.</summary>
        /// <returns>true when the value changed.</returns>
        private static bool HsvSlider(string name, ref float v)
        {
            GUILayout.BeginHorizontal();
            // The indent is the label column's width plus the same 4 used to indent wrapped chips
            // under it.
            GUILayout.Space(LW + 4);
            GUILayout.Label(name, LabStyle.Small, GUILayout.Width(62), GUILayout.Height(18));
            float g = GUILayout.HorizontalSlider(v, 0f, 1f, LabStyle.Slider, LabStyle.Thumb, GUILayout.MinWidth(60),
                                                 GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            // Movements of 1e-6 or less are not reported as a change.
            if (Mathf.Abs(g - v) > 1e-6f) { v = g; return true; }
            return false;
        }

        // ---------------------------------------------------------- list helpers

        private static T[] Insert<T>(T[] a, int at, T v)
        {
            // Returns a new array one longer with `v` at index `at`, which must be in 0..a.Length;
            // the input array is left unchanged. Example: Insert([x, y], 1, z) gives [x, z, y].
            T[] r = new T[a.Length + 1];
            System.Array.Copy(a, 0, r, 0, at);
            r[at] = v;
            System.Array.Copy(a, at, r, at + 1, a.Length - at);
            return r;
        }

        private static T[] RemoveAt<T>(T[] a, int at)
        {
            // Returns a new array without the element at `at`, which must be in 0..a.Length-1.
            // Example: RemoveAt([x, y, z], 1) gives [x, z]. An empty input throws when the array
            // of length -1 is created.
            T[] r = new T[a.Length - 1];
            System.Array.Copy(a, 0, r, 0, at);
            System.Array.Copy(a, at + 1, r, at, a.Length - at - 1);
            return r;
        }

        // ------------------------------------------------------------ FILE page

        private void DrawFile()
        {
            Buddies.Habitat.Kit.ThemeSpec s = _spec;   // every name check of the page reads the WORKING theme
            GUILayout.Label("THIS THEME", LabStyle.Group);
            // The saved / unsaved suffix is shown only for lab themes; a built-in shows its origin
            // alone.
            GUILayout.Label(_origin + (_builtin.Length > 0 ? "" : Dirty ? "   -- unsaved changes" : "   -- saved"),
                            LabStyle.Help);
            string curLabel = s.Label ?? "";
            if (TextRow("th.label", "label", "the theme's display name (<= 48 plain characters): it names the " +
                        "vales of this theme and is the default name of the deed", ref curLabel, 48))
            {
                // The edited text passes through Cl with the 48 limit before it is stored, and the
                // change is then passed to Touch.
                s.Label = Cl(curLabel, 48);
                Touch("label");
            }
            DrawKitFamily();
            GUILayout.Space(4);
            GUILayout.Label("SAVE", LabStyle.Group);
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("id", "a-z, 0-9 and '-', 1 to 24 characters -- the lab theme's file " +
                            "name and, if you publish it, the deed's id. Never a built-in's."), LabStyle.Label,
                            GUILayout.Width(LW));
            GUI.SetNextControlName("th.saveid");
            // The id field accepts at most 24 characters, and the check reads the trimmed text.
            _saveId = GUILayout.TextField(_saveId ?? "", 24, LabStyle.Field);
            bool okId = ValidThemeId((_saveId ?? "").Trim());
            GUILayout.Label(okId ? "ok" : "?", okId ? LabStyle.Label : LabStyle.LabelOn, GUILayout.Width(22));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // SAVE needs a lab id and unsaved changes. GUI.enabled stays set for the controls that
            // follow until it is reset below.
            GUI.enabled = _labId.Length > 0 && Dirty;
            if (GUILayout.Button(new GUIContent("SAVE", _labId.Length > 0 ? "write the changes into the theme '" +
                                 _labId + "'" : "nothing to SAVE yet: SAVE AS first"), LabStyle.BtnPri,
                                 GUILayout.Width(80), GUILayout.Height(28)))
            {
                // SAVE writes under the current lab id, while SAVE AS below uses the typed id.
                SaveTheme(_labId, s.Label, true);
                LabGui.Relayout();
            }
            // SAVE AS is clickable only while the typed id passes ValidThemeId.
            GUI.enabled = okId;
            if (GUILayout.Button(new GUIContent("SAVE AS", "write this theme under the id above (a NEW id: an " +
                                 "existing one is never overwritten here)"), LabStyle.Btn, GUILayout.Width(96),
                                 GUILayout.Height(28)))
            {
                SaveTheme(_saveId, s.Label, false);
                LabGui.Relayout();
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label("A built-in theme is code: the first edit makes a working copy that SAVE AS keeps " +
                            "under your own id. The autosave (every 30 s and on leaving) is " +
                            "StyleLab\\autosave\\theme.json; a working theme you replace is kept as " +
                            "theme-prev.json.", LabStyle.Help);

            // built-ins: open read-only, or copy into the working theme
            GUILayout.Space(4);
            GUILayout.Label("OPEN", LabStyle.Group);
            GUILayout.Label("the four built-in themes (read-only; COPY = a working copy at once)", LabStyle.Help);
            // BuiltInBlurbs is indexed in step with Names, so it must have at least as many
            // entries.
            for (int i = 0; i < Buddies.Habitat.Kit.ValeThemes.Names.Length; i++)
            {
                string nm = Buddies.Habitat.Kit.ValeThemes.Names[i];
                GUILayout.BeginHorizontal();
                // The built-in that is currently open is shown with the highlighted label style.
                GUILayout.Label(new GUIContent(nm.ToUpperInvariant(), BuiltInBlurbs[i]),
                                _builtin == nm ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(LW));
                if (GUILayout.Button(new GUIContent("OPEN", "open " + nm.ToUpperInvariant() + " read-only"),
                                     LabStyle.Btn, GUILayout.Width(64)))
                {
                    string n = nm;
                    // The open runs through Guard, and Relayout makes the page draw the new theme
                    // at once.
                    Guard(delegate { OpenBuiltin(n); });
                    LabGui.Relayout();
                }
                if (GUILayout.Button(new GUIContent("COPY", "a working copy of " + nm.ToUpperInvariant() +
                            " to edit (SAVE AS keeps it)"), LabStyle.Btn, GUILayout.Width(64)))
                {
                    string n = nm;
                    Guard(delegate { CopyBuiltin(n); });
                    LabGui.Relayout();
                }
                GUILayout.Label(BuiltInBlurbs[i], LabStyle.Small);
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("NEW BLANK THEME", "a theme with every default: a plain sky, one " +
                                 "rect pad, no fill -- build it up in LOOK / WORLD / FILL"), LabStyle.Btn,
                                 GUILayout.Height(26)))
            {
                Guard(NewBlank);
                LabGui.Relayout();
            }
            GUILayout.EndHorizontal();

            // my themes
            GUILayout.Label("your themes (StyleLab\\presets\\theme)", LabStyle.Help);
            // The list is iterated as an array copy, so removing an entry during the loop cannot
            // break the enumeration.
            List<ThemeFile> files = Files();
            if (files.Count == 0) GUILayout.Label("(none yet -- SAVE AS keeps the first)", LabStyle.LabelDim);
            foreach (ThemeFile t in files.ToArray())
            {
                GUILayout.BeginHorizontal();
                // The save time is formatted with the invariant culture, so it reads the same on
                // every machine.
                GUILayout.Label(t.Id + "   " + t.Time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                                t.Id == _labId ? LabStyle.LabelOn : LabStyle.Label, GUILayout.MinWidth(40),
                                GUILayout.ExpandWidth(true));
                if (GUILayout.Button(new GUIContent("OPEN", "open '" + t.Id + "' (unsaved work is asked about " +
                            "first; a working theme replaced is also kept as autosave\\theme-prev.json)"),
                            LabStyle.Btn, GUILayout.Width(64)))
                {
                    string id = t.Id;
                    Guard(delegate { OpenLab(id); });
                    LabGui.Relayout();
                }
                // The bench draws the delete button for this theme file.
                _app.Bench.DeleteButton(this, "theme", t.Id);
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>The working theme's kit family: 'base' (the shipped kit) or any other family, four chips
        /// to a line.</summary>
        private void DrawKitFamily()
        {
            Buddies.Habitat.Kit.ThemeSpec sp = _spec;
            string[] fams = Families();
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("kit family", "which kit draws this theme's pieces: 'base' = the " +
                "shipped kit, or a family made in the KITS tab (it must be BAKED before a deed can use it). " +
                "Same piece names, same footprints: it changes the look, never the walkable world."),
                sp.Kit != _ref.Kit ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(LW));
            int n = 0;
            foreach (string f in fams)
            {
                // Clicking the chip that is already current does nothing. A real switch is
                // recorded through Step with a description of the change.
                if (LabGui.Pick(sp.Kit == f, new GUIContent(f, f == "base" ? "the shipped kit" : "the family '" + f +
                        "' (a family must be BAKED in the KITS tab before a deed can use it)"),
                        GUILayout.Height(22)) && sp.Kit != f)
                {
                    sp.Kit = f;
                    Step("kit family " + f);
                    LabGui.Relayout();   // chip colours would read a frame late
                }
                // Each fourth chip ends the line, and the next line is indented to sit under the
                // chips: six families give four chips and then two.
                if (++n % 4 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); GUILayout.Space(LW + 4); }
            }
            GUILayout.EndHorizontal();
        }

        private void DrawLook()
        {
            GUILayout.Label("The three times of day of this theme: the sky, the light and the glow of NIGHT, " +
                "GOLDEN and DAY (the time slider of the app blends them). The landscapes show one: SHOW " +
                "switches it, or the N G D chips in the strip.", LabStyle.Help);
            // Stops 0, 1 and 2 are night, golden and day, the same order LookFold uses to pick a
            // COPY TO target and StopNames uses for its labels.
            LookFold(0, _spec.Night, _ref.Night, "NIGHT", "the night look");
            LookFold(1, _spec.Golden, _ref.Golden, "GOLDEN", "the golden-hour look");
            LookFold(2, _spec.Day, _ref.Day, "DAY", "the day look");
        }

        /// <summary>One time-of-day look: a fold header and its three groups.</summary>
        private void LookFold(int stop, Buddies.Habitat.Kit.ThemeLook L, Buddies.Habitat.Kit.ThemeLook R,
                              string title, string tip)
        {
            // Each stop has its own key prefix, so a row's full control key looks like
            // "th.look.1.top" and the three looks never share typed text or a picker.
            string p = "look." + stop + ".";
            GUILayout.BeginHorizontal();
            bool open;
            // Only the night fold starts open until it has been clicked once.
            if (!_fold.TryGetValue(p + "fold", out open)) open = stop == 0;
            // The header shows the sky top, horizon colour and glow (two decimals) even while the
            // fold is closed.
            if (GUILayout.Button(new GUIContent((open ? "-  " : "+  ") + title + "  (" + L.Top + " .. " + L.Horiz +
                    ", glow " + F(L.Glow, 2) + ")", tip), LabStyle.Group))
            {
                _fold[p + "fold"] = !open;
                LabGui.Relayout();
            }
            if (GUILayout.Button(new GUIContent("SHOW", "show the landscapes at " + title.ToLowerInvariant()),
                    LabStyle.Btn, GUILayout.Width(58), GUILayout.Height(24))) SetTod(StopTod(stop));
            GUILayout.EndHorizontal();
            // A closed fold draws only its header line, with no rows and no COPY TO buttons.
            if (!open) return;

            int v0 = _version;   // a taken default moves _version: the strip beside it follows the time
            GUILayout.Label("SKY", LabStyle.Head);
            CT(p + "top", "sky top", "the colour straight overhead", ref L.Top, R.Top);
            CT(p + "mid", "sky middle", "the colour half way down the sky", ref L.Mid, R.Mid);
            CT(p + "horiz", "horizon", "the colour at the horizon: the glow along the far rim of the world",
                            ref L.Horiz, R.Horiz);
            // The dome slider covers 0..2 but a typed value may go up to 4.
            FT(p + "dome", "dome brightness", "how bright the whole sky dome is (1 = as painted)",
                            ref L.Dome, 0, 2, 0, 4, R.Dome, 2);
            GUILayout.Label("NEBULAE and STARS", LabStyle.Head);
            // The nebula count slides over 0..30 and accepts up to 63 when typed, so typing 100
            // stores 63.
            IT(p + "nc", "nebula count", "how many soft clouds of colour hang in the sky (their colours are the " +
                "three nebula hues in WORLD)", ref L.NebCount, 0, 30, 0, 63, R.NebCount);
            FT(p + "nd", "nebula density", "how thick and bright the clouds are", ref L.NebDensity, 0, 1.5, 0, 4,
                            R.NebDensity, 2);
            FT(p + "ns", "nebula softness", "how soft the edges of the clouds are", ref L.NebSoft, 0, 2, 0, 4,
                            R.NebSoft, 2);
            // The star count slides over 0..1500 and accepts up to 3400 when typed.
            IT(p + "sc", "star count", "how many stars (each vale varies it a little by its seed)",
                            ref L.StarCount, 0, 1500, 0, 3400, R.StarCount);
            FT(p + "sb", "star brightness", "how bright the stars are", ref L.StarBright, 0, 1.5, 0, 4,
                            R.StarBright, 2);
            // The hard minimum of 0.05 keeps the star size above zero even when typed.
            FT(p + "ss", "star size", "how big the stars are", ref L.StarSize, 0.2, 3.0, 0.05, 10, R.StarSize, 2);
            GUILayout.Label("LIGHT", LabStyle.Head);
            CT(p + "key", "key light colour", "the main light (the sun or the moon): its colour",
                            ref L.Key, R.Key);
            FT(p + "keyi", "key light strength", "how strong the main light is", ref L.KeyI, 0, 3, 0, 10,
                            R.KeyI, 2);
            CT(p + "amb", "ambient colour", "the soft fill light that reaches everywhere: its colour",
                            ref L.Amb, R.Amb);
            FT(p + "ambi", "ambient strength", "how strong the fill light is (it keeps the shadows from going " +
                "black)", ref L.AmbI, 0, 2, 0, 10, R.AmbI, 2);
            CT(p + "rim", "rim light colour", "the coloured edge light on the pieces (the neon outline at night)",
                            ref L.Rim, R.Rim);
            FT(p + "rimi", "rim light strength", "how strong the edge light is", ref L.RimI, 0, 3, 0, 10,
                            R.RimI, 2);
            FT(p + "glow", "glow", "how strongly the glowing parts shine: the glow twins of the pieces, the " +
                "river, the circuits", ref L.Glow, 0, 2, 0, 3, R.Glow, 2);
            if (_version != v0 && StopOf(_tod) != stop) SetTod(StopTod(stop));   // the showing stop's default: follow it
            GUILayout.BeginHorizontal();
            // One COPY TO button is drawn for each of the two other stops.
            for (int q = 0; q < 3; q++)
                if (q != stop)
                {
                    // `q` selects the target look: 0 night, 1 golden, 2 day.
                    Buddies.Habitat.Kit.ThemeLook src = q == 0 ? _spec.Night : q == 1 ? _spec.Golden : _spec.Day;
                    Buddies.Habitat.Kit.ThemeLook src2 = src;
                    if (GUILayout.Button(new GUIContent("COPY TO " + StopNames[q].ToUpperInvariant(),
                            "copy every value of this look over the " + StopNames[q] + " look (one undo step)"),
                            LabStyle.Btn, GUILayout.Height(22)))
                    {
                        // This look `L` is the source and look `q` is the target, so only the
                        // target's values change.
                        CopyLook(L, src2);
                        Step("copy look to " + StopNames[q]);
                        LabGui.Relayout();   // the strip chips take colour on a later frame: force the redraw
                    }
                }
            GUILayout.EndHorizontal();
            GUILayout.Space(4);
        }

        private static void CopyLook(Buddies.Habitat.Kit.ThemeLook a, Buddies.Habitat.Kit.ThemeLook b)
        {
            // Exactly these seventeen values are copied from `a` to `b`. A ThemeLook value not
            // listed here keeps its old value in `b`.
            b.Top = a.Top; b.Mid = a.Mid; b.Horiz = a.Horiz; b.Dome = a.Dome;
            b.NebCount = a.NebCount; b.NebDensity = a.NebDensity; b.NebSoft = a.NebSoft;
            b.StarCount = a.StarCount; b.StarBright = a.StarBright; b.StarSize = a.StarSize;
            b.Key = a.Key; b.KeyI = a.KeyI; b.Amb = a.Amb; b.AmbI = a.AmbI;
            b.Rim = a.Rim; b.RimI = a.RimI; b.Glow = a.Glow;
        }

    }
}

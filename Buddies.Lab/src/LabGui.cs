using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Buddies.Lab {
    /// The window's own controls, on top of LabStyle   - sliders that also type and
    /// accept Enter, toggles, and a reset-to-default on every row.
    internal static class LabGui {
        /// <summary>
        /// Typed text per control key, so a half-typed value like "1." survives redraws until the
        /// edit ends.
        /// </summary>
        static readonly Dictionary<string, string> _edit = new Dictionary<string, string>();

        /// how a number reads back in its box   - wide ranges (50 and over) keep one
        /// decimal, middling ones two, narrow ones (such as 0.00-1.00) three.
        public static string Fmt(float v, float min, float max) {
            float span = max - min;
            // Invariant culture writes '.' whatever the system locale, which TryParse reads back;
            // e.g. span 1 shows 0.150.
            return v.ToString(span >= 50f ? "0.0" : span >= 5f ? "0.00" : "0.000",
                CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string s, out float v) =>
            float.TryParse((s ?? "").Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out v)
            && !float.IsNaN(v) && !float.IsInfinity(v);

        /// A slider, a box showing and accepting its value at Fmt's precision (Enter,
        /// or clicking away, ends the edit), and a reset back to `def`. Returns true when
        /// v moved.
        public static bool Float(string key, GUIContent label, ref float v,
            float min, float max, float def, float labelW) {
            // A value counts as changed from default only beyond 1e-6, so float noise does not
            // light the label.
            bool off = Mathf.Abs(v - def) > 1e-6f;
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, off ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(labelW));

            float nv = GUILayout.HorizontalSlider(Mathf.Clamp(v, min, max), min, max,
                LabStyle.Slider, LabStyle.Thumb, GUILayout.MinWidth(60f), GUILayout.ExpandWidth(true));
            var nv0 = v;
            // The text field is named after key below, so this is true only while that box has
            // focus.
            bool focused = GUI.GetNameOfFocusedControl() == key;
            // a drag that actually moved the thumb retires whatever was being typed   -
            // otherwise a missed Enter leaves a stale string to win forever
            if (Mathf.Abs(nv - Mathf.Clamp(v, min, max)) > 1e-7f) {
                nv0 = nv;
                if (focused) {
                    GUIUtility.keyboardControl = 0;
                    focused = false;
                }
                _edit.Remove(key);
            }

            // Enter ends the edit in the very event it arrives
            string shown;
            if (!focused || !_edit.TryGetValue(key, out shown)) shown = Fmt(nv0, min, max);

            if (focused && Event.current.type == EventType.KeyDown
                && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)) {
                // Dropping keyboard focus here makes the next frame show the committed value and
                // not the typed text.
                GUIUtility.keyboardControl = 0;
                _edit.Remove(key);
            }

            GUI.SetNextControlName(key);
            string txt = GUILayout.TextField(shown, LabStyle.Field, GUILayout.Width(62f));
            if (txt != shown) {
                _edit[key] = txt;
                // Text that does not parse is kept on screen but leaves the value as it was.
                if (TryParse(txt, out float parsed)) nv0 = Mathf.Clamp(parsed, min, max);
            } else if (!focused) {
                _edit.Remove(key);
            }

            bool reset = GUILayout.Button(new GUIContent("d",
                "back to the code default (today's look): " + Fmt(def, min, max)),
                off ? LabStyle.BtnTiny : LabStyle.BtnTinyOff, GUILayout.Width(20f), GUILayout.Height(18f));
            GUILayout.EndHorizontal();
            // Reset only acts when the value is off default; the dimmed button does nothing
            // otherwise.
            if (reset && off) {
                nv0 = def;
                _edit.Remove(key);
                if (focused) GUIUtility.keyboardControl = 0;
            }

            // A changed value means a change seen this call: drag, typing that parses, or reset.
            if (nv0 != v) {
                v = nv0;
                return true;
            }
            return false;
        }

        public static bool Int(string key, GUIContent label, ref int v,
            int min, int max, int def, float labelW) {
            bool off = v != def;
            int nv = v;
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, off ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(labelW));
            // The steppers stay within min..max, but the value as given is not clamped.
            if (GUILayout.Button("-", LabStyle.Btn, GUILayout.Width(30f))) nv = Mathf.Max(min, v - 1);
            GUILayout.Label(v.ToString(CultureInfo.InvariantCulture) + "   ("
                + min + ".." + max + ")", LabStyle.Value, GUILayout.MinWidth(70f), GUILayout.ExpandWidth(true));
            if (GUILayout.Button("+", LabStyle.Btn, GUILayout.Width(30f))) nv = Mathf.Min(max, v + 1);
            bool reset = GUILayout.Button(new GUIContent("d",
                "back to the code default (today's look): " + def),
                off ? LabStyle.BtnTiny : LabStyle.BtnTinyOff, GUILayout.Width(20f), GUILayout.Height(18f));
            GUILayout.EndHorizontal();
            if (reset && off) nv = def;
            if (nv != v) {
                v = nv;
                return true;
            }
            return false;
        }

        public static bool Bool(string key, GUIContent label, ref bool v, bool def, float labelW) {
            bool off = v != def;
            bool nv = v;
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, off ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(labelW));
            if (GUILayout.Button(v ? "ON" : "OFF", v ? LabStyle.BtnOn : LabStyle.Btn,
                GUILayout.Width(70f))) nv = !v;
            GUILayout.FlexibleSpace();
            bool reset = GUILayout.Button(new GUIContent("d",
                "back to the code default (today's look): " + (def ? "ON" : "OFF")),
                off ? LabStyle.BtnTiny : LabStyle.BtnTinyOff, GUILayout.Width(20f), GUILayout.Height(18f));
            GUILayout.EndHorizontal();
            if (reset && off) nv = def;
            if (nv != v) {
                v = nv;
                return true;
            }
            return false;
        }

        public static bool Pick(bool on, string text, params GUILayoutOption[] o) =>
            GUILayout.Button(text, on ? LabStyle.BtnOn : LabStyle.Btn, o);

        public static bool Pick(bool on, GUIContent c, params GUILayoutOption[] o) =>
            GUILayout.Button(c, on ? LabStyle.BtnOn : LabStyle.Btn, o);

        /// a button earlier in the same OnGUI rebuilt what stands there; unity warns
        /// once per frame ("GUILayout: Layout Event -> Layout does not match index")
        /// and clicks on the new layout are lost until the next repaint, which the
        /// next mouse move provides   - repaint now instead, off input events only.
        public static void Relayout() {
            var e = Event.current;
            if (e != null && e.type != EventType.Layout && e.type != EventType.Repaint)
                GUIUtility.ExitGUI();
        }

        /// fields are re-read from the shot after a save, an open or a restored backup,
        /// or the old text sits on top of the new value until the next click
        public static void ForgetEdits() {
            _edit.Clear();
            // Setting keyboardControl outside an OnGUI pass is skipped.
            if (Event.current != null) GUIUtility.keyboardControl = 0;
        }
    }
}

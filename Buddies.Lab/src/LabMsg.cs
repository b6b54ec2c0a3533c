using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Lab
{
    /// <summary>
    /// Everything the lab says back — <i>saved 'all'.</i>, <i>BAKED 'all' ...</i>,
    /// <i>REFUSED: 1 error(s) ...</i> — classified, shown and remembered with its time.
    ///
    /// Three parts. <b>LabMsg.Say</b> is the one place a message is sent. <b>Draw</b> is the status
    /// bar printing it: wrapped to the bar, cut with an ellipsis when it will not fit in two lines,
    /// with a LOG button beside it.
    /// And <b>DrawLog</b> is the <b>LOG</b> overlay — the whole record, modal, closed by CLOSE, Esc or
    /// a tap outside it.
    /// </summary>
    internal static class LabMsg
    {
        /// <summary>The last 200.</summary>
        private static readonly List<Entry> _log = new List<Entry>(256);

        private static string _line = "";
        private static MsgKind _kind = MsgKind.Info;
        private static int _version;
        private static GUIStyle _st;            // the bar's own style, coloured per kind
        private static GUIStyle _hint;          // the little line under it
        private static Color _stFor = Color.clear;
        private static bool _logOpen;
        private static Vector2 _logScroll;
        private static readonly Dictionary<Color, GUIStyle> _logSt = new Dictionary<Color, GUIStyle>();

        /// <summary>The current line.</summary>
        public static string Line => _line;

        /// <summary>Its kind — green done, amber warning, red refused.</summary>
        public static MsgKind Kind => _kind;

        /// <summary>Bumped on every Say.</summary>
        public static int Version => _version;

        /// <summary>Every message kept, oldest first, each with its time.</summary>
        public static IList<Entry> Log => _log;

        internal struct Entry
        {
            public DateTime T;
            public string Text;
            public MsgKind Kind;
        }

        /// <summary>Say it, classified. The ONE place a lab message is sent.</summary>
        public static void Say(string text, MsgKind kind)
        {
            _line = text ?? "";
            _kind = kind;
            _version++;
            LabShip.Dirty();
            // The log keeps an Ascii copy, while the bar shows the raw line, so the bar and the
            // log can differ for the same message.
            _log.Add(new Entry { T = DateTime.Now, Text = LabText.Ascii(_line), Kind = kind });
            while (_log.Count > 200) _log.RemoveAt(0);
            // The player log mirror: refused and warning messages go out as warnings.
            string pl = "[LAB] " + LabText.Ascii(_line);
            // Info and Done go out as plain log lines.
            if (kind == MsgKind.Refused || kind == MsgKind.Warn) Debug.LogWarning(pl);
            else Debug.Log(pl);
        }

        /// <summary>Picks a kind from the text of a message and whether it was a warning.</summary>
        public static MsgKind Classify(string text, bool warn)
        {
            string t = (text ?? "").TrimStart();
            if (warn)
            {
                // A warning whose text says something cannot be done is red, not amber.
                if (t.IndexOf("REFUSED", StringComparison.Ordinal) >= 0
                    || t.StartsWith("NOT ", StringComparison.Ordinal)
                    || t.StartsWith("cannot", StringComparison.OrdinalIgnoreCase)
                    || t.IndexOf("FAILED", StringComparison.Ordinal) >= 0
                    || t.StartsWith("bake failed", StringComparison.OrdinalIgnoreCase)
                    || t.IndexOf("NOT READY", StringComparison.Ordinal) >= 0)
                    return MsgKind.Refused;
                return MsgKind.Warn;
            }
            // Messages sent without the warning flag only become Done on these openings; any other
            // text stays Info.
            if (t.StartsWith("saved", StringComparison.OrdinalIgnoreCase) || t.StartsWith("BAKED", StringComparison.Ordinal)
                || t.StartsWith("PUBLISHED", StringComparison.Ordinal) || t.StartsWith("loaded", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("opened", StringComparison.OrdinalIgnoreCase) || t.StartsWith("BUILT", StringComparison.Ordinal)
                || t.StartsWith("INSTALLED", StringComparison.Ordinal) || t.StartsWith("PREVIEW ON PHONE:", StringComparison.Ordinal))
                return MsgKind.Done;
            return MsgKind.Info;
        }

        public static Color ColorOf(MsgKind k) => k == MsgKind.Done ? LabStyle.Green : k == MsgKind.Warn ? LabStyle.Amber : k == MsgKind.Refused ? LabStyle.Red : LabStyle.Ink;
        public static string Mark(MsgKind k) => k == MsgKind.Refused ? "X" : k == MsgKind.Warn ? "!" : k == MsgKind.Done ? "=" : "-";

        /// <summary>The overlay's open flag.</summary>
        public static bool LogOpen { get { return _logOpen; } set { _logOpen = value; } }

        /// <summary>
        /// The status bar's own text — the line, wrapped, coloured by its kind, with a hint under a
        /// short line and a LOG button that toggles the overlay. Over two lines, the text is cut and
        /// ends in " ... (LOG)".
        /// </summary>
        public static void Draw(Rect r, string hint)
        {
            // Styles are built on the first Draw, because GUIStyle copies of skin styles need a
            // live GUI; Fit depends on _st, so Fit must only run after this.
            if (_st == null)
            {
                _st = new GUIStyle(LabStyle.Status) { wordWrap = true, clipping = TextClipping.Clip, alignment = TextAnchor.UpperLeft };
                _hint = new GUIStyle(LabStyle.Small) { wordWrap = false, clipping = TextClipping.Clip };
            }
            Color want = ColorOf(_kind);
            // The colour is written only when the kind's colour changes, so most frames leave the
            // shared style untouched.
            if (want != _stFor) { _st.normal.textColor = want; _stFor = want; }
            // When the line would not fit in two lines, show the longest head of it that does.
            Rect tx = new Rect(r.x + 10f, r.y + 3f, r.width - 64f - 26f, r.height - 6f);
            float lh1 = _st.lineHeight + 1f;
            float h = _st.CalcHeight(new GUIContent(_line), tx.width);
            string show = _line;
            // The 2.2 threshold, against 2.0 for the fit, leaves a line that barely measures over
            // two lines uncut. With a 20px line height, lh1 is 21, so the cut starts above 46.2px
            // and the head is fitted to 42px.
            if (h > lh1 * 2.2f) show = Fit(_line, tx.width, lh1 * 2f);
            GUI.Label(new Rect(tx.x, tx.y, tx.width, lh1 * 2f + 2f), show, _st);
            // The hint only fits under a text of about one line, since it is drawn one line height
            // down, inside the same two-line box.
            if (h <= lh1 * 1.2f && !string.IsNullOrEmpty(hint))
                GUI.Label(new Rect(tx.x, tx.y + lh1 + 2f, tx.width, lh1), hint, _hint);
            if (GUI.Button(new Rect(r.xMax - 64f - 8f, r.y + (r.height - 26f) * 0.5f, 64f, 26f), new GUIContent("LOG", "the last 200 messages, with their times"), _logOpen ? LabStyle.BtnOn : LabStyle.Btn))
                _logOpen = !_logOpen;
        }

        /// <summary>The longest head of the message that fits in h (at w) once " ... (LOG)" is on its
        /// end — a binary search.</summary>
        private static string Fit(string s, float w, float h)
        {
            int lo = 0, hi = s.Length;
            while (lo < hi)
            {
                // Upper midpoint, so that setting lo = mid always moves the search forward; with
                // (lo+hi)/2 a range of lo and lo+1 would loop for ever. The result is 0 when not
                // even the ellipsis alone fits.
                int mid = (lo + hi + 1) / 2;
                // The 1.1 allowance on h keeps CalcHeight's rounding from throwing away a head
                // that really does fill two lines.
                if (_st.CalcHeight(new GUIContent(s.Substring(0, mid) + "  ... (LOG)"), w) <= h * 1.1f) lo = mid; else hi = mid - 1;
            }
            return s.Substring(0, lo) + "  ... (LOG)";
        }

        /// <summary>
        /// The LOG overlay — the whole record with its time on every line, in a scroll view.
        /// COPY ALL puts every line on the clipboard.
        /// </summary>
        public static void DrawLog(Rect area)
        {
            if (!_logOpen) return;
            Rect panel = new Rect(area.x + area.width * 0.12f, area.y + area.height * 0.12f, area.width * 0.76f, area.height * 0.76f);
            // The shade covers the whole area before the panel, so everything behind the overlay
            // is dimmed.
            LabStyle.Fill(area, LabStyle.TexShade);
            LabStyle.Fill(panel, LabStyle.TexPanel);
            GUILayout.BeginArea(new Rect(panel.x + 12f, panel.y + 10f, panel.width - 24f, panel.height - 20f));
            GUILayout.BeginHorizontal();
            GUILayout.Label("THE LOG  (the last " + _log.Count + " messages)", LabStyle.Title);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(new GUIContent("COPY ALL", "copy every line to the clipboard"), LabStyle.Btn, GUILayout.Width(96f), GUILayout.Height(28f)))
            {
                var sb = new System.Text.StringBuilder();
                // Lines hold HH:mm:ss only, so entries from different days look the same on the
                // clipboard.
                foreach (Entry e in _log) sb.Append(e.T.ToString("HH:mm:ss")).Append(' ').Append(Mark(e.Kind)).Append(' ').Append(e.Text).Append('\n');
                GUIUtility.systemCopyBuffer = sb.ToString();
            }
            if (GUILayout.Button("CLOSE", LabStyle.BtnPri, GUILayout.Width(80f), GUILayout.Height(28f))) _logOpen = false;
            GUILayout.EndHorizontal();
            _logScroll = GUILayout.BeginScrollView(_logScroll, false, true);
            for (int i = 0; i < _log.Count; i++)
            {
                Entry e = _log[i];
                // Warn rows reuse LabelOn, not an amber style, while Done and Refused rows take
                // cached coloured copies of Label.
                GUIStyle row = e.Kind == MsgKind.Info ? LabStyle.Label : e.Kind == MsgKind.Done ? LogStyle(LabStyle.Green) : e.Kind == MsgKind.Warn ? LabStyle.LabelOn : LogStyle(LabStyle.Red);
                GUILayout.Label(e.T.ToString("HH:mm:ss") + "  " + Mark(e.Kind) + "  " + e.Text, row);
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            // Esc or a tap outside closes it; other mouse and scroll events stay with the panel.
            Event e2 = Event.current;
            // Esc closes the overlay but does not return, so the rest of this event still runs for
            // the panel.
            if (e2.type == EventType.KeyDown && e2.keyCode == KeyCode.Escape) { _logOpen = false; e2.Use(); }
            // Only a MouseDown outside the panel closes it; drags and ups outside are swallowed by
            // the next line, so nothing under the overlay sees them.
            if (e2.isMouse && !panel.Contains(e2.mousePosition) && e2.type == EventType.MouseDown) { _logOpen = false; e2.Use(); return; }
            // The overlay is drawn after the panel's controls, so this Use only keeps events from
            // whatever is handled after it; it makes the overlay modal for later GUI code.
            if (e2.isMouse || e2.type == EventType.ScrollWheel) e2.Use();
        }
        private static GUIStyle LogStyle(Color c)
        {
            // The cache is keyed by colour, so only one style is ever made for each colour.
            if (!_logSt.TryGetValue(c, out GUIStyle s)) { s = new GUIStyle(LabStyle.Label); s.normal.textColor = c; _logSt[c] = s; }
            return s;
        }
    }
}

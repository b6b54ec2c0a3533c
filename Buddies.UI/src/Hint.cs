using UnityEngine;

namespace Buddies.UI
{
    // Hover hints: a name and its words shown in a bubble next to the control under the pointer.
    // Noted keys are areas the bubble tries not to cover.
    public static partial class Hint
    {
        // Keys noted this frame (screen coords).
        const int MAX_KEYS = 32; static readonly Rect[] _keys = new Rect[MAX_KEYS]; static int _nKeys, _keysFrame = -1;
        /// <summary>
        /// Must be called in every event pass, not just Repaint, so press and release reach Track
        /// and touch hints stay correct.
        /// </summary>
        public static void For(Rect key, string name, string words)
        {
            Event e = Event.current;
            if (e == null) return;
            Track(e);
            if (e.type != EventType.Repaint) return;
            // Every key drawn is noted as an area to avoid even when it gets no hint itself.
            Note(key);
            if (!GUI.enabled || GUI.color.a < 0.35f) return; // disabled or dimmed controls get no hint
            Vector2 m = e.mousePosition;
            // The mouse is checked in the control's GUI space, as the key rect is, before any
            // conversion.
            if (!key.Contains(m) || Modal.Covers(m)) return;
            if (Touch && !_down) return; // touch: only while pressed
            Ask(key, name, words);
        }
        public static void For(Rect key, string words) { For(key, null, words); }

        // Shows the hint for the key regardless of hover.
        public static void Show(Rect key, string name, string words)
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.Repaint) return;
            Note(key);
            Ask(key, name, words);
        }

        // Notes an area the bubble should avoid, without words of its own.
        public static void Block(Rect r) { Event e = Event.current; if (e == null || e.type != EventType.Repaint) return; Note(r); }

        // ---- internals -------------------------------------------------------------
        static Rect ToScreen(Rect r)
        {
            // Both corners are converted and re-ordered so a mirrored or rotated GUI matrix still
            // gives a positive-size rect.
            Vector2 a = GUIUtility.GUIToScreenPoint(new Vector2(r.xMin, r.yMin));
            Vector2 b = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        static void Note(Rect r)
        {
            int f = Time.frameCount;
            // The list resets on the first note of a new frame; past 32 keys the rest are dropped
            // without notice.
            if (_keysFrame != f) { _keysFrame = f; _nKeys = 0; }
            if (_nKeys < MAX_KEYS) _keys[_nKeys++] = ToScreen(r);
        }

        static Rect _askKey; static string _askName, _askWords; static int _askFrame = -1;
        static void Ask(Rect key, string name, string words)
        {
            // A hint with neither name nor words is never shown and does not create the view.
            if (string.IsNullOrEmpty(words) && string.IsNullOrEmpty(name)) return;
            Wake();
            // Stored in screen space because Draw resets GUI.matrix before drawing.
            _askKey = ToScreen(key); _askName = name; _askWords = words; _askFrame = Time.frameCount;
        }

        static bool _down;
        /// <summary>
        /// rawType is used so presses still register when the event was consumed or its type
        /// changed by another control.
        /// </summary>
        static void Track(Event e) { EventType rt = e.rawType; if (rt == EventType.MouseDown) _down = true; else if (rt == EventType.MouseUp) _down = false; }

        static Hint.View _view;
        static void Wake()
        {
            // One persistent view serves every hint and survives scene loads.
            if (_view != null) return;
            var go = new GameObject("hint");
            Object.DontDestroyOnLoad(go);
            _view = go.AddComponent<Hint.View>();
        }
    }
}

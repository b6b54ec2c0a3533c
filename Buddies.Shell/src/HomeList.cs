using UnityEngine;
using Buddies.UI;

namespace Buddies.Shell
{
    /// <summary>
    /// One scrolling list of the home screen: Begin before its rows, End after them. The wheel and
    /// a drag move it (a drag coasts on when let go); a press that only taps stays a tap, so the
    /// rows' keys still work. Y is the offset, Max the furthest it goes. An Across list runs
    /// sideways: its content and Y are widths.
    /// </summary>
    public sealed class HomeList
    {
        /// <summary>How far a press must travel before it is a drag and not a tap.</summary>
        const float DragFrom = 6f;

        public float Y;
        public float Max { get; private set; }
        /// <summary>True from the moment a press became a drag until its release has been seen.</summary>
        public bool Dragging { get; private set; }
        public bool Across;

        readonly Fling _fling = new Fling();
        bool _down;
        Vector2 _from, _last;

        public void Begin(Rect view, float content, float s)
        {
            Event e = Event.current;
            float room = Across ? view.width : view.height;
            Max = Mathf.Max(0f, content - room);
            if (Max <= 0f) { Y = 0f; _down = false; Dragging = false; _fling.Stop(); return; }

            // A list on a disabled page (under a sheet) takes no input.
            bool live = GUI.enabled;
            if (live && e.type == EventType.ScrollWheel && view.Contains(e.mousePosition))
            {
                // One wheel step moves 40 units, a touch pad's small deltas less.
                Y += UIKit.WheelY(e) * 40f * s;
                _fling.Stop();
                e.Use();
            }
            else if (live && e.type == EventType.MouseDown && e.button == 0 && view.Contains(e.mousePosition))
            {
                // Not used: the keys under the press still see it.
                _down = true; _from = _last = e.mousePosition;
                _fling.Down();
            }
            else if (live && e.type == EventType.MouseDrag && _down)
            {
                Vector2 p = e.mousePosition;
                if (!Dragging && (p - _from).magnitude >= DragFrom * s) Dragging = true;
                if (Dragging)
                {
                    float d = Across ? _last.x - p.x : _last.y - p.y;
                    float was = Y;
                    Y = Mathf.Clamp(Y + d, 0f, Max);
                    _fling.Moved(Y - was, Y);
                    e.Use();
                }
                _last = p;
            }
            // The coast runs on its own between drags; a held press measures its speed.
            Y = _fling.Tick(Y, Max, _down);
        }

        public void End(Rect view, float content, float s)
        {
            Event e = Event.current;
            // A release anywhere ends the press; a drag stays a drag through this release, so the
            // rows' keys read it as one and do not fire.
            if (e.rawType == EventType.MouseUp && _down)
            {
                _down = false;
                if (Dragging) { Dragging = false; if (e.type == EventType.MouseUp) e.Use(); }
            }
            float room = Across ? view.width : view.height;
            if (Max <= 0f || e.type != EventType.Repaint || content <= 0f) return;
            float frac = room / content, pos = Max > 0f ? Y / Max : 0f;
            if (Across) return;   // the sideways strip draws its own bar
            Plain.ScrollBar(new Rect(view.xMax - 12f * s, view.y + 4f * s, 10f * s, view.height - 8f * s), frac, pos, Dragging);
        }
    }
}

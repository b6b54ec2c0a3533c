using System;
using UnityEngine;

namespace Buddies.UI
{
    /// <summary>
    /// The modal cover and the modal bits.
    ///
    /// A modal registers its panel's rect from a Repaint while it is
    /// visible. Every disc asks Hit() before it hit-tests, so a tap that
    /// lands on an open sheet never reaches the button drawn behind it.
    /// </summary>
    public static class Modal
    {
        // One bit per sheet.
        public const int SYS = 1, AUTH = 2, CODEX = 4, MARKET = 8,
                         CIRCUIT = 16, WALL = 32, OPERATOR = 64,
                         DAILY = 128, HOME = 256;
        private static int _open;
        public const int MORE = 0;
        private const int COVERS = 4;

        public static bool Any { get { return _open != 0; } }
        public static bool IsOpen(int bit) { return (_open & bit) != 0; }
        public static void Set(int bit, bool open)
        {
            if (open) _open |= bit; else _open &= ~bit;
        }

        private static readonly Rect[] _cover = new Rect[4];
        private static readonly int[] _coverF = new[] { -9, -9, -9, -9 };

        /// <summary>A sheet names the panel it owns -- from a Repaint --
        /// or uncovers. The id keeps a closing sheet from removing any
        /// cover but its own.</summary>
        public static void Cover(int id, Rect r)
        {
            if (UnityEngine.Event.current == null
                || UnityEngine.Event.current.type != EventType.Repaint)
                return;
            // The id indexes a four-slot table, so only 0 to 3 are valid; anything else throws.
            _cover[id] = r;
            // The frame stamp is what Covers tests, so a sheet that stops painting stops covering
            // within two frames even if it never calls Uncover.
            _coverF[id] = Time.frameCount;
        }

        /// <summary>
        /// -9 is far enough behind any frame count that now - -9 is never 1 or less, so the slot
        /// reads as empty.
        /// </summary>
        public static void Uncover(int id) { _coverF[id] = -9; }

        /// <summary>Whether a point lies in a cover painted this frame or
        /// the frame before.</summary>
        public static bool Covers(Vector2 p)
        {
            int now = Time.frameCount;
            for (int i = 0; i < _cover.Length; i++)
                if (now - _coverF[i] <= 1 && _cover[i].Contains(p)) return true;
            return false;
        }

        /// <summary>The press check, for a disc's own rect: a covered
        /// point comes back as an empty rect, so GUI.Button at that spot
        /// cannot fire.</summary>
        public static Rect Hit(Rect r)
        {
            // Outside an OnGUI pass there is no event, and the rect passes through untouched.
            Event e = Event.current;
            if (e == null) return r;
            // Repaint and Layout pass through unchanged, so the layout
            // pass and the repaint pass agree.
            if (e.type == EventType.Repaint || e.type == EventType.Layout)
                return r;
            if (!Covers(e.mousePosition)) return r;
            // A zero-size rect at the same corner keeps the control's position, but no pointer can
            // land inside it, so the press is swallowed.
            return new Rect(r.x, r.y, 0f, 0f);
        }
    }
}

/*
 * Records where the guide's requested target was last drawn on screen. A caller picks the target
 * with WantPanel, WantId or WantNone, and each real change resets the recorded frame so the old
 * rect is not reported for the new target. Panels report their rect through Placed during Repaint,
 * which counts placements per frame to pick the n-th one. Id-based controls report through Target,
 * with GUI coordinates, or TargetScreen, with screen coordinates. Seen then returns the last rect
 * only while it is recent.
 */
using System;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.UI
{
    // The guide's pointer: the requested panel (optionally its n-th placement in a frame) or id,
    // and the screen rect where that target was last drawn.
    public static partial class Guide
    {
        public static bool On;

        private static UiPanel _wantPanel;
        private static int _wantIndex = -1;
        private static string _wantId;
        private static Rect _rect;
        private static int _frame = -1;
        private static int _countFrame = -1;
        private static int _count;

        public static void WantPanel(UiPanel p, int index = -1)
        {
            // Asking again for the same target returns early, so a caller repeating the request
            // each frame keeps the recorded rect instead of resetting it.
            if (ReferenceEquals(p, _wantPanel) && index == _wantIndex && _wantId == null)
                return;
            _wantPanel = p;
            _wantIndex = index;
            _wantId = null;
            _frame = -1;
        }
        public static void WantId(string id)
        {
            // The early return applies only when no panel is wanted, because a wanted panel means
            // the id request is a real switch.
            if (_wantPanel == null && string.Equals(id, _wantId, StringComparison.Ordinal))
                return;
            _wantPanel = null;
            _wantIndex = -1;
            _wantId = id;
            _frame = -1;
        }
        public static void WantNone()
        {
            _wantPanel = null;
            _wantIndex = -1;
            _wantId = null;
            _frame = -1;
        }
        public static string WantedId => _wantId;
        public static UiPanel WantedPanel => _wantPanel;

        /// <summary>
        /// The n-th placement in a frame is matched by ordinal: index 2 records the third Repaint
        /// placement, and index -1 records only the first (ordinal 0).
        /// </summary>
        internal static void Placed(UiPanel p, Rect guiRect)
        {
            if (_wantPanel == null || !ReferenceEquals(p, _wantPanel))
                return;
            var e = Event.current;
            // Only Repaint counts, so the frame's other event passes do not advance the ordinal
            // and shift which placement matches.
            if (e == null || e.type != EventType.Repaint)
                return;
            var f = Time.frameCount;
            if (_countFrame != f) // the count restarts every frame
            {
                _countFrame = f;
                _count = 0;
            }
            var ordinal = _count++;
            if (_wantIndex >= 0)
            {
                if (ordinal != _wantIndex)
                    return;
            }
            else if (ordinal > 0)
                return;
            _rect = GUIUtility.GUIToScreenRect(guiRect);
            _frame = f;
        }

        public static void Target(string id, Rect guiRect)
        {
            if (!On || _wantId == null || id == null) return;
            // The reference check is a shortcut before the ordinal string comparison.
            if (!ReferenceEquals(id, _wantId) && !string.Equals(id, _wantId, StringComparison.Ordinal)) return;
            var e = Event.current;
            // With no current Event (a call from outside OnGUI), the rect is stored as given;
            // inside OnGUI only Repaint records.
            if (e != null && e.type != EventType.Repaint) return;
            _rect = e != null ? GUIUtility.GUIToScreenRect(guiRect) : guiRect;
            _frame = Time.frameCount;
        }
        // Rect already in screen space.
        public static void TargetScreen(string id, Rect screenRect)
        {
            if (!On || _wantId == null || id == null) return;
            if (!ReferenceEquals(id, _wantId) && !string.Equals(id, _wantId, StringComparison.Ordinal)) return;
            _rect = screenRect;
            _frame = Time.frameCount;
        }
        // Most recent target rect, if it was recorded within maxAge frames.
        public static bool Seen(out Rect r, int maxAge = 3)
        {
            r = _rect;
            // After any Want call _frame is -1, so this stays false until the new target is drawn;
            // a rect recorded at frame 100 with maxAge 3 is reported through frame 103.
            return _frame >= 0 && Time.frameCount - _frame <= maxAge;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace Buddies.UI
{
    // Keeps a window's scroll position with the page that was loaded, and
    // carries it into a page that is about to be drawn.
    public sealed class ScrollKeep
    {
        readonly Dictionary<string, float> _at = new Dictionary<string, float>();
        float _want = -1f;

        // The scroll a page should open at, or 0 to open at top.
        public float Recall(string page)
        {
            float s;
            // Any saved negative is raised to 0, so _want is never negative after a Recall and is
            // always applied.
            _want = page != null && _at.TryGetValue(page, out s) ? Mathf.Max(0, s) : 0;
            return _want;
        }

        // Call each frame BEFORE drawing, with the metrics as they stand. A
        // wanted position is held until there is content to place it in, then
        // applied once; after that the reader's own scroll is only clamped.
        public float Settle(float scroll, float maxScroll, float contentH)
        {
            if (_want >= 0)
            {
                // The wanted value is passed back unclamped while there is no content yet.
                if (contentH <= 0) return _want;          // nothing laid out yet: keep waiting
                scroll = _want; _want = -1;
            }
            return Mathf.Clamp(scroll, 0, Mathf.Max(0, maxScroll));
        }

        // Remember the scroll, unless a want is still owed (the last draw never
        // honoured it - that is a clamp, not the reader moving).
        public void Note(string page, float scroll)
        {
            // Nothing is noted while a want is pending, so a clamped first frame never overwrites
            // the saved position.
            if (_want >= 0 || page == null) return;
            _at[page] = scroll;
        }

        // Open this page at the top (a deliberate new open).
        public void Forget(string page)
        {
            _want = -1;
            if (page != null) _at[page] = 0;
        }
    }
}

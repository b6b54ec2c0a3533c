using System.Collections.Generic;

namespace Buddies.Cards.Codex
{
    // Where the Codex is paged to, and how it gets there. Pure logic:
    // the controller owns the drawer, this owns the addressing.
    public sealed class CodexNav
    {
        struct Entry
        {
            public string Chapter;   // the chapter to return to
            public float Scroll;     // ...and how far along it was
        }

        // Every page hopped off by a see-also is remembered here, so
        // the way off always works: B/ESC walks back down, and once it
        // is empty the chapter returns to the contents or closes.
        readonly List<Entry> _stack = new List<Entry>();

        // Set only by OpenAt: the keyed point (0..1) the opened
        // chapter scrolls to. -1 otherwise.
        public float Frac = -1f;

        public CodexPage Page;
        public string Chapter;
        public string Section;   // the match the player asked for (informational)
        public float Scroll;
        public bool ScrollPending;  // a popped page wants this scroll, once its units are laid out

        // Set when you TURNED the page to this chapter (a contents row
        // or a see-also), clear when you opened a chapter FROM the
        // desk's chapter index.
        public bool FromContents;

        // How many pages deep the chain is right now (0 = none).
        public int Depth { get { return _stack.Count; } }

        // Page 1, clean: no stack, back at the top.
        public void OpenContents()
        {
            // Clearing the stack means a Back from the contents page always closes.
            Page = CodexPage.Contents;
            Chapter = null;
            Section = null;
            _stack.Clear();
            FromContents = false;
            Scroll = 0f;
            ScrollPending = false;
            Frac = -1f;
        }

        public void Open(string chapter, string section, bool fromContents)
        {
            Page = CodexPage.Chapter;
            Chapter = chapter;
            Section = section;
            // Open drops the back history. Only Jump builds it.
            _stack.Clear();
            FromContents = fromContents;
            Scroll = 0f;
            ScrollPending = false;
            Frac = -1f;
        }

        // Open to a chapter AND scroll it down to a keyed point.
        public void OpenAt(string chapter, float frac, bool fromContents)
        {
            Open(chapter, null, fromContents);
            // Clamped to 0..1, so 1.4 opens at 1 and -0.2 opens at 0.
            Frac = frac < 0f ? 0f : (frac > 1f ? 1f : frac);
        }

        // A SEE-ALSO: the live chapter is PUSHED, the target opened
        // clean at the top. scrollNow is where the page is standing,
        // so B/ESC returns to the same place.
        public void Jump(string chapter, string section, float scrollNow)
        {
            // Only a live chapter is pushed. A jump made from the contents page leaves nothing to
            // return to, so Back then goes to contents or closes.
            if (Page == CodexPage.Chapter && Chapter != null)
                _stack.Add(new Entry { Chapter = Chapter, Scroll = scrollNow });
            Page = CodexPage.Chapter;
            Chapter = chapter;
            Section = section;
            Scroll = 0f;
            ScrollPending = false;
            Frac = -1f;
        }

        // One back: a pile page re-reads its remembered place; a
        // chapter returns to the contents when not asked by key or
        // when it was TURNED TO; anything else closes.
        public CodexBack Back(bool key)
        {
            // Cleared first, so neither a popped page nor the contents page scrolls to a stale
            // keyed point.
            Frac = -1f;   // the keyed point is for the page you ARRIVE at, not a reopen
            if (_stack.Count > 0)
            {
                Entry e = _stack[_stack.Count - 1];
                _stack.RemoveAt(_stack.Count - 1);
                Page = CodexPage.Chapter;
                Chapter = e.Chapter;
                Section = null;
                Scroll = e.Scroll;
                // The caller applies Scroll after layout. Before layout the page height would
                // clamp the restored position.
                ScrollPending = true;
                return CodexBack.Popped;
            }
            // With the stack empty, a chapter returns to the contents unless the key was used on a
            // chapter opened from the desk index. The contents page itself always closes.
            if (Page == CodexPage.Chapter && (!key || FromContents))
            {
                OpenContents();
                return CodexBack.Contents;
            }
            return CodexBack.Close;
        }
    }
}

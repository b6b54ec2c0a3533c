using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.UI;
using Buddies.Body;
using Buddies.Cards.Consoles;

namespace Buddies.Cards.Codex
{
    public sealed class CodexItem
    {
        public CodexItemKind Kind;
        public float Y, H, A, B, C;
        public CodexChapter Chapter;
        public CodexSection Section;
        public CodexBlock Block;
        public CodexRow Row;
        public CodexHit Hit;
        /// <summary>The headline, the table name, the strapline, the count, a link's text: the one string the item paints.</summary>
        public string Text, Sub;
        public float Panel;
        public int Idx;
        public int Sub0, SubN;
        public float D;
        public CodexChapter Next, Prev;

        /// <summary>The resting state of a slot: a gap of zero. The flow only creates these.</summary>
        public void Reset()
        {
            // Slots are reused between pages, so every field has to be cleared, or payload from
            // the last page would leak into this one.
            Kind = CodexItemKind.Gap;
            Y = H = A = B = C = D = Panel = 0;
            Idx = 0;
            Sub0 = SubN = 0;
            Chapter = null; Section = null; Block = null; Row = null; Hit = null;
            Text = Sub = null; Next = Prev = null;
        }

        public bool Tappable
        {
            get
            {
                // Contents and Continue rows can only be tapped when they point at a chapter.
                return Kind == CodexItemKind.Link || Kind == CodexItemKind.ResultRow
                    || (Kind == CodexItemKind.ContentsRow && Chapter != null)
                    || Kind == CodexItemKind.Chips || Kind == CodexItemKind.End
                    || (Kind == CodexItemKind.Continue && Chapter != null);
            }
        }
    }
    public sealed class CodexFlow
    {
        private readonly List<CodexItem> _items = new List<CodexItem>(256);
        private int _n;
        public float Height;

        public int Count { get { return _n; } }
        public CodexItem this[int i] { get { return _items[i]; } }

        public void Reset()
        {
            // Items are kept and reused, not freed. Count hides whatever is left past _n.
            _n = 0;
            Height = 0;
        }

        /// <summary>
        /// Append one item at the current height. Returns it so the caller sets its payload.
        /// <paramref name="h"/> is the row height; the panel height defaults to the same and is
        /// stretched by the caller for items whose panel differs.
        /// </summary>
        public CodexItem Add(CodexItemKind kind, float h)
        {
            CodexItem it;
            if (_n < _items.Count)
            {
                // An existing slot is reused so that rebuilding a page does not allocate.
                it = _items[_n];
            }
            else
            {
                it = new CodexItem();
                _items.Add(it);
            }
            _n++;
            it.Reset();
            it.Kind = kind;
            // Each item starts where the last one ended, which keeps Y ascending and contiguous.
            // First and At rely on that.
            it.Y = Height;
            it.H = h;
            it.Panel = h;
            Height += h;
            return it;
        }

        /// <summary>Binary search: the first item whose span reaches the viewport top. O(log n) per frame.</summary>
        public int First(float top)
        {
            // Items are ordered and contiguous, so this is a lower-bound search on Y + H.
            int lo = 0, hi = _n;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                CodexItem it = _items[mid];
                // The search needs Y + H to be non-decreasing. A negative height from the caller
                // would break it.
                if (it.Y + it.H > top) hi = mid; else lo = mid + 1;
            }
            return lo;
        }

        /// <summary>Index of the item covering y, or -1 when y is past the end.</summary>
        public int At(float y)
        {
            int i = First(y);
            // When top falls exactly on a shared edge, the later item is the one returned.
            return i < _n && _items[i].Y <= y ? i : -1;
        }

        /// <summary>The SectionHead item of a section, or null. Linear: per page, not per frame.</summary>
        public CodexItem HeadOf(CodexSection sec)
        {
            for (int i = 0; i < _n; i++)
            {
                if (_items[i].Kind == CodexItemKind.SectionHead && _items[i].Section == sec)
                    return _items[i];
            }
            return null;
        }
    }
}

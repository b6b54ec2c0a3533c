using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.UI
{
    // The text pipeline. Runs on EVERY string the game or a mod draws, so it has to be nearly free when
    // there is nothing to change. It does no loading and no file reading; it only swaps strings that it
    // is handed.
    public static class Txt
    {
        public const byte WORD  = 0;
        public const byte EXACT = 1;
        public const byte ANY   = 2;

        public const byte SCREENS  = 1;
        public const byte CODEX    = 2;
        public const byte TUTORIAL = 4;
        public const byte ALL      = 7;

        public sealed class Swap
        {
            public string   Find  = "";
            public string   With  = "";
            public byte     Mode;
            public bool     MatchCase;
            public byte     Where = 7;
        }

        static Swap[] _list = new Swap[0];
        static bool _screens;

        static readonly Dictionary<string, string> _memo = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly HashSet<string> _outs = new HashSet<string>(StringComparer.Ordinal);
        const int MEMO_CAP = 8192;

        public static int Version { get; private set; }

        public static IList<Swap> Swaps { get { return _list; } }
        public static string Source { get; private set; }

        // Why a swap would not take, for the editor to show. Null means fine.
        public static string Problem(Swap s)
        {
            if (s == null) return "no swap";
            if (string.IsNullOrEmpty(s.Find)) return "an empty FIND";
            if (s.Mode > ANY) return "an unknown match mode " + s.Mode;
            if ((s.Where & ALL) == 0) return "it applies nowhere";
            string w = s.With ?? "";
            for (int i = 0; i < s.Find.Length; i++)
            {
                char c = s.Find[i];
                // Only printable ASCII from 32 to 126 is allowed, and '<' and '>' are refused.
                // This keeps matches away from tag brackets, which ReplaceAll skips.
                if (c < 32 || c > 126 || c == '<' || c == '>')
                    return "FIND holds a character the screens cannot show (" + (int)c + ")";
            }
            for (int i = 0; i < w.Length; i++)
            {
                char c = w[i];
                if (c < 32 || c > 126 || c == '<' || c == '>')
                    return "WITH holds a character the screens cannot show (" + (int)c + ")";
            }
            return null;
        }

        // Install the swaps found for this install. Empty list = vanilla text, everywhere.
        public static void Set(IList<Swap> swaps, string source)
        {
            List<Swap> clean = new List<Swap>();
            if (swaps != null)
                for (int i = 0; i < swaps.Count; i++)
                {
                    Swap s = swaps[i];
                    string why = Problem(s);
                    if (why != null) { Debug.Log("[TEXT] swap " + i + " skipped: " + why); continue; }
                    // Each rule is stored as a copy, so later edits to the caller's Swap objects
                    // do not change the installed list until Set is called again.
                    clean.Add(new Swap { Find = s.Find, With = s.With ?? "", Mode = s.Mode, MatchCase = s.MatchCase, Where = s.Where });
                }
            _list = clean.ToArray();

            // This flag is recomputed from the new list so that Say can skip swapping entirely
            // when no rule targets SCREENS.
            _screens = false;
            for (int i = 0; i < _list.Length; i++)
                if ((_list[i].Where & SCREENS) != 0) { _screens = true; break; }

            // Cached results belong to the old list and would return stale swaps, so they are
            // cleared here.
            _memo.Clear();
            _outs.Clear();
            Source = source ?? "";
            // Version changes on every Set, even one with an identical list.
            Version++;
        }

        // The gate. Swaps that reach the screens go through here. Empty input, an empty list and a
        // string nothing touches all return the input unchanged with no allocation.
        public static string Say(string s)
        {
            if (s == null || s.Length == 0) return s;
            if (Harvest) Seen(s);
            // Only swaps that include SCREENS can change text here, so with none of them the call
            // costs a null check, a length check and a flag test.
            if (!_screens) return s;

            string hit;
            if (_memo.TryGetValue(s, out hit)) return hit;
            // An earlier output is returned unchanged. Without this check, a WITH that contains
            // its own FIND would grow on every frame.
            if (_outs.Contains(s)) return s;

            string r = Apply(s, SCREENS);
            // At the cap both tables are dropped together, so the memo never grows past 8192
            // entries and _outs never outlives the memo entries that filled it.
            if (_memo.Count >= MEMO_CAP) { _memo.Clear(); _outs.Clear(); }
            _memo[s] = r;
            // Remember replaced outputs, so a string that was already swapped, if handed back to
            // Say, is passed through as-is instead of being swapped a second time.
            if (!ReferenceEquals(r, s) && r != s) _outs.Add(r);
            return r;
        }

        // For callers that have already decided what they are looking at. Today this hands the text back
        // untouched; the name marks the sites that keep vanilla text on purpose.
        public static string Raw(string s) { return s; }

        // Swap list map for one range. No memo: this is the path the editor uses for the text it shows.
        // Whole-string swaps win outright over partial ones for the same spelling.
        public static string Apply(string s, byte where)
        {
            if (string.IsNullOrEmpty(s) || _list.Length == 0) return s;

            for (int i = 0; i < _list.Length; i++)
            {
                Swap w = _list[i];
                if (w.Mode != EXACT || (w.Where & where) == 0) continue;
                // The first EXACT swap in list order that matches wins, and its result skips every
                // WORD and ANY swap.
                if (w.MatchCase ? s == w.Find : string.Equals(s, w.Find, StringComparison.OrdinalIgnoreCase))
                    return w.MatchCase ? w.With : Cased(w.With, s);
            }

            string cur = s;
            // Partial swaps run in list order, and each one sees the output of the ones before it.
            for (int i = 0; i < _list.Length; i++)
            {
                Swap w = _list[i];
                if (w.Mode == EXACT || (w.Where & where) == 0) continue;
                cur = ReplaceAll(cur, w);
            }
            return cur;
        }

        // Replace every occurrence of one swap. Case-insensitive ones take the case of what they hit.
        public static string ReplaceAll(string s, Swap w)
        {
            string f = w.Find;
            int fl = f.Length;
            if (fl == 0 || s.Length < fl) return s;

            System.Text.StringBuilder sb = null;
            int copied = 0;
            int i = 0;

            while (i <= s.Length - fl)
            {
                // Text between '<' and the next '>' is skipped as a markup tag and never matched.
                // A '<' with no closing '>' is treated as ordinary text.
                if (s[i] == '<')
                {
                    int end = s.IndexOf('>', i + 1);
                    if (end > i) { i = end + 1; continue; }
                }
                // WORD mode needs a non-letter, non-digit character or a string end on both sides.
                // For example, "cat" matches in "a cat." but not in "cats".
                if (Same(s, i, f, w.MatchCase) && (w.Mode == ANY || (Edge(s, i - 1) && Edge(s, i + fl))))
                {
                    // The builder is created only on the first hit, so a string with no match
                    // comes back as the same instance.
                    if (sb == null) sb = new System.Text.StringBuilder(s.Length + 16);
                    sb.Append(s, copied, i - copied);
                    sb.Append(w.MatchCase ? w.With : Cased(w.With, s.Substring(i, fl)));
                    // Matching resumes after the replaced span, so hits never overlap and the
                    // inserted WITH text is never searched again by this swap.
                    i += fl;
                    copied = i;
                    continue;
                }
                i++;
            }
            if (sb == null) return s;
            sb.Append(s, copied, s.Length - copied);
            return sb.ToString();
        }

        static bool Same(string s, int at, string f, bool matchCase)
        {
            for (int k = 0; k < f.Length; k++)
            {
                char a = s[at + k], b = f[k];
                if (a != b && (matchCase || Up(a) != Up(b))) return false;
            }
            return true;
        }

        static char Up(char c)  { return c >= 'a' && c <= 'z' ? (char)(c - 32) : c; }
        static char Low(char c) { return c >= 'A' && c <= 'Z' ? (char)(c + 32) : c; }
        static bool Letter(char c) { return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'); }
        static bool WordChar(char c) { return Letter(c) || (c >= '0' && c <= '9'); }

        // A word boundary: either end of the string, or any character that is not a letter or a digit.
        static bool Edge(string s, int i) { return i < 0 || i >= s.Length || !WordChar(s[i]); }

        // Give a replacement the shape of the text it replaces: all uppercase, lowercased or Capitalised.
        // Anything else is handed back untouched.
        public static string Cased(string with, string matched)
        {
            if (string.IsNullOrEmpty(with) || string.IsNullOrEmpty(matched)) return with ?? "";
            // capRest stays true only if no letter after the first one is uppercase. For example,
            // "Cat" gives Capitalised, "CAT" gives upper, "cAt" leaves WITH as written.
            bool up = false, low = false, capWord0 = false, seen = false, capRest = true;
            for (int i = 0; i < matched.Length; i++)
            {
                char c = matched[i];
                if (!Letter(c)) continue;
                bool upper = c >= 'A' && c <= 'Z';
                if (upper) up = true; else low = true;
                if (!seen) { seen = true; capWord0 = upper; }
                else if (upper) capRest = false;
            }
            // If the matched text has no ASCII letters, such as "42", there is no case to copy.
            if (!seen) return with;

            System.Text.StringBuilder sb = new System.Text.StringBuilder(with.Length);
            // With one letter, "A" counts as all-uppercase, so it takes this branch before the
            // Capitalised check.
            if (up && !low) { for (int i = 0; i < with.Length; i++) sb.Append(Up(with[i])); return sb.ToString(); }
            if (low && !up) { for (int i = 0; i < with.Length; i++) sb.Append(Low(with[i])); return sb.ToString(); }
            if (capWord0 && capRest)
            {
                bool first = false;
                for (int i = 0; i < with.Length; i++)
                {
                    char c = with[i];
                    if (!first && Letter(c)) { sb.Append(Up(c)); first = true; } else sb.Append(Low(c));
                }
                return sb.ToString();
            }
            return with;
        }

        // Text harvesting, off unless switched on.
        public static bool Harvest;
        static readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
        static readonly List<string> _seenOrder = new List<string>();
        const int SEEN_CAP = 4096;

        static void Seen(string s)
        {
            // Swapped outputs are not collected, only source strings. After 4096 distinct strings,
            // new ones are dropped until TakeSeen is called.
            if (_outs.Contains(s) || _seen.Count >= SEEN_CAP) return;
            if (_seen.Add(s)) _seenOrder.Add(s);
        }

        // Hand over the strings seen so far, in the order first seen, and start over.
        public static void TakeSeen(List<string> into)
        {
            if (into != null) into.AddRange(_seenOrder);
            _seen.Clear();
            _seenOrder.Clear();
        }

        // Edit mode: clicked strings for the editor to quote and relocate. One rectangle compare per
        // string drawn, not per character.
        public static Vector2? PickAt;
        public static string Picked;
        public static Rect PickedRect;
        public static bool Picking { get { return PickAt != null; } }

        public static void Note(string own, Rect r)
        {
            if (PickAt == null || string.IsNullOrEmpty(own)) return;
            // Both corners are converted to screen space, and the rectangle is rebuilt from min
            // and max in case a GUI matrix flips an axis.
            Vector2 a = GUIUtility.GUIToScreenPoint(new Vector2(r.xMin, r.yMin));
            Vector2 b = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax));
            Rect sr = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            if (!sr.Contains(PickAt.Value)) return;
            Picked = own; // last string drawn under the point wins
            PickedRect = sr;
        }
    }
}

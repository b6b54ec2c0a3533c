using System;
using System.Text;
using UnityEngine;

namespace Buddies.UI
{
    // The instrument panel reads in colour: numbers amber, labels dim, key codes
    // blue, time readouts sky, warnings red. Plain text goes in, rich-text
    // markup comes out, one colour span per run of the same kind.
    public static class Readout
    {
        // What a span IS tells its colour; nothing else.
        public const byte INK = 0, NUM = 1, NOTE = 2, TIME = 3, KEY = 4, WARN = 5, GOOD = 6;

        struct Span { public int S, E; public byte K; }

        // What each colour MEANS here, fixed by the design rather than the theme.
        static readonly Color PWR = new Color(1f, 0.56f, 0.30f);
        static readonly Color ACC = new Color(0.33f, 0.85f, 1.00f);
        static readonly Color HP = new Color(0.30f, 0.88f, 0.55f);

        private static Palette _for;
        private static Set _set, _glass;
        /// <summary>
        /// Span scratch buffer shared by every call: it grows by doubling and is never shrunk, and
        /// ValueOn is not reentrant.
        /// </summary>
        private static Span[] _sp = new Span[128];
        private static int _n;

        public sealed class Set
        {
            public Color Ink, Num, Note, Time, Key, Warn, Good, Pwr, Acc, En, Hp;
            public string InkHex, NumHex, NoteHex, TimeHex, KeyHex, WarnHex, GoodHex, PwrHex, AccHex, EnHex, HpHex;

            internal void Hexes()
            {
                InkHex = Tints.Hex(Ink);
                NumHex = Tints.Hex(Num);
                NoteHex = Tints.Hex(Note);
                TimeHex = Tints.Hex(Time);
                KeyHex = Tints.Hex(Key);
                WarnHex = Tints.Hex(Warn);
                GoodHex = Tints.Hex(Good);
                PwrHex = Tints.Hex(Pwr);
                AccHex = Tints.Hex(Acc);
                EnHex = Tints.Hex(En);
                HpHex = Tints.Hex(Hp);
            }

            public string HexOf(byte kind)
            {
                switch (kind)
                {
                case NUM: return NumHex;
                case NOTE: return NoteHex;
                case TIME: return TimeHex;
                case KEY: return KeyHex;
                case WARN: return WarnHex;
                case GOOD: return GoodHex;
                default: return InkHex;
                }
            }
        }

        public static Set For(Palette P)
        {
            if (P == null) P = ArchiveTheme.P;
            // The cached set is reused only while the same palette object is passed; identity, not
            // equality, decides, so a changed palette must be a new object.
            if (_set != null && (object)P == (object)_for) return _set;
            var t = Tints.For(P);
            _set = new Set
            {
                Ink = P.Ink,
                Note = P.Dim,
                Num = t.NumC, Key = t.NameC, Warn = t.WarnC, Good = t.GoodC,
                Time = Tints.ReadableOn(P.Blue, P),
                Pwr = Tints.ReadableOn(PWR, P), Acc = Tints.ReadableOn(ACC, P), En = t.NumC,
                Hp = Tints.ReadableOn(HP, P),
            };
            _set.Hexes();
            _for = P;
            return _set;
        }

        // Fixed colours for surfaces that have no theme to read.
        public static Set Glass
        {
            get
            {
                if (_glass == null)
                {
                    _glass = new Set
                    {
                        Ink = new Color(0.8941f, 0.9333f, 0.9882f),
                        Note = new Color(0.5490f, 0.6510f, 0.8039f),
                        Num = new Color(1f, 0.8400f, 0.3600f),
                        Time = new Color(0.5600f, 0.7400f, 1f),
                        Key = new Color(0.4980f, 0.8902f, 0.8157f),
                        Warn = new Color(1f, 0.5400f, 0.4200f),
                        Good = new Color(0.4900f, 0.9400f, 0.6900f),
                        Pwr = PWR, Acc = ACC, En = new Color(1f, 0.8400f, 0.3600f),
                        Hp = HP,
                    };
                    _glass.Hexes();
                }
                return _glass;
            }
        }

        static bool IsDigit(char c) { return c >= '0' && c <= '9'; }
        static bool IsLetter(char c) { return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'); }
        static bool IsHex(char c) { return IsDigit(c) || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'); }
        static readonly string[] UNITS = { "bits", "bit", "days", "day", "h", "min", "s", "ms", "hours", "hour", "times" };
        static readonly string[] WARN_W = { "never", "lost", "dead", "gone", "refused", "cannot", "failed" };
        static readonly string[] GOOD_W = { "alive", "online", "ready", "healthy", "won", "yes", "known" };

        static void Add(int s, int e, byte k)
        {
            if (e <= s) return;
            // A span that starts where the previous one of the same kind ends is merged, so
            // "12/34" or a run of spaces stays one colour span.
            if (_n > 0 && _sp[_n - 1].K == k && _sp[_n - 1].E == s) { _sp[_n - 1].E = e; return; }
            // Grows by doubling, so 128 spans become 256 and then 512.
            if (_n == _sp.Length) Array.Resize(ref _sp, _n * 2);
            _sp[_n].S = s; _sp[_n].E = e; _sp[_n].K = k; _n++;
        }

        public static string Value(string plain, Palette P = null) { return ValueOn(plain, For(P)); }

        // A '<' means the text already carries markup; colouring it again
        // would double-wrap, so such text is refused with null.
        public static string ValueOn(string plain, Set set)
        {
            // Null comes back as an empty string and an empty string as itself; neither gets
            // markup.
            if (string.IsNullOrEmpty(plain)) return plain ?? "";
            if (plain.IndexOf('<') >= 0) return null;
            string s = plain;
            int n = s.Length;
            int i = 0;
            _n = 0;

            while (i < n)
            {
                char ch = s[i];

                // Parenthetical NOTES are dim whole, so a note never reads as
                // a measurement.
                if (ch == '(')
                {
                    int close = s.IndexOf(')', i + 1);
                    // An unclosed '(' dims everything to the end of the text.
                    int e = close < 0 ? n : close + 1;
                    Add(i, e, NOTE);
                    i = e; continue;
                }

                if (ch == ' ')
                {
                    // A run of spaces takes the kind of the span before it, so
                    // an aligned column or a leader reads evenly.
                    int e = i; while (e < n && s[e] == ' ') e++;
                    // Leading spaces, with no span before them, read as plain ink.
                    Add(i, e, _n > 0 ? _sp[_n - 1].K : INK);
                    i = e; continue;
                }

                // A signed integer is one value: "-9", "+3" - but only where
                // the sign starts a token (line start, after a space or '('),
                // so the hyphen in "sigil-4" stays a hyphen.
                bool signed = false;
                // The sign joins the number only when a digit follows and the sign starts a token;
                // "a -3" gives "-3", "a-3" does not.
                if ((ch == '+' || ch == '-') && i + 1 < n && IsDigit(s[i + 1]) &&
                    ((i == 0 || s[i - 1] == ' ') || s[i - 1] == '('))
                    signed = true;

                // An 'x' before a digit is a count ("x14"), unless it ends a
                // word ("matrix2").
                bool xCount = ch == 'x' && i + 1 < n && IsDigit(s[i + 1])
                              && (i == 0 || !IsLetter(s[i - 1]));

                if (IsDigit(ch) || signed || xCount)
                {
                    int e;
                    // A full DATE is one value ("2026-05-14"), with a clock
                    // time after it when one follows.
                    if (IsDigit(ch) && Date(s, i, out e)) { Add(i, e, TIME); i = e; }
                    // Clock times read as ONE sky readout, hour and minutes together.
                    else if (IsDigit(ch) && Clock(s, i, out e)) { Add(i, e, TIME); i = e; }
                    // A raw id outruns the number colour and becomes the key.
                    else if (IsDigit(ch) && HexKey(s, i, out e)) { Add(i, e, KEY); i = e; }
                    else
                    {
                        // The sign or 'x' is skipped before NumEnd, since NumEnd scans from a
                        // digit.
                        e = NumEnd(s, i + (signed || xCount ? 1 : 0));
                        Add(i, e, NUM);
                        i = e;
                        // A lone 'E' right after a number, not starting a word, is dimmed as a
                        // suffix note.
                        if (i < n && s[i] == 'E' && (i + 1 >= n || !IsLetter(s[i + 1])))
                        { Add(i, i + 1, NOTE); i++; continue; }
                        // A counted unit reads dim: "3 days", "12 bits",
                        // "411 h", "12 min" - but only when the whole word is
                        // a known unit, so "3 days old" and "3 hour shift" keep
                        // "old" and "shift" as words. The space goes with it.
                        if (i + 1 < n && s[i] == ' ' && IsLetter(s[i + 1]))
                        {
                            int we = i + 1;
                            while (we < n && IsLetter(s[we])) we++;
                            // The span runs from the space through the unit, so "3 days" is NUM
                            // "3" then NOTE " days".
                            if (Unit(s, i + 1, we)) { Add(i, we, NOTE); i = we; }
                        }
                    }
                    continue;
                }

                if (IsLetter(ch))
                {
                    int e;
                    // A key may start with a letter too, e.g. a ten-character hex run such as
                    // "ab12cd34ef".
                    if (HexKey(s, i, out e)) { Add(i, e, KEY); i = e; continue; }
                    e = i;
                    while (e < n && (IsLetter(s[e]) || IsDigit(s[e]) ||
                           ((s[e] == '-' || s[e] == '\'' || s[e] == '.') && e + 1 < n && (IsLetter(s[e + 1]) || IsDigit(s[e + 1])) && e > i))) e++;
                    Add(i, e, WordKind(s, i, e));
                    i = e; continue;
                }

                // Punctuation and STRUCTURAL marks - leaders, rules, panel
                // borders - read dim, so an ellipsis or a rule stays one colour.
                int be = i + 1;
                byte bk;
                switch (ch)
                {
                case ':': case ',': case ';': case '.': case '>': case '=':
                case '-': case '/': case '|':               bk = NOTE; break;
                default: bk = INK; break;
                }
                Add(i, be, bk);
                i++;
            }

            // About 26 characters of markup per span: "<color=", a hex value, ">", and "</color>".
            var sb = new StringBuilder(n + _n * 26);
            for (int si = 0; si < _n; si++)
            {
                var sp = _sp[si];
                sb.Append("<color=").Append(set.HexOf(sp.K)).Append('>')
                  .Append(s, sp.S, sp.E - sp.S).Append("</color>");
            }
            return sb.ToString();
        }

        public static string Whole(string plain, string hex)
        {
            if (string.IsNullOrEmpty(plain)) return plain ?? "";
            // Text that already holds markup is refused with null, as in ValueOn.
            if (plain.IndexOf('<') >= 0) return null;
            return "<color=" + hex + ">" + plain + "</color>";
        }

        // A label/value figure: the label dim, the figure whole in its colour.
        public static string Stat(string label, string value, string hex, Set set)
        {
            return "<color=" + set.NoteHex + ">" + label + "</color> <color=" + hex + ">" + value + "</color>";
        }

        // Digits, joined by '.', ',', ':' or '/' only between digits ("42/42",
        // "0.25"), then an optional '%' or a trailing count 'x'.
        static int NumEnd(string s, int i)
        {
            int n = s.Length;
            int e = i;
            while (e < n)
            {
                char c = s[e];
                if (IsDigit(c)) { e++; continue; }
                // A separator counts only between digits, so "42/42" is one number and "42/" ends
                // at the slash.
                if ((c == '.' || c == ',' || c == ':' || c == '/') && e > i && e + 1 < n && IsDigit(s[e + 1])) { e++; continue; }
                break;
            }
            if (e < n && s[e] == '%') e++;
            else if (e < n && s[e] == 'x' && (e + 1 >= n || !IsLetter(s[e + 1]))) e++;
            return e;
        }

        static bool Date(string s, int i, out int e)
        {
            e = i;
            int n = s.Length;
            // Exactly "dddd-dd-dd": ten characters with hyphens at positions 4 and 7.
            if (i + 10 > n) return false;
            for (int k = 0; k < 10; k++)
            {
                char c = s[i + k];
                if (k == 4 || k == 7) { if (c != '-') return false; }
                else if (!IsDigit(c)) return false;
            }
            // A digit after the tenth character means a longer number, not a date.
            if (i + 10 < n && IsDigit(s[i + 10])) return false;
            e = i + 10;
            int ce;
            if (e + 1 < n && s[e] == ' ' && Clock(s, e + 1, out ce)) e = ce;
            return true;
        }

        static bool Clock(string s, int i, out int e)
        {
            e = i;
            int n = s.Length;
            int c = i;
            while (c < n && IsDigit(s[c]) && c - i < 2) c++;
            // One or two hour digits, a colon, then exactly two minute digits: "9:05" and "09:05",
            // not "123:45".
            if (c == i || c >= n || s[c] != ':' || c + 3 > n || !IsDigit(s[c + 1]) || !IsDigit(s[c + 2])) return false;
            // A third minute digit or a '.' after them means a decimal or longer figure, so
            // "1:234" and "1:23.5" are not clocks.
            if (c + 3 < n && (IsDigit(s[c + 3]) || s[c + 3] == '.')) return false;
            e = c + 3;
            return true;
        }

        // "0x" followed by hex (with single hyphens), or a bare hex run of at
        // least ten characters holding two digits and two letters or more.
        static bool HexKey(string s, int i, out int e)
        {
            int n = s.Length;
            e = i;
            if (s[i] == '0' && i + 2 < n && (s[i + 1] == 'x' || s[i + 1] == 'X') && IsHex(s[i + 2]))
            {
                int f = i + 2;
                while (f < n && (IsHex(s[f]) || (s[f] == '-' && f + 1 < n && IsHex(s[f + 1])))) f++;
                // A letter straight after the hex digits, as in "0x1fg", means this is a word, not
                // a key.
                if (f < n && IsLetter(s[f])) return false;
                e = f;
                return true;
            }
            int j = i, digits = 0, letters = 0;
            while (j < n && IsHex(s[j]))
            {
                if (IsDigit(s[j])) digits++; else letters++;
                j++;
            }
            // At least ten hex characters with two or more digits and two or more letters, so
            // "1234567890" stays a number and "deadbeefff" a word.
            if (j - i < 10 || digits < 2 || letters < 2) return false;
            if (j < n && (IsLetter(s[j]) || IsDigit(s[j]))) return false;
            // Rejected when it sits inside a longer alphanumeric token.
            if (i > 0 && (IsLetter(s[i - 1]) || IsDigit(s[i - 1]))) return false;
            e = j;
            return true;
        }

        static bool Unit(string s, int a, int e) { return In(UNITS, s, a, e); }

        static byte WordKind(string s, int a, int e)
        {
            if (In(WARN_W, s, a, e)) return WARN;
            if (In(GOOD_W, s, a, e)) return GOOD;
            return INK;
        }

        static bool In(string[] list, string s, int a, int e)
        {
            int len = e - a;
            for (int k = 0; k < list.Length; k++)
                if (list[k].Length == len && string.Compare(s, a, list[k], 0, len, StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
            return false;
        }
    }
}

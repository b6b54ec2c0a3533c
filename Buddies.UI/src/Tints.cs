using System;
using System.Text;
using UnityEngine;

namespace Buddies.UI
{
    /// <summary>
    /// Turns plain prose into a rich-text string. Words that say something about the sentence get
    /// a colour: all-caps words (names), numbers, negative and positive outcome words. Tags already
    /// in the text are skipped over, so nothing inside them is altered.
    ///
    /// <para>What gets tinted, each kind switchable per call through the rule flags: a run of
    /// all-caps words, unless its sentence is shouted (all its words capitalised) or the run is made
    /// only of stop words; a number (with a leading '+', a trailing '%', or a following "bits"); a
    /// negative outcome word (never, cannot, lost, gone, refused, permanently, irreversible, ONLY,
    /// FOREVER...) or a positive one (won, free).</para>
    ///
    /// <para>The colours: gold for numbers, teal for names, red (warmed toward gold) for negative
    /// outcomes, green for positive ones. Derived from the palette the caller is given and
    /// <b>checked against the two backgrounds</b> the text will sit on: a colour that would read
    /// poorly is blended toward the ink a step at a time until it reads.</para>
    /// </summary>
    public static class Tints
    {
        /// <summary>A palette's derived colours, checked against its own surfaces, plus the hex
        /// strings as they would appear in a `<color>` tag.</summary>
        public sealed class Set
        {
            /// <summary>Name hue (teal), checked readable against this palette's surfaces.</summary>
            public string NameHex;
            /// <summary>Numbers (gold, readability-checked).</summary>
            public string NumHex;
            /// <summary>Negative outcomes (red, readability-checked).</summary>
            public string WarnHex;
            /// <summary>Positive outcomes (green, readability-checked).</summary>
            public string GoodHex;
            /// <summary>Ink (neutral text) as hex — for <see cref="Ink"/>.</summary>
            public string InkHex;
            /// <summary>Dim (secondary text) as hex — for <see cref="Dim"/>.</summary>
            public string DimHex;
            /// <summary>The same hues as Colors, for pickers/specs that take a Color.</summary>
            public Color NameC, NumC, WarnC, GoodC;
            /// <summary>The four accents small bodies cycle through, readability-checked here.</summary>
            public readonly Color[] Accent = new Color[4];
        }

        // Per-palette cache of the derived set.
        private static Palette _setFor;
        /// <summary>
        /// Only the most recent palette's set is kept; asking for a different palette rebuilds it
        /// and drops the old one.
        /// </summary>
        private static Set _set;

        /// <summary>The set for a palette (the current theme's if null), cached per palette.</summary>
        public static Set For(Palette P)
        {
            if (P == null) P = ArchiveTheme.P;
            // The cache is keyed by reference, so a palette instance that is edited in place keeps
            // returning colours built from its earlier values.
            if (_set == null || !ReferenceEquals(P, _setFor)) { _set = Build(P); _setFor = P; }
            return _set;
        }

        // ----- Colour derivation, run against both surfaces the text will sit on
        // (Surface for the panel, Deep for a field). -----

        /// <summary>Contrast a derived colour must reach against both surfaces.</summary>
        public const float MinContrast = 3.5f;

        private static Set Build(Palette P)
        {
            var s = new Set();
            Color surface = P.Surface, deep = P.Deep, ink = P.Ink;
            // Each hue is checked against both surfaces at once, so the result reads on the panel
            // and on a field alike.
            s.NameC = Readable(P.Teal,  surface, deep, ink);
            s.NumC = Readable(P.Gold,  surface, deep, ink);
            s.GoodC = Readable(P.Green, surface, deep, ink);
            // Red is warmed toward gold before the readability pass.
            s.WarnC = Readable(Mix(P.Red, P.Gold, 0.35f), surface, deep, ink);
            s.NameHex = Hex(s.NameC); s.NumHex = Hex(s.NumC); s.GoodHex = Hex(s.GoodC); s.WarnHex = Hex(s.WarnC);
            s.InkHex = Hex(P.Ink); s.DimHex = Hex(P.Dim);
            // Accent order is 0 name, 1 blue, 2 number, 3 good; the index used by Accent depends
            // on this order.
            s.Accent[0] = s.NameC;
            s.Accent[1] = Readable(P.Blue,  surface, deep, ink);
            s.Accent[2] = s.NumC;
            s.Accent[3] = s.GoodC;
            return s;
        }

        /// <summary>The readability-checked derived colour by index (0 Name, 1 Blue, 2 Num, 3 Good),
        /// cycled — for pickers that need a Color rather than a markup string.</summary>
        public static Color Accent(Palette P, int index)
            => For(P).Accent[((index % 4) + 4) % 4];

        /// <summary>A colour made readable against the palette's surfaces (the current theme's
        /// palette if null): blended a step at a time toward the ink until it clears
        /// <see cref="MinContrast"/>.</summary>
        public static Color ReadableOn(Color c, Palette P)
        {
            if (P == null) P = ArchiveTheme.P;
            return Readable(c, P.Surface, P.Deep, P.Ink);
        }

        // Relative luminance and contrast ratio.
        private static float Lin(float c) => c <= 0.03928f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
        private static float Lum(Color c) => 0.2126f * Lin(c.r) + 0.7152f * Lin(c.g) + 0.0722f * Lin(c.b);
        private static float Contrast(Color a, Color b)
        {
            float la = Lum(a), lb = Lum(b);
            if (la < lb) { float t = la; la = lb; lb = t; }
            // The ratio is order-independent because the lighter luminance is always the
            // numerator. It runs from 1 for equal colours up to 21 for black on white.
            return (la + 0.05f) / (lb + 0.05f);
        }
        private static Color Mix(Color a, Color b, float t)
            => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, 1f);
        /// <summary>First blend of the colour toward the ink (in tenths) that clears
        /// <see cref="MinContrast"/> on BOTH surfaces; the ink itself if nothing clears.</summary>
        private static Color Readable(Color c, Color bg1, Color bg2, Color ink)
        {
            // The loop tries eleven steps, 0/10 through 10/10 toward the ink. At step 10 the
            // colour is the ink itself, so the fallback below is reached only when even the ink
            // misses on one surface.
            for (int i = 0; i <= 10; i++)
            {
                Color m = Mix(c, ink, i / 10f);
                if (Mathf.Min(Contrast(m, bg1), Contrast(m, bg2)) >= MinContrast) return m;
            }
            return ink;
        }

        private static string B2(float v)
        {
            // The value is clamped and then rounded to nearest, so 0.5 gives (int)128.0 = 128 =
            // "80".
            int b = (int)(Mathf.Clamp01(v) * 255f + 0.5f);
            return b.ToString("x2");
        }
        /// <summary>The colour as the `#rrggbb` string a <color> tag takes.</summary>
        public static string Hex(Color c) => "#" + B2(c.r) + B2(c.g) + B2(c.b);

        // ================= Rules =============

        /// <summary>Rule flags for <see cref="Tint(string, Palette, string, int)"/>: all-caps name
        /// runs, numbers, negative outcome words, positive outcome words, and "bits" after a
        /// number.</summary>
        public const int Names = 1, Numbers = 2, Warn = 4, Good = 8, Bits = 16, All = 31;

        /// <summary>Longest run of words that is still tinted as one name.</summary>
        public const int MaxRun = 6;

        // Token kinds.
        private const byte K_PLAIN = 0;
        private const byte K_CAPS = 1;
        private const byte K_SINGLE = 2;
        private const byte K_NUM = 3;
        private const byte K_WARN = 4;
        private const byte K_GOOD = 5;
        private const byte K_BITS = 6;

        private static bool IsUp(char c) => c >= 'A' && c <= 'Z';
        private static bool IsLo(char c) => c >= 'a' && c <= 'z';
        private static bool IsLetter(char c) => IsUp(c) || IsLo(c);
        private static bool IsDigit(char c) => c >= '0' && c <= '9';
        private static bool IsAlnum(char c) => IsLetter(c) || IsDigit(c);

        /// <summary>Tints <paramref name="plain"/> with the palette's hues. Text outside the tinted
        /// spans is wrapped in <paramref name="baseHex"/> when one is given.</summary>
        public static string Tint(string plain, Palette P, string baseHex = null, int rules = All)
        {
            if (string.IsNullOrEmpty(plain)) return plain ?? "";
            Set hues = For(P);
            string s = plain;
            int n = s.Length;
            int tokCount = 0, sent = 0, i = 0;

            // Tokenise: words, with their sentence index; existing tags are skipped.
            while (i < n)
            {
                char ch = s[i];
                // Only '<' followed by a letter or '/' is treated as a tag, so "a < b" and "<3"
                // stay plain text.
                if (ch == '<' && i + 1 < n && (IsLetter(s[i + 1]) || s[i + 1] == '/'))
                {
                    // The search for '>' is limited to the next 40 characters. When none is found
                    // there, the '<' is left as text rather than skipping the rest of the string.
                    int close = s.IndexOf('>', i + 1, Math.Min(40, n - i - 1));
                    // IndexOf returns -1 on a miss; a real hit is always past i, so a result of 0
                    // or more never occurs wrongly here.
                    if (close > 0) { i = close + 1; continue; }
                }
                if (IsAlnum(ch))
                {
                    int end = WordEnd(s, i);
                    // The token buffer is static and shared, so Tint is not reentrant and must not
                    // be called from two threads at once. It only grows by doubling.
                    if (tokCount == _toks.Length) Array.Resize(ref _toks, tokCount * 2);
                    byte weight;
                    _toks[tokCount].K = Classify(s, i, end, out weight);
                    _toks[tokCount].W = weight;
                    _toks[tokCount].S = i;
                    _toks[tokCount].E = end;
                    _toks[tokCount].Sent = sent;
                    tokCount++;
                    i = end;
                }
                else
                {
                    // A '.', '!' or '?' ends a sentence only at end of text or before a space,
                    // newline or quote. This keeps "3.5" or "e.g" from splitting a sentence.
                    if ((ch == '.' || ch == '!' || ch == '?')
                        && (i + 1 >= n || s[i + 1] == ' ' || s[i + 1] == '\n' || s[i + 1] == '"'))
                        sent++;
                    i++;
                }
            }
            if (tokCount == 0) return Wrap(s, baseHex);

            // Per sentence: letter words, and how many of them are capitalised.
            if (_sentW.Length <= sent)
            {
                Array.Resize(ref _sentW, sent + 16);
                Array.Resize(ref _sentC, sent + 16);
            }
            // The counts are reset before each call because the buffers are reused between calls.
            for (int k = 0; k <= sent; k++) { _sentW[k] = 0; _sentC[k] = 0; }
            for (int k = 0; k < tokCount; k++)
            {
                // Numbers and mixed tokens have weight 0 and count neither as words nor as
                // capitals, so "HP 10" is two-word-all-caps only if both are letters.
                if (_toks[k].W == 0) continue;
                _sentW[_toks[k].Sent]++;
                if (_toks[k].W == 2) _sentC[_toks[k].Sent]++;
            }

            // Spans to colour, in text order.
            int spanCount = 0;
            for (int k = 0; k < tokCount; k++)
            {
                Tok t = _toks[k];
                switch (t.K)
                {
                    case K_NUM:
                    {
                        if ((rules & Numbers) == 0) break;
                        int start = t.S, end = t.E;
                        bool plus = false;
                        // A '+' joins the number only when it is not glued to a word, so "+5"
                        // takes it but "a+5" does not.
                        if (start > 0 && s[start - 1] == '+' && (start == 1 || !IsAlnum(s[start - 2])))
                        {
                            start--;
                            plus = true;
                        }
                        if (end < n && s[end] == '%') end++;
                        bool bits = false;
                        // "bits" joins the number only when it follows after exactly one space, as
                        // in "12 bits". The skipped token is consumed by k++.
                        if ((rules & Bits) != 0 && k + 1 < tokCount && _toks[k + 1].K == K_BITS
                            && end < n && s[end] == ' ' && _toks[k + 1].S == end + 1)
                        {
                            end = _toks[k + 1].E;
                            bits = true;
                            k++;
                        }
                        // "+N bits" is shown as a gain (good colour) when good rules are on; any
                        // other number is shown in the number colour.
                        Add(ref spanCount, start, end, (byte)(plus && bits && (rules & Good) != 0 ? 3 : 1));
                        break;
                    }
                    case K_BITS:
                        if ((rules & Bits) != 0) Add(ref spanCount, t.S, t.E, 1);
                        break;
                    case K_WARN:
                        if ((rules & Warn) != 0) Add(ref spanCount, t.S, t.E, 2);
                        break;
                    case K_GOOD:
                        if ((rules & Good) != 0) Add(ref spanCount, t.S, t.E, 3);
                        break;
                    case K_CAPS:
                    {
                        // In a shouted sentence, capitals carry no meaning, so no name runs are
                        // made there.
                        if ((rules & Names) == 0 || Shouted(t.Sent)) break;
                        int last = k, len = 1;
                        while (last + 1 < tokCount)
                        {
                            Tok next = _toks[last + 1];
                            if (!GapOk(s, _toks[last].E, next.S)) break;
                            if (next.K == K_CAPS && !Shouted(next.Sent))
                            {
                                last++;
                                len++;
                            }
                            else if (next.K == K_SINGLE && last + 2 < tokCount && _toks[last + 2].K == K_CAPS
                                && !Shouted(_toks[last + 2].Sent) && GapOk(s, next.E, _toks[last + 2].S))
                            {
                                last += 2;
                                len += 2;
                            }
                            else break;
                        }
                        // Runs longer than MaxRun, or made only of stop words like "THE OF", are
                        // not coloured. The run's tokens are still consumed, so no part of it is
                        // coloured either.
                        if (len <= MaxRun && !AllStop(s, k, last)) Add(ref spanCount, t.S, _toks[last].E, 0);
                        k = last;
                        break;
                    }
                }
            }
            // Spans are produced in text order and never overlap, because k only moves forward
            // past what each span covers. The rebuild below relies on this.
            if (spanCount == 0) return Wrap(s, baseHex);

            // The capacity estimate allows about 36 extra characters per span for the tag pair and
            // a base-colour wrap.
            var sb = new StringBuilder(n + spanCount * 36 + 40);
            int pos = 0;
            for (int k = 0; k < spanCount; k++)
            {
                Span span = _spans[k];
                if (span.S > pos) Gap(sb, s, pos, span.S, baseHex);
                string hex = span.Kind == 0 ? hues.NameHex
                           : span.Kind == 1 ? hues.NumHex
                           : span.Kind == 2 ? hues.WarnHex
                           : hues.GoodHex;
                sb.Append("<color=").Append(hex).Append('>').Append(s, span.S, span.E - span.S).Append("</color>");
                pos = span.E;
            }
            if (pos < n) Gap(sb, s, pos, n, baseHex);
            return sb.ToString();
        }

        /// <summary>Tints the text, with the palette's ink as the base colour.</summary>
        public static string Ink(string plain, Palette P, int rules = All)
            => Tint(plain, P, For(P).InkHex, rules);

        /// <summary>Tints the text, with the palette's dim colour as the base colour.</summary>
        public static string Dim(string plain, Palette P, int rules = All)
            => Tint(plain, P, For(P).DimHex, rules);

        /// <summary>Tints with the current theme's palette, no base colour and all rules.</summary>
        public static string Tint(string plain) => Tint(plain, null, null, All);

        /// <summary>Removes the `<color=...>` and `</color>` tags from a rich-text string.</summary>
        public static string Strip(string rich)
        {
            // Text with no '<' is returned as is, without a copy.
            if (string.IsNullOrEmpty(rich) || rich.IndexOf('<') < 0) return rich ?? "";
            var sb = new StringBuilder(rich.Length);
            for (int i = 0; i < rich.Length; i++)
            {
                if (rich[i] == '<')
                {
                    // The search for '>' is unbounded here. A "<color=" with no '>' is kept as
                    // text because close is -1.
                    int close = rich.IndexOf('>', i);
                    if (close > i
                        && (string.CompareOrdinal(rich, i, "<color=", 0, 7) == 0
                            || string.CompareOrdinal(rich, i, "</color>", 0, 8) == 0))
                    {
                        i = close;
                        continue;
                    }
                }
                sb.Append(rich[i]);
            }
            return sb.ToString();
        }

        private static void Add(ref int count, int start, int end, byte kind)
        {
            if (count == _spans.Length) Array.Resize(ref _spans, count * 2);
            _spans[count].S = start;
            _spans[count].E = end;
            _spans[count].Kind = kind;
            count++;
        }

        private static string Wrap(string s, string baseHex)
        {
            // Whitespace-only text is left unwrapped, so no empty colour tags are emitted.
            if (baseHex == null || IsBlank(s, 0, s.Length)) return s;
            return "<color=" + baseHex + ">" + s + "</color>";
        }

        private static void Gap(StringBuilder sb, string s, int start, int end, string baseHex)
        {
            if (baseHex == null || IsBlank(s, start, end))
            {
                sb.Append(s, start, end - start);
                return;
            }
            sb.Append("<color=").Append(baseHex).Append('>').Append(s, start, end - start).Append("</color>");
        }

        private static bool IsBlank(string s, int start, int end)
        {
            for (int i = start; i < end; i++)
                if (s[i] != ' ' && s[i] != '\n') return false;
            return true;
        }

        /// <summary>End of the word starting at <paramref name="start"/>: letters and digits, joined
        /// by an apostrophe between letters, '-' or '.', or ',' / ':' between digits; an
        /// abbreviation like "U.S." keeps its final dot.</summary>
        private static int WordEnd(string s, int start)
        {
            int n = s.Length;
            int i = start;
            while (i < n)
            {
                char ch = s[i];
                if (IsAlnum(ch)) { i++; continue; }
                // Joining punctuation must sit between two alphanumerics, so a trailing "-" or "."
                // ends the word without being included.
                if (i <= start || i + 1 >= n || !IsAlnum(s[i + 1])) break;
                char prev = s[i - 1], next = s[i + 1];
                if (ch == '\'' && IsLetter(prev) && IsLetter(next)) i++;
                else if (ch == '-' || ch == '.') i++;
                else if ((ch == ',' || ch == ':') && IsDigit(prev) && IsDigit(next)) i++;
                else break;
            }
            // The final dot is kept only for dotted capitals such as "U.S.", where the second
            // character is a dot and the word ends dot-capital. "U.S." gives start..'S', then the
            // trailing '.' is added.
            if (i < n && s[i] == '.' && i - start >= 3 && start + 1 < n && s[start + 1] == '.'
                && s[i - 2] == '.' && IsUp(s[i - 1]))
                i++;
            return i;
        }

        /// <summary>The token kind of s[start..end). <paramref name="weight"/> is 0 for a word that
        /// doesn't count toward its sentence, 1 for a lowercase-bearing word, 2 for a capitalised one.</summary>
        private static byte Classify(string s, int start, int end, out byte weight)
        {
            weight = 0;
            int upper = 0, lower = 0, digits = 0;
            int len = end - start;
            for (int i = start; i < end; i++)
            {
                char ch = s[i];
                if (IsUp(ch)) upper++;
                else if (IsLo(ch)) lower++;
                else if (IsDigit(ch)) digits++;
            }
            // No letters means digits plus joiners only: "1,000", "3.5", "12:30".
            if (upper == 0 && lower == 0) return K_NUM;
            if (upper == 0 && digits > 0)
            {
                // Multipliers "x3" and "3x" count as numbers; any other mix of digits and
                // lowercase letters is plain.
                if (lower == 1 && s[start] == 'x' && len > 1 && IsDigit(s[start + 1])) return K_NUM;
                if (lower == 1 && s[end - 1] == 'x' && IsDigit(s[start])) return K_NUM;
                return K_PLAIN;
            }
            if (digits > 0 && lower > 0) return K_PLAIN;
            if (lower == 0 && upper == 1 && digits > 0) return K_PLAIN;
            if (digits == 0)
            {
                weight = (byte)(lower == 0 ? 2 : 1);
                switch (len)
                {
                    case 3:
                        if (Is(s, start, "won")) return K_GOOD;
                        break;
                    case 4:
                        if (Is(s, start, "bits")) return K_BITS;
                        if (Is(s, start, "free")) return K_GOOD;
                        if (Is(s, start, "lost") || Is(s, start, "gone")) return K_WARN;
                        // "ONLY" and "FOREVER" are warnings only in capitals (ordinal compare).
                        // The other words match any case.
                        if (string.CompareOrdinal(s, start, "ONLY", 0, 4) == 0) return K_WARN;
                        break;
                    case 5:
                        if (Is(s, start, "never")) return K_WARN;
                        break;
                    case 6:
                        if (Is(s, start, "cannot") || Is(s, start, "refuse")) return K_WARN;
                        break;
                    case 7:
                        if (Is(s, start, "refused") || Is(s, start, "refuses") || Is(s, start, "refusal")) return K_WARN;
                        if (string.CompareOrdinal(s, start, "FOREVER", 0, 7) == 0) return K_WARN;
                        break;
                    case 11:
                        if (Is(s, start, "permanently")) return K_WARN;
                        break;
                    case 12:
                        if (Is(s, start, "irreversible")) return K_WARN;
                        break;
                }
            }
            if (lower > 0)
            {
                weight = 1;
                return K_PLAIN;
            }
            weight = 2;
            // Two or more capitals with no lowercase make a caps word. A lone capital such as "A"
            // or "I" is a single.
            return upper >= 2 ? K_CAPS : K_SINGLE;
        }

        private static bool Is(string s, int start, string word)
            => string.Compare(s, start, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) == 0;

        /// <summary>Whether a sentence is all capitals (at least two words), or nine in ten
        /// capitalised over eight words or more.</summary>
        private static bool Shouted(int sent)
        {
            int words = _sentW[sent];
            int caps = _sentC[sent];
            // With 8 words, at least 8 must be capitalised (80 >= 72 needs caps*10 >= 72, so caps
            // >= 8); with 20 words, 18 suffice.
            return (words >= 2 && caps == words) || (words >= 8 && caps * 10 >= words * 9);
        }

        /// <summary>Two words belong to one run when a single space, or " > ", lies between them.</summary>
        private static bool GapOk(string s, int end1, int start2)
        {
            int gap = start2 - end1;
            // The " > " form lets breadcrumb paths like "MAIN > SETTINGS" form one run.
            if (gap == 1) return s[end1] == ' ';
            return gap == 3 && s[end1] == ' ' && s[end1 + 1] == '>' && s[end1 + 2] == ' ';
        }

        /// <summary>Whether every token from <paramref name="first"/> to <paramref name="last"/> is a
        /// stop word.</summary>
        private static bool AllStop(string s, int first, int last)
        {
            for (int k = first; k <= last; k++)
            {
                bool stop = false;
                for (int j = 0; j < STOP.Length && !stop; j++)
                {
                    // Stop words are compared case-sensitively, and only caps tokens reach here.
                    if (_toks[k].E - _toks[k].S == STOP[j].Length
                        && string.CompareOrdinal(s, _toks[k].S, STOP[j], 0, STOP[j].Length) == 0)
                        stop = true;
                }
                if (!stop) return false;
            }
            return true;
        }

        // Scratch buffers reused by every call.
        private static Tok[] _toks = new Tok[256];
        private static Span[] _spans = new Span[256];
        private static int[] _sentW = new int[64];
        private static int[] _sentC = new int[64];

        // Words that on their own never make a name run.
        private static readonly string[] STOP = {
            "THE", "A", "AN", "AND", "OR", "OF", "TO", "IN", "AT", "FOR", "BY", "IS", "ARE",
            "IT", "AS", "IF",
        };

        private struct Span
        {
            public int S;
            public int E;
            /// <summary>0 name, 1 number, 2 warning, 3 good.</summary>
            public byte Kind;
        }

        private struct Tok
        {
            public int S;
            public int E;
            public int Sent;
            public byte K;
            public byte W;
        }
    }
}

using System.Collections.Generic;

namespace Buddies.Lab
{
    // One string literal pulled out of the game's own code, with the file, line and column
    // where it stands.
    sealed class CodeLit
    {
        public string File = "";
        public int    Line;
        public int    Col;
        public string Text = "";
    }

    // One user-visible text the game data already carries: a wardrobe title, a market
    // line, a wall reward name.
    sealed class CatText
    {
        public string Where = "";   // "WARDROBE title", "WALL category FirstClimb.N", ...
        public string Text  = "";
    }

    // Finds the words a player reads: string literals in the game's source files and the
    // texts held in the game data catalogues.
    //
    // Everything here is a function over text, so it can be tested by feeding it a slice
    // of game code and reading the answer.
    static class LabTextScan
    {
        // A directory whose text is not the game's words: the tool, and the prototype.
        public static readonly string[] SkipDirs = new[] { "Lab", "Editor", "Probes" };

        // Calls whose string argument is never something a player reads: asset paths,
        // shader names, PlayerPrefs keys, log lines, DLL names, scene names.
        static readonly string[] SkipLines =
        {
            "Debug.Log", "PlayerPrefs.", "Resources.Load", "Shader.Find", "Shader.PropertyToID",
            "Animator.StringToHash", "[DllImport", "GameObject.Find", "LogWarning(", "LogError(",
            "Guide.Mark(", "Guide.Target(", "Guide.Allows(", "UiPerf.", "SceneManager.LoadScene"
        };

        // Every "..." in a file, with where it stands. This is a literal reader and not a
        // parser: it skips comments and char literals so an apostrophe inside /* it's */
        // cannot swallow the rest of the file, and it reads verbatim, interpolated and
        // escaped strings.
        public static void Literals(string src, string file, List<CodeLit> into)
        {
            if (string.IsNullOrEmpty(src) || into == null) return;
            // last is the offset where the current line starts, so a column is i - last, counted
            // from zero.
            int n = src.Length, i = 0, line = 1, last = 0;
            var sb = new System.Text.StringBuilder(64);
            while (i < n)
            {
                char c = src[i];
                // Every newline outside a literal or block comment passes through here, which
                // keeps line and last in step.
                if (c == '\n') { line++; i++; last = i; continue; }
                if (c == '/' && i + 1 < n && src[i + 1] == '/')
                {   // never skip the newline itself: the loop's head is what advances the
                    // line count and the column origin.
                    while (i < n && src[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < n && src[i + 1] == '*')
                {
                    i += 2;
                    // An unterminated block comment runs to the end of the source; the Min below
                    // keeps i from passing n.
                    while (i < n && (src[i] != '*' || i + 1 >= n || src[i + 1] != '/'))
                    {
                        if (src[i] == '\n') { line++; last = i + 1; }
                        i++;
                    }
                    i = System.Math.Min(n, i + 2);
                    continue;
                }
                if (c == '\'') { i = SkipChar(src, i); continue; }
                bool verbatim = false, interp = false;
                int q = i;
                // At most two prefix characters are taken, so both @$"..." and $@"..." set the two
                // flags.
                while (q < n && q - i < 2 && (src[q] == '@' || src[q] == '$'))
                {
                    if (src[q] == '@') verbatim = true; else interp = true;
                    q++;
                }
                if (q < n && src[q] == '"')
                {
                    int openLine = line, openCol = i - last;
                    sb.Length = 0;
                    // The literal's own newlines are counted inside ReadString; the column
                    // origin moves only when one was crossed.
                    int before = line;
                    i = ReadString(src, q, verbatim, interp, sb, ref line);
                    // After a multi-line verbatim literal the column origin is the start of the
                    // line the literal closed on, found by searching back from its last character.
                    if (line != before) last = src.LastIndexOf('\n', System.Math.Max(0, i - 1)) + 1;
                    into.Add(new CodeLit { File = file ?? "", Line = openLine, Col = openCol, Text = sb.ToString() });
                    continue;
                }
                // A lone @ or $ that is not followed by a quote is stepped over as a whole, so it
                // is never read again as the start of something else.
                i = q > i ? q : i + 1;
            }
        }

        // 'a', '\n', '\''. Bounded by the next quote on the line, so a stray apostrophe
        // ends nothing.
        static int SkipChar(string s, int i)
        {
            int n = s.Length;
            int j = i + 1;
            // After a backslash, two characters are consumed so that '\'' does not end at its
            // escaped quote.
            if (j < n && s[j] == '\\') j += 2; else j++;
            while (j < n && j - i < 12 && s[j] != '\'' && s[j] != '\n') j++;
            // With no closing quote within 12 characters on the same line, only the apostrophe
            // itself is consumed.
            return j < n && s[j] == '\'' ? j + 1 : i + 1;
        }

        // Reads one string literal starting at the quote. Returns the index after its end.
        // Interpolation holes are written as "{...}" in the returned text.
        static int ReadString(string s, int q, bool verbatim, bool interp, System.Text.StringBuilder sb, ref int line)
        {
            int n = s.Length, i = q + 1;
            while (i < n)
            {
                char c = s[i];
                if (verbatim)
                {
                    if (c == '"')
                    {
                        // In a verbatim string a doubled quote is one quote and the literal goes
                        // on.
                        if (i + 1 < n && s[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                        return i + 1;
                    }
                    if (c == '\n') line++;
                }
                else
                {
                    if (c == '"') return i + 1;
                    // A regular string broken by a newline ends there and the newline is not
                    // consumed, so the caller still counts the line.
                    if (c == '\n') return i;
                    if (c == '\\' && i + 1 < n) { i = Escape(s, i, sb); continue; }
                }
                if (interp && c == '{')
                {
                    // A doubled brace is a literal brace and not a hole.
                    if (i + 1 < n && s[i + 1] == '{') { sb.Append('{'); i += 2; continue; }
                    i = SkipHole(s, i, ref line);
                    sb.Append("{...}");
                    continue;
                }
                if (interp && c == '}' && i + 1 < n && s[i + 1] == '}') { sb.Append('}'); i += 2; continue; }
                sb.Append(c);
                i++;
            }
            // An unterminated literal runs to the end of the source.
            return n;
        }

        // A hole may itself hold a format spec ("{n:N0}") or be an interpolated sentence in
        // its own right ("{$"a{0}b"}"). Walk it like code: braces inside strings do not
        // count, and a nested interpolated string's own braces do not either.
        static int SkipHole(string s, int i, ref int line)
        {
            int n = s.Length, depth = 0;
            var inner = new System.Text.StringBuilder();
            while (i < n)
            {
                char c = s[i];
                if (c == '\n') { line++; i++; continue; }
                if (c == '{') { depth++; i++; continue; }
                // The hole's own opening brace sets depth to 1, and the matching close returns the
                // index after it.
                if (c == '}') { depth--; i++; if (depth <= 0) return i; continue; }
                if (c == '\'') { i = SkipChar(s, i); continue; }
                if (c == '"' || ((c == '@' || c == '$') && i + 1 < n && (s[i + 1] == '"' || s[i + 1] == '@' || s[i + 1] == '$')))
                {
                    bool v = false, d = false;
                    int q = i;
                    while (q < n && q - i < 2 && (s[q] == '@' || s[q] == '$')) { if (s[q] == '@') v = true; else d = true; q++; }
                    // The nested string is read only to skip it; its text in inner is thrown away.
                    if (q < n && s[q] == '"') { inner.Length = 0; i = ReadString(s, q, v, d, inner, ref line); continue; }
                }
                i++;
            }
            return n;
        }

        // \n \t \" \\ \uXXXX and the rest. Unknown escapes read as the letter they name.
        static int Escape(string s, int i, System.Text.StringBuilder sb)
        {
            char c = s[i + 1];
            switch (c)
            {
                case 'n': sb.Append('\n'); return i + 2;
                case 't': sb.Append('\t'); return i + 2;
                case 'r': sb.Append('\r'); return i + 2;
                case '0': sb.Append('\0'); return i + 2;
                case 'u':
                {
                    if (i + 5 < s.Length && Hex(s, i + 2, 4, out int uv)) { sb.Append((char)uv); return i + 6; }
                    sb.Append('u'); return i + 2;
                }
                case 'x':
                {
                    int n2 = 0, v2 = 0;
                    // \x takes one to four hex digits, as many as are present, so "\x41B" reads as
                    // a single char 0x41B.
                    while (n2 < 4 && i + 2 + n2 < s.Length && HexDigit(s[i + 2 + n2]) >= 0) { v2 = v2 * 16 + HexDigit(s[i + 2 + n2]); n2++; }
                    if (n2 == 0) { sb.Append('x'); return i + 2; }
                    sb.Append((char)v2); return i + 2 + n2;
                }
                default: sb.Append(c); return i + 2;
            }
        }

        static bool Hex(string s, int at, int len, out int v)
        {
            v = 0;
            for (int k = 0; k < len; k++)
            {
                int d = HexDigit(s[at + k]);
                if (d < 0) return false;
                v = v * 16 + d;
            }
            return true;
        }

        static int HexDigit(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        // Is this literal content a player reads? Decided from two things only: the
        // literal's own text and the code before it on its line.
        public static bool PlayerFacing(string lit, string line)
        {
            if (string.IsNullOrEmpty(lit)) return false;
            string t = lit.Trim();
            // Blank text and single characters are never player-facing.
            if (t.Length < 2) return false;

            // A string with no Latin letters in it is a number, a colour, a format spec
            // ("N0", "F1") or a symbol.
            int letters = 0, upper = 0, lower = 0;
            foreach (char ch in t) if (ch >= 'a' && ch <= 'z') { letters++; lower++; } else if (ch >= 'A' && ch <= 'Z') { letters++; upper++; }
            if (letters == 0) return false;

            // A short leading bracket tag is markup the game interprets instead of showing.
            if (t[0] == '[')
            {
                int end = t.IndexOf(']');
                // Only a closing bracket within the first 24 characters counts as a tag; "[a long
                // sentence]" is still kept.
                if (end > 0 && end < 24) return false;
            }
            if (t.StartsWith("http", System.StringComparison.OrdinalIgnoreCase) || t.IndexOf("://", System.StringComparison.Ordinal) >= 0) return false;
            // JSON, written by hand.
            if (t[0] == '{' || t.IndexOf("\":", System.StringComparison.Ordinal) >= 0) return false;
            // A dash with no space after it, as in "-a", is a switch; "- a line" passes.
            if (t[0] == '-' && t.IndexOf(' ') < 0) return false;   // "-a" CLI switches
            if (line != null)
                foreach (string skip in SkipLines)
                    if (line.IndexOf(skip, System.StringComparison.Ordinal) >= 0) return false;

            // A single word: player-facing only when it is shouting (ALLCAPS: EVOLVE, SELL)
            // or a capitalised word; a path, a key, a file name or a code symbol is internal.
            if (t.IndexOf(' ') < 0)
            {
                if (t.IndexOf('/') >= 0 || t.IndexOf('\\') >= 0 || t.IndexOf('_') >= 0) return false;
                if (t.IndexOf('.') > 0 || t.IndexOf(':') > 0 || t.IndexOf('#') >= 0) return false;
                // Two or more capitals and no lower case counts as shouting: "OK" is kept, "I" is
                // not.
                if (lower == 0 && upper >= 2) return true;            // EVOLVE, SELL
                // Exactly one capital, in first place, with at least three letters: "Ally" passes,
                // "myVar" and "Go" do not.
                if (upper == 1 && char.IsUpper(t[0]) && letters >= 3) return true;  // Ally, Berlin
                return false;
            }

            // A format string with hardly any words in it.
            if (t.IndexOf("{0") >= 0 && letters < 4) return false;
            return true;
        }

        // Offset of the start of every line.
        static int[] LineStarts(string src)
        {
            var starts = new List<int> { 0 };
            for (int i = 0; i < src.Length; i++)
                if (src[i] == '\n') starts.Add(i + 1);
            return starts.ToArray();
        }

        // The pass over one file: every literal that passes, judged together with the code
        // before it on its line, because the skip list is about what a line is FOR and not
        // about how a string reads.
        public static void PlayerLiterals(string src, string file, List<CodeLit> into)
        {
            var all = new List<CodeLit>();
            Literals(src, file, all);
            if (all.Count == 0) return;
            var starts = LineStarts(src);
            foreach (var l in all)
            {
                // Line is 1-based, and Col is an offset into that line, taken from the same
                // newline positions that LineStarts records.
                if (!PlayerFacing(l.Text, Context(LineAround(src, l.Line, starts), l.Col))) continue;
                into.Add(l);
            }
        }

        // One line of the source, without its newline.
        static string LineAround(string src, int lineNo, int[] starts)
        {
            if (starts == null || lineNo < 1 || lineNo > starts.Length) return "";
            int a = starts[lineNo - 1];
            // The line's end excludes its '\n'; a trailing '\r' from CRLF stays in the returned
            // text.
            int b = lineNo < starts.Length ? starts[lineNo] - 1 : src.Length;
            return b <= a ? "" : src.Substring(a, b - a);
        }

        // The code before a string on the line, back to the last statement boundary.
        static string Context(string line, int col)
        {
            if (string.IsNullOrEmpty(line)) return "";
            int from = System.Math.Max(0, System.Math.Min(col, line.Length));
            // When no boundary is found, cut is -1 and the context runs from the line start.
            int cut = line.LastIndexOfAny(new[] { ';', '{', '}' }, System.Math.Max(0, from - 1));
            // A literal in column 0 has no code before it, so it gets an empty context.
            return from == 0 ? "" : line.Substring(cut + 1, from - cut - 1);
        }

        // Every .cs file under a project's source roots, in a stable order, read once each.
        public static List<CodeLit> ScanTree(string project, System.Func<bool> cancel, out int files, out int unreadable)
        {
            files = 0; unreadable = 0;
            var lits = new List<CodeLit>(8192);
            if (string.IsNullOrEmpty(project) || !System.IO.Directory.Exists(project)) return lits;
            var found = new List<string>();
            // SkipDirs is checked only against top-level directories; a nested Editor folder is
            // still scanned.
            found.AddRange(System.IO.Directory.GetFiles(project, "*.cs", System.IO.SearchOption.TopDirectoryOnly));
            foreach (var d in System.IO.Directory.GetDirectories(project))
                if (System.Array.IndexOf(SkipDirs, System.IO.Path.GetFileName(d)) < 0)
                    found.AddRange(System.IO.Directory.GetFiles(d, "*.cs", System.IO.SearchOption.AllDirectories));
            // Ordinal sort makes the output order the same on every machine and file system.
            found.Sort(System.StringComparer.Ordinal);
            foreach (var f in found)
            {
                if (cancel != null && cancel()) break;
                // Schema files quote the property names a save file uses as keys; those
                // are never in front of a player.
                if (System.IO.Path.GetFileName(f).IndexOf("Schema", System.StringComparison.Ordinal) >= 0) continue;
                // Paths are made relative with forward slashes so reports do not depend on the OS
                // separator.
                string rel = f.Length > project.Length + 1 ? f.Substring(project.Length + 1).Replace('\\', '/') : System.IO.Path.GetFileName(f);
                string src;
                try { src = System.IO.File.ReadAllText(f, System.Text.Encoding.UTF8); }
                catch { unreadable++; continue; }
                files++;
                PlayerLiterals(src, rel, lits);
            }
            return lits;
        }

        // What a player reads without it living in a .cs file: wardrobe items, market
        // items, commendations, wall categories and the built-in wall rewards.
        public static List<CatText> Catalogue()
        {
            var l = new List<CatText>(2048);
            foreach (var c in Buddies.Data.Market.Cosmetics.All)
            {
                if (c == null || c.Hidden) continue;
                Add(l, "WARDROBE " + c.Kind + " '" + c.Id + "' name", c.Name);
                Add(l, "WARDROBE " + c.Kind + " '" + c.Id + "' description", c.Desc);
            }
            foreach (var m in Buddies.Data.Market.MarketItems.All)
            {
                Add(l, "MARKET '" + m.Item + "' name", m.Name);
                Add(l, "MARKET '" + m.Item + "' description", m.Desc);
            }
            foreach (var c in Buddies.Data.Circuit.Commendations.All)
            {
                Add(l, "CIRCUIT commendation '" + c.Id + "' name", c.Name);
                Add(l, "CIRCUIT commendation '" + c.Id + "' description", c.Desc);
            }
            foreach (var c in Buddies.Data.Circuit.Commendations.WaitingRows)
            {
                Add(l, "CIRCUIT commendation '" + c.Id + "' name", c.Name);
                Add(l, "CIRCUIT commendation '" + c.Id + "' description", c.Desc);
            }
            foreach (var c in Buddies.Data.Market.WallRules.Cats)
            {
                Add(l, "WALL category '" + c.K + "' name", c.N);
                Add(l, "WALL category '" + c.K + "' hint", c.HintAscii);
            }
            // The built-ins: only the name a player reads is listed.
            foreach (var r in Buddies.Data.Market.WallRules.Rewards(new Buddies.Data.Market.WallCounts()))
                Add(l, "WALL reward '" + r.Id + "' name", r.Name);
            return l;
        }
        /// <summary>
        /// Null or empty texts are dropped, so every entry holds something to translate.
        /// </summary>
        static void Add(List<CatText> l, string where, string text) { if (!string.IsNullOrEmpty(text)) l.Add(new CatText { Where = where, Text = text }); }

        static bool WordChar(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
        }

        // ---- find & replace ----------------------------------------------------
        // Every place `find` occurs in `hay`, optionally case-sensitive and whole-word.
        public static List<int> Matches(string hay, string find, bool matchCase, bool word)
        {
            var at = new List<int>();
            if (string.IsNullOrEmpty(hay) || string.IsNullOrEmpty(find) || find.Length > hay.Length) return at;
            var how = matchCase ? System.StringComparison.Ordinal : System.StringComparison.OrdinalIgnoreCase;
            int from = 0;
            while (from <= hay.Length - find.Length)
            {
                int hit = hay.IndexOf(find, from, how);
                if (hit < 0) break;
                bool whole = !word
                    || ((hit == 0 || !WordChar(hay[hit - 1]) || !WordChar(find[0]))
                        && (hit + find.Length >= hay.Length || !WordChar(hay[hit + find.Length]) || !WordChar(find[find.Length - 1])));
                // A whole match resumes after itself, so matches never overlap; "aa" in "aaa" is
                // found only at 0.
                if (whole) { at.Add(hit); from = hit + find.Length; }
                else from = hit + 1;
            }
            return at;
        }

        // Rewrites a set of matches at once. `at` must be ascending and non-overlapping;
        // without matchCase the replacement takes the found word's own case.
        public static string ReplaceAt(string hay, IList<int> at, int len, string with, bool matchCase)
        {
            if (string.IsNullOrEmpty(hay) || at == null || at.Count == 0) return hay;
            var sb = new System.Text.StringBuilder(hay.Length + 16);
            int from = 0;
            foreach (int x in at)
            {
                // An offset lying before the end of the previous replacement, or running past the
                // end of the text, is skipped rather than thrown on.
                if (x < from || x + len > hay.Length) continue;
                sb.Append(hay, from, x - from);
                sb.Append(matchCase ? (with ?? "") : Buddies.UI.Txt.Cased(with ?? "", hay.Substring(x, len)));
                from = x + len;
            }
            sb.Append(hay, from, hay.Length - from);
            return sb.ToString();
        }

        // An excerpt around an offset, newlines folded to spaces.
        public static string Around(string hay, int at, int len, int max)
        {
            if (hay == null) return "";
            string s = hay.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
            if (s.Length <= max) return LabText.Ascii(s);
            // The match sits about a third of the way in: with max 60 and at 100, the window is 80
            // to 140.
            int from = System.Math.Max(0, at - max / 3);
            int to = System.Math.Min(s.Length, from + max);
            // Near the end the window slides back so it still holds max characters.
            if (to - from < max) from = System.Math.Max(0, to - max);
            return (from > 0 ? "..." : "") + LabText.Ascii(s.Substring(from, to - from)) + (to < s.Length ? "..." : "");
        }
    }
}

namespace Buddies.Cards.Codex
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// The codex is written in plain text files, one per chapter, with tags that say
    /// how the text is drawn. Nothing here uses UnityEngine. It reads those files into
    /// chapters, reports every mistake in a file with its line and column, checks the
    /// links across chapters, reads the contents index and searches chapters.
    ///
    ///   chapter.txt              first line: @chapter <id> "<TITLE>"
    ///                            then        @summary <text up to 80 characters>
    ///   a line beginning '#'     starts a section ('# TITLE' or '# TITLE {#id}')
    ///   '- text'                 a bullet
    ///   '> text'                 an aside
    ///   '>short TEXT', '>tip TEXT', '>careful TEXT'  a callout
    ///   '-> CH[#SECTION] LABEL'  a link to a chapter or a section of one
    ///   '{list:NAME}'            a table the game fills in (commendations, shelves,
    ///                            phases, modes, rarity)
    ///   '// ...'                 a comment, readers skip it
    /// </summary>
    public static partial class CodexText
    {
        /// <summary>The longest @summary a chapter may write.</summary>
        public const int SummaryMax = 80;

        /// <summary>The play tables a chapter may ask the game to fill in.</summary>
        public static readonly string[] ListNames =
        {
            "commendations", "shelves", "phases", "modes", "rarity",
        };

        /// <summary>The words a callout can open with, in the order CodexCall reads them.</summary>
        public static readonly string[] CallWords =
        {
            "short", "tip", "careful",
        };

        /// <summary>Is <c>n</c> a name the game knows? Case-sensitive.</summary>
        public static bool IsListName(string n)
        {
            // Ordinal compare, so "Shelves" or " shelves" is not a list name; a null n matches
            // nothing.
            for (int i = 0; i < ListNames.Length; i++)
            {
                if (ListNames[i] == n)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// If this line is a callout ('>short', '>tip' or '>careful' then a space or
        /// the line's end), reads which and the text after it. The word starts at
        /// column 2, so it has to be followed by a space: '>shorten' is not one.
        /// </summary>
        public static bool CallOf(string line, out CodexCall call, out string text)
        {
            call = CodexCall.Short;
            text = "";

            if (string.IsNullOrEmpty(line) || line[0] != '>')
            {
                return false;
            }

            // The loop index becomes the CodexCall value, so CallWords must stay in the enum's
            // order: short 0, tip 1, careful 2.
            for (int i = 0; i < CallWords.Length; i++)
            {
                string word = CallWords[i];
                // The prefix test alone would take '>shorten'; the check below on the next
                // character turns that away.
                if (line.Length >= 1 + word.Length
                    && string.CompareOrdinal(line, 1, word, 0, word.Length) == 0)
                {
                    int end = 1 + word.Length;
                    // The word may end the line ('>tip' alone), which gives empty text; Flush then
                    // reports it as an empty callout.
                    if (end >= line.Length || line[end] == ' ')
                    {
                        call = (CodexCall)(byte)i;
                        // One space after the word is skipped and the rest trimmed, so '>tip   x'
                        // gives "x".
                        text = end < line.Length ? line.Substring(end + 1).Trim() : "";
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>[a-z0-9-]+ -- a chapter id, a section id, a link target.</summary>
        public static bool ValidId(string id)
        {
            // Null and empty are both invalid, so an empty file name or link target always fails
            // here.
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }

            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                // Upper case is refused, so "Intro" is not an id even though Slug would turn it
                // into "intro".
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The id a heading that writes none gets: lower case, runs of anything else
        /// one hyphen, no hyphen at either end ("The House (Band VII)" -> "the-house-band-vii").
        /// Only ASCII letters and digits count, so an accented letter is a hyphen.
        /// </summary>
        public static string Slug(string title)
        {
            StringBuilder b = new StringBuilder();
            bool hyphen = false;
            if (title != null)
            {
                for (int i = 0; i < title.Length; i++)
                {
                    char c = title[i];
                    if (c >= 'A' && c <= 'Z')
                    {
                        // ASCII upper to lower is a shift of 32: 'V' (86) becomes 'v' (118).
                        c = (char)(c + 32);
                    }

                    if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                    {
                        // A hyphen is written only once a letter follows, so leading and trailing
                        // punctuation add none: "(Band VII)" gives "band-vii".
                        if (hyphen && b.Length > 0)
                        {
                            b.Append('-');
                        }

                        hyphen = false;
                        b.Append(c);
                    }
                    else
                    {
                        hyphen = true;
                    }
                }
            }

            // The result is empty when the title has no ASCII letter or digit; Section reports
            // that and asks for {#id}.
            return b.ToString();
        }

        /// <summary>
        /// Reads one chapter file: <paramref name="id"/> is its file's chapter id
        /// (the file name without '.txt') and <paramref name="text"/> its contents.
        /// A wrong file keeps everything that did parse, next to its faults.
        /// </summary>
        public static CodexChapter Parse(string id, string text, string file = null)
        {
            id = id ?? "";
            // Faults name this file: the given name, or else the id plus ".txt".
            CodexChapter c = new CodexChapter { Id = id, File = file ?? id + ".txt", Summary = "" };
            new Parser(c).Run(text ?? "");
            return c;
        }

        /// <summary>Every fault <see cref="Parse"/> finds, in a file's own words.</summary>
        public static List<CodexProblem> Validate(string file, string id, string text)
        {
            return Parse(id, text, file).Problems;
        }

        /// <summary>
        /// Checks every link across <paramref name="set"/> and adds a fault for each
        /// one that points at a chapter (or a section of one) the set does not have.
        /// </summary>
        public static void ValidateSet(IList<CodexChapter> set, List<CodexProblem> into)
        {
            Dictionary<string, CodexChapter> by = new Dictionary<string, CodexChapter>(StringComparer.Ordinal);
            for (int i = 0; i < set.Count; i++)
            {
                // Null entries are skipped. With two chapters of the same id, the later one is the
                // one links resolve to.
                if (set[i] != null)
                {
                    by[set[i].Id] = set[i];
                }
            }

            for (int c = 0; c < set.Count; c++)
            {
                CodexChapter ch = set[c];
                if (ch == null)
                {
                    continue;
                }

                foreach (CodexSection s in ch.Sections)
                {
                    foreach (CodexBlock b in s.Blocks)
                    {
                        if (b.Kind != CodexKind.Link)
                        {
                            continue;
                        }

                        // A link with no section checks only the chapter; a section is matched
                        // against the target's section ids.
                        string bad = CheckTarget(by, b.Chapter, b.Section);
                        if (bad != null)
                        {
                            into.Add(new CodexProblem
                            {
                                File = ch.File,
                                Line = b.Line,
                                Col = 1,
                                Fail = true,
                                Message = "link '" + b.Chapter + (b.Section != null ? "#" + b.Section : "") + "': " + bad,
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Why a link to <paramref name="chapter"/> (or its <paramref name="section"/>)
        /// is wrong, or null when it is fine.
        /// </summary>
        public static string CheckTarget(System.Collections.Generic.IDictionary<string, CodexChapter> by, string chapter, string section)
        {
            CodexChapter target;
            // A null chapter name counts as missing, as does a key whose chapter is null.
            if (chapter == null || !by.TryGetValue(chapter, out target) || target == null)
            {
                return "no such chapter";
            }

            if (section != null && target.SectionOf(section) == null)
            {
                return "chapter '" + chapter + "' has no section '" + section + "'";
            }

            return null;
        }

        /// <summary>
        /// Parses index.txt: the chapters, in the order the contents page lists them.
        /// Faults go to <paramref name="into"/>.
        /// </summary>
        public static List<string> ParseIndex(string text, string file, List<CodexProblem> into)
        {
            List<string> written = new List<string>();
            Dictionary<string, int> seenAt = new Dictionary<string, int>(StringComparer.Ordinal);

            // CRLF and lone CR both become LF first, so line numbers match whatever editor wrote
            // the file.
            string[] lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int ln = 0; ln < lines.Length; ln++)
            {
                string raw = lines[ln];
                int bad = -1;
                for (int i = 0; i < raw.Length; i++)
                {
                    // Only the first bad character is kept; the line gets one fault and is then
                    // skipped entirely.
                    if ((raw[i] > '~' || raw[i] < ' ') && raw[i] != '\t' && bad < 0)
                    {
                        bad = i;
                    }
                }

                if (bad >= 0)
                {
                    into.Add(new CodexProblem
                    {
                        File = file, Line = ln + 1, Col = bad + 1, Fail = true,
                        Message = "non-ASCII byte " + Hex(raw[bad]) + " at column " + (bad + 1),
                    });
                    // A line with a bad byte is never read as an id, so it cannot also be reported
                    // as a bad or repeated id.
                    continue;
                }

                string s = raw.Trim();
                // The line is trimmed first, so an indented '//' is also a comment.
                if (s.Length == 0 || s.StartsWith("//", StringComparison.Ordinal))
                {
                    continue;
                }

                if (!ValidId(s))
                {
                    into.Add(new CodexProblem
                    {
                        File = file, Line = ln + 1, Col = 1, Fail = true,
                        Message = "'" + Ascii(s) + "' is not a chapter id ([a-z0-9-]+)",
                    });
                    continue;
                }

                int first;
                // Duplicates are reported against the first line and dropped, so each id is
                // returned once, in first-seen order.
                if (seenAt.TryGetValue(s, out first))
                {
                    into.Add(new CodexProblem
                    {
                        File = file, Line = ln + 1, Col = 1, Fail = true,
                        Message = "chapter '" + s + "' is listed twice (first at line " + first + ")",
                    });
                    continue;
                }

                // Line numbers are 1-based: index 0 is reported as line 1.
                seenAt[s] = ln + 1;
                written.Add(s);
            }

            return written;
        }

        /// <summary>"0xE9" for a byte, "U+2026" for anything wider, so a fault can
        /// name a mojibake byte without printing it.</summary>
        public static string Hex(char c)
        {
            // Byte values print with two hex digits, wider ones with four: 'é' (233) gives "0xE9",
            // '…' gives "U+2026".
            return c <= 255 ? "0x" + ((int)c).ToString("X2") : "U+" + ((int)c).ToString("X4");
        }

        /// <summary>A string that is safe to put in a message and print anywhere.</summary>
        public static string Ascii(string s)
        {
            if (s == null)
            {
                return "";
            }

            StringBuilder b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // Everything outside space..'~' becomes '?', tabs and newlines included, so a
                // message stays on one line.
                b.Append(s[i] >= ' ' && s[i] <= '~' ? s[i] : '?');
            }

            return b.ToString();
        }

        /// <summary>Words in a run of text.</summary>
        public static int CountWords(string t)
        {
            if (string.IsNullOrEmpty(t))
            {
                return 0;
            }

            int n = 0;
            bool inWord = false;
            for (int i = 0; i < t.Length; i++)
            {
                // A carriage return does not count as a space; text the parser builds never
                // contains one.
                bool space = t[i] == ' ' || t[i] == '\n' || t[i] == '\t';
                if (!space && !inWord)
                {
                    n++;
                }

                inWord = !space;
            }

            return n;
        }

        // ------------------------------------------------------------------ search

        /// <summary>The query in lower case, each run of white space one space, cut at about 40 characters.</summary>
        public static string NormalQuery(string q)
        {
            if (q == null)
            {
                return "";
            }

            StringBuilder b = new StringBuilder();
            bool pending = false;
            // The cap is on output length, so a 60-character query keeps its first 40 characters
            // and may cut mid-word.
            for (int i = 0; i < q.Length && b.Length < 40; i++)
            {
                char c = q[i];
                if (c == ' ' || c == '\t' || c == '\n' || c == '\r')
                {
                    // Space before any text is dropped, and trailing space never appears because
                    // the space is written only when a later character arrives.
                    pending = b.Length > 0;
                    continue;
                }

                if (pending)
                {
                    b.Append(' ');
                    pending = false;
                }

                b.Append(char.ToLowerInvariant(c));
            }

            return b.ToString();
        }

        /// <summary>
        /// Finds the chapters and sections that match <paramref name="query"/> and puts
        /// the best first. A chapter matches when every word of the query appears in its
        /// title or in its summary. A section matches when every word appears in its
        /// title, or somewhere across the chapter's title, the section's title, its text
        /// and its list rows. `lists`, when given, returns the rows behind a list name;
        /// when not, a list is skipped. A title match beats any body match; ties keep
        /// the document order. At most <paramref name="max"/> hits come back.
        /// </summary>
        public static List<CodexHit> Search(string query, IList<CodexChapter> chapters,
            Func<string, List<CodexRow>> lists = null, int max = 40)
        {
            List<CodexHit> hits = new List<CodexHit>();
            string nq = NormalQuery(query);
            // A query that is blank after normalising returns no hits rather than matching
            // everything.
            if (nq.Length == 0 || chapters == null)
            {
                return hits;
            }

            // Words are split on single spaces; NormalQuery leaves no empty words.
            string[] words = nq.Split(' ');
            int order = 0;

            for (int c = 0; c < chapters.Count; c++)
            {
                CodexChapter ch = chapters[c];
                if (ch == null)
                {
                    continue;
                }

                // The chapter itself: its title, its summary.
                if (HasAll(ch.Title, words))
                {
                    // Scores are banded: chapter title hits start at 3000, section title hits at
                    // 2000, summary hits at 600 and body hits at 100, so a title hit always ranks
                    // above a body hit.
                    int titleSame = Same(ch.Title, nq) ? 500 : 0;
                    // For the query "tips" and a title "Tips": 3000 + 500 exact + 200 prefix + 20
                    // × 3 whole-word = 3760.
                    hits.Add(new CodexHit { Chapter = ch, Score = 3000 + titleSame + (StartsWith(ch.Title, nq) ? 200 : 0) + 20 * Quality(ch.Title, words), Order = order++, Where = ch.Title, Snippet = ch.Summary ?? "" });
                }
                else if (HasAll(ch.Summary, words))
                {
                    // The snippet centres on the first query word, which HasAll already found in
                    // the summary.
                    hits.Add(new CodexHit { Chapter = ch, Score = 600 + 5 * Quality(ch.Summary, words), Order = order++, Where = ch.Title, Snippet = Excerpt(ch.Summary, words[0]) });
                }

                foreach (CodexSection s in ch.Sections)
                {
                    // A chapter's intro section has a null title, so it can match only through its
                    // text.
                    bool titleHit = s.Title != null && HasAll(s.Title, words);
                    bool[] foundIn = new bool[words.Length];
                    int matches = 0;
                    int bestQuality = 0;
                    bool phrase = false;
                    string firstSpot = null;

                    // The chapter and section titles count toward allFound but not toward matches,
                    // so a section whose text contains none of the words is never a body hit.
                    Mark(ch.Title, words, foundIn);
                    Mark(s.Title, words, foundIn);

                    foreach (CodexBlock b in s.Blocks)
                    {
                        if (b.Kind == CodexKind.List)
                        {
                            // Rows are fetched only when a lookup is given; without one, list
                            // blocks add nothing.
                            List<CodexRow> rows = lists != null ? lists(b.List) : null;
                            if (rows == null)
                            {
                                continue;
                            }

                            for (int r = 0; r < rows.Count; r++)
                            {
                                // Each row is searched as "Title - Text", and the snippet is taken
                                // from that joined line.
                                string line = rows[r].Title + " - " + rows[r].Text;
                                int q = Mark(line, words, foundIn);
                                if (q > 0)
                                {
                                    matches++;
                                    if (q > bestQuality)
                                    {
                                        bestQuality = q;
                                    }

                                    // The phrase bonus needs two or more words, where the whole
                                    // normalised query appears as written.
                                    if (words.Length > 1 && Has(line, nq))
                                    {
                                        phrase = true;
                                    }

                                    if (firstSpot == null)
                                    {
                                        firstSpot = Excerpt(line, FirstFound(line, words));
                                    }
                                }
                            }

                            continue;
                        }

                        int bq = Mark(b.Text, words, foundIn);
                        if (bq > 0)
                        {
                            matches++;
                            if (bq > bestQuality)
                            {
                                bestQuality = bq;
                            }

                            if (words.Length > 1 && Has(b.Text, nq))
                            {
                                phrase = true;
                            }

                            if (firstSpot == null)
                            {
                                firstSpot = Excerpt(b.Text, FirstFound(b.Text, words));
                            }
                        }
                    }

                    bool allFound = true;
                    // Every query word must turn up somewhere in the section, titles included, not
                    // all within one block.
                    for (int i = 0; i < foundIn.Length; i++)
                    {
                        if (!foundIn[i])
                        {
                            allFound = false;
                        }
                    }

                    string where = s.Title != null ? ch.Title + " > " + s.Title : ch.Title;

                    if (titleHit)
                    {
                        string firstText = FirstText(s);
                        hits.Add(new CodexHit
                        {
                            Chapter = ch, Section = s,
                            Score = 2000 + (Same(s.Title, nq) ? 300 : 0) + (StartsWith(s.Title, nq) ? 150 : 0) + 20 * Quality(s.Title, words),
                            Order = order++, Where = where,
                            Snippet = firstText.Length > 0 ? Clip(firstText, 90) : "",
                        });
                        // A title hit leaves out the body hit for the same section, so each
                        // section appears at most once.
                        continue;
                    }

                    if (allFound && matches > 0)
                    {
                        hits.Add(new CodexHit
                        {
                            Chapter = ch, Section = s,
                            Score = 100 + Math.Min(40, matches) + bestQuality * 3 + (phrase ? 25 : 0),
                            Order = order++, Where = where, Snippet = firstSpot ?? "",
                        });
                    }
                }
            }

            // Ties are ordered by Order, which follows chapter and section order in the input, so
            // results are stable.
            hits.Sort((a, b) => a.Score != b.Score ? b.Score.CompareTo(a.Score) : a.Order.CompareTo(b.Order));
            if (hits.Count > max)
            {
                // The list is cut after sorting, so the top max hits are kept.
                hits.RemoveRange(max, hits.Count - max);
            }

            return hits;
        }

        /// <summary>Whether word appears in hay (ordinal, ignoring case).</summary>
        private static bool Has(string hay, string word)
        {
            return hay != null && hay.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool HasAll(string hay, string[] w)
        {
            if (hay == null)
            {
                return false;
            }

            for (int i = 0; i < w.Length; i++)
            {
                if (!Has(hay, w[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Whether <c>a</c> is the query itself, not just somewhere in it.</summary>
        private static bool Same(string a, string nq)
        {
            return a != null && string.Equals(a.Trim(), nq, StringComparison.OrdinalIgnoreCase);
        }

        private static bool StartsWith(string a, string nq)
        {
            return a != null && a.StartsWith(nq, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>An ASCII letter or digit (a-z, A-Z, 0-9): the word-boundary test.</summary>
        private static bool IsWordChar(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
        }

        /// <summary>
        /// How well a word shows itself in hay: 0 absent, 1 inside another word,
        /// 2 at the start of one ("escap" reads as "Escape on first press"), 3 the
        /// whole word.
        /// </summary>
        private static int WordQuality(string hay, string word)
        {
            if (hay == null)
            {
                return 0;
            }

            int best = 0;
            int i = 0;
            // The bound stops the search once the word cannot fit in what remains; an empty hay
            // gives 0.
            while (i <= hay.Length - word.Length)
            {
                int found = hay.IndexOf(word, i, StringComparison.OrdinalIgnoreCase);
                if (found < 0)
                {
                    break;
                }

                // Word edges are judged by ASCII letters and digits only, so a hyphen or an
                // accented letter counts as a boundary.
                bool left = found == 0 || !IsWordChar(hay[found - 1]);
                bool right = found + word.Length >= hay.Length || !IsWordChar(hay[found + word.Length]);
                int q = left ? (right ? 3 : 2) : 1;
                if (q > best)
                {
                    best = q;
                }

                // 3 is the highest score, so the search stops at the first whole-word match.
                if (best == 3)
                {
                    break;
                }

                // The search moves one character on, not a word length on, so overlapping matches
                // are tested too.
                i = found + 1;
            }

            return best;
        }

        /// <summary>The sum of <see cref="WordQuality"/> over the query's words.</summary>
        private static int Quality(string hay, string[] w)
        {
            int n = 0;
            for (int i = 0; i < w.Length; i++)
            {
                n += WordQuality(hay, w[i]);
            }

            return n;
        }

        /// <summary>Records which query words the text carries and returns its highest <see cref="WordQuality"/>.</summary>
        private static int Mark(string t, string[] w, bool[] found)
        {
            int best = 0;
            for (int i = 0; i < w.Length; i++)
            {
                int q = WordQuality(t, w[i]);
                if (q > 0)
                {
                    // Found flags accumulate across calls; they are never reset here.
                    found[i] = true;
                    if (q > best)
                    {
                        best = q;
                    }
                }
            }

            return best;
        }

        private static string FirstFound(string t, string[] w)
        {
            for (int i = 0; i < w.Length; i++)
            {
                if (Has(t, w[i]))
                {
                    return w[i];
                }
            }

            // If no word is found, the fallback is the first word, and Excerpt then falls back to
            // the text's start.
            return w[0];
        }

        /// <summary>The first text a section carries: its result row's opening.</summary>
        private static string FirstText(CodexSection s)
        {
            foreach (CodexBlock b in s.Blocks)
            {
                if (b.Kind != CodexKind.List && !string.IsNullOrEmpty(b.Text))
                {
                    return b.Text;
                }
            }

            return "";
        }

        /// <summary>
        /// The text around word (or its start when word is absent), cut at spaces
        /// and marked "..." where something was cut off.
        /// </summary>
        public static string Excerpt(string t, string word)
        {
            if (string.IsNullOrEmpty(t))
            {
                return "";
            }

            int at = word != null ? t.IndexOf(word, StringComparison.OrdinalIgnoreCase) : -1;
            if (at < 0)
            {
                return Clip(t, 90);
            }

            // The window runs 30 characters before the match and 60 after it, then moves inward to
            // the nearest spaces.
            int from = Math.Max(0, at - 30);
            int to = Math.Min(t.Length, at + word.Length + 60);
            if (from > 0)
            {
                int space = t.IndexOf(' ', from);
                // The start moves up to a space only when that space is before the match, so the
                // match itself is never cut.
                if (space >= 0 && space < at)
                {
                    from = space + 1;
                }
            }

            if (to < t.Length)
            {
                int space = t.LastIndexOf(' ', to - 1);
                // The end is pulled back only to a space past the match, so the match stays whole.
                if (space > at + word.Length)
                {
                    to = space;
                }
            }

            return (from > 0 ? "..." : "") + t.Substring(from, to - from).Trim() + (to < t.Length ? "..." : "");
        }

        private static string Clip(string t, int n)
        {
            if (t.Length <= n)
            {
                return t;
            }

            // A cut at a space is used only when it falls in the second half; otherwise the text
            // is cut hard at n. For n 90 the space must be past 45.
            int space = t.LastIndexOf(' ', n - 1);
            return t.Substring(0, space > n / 2 ? space : n).Trim() + "...";
        }
    }
}

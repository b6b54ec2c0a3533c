/*
 * Reads one chapter file in a single pass into the CodexChapter it was given, keeping whatever
 * parses and recording each fault as a CodexProblem instead of stopping. Run splits the text into
 * lines and passes each through Clean and then Line. Line picks a directive, section, link, list
 * or text block by the line's leading characters. Text blocks build up in the pending fields and
 * become blocks only when Flush runs: on a blank line, before any other kind of line, and once
 * after the last line. Add files each block under the current section, opening an implicit one
 * when no '#' line came yet. After the lines, Run supplies a title if none was read, warns about a
 * missing summary and empty sections, and totals the words.
 */
namespace Buddies.Cards.Codex
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    public static partial class CodexText
    {
        /// <summary>The one-pass parser of a chapter file.</summary>
        private sealed class Parser
        {
            /// <summary>
            /// The chapter being filled in; its Sections, Problems, Title, Summary and Words are
            /// written directly as lines are read.
            /// </summary>
            private readonly CodexChapter ch;
            /// <summary>
            /// The section new blocks go to; null until the first '#' line or the first block,
            /// which makes Add open an "intro" section.
            /// </summary>
            private CodexSection sec;
            /// <summary>
            /// Text of the pending block; curKind, curLine (its first line), curOpen and curCall
            /// describe it until Flush turns it into a block or drops it.
            /// </summary>
            private readonly StringBuilder cur = new StringBuilder();
            private CodexKind curKind;
            private int curLine;
            private bool curOpen;
            private CodexCall curCall;

            private bool headerSeen, summarySeen, contentSeen;
            /// <summary>
            /// Number of the first line that is neither blank nor a '//' comment; 0 means none yet,
            /// which cannot clash because line numbers start at 1.
            /// </summary>
            private int firstMeaningful;

            public Parser(CodexChapter c) { ch = c; }

            private void Prob(int line, int col, bool fail, string msg)
            {
                ch.Problems.Add(new CodexProblem { File = ch.File, Line = line, Col = col, Fail = fail, Message = msg });
            }

            public void Run(string text)
            {
                // Only CRLF pairs are counted, for the note; a lone '\r' is not counted but still
                // becomes a line end below.
                int crlf = 0;
                for (int i = 0; i + 1 < text.Length; i++)
                {
                    if (text[i] == '\r' && text[i + 1] == '\n')
                    {
                        crlf++;
                    }
                }

                if (crlf > 0)
                {
                    Prob(1, 0, false, "CRLF line ends (" + crlf + " lines) -- the contract says LF; the reader accepts both");
                }

                // "\r\n" is replaced first so a pair gives one break, not two: "a\r\nb" splits to
                // ["a", "b"]. A final '\n' leaves a trailing empty line, which only flushes.
                string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

                if (!ValidId(ch.Id))
                {
                    Prob(1, 0, true, "the file name '" + Ascii(ch.Id) + "' is not a chapter id ([a-z0-9-]+)");
                }

                for (int i = 0; i < lines.Length; i++)
                {
                    // Lines are numbered from 1, and Clean runs first, so Line never sees a tab, a
                    // '<' or a character outside printable ASCII.
                    Line(i + 1, Clean(lines[i], i + 1));
                }

                // Without this the last pending block would be lost when the file does not end
                // with a blank line.
                Flush();

                if (!headerSeen)
                {
                    Prob(1, 1, true, "missing the first line: @chapter " + (ch.Id.Length > 0 ? ch.Id : "<id>") + " \"<TITLE>\"");
                }

                // A missing, malformed or empty-titled @chapter still leaves a title: the id in
                // upper case, so "rules" shows as "RULES".
                if (ch.Title == null)
                {
                    ch.Title = ch.Id.ToUpperInvariant();
                }

                if (!summarySeen)
                {
                    Prob(1, 0, false, "no @summary -- the contents page shows no line under the title");
                }

                // A chapter whose sections all lack blocks still counts as empty. Section titles
                // count toward Words; list blocks add nothing since their Text is "".
                int blocks = 0;
                int words = 0;
                foreach (CodexSection s in ch.Sections)
                {
                    blocks += s.Blocks.Count;
                    if (s.Blocks.Count == 0)
                    {
                        Prob(s.Line, 1, false, "section '" + s.Id + "' has no text");
                    }

                    words += CodexText.CountWords(s.Title);
                    foreach (CodexBlock b in s.Blocks)
                    {
                        words += CodexText.CountWords(b.Text);
                    }
                }

                ch.Words = words;
                if (blocks == 0)
                {
                    Prob(1, 0, true, "empty chapter (no text, bullet, aside, link or list)");
                }
            }

            /// <summary>
            /// The line as the parser sees it: a BOM that opens the first line is cut
            /// with a fault; a tab becomes a space and a '<' a '?', each with a fault;
            /// every run of characters outside printable ASCII becomes '?'s with one fault.
            /// </summary>
            private string Clean(string raw, int lineNo)
            {
                // Characters cut off as a BOM, added back to each column so faults point at the
                // column in the file as written.
                int shift = 0;
                if (lineNo == 1 && raw.Length > 0)
                {
                    // Either a decoded U+FEFF, or the three UTF-8 BOM bytes read as one character
                    // each.
                    int bom = raw[0] == '\uFEFF' ? 1
                        : raw.Length >= 3 && raw[0] == '\u00EF' && raw[1] == '\u00BB' && raw[2] == '\u00BF' ? 3 : 0;
                    if (bom > 0)
                    {
                        Prob(1, 1, true, (bom == 3 ? "non-ASCII bytes 0xEF 0xBB 0xBF" : "non-ASCII character U+FEFF")
                            + " at column 1 (a UTF-8 BOM: save the file without one)");
                        raw = raw.Substring(bom);
                        shift = bom;
                    }
                }

                // Stays null until the first change, so a line that needs no change comes back as
                // the same string without a copy.
                char[] chars = null;
                // Only the first tab on a line is reported, but every tab becomes a space.
                bool tab = false;
                int p = 0;
                while (p < raw.Length)
                {
                    char c = raw[p];
                    if (c == '\t')
                    {
                        if (!tab)
                        {
                            Prob(lineNo, shift + p + 1, true, "a tab (use spaces)");
                            tab = true;
                        }

                        if (chars == null)
                        {
                            chars = raw.ToCharArray();
                        }

                        chars[p] = ' ';
                        p++;
                    }
                    else if (c == '<')
                    {
                        // Unlike tabs, each '<' is reported on its own.
                        Prob(lineNo, shift + p + 1, true, "a '<' (the reader draws rich text: it would start a tag -- write the word instead)");
                        if (chars == null)
                        {
                            chars = raw.ToCharArray();
                        }

                        chars[p] = '?';
                        p++;
                    }
                    else if (c > '~' || c < ' ')
                    {
                        // One fault for each run of characters outside printable ASCII,
                        // so a mojibake sequence is one fault and one column. A tab
                        // ends the run.
                        int end = p;
                        // Stays true only while every character of the run is 128 or above; one
                        // control character below 128 makes the whole run report as a control
                        // character.
                        bool asBytes = true;
                        while (end < raw.Length && (raw[end] > '~' || raw[end] < ' ') && raw[end] != '\t')
                        {
                            if (raw[end] < 128)
                            {
                                asBytes = false; // a control character, not a mangled one
                            }

                            end++;
                        }

                        StringBuilder bytes = new StringBuilder();
                        // At most four characters are named: a run of six prints four hex codes
                        // and then " ...".
                        for (int k = p; k < end && k < p + 4; k++)
                        {
                            if (bytes.Length > 0)
                            {
                                bytes.Append(' ');
                            }

                            bytes.Append(Hex(raw[k]));
                        }

                        if (end - p > 4)
                        {
                            bytes.Append(" ...");
                        }

                        Prob(lineNo, shift + p + 1, true, (asBytes ? (end - p > 1 ? "non-ASCII bytes " : "non-ASCII byte ") : "control character ")
                            + bytes + " at column " + (shift + p + 1));
                        if (chars == null)
                        {
                            chars = raw.ToCharArray();
                        }

                        for (int k = p; k < end; k++)
                        {
                            chars[k] = '?';
                        }

                        // Skipping the whole run gives it one fault; a tab that ends it is handled
                        // on the next pass.
                        p = end;
                    }
                    else
                    {
                        p++;
                    }
                }

                return chars != null ? new string(chars) : raw;
            }

            private void Line(int no, string s)
            {
                // Only blank and comment tests and plain text use the trimmed form; every marker
                // below is read from s, so it must start at column 1, and an indented "- x" is not
                // a bullet.
                string t = s.Trim(' ');

                // A blank line ends the pending block; this is what separates two paragraphs.
                if (t.Length == 0)
                {
                    Flush();
                    return;
                }

                // A comment returns without Flush, so a '//' line inside a paragraph does not
                // split it.
                if (t.StartsWith("//", StringComparison.Ordinal))
                {
                    return;
                }

                if (firstMeaningful == 0)
                {
                    firstMeaningful = no;
                }

                // s is not empty here, since t has at least one non-space character.
                char lead = s[0];
                if (lead == '@')
                {
                    Flush();
                    Directive(no, s);
                    return;
                }

                if (lead == '#')
                {
                    // A lone "#" passes an empty body, for which Section reports a missing title.
                    if (s == "#" || s.StartsWith("# ", StringComparison.Ordinal))
                    {
                        Flush();
                        Section(no, s.Length > 1 ? s.Substring(2) : "");
                    }
                    else
                    {
                        // "#Title" is reported and still opens a section titled "Title", so the
                        // blocks after it are kept.
                        Flush();
                        Prob(no, 1, true, "a section line is '# TITLE' (a space after #)");
                        Section(no, s.Substring(1));
                    }

                    return;
                }

                // Checked before the bullet test, so "-> x" is a link and never a bullet.
                if (s == "->" || s.StartsWith("-> ", StringComparison.Ordinal))
                {
                    Flush();
                    Link(no, s.Length > 2 ? s.Substring(3) : "");
                    return;
                }

                if (s == "-" || s.StartsWith("- ", StringComparison.Ordinal))
                {
                    Flush();
                    Open(CodexKind.Bullet, no, s.Length > 1 ? s.Substring(2) : "");
                    return;
                }

                // A lone ">" only ends the pending block, so two asides in a row can be kept
                // apart.
                if (t == ">")
                {
                    Flush();
                    return;
                }

                if (s.StartsWith("> ", StringComparison.Ordinal))
                {
                    string body = s.Substring(2);
                    // Consecutive "> " lines join into one aside; any other pending block is
                    // flushed first.
                    if (curOpen && curKind == CodexKind.Aside)
                    {
                        Append(body);
                    }
                    else
                    {
                        Flush();
                        Open(CodexKind.Aside, no, body);
                    }

                    return;
                }

                // A '>' not followed by a space is a callout if a call word follows; otherwise it
                // is reported and still kept as an aside.
                if (lead == '>')
                {
                    CodexCall call;
                    string body;
                    if (CallOf(s, out call, out body))
                    {
                        Flush();
                        Open(CodexKind.Callout, no, body);
                        // Set after Open, because Open resets curCall to Short.
                        curCall = call;
                        return;
                    }

                    Flush();
                    Prob(no, 1, true, "an aside line is '> text' (a space after >); a callout is '>short TEXT', '>tip TEXT' or '>careful TEXT'");
                    Open(CodexKind.Aside, no, s.Substring(1));
                    return;
                }

                if (lead == '{')
                {
                    Flush();
                    ListLine(no, t);
                    return;
                }

                // A plain line continues any paragraph, continues a bullet or callout only when
                // indented, and never continues an aside. So "- one" then "  two" is one bullet
                // "one two", while "- one" then "two" is a bullet and a new paragraph.
                if (curOpen && (curKind == CodexKind.Paragraph || ((curKind == CodexKind.Bullet || curKind == CodexKind.Callout) && lead == ' ')))
                {
                    Append(t);
                    return;
                }

                Flush();
                Open(CodexKind.Paragraph, no, t);
            }

            private void Open(CodexKind kind, int no, string first)
            {
                curKind = kind;
                curLine = no;
                curOpen = true;
                curCall = CodexCall.Short;
                cur.Length = 0;
                cur.Append(first.Trim());
                // Opening counts as content even if Flush later drops the block as empty.
                contentSeen = true;
            }

            private void Append(string more)
            {
                // Blank continuation text adds nothing, so no double space is written.
                string t = more.Trim();
                if (t.Length == 0)
                {
                    return;
                }

                if (cur.Length > 0)
                {
                    cur.Append(' ');
                }

                cur.Append(t);
            }

            private void Flush()
            {
                if (!curOpen)
                {
                    return;
                }

                curOpen = false;
                string text = cur.ToString().Trim();
                cur.Length = 0;

                // An empty block is reported and not added; the message names a bullet or a
                // callout, and any other kind is reported as an aside.
                if (text.Length == 0)
                {
                    Prob(curLine, 1, true, curKind == CodexKind.Bullet ? "an empty bullet"
                        : curKind == CodexKind.Callout ? "an empty callout ('>" + CallWords[(byte)curCall] + "' needs its text)"
                        : "an empty aside");
                    return;
                }

                // Only a callout keeps its call; every other kind gets Short.
                Add(new CodexBlock { Kind = curKind, Text = text, Line = curLine, Call = curKind == CodexKind.Callout ? curCall : CodexCall.Short });
            }

            private void Add(CodexBlock b)
            {
                // Blocks before any '#' line go to an "intro" section with no title, dated at its
                // first block's line.
                if (sec == null)
                {
                    sec = new CodexSection { Id = "intro", Title = null, Line = b.Line };
                    ch.Sections.Add(sec);
                }

                contentSeen = true;
                sec.Blocks.Add(b);
            }

            private void Directive(int no, string s)
            {
                // The name runs to the first space and the rest is trimmed; a bare "@chapter" has
                // rest "".
                int sp = s.IndexOf(' ');
                string name = sp < 0 ? s : s.Substring(0, sp);
                string rest = sp < 0 ? "" : s.Substring(sp + 1).Trim();

                if (name == "@chapter")
                {
                    // A second header is reported and ignored, so the first title stands.
                    if (headerSeen)
                    {
                        Prob(no, 1, true, "a second @chapter line");
                        return;
                    }

                    // @chapter must open the file.
                    if (firstMeaningful != no)
                    {
                        Prob(no, 1, true, "@chapter must be the first line (text came first, at line " + firstMeaningful + ")");
                    }

                    // Set even for a misplaced or malformed header, so Run does not also report it
                    // missing.
                    headerSeen = true;

                    // The id is the text before the first quote and the title lies between the
                    // first and last quotes: `rules "The Rules"` gives q = 6, id "rules", title
                    // "The Rules". q <= 0 catches no quote or no id; q2 <= q catches a single
                    // quote.
                    int q = rest.IndexOf('"');
                    int q2 = rest.LastIndexOf('"');
                    if (q <= 0 || q2 <= q)
                    {
                        Prob(no, 1, true, "@chapter needs: @chapter <id> \"<TITLE>\"");
                        return;
                    }

                    string id = rest.Substring(0, q).Trim();
                    string title = rest.Substring(q + 1, q2 - q - 1).Trim();

                    if (!ValidId(id))
                    {
                        // Column 10 is where the id starts, after the nine characters of "@chapter
                        // ".
                        Prob(no, 10, true, "chapter id '" + Ascii(id) + "' is not [a-z0-9-]+");
                    }
                    else if (id != ch.Id)
                    {
                        Prob(no, 10, true, "chapter id '" + id + "' differs from the file name '" + Ascii(ch.Id) + "'");
                    }

                    // An empty title leaves ch.Title null, so Run falls back to the id.
                    if (title.Length == 0)
                    {
                        Prob(no, 1, true, "@chapter has an empty TITLE");
                        return;
                    }

                    ch.Title = title;
                    return;
                }

                if (name == "@summary")
                {
                    // A late @summary is dropped without setting summarySeen, so Run also notes
                    // that the chapter has none.
                    if (contentSeen)
                    {
                        Prob(no, 1, true, "@summary must come before the text");
                        return;
                    }

                    if (summarySeen)
                    {
                        Prob(no, 1, true, "a second @summary line");
                        return;
                    }

                    // An empty or too-long summary is still stored as written after its fault.
                    summarySeen = true;
                    if (rest.Length == 0)
                    {
                        Prob(no, 1, true, "an empty @summary");
                    }
                    else if (rest.Length > CodexText.SummaryMax)
                    {
                        Prob(no, 1, true, "the summary is " + rest.Length + " characters (at most " + CodexText.SummaryMax + ")");
                    }

                    ch.Summary = rest;
                    return;
                }

                Prob(no, 1, true, "unknown directive '" + Ascii(name) + "' (only @chapter and @summary)");
            }

            private void Section(int no, string body)
            {
                contentSeen = true;
                body = body.Trim();

                string id = null;
                // Only the last "{#" counts, and only when the line ends in '}'; otherwise the
                // whole body, "{#" included, is used as the title and slugged.
                int at = body.LastIndexOf("{#", StringComparison.Ordinal);
                if (at >= 0)
                {
                    if (body.EndsWith("}", StringComparison.Ordinal))
                    {
                        // "Rules {#basics}" has at = 6, so Substring(8, 15 - 6 - 3) is "basics"
                        // and the title becomes "Rules".
                        id = body.Substring(at + 2, body.Length - at - 3).Trim();
                        body = body.Substring(0, at).Trim();
                    }
                    else
                    {
                        // at + 3 turns the index into a line column by adding one for counting
                        // from 1 and two for the "# " before the body.
                        Prob(no, at + 3, true, "'{#id}' must end the section line");
                    }
                }

                if (body.Length == 0)
                {
                    Prob(no, 1, true, "a section needs a TITLE");
                }

                string sid = id;
                if (sid == null)
                {
                    // "Turn Order" gives "turn-order"; a title with no ASCII letter or digit gives
                    // "", which is reported and still used as the id.
                    sid = CodexText.Slug(body);
                    if (sid.Length == 0)
                    {
                        Prob(no, 1, true, "no id can be made from this title; write {#id}");
                    }
                }
                else if (!CodexText.ValidId(sid))
                {
                    Prob(no, 1, true, "section id '" + Ascii(sid) + "' is not [a-z0-9-]+");
                }

                // A duplicate is reported but still added as a new section with the same id.
                CodexSection dup = ch.SectionOf(sid);
                if (dup != null)
                {
                    Prob(no, 1, true, "duplicate section id '" + sid + "' (first at line " + dup.Line + ")");
                }

                sec = new CodexSection { Id = sid, Title = body.Length > 0 ? body : null, Line = no };
                if (sec.Title == null)
                {
                    // An untitled section shows "?" so its Title is never null.
                    sec.Title = "?";
                }

                ch.Sections.Add(sec);
            }

            private void Link(int no, string body)
            {
                body = body.Trim();
                // The target runs to the first space and the rest is the label: "-> rules#setup
                // Read it" gives chapter "rules", section "setup", label "Read it".
                int sp = body.IndexOf(' ');
                string target = sp < 0 ? body : body.Substring(0, sp);
                string label = sp < 0 ? "" : body.Substring(sp + 1).Trim();

                if (target.Length == 0)
                {
                    Prob(no, 1, true, "a link is '-> <chapter>[#<section>] <LABEL>'");
                    return;
                }

                int hash = target.IndexOf('#');
                string chapter = hash < 0 ? target : target.Substring(0, hash);
                string section = hash < 0 ? null : target.Substring(hash + 1);

                if (chapter.Length == 0)
                {
                    // "#setup" with no chapter points into the chapter being read.
                    chapter = ch.Id;
                }

                if (!CodexText.ValidId(chapter))
                {
                    // Column 4 is where the target starts after "-> ". Faulty links are still
                    // added; ValidateSet checks later that targets exist.
                    Prob(no, 4, true, "link target chapter '" + Ascii(chapter) + "' is not [a-z0-9-]+");
                }

                if (section != null && !CodexText.ValidId(section))
                {
                    Prob(no, 4, true, "link target section '" + Ascii(section) + "' is not [a-z0-9-]+");
                }

                if (label.Length == 0)
                {
                    Prob(no, 1, true, "a link needs a LABEL after its target");
                }

                Add(new CodexBlock { Kind = CodexKind.Link, Chapter = chapter, Section = section, Text = label, Display = "-> " + label, Line = no });
            }

            private void ListLine(int no, string t)
            {
                // The line must open with "{list:" and its only '}' must be the last character.
                if (!t.StartsWith("{list:", StringComparison.Ordinal) || !t.EndsWith("}", StringComparison.Ordinal) || t.IndexOf('}') != t.Length - 1)
                {
                    Prob(no, 1, true, "a list line is exactly {list:<name>}");
                    return;
                }

                // "{list:phases}" is 13 characters, so Substring(6, 6) gives "phases"; column 7 is
                // where the name starts.
                string name = t.Substring(6, t.Length - 7).Trim();
                if (!CodexText.IsListName(name))
                {
                    Prob(no, 7, true, "unknown list '" + Ascii(name) + "' (" + string.Join(", ", CodexText.ListNames) + ")");
                }

                // An unknown name is reported and still added.
                Add(new CodexBlock { Kind = CodexKind.List, List = name, Text = "", Line = no });
            }
        }
    }
}

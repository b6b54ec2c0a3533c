using System;
using System.Collections.Generic;
using System.Text;

namespace Buddies.Shell.Induction
{
    /// <summary>
    /// THE RITE'S WORDS arrive as a text file, read here into one block per step.
    ///
    /// <para>FORMAT (plain, diffable, one line per sentence):</para>
    /// <code>
    /// // comment
    /// @step p0.hello            a beat's id
    /// #tag A SHORT NAME         optional
    /// #hint a longer hint       optional
    /// a line of the base text
    /// ? won a line for the variant 'won'
    /// </code>
    ///
    /// <para>{name}, {rarity}, {form}, {bits}, {cost}, {need}, {thought}, {echo},
    /// {word} are filled by <see cref="Fill"/>; a token the getter does not answer
    /// passes through UNFILLED.</para>
    /// </summary>
    public sealed class InductionText
    {
        /// <summary>
        /// THE CEILING ON A LINE — the longest a line, a variant line or a hint may be.
        /// </summary>
        public const int MAX_LINE = 170;

        /// <summary>the most lines a block's base text, or one of its variants, may carry.</summary>
        public const int MAX_LINES = 3;

        /// <summary>hard cap on a #tag.</summary>
        public const int MAX_TAG = 34;

        // ------------------------------------------------------------- parse/save

        /// <summary>every token a line may carry.</summary>
        public static readonly string[] Tokens = { "name", "rarity", "form", "bits", "cost", "need", "thought", "echo", "word" };

        /// <summary>one step's copy — <see cref="Tag"/>/<see cref="Hint"/> are optional (null = the script says nothing about it).</summary>
        public sealed class Block
        {
            /// <summary>the step's id.</summary>
            public string Id;

            /// <summary>its #tag, or null.</summary>
            public string Tag;

            /// <summary>its #hint, or null.</summary>
            public string Hint;

            /// <summary>the base text.</summary>
            public readonly List<string> Lines = new List<string>();

            /// <summary>the lines of each variant, by its tag.</summary>
            public readonly Dictionary<string, List<string>> Variants = new Dictionary<string, List<string>>(StringComparer.Ordinal);

            /// <summary>the one source line the <b>@step</b> sat on.</summary>
            public int LineNo;
        }

        /// <summary>every block, by its step's id.</summary>
        public readonly Dictionary<string, Block> Blocks = new Dictionary<string, Block>(StringComparer.Ordinal);

        /// <summary>every parse / coverage problem, for the rig.</summary>
        public readonly List<string> Problems = new List<string>();

        /// <summary>SOURCE ORDER OF BLOCKS — the ids as the script sits them. The map
        /// above is the lookup; this is the file.</summary>
        public readonly List<string> Order = new List<string>();

        /// <summary>
        /// One shared empty list is returned for every miss. A caller that adds to what LinesOf
        /// returns would change this shared list and every block's base text.
        /// </summary>
        static readonly List<string> Empty = new List<string>();

        // ------------------------------------------------------------- parse

        /// <summary>parse a script; every problem found is added to <see cref="Problems"/>.</summary>
        public static InductionText Parse(string src)
        {
            var t = new InductionText();
            // Null input gives an empty result with one problem recorded, rather than throwing.
            if (src == null) { t.Problems.Add("no script"); return t; }
            Block cur = null;
            // CRLF and lone CR are both turned into LF before the split, so every line ending
            // counts as one line. This keeps lineNo right for files saved on any platform.
            var raw = src.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (var n = 0; n < raw.Length; n++)
            {
                var line = raw[n];
                var lineNo = n + 1;
                // Only the first bad character on a line is reported. The break still lets the
                // line be parsed.
                for (var c = 0; c < line.Length; c++)
                {
                    var ch = line[c];
                    // The scan runs on the untrimmed line, so a tab in the indent is also
                    // reported.
                    if (ch == '\t') { t.Problems.Add("line " + lineNo + ": a tab (use spaces)"); break; }
                    if (ch < 32 || ch > 126) { t.Problems.Add("line " + lineNo + " col " + (c + 1) + ": not ASCII (BD-85)"); break; }
                }
                // Leading and trailing spaces are dropped from every stored line, tag and hint.
                var s = line.Trim();
                if (s.Length == 0 || s.StartsWith("//", StringComparison.Ordinal)) continue;
                if (s.StartsWith("@step ", StringComparison.Ordinal))
                {
                    var id = s.Substring(6).Trim();
                    // A bad or repeated @step id sets cur to null. The lines after it are then
                    // each reported as text outside a block until the next valid @step, and they
                    // are not added to the earlier block.
                    if (!ValidId(id)) { t.Problems.Add("line " + lineNo + ": a bad step id '" + id + "'"); cur = null; continue; }
                    // The first block with a given id is kept, and the duplicate is dropped.
                    if (t.Blocks.ContainsKey(id)) { t.Problems.Add("line " + lineNo + ": the step '" + id + "' twice"); cur = null; continue; }
                    cur = new Block { Id = id, LineNo = lineNo };
                    t.Blocks[id] = cur;
                    t.Order.Add(id);
                    continue;
                }
                if (cur == null) { t.Problems.Add("line " + lineNo + ": text outside a @step block"); continue; }
                if (s.StartsWith("#tag ", StringComparison.Ordinal))
                {
                    // A second #tag is reported, but it still replaces the first one.
                    if (cur.Tag != null) t.Problems.Add("line " + lineNo + ": a second #tag in " + cur.Id);
                    cur.Tag = s.Substring(5).Trim();
                    // The tag is stored even when it is over the cap. Length problems are only
                    // reported, never cut.
                    if (cur.Tag.Length > MAX_TAG) t.Problems.Add("line " + lineNo + ": the tag of " + cur.Id + " is " + cur.Tag.Length + " long (max " + MAX_TAG + ")");
                    continue;
                }
                if (s.StartsWith("#hint ", StringComparison.Ordinal))
                {
                    if (cur.Hint != null) t.Problems.Add("line " + lineNo + ": a second #hint in " + cur.Id);
                    cur.Hint = s.Substring(6).Trim();
                    if (cur.Hint.Length > MAX_LINE) t.Problems.Add("line " + lineNo + ": the hint of " + cur.Id + " is too long");
                    continue;
                }
                // This check must come after #tag and #hint. Otherwise those two directives would
                // be caught here as unknown.
                if (s.StartsWith("#", StringComparison.Ordinal)) { t.Problems.Add("line " + lineNo + ": an unknown directive '" + s + "'"); continue; }
                if (s.StartsWith("? ", StringComparison.Ordinal))
                {
                    var rest = s.Substring(2).Trim();
                    // The tag ends at the first space. "? won We did it" gives the tag "won" and
                    // the text "We did it". A bare "? won" has no space and is rejected.
                    var sp = rest.IndexOf(' ');
                    if (sp <= 0) { t.Problems.Add("line " + lineNo + ": a variant needs a tag and a line"); continue; }
                    var tag = rest.Substring(0, sp);
                    var text = rest.Substring(sp + 1).Trim();
                    if (!ValidTag(tag)) { t.Problems.Add("line " + lineNo + ": a bad variant tag '" + tag + "'"); continue; }
                    if (!cur.Variants.TryGetValue(tag, out var vl)) cur.Variants[tag] = vl = new List<string>();
                    // The line is added before the length and count checks, so a line that is too
                    // long or over the limit is still kept.
                    vl.Add(text);
                    if (text.Length > MAX_LINE) t.Problems.Add("line " + lineNo + ": a variant line of " + cur.Id + " is " + text.Length + " long (max " + MAX_LINE + ")");
                    // Each extra variant line past the limit adds its own problem. A fourth and a
                    // fifth line each report once.
                    if (vl.Count > MAX_LINES) t.Problems.Add("line " + lineNo + ": the variant '" + tag + "' of " + cur.Id + " has more than " + MAX_LINES + " lines");
                    continue;
                }
                // Any other line is base text. A line that starts with "?" but has no space after
                // it, such as "?won", lands here.
                cur.Lines.Add(s);
                if (s.Length > MAX_LINE) t.Problems.Add("line " + lineNo + ": a line of " + cur.Id + " is " + s.Length + " long (max " + MAX_LINE + ")");
                if (cur.Lines.Count > MAX_LINES) t.Problems.Add("line " + lineNo + ": " + cur.Id + " has more than " + MAX_LINES + " lines");
            }
            // A block is empty only when it has no base lines and no variants. A #tag or #hint
            // alone does not count as saying something.
            foreach (var b in t.Blocks.Values)
                if (b.Lines.Count == 0 && b.Variants.Count == 0) t.Problems.Add("the step " + b.Id + " says nothing");
            return t;
        }

        /// <summary>an id is lower case words, dotted or dashed — never a path.</summary>
        public static bool ValidId(string id)
        {
            // Ids are limited to 40 characters. No slash, backslash or upper case can pass.
            if (string.IsNullOrEmpty(id) || id.Length > 40) return false;
            foreach (var ch in id)
                if (!((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '.' || ch == '-')) return false;
            return true;
        }

        /// <summary>a variant tag is lower case letters, digits, '-' or '_'.</summary>
        static bool ValidTag(string tag)
        {
            // Variant tags are capped at 24 characters. Unlike step ids, they allow '_' and do not
            // allow '.'.
            if (string.IsNullOrEmpty(tag) || tag.Length > 24) return false;
            foreach (var ch in tag)
                if (!((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_')) return false;
            return true;
        }

        // ------------------------------------------------------------- reading

        /// <summary>the lines a step says, for which <paramref name="tag"/> (null = the
        /// base text). A tag the step has no lines for falls to the base text; a step
        /// with no base text answers nothing.</summary>
        public List<string> LinesOf(string id, string tag = null)
        {
            // An unknown id gives the shared empty list, never null.
            if (!Blocks.TryGetValue(id, out var b)) return Empty;
            // A variant tag with lines takes priority. A tag with no lines falls through to the
            // base text, and no problem is recorded for it.
            if (tag != null && b.Variants.TryGetValue(tag, out var v)) return v;
            return b.Lines.Count > 0 ? b.Lines : Empty;
        }

        /// <summary>the #tag a block carries, or null.</summary>
        public string TagOf(string id) => Blocks.TryGetValue(id, out var b) ? b.Tag : null;

        /// <summary>the #hint a block carries, or null.</summary>
        public string HintOf(string id) => Blocks.TryGetValue(id, out var b) ? b.Hint : null;

        /// <summary>Fill {tokens} from <paramref name="get"/> — a token it does not
        /// answer passes through UNFILLED.</summary>
        public static string Fill(string line, Func<string, string> get)
        {
            // The line is returned as it is when it is null, has no '{', or has no getter.
            if (line == null || line.IndexOf('{') < 0 || get == null) return line;
            var sb = new StringBuilder(line.Length + 16);
            for (var i = 0; i < line.Length; i++)
            {
                var ch = line[i];
                if (ch == '{')
                {
                    // An opening '{' with no later '}' is copied as plain text. The loop then
                    // carries on one character at a time.
                    var end = line.IndexOf('}', i + 1);
                    if (end > i)
                    {
                        // The key is the raw text between the braces, with no trimming. "{ name }"
                        // asks the getter for " name ", and "{}" asks for the empty string.
                        var key = line.Substring(i + 1, end - i - 1);
                        // The text the getter returns is not scanned again, so braces inside it
                        // stay as they are.
                        var v = get(key);
                        if (v != null) sb.Append(v);
                        else sb.Append(line, i, end - i + 1);
                        // The scan goes on after the closing brace, so tokens never nest.
                        i = end;
                        continue;
                    }
                }
                sb.Append(ch);
            }
            return sb.ToString();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Buddies.UI.Kit
{
    /// <summary>A rect a panel declared this frame, keyed by a dotted id.
    /// The game reports these over the link so the tuner can ask "who is
    /// under my cursor" without knowing the layout.</summary>
    public struct LinkRect
    {
        public string Id;
        /// <summary>Screen pixels.</summary>
        public float X, Y, W, H;

        public bool Contains(float x, float y)
        {
            // Half-open on the far edges, so two rects that share an edge never both claim a point
            // on it.
            return x >= X && y >= Y && x < X + W && y < Y + H;
        }
    }

    /// <summary>
    /// The command link between the tuner and a running game, in one place:
    /// the verbs, the caps, and the pure pieces of the protocol that both
    /// sides share, so a quoting change is one edit.
    /// </summary>
    public static class UiLinkProto
    {
        /// <summary>Wire dialect, carried in the hello line.</summary>
        public const int Proto = 1;

        /// <summary>Largest accepted command line, bytes.</summary>
        public const int MaxLine = 1048832;

        /// <summary>Per-frame rect cap, so both sides agree on what the cap
        /// allows.</summary>
        public const int MaxRects = 4096;

        /// <summary>Launch flag carrying the channel: "-ui-link port:token".</summary>
        public const string Flag = "-ui-link";

        // One line each ('\n'-terminated). Only the leading verb is
        // positional; everything after the first space is that verb's
        // payload.
        public const string Tune = "tune";     // tune <seq> {"kind":"ui",...}
        public const string Select = "select";
        public const string Outline = "outline";
        public const string Pick = "pick";
        public const string Rects = "rects";    // rects <seq> <n> id x y w h|...
        public const string Sound = "sound";
        public const string Dp = "dp";
        public const string Sleep = "sleep";
        public const string Wake = "wake";
        public const string Ping = "ping";
        public const string Bye = "bye";
        public const string Hello = "hello";    // hello <token> <proto> <w> <h> <scale> <tag>

        // the text tool
        public const string Text = "text";     // text <seq> {...}
        public const string Texts = "texts";      // texts [<json string>,...]
        public const string PickText = "pick-text"; // pick-text <x> <y> | pick-text off

        public const string Applied = "applied";  // applied <seq> <n> <ms>
        public const string PickedText = "picked-text"; // picked-text {"own":<string>|null,"rect":[x,y,w,h]}
        public const string TextApplied = "text-applied"; // text-applied <seq> ok | <why>
        public const string Codex = "codex";    // codex <chapter> [<section>]
        public const string Picked = "picked";
        public const string Screen = "screen";   // screen <scene> <w> <h> <scale>
        public const string Key = "key";
        public const string Log = "log";
        public const string Pong = "pong";
        public const string Store = "store";

        /// <summary>Largest texts line the writer lets grow before it stops
        /// adding strings.</summary>
        public const int MaxTexts = 1044480;

        /// <summary>Largest single string written, and most strings a texts
        /// line may carry.</summary>
        public const int MaxOne = 16384;
        public const int MaxStrings = 16384;

        /// <summary>The whole line that turns text picking off.</summary>
        public const string PickTextOffLine = "pick-text off";

        // ------------------------------------------------------- framing ---

        /// <summary>Split a command line into its leading verb and payload,
        /// rejecting the line outright (false) if the verb is not a short
        /// dashed-lowercase word.</summary>
        public static bool Split(string line, out string verb, out string rest)
        {
            // Outputs are set before any early return, so a rejected line leaves verb null and
            // rest empty.
            verb = null; rest = "";
            if (string.IsNullOrEmpty(line)) return false;
            int sp = line.IndexOf(' ');
            string v = sp < 0 ? line : line.Substring(0, sp);
            // A verb is 1 to 16 characters; a longer leading word rejects the whole line rather
            // than being truncated.
            if (v.Length == 0 || v.Length > 16) return false;
            foreach (char c in v)
                if (!((c >= 'a' && c <= 'z') || c == '-')) return false;
            // A leading or trailing dash is refused, so "-" or "pick-" is never a verb.
            if (v[0] == '-' || v[v.Length - 1] == '-') return false;
            verb = v;
            // Only the first space splits, so the payload keeps any further spaces, e.g. "rects 3
            // 2 a 1 2 3 4" gives rest "3 2 a 1 2 3 4".
            rest = sp < 0 ? "" : line.Substring(sp + 1);
            return true;
        }

        /// <summary>True for tokens usable as ids: letters, digits and
        /// <c>. - # _</c>, at most 96 characters.</summary>
        public static bool Word(string s)
        {
            // Null, empty and anything over 96 characters fail before the character scan.
            if (string.IsNullOrEmpty(s) || s.Length > 96) return false;
            foreach (char c in s)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                      (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '#' || c == '_'))
                    return false;
            return true;
        }

        /// <summary>Printable ASCII in; newline and tab become spaces,
        /// anything else '?', and the string clipped.</summary>
        public static string Ascii(string s, int max)
        {
            if (s == null) return "";
            // The initial capacity is only a hint; the clip happens in the loop below.
            var sb = new StringBuilder(Math.Min(s.Length, max));
            foreach (char c in s)
            {
                // The clip counts output characters; every input character maps to exactly one
                // output character, so max is also the input count taken.
                if (sb.Length >= max) break;
                // Carriage return and other control or non-ASCII characters become '?', not
                // spaces; only '\n' and '\t' become spaces.
                sb.Append(c >= 32 && c < 127 ? c : (c == '\n' || c == '\t' ? ' ' : '?'));
            }
            return sb.ToString();
        }

        /// <summary>Invariant formatting/parsing for the numeric fields: a
        /// comma decimal would misframe a line.</summary>
        public static string F(float v)
        {
            // At most three decimals, so 1.23456 goes out as "1.235" and 2.0 as "2"; a value
            // re-read from the wire can differ from the one sent by up to 0.0005.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        public static bool TryF(string s, out float v)
        {
            return float.TryParse(s, NumberStyles.Float | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out v) &&
                !float.IsNaN(v) && !float.IsInfinity(v);
        }

        public static bool TryI(string s, out int v)
        {
            return int.TryParse(s, NumberStyles.Integer | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out v);
        }

        // ------------------------------------------------------ commands ---

        public static string TuneLine(int seq, UiTune t, string name)
        {
            // One line, always: newlines in the preset become spaces.
            string json = t.ToJson(name ?? "").Replace("\r", "").Replace('\n', ' ');
            // The sequence number is written with the invariant culture, matching what TryI reads
            // back.
            return Tune + " " + seq.ToString(CultureInfo.InvariantCulture) + " " + json;
        }

        /// <summary>Parse a tune payload, splitting off the sequence number and requiring a
        /// JSON object to follow it.</summary>
        public static bool ParseTune(string rest, out int seq, out string json)
        {
            seq = 0; json = null;
            if (string.IsNullOrEmpty(rest)) return false;
            int sp = rest.IndexOf(' ');
            // sp <= 0 also refuses a payload that starts with a space, since the sequence would be
            // empty.
            if (sp <= 0 || !TryI(rest.Substring(0, sp), out seq)) return false;
            json = rest.Substring(sp + 1);
            // Only the first character is checked; the rest of the JSON is left to the preset
            // parser.
            return json.Length > 0 && json[0] == '{';
        }

        /// <summary>Greeting on a fresh link, carrying the dialect so the
        /// other side can refuse one it cannot follow.</summary>
        public static string HelloLine(string token, int w, int h, float scale, string buildTag)
        {
            // The token goes out as given, unchecked; ParseHello compares it ordinally against the
            // expected token.
            return Hello + " " + token + " " + Proto.ToString() + " " +
                w + " " + h + " " + F(scale) + " " + Ascii(buildTag, 80);
        }

        public static bool ParseHello(string rest, string token,
            out int proto, out int w, out int h, out float scale, out string tag)
        {
            proto = 0; w = 0; h = 0; scale = 0; tag = "";
            if (string.IsNullOrEmpty(rest) || string.IsNullOrEmpty(token)) return false;
            // At most six fields, so a tag containing spaces stays whole in f[5].
            string[] f = rest.Split(new char[] { ' ' }, 6);
            // A token mismatch fails the same way as a malformed line, with no separate signal.
            if (f.Length < 5 || !string.Equals(f[0], token, StringComparison.Ordinal)) return false;
            if (!TryI(f[1], out proto) || !TryI(f[2], out w) || !TryI(f[3], out h) || !TryF(f[4], out scale))
                return false;
            tag = f.Length > 5 ? Ascii(f[5], 80) : "";
            // Each check refuses a value with no useful meaning: a proto below 1, a non-positive
            // size or scale, or a size of 100000 or more on either axis.
            return proto >= 1 && w > 0 && h > 0 && w < 100000 && h < 100000 && scale > 0;
        }

        public static string AppliedLine(int seq, int changed, float ms)
        {
            // seq and changed use the current culture's integer formatting here, while ms goes
            // through F.
            return Applied + " " + seq + " " + changed + " " + F(ms);
        }

        /// <summary>Parse an applied payload: sequence, changed count, elapsed ms.</summary>
        public static bool ParseApplied(string rest, out int seq, out int changed, out float ms)
        {
            seq = 0; changed = 0; ms = 0;
            // A null payload becomes "", which splits into one field and fails the length check.
            string[] f = (rest ?? "").Split(' ');
            return f.Length == 3 && TryI(f[0], out seq) && TryI(f[1], out changed) && TryF(f[2], out ms);
        }

        public static string ScreenLine(string scene, int w, int h, float scale)
        {
            // A scene name that is not a valid Word is sent as "unknown" so the line still parses
            // on the other side.
            return Screen + " " + (Word(scene) ? scene : "unknown") + " " +
                w + " " + h + " " + F(scale);
        }

        /// <summary>Parse a screen payload into scene name, size and scale.</summary>
        public static bool ParseScreen(string rest, out string scene, out int w, out int h, out float scale)
        {
            scene = ""; w = 0; h = 0; scale = 0;
            string[] f = (rest ?? "").Split(' ');
            // The same Word check as the writer, so a scene with a space or bad character rejects
            // the whole line.
            if (f.Length != 4 || !Word(f[0])) return false;
            scene = f[0];
            return TryI(f[1], out w) && TryI(f[2], out h) && TryF(f[3], out scale);
        }

        /// <summary>Append one rect as "id x y w h", separated from the
        /// previous one by '|' unless the builder ends in a space.</summary>
        public static void AppendRect(StringBuilder sb, string id, float x, float y, float w, float h)
        {
            // The builder is expected to end in a space after "rects <seq> <n> ", so the first
            // rect gets no leading '|'.
            if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append('|');
            // The id is appended unchecked; ParseRects rejects the whole frame if any id fails
            // Word.
            sb.Append(id).Append(' ').Append(F(x)).Append(' ').Append(F(y))
                .Append(' ').Append(F(w)).Append(' ').Append(F(h));
        }

        /// <summary>Parse "seq n id x y w h|..." into <paramref name="into"/>,
        /// returning the count or -1 when malformed.</summary>
        public static int ParseRects(string rest, List<LinkRect> into, out int seq)
        {
            seq = 0;
            if (into == null || string.IsNullOrEmpty(rest)) return -1;
            int sp = rest.IndexOf(' ');
            if (sp <= 0 || !TryI(rest.Substring(0, sp), out seq)) return -1;
            int sp2 = rest.IndexOf(' ', sp + 1);
            int n;
            // With no second space the remainder is the count alone, which is valid only when n is
            // 0.
            if (!TryI(sp2 < 0 ? rest.Substring(sp + 1) : rest.Substring(sp + 1, sp2 - sp - 1), out n))
                return -1;
            // The count is capped before the list is allocated, so a huge n cannot force a huge
            // allocation.
            if (n < 0 || n > UiLinkProto.MaxRects) return -1;
            // Rects are parsed into a scratch list first, so a malformed frame leaves the caller's
            // list untouched.
            var parsed = new List<LinkRect>(n);
            if (n > 0)
            {
                if (sp2 < 0) return -1;
                string[] rs = rest.Substring(sp2 + 1).Split('|');
                // The declared count must equal the number of '|' pieces, e.g. "2 a 0 0 1 1" fails
                // because it has one piece.
                if (rs.Length != n) return -1;
                foreach (string part in rs)
                {
                    string[] f = part.Split(' ');
                    LinkRect r = new LinkRect();
                    // Each piece must be exactly "id x y w h"; any stray space changes the field
                    // count and rejects the whole frame.
                    if (f.Length != 5 || !Word(f[0]) || !TryF(f[1], out r.X) ||
                        !TryF(f[2], out r.Y) || !TryF(f[3], out r.W) || !TryF(f[4], out r.H))
                        return -1;
                    // A negative extent is refused.
                    if (r.W < 0 || r.H < 0) return -1;
                    r.Id = f[0];
                    parsed.Add(r);
                }
            }
            // The parsed set replaces the previous one, also when empty.
            into.Clear();
            into.AddRange(parsed);
            // The returned count is the declared n, which the checks above make equal to
            // into.Count.
            return n;
        }

        /// <summary>Hit-test top-most first; <paramref name="skip"/> cycles
        /// through the distinct ids of overlapping rects.</summary>
        public static string PickAt(System.Collections.Generic.IList<LinkRect> rects, float x, float y, int skip)
        {
            if (rects == null) return null;
            // Rects are recorded in draw order, so the last one containing the
            // point is the one painted on top.
            var ids = new System.Collections.Generic.List<string>();
            for (int i = rects.Count - 1; i >= 0; i--)
            {
                LinkRect r = rects[i];
                // Only the first (top-most) hit per id is kept, so an id drawn twice takes a
                // single slot in the skip cycle.
                if (r.Contains(x, y) && !ids.Contains(r.Id)) ids.Add(r.Id);
            }
            if (ids.Count == 0) return null;
            // skip wraps around, e.g. with three ids a skip of 4 picks the second; a negative skip
            // picks the top-most.
            return ids[(skip < 0 ? 0 : skip) % ids.Count];
        }

        // ------------------------------------------------------ text tool ---

        public static string TextLine(int seq, string presetJson)
        {
            // A null preset sends an empty payload, which ParseText refuses because it does not
            // start with '{'.
            return Text + " " + seq.ToString(CultureInfo.InvariantCulture) + " " +
                (presetJson ?? "").Replace("\r", "").Replace('\n', ' ');
        }

        /// <summary>The text payload has the same shape as tune.</summary>
        public static bool ParseText(string rest, out int seq, out string json)
        {
            return ParseTune(rest, out seq, out json);
        }

        public static string TextAppliedLine(int seq, string why)
        {
            // A null reason means success and goes out as "ok"; any other reason is ASCII-clipped
            // to 240 characters.
            return TextApplied + " " + seq.ToString(CultureInfo.InvariantCulture) + " " +
                (why == null ? "ok" : Ascii(why, 240));
        }

        public static bool ParseTextApplied(string rest, out int seq, out string why)
        {
            seq = 0; why = null;
            if (string.IsNullOrEmpty(rest)) return false;
            int sp = rest.IndexOf(' ');
            if (sp <= 0 || !TryI(rest.Substring(0, sp), out seq)) return false;
            string tail = rest.Substring(sp + 1);
            if (tail.Length == 0) return false;
            // A reason that is literally "ok" cannot be told apart from success.
            why = tail == "ok" ? null : tail;
            return true;
        }

        /// <summary>A JSON array of strings from <paramref name="from"/> on.
        /// <paramref name="taken"/> reports how many the line actually
        /// carries, which is fewer than offered once the line cap is reached.</summary>
        public static string TextsLine(IList<string> strings, int from, out int taken)
        {
            taken = 0;
            // MaxRects is used only as the initial capacity; the size limit is MaxTexts.
            var sb = new StringBuilder(UiLinkProto.MaxRects);  // floor only; the real cap is below
            sb.Append(Texts).Append(" [");
            if (strings != null)
            {
                // from is not range-checked; a negative from throws when the list is indexed.
                for (int i = from; i < strings.Count && taken < UiLinkProto.MaxStrings; i++)
                {
                    int before = sb.Length;
                    if (taken > 0) sb.Append(',');
                    // Each string is cut to MaxOne characters before escaping, so one string can
                    // still take several times that in output bytes.
                    Json(sb, strings[i], UiLinkProto.MaxOne);
                    // Stop before the line outgrows the cap.
                    if (sb.Length > UiLinkProto.MaxTexts && taken > 0) { sb.Length = before; break; }
                    taken++;
                }
            }
            sb.Append(']');
            return sb.ToString();
        }

        public static int ParseTexts(string rest, List<string> into)
        {
            if (into == null || string.IsNullOrEmpty(rest)) return -1;
            var parsed = new List<string>();
            int i = 0;
            Ws(rest, ref i);
            if (i >= rest.Length || rest[i] != '[') return -1;
            i++; Ws(rest, ref i);
            // An empty array clears the target and returns 0, but only if nothing follows the ']'.
            if (i < rest.Length && rest[i] == ']') { i++; Ws(rest, ref i); if (i != rest.Length) return -1; into.Clear(); return 0; }
            for (; ; )
            {
                Ws(rest, ref i); string s; if (!JsonStr(rest, ref i, out s)) return -1;
                parsed.Add(s);
                // Going past MaxStrings rejects the whole line, not just the surplus strings.
                if (parsed.Count > UiLinkProto.MaxStrings) return -1;
                Ws(rest, ref i); if (i >= rest.Length) return -1;
                if (rest[i] == ',') { i++; continue; }
                if (rest[i] == ']') i++; else return -1;
                break;
            }
            Ws(rest, ref i);
            if (i != rest.Length) return -1;
            // The target is replaced only after the whole array parses, so a bad line leaves it as
            // it was.
            into.Clear(); into.AddRange(parsed);
            return parsed.Count;
        }

        // ------------------------------------------------------ pick-text ---

        // pick-text <x> <y> | pick-text off
        public static string PickTextLine(float x, float y)
        {
            return PickText + " " + F(x) + " " + F(y);
        }

        public static bool ParsePickText(string rest, out bool off, out float x, out float y)
        {
            off = false; x = 0; y = 0;
            // Only the exact word "off" switches picking off; "off " or "OFF" fall through and
            // fail as coordinates.
            if (rest == "off") { off = true; return true; }
            string[] f = (rest ?? "").Split(' ');
            return f.Length == 2 && TryF(f[0], out x) && TryF(f[1], out y)
                && Math.Abs(x) < 100000 && Math.Abs(y) < 100000;
        }

        public static string PickedTextLine(string own, float x, float y, float w, float h)
        {
            var sb = new StringBuilder(64 + (own ?? "").Length);
            sb.Append(PickedText).Append(" {\"own\":");
            if (own == null) sb.Append("null"); else Json(sb, own, UiLinkProto.MaxOne);
            // With no owner the rect is always written as zeros, whatever the caller passed.
            if (own == null) { x = y = w = h = 0; }
            sb.Append(",\"rect\":[").Append(F(x)).Append(',').Append(F(y)).Append(',')
              .Append(F(w)).Append(',').Append(F(h)).Append("]}");
            return sb.ToString();
        }

        public static bool ParsePickedText(string rest, out string own, out float x,
            out float y, out float w, out float h)
        {
            own = null; x = y = w = h = 0;
            if (string.IsNullOrEmpty(rest)) return false;
            // Exactly the shape the writer produces: no whitespace, one key, a
            // null-or-string value, then x,y,w,h.
            if (!rest.StartsWith("{\"own\":", StringComparison.Ordinal)) return false;
            int i = "{\"own\":".Length;
            // CompareOrdinal on a shorter tail compares what remains and returns non-zero, so a
            // cut-off "nul" fails instead of throwing.
            if (string.CompareOrdinal(rest, i, "null", 0, 4) == 0) i += 4;
            else if (!JsonStr(rest, ref i, out own)) return false;
            if (string.CompareOrdinal(rest, i, ",\"rect\":[", 0, 9) != 0) return false;
            i += 9;
            int close = rest.IndexOf(']', i);
            // The ']' must be followed by exactly "}" and nothing else, so trailing text rejects
            // the line.
            if (close < 0 || rest.Substring(close) != "]}") return false;
            string[] f = rest.Substring(i, close - i).Split(',');
            return f.Length == 4 && TryF(f[0], out x) && TryF(f[1], out y)
                && TryF(f[2], out w) && TryF(f[3], out h)
                && w >= 0 && h >= 0;
        }

        // codex <chapter> [<section>] — chapter/section are lowercase keys
        public static string CodexLine(string chapter, string section)
        {
            // Chapter and section go out unchecked; ParseCodex enforces the lowercase key charset.
            return Codex + " " + chapter + (string.IsNullOrEmpty(section) ? "" : " " + section);
        }

        public static bool ParseCodex(string rest, out string chapter, out string section)
        {
            chapter = null; section = null;
            // Two spaces in a row make an empty field, which CodexId refuses.
            string[] f = (rest ?? "").Split(' ');
            if (f.Length < 1 || f.Length > 2) return false;
            if (!CodexId(f[0])) return false;
            if (f.Length == 2 && !CodexId(f[1])) return false;
            chapter = f[0]; section = f.Length == 2 ? f[1] : null;
            return true;
        }

        static bool CodexId(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 40) return false;
            foreach (char c in s)
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')) return false;
            return true;
        }

        static void Json(StringBuilder sb, string s, int max)
        {
            sb.Append('"');
            if (s != null)
            {
                // The cut counts source characters, so escaping can make the output longer than
                // max.
                for (int k = 0; k < s.Length && k < max; k++)
                {
                    char c = s[k];
                    switch (c)
                    {
                        case '"': sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        case '\t': sb.Append("\\t"); break;
                        default:
                            if (c < 32 || c > 126) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            else sb.Append(c);
                            break;
                    }
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Only spaces and tabs count as whitespace; the link never carries newlines inside a line.
        /// </summary>
        static void Ws(string s, ref int i) { while (i < s.Length && (s[i] == ' ' || s[i] == '\t')) i++; }

        static bool JsonStr(string s, ref int i, out string val)
        {
            val = null;
            if (i >= s.Length || s[i] != '"') return false;
            var sb = new StringBuilder();
            i++;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') { val = sb.ToString(); return true; }
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) return false;
                char e = s[i++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int cp;
                        // A hex escape must have four digits; a missing digit at the end of input
                        // fails rather than reading past it.
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out cp)) return false;
                        sb.Append((char)cp); i += 4;
                        break;
                    default: return false;
                }
            }
            // Reaching the end with no closing quote fails.
            return false;
        }

        /// <summary>Parse the port:token launch flag. A missing or malformed
        /// flag is how a normal launch looks — the channel simply never opens.</summary>
        public static bool ParseFlag(string[] args, out int port, out string token)
        {
            port = 0; token = null;
            if (args == null) return false;
            // Only the first "-ui-link" counts, and the value is the next argument.
            int i = Array.IndexOf(args, Flag);
            if (i < 0 || i + 1 >= args.Length) return false;
            string spec = args[i + 1];
            int colon = spec.IndexOf(':');
            if (colon <= 0 || !TryI(spec.Substring(0, colon), out port) ||
                port < 1024 || port > 65535) return false;
            string tok = spec.Substring(colon + 1);
            if (tok.Length < 8 || tok.Length > 64) return false;
            foreach (char c in tok)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            token = tok;
            return true;
        }
    }

    /// <summary>
    /// Reassembles newline-delimited commands from arbitrary read chunks,
    /// under a byte cap, so the reader's memory cannot grow without bound.
    /// </summary>
    public sealed class LinkLines
    {
        readonly StringBuilder _cur = new StringBuilder(256);

        /// <summary>
        /// Set once the current line has taken a byte outside printable ASCII, and cleared at each
        /// newline.
        /// </summary>
        bool _junk;

        /// <summary>Lines discarded this session for carrying a byte outside
        /// printable ASCII.</summary>
        public int Dropped;

        /// <summary>Returns false if a line has outgrown its cap, at which
        /// point the caller drops the link outright rather than guessing
        /// where the next real command starts.</summary>
        public bool Feed(byte[] buf, int n, List<string> lines)
        {
            // Partial lines carry over in _cur between calls, so a command split across reads is
            // rebuilt.
            for (int k = 0; k < n; k++)
            {
                byte b = buf[k];
                if (b == (byte)'\n')
                {
                    // A line that carried a non-printable byte is dropped whole.
                    if (_junk) Dropped++;
                    else if (_cur.Length > 0) lines.Add(_cur.ToString());
                    _cur.Length = 0; _junk = false;
                }
                else if (b == (byte)'\r') { continue; }
                else
                {
                    // High bytes are never a command: the channel is ASCII.
                    if (b < 32 || b > 126) _junk = true;
                    // The cap check runs before the append, so a line reaches MaxLine characters
                    // and fails only on the next byte; junk lines count toward the cap too.
                    if (_cur.Length >= UiLinkProto.MaxLine) return false;
                    // Bytes are widened one-for-one to chars, which is only faithful because
                    // commands are ASCII.
                    _cur.Append((char)b);
                }
            }
            return true;
        }
    }
}

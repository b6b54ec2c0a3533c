using System.Text;
using UnityEngine;
using T = Buddies.Evolution.Pixels.Tables;

namespace Buddies.Cards
{
    /// <summary>
    /// One card's colour, with no word in it. What the card says comes from
    /// elsewhere (<see cref="CardFacts"/>, <see cref="DSection"/>, the card itself); this only
    /// paints those words for a given <see cref="Buddies.UI.Palette"/>, falling back to
    /// <see cref="Buddies.UI.ArchiveTheme"/> when none is given.
    ///
    /// One rule for all of it: any text handed to this that already carries a
    /// tag is returned as `null`, because painting a card twice is how a
    /// colour goes wrong.
    /// </summary>
    public static class CardInk
    {
        public static readonly string[] SLOT_WORDS = { "BASIC", "HEAVY", "TACTICAL", "ULTIMATE", "GUARD", "TRAIT", "IN THE ARENA" };
        public static readonly Color[] SLOT_RAW =
        {
            Hx("#8fbcff"), Hx("#ffb08a"), Hx("#c6a8ff"), Hx("#ffd23f"),
            Hx("#b4c6da"), Hx("#4ff0c0"), Hx("#4ff0c0"),
        };
        /// <summary>
        /// Numbers are written with the invariant culture so that digits and separators do not
        /// change with the device locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
        static readonly Color BODY_RAW = Hx("#d9a6ff");
        static readonly Color LOVE_RAW = Hx("#ff7ad6");
        static readonly string[] STAT_WORDS = { "HP", "ATK", "DEF", "SPD", "INT", "SPR" };
        static readonly string[] STAGES = { "BABY", "CHILD", "TEEN", "YOUNG", "ADULT", "OLD", "ELDER" };
        static readonly string[] GOOD_W = {
            "good", "fine", "healthy", "plenty", "fully", "ready", "won", "win",
            "yes", "known", "online", "alive", "worn", "healed", "safe", "awake", "strong", "sure",
        };
        static readonly string[] WARN_W = {
            "empty", "stopped", "hurt", "hurting", "frail", "scared", "afraid",
            "sick", "never", "lost", "dead", "gone", "refused", "cannot", "failed",
        };
        static readonly string[] SLEEP_W = { "asleep", "sleeping", "dreaming", "resting" };
        static readonly string[] LOVE_W = { "loves", "loved", "loving", "love", "family", "friends", "friend" };
        static readonly string[] BODY_L =
        {
            "FORM", "SHAPE", "STYLE", "MATERIAL", "COAT", "CLASS", "BODY PARTS", "WEAPONS",
            "EARS / HORNS", "MANE / TAIL", "FUR", "EYES", "HEIGHT", "WIDTH", "GLOW / WIRES", "SCARS", "WEIGHT",
        };
        static readonly string[] PLACE_L = { "FROM", "FEELS AT HOME", "HOME", "LIVES IN", "VALE", "WHERE" };
        static readonly string[] TIME_L =
        {
            "AGE", "LIVED", "A FULL LIFE", "DAYS", "DAYS LIVED", "JOINED YOU", "BODY AGE",
            "GENERATION", "NOW", "WHEN SAVED", "DAY LENGTH",
        };
        static readonly string[] LOVE_L = { "LOVES", "PERSONALITY", "NATURE", "VOICE", "ITS SOUNDS" };

        /// <summary>
        /// Every colour one card uses, held: the live theme with every value
        /// filled is <see cref="R"/>, which is what the tagged readings
        /// (<see cref="CardReadout"/>) take; the rest are that same theme
        /// arranged as the tag strings the reading makers interpolate.
        /// </summary>
        public sealed class Set
        {
            public Buddies.UI.Readout.Set R;
            public string Ink;
            public string Note;
            public string Num;
            public string Time;
            public string Key;
            public string Good;
            public string Warn;
            public string Body;
            public string Love;
            public string Place;
            public readonly string[] Stat = new string[6];
            public readonly string[] Slot = new string[7];
            public string Pwr;
            public string Acc;
            public string En;

            internal readonly System.Collections.Generic.Dictionary<string, Buddies.UI.Readout.Set> Bases
                = new System.Collections.Generic.Dictionary<string, Buddies.UI.Readout.Set>(System.StringComparer.Ordinal);
        }

        static Buddies.UI.Palette _for;
        static Set _set;

        static Color Hx(string hex)
        {
            ColorUtility.TryParseHtmlString(hex, out Color c);
            return c;
        }

        /// <summary>
        /// The set a card sits in: its theme's values read onto its own
        /// surface. Built once per theme and held until another theme is asked for.
        /// </summary>
        public static Set For(Buddies.UI.Palette P)
        {
            if (P == null) P = Buddies.UI.ArchiveTheme.P;
            // The cache holds only one set and compares palettes by reference. Alternating between
            // two themes therefore rebuilds the whole set on every switch, and that also drops any
            // Bases entries built for the old theme.
            if (_set == null || P != _for)
            {
                var r = Buddies.UI.Readout.For(P);
                var s = new Set { R = r };
                s.Ink = r.InkHex; s.Note = r.NoteHex; s.Num = r.NumHex; s.Time = r.TimeHex;
                s.Key = r.KeyHex; s.Good = r.GoodHex; s.Warn = r.WarnHex;
                s.Pwr = r.PwrHex; s.Acc = r.AccHex; s.En = r.EnHex;
                s.Place = Buddies.UI.Tints.For(P).NameHex;
                s.Body = Buddies.UI.Tints.Hex(Buddies.UI.Tints.ReadableOn(BODY_RAW, P));
                s.Love = Buddies.UI.Tints.Hex(Buddies.UI.Tints.ReadableOn(LOVE_RAW, P));
                // STAT_INK is indexed in step with STAT_WORDS, so both must keep the same six
                // entries in the same order.
                for (int i = 0; i < 6; i++) s.Stat[i] = Buddies.UI.Tints.Hex(Buddies.UI.Tints.ReadableOn(CardFacts.STAT_INK[i], P));
                // Slots 5 and 6 (TRAIT, IN THE ARENA) take the theme's key ink here, not their
                // SLOT_RAW entry. SLOT_RAW[5] and [6] still set the pill colour in Dress.
                for (int i = 0; i < 7; i++) s.Slot[i] = i >= 5 ? r.KeyHex : Buddies.UI.Tints.Hex(Buddies.UI.Tints.ReadableOn(SLOT_RAW[i], P));
                _set = s; _for = P;
            }
            return _set;
        }

        /// <summary>Which of the seven a label means, by its words, or -1 for none.</summary>
        public static int SlotIndex(string label)
        {
            if (string.IsNullOrEmpty(label)) return -1;
            for (int i = 0; i < SLOT_WORDS.Length; i++)
                if (string.Equals(SLOT_WORDS[i], label, System.StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        static int StatIndex(string w)
        {
            for (int i = 0; i < STAT_WORDS.Length; i++) if (w == STAT_WORDS[i]) return i;
            return -1;
        }

        static string StatHex(string w, Set S)
        {
            int i = StatIndex(w);
            if (i >= 0) return S.Stat[i];
            // PWR, ACC and EN lie outside the six stat slots and use the theme's own move inks.
            return w == "PWR" ? S.Pwr : w == "ACC" ? S.Acc : w == "EN" ? S.En : null;
        }

        static bool Lt(string s) => s != null && s.IndexOf('<') >= 0;

        static string Tag(string t, string hex) => "<color=" + hex + ">" + t + "</color>";

        /// <summary>A whole line in one colour; null if it already carries markup.</summary>
        public static string Whole(string t, string hex)
        {
            if (!string.IsNullOrEmpty(t)) return Lt(t) ? null : Tag(t, hex);
            return t ?? "";
        }

        /// <summary>
        /// A label painted by what it means: a move slot in its slot's colour,
        /// the matchup labels, a stat or an element in theirs; null for any
        /// other label or one already tagged.
        /// </summary>
        public static string Label(string label, Buddies.UI.Palette P)
        {
            if (string.IsNullOrEmpty(label) || Lt(label)) return null;
            Set S = For(P);
            int slot = SlotIndex(label);
            if (slot >= 0) return Tag(label, S.Slot[slot]);
            switch (label)
            {
                case "WEAK TO": return Tag(label, S.Warn);
                case "RESISTS": return Tag(label, S.Good);
                case "IMMUNE TO": return Tag(label, S.Num);
            }
            string stat = StatHex(label, S);
            if (stat != null) return Tag(label, stat);
            // Elements are tried last, after slots, matchup labels and stats, so a label that is
            // both keeps the earlier colour.
            if (CardReadout.ElementIndex(label) >= 0) return Tag(label, CardReadout.ElementHex(label, P));
            return null;
        }

        /// <summary>Whether a label is one this can paint.</summary>
        public static bool HasLabelInk(string label)
        {
            if (string.IsNullOrEmpty(label)) return false;
            // This must accept exactly the labels Label colours, or Dress would install a label
            // maker that returns null.
            return SlotIndex(label) >= 0 || label == "WEAK TO" || label == "RESISTS" || label == "IMMUNE TO"
                || StatIndex(label) >= 0 || label == "PWR" || label == "ACC" || label == "EN"
                || CardReadout.ElementIndex(label) >= 0;
        }

        static bool In(string[] a, string w)
        {
            for (int i = 0; i < a.Length; i++) if (a[i] == w) return true;
            return false;
        }

        /// <summary>
        /// One line of a section, its words lit over a base ink chosen by the
        /// label: body labels in the body ink, places in the place ink, times
        /// in the time ink, love and nature in pink, GOOD AT in green and
        /// SCARED OF in the warning colour; everything else in plain ink with
        /// shouted words lit as well.
        /// </summary>
        public static string Row(string label, string value, Buddies.UI.Palette P)
        {
            // A null value comes back as "" rather than null. Null is kept to mean "already
            // tagged".
            if (string.IsNullOrEmpty(value)) return value ?? "";
            if (Lt(value)) return null;
            Set S = For(P);
            string l = label ?? "";
            if (In(BODY_L, l)) return Words(value, P, S.Body, false);
            if (In(PLACE_L, l)) return Words(value, P, S.Place, false);
            if (In(TIME_L, l)) return Words(value, P, S.Time, false);
            if (In(LOVE_L, l)) return Words(value, P, S.Love, false);
            if (l == "GOOD AT") return Words(value, P, S.Good, false);
            if (l == "SCARED OF") return Words(value, P, S.Warn, false);
            return Words(value, P, S.Ink, caps: true);
        }

        /// <summary>
        /// A line's trailing note (`(+10 Basic)`): the note kept in its own
        /// quiet colour, the number in it in the bar's colour.
        /// </summary>
        public static string Note(string note, Color bar, Buddies.UI.Palette P)
        {
            if (string.IsNullOrEmpty(note)) return note ?? "";
            if (Lt(note)) return null;
            Set S = For(P);
            string hex = Buddies.UI.Tints.Hex(Buddies.UI.Tints.ReadableOn(bar, P));
            int Len = note.Length, ns = -1;
            for (int k = 0; k < Len; k++) if (note[k] >= '0' && note[k] <= '9') { ns = k; break; }
            // A note with no digit at all is tinted entirely in the bar's colour.
            if (ns < 0) return Tag(note, hex);
            // A leading '+', '-' or 'x' joins the number only at the note's start or after a
            // space. In "(+10 Basic)" the '+' follows '(', so the result is "(+" in note ink, "10"
            // in the bar's colour and " Basic)" in note ink. "x2" gets the 'x'; "max2" does not.
            if (ns > 0 && (note[ns - 1] == '+' || note[ns - 1] == '-' || note[ns - 1] == 'x')
                && (ns == 1 || note[ns - 2] == ' ')) ns--;
            int ne = ns + 1;
            while (ne < Len)
            {
                char c = note[ne];
                if (c >= '0' && c <= '9') ne++;
                else if ((c == '.' || c == ',' || c == ':') && ne + 1 < Len && note[ne + 1] >= '0' && note[ne + 1] <= '9') ne++;
                else break;
            }
            // One trailing '%' or 'x' belongs to the number, so "25%" and "3x" are coloured whole.
            if (ne < Len && (note[ne] == '%' || note[ne] == 'x')) ne++;
            var b = new StringBuilder(Len + 64);
            if (ns > 0) b.Append(Tag(note.Substring(0, ns), S.Note));
            b.Append(Tag(note.Substring(ns, ne - ns), hex));
            if (ne < Len) b.Append(Tag(note.Substring(ne), S.Note));
            return b.ToString();
        }

        /// <summary>The strip's two numbers: LIVED in the stat's colour, the prime after it in the quiet note ink.</summary>
        public static string LivedPrime(int lived, int prime, Color stat, Buddies.UI.Palette P)
        {
            Set S = For(P);
            return Tag(lived.ToString(IC), Buddies.UI.Tints.Hex(Buddies.UI.Tints.ReadableOn(stat, P)))
                 + Tag(" / " + prime.ToString(IC), S.Note);
        }

        /// <summary>One card move: the name in bold in its element's colour and the element's name after it in brackets. Null on markup already there.</summary>
        public static string Move(string name, string element, Buddies.UI.Palette P)
        {
            // A null name or element is not counted as markup. A missing name prints as "-", and
            // the bracketed element part is left out when the element is empty.
            if (Lt(name) || Lt(element)) return null;
            Set S = For(P);
            string hex = CardReadout.ElementHex(element, P);
            var b = new StringBuilder(96)
                .Append("<color=")
                .Append(hex)
                .Append("><b>")
                .Append(string.IsNullOrEmpty(name) ? "-" : name)
                .Append("</b></color>");
            if (!string.IsNullOrEmpty(element)) b.Append(Tag("  (", S.Note)).Append(Tag(element, hex)).Append(Tag(")", S.Note));
            return b.ToString();
        }

        /// <summary>
        /// One whole line in the plain ink but for a phrase inside it, which
        /// goes in the given colour. An exact, case-blind first find; null on
        /// a line already tagged, like the rest.
        /// </summary>
        public static string Highlight(string text, string phrase, string hex, Buddies.UI.Palette P)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            if (Lt(text) || Lt(phrase)) return null;
            Set S = For(P);
            int hit = string.IsNullOrEmpty(phrase)
                ? -1
                : text.IndexOf(phrase, System.StringComparison.OrdinalIgnoreCase);
            // An empty phrase or one not found gives the whole line in plain ink.
            if (hit < 0) return Tag(text, S.Ink);
            var b = new StringBuilder(text.Length + 64);
            if (hit > 0) b.Append(Tag(text.Substring(0, hit), S.Ink));
            // OrdinalIgnoreCase keeps lengths one to one, so phrase.Length marks the found span in
            // text exactly.
            b.Append(Tag(text.Substring(hit, phrase.Length), hex));
            if (hit + phrase.Length < text.Length) b.Append(Tag(text.Substring(hit + phrase.Length), S.Ink));
            return b.ToString();
        }

        /// <summary>
        /// A phrase in the card's words: catalysts, biomes, elements, rarities,
        /// stats, life stages and the good, warning, sleep and love words each
        /// lit in their own colour. `caps` also lights words that are SHOUTED.
        /// `baseHex` is the ink the rest of the words sit in; it defaults to
        /// the theme's own ink.
        /// </summary>
        public static string Words(string text, Buddies.UI.Palette P, string baseHex, bool caps)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            if (Lt(text)) return null;
            if (P == null) P = Buddies.UI.ArchiveTheme.P;
            Set S = For(P);
            Buddies.UI.Readout.Set bs = BaseSet(S, baseHex ?? S.Ink);

            int n = text.Length;
            var b = new StringBuilder(n * 3 + 32);
            int p = 0;
            int i = 0;
            while (i < n)
            {
                // A match may only begin at a word boundary, so a list word is never lit inside a
                // longer word, such as "win" inside "twin".
                if (IsAl(text[i]) && (i == 0 || !IsWordCh(text, i - 1)))
                {
                    int len;
                    string hex = Hit(text, i, S, P, caps, out len);
                    // An unmatched word is skipped whole. Without this, a later letter of the same
                    // word could start a match.
                    if (hex == null) { while (i < n && IsWordCh(text, i)) i++; continue; }
                    Rest(b, text, p, i, bs);
                    b.Append("<color=").Append(hex).Append('>').Append(text, i, len).Append("</color>");
                    i += len;
                    p = i;
                    continue;
                }
                i++;
            }
            Rest(b, text, p, n, bs);
            return b.ToString();
        }

        /// <summary>
        /// The theme's reading set with its ink swapped for the one the words
        /// sit against, held per ink. Only an ink other than the theme's own
        /// allocates.
        /// </summary>
        static Buddies.UI.Readout.Set BaseSet(Set S, string ink)
        {
            // The theme's own ink reuses the shared reading set with no allocation. Each other ink
            // is built once and kept in Bases until the theme changes.
            if (ink == S.Ink) return S.R;
            if (S.Bases.TryGetValue(ink, out var v)) return v;
            var r = S.R;
            v = new Buddies.UI.Readout.Set
            {
                Ink = r.Ink, Num = r.Num, Note = r.Note, Time = r.Time, Key = r.Key, Warn = r.Warn,
                Good = r.Good, Pwr = r.Pwr, Acc = r.Acc, En = r.En, Hp = r.Hp,
                InkHex = ink, NumHex = r.NumHex, NoteHex = r.NoteHex, TimeHex = r.TimeHex,
                KeyHex = r.KeyHex, WarnHex = r.WarnHex, GoodHex = r.GoodHex,
                PwrHex = r.PwrHex, AccHex = r.AccHex, EnHex = r.EnHex, HpHex = r.HpHex,
            };
            S.Bases[ink] = v;
            return v;
        }

        /// <summary>
        /// The passage between two lit words: closing brackets at its start go
        /// in the quiet note ink, and the rest is shaded by the reading's own
        /// value rule.
        /// </summary>
        static void Rest(StringBuilder o, string s, int a, int e, Buddies.UI.Readout.Set bs)
        {
            // Closing brackets left at the start of a passage, after a lit word that ended inside
            // brackets, go in the note ink one by one.
            while (a < e && s[a] == ')') { o.Append("<color=").Append(bs.NoteHex).Append(">)</color>"); a++; }
            if (e <= a) return;
            string strip = Buddies.UI.Readout.ValueOn(s.Substring(a, e - a), bs);
            // When ValueOn gives null for a passage, nothing is appended for it.
            if (strip != null) o.Append(strip);
        }

        static bool IsAl(char c) => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
        static bool IsWordCh(string s, int k)
        {
            char c = s[k];
            if (IsAl(c)) return true;
            return (c == '-' || c == '\'') && k > 0 && k + 1 < s.Length && IsAl(s[k - 1]) && IsAl(s[k + 1]);
        }

        static bool At(string s, int i, string w, bool loose)
        {
            int n = s.Length, m = w == null ? 0 : w.Length;
            if (m == 0 || i + m > n) return false;
            for (int k = 0; k < m; k++)
            {
                char c = s[i + k], wc = w[k];
                // In loose mode a hyphen and a space count as the same character, so "deep-sea"
                // and "deep sea" both match either spelling.
                if (loose && (c == '-' || c == ' ') && (wc == '-' || wc == ' ')) continue;
                if (char.ToLowerInvariant(c) != char.ToLowerInvariant(wc)) return false;
            }
            int e = i + m;
            // The match must end at a non-alphanumeric character, so a word found as the prefix of
            // a longer word is rejected.
            return e >= n || !IsAl(s[e]);
        }

        static bool AtCaps(string s, int i, string w)
        {
            if (i + w.Length > s.Length || string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            int e = i + w.Length;
            return e >= s.Length || !IsAl(s[e]);
        }

        static bool AllCaps(string w)
        {
            int cap = 0;
            for (int i = 0; i < w.Length; i++)
            {
                char c = w[i];
                if (c >= 'a' && c <= 'z') return false;
                if (c >= 'A' && c <= 'Z') cap++;
            }
            // At least two capitals are needed, so a lone "I" or "A" is never taken as shouting.
            return cap >= 2;
        }

        static bool InLower(string[] a, string w)
        {
            for (int i = 0; i < a.Length; i++)
                if (string.Equals(a[i], w, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static string Hit(string s, int i, Set S, Buddies.UI.Palette P, bool caps, out int len)
        {
            len = 0;
            // These multi-word friendship phrases are tested first and are case-exact. Otherwise
            // the single word "FRIEND" could be lit in love ink on its own.
            if (AtCaps(s, i, "BEST FRIEND")) { len = 11; return S.Num; }
            if (AtCaps(s, i, "CLOSE FRIEND")) { len = 12; return S.Good; }
            if (AtCaps(s, i, "ACQUAINTANCE")) { len = 12; return S.Note; }
            if (AtCaps(s, i, "AT REST")) { len = 7; return S.Time; }
            var cats = T.CATALYSTS_GEN2;
            var elts = T.ELEMENTS_GEN2;
            for (int k = 0; k < cats.Length; k++)
                if (At(s, i, cats[k], true)) { len = cats[k].Length; return k < elts.Length ? CardReadout.ElementHex(elts[k], P) : S.Place; }
            var biomes = T.BIOMES_GEN2.Values;
            for (int k = 0; k < biomes.Length; k++) if (At(s, i, biomes[k], true)) { len = biomes[k].Length; return S.Place; }
            // Element names use strict matching; only catalysts and biomes accept a space for a
            // hyphen.
            for (int k = 0; k < elts.Length; k++) if (At(s, i, elts[k], false)) { len = elts[k].Length; return CardReadout.ElementHex(elts[k], P); }

            int e = i;
            while (e < s.Length && IsWordCh(s, e)) e++;
            if (e <= i) return null;
            string w = s.Substring(i, e - i);
            string hx = null;
            // Rarity words are tried only when the word starts with a capital letter, so the
            // lowercase "rare" in running text stays plain.
            if (char.IsUpper(s[i])) hx = CardReadout.RarityHex(w, P);
            if (hx == null) hx = StatHex(w, S);
            if (hx == null && In(STAGES, w)) hx = S.Time;
            if (hx == null && w == "NEW") hx = S.Num;
            // The length is 4 so that the '!' of "now!" is coloured together with the word.
            if (hx == null && e < s.Length && s[e] == '!' && string.Equals(w, "now", System.StringComparison.OrdinalIgnoreCase)) { len = 4; return S.Warn; }
            if (hx == null && InLower(GOOD_W, w)) hx = S.Good;
            if (hx == null && InLower(WARN_W, w)) hx = S.Warn;
            if (hx == null && InLower(SLEEP_W, w)) hx = S.Time;
            if (hx == null && InLower(LOVE_W, w)) hx = S.Love;
            // Shouted words are lit only when caps is set, and after every list has missed.
            if (hx == null && caps && AllCaps(w)) hx = S.Key;
            if (hx != null) len = w.Length;
            return hx;
        }

        /// <summary>
        /// How a line's trailing note should be read, given only the note:
        /// 1 for a relative time ("... ago", "just now") or a date, 2 for a
        /// chance or rarity ("1 in ...", "NEW", "very rare"), 0 otherwise.
        /// </summary>
        static byte NoteKind(string note)
        {
            if (string.IsNullOrEmpty(note)) return 0;
            // Ordinal and case-exact, so "Ago" or "Just now" fall through to 0.
            if (note.EndsWith(" ago", System.StringComparison.Ordinal) || note == "just now") return 1;
            int digits = 0;
            for (int i = 0; i < note.Length; i++) if (note[i] >= '0' && note[i] <= '9') digits++;
            // Date test: at least six characters and two digits, plus either a dash at index 4 or
            // a six-character note with a space at index 2.
            if (note.Length >= 6 && digits >= 2 && (note.IndexOf('-') == 4 || (note.Length == 6 && note[2] == ' '))) return 1;
            if (note.StartsWith("1 in ", System.StringComparison.Ordinal) || note == "NEW" || note == "very rare") return 2;
            return 0;
        }

        /// <summary>
        /// Paint a grid's sections in place, by what the words say. Only what
        /// a maker left empty is filled (the maker's own ink is never touched),
        /// and the colouring is deferred to draw time so it follows whichever
        /// theme is then chosen. Values and notes go through their row and note
        /// colouring, labels through the one ink each is worn in, and headlines
        /// through the same word-lighting.
        /// </summary>
        public static void Dress(System.Collections.Generic.List<DSection> secs)
        {
            if (secs == null) return;
            foreach (var sec in secs)
            {
                if (sec == null) continue;
                foreach (var it in sec.Items)
                {
                    var d = it;
                    switch (d.Kind)
                    {
                        case 0:
                            if (d.Make == null && !string.IsNullOrEmpty(d.Value))
                                d.Make = pal => Row(d.Label, d.Value, pal);
                            if (d.MakeLabel == null && HasLabelInk(d.Label))
                            {
                                d.MakeLabel = pal => Label(d.Label, pal);
                                int s = SlotIndex(d.Label);
                                // A move-slot label also becomes a pill in the raw slot colour,
                                // not the readable one used for the text.
                                if (s >= 0) { d.Pill = true; d.Col = SLOT_RAW[s]; }
                            }
                            break;
                        case 1:
                            if (d.Make == null && !string.IsNullOrEmpty(d.Value))
                                d.Make = pal => Note(d.Value, d.Col, pal);
                            if (d.MakeLabel == null && HasLabelInk(d.Label)) d.MakeLabel = pal => Label(d.Label, pal);
                            break;
                        case 6:
                            if (d.Make == null && !string.IsNullOrEmpty(d.Sub))
                                d.Make = pal => Words(d.Sub, pal, null, caps: true);
                            break;
                        case 7:
                            // Rows flagged Tint are left alone here.
                            if (d.Make == null && !d.Tint && !string.IsNullOrEmpty(d.Value))
                                d.Make = pal => Words(d.Value, pal, null, caps: true);
                            // NoteK is set even when a maker already supplied Make, because it
                            // depends only on Sub.
                            d.NoteK = NoteKind(d.Sub);
                            break;
                    }
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Buddies.Core;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.UI;

namespace Buddies.Cards
{
    /// Archive-value readout on the card sheet, routed through Buddies.UI.Readout so every value keeps its own colour.
    ///
    /// Each method returns null when its input already carries tags, so a caller can fall back to plain text.
    public static class CardReadout
    {
        // Beat between a move's stats and the next move's name.
        public const float MOVE_GAP = 5f;
        // Beat between one passive and the next passive's name.
        public const float PARA_GAP = 9f;

        // Hex caches, rebuilt when the palette changes.
        static Palette _elFor;
        /// <summary>
        /// The palette the soft quote colour was last built for; a different palette object
        /// rebuilds it.
        /// </summary>
        static Palette _softFor;
        /// <summary>
        /// One slot per element plus slot 7 for any name not in the table, so the element table
        /// must hold at most 7 names.
        /// </summary>
        static readonly string[] _elHex = new string[8];
        static string _soft;

        /// <summary>
        /// Any '&lt;' is taken as markup already present; callers get null and fall back to plain
        /// text.
        /// </summary>
        static bool Lt(string s) => s != null && s.IndexOf('<') >= 0;

        public static int ElementIndex(string el)
        {
            if (string.IsNullOrEmpty(el)) return -1;
            var e = Tables.ELEMENTS_GEN2;
            for (int i = 0; i < e.Length; i++)
                if (string.Equals(e[i], el, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// The element's colour, read against this sheet's paper. `ReadableOn` may nudge toward the palette ink, so every span of one element comes out the same hex.
        public static string ElementHex(string el, Palette P)
        {
            if (P == null) P = ArchiveTheme.P;
            // The cache is keyed on the palette object, not its colours: changing colours on the
            // same instance keeps the old hexes.
            if (!ReferenceEquals(P, _elFor)) { _elFor = P; for (int i = 0; i < _elHex.Length; i++) _elHex[i] = null; }
            int ix = ElementIndex(el);
            // Unknown and empty names all share slot 7 and one colour.
            int slot = ix < 0 ? 7 : ix;
            return _elHex[slot] ?? (_elHex[slot] = Tints.Hex(Tints.ReadableOn(CardFacts.ElementColor(ix < 0 ? "" : Tables.ELEMENTS_GEN2[ix]), P)));
        }

        /// The element a catalyst shifts toward, or null.
        public static string CatalystElement(string cat)
        {
            if (string.IsNullOrEmpty(cat)) return null;
            var c = Tables.CATALYSTS_GEN2;
            var e = Tables.ELEMENTS_GEN2;
            // Catalysts and elements line up by index; a catalyst beyond the end of the element
            // table shifts toward nothing.
            for (int i = 0; i < c.Length && i < e.Length; i++)
                if (string.Equals(c[i], cat, StringComparison.OrdinalIgnoreCase)) return e[i];
            return null;
        }

        /// The rarity's own colour, not Readout.Bar's activity blue: a Common stripe has to read as the plain one it is.
        public static string RarityHex(string rarity, Palette P)
        {
            if (string.IsNullOrEmpty(rarity)) return null;
            if (P == null) P = ArchiveTheme.P;
            var rs = ArchiveTheme.RARITIES;
            for (int i = 0; i < rs.Length; i++)
                if (string.Equals(rs[i], rarity, StringComparison.OrdinalIgnoreCase))
                    return Tints.Hex(Tints.ReadableOn(P.Rar != null && i < P.Rar.Length ? P.Rar[i] : P.Gold, P));
            return null;
        }

        /// A look key, whole in the palette's key colour.
        public static string Key(string plain, Palette P)
            => Readout.Whole(plain, Readout.For(P).KeyHex);

        /// A key with a space before every eight glyphs, so a long one can wrap instead of forcing the column out.
        public static string Group8(string key)
        {
            if (string.IsNullOrEmpty(key)) return key ?? "";
            var b = new StringBuilder(key.Length + key.Length / 8);
            // The space goes before glyphs 8, 16 and so on, so "ABCDEFGHIJ" becomes "ABCDEFGH IJ"
            // and a key of eight or fewer comes back unchanged.
            for (int i = 0; i < key.Length; i++) { if (i > 0 && i % 8 == 0) b.Append(' '); b.Append(key[i]); }
            return b.ToString();
        }

        /// The rarity word in its rarity's colour, the rest as a plain value.
        public static string Tier(string plain, Palette P)
        {
            if (string.IsNullOrEmpty(plain)) return plain ?? "";
            if (Lt(plain)) return null;
            int sp = 0;
            while (sp < plain.Length && plain[sp] != ' ') sp++;
            string rarity = plain.Substring(0, sp);
            string hex = RarityHex(rarity, P);
            // A first word that isn't a rarity leaves the whole line as a plain value.
            if (hex == null) return Readout.Value(plain, P);
            string rest = sp < plain.Length ? Readout.Value(plain.Substring(sp), P) : "";
            return "<color=" + hex + ">" + rarity + "</color>" + rest;
        }

        /// Each element name in its own colour; the commas between the names are kept and `-` reads as a note.
        public static string Elements(string list, Palette P)
        {
            if (string.IsNullOrEmpty(list)) return list ?? "";
            if (Lt(list)) return null;
            var o = new Line(Readout.For(P));
            int a = 0;
            int no = list.Length;
            // `<=` lets a trailing comma yield one more empty item, so "Fire," keeps its comma.
            while (a <= no)
            {
                int cm = list.IndexOf(',', a);
                if (cm < 0) cm = no;
                string item = list.Substring(a, cm - a);
                string t = item.Trim();
                // The spaces around each name are kept as notes, so the text reads exactly as
                // given.
                int at = t.Length > 0 ? item.IndexOf(t, StringComparison.Ordinal) : item.Length;
                if (at > 0) o.Note(item.Substring(0, at));
                if (t.Length > 0)
                {
                    // Names match the table ignoring case, but the text is shown as written.
                    if (ElementIndex(t) >= 0) o.Put(t, ElementHex(t, P));
                    // a lone "-" is the catalyst column's spelling of Other, not an element name to go looking for
                    else if (t == "-") o.Note(t);
                    else o.Ink(t);
                    if (at + t.Length < item.Length) o.Note(item.Substring(at + t.Length));
                }
                // Each comma is put back as a note, so only the names carry colour.
                if (cm >= no) break;
                o.Note(",");
                a = cm + 1;
            }
            return o.ToString();
        }

        /// A catalyst row names what it shifts toward, so that word takes the colour the body itself uses for that element. Everything else is plain ink.
        public static string Catalyst(string cat, Palette P)
        {
            if (string.IsNullOrEmpty(cat)) return cat ?? "";
            if (Lt(cat)) return null;
            string el = CatalystElement(cat);
            // A catalyst with no element keeps the plain value colour.
            if (el == null) return Readout.Value(cat, P);
            return Readout.Whole(cat, ElementHex(el, P));
        }

        /// "5 / 18", with the life in its number colour and the prime's `/` and ceiling in ink.
        public static string LivedPrime(int lived, int prime, Palette P)
        {
            var Set = Readout.For(P);
            return new Line(Set).Put(lived.ToString(IC), Set.NumHex).Note(" / " + prime.ToString(IC)).ToString();
        }

        /// "5 lived   18 prime", both values in the number colour.
        public static string Crit(string lived, string prime, Palette P)
        {
            var Set = Readout.For(P);
            return new Line(Set).Put(lived, Set.NumHex).Note(" lived   ").Put(prime, Set.NumHex).Note(" prime").ToString();
        }

        /// One move row. A bonded move that has moved on lands on two lines -- "Move 3 -- Axe Kick ... / now  Star Kick ..." -- so it is marked changed instead of quietly swapping one freehand move for another.
        public static string MoveRow(Move m, string act, Move lived, string livedAct, Readout.Set set, Palette P)
        {
            if (m == null) return "";
            // The tag check only applies in coloured mode; with no Set, text with '<' passes
            // through verbatim.
            if (set != null && (Lt(m.Name) || Lt(m.Element) || Lt(act)
                || (lived != null && (Lt(lived.Name) || Lt(lived.Element) || Lt(livedAct))))) return null;
            var o = new Line(set);
            PutMove(o, m, act, P);
            // A new name, element or action puts the whole lived move on a second line.
            if (lived != null && ((act ?? "") != (livedAct ?? "") || (m.Name ?? "") != (lived.Name ?? "") || (m.Element ?? "") != (lived.Element ?? "")))
            { o.Note("\nnow  "); PutMove(o, lived, livedAct, P); }
            else if (lived != null && (m.Power != lived.Power || m.Accuracy != lived.Accuracy || m.Energy != lived.Energy))
            { o.Note("\nnow  "); PutStats(o, lived); }
            return o.ToString();
        }

        static void PutMove(Line o, Move m, string act, Palette P)
        {
            // With no Set no colours are looked up, so element names are never matched.
            string elx = o.Set != null ? ElementHex(m.Element, P) : null;
            if (!string.IsNullOrEmpty(act)) o.Note(act + " -- ");
            o.Bold(string.IsNullOrEmpty(m.Name) ? "-" : m.Name, elx);
            if (!string.IsNullOrEmpty(m.Element)) o.Note("  (").Put(m.Element, elx).Note(")");
            o.Note("\n");
            PutStats(o, m);
        }

        static void PutStats(Line o, Move m)
        {
            var Set = o.Set;
            // A zero stat falls back to the note colour, so an empty stat reads dim.
            o.Note("PWR ").Bold(m.Power.ToString(IC), Set == null ? null : (m.Power > 0 ? Set.PwrHex : Set.NoteHex))
                .Note("   ")
                .Note("ACC ").Bold(m.Accuracy.ToString(IC) + "%", Set == null ? null : (m.Accuracy > 0 ? Set.AccHex : Set.NoteHex))
                .Note("   ")
                .Note("EN ").Bold(m.Energy.ToString(IC), Set == null ? null : (m.Energy > 0 ? Set.EnHex : Set.NoteHex));
        }

        /// One passive: the name carries the key colour, and the body runs through `Words` so "Poison" inside it shows too.
        public static string PassiveRow(string name, string desc, Readout.Set set, Palette P = null)
        {
            if (set != null && (Lt(name) || Lt(desc))) return null;
            var o = new Line(set);
            // With no palette the name is coloured but not bold.
            if (P == null) o.Put(string.IsNullOrEmpty(name) ? "-" : name.ToUpperInvariant(), set == null ? null : set.KeyHex);
            else o.Bold(string.IsNullOrEmpty(name) ? "-" : name.ToUpperInvariant(), set == null ? null : set.KeyHex);
            if (string.IsNullOrEmpty(desc)) return o.ToString();
            // Colouring words inside the body needs both a Set and a palette; otherwise it is
            // appended as plain text.
            if (set == null || P == null) { o.Note("\n" + desc); return o.ToString(); }
            var body = CardInk.Words(desc, P, set.NoteHex, false);
            // Words returns null on input it won't colour, and the whole row falls back with it.
            return body == null ? null : o.Note("\n").ToString() + body;
        }

        /// A gene row's action, in archive words.
        public static string GeneAct(string action)
        {
            switch (action)
            {
                case "ADD_NEURONS":   return "grows new cells";
                case "GROW_TRACT":    return "thickens a pathway";
                case "SPAWN_LOBE":    return "grows a lobe";
                case "SET_NEUROMOD":  return "tunes a dial";
                case "IMMUNISE":      return "builds immunity";
            }
            // Unknown actions read lower case with spaces: "SPLIT_LOBE" becomes "split lobe".
            return string.IsNullOrEmpty(action) ? "-" : action.ToLowerInvariant().Replace('_', ' ');
        }

        /// A gene row's label: the action in key colour, then its destination in the lobe's own colour.
        public static string GeneLabel(string act, string dst, string lobeHex, Palette P)
        {
            if (Lt(act) || Lt(dst)) return null;
            var Set = Readout.For(P);
            var o = new Line(Set).Put(act, Set.KeyHex);
            // With no lobe colour the destination is drawn in ink.
            if (!string.IsNullOrEmpty(dst)) o.Note("  >  ").Put(dst, lobeHex ?? Set.InkHex);
            return o.ToString();
        }

        /// The caught run's move list, one wrapped line. Ink between, each move's own element colour for its name.
        public static string MoveList(List<string> labels, Palette P)
        {
            if (labels == null || labels.Count == 0) return "";
            var o = new Line(Readout.For(P));
            for (int i = 0; i < labels.Count; i++)
            {
                string lb = labels[i] ?? "";
                if (Lt(lb)) return null;
                // The last " (" is used, so a name that holds brackets itself still splits off
                // only the final element.
                int pa = lb.LastIndexOf(" (", StringComparison.Ordinal);
                if (i > 0) o.Note(",  ");
                // A label not ending in "(Element)" is drawn whole in ink.
                if (pa > 0 && lb.EndsWith(")", StringComparison.Ordinal))
                {
                    string el = lb.Substring(pa + 2, lb.Length - pa - 3);
                    o.Put(lb.Substring(0, pa), ElementHex(el, P)).Note(" (" + el + ")");
                }
                else o.Ink(lb);
            }
            return o.ToString();
        }

        /// "BEST FRIEND" and "CLOSE FRIEND" get their stage colours, "FRIEND" ink, and the rest the note colour.
        public static string BondWord(string word, Palette P)
        {
            if (Lt(word)) return null;
            var Set = Readout.For(P);
            // Matched exactly and case-sensitive; "Friend" falls to the note colour.
            string hex = word == "BEST FRIEND" ? Set.NumHex
                : word == "CLOSE FRIEND" ? Set.GoodHex
                : word == "FRIEND" ? Set.InkHex : Set.NoteHex;
            return Readout.Whole(word, hex);
        }

        static string SoftHex(Palette P)
        {
            if (_soft == null || !ReferenceEquals(P, _softFor))
            {
                _softFor = P;
                var d = P.Dim; var k = P.Ink;
                // The soft colour is 30% of the way from dim to ink: with dim 0.2 and ink 1.0 a
                // channel comes out at 0.44.
                _soft = Tints.Hex(Tints.ReadableOn(new Color(d.r + (k.r - d.r) * .3f, d.g + (k.g - d.g) * .3f, d.b + (k.b - d.b) * .3f), P));
            }
            return _soft;
        }

        /// The subject named inside its own lore card: their name in their rarity's colour, every catalyst and element named in that piece's element colour, and every biome in the name colour.
        ///
        /// Quoted passages are drawn in a softer colour than the rest. Every run is written as its own closed span.
        public static string Lore(string plain, LoreNames who, Palette P)
        {
            if (string.IsNullOrEmpty(plain)) return plain ?? "";
            if (Lt(plain)) return null;
            if (P == null) P = ArchiveTheme.P;
            string ink = Readout.For(P).InkHex;
            string soft = SoftHex(P);
            var T = Tints.For(P);
            string who2 = who == null ? "" : who.Name ?? "";
            string me = who == null ? null : RarityHex(who.Rarity, P);
            if (me == null) me = T.NameHex;
            string meHex = me;
            var o = new StringBuilder(plain.Length * 2 + 64);
            int n = plain.Length, mark = 0; bool iq = false;
            int i = 0;
            while (i < n)
            {
                char c = plain[i];
                // A straight quote opens only outside a quote and closes only inside; curly quotes
                // always open or close. Text before an opening quote is flushed in its current
                // colour, and the quote mark itself starts the soft run.
                if (c == '“' || (c == '"' && !iq))
                { Span(o, plain, mark, i, iq ? soft : ink); iq = true; mark = i; i++; continue; }
                // The closing mark is taken into the soft run before it is flushed.
                if (c == '”' || (c == '"' && iq))
                { i++; Span(o, plain, mark, i, soft); iq = false; mark = i; continue; }
                // A name is tried only where a word starts, so "Firebrand" can't match a name
                // inside a word by its first letters.
                if (IsAlnum(c) && (i == 0 || !IsAlnum(plain[i - 1])))
                {
                    int len;
                    var col = Phrase(plain, i, who2, meHex, T.NameHex, P, out len);
                    if (col != null)
                    {
                        Span(o, plain, mark, i, iq ? soft : ink);
                        // A named word keeps its own colour even inside a quote.
                        Span(o, plain, i, i + len, col);
                        i += len; mark = i; continue;
                    }
                }
                i++;
            }
            // Flushes the tail; an unclosed quote stays soft to the end.
            Span(o, plain, mark, n, iq ? soft : ink);
            return o.ToString();
        }

        // The subject, then catalysts (longest names, before the elements they contain), then every biome value, then elements.
        static string Phrase(string s, int i, string name, string nameHex, string place, Palette P, out int len)
        {
            len = 0;
            // The subject is tried first, so their name wins over any catalyst, biome or element
            // it shares.
            if (name.Length > 0 && At(s, i, name)) { len = name.Length; return nameHex; }
            var cats = Tables.CATALYSTS_GEN2;
            var els = Tables.ELEMENTS_GEN2;
            for (int k = 0; k < cats.Length; k++)
                if (At(s, i, cats[k]))
                {
                    len = cats[k].Length;
                    // A catalyst past the end of the element table takes the name colour.
                    return k < els.Length ? ElementHex(els[k], P) : place;
                }
            var biomes = Tables.BIOMES_GEN2.Values;
            for (int k = 0; k < biomes.Length; k++)
                if (At(s, i, biomes[k])) { len = biomes[k].Length; return place; }
            for (int k = 0; k < els.Length; k++)
                if (At(s, i, els[k])) { len = els[k].Length; return ElementHex(els[k], P); }
            return null;
        }

        static bool At(string s, int i, string w)
        {
            // Matching is case-sensitive, and a match must end at a word edge, so "Fire" does not
            // match inside "Fireball".
            if (string.IsNullOrEmpty(w) || i + w.Length > s.Length || s[i] != w[0]) return false;
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            int j = i + w.Length;
            return j >= s.Length || !IsAlnum(s[j]);
        }

        static void Span(StringBuilder o, string s, int a, int e, string hex)
        {
            // An empty run writes no tag at all.
            if (e <= a) return;
            o.Append("<color=").Append(hex).Append('>').Append(s, a, e - a).Append("</color>");
        }

        /// <summary>
        /// Only ASCII letters and digits count as word characters; accented letters act as word
        /// breaks.
        /// </summary>
        static bool IsAlnum(char c) => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');

        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// What one line of the INFO FILE draws: its kind from `RecLook`. Null for the plain rule.
        public static string FileValue(string plain, byte look, Palette P)
        {
            switch (look)
            {
                // Look 2 is a key, 3 a catalyst, 4 a tier and 1 a plain value; any other look gets
                // null.
                case 2:   return Key(plain, P);
                case 3:   return Catalyst(plain, P);
                case 4:   return Tier(plain, P);
                case 1:   return Readout.Value(plain, P);
                default:  return null;
            }
        }

        // A copy of the basis with every colour pinned to white, so the inline tags drive the mark and the UI colour has nothing left to multiply. Keyed by basis style, so it is built once per style rather than rebuilt for every record in the archive. Capped, because styles come and go.
        static readonly Dictionary<GUIStyle, GUIStyle> _white = new Dictionary<GUIStyle, GUIStyle>();

        /// <summary>
        /// The white copies are cached per style; the cache is cleared once it holds more than 16
        /// entries, and that is the only limit on its size.
        /// </summary>
        public static void DrawRich(Rect r, string rich, GUIStyle basis, bool raw)
        {
            GUIStyle g;
            if (!_white.TryGetValue(basis, out g))
            {
                // Clearing everything past 16 styles bounds memory at the price of rebuilding the
                // styles still in use.
                if (_white.Count > 16) _white.Clear();
                g = new GUIStyle(basis) { richText = true };
                g.normal.textColor = g.hover.textColor = g.active.textColor = g.focused.textColor = Color.white;
                g.onNormal.textColor = g.onHover.textColor = g.onActive.textColor = g.onFocused.textColor = Color.white;
                _white[basis] = g;
            }
            // Content colour is set to white around the draw and put back after, so the tag
            // colours come out exact and the caller's tint is unchanged.
            var col = GUI.contentColor;
            GUI.contentColor = Color.white;
            if (raw) UIKit.LabelRaw(r, rich, g);
            else     UIKit.Label(r, rich, g);
            GUI.contentColor = col;
        }

        /// One composed line of coloured values.
        ///
        /// Two modes, fixed at construction. With a Set the line gets richText tags everywhere a colour call is made. Without one the same calls append the caller's text verbatim and nothing else.
        ///
        /// Every method appends one fragment at a time.
        public sealed class Line
        {
            public readonly Readout.Set Set;
            readonly StringBuilder _b = new StringBuilder(128);

            public Line(Readout.Set set) { Set = set; }

            public Line Put(string t, string hex)
            {
                if (string.IsNullOrEmpty(t)) return this;
                // A missing hex writes plain text even in coloured mode.
                if (Set == null || hex == null) _b.Append(t);
                else _b.Append("<color=").Append(hex).Append('>').Append(t).Append("</color>");
                return this;
            }

            /// Bold at the element's colour: a move's name is the line the eye goes to, and the element colour is what says which kind it is.
            public Line Bold(string t, string hex)
            {
                if (string.IsNullOrEmpty(t)) return this;
                if (Set == null || hex == null) _b.Append(t);
                else _b.Append("<color=").Append(hex).Append("><b>").Append(t).Append("</b></color>");
                return this;
            }

            public Line Ink(string t) => Put(t, Set == null ? null : Set.InkHex);
            public Line Note(string t) => Put(t, Set == null ? null : Set.NoteHex);

            /// A labelled value: plain `label value` without a Set, else the shared Readout stat.
            public Line Stat(string label, string value, string hex)
            {
                if (Set == null) _b.Append(label).Append(' ').Append(value);
                else _b.Append(Readout.Stat(label, value, hex, Set));
                return this;
            }

            /// The composed line.
            public override string ToString() => _b.ToString();
        }

        /// The names a card's lore should colour: its own, kept in its rarity's colour.
        public sealed class LoreNames
        {
            public string Name = "";
            public string Rarity = "Common";
        }
    }
}

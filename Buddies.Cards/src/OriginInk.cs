/*
 * Turns plain origin text into Unity rich text, putting every non-empty run in a color tag. Paint
 * walks the text once and colors four kinds of run. Capital headings ending in a colon at a line
 * start take the note color, and quoted passages take a softened tone. Whole-word matches of
 * phrases built from OriginFacts and a fixed element list take their own colors, and all other
 * text takes the ink color.
 */
using System.Collections.Generic;
using System.Text;
using Buddies.UI;
using UnityEngine;

namespace Buddies.Cards
{
    public static class OriginInk
    {
        private static readonly Color MUM = new Color(1f, 0.478f, 0.839f), DAD = new Color(0.424f, 0.780f, 1f);

        private static readonly string[] ELEMENTS = { "Thermal", "Volt", "Cryo", "Corrosive", "Void", "Plasma", "Kinetic" };

        private static Palette _softFor;
        private static string _soft;

        private struct Ph { public string W, Hex; }

        public static string Paint(string plain, OriginFacts f, Palette P)
        {
            if (string.IsNullOrEmpty(plain)) return plain ?? "";
            // Text that already holds a '<' is not painted, and null is returned instead.
            if (plain.IndexOf('<') >= 0) return null;
            if (P == null) P = ArchiveTheme.P;
            Readout.Set R = Readout.For(P);
            string ink = R.InkHex, note = R.NoteHex, soft = Soft(P), place = Tints.For(P).NameHex;
            var ph = Phrases(f, P, place, R.KeyHex);

            var o = new StringBuilder(plain.Length * 2 + 64);
            int len = plain.Length, start = 0, i = 0;
            bool quoted = false;
            while (i < len)
            {
                char c = plain[i];
                if (i == 0 || plain[i - 1] == '\n')
                {
                    if (!quoted)
                    {
                        int e = i;
                        while (e < len && ((plain[e] >= 'A' && plain[e] <= 'Z') || plain[e] == ' ' || plain[e] == '\'')) e++;
                        // A heading needs at least three characters from A–Z, space or apostrophe,
                        // followed by a colon, as in "BORN IN:". The colon is colored with it, and
                        // headings are not looked for inside a quote.
                        if (e < len && e - i >= 3 && plain[e] == ':')
                        {
                            Span(o, plain, start, i, ink);
                            Span(o, plain, i, e + 1, note);
                            start = e + 1; i = start;
                            continue;
                        }
                    }
                }
                // A quote runs from its opening mark through its closing mark, across line breaks
                // if need be. An unclosed quote leaves the rest of the text soft.
                if (c == '"' && !quoted)
                {
                    Span(o, plain, start, i, ink);
                    quoted = true;
                    start = i; i++;
                }
                else if (c == '"' && quoted)
                {
                    i++;
                    Span(o, plain, start, i, soft);
                    quoted = false;
                    start = i;
                }
                else
                {
                    int hit = -1;
                    // Phrases are tried only where a word starts. The list is sorted longest
                    // first, so a longer phrase wins over a shorter one with the same beginning.
                    if (IsAlnum(c) && (i == 0 || !IsAlnum(plain[i - 1])))
                        for (int k = 0; k < ph.Count && hit < 0; k++)
                            if (At(plain, i, ph[k].W)) hit = k;
                    if (hit >= 0)
                    {
                        // Inside a quote, a matched phrase breaks the soft run, and the quote
                        // resumes after the phrase.
                        Span(o, plain, start, i, quoted ? soft : ink);
                        Span(o, plain, i, i + ph[hit].W.Length, ph[hit].Hex);
                        i += ph[hit].W.Length;
                        start = i;
                    }
                    else i++;
                }
            }
            Span(o, plain, start, len, quoted ? soft : ink);
            return o.ToString();
        }

        private static List<Ph> Phrases(OriginFacts f, Palette P, string place, string key)
        {
            var l = new List<Ph>(24);
            if (f != null)
            {
                // The first Put of a word wins, so fact fields take priority over the element
                // names added last. The rarity color falls back to the place color.
                string rh = CardReadout.RarityHex(f.Rarity, P) ?? place;
                Put(l, f.Name, rh); Put(l, f.Nick, rh); Put(l, f.Rarity, rh);
                if (!string.IsNullOrEmpty(f.Special)) Put(l, f.Special, !string.IsNullOrEmpty(f.SpecialElement) ? CardReadout.ElementHex(f.SpecialElement, P) : place);
                if (!string.IsNullOrEmpty(f.Ultimate)) Put(l, f.Ultimate, CardReadout.ElementHex(f.UltElement, P));
                Put(l, f.Trait, key);
                Put(l, f.Place, place); Put(l, f.Vale, place);
                if (!string.IsNullOrEmpty(f.Habitat)) Put(l, f.Habitat + " HABITAT", Tints.Hex(Tints.ReadableOn(CardFacts.FamColor(f.Habitat), P)));
                Put(l, f.Mother, Tints.Hex(Tints.ReadableOn(MUM, P)));
                Put(l, f.Father, Tints.Hex(Tints.ReadableOn(DAD, P)));
            }
            for (int k = 0; k < ELEMENTS.Length; k++) Put(l, ELEMENTS[k], CardReadout.ElementHex(ELEMENTS[k], P));
            l.Sort((a, b) => b.W.Length.CompareTo(a.W.Length));
            return l;
        }

        private static void Put(List<Ph> l, string w, string hex)
        {
            // Words that are empty, "-" or start with a non-alphanumeric character are skipped,
            // since matching only starts on an ASCII letter or digit.
            if (string.IsNullOrEmpty(w) || w == "-" || hex == null || !IsAlnum(w[0])) return;
            for (int k = 0; k < l.Count; k++) if (l[k].W == w) return;
            l.Add(new Ph { W = w, Hex = hex });
        }

        private static string Soft(Palette P)
        {
            if (_soft == null || P != _softFor)
            {
                _softFor = P;
                Color d = P.Dim, t = P.Ink;
                // The soft tone lies 30% of the way from Dim to Ink, so channels 0.4 and 0.9 give
                // 0.55. It is then made readable on the palette.
                _soft = Tints.Hex(Tints.ReadableOn(new Color(d.r + (t.r - d.r) * 0.3f, d.g + (t.g - d.g) * 0.3f, d.b + (t.b - d.b) * 0.3f, 1f), P));
            }
            return _soft;
        }

        private static bool IsAlnum(char c) => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');

        private static bool At(string s, int i, string w)
        {
            if (i + w.Length > s.Length || s[i] != w[0]) return false;
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            int n = i + w.Length;
            // The match must also end at a word boundary, so "Volt" does not match inside
            // "Voltage".
            return n >= s.Length || !IsAlnum(s[n]);
        }

        private static void Span(StringBuilder o, string s, int a, int e, string hex)
        {
            if (e <= a) return;
            o.Append("<color=").Append(hex).Append('>').Append(s, a, e - a).Append("</color>");
        }
    }
}

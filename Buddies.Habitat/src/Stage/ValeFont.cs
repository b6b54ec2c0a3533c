/*
 * Maps characters to 5×7 bitmap glyphs kept in the dictionary G. Build fills G once, during static
 * initialisation; after that, Glyph and Has only read it. Glyph hands back a glyph's seven row
 * bytes, and a caller draws it row by row, testing the low five bits of each byte to decide which
 * pixels are lit. Lookup is exact and case-sensitive, so upper- and lower-case letters are
 * separate entries, and any character Build does not add comes back as the Unknown box.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Habitat.Stage
{
    // 5×7 pixel alphabet for the vale's lettering. Each row is five bits,
    // and bit 4 is the leftmost pixel. ' ' is blank, and an unknown
    // character draws as '□'.
    public static class ValeFont
    {
        /// <summary>
        /// Returns the stored array itself, not a copy, so writing into the result changes that
        /// glyph for every later caller. Each array has seven entries. To test column x of a row,
        /// with 0 at the left, use (row &gt;&gt; (4 - x)) &amp; 1; a row of 0b10001 lights columns
        /// 0 and 4 only.
        /// </summary>
        public static byte[] Glyph(char c)
        {
            if(G.TryGetValue(c, out byte[] r)) return r;
            // Handles characters with no entry: the conditional picks Blank for ' ' and Unknown
            // for anything else, such as 'é' or a tab.
            return c == ' ' ? Blank : Unknown;
        }
        /// <summary>
        /// True exactly when Build registered c, so it is true for ' '. It is false for every
        /// character that Glyph would draw as the Unknown box, which lets callers tell a real glyph
        /// from the fallback.
        /// </summary>
        public static bool Has(char c) => G.ContainsKey(c);
        /// <summary>
        /// Stores rows through the indexer, so adding the same character twice keeps the later rows
        /// instead of throwing as Dictionary.Add would. The params array is stored as given and its
        /// length is not checked, so every entry must list exactly seven rows to match Blank,
        /// Unknown and the shape callers expect.
        /// </summary>
        static void A(Dictionary<char, byte[]> d, char c, params byte[] rows)
        {
            d[c] = rows;
        }
        /// <summary>
        /// Builds the whole table in a fresh dictionary and returns it. It reads neither Blank nor
        /// Unknown, which matters: G is initialised before them in textual order, so they are still
        /// null while Build runs. Besides the digits, both letter cases and ASCII punctuation, it
        /// registers the middle dot '·' and the em dash '—'; the dash uses the same rows as '-'.
        /// </summary>
        static Dictionary<char, byte[]> Build()
        {
            var d = new Dictionary<char, byte[]>();
            A(d, ' ', 0, 0, 0, 0, 0, 0, 0);
            A(d, '0', 0b01110, 0b10001, 0b10011, 0b10101, 0b11001, 0b10001, 0b01110);
            A(d, '1', 0b00100, 0b01100, 0b00100, 0b00100, 0b00100, 0b00100, 0b01110);
            A(d, '2', 0b01110, 0b10001, 0b00001, 0b00010, 0b00100, 0b01000, 0b11111);
            A(d, '3', 0b11111, 0b00010, 0b00100, 0b00010, 0b00001, 0b10001, 0b01110);
            A(d, '4', 0b00010, 0b00110, 0b01010, 0b10010, 0b11111, 0b00010, 0b00010);
            A(d, '5', 0b11111, 0b10000, 0b11110, 0b00001, 0b00001, 0b10001, 0b01110);
            A(d, '6', 0b00110, 0b01000, 0b10000, 0b11110, 0b10001, 0b10001, 0b01110);
            A(d, '7', 0b11111, 0b00001, 0b00010, 0b00100, 0b01000, 0b01000, 0b01000);
            A(d, '8', 0b01110, 0b10001, 0b10001, 0b01110, 0b10001, 0b10001, 0b01110);
            A(d, '9', 0b01110, 0b10001, 0b10001, 0b01111, 0b00001, 0b00010, 0b01100);
            A(d, 'A', 0b01110, 0b10001, 0b10001, 0b10001, 0b11111, 0b10001, 0b10001);
            A(d, 'B', 0b11110, 0b10001, 0b10001, 0b11110, 0b10001, 0b10001, 0b11110);
            A(d, 'C', 0b01110, 0b10001, 0b10000, 0b10000, 0b10000, 0b10001, 0b01110);
            A(d, 'D', 0b11100, 0b10010, 0b10001, 0b10001, 0b10001, 0b10010, 0b11100);
            A(d, 'E', 0b11111, 0b10000, 0b10000, 0b11110, 0b10000, 0b10000, 0b11111);
            A(d, 'F', 0b11111, 0b10000, 0b10000, 0b11110, 0b10000, 0b10000, 0b10000);
            A(d, 'G', 0b01110, 0b10001, 0b10000, 0b10111, 0b10001, 0b10001, 0b01111);
            A(d, 'H', 0b10001, 0b10001, 0b10001, 0b11111, 0b10001, 0b10001, 0b10001);
            A(d, 'I', 0b01110, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100, 0b01110);
            A(d, 'J', 0b00111, 0b00010, 0b00010, 0b00010, 0b00010, 0b10010, 0b01100);
            A(d, 'K', 0b10001, 0b10010, 0b10100, 0b11000, 0b10100, 0b10010, 0b10001);
            A(d, 'L', 0b10000, 0b10000, 0b10000, 0b10000, 0b10000, 0b10000, 0b11111);
            A(d, 'M', 0b10001, 0b11011, 0b10101, 0b10101, 0b10001, 0b10001, 0b10001);
            A(d, 'N', 0b10001, 0b10001, 0b11001, 0b10101, 0b10011, 0b10001, 0b10001);
            A(d, 'O', 0b01110, 0b10001, 0b10001, 0b10001, 0b10001, 0b10001, 0b01110);
            A(d, 'P', 0b11110, 0b10001, 0b10001, 0b11110, 0b10000, 0b10000, 0b10000);
            A(d, 'Q', 0b01110, 0b10001, 0b10001, 0b10001, 0b10101, 0b10010, 0b01101);
            A(d, 'R', 0b11110, 0b10001, 0b10001, 0b11110, 0b10100, 0b10010, 0b10001);
            A(d, 'S', 0b01111, 0b10000, 0b10000, 0b01110, 0b00001, 0b00001, 0b11110);
            A(d, 'T', 0b11111, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100);
            A(d, 'U', 0b10001, 0b10001, 0b10001, 0b10001, 0b10001, 0b10001, 0b01110);
            A(d, 'V', 0b10001, 0b10001, 0b10001, 0b10001, 0b10001, 0b01010, 0b00100);
            A(d, 'W', 0b10001, 0b10001, 0b10001, 0b10101, 0b10101, 0b10101, 0b01010);
            A(d, 'X', 0b10001, 0b10001, 0b01010, 0b00100, 0b01010, 0b10001, 0b10001);
            A(d, 'Y', 0b10001, 0b10001, 0b10001, 0b01010, 0b00100, 0b00100, 0b00100);
            A(d, 'Z', 0b11111, 0b00001, 0b00010, 0b00100, 0b01000, 0b10000, 0b11111);
            A(d, 'a', 0b00000, 0b00000, 0b01110, 0b00001, 0b01111, 0b10001, 0b01111);
            A(d, 'b', 0b10000, 0b10000, 0b10110, 0b11001, 0b10001, 0b10001, 0b11110);
            A(d, 'c', 0b00000, 0b00000, 0b01110, 0b10000, 0b10000, 0b10001, 0b01110);
            A(d, 'd', 0b00001, 0b00001, 0b01101, 0b10011, 0b10001, 0b10001, 0b01111);
            A(d, 'e', 0b00000, 0b00000, 0b01110, 0b10001, 0b11111, 0b10000, 0b01110);
            A(d, 'f', 0b00110, 0b01001, 0b01000, 0b11100, 0b01000, 0b01000, 0b01000);
            A(d, 'g', 0b00000, 0b01111, 0b10001, 0b10001, 0b01111, 0b00001, 0b01110);
            A(d, 'h', 0b10000, 0b10000, 0b10110, 0b11001, 0b10001, 0b10001, 0b10001);
            A(d, 'i', 0b00100, 0b00000, 0b01100, 0b00100, 0b00100, 0b00100, 0b01110);
            A(d, 'j', 0b00010, 0b00000, 0b00110, 0b00010, 0b00010, 0b10010, 0b01100);
            A(d, 'k', 0b10000, 0b10000, 0b10010, 0b10100, 0b11000, 0b10100, 0b10010);
            A(d, 'l', 0b01100, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100, 0b01110);
            A(d, 'm', 0b00000, 0b00000, 0b11010, 0b10101, 0b10101, 0b10001, 0b10001);
            A(d, 'n', 0b00000, 0b00000, 0b10110, 0b11001, 0b10001, 0b10001, 0b10001);
            A(d, 'o', 0b00000, 0b00000, 0b01110, 0b10001, 0b10001, 0b10001, 0b01110);
            A(d, 'p', 0b00000, 0b00000, 0b11110, 0b10001, 0b11110, 0b10000, 0b10000);
            A(d, 'q', 0b00000, 0b00000, 0b01101, 0b10011, 0b01111, 0b00001, 0b00001);
            A(d, 'r', 0b00000, 0b00000, 0b10110, 0b11001, 0b10000, 0b10000, 0b10000);
            A(d, 's', 0b00000, 0b00000, 0b01110, 0b10000, 0b01110, 0b00001, 0b11110);
            A(d, 't', 0b01000, 0b01000, 0b11100, 0b01000, 0b01000, 0b01001, 0b00110);
            A(d, 'u', 0b00000, 0b00000, 0b10001, 0b10001, 0b10001, 0b10011, 0b01101);
            A(d, 'v', 0b00000, 0b00000, 0b10001, 0b10001, 0b10001, 0b01010, 0b00100);
            A(d, 'w', 0b00000, 0b00000, 0b10001, 0b10001, 0b10101, 0b10101, 0b01010);
            A(d, 'x', 0b00000, 0b00000, 0b10001, 0b01010, 0b00100, 0b01010, 0b10001);
            A(d, 'y', 0b00000, 0b00000, 0b10001, 0b10001, 0b01111, 0b00001, 0b01110);
            A(d, 'z', 0b00000, 0b00000, 0b11111, 0b00010, 0b00100, 0b01000, 0b11111);
            A(d, '.', 0b00000, 0b00000, 0b00000, 0b00000, 0b00000, 0b01100, 0b01100);
            A(d, ',', 0b00000, 0b00000, 0b00000, 0b00000, 0b01100, 0b00100, 0b01000);
            A(d, ':', 0b00000, 0b01100, 0b01100, 0b00000, 0b01100, 0b01100, 0b00000);
            A(d, ';', 0b00000, 0b01100, 0b01100, 0b00000, 0b01100, 0b00100, 0b01000);
            A(d, '-', 0b00000, 0b00000, 0b00000, 0b11111, 0b00000, 0b00000, 0b00000);
            A(d, '·', 0b00000, 0b00000, 0b00000, 0b01100, 0b01100, 0b00000, 0b00000);
            A(d, '—', 0b00000, 0b00000, 0b00000, 0b11111, 0b00000, 0b00000, 0b00000);
            A(d, '_', 0b00000, 0b00000, 0b00000, 0b00000, 0b00000, 0b00000, 0b11111);
            A(d, '<', 0b00010, 0b00100, 0b01000, 0b10000, 0b01000, 0b00100, 0b00010);
            A(d, '>', 0b01000, 0b00100, 0b00010, 0b00001, 0b00010, 0b00100, 0b01000);
            A(d, '{', 0b00010, 0b00100, 0b00100, 0b01000, 0b00100, 0b00100, 0b00010);
            A(d, '}', 0b01000, 0b00100, 0b00100, 0b00010, 0b00100, 0b00100, 0b01000);
            A(d, '[', 0b01110, 0b01000, 0b01000, 0b01000, 0b01000, 0b01000, 0b01110);
            A(d, ']', 0b01110, 0b00010, 0b00010, 0b00010, 0b00010, 0b00010, 0b01110);
            A(d, '(', 0b00010, 0b00100, 0b01000, 0b01000, 0b01000, 0b00100, 0b00010);
            A(d, ')', 0b01000, 0b00100, 0b00010, 0b00010, 0b00010, 0b00100, 0b01000);
            A(d, '/', 0b00000, 0b00001, 0b00010, 0b00100, 0b01000, 0b10000, 0b00000);
            A(d, '\\', 0b00000, 0b10000, 0b01000, 0b00100, 0b00010, 0b00001, 0b00000);
            A(d, '=', 0b00000, 0b00000, 0b11111, 0b00000, 0b11111, 0b00000, 0b00000);
            A(d, '+', 0b00000, 0b00100, 0b00100, 0b11111, 0b00100, 0b00100, 0b00000);
            A(d, '*', 0b00000, 0b00100, 0b10101, 0b01110, 0b10101, 0b00100, 0b00000);
            A(d, '#', 0b01010, 0b01010, 0b11111, 0b01010, 0b11111, 0b01010, 0b01010);
            A(d, '|', 0b00100, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100);
            A(d, '!', 0b00100, 0b00100, 0b00100, 0b00100, 0b00000, 0b00000, 0b00100);
            A(d, '?', 0b01110, 0b10001, 0b00001, 0b00010, 0b00100, 0b00000, 0b00100);
            A(d, '\'', 0b01100, 0b00100, 0b01000, 0b00000, 0b00000, 0b00000, 0b00000);
            A(d, '"', 0b01010, 0b01010, 0b01010, 0b00000, 0b00000, 0b00000, 0b00000);
            A(d, '%', 0b11000, 0b11001, 0b00010, 0b00100, 0b01000, 0b10011, 0b00011);
            A(d, '&', 0b01100, 0b10010, 0b10100, 0b01000, 0b10101, 0b10010, 0b01101);
            A(d, '@', 0b01110, 0b10001, 0b00001, 0b01101, 0b10101, 0b10101, 0b01110);
            A(d, '$', 0b00100, 0b01111, 0b10100, 0b01110, 0b00101, 0b11110, 0b00100);
            A(d, '^', 0b00100, 0b01010, 0b10001, 0b00000, 0b00000, 0b00000, 0b00000);
            A(d, '~', 0b00000, 0b00000, 0b01000, 0b10101, 0b00010, 0b00000, 0b00000);
            return d;
        }
        /// <summary>
        /// Static initialisers run in the order they appear, so G is built first. Nothing adds to
        /// the dictionary after Build returns.
        /// </summary>
        static readonly Dictionary<char, byte[]> G = Build();
        /// <summary>
        /// Seven zero rows, with every pixel off.
        /// </summary>
        static readonly byte[] Blank = new byte[7];
        /// <summary>
        /// The fallback box for characters without an entry. Glyph returns this same instance for
        /// every unknown character, so changing it would change all of them.
        /// </summary>
        static readonly byte[] Unknown = { 0b11111, 0b10001, 0b10001, 0b10001, 0b10001, 0b10001, 0b11111 };
    }
}

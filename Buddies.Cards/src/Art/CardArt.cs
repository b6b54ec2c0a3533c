/*
 * Builds the SVG artwork string for a creature card from an Entity and a seed key, and returns it
 * with the colour, family and dominant-stat data that go with it. Art resolves three colours with
 * fallbacks and maps the biome to a family letter. It then writes, into one StringBuilder, a
 * backdrop scene for that family, a form overlay, a materiality texture, a frame and two overlays.
 * Every random choice comes from one generator seeded by hashing the key, and each layer takes its
 * draws in a fixed order that later layers depend on. The colour helpers parse hex, blend channels
 * and print rgb or rgba text; SigilSvg draws a small glyph for a form name on its own.
 */
using System.Text;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;

namespace Buddies.Cards.Art
{
    public static class CardArt
    {
        /// <summary>
        /// Family display names in the order FamName maps them: index 0 for 'C' through index 3 for
        /// 'F'.
        /// </summary>
        private static readonly string[] FamNames = { "ABYSSAL", "CRYSTAL", "VOLCANIC", "DIGITAL" };

        /// <summary>
        /// Keyword lists for the fallback in BiomeFam. Each entry is an ordinal substring test
        /// against the lowercased biome, and the lists are tried crystal (D), then volcanic (E),
        /// then abyssal (C), so a name that matches more than one list takes the earlier family.
        /// </summary>
        private static readonly string[] ReD = { "cryst", "geode", "fractal", "prism", "quartz", "glass", "sapphire", "emerald", "ruby", "diamond", "amethyst", "mirror", "spire", "silica", "refract" };
        private static readonly string[] ReE = { "volcan", "magma", "lava", "ash", "basalt", "ember", "cinder", "sulfur", "pyro", "slag", "soot", "pumice", "igneous", "obsidian-flow", "thermal" };
        private static readonly string[] ReC = { "abyss", "trench", "sea", "ocean", "coral", "brine", "kelp", "tidal", "vent", "pressure", "plume", "scrap", "methane", "salt" };

        // ── biome → family ──
        public static string FamName(char fam)
        {
            // Only the four letters 'C' to 'F' have names. Any other letter, including one
            // BiomeFam reads from the biome table, gives null, which Art puts straight into
            // Result.FamName.
            switch (fam)
            {
                case 'C': return FamNames[0];
                case 'D': return FamNames[1];
                case 'E': return FamNames[2];
                case 'F': return FamNames[3];
                default: return null;
            }
        }

        /// <summary>
        /// Whitespace test used to skip leading blanks in ParseHexSlice. The set is the ECMAScript
        /// WhiteSpace and LineTerminator characters, with U+2000 to U+200A covered by the range
        /// check in the default branch.
        /// </summary>
        private static bool IsJsWs(char c)
        {
            switch (c)
            {
                case '\t': case '\n': case '\x0B': case '\x0C': case '\r': case ' ':
                case '\u00A0': case '\u1680': case '\u2028': case '\u2029': case '\u202F':
                case '\u205F': case '\u3000': case '\uFEFF':
                    return true;
                default:
                    return c >= 0x2000 && c <= 0x200A;
            }
        }

        /// <summary>
        /// Value of one hex digit in either case, or -1 for any other character; ParseHexSlice uses
        /// the -1 to find the end of its digit run.
        /// </summary>
        private static int HexVal(char c)
        {
            if (c >= '0' && c <= '9') { return c - 48; }
            if (c >= 'a' && c <= 'f') { return c - 97 + 10; }
            if (c >= 'A' && c <= 'F') { return c - 65 + 10; }
            return -1;
        }

        /// <summary>
        /// Parses the slice h[a..b) as base 16 in the manner of parseInt. b is clamped to the
        /// string length; leading whitespace, one sign and a 0x/0X prefix are skipped; digits are
        /// read until the first non-hex character. A slice with no digits returns 0 instead of
        /// failing, so 'zz' gives 0, '7g' gives 7 and a slice starting past the end gives 0.
        /// </summary>
        private static int ParseHexSlice(string h, int a, int b)
        {
            if (b > h.Length) { b = h.Length; }
            int i = a;
            for (; i < b && IsJsWs(h[i]); i++) ;
            int sign = 1;
            if (i < b && (h[i] == '-' || h[i] == '+'))
            {
                if (h[i] == '-') { sign = -1; }
                i++;
            }
            if (b - i >= 2 && h[i] == '0' && (h[i + 1] == 'x' || h[i + 1] == 'X')) { i += 2; }
            int val = 0, digits = 0;
            for (; i < b; i++)
            {
                int d = HexVal(h[i]);
                if (d < 0) { break; }
                val = (val * 16) + d;
                digits++;
            }
            return digits > 0 ? sign * val : 0;
        }

        /// <summary>
        /// Splits a '#rgb' or '#rrggbb' colour into integer channels; a missing colour reads as '#888'.
        /// </summary>
        private static void Hx(string h, out int r, out int g, out int b)
        {
            if (string.IsNullOrEmpty(h))
            {
                h = "#888";
            }
            // Only the first '#' is removed, wherever it sits, so '#abc' and 'abc' parse alike.
            int hashIx = h.IndexOf('#');
            if (hashIx >= 0)
            {
                h = h.Remove(hashIx, 1);
            }
            // Three-digit shorthand doubles each digit: '#abc' becomes 'aabbcc', giving 170, 187
            // and 204. The default '#888' gives 136 for each channel.
            if (h.Length == 3)
            {
                h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });
            }
            // Each channel reads a fixed two-character slice, checked only by clamping. A short
            // string such as '#12' yields r=18 and g=b=0, and non-hex text gives 0 for that
            // channel.
            r = ParseHexSlice(h, 0, 2);
            g = ParseHexSlice(h, 2, 4);
            b = ParseHexSlice(h, 4, 6);
        }

        /// <summary>
        /// ToInt32 of a double (NaN/±∞ → 0, else truncate + mod 2^32 + signed wrap).
        /// </summary>
        private static int I32(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) { return 0; }
            // Example: 4294967297.9 truncates to 4294967297 and wraps to 1. -1.7 truncates to -1,
            // becomes 4294967295 after adding 2^32, and the uint-to-int cast turns that back into
            // -1.
            double m = System.Math.Truncate(v) % 4294967296.0;
            if (m < 0) { m += 4294967296.0; }
            return unchecked((int)(uint)m);
        }

        /// <summary>
        /// Blends two hex colours channel by channel as a + (d - a) * t, rounds each channel with
        /// JsNum.Round and prints 'rgb(r,g,b)'. t=0 returns the first colour and t=1 the second;
        /// for example, Mix('#000', '#fff', 0.2) gives rgb(51,51,51). The result is rgb() text, not
        /// hex.
        /// </summary>
        private static string Mix(string c1, string c2, double t)
        {
            Hx(c1, out int a, out int b, out int c);
            Hx(c2, out int d, out int e, out int f);
            var sb = new StringBuilder(20);
            sb.Append("rgb(");
            AppInt(sb, I32(JsNum.Round(a + ((d - a) * t))));
            sb.Append(',');
            AppInt(sb, I32(JsNum.Round(b + ((e - b) * t))));
            sb.Append(',');
            AppInt(sb, I32(JsNum.Round(c + ((f - c) * t))));
            sb.Append(')');
            return sb.ToString();
        }

        /// <summary>
        /// Shade pulls a colour toward the near-black #05070d and Tint pulls it toward white, by
        /// fraction t. With t=0 the colour comes back unchanged but written as rgb text.
        /// </summary>
        private static string Shade(string c, double t) => Mix(c, "#05070d", t);
        private static string Tint(string c, double t) => Mix(c, "#ffffff", t);

        /// <summary>
        /// Prints a hex colour as 'rgba(r,g,b,a)', with the alpha written by JsNum.AppendTo; for
        /// instance, Al('#fff', 0.05) gives rgba(255,255,255,0.05). The channels come straight from
        /// Hx, so an empty colour becomes grey 136.
        /// </summary>
        private static string Al(string c, double a)
        {
            Hx(c, out int r, out int g, out int b);
            var sb = new StringBuilder(32);
            sb.Append("rgba(");
            AppInt(sb, r); sb.Append(',');
            AppInt(sb, g); sb.Append(',');
            AppInt(sb, b); sb.Append(',');
            JsNum.AppendTo(sb, a);
            sb.Append(')');
            return sb.ToString();
        }

        private static void AppInt(StringBuilder sb, long v)
        {
            // V8 template-string int conversion is plain decimal
            if (v < 0) { sb.Append('-'); v = -v; }
            // The recursion prints the higher digits first: 305 calls itself with 30 and then 3,
            // appending '3', '0', '5'. A negative value prints '-' and then its magnitude.
            if (v >= 10) { AppInt(sb, v / 10); }
            sb.Append((char)('0' + (int)(v % 10)));
        }

        /// <summary>
        /// fmt(n)'s V8 template-string number conversion — identical to JsNum.AppendTo (which already
        /// implements Number#toString's shortest-round-trip + fixed/exponential selection rules), but names
        /// the call site explicitly so the mechanical 'fmt(' substitution stays visually traceable.
        /// </summary>
        private static void N(StringBuilder sb, double x) => JsNum.AppendTo(sb, x);

        /// <summary>emitNum(n, 1)'s toFixed(1) — the one emitter that fixes a rounding precision instead of
        /// going through V8's shortest-round-trip conversion. Reusing the full toFixed path (rather than
        /// hand-rounding via invariant F1) keeps large magnitudes from overflowing a fixed-point formatter
        /// and falling back to scientific notation — V8's toFixed handles toPrecision-guard semantics itself.</summary>
        private static void Fx(StringBuilder sb, double x, int f) => sb.Append(JsNum.ToFixed(x, f));

        /// <summary>
        /// Writes lower-case base-36 digits (0-9, then a-z) from the end of the buffer. Eight slots
        /// hold any uint, whose largest value needs seven. Example: 99998 gives '255q' (2*46656 +
        /// 5*1296 + 5*36 + 26).
        /// </summary>
        private static string Base36(uint v)
        {
            if (v == 0) { return "0"; }
            var buf = new char[8];
            int i = buf.Length;
            for (; v > 0; v /= 36)
            {
                uint d = v % 36;
                buf[--i] = (char)(d < 10 ? '0' + d : 'a' + (d - 10));
            }
            return new string(buf, i, buf.Length - i);
        }

        /// <summary>JS `x || null` — collapses undefined AND empty string to null.</summary>
        private static string Nz(string s) => string.IsNullOrEmpty(s) ? null : s;

        /// <summary>
        /// True when any word occurs in n as an ordinal, case-sensitive substring. Callers
        /// lowercase n first, and short words can match inside longer ones, such as 'ash' inside
        /// 'flash'.
        /// </summary>
        private static bool Any(string n, string[] words)
        {
            for (int i = 0; i < words.Length; i++)
            {
                if (n.IndexOf(words[i], System.StringComparison.Ordinal) >= 0) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Maps an entity's biome to a family letter. An exact ordinal match among the table's
        /// values returns the first character of its key. Otherwise the lowercased biome is tested
        /// against the keyword lists, and anything unmatched, including a null entity or an empty
        /// biome, falls to 'F'.
        /// </summary>
        public static char BiomeFam(Entity e)
        {
            string bio = e?.Biome;
            OrderedTable g = Tables.BIOMES_GEN2;
            if (bio != null)
            {
                // Scans in table order and stops at the first matching value. A key of length zero
                // is skipped, so the lookup falls through to the keyword test.
                for (int i = 0; i < g.Keys.Length; i++)
                {
                    if (string.Equals(g.Values[i], bio, System.StringComparison.Ordinal) && g.Keys[i].Length > 0)
                    {
                        return g.Keys[i][0];
                    }
                }
            }
            // Example: if 'Flash Plains' is not in the table, it lowercases to 'flash plains',
            // matches no crystal word, then matches 'ash' from the volcanic list and returns 'E'.
            string n = (Nz(bio) ?? "").ToLowerInvariant();
            if (Any(n, ReD)) { return 'D'; }
            if (Any(n, ReE)) { return 'E'; }
            if (Any(n, ReC)) { return 'C'; }
            return 'F';
        }

        // ── dominant stat ──
        private static readonly string[] StatKey = { "hp", "atk", "def", "spd", "int", "spr" };
        /// <summary>
        /// StatLabel, StatGlyph and StatColor run parallel to StatKey and to the order of the vals
        /// array in DominantStat (hp, atk, def, spd, int, spr), so all four must keep the same
        /// order.
        /// </summary>
        private static readonly string[] StatLabel = { "VITALITY", "POWER", "ARMOR", "VELOCITY", "LOGIC", "SPIRIT" };
        private static readonly string[] StatGlyph = { "♥", "⚔", "◈", "»", "◉", "✿" };
        private static readonly string[] StatColor = { "#4488ff", "#ff5544", "#ffaa00", "#44cc44", "#4ad6ff", "#aa44ff" };

        /// <summary>
        /// Result holder for DominantStat: the winning stat's key, display label, glyph, hex colour
        /// and value.
        /// </summary>
        public sealed class Dominant
        {
            public string Key;
            public string Label;
            public string Glyph;
            public string Color;
            public int Val;
        }

        /// <summary>
        /// Picks the largest of the six stats. A null Stats reads as six zeros, which makes atk the
        /// result with value 0.
        /// </summary>
        public static Dominant DominantStat(Stats st)
        {
            int[] vals = st == null
                ? new[] { 0, 0, 0, 0, 0, 0 }
                : new[] { st.Hp, st.Atk, st.Def, st.Spd, st.Int, st.Spr };
            // The search starts from atk (index 1), and only a strictly greater value replaces the
            // current best. Ties therefore keep the earlier winner, and atk wins any tie it is
            // part of. Example: hp 10, atk 8, def 10 gives hp, because def's 10 is not greater
            // than hp's 10.
            int bi = 1;
            for (int i = 0; i < 6; i++)
            {
                if (vals[i] > vals[bi]) { bi = i; }
            }
            return new Dominant
            {
                Key = StatKey[bi],
                Val = vals[bi],
                Label = StatLabel[bi],
                Glyph = StatGlyph[bi],
                Color = StatColor[bi],
            };
        }

        // ── sigil ──
        private static readonly string[] SigilForms =
        {
            "Bipedal", "Quadrupedal", "Aerial", "Serpentine", "Arachnoid", "Geometric", "Monolithic", "Amorphous",
        };

        /// <summary>
        /// Glyph bodies drawn on a 24 by 24 viewBox, parallel to SigilForms: entry i belongs to
        /// form i, and the last entry also serves as the fallback in SigilSvg.
        /// </summary>
        private static readonly string[] SigilBodies =
        {
            "<circle cx=\"12\" cy=\"5\" r=\"2.6\"/><path d=\"M12 7.5V15M12 15l-4 6M12 15l4 6M12 9l-5 2M12 9l5 2\" stroke-width=\"2\" stroke-linecap=\"round\" fill=\"none\"/>",
            "<path d=\"M3 16c2-7 5-8 9-8s7 1 9 8M6 16v4M10 16v4M14 16v4M18 16v4M21 9l2-2\" stroke-width=\"2\" stroke-linecap=\"round\" fill=\"none\"/>",
            "<path d=\"M12 5C7 5 2 9 1 12c4-1 7-1 11 3 4-4 7-4 11-3-1-3-6-7-11-7Z\" stroke-width=\"1.6\" stroke-linejoin=\"round\"/>",
            "<path d=\"M5 19c4 0 4-5 8-5s4 5 6 5M5 5c4 0 6 4 7 7M19 5c-2 1-3 2-3 4\" stroke-width=\"2\" stroke-linecap=\"round\" fill=\"none\"/><circle cx=\"5\" cy=\"5\" r=\"1.6\"/>",
            "<circle cx=\"12\" cy=\"12\" r=\"3\"/><path d=\"M12 9V3M12 15v6M9 12H2M15 12h7M9.5 9.5L4 5M14.5 9.5L20 5M9.5 14.5L4 19M14.5 14.5L20 19\" stroke-width=\"1.5\" stroke-linecap=\"round\"/>",
            "<polygon points=\"12,2 22,8 22,16 12,22 2,16 2,8\" stroke-width=\"1.6\" fill=\"none\"/><polygon points=\"12,7 17,10 17,15 12,18 7,15 7,10\" stroke-width=\"1.2\" fill=\"none\"/>",
            "<rect x=\"8\" y=\"3\" width=\"8\" height=\"19\" rx=\"1\" stroke-width=\"1.8\" fill=\"none\"/><path d=\"M10 7h4M10 11h4M10 15h4\" stroke-width=\"1.5\"/>",
            "<path d=\"M12 3c5 0 8 3 8 8 0 6-4 10-8 10S4 17 4 11c0-5 3-8 8-8Z\" stroke-width=\"1.6\" fill=\"none\"/><circle cx=\"10\" cy=\"11\" r=\"1.4\"/><circle cx=\"15\" cy=\"13\" r=\"1.1\"/>",
        };

        /// <summary>
        /// Wraps the body for the named form in an svg element. A size of 0 means 22, and an
        /// unknown or null form uses the Amorphous body. The colour goes into both the stroke
        /// attribute and the inline style.
        /// </summary>
        public static string SigilSvg(string form, string color, int size)
        {
            int sz = size == 0 ? 22 : size;
            string body = SigilBodies[7];
            for (int i = 0; i < SigilForms.Length; i++)
            {
                if (string.Equals(SigilForms[i], form, System.StringComparison.Ordinal))
                {
                    body = SigilBodies[i];
                    break;
                }
            }
            // A null colour is written as the literal text 'undefined', the same text a JavaScript
            // template string produces for an undefined value.
            string stroke = color ?? "undefined";
            var sb = new StringBuilder(body.Length + 160);
            sb.Append("<svg class=\"sigil-svg\" viewBox=\"0 0 24 24\" width=\"");
            AppInt(sb, sz);
            sb.Append("\" height=\"");
            AppInt(sb, sz);
            sb.Append("\" fill=\"none\" stroke=\"").Append(stroke).Append("\" style=\"stroke:").Append(stroke).Append("\">");
            sb.Append(body).Append("</svg>");
            return sb.ToString();
        }

        // ── art(e, seedKey) ──
        public sealed class Result
        {
            /// <summary>
            /// Svg holds the full artwork, and P, S and A are the primary, secondary and accent
            /// colours after the fallbacks in Art. Form is the entity's raw form name, which Sigil
            /// passes on to SigilSvg.
            /// </summary>
            public string Svg;
            public char Fam;
            public string FamName;
            public string P;
            public string S;
            public string A;
            public Dominant Dom;
            public string Form;

            public string Sigil(string color, int size) => SigilSvg(Form, color, size);
        }

        /*
         * Mulberry32.
         */
        private sealed class Rng
        {
            /// <summary>
            /// Generator state. Every Next call advances it by a fixed odd step before mixing, and
            /// all arithmetic wraps in 32-bit unsigned space.
            /// </summary>
            private uint _a;

            public Rng(uint seed)
            {
                // A zero seed is replaced by 1, so seeds 0 and 1 start the same sequence.
                _a = seed == 0 ? 1u : seed;
            }

            public double Next()
            {
                _a += 0x6d2b79f5u;
                uint t = (_a ^ (_a >> 15)) * (_a | 1u);
                t = (t + ((t ^ (t >> 7)) * (t | 61u))) ^ t;
                // Dividing the 32-bit result by 2^32 gives a value in [0, 1). Callers scale it;
                // for example, r.Next() * 300 gives an x coordinate from 0 up to but not including
                // 300.
                return (t ^ (t >> 14)) / 4294967296.0;
            }
        }

        /// <summary>
        /// Builds the card art. The family scene, then the form layer, then the materiality texture
        /// all draw from the same generator. Adding, removing or reordering any r.Next() call
        /// therefore moves every later random value. A null entity is treated as a default Entity.
        /// </summary>
        public static Result Art(Entity e, string seedKey)
        {
            e ??= new Entity();
            // Prefix for every gradient id and its url(#...) reference in this SVG. It is the
            // key's hash modulo 99999 in base 36, so it runs from 'a0_' to 'a255q_'. A null key
            // hashes as the empty string here but as 'undefined' for the generator below.
            string id = "a" + (Base36(Fnv.Fnv1a(seedKey ?? "") % 99999u)) + "_";
            // The suffix seeds the generator from a different input string than the one hashed for
            // the id prefix.
            var r = new Rng(Fnv.Fnv1a((seedKey ?? "undefined") + "|art2"));
            // The colour fallbacks chain: a missing or empty secondary takes the primary, and a
            // missing accent takes the secondary. An entity with only the primary '#123456' uses
            // it for all three, and one with none uses '#7c6cff' for all three.
            string P = Nz(e.PrimaryHue?.Hex) ?? "#7c6cff";
            string S = Nz(e.SecondaryHue?.Hex) ?? P;
            string A = Nz(e.AccentHue?.Hex) ?? S;
            char fam = BiomeFam(e);

            var s = new StringBuilder(9000);
            s.Append("<svg viewBox=\"0 0 300 230\" preserveAspectRatio=\"xMidYMid slice\" width=\"100%\" height=\"100%\" xmlns=\"http://www.w3.org/2000/svg\"><defs>");
            s.Append("<radialGradient id=\"").Append(id).Append("vig\" cx=\"50%\" cy=\"40%\" r=\"78%\"><stop offset=\"0.5\" stop-color=\"#000\" stop-opacity=\"0\"/><stop offset=\"1\" stop-color=\"#000\" stop-opacity=\"0.5\"/></radialGradient>");
            s.Append("<linearGradient id=\"").Append(id).Append("sh\" x1=\"0\" y1=\"0\" x2=\"0\" y2=\"1\"><stop offset=\"0\" stop-color=\"#fff\" stop-opacity=\"0.18\"/><stop offset=\"0.32\" stop-color=\"#fff\" stop-opacity=\"0\"/></linearGradient>");
            s.Append("</defs>");

            // Each scene writes its own gradient defs plus its backdrop shapes. Any letter other
            // than C, D or E, including a table key outside the four families, gets the digital
            // scene.
            switch (fam)
            {
                case 'C': SceneAbyssal(s, id, r, P, S, A); break;
                case 'D': SceneCrystal(s, id, r, P, S, A); break;
                case 'E': SceneVolcanic(s, id, r, P, S, A); break;
                default: SceneDigital(s, id, r, P, S, A); break;
            }

            // Drawn after the scene, so its semi-transparent shapes sit on top of it.
            FormLayer(s, e.FormFactor, id, r, P, S, A);

            // The materiality string is hashed only to pick one of three textures: remainder 0
            // gives 24 faint dots, 1 gives 13 horizontal streaks and 2 gives 9 small wisps. Their
            // positions come from the shared generator, so they shift whenever the scene or form
            // changes how many draws it takes.
            uint mat = Fnv.Fnv1a(Nz(e.Materiality) ?? "");
            if (mat % 3 == 0)
            {
                string starC = Al("#fff", 0.05);
                for (int i = 0; i < 24; i++)
                {
                    s.Append("<circle cx=\"");
                    AppInt(s, I32(r.Next() * 300));
                    s.Append("\" cy=\"");
                    AppInt(s, I32(r.Next() * 230));
                    s.Append("\" r=\"0.8\" fill=\"").Append(starC).Append("\"/>");
                }
            }
            else if (mat % 3 == 1)
            {
                string frostC = Al("#fff", 0.04);
                for (int i = 0; i < 13; i++)
                {
                    int y = I32(r.Next() * 230);
                    // Each streak slopes down by 6 units across the full width, from y to y + 6,
                    // where y is a truncated draw from 0 to 229.
                    s.Append("<line x1=\"0\" y1=\"").Append(y.ToString()).Append("\" x2=\"300\" y2=\"").Append(y + 6).Append("\" stroke=\"").Append(frostC).Append("\" stroke-width=\"1\"/>");
                }
            }
            else
            {
                string wispC = Al("#fff", 0.04);
                for (int i = 0; i < 9; i++)
                {
                    int x = I32(r.Next() * 300);
                    int y = I32(r.Next() * 230);
                    s.Append("<path d=\"M").Append(x).Append(' ')
                        .Append(y).Append(" q6 -5 12 0 q-6 5 -12 0Z\" fill=\"")
                        .Append(wispC).Append("\"/>");
                }
            }

            // Outer and inner frame borders, inset 6 and 11 units from the 300 by 230 canvas.
            s.Append("<rect x=\"6\" y=\"6\" width=\"288\" height=\"218\" fill=\"none\" stroke=\"").Append(Al(Tint(A, 0.4), 0.4)).Append("\" stroke-width=\"1.5\" rx=\"6\"/>");
            s.Append("<rect x=\"11\" y=\"11\" width=\"278\" height=\"208\" fill=\"none\" stroke=\"").Append(Al(P, 0.3)).Append("\" stroke-width=\"1\" rx=\"4\"/>");
            // The vignette and sheen overlays come last, so they cover every earlier layer. Their
            // url(#...) references must use the same id prefix as the gradients declared at the
            // start.
            s.Append("<rect width=\"300\" height=\"230\" fill=\"url(#").Append(id).Append("vig)\"/><rect width=\"300\" height=\"230\" fill=\"url(#").Append(id).Append("sh)\"/></svg>");

            // The dominant stat does not affect the drawing; it is only returned with the artwork.
            var dom = DominantStat(e.Stats);
            return new Result
            {
                Svg = s.ToString(),
                Fam = fam,
                FamName = FamName(fam),
                P = P,
                S = S,
                A = A,
                Dom = dom,
                Form = e.FormFactor,
            };
        }

        /// <summary>
        /// Opens a defs element and writes the '&lt;R&gt;sky' linear gradient from top to bottom.
        /// x2 tilts it ('0' is vertical, '0.5' diagonal), and a stop at 0.7 is added when mid is
        /// not null. The defs element is left open, so each caller must append '&lt;/defs&gt;',
        /// either at once or after adding its own gradients.
        /// </summary>
        private static void SkyDefs(StringBuilder s, string R, string x2, string top, string mid, string bot)
        {
            s.Append("<defs><linearGradient id=\"").Append(R).Append("sky\" x1=\"0\" y1=\"0\" x2=\"").Append(x2)
                .Append("\" y2=\"1\"><stop offset=\"0\" stop-color=\"").Append(top).Append("\"/>");
            if (mid != null)
            {
                s.Append("<stop offset=\"0.7\" stop-color=\"").Append(mid).Append("\"/>");
            }
            s.Append("<stop offset=\"1\" stop-color=\"").Append(bot).Append("\"/></linearGradient>");
        }

        /// <summary>
        /// Abyssal backdrop: a vertical sky gradient, six translucent light shafts, two ridge
        /// silhouettes and twenty bubbles. It takes three draws per shaft and three per bubble, 78
        /// in all.
        /// </summary>
        private static void SceneAbyssal(StringBuilder s, string R, Rng r, string P, string S, string A_)
        {
            string top = Shade(Mix("#06283d", P, 0.2), 0.06);
            string bot = Shade("#020a16", 0.03);
            SkyDefs(s, R, "0", top, null, bot);
            s.Append("</defs><rect width=\"300\" height=\"230\" fill=\"url(#").Append(R).Append("sky)\"/>");
            for (int i = 0; i < 6; i++)
            {
                // Each shaft widens toward the bottom. With x=100 and w=20, the top edge runs from
                // 100 to 120 and the bottom edge from 72 to 172 (x - 1.4w to x + 2.6w + 20). The
                // top corners keep full precision through N, while the bottom corners are rounded
                // to whole numbers.
                double x = 10 + (r.Next() * 280);
                double w = 12 + (r.Next() * 30);
                s.Append("<polygon points=\"");
                N(s, x); s.Append(",0 ");
                N(s, x + w); s.Append(",0 ");
                Fx(s, x + (w * 2.6) + 20, 0); s.Append(",230 ");
                Fx(s, x - (w * 1.4), 0); s.Append(",230\" fill=\"")
                   .Append(Al(Tint(S, 0.5), 0.05 + (r.Next() * 0.06))).Append("\"/>");
            }
            s.Append("<polygon points=\"0,150 60,120 110,160 170,118 230,158 300,128 300,230 0,230\" fill=\"")
                .Append(Shade(P, 0.5)).Append("\" opacity=\"0.55\"/>");
            s.Append("<polygon points=\"0,182 80,162 150,192 220,160 300,188 300,230 0,230\" fill=\"")
                .Append(Shade("#020a16", 0)).Append("\" opacity=\"0.9\"/>");
            // Bubble centres lie from y=36 up to but not including y=222, and the radius, 1 to
            // 4.6, is printed with one decimal place.
            for (int i = 0; i < 20; i++)
            {
                double x = r.Next() * 300, y = 36 + (r.Next() * 186), sz = 1 + (r.Next() * 3.6);
                s.Append("<circle cx=\"");
                Fx(s, x, 0); s.Append("\" cy=\"");
                Fx(s, y, 0); s.Append("\" r=\"");
                Fx(s, sz, 1); s.Append("\" fill=\"")
                   .Append(Al(Tint(A_, 0.6), 0.45)).Append("\" stroke=\"")
                   .Append(Al("#fff", 0.22)).Append("\" stroke-width=\"0.5\"/>");
            }
        }

        /// <summary>
        /// Crystal backdrop: a diagonal sky gradient plus a radial accent glow, ten crystal shards
        /// and sixteen four-point sparkles. Unlike the other scenes, it appends an extra gradient
        /// before closing the defs that SkyDefs opened.
        /// </summary>
        private static void SceneCrystal(StringBuilder s, string R, Rng r, string P, string S, string A_)
        {
            string top = Shade(Mix("#1a1230", S, 0.24), 0.04);
            string bot = Shade("#0a0716", 0);
            SkyDefs(s, R, "0.5", top, null, bot);
            s.Append("<radialGradient id=\"").Append(R).Append("gl\" cx=\"50%\" cy=\"58%\" r=\"62%\"><stop offset=\"0\" stop-color=\"")
                .Append(Al(A_, 0.5));
            s.Append("\"/><stop offset=\"1\" stop-color=\"").Append(Al(A_, 0)).Append("\"/></radialGradient></defs>");
            s.Append("<rect width=\"300\" height=\"230\" fill=\"url(#").Append(R).Append("sky)\"/><rect width=\"300\" height=\"230\" fill=\"url(#").Append(R).Append("gl)\"/>");
            // Each shard takes four draws (x, peak, base width, lean) and uses the secondary
            // colour for even i and the primary for odd i. Example: x=50, bw=20, peak=100, lean=1
            // gives the outline 50,230 70,130 64,110 78,230, with the apex 20 units above the
            // shoulder and a highlight facet inside it.
            for (int i = 0; i < 10; i++)
            {
                double x = r.Next() * 300, peak = 70 + (r.Next() * 150), bw = 14 + (r.Next() * 22);
                int lean = r.Next() < 0.5 ? 1 : -1;
                string c = (i % 2 != 0) ? P : S;
                s.Append("<polygon points=\"");
                N(s, x); s.Append(",230 ");
                Fx(s, x + bw, 0); s.Append(',');
                Fx(s, 230 - peak, 0); s.Append(' ');
                Fx(s, x + (bw * 0.5) + (lean * 4), 0); s.Append(',');
                Fx(s, 230 - peak - 20, 0); s.Append(' ');
                Fx(s, x + (bw * 1.4), 0); s.Append(",230\" fill=\"")
                   .Append(Mix(Shade(c, 0.4), "#0a0716", 0.2)).Append("\" stroke=\"")
                   .Append(Al(Tint(c, 0.5), 0.5)).Append("\" stroke-width=\"1\"/>");
                s.Append("<polygon points=\"");
                Fx(s, x + (bw * 0.4), 0); s.Append(",230 ");
                Fx(s, x + (bw * 0.7), 0); s.Append(',');
                Fx(s, 230 - (peak * 0.7), 0); s.Append(' ');
                Fx(s, x + (bw * 1.4), 0); s.Append(",230\" fill=\"")
                   .Append(Al(Tint(c, 0.55), 0.32)).Append("\"/>");
            }
            // Sparkles are diamonds centred at (x, y), with half-width q from 1 to 3 and
            // half-height q + 2, kept in the upper 170 units.
            for (int i = 0; i < 16; i++)
            {
                double x = r.Next() * 300, y = r.Next() * 170, q = 1 + (r.Next() * 2);
                s.Append("<path d=\"M");
                Fx(s, x, 0); s.Append(' ');
                Fx(s, y - q - 2, 0); s.Append('L');
                Fx(s, x + q, 0); s.Append(' ');
                Fx(s, y, 0); s.Append('L');
                Fx(s, x, 0); s.Append(' ');
                Fx(s, y + q + 2, 0); s.Append('L');
                Fx(s, x - q, 0); s.Append(' ');
                Fx(s, y, 0); s.Append("Z\" fill=\"")
                   .Append(Al("#fff", 0.6)).Append("\"/>");
            }
        }

        /// <summary>
        /// Volcanic backdrop: a three-stop sky, four lava pools, a jagged ridge, seven cracks and
        /// twenty-two embers. A pool takes four draws, a crack eleven and an ember four.
        /// </summary>
        private static void SceneVolcanic(StringBuilder s, string R, Rng r, string P, string S, string A_)
        {
            string top = Shade(Mix("#1c0d08", P, 0.16), 0);
            string bot = Shade("#0c0604", 0);
            SkyDefs(s, R, "0", top, Shade("#2a0f06", 0.1), bot);
            s.Append("</defs><rect width=\"300\" height=\"230\" fill=\"url(#").Append(R).Append("sky)\"/>");
            // Pools sit in rows near y = 128, 150, 172 and 194, each pushed down by up to 8. The
            // row offset is drawn before the centre, width and tint amount, and that order fixes
            // which random value lands where.
            for (int i = 0; i < 4; i++)
            {
                double y = 128 + (i * 22) + (r.Next() * 8);
                s.Append("<ellipse cx=\"");
                Fx(s, 40 + (r.Next() * 240), 0); s.Append("\" cy=\"");
                Fx(s, y, 0); s.Append("\" rx=\"");
                Fx(s, 40 + (r.Next() * 60), 0); s.Append("\" ry=\"9\" fill=\"")
                   .Append(Al(Tint("#ff7a1a", r.Next() * 0.3), 0.4)).Append("\"/>");
            }
            s.Append("<polygon points=\"0,150 50,120 95,150 150,116 205,150 260,122 300,150 300,230 0,230\" fill=\"")
                .Append(Shade("#180a06", 0)).Append("\"/>");
            // Each crack is a relative polyline of four steps. Each step moves -10 to 10 sideways
            // and 6 to 16 downward, truncated toward zero by I32, so a crack starting near y=220
            // can run past the bottom edge.
            for (int i = 0; i < 7; i++)
            {
                double x = r.Next() * 300, y = 148 + (r.Next() * 72);
                s.Append("<path d=\"M");
                Fx(s, x, 0); s.Append(' ');
                Fx(s, y, 0);
                for (int j = 0; j < 4; j++)
                {
                    s.Append('l');
                    AppInt(s, I32(-10 + (r.Next() * 20)));
                    s.Append(' ');
                    AppInt(s, I32(6 + (r.Next() * 10)));
                }
                s.Append("\" fill=\"none\" stroke=\"").Append(Al("#ff5a14", 0.7)).Append("\" stroke-width=\"");
                Fx(s, 1 + (r.Next() * 1.5), 1);
                s.Append("\"/>");
            }
            // Embers cover the upper 214 units, and the fourth draw picks each ember's blend
            // between the two ember colours.
            for (int i = 0; i < 22; i++)
            {
                double x = r.Next() * 300, y = r.Next() * 214, dr = 0.6 + (r.Next() * 1.7);
                s.Append("<circle cx=\"");
                Fx(s, x, 0); s.Append("\" cy=\"");
                Fx(s, y, 0); s.Append("\" r=\"");
                Fx(s, dr, 1); s.Append("\" fill=\"")
                   .Append(Al(Mix("#ffcc33", "#ff5a14", r.Next()), 0.85)).Append("\"/>");
            }
        }

        /// <summary>
        /// Digital backdrop: a sky gradient, a floor grid below the horizon at y=146, eight towers
        /// standing on it and six horizontal bands. Only the towers and bands use random draws:
        /// three per tower and two per band.
        /// </summary>
        private static void SceneDigital(StringBuilder s, string R, Rng r, string P, string S, string A_)
        {
            string top = Shade(Mix("#06121f", S, 0.14), 0);
            string bot = Shade("#020810", 0);
            SkyDefs(s, R, "0", top, null, bot);
            s.Append("</defs><rect width=\"300\" height=\"230\" fill=\"url(#").Append(R).Append("sky)\"/>");
            string gridStroke = Al(P, 0.18);
            string vanStroke = Al(P, 0.16);
            // Thirteen lines run from y=146 to y=230 in steps of 7, the last one on the bottom
            // edge.
            for (int i = 0; i <= 12; i++)
            {
                int y = 146 + (i * 7);
                s.Append("<line x1=\"0\" y1=\"").Append(y.ToString()).Append("\" x2=\"300\" y2=\"").Append(y).Append("\" stroke=\"").Append(gridStroke).Append("\" stroke-width=\"0.7\"/>");
            }
            // Lines fan from the horizon centre (150,146) to x = 150 + 72i on the bottom edge,
            // from -282 to 582. The outer lines leave the canvas, so only their inner part shows.
            for (int i = -6; i <= 6; i++)
            {
                s.Append("<line x1=\"150\" y1=\"146\" x2=\"");
                AppInt(s, 150 + (i * 72));
                s.Append("\" y2=\"230\" stroke=\"").Append(vanStroke).Append("\" stroke-width=\"0.7\"/>");
            }
            // Towers are anchored to the horizon, at y = 146 - height with height 20 to 112. They
            // are filled with the accent colour for even i and the secondary for odd i.
            for (int i = 0; i < 8; i++)
            {
                double x = r.Next() * 300, hh = 20 + (r.Next() * 92), w = 5 + (r.Next() * 10);
                s.Append("<rect x=\"");
                Fx(s, x, 0); s.Append("\" y=\"");
                Fx(s, 146 - hh, 0); s.Append("\" width=\"");
                Fx(s, w, 0); s.Append("\" height=\"");
                Fx(s, hh, 0); s.Append("\" fill=\"")
                   .Append(Al((i % 2 != 0) ? S : A_, 0.22)).Append("\" stroke=\"")
                   .Append(Al(Tint(A_, 0.4), 0.4)).Append("\" stroke-width=\"0.6\"/>");
            }
            // Bands lie in the top 140 units and are 1 to 4 units tall after rounding.
            for (int i = 0; i < 6; i++)
            {
                double y = r.Next() * 140;
                s.Append("<rect x=\"0\" y=\"");
                Fx(s, y, 0); s.Append("\" width=\"300\" height=\"");
                Fx(s, 1 + (r.Next() * 3), 0); s.Append("\" fill=\"")
                   .Append(Al(A_, 0.3)).Append("\"/>");
            }
        }

        /// <summary>
        /// Overlays a motif for the form name on the scene, using alpha versions of the entity
        /// colours. Matching is exact and case-sensitive. A null or unknown form writes nothing and
        /// takes no random draws, unlike SigilSvg, which falls back to the Amorphous glyph.
        /// </summary>
        private static void FormLayer(StringBuilder s, string form, string R, Rng r, string P, string S, string A_)
        {
            string body = Al(A_, 0.55);
            string edge = Al(Tint(A_, 0.4), 0.3);
            string lean = Al(P, 0.4);
            string eye = Al(S, 0.4);
            // The cases take different numbers of draws, and Serpentine takes none; this changes
            // where the materiality texture lands afterwards.
            switch (form)
            {
                // Bipedal: concentric rings at (150,96) with ticks, two mirrored sweeps across the
                // top, a row of slanted stripes along the bottom, and eight small rings taking two
                // draws each.
                case "Bipedal":
                    s.Append("<g fill=\"none\" stroke=\"").Append(body).Append("\" stroke-width=\"1.6\"><circle cx=\"150\" cy=\"96\" r=\"58\"/><circle cx=\"150\" cy=\"96\" r=\"42\" stroke=\"").Append(edge);
                    s.Append("\"/><path d=\"M150 30v16M150 146v16M84 96h16M200 96h16\"/><path d=\"M120 60l-14-10M180 60l14-10M120 132l-14 10M180 132l14 10\" stroke=\"")
                        .Append(edge).Append("\"/></g>");
                    s.Append("<path d=\"M-4 40 q60 -28 120 -10 l0 14 q-58 -16 -120 8 z\" fill=\"").Append(lean).Append("\"/><path d=\"M304 40 q-60 -28 -120 -10 l0 14 q58 -16 120 8 z\" fill=\"").Append(lean).Append("\"/>");
                    s.Append("<g fill=\"").Append(eye).Append("\">");
                    for (int f = 0; f < 9; f++)
                    {
                        // Stripe starts run from -12 to 276 in steps of 36, so the first stripe
                        // begins off the left edge.
                        int ax = (f * 36) - 12;
                        s.Append("<path d=\"M");
                        AppInt(s, ax);
                        s.Append(" 230 l18 -13 l6 0 l-18 13 z\"/>");
                    }
                    s.Append("</g>");
                    s.Append("<g fill=\"none\" stroke=\"").Append(edge).Append("\" stroke-width=\"1\">");
                    for (int h = 0; h < 8; h++)
                    {
                        double gx = 18 + (r.Next() * 264), gy = 14 + (r.Next() * 180);
                        s.Append("<circle cx=\"");
                        Fx(s, gx, 0); s.Append("\" cy=\"");
                        Fx(s, gy, 0); s.Append("\" r=\"2.4\"/>");
                    }
                    s.Append("</g>");
                    break;
                // Three groups of three curved strokes hang from above the top edge. Each group
                // takes one draw for its offset and each stroke one for its bend, twelve draws in
                // all. From first stroke to third, stroke alpha is 0.5, 0.42 and 0.34 and width is
                // 5, 4 and 3.
                case "Quadrupedal":
                    for (int k = 0; k < 3; k++)
                    {
                        double sx = 40 + (k * 90) + (r.Next() * 20);
                        s.Append("<g stroke-linecap=\"round\" fill=\"none\">");
                        for (int m = 0; m < 3; m++)
                        {
                            double yy = sx + (m * 16);
                            s.Append("<path d=\"M");
                            N(s, yy); s.Append(" -8 q");
                            N(s, 10 + (r.Next() * 8)); s.Append(" 120 -6 240\" stroke=\"")
                               .Append(Al(P, 0.5 - (m * 0.08))); s.Append("\" stroke-width=\"");
                            AppInt(s, 5 - m); s.Append("\"/>");
                        }
                        s.Append("</g>");
                    }
                    s.Append("<g stroke=\"").Append(edge).Append("\" stroke-width=\"1\">");
                    // Twenty-two short dashes take three draws each; each slopes 3 units down over
                    // 10 to 18 units of width.
                    for (int kk = 0; kk < 22; kk++)
                    {
                        double px = r.Next() * 300, py = r.Next() * 230;
                        s.Append("<line x1=\"");
                        Fx(s, px, 0); s.Append("\" y1=\"");
                        Fx(s, py, 0); s.Append("\" x2=\"");
                        Fx(s, px + 10 + (r.Next() * 8), 0); s.Append("\" y2=\"");
                        Fx(s, py + 3, 0); s.Append("\"/>");
                    }
                    s.Append("</g>");
                    s.Append("<g fill=\"").Append(body).Append("\"><ellipse cx=\"124\" cy=\"80\" rx=\"7\" ry=\"4\"/><ellipse cx=\"176\" cy=\"80\" rx=\"7\" ry=\"4\"/></g>");
                    break;
                // Aerial: nine curved streaks 24 units apart, each taking a single draw for a bend
                // of -15 to 15, then ten fixed L-shaped ticks down the left side and a pair of
                // wing shapes.
                case "Aerial":
                    s.Append("<g fill=\"none\" stroke=\"").Append(lean).Append("\" stroke-width=\"1.6\">");
                    for (int i = 0; i < 9; i++)
                    {
                        int yy = 10 + (i * 24);
                        s.Append("<path d=\"M-12 ").Append(yy).Append(" q150 ");
                        Fx(s, r.Next() * 30 - 15, 0);
                        s.Append(" 320 ");
                        // Each streak ends 16 units higher than it starts.
                        Fx(s, yy - 16, 0);
                        s.Append("\"/>");
                    }
                    s.Append("</g>");
                    s.Append("<g stroke=\"").Append(edge).Append("\" stroke-width=\"1.4\">");
                    for (int kk = 0; kk < 10; kk++)
                    {
                        int ty = 24 + (kk * 18);
                        s.Append("<line x1=\"20\" y1=\"").Append(ty).Append("\" x2=\"34\" y2=\"").Append(ty).Append("\"/><line x1=\"20\" y1=\"").Append(ty).Append("\" x2=\"20\" y2=\"").Append(ty + 10).Append("\"/>");
                    }
                    s.Append("</g>");
                    s.Append("<g fill=\"").Append(body).Append("\" opacity=\"0.5\"><path d=\"M150 70 l60 22 l-44 8 l34 24 l-50 -18 z\"/><path d=\"M150 70 l-60 22 l44 8 l-34 24 l50 -18 z\"/></g>");
                    break;
                // Serpentine uses no random draws: the scale pattern, the wave spine drawn twice
                // (thick and thin) and the head dot are the same for every entity.
                case "Serpentine":
                    s.Append("<g fill=\"none\" stroke=\"").Append(Al(S, 0.22)).Append("\" stroke-width=\"1.3\">");
                    // Rows run at y = 12, 27, ..., 222, fifteen in all.
                    for (int tt = 12; tt < 230; tt += 15)
                    {
                        // The row offset uses the fractional quotient tt/15, so it is not a clean
                        // 0 or 9. Row 12 gives 6 + 0.8*9 = 13.2 and row 27 gives 6 + 1.8*9 = 22.2,
                        // which N prints with decimals.
                        for (double ox = 6 + ((tt / 15d) % 2) * 9; ox < 300; ox += 18)
                        {
                            s.Append("<path d=\"M");
                            N(s, ox); s.Append(' ').Append(tt).Append(" q9 8 18 0\"/>");
                        }
                    }
                    s.Append("</g>");
                    var spine = new StringBuilder(400);
                    spine.Append("M-14 120");
                    // Spine segments end every 22 units on y=120, from x=0 to x=308, each curving
                    // through a control point 11 units back. Integer division x / 22 alternates
                    // that control point between y=160 for even segments and y=80 for odd ones.
                    for (int x = 0; x <= 320; x += 22)
                    {
                        spine.Append(" Q");
                        AppInt(spine, x - 11);
                        spine.Append(' ').Append(120 + ((x / 22 % 2 != 0) ? -40 : 40)).Append(' ').Append(x).Append(" 120");
                    }
                    string spineD = spine.ToString();
                    s.Append("<path d=\"").Append(spineD).Append("\" stroke=\"").Append(body).Append("\" stroke-width=\"6\" fill=\"none\" stroke-linecap=\"round\"/><path d=\"")
                        .Append(spineD).Append("\" stroke=\"").Append(Al(Tint(A_, 0.5), 0.6)).Append("\" stroke-width=\"2\" fill=\"none\"/>");
                    s.Append("<circle cx=\"44\" cy=\"120\" r=\"6\" fill=\"").Append(body).Append("\"/>");
                    break;
                // Arachnoid: one draw anchors a web near the left (x=6) or right (x=294) end of
                // the top edge, and both the spoke angles and the tiltSign factor depend on that
                // choice. Seven hexagons follow in the lower part, two draws each.
                case "Arachnoid":
                    int webXComp = r.Next() < 0.5 ? 6 : 294;
                    int webCenterY = 8;
                    int tiltSign = webXComp < 150 ? 1 : -1;
                    s.Append("<g fill=\"none\" stroke=\"").Append(Al(S, 0.34)).Append("\" stroke-width=\"1\">");
                    for (int i = 0; i <= 8; i++)
                    {
                        // Nine spokes span 0.62π of angle in equal eighths, starting at 0 for the
                        // left anchor or at 0.38π for the right. They reach 340 units sideways and
                        // 330 down, well past the canvas.
                        double a = (System.Math.PI * 0.62 * (i / 8d)) + (webXComp < 150 ? 0 : System.Math.PI * 0.38);
                        s.Append("<line x1=\"").Append(webXComp).Append("\" y1=\"").Append(webCenterY).Append("\" x2=\"");
                        Fx(s, webXComp + (System.Math.Cos(a) * tiltSign * 340), 0);
                        s.Append("\" y2=\"");
                        Fx(s, webCenterY + (System.Math.Sin(a) * 330), 0);
                        s.Append("\"/>");
                    }
                    // Ten rings sit at distances 34 to 304 in steps of 30. Each is a quadratic
                    // curve from straight below the anchor to straight beside it, bowed out
                    // through the point 0.72 of the distance along both axes.
                    for (int ring = 34; ring < 330; ring += 30)
                    {
                        s.Append("<path d=\"M").Append(webXComp).Append(' ').Append(webCenterY + ring).Append(" Q");
                        Fx(s, webXComp + (tiltSign * ring * 0.72), 0);
                        s.Append(' ');
                        Fx(s, webCenterY + (ring * 0.72), 0);
                        s.Append(' ');
                        Fx(s, webXComp + (tiltSign * ring), 0);
                        s.Append(' ').Append(webCenterY).Append("\"/>");
                    }
                    s.Append("</g>");
                    s.Append("<g fill=\"none\" stroke=\"").Append(edge).Append("\" stroke-width=\"1\">");
                    for (int kk = 0; kk < 7; kk++)
                    {
                        double gx = 20 + (r.Next() * 260), gy = 140 + (r.Next() * 80);
                        s.Append("<path d=\"");
                        for (int i = 0; i < 6; i++)
                        {
                            double a = i * (System.Math.PI / 3);
                            s.Append(i != 0 ? 'L' : 'M');
                            Fx(s, gx + (System.Math.Cos(a) * 7), 0);
                            s.Append(' ');
                            Fx(s, gy + (System.Math.Sin(a) * 7), 0);
                        }
                        s.Append("Z\"/>");
                    }
                    s.Append("</g>");
                    break;
                // Geometric: a fixed triangle lattice, three nested polygons around (150,100), and
                // six small diamonds taking two draws each.
                case "Geometric":
                    s.Append("<g fill=\"none\" stroke=\"").Append(Al(S, 0.2)).Append("\" stroke-width=\"1\">");
                    for (int u = -40; u < 260; u += 40)
                    {
                        for (int v = -40; v < 340; v += 40)
                        {
                            // Addition binds tighter than &, so band is the parity of the sum of
                            // the two cell indices, and C# division truncates toward zero, so
                            // -40/40 is -1. Example: v=0, u=0 gives band 0 and the path M0 0 l40 0
                            // l0 40 z; v=40, u=0 gives band 1 and M40 0 l40 0 l20 40 z, whose
                            // third corner shifts 20 right.
                            int band = (v / 40) + (u / 40) & 1;
                            s.Append("<path d=\"M");
                            AppInt(s, v); s.Append(' ');
                            AppInt(s, u); s.Append(" l");
                            AppInt(s, 40); s.Append(" 0 l");
                            AppInt(s, band != 0 ? 20 : 0);
                            s.Append(' ');
                            AppInt(s, 40); s.Append(" z\"/>");
                        }
                    }
                    s.Append("</g>");
                    // Polygon n has 3 + n sides and radius 24 + 16n (triangle 24, square 40,
                    // pentagon 56), and each is rotated by one draw of up to 1.5 radians.
                    // Subtracting π/2 puts the first vertex straight above the centre when the
                    // rotation is 0. Fill alternates secondary and primary, and stroke alpha falls
                    // from 0.5 through 0.4 to 0.3.
                    for (int n = 0; n < 3; n++)
                    {
                        int sides = 3 + n;
                        int razorR = 24 + (n * 16);
                        double rot = r.Next() * 1.5;
                        s.Append("<path d=\"");
                        for (int i = 0; i < sides; i++)
                        {
                            double a = rot + ((System.Math.PI * 2 * i) / sides) - (System.Math.PI / 2);
                            s.Append(i != 0 ? 'L' : 'M');
                            Fx(s, 150 + (System.Math.Cos(a) * razorR), 0);
                            s.Append(' ');
                            Fx(s, 100 + (System.Math.Sin(a) * razorR), 0);
                        }
                        s.Append("Z\" fill=\"").Append(Al((n % 2 != 0) ? P : S, 0.1)).Append("\" stroke=\"")
                            .Append(Al(Tint(A_, 0.4), 0.5 - (n * 0.1))).Append("\" stroke-width=\"1.6\"/>");
                    }
                    s.Append("<g fill=\"").Append(body).Append("\">");
                    for (int k = 0; k < 6; k++)
                    {
                        double bx = r.Next() * 300, by = r.Next() * 200;
                        s.Append("<rect x=\"");
                        Fx(s, bx - 2, 0); s.Append("\" y=\"");
                        // Each 4 by 4 square is rotated 45 degrees about its own centre, which
                        // makes a diamond.
                        Fx(s, by - 2, 0); s.Append("\" width=\"4\" height=\"4\" transform=\"rotate(45 ");
                        Fx(s, bx, 0); s.Append(' ');
                        Fx(s, by, 0); s.Append(")\"/>");
                    }
                    s.Append("</g>");
                    break;
                // Monolithic: eight fixed horizontal lines from y=22 to 204, five vertical lines
                // jittered by one draw each, a central column with a narrower bright strip, and
                // twelve small squares taking two draws each.
                case "Monolithic":
                    s.Append("<g stroke=\"").Append(Al(S, 0.3)).Append("\" stroke-width=\"2\">");
                    for (int i = 22; i < 230; i += 26)
                    {
                        s.Append("<line x1=\"8\" y1=\"").Append(i).Append("\" x2=\"292\" y2=\"").Append(i).Append("\"/>");
                    }
                    s.Append("</g>");
                    s.Append("<g stroke=\"").Append(Al(S, 0.18)).Append("\" stroke-width=\"1\">");
                    for (int i = 0; i < 5; i++)
                    {
                        double cx = 30 + (i * 60) + (r.Next() * 20);
                        s.Append("<line x1=\"");
                        Fx(s, cx, 0); s.Append("\" y1=\"22\" x2=\"");
                        Fx(s, cx, 0); s.Append("\" y2=\"230\"/>");
                    }
                    s.Append("</g>");
                    s.Append("<rect x=\"140\" y=\"14\" width=\"20\" height=\"200\" fill=\"").Append(Al(P, 0.18))
                        .Append("\"/><rect x=\"147\" y=\"14\" width=\"6\" height=\"200\" fill=\"").Append(Al(Tint(A_, 0.5), 0.55)).Append("\"/>");
                    s.Append("<g fill=\"").Append(body).Append("\">");
                    for (int i = 0; i < 12; i++)
                    {
                        double rx = 16 + (r.Next() * 268), ry = 20 + (r.Next() * 200);
                        s.Append("<rect x=\"");
                        Fx(s, rx, 0); s.Append("\" y=\"");
                        Fx(s, ry, 0); s.Append("\" width=\"5\" height=\"5\"/>");
                    }
                    s.Append("</g>");
                    break;
                // Amorphous adds a second defs element with its own '<R>core' radial gradient and
                // fills the canvas with it. It then draws six soft blobs, three draws each,
                // alternating secondary and primary.
                case "Amorphous":
                    s.Append("<defs><radialGradient id=\"").Append(R).Append("core\" cx=\"50%\" cy=\"42%\" r=\"46%\"><stop offset=\"0\" stop-color=\"")
                        .Append(Al(Tint(A_, 0.4), 0.55));
                    s.Append("\"/><stop offset=\"1\" stop-color=\"").Append(Al(A_, 0)).Append("\"/></radialGradient></defs><rect width=\"300\" height=\"230\" fill=\"url(#")
                        .Append(R).Append("core)\"/>");
                    for (int i = 0; i < 6; i++)
                    {
                        double x = r.Next() * 300, y = r.Next() * 210, br = 20 + (r.Next() * 44);
                        s.Append("<circle cx=\"");
                        Fx(s, x, 0); s.Append("\" cy=\"");
                        Fx(s, y, 0); s.Append("\" r=\"");
                        Fx(s, br, 0); s.Append("\" fill=\"")
                           .Append(Al((i % 2 != 0) ? P : S, 0.1)).Append("\"/>");
                    }
                    s.Append("<g fill=\"none\">");
                    for (int i = 0; i < 4; i++)
                    {
                        double x = r.Next() * 300, y = r.Next() * 210;
                        // Each of four ripple centres takes two draws and gets rings of radius 8,
                        // 16 and 24, whose alpha 0.18 / k fades from 0.18 to 0.09 and 0.06.
                        for (int k = 1; k <= 3; k++)
                        {
                            s.Append("<circle cx=\"");
                            Fx(s, x, 0); s.Append("\" cy=\"");
                            Fx(s, y, 0); s.Append("\" r=\"");
                            Fx(s, k * 8, 0); s.Append("\" stroke=\"")
                               .Append(Al(A_, 0.18 / k)).Append("\" stroke-width=\"1\"/>");
                        }
                    }
                    s.Append("</g>");
                    s.Append("<g stroke=\"").Append(eye).Append("\" stroke-width=\"2.4\" fill=\"none\" stroke-linecap=\"round\">");
                    // Six tendrils hang from just above the top edge, three draws each: x, then a
                    // control depth of 24 to 59 and an end depth of 46 to 85, both truncated by
                    // I32.
                    for (int i = 0; i < 6; i++)
                    {
                        double x = r.Next() * 300;
                        s.Append("<path d=\"M");
                        Fx(s, x, 0); s.Append(" -4 q4 ");
                        AppInt(s, I32(24 + (r.Next() * 36))); s.Append(" 0 ");
                        AppInt(s, I32(46 + (r.Next() * 40))); s.Append("\"/>");
                    }
                    s.Append("</g>");
                    break;
            }
        }
    }
}

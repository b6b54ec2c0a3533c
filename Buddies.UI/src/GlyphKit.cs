using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.UI
{
    // Category symbols drawn as text through a dynamic font built from the OS symbol
    // fonts, with a diamond icon for glyphs the fonts lack; pixel faces and letter
    // initials stand in for pieces without a symbol.
    public static class GlyphKit
    {
        private const int BASE = 64;   // the size the symbol font is requested at
        private static Font _font; private static bool _tried;
        private static GUIStyle _st;
        private static GUIStyle _ini;

        /// <summary>
        /// Building the font is tried only once; if it fails, Font stays null for the rest of the
        /// process.
        /// </summary>
        public static Font Font { get { if (!_tried) Create(); return _font; } }

        private static int Rank(string n)
        {
            // Ranks are smaller for better fonts; -1 excludes a font.
            if (n.Contains("emoji") || n.Contains("color")) return -1;   // colour fonts: nothing to draw
            if (n == "segoeuisymbol") return 0;                          // preferred
            // The Symbols 2 variants rank ahead of the plain Noto Sans Symbols.
            if (n.Contains("notosanssymbols")) return n.Contains("symbols2") || n.EndsWith("2") ? 1 : 2;
            if (n.Contains("notosansmath") || n == "cambriamath" || n.Contains("stixtwomath")) return 3;
            if (n.Contains("cjk") || n.Contains("droidsansfallback")) return 4;
            if (n == "roboto" || n == "robotoregular" || n == "segoeui" || n == "arialunicodems" || n == "dejavusans") return 5;
            return -1;   // any other OS font is not used
        }
        private static void Create()
        {
            _tried = true;
            string[] all = null;
            try { all = Font.GetOSInstalledFontNames(); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[UI] glyph font: the OS font list failed (" + e.GetType().Name + ")"); }
            // Names are ranked lower-case with spaces, dashes and underscores removed,
            // and kept in rank order.
            var names = new List<string>(); var rank = new List<int>();
            if (all != null) foreach (string s in all)
            {
                if (string.IsNullOrEmpty(s)) continue;
                int r = Rank(s.ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", ""));
                // Duplicates are checked against the raw name, so differently spelled variants of
                // one font can both be kept.
                if (r < 0 || names.Contains(s)) continue;
                // The new name goes after the ones of equal rank, so names of the same rank keep
                // the OS list order.
                int i = 0; while (i < rank.Count && rank[i] <= r) i++;   // in order, stable
                names.Insert(i, s); rank.Insert(i, r);
            }
            // At most six, best ranked first; the usual names when the OS list has none.
            if (names.Count > 6) names.RemoveRange(6, names.Count - 6);
            // These fallback names are requested without checking whether they exist; the OS picks
            // whichever it has.
            if (names.Count == 0) { UnityEngine.Debug.LogWarning("[UI] glyph font: no symbol font in the OS list (" + (all != null ? all.Length : 0) + " fonts) -- trying the usual names"); names.AddRange(new[] { "Segoe UI Symbol", "Noto Sans Symbols 2", "Noto Sans Symbols2", "NotoSansSymbols-Regular-Subsetted2", "Noto Sans Symbols", "NotoSansSymbols-Regular-Subsetted", "Noto Sans CJK JP", "Droid Sans Fallback", "Roboto" }); }
            try { _font = Font.CreateDynamicFontFromOSFont(names.ToArray(), BASE); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[UI] glyph font: CreateDynamicFontFromOSFont failed (" + e.GetType().Name + ")"); _font = null; return; }
            // FontNames is set only on success, so it stays empty when no font was built.
            FontNames = Ascii(string.Join(", ", names.ToArray()));
            UnityEngine.Debug.Log("[UI] glyph font: " + FontNames);
        }
        // Keeps log text to printable ASCII.
        private static string Ascii(string s)
        {
            var c = s.ToCharArray();
            for (int i = 0; i < c.Length; i++) if (c[i] < 0x20 || c[i] > 0x7E) c[i] = '?';
            return new string(c);
        }

        // Variation selectors and surrounding spaces stripped, memoised per string.
        private static readonly Dictionary<string, string> _clean = new Dictionary<string, string>(StringComparer.Ordinal);
        public static string Clean(string glyph)
        {
            // Null and empty both give an empty string, which callers treat as having no glyph.
            if (string.IsNullOrEmpty(glyph)) return "";
            string c;
            if (_clean.TryGetValue(glyph, out c)) return c;
            // The cache is never cleared, so it grows with every distinct input string.
            c = glyph.Replace("\uFE0E", "").Replace("\uFE0F", "").Trim();
            _clean[glyph] = c;
            return c;
        }

        // Whether the symbol font holds a glyph, decided once per string.
        private static readonly Dictionary<string, bool> _ok = new Dictionary<string, bool>(StringComparer.Ordinal);
        // The fonts the symbol font was built from, for the logs and Probe.
        public static string FontNames { get; private set; } = "";

        /// <summary>
        /// False when there is no symbol font, so every glyph then falls back to the diamond.
        /// </summary>
        public static bool Drawable(string g)
        {   // Decided once per string and kept for the life of the process.
            if (string.IsNullOrEmpty(g)) return false;
            bool v;
            if (_ok.TryGetValue(g, out v)) return v;
            Font f = Font; v = f != null;
            if (v) try
            {
                // The characters must be requested in the texture before GetCharacterInfo can
                // report them at the same size.
                f.RequestCharactersInTexture(g, BASE);
                for (int i = 0; i < g.Length && v; i++)
                {
                    CharacterInfo c;
                    // Characters outside the BMP are passed without a check, since
                    // GetCharacterInfo takes one char.
                    if (char.IsSurrogate(g[i])) continue;   // surrogate halves are not looked up
                    if (!f.GetCharacterInfo(g[i], out c, BASE)) v = false;
                }
            }
            catch { v = false; }
            _ok[g] = v;
            // Logged once per glyph, since the verdict is cached.
            if (!v) UnityEngine.Debug.Log("[UI] glyph U+" + ((int)g[0]).ToString("X4")
                + " is not in the symbol fonts (" + (FontNames.Length > 0 ? FontNames : "none") + ") -- drawn as the diamond");
            return v;
        }

        // Reports how many of the pieces' distinct category glyphs the installed symbol
        // fonts can draw, and lists the missing ones.
        public static string Probe()
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var miss = new System.Text.StringBuilder();
            int drawn = 0, missing = 0;
            string[] ws = LookData.Pieces;
            // Pieces are rows of seven fields, with the glyph in field 5. A trailing partial row
            // would read past the array.
            for (int i = 0; i * 7 < ws.Length; i++)
            {
                string g = Clean(ws[i * 7 + 5]);
                // drawn counts the distinct non-empty glyphs checked, not the ones that succeed.
                if (g.Length == 0 || !seen.Add(g)) continue;
                drawn++;
                if (!Drawable(g)) { missing++; miss.Append(" U+").Append(((int)g[0]).ToString("X4")); }
            }
            return "glyphs " + (drawn - missing) + " / " + drawn + " drawable (" + (FontNames.Length > 0 ? FontNames : "no symbol font") + ")"
                + (missing > 0 ? "; missing" + miss : "");
        }

        // Draws a category symbol as text, centred in r, with an optional glow; a drawn
        // mark replaces it where one exists, and the diamond where the font lacks it.
        public static void Draw(Rect r, string glyph, Color c, float glowPx = 0f, float k = 1f)
        {
            // Drawing happens only on Repaint; layout and input events skip it.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            string g = Clean(glyph);
            if (g.Length == 0) return;
            if (glowPx > 0f) Halo(r, c, glowPx);
            // A GlyphMarks mark, when it draws, wins over the font and the diamond.
            if (GlyphMarks.Draw(r, g, c, k)) return;
            if (!Drawable(g)) { Diamond(r, c, k); return; }
            if (_st == null)
            {
                _st = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = false,
                    clipping = TextClipping.Overflow, richText = false, fontStyle = FontStyle.Normal };
                _st.padding = new RectOffset(0, 0, 0, 0); _st.margin = new RectOffset(0, 0, 0, 0);
                _st.normal.background = null;
            }
            // The font is set on every call because _st can be created before Create has run.
            _st.font = _font;
            // Font size follows the rect height times k, never below 6 px.
            _st.fontSize = Mathf.Max(6, Mathf.RoundToInt(r.height * k));
            // A soft outline: four faint offset copies behind the glyph.
            if (glowPx > 0f)
            {
                // The outline offset scales with the glow and the UI scale, at least 1 px. For
                // example, glowPx 10 at scale 1 gives 1.2 px.
                float so = Mathf.Max(1f, glowPx * UIKit.Scale * 0.12f);
                _st.normal.textColor = new Color(c.r, c.g, c.b, c.a * 0.28f);
                UIKit.Label(new Rect(r.x - so, r.y, r.width, r.height), g, _st);
                UIKit.Label(new Rect(r.x + so, r.y, r.width, r.height), g, _st);
                UIKit.Label(new Rect(r.x, r.y - so, r.width, r.height), g, _st);
                UIKit.Label(new Rect(r.x, r.y + so, r.width, r.height), g, _st);
            }
            _st.normal.textColor = c;
            UIKit.Label(r, g, _st);
        }

        // A soft disc of the colour under a symbol.
        public static void Halo(Rect r, Color c, float glowPx)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            float s = UIKit.Scale;
            // For a 40 px rect with glowPx 10 at scale 1, the disc is 36 + 16 = 52 px across.
            float d = r.height * 0.9f + glowPx * s * 1.6f;
            Color o = GUI.color;
            // The current GUI alpha is multiplied in, and restored afterwards so later draws are
            // not affected.
            GUI.color = new Color(c.r, c.g, c.b, c.a * 0.42f * o.a);
            GUI.DrawTexture(new Rect(r.center.x - d / 2f, r.center.y - d / 2f, d, d), NavRadial.Soft());
            GUI.color = o;
        }
        private static void Diamond(Rect r, Color c, float k)
        {
            float d = r.height * k * 0.9f;
            Color o = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * o.a);
            GUI.DrawTexture(new Rect(r.center.x - d / 2f, r.center.y - d / 2f, d, d), UIKit.Icon("bits"));
            GUI.color = o;
        }

        // Faces are baked lazily, one white 66x66 texture per face, tinted when drawn.
        private static readonly Dictionary<int, Texture2D> _faces = new Dictionary<int, Texture2D>();

        public static Texture2D Face(int face)
        {
            Texture2D t;
            // A texture destroyed elsewhere compares equal to null, which forces a rebake.
            if (_faces.TryGetValue(face, out t) && t != null) return t;
            // Returns null for an out-of-range face, and DrawFace then reports false.
            if (face < 0 || face >= LookData.FaceRects.Length) return null;
            int[] rects = LookData.FaceRects[face];
            t = new Texture2D(66, 66, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear; t.name = "ui-face-" + face;
            Color32[] px = new Color32[66 * 66];
            bool[] on = new bool[16 * 16];
            // Each rectangle (x, y, w, h) on the 16x16 grid lights its cells, or clears
            // them when every one of them is already lit.
            for (int i = 0; i + 3 < rects.Length; i += 4)
            {
                // full is true only when every cell of the rectangle lies on the grid and is
                // already lit, so drawing the same rectangle twice clears it.
                bool full = true;
                for (int y = rects[i + 1]; y < rects[i + 1] + rects[i + 3] && full; y++)
                    for (int x = rects[i]; x < rects[i] + rects[i + 2] && full; x++)
                        if (x < 0 || x >= 16 || y < 0 || y >= 16 || !on[y * 16 + x]) full = false;
                for (int y = rects[i + 1]; y < rects[i + 1] + rects[i + 3]; y++)
                    for (int x = rects[i]; x < rects[i] + rects[i + 2]; x++)
                        if (x >= 0 && x < 16 && y >= 0 && y < 16) on[y * 16 + x] = !full;
            }
            // Each cell is 4x4 px inside a 1 px clear border, top row first.
            for (int cy = 0; cy < 16; cy++)
                for (int cx = 0; cx < 16; cx++)
                {
                    if (!on[cy * 16 + cx]) continue;
                    for (int y = cy * 4; y < (cy + 1) * 4; y++)
                        for (int x = cx * 4; x < (cx + 1) * 4; x++)
                            px[(65 - (y + 1)) * 66 + x + 1] = new Color32(255, 255, 255, 255);
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            _faces[face] = t;
            return t;
        }

        public static bool DrawFace(Rect r, int face, Color c, float k = 1f)
        {
            Texture2D t = Face(face);
            if (t == null) return false;
            // DrawFace returns true outside Repaint too, so callers can rely on the result during
            // layout.
            if (Event.current == null || Event.current.type != EventType.Repaint) return true;
            float w = r.width * k, h = r.height * k;
            Color o = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * o.a);
            GUI.DrawTexture(new Rect(r.center.x - w / 2f, r.center.y - h / 2f, w, h), t);
            GUI.color = o;
            return true;
        }

        // A piece's face when faces are on and it has one, else its category symbol,
        // else the initial of its name.
        public static void Mark(Rect r, string pieceId, Color c, bool faces, float glowPx = 0f)
        {
            if (faces)
            {
                // A face index below zero means this piece has none, and it falls through to the
                // symbol.
                int face = PageLooks.FaceOf(PageLooks.ValOf(pieceId));
                if (face >= 0)
                {
                    if (glowPx > 0f) Halo(r, c, glowPx);
                    DrawFace(r, face, c, 0.86f);
                    return;
                }
            }
            string g = PageLooks.GlyphOf(pieceId);
            if (g.Length > 0) { Draw(r, g, c, glowPx, 0.84f); return; }
            Initial(r, pieceId, c);
        }

        private static void Initial(Rect r, string pieceId, Color c)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            // A null id is cached under the empty string.
            string id = pieceId ?? "";
            string ch;
            if (!_init.TryGetValue(id, out ch))
            {
                string name = PageLooks.NameOf(pieceId);
                if (string.IsNullOrEmpty(name))
                {
                    int colon = id.IndexOf(':');
                    // With no name, the part of the id after the first colon is used.
                    name = colon >= 0 ? id.Substring(colon + 1) : id;
                }
                ch = "?";
                foreach (char x in name)
                    if (char.IsLetterOrDigit(x) && x < 128) { ch = char.ToUpperInvariant(x).ToString(); break; }
                _init[id] = ch;
            }
            float d = Mathf.Min(r.width, r.height);
            Rect box = new Rect(r.center.x - d / 2f, r.center.y - d / 2f, d, d);
            GUI.DrawTexture(box, UIKit.Disc(new Color(c.r * 0.15f, c.g * 0.15f, c.b * 0.2f, 0.9f), c, 0.16f));
            if (_ini == null)
                _ini = new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold,
                    wordWrap = false, clipping = TextClipping.Overflow };
            _ini.fontSize = Mathf.Max(UIKit.MinPx, Mathf.RoundToInt(d * 0.56f));
            _ini.normal.textColor = c;
            UIKit.LabelRaw(box, ch, _ini);
        }

        // Initials per piece id.
        private static readonly Dictionary<string, string> _init = new Dictionary<string, string>(StringComparer.Ordinal);
    }
}

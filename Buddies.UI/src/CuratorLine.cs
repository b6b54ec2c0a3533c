/*
 * Draws the Curator's header row and the token shelf beneath it using immediate-mode GUI. The
 * header holds an optional badge, the name and an optional gold title chip. The shelf lays token
 * tiles in rows that wrap to the available width. ShelfHeight and Shelf use the same tile, gap and
 * per-row arithmetic, so a caller can reserve space first and then draw into it. Every public
 * entry point calls Styles first, which rebuilds the three shared GUIStyles only when the scale or
 * the layout version changes.
 */
using System.Collections.Generic;
using UnityEngine;
using Buddies.UI.Kit;

namespace Buddies.UI
{
    /// <summary>The Curator's header: name with optional badge and title chip, and the token shelf.</summary>
    public static class CuratorLine
    {
        static GUIStyle _name, _chip, _label;
        static float _for = -1f; static int _forV = -1;

        static readonly Color GOLD = new Color(1f, 0.8235294f, 0.24705882f, 1f);        // #ffd23f
        static readonly Color NAVY = new Color(0.101960786f, 0.22745098f, 0.36862746f, 1f); // #1a3a5e
        static readonly Color DEEP = new Color(0.039215688f, 0.09411765f, 0.17254902f, 0.8f); // #0a1830 .80

        static void Styles()
        {
            float f = UIKit.Scale * UIKit.TextScale;
            // The styles are rebuilt on the first call, when Scale times TextScale moves by 0.001
            // or more, or when UiLayout.Version changes. In every other case the cached instances
            // are reused.
            if (_name != null && Mathf.Abs(_for - f) < 0.001f && _forV == UiLayout.Version) return;
            _for = f;
            _forV = UiLayout.Version;

            _name = new GUIStyle(UIKit.H2) { fontSize = UIKit.Fs(16f), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = false, clipping = TextClipping.Clip };
            _chip = new GUIStyle(UIKit.Small) { fontSize = UIKit.Fs(11f), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false, richText = false, clipping = TextClipping.Clip };
            _chip.normal.textColor = GOLD;
            _label = new GUIStyle(UIKit.Small) { fontSize = UIKit.Fs(10.5f), alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = false };
        }

        /// <summary>Height of the name's text row.</summary>
        public static float NameH { get { Styles(); return UIKit.LineH(_name); } }

        /// <summary>Height the shelf needs to wrap count tiles across the given width.</summary>
        public static float ShelfHeight(float width, int count)
        {
            if (count <= 0) return 0f;
            float S = UIKit.Scale, tile = 30f * S, gap = 6f * S;
            // Tiles per row is floor((width + gap) / (tile + gap)), because the last tile needs no
            // trailing gap. At Scale 1 and width 100 this is floor(106 / 36) = 2. It is never less
            // than 1, even when the width is narrower than one tile.
            int per = Mathf.Max(1, Mathf.FloorToInt((width + gap) / (tile + gap)));
            int rows = (count + per - 1) / per;
            // Continuing that example with count 5: rows = 3, so the height is 3·30 + 2·6 + 2 =
            // 104. The extra 2·S matches the 1·S top offset that Shelf adds.
            return rows * tile + (rows - 1) * gap + 2f * S;
        }

        /// <summary>The shelf under a line, wrapped across however many tile rows the width needs.</summary>
        public static void Shelf(Rect r, IList<string> tokens, string on, UiPanel tilePanel = null)
        {
            // Tiles are painted only on Repaint, so layout and input events do nothing here.
            if (tokens == null || Event.current.type != EventType.Repaint) return;
            float S = UIKit.Scale, tile = 30f * S, gap = 6f * S;
            // This must stay the same as the per-row calculation in ShelfHeight, or the drawn
            // tiles will overflow the reserved height.
            int per = Mathf.Max(1, Mathf.FloorToInt((r.width + gap) / (tile + gap)));
            for (int i = 0; i < tokens.Count; i++)
            {
                string id = tokens[i];
                // A null or empty id is skipped but still keeps its grid slot, because row and
                // column come from i.
                if (string.IsNullOrEmpty(id)) continue;
                int row = i / per, col = i % per;
                Tile(new Rect(r.x + col * (tile + gap), r.y + 1f * S + row * (tile + gap), tile, tile),
                    id, id == on, tilePanel);
            }
        }

        /// <summary>One shelf tile. ON draws the rim in the token's own color, a wider glow and a
        /// slight lift; the unselected tile keeps the token's color muted against the navy.</summary>
        public static void Tile(Rect r, string tokenId, bool on, UiPanel p = null)
        {
            Color accent = PageLooks.ColOf(tokenId, new Color(0.49803922f, 0.8156863f, 1f, 1f)); // #7fd0ff
            // An unselected rim is 45% token color and 55% navy.
            Color rim = on
                ? accent
                : new Color(accent.r * 0.45f + NAVY.r * 0.55f, accent.g * 0.45f + NAVY.g * 0.55f, accent.b * 0.45f + NAVY.b * 0.55f, 1f);
            // The fill composites a 12% wash of the accent with DEEP using "over" alpha: a = 0.12
            // + 0.8·0.88 = 0.824. Each channel is the alpha-weighted sum divided by a.
            float a = 0.12f + DEEP.a * 0.88f;
            Color fill = new Color(
                (accent.r * 0.12f + DEEP.r * DEEP.a * 0.88f) / a,
                (accent.g * 0.12f + DEEP.g * DEEP.a * 0.88f) / a,
                (accent.b * 0.12f + DEEP.b * DEEP.a * 0.88f) / a, a);
            // ScaleAroundPivot changes GUI.matrix, so the matrix is saved here and restored after
            // drawing.
            var mtx = GUI.matrix;
            if (on) GUIUtility.ScaleAroundPivot(new Vector2(1.06f, 1.06f), r.center); // the lift, as scale
            UIKit.DrawPanel(r, fill, rim, p, 8f, 1.5f, on ? 10f : 6f, 0f);
            // Piece art fills 84% of the tile. When no art is drawn, the glyph mark is drawn at
            // 60% as the fallback.
            if (!PageLooks.DrawPieceArt(new Rect(r.center.x - r.width * 0.42f, r.center.y - r.height * 0.42f, r.width * 0.84f, r.height * 0.84f), tokenId))
                GlyphKit.Mark(new Rect(r.center.x - r.width * 0.3f, r.center.y - r.height * 0.3f, r.width * 0.6f, r.height * 0.6f),
                    tokenId, accent, true, 0f);
            GUI.matrix = mtx;
        }

        /// <summary>The identity line: an optional badge, the name, and the title chip either
        /// stacked below the name (when the height allows) or beside it on the same line.</summary>
        public static void Draw(Rect r, string name, string titlePieceId, string badgePieceId, Palette P, UiPanel chipPanel = null)
        {
            Styles();
            float S = UIKit.Scale;
            string who = string.IsNullOrEmpty(name) ? "OPERATOR" : name;
            string title = string.IsNullOrEmpty(titlePieceId) ? "" : PageLooks.NameOf(titlePieceId);
            // The badge needs a non-empty glyph even when piece art exists, because the glyph is
            // the fallback.
            bool hasBadge = !string.IsNullOrEmpty(badgePieceId) && PageLooks.GlyphOf(badgePieceId).Length > 0;
            float nameH = UIKit.LineH(_name);
            float chipH = TitleChipHeight();
            // Two bands only where both fit; otherwise the chip shares the name's line.
            bool stacked = title.Length > 0 && r.height >= nameH + chipH + 2f * S;
            // For example, with height 40, nameH 20, chipH 16 and S = 1, 40 ≥ 38 stacks the chip,
            // and the name starts 1 pixel below r.y so both bands are centered together.
            float nameY = stacked ? r.y + (r.height - nameH - chipH - 2f * S) / 2f : r.y + (r.height - nameH) / 2f;
            float x = r.x;
            if (hasBadge)
            {
                // The badge is slightly taller than the name row but capped at 20·S, and it is
                // centered on the name row.
                float bd = Mathf.Min(nameH * 1.05f, 20f * S);
                // The badge as art when available; the glyph is the backstop.
                Rect shield = new Rect(x, nameY + (nameH - bd) / 2f, bd, bd);
                if (!PageLooks.DrawPieceArt(shield, badgePieceId))
                    UIKit.Glyph(shield, PageLooks.GlyphOf(badgePieceId), PageLooks.ColOf(badgePieceId, P.Green), 10f);
                x += bd + 5f * S;
            }
            _name.normal.textColor = P.Scene;
            float nameRoom = r.xMax - x;
            if (!stacked && title.Length > 0)
                nameRoom = Mathf.Max(nameRoom * 0.45f, nameRoom - TitleChipWidth(title) - 6f * S);
            float nameW = Mathf.Min(nameRoom, UIKit.WidthRaw(who, _name));
            UIKit.FitRaw(new Rect(x, nameY, Mathf.Max(8f * S, nameW), nameH), who, _name, 0.62f);
            if (title.Length == 0) return;
            if (stacked)
            {
                float tw = Mathf.Min(r.xMax - r.x, TitleChipWidth(title));
                TitleChip(UiLayout.Place(chipPanel, new Rect(r.x, nameY + nameH + 2f * S, tw, chipH), UiAnchor.TopLeft), title, chipPanel);
            }
            else
            {
                float tx = x + nameW + 6f * S, cw = UIKit.Scale;
                float tw = Mathf.Min(r.xMax - tx, TitleChipWidth(title));
                // An inline chip is drawn only when more than 24·Scale of width is left for it.
                // Otherwise it is omitted.
                if (tw > 24f * cw)
                    TitleChip(UiLayout.Place(chipPanel, new Rect(tx, nameY + (nameH - chipH) / 2f, tw, chipH), UiAnchor.TopLeft), title, chipPanel);
            }
        }

        /// <summary>
        /// The chip is the chip font's line height plus 4·Scale of padding above and below.
        /// </summary>
        public static float TitleChipHeight() { Styles(); return UIKit.LineH(_chip) + 8f * UIKit.Scale; }
        /// <summary>
        /// The 21·Scale of padding covers the 9·Scale text inset on each side that TitleChip
        /// applies.
        /// </summary>
        public static float TitleChipWidth(string text) { Styles(); return UIKit.Width(text ?? "", _chip) + 21f * UIKit.Scale; }
        public static void TitleChip(Rect r, string text, UiPanel p = null)
        {
            Styles();
            // Gold panel with a soft radial glow behind the word.
            if (Event.current.type == EventType.Repaint)
            {
                UIKit.DrawPanel(r, new Color(GOLD.r, GOLD.g, GOLD.b, 0.08f), new Color(GOLD.r, GOLD.g, GOLD.b, 0.5f), p, 6f, 1.5f, 0f, 0f);
                Color o = GUI.color;
                // The glow alpha is multiplied by the current GUI.color alpha, so an enclosing
                // fade also fades the glow.
                GUI.color = new Color(GOLD.r, GOLD.g, GOLD.b, 0.16f * o.a);
                GUI.DrawTexture(new Rect(r.x + r.width * 0.08f, r.y, r.width * 0.84f, r.height), NavRadial.Soft());
                GUI.color = o;
            }
            UIKit.Fit(new Rect(r.x + 9f * UIKit.Scale, r.y, r.width - 18f * UIKit.Scale, r.height), text, _chip, 0.62f);
        }
        public static void ShelfLabel(Rect r, Palette P)
        {
            Styles();
            // The text color is set on every call because the style object is shared and the
            // palette may differ between calls.
            _label.normal.textColor = P.Dim;
            UIKit.Label(r, "T O K E N   S H E L F", _label);
        }

        public static float LabelH { get { Styles(); return UIKit.LineH(_label); } }
    }
}

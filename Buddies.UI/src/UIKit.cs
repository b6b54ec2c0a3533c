/*
 * Draws the pieces of a Unity immediate-mode GUI and caches everything it builds for them: rounded
 * panels, discs, gradients, grid cells, vector icons, pixel-art icons, the shared text and button
 * styles, and text measurements. The public draw calls (DrawPanel, BitsChip, IconButton, Fit and
 * others) look their textures up in per-kind dictionaries keyed on packed colours and quantised
 * sizes, build a texture on a miss, and draw it as a 9-slice or a plain texture. The style
 * properties call Build, which rebuilds every style when Scale times TextScale changes. The button
 * styles hold panel textures, so panel eviction skips any texture a style still uses. Text goes
 * through Txt.Say and Txt.Note before it is drawn, except in the Raw variants, and widths and
 * heights are memoised against the style object and its font size. Flush destroys the generated
 * textures and resets the caches, so the next read of a style rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Buddies.UI.Kit;
using UnityEngine;
namespace Buddies.UI
{
    /// <summary>
    /// Every cache lives in static fields shared by all callers. Nothing is kept per window or per
    /// camera, so a texture built for one screen is reused by every other screen that asks with the
    /// same key.
    /// </summary>
    public static class UIKit
    {
        /// <summary>
        /// Flush destroys every texture held here and then clears the map.
        /// </summary>
        static readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Together with _fontTried, this makes the resource load happen once. A missing font
        /// leaves _font null, and that null is returned from then on without another load.
        /// </summary>
        static Font _font;
        static bool _fontTried;
        /// <summary>
        /// Built together by Build. _btn also serves as the built marker: while it is null, Build
        /// runs in full even when the scale matches.
        /// </summary>
        static GUIStyle _btn, _btnPri, _btnDanger, _chip, _h1, _h2, _body, _dim, _small, _mono, _tab, _tabOn, _tf;
        /// <summary>
        /// The Scale × TextScale the styles were last built for. A value of -1 never matches a real
        /// scale, so the first read, and any read after Flush or SetTextScale, rebuilds the styles.
        /// </summary>
        static float _builtFor = -1f;
        /// <summary>
        /// Keyed by PanelOf on packed colours plus quantised geometry. Each entry holds the texture
        /// and, once DrawPanel has used it, a 9-slice style that wraps it.
        /// </summary>
        static readonly Dictionary<TKey, PanelEntry> _panels = new Dictionary<TKey, PanelEntry>();
        /// <summary>
        /// Discs are keyed on fill, ring colour and ring fraction × 1000. The whole map is dropped
        /// once it holds more than 256 entries.
        /// </summary>
        static readonly Dictionary<TKey, Texture2D> _discs = new Dictionary<TKey, Texture2D>();
        /// <summary>
        /// Vector icons at density 1, keyed by name. An unknown name is stored under that name even
        /// though it renders the fallback shape.
        /// </summary>
        static readonly Dictionary<string, Texture2D> _icons = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Pixel-art glyphs at density 1, keyed by name. Unknown names are cached under their own
        /// name with the fallback glyph.
        /// </summary>
        static readonly Dictionary<string, Texture2D> _pixIcons = new Dictionary<string, Texture2D>();
        // Double-density caches; own dictionaries because the sizes differ.
        static readonly Dictionary<string, Texture2D> _icons2 = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Texture2D> _pixIcons2 = new Dictionary<string, Texture2D>();
        /// <summary>
        /// A value of 2 or more selects the double-density caches and textures (128 px vector
        /// icons, 130 px pixel icons). Any other value renders at density 1. It is read on every
        /// Icon and PixIcon call, so changing it switches caches at once.
        /// </summary>
        public static int IconDensity = 1;
        /// <summary>
        /// 1x1 colour textures keyed on the packed RGBA, widened to a long without sign extension.
        /// </summary>
        static readonly Dictionary<long, Texture2D> _solids = new Dictionary<long, Texture2D>();
        /// <summary>
        /// Gradients keyed on both packed colours: top in the high 32 bits, bottom in the low 32.
        /// </summary>
        static readonly Dictionary<long, Texture2D> _vgrads = new Dictionary<long, Texture2D>();
        /// <summary>
        /// Grid cells keyed on the size in the high 32 bits and the palette grid colour in the low
        /// 32. A palette change therefore builds a fresh cell instead of reusing the old one.
        /// </summary>
        static readonly Dictionary<long, Texture2D> _grids = new Dictionary<long, Texture2D>();
        // Panel-texture cache bound. Past the cap the newest panels cycle through a ring of PANEL_RING slots.
        const int PANEL_CAP = 512;
        /// <summary>
        /// Keys of the panels added after the cache reached PANEL_CAP, in order of insertion.
        /// _panelRingN counts the filled slots, from 0 to 64, and _panelRingAt is the next slot to
        /// record into.
        /// </summary>
        const int PANEL_RING = 64;
        static readonly TKey[] _panelRing = new TKey[PANEL_RING];
        static int _panelRingN, _panelRingAt;
        /// <summary>
        /// Set on the first overflow so the warning is logged once. Flush does not reset it.
        /// </summary>
        static bool _panelWarned;
        // Rarity frame textures, loaded on first use.
        static readonly Texture2D[] _frames = new Texture2D[8];

        /// <summary>
        /// A density multiplier for design sizes. On Android it is dpi/160, and it falls back to 2
        /// when the reported dpi is zero, negative or NaN; the negated comparison is the part that
        /// catches NaN. Elsewhere it follows the longer screen side: 2520 px gives 2.62, 1920x1080
        /// gives 1920/2520 × 2.62 ≈ 2.0, and anything under about 577 px clamps to 0.6.
        /// </summary>
        public static float Scale
        {
            get
            {
                if (Application.platform == RuntimePlatform.Android)
                {
                    if (!(Screen.dpi > 0f)) return 2f;
                    return Screen.dpi / 160f;
                }
                return Mathf.Max(0.6f, Mathf.Max(Screen.width, Screen.height) / 2520f * 2.62f);
            }
        }

        /// <summary>
        /// Read through to ArchiveTheme.P on every access. Textures and styles take their colours
        /// from it at the moment they are built.
        /// </summary>
        public static Palette P => ArchiveTheme.P;
        // ---- atlases ----
        public static Font Font
        {
            // The load is tried on the first read only. If it finds nothing, every later read
            // returns null, and Build leaves the skin's default font in place.
            get
            {
                if (!_fontTried)
                {
                    _fontTried = true;
                    _font = Resources.Load<Font>("PixelifySans");
                }
                return _font;
            }
        }
        /// <summary>
        /// Destroys the generated textures and clears the measurement and style caches. Resetting
        /// _builtFor and _bitsSt makes the next style read rebuild, and that rebuild also recreates
        /// the button panel textures destroyed here, because Build asks Panel for them again.
        /// </summary>
        public static void Flush()
        {
            foreach (var t in _tex.Values) if (t != null) UnityEngine.Object.Destroy(t);
            _tex.Clear();
            // Panel values are entries that wrap the texture, so they are destroyed here rather
            // than through DestroyAll.
            foreach (var e in _panels.Values) if (e.T != null) UnityEngine.Object.Destroy(e.T);
            _panels.Clear();
            DestroyAll(_discs);
            DestroyAll(_icons);
            DestroyAll(_pixIcons);
            DestroyAll(_icons2);
            DestroyAll(_pixIcons2);
            DestroyAll(_solids);
            DestroyAll(_vgrads);
            DestroyAll(_grids);
            // The coloured copies and fit clones hold no generated textures (CopyInto clears their
            // backgrounds), so they are only cleared.
            _colored.Clear();
            _fits.Clear();
            _fitBtns.Clear();
            _widths.Clear();
            _heights.Clear();
            _builtFor = -1f;
            _bitsSt = null;
            _bitsFor = -1f;
            // Flushes the chip skin cache as well, so skinned chips are rebaked at the new scale
            // or palette.
            ChipKit.Flush();
        }


        // Signed distance of a point to a rounded rect centred at the origin.
        static float SdRoundRect(Vector2 p, Vector2 half, float r)
        {
            // Folding into one quadrant with Abs gives a distance that is negative inside and
            // positive outside. With half (28, 28), r 24 and p at the centre: q = (-4, -4), the
            // outer term is 0, the inner term is -4, so the result is -4 - 24 = -28, which is 28
            // px inside the edge.
            var q = new Vector2(Mathf.Abs(p.x) - half.x + r, Mathf.Abs(p.y) - half.y + r);
            return new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude
                 + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - r;
        }
        // The packed-RGBA key for the caches, kept in one place.
        static int Rgba(Color c)
        {
            // Converting to Color32 rounds each channel to a byte. Red goes into the top byte, so
            // a red of 128 or more makes the int negative; that does not matter for a key.
            Color32 c32 = c;
            return (c32.r << 24) | (c32.g << 16) | (c32.b << 8) | c32.a;
        }

        /// <summary>
        /// The low half goes through uint so that b's sign bit does not spread across the top 32
        /// bits. A plain int would sign-extend, OR ones over a's half, and collide different pairs
        /// whenever b's red is 128 or more.
        /// </summary>
        static long Rgba2(Color a, Color b) { return ((long)Rgba(a) << 32) | (uint)Rgba(b); }

        // Destroy as we clear, so a dropped cache strands no textures.
        static void DestroyAll<K>(Dictionary<K, Texture2D> d)
        {
            // A Unity object that is already destroyed compares equal to null, so those entries
            // are skipped rather than destroyed twice.
            foreach (var t in d.Values) if (t != null) UnityEngine.Object.Destroy(t);
            d.Clear();
        }

        /// <summary>
        /// Keys a panel on fill, border and glow colour, plus two packed geometry ints. D holds
        /// border × 10 in its low 12 bits and the radius from bit 12 up. E holds outline × 10 in
        /// bits 0–9, lip × 10 in bits 10–19, glow from bit 20, and bit 30 when an explicit glow
        /// colour was given, so that a glow colour packing to 0 differs from no glow colour.
        /// Example: border 5 px, radius 24 px gives D = 50 | 24&lt;&lt;12.
        /// </summary>
        static PanelEntry PanelOf(Color fill, Color border, float borderPx, float radiusPx, float outlinePx, float lipPx, float glowPx, Color? glowCol)
        {
            var key = new TKey(Rgba(fill), Rgba(border), glowCol.HasValue ? Rgba(glowCol.Value) : 0,
                Mathf.RoundToInt(borderPx * MIN_DP) | (Mathf.RoundToInt(radiusPx) << 12),
                Mathf.RoundToInt(outlinePx * MIN_DP) | (Mathf.RoundToInt(lipPx * MIN_DP) << 10) | (Mathf.RoundToInt(glowPx) << 20) | (glowCol.HasValue ? 1 << 30 : 0));
            // A destroyed texture compares equal to null, so an entry that Flush or eviction
            // destroyed is rebuilt under the same key.
            if (_panels.TryGetValue(key, out var cached) && cached.T != null) return cached;
            cached = new PanelEntry { T = BuildPanel(fill, border, borderPx, radiusPx, outlinePx, lipPx, glowPx, glowCol) };
            // The check comes before the insert. The first panel beyond 512 entries is therefore
            // already recorded in the ring. Rebuilding a dead entry while the map is full also
            // records its key again.
            if (_panels.Count >= PANEL_CAP) PanelOverflow(key);
            _panels[key] = cached;
            return cached;
        }

        /// <summary>
        /// Records key in the ring. The first 64 overflow keys fill empty slots without evicting
        /// anything, so the map can reach 576 entries. From the 65th key onward, each insert first
        /// evicts whichever key sits in the slot being reused, so the map stops growing except
        /// where a style still holds the old texture.
        /// </summary>
        static void PanelOverflow(TKey key)
        {
            if (!_panelWarned)
            {
                _panelWarned = true;
                Debug.LogWarning("[UI] the panel cache passed " + PANEL_CAP
                    + " textures -- a panel colour that animates (BD-280: move only GUI.color); the newest now cycle through " + PANEL_RING);
            }
            if (_panelRingN == PANEL_RING)
            {
                // The ring is full: destroy and forget the panel in the slot being reused, unless a
                // cached style still draws it, in which case it stays cached.
                if (_panels.TryGetValue(_panelRing[_panelRingAt], out var old) && !StyleUses(old.T))
                {
                    if (old.T != null) UnityEngine.Object.Destroy(old.T);
                    _panels.Remove(_panelRing[_panelRingAt]);
                }
            }
            else _panelRingN++;
            // Once the ring is full, the slot is overwritten even if its old panel stayed cached
            // because a style uses it. That panel is then no longer tracked for eviction.
            _panelRing[_panelRingAt] = key;
            // Wraps round after slot 63: (63 + 1) % 64 = 0.
            _panelRingAt = (_panelRingAt + 1) % PANEL_RING;
        }

        /// <summary>
        /// Looks only at normal and active backgrounds. Build gives each button style its up panel
        /// in normal and its down panel in active, and the text field its only panel in normal, so
        /// these two states cover every panel a built style holds.
        /// </summary>
        static bool StyleUses(Texture2D t)
        {
            if (t == null) return false;
            foreach (var st in new[] { _btn, _btnPri, _btnDanger, _tab, _tabOn, _chip })
                if (st != null && (st.normal.background == t || st.active.background == t)) return true;
            return _tf != null && _tf.normal.background == t;
        }

        // A panel texture: fill + border + outline + bottom lip (+ optional glow), rounded corners.
        public static Texture2D Panel(Color fill, Color border, float borderPx, float radiusPx,
                                      float outlinePx, float lipPx, float glowPx = 0f, Color? glowCol = null)
        {
            // Callers get the bare texture. DrawPanel uses the entry instead, so that it can reuse
            // the style attached to it.
            return PanelOf(fill, border, borderPx, radiusPx, outlinePx, lipPx, glowPx, glowCol).T;
        }

        /// <summary>
        /// Renders the shape with signed distances, pixel by pixel. Example: radius 24, border 5,
        /// outline 3, lip 6, no glow gives pad = ceil(0 + 3 + 2) = 5 and core = ceil(48 + 8) = 56,
        /// so the texture is 66 wide and 66 + 6 = 72 high.
        /// </summary>
        static Texture2D BuildPanel(Color fill, Color border, float borderPx, float radiusPx,
                                    float outlinePx, float lipPx, float glowPx, Color? glowCol)
        {
            int pad = Mathf.CeilToInt(glowPx + outlinePx + 2f);
            int core = Mathf.CeilToInt(radiusPx * 2f + 8f);
            int w = core + pad * 2;
            int h = core + pad * 2 + Mathf.CeilToInt(lipPx);
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "ui-panel" };
            var px = new Color[w * h];
            var half = new Vector2(core / 2f, core / 2f);
            // Texture rows run bottom-up, so the body centre sits pad + core/2 below the top row.
            // In the example that is (33, 72 - 5 - 28 = 39), which leaves the extra lipPx rows
            // underneath it.
            var cLip = new Vector2(w / 2f, h - pad - core / 2f);
            // With no explicit glow colour, the glow takes the border colour.
            var gl = glowCol ?? border;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Samples at pixel centres so that edges anti-alias symmetrically.
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    float d = SdRoundRect(p - cLip, half, radiusPx);
                    // The same rounded rect moved lipPx down. It is drawn as a dark shadow, so it
                    // shows only where it sticks out below the body.
                    float dLip = SdRoundRect(p - (cLip - new Vector2(0f, lipPx)), half, radiusPx);
                    Color col = new Color(0, 0, 0, 0);
                    // glow first, under everything
                    if (glowPx > 0f && d > 0f)
                    {
                        // The glow fades quadratically outward from the edge and is capped at 55 %
                        // of the glow colour's alpha. At half the glow width, g = 0.5 and alpha =
                        // a × 0.25 × 0.55.
                        float g = Mathf.Clamp01(1f - d / glowPx);
                        col = new Color(gl.r, gl.g, gl.b, gl.a * g * g * 0.55f);
                    }
                    // bottom lip: one solid dark shade, source-over
                    if (lipPx > 0f)
                    {
                        // 0.5 - d gives a one-pixel anti-aliased edge: full inside, half exactly
                        // on the edge, and zero half a pixel outside.
                        float lip = Mathf.Clamp01(0.5f - dLip);
                        col = Over(col, new Color(0f, 0f, 0f, lip * 0.35f));
                    }
                    // Three nested coverages, each with the same one-pixel ramp. The outline layer
                    // is the band between d = 0 and d = outlinePx, the border layer is the band
                    // between d = -borderPx and 0, and the fill is everything inside that. For
                    // example, with border 5, a pixel at d = -2 has outer 1 and inner 0, so it is
                    // pure border colour.
                    float outer = Mathf.Clamp01(0.5f - d);               // body + border
                    float inner = Mathf.Clamp01(0.5f - (d + borderPx));  // body only
                    float edge  = Mathf.Clamp01(0.5f - (d - outlinePx)); // body + border + outline
                    // The outline colour always comes from the palette, not from the parameters.
                    // It is composited first so that the border and fill cover it.
                    col = Over(col, new Color(P.Outline.r, P.Outline.g, P.Outline.b, edge * (1f - outer)));
                    col = Over(col, new Color(border.r, border.g, border.b, outer * (1f - inner) * border.a));
                    col = Over(col, new Color(fill.r, fill.g, fill.b, inner * fill.a));
                    px[y * w + x] = col;
                }
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Straight-alpha source-over compositing. Colours are weighted by their alphas, then
        /// divided by the result alpha. When the result is nearly transparent, transparent black is
        /// returned, which avoids dividing by about zero.
        /// </summary>
        static Color Over(Color dst, Color src)
        {
            float a = src.a + dst.a * (1f - src.a);
            if (a < 1e-5f) return new Color(0, 0, 0, 0);
            var c = (src * src.a + dst * dst.a * (1f - src.a)) / a;
            c.a = a;
            return c;
        }

        // 9-slice insets for a panel texture (border + lip).
        public static RectOffset SliceOf(Texture2D t)
        {
            // Keeps all but the middle few texels as fixed corners and edges. For a 66×72 panel,
            // left and right are 31 and top and bottom are 34, which leaves a band 4 texels wide
            // and 4 high to stretch. The lower inset includes the lip rows, so the lip stays
            // unscaled at the bottom.
            int s = Mathf.Max(2, t.width / 2 - 2);
            return new RectOffset(s, s, t.height / 2 - 2, t.height / 2 - 2);
        }

        // Grid cell, tiled as a background: a strong first row/column and faint quarter lines.
        public static Texture2D GridCell(int size)
        {
            // The palette grid colour is part of the key, so a theme change builds a new cell
            // instead of reusing the old one.
            long key = ((long)size << 32) | (uint)Rgba(P.Grid);
            if (_grids.TryGetValue(key, out var g) && g != null) return g;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point, name = "ui-grid" };
            var px = new Color[size * size];
            var grid = P.Grid;
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                // With size 32, column 0 and row 0 draw at 0.55 alpha and every 8th column and row
                // at 0.14. Under Repeat wrap these become strong lines at each cell boundary with
                // three faint lines between them.
                float a = (x == 0 || y == 0) ? 0.55f : ((x % (size / 4) == 0 || y % (size / 4) == 0) ? 0.14f : 0f);
                px[y * size + x] = new Color(grid.r, grid.g, grid.b, a);
            }
            t.SetPixels(px);
            t.Apply();
            _grids[key] = g = t;
            return g;
        }

        // Flat 1x1 colour, memoised; the cache is dropped once it passes PANEL_CAP.
        public static Texture2D Solid(Color c)
        {
            // Widened through uint so that the key is never negative and matches nothing in the
            // high half.
            long key = (uint)Rgba(c);
            if (_solids.TryGetValue(key, out Texture2D t) && t != null) return t;
            // Past the cap the whole cache, textures included, is destroyed before the new colour
            // is added.
            if (_solids.Count > PANEL_CAP) DestroyAll(_solids);
            t = new Texture2D(1, 1) { name = "ui-solid" };
            t.SetPixel(0, 0, c);
            t.Apply();
            _solids[key] = t;
            return t;
        }

        // Top-to-bottom gradient, 1 x PANEL_RING, clamped and memoised.
        public static Texture2D VGradient(Color top, Color bottom)
        {
            // Both colours go into the key, so swapping top and bottom gives a different entry.
            long key = Rgba2(top, bottom);
            if (_vgrads.TryGetValue(key, out Texture2D t) && t != null) return t;
            if (_vgrads.Count > 256) DestroyAll(_vgrads);
            t = new Texture2D(1, PANEL_RING, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "ui-vgrad" };
            // Row 0 is the bottom of a texture, so it takes the bottom colour and row 63 takes the
            // top colour: y / 63 runs from 0 to 1.
            for (int y = 0; y < PANEL_RING; y++) t.SetPixel(0, y, Color.Lerp(bottom, top, y / (float)(PANEL_RING - 1)));
            t.Apply();
            _vgrads[key] = t;
            return t;
        }

        // Full-screen backdrop, drawn immediately unless a BackdropView is active.
        // An optional hole is left undrawn.
        public static void Backdrop(Rect? hole = null)
        {
            // Only repaint events draw. Layout and input passes return without doing anything.
            if (Event.current.type != EventType.Repaint) return;
            // When an enabled BackdropView exists, this call draws nothing.
            if (BackdropView.Active != null && BackdropView.Active.isActiveAndEnabled) return;
            var full = new Rect(0, 0, Screen.width, Screen.height);
            // With a hole, four strips surround it. On a 1000×800 screen with hole (100, 200, 300,
            // 400) they are top (0, 0, 1000, 200), bottom (0, 600, 1000, 200), left (0, 200, 100,
            // 400) and right (400, 200, 600, 400). The top and bottom strips span the full width,
            // so the side strips only fill the hole's rows.
            if (hole == null) { BackdropPart(full, full); return; }
            var h = hole.Value;
            BackdropPart(new Rect(0, 0, full.width, h.y), full);
            BackdropPart(new Rect(0, h.yMax, full.width, full.height - h.yMax), full);
            BackdropPart(new Rect(0, h.y, h.x, h.height), full);
            BackdropPart(new Rect(h.xMax, h.y, full.width - h.xMax, h.height), full);
        }

        /// <summary>
        /// A hole that touches a screen edge leaves a strip of zero or negative size, which is
        /// skipped here.
        /// </summary>
        static void BackdropPart(Rect r, Rect full)
        {
            if (r.width <= 0 || r.height <= 0) return;
            BackdropView.DrawImmediate(r);
        }

        // A texture panel: body + outline + lip + optional glow as a 9-slice.
        public static void DrawPanel(Rect r, Color fill, Color border, float radius = 12f, float borderPx = 2.5f, float glow = 0f, float lip = 3f)
        {
            // Non-repaint events return early, so calling this inside event handling is harmless.
            if (Event.current.type != EventType.Repaint) return;
            float s = Scale;
            // Design values are multiplied by Scale before keying. A different scale therefore
            // gives a different texture instead of a stretched one. The outline is fixed at 1.5
            // design px, and the glow colour is left null so that it follows the border.
            var t = PanelOf(fill, border, borderPx * s, radius * s, 1.5f * s, lip * s, glow * s, null);
            // The 9-slice style is made once per cached texture and kept on the entry. It
            // disappears together with the entry when the panel is evicted or flushed.
            if (t.St == null)
            {
                t.St = new GUIStyle { border = SliceOf(t.T) };
                t.St.normal.background = t.T;
            }
            // Uses the same padding formula as BuildPanel, so the body's outer edge lands exactly
            // on r, while glow and outline spill outside r and the lip adds lip × s below it.
            int pad = Mathf.CeilToInt(glow * s + 1.5f * s + 2f);
            t.St.Draw(new Rect(r.x - pad, r.y - pad, r.width + pad * 2, r.height + pad * 2 + lip * s), false, false, false, false);
        }

        // Same, with the look taken from a layout panel when a layout is active.
        public static void DrawPanel(Rect r, Color fill, Color border, UiPanel p, float radius = 12f, float borderPx = 2.5f, float glow = 0f, float lip = 3f)
        {
            // While a layout is active, Look may rewrite the look parameters through ref. A false
            // return means this panel is not drawn at all.
            if (p != null && UiLayout.Active && !UiLayout.Look(p, ref fill, ref border, ref radius, ref borderPx, ref glow, ref lip)) return;
            DrawPanel(r, fill, border, radius, borderPx, glow, lip);
        }

        // A panel whose top fadeH px fade in from transparent, drawn as clipped strips.
        public static void DrawPanelFadeTop(Rect r, Color fill, Color border, UiPanel p, float fadeH,
                                            float radius = 12f, float borderPx = 2.5f, float glow = 0f, float lip = 3f)
        {
            // The rounded look comes from drawing the whole panel repeatedly, each time clipped by
            // a group to one horizontal strip, rather than from a special texture.
            if (Event.current.type != EventType.Repaint) return;
            if (p != null && UiLayout.Active && !UiLayout.Look(p, ref fill, ref border, ref radius, ref borderPx, ref glow, ref lip)) return;
            // The fade covers at most the top half. A fade of zero or less draws a normal panel.
            fadeH = Mathf.Clamp(fadeH, 0f, r.height * 0.5f);
            if (fadeH <= 0f) { DrawPanel(r, fill, border, radius, borderPx, glow, lip); return; }
            float s = Scale;
            // A horizontal margin wide enough for glow, outline, lip and 4 px of slack, so that
            // clipping never trims the panel's own decorations.
            float glowPx = glow * s + 1.5f * s + lip * s + 4f;
            int seam = Mathf.RoundToInt(r.y + fadeH);
            int topEdge = Mathf.FloorToInt(r.y - glowPx);
            // Below the seam, the panel is drawn once at full opacity. Inside a group the
            // coordinates restart at the group's corner, so the panel rect is shifted by glowPx
            // and by r.y - seam.
            GUI.BeginGroup(new Rect(r.x - glowPx, seam, r.width + glowPx * 2, r.yMax + glowPx * 2 - seam));
            DrawPanel(new Rect(glowPx, r.y - seam, r.width, r.height), fill, border, radius, borderPx, glow, lip);
            GUI.EndGroup();
            // About one strip for every 1.5 design px, clamped to between 8 and 40. Example: r.y
            // 100, fade 30, s 2, no glow, lip 3 gives glowPx 13, seam 130, topEdge 87, and
            // round(43/3) = 14 strips.
            int steps = Mathf.Clamp(Mathf.RoundToInt((seam - topEdge) / Mathf.Max(1f, 1.5f * s)), 8, 40);
            var prev = GUI.color;
            for (int i = 0; i < steps; i++)
            {
                // Integer division spreads the 43 rows as 3, 6, 9 and so on. Neighbouring strips
                // share an edge and never overlap, and a strip that rounds to zero height is
                // skipped.
                int y0 = topEdge + (seam - topEdge) * i / steps, y1 = topEdge + (seam - topEdge) * (i + 1) / steps;
                if (y1 <= y0) continue;
                // Smoothstep on each strip's centre. In the example, strip 0 has u ≈ 0.036 and
                // alpha ≈ 0.004, and strip 13 has u ≈ 0.964 and alpha ≈ 0.996. The caller's own
                // GUI alpha is multiplied in, and it is restored after the loop.
                float u = (i + 0.5f) / steps, a = u * u * (3f - 2f * u);
                GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * a);
                GUI.BeginGroup(new Rect(r.x - glowPx, y0, r.width + glowPx * 2, y1 - y0));
                DrawPanel(new Rect(glowPx, r.y - y0, r.width, r.height), fill, border, radius, borderPx, glow, lip);
                GUI.EndGroup();
            }
            GUI.color = prev;
        }

        // Corners + edges from one texture; centre optional so a frame can be a border ring.
        public static void NineSlice(Rect r, Texture2D t, float sl, float st, float sr, float sb, float dl, float dt, float dr, float db, bool skipCenter = false)
        {
            // sl, st, sr and sb are source insets in texels. dl, dt, dr and db are destination
            // insets in screen px, so the corners can be drawn at a different scale from the
            // texture.
            if (Event.current.type != EventType.Repaint || t == null) return;
            float tw = t.width, th = t.height;
            float[] dx = { r.x, r.x + dl, r.xMax - dr, r.xMax };
            float[] dy = { r.y, r.y + dt, r.yMax - db, r.yMax };
            float[] sx = { 0, sl / tw, 1 - sr / tw, 1f };
            // UV y runs from the top (1) down to the bottom (0), so each cell's uv rect starts at
            // the lower coordinate sy[iy + 1] and its height is sy[iy] - sy[iy + 1].
            float[] sy = { 1f, 1 - st / th, sb / th, 0f }; // tex coords are bottom-up
            for (int ix = 0; ix < 3; ix++) for (int iy = 0; iy < 3; iy++)
            {
                var rr = new Rect(dx[ix], dy[iy], dx[ix + 1] - dx[ix], dy[iy + 1] - dy[iy]);
                var uv = new Rect(sx[ix], sy[iy + 1], sx[ix + 1] - sx[ix], sy[iy] - sy[iy + 1]);
                if (skipCenter && ix == 1 && iy == 1) continue;
                // When r is smaller than the two destination insets together, the middle cells get
                // zero or negative size and are skipped.
                if (rr.width > 0 && rr.height > 0) GUI.DrawTextureWithTexCoords(rr, t, uv);
            }
        }

        // Rarity frame for tier 0..7, drawn as a border ring.
        public static void RarityFrame(Rect r, int tier, float cssScale)
        {
            // Out-of-range tiers are clamped to 0 or 7, not rejected.
            tier = Mathf.Clamp(tier, 0, 7);
            // Loaded on first use into one of eight slots. If a resource is missing, the slot
            // stays null, the load is tried again on the next call, and NineSlice draws nothing.
            if (_frames[tier] == null) _frames[tier] = Resources.Load<Texture2D>("frame-f" + tier);
            // Fixed texel insets for the frame art. The screen-space insets are scaled by
            // cssScale, and the centre is skipped so that only the ring is drawn over whatever r
            // contains.
            NineSlice(r, _frames[tier], 99f, 195f, 100f, 165f,
                      31f * cssScale, 71f * cssScale, 31f * cssScale, 60f * cssScale, skipCenter: true);
        }

        // ---- icons ------------------------------------------------------------
        static float Seg(Vector2 p, Vector2 a, Vector2 b)
        {
            // Projects p onto the segment and clamps the parameter to 0..1, so points beyond
            // either end measure to the nearest endpoint.
            var ab = b - a;
            float u = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return (a + ab * u - p).magnitude;
        }

        // Approximate ellipse distance around q with axes rx, ry rotated by ang.
        static float EllD(Vector2 q, float rx, float ry, float ang)
        {
            float ca = Mathf.Cos(ang), sa = Mathf.Sin(ang);
            // Rotates q by -ang into the ellipse's own axes.
            var r = new Vector2(q.x * ca + q.y * sa, -q.x * sa + q.y * ca);
            // The normalised radius minus 1, scaled by the shorter axis. The result is 0 on the
            // ellipse, negative inside, and near a true distance only close to the curve.
            return (new Vector2(r.x / rx, r.y / ry).magnitude - 1f) * Mathf.Min(rx, ry);
        }

        // Anti-aliased icon drawn per pixel from an analytic shape, fill opacity in alpha.
        // All shapes share a 64x64 grid (y measured from the top).
        public static Texture2D Icon(string name)
        {
            // Each density has its own cache, so switching IconDensity never returns a texture of
            // the wrong size.
            int dens = IconDensity >= 2 ? 2 : 1;
            var cache = dens == 2 ? _icons2 : _icons;
            // A null name is never looked up or stored. Each call with null builds a fresh texture
            // of the default shape.
            if (name != null && cache.TryGetValue(name, out var cached) && cached != null) return cached;
            // 64 px at density 1 and 128 px at density 2. At density 2 every grid unit covers two
            // texels.
            int n = PANEL_RING * dens;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "ui-icon-" + name };
            var px = new Color[n * n];
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                // Converts texel coordinates to the 64-unit grid and flips y, because texture rows
                // run bottom-up while the shapes are laid out top-down.
                var p = new Vector2((x + .5f) / dens, (n - y - .5f) / dens);
                // d is the distance to a stroke's centre line, or a signed distance for filled
                // shapes. sw is the stroke width in grid units, and sw 0 means a filled shape with
                // a hard edge.
                float d = 99f, sw = 3.2f;
                switch (name)
                {
                    case "search":
                        d = Mathf.Min(Mathf.Abs((p - new Vector2(27, 27)).magnitude - 15f), Seg(p, new Vector2(38, 38), new Vector2(52, 52)) - 1.5f);
                        break;
                    case "filter":
                        d = Mathf.Min(Seg(p, new Vector2(12, 16), new Vector2(52, 16)), Mathf.Min(Seg(p, new Vector2(12, 16), new Vector2(28, 34)), Seg(p, new Vector2(52, 16), new Vector2(36, 34))));
                        d = Mathf.Min(d, Mathf.Min(Seg(p, new Vector2(28, 34), new Vector2(28, 50)), Seg(p, new Vector2(36, 34), new Vector2(36, 46))));
                        break;
                    case "back":
                        d = Mathf.Abs(new Vector2(p.x - 32f, p.y - 32f).magnitude - 28.5f);
                        d = Mathf.Min(d, Seg(p, new Vector2(38, 14), new Vector2(22, 32)));
                        d = Mathf.Min(d, Seg(p, new Vector2(22, 32), new Vector2(38, 50)));
                        sw = 7f;
                        break;
                    case "play":
                        // A filled triangle given by a test rather than a distance: inside gives
                        // -4, outside gives +4. That saturates the coverage formula to exactly 1
                        // or 0.
                        d = (p.x > 20 && p.x < 48 && Mathf.Abs(p.y - 32) < (48 - p.x) * 0.62f) ? -4 : 4;
                        sw = 0f;
                        break;
                    case "bits":
                        { var q = p - new Vector2(32, 32); float r = Mathf.Abs(q.x) + Mathf.Abs(q.y);
                          // Uses the L1 norm, so the shapes are diamonds: an outline ring at 24
                          // units and a solid inner diamond out to 10.
                          d = Mathf.Min(Mathf.Abs(r - 24f) - 1.2f, r - 10f); sw = 3f; }
                        break;
                    case "spark":
                        { var q = p - new Vector2(32, 32); float ax = Mathf.Abs(q.x), ay = Mathf.Abs(q.y);
                          // A filled four-point star. Each arm's half-width shrinks linearly from
                          // 7 at the centre to 0 at 28 units out.
                          d = Mathf.Min(ay - 7f * Mathf.Clamp01(1f - ax / 28f), ax - 7f * Mathf.Clamp01(1f - ay / 28f)); sw = 0f; }
                        break;
                    case "commit":
                        d = Mathf.Min(Mathf.Min(Seg(p, new Vector2(32, 10), new Vector2(32, 40)), Mathf.Min(Seg(p, new Vector2(20, 29), new Vector2(32, 41)), Seg(p, new Vector2(44, 29), new Vector2(32, 41)))), Seg(p, new Vector2(16, 52), new Vector2(48, 52)));
                        sw = 4.4f;
                        break;
                    case "warn":
                        { float tri = Mathf.Min(Seg(p, new Vector2(32, 9), new Vector2(56, 52)), Mathf.Min(Seg(p, new Vector2(56, 52), new Vector2(8, 52)), Seg(p, new Vector2(8, 52), new Vector2(32, 9))));
                          float bar = Seg(p, new Vector2(32, 24), new Vector2(32, 38));
                          d = Mathf.Min(tri, Mathf.Min(bar, (p - new Vector2(32, 45)).magnitude - 1.2f)); sw = 3.6f; }
                        break;
                    case "check":
                        d = Mathf.Min(Seg(p, new Vector2(14, 34), new Vector2(27, 47)), Seg(p, new Vector2(27, 47), new Vector2(51, 18)));
                        sw = 4.4f;
                        break;
                    case "mic":
                        { var b = p - new Vector2(32, 24); var q = new Vector2(Mathf.Max(Mathf.Abs(b.x) - 0, 0), Mathf.Max(Mathf.Abs(b.y) - 8, 0));
                          float head = q.magnitude - 8f;
                          q = p - new Vector2(32, 30);
                          // The cradle arc of radius 15 counts only where p.y is 30 or more, that
                          // is, on or below its centre on the top-down grid. The +99 removes the
                          // upper half.
                          float band = Mathf.Abs(q.magnitude - 15f) + (p.y < 30 ? 99 : 0);
                          d = Mathf.Min(head, Mathf.Min(band, Mathf.Min(Seg(p, new Vector2(32, 45), new Vector2(32, 54)), Seg(p, new Vector2(22, 54), new Vector2(42, 54)))));
                          sw = 3.2f; }
                        break;
                    case "cam":
                        { var q = p - new Vector2(32, 35);
                          // A box with half sizes 18×11 whose outline is rounded by 4 units, plus
                          // a lens ring of radius 8 and a bar across the top.
                          var b = new Vector2(Mathf.Max(Mathf.Abs(q.x) - 18, 0), Mathf.Max(Mathf.Abs(q.y) - 11, 0));
                          float body = Mathf.Abs(b.magnitude - 4f);
                          q = p - new Vector2(32, 35);
                          d = Mathf.Min(body, Mathf.Min(Mathf.Abs(q.magnitude - 8f), Seg(p, new Vector2(24, 20), new Vector2(40, 20))));
                          sw = 3.2f; }
                        break;
                    case "motion":
                        { var b = p - new Vector2(32, 32); var q = new Vector2(Mathf.Max(Mathf.Abs(b.x) - 8, 0), Mathf.Max(Mathf.Abs(b.y) - 15, 0));
                          float body = q.magnitude - 3f;
                          // Ring arcs of radius 25, kept only within 14 units of the centre row,
                          // so they appear as brackets on the left and right of the capsule.
                          float ring = Mathf.Min(Mathf.Abs(b.magnitude - 25f) + (Mathf.Abs(b.y) > 14 ? 99 : 0), 99f);
                          d = Mathf.Min(Mathf.Abs(body), ring);
                          sw = 3.2f; }
                        break;
                    case "haptic":
                        { var b = p - new Vector2(32, 32); var q = new Vector2(Mathf.Max(Mathf.Abs(b.x) - 8, 0), Mathf.Max(Mathf.Abs(b.y) - 15, 0));
                          // A capsule outline with two short strokes on each side.
                          d = Mathf.Min(Mathf.Abs(q.magnitude - 3f), Mathf.Min(Mathf.Min(
                              Seg(p, new Vector2(10, 24), new Vector2(14, 40)), Seg(p, new Vector2(54, 24), new Vector2(50, 40))),
                              Mathf.Min(Seg(p, new Vector2(4, 28), new Vector2(6, 36)), Seg(p, new Vector2(60, 28), new Vector2(58, 36)))));
                          sw = 3f; }
                        break;
                    case "sun":
                        { var b = p - new Vector2(32, 32); float core = b.magnitude - 9f, rays = 99f;
                          // Eight rays, one every 45°, each running from radius 16 to 24 around a
                          // filled disc of radius 9.
                          for (int i = 0; i < 8; i++)
                          {
                              float a = i * Mathf.PI / 4f; var c = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                              rays = Mathf.Min(rays, Seg(p, new Vector2(32, 32) + c * 16, new Vector2(32, 32) + c * 24) - .3f);
                          }
                          d = Mathf.Min(core, rays); sw = 3f; }
                        break;
                    case "music": case "music-off":
                        { // two tilted note heads, two stems and a beam
                          // Two ellipses tilted by -0.38 rad. The +1.7 on their minimum fills them
                          // beyond the outline.
                          float head1 = EllD(p - new Vector2(21, 47), 8f, 5.6f, -.38f);
                          float head2 = EllD(p - new Vector2(45, 41), 8f, 5.6f, -.38f);
                          float head = Mathf.Min(head1, head2) + 1.7f;
                          float stems = Mathf.Min(Seg(p, new Vector2(28, 45), new Vector2(28, 14)), Seg(p, new Vector2(52, 39), new Vector2(52, 8)));
                          float repeat = Seg(p, new Vector2(28, 15.5f), new Vector2(52, 9.5f)) - 2f;
                          d = Mathf.Min(head, Mathf.Min(stems, repeat));
                          // The off variant is the same note with a diagonal slash from corner to
                          // corner.
                          if (name == "music-off") d = Mathf.Min(d, Seg(p, new Vector2(9, 9), new Vector2(55, 55)));
                          sw = 3.4f; }
                        break;
                    case "gear":
                        { var b = p - new Vector2(32, 32); float a = Mathf.Atan2(b.y, b.x), rr = b.magnitude;
                          // cos(8a) gives eight teeth. For example, a = 0 gives teeth 1 and an
                          // outer radius of 23, while a = π/8 gives cos = -1, teeth 0 and an outer
                          // radius of 17. The inner hole is radius 8.5.
                          float teeth = Mathf.Clamp01((Mathf.Cos(a * 8f) - .25f) * 2.2f);
                          float band = 17f + 6f * teeth;
                          d = Mathf.Max(rr - band, 8.5f - rr); sw = 0.5f; }
                        break;
                    case "scan":
                    default:
                        { var q = p - new Vector2(32, 36); d = 99f;
                          for (int i = 0; i < 5; i++)
                          {
                              float cr = 5f + i * 5f, a = Mathf.Atan2(q.y, q.x);
                              bool corner = (i % 2 == 0) ? a > 0.9f && a < 2.2f : a > -1.2f && a < -0.3f;
                              if (!corner) d = Mathf.Min(d, Mathf.Abs((new Vector2(q.x, q.y * .9f)).magnitude - cr));
                          }
                          sw = 2.2f; }
                        break;
                }
                // Coverage ramps across one texel at either density. At density 1 it is full up to
                // d = sw/2 - 0.25 and zero from sw/2 + 0.75. At density 2 it runs from sw/2 to
                // sw/2 + 0.5 grid units. For sw 3.2 at density 1, d = 0 gives 1 and d = 2.35 gives
                // 0.
                float v = dens == 1 ? Mathf.Clamp01(sw * .5f + .75f - d) : Mathf.Clamp01((sw * .5f + .25f - d) * dens + .5f);
                // The icon is white with its coverage in alpha, so GUI.color tints it at draw
                // time.
                px[y * n + x] = new Color(1, 1, 1, v);
            }
            t.SetPixels(px);
            t.Apply();
            if (name != null) cache[name] = t;
            return t;
        }

        // Cubic-bezier easing: solves x(t) = u with up to 8 Newton steps, returns y(t).
        public static float Bezier(float x1, float y1, float x2, float y2, float u)
        {
            // Both ends return early. That skips the solver at the endpoints and clamps input
            // outside 0..1.
            if (u <= 0f) return 0f;
            if (u >= 1f) return 1f;
            // Starts at t = u, which is exact when x(t) is linear, that is, when x1 = 1/3 and x2 =
            // 2/3.
            float t = u;
            for (int i = 0; i < 8; i++)
            {
                float mt = 1f - t;
                // f is x(t) - u for the cubic with end points (0, 0) and (1, 1), and fp is its
                // derivative. With x1 = 0 and x2 = 1, x(t) = 3t² - 2t³, so u = 0.5 gives t = 0.5
                // and f = 0 at once.
                float f = 3f * mt * mt * t * x1 + 3f * mt * t * t * x2 + t * t * t - u;
                float fp = 3f * mt * mt * x1 + 6f * mt * t * (x2 - x1) + 3f * t * t * (1f - x2);
                // A nearly flat slope would make the Newton step blow up, so the loop stops with
                // the current t.
                if (Mathf.Abs(fp) < 1e-5f) break;
                // Clamping keeps t inside the curve's parameter range even when a step overshoots.
                t = Mathf.Clamp01(t - f / fp);
            }
            float m = 1f - t;
            return 3f * m * m * t * y1 + 3f * m * t * t * y2 + t * t * t;
        }

        // A round token: fill, ring and a dark outline ramp outside the nominal radius.
        public static Texture2D Disc(Color fill, Color ring, float ringFrac = .09f)
        {
            // The ring fraction is keyed in thousandths: the default 0.09 becomes 90, so fractions
            // closer together than that share one texture.
            var key = new TKey(Rgba(fill), Rgba(ring), Mathf.RoundToInt(ringFrac * 1000), 0, 0);
            if (_discs.TryGetValue(key, out var cached) && cached != null) return cached;
            // Past 256 discs, the whole cache is destroyed and cleared before the new one is
            // built.
            if (_discs.Count > 256) DestroyAll(_discs);
            // The nominal radius is 62 in a 128 texture. That leaves 2 texels around the disc for
            // the outline ramp, which reaches zero at a distance of 64.7.
            const float cap = 62f, ramp = 2.2f;
            float bandW = cap * ringFrac;
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "ui-disc" };
            var px = new Color[128 * 128];
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                float d = new Vector2(x + 0.5f - 64f, y + 0.5f - 64f).magnitude;
                // With the defaults, the fill covers up to about 56.4, the ring runs from there to
                // 62.5, and the outline is solid to 63.7 and then fades to zero at 64.7.
                float a = Mathf.Clamp01(cap + ramp + 0.5f - d);
                float f = Mathf.Clamp01(cap + 0.5f - d);
                float rf = Mathf.Clamp01(cap - bandW + 0.5f - d);
                Color col = new Color(P.Outline.r, P.Outline.g, P.Outline.b, a * (1f - f));
                col = Over(col, new Color(ring.r, ring.g, ring.b, f * (1f - rf) * ring.a));
                col = Over(col, new Color(fill.r, fill.g, fill.b, rf * fill.a));
                px[y * 128 + x] = col;
            }
            t.SetPixels(px);
            t.Apply();
            _discs[key] = t;
            return t;
        }

        // ---- pixel-art icons --------------------------------------------------
        // 16x16 glyphs as rects (x, y, w, h) on a y-down source grid.
        static readonly Dictionary<string, int[]> PIXRECTS = new Dictionary<string, int[]>
        {
            ["scan"]     = new[] { 6, 6, 4, 4, 7, 1, 2, 2, 7, 13, 2, 2, 1, 7, 2, 2, 13, 7, 2, 2,
                                   3, 3, 2, 2, 11, 3, 2, 2, 3, 11, 2, 2, 11, 11, 2, 2 },
            ["catalog"]  = new[] { 2, 2, 12, 2, 2, 7, 12, 2, 2, 12, 12, 2, 2, 2, 2, 12, 12, 2, 2, 12 },
            ["battle"]   = new[] { 3, 3, 2, 2, 5, 5, 2, 2, 7, 7, 2, 2, 9, 9, 2, 2, 11, 11, 2, 2,
                                   11, 3, 2, 2, 9, 5, 2, 2, 5, 9, 2, 2, 3, 11, 2, 2 },
            ["market"]   = new[] { 2, 4, 8, 2, 9, 2, 2, 2, 11, 4, 2, 2, 9, 6, 2, 2, 6, 10, 8, 2,
                                   5, 8, 2, 2, 3, 10, 2, 2, 5, 12, 2, 2 },
            ["settings"] = new[] { 7, 2, 2, 2, 7, 12, 2, 2, 2, 7, 2, 2, 12, 7, 2, 2, 5, 5, 6, 2,
                                   5, 9, 6, 2, 5, 5, 2, 6, 9, 5, 2, 6 },
            ["chevUp"]   = new[] { 3, 9, 2, 2, 5, 7, 2, 2, 7, 5, 2, 2, 9, 7, 2, 2, 11, 9, 2, 2 },
            ["chevDown"] = new[] { 3, 5, 2, 2, 5, 7, 2, 2, 7, 9, 2, 2, 9, 7, 2, 2, 11, 5, 2, 2 },
            ["grid"]     = new[] { 2, 2, 12, 2, 2, 7, 12, 2, 2, 12, 12, 2, 2, 2, 2, 12, 12, 2, 2, 12 },
            ["star"]     = new[] { 7, 1, 2, 2, 6, 3, 4, 2, 2, 5, 12, 2, 4, 7, 8, 2, 5, 9, 6, 2,
                                   3, 11, 3, 3, 10, 11, 3, 3 },
            ["play"]     = new[] { 5, 3, 2, 10, 7, 5, 2, 6, 9, 7, 2, 2 },
            ["pencil"]   = new[] { 11,3, 2, 2, 9, 5, 2, 2, 7, 7, 2, 2, 5, 9, 2, 2, 4, 11, 2, 2,
                                   3,12, 2, 2, 3, 12, 1, 1 },
            ["frame"]    = new[] { 3, 3, 10, 2, 3, 11, 10, 2, 3, 3, 2, 10, 11, 3, 2, 10 },
            ["plus"]     = new[] { 7, 3, 2, 10, 3, 7, 10, 2 },
            ["check"]    = new[] { 3, 8, 2, 2, 5, 10, 2, 2, 7, 8, 2, 2, 9, 6, 2, 2, 11, 4, 2, 2 },
            ["crosshair"] = new[] { 7, 2, 2, 3, 7, 11, 2, 3, 2, 7, 3, 2, 11, 7, 3, 2, 7, 7, 2, 2 },
            ["swords"]   = new[] { 2, 2, 2, 2, 4, 4, 2, 2, 6, 6, 2, 2, 8, 8, 2, 2, 10, 10, 2, 2,
                                   10, 12, 4, 2, 12, 10, 2, 4, 12, 2, 2, 2, 10, 4, 2, 2, 8, 6, 2, 2,
                                   6, 8, 2, 2, 4, 10, 2, 2, 2, 12, 4, 2, 2, 10, 2, 4 },
            ["gear"]     = new[] { 6, 1, 4, 2, 6, 13, 4, 2, 1, 6, 2, 4, 13, 6, 2, 4, 3, 3, 2, 2,
                                   11, 3, 2, 2, 3, 11, 2, 2, 11, 11, 2, 2, 5, 5, 6, 6 },
            ["bolt"]     = new[] { 8, 1, 4, 2, 7, 3, 4, 2, 6, 5, 4, 2, 5, 7, 7, 2,
                                   8, 9, 3, 2, 7, 11, 3, 2, 6, 13, 2, 2 },
            ["eye"]      = new[] { 4, 7, 8, 2, 3, 6, 2, 4, 11, 6, 2, 4, 6, 5, 4, 1,
                                   6, 10, 4, 1, 7, 7, 2, 2 },
            ["vale"]     = new[] { 5, 2, 6, 2, 3, 4, 10, 2, 4, 6, 8, 2, 6, 8, 4, 1,
                                   7, 9, 2, 3, 1, 12, 14, 2, 3, 11, 3, 1, 10, 11, 3, 1 },
            ["rotate"]   = new[] { 5, 2, 5, 2, 3, 4, 2, 2, 2, 6, 2, 4, 3, 10, 2, 2,
                                   5, 12, 6, 2, 11, 10, 2, 2, 12, 7, 2, 3, 10, 1, 2, 2,
                                   11, 3, 3, 2, 12, 5, 2, 1 },
            ["deck"]     = new[] { 5, 2, 9, 2, 12, 2, 2, 9, 2, 5, 9, 2, 2, 5, 2, 9, 9, 5, 2, 9, 2, 12, 9, 2 },
            ["close"]    = new[] { 3, 3, 2, 2, 5, 5, 2, 2, 7, 7, 2, 2, 9, 9, 2, 2, 11, 11, 2, 2,
                                   11, 3, 2, 2, 9, 5, 2, 2, 5, 9, 2, 2, 3, 11, 2, 2 },
            ["heart"]    = new[] { 3, 3, 4, 2, 9, 3, 4, 2, 2, 5, 12, 2, 3, 7, 10, 2, 5, 9, 6, 2,
                                   7, 11, 2, 2 },
            ["mail"]     = new[] { 2, 4, 12, 2, 2, 11, 12, 2, 2, 4, 2, 9, 12, 4, 2, 9, 4, 6, 2, 2,
                                   6, 8, 4, 2, 10, 6, 2, 2 },
            ["power"]    = new[] { 7, 2, 2, 6, 4, 4, 2, 2, 10, 4, 2, 2, 3, 6, 2, 4, 11, 6, 2, 4,
                                   4, 10, 2, 2, 10, 10, 2, 2, 6, 12, 4, 2 },
            ["user"]     = new[] { 6, 2, 4, 4, 5, 3, 1, 2, 10, 3, 1, 2, 4, 8, 8, 2, 3, 10, 10, 4 },
            ["speak"]    = new[] { 2, 2, 12, 2, 2, 9, 12, 2, 2, 2, 2, 9, 12, 2, 2, 9,
                                   4, 11, 2, 2, 3, 13, 2, 2, 5, 6, 2, 2, 9, 6, 2, 2 },
            ["berry"]    = new[] { 5, 6, 6, 2, 4, 8, 8, 4, 5, 12, 6, 2, 7, 3, 2, 3,
                                   9, 2, 3, 2 },
            ["brain"]    = new[] { 4, 2, 3, 2, 9, 2, 3, 2, 2, 4, 2, 7, 12, 4, 2, 7,
                                   7, 3, 2, 10, 4, 11, 3, 2, 9, 11, 3, 2, 4, 6, 2, 2, 10, 7, 2, 2 },
            ["dots"]     = new[] {1, 7, 3, 3, 6, 7, 3, 3, 11, 7, 3, 3},
            ["mark"]     = new[] { 4, 2, 2, 12, 6, 2, 7, 2, 11, 4, 2, 2, 6, 6, 7, 2, 3, 13, 6, 2 },
            ["flip"]     = new[] { 7, 6, 6, 2, 7, 13, 6, 2, 7, 6, 2, 9, 11, 6, 2, 9, 11, 3, 2, 2,
                                   5, 1, 6, 2, 3, 2, 2, 2, 2, 4, 2, 2, 0, 6, 6, 2, 2, 8, 2, 2 },
            ["house"]    = new[] { 7, 1, 2, 2, 5, 3, 2, 2, 3, 5, 2, 2, 1, 7, 2, 2, 9, 3, 2, 2,
                                   11, 5, 2, 2, 13, 7, 2, 2, 12, 2, 2, 3, 3, 9, 2, 5, 11, 9, 2, 5,
                                   3, 13, 10, 2, 7, 10, 2, 3 },
            ["tool"]     = new[] { 2, 2, 10, 3, 12, 3, 2, 1, 6, 5, 2, 8, 5, 13, 4, 2 }
        };

        // A white pixel-art glyph from PIXRECTS (unknown names fall back to "scan"); tinted at draw time.
        public static Texture2D PixIcon(string name)
        {
            // Picks the cache by density, as Icon does, so a density switch never returns a
            // texture built at the other size.
            int dens = IconDensity >= 2 ? 2 : 1;
            var cache = dens == 2 ? _pixIcons2 : _pixIcons;
            if (name != null && cache.TryGetValue(name, out var cached) && cached != null) return cached;
            // A null or unknown name draws the "scan" glyph. Only non-null names are cached, and
            // an unknown name is stored under itself.
            if (name == null || !PIXRECTS.TryGetValue(name, out var rects)) rects = PIXRECTS["scan"];
            int u = 4 * dens; // dest px per source px
            // Glyphs occupy 16u texels and the one-texel border on each side stays transparent.
            // Bilinear sampling at the quad's edge therefore fades out instead of repeating the
            // glyph's edge texels under Clamp.
            int n = 16 * u + 2; // one px of margin on each side
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "ui-pix-" + name };
            var px = new Color[n * n];
            // Each rect takes four ints. A trailing group shorter than four is ignored.
            for (int i = 0; i + 3 < rects.Length; i += 4)
            {
                for (int y = rects[i + 1] * u; y < (rects[i + 1] + rects[i + 3]) * u; y++)
                    for (int x = rects[i] * u; x < (rects[i] + rects[i + 2]) * u; x++)
                    {
                        // Source row y becomes texture row n - 2 - y. With u = 4 and n = 66, the
                        // rect (6, 6, 4, 4) fills x 25..40 and rows 40 down to 25.
                        int ox = x + 1, oy = n - 1 - (y + 1); // flip to the texture's bottom-up rows, 1px margin
                        if (ox >= 0 && ox < n && oy >= 0 && oy < n) px[oy * n + ox] = Color.white;
                    }
            }
            t.SetPixels(px);
            t.Apply();
            if (name != null) cache[name] = t;
            return t;
        }

        // Draws a pixel icon centred in r, scaled by k and tinted.
        public static void DrawPix(Rect r, string name, Color tint, float k = 1f)
        {
            // Only repaint events draw, so this can be called from any event pass.
            if (Event.current.type != EventType.Repaint) return;
            float w = r.width * k, h = r.height * k;
            var prev = GUI.color;
            // The tint's alpha is multiplied by the current GUI alpha, so an enclosing fade also
            // fades the icon.
            GUI.color = new Color(tint.r, tint.g, tint.b, tint.a * prev.a);
            GUI.DrawTexture(new Rect(r.center.x - w / 2f, r.center.y - h / 2f, w, h),
                            PixIcon(name));
            GUI.color = prev;
        }

        // A plain button with a tinted vector icon inset on it.
        public static bool IconButton(Rect r, string icon, Color tint)
        {
            // The empty-text button does the input handling and draws the background. The icon is
            // laid on top only during repaint, and the click result is returned for every event
            // type.
            bool hit = GUI.Button(r, "", Btn);
            if (Event.current.type == EventType.Repaint)
            {
                var prev = GUI.color;
                GUI.color = tint;
                // For a 48 px square the inset is 11.52, which places a 24.96 px icon starting at
                // y + 9.79. The smaller top inset lifts the icon a little above centre, over the
                // button's bottom lip.
                float inset = r.height * 0.24f;
                GUI.DrawTexture(new Rect(r.x + inset, r.y + inset * 0.85f, r.width - 2f * inset, r.height - 2f * inset), Icon(icon));
                GUI.color = prev;
            }
            return hit;
        }

        /// <summary>
        /// Fixed chip colours that do not follow the palette, so the plain chip looks the same
        /// under every theme.
        /// </summary>
        static readonly Color CHIP_BODY = ArchiveTheme.C("#123a60");
        static readonly Color CHIP_BORDER = ArchiveTheme.C("#6fc8ff");
        static readonly Color CHIP_INK = ArchiveTheme.C("#eaf6ff");
        static readonly Color CHIP_BOLT = ArchiveTheme.C("#ffce4a");
        static readonly Color CHIP_PIN = new Color(0.44f, 0.78f, 1f, 0.8f);
        /// <summary>
        /// The chip text style and the Scale × TextScale it was built for. Flush nulls the style so
        /// that the next read rebuilds it.
        /// </summary>
        static GUIStyle _bitsSt;
        static float _bitsFor = -1f;
        /// <summary>
        /// A one-entry memo of the last bits value and its string. int.MinValue marks it as empty.
        /// Chips that alternate between values simply rebuild on each change.
        /// </summary>
        static int _bitsVal = int.MinValue;
        static string _bitsStr = "";
        // The chip label for (bits, live) is memoised so it is not rebuilt every frame.
        static int _liveBits = int.MinValue, _liveN = int.MinValue;
        static string _liveStr = "";

        /// <summary>
        /// Rebuilt when Scale × TextScale moves by more than 0.001. It derives from H2, whose read
        /// runs Build first, and the font size comes from Fs, so it stays at or above MinPx.
        /// </summary>
        public static GUIStyle BitsStyle
        {
            get
            {
                float k = Scale * TextScale;
                if (_bitsSt == null || Mathf.Abs(_bitsFor - k) > 0.001f)
                {
                    _bitsSt = new GUIStyle(H2) { fontSize = Fs(SZ_H2), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false, richText = true, clipping = TextClipping.Clip };
                    _bitsSt.normal.textColor = CHIP_INK;
                    _bitsFor = k;
                }
                return _bitsSt;
            }
        }

        static string BitsText(int bits)
        {
            if (bits != _bitsVal)
            {
                _bitsVal = bits;
                // The invariant culture keeps digit formatting the same under every system locale.
                _bitsStr = bits.ToString(CultureInfo.InvariantCulture);
            }
            return _bitsStr;
        }

        /// <summary>
        /// At least 64 design px wide: the text width plus 26 design px of padding. With Scale 2
        /// and text 40 px wide that is max(128, 92) = 128.
        /// </summary>
        public static float BitsChipWidth(int bits)
        {
            return Mathf.Max(64f * Scale, Width(BitsText(bits), BitsStyle) + 26f * Scale);
        }

        public static float BitsChipWidth(string text)
        {
            return Mathf.Max(64f * Scale, Width(text ?? "", BitsStyle) + 26f * Scale);
        }

        /// <summary>
        /// Jackpot.Chip is called first on every call, whether or not a roll is running. The static
        /// label is drawn only when nothing is rolling.
        /// </summary>
        public static void BitsChip(Rect r, int bits, string skinPieceId, bool bolt = true)
        {
            Jackpot.Chip(r, bits);
            if (!Jackpot.Rolling)
            {
                BitsChipText(r, BitsText(bits), skinPieceId, bolt, 0);
                return;
            }
            // The matrix is saved because ScaleAroundPivot changes GUI.matrix. Without restoring
            // it, everything drawn after the chip would be scaled around the chip's centre.
            var prevMatrix = GUI.matrix;
            float k = Jackpot.ChipScale;
            if (k != 1f) GUIUtility.ScaleAroundPivot(new Vector2(k, k), r.center);
            if (Event.current.type == EventType.Repaint) Jackpot.ChipGlow(r);
            // Passing null text makes BitsChipText draw the rolling counter for bits instead of a
            // label.
            BitsChipText(r, null, skinPieceId, bolt, bits);
            GUI.matrix = prevMatrix;
        }

        /// <summary>
        /// A null text is drawn as an empty label, not as the counter.
        /// </summary>
        public static void BitsChip(Rect r, string text, string skinPieceId, bool bolt = true)
        {
            BitsChipText(r, text ?? "", skinPieceId, bolt, 0);
        }

        /// <summary>
        /// The default skin comes from PageLooks.Chip, with the bolt shown.
        /// </summary>
        public static void BitsChip(Rect r, int bits)
        {
            BitsChip(r, bits, PageLooks.Chip, true);
        }

        static string LiveText(int bits, int live)
        {
            if (bits != _liveBits || live != _liveN)
            {
                _liveBits = bits;
                _liveN = live;
                // The live gain is appended in its own rich-text colour tag, which BitsStyle
                // renders because richText is on.
                _liveStr = bits.ToString(CultureInfo.InvariantCulture) + " <color=#46e08a>+" + live.ToString(CultureInfo.InvariantCulture) + "</color>";
            }
            return _liveStr;
        }

        public static void BitsChip(Rect r, int bits, int live, string skinPieceId, bool bolt = true)
        {
            // Zero or a negative live count falls back to the plain chip, including its rolling
            // counter.
            if (live <= 0)
            {
                BitsChip(r, bits, skinPieceId, bolt);
                return;
            }
            BitsChipText(r, LiveText(bits, live), skinPieceId, bolt, 0);
        }

        public static float BitsChipWidth(int bits, int live)
        {
            // It measures the same memoised string that BitsChip draws, so the width and the drawn
            // text agree.
            if (live > 0) return Mathf.Max(64f * Scale, Width(LiveText(bits, live), BitsStyle) + 26f * Scale);
            return BitsChipWidth(bits);
        }

        // Chip body (skinned or a plain panel), pins above and below, the text or rolling counter, and the bolt.
        static void BitsChipText(Rect r, string text, string skinPieceId, bool bolt, int bits = 0)
        {
            // The body and pins are painted only on repaint. The label and counter calls run for
            // every event.
            float s = Scale;
            if (Event.current.type == EventType.Repaint)
            {
                // When a skin is found, the baked texture is drawn at the rounded chip size, grown
                // by bleed px on every side. Otherwise a plain panel is drawn with radius 6,
                // border 2, glow 8 and no lip.
                if (ChipKit.Skin(skinPieceId, out int skin, out Color skinTint))
                {
                    int w = Mathf.RoundToInt(r.width);
                    int h = Mathf.RoundToInt(r.height);
                    Texture2D baked = ChipKit.Baked(skinPieceId, skin, skinTint, w, h, s, out int bleed);
                    GUI.DrawTexture(new Rect(r.x - bleed, r.y - bleed, w + 2 * bleed, h + 2 * bleed), baked);
                }
                else DrawPanel(r, CHIP_BODY, CHIP_BORDER, 6f, 2f, 8f, 0f);
                var prev = GUI.color;
                GUI.color = CHIP_PIN;
                // Four ticks, each 2×3 design px, at 22 %, 41 %, 60 % and 79 % of the width: one
                // just above the chip and one just below it.
                for (int i = 0; i < 4; i++)
                {
                    GUI.DrawTexture(new Rect(r.x + r.width * (0.22f + i * 0.19f), r.y - 3f * s, 2f * s, 3f * s), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(r.x + r.width * (0.22f + i * 0.19f), r.yMax, 2f * s, 3f * s), Texture2D.whiteTexture);
                }
                GUI.color = prev;
            }
            if (text != null) GUI.Label(r, text, BitsStyle);
            else Jackpot.DrawCounter(r, bits, BitsStyle);
            // The bolt sits outside r, 26 design px to the left. Callers need that much room to
            // the left of the chip.
            if (bolt) DrawPix(new Rect(r.x - 26f * s, r.y + 4f * s, 22f * s, 22f * s), "bolt", CHIP_BOLT, 1f);
        }

        public static void Glyph(Rect r, string glyph, Color c, float glowPx = 0f)
        {
            // A forwarding call that always passes a scale of 1.
            GlyphKit.Draw(r, glyph, c, glowPx, 1f);
        }

        /// <summary>
        /// Design sizes in density-independent px, converted by Fs or by Build. The UiLayout house
        /// sizes may replace them in Build.
        /// </summary>
        public const float SZ_H1 = 26f, SZ_H2 = 15f, SZ_BODY = 13.5f, SZ_DIM = 12f, SZ_SMALL = 11f, SZ_MONO = 11.5f, SZ_BTN = 13f, SZ_TAB = 11.5f, SZ_CHIP = 11f, SZ_FIELD = 13f;

        /// <summary>
        /// User text-size choices, paired by index with TextSizes. All four multipliers lie inside
        /// the 0.8..1.4 clamp of TextScale.
        /// </summary>
        public static readonly string[] TextSizeNames = { "S", "M", "L", "XL" };
        public static readonly float[] TextSizes = { 0.9f, 1f, 1.15f, 1.3f };
        /// <summary>
        /// -1 means the value has not been read yet. The first TextScale read loads it from
        /// PlayerPrefs.
        /// </summary>
        static float _textScale = -1f;
        /// <summary>
        /// The smallest design size Fs will use. PanelOf also multiplies by it, which quantises
        /// border, outline and lip to tenths of a pixel in the key.
        /// </summary>
        public const float MIN_DP = 10f;
        public const float MIN_FIT_DP = 9f;
        // ---- text -------------------------------------------------------------
        static readonly Dictionary<long, float> _lineH = new Dictionary<long, float>();
        /// <summary>
        /// A probe with an ascender and a descender, so the measured height covers a full line.
        /// </summary>
        static readonly GUIContent _probe = new GUIContent("Ag");
        // Shared content for measuring, so no GUIContent is allocated per call.
        static readonly GUIContent _fitC = new GUIContent();
        // Label clones per source style, keyed on the live style object.
        static readonly Dictionary<GUIStyle, FitClone> _fits = new Dictionary<GUIStyle, FitClone>();
        /// <summary>
        /// Button clones are kept apart from label clones because CloneOf sets them up differently
        /// for the same source style.
        /// </summary>
        static readonly Dictionary<GUIStyle, FitClone> _fitBtns = new Dictionary<GUIStyle, FitClone>();
        /// <summary>
        /// Bumped whenever a clone is created or its font settings change. It starts at 0 and is
        /// pre-incremented, so every version is at least 1 and never equals the -1 that WidthOf
        /// uses.
        /// </summary>
        static int _fitVer;
        static readonly RectOffset ZeroPad = new RectOffset(0, 0, 0, 0);
        /// <summary>
        /// One reusable content object for the translated text. Its contents are overwritten by the
        /// next Said call.
        /// </summary>
        static readonly GUIContent _sinkC = new GUIContent();
        /// <summary>
        /// One mutable style copy per call site and base style. See Colored.
        /// </summary>
        static readonly Dictionary<CKey, GUIStyle> _colored = new Dictionary<CKey, GUIStyle>();

        // User text size, persisted; clamped to 0.8..1.4.
        public static float TextScale
        {
            // Reads PlayerPrefs once and clamps the value to 0.8..1.4. If reading throws, 1 is
            // used.
            get
            {
                if (_textScale < 0f)
                {
                    try { _textScale = Mathf.Clamp(PlayerPrefs.GetFloat("ui_text_scale", 1f), 0.8f, 1.4f); }
                    catch { _textScale = 1f; }
                }
                return _textScale;
            }
        }

        /// <summary>
        /// Clamps, stores and saves the scale. A failed save is ignored, and the value still
        /// applies for this session.
        /// </summary>
        public static void SetTextScale(float k)
        {
            _textScale = Mathf.Clamp(k, 0.8f, 1.4f);
            try
            {
                PlayerPrefs.SetFloat("ui_text_scale", _textScale);
                PlayerPrefs.Save();
            }
            catch { }
            // Marks the styles stale and drops the line heights. Width and height caches can stay,
            // because their keys include the font size, which changes when the styles are rebuilt.
            _builtFor = -1f;
            _lineH.Clear();
        }

        // Font size in px for a design size, never below MinPx.
        public static int Fs(float dp)
        {
            // The layout's house text multiplier is applied before the MIN_DP floor.
            float house = UiLayout.HouseText;
            if (house != 1f) dp *= house;
            // Example with Scale 2 and TextScale 1: 11 dp gives 22 px, and 8 dp is raised to 10
            // dp, giving 20 px. Both exceed MinPx = 18.
            return Mathf.Max(MinPx, Mathf.RoundToInt(Mathf.Max(dp, MIN_DP) * Scale * TextScale));
        }

        /// <summary>
        /// 9 design px at the current scale, never below 6 px. At Scale 2 and TextScale 1.2 that is
        /// round(21.6) = 22.
        /// </summary>
        public static int MinPx => Mathf.Max(6, Mathf.RoundToInt(9f * Scale * TextScale));

        // Height of one unwrapped line in the style, memoised per font, size, style and padding.
        public static float LineH(GUIStyle st)
        {
            // Mixes font size, font instance, font style and vertical padding into one long. The
            // key does not include the text, because only one line of the probe is measured.
            long key = ((long)st.fontSize << 8)
                     ^ (st.font != null ? st.font.GetInstanceID() : 0)
                     ^ ((long)(int)st.fontStyle << 40)
                     ^ ((long)(st.padding.top * 131 + st.padding.bottom) << 20);
            // SetTextScale and Build both clear this map, so a new scale measures again.
            if (_lineH.TryGetValue(key, out var h)) return h;
            // Wrapping is switched off for the measurement and then restored, so the caller's
            // style is left as it was.
            bool wrap = st.wordWrap;
            st.wordWrap = false;
            // The wide 4000 px limit keeps the probe on one line. The result is rounded up to
            // whole px.
            h = Mathf.Ceil(st.CalcHeight(_probe, 4000f));
            st.wordWrap = wrap;
            _lineH[key] = h;
            return h;
        }

        // A label copy of a style that Fit may resize; the source style is never mutated.
        sealed class FitClone
        {
            /// <summary>
            /// The label copy that is actually drawn. The fields below snapshot the source values
            /// so that changes can be detected cheaply.
            /// </summary>
            public GUIStyle St;
            /// <summary>
            /// Fs is the source style's size, Cur is the size last set on the clone, and Ver is the
            /// version used in width keys.
            /// </summary>
            public int Fs, Cur, Ver;
            /// <summary>
            /// The source's horizontal padding and its left, top and bottom padding, kept for
            /// FitButton's inner rect.
            /// </summary>
            public float Pad, PadL, PadT, PadB;
            public Color Ink;
            public TextAnchor Al;
            public FontStyle FSt;
            public bool Rich;
            public Font Font;
        }

        /// <summary>
        /// Clones are keyed on the style object itself. A style that Build replaces therefore gets
        /// a fresh clone, and the map is cleared once it exceeds 256 entries.
        /// </summary>
        static FitClone CloneOf(Dictionary<GUIStyle, FitClone> map, GUIStyle st, bool button)
        {
            if (!map.TryGetValue(st, out var fc))
            {
                if (map.Count > 256) map.Clear();
                // Starts from the skin's label style and takes the text settings from the source
                // through CopyInto, so no button or field background is ever drawn.
                fc = new FitClone { St = new GUIStyle(GUI.skin.label) };
                CopyInto(fc.St, st);
                fc.St.wordWrap = false;
                var pad = st.padding;
                fc.Pad = pad.horizontal;
                fc.PadL = pad.left;
                fc.PadT = pad.top;
                fc.PadB = pad.bottom;
                // Button clones are centred and unpadded, because FitButton already places them
                // inside the padding it computes. Label clones clip, so text still too wide after
                // shrinking is cut off rather than spilling over.
                if (button)
                {
                    fc.St.alignment = TextAnchor.MiddleCenter;
                    fc.St.padding = ZeroPad;
                }
                else fc.St.clipping = TextClipping.Clip;
                fc.Fs = fc.Cur = st.fontSize;
                fc.Ink = st.normal.textColor;
                fc.Al = st.alignment;
                fc.FSt = st.fontStyle;
                fc.Rich = st.richText;
                fc.Font = st.font;
                fc.Ver = ++_fitVer;
                map[st] = fc;
                return fc;
            }
            // The source size is refreshed on every call. The clone's own size is changed only
            // later, by CloneSize.
            fc.Fs = st.fontSize;
            // Button clones stay centred whatever the source's alignment is.
            if (!button)
            {
                var al = st.alignment;
                if (al != fc.Al)
                {
                    fc.Al = al;
                    fc.St.alignment = al;
                }
            }
            var fst = st.fontStyle;
            bool rich = st.richText;
            var font = st.font;
            // A change of font, style or rich text changes the rendered width, so the version is
            // bumped. Widths measured under the old settings then stop matching.
            if (fst != fc.FSt || rich != fc.Rich || !ReferenceEquals(font, fc.Font))
            {
                fc.FSt = fst;
                fc.Rich = rich;
                fc.Font = font;
                fc.St.fontStyle = fst;
                fc.St.richText = rich;
                fc.St.font = font;
                fc.Ver = ++_fitVer;
            }
            return fc;
        }

        /// <summary>
        /// All eight states receive the same colour. The copies are skipped when the colour has not
        /// changed.
        /// </summary>
        static void CloneInk(FitClone f, Color ink)
        {
            if (ink == f.Ink) return;
            f.Ink = ink;
            var st = f.St;
            st.normal.textColor = st.hover.textColor = st.active.textColor = st.focused.textColor = ink;
            st.onNormal.textColor = st.onHover.textColor = st.onActive.textColor = st.onFocused.textColor = ink;
        }

        /// <summary>
        /// Writes the size only when it differs from the current one, avoiding style changes every
        /// frame.
        /// </summary>
        static void CloneSize(FitClone f, int fs)
        {
            if (f.Cur != fs)
            {
                f.Cur = fs;
                f.St.fontSize = fs;
            }
        }

        /// <summary>
        /// Measures at the source size. The clone may still hold a shrunk size from its last draw,
        /// so it is reset first.
        /// </summary>
        static float NaturalW(string text, FitClone f)
        {
            var key = new WKey(text, f, f.Fs, f.Ver);
            if (_widths.TryGetValue(key, out var w)) return w;
            // The cache is cleared outright past 8192 entries, shared with the WidthOf entries.
            if (_widths.Count > 8192) _widths.Clear();
            CloneSize(f, f.Fs);
            _fitC.text = text;
            w = f.St.CalcSize(_fitC).x;
            _widths[key] = w;
            return w;
        }

        // Draws a one-line label, shrinking the font (down to min of its size) until it fits r.
        public static void Fit(Rect r, string text, GUIStyle st, float min = 0.62f)
        {
            // Empty text and non-repaint events draw nothing.
            if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint) return;
            // In picking mode, the untranslated text and its rect are noted before the text is
            // translated.
            if (Txt.Picking) Txt.Note(text, r);
            FitDraw(r, Txt.Say(text), st, min);
        }

        /// <summary>
        /// Skips translation and picking, so the text is drawn as given.
        /// </summary>
        public static void FitRaw(Rect r, string text, GUIStyle st, float min = 0.62f)
        {
            if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint) return;
            FitDraw(r, text, st, min);
        }

        static void FitDraw(Rect r, string text, GUIStyle st, float min)
        {
            // Draws through a clone, so shrinking never changes the caller's style.
            var fc = CloneOf(_fits, st, false);
            CloneInk(fc, st.normal.textColor);
            float natural = NaturalW(text, fc);
            int fs = fc.Fs;
            if (natural > r.width && natural > 0f)
            {
                // Scales the size by the ratio of the space available to the text width, but not
                // below min × size. Example: size 26, rect 100, natural width 150, no padding
                // gives max(round(16.12) = 16, floor(17.33) = 17) = 17.
                int shrunk = Mathf.Max(Mathf.RoundToInt(fs * min), Mathf.FloorToInt(fs * Mathf.Max(0.01f, r.width - fc.Pad) / Mathf.Max(1f, natural - fc.Pad)));
                // MinPx acts as a floor unless the source is already smaller than that. With MinPx
                // 18, the 17 above becomes 18. A source of 12 px can still shrink to 12 × min.
                fs = Mathf.Max(Mathf.Min(fs, MinPx), shrunk);
            }
            CloneSize(fc, fs);
            GUI.Label(r, text, fc.St);
        }

        /// <summary>
        /// Translates before measuring, so the width matches what Label and Fit draw.
        /// </summary>
        public static float Width(string text, GUIStyle st)
        {
            return WidthOf(Txt.Say(text ?? ""), st);
        }

        public static float WidthRaw(string text, GUIStyle st)
        {
            return WidthOf(text ?? "", st);
        }

        /// <summary>
        /// Keyed with version -1. Plain style keys stay separate from clone keys even where the
        /// object references could match.
        /// </summary>
        static float WidthOf(string text, GUIStyle st)
        {
            var key = new WKey(text, st, st.fontSize, -1);
            if (_widths.TryGetValue(key, out var w)) return w;
            if (_widths.Count > 8192) _widths.Clear();
            _fitC.text = text;
            // Measures unwrapped, so the result is a single line's width. The style's wrap setting
            // is restored afterwards.
            bool wrap = st.wordWrap;
            st.wordWrap = false;
            w = st.CalcSize(_fitC).x;
            st.wordWrap = wrap;
            _widths[key] = w;
            return w;
        }

        public static float TextH(GUIStyle st, string text, float w)
        {
            return TextHOf(st, Txt.Say(text ?? ""), w);
        }

        public static float TextHRaw(GUIStyle st, string text, float w)
        {
            return TextHOf(st, text ?? "", w);
        }

        static float TextHOf(GUIStyle st, string text, float w)
        {
            // The width is floored to whole px, and at least 1, so nearby fractional widths share
            // one cache entry.
            int wi = Mathf.Max(1, Mathf.FloorToInt(w));
            // The width goes in the version slot. This dictionary is separate from the widths, so
            // these keys cannot collide with width entries.
            var key = new WKey(text, st, st.fontSize, wi);
            if (_heights.TryGetValue(key, out var h)) return h;
            if (_heights.Count > 8192) _heights.Clear();
            _fitC.text = text;
            h = st.CalcHeight(_fitC, wi);
            _heights[key] = h;
            return h;
        }

        /// <summary>
        /// Copies only the text settings and clears every background. Colour is taken from the
        /// normal state and written to all eight states.
        /// </summary>
        static void CopyInto(GUIStyle dst, GUIStyle src)
        {
            dst.font = src.font;
            dst.fontSize = src.fontSize;
            dst.fontStyle = src.fontStyle;
            dst.alignment = src.alignment;
            dst.richText = src.richText;
            dst.padding = src.padding;
            dst.clipping = src.clipping;
            dst.wordWrap = src.wordWrap;
            var ink = src.normal.textColor;
            dst.normal.background = dst.hover.background = dst.active.background = dst.focused.background = null;
            dst.onNormal.background = dst.onHover.background = dst.onActive.background = dst.onFocused.background = null;
            dst.normal.textColor = dst.hover.textColor = dst.active.textColor = dst.focused.textColor = ink;
            dst.onNormal.textColor = dst.onHover.textColor = dst.onActive.textColor = dst.onFocused.textColor = ink;
        }

        // Builds the text and button styles for the current scale; a no-op while the scale is unchanged.
        static void Build()
        {
            // Rebuilds are keyed on Scale × TextScale only. A change in the house text multiplier
            // alone does not trigger one.
            float s = Scale * TextScale;
            if (Mathf.Abs(_builtFor - s) < 0.001f && _btn != null) return;
            _builtFor = s;
            _lineH.Clear();
            float house = UiLayout.HouseText;
            // The house multiplier enlarges the fonts. ps, the pure density scale, sizes the
            // geometry, so text and panels scale independently.
            if (house != 1f) s *= house;
            float ps = Scale;
            Font font = Font;

            // Labels that wrap are allowed to overflow, and labels that don't wrap are clipped.
            // Rich text is on for all of them.
            GUIStyle TextStyle(float size, Color c, FontStyle fs = FontStyle.Normal, bool wrap = false)
            {
                var st = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(size * s), fontStyle = fs, wordWrap = wrap, clipping = wrap ? TextClipping.Overflow : TextClipping.Clip, richText = true };
                if (font != null) st.font = font;
                st.normal.textColor = c;
                return st;
            }

            // Panel geometry comes from the house sizes, scaled by density alone. The pressed
            // panel keeps at most 1 design px of lip, so a pressed button sits lower.
            GUIStyle ButtonStyle(Color fill, Color border, Color ink, Color pressFill, float size)
            {
                float borderW = UiLayout.Sz(UiSchema.HouseBtnBorder, 2.5f);
                float radius = UiLayout.Sz(UiSchema.HouseBtnRadius, 10f);
                float lip = UiLayout.Sz(UiSchema.HouseBtnLip, 3f);
                // Comes from the panel cache. StyleUses then protects these textures from ring
                // eviction for as long as the style holds them.
                var up = Panel(fill, border, borderW * ps, radius * ps, 1.5f * ps, lip * ps);
                var down = Panel(pressFill, border, borderW * ps, radius * ps, 1.5f * ps, Mathf.Min(1f, lip) * ps);
                var st = new GUIStyle(GUI.skin.button)
                {
                    border = SliceOf(up),
                    fontSize = Mathf.RoundToInt(size * s),
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    padding = new RectOffset(Mathf.RoundToInt(5f * ps), Mathf.RoundToInt(5f * ps), 2, 2 + Mathf.RoundToInt(3f * ps)),
                    clipping = TextClipping.Clip
                };
                if (font != null) st.font = font;
                st.normal.background = up;
                st.hover.background = up;
                st.focused.background = up;
                // Active and every on state show the pressed panel. Normal, hover and focused show
                // the raised one.
                st.active.background = down;
                st.onNormal.background = down;
                st.onActive.background = down;
                st.onHover.background = down;
                st.normal.textColor = st.hover.textColor = st.focused.textColor = ink;
                st.active.textColor = st.onNormal.textColor = st.onActive.textColor = st.onHover.textColor = ink;
                return st;
            }

            _h1 = TextStyle(UiLayout.Sz(UiSchema.HouseH1, SZ_H1), P.Ink, FontStyle.Bold, false);
            _h1.alignment = TextAnchor.MiddleCenter;
            _h2 = TextStyle(UiLayout.Sz(UiSchema.HouseH2, SZ_H2), P.Ink, FontStyle.Bold, false);
            _body = TextStyle(UiLayout.Sz(UiSchema.HouseBody, SZ_BODY), P.Ink, FontStyle.Normal, true);
            _dim = TextStyle(UiLayout.Sz(UiSchema.HouseDim, SZ_DIM), P.Dim, FontStyle.Normal, true);
            _small = TextStyle(UiLayout.Sz(UiSchema.HouseSmall, SZ_SMALL), P.Dim, FontStyle.Normal, false);
            _mono = TextStyle(UiLayout.Sz(UiSchema.HouseMono, SZ_MONO), P.Ink, FontStyle.Normal, false);
            float btnSize = UiLayout.Sz(UiSchema.HouseBtn, SZ_BTN);
            float tabSize = UiLayout.Sz(UiSchema.HouseTab, SZ_TAB);
            float chipSize = UiLayout.Sz(UiSchema.HouseChip, SZ_CHIP);
            _btn = ButtonStyle(P.Surface, P.Border, P.Ink, P.Deep, btnSize);
            // The primary button uses one blue for both fill and border, and darkens it by 20 %
            // when pressed.
            _btnPri = ButtonStyle(P.Blue, P.Blue, Color.white, Color.Lerp(P.Blue, Color.black, 0.2f), btnSize);
            _btnDanger = ButtonStyle(Color.Lerp(P.Red, Color.black, 0.45f), P.Red, Color.white, Color.Lerp(P.Red, Color.black, 0.65f), btnSize);
            _tab = ButtonStyle(P.Deep, P.Line, P.Dim, P.Surface, tabSize);
            _tabOn = ButtonStyle(P.Surface, P.Scene, P.Ink, P.Surface, tabSize);
            _chip = ButtonStyle(P.Deep, P.Line, P.Teal, P.Surface, chipSize);
            // Chips take the button panels but not the bold weight.
            _chip.fontStyle = FontStyle.Normal;
            // The text field panel has no lip, so its slice is symmetric top and bottom.
            var field = Panel(P.Deep, P.Line, 2f * ps, 8f * ps, 1.5f * ps, 0f);
            _tf = new GUIStyle(GUI.skin.textField)
            {
                border = SliceOf(field),
                fontSize = Mathf.RoundToInt(UiLayout.Sz(UiSchema.HouseField, SZ_FIELD) * s),
                padding = new RectOffset(Mathf.RoundToInt(10f * ps), 6, 4, 4),
                alignment = TextAnchor.MiddleLeft
            };
            if (font != null) _tf.font = font;
            _tf.normal.background = _tf.hover.background = _tf.focused.background = field;
            _tf.normal.textColor = _tf.hover.textColor = _tf.focused.textColor = P.Ink;
        }

        // Normalises a scroll-wheel delta across platforms that report it in very different units.
        public static float WheelY(Event e)
        {
            float dy = e.delta.y;
            float mag = Mathf.Abs(dy);
            // Large per-notch values are scaled down by 40, and small fractional ones are tripled.
            // For example, 120 gives 3, 0.5 gives 1.5, and 3 passes through unchanged.
            if (mag >= 20f) return dy / 40f;
            if (mag < 1.5f) return dy * 3f;
            return dy;
        }

        // A button whose label shrinks to fit inside the style's padding.
        public static bool FitButton(Rect r, string text, GUIStyle st)
        {
            // The button is drawn without text to handle input and background. The label is drawn
            // afterwards on repaint only.
            bool hit = GUI.Button(r, "", st);
            if (Event.current.type == EventType.Repaint && !string.IsNullOrEmpty(text))
            {
                if (Txt.Picking) Txt.Note(text, r);
                text = Txt.Say(text);
                var fc = CloneOf(_fitBtns, st, true);
                var ink = st.normal.textColor;
                // Disabled buttons draw their label at half alpha, in addition to whatever the
                // style does itself.
                if (!GUI.enabled) ink.a *= 0.5f;
                CloneInk(fc, ink);
                // Inside the horizontal padding, offset by the left padding. The height is
                // adjusted by the stored top and bottom padding values.
                var inner = new Rect(r.x + fc.PadL, r.y, r.width - fc.Pad, r.height - fc.PadB + fc.PadT);
                float natural = NaturalW(text, fc);
                int fs = fc.Fs;
                if (natural > inner.width && natural > 0f)
                    fs = Mathf.Max(Mathf.Min(fc.Fs, MinPx), Mathf.FloorToInt(fc.Fs * inner.width / natural));
                CloneSize(fc, fs);
                GUI.Label(inner, text, fc.St);
            }
            return hit;
        }

        static GUIContent Said(GUIContent c)
        {
            // Null or empty content is passed through untouched. Anything else is copied into the
            // one shared object, so the result has to be used before the next call, as the GUI
            // calls here do.
            if (c == null || string.IsNullOrEmpty(c.text)) return c;
            _sinkC.text = Txt.Say(c.text);
            _sinkC.image = c.image;
            _sinkC.tooltip = c.tooltip;
            return _sinkC;
        }

        public static void Label(Rect r, string text)
        {
            // Notes the untranslated text, so picking records the source string rather than the
            // translation.
            if (Txt.Picking) Txt.Note(text, r);
            GUI.Label(r, Txt.Say(text));
        }

        public static void Label(Rect r, string text, GUIStyle st)
        {
            if (Txt.Picking) Txt.Note(text, r);
            GUI.Label(r, Txt.Say(text), st);
        }

        public static void Label(Rect r, GUIContent c)
        {
            if (Txt.Picking && c != null) Txt.Note(c.text, r);
            GUI.Label(r, Said(c));
        }

        public static void Label(Rect r, GUIContent c, GUIStyle st)
        {
            if (Txt.Picking && c != null) Txt.Note(c.text, r);
            GUI.Label(r, Said(c), st);
        }

        /// <summary>
        /// Texture labels and buttons have no text, so they skip picking and translation.
        /// </summary>
        public static void Label(Rect r, Texture t)
        {
            GUI.Label(r, t);
        }

        public static void Label(Rect r, Texture t, GUIStyle st)
        {
            GUI.Label(r, t, st);
        }

        public static bool Button(Rect r, string text)
        {
            if (Txt.Picking) Txt.Note(text, r);
            return GUI.Button(r, Txt.Say(text));
        }

        public static bool Button(Rect r, string text, GUIStyle st)
        {
            if (Txt.Picking) Txt.Note(text, r);
            return GUI.Button(r, Txt.Say(text), st);
        }

        public static bool Button(Rect r, GUIContent c)
        {
            if (Txt.Picking && c != null) Txt.Note(c.text, r);
            return GUI.Button(r, Said(c));
        }

        public static bool Button(Rect r, GUIContent c, GUIStyle st)
        {
            if (Txt.Picking && c != null) Txt.Note(c.text, r);
            return GUI.Button(r, Said(c), st);
        }

        public static bool Button(Rect r, Texture t)
        {
            return GUI.Button(r, t);
        }

        public static bool Button(Rect r, Texture t, GUIStyle st)
        {
            return GUI.Button(r, t, st);
        }

        /// <summary>
        /// Draws exactly what it is given, with no picking note and no translation.
        /// </summary>
        public static void LabelRaw(Rect r, string text, GUIStyle st)
        {
            GUI.Label(r, text, st);
        }

        public static void LabelRaw(Rect r, string text)
        {
            GUI.Label(r, text);
        }

        public static bool ButtonRaw(Rect r, string text, GUIStyle st)
        {
            return GUI.Button(r, text, st);
        }

        // ---- styles -----------------------------------------------------------
        public static GUIStyle Btn { get { Build(); return _btn; } }
        /// <summary>
        /// Every style read runs Build first. This is cheap while the scale is unchanged, and after
        /// a scale change the first read rebuilds all of the styles at once.
        /// </summary>
        public static GUIStyle BtnPri { get { Build(); return _btnPri; } }
        public static GUIStyle BtnDanger { get { Build(); return _btnDanger; } }
        public static GUIStyle Chip { get { Build(); return _chip; } }
        public static GUIStyle Tab { get { Build(); return _tab; } }
        public static GUIStyle TabOn { get { Build(); return _tabOn; } }
        public static GUIStyle H1 { get { Build(); return _h1; } }
        public static GUIStyle H2 { get { Build(); return _h2; } }
        public static GUIStyle Body { get { Build(); return _body; } }
        public static GUIStyle Dim { get { Build(); return _dim; } }
        public static GUIStyle Small { get { Build(); return _small; } }
        public static GUIStyle Mono { get { Build(); return _mono; } }
        public static GUIStyle Field { get { Build(); return _tf; } }

        // A copy of baseStyle with its text colour set to c, one per call site.
        public static GUIStyle Colored(GUIStyle baseStyle, Color c, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            // CallerFilePath and CallerLineNumber make each source line its own key. Two draws
            // from the same line share one style object.
            var key = new CKey(file, line, baseStyle);
            if (!_colored.TryGetValue(key, out var st))
            {
                // Past 1024 call sites the map is cleared and the copies are made again on demand.
                if (_colored.Count > 1024) _colored.Clear();
                st = new GUIStyle(baseStyle);
                _colored[key] = st;
            }
            // The colour is written on every call, so the style carries whatever colour that call
            // site last asked for.
            st.normal.textColor = c;
            return st;
        }

        public static string Hex(Color c)
        {
            // Six hex digits without alpha, prefixed with "#", for use in rich-text colour tags.
            return "#" + ColorUtility.ToHtmlStringRGB(c);
        }

        // Width/height caches are cleared once they pass 8192 entries.
        readonly struct WKey : System.IEquatable<WKey>
        {
            /// <summary>
            /// The measured text. Callers turn null into "", because the hash calls GetHashCode on
            /// it.
            /// </summary>
            public readonly string T;
            /// <summary>
            /// The style or clone compared by reference. The hash uses its identity hash, so
            /// equal-looking styles stay separate.
            /// </summary>
            public readonly object S;
            /// <summary>
            /// The font size and a version slot: the clone version, -1 for a plain style, or the
            /// wrap width for heights.
            /// </summary>
            public readonly int Fs, V;
            public WKey(string t, object s, int fs, int v) { T = t; S = s; Fs = fs; V = v; }
            public bool Equals(WKey o) => Fs == o.Fs && V == o.V && ReferenceEquals(S, o.S) && string.Equals(T, o.T);
            public override bool Equals(object o) => o is WKey && Equals((WKey)o);
            /// <summary>
            /// Combines the four parts with multiply-and-xor steps. Two keys with the same text,
            /// object, size and slot hash alike.
            /// </summary>
            public override int GetHashCode() => ((T.GetHashCode() * 397 ^ System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(S)) * 397) ^ (Fs * 31 + V);
        }

        static readonly Dictionary<WKey, float> _widths = new Dictionary<WKey, float>();
        static readonly Dictionary<WKey, float> _heights = new Dictionary<WKey, float>();
        /// <summary>
        /// Five ints with value equality and a multiply-and-xor hash. Disc keys leave the last two
        /// at 0.
        /// </summary>
        readonly struct TKey : System.IEquatable<TKey>
        {
            public readonly int A, B, C, D, E;
            public TKey(int a, int b, int c, int d, int e) { A = a; B = b; C = c; D = d; E = e; }
            public bool Equals(TKey o) => A == o.A && B == o.B && C == o.C && D == o.D && E == o.E;
            public override bool Equals(object o) => o is TKey && Equals((TKey)o);
            public override int GetHashCode() => (((A * 397 ^ B) * 397 ^ C) * 397 ^ D) * 397 ^ E;
        }

        /// <summary>
        /// A call site (file and line) plus the base style, compared by reference. A null file is
        /// hashed as 0.
        /// </summary>
        readonly struct CKey : System.IEquatable<CKey>
        {
            public readonly string F;
            public readonly int L;
            public readonly GUIStyle B;
            public CKey(string f, int l, GUIStyle b) { F = f; L = l; B = b; }
            public bool Equals(CKey o) => L == o.L && ReferenceEquals(B, o.B) && string.Equals(F, o.F);
            public override bool Equals(object o) => o is CKey && Equals((CKey)o);
            public override int GetHashCode() => ((F != null ? F.GetHashCode() : 0) * 397 ^ L) * 397 ^ System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(B);
        }

        /// <summary>
        /// The texture and the 9-slice style DrawPanel builds for it. Both are dropped together
        /// when the entry is removed.
        /// </summary>
        sealed class PanelEntry { public Texture2D T; public GUIStyle St; }
    }
}

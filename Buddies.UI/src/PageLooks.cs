/*
 * Draws cosmetic "piece" swatches with Unity's immediate-mode GUI, keeps the equipped piece per
 * kind in memory and in PlayerPrefs, and evaluates layered looks on the CPU or uploads them to a
 * looks material. Catalogue rows come from LookData.Pieces as seven strings each (id, kind, value,
 * name, accent, glyph, palette), indexed lazily into dictionaries. Layers come from
 * LookData.Layers at forty floats per layer; Eval composites them, BakeLook turns them into
 * textures, and DrawLook keeps those textures in a 64-slot LRU that bakes at most one texture per
 * frame. SetResonance rewrites colours in LookData.Layers in place and then empties that cache so
 * swatches bake again with the new colours. Equip changes made through Mirror or MirrorAll bump
 * Version and raise Changed, so drawers can repaint.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.UI
{
    /// <summary>
    /// The client evaluator for look data (at most 16 layers per look). Every
    /// cosmetic surface goes through this one class. A swatch is baked once per
    /// key × size into a Texture2D and drawn from then on. The cache is a
    /// bounded LRU (<see cref="LOOK_SLOTS"/>) that bakes at most once per frame.
    /// The same layers feed the looks shader through
    /// <see cref="Apply(Material, string)"/>.
    /// </summary>
    public static class PageLooks
    {
        /// <summary>
        /// Fixed preview colours, parsed once by Hex when the type initialises; Hex reads no static
        /// fields, so field order does not matter here.
        /// </summary>
        static readonly Color PREV_FILL   = Hex("#0c2440");
        static readonly Color PREV_BORDER = Hex("#2f6aa8");
        static readonly Color WALL_BG     = Hex("#0a1830");
        static readonly Color LENS_BG     = Hex("#081627");
        static readonly Color DOCTRINE    = Hex("#7fd0ff");
        static readonly Color COIN_INK    = Hex("#3a2a06");

        // The small cache in front of Hex.
        static readonly Dictionary<string, Color> _hex = new Dictionary<string, Color>(StringComparer.Ordinal);
        /// <summary>
        /// Parsed palettes keyed by the whole palette string; every caller gets the same shared
        /// array, so it must not be written to.
        /// </summary>
        static readonly Dictionary<string, Color[]> _pal = new Dictionary<string, Color[]>(StringComparer.Ordinal);

        /// <summary>
        /// The look cache as parallel arrays indexed by slot: key, pixel width and height, last-use
        /// tick, opacity and texture. A hit needs all five to match, and a slot counts as free
        /// while its texture is null.
        /// </summary>
        static readonly string[]        _lk = new string[LOOK_SLOTS];
        static readonly int[]           _lw = new int   [LOOK_SLOTS], _lh = new int[LOOK_SLOTS], _luse = new int[LOOK_SLOTS];
        static readonly float[]         _lo = new float [LOOK_SLOTS];
        static readonly Texture2D[]     _lt = new Texture2D[LOOK_SLOTS];   // null = free. LRU.
        /// <summary>
        /// Frame number of the last bake; -1 lets the very first frame bake.
        /// </summary>
        static int _lookFrame = -1;
        // Plates, keyed by colour × shape.
        static readonly Dictionary<long, Texture2D> _plates = new Dictionary<long, Texture2D>();

        // ---------------------------------------------------------------- draw cache

        /// <summary>
        /// Draws a piece swatch. <paramref name="val"/>
        /// is the piece's v (or, for theme, a palette id). <paramref name="col"/> is the
        /// piece's authored accent, <paramref name="pal"/> a theme's "#1a|#2b|#3c"
        /// palette, <paramref name="glyph"/> the owner's own glyph.
        /// Returns false only when the kind is not a swatch kind (the caller then
        /// owns the slot).
        /// </summary>
        public static bool DrawSwatch(Rect r, string kind, string val, string col,
                                      string pal, string glyph, string name)
        {
            // Only these eleven kinds are drawn here; for any other kind the method returns false
            // and draws nothing.
            switch (kind)
            {
                case "theme": case "wall": case "backdrop": case "lens": case "chip": case "sigil":
                case "doctrine": case "badge": case "token": case "title": case "music":
                    break;
                default: return false; // the caller owns the slot
            }
            // Only a Repaint draws; a picture has nothing to catch on the other passes.
            if (Event.current == null || Event.current.type != EventType.Repaint) return true;
            // UIKit.Scale turns logical sizes into screen pixels for pads, gaps and radii below.
            float S = UIKit.Scale;
            // Finds the catalogue row whose kind and value match. The first such row wins, and the
            // result is -1 when no row matches or either argument is null; field 0 of that row is
            // the owner's id.
            int row = RowOf(kind, val);
            string owner = row < 0 ? null : LookData.Pieces[row * 7];
            // Accent priority: the explicit col string, then the owner's catalogue accent (ColOf
            // applies its own per-kind default), then DOCTRINE when there is no owner.
            Color col_ = !string.IsNullOrEmpty(col) ? CachedHex(col) : owner != null ? ColOf(owner, DOCTRINE) : DOCTRINE;
            // A missing glyph falls back to the owner's catalogue glyph in field 5.
            if (string.IsNullOrEmpty(glyph) && owner != null) glyph = LookData.Pieces[row * 7 + 5];

            // Clip-art first: a known sprite draws for these kinds.
            if (!string.IsNullOrEmpty(val))
            {
                // Maps a kind to the art type passed to MarketArt.Draw; theme, wall, backdrop,
                // lens and sigil get -1 and skip clip art.
                int t = kind == "chip" ? 2 : kind == "doctrine" ? 3
                      : kind == "music" ? 4 : kind == "title" ? 5
                      : kind == "badge" ? 6 : kind == "token" ? 7 : -1;
                if (t >= 0)
                {
                    // The art is drawn in the largest square centred in r, e.g. a 120×40 row gives
                    // a 40×40 square.
                    float size = Mathf.Min(r.width, r.height);
                    var ar = new Rect(r.center.x - size / 2f, r.center.y - size / 2f, size, size);
                    // When MarketArt.Draw returns false (no sprite for this value), control falls
                    // through to the procedural drawing below.
                    if (MarketArt.Draw(ar, t, val, col, name))
                    {
                        // A title prints its name as a plate under the glyph,
                        // sized to it and clamped to the row.
                        if (t == 5)
                        {
                            // The title text is the explicit name, else the owner's catalogue
                            // name, else an empty string.
                            string n = !string.IsNullOrEmpty(name) ? name : owner != null ? NameOf(owner) : "";
                            float w = Mathf.Min(r.width, CuratorLine.TitleChipWidth(n));
                            float h = CuratorLine.TitleChipHeight();
                            // The chip is centred horizontally, and its vertical centre sits 78%
                            // of the way down the art square; with size 100 at ar.y 0 and a chip
                            // 20 high it spans y 68 to 88.
                            CuratorLine.TitleChip(new Rect(r.center.x - w / 2f, ar.y + size * 0.78f - h / 2f, w, h), n, null);
                        }
                        return true;
                    }
                }
            }

            switch (kind)
            {
                // Bars of equal width, one per palette colour, separated by gap inside a padded
                // frame. With r.width 100, S 1 and three colours: pad 5.5, gap 2, each bar (100 −
                // 11 − 4) / 3 ≈ 28.3 wide.
                case "theme": // the palette as a row of bars
                    Frame(r, PREV_BORDER, clear: false, 8f);
                    // Palette priority: the explicit pal, then the owner's field 6, then a
                    // built-in three-colour palette.
                    var cs = PalColors(!string.IsNullOrEmpty(pal) ? pal : owner != null ? LookData.Pieces[row * 7 + 6] : "#16314f|#2fa0f2|#39d8e0");
                    float pad = 4f * S + 1.5f * S, gap = 2f * S;
                    float sw = (r.width - 2f * pad - gap * (cs.Length - 1)) / Mathf.Max(1, cs.Length);
                    for (int q = 0; q < cs.Length; q++)
                        GUI.DrawTexture(new Rect(r.x + pad + q * (sw + gap), r.y + pad, sw, r.height - 2f * pad), UIKit.Solid(cs[q]));
                    return true;

                case "wall":
                    // The owner id is used as the look key at 0.55 opacity, inset 1.5·S. The frame
                    // is drawn afterwards with a transparent fill, so only its border lands on top
                    // of the baked picture.
                    DrawLook(Inner(r, 1.5f * S), owner, WALL_BG, 0.55f, 10f * S);
                    Frame(r, PREV_BORDER, clear: true, 10f);
                    return true;
                case "backdrop":
                    // A backdrop bakes the owner's "#prev" key (see PrevKey) at full opacity,
                    // which gives a separate cache entry from the wall form.
                    DrawLook(Inner(r, 1.5f * S), PrevKey(owner), WALL_BG, 1.0f, 8f * S);
                    Frame(r, PREV_BORDER, clear: true, 8f);
                    return true;
                case "lens":
                    // Only rows at least 120·S wide get the baked look; smaller cells take the
                    // glow path below.
                    if (r.width >= 120f * S)
                    {
                        DrawLook(Inner(r, 1.5f * S), owner, LENS_BG, 1f, 12f * S);
                        Frame(r, PREV_BORDER, clear: true, 12f);
                        return true;
                    }
                    // A small square gets a glow and a mark instead of the baked look.
                    UIKit.DrawPanel(r, PREV_FILL, col_, 8f, 1.5f, 0f, 0f);
                    // The glow square is 1.05× the cell width and centred at 45% of its height,
                    // tinted by the accent at a third of the current GUI alpha. GUI.color is
                    // restored afterwards so later drawing is not tinted.
                    float dis = r.width * 1.05f;
                    var ld = GUI.color;
                    GUI.color = new Color(col_.r, col_.g, col_.b, ld.a / 3f);
                    GUI.DrawTexture(new Rect(r.center.x - dis / 2f, r.y + r.height * 0.45f - dis / 2f, dis, dis), NavRadial.Soft());
                    GUI.color = ld;
                    GlyphKit.Draw(r, "◎", ArchiveTheme.P.Ink, 0f, 0.46f);
                    return true;
                case "chip":
                    // Accent-bordered panel with an icon 34% of the row height, tinted with the
                    // accent while keeping the current GUI alpha.
                    UIKit.DrawPanel(r, PREV_FILL, col_, 9f, 2f, 8f, 0f);
                    var cc = GUI.color;
                    GUI.color = new Color(col_.r, col_.g, col_.b, cc.a);
                    float cz = r.height * .34f;
                    GUI.DrawTexture(new Rect(r.center.x - cz / 2f, r.center.y - cz / 2f, cz, cz), UIKit.Icon("bits"));
                    GUI.color = cc;
                    return true;

                case "sigil":
                    // Sigil: a rounded-square plate overlaid with the accent, then the glyph in
                    // the accent colour; faces is false, so no face lookup happens.
                    Plate(r, col_, shield: false);
                    PlateMark(r, owner, glyph, col_, false);
                    return true;

                case "doctrine":
                    // Doctrine always uses the fixed DOCTRINE colour and ignores col and the
                    // owner's accent.
                    Plate(r, DOCTRINE, shield: false);
                    PlateMark(r, owner, glyph, DOCTRINE, false);
                    return true;

                case "badge":
                    // Badge: the taller shield plate. faces: true lets PlateMark draw a face when
                    // the owner's value maps to one.
                    Plate(r, col_, shield: true);
                    PlateMark(r, owner, glyph, col_, true);
                    return true;

                case "token": // spins only under Animate
                    // The coin's flip depends on Animate and the unscaled clock, so it keeps
                    // moving while the game's time scale is zero.
                    Coin(r, owner, glyph);
                    return true;

                case "title":
                    // This path is reached only when MarketArt did not draw the title art; the
                    // chip is then centred in the whole row.
                    string t = !string.IsNullOrEmpty(name) ? name : owner != null ? NameOf(owner) : "";
                    float titleW = Mathf.Min(r.width, CuratorLine.TitleChipWidth(t));
                    float titleH = CuratorLine.TitleChipHeight();
                    CuratorLine.TitleChip(new Rect(r.center.x - titleW / 2f, r.center.y - titleH / 2f, titleW, titleH), t, null);
                    return true;

                case "music": // a breathing bar row
                    Frame(r, PREV_BORDER, clear: false, 8f);
                    // Six bars 3·S wide with 2·S gaps, 6·3 + 5·2 = 28·S in total, centred in r.
                    float mb = 3f * S, g2 = 2f * S;
                    float width = 6f * mb + 5f * g2;
                    float bx = r.center.x - width / 2f;
                    // With Animate off the phase is pinned at 0.25, which gives a fixed bar shape
                    // instead of motion.
                    float ph = Animate ? Time.unscaledTime : 0.25f;
                    for (int i = 0; i < 6; i++)
                    {
                        // Each bar lags the one before it by 0.12 of a cycle, so the peak travels
                        // along the row.
                        float p = Mathf.Repeat(ph - i * 0.12f, 1f);
                        // The height fraction swings between 0.25 (p = 0, cos 1) and 0.80 (p =
                        // 0.5, cos −1) of the row height.
                        float hp = 0.25f + 0.55f * .5f * (1f - Mathf.Cos(p * Mathf.PI * 2f));
                        float hh = r.height * hp;
                        GUI.DrawTexture(new Rect(bx + i * (mb + g2), r.center.y - hh / 2f, mb, hh), UIKit.Solid(col_));
                    }
                    // The music mark in the corner.
                    var pa = GUI.color;
                    // The corner icon uses the accent at 90% of the current alpha, and GUI.color
                    // is restored right after it.
                    GUI.color = new Color(col_.r, col_.g, col_.b, 0.9f * pa.a);
                    float pz = r.height * 0.34f;
                    GUI.DrawTexture(new Rect(r.x + 3f * S, r.y + 3f * S, pz, pz), UIKit.Icon("music"));
                    GUI.color = pa;
                    return true;

                default: return true;
            }
        }

        /// <summary>
        /// Draws the authored sprite for a badge or token piece, centred and square
        /// in <paramref name="r"/>. False for any other kind or an unknown id.
        /// </summary>
        public static bool DrawPieceArt(Rect r, string pieceId)
        {
            // Only badge and token rows have piece art; unknown ids and other kinds return false
            // without drawing.
            int row = Row(pieceId);
            if (row < 0) return false;
            var p = LookData.Pieces;
            int o = row * 7;
            string kind = p[o + 1];
            int t = kind == "badge" ? 6
                  : kind == "token" ? 7 : -1;
            if (t < 0) return false;
            float size = Mathf.Min(r.width, r.height);
            // Passes the row's value (field 2), accent (field 4) and name (field 3) to MarketArt.
            return MarketArt.Draw(new Rect(r.center.x - size / 2f, r.center.y - size / 2f, size, size), t,
                p[o + 2], p[o + 4], p[o + 3]);
        }

        /// <summary>
        /// Draws any piece's swatch from the catalogue's own fields.
        /// </summary>
        public static bool DrawSwatch(Rect r, string pieceId)
        {
            int row = Row(pieceId);
            if (row < 0) return false;
            var p = LookData.Pieces;
            int o = row * 7;
            // Maps catalogue fields onto the main overload: kind 1, value 2, accent 4, palette 6,
            // glyph 5, name 3.
            return DrawSwatch(r, p[o + 1], p[o + 2], p[o + 4], p[o + 6], p[o + 5], p[o + 3]);
        }

        /// <summary>
        /// Shrinks a rect by s on every side, e.g. 100×40 with s 1.5 gives 97×37 at (1.5, 1.5).
        /// </summary>
        private static Rect Inner(Rect r, float s) { return new Rect(r.x + s, r.y + s, r.width - 2 * s, r.height - 2 * s); }

        /// <summary>
        /// A clear frame has a fully transparent fill, so only the 1.5-wide border is drawn over
        /// whatever is already there.
        /// </summary>
        static void Frame(Rect r, Color border, bool clear = false, float radius = 8f)
        { UIKit.DrawPanel(r, clear ? new Color(0, 0, 0, 0) : PREV_FILL, border, radius, 1.5f, 0, 0); }

        /// <summary>
        /// Memoises Hex per string; a malformed string is cached as gray as well.
        /// </summary>
        static Color CachedHex(string h)
        {
            if (_hex.TryGetValue(h, out var c)) return c;
            c = Hex(h);
            _hex[h] = c;
            return c;
        }

        /// <summary>
        /// Splits on '|' and trims each part, so "#16314f|#2fa0f2|#39d8e0" gives three colours; any
        /// part Hex cannot parse becomes gray.
        /// </summary>
        static Color[] PalColors(string pal)
        {
            if (_pal.TryGetValue(pal, out var cs)) return cs;
            var parts = pal.Split('|');
            cs = new Color[parts.Length];
            for (int k = 0; k < parts.Length; k++) cs[k] = Hex(parts[k].Trim());
            _pal[pal] = cs;
            return cs;
        }

        /// <summary>
        /// Draws the look evaluated over <paramref name="key"/> at
        /// <paramref name="opacity"/>, rounded-square masked to
        /// <paramref name="radius"/>, and bakes it into the LRU cache.
        /// </summary>
        public static void DrawLook(Rect r, string key, Color bg, float opacity, float radius)
        {
            // Draws only during Repaint and skips rects under 2 pixels on a side, which also keeps
            // BakeLook from receiving zero sizes.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (r.width < 2 || r.height < 2) return;
            // Sizes are rounded to whole pixels, so sub-pixel differences between frames still hit
            // the same cache slot.
            int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
            // A null key is cached under "" so that the string comparison below can match it.
            string k = key ?? "";
            // The tick rises on every call and serves as the LRU clock; a hit stamps its slot with
            // the current tick.
            _lookTick++;
            Texture2D t = null;
            // Linear search over all 64 slots; opacity matches within 0.0001 to allow for float
            // noise.
            for (int i = 0; i < LOOK_SLOTS; i++)
                if (_lt[i] != null && _lw[i] == w && _lh[i] == h && Mathf.Abs(_lo[i] - opacity) < .0001f
                    && string.Equals(_lk[i], k, StringComparison.Ordinal))
                { t = _lt[i]; _luse[i] = _lookTick; break; }
            // One bake per frame: a hit is free, only a miss allocates.
            if (t == null && _lookFrame != Time.frameCount)
            {
                // The frame is marked before baking, so any further miss in the same frame draws
                // the flat placeholder instead of baking again.
                _lookFrame = Time.frameCount;
                int slot = 0;
                // Victim choice: if any slot is free, the last free slot found; otherwise the
                // occupied slot with the smallest last-use tick, with slot 0 as the starting
                // candidate.
                for (int i = 1; i < LOOK_SLOTS; i++) if (_lt[i] == null || (_lt[slot] != null && _luse[i] < _luse[slot])) slot = i;
                // The evicted texture is destroyed explicitly, since dropping the reference alone
                // would not release the Unity object.
                if (_lt[slot] != null) { UnityEngine.Object.Destroy(_lt[slot]); _lt[slot] = null; }
                t = BakeLook(k, w, h, bg, opacity, radius);
                _lk[slot] = k; _lw[slot] = w; _lh[slot] = h; _lo[slot] = opacity; _lt[slot] = t; _luse[slot] = _lookTick;
            }
            // On a miss whose bake budget is already spent, a flat bg panel stands in until a
            // later frame bakes; the radius is divided by the scale that callers such as
            // DrawSwatch already multiplied in.
            if (t != null) GUI.DrawTexture(r, t);
            else UIKit.DrawPanel(r, bg, bg, radius / Mathf.Max(0.01f, UIKit.Scale), 0.01f, 0f, 0f);
        }

        static Texture2D BakeLook(string key, int w, int h, Color bg, float opacity, float radius)
        {
            // Density-aware: bakes at native pixels; coordinates stay logical.
            float ks = Mathf.Max(0.5f, UIKit.Scale), lw = w / ks, lh = h / ks, inv = 1f / ks;
            // One scratch pixel buffer is shared across bakes and reallocated only when the pixel
            // count changes.
            if (_lookPx == null || _lookPx.Length != w * h) _lookPx = new Color32[w * h];
            bool any = LayerCount(key) > 0;   // an undefined key is the plain surface, not an error
            // The corner radius is in native pixels and is clamped to half the smaller side, so a
            // large radius on a thin strip gives round ends.
            float cx = w * .5f, cy = h * .5f, rr = Mathf.Min(radius, Mathf.Min(cx, cy));
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float hr = bg.r, hg = bg.g, hb = bg.b;
                    int fy = h - 1 - y;   // texture rows run bottom-up
                    // Eval runs with time 0 and animation off, so a baked swatch is a still frame.
                    // Its premultiplied colour is laid over bg: out = le·opacity + bg·(1 −
                    // le.w·opacity).
                    if (any) { var le = Eval(key, (x + .5f) / ks, (fy + .5f) / ks, lw, lh, inv, 0f, false); float ha = le.w * opacity; hr = hr * (1 - ha) + le.x * opacity; hg = hg * (1 - ha) + le.y * opacity; hb = hb * (1 - ha) + le.z * opacity; }
                    // Signed distance to the rounded rectangle, negative inside; Sat(0.5 − d)
                    // gives a one-pixel antialiased edge, and bg.a scales the whole mask.
                    float qx = Mathf.Abs(x + .5f - cx) - (cx - rr), qy = Mathf.Abs(fy + .5f - cy) - (cy - rr);
                    float d = Mathf.Sqrt(Mathf.Max(qx, 0) * Mathf.Max(qx, 0) + Mathf.Max(qy, 0) * Mathf.Max(qy, 0)) + Mathf.Min(Mathf.Max(qx, qy), 0) - rr;
                    float a = Sat(.5f - d) * bg.a;
                    // Colour channels are stored straight (not multiplied by the mask alpha) with
                    // round-to-nearest to bytes.
                    _lookPx[y * w + x] = new Color32((byte)(Sat(hr) * 255 + .5f), (byte)(Sat(hg) * 255 + .5f), (byte)(Sat(hb) * 255 + .5f), (byte)(a * 255 + .5f));
                }
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear; t.name = "ui-look-swatch";
            t.SetPixels32(_lookPx);
            // makeNoLongerReadable drops the CPU copy after the upload; the texture cannot be read
            // back afterwards.
            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return t;
        }

        static Texture2D PlateTex(Color c, bool shield)
        {
            // Packs each channel quantised to 8 bits (red from bit 17, green from bit 9, blue from
            // bit 1) plus the shape in bit 0; pure red as a shield gives 255·2^17 + 1 = 33423361.
            // Alpha is ignored, and colours that round to the same bytes share a texture.
            long k = ((long)Mathf.RoundToInt(Sat(c.r) * 255) << 17) | ((long)Mathf.RoundToInt(Sat(c.g) * 255) << 9)
                   | ((long)Mathf.RoundToInt(Sat(c.b) * 255) << 1) | (shield ? 1L : 0L);
            // The t != null test also catches a cached texture that has been destroyed, which
            // Unity compares equal to null, and bakes it again.
            if (_plates.TryGetValue(k, out var t) && t != null) return t;
            var px = PlatePixels(c, shield, out int W, out int th);
            t = new Texture2D(W, th, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear; t.name = "ui-plate";
            t.SetPixels32(px); t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            _plates[k] = t;
            return t;
        }

        internal static Color32[] PlatePixels(Color c, bool shield, out int W, out int th)
        {
            // Plates are 92 pixels wide; a shield is 100 tall and a plain plate square, the same
            // 100/92 ratio PlateRect uses.
            W = 92;
            th = shield ? 100 : W;
            float rw = W, rh = th;
            var px = new Color32[W * th];
            var base0 = Hex("#20406e"); var base1 = Hex("#0d1f3c");
            // Gradient direction at 160°, with sa and −cos as the x and y parts; half is the
            // length of the plate's projection onto that direction.
            float ang = 160 * Mathf.Deg2Rad, sa = Mathf.Sin(ang), ca = -Mathf.Cos(ang);
            float half = Mathf.Abs(rw * sa) + Mathf.Abs(rh * ca);
            for (int y = 0; y < th; y++)
                for (int x = 0; x < W; x++)
                {
                    // py counts rows from the top of the plate, because texture rows are stored
                    // bottom-up.
                    float px_ = x + .5f, py = th - 1 - y + .5f;
                    float a;
                    if (shield)
                    {
                        // flat top, pointing down
                        float nx = px_ / rw, ny = py / rh;
                        // In units of the plate size, the top boundary is at ny 0 in the middle
                        // and 0.14 at the sides, and the bottom boundary falls from 1 at the
                        // middle to 0.62 at the sides.
                        float v = ny - 0.14f * Mathf.Abs(nx - 0.5f) / 0.5f;                       // top
                        float lo = 1f - ny - 0.38f * Mathf.Abs(nx - 0.5f) / 0.5f;                 // bottom tip
                        // The coverage is the product of three soft edges (top, bottom tip and the
                        // left/right sides), each about one pixel wide.
                        a = Sat(v * rh + .5f) * Sat(lo * rh + .5f) * Sat(Mathf.Min(nx, 1f - nx) * rw + .5f);
                    }
                    else
                    {
                        // A plain plate is a rounded square with a 20-pixel corner radius, using
                        // the same distance test as BakeLook.
                        float rad = 20f;
                        float qx = Mathf.Abs(px_ - rw / 2) - (rw / 2 - rad), qy = Mathf.Abs(py - rh / 2) - (rh / 2 - rad);
                        float d = Mathf.Sqrt(Mathf.Max(qx, 0) * Mathf.Max(qx, 0) + Mathf.Max(qy, 0) * Mathf.Max(qy, 0)) + Mathf.Min(Mathf.Max(qx, qy), 0) - rad;
                        a = Sat(.5f - d);
                    }
                    // Pixels outside the shape are written fully transparent and skip the shading.
                    if (a <= 0) { px[y * W + x] = new Color32(0, 0, 0, 0); continue; }
                    // Position along the 160° direction mapped to 0..1 and divided by 0.6, so the
                    // body gradient reaches base1 60% of the way across and holds there.
                    float t = Sat((((px_ - rw / 2) * sa) + ((py - rh / 2) * ca) + half / 2) / half / 0.6f);
                    var body = Color.Lerp(base0, base1, t);
                    // overlay blend of the accent over the body gradient
                    float cr = Ov(c.r, body.r), cg = Ov(c.g, body.g), cbb = Ov(c.b, body.b);
                    // Darkening driven by distance from the bottom edge through erfc: 22.5% at 16
                    // pixels from the bottom, rising toward 45% at the edge and fading toward 0
                    // higher up.
                    float inset = ((rh - py) / 2 - 8) / 9.899496f, ins = 0.225f * (inset >= 0 ? Erfc(inset) : 2 - Erfc(-inset));
                    cr *= 1 - ins; cg *= 1 - ins; cbb *= 1 - ins;      // inset shadow
                    // Pixels within 5 pixels of the bounding box edge are lifted 16% toward white.
                    // The test uses the box rather than the shield outline.
                    float rim = Mathf.Min(Mathf.Min(px_, rw - px_), Mathf.Min(py, rh - py)) / 2f < 2.5f ? 0.16f : 0f;
                    cr += (1 - cr) * rim; cg += (1 - cg) * rim; cbb += (1 - cbb) * rim;
                    px[y * W + x] = new Color32((byte)(Sat(cr) * 255 + .5f), (byte)(Sat(cg) * 255 + .5f), (byte)(Sat(cbb) * 255 + .5f), (byte)(a * 255 + .5f));
                }
            return px;
        }

        static float Ov(float cb, float cs)
        { return cb <= 0.5f ? 2f * cs * cb : 1f - 2f * (1f - cs) * (1 - cb); }

        static Rect PlateRect(Rect r, bool shield)
        {
            // Fits the largest plate with the texture's aspect inside r; a 60×60 cell gives a
            // 55.2×60 shield or a 60×60 plain plate.
            float k = shield ? 100 / 92f : 1;
            float w = Mathf.Min(r.width, r.height / k), h = w * k;
            return new Rect(r.center.x - w / 2, r.center.y - h / 2, w, h);
        }

        /// <summary>The plate. Cached per (colour × shape).</summary>
        static void Plate(Rect r, Color c, bool shield)
        { GUI.DrawTexture(PlateRect(r, shield), PlateTex(c, shield)); }

        /// <summary>The plate's glyph, with a drop shadow.</summary>
        static void PlateMark(Rect r, string id, string glyph, Color c, bool faces)
        {
            // Glyph geometry uses a 46-unit grid across the plate: a 26×24 box centred on the
            // plate.
            var pr = PlateRect(r, faces);
            float rf = pr.width / 46f;
            var fr = new Rect(pr.center.x - 13 * rf, pr.center.y - 12 * rf, 26 * rf, 24 * rf);
            // A face is used only for shield plates with a known owner whose catalogue value
            // appears in FaceOf; otherwise the glyph string is drawn.
            int fi = faces && id != null ? FaceOf(ValOf(id)) : -1;
            if (fi >= 0)
            { GlyphKit.DrawFace(new Rect(fr.x, fr.y + 1 * rf, fr.width, fr.height), fi, new Color(0, 0, 0, 0.55f), 12f / 13f); GlyphKit.DrawFace(fr, fi, c, 12f / 13f); return; }
            // The glyph shadow is 70% black and 1.5 units lower, drawn before the coloured glyph.
            GlyphKit.Draw(new Rect(fr.x, fr.y + 1.5f * rf, fr.width, fr.height), glyph, new Color(0, 0, 0, .7f), 0, 5f / 6f);
            GlyphKit.Draw(fr, glyph, c, 9f * rf / Mathf.Max(0.01f, UIKit.Scale), 5f / 6f);
        }

        /// <summary>
        /// A single coin texture shared by every token; its colours are fixed, so it is built only
        /// once.
        /// </summary>
        static Texture2D _coin;
        static Texture2D CoinTex()
        {
            if (_coin != null) return _coin;
            var px = CoinPixels(out int S);
            _coin = new Texture2D(S, S, TextureFormat.RGBA32, false);
            _coin.wrapMode = TextureWrapMode.Clamp; _coin.filterMode = FilterMode.Bilinear; _coin.name = "ui-coin";
            _coin.SetPixels32(px); _coin.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return _coin;
        }

        // A gold disc with a radial ramp, a top light, a dark edge and a soft drop shadow.
        internal static Color32[] CoinPixels(out int size)
        {
            // A 104-pixel square holding a disc of radius 46 centred at 52, which leaves a 6-pixel
            // margin for the shadow.
            size = 104;
            int S = size;
            var px = new Color32[S * S];
            var ramp = new[] { Hex("#ffe9b0"), Hex("#d8a640"), Hex("#8a651e"), Hex("#5c430f") };
            var stop = new[] { 0f, .46f, .78f, 1f };
            var coin = new Color(0.47058824f, 0.3372549f, 0.07058824f, 0.85f);     // the dark edge
            var hl = new Color(1f, 0.9019608f, 0.627451f, 0.5f);                     // the top light
            // The ramp is measured from a light point at (37.28, 33.6), above and left of the
            // centre. R, its distance to the far corner (98, 98), is about 88.5 and normalises the
            // ramp to 0..1.
            float rad = 46, pad = 6 + rad, litX = 6 + 0.68f * rad, litY = 6 + 0.6f * rad;
            float R = Mathf.Sqrt((6 + 2 * rad - litX) * (6 + 2 * rad - litX) + (6 + 2 * rad - litY) * (6 + 2 * rad - litY));
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float px_ = x + .5f, py = S - 1 - y + .5f;
                    float dd = Mathf.Sqrt((px_ - pad) * (px_ - pad) + (py - pad) * (py - pad));
                    // Disc coverage with a one-pixel antialiased rim.
                    float disc = Sat(rad - dd + .5f);
                    float sh = Mathf.Sqrt((px_ - pad) * (px_ - pad) + (py - pad - 4) * (py - pad - 4)) - rad;
                    // Shadow from a circle moved 4 pixels down, at most 0.25 alpha at its rim and
                    // fading through erfc with σ = 5; multiplying by (1 − disc) keeps it outside
                    // the disc.
                    float sa = .25f * Erfc(Mathf.Max(sh, 0) / 7.0710683f) * (1 - disc);
                    float cr = 0, cg = 0, cb = 0, a = sa;
                    if (disc > 0)
                    {
                        float t = Mathf.Sqrt((px_ - litX) * (px_ - litX) + (py - litY) * (py - litY)) / R;
                        var c = ramp[3];
                        // Piecewise-linear ramp through stops 0, 0.46, 0.78 and 1; a t past 1
                        // keeps the darkest colour.
                        for (int k = 1; k < 4; k++) if (t <= stop[k]) { c = Color.Lerp(ramp[k - 1], ramp[k], (t - stop[k - 1]) / (stop[k] - stop[k - 1])); break; }
                        // ins is half the distance to the rim: within 10 pixels the top light is
                        // blended in at 50%, and within 6 pixels the dark edge at 85% is applied
                        // afterwards, so the outermost ring ends up dark.
                        float ins = (rad - dd) / 2;
                        if (ins < 5) c = Color.Lerp(c, new Color(hl.r, hl.g, hl.b), hl.a);
                        if (ins < 3) c = Color.Lerp(c, new Color(coin.r, coin.g, coin.b), coin.a);
                        cr = c.r * disc; cg = c.g * disc; cb = c.b * disc;
                        a = disc + sa * (1 - disc);
                        // Colour is premultiplied by disc and combined with the black shadow, then
                        // divided by the total alpha so the texture holds straight alpha; a fully
                        // covered pixel gives a = 1 and keeps its colour.
                        if (a > .0001f) { cr /= a; cg /= a; cb /= a; }                   // un-premultiplied
                    }
                    px[y * S + x] = new Color32((byte)(Sat(cr) * 255 + .5f), (byte)(Sat(cg) * 255 + .5f), (byte)(Sat(cb) * 255 + .5f), (byte)(Sat(a) * 255 + .5f));
                }
            return px;
        }

        static void Coin(Rect r, string id, string glyph)
        {
            // The 92-pixel disc diameter fills u, so the whole 104-pixel texture is drawn 104/92
            // larger and the shadow margin spills outside the cell.
            float u = Mathf.Min(r.width, r.height), tex = u * 104f / 92f;
            var core = new Rect(r.center.x - u / 2, r.center.y - u / 2, u, u);
            // A 4.6-second cycle: hold until 58%, turn to 180° by 72%, turn on to 360° by 86%,
            // then hold. At ph 0.65 the eased half gives 90°.
            float ph = Animate ? Mathf.Repeat(Time.unscaledTime / 4.6f, 1f) : 0;
            float fa = 0;                                                    // hold, flip away, flip back, hold
            if (ph > .58f && ph < .72f) fa = 180 * Ease((ph - .58f) / .14f);
            else if (ph >= .72f && ph < .86f) fa = 180 + 180 * Ease((ph - .72f) / .14f);
            float cs = Mathf.Cos(fa * Mathf.Deg2Rad);
            // The horizontal scale is kept at least 0.02 in size with its sign, so the matrix
            // never collapses to zero width when the coin is edge-on.
            if (Mathf.Abs(cs) < .02f) cs = .02f * Mathf.Sign(cs == 0 ? 1 : cs);

            var old = GUI.matrix;
            // ScaleAroundPivot changes GUI.matrix; every exit below restores the saved matrix. A
            // negative cosine mirrors the coin, which looks like its back face.
            GUIUtility.ScaleAroundPivot(new Vector2(cs, 1), core.center);
            var facet = new Rect(core.center.x - tex / 2, core.center.y - tex / 2, tex, tex);
            GUI.DrawTexture(facet, CoinTex());

            float rf = u / 46f;
            var fr = new Rect(core.center.x - 13 * rf, core.center.y - 12 * rf, 26 * rf, 24 * rf);
            // Tokens look up a face for any known owner, with no faces flag as plates have.
            int fi = id != null ? FaceOf(ValOf(id)) : -1;
            // The face path restores the matrix before its early return.
            if (fi >= 0) { GlyphKit.DrawFace(new Rect(fr.x, fr.y + 1 * rf, fr.width, fr.height), fi, new Color(1, 1, 1, .45f), 12f / 13f); GlyphKit.DrawFace(fr, fi, COIN_INK, 12f / 13f); GUI.matrix = old; return; }
            GlyphKit.Draw(new Rect(fr.x, fr.y + 1 * rf, fr.width, fr.height), glyph, new Color(1, 1, 1, .45f), 0, 5f / 6f);
            GlyphKit.Draw(fr, glyph, COIN_INK, 0, 5f / 6f);
            GUI.matrix = old;
        }

        // --------------------------------------------------------------- equip state

        public static Action Changed;
        /// <summary>
        /// Called with the equipped music id after music changes; its exceptions are caught and
        /// logged by type name only.
        /// </summary>
        public static Action<string> MusicHook;

        /// <summary>
        /// Bumps on every state change, so drawers know to repaint.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// Equipped id per kind, filled lazily from PlayerPrefs and holding only ids that passed
        /// Sanitize.
        /// </summary>
        static readonly Dictionary<string, string> _eq = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Memoised "eq_" + kind preference names, so repeated lookups do not build new strings.
        /// </summary>
        static readonly Dictionary<string, string> _prefKey = new Dictionary<string, string>(StringComparer.Ordinal);

        static string PrefKey(string kind)
        {
            if (!_prefKey.TryGetValue(kind, out var k)) { k = "eq_" + kind; _prefKey[kind] = k; }
            return k;
        }

        /// <summary>
        /// The equipped piece id for a kind — always a valid id of that kind or
        /// "", because a stale preference (a piece that left the catalogue) must
        /// never surface. PlayerPrefs failures read as empty.
        /// </summary>
        public static string Equipped(string kind)
        {
            if (string.IsNullOrEmpty(kind)) return "";
            if (_eq.TryGetValue(kind, out var id)) return id;
            // Any exception from PlayerPrefs reads as no preference.
            try { id = PlayerPrefs.GetString(PrefKey(kind), ""); } catch { id = ""; }
            // The sanitised result is cached even when empty, so a stale preference is read only
            // once; the stored preference itself is not removed here.
            id = Sanitize(kind, id);
            _eq[kind] = id;
            return id;
        }

        public static string Wall => Equipped("wall");
        public static string Backdrop => Equipped("backdrop");
        public static string Lens    => Equipped("lens");
        public static string Sigil   => Equipped("sigil");
        public static string Chip    => Equipped("chip");
        public static string Music   => Equipped("music");
        public static string Title   => Equipped("title");
        public static string Badge   => Equipped("badge");
        public static string Token   => Equipped("token");
        /// <summary>
        /// The nine kinds kept here; theme is handled by ArchiveTheme instead.
        /// </summary>
        public static readonly string[] Kinds = { "wall", "backdrop", "lens", "sigil", "chip", "music", "title", "badge", "token" };
        /// <summary>
        /// Drives the music bars, the coin flip and the _LyAnim material flag; baked swatches
        /// ignore it.
        /// </summary>
        public static bool Animate = true;

        /// <summary>
        /// Adopts a reported piece: persists it, raises <see cref="Version"/>,
        /// and for music calls <see cref="MusicHook"/>. A theme goes to ArchiveTheme.
        /// </summary>
        public static void Mirror(string kind, string pieceId)
        {
            // Themes are not stored here; the version bump and Changed event still fire.
            if (kind == "theme") { ArchiveTheme.ApplyPiece(pieceId); Version++; Changed?.Invoke(); return; }
            // An unknown kind returns before any state changes, events or version bump.
            if (Array.IndexOf(Kinds, kind) < 0) return;
            // PlayerPrefs.Save runs only when Store actually changed something.
            if (Store(kind, pieceId)) { try { PlayerPrefs.Save(); } catch { } }
            // The music hook runs on every music report, changed or not, and always receives the
            // sanitised id.
            if (kind == "music" && MusicHook != null) { try { MusicHook(Equipped("music")); } catch (Exception e) { UnityEngine.Debug.LogWarning("[LOOKS] music hook: " + e.GetType().Name); } }
            // Version rises even when the reported piece was already equipped.
            Version++;
            Changed?.Invoke();
        }

        /// <summary>
        /// Bulk path: the same per-kind adoption and persistence as
        /// <see cref="Mirror"/> for every looks kind, one save, one music hook,
        /// one version bump. The theme goes to ArchiveTheme.SyncPiece.
        /// </summary>
        public static void MirrorAll(Func<string, string> equippedOf)
        {
            if (equippedOf == null) return;
            bool saved = false;
            // A delegate that throws for a kind counts as null, which Sanitize turns into "" and
            // so unequips that kind.
            foreach (var kind in Kinds) { string pm = null; try { pm = equippedOf(kind); } catch { } saved |= Store(kind, pm); }
            if (saved) { try { PlayerPrefs.Save(); } catch { } }
            // A failing theme lookup passes null to ArchiveTheme.SyncPiece.
            string th = null; try { th = equippedOf("theme"); } catch { }
            ArchiveTheme.SyncPiece(th);
            // Unlike Mirror, the hook runs whenever it is set, even if music was not among the
            // changes.
            if (MusicHook != null) { try { MusicHook(Equipped("music")); } catch (Exception e) { UnityEngine.Debug.LogWarning("[LOOKS] music hook: " + e.GetType().Name); } }
            Version++; Changed?.Invoke();
        }

        static bool Store(string kind, string pieceId)
        {
            string id = Sanitize(kind, pieceId);
            // Calling Equipped first loads the current value from PlayerPrefs, so the comparison
            // is against the real prior state.
            if (Equipped(kind) == id) return false;
            _eq[kind] = id;
            try { if (id.Length == 0) PlayerPrefs.DeleteKey(PrefKey(kind)); else PlayerPrefs.SetString(PrefKey(kind), id); } catch { }
            return true;
        }

        static string Sanitize(string kind, string id)
        {
            // Null or empty, an unknown id, or an id whose row has a different kind all give "",
            // meaning nothing is equipped.
            if (string.IsNullOrEmpty(id)) return "";
            int row = Row(id);
            return row >= 0 && LookData.Pieces[row * 7 + 1] == kind ? LookData.Pieces[row * 7] : "";
        }

        // ------------------------------------------------------- piece registry

        static Dictionary<string, int> _row;
        /// <summary>
        /// kind → (value → row), used by RowOf to find the owner of a swatch.
        /// </summary>
        static Dictionary<string, Dictionary<string, int>> _kv;

        static void Index()
        {
            // Both indexes are built once, on first use.
            if (_row != null) return;
            var p = LookData.Pieces;
            _row = new Dictionary<string, int>(StringComparer.Ordinal);
            _kv = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            // Steps through Pieces seven strings per row.
            for (int i = 0; i * 7 < p.Length; i++)
            {
                // A duplicated id keeps its first row, and a duplicated (kind, value) pair also
                // keeps the first.
                if (!_row.ContainsKey(p[i * 7])) _row[p[i * 7]] = i;                       // the first row wins
                if (!_kv.TryGetValue(p[i * 7 + 1], out var m)) { m = new Dictionary<string, int>(StringComparer.Ordinal); _kv[p[i * 7 + 1]] = m; }
                if (!m.ContainsKey(p[i * 7 + 2])) m[p[i * 7 + 2]] = i;
            }
        }

        /// <summary>
        /// Row number for an id, or -1 for null or an unknown id.
        /// </summary>
        static int Row(string id)  { Index(); return id != null && _row.TryGetValue(id, out var i) ? i : -1; }
        static int RowOf(string kind, string val)
        { Index(); return kind != null && val != null && _kv.TryGetValue(kind, out var m) && m.TryGetValue(val, out var i) ? i : -1; }

        /// <summary>
        /// The backdrop render key for a piece: its id with "#prev". Null for null.
        /// </summary>
        static readonly Dictionary<string, string> _prevKey = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Memoised id + "#prev" strings, so the backdrop key is not rebuilt on every repaint.
        /// </summary>
        static string PrevKey(string id)
        {
            if (id == null) return null;
            if (!_prevKey.TryGetValue(id, out var s)) { s = id + "#prev"; _prevKey[id] = s; }
            return s;
        }

        /// <summary>
        /// Field f of a piece's row, or "" when the id is unknown.
        /// </summary>
        static string Field(string id, int f) { int r = Row(id); return r >= 0 ? LookData.Pieces[r * 7 + f] : ""; }

        /// <summary>True once LookData carries this piece.</summary>
        public static bool Known(string pieceId) { return Row(pieceId) >= 0; }
        /// <summary>Catalogue kind.</summary>
        public static string KindOf(string pieceId)    { return Field(pieceId, 1); }
        /// <summary>Catalogue primary payload.</summary>
        public static string ValOf(string pieceId)     { return Field(pieceId, 2); }
        /// <summary>Catalogue name.</summary>
        public static string NameOf(string pieceId)    { return Field(pieceId, 3); }
        /// <summary>Catalogue fallback glyph.</summary>
        public static string GlyphOf(string pieceId)   { return Field(pieceId, 5); }

        /// <summary>The piece's authored accent, or the given fallback.</summary>
        static readonly Dictionary<string, Color> _col = new Dictionary<string, Color>(StringComparer.Ordinal);
        /// <summary>
        /// Known pieces are cached by id; an unknown id returns the fallback each time and nothing
        /// is cached for it.
        /// </summary>
        public static Color ColOf(string pieceId, Color fallback)
        {
            if (string.IsNullOrEmpty(pieceId)) return fallback;
            if (_col.TryGetValue(pieceId, out var c)) return c;
            int r = Row(pieceId);
            if (r < 0) return fallback;
            string h = LookData.Pieces[r * 7 + 4];
            // An empty colour is catalogue data: badges default to green, the rest to blue.
            if (h.Length == 0) h = LookData.Pieces[r * 7 + 1] == "badge" ? "#46e08a" : "#7fd0ff";
            _col[pieceId] = c = Hex(h);
            return c;
        }

        /// <summary>"#RGB"/"#RRGGBB"/"#RRGGBBAA" → colour; gray for anything else.</summary>
        public static Color Hex(string h)
        {
            // Anything not starting with '#' or not 3, 6 or 8 digits long is gray.
            if (string.IsNullOrEmpty(h) || h[0] != '#') return Color.gray;
            int n = h.Length - 1;
            switch (n)
            {
                case 3: case 6: case 8:
                    float[] v = { 0, 0, 0, 1 };
                    // Three-digit form reads three channels; the six- and eight-digit forms read
                    // n/2 pairs, so only the eight-digit form sets alpha and the others keep alpha
                    // 1.
                    for (int c = 0; c < (n == 3 ? 3 : n / 2); c++)
                    {
                        // In the short form each digit is doubled, so "#abc" gives 0xaa, 0xbb,
                        // 0xcc; "#2f6aa8" gives red 0x2f = 47/255 ≈ 0.184.
                        int hi = n == 3 ? HexDigit(h[1 + c]) : HexDigit(h[1 + c * 2]);
                        int lo = n == 3 ? hi : HexDigit(h[2 + c * 2]);
                        // A single bad digit makes the whole colour gray.
                        if (hi < 0 || lo < 0) return Color.gray;
                        v[c] = (hi * 16 + lo) / 255f;
                    }
                    return new Color(v[0], v[1], v[2], v[3]);
            }
            return Color.gray;
        }

        static int HexDigit(char c)
        {
            // Accepts 0–9, a–f and A–F; any other character returns -1.
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            return c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
        }

        static Dictionary<string, int> _face;

        /// <summary>
        /// A value's face index (LookData.FaceNames order), or -1 when the value
        /// has no face.
        /// </summary>
        public static int FaceOf(string val)
        {
            // Built once from LookData.FaceMap pairs of (value, face name). Names missing from
            // FaceNames are dropped, and a repeated value keeps its last mapping.
            if (_face == null)
            {
                _face = new Dictionary<string, int>(StringComparer.Ordinal);
                var m = LookData.FaceMap;
                for (int i = 0; i + 1 < m.Length; i += 2)
                {
                    int k = Array.IndexOf(LookData.FaceNames, m[i + 1]);
                    if (k >= 0) _face[m[i]] = k;
                }
            }
            return val != null && _face.TryGetValue(val, out var f) ? f : -1;
        }

        // ---------------------------------------------------------------- evaluator

        public const int MaxLayers = 16;
        /// <summary>
        /// Vertex cap per polygon; the 16-vector _poly buffer holds exactly 32 x, y pairs.
        /// </summary>
        public const int MaxPolyVerts = 32;
        static Dictionary<string, int> _set;

        /// <summary>
        /// Index of a key in LookData.SetKeys, built once on first use; a repeated key maps to its
        /// last index. Null or "" gives -1.
        /// </summary>
        static int SetIndex(string key)
        {
            if (string.IsNullOrEmpty(key)) return -1;
            if (_set == null)
            {
                _set = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int i = 0; i < LookData.SetKeys.Length; i++) _set[LookData.SetKeys[i]] = i;
            }
            return _set.TryGetValue(key, out var k) ? k : -1;
        }

        /// <summary>The number of layers a look key carries; 0 when unknown.</summary>
        public static int LayerCount(string key)
        {
            int k = SetIndex(key);
            return k >= 0 ? LookData.SetN[k] : 0;
        }

        /// <summary>
        /// Flag bits are powers of two stored in a float (slot 1 of each layer), because layers are
        /// float arrays shared with the shader.
        /// </summary>
        const float F_REPEAT = 1f, F_PXSTOPS = 2f,
                    F_POSPX = 4f, F_SIZEPX = 8f, F_TILE = 16f, F_BOX = 32f, F_GROUPEND = 64f,
                    F_ANIMGROUP = 128f, F_FARTHEST = 256f, F_INSETPX = 512f, F_SQUARE = 1024f,
                    F_CLIPLO = 2048f, F_RIGHT = 4096f, F_BOTTOM = 8192f, F_CLIPHI = 16384f,
                    F_CIRCLE = 32768f, F_POLY = 65536f;

        /// <summary>
        /// Tests a bit as floor(flags / bit) mod 2: with flags 40 (32 + 8), bit 8 gives 5 → set,
        /// while bit 16 gives 2 → clear.
        /// </summary>
        static bool Has(float flags, float bit) { return Mathf.Repeat(Mathf.Floor(flags / bit), 2f) > 0.5f; }
        /// <summary>
        /// Floored modulo that takes the sign of y, e.g. Mod(−1, 4) = 3; used to wrap phases and
        /// tiles.
        /// </summary>
        static float Mod(float x, float y) { return x - y * Mathf.Floor(x / y); }
        /// <summary>
        /// Values of 500 and above are logical pixels offset by 1000 (1012 → 12 px, 990 → −10 px);
        /// smaller values are fractions of full (0.25 of 200 → 50).
        /// </summary>
        static float Len(float v, float full) { return v >= 500f ? v - 1000f : v * full; }
        static float Sat(float x) { return x < 0f ? 0f : (x > 1f ? 1f : x); }
        /// <summary>
        /// Smoothstep: 0 at 0, 0.5 at 0.5, 1 at 1, with flat ends.
        /// </summary>
        static float Ease(float u) { return u * u * (3f - 2f * u); }
        static float Erfc(float x)
        { // closed-form erf approximation (a = 0.147), for x >= 0
            float t = x * x, p = 0.147f;
            return 1f - Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Exp(-t * (1.2732395f + p * t) / (1f + p * t))));
        }

        // Interleaved stride: LayerFloats floats per layer.
        public const int LayerFloats = 40;
        static Vector4 Pre(float[] L, int o, int ci)  // premultiplied colour ci, colours at offset 8
        { int a = o + 8 + ci * 4; float al = L[a + 3]; return new Vector4(L[a] * al, L[a + 1] * al, L[a + 2] * al, al); }
        static Vector4 Stops(float[] L, int o, float t, float eps)
        {
            // n is the stop count (1–4); ge is the last stop position in use, chosen by n.
            float f = L[o + 1], n = L[o + 2];
            float m = L[o + 24], a = L[o + 25], b = L[o + 26], g = L[o + 27];
            float ge = n > 3.5f ? g : (n > 2.5f ? b : (n > 1.5f ? a : m));
            // Repeat wraps t into [first stop, last stop); a span of 0.0001 or less is left
            // unwrapped so it cannot divide by zero.
            if (Has(f, F_REPEAT)) { float sp = ge - m; if (sp > 1e-4f) t = m + Mod(t - m, sp); }
            // Clip flags make t outside the stop range fully transparent instead of clamping to
            // the end colour.
            if (Has(f, F_CLIPLO) && t < m) return Vector4.zero;
            if (Has(f, F_CLIPHI) && t > ge) return Vector4.zero;
            var col = Pre(L, o, 0);
            if (n < 1.5f) return col;
            eps = Mathf.Max(eps, 1e-5f);
            // Each further colour is blended in by its own step over the previous one; with two
            // stops at 0 and 1, t 0.25 lies 25% of the way to colour 1.
            col = Vector4.Lerp(col, Pre(L, o, 1), Turn(t, m, a, eps));
            if (n > 2.5f) col = Vector4.Lerp(col, Pre(L, o, 2), Turn(t, a, b, eps));
            if (n > 3.5f) col = Vector4.Lerp(col, Pre(L, o, 3), Turn(t, b, g, eps));
            return col;
        }
        // The step between stops a and b; a gap narrower than eps becomes a cut
        // eps wide, so a hard stop stays crisp at any size.
        static float Turn(float t, float a, float b, float eps)
        { float d = b - a; return d >= eps ? Sat((t - a) / d) : Sat((t - 0.5f * (a + b)) / eps + 0.5f); }
        /// <summary>
        /// Extends Erfc to negative arguments with erfc(−x) = 2 − erfc(x).
        /// </summary>
        static float ErfcS(float x) { return x >= 0f ? Erfc(x) : 2f - Erfc(-x); }
        static float AnimAlpha(float[] L, int o, float time, bool anim)
        {
            // Animation fields: type, period, two alpha values, plus the onset time in slot 39.
            float aw = L[o + 28], ap = L[o + 29], aa = L[o + 30], ab = L[o + 31];
            float he = L[o + 39];
            // Animation off or type 0 leaves alpha at 1; types without a rule below also give 1.
            if (!anim || aw < 0.5f) return 1f;
            // Cycle phase u in [0, 1) from the onset; the period's sign is ignored and floored at
            // 0.001.
            float u = Mod((time - he) / Mathf.Max(Mathf.Abs(ap), 0.001f), 1f);
            // Blink alpha is ab, ramped in over the first 12% of the cycle and out over the last
            // 12%.
            if (aw < 1.5f) return ab * Sat(Mathf.Min(u, 1f - u) / 0.12f);                        // blink
            if (aw > 3.5f && aw < 4.5f) return Mathf.Lerp(aa, ab, 0.5f - 0.5f * Mathf.Cos(Mathf.PI * 2f * u)); // breathe
            // Four-step alpha over the cycle.
            if (aw > 4.5f && aw < 5.5f)
            {
                // Four-step alpha by quarter: quarter 0 gives aa, quarter 2 gives ab, quarters 1
                // and 3 the mean of the two.
                float s = Mathf.Floor(u * 4f);
                if (s < 0.5f) return aa;
                if (s > 1.5f && s < 2.5f) return ab;
                return 0.5f * (aa + ab);
            }
            return 1f;
        }
        // Polygon coverage from the signed distance to the nearest segment;
        // soft > 0 blurs the edge, otherwise a one-pixel antialiased edge.
        static float Poly(int pat, float qx, float qy, float sx, float sy, float st, float n, float soft, float pxCss)
        {
            // Vertices are normalised x, y pairs in LookData.Polys, scaled to the box by sx and
            // sy; the polygon starts at pat + st.
            var V = LookData.Polys;
            float d = 1e9f; bool inside = false;
            // Each edge runs from vertex i back to vertex i − 1, and vertex 0 joins the last
            // vertex, closing the outline.
            for (int i = 0; i < MaxPolyVerts && i < n; i++)
            {
                var a = pat + (int)st + i;
                var b = pat + (int)st + (i == 0 ? (int)n - 1 : i - 1);
                float ax = V[a * 2] * sx, ay = V[a * 2 + 1] * sy;
                float bxv = V[b * 2] * sx, bv = V[b * 2 + 1] * sy;
                float ex = bxv - ax, ey = bv - ay;
                float q = Sat(((qx - ax) * ex + (qy - ay) * ey) / Mathf.Max(ex * ex + ey * ey, 1e-6f));
                float dx = qx - ax - ex * q, dy = qy - ay - ey * q;
                d = Mathf.Min(d, Mathf.Sqrt(dx * dx + dy * dy));
                // Even-odd ray test: each edge straddling the point's y with its crossing to the
                // right toggles inside.
                if ((ay > qy) != (bv > qy) && qx < ex * (qy - ay) / (ey + (Mathf.Abs(ey) < 1e-6f ? 1e-6f : 0f)) + ax) inside = !inside;
            }
            float sd = inside ? -d : d;
            // A positive softness gives a Gaussian edge of that width; otherwise a linear ramp one
            // pixel wide, so with pxCss 0.5 a point 0.25 outside is already at 0.
            return soft > 0f ? .5f * ErfcS(sd / (soft * 1.4142137f)) : Sat(.5f - sd / pxCss);
        }

        static Vector4 Layer(float[] L, int o, int pat, float px, float py, float bw, float bh, float pxCss,
                             float time, bool anim)
        {
            // Steps in order: place the layer's box, move the sample for animation, skew, clip to
            // the box, tile, shade by kind, apply circle and polygon clips, then multiply by the
            // animation alpha.
            float kind = L[o], f = L[o + 1];
            float lx = 0, ty = 0, boxW = bw, boxH = bh;
            if (Has(f, F_BOX))
            {
                // Box placement via Len. With bw 200, x 0.1 (20), width 1050 (50) and F_RIGHT, the
                // box starts at 200 − 20 − 50 = 130.
                float guideX = Len(L[o + 32], bw), guideY = Len(L[o + 33], bh);
                float guideW = Len(L[o + 34], bw), guideH = Len(L[o + 35], bh);
                if (Has(f, F_SQUARE)) guideH = guideW;
                if (Has(f, F_RIGHT)) guideX = bw - guideX - guideW;
                if (Has(f, F_BOTTOM)) guideY = bh - guideY - guideH;
                lx = guideX; ty = guideY;
                boxW = Mathf.Max(guideW, 0.001f); boxH = Mathf.Max(guideH, 0.001f);
            }
            else if (Has(f, F_INSETPX)) // offsets given in px
            {
                // Pixel insets grow the box outward: offsets of 4 on every side put the origin at
                // (−4, −4) and add 8 to each dimension.
                lx = -L[o + 32]; ty = -L[o + 33];
                boxW = bw + L[o + 32] + L[o + 34]; boxH = bh + L[o + 33] + L[o + 35];
            }
            float x = px - lx, y = py - ty;           // element-relative
            float alpha = 1f;
            float anA = L[o + 28], anP = L[o + 29], anC0 = L[o + 30], anB = L[o + 31];
            float polySt = L[o + 36], polyN = L[o + 37], polySoft = L[o + 38];
            float onset = L[o + 39];
            // Whole-layer motion is skipped when the layer's animation belongs to a group, whose
            // alpha Eval applies at the group end instead.
            if (anim && anA > .5f && !Has(f, F_ANIMGROUP))   // whole-layer motion
            {
                float u = Mod((time - onset) / Mathf.Max(Mathf.Abs(anP), .001f), 1f);
                // Shifts y linearly from −anC0 to +anC0 over one cycle.
                if (anA < 1.5f) y -= anC0 * (1f - 2f * u);                       // wiggle
                else if (anA < 2.5f) x += anC0 * Mathf.Cos(Mathf.PI * 2f * u);   // vibrate
                else if (anA < 3.5f) { float t2 = Mod((time - onset) / Mathf.Max(2f * Mathf.Abs(anP), .001f), 1f) * 2f;
                    // Over a cycle twice the period, an eased triangle wave moves the x offset
                    // from +anC0 to −anC0 and back.
                    x -= -anC0 + 2 * anC0 * Ease(t2 > 1 ? 2 - t2 : t2); }        // shake
                else if (anA > 5.5f) // spin about (anC0, anB) of the box
                {
                    // Rotates the sample point around a pivot given as fractions of the box; the
                    // period's sign sets the direction.
                    float th = 2 * Mathf.PI * u * Mathf.Sign(anP);
                    float c1 = Mathf.Cos(th), s1 = Mathf.Sin(th), ax = anC0 * boxW, ay = anB * boxH,
                          vx = x - ax, vy = y - ay;
                    x = ax + c1 * vx + s1 * vy; y = ay - s1 * vx + c1 * vy;
                }
                // The layer's alpha comes from AnimAlpha using the same animation fields.
                alpha = AnimAlpha(L, o, time, anim);
            }
            // skewX (degrees) on gradient layers
            float skew = L[o + 7];
            // Only linear gradients shear x around the box's mid-height, since slot 7 means radius
            // y for radial layers.
            if (kind < 1.5f && Mathf.Abs(skew) > 1e-4f)
                x -= Mathf.Tan(skew * Mathf.Deg2Rad) * (y - .5f * boxH);

            // Box-placed layers of kind 4 or lower are transparent outside their box; the disc and
            // inset-glow kinds are not clipped here.
            if (Has(f, F_BOX) && kind < 4.5f) { if (x < 0 || y < 0 || x > boxW || y > boxH) return Vector4.zero; }
            if (Has(f, F_TILE)) { // periodic wrap
                // The tile size is read directly from slots 32 and 33, in the same units as x and
                // y, and the sample wraps into one tile.
                boxW = Mathf.Max(L[o + 32], .001f); boxH = Mathf.Max(L[o + 33], .001f);
                x = Mod(x, boxW); y = Mod(y, boxH);
            }

            var col = Vector4.zero;
            if (kind < 1.5f) // linear
            {
                // The angle is in degrees, 0 pointing up and 90 to the right; en is the gradient
                // length |w·sin| + |h·cos|.
                float th = L[o + 4] * Mathf.Deg2Rad, dx = Mathf.Sin(th), dy = -Mathf.Cos(th);
                float en = Mathf.Max(Mathf.Abs(boxW * dx) + Mathf.Abs(boxH * dy), .001f);
                // At 0° in a box 100 tall (y grows downward), s runs from 0 at the bottom edge to
                // 100 at the top.
                float s = (x - .5f * boxW) * dx + (y - .5f * boxH) * dy + .5f * en;
                // Pixel stops compare s directly; otherwise s and the edge width are both divided
                // by the gradient length.
                col = Has(f, F_PXSTOPS) ? Stops(L, o, s, pxCss) : Stops(L, o, s / en, pxCss / en);
            }
            else if (kind < 2.5f) // radial
            {
                // The centre is in logical pixels when F_POSPX is set, otherwise a fraction of the
                // box.
                float cxp = Has(f, F_POSPX) ? L[o + 4] : L[o + 4] * boxW, cyp = Has(f, F_POSPX) ? L[o + 5] : L[o + 5] * boxH;
                float rx, ry;
                if (Has(f, F_FARTHEST)) // farthest corner, size ignored
                { float a = Mathf.Max(cxp, boxW - cxp), b = Mathf.Max(cyp, boxH - cyp); rx = ry = Mathf.Sqrt(a * a + b * b); }
                else if (Has(f, F_SIZEPX)) { rx = L[o + 6]; ry = L[o + 7]; }
                else { rx = L[o + 6] * boxW; ry = L[o + 7] * boxH; }
                rx = Mathf.Max(rx, .001f); ry = Mathf.Max(ry, .001f);
                float fx = (x - cxp) / rx, fy = (y - cyp) / ry;
                float d = Mathf.Sqrt(fx * fx + fy * fy);
                // Stops are measured along the x radius in pixels, or as a normalised elliptical
                // distance where 1 is the ellipse edge.
                col = Has(f, F_PXSTOPS) ? Stops(L, o, d * rx, pxCss) : Stops(L, o, d, pxCss / rx);
            }
            else if (kind < 3.5f) // conic
            {
                float ex = x - L[o + 4] * boxW, ey = y - L[o + 5] * boxH;
                // The angle runs clockwise from straight up, less the start offset in slot 6.
                float ang = Mathf.Atan2(ex, -ey) * Mathf.Rad2Deg - L[o + 6];
                // The edge width is one pixel's share of the circumference at this radius, so
                // seams stay about a pixel wide at any distance.
                col = Stops(L, o, Mod(ang, 360f) / 360f, pxCss / Mathf.Max(2 * Mathf.PI * Mathf.Sqrt(ex * ex + ey * ey), .001f));
            }
            else if (kind < 4.5f) // ring, optionally dashed
            {
                float hc = .5f * boxW, ox = x - .5f * boxW, oy = y - .5f * boxH, rr = Mathf.Sqrt(ox * ox + oy * oy);
                // The ring's outer radius is half the box width and its thickness is in slot 4,
                // both edges antialiased.
                float hh = L[o + 4], frame = Sat((hc - rr) / pxCss + .5f) * Sat((rr - (hc - hh)) / pxCss + .5f);
                // Dashes alternate along the circumference with a period of 4 × thickness measured
                // at the middle radius; thickness 2 and outer radius 20 give 2π·19 / 8 ≈ 15
                // periods.
                if (L[o + 5] > .5f) frame *= Mod((Mathf.Atan2(ox, -oy) + Mathf.PI) * Mathf.Max(hc - .5f * hh, .001f) / Mathf.Max(4 * hh, .001f), 1f) >= .5f ? 1f : 0f;
                // When colour 1 has any alpha, the wedge within 45° of straight up takes colour 1
                // instead of colour 0.
                float gap = L[o + 15] > 0 && Mathf.Abs(ox) < -oy ? 1f : 0f;
                col = Vector4.Lerp(Pre(L, o, 0), Pre(L, o, 1), gap) * frame;
            }
            else if (kind > 5.5f) // inset border glow
            { float sd = Mathf.Min(Mathf.Min(x, boxW - x), Mathf.Min(y, boxH - y));
                // A band of width slot 4 inside the box edge, measured from the nearest side.
                col = Pre(L, o, 0) * (Sat(sd / pxCss + .5f) * Sat((L[o + 4] - sd) / pxCss + .5f)); }
            else // disc with border and two soft outer glows, composited back to front
            {
                float rr = .5f * boxW, ox = x - .5f * boxW, oy = y - .5f * boxH;
                // r2 is the distance outside the disc edge; ov is 0 inside and 1 outside, with a
                // one-pixel transition.
                float r2 = Mathf.Sqrt(ox * ox + oy * oy) - rr, ov = Sat(r2 / pxCss + .5f);
                var outer = Pre(L, o, 3) * (.5f * Erfc(Mathf.Max(r2, 0f) / Mathf.Max(L[o + 6] * .7071068f, .001f))) * ov;
                var inner = Pre(L, o, 2) * (.5f * Erfc(Mathf.Max(r2, 0f) / Mathf.Max(L[o + 5] * .7071068f, .001f))) * ov;
                // The border (colour 1, width slot 4) lies outside the edge; the two glows use
                // widths slot 5 (colour 2) and slot 6 (colour 3).
                var ring = Pre(L, o, 1) * Sat((L[o + 4] - r2) / pxCss + .5f) * ov;
                var body = Pre(L, o, 0) * (1f - ov);
                // Composited back to front with premultiplied "over": outer glow, inner glow,
                // border, then the body on top.
                col = outer;
                col = inner + col * (1f - inner.w);
                col = ring + col * (1f - ring.w);
                col = body + col * (1f - body.w);
            }
            if (Has(f, F_CIRCLE))
            {
                // the element's own circle clip
                float ox = x - .5f * boxW, oy = y - .5f * boxH;
                // Clips to the circle inscribed across the box width, with a one-pixel edge.
                col *= Sat((.5f * boxW - Mathf.Sqrt(ox * ox + oy * oy)) / pxCss + .5f);
            }
            if (Has(f, F_POLY))
            {
                col *= Poly(pat, x, y, boxW, boxH, polySt, polyN, polySoft, pxCss);
            }
            // The animation alpha scales all four premultiplied channels together.
            return col * alpha;
        }

        /// <summary>
        /// Evaluates a look key at content coords: premultiplied (r,g,b,coverage)
        /// in a <paramref name="bw"/>×<paramref name="bh"/> box, with
        /// <paramref name="pxCss"/> the size of one logical pixel.
        /// </summary>
        public static Vector4 Eval(string key, float px, float py, float bw, float bh, float pxCss, float time, bool anim)
        {
            int k = SetIndex(key);
            // An unknown key is fully transparent.
            if (k < 0) return Vector4.zero;
            var L = LookData.Layers;
            // At most MaxLayers layers are read; p0 is the set's first polygon vertex, shared by
            // its polygon layers.
            int o0 = LookData.SetAt[k], n = Mathf.Min(MaxLayers, LookData.SetN[k]), p0 = LookData.SetPolyAt[k];
            var acc = Vector4.zero;
            for (int i = 0; i < n; i++)
            {
                int o = (o0 + i) * LayerFloats;
                var s = Layer(L, o, p0, px, py, bw, bh, pxCss, time, anim);
                // Premultiplied "over" with the first layer at the bottom: each new layer goes on
                // top of everything before it.
                acc = s + acc * (1f - s.w);
                // A group end multiplies the whole stack so far by the group's alpha.
                float gf = L[o + 1];
                if (Has(gf, F_GROUPEND))
                {
                    // The group alpha is slot 3, or the animated alpha when the group is animated
                    // and animation is on.
                    float ga = L[o + 3];
                    if (Has(gf, F_ANIMGROUP) & anim) ga = AnimAlpha(L, o, time, anim);
                    acc *= ga;
                }
            }
            return acc;
        }

        /// <summary>
        /// Size of the look cache scanned by DrawLook and emptied by SetResonance.
        /// </summary>
        const int LOOK_SLOTS = 64;
        static int _lookTick;
        /// <summary>
        /// Shared scratch pixels for BakeLook.
        /// </summary>
        static Color32[] _lookPx;

        // ------------------------------------------------------------- material

        public const int PageCapacity = 8;   // the smaller shader's layer count
        /// <summary>
        /// One array set per capacity, allocated once and overwritten on every upload.
        /// </summary>
        static Vector4[][] _buf16;
        static Vector4[][] _buf8;
        static readonly Vector4[] _poly = new Vector4[16];
        /// <summary>
        /// Shader array names, one per four-float slice of a layer in order, so array k holds
        /// floats 4k to 4k + 3.
        /// </summary>
        static readonly string[] ARR = { "_LyA", "_LyB", "_LyC0", "_LyC1", "_LyC2", "_LyC3", "_LyT", "_LyE", "_LyG", "_LyP" };
        static int[] _ids;
        static int _idN;
        static int _idAnim;
        static int _idPoly;

        static Vector4[][] Buf(int cap)
        {
            var bufs = cap == PageCapacity ? _buf8 : _buf16;
            if (bufs != null) return bufs;
            bufs = new Vector4[ARR.Length][];
            for (int i = 0; i < bufs.Length; i++) bufs[i] = new Vector4[cap];
            if (cap == PageCapacity) _buf8 = bufs; else _buf16 = bufs;
            return bufs;
        }

        /// <summary>Uploads a look's layers to a looks material; returns the layer count.</summary>
        public static int Apply(Material m, string key) { return Apply(m, key, MaxLayers); }

        public static int Apply(Material m, string key, int capacity)
        {
            if (m == null) return 0;
            // Every capacity except PageCapacity is treated as MaxLayers.
            capacity = capacity == PageCapacity ? PageCapacity : MaxLayers;
            // Shader property ids are looked up once and reused.
            if (_ids == null)
            {
                _ids = new int[ARR.Length];
                for (int i = 0; i < ARR.Length; i++) _ids[i] = Shader.PropertyToID(ARR[i]);
                _idN = Shader.PropertyToID("_LyN");
                _idAnim = Shader.PropertyToID("_LyAnim");
                _idPoly = Shader.PropertyToID("_LyPoly");
            }
            int set = SetIndex(key);
            // A key with more layers than the shader holds is cut to capacity, and a warning is
            // logged.
            int n = set < 0 ? 0 : Mathf.Min(capacity, LookData.SetN[set]);
            if (set >= 0 && LookData.SetN[set] > capacity)
                UnityEngine.Debug.LogWarning("[LOOKS] " + key + " has " + LookData.SetN[set] + " layers; this shader holds " + capacity);
            var bufs = Buf(capacity);
            // With no layers the arrays are left untouched; only _LyN (0) and _LyAnim are written.
            if (n > 0)
            {
                var L = LookData.Layers;
                int at = LookData.SetAt[set];
                for (int k = 0; k < ARR.Length; k++)
                {
                    var arr = bufs[k];
                    for (int i = 0; i < capacity; i++)
                    {
                        // Unused slots are zeroed so stale layers from an earlier key do not
                        // linger in the arrays.
                        if (i >= n) arr[i] = Vector4.zero;
                        else { int o = (at + i) * LayerFloats + k * 4; arr[i] = new Vector4(L[o], L[o + 1], L[o + 2], L[o + 3]); }
                    }
                    m.SetVectorArray(_ids[k], arr);
                }
                var V = LookData.Polys;
                int p0 = LookData.SetPolyAt[set] * 2;
                int pn = Mathf.Min(MaxPolyVerts, LookData.SetPolyN[set]) * 2;
                for (int p = 0; p < _poly.Length; p++)
                {
                    int q = p * 4;
                    // Vertex floats are packed four to a vector: three vertices (pn 6) give (x0,
                    // y0, x1, y1) and (x2, y2, 0, 0).
                    _poly[p] = new Vector4(q < pn ? V[p0 + q] : 0f, q + 1 < pn ? V[p0 + q + 1] : 0f,
                                           q + 2 < pn ? V[p0 + q + 2] : 0f, q + 3 < pn ? V[p0 + q + 3] : 0f);
                }
                // The polygon array is only uploaded for the 16-layer shader.
                if (capacity == MaxLayers) m.SetVectorArray(_idPoly, _poly);
            }
            m.SetFloat(_idN, n);
            m.SetFloat(_idAnim, Animate ? 1f : 0f);
            return n;
        }

        // ------------------------------------------------------------- resonance

        static float _rz1 = 200f;
        static float _rz2 = 320f;

        /// <summary>A stable hue in [0, 360) from a seed string.</summary>
        public static int RigHue(string seed)
        {
            if (string.IsNullOrEmpty(seed)) seed = "0";
            // FNV-1a 32-bit over the string's UTF-16 code units, then a further shift-xor-multiply
            // mix.
            uint h = 2166136261u;
            for (int i = 0; i < seed.Length; i++) { h ^= seed[i]; h *= 16777619u; }
            uint t = h + 1831565813u;
            uint z = (t ^ (t >> 15)) * (1u | t);
            z = (z + (z ^ (z >> 7)) * (61u | z)) ^ z;
            // The 32-bit result divided by 2^32 is in [0, 1), so the hue is 0 to 359; an empty or
            // null seed hashes as "0".
            return (int)Math.Floor((z ^ (z >> 14)) / 4294967296.0 * 360.0);
        }

        /// <summary>
        /// Recolours the registered layers with two hues and their mid hue.
        /// Setting the same pair again is a no-op.
        /// </summary>
        public static void SetResonance(float hue1, float hue2)
        {
            // The same pair (within float tolerance) returns without recolouring or a version
            // bump.
            if (Mathf.Approximately(hue1, _rz1) && Mathf.Approximately(hue2, _rz2)) return;
            _rz1 = hue1; _rz2 = hue2;
            // The mid hue is the rounded plain average, so hues 350 and 10 give 180.
            float mix = (float)Math.Floor((hue1 + hue2) / 2d + 0.5);
            var L = LookData.Layers;
            var R = LookData.Rehue;
            // Rehue holds records of seven floats: set, layer, stop, which hue (1, 2 or else mid),
            // saturation, lightness, alpha. Each record overwrites one colour of the shared
            // LookData.Layers in place, so later Eval and Apply calls see it.
            for (int i = 0; i + 6 < R.Length; i += 7)
            {
                int set = (int)R[i], layer = (int)R[i + 1], stop = (int)R[i + 2], which = (int)R[i + 3];
                float hue = which == 1 ? hue1 : which == 2 ? hue2 : mix;
                var c = Hsl(hue, R[i + 4], R[i + 5]);
                int o = (LookData.SetAt[set] + layer) * LayerFloats + 8 + stop * 4;
                L[o] = c.r; L[o + 1] = c.g; L[o + 2] = c.b; L[o + 3] = R[i + 6];
            }
            // Baked swatches in the look cache are released so they bake again with the new
            // colours. Bumping the version tells drawers to repaint.
            for (int i = 0; i < LOOK_SLOTS; i++) if (_lt[i] != null) { UnityEngine.Object.Destroy(_lt[i]); _lt[i] = null; }
            Version++;
        }

        /// <summary>
        /// Each seed becomes a stable hue through RigHue.
        /// </summary>
        public static void SetResonanceSeeds(string curatorSeed, string rivalSeed)
        { SetResonance(RigHue(curatorSeed), RigHue(rivalSeed)); }

        /// <summary>HSL (degrees, 0..1, 0..1) → opaque colour.</summary>
        public static Color Hsl(float h, float s, float l)
        {
            // Wraps negative hues as well, e.g. −30 becomes 330; saturation and lightness are
            // clamped to 0..1.
            h = (h % 360f + 360f) % 360f;
            s = Mathf.Clamp01(s);
            l = Mathf.Clamp01(l);
            float a = s * Mathf.Min(l, 1f - l);
            // Channel offsets 0, 8 and 4 give red, green and blue; h 0, s 1, l 0.5 gives (1, 0,
            // 0).
            return new Color(HslF(0f, h, l, a), HslF(8f, h, l, a), HslF(4f, h, l, a), 1f);
        }

        static float HslF(float n, float h, float l, float a)
        {
            float k = (n + h / 30f) % 12f;
            // k is the hue position on a 12-step wheel; the clamp of k − 3 and 9 − k to [−1, 1]
            // shapes each channel, e.g. red at h 0 gets −1 and so l + a.
            return l - a * Mathf.Max(-1f, Mathf.Min(k - 3f, Mathf.Min(9f - k, 1f)));
        }
    }
}

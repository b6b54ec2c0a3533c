/*
 * Turns a glyph string into a small white texture and draws it tinted in IMGUI, so symbols can be
 * shown without relying on the font. MAP picks a spec per glyph, and Tex builds one texture per
 * spec and caches it. The texture comes from one of four sources: face icons, pixel icons, the ART
 * bitmaps, or a shape that Shape rasterizes through In. Shape tests four sub-samples per pixel
 * against In, which combines geometric primitives in a 16-unit space; Polys fills the shared
 * polygon tables on first use. Draw is the entry point during OnGUI, and Has lets callers check
 * for art before falling back to text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Buddies.UI
{
    // Code-drawn marks for glyphs the UI font cannot be relied on to carry.
    // Vector shapes are rasterized once at 64x64 and cached (never per frame);
    // a few marks come from 16x16 hand bitmaps, face icons or pixel icons.
    internal static class GlyphMarks
    {
        /// <summary>
        /// Maps each glyph to a spec. The first character selects the source in Tex ('f' face icon,
        /// 'p' pixel icon, 'a' ART bitmap, anything else a vector shape), and the text from index 2
        /// is the name. Several glyphs share one spec, such as both moons on "f:moon", so they also
        /// share one cached texture. Keys are compared ordinally, so only the exact code points
        /// listed match.
        /// </summary>
        private static readonly Dictionary<string, string> MAP = new(StringComparer.Ordinal) {
            {"◉","m:fisheye"},{"☠","a:skull"},{"♛","f:crown"},
            {"⚡","p:bolt"},{"✹","m:burst"},{"♨","f:flame"},{"❄","m:snow"},
            {"⚛","m:atom"},{"☯","m:yinyang"},{"❀","m:flower"},
            {"⬛","m:cube"},{"◆","m:diamond"},{"⚙","p:gear"},{"⬢","m:hex"},
            {"✸","m:star8"},{"☾","f:moon"},{"Σ","m:sigma"},{"Ω","m:omega"},
            {"Δ","m:delta"},{"⛨","f:shield"},{"✠","m:maltese"},
            {"⚓","f:anchor"},{"☄","f:comet"},{"♞","a:knight"},
            {"♃","m:jove"},{"⚄","f:die"},{"⚔","p:swords"},
            {"♫","m:note"},{"☘","m:leaf"},{"♚","a:king"},{"✇","m:spool"},
            {"⌬","m:benzene"},{"☉","m:sol"},{"☽","f:moon"},{"▦","m:crosshatch"},
            {"⏱","m:stopwatch"},{"⚖","m:scales"},
            {"⸙","f:key"},{"⧗","f:moth"},{"◈","m:diamond2"},{"♕","f:crown"},
            {"✤","m:flower"},{"✦","m:spark4"},{"✫","f:star"},{"✵","m:pinwheel"},
            {"✺","m:burst"},{"❂","m:sunring"},{"❈","m:asterisk"},{"❋","m:asterisk"},
            {"☀","m:sun"},{"♥","p:heart"},{"♦","m:diamond"},{"♣","m:club"},
            {"♠","m:spade"},{"♟","a:pawn"},{"♜","a:rook"},{"♾","m:infinity"},
            {"⦿","m:fisheye"},{"⦾","m:target"},{"⧉","m:squares"},{"⬡","m:hexo"},
            {"◎","m:target"},{"▣","m:squaredot"},{"✖","p:close"},{"✚","p:plus"},
            {"†","m:dagger"},{"‡","m:dagger2"},{"§","a:section"},{"※","m:refmark"},
            {"❖","m:diamond4"}
        };
        /// <summary>
        /// Cache keyed by spec string, not by glyph. Entries are never removed, so each spec is
        /// built at most once unless Unity destroys its texture.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _tex = new(StringComparer.Ordinal);

        // Centre of the 16x16 shape space.
        private const float C = 8f;

        /// <summary>
        /// Same lookup that Draw uses, so true here means Draw will not return false for lack of a
        /// mapping.
        /// </summary>
        public static bool Has(string glyph) => glyph != null && MAP.ContainsKey(glyph);

        // Tinted, centred mark; false when the glyph has no art.
        public static bool Draw(Rect r, string glyph, Color c, float k)
        {
            // A null or unmapped glyph returns false so the caller can fall back to drawing text.
            if (glyph == null || !MAP.TryGetValue(glyph, out var spec)) return false;
            var e = Event.current;
            // Layout and input events draw nothing but still report true, so the result does not
            // change between event passes; textures are built only on a repaint.
            if (e == null || e.type != EventType.Repaint) return true;
            var t = Tex(spec);
            if (t == null) return false;
            // The mark is a square whose side is the rect height times k, and non-vector marks get
            // 4% more: height 20 and k 0.8 give 16 for a shape and 16.64 for a face, pixel or
            // bitmap mark.
            float s = r.height * k * (spec[0] == 'm' ? 1f : 1.04f);
            var prev = GUI.color;
            // The tint keeps c's colour but multiplies its alpha by the current GUI.color alpha,
            // so marks fade along with surrounding faded GUI.
            GUI.color = new Color(c.r, c.g, c.b, c.a * prev.a);
            GUI.DrawTexture(new Rect(r.center.x - s/2f, r.center.y - s/2f, s, s), t);
            // Restoring the colour keeps the tint from leaking into later GUI calls.
            GUI.color = prev;
            return true;
        }

        private static Texture2D Tex(string spec)
        {
            // The null test catches cached textures that Unity has destroyed, since a destroyed
            // object compares equal to null; such entries are rebuilt and overwritten.
            if (_tex.TryGetValue(spec, out var t) && t != null) return t;
            string name = spec.Substring(2);
            switch (spec[0])
            {
                case 'f':
                    // A face name resolves to an index into LookData.FaceNames. A name not in that
                    // array gives null, which leads to the diamond fallback.
                    int fi = Array.IndexOf(LookData.FaceNames, name);
                    t = fi >= 0 ? GlyphKit.Face(fi) : null; break;
                case 'p': t = UIKit.PixIcon(name); break;
                case 'a': t = Art(name); break;
                default: t = Shape(name); break;
            }
            // Any source that yields nothing falls back to the diamond shape. That fallback is
            // cached under the original spec, so the failing lookup is not retried.
            if (t == null) t = Shape("diamond");
            _tex[spec] = t;
            return t;
        }

        // 16x16 hand bitmap -> 66x66 white-alpha texture (4x nearest-neighbour, 1px border).
        private static Texture2D Art(string name)
        {
            // An unknown name returns null, which Tex turns into the diamond.
            if (!ART.TryGetValue(name, out var rows)) return null;
            var t = new Texture2D(66, 66, TextureFormat.RGBA32, false); // 2px margin, scale 4
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            t.name = "ui-mark-" + name; t.hideFlags = HideFlags.DontSave;
            var px = new Color32[66 * 66];
            // Each '#' cell fills a 4x4 block. Texture rows start at the bottom, so bitmap rows
            // are flipped: for r = 0 and c = 0, dy and dx run 0..3, writing texture rows 64 down
            // to 61 at columns 1..4. Writes cover only rows and columns 1..64, which leaves a
            // one-pixel transparent edge. Short or missing rows are skipped by the bounds checks.
            for (int r = 0; r < 16 && r < rows.Length; r++)
                for (int c = 0; c < 16 && c < rows[r].Length; c++)
                    if (rows[r][c] != '#') continue;
                    else
                        for (int dy = r*4; dy < (r+1)*4; dy++)
                            for (int dx = c*4; dx < (c+1)*4; dx++)
                                px[(65 - (dy+1)) * 66 + (dx+1)] = new Color32(255,255,255,255);
            // Apply with makeNoLongerReadable set to true uploads the pixels and frees the CPU
            // copy, so the texture cannot be read back or edited afterwards.
            t.SetPixels32(px); t.Apply(false, true);
            return t;
        }

        private static Texture2D Shape(string name)
        {
            // The polygon tables must exist before In runs, because several shapes read them.
            Polys();
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            t.name = "ui-mark-" + name; t.hideFlags = HideFlags.DontSave;
            // The pixel array starts fully transparent, and only covered pixels are written.
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    int hit = 0; // 2x2 supersample for soft edges
                    // Each pixel is tested at four points, a quarter and three quarters across it
                    // in each axis, and the result is scaled by 0.25 into shape units. Pixel x = 0
                    // samples 0.0625 and 0.1875; pixel 63 samples 15.8125 and 15.9375.
                    for (int sy = 0; sy < 2; sy++) for (int sx = 0; sx < 2; sx++)
                        if (In(name, (x + 0.25f + 0.5f*sx) * 0.25f, (y + 0.25f + 0.5f*sy) * 0.25f)) hit++;
                    // Coverage of 1 to 4 samples gives alpha 63, 127, 191 or 255. Writing to row
                    // 63 - y flips the image so shape y grows downward, as in GUI coordinates.
                    if (hit > 0)
                        px[(63 - y) * 64 + x] = new Color32(255,255,255,(byte)(hit * 255 / 4));
                }
            // As in Art, this uploads the pixels and drops the readable copy.
            t.SetPixels32(px); t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Point-in-mark test in 16x16 units, with the centre at (8, 8) and y pointing down on
        /// screen. Each case is a union of the primitives below, sometimes with parts subtracted.
        /// Order matters wherever a case returns early.
        /// </summary>
        private static bool In(string m, float x, float y)
        {
            switch (m)
            {
                case "fisheye": // ring + pupil
                    return R(x, y, 8, 8, 6.0f, 2.0f) || D(x, y, 8, 8, 3.0f);
                case "sol": // sun: corona ring + disc
                    return R(x, y, 8, 8, 6.2f, 1.7f) || D(x, y, 8, 8, 1.7f);
                case "target": // bullseye
                    return R(x, y, 8, 8, 6.3f, 1.7f) || R(x, y, 8, 8, 2.7f, 1.7f);
                case "burst": // 12-point star
                    return Poly(x, y, _s12);
                case "star8":  return Poly(x, y, _s8);
                case "pinwheel": return Poly(x, y, _s8b);
                case "spark4": return Poly(x, y, _s4);
                case "sunring": return R(x, y, 8, 8, 6.6f, 1.5f) || Poly(x, y, _sr);
                case "asterisk": // 8 bars + hub
                    if (D(x, y, 8, 8, 2.2f)) return true;
                    for (int i = 0; i < 8; i++)
                    {
                        // Bars every 45 degrees, each a capsule from the centre out to radius 7.
                        float a = i * Mathf.PI / 4f;
                        if (L(x, y, 8, 8, 8 + 7f*Mathf.Cos(a), 8 + 7f*Mathf.Sin(a), 2.0f)) return true;
                    }
                    return false;
                case "sun": // disc + eight rays
                    if (D(x, y, 8, 8, 3.4f)) return true;
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i * Mathf.PI / 4f;
                        float cx1 = Mathf.Cos(a), sy1 = Mathf.Sin(a);
                        if (L(x, y, 8 + 5f*cx1, 8 + 5f*sy1, 8 + 7.4f*cx1, 8 + 7.4f*sy1, 1.7f)) return true;
                    }
                    return false;
                case "snow": // six bars with barbs
                    for (int i = 0; i < 6; i++)
                    {
                        // Starting at -90 degrees makes the first bar point straight up; the six
                        // bars step 60 degrees apart.
                        float a = -Mathf.PI/2f + i * Mathf.PI/3f;
                        float cx1 = Mathf.Cos(a), sy1 = Mathf.Sin(a);
                        if (L(x, y, 8, 8, 8 + 7f*cx1, 8 + 7f*sy1, 1.3f)) return true;
                        float mx = 8 + 4.6f*cx1, my = 8 + 4.6f*sy1;
                        for (int s2 = -1; s2 <= 1; s2 += 2)
                        {
                            // Two barbs leave each bar at plus and minus 45 degrees, starting 4.6
                            // units out and running 2.2 units long.
                            float a2 = a + s2 * Mathf.PI/4f;
                            if (L(x, y, mx, my, mx + 2.2f*Mathf.Cos(a2), my + 2.2f*Mathf.Sin(a2), 1.2f)) return true;
                        }
                    }
                    return false;
                case "atom": // nucleus + three orbits
                    if (D(x, y, 8, 8, 1.6f)) return true;
                    for (int i = 0; i < 3; i++)
                    {
                        // Three ellipse outlines rotated by 0, 60 and 120 degrees, each with a
                        // stroke width of 0.95.
                        if (Ell(x, y, 8, 8, 7.4f, 2.6f, i * Mathf.PI / 3f, 0.95f)) return true;
                    }
                    return false;
                case "yinyang": // ring, two halves split by an S-curve, eyes
                    if (R(x, y, 8, 8, 6.9f, 1.3f)) return true;
                    // Points outside the disc are empty; the ring test above has already covered
                    // the outline.
                    if (!D(x, y, 8, 8, 7.0f)) return false;
                    // right half filled, S-curve
                    bool dark = (x >= 8f && !D(x, y, 8f, 4.5f, 3.5f)) || D(x, y, 8f, 11.5f, 3.5f);
                    // The dark part is the right half, minus a radius 3.5 disc at the top, plus a
                    // matching disc at the bottom, which gives the S. For example, (10, 8) lies
                    // right of centre and about 4.03 from (8, 4.5), so it stays dark. The two eye
                    // discs then override that result.
                    if (D(x, y, 8, 4.5f, 1.25f)) dark = true;   // dark eye on light half
                    if (D(x, y, 8, 11.5f, 1.25f)) dark = false; // light eye on dark half
                    return dark;
                case "flower": // five petals around a hollow hub
                    // The hole must be tested before the hub and petals, because they overlap it
                    // and would fill it.
                    if (D(x, y, 8, 8, 1.3f)) return false;
                    if (D(x, y, 8, 8, 2.8f)) return true;
                    for (int i = 0; i < 5; i++)
                    {
                        float a = -Mathf.PI/2f + i * 2f * Mathf.PI/5f;
                        if (D(x, y, 8 + 4.4f*Mathf.Cos(a), 8 + 4.4f*Mathf.Sin(a), 2.9f)) return true;
                    }
                    return false;
                case "cube": // filled top face + outline
                    return Poly(x, y, _ct)
                        || L(x,y,8,1.2f, 14.6f,4.8f, 1.5f) || L(x,y,14.6f,4.8f, 14.6f,11.6f, 1.5f)
                        || L(x,y,14.6f,11.6f, 8,15, 1.5f)  || L(x,y,8,15, 1.4f,11.6f, 1.5f)
                        || L(x,y,1.4f,11.6f, 1.4f,4.8f, 1.5f) || L(x,y,1.4f,4.8f, 8,1.2f, 1.5f)
                        || L(x,y,8,8.4f, 8,15, 1.5f);
                case "diamond": // rhombus, slightly taller than wide
                    // Rhombus with half-widths of 6.8 across and 7.6 down. The point (8, 0.5)
                    // gives 0 + 7.5/7.6, about 0.99, so the tip is inside.
                    return Mathf.Abs(x - 8f)/6.8f + Mathf.Abs(y - 8f)/7.6f <= 1f;
                case "diamond2": // diamond ring around a small diamond
                    // md is the Manhattan distance from the centre. The outer ring keeps 5.4 to
                    // 7.4 and the core keeps up to 2.9, leaving a gap between them.
                    float md = Mathf.Abs(x - 8f) + Mathf.Abs(y - 8f);
                    return (md >= 5.4f && md <= 7.4f) || md <= 2.9f;
                case "diamond4": // four small diamonds
                    return Mathf.Abs(x-8)+Mathf.Abs(y-3.8f) <= 3.1f
                        || Mathf.Abs(x-12.2f)+Mathf.Abs(y-8) <= 3.1f
                        || Mathf.Abs(x-8)+Mathf.Abs(y-12.2f) <= 3.1f
                        || Mathf.Abs(x-3.8f)+Mathf.Abs(y-8) <= 3.1f;
                case "hex":
                    return Poly(x, y, _h7);
                case "hexo":
                    // The outline is the radius 7.6 hexagon minus the radius 5.9 one.
                    return Poly(x, y, _h7) && !Poly(x, y, _h59);
                case "benzene":
                    return (Poly(x, y, _h7) && !Poly(x, y, _h59)) || R(x, y, 8, 8, 2.6f, 1.4f);
                case "delta":
                    return L(x,y,8,1.8f, 14.4f,14, 1.8f) || L(x,y,14.4f,14, 1.6f,14, 1.8f) || L(x,y,1.6f,14, 8,1.8f, 1.8f);
                case "sigma": // top and bottom bars, chevron, end serifs
                    return L(x,y,3.2f,2.4f, 12.6f,2.4f, 1.8f) || L(x,y,3.2f,13.6f, 12.6f,13.6f, 1.8f)
                        || L(x,y,3.6f,2.4f, 9,8, 1.8f) || L(x,y,9,8, 3.6f,13.6f, 1.8f)
                        || L(x,y,12.6f,2.4f, 12.6f,4.6f, 1.6f) || L(x,y,12.6f,13.6f, 12.6f,11.4f, 1.6f);
                case "omega":
                    // A ring centred slightly high, with the bottom-centre part cut away (below y
                    // 9.6 and within 3.8 of the middle), plus two legs and two feet.
                    return (R(x, y, 8, 7.2f, 5.3f, 1.8f) && !(y > 9.6f && Mathf.Abs(x - 8f) < 3.8f))
                        || L(x,y,5,10.6f, 5.6f,13.6f, 1.7f) || L(x,y,11,10.6f, 10.4f,13.6f, 1.7f)
                        || L(x,y,2.4f,13.7f, 6,13.7f, 1.7f) || L(x,y,10,13.7f, 13.6f,13.7f, 1.7f);
                case "maltese": // four arms + hub
                    if (D(x, y, 8, 8, 1.6f)) return true;
                    for (int i = 0; i < 4; i++)
                    {
                        // Each arm is one of the rotated quadrilaterals built in Polys.
                        if (Poly(x, y, _malt[i])) return true;
                    }
                    return false;
                case "infinity":
                    return R(x, y, 4.6f, 8, 3.1f, 1.7f) || R(x, y, 11.4f, 8, 3.1f, 1.7f);
                case "squares": // two offset squares
                    return (B(x, y, 1.5f,1.5f, 9,9) && !B(x, y, 3.3f,3.3f, 5.4f,5.4f))
                        || (B(x, y, 5.5f,5.5f, 9,9) && !B(x, y, 7.3f,7.3f, 5.4f,5.4f));
                case "squaredot": // framed square + dot
                    return (B(x, y, 1.5f,1.5f, 13,13) && !B(x, y, 3.3f,3.3f, 9.4f,9.4f)) || B(x, y, 5.2f,5.2f, 5.6f,5.6f);
                case "crosshatch": // square + hatch
                    return B(x, y, 1.5f,1.5f, 13,13) && (!B(x, y, 3.2f,3.2f, 9.6f,9.6f)
                        || Mathf.Abs(x - 6.3f) < 0.8f || Mathf.Abs(x - 9.7f) < 0.8f
                        || Mathf.Abs(y - 6.3f) < 0.8f || Mathf.Abs(y - 9.7f) < 0.8f);
                case "refmark": // saltire with four dots
                    return L(x,y,3.5f,3.5f, 12.5f,12.5f, 1.8f) || L(x,y,12.5f,3.5f, 3.5f,12.5f, 1.8f)
                        || D(x,y,8,2.2f, 1.4f) || D(x,y,8,13.8f, 1.4f)
                        || D(x,y,2.2f,8, 1.4f) || D(x,y,13.8f,8, 1.4f);
                case "dagger": // upright + cross-bar
                    return L(x,y,8,1.6f, 8,14.6f, 2.0f) || L(x,y,3.6f,5.2f, 12.4f,5.2f, 2.0f);
                case "dagger2": // upright + two cross-bars
                    return L(x,y,8,1.6f, 8,14.6f, 2.0f) || L(x,y,3.6f,4.4f, 12.4f,4.4f, 2.0f)
                        || L(x,y,3.6f,11.2f, 12.4f,11.2f, 2.0f);
                case "stopwatch": // ring, crown, hands, side button
                    return R(x, y, 8, 9, 5.4f, 1.7f) || B(x, y, 6.4f,1.4f, 3.2f,1.6f)
                        || L(x, y, 8, 2.6f, 8, 4.0f, 1.4f) || L(x, y, 8, 9, 8, 5.6f, 1.5f)
                        || L(x, y, 8, 9, 10.4f, 10.4f, 1.5f) || L(x, y, 12.6f, 3.6f, 13.6f, 4.6f, 1.5f);
                case "scales": // post, beam, base, chains, pans
                    if (L(x,y,8,2, 8,13.4f, 1.6f) || L(x,y,2.6f,4, 13.4f,4, 1.5f) || B(x,y,4.6f,13, 6.8f,1.6f)
                        || L(x,y,3.2f,4.4f, 1.6f,9, 1.1f) || L(x,y,3.2f,4.4f, 4.8f,9, 1.1f)
                        || L(x,y,12.8f,4.4f, 11.2f,9, 1.1f) || L(x,y,12.8f,4.4f, 14.4f,9, 1.1f)
                        || B(x,y,0.8f,9, 4.8f,1.4f) || B(x,y,11.4f,9, 4.8f,1.4f)) return true;
                    // The pans are half discs: y >= 9.4 keeps only the lower half, below each beam
                    // end.
                    return (D(x,y,3.2f,9.4f, 2.4f) && y >= 9.4f) || (D(x,y,12.8f,9.4f, 2.4f) && y >= 9.4f);
                case "note": // two round heads, stems, beam
                    return D(x,y, 4.4f,12, 2.4f) || D(x,y, 11.4f,10.6f, 2.4f)
                        || L(x,y, 6.2f,12, 6.2f,3.4f, 1.6f) || L(x,y, 13.2f,10.6f, 13.2f,2, 1.6f)
                        || L(x,y, 6.2f,3.4f, 13.2f,2, 2.4f);
                case "leaf": // three leaves + stem
                    return D(x,y, 8,4, 2.7f) || D(x,y, 4,8.6f, 2.7f) || D(x,y, 12,8.6f, 2.7f)
                        || D(x,y, 8,7.4f, 1.6f) || L(x,y, 8,8, 10.4f,14.8f, 1.5f);
                case "club": // three lobes + stem
                    return D(x,y, 8,4.2f, 3.0f) || D(x,y, 4,9.4f, 3.0f) || D(x,y, 12,9.4f, 3.0f)
                        || D(x,y, 8,8.2f, 1.8f) || Tri(x,y, 8,8, 10.6f,14.6f, 5.4f,14.6f);
                case "spade": // point, two lobes + stem
                    return Tri(x,y, 8,1.2f, 14.2f,7.8f, 1.8f,7.8f) || D(x,y, 4.9f,9.2f, 3.2f) || D(x,y, 11.1f,9.2f, 3.2f)
                        || Tri(x,y, 8,9, 10.6f,14.8f, 5.4f,14.8f);
                case "spool": // two reels joined to a base line
                    return R(x,y, 4.6f,6.6f, 3.3f,1.5f) || R(x,y, 11.4f,6.6f, 3.3f,1.5f)
                        || D(x,y, 4.6f,6.6f, 1.0f) || D(x,y, 11.4f,6.6f, 1.0f)
                        || L(x,y, 1.6f,13.4f, 14.4f,13.4f, 1.6f) || L(x,y, 4.6f,9.9f, 1.6f,13.4f, 1.3f)
                        || L(x,y, 11.4f,9.9f, 14.4f,13.4f, 1.3f);
                case "jove": // Jupiter sign: hook, cross-bar, upright
                    // The hook is a ring with its lower-left quarter removed.
                    return (R(x,y, 5.6f,5.4f, 3.0f,1.6f) && !(x < 5.6f && y > 5.4f))
                        || L(x,y, 8.4f,6.8f, 3.0f,11, 1.6f) || L(x,y, 2.4f,11, 14.2f,11, 1.7f)
                        || L(x,y, 11.6f,3, 11.6f,14.6f, 1.8f);
                default: // unknown: the diamond
                    // Uses the same test as "diamond", so an unknown name still draws something.
                    return Mathf.Abs(x - 8f)/6.8f + Mathf.Abs(y - 8f)/7.6f <= 1f;
            }
        }

        /// <summary>
        /// Vertex lists for the polygon shapes, all built together by Polys and null until the
        /// first Shape call.
        /// </summary>
        private static Vector2[] _s12, _s8, _s8b, _s4, _sr, _h7, _h59, _ct;
        private static Vector2[][] _malt;
        private static void Polys()
        {
            // All the arrays are assigned together, so one null check is enough to skip
            // rebuilding.
            if (_s12 != null) return;
            _s12 = Star(12, 7.6f, 4.3f, 0f);
            _s8  = Star(8, 7.6f, 3.4f, 0f);
            _s8b = Star(8, 7.6f, 3.4f, Mathf.PI/8f);
            _s4  = Star(4, 7.6f, 2.3f, 0f);
            _sr  = Star(8, 4.4f, 1.9f, 0f);
            _h7  = Hexa(7.6f);
            _h59 = Hexa(5.9f);
            _ct  = new[] { new Vector2(8,1.2f), new Vector2(14.6f,4.8f), new Vector2(8,8.4f), new Vector2(1.4f,4.8f) };
            _malt = new Vector2[4][];
            for (int i = 0; i < 4; i++)
            {
                float a = i * Mathf.PI/2f, c = Mathf.Cos(a), s = Mathf.Sin(a);
                // Rotates a point about the centre by angle a. Each arm is defined pointing up
                // (negative y) and then turned by i times 90 degrees.
                Vector2 T(float px, float py) => new(8 + px*c - py*s, 8 + px*s + py*c);
                _malt[i] = new[]{ T(0,-0.6f), T(-3.6f,-7.4f), T(0,-5.4f), T(3.6f,-7.4f) };
            }
        }
        private static Vector2[] Star(int n, float ro, float ri, float rot)
        {
            var p = new Vector2[2*n];
            for (int i = 0; i < 2*n; i++)
            {
                // The 2n vertices alternate between outer and inner radius, starting straight up
                // and stepping 180/n degrees. For n = 4 the step is 45 degrees: radius 7.6 at the
                // top, 2.3 at 45 degrees, 7.6 at the right, and so on. rot turns the whole star,
                // as with the pinwheel's extra 22.5 degrees.
                float a = -Mathf.PI/2f + rot + i * Mathf.PI / n, r = i % 2 == 0 ? ro : ri;
                p[i] = new Vector2(8 + r*Mathf.Cos(a), 8 + r*Mathf.Sin(a));
            }
            return p;
        }
        private static Vector2[] Hexa(float r)
        {
            var p = new Vector2[6];
            for (int i = 0; i < 6; i++)
            {
                float a = -Mathf.PI/2f + i * Mathf.PI/3f;
                // Pointy-top hexagon: the first vertex is straight up, with one every 60 degrees
                // after it.
                p[i] = new Vector2(8 + r*Mathf.Cos(a), 8 + r*Mathf.Sin(a));
            }
            return p;
        }

        /// <summary>
        /// Filled disc with an inclusive edge, compared on squared distance so no square root is
        /// needed.
        /// </summary>
        private static bool D(float x, float y, float cx, float cy, float r) =>
            (x-cx)*(x-cx) + (y-cy)*(y-cy) <= r*r;
        private static bool R(float x, float y, float cx, float cy, float r, float w)
        {
            // Ring centred on radius r with stroke width w. Fisheye's 6.0 and 2.0 cover distances
            // 5 to 7.
            float d = Mathf.Sqrt((x-cx)*(x-cx) + (y-cy)*(y-cy));
            return Mathf.Abs(d - r) <= w*0.5f;
        }
        /// <summary>
        /// Axis-aligned box given by corner and size, with inclusive edges.
        /// </summary>
        private static bool B(float x, float y, float bx, float by, float w, float h) =>
            x >= bx && x <= bx+w && y >= by && y <= by+h;
        private static bool L(float x, float y, float ax, float ay, float bx, float by, float w)
        {
            float dx = bx-ax, dy = by-ay, len2 = dx*dx+dy*dy;
            // Projects the point onto the segment and clamps it to the ends, which makes a capsule
            // of width w. A zero-length segment uses its start point, so it becomes a disc.
            float t = len2 > 1e-9f ? Mathf.Clamp01(((x-ax)*dx + (y-ay)*dy) / len2) : 0f;
            float ex = ax + dx*t - x, ey = ay + dy*t - y;
            return ex*ex + ey*ey <= w*w*0.25f;
        }
        private static bool Ell(float x, float y, float cx, float cy, float rx, float ry, float ang, float w)
        {
            float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
            float u = (x-cx)*cs + (y-cy)*sn, v = -(x-cx)*sn + (y-cy)*cs;
            // Approximates distance to the ellipse outline as the normalised radius minus 1,
            // scaled by the smaller radius. A point on the major axis at u = 7.4 gives 0, exactly
            // on the outline; the estimate drifts where the curve bends sharply.
            float e = (Mathf.Sqrt(u/rx*(u/rx) + v/ry*(v/ry)) - 1f) * Mathf.Min(rx, ry);
            return Mathf.Abs(e) <= w*0.5f;
        }
        // Solid triangle.
        private static bool Tri(float x, float y, float ax, float ay, float bx, float by, float cx, float cy)
        {
            float d1 = (x-bx)*(ay-by) - (ax-bx)*(y-by);
            float d2 = (x-cx)*(by-cy) - (bx-cx)*(y-cy);
            float d3 = (x-ax)*(cy-ay) - (cx-ax)*(y-ay);
            // A point is inside when the three edge signs never disagree. Zeros count as either
            // sign, so edges are included, and the vertices can be listed in either winding order.
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }
        private static bool Poly(float x, float y, Vector2[] p)
        {
            bool inside = false;
            // Even-odd ray cast to the right: each edge that straddles y and lies right of x
            // toggles the flag. The straddle test guarantees the two y values differ, so the
            // division is never by zero. This handles the concave star outlines.
            for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
                if (((p[i].y > y) != (p[j].y > y)) &&
                    x < p[j].x + (y - p[j].y) * (p[i].x - p[j].x) / (p[i].y - p[j].y))
                    inside = !inside;
            return inside;
        }

        // 16x16 hand-drawn bitmaps ('#' = ink).
        private static readonly Dictionary<string, string[]> ART = new(StringComparer.Ordinal) {
            {"skull", new[] {
                "................","....########....","...##########...","..############..",
                "..##...##...##..","..##...##...##..","..############..","...####..####...",
                "....########....","....#.#..#.#....","................",".###........###.",
                "...###....###...",".....######.....","...###....###...",".###........###."}},
            {"knight", new[] {
                "................","........#.#.....",".......#####....","......######....",
                ".....###.###....","....#########...","...##########...","..####..#####...",
                "..###...######..","........######..",".......######...","......#######...",
                ".....#########..","....###########.","....###########.","................"}},
            {"pawn", new[] {
                "................","................","......####......",".....######.....",
                ".....######.....","......####......",".....######.....","......####......",
                "......####......",".....######.....",".....######.....","....########....",
                "...##########...","...##########...","................","................"}},
            {"rook", new[] {
                "................","...##.##.##.##..","...##.##.##.##..","...###########..",
                "....#########...",".....#######....",".....#######....",".....#######....",
                ".....#######....",".....#######....","....#########...","...###########..",
                "..#############.","..#############.","................","................"}},
            {"king", new[] {
                ".......##.......","......####......",".......##.......","...###.##.###...",
                "..#####..#####..","..############..","..############..","...##########...",
                "....########....","....########....","...##########...","...##########...",
                "..############..","..############..","................","................"}},
            {"section", new[] {
                "................",".....######.....","....##....##....","....##..........",
                ".....####.......","....##..###.....","...##.....##....","...##.....##....",
                "....###..##.....","......####......","..........##....","....##....##....",
                ".....######.....","................","................","................"}},
        };
    }
}

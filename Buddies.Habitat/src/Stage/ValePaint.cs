/*
 * Paints procedural images onto ValeCanvas instances: equirect skies with nebulae and stars, a
 * containment banner, and glyph strips for rivers and code rain. ToTexture then turns any canvas
 * into a Unity texture. Most variation comes from H applied to the seed joined with a short tag
 * and an index, so each element reads its own keys. The river-detail strip instead uses a counter
 * PRNG whose cells do not depend on each other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Buddies.Habitat.Kit;
using UnityEngine;
using ThreeJs = Buddies.Evolution.View.Stage.ThreeJs;

namespace Buddies.Habitat.Stage
{
    // ------------------------- starfield + code-rain + river-ribbon textures.
    //   Draws on the engine-neutral ValeCanvas; converted to Unity Textures at the edge.
    public static class ValePaint
    {
        public const int SkyW = 1024;
        public const int SkyH = 512;

        /// <summary>
        /// Glyph set sampled by the RiverTexDetail rows.
        /// </summary>
        const string GL = "01<>{}[]/\\=+*#|:.;()_$%&abcdefx";

        static string N(int v) { return v.ToString(CultureInfo.InvariantCulture); }
        static double H(string s) { return ValeMath.H01(s); }

        /// <summary>Rounds v to d decimals via ThreeJs.Fixed and parses it back to a double.</summary>
        static double Fx(double v, int d)
        {
            // Callers pass 3 decimals for star alphas and 2 for glyph alphas.
            return double.Parse(ThreeJs.Fixed(v, d), CultureInfo.InvariantCulture);
        }

        public static ValeCanvas SkyTexture(string seed, ValeLook T, bool stars = true)
        {
            var cv = new ValeCanvas(SkyW, SkyH);
            // Vertical gradient across the full canvas: SkyTop at row 0, SkyMid 62% of the way
            // down, and Horiz at the bottom.
            cv.FillRectV(0, 0, 1024, 512, 0, 512, new[] { ValeCanvas.Hex(0, T.SkyTop), ValeCanvas.Hex(.62, T.SkyMid), ValeCanvas.Hex(1, T.Horiz) }, ValeCanvas.Op.SourceOver);

            var hues = new[] { 286.0, 196, 320, 168, 258, 210 };
            for (var i = 0; i < 11; i++)
            {
                var x = H(seed + ":nx" + N(i)) * 1024;
                var y = H(seed + ":ny" + N(i)) * 320 + 20;
                var rr = 110 + H(seed + ":nr" + N(i)) * 230;
                // Nebulae i and i+6 share a base hue from the six-entry table, and each one then
                // shifts it by its own hashed jitter.
                var hh = hues[i % 6] + (H(seed + ":nh" + N(i)) - 0.5) * 44;
                var stops = new[] { ValeCanvas.Hsla(0, hh, 85, 66, 0.42 * T.Neb), ValeCanvas.Hsla(.5, hh + 24, 80, 52, 0.20 * T.Neb), ValeCanvas.Hsla(1, hh, 72, 40, 0) };
                cv.FillDiscRadial(x, y, rr, stops, ValeCanvas.Op.Lighter);
            }

            for (var i = 0; stars && i < 360; i++)
            {
                var x = H(seed + ":sx" + N(i)) * 1024;
                var y = 40 + H(seed + ":sy" + N(i)) * 360;
                // Big stars get alpha ×1.5, capped at 1, and radius ×2.4; a base alpha of 0.66
                // with T.Star 1 becomes 0.99.
                var big = H(seed + ":sb" + N(i)) > 0.93;
                var a = Math.Min(1.0, (0.32 + H(seed + ":sa" + N(i)) * 0.68) * T.Star * (big ? 1.5 : 1));
                var r = (0.8 + H(seed + ":sr" + N(i)) * 1.0) * (big ? 2.4 : 1);
                var stops = new[] { ValeCanvas.Rgba(0, 255, 255, 255, Fx(a, 3)), ValeCanvas.Rgba(.4, 220, 235, 255, Fx(a * 0.5, 3)), ValeCanvas.Rgba(1, 180, 205, 255, 0) };
                // The disc is 2.6 times the star radius, and its last stop has zero alpha, so the
                // glow fades out at the rim.
                cv.FillDiscRadial(x, y, r * 2.6, stops, ValeCanvas.Op.Lighter);
            }
            return cv;
        }

        /// <summary>Draws at x, x+1024 (if x &lt; r), x−1024 (if x &gt; W−r) so discs/lines on the U=0/1 seam are continuous.</summary>
        static void WrapX(double cx, double r, Action<double> draw)
        {
            // Example: cx 10 with r 50 also draws at 1034, and cx 1000 also draws at −24; a radius
            // over 512 can trigger both copies.
            draw(cx);
            if (cx < r) draw(cx + 1024);
            if (cx > 1024 - r) draw(cx - 1024);
        }

        /// <summary>Environment-driven sky: the same 1024×512 equirect, but its palette/density/pattern come from a SkyEnv instead of a ValeLook. Patterns: gradient (nebulae only) / banded / clouds / aurora.</summary>
        public static ValeCanvas SkyTextureEnv(string seed, SkyEnv s, bool stars = true)
        {
            // Missing nebula or star settings fall back to fresh default objects, so later reads
            // never meet null.
            var nb = s.Neb ?? new NebEnv();
            var st = s.Stars ?? new StarsEnv();
            var cv = new ValeCanvas(SkyW, SkyH);
            cv.FillRectV(0, 0, 1024, 512, 0, 512, new[] { ValeCanvas.Hex(0, s.Top), ValeCanvas.Hex(.62, s.Mid), ValeCanvas.Hex(1, s.Horiz) }, ValeCanvas.Op.SourceOver);

            // The fourth hue is the midpoint of HueA and HueB, and bands and blobs cycle through
            // all four by index.
            var hues = new[] { nb.HueA, nb.HueB, nb.HueC, (nb.HueA + nb.HueB) / 2.0 };
            var nbSeed = N(nb.Seed);
            // Softness 0 gives 0.3 and Softness 0.5 gives 1.0; it scales only the random part of
            // blob radii and aurora line widths.
            var soft = 0.3 + nb.Softness * 1.4;

            // A null Pattern, or any unrecognised name, takes the default branch and draws
            // gradient nebulae.
            switch (s.Pattern ?? "gradient")
            {
                case "banded":
                    // Draws at least three bands, even when Count is smaller.
                    for (int i = Math.Max(3, nb.Count), b = 0; b < i; b++)
                    {
                        var yc = H(seed + ":bd" + N(b) + nbSeed) * 340 + 50;
                        var bh = 20 + H(seed + ":bh" + N(b)) * 90;
                        var hh = hues[b % hues.Length];
                        var stops = new[] { ValeCanvas.Hsla(0, hh, 75, 58, 0), ValeCanvas.Hsla(.5, hh, 80, 60, 0.3 * nb.Density), ValeCanvas.Hsla(1, hh, 75, 58, 0) };
                        // Each band is transparent at both edges and peaks at its middle with
                        // alpha 0.3 × Density.
                        cv.FillRectV(0, yc, 1024, bh, yc, yc + bh, stops, ValeCanvas.Op.Lighter);
                    }
                    break;
                case "aurora":
                    for (int i = Math.Max(3, nb.Count), b = 0; b < i; b++)
                    {
                        var baseY = 60 + H(seed + ":ay" + N(b) + nbSeed) * 300;
                        var amp = 20 + H(seed + ":aa" + N(b)) * 60;
                        var hh = hues[b % hues.Length];
                        // Truncating to a whole number matters. With integer freq and freq+2, both
                        // sines finish a full period at u=1, so the curve ends about where it
                        // began and meets itself across the U seam.
                        var freq = (int)(2 + H(seed + ":af" + N(b)) * 4);
                        var phase = H(seed + ":ap" + N(b)) * 6.2832;
                        var stop = ValeCanvas.Hsla(0, hh, 85, 62, 0.16 * nb.Density);
                        var lw = 14 + H(seed + ":aw" + N(b)) * 40 * soft;
                        var pts = new List<double[]>();
                        // Sampling every 16 px from 0 to 1024 inclusive gives 65 points, so the
                        // polyline reaches the right edge.
                        for (int x = 0; x <= 1024; x += 16)
                        {
                            var u = x / 1024.0;
                            var y = baseY + Math.Sin(u * freq * 6.2832 + phase) * amp + Math.Sin(u * (freq + 2) * 6.2832 + phase) * amp * 0.35;
                            pts.Add(new[] { (double)x, y });
                        }
                        cv.StrokePolyline(pts, lw, stop, ValeCanvas.Op.Lighter);
                    }
                    break;
                default: // gradient / clouds — soft nebulae; clouds use ~1.8× the blobs, larger
                    {
                        var multi = s.Pattern == "clouds";
                        // Clouds multiply the blob count by 1.8, so Count 5 gives 9 after
                        // rounding; a Count of 0 or below draws no blobs.
                        var n = multi ? (int)ThreeJs.Round(nb.Count * 1.8) : nb.Count;
                        for (int i = n, b = 0; b < i; b++)
                        {
                            // Only the position keys include nbSeed, so changing the nebula seed
                            // moves the blobs while their radii and hue jitter stay the same.
                            var x = H(seed + ":nx" + N(b) + nbSeed) * 1024;
                            var y = H(seed + ":ny" + N(b) + nbSeed) * 240 + 40;
                            var rr = (multi ? 130 : 90) + H(seed + ":nr" + N(b)) * 190 * soft;
                            var hh = hues[b % hues.Length] + (H(seed + ":nh" + N(b)) - 0.5) * 40;
                            var stops = new[] { ValeCanvas.Hsla(0, hh, 80, 64, 0.50 * nb.Density), ValeCanvas.Hsla(.55, hh + 24, 75, 50, 0.24 * nb.Density), ValeCanvas.Hsla(1, hh, 70, 40, 0) };
                            var capRr = rr;
                            WrapX(x, rr, cx => cv.FillDiscRadial(cx, y, capRr, stops, ValeCanvas.Op.Lighter));
                        }
                        break;
                    }
            }

            // A Size of 0 is treated as 1, so stars are never drawn with zero radius.
            var tw = st.Size == 0 ? 1.0 : st.Size;
            for (int i = 0, sn = st.Count; stars && i < sn; i++)
            {
                var x = H(seed + ":sx" + N(i)) * 1024;
                // These use the same tags as SkyTexture, so the same hashes feed placement, but
                // they map to 70 + 250×H instead of 40 + 360×H.
                var y = 70 + H(seed + ":sy" + N(i)) * 250;
                var a = (0.3 + H(seed + ":sa" + N(i)) * 0.7) * st.Brightness;
                var r = (0.9 + H(seed + ":sr" + N(i)) * 0.9) * tw;
                var rStar = r * 2.2;
                var stops = new[] { ValeCanvas.Rgba(0, 255, 255, 255, Fx(a, 3)), ValeCanvas.Rgba(1, 255, 255, 255, 0) };
                var capR = rStar;
                WrapX(x, rStar, cx => cv.FillDiscRadial(cx, y, capR, stops, ValeCanvas.Op.Lighter));
            }
            return cv;
        }

        public static ValeCanvas ContainText(string seed)
        {
            var cv = new ValeCanvas(1320, 200);
            // The bay number is the hash modulo 99, padded to two digits, so 7 prints as 07.
            var bayN = ValeMath.Fnv1a(seed + ":bay") % 99;
            var bay = (bayN < 10 ? "0" : "") + bayN.ToString(CultureInfo.InvariantCulture);
            var line = "A.R.C.H.I.V.E. · CONTAINMENT BAY " + bay;
            var size = 62.0;
            while (ValeCanvas.MeasureText(line, size) > 1230 && size > 24) size -= 2;
            var glow = ValeCanvas.Rgba(0, 180, 236, 255, 0.85);
            cv.FillText(line, 660, 72, size, true, ValeCanvas.Hex(0, "#d6f3ff"), glow, 20);
            cv.FillText("ENVIRONMENTAL-REWRITE PROJECTION · I.V.E. " + seed, 660, 122, 27, true, ValeCanvas.Rgba(0, 180, 232, 255, 0.75), glow, 8);
            cv.FillText("— integrated variant entity · containment field stable —", 660, 162, 22, true, ValeCanvas.Rgba(0, 150, 196, 222, 0.62), glow, 8);
            return cv;
        }

        public static ValeCanvas RiverTex(string color)
        {
            const int w = 512, h = 64;
            var cv = new ValeCanvas(w, h);
            double rr, gg, bb;
            // A null or empty colour falls back to a default hex.
            ValeMath.HexToLinear(string.IsNullOrEmpty(color) ? "#7fe8ff" : color, out rr, out gg, out bb);
            for (var i = 0; i < 17; i++)
            {
                // Alpha rises from 0.25 for the first glyph to about 0.96 for the seventeenth,
                // never reaching 1.
                var a = 0.25 + (i / 17.0) * 0.75;
                var stop = ValeCanvas.Rgba(0, ThreeJs.Round(rr * 255), ThreeJs.Round(gg * 255), ThreeJs.Round(bb * 255), Fx(a, 2));
                // Glyph keys depend only on i, not on any argument, so every call picks the same
                // glyphs and only the colour differs.
                var ch = "01<>{}[]/\\=+*#|:."[ThreeJs.Or0(H("rv" + N(i)) * "01<>{}[]/\\=+*#|:.".Length)];
                // Glyph centres step 30 px from 15, so the last one sits at 495, inside the 512 px
                // strip.
                cv.FillText(ch.ToString(), i * 30 + 15, 40, 26, true, stop, null, 0);
            }
            return cv;
        }

        public static ValeCanvas CodeRainTex()
        {
            const int w = 64, h = 512;
            var cv = new ValeCanvas(w, h);
            for (var i = 0; i < 17; i++)
            {
                // Alpha climbs from 0.15 for the top glyph to about 0.95 for the last.
                var a = 0.15 + (i / 17.0) * 0.85;
                // Green stays at 255 while red and blue get hashed offsets; there is no seed, so
                // every call gives the same texture.
                var stop = ValeCanvas.Rgba(0, 90 + Math.Floor(H("cr" + N(i)) * 90), 255, 160 + Math.Floor(H("cg" + N(i)) * 90), Fx(a, 2));
                var ch = "01<>{}[]/\\=+*#01|:."[ThreeJs.Or0(H("cc" + N(i)) * "01<>{}[]/\\=+*#01|:.".Length)];
                // Rows step 30 px from 26, so the seventeenth glyph sits at 506, within 512.
                cv.FillText(ch.ToString(), 32, i * 30 + 26, 30, true, stop, null, 0);
            }
            return cv;
        }

        // River detail: a faint centre hairline plus three rows of counter-PRNG glyphs, some lifted toward white.
        static ulong Mix(ulong z)
        {
            // The multiplications rely on ulong wrap-around modulo 2^64 under C#'s default
            // unchecked arithmetic.
            z += 0x9e3779b97f4a7c15ul;
            z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9ul;
            z = (z ^ (z >> 27)) * 0x94d049bb133111ebul;
            return z ^ (z >> 31);
        }

        /// <summary>[0,1) from (seed,cell,channel) — a counter PRNG, so each cell is independent.</summary>
        public static double U01(ulong seed, int i, int k)
        {
            // Cell and channel combine as i*8+k, so channels 0–7 of one cell never land on another
            // cell. The shift keeps the 53 high bits, and the multiply scales them into [0,1).
            // Nothing carries over between calls, so skipping a cell leaves other cells' values
            // unchanged.
            return (Mix(seed ^ Mix((ulong)(i * 8 + k) + 0x51ed27ul)) >> 11) * (1.0 / 9007199254740992.0);
        }

        public static ValeCanvas RiverTexDetail(string color, string seed)
        {
            const int w = 512, h = 64;
            var cv = new ValeCanvas(w, h);
            double rr, gg, bb;
            ValeMath.HexToLinear(string.IsNullOrEmpty(color) ? "#7fe8ff" : color, out rr, out gg, out bb);
            // Unlike RiverTex, the glyphs here depend on the seed through this hash.
            var s = ValeMath.Fnv1a(seed + ":river-detail");
            var r = ThreeJs.Round(rr * 255);
            var g = ThreeJs.Round(gg * 255);
            var b = ThreeJs.Round(bb * 255);
            // A two-pixel hairline at rows 31–32, the vertical centre of the 64 px strip, at a
            // fixed 0.22 alpha.
            cv.FillRectV(0, 31, 512, 2, 31, 33, new[] { ValeCanvas.Rgba(0, r, g, b, 0.22), ValeCanvas.Rgba(1, r, g, b, 0.22) }, ValeCanvas.Op.SourceOver);
            // Each row spans the full 512 px: 32 × 16 for the outer rows, and 22 × 23.2727 for the
            // middle row of larger 17 px glyphs.
            Row(cv, GL, s, 0, 32, 16, 20, 10.0, 0.30, 0.55, rr, gg, bb);
            Row(cv, GL, s, 1, 22, 23.272727272727273, 44, 17.0, 0.55, 0.45, rr, gg, bb);
            Row(cv, GL, s, 2, 32, 16, 60, 10.0, 0.25, 0.50, rr, gg, bb);
            return cv;
        }

        static void Row(ValeCanvas c, string gl, ulong s, int row, int n, double step, double baseline, double font, double a0, double aR, double lr, double lg, double lb)
        {
            for (var i = 0; i < n; i++)
            {
                // Offsetting by row*1000 keeps rows on separate cells as long as a row has fewer
                // than 1000 glyphs.
                var k = row * 1000 + i;
                // Cells whose channel-7 draw falls under 0.12 stay empty, without shifting the
                // draws of their neighbours.
                if (U01(s, k, 7) < 0.12) continue;
                var ch = gl[(int)(U01(s, k, 0) * gl.Length) % gl.Length];
                var a = a0 + U01(s, k, 1) * aR;
                // Draws above 0.8 lift the colour 45% toward white, so a channel of 0.5 becomes
                // 0.725.
                var lead = U01(s, k, 2) > 0.8 ? 0.45 : 0.0;
                var mr = lr + (1 - lr) * lead;
                var mg = lg + (1 - lg) * lead;
                var mb = lb + (1 - lb) * lead;
                c.FillText(ch.ToString(), i * step + step / 2, baseline, font, true, ValeCanvas.Rgba(0, ThreeJs.Round(mr * 255), ThreeJs.Round(mg * 255), ThreeJs.Round(mb * 255), Math.Min(1, a)), null, 0);
            }
        }

        /// <summary>Upload a straight-alpha canvas as a mipmapped UnityEngine.Texture2D (SRGB for color maps; linear otherwise). Trilinear filtering, anisoLevel 1; repeat or clamp wrapping.</summary>
        public static Texture2D ToTexture(ValeCanvas c, bool srgb, bool repeat, string name)
        {
            // The mip chain is enabled, and the last argument marks the texture as linear when
            // srgb is false.
            var t = new Texture2D(c.W, c.H, TextureFormat.RGBA32, true, !srgb);
            t.name = name;
            t.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 1;
            // Texture2D is bottom-up. Flip rows before upload instead of carrying an
            // implicit y offset into downstream 2D math that assumes top-left rows.
            t.SetPixelData(c.ToRgbaFlipped(), 0);
            // Builds the mipmaps and drops the CPU copy, so the returned texture cannot be read
            // back or edited from script.
            t.Apply(true, true);
            return t;
        }
    }
}

/*
 * Rasterizes card look pieces (the frame, the border band, the finish coat and sheen, swatches,
 * the avatar ring and row bands) into RGBA byte buffers at a chosen scale. Each canvas-based bake
 * clamps a scale k, picks a rectangle in layout units and passes Run a paint callback. Run resets
 * the shared LookCanvas to that pixel size, runs the callback, then packages the canvas pixels
 * with the area they actually cover. CardSheet instead samples the sheen ramp directly, without a
 * canvas. LC parses hex colors into 0–1 floats, and RR holds rounded rectangles as a center plus
 * half-extents.
 */
using System;
using System.Diagnostics;

namespace Buddies.Cards.Looks
{
/// <summary>Baked RGBA pixels with the layout-unit area they cover.</summary>
public sealed class LookBakeResult
{
/// <summary>
/// Four bytes per pixel, W*H pixels, row-major, premultiplied or straight as Premultiplied says.
/// </summary>
public byte[] Rgba;
public int W, H;
/// <summary>
/// Wu and Hu come from the rounded-up pixel size, so they can exceed the requested area: for w=101
/// and k=0.3, W=ceil(30.3)=31 and Wu=103.33.
/// </summary>
public float X, Y, Wu, Hu;
public bool Premultiplied;
public int Painted;
public long Ms;
}

public static class LookBake
{
public const float MaxK = 2.25f;
public const int RampN = 256;
public const float SwatchU = 100;
public const float RingPad = 10f / 16f;
public const float RowU = 332;
public const float RowMargin = 16;
public static readonly RR FinishRegion = new RR(24, 61, 332, 623, 10);

static LookBakeResult Run(LookCanvas c, float x, float y, float w, float h, float k, bool premul, Action paint)
{
var sw = Stopwatch.StartNew();
// Ceiling makes the pixels cover the whole requested area, and each side gets at least 2 pixels.
int W = Math.Max(2, (int)Math.Ceiling(w * k)), H = Math.Max(2, (int)Math.Ceiling(h * k));
// The reset must come before paint so that the callback draws into a canvas of this size and
// origin.
c.Reset(W, H, k, x, y);
paint();
// Ms spans the reset, the paint and the byte readback.
return new LookBakeResult { W = W, H = H, X = x, Y = y, Wu = W / k, Hu = H / k, Premultiplied = premul, Painted = c.Painted(), Rgba = c.Bytes(premul), Ms = sw.ElapsedMilliseconds };
}

static float Clamp(float v, float lo, float hi) { return v < lo ? lo : v > hi ? hi : v; }

/// <summary>The whole card frame at the given scale k.</summary>
public static LookBakeResult CardFrame(LookCanvas c, CardLookSpec s, LookPart part, float k)
{
k = Clamp(k, 0.5f, MaxK);
var box = LookPaint.CardFrameBox;
float pad = 34;
// Pads the frame box by 34 units, then trims the result to the 380 by 684 card bounds.
float x = Math.Max(0, box.X - pad), y = Math.Max(0, box.Y - pad), x1 = Math.Min(380f, box.XMax + pad), y1 = Math.Min(684f, box.YMax + pad);
return Run(c, x, y, x1 - x, y1 - y, k, true, () => LookPaint.Frame(c, s, box, part));
}

/// <summary>The bare border band at the given k.</summary>
public static LookBakeResult CardBorder(LookCanvas c, CardLookSpec s, LookPart part, float k)
{
k = Clamp(k, 0.5f, MaxK);
var P = LookPaint.CardPanel;
float pad = 36;
float x = Math.Max(0, P.X - pad), y = Math.Max(0, P.Y - pad), x1 = Math.Min(380f, P.XMax + pad), y1 = Math.Min(684f, P.YMax + pad);
return Run(c, x, y, x1 - x, y1 - y, k, true, () => LookPaint.Border(c, s, P, part, false));
}

/// <summary>Finish coat over the card content panel at the given scale.</summary>
public static LookBakeResult CardCoat(LookCanvas c, CardLookSpec s, float k)
{
k = Clamp(k, 0.25f, 1.5f);
var R = FinishRegion;
var clip = new RR(R.X, R.Y, R.W, R.H, 0);
// The coat is painted over the full card extent, but the canvas only spans FinishRegion, so only
// that part is kept. The square-cornered clip limits drawing to the region.
return Run(c, R.X, R.Y, R.W, R.H, k, true, () => LookPaint.FinishCoat(c, s, 0, 0, 380, 684, clip, -1f));
}

/// <summary>The sheen as a one-pixel ramp along the angle vector; null if the finish has no sheen layer.</summary>
public static LookBakeResult CardSheet(CardLookSpec s, out float dirX, out float dirY, out float length, out bool repeating)
{
// These defaults (pointing up, length 1) are returned even when there is no sheen layer.
dirX = 0; dirY = -1; length = 1; repeating = false;
var f = LookPaint.Finish(s);
if (f.Sheet == null) return null;
// The ramp is sized for a card 2.8 times the 380 by 684 layout.
float W = 380 * 2.8f, H = 684 * 2.8f;
var t = new float[4 * RampN];
f.Sheet.Ramp(W, H, t, RampN, out length);
double a = f.SheetAngle * Math.PI / 180.0;
// Turns degrees into a screen vector with y pointing down: 0° gives (0,-1), which is up, and 90°
// gives (1,0).
dirX = (float)Math.Sin(a); dirY = (float)-Math.Cos(a);
repeating = f.Sheet.Rep;
var rgba = new byte[4 * RampN];
// Rounds each 0–1 channel to a byte and clamps it, so 0.5 becomes 128 and 1.2 becomes 255.
for (int i = 0; i < rgba.Length; i++) { float v = t[i] * 255 + 0.5f; rgba[i] = (byte)(v < 0 ? 0 : v > 255 ? 255 : v); }
return new LookBakeResult { Rgba = rgba, W = RampN, H = 1, Premultiplied = true, Painted = RampN };
}

/// <summary>The 100-unit board swatch at a target pixel size.</summary>
public static LookBakeResult Swatch(LookCanvas c, CardLookSpec s, int px)
{
// The swatch is 100 units square, so px=64 gives k=0.64 and a 64 by 64 bitmap.
float k = Math.Max(0.2f, px / SwatchU);
return Run(c, 0, 0, SwatchU, SwatchU, k, false, () =>
{
if (s.Kind == "frame")
{
var face = new RR(18, 18, 64, 64, 9);
c.Clip(face);
c.Bg(LookGrad.Rad(false).CircleFar().AtPct(50, 38).S(LC.Hex("#1a3c63")).S(LC.Hex("#0a1828")), face.X, face.Y, face.W, face.H, false, false, face.X, face.Y, face.XMax, face.YMax);
c.NoClip();
c.ShadowIn(face, 0, 0, 0, 1.5f, LC.Hex("#2f6aa8"));
LookPaint.Frame(c, s, face, LookPart.All);
}
else
{
// Border swatches use a narrow 52 by 68 tile. Every other kind except frame uses a 64 by 84 tile
// that receives the finish coat.
var b = s.Kind == "border" ? new RR(24, RowMargin, 52, 68, 10) : new RR(18, 8, 64, 84, 10);
c.Clip(b);
c.Bg(LookGrad.Lin(180).S(LC.Hex("#12233c")).S(LC.Hex("#0b1830")), b.X, b.Y, b.W, b.H, false, false, b.X, b.Y, b.XMax, b.YMax);
c.NoClip();
c.Border(b, 1.5f, LC.Hex("#2c4a74"));
if (s.Kind == "border") LookPaint.Border(c, s, b, LookPart.All, true);
else LookPaint.FinishCoat(c, s, b.X, b.Y, b.W, b.H, b, 0.5f);
}
// Fades the outer 8 units so the swatch blends into its background.
c.EdgeFade(8);
});
}

/// <summary>The avatar ring frame: the frame with the thumbnail hole punched out.</summary>
public static LookBakeResult Ring(LookCanvas c, CardLookSpec s, int thumbPx)
{
// The thumbnail hole is 64 units wide, so thumbPx=128 gives k=2 and a 288 by 288 bitmap.
float k = Math.Max(0.3f, thumbPx / 64f);
var thumb = new RR(40, 40, 64, 64, 7.5f);
var box = new RR(33, 33, 78, 78, 13);
return Run(c, 0, 0, 144, 144, k, false, () =>
{
LookPaint.Frame(c, s, box, LookPart.All);
// The hole is punched after the frame is painted, so it also clears frame pixels that overlap the
// thumbnail.
c.Hole(thumb);
c.EdgeFade(14);
});
}

/// <summary>The row band slide at the given scale.</summary>
public static LookBakeResult RowBorder(LookCanvas c, CardLookSpec s, int px, float hu, float r)
{
// The row band is 332 units wide, with RowMargin added on every side of the canvas for the border
// to spill into.
float k = Clamp(px / RowU, 0.5f, MaxK);
float pad = RowMargin;
var P = new RR(pad, pad, RowU, hu, r);
return Run(c, 0, 0, RowU + 2 * pad, hu + 2 * pad, k, false, () => { LookPaint.Border(c, s, P, LookPart.All, false); c.EdgeFade(10); });
}

/// <summary>The row's finish coat at the given scale.</summary>
public static LookBakeResult RowCoat(LookCanvas c, CardLookSpec s, int px, float hu, float r)
{
float k = Clamp(px / RowU, 0.25f, 1.5f);
// The coat's corner radius is capped at 10 units, whatever r the caller passes.
var P = new RR(0, 0, RowU, hu, Math.Min(r, 10));
return Run(c, 0, 0, RowU, hu, k, false, () => LookPaint.FinishCoat(c, s, 0, 0, RowU, hu, P, -1f));
}

/// <summary>The row sheen sweep as a strip scaled to the requested width.</summary>
public static LookBakeResult RowSheet(LookCanvas c, CardLookSpec s, int px, float hu)
{
var f = LookPaint.Finish(s);
float SW = RowU * 2.8f, SH = hu * 2.8f;
// SW is 929.6 units, so px=400 gives k≈0.43. The 0.05 floor keeps tiny requests from collapsing.
float k = Math.Max(0.05f, px / SW);
return Run(c, 0, 0, SW, SH, k, false, () =>
{
// With no sheen layer the callback paints nothing, and a blank bitmap is returned instead of null.
if (f.Sheet != null) c.Bg(f.Sheet, 0, 0, SW, SH, false, false, 0, 0, SW, SH, f.Sheet.Rep);
});
}
}

public struct LC
{
public float R, G, B, A;
public LC(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
public static readonly LC None = new LC(0, 0, 0, 0);
public static LC Hex(string h)
{
// Returns None (fully transparent) when the '#' is missing or the digit count is not 3, 6 or 8.
if (string.IsNullOrEmpty(h) || h[0] != '#') return None;
int n = h.Length - 1;
// Three-digit shorthand multiplies each digit by 17, so "#fff" gives 15*17/255 = 1.0 for every
// channel.
if (n == 3) return new LC(N(h, 1) * 17 / 255f, N(h, 2) * 17 / 255f, N(h, 3) * 17 / 255f, 1);
if (n == 6 || n == 8)
{
float r = (N(h, 1) * 16 + N(h, 2)) / 255f, g = (N(h, 3) * 16 + N(h, 4)) / 255f, b = (N(h, 5) * 16 + N(h, 6)) / 255f;
float a = n == 8 ? (N(h, 7) * 16 + N(h, 8)) / 255f : 1;
return new LC(r, g, b, a);
}
return None;
}
/// <summary>
/// ORing with 32 lowercases letters, so 'A' and 'a' both map to 10.
/// </summary>
static int N(string h, int i) { char c = h[i]; return c <= '9' ? c - '0' : (c | 32) - 'a' + 10; }
/// <summary>
/// Takes 0–255 color channels but an alpha already in the 0–1 range.
/// </summary>
public static LC Rgba(float r, float g, float b, float a) { return new LC(r / 255f, g / 255f, b / 255f, a); }
public LC Al(float k) { return new LC(R, G, B, A * k); }
/// <summary>
/// Replaces the alpha with a 0–255 value, scaled to 0–1.
/// </summary>
public LC Byte(int ab) { return new LC(R, G, B, ab / 255f); }
}

public struct RR
{
public float Cx, Cy, Hx, Hy, R;
/// <summary>
/// Negative sizes clamp to zero, and the radius is capped at the smaller half-extent:
/// RR(0,0,20,10,8) stores R=5.
/// </summary>
public RR(float x, float y, float w, float h, float r) { Hx = Math.Max(0, w * 0.5f); Hy = Math.Max(0, h * 0.5f); Cx = x + Hx; Cy = y + Hy; R = Math.Max(0, Math.Min(r, Math.Min(Hx, Hy))); }
public float X { get { return Cx - Hx; } }
public float Y { get { return Cy - Hy; } }
public float W { get { return Hx * 2; } }
public float H { get { return Hy * 2; } }
public float XMax { get { return Cx + Hx; } }
public float YMax { get { return Cy + Hy; } }
/// <summary>
/// A negative d shrinks the rectangle and reduces the radius, which is floored at 0.
/// </summary>
public RR Grow(float d) { return new RR(X - d, Y - d, W + 2 * d, H + 2 * d, Math.Max(0, R + d)); }
/// <summary>Outset by s; corners with a radius of at least s grow by s, smaller ones grow along a cubic curve.</summary>
public RR Spread(float s)
{
if (s <= 0) return Grow(s);
// For R=2 and s=4: 2/4-1=-0.5, whose cube is -0.125, so rr=2+4*0.875=5.5. For R=4 and s=4, rr=8.
float rr = R >= s ? R + s : R <= 0 ? 0 : R + s * (1 + (float)Math.Pow(R / s - 1, 3));
return new RR(X - s, Y - s, W + 2 * s, H + 2 * s, rr);
}
public RR Inset(float t, float r, float b, float l)
{
float mx = Math.Max(Math.Max(t, r), Math.Max(b, l));
// The radius shrinks by the largest of the four insets, not by each side separately.
return new RR(X + l, Y + t, W - l - r, H - t - b, Math.Max(0, R - mx));
}
/// <summary>
/// Moves only the center of a copy, so the size and radius carry over unchanged.
/// </summary>
public RR Shift(float dx, float dy) { var rr = this; rr.Cx += dx; rr.Cy += dy; return rr; }
public RR WithR(float r) { return new RR(X, Y, W, H, r); }
}
}

/*
 * Builds the mouth and lower-eyelid shapes in closed form and writes them into dynamic Unity
 * meshes. MouthShape snapshots the face values. Center gives the centre curve, and Lips derives
 * the upper and lower lip heights around it; these feed the tube-shaped Line and the lip-to-lip
 * Cavity. Cavity keeps per-column X, Top, Bot, Z and Dome arrays, which Band interpolates to place
 * teeth, so a Band shows whatever the Cavity's latest Fill produced and should be updated after
 * it. Each mesh class sets its vertices, normals and triangles in its constructor, and Update then
 * rewrites only vertices, normals and bounds.
 */
using System;
using UnityEngine;
using Buddies.Body.Kit;

namespace Buddies.Body {
  // Reads raw region/morph values only - never Settle()d.
  public struct MouthShape {
    /// <summary>
    /// These are raw, unclamped values. Round, Open and Square are clamped to [0,1] only where they
    /// are used, while Smile, Skew and Cat enter the formulas unclamped.
    /// </summary>
    public float Smile, Open, Wide, Skew, Wobble, Round, Square, Teeth, Grit, Cat, WobblePhase;

    /// <summary>
    /// Snapshots the face values at the indexer keys plus the caller's wobble phase, which Center
    /// adds in radians inside the wobble sine.
    /// </summary>
    public static MouthShape Of(FaceState f, float wobblePhase) => new MouthShape {
      Smile = f[A.Smile], Open = f[A.Open], Wide = f[A.Wide], Skew = f[A.Skew],
      Wobble = f[A.Wobble], Round = f[A.Round], Square = f[A.Square],
      Teeth = f[A.Teeth], Grit = f[A.Grit], Cat = f[A.Cat], WobblePhase = wobblePhase,
    };

    // The line compares smile, wide, skew, wobble, round and cat; the cavity also
    // compares open, square, teeth and grit. The wobble phase only matters while Wobble != 0.
    public bool SameLine(ref MouthShape o) =>
      Smile == o.Smile && Wide == o.Wide && Skew == o.Skew && Wobble == o.Wobble &&
      Round == o.Round && Cat == o.Cat && (Wobble == 0f || WobblePhase == o.WobblePhase);

    /// <summary>
    /// Uses exact float equality, so any change in a compared value, however small, counts as a
    /// difference.
    /// </summary>
    public bool SameCavity(ref MouthShape o) =>
      SameLine(ref o) && Open == o.Open && Square == o.Square && Teeth == o.Teeth && Grit == o.Grit;
  }

  // The closed-form mouth curve plus the dynamic face meshes built on it.
  public static class FaceGeo {
    /// <summary>
    /// Line tessellation gives 25 x 9 vertices, with a duplicated seam ring where the tube closes.
    /// </summary>
    public const int ALONG = 24, AROUND = 8;
    public const float TUBE = 0.16f;
    /// <summary>
    /// Cavity has CAV columns of ROWS vertices each, and TEETH is the column count of every Band.
    /// </summary>
    public const int CAV = 21, TEETH = 13, ROWS = 5;
    /// <summary>
    /// Peak forward bulge of the cavity, reached once Open is 0.4 or more.
    /// </summary>
    public const float DOME = 0.5f;

    /// <summary>
    /// Round narrows the mouth by up to 55%: Wide 0 with Round 1 gives 1 x 0.45 = 0.45, and Wide -1
    /// collapses it to zero width.
    /// </summary>
    public static float HalfWidth(ref MouthShape m) => (1f + m.Wide) * (1f - 0.55f * Clamp01(m.Round));

    // s in [0,1], left corner to right. Unit M at rest: TUBE is added along the normals.
    public static void Center(ref MouthShape m, float s, out float x, out float y, out float z) {
      // s = 0 gives x = +hw, s = 0.5 gives x = 0, and s = 1 gives x = -hw.
      double th = s * Math.PI;
      double cs = Math.Cos(th), sn = Math.Sin(th);
      float hw = HalfWidth(ref m);
      x = (float)(cs * hw);
      // Smile bows the middle: its term is zero at both corners and equals Smile at s = 0.5.
      double h = m.Smile * sn;
      // Cat blends toward a double hump of height 0.55 that peaks at s = 0.25 and 0.75 and returns
      // to zero in the middle.
      if (m.Cat > 0f) h = h * (1f - m.Cat) + m.Cat * 0.55 * Math.Abs(Math.Sin(2 * th));
      // Skew tilts the line by moving the two corners in opposite directions by 0.45 x Skew,
      // leaving the middle unchanged.
      if (m.Skew != 0f) h += -m.Skew * 0.45 * cs;
      // Three wobble periods fit across s, and the square root of sin fades them to nothing at the
      // corners. Negative Wobble is ignored here.
      if (m.Wobble > 0f) h += m.Wobble * 0.24 * Math.Sin(6 * Math.PI * s + m.WobblePhase) * Math.Sqrt(Math.Max(0.0, sn));
      y = (float)h;
      // Depth comes only from x, so the curve bends back only where |x| exceeds 1.
      z = Wrap(x);
    }

    /// <summary>
    /// Pushes points back in z beyond |x| = 1. For example, |x| = 1.5 gives xc = 0.33 and z =
    /// -(0.1089 - 0.0484) x 0.5 / 0.12 ≈ -0.252. Since 0.0484 is 0.22 squared, z is continuous at
    /// |x| = 1.
    /// </summary>
    public static float Wrap(float xUnit) {
      float xc = Math.Abs(xUnit) * 0.22f;
      if (xc <= 0.22f) return 0f;
      return -((xc * xc - 0.0484f) * 0.5f) / 0.12f;
    }

    private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

    // The corner height interpolated linearly between the two ends of the centre line.
    private static float CornerY(ref MouthShape m, float s) {
      Center(ref m, 0f, out _, out float cy, out _);
      Center(ref m, 1f, out _, out float bot, out _);
      return cy + (bot - cy) * s;
    }

    /// <summary>
    /// cy is the centre-line height at s from Center. top and bot are offset from the opening by
    /// 0.16, the same value as TUBE.
    /// </summary>
    public static void Lips(ref MouthShape m, float s, float cy, out float top, out float bot) {
      double u = s * Math.PI;
      // lift is 0 at the corners and 1 mid-mouth, and it shapes how far the lips part along the
      // mouth.
      double lift = Math.Max(0.0, Math.Sin(u));
      float open = Clamp01(m.Open), sq = Clamp01(m.Square), ro = Clamp01(m.Round);
      float sm = m.Smile;
      double hw = HalfWidth(ref m);
      // Square lowers the exponents on lift, which flattens the profile toward a box. With Square
      // 1 the upper exponent is 0.38 and the lower is 0.28, both above the 0.14 floor.
      double gS = 1.0 - 0.62 * sq, gH = 1.0 - 0.72 * sq;
      double prTop = Math.Pow(lift, Math.Max(0.14, gS));
      double prBot = Math.Pow(lift, Math.Max(0.14, gH));
      double rad = 1.1 + 1.2 * ro - 0.25 * sq;
      // Jaw drop example: Open 0.5, Round 0, Square 0 and Wide 0 give 0.5 x 1.1 x 1 x 1.4667 ≈
      // 0.807.
      double jawD = open * rad * hw * 1.4666666666666668;
      // corner is the straight chord between the two ends of the curve, taken at this same s.
      double corner = CornerY(ref m, s);

      double plainTop, plainBot;
      Plain(cy, corner, open, sq, sm, jawD, prTop, prBot, lift, out plainTop, out plainBot);

      if (ro > 0f) {
        // The round pick blends toward lips that follow the curve scaled by Round.
        double curveTop = cy + (corner - cy) * ro;
        // Round shares the jaw drop between the lips: at Round 1 each lip gets half, and at Round
        // 0 the lower lip gets all of it.
        double dTop = jawD * 0.5 * ro, dBot = jawD * (1 - 0.5 * ro);
        double ptV = curveTop - 0.16f - dTop * prTop;
        double pbV = curveTop + 0.16f + dBot * prBot;
        // A linear blend weighted by Round, so Round 1 uses only the curve-following lips.
        top = (float)(plainTop + (ptV - plainTop) * ro);
        bot = (float)(plainBot + (pbV - plainBot) * ro);
        return;
      }
      top = (float)plainTop; bot = (float)plainBot;
    }

    private static void Plain(double cy, double corner, float open, float sq, float sm, double jawD, double prTop, double prBot, double su, out double top, out double bot) {
      // Sets how far the upper lip moves from the centre curve toward the corner chord. Open 0.5
      // while smiling gives min(1, 0.9) x 0.8 = 0.72, and a neutral or frowning mouth uses 0.35
      // instead.
      double plainK = Math.Min(1.0, open * 1.8) * (sm > 0f ? 0.8 : 0.35);
      double plainTop = cy + (corner - cy) * plainK;
      // The lower lip follows the chord fully once Open reaches 2/3.
      double plainBot = cy + (corner - cy) * Math.Min(1.0, open * 1.5);
      double depth = open * (0.3 + 0.7 * sq) * 1.4666666666666668 * 0.35;
      // Square pushes both lips outward by the same sinch, which widens the opening.
      double sinch = sq * open * jawD * 0.18;
      top = plainTop - 0.16f - depth * prTop - sinch;
      bot = plainBot + 0.16f + jawD * prBot + sinch;
      if (sm < 0f && open > 0f) {                       // a frown drops the lower lip further
        // The extra drop is weighted by 1 - lift, so it is largest at the corners and vanishes at
        // s = 0.5.
        bot += -sm * open * jawD * 0.22 * (1.0 - su);
      }
    }

    /// <summary>
    /// The mouth line, built as a closed tube that follows Center.
    /// </summary>
    public sealed class Line {
      public readonly Mesh Mesh;
      /// <summary>
      /// Ring-major grid: the vertex at position i along and j around sits at (ALONG + 1) x j + i.
      /// </summary>
      private readonly Vector3[] _v = new Vector3[(ALONG + 1) * (AROUND + 1)], _n = new Vector3[(ALONG + 1) * (AROUND + 1)];
      /// <summary>
      /// Holds ALONG + 3 centre samples, one beyond each end of the 0..ALONG range.
      /// </summary>
      private readonly float[] _cx = new float[ALONG + 3], _cy = new float[ALONG + 3], _cz = new float[ALONG + 3];

      public Line() {
        Mesh = new Mesh { name = "face-mouth-line" };
        Mesh.MarkDynamic();
        // The constructor needs some shape to create the initial buffers, and this gives a plain
        // smile.
        var rest = new MouthShape { Smile = 1f };
        Fill(ref rest);
        Mesh.vertices = _v; Mesh.normals = _n;
        var idx = new int[6 * ALONG * AROUND];
        int t = 0;
        // Makes two triangles per quad between consecutive rings. Ring 0 and ring AROUND coincide
        // in position, which closes the tube.
        for (int j = 1; j <= AROUND; j++) for (int i = 1; i <= ALONG; i++) {
          int a0 = (ALONG + 1) * j + i - 1, b0 = (ALONG + 1) * (j - 1) + i - 1, c0 = (ALONG + 1) * (j - 1) + i, d0 = (ALONG + 1) * j + i;
          idx[t++] = a0; idx[t++] = b0; idx[t++] = d0; idx[t++] = b0; idx[t++] = c0; idx[t++] = d0;
        }
        Mesh.triangles = idx;
      }

      public void Update(ref MouthShape m) { Fill(ref m); Mesh.SetVertices(_v); Mesh.SetNormals(_n); Mesh.RecalculateBounds(); }

      // A tube of radius TUBE around the centre line; the extra samples at either end give
      // central differences for the perpendicular.
      private void Fill(ref MouthShape m) {
        // j = -1 and j = ALONG + 1 evaluate Center just outside [0,1], which the closed form
        // allows, so the end vertices also get a central difference.
        for (int j = -1; j <= ALONG + 1; j++) Center(ref m, j / (float)ALONG, out _cx[j + 1], out _cy[j + 1], out _cz[j + 1]);
        for (int i = 0; i <= ALONG; i++) {
          // The tangent comes from neighbours two samples apart. Only x and y are used, so the
          // ring ignores the Wrap depth slope.
          float vx = _cx[i + 2] - _cx[i], vy = _cy[i + 2] - _cy[i];
          float len = (float)Math.Sqrt(vx * vx + vy * vy);
          // A zero-length tangent falls back to (-1, 0), which makes the perpendicular (0, 1).
          if (len < 1e-6f) { vx = -1; vy = 0; len = 1; }
          // The tangent rotated by -90 degrees in the xy plane.
          float perpX = vy / len, perpY = -vx / len;
          float cx = _cx[i + 1], cy = _cy[i + 1], cz = _cz[i + 1];
          for (int j = 0; j <= AROUND; j++) {
            double a = j / (double)AROUND * Math.PI * 2;
            // The ring direction mixes the in-plane perpendicular (cos) with z (sin). Because it
            // has unit length, it also serves as the normal.
            float cs = (float)Math.Cos(a), sn = (float)Math.Sin(a), rx = perpX * cs, ry = perpY * cs, rz = sn;
            int k = (ALONG + 1) * j + i;
            _v[k] = new Vector3(cx + TUBE * rx, cy + TUBE * ry, cz + TUBE * rz);
            _n[k] = new Vector3(rx, ry, rz);
          }
        }
      }
    }

    /// <summary>
    /// The mouth interior: a strip from the upper lip to the lower lip, domed forward in z.
    /// </summary>
    public sealed class Cavity {
      public readonly Mesh Mesh;
      private readonly Vector3[] _v = new Vector3[CAV * ROWS], _n = new Vector3[CAV * ROWS];
      /// <summary>
      /// Per-column samples kept after each Fill, for Band.Update to interpolate.
      /// </summary>
      public readonly float[] X = new float[CAV], Top = new float[CAV],
                              Bot = new float[CAV], Z = new float[CAV], Dome = new float[CAV];

      public Cavity() {
        Mesh = new Mesh { name = "face-mouth-cavity" };
        Mesh.MarkDynamic();
        // A half-open smile used to create the initial buffers.
        var rest = new MouthShape { Smile = 1f, Open = 0.5f };
        Fill(ref rest);
        Mesh.vertices = _v; Mesh.normals = _n;
        var idx = new int[6 * (CAV - 1) * (ROWS - 1)];
        int t = 0;
        for (int s = 0; s < CAV - 1; s++) for (int j = 0; j < ROWS - 1; j++) {
          // Each column holds ROWS consecutive vertices, so column s, row j is at index ROWS x s +
          // j.
          int a0 = ROWS * s + j, b0 = a0 + 1, c0 = ROWS * (s + 1) + j, d0 = c0 + 1;
          idx[t++] = a0; idx[t++] = b0; idx[t++] = c0; idx[t++] = c0; idx[t++] = b0; idx[t++] = d0;
        }
        Mesh.triangles = idx;
      }

      public void Update(ref MouthShape m) { Fill(ref m); Mesh.SetVertices(_v); Mesh.SetNormals(_n); Mesh.RecalculateBounds(); }

      // Normals are constant +Z.
      private void Fill(ref MouthShape m) {
        // The dome grows with opening and saturates at DOME: Open 0.2 gives 0.5 x 0.5 = 0.25, and
        // Open 0.4 or more gives 0.5.
        float cdom = DOME * Clamp01(m.Open * 2.5f);
        for (int i = 0; i < CAV; i++) {
          float s = i / (float)(CAV - 1);
          Center(ref m, s, out float cx, out float cy, out float cz);
          Lips(ref m, s, cy, out float ct, out float cb);
          // The dome shrinks to zero at the corners through sqrt(sin(πs)).
          float dome = cdom * (float)Math.Sqrt(Math.Max(0.0, Math.Sin(Math.PI * s)));
          X[i] = cx; Top[i] = ct; Bot[i] = cb; Z[i] = cz; Dome[i] = dome;
          for (int j = 0; j < ROWS; j++) {
            float forward = j / (float)(ROWS - 1);
            // Rows run from the upper lip (forward 0) to the lower lip (forward 1). z bulges by
            // dome x sin(π forward), which is largest on the middle row.
            _v[i * ROWS + j] = new Vector3(cx, ct + (cb - ct) * forward, cz + dome * (float)Math.Sin(Math.PI * forward));
            _n[i * ROWS + j] = new Vector3(0, 0, 1);
          }
        }
      }
    }

    /// <summary>
    /// The lower eyelid, built as a strip of N column pairs (edge and rim) at a fixed depth of
    /// 0.86.
    /// </summary>
    public sealed class EyeLow {
      public const int N = 17;
      private const float RIM = 1.06f;
      public readonly Mesh Mesh;
      private readonly Vector3[] _v = new Vector3[2 * N], _n = new Vector3[2 * N];

      public EyeLow() {
        Mesh = new Mesh { name = "face-eye-lower-lid" };
        Mesh.MarkDynamic();
        Fill(0.5f);
        Mesh.vertices = _v; Mesh.normals = _n;
        var idx = new int[6 * (N - 1)];
        int t = 0;
        for (int i = 0; i < N - 1; i++) {
          // Each pair sits at indices 2i (edge) and 2i + 1 (rim).
          int a0 = i * 2, b0 = i * 2 + 1, c0 = (i + 1) * 2, d0 = (i + 1) * 2 + 1;
          idx[t++] = a0; idx[t++] = c0; idx[t++] = b0; idx[t++] = c0; idx[t++] = d0; idx[t++] = b0;
        }
        Mesh.triangles = idx;
      }

      public void Update(float lower) { Fill(lower); Mesh.SetVertices(_v); Mesh.SetNormals(_n); Mesh.RecalculateBounds(); }

      // A strip between a sagging lid edge and the eye's rim circle.
      private void Fill(float lower) {
        float l = Clamp01(lower);
        // rise saturates toward 0.36 as lower grows. For example, lower 0.5 gives 0.36 x (1 -
        // e^-2) ≈ 0.311, then lift ≈ 0.660, edge ≈ 0.400, sag ≈ 0.218, mid ≈ 0.618 and half ≈
        // 0.861.
        float rise = 0.36f * (1f - (float)Math.Exp(-l / 0.25f));
        float lift = 2.12f * rise;
        float edge = RIM - lift;
        float sag = 0.33f * lift;
        float mid = edge + sag;
        // half is the x at which the rim circle reaches height mid, so the edge curve and the rim
        // meet at both ends. When lower is 0, mid equals RIM, and the 0.0001 floor keeps half at
        // about 0.01.
        float half = (float)Math.Sqrt(Math.Max(0.0001, RIM * RIM - mid * mid));
        for (int i = 0; i < N; i++) {
          float x = -half + 2f * half * i / (N - 1);
          float u = x / half;
          // A parabola through mid at x = ±half that dips to edge at x = 0.
          float yEdge = mid - sag * (1f - u * u);
          float yRim = (float)Math.Sqrt(Math.Max(0f, RIM * RIM - x * x));
          // Keeps the rim at or above the edge, so the strip never inverts.
          if (yRim < yEdge) yRim = yEdge;
          _v[i * 2] = new Vector3(x, yEdge, 0.86f);
          _v[i * 2 + 1] = new Vector3(x, yRim, 0.86f);
          _n[i * 2] = new Vector3(0, 0, 1);
          _n[i * 2 + 1] = new Vector3(0, 0, 1);
        }
      }
    }

    /// <summary>
    /// A strip of TEETH column pairs laid along one lip of a Cavity. The name argument becomes the
    /// mesh name.
    /// </summary>
    public sealed class Band {
      public readonly Mesh Mesh;
      private readonly Vector3[] _v = new Vector3[2 * TEETH], _n = new Vector3[2 * TEETH];

      public Band(string name) {
        Mesh = new Mesh { name = name };
        Mesh.MarkDynamic();
        // Every vertex starts at the origin, so the mesh is degenerate until the first Update.
        for (int i = 0; i < 2 * TEETH; i++) { _v[i] = Vector3.zero; _n[i] = new Vector3(0, 0, 1); }
        Mesh.vertices = _v; Mesh.normals = _n;
        var idx = new int[6 * (TEETH - 1)];
        int t = 0;
        for (int i = 0; i < TEETH - 1; i++) {
          int a0 = i * 2, b0 = i * 2 + 1, c0 = (i + 1) * 2, d0 = (i + 1) * 2 + 1;
          idx[t++] = a0; idx[t++] = b0; idx[t++] = c0; idx[t++] = c0; idx[t++] = b0; idx[t++] = d0;
        }
        Mesh.triangles = idx;
      }

      // Lays a band of teeth along the cavity's upper or lower lip between s0 and s1.
      public void Update(Cavity c, bool upper, float h, float s0, float s1) {
        for (int i = 0; i < TEETH; i++) {
          float s = s0 + (s1 - s0) * i / (float)(TEETH - 1);
          // Maps s onto the cavity columns and interpolates linearly. s = 0.37 gives q = 7.4, k =
          // 7 and f = 0.4. s = 1 clamps k to 19 with f = 1, landing exactly on the last column.
          float q = s * (CAV - 1);
          int k = (int)Math.Floor(q);
          if (k >= CAV - 1) k = CAV - 2;
          if (k < 0) k = 0;
          float f = q - k;
          float x = c.X[k] + (c.X[k + 1] - c.X[k]) * f;
          float top = c.Top[k] + (c.Top[k + 1] - c.Top[k]) * f;
          float bot = c.Bot[k] + (c.Bot[k + 1] - c.Bot[k]) * f;
          // Places the teeth 0.03 in front of the cavity surface, plus 55% of the dome.
          float z = c.Z[k] + (c.Z[k + 1] - c.Z[k]) * f + 0.55f * (c.Dome[k] + (c.Dome[k + 1] - c.Dome[k]) * f) + 0.03f;
          float gap = Math.Max(0f, bot - top);
          // Height is capped at h and at 48% of the lip gap, and a closed mouth (bot ≤ top) gives
          // zero height.
          float height = Math.Min(h, gap * 0.48f);
          double arch = Math.Sin(Math.PI * Math.Min(1.0, Math.Max(0.0, (s - s0) / Math.Max(0.0001, (double)(s1 - s0)))));
          // Tapers toward the band ends: height is scaled by 0.55 at s0 and s1 and is full at the
          // midpoint. The division guard covers s0 = s1.
          height *= (float)(0.55 + 0.45 * Math.Sqrt(Math.Max(0.0, arch)));
          // Upper teeth hang from just past the top lip toward bot, and lower teeth rise from just
          // short of the bottom lip.
          float y0 = upper ? top + 0.02f : bot - 0.02f - height;
          float y1 = upper ? top + 0.02f + height : bot - 0.02f;
          _v[i * 2] = new Vector3(x, y0, z);
          _v[i * 2 + 1] = new Vector3(x, y1, z);
        }
        Mesh.SetVertices(_v); Mesh.SetNormals(_n); Mesh.RecalculateBounds();
      }
    }
  }
}

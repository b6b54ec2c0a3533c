/*
 * Builds the vale's extra geometry from terrain heights sampled with Ty: glowing seam strips along
 * ledges, the frontier field wall with its wire grid and corner pillars, a rescaled sky dome, and
 * the giants placed from ground records. Each builder collects vertices in a ValeMeshBuilder,
 * makes a material with ValeMats.Make and registers the mesh through AddPiece, and glowing
 * renderers are also added to _glowR. Giant placement also records collision cylinders in _solids
 * and see-through occluders in _seeOcc, which BuildGiants clears first. The counter properties are
 * reset at the start of their builders and reported in log lines.
 */
using System;
using Buddies.Habitat.Kit;
using UnityEngine;
using UnityEngine.Rendering;
using ThreeXform = Buddies.Evolution.View.Stage.ThreeXform;

namespace Buddies.Habitat.Stage
{
  public sealed partial class ValeStage
  {
    void BuildSeams(Kit.TerrainEnv t, double span, double rcz, int k)
    {
      SeamEdges = 0;
      SeamTris = 0;
      // The map's full extent, 64x64 cells.
      const int R = 64;
      // The grid is a square of side span centred on x = 0, z = rcz; for example, span 128 gives
      // cell 2 and x0 = -64.
      double cell = span / R, x0 = -span / 2.0, z0 = rcz - span / 2.0;
      // G holds R + 1 samples per axis so every cell has four corner heights; the first index runs
      // along z and the second along x.
      var G = new double[R + 1, R + 1];
      for (int i = 0; i <= R; i++)
        for (int jj = 0; jj <= R; jj++)
          G[i, jj] = Ty(x0 + jj * cell, z0 + i * cell);
      var steep = new double[R, R];
      var ymid = new double[R, R];
      var inf = new bool[R, R];
      for (int i = 0; i < R; i++)
        for (int jj = 0; jj < R; jj++)
        {
          double c00 = G[i, jj];
          double c01 = G[i, jj + 1];
          double c10 = G[i + 1, jj];
          double c11 = G[i + 1, jj + 1];
          double dA = Math.Abs(c01 - c00) / cell;
          double dB = Math.Abs(c11 - c10) / cell;
          double dC = Math.Abs(c10 - c00) / cell;
          double dD = Math.Abs(c11 - c01) / cell;
          // Steepness is the largest absolute height change per unit length along any of the four
          // cell edges; diagonals are not measured.
          steep[i, jj] = Math.Max(Math.Max(dA, dB), Math.Max(dC, dD));
          ymid[i, jj] = (c00 + c01 + c10 + c11) / 4.0;
          double mx = x0 + (jj + 0.5) * cell;
          double mz = z0 + (i + 0.5) * cell;
          // A cell counts as inside the footprint only if its centre, its low corner (jj, i) and
          // its high corner (jj + 1, i + 1) all pass InFoot.
          inf[i, jj] =
            Kit.ValeMath.InFoot(t, _W, mx, mz, 0.0) &&
            Kit.ValeMath.InFoot(t, _W, x0 + jj * cell, z0 + i * cell, 0.0) &&
            Kit.ValeMath.InFoot(t, _W, x0 + (jj + 1) * cell, z0 + (i + 1) * cell, 0.0);
        }
      var b = new ValeMeshBuilder("vale-seams", true, true, 2);
      var wh = Color.white;
      for (int i = 0; i < R; i++)
        for (int jj = 0; jj < R; jj++)
        {
          // A seam needs a flat, in-footprint cell whose in-footprint neighbour is steeper than
          // 1.3 and whose mean height is more than SEAM_DROP below this cell's, so it marks the
          // lip of a drop.
          if (!inf[i, jj]) continue;
          if (steep[i, jj] > SEAM_FLAT) continue;
          for (int dir = 0; dir < 4; dir++)
          {
            // dir 0 looks at the +x neighbour, 1 at -x, 2 at +z and 3 at -z; each cell can emit up
            // to four seam edges.
            int dj = dir == 0 ? 1 : dir == 1 ? -1 : 0;
            int di = dir == 2 ? 1 : dir == 3 ? -1 : 0;
            int nj = jj + dj;
            int ni = i + di;
            if (nj < 0 || nj >= R || ni < 0 || ni >= R) continue;
            if (!inf[ni, nj]) continue;
            // Written as a negated comparison, so a NaN steepness also skips the neighbour.
            if (!(steep[ni, nj] > 1.3)) continue;
            if (ymid[i, jj] <= ymid[ni, nj] + SEAM_DROP) continue;
            double ax;
            double az;
            double bx;
            double bz;
            // Picks the cell edge shared with the neighbour, running from (ax, az) to (bx, bz).
            if (dj == 1)
            {
              ax = x0 + (jj + 1) * cell; az = z0 + i * cell;
              bx = ax; bz = az + cell;
            }
            else if (dj == -1)
            {
              ax = x0 + jj * cell; az = z0 + i * cell;
              bx = ax; bz = az + cell;
            }
            else if (di == 1)
            {
              ax = x0 + jj * cell; az = z0 + (i + 1) * cell;
              bx = ax + cell; bz = az;
            }
            else
            {
              ax = x0 + jj * cell; az = z0 + i * cell;
              bx = ax + cell; bz = az;
            }
            // The inner offset points away from the neighbour, so the strip lies SEAM_W wide on
            // the flat cell, back from the ledge.
            double ox = -dj * SEAM_W;
            double oz = -di * SEAM_W;
            // The low 10 bits of FrHash scaled into [0, 1] give one seed per edge, stored in the w
            // component of every vertex of that strip.
            float seed = (float)((FrHash(jj, i, dir) & 1023) / 1023.0);
            int vb = b.Count;
            for (int k2 = 0; k2 <= k; k2++)
            {
              double px = ax + (bx - ax) * k2 / (double)k;
              double pz = az + (bz - az) * k2 / (double)k;
              b.V(ToUnity(px, Ty(px, pz) + 0.06, pz), Vector3.up, wh,
                new Vector4(0, 0, 0, seed), Vector4.zero, Vector4.zero);
              b.V(ToUnity(px + ox, Ty(px + ox, pz + oz) + 0.12, pz + oz), Vector3.up, wh,
                new Vector4(0, 0, 0, seed), Vector4.zero, Vector4.zero);
            }
            for (int k2 = 0; k2 < k; k2++)
            {
              // Each step joins pair k2 to pair k2 + 1 with two triangles; with k = 4 an edge has
              // 10 vertices and 8 triangles, which is the 2 * k added to SeamTris.
              int v0 = vb + 2 * k2;
              b.Tri(v0, v0 + 2, v0 + 3);
              b.Tri(v0, v0 + 3, v0 + 1);
            }
            SeamEdges++;
            SeamTris += 2 * k;
          }
        }
      // With no seam edge at all no material or renderer is made and _mSeam is left as it was.
      if (b.Empty) return;
      ValeGiants.FamilyLight(_famGround, out var fr, out var fg, out var fb);
      _mSeam = ValeMats.Make("ValeGlow", "vale-seams", 2710,
        ValeBlend.NormalGlow, true, false, CullMode.Off, _owned);
      _mSeam.SetVector(ValeIds.Color, new Vector4(Lin(fr), Lin(fg), Lin(fb), 1f));
      _mSeam.SetFloat(ValeIds.Opacity, SeamOpacity(0.35f));
      var rend = AddPiece("vale-seams", b, MeshTopology.Triangles, 0f, _mSeam);
      if (rend != null) _glowR.Add(rend);
    }

    /// <summary>
    /// Maps glow from 0..1 onto 0.55..1 opacity, capped at 1; the 0.35 used for seams gives about
    /// 0.71.
    /// </summary>
    static float SeamOpacity(float glow) => Mathf.Min(1f, 0.55f + 0.45f * glow);

    void BuildFrontierField(FieldEnv fl, TerrainEnv t, Vector4 col, string style)
    {
      // A zero fl.Height falls back to a 22-unit wall.
      double H = fl.Height != 0 ? fl.Height : 22.0;
      double GF = 2.0;
      var corners = BorderPts(t, fl.CornerR, GF);
      int L = corners.Count;
      var y0 = new double[L];
      double pmax = double.MinValue;
      double pmin = double.MaxValue;
      for (int i = 0; i < L; i++)
      {
        y0[i] = Ty(corners[i][0], corners[i][1]);
        if (y0[i] > pmax) pmax = y0[i];
        if (y0[i] < pmin) pmin = y0[i];
      }
      if (L == 0) return;
      // The wall top is the highest of the tallest corner plus half the height, the lowest corner
      // plus the full height, and _frMaxY + 4; for example, pmin 3, pmax 10, H 22 and _frMaxY 0
      // give max(21, 25, 4) = 25.
      double wt = Math.Max(Math.Max(pmax + H * 0.5, pmin + H), _frMaxY + 4.0);
      var bw = new ValeMeshBuilder("vale-field-wall", true, true, 2);
      // Each border edge from corner i to corner (i + 1) % L, which closes the loop, becomes two
      // triangles from the ground heights up to the flat top wt.
      for (int i = 0; i < L; i++)
      {
        int j = (i + 1) % L;
        double[] a = corners[i];
        double[] cN = corners[j];
        AddFlatTri(bw, a[0], y0[i], a[1], cN[0], y0[j], cN[1], cN[0], wt, cN[1], Vector4.zero);
        AddFlatTri(bw, a[0], y0[i], a[1], cN[0], wt, cN[1], a[0], wt, a[1], Vector4.zero);
      }
      // Only "energy" uses additive blending; "glass" and any other style use normal blending, and
      // glass opacity is floored at 0.04 and scaled by GlassK.
      _wallGlass = style == "glass";
      if (_wallGlass)
        _mWall = ValeMats.Make("ValeGlow", "vale-field-wall", 2730,
          ValeBlend.Normal, false, false, CullMode.Off, _owned);
      else if (style == "energy")
        _mWall = ValeMats.Make("ValeGlow", "vale-field-wall", 2730,
          ValeBlend.Add, false, false, CullMode.Off, _owned);
      else
        _mWall = ValeMats.Make("ValeGlow", "vale-field-wall", 2730,
          ValeBlend.Normal, false, false, CullMode.Off, _owned);
      _mWall.SetVector(ValeIds.Color, col);
      _mWall.SetFloat(ValeIds.Opacity, (float)(
        _wallGlass ? Math.Max(0.04, fl.Opacity) * GlassK
        : style == "energy" ? Math.Max(0.05, fl.Opacity)
        : fl.Opacity));
      AddPiece("vale-field-wall", bw, MeshTopology.Triangles, 0f, _mWall);
      // The wire grid is drawn for every style except glass.
      if (!_wallGlass)
      {
        var bwr = new ValeMeshBuilder("vale-field-wire", false, true, 0);
        // Rows split the wall height into 14 bands but never closer than 2.5; with wt 25 and pmin
        // 3 the 1.57 spacing is raised to 2.5.
        double rowStep = Math.Max(2.5, (wt - pmin) / 14.0);
        // accum starts huge so the first corner always gets a vertical post; after that a post
        // goes at corner i once the edge lengths summed since the last post reach colStep.
        double accum = 1e9;
        double colStep = 10.0;
        for (int i = 0; i < L; i++)
        {
          int j = (i + 1) % L;
          double[] a = corners[i];
          double[] cN = corners[j];
          double baseY = Math.Max(y0[i], y0[j]);
          // Horizontal lines run from the top down to the higher end of the edge, so no line
          // starts below the ground at either corner.
          for (double yy = wt; yy >= baseY; yy -= rowStep)
            Seg(bwr, a[0], yy, a[1], cN[0], yy, cN[1]);
          double segLen = Math.Sqrt((cN[0] - a[0]) * (cN[0] - a[0]) + (cN[1] - a[1]) * (cN[1] - a[1]));
          accum += segLen;
          if (accum >= colStep)
          {
            accum = 0.0;
            Seg(bwr, a[0], y0[i], a[1], a[0], wt, a[1]);
          }
        }
        _mWire = ValeMats.Make("ValeLine", "vale-field-wire", 2731,
          ValeBlend.Normal, false, true, CullMode.Off, _owned);
        _mWire.SetVector(ValeIds.Color, col);
        // The wire opacity rises from 0.05 by 0.10 per unit of fl.Grid, so a Grid of 1 gives 0.15.
        _mWire.SetFloat(ValeIds.Opacity, (float)(0.05 + fl.Grid * 0.10));
        AddPiece("vale-field-wire", bwr, MeshTopology.Lines, 0f, _mWire);
      }
      // Pillar positions are the four corners of the _W rectangle, width W centred on x = 0 and
      // depth D centred on Cz.
      var px = new double[][]
      {
        new double[] { -_W.W / 2, _W.Cz - _W.D / 2 },
        new double[] { _W.W / 2, _W.Cz - _W.D / 2 },
        new double[] { -_W.W / 2, _W.Cz + _W.D / 2 },
        new double[] { _W.W / 2, _W.Cz + _W.D / 2 },
      };
      var bp = new ValeMeshBuilder("vale-field-pillars", true, true, 2);
      for (int i = 0; i < 4; i++)
      {
        double bot = Ty(px[i][0], px[i][1]);
        // Each pillar reaches from the ground to the wall top, with a height of at least 1; the
        // transform puts its middle at bot + pht / 2.
        double pht = Math.Max(1.0, wt - bot);
        ValeGeo.Cylinder(bp, 0.11, 0.11, pht, 8,
          ThreeXform.Make(px[i][0], bot + pht / 2, px[i][1], 0, 0, 0, 1, 1, 1), Color.white);
      }
      _mPillars = ValeMats.Make("ValeGlow", "vale-field-pillars", 2732,
        ValeBlend.Normal, false, true, CullMode.Back, _owned);
      _mPillars.SetVector(ValeIds.Color, col);
      _mPillars.SetFloat(ValeIds.Opacity, 0.35f);
      AddPiece("vale-field-pillars", bp, MeshTopology.Triangles, 0f, _mPillars);
    }

    void FitSky()
    {
      // Only frontier worlds resize the sky.
      if (!_frontier) return;
      double hW = _W.W / 2.0;
      double hD = _W.D / 2.0;
      double rEnv = Math.Sqrt(hW * hW + hD * hD); // the corners reach the farthest
      // The dome radius is at least 110, at least 1.15 times the corner distance plus 12, and at
      // least 45 above _frMaxY; W 200 and D 100 give rEnv about 111.8, want about 140.6 and k
      // about 1.28.
      double want = Math.Max(110.0, Math.Max(rEnv * 1.15 + 12.0, _frMaxY + 45.0));
      float k = (float)(want / 110.0);
      var uc = ToUnity(0, 0, _W.Cz);
      Fit(_domeR, uc, k);
      Fit(_domeStarsR, uc, k);
      foreach (var r in _atmosR)
      {
        // Rain renderers keep their own placement and scale.
        if (r != null && r.gameObject.name != "vale-atmos-rain") Fit(r, uc, k);
      }
      Debug.Log($"[VALE] frontier sky: the dome centred on the vale, radius {want:0} u (x {k:0.00})");
    }

    /// <summary>
    /// Sets position and scale absolutely rather than multiplying them, so calling it again does
    /// not compound the scale.
    /// </summary>
    static void Fit(Renderer r, Vector3 centre, float k)
    {
      if (r == null) return;
      r.transform.localPosition = centre;
      r.transform.localScale = new Vector3(k, k, k);
    }

    /// <summary>
    /// GiantsDrawn also counts frontier giants that were drawn, while GiantsMissing counts only
    /// records that need the craft kit; frontier misses go to FrGiantsMissing.
    /// </summary>
    public int GiantsDrawn { get; private set; }
    public int GiantsMissing { get; private set; }
    public int GiantTris { get; private set; }

    void BuildGiants() {
      GiantsDrawn = 0; GiantsMissing = 0; GiantTris = 0;
      _seeOcc.Clear();
      FrGiantsDrawn = 0; FrGiantsMissing = 0; FrGiantTris = 0;
      var g = _L != null ? _L.Ground : null;
      // Returns with every counter already zeroed when there are no ground records.
      if (g == null || g.Giants == null || g.Giants.Count == 0) return;
      // the flat-disc world has no giants
      if (_L.FlatDisc != null) return;
      var fkit = _kits != null ? _kits.Frontier : null;
      bool anyFrontier = false;
      // A record is a frontier giant when it has at least 10 values and its kind, gr[0], is 15 or
      // more.
      for (int i = 0; i < g.Giants.Count && !anyFrontier; i++) { var gr = g.Giants[i]; anyFrontier = gr != null && gr.Length >= 10 && (int)gr[0] >= 15; }
      if (GiantKit == null && !anyFrontier) return;      // no craft giants and no frontier ones -- nothing to draw
      int fam = -1;
      // The shared family colour comes from the first record with at least 10 values, and family 0
      // is used when none qualify.
      for (int i = 0; i < g.Giants.Count && fam < 0; i++) { var gr = g.Giants[i]; if (gr != null && gr.Length >= 10) fam = Kit.GroundGiant.Family((int)gr[7]); }
      ValeGiants.FamilyLight(fam < 0 ? 0 : fam, out var cr, out var cg, out var cb);
      _giantFam = new Color(Lin(cr), Lin(cg), Lin(cb));
      // The seam colour is the family light brightened 1.4 times, with the seam width carried in
      // w.
      _giantSeam = new Vector4(_giantFam.r * 1.4f, _giantFam.g * 1.4f, _giantFam.b * 1.4f, GIANT_SEAM_W);
      var lit = new ValeMeshBuilder("vale-giants", true, true, 0);
      var glow = new ValeMeshBuilder("vale-giants-glow", false, true, 1);
      for (int i = 0; i < g.Giants.Count; i++) {
        var gr = g.Giants[i];
        // Short records are skipped without being counted as drawn or missing.
        if (gr == null || gr.Length < 10) continue;
        int ctx = (int)gr[0];
        if (ctx >= 15) {
          // A frontier level: drawn from the frontier kit, or counted as missing.
          if (fkit != null && FrGiant(i, gr, lit, glow, fkit)) { GiantsDrawn++; FrGiantsDrawn++; }
          else { FrGiantsMissing++; }
          continue;
        }
        if (GiantKit == null) { GiantsMissing++; continue; }
        // Kind 11 goes through Mini and every other craft kind through OneGiant; each record
        // counts as drawn or missing according to the bool it returns.
        if (ctx == 11 ? Mini(i, gr, lit, glow) : OneGiant(i, gr, lit, glow)) GiantsDrawn++; else GiantsMissing++;
      }
      if (GiantsMissing > 0) UnityEngine.Debug.LogWarning(
        $"[VALE] giants: {GiantsMissing} of {g.Giants.Count} have no piece in the craft kit ({(GiantKit == null ? "none" : GiantKit.Md5 ?? "?")}) -- not drawn (the sim keeps them)");
      if (FrGiantsMissing > 0) UnityEngine.Debug.LogWarning(
        $"[VALE] frontier giants: {FrGiantsMissing} have no piece in the frontier kit ({(fkit != null ? fkit.Md5 : "none")}) -- not drawn (the sim keeps them)");
      if (anyFrontier) UnityEngine.Debug.Log(
        $"[VALE] frontier giants: {FrGiantsDrawn} drawn from the frontier kit, {FrGiantTris} triangles (lit + lights)");
      UnityEngine.Debug.Log(
        $"[VALE] giants: {GiantsDrawn} of {g.Giants.Count} drawn from the craft kit, {GiantTris} triangles (lit + lights), the cut {GiantCutR.ToString("0.0")} u");
      if (!lit.Empty)
      {
        // Lit giants are opaque at queue 2000 and write depth, with rim and see-through both set
        // to 1.
        _mGiant = GiantMat("ValeGiantLit", "ValeLit", "vale-giants", 2000,
          ValeBlend.Opaque, true);
        _mGiant.SetFloat(ValeIds.Rim, 1f);
        _mGiant.SetFloat(ValeIds.SeeThrough, 1f);
        AddPiece("vale-giants", lit, MeshTopology.Triangles, 2f, _mGiant);
      }
      if (!glow.Empty)
      {
        // The glow layer is at queue 2710 without depth writes and is added to _glowR like the
        // seams.
        _mGiantGlow = GiantMat("ValeGiantGlow", "ValeGlow", "vale-giants-glow", 2710,
          ValeBlend.NormalGlow, false);
        _mGiantGlow.SetFloat(ValeIds.SeeThrough, 1f);
        var rend = AddPiece("vale-giants-glow", glow, MeshTopology.Triangles, 2f, _mGiantGlow);
        if (rend != null) _glowR.Add(rend);
      }
    }

    /// <summary>
    /// Uses the requested shader when it is found and supported, and otherwise the fallback name;
    /// an error is logged only when the shader exists but is unsupported, so a missing one falls
    /// back without a message.
    /// </summary>
    Material GiantMat(string shader, string fallback, string name, int queue,
      ValeBlend blend, bool zwrite) {
      var s = ValeMats.Shader(shader);
      bool supported = s != null && s.isSupported;
      if (s != null && !supported)
        UnityEngine.Debug.LogError($"[VALE] shader {shader} is not supported here -- the giants draw without their cut");
      return ValeMats.Make(supported ? shader : fallback, name, queue,
        blend, true, zwrite, CullMode.Off, _owned);
    }

    // sRGB to linear
    static float Lin(double s) =>
      (float)(s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4));

    // Integer hash of a cell, in [0, 1).
    static double GH(int i, int j, int k) {
      // unchecked lets the int products and uint multiplies wrap instead of throwing in a checked
      // build; keeping 24 bits makes every result exact in a double.
      unchecked {
        uint a = (uint)(i * -1640531535) ^ (uint)(j * -2048144777) ^ (uint)(k * -1028477379);
        uint b = (a ^ (a >> 15)) * 739982445u;
        uint c = (b ^ (b >> 12)) * 695872825u;
        return ((c ^ (c >> 15)) & 16777215u) / 16777216.0;
      }
    }

    // Lowest ground under the centre and eight points on a circle of radius r.
    double FootMin(double x, double z, double r) {
      double m = Ty(x, z);
      for (int i = 0; i < 8; i++) {
        double ang = i * (Math.PI / 4.0);
        double y = Ty(x + Math.Cos(ang) * r, z + Math.Sin(ang) * r);
        if (y < m) m = y;
      }
      return m;
    }

    // Lowest ground on a ring of n points at radius r.
    double RingMin(double x, double z, double r, int n) {
      // With n of zero the loop never runs and the result stays double.MaxValue; the callers here
      // pass 12 or 16.
      double m = double.MaxValue;
      for (int i = 0; i < n; i++) {
        double ang = i * (2.0 * Math.PI) / n;
        double y = Ty(x + Math.Cos(ang) * r, z + Math.Sin(ang) * r);
        if (y < m) m = y;
      }
      return m;
    }

    /// <summary>
    /// Reads kind g[0], position g[1] and g[2], radius g[3], outer radius g[4], height g[5], family
    /// g[7], rotation g[8] and size g[9]; each kind sets horizontal and vertical scales and a base
    /// height, mostly the lowest ground under its footprint minus 0.12 so the base sinks in.
    /// </summary>
    bool OneGiant(int i, double[] g, ValeMeshBuilder lit, ValeMeshBuilder glow) {
      int kind = (int)g[0];
      int fam = (int)g[7];
      double x = g[1];
      double z = g[2];
      double r = g[3];
      double outer = g[4];
      double h = g[5];
      double rot = g[8];
      double size = g[9];
      var fr = ValeGiants.Frame(kind, fam, outer);
      if (fr == null) return false;
      // (dx, dz) is the facing direction of rot in the x-z plane with z negated, matching what
      // Local gives for the offset (1, 0).
      double dx = Math.Cos(rot);
      double dz = -Math.Sin(rot);
      double sxz, sy;
      double px = x;
      double pz = z;
      double y;
      switch (kind) {
        // The horizontal scale fits the frame's base radius to r, and the vertical scale stretches
        // fr.Top to 0.15 above the centre ground; ring 2, top 5 and fr.Top 1 give y 1.88 and sy
        // about 3.27.
        case 3: {
          sxz = r / Math.Max(0.05, fr.BaseR);
          double ring = RingMin(x, z, r * 1.02, 12);
          double top = Ty(x, z);
          y = ring - 0.12;
          sy = Math.Max(0.2, (top + 0.15 - y) / Math.Max(0.05, fr.Top));
          break;
        }
        case 4: {
          sxz = sy = 2.0 * r;
          // Shifting the pivot back by the scaled midpoint of the frame's X0..X1 centres the model
          // on the record point along its facing.
          double off = (fr.X0 + fr.X1) * 0.5 * sxz;
          px = x - dx * off;
          pz = z - dz * off;
          double ring = RingMin(x, z, r * 0.9, 12);
          // Without an outer radius, ring + (Ty - ring) is just the centre ground, so the model
          // sinks until its top sits 0.1 above it, but never higher than the ring minimum.
          y = outer > 0 ? ring - 0.12 : Math.Min(ring, ring + (Ty(x, z) - ring) + 0.1 - fr.Top * sxz);
          break;
        }
        case 5:
          sxz = sy = r / Math.Max(0.02, fr.Trunk);
          y = FootMin(x, z, r) - 0.12;
          break;
        case 12: {
          sxz = sy = Math.Max(0.5, size);
          // GiantKit is not null here, because BuildGiants calls OneGiant only once the craft kit
          // is present; the model's MinY lowers it so its lowest point sits 0.12 below the ground.
          var md = GiantKit.Get(fr.Name);
          y = FootMin(x, z, Math.Max(0.4, 0.42 * sxz)) - (md != null ? md.MinY * sy : 0.0) - 0.12;
          break;
        }
        case 14:
          sxz = 2.0 * Math.Max(0.5, size) * 1.06;
          sy = Math.Max(0.3, h / Math.Max(0.05, fr.H));
          y = RingMin(x, z, Math.Max(0.5, size), 16) - 0.12;
          break;
        case 9:
        case 10: {
          sxz = sy = h;
          double fx = fr.FootDx * h;
          double fw = Math.Max(0.3, fr.FootR * h);
          // Arches stand on two feet FootDx * h to either side along the facing, and the base uses
          // the lower of the two foot minima.
          y = Math.Min(FootMin(x + dx * fx, z + dz * fx, fw), FootMin(x - dx * fx, z - dz * fx, fw)) - 0.12;
          break;
        }
        default:
          sxz = sy = h;
          y = FootMin(x, z, Math.Max(0.4, fr.Trunk * h)) - 0.12;
          break;
      }
      // The negated comparisons also reject NaN scales.
      if (!(sxz > 0) || !(sy > 0)) return false;
      if (!Put(fr, px, y, pz, rot, sxz, sy, i, lit, glow)) return false;
      // Because of the else-if chain, the arch and float branches run only when OneDisc(kind) is
      // false or r is not positive.
      if (Kit.GroundGiant.OneDisc(kind) && r > 0) {
        Vector3 u = ToUnity(x, y, z);
        _solids.Add(new Solid {
          X = u.x, Z = u.z, R = (float)r,
          Y0 = (float)y, Y1 = (float)(y + fr.H * sy),
          K = "giant " + Kit.GroundGiant.KEYS[kind]
        });
        // A canopy wider than the trunk adds a see-through occluder covering the top 60 percent of
        // the height.
        if (outer > r)
          _seeOcc.Add(new Solid {
            X = u.x, Z = u.z, R = (float)outer,
            Y0 = (float)(y + 0.4 * fr.H * sy), Y1 = (float)(y + fr.H * sy),
            K = "canopy"
          });
      } else if (kind == 9 || kind == 10) {
        double fx = fr.FootDx * h;
        double fw = Math.Max(0.3, fr.FootR * h);
        for (int side = -1; side <= 1; side += 2) {
          Vector3 f = ToUnity(x + dx * fx * side, y, z + dz * fx * side);
          _seeOcc.Add(new Solid {
            X = f.x, Z = f.z, R = (float)fw,
            Y0 = (float)y, Y1 = (float)(y + fr.H * sy),
            K = "arch foot"
          });
        }
        Vector3 c = ToUnity(x, y, z);
        // The span occluder covers the full foot spread above the gap height GapH * sy.
        _seeOcc.Add(new Solid {
          X = c.x, Z = c.z, R = (float)(fx + fw),
          Y0 = (float)(y + fr.GapH * sy), Y1 = (float)(y + fr.H * sy),
          K = "arch span"
        });
      } else if (kind == 12) {
        var md = GiantKit.Get(fr.Name);
        Vector3 u = ToUnity(x, y, z);
        // The collision radius is 85 percent of the model's scaled horizontal radius, or 0.42 *
        // sxz when the model is not in the kit.
        float rr = md != null ? md.RadiusXZ * (float)sxz * 0.85f : (float)(0.42 * sxz);
        _solids.Add(new Solid {
          X = u.x, Z = u.z, R = rr,
          Y0 = (float)(y + (md != null ? md.MinY * sy : 0.0)),
          Y1 = (float)(y + (md != null ? md.MaxY * sy : fr.H * sy)),
          K = "giant float"
        });
      }
      return true;
    }

    public int FrGiantsDrawn { get; private set; }
    public int FrGiantsMissing { get; private set; }
    public int FrGiantTris { get; private set; }

    /// <summary>
    /// Rotates the local offset (lx, lz) by rot and adds it to (x, z); rot 0 leaves the offset as
    /// it is.
    /// </summary>
    static void Local(double x, double z, double rot, double lx, double lz,
      out double wx, out double wz)
    {
      double c = Math.Cos(rot);
      double s = Math.Sin(rot);
      wx = x + lx * c + lz * s;
      wz = z - lx * s + lz * c;
    }
  }
}

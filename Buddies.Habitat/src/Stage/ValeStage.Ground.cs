using System;
using System.Collections.Generic;
using Buddies.Habitat.Kit;
using UnityEngine;
using UnityEngine.Rendering;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;
using ThreeXform = Buddies.Evolution.View.Stage.ThreeXform;

namespace Buddies.Habitat.Stage
{
public sealed partial class ValeStage
{
  const int SURF_RES = 64;											// the printed surface is SURF_RES x SURF_RES tokens

  public bool Frontier => _frontier;
  public int FrontierFacets { get; private set; }

  // the seams built between the big pieces, counted for the report
  public int SeamEdges { get; private set; }
  public int SeamTris { get; private set; }

  public int FloraDrawn { get; private set; }
  public int FloraMissing { get; private set; }
  public int FloraTris { get; private set; }
  public int FloraRenderers => _floraR.Count;

  /// <summary>
  /// Surface 1 has its own colour row for families 1 to 4. Every other case uses SurfRows.
  /// </summary>
  internal static string[] FamSurf(int surf, int fam) =>
    surf == 1 && fam == 1 ? new[] { "d8c8a8", "e8d8c0", "2a5a8a", "3a7aa0", "1e4a70" }
    : surf == 1 && fam == 2 ? new[] { "f0d8f8", "e0c8f0", "b48cff", "8a6ef0" }
    : surf == 1 && fam == 3 ? new[] { "8a8078", "9a9088", "5a5258", "4a4248" }
    : surf == 1 && fam == 4 ? new[] { "c8a070", "d8b080", "8a6040", "a07050", "6a4830" }
    : SurfRows[surf];

  // the land family: the family of the first giant whose colour names one, or 0
  int LandFamily()
  {
	  // Only rows of at least ten values are read. The first family from 0 to 4 wins.
	  if (_L?.Ground is { Giants: { } }) for (int i = 0; i < _L.Ground.Giants.Count; i++)
	  {
		  var row = _L.Ground.Giants[i];
		  if (row == null || row.Length < 10) continue;
		  int fam = GroundGiant.Family((int)row[7]);				// the catalogue family of its colour
		  if (fam >= 0 && fam < 5) return fam;
	  }
	  return 0;
  }
  internal static Color LinHex(string hex) { var v = ThreeCol.Hex(hex.Length > 0 && hex[0] == '#' ? hex : "#" + hex); return new Color(v.x, v.y, v.z, 1f); }
  internal static Color[] LinRow(string[] row) { var o = new Color[row.Length]; for (int i = 0; i < row.Length; i++) o[i] = LinHex(row[i]); return o; }

	void BuildPalette(string themeGround)
  {
	  _famGround = LandFamily();									// each family's own soil, theme or none
	  _pal = new Color[16][];
	  for (int id = 1; id < 16; id++) _pal[id] = LinRow(FamSurf(id, _famGround));
	  var r = FamRock[_famGround];
	  // Row 0 holds the theme ground at [0], a lighter copy at [1] and the rock colours from [2].
	  // FacetCol relies on this layout.
	  var row = new Color[2 + r.Length];
	  var gr = LinHex(string.IsNullOrEmpty(themeGround) ? "#8fbf8a" : themeGround);
	  row[0] = gr;												// poured theme ground; index 1 a touch lighter segment
	  // Example: 0.9 becomes 0.972, while 0.95 would reach 1.026 and is held at 1.
	  row[1] = new Color(Mathf.Min(1f, gr.r * 1.08f), Mathf.Min(1f, gr.g * 1.08f), Mathf.Min(1f, gr.b * 1.08f), 1f);
	  for (int i = 0; i < r.Length; i++) row[2 + i] = LinHex(r[i]);
	  _pal[0] = row;
  }
  // one face's vertex colour, by grass/rock/cliff, by cell, by strata and by bump
  Color FacetCol(int surf, double ny, double yc, uint h)
  {
	  // A surface id outside the palette uses the ground row.
	  var row = _pal[surf < 0 || surf >= _pal.Length ? 0 : surf];
	  int nr = row.Length - 2;
	  double n = ny > 0.001 ? ny : 0.001;
	  // This is the tangent of the slope angle. ny 0.707 gives G ≈ 1 (45 degrees) and ny 0.8 gives
	  // 0.75. A downward normal clamps to 0.001, so its G is huge and it counts as rock.
	  double G = Math.Sqrt(Math.Max(0, 1 - n * n)) / n;			// rise per metre of flat run
	  Color raw;
	  // Rock is banded by the centroid height in steps of FR_STRATA_U. A negative remainder is
	  // wrapped back into 0..nr-1.
	  if (G > 1) { int s = (int)Math.Floor((yc + 64) / FR_STRATA_U) % nr; if (s < 0) s += nr; raw = row[2 + s]; }
	  else if (G > FR_SLOPE_G) raw = Color.Lerp(row[0], row[2], 0.45f);		// too steep for the turf, not yet rock
	  else raw = (h & 1023) < 358 ? row[1] : row[0];			// flat ground: turf and grass, no soil-only facet
	  // Bits 10 to 19 give a factor from 0.94 to 1.06.
	  float L = 1f + ((float)((h >> 10) & 1023) / 1023f - 0.5f) * 0.12f;	// light bump up or down by a few per cent
	  return new Color(raw.r * L, raw.g * L, raw.b * L, 1f);
  }
  // a deterministic hash of the cell and its half
  static uint FrHash(int i, int j, int half)
  {
	  // The same cell and half always give the same value, so colours and bumps stay the same from
	  // one build to the next.
	  int h = (i * unchecked((int)0x9E3779B1)) ^ (j * unchecked((int)0x85EBCA77)) ^ (half * unchecked((int)0xC2B2AE3D));
	  unchecked { h = (int)(((uint)(h ^ (int)((uint)h >> 15))) * 0x2C1B3C6Du); h = (int)(((uint)(h ^ (int)((uint)h >> 12))) * 0x297A2D39u); }
	  return unchecked((uint)(h ^ (int)((uint)h >> 15)));
  }
  // The ground's printed surface, or null where there is none or the disc is flat.
  byte[] FrontierSurface()
  {
	  var surf = _L?.Ground?.Surface;
	  // The surface must be exactly 64 x 64 = 4096 tokens, and the disc must not be flat.
	  return _E != null && surf != null && _L.FlatDisc == null && surf.Length == SURF_RES * SURF_RES ? surf : null;
  }
  // the surface into flat facets, with the skirt below and the seams
  void BuildFrontierGround(byte[] surf)
  {
	  var t = _E.Terrain ?? new Buddies.Habitat.Kit.TerrainEnv();
	  var g = _L.Ground;
	  // The palette must exist before the first FrTri, because FacetCol reads _pal.
	  BuildPalette(t.Ground);										// from the land and the theme
	  // the relief's own span and centre where it has one, else the world's
	  double trisX = g.ReliefSpan > 0 ? g.ReliefSpan : ValeSpace.Span(_W);
	  double trisCz = g.ReliefSpan > 0 ? g.ReliefCz : _W.Cz;
	  double cell = trisX / SURF_RES;
	  // Each facet is at most 1.3 units across. Example: trisX 256 gives cell 4, cut ceil(3.08) =
	  // 4 and step2 1.
	  int cut = Math.Max(1, (int)Math.Ceiling(cell / 1.3));  // a few metres a facet, uniform triangles
	  double step2 = cell / cut;
	  // The lines are counted from the relief's edge in steps of cell/cut, so every surface-token
	  // boundary is also a grid line. Each cell then lies inside a single token. lo and hi are
	  // always kept as the outer lines.
	  _fxs = GridLines(-_W.W / 2, _W.W / 2, -trisX / 2, step2);
	  _fzs = GridLines(_W.Cz - _W.D / 2, _W.Cz + _W.D / 2, trisCz - trisX / 2, step2);
	  int nx = _fxs.Length, nz = _fzs.Length;
	  var yy = new double[nx * nz];
	  // Each height is sampled once per grid point and shared by the neighbouring cells, so their
	  // edges meet exactly.
	  for (int j = 0; j < nz; j++) for (int i = 0; i < nx; i++) yy[j * nx + i] = Ty(_fxs[i], _fzs[j]);
	  // The skirt foot never rises above -2.6. It only goes lower as cells are seen.
	  double drop = -2.6;							// the lowest foot so far, for the skirt walls
	  _frMaxY = double.MinValue; _frMinY = double.MaxValue;					// the relief span, for the report
	  var b = new ValeMeshBuilder("vale-ground", true, true, 3);
	  bool facets = !Fx.parity && Fx.facet > 0f;
	  int n = 0;
	  for (int j = 0; j + 1 < nz; j++) for (int i = 0; i + 1 < nx; i++)
		  {
			  var x0 = _fxs[i]; var x1 = _fxs[i + 1]; var z0 = _fzs[j]; var z1 = _fzs[j + 1];	// the cell, in studio space
			  var cx = (x0 + x1) / 2; var cz = (z0 + z1) / 2;										// its centre, for the gates
			  if (!ValeMath.InFoot(t, _W, cx, cz, 0)) continue;							// outside shows no ground
			  // The ground sits 0.02 below the sampled height. hiY and the report add that back,
			  // so the reported span is the sampled one.
			  double y00 = yy[j * nx + i] - 0.02, y10 = yy[j * nx + i + 1] - 0.02, y11 = yy[(j + 1) * nx + i + 1] - 0.02, y01 = yy[(j + 1) * nx + i] - 0.02;
			  int surfCol = (int)Math.Floor((cx / trisX + 0.5) * SURF_RES);						// the surface token under the centre,
			  int surfRow = (int)Math.Floor(((cz - trisCz) / trisX + 0.5) * SURF_RES);				// clamped to the grid
			  if (surfCol < 0) surfCol = 0; else if (surfCol >= SURF_RES) surfCol = SURF_RES - 1;
			  if (surfRow < 0) surfRow = 0; else if (surfRow >= SURF_RES) surfRow = SURF_RES - 1;
			  // _pal has 16 rows, so larger tokens fall back to row 0.
			  var surfTok = surf[surfRow * SURF_RES + surfCol]; if (surfTok >= 16) surfTok = 0;	// a spare bit or two, never a throw
			  // Both diagonals of a rectangular cell have the same run, so the height change alone
			  // decides which one is shorter.
			  if (Math.Abs(y00 - y11) <= Math.Abs(y10 - y01)) { // split the cell along whichever diagonal is shorter
				  // The corner order makes FrTri's cross product come out with a positive up part.
				  // Reversing it flips ny, and flat ground then takes the rock colours.
				  FrTri(b, x0, y00, z0, x1, y11, z1, x1, y10, z0, surfTok, FrHash(i, j, 0), facets ? FacetJitter(i, j, 0) : Vector4.zero);
				  FrTri(b, x0, y00, z0, x0, y01, z1, x1, y11, z1, surfTok, FrHash(i, j, 1), facets ? FacetJitter(i, j, 1) : Vector4.zero);
			  }
			  else { FrTri(b, x0, y00, z0, x0, y01, z1, x1, y10, z0, surfTok, FrHash(i, j, 0), facets ? FacetJitter(i, j, 0) : Vector4.zero); FrTri(b, x1, y10, z0, x0, y01, z1, x1, y11, z1, surfTok, FrHash(i, j, 1), facets ? FacetJitter(i, j, 1) : Vector4.zero); }
			  // This counts triangles, two per cell.
			  n += 2;
			  var lowY = Math.Min(Math.Min(y00, y10), Math.Min(y11, y01)) - 0.58;				// the vertical walls' foot: the slab's edge
			  var hiY = Math.Max(Math.Max(y00, y10), Math.Max(y11, y01)) + 0.02;				// its top, for the relief report
			  if (lowY < drop) drop = lowY;
			  if (lowY + 0.58 < _frMinY) _frMinY = lowY + 0.58;
			  if (hiY > _frMaxY) _frMaxY = hiY;
		  }
	  // With no cells, report 0 rather than the MinValue/MaxValue starting values.
	  if (n == 0) { _frMaxY = 0; _frMinY = 0; }
	  FrontierFacets = n;
	  string mode = t.Material ?? "lambert";
	  _mGround = ValeMats.Make("ValeLit", "vale-ground", 2000, ValeBlend.Opaque, true, true, CullMode.Back, _owned);
	  _mGround.SetFloat(ValeIds.Mode, mode == "toon" ? 1f : mode == "matte" ? 2f : 0f);
	  _mGround.SetVector(ValeIds.Color, Vector4.one);									// the vertex colour is the whole colour
	  _mGround.SetFloat(ValeIds.Glass, 1f);
	  AddPiece("vale-ground", b, MeshTopology.Triangles, 0f, _mGround);					// the relief, rendered front faces only
	  // the skirt: walls from the border ring down to the lowest foot, and a cap below
	  if (t.Edge != "none")
	  {
		  // A negative override keeps the terrain's own corner radius.
		  var pts = BorderPts(t, -1d, 1d);					// the ring at one-unit steps
		  var slab = new ValeMeshBuilder("vale-slab", true, true, 3);
		  for (int ii = 0; ii < pts.Count; ii++)
		  {
			  // Zero-length steps are skipped so no flat, empty wall triangles are made. The last
			  // point joins back to the first.
			  var p = pts[ii]; var q = pts[(ii + 1) % pts.Count]; if (Math.Abs(p[0] - q[0]) + Math.Abs(p[1] - q[1]) < 1e-6) continue;
			  // The wall top sits 0.05 above the sampled height, which is 0.07 above the ground's
			  // edge, so no gap opens between them.
			  var y2 = Ty(p[0], p[1]) + 0.05; var y3 = Ty(q[0], q[1]) + 0.05;
			  AddFlatTri(slab, p[0], y2, p[1], q[0], y3, q[1], q[0], drop, q[1], Vector4.zero);								// the hull face
			  AddFlatTri(slab, p[0], y2, p[1], q[0], drop, q[1], p[0], drop, p[1], Vector4.zero);
		  }
		  var pd = _E.Field?.Pad ?? new PadEnv();
		  if (pd.Cap) for (int ii = 0; ii < pts.Count; ii++) { var p = pts[ii]; var q = pts[(ii + 1) % pts.Count]; AddFlatTri(slab, 0, drop, _W.Cz, p[0], drop, p[1], q[0], drop, q[1], Vector4.zero); }	// the bottom, fanned about the centre
		  var mSlab = ValeMats.Make("ValeLit", "vale-slab", 2000, ValeBlend.Opaque, true, true, CullMode.Off, _owned);
		  mSlab.SetVector(ValeIds.Color, ThreeCol.Hex(string.IsNullOrEmpty(pd.Color) ? "#1e2a33" : pd.Color));	// a studio: its slab field
		  AddPiece("vale-slab", slab, MeshTopology.Triangles, 0, mSlab);
	  }
	  BuildSeams(t, trisX, trisCz, cut);									// roots, filaments, ribs, beacons, joint crowns
	  Debug.Log("[VALE] frontier ground: " + n + " facets (" + nx + " x " + nz + " lines, a " + cell.ToString("0.00") + " u cell cut " + cut + " x " + cut + "), family " + _famGround + ", heights " + _frMinY.ToString("0.0") + " .. " + _frMaxY.ToString("0.0") + " u; seams " + SeamEdges + " edges, " + SeamTris + " triangles");
  }
  // One axis's sample lines: lo, every step counted from the anchor o, hi.
  static double[] GridLines(double lo, double hi, double o, double step)
  {
	  var l = new List<double> { lo };
	  // This is the first step index strictly past lo. Example: lo -10, o -12.8, step 1 gives
	  // index 3, so v = -9.8.
	  double i0 = Math.Floor((lo - o) / step) + 1;
	  // Each line is worked out from the anchor rather than summed, so no drift builds up. Lines
	  // within 1e-6 of lo or hi are dropped to avoid sliver cells.
	  for (double v = o + i0 * step; v < hi - 1e-6; v = o + (++i0) * step) if (v > lo + 1e-6) l.Add(v);
	  l.Add(hi);
	  return l.ToArray();
  }
  // One flat triangle of the frontier ground, wound as given, coloured by the
  // up part of its normal.
  void FrTri(ValeMeshBuilder b, double ax, double ay, double az, double bx, double by, double bz,
	  double cx, double cy, double cz, int surf, uint h, UnityEngine.Vector4 facet)
  {
	  double ux = cx - bx, uy = cy - by, uz = cz - bz, vx = ax - bx, vy = ay - by, vz = az - bz;
	  double nx2 = uy * vz - uz * vy, ny2 = uz * vx - ux * vz, nz2 = ux * vy - uy * vx;
	  // A degenerate triangle leaves ny2 near 0, which FacetCol treats as rock.
	  double nlen = Math.Sqrt(nx2 * nx2 + ny2 * ny2 + nz2 * nz2); if (nlen > 1e-12) ny2 /= nlen;	// only ny2 feeds FacetCol
	  AddFlatTri(b, ax, ay, az, bx, by, bz, cx, cy, cz, facet, FacetCol(surf, ny2, (ay + by + cy) / 3, h));
  }
  // The closed border ring: on a plain rectangle, walked down the grid lines the
  // facets were cut on; otherwise the footprint's ring, cut into pieces no longer
  // than `step`.
  List<double[]> BorderPts(TerrainEnv t, double crOverride, double step)
  {
	  var shape = t.Shape ?? "rect";
	  // The override applies only to a rect, and it can only raise the corner radius.
	  double cr = crOverride >= 0 && shape == "rect" ? Math.Max(t.CornerR, crOverride) : t.CornerR;
	  var pts = new List<double[]>();
	  // The walk goes top edge (x falling), left edge, bottom edge (x rising), then right edge.
	  // Each corner appears once, and the ring runs along the facet lines. It needs _fxs and _fzs
	  // already built.
	  if (shape == "rect" && cr <= 0 && _fxs != null && _fzs != null)
		  // straight down the same two lines the triangles were cut on
		  { var nx = _fxs.Length; var nz = _fzs.Length; for (int i = nx - 1; i > 0; i--) pts.Add(new[] { _fxs[i], _fzs[nz - 1] });
			  for (int j = nz - 1; j > 0; j--) pts.Add(new[] { _fxs[0], _fzs[j] }); for (int i = 0; i < nx - 1; i++) pts.Add(new[] { _fxs[i], _fzs[0] }); for (int j = 0; j < nz - 1; j++) pts.Add(new[] { _fxs[nx - 1], _fzs[j] }); return pts; }
	  var ring = ValeMath.FootRing(t, _W, 0, crOverride);						// the footprint's own ring
	  for (int ii = 0; ii < ring.Count; ii++)
	  {
		  var a = ring[ii]; var bb = ring[(ii + 1) % ring.Count];
		  double dx = bb[0] - a[0], dz = bb[1] - a[1]; double seg = Math.Sqrt(dx * dx + dz * dz); if (seg < 1e-6) continue;
		  // k stops before m, so each corner is added once, by the segment that starts there.
		  // Example: a 2.5-unit segment at step 1 becomes three pieces of about 0.83.
		  int m = Math.Max(1, (int)Math.Ceiling(seg / step)); for (int k = 0; k < m; k++) pts.Add(new[] { a[0] + dx * k / m, a[1] + dz * k / m });
	  }
	  return pts;
  }
  void FrontierGrass(List<double> gx, List<double> gz)
  {
	  // Keep only the grass points the ground can carry: not too steep, and not
	  // on a bare surface token.
	  var g = _L.Ground;
	  var surf = g?.Surface;
	  bool trisSpan = g != null && g.ReliefSpan > 0;
	  double trisX = trisSpan ? g.ReliefSpan : ValeSpace.Span(_W);
	  double trisCz = trisSpan ? g.ReliefCz : _W.Cz;
	  int n = 0;
	  for (int k = 0; k < gx.Count; k++)
	  {
		  var x = gx[k]; var z = gz[k];
		  // Take the larger central difference along x and z, scaled by SEAM_DROP.
		  double s = Math.Max(Math.Abs(Ty(x + DECK_LIGHT_RAIL_H, z) - Ty(x - DECK_LIGHT_RAIL_H, z)),
								  Math.Abs(Ty(x, z + DECK_LIGHT_RAIL_H) - Ty(x, z - DECK_LIGHT_RAIL_H))) / SEAM_DROP;
		  if (s > GRASS_G) continue;										// too steep for grass
		  // Only a full-size surface is consulted. Otherwise slope alone decides.
		  if (surf != null && surf.Length == SURF_RES * SURF_RES)
		  {
			  int col = (int)Math.Floor((x / trisX + 0.5) * SURF_RES);
			  int row = (int)Math.Floor(((z - trisCz) / trisX + 0.5) * SURF_RES);
			  if (col < 0) col = 0; else if (col >= SURF_RES) col = SURF_RES - 1;
			  if (row < 0) row = 0; else if (row >= SURF_RES) row = SURF_RES - 1;
			  if (Bare(surf[row * SURF_RES + col])) continue;
		  }
		  // Compact in place, keeping the order and the pairing of gx with gz.
		  gx[n] = x; gz[n] = z; n++;
	  }
	  if (n < gx.Count) { gx.RemoveRange(n, gx.Count - n); gz.RemoveRange(n, gz.Count - n); }
  }
  static bool Bare(int s) => s == 6 || s == 7
	  || s == 4 || s == 5
	  || s == 3 || s == 11 || s == 12 || s == 14;
  // Flora: each piece placed in studio space (mirrored where its shape says so)
  // and gathered into tiles of FLORA_TILE units, lit and glow meshes apart.
  void BuildFlora()
  {
	  FloraDrawn = 0; FloraMissing = 0; FloraTris = 0;
	  // A flat disc draws no flora.
	  var g = _L?.Ground; if (g?.Flora == null || g.Flora.Count == 0 || _L.FlatDisc != null) return;
	  var ks = _kits?.Frontier;
	  if (ks == null) { FloraMissing = g.Flora.Count; Debug.LogWarning("[VALE] flora: " + FloraMissing + " pieces but no frontier kit -- not drawn"); return; }
	  double x0 = -_W.W / 2, z0 = _W.Cz - _W.D / 2;
	  int nx = Math.Max(1, (int)Math.Ceiling(_W.W / FLORA_TILE)), nz = Math.Max(1, (int)Math.Ceiling(_W.D / FLORA_TILE));
	  var mesh = new ValeMeshBuilder[nx * nz];
	  var glow = new ValeMeshBuilder[nx * nz];
	  for (int i = 0; i < g.Flora.Count; i++)
	  {
		  var f = g.Flora[i];
		  if (f == null || f.Length < 6) continue;
		  int kind = (int)f[0]; int code = (int)f[5];
		  int shape = GroundGiant.Shape(code), fam = GroundGiant.Family(code);
		  double px = f[1], pz = f[2], size = f[3], a0 = f[4];
		  var spec = FrontierFrames.Flora(kind, shape);
		  var km = spec != null ? ks.Get(spec.Name) : null;
		  // !(size > 0) also rejects NaN.
		  if (km == null || !(size > 0)) { FloraMissing++; continue; }
		  // the foot: kind 13 sits on the ground at its point and turns to face
		  // down the slope; every other piece sinks to the lowest ground in its reach
		  double foot;
		  // The turn happens only where the squared two-unit difference exceeds 0.04, that is, a
		  // rise of more than 0.1 per unit.
		  if (kind == 13) { foot = Ty(px, pz); double gx = Ty(px + 1, pz) - Ty(px - 1, pz), gz2 = Ty(px, pz + 1) - Ty(px, pz - 1); if (gx * gx + gz2 * gz2 > 0.04) a0 = Math.Atan2(gz2, -gx); }
		  else foot = FootMin(px, pz, Math.Max(0.1, spec.R * size * 0.5)) - 0.02;
		  bool mirrored = FrontierFrames.Mirrored(shape);
		  FrontierFrames.Tint(fam, kind, true, out float ar, out float ag, out float ab, out float gr2, out float gg2, out float gb2); // the lit and the glow colour
		  var col = new Color((float)Lin(ar), (float)Lin(ag), (float)Lin(ab), 1f);
		  var gcol = new Color((float)Lin(gr2), (float)Lin(gg2), (float)Lin(gb2), 1f);

		  int i0 = (int)Math.Floor((px - x0) / FLORA_TILE), j0 = (int)Math.Floor((pz - z0) / FLORA_TILE);
		  // Pieces outside the world go into the nearest edge tile rather than being dropped.
		  if (i0 < 0) i0 = 0; else if (i0 >= nx) i0 = nx - 1; if (j0 < 0) j0 = 0; else if (j0 >= nz) j0 = nz - 1;
		  int tile = j0 * nx + i0;
		  // Mirroring is a negative z scale.
		  var tr = ThreeXform.Make(px, foot, pz, 0, a0, 0, size, size, mirrored ? -size : size);
		  var anchor = ToUnity(px, foot, pz);
		  float phase = Phase(i + 104729), sway = FloraSway(kind);   // a phase of its own
		  if (mesh[tile] == null) mesh[tile] = new ValeMeshBuilder("vale-flora-" + tile, true, true, 2);
		  AddPiece(mesh[tile], km, tr, col, km.MaxY, anchor, phase, sway, 0f, mirrored);
		  FloraTris += km.TriCount;
		  var gmesh = ks.Get(spec.Glow);
		  if (gmesh != null)
		  {
			  if (glow[tile] == null) glow[tile] = new ValeMeshBuilder("vale-flora-glow-" + tile, true, true, 2);
			  // The glow shares the lit piece's transform, anchor, phase and sway, so the two move
			  // together.
			  AddPiece(glow[tile], gmesh, tr, gcol, km.MaxY, anchor, phase, sway, 0f, mirrored);
			  FloraTris += gmesh.TriCount;
		  }
		  FloraDrawn++;
	  }
	  if (FloraDrawn > 0)
	  {
		  _mFlora = ValeMats.Make("ValeLit", "vale-flora", 2000, ValeBlend.Opaque, true, true, CullMode.Off, _owned);
		  _mFlora.SetFloat(ValeIds.Rim, 1f);
		  _mFlora.SetFloat(ValeIds.SeeThrough, 1f);
		  _mFloraGlow = ValeMats.Make("ValeGlow", "vale-flora-glow", 2710, ValeBlend.NormalGlow, true, false, CullMode.Off, _owned);
		  _mFloraGlow.SetFloat(ValeIds.SeeThrough, 1f);
		  // A tile with no pieces has no builder and gets no renderer.
		  for (int t = 0; t < mesh.Length; t++)
		  {
			  if (mesh[t] != null) { var r = AddPiece("vale-flora-" + t, mesh[t], MeshTopology.Triangles, 1f, _mFlora); if (r != null) _floraR.Add(r); }
			  if (glow[t] != null) { var r = AddPiece("vale-flora-glow-" + t, glow[t], MeshTopology.Triangles, 1f, _mFloraGlow); if (r != null) _floraR.Add(r); }
		  }
	  }
	  if (FloraMissing > 0) Debug.LogWarning("[VALE] flora: " + FloraMissing + " of " + g.Flora.Count + " have no piece in the frontier kit (" + ks.Md5 + ") -- not drawn");
	  Debug.Log("[VALE] frontier flora: " + FloraDrawn + " of " + g.Flora.Count + " drawn, " + FloraTris + " triangles (lit + lights) in " + _floraR.Count + " renderers (" + nx + " x " + nz + " tiles of " + FLORA_TILE.ToString("0") + " u)");
  }
  // How far each kind of flora piece sways; the rest stand still
  static float FloraSway(int kind) => kind switch
  {
	  0 => 0.14f,
	  5 => 0.16f, 3 => 0.12f, 4 => 0.1f,
	  2 => 0.05f, 6 => 0.06f, 7 => 0.04f,
	  13 => 0.06f,
	  _ => 0f,
  };
  // The lab's overlay lines, drawn on one mesh made on first use under the root.
  public void SetOverlay(ValeMeshBuilder lines)
  {
	  // Lines sent before the stage is built, or after the root is gone, are dropped.
	  if (!_built || _root == null) return;
	  // The mesh, material and object are made only once. Later calls reuse them.
	  if (_ovMesh == null)
	  {
		  _mOverlay = ValeMats.Make("ValeLine", "vale-lab-overlay", 2800, ValeBlend.Normal, false, false, CullMode.Off, _owned);
		  _mOverlay.SetVector(ValeIds.Color, new Vector4(1, 1, 1, 1));
		  _mOverlay.SetFloat(ValeIds.Opacity, 1f);
		  _ovMesh = new UnityEngine.Mesh { name = "vale-lab-overlay" };
		  _owned.Add(_ovMesh);
		  var go = new GameObject("vale-lab-overlay");
		  go.transform.SetParent(_root, false);
		  go.AddComponent<MeshFilter>().sharedMesh = _ovMesh;
		  var mr = go.AddComponent<MeshRenderer>();
		  mr.sharedMaterial = _mOverlay;
		  mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		  mr.receiveShadows = false;
		  mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
		  mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
	  }
	  FillMesh(_ovMesh, lines, MeshTopology.Lines, 0);										// lines: no culling, no shadows
  }
  // The bounds of a placed object: its kit mesh's bounds, scaled by the instance,
  // standing at its height or on the ground under it.
  public bool PickBounds(Placed e, out Vector3 centre, out float radius, out float y0, out float y1)
  {
	  centre = Vector3.zero; radius = 0; y0 = 0; y1 = 0;
	  if (e == null || _T == null) return false;
	  var key = e.K ?? "";
	  var m = Sc(key) ?? ScGlow(key);															// an exact object's own bounds
	  if (m == null) return false;
	  // A W or H of 0 counts as 1. A missing Y stands the object on the ground.
	  double y = e.Y ?? Ty(e.X, e.Z), s = e.S, wx = e.W == 0 ? 1 : e.W, hy = e.H == 0 ? 1 : e.H;
	  centre = ToUnity(e.X, y, e.Z);
	  radius = Mathf.Max(0.15f, m.RadiusXZ * (float)(s * wx));
	  y0 = (float)y + m.MinY * (float)(s * hy);
	  y1 = (float)y + m.MaxY * (float)(s * hy);
	  // Example: MinY 0 and MaxY 0.02 at scale 1 give y1 = y0 + 0.1.
	  if (y1 - y0 < 0.1f) y1 = y0 + 0.1f;													// a sheet still gets a tenth of a unit
	  return true;
  }
}
}

/*
 * Builds a deterministic 64×64 palette-indexed sprite for an entity. A form-factor silhouette is
 * upscaled and shaded with an ordered dither, then layered passes add face sockets, plating, a
 * classification motif, form-specific detail, speckles, an accent node, the signature feature and
 * a dark outline. Every random choice comes from one Mulberry32 stream seeded from the SeedKey, so
 * the order and number of rng.Next calls decide the result. Adding or removing a draw anywhere
 * changes every later pass. Most marks are written as mirror pairs at x and 63 - x, keeping the
 * sprite left-right symmetric. The palette is built from the entity's three hues, and the FX kind
 * from its basic move's element.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Buddies.Evolution.Pixels;

namespace Buddies.Core.Pixels {
  // One extra pixel feature, derived from the same seedKey the entity portrait uses.
  public sealed class SpriteFeature {
    public string Kind;       // "crest" | "spines" | "antenna" | "fin" | "tendrils"
                              // | "eyecluster" | "shards" | "corebar" | "node"
    public List<int[]> Cells; // extra [x, y] on-canvas points in palette `color`
    /// <summary>
    /// A palette index into PixelSprite.Palette. SignatureFeature uses 9, 10 or 11.
    /// </summary>
    public int Color;
  }

  public sealed class SpriteFx {
    public string Element;
    public string Kind;
    /// <summary>
    /// The accent hue's hex string, not a palette index.
    /// </summary>
    public string Color;
  }

  public sealed class PixelSprite {
    // 64 rows of 64 cells; 0 = transparent, 1..12 = palette slots.
    public int[][] Grid;
    /// <summary>
    /// Holds 13 entries indexed by the values stored in Grid. Entry 0 is "transparent".
    /// </summary>
    public string[] Palette;
    public SpriteFx Fx;
    public string FormFactor;
    public string SeedKey;
    public SpriteFeature Feature;
    public string Motif;

    // One lowercase hex digit per cell.
    public string[] GridRows() {
      string[] rows = new string[64];
      StringBuilder sb = new StringBuilder(64);
      for (int y = 0; y < 64; y++) {
        sb.Length = 0;
        // Masks each value to 4 bits, so slot 12 prints as 'c'. Expects Grid to be a full 64×64
        // array.
        for (int x = 0; x < 64; x++) sb.Append("0123456789abcdef"[Grid[y][x] & 15]);
        rows[y] = sb.ToString();
      }
      return rows;
    }
  }

  // Deterministic 64×64 pixel portrait synthesis from Entity.SeedKey, driven by a
  // Mulberry32 stream.
  public static class PixelSynth {
    public const int GRID = 64;
    private const int U = 4;
    private const int SILN = 32;      // coarse silhouette resolution
    private const int SU = 2;         // silhouette upscale factor
    private const int C = 32;
    /// <summary>
    /// Shading index 0 maps to slot 6 and index 4 to slot 2, so a higher t picks a lower slot
    /// number.
    /// </summary>
    private static readonly int[] RAMP = { 6, 5, 4, 3, 2 };
    /// <summary>
    /// 4×4 ordered-dither thresholds 0..15, divided by 16 when compared with the fractional ramp
    /// position.
    /// </summary>
    private static readonly int[][] BAYER = {
      new[] { 0, 8, 2, 10 }, new[] { 12, 4, 14, 6 }, new[] { 3, 11, 1, 9 }, new[] { 15, 7, 13, 5 },
    };

    // Body shading slots that later passes may overwrite.
    private static bool IsFill(int c) => c >= 2 && c <= 6;

    /// <summary>
    /// Rows are padded with '.' or cut to 32 characters, and missing or null rows count as empty.
    /// Only 'X' and '#' mark body.
    /// </summary>
    private static bool[][] ExpandFull(string[] rows) {
      bool[][] m = new bool[SILN][];
      for (int y = 0; y < SILN; y++) {
        string s = (y < rows.Length && rows[y] != null ? rows[y] : "").PadRight(SILN, '.');
        if (s.Length > SILN) s = s.Substring(0, SILN);
        m[y] = new bool[SILN];
        for (int x = 0; x < SILN; x++) m[y][x] = s[x] == 'X' || s[x] == '#';
      }
      return m;
    }

    /// <summary>
    /// Each coarse cell becomes a 2×2 block, so 32 cells span the 64-pixel grid.
    /// </summary>
    private static bool[][] Upscale(bool[][] src) {
      bool[][] dst = new bool[GRID][];
      for (int y = 0; y < GRID; y++) dst[y] = new bool[GRID];
      for (int y = 0; y < SILN; y++)
        for (int x = 0; x < SILN; x++) {
          if (!src[y][x]) continue;
          for (int dy = 0; dy < SU; dy++)
            for (int dx = 0; dx < SU; dx++) dst[y * SU + dy][x * SU + dx] = true;
        }
      return dst;
    }

    // Per-form signature sprite feature.
    private static SpriteFeature SignatureFeature(string form, Mulberry32 rng, bool[][] body) {
      List<int[]> cells = new List<int[]>();
      // First body pixel in column x, searching down.
      Func<int, int> bodyYAt = (x) => {
        for (int yy = 0; yy < GRID; yy++) if (body[yy][x]) return yy;
        return 21;
      };
      Action<double, double> add = (xd, yd) => {
        int xx = JsMath.RoundInt(xd), yy = JsMath.RoundInt(yd);
        if (xx < 0 || xx >= GRID || yy < 0 || yy >= GRID) return;
        cells.Add(new[] { xx, yy });
        int mx = 63 - xx; // mirror pair
        if (mx != xx) cells.Add(new[] { mx, yy });
      };
      switch (form) {
        case "Bipedal": { // crest from the head up, one-pixel ridgeline
          string kind = "crest"; int color = 10;
          // Draws once to get a crest height of 12, 16 or 20 pixels above the head top in column
          // 31. A second ridge at x 27, 4 pixels shorter, goes with it. Points above row 0 are
          // dropped.
          int g = JsMath.RoundInt((3 + Math.Floor(rng.Next() * 3)) * 4);
          int top = bodyYAt(31);
          for (int t = 1; t <= g; t++) add(31, top - t);
          for (int j = 1; j <= g - 4; j++) add(27, top - j);
          return new SpriteFeature { Kind = kind, Cells = cells, Color = color };
        }
        case "Quadrupedal": { // spines along the ridge
          string kind = "spines"; int color = 9;
          int ty = bodyYAt(30);
          for (int step = 0; step < 4; step++) {
            // Places spines at x 31, 23, 15 and 7, each 8 pixels tall. All are measured from the
            // top of column 30, not their own columns.
            int sx = 31 - step * 2 * 4;
            for (int u = 1; u <= 8; u++) add(sx, ty - u);
          }
          return new SpriteFeature { Kind = kind, Cells = cells, Color = color };
        }
        case "Aerial": { // antenna with double pixel rungs
          string kind = "antenna"; int color = 11;
          int topY = bodyYAt(31);
          // Draws a 12-pixel stalk, then a tip 14 above, leaving a gap at 13. Rungs sit 4 and 8
          // above at the x computed from 32 - RoundInt(6).
          for (int u = 1; u <= JsMath.RoundInt(12); u++) add(31, topY - u);
          add(31, topY - JsMath.RoundInt(14));
          add(32 - JsMath.RoundInt(6), topY - 4);
          add(32 - JsMath.RoundInt(6), topY - 8);
          return new SpriteFeature { Kind = kind, Cells = cells, Color = color };
        }
        case "Serpentine": { // dorsal fin up the spine
          string kind = "fin"; int color = 9;
          // Scans every other row from 4 to 54 for the leftmost body pixel in the left half. It
          // skips rows with none (-1) or where the body reaches x 2 or less. The random draw only
          // happens for rows not skipped, so the draw count depends on the silhouette.
          for (int fy = 4; fy < 56; fy += 2) {
            int spineX = -1;
            for (int x = 0; x < 32; x++) if (body[fy][x]) { spineX = x; break; }
            if (spineX <= 2) continue;
            add(spineX - 1, fy);
            if (rng.Next() < 0.5) add(spineX - 2, fy);
          }
          return new SpriteFeature { Kind = kind, Cells = cells, Color = color };
        }
        case "Arachnoid": { // eye cluster under the cephalothorax
          string kind = "eyecluster"; int color = 11;
          // Eyes sit 8 below the top of column 29 at x 30, 28, 26 with alternating y offsets 0, 1,
          // 0, plus one at x 29 two rows lower.
          int ey = bodyYAt(29) + 8;
          for (int e = 0; e < 3; e++) add(30 - e * 2, ey + e % 2);
          add(29, ey + 2);
          return new SpriteFeature { Kind = kind, Cells = cells, Color = color };
        }
        case "Geometric": { // a tumble of shard blocks
          string kind = "shards"; int color = 10;
          int y0 = bodyYAt(32);
          add(32 - JsMath.RoundInt(14), y0 + 2);
          add(32 - JsMath.RoundInt(14), y0 + 1);
          add(32 - JsMath.RoundInt(18), y0 + 5);
          add(32 - JsMath.RoundInt(10), y0 - 1);
          return new SpriteFeature { Kind = kind, Cells = cells, Color = color };
        }
        case "Monolithic": { // core-energy bar straight up the face plane
          string kind = "corebar"; int color = 11;
          int topY = bodyYAt(31);
          // Places nine dots every second row, starting RoundInt(8) below the top of column 31,
          // plus two pixels above the head.
          for (int v = 0; v < 9; v++) add(31, topY + JsMath.RoundInt(8) + v * 2);
          add(31, topY - 1);
          add(31, topY - 2);
          return new SpriteFeature { Kind = kind, Cells = cells, Color = color };
        }
        // Used for Amorphous and any other form name. Searches column 30 from the bottom for the
        // lowest body row, excluding row 0 and falling back to 0, and hangs 8 pixels below it.
        default: { // Amorphous: two tendrils below the body
          string kind = "tendrils"; int color = 9;
          int besY = 0;
          for (int z = 63; z > 0; z--) if (body[z][30]) { besY = z; break; }
          for (int k = 1; k <= 8; k++) add(30, besY + k);
          add(28, besY + 4);
          return new SpriteFeature { Kind = kind, Cells = cells, Color = color };
        }
      }
    }

    /// <summary>
    /// Plain case-sensitive substring test. It is also used on FormFactor, where a name only needs
    /// to contain a listed form.
    /// </summary>
    private static bool Has(string s, params string[] needles) {
      foreach (string n in needles) if (s.Contains(n)) return true;
      return false;
    }

    /// <summary>
    /// The first matching group wins, so "NEON CRYSTAL" gives "circuit". A null or unmatched
    /// classification gives "panel".
    /// </summary>
    public static string MotifFor(string classification) {
      string c = (classification ?? "").ToUpperInvariant();
      if (Has(c, "TECHNO", "SYNTHETIC", "NEON", "DIGITAL", "ORBITAL")) return "circuit";
      if (Has(c, "CRYSTAL", "FROZEN")) return "facet";
      if (Has(c, "ORGANIC", "DEEP-SEA", "ABYSSAL")) return "scale";
      if (Has(c, "VOLCANIC", "RADIOACTIVE")) return "vent";
      if (Has(c, "SPECTRAL", "AETHERIC", "ANCIENT", "FLOATING")) return "rune";
      return "panel";
    }

    public static PixelSprite Synth(string seedKey) =>
      Synth(Entity.GenerateComplexEntity(seedKey));

    public static PixelSprite Synth(Entity ent) {
      string hex = Entity.NormHex(ent.SeedKey);
      Mulberry32 rng = new Mulberry32(
          JsMath.SeedInt(hex, 8) ^ JsMath.SeedInt(hex, 40) ^ 0x9E3779B9u);

      string[] sil;
      // An unknown form factor uses the Amorphous silhouette. Later passes still branch on the
      // original FormFactor string.
      if (!Tables.SIL.TryGetValue(ent.FormFactor, out sil)) sil = Tables.SIL["Amorphous"];
      bool[][] body = Upscale(ExpandFull(sil));
      int[][] grid = new int[GRID][];
      for (int y = 0; y < GRID; y++) grid[y] = new int[GRID];
      // Off-canvas counts as empty, so pixels on the grid border are treated as silhouette edges.
      Func<int, int, bool> isB = (x, y) =>
          x >= 0 && x < GRID && y >= 0 && y < GRID && body[y][x];

      // edge-lit shading from the silhouette outline (Bayer ordered dither)
      for (int y = 0; y < GRID; y++)
        for (int x = 0; x < GRID; x++) {
          if (!body[y][x]) continue;
          bool left = !isB(x - 1, y), up = !isB(x, y - 1), right = !isB(x + 1, y), down = !isB(x, y + 1);
          // Base t falls from 0.56 at the top towards 0.32 at the bottom. A pixel that is both a
          // left and a right edge gets +0.2 - 0.22. For example, an interior pixel at y 0 gives nx
          // 2.24 and fraction 0.24. At x 0 the threshold 0 rounds up to RAMP[3], slot 3. At x 1
          // the threshold 0.5 keeps RAMP[2], slot 4.
          double t = 0.56 - 0.24 * (y / 64.0);
          if (left || up) t += 0.2;
          if (right || down) t -= 0.22;
          t = Math.Max(0.05, Math.Min(0.99, t));
          double nx = t * (RAMP.Length - 1);
          int lo = JsMath.FloorInt(nx);
          double fr = nx - lo;
          int ramp = lo + (fr > BAYER[y % 4][x % 4] / 16.0 ? 1 : 0);
          ramp = Math.Max(0, Math.Min(RAMP.Length - 1, ramp));
          grid[y][x] = RAMP[ramp];
        }

      // mirrored head/face sockets on some body forms
      if (rng.Next() < 0.55 && Has(ent.FormFactor, "Bipedal", "Quadrupedal", "Amorphous", "Arachnoid")) {
        // The random draw in the condition above is evaluated before the form check, so it is
        // consumed for every form and later passes stay aligned.
        int topY = GRID, botY = 0;
        for (int y = 0; y < GRID; y++) {
          bool row = false;
          for (int x = 0; x < GRID; x++) if (body[y][x]) { row = true; break; }
          if (row) { if (y < topY) topY = y; if (y > botY) botY = y; }
        }
        // The socket band runs from 42% to 92% of the body's height. For example, rows 4..59 give
        // head rows 27..55.
        int headY = topY + JsMath.RoundInt((botY - topY) * 0.42);
        int headBot = botY - JsMath.RoundInt((botY - topY) * 0.08);
        for (int y = headY; y <= headBot; y++) {
          int xc = JsMath.RoundInt(15);
          for (int x = 32 - xc; x < 32; x++) {
            if (!isB(x, y)) continue;
            // Only pixels with body two cells left, above and below become sockets. The upper 40%
            // of the band gets slot 8 and the rest slot 7, both mirrored.
            if (!isB(x - 2, y) || !isB(x, y - 2) || !isB(x, y + 2)) continue;
            int socket = ((y - headY) / (double)(headBot - headY + 1) < 0.4) ? 8 : 7;
            grid[y][x] = socket;
            grid[y][63 - x] = socket;
          }
        }
      }

      // primary-colour plating clusters
      {
        // Draws 2 to 4 clusters. Each is either a full-width horizontal band, which needs no
        // mirroring because it crosses both halves, or a mirrored vertical line at a column from
        // RoundInt(6) plus up to 51. Only shading slots with body on both sides change to slot 12.
        int clusters = 2 + JsMath.FloorInt(rng.Next() * 3);
        for (int cl = 0; cl < clusters; cl++) {
          if (rng.Next() < 0.55) {
            int py = JsMath.RoundInt(4) + JsMath.FloorInt(rng.Next() * 54);
            for (int xx = 0; xx < GRID; xx++) {
              if (IsFill(grid[py][xx]) && isB(xx, py - 1) && isB(xx, py + 1)) grid[py][xx] = 12;
            }
          } else {
            int px = JsMath.RoundInt(6) + JsMath.FloorInt(rng.Next() * 52);
            for (int yy = 0; yy < GRID; yy++) {
              if (!IsFill(grid[yy][px])) continue;
              if (!isB(px - 1, yy) || !isB(px + 1, yy)) continue;
              grid[yy][px] = 12;
              grid[yy][63 - px] = 12;
            }
          }
        }
      }

      // classification motif pass
      string motif = MotifFor(ent.Classification);
      // True only for pixels whose four neighbours are all body, so marks stay off the outline.
      Func<int, int, bool> edgeOk = (x, y) =>
          isB(x - 1, y) && isB(x + 1, y) && isB(x, y - 1) && isB(x, y + 1);
      // Overwrites only shading or socket slots at (x, y), but writes the mirror cell
      // unconditionally.
      Action<int, int, int> marksPut = (x, y, idx) => {
        if (x < 0 || x >= GRID || y < 0 || y >= GRID) return;
        if (IsFill(grid[y][x]) || grid[y][x] == 7 || grid[y][x] == 8) {
          grid[y][x] = idx;
          grid[y][63 - x] = idx;
        }
      };
      if (motif == "circuit") {
        // Runs horizontal traces every 4 rows and vertical ones every 6 columns. A draw is taken
        // only on interior pixels, so the draw count varies with shape.
        for (int cy = 8; cy < 56; cy += 4)
          for (int cx = 6; cx < 32; cx++) if (edgeOk(cx, cy) && rng.Next() < 0.45) marksPut(cx, cy, 11);
        for (int cx = 8; cx < 32; cx += 6)
          for (int cy = 7; cy < 57; cy++) if (edgeOk(cx, cy) && rng.Next() < 0.3) marksPut(cx, cy, 9);
      } else if (motif == "facet") {
        // Seven diagonal 8-pixel strokes running down and to the right.
        for (int f = 0; f < 7; f++) {
          int fxs = 6 + JsMath.FloorInt(rng.Next() * 26), fys = 7 + JsMath.FloorInt(rng.Next() * 48);
          for (int d = 0; d < 8; d++) marksPut(fxs + d, fys + d, 10);
        }
      } else if (motif == "scale") {
        // Uses a fixed dot lattice every 4 pixels and takes no random draws.
        for (int sy = 8; sy < 56; sy += 4)
          for (int sx = 6; sx < 32; sx += 4) if (edgeOk(sx, sy)) marksPut(sx, sy, 8);
      } else if (motif == "vent") {
        for (int v = 0; v < 9; v++) {
          // Both coordinates are drawn even when the spot fails the interior check.
          int vx = 6 + JsMath.FloorInt(rng.Next() * 26), vy = 8 + JsMath.FloorInt(rng.Next() * 48);
          if (!edgeOk(vx, vy)) continue;
          marksPut(vx, vy, 11);
          marksPut(vx, vy + 1, 9);
        }
      } else if (motif == "rune") {
        for (int u = 0; u < 8; u++) {
          // Has no interior check, so runes can land on edge pixels that hold shading slots.
          int ux = 6 + JsMath.FloorInt(rng.Next() * 26), uy = 8 + JsMath.FloorInt(rng.Next() * 48);
          marksPut(ux, uy, 11);
        }
      } else {
        // Draws five horizontal dashes, each 4 pixels long, in slot 12.
        for (int p = 0; p < 5; p++) {
          int py = 7 + JsMath.FloorInt(rng.Next() * 48), px = 6 + JsMath.FloorInt(rng.Next() * 24);
          for (int w = 0; w < 4; w++) marksPut(px + w, py, 12);
        }
      }
      // These extra passes run in addition to the motif chosen above.
      if (ent.FormFactor == "Geometric") {
        for (int hy = 8; hy < 58; hy += 3)
          for (int hx = 6; hx < 32; hx++) if (edgeOk(hx, hy)) marksPut(hx, hy, hx % 6 == 0 ? 11 : 9);
        for (int sx = 8; sx < 32; sx += 4)
          for (int sy = 7; sy < 57; sy++) if (edgeOk(sx, sy)) marksPut(sx, sy, 12);
        for (int sc = 0; sc < 12; sc++) {
          int scx = 8 + JsMath.FloorInt(rng.Next() * 24), scy = 8 + JsMath.FloorInt(rng.Next() * 48);
          if (!edgeOk(scx, scy)) continue;
          marksPut(scx, scy, 11);
          if (isB(scx + 1, scy)) marksPut(scx + 1, scy, 10);
        }
      } else if (ent.FormFactor == "Monolithic") {
        for (int my = 8; my < 58; my += 3)
          for (int mx = 0; mx < GRID; mx++)
            if (IsFill(grid[my][mx]) && isB(mx, my - 1) && isB(mx, my + 1)) grid[my][mx] = 12;
        // The loop variable is a row here. Columns 31 and 32 get slot 11 wherever column 31 is
        // body, overwriting any slot.
        for (int cx = 7; cx < 57; cx++) if (isB(31, cx)) { grid[cx][31] = 11; grid[cx][32] = 11; }
        for (int pw = 0; pw < 12; pw++) {
          int pwy = 9 + JsMath.FloorInt(rng.Next() * 46), pwx = 29 - JsMath.FloorInt(rng.Next() * 7);
          if (!edgeOk(pwx, pwy)) continue;
          marksPut(pwx, pwy, pw % 3 == 0 ? 11 : 10);
        }
      }

      // speckle marks, some two pixels tall
      {
        // Places 14 to 31 speckles. The slot odds are 18% slot 10, 27% slot 9, 25% slot 7 and 30%
        // slot 8. The 40% draw for a second pixel below is taken for every speckle that lands on a
        // shading slot.
        int speckle = 14 + JsMath.FloorInt(rng.Next() * 18);
        for (int s = 0; s < speckle; s++) {
          int sx = 4 + JsMath.FloorInt(rng.Next() * 28), sy = JsMath.RoundInt(4) + JsMath.FloorInt(rng.Next() * 55);
          if (!IsFill(grid[sy][sx])) continue;
          double r = rng.Next();
          int idx = r < 0.18 ? 10 : (r < 0.45 ? 9 : (r < 0.7 ? 7 : 8));
          grid[sy][sx] = idx;
          grid[sy][63 - sx] = idx;
          if (rng.Next() < 0.4 && sy + 1 < GRID && IsFill(grid[sy + 1][sx])) {
            grid[sy + 1][sx] = idx;
            grid[sy + 1][63 - sx] = idx;
          }
        }
      }

      // sensor / weapon nodes (accent)
      {
        // Candidate rows are in the top half with at least 10 body pixels. The node starts
        // RoundInt(4) below a random candidate, at a body column from 8 to 28.
        List<int> rows = new List<int>();
        for (int y = 0; y < 32; y++) {
          int n = 0;
          for (int x = 0; x < GRID; x++) if (body[y][x]) n++;
          if (n >= 10) rows.Add(y);
        }
        if (rows.Count > 0) {
          int row = rows[JsMath.FloorInt(rng.Next() * rows.Count)] + JsMath.RoundInt(4);
          List<int> cols = new List<int>();
          for (int x = 8; x < 29; x++) if (isB(x, row)) cols.Add(x);
          if (cols.Count > 0) {
            int cx = cols[JsMath.FloorInt(rng.Next() * cols.Count)];
            for (int dy = 0; dy < 3; dy++)
              for (int dx = 0; dx < 3; dx++) if (isB(cx + dx, row + dy)) {
                grid[row + dy][cx + dx] = 11;
                grid[row + dy][63 - (cx + dx)] = 11;
              }
            // Adds a slot-1 dark pixel above the node's left column when that cell is body.
            if (isB(cx, row - 1)) { grid[row - 1][cx] = 1; grid[row - 1][63 - cx] = 1; }
          }
        }
      }

      // signature feature pass
      SpriteFeature feature = SignatureFeature(ent.FormFactor, rng, body);
      // Feature cells overwrite any slot and may sit outside the body. They are drawn after the
      // nodes and before the outline, so off-body cells get outlined too.
      foreach (int[] cell in feature.Cells) {
        int fx = cell[0], fy = cell[1];
        if (fx < 0 || fx >= GRID || fy < 0 || fy >= GRID) continue;
        grid[fy][fx] = feature.Color; // may sit outside the body
      }

      // ----- dark outline: dark where any neighbour is filled -----
      Func<int, int, bool> filledOrIn = (x, y) => x >= 0 && x < GRID && y >= 0 && y < GRID && grid[y][x] > 1;
      for (int y = 0; y < GRID; y++)
        for (int x = 0; x < GRID; x++) {
          // Only values above 1 spread the outline, so it stays one pixel thick and slot-1 node
          // pixels inside the body do not grow it.
          if (grid[y][x] == 0 &&
              (filledOrIn(x - 1, y) || filledOrIn(x + 1, y) || filledOrIn(x, y - 1) || filledOrIn(x, y + 1)))
            grid[y][x] = 1;
        }

      // the 13-slot palette
      string primary = ent.PrimaryHue.Hex, secondary = ent.SecondaryHue.Hex, accent = ent.AccentHue.Hex;
      // Each index matches a grid value: 1 outline, 2..6 shading ramp, 7..8 sockets, 9..11 accents
      // and features, 12 plating.
      string[] palette = {
        "transparent",
        Entity.Shade(primary, -0.78), Entity.Shade(primary, 0.55), Entity.Shade(primary, 0.26),
        primary, Entity.Shade(primary, -0.24), Entity.Shade(primary, -0.48), secondary,
        Entity.Shade(secondary, 0.4), accent, Entity.Shade(accent, 0.5),
        Entity.Shade(secondary, 0.62), Entity.Shade(primary, -0.62),
      };

      // element-tinted FX options
      string basicEl = string.IsNullOrEmpty(ent.Moves.Basic.Element) ? "Kinetic" : ent.Moves.Basic.Element;
      string fxKind;
      // An empty element becomes Kinetic, giving dust. Any element not listed shares "spark" with
      // Plasma.
      switch (basicEl) {
        case "Thermal": fxKind = "ember"; break;
        case "Volt": fxKind = "arc"; break;
        case "Cryo": fxKind = "frost"; break;
        case "Corrosive": fxKind = "drip"; break;
        case "Void": fxKind = "void"; break;
        case "Plasma": fxKind = "spark"; break;
        case "Kinetic": fxKind = "dust"; break;
        default: fxKind = "spark"; break;
      }

      return new PixelSprite {
        Grid = grid,
        Palette = palette,
        Fx = new SpriteFx { Element = basicEl, Kind = fxKind, Color = accent },
        FormFactor = ent.FormFactor,
        SeedKey = ent.SeedKey,
        Feature = feature,
        Motif = motif,
      };
    }
  }
}

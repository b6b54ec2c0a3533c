using System;
using UnityEngine;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View.Stage;
using Buddies.Habitat.Live;

namespace Buddies.Evolution.View.Live
{
    /// <summary>One atlas of 16 tiles of 20x16; a tile is a home resident's painting.
    /// 80x64 is a (4,4) grid, each tile holding a 16x12 canvas with a 2px margin.
    /// Repaints each tile at most every 5s of sim by reading the painting back
    /// from the resident of that tile's home; a home whose owner has passed keeps
    /// the painting it last hung.</summary>
    public sealed class PaintingView : IDisposable
    {
        public const int TILE_W = 20, TILE_H = 16, COLS = 4, ROWS = 4, MARGIN = 2;
        public const float EVERY = 5f;          // 5s of sim between repaints of a tile
        public readonly Texture2D Atlas;

        public int Reads { get; private set; }

        private float _t;
        private bool _dirty;
        private readonly Color32[] _px = new Color32[TILE_W * ROWS * TILE_H * COLS];
        private readonly bool[] _hung = new bool[TILE_H];
        private readonly bool[] _read = new bool[TILE_H];
        private readonly float[] _next = new float[TILE_H];
        private readonly int[] _cover = new int[TILE_H];      // the last read's coverage
        private readonly Plane[] _planes = new Plane[6];
        private static readonly Color32 PAPER = new Color32(239, 230, 214, 255);

        public PaintingView()
        {
            Atlas = new Texture2D(TILE_W * COLS, TILE_H * ROWS, TextureFormat.RGBA32, false, false) { name = "home-paintings", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            for (int i = 0; i < _px.Length; i++) _px[i] = PAPER;
            Atlas.SetPixels32(_px); Atlas.Apply(false, false);
        }

        /// <summary>
        /// This is false whenever painting is switched off, whatever was stored.
        /// </summary>
        public bool Hung(int slot) { return slot >= 0 && slot < _hung.Length && _hung[slot] && HomeLook.KPainting; }

        /// <summary>The last read's coverage count for a home slot; 0 when out of range.</summary>
        public int Cover(int slot) { return slot >= 0 && slot < _cover.Length ? _cover[slot] : 0; }

        public Rect Uv(int slot)
        {
            // For example, slot 5 gives column 1 and row 1, so u runs from 22/80 to 38/80 and v
            // from 18/64 to 30/64.
            int c = slot % COLS, r = slot / COLS;
            float w = Atlas.width, h = Atlas.height;
            return Rect.MinMaxRect((c * TILE_W + MARGIN) / w, (r * TILE_H + MARGIN) / h,
                                   (c * TILE_W + MARGIN + 16) / w, (r * TILE_H + MARGIN + 12) / h);
        }

        /// <summary>Reads up to a couple of tiles a frame from each tile's home. A tile
        /// already read is only re-read while its home is in view.</summary>
        public void Tick(float dt, ValeShared v, HomesView homes, Camera cam)
        {
            // Sim time keeps advancing while painting is off, so the schedule stays in sim
            // seconds.
            _t += dt;
            if (!HomeLook.KPainting || v == null || v.Hearth == null) return;
            bool culled = cam != null;
            if (culled) GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            int n = Math.Min(TILE_H, Hearth.HomeCount(v));
            int used = 0;
            for (int s = 0; s < n && used < 2; s++)
            {
                // Tiles still waiting don't use up the per-frame read budget, so later slots can
                // still be read this frame.
                if (_t < _next[s]) continue;
                Bounds b;
                bool inView = homes != null && homes.BoundsOf(s, out b) && (!culled || GeometryUtility.TestPlanesAABB(_planes, b));
                // A tile never read gets one read even off-screen, so every home starts with a
                // painting. Without a HomesView nothing counts as in view, so after that first
                // read no tile is re-read.
                if (_read[s] && !inView) continue;                       // off-screen: repaint later
                DwellingView d;
                if (!Hearth.HomeAt(v, s, out d)) continue;
                // The next time is set before reading, so a read that hangs nothing still waits
                // EVERY before trying again.
                _next[s] = _t + EVERY; _read[s] = true; used++;
                Read(s, d, v);
            }
            // The texture is uploaded at most once per frame, however many tiles were painted.
            if (_dirty) { Atlas.SetPixels32(_px); Atlas.Apply(false, false); _dirty = false; }
        }

        private void Read(int slot, DwellingView d, ValeShared v)
        {
            Sim owner = null;
            for (int i = 0; i < v.Residents.Count; i++) if (v.Residents[i] != null && v.Residents[i].GenomeSeed == d.Owner) { owner = v.Residents[i]; break; }
            bool hang = false; int coverage = 0;
            if (owner != null && owner.World != null && d.Stage >= 3)
            {
                var rep = Reports.CanvasReport(owner);
                if (rep != null && rep.V != null && rep.Hue != null)
                {
                    coverage = rep.Coverage;
                    hang = coverage >= HomeLook.PaintHang;
                    if (hang) Paint(slot, rep.V, rep.Hue, rep.W, rep.H);
                }
            }
            else if (d.Memorial) hang = _hung[slot];                   // the last painting stays hung
            _cover[slot] = coverage; _hung[slot] = hang; Reads++;
        }

        /// <summary>One painting's cells into its tile: the tile is cleared to paper, then
        /// up to 16x12 cells are drawn bottom-up, a cell coloured by hue with lightness
        /// from its backing value; faint cells are left as paper.</summary>
        private void Paint(int slot, double[] V, double[] Hue, int gw, int gh)
        {
            int w = TILE_W * COLS;
            int col = slot % COLS, row = slot / COLS;
            int ox = col * TILE_W, oy = row * TILE_H;
            for (int y = 0; y < TILE_H; y++)
                for (int x = 0; x < TILE_W; x++)
                    _px[(oy + y) * w + ox + x] = PAPER;
            // Rows are capped by the tile height less the margin and also by 12.
            int rows = Math.Min(gh, TILE_H - MARGIN);
            for (int r = 0; r < rows && r < 12; r++)
                for (int c = 0; c < gw && c < 16; c++)
                {
                    // The grid's own width is the stride, so a wider grid is cropped to 16 columns
                    // rather than scaled.
                    int i = r * gw + c;
                    if (i >= V.Length || i >= Hue.Length || V[i] < 6.0) continue;
                    // For example, a hue of 64 gives 90 degrees. A value of 255 gives lightness
                    // 0.82, and values near 6 give about 0.37.
                    double hv = (Hue[i] % 256) / 256 * 360.0, l = 0.36 + 0.46 * Math.Min(1.0, V[i] / 255.0);
                    double cr; double cg; double cb;
                    ThreeCol.CssHsl(Math.Round(hv), .68, Math.Round(l * 100.0) / 100.0, out cr, out cg, out cb);
                    // Cell row 0 lands at the bottom of the canvas, because texture rows count up
                    // from the bottom.
                    int y = oy + MARGIN + (11 - r), x = ox + MARGIN + c;
                    _px[y * w + x] = new Color32((byte)Math.Round(cr * 255.0), (byte)Math.Round(cg * 255.0), (byte)Math.Round(cb * 255.0), 255);
                }
            _dirty = true;
        }

        public void Dispose()
        {
            if (Atlas != null) ThreeToUnity.Kill(Atlas);
        }
    }
}

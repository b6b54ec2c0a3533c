using System;
using Buddies.Habitat.Stage;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using UnityEngine;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// The dwellings' paintings. Each home shows its own painter's canvas.
    ///
    /// Each entrant is read on its own cadence, and only a few are read per tick, never all of them every frame.
    ///
    /// Growth-gated: a wall only hangs a picture once its painter's canvas coverage reaches
    /// <c>PaintHang</c>, so the walls arrive empty and earned. Otherwise a memorial keeps its last
    /// picture and a young household leaves the wall bare.
    /// </summary>
    public sealed class PaintingView : System.IDisposable
    {
        // 16 slots in a 4x4 atlas, each a TILE_W x TILE_H tile. Each work is inset MARGIN pixels from its tile edges.
        public const int TILE_W = 20, TILE_H = 16, COLS = 4, ROWS = 4;
        public const int MARGIN = 2;          // pixels inside each tile edge
        public const float EVERY = 5f;        // seconds between one entrant's reads
        public readonly Texture2D Atlas;
        private static readonly Color32 PAPER = new Color32(239, 230, 214, 255);
        /// <summary>
        /// Sized to the atlas, 80 by 64 pixels.
        /// </summary>
        private readonly Color32[] _px = new Color32[80 * 64];
        private readonly bool[] _hung = new bool[16], _read = new bool[16];
        private readonly float[] _next = new float[16];
        private readonly int[] _cover = new int[16]; // last reported coverage, the growth gauge
        private float _t; private bool _dirty;
        private readonly Plane[] _planes = new Plane[6]; // the frustum that gates reads
        public int Reads { get; private set; }
        public PaintingView()
        {
            Atlas = new Texture2D(COLS * TILE_W, ROWS * TILE_H, TextureFormat.RGBA32, false, false) { name = "home-paintings", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // Every tile starts as blank paper before any read.
            for (int i = 0; i < _px.Length; i++) _px[i] = PAPER;
            Atlas.SetPixels32(_px); Atlas.Apply(false, false);
        }
        /// <summary>Whether a dwelling's wall currently hangs anything.</summary>
        public bool Hung(int slot) => slot >= 0 && slot < _hung.Length && _hung[slot] && HomeLook.KPainting;
        /// <summary>Coverage of the painter's canvas at its last read.</summary>
        public int Cover(int slot) => slot >= 0 && slot < _cover.Length ? _cover[slot] : 0;
        /// <summary>The slot's tile within the atlas, with the padding inset.</summary>
        public Rect Uv(int slot)
        {
            // Example: slot 5 is column 1, row 1, giving pixels 22..38 by 18..30, divided by 80
            // and 64 to reach UV.
            int cx = slot % COLS, cy = slot / COLS;
            float u0 = cx * TILE_W + MARGIN, v0 = cy * TILE_H + MARGIN;
            float u1 = u0 + TILE_W - MARGIN * 2, v1 = v0 + TILE_H - MARGIN * 2;
            return Rect.MinMaxRect(u0 / (COLS * TILE_W), v0 / (ROWS * TILE_H), u1 / (COLS * TILE_W), v1 / (ROWS * TILE_H));
        }
        /// <summary>Read each home's painter at its own cadence, at most two per tick. Every home is read once;
        /// after that only while its bounds lie inside the camera's frustum, so a culled wall keeps its last picture.</summary>
        public void Tick(float dt, ValeShared v, HomesView homes, Camera cam)
        {
            _t += dt;
            if (!HomeLook.KPainting || v == null || v.Hearth == null) return;
            // With no camera every home that reports bounds counts as seen.
            bool culled = cam != null;
            if (culled) GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            int n = Math.Min(TILE_H, Hearth.HomeCount(v));
            int did = 0;
            DwellingView d = default;
            for (int i = 0; i < n && did < 2; i++)
            {
                // Each slot waits EVERY seconds from its own last read, which spreads the reads
                // over time.
                if (_t < _next[i]) continue;
                // A culled wall keeps its last picture — the same memorial rule a leaving resident uses.
                bool seen = homes != null && homes.BoundsOf(i, out Bounds b) && (!culled || GeometryUtility.TestPlanesAABB(_planes, b));
                // The first read of a slot happens whether or not it is visible; later reads need
                // bounds that pass the frustum test.
                if (_read[i] && !seen) continue;
                if (!Hearth.HomeAt(v, i, out d)) continue;
                _next[i] = _t + EVERY; _read[i] = true; did++;
                Read(i, d, v);
            }
            // Upload at most once per tick, however many tiles were repainted.
            if (_dirty) { Atlas.SetPixels32(_px); Atlas.Apply(false, false); _dirty = false; }
        }
        private void Read(int slot, DwellingView d, ValeShared v)
        {
            Sim painter = null;
            for (int r = 0; r < v.Residents.Count; r++)
            {
                var s = v.Residents[r];
                if (s != null && s.GenomeSeed == d.Owner) { painter = s; break; }
            }
            // Growth gates the picture itself: a wall hangs its painter's canvas only once that canvas's
            // coverage has reached PaintHang.
            bool hung = false; int cov = 0;
            // Only a dwelling at stage 3 or above with a living painter in the world is read from
            // a canvas.
            if (painter != null && painter.World != null && d.Stage >= 3)
            {
                var rep = Reports.CanvasReport(painter);
                // Below PaintHang the tile is not repainted and the wall reports nothing hung.
                if (rep != null && rep.V != null && rep.Hue != null) { cov = rep.Coverage; hung = cov >= HomeLook.PaintHang; if (hung) Paint(slot, rep.V, rep.Hue, rep.W, rep.H); }
            }
            // A memorial keeps its last picture; a dwelling that has not yet grown one stays empty.
            else if (d.Memorial) hung = _hung[slot];
            // Coverage reads 0 whenever no canvas report was taken.
            _cover[slot] = cov;
            _hung[slot] = hung; Reads++;
        }
        private void Paint(int slot, double[] V, double[] Hue, int gw, int gh)
        {
            const int W = COLS * TILE_W;
            int cx = slot % COLS, cy = slot / COLS;
            int px0 = cx * TILE_W, py0 = cy * TILE_H;
            for (int y = 0; y < TILE_H; y++)
                for (int x = 0; x < TILE_W; x++) _px[(py0 + y) * W + px0 + x] = PAPER;
            // The inner area is TILE_W - 2*MARGIN = 16 wide and TILE_H - 2*MARGIN = 12 tall, so
            // grid cells beyond 16x12 are dropped.
            for (int gy = 0; gy < gh && gy < 12; gy++)
                for (int gx = 0; gx < gw && gx < TILE_H; gx++)
                {
                    int idx = gy * gw + gx;
                    if (idx >= V.Length || idx >= Hue.Length) continue;
                    // Cells with a value under 6 stay paper.
                    double val = V[idx]; if (val < 6) continue;
                    // Hue wraps at 256 and maps to degrees, e.g. 128 gives 180.
                    double hue = Hue[idx] % 256.0 / 256.0 * 360.0;
                    // Lightness runs from 0.36 at value 0 to 0.82 at value 255 or more.
                    double lv = 0.36 + 0.46 * Math.Min(1, val / 255.0);
                    ThreeCol.CssHsl(Math.Round(hue), 0.68, Math.Round(lv * 100) / 100, out double r, out double g, out double b);
                    // Grid row 0 lands on the top inner row: with MARGIN 2, gy 0 writes tile row
                    // 13 and gy 11 writes tile row 2, because texture row 0 is the bottom.
                    int tex = py0 + MARGIN + (11 - gy), tux = px0 + MARGIN + gx; // flip v: texture row 0 is the bottom
                    _px[tex * W + tux] = new Color32((byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255), 255);
                }
            _dirty = true;
        }
        public void Dispose() { if (Atlas != null) ThreeToUnity.Kill(Atlas); }
    }
}

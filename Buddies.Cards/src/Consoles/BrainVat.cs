/*
 * Draws a fixed-size panel that lays out the lobes of a brain activity report in a three-column
 * grid of boxes. It first links lobe pairs from a static flow table with lines and moving dots,
 * then shades each lobe's cells as small squares. The static constructor resolves the flow ids to
 * Norvanor lobe indices once. Each frame, `_byId` maps those indices to positions in the report.
 * The per-lobe scratch arrays are grown by `Ensure` and filled by the layout loop, which must run
 * before the flow and box passes read them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.UI;

namespace Buddies.Cards.Consoles
{
    /// <summary>Neural Vat — labelled lobe boxes of individual neurons; signals flow the decision pipeline.</summary>
    public sealed class BrainVat
    {
        /// <summary>
        /// The frame drawn at 2..518 by 2..438 is hard-coded to match these sizes.
        /// </summary>
        public const float W = 520f, H = 440f;
        public const string TITLE = "CORTEX MAP", KSUB =
            "The same brain, flattened. Each box is a lobe — a cluster of cells doing one job — and each square " +
            "inside it is a single neuron, brighter the harder it is firing. The lines between the boxes are signals " +
            "travelling toward a decision. Use this when you want to read individual cells; use the hologram when you " +
            "want to see the shape of a thought.";
        /// <summary>
        /// Each pair is a source and target lobe id; a line runs between them only when both lobes
        /// are in the report.
        /// </summary>
        private static readonly string[][] FLOW_IDS = new string[][]
        {
            new[] { "perception", "concept" }, new[] { "noun", "concept" }, new[] { "drive", "concept" },
            new[] { "stimulus", "concept" }, new[] { "verb", "concept" }, new[] { "self", "concept" },
            new[] { "episodic", "concept" }, new[] { "concept", "decision" }, new[] { "general", "decision" },
        };
        private static readonly int[] FLOW_A, FLOW_B;
        // Per-lobe scratch, index-aligned with report.Lobes, grown to capacity.
        private float[] _x = new float[16], _y = new float[16], _cx = new float[16], _cy = new float[16], _act = new float[16];
        private string[] _label = new string[16];
        private string[] _labelOf = new string[16];
        /// <summary>
        /// Maps a Norvanor lobe index to its position in `report.Lobes`, or -1 when that lobe is
        /// absent this frame.
        /// </summary>
        private readonly int[] _byId = new int[Norvanor.LOBES.Length];
        static BrainVat()
        {
            FLOW_A = new int[FLOW_IDS.Length]; FLOW_B = new int[FLOW_IDS.Length];
            for (int a = 0; a < FLOW_IDS.Length; a++)
            {
                // Ids unknown to Norvanor.LobeIndex resolve to a negative index, and that flow is
                // skipped at draw time.
                FLOW_A[a] = Norvanor.LobeIndex(FLOW_IDS[a][0]);
                FLOW_B[a] = Norvanor.LobeIndex(FLOW_IDS[a][1]);
            }
        }
        private void Ensure(int n)
        {
            if (_x.Length >= n) return;
            // Capacity at least doubles, so a length of 16 grows to 32 for n = 20, but straight to
            // 40 for n = 40.
            int c = Math.Max(n, _x.Length * 2);
            Array.Resize(ref _x, c); Array.Resize(ref _y, c); Array.Resize(ref _cx, c);
            Array.Resize(ref _cy, c); Array.Resize(ref _act, c); Array.Resize(ref _label, c); Array.Resize(ref _labelOf, c);
        }
        // Lobe ids repeat across frames, so interning one 11-char string per lobe stops per-frame garbage.
        private string Label(int li, string id)
        {
            if (id == null) id = "";
            // The cache is keyed by string reference, so an equal id held in a new string instance
            // is cut again.
            if (!ReferenceEquals(_labelOf[li], id)) { _labelOf[li] = id; _label[li] = id.Length > 11 ? id.Substring(0, 11) : id; }
            return _label[li];
        }

        public void Draw(Canvas2D c, Sim sim, BrainActivityReport ba, float T)
        {
            if (c == null) return;
            c.Alpha = 1f;
            c.SetBlend(Canvas2D.Blend.Over);
            c.FillRect(0, 0, W, H, NorvanorCss.Bg);
            Color a = Canvas2D.Rgba(10, 26, 42, .5f), b = Canvas2D.Rgba(8, 16, 26, .7f);
            c.FillRoundRectV(2, 2, 516, 436, 14, Color.Lerp(a, b, 2f / 440), Color.Lerp(a, b, 438f / 440));
            ConsoleKit.StrokeRRect(c, 2, 2, 516, 436, 14, Canvas2D.Rgba(120, 200, 255, .14f), 1.5f);
            List<LobeView> lobes = ba == null ? null : ba.Lobes;
            if (lobes == null || lobes.Count == 0) return;
            int n = lobes.Count;
            Ensure(n);
            float BW = 488 / 3f;
            // Ceiling division by three columns: for n = 7, rows = 3 and BH = (440 - 32) / 3 =
            // 136.
            int rows = (n + 3 - 1) / 3;
            float BH = (H - 8f * (rows + 1)) / rows;
            // Reset every frame so a lobe missing from this report keeps no stale position.
            for (int k = 0; k < _byId.Length; k++) _byId[k] = -1;
            for (int li = 0; li < n; li++)
            {
                LobeView lb = lobes[li];
                // With BW = 488 / 3, three boxes and four 8-unit gaps fill exactly 512 of the
                // 520-unit width.
                _x[li] = 8f + (li % 3) * (BW + 8f); _y[li] = 8f + (li / 3) * (BH + 8f);
                _cx[li] = _x[li] + BW / 2f; _cy[li] = _y[li] + BH / 2f;
                double act = 0; double[] cells = lb.Cells;
                if (cells != null) for (int q = 0; q < cells.Length; q++) act += cells[q];
                // Activity is the sum of the cells divided by Size × 90, then clamped: Size 10
                // with a cell sum of 450 gives 0.5. A Size of 0 yields 0 instead of dividing by
                // zero.
                _act[li] = lb.Size != 0 ? ConsoleKit.Clamp01((float)(act / (lb.Size * 90.0))) : 0f;
                int fi = Norvanor.LobeIndex(lb.Id);
                // When two lobes share an id, the later one wins.
                if (fi >= 0) _byId[fi] = li;
            }
            // connection lines + travelling pulses
            for (int f = 0; f < FLOW_A.Length; f++)
            {
                int A = FLOW_A[f] >= 0 ? _byId[FLOW_A[f]] : -1, B = FLOW_B[f] >= 0 ? _byId[FLOW_B[f]] : -1;
                if (A < 0 || B < 0) continue;
                // Only the source lobe's activity sets the colour and width. The 0.04 floor keeps
                // idle links faintly visible.
                float hot = Mathf.Max(_act[A], 0.04f);
                c.Line(_cx[A], _cy[A], _cx[B], _cy[B], Canvas2D.Hsla(200, 90, 70, 0.05f + hot * 0.28f), 0.6f + hot * 2f, false);
                if (hot > 0.12f)
                {
                    // The phase is the pulse's fraction along the line, and it runs faster for
                    // hotter lobes. The `f * 0.3` term staggers the pulses: T = 2, hot = 0.6 and f
                    // = 1 give a phase of 0.3.
                    float phx = (T * (0.4f + hot) + f * 0.3f) % 1f;
                    c.FillCircle(Mathf.Lerp(_cx[A], _cx[B], phx), Mathf.Lerp(_cy[A], _cy[B], phx),
                        1.6f + hot * 2f, Canvas2D.Hsla(190, 95, 80, hot * 0.9f));
                }
            }
            // lobe boxes + cell grids
            float i11 = ConsoleKit.JsRound(10.56f);
            Color box = Canvas2D.Rgba(8, 16, 26, .72f);
            for (int li = 0; li < n; li++)
            {
                LobeView lb = lobes[li];
                // The decision lobe gets a brighter, thicker border, a brighter label and hue 200
                // instead of 152.
                bool dec = lb.Id == "decision";
                float bx = _x[li], by = _y[li];
                c.FillRoundRect(bx, by, BW, BH, 5, box);
                ConsoleKit.StrokeRRect(c, bx, by, BW, BH, 5,
                    dec ? Canvas2D.Rgba(120, 200, 255, .7f) : Canvas2D.Rgba(255, 255, 255, .1f), dec ? 1.6f : 1f);
                c.Text(Label(li, lb.Id), bx + 4, by + 3f, i11,
                    dec ? Canvas2D.Rgba(150, 215, 255, .9f) : Canvas2D.Rgba(180, 200, 220, .62f), TextAnchor.UpperLeft);
                float gx = bx + 4f, gy = by + 13.2f, gw = BW - 8f, gh = BH - 15.84f;
                // Cells fill row-major, gw0 per row. The `Max` guards against a zero width or
                // height, and cells past gh0 rows end the loop.
                int gw0 = Math.Max(1, lb.W), gh0 = Math.Max(1, lb.H);
                float cw = gw / gw0, ch = gh / gh0;
                double[] cells = lb.Cells;
                if (cells != null)
                {
                    int hue = dec ? 200 : 152;
                    for (int q = 0; q < cells.Length; q++)
                    {
                        int ix = q % gw0, iy = q / gw0; if (iy >= gh0) break;
                        // Cell values are scaled as 0..255. Values of 0.02 or below, and NaN,
                        // which fails the test, draw nothing.
                        float v = (float)(cells[q] / 255.0);
                        if (!(v > 0.02f)) continue;
                        // The 0.5 offset and 1-unit shrink leave a gap between squares, with a
                        // floor of 1 unit per square.
                        c.FillRect(gx + ix * cw + 0.5f, gy + iy * ch + 0.5f,
                            Mathf.Max(1f, cw - 1f), Mathf.Max(1f, ch - 1f), Canvas2D.Hsla(hue, 92, 34 + v * 44, 0.24f + v * 0.76f));
                    }
                }
            }
        }
    }

}

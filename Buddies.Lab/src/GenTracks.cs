/*
 * Draws one genome's allele cells, or a comparison's per-locus codes, as coloured tracks for 20
 * chromosome pairs. The cells are baked into one cached texture, and the pair labels are drawn
 * beside it on every GUI call. Set or SetCompare chooses the mode, runs Layout at once so Height
 * is ready, and marks the texture dirty. Ensure or Draw then lays out and bakes again when the
 * width or UI scale has changed, or when the content is dirty. Hit maps a point back to a cell.
 * Dispose frees the texture.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.Organism;
using Buddies.PeldeMex;
using UnityEngine;

namespace Buddies.Lab
{
    // GENETICS: one genome (a GenMap) drawn as tracks -- per chromosome pair a maternal row above a paternal
    // row, every allele one cell in the pair's aligned order -- or a COMPARE (one row per pair, one cell per
    // locus). The cells are baked into one texture per width; the pair names are drawn as labels beside it.
    internal sealed class GenTracks
    {
        internal enum Paint { ByType, ByOrigin }

        // the child's origin colours: [side][strand] -- side 0 the carrier's gamete, 1 the sire's; strand 0
        // the parent's maternal copy, 1 its paternal copy
        internal static readonly Color[][] ORIGIN_COLORS =
        {
            new[] { new Color(0.95f, 0.42f, 0.55f), new Color(0.72f, 0.30f, 0.85f) },
            new[] { new Color(0.25f, 0.62f, 0.98f), new Color(0.22f, 0.85f, 0.66f) },
        };

        // COMPARE's cells by GenCompare's code: S0, S1, S2, ONLY_A, ONLY_B
        internal static readonly Color[] IDENTITY_COLORS =
        {
            new Color(1f, 0.36f, 0.42f), new Color(1f, 0.71f, 0.33f), new Color(0.27f, 0.88f, 0.54f),
            new Color(0.22f, 0.63f, 0.95f), new Color(0.72f, 0.42f, 0.95f),
        };

        static readonly Color Kernel = Color.white, CopyTop = new Color(0.66f, 0.45f, 1f);

        // a gene type's colour: the types spread round the hue wheel, alternating light and deep
        internal static Color TypeColor(GeneType t)
        {
            // n is floored at 1 so the modulo and the division never hit zero. With ten types,
            // type 3 gives (21 % 10) / 10 = 0.1 and type 4 gives 0.8, so neighbouring types land
            // far apart on the wheel.
            int n = Math.Max(1, Norvanor.GENE_TYPES.Length), i = (int)t;
            float h = ((i * 7) % n) / (float)n;
            return Color.HSVToRGB(h, 0.62f, i % 2 == 0 ? 0.95f : 0.78f);
        }

        public GenMap Map { get; private set; }
        /// <summary>
        /// True only when neither a map nor a comparison is loaded; Draw and Bake then do nothing.
        /// </summary>
        public bool Empty { get { return Map == null && _cmp == null; } }
        public float Height { get; private set; }

        private Paint _paint;
        /// <summary>
        /// Indexed [side][pair][allele index], with the index taken from the cell's IM or IP (see
        /// CellColor).
        /// </summary>
        private byte[][][] _origin;
        private HashSet<Allele> _changed;
        private bool _marks;
        private GenCompare _cmp;

        private Texture2D _tex;
        /// <summary>
        /// A width of -1 makes Layout fall back to 900 until Ensure supplies a real width.
        /// </summary>
        private float _w = -1f, _ui = 1f;
        private bool _dirty = true;
        private float _cellW, _cellH, _gap;
        private const float LabelW = 40f;

        internal void Set(GenMap map, Paint paint, byte[][][] origin, HashSet<Allele> changed, bool marks)
        {
            // Clearing _cmp is needed because Empty, Cols and RowsPerPair all check _cmp before
            // Map.
            Map = map; _paint = paint; _origin = origin; _changed = changed; _marks = marks; _cmp = null;
            _dirty = true;
            Layout();
        }

        internal void SetCompare(GenCompare c, bool marks)
        {
            // _paint keeps its old value; compare cells always use IDENTITY_COLORS.
            Map = null; _origin = null; _changed = null; _marks = marks; _cmp = c;
            _dirty = true;
            Layout();
        }

        internal void Clear()
        {
            Map = null; _cmp = null; _origin = null; _changed = null;
            // The texture is kept for reuse; only Dispose destroys it.
            Height = 0f;
            _dirty = true;
        }

        internal void Dispose()
        {
            if (_tex != null) UnityEngine.Object.Destroy(_tex);
            _tex = null;
            _dirty = true;
        }

        // lay the tracks out for this width and UI scale; the texture is baked again when either changes
        internal void Ensure(float width, float ui)
        {
            // Changes under half a pixel of width, or 0.001 of scale, are ignored so small jitter
            // doesn't force a rebake.
            if (Mathf.Abs(width - _w) > 0.5f || Mathf.Abs(ui - _ui) > 0.001f) { _w = width; _ui = ui; _dirty = true; }
            if (!_dirty) return;
            Layout();
            Bake();
        }

        private int Cols()
        {
            if (Map != null) return Math.Max(1, Map.MaxLen);
            int n = 1;
            // Compare mode uses the longest of the 20 pairs' cell lists, with a minimum of 1
            // column.
            if (_cmp != null) for (int p = 0; p < 20; p++) if (_cmp.Cells[p] != null) n = Math.Max(n, _cmp.Cells[p].Count);
            return n;
        }

        private int RowsPerPair { get { return _cmp != null ? 1 : 2; } }

        private void Layout()
        {
            float ui = Mathf.Max(0.5f, _ui);
            float w = _w > 0f ? _w : 900f;
            // Cells fill the width left after the labels, between 1 and 14*ui pixels. For example,
            // w = 900 with 100 columns gives floor(860 / 100) = 8; with 40 columns, 21 is capped
            // to 14 at ui = 1.
            _cellW = Mathf.Clamp(Mathf.Floor((w - LabelW) / Cols()), 1f, 14f * ui);
            _cellH = Mathf.Round(9f * ui);
            _gap = Mathf.Round(7f * ui);
            // At ui = 1 (cell height 9, gap 7) a map is 20 * (18 + 7) = 500 pixels tall, and a
            // comparison is 20 * (9 + 7) = 320.
            Height = Empty ? 0f : 20 * (RowsPerPair * _cellH + _gap);
        }

        private float PairY(int pair) { return pair * (RowsPerPair * _cellH + _gap); }

        // where one cell sits inside the tracks' rect
        internal Rect CellRect(Rect r, int pair, int pos, int side)
        {
            float y = r.y + PairY(pair) + (_cmp != null ? 0 : side) * _cellH;
            // The cell is drawn 1 pixel short in each direction, which leaves a grid line; the
            // width never drops below 1.
            return new Rect(r.x + LabelW + pos * _cellW, y, Mathf.Max(1f, _cellW - 1f), _cellH - 1f);
        }

        // the cell under a point: its pair, its position and the copy (0 maternal, 1 paternal)
        internal bool Hit(Rect r, Vector2 p, out int pair, out int pos, out int side)
        {
            pair = pos = side = -1;
            // Works only in map mode, because the band below assumes two rows per pair.
            if (Map == null || _cellW <= 0f) return false;
            float lx = p.x - r.x - LabelW, ly = p.y - r.y;
            if (lx < 0f || ly < 0f) return false;
            float band = 2 * _cellH + _gap;
            int k = (int)(ly / band);
            float inBand = ly - k * band;
            // Points in the gap under a pair, or past pair 20, miss. At ui = 1, ly = 30 gives band
            // 25, k = 1 and inBand = 5, so it hits the maternal row of the second pair.
            if (k < 0 || k >= 20 || inBand >= 2 * _cellH) return false;
            int s = inBand < _cellH ? 0 : 1;
            int i = (int)(lx / _cellW);
            // A null cell means an empty slot or a position past that pair's row.
            if (Map.At(k, i) == null) return false;
            pair = k; pos = i; side = s;
            return true;
        }

        internal void Draw(Rect r)
        {
            if (Empty) return;
            if (_dirty) { Layout(); Bake(); }
            var st = LabStyle.Small;
            for (int p = 0; p < 20; p++)
            {
                var lr = new Rect(r.x, r.y + PairY(p) - 2f, LabelW - 4f, RowsPerPair * _cellH + 4f);
                // Index 19 is labelled X/Y; the others are numbered from 1.
                if (st != null) GUI.Label(lr, p == 19 ? "X/Y" : (p + 1).ToString(), st); else GUI.Label(lr, p == 19 ? "X/Y" : (p + 1).ToString());
            }
            // The texture is drawn only on Repaint events, while the labels run on every event.
            if (_tex != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(r.x + LabelW, r.y, _tex.width, _tex.height), _tex);
        }

        // every cell into the texture (row 0 of the texture is its bottom, so y is flipped)
        private void Bake()
        {
            // Cleared first so that an empty genome also counts as baked.
            _dirty = false;
            if (Empty) return;
            int cols = Cols();
            int tw = Mathf.Max(1, Mathf.CeilToInt(cols * _cellW)), th = Mathf.Max(1, Mathf.CeilToInt(Height));
            // The texture is reallocated only when its pixel size changes.
            if (_tex == null || _tex.width != tw || _tex.height != th)
            {
                if (_tex != null) UnityEngine.Object.Destroy(_tex);
                _tex = new Texture2D(tw, th, TextureFormat.RGBA32, false) { name = "gen-tracks", hideFlags = HideFlags.HideAndDontSave };
            }
            // A fresh array is all zero, so unfilled areas stay transparent.
            var px = new Color32[tw * th];
            for (int p = 0; p < 20; p++)
            {
                if (_cmp != null)
                {
                    var cells = _cmp.Cells[p];
                    if (cells == null) continue;
                    for (int i = 0; i < cells.Count; i++)
                        Fill(px, tw, th, Local(p, i, 0), IDENTITY_COLORS[Mathf.Clamp(cells[i], 0, IDENTITY_COLORS.Length - 1)]);
                    continue;
                }
                var row = Map.Pairs[p];
                if (row == null) continue;
                for (int i = 0; i < row.Count; i++)
                {
                    var c = row[i];
                    for (int side = 0; side < 2; side++)
                    {
                        var a = c.Of(side);
                        if (a == null) continue;
                        var cr = Local(p, i, side);
                        Color col = CellColor(c, a, side);
                        byte e = c.ExpOf(side);
                        // Silent or masked copies are dimmed 60% toward the night colour.
                        if (_marks && (e == GenCell.EXP_SILENT || e == GenCell.EXP_MASKED)) col = Color.Lerp(col, LabStyle.Night, 0.6f);
                        Fill(px, tw, th, cr, col);
                        if (_marks)
                        {
                            // Kernel cells get a 1-pixel white top edge, copy cells a 2-pixel one,
                            // and alleles not from a founder a 2x2 gold mark at the top right.
                            if (c.Kernel) Fill(px, tw, th, new Rect(cr.x, cr.y, cr.width, 1f), Kernel);
                            else if (c.Copy) Fill(px, tw, th, new Rect(cr.x, cr.y, cr.width, 2f), CopyTop);
                            if (a.OriginOp != GeneOp.Founder) Fill(px, tw, th, new Rect(cr.xMax - 2f, cr.y, 2f, 2f), LabStyle.Gold);
                        }
                        // Alleles in the changed set get a 1-pixel gold frame drawn over
                        // everything else.
                        if (_changed != null && _changed.Contains(a)) Ring(px, tw, th, cr, LabStyle.Gold);
                    }
                    if (_marks && (c.Zyg == GenCell.ZYG_HOM || c.Zyg == GenCell.ZYG_ONE))
                    {
                        var m = Local(p, i, 1);
                        // The zygosity bar sits at the paternal row's yMax, in the 1-pixel line
                        // left by CellRect: teal for ZYG_HOM, amber for ZYG_ONE.
                        Fill(px, tw, th, new Rect(m.x, m.yMax, m.width, 1f), c.Zyg == GenCell.ZYG_HOM ? LabStyle.Teal : LabStyle.Amber);
                    }
                }
            }
            _tex.SetPixels32(px);
            _tex.Apply(false);
        }

        private Color CellColor(GenCell c, Allele a, int side)
        {
            // The origin byte decides the colour: the MUTATED bit gives gold, and the low two bits
            // give the strand. FROM_NEW gives white, and otherwise the strand's low bit picks the
            // parent copy's colour. Any missing table or out-of-range index falls back to the type
            // colour.
            if (_paint == Paint.ByOrigin && _origin != null && side < _origin.Length && _origin[side] != null)
            {
                int gi = side == 0 ? c.IM : c.IP;
                var o = _origin[side][c.Pair];
                if (o != null && gi >= 0 && gi < o.Length)
                {
                    byte b = o[gi];
                    if ((b & GenBreed.MUTATED) != 0) return LabStyle.Gold;
                    int strand = b & 3;
                    if (strand == GenBreed.FROM_NEW) return Color.white;
                    return ORIGIN_COLORS[side][strand & 1];
                }
            }
            // The allele's own gene type is preferred; the cell's type is used when the allele has
            // no gene.
            return TypeColor(a.Gene != null ? a.Gene.Type : c.Type);
        }

        /// <summary>
        /// An origin of -LabelW cancels the label offset in CellRect, so positions start at texture
        /// column 0.
        /// </summary>
        private Rect Local(int pair, int pos, int side) { return CellRect(new Rect(-LabelW, 0f, 0f, 0f), pair, pos, side); }

        private static void Fill(Color32[] px, int tw, int th, Rect r, Color c)
        {
            Color32 c32 = c;
            int x0 = Mathf.Max(0, Mathf.FloorToInt(r.x)), x1 = Mathf.Min(tw, Mathf.CeilToInt(r.xMax));
            // The rect is clipped to the texture, so marks that overhang an edge are cut off
            // rather than indexed out of range.
            int y0 = Mathf.Max(0, Mathf.FloorToInt(r.y)), y1 = Mathf.Min(th, Mathf.CeilToInt(r.yMax));
            for (int y = y0; y < y1; y++)
            {
                // Row y counts from the top, but texture row 0 is the bottom, so y = 0 writes row
                // th - 1.
                int row = (th - 1 - y) * tw;
                for (int x = x0; x < x1; x++) px[row + x] = c32;
            }
        }

        private static void Ring(Color32[] px, int tw, int th, Rect r, Color c)
        {
            // A 1-pixel border drawn inside the cell's own rect, so it never spills into a
            // neighbour.
            Fill(px, tw, th, new Rect(r.x, r.y, r.width, 1f), c);
            Fill(px, tw, th, new Rect(r.x, r.yMax - 1f, r.width, 1f), c);
            Fill(px, tw, th, new Rect(r.x, r.y, 1f, r.height), c);
            Fill(px, tw, th, new Rect(r.xMax - 1f, r.y, 1f, r.height), c);
        }
    }
}

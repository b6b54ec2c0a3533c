using System.Collections.Generic;
using Buddies.Cards.Art;
using Buddies.UI;
using UnityEngine;

namespace Buddies.Cards
{
    // One texture a frame ahead of need: a card row is small and there are never many visible.
    public sealed class RowArt
    {
        /// <summary>
        /// One canvas is reused for every entry, so Pump renders at most one texture per call.
        /// </summary>
        private readonly Canvas2D _c = new Canvas2D { Msaa = 4 };
        /// <summary>
        /// The cache and _lru always hold the same ids; _lru is oldest first.
        /// </summary>
        private readonly Dictionary<string, RenderTexture> _rt = new();
        private readonly List<string> _lru = new();
        /// <summary>
        /// Ids asked for but not yet rendered, with the markup to draw. A second ask for a pending
        /// id keeps the first markup.
        /// </summary>
        private readonly Dictionary<string, string> _want = new();
        private readonly Dictionary<string, Vector2Int> _size = new();

        private int _logged;
        private bool _shown;

        /// <summary>
        /// Returns the cached texture, or null while it waits for Pump. A miss queues the id and
        /// the caller asks again next frame. An id shorter than 8 characters throws when the first
        /// hit is logged.
        /// </summary>
        public RenderTexture Get(string id, string svg, int w, int h)
        {
            if (_rt.TryGetValue(id, out var t))
            {
                // A hit moves the id to the newest end, so eviction takes the least recently used.
                _lru.Remove(id); _lru.Add(id);
                if (!_shown)
                {
                    _shown = true;
                    Debug.Log("[ARCHIVE] row art presented (" + id.Substring(0, 8) + ", "
                        + t.width + "x" + t.height + ")");
                }
                return t;
            }
            if (!_want.ContainsKey(id))
            {
                _want[id] = svg;
                // The art is drawn at 60% of the cell with a floor of 64x24, e.g. 200x30 becomes
                // 120x24.
                _size[id] = new Vector2Int(Mathf.Max(64, Mathf.RoundToInt(w * 0.6f)),
                                           Mathf.Max(24, Mathf.RoundToInt(h * 0.6f)));
            }
            return null;
        }

        /// <summary>
        /// Call once a frame: renders the first pending id and evicts past 28 textures.
        /// </summary>
        public void Pump()
        {
            if (_want.Count == 0) return;
            string id = null; foreach (var k in _want.Keys) { id = k; break; }
            // The id leaves the queue before drawing, so a failed Begin drops it. A later Get asks
            // again.
            string svg = _want[id]; var s = _size[id]; _want.Remove(id);

            if (!_c.Begin(s.x, s.y, s.x, s.y, new Color(0, 0, 0, 0)))
            {
                // The warning and the render log share one budget of three lines, so the log
                // cannot flood.
                if (_logged < 3)
                {
                    _logged++;
                    Debug.LogWarning("[ARCHIVE] row art: the canvas did not begin (" + s.x + "x" + s.y + ")");
                }
                return;
            }
            int tris = CardArtCanvas.Draw(_c, svg, 0, 0, s.x, s.y);
            _c.End();
            if (_logged < 3)
            {
                _logged++;
                Debug.Log("[ARCHIVE] row art " + id.Substring(0, 8) + " " + s.x + "x" + s.y
                    + " svg " + (svg ?? "").Length + " chars, " + tris + " triangles");
            }

            // BILINEAR, deliberately not trilinear: the texture has no mips, so the canvas holds
            // the detail at the size it is shown.
            var out_ = new RenderTexture(s.x, s.y, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            out_.name = "row-art";
            out_.filterMode = FilterMode.Bilinear;
            out_.wrapMode = TextureWrapMode.Clamp;
            out_.Create();
            Canvas2D.DecodeInto(_c.Texture, out_);
            _rt[id] = out_;
            _lru.Add(id);
            // At most 28 textures stay alive. Each evicted one is released and destroyed, not just
            // dropped.
            while (_lru.Count > 28)
            {
                var k = _lru[0]; _lru.RemoveAt(0);
                var v = _rt[k]; _rt.Remove(k);
                v.Release(); Object.Destroy(v);
            }
        }

        /// <summary>
        /// Frees every cached texture and the canvas. Pending requests stay queued.
        /// </summary>
        public void Release()
        {
            foreach (var t in _rt.Values) { t.Release(); Object.Destroy(t); }
            _rt.Clear();
            _lru.Clear();
            _c.Release();
        }
    }

    // What a Buddy is worth, on one ledger, in BITS. The parts are looked up, never recomputed:
    // PART BITS from the market rules, EARNED BITS from the battle record, and the vale earned.
    // The worth is the sum, and a part with nothing behind it counts as zero.
    public static class BuddyWorth
    {
        /// <summary>
        /// Total is a plain int sum and is not checked for overflow.
        /// </summary>
        public struct Parts { public int Base; public int Battle; public int Vale; public int Total => Base + Battle + Vale; }

        public static Parts Of(Evolution.Pixels.Entity e, Data.BattleRecRow rec)
        {
            return new Parts
            {
                Base = Data.Market.MarketRules.ExtractPay(e),
                Battle = rec != null && rec.BitsEarned > 0 ? rec.BitsEarned : 0,
                Vale = ValeEarned(rec)
            };
        }

        // A battle record carries no separate vale field, so no vale is counted for it.
        public static int ValeEarned(Data.BattleRecRow rec)
        {
            return 0;
        }

        public static string Short(Parts p) { return p.Total.ToString("N0", System.Globalization.CultureInfo.InvariantCulture); }

        // A narrow cell gets the worth COMPACTED (1247 -> 1.2k, 12345 -> 12k) so the digits no longer run
        // into their neighbours. The compacted form is ASCII and bounded (at most X.Xk, M for millions), and the
        // EXACT figure is kept in Short and Words, so no truth is lost to the abbreviation.
        public static string Compact(Parts p) { return Compact(p.Total); }
        public static string Compact(int v)
        {
            // Negatives format as their magnitude with a leading minus. int.MinValue would
            // overflow the negation.
            if (v < 0) return "-" + Compact(-v);
            if (v < 1000) return v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Truncates, never rounds: 1999 gives 1.9k, 1247 gives 1.2k.
            if (v < 10000) return (v / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + ((v / 100) % 10) + "k";
            // 12345 gives 12k and 999999 gives 999k. Below a million the k form drops the decimal.
            if (v < 1000000) return (v / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture) + "k";
            // 1500000 gives 1.5M; from ten million upward it is whole millions.
            if (v < 10000000) return (v / 1000000).ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + ((v / 100000) % 10) + "M";
            return (v / 1000000).ToString(System.Globalization.CultureInfo.InvariantCulture) + "M";
        }

        // The same three numbers in words, for anything that wants the sentence. A vale of zero
        // is dropped rather than printed as a phantom.
        public static string Words(Parts p)
        {
            string s = Short(p) + " BITS  -  " + N(p.Base) + " BASE + " + N(p.Battle) + " EARNED";
            // Only a positive vale is printed.
            if (p.Vale > 0) s += " + " + N(p.Vale) + " IN THE VALE";
            return s;
        }

        private static string N(int v) { return v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture); }
    }
}

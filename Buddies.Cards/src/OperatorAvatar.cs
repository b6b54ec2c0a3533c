/*
 * Builds and caches one round, soft-edged picture of the operator from a still image chosen by a
 * seed string. Want records the wanted seed. Pump fetches the still for that seed, crops a centred
 * square, resamples it into a disc and stores it. Round returns the picture only while it still
 * matches the wanted seed, and Draw puts it inside a ringed disc or falls back to the initials.
 */
using System;
using Buddies.Data;
using Buddies.UI;
using UnityEngine;

namespace Buddies.Cards
{
    public static class OperatorAvatar
    {
        public const int Size = 160;

        public static readonly Color Ring = new Color(0.62352943f, 0.8156863f, 1f, 1f);

        /// <summary>
        /// _made keeps the exact string instance of _want that was last processed. The two are
        /// compared by reference, so any new assignment to _want makes the cached picture stale.
        /// </summary>
        private static string _want = "", _made = "";
        private static Texture2D _tex;

        public static string Seed => _want;

        public static void Want(string seed)
        {
            string s = (seed ?? "").Trim().ToLowerInvariant();
            if (!ArchiveStore.IsHex64(s)) s = "";
            // Returning early on an equal seed keeps the old string instance, so repeating a call
            // does not throw away a picture already made.
            if (string.Equals(s, _want, StringComparison.Ordinal)) return;
            _want = s;
        }

        public static Texture2D Round => _want.Length == 0 || (object)_made != (object)_want || _tex == null ? null : _tex;

        public static void Pump(Func<string, Texture2D> still)
        {
            if (_want.Length == 0 || (object)_made == (object)_want || still == null) return;
            Texture2D src;
            try { src = still(_want); }
            catch (Exception) { src = null; }
            // A null or throwing still leaves _made unchanged, so the next Pump tries again.
            if (src == null) return;
            string want = _want;
            try { Make(src); }
            catch (Exception e)
            {
                Debug.LogWarning("[OPERATOR] the round picture of " + want.Substring(0, 8) + " was not made: " + e.GetType().Name + " " + e.Message);
                if (_tex != null) { UnityEngine.Object.Destroy(_tex); _tex = null; }
            }
            // The seed is marked done even when Make failed, so a bad still is not retried. Round
            // then yields null because the texture was destroyed.
            _made = want;
        }

        private static void Make(Texture2D src)
        {
            int W = src.width, H = src.height;
            int s = Math.Min(W, H);
            if (s < 8) throw new ArgumentException("the still is too small (" + W + "x" + H + ")");
            // Centred square crop. A 640x480 still gives s = 480, ox = 80, oy = 0 and texel = 3,
            // so output x = 0 samples source x = 80 + 1.5 - 0.5 = 81.
            float ox = (W - s) / 2f, oy = (H - s) / 2f;
            float texel = s / (float)Size;
            float radius = Size / 2f;
            var px = src.GetPixels32();
            var outp = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float dx = x + 0.5f - radius, dy = y + 0.5f - radius;
                    // This is the pixel's coverage of the disc edge. A pixel centre 79.7 from the
                    // middle of the 80-radius disc keeps 30% of its alpha, and pixels outside stay
                    // transparent zeroes.
                    float m = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy));
                    if (m <= 0f) continue;
                    Color32 c = Sample(px, W, H, ox + (x + 0.5f) * texel - 0.5f, oy + (y + 0.5f) * texel - 0.5f);
                    c.a = (byte)Mathf.RoundToInt(c.a * m);
                    outp[y * Size + x] = c;
                }
            // The texture is created once and refilled for later seeds, because its size never
            // changes.
            if (_tex == null) { _tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false, false); _tex.wrapMode = TextureWrapMode.Clamp; _tex.filterMode = FilterMode.Bilinear; _tex.name = "operator-picture"; }
            _tex.SetPixels32(outp);
            _tex.Apply(false, false);
        }

        private static Color32 Sample(Color32[] px, int W, int H, float fx, float fy)
        {
            // Bilinear sampling clamps coordinates to the image, so the last row and column repeat
            // instead of indexing out of range.
            int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, W - 1), y0 = Mathf.Clamp(Mathf.FloorToInt(fy), 0, H - 1);
            int x1 = Math.Min(x0 + 1, W - 1), y1 = Math.Min(y0 + 1, H - 1);
            float tx = Mathf.Clamp01(fx - x0), ty = Mathf.Clamp01(fy - y0);
            var a = px[y0 * W + x0]; var b = px[y0 * W + x1]; var c = px[y1 * W + x0]; var d = px[y1 * W + x1];
            return new Color32(Mix(a.r, b.r, c.r, d.r, tx, ty), Mix(a.g, b.g, c.g, d.g, tx, ty),
                               Mix(a.b, b.b, c.b, d.b, tx, ty), Mix(a.a, b.a, c.a, d.a, tx, ty));
        }

        private static byte Mix(byte a, byte b, byte c, byte d, float tx, float ty)
        {
            float top = a + (b - a) * tx, bot = c + (d - c) * tx;
            return (byte)Mathf.Clamp(Mathf.RoundToInt(top + (bot - top) * ty), 0, 255);
        }

        public static Color Fill(Palette P) => new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.35f);

        public static Color InitialsInk(Palette P) => P.Dark ? Ring : P.Scene;

        /// <summary>
        /// This is the ring width as a share of the radius. ringDp 3 at scale 2 on a rect 120 high
        /// gives 6 / 60 = 0.1, kept within 0.02 to 0.4.
        /// </summary>
        private static float FracOf(Rect r, float ringDp) => Mathf.Clamp(ringDp * UIKit.Scale / Mathf.Max(1f, r.height / 2f), 0.02f, 0.4f);

        public static void Plate(Rect r, Palette P, float ringDp)
        {
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(r, UIKit.Disc(Fill(P), Ring, FracOf(r, ringDp)));
        }

        public static void Draw(Rect r, Buddies.UI.Kit.UiPanel panel, string initials, GUIStyle initialsStyle, Palette P, float ringDp)
        {
            if (Event.current.type != EventType.Repaint) return;
            float f = FracOf(r, ringDp);
            if (!UiLayout.PlateOff(panel)) GUI.DrawTexture(r, UIKit.Disc(Fill(P), Ring, f));
            Texture2D pic = Round;
            if (pic != null)
            {
                // The picture's half-size leaves a margin inside the ring. With height 120 and f =
                // 0.1 it is 60 * 62 * 0.9 / 64 ≈ 52.3.
                float extent = r.height / 2f * (62f * (1f - f)) / 64f;
                GUI.DrawTexture(new Rect(r.center.x - extent, r.center.y - extent, 2f * extent, 2f * extent), pic, ScaleMode.StretchToFill, alphaBlend: true);
                return;
            }
            if (string.IsNullOrEmpty(initials) || initialsStyle == null) return;
            initialsStyle.normal.textColor = InitialsInk(P);
            UIKit.LabelRaw(r, initials, initialsStyle);
        }
    }
}

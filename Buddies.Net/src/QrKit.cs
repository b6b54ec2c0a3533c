/*
 * Turns text into a QR symbol with ZXing, draws it as an 8-bit grayscale raster and reads rasters
 * back to text. Encode first lets the encoder pick the mask, then forces each mask 0 to 7 in turn.
 * It keeps the first symbol that Decode reads back from its Raster at 2, 3 and 4 pixels per
 * module. Luminance converts RGBA pixels into the grayscale form that Decode takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace Buddies.Net
{
    /// <summary>
    /// ZXing as a library: encode into modules, rasterise, decode a raster back.
    /// </summary>
    public static class QrKit
    {
        public sealed class Symbol
        {
            public int Size;             // modules per side
            public int Version;
            public int Mask;
            /// <summary>
            /// Tries is 1 when the encoder's own mask reads back, and at most 9.
            /// </summary>
            public int Tries;            // mask offers before one read back
            public bool[] Modules;       // row-major, true = dark
            public bool Dark(int x, int y)
            { return x >= 0 && y >= 0 && x < Size && y < Size && Modules[y * Size + x]; }
        }

        /// <summary>
        /// Width of the light margin, in modules, that Raster draws on every side.
        /// </summary>
        public const int Quiet = 4;

        /// <summary>First mask whose raster reads back at 2-, 3- and 4-px scale.
        /// The symbol's Tries is how many offers that took.</summary>
        public static Symbol Encode(string text)
        {
            // Returns null for empty text or text over 1200 characters. An encoder exception also
            // returns null at once, without trying the other masks.
            if (string.IsNullOrEmpty(text) || text.Length > 1200) return null;
            int tries = 0;
            // A forced value of -1 leaves the mask to the encoder, and 0 to 7 force each QR mask,
            // giving nine offers at most.
            for (int forced = -1; forced < 8; forced++)
            {
                QRCode q;
                try
                {
                    var hints = new Dictionary<EncodeHintType, object>
                    {
                        { EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.M },
                        { EncodeHintType.CHARACTER_SET, "ISO-8859-1" },
                    };
                    if (forced >= 0) hints[EncodeHintType.QR_MASK_PATTERN] = forced;
                    q = Encoder.encode(text, ErrorCorrectionLevel.M, hints);
                }
                catch (Exception) { return null; }
                tries++;
                var m = q.Matrix;
                var s = new Symbol { Size = m.Width, Version = q.Version.VersionNumber, Mask = q.MaskPattern, Tries = tries };
                s.Modules = new bool[m.Width * m.Height];
                for (int y = 0; y < m.Height; y++)
                    for (int x = 0; x < m.Width; x++)
                        s.Modules[y * s.Size + x] = m[x, y] == 1;
                if (Reads(s, text, 2) && Reads(s, text, 3) && Reads(s, text, 4)) return s;
            }
            return null;
        }

        public static byte[] Raster(Symbol s, int px, out int w)
        {
            // Example: a 21-module symbol at px 2 gives w = (21 + 8) * 2 = 58, so the buffer is
            // 58×58.
            w = (s.Size + 2 * Quiet) * px;
            var buf = new byte[w * w];
            for (int y = 0; y < w; y++)
                for (int x = 0; x < w; x++)
                    buf[y * w + x] = s.Dark(x / px - Quiet, y / px - Quiet) ? (byte)20 : (byte)235;
            return buf;
        }

        static bool Reads(Symbol s, string text, int px)
        {
            int w; var buf = Raster(s, px, out w);
            return Decode(buf, w, w) == text;
        }

        /// <summary>Grayscale raster → text, or null.</summary>
        public static string Decode(byte[] luminance, int w, int h)
        {
            // Returns null for a missing buffer, a non-positive size or a buffer shorter than w*h.
            if (luminance == null || w <= 0 || h <= 0 || luminance.Length < w * h) return null;
            try
            {
                var src = new RGBLuminanceSource(luminance, w, h, RGBLuminanceSource.BitmapFormat.Gray8);
                var r = new BarcodeReaderGeneric
                {
                    AutoRotate = false,
                    Options = new DecodingOptions { PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE }, TryHarder = false },
                };
                var res = r.Decode(src);
                return res == null ? null : res.Text;
            }
            catch (Exception) { return null; }   // reader can throw from deep inside its own loop
        }

        /// <summary>Integer Rec.601 luminance from a tight 32-bit RGBA raster.</summary>
        public static byte[] Luminance(byte[] rgba, int w, int h, byte[] into = null)
        {
            int n = w * h;
            // A buffer passed in is reused when it holds at least w*h bytes; otherwise a new one
            // is allocated.
            var lum = (into != null && into.Length >= n) ? into : new byte[n];
            for (int i = 0, j = 0; i < n; i++, j += 4)
                lum[i] = (byte)((rgba[j] * 77 + rgba[j + 1] * 150 + rgba[j + 2] * 29) >> 8);
            return lum;
        }
    }
}

// Stand-in for the Unity engine (a host program that can't be had here): textures with real pixels and
// PNG encode/decode, meshes with real data, materials as property bags, shaders as named placeholders,
// cameras with real projection maths. There is no renderer: drawing and Camera.Render do nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        R8 = 63, RG16 = 62
    }
    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15,
        R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24, RG16 = 25, R16 = 28
    }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        /// <summary>
        /// Always 1 in this stub, whatever the constructor's mip-chain argument, unlike Unity,
        /// which reports the number of mip levels the texture actually has.
        /// </summary>
        public int mipmapCount => 1;
        public Vector2 texelSize => new Vector2(width > 0 ? 1f / width : 0, height > 0 ? 1f / height : 0);
        /// <summary>
        /// Gives IntPtr.Zero in this stub, unlike Unity, which returns the graphics API's handle to
        /// the texture.
        /// </summary>
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero;
        public uint updateCount { get; protected set; }
    }

    public class Texture2D : Texture, ICloneAsset
    {
        internal Color[] _px;
        int _w, _h;
        public TextureFormat format { get; private set; }
        public bool alphaIsTransparency { get; set; }
        public bool isReadable => true;
        public override int width { get => _w; set { } }
        public override int height { get => _h; set { } }
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, true) { }
        public Texture2D(int w, int h, TextureFormat f, bool mipChain) : this(w, h, f, mipChain, false) { }
        public Texture2D(int w, int h, TextureFormat f, bool mipChain, bool linear) { Resize(w, h); format = f; }
        public Texture2D(int w, int h, TextureFormat f, int mipCount, bool linear) : this(w, h, f, mipCount > 1, linear) { }
        public Texture2D(int w, int h, Experimental.Rendering.GraphicsFormat f, Experimental.Rendering.TextureCreationFlags flags) : this(w, h) { }
        void Resize(int w, int h)
        {
            _w = Math.Max(1, w); _h = Math.Max(1, h);
            _px = new Color[_w * _h];
            for (int i = 0; i < _px.Length; i++) _px[i] = Blank;
        }
        internal static readonly Color Blank = new Color(0.804f, 0.804f, 0.804f, 0.804f);
        public bool Reinitialize(int w, int h) { Resize(w, h); return true; }
        public bool Reinitialize(int w, int h, TextureFormat f, bool mip) { Resize(w, h); format = f; return true; }
        public bool Resize(int w, int h, TextureFormat f, bool mip) => Reinitialize(w, h, f, mip);
        public Color GetPixel(int x, int y)
        {
            x = Wrap(x, _w); y = Wrap(y, _h);
            return _px[y * _w + x];
        }
        int Wrap(int v, int n) => wrapMode == TextureWrapMode.Repeat ? ((v % n) + n) % n : Math.Max(0, Math.Min(n - 1, v));
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * _w - 0.5f, y = v * _h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < _w && y < _h) _px[y * _w + x] = c; }
        public Color[] GetPixels() => (Color[])_px.Clone();
        public Color[] GetPixels(int x, int y, int w, int h)
        {
            var r = new Color[w * h];
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) r[j * w + i] = GetPixel(x + i, y + j);
            return r;
        }
        public Color32[] GetPixels32() => _px.Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] c) { if (c.Length == _px.Length) Array.Copy(c, _px, c.Length); }
        public void SetPixels(int x, int y, int w, int h, Color[] c)
        {
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, c[j * w + i]);
        }
        public void SetPixels32(Color32[] c) { for (int i = 0; i < Math.Min(c.Length, _px.Length); i++) _px[i] = c[i]; }
        public void SetPixels32(int x, int y, int w, int h, Color32[] c)
        {
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, c[j * w + i]);
        }
        public void SetPixelData<T>(T[] data, int mip, int offset = 0) where T : struct
        {
            if (data is byte[] b) LoadRawTextureData(b);
            else if (data is Color32[] c) SetPixels32(c);
        }
        public void LoadRawTextureData(byte[] data)
        {
            int bpp = format == TextureFormat.RGB24 ? 3 : format == TextureFormat.Alpha8 || format == TextureFormat.R8 ? 1 : 4;
            for (int i = 0; i < _px.Length && (i + 1) * bpp <= data.Length; i++)
            {
                int o = i * bpp;
                if (bpp == 1) _px[i] = new Color(data[o] / 255f, data[o] / 255f, data[o] / 255f, data[o] / 255f);
                else if (bpp == 3) _px[i] = new Color32(data[o], data[o + 1], data[o + 2], 255);
                else if (format == TextureFormat.ARGB32) _px[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]);
                else if (format == TextureFormat.BGRA32) _px[i] = new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]);
                else _px[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
            }
        }
        /// <summary>
        /// Always four bytes per pixel in r, g, b, a order in this stub, whatever the format,
        /// unlike Unity, which returns the data in the texture format's own layout and size.
        /// </summary>
        public byte[] GetRawTextureData()
        {
            var b = new byte[_px.Length * 4];
            for (int i = 0; i < _px.Length; i++) { Color32 c = _px[i]; b[i * 4] = c.r; b[i * 4 + 1] = c.g; b[i * 4 + 2] = c.b; b[i * 4 + 3] = c.a; }
            return b;
        }
        public void Apply() { updateCount++; }
        public void Apply(bool updateMipmaps) { updateCount++; }
        /// <summary>
        /// makeNoLongerReadable is ignored in this stub, so isReadable stays true; in Unity,
        /// passing true frees the CPU copy and later pixel reads fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { updateCount++; }
        /// <summary>
        /// Does nothing in this stub, so format and pixels are unchanged; Unity compresses the
        /// texture to a DXT or similar format.
        /// </summary>
        public void Compress(bool highQuality) { }
        /// <summary>Copies from the active render texture: there is no renderer, so what was cleared into it.</summary>
        public void ReadPixels(Rect src, int dx, int dy) => ReadPixels(src, dx, dy, false);
        public void ReadPixels(Rect src, int dx, int dy, bool mip)
        {
            var rt = RenderTexture.active;
            for (int j = 0; j < (int)src.height; j++)
                for (int i = 0; i < (int)src.width; i++)
                    SetPixel(dx + i, dy + j, rt != null ? rt.Fill : Color.black);
        }
        /// <summary>
        /// Each access builds a new 4×4 texture in this stub, unlike Unity, which returns one
        /// shared built-in texture, so reference comparisons between two accesses fail here.
        /// </summary>
        public static Texture2D whiteTexture => Solid(Color.white);
        public static Texture2D blackTexture => Solid(Color.black);
        public static Texture2D grayTexture => Solid(Color.gray);
        public static Texture2D normalTexture => Solid(new Color(0.5f, 0.5f, 1f, 1f));
        static Texture2D Solid(Color c) { var t = new Texture2D(4, 4); for (int i = 0; i < t._px.Length; i++) t._px[i] = c; return t; }
        public Object CloneAsset() { var t = (Texture2D)MemberwiseClone(); t._px = (Color[])_px.Clone(); return t; }

        internal void SetAll(int w, int h, Color[] px) { _w = w; _h = h; _px = px; }
    }

    public class Texture3D : Texture
    {
        public Texture3D(int w, int h, int d, TextureFormat f, bool mip) { width = w; height = h; }
        /// <summary>
        /// The colours are dropped in this stub, unlike Unity, which stores them as the volume's
        /// texels.
        /// </summary>
        public void SetPixels(Color[] c) { }
        public void Apply() { }
    }

    public class Cubemap : Texture { }

    public class RenderTexture : Texture
    {
        internal Color Fill = Color.black;
        bool _created;
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; set; }
        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool sRGB { get; set; }
        public bool enableRandomWrite { get; set; }
        public int volumeDepth { get; set; } = 1;
        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public Experimental.Rendering.GraphicsFormat graphicsFormat { get; set; }
        public RenderTextureDescriptor descriptor => new RenderTextureDescriptor(width, height, format, depth);
        public RenderTexture(int w, int h, int d) : this(w, h, d, RenderTextureFormat.Default) { }
        public RenderTexture(int w, int h, int d, RenderTextureFormat f) { width = w; height = h; depth = d; format = f; }
        public RenderTexture(int w, int h, int d, RenderTextureFormat f, RenderTextureReadWrite rw) : this(w, h, d, f) { }
        public RenderTexture(int w, int h, int d, Experimental.Rendering.GraphicsFormat f) : this(w, h, d) { graphicsFormat = f; }
        public RenderTexture(RenderTextureDescriptor d) : this(d.width, d.height, d.depthBufferBits, d.colorFormat) { antiAliasing = d.msaaSamples; }
        public bool Create() { _created = true; return true; }
        public bool IsCreated() => _created;
        public void Release() { _created = false; }
        public void DiscardContents() { }
        public void MarkRestoreExpected() { }
        /// <summary>
        /// Every call allocates a new texture in this stub and ReleaseTemporary does nothing,
        /// unlike Unity, which reuses pooled render textures with matching parameters.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h) => new RenderTexture(w, h, 0);
        public static RenderTexture GetTemporary(int w, int h, int d) => new RenderTexture(w, h, d);
        public static RenderTexture GetTemporary(int w, int h, int d, RenderTextureFormat f) => new RenderTexture(w, h, d, f);
        public static RenderTexture GetTemporary(int w, int h, int d, RenderTextureFormat f, RenderTextureReadWrite rw) => new RenderTexture(w, h, d, f);
        public static RenderTexture GetTemporary(int w, int h, int d, RenderTextureFormat f, RenderTextureReadWrite rw, int aa) => new RenderTexture(w, h, d, f) { antiAliasing = aa };
        public static RenderTexture GetTemporary(RenderTextureDescriptor d) => new RenderTexture(d);
        public static void ReleaseTemporary(RenderTexture rt) { }
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, msaaSamples, depthBufferBits, volumeDepth, mipCount;
        public RenderTextureFormat colorFormat;
        public Experimental.Rendering.GraphicsFormat graphicsFormat;
        public bool sRGB, useMipMap, autoGenerateMips, enableRandomWrite;
        public TextureDimension dimension;
        public RenderTextureDescriptor(int w, int h) : this(w, h, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int w, int h, RenderTextureFormat f) : this(w, h, f, 0) { }
        public RenderTextureDescriptor(int w, int h, Experimental.Rendering.GraphicsFormat f, int d) : this(w, h, RenderTextureFormat.Default, d) { graphicsFormat = f; }
        public RenderTextureDescriptor(int w, int h, Experimental.Rendering.GraphicsFormat f, Experimental.Rendering.GraphicsFormat depthStencil) : this(w, h, RenderTextureFormat.Default, 24) { graphicsFormat = f; }
        public RenderTextureDescriptor(int w, int h, RenderTextureFormat f, int d)
        {
            width = w; height = h; colorFormat = f; depthBufferBits = d; msaaSamples = 1; volumeDepth = 1; mipCount = 1;
            graphicsFormat = default; sRGB = false; useMipMap = false; autoGenerateMips = false; enableRandomWrite = false; dimension = TextureDimension.Tex2D;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        /// <summary>
        /// Always 100 pixels per unit, with the centre at zero, in this stub; Unity uses the
        /// sprite's pixels-per-unit and shifts the centre by the pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / 100f, rect.height / 100f, 0));
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) => new Sprite { texture = t, rect = r, pivot = pivot };
        /// <summary>
        /// The pixels-per-unit argument is ignored in this stub, unlike Unity, which scales the
        /// sprite's world size by it.
        /// </summary>
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu) => Create(t, r, pivot);
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D t) => Png.Encode(t.width, t.height, t.GetPixels32());
        /// <summary>No JPEG codec here: the image is stored as PNG bytes, which LoadImage reads back.</summary>
        public static byte[] EncodeToJPG(this Texture2D t) => EncodeToPNG(t);
        public static byte[] EncodeToJPG(this Texture2D t, int quality) => EncodeToPNG(t);
        public static byte[] EncodeToTGA(this Texture2D t) => EncodeToPNG(t);
        public static bool LoadImage(this Texture2D t, byte[] data) => LoadImage(t, data, false);
        /// <summary>
        /// Only PNG data decodes in this stub, so JPEG bytes give false, unlike Unity, which loads
        /// both PNG and JPG.
        /// </summary>
        public static bool LoadImage(this Texture2D t, byte[] data, bool markNonReadable)
        {
            if (!Png.TryDecode(data, out int w, out int h, out Color32[] px)) return false;
            t.SetAll(w, h, px.Select(c => (Color)c).ToArray());
            return true;
        }
    }

    /// <summary>PNG codec: 8-bit greyscale, RGB, RGBA, grey-alpha and palette, non-interlaced.</summary>
    internal static class Png
    {
        static readonly uint[] _crc = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();
        static uint Crc(byte[] b, int off, int len, uint c = 0xFFFFFFFFu)
        {
            for (int i = off; i < off + len; i++) c = _crc[(c ^ b[i]) & 0xFF] ^ (c >> 8);
            return c;
        }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var len = BitConverter.GetBytes(data.Length); Array.Reverse(len); s.Write(len, 0, 4);
            var td = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) td[i] = (byte)type[i];
            Array.Copy(data, 0, td, 4, data.Length);
            s.Write(td, 0, td.Length);
            var crc = BitConverter.GetBytes(Crc(td, 0, td.Length) ^ 0xFFFFFFFFu); Array.Reverse(crc); s.Write(crc, 0, 4);
        }
        // Unity's pixel rows run bottom-up; PNG rows run top-down.
        public static byte[] Encode(int w, int h, Color32[] px)
        {
            var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new byte[13];
            void Be(int v, int o) { ihdr[o] = (byte)(v >> 24); ihdr[o + 1] = (byte)(v >> 16); ihdr[o + 2] = (byte)(v >> 8); ihdr[o + 3] = (byte)v; }
            Be(w, 0); Be(h, 4); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(ms, "IHDR", ihdr);
            var raw = new byte[h * (w * 4 + 1)];
            for (int y = 0; y < h; y++)
            {
                int row = y * (w * 4 + 1), src = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    var c = px[src + x];
                    raw[row + 1 + x * 4] = c.r; raw[row + 2 + x * 4] = c.g; raw[row + 3 + x * 4] = c.b; raw[row + 4 + x * 4] = c.a;
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw, 0, raw.Length);
            Chunk(ms, "IDAT", z.ToArray());
            Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }
        public static bool TryDecode(byte[] b, out int w, out int h, out Color32[] px)
        {
            w = h = 0; px = null;
            if (b == null || b.Length < 33 || b[0] != 137 || b[1] != 80 || b[2] != 78 || b[3] != 71) return false;
            int p = 8, depth = 0, ctype = 0, interlace = 0;
            var idat = new MemoryStream();
            byte[] pal = null, trns = null;
            int Be(int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
            while (p + 8 <= b.Length)
            {
                int len = Be(p); string type = System.Text.Encoding.ASCII.GetString(b, p + 4, 4);
                int d = p + 8;
                if (d + len > b.Length) return false;
                if (type == "IHDR") { w = Be(d); h = Be(d + 4); depth = b[d + 8]; ctype = b[d + 9]; interlace = b[d + 12]; }
                else if (type == "PLTE") { pal = new byte[len]; Array.Copy(b, d, pal, 0, len); }
                else if (type == "tRNS") { trns = new byte[len]; Array.Copy(b, d, trns, 0, len); }
                else if (type == "IDAT") idat.Write(b, d, len);
                else if (type == "IEND") break;
                p = d + len + 4;
            }
            if (w <= 0 || h <= 0 || depth != 8 || interlace != 0) return false;
            int ch = ctype == 0 ? 1 : ctype == 2 ? 3 : ctype == 3 ? 1 : ctype == 4 ? 2 : ctype == 6 ? 4 : 0;
            if (ch == 0) return false;
            byte[] raw;
            try
            {
                idat.Position = 0;
                using var zs = new ZLibStream(idat, CompressionMode.Decompress);
                var o = new MemoryStream(); zs.CopyTo(o); raw = o.ToArray();
            }
            catch { return false; }
            int stride = w * ch;
            if (raw.Length < h * (stride + 1)) return false;
            var cur = new byte[stride]; var prev = new byte[stride];
            px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= ch ? cur[i - ch] : 0, up = prev[i], c = i >= ch ? prev[i - ch] : 0;
                    int v = cur[i];
                    switch (f)
                    {
                        case 1: v += a; break;
                        case 2: v += up; break;
                        case 3: v += (a + up) >> 1; break;
                        case 4: { int pp = a + up - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - up), pc = Math.Abs(pp - c); v += pa <= pb && pa <= pc ? a : pb <= pc ? up : c; break; }
                    }
                    cur[i] = (byte)v;
                }
                int dst = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    int o = x * ch;
                    Color32 col;
                    switch (ctype)
                    {
                        case 0: col = new Color32(cur[o], cur[o], cur[o], 255); break;
                        case 2: col = new Color32(cur[o], cur[o + 1], cur[o + 2], 255); break;
                        case 3:
                            int k = cur[o];
                            col = pal != null && k * 3 + 2 < pal.Length ? new Color32(pal[k * 3], pal[k * 3 + 1], pal[k * 3 + 2], trns != null && k < trns.Length ? trns[k] : (byte)255) : new Color32(0, 0, 0, 255);
                            break;
                        case 4: col = new Color32(cur[o], cur[o], cur[o], cur[o + 1]); break;
                        default: col = new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]); break;
                    }
                    px[dst + x] = col;
                }
                (prev, cur) = (cur, prev);
            }
            return true;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> _globals = new Dictionary<int, object>();
        static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();
        public bool isSupported => true;
        public int maximumLOD { get; set; } = 600;
        /// <summary>
        /// Fixed at 2000 for every shader in this stub, unlike Unity, which reports the queue
        /// declared by the shader's tags.
        /// </summary>
        public int renderQueue => 2000;
        /// <summary>Shaders are missing art here: any name gives a blank placeholder shader of that name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!_byName.TryGetValue(name, out var s)) _byName[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            lock (_ids) { if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1; return id; }
        }
        public static void SetGlobalFloat(string n, float v) => _globals[PropertyToID(n)] = v;
        public static void SetGlobalFloat(int id, float v) => _globals[id] = v;
        public static void SetGlobalInt(string n, int v) => _globals[PropertyToID(n)] = (float)v;
        public static void SetGlobalInt(int id, int v) => _globals[id] = (float)v;
        public static void SetGlobalVector(string n, Vector4 v) => _globals[PropertyToID(n)] = v;
        public static void SetGlobalVector(int id, Vector4 v) => _globals[id] = v;
        public static void SetGlobalColor(string n, Color v) => _globals[PropertyToID(n)] = (Vector4)v;
        public static void SetGlobalColor(int id, Color v) => _globals[id] = (Vector4)v;
        public static void SetGlobalTexture(string n, Texture v) => _globals[PropertyToID(n)] = v;
        public static void SetGlobalTexture(int id, Texture v) => _globals[id] = v;
        public static void SetGlobalMatrix(string n, Matrix4x4 v) => _globals[PropertyToID(n)] = v;
        public static void SetGlobalMatrix(int id, Matrix4x4 v) => _globals[id] = v;
        public static void SetGlobalFloatArray(string n, float[] v) => _globals[PropertyToID(n)] = v;
        public static void SetGlobalFloatArray(int id, float[] v) => _globals[id] = v;
        public static void SetGlobalFloatArray(int id, List<float> v) => _globals[id] = v.ToArray();
        public static void SetGlobalVectorArray(string n, Vector4[] v) => _globals[PropertyToID(n)] = v;
        public static void SetGlobalVectorArray(int id, Vector4[] v) => _globals[id] = v;
        public static void SetGlobalVectorArray(int id, List<Vector4> v) => _globals[id] = v.ToArray();
        public static float GetGlobalFloat(string n) => GetGlobalFloat(PropertyToID(n));
        public static float GetGlobalFloat(int id) => _globals.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public static Vector4 GetGlobalVector(string n) => GetGlobalVector(PropertyToID(n));
        public static Vector4 GetGlobalVector(int id) => _globals.TryGetValue(id, out var v) && v is Vector4 f ? f : Vector4.zero;
        public static Texture GetGlobalTexture(string n) => _globals.TryGetValue(PropertyToID(n), out var v) ? v as Texture : null;
        /// <summary>
        /// Global keywords are not recorded in this stub, unlike Unity, where enabling or disabling
        /// one changes which shader variants are used.
        /// </summary>
        public static void EnableKeyword(string k) { }
        public static void DisableKeyword(string k) { }
        public static void WarmupAllShaders() { }
    }

    public class Material : Object, ICloneAsset
    {
        internal Dictionary<int, object> _props = new Dictionary<int, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }
        public int passCount => 1;
        public string[] shaderKeywords { get => _keywords.ToArray(); set { _keywords.Clear(); foreach (var k in value ?? new string[0]) _keywords.Add(k); } }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Material(Shader s) { shader = s; name = s?.name ?? ""; }
        /// <summary>
        /// Keywords are not copied here, so a copy or CloneAsset starts with none, unlike Unity,
        /// where a material copied from another keeps its enabled keywords.
        /// </summary>
        public Material(Material m) { shader = m.shader; name = m.name; _props = new Dictionary<int, object>(m._props); renderQueue = m.renderQueue; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        /// <summary>
        /// Always true in this stub, unlike Unity, which answers from the shader's declared
        /// properties, so code that probes for optional properties takes the present branch every
        /// time.
        /// </summary>
        public bool HasProperty(string n) => true;
        public bool HasProperty(int id) => true;
        public void SetFloat(string n, float v) => _props[Shader.PropertyToID(n)] = v;
        public void SetFloat(int id, float v) => _props[id] = v;
        public void SetInt(string n, int v) => SetFloat(n, v);
        public void SetInt(int id, int v) => SetFloat(id, v);
        public void SetInteger(string n, int v) => SetFloat(n, v);
        public void SetInteger(int id, int v) => SetFloat(id, v);
        public void SetColor(string n, Color v) => _props[Shader.PropertyToID(n)] = (Vector4)v;
        public void SetColor(int id, Color v) => _props[id] = (Vector4)v;
        public void SetVector(string n, Vector4 v) => _props[Shader.PropertyToID(n)] = v;
        public void SetVector(int id, Vector4 v) => _props[id] = v;
        public void SetMatrix(string n, Matrix4x4 v) => _props[Shader.PropertyToID(n)] = v;
        public void SetMatrix(int id, Matrix4x4 v) => _props[id] = v;
        public void SetTexture(string n, Texture v) => _props[Shader.PropertyToID(n)] = v;
        public void SetTexture(int id, Texture v) => _props[id] = v;
        public void SetFloatArray(string n, float[] v) => _props[Shader.PropertyToID(n)] = v;
        public void SetFloatArray(int id, float[] v) => _props[id] = v;
        public void SetFloatArray(int id, List<float> v) => _props[id] = v.ToArray();
        public void SetVectorArray(string n, Vector4[] v) => _props[Shader.PropertyToID(n)] = v;
        public void SetVectorArray(int id, Vector4[] v) => _props[id] = v;
        public void SetVectorArray(int id, List<Vector4> v) => _props[id] = v.ToArray();
        /// <summary>
        /// Both are ignored in this stub and are not tied to mainTextureOffset or mainTextureScale,
        /// unlike Unity, which stores them per texture property.
        /// </summary>
        public void SetTextureOffset(string n, Vector2 v) { }
        public void SetTextureScale(string n, Vector2 v) { }
        public float GetFloat(string n) => GetFloat(Shader.PropertyToID(n));
        public float GetFloat(int id) => _props.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public int GetInt(string n) => (int)GetFloat(n);
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public Color GetColor(int id) => _props.TryGetValue(id, out var v) && v is Vector4 c ? (Color)c : Color.white;
        public Vector4 GetVector(string n) => GetVector(Shader.PropertyToID(n));
        public Vector4 GetVector(int id) => _props.TryGetValue(id, out var v) && v is Vector4 c ? c : Vector4.zero;
        public Texture GetTexture(string n) => GetTexture(Shader.PropertyToID(n));
        public Texture GetTexture(int id) => _props.TryGetValue(id, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public void EnableKeyword(in LocalKeyword k) => _keywords.Add(k.name);
        public void DisableKeyword(in LocalKeyword k) => _keywords.Remove(k.name);
        public bool IsKeywordEnabled(in LocalKeyword k) => _keywords.Contains(k.name);
        public void SetKeyword(in LocalKeyword k, bool on) => SetKeyword(k.name, on);
        public void SetKeyword(string k, bool on) { if (on) _keywords.Add(k); else _keywords.Remove(k); }
        public bool SetPass(int pass) => true;
        public void CopyPropertiesFromMaterial(Material m) { _props = new Dictionary<int, object>(m._props); }
        public void SetOverrideTag(string tag, string val) { }
        public Object CloneAsset() => new Material(this) { name = name + " (Instance)" };
    }

    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Props = new Dictionary<int, object>();
        public bool isEmpty => Props.Count == 0;
        public void Clear() => Props.Clear();
        public void SetFloat(string n, float v) => Props[Shader.PropertyToID(n)] = v;
        public void SetFloat(int id, float v) => Props[id] = v;
        public void SetColor(string n, Color v) => Props[Shader.PropertyToID(n)] = (Vector4)v;
        public void SetColor(int id, Color v) => Props[id] = (Vector4)v;
        public void SetVector(string n, Vector4 v) => Props[Shader.PropertyToID(n)] = v;
        public void SetVector(int id, Vector4 v) => Props[id] = v;
        public void SetTexture(string n, Texture v) => Props[Shader.PropertyToID(n)] = v;
        public void SetTexture(int id, Texture v) => Props[id] = v;
        public void SetMatrix(int id, Matrix4x4 v) => Props[id] = v;
        public void SetVectorArray(int id, Vector4[] v) => Props[id] = v;
        public void SetFloatArray(int id, float[] v) => Props[id] = v;
        public float GetFloat(int id) => Props.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public Vector4 GetVector(int id) => Props.TryGetValue(id, out var v) && v is Vector4 f ? f : Vector4.zero;
        public Color GetColor(int id) => GetVector(id);
    }

    public sealed class Mesh : Object, ICloneAsset
    {
        Vector3[] _v = new Vector3[0], _n = new Vector3[0];
        Vector4[] _t = new Vector4[0];
        Color[] _c = new Color[0];
        readonly List<Vector4>[] _uv = new List<Vector4>[8];
        int[][] _sub = { new int[0] };
        MeshTopology[] _topo = { MeshTopology.Triangles };
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public int vertexCount => _v.Length;
        public int subMeshCount
        {
            get => _sub.Length;
            set
            {
                var s = new int[Math.Max(1, value)][]; var t = new MeshTopology[s.Length];
                for (int i = 0; i < s.Length; i++) { s[i] = i < _sub.Length ? _sub[i] : new int[0]; t[i] = i < _topo.Length ? _topo[i] : MeshTopology.Triangles; }
                _sub = s; _topo = t;
            }
        }
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set => _v = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])_n.Clone(); set => _n = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector4[] tangents { get => (Vector4[])_t.Clone(); set => _t = (Vector4[])(value ?? new Vector4[0]).Clone(); }
        public Color[] colors { get => (Color[])_c.Clone(); set => _c = (Color[])(value ?? new Color[0]).Clone(); }
        public Color32[] colors32 { get => _c.Select(c => (Color32)c).ToArray(); set => _c = (value ?? new Color32[0]).Select(c => (Color)c).ToArray(); }
        public Vector2[] uv { get => UV2(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => UV2(1); set => SetUVs(1, value); }
        public Vector2[] uv3 { get => UV2(2); set => SetUVs(2, value); }
        public Vector2[] uv4 { get => UV2(3); set => SetUVs(3, value); }
        Vector2[] UV2(int ch) => (_uv[ch] ?? new List<Vector4>()).Select(v => new Vector2(v.x, v.y)).ToArray();
        public int[] triangles
        {
            get => _sub.SelectMany((s, i) => _topo[i] == MeshTopology.Triangles ? s : new int[0]).ToArray();
            set { _sub = new[] { (int[])(value ?? new int[0]).Clone() }; _topo = new[] { MeshTopology.Triangles }; }
        }
        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            _v = new Vector3[0]; _n = new Vector3[0]; _t = new Vector4[0]; _c = new Color[0];
            for (int i = 0; i < _uv.Length; i++) _uv[i] = null;
            _sub = new[] { new int[0] }; _topo = new[] { MeshTopology.Triangles };
            bounds = default;
        }
        public void MarkDynamic() { }
        public void MarkModified() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetVertices(List<Vector3> v) => _v = v.ToArray();
        public void SetVertices(List<Vector3> v, int start, int length, MeshUpdateFlags f = 0) => _v = v.Skip(start).Take(length).ToArray();
        public void SetVertices(Vector3[] v, int start, int length, MeshUpdateFlags f = 0) => _v = Seg(v, start, length);
        public void SetNormals(Vector3[] n) => normals = n;
        public void SetNormals(List<Vector3> n) => _n = n.ToArray();
        public void SetNormals(List<Vector3> n, int start, int length, MeshUpdateFlags f = 0) => _n = n.Skip(start).Take(length).ToArray();
        public void SetTangents(Vector4[] t) => tangents = t;
        public void SetTangents(List<Vector4> t) => _t = t.ToArray();
        public void SetColors(Color[] c) => colors = c;
        public void SetColors(List<Color> c) => _c = c.ToArray();
        public void SetColors(List<Color> c, int start, int length, MeshUpdateFlags f = 0) => _c = c.Skip(start).Take(length).ToArray();
        public void SetColors(Color32[] c) => colors32 = c;
        public void SetColors(List<Color32> c) => colors32 = c.ToArray();
        public void SetUVs(int ch, Vector2[] u) => _uv[ch] = (u ?? new Vector2[0]).Select(v => new Vector4(v.x, v.y, 0, 0)).ToList();
        public void SetUVs(int ch, List<Vector2> u) => _uv[ch] = u.Select(v => new Vector4(v.x, v.y, 0, 0)).ToList();
        public void SetUVs(int ch, List<Vector2> u, int start, int length, MeshUpdateFlags f = 0) => _uv[ch] = u.Skip(start).Take(length).Select(v => new Vector4(v.x, v.y, 0, 0)).ToList();
        public void SetUVs(int ch, Vector3[] u) => _uv[ch] = u.Select(v => new Vector4(v.x, v.y, v.z, 0)).ToList();
        public void SetUVs(int ch, List<Vector3> u) => _uv[ch] = u.Select(v => new Vector4(v.x, v.y, v.z, 0)).ToList();
        public void SetUVs(int ch, Vector4[] u) => _uv[ch] = u.ToList();
        public void SetUVs(int ch, List<Vector4> u) => _uv[ch] = u.ToList();
        public void SetUVs(int ch, List<Vector4> u, int start, int length, MeshUpdateFlags f = 0) => _uv[ch] = u.Skip(start).Take(length).ToList();
        static T[] Seg<T>(T[] a, int start, int length) { var r = new T[length]; Array.Copy(a, start, r, 0, length); return r; }
        public void SetNormals(Vector3[] n, int start, int length, MeshUpdateFlags f = 0) => _n = Seg(n, start, length);
        public void SetColors(Color[] c, int start, int length, MeshUpdateFlags f = 0) => _c = Seg(c, start, length);
        public void SetColors(Color32[] c, int start, int length, MeshUpdateFlags f = 0) => _c = Seg(c, start, length).Select(x => (Color)x).ToArray();
        public void SetUVs(int ch, Vector2[] u, int start, int length, MeshUpdateFlags f = 0) => _uv[ch] = Seg(u, start, length).Select(v => new Vector4(v.x, v.y, 0, 0)).ToList();
        public void SetUVs(int ch, Vector3[] u, int start, int length, MeshUpdateFlags f = 0) => _uv[ch] = Seg(u, start, length).Select(v => new Vector4(v.x, v.y, v.z, 0)).ToList();
        public void SetUVs(int ch, Vector4[] u, int start, int length, MeshUpdateFlags f = 0) => _uv[ch] = Seg(u, start, length).ToList();
        public void SetTriangles(int[] t, int start, int length, int sub, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(Seg(t, start, length), MeshTopology.Triangles, sub, calculateBounds, baseVertex);
        public void SetIndices(int[] idx, int start, int length, MeshTopology topo, int sub, bool calcBounds = true, int baseVertex = 0)
            => SetIndices(Seg(idx, start, length), topo, sub, calcBounds, baseVertex);
        public void GetVertices(List<Vector3> l) { l.Clear(); l.AddRange(_v); }
        public void GetNormals(List<Vector3> l) { l.Clear(); l.AddRange(_n); }
        public void GetColors(List<Color> l) { l.Clear(); l.AddRange(_c); }
        public void GetUVs(int ch, List<Vector2> l) { l.Clear(); l.AddRange(UV2(ch)); }
        public void GetUVs(int ch, List<Vector4> l) { l.Clear(); if (_uv[ch] != null) l.AddRange(_uv[ch]); }
        public void GetTriangles(List<int> l, int sub) { l.Clear(); l.AddRange(_sub[sub]); }
        public void SetTriangles(int[] t, int sub) => SetTriangles(t, sub, true);
        public void SetTriangles(int[] t, int sub, bool calcBounds, int baseVertex = 0) => SetIndices(t, MeshTopology.Triangles, sub, calcBounds, baseVertex);
        public void SetTriangles(List<int> t, int sub) => SetIndices(t.ToArray(), MeshTopology.Triangles, sub, true);
        public void SetTriangles(List<int> t, int sub, bool calcBounds, int baseVertex = 0) => SetIndices(t.ToArray(), MeshTopology.Triangles, sub, calcBounds, baseVertex);
        public int[] GetTriangles(int sub) => (int[])_sub[sub].Clone();
        public void SetIndices(int[] idx, MeshTopology topo, int sub) => SetIndices(idx, topo, sub, true);
        public void SetIndices(List<int> idx, MeshTopology topo, int sub) => SetIndices(idx.ToArray(), topo, sub, true);
        public void SetIndices(List<int> idx, MeshTopology topo, int sub, bool calcBounds, int baseVertex = 0) => SetIndices(idx.ToArray(), topo, sub, calcBounds, baseVertex);
        /// <summary>
        /// baseVertex is ignored in this stub, unlike Unity, which adds it to every index of the
        /// submesh, so indices that rely on it point at the wrong vertices here.
        /// </summary>
        public void SetIndices(int[] idx, MeshTopology topo, int sub, bool calcBounds, int baseVertex = 0)
        {
            if (sub >= _sub.Length) subMeshCount = sub + 1;
            _sub[sub] = (int[])idx.Clone(); _topo[sub] = topo;
            if (calcBounds) RecalculateBounds();
        }
        public int[] GetIndices(int sub) => (int[])_sub[sub].Clone();
        public MeshTopology GetTopology(int sub) => _topo[sub];
        public uint GetIndexCount(int sub) => (uint)_sub[sub].Length;
        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            Vector3 mn = _v[0], mx = _v[0];
            foreach (var p in _v) { mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p); }
            var b = new Bounds(); b.SetMinMax(mn, mx); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            for (int s = 0; s < _sub.Length; s++)
            {
                if (_topo[s] != MeshTopology.Triangles) continue;
                var t = _sub[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(_v[t[i + 1]] - _v[t[i]], _v[t[i + 2]] - _v[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _n = n;
        }
        /// <summary>
        /// Every tangent is set to (1,0,0,1) in this stub, unlike Unity, which derives tangents
        /// from the normals and UV0.
        /// </summary>
        public void RecalculateTangents() { _t = _v.Select(v => new Vector4(1, 0, 0, 1)).ToArray(); }
        public void CombineMeshes(CombineInstance[] parts) => CombineMeshes(parts, true, true);
        /// <summary>
        /// merge is ignored, so the result is always one submesh with only positions, normals,
        /// colours and UV0, unlike Unity, which keeps one submesh per part when merge is false and
        /// combines the other attributes too.
        /// </summary>
        public void CombineMeshes(CombineInstance[] parts, bool merge, bool useMatrices)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var c = new List<Color>(); var uv = new List<Vector4>(); var t = new List<int>();
            foreach (var p in parts)
            {
                if (p.mesh == null) continue;
                int b = v.Count;
                v.AddRange(p.mesh._v.Select(x => useMatrices ? p.transform.MultiplyPoint3x4(x) : x));
                n.AddRange(p.mesh._n.Select(x => useMatrices ? p.transform.MultiplyVector(x).normalized : x));
                c.AddRange(p.mesh._c);
                if (p.mesh._uv[0] != null) uv.AddRange(p.mesh._uv[0]);
                t.AddRange(p.mesh._sub[Math.Min(p.subMeshIndex, p.mesh._sub.Length - 1)].Select(i => i + b));
            }
            Clear(); _v = v.ToArray(); _n = n.Count == v.Count ? n.ToArray() : new Vector3[0];
            _c = c.Count == v.Count ? c.ToArray() : new Color[0];
            if (uv.Count == v.Count) _uv[0] = uv;
            _sub = new[] { t.ToArray() };
            RecalculateBounds();
        }
        public Object CloneAsset()
        {
            var m = new Mesh { name = name, indexFormat = indexFormat };
            m._v = (Vector3[])_v.Clone(); m._n = (Vector3[])_n.Clone(); m._t = (Vector4[])_t.Clone(); m._c = (Color[])_c.Clone();
            for (int i = 0; i < _uv.Length; i++) m._uv[i] = _uv[i]?.ToList();
            m._sub = _sub.Select(s => (int[])s.Clone()).ToArray(); m._topo = (MeshTopology[])_topo.Clone();
            m.bounds = bounds;
            return m;
        }

        internal static Mesh Primitive(PrimitiveType t)
        {
            var m = new Mesh { name = t.ToString() };
            var v = new List<Vector3>(); var tri = new List<int>();
            void Quad(Vector3 c, Vector3 u, Vector3 r)
            {
                int b = v.Count;
                v.Add(c - u - r); v.Add(c + u - r); v.Add(c + u + r); v.Add(c - u + r);
                tri.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            switch (t)
            {
                case PrimitiveType.Quad: Quad(Vector3.zero, Vector3.up * 0.5f, Vector3.right * 0.5f); break;
                case PrimitiveType.Plane: Quad(Vector3.zero, Vector3.forward * 5f, Vector3.right * 5f); break;
                default:
                    foreach (var n in new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back })
                    {
                        var u = Math.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                        Quad(n * 0.5f, u * 0.5f, Vector3.Cross(n, u) * 0.5f);
                    }
                    break;
            }
            m.SetVertices(v); m.SetTriangles(tri, 0); m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh; public int subMeshIndex; public Matrix4x4 transform;
    }

    public class Renderer : Component
    {
        Material[] _mats = new Material[0];
        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set => _mats = value == null ? new Material[0] : new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = (Material[])(value ?? new Material[0]).Clone(); }
        public Material material
        {
            get { if (_mats.Length == 0) return null; if (!_own) { _mats[0] = new Material(_mats[0]); _own = true; } return _mats[0]; }
            set { sharedMaterial = value; _own = true; }
        }
        bool _own;
        /// <summary>
        /// Returns the shared materials in this stub, unlike Unity, whose getter gives per-renderer
        /// copies, so changes made through it reach every renderer sharing them.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public virtual Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var lb = mesh.bounds; var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        internal MaterialPropertyBlock _block;
        public void SetPropertyBlock(MaterialPropertyBlock b) { _block = b; }
        /// <summary>
        /// The material index is ignored in this stub, so the block replaces the renderer-wide one,
        /// unlike Unity, which keeps a separate block per material.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock b, int i) { _block = b; }
        public void GetPropertyBlock(MaterialPropertyBlock b)
        {
            b.Clear();
            if (_block != null) foreach (var kv in _block.Props) b.Props[kv.Key] = kv.Value;
        }
        public bool HasPropertyBlock() => _block != null;
    }
    public class MeshRenderer : Renderer { public Mesh additionalVertexStreams { get; set; } }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } public Transform[] bones { get; set; } }
    public class SpriteRenderer : Renderer { public Sprite sprite { get; set; } public Color color { get; set; } = Color.white; }
    public class LineRenderer : Renderer
    {
        Vector3[] _p = new Vector3[0];
        public int positionCount { get => _p.Length; set => Array.Resize(ref _p, value); }
        public float startWidth { get; set; } = 1; public float endWidth { get; set; } = 1;
        public Color startColor { get; set; } = Color.white; public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true; public bool loop { get; set; }
        public void SetPosition(int i, Vector3 p) => _p[i] = p;
        public void SetPositions(Vector3[] p) { _p = (Vector3[])p.Clone(); }
        public Vector3 GetPosition(int i) => _p[i];
    }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public sealed class MeshFilter : Component
    {
        Mesh _mesh;
        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
        /// <summary>
        /// Same object as sharedMesh in this stub, unlike Unity, where the first read of mesh makes
        /// a copy owned by this filter.
        /// </summary>
        public Mesh mesh { get => _mesh; set => _mesh = value; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 20f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float bounceIntensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
    }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Camera : Behaviour
    {
        internal static readonly List<Camera> _all = new List<Camera>();
        public Camera() { _all.Add(this); }
        /// <summary>
        /// Falls back to any camera when none is tagged MainCamera, unlike Unity, which returns
        /// null in that case.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? allCameras.FirstOrDefault();
        /// <summary>
        /// Always main in this stub, unlike Unity, where current is the camera rendering right now
        /// and null outside rendering.
        /// </summary>
        public static Camera current => main;
        public static Camera[] allCameras => _all.Where(c => IsAlive(c) && c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();
        public static int allCamerasCount => allCameras.Length;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public bool forceIntoRenderTexture { get; set; }
        public int targetDisplay { get; set; }
        public OpaqueSortMode opaqueSortMode { get; set; }
        /// <summary>
        /// Always zero in this stub, unlike Unity, which derives the camera's velocity from its
        /// movement between frames.
        /// </summary>
        public Vector3 velocity => Vector3.zero;
        Matrix4x4? _proj;
        public Matrix4x4 projectionMatrix
        {
            get => _proj ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => _proj = value;
        }
        public Matrix4x4 nonJitteredProjectionMatrix { get => projectionMatrix; set { } }
        public void ResetProjectionMatrix() { _proj = null; }
        public Matrix4x4 worldToCameraMatrix
        {
            get => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
            // Assignments are ignored in this stub, so the matrix always comes from the transform;
            // in Unity, a set value holds until ResetWorldToCameraMatrix.
            set { }
        }
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public void ResetWorldToCameraMatrix() { }
        float? _aspect;
        public float aspect { get => _aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => _aspect = value; }
        public void ResetAspect() { _aspect = null; }
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
            set => rect = new Rect(value.x / Screen.width, value.y / Screen.height, value.width / Screen.width, value.height / Screen.height);
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var cam = worldToCameraMatrix.MultiplyPoint3x4(p);
            var clip = projectionMatrix * new Vector4(cam.x, cam.y, cam.z, 1f);
            float w = clip.w == 0f ? 1e-6f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -cam.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p); var r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var inv = (projectionMatrix * worldToCameraMatrix).inverse;
            // depth v.z is the distance along the view axis: find the clip-space z that lies there
            var near = inv.MultiplyPoint(new Vector3(v.x * 2f - 1f, v.y * 2f - 1f, -1f));
            var far = inv.MultiplyPoint(new Vector3(v.x * 2f - 1f, v.y * 2f - 1f, 1f));
            var dir = (far - near).normalized;
            var fwd = transform.forward;
            float along = Vector3.Dot(near - transform.position, fwd), step = Vector3.Dot(dir, fwd);
            return step == 0f ? near : near + dir * ((v.z - along) / step);
        }
        public Vector3 ScreenToWorldPoint(Vector3 s) { var r = pixelRect; return ViewportToWorldPoint(new Vector3((s.x - r.x) / r.width, (s.y - r.y) / r.height, s.z)); }
        public Vector3 ScreenToViewportPoint(Vector3 s) { var r = pixelRect; return new Vector3((s.x - r.x) / r.width, (s.y - r.y) / r.height, s.z); }
        public Vector3 ViewportToScreenPoint(Vector3 v) { var r = pixelRect; return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z); }
        public Ray ViewportPointToRay(Vector3 v)
        {
            var a = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
            var b = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane + 1f));
            return new Ray(a, b - a);
        }
        public Ray ScreenPointToRay(Vector3 s) => ViewportPointToRay(ScreenToViewportPoint(s));
        /// <summary>No renderer: a render clears the target to the background colour and draws nothing.</summary>
        public void Render() { if (targetTexture != null && clearFlags != CameraClearFlags.Nothing) targetTexture.Fill = backgroundColor; }
        public void RenderWithShader(Shader s, string tag) => Render();
        public void SetReplacementShader(Shader s, string tag) { }
        public void ResetReplacementShader() { }
        public void AddCommandBuffer(CameraEvent e, CommandBuffer b) { }
        public void RemoveCommandBuffer(CameraEvent e, CommandBuffer b) { }
        public void RemoveAllCommandBuffers() { }
        public void CopyFrom(Camera o)
        {
            fieldOfView = o.fieldOfView; nearClipPlane = o.nearClipPlane; farClipPlane = o.farClipPlane; orthographic = o.orthographic;
            orthographicSize = o.orthographicSize; backgroundColor = o.backgroundColor; clearFlags = o.clearFlags; cullingMask = o.cullingMask; rect = o.rect;
        }
        internal override void OnDestroyInternal() { base.OnDestroyInternal(); _all.Remove(this); }
        internal override Component CloneFor(GameObject g) { var c = (Camera)base.CloneFor(g); _all.Add(c); return c; }
    }
    public enum OpaqueSortMode { Default, FrontToBack, NoDistanceSort }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeForwardOpaque = 4, AfterForwardOpaque = 5, BeforeImageEffects = 12, AfterImageEffects = 13, AfterEverything = 14 }

    public static class Graphics
    {
        /// <summary>
        /// Only the clear colour carried by a RenderTexture source is copied, and any other source
        /// makes the target black, whatever material is passed; Unity copies the source's pixels
        /// through the material.
        /// </summary>
        public static void Blit(Texture src, RenderTexture dst) { if (dst != null) dst.Fill = src is RenderTexture r ? r.Fill : Color.black; }
        public static void Blit(Texture src, RenderTexture dst, Material m) => Blit(src, dst);
        public static void Blit(Texture src, RenderTexture dst, Material m, int pass) => Blit(src, dst);
        public static void Blit(Texture src, Material m) { }
        public static void Blit(Texture src, Material m, int pass) { }
        public static void Blit(Texture src, RenderTexture dst, Vector2 scale, Vector2 offset) => Blit(src, dst);
        /// <summary>
        /// Does nothing in this stub, so the destination's pixels are unchanged, unlike Unity,
        /// which copies the source texture's contents.
        /// </summary>
        public static void CopyTexture(Texture src, Texture dst) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera cam) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera cam, int sub) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera cam, int sub, MaterialPropertyBlock p) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera cam, int sub, MaterialPropertyBlock p, bool castShadows) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera cam, int sub, MaterialPropertyBlock p, ShadowCastingMode sh, bool recv = true) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera cam, int sub, MaterialPropertyBlock p, bool castShadows, bool recv, bool useLightProbes = true) { }
        public static void DrawMesh(Mesh mesh, Vector3 pos, Quaternion rot, Material mat, int layer) { }
        public static void DrawMesh(Mesh mesh, Vector3 pos, Quaternion rot, Material mat, int layer, Camera cam) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 m) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 m, int sub) { }
        public static void DrawMeshNow(Mesh mesh, Vector3 pos, Quaternion rot) { }
        public static void DrawMeshInstanced(Mesh mesh, int sub, Material mat, Matrix4x4[] ms) { }
        public static void DrawMeshInstanced(Mesh mesh, int sub, Material mat, Matrix4x4[] ms, int count) { }
        public static void DrawMeshInstanced(Mesh mesh, int sub, Material mat, Matrix4x4[] ms, int count, MaterialPropertyBlock p) { }
        public static void DrawMeshInstanced(Mesh mesh, int sub, Material mat, List<Matrix4x4> ms) { }
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, Material m) { }
        public static void DrawTexture(Rect r, Texture t, Rect src, int l, int ri, int top, int bottom, Color c) { }
        public static void DrawTexture(Rect r, Texture t, Rect src, int l, int ri, int top, int bottom, Material m) { }
        public static void DrawTexture(Rect r, Texture t, Rect src, int l, int ri, int top, int bottom, Color c, Material m, int pass) { }
        public static void DrawProceduralNow(MeshTopology topo, int count) { }
        public static void ExecuteCommandBuffer(CommandBuffer b) { }
        public static void SetRenderTarget(RenderTexture rt) { RenderTexture.active = rt; }
        public static RenderBuffer activeColorBuffer => default;
        public static GraphicsTier activeTier { get; set; }
    }
    public struct RenderBuffer { }
    public enum GraphicsTier { Tier1, Tier2, Tier3 }

    public static class GL
    {
        public const int TRIANGLES = 4, TRIANGLE_STRIP = 5, QUADS = 7, LINES = 1, LINE_STRIP = 2;
        public static bool sRGBWrite { get; set; }
        public static bool wireframe { get; set; }
        public static bool invertCulling { get; set; }
        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadIdentity() { }
        public static void LoadOrtho() { }
        public static void LoadPixelMatrix() { }
        public static void LoadPixelMatrix(float l, float r, float b, float t) { }
        public static void LoadProjectionMatrix(Matrix4x4 m) { }
        public static void MultMatrix(Matrix4x4 m) { }
        public static void Viewport(Rect r) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Color(Color c) { }
        public static void TexCoord(Vector3 v) { }
        public static void TexCoord2(float x, float y) { }
        public static void TexCoord3(float x, float y, float z) { }
        public static void MultiTexCoord2(int unit, float x, float y) { }
        public static void Clear(bool depth, bool color, Color c) { if (RenderTexture.active != null && color) RenderTexture.active.Fill = c; }
        public static void Clear(bool depth, bool color, Color c, float d) => Clear(depth, color, c);
        public static void Flush() { }
        public static void IssuePluginEvent(IntPtr f, int id) { }
        /// <summary>
        /// Returns proj unchanged in this stub, unlike Unity, which adjusts it for the graphics
        /// API's depth range and flipping.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        /// <summary>
        /// Always Linear in this stub, unlike Unity, where it follows the project's colour-space
        /// setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static ColorSpace desiredColorSpace => ColorSpace.Linear;
        public static int pixelLightCount { get; set; } = 4;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 1f;
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
        public static int masterTextureLimit { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static RenderPipelineAsset renderPipeline { get; set; }
        static int _level = 2;
        /// <summary>
        /// Always these three names in this stub, and SetQualityLevel stores any index unchecked,
        /// unlike Unity, where the list comes from the project's quality settings.
        /// </summary>
        public static string[] names => new[] { "Low", "Medium", "High" };
        public static int GetQualityLevel() => _level;
        public static void SetQualityLevel(int i) => _level = i;
        public static void SetQualityLevel(int i, bool apply) => _level = i;
        public static RenderPipelineAsset GetRenderPipelineAssetAt(int i) => renderPipeline;
    }
    public enum ShadowQuality { Disable, HardOnly, All }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static Color ambientSkyColor { get; set; } = Color.gray;
        public static Color ambientEquatorColor { get; set; } = Color.gray;
        public static Color ambientGroundColor { get; set; } = Color.gray;
        public static float ambientIntensity { get; set; } = 1f;
        public static AmbientMode ambientMode { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
    }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum DefaultReflectionMode { Skybox, Custom }

    public sealed class TextAsset : Object
    {
        readonly byte[] _bytes;
        public TextAsset(string text) { _bytes = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] b, string name) { _bytes = b; this.name = name; }
        public string text
        {
            get
            {
                int o = _bytes.Length >= 3 && _bytes[0] == 0xEF && _bytes[1] == 0xBB && _bytes[2] == 0xBF ? 3 : 0;
                return System.Text.Encoding.UTF8.GetString(_bytes, o, _bytes.Length - o);
            }
        }
        public byte[] bytes => (byte[])_bytes.Clone();
        public long dataSize => _bytes.Length;
    }

    public sealed class Font : Object
    {
        public int fontSize { get; private set; }
        public bool dynamic => true;
        public int lineHeight => (int)Math.Ceiling(Math.Max(1, fontSize) * 1.2f);
        public string[] fontNames { get; set; } = new string[0];
        Material _material;
        /// <summary>A dynamic font's material, made on first use (its glyph atlas is never drawn here).</summary>
        public Material material { get => _material ?? (_material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" }); set => _material = value; }
        public Font() { }
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string name, int size) => new Font(name) { fontSize = size, fontNames = new[] { name } };
        public static Font CreateDynamicFontFromOSFont(string[] names, int size) => new Font(names.FirstOrDefault() ?? "") { fontSize = size, fontNames = names };
        /// <summary>This machine's fonts are not the host's business: none are listed.</summary>
        public static string[] GetOSInstalledFontNames() => new string[0];
        public void RequestCharactersInTexture(string chars) { }
        public void RequestCharactersInTexture(string chars, int size) { }
        public void RequestCharactersInTexture(string chars, int size, FontStyle style) { }
        public bool HasCharacter(char c) => true;
        /// <summary>
        /// Always true with advance, width and height fixed as fractions of the size in this stub;
        /// Unity returns false for characters not yet requested into the font texture and gives the
        /// real glyph metrics.
        /// </summary>
        public bool GetCharacterInfo(char c, out CharacterInfo info, int size, FontStyle style)
        {
            int s = size > 0 ? size : Math.Max(1, fontSize) > 0 ? fontSize : 13;
            info = new CharacterInfo { index = c, advance = (int)Math.Round(s * 0.55f), glyphWidth = (int)Math.Round(s * 0.5f), glyphHeight = s, size = s };
            return true;
        }
        public bool GetCharacterInfo(char c, out CharacterInfo info, int size) => GetCharacterInfo(c, out info, size, FontStyle.Normal);
        public bool GetCharacterInfo(char c, out CharacterInfo info) => GetCharacterInfo(c, out info, 0, FontStyle.Normal);
        public static event Action<Font> textureRebuilt;
    }
    public struct CharacterInfo
    {
        public int index, advance, glyphWidth, glyphHeight, size, minX, maxX, minY, maxY, bearing;
        public FontStyle style;
        public Vector2 uvBottomLeft, uvBottomRight, uvTopLeft, uvTopRight;
    }

    public sealed class TextGenerationSettings
    {
        public Font font; public Color color; public int fontSize; public float lineSpacing = 1f; public bool richText = true;
        public float scaleFactor = 1f; public FontStyle fontStyle; public TextAnchor textAnchor; public bool alignByGeometry;
        public bool resizeTextForBestFit; public int resizeTextMinSize, resizeTextMaxSize; public bool updateBounds;
        public VerticalWrapMode verticalOverflow; public HorizontalWrapMode horizontalOverflow; public Vector2 generationExtents;
        public Vector2 pivot; public bool generateOutOfBounds;
    }
    public struct UIVertex { public Vector3 position; public Color32 color; public Vector4 uv0; }
    public sealed class TextGenerator
    {
        readonly List<UIVertex> _verts = new List<UIVertex>();
        public TextGenerator() { }
        public TextGenerator(int initialCapacity) { _verts.Capacity = Math.Max(0, initialCapacity) * 4; }
        public IList<UIVertex> verts => _verts;
        public int vertexCount => _verts.Count;
        /// <summary>Lays the glyph quads of the text out on a fixed advance (no font rasteriser here).</summary>
        public bool Populate(string s, TextGenerationSettings t)
        {
            _verts.Clear();
            float size = t.fontSize > 0 ? t.fontSize : 13, adv = size * 0.55f, x = 0, y = 0;
            foreach (char c in GUIRecord.StripTags(s ?? ""))
            {
                if (c == '\n') { x = 0; y -= size * 1.2f; continue; }
                if (c != ' ')
                    foreach (var (dx, dy) in new[] { (0f, 0f), (adv, 0f), (adv, size), (0f, size) })
                        _verts.Add(new UIVertex { position = new Vector3(x + dx, y + dy, 0), color = t.color });
                x += adv;
            }
            return true;
        }
        public float GetPreferredWidth(string s, TextGenerationSettings t) => GUIRecord.StripTags(s).Length * Math.Max(1, t.fontSize > 0 ? t.fontSize : 13) * 0.55f;
        public float GetPreferredHeight(string s, TextGenerationSettings t) => GUIRecord.StripTags(s).Split('\n').Length * Math.Max(1, t.fontSize > 0 ? t.fontSize : 13) * 1.2f;
    }

    public class Canvas : Behaviour { public int sortingOrder { get; set; } public RenderMode renderMode { get; set; } public float scaleFactor { get; set; } = 1f; }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
        public Color Evaluate(float t)
        {
            Color c = Color.white; float a = 1f;
            if (colorKeys.Length > 0)
            {
                c = colorKeys[0].color;
                for (int i = 0; i < colorKeys.Length - 1; i++)
                    if (t >= colorKeys[i].time && t <= colorKeys[i + 1].time)
                        c = Color.Lerp(colorKeys[i].color, colorKeys[i + 1].color, Mathf.InverseLerp(colorKeys[i].time, colorKeys[i + 1].time, t));
                if (t > colorKeys[colorKeys.Length - 1].time) c = colorKeys[colorKeys.Length - 1].color;
            }
            if (alphaKeys.Length > 0)
            {
                a = alphaKeys[0].alpha;
                for (int i = 0; i < alphaKeys.Length - 1; i++)
                    if (t >= alphaKeys[i].time && t <= alphaKeys[i + 1].time)
                        a = Mathf.Lerp(alphaKeys[i].alpha, alphaKeys[i + 1].alpha, Mathf.InverseLerp(alphaKeys[i].time, alphaKeys[i + 1].time, t));
                if (t > alphaKeys[alphaKeys.Length - 1].time) a = alphaKeys[alphaKeys.Length - 1].alpha;
            }
            c.a = a;
            return c;
        }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Clear() { }
        public void Emit(int n) { }
    }
    public class Animator : Behaviour { public float speed { get; set; } = 1f; public void Play(string s) { } public void SetFloat(string n, float v) { } public void SetBool(string n, bool v) { } public void SetTrigger(string n) { } }
    /// <summary>
    /// A unit cube at the transform's position in this stub, whatever the collider's size, radius
    /// or mesh, unlike Unity, which gives the world-space box around the actual shape.
    /// </summary>
    public class Collider : Component { public bool enabled { get; set; } = true; public Bounds bounds => new Bounds(transform.position, Vector3.one); }
    public class BoxCollider : Collider { public Vector3 size { get; set; } = Vector3.one; public Vector3 center { get; set; } }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; public Vector3 center { get; set; } }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }
    public struct RaycastHit { public Vector3 point, normal; public float distance; public Collider collider; public Transform transform => collider?.transform; }
    public static class Physics
    {
        /// <summary>No physics world is simulated here: rays hit nothing.</summary>
        public static bool Raycast(Ray r, out RaycastHit hit) { hit = default; return false; }
        public static bool Raycast(Ray r, out RaycastHit hit, float max) { hit = default; return false; }
        public static bool Raycast(Ray r, out RaycastHit hit, float max, int mask) { hit = default; return false; }
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max) { hit = default; return false; }
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool autoSimulation { get; set; } = true;
    }
    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        /// <summary>
        /// Only these built-in names resolve in this stub, and LayerToName knows only 0 and 5;
        /// Unity also resolves TransparentFX and the project's own layers.
        /// </summary>
        public static int NameToLayer(string n) => n == "Default" ? 0 : n == "UI" ? 5 : n == "Ignore Raycast" ? 2 : n == "Water" ? 4 : -1;
        public static string LayerToName(int l) => l == 0 ? "Default" : l == 5 ? "UI" : "";
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | (1 << l));
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum IndexFormat { UInt16, UInt32 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum CullMode { Off, Front, Back }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum BlendOp { Add, Subtract, ReverseSubtract, Min, Max }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum ColorWriteMask { Alpha = 1, Blue = 2, Green = 4, Red = 8, All = 15 }
    public enum BuiltinRenderTextureType { CameraTarget = 2, CurrentActive = 1 }
    public struct RenderTargetIdentifier
    {
        public RenderTargetIdentifier(RenderTexture t) { }
        public RenderTargetIdentifier(BuiltinRenderTextureType t) { }
        public RenderTargetIdentifier(int id) { }
        public static implicit operator RenderTargetIdentifier(RenderTexture t) => new RenderTargetIdentifier(t);
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType t) => new RenderTargetIdentifier(t);
        public static implicit operator RenderTargetIdentifier(int id) => new RenderTargetIdentifier(id);
    }
    /// <summary>Recorded rendering commands: nothing renders here, so executing them does nothing.</summary>
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void ClearRenderTarget(bool depth, bool color, Color c) { }
        public void Blit(RenderTargetIdentifier src, RenderTargetIdentifier dst) { }
        public void Blit(RenderTargetIdentifier src, RenderTargetIdentifier dst, Material m) { }
        public void Blit(Texture src, RenderTargetIdentifier dst, Material m, int pass) { }
        public void DrawMesh(Mesh m, Matrix4x4 mx, Material mat) { }
        public void DrawMesh(Mesh m, Matrix4x4 mx, Material mat, int sub, int pass) { }
        public void DrawMesh(Mesh m, Matrix4x4 mx, Material mat, int sub, int pass, MaterialPropertyBlock p) { }
        public void DrawRenderer(Renderer r, Material m) { }
        public void SetGlobalFloat(int id, float v) { }
        public void SetGlobalVector(int id, Vector4 v) { }
        public void SetGlobalMatrix(int id, Matrix4x4 v) { }
        public void SetGlobalTexture(int id, RenderTargetIdentifier t) { }
        public void GetTemporaryRT(int id, int w, int h) { }
        public void GetTemporaryRT(int id, int w, int h, int d, FilterMode f, RenderTextureFormat fmt) { }
        public void ReleaseTemporaryRT(int id) { }
        public void SetViewProjectionMatrices(Matrix4x4 v, Matrix4x4 p) { }
    }
    public readonly struct LocalKeyword
    {
        public readonly string name;
        public LocalKeyword(Shader s, string n) { name = n; }
        /// <summary>
        /// True for any non-null name in this stub, unlike Unity, which is valid only when the
        /// shader declares the keyword.
        /// </summary>
        public bool isValid => name != null;
    }
    public abstract class RenderPipelineAsset : ScriptableObject { }
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? defaultRenderPipeline;
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset renderPipelineAsset { get => defaultRenderPipeline; set => defaultRenderPipeline = value; }
        public static bool useScriptableRenderPipelineBatching { get; set; }
    }
    public struct AsyncGPUReadbackRequest
    {
        internal byte[] _data; internal int _w, _h;
        public bool done => true;
        public bool hasError => _data == null;
        public int width => _w;
        public int height => _h;
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct => new Unity.Collections.NativeArray<T>(_data ?? new byte[0]);
        public void WaitForCompletion() { }
        public void Update() { }
    }
    /// <summary>GPU read-back: there is no GPU; a render texture reads back as what was cleared into it.</summary>
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mip = 0, Action<AsyncGPUReadbackRequest> cb = null) => Request(src, mip, TextureFormat.RGBA32, cb);
        public static AsyncGPUReadbackRequest Request(Texture src, int mip, TextureFormat fmt, Action<AsyncGPUReadbackRequest> cb = null)
        {
            var c = (Color32)(src is RenderTexture rt ? rt.Fill : Color.black);
            var d = new byte[Math.Max(1, src.width) * Math.Max(1, src.height) * 4];
            for (int i = 0; i < d.Length; i += 4) { d[i] = c.r; d[i + 1] = c.g; d[i + 2] = c.b; d[i + 3] = c.a; }
            var r = new AsyncGPUReadbackRequest { _data = d, _w = src.width, _h = src.height };
            // The callback runs before Request returns in this stub, and fmt does not change the
            // four-bytes-per-pixel data; in Unity, completion and the callback come later in the
            // frame.
            cb?.Invoke(r);
            return r;
        }
        public static void WaitAllRequests() { }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, B10G11R11_UFloatPack32 = 74, D24_UNorm_S8_UInt = 94, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, R16G16B16A16_SFloat = 48, R32G32B32A32_SFloat = 52, B8G8R8A8_SRGB = 59, B8G8R8A8_UNorm = 58, D32_SFloat = 92, R8_UNorm = 5 }
    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1, Crunch = 64 }
    [Flags] public enum FormatUsage { Sample = 0, Linear = 1, Sparse = 2, Render = 4, Blend = 8, GetPixels = 16, SetPixels = 32, SetPixels32 = 64, ReadPixels = 128, LoadStore = 256, MSAA2x = 512, MSAA4x = 1024, MSAA8x = 2048 }
    [Flags] public enum GraphicsFormatUsage { None = 0, Sample = 1, Linear = 2, Sparse = 4, Render = 16, Blend = 32, GetPixels = 64, SetPixels = 128, SetPixels32 = 256, ReadPixels = 512, LoadStore = 1024, MSAA2x = 2048, MSAA4x = 4096, MSAA8x = 8192 }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public struct NativeArray<T> : IDisposable, System.Collections.Generic.IEnumerable<T> where T : struct
    {
        readonly T[] _a;
        public NativeArray(int length, Allocator a) { _a = new T[length]; }
        public NativeArray(T[] src, Allocator a) { _a = (T[])src.Clone(); }
        internal NativeArray(byte[] bytes)
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf<T>();
            _a = new T[bytes.Length / size];
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(bytes).CopyTo(_a);
        }
        public int Length => _a?.Length ?? 0;
        public bool IsCreated => _a != null;
        public T this[int i] { get => _a[i]; set => _a[i] = value; }
        public T[] ToArray() => (T[])_a.Clone();
        public void CopyTo(T[] dst) => _a.CopyTo(dst, 0);
        public void CopyFrom(T[] src) => src.CopyTo(_a, 0);
        /// <summary>
        /// Does nothing in this stub, so the array stays usable, unlike Unity, where disposing
        /// frees the memory and later access throws.
        /// </summary>
        public void Dispose() { }
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => ((System.Collections.Generic.IEnumerable<T>)_a).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _a.GetEnumerator();
    }
}

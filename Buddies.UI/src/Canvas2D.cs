/*
 * Draws 2D vector shapes, images and text into an off-screen RenderTexture and later shows that
 * texture inside IMGUI. Drawing happens between Begin, which binds the texture and sets a pixel
 * matrix in virtual units with y pointing down, and End, which flushes and restores the previous
 * target. Shape methods append coloured vertices to one shared buffer; the buffer is drawn as a
 * single mesh whenever the blend mode changes, the buffer nears capacity, an image or FillText
 * call needs the earlier geometry underneath it, or End is called. Text queued with Text is not
 * drawn into the texture; Present draws it over the presented image with IMGUI labels during a
 * repaint event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.UI
{
    /// <summary>2D-grafični stroj — Canvas2D API nad RenderTexture.</summary>
    public sealed class Canvas2D
    {
        /// <summary>
        /// Shared by every instance and created on first use of Mat; it stays null if the shader
        /// resource cannot be loaded, and then every drawing entry point returns early.
        /// </summary>
        static Material _mat;
        static GUIStyle _style;
        /// <summary>
        /// Identity index list (0, 1, 2, …) shared by all instances, so each group of three
        /// buffered vertices forms one triangle.
        /// </summary>
        static int[] _idx;
        /// <summary>
        /// Vertex capacity of the batch buffer; Tri flushes once more than CAP − 400 vertices are
        /// pending.
        /// </summary>
        const int CAP = 60000;
        /// <summary>
        /// Parallel to _col: slot i holds the position and colour of buffered vertex i, and _nv
        /// counts the slots in use.
        /// </summary>
        readonly Vector3[] _v = new Vector3[CAP];
        readonly Color[] _col = new Color[CAP];
        int _nv;
        /// <summary>
        /// Colour stamped on each vertex appended by V; set through C, which has already multiplied
        /// in Alpha.
        /// </summary>
        Color _cur;
        Mesh _mesh; RenderTexture _rt;
        /// <summary>
        /// _sx and _sy are pixels per virtual unit, set in Begin, for example 800 px over W = 400
        /// gives _sx = 2.
        /// </summary>
        float _w, _h, _sx, _sy;
        /// <summary>
        /// Multiplies the alpha of every later shape, image and queued text; Begin resets it to 1.
        /// </summary>
        public float Alpha = 1f;
        /// <summary>
        /// Used only when the RenderTexture is created, so a change takes effect only when the
        /// pixel size changes.
        /// </summary>
        public int Msaa = 4;
        Blend _blend;
        /// <summary>
        /// Text request in virtual canvas units, stored until Present draws it.
        /// </summary>
        struct TextOp { public float X, Y, Size; public string S; public Color C; public TextAnchor A; }
        /// <summary>
        /// Reused from frame to frame: only the first _nText entries are current, and older entries
        /// are overwritten instead of removed.
        /// </summary>
        readonly List<TextOp> _text = new List<TextOp>(64);
        bool _open, _batch;
        int _nText;
        /// <summary>
        /// Render target that was active before Begin, restored by End.
        /// </summary>
        RenderTexture _prevRt;

        /// <summary>Če je nastavljeno, RT in mesh dobita HideFlags.DontSave.</summary>
        public bool Keep;
        public float W => _w;
        public float H => _h;
        public RenderTexture Texture => _rt;
        static Material Mat
        {
            get
            {
                // Loaded once; if the load fails, _mat stays null and the load is tried again on
                // the next access.
                if (_mat == null)
                {
                    var sh = Resources.Load<Shader>("Canvas2D");
                    if (sh != null) _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
                }
                return _mat;
            }
        }

        /// <summary>
        /// Starts a frame: W×H is the virtual coordinate space, pxW×pxH the texture resolution.
        /// Returns false without binding anything when the material is missing, in which case End
        /// returns at once because _open stays false.
        /// </summary>
        public bool Begin(float W, float H, int pxW, int pxH, Color clear)
        {
            if (Mat == null) return false;
            // Keeps the texture between 8 and 2048 pixels per side, so a request of 4000×10
            // becomes 2048×10.
            pxW = Mathf.Clamp(pxW, 8, 2048); pxH = Mathf.Clamp(pxH, 8, 2048);
            // The texture is recreated only when its pixel size changes, so per-frame calls with
            // the same size reuse it.
            if (_rt == null || _rt.width != pxW || _rt.height != pxH)
            {
                if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); }
                _rt = new RenderTexture(pxW, pxH, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                { antiAliasing = Msaa };
                _rt.name = "canvas2d";
                _rt.filterMode = FilterMode.Bilinear; _rt.wrapMode = TextureWrapMode.Clamp;
                _rt.Create();
                if (Keep) _rt.hideFlags = HideFlags.DontSave;
            }
            // The scale can be non-uniform: W=400, H=300 at 800×300 px gives _sx = 2 and _sy = 1.
            _w = W; _h = H; _sx = pxW / W; _sy = pxH / H;
            // Clears last frame's text queue, so text shown by Present is what was queued since
            // this Begin.
            _nText = 0; Alpha = 1f;
            _prevRt = RenderTexture.active; RenderTexture.active = _rt;
            // LoadPixelMatrix with bottom = H and top = 0 makes virtual (0,0) the top-left corner,
            // with y growing downward.
            GL.PushMatrix(); GL.LoadPixelMatrix(0, W, H, 0);
            // Clears colour only; the texture is created without a depth buffer.
            GL.Clear(false, true, clear);
            _open = true; _batch = false; _blend = Blend.Over; _nv = 0;
            return true;
        }

        /// <summary>
        /// Flushes pending geometry before popping the matrix, because Flush draws with the current
        /// matrix and target.
        /// </summary>
        public void End()
        {
            if (!_open) return;
            Flush();
            GL.PopMatrix();
            RenderTexture.active = _prevRt;
            _open = false;
        }

        /// <summary>
        /// Uses the whole screen as the clip rectangle.
        /// </summary>
        public void Present(Rect screen, float alpha = 1f) => Present(screen, new Rect(0, 0, Screen.width, Screen.height), alpha);

        /// <summary>
        /// Shows the canvas texture in GUI rect screen, cut to clip, then draws the queued text on
        /// top at screen resolution.
        /// </summary>
        public void Present(Rect screen, Rect clip, float alpha = 1f)
        {
            if (_rt == null) return;
            // draw only during a GUI repaint
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            // Pass 2 of the shared material is used to present the texture.
            var m = Mat;
            if (m == null) return;
            // clip to the given rect
            float x0 = Mathf.Max(screen.x, clip.x), y0 = Mathf.Max(screen.y, clip.y),
                  x1 = Mathf.Min(screen.xMax, clip.xMax), y1 = Mathf.Min(screen.yMax, clip.yMax);
            // Nothing is drawn when screen and clip do not overlap.
            if (x1 <= x0 || y1 <= y0) return;
            var r = new Rect(x0, y0, x1 - x0, y1 - y0);
            // UVs are flipped because texture v runs bottom-up while GUI y runs down: screen
            // (0,0,200,100) clipped to y 50..100 gives v0 = 0 and v1c = 0.5, the lower half of the
            // texture.
            float u0 = (x0 - screen.x) / screen.width, u1 = (x1 - screen.x) / screen.width,
                  v1c = 1 - (y0 - screen.y) / screen.height, v0 = 1 - (y1 - screen.y) / screen.height;
            Graphics.DrawTexture(r, _rt, new Rect(u0, v0, u1 - u0, v1c - v0), 0, 0, 0, 0,
                new Color(1f, 1f, 1f, alpha), m, 2);
            // tekst se riše z IMGUI pri ločljivosti ekrana
            float sx = screen.width / Mathf.Max(1f, _w), sy = screen.height / Mathf.Max(1f, _h);
            for (int i = 0; i < _nText; i++)
            {
                var t = _text[i];
                // Created lazily from UIKit.Small and shared by all instances; colour, size and
                // alignment are overwritten for each label.
                if (_style == null)
                    _style = new GUIStyle(UIKit.Small) { wordWrap = false, clipping = TextClipping.Overflow, richText = false };
                _style.normal.textColor = new Color(t.C.r, t.C.g, t.C.b, t.C.a * alpha);
                // Font size follows the vertical scale with a floor of 8 px: size 10 at sy = 0.5
                // gives 5, raised to 8.
                int fs = Mathf.Max(8, Mathf.RoundToInt(t.Size * sy));
                _style.fontSize = fs;
                _style.alignment = t.A;
                float px = screen.x + t.X * sx, py = screen.y + t.Y * sy;
                // A fixed 600 px wide box, 1.4 × font size tall, positioned so that the anchor
                // point lands on (px, py).
                float bw = 600f, bh = fs * 1.4f;
                // Skips labels whose anchor lies outside the visible rect vertically, or more than
                // 40 px outside it horizontally.
                if (py < r.y || py > r.yMax || px < r.x - 40 || px > r.xMax + 40) continue;
                // Any anchor not listed, such as UpperLeft, falls through to a box starting at the
                // anchor point.
                Rect rr = t.A == TextAnchor.MiddleCenter ? new Rect(px - bw / 2, py - bh / 2, bw, bh)
                    : t.A == TextAnchor.UpperCenter ? new Rect(px - bw / 2, py, bw, bh)
                    : t.A == TextAnchor.LowerCenter ? new Rect(px - bw / 2, py - bh, bw, bh)
                    : t.A == TextAnchor.UpperRight ? new Rect(px - bw, py, bw, bh)
                    : t.A == TextAnchor.MiddleRight ? new Rect(px - bw, py - bh / 2, bw, bh)
                    : t.A == TextAnchor.LowerRight ? new Rect(px - bw, py - bh, bw, bh)
                    : t.A == TextAnchor.MiddleLeft ? new Rect(px, py - bh / 2, bw, bh)
                    : t.A == TextAnchor.LowerLeft ? new Rect(px, py - bh, bw, bh)
                    : new Rect(px, py, bw, bh);
                UIKit.Label(rr, t.S, _style);
            }
        }

        /// <summary>
        /// Frees only this instance's texture and batch mesh; the static material, index list and
        /// text mesh stay alive.
        /// </summary>
        public void Release()
        {
            if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); _rt = null; }
            if (_mesh != null) { UnityEngine.Object.Destroy(_mesh); _mesh = null; }
        }

        /// <summary>Izprazni ciljni RT in vanj prenese teksturo s shader passom 2.</summary>
        public static void DecodeInto(Texture raw, RenderTexture dst)
        {
            // Clears dst to transparent and restores the previous active target before blitting
            // raw into dst through pass 2.
            var m = Mat;
            if (m == null || raw == null || dst == null) return;
            var prev = RenderTexture.active;
            RenderTexture.active = dst;
            GL.Clear(false, true, new Color(0, 0, 0, 0));
            RenderTexture.active = prev;
            Graphics.Blit(raw, dst, m, 2);
        }

        /// <summary>Direct present for a pre-decoded linear texture (no canvas target).</summary>
        public static void PresentTexture(Texture raw, Rect screen, Rect clip, float alpha = 1f)
        {
            // Same clipping and UV flip as Present, but for any texture and with no queued text.
            if (raw == null || Event.current == null || Event.current.type != EventType.Repaint) return;
            var m = Mat;
            if (m == null) return;
            float x0 = Mathf.Max(screen.x, clip.x), y0 = Mathf.Max(screen.y, clip.y),
                  x1 = Mathf.Min(screen.xMax, clip.xMax), y1 = Mathf.Min(screen.yMax, clip.yMax);
            if (x1 <= x0 || y1 <= y0) return;
            float u0 = (x0 - screen.x) / screen.width, u1 = (x1 - screen.x) / screen.width,
                  v1c = 1 - (y0 - screen.y) / screen.height, v0 = 1 - (y1 - screen.y) / screen.height;
            Graphics.DrawTexture(new Rect(x0, y0, x1 - x0, y1 - y0), raw, new Rect(u0, v0, u1 - u0, v1c - v0),
                0, 0, 0, 0, new Color(1f, 1f, 1f, alpha), m, 2);
        }
        /// <summary>Način mešanja; vrednost je indeks shader passa.</summary>
        public enum Blend { Over = 0, Lighter = 1 }

        public float PxPerUnitX => _sx;
        public float PxPerUnitY => _sy;

        // === batchani vektorski tesselator ===
        public void SetBlend(Blend b)
        {
            // Geometry already buffered must be drawn with the old blend mode, so a change forces
            // a Flush first.
            if (b == _blend) return;
            Flush();
            _blend = b;
        }

        /// <summary>
        /// Called by each primitive before it appends vertices. The 400-vertex headroom covers the
        /// largest single emission between calls, a 64-segment fan of 192 vertices.
        /// </summary>
        void Tri()
        {
            if (_nv > CAP - 400) Flush();
            _batch = true;
        }

        /// <summary>
        /// Draws every buffered vertex as one immediate mesh with the current blend pass, then
        /// empties the buffer.
        /// </summary>
        void Flush()
        {
            if (_nv == 0) { _batch = false; return; }
            if (_mesh == null)
            {
                _mesh = new Mesh { name = "canvas2d-batch" };
                _mesh.MarkDynamic();
                _mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                if (Keep) _mesh.hideFlags = HideFlags.DontSave;
            }
            if (_idx == null)
            {
                _idx = new int[CAP];
                for (int i = 0; i < CAP; i++) _idx[i] = i;
            }
            // Drops a trailing incomplete triangle, for example 3001 vertices become 3000.
            int n = _nv - _nv % 3;
            _mesh.Clear(true);
            _mesh.SetVertices(_v, 0, n);
            _mesh.SetColors(_col, 0, n);
            // Uses the shared identity indices, so vertex order alone defines the triangles.
            _mesh.SetIndices(_idx, 0, n, MeshTopology.Triangles, 0, false, 0);
            // Fixed large bounds rather than bounds computed from the vertices.
            _mesh.bounds = new Bounds(Vector3.zero, new Vector3(1e6f, 1e6f, 10f));
            // Blend values are pass indices: Over uses pass 0 and Lighter uses pass 1.
            Mat.SetPass((int)_blend);
            Graphics.DrawMeshNow(_mesh, Matrix4x4.identity);
            _nv = 0;
            _batch = false;
        }

        /// <summary>
        /// Sets the colour for the next vertices, applying the canvas Alpha.
        /// </summary>
        void C(Color c) { _cur = new Color(c.r, c.g, c.b, c.a * Alpha); }

        /// <summary>
        /// Appends one vertex with the current colour; bounds are not checked here and rely on Tri
        /// flushing early.
        /// </summary>
        void V(float x, float y)
        {
            _v[_nv] = new Vector3(x, y, 0f);
            _col[_nv] = _cur;
            _nv++;
        }

        /// <summary>HSL (h v stopinjah, s in l v odstotkih) v barvo.</summary>
        public static Color Hsla(float h, float s, float l, float a = 1f)
        {
            // Wraps any angle into [0,1): h = −30 gives (−30 + 360) % 360 = 330, then 330/360.
            h = (h % 360f + 360f) % 360f / 360f;
            s = Mathf.Clamp01(s / 100f);
            l = Mathf.Clamp01(l / 100f);
            // Standard HSL-to-RGB: Hsla(0, 100, 50) gives q = 1 and p = 0, so R = 1, G = 0, B = 0
            // (pure red).
            float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
            float p = 2f * l - q;
            return new Color(Hue(p, q, h + 1f / 3f), Hue(p, q, h), Hue(p, q, h - 1f / 3f), Mathf.Clamp01(a));
        }

        /// <summary>
        /// Returns one RGB channel for hue offset t, after wrapping t into [0,1].
        /// </summary>
        static float Hue(float p, float q, float t)
        {
            if (t < 0f) t++;
            if (t > 1f) t--;
            if (t < 1f / 6f) return p + (q - p) * 6f * t;
            if (t < 0.5f) return q;
            if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6f;
            return p;
        }

        /// <summary>Barva iz komponent 0–255 in alfe 0–1.</summary>
        public static Color Rgba(float r, float g, float b, float a)
            => new Color(r / 255f, g / 255f, b / 255f, Mathf.Clamp01(a));

        /// <summary>
        /// Segment count grows with the on-screen radius: r = 10 at 2 px per unit gives ceil(18) +
        /// 6 = 24; small or large radii are held to 8..64.
        /// </summary>
        int Seg(float r) => Mathf.Clamp(Mathf.CeilToInt(r * Mathf.Max(_sx, _sy) * 0.9f) + 6, 8, 64);

        /// <summary>
        /// Triangle fan: each segment emits the centre, the previous rim point and the next rim
        /// point, starting at angle 0.
        /// </summary>
        public void FillCircle(float x, float y, float r, Color c)
        {
            if (r <= 0 || c.a <= 0) return;
            Tri();
            int seg = Seg(r);
            float a0 = 1f, b0 = 0f;
            for (int i = 1; i <= seg; i++)
            {
                float a = i * Mathf.PI * 2 / seg;
                float cx = Mathf.Cos(a), cy = Mathf.Sin(a);
                C(c); V(x, y); V(x + a0 * r, y + b0 * r); V(x + cx * r, y + cy * r);
                a0 = cx; b0 = cy;
            }
        }

        /// <summary>
        /// Same fan as FillCircle with separate x and y radii; the segment count follows the larger
        /// radius.
        /// </summary>
        public void FillEllipse(float x, float y, float rx, float ry, Color c)
        {
            if (rx <= 0 || ry <= 0 || c.a <= 0) return;
            Tri();
            int seg = Seg(Mathf.Max(rx, ry));
            float a0 = 1f, b0 = 0f;
            for (int i = 1; i <= seg; i++)
            {
                float a = i * Mathf.PI * 2 / seg;
                float cx = Mathf.Cos(a), cy = Mathf.Sin(a);
                C(c); V(x, y); V(x + a0 * rx, y + b0 * ry); V(x + cx * rx, y + cy * ry);
                a0 = cx; b0 = cy;
            }
        }

        /// <summary>Delni obroč; dash&gt;0 → črtkan.</summary>
        public void StrokeEllipseArc(float x, float y, float rx, float ry, float a0, float a1, Color c, float w,
            float dashOn = 0, float dashOff = 0)
        {
            // The segment count is Seg scaled by the arc fraction plus 2, with a minimum of 8; a
            // quarter arc with Seg = 24 gives ceil(6) + 2 = 8.
            if (rx <= 0 || ry <= 0 || c.a <= 0 || w <= 0) return;
            int segs = Mathf.Max(8, Mathf.CeilToInt(Seg(Mathf.Max(rx, ry)) * Mathf.Abs(a1 - a0) / (Mathf.PI * 2)) + 2);
            float px = x + Mathf.Cos(a0) * rx, py = y + Mathf.Sin(a0) * ry; float run = 0f; bool on = true;
            for (int i = 1; i <= segs; i++)
            {
                float a = Mathf.Lerp(a0, a1, (float)i / segs);
                float cx = x + Mathf.Cos(a) * rx, cy = y + Mathf.Sin(a) * ry;
                // Without a dash pattern, each chord becomes one thick Line.
                if (dashOn <= 0) Line(px, py, cx, cy, c, w);
                else
                {
                    // run holds progress inside the current dash or gap and carries over between
                    // chords, so the pattern continues along the whole arc.
                    float d = Mathf.Sqrt((cx - px) * (cx - px) + (cy - py) * (cy - py)), t = 0f;
                    while (t < d)
                    {
                        // Takes the shorter of what remains of the current phase and what remains
                        // of the chord.
                        float take = Mathf.Min((on ? dashOn : dashOff) - run, d - t);
                        if (on) { float u = t / d, v = (t + take) / d; Line(Mathf.Lerp(px, cx, u), Mathf.Lerp(py, cy, u), Mathf.Lerp(px, cx, v), Mathf.Lerp(py, cy, v), c, w); }
                        t += take; run += take;
                        // A small tolerance lets a phase end despite float rounding; run then
                        // restarts and on flips.
                        if (run >= (on ? dashOn : dashOff) - 1e-4f) { run = 0; on = !on; }
                    }
                }
                px = cx; py = cy;
            }
        }

        /// <summary>
        /// Full circle outline, optionally dashed.
        /// </summary>
        public void StrokeCircle(float x, float y, float r, Color c, float w, float dashOn = 0f, float dashOff = 0f)
            => StrokeEllipseArc(x, y, r, r, 0f, Mathf.PI * 2f, c, w, dashOn, dashOff);

        public void StrokeEllipse(float x, float y, float rx, float ry, Color c, float w)
            => StrokeEllipseArc(x, y, rx, ry, 0f, Mathf.PI * 2f, c, w);
        public void StrokeArc(float x, float y, float r, float a0, float a1, Color c, float w)
            => StrokeEllipseArc(x, y, r, r, a0, a1, c, w);

        /// <summary>Debeli segment: 2 trikotnika.</summary>
        public void Line(float x0, float y0, float x1, float y1, Color c, float w, bool joint = false)
        {
            // Emits a rectangle of width w as two triangles; segments shorter than 1e-5 are
            // skipped.
            if (c.a <= 0 || w <= 0) return;
            float dx = x1 - x0, dy = y1 - y0, l = Mathf.Sqrt(dx * dx + dy * dy);
            if (l < 1e-5f) return;
            // Half-width normal: from (0,0) to (10,0) with w = 2 gives nx = 0, ny = 1, so the
            // edges lie at y = ±1.
            float nx = -dy / l * w * 0.5f, ny = dx / l * w * 0.5f;
            // With joint, both ends extend by w/4 along the line (0.5 in the example above) so
            // that joined segments overlap at corners.
            float ex = joint ? dx / l * w * 0.25f : 0f, ey = joint ? dy / l * w * 0.25f : 0f;
            Tri(); C(c);
            V(x0 + nx - ex, y0 + ny - ey); V(x1 + nx + ex, y1 + ny + ey); V(x1 - nx + ex, y1 - ny + ey);
            V(x0 + nx - ex, y0 + ny - ey); V(x1 - nx + ex, y1 - ny + ey); V(x0 - nx - ex, y0 - ny - ey);
        }

        /// <summary>Debeli segment z barvnim prelivom od c0 na začetku do c1 na koncu.</summary>
        public void GradientLine(float x0, float y0, float x1, float y1, Color c0, Color c1, float w)
        {
            // Colours are given per vertex, so the colour is interpolated from c0 to c1 along the
            // segment.
            float dx = x1 - x0, dy = y1 - y0, l = Mathf.Sqrt(dx * dx + dy * dy);
            if (l < 1e-5f || w <= 0) return;
            float nx = -dy / l * w * 0.5f, ny = dx / l * w * 0.5f;
            Tri();
            C(c0); V(x0 + nx, y0 + ny); C(c1); V(x1 + nx, y1 + ny); C(c1); V(x1 - nx, y1 - ny);
            C(c0); V(x0 + nx, y0 + ny); C(c1); V(x1 - nx, y1 - ny); C(c0); V(x0 - nx, y0 - ny);
            // A disc of diameter w in c1 at the end fills the gap at the join with the next
            // segment.
            FillCircle(x1, y1, w * 0.5f, c1); // zaobljen spoj segmentov
        }

        /// <summary>Radialni gradient elipse (center→edge: inner→outer).</summary>
        public void RadialFillEllipse(float x, float y, float rx, float ry, Color inner, Color outer)
        {
            // Fan with the inner colour at the centre and the outer colour on the rim;
            // interpolation produces the radial gradient. Unlike the solid fills, zero alpha is
            // not skipped.
            if (rx <= 0 || ry <= 0) return;
            Tri();
            int seg = Seg(Mathf.Max(rx, ry));
            float px = 1f, py = 0f;
            for (int i = 1; i <= seg; i++)
            {
                float ang = i * Mathf.PI * 2 / seg;
                float cx = Mathf.Cos(ang), cy = Mathf.Sin(ang);
                C(inner); V(x, y);
                C(outer); V(x + px * rx, y + py * ry);
                C(outer); V(x + cx * rx, y + cy * ry);
                px = cx; py = cy;
            }
        }

        /// <summary>Kvadratni Bézier lok.</summary>
        public void Quad(float x0, float y0, float cx, float cy, float x1, float y1, Color c, float w)
        {
            // Chord count follows the control polygon length in pixels / 6, held to 6..40: 50
            // units at 2 px per unit gives 100/6 → 17.
            if (c.a <= 0 || w <= 0) return;
            int segs = Mathf.Clamp(Mathf.CeilToInt((
                Mathf.Abs(cx - x0) + Mathf.Abs(cy - y0) + Mathf.Abs(x1 - cx) + Mathf.Abs(y1 - cy)) * Mathf.Max(_sx, _sy) / 6f), 6, 40);
            float px = x0, py = y0;
            for (int i = 1; i <= segs; i++)
            {
                float t = (float)i / segs, u = 1 - t;
                // Standard quadratic Bézier point at t, with each chord drawn as a Line.
                float x = u * u * x0 + 2 * u * t * cx + t * t * x1, y = u * u * y0 + 2 * u * t * cy + t * t * y1;
                Line(px, py, x, y, c, w); px = x; py = y;
            }
        }


        /// <summary>
        /// Two triangles, both starting at the top-left corner.
        /// </summary>
        public void FillRect(float x, float y, float w, float h, Color c)
        {
            if (w <= 0 || h <= 0 || c.a <= 0) return;
            Tri(); C(c);
            V(x, y); V(x + w, y); V(x + w, y + h); V(x, y); V(x + w, y + h); V(x, y + h);
        }

        /// <summary>Vertikalni gradient.</summary>
        public void FillRectV(float x, float y, float w, float h, Color top, Color bottom)
        {
            // Top edge vertices take the top colour and bottom edge vertices the bottom colour.
            if (w <= 0 || h <= 0) return;
            Tri();
            C(top); V(x, y); C(top); V(x + w, y); C(bottom); V(x + w, y + h);
            C(top); V(x, y); C(bottom); V(x + w, y + h); C(bottom); V(x, y + h);
        }

        /// <summary>Vertikalni pas: edge–mid–edge.</summary>
        public void FillBandV(float x, float y, float w, float h, Color edge, Color mid)
        {
            // Two half-height gradients that meet in the mid colour at the vertical centre.
            FillRectV(x, y, w, h * 0.5f, edge, mid);
            FillRectV(x, y + h * 0.5f, w, h * 0.5f, mid, edge);
        }

        /// <summary>
        /// Circular form of RadialFillEllipse, using the same fan and colour layout.
        /// </summary>
        public void RadialFill(float x, float y, float r, Color inner, Color outer)
        {
            if (r <= 0) return;
            Tri();
            int seg = Seg(r);
            float px = 1f, py = 0f;
            for (int i = 1; i <= seg; i++)
            {
                float ang = i * Mathf.PI * 2 / seg;
                float cx = Mathf.Cos(ang), cy = Mathf.Sin(ang);
                C(inner); V(x, y);
                C(outer); V(x + px * r, y + py * r);
                C(outer); V(x + cx * r, y + cy * r);
                px = cx; py = cy;
            }
        }

        /// <summary>
        /// r is capped at half the shorter side; the shape is one full-height centre column, two
        /// side strips and four quarter-circle sectors.
        /// </summary>
        public void FillRoundRect(float x, float y, float w, float h, float r, Color c)
        {
            if (w <= 0 || h <= 0 || c.a <= 0) return;
            r = Mathf.Min(r, Mathf.Min(w, h) * 0.5f);
            FillRect(x + r, y, w - 2 * r, h, c);
            FillRect(x, y + r, r, h - 2 * r, c);
            FillRect(x + w - r, y + r, r, h - 2 * r, c);
            // Angles are in the y-down canvas space, so π to 1.5π is the top-left corner.
            FillSector(x + r, y + r, r, Mathf.PI, Mathf.PI * 1.5f, c);
            FillSector(x + w - r, y + r, r, Mathf.PI * 1.5f, Mathf.PI * 2f, c);
            FillSector(x + w - r, y + h - r, r, 0, Mathf.PI * 0.5f, c);
            FillSector(x + r, y + h - r, r, Mathf.PI * 0.5f, Mathf.PI, c);
        }

        /// <summary>Rounded rect z vertikalnim gradientom (top→bottom).</summary>
        public void FillRoundRectV(float x, float y, float w, float h, float r, Color top, Color bottom)
        {
            // Colour of the vertical gradient at height yy, so that side strips and corners match
            // the main column.
            Color At(float yy) => Color.Lerp(top, bottom, Mathf.Clamp01((yy - y) / h));
            if (w <= 0 || h <= 0) return;
            r = Mathf.Min(r, Mathf.Min(w, h) * 0.5f);
            FillRectV(x + r, y, w - 2 * r, h, top, bottom);
            FillRectV(x, y + r, r, h - 2 * r, At(y + r), At(y + h - r));
            FillRectV(x + w - r, y + r, r, h - 2 * r, At(y + r), At(y + h - r));
            // Each corner sector is a single colour sampled at the middle of its corner band.
            FillSector(x + r, y + r, r, Mathf.PI, Mathf.PI * 1.5f, At(y + r * 0.5f));
            FillSector(x + w - r, y + r, r, Mathf.PI * 1.5f, Mathf.PI * 2f, At(y + r * 0.5f));
            FillSector(x + w - r, y + h - r, r, 0, Mathf.PI * 0.5f, At(y + h - r * 0.5f));
            FillSector(x + r, y + h - r, r, Mathf.PI * 0.5f, Mathf.PI, At(y + h - r * 0.5f));
        }

        /// <summary>Stroked rounded rect (rob segmentov + kotički-loki).</summary>
        public void StrokeRoundRect(float x, float y, float w, float h, float r, Color c, float lw)
        {
            // Four straight edges between the corner arcs, then four quarter arcs with the same
            // angles as the filled version.
            if (w <= 0 || h <= 0 || c.a <= 0) return;
            r = Mathf.Min(r, Mathf.Min(w, h) * 0.5f);
            Line(x + r, y, x + w - r, y, c, lw);
            Line(x + w, y + r, x + w, y + h - r, c, lw);
            Line(x + w - r, y + h, x + r, y + h, c, lw);
            Line(x, y + h - r, x, y + r, c, lw);
            StrokeArc(x + r, y + r, r, Mathf.PI, Mathf.PI * 1.5f, c, lw);
            StrokeArc(x + w - r, y + r, r, Mathf.PI * 1.5f, Mathf.PI * 2f, c, lw);
            StrokeArc(x + w - r, y + h - r, r, 0, Mathf.PI * 0.5f, c, lw);
            StrokeArc(x + r, y + h - r, r, Mathf.PI * 0.5f, Mathf.PI, c, lw);
        }

        /// <summary>
        /// Uses a quarter of a full circle's segment count (minimum 3), suited to the quarter
        /// corners of rounded rects.
        /// </summary>
        void FillSector(float x, float y, float r, float a0, float a1, Color c)
        {
            if (r <= 0) return;
            Tri();
            int seg = Mathf.Max(3, Seg(r) / 4);
            float px = x + Mathf.Cos(a0) * r, py = y + Mathf.Sin(a0) * r;
            for (int i = 1; i <= seg; i++)
            {
                float a = Mathf.Lerp(a0, a1, (float)i / seg);
                float cx = x + Mathf.Cos(a) * r, cy = y + Mathf.Sin(a) * r;
                C(c); V(x, y); V(px, py); V(cx, cy);
                px = cx; py = cy;
            }
        }

        /// <summary>Trikotniška pahljača poligona; nekonveksnega ne razreže pravilno.</summary>
        public void FillPoly(Vector2[] pts, int n, Color c)
        {
            // Fan from pts[0]; only the first n points are used, and Tri runs before each triangle
            // so large polygons can flush midway.
            if (n < 3 || c.a <= 0) return;
            Tri(); C(c);
            for (int i = 1; i < n - 1; i++) { Tri(); V(pts[0].x, pts[0].y); V(pts[i].x, pts[i].y); V(pts[i + 1].x, pts[i + 1].y); }
        }

        /// <summary>
        /// Segments use joint extension to close corner gaps; the closing edge is added only for
        /// more than two points.
        /// </summary>
        public void StrokePoly(Vector2[] pts, int n, Color c, float w, bool close = true)
        {
            for (int i = 0; i < n - 1; i++) Line(pts[i].x, pts[i].y, pts[i + 1].x, pts[i + 1].y, c, w, true);
            if (close && n > 2) Line(pts[n - 1].x, pts[n - 1].y, pts[0].x, pts[0].y, c, w, true);
        }

        /// <summary>Kotni oklepaji ob robovih platna.</summary>
        public void Brackets(float m, float t, Color c, float w)
        {
            // m is the inset from each canvas edge and t the arm length; each corner gets two
            // joined segments forming an L.
            float W = _w, H = _h;
            Line(m, m + t, m, m, c, w, true); Line(m, m, m + t, m, c, w, true);             //tl
            Line(W - m - t, m, W - m, m, c, w, true); Line(W - m, m, W - m, m + t, c, w, true); //tr
            Line(W - m, H - m - t, W - m, H - m, c, w, true); Line(W - m, H - m, W - m - t, H - m, c, w, true); //br
            Line(m + t, H - m, m, H - m, c, w, true); Line(m, H - m, m, H - m - t, c, w, true); //bl
        }

        /// <summary>Tekst v virtualnih enotah; izriše se ob Present().</summary>
        public void Text(string s, float x, float y, float size, Color c, TextAnchor anchor)
        {
            // Alpha is applied now, so a later change to Alpha does not affect this text.
            if (string.IsNullOrEmpty(s) || c.a <= 0) return;
            var op = new TextOp { X = x, Y = y, Size = size, S = s, C = new Color(c.r, c.g, c.b, c.a * Alpha), A = anchor };
            if (_nText < _text.Count) _text[_nText] = op; else _text.Add(op);
            _nText++;
        }
        /// <summary>
        /// Skipped only when all three corners are fully transparent; colours are interpolated
        /// across the triangle.
        /// </summary>
        public void Triangle(float x0, float y0, Color c0, float x1, float y1, Color c1, float x2, float y2, Color c2)
        {
            if (c0.a <= 0 && c1.a <= 0 && c2.a <= 0) return;
            Tri(); C(c0); V(x0, y0); C(c1); V(x1, y1); C(c2); V(x2, y2);
        }

        /// <summary>
        /// Draws immediately into the canvas and requires an open frame. Earlier buffered shapes
        /// are flushed first so they sit beneath the image.
        /// </summary>
        public void DrawImage(Texture t, float x, float y, float w, float h, Color tint,
            bool srgbAsset = true, bool premultiplied = false, Rect? uv = null, bool alphaOnly = false)
        {
            // `!t` uses the Unity object test, which also treats destroyed textures as missing.
            if (!_open || !t || w <= 0 || h <= 0 || tint.a * Alpha <= 0) return;
            Flush();
            var m = Mat; if (m == null) return;
            // _Encode tells the shader whether the source is an sRGB asset.
            m.SetFloat("_Encode", srgbAsset ? 1f : 0f);
            // Pass choice: 4 when alphaOnly is set, otherwise 5 for premultiplied and 3 for plain
            // images.
            Graphics.DrawTexture(new Rect(x, y, w, h), t, uv ?? new Rect(0, 0, 1, 1), 0, 0, 0, 0,
                new Color(tint.r, tint.g, tint.b, tint.a * Alpha), m, alphaOnly ? 4 : (premultiplied ? 5 : 3));
        }

        /// <summary>9-rez skaliranje: (sl,st,sr,sb) odseki teksture, (dl,dt,dr,db) enako v destinaciji.</summary>
        public void DrawImage9(Texture t, float x, float y, float w, float h,
            float sl, float st, float sr, float sb, float dl, float dt, float dr, float db, Color tint,
            bool skipCenter = false, bool srgbAsset = true, bool alphaOnly = false)
        {
            // Cuts the texture into a 3×3 grid using source pixel insets and places the cells with
            // destination insets, so corners keep their size and edges and centre stretch.
            if (t == null) return;
            float tw = t.width, th = t.height;
            float[] dx = { x, x + dl, x + w - dr, x + w }, dy = { y, y + dt, y + h - db, y + h };
            // sy falls from 1 to 0 because texture v runs bottom-up while dy runs top-down: a 64
            // px tall texture with st = sb = 16 gives sy = {1, 0.75, 0.25, 0}.
            float[] sx = { 0, sl / tw, 1 - sr / tw, 1 }, sy = { 1, 1 - st / th, sb / th, 0 };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    if (skipCenter && i == 1 && j == 1) continue;
                    float w2 = dx[i + 1] - dx[i], h2 = dy[j + 1] - dy[j];
                    // Cells of zero or negative size are skipped, for example side cells when dl +
                    // dr ≥ w.
                    if (w2 <= 0 || h2 <= 0) continue;
                    DrawImage(t, dx[i], dy[j], w2, h2, tint, srgbAsset,
                        uv: new Rect(sx[i], sy[j + 1], sx[i + 1] - sx[i], sy[j] - sy[j + 1]),
                        alphaOnly: alphaOnly);
                }
        }


        /// <summary>
        /// Scratch lists and the text mesh are static, shared by every instance and refilled by
        /// each FillText call.
        /// </summary>
        static readonly List<Vector3> _tv = new List<Vector3>(1024);
        static readonly List<Vector2> _tuv = new List<Vector2>(1024);
        static readonly List<Color> _tc = new List<Color>(1024);
        static readonly List<int> _ti = new List<int>(1536);
        static Mesh _textMesh;
        static TextGenerator _gen;

        /// <summary>
        /// Converts virtual sizes to pixels with _sy, and maxW to pixels with _sx; wrapping is on
        /// only when maxW &gt; 0.
        /// </summary>
        TextGenerationSettings Settings(Font f, float size, Color c, TextAnchor anchor,
            FontStyle style, float maxW, float lineSpacing)
        {
            int px = Mathf.Max(1, Mathf.RoundToInt(size * _sy));
            return new TextGenerationSettings
            {
                font = f, fontSize = px, fontStyle = style, color = c, lineSpacing = lineSpacing,
                richText = true, scaleFactor = 1f, textAnchor = anchor, alignByGeometry = false,
                resizeTextForBestFit = false, updateBounds = true,
                verticalOverflow = VerticalWrapMode.Overflow,
                horizontalOverflow = maxW > 0 ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow,
                generationExtents = new Vector2(maxW > 0 ? maxW * _sx : 0f, 0f),
                generateOutOfBounds = true,
                pivot = new Vector2(AnchorX(anchor), AnchorY(anchor)),
            };
        }
        /// <summary>
        /// Left anchors give 0, right anchors 1 and centred anchors 0.5.
        /// </summary>
        static float AnchorX(TextAnchor a) => a == TextAnchor.LowerLeft || a == TextAnchor.MiddleLeft || a == TextAnchor.UpperLeft
            ? 0f : (a == TextAnchor.LowerRight || a == TextAnchor.MiddleRight || a == TextAnchor.UpperRight ? 1f : 0.5f);
        /// <summary>
        /// Upper anchors give 1, lower anchors 0 and middle anchors 0.5.
        /// </summary>
        static float AnchorY(TextAnchor a) => a == TextAnchor.UpperLeft || a == TextAnchor.UpperCenter || a == TextAnchor.UpperRight
            ? 1f : (a == TextAnchor.LowerLeft || a == TextAnchor.LowerCenter || a == TextAnchor.LowerRight ? 0f : 0.5f);

        /// <summary>Tekst neposredno v platno prek TextGenerator; vrne višino v virtualnih enotah.</summary>
        public float FillText(string s, float x, float y, float size, Color c, TextAnchor anchor,
                              FontStyle style = FontStyle.Normal, float maxW = 0f, float lineSpacing = 1f)
        {
            // Renders text straight into the canvas through the font atlas; returns 0 when nothing
            // is drawn.
            var f = UIKit.Font;
            if (!_open || f == null || string.IsNullOrEmpty(s) || c.a * Alpha <= 0 || size <= 0) return 0f;
            // Flushes so earlier shapes end up under the text.
            Flush();
            if (_gen == null) _gen = new TextGenerator(256);

            var color = new Color(c.r, c.g, c.b, c.a * Alpha);
            var set = Settings(f, size, color, anchor, style, maxW, lineSpacing);
            if (!_gen.Populate(s, set)) return 0f;
            var verts = _gen.verts;
            // The generator yields four vertices per glyph quad.
            int nq = verts.Count / 4;
            if (nq == 0) return 0f;

            _tv.Clear(); _tuv.Clear(); _tc.Clear(); _ti.Clear();
            float sxu = 1f / _sx, syu = 1f / _sy;
            for (int i = 0; i < nq; i++)
            {
                int b = _tv.Count;
                for (int k = 0; k < 4; k++)
                {
                    var vt = verts[i * 4 + k];
                    // Generator positions are pixels relative to the anchor with y up, so they are
                    // divided by the scale and y is negated for the y-down canvas.
                    _tv.Add(new Vector3(x + vt.position.x * sxu, y - vt.position.y * syu, 0));
                    _tuv.Add(vt.uv0);
                    Color32 cc = vt.color; // normalize to [0,1]
                    _tc.Add(new Color(cc.r / 255f, cc.g / 255f, cc.b / 255f, cc.a / 255f));
                }
                // Each quad becomes the triangles (b, b+1, b+2) and (b+2, b+3, b).
                _ti.Add(b); _ti.Add(b + 1); _ti.Add(b + 2); _ti.Add(b + 2); _ti.Add(b + 3); _ti.Add(b);
            }
            if (_textMesh == null)
            {
                _textMesh = new Mesh { name = "canvas2d-text" };
                _textMesh.MarkDynamic();
                _textMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                _textMesh.hideFlags = HideFlags.HideAndDontSave;
            }
            _textMesh.Clear(true);
            _textMesh.SetVertices(_tv); _textMesh.SetUVs(0, _tuv); _textMesh.SetColors(_tc);
            _textMesh.SetTriangles(_ti, 0, false);
            _textMesh.bounds = new Bounds(Vector3.zero, new Vector3(1e6f, 1e6f, 10f));

            var m = Mat; if (m == null) return 0f;
            // The font atlas becomes the texture of pass 4, the same pass used for alphaOnly
            // images.
            m.SetTexture("_MainTex", f.material.mainTexture);
            m.SetPass(4);
            Graphics.DrawMeshNow(_textMesh, Matrix4x4.identity);
            // Returns the generator's preferred height converted from pixels to virtual units.
            float hTxtUnits = _gen.GetPreferredHeight(s, set) * syu;
            return hTxtUnits;
        }

        /// <summary>Izmeri širino teksta v virtualnih enotah pri dani velikosti (za fit/ellipsize brez GUI measure).</summary>
        public float MeasureText(string s, float size, FontStyle style = FontStyle.Normal)
        {
            // Returns 0 until a Begin has set _sx; the width is measured without wrapping and
            // converted from pixels to units.
            var f = UIKit.Font;
            if (f == null || string.IsNullOrEmpty(s) || size <= 0 || _sx <= 0) return 0f;
            if (_gen == null) _gen = new TextGenerator(256);
            var set = Settings(f, size, Color.white, TextAnchor.UpperLeft, style, 0f, 1f);
            return _gen.GetPreferredWidth(s, set) / _sx;
        }

        /// <summary>Če besedilo ne gre v širino, zmanjšaj velikost sorazmerno do minimuma.</summary>
        public float FitSize(string s, float size, float maxW, float min, FontStyle style = FontStyle.Normal)
        {
            // Scales the size by maxW / width with a 2% margin: width 120 at size 20 with maxW 100
            // gives 16.33, never below min.
            float w = MeasureText(s, size, style);
            return (w <= maxW || w <= 0) ? size : Mathf.Max(min, size * maxW / w * 0.98f);
        }
    }
}

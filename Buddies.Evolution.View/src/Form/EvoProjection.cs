// The primitive library that writes the form's plan records to vertices. Every vertex of the form
// is written here; ONE LifeBatch (procedural atlas page) carries it all in stage-local space.
// Nothing here is a wireframe edge: a line is a leg, a joint, a ridge, a vein, or a rim.
using System.Collections.Generic;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using Buddies.Evolution.View.EvoEngine;
using Buddies.Evolution.View.Stage;
using UnityEngine;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;

namespace Buddies.Evolution.View.Form
{
    /// <summary>
    /// Turns joint positions and wing records into camera-facing ribbons and billboards in a single
    /// LifeBatch. Call Begin once per frame, then the primitives, then End. Begin sets the clock,
    /// eye, world scale and fade that every primitive reads.
    /// </summary>
    internal sealed class EvoProjection
    {
        private const int QUEUE = 3101;           // in front of AtlasSkin's chest eyes

        private readonly LifeBatch _b;
        /// <summary>
        /// Hash of the key; it picks the glyph family and seeds Rand, Flick and every glyph choice.
        /// </summary>
        private readonly ulong _h;
        private readonly Vector4 _main, _accent, _core;
        private readonly int _family;
        private float _t;

        public int LastQuads { get; private set; }

        // One procedural glyph page per trace family, shared by every instance of that family.
        public EvoProjection(Transform root, string key, int hue, int irisHue) : this(root, key, hue, irisHue, 192) { }
        /// <summary>
        /// Handed to the LifeBatch as its owned-object list; Destroy releases each non-null entry
        /// and then empties it.
        /// </summary>
        private readonly List<Object> _owned = new List<Object>();

        public EvoProjection(Transform root, string key, int hue, int irisHue, int cap)
        {
            // A null key is hashed as the empty string rather than failing.
            _h = LifeHash.Of(key ?? "");
            _family = (int)(_h % (ulong)LifePal.FAMILIES.Length);
            _main = LifePal.Lin(hue, 0.80f, 0.62f);
            _accent = LifePal.Lin(irisHue, 0.78f, 0.64f);
            // Core is main pushed 65% of the way toward white; it is used for the brightest tips
            // and highlights.
            _core = Vector4.Lerp(_main, new Vector4(1f, 1f, 1f, 1f), 0.65f);
            // The atlas is cached in the static array, one slot per family. It is built only when
            // that slot is still empty, so later instances of the same family reuse it.
            if (_atlas[_family] == null) _atlas[_family] = BuildAtlas(LifePal.FAMILIES[_family], "evo-form-glyphs-" + _family);
            _b = new LifeBatch(root, "evo-form-light", _atlas[_family], QUEUE, cap, _owned);
        }

        // The ValeFont glyphs, one 8x8 cell per family glyph slot.
        private static Texture2D BuildAtlas(string glyphs, string name)
        {
            // 32x32 pixels form a 4x4 grid of 8x8 cells, one per glyph. Every pixel starts as
            // transparent white, so the vertex color alone tints the lit ones.
            var px = new Color32[32 * 32];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 0);
            for (int i = 0; i < 16; i++)
            {
                // Cells beyond the end of the glyph string get a space glyph.
                byte[] g = ValeFont.Glyph(i < glyphs.Length ? glyphs[i] : ' ');
                // Cell origin for glyph i; for example, i = 5 gives tx = 8 and ty = 8.
                int tx = (i % 4) * 8, ty = (i / 4) * 8;
                // Each glyph is 5 wide and 7 tall. Bit (4 - xx) makes the high bit of a row the
                // leftmost column. Writing to row 6 - yy flips the glyph, because pixel rows are
                // stored from the bottom up.
                for (int yy = 0; yy < 7; yy++)
                    for (int xx = 0; xx < 5; xx++)
                        if ((g[yy] & (1 << (4 - xx))) != 0)
                            px[(ty + (6 - yy)) * 32 + tx + xx] = new Color32(255, 255, 255, 255);
            }
            // No mipmaps and linear color space; point filtering keeps glyph pixels square, and
            // clamping stops cells bleeding at the texture edge.
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false, true) { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            t.SetPixels32(px);
            // Uploads without generating mips and marks the texture no longer readable, which
            // drops its CPU-side copy.
            t.Apply(false, true);
            return t;
        }

        public void Begin(float t, Vector3 eyeLocal, float worldScale, float fade)
        {
            _t = t;
            // A scale at or below 1e-4 falls back to 1, so billboard sizes never collapse to zero.
            _ws = worldScale > 1e-4f ? worldScale : 1f;
            _fade = Mathf.Clamp01(fade);
            // A near-zero eye is ignored and the previous eye, or the default, is kept.
            if (eyeLocal.sqrMagnitude > 1e-6f) _eye = eyeLocal;
            _b.Begin();
        }

        public void End()
        {
            // The quad count is read before End, so LastQuads reports this frame's total.
            LastQuads = _b.Count;
            _b.End();
        }

        public void Hide() => _b.Hide();

        public void Destroy()
        {
            _b.Destroy();
            for (int i = 0; i < _owned.Count; i++) if (_owned[i] != null) Object.Destroy(_owned[i]);
            _owned.Clear();
        }

        /// <summary>
        /// Clamps to 0..1 and rounds to the nearest byte; for example, 0.5 becomes 128.
        /// </summary>
        private static byte B8(float v) => (byte)(v <= 0f ? 0 : v >= 1f ? 255 : (int)(v * 255f + .5f));
        /// <summary>
        /// Alpha is multiplied by the fade from Begin, so fade 0 hides every primitive.
        /// </summary>
        private Color32 C(Vector4 c, float a) => new Color32(B8(c.x), B8(c.y), B8(c.z), B8(a * _fade));
        private static Vector3 V(double x, double y, double z) => new Vector3((float)x, (float)y, (float)z);
        private static float Frac(float x) => x - Mathf.Floor(x);
        /// <summary>
        /// The hash input changes each time _t * rate crosses an integer, so a higher rate steps
        /// faster. The result is 0.62 plus 0.38 of the hash value.
        /// </summary>
        private float Flick(int i, float rate) => 0.62f + 0.38f * LifeHash.H01(_h, i * 7 + (int)(_t * rate));

        private float _ws = 1f, _fade = 1f;
        private Vector3 _eye = new Vector3(0f, -2f, 6f);

        /// <summary>
        /// The half-width vector is the cross product of the segment and the direction to the eye
        /// from its midpoint. It is perpendicular to both, so the ribbon faces the camera from any
        /// angle.
        /// </summary>
        internal void Line(Vector3 a, Vector3 b, float hw, Vector4 c, float a0, float a1)
        {
            // Camera-orthogonal width, not a fixed Y cross.
            Vector3 hv = Vector3.Cross(b - a, _eye - (a + b) * 0.5f);
            float hl = hv.magnitude;
            // When the cross product vanishes (a zero-length segment, or one pointing at the eye),
            // a fixed x offset of hw keeps the quad from degenerating.
            hv = hl > 1e-6f ? hv * (hw / hl) : new Vector3(hw, 0, 0);
            _b.Ribbon(a - hv, b - hv, b + hv, a + hv, C(c, a0), C(c, a1));
        }

        /// <summary>
        /// The same camera-facing ribbon as Line, but with its own half-width and color at each
        /// end, so a stroke can taper and shift hue.
        /// </summary>
        internal void Band(Vector3 a, Vector3 b, float hw0, float hw1, Vector4 c0, float a0, Vector4 c1, float a1)
        {
            Vector3 hv = Vector3.Cross(b - a, _eye - (a + b) * 0.5f);
            float hl = hv.magnitude;
            hv = hl > 1e-6f ? hv / hl : new Vector3(1, 0, 0);
            _b.Ribbon(a - hv * hw0, b - hv * hw1, b + hv * hw1, a + hv * hw0, C(c0, a0), C(c1, a1));
        }

        internal int Count => _b.Count;
        internal Vector3 Eye => _eye;

        /// <summary>
        /// In Glow, Glyph, Glint and Pixel, alphas at or below 0.004 (about one 255th) emit
        /// nothing, and every size is multiplied by the world scale.
        /// </summary>
        internal void Glow(Vector3 p, float size, Vector4 c, float a)
        { if (a > 0.004f) _b.Bill(p, size * _ws, 1f, 0f, C(c, a)); }
        internal void Glyph(Vector3 p, float size, int salt, Vector4 c, float a)
        {
            // The glyph index is the hash of the salt and a time bucket that advances every 1/0.6
            // of _t. The 0.37 * salt term staggers when different salts switch, and & 15 keeps the
            // index inside the 16 atlas cells.
            int gi = (int)(LifeHash.H01(_h, salt * 13 + (int)(_t * 0.6f + salt * 0.37f)) * 16f) & 15;
            if (a > 0.004f) _b.Bill(p, size * _ws, 3f, gi, C(c, a));
        }
        /// <summary>
        /// The phase wraps into 0..1 and falls as _t grows; off staggers glints that share a clock.
        /// </summary>
        internal void Glint(Vector3 p, float size, Vector4 c, float a, float off)
        { float ph = Frac(0.25f - _t * 2.3f / (Mathf.PI * 2f) + off); if (a > 0.004f) _b.Bill(p, size * _ws, 4f, ph, C(c, a)); }
        internal void Pixel(Vector3 p, float size, Vector4 c, float a)
        { if (a > 0.004f) _b.Bill(p, size * _ws, 0f, 0f, C(c, a)); }

        // creature-relative widths.
        internal static float HW(float rH) => rH * 0.020f;
        internal Vector4 Main => _main; internal Vector4 Accent => _accent; internal Vector4 Core => _core;
        /// <summary>
        /// Exposes the same key-seeded hash that Flick and Glyph use.
        /// </summary>
        internal float Rand(int i) => LifeHash.H01(_h, i);
        internal float Clock => _t;

        // --- plan-record primitives ---
        public void Wing(EvoWing w, float rH)
        {
            // Moths get 3 struts in the accent color; other kinds get 5 struts in the main color.
            bool moth = w.kind == (int)WingKind.Moth;
            Vector3 root = V(w.rx, w.ry, w.rz), axis = V(w.dx, w.dy, w.dz);
            float span = (float)w.span;
            // Fold 0 leaves curl at 1 and fold 1 brings it to 0.4. The chord, vein alpha and glow
            // alpha all shrink with it.
            float curl = 1f - 0.6f * (float)w.fold;  // fold curl-in = pose
            float chord = (float)w.chord * curl;
            // Struts reach mostly toward -z, tilted slightly up.
            Vector3 outb = new Vector3(0f, 0.1f, -1f).normalized, up = new Vector3(0f, 1f, 0f);
            float hw = HW(rH);
            Vector4 ink = moth ? _accent : _main;
            int n = moth ? 3 : 5;
            Vector3 prevE = root + axis * span;
            // leading bone
            Line(root, prevE, hw * 1.25f, _core, .9f, .55f);
            Vector3 prevV = prevE;
            // Struts run from the tip (u = 1) back toward the root; with n = 5, u is 1, 0.8, 0.6,
            // 0.4 and 0.2. Each strut's end joins the previous end to form the trailing outline,
            // and a strut at fraction u shortens by 1 - 0.3u.
            for (int k = n; k >= 1; k--)
            {
                float u = (float)k / n;
                Vector3 c = root + axis * (span * u);
                Vector3 e = c + outb * (chord * (1f - .3f * u)) + up * (chord * .10f * u);
                Line(c, e, hw, ink, .62f, .12f);
                Line(prevV, e, hw * .7f, ink, .3f, .3f);
                prevV = e;
            }
            // Closes the outline from the last strut back to the root.
            Line(prevV, root, hw * .7f, ink, .3f, .3f);
            // veins: a grid of glyphs across the membrane
            int rows = moth ? 2 : 3, cols = moth ? 2 : 4;
            for (int j = 0; j < rows; j++)
                for (int i = 0; i < cols; i++)
                {
                    // Vein columns spread over 0.3..0.92 of the span, and rows sit at fractions of
                    // the local chord. The salt mixes side and seg so mirrored and stacked wings
                    // differ.
                    float s = .3f + .62f * (i + .5f) / cols, ch = (j + .7f) / (rows + .4f);
                    Vector3 q = root + axis * (span * s) + outb * (chord * ch * (1f - .3f * s)) + up * (chord * .10f * s * ch);
                    Glyph(q, rH * .055f, w.side * 31 + j * 5 + i + w.seg * 101, (j + i) % 2 == 0 ? _core : _accent, .62f * Flick(j * 4 + i + w.side * 17, 6f) * curl);
                }
            // the beat's highlight
            float p = Frac(_t * 0.55f + (float)w.phase * 0.07f);
            // p sweeps root to tip and wraps; the phase term offsets each wing's sweep.
            Vector3 pa = root + axis * (span * p), pb = pa + outb * (chord * (1f - .3f * p));
            Line(pa, pb, hw * 1.5f, _core, .85f, .85f);
            Glint(prevE, rH * .10f, _core, .9f, w.side * .37f);
            Glow(root + axis * (span * .55f) + outb * (chord * .4f), span * .36f, ink, .12f * curl);
        }

        // One leg: thigh, shin, lit joints, luminous foot.
        public void LegTrace(Vector3 hip, Vector3 knee, Vector3 foot, float w, int salt)
        {
            // Thigh and shin narrow and dim from hip to foot.
            Line(hip, knee, w * 1.1f, _main, 0.9f, 0.8f);
            Line(knee, foot, w * 0.9f, _main, 0.8f, 0.55f);
            Glow(hip, w * 2.2f, _accent, 0.30f);
            Glow(knee, w * 2.4f, _accent, 0.42f * Flick(salt, 5f));
            Glow(foot, w * 3f, _core, 0.6f);
            // Only salts that are multiples of 4 add the foot glint.
            if ((salt & 3) == 0) Glint(foot, w * 3.4f, _core, 0.7f, salt * 0.13f);
        }

        public void Pseudopod(Vector3 sh, Vector3 el, Vector3 ha, float w, int salt)
        {
            // Built like LegTrace but thicker; the hand glow flickers, and the hand glint is given
            // to every salt.
            Line(sh, el, w * 1.5f, _main, 0.85f, 0.7f);
            Line(el, ha, w * 1.1f, _main, 0.7f, 0.45f);
            Glow(el, w * 2.2f, _main, 0.35f);
            Glow(ha, w * 3.8f, _core, 0.65f * Flick(salt, 4f));
            Glint(ha, w * 3.8f, _core, 0.8f, salt * 0.21f);
        }

        // Gauntlet: a thin bright ellipse stack in planes, never an opaque panel.
        public void Rings(Vector3 c, Vector3 h, int rings, float spin, float rH, int salt)
        {
            float hw = HW(rH) * .9f;
            int ns = 8;
            for (int ri = 0; ri < rings; ri++)
            {
                // Rings are spaced evenly over -0.8..0.8 of h.z, and a single ring sits at 0.
                float t2 = (rings == 1 ? 0f : ri / (float)(rings - 1) * 2f - 1f) * .8f;
                // Radius shrinks toward the ends; at t2 = 0.8, cosr = sqrt(1 - 0.384), about
                // 0.785.
                float cosr = Mathf.Sqrt(1f - t2 * t2 * .6f);
                float dim2 = .55f * Flick(ri + salt, 3f);
                Vector3 prev = default;
                // Eight segments per ring; i runs to ns inclusive so the last point meets the
                // first. Spin rotates all rings together.
                for (int i = 0; i <= ns; i++)
                {
                    float a = spin + i * Mathf.PI * 2f / ns;
                    Vector3 p = c + new Vector3(h.x * cosr * Mathf.Cos(a), h.y * cosr * Mathf.Sin(a), h.z * t2);
                    if (i > 0) Line(prev, p, hw, _main, dim2, dim2);
                    prev = p;
                }
            }
            // Three glyphs along the -y edge at -0.62, 0 and 0.62 of h.z.
            for (int i = 0; i < 3; i++) Glyph(c + new Vector3(0, -h.y * .98f, h.z * (i - 1) * .62f), rH * .05f, salt * 3 + i, _core, .7f * Flick(i + salt, 5f));
            Glow(c, Mathf.Max(h.x, h.y) * 1.5f, _main, .10f);
        }

        // Octahedron rim: edges only, never a filled face.
        private void Octa(Vector3 c, Vector3 h, float ang, float k, float hw, Vector4 col, float al)
        {
            // Twelve edges: four from the bottom apex, four from the top apex, and four around the
            // equator.
            Vector3 bot = c + new Vector3(0, -h.y * k, 0), top = c + new Vector3(0, h.y * k, 0);
            Vector3 e0 = Equ(c, h, ang, k, 0), e1 = Equ(c, h, ang, k, 1), e2 = Equ(c, h, ang, k, 2), e3 = Equ(c, h, ang, k, 3);
            Line(bot, e0, hw, col, al, al); Line(bot, e1, hw, col, al, al); Line(bot, e2, hw, col, al, al); Line(bot, e3, hw, col, al, al);
            Line(top, e0, hw, col, al, al); Line(top, e1, hw, col, al, al); Line(top, e2, hw, col, al, al); Line(top, e3, hw, col, al, al);
            Line(e0, e1, hw, col, al, al); Line(e1, e2, hw, col, al, al); Line(e2, e3, hw, col, al, al); Line(e3, e0, hw, col, al, al);
        }
        /// <summary>
        /// Equator vertices sit at quarter turns from ang in the xz plane, scaled by k.
        /// </summary>
        private static Vector3 Equ(Vector3 c, Vector3 h, float ang, float k, int i)
        { float a = ang + i * Mathf.PI / 2f; return c + new Vector3(h.x * k * Mathf.Cos(a), 0, h.z * k * Mathf.Sin(a)); }

        public void Crystal(Vector3 c, Vector3 h, float rH)
        {
            // The outer shell turns with the clock. The inner one turns the opposite way at 1.3
            // times the speed and at 0.66 of the size.
            float hw = HW(rH) * .85f, ang = _t * .42f;
            Octa(c, h, ang, 1.02f, hw, _main, .62f);
            Octa(c, h, -ang * 1.3f + .7f, .66f, hw * .8f, _accent, .5f);      // the inner opposite rotation
            Glint(c + new Vector3(0, -h.y * 1.02f, 0), rH * .12f, _core, .9f, .1f);
            Glint(c + new Vector3(0, h.y * 1.02f, 0), rH * .10f, _core, .8f, .5f);
            Glint(Equ(c, h, ang, 1.02f, 0), rH * .09f, _core, .8f, .3f);
            Glint(Equ(c, h, ang, 1.02f, 2), rH * .09f, _core, .8f, .8f);
            Glow(c, Mathf.Max(h.x, h.y) * 1.2f, _main, .10f);
        }

        // A pulsing glow with drifting glyphs.
        public void SoftCore(Vector3 c, Vector3 h, float rH)
        {
            // The pulse runs 0..1, so the outer glow alpha moves between 0.20 and 0.30.
            float pulse = .5f + .5f * Mathf.Sin(_t * 1.9f);
            Glow(c, Mathf.Max(h.x, h.y) * 1.7f, _main, .20f + .10f * pulse);
            Glow(c + new Vector3(0, h.y * .10f, h.z * .2f), Mathf.Max(h.x, h.y) * .8f, _core, .22f);
            for (int i = 0; i < 4; i++)
            {
                // Each of the four glyphs orbits at its own speed with a 1.9 phase offset, and the
                // 0.8 factor on y keeps their paths from closing into plain circles.
                float ph = _t * (.35f + .1f * i) + i * 1.9f;
                Vector3 p = c + new Vector3(Mathf.Cos(ph) * h.x * .55f, Mathf.Sin(ph * .8f) * h.y * .5f, Mathf.Sin(ph) * h.z * .5f);
                Glyph(p, rH * .05f, 40 + i, _core, .55f * Flick(i, 4f));
            }
        }

        // Shell: plates with DARK gaps (substance, not a net). One hex outline walk shared by the
        // shell plates and the tail club.
        private void Hex(Vector3 c, float r, float hw, Vector4 col, float al)
        {
            Vector3 prev = default;
            for (int i = 0; i <= 6; i++)
            {
                // Seven points close a six-sided loop in the xz plane, stretched 1.15 along z.
                float a = i * Mathf.PI / 3f + .5236f;
                Vector3 v = c + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r * 1.15f);
                if (i > 0) Line(prev, v, hw, col, al, al);
                prev = v;
            }
        }

        public void ShellPlates(Vector3 c, Vector3 h, float rH)
        {
            // Plate radius follows the narrower of h.x and h.z.
            float hw = HW(rH) * .9f, r = Mathf.Min(h.x, h.z) * .42f;
            for (int i = 0; i < 5; i++)
            {
                // Plates 0..2 form a row at v = 0.42 with u at -0.58, 0 and 0.58; plates 3 and 4
                // sit at v = -0.5 with u at -0.3 and 0.3.
                float u = i < 3 ? (i - 1) * .58f : (i == 3 ? -.3f : .3f), v = i < 3 ? .42f : -.5f;
                float k = 1f - u * u * .45f;
                // k pulls outer plates toward the center; u = 0.58 gives k of about 0.849 and a y
                // offset of about -0.87 h.y, against -h.y for the middle plate.
                Vector3 p = c + new Vector3(h.x * u, -h.y * (.86f * k + .14f) - rH * .02f, h.z * v);
                Hex(p, r, hw, _main, .62f * Flick(i, 3f));
                Glyph(p + new Vector3(0, -rH * .01f, 0), rH * .05f, 60 + i, _core, .7f);
            }
        }

        public void CarapaceCap(Vector3 c, Vector3 h, float rH)
        {
            float hw = HW(rH) * .9f;
            for (int side = 0; side < 2; side++)
            {
                // Two arcs, at z offsets of +0.55 and -0.55 of h.z.
                float zt = c.z + h.z * (side == 0 ? .55f : -.55f);
                Vector3 prev = default;
                for (int i = 0; i <= 6; i++)
                {
                    // t steps from -1.2 to 1.2 radians in 7 points, tracing an arc around the -y
                    // side of the body.
                    float t = -1.2f + i * .4f;
                    Vector3 p = new Vector3(c.x + h.x * 1.02f * Mathf.Sin(t), c.y - h.y * 1.02f * Mathf.Cos(t), zt);
                    if (i > 0) Line(prev, p, hw, _main, .6f, .6f);
                    prev = p;
                }
            }
            // Three cross ribs, at x offsets -0.7, 0 and 0.7 of h.x, join the two arcs.
            for (int i = -1; i <= 1; i++)
                Line(new Vector3(c.x + h.x * .7f * i, c.y - h.y * .98f, c.z + h.z * .55f), new Vector3(c.x + h.x * .7f * i, c.y - h.y * .98f, c.z - h.z * .55f), hw * .8f, _accent, .5f, .5f);
        }

        public void Spines(Vector3 c, Vector3 h, int n, float rH)
        {
            float hw = HW(rH) * 1.1f;
            for (int i = 0; i < n; i++)
            {
                // Spine bases spread over -1..1 of the row, and a single spine sits at the center.
                float u = n == 1 ? 0 : i / (float)(n - 1) * 2f - 1f;
                Vector3 baseP = c + new Vector3(0, -h.y * .9f, h.z * .7f * -u);
                // The sine term varies each spine's length by up to 0.08 rH.
                Vector3 tip = baseP + new Vector3(0, -rH * (.36f + .08f * Mathf.Sin(i * 1.7f)), -rH * .1f);
                Line(baseP, tip, hw, _accent, .85f, .3f);
                Glint(tip, rH * .07f, _core, .8f, i * .23f);
            }
        }

        public void Claws(Vector3 paw, int n, float rH)
        {
            float hw = HW(rH) * .8f;
            for (int i = 0; i < n; i++)
            {
                // Claws are centered on the paw; n = 3 gives x offsets of -0.075, 0 and 0.075 rH.
                float cx = (i - (n - 1) * .5f) * rH * .075f;
                Vector3 b = paw + new Vector3(cx, rH * .02f, rH * .05f), t = b + new Vector3(cx * .6f, rH * .17f, rH * .20f);
                // The midpoint is nudged off the straight line so each claw bends in two strokes.
                Vector3 m = (b + t) * .5f + new Vector3(0, -rH * .03f, rH * .04f);
                Line(b, m, hw, _core, .9f, .8f); Line(m, t, hw * .7f, _core, .8f, .3f);
            }
        }

        public void Jaws(Vector3 head, float rH, float open)
        {
            float hw = HW(rH) * 1.1f;
            for (int side = 0; side < 2; side++)
            {
                // sx mirrors the same mandible onto each side.
                float sx = side == 0 ? -1f : 1f;
                Vector3 a = head + new Vector3(sx * rH * .28f, rH * .52f, rH * .93f);
                // A larger open spreads the first joint outward and forward and brings the tip
                // back less.
                Vector3 b = a + new Vector3(sx * rH * (.05f + .06f * open), rH * (.12f + .10f * open), rH * .10f);
                Vector3 c = b + new Vector3(-sx * rH * (.12f - .05f * open), rH * .14f, rH * .10f);
                Line(a, b, hw, _accent, .9f, .8f); Line(b, c, hw * .7f, _accent, .8f, .3f);
                Glint(c, rH * .07f, _core, .8f, side * .4f);
            }
        }

        public void TailClub(Vector3 tip, float r)
        {
            // A glow, a hexagonal plate and a glint centered on the tip, all sized from r.
            Glow(tip, r * 3.4f, _accent, .45f);
            Hex(tip, r * 1.25f, r * 0.2f, _core, .75f);      // the club's plate
            Glint(tip, r * 3f, _core, .9f, .17f);
        }

        /// <summary>
        /// Static cache shared by all instances, with eight slots indexed by family.
        /// </summary>
        private static readonly Texture2D[] _atlas = new Texture2D[8];
    }
}

using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Buddies.UI
{
    // Small animated drawing primitives shared by the widgets.
    //
    //   Meter        a gauge. Fill carries a horizontal gradient, a glow
    //                hugging the leading edge and a top sheen. A trough draws
    //                first: no bare canvas is ever behind a value.
    //   Act          a breathing attention ring around a rect.
    //   Chevron/Expander  hand-drawn open/close mark made of two bars.
    public static class Plain
    {
        // semantics come from the palette, so they retint with theme changes
        public static Color GOOD { get { return Pal.Green; } }
        public static Color OKAY { get { return Pal.Gold; } }
        public static Color BAD { get { return Pal.Red; } }
        public static Color INFO { get { return Pal.Teal; } }
        public static Color ACT { get { return Pal.Gold; } }
        public static Color DIMINK { get { return Pal.Dim; } }

        static Palette Pal { get { return UIKit.P; } }

        // stepped bands, green at the top.
        public static Color Level(float v01)
        {
            return v01 >= 0.6f ? GOOD : (v01 >= 0.3f ? OKAY : BAD);
        }

        // continuous blend across the whole range, no band edges. Use this for
        // anything that moves (gauges); Level() stays for fixed thresholds.
        public static Color LevelSmooth(float v01)
        {
            v01 = Mathf.Clamp01(v01);
            // Exactly 0.5 lands on OKAY from both branches, so there is no jump between halves.
            return v01 < 0.5f
                ? Color.Lerp(BAD, OKAY, v01 * 2f)
                : Color.Lerp(OKAY, GOOD, (v01 - 0.5f) * 2f);
        }

        // sine breath at the given angular speed, 0..1.
        static float Breath(float speed)
        {
            return 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * speed);
        }

        // ---- textures, generated once, reused everywhere ------------------
        static Texture2D _ramp, _sheen, _glow, _fade;

        public static void Meter(Rect r, float v01, Color c)
        {
            // Drawing happens only on Repaint. Layout and input passes return early and cost
            // nothing.
            if (Event.current.type != EventType.Repaint) return;
            if (r.width < 4f) return;
            v01 = Mathf.Clamp01(v01);
            // A fully transparent colour (for example default(Color)) means "choose by level",
            // using the stepped bands.
            if (c.a <= 0f) c = Level(v01);

            Palette P = Pal;
            float u = UIKit.Scale;
            // Track thickness is 55% of the rect height, kept between 4 and 7 scaled pixels. For
            // example, height 20 at scale 1 gives 11, clamped to 7.
            float th = Mathf.Clamp(r.height * 0.55f, 4f * u, 7f * u);
            Rect track = new Rect(r.x, Mathf.Round(r.center.y - th * 0.5f),
                                  r.width, Mathf.Round(th));

            // trough
            UIKit.DrawPanel(track,
                new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.92f),
                new Color(P.Line.r, P.Line.g, P.Line.b, 0.7f),
                2f, 1f, 0f, 0f);

            float pad = Mathf.Max(1f, 1f * u);
            Rect inner = new Rect(track.x + pad, track.y + pad,
                                  track.width - pad * 2f, track.height - pad * 2f);
            // The 0.002 floor keeps a rounding-level value from drawing a cap. The inner-width
            // check skips tracks eaten up by padding.
            if (v01 > 0.002f && inner.width > 1f)
            {
                // Fill is never narrower than it is tall, so a small nonzero value still shows a
                // square cap instead of a sliver.
                Rect fill = new Rect(inner.x, inner.y,
                                     Mathf.Max(inner.height, inner.width * v01), inner.height);

                // body: a dark base under the gradient ramp
                Tint(fill, new Color(c.r * 0.3f, c.g * 0.3f, c.b * 0.3f, 1f));
                Tex(fill, Ramp(), c);

                // top sheen
                Tex(fill, Sheen(), new Color(1, 1, 1, 0.55f));

                // segment ticks, every 10%, only over the filled part
                float tw = Mathf.Max(1f, 0.9f * u);
                for (int i = 1; i < 10; i++)
                {
                    float tx = Mathf.Round(inner.x + inner.width * i / 10f);
                    // Ticks stop two tick widths short of the leading edge, so they never crowd
                    // the hot edge, and none are drawn past the fill.
                    if (tx >= fill.xMax - tw * 2f) break;   // empty part stays clean
                    Tint(new Rect(tx, fill.y, tw, fill.height),
                         new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.55f));
                }

                // glow at the leading edge
                float gs = th * 2.6f;
                // A square bloom 2.6 track thicknesses wide, centred on the fill's leading edge,
                // so half of it spills past the value.
                Tex(new Rect(fill.xMax - gs * 0.5f, track.center.y - gs * 0.5f, gs, gs),
                    Glow(), new Color(c.r, c.g, c.b, 0.55f));

                // hot edge
                Color hot = Color.Lerp(c, Color.white, 0.6f);
                Tint(new Rect(fill.xMax - Mathf.Max(1.5f, 1.6f * u), track.y,
                              Mathf.Max(1.5f, 1.6f * u), track.height), hot);
            }
        }

        // ACTIVE stays in the family: an attention ring, not a coloured border.
        public static void Act(Rect r, float strength = 1f)
        {
            if (Event.current.type != EventType.Repaint) return;
            float u = UIKit.Scale;
            // About 3.4 rad/s, so one breath lasts roughly 1.8 s. The ring alpha swings from 0.35
            // to 0.9, scaled by strength and clamped.
            float b = Breath(3.4f);
            float m = 3f * u;
            // The ring sits 3 scaled pixels outside the rect on every side.
            Rect ring = new Rect(r.x - m, r.y - m, r.width + m * 2f, r.height + m * 2f);
            Color g = ACT;
            PanelA(ring, new Color(0, 0, 0, 0),
                   new Color(g.r, g.g, g.b, 0.85f),
                   10f, 1.4f, 7f, Mathf.Clamp01((0.35f + 0.55f * b) * strength));
        }

        static bool UsedExpander
        {
            get
            {
                // -1 means not read yet. PlayerPrefs is read lazily, once, and a failed read
                // counts as "never used".
                if (_usedExpander < 0)
                {
                    try { _usedExpander = PlayerPrefs.GetInt("plain_expander_used", 0); }
                    catch { _usedExpander = 0; }
                }
                return _usedExpander > 0;
            }
            set
            {
                // This is one-way: false is ignored and only the first true writes and saves.
                // After that no call touches PlayerPrefs.
                if (!value || _usedExpander == 1) return;
                _usedExpander = 1;
                try { PlayerPrefs.SetInt("plain_expander_used", 1); PlayerPrefs.Save(); }
                catch { }
            }
        }
        static int _usedExpander = -1;

        // A full-width bar with a chevron and a label; returns true when it is
        // clicked. Until it has been used once, the closed bar pulses.
        public static bool Expander(Rect r, bool open,
            string more = "MORE", string less = "LESS")
        {
            float u = UIKit.Scale;
            Event e = Event.current;
            // A click counts only when the release is inside the rect and GUI is enabled. The
            // press below is claimed even when disabled.
            bool hit = e.type == EventType.MouseUp && r.Contains(e.mousePosition)
                       && GUI.enabled;
            // claim the press on the way in so the release lands here
            if (e.type == EventType.MouseDown && r.Contains(e.mousePosition)) e.Use();
            // The hit is consumed and recorded before the Repaint check, because clicks arrive on
            // mouse events and must still return true.
            if (hit) { e.Use(); UsedExpander = true; }
            if (e.type != EventType.Repaint) return hit;

            Palette P = Pal;
            Color teal = P.Teal;
            // Corner radius is 35% of the height in unscaled units, capped at 7. For example,
            // height 40 at scale 2 gives 7.
            float segs = Mathf.Round(Mathf.Min(r.height * 0.35f / Mathf.Max(0.01f, u), 7f));
            UIKit.DrawPanel(r,
                new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.92f),
                new Color(teal.r, teal.g, teal.b, open ? 0.45f : 0.75f),
                segs * u, 1.2f, 0f, 0f);

            // first-fold whisper until opened once
            if (!open && !UsedExpander)
            {
                Color halo = new Color(teal.r, teal.g, teal.b, 0.9f);
                PanelA(r, new Color(0, 0, 0, 0), halo, segs, 1.2f, 6f, 0.25f + 0.6f * Breath(3f));
            }

            int fs = UIKit.Fs(11f);
            // The style is rebuilt only when the font size changes. The text colour is set on
            // every call, since it depends on open.
            if (_exp == null || _expFs != fs)
            {
                _expFs = fs;
                _exp = new GUIStyle(UIKit.Chip);
                _exp.fontSize = fs;
                _exp.alignment = TextAnchor.MiddleLeft;
                _exp.fontStyle = FontStyle.Bold;
                _exp.wordWrap = false;
                _exp.clipping = TextClipping.Clip;
            }
            _exp.normal.textColor = open ? new Color(teal.r, teal.g, teal.b, 0.8f) : teal;
            float ico = Mathf.Min(r.height * 0.45f, 11f * u);
            // The chevron bobs only while closed, up to ±1.2 scaled pixels.
            float drift = open ? 0f : Mathf.Sin(Time.unscaledTime * 4f) * 1.2f * u;
            Rect iconR = new Rect(r.x + 7f * u, r.center.y - ico * 0.5f + drift, ico, ico);
            Chevron(iconR, open, teal);
            UIKit.Fit(new Rect(iconR.xMax + 5f * u, r.y, r.xMax - iconR.xMax - 8f * u, r.height),
                      open ? less : more, _exp, 0.62f);
            return hit;
        }
        static GUIStyle _exp;
        static int _expFs = -1;

        // A scroll bar you can see: a teal thumb over a faint groove, a grip at
        // the centre, and a lift when the finger is on it.
        public static void ScrollBar(Rect track, float frac, float pos, bool dragging = false)
        {
            if (Event.current.type != EventType.Repaint) return;
            // A frac of 0.999 or more means the content fits, so there is no bar. Tracks under 8
            // px are too short to draw.
            if (frac >= 0.999f || track.height < 8f) return;
            Palette P = Pal;
            float u = UIKit.Scale;

            float gw = Mathf.Max(2f, 3f * u);
            float gx = Mathf.Round(track.center.x - gw * 0.5f);
            Color groove = new Color(P.Line.r, P.Line.g, P.Line.b, 0.55f);
            Tint(new Rect(gx, track.y, gw, track.height), groove);
            Tint(new Rect(gx - 2f * u, track.y, gw + 4f * u, Mathf.Max(1f, u)), groove);
            Tint(new Rect(gx - 2f * u, track.yMax - Mathf.Max(1f, u), gw + 4f * u, Mathf.Max(1f, u)), groove);

            // The thumb is never shorter than 26 scaled pixels, so it stays grabbable. Pos 0..1
            // spans the remaining travel. For example, height 200 and frac 0.5 give th = 100, and
            // pos 0.5 puts the top 50 px down.
            float th = Mathf.Max(26f * u, track.height * Mathf.Clamp01(frac));
            float py = track.y + (track.height - th) * Mathf.Clamp01(pos);
            float tw = 6f * u;
            Rect thumb = new Rect(Mathf.Round(track.center.x - tw * 0.5f), py, tw, th);

            Color teal = P.Teal;
            Tex(new Rect(thumb.x - 5f * u, thumb.y - 4f * u, thumb.width + 10f * u, thumb.height + 8f * u),
                Glow(), new Color(teal.r, teal.g, teal.b, dragging ? 0.55f : 0.32f));
            UIKit.DrawPanel(thumb, teal, Color.Lerp(teal, Color.white, 0.45f),
                3f, 1f, 0f, 0f);
            float gyc = thumb.center.y;
            float gxh = tw * 0.5f;
            for (int i = -1; i <= 1; i++)
                Tint(new Rect(thumb.center.x - gxh * 0.5f, Mathf.Round(gyc + i * 3f * u),
                              gxh, Mathf.Max(1f, 0.8f * u)),
                     new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.6f));
        }

        // A soft fade with an animated double chevron at the bottom of a scroll
        // viewport, shown while more content lies below.
        public static void MoreBelow(Rect view, float frac, float pos)
        {
            MoreBelow(view, frac, pos, true);
        }

        // fade = false draws only the chevrons, without the fade.
        public static void MoreBelow(Rect view, float frac, float pos, bool fade)
        {
            if (Event.current.type != EventType.Repaint) return;
            // A pos of 0.985 or more is treated as already at the bottom, so the hint hides just
            // before the true end.
            if (frac >= 0.999f || pos >= 0.985f) return;
            Palette P = Pal;
            float u = UIKit.Scale;

            // The fade is 26 scaled pixels tall, but never more than a quarter of the viewport.
            float mh = Mathf.Min(26f * u, view.height * 0.25f);
            if (fade)
            {
                Tex(new Rect(view.x, view.yMax - mh, view.width, mh), Fade(),
                    new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.75f));
            }

            float w = 16f * u, hgt = 7f * u;
            // Abs(sin) gives a bounce that always lifts upward, never below rest.
            float nudge = Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f)) * 3f * u;
            float breath = 0.55f + 0.35f * Breath(3f);
            Color teal = P.Teal;
            Tex(new Rect(view.center.x - w, view.yMax - 20f * u - nudge, w * 2f, 18f * u),
                Glow(), new Color(teal.r, teal.g, teal.b, 0.22f * breath));
            Chevron(new Rect(view.center.x - w * 0.5f, view.yMax - 17f * u - nudge, w, hgt),  false,
                new Color(teal.r, teal.g, teal.b, breath));
            // The second chevron sits 5 scaled pixels lower and at 55% of the alpha, giving a
            // trailing echo.
            Chevron(new Rect(view.center.x - w * 0.5f, view.yMax - 12f * u - nudge, w, hgt), false,
                new Color(teal.r, teal.g, teal.b, breath * 0.55f));
        }

        // Two rotated bars meeting at a point, drawn instead of a text glyph.
        public static void Chevron(Rect r, bool up, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            float th = Mathf.Max(1.5f, r.height * 0.2f);
            float halfW = r.width * 0.42f;
            float halfH = r.height * 0.22f;
            Vector2 c0 = r.center;
            // Flipping the sign swaps peak and arms, so one pair of Bar calls draws both
            // directions.
            float sign = up ? -halfH : halfH;        // up: peak above centre
            Bar(new Vector2(c0.x - halfW, c0.y - sign), new Vector2(c0.x, c0.y + sign), th, c);
            Bar(new Vector2(c0.x, c0.y + sign), new Vector2(c0.x + halfW, c0.y - sign), th, c);
        }

        // one bar from a to b, w thick, drawn by rotating the GUI matrix
        static void Bar(Vector2 a, Vector2 b, float w, Color c)
        {
            Vector2 d = b - a;
            float L = d.magnitude;
            // Bars under half a pixel are skipped, which also keeps Atan2 away from a zero vector.
            if (L < 0.5f) return;
            // The matrix is saved and restored, so the rotation never leaks into later GUI
            // drawing.
            Matrix4x4 m = GUI.matrix;
            float ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            Vector2 mid = (a + b) * 0.5f;
            GUIUtility.RotateAroundPivot(ang, mid);
            Tint(new Rect(mid.x - L * 0.5f, mid.y - w * 0.5f, L, w), c);
            GUI.matrix = m;
        }

        // ---- colour, tinting and stacking ---------------------------------
        static void Tint(Rect r, Color c)
        {
            Color gc = GUI.color;
            // The caller's alpha is multiplied in, so an enclosing GUI.color fade still applies to
            // these draws.
            GUI.color = new Color(c.r, c.g, c.b, c.a * gc.a);
            GUI.DrawTexture(r, UIKit.Solid(Color.white));
            GUI.color = gc;
        }

        static void Tex(Rect r, Texture t, Color c)
        {
            Color gc = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * gc.a);
            GUI.DrawTexture(r, t, ScaleMode.StretchToFill, true);
            GUI.color = gc;
        }

        static void PanelA(Rect r, Color fill, Color border,
                                 float radius, float borderPx, float glow, float alpha)
        {
            // Nearly invisible panels are skipped entirely.
            if (alpha <= 0.003f) return;
            Color gc = GUI.color;
            // Alpha goes through GUI.color rather than the fill and border colours, so DrawPanel's
            // glow fades with them.
            GUI.color = new Color(gc.r, gc.g, gc.b, gc.a * alpha);
            UIKit.DrawPanel(r, fill, border, radius, borderPx, glow, 0f);
            GUI.color = gc;
        }

        // ---- procedural textures ------------------------------------------
        static Texture2D NewTex(int w, int h)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            // kept out of saves and unused-asset unloads
            t.hideFlags = HideFlags.DontSave;
            t.name = "plain-kit";
            return t;
        }

        // left -> right along the fill: faint at the base, full by the front
        static Texture2D Ramp()
        {
            if (_ramp != null) return _ramp;
            _ramp = NewTex(64, 1);
            Color[] px = new Color[64];
            for (int i = 0; i < 64; i++)
            {
                float t = i / 63f;
                // Alpha runs 0.30 at the left to 1.0 at the right, quadratically. At i = 32 (t ≈
                // 0.51) it is about 0.48.
                px[i] = new Color(1, 1, 1, 0.30f + 0.70f * t * t);
            }
            _ramp.SetPixels(px);
            // Apply with makeNoLongerReadable drops the CPU copy. That is why pixels are set only
            // once, before this call.
            _ramp.Apply(false, true);
            return _ramp;
        }

        // top half of the fill: bright at the very top, gone by the middle
        static Texture2D Sheen()
        {
            if (_sheen != null) return _sheen;
            _sheen = NewTex(1, 16);
            Color[] px = new Color[16];
            for (int i = 0; i < 16; i++)
            {
                float y = i / 15f;        // 0 bottom .. 1 top
                // Only rows above the middle are lit, reaching 0.5 alpha at the top row.
                float a = y > 0.5f ? Mathf.Pow((y - 0.5f) * 2f, 1.6f) * 0.5f : 0f;
                px[i] = new Color(1, 1, 1, a);
            }
            _sheen.SetPixels(px);
            _sheen.Apply(false, true);
            return _sheen;
        }

        // soft round bloom, strongest at the centre
        static Texture2D Glow()
        {
            if (_glow != null) return _glow;
            const int S = 32;
            _glow = NewTex(S, S);
            Color[] px = new Color[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // Pixel centres map to -1..1. Corners fall beyond 1 and clamp to fully clear.
                    float dx = (x + 0.5f) / S * 2f - 1f;
                    float dy = (y + 0.5f) / S * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);     // 0 centre .. 1 edge
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a;                                   // soft falloff
                    px[y * S + x] = new Color(1, 1, 1, a);
                }
            _glow.SetPixels(px);
            _glow.Apply(false, true);
            return _glow;
        }

        // vertical fade, opaque at the bottom falling to clear at the top
        static Texture2D Fade()
        {
            if (_fade != null) return _fade;
            _fade = NewTex(1, 32);
            Color[] px = new Color[32];
            for (int i = 0; i < 32; i++)
            {
                // Texture row 0 is the bottom row, hence the inversion.
                float y = 1f - i / 31f;   // 1 at bottom, 0 at top
                px[i] = new Color(1, 1, 1, y * y);
            }
            _fade.SetPixels(px);
            _fade.Apply(false, true);
            return _fade;
        }
    }
    // Render scale of the active render pipeline asset, read by reflection and
    // clamped to 0.5..1; 1 when it cannot be read. Sampled once.
    public static class PresentScale
    {
        static float _v = -1f;      // -1 = not sampled yet

        public static float Value
        {
            get
            {
                // Any sampled value is at least 0.5, so after the first call this always returns
                // the cached value.
                if (_v > 0f) return _v;
                float v = 1f;          // also the result when it cannot be read
                try
                {
                    RenderPipelineAsset rp = GraphicsSettings.currentRenderPipeline;
                    // renderScale is looked up by name because only some pipeline assets have it.
                    // With no pipeline asset, the value stays 1.
                    PropertyInfo pi = rp != null ? rp.GetType().GetProperty("renderScale") : null;
                    // The unboxing cast throws if the property is not a float. The catch then
                    // yields 1.
                    if (pi != null) v = Mathf.Clamp((float)pi.GetValue(rp, null), 0.5f, 1f);
                }
                catch (Exception) { v = 1f; }
                _v = v;
                return v;
            }
        }
    }

    // A flat quad for 3D widgets. The built-in mesh is loaded once and shared.
    public static class Prims
    {
        static Mesh _quad;

        public static GameObject Quad(string name)
        {
            // A destroyed Mesh compares equal to null, so it is fetched again rather than reused.
            if (_quad == null)
                _quad = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
            GameObject g = new GameObject(name);
            // sharedMesh assigns the one shared mesh without making a per-object copy.
            g.AddComponent<MeshFilter>().sharedMesh = _quad;
            g.AddComponent<MeshRenderer>();
            return g;
        }
    }
}

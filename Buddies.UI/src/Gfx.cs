using UnityEngine;

namespace Buddies.UI
{
    /// <summary>The instrument vector painter: GL lines, arcs, rings, discs, rects and dots.
    /// Callers draw from inside OnGUI through Begin/End, which set a viewport and a pixel matrix
    /// on the clip rect. Colours are converted to linear when the project renders in linear space.</summary>
    public static class Gfx
    {
        static Material _mat;
        static bool _open;
        static Rect _clip;

        /// <summary>
        /// GL.Color bypasses Unity's colour conversion, so in linear space colours are converted
        /// here by hand.
        /// </summary>
        static Color L(Color c) => QualitySettings.activeColorSpace == ColorSpace.Linear ? c.linear : c;

        public static bool Begin(Rect clipScreen)
        {
            // Drawing runs only on Repaint; other events return false, and callers should skip End
            // and the draw calls.
            if (Event.current == null || Event.current.type != EventType.Repaint) return false;
            if (_mat == null)
            {
                var sh = Resources.Load<Shader>("ViewLines");
                if (sh == null) return false;
                _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            }
            _clip = clipScreen;
            GL.PushMatrix();
            _mat.SetPass(0);
            // Clip to the canvas with the viewport, then a pixel matrix over the same range.
            GL.Viewport(new Rect(clipScreen.x, Screen.height - clipScreen.yMax, clipScreen.width, clipScreen.height));
            GL.LoadPixelMatrix(clipScreen.x, clipScreen.xMax, Screen.height - clipScreen.yMax, Screen.height - clipScreen.y);
            _open = true;
            return true;
        }

        public static void End()
        {
            if (!_open) return;
            GL.PopMatrix();
            // End restores the full-screen viewport that Begin narrowed.
            GL.Viewport(new Rect(0f, 0f, Screen.width, Screen.height));
            _open = false;
        }

        /// <summary>
        /// Points in GUI space, y down, are flipped to GL's y-up pixel space.
        /// </summary>
        static Vector3 P(Vector2 p) => new Vector3(p.x, Screen.height - p.y, 0f);

        /// <summary>A single screen-space line.</summary>
        public static void Line(Vector2 a, Vector2 b, Color c, float w)
        {
            if (!_open) return;
            Vector2 d = b - a;
            float len = d.magnitude;
            // A zero-length segment has no normal, and skipping it avoids dividing by zero.
            if (len < 0.0001f) return;
            // The unit normal times half the width gives the quad's half-thickness.
            Vector2 n = new Vector2(-d.y, d.x) / len * (w * 0.5f);
            GL.Begin(GL.QUADS);
            GL.Color(L(c));
            GL.Vertex(P(a + n)); GL.Vertex(P(b + n)); GL.Vertex(P(b - n)); GL.Vertex(P(a - n));
            GL.End();
        }

        /// <summary>A stroked annular arc between two angles (radians); thickness is centered on
        /// the radius in pixels.</summary>
        public static void Arc(Vector2 c, float r, float a0, float a1, Color col, float w, int seg = 40)
        {
            if (!_open) return;
            GL.Begin(GL.QUADS);
            GL.Color(L(col));
            float rmin = r - w * 0.5f, rmax = r + w * 0.5f;
            for (int i = 0; i < seg; i++)
            {
                float t0 = Mathf.Lerp(a0, a1, (float)i / seg);
                float t1 = Mathf.Lerp(a0, a1, (float)(i + 1) / seg);
                Vector2 o0 = new Vector2(Mathf.Cos(t0), Mathf.Sin(t0)), o1 = new Vector2(Mathf.Cos(t1), Mathf.Sin(t1));
                GL.Vertex(P(c + o0 * rmax)); GL.Vertex(P(c + o1 * rmax)); GL.Vertex(P(c + o1 * rmin)); GL.Vertex(P(c + o0 * rmin));
            }
            GL.End();
        }

        /// <summary>A full annulus ring.</summary>
        public static void Ring(Vector2 c, float r, Color col, float w, int seg = 48) { Arc(c, r, 0f, Mathf.PI * 2f, col, w, seg); }

        /// <summary>A filled disc.</summary>
        public static void Disc(Vector2 c, float r, Color col, int seg = 24)
        {
            if (!_open) return;
            GL.Begin(GL.TRIANGLES);
            GL.Color(L(col));
            for (int i = 0; i < seg; i++)
            {
                float t0 = (float)i / seg * Mathf.PI * 2f, t1 = (float)(i + 1) / seg * Mathf.PI * 2f;
                GL.Vertex(P(c));
                GL.Vertex(P(c + new Vector2(Mathf.Cos(t0), Mathf.Sin(t0)) * r));
                GL.Vertex(P(c + new Vector2(Mathf.Cos(t1), Mathf.Sin(t1)) * r));
            }
            GL.End();
        }

        /// <summary>A low-alpha halo under a small core.</summary>
        public static void Glow(Vector2 c, float r, Color col)
        {
            Color soft = col;
            soft.a *= 0.18f;
            // The halo is 2.4 times the core radius at 18% of its alpha, drawn under the core.
            Disc(c, r * 2.4f, soft, 16);
            Disc(c, r, col, 12);
        }

        /// <summary>A filled axis rect.</summary>
        public static void Rect(Rect r, Color col)
        {
            if (!_open) return;
            GL.Begin(GL.QUADS);
            GL.Color(L(col));
            GL.Vertex(P(new Vector2(r.x, r.y))); GL.Vertex(P(new Vector2(r.xMax, r.y)));
            GL.Vertex(P(new Vector2(r.xMax, r.yMax))); GL.Vertex(P(new Vector2(r.x, r.yMax)));
            GL.End();
        }

        /// <summary>A batch of square dots in one GL pass; the caller fills the arrays, n says how
        /// many are live.</summary>
        public static void Dots(Vector2[] pts, Color[] cols, float[] radii, int n)
        {
            if (!_open) return;
            GL.Begin(GL.QUADS);
            for (int i = 0; i < n; i++)
            {
                // The arrays must hold at least n entries; each dot is a square of half-side r.
                float r = radii[i]; Vector2 c = pts[i];
                GL.Color(L(cols[i]));
                GL.Vertex(P(c + new Vector2(-r, -r))); GL.Vertex(P(c + new Vector2(r, -r)));
                GL.Vertex(P(c + new Vector2(r, r))); GL.Vertex(P(c + new Vector2(-r, r)));
            }
            GL.End();
        }
    }
}

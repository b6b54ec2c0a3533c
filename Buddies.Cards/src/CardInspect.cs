namespace Buddies.Cards
{
    /// <summary>
    /// The open behind a card: the grid tile's art rect springs to the full card frame, and once open
    /// a drag resizes it by a ratio clamped to MinRatio..MaxRatio.
    /// </summary>
    public static class CardInspect
    {
        /// <summary>Card size, PerfectPixel units.</summary>
        public const float W = 380;
        public const float H = 684;

        /// <summary>Closed frame: the grid tile's art rect.</summary>
        public const float WinX = 59, WinY = 104, WinW = 262, WinH = 194, WinR = 10;

        /// <summary>Open frame: the card inside its margin.</summary>
        public const float InX = 30.5f, InY = 67.5f, InW = 319, InH = 559.5f, InR = 10;

        public const float Dur = 0.2f;
        public const float MinRatio = 0.2f; public const float MaxRatio = 2.5f;

        /// <summary>Smoothstep, clamped to [0, 1].</summary>
        public static float Ease(float u)
        {
            // Written as !(u > 0) so NaN also returns 0 rather than passing through.
            if (!(u > 0)) return 0;
            return u >= 1 ? 1 : u * u * (3 - 2 * u);
        }

        /// <summary>The per-frame step toward open or closed.</summary>
        public static float Step(float u, bool on, float dt)
        {
            // Clamps u into [0, 1] first, and NaN becomes 0, so a bad input cannot leave the
            // animation stuck outside the range.
            if (!(u > 0)) u = 0; else if (u > 1) u = 1;
            // A zero, negative or NaN dt leaves u unchanged.
            if (!(dt > 0)) return u;
            // Dur is 0.2 s, so at 60 fps (dt about 0.0167) each frame moves u by about 0.083 and a
            // full open takes 12 frames.
            float k = dt / Dur;
            if (on) { u += k; return u >= 1 ? 1 : u; }
            u -= k; return u <= 0 ? 0 : u;
        }

        public struct Win
        {
            public float X, Y, W, H, R;
        }

        /// <summary>The card rect and corner radius at eased position e.</summary>
        public static Win Of(float e)
        {
            Win u;
            // The ends are returned as exact constants so a finished animation lands on the frame
            // with no float drift; NaN reads as closed.
            if (!(e > 0)) { u.X = WinX; u.Y = WinY; u.W = WinW; u.H = WinH; u.R = WinR; return u; }
            if (e >= 1) { u.X = InX; u.Y = InY; u.W = InW; u.H = InH; u.R = InR; return u; }
            // Each field is a straight lerp; at e = 0.5, X is 59 + (30.5 - 59) * 0.5 = 44.75.
            u.X = WinX + (float)((double)(InX - WinX) * e);
            u.Y = WinY + (float)((double)(InY - WinY) * e);
            u.W = WinW + (float)((double)(InW - WinW) * e);
            u.H = WinH + (float)((double)(InH - WinH) * e);
            u.R = WinR + (float)((double)(InR - WinR) * e);
            return u;
        }

        /// <summary>
        /// The drag's ratio factor WinH * d1 / (InH * d0), clamped to MinRatio..MaxRatio; sizes at or
        /// below 0.001, infinite or not a number read 1.
        /// </summary>
        public static float Ratio(float d0, float d1)
        {
            // Guards the division: a zero, tiny, negative, NaN or infinite distance falls back to
            // no resize.
            if (!(d0 > 0.001f) || !(d1 > 0.001f) || float.IsInfinity(d0) || float.IsInfinity(d1)) return 1f;
            // At equal drag distances the ratio is 194 / 559.5, about 0.347, so the ratio compares
            // the closed height with the open height.
            float raw = WinH * d1 / (InH * d0);
            return raw < MinRatio ? MinRatio : raw > MaxRatio ? MaxRatio : raw;
        }

        /// <summary>
        /// Picture scale and offset so the fixed InW x InH art fits the rect: identity at e = 1, and in
        /// between divided by the scale r + (1 - r) * e, floored at 0.001.
        /// </summary>
        public static void Pic(float e, float r, float winW, float winH, out float sx, out float sy, out float ox, out float oy)
        {
            if (e >= 1) { sx = 1; sy = 1; ox = 0; oy = 0; return; }
            if (!(e > 0)) e = 0;
            // With r = 0.5 and e = 0.5, s = 0.75, so a 262-wide rect gets sx = 262 / (0.75 * 319),
            // about 1.095.
            float s = r + (1 - r) * e;
            // Floored so that a zero or negative r cannot divide by zero or flip the picture.
            if (!(s > 0.001f)) s = 0.001f;
            sx = winW / (s * InW);
            sy = winH / (s * InH);
            // The offsets keep the scaled picture centred: sx = 1 gives 0, and sx = 0.5 shifts by
            // 0.25.
            ox = 0.5f * (1 - sx);
            oy = 0.5f * (1 - sy);
        }
    }
}

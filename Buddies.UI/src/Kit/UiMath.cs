using System;

namespace Buddies.UI.Kit
{
    public struct Rgba
    {
        public float R, G, B, A;
        public Rgba(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }

    /// <summary>
    /// The pure part of applying a tune: layout math and paint resolution.
    ///
    /// Kept free of Unity types. It answers "where does this go" and "what
    /// colour is this", and leaves the act of repositioning and recolouring
    /// to the caller.
    /// </summary>
    public static class UiMath
    {
        /// <summary>Move and resize a panel from its four nudges. Returns
        /// false when a panel has none set — the common case, and the reason
        /// an unedited tune is free — without touching x/y/w/h.</summary>
        public static bool Place(double[] v, UiPanel p, bool land, float s,
            UiAnchor a, ref float x, ref float y, ref float w, ref float h)
        {
            if (v == null || p == null) return false;
            // A panel keeps two sets of four nudges; landscape reads the set four slots later.
            int b = p.Base + (land ? 4 : 0);
            double left = v[b + 0], top = v[b + 1], width = v[b + 2], height = v[b + 3];
            // Exact zeros mean untouched, so the caller's rect is left exactly as it was.
            if (left == 0 && top == 0 && width == 0 && height == 0) return false;

            float nw = w, nh = h;
            // Nudges are scaled by s, e.g. width 10 at s 1.5 adds 15 px; the size never goes below
            // zero.
            if (width != 0) nw = Math.Max(0f, w + (float)(width * s));
            if (height != 0) nh = Math.Max(0f, h + (float)(height * s));
            float dw = nw - w, dh = nh - h;

            // Which edge the parent is pinned to: a panel anchored right
            // should grow leftwards, i.e. keep its right edge where the game
            // left it.
            float gx;
            switch (a)
            {
                case UiAnchor.TopLeft:
                case UiAnchor.Left:
                case UiAnchor.BottomLeft: gx = 0; break;
                case UiAnchor.TopRight:
                case UiAnchor.Right:
                case UiAnchor.BottomRight: gx = -dw; break;
                // Centred anchors split the growth, e.g. dw 20 moves x by -10 so the centre stays
                // put.
                default: gx = -dw * 0.5f; break;
            }
            float gy;
            switch (a)
            {
                case UiAnchor.TopLeft:
                case UiAnchor.Top:
                case UiAnchor.TopRight: gy = 0; break;
                case UiAnchor.BottomLeft:
                case UiAnchor.Bottom:
                case UiAnchor.BottomRight: gy = -dh; break;
                default: gy = -dh * 0.5f; break;
            }

            // Position changes only when there is a nudge or the size changed, so a size-only tune
            // still keeps the anchored edge in place.
            if (left != 0 || dw != 0) x = x + gx + (float)(left * s);
            if (top != 0 || dh != 0) y = y + gy + (float)(top * s);
            w = nw; h = nh;
            return true;
        }

        /// <summary>Resolve a look onto a panel's paints. <paramref name="roles"/>
        /// holds the colour of each role. Returns false when the panel
        /// carries no override, which is the common case: the game then keeps
        /// its own colours.</summary>
        public static bool Look(double[] v, UiPanel p, Rgba[] roles,
            ref Rgba fill, ref Rgba border, ref float radius, ref float borderPx,
            ref float glow, ref float lip, out bool plate)
        {
            plate = true;
            if (v == null || p == null) return false;
            int o = p.Base;
            bool any = false;

            // The role slot is cast by truncation; values outside 1 to ROLES.Length-1 leave the
            // fill alone.
            int r = (int)v[o + 8];
            if (r > 0 && r < UiSchema.ROLES.Length)   // 0 keeps the game's own paint
            {
                fill = Pick(r, v[o + 10], fill.A, roles);
                any = true;
            }
            double t = v[o + 9];
            // Opacity multiplies the existing alpha and is clamped, e.g. 0.8 alpha at 1.5 gives 1.
            if (t != 1) { fill.A = Clamp01((float)(fill.A * t)); any = true; }

            r = (int)v[o + 11];
            if (r > 0 && r < UiSchema.ROLES.Length)
            {
                border = Pick(r, v[o + 13], border.A, roles);
                any = true;
            }
            t = v[o + 12];
            if (t != 1) { border.A = Clamp01((float)(border.A * t)); any = true; }

            t = v[o + 14];
            // The border width is a multiplier like opacity, but it is not clamped.
            if (t != 1) { borderPx = (float)(borderPx * t); any = true; }

            t = v[o + 15]; // radius is an absolute, not a multiplier
            // A negative value means keep the game's value; zero is a real setting.
            if (t >= 0) { radius = (float)t; any = true; }
            t = v[o + 16];
            if (t >= 0) { glow = (float)t; any = true; }
            t = v[o + 17];
            if (t >= 0) { lip = (float)t; any = true; }

            // A value below 0.5 turns the plate off; plate stays true otherwise.
            if (v[o + 18] < 0.5) { plate = false; any = true; }
            return any;
        }

        static Rgba Pick(int role, double custom, float codeA, Rgba[] roles)
        {
            // Role 13 takes its colour from the packed custom value instead of the role table.
            if (role == 13)
            {
                float a, b, c, d;
                UiSchema.Rgba(custom, out a, out b, out c, out d);
                // Custom brings RGB and scales the code's alpha by its own.
                return new Rgba(a, b, c, codeA * d);
            }
            // A role missing from the table shows as opaque magenta RGB, with the code's alpha.
            Rgba q = roles != null && role < roles.Length ? roles[role] : new Rgba(1, 0, 1, 1);
            return new Rgba(q.R, q.G, q.B, codeA);
        }

        static float Clamp01(float x)
        {
            return x < 0 ? 0 : (x > 1 ? 1 : x);
        }
    }
}

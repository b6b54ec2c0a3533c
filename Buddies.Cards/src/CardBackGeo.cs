using System;
namespace Buddies.Cards
{
    /// Where on the back one point falls. `Dot` is a section segment.
    public enum BackZone { None, Dot, Prev, Next, KeyFlip, KeyDecorate, Screen, RailTop, RailBottom, RailLeft, RailRight }

    /// <summary>
    /// The back of the card, in one pure coordinate space (no Unity, no rect).
    /// The card is W x H, y-down. The screen is set into it, framed by rails.
    /// A strip of section keys and dots sits in the top rail, and the flip,
    /// decorate and tag keys sit in the bottom rail. The strip measures itself
    /// to the current section's name.
    /// </summary>
    public static class CardBackGeo
    {
        public const float W = 380f, H = 684f;                                  // COAT
        // SOCKET — the screen hole.
        public const float ScrX = 30.5f, ScrY = 67.5f, ScrW = 319f, ScrH = 559.5f, ScrR = 10f;
        public const float RailTopH = ScrY - 0f;                                // 67.5: shoulders
        public const float RailSideW = ScrX;                                    // 30.5: gutters
        public const float RailBottomY = ScrY + ScrH;                           // 627: hem
        // STRIP — a bar at the top of the card: name at the centre,
        // < > knobs hugging it, ten dots below. The panel lives on the screen.
        public const int Panels = 10;
        public const float KeyS = 34f, KeyY = 12f;                              // the < > knobs
        public const float NameY = KeyY, NameH = KeyS;                          // name field 96..228 wide
        // The name field sizes to the words: its padding round the measured
        // name and count, clamped between TitleMinW and TitleMaxW.
        public const float TitlePad = 12f, TitleSep = 9f;
        public const float NameFs = 13.5f, CountFs  = 10.5f;
        public const float TitleMinW = 96f, TitleMaxW = 228f;
        public const float GapMax = 30f;                                        // knob clear of the word
        public const float StripMargin = 36f;                                   // strip inset from each side of the card
        public const float DotsY = 48f;                                         // the pips, below the strip
        public const float DotS = 7f, DotsPlateH = 14f;                         // a mark; its cut plate
        public const float DotCell = 16f, DotCellMin = 9f;                      // resting cell width; its floor
        public const float DotsMaxW = 300f;
        public const float DotReach = 6f;                                       // extra rim for a set-back dot
        // The resting widths of the name and count the strip starts from.
        public const float FitNameW = 70f, FitCountW = 23f;

        public const float StripCX = W / 2f;

        // HANDS — the keys in the bottom rail.
        public const float FlipCX = 190f, FlipCY = 655.5f, FlipR = 22f;
        public const float DecX = 36f, DecY = 637f, DecW = 104f, DecH = 36f;
        public const float TagX = 240f, TagY = 638f, TagW = 104f, TagH = 34f;
        // HEAD — the portrait and the lines beside it.
        public const float PortCX = 74f, PortCY = 111f, PortR = 30f;
        public const float HeadX = 114f, HeadNameY = 86f, HeadW = 222f, HeadNameH = 26f;
        public const float HeadSubY = 112f, HeadSubH = 20f;
        public const float BodyY = 151f;
        public const float PortGlow = 5f, PortRMin = 16f, PortRMax = 35f;

        /// <summary>
        /// The strip's live measures. TitleW is the name field, Gap the open
        /// air beside it, DotsW the dots' plate, CountW the count's slice of
        /// the name field.
        /// </summary>
        static float _titleW = TitleFit(70f, 23f), _gap = 4f, _dotsW = Panels * 16f, _countW = 23f;
        static int _stripVer;
        public static float TitleW { get { return _titleW; } }
        public static float Gap { get { return _gap; } }
        public static float DotsW { get { return _dotsW; } }
        public static float CountW { get { return _countW; } }
        // Bumps only when the strip's measures change, so whatever caches on
        // it recomposes once rather than on every refresh.
        public static int StripVersion { get { return _stripVer; } }

        /// What the name field wants for these widths: pad, name, sep, count, pad.
        public static float TitleFit(float nameW, float countW)
        { return 2f * TitlePad + Pos(nameW) + TitleSep + Pos(countW); }

        /// Set the strip's widths; true when any of them moved. A positive
        /// knobW or knobDots is taken as given (clamped); otherwise the name
        /// field follows the words and the dots take their resting width.
        public static bool Fit(float nameW, float countW, float knobW, float knobGap, float knobDots)
        {
            float cw = Pos(countW);
            // A measured width is doubled, ceiled and halved, so 101.2 becomes 101.5; a positive
            // knobW skips the measure entirely.
            float tw = knobW > 0f ? knobW : (float)Math.Ceiling(TitleFit(nameW, cw) * 2f) * 0.5f;   // rounded up to the half point
            tw = Clamp(tw, TitleMinW, TitleMaxW);
            float g = Clamp(Pos(knobGap), 0f, GapMax);
            // Each knob's clear air is capped so the strip stays inside the margins: with tw 228,
            // (380 - 72 - 228) / 2 - 34 = 6.
            float maxGap = ((W - 2f * StripMargin) - tw) * 0.5f - KeyS;
            // A title wide enough to push maxGap negative leaves the gap at zero, and the knobs
            // then touch the name field.
            if (g > maxGap) g = maxGap > 0f ? maxGap : 0f;                         // never below zero
            // Without a positive knobDots the plate rests at 160; either way it is kept between 90
            // and 300.
            float dw = knobDots > 0f ? knobDots : DotCell * Panels;
            dw = Clamp(dw, DotCellMin * Panels, DotsMaxW);
            // Exact float equality is intended here; only a real change bumps StripVersion, so a
            // repeat Fit with the same inputs costs no recompose.
            if (tw == _titleW && g == _gap && dw == _dotsW && cw == _countW) return false;
            _titleW = tw; _gap = g; _dotsW = dw; _countW = cw; _stripVer++;
            return true;
        }

        static float Pos(float v) { return v > 0f ? v : 0f; }
        static float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }

        public static Box Screen { get { return new Box(ScrX, ScrY, ScrW, ScrH); } }
        public static Box Body   { get { return new Box(ScrX, BodyY, ScrW, RailBottomY - BodyY); } }  // what is left below the head
        // The knobs hug the name field's two edges — they are ONE control, and
        // the dots run centred beneath.
        public static Box Name   { get { return new Box(StripCX - _titleW * 0.5f, NameY, _titleW, NameH); } }
        public static Box Prev   { get { return new Box(StripCX - _titleW * 0.5f - _gap - KeyS, KeyY, KeyS, KeyS); } }
        public static Box Next   { get { return new Box(StripCX + _titleW * 0.5f + _gap, KeyY, KeyS, KeyS); } }
        /// <summary>
        /// Spans both knobs and the name field, so its width is always TitleW + 2 * (Gap + KeyS).
        /// </summary>
        public static Box Strip  { get { float w = _titleW + 2f * (_gap + KeyS); return new Box(StripCX - w * 0.5f, KeyY, w, NameH); } } // from knob to knob, one control
        // Where the words go inside the name field's pads: the name first,
        // the count anchored to the trailing edge.
        public static Box NameRoom    { get { Box n = Name; float w = n.W - 2f * TitlePad - TitleSep - _countW; return new Box(n.X + TitlePad, n.Y, w < 0f ? 0f : w, n.H); } }
        /// <summary>
        /// The count shrinks to fit within the pads when the field is narrower than the count, and
        /// stays pinned to the trailing pad.
        /// </summary>
        public static Box CountRoom  { get { Box n = Name; float cw = System.Math.Min(_countW, System.Math.Max(0f, n.W - 2f * TitlePad)); return new Box(n.X + n.W - TitlePad - cw, n.Y, cw, n.H); } }
        /// <summary>
        /// The plate is centred vertically between DotsY and the screen top: (48 + 67.5) / 2 =
        /// 57.75, less half of 14.
        /// </summary>
        public static Box Dots   { get { return new Box(StripCX - _dotsW * 0.5f, (DotsY + ScrY) * 0.5f - DotsPlateH * 0.5f, _dotsW, DotsPlateH); } }   // a cut plate
        public static Box Flip    { get { return new Box(FlipCX - FlipR, FlipCY - FlipR, FlipR * 2f, FlipR * 2f); } }  // the flip medallion
        public static Box Decorate{ get { return new Box(DecX, DecY, DecW, DecH); } }
        public static Box Tag     { get { return new Box(TagX, TagY, TagW, TagH); } }
        public static Box Portrait      { get { return new Box(44f, 81f, 60f, 60f); } }   // window inside the frame
        public static Box RailTop    { get { return new Box(0f, 0f, W, RailTopH); } }      // the slab the screen cuts into
        public static Box RailBottom { get { return new Box(0f, RailBottomY, W, H - RailBottomY); } }
        public static Box RailLeft   { get { return new Box(0f, RailTopH, RailSideW, ScrH); } }
        public static Box RailRight  { get { return new Box(ScrX + ScrW, RailTopH, RailSideW, ScrH); } }

        public static readonly string[] PanelNames = { "THE FILE", "WAR", "VITALS", "MIND", "COGNITION", "GENOME", "FAMILY", "HISTORY", "ORIGIN", "HOME" };
        public static readonly string[] PanelIds   = { "file", "war", "vitals", "mind", "cognition", "genome", "family", "history", "origin", "home" };
        /// <summary>
        /// Panel 0 has no tab, and the mapping is not in order: panel 6 maps to tab 8.
        /// </summary>
        public static readonly int[]    PanelTab   = { -1, 0, 1, 2, 3, 4, 8, 5, 6, 7 };   // the tab index each panel maps to; -1 for none

        public static int PanelOf(string id) { return id == null ? -1 : System.Array.IndexOf(PanelIds, id); }
        /// <summary>
        /// Starts at 1 because panel 0 maps to no tab; an unmapped tab, including -1, returns -1.
        /// </summary>
        public static int PanelOfTab(int n)  { for (int a = 1; a < Panels; a++) if (PanelTab[a] == n) return a; return -1; }

        /// <summary>The segment behind a dot. Evenly spaced across the plate, reaching down to the screen.</summary>
        public static Box DotSegment(int i)
        {
            // An out-of-range index yields an empty box at the origin, so callers can skip the
            // range check.
            if (i < 0 || i >= Panels) return new Box(0f, 0f, 0f, 0f);
            float part = _dotsW / Panels;
            // Each segment runs from DotsY down to the screen edge, so a tap anywhere in that band
            // selects a dot; at 160 wide each part is 16.
            return new Box((StripCX - _dotsW * 0.5f) + i * part, DotsY, part, ScrY - DotsY);
        }

        public static Box DotMark(int i)
        {
            Box s = DotSegment(i);
            return new Box(s.X + (s.W - DotS) * 0.5f, s.Y + (s.H - DotS) * 0.5f, DotS, DotS);
        }

        /// <summary>
        /// Hit-test a point in the COAT's uv (y-down, 0..W by 0..H). `reach` is
        /// the touch allowance pushed into the rails; the dots take at most
        /// DotReach of it.
        /// </summary>
        public static BackZone ZoneAt(float u, float v, float reach, out int dot)
        {
            dot = -1;
            if (!(u >= 0f && u <= W && v >= 0f && v <= H)) return BackZone.None;
            if (!(reach > 0f)) reach = 0f;
            // The medallion is tested first with radius 26, wider than the drawn FlipR of 22, so
            // its ring of slack beats the nearby keys.
            float dx = u - FlipCX, dy = v - FlipCY;                          // the flip medallion wins
            float r = 26f;
            if (dx * dx + dy * dy <= r * r) return BackZone.KeyFlip;
            if (Decorate.Has(u, v)) return BackZone.KeyDecorate;
            if (Prev.Has(u, v)) return BackZone.Prev;
            if (Next.Has(u, v)) return BackZone.Next;

            // The dots extend into the screen by at most DotReach, even when reach is larger, so
            // they never take much of the screen's top.
            float dotReach = DotReach; if (dotReach > reach) dotReach = reach;
            float band = ScrY + dotReach;
            for (int i = 0; i < Panels; i++)
            {
                Box s = DotSegment(i);
                if (u >= s.X && u <= s.X + s.W && v >= s.Y && v <= band) { dot = i; return BackZone.Dot; }
            }
            // Rail tests run after all keys and dots, so the reach widens rails only where nothing
            // else was hit; top and bottom are checked before the sides.
            if (v < ScrY + reach) return BackZone.RailTop;
            if (v > RailBottomY - reach) return BackZone.RailBottom;
            if (u < ScrX + reach) return BackZone.RailLeft;
            if (u > ScrX + ScrW - reach) return BackZone.RailRight;
            return BackZone.Screen;
        }

        /// <summary>Does this zone belong to the paging controls?</summary>
        public static bool Pages(BackZone z)
        {
            // Rails top and bottom count as paging while the side rails scroll; a zone is never in
            // both sets.
            return z == BackZone.RailTop || z == BackZone.RailBottom || z == BackZone.Prev || z == BackZone.Next || z == BackZone.Dot || z == BackZone.KeyFlip || z == BackZone.KeyDecorate;
        }

        /// <summary>Does this zone scroll instead?</summary>
        public static bool Scrolls(BackZone z) { return z == BackZone.RailLeft || z == BackZone.RailRight; }

        /// <summary>Mirror a span across the card.</summary>
        public static float MirrorX(float x, float w) { return ScrX * 2f + ScrW - x - w; }   // around the SOCKET, which is centred on the card

        /// <summary>Map a quad's uv to the back's own coordinates, both axes turned.</summary>
        public static void SeenOfQuadUv(float qu, float qv, out float u, out float v)
        {
            // Both axes flip because the quad is seen from behind and the back is y-down.
            u = (1f - qu) * W;
            v = (1f - qv) * H;
        }

        /// <summary>The portrait's radius for a requested size, clamped; the resting radius when none is given.</summary>
        public static float PortRadius(float knob)
        {
            if (!(knob > 0f)) return PortR;
            if (knob < PortRMin) return PortRMin;
            return knob > PortRMax ? PortRMax : knob;
        }

        /// A rectangle in the back's coordinate space.
        public struct Box {
            public float X, Y, W, H;
            public Box(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; }
            public bool Has(float u, float v) { return u >= X && u <= X + W && v >= Y && v <= Y + H; }
        }
    }
}

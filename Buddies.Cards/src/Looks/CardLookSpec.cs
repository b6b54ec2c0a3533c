using System;

namespace Buddies.Cards.Looks
{
    /// <summary>
    /// Pure data — a faithful mirror of the dev reel's LOOK_SPECS row (look-specs.js), drawn by LookAnim.
    /// A look is INDEPENDENT of rarity: any look appears on any card at any rarity. Rarity is only how
    /// often a card gets one, and the powder-coat FINISH tiers (LookFinish) color those cached Looks.
    /// These vary ONLY color and motion, never shape or words, so rarity means nothing but the look.
    /// No Unity types: fully testable.
    /// </summary>
    public sealed class CardLookSpec
    {
        /// <summary>
        /// Id is a persisted key, so renaming it would break the lookup of stored looks.
        /// </summary>
        public readonly string Id;        // stable persisted key (never rename)
        public readonly string Kind;      // css | wind | pstyle | aurora | fire | rim | embers
        public readonly string Style;     // flat | conic | gradient | layered — how its colors combine
        public readonly string Anim;      // blink | shift | sweep | flicker; empty = static
        public readonly string Timing;    // derived from anim: linear | "steps(n,end)" | ease-in-out
        public readonly bool Gx;          // sprite extra-glitch (Trail only)
        /// <summary>
        /// The A/B split is chosen by rank, not by rarity.
        /// </summary>
        public readonly bool Alternate;   // pstyle: A/B 50/50 by rank (not "rare"; see LookCatalog.Is)
        public readonly LC M, G, D;       // main, glow, deep — the animation's own colors
        public readonly float AnimSec;    // seconds for one animation cycle (0 = static)

        public CardLookSpec(string id, string kind, string style, bool gx,
                            string main, string glow, string deep, string anim,
                            float sec, string timing, bool alternate)
        {
            Id = id; Kind = kind; Style = style; Gx = gx;
            // The hex colors are converted once at construction, so every draw reads the ready
            // values.
            M = LC.Hex(main); G = LC.Hex(glow); D = LC.Hex(deep);
            // Null anim and timing become empty strings so callers and Steps can use string
            // methods without null checks. An empty Anim means static.
            Anim = anim ?? ""; AnimSec = sec; Timing = timing ?? ""; Alternate = alternate;
        }

        /// <summary>The step count in a "steps(5,end)" timing; 0 when timing is not stepped.</summary>
        public int Steps
        {
            get
            {
                // Timing is never null here because the constructor coalesces it to empty, so an
                // empty or non-stepped timing returns 0 at this check.
                if (!Timing.StartsWith("steps(", StringComparison.Ordinal)) return 0;
                // For "steps(5,end)", Substring(6) gives "5,end)" and TrimEnd gives "5,end".
                string inner = Timing.Substring(6).TrimEnd(')');
                int n;
                // The count is the text before the first comma, so "5,end" yields 5. A non-numeric
                // count such as "steps(x,end)" falls back to 0, the same as not stepped.
                return int.TryParse(inner.Split(',')[0], out n) ? n : 0;
            }
        }
    }

    /// <summary>The hand-drawn grid-sprite art for an art-box look: the cell grid for a style's type color
    /// (css / wind / fire). The box animates this art; the card body never recolors.</summary>
    public sealed class CardLookArt
    {
        public readonly string Svg;      // the raw <svg> source
        public readonly float Slice;     // viewBox units per Unity unit
        public readonly float Width;     // art width in Unity units (height is square)
        public readonly bool Round;      // photos/fire are clipped to a circle
        private Buddies.Cards.Art.SvgMini.Parsed _p;
        public CardLookArt(string svg, float slice, float width, bool round)
        { Svg = svg; Slice = slice; Width = width; Round = round; }
        /// <summary>The parsed vector art, built lazily and once per asset combo (pure data).</summary>
        public Buddies.Cards.Art.SvgMini.Parsed Parsed
            => _p ?? (_p = Buddies.Cards.Art.SvgMini.Parse(Svg));
    }

    /// <summary>
    /// The motion engine's parameters — ONE sampling function serving every look, mirroring
    /// look-anim.js frame(). A look reduces to one of six fx modes plus its colors.
    /// No Unity types: fully testable.
    /// </summary>
    public sealed class LookFx
    {
        // The fx modes (look-anim.js): pulse brightens the main color toward glow on a
        // 0→0.45→1→0.55→0 envelope; hue rotates it through the glow→deep→main triad; stripes ripples
        // the global x+y; rotate spins hue+brightness around the sprite center; jitter adds the
        // palette deltas at 12 fps; None uploads a still.
        public const int None = 0, Pulse = 1, Hue = 2, Stripes = 3, Rotate = 4, Jitter = 5;

        public int Mode;
        /// <summary>
        /// The default of one second applies to any LookFx built without setting Period, including
        /// NoFx.
        /// </summary>
        public float Period = 1f;       // seconds per cycle (Pulse/Hue/Rotate; Jitter's r_ lcm period)
        /// <summary>
        /// Both alphas default to 1, so an unset Pulse keeps full opacity through the whole cycle.
        /// </summary>
        public float A0 = 1f, A1 = 1f;  // Pulse alpha across (0,.45,.55,1): a0 at the ends, a1 in each dwell
        public int Steps;               // Pulse: dwell count x; Jitter: the 12 fps frame index n
        public float StripeP = 1f;      // Stripes: the CSS period p (0 = active: same-color repaint)
        public float RestAlpha = 1f;    // rest-state alpha (a); white-punched to 1 on a.on pixels
        public float Nx, Ny;            // Stripes: the sprite's normalized global x, y
        public float Phase0, On0, On1;  // Jitter: the palette's delta phase + the on-levels [on0, on1]
        public float Speed;             // Rotate: the soft-wind speed multiplier
        public float Cx, Cy;            // Rotate: sprite center minus card center (world units)
        public float[] Jit;             // Jitter: an 8-frame unit-amplitude delta LUT (resolver-sourced)

        /// <summary>
        /// This is one shared instance with public mutable fields, so writing to it changes it for
        /// every look that uses NoFx.
        /// </summary>
        public static readonly LookFx NoFx = new LookFx();
    }

    /// <summary>
    /// The POWDER-COAT FINISH: the settled, never-changing texture/coat of a card's art box, by
    /// rarity. This is the ONE place rarity's visual identity lives (Looks are rarity-free). Renders
    /// sit behind the cached Look, and plain draws the finish alone (its physical color is authored
    /// art, not a fill).
    /// No Unity types: the sheet GRADIENT is a data spec consumed by CardDrawer; the coat SVG is
    /// vendored art.
    /// </summary>
    public sealed class LookFinish
    {
        /// <summary>
        /// Coat selects the diagonal coat. Sheet is null for that finish.
        /// </summary>
        public bool Coat;
        /// <summary>An inclined multi-stop gradient for the chrome/prismatic sheet, as stop data, or
        /// null for the diagonal coat/shine: points[i]=(position 0..1, SRGB rgb), angle in degrees
        /// (0 = left→right, 90 = bottom→top, clockwise). Decoded from the wire by LookGrad.Parse.</summary>
        public LookGrad Sheet;
        /// <summary>
        /// The angle is in degrees and uses the same orientation as Sheet: 0 runs left to right and
        /// 90 runs bottom to top.
        /// </summary>
        public float SheetAngle;        // deg
        /// <summary>The universal powder-coat/shine/pulse period, seconds (CSS 10s): the diagonal coat
        /// drifts corner-to-corner over it; the uncommon cosmic pulses its emission over it.</summary>
        public float PulsePeriod;
        /// <summary>The legendary welded-iridescence linear shift: the travelling sheet's period (the
        /// JS keyframe's 2.4s).</summary>
        public float SheetPeriod;
        /// <summary>The sheet draws oversized and shifts so the bright bands ride corner to corner.</summary>
        public const float SheetScale = 2.8f;
        /// <summary>
        /// The travel distance is SheetScale minus one box width (2.8 - 1 = 1.8).
        /// </summary>
        public const float SheetTravel = 1.8f;
        /// <summary>The uncommon cosmic EMISSION opacity keyframe, mapped over PulsePeriod (the JS
        /// coatGlow: stepless 0.58→1→0.2→1→0.58). A0 = both ends, A1 = the peak.</summary>
        public float PulseA0 = 1f, PulseA1 = 1f;
    }
}

using UnityEngine;

namespace Buddies.Arena.Fx {
  /// <summary>Recipe for a core particle: ANYTHING sparseness can reach (sprite sheets,
  /// intensity-sphere flipbooks, rigid colour-ramped metal, erosion, soft-particle edges).</summary>
  public struct P2Spec {
    public Spr2 Sprite;        public Flip Book;
    public float Fps;          public bool Loop;
    public FxBlend Blend;      public Color C0, C1;   // gradient head -> tail
    /// <summary>
    /// A negative value means no ramp; Make always sets -1.
    /// </summary>
    public int Ramp;           // >= 0: rigid colour-over-lifetime ramp
    public float Size0, Size1, Life, LifeJit;
    public float Speed, SpeedJit, Drag, Gravity, Spin, Stretch, Hot, FadeIn, Up;
    public float Erode0, Erode1, Edge;       // displacement erosion, 0..~0.5
    public float Swirl, Flicker, Bounce;     // Perlin curl / intensity flutter / floor bounce
    public FloorHit Floor;
    /// <summary>
    /// Flipbook gives Fire a thinner .05 soft edge than smoke and explosions.
    /// </summary>
    public float Soft, ErodeSoft;            // per-particle overrides, 0 = default
    public bool Upright;                     // facing = velocity (flames / drips / splats)
    public const float SOFT = 0.18f;         // soft-particle fade distance for translucent classes

    /// <summary>
    /// Plain sprite defaults: Ramp -1 turns the rigid colour ramp off so C0 -&gt; C1 is used, and
    /// life and speed vary by 30% and 40%.
    /// </summary>
    public static P2Spec Make(Spr2 s, FxBlend b, Color c0, Color c1, float size0, float size1,
      float life, float speed = 0f) => new P2Spec {
        Sprite = s, Book = Flip.None, Blend = b, C0 = c0, C1 = c1, Ramp = -1,
        Size0 = size0, Size1 = size1, Life = life, LifeJit = .3f,
        Speed = speed, SpeedJit = .4f, Drag = 1.5f, Bounce = .35f,
        Soft = SoftOf(s), Upright = UprightOf(s)
      };

    /// <summary>A full-tile FLIPBOOK (intensity-sphere frame picked by life, ramp = heat/cold)</summary>
    public static P2Spec Flipbook(Flip book, FxBlend b, int ramp, float size0, float size1,
      float life, float speed) {
      // Only looping flipbooks get a frame rate (20 fps); non-looping books get Fps 0, so their
      // frame is picked by life instead.
      bool loops = Fx2Atlas.Loops(book);
      return new P2Spec {
        Sprite = Spr2.Glow, Book = book, Fps = loops ? 20 : 0, Loop = loops,
        Blend = b, C0 = Color.white, C1 = Color.white, Ramp = ramp,
        Size0 = size0, Size1 = size1, Life = life, LifeJit = .2f,
        Speed = speed, SpeedJit = .3f, Drag = 1.5f, Bounce = .35f,
        Soft = book == Flip.Smoke || book == Flip.Explosion ? SOFT : book == Flip.Fire ? .05f : 0,
        Upright = book != Flip.Energy // bolt bursts radiate; plasma burst stays round
      };
    }

    /// <summary>
    /// Only the translucent smoke, dust, steam and mist sprites get the SOFT fade distance; every
    /// other sprite returns 0, which means the default.
    /// </summary>
    public static float SoftOf(Spr2 s) => s switch {
      Spr2.SmokeA or Spr2.SmokeB or Spr2.SmokeC or Spr2.Dust or Spr2.Steam or Spr2.Puff
        or Spr2.Mist or Spr2.Breath => SOFT, _ => 0
    };
    /// <summary>
    /// Sprites listed here face their velocity; smoke, steam and mist appear in both lists, so they
    /// fade softly and also turn with travel.
    /// </summary>
    public static bool UprightOf(Spr2 s) => s switch {
      Spr2.FlameA or Spr2.FlameB or Spr2.FlameC or Spr2.Drip or Spr2.Splash or Spr2.HeatWisp
        or Spr2.SmokeA or Spr2.SmokeB or Spr2.SmokeC or Spr2.Dust or Spr2.Fireball
        or Spr2.Steam or Spr2.Puff or Spr2.Mist or Spr2.Icicle or Spr2.Breath
        or Spr2.Bolt or Spr2.SigilOmega or Spr2.SigilRune or Spr2.Omega or Spr2.Chevron
        or Spr2.Rune or Spr2.Code0 or Spr2.Code1 or Spr2.Bracket or Spr2.ArrowUp
        or Spr2.ArrowDown or Spr2.Shield or Spr2.Cracked or Spr2.Heart
        or Spr2.Bubble or Spr2.BubblePop or Spr2.Goo or Spr2.GooDrip or Spr2.AcidSplat => true,
      _ => false
    };
  }
}

/*
 * Plays the visuals for a basic strike in two phases, charge and impact, with a legacy path and a
 * V2 path. Begin sets V2Show when Fx.V2 is on. That flag then sends OnCharge to ChargeV2, OnImpact
 * to ImpactV2 and Frame to FrameV2, so Begin must run before the other callbacks for V2 to take
 * effect. Both impact paths record the impact time in Ti, then split into a miss, an immune
 * fizzle, or a layered hit. A hit has delayed follow-up shocks, crit, weak and guard accents, and
 * a flash on the defender 0.08 s later.
 */
#nullable enable
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using UnityEngine;

namespace Buddies.Arena.Moves {
  // Pulse Strike — the arena's basic: a clean upward kick and a crisp point
  // impact. The charge gathers a bright orb plus an orbiting hex glyph onto
  // the paw; the hit bursts it outward with a gem impact, with a warm burst
  // of motes.
  //
  // V2 mirrors the impact on the global Fx2 system: ring wave → code
  // column → core billboard + star flare → sparks/motes plus flickering
  // layers → one soft light flash and a bounce of light. The legacy path
  // remains when V2 is off.
  internal sealed class PulseStrikeFx : BespokeFx {
    /// <summary>
    /// Only BeginV2 sets this, and nothing clears it. If Fx.X2 is null afterwards, the V2 branches
    /// draw nothing rather than falling back to the legacy path.
    /// </summary>
    private bool V2Show;
    /// <summary>
    /// Starts at -1 so the arc window in FrameV2 stays closed, for non-negative T, until ChargeV2
    /// opens it.
    /// </summary>
    private float _uChargeUntil = -1f;
    /// <summary>
    /// Timer for Every, passed by ref with a 0.06 s period to pace the charge arcs.
    /// </summary>
    private float _uArc;
    /// <summary>
    /// Built once in BeginV2 and reused by every ChargeV2 call.
    /// </summary>
    private P2Spec _uHex, _uMote;

    public override float Linger => 0.36f;
    public override void OnCharge() {
      if (V2Show) {
        // With V2 on but no X2 system, the charge shows nothing.
        if (Fx.X2 != null) ChargeV2();
        return;
      }
      var c = Pal; var a = X.A; var eff = X.From;
      var orb = OnPaw(Fx.M.Orb(eff, c.Main, c.Core, 0.04f, 0.24f, 0.36f, FxBlend.Add, 1.7f, 0.7f), true);
      orb.GrowEase = Grow.OutQuad;
      orb.Fade = 0.30f;
      var gl = OnPaw(Fx.M.Glyph(eff, Spr.Hex, c.Main, 0.62f, 0.30f, false, FxBlend.Add), true);
      gl.R0 = 0.62f; gl.R1 = 0.18f;
      gl.GrowEase = Grow.OutCubic;
      gl.Spin = 480f;
      gl.Fade = 0.35f;
      var mote = PSpec.Make(Spr.Soft, FxBlend.Add, c.Core, Clear(c.Main), 0.11f, 0.04f, 0.32f, 0.8f);
      mote.Hot = 0.50f;
      // Sends seven motes homing, tied to the fighter's Motion and to the paw's offset from its
      // position.
      Fx.P.Homing(eff, 7, mote, a.Motion, eff - a.Motion.position, 9f, 0.55f);
      var tr = Fx.M.Trail(() => a.HandWorld(true), c.Main, c.Core, 0.20f, 0.42f);
      // A1 of 0 fades the trail to transparent at its end.
      tr.A1 = 0f; tr.Fade = 0.30f;
    }
    public override void OnImpact() {
      if (V2Show) {
        if (Fx.X2 != null) ImpactV2();
        else Ti = T;
        return;
      }
      Ti = T;
      var c = OPal; var at = X.HitPoint;
      // On a miss there is a swish 0.3 ahead of the paw and a hex glyph 0.5 beyond that, growing
      // from 0.25 to 0.55.
      if (X.Missed) {
        var tip = X.From + X.A.Forward * 0.3f;
        Swish(tip);
        var g = Fx.M.Glyph(tip + X.A.Forward * 0.5f, Spr.Hex, c.Main, 0.25f, 0.25f, false, FxBlend.Add);
        g.R1 = 0.55f; g.A0 = 0.6f;
        return;
      }
      // Immune targets get only a fizzle, before any hit feedback.
      if (X.Immune) { Fizzle(at); return; }
      float kmul = K, sk = Sk;
      var eye = ToEye(at);
      Fx.Shock(at, c.Main, 1.1f * sk, 0.28f, false, 0.14f);
      // These values are copied into locals so the delayed lambdas use the values from impact
      // time.
      Color cc = c.Core, cm = c.Main;
      int ns = N(6f);
      After(0.07f, () => {
        Fx.Shock(at, cc, 0.8f * sk, 0.24f, false, 0.1f);
        Fx.Sparks(at, cm, ns, 5.0f, eye, 1.8f, 0.08f, 0.25f);
      });
      // Weak hits add a larger third shock 0.14 s after impact, in the weak color.
      if (X.Weak) After(0.14f, () => Fx.Shock(at, ArenaColors.Weak, 1.5f * sk, 0.3f, false, 0.2f));
      var flash = Fx.M.Glyph(at, Spr.HexFill, c.Main, 0.3f * sk, 0.34f, false, FxBlend.Add);
      flash.R1 = 0.95f * sk; flash.GrowEase = Grow.OutCubic;
      flash.Spin = 70f; flash.A0 = DOME_R;
      var shards = PSpec.Make(Spr.Hex, FxBlend.Add, c.Main, Clear(c.Deep), 0.16f, 0.08f, 0.42f, 3.2f);
      shards.Drag = 3.5f; shards.Spin = 180f; shards.SpeedJit = 0.2f;
      Fx.P.RingBurst(at, N(8f), shards, eye, 0.08f);
      Fx.ImpactStar(at, c.Core, 1.0f * sk, 0.18f);
      Fx.Sparks(at, c.Core, N(14f), 6.5f, eye - X.A.Forward, 1.7f, 0.1f, 0.32f);
      var bits = PSpec.Make(Spr.Dot, FxBlend.Add, c.Core, Clear(c.Main), 0.06f, 0.02f, 0.45f, 2.6f);
      bits.Drag = 2f; bits.Hot = 0.7f;
      Fx.P.Burst(at, N(10f), bits, eye, 2f, 0.10f);
      if (X.Crit) CritAccent(at, sk);
      if (X.Weak) { WeakAccent(at, sk); Fx.P.RingBurst(at, 6, shards, Vector3.up, 0.10f); }
      if (X.Guarded) Guard.Block(X, at);
      Lit(c.Main, 0.24f * kmul);
      // gk is capped at 1. For example, kmul 1 gives 0.55, while kmul 2 gives 1.1, which is
      // clamped to 1.
      var def = X.D; Color gc = c.Main; float gk = Mathf.Min(1, 0.55f * kmul);
      After(0.08f, () => def.Flash(gc, gk));
      Fx.Motes(at, c.Main, N(5f), 1.1f);
    }

    // --- V2: gathering globe + orbiting sigil on the paw; on impact an
    //     expanding ring wave, a code column, a core billboard + star
    //     flare, sparks and motes.
    public override void Begin() { if (Fx.V2) BeginV2(); }
    /// <summary>
    /// Does work only on the V2 path, and only while Fx.X2 exists.
    /// </summary>
    protected override void Frame(float dt) { if (V2Show && Fx.X2 != null) FrameV2(dt); }

    private void BeginV2() {
      V2Show = true;
      var c = Pal;
      _uHex = P2Spec.Make(Spr2.Hex, FxBlend.Add, c.Core, Clear(c.Main), 0.13f, 0.05f, 0.34f, 0.8f);
      _uHex.Spin = 240f; _uHex.Hot = 0.45f;
      _uMote = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, c.Core, Clear(c.Main), 0.11f, 0.04f, 0.32f, 0.8f);
      _uMote.Hot = 0.55f;
    }
    private void ChargeV2() {
      var v = Fx.X2;
      var c = Pal;
      var a = X.A; var eff = X.From;
      int ramp = Fx2Kit.RampOf(c);
      var orb = Fx2Kit.OnPaw(v.M.Globe(eff, 0.24f, c.Main, c.Core, 0.36f, GlobeStyle.Orb, ramp), a, true);
      orb.R0 = 0.04f; orb.GrowTime = -1f;
      orb.GrowEase = Grow.OutQuad;
      orb.Fade = 0.30f;
      var gl = Fx2Kit.OnPaw(v.M.Sigil(eff, Spr2.SigilHex, c.Main, 0.18f, 0.30f, false), a, true);
      gl.R0 = 0.62f; gl.R1 = 0.18f;
      gl.GrowEase = Grow.OutCubic; gl.GrowTime = -1f;
      gl.Spin = 480f;
      gl.Fade = 0.35f;
      // The legacy seven homing motes become four hex particles plus four glow motes.
      v.P.Homing(eff, 4, _uHex, a.Motion, eff - a.Motion.position, 9f, 0.55f);
      v.P.Homing(eff, 4, _uMote, a.Motion, eff - a.Motion.position, 9f, 0.55f);
      v.M.Trail(() => a.HandWorld(true), c.Core, c.Main, 0.20f, 0.42f).Fade = 0.30f;
      Fx2Kit.LightAt(v, eff, c.Main, 0.55f, 1.3f, 0.42f, 0.2f, a.Motion);
      // Opens a 0.30 s window in which FrameV2 spawns arcs around the hand.
      _uChargeUntil = T + 0.30f;
    }
    private void FrameV2(float dt) {
      var v = Fx.X2;
      // Arcs spawn only inside the charge window, one per 0.06 s interval as tracked by _uArc.
      if (T < _uChargeUntil && Every(ref _uArc, 0.06f, dt)) {
        var hand = X.A.HandWorld(true);
        // The offset is Rnd(v) scaled by 0.20 plus up to 0.22 times v.R(). The arc then runs from
        // a quarter of that offset out to its full length.
        var off = Fx2Kit.Rnd(v) * ((0.20f + 0.22f * v.R()));
        v.M.Arc(hand + off * 0.25f, hand + off, Pal.Main, 0.035f, 0.06f + 0.04f * v.R());
      }
    }
    private void ImpactV2() {
      var v = Fx.X2;
      Ti = T;
      var c = OPal;
      int ramp = Fx2Kit.RampOf(c);
      // Guarded hits are anchored on DomePoint, computed from From and HitPoint. The legacy path
      // always uses HitPoint.
      var at = X.Guarded ? DomePoint(X.From, X.HitPoint) : X.HitPoint;
      if (X.Missed) {
        var tip = X.From + X.A.Forward * 0.3f;
        Swish(tip);
        // Replaces the legacy miss glyph with a single emitted particle of the same 0.25 to 0.55
        // size range.
        var g = P2Spec.Make(Spr2.HexFill, FxBlend.Add, Alpha(c.Main, 0.6f), Clear(c.Main),
          0.25f, 0.55f, 0.25f, 0);
        g.Hot = 0.3f; g.Spin = 60f; g.LifeJit = 0;
        v.P.Emit(tip + X.A.Forward * 0.5f, Vector3.zero, g);
        return;
      }
      if (X.Immune) { Fizzle(at); return; }
      float kmul = K, sk = Sk;
      var eye = ToEye(at);
      BasicHeavyV2.Shock(v, at, c.Main, c.Core, 0.14f, 1.1f * sk, 0.28f, false, 0.13f, 0.032f);
      Color cc = c.Core, cm = c.Main;
      int ns = N(6f);
      After(0.07f, () => {
        var w = Fx.X2;
        // X2 is fetched again because the system may be gone by the time this delayed callback
        // runs.
        if (w == null) return;
        BasicHeavyV2.Shock(w, at, cc, Color.white, 0.10f, 0.8f * sk, 0.24f, false, 0.10f, 0.018f);
        Fx2Kit.SparkShower(w, at, cc, cm, ns, 5.0f, eye, 1.8f);
      });
      if (X.Weak) After(0.14f, () => {
        var w = Fx.X2;
        if (w != null)
          BasicHeavyV2.Shock(w, at, ArenaColors.Weak, Color.white, 0.20f, 1.5f * sk, 0.30f, false, 0.14f, 0);
      });
      var core = v.M.Billboard(at - eye * 0.3f, Flip.Energy, 0.8f * sk, 0.28f, FxBlend.Add, ramp);
      // When RampOf gives a negative ramp, the billboard gets an explicit color from c.Main
      // instead.
      if (ramp < 0) core.Col = Fx2Kit.Op(c.Main);
      var flash = P2Spec.Make(Spr2.HexFill, FxBlend.Add, Alpha(c.Main, DOME_R), Clear(c.Main),
        0.30f * sk, 0.95f * sk, 0.34f, 0);
      flash.Spin = 70f; flash.Hot = 0.35f; flash.LifeJit = 0;
      v.P.Emit(at, Vector3.zero, flash);
      var shards = P2Spec.Make(Spr2.Hex, FxBlend.Add, c.Core, Clear(c.Main), 0.17f, 0.08f, 0.42f, 3.2f);
      shards.Drag = 3.5f; shards.Spin = 180f; shards.SpeedJit = 0.2f;
      shards.Hot = 0.50f;
      v.P.RingBurst(at, N(8f), shards, eye, 0.08f);
      var wake = shards;
      wake.Sprite = Spr2.HexFill; wake.Size0 = 0.13f; wake.Speed = 4.4f; wake.Flicker = 0.3f;
      v.P.RingBurst(at, N(5f), wake, eye, 0.05f);
      BasicHeavyV2.Code(v, at, c, N(6f), 3.2f);
      BasicHeavyV2.Star(v, at, c.Core, 1.0f * sk);
      Fx2Kit.SparkShower(v, at, c.Core, c.Main, N(14f), 6.5f, eye - X.A.Forward, 1.7f);
      var bits = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, c.Core, Clear(c.Main), 0.07f, 0.02f, 0.45f, 2.6f);
      bits.Drag = 2f; bits.Hot = 0.70f; bits.Flicker = 0.25f;
      v.P.Burst(at, N(10f), bits, eye, 2f, 0.10f);
      if (X.Crit) CritAccent(at, sk);
      if (X.Weak) {
        WeakAccent(at, sk);
        v.P.RingBurst(at, 6, shards, Vector3.up, 0.10f);
      }
      if (X.Guarded) Guard.Block(X, at);
      // One soft point flash + a bounce of light on the defender, so the
      // hit reads even if arms are still between frames.
      Fx2Kit.LightAt(v, at, Fx2Kit.Mix(c.Main, c.Core, 0.25f),
        Mathf.Min(1.4f, DOME_R * kmul), 1.8f * sk, 0.35f, 0.15f);
      // This light is weaker than the legacy 0.24 factor, since this path also adds the point
      // flash above.
      Lit(c.Main, 0.14f * kmul);
      var def = X.D; Color gc = c.Main; float gk = Mathf.Min(1, 0.55f * kmul);
      After(0.08f, () => {
        def.Flash(gc, gk);
        var w = Fx.X2;
        // The bounce light on the defender needs both the V2 system and the defender's Motion.
        // Without either, only the Flash plays.
        if (w != null && def.Motion != null)
          Fx2Kit.LightAt(w, def.CenterWorld, gc, 0.30f + 0.4f * gk, 1.3f, 0.3f, 0.25f, def.Motion, true);
      });
      // The final motes use the same color, count factor and scale as the legacy Fx.Motes call,
      // plus extra V2 parameters.
      Fx2Kit.MotesV2(v, at, c.Main, N(5f), 1.1f, 0.40f, 0.1f, 0.6f, 0.25f);
    }
  }
}

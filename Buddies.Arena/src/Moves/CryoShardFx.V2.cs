using Buddies.Arena.Fx;
using UnityEngine;

namespace Buddies.Arena.Moves {
  // CRYOSHARD V2 — the same crystalline missile drawn with the V2 renderer.
  // Charge: a small crystal twirls just off the hand. Snow homes in, mist puffs and a light follows the hand.
  // Release: an elongated crystal flies the arc with a trail, a travelling light, and snow, glint and mist
  // streams. A glint marks the launch.
  // Impact: ice shatter, star, snow bloom and shock. Unguarded targets also get a foot shock, a frost decal,
  // a flash and snow that settles on the floor. Weak hits raise three crystals at the feet.
  internal sealed partial class CryoShardFx : BespokeFx {
    private float _uMist;
    private Fx2Shape _uHeld;
    private int _uLt = -1;
    private P2Spec _usnow, _uglint, _umist;
    /// <summary>
    /// False by default, so the original path runs unless Begin found the V2 renderer enabled.
    /// </summary>
    private bool V2Show;                  // set by BeginV2; routes every phase to its V2 counterpart

    /// <summary>
    /// V2 is chosen once at Begin; every later phase checks V2Show, and does nothing at all if the
    /// V2 renderer has since gone away.
    /// </summary>
    public override void Begin() { if (Fx.V2) BeginV2(); }

    /// <summary>
    /// Tints the ice 40% of the way from the main colour toward the core colour, then applies the
    /// given alpha.
    /// </summary>
    private static Color IceV2(Pal p, float a) => BespokeFx.Alpha(Color.Lerp(p.Main, p.Core, 0.4f), a);

    // ---- setup ------------------------------------------------------------------------

    private void BeginV2() {
      V2Show = true;
      var p = Pal;
      _usnow = P2Spec.Make(Spr2.SnowA, FxBlend.Add, p.Core, Clear(p.Main), ARC, 0.06f, 0.5f, 0.6f);
      _usnow.Spin = 120f;
      _usnow.Drag = 2f;
      _usnow.Gravity = 0.3f;
      _uglint = P2Spec.Make(Spr2.IceGlint, FxBlend.Add, Color.white, Clear(p.Core), 0.13f, 0.03f, 0.28f, 0.3f);
      _uglint.Drag = 2f;
      _uglint.Flicker = 0.9f;
      _uglint.Hot = 1f;
      var mc = BespokeFx.Alpha(Color.Lerp(p.Core, Color.white, 0.3f), 0.28f); // the pale vapor wears the ice
      _umist = P2Spec.Make(Spr2.Mist, FxBlend.Normal, mc, Clear(mc), 0.16f, 0.42f, 0.5f, 0.35f);
      _umist.Swirl = 3f;
      _umist.Drag = 2f;
      _umist.FadeIn = 0.15f;
      _umist.Soft = 0.05f;
    }

    // ---- charge: a held crystal twirl + snow + mist + a light following the hand ----------

    private void ChargeV2() {
      var fx = Fx.X2;
      var p = Pal;
      var att = X.A;
      var dir = X.HitPoint - X.From;
      dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : att.Forward;
      // the held shard twirls just off the hand
      _uHeld = fx.M.Crystal(X.From, dir, IceV2(p, 0.9f), p.Core, 0.28333333f, SH, 0.32f, 1);
      _uHeld.Spin = 540f;
      _uHeld.GrowTime = 0.24f;
      _uHeld.Fade = 0.1f;
      var back = -dir * 0.25f;                // hang slightly behind the striking point
      _uHeld.OnTick = (s, k) => s.Pos = att.HandWorld(true) + back;
      _heldT = T;
      fx.P.Homing(X.From, 6, in _usnow, att.Motion, X.From - att.Motion.position, 7f, 0.6f);
      fx.P.Burst(X.From, 3, in _umist, Vector3.up, 2f, ARC);
      _uLt = Fx2Kit.LightAt(fx, X.From, Fx2Kit.Mix(p.Main, p.Core, 0.4f), 0.5f, 1.2f, 0.36f, 0f, att.Motion, false);
      // Same 0.3s charge window as the original path, written through PRISM.
      _chargeUntil = T + PRISM;
    }

    private void FrameV2(float dt) {
      var fx = Fx.X2;
      if (T < _chargeUntil)                   // cold glints bead the spindle, dying as the shard leaves
        BasicHeavyV2.Stream(fx, ref _accA, 16f, dt, X.A.HandWorld(true), in _uglint, Vector3.up, 2f, ARC);
      if (_relT >= 0f && !_gone && T - _relT < _life) {
        var p = BespokeFx.FlyAt(_q0, _q1, _dur, ARC, T - _relT);
        BasicHeavyV2.Stream(fx, ref _accA, 45f, dt, p, in _usnow, Vector3.up, 2f, 0.05f);
        BasicHeavyV2.Stream(fx, ref _accB, 30f, dt, p, in _uglint, Vector3.up, 2f, 0.06f);
        BasicHeavyV2.Stream(fx, ref _uMist, 8f, dt, p, in _umist, Vector3.up, 2f, 0.04f);
        // The light created at release rides along the flight position each frame.
        fx.L.Move(_uLt, p);
      }
    }

    // ---- release: crystal launch + snow trail + cool arc-bound light ----------------------

    private void ReleaseV2() {
      _chargeUntil = -1f;
      var fx = Fx.X2;
      var p = Pal;
      // Same 0.31s rule as the original path: only an early release cuts the held crystal short.
      if (_uHeld != null && _uHeld.Alive && T - _heldT < 0.31f) _uHeld.Kill();
      _uHeld = null;
      // The hand-following charge light fades out fast before a new light replaces the handle.
      fx.L.Fade(_uLt, 0f, 0.05f);
      var from = X.From;
      _p1 = Aim(from);
      var dir = _p1 - from;
      dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : X.A.Forward;
      float depart = SH * FxScale.W * PRISM;
      _q0 = from - dir * depart;
      _q1 = _p1 - dir * (SH * FxScale.W * 0.7f);
      _dur = Mathf.Max(0.05f, X.Travel);
      _relT = T;
      _life = _dur + (X.Missed ? 0.4f : 0.05f);

      var sh = fx.M.Crystal(_q0, dir, IceV2(p, 0.92f), p.Core, 0.28333333f, SH, _life, 1);
      // Start size equals end size, so the crystal does not grow during flight.
      sh.R0 = sh.R1;
      sh.H0 = sh.H1;
      sh.GrowTime = -1f;                                  // already elongated — no second beat mid-flight
      sh.Spin = 1100f;
      sh.Fade = 0.08f;
      sh.Bright = 1.3f;
      FlyV2(sh, _q0, _q1, _dur, ARC, true, 0.4f);

      fx.M.Trail(ShardAt, Color.white, Fx2Kit.Mix(p.Main, p.Core, 0.5f), 0.1f, _life + 0.1f);
      _uLt = Fx2Kit.LightAt(fx, from, Fx2Kit.Mix(p.Main, p.Core, 0.4f), 0.55f, 1.4f, _life + 0.1f, 0f, null, false);
      fx.P.Burst(from, 5, in _usnow, dir, 1.2f, 0.05f);
      Fx2Kit.Glint(fx, from, p.Core, 0.45f);
    }

    // ---- flight paths -----------------------------------------------------------------

    private Fx2Shape FlyV2(Fx2Shape s, Vector3 from, Vector3 to, float dur, float arc, bool orient, float past) {
      // The miss flag is captured at release, so the closure keeps that value for the whole
      // flight.
      var miss = X.Missed;
      // Duration and fade time are floored so neither the path nor the fade divides by zero.
      float d = Mathf.Max(0.04f, dur), pst = Mathf.Max(0.01f, past);
      s.OnTick = (sh, k) => {
        // On a hit the shape ends exactly on arrival; on a miss it keeps flying along the extended
        // curve.
        if (sh.Age > d && !miss) { sh.Kill(); return; }
        sh.Pos = BespokeFx.FlyAt(from, to, d, arc, sh.Age);
        if (orient) {
          // Faces the shard along its path by sampling 0.01s ahead; a near-zero step keeps the
          // last facing.
          var nx = BespokeFx.FlyAt(from, to, d, arc, sh.Age + 0.01f) - sh.Pos;
          if (nx.sqrMagnitude > 1e-8f) sh.Up = nx.normalized;
        }
        // Past arrival the alpha ramps from 1 to 0 over the past time, e.g. 0.2s beyond a 0.4s
        // fade leaves 0.5.
        if (sh.Age > d) sh.A0 = Mathf.Clamp01(1f - (sh.Age - d) / pst);
      };
      return s;
    }

    private void ImpactV2() {
      var fx = Fx.X2;
      Ti = T;
      var p = OPal;
      if (X.Missed) return;
      _gone = true;
      fx.L.Fade(_uLt, 0f, 0.06f);  // the arc light goes out on impact
      // The handle is cleared so later frames stop moving a faded light.
      _uLt = -1;
      var at = _relT >= 0f ? _p1 : Aim(X.From);
      if (X.Immune) {
        Fizzle(at);
        Fx2Kit.ShatterV2(fx, at, new Pal(0xE8EEF4, 0xAAB4C0, 0x7A8490), 5, 2.5f);
        return;
      }
      float k = K, sk = Sk;
      var dc = X.D;
      // Crit and weak hits add one extra shatter piece, 5 instead of 4.
      Fx2Kit.IceShatter(fx, at, p, X.Crit || X.Weak ? 5 : 4, 5.5f, k);
      BasicHeavyV2.Star(fx, at, p.Core, 0.9f * sk);
      // a single snowflake blooming at the hit point
      var sf = P2Spec.Make(Spr2.SnowA, FxBlend.Add, p.Core, Clear(p.Main), 0.3f * sk, 1f * sk, 0.36f, 0f);
      sf.Spin = 90f;
      sf.Hot = 0.4f;
      sf.LifeJit = 0f;
      // Emitted with zero velocity and no life jitter, so the flake blooms in place for exactly
      // 0.36s.
      fx.P.Emit(at, Vector3.zero, in sf);
      BasicHeavyV2.Shock(fx, at, p.Main, Color.white, 0.15f, DOME_R * sk, 0.22f, false, 0.1f, 0.02f);
      if (!X.Guarded) {
        var feet = dc.FeetWorld;
        BasicHeavyV2.Shock(fx, feet, p.Main, p.Core, 0.2f, 1.35f * sk, 0.36f, true, ARC, 0f);
        fx.M.Decal(feet, DecalKind.Frost, IceV2(p, 0.8f), p.Core, 1.2f * sk, 2.4f, 0.3f, 1.6f);
        var fc = p.Main; float fk = Mathf.Min(0.8f, 0.45f * k);
        After(0.08f, () => dc.Flash(fc, fk, 0.5f));
        // Settle makes the flecks rest on the floor; the copy leaves the flight snow spec
        // unchanged.
        var us = _usnow; us.Life = 0.9f; us.Speed = 0.4f; us.Floor = FloorHit.Settle;
        fx.P.Burst(dc.CenterWorld, N(8f), in us, Vector3.up, 2f, 0.45f);
      }
      if (X.Crit) CritAccent(at, sk);
      if (X.Weak) {
        WeakAccent(at, sk);
        BasicHeavyV2.IceBurst(fx, at, p, 10, 7f);
        var ft = dc.FeetWorld;
        var eye = ToEye(ft);
        for (int i = 0; i < 3; i++) {
          var o = BespokeFx.Round(eye, 1.6f + i * 1.5f) * 1.05f;
          var h = 0.55f + 0.15f * i;
          var ic = fx.M.Crystal(ft + o, Vector3.up + o * 0.5f, IceV2(p, DOME_R), p.Core, 0.33f, h,
                                0.65f, 3);
          // Each crystal starts at PRISM times its final height and grows up from there.
          ic.H0 = h * PRISM;
          ic.Fade = 0.35f;
        }
      }
      if (X.Guarded) Guard.Block(X, at);
      // The V2 path uses a weaker overall light pulse than the original, 0.13 against 0.22.
      Lit(p.Main, 0.13f * k, 0.35f);
    }
  }
}

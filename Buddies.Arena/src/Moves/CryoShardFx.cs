using Buddies.Arena.Fx;
using UnityEngine;

namespace Buddies.Arena.Moves {
  // CryoShard — an ice projectile.
  // Charge: a spinning spike is held just behind the hand while snow homes in on it.
  // Release: the spike and a soft glow fly a shallow arc, leaving a trail and snow/glint streams.
  // Impact: shatter, star, snow bloom and shock ring. Unguarded targets also get a shock at their feet,
  // a frost decal, a flash and settling snow. Weak hits raise three icicles, and immune targets fizzle.
  // Once BeginV2 has run, every phase is handed to its V2 counterpart.
  internal sealed partial class CryoShardFx : BespokeFx {
    private float _dur, _life;
    private float _accA, _accB, _heldT;
    private Vector3 _q0, _q1, _p1;
    private bool _gone;
    private FxShape _held;
    private PSpec _snow, _glint;
    private float _relT = -1f;

    public override float Linger => 0.4f;

    // Length of the charge glint stream; also how far behind the cast point the shard sets off.
    private const float PRISM = 0.3f;
    private float _chargeUntil = -1f;

    public override void OnCharge() {
      if (V2Show) { if (Fx.X2 != null) ChargeV2(); return; }
      var p = Pal;
      var att = X.A;
      var dir = X.HitPoint - X.From;
      dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : att.Forward;
      _held = Fx.M.Spike(X.From, dir, p.Main, p.Core, SR, SH, 0.32f, FxBlend.Normal);
      _held.Spin = 540f;
      _held.GrowEase = Grow.OutBack;
      _held.Fade = 0.1f;
      var back = -dir * 0.25f; // hang slightly behind the striking point
      _held.OnTick = (s, k) => s.Pos = att.HandWorld(true) + back;
      _heldT = T;
      _snow = PSpec.Make(Spr.Snow, FxBlend.Add, p.Core, Clear(p.Main), ARC, 0.06f, 0.5f, 0.6f);
      _snow.Spin = 120f;
      _snow.Drag = 2f;
      _snow.Gravity = 0.3f;
      _glint = PSpec.Make(Spr.Star4, FxBlend.Add, Color.white, Clear(p.Core), 0.14f, 0.02f, 0.25f, 0.3f);
      _glint.Drag = 2f; // decelerated specks, not a shower
      Fx.P.Homing(X.From, 6, in _snow, att.Motion, X.From - att.Motion.position, 7f, 0.6f);
      Fx.Motes(X.From, p.Core, 3, 0.4f, 0.2f, 0.18f, 0.4f, 0.1f);
      _chargeUntil = T + 0.3f;
    }
    private const float SR = 0.085f, SH = 0.46f, ARC = 0.12f;

    public override void OnRelease() {
      if (V2Show) { if (Fx.X2 != null) ReleaseV2(); return; }
      _chargeUntil = -1f;
      var p = Pal;
      // The held spike is killed only if release comes within 0.31s of charge start; otherwise it
      // runs out its own 0.32s life, so no second spike overlaps the thrown one.
      if (_held != null && _held.Alive && T - _heldT < 0.31f) _held.Kill();
      _held = null;
      var from = X.From;
      _p1 = Aim(from);
      var dir = _p1 - from;
      dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : X.A.Forward;
      // The shard departs behind the cast point by its height times PRISM, so the tip rather than
      // the base sits at the hand at launch.
      float depart = SH * FxScale.W * PRISM;
      _q0 = from - dir * depart;
      // The flight ends 0.7 of the shard's height short of the aim point, so the tip, not the
      // centre, meets the target.
      _q1 = _p1 - dir * (SH * FxScale.W * 0.7f);
      // Travel is floored at 0.05s so a zero or negative travel time cannot collapse the arc.
      _dur = Mathf.Max(0.05f, X.Travel);
      _relT = T;
      // A missed shard lives 0.4s past its travel time to fly on and fade; a hit one ends 0.05s
      // after arrival.
      _life = _dur + (X.Missed ? 0.4f : 0.05f);

      var sh = Fx.M.Spike(_q0, dir, p.Main, p.Core, SR, SH, _life, FxBlend.Normal);
      sh.H0 = sh.H1 = SH;
      sh.Spin = 1100f;
      sh.Fade = 0.08f;
      Fly(sh, _q0, _q1, _dur, ARC, true, 0.4f);

      var star = Fx.M.Glyph(from, Spr.Soft, p.Main, 0.42f, _life, false, FxBlend.Add);
      star.A0 = 0.5f;
      star.Fade = 0.1f;
      Fly(star, from, _p1, _dur, ARC, false, 0.4f);

      Fx.M.Trail(ShardAt, p.Main, p.Core, 0.1f, _life + 0.1f, 0.016f);
      Fx.P.Burst(from, 5, in _snow, dir, 1.2f, 0.05f);
    }
    /// <summary>
    /// Once impact has happened, the trail's sample time is capped at the flight duration so it
    /// stays pinned at the end of the arc instead of drifting on.
    /// </summary>
    private Vector3 ShardAt() => BespokeFx.FlyAt(_q0, _q1, _dur, ARC, Mathf.Min(T - _relT, _gone ? _dur : _life));

    protected override void Frame(float dt) {
      if (V2Show) { if (Fx.X2 != null) FrameV2(dt); return; }
      // _accA is shared with the flight snow stream; the charge window ends before release in
      // normal use, so the two never feed it at once.
      if (T < _chargeUntil) // cold glints bead the spindle, dying as the shard leaves
        Stream(ref _accA, 16f, dt, X.A.HandWorld(true), in _glint, Vector3.up, 2f, ARC);
      // Streams run only after release, until impact or the end of the shard's life, whichever
      // comes first.
      if (_relT >= 0f && !_gone && T - _relT < _life) {
        var p = BespokeFx.FlyAt(_q0, _q1, _dur, ARC, T - _relT);
        Stream(ref _accA, 45f, dt, p, in _snow, Vector3.up, 2f, 0.05f);
        Stream(ref _accB, 30f, dt, p, in _glint, Vector3.up, 2f, 0.06f);
      }
    }

    public override void OnImpact() {
      if (V2Show) {
        if (Fx.X2 != null) { ImpactV2(); return; }
        Ti = T;
        return;
      }
      Ti = T;
      var p = OPal;
      // A miss draws nothing here; the shard already flies on and fades on its own.
      if (X.Missed) return;
      _gone = true;
      // If impact arrives without a release, the aim point is computed on the spot so effects
      // still land on the target.
      var at = _relT >= 0f ? _p1 : Aim(X.From);
      // Immune hits use a fixed grey palette rather than the move's colours and skip every other
      // impact effect.
      if (X.Immune) { Fizzle(at); Fx.Shatter(at, new Pal(0xE8EEF4, 0xAAB4C0, 0x7A8490), 5, 2.5f); return; }
      float k = K, sk = Sk;
      var dc = X.D;
      Fx.Shatter(at, p, N(16f), 5.5f);
      Fx.ImpactStar(at, p.Core, 0.9f * sk, 0.18f);
      var sf = Fx.M.Glyph(at, Spr.Snow, p.Core, 0.3f * sk, 0.36f, false, FxBlend.Add);
      sf.R1 = 1f * sk;
      sf.Spin = 90f;
      sf.GrowEase = Grow.OutCubic;
      Fx.Shock(at, p.Main, DOME_R * sk, 0.22f, false, 0.1f);
      // Foot shock, decal, flash and settling snow are all reserved for unguarded hits; guarded
      // hits get the block effect instead.
      if (!X.Guarded) {
        var feet = dc.FeetWorld;
        Fx.Shock(feet, p.Main, 1.35f * sk, 0.36f, true, 0.2f);
        Fx.M.Decal(feet, p.Core, p.Main, 0.3f, 1.2f * sk, 1.5f, FxBlend.Glow, 0f, 0f, 0.75f).A0 = 0.7f;
        var fc = p.Main; float fk = Mathf.Min(0.8f, 0.45f * k);
        After(0.08f, () => dc.Flash(fc, fk, 0.5f));
        // _snow is a struct copy, so changing its life and speed here leaves the flight stream
        // spec untouched.
        var sn = _snow; sn.Life = 0.9f; sn.Speed = 0.4f; // longer-lived flecks settling on the ground
        Fx.P.Burst(dc.CenterWorld, N(8f), in sn, Vector3.up, 2f, 0.45f);
      }
      if (X.Crit) CritAccent(at, sk);
      if (X.Weak) {
        WeakAccent(at, sk);
        Fx.Shatter(at, p, 10, 7f);
        // Three rising icicles at the target's feet.
        var ft = dc.FeetWorld;
        var eye = ToEye(ft);
        for (int i = 0; i < 3; i++) {
          // Each icicle sits at an increasing angle around the eye-facing direction, 1.6, 3.1 and
          // 4.6, scaled out by 1.05.
          var o = BespokeFx.Round(eye, 1.6f + i * 1.5f) * 1.05f;
          var ic = Fx.M.Spike(ft + o, Vector3.up + o * 0.5f, p.Main, p.Core, 0.1f, 0.55f + 0.15f * i, 0.65f, FxBlend.Normal);
          ic.Fade = 0.35f;
        }
      }
      if (X.Guarded) Guard.Block(X, at);
      Lit(p.Main, 0.22f * k, 0.35f);
    }
  }
}

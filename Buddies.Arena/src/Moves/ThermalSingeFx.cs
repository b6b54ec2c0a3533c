/*
 * Plays a small fire-ball move effect through the charge, release, per-frame and impact callbacks.
 * Begin chooses one of two rendering paths, and each later callback branches on that choice; the
 * V2 branches do nothing while Fx.X2 is null. Charge puts a glowing ball at the paw and streams
 * flame until _chargeUntil. Release records the start point, end point, release time, flight time
 * and lifetime, and Frame and BallAt use these to place the ball along the shared FlyAt arc.
 * Impact reuses the same values, and it fills in short defaults when no release has run (_relT
 * still below zero).
 */
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using UnityEngine;

namespace Buddies.Arena.Moves;

// 火系基础「热息攻击」的专属特效：
// 蓄力 → 在掌心聚一团小火球 + 喷口里溅出几苗小火舌
// 发射 → 一颗翻着火舌的小火球飞向对面
// 命中 → 橙红一闪、火舌卷曲着炸开、地上落一块黑色热灼痕

internal sealed class ThermalSingeFx : BespokeFx
{
    /// <summary>
    /// Shared arc parameter given to every Fly and FlyAt call, so the ball, glow, trail and flight
    /// streams all follow one path.
    /// </summary>
    const float ARC = 0.25f;

    /// <summary>
    /// Flight time from release to target; _life is that time plus a tail that is longer on a miss.
    /// </summary>
    float _dur;
    float _life;
    /// <summary>
    /// Carry counters passed by ref to Stream, which keeps them across frames; _accA is used for
    /// both the paw stream and the flight stream.
    /// </summary>
    float _accA, _accB;
    /// <summary>
    /// Time the held shapes were made; release kills them only while they are under 0.31 s old.
    /// </summary>
    float _heldT;
    Vector3 _p0, _p1;
    /// <summary>
    /// Set on a hit: BallAt then clamps to arrival time, and the legacy flight streams stop.
    /// </summary>
    bool _gone;
    FxShape _held;
    PSpec _lick;
    PSpec _ember;

    /// <summary>
    /// Fixed once in Begin; every callback branches on it.
    /// </summary>
    bool V2Show;
    Fx2Shape _uHeld;
    Fx2Shape _uHeldB;
    Fx2Projectile _uBall;
    float _uLick;
    P2Spec _ulick;

    /// <summary>
    /// The -1 values mean: no charge stream, not yet released, and no paw light handle.
    /// </summary>
    float _chargeUntil = -1f;
    float _relT = -1f;
    int _uPawLt = -1;

    public override float Linger => 0.38f;

    public override void Begin()
    {
        if (Fx.V2) BeginV2();
    }

    void BeginV2()
    {
        V2Show = true;
        Pal p = Pal;
        // Built once here and reused on every frame by FrameV2's paw stream.
        _ulick = BasicHeavyV2.Fire(p, Fx2Kit.RampOf(p), 0.18f, 0.30f, 0.34f, 1.2f);
        _ulick.Drag = 2f;
    }

    public override void OnCharge()
    {
        if (V2Show) { if (Fx.X2 != null) ChargeV2(); return; }
        Pal p = Pal;

        // 掌心的小火球呼吸。
        _held = OnPaw(Fx.M.Orb(X.From, p.Main, p.Core, 0.040f, 0.22f, 0.32f, FxBlend.Add,
            1.6f, 0.75f), true, Vector3.zero);
        _held.GrowEase = Grow.OutQuad;
        _held.Fade = 0.15f;
        _heldT = T;

        // 掌心在冒的小火舌。
        _lick = PSpec.Make(Spr.Flame, FxBlend.Add, p.Core, Clear(p.Deep),
            0.20f, 0.26f, 0.32f, 1.2f);
        _lick.Gravity = -3f; _lick.Drag = 2f; _lick.Hot = 0.5f;
        // 火星子。
        _ember = PSpec.Make(Spr.Dot, FxBlend.Add, p.Core, p.Main,
            0.06f, 0.02f, 0.5f, 0.6f);
        _ember.Gravity = -1.2f; _ember.Drag = 1.5f;
        _ember.Hot = 0.9f; _ember.LifeJit = 0.4f;
        // Frame keeps streaming flame from the paw for 0.3 s after charge.
        _chargeUntil = T + 0.3f;
        Lit(p.Main, 0.08f, 0.3f);
    }

    void ChargeV2()
    {
        Fx2 x = Fx.X2;
        Pal p = Pal;
        FighterView a = X.A;
        int rp = Fx2Kit.RampOf(p);

        // 掌心的小火球 + 一团火苗。
        _uHeld = Fx2Kit.OnPaw(x.M.Globe(X.From, 0.16f, p.Main, p.Core, 0.32f, GlobeStyle.Sun, rp),
            a, true, Vector3.zero);
        _uHeld.R0 = 0.04f;
        _uHeld.GrowTime = -1f;
        _uHeld.GrowEase = Grow.OutQuad;
        _uHeld.Fade = 0.15f;
        _uHeldB = Fx2Kit.OnPaw(x.M.Billboard(X.From, Flip.Fire, 0.55f, 0.32f, FxBlend.Add, rp),
            a, true, Vector3.up * 0.08f);
        _uHeldB.R0 = 0.12f;
        _uHeldB.GrowTime = 0.24f;
        // When RampOf gives a negative value, the fire billboard gets an explicit colour from the
        // palette.
        if (rp < 0) _uHeldB.Col = Fx2Kit.Op(p.Main);
        _heldT = T;

        // 火星子往掌心汇。
        P2Spec e = P2Spec.Make(Spr2.Ember, FxBlend.Add, Color.white, Color.white,
            0.07f, 0.03f, 0.45f, 1.2f);
        Fx2Kit.Tint(ref e, p, rp, 1f);
        e.Hot = 0.9f; e.Flicker = 0.5f;
        // Six embers home in on the paw point, offset by where the paw sits relative to the
        // fighter's Motion transform.
        x.P.Homing(X.From, 6, e, a.Motion, X.From - a.Motion.position, 10f, 0.7f);
        x.D.Haze(X.From + Vector3.up * 0.2f, 0.6f, 0.01f, 0.34f, 1.3f);
        // The light handle is kept so that ReleaseV2 can fade it out.
        _uPawLt = Fx2Kit.LightAt(x, X.From, Fx2Kit.Mix(p.Main, p.Core, 0.3f),
            0.5f, 1.3f, 0.4f, 0.3f, a.Motion, false);
        _chargeUntil = T + 0.3f;
        Lit(p.Main, 0.05f, 0.3f);
    }

    public override void OnRelease()
    {
        if (V2Show) { if (Fx.X2 != null) ReleaseV2(); return; }
        _chargeUntil = -1f;
        Pal p = Pal;
        // 掌心的小火球别滞留。
        if (_held != null && _held.Alive && T - _heldT < 0.31f) _held.Kill();
        _held = null;

        _p0 = X.From;
        _p1 = Aim(_p0);
        // Floors travel at 0.05 s, so X.Travel of 0 still gives a short, non-zero flight.
        _dur = Mathf.Max(0.05f, X.Travel);
        _relT = T;
        // Example: with travel 0.4, a hit gives _life 0.46 and a miss gives 0.75.
        _life = _dur + (X.Missed ? 0.35f : 0.06f);

        FxShape ball = Fx.M.Orb(_p0, p.Main, p.Core, 0.24f, 0.28f, _life,
            FxBlend.Add, 1.5f, 0.8f);
        ball.Fade = 0.12f;
        Fly(ball, _p0, _p1, _dur, ARC, false, 0.30f);

        // 火球背后的那道炎光。
        FxShape glow = Fx.M.Glyph(_p0, Spr.Soft, p.Main, 0.62f, _life,
            false, FxBlend.Add);
        glow.A0 = 0.55f;
        glow.Fade = 0.12f;
        Fly(glow, _p0, _p1, _dur, ARC, false, 0.30f);

        // 尾巴。
        Fx.M.Trail(BallAt, p.Main, p.Core, 0.26f, _life + 0.08f, 0.016f);

        Fx.Flames(_p0, p, 5, 2f, 0.22f, ARC, 0.05f, X.A.Forward, 0.8f);
    }

    void ReleaseV2()
    {
        _chargeUntil = -1f;
        Fx2 x = Fx.X2;
        Pal p = Pal;
        int rp = Fx2Kit.RampOf(p);
        // 掌心的小火球别滞留。
        if (_uHeld != null && _uHeld.Alive && T - _heldT < 0.31f) _uHeld.Kill();
        if (_uHeldB != null && _uHeldB.Alive && T - _heldT < 0.31f) _uHeldB.Kill();
        _uHeld = _uHeldB = null;
        // Fades the paw light to zero over 0.06 s, then clears the handle so it is not reused.
        x.L.Fade(_uPawLt, 0f, 0.06f);
        _uPawLt = -1;

        _p0 = X.From;
        _p1 = Aim(_p0);
        _dur = Mathf.Max(0.05f, X.Travel);
        _relT = T;
        _life = _dur + (X.Missed ? 0.35f : 0.06f);

        // The projectile outlives _life by 0.1 s; FrameV2 ends it explicitly once _life has
        // passed.
        _uBall = Fx2Projectile.Launch(x, "Thermal", p, _p0, 1.05f, _life + 0.1f);
        P2Spec f = BasicHeavyV2.Fire(p, rp, 0.18f, 0.30f, 0.30f, 2f);
        f.Drag = 2.5f;
        x.P.Burst(_p0, 5, f, X.A.Forward, 0.8f, 0.05f);
    }

    /// <summary>火球当前所在的位置（爆掉后停在落点）。</summary>
    Vector3 BallAt() => FlyAt(_p0, _p1, _dur, ARC, Mathf.Min(T - _relT, _gone ? _dur : _life));

    protected override void Frame(float dt)
    {
        if (V2Show) { if (Fx.X2 != null) FrameV2(dt); return; }
        // 掌心在冒火舌。
        if (T < _chargeUntil)
            Stream(ref _accA, 45f, dt, X.A.HandWorld(true), _lick, Vector3.up, 1.2f, 0.06f);

        // 火球飞的时候，背后拖两缕零散的小火舌，再甩几颗火星。
        if (_relT >= 0f && !_gone && T - _relT < _life)
        {
            Vector3 at = FlyAt(_p0, _p1, _dur, ARC, T - _relT);
            Stream(ref _accA, 70f, dt, at, _lick, Vector3.up, 1.4f, 0.05f);
            Stream(ref _accB, 40f, dt, at, _ember, Vector3.up, 2f, 0.08f);
        }
    }

    void FrameV2(float dt)
    {
        // 掌心在冒火舌。
        if (T < _chargeUntil)
            BasicHeavyV2.Stream(Fx.X2, ref _uLick, 40f, dt, X.A.HandWorld(true), _ulick, Vector3.up, 1.2f, 0.06f);

        // Moves the projectile along the arc until _life, then asks it to end over 0.2 s.
        if (_uBall != null && _uBall.Alive && _relT >= 0f)
        {
            float t = T - _relT;
            if (t < _life) _uBall.Move(FlyAt(_p0, _p1, _dur, ARC, t), dt);
            else _uBall.End(0.2f);
        }
    }

    public override void OnImpact()
    {
        // Even without Fx.X2, Ti is recorded so the impact time stays set.
        if (V2Show) { if (Fx.X2 != null) ImpactV2(); else Ti = T; return; }
        Ti = T;
        Pal p = OPal;
        // Without a release, the effect aims from X.From with a 0.05 s flight, so the miss and hit
        // paths still have valid points.
        if (_relT < 0f) { _p0 = X.From; _p1 = Aim(_p0); _dur = 0.05f; _life = 0.1f; }

        if (X.Missed)
        {
            // 没打中：火舌溅出去、一缕黑烟，没有爆炸。
            Vector3 end = FlyAt(_p0, _p1, _dur, ARC, _life);
            Pal pp = p;
            After(Mathf.Max(0f, _life - _dur - 0.05f), () =>
            {
                Fx.Flames(end, pp, 6, 1.6f, 0.2f, 0.30f, 0.1f, null, 2f);
                Fx.Smoke(end, new Color(0.30f, 0.24f, 0.22f), 2, 0.5f, 0.7f);
            });
            return;
        }

        // Stops the flight visuals and pins BallAt to the target.
        _gone = true;
        // The burst is placed at the aimed end point, not at the ball's sampled position.
        Vector3 at = _p1;

        if (X.Immune)
        {
            // 对方不吃火，火球撞上去只剩一声「嗤」。
            Fizzle(at);
            Fx.Smoke(at, new Color(0.3f, 0.26f, 0.25f), 2, 0.4f, 0.6f);
            return;
        }

        // gr scales the light strength, and sk scales the burst sizes.
        float gr = K, sk = Sk;
        Vector3 eye = ToEye(at);
        // 一颗白热的火球越炸越大、越透越淡 → 翻着火舌的碎块 → 火环。
        Fx.M.Orb(at, p.Main, Color.white, 0.20f, 0.62f * sk, 0.20f, FxBlend.Add, 1.4f, 0.9f).Fade = 0.7f;

        Fx.Flames(at, p, N(18f), 3.4f, 0.36f, 0.5f, 0.16f, eye, 2f);
        PSpec f = PSpec.Make(Spr.Flame, FxBlend.Add, p.Core, Clear(p.Deep),
            0.30f, 0.42f, 0.34f, 4.2f);
        f.Drag = 3.2f; f.Gravity = -2f; f.Hot = 0.55f;
        Fx.P.RingBurst(at, N(10f), f, eye, 0.08f);
        Fx.Embers(at, p, N(12f), 0.4f);

        Fx.ImpactStar(at, p.Core, 0.95f * sk, 0.18f);
        Fx.Shock(at, p.Main, 0.9f * sk, 0.22f, false, 0.12f);

        // The count is worked out now and captured by the delayed smoke.
        int ns = N(3f);
        After(0.06f, () => Fx.Smoke(at + Vector3.up * 0.3f,
            new Color(0.25f, 0.18f, 0.16f), ns, 0.7f, 1f));

        // A scorch mark is left at the defender's feet only when the hit was not guarded.
        if (!X.Guarded)
            Fx.M.Decal(X.D.FeetWorld, new Color(0.12f, 0.07f, 0.05f),
                p.Deep, 0.55f, 0.75f, 1.2f, FxBlend.Normal, 0f, 0f, 0.7f).A0 = 0.6f;

        if (X.Crit) CritAccent(at, sk);
        // A weak hit adds a rising flame column and an upward burst of 16 flames at the feet.
        if (X.Weak)
        {
            WeakAccent(at, sk);
            Vector3 fw = X.D.FeetWorld;
            Fx.Flames(fw, p, 16, 5.5f, 0.42f, 0.55f, 0.35f, Vector3.up, 0.5f);
            Fx.M.Pillar(fw, p.Main, p.Core, 0.45f, 2.2f, 0.42f, FxBlend.Add);
        }

        // The guard visual is played after all the hit effects.
        if (X.Guarded) Guard.Block(X, at);
        Lit(p.Main, 0.28f * gr, 0.4f);
    }

    void ImpactV2()
    {
        Fx2 x = Fx.X2;
        Ti = T;
        Pal p = OPal;
        int rp = Fx2Kit.RampOf(p);
        // Same fallback as the legacy path, for an impact that comes without a release.
        if (_relT < 0f) { _p0 = X.From; _p1 = Aim(_p0); _dur = 0.05f; _life = 0.1f; }

        if (X.Missed)
        {
            // 没打中：火舌溅出去、一缕黑烟，没有爆炸。
            Vector3 end = FlyAt(_p0, _p1, _dur, ARC, _life);
            Pal pp = p;
            int rr = rp;
            After(Mathf.Max(0f, _life - _dur - 0.05f), () =>
            {
                Fx2 x2 = Fx.X2;
                // Fx.X2 is checked again inside the delay, because it may have become null by
                // then.
                if (x2 != null) PuffV2(x2, end, pp, rr);
            });
            return;
        }

        _gone = true;
        // Tells the projectile it struck, before the burst is built.
        if (_uBall != null) _uBall.Hit();
        Vector3 at = _p1;

        if (X.Immune)
        {
            // 对方不吃火，火球撞上去只剩一声「嗤」。
            Fizzle(at);
            Fx2Kit.Smoke(x, at, new Color(0.3f, 0.26f, 0.25f, 0.55f), 2, 0.45f, 0.7f);
            return;
        }

        float gr = K, sk = Sk;
        Vector3 eye = ToEye(at);

        // 爆炸火团 + 白热一闪。
        Fx2Shape boom = x.M.Billboard(at - eye * 0.6f + Vector3.up * 0.1f, Flip.Explosion,
            1.2f * sk, 0.55f, FxBlend.Add, rp);
        // The same negative-ramp colour fallback as the charge billboard.
        if (rp < 0) boom.Col = Fx2Kit.Op(p.Main);
        P2Spec flash = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, Color.white, Clear(p.Core),
            0.6f * sk, 1.1f * sk, 0.16f, 0f);
        flash.Hot = 1f; flash.LifeJit = 0f;
        x.P.Emit(at, Vector3.zero, flash);

        // 火环 + 翻着火舌的碎块。
        P2Spec ring = BasicHeavyV2.Fire(p, rp, 0.30f, 0.44f, 0.34f, 4.2f);
        ring.Drag = 3.2f; ring.Gravity = -2f; ring.Hot = 0.5f; ring.Upright = false;
        x.P.RingBurst(at, N(10f), ring, eye, 0.08f);
        P2Spec f = BasicHeavyV2.Fire(p, rp, 0.32f, 0.5f, 0.5f, 3.4f);
        f.Gravity = -3.4f; f.Drag = 2.4f; f.SpeedJit = 0.5f;
        x.P.Burst(at, N(14f), f, eye, 2f, 0.16f);
        Fx2Kit.Drips(x, at, p, rp, N(6f), 3f, 0.1f);
        Fx2Kit.Embers(x, at, p, rp, N(12f), 0.4f);

        BasicHeavyV2.Star(x, at, p.Core, 0.95f * sk);
        BasicHeavyV2.Shock(x, at, p.Main, p.Core, 0.15f, 0.9f * sk, 0.22f, false, 0.1f, 0.024f);
        x.D.Haze(at + Vector3.up * 0.2f, 1f * sk, 0.014f, 1f, 1.3f);

        int ns = N(3f);
        // The smoke is placed behind the impact point and raised 0.3, then emitted 0.06 s later.
        Vector3 sm = Fx2Kit.Behind(x, at, 0.35f) + Vector3.up * 0.3f;
        After(0.06f, () =>
        {
            Fx2 x2 = Fx.X2;
            if (x2 != null) Fx2Kit.Smoke(x2, sm, new Color(0.25f, 0.18f, 0.16f, 0.6f), ns, 0.75f, 1.2f);
        });
        // Light strength is capped: sk 2 gives min(1.5, 1.9) = 1.5, while its range still grows to
        // 3.8.
        Fx2Kit.LightAt(x, at, Fx2Kit.Mix(p.Main, p.Core, 0.35f), Mathf.Min(1.5f, 0.95f * sk),
            1.9f * sk, 0.5f, 0.3f, null, false);

        if (!X.Guarded)
            x.M.Decal(X.D.FeetWorld, DecalKind.Scorch, new Color(0.1f, 0.06f, 0.04f, 0.8f),
                p.Main, 0.65f * sk, 2.4f, 0.2f, 1.6f);

        if (X.Crit) CritAccent(at, sk);
        if (X.Weak)
        {
            WeakAccent(at, sk);
            Vector3 fw = X.D.FeetWorld;
            Fx2Shape col = x.M.Column(fw, 0.45f, 2.2f, p.Main, p.Core, 0.42f, ColumnStyle.Fire, rp);
            col.H0 = 0.66f;
            col.Col.a = 0.7f;
            P2Spec up = BasicHeavyV2.Fire(p, rp, 0.42f, 0.6f, 0.45f, 5.5f);
            x.P.Burst(fw, 16, up, Vector3.up, 0.5f, 0.35f);
        }

        if (X.Guarded) Guard.Block(X, at);
        // This path uses a weaker camera light (0.17 against 0.28), as the point light above adds
        // to the glow.
        Lit(p.Main, 0.17f * gr, 0.4f);
    }

    /// <summary>没打中时落点溅出的火舌、黑烟和一点余光。</summary>
    void PuffV2(Fx2 x, Vector3 end, Pal p, int rp)
    {
        // A small six-flame burst with light drag and a short, faint light; there is no explosion.
        P2Spec f = BasicHeavyV2.Fire(p, rp, 0.2f, 0.32f, 0.3f, 1.6f);
        f.Drag = 2.2f;
        x.P.Burst(end, 6, f, Vector3.up, 1.6f, 0.1f);
        Fx2Kit.Smoke(x, end, new Color(0.3f, 0.24f, 0.22f, 0.5f), 2, 0.5f, 0.8f);
        Fx2Kit.LightAt(x, end, p.Main, 0.4f, 1.1f, 0.2f, 0.3f, null, true);
    }
}

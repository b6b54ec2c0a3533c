/*
 * Drives a ground-eruption effect through the charge, release, per-frame and impact callbacks,
 * with a second rendering path chosen once in Begin when Fx.V2 is set; after that every callback
 * hands off to its V2 twin and returns. Release fixes the eruption spot _f and opens a fissure
 * that widens over the travel time. In the V2 path it also adds a pool light that FrameV2
 * brightens until impact. Impact raises the column, launches blobs whose landing time and spot are
 * solved in advance and queued in _splT/_splP, and opens a rain window. Frame then emits the
 * charge and rain streams and fires each queued splash once its time comes; OnImpact picks _f
 * itself if no release ran first.
 */
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using UnityEngine;

namespace Buddies.Arena.Moves;

/// <summary>Lava Burst (Geyser). A glowing fissure opens and widens at the foe's feet, cracks
/// radiating out, and then erupts: a flaming column with molten blobs that arc out and splash
/// where they land, under a short rain of ember specks. Vulnerable foes get a second column
/// from the same spot. A miss erupts at the would-be mark.</summary>
internal sealed class MagmaBurstFx : BespokeFx
{
    /// <summary>
    /// Upper bound on blobs per eruption and the size of the splash queue; blob counts are clamped
    /// to it.
    /// </summary>
    private const int BLOBS = 8;
    /// <summary>
    /// Used both to scale the emitted blob gravity and to solve each blob's fall time, so the
    /// queued splash matches the particle's arc.
    /// </summary>
    private const float G = 26f; // world g
    /// <summary>
    /// Pending splash times and positions, filled in parallel up to _splN; a time is set to -1 once
    /// its splash fires, so it fires only once.
    /// </summary>
    private readonly float[] _splT = new float[BLOBS];
    private readonly Vector3[] _splP = new Vector3[BLOBS];
    private int _splN;
    /// <summary>
    /// -1 marks these as unset: the charge and rain streams stay off while their marks are not
    /// above T, and OnImpact reads a negative _relT as no release having run.
    /// </summary>
    private float _chargeUntil = -1, _relT = -1, _rainUntil = -1, _dur;
    /// <summary>
    /// Emission accumulators passed by ref to Stream, one per stream, carried from frame to frame.
    /// </summary>
    private float _accLick, _accRain;
    /// <summary>
    /// Eruption ground point, set at release or, without a release, at impact; rain and splashes
    /// are placed relative to it.
    /// </summary>
    private Vector3 _f;
    private PSpec _lick, _rain, _blob;

    // V2 — authored spec fields: flames lick at the attacker's feet during charge, embers and
    // drips rain over the eruption, molten blobs splash where they land, and a pool light under
    // the fissure is faded over the travel until the impact puts it out.
    private bool V2Show;
    /// <summary>
    /// Accumulator for the V2 drip stream.
    /// </summary>
    private float _uDrop;
    private P2Spec _ulick, _urain, _udrop, _ublob;
    /// <summary>
    /// Handles for the V2 pool light and haze, -1 when none is held; ImpactV2 releases both and
    /// resets them.
    /// </summary>
    private int _uPoolLt = -1, _uPoolHz = -1;

    public override float Linger => 0.8f;

    public override void OnCharge()
    {
        // Once BeginV2 has run, the first path is skipped entirely; with Fx.X2 null nothing is
        // drawn for the charge.
        if (V2Show)
        {
            if (Fx.X2 != null) ChargeV2();
            return;
        }
        var pal = Pal;
        var a = X.A;

        Underfoot(Fx.M.Decal(a.FeetWorld, pal.Main, pal.Deep, 0.2f, 0.9f, 0.5f, FxBlend.Glow, 0f, 0f, 0.8f), a).A0 = 0.75f;
        // The three specs are built here and read later by Frame and Blobs.
        _lick = PSpec.Make(Spr.Flame, FxBlend.Add, pal.Core, Clear(pal.Deep), 0.22f, 0.3f, 0.36f, 1.4f);
        _lick.Gravity = -3.2f; _lick.Drag = 2f; _lick.Hot = 0.5f;
        _rain = PSpec.Make(Spr.Dot, FxBlend.Add, pal.Core, pal.Main, 0.07f, 0.03f, 1.1f, 0.4f);
        _rain.Gravity = 0.8f; _rain.Drag = 1.2f; _rain.Hot = 0.9f; _rain.LifeJit = 0.4f;
        _blob = PSpec.Make(Spr.Dot, FxBlend.Add, pal.Core, pal.Main, 0.24f, 0.17f, 1f, 0f);
        // Drag and speed jitter are zeroed so each blob keeps the plain ballistic arc that Blobs
        // solves for its splash time and point.
        _blob.Drag = 0f; _blob.Hot = DOME_R; _blob.LifeJit = 0f; _blob.SpeedJit = 0f;
        // Charge flames stream while T is below this mark, 0.36 past the charge call.
        _chargeUntil = T + 0.36f;
        Lit(pal.Main, 0.1f, 0.4f);
    }

    protected override void Frame(float dt)
    {
        if (V2Show) { if (Fx.X2 != null) FrameV2(dt); return; }
        // Lick flames rise from 0.1 above the attacker's feet at rate 40 during the charge window;
        // rain falls from 3.2 above _f at rate 28 until _rainUntil.
        if (T < _chargeUntil)
            Stream(ref _accLick, 40f, dt, X.A.FeetWorld + Vector3.up * 0.1f, _lick, Vector3.up, 0.5f, 0.45f);
        if (T < _rainUntil)
            Stream(ref _accRain, 28f, dt, _f + Vector3.up * 3.2f, _rain, Vector3.down, 2f, 0.9f);
        // A queued splash fires in the first frame where T reaches its landing time, then its time
        // becomes -1 so later frames skip it.
        for (int i = 0; i < _splN; i++)
            if (_splT[i] > 0 && T >= _splT[i]) { _splT[i] = -1f; Splash(_splP[i]); }
    }

    private void Splash(Vector3 at)
    {
        var pal = Pal;
        Fx.Flames(at, pal, 4, 1.8f, 0.2f, 0.3f, 0.08f, Vector3.up, 1.2f);
        Fx.Embers(at, pal, 3, 0.15f);
        Fx.Smoke(at, new Color(0.22f, 0.16f, 0.14f), 1, 0.35f, 0.6f);
    }

    public override void OnRelease()
    {
        if (V2Show) { if (Fx.X2 != null) ReleaseV2(); return; }
        // Ends the charge stream at once, even if release comes inside the 0.36 window.
        _chargeUntil = -1f;
        var pal = Pal;
        var a = X.A;
        _relT = T;
        // Floored at 0.08 because fd divides the fissure's age in its widening tick, and a zero
        // travel would divide by zero.
        _dur = Mathf.Max(0.08f, X.Travel);
        // A miss puts the fissure at MissGround instead of the defender's feet; impact, rain and
        // splashes reuse this point.
        _f = X.Missed ? MissGround : X.D.FeetWorld;

        Fx.Shock(a.FeetWorld, pal.Main, 1.3f, 0.3f, true, 0.2f);
        Fx.Dust(a.FeetWorld, 8, new Color(0.45f, 0.36f, 0.32f), 2.6f, 0.5f);
        // the fissure — a widening glowing scorch seam with red cracks radiating out
        float fd = _dur;
        var fis = Fx.M.Decal(_f, pal.Core, pal.Deep, 0.15f, 0.15f, fd + 1.4f, FxBlend.Glow, 0f, 0f, DOME_R);
        fis.A0 = 0.9f;
        fis.Fade = 0.5f;
        fis.Mat.SetVector("_Scroll", new Vector4(0.35f, 0.22f, 0f, 0f));
        // Each tick sets both radii to one value, going from 0.15 toward 1.25 along OutCubic of
        // age over fd, so the seam's growth is timed to the travel.
        fis.OnTick = (s, _) => s.R0 = s.R1 = Mathf.Lerp(0.15f, 1.25f, OutCubic(s.Age / fd));
        var toEye = ToEye(_f);
        // Six cracks at angles stepping by 1.047 radians, a sixth of 6.28, so they spread round a
        // full turn, each offset by 0.5 plus a jittered term and 1.6 plus 0.5 times Fx.R() long.
        for (int i = 0; i < 6; i++)
            Crack(_f, _f + Round(toEye, i * 1.047f + 0.5f + Fx.S() * 0.3f) * (1.6f + 0.5f * Fx.R()),
                pal.Main, 2, fd, 1.1f, 0.25f, 0.8f);
        // Copies _f into a local so the delayed smoke uses the release spot even if _f is
        // reassigned before it runs.
        var pf = _f;
        After(fd * 0.5f, () => Fx.Smoke(pf + Vector3.up * 0.2f, new Color(0.3f, 0.22f, 0.2f), 3, 0.6f, 0.9f));
    }

    public override void OnImpact()
    {
        if (V2Show)
        {
            if (Fx.X2 != null) ImpactV2();
            else Ti = T;
            return;
        }
        Ti = T;
        var op = OPal;
        var hp = X.HitPoint;
        // Without a prior release _relT is still negative, so the spot is chosen here by the same
        // miss rule as release.
        if (_relT < 0f) _f = X.Missed ? MissGround : X.D.FeetWorld;
        var f = _f;

        // Immune targets get only a fizzle, grey smoke and a few flames; no blobs, rain or crater
        // follow.
        if (X.Immune)
        {
            Fizzle(hp);
            Fx.Smoke(f, new Color(0.5f, 0.5f, 0.52f), 4, 0.8f, 1f);
            Fx.Flames(f, op, 4, 1.5f, 0.2f, 0.3f, 0.2f, null, 2f);
            return;
        }

        // A miss uses a fixed strength of 0.8. Its square root m scales the sizes more gently than
        // k: k 0.64 gives m 0.8, while Lit below scales with k itself.
        float k = X.Missed ? 0.8f : K;
        bool weak = X.Weak;
        float m = Mathf.Sqrt(k);

        Fx.M.Pillar(f, op.Main, op.Core, 0.62f * m, 3.6f * m, 0.62f, FxBlend.Add);
        Fx.Flames(f, op, N(30), 7.5f, 0.5f, 0.62f, 0.3f, Vector3.up, 0.35f);
        Fx.Flames(f, op, N(12), 3f, 0.4f, 0.5f, 0.5f, Vector3.up, 1.6f);
        Fx.Shock(f, op.Main, 2.4f * m, 0.45f, true, 0.3f);
        Blobs(f, k);
        // Opens the rain window read by Frame, 1 past the current T.
        _rainUntil = T + 1f;
        // the scorched crater
        Fx.M.Decal(f, new Color(0.12f, 0.06f, 0.04f), op.Deep, 1.1f, 1.35f * m, 1.8f, FxBlend.Normal, 0f, 0f, 0.7f).A0 = 0.65f;
        After(0.1f, () => Fx.Smoke(f + Vector3.up * 0.8f, new Color(0.22f, 0.16f, 0.14f), 5, 1f, 1.4f));

        // Hit-only accents: a miss still erupts at the miss spot but gets no star, crit, weak or
        // guard effects.
        if (!X.Missed)
        {
            Fx.ImpactStar(hp, op.Core, 1.1f * m, 0.18f);
            Fx.Shock(hp, op.Core, 1.1f * m, 0.24f, false, 0.2f);
            if (X.Crit) CritAccent(hp, m);
            if (weak)
            {
                WeakAccent(hp, m);
                // the eruption shoots from their feet too — a second, fiercer column
                var opp = op;
                // A second column 0.12 after the first at the same spot, larger than the first at
                // k 1: 0.8 wide and 4.6 high against 0.62 and 3.6.
                After(0.12f, () =>
                {
                    Fx.M.Pillar(f, opp.Main, opp.Core, 0.8f, 4.6f, 0.55f, FxBlend.Add);
                    Fx.Flames(f, opp, 24, 9f, 0.55f, 0.6f, 0.3f, Vector3.up, 0.3f);
                });
            }
            if (X.Guarded) Guard.Block(X, hp);
        }
        Lit(op.Main, 0.42f * k, 0.65f);
        RingPulse(0.8f);
    }

    private void Blobs(Vector3 f, float k)
    {
        var bl = _blob;
        // Gravity and launch velocity are both divided by FxScale.W, keeping the arc in the units
        // the fall time below is solved in.
        bl.Gravity = G / FxScale.W;
        var toEye = ToEye(f);
        // Blob count follows strength as round(8 × min(1.2, k)) clamped to 3..8: a miss at k 0.8
        // gives 6, k 1 gives 8, and k 0.3 gives 2, raised to 3.
        int n = Mathf.Clamp(Mathf.RoundToInt(BLOBS * Mathf.Min(1.2f, k)), 3, BLOBS);
        for (int i = 0; i < n; i++)
        {
            var dir = Round(toEye, i / (float)n * 6.2832f + Fx.S() * 0.3f);
            // vh is the upward launch speed and vu the sideways one, matching how the velocity is
            // assembled in the emit below.
            float vh = 5f + 1.5f * Fx.R(), vu = 1.8f + 1.2f * Fx.R();
            float y0 = 2.6f;
            float disc = vh * vh + 2f * G * y0;
            // Positive root of y0 + vh·t − G·t²/2 = 0, the time to fall back from 2.6 up: with vh
            // 5, disc is 25 + 135.2 = 160.2, its root about 12.66, so tFall is about 0.68.
            float tFall = (vh + Mathf.Sqrt(disc)) / G;
            // Life runs 0.04 past tFall, so the particle ends just as its splash fires.
            bl.Life = tFall + 0.04f;
            Fx.P.Emit(f + Vector3.up * y0 + dir * 0.25f, (dir * vu + Vector3.up * vh) / FxScale.W, bl);
            // The splash point lies 0.25 + vu·tFall along dir, e.g. 0.25 + 1.8 × 0.68 ≈ 1.47,
            // lifted 0.05. Slots fill only while _splN is below BLOBS, and _splN is not decreased
            // anywhere.
            if (_splN < BLOBS) { _splT[_splN] = T + tFall; _splP[_splN] = f + dir * (0.25f + vu * tFall) + Vector3.up * 0.05f; _splN++; }
        }
    }

    // ═══ V2 — the soul-forged eruption ═════════════════════════════════════

    public override void Begin()
    {
        // Runs the setup that moves every later callback onto its V2 path.
        if (Fx.V2) BeginV2();
    }

    private void BeginV2()
    {
        // From here on, OnCharge, Frame, OnRelease and OnImpact all take the V2 branch.
        V2Show = true;
        var pal = Pal;
        int rp = Fx2Kit.RampOf(pal);
        _ulick = BasicHeavyV2.Fire(pal, rp, 0.2f, 0.32f, 0.38f, 1.4f);
        _ulick.Gravity = -3.2f; _ulick.Drag = 2f;
        _urain = P2Spec.Make(Spr2.Ember, FxBlend.Add, Color.white, Color.white, 0.08f, 0.03f, 1.2f, 0.4f);
        Fx2Kit.Tint(ref _urain, pal, rp, 0.8f);
        _urain.Gravity = 0.8f; _urain.Drag = 1.2f; _urain.Hot = 0.9f;
        // Rain embers die on reaching the floor, while drips and blobs below splash instead.
        _urain.LifeJit = 0.4f; _urain.Flicker = 0.5f; _urain.Floor = FloorHit.Die;
        _udrop = P2Spec.Make(Spr2.Drip, FxBlend.Add, Color.white, Color.white,
            0.1f, 0.08f, 1.4f, 0.3f);
        Fx2Kit.Tint(ref _udrop, pal, rp, 1f);
        _udrop.Gravity = 7f; _udrop.Drag = 0.3f; _udrop.Hot = 0.7f;
        _udrop.Floor = FloorHit.Splash;
        _ublob = P2Spec.Make(Spr2.Drip, FxBlend.Add, Color.white, Color.white,
            0.28f, 0.22f, 1f, 0f);
        Fx2Kit.Tint(ref _ublob, pal, rp, 1f);
        // As in the first path, zero drag and speed jitter keep blobs on the arc BlobsV2 predicts.
        _ublob.Drag = 0f; _ublob.Hot = 0.8f; _ublob.LifeJit = 0f; _ublob.SpeedJit = 0f;
        _ublob.Floor = FloorHit.Splash;
    }

    private void ChargeV2()
    {
        var c = Fx.X2;
        var pal = Pal;
        var a = X.A;
        BasicHeavyV2.Underfoot(
            c.M.Decal(a.FeetWorld, DecalKind.Scorch, new Color(0.12f, 0.06f, 0.04f, 0.55f),
                pal.Core, 0.9f, 0.6f, 0.3f, 0.9f), a, 0.03f);
        // flames lick at the feet — a low diffuse glow pooling beneath
        Fx2Kit.LightAt(c, a.FeetWorld + Vector3.up * 0.3f,
            Fx2Kit.Mix(pal.Main, pal.Core, 0.3f), 0.6f, 1.5f, 0.55f, 0.3f, a.Motion);
        c.D.Haze(a.FeetWorld + Vector3.up * 0.3f, 0.9f, 0.012f, 0.5f, 1.3f);
        _chargeUntil = T + 0.36f;
        Lit(pal.Main, 0.06f, 0.4f);
    }

    private void FrameV2(float dt)
    {
        var c = Fx.X2;
        if (T < _chargeUntil)
            BasicHeavyV2.Stream(c, ref _accLick, 40f, dt, X.A.FeetWorld + Vector3.up * 0.1f,
                _ulick, Vector3.up, 0.5f, 0.45f);
        // the pool of light under the fissure is faded over the travel until the impact
        if (_relT >= 0f && Ti < 0f)
            c.L.Fade(_uPoolLt, 0.3f + 0.8f * Mathf.Clamp01((T - _relT) / _dur));
        if (T < _rainUntil)
        {
            // Two falls share the rain window: embers at rate 28 from 3.2 up and drips at rate 6
            // from 3 up.
            BasicHeavyV2.Stream(c, ref _accRain, 28f, dt, _f + Vector3.up * 3.2f,
                _urain, Vector3.down, 2f, 0.9f);
            BasicHeavyV2.Stream(c, ref _uDrop, 6f, dt, _f + Vector3.up * 3f,
                _udrop, Vector3.down, 2f, 0.8f);
        }
        for (int i = 0; i < _splN; i++)
            if (_splT[i] > 0 && T >= _splT[i]) { _splT[i] = -1f; SplashV2(_splP[i]); }
    }

    private void SplashV2(Vector3 at)
    {
        var c = Fx.X2;
        // SplashV2 reads Fx.X2 afresh, so it checks for null itself.
        if (c == null) return;
        var pal = Pal;
        int rp = Fx2Kit.RampOf(pal);
        var sp = BasicHeavyV2.Fire(pal, rp, 0.2f, 0.32f, 0.36f, 1.6f);
        c.P.Burst(at, 4, sp, Vector3.up, 1.2f, 0.06f);
        Fx2Kit.Embers(c, at, pal, rp, 3, 0.15f);
        Fx2Kit.Smoke(c, at, new Color(0.22f, 0.16f, 0.14f, 0.5f), 1, 0.35f, 0.7f);
    }

    private void ReleaseV2()
    {
        _chargeUntil = -1f;
        var c = Fx.X2;
        var pal = Pal;
        var a = X.A;
        _relT = T;
        // Same 0.08 floor as OnRelease, since fd divides the seam's age and FrameV2 divides by
        // _dur.
        _dur = Mathf.Max(0.08f, X.Travel);
        _f = X.Missed ? MissGround : X.D.FeetWorld;

        BasicHeavyV2.Shock(c, a.FeetWorld, pal.Main, pal.Core, 0.2f, 1.3f, 0.3f, true, 0.12f);
        Fx2Kit.DustV2(c, a.FeetWorld, 8, new Color(0.45f, 0.36f, 0.32f), 2.6f, 0.5f);
        // the fissure — a widening magma seam with cracks, a pool light and a heat haze over it
        float fd = _dur;
        c.M.Decal(_f, DecalKind.Scorch,
                new Color(0.09f, 0.04f, 0.03f, DOME_R), Fx2Kit.Mix(pal.Core, Color.white, 0.25f),
                0.15f, fd + 1.6f, 0.12f, fd + 1f)
            .OnTick = (s, _) => s.R0 = s.R1 = Mathf.Lerp(0.15f, 1.25f, OutCubic(s.Age / fd));
        c.M.Decal(_f, DecalKind.Cracks,
            new Color(0.1f, 0.05f, 0.04f, 0.7f), pal.Main, 1.9f, fd + 1.4f, fd, fd + 0.8f);
        // Fades any pool light still held from an earlier release before its handle is
        // overwritten.
        c.L.Fade(_uPoolLt, 0f);
        // Added with infinite life, so it stays until ImpactV2 fades it; FrameV2 drives its level
        // meanwhile.
        _uPoolLt = c.L.Add(_f + Vector3.up * 0.35f,
            Fx2Kit.Mix(pal.Main, pal.Core, 0.3f), 0.3f, 2f, float.PositiveInfinity,
            0.25f, null);
        _uPoolHz = c.D.Haze(_f + Vector3.up * 0.2f, 1.3f, 0.012f, fd + 0.5f, 1.2f);
        var ff = _f;
        After(fd * 0.5f, () =>
        {
            // The delayed smoke re-reads Fx.X2 when it runs and does nothing if it is null by
            // then.
            var r = Fx.X2;
            if (r != null)
                Fx2Kit.Smoke(r, Fx2Kit.Behind(r, ff, 0.4f) + Vector3.up * 0.2f,
                    new Color(0.3f, 0.22f, 0.2f, 0.55f), 3, 0.6f, 1f);
        });
    }

    private void ImpactV2()
    {
        var c = Fx.X2;
        Ti = T;
        var op = OPal;
        var hp = X.HitPoint;
        int rp = Fx2Kit.RampOf(op);
        if (_relT < 0f) _f = X.Missed ? MissGround : X.D.FeetWorld;
        var f = _f;
        // Fades the pool light over 0.08 and kills the haze, clearing both handles to -1.
        c.L.Fade(_uPoolLt, 0f, 0.08f);
        _uPoolLt = -1;
        c.D.Kill(_uPoolHz);
        _uPoolHz = -1;

        if (X.Immune)
        {
            Fizzle(hp);
            Fx2Kit.Smoke(c, f, new Color(0.5f, 0.5f, 0.52f, 0.55f), 4, 0.8f, 1.1f);
            var fw = BasicHeavyV2.Fire(op, rp, 0.2f, 0.3f, 0.3f, 1.5f);
            c.P.Burst(f, 4, fw, Vector3.up, 1.2f, 0.2f);
            return;
        }

        // Same strength rule as OnImpact.
        float k = X.Missed ? 0.8f : K;
        bool weak = X.Weak;
        float m = Mathf.Sqrt(k);

        // the flaming column
        var col = c.M.Column(f, 0.62f * m, 3.6f * m, op.Main, op.Core, 0.62f,
            ColumnStyle.Fire, rp);
        // Starting height is 30% of the full height, 3.6·m·0.3, e.g. 1.08 at m 1.
        col.H0 = 3.6f * m * 0.3f;
        col.Col.a = 0.6f;
        var pf = BasicHeavyV2.Fire(op, rp, 0.5f, 0.8f, 0.6f, 7.5f);
        pf.Hot = 0.5f; pf.Erode1 = 0.7f; pf.Edge = 0.6f;
        c.P.Burst(f + Vector3.up * 0.2f, N(30), pf, Vector3.up, 0.35f, 0.3f);
        // A second, slower burst: speed 3, sizes 0.4 to 0.6, life 0.5.
        var f2 = pf;
        f2.Speed = 3f; f2.Size0 = 0.4f; f2.Size1 = 0.6f; f2.Life = 0.5f;
        c.P.Burst(f + Vector3.up * 0.15f, N(12), f2, Vector3.up, 1.6f, 0.4f);
        var sp = P2Spec.Make(Spr2.FlameA, FxBlend.Add, Color.white, Color.white,
            0.4f, 0.6f, 0.45f, 5f);
        Fx2Kit.Tint(ref sp, op, rp, 0.5f);
        sp.Drag = 2.4f; sp.Gravity = -3.5f;
        sp.Hot = 0.5f; sp.Erode1 = 0.7f; sp.Edge = 0.6f;
        c.P.Burst(f + Vector3.up * 0.3f, N(5f), sp, Vector3.up, 0.8f, 0.3f);
        // The spec is burst again with FlameB, so both flame sprites appear.
        sp.Sprite = Spr2.FlameB;
        c.P.Burst(f + Vector3.up * 0.3f, N(5f), sp, Vector3.up, 0.8f, 0.3f);
        var flash = c.M.Billboard(Fx2Kit.Behind(c, f, 0.5f) + Vector3.up * 0.45f, Flip.Explosion,
            1.4f * m, 0.7f, FxBlend.Add, rp);
        // When rp is negative, the flash colour is set from op.Main through Fx2Kit.Op.
        if (rp < 0) flash.Col = Fx2Kit.Op(op.Main);
        BasicHeavyV2.Shock(c, f, op.Main, op.Core, 0.3f, 2.4f * m, 0.45f, true, 0.16f, 0.035f);
        BlobsV2(f, k);
        _rainUntil = T + 1f;
        // the crater — a charred scorch lingering over the seam
        c.M.Decal(f, DecalKind.Scorch,
            new Color(0.08f, 0.05f, 0.04f, 0.9f), op.Main, 1.35f * m, 3f, 0.2f, 2f);
        Fx2Kit.Embers(c, f + Vector3.up * 1.2f, op, rp, N(16), 0.6f);
        var pos = Fx2Kit.Behind(c, f, 0.5f) + Vector3.up * 0.8f;
        After(0.1f, () =>
        {
            var r = Fx.X2;
            if (r != null)
                Fx2Kit.Smoke(r, pos, new Color(0.22f, 0.16f, 0.14f, 0.65f), 5, 1f, 1.6f);
        });
        c.D.Haze(f + Vector3.up * 1.2f, 1.8f * m, 0.02f, 1.4f, 1.5f);
        Fx2Kit.LightAt(c, f + Vector3.up * 1f, Fx2Kit.Mix(op.Main, op.Core, 0.35f),
            Mathf.Min(1.9f, 1.4f * m), 3.2f * m, 0.9f, 0.3f, null);

        if (!X.Missed)
        {
            BasicHeavyV2.Star(c, hp, op.Core, 1.1f * m);
            BasicHeavyV2.Shock(c, hp, op.Core, Color.white, 0.15f, 1.1f * m, 0.24f, false, 0.12f);
            if (X.Crit) CritAccent(hp, m);
            if (weak)
            {
                WeakAccent(hp, m);
                var opp = op;
                int rr = rp;
                After(0.12f, () => GeyserV2(f, opp, rr));
            }
            if (X.Guarded) Guard.Block(X, hp);
        }
        // A dimmer light than the first path's 0.42·k.
        Lit(op.Main, 0.25f * k, 0.65f);
        RingPulse(0.8f);
    }

    private void BlobsV2(Vector3 f, float k)
    {
        var c = Fx.X2;
        var bl = _ublob;
        float wb = Fx2Kit.Wb;
        // Floored at 0.05 before the blob life is divided by it.
        float life = Mathf.Max(0.05f, FxScale.Life);
        bl.Gravity = G / wb;
        var toEye = ToEye(f);
        int n = Mathf.Clamp(Mathf.RoundToInt(BLOBS * Mathf.Min(1.2f, k)), 3, BLOBS);
        for (int i = 0; i < n; i++)
        {
            var dir = Round(toEye, i / (float)n * 6.2832f + c.S() * 0.3f);
            float vh = 5f + 1.5f * c.R(), vu = 1.8f + 1.2f * c.R();
            float y0 = 2.6f;
            float tFall = (vh + Mathf.Sqrt(vh * vh + 2f * G * y0)) / G;
            // Here tFall is divided by life and given 0.25 extra, unlike the first path's 0.04;
            // the splash time below still uses the raw tFall.
            bl.Life = tFall / life + 0.25f;
            c.P.Emit(f + Vector3.up * y0 + dir * 0.25f,
                (dir * vu + Vector3.up * vh) / wb, bl);
            if (_splN < BLOBS)
            {
                _splT[_splN] = T + tFall;
                _splP[_splN] = f + dir * (0.25f + vu * tFall) + Vector3.up * 0.05f;
                _splN++;
            }
        }
    }

    private void GeyserV2(Vector3 f, Pal p, int rp)
    {
        var c = Fx.X2;
        if (c == null) return;
        var col = c.M.Column(f, 0.8f, 4.6f, p.Main, p.Core, 0.55f, ColumnStyle.Fire, rp);
        // 1.38 is 30% of the 4.6 height, the same ratio ImpactV2 uses.
        col.H0 = 1.38f;
        col.Col.a = 0.6f;
        var sp = BasicHeavyV2.Fire(p, rp, 0.55f, DOME_R, 0.6f, 9f);
        sp.Hot = 0.5f; sp.Erode1 = 0.7f; sp.Edge = 0.6f;
        c.P.Burst(f, 24, sp, Vector3.up, 0.3f, 0.3f);
    }
}

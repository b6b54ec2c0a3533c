namespace Buddies.Arena.Moves;

using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using UnityEngine;

/// GIGAVOLT STORM — "DUAL WRATH". An ION CLOUD gathers high overhead while arcs crawl the
/// caster; two smaller pre-strikes crack down from it onto the ground by the foe, then the main
/// bolt and two side bolts fall from the cloud onto the foe. The aftermath lingers: the ground
/// keeps crackling, a later straggler bolt drops, and the foe keeps crawling with arcs.
internal sealed class GigavoltStormFx : UltimateFx
{
    private static readonly Color Ion = new(0.62f, 0.92f, 1f); // hot cyan-white

    // Aftermath timers and the second skin's crawl shape
    private float _crawlUntil = -1f;      // arcs crawl the foe until this time
    private float _groundUntil = -1f;     // the floor crackles until this time
    private float _uH = 2.4f;             // the target's height for the crawl
    private float _uHw = 0.6f;            // ... and half-width
    private int _ltCloud = -1;            // the ignition cloud's living light

    public GigavoltStormFx() { }

    private Vector3 _cloud;
    private float _cloudUntil;
    private float _accArc, _accFlash, _accCloud, _accFlick, _accInner, _accGround, _accCrawl;
    private PSpec _smoke, _flick;

    public override void Begin()
    {
        if (Fx.V2) { BeginV2(); return; } // the second skin over the same calls
        ReadClock();
        Pal p = Pal;
        // The cloud sits 5.4 units above the foe's feet, and every bolt starts from it. It is
        // fixed here in Begin, so it does not follow a foe that moves later.
        _cloud = X.D.FeetWorld + Vector3.up * 5.4f; // high overhead: it MOTHERS the bolts
        // The cloud keeps emitting until 0.35 s after Imp. The immune branch shortens this.
        _cloudUntil = Imp + 0.35f;
        _smoke = PSpec.Make(Spr.Smoke, FxBlend.Normal, new Color(0.3f, 0.33f, 0.44f, 0.75f),
            new Color(0.2f, 0.22f, 0.3f, 0f), 0.7f, 1.1f, 1.5f, 0.3f);
        _smoke.Drag = 1.5f; _smoke.Spin = 20f; _smoke.FadeIn = 0.3f; _smoke.Gravity = 0f; // billows, then thins
        _flick = PSpec.Make(Spr.Soft, FxBlend.Add, p.Core, BespokeFx.Clear(p.Main), 0.9f, 1.2f, 0.1f);
        _flick.LifeJit = 0.4f;
    }

    /// Horizontal eye direction toward the foe (flat, safe).
    private Vector3 FlatEye(Vector3 at)
    {
        Vector3 v = ToEye(at); v.y = 0f;
        // Zero guard. When the foe's feet sit on the eye's vertical line the flattened vector is
        // near zero length, and normalizing it would give NaN. Vector3.back is used instead.
        return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.back;
    }

    public override void OnCharge()
    {
        if (V2Show)
        {
            if (Fx.X2 != null) ChargeV2();
            return;
        }
        Pal p = Pal;
        Fighters.FighterView atk = X.A;
        float rel = Rel;

        // Zap into the paws as the cloud is mothered overhead.
        OnPaws(Fx.M.Orb(BespokeFx.Paws(atk), p.Main, p.Core, 0.05f, 0.26f, Mathf.Max(0.2f, rel * 0.5f),
            FxBlend.Add, 1.5f, 0.8f), Vector3.up * 0.3f).Fade = 0.3f;
        Color pm = p.Main, pc = p.Core;
        At(rel * 0.35f, () =>
        {
            Vector3 from = BespokeFx.Paws(atk) + Vector3.up * 0.3f;
            Fx.M.Bolt(from, from + Vector3.up * 7f, pm, pc, 0.1f, 0.2f, 2, 0.4f, 0.03f);
            Fx.Sparks(from, pc, 10, 5f, Vector3.up, 0.8f, 0.09f, 0.3f);
            Lit(pc, 0.22f, 0.2f);
            Aberration(0.15f, 0.08f);
        });

        // PRE-STRIKES drop from the cloud: the tell for the main bolts.
        At(rel * 0.7f, () => PreStrike(0));
        At(rel * 0.86f, () => PreStrike(1));
        Lit(p.Deep, 0.12f, rel);
    }

    /// A smaller bolt cracking down from the ignition cloud beside the foe before the main strike.
    private void PreStrike(int i)
    {
        Pal p = Pal;
        Fighters.FighterView d = X.D;
        // The two pre-strikes use different Round angles (2 and 4.1) so they land on separate
        // sides. Their distance is 1.4 to 1.8 units from the feet, assuming Fx.R() is in [0, 1).
        Vector3 ground = d.FeetWorld + BespokeFx.Round(FlatEye(d.FeetWorld), i == 0 ? 2f : 4.1f)
                         * (1.4f + 0.4f * Fx.R());
        Vector3 from = _cloud + new Vector3(Fx.S(), 0f, Fx.S()) * 1.2f;
        Fx.M.Bolt(from, ground, p.Main, p.Core, 0.13f, 0.17f, 3, 0.45f, 0.03f);
        Fx.Sparks(ground, p.Core, 14, 6f, Vector3.up, 1.3f, 0.1f, 0.35f);
        Fx.Shock(ground, p.Main, 1.2f, 0.3f, true, 0.15f);
        Fx.M.Glyph(ground + Vector3.up * 0.2f, Spr.Soft, Color.white, 0.6f, 0.1f, false, FxBlend.Add).R1 = 1.1f;
        Lit(p.Core, 0.3f, 0.15f);
        Aberration(0.2f, 0.1f);
        // Max, not assignment, so a pre-strike can only extend the crackle and never shorten a
        // window that is already longer.
        _groundUntil = Mathf.Max(_groundUntil, T + 0.5f); // the floor crackles with the prelude too
    }

    protected override void Frame(float dt)
    {
        if (V2Show)
        {
            if (Fx.X2 != null) FrameV2(dt);
            return;
        }
        Pal p = Pal;
        Fighters.FighterView d = X.A;
        // t is the charge progress as a fraction of Rel. The gates below (0.3, 0.45, 0.5, 0.6) are
        // fractions of the charge, not seconds.
        float t = T / Rel;

        // Charge-phase drip arcs latch onto the caster while the cloud builds; a flicker flash now and then.
        if (Ti < 0f && t < 0.6f)
        {
            if (BespokeFx.Every(ref _accArc, 0.05f, dt))
            {
                bool once = Fx.R() < 0.6f;
                Vector3 fromC = once ? BespokeFx.Paws(d) + Vector3.up * 0.3f : d.CenterWorld;
                Fx.Arcs(fromC + new Vector3(Fx.S(), Fx.S(), Fx.S()) * (once ? 0.2f : 0.5f), p,
                    1, once ? 0.5f : 0.8f, 0.08f, 0.035f);
            }
            if (BespokeFx.Every(ref _accFlash, 0.12f, dt))
                d.Flash(p.Main, 0.25f + 0.3f * t, 0.06f);
        }
        // THE IGNITION CLOUD — continuous: smoke billowing high, electric flicker riding it,
        // little lightning moving INSIDE it (the cloud is alive and charged, not a static puff).
        if (t >= 0.3f && T < _cloudUntil)
        {
            // The smoke rate ramps linearly from t = 0.3 to t = 0.6, then holds. For example, at t
            // = 0.45 intensity is 0.5, giving 10 + 22 × 0.5 = 21 per second.
            float intensity = Mathf.Clamp01((t - 0.3f) / 0.3f);
            Stream(ref _accCloud, 10f + 22f * intensity, dt, _cloud, _smoke, Vector3.up, 2f, 0.8f);
            if (t > 0.45f) Stream(ref _accFlick, 20f, dt, _cloud, _flick, Vector3.up, 2f, 0.7f);
            if (t > 0.5f && BespokeFx.Every(ref _accInner, 0.13f, dt))
            {
                Vector3 a = _cloud + new Vector3(Fx.S() * 1.7f, Fx.S() * 0.4f, Fx.S() * 1.7f);
                Vector3 b = _cloud + new Vector3(Fx.S() * 1.7f, Fx.S() * 0.4f, Fx.S() * 1.7f);
                Fx.M.Bolt(a, b, p.Main, p.Core, 0.06f, 0.1f, 1, 0.4f, 0.03f);
            }
        }
        // Fresh ground strikes around the foe while the floor crackles.
        if (T < _groundUntil && BespokeFx.Every(ref _accGround, 0.07f, dt))
        {
            Vector3 gd = X.D.FeetWorld + Vector3.up * 0.06f;
            // 6.283 is roughly 2π, so each strike starts at a random angle all the way around the
            // foe, 0.9 to 2.1 units out. The end point swings up to ±0.5 rad and reaches 0.5 to
            // 1.5 units further out.
            float ga = Fx.R() * 6.283f;
            float gr = 0.9f + 1.2f * Fx.R();
            float ga2 = ga + Fx.S() * 0.5f;
            Vector3 g0 = gd + new Vector3(Mathf.Cos(ga), 0f, Mathf.Sin(ga)) * gr;
            Vector3 g1 = gd + new Vector3(Mathf.Cos(ga2), 0f, Mathf.Sin(ga2)) * (gr + 0.5f + Fx.R());
            Fx.M.Bolt(g0, g1, p.Main, p.Core, 0.05f, 0.1f, 1, 0.5f, 0.03f);
        }
        // THE CRAWL — arcs hopping the foe for a while after the hit.
        if (T < _crawlUntil && BespokeFx.Every(ref _accCrawl, 0.06f, dt))
            Fx.Arcs(X.D.CenterWorld + new Vector3(Fx.S() * 0.5f, Fx.S() * 0.7f, Fx.S() * 0.5f), p,
                1, 0.7f, 0.1f, 0.045f);
    }

    public override void OnImpact()
    {
        if (V2Show)
        {
            // Even with no stylised layer, Ti must still be stamped. Otherwise Ti stays negative
            // and the charge-only effects that depend on it keep running.
            if (Fx.X2 != null) ImpactV2();
            else Ti = T;
            return;
        }
        Ti = T;
        Pal p = OPal;
        Fighters.FighterView d = X.D;

        // INERT: the storm breaks on the null shell — the cloud discharges and fizzles.
        if (X.Immune)
        {
            Vector3 spot = X.HitPoint;
            Fx.M.Bolt(_cloud, spot, ArenaColors.Immune, Color.white, 0.07f, 0.12f, 1, 0.35f, 0.04f);
            Fizzle(spot);
            Lit(p.Main, 0.15f, 0.2f);
            // Shortening _cloudUntil stops the cloud emission in Frame within 0.1 s.
            _cloudUntil = T + 0.1f; // the cloud disperses early
            return;
        }

        bool miss = X.Missed;
        Vector3 strike = miss ? MissGround + Vector3.up * 0.15f
                         : X.Guarded ? DomePoint(_cloud, X.HitPoint) : X.HitPoint;
        Vector3 ground = miss ? MissGround : d.FeetWorld;
        Vector3 eye = ToEye(strike);
        Vector3 flatEye = FlatEye(ground);
        // Effect size scales with the square root of K; for example, K = 4 doubles the radii. A
        // miss uses a fixed 0.8, giving about 0.89.
        float sz = Mathf.Sqrt(miss ? 0.8f : K);

        // THE STRIKE BOLTS — the main bolt with a white beam from the ignition cloud,
        // plus two side bolts landing around the foe.
        Fx.M.Bolt(_cloud, strike, p.Main, p.Core, 0.42f * sz, 0.3f, 3, 0.4f, 0.03f);
        Fx.M.Beam(_cloud, strike, Color.white, Color.white, 0.28f, 0.12f, FxBlend.Add).Fade = 0.7f;
        for (int k = 0; k < 2; k++)
        {
            Vector3 strikeK = ground + BespokeFx.Round(flatEye, k == 0 ? 1.8f : 4.4f) * 1.9f;
            Fx.M.Bolt(_cloud + new Vector3(Fx.S(), 0f, Fx.S()), strikeK, p.Main, p.Core,
                0.14f, 0.22f, 2, 0.45f, 0.03f);
            Fx.Sparks(strikeK, p.Core, 8, 5f, Vector3.up, 1.3f, 0.08f, 0.3f);
        }
        ScreenFlash(Color.white, 0.65f, 5f);
        ImpactFrame(2);
        Aberration(0.45f, 0.2f);
        ZoomAt(strike, 0.2f, 0.14f);

        // THE MAIN BLAST — sparks, a white glow, arcs, shock rings and a scorch on the ground.
        Fx.Sparks(strike, p.Core, N(40f), 9f, eye + Vector3.up, 1.9f, 0.13f, 0.42f);
        var sg = Fx.M.Glyph(strike, Spr.Soft, Color.white, 1.2f * sz, 0.14f, false, FxBlend.Add);
        sg.R1 = 2.2f * sz; sg.Fade = 0.7f;
        Fx.Arcs(strike, p, N(6f), 1.2f * sz, 0.22f, 0.06f);
        Fx.Shock(ground, p.Main, 3.2f * sz, 0.45f, true, 0.3f);
        Fx.Shock(ground, Color.white, 2f * sz, 0.3f, true, 0.2f);
        Fx.Shock(strike, p.Core, 1.6f * sz, 0.26f, false, 0.2f);
        Fx.M.Decal(ground, new Color(0.12f, 0.1f, 0.08f), p.Deep, 0.9f, 1.2f * sz, 1.6f,
            FxBlend.Normal, 0f, 0f, 0.8f).A0 = 0.55f;
        Lit(p.Core, 0.55f, 0.6f);
        RingPulse(1f);
        // Plain assignment here: the impact restarts the crackle window at T + 0.6, replacing
        // whatever the pre-strikes left.
        _groundUntil = T + 0.6f; // the floor keeps crackling after the mains land

        // THE AFTERMATH — on a hit the foe CRAWLS electric for a while.
        if (!miss)
        {
            // Weak-point and critical hits crawl 0.9 s instead of 0.7 s. Guarded hits then reset
            // this to -1, so the Guarded branch must stay after this assignment.
            _crawlUntil = T + (X.Weak || X.Crit ? 0.9f : 0.7f);
            Fx.ImpactStar(strike, p.Core, 1.7f * sz, 0.18f);

            if (X.Crit) CritAccent(strike, sz);
            if (X.Weak)
            {
                WeakAccent(strike, sz);
                Fx.Arcs(d.CenterWorld, p, 6, 1.4f, 0.3f, 0.06f);
            }
            if (X.Guarded)
            {
                Guard.Block(X, strike);
                // -1 is below any clock time, so the crawl check in Frame fails straight away.
                _crawlUntil = -1f; // the dome eats the crawl
            }
        }

        // A LATER bolt — a straggler still racing down after the others: the storm does not stop.
        Vector3 afterStrike = ground + BespokeFx.Round(flatEye, 3.2f) * 1.5f;
        // The cloud position and palette are copied into locals so the delayed straggler uses the
        // values from impact time.
        Vector3 cl = _cloud;
        Pal pp = p;
        After(0.3f, () =>
        {
            Fx.M.Bolt(cl, afterStrike, pp.Main, pp.Core, 0.1f, 0.14f, 2, 0.45f, 0.03f);
            Fx.Sparks(afterStrike, pp.Core, 8, 5f, Vector3.up, 1.2f, 0.08f, 0.3f);
            Lit(pp.Core, 0.2f, 0.12f);
        });
    }

    // ─── V2 · DUAL WRATH — the SAME plays in the stylised skin: a condensing orb at the paws,
    //      a flipbook cloud overhead, paired cool and WHITE-HOT cel bolts, cracked-floor decals,
    //      double shock rings and bouncing spark fragments.
    private float _uArc, _uFlash, _uCloud, _uFlick, _uInner, _uGround, _uCrawl;
    private bool _uCloudOn;
    private P2Spec _ucl, _ufl, _upop;

    private void BeginV2()
    {
        // Setting V2Show here sends OnCharge, Frame and OnImpact to their stylised versions for
        // the rest of the move.
        V2Show = true;
        ReadClock();
        Pal p = Pal;
        _cloud = X.D.FeetWorld + Vector3.up * 5.4f;
        _cloudUntil = Imp + 0.35f;
        // the lingering cumulonimbus — a flipbook smoke sheet, soft-edged into the air
        _ucl = P2Spec.Flipbook(Flip.Smoke, FxBlend.Normal, -1, 1f, 1.9f, 1.7f, 0.3f);
        _ucl.C0 = new Color(0.2f, 0.22f, 0.3f, 0.9f);
        _ucl.C1 = new Color(0.13f, 0.14f, 0.2f, 0.5f); // thins toward its end
        _ucl.Drag = 1.5f; _ucl.Gravity = 0f; _ucl.Spin = 14f; _ucl.FadeIn = 0.25f; _ucl.Soft = 0f;
        _ufl = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, p.Core, BespokeFx.Clear(p.Main), 0.9f, 1.3f, 0.1f);
        _ufl.LifeJit = 0.4f; _ufl.Hot = 0.5f;
        _upop = P2Spec.Make(Spr2.Spark, FxBlend.Add, Color.white, BespokeFx.Clear(p.Main), 0.08f, 0.03f, 0.18f, 4f);
        _upop.Stretch = 0.04f; _upop.Hot = 0.9f; _upop.Drag = 2.5f; _upop.Gravity = 4f;
        // Charge and crawl pops die on touching the floor. Only the impact burst switches to
        // bouncing.
        _upop.Floor = FloorHit.Die;
    }

    private void ChargeV2()
    {
        Fx2 q = Fx.X2;
        Pal p = Pal;
        Fighters.FighterView d = X.A;
        float rel = Rel;
        int rmp = Rmp;

        // THE CHARGE CONDENSES — an orb globe at the paws, following them.
        Fx2Shape cl = q.M.Globe(BespokeFx.Paws(d) + Vector3.up * 0.3f, 0.26f, p.Main, p.Core,
            Mathf.Max(0.2f, rel * 0.5f), GlobeStyle.Orb, rmp);
        cl.R0 = 0.05f; cl.GrowTime = -1f; cl.Fade = 0.3f; // fades in with the body (no own grow-in)
        cl.OnTick = (s, e) => s.Pos = BespokeFx.Paws(d) + Vector3.up * 0.3f; // following, not drifting
        q.L.Add(BespokeFx.Paws(d) + Vector3.up * 0.3f, p.Core, 0.7f, 1.9f, rel * 0.62f, DOME_R, d.Motion);

        // a cel-bolt rises from the paws into the cloud.
        At(rel * 0.35f, CallV2);

        // PRE-STRIKES: a stepped cel crack DROPS from a cloud point beside the foe —
        // a glint + sparks on the landing, a cracked floor decal.
        At(rel * 0.7f, () => PreStrikeV2(0));
        At(rel * 0.86f, () => PreStrikeV2(1));
        Lit(p.Deep, 0.1f, rel);
    }

    private void CallV2()
    {
        Fx2 q = Fx.X2;
        // A late callback can arrive after the impact has set Ti (Ti >= 0). Returning then keeps
        // the rising bolt from showing over the strike.
        if (q == null || Ti >= 0f) return;
        Pal p = Pal;
        Vector3 from = BespokeFx.Paws(X.A) + Vector3.up * 0.3f;
        Vector3 top = from + Vector3.up * 7f; // grounded at the paws, up into the cloud
        Color pc = p.Core;
        q.M.Bolt(from, top, pc, p.Main, 0.12f, 0.22f, 2, 0.38f, 0.03f);
        // At takes a time on the move's clock, so T + 0.06 schedules the white-hot bolt 0.06 s
        // after now. Fx.X2 is read again inside because the stylised layer can be gone by the time
        // the callback runs.
        At(T + 0.06f, () =>
        {
            Fx2 q2 = Fx.X2;
            if (q2 != null) q2.M.Bolt(from, top, Color.white, pc, 0.07f, 0.1f, 1, 0.3f, 0.02f);
        }); // the second bolt snaps shortly after — WHITE-HOT
        UGlint(from, pc, 0.6f);
        USparks(from, pc, p.Main, 12, 5f, Vector3.up, 0.8f, 0.09f, 0.3f, 0.25f);
        q.L.Add(from, pc, 1.1f, 2.2f, 0.2f, 0.6f);
        Aberration(0.15f, 0.08f);
    }

    private void PreStrikeV2(int i)
    {
        Fx2 q = Fx.X2;
        // The same guard applies to pre-strikes: once the impact has landed, a pending tell is
        // dropped and never fires late.
        if (q == null || Ti >= 0f) return;
        Pal p = Pal;
        Fighters.FighterView d = X.D;
        Vector3 ground = d.FeetWorld + BespokeFx.Round(FlatEye(d.FeetWorld), i == 0 ? 2f : 4.1f)
                         * (1.4f + 0.4f * q.R());
        Vector3 from = _cloud + new Vector3(q.S(), 0f, q.S()) * 1.2f;
        q.M.Bolt(from, ground, p.Core, p.Main, 0.14f, 0.18f, 3, 0.45f, 0.03f); // COOL cel crack
        Color pc = p.Core;
        // The white-hot follow-up lands 0.05 s after the cool crack and reuses the same endpoints,
        // so both bolts trace one path.
        At(T + 0.05f, () => // the second bolt snaps in — WHITE-HOT
        {
            Fx2 q2 = Fx.X2;
            if (q2 != null) q2.M.Bolt(from, ground, Color.white, pc, 0.08f, 0.09f, 2, 0.4f, 0.02f);
        });
        USparks(ground, p.Core, p.Main, 16, 6f, Vector3.up, 1.3f, 0.1f, 0.38f, 0.4f);
        UShock(ground, p.Main, Color.white, 1.2f, 0.3f, true, 0.12f, 0.025f);
        UGlint(ground + Vector3.up * 0.25f, p.Core, 0.7f);
        q.M.Decal(ground, DecalKind.Cracks, new Color(0.1f, 0.1f, 0.12f), Ion, 0.7f, 1.8f, 0.12f, 1.1f);
        q.L.Add(ground + Vector3.up * 0.4f, Color.Lerp(p.Core, Ion, 0.4f), 1.5f, 2.6f, 0.24f, 1f);
        Aberration(0.2f, 0.1f);
        // Taking the max keeps the second pre-strike from cutting short a crackle window set
        // earlier.
        _groundUntil = Mathf.Max(_groundUntil, T + 0.5f);
    }

    /// The cloud SWELLS — flipbook smoke puffs emitted across a disc overhead.
    private void Billow(float dt, float rate)
    {
        Fx2 q = Fx.X2;
        // The accumulator carries fractional puffs between frames. Only whole puffs are emitted
        // and the remainder is kept, so low rates still emit over time.
        _uCloud += rate * dt * q.Density * FxScale.Count;
        int n = (int)_uCloud;
        if (n <= 0) return;
        _uCloud -= n;
        for (int i = 0; i < n; i++)
        {
            Vector3 at = _cloud + new Vector3(q.S() * 1.9f, q.S() * 0.35f, q.S() * 1.6f); // a disc overhead
            q.P.Emit(at, new Vector3(q.S() * 0.25f, 0.05f, q.S() * 0.25f), _ucl);
        }
    }

    private void FrameV2(float dt)
    {
        Fx2 q = Fx.X2;
        Pal p = Pal;
        Fighters.FighterView d = X.A;
        float t = T / Rel;

        // Arcs crackle over the caster while charging, with spark pops; a flash now and then.
        if (Ti < 0f && t < 0.6f)
        {
            if (BespokeFx.Every(ref _uArc, 0.05f, dt))
            {
                bool once = q.R() < 0.6f;
                Vector3 fromC = once ? BespokeFx.Paws(d) + Vector3.up * 0.3f
                                : d.CenterWorld + new Vector3(q.S(), q.S(), q.S()) * 0.5f;
                Vector3 to = fromC + new Vector3(q.S(), q.S(), q.S()) * (once ? 0.45f : 0.7f);
                q.M.Arc(fromC, to, p.Core, 0.035f, 0.08f + 0.05f * q.R());
                q.P.Burst(to, 2, _upop, to - fromC, 1.2f, 0f);
            }
            if (BespokeFx.Every(ref _uFlash, 0.12f, dt))
                d.Flash(p.Main, 0.25f + 0.3f * t, 0.06f);
        }
        // THE CUMULONIMBUS — smoke billowing and widening overhead, glow flickers riding it,
        // lightning moving INSIDE it, and a light holding the sky until the impact.
        if (t >= 0.3f && T < _cloudUntil)
        {
            float inten = Mathf.Clamp01((t - 0.3f) / 0.3f);
            // _uCloudOn makes the cloud light get added only once. It is not added if the impact
            // has already happened.
            if (!_uCloudOn && Ti < 0f)
            {
                _uCloudOn = true; // the light lives until the impact fades it
                // An infinite lifetime means the light has to be faded explicitly. ImpactV2 does
                // this through _ltCloud.
                _ltCloud = q.L.Add(_cloud, p.Core, 1.1f, 2.7f, float.PositiveInfinity, 0.9f);
            }
            Billow(dt, 8f + 18f * inten);
            if (t > 0.45f) UStream(ref _uFlick, 18f, dt, _cloud, _ufl, Vector3.up, 2f, 0.8f);
            if (t > 0.5f && BespokeFx.Every(ref _uInner, 0.13f, dt))
            {
                Vector3 a = _cloud + new Vector3(q.S() * 1.7f, q.S() * 0.4f, q.S() * 1.7f);
                Vector3 b = _cloud + new Vector3(q.S() * 1.7f, q.S() * 0.4f, q.S() * 1.7f);
                q.M.Bolt(a, b, p.Core, p.Main, 0.06f, 0.1f, 1, 0.4f, 0.03f);
            }
        }
        // Fresh ground strikes around the foe while the floor crackles.
        if (T < _groundUntil && BespokeFx.Every(ref _uGround, 0.07f, dt))
        {
            Vector3 gd = X.D.FeetWorld + Vector3.up * 0.06f;
            float ga = q.R() * 6.283f;
            float gr = 0.9f + 1.2f * q.R();
            float ga2 = ga + q.S() * 0.5f;
            Vector3 g0 = gd + new Vector3(Mathf.Cos(ga), 0f, Mathf.Sin(ga)) * gr;
            Vector3 g1 = gd + new Vector3(Mathf.Cos(ga2), 0f, Mathf.Sin(ga2)) * (gr + 0.5f + q.R());
            q.M.Arc(g0, g1, Color.Lerp(p.Core, Ion, 0.35f), 0.05f, 0.11f); // hot cyan-white
        }
        // THE CRAWL — arcs over the foe's body for a while, with spark pops.
        if (T < _crawlUntil && BespokeFx.Every(ref _uCrawl, 0.06f, dt))
        {
            // The crawl points fill the foe's body box: up to _uHw out to each side, and from 15 %
            // to 95 % of _uH in height.
            Vector3 cp = X.D.FeetWorld + new Vector3(q.S() * _uHw, (0.15f + 0.8f * q.R()) * _uH,
                                                   q.S() * _uHw);
            Vector3 cq = cp + new Vector3(q.S(), q.S(), q.S()) * 0.6f;
            q.M.Arc(cp, cq, p.Core, 0.045f, 0.1f);
            q.P.Burst(cq, 2, _upop, cq - cp, 1.4f, 0f);
        }
    }

    private void ImpactV2()
    {
        Fx2 q = Fx.X2;
        Ti = T;
        Pal p = OPal;
        Fighters.FighterView d = X.D;
        // This fades the cloud light added in FrameV2. The -1 that follows marks that no handle is
        // held any more.
        q.L.Fade(_ltCloud, 0f, 0.05f);
        _ltCloud = -1; // the cloud's own light dies as the strikes are taken

        // INERT: the storm fizzles on an immune foe.
        if (X.Immune)
        {
            Vector3 spot = X.HitPoint;
            q.M.Bolt(_cloud, spot, Color.white, ArenaColors.Immune, 0.07f, 0.12f, 1, 0.35f, 0.04f);
            Fizzle(spot);
            q.L.Add(spot, p.Main, 0.3f, 1.4f, 0.2f, 0.5f);
            Lit(p.Main, 0.15f, 0.2f);
            _cloudUntil = T + 0.1f;
            return;
        }
        bool miss = X.Missed;
        Vector3 strike = miss ? MissGround + Vector3.up * 0.15f
                         : X.Guarded ? DomePoint(_cloud, X.HitPoint) : X.HitPoint;
        Vector3 ground = miss ? MissGround : d.FeetWorld;
        Vector3 eye = ToEye(strike);
        Vector3 flatEye = FlatEye(ground);
        // This is the same square-root size rule as the first skin, so both skins scale their
        // impact effects identically.
        float sz = Mathf.Sqrt(miss ? 0.8f : K);

        // THE DOUBLE BOLT — a cool cel shaft, then a WHITE-HOT fork riding it into the foe.
        q.M.Bolt(_cloud, strike, p.Core, p.Main, 0.44f * sz, 0.32f, 3, 0.4f, 0.03f); // the charge — a cel shaft
        q.M.Bolt(_cloud + new Vector3(0.3f, 0f, 0.2f), strike, Color.white, p.Core,
            0.18f * sz, 0.22f, 2, 0.35f, 0.025f); // THE STRIKE FORK — WHITE-HOT
        q.M.Beam(_cloud, strike, Color.white, Color.Lerp(p.Core, Color.white, 0.5f),
            0.3f * sz, 0.13f).Fade = 0.7f; // a fading streak along the strike
        for (int k = 0; k < 2; k++) // two side bolts landing around the foe
        {
            Vector3 strikeK = ground + BespokeFx.Round(flatEye, k == 0 ? 1.8f : 4.4f) * 1.9f;
            q.M.Bolt(_cloud + new Vector3(q.S(), 0f, q.S()), strikeK, p.Core, p.Main,
                0.15f, 0.22f, 2, 0.45f, 0.03f);
            USparks(strikeK, p.Core, p.Main, 12, 5f, Vector3.up, 1.3f, 0.09f, 0.32f, 0.4f);
            q.M.Decal(strikeK, DecalKind.Cracks, new Color(0.1f, 0.1f, 0.12f), Ion, 0.6f, 1.6f, 0.1f, 1f);
            UGlint(strikeK + Vector3.up * 0.2f, p.Core, 0.6f);
        }
        ScreenFlash(Color.white, 0.65f, 5f);
        ImpactFrame(2);
        Aberration(0.45f, 0.2f);
        ZoomAt(strike, 0.2f, 0.14f);

        // THE MAIN BLAST — lights, a white-hot detonation glow, sparks and bouncing fragments.
        q.L.Add(strike + Vector3.up * 0.3f, Color.Lerp(p.Core, Color.white, 0.5f), 2.1f, 4.6f, 0.42f, 0.6f);
        q.L.Add(_cloud - Vector3.up * 1.2f, p.Core, 1f, 3f, 0.3f, 0.8f); // the cloud cracks with it
        UGlint(strike, p.Core, 1.3f * sz);
        var mg = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, Color.white, BespokeFx.Clear(p.Core),
                             1.2f * sz, 2.4f * sz, 0.14f); // the detonation pops WHITE-HOT
        mg.LifeJit = 0f; mg.Hot = 1f;
        q.P.Emit(strike, Vector3.zero, mg);
        USparks(strike, p.Core, p.Main, N(56f), 9.5f, eye + Vector3.up, 1.9f, 0.13f, 0.5f, 0.35f);
        var burst = _upop; // spark fragments FLINGING off the foe, bouncing on the floor
        // _upop is a P2Spec assigned by value here; if P2Spec is a struct this edits a copy, so
        // the charge and crawl pops keep dying on the floor and stay slow, and only this burst
        // bounces. If it is a class, these writes change the shared spec for every later pop.
        burst.Speed = 6f; burst.Life = 0.6f; burst.Flicker = 0.7f;
        burst.Floor = FloorHit.Bounce; burst.Bounce = 0.45f; burst.Gravity = 7f;
        q.P.Burst(strike, N(20f), burst, Vector3.up, 1.6f, 0f);
        UShock(ground, p.Main, Color.white, 3.2f * sz, 0.45f, true, 0.16f, 0.035f);     // DOUBLE
        UShock(ground, Color.white, Ion, 2f * sz, 0.3f, true, 0.12f, 0f);      //   ground ring
        UShock(strike, p.Core, Color.white, 1.6f * sz, 0.26f, false, 0.12f, 0.055f);
        // ground SPLITS: a scorch + a larger crack decal over it
        q.M.Decal(ground, DecalKind.Scorch, new Color(0.12f, 0.1f, 0.09f), p.Deep, 1f * sz, 2.2f, 0.15f, 0.8f);
        q.M.Decal(ground, DecalKind.Cracks, new Color(0.08f, 0.08f, 0.1f), Ion, 1.4f * sz, 2.4f, 0.18f, 1.4f);
        Lit(p.Core, 0.3f, 0.6f);
        RingPulse(1f);
        _groundUntil = T + 0.6f;

        // THE AFTERMATH — on a hit the foe keeps CRAWLING electric; smoke rises shortly after.
        if (!miss)
        {
            _crawlUntil = T + (X.Weak || X.Crit ? 0.9f : 0.7f);
            // The floors of 0.8 height and 0.3 half-width keep very small fighters from collapsing
            // the crawl to a point.
            _uH = Mathf.Max(0.8f, d.StandHeight);
            _uHw = Mathf.Max(0.3f, d.HalfWidth);
            if (X.Crit) CritAccent(strike, sz);
            if (X.Weak)
            {
                WeakAccent(strike, sz);
                for (int k = 0; k < 6; k++) // a quick extra fork crackling around the foe
                {
                    Vector3 stop = d.CenterWorld + new Vector3(q.S(), q.S(), q.S()) * 0.6f;
                    q.M.Arc(stop, stop + new Vector3(q.S(), q.S(), q.S()) * 1.1f,
                            p.Core, 0.06f, 0.3f);
                }
            }
            if (X.Guarded)
            {
                Guard.Block(X, strike);
                _crawlUntil = -1f; // the dome eats the crawl
            }
        }

        // A LATER bolt — a straggler still racing down after the others: the storm does not stop.
        Vector3 afterStrike = ground + BespokeFx.Round(flatEye, 3.2f) * 1.5f;
        Vector3 cl = _cloud;
        Vector3 sm = ground + Vector3.up * 0.3f;
        Pal pp = p;
        After(0.3f, () =>
        {
            AfterStrikeV2(cl, afterStrike, pp);
        });
        // Smoke rises 0.18 s after impact, ahead of the straggler bolt at 0.3 s.
        After(0.18f, () => USmoke(sm, new Color(0.42f, 0.45f, 0.52f, 0.5f), 6, 1f, 1.6f, 0.4f, 0.5f));
    }

    private void AfterStrikeV2(Vector3 cl, Vector3 g, Pal p)
    {
        Fx2 q = Fx.X2;
        if (q == null) return;
        q.M.Bolt(cl, g, p.Core, p.Main, 0.11f, 0.15f, 2, 0.45f, 0.03f);
        USparks(g, p.Core, p.Main, 10, 5f, Vector3.up, 1.2f, 0.08f, 0.3f, 0.4f);
        q.M.Decal(g, DecalKind.Cracks, new Color(0.1f, 0.1f, 0.12f), Ion, 0.55f, 1.4f, 0.1f, 0.9f);
        q.L.Add(g + Vector3.up * 0.4f, p.Core, 1f, 2.2f, 0.16f, 0.9f);
    }
}

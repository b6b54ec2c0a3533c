/*
 * Drives the visual effect of an ice ultimate through its charge, impact and shatter phases. Begin
 * stores the target ground point, the midpoint between the fighters and the particle specs.
 * OnCharge and Frame then grow frost, spikes and snow while the charge runs. OnImpact spawns the
 * spike ring, the armour and the screen effects, and schedules the shatter and the thaw. Begin
 * picks one of two parallel pipelines through Fx.V2: the FxShape/PSpec one or a V2 one on Fx.X2.
 * Once BeginV2 sets V2Show, the charge, frame and impact entry points forward to their V2 twins.
 * Spawned ice is kept in fixed arrays so the shatter step can kill it and replace it with shards.
 */
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using UnityEngine;

namespace Buddies.Arena.Moves
{
    /// <summary>Ultimate «Абсолютный ноль». На зарядке по дорожке к цели проступает иней и вырастают
    /// ледяные шипы. При попадании цель окружает кольцо шипов и ледяной доспех. Затем всё лопается
    /// в осколки, снег и порошу. При иммунитете цели всплеск слабее.</summary>
    internal sealed class AbsoluteZeroFx : UltimateFx
    {
        /// <summary>
        /// Spikes made by Rise, at most 20 of them. A spike made past that cap is still drawn, but
        /// ShatterAll cannot kill it early.
        /// </summary>
        private readonly FxShape[] _ice = new FxShape[20];
        /// <summary>
        /// Number of filled _ice slots. ShatterAll resets it to 0.
        /// </summary>
        private int _iceN;
        /// <summary>
        /// Armour made by OnImpact on a landing hit. ShatterAll bursts it only while it is alive
        /// and younger than 0.5 s.
        /// </summary>
        private FxShape _shell;
        /// <summary>
        /// Emission accumulators passed by ref to Stream and HomeStream. They carry fractional
        /// particle counts from one frame to the next.
        /// </summary>
        private float _accSnowIn, _accFall, _accMist;
        /// <summary>
        /// _f is the target's feet, or MissGround on a miss. _mid lies halfway between the
        /// attacker's and the target's feet. Begin and BeginV2 both set them.
        /// </summary>
        private Vector3 _mid, _f;
        /// <summary>
        /// _desat records that impact desaturated the screen, so Thaw undoes it once. _shattered
        /// makes a second ShatterAll call return at once.
        /// </summary>
        private bool _desat, _shattered;

        private PSpec _snow, _fall, _mist;

        // ---- свой театр: хрупкий лёд, доспех, пороша ----
        private Fx2Shape[] _uIce;
        /// <summary>
        /// Number of tracked V2 crystals. It is capped by the 24-slot array that BeginV2 allocates.
        /// </summary>
        private int _uIceN;
        private Fx2Shape _uShell;
        /// <summary>
        /// ShatterAllV2 sets this first. It also stops a late ShellV2 call from building a dome
        /// after the burst.
        /// </summary>
        private bool _uShattered;
        /// <summary>
        /// Light handle from FrostRingV2. ImpactV2 fades that light and puts -1 back.
        /// </summary>
        private int _ltCold = -1;
        private float _uSnowIn, _uFall, _uMist, _uDust;
        private P2Spec _usnow, _ufall, _umist, _udd;

        /// <summary>
        /// The same 0.9 s as the window after impact in which Frame and FrameV2 keep snow falling.
        /// </summary>
        public override float Linger => 0.9f;

        // ------------------------------------------------------------------ begin / подготовка

        public override void Begin()
        {
            // V2 is chosen only here. BeginV2 sets V2Show, which every other entry point checks.
            if (Fx.V2) { BeginV2(); return; }
            ReadClock(); Pal a = Pal;
            // On a miss, all frost and spikes gather at MissGround instead of at the defender's
            // feet.
            _f = X.Missed ? MissGround : X.D.FeetWorld;
            _mid = (X.A.FeetWorld + X.D.FeetWorld) * 0.5f;
            // _snow homes into the hands during charge. _fall drops onto the target with gravity.
            // _mist rises because its gravity is negative.
            _snow = PSpec.Make(Spr.Snow, FxBlend.Add, a.Core, BespokeFx.Clear(a.Main), 0.13f, 0.07f, 0.6f, 1.6f);
            _snow.Spin = 150f; _snow.Drag = 1.5f;
            _fall = PSpec.Make(Spr.Snow, FxBlend.Add, a.Core, BespokeFx.Clear(a.Main), 0.12f, 0.08f, 1.4f, 0.3f);
            _fall.Gravity = 0.7f; _fall.Drag = 1.4f; _fall.Spin = 90f; _fall.FadeIn = 0.2f;
            _mist = PSpec.Make(Spr.Smoke, FxBlend.Normal, new Color(0.86f, 0.95f, 1f, 0.32f), new Color(0.86f, 0.95f, 1f, 0), 0.4f, 0.9f, 1.2f, 0.5f);
            _mist.Drag = 1.2f; _mist.Spin = 25f; _mist.Gravity = -0.1f; _mist.FadeIn = 0.25f;
        }

        /// <summary>Вырастающий из-под земли ледяной острый шип.</summary>
        private FxShape Rise(Vector3 at, Vector3 up, Color c, Color c2, float r, float h, float life, float delay)
        {
            // The height is forced to 0.01 at spawn and then animated in OnTick, so the spike
            // grows up from the ground instead of popping in at full height h.
            FxShape s = Fx.M.Spike(at, up, c, c2, r, h, life, FxBlend.Normal);
            s.H0 = s.H1 = 0.01f; s.Fade = 0.12f;
            // A delayed spike starts fully transparent.
            s.A0 = delay > 0f ? 0f : 1f;
            float H = h, dl = delay;
            s.OnTick = (sh, _) =>
            {
                // k is the time since the delay ended. While k is negative the spike stays hidden
                // at the 0.01 floor. Example: delay 0.2 and age 0.25 give k = 0.05, so the height
                // is h·OutBack(0.5); it reaches OutBack(1) at k = 0.1.
                float k = sh.Age - dl;
                sh.A0 = k >= 0f ? 1f : 0f;
                sh.H0 = sh.H1 = Mathf.Max(0.01f, H * BespokeFx.OutBack(k / 0.1f));
            };
            // A spike is tracked only while _ice has room, but it is returned either way.
            if (_iceN < _ice.Length) _ice[_iceN++] = s;
            return s;
        }

        // ------------------------------------------------------------------ зарядка

        public override void OnCharge()
        {
            // In V2 mode with no Fx.X2, nothing is drawn during the charge.
            if (V2Show) { if (Fx.X2 != null) ChargeV2(); return; }
            Pal p = Pal;
            FighterView a = X.A, d = X.D;
            // t0 is the clock when charge starts. Durations subtract it so effects end at fixed
            // fractions of rel. Example: the glyph lives until rel·0.62, with at least 0.2 s.
            float t0 = T, rel = Rel;
            FxShape gl = Fx.M.Glyph(BespokeFx.Paws(a), Spr.Snow, p.Core, 0.10f, Mathf.Max(0.2f, rel * 0.62f - t0));
            gl.R1 = 0.55f; gl.Spin = 160f; gl.Fade = 0.3f; gl.GrowEase = Grow.OutCubic;
            // Each tick, the glyph is recentred between both hands and 0.4 above them.
            gl.OnTick = (s, _) => s.Pos = (a.HandWorld(true) + a.HandWorld(false)) * 0.5f + Vector3.up * 0.4f;
            PSpec dust = PSpec.Make(Spr.Soft, FxBlend.Add, BespokeFx.Alpha(p.Main, 0.7f), BespokeFx.Clear(p.Core), 0.18f, 0.1f, rel * 0.55f, 0f);
            dust.LifeJit = 0.1f; dust.FadeIn = 0.2f;
            // The offset is taken relative to a.Motion's position, so the orbit travels with the
            // attacker.
            Fx.P.Orbiting(a.Motion, BespokeFx.Paws(a) + Vector3.up * 0.4f - a.Motion.position, 10, dust, 0.5f, 5f);
            Lit(p.Main, 0.16f, rel * 0.6f);
            Color breath = new Color(DOME_R, 0.94f, 1f);
            Fx.Smoke(a.HeadWorld + ToEye(a.HeadWorld) * 0.5f, breath, 2, 0.35f, 0.6f);
            // A second breath puff at 35 % of rel.
            At(rel * 0.35f, () => Fx.Smoke(a.HeadWorld + ToEye(a.HeadWorld) * 0.5f, breath, 2, 0.4f, 0.7f));
            // ранний мороз: пятно между бойцами расширяется, под целью проступает кольцо
            float bfE = rel * 0.4f, bfL = rel * 0.7f;
            // The far frost patch lives for the rest of the charge plus 2.2 s. Its alpha starts at
            // 0 so it stays hidden until OnTick reveals it.
            FxShape far = Fx.M.Decal(_mid, p.Core, p.Main, .01f, .01f, Mathf.Max(.3f, rel - t0 + 2.2f), FxBlend.Glow, 0f, 0f, DOME_R);
            far.A0 = 0f; far.Fade = .45f;
            // now = t0 + Age rebuilds the absolute time. The patch is invisible before bfE (40 %
            // of rel). From bfE to rel its radius eases out to 3, with 0.01 as the floor.
            far.OnTick = (s, _) => { float now = t0 + s.Age; s.R0 = s.R1 = Mathf.Max(.01f, 3f * BespokeFx.OutCubic((now - bfE) / (rel - bfE))); s.A0 = now < bfE ? 0f : .45f; };
            FxShape foot = Fx.M.Decal(_f, p.Core, p.Main, .9f, .9f, Mathf.Max(.3f, rel - t0 + 1.8f), FxBlend.Glow, .72f, .18f, .6f);
            foot.A0 = 0f; foot.Fade = .4f;
            // The ring under the target appears at bfL (70 % of rel) and widens from 0.9 to 1.25
            // over the next 0.3 s.
            foot.OnTick = (s, _) => { float now = t0 + s.Age; s.A0 = now < bfL ? 0f : .8f; s.R0 = s.R1 = .9f + .35f * BespokeFx.OutCubic((now - bfL) / .3f); };
            // ледяные шипы по дорожке к цели, вырастают по очереди
            Vector3 ba = a.FeetWorld + a.Forward * 0.7f, bb = _f - a.Forward * 1.25f;
            // The spike path starts 0.7 ahead of the attacker and stops 1.25 short of the target.
            // bside is the horizontal perpendicular used for sideways scatter.
            Vector3 bside = Vector3.Cross(Vector3.up, a.Forward);
            for (int i = 0; i < 6; i++)
            {
                // For the six spikes, ut runs 0.083…0.917 and the spawn times run
                // rel·0.483…rel·0.817. Later spikes are thicker and taller. A spawn time already
                // past gives delay 0, so that spike grows at once. Every spike lives until Imp +
                // 0.45.
                float ut = (i + .5f) / 6f, ot = rel * (.45f + .4f * ut);
                Rise(Vector3.Lerp(ba, bb, ut) + bside * (Fx.S() * .35f), Vector3.up + bside * (Fx.S() * .25f), p.Main, p.Core,
                    .09f + .04f * ut, .3f + .25f * ut, Mathf.Max(.2f, Imp - t0 + .45f), Mathf.Max(0f, ot - t0));
            }
            Color chill = p.Main;
            // The target flashes twice, at 70 % and 86 % of rel.
            At(rel * 0.7f, () => d.Flash(chill, 0.25f, 0.15f));
            At(rel * 0.86f, () => d.Flash(chill, 0.32f, 0.15f));
        }

        // ------------------------------------------------------------------ кадр

        protected override void Frame(float dt)
        {
            if (V2Show) { if (Fx.X2 != null) FrameV2(dt); return; }
            // After impact (OnImpact has stored Ti = T), only falling snow is emitted, at the
            // lower rate of 20, for 0.9 s. After that Frame emits nothing.
            if (Ti >= 0f)
            {
                if (T < Ti + 0.9f)
                    Stream(ref _accFall, 20f, dt, _f + Vector3.up * 3.4f, _fall, Vector3.down, 2f, 1.3f);
                return;
            }
            FighterView a = X.A;
            // u is charge progress. Homing snow runs below 0.5, while falling snow and mist start
            // at 0.4, so all three overlap between 0.4 and 0.5.
            float u = T / Rel;
            if (u < 0.5f)
            {
                Vector3 hand = BespokeFx.Paws(a) + Vector3.up * 0.4f;
                HomeStream(ref _accSnowIn, 30f, dt, hand, _snow, a.Motion, hand - a.Motion.position, 8f, 1.3f);
            }
            if (u >= 0.4f)
            {
                Stream(ref _accFall, 35f, dt, _f + Vector3.up * 3.4f, _fall, Vector3.down, 2f, 1.3f);
                Stream(ref _accMist, 14f, dt, _f + Vector3.up * 0.2f, _mist, Vector3.up, 2f, 0.9f);
            }
        }

        // ------------------------------------------------------------------ попадание

        public override void OnImpact()
        {
            // With V2Show set but no Fx.X2, Ti is still recorded. The V2 frost steps and Frame
            // test Ti, so they stop too.
            if (V2Show) { if (Fx.X2 != null) ImpactV2(); else Ti = T; return; }
            Ti = T;
            Pal p = OPal;
            FighterView d = X.D;
            Vector3 f = _f;
            Vector3 center = X.Missed ? f + Vector3.up * 1.0f : X.HitPoint;
            // eff is ToEye(f) flattened to the ground. It falls back to Vector3.back when that is
            // nearly zero. Both spike rings are oriented from it.
            Vector3 eff = ToEye(f); eff.y = 0f;
            if (eff.sqrMagnitude < 1e-6f) eff = Vector3.back; eff.Normalize();
            // Immune: fizzle, a small grey shatter and a weak light, with no spike ring or armour.
            // ShatterAll after 0.1 s clears the charge spikes.
            if (X.Immune)
            {
                // спасение: лёд рассыпается вскоре после удара
                Fizzle(center);
                Fx.Shatter(f + Vector3.up * 0.4f, new Pal(0xE8EEF4, 0xAAB4C0, 0x7A8490), 8, 3f);
                Lit(p.Main, 0.12f, 0.3f);
                After(0.1f, ShatterAll);
                return;
            }
            // e scales the whole burst: √K on a hit, √0.8 ≈ 0.894 on a miss. Example: K = 0.64
            // gives e = 0.8.
            bool miss = X.Missed; float e = Mathf.Sqrt(miss ? 0.8f : K);
            // кольцо ледяных шипов вокруг цели
            for (int i = 0; i < 8; i++)
            {
                // Eight directions, π/4 apart and offset by 0.39 rad. t is the clamped dot with
                // eff, so spikes toward eff shrink to 0.55·e tall. Spikes at 90° or more from it
                // get t = 0 and 1.45·e, scaled by a random factor.
                Vector3 dir = BespokeFx.Round(eff, i * 0.7854f + 0.39f);
                float t = Mathf.Clamp01(Vector3.Dot(dir, eff));
                float H = Mathf.Lerp(1.45f, 0.55f, t) * e * (0.9f + 0.2f * Fx.R());
                // The ring sits at radius 1.35 with tips leaning outward and no delay. Its 0.47 s
                // life is cut short by ShatterAll at 0.35 s.
                Rise(f + dir * 1.35f, Vector3.up - dir * 0.3f, p.Main, p.Core, (0.2f - 0.06f * t) * e, H, 0.47f, 0f);
            }
            if (X.Weak)
            {
                // A Weak hit adds an outer ring of six spikes at radius 2.2, π/3 apart, growing
                // after 0.05 s.
                for (int i = 0; i < 6; i++)
                {
                    Vector3 dir = BespokeFx.Round(eff, i * 1.047f + 0.2f);
                    Rise(f + dir * 2.2f, Vector3.up + dir * 0.35f, p.Main, p.Core, 0.14f, 0.8f, 0.47f, 0.05f);
                }
            }
            if (!miss)
            {
                // ледяной доспех вокруг цели, следует за ней
                float sr = 0.72f * Mathf.Max(DOME_R, e);
                _shell = Fx.M.Shell(d.CenterWorld, p.Main, p.Core, sr, 0.7f, 0.5f, FxBlend.Glow);
                _shell.Follow = d.Motion;
                // The armour follows d.Motion, raised 1.2·Growth above it.
                _shell.FollowOffset = Vector3.up * (2.4f * d.Growth * 0.5f);
                _shell.A0 = 0.75f; _shell.Fade = 0.1f;
                _shell.Mat.SetFloat("_Core", 0.22f);
                _shell.Mat.SetFloat("_Power", 1.8f);
                // доспех быстро вырастает с лёгким перехлёстом
                _shell.OnTick = (s, _) => { float grow = BespokeFx.OutBack(s.Age / 0.1f); s.R0 = s.R1 = Mathf.Max(0.05f, sr * grow); s.H0 = s.H1 = Mathf.Max(0.05f, 0.7f * grow); };
                Fx.ImpactStar(center, p.Core, 1.5f * e, 0.18f);
                if (X.Crit) CritAccent(center, e);
                if (X.Weak) WeakAccent(center, e);
                if (X.Guarded) Guard.Block(X, center);
            }
            Fx.Shatter(f + Vector3.up * 0.3f, p, N(10f), 5f);
            Fx.Shock(f, p.Main, 3f * e, 0.5f, true, 0.3f);
            Fx.Shock(f, Color.white, 1.9f * e, 0.35f, true, 0.2f);
            Fx.Shock(center, p.Core, 1.8f * e, 0.3f, false, 0.25f);
            // _desat lets Thaw undo exactly this desaturation.
            Desaturate(0.55f);
            _desat = true;
            ScreenFlash(Color.Lerp(p.Main, Color.white, 0.4f), 0.55f, 4.5f);
            ImpactFrame(2);
            ZoomAt(center, 0.2f, 0.14f);
            Lit(p.Main, 0.5f, 0.7f);
            RingPulse(1f);
            // ShatterAll at 0.35 s already calls Thaw. By the time Thaw runs at 0.6 s, _desat is
            // false and the call does nothing.
            After(0.35f, ShatterAll);
            After(0.6f, Thaw);
        }

        // ------------------------------------------------------------------ всплеск

        private void ShatterAll()
        {
            if (_shattered) return;
            _shattered = true; Pal p = OPal;
            Vector3 f = _f;
            // Kills every tracked spike still alive, both the charge path and the impact rings.
            for (int i = 0; i < _iceN; i++)
                if (_ice[i] != null && _ice[i].Alive) _ice[i].Kill();
            _iceN = 0;
            // The armour is burst only if it is alive and under 0.5 s old. Otherwise the burst
            // centre falls back to 1.2 above the target's feet.
            bool fresh = _shell != null && _shell.Alive && _shell.Age < 0.5f;
            Vector3 spot = fresh ? _shell.Pos : f + Vector3.up * 1.2f;
            if (fresh) _shell.Kill();
            _shell = null;
            // The immune path returns before Thaw. That is harmless because an immune impact never
            // sets _desat.
            if (X.Immune)
            {
                Fx.Shatter(f + Vector3.up * 0.3f, p, 6, 3f);
                return;
            }
            // осколки доспеха разлетаются с места, где был доспех
            for (int i = 0; i < 3; i++)
                Fx.Shatter(spot + Vector3.up * (0.7f * (i - 1)), p, 12, 6f + i);
            Fx.Shatter(f + Vector3.up * 0.4f, p, 8, 4.5f);
            // снежный всплеск на всю сцену
            PSpec ch = PSpec.Make(Spr.Snow, FxBlend.Add, p.Core, BespokeFx.Clear(p.Main),
                0.15f, 0.08f, 1.1f, 2f);
            ch.Gravity = 0.6f; ch.Drag = 1.6f; ch.Spin = 120f;
            Fx.P.Burst(spot, 20, ch, Vector3.up, 2f, 0.6f);
            Fx.Shock(spot, Color.white, 2.2f, 0.3f, false, 0.3f);
            Fx.Shock(f, p.Core, 2.4f, 0.4f, true, 0.3f);
            ScreenFlash(Color.white, 0.12f, 8f);
            Lit(p.Core, 0.3f, 0.35f);
            // Undoes the impact desaturation here, before the scheduled Thaw at 0.6 s.
            Thaw();
        }

        private void Thaw()
        {
            // Desaturate(0) runs only if impact set the flag, so repeated calls are harmless.
            if (_desat) { Desaturate(0f); _desat = false; }
        }

        // ============================================================== свой театр — V2
        // Иней и кристаллы по дорожке к цели, ледяной купол вокруг неё; при всплеске кристаллы
        // и купол разлетаются осколками, оседают снег, искры и пороша.

        private void BeginV2()
        {
            // V2Show is set before anything else, so OnCharge, Frame and OnImpact route to the V2
            // methods from now on.
            V2Show = true; _uIce = new Fx2Shape[24];
            ReadClock(); Pal p = Pal;
            _f = X.Missed ? MissGround : X.D.FeetWorld;
            _mid = (X.A.FeetWorld + X.D.FeetWorld) * 0.5f;
            _usnow = P2Spec.Make(Spr2.SnowA, FxBlend.Add, p.Core, BespokeFx.Clear(p.Main), 0.13f, 0.06f, 0.6f, 1.6f);
            _usnow.Spin = 150f; _usnow.Drag = 1.5f;
            _ufall = P2Spec.Make(Spr2.SnowB, FxBlend.Add, p.Core, BespokeFx.Alpha(p.Main, 0.6f), 0.11f, 0.08f, 1.7f, 0.3f);
            _ufall.Gravity = 0.7f; _ufall.Drag = 1.4f; _ufall.Spin = 90f; _ufall.FadeIn = 0.2f;
            // Falling snow settles on the floor instead of passing through it.
            _ufall.Floor = FloorHit.Settle; _ufall.Swirl = 0.5f;
            Color fog = new Color(0.86f, 0.95f, 1f, 0.30f);
            _umist = P2Spec.Make(Spr2.Mist, FxBlend.Normal, fog, BespokeFx.Clear(fog), 0.45f, 1.15f, 1.3f, 0.45f);
            _umist.Drag = 1.2f; _umist.Spin = 25f; _umist.Gravity = -0.06f; _umist.FadeIn = 0.25f; _umist.Swirl = 0.5f;
            // _udd holds the glint particles. FrostStepV2, FrameV2, IceBurstV2 and ShatterAllV2
            // all reuse it, the last two after copying it and changing fields.
            _udd = P2Spec.Make(Spr2.Glint, FxBlend.Add, Color.white, BespokeFx.Clear(p.Core), 0.07f, 0.03f, 0.9f, 0.15f);
            _udd.Flicker = 0.9f; _udd.Hot = 1f; _udd.Drag = 0.8f; _udd.Gravity = -0.1f; _udd.Swirl = 1.2f; _udd.Spin = 180f;
        }

        private Fx2Shape CrystalV2(Vector3 at, Vector3 up, Color c, Color edge, float r, float h, float life, int spikes)
        {
            Fx2Shape s = Fx.X2.M.Crystal(at, up, c, edge, r, h, life, spikes);
            // Crystals past the 24-slot capacity are returned but not tracked, so ShatterAllV2
            // never turns them into shards.
            if (_uIceN < _uIce.Length) _uIce[_uIceN++] = s;
            return s;
        }

        private void ChargeV2()
        {
            Fx2 fx = Fx.X2; Pal p = Pal;
            FighterView a = X.A, d = X.D;
            float t0 = T, rel = Rel;
            Vector3 hand = BespokeFx.Paws(a) + Vector3.up * 0.4f;
            Vector3 f = _f;
            Vector3 feet = a.FeetWorld + a.Forward * 0.7f;
            Vector3 tf = f - a.Forward * 1.25f;
            Vector3 side = Vector3.Cross(Vector3.up, a.Forward);
            // The hand effects last until 62 % of rel, with at least 0.2 s.
            float until = Mathf.Max(0.2f, rel * 0.62f - t0);
            // знак ледяных чар: снежинка и иней в ладонях, над ними маленький кристалл
            Fx2Shape gl = fx.M.Sigil(hand, Spr2.SnowA, p.Core, 0.6f, until); gl.Spin = 160f; gl.Fade = 0.3f;
            gl.OnTick = (s, _) => s.Pos = BespokeFx.Paws(a) + Vector3.up * 0.4f;
            Fx2Shape gl2 = fx.M.Sigil(hand, Spr2.Frost, p.Main, DOME_R, until); gl2.Spin = -70f; gl2.Fade = 0.3f; gl2.A0 = 0.7f;
            // The frost sigil counter-rotates. Each tick it is offset 0.05 against ToEye(h2) from
            // the hand point.
            gl2.OnTick = (s, _) => { Vector3 h2 = BespokeFx.Paws(a) + Vector3.up * 0.4f; s.Pos = h2 - ToEye(h2) * 0.05f; };
            Fx2Shape ch = fx.M.Crystal(BespokeFx.Paws(a) + Vector3.up * 0.28f, Vector3.up, p.Main, p.Core, 0.07f, 0.22f, until, 6);
            ch.Fade = 0.3f;
            ch.OnTick = (s, _) => s.Pos = BespokeFx.Paws(a) + Vector3.up * 0.28f;
            // морозный воздух и искры кружат у ладоней
            Vector3 gOff = BespokeFx.Paws(a) + Vector3.up * 0.4f - a.Motion.position;
            P2Spec air = P2Spec.Make(Spr2.Mist, FxBlend.Glow, BespokeFx.Alpha(p.Main, 0.45f), BespokeFx.Clear(p.Core), 0.22f, 0.14f, rel * 0.55f, 0f);
            air.LifeJit = 0.1f; air.FadeIn = 0.2f;
            // Mist and ice glints orbit the hands with opposite spins, 5 and −7. The offset is
            // relative to a.Motion, so both follow the attacker.
            fx.P.Orbiting(a.Motion, gOff, 10, air, 0.5f, 5f);
            P2Spec spk = P2Spec.Make(Spr2.IceGlint, FxBlend.Add, Color.white, BespokeFx.Clear(p.Core), 0.09f, 0.05f, rel * 0.55f, 0f);
            spk.Flicker = 0.8f; spk.Hot = 1f; spk.LifeJit = 0.1f;
            fx.P.Orbiting(a.Motion, gOff, 8, spk, 0.36f, -7f, 0.05f);
            // ледяной свет у ладоней
            fx.L.Add(BespokeFx.Paws(a) + Vector3.up * 0.4f, p.Main, 0.55f, 1.8f, until + 0.1f, 0.05f, a.Motion);
            Lit(p.Main, 0.10f, rel * 0.6f);
            Breath(a);
            At(rel * 0.35f, () => Breath(a));
            // ранний мороз: шаги инея по дорожке, пятно между бойцами, кольцо у цели
            float bfE = rel * 0.4f, bfL = rel * 0.7f;
            for (int i = 0; i < 7; i++)
            {
                // ix is a per-iteration copy. The lambda cannot capture i, because a C# for-loop
                // variable is shared by all iterations and would read 7. The seven steps fire
                // evenly between bfE and 90 % of rel.
                float u = (i + .5f) / 7f; int ix = i;
                Vector3 at = Vector3.Lerp(feet, tf, u) + side * (fx.S() * .3f);
                At(Mathf.Lerp(bfE, rel * 0.9f, u), () => FrostStepV2(ix, at));
            }
            At(bfE, FrostFieldV2);
            At(bfL, FrostRingV2);
            Color chill = p.Main;
            At(rel * 0.7f, () => d.Flash(chill, 0.25f, 0.15f));
            At(rel * 0.86f, () => d.Flash(chill, 0.32f, 0.15f));
            // The dome is scheduled 0.12 before the end of the charge, and only for a landing,
            // non-immune hit. ImpactV2 creates it if this call has not run yet.
            if (!X.Missed && !X.Immune) At(rel - 0.12f, ShellV2);
        }

        private void Breath(FighterView a)
        {
            Fx2 fx = Fx.X2; if (fx == null) return;
            Vector3 head = a.HeadWorld, eye = ToEye(head);
            Color iceA = new Color(DOME_R, 0.94f, 1f, 0.42f);
            P2Spec breath = P2Spec.Make(Spr2.Breath, FxBlend.Normal, iceA, BespokeFx.Clear(iceA), 0.2f, 0.55f, 0.75f, 0.9f);
            breath.Drag = 2f; breath.Gravity = -0.15f;
            // Three puffs leave the head along ToEye, tilted slightly upward.
            fx.P.Burst(head + eye * 0.45f, 3, breath, eye + Vector3.up * 0.2f, 0.4f, 0.05f);
        }

        /// <summary>Шаг раннего мороза: узорное пятно инея, растущее вдаль, хрупкий кристалл,
        /// лёгкий пар и искры.</summary>
        private void FrostStepV2(int i, Vector3 at)
        {
            // Steps scheduled to fire after impact (Ti ≥ 0) draw nothing.
            Fx2 fx = Fx.X2; if (fx == null || Ti >= 0f) return;
            Pal p = Pal;
            // u = i/6 runs 0…1 over the seven steps. The patch grows from 0.6 to 0.85 and the
            // crystals thicken and lengthen. The spike count cycles 3, 4, 5.
            float u = i / 6f;
            // Crystals last until Imp + 0.45, at least 0.4 s. The frost decal lasts 1.6 s longer.
            float until = Mathf.Max(0.4f, Imp - T + 0.45f);
            fx.M.Decal(at, DecalKind.Frost, BespokeFx.Alpha(p.Core, DOME_R), p.Main, 0.6f + 0.25f * u, until + 1.6f, 0.3f, 1.2f);
            Vector3 up = Vector3.up + Vector3.Cross(Vector3.up, X.A.Forward) * (fx.S() * 0.3f);
            CrystalV2(at, up, p.Main, p.Core, 0.09f + 0.05f * u, 0.32f + 0.3f * u, until, 3 + i % 3);
            fx.P.Burst(at + Vector3.up * 0.1f, 2, _umist, Vector3.up, 1.2f, 0.25f);
            fx.P.Burst(at + Vector3.up * 0.3f, 4, _udd, Vector3.up, 1.6f, 0.3f);
        }

        private void FrostFieldV2()
        {
            Fx2 fx = Fx.X2; if (fx == null || Ti >= 0f) return;
            Pal p = Pal;
            // The field lasts through the rest of the charge and 2.4 s beyond.
            float until = Mathf.Max(0.1f, Rel - T);
            // разлитый иней между бойцами
            fx.M.Decal(_mid, DecalKind.Frost, BespokeFx.Alpha(p.Core, 0.5f), p.Main, 3f, until + 2.4f, until, 2f);
        }

        /// <summary>Лёд охватывает точку попадания замкнутым узорчатым кольцом; свет и замёрзший блик удерживаются.</summary>
        private void FrostRingV2()
        {
            Fx2 fx = Fx.X2; if (fx == null || Ti >= 0f) return;
            Pal p = Pal;
            // Ring, sigil and light are all sized to outlast the impact moment, with at least 0.15
            // s.
            float until = Mathf.Max(0.15f, Imp - T);
            fx.M.Ring(_f + Vector3.up * 0.05f, Vector3.up, p.Main, Color.white, 2.3f, 1f, until + 0.25f, 0.16f).Fade = 0.3f;
            Fx2Shape gl = fx.M.Sigil(_f, Spr2.FrostRing, p.Core, 2.2f, until + 1f, true); gl.Spin = -30f; gl.A0 = 0.8f;
            // The handle is kept so ImpactV2 can fade this light when the hit lands.
            _ltCold = fx.L.Add(_f + Vector3.up * 1f, p.Main, 0.7f, 2.4f, until + 0.4f, 0.05f, null);
        }

        /// <summary>Ледяной купол вокруг цели: по её росту и ширине, следует за ней и разгорается.</summary>
        private void ShellV2()
        {
            Fx2 fx = Fx.X2; if (fx == null) return;
            // Makes at most one dome, and none once the shatter has started.
            if (_uShell != null || _uShattered) return;
            Pal p = Pal;
            FighterView d = X.D;
            // Example: standH 1.5 and HalfWidth 0.5 give max(0.87, 0.625) = 0.87. With K = 1,
            // bad·0.92 = 0.92 is raised to 0.95, so rr ≈ 0.83.
            float standH = Mathf.Max(0.8f, d.StandHeight);
            float bad = Mathf.Sqrt(Mathf.Max(0.05f, K));
            float rr = Mathf.Max(0.58f * standH, 1.25f * d.HalfWidth) * Mathf.Max(0.95f, bad * 0.92f);
            Vector3 center = d.FeetWorld + Vector3.up * (0.46f * standH);
            // Dividing by FxScale.W·Size (Size floored at 0.05) turns the world radius into Globe
            // units. ShatterAllV2 multiplies R1 by FxScale.W·SizeK to go back.
            _uShell = fx.M.Globe(center, rr / (FxScale.W * Mathf.Max(0.05f, FxScale.Size)), p.Main, p.Core, 1f, GlobeStyle.Frost, -1);
            _uShell.Follow = d.Motion;
            // The offset is fixed at creation, so the dome keeps its height relative to the
            // target's Motion.
            _uShell.FollowOffset = center - d.Motion.position;
            // Brightness holds at 0.75 until age 0.2, then rises linearly to 1.85 at age 0.6.
            _uShell.OnTick = (s, _) => s.Bright = 0.75f + 1.1f * Mathf.Clamp01((s.Age - 0.2f) / 0.4f);
        }

        private void FrameV2(float dt)
        {
            // Mirrors Frame, plus a glint stream from _udd at rate 22 during the late charge.
            if (Ti >= 0f)
            {
                if (T < Ti + 0.9f)
                    UStream(ref _uFall, 20f, dt, _f + Vector3.up * 3.4f, _ufall, Vector3.down, 2f, 1.3f);
                return;
            }
            FighterView a = X.A;
            float u = T / Rel;
            if (u < 0.5f)
            {
                Vector3 hand = BespokeFx.Paws(a) + Vector3.up * 0.4f;
                UHome(ref _uSnowIn, 30f, dt, hand, _usnow, a.Motion, hand - a.Motion.position, 8f, 1.3f);
            }
            if (u >= 0.4f)
            {
                UStream(ref _uFall, 35f, dt, _f + Vector3.up * 3.4f, _ufall, Vector3.down, 2f, 1.3f);
                UStream(ref _uMist, 14f, dt, _f + Vector3.up * 0.2f, _umist, Vector3.up, 2f, 0.9f);
                UStream(ref _uDust, 22f, dt, _f + Vector3.up * 1.1f, _udd, Vector3.up, 2f, 1.1f);
            }
        }

        private void ImpactV2()
        {
            // OnImpact calls this only when Fx.X2 is non-null, so fx is not null-checked here.
            Fx2 fx = Fx.X2;
            Ti = T; Pal p = OPal;
            FighterView d = X.D;
            Vector3 f = _f;
            Vector3 center = X.Missed ? f + Vector3.up * 1.0f : X.HitPoint;
            Vector3 eff = ToEye(f); eff.y = 0f;
            if (eff.sqrMagnitude < 1e-6f) eff = Vector3.back; eff.Normalize();
            // морозный свет у цели гаснет
            fx.L.Fade(_ltCold, 0f, .1f); _ltCold = -1;
            if (X.Immune)
            {
                Fizzle(center);
                IceBurstV2(f + Vector3.up * 0.4f, new Pal(0xE8EEF4, 0xAAB4C0, 0x7A8490), 8, 3f);
                fx.L.Add(center, p.Main, 0.3f, 1.4f, 0.3f, 0f, null);
                Lit(p.Main, 0.12f, 0.3f);
                After(0.1f, ShatterAllV2);
                return;
            }
            bool miss = X.Missed; float e = Mathf.Sqrt(miss ? 0.8f : K);
            // кольцо хрупких ледяных кристаллов вокруг цели, дальние от камеры выше
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = BespokeFx.Round(eff, i * 0.7854f + 0.39f);
                float t = Mathf.Clamp01(Vector3.Dot(dir, eff));
                float H = Mathf.Lerp(1.45f, 0.5f, t) * e * (0.9f + 0.2f * fx.R());
                // Spike counts alternate 4 and 5 around the ring. These crystals are slightly
                // thinner than the V1 spikes.
                Fx2Shape sp = CrystalV2(f + dir * 1.35f, Vector3.up - dir * 0.32f, p.Main, p.Core, (0.17f - 0.05f * t) * e, H, 0.6f, 4 + (i & 1));
                // The visible height starts at 35 % of H.
                sp.H0 = H * .35f;
            }
            if (X.Weak)
            {
                for (int i = 0; i < 6; i++)
                {
                    Vector3 dir = BespokeFx.Round(eff, i * 1.047f + 0.2f);
                    CrystalV2(f + dir * 2.2f, Vector3.up + dir * 0.35f, p.Main, p.Core, 0.12f, 0.8f, 0.6f, 3);
                }
            }
            if (!miss)
            {
                // The dome is created here if the scheduled ShellV2 did not fire before impact.
                if (_uShell == null) ShellV2();
                // яркий холодный блик в точке попадания
                UGlint(center, p.Core, 1f * e);
                if (X.Crit) CritAccent(center, e);
                if (X.Weak) WeakAccent(center, e);
                if (X.Guarded) Guard.Block(X, center);
            }
            // N(10f) sets the main shard count.
            IceBurstV2(f + Vector3.up * 0.3f, p, N(10f), 5f);
            // пятно узорчатого льда под целью
            fx.M.Decal(f, DecalKind.Frost, BespokeFx.Alpha(p.Core, 0.9f), p.Main, 2.1f * e, 2.6f, .2f, 1.4f);
            // ударные волны: две по земле, одна у раны
            UShock(f, p.Main, Color.white, 3f * e, 0.5f, true, 0.16f, 0.03f);
            UShock(f, Color.white, p.Core, 1.9f * e, 0.35f, true, 0.12f, 0f);
            UShock(center, p.Core, Color.white, 1.8f * e, 0.3f, false, 0.12f, 0.03f);
            Desaturate(0.55f); _desat = true;
            ScreenFlash(Color.Lerp(p.Main, Color.white, 0.4f), 0.55f, 4.5f);
            ImpactFrame(2);
            ZoomAt(center, 0.2f, 0.14f);
            fx.L.Add(center, Color.Lerp(p.Main, Color.white, 0.45f), 1.4f, 3.6f, 0.65f, 0f);
            Lit(p.Main, 0.3f, 0.7f);
            RingPulse(1f);
            // ShatterAllV2 at 0.35 s calls Thaw, and the Thaw at 0.6 s then finds _desat already
            // cleared.
            After(0.35f, ShatterAllV2);
            After(0.6f, Thaw);
        }

        /// <summary>
        /// For n = 10 this emits 10 shards of one sprite, 6 of another, 7 snowflakes and 10 glints.
        /// </summary>
        private void IceBurstV2(Vector3 at, Pal p, int n, float speed)
        {
            Fx2 fx = Fx.X2; if (fx == null) return;
            // порыв льда: отскакивающие осколки двух видов, снежинки и искры
            P2Spec shard = P2Spec.Make(Spr2.ShardA, FxBlend.Normal, BespokeFx.Alpha(p.Core, 0.95f), BespokeFx.Alpha(p.Main, 0.9f), 0.15f, 0.12f, 0.9f, speed);
            shard.Gravity = 11f; shard.Drag = 0.6f; shard.Spin = 540f; shard.Up = speed * 0.4f;
            shard.Floor = FloorHit.Bounce; shard.Bounce = 0.3f;
            fx.P.Burst(at, n, shard, Vector3.up, 1.4f, 0f);
            // The second, smaller burst reuses the same spec with only the sprite swapped.
            shard.Sprite = Spr2.ShardC;
            fx.P.Burst(at, n / 2 + 1, shard, Vector3.up, 1.4f, 0f);
            P2Spec snow = P2Spec.Make(Spr2.SnowC, FxBlend.Add, p.Core, BespokeFx.Clear(p.Main), 0.14f, 0.08f, 1.1f, speed * 0.4f);
            snow.Gravity = 0.6f; snow.Drag = 1.5f; snow.Spin = 90f;
            fx.P.Burst(at, n / 2 + 2, snow, Vector3.up, 2f, 0.3f);
            // Glints start from _udd, with half the burst speed and a smaller start size.
            P2Spec dust = _udd; dust.Speed = speed * 0.5f; dust.Size0 = 0.09f;
            fx.P.Burst(at, n, dust, Vector3.up, 2f, 0.3f);
        }

        private void ShatterAllV2()
        {
            if (_uShattered) return;
            // The flag is set before the null check, so a call without Fx.X2 still ends the
            // shatter for good.
            _uShattered = true; Fx2 fx = Fx.X2;
            if (fx == null) return;
            Pal p = OPal;
            Vector3 f = _f;
            Vector3 eff = ToEye(f); eff.y = 0f;
            if (eff.sqrMagnitude < 1e-6f) eff = Vector3.back; eff.Normalize();
            // кристаллы лопаются: осколки вылетают наружу и кувыркаются
            float e = X.Immune ? 0.5f : Mathf.Sqrt(Mathf.Max(0.05f, X.Missed ? 0.8f : K));
            // Shard budget for every crystal combined: 24, or 8 when immune.
            int shardsLeft = X.Immune ? 8 : 24;
            for (int i = 0; i < _uIceN; i++)
            {
                Fx2Shape s = _uIce[i]; _uIce[i] = null;
                if (s == null || !s.Alive) continue;
                // H is the crystal's world height, so the tip sits 45 % of the way along Up.
                float H = s.H1 * FxScale.W * s.SizeK;
                Vector3 tip = s.Pos + s.Up * (H * 0.45f);
                // The budget is checked per crystal, not per shard, so it can go negative.
                // Example: 1 left and a crystal taller than 0.9 yields 3 shards, leaving −2 and
                // none for the rest.
                int shardsH = shardsLeft <= 0 ? 0 : X.Immune ? 1 : s.H1 > 0.9f ? 3 : 2;
                for (int j = 0; j < shardsH; j++)
                {
                    Vector3 dir = tip - f; dir.y = 0f;
                    // Shards fly horizontally away from the target's feet. A tip right above f
                    // uses eff rotated by j·2.1 instead.
                    dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : BespokeFx.Round(eff, j * 2.1f);
                    Vector3 vel = dir * (1.6f + 2.2f * fx.R()) + new Vector3(fx.S(), 0f, fx.S()) * 0.9f + Vector3.up * (1.8f + 2.4f * fx.R());
                    // Shards spawn at heights H·0.3·(j−1) around the tip: below, at and above it.
                    Fx2Shape sh = fx.M.Shard(tip + Vector3.up * (H * 0.3f * (j - 1)), vel, p.Main, 0.1f + 0.1f * fx.R(), 1.5f + 0.4f * fx.R());
                    sh.Col2 = Color.Lerp(p.Main, Color.white, 0.65f);
                    shardsLeft--;
                }
                s.Kill();
            }
            _uIceN = 0;
            // осколки доспеха разлетаются с места, где был доспех
            bool fresh = _uShell != null && _uShell.Alive;
            Vector3 spot = fresh ? _uShell.Pos : f + Vector3.up * 1.2f;
            // Shards start on the dome's world-space surface, taking radius 1.4 when there is no
            // dome.
            float sr = fresh ? _uShell.R1 * FxScale.W * _uShell.SizeK : 1.4f;
            if (fresh)
            {
                _uShell.Kill();
                // осколки с поверхности купола разлетаются во все стороны
                for (int i = 0; i < 8; i++)
                {
                    // Eight azimuths about π/4 apart with random jitter. The pitch is −0.1 plus
                    // 0.8·Fx.R(), which tilts each shard upward off the ground plane.
                    float az = i * 0.785f + fx.R() * 0.3f, pitch = -0.1f + 0.8f * fx.R();
                    Vector3 out0 = BespokeFx.Round(eff, az) * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch);
                    Fx2Shape sh = fx.M.Shard(spot + out0 * (sr * 0.9f), out0 * (2.2f + 1.6f * fx.R()) + Vector3.up * 1.6f, p.Main, 0.2f + 0.1f * fx.R(), 1.6f);
                    sh.Col2 = Color.Lerp(p.Main, Color.white, 0.7f);
                }
            }
            _uShell = null;
            // The immune case ends with one small burst and skips Thaw, since an immune impact
            // never desaturated.
            if (X.Immune) { IceBurstV2(f + Vector3.up * 0.3f, p, 6, 3f); return; }
            // столб ледяных порывов на месте доспеха и порыв у ног
            for (int i = 0; i < 3; i++)
                IceBurstV2(spot + Vector3.up * (0.7f * (i - 1)), p, 10, 6f + i);
            IceBurstV2(f + Vector3.up * 0.4f, p, 8, 4.5f);
            // на всю сцену: искры и пороша расходятся кольцом
            P2Spec ch = _udd; ch.Speed = 2.2f; ch.Life = 1.4f; ch.Size0 = 0.08f;
            fx.P.Burst(spot, 40, ch, Vector3.up, 2f, 0.7f);
            P2Spec dew = _umist; dew.Size0 = 0.6f; dew.Size1 = 1.9f; dew.Speed = 2.2f; dew.Drag = 2.4f; dew.Life = 1.5f;
            // The ring burst of mist spreads outward around the target's feet.
            fx.P.RingBurst(f + Vector3.up * 0.15f, 12, dew, Vector3.up, 0.3f);
            // морозная дымка и ударные волны
            USmoke(spot, new Color(0.88f, 0.95f, 1f, 0.35f), 4, 1.2f, 1.2f, 0.6f, 0.6f);
            UShock(spot, Color.white, p.Core, 2.3f * e, 0.3f, false, 0.14f, 0.04f);
            UShock(f, p.Core, Color.white, 2.5f * e, 0.4f, true, 0.14f, 0f);
            ScreenFlash(Color.white, 0.12f, 8f);
            fx.L.Add(spot, Color.Lerp(p.Core, Color.white, 0.5f), 1f, 3f, 0.3f, 0f);
            Lit(p.Core, 0.2f, 0.35f);
            // Undoes the impact desaturation before the scheduled Thaw at 0.6 s runs.
            Thaw();
        }
    }
}

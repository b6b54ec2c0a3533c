using System;
using UnityEngine;
using Buddies.Core;
using Buddies.Arena.Fx;
using Buddies.Arena.Fighters;

namespace Buddies.Arena.Moves
{
    // Consolidated bespoke move-fx base. Subclasses compose effects and supply a Frame(dt) motion tick.
    public abstract class BespokeFx : MoveFx
    {
        // Scheduled effects, capped at 40 per instance and spent in order as their time comes.
        // Past the cap a cue fires at once rather than being dropped.
        private const int CUES = 40;
        private readonly float[] _cueT = new float[CUES];
        private readonly Action[] _cue = new Action[CUES];
        private int _cueN;

        /// <summary>The dome radius the shield renders at (FxScale-relative).</summary>
        public const float DOME_R = 0.85f;

        // Parameter along a line of fire where it meets the dome; -1 when unset.
        protected float Ti = -1f;

        // Where a Miss goes: off the stage across the foe's eyeline, the far side. Chosen once the
        // foe stands and fixed for its life.
        private Vector3 _missPt, _missGnd;
        private bool _missSet;

        protected void At(float t, Action a)
        {
            if (a == null) return;
            // Past the cap the action runs synchronously inside At, so it lands before OnTick and
            // ahead of any earlier cue still waiting.
            if (_cueN >= CUES) { a(); return; }     // oversubscribed: fire at once, never silently dropped
            _cueT[_cueN] = t; _cue[_cueN] = a; _cueN++;
        }
        protected void After(float dt, Action a) { At(T + dt, a); }

        public sealed override void OnTick(float dt)
        {
            // Fixed on the first tick where attacker and defender both exist; until then it
            // retries every tick.
            if (!_missSet) SetMiss();
            // Fired cues are nulled but keep their slot, so _cueN only grows; the cap counts every
            // At call over the instance's life, not the cues still pending.
            for (int i = 0; i < _cueN; i++)
            {
                var c = _cue[i];
                // A cue may call At during the loop; a new entry is visited later in this same
                // pass and fires now if its time has already come.
                if (c != null && T >= _cueT[i]) { _cue[i] = null; c(); }
            }
            Frame(dt);
        }
        protected virtual void Frame(float dt) { }

        /// <summary>This fight's stage scale — counts and trails multiply by it.</summary>
        protected float K => X.Scale;

        /// <summary>Structural width — √scale, so a width the arena has already shrunk isn't
        /// shrunk twice.</summary>
        protected float Sk => Mathf.Sqrt(X.Scale);
        /// <summary>A particle COUNT under this fight's scale — never below one, so a tiny dome
        /// still gets a thread of its look.</summary>
        protected int N(float n) => Mathf.Max(1, Mathf.RoundToInt(n * X.Scale));
        /// <summary>The move's palette as it reads over THIS fight's opponent; a resisting foe
        /// gets it dulled.</summary>
        protected Pal OPal { get {
                var p = X.Pal;
                if (!X.Resist) return p;
                // Only Core, Main and Deep are copied, so any other Pal fields keep their defaults
                // in this copy.
                return new Pal { Core = Dull(p.Core), Main = Dull(p.Main), Deep = Dull(p.Deep) };
            } }

        // The foe's face — where the shield meets its owner, and where a dome swings to face.
        protected Vector3 EyePos => Fx.Eye != null ? Fx.Eye.transform.position : X.A.ChestWorld + Vector3.back * 20f;
        /// <summary>Unit vector from a point back to the foe's eye — the way a miss runs off away from them.</summary>
        protected Vector3 ToEye(Vector3 at) { var d = EyePos - at; return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.back; }

        /// <summary>Camera-relative "sideways" on the stage, used to park a miss off to one side without
        /// losing them in the perspective.</summary>
        protected Vector3 CamSide
        {
            get
            {
                var c = Vector3.Cross(Vector3.up, X.A.Forward);
                // Forward runs straight up or down, so the cross product vanishes; back is used as
                // the fallback.
                if (c.sqrMagnitude < 1e-6f) c = Vector3.back;
                c.Normalize();
                // Flipped to whichever side faces the eye from the defender's chest. Example: if
                // the cross product points away from the eye, it is negated.
                if (Vector3.Dot(c, ToEye(X.D.ChestWorld)) < 0f) c = -c;
                return c;
            }
        }
        void SetMiss()
        {
            // Any missing fighter leaves _missSet false, so the next tick or MissPoint read tries
            // again.
            if (_missSet || X == null || X.A == null || X.D == null) return;
            _missSet = true;
            var side = CamSide;
            // Off the stage but toward the foe, so the crash is still readable.
            _missPt = X.HitPoint + side * 0.55f - Vector3.up * 0.45f + X.A.Forward * 0.3f;
            // The y is taken from Home, not the live feet, so a foe caught mid-hop still gets a
            // floor-level landing spot.
            var feet = X.D.FeetWorld; feet.y = X.D.Home.y;
            _missGnd = feet + side * 0.5f + X.A.Forward * 0.2f;
        }
        protected Vector3 MissPoint { get { SetMiss(); return _missPt; } }
        protected Vector3 MissGround { get { SetMiss(); return _missGnd; } }

        /// <summary>The shared "energy passing the foe" accent: a thin stretched streak along the
        /// attacker's forward line.</summary>
        protected void Swish(Vector3 at)
        {
            // The fx2 rig paints the dart; without it the same pass is a thin stretched streak.
            if (Fx.X2 != null) Fx2Kit.Swish(Fx.X2, at, X.A.Forward, X.Pal.Main, 7);
            else
            {
                var c = X.Pal.Main;
                var s = PSpec.Make(Spr.Streak, FxBlend.Add, c, Clear(c),
                    0.25f, 0.1f, 0.25f, 6f);
                s.Stretch = 0.08f; s.Drag = 1f;
                Fx.P.Burst(at, 7, in s, X.A.Forward, 0.4f, 0.2f);
            }
        }

        /// <summary>Point on segment from→to pushed out past the far end by extra. Guards the
        /// degenerate segment that collapses to a point.</summary>
        protected static Vector3 Past(Vector3 from, Vector3 to, float extra)
        {
            var d = to - from; float len = d.magnitude;
            // A segment shorter than 1e-4 has no direction, so the point stays at to.
            return len > 1e-4f ? to + d / len * extra : to;
        }

        /// <summary>Where the line from from→to meets this foe's shield, as a point on its curve.
        /// Returns to when the line doesn't enter it.</summary>
        protected Vector3 DomePoint(Vector3 from, Vector3 to)
        {
            // With the fx2 rig the shield is treated as a plain sphere around GlobeCentre, with no
            // vertical stretch.
            if (Fx.X2 != null) return Fx2Kit.SphereEntry(from, to, Guard.GlobeCentre(X.D), Guard.GlobeRadius(X.D));
            // Both ends are taken into the dome's own frame first: its centre's ground point, its
            // radius and its vertical stretch are this fighter's.
            Vector3 c0 = X.D.FeetWorld; float r0 = Guard.Radius(X.D) * FxScale.W;
            float st = Guard.Stretch(X.D);
            Vector3 d = from - c0, e = (to - from);
            d.y /= st; e.y /= st;
            float a = e.sqrMagnitude;
            // A zero-length segment would divide by zero in the root below.
            if (a < 1e-6f) return to;
            float b = 2f * Vector3.Dot(d, e), c = d.sqrMagnitude - r0 * r0;
            // c ≤ 0 means from is already inside or on the dome, so no entry exists along the
            // segment.
            if (c <= 0f) return to;                 // already inside the sphere — nothing to find
            float e3 = b * b - 4f * a * c;
            if (e3 < 0f) return to;
            // Quadratic in the dome's frame, with y divided by the stretch: a|e|²u² + b·u + c = 0.
            // The smaller root is the entry point; an exit-only root or one outside 0..1 falls
            // back to to.
            float u = (-b - Mathf.Sqrt(e3)) / (2f * a);
            return (u >= 0f && u <= 1f) ? from + (to - from) * u : to;
        }

        // Where a move aims. A landed, guarded move lands on the dome; a Miss runs off-stage across the foe.
        protected Vector3 Aim(Vector3 from) => X.Missed ? MissPoint : (X.Guarded ? DomePoint(from, X.HitPoint) : X.HitPoint);

        /// <summary>Average of the two paws.</summary>
        protected static Vector3 Paws(FighterView f) => (f.HandWorld(true) + f.HandWorld(false)) * 0.5f;

        /// <summary>
        /// z is negated so that the angle sense matches the glyph's Angle. Example: +x gives 0° and
        /// −z gives 90°.
        /// </summary>
        protected static float FlatAngle(Vector3 d) => Mathf.Atan2(-d.z, d.x) * Mathf.Rad2Deg;

        protected static Vector3 ArcPos(Vector3 a, Vector3 b, float arc, float u) =>
            Vector3.Lerp(a, b, u) + Vector3.up * (Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI) * arc);

        /// <summary>Rotate the flattened direction zero by ang radians around the vertical axis.</summary>
        protected static Vector3 Round(Vector3 zero, float ang)
        {
            var z = zero; z.y = 0f;
            // A straight-up or zero input has no flat heading, so forward is used.
            if (z.sqrMagnitude < 1e-6f) z = Vector3.forward;
            z.Normalize();
            var both = Vector3.Cross(Vector3.up, z);
            // The result is horizontal and unit length. ang=π/2 turns the direction toward
            // Cross(up, z).
            return z * Mathf.Cos(ang) + both * Mathf.Sin(ang);
        }

        // A guard that held — dust puff + sparks spitting back toward the attacker.
        protected void Fizzle(Vector3 at) { if (Fx.X2 != null) Fx2Kit.Fizzle(Fx.X2, at, -X.A.Forward + Vector3.up * 0.4f); else { Fx.Smoke(at, new Color(0.62f, 0.66f, 0.72f), 4, 0.5f, 0.7f);
            Fx.Sparks(at, ArenaColors.Immune, 6, 3.0f, -X.A.Forward + Vector3.up * 0.4f, 1.2f, 0.08f, 0.30f);
            Fx.Shock(at, ArenaColors.Immune, 0.55f, 0.22f, false, 0.10f).A0 = 0.55f; } }

        // "It hit differently" — the read Crit otherwise lacks.
        protected void CritAccent(Vector3 at, float size) { if (Fx.X2 != null) Fx2Kit.CritAccent(Fx.X2, at, size); else { Fx.Shock(at, ArenaColors.Crit, 1.7f * size, 0.30f, false, 0.30f);
            Fx.ImpactStar(at, ArenaColors.Crit, 1.6f * size, 0.22f); } }
        // Weak tell: a soft post-hit shock ring.
        protected void WeakAccent(Vector3 at, float size) { if (Fx.X2 != null) Fx2Kit.WeakAccent(Fx.X2, at, size); else {
            Fx.Shock(at, ArenaColors.Weak, 2.0f * size, 0.34f, false, 0.40f); } }
        protected void Lit(Color c, float k, float life = 0.3f) { Fx.L.Add(c, k, life); }
        /// <summary>Softly pulse the arena's full-dome ring — the struck shield breathes with the impact.</summary>
        protected void RingPulse(float k = 1f) { if (Fx.Ring != null) Fx.Ring.Pulse(k); }

        // Feedback. Null-safe: ScreenFilm is optional.
        protected void ScreenFlash(Color c, float k, float decay) { if (Fx.Screen != null) Fx.Screen.Flash(c, k, decay); }
        protected void Aberration(float amount, float seconds = 0.12f) { if (Fx.Screen != null) Fx.Screen.Aberration(amount, seconds); }
        protected void ZoomAt(Vector3 world, float amount, float seconds) { if (Fx.Screen != null) Fx.Screen.Zoom(Fx.Uv(world), amount, seconds); }
        protected void ImpactFrame(int frames) { if (Fx.Screen != null) Fx.Screen.ImpactFrame(frames); }
        protected void Desaturate(float k) { if (Fx.Screen != null) Fx.Screen.Desaturate(k); }
        protected void Trauma(float k) { if (Fx.Cam != null) Fx.Cam.Trauma(k); }
        protected void Punch(float f) { if (Fx.Cam != null) Fx.Cam.Punch(f); }

        // Continuous emission with a carried accumulator (frame-rate independent).
        protected void Stream(ref float acc, float perSecond, float dt, Vector3 at, in PSpec s,
            Vector3 dir, float cone, float spread = 0f)
        {
            acc += perSecond * dt;
            // Only whole particles are emitted; the fraction is carried over. Example: 30/s at
            // dt=0.016 adds 0.48, so roughly every third frame emits one.
            int n = (int)acc; if (n <= 0) return;
            acc -= n;
            Fx.P.Burst(at, n, in s, dir, cone, spread);
        }

        // A stream of particles that home in on a transform, with a carried accumulator.
        protected void HomeStream(ref float acc, float perSecond, float dt, Vector3 at, in PSpec s,
            Transform home, Vector3 homeAt, float k, float scatter)
        {
            acc += perSecond * dt;
            int n = (int)acc; if (n <= 0) return;
            acc -= n;
            Fx.P.Homing(at, n, in s, home, homeAt, k, scatter);
        }

        protected void CamAxes(out Vector3 right, out Vector3 up)
        {
            if (Fx.Eye != null) { var et = Fx.Eye.transform; right = et.right; up = et.up; }
            else { right = Vector3.right; up = Vector3.up; }
        }

        // A fixed interval plus a carried remainder, so a long frame never cascades.
        protected static bool Every(ref float acc, float every, float dt)
        {
            acc += dt;
            if (acc < every) return false;
            acc -= every;
            // If more than a full interval is still left after one firing, the remainder is
            // dropped. With every=0.1 and dt=0.5, one firing happens and acc resets to 0 rather
            // than firing on the next four calls.
            if (acc > every) acc = 0f;   // an arbitrarily long interval must not turn this into a every-call loop
            return true;
        }

        // Helper: a colour at full transparency in the same hue (tracer streaks fade along their length).
        protected static Color Clear(Color c) => new Color(c.r, c.g, c.b, 0f);
        protected static Color Alpha(Color c, float a) => new Color(c.r, c.g, c.b, a);
        /// <summary>A colour pulled toward its luminance and quietened — hue preserved (so a red stays
        /// distinguishable from a blue), bright cores softened.</summary>
        protected static Color Dull(Color c) { float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            // The luminance weights are 0.3/0.59/0.11. Each channel moves 55% toward the luminance
            // and is then scaled by DOME_R (0.85); alpha is kept.
            return new Color(Mathf.Lerp(c.r, lum, 0.55f) * DOME_R, Mathf.Lerp(c.g, lum, 0.55f) * DOME_R, Mathf.Lerp(c.b, lum, 0.55f) * DOME_R, c.a); }
        // Shared easing.
        protected static float OutCubic(float u) { u = Mathf.Clamp01(u); float q = 1f - u; return 1f - q * q * q; }
        protected static float OutBack(float u) { u = Mathf.Clamp01(u); const float s = 1.70158f, p = s + 1f;
            // Back-ease: OutBack(0)=0 and OutBack(1)=1, with a peak of about 1.1 in between.
            float w = u - 1f; return 1f + p * w * w * w + s * w * w; }  // overshoots past 1 then settles (pop-in ease)
        protected static float InQuad(float u) { u = Mathf.Clamp01(u); return u * u; }

        // Paw-tracking shapes: the shape rides the chosen paw, keeping the caller's offset.
        protected FxShape OnPaw(FxShape s, bool near, Vector3 off = default)
        {
            var f = X.A;
            var o = off;
            s.OnTick = near
                ? (Action<FxShape, float>)((sh, k) => sh.Pos = f.HandWorld(true) + o)
                : (sh, k) => sh.Pos = f.HandWorld(false) + o;
            return s;
        }
        protected FxShape OnPaws(FxShape s, Vector3 off) { var f = X.A; var o = off; s.OnTick = (sh, k) => sh.Pos = (f.HandWorld(true) + f.HandWorld(false)) * 0.5f + o; return s; }
        protected static FxShape Underfoot(FxShape s, FighterView f) { s.OnTick = (sh, k) => sh.Pos = f.FeetWorld + Vector3.up * 0.04f; return s; }

        // Flies the shape along an arc; on a hit it is killed once its age outruns dur, on a miss it
        // carries on falling and fades over past. orient: face the direction of travel.
        protected FxShape Fly(FxShape s, Vector3 from, Vector3 to, float dur, float arc, bool orient, float past = 0.3f)
        {
            // Missed is read once here, so the closure keeps the outcome from when the flight
            // started.
            bool miss = X.Missed; float d = Mathf.Max(0.04f, dur), pst = Mathf.Max(0.01f, past);
            // The direction of travel is sampled 0.01 ahead. Alpha fades from 1 to 0 over pst
            // after d, which is only reached on a miss because a hit is killed at d.
            s.OnTick = (sh, k) => { if (sh.Age > d && !miss) { sh.Kill(); return; } sh.Pos = FlyAt(from, to, d, arc, sh.Age); if (orient) { var f = FlyAt(from, to, d, arc, sh.Age + 0.01f) - sh.Pos; if (f.sqrMagnitude > 1e-8f) sh.Up = f.normalized; } if (sh.Age > d) sh.A0 = Mathf.Clamp01(1f - (sh.Age - d) / pst); };
            return s;
        }
        /// <summary>FlyAt: the arc for one beat; past its end the flight runs on at the same speed
        /// and falls under gravity.</summary>
        protected static Vector3 FlyAt(Vector3 from, Vector3 to, float dur, float arc, float age)
        {
            // The 0.04 floor matches Fly, so the callers agree on when the arc ends.
            float spent = Mathf.Max(0.04f, dur), u = age / spent;
            if (u <= 1f) return ArcPos(from, to, arc, u);
            float glen = (to - from).magnitude; var dir = glen > 1e-4f ? (to - from) / glen : Vector3.forward;
            float fall = age - spent;
            // Past the end it keeps the arc's average speed glen/dur along the chord and drops
            // 2.5·fall²; at fall=0.2 that is 0.1 down.
            return to + dir * (glen / spent * fall) + Vector3.down * (2.5f * fall * fall);
        }

        // A crack laid across the ground from a to b: segments appear head→tail as the reveal
        // clock passes them.
        protected void Crack(Vector3 a, Vector3 b, Color c, int n, float reveal, float life, float jag, float width)
        {
            var d = b - a; d.y = 0f; float len = d.magnitude;
            // Only the horizontal span counts; a near-vertical or zero-length crack, or n<1, draws
            // nothing.
            if (len < 0.05f || n < 1) return;
            var u = d / len; var side = Vector3.Cross(Vector3.up, u);
            var prev = a;
            for (int i = 1; i <= n; i++)
            {
                float f = (float)i / n;
                // Only interior points are jittered, so the last segment always ends exactly on b.
                var p = Vector3.Lerp(a, b, f) + (i < n ? side * (Fx.S() * jag) : Vector3.zero);
                var dd = p - prev; dd.y = 0f; float L = dd.magnitude;
                // Segments shorter than 0.02 are skipped, but prev still advances past them.
                if (L > 0.02f)
                {
                    var s = Fx.M.Glyph((prev + p) * 0.5f + Vector3.up * 0.05f, Spr.Streak, c,
                        L / FxScale.W * 1.25f * width, life, true, FxBlend.Add);
                    s.Angle = FlatAngle(dd); s.A0 = 0f; s.Fade = 0.5f;
                    float t0 = reveal * (i - 1) / n;
                    // Each segment starts invisible and pops fully on once the reveal clock
                    // reaches its share: segment i shows at reveal·(i−1)/n.
                    s.OnTick = (sh, k) => { if (sh.Age >= t0) sh.A0 = 1f; };
                }
                prev = p;
            }
        }
    }
}

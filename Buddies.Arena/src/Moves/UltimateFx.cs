using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using UnityEngine;

namespace Buddies.Arena.Moves
{
    /// <summary>
    /// Base for ultimate moves: reads the release clock from the caster and
    /// offers shared V2 particle helpers.
    /// </summary>
    public abstract class UltimateFx : BespokeFx
    {
        protected bool V2Show;
        protected float Rel = 1.02f;
        protected float Imp = 1.02f;

        protected void ReadClock()
        {
            float r = X.A.Until("release");
            // Release times of 0.1 s or less, which includes no scheduled release, fall back to
            // 1.02 s.
            Rel = r > 0.1f ? r : 1.02f;
            // The impact time is release plus travel, and a negative travel time counts as zero.
            Imp = Rel + Mathf.Max(0f, X.Travel);
        }

        public override float Linger => DOME_R;

        protected int Rmp => Fx2Atlas.ElementIndex(X.Element);
        /// <summary>
        /// A value of -1 turns off the element ramp when the target resists.
        /// </summary>
        protected int ORmp => X.Resist ? -1 : Rmp;
        protected Color OTint => X.Resist ? OPal.Main : Color.white;

        /// <summary>Accumulate-and-emit stream at a per-second rate; does nothing
        /// without the V2 layer.</summary>
        protected void UStream(ref float acc, float perSecond, float dt, Vector3 at,
            in P2Spec s, Vector3 dir, float cone, float spread = 0f)
        {
            Fx2 x = Fx.X2;
            if (x == null) return;
            // The fractional remainder carries over to later frames. For example, 10/s at 60 fps
            // adds about 0.167 each frame, so one particle comes out about every sixth frame.
            acc += perSecond * dt * x.Density * FxScale.Count;
            int n = (int)acc; if (n <= 0) return; acc -= n;
            for (int i = 0; i < n; i++) x.P.Burst(at, 1, in s, dir, cone, spread);
        }
        protected void UHome(ref float acc, float perSecond, float dt, Vector3 at,
            in P2Spec s, Transform home, Vector3 homeAt, float k, float scatter)
        {
            Fx2 x = Fx.X2;
            if (x == null) return;
            acc += perSecond * dt * x.Density * FxScale.Count;
            int n = (int)acc; if (n <= 0) return; acc -= n;
            for (int i = 0; i < n; i++) x.P.Homing(at, 1, in s, home, homeAt, k, scatter);
        }
        protected Fx2Shape UShock(Vector3 at, Color body, Color edge, float r1, float life,
            bool ground, float width, float distort)
        {
            Fx2 x = Fx.X2;
            // Ground rings are raised 0.05 and lie flat facing up; a zero normal is what the other
            // calls pass for a ring that is not on the ground.
            Fx2Shape s = x.M.Ring(ground ? at + Vector3.up * 0.05f : at,
                ground ? Vector3.up : Vector3.zero, body, edge, 0.15f, r1, life, width);
            // The distortion reaches 5% further and lasts 10% longer than the visible ring.
            if (distort > 0f) x.D.Ring(at, 0.15f, r1 * 1.05f, distort, life * 1.1f, ground);
            return s;
        }

        /// <summary>A gleam: a spinning star, a flare and a hot core, all at once.</summary>
        protected void UGlint(Vector3 at, Color c, float size)
        {
            Fx2 x = Fx.X2;
            P2Spec star = P2Spec.Make(Spr2.Star6, FxBlend.Add, Color.white, Clear(c),
                size, size * 0.3f, 0.22f, 0f);
            star.Hot = 1f; star.Spin = 120f; star.LifeJit = 0f;
            x.P.Emit(at, Vector3.zero, in star);
            P2Spec flare = P2Spec.Make(Spr2.Flare, FxBlend.Add, c, Clear(c),
                size * 2.6f, size * 1.4f, 0.26f, 0f);
            flare.Upright = true; flare.Hot = 0.8f; flare.LifeJit = 0f;
            x.P.Emit(at, Vector3.zero, in flare);
            P2Spec hot = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, c, Clear(c),
                size * 0.8f, size * 1.3f, 0.16f, 0f);
            hot.Hot = 0.7f; hot.LifeJit = 0f;
            x.P.Emit(at, Vector3.zero, in hot);
        }

        /// <summary>Sparks: a share of fat ones bounce off the floor, the rest are
        /// thinner and die on it.</summary>
        protected void USparks(Vector3 at, Color core, Color main, int n, float speed,
            Vector3 dir, float cone, float size, float life, float bounce)
        {
            Fx2 x = Fx.X2;
            P2Spec s = P2Spec.Make(Spr2.SparkFat, FxBlend.Add, core, main,
                size, size * 0.4f, life, speed);
            s.Stretch = 0.05f; s.Hot = DOME_R; s.Drag = 2f; s.Gravity = 6f;
            s.SpeedJit = 0.5f; s.Floor = FloorHit.Bounce; s.Bounce = 0.4f;
            // The share of fat bouncing sparks is n times bounce, rounded; for example 10 sparks
            // at 0.3 gives 3 that bounce and 7 that die on the floor.
            int b = Mathf.RoundToInt(n * bounce);
            if (b > 0) x.P.Burst(at, b, in s, dir, cone);
            // The rest reuse the same struct with a thinner sprite, sized at 0.8 times.
            s.Sprite = Spr2.Spark; s.Floor = FloorHit.Die; s.Size0 = size * 0.8f;
            if (n - b > 0) x.P.Burst(at, n - b, in s, dir, cone);
        }

        /// <summary>Tinted flipbook smoke puffing upward.</summary>
        protected void USmoke(Vector3 at, Color tint, int n, float size, float life,
            float spread, float speed)
        {
            Fx2 x = Fx.X2; if (x == null) return;
            P2Spec s = P2Spec.Flipbook(Flip.Smoke, FxBlend.Normal, -1,
                size * 0.6f, size * 1.7f, life, speed);
            // The end colour keeps the tint and drops to 40% of its alpha.
            s.C0 = tint; s.C1 = new Color(tint.r, tint.g, tint.b, tint.a * 0.4f);
            s.Drag = 2f; s.Gravity = -0.45f; s.Spin = 22f; s.FadeIn = 0.12f;
            x.P.Burst(at, n, in s, Vector3.up, 1.6f, spread);
        }
    }

    /// <summary>
    /// Shared V2 helpers: cone aims, capped streams, parabolic flight and the
    /// strike star.
    /// </summary>
    internal static class TacticalV2
    {
        /// <summary>Frame-width reference times the effect scale.</summary>
        public static float Wb => FxScale.W * Mathf.Max(0.05f, FxScale.Size);

        /// <summary>A random direction within a cone around <paramref name="dir"/>;
        /// a cone of 2 or more is any direction, and a pick facing away from
        /// <paramref name="dir"/> is flipped.</summary>
        public static Vector3 Cone(Fx2 x, Vector3 dir, float cone)
        {
            Vector3 r = Fx2Kit.Rnd(x);
            // A cone of 2 or more sends particles in any direction; below that, the Slerp blends
            // from dir toward a random direction by cone/2.
            if (cone >= 2f) return r;
            // A zero direction falls back to straight up.
            Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            r = Vector3.Slerp(d, r, Mathf.Clamp01(cone * 0.5f));
            // A pick on the back side is mirrored, so the result is never more than 90 degrees
            // away from d.
            return Vector3.Dot(r, d) < 0f ? -r : r;
        }

        /// <summary>Accumulate-and-emit stream at a per-second rate, capped at six
        /// particles per call; <paramref name="spread"/> scatters the spawn point.</summary>
        public static void Stream(Fx2 x, ref float acc, float perSecond, float dt,
            Vector3 at, in P2Spec s, Vector3 dir, float cone, float spread)
        {
            acc += perSecond * dt * x.Density * FxScale.Count;
            int n = (int)acc; if (n <= 0) return; acc -= n;
            // The cap stops a long frame from spawning a burst; anything over six is dropped, not
            // kept for later frames.
            if (n > 6) n = 6;
            float wb = Wb;
            for (int i = 0; i < n; i++)
            {
                Vector3 p = spread > 0f
                    ? at + Fx2Kit.Rnd(x) * (spread * wb * x.R()) : at;
                x.P.Emit(p, Cone(x, dir, cone) * (s.Speed * (1f + x.S() * s.SpeedJit)), in s);
            }
        }

        /// <summary>Point on a parabolic hop at the given age; past landing it
        /// carries on at the same ground speed and drops.</summary>
        public static Vector3 FlyAt(Vector3 from, Vector3 to, float dur, float arc, float age)
        {
            // A minimum duration of 0.04 s avoids dividing by zero.
            float t = Mathf.Max(0.04f, dur);
            float k = age / t;
            if (k <= 1f)
                return Vector3.Lerp(from, to, k)
                    + Vector3.up * (Mathf.Sin(Mathf.Clamp01(k) * Mathf.PI) * arc);
            Vector3 dv = to - from; float lat = dv.magnitude;
            dv = lat > 0.0001f ? dv / lat : Vector3.forward;
            float s = age - t;
            // Past landing the shape keeps its ground speed lat/t and falls by 2.5·s²; for example
            // 0.2 s after landing it has dropped 0.1 units.
            return to + dv * (lat / t * s) + Vector3.down * (2.5f * s * s);
        }

        /// <summary>Drive a shape along the hop; it dies at landing, or after a miss
        /// fades out over <paramref name="past"/>.</summary>
        public static Fx2Shape Fly(Fx2Shape s, Vector3 from, Vector3 to, float dur,
            float arc, bool miss, float past)
        {
            float t = Mathf.Max(0.04f, dur), lin = Mathf.Max(0.01f, past);
            s.OnTick = delegate (Fx2Shape q, float k)
            {
                // On a hit the shape is killed at landing; only a miss lets it keep flying and
                // fade out.
                if (q.Age > t && !miss) { q.Kill(); return; }
                q.Pos = FlyAt(from, to, t, arc, q.Age);
                // After landing the alpha falls linearly to zero over the past time, with 0.01 s
                // as its lowest value.
                if (q.Age > t) q.A0 = Mathf.Clamp01(1f - (q.Age - t) / lin);
            };
            return s;
        }

        /// <summary>Strike mark: a spinning star, a flare blown halfway toward white
        /// and a white hot core, fading to <paramref name="col"/>.</summary>
        public static void Star(Fx2 x, Vector3 at, Color col, float size)
        {
            // The colour fades to col with zero alpha, so all three parts end transparent.
            Color gl = new Color(col.r, col.g, col.b, 0f);
            P2Spec a = P2Spec.Make(Spr2.Star6, FxBlend.Add, Color.white, gl,
                size * 0.30f, size, 0.18f, 0f);
            a.Hot = 0.9f; a.Spin = 120f; a.LifeJit = 0.08f;
            x.P.Emit(at, Vector3.zero, in a);
            P2Spec f = P2Spec.Make(Spr2.Flare, FxBlend.Add,
                Color.Lerp(col, Color.white, 0.5f), gl,
                size * 0.90f, size * 1.5f, 0.16f, 0f);
            f.Upright = true; f.Hot = 1.0f; f.LifeJit = 0.08f;
            x.P.Emit(at, Vector3.zero, in f);
            P2Spec hot = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, Color.white, gl,
                size * 0.40f, size * 0.85f, 0.14f, 0f);
            hot.Hot = 1.0f; hot.LifeJit = 0.08f;
            x.P.Emit(at, Vector3.zero, in hot);
        }
    }
}

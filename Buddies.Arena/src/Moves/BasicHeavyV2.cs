using UnityEngine;
using Buddies.Core;
using Buddies.Arena;
using Buddies.Arena.Fx;
using Buddies.Arena.Fighters;

namespace Buddies.Arena.Moves
{
    /// <summary>Shared streaming-particle emit for the heavy-V2 FX (each Fighter binds its own sprites/tint).</summary>
    internal static class BasicHeavyV2
    {
        public static readonly Color Ion = new Color(0.62f, 0.92f, 1.0f);

        /// <summary>Frame-rate-independent stream: `perSecond * dt * Density * Count` particles, accumulator-buffered (burst capped at 6).</summary>
        public static void Stream(Fx2 x, ref float acc, float perSecond, float dt, Vector3 at, in P2Spec s, Vector3 dir, float cone, float spread = 0f)
        {
            // A null Fx2 emits nothing and leaves acc untouched.
            if (x == null) return;
            acc += perSecond * dt * x.Density * FxScale.Count;
            int n = (int)acc;
            if (n <= 0) return;
            // Only the whole part is spent, and the fraction stays in acc so low rates still emit
            // over time. For example, 10 per second at 60 fps with Density and Count at 1 adds
            // about 0.167 per frame, which gives one particle every sixth frame.
            acc -= n;
            // The cap is applied after the subtraction, so a backlog above 6 is dropped rather
            // than carried into the next frame. This keeps a long hitch from releasing a flood of
            // particles.
            if (n > 6) n = 6;
            for (int i = 0; i < n; i++) x.P.Burst(at, 1, in s, dir, cone, spread);
        }

        /// <summary>A charge-ring with a darker refraction rider — the shock telegraph. Returns the ring.</summary>
        public static Fx2Shape Shock(Fx2 x, Vector3 at, Color body, Color edge, float r0, float r1, float life, bool ground = true, float width = 0.12f, float refract = 0f)
        {
            // Ground rings are lifted 0.05 to clear the floor and laid flat with an up normal.
            // Otherwise the normal is zero.
            Vector3 o = ground ? at + Vector3.up * 0.05f : at;
            Fx2Shape ring = x.M.Ring(o, ground ? Vector3.up : Vector3.zero, Fx2Kit.Op(body), Fx2Kit.Op(edge), r0, r1, life, width);
            ring.Fade = 0.65f;
            // The refraction rider is drawn only for a positive strength, reaching 5% wider and
            // lasting 10% longer than the ring.
            if (refract > 0f) x.D.Ring(o, r0, r1 * 1.05f, refract, life * 1.1f, ground);
            return ring;
        }

        /// <summary>The burst read at the contact point — a dim hot-tinted star, an upright flare, a white core.</summary>
        public static void Star(Fx2 x, Vector3 at, Color c, float size)
        {
            if (x == null) return;
            // The size is floored at 0.05 so the star never collapses to nothing.
            size = Mathf.Max(0.05f, size);
            Color hot = Fx2Kit.Mix(c, Color.white, 0.5f);
            Color zero = Fx2Kit.Al(c, 0f);
            P2Spec s = P2Spec.Make(Spr2.Star6, FxBlend.Add, hot, zero, size, size * 0.35f, 0.20f, 0f);
            // LifeJit is zeroed on all three layers so their fixed lifetimes of 0.20, 0.22 and
            // 0.15 stay predictable.
            s.Hot = 1f; s.Spin = 120f; s.LifeJit = 0f; x.P.Emit(at, Vector3.zero, in s);
            P2Spec f = P2Spec.Make(Spr2.Flare, FxBlend.Add, hot, zero, size * 2.2f, size * 1.3f, 0.22f, 0f);
            f.Upright = true; f.Hot = 0.85f; f.LifeJit = 0f; x.P.Emit(at, Vector3.zero, in f);
            P2Spec c2 = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, Color.white, zero, size * 0.7f, size * 1.1f, 0.15f, 0f);
            c2.Hot = 0.8f; c2.LifeJit = 0f; x.P.Emit(at, Vector3.zero, in c2);
        }

        /// <summary>A fire particle, tinted from the ramp at half strength with hard soft-erode — Starflare / Ult embers.</summary>
        public static P2Spec Fire(Pal p, int ramp, float size0, float size1, float life, float speed)
        {
            P2Spec s = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, ramp, size0, size1, life, speed);
            Fx2Kit.Tint(ref s, p, ramp, 0.55f);
            s.Gravity = -3f; s.Drag = 2.2f; s.Hot = 0.35f; s.Erode1 = 0.65f; s.Edge = 0.55f;
            return s;
        }

        /// <summary>Hold a particle to a fighter's two hands, at an offset — vortex / gravity over-block.</summary>
        public static Fx2Shape OnPaws(Fx2Shape s, FighterView a, Vector3 off)
        {
            if (s == null || !s.Alive || a == null) return s;
            // The closure holds the view and offset and recomputes the midpoint of both hands
            // every tick. While Fig is null, the shape keeps its last position.
            s.OnTick = (Fx2Shape sh, float k) => { if (a.Fig != null) sh.Pos = (a.HandWorld(true) + a.HandWorld(false)) * 0.5f + off; };
            return s;
        }

        /// <summary>Stick an effect to the floor beneath a fighter — re-read each tick at their feet.</summary>
        public static Fx2Shape Underfoot(Fx2Shape s, FighterView f, float lift)
        {
            if (s == null || !s.Alive || f == null) return s;
            // While Motion is null, the position is left where it last was instead of being read
            // from the feet.
            s.OnTick = (Fx2Shape sh, float k) => { if (f.Motion != null) sh.Pos = f.FeetWorld + Vector3.up * lift; };
            return s;
        }

        /// <summary>The wall-crawl, one close body part to the next and lengthening away. The same points carry it.</summary>
        public static void Crawl(Fx2 x, FighterView f, Color col, float width = 0.045f)
        {
            if (x == null || f == null || f.Fig == null || f.Motion == null) return;
            Vector3 a = Fx2Kit.BodyPoint(x, f, true);
            // Both ends are picked independently, so they can land on the same or distant points,
            // and the check below clamps the length.
            Vector3 b = Fx2Kit.BodyPoint(x, f, true);
            Vector3 v = b - a; float d = v.magnitude;
            // Over 1.10 apart, the arc is cut to a random 0.55 to 1.0. Under 0.25, it is pushed
            // out to 0.40, and near-coincident points fall back to straight up to avoid dividing
            // by zero.
            if (d > 1.10f) b = a + v / d * (0.55f + 0.45f * x.R());
            else if (d < 0.25f) b = a + (d > 0.0001f ? v / d : Vector3.up) * 0.40f;
            x.M.Arc(a, b, Fx2Kit.Op(col), width, 0.07f + 0.06f * x.R());
            if (x.R() < 0.45f)
            {
                P2Spec s = P2Spec.Make(Spr2.Spark, FxBlend.Add, Color.white, Fx2Kit.Al(col, 0.7f), 0.07f, 0.025f, 0.30f, 3.0f);
                s.Stretch = 0.045f; s.Hot = 0.9f; s.Drag = 2f; s.Gravity = 6f; s.SpeedJit = 0.5f;
                // Sparks fly from the arc's far end, away from the body centre and tilted upward.
                x.P.Burst(b, 2, in s, b - f.CenterWorld + Vector3.up * 0.3f, 1.4f, 0f);
            }
        }

        /// <summary>Thin radial arcs that lift and fade from the floor — the ground as it is struck.</summary>
        public static void FloorArcs(Fx2 x, Vector3 at, Color col, int n, float len, float life)
        {
            if (x == null) return;
            Vector3 o = Fx2Kit.FloorAt(x, at) + Vector3.up * 0.06f;
            // The requested count passes through ShapeCount before use, so the drawn number can
            // differ from n.
            int count = Fx2Kit.ShapeCount(x, n);
            for (int i = 0; i < count; i++)
            {
                float ang = x.R() * Mathf.PI * 2f;
                Vector3 d = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // Arcs start 0.15 out from the centre, reach 0.6 to 1.2 times len, and live 0.7 to
                // 1.3 times life.
                x.M.Arc(o + d * 0.15f, o + d * (len * (0.6f + 0.6f * x.R())) + Vector3.up * 0.05f, Fx2Kit.Op(col), 0.04f, life * (0.7f + 0.6f * x.R()));
            }
        }

        /// <summary>The frost, cast outward from a landing point — pale shards that skim and bounce at the floor, under hot white-cyan powder (the sharpest ice read) and drifting pale-blue motes.</summary>
        public static void IceBurst(Fx2 x, Vector3 at, Pal p, int n, float speed)
        {
            if (x == null || n <= 0) return;
            int ramp = Fx2Kit.RampOf(p);
            P2Spec shard = P2Spec.Make(Spr2.ShardA, FxBlend.Glow, Color.white, Color.white, 0.15f, 0.12f, 1f, speed);
            Fx2Kit.Tint(ref shard, p, ramp, 1f); shard.Gravity = 11f; shard.Drag = 0.6f;
            shard.Spin = 540f; shard.Up = speed * 0.4f; shard.Floor = FloorHit.Bounce; shard.Bounce = 0.3f; shard.Hot = 0.15f;
            // Together with the next burst this emits n + 1 shards, not n. For example, n = 4
            // gives 3 of ShardA and 2 of ShardC.
            x.P.Burst(at, n - n / 3, in shard, Vector3.up, 1.4f, 0f);
            // The same spec is reused, so only the sprite differs between the two shard groups.
            shard.Sprite = Spr2.ShardC;
            x.P.Burst(at, n / 3 + 1, in shard, Vector3.up, 1.4f, 0f);
            P2Spec powder = P2Spec.Make(Spr2.SnowB, FxBlend.Add, Fx2Kit.Op(p.Core), Fx2Kit.Al(p.Main, 0f), 0.13f, 0.07f, 1.1f, speed * 0.4f);
            powder.Gravity = 0.6f; powder.Drag = 1.5f; powder.Spin = 90f;
            x.P.Burst(at, n / 2 + 1, in powder, Vector3.up, 2f, 0.3f);
            P2Spec glint = P2Spec.Make(Spr2.IceGlint, FxBlend.Add, Color.white, Fx2Kit.Al(p.Core, 0f), 0.09f, 0.04f, 0.9f, speed * 0.4f);
            glint.Flicker = 0.9f; glint.Hot = 1f; glint.Drag = 1.8f; glint.Gravity = 0.25f; glint.Swirl = 1f; glint.LifeJit = 0.45f;
            x.P.Burst(at, n, in glint, Vector3.up, 2f, 0.3f);
        }

        /// <summary>Broken rubble tossed up and over — rock plates, falling, settling wearily to the floor.</summary>
        public static void Rocks(Fx2 x, Vector3 at, Color rock, int n, float speed, float size)
        {
            if (x == null || n <= 0) return;
            P2Spec s = P2Spec.Make(Spr2.RockA, FxBlend.Normal, Fx2Kit.Op(rock), Fx2Kit.Op(rock), size, size * 0.85f, 1.4f, speed);
            s.Gravity = 11f; s.Drag = 0.6f; s.Spin = 480f; s.Up = speed * 0.45f; s.Floor = FloorHit.Settle; s.LifeJit = 0.25f;
            // Splits n into three near-equal groups that always sum to n. For example, 7 becomes
            // 3, 2, 2 and 1 becomes 1, 0, 0, so the first group is never empty when n is positive.
            int a = (n + 2) / 3, b = (n + 1) / 3, c = n / 3;
            x.P.Burst(at, a, in s, Vector3.up, 1.4f, 0.08f);
            if (b > 0) { s.Sprite = Spr2.RockB; x.P.Burst(at, b, in s, Vector3.up, 1.4f, 0.08f); }
            if (c > 0) { s.Sprite = Spr2.RockC; x.P.Burst(at, c, in s, Vector3.up, 1.4f, 0.08f); }
        }

        /// <summary>Editor-code glyph codes — `0`/`1` and square cells, drifting up and fading with a flicker.</summary>
        public static void Code(Fx2 x, Vector3 at, Pal p, int n, float speed)
        {
            if (x == null || n <= 0) return;
            P2Spec s = P2Spec.Make(Spr2.Code0, FxBlend.Add, Fx2Kit.Op(p.Core), Fx2Kit.Al(p.Main, 0f), 0.20f, 0.12f, 0.7f, speed);
            s.Gravity = 4f; s.Drag = 1.4f; s.Up = speed * 0.55f; s.Hot = 0.4f; s.Flicker = 0.3f;
            // The same three-way split as Rocks, with the first group drawn as the 0 glyph.
            int a = (n + 2) / 3, b = (n + 1) / 3, c = n / 3;
            x.P.Burst(at, a, in s, Vector3.up, 1.5f, 0.15f);
            if (b > 0) { s.Sprite = Spr2.Code1; x.P.Burst(at, b, in s, Vector3.up, 1.5f, 0.15f); }
            // This runs last because it changes the shared spec's sprite, orientation and sizes,
            // and the earlier bursts must not pick those up.
            if (c > 0) { s.Sprite = Spr2.PxSquare; s.Upright = false; s.Size0 = 0.10f; s.Size1 = 0.05f; x.P.Burst(at, c, in s, Vector3.up, 1.5f, 0.15f); }
        }
    }
}

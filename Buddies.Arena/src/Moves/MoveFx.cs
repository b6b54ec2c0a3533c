using UnityEngine;
using Buddies.Arena.Fx;
using Buddies.Arena.Fighters;
using Buddies.Arena.Kit;
using V = UnityEngine.Vector3;

namespace Buddies.Arena.Moves
{
    /// <summary>All the context a beat needs.</summary>
    public sealed class MoveCtx
    {
        public FxKit     Fx;
        public FighterView A, D;
        public MoveSpec  Spec;
        public string    Slot, Element;
        public Pal       Pal;

        public string Outcome, Affinity;
        public bool   Guarded;
        public int    Damage;
        public float  Travel;

        /// <summary>
        /// Outcome and Affinity are compared as exact lowercase strings; any other value counts as
        /// neither hit nor miss.
        /// </summary>
        public bool Hit     => Outcome == "hit" || Outcome == "crit";
        public bool Crit    => Outcome == "crit";
        /// <summary>
        /// "phased" is treated as a miss, so it gets the swish and no impact.
        /// </summary>
        public bool Missed  => Outcome == "miss" || Outcome == "phased";
        public bool Weak    => Affinity == "weak";
        public bool Resist  => Affinity == "resistant";
        public bool Immune  => Affinity == "immune";

        /// <summary>
        /// Damage-free scale for every impact: affinity first (immune 0.25, weak 1.5, resistant
        /// 0.6, else 1), then crit x1.35, then guard x0.6. A weak crit that is guarded gives
        /// 1.5*1.35*0.6 = 1.215.
        /// </summary>
        public float Scale => (Immune ? 0.25f : Weak ? 1.5f : Resist ? 0.6f : 1f) * (Crit ? 1.35f : 1f) * (Guarded ? 0.6f : 1f);
        public float Power = 1f;  // multiplier on every particle count

        /// <summary>
        /// Sits 0.6 of the defender's radius out from its chest toward the attacker, so effects
        /// land on the facing side.
        /// </summary>
        public V HitPoint => D.ChestWorld + (A.ChestWorld - D.ChestWorld).normalized * D.Radius * 0.6f;
        /// <summary>
        /// The miss point is on flat ground toward the attacker, 0.55 up; if the homes coincide the
        /// horizontal offset is dropped rather than normalising a zero vector.
        /// </summary>
        public V MissLow  { get { var away = A.Home - D.Home; away.y = 0; return D.Home + V.up * 0.55f + (away.sqrMagnitude > 1e-6f ? away.normalized : V.zero) * D.Radius * 0.6f; } }
        public V From     => A.HandWorld(true);
    }

    /// <summary>
    /// One move, as motion. The host hands us Cast then (maybe) Hit as separate acts, so the same
    /// overrides run on the same dispatcher from a real event or from a public call.
    /// </summary>
    public abstract class MoveFx
    {
        public MoveCtx X;
        public float T;
        public bool Done;

        protected FxKit Fx => X.Fx;
        protected Pal Pal => X.Pal;

        public virtual void Begin() { }
        /// <summary>The telegraph.</summary>
        public virtual void OnCharge() => ElemFx.Charge(X);
        /// <summary>Fires as the attack leaves the caster, before Impact.</summary>
        public virtual void OnRelease() { }
        /// <summary>The flesh of the move - everything at the target.</summary>
        public virtual void OnImpact() => ElemFx.Impact(X);
        /// <summary>Per-frame motion.</summary>
        public virtual void OnTick(float dt) { }
        /// <summary>Seconds to linger after the effect is done, so a finishing move is not guillotined.</summary>
        public virtual float Linger => 0.35f;

        public void Tick(float dt)
        {
            // Time advances before OnTick, so an override sees T already including this frame.
            T += dt;
            OnTick(dt);
        }
    }

    /// <summary>The fallback per Element.</summary>
    public static class ElemFx
    {
        public static void Charge(MoveCtx x)
        {
            // When the v2 kit is present the classic path is skipped entirely; each public entry
            // checks this on its own.
            if (x.Fx.X2 != null) { ChargeV2(x); return; }
            var f = x.Fx; var p = x.Pal; var from = x.From; float k = x.Power;
            // Charge size uses the square root of Power only; affinity and crit are not yet known
            // at the telegraph.
            f.M.Orb(from, p.Main, p.Core, 0.05f, 0.3f * Mathf.Sqrt(k), 0.3f, FxBlend.Add, 1.8f, 0.6f);
            switch (x.Element)
            {
                case "Thermal":   f.Flames(from, p, Mathf.RoundToInt(6*k), 0.8f, 0.22f, 0.35f, 0.08f, null, 2f); break;
                case "Volt":      f.Arcs(from, p, Mathf.RoundToInt(3*k), 0.45f, 0.14f, 0.045f); break;
                case "Cryo":      f.Motes(from, p.Core, Mathf.RoundToInt(6*k), 0.6f, 0.2f, 0.08f, 0.5f, 0.25f); break;
                case "Corrosive":{var ps = PSpec.Make(Spr.Bubble, FxBlend.Add, p.Main, new Color(p.Main.r,p.Main.g,p.Main.b,0), .1f, .18f, .5f, .5f); ps.Gravity=-1.2f;
                                  f.P.Burst(from, Mathf.RoundToInt(5*k), in ps, V.up, 2f, .15f); break;}
                case "Void":     {var ps = PSpec.Make(Spr.Soft, FxBlend.Glow, p.Main, new Color(p.Deep.r,p.Deep.g,p.Deep.b,0), .12f, .04f, .45f, 1.5f);
                                  f.P.Homing(from + new V(f.S(), f.S(), f.S())*.6f, Mathf.RoundToInt(8*k), in ps, x.A.Fig.Root, x.A.Fig.HandPos[0], 12f, .6f); break;}
                case "Plasma":   f.Shock(from, p.Main, .55f, .28f, false, .05f); f.M.Glyph(from, Spr.Hex, p.Main, .3f, .3f, false, FxBlend.Add); break;
                // Kinetic dust is a fixed six puffs and ignores Power.
                case "Kinetic":  f.Dust(x.A.FeetWorld, 6, new Color(.85f,.8f,.72f), 2.2f, .55f); break;
            }
        }

        public static void Impact(MoveCtx x)
        {
            if (x.Fx.X2 != null) { ImpactV2(x); return; }
            // at and k are read before the miss check, but only hits and immune outcomes use them.
            var f = x.Fx; var p = x.Pal; var at = x.HitPoint; float k = x.Scale * x.Power;
            // A miss runs only the swish; no affinity, crit or guard effects follow.
            if (x.Missed) { Whiff(x); return; }

            // Immune hits return early: no star, shock, element, accents, block or light.
            if (x.Immune)
            {
                f.Smoke(at, new Color(.62f,.66f,.72f), 3, .5f, .6f);
                f.Sparks(at, ArenaColors.Immune, 5, 3f, -x.A.Forward, 1.2f, .1f, .35f);
                return;
            }

            f.ImpactStar(at, p.Core, 1.1f * Mathf.Sqrt(k), .18f);
            f.Shock(at, p.Main, .9f * Mathf.Sqrt(k), .22f, false, .15f);
            switch (x.Element)
            {
                case "Thermal":
                    f.Flames(at, p, Mathf.RoundToInt(16*k), 3.2f, .34f, .5f, .18f, null, 2f);
                    f.Embers(at, p, Mathf.RoundToInt(12*k), .4f);
                    f.Smoke(at + V.up*.3f, new Color(.25f,.18f,.16f), Mathf.RoundToInt(3*k), .7f, 1f);
                    break;
                case "Volt":
                    f.Sparks(at, p.Core, Mathf.RoundToInt(18*k), 7f, -x.A.Forward, 1.6f, .12f, .3f);
                    f.Arcs(at, p, Mathf.RoundToInt(4*k), .8f*Mathf.Sqrt(k), .22f, .05f);
                    break;
                case "Cryo":
                    f.Shatter(at, p, Mathf.RoundToInt(14*k), 5.5f);
                    f.M.Decal(x.D.FeetWorld, p.Main, p.Core, .3f, 1.5f*Mathf.Sqrt(k), 1.4f, FxBlend.Glow, .7f, .3f, .7f);
                    break;
                case "Corrosive":
                    var ps = PSpec.Make(Spr.Drop, FxBlend.Glow, p.Main, p.Deep, .16f, .1f, .7f, 4f); ps.Gravity=9f; ps.Stretch=.02f;
                    f.P.Burst(at, Mathf.RoundToInt(16*k), in ps, -x.A.Forward, 1.6f, 0f);
                    f.Smoke(at, new Color(.45f,.62f,.25f), Mathf.RoundToInt(4*k), .7f, 1.2f);
                    break;
                case "Void":
                    var pv = PSpec.Make(Spr.Soft, FxBlend.Glow, p.Main, new Color(p.Deep.r,p.Deep.g,p.Deep.b,0), .22f, .02f, .4f, 3f);
                    f.P.Homing(at, Mathf.RoundToInt(14*k), in pv, x.D.Fig.Root, V.zero, 18f, 1.2f);
                    f.M.Orb(at, p.Deep, p.Main, .1f, .9f*Mathf.Sqrt(k), .3f, FxBlend.Glow, 1.2f, .8f);
                    f.Shock(at, p.Core, 1.6f*Mathf.Sqrt(k), .35f, false, .15f);
                    break;
                case "Plasma":
                    f.Shock(at, p.Core, 1.3f*Mathf.Sqrt(k), .28f, false, .2f);
                    f.Sparks(at, p.Main, Mathf.RoundToInt(14*k), 6f, -x.A.Forward, 1.4f, .1f, .35f);
                    f.M.Glyph(at, Spr.HexFill, p.Main, .5f*Mathf.Sqrt(k), .35f, false, FxBlend.Add).R1 = 1.1f*Mathf.Sqrt(k);
                    break;
                case "Kinetic":
                    f.Debris(at, new Color(.82f,.76f,.7f), Mathf.RoundToInt(8*k), 4.5f, Spr.Shard, .16f);
                    f.Dust(x.D.FeetWorld, Mathf.RoundToInt(6*k), new Color(.85f,.8f,.72f), 2.2f, .55f);
                    f.Shock(at, Color.white, 1.4f*Mathf.Sqrt(k), .2f, false, .15f);
                    break;
                default:
                    f.Sparks(at, p.Core, Mathf.RoundToInt(12*k), 5f, -x.A.Forward, 1.5f, .1f, .35f);
                    break;
            }

            // Crit and weak accents use fixed sizes, so they do not grow again with k on top of
            // the element burst.
            if (x.Crit) { f.Shock(at, ArenaColors.Crit, 1.8f, .3f, false, .3f); f.ImpactStar(at, ArenaColors.Crit, 1.7f, .22f); }
            if (x.Weak) { f.Shock(at, ArenaColors.Weak, 2.1f, .34f, false, .4f); }
            // The block beat comes last, so the shield layers over the element burst.
            if (x.Guarded) Guard.Block(x, at);
            f.L.Add(p.Main, .18f * k, .35f);
        }

        public static void Whiff(MoveCtx x)
        {
            if (x.Fx.X2 != null) { WhiffV2(x); return; }
            var f = x.Fx; var at = x.MissLow + x.A.Forward * .8f;
            var ps = PSpec.Make(Spr.Streak, FxBlend.Add, x.Pal.Main, new Color(x.Pal.Main.r,x.Pal.Main.g,x.Pal.Main.b,0), .25f, .1f, .25f, 6f); ps.Stretch=.08f; ps.Drag=1f;
            f.P.Burst(at, 6, in ps, x.A.Forward, .4f, .2f);
        }

        static void ChargeV2(MoveCtx x) =>
            Fx2Kit.Charge(x.Fx.X2, x.A, x.Element, x.Pal, x.Power);

        static void ImpactV2(MoveCtx x)
        {
            var x2 = x.Fx.X2; var p = x.Pal;
            if (x.Missed) { WhiffV2(x); return; }

            float k = x.Scale * x.Power;          // affinity / crit / guard / power in one number
            // k of 2.25 draws effects 1.5 times as large, so big multipliers don't swamp the
            // screen.
            float r = Mathf.Sqrt(k);              // size scales with the square root, not the value
            // Point of impact: a guarded hit takes the globe's skin on the near side, not centre mass.
            V at = x.Guarded ? GlobePoint(x, x.From) : x.HitPoint;

            if (x.Immune) { Fx2Kit.Fizzle(x2, at, -x.A.Forward + V.up * .4f); return; }

            // The one building block every beat shares: flash, burst, ring, then the element.
            Fx2Kit.LightFlash(x2, at, p.Main, Mathf.Min(1.5f, .55f*k), 1.6f*r, .35f, 0f);
            Fx2Kit.ImpactStarV2(x2, at, p.Core, 1.1f*r, .18f);
            Fx2Kit.Shockwave(x2, at, p.Main, p.Core, .9f*r, .22f, false, -1f);
            // Against a dome the element burst belongs on its skin, not inside the sphere.
            Fx2Kit.Impact(x2, at, x.Element, p, k, -x.A.Forward, x.Guarded ? null : x.D);
            Fx2Kit.Linger(x2, at, x.Element, p, k);

            // A claw/bite/slash drags a bright blade of light across the body: "you got hit", not
            // just a spark at the point of contact.
            if (x.Spec != null && (x.Spec.Delivery == Buddies.Arena.Kit.Delivery.Contact || x.Spec.Delivery == Buddies.Arena.Kit.Delivery.MeleeBody))
                Fx2Kit.StrikeSmear(x2, at, x.A.Forward, p, k);
            if (x.Crit) Fx2Kit.CritAccent(x2, at, 1.05f);
            if (x.Weak) Fx2Kit.WeakAccent(x2, at, 1.05f);
            if (x.Guarded) Guard.Block(x, at);
        }

        static void WhiffV2(MoveCtx x)
        {
            Fx2Kit.Swish(x.Fx.X2, x.MissLow + x.A.Forward * .8f, x.A.Forward, x.Pal.Main, 6);
        }

        /// <summary>
        /// Where a straight line meets the defender's dome: the nearest intersection with the line
        /// from attacker to target, on the near side of the centre. A hit behind the target would poke
        /// out the far side of the bubble.
        /// </summary>
        public static V GlobePoint(MoveCtx x, V from)
        {
            return Fx2Kit.SphereEntry(from, x.HitPoint, Guard.GlobeCentre(x.D), Guard.GlobeRadius(x.D));
        }
    }

    /// <summary>
    /// The one defensive move. A dome that holds until released.
    /// </summary>
    public static class Guard
    {
        public static readonly Fx2Shape[] Globes = new Fx2Shape[2];

        public const float DOME_R = .85f;  // fallback only, native units
        public static Pal Col => ArenaColors.Neutral;

        /// <summary>
        /// Clamped between DOME_R and 2.3 in native units, so a fighter with HalfWidth 1 and
        /// FxScale.W 1 gets 1.2.
        /// </summary>
        public static float Radius(FighterView f) => Mathf.Clamp(f.HalfWidth * 1.2f / FxScale.W, DOME_R, 2.3f / FxScale.W);
        /// <summary>
        /// Never below 1, so the dome only stretches upward, never squashes. With StandHeight 2,
        /// radius 1 and W 1 the stretch is 2.24.
        /// </summary>
        public static float Stretch(FighterView f) => Mathf.Max(1f, f.StandHeight * 1.12f / (Radius(f) * FxScale.W));

        /// <summary>Half a sphere sitting on the ground: centre a little above the feet, diameter a
        /// touch more than the figure standing inside it.</summary>
        public static V GlobeCentre(FighterView f) => f.FeetWorld + V.up * (.48f * f.StandHeight);

        /// <summary>
        /// The globe named after what it protects, sized where it never bites into anyone. World units.
        /// Clamped so it stops short of the opponent's body, so two big fighters still fit.
        /// </summary>
        public static float GlobeRadius(FighterView f)
        {
            float h = f.StandHeight;
            // Takes the larger of height-based and width-based size: a fighter 2 tall and 0.5
            // half-wide wants max(1.16, 0.625) = 1.16.
            float want = Mathf.Max(.58f * h, 1.25f * f.HalfWidth);
            if (f.Opponent != null)
            {
                var away = f.Opponent.Home - f.Home; away.y = 0;
                // Stops 0.15 short of the opponent's body along the ground. Homes 2 apart with an
                // opponent half-width of 0.6 cap the radius at 1.25.
                want = Mathf.Min(want, away.magnitude - f.Opponent.HalfWidth - .15f);
            }
            // Never under 0.5, even when the fighters stand closer than the clamp allows, so the
            // globe may still overlap then.
            return Mathf.Max(.5f, want);
        }

        public static FxShape Raise(FxKit fx, FighterView f, float life)
        {
            float r = Radius(f), s = Stretch(f);
            var sh = fx.M.Dome(f.FeetWorld, Col.Main, Col.Core, .3f, r, life, true, FxBlend.Add);
            sh.Stretch = s; sh.Follow = f.Motion; sh.FollowOffset = V.zero;
            sh.GrowEase = Grow.OutBack; sh.GrowTime = .3f; sh.Fade = .25f; sh.A0 = .9f;
            // Spinning hex cells along the dome's arc.
            for (int i = 0; i < 5; i++)
            {
                // Five cells spaced evenly over half a circle, from angle 0.1*PI to 0.9*PI, never
                // at the ground ends.
                float a = Mathf.PI * (i + .5f) / 5f;
                // Positions are in native units scaled by W, like the dome, and sit at 92% of its
                // radius so they stay inside the skin.
                fx.M.Glyph(f.FeetWorld + new V(Mathf.Cos(a) * r * .92f, Mathf.Sin(a) * r * .92f * s + .1f, 0) * FxScale.W,
                           Spr.Hex, Col.Main, .18f, life*.9f, false, FxBlend.Add).Spin = 60f;
            }
            return sh;
        }

        /// <summary>
        /// The v2 globe: a sphere that follows the defender.
        /// Returns null on v1; callers keep their v1 path for that case.
        /// </summary>
        public static Fx2Shape RaiseV2(Fx2 x, FighterView f, float life)
        {
            if (x == null || f == null) return null;
            // Only one globe per side: an earlier one is killed outright before the new one takes
            // its slot.
            KillV2(f.Side);
            var centre = GlobeCentre(f);
            // The spec's radius is metres at real scale; the shape wants native units.
            float unit = FxScale.W * Mathf.Max(.05f, FxScale.Size);
            var g = x.M.Globe(centre, GlobeRadius(f)/unit, Col.Main, Col.Core, life, GlobeStyle.Shield, -1);
            if (g == null) return null;
            // The offset is taken from the motion's current position, so the globe keeps its
            // height above the feet as the defender moves.
            g.Follow = f.Motion; g.FollowOffset = centre - f.Motion.position;
            // Side is masked to one bit, so any side value maps into the two-slot array; odd and
            // even sides share slots.
            Globes[f.Side & 1] = g; return g;
        }

        /// <summary>Fade the v2 globe without a pop - called when the defender releases the guard.</summary>
        public static void DropV2(int side, float seconds = .25f)
        {
            var g = Globes[side & 1]; if (g != null && g.Alive) g.End(seconds);
            // The slot is cleared even when the globe was already dead, so a later BlockV2 finds
            // nothing to ripple.
            Globes[side & 1] = null;
        }

        /// <summary>Kill the side's globe now, e.g. when the next guard replaces it.</summary>
        public static void KillV2(int side)
        {
            var g = Globes[side & 1]; if (g != null && g.Alive) g.Kill();
            Globes[side & 1] = null;
        }

        /// <summary>
        /// A blow landing on a raised v2 globe: the skin ripples and flashes, and sparks, a hex flare
        /// and a light flash sit on the globe rather than centre mass.
        /// </summary>
        public static void BlockV2(MoveCtx x, V at)
        {
            // Only the v2 path; Block already routes here only when X2 exists.
            var x2 = x.Fx.X2; if (x2 == null) return;
            var g = Globes[x.D.Side & 1];
            if (g != null && g.Alive) g.Hit(at);

            var dir = at - GlobeCentre(x.D);
            // A hit exactly at the centre has no direction; it falls back to pointing back at the
            // attacker.
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : -x.A.Forward;
            Fx2Kit.SparkShower(x2, at, Col.Core, Col.Main, 14, 7f, dir + V.up*.3f, 1.2f);
            x2.M.Sigil(at, Spr2.HexFill, Col.Main, .4f, .3f, false);           // the shield face flares around the hit
            x2.D.Bulge(at, .45f, .02f, .25f);
            Fx2Kit.LightFlash(x2, at, Col.Main, .55f, 1.1f, .22f, 0f);
        }

        /// <summary>Fired on impact when x.Guarded - the block beat lands on the raised dome.</summary>
        public static void Block(MoveCtx x, V at)
        {
            if (x.Fx.X2 != null) { BlockV2(x, at); return; }
            var f = x.Fx; float r = Radius(x.D), s = Stretch(x.D);
            // In the block the dome is the surface: a stretched sphere right at its radius, nearly
            // opaque and built bulging.
            var sh = f.M.Dome(x.D.FeetWorld, Col.Main, Color.white, r*.97f, r*1.1f, .35f, true, FxBlend.Add);
            sh.A0 = 1f; sh.Stretch = s;
            f.Sparks(at, Col.Core, 14, 7f, (at - x.D.ChestWorld).normalized + V.up*.3f, 1.2f, .1f, .3f);
            f.M.Glyph(at, Spr.HexFill, Col.Main, .4f, .3f, false, FxBlend.Add).R1 = .9f;
        }
    }
}

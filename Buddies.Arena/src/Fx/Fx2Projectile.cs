using System;
using UnityEngine;

namespace Buddies.Arena.Fx
{
    // Equip projectile: its own core + halo, an element ribbon (Trail), and per-frame move velocity piped straight into a rear-weighted particle wake.
    // One call, Fx2Projectile.Launch(x, element, pal, from, size, life), then Move(pos, dt) per homing step, then Hit() or End().
    public sealed class Fx2Projectile
    {
        public readonly Fx2 X;
        public readonly int El;
        public readonly Pal P;
        public readonly float Size;

        Fx2Shape _core, _halo, _trail;
        bool _shard;
        float _a0, _a1, _a2;
        /// <summary>
        /// These are handles into the light and distortion pools. The value -1 means none was made,
        /// and Hit and End test these values before they touch the pools.
        /// </summary>
        int _light = -1, _dist = -1;

        // Wake left behind: arc timer, heading, particle specs and emit rates, set up once at launch.
        float _arcT;
        Vector3 _vel;
        P2Spec _s0, _s1, _s2;      // up to three wake layers per element.
        float _r0, _r1, _r2;       // emit rates per second, pushed through the effect's Density into whole puffs.

        public Vector3 Pos { get; private set; }
        public bool Alive { get; private set; }

        Fx2Projectile(Fx2 x, int el, Pal p, Vector3 from, float size) { X = x; El = el; P = p; Size = size; Pos = from; Alive = true; }

        // Returns null when no effect host was passed, so the caller can keep one Projectile reference and test it for null.
        public static Fx2Projectile Launch(Fx2 x, string element, Pal p, Vector3 from, float size, float life)
        {
            if (x == null) return null;
            // Size is clamped to at least 0.3 and life to at least 0.05 before anything is built,
            // so every size-scaled shape and every duration stays above those floors.
            var f = new Fx2Projectile(x, Fx2Atlas.ElementIndex(element), p, from, Mathf.Max(0.3f, size));
            f.Build(Mathf.Max(0.05f, life));
            return f;
        }

        void Build(float life)
        {
            var x = X; var p = P; float sz = Size;
            // The ramp index a is negative when the palette has none. Billboards then get main as
            // a flat colour, as the checks below do.
            int a = Fx2Kit.RampOf(p); var core = Fx2Kit.Op(p.Core); var main = Fx2Kit.Op(p.Main);
            switch (El)
            {
                case 0: // FIRE: flame billboard + sun glow + flame wake, drips and embers.
                    _core = x.M.Billboard(Pos, Flip.Fire, 0.7f * sz, life, FxBlend.Add, a); if (a < 0) _core.Col = main;
                    _halo = x.M.Globe(Pos, 0.17f * sz, main, core, life, GlobeStyle.Sun, a);
                    // Each trail is given a little more life than the core so the ribbon can
                    // finish fading after the body is gone.
                    Ribbon(core, main, 0.22f * sz, life + 0.3f);
                    _light = Fx2Kit.LightAt(x, Pos, Fx2Kit.Mix(p.Main, p.Core, 0.3f), 0.85f, 1.8f, life + 0.1f, 0.3f);
                    _s0 = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, a, 0.22f * sz, 0.34f * sz, 0.32f, 0.4f); Fx2Kit.Tint(ref _s0, p, a, 0.5f); _s0.Gravity = -2.5f; _s0.Drag = 2.5f; _s0.Erode1 = 0.65f; _s0.Edge = 0.5f; _s0.Hot = 0.3f; _s0.Fps = 22f; _r0 = 40f;
                    _s1 = P2Spec.Make(Spr2.Drip,  FxBlend.Add, Color.white, Color.white, 0.08f * sz, 0.06f * sz, 1.6f, 0.3f); Fx2Kit.Tint(ref _s1, p, a, 1f);   _s1.Gravity = 9f;   _s1.Drag = 0.4f; _s1.Floor = FloorHit.Splash; _s1.Hot = 0.6f; _r1 = 8f;
                    _s2 = P2Spec.Make(Spr2.Ember, FxBlend.Add, Color.white, Color.white, 0.06f, 0.025f, 0.7f, 0.8f); Fx2Kit.Tint(ref _s2, p, a, 0.8f); _s2.Gravity = -1f;  _s2.Hot = 0.9f; _s2.Flicker = 0.5f; _s2.Drag = 1.2f; _r2 = 22f;
                    break;
                case 1: // ARC: orb core + energy halo + sparks, with lightning arcs in Move.
                    _core = x.M.Globe(Pos, 0.2f * sz, main, core, life, GlobeStyle.Orb, a);
                    _halo = x.M.Billboard(Pos, Flip.Energy, 0.55f * sz, life, FxBlend.Add, a); if (a < 0) _halo.Col = main;
                    Ribbon(Color.white, main, 0.14f * sz, life + 0.2f);
                    _light = Fx2Kit.LightAt(x, Pos, Fx2Kit.Mix(p.Main, Color.white, 0.4f), 0.8f, 1.7f, life + 0.1f, 0.7f);
                    _s0 = P2Spec.Make(Spr2.Spark,   FxBlend.Add, Color.white, Fx2Kit.Al(p.Main, 0.7f), 0.08f, 0.03f, 0.25f, 2.5f); _s0.Stretch = 0.05f; _s0.Hot = 0.9f; _s0.Gravity = 4f; _s0.Drag = 2f; _r0 = 30f;
                    _s1 = P2Spec.Make(Spr2.PxSquare, FxBlend.Add, core, Fx2Kit.Al(p.Main, 0f),   0.06f, 0.03f, 0.25f, 0.6f); _s1.Flicker = 0.8f; _s1.Hot = 0.6f; _s1.Drag = 3f; _r1 = 10f;
                    break;
                case 2: // ICE: shard core + glints, mist and snow dropped along the wake.
                    _core = x.M.Shard(Pos, Vector3.zero, Fx2Kit.Mix(p.Main, p.Core, 0.45f), 0.42f * sz, life); _shard = true;
                    Ribbon(Color.white, Fx2Kit.Mix(p.Main, p.Core, 0.5f), 0.12f * sz, life + 0.2f);
                    _light = Fx2Kit.LightAt(x, Pos, Fx2Kit.Mix(p.Main, p.Core, 0.4f), 0.6f, 1.5f, life + 0.1f, 0f);
                    _s0 = P2Spec.Make(Spr2.IceGlint, FxBlend.Add, Color.white, Fx2Kit.Al(p.Core, 0f), 0.1f, 0.04f, 0.5f, 0.3f); _s0.Flicker = 1f; _s0.Hot = 1f; _s0.Drag = 2f; _r0 = 30f;
                    _s1 = P2Spec.Make(Spr2.Mist, FxBlend.Normal, Fx2Kit.Al(Fx2Kit.Mix(p.Core, Color.white, 0.3f), 0.25f), Fx2Kit.Al(p.Core, 0f), 0.2f, 0.5f, 0.6f, 0.2f); _s1.Drag = 2f; _s1.Soft = 0.06f; _r1 = 7f;
                    _s2 = P2Spec.Make(Spr2.SnowA, FxBlend.Add, core, Fx2Kit.Al(p.Main, 0f), 0.08f, 0.05f, 0.6f, 0.4f); _s2.Gravity = 0.6f; _s2.Drag = 1.5f; _s2.Spin = 120f; _r2 = 10f;
                    break;
                case 3: // POISON: toxic globule + dripping goo and bubbles.
                    _core = x.M.Globe(Pos, 0.17f * sz, main, core, life, GlobeStyle.Orb, a);
                    Ribbon(core, main, 0.16f * sz, life + 0.2f);
                    _light = Fx2Kit.LightAt(x, Pos, main, 0.55f, 1.4f, life + 0.1f, 0.05f);
                    _s0 = P2Spec.Make(Spr2.GooDrip, FxBlend.Glow, Color.white, Color.white, 0.08f, 0.065f, 1.5f, 0.2f); Fx2Kit.Tint(ref _s0, p, a, 1f); _s0.Gravity = 9f; _s0.Drag = 0.5f; _s0.Floor = FloorHit.Settle; _s0.Hot = 0.25f; _r0 = 9f;
                    _s1 = P2Spec.Make(Spr2.Bubble,  FxBlend.Add, Color.white, Color.white, 0.05f, 0.11f, 0.6f, 0.4f); Fx2Kit.Tint(ref _s1, p, a, 0.5f); _s1.Gravity = -1.2f; _s1.Drag = 1.5f; _s1.Hot = 0.2f; _r1 = 14f;
                    break;
                case 4: // VOID: dark void globe (no glow ramp) + lens bend + trail + spiraling shadow wisps on the move.
                    // The void globe passes -1 instead of a, so it never takes a glow ramp, and
                    // its inner colour is the deep tone rather than core.
                    _core = x.M.Globe(Pos, 0.22f * sz, main, Fx2Kit.Op(p.Deep), life, GlobeStyle.Void, -1);
                    _dist = x.D.Lens(Pos, 0.4f * sz, 0.03f, life);
                    Ribbon(core, main, 0.16f * sz, life + 0.2f);
                    _light = Fx2Kit.LightAt(x, Pos, main, 0.5f, 1.4f, life + 0.1f, 0.15f);
                    _s0 = P2Spec.Make(Spr2.VoidWisp, FxBlend.Glow, main, Fx2Kit.Al(p.Deep, 0f), 0.13f, 0.04f, 0.3f, 0f); _s0.Hot = 0.2f; _s0.Drag = 0.5f; _r0 = 24f;
                    _s1 = P2Spec.Make(Spr2.Dot,      FxBlend.Glow, Fx2Kit.Op(p.Deep), Fx2Kit.Al(p.Main, 0f), 0.08f, 0.03f, 0.5f, 0.4f); _s1.Drag = 1.5f; _r1 = 10f;
                    break;
                case 5: // ARCANE: orb core + energy halo + spinning hex glyphs and energy wisps.
                    _core = x.M.Globe(Pos, 0.22f * sz, main, core, life, GlobeStyle.Orb, a);
                    _halo = x.M.Billboard(Pos, Flip.Energy, 0.75f * sz, life, FxBlend.Add, a); if (a < 0) _halo.Col = main;
                    Ribbon(core, main, 0.2f * sz, life + 0.25f);
                    _light = Fx2Kit.LightAt(x, Pos, main, 0.75f, 1.7f, life + 0.1f, 0.15f);
                    _s0 = P2Spec.Make(Spr2.Hex,        FxBlend.Add, core, Fx2Kit.Al(p.Main, 0f), 0.11f, 0.05f, 0.45f, 0.6f); _s0.Spin = 200f; _s0.Swirl = 2f; _s0.Hot = 0.4f; _s0.Drag = 2f; _r0 = 16f;
                    _s1 = P2Spec.Make(Spr2.EnergyWisp, FxBlend.Add, Color.white, Color.white, 0.16f, 0.06f, 0.35f, 0.5f); Fx2Kit.Tint(ref _s1, p, a, 0.4f); _s1.Hot = 0.3f; _s1.Drag = 2f; _r1 = 18f;
                    break;
                case 6: // HOLY: bright orb + ring + bulge shimmer on the flight line.
                    // The holy core also passes -1 for the ramp and brightens its inner colour
                    // toward white.
                    _core = x.M.Globe(Pos, 0.16f * sz, main, Fx2Kit.Mix(p.Core, Color.white, 0.5f), life, GlobeStyle.Orb, -1);
                    _halo = x.M.Ring(Pos, Vector3.zero, main, Color.white, 0.3f * sz, 0.42f * sz, life, 0.06f);
                    _dist = x.D.Bulge(Pos, 0.35f * sz, 0.02f, life);
                    Ribbon(Color.white, main, 0.18f * sz, life + 0.2f);
                    _light = Fx2Kit.LightAt(x, Pos, new Color(1f, 0.95f, 0.92f), 0.5f, 1.3f, life + 0.1f, 0f);
                    _s0 = P2Spec.Make(Spr2.Spark, FxBlend.Add, Color.white, Fx2Kit.Al(p.Core, 0.5f), 0.12f, 0.05f, 0.2f, 0.5f); _s0.Stretch = 0.06f; _s0.Hot = 0.6f; _s0.Drag = 1.5f; _r0 = 30f;
                    _s1 = P2Spec.Make(Spr2.Dust, FxBlend.Normal, new Color(0.8f, 0.75f, 0.68f, 0.35f), new Color(0.8f, 0.75f, 0.68f, 0f), 0.15f, 0.45f, 0.6f, 0.3f); _s1.Drag = 2f; _r1 = 8f;
                    break;
                default: // CODE and any other element: orb core in its own palette, with code glyphs and bright dots along the line.
                    _core = x.M.Globe(Pos, 0.18f * sz, main, core, life, GlobeStyle.Orb, a);
                    Ribbon(core, main, 0.16f * sz, life + 0.2f);
                    _light = Fx2Kit.LightAt(x, Pos, main, 0.5f, 1.4f, life + 0.1f, 0.1f);
                    _s0 = P2Spec.Make(Spr2.Code0, FxBlend.Add, core, Fx2Kit.Al(p.Main, 0f), 0.12f, 0.09f, 0.45f, 0.3f); _s0.Flicker = 0.3f; _s0.Hot = 0.3f; _s0.Drag = 2f; _r0 = 12f;
                    _s1 = P2Spec.Make(Spr2.Dot,   FxBlend.Add, core, Fx2Kit.Al(p.Main, 0f), 0.06f, 0.02f, 0.35f, 0.5f); _s1.Hot = 0.6f; _s1.Drag = 2f; _r1 = 20f;
                    break;
            }
        }

        void Ribbon(Color core, Color glow, float width, float life) =>
            _trail = X.M.Trail(() => Pos, core, glow, width, life);

        // Per-homing-step move. The element form plants itself on the new position; the wake is born behind it.
        public void Move(Vector3 pos, float dt)
        {
            if (!Alive) return;
            var prev = Pos; Pos = pos;
            // A zero or tiny dt keeps the previous heading instead of dividing by almost nothing,
            // so a stalled step still sheds along the last real direction.
            if (dt > 1e-5f) _vel = (pos - prev) / dt;   // the body's own heading; every back-trace below reads it.
            // The ice shard's velocity is zeroed on every step so that it only sits where Move
            // puts it and never drifts ahead on its own speed.
            if (_core != null && _core.Alive) { _core.Pos = pos; if (_shard) _core.Vel = Vector3.zero; }
            if (_halo != null && _halo.Alive) _halo.Pos = pos;
            if (_light > 0) X.L.Move(_light, pos);
            if (_dist >= 0) X.D.Move(_dist, pos);
            // Positions and the light still follow on a non-positive dt, but nothing is emitted
            // and the arc timer does not advance.
            if (dt <= 0f) return;
            // The floor of 0.05 keeps the divisions below finite when the scale knobs are zero.
            float w = Mathf.Max(0.05f, FxScale.W * FxScale.Size);
            // For example, a heading of 10 units/s forward with w = 1 gives a back push of 1.2
            // units/s against the flight.
            var back = (-_vel / w) * 0.12f;   // a small push back along the heading, divided by the size knob.
            // Void sends its first layer through Spiral instead of Shed, and both spend the same
            // accumulator _a0, so that layer is never emitted twice.
            if (El == 4) Spiral(dt, w);
            else Shed(ref _a0, _r0, dt, in _s0, back, 0.06f);
            Shed(ref _a1, _r1, dt, in _s1, back, 0.04f);
            Shed(ref _a2, _r2, dt, in _s2, back, 0.08f);
            if (El == 1) // arc: shocks bursting off the body.
            {
                // Arcs are time-gated rather than per-call, giving about one every 0.06 s whatever
                // the homing step rate is. The timer resets to zero, so an overshoot is not
                // carried over.
                _arcT += dt;
                if (_arcT >= 0.06f)
                {
                    _arcT = 0f;
                    // The random offset scales with Size: the arc runs from a fifth of the way out
                    // to 0.3 to 0.55 times Size from the body.
                    var d = Fx2Kit.Rnd(X) * ((0.3f + 0.25f * X.R()) * Size);
                    X.M.Arc(pos + d * 0.2f, pos + d, Fx2Kit.Op(P.Main), 0.04f, 0.06f + 0.04f * X.R());
                }
            }
        }

        // Catch the wake off the body's own glide path: integrate rate x dt x density, spend the whole part (at most four), emit each one back along the heading with its own drift.
        void Shed(ref float acc, float rate, float dt, in P2Spec ps, Vector3 back, float scatter)
        {
            // Elements that never set a third layer leave its rate at zero, so this early return
            // is what skips the unused layer and its default spec.
            if (rate <= 0f) return;
            acc += rate * dt * X.Density * FxScale.Count;
            // The whole part is subtracted before the cap, so on a long frame anything over four
            // puffs is dropped rather than carried over. For example, 40/s x 0.016 s x density 1 x
            // count 1 = 0.64 emits nothing and keeps 0.64, and the next frame reaches 1.28, emits
            // one and keeps 0.28.
            int n = (int)acc; if (n <= 0) return; acc -= n; if (n > 4) n = 4;
            for (int k = 0; k < n; k++)
                X.P.Emit(Pos + Fx2Kit.Rnd(X) * scatter, back + Fx2Kit.Rnd(X) * ps.Speed, in ps);
        }

        // Void's own shape: up to four motes around the eye, swept around so the wake twists behind the shadow instead of dropping straight back.
        void Spiral(float dt, float w)
        {
            _a0 += _r0 * dt * X.Density * FxScale.Count;
            // This uses the same spend-then-cap rule as Shed: the whole part leaves _a0 first,
            // then at most four motes are emitted.
            int n = (int)_a0; if (n <= 0) return; _a0 -= n; if (n > 4) n = 4;
            for (int k = 0; k < n; k++)
            {
                var dir = Fx2Kit.Rnd(X) * (0.45f * Size);
                // The first term pushes a mote back toward the eye and the cross product with up
                // swings it sideways, which is what twists the wake. Both are divided by the size
                // knob just as the shared back push is.
                var back = (-dir * 3.2f + Vector3.Cross(dir, Vector3.up) * 2.4f) / w;
                X.P.Emit(Pos + dir, back, in _s0);
            }
        }

        // Impact at Pos: kills core and halo at once, lets the trail and light fade quickly, drops the distortion.
        public void Hit()
        {
            // Alive is cleared first, so a second Hit or End, or a later Move, does nothing.
            if (!Alive) return; Alive = false;
            if (_core != null && _core.Alive) _core.Kill();
            if (_halo != null && _halo.Alive) _halo.Kill();
            if (_trail != null && _trail.Alive) _trail.End(0.12f);
            // The light fades over 0.1 s, while the distortion is dropped at once in both Hit and
            // End.
            if (_light > 0) X.L.Fade(_light, 0f, 0.1f); if (_dist >= 0) X.D.Kill(_dist);
        }

        // Cleanup for aborted launches or replaced casts: fades everything out over the given seconds.
        public void End(float seconds = 0.2f)
        {
            if (!Alive) return; Alive = false;
            // Unlike Hit, the core and halo are faded over the same time as the trail and light
            // rather than killed.
            if (_core != null && _core.Alive) _core.End(seconds);
            if (_halo != null && _halo.Alive) _halo.End(seconds);
            if (_trail != null && _trail.Alive) _trail.End(seconds);
            if (_light > 0) X.L.Fade(_light, 0f, seconds); if (_dist >= 0) X.D.Kill(_dist);
        }
    }
}

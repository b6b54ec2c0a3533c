/*
 * Plays a single-target heal effect through one of two renderers, chosen by `_v2`, which `Begin`
 * latches from `Fx.V2`. The `V2` path needs `Fx.X2` and otherwise the classic `Fx.M`/`Fx.P` path
 * runs. `OnCharge`, `OnRelease` and `OnImpact` each branch on `_v2`, and on the `V2` branch they
 * do nothing while `Fx.X2` is null, except that impact still stamps `Ti`. Release stores the hop's
 * endpoints and duration in fields, and impact reads them to place its marks. The `V2` charge also
 * registers lights by handle: `FrameV2` moves the scan light, and `ReleaseV2` fades the paw light.
 */
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using UnityEngine;

namespace Buddies.Arena.Moves
{
    /// <summary>
    /// HEAL · single. A ring rises up the caster while code glyphs float off it,
    /// then a ring and an orb hop to the ally. At the ally hex patches pop up one
    /// after another and green plus marks and motes rise over them.
    /// </summary>
    internal sealed class RepairProtocolFx : BespokeFx
    {
        private static readonly Color Heal = ArenaColors.Heal;
        /// <summary>
        /// `_relT` stays -1 until the classic `OnRelease` runs, and `OnImpact` tests its sign to
        /// decide whether `_p1` holds an aimed point.
        /// </summary>
        private float _relT = -1, _dur, _life;
        private Vector3 _p0, _p1;
        private bool _v2;
        /// <summary>
        /// `V2` counterparts of the classic fields. `_uScanT0` is the time the scan light started
        /// rising, and -1 means it is not moving.
        /// </summary>
        private float _uRelT = -1f, _uDur, _uLife, _uScanT0 = -1f;
        private Vector3 _uP0, _uP1;
        /// <summary>
        /// Handles returned by `x.L.Add`; -1 means no light is held.
        /// </summary>
        private int _ltPaw = -1, _ltScan = -1;

        public override float Linger => 0.6f;

        public override void Begin()
        {
            // Latched once, so a later change to `Fx.V2` cannot switch paths mid-move, while
            // `Fx.X2` is still checked on every call.
            if (Fx.V2) _v2 = true;
        }

        protected override void Frame(float dt)
        {
            // The classic path needs no per-frame work because its shapes drive themselves through
            // `OnTick`.
            if (_v2 && Fx.X2 != null) FrameV2(dt);
        }

        public override void OnCharge()
        {
            if (_v2) { if (Fx.X2 != null) ChargeV2(); return; }
            Pal p = Pal; FighterView c = X.A;
            OnPaw(Fx.M.Orb(X.From, p.Main, Color.white, 0.04f, 0.18f, 0.44f, FxBlend.Add, 1.6f, 0.8f), true, Vector3.zero).Fade = 0.15f;

            FxShape d0 = Fx.M.Ring(c.FeetWorld, Vector3.up, Heal, 1.05f, 1.05f, 0.42f, FxBlend.Add, 0.16f);
            d0.A0 = 0.75f; d0.Fade = 0.3f;
            // The height is 0.1 plus 2.3 times the eased `k`, and `FeetWorld` is re-read every
            // tick so the ring follows a moving fighter.
            d0.OnTick = delegate (FxShape s, float k)
            {
                s.Pos = c.FeetWorld + Vector3.up * (0.1f + 2.3f * OutCubic(k));
            };

            PSpec m = PSpec.Make(Spr.Code1, FxBlend.Add, Heal, Clear(Heal),
                0.12f, 0.08f, 0.4f, 0.4f);
            m.Gravity = -1f;
            Fx.P.Burst(c.CenterWorld, 6, in m, Vector3.up, 2f, 0.5f);
        }

        public override void OnRelease()
        {
            if (_v2) { if (Fx.X2 != null) ReleaseV2(); return; }
            Pal p = Pal; _p0 = X.From; _p1 = Aim(_p0);
            // The floor of 0.06 keeps the hop from having zero duration when `X.Travel` is zero or
            // negative.
            _dur = Mathf.Max(0.06f, X.Travel);
            // Example: with `Travel` 0.25, `_dur` is 0.25 and `_life` is 0.29 on a hit or 0.55 on
            // a miss, and the 0.30 tail matches the fade time passed to `Fly`.
            _relT = T; _life = _dur + (X.Missed ? 0.30f : 0.04f);

            FxShape d0 = Fx.M.Ring(_p0, ToEye(_p0), Color.white, 0.2f, 0.3f, _life, FxBlend.Add, 0.16f);
            d0.Fade = 0.2f;
            // The ring and the orb get identical flight arguments so they travel as one.
            Fly(d0, _p0, _p1, _dur, 0.04f, false, 0.30f);

            FxShape part = Fx.M.Orb(_p0, p.Main, p.Core, 0.12f, 0.12f, _life,
                FxBlend.Add, 1.4f, 0.9f);
            part.Fade = 0.2f;
            Fly(part, _p0, _p1, _dur, 0.04f, false, 0.30f);

            PSpec trail = PSpec.Make(Spr.Streak, FxBlend.Add, Color.white, Clear(p.Main),
                0.12f, 0.06f, 0.18f, 3f);
            trail.Stretch = 0.05f;
            Fx.P.Burst(_p0, 6, in trail, _p1 - _p0, 0.30f, 0.05f);
        }

        public override void OnImpact()
        {
            // `Ti` is recorded even when nothing can be drawn, so the impact time is always set.
            if (_v2) { if (Fx.X2 != null) ImpactV2(); else Ti = T; return; }
            Ti = T;
            Pal below = OPal;
            // Uses the release's aimed end point if a release ran; otherwise it falls back to
            // `X.HitPoint`.
            Vector3 at = _relT >= 0 ? _p1 : X.HitPoint;

            // A miss skips every strike mark, but the hex patches and the mending below still
            // play.
            if (!X.Missed)
            {
                if (X.Immune) Fizzle(at);
                else
                {
                    float k = Sk;
                    Fx.Shock(at, below.Main, 1.0f * k, 0.22f, false, 0.15f);
                    Fx.ImpactStar(at, Color.white, 0.8f * k, 0.18f);
                    Fx.Sparks(at, below.Core, N(8), 4.5f, ToEye(at) - X.A.Forward, 1.6f, 0.08f, 0.26f);
                    if (X.Crit) CritAccent(at, k);
                    if (X.Weak) WeakAccent(at, k);
                    Lit(below.Main, 0.15f * K, 0.30f);
                }
                // Runs for immune and normal hits alike, as long as the move did not miss.
                if (X.Guarded) Guard.Block(X, at);
            }

            FighterView ally = X.A;
            Vector3 body = ally.CenterWorld;
            Vector3 to = ToEye(body);
            Vector3 rt = Vector3.Cross(Vector3.up, to);
            // When the view direction is nearly vertical the cross product is near zero, so world
            // right is used instead of normalizing a zero vector.
            rt = rt.sqrMagnitude > 1e-6f ? rt.normalized : Vector3.right;
            for (int i = 0; i < 6; i++)
            {
                // Patch `i` appears at 0.08 + 0.06·`i` seconds, so the six patches start between
                // 0.08 and 0.38 s.
                float t0 = 0.08f + i * 0.06f;
                // `i % 3 - 1` cycles -1, 0, 1, giving three columns 0.42 apart with a little
                // jitter, and the height climbs 0.28 per patch from -0.75. Example: `i` = 4 sits
                // in the middle column at 0.37 up.
                Vector3 o = to * 0.95f + rt * ((i % 3 - 1) * 0.42f + Fx.S() * 0.08f)
                    + Vector3.up * (-0.75f + 0.28f * i);
                // The life is 0.5 + `t0`, so each patch lives about half a second after it
                // appears.
                FxShape patch = Fx.M.Glyph(body + o, Spr.HexFill, Heal, 0.05f, 0.5f + t0, false, FxBlend.Add);
                patch.A0 = 0f; patch.Fade = 0.4f;
                patch.OnTick = delegate (FxShape s, float k)
                {
                    float u = s.Age - t0;
                    // Before its start age the patch stays invisible. After it, the alpha is 0.8
                    // and the radius grows through `OutBack` over 0.15 s, never below 0.05.
                    s.A0 = u >= 0f ? 0.8f : 0f;
                    s.R0 = s.R1 = Mathf.Max(0.05f, 0.2f * OutBack(u / 0.15f));
                    // The patch is re-anchored to the current centre on every tick, so it follows
                    // the fighter.
                    s.Pos = ally.CenterWorld + o;
                };
            }
            // Mending starts together with the first patch.
            After(0.08f, MendOnAlly);
        }

        /// <summary>Green plus marks and motes rising over the patient, and a ring
        /// spreading at their feet.</summary>
        private void MendOnAlly()
        {
            FighterView ally = X.A;
            Vector3 body = ally.CenterWorld;
            PSpec cross = PSpec.Make(Spr.Plus, FxBlend.Add, Heal, Clear(Heal),
                0.18f, 0.12f, 0.9f, 0.4f);
            cross.Gravity = -1.4f;
            cross.Drag = 1.5f;
            Fx.P.Burst(body, 8, in cross, Vector3.up, 1.2f, 0.5f);
            Fx.Motes(body, Heal, 10, 1f, 1.4f, 0.12f, 0.9f, 0.55f);

            Fx.Shock(ally.FeetWorld, Heal, 1.3f, 0.35f, true, 0.2f);
            Lit(Heal, 0.16f, 0.40f);
        }

        private void ChargeV2()
        {
            Fx2 x = Fx.X2; Pal p = Pal; FighterView c = X.A;
            Vector3 hand = c.HandWorld(true);
            int ramp = Fx2Kit.RampOf(p);
            Fx2Shape orb = x.M.Globe(hand, 0.18f, p.Main, Color.white, 0.44f, GlobeStyle.Orb, ramp);
            orb.R0 = 0.04f; orb.GrowTime = -1f; orb.Fade = 0.15f;
            // The charge orb is pinned to the hand on every tick.
            orb.OnTick = delegate (Fx2Shape s, float k) { s.Pos = c.HandWorld(true); };
            // The handle is kept so `ReleaseV2` can fade this light out.
            _ltPaw = x.L.Add(hand, Color.Lerp(p.Main, Color.white, 0.35f), 0.45f, 1.1f, 0.45f, 0.1f, c.Motion);

            Fx2Shape d0 = x.M.Ring(c.FeetWorld, Vector3.up, Heal, Color.white,
                1.05f, 1.05f, 0.42f, 0.05f);
            d0.A0 = DOME_R; d0.Fade = 0.3f;
            d0.OnTick = delegate (Fx2Shape s, float k)
            {
                s.Pos = c.FeetWorld + Vector3.up * (0.1f + 2.3f * OutCubic(k));
            };
            // The scan light starts at the ring's base height, and `FrameV2` moves it along the
            // ring's curve from `_uScanT0`.
            _ltScan = x.L.Add(c.FeetWorld + Vector3.up * 0.1f, Heal, 0.45f, 1.3f, 0.45f, 0.05f, c.Motion);
            _uScanT0 = T;

            // Code glyphs and pixel squares floating up off the caster.
            P2Spec py = P2Spec.Make(Spr2.Code1, FxBlend.Add, Color.Lerp(Heal, Color.white, 0.3f),
                Clear(Heal), 0.13f, 0.09f, 0.45f, 0.4f);
            py.Gravity = -1f; py.Hot = 0.35f; py.Flicker = 0.3f;
            // Three bursts share one spec: 3 `Code1` glyphs, 2 `Code0` glyphs, then 3 smaller
            // squares that are not upright.
            x.P.Burst(c.CenterWorld, 3, in py, Vector3.up, 2f, 0.5f);
            py.Sprite = Spr2.Code0; x.P.Burst(c.CenterWorld, 2, in py, Vector3.up, 2f, 0.5f);
            py.Sprite = Spr2.PxSquare; py.Upright = false; py.Size0 = 0.07f; py.Size1 = 0.04f;
            x.P.Burst(c.CenterWorld, 3, in py, Vector3.up, 2f, 0.5f);
        }

        private void FrameV2(float dt)
        {
            if (_uScanT0 < 0) return;
            // `d` is progress over 0.42·`FxScale.Life` seconds, the ring's own life, floored at
            // 0.05. Example: with `Life` 1, `d` is 0.5 after 0.21 s.
            float d = (T - _uScanT0) / Mathf.Max(0.05f, 0.42f * FxScale.Life);
            // Once the rise is done the start time is cleared so later frames return early, and
            // the light is left where it is.
            if (d >= 1f) { _uScanT0 = -1f; return; }
            // `Fx.X2` is not rechecked here because `Frame` calls this only when it is non-null.
            Fx.X2.L.Move(_ltScan, X.A.FeetWorld + Vector3.up * (0.1f + 2.3f * OutCubic(d)));
        }

        private void ReleaseV2()
        {
            Fx2 x = Fx.X2; Pal p = Pal; int ramp = Fx2Kit.RampOf(p);
            _uP0 = X.From; _uP1 = Aim(_uP0);
            _uDur = Mathf.Max(0.06f, X.Travel);
            _uRelT = T; _uLife = _uDur + (X.Missed ? 0.30f : 0.04f);
            Fx2Shape d0 = x.M.Ring(_uP0, Vector3.zero, p.Main, Color.white, 0.2f, 0.3f, _uLife, 0.07f);
            d0.Fade = 0.2f;
            // Passing `X.Missed` matters: `TacticalV2.Fly` kills a hit's shapes at landing, while
            // a miss carries on past the target and fades over 0.30 s.
            TacticalV2.Fly(d0, _uP0, _uP1, _uDur, 0.04f, X.Missed, 0.30f);
            Fx2Shape part = x.M.Globe(_uP0, 0.12f, p.Main, p.Core, _uLife, GlobeStyle.Orb, ramp);
            part.R0 = 0.12f; part.Fade = 0.2f;
            TacticalV2.Fly(part, _uP0, _uP1, _uDur, 0.04f, X.Missed, 0.30f);
            P2Spec trail = P2Spec.Make(Spr2.Spark, FxBlend.Add, Color.white, Clear(p.Main),
                0.12f, 0.06f, 0.18f, 3f);
            trail.Stretch = 0.05f; trail.Hot = 0.7f;
            x.P.Burst(_uP0, 6, in trail, _uP1 - _uP0, 0.30f, 0.05f);
            x.D.Ring(_uP0, 0.1f, 0.6f, 0.012f, 0.2f);
            // The paw light fades over 0.1 s, and the handle is cleared so it is not touched
            // again.
            x.L.Fade(_ltPaw, 0f, 0.1f);
            _ltPaw = -1;
        }

        private void ImpactV2()
        {
            // Six hex patches pop up over the ally one after another, then the
            // plus marks rise.
            Fx2 x = Fx.X2; Ti = T;
            Pal below = OPal;
            // Same choice as the classic path: the aimed point if a release ran, otherwise
            // `X.HitPoint`.
            Vector3 at = _uRelT >= 0 ? _uP1 : X.HitPoint;
            if (!X.Missed)
            {
                if (X.Immune) Fizzle(at);
                else
                {
                    float k = Sk;
                    x.M.Ring(at, Vector3.zero, below.Main, Color.white, 0.15f, 1.0f * k, 0.22f, 0.09f).Fade = 0.65f;
                    // The distortion ring is drawn only on plain hits, not on crits or weak hits.
                    if (!X.Crit && !X.Weak)
                        x.D.Ring(at, 0.1f, 1.1f * k, 0.022f, 0.24f);
                    TacticalV2.Star(x, at, below.Main, 0.8f * k);
                    Fx2Kit.SparkShower(x, at, below.Core, below.Main, N(8), 4.5f,
                        ToEye(at) - X.A.Forward, 1.6f);
                    if (X.Crit) CritAccent(at, k);
                    if (X.Weak) WeakAccent(at, k);
                    // The light's intensity is capped at 1, however large `k` grows.
                    Fx2Kit.LightAt(x, at, Color.Lerp(below.Main, Color.white, 0.4f),
                        Mathf.Min(1f, 0.55f * k), 1.3f * k, 0.22f, 0f, null);
                    Lit(below.Main, 0.15f * K, 0.30f);
                }
                if (X.Guarded) Guard.Block(X, at);
            }

            FighterView ally = X.A;
            Vector3 body = ally.CenterWorld;
            Vector3 to = ToEye(body);
            Vector3 rt = Vector3.Cross(Vector3.up, to);
            rt = rt.sqrMagnitude > 1e-6f ? rt.normalized : Vector3.right;
            for (int i = 0; i < 6; i++)
            {
                float dt0 = 0.08f + i * 0.06f;
                Vector3 o = to * 0.95f + rt * ((i % 3 - 1) * 0.42f + x.S() * 0.08f)
                    + Vector3.up * (-0.75f + 0.28f * i);
                // Each patch is a delayed callback, and since `o` is declared inside the loop
                // every closure captures its own offset.
                After(dt0, delegate { PatchV2(o); });
            }
            After(0.08f, MendV2);
        }

        private void PatchV2(Vector3 o)
        {
            // The callback runs later, so `Fx.X2` may have become null by then.
            Fx2 x = Fx.X2; if (x == null) return;
            // The position is read when the callback fires, so the patch appears wherever the
            // fighter is at that moment.
            Vector3 p = X.A.CenterWorld + o;
            P2Spec h = P2Spec.Make(Spr2.HexFill, FxBlend.Add,
                Color.Lerp(Heal, Color.white, 0.3f), Alpha(Heal, 0.5f),
                0.22f, 0.20f, 0.42f, 0f);
            h.Hot = 0.45f; h.Flicker = 0.3f; h.LifeJit = 0.1f; h.FadeIn = 0.12f; h.Upright = true;
            x.P.Emit(p, Vector3.zero, in h);
            P2Spec e = P2Spec.Make(Spr2.Hex, FxBlend.Add, Color.white, Alpha(Heal, 0f),
                0.20f, 0.42f, 0.25f, 0f);
            e.Hot = 0.6f; e.LifeJit = 0f; e.Upright = true;
            // An outline hex grows from 0.20 to 0.42 over the fill, and both are emitted at zero
            // velocity.
            x.P.Emit(p, Vector3.zero, in e);
            P2Spec hot = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, Heal, Clear(Heal),
                0.07f, 0.03f, 0.5f, 0.6f);
            hot.Up = 0.8f; hot.Drag = 1.6f; hot.Hot = 0.5f;
            x.P.Burst(p, 2, in hot, Vector3.up, 1.5f, 0.05f);
        }

        private void MendV2()
        {
            Fx2 x = Fx.X2; if (x == null) return;
            FighterView ally = X.A;
            Vector3 body = ally.CenterWorld;

            P2Spec cross = P2Spec.Make(Spr2.Plus, FxBlend.Add,
                Color.Lerp(Heal, Color.white, 0.3f), Clear(Heal), 0.18f, 0.12f, 0.9f, 0.4f);
            cross.Gravity = -1.4f; cross.Drag = 1.5f; cross.Hot = 0.45f; cross.Upright = true;
            x.P.Burst(body, 8, in cross, Vector3.up, 1.2f, 0.5f);
            Fx2Kit.MotesV2(x, body, Heal, 10, 1f, 1.4f, 0.12f, 0.9f, 0.55f);
            x.M.Ring(ally.FeetWorld + Vector3.up * 0.05f, Vector3.up, Heal, Color.white,
                0.2f, 1.3f, 0.35f, 0.1f).Fade = 0.65f;
            // The light is passed `ally.Motion`, as the charge lights are passed the fighter's
            // `Motion`.
            Fx2Kit.LightAt(x, body, Heal, 0.6f, 1.6f, 0.8f, 0.05f, ally.Motion);
            Lit(Heal, 0.16f, 0.40f);
        }
    }
}

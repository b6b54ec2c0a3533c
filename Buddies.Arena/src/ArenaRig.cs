using System;
using System.Collections.Generic;
using System.Diagnostics;
using Buddies.Arena.Director;
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using Buddies.Arena.Kit;
using Buddies.Arena.Stage;
using Buddies.Body;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using UnityEngine;

namespace Buddies.Arena
{
    /// <summary>
    /// The complete arena stage, in code. Build one, call Frame(dt) every frame
    /// right before the present (the HUD draws before it), Dispose when done.
    /// The rig's camera is tagged "MainCamera" so the body kit creature's
    /// presentation camera is found without arena wiring.
    /// </summary>
    public sealed class ArenaRig : IDisposable
    {
        public readonly Buddies.Arena.Fighters.FighterView[] F = new Buddies.Arena.Fighters.FighterView[2];
        public ArenaSite Site;
        public ArenaStage Stage;
        public FxKit Fx;
        public ArenaCamera Cam;
        public BattleDirector Dir;
        public ValeView View;
        public ArenaPresent Present;
        public Camera MainCam;
        public Transform Root;
        private float _t;
        private PartsKit _kit;
        private BuddyTuneFile _tune;
        private int _seed;
        private int _fx2Tier;          // 0 high / 1 mid / 2 low (vale_tier)
        /// 3 ints per element colour of the last ramped palette, or null: the ramp is only rebuilt on an elementColors change.
        private static int[] _rampPal;
        private static readonly Dictionary<string, string> _seedMat = new Dictionary<string, string>(16);
        public Func<Entity, Buddies.Arena.Fighters.FighterLook> LookOf;
        public Func<string, float> LifeOf = seed => 0.35f;
        /// <summary>
        /// The rig, with its own camera.
        /// </summary>
        public static ArenaRig Build(
            Transform parent, GameObject host,
            ValeKits kits, PartsKit kit, BuddyTuneFile tune,
            string theme, double tod,
            Entity p, TraitTree pT, float pLife,
            Entity r, TraitTree rT, float rLife,
            string soul, string battleId, int fxSeed, MoveTune moves = null)
            => Build(parent, host, kits, kit, tune, theme, tod, p, pT, pLife,
                r, rT, rLife, soul, battleId, fxSeed, moves, null);

        /// lookOf: entity -> its species cache (the soul's memo); null on the standing scene (no battle). Null/throwing per entity -> the seed's look, never a crash.
        public static ArenaRig Build(
            Transform parent, GameObject host,
            ValeKits kits, PartsKit kit, BuddyTuneFile tune,
            string theme, double tod,
            Entity p, TraitTree pT, float pLife,
            Entity r, TraitTree rT, float rLife,
            string soul, string battleId, int fxSeed, MoveTune moves, Func<Entity, FighterLook> lookOf)
        {
            var a = new ArenaRig();
            a.LookOf = lookOf;
            // The tune is applied here, before any effect, camera or screen part exists, so only
            // the static state (FxScale, colours, the ramp, FamilyStyle) takes it now; everything
            // built below reads those values while it is being built.
            a.Moves = moves ?? MoveTune.Defaults();          // apply the tune BEFORE creating effects (pool sizes, styles)
            a.ApplyTune(a.Moves);
            a.Root = new GameObject("arena").transform;
            a.Root.SetParent(parent, false);
            a.Site = ArenaVale.Build(theme);
            a.Stage = new ArenaStage(a.Root, kits, a.Site, tod, ValeFx.Detail());
            a.Stage.Vale.OrbitRadius = 11f;          // the play-space at our scale (home pad + jump arc + knockback)
            a._kit = kit;
            a._tune = tune;
            a._seed = fxSeed;
            a.MakeFighters(p, pT, pLife, r, rT, rLife);

            // The arena's own eye, separate from the presentation camera.
            var eye = new GameObject("arena-eye");
            eye.tag = "MainCamera";
            eye.transform.SetParent(a.Root, false);
            a.MainCam = eye.AddComponent<Camera>();
            a.View = host.AddComponent<ValeView>();
            a.View.Init(a.MainCam);
            a.View.Stage = a.Stage.Vale;
            a.View.BuddyLights = false;              // the lights belong to the choreography
            a.MainCam.farClipPlane = 320f;
            a.MainCam.nearClipPlane = 0.1f;          // close-ups go in deep
            a.Present = host.AddComponent<ArenaPresent>();
            a.Present.Init(a.View);
            // MakeFighters ran while MainCam was still null, so each fighter gets the camera only
            // now.
            for (var i = 0; i < 2; i++) a.F[i].Cam = a.MainCam;
            a.Fx = new FxKit(a.Stage.World, a.Moves.global.budget)
            {
                Eye = a.MainCam, Screen = a.Present, Ring = a.Stage.Ring
            };
            a.Cam = new ArenaCamera(a.MainCam)
            {
                Stage = a.Stage, P0 = a.F[0], P1 = a.F[1]
            };
            
            // Guards against a zero-height screen, which would make the division produce infinity
            // or NaN. Without it the camera keeps its own default aspect until SetAspect or Frame
            // measures one.
            if (Screen.width > 0 && Screen.height > 0) 
                a.Cam.Aspect = (float)Screen.width / Screen.height;
            a.Fx.Cam = a.Cam;
            // MakeFighters skipped FaceTheEye because Cam did not exist yet; the facing has to be
            // set before the establishing shot below.
            a.FaceTheEye();
            a.Dir = new BattleDirector
            {
                Stage = a.Stage, Fx = a.Fx, Cam = a.Cam, Present = a.Present,
                Soul = soul, BattleId = battleId, TurfName = a.Site.Name
            };
            a.Dir.F[0] = a.F[0];
            a.Dir.F[1] = a.F[1];
            a.Dir.SwapFighter = a.SwapFighter;
            // Second pass over the same tune: Fx, Cam, Present and Dir now exist, so their gains
            // and the Effects 2 layer get wired. Dropping either pass leaves the statics or the
            // live parts on the defaults.
            a.ApplyTune(a.Moves);                     // move/effect/camera/render gains from the soul's tune
            a.Cam.Go(a.Cam.Establish(), true);
            return a;
        }

        /// <summary>The LIVE tune (creature's federated sheet): swaps the presentation gains and the effects' timing sets.
        /// Cheap, every frame is in the budgets, effects in flight get the new timings. null -> the authored defaults.</summary>
        /// <summary>Turning Effects 2 OFF had no effect on ANY card — FxScale.W multiplies
        /// every radius built during WARMUP, so the scale has to track the extras flag, and the v2
        /// layer must really go away (an atlas, a pool, and the emitters that feed them).</summary>
        public MoveTune Moves { get; private set; }

        public void ApplyTune(MoveTune t)
        {
            Moves = t ?? MoveTune.Defaults();
            // FxScale is reset before W is written, so nothing from the previous tune carries
            // over; W is 2.2 times fxScale, for example 2.2 at a scale of 1.
            FxScale.Reset();
            /// feel и размер — отдельные ручки (fxScale: насколько шире/тяжелее эффекты и хиты; feel: диапазон отскока/пружины)
            FxScale.W = 2.2f * Moves.global.fxScale;
            ArenaColors.Apply(Moves);
            var want2 = Fx2Wanted(Moves);
            if (want2) Fx2Ramp(Moves);
            FamilyStyle.Tune = Moves;
            // Every consumer below is null-checked, because the first call from Build comes before
            // any of them exist.
            if (Dir != null) Dir.Tune = Moves;
            if (Cam != null) { Cam.ShakeGain = Moves.global.shake; Cam.PunchGain = Moves.react.punch; }
            if (Present != null) { Present.MaxFlash = Moves.react.flashMax; Present.FlashGain = Moves.react.flash;
                Present.AberrationGain = Moves.react.aberration; }
            if (Fx != null)
            {
                Fx.Text.PopScale = Moves.react.pops;
                Fx.SetBudget(Moves.global.budget);
                Fx2Apply(want2);
            }
        }

        /// <summary>Turn Effects 2 on IN A RUNNING ARENA: build the layer over the live classic pool,
        /// off: drop it for sure (GPU buffers, the text griffin, the slot picks) and back to the classic look for sure
        /// (its emitters follow FxKit.X2 on their own).</summary>
        private void Fx2Apply(bool on)
        {
            if (!on)
            {
                if (Fx.X2 != null)
                {
                    // Clear runs before Dispose, and the field is nulled last, so nothing reads a
                    // disposed layer through Fx.X2.
                    Fx2Kit.Clear(Fx.X2);                  // the variant wiring goes too (a leftover Cast would pay per cast)
                    Fx.X2.Dispose();
                    Fx.X2 = null;
                    UnityEngine.Debug.Log("[FX2] off: the v2 effects dropped (the classic look, v39.1)");
                }
            }
            else
            {
                var g = Moves.global;
                if (Fx.X2 == null)
                {
                    // The tier is read only when the layer is created; toggling the layer off and
                    // on again picks up a new vale_tier.
                    _fx2Tier = Fx2Tier();
                    Fx.X2 = new Fx2(Fx, Stage.World, g.budget2);
                    Fx.X2.FloorY = Stage.Home(0).y;   // the emitters default to the origin, not the ground
                    UnityEngine.Debug.Log(
                        $"[FX2] on: tier {_fx2Tier} (vale_tier), pool {Fx.X2.P.Capacity}, floor y {Fx.X2.FloorY.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");
                }
                else Fx.SetBudget2(g.budget2);
                var x = Fx.X2;
                Fx2Gains(x, g, _fx2Tier);
                x.Fighters = F;             // the channel coil follows its casters
            }
            if (Present != null)
            {
                // Both fields are set from the final state of X2 whether the layer was just turned
                // on or off.
                Present.Fx2On = Fx.X2 != null;   // off: the distort pass is not touched
                Present.Distort = Fx.X2 != null ? Fx.X2.D : null;
            }
        }

        /// <summary>Creator gains: the player dial times the tier's weight.
        /// The autotuner multiplies Density from Act() idle; the dial's 1 now maps to the tier's
        /// weight (mobile 0.5) — the player's slider still scales around it.</summary>
        internal static void Fx2Gains(Fx2 x, MoveTune.Glob g, int tier)
        {
            x.Tier = tier;
            x.Density = Fx2TierDensity(tier) * g.density;
            x.Glow = g.glow;
            x.Distortion = g.distort;
            x.Light = g.light;
            x.Ground = g.ground;
        }


        /// <summary>Effects 2 follows the tune's fx2 flag.</summary>
        private static bool Fx2Wanted(MoveTune m)
        {
            return m.global.fx2;    // GlobalDefaults().fx2 = false - Effects 2 OFF by default (the last 2D device), money HUD and the burn ramp are classic; 'true' is an explicit per-buddy opt-in
        }

        /// <summary>The device tier from vale_tier (low/mid/high). Decides the density multiplier,
        /// not the pool: the pool is sized by preset.</summary>
        internal static int Fx2Tier()
        {
            string m;
            // A failing PlayerPrefs read falls back to "auto", which maps to tier 0.
            try { m = PlayerPrefs.GetString("vale_tier", "auto"); }
            catch (Exception) { m = "auto"; }
            switch (m)
            {
                case "low": return 2;
                case "mid": return 1;
                // Any value other than "low" or "mid", "auto" included, counts as high.
                default: return 0;      // a purple bar established high = the phone stays high
            }
        }

        /// <summary>
        /// Tier 2 or above gives 0.5, tier 1 gives 0.75, and anything else gives 1. For example, a
        /// player density of 0.8 on mid becomes 0.6.
        /// </summary>
        internal static float Fx2TierDensity(int tier) => tier >= 2 ? 0.5f : tier == 1 ? 0.75f : 1f;

        /// <summary>The ramp lives in the painted atlas: when the elementColors changed, we paint the lump again.
        /// 3 ints straight from the sheet, no string keys in memory (the noise guard).</summary>
        internal static void Fx2Ramp(MoveTune m)
        {
            var n = m.elems.Length * 3;
            // The ramp is repainted only when the element count or any core/main/deep value
            // changed. For example, two elements give 6 cached ints, and a change in any one of
            // them forces a rebuild.
            var same = _rampPal != null && _rampPal.Length == n;
            for (var i = 0; same && i < m.elems.Length; i++)
                same = _rampPal[i * 3] == m.elems[i].core && _rampPal[i * 3 + 1] == m.elems[i].main
                       && _rampPal[i * 3 + 2] == m.elems[i].deep;
            if (same) return;
            // The array is reused when the length still fits. It is static, so the cache is shared
            // by every rig in the process.
            if (_rampPal == null || _rampPal.Length != n) _rampPal = new int[n];
            for (var i = 0; i < m.elems.Length; i++)
            {
                _rampPal[i * 3] = m.elems[i].core; _rampPal[i * 3 + 1] = m.elems[i].main; _rampPal[i * 3 + 2] = m.elems[i].deep;
            }
            // Runs only after the cache holds the new palette, so a repeated ApplyTune with the
            // same colours never reaches the rebuild.
            Fx2Atlas.RebuildRamp();         // +1 texture, +1 material per live burn pass
        }

        private void MakeFighters(Entity p, TraitTree pT, float pLife, Entity r, TraitTree rT, float rLife)
        {
            for (var i = 0; i < 2; i++)
            {
                // Rebuilding disposes the previous fighter on that side first, so SetFighters does
                // not leak the old views.
                if (F[i] != null) F[i].Dispose();
                var e = i == 0 ? p : r;
                var look = Look(e);                              // the look of the seed's species, memoized (it owns its materializer)
                var fighter = new FighterView(i, e.FormFactor, look != null ? look.Tree : (i == 0 ? pT : rT),
                                 look != null ? look.Detail.LifeF : (i == 0 ? pLife : rLife), _kit, _tune, Stage.World, _seed * 31 + i * 7, MaterialOf(e), e.SeedKey, e.Personality, look);
                fighter.Home = Stage.Home(i);
                fighter.FacingYaw = Stage.FacingYaw(i);
                fighter.Reach = Stage.Reach;
                fighter.Cam = MainCam;
                var stg = Stage;
                // The lambda captures the stage in a local rather than going through the rig.
                fighter.Ground = pos => stg.GroundY(pos);        // the buddy stands ON the terrain, not at the y=0 of its tile
                F[i] = fighter;
            }
            F[0].Opponent = F[1];
            F[1].Opponent = F[0];
            // Dir and Cam are null on the first call from Build, where they are wired afterwards;
            // on later calls they must be repointed at the new fighters.
            if (Dir != null)
            {
                Dir.F[0] = F[0];
                Dir.F[1] = F[1];
            }

            if (Cam != null)
            {
                Cam.P0 = F[0];
                Cam.P1 = F[1];
                FaceTheEye();                              // facing-to-the-eye joint BEFORE the first rept()
            }
        }

        /// <summary>The soul feeds the eye's aspect; the cast geometry, the settle and the framing follow it.
        /// Only reshaping (the distances are the fitted ones, the floor stays the fitted one); the camera motion lives in Reshape.</summary>
        public void SetAspect(float aspect)
        {
            // Zero or negative aspects are ignored, leaving the current framing.
            if (aspect <= 0f) return;
            Cam.Aspect = aspect;
            FaceTheEye();
            Cam.Reshape();                                   // swing + buddies' cast reshape + settle + sets that stay put
        }

        private void FaceTheEye()                                // facing-to-the-eye joint
        {
            for (var i = 0; i < 2; i++) F[i].FacingYaw = Cam.FacingFor(i);   // each faces the ORBIT's smooth stance (P0's yaw + 180)
        }

        /// <summary>Battle-screen opener: replace both fighters with the battle's own entities, drop the effects in flight.</summary>
        public void SetFighters(Entity p, TraitTree pT, float pLife, Entity r, TraitTree rT, float rLife)
        {
            MakeFighters(p, pT, pLife, r, rT, rLife);
            // Effects in flight belonged to the old fighters, so they are cleared after the
            // rebuild.
            Fx.Clear();
        }

        /// <summary>The body material of a buddy: the materiality the catalog already ranks (mammal/bird/reptile/
        /// insect/fish/arachnid/mollusk), else a derivation from the seed key (one route: Entity.Materiality -> SeedMap).
        /// Null when there is no body answer at all.</summary>
        public static string MaterialOf(Entity e)
        {
            if (e == null) return null;
            if (!string.IsNullOrEmpty(e.Materiality)) return e.Materiality;
            var key = e.SeedKey;
            if (string.IsNullOrEmpty(key)) return null;
            string m;
            
            // A cast re-derived this chain once per buddy per frame; the cache holds at most 64 entries.
            lock (_seedMat) if (_seedMat.TryGetValue(key, out m)) return m;
            // The slow derivation runs outside the lock, so two threads can derive the same key at
            // once. The later write wins, and both get the same kind of answer.
            try { var s = Entity.GenerateComplexEntity(key); m = s?.Materiality; }
            catch (Exception ex) { UnityEngine.Debug.LogError("[ARENA-SPECIES] the material of " + (key.Length > 8 ? key.Substring(0, 8) : key) + " failed (" + ex.Message + ")"); m = null; }
            // Once the cache holds 64 keys it is emptied completely rather than trimmed. A failed
            // derivation is stored as null, so a key that throws is not retried until the next
            // clear.
            lock (_seedMat) { if (_seedMat.Count >= 64) _seedMat.Clear(); _seedMat[key] = m; }
            return m;
        }

        // --- species cache (the soul's memo): Entity -> its materialized look. LookOf IS the cache.
        // Null LookOf / a throwing LookOf / a species the materializer cannot read -> the seed's trait tree, the seed's scale,
        // the asserted numbers (FighterLook.OfSeed) — the honest floor, one seam for the card honesty rule.

        /// Null/throwing per entity -> the seed's look, never a crash.
        private FighterLook Look(Entity e)
        {
            if (LookOf == null || e == null) return null;
            // A look missing its Tree or Detail is treated as no look, so callers can dereference
            // both without checks and fall back to the seed's trait tree and life.
            try { var l = LookOf(e); return l != null && l.Tree != null && l.Detail != null ? l : null; }
            catch (Exception ex) { UnityEngine.Debug.LogError("[ARENA-SPECIES] the look of " + (e.Name ?? "?") + " failed (" + ex.GetType().Name + ": " + ex.Message + ") -- its seed's look"); return null; }
        }

        /// <summary>A frame-swap's step: replace one fighter with a new entity (the next card of a stack).
        /// The effects in flight keep their captured timings (the series reads window NEW - old);
        /// the caller resets the series' window to the new cast's own times.</summary>
        public FighterView SwapFighter(int side, Entity e)
        {
            var sw = Stopwatch.StartNew();
            var old = F[side];
            var look = Look(e);                  // the species' cache: ONE trait read + ONE proportions answer + ONE parts binding per species (the seed's look at worst)
            var pT = look != null ? look.Tree : TraitsFor.Compute(e.SeedKey);
            var f = new FighterView(side, e.FormFactor,
                pT, look != null ? look.Detail.LifeF : LifeOf(e.SeedKey), _kit, _tune, Stage.World,
                _seed * 31 + side * 7 + (++_swaps) * 131, MaterialOf(e), e.SeedKey, e.Personality, look);
            f.Home = Stage.Home(side);
            f.Reach = Stage.Reach;
            f.Cam = MainCam;
            var stg = Stage;
            f.Ground = pos => stg.GroundY(pos);
            // The new fighter starts invisible, at Appear 0.
            f.Appear = 0f;
            // The old fighter is disposed only after its replacement is fully built, so if
            // construction throws, the old one is still in place.
            if (old != null) old.Dispose();
            F[side] = f;
            F[0].Opponent = F[1];
            F[1].Opponent = F[0];
            // Assumes Build finished, because Dir and Cam are dereferenced without a null check.
            Dir.F[side] = f;
            Cam.P0 = F[0];
            Cam.P1 = F[1];
            // FacingYaw is not set on the new fighter above; this call is what sets it, from the
            // camera orbit.
            FaceTheEye();
            UnityEngine.Debug.Log($"[ARENA] swap side {side} -> {e.Name ?? "?"} ({e.FormFactor}) built in {sw.ElapsedMilliseconds} ms");
            return f;
        }

        private int _swaps;

        /// <summary>Advance and present one frame.</summary>
        public void Frame(float real)
        {
            // Clamps real time to 50 ms, so a hitch (for example a 0.3 s stall) advances the
            // simulation by only 0.05 s.
            real = Mathf.Min(real, 0.05f);
            // The soul's eye, at the MEASURED surface — a card can paint into a 1:1 circle
            // while its Aspect label says 9:16 (and the other way round), and cards swap mid-match.
            var target = View.Target;
            if (target != null && target.height > 0)
            {
                var ar = (float)target.width / target.height;
                // A tolerance of 0.001 keeps float noise from triggering a reshape every frame; a
                // real surface change such as going from 9:16 to 1:1 still gets through.
                if (Mathf.Abs(ar - Cam.Aspect) > 0.001f)
                {
                    Cam.Aspect = ar;
                    FaceTheEye();
                    Cam.Reshape();
                }
            }
            _t += real;
            Dir.Tick(real);
            // Fighters and everything after them run on the director's arena dt, which can differ
            // from real time. Only Dir.Tick, Fx, the camera and the present also see real time.
            var dt = Dir.LastArenaDt;
            // Fighters must update before the status tick and before their feet are sampled for
            // the stage, so the stage sees this frame's positions.
            for (var i = 0; i < 2; i++) F[i].Update(dt, real);
            Dir.StatusTick(dt);
            for (var i = 0; i < 2; i++)
            {
                var pos = F[i].FeetWorld;
                _pos[i] = new Vector4(pos.x, pos.y, pos.z, 1.1f);
            }
            // The 2 is the count of entries in _pos that the stage reads.
            Stage.Tick(dt, _t, MainCam, _pos, 2);
            Fx.Tick(dt, real);
            Stage.Vale.ApplyBuddyLights();
            Stage.StageLights();
            Fx.L.Apply(dt);
            // The camera ticks after everything it frames has moved; the present comes last.
            Cam.Tick(real);
            Present.Advance(real);
        }

        readonly Vector4[] _pos = new Vector4[2];
        public void Dispose()
        {
            // Fighters are disposed before the effects and the stage they were built into. The
            // root goes last, since killing it also takes the camera.
            for (var i = 0; i < 2; i++)
                if (F[i] != null) F[i].Dispose();
            if (Fx != null) Fx.Dispose();
            if (Stage != null) Stage.Dispose();
            ArenaUtil.Kill(Present);
            ArenaUtil.Kill(View);
            if (Root != null) ArenaUtil.Kill(Root.gameObject);   // kills campfire, target ring, party scenery, camera
        }
    }
}

/*
 * Builds the arena's combat visuals. Charge, Impact, Ground and Linger map an element string
 * through Fx2Atlas.ElementIndex to one of eight element routines, and each routine combines
 * particle specs, shapes, distortion and lights on the Fx2 kit passed in. Queued work lives in
 * fixed static arrays shared by every kit: delayed callbacks, per-fighter jobs, recently placed
 * lights and ring proxies, with each entry remembering its owning kit. Hosts must call Tick once a
 * frame for each kit so delays fire and jobs emit, and Clear drops a kit's queued work. Deferred
 * work runs under the FxScale values that were current when it was queued.
 */
using System;
using UnityEngine;
using Buddies.Arena.Fighters;

namespace Buddies.Arena.Fx
{
    /// <summary>
    /// Arena effect kit: one call per combat moment, with the element's look chosen inside
    /// the call. Queued beats, hand streams and merged lights are ticked per kit.
    /// </summary>
    public static class Fx2Kit
    {
        //  Queued work. Every queued item carries the kit it was queued on.

        private struct Delay { public Fx2 X; public float T, Sz, Ct, Lf; public Action A; public int Seen; }
        /// <summary>
        /// PROXIES bounds the reusable ring proxies used by ShockV2, and DELAYS bounds the pending
        /// After callbacks. When all DELAYS slots are busy, After runs the action at once instead
        /// of queuing it, so the cap changes timing, not whether the effect appears.
        /// </summary>
        private const int PROXIES = 32, DELAYS = 48;
        /// <summary>
        /// STALE counts Tick calls, not seconds. _serial rises on every Tick of any kit. A delay or
        /// job whose own kit has not ticked it for more than 900 of those calls is wiped the next
        /// time another kit's Tick passes over it. With two kits each ticking once a frame, that is
        /// roughly 450 frames.
        /// </summary>
        private const int STALE = 900;
        /// <summary>
        /// A slot is free when its action A is null. After takes the first free slot, and Tick
        /// clears a slot before running its action, so a callback can queue follow-up work straight
        /// away.
        /// </summary>
        private static readonly Delay[] _delay = new Delay[DELAYS];
        /// <summary>
        /// Proxy carriers are created lazily, one per slot, and then kept for reuse. ClearProxies
        /// only marks them dead and unhooks them; it never nulls this array.
        /// </summary>
        private static readonly FxShape[] _px = new FxShape[PROXIES];

        //  Proxies carry the legacy FxShape control state (OnTick, Follow, FollowOffset,
        //  Track) while the visible shape is the backing Fx2Shape ring.
        private static readonly Fx2Shape[] _pxRing = new Fx2Shape[PROXIES];
        /// <summary>
        /// Records whether the ring in the same slot was spawned ground-flat. Bridge copies the
        /// proxy's Up vector onto the ring only when this is true.
        /// </summary>
        private static readonly bool[] _pxFlat = new bool[PROXIES];
        /// <summary>
        /// One cached bridge delegate per slot, made together with its carrier. Proxy treats a slot
        /// as busy only while its ring is alive and that ring's OnTick is still this exact
        /// delegate, so replacing a ring's OnTick frees the slot.
        /// </summary>
        private static readonly Action<Fx2Shape, float>[] _pxHook = new Action<Fx2Shape, float>[PROXIES];

        /// <summary>
        /// An ongoing per-fighter effect advanced by Tick. Crawl and paw jobs emit arcs at Rate per
        /// second until Left runs out. A lens job only keeps a distortion key pinned to the
        /// fighter's hand and kills it when the job ends.
        /// </summary>
        private struct Job
        {
            /// <summary>
            /// X is the kit that queued the job; Tick on any other kit skips it, apart from stale
            /// cleanup.
            /// </summary>
            public Fx2 X; public Fighters.FighterView F;
            /// <summary>
            /// Kind 0 marks an empty slot; NewJob and Tick both rely on that.
            /// </summary>
            public byte Kind;            // 1 crawl, 2 paw, 3 lens
            public bool Near; public Color Col;
            /// <summary>
            /// Left is seconds remaining, Rate is emissions per second, and Acc carries the
            /// fractional part of due emissions between frames. Sz, Ct and Lf are the FxScale
            /// values captured at creation and pushed while the job emits. Width is the arc width.
            /// </summary>
            public float Left, Rate, Acc, Sz, Ct, Lf, Width;
            /// <summary>
            /// Id is the distortion key for lens jobs and -1 for the others. Seen is the _serial of
            /// the last Tick by the owning kit.
            /// </summary>
            public int Id, Seen;
        }
        /// <summary>
        /// When all twelve slots are busy, NewJob evicts the job with the least time left, so a new
        /// effect always gets a slot.
        /// </summary>
        private const int JOBS = 12;
        /// <summary>
        /// These start at 1 because 0 in Kind means the slot is free.
        /// </summary>
        private const byte J_CRAWL = 1, J_PAW = 2, J_LENS = 3;
        /// <summary>
        /// Shared by every kit. Slots are matched to their kit by X, and to their fighter by F in
        /// StopJobs.
        /// </summary>
        private static readonly Job[] _job = new Job[JOBS];

        private struct Lit { public Fx2 X; public int Id; public float T, I, R; public Vector3 At; }
        /// <summary>
        /// A ring of the last eight lights across all kits.
        /// </summary>
        private const int RECENT = 8;
        /// <summary>
        /// Entries are never removed when their light ends; LightAt checks liveness through
        /// x.L.Alive before folding into one.
        /// </summary>
        private static readonly Lit[] _lit = new Lit[RECENT];
        /// <summary>
        /// Next slot to overwrite, so the oldest recorded light is replaced first.
        /// </summary>
        private static int _litNext;

        /// <summary>
        /// These indices are shared by Fx2Atlas.ElementIndex results, by RampOf return values and
        /// by the Ramp field set in Tint, so one number picks both the element routine and the
        /// colour ramp.
        /// </summary>
        public const int THERMAL = 0, VOLT = 1, CRYO = 2, CORROSIVE = 3, VOID = 4, PLASMA = 5, KINETIC = 6, NEUTRAL = 7;

        /// <summary>
        /// Incremented once per Tick call on any kit and compared against each entry's Seen to age
        /// out work whose kit stopped ticking.
        /// </summary>
        private static int _serial;
        /// <summary>
        /// Sum of the clamped dt over every Tick call on every kit. LightAt uses it for its 0.03
        /// fold window.
        /// </summary>
        private static float _clock;

        //  Entry points: one per moment, dispatched on the element.

        public static void Charge(Fx2 x, FighterView a, string element, Pal p, float k)
        {
            // Every charge routine reads hand, head or feet positions from the fighter, so a
            // missing fighter or Fig ends the call before dispatch.
            if (x == null || a == null || a.Fig == null) return;
            // The index comes from the element string. Any value other than the seven named cases,
            // NEUTRAL included, falls to the neutral look.
            switch (Fx2Atlas.ElementIndex(element))
            {
                case THERMAL: ChargeThermal(x, a, p, k); break;
                case VOLT: ChargeVolt(x, a, p, k); break;
                case CRYO: ChargeCryo(x, a, p, k); break;
                case CORROSIVE: ChargeCorrosive(x, a, p, k); break;
                case VOID: ChargeVoid(x, a, p, k); break;
                case PLASMA: ChargePlasma(x, a, p, k); break;
                case KINETIC: ChargeKinetic(x, a, p, k); break;
                default: ChargeNeutral(x, a, p, k); break;
            }
        }

        /// <summary>Pulse and packet landing, facing and floor.</summary>
        public static void Impact(Fx2 x, Vector3 at, string element, Pal p, float k, Vector3 away, FighterView d = null)
        {
            if (x == null) return;
            // A missing defender is fine here. A near-zero away direction becomes straight up;
            // otherwise it is normalised, so every impact routine receives a unit vector.
            if (away.sqrMagnitude < 1e-6f) away = Vector3.up; else away.Normalize();
            switch (Fx2Atlas.ElementIndex(element))
            {
                case THERMAL: ImpactThermal(x, at, p, k, away, d); break;
                case VOLT: ImpactVolt(x, at, p, k, away, d); break;
                case CRYO: ImpactCryo(x, at, p, k, away, d); break;
                case CORROSIVE: ImpactCorrosive(x, at, p, k, away, d); break;
                case VOID: ImpactVoid(x, at, p, k, away, d); break;
                case PLASMA: ImpactPlasma(x, at, p, k, away, d); break;
                case KINETIC: ImpactKinetic(x, at, p, k, away, d); break;
                default: ImpactNeutral(x, at, p, k, away, d); break;
            }
        }

        /// <summary>A landing pillar at the target's feet; k scales its strength.</summary>
        public static void Ground(Fx2 x, Vector3 feet, string element, Pal p, float k)
        {
            // No fighter is needed for a ground pillar; the routines work from the feet position
            // alone.
            if (x == null) return;
            switch (Fx2Atlas.ElementIndex(element))
            {
                case THERMAL: GroundThermal(x, feet, p, k); break;
                case VOLT: GroundVolt(x, feet, p, k); break;
                case CRYO: GroundCryo(x, feet, p, k); break;
                case CORROSIVE: GroundCorrosive(x, feet, p, k); break;
                case VOID: GroundVoid(x, feet, p, k); break;
                case PLASMA: GroundPlasma(x, feet, p, k); break;
                case KINETIC: GroundKinetic(x, feet, p, k); break;
                default: GroundNeutral(x, feet, p, k); break;
            }
        }

        /// <summary>What a ground effect leaves behind when a Buddy stands still in it.</summary>
        public static void Linger(Fx2 x, Vector3 at, string element, Pal p, float k)
        {
            // Linger beds take only a point and strength, so the host can call this repeatedly
            // while a Buddy stands in the effect.
            if (x == null) return;
            switch (Fx2Atlas.ElementIndex(element))
            {
                case THERMAL: LingerThermal(x, at, p, k); break;
                case VOLT: LingerVolt(x, at, p, k); break;
                case CRYO: LingerCryo(x, at, p, k); break;
                case CORROSIVE: LingerCorrosive(x, at, p, k); break;
                case VOID: LingerVoid(x, at, p, k); break;
                case PLASMA: LingerPlasma(x, at, p, k); break;
                case KINETIC: LingerKinetic(x, at, p, k); break;
                default: LingerNeutral(x, at, p, k); break;
            }
        }

        /// <summary>Re-anchor a shape to the attacker's hand every tick, plus a fixed offset.</summary>
        public static Fx2Shape OnPaw(Fx2Shape s, FighterView a, bool near, Vector3 off = default)
        {
            // Returns the shape unchanged when it is null or already dead, or when there is no
            // fighter, so callers can pass a creation result straight in.
            if (s == null || !s.Alive || a == null) return s;
            // Replaces any OnTick already on the shape. When the fighter's Fig becomes null, the
            // shape keeps its last position instead of dying. With off = up × 0.12, the fire band
            // rides 0.12 above the near hand every tick.
            s.OnTick = (sh, k) => { if (a.Fig != null) sh.Pos = a.HandWorld(near) + off; };
            return s;
        }

        //  Charge

        public static void ChargeThermal(Fx2 x, FighterView a, Pal p, float k)
        {
            // Every charge anchors on the near hand, which is the argument true to HandWorld.
            Vector3 hand = a.HandWorld(true);
            // e grows with the square root of k, so doubling the charge strength scales sizes by
            // about 1.41. For example, k = 1 gives e = 1 and k = 0.25 gives 0.5.
            float e = Sq(k);
            // A negative ramp means the palette is not one of the arena presets. Tint and the Col
            // override below then fall back to the palette's own colours.
            int ramp = RampOf(p);
            // Intensity is 0.6 × e capped at 1.1, so it reaches the cap at e ≈ 1.83 (k ≈ 3.4).
            // a.Motion is passed as the follow transform.
            LightAt(x, hand, Mix(p.Main, p.Core, 0.3f), Mathf.Min(1.1f, 0.6f * e), 1.3f, 0.5f, 0.3f, a.Motion);
            Fx2Shape band = x.M.Billboard(hand, Flip.Fire, 0.5f * e, 0.45f, FxBlend.Add, ramp);
            // Preset palettes colour the billboard through its ramp; custom palettes get the
            // opaque main colour instead.
            if (ramp < 0) band.Col = Op(p.Main);
            OnPaw(band, a, true, Vector3.up * 0.12f);

            P2Spec f = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, ramp, 0.15f * e, 0.26f * e, 0.38f, 0.6f);
            Tint(ref f, p, ramp, 0.5f); f.Gravity = -3f; f.Drag = 2f; f.Erode1 = 0.6f; f.Edge = 0.5f; f.Fps = 18f; f.Hot = 0.25f;
            // Cnt keeps at least one particle, so even k = 0.1 emits one flame, since Cnt(0.7) =
            // 1.
            x.P.Burst(hand, Cnt(7 * k), f, Vector3.up, 0.7f, 0.08f);

            P2Spec wisp = P2Spec.Make(Spr2.Ember, FxBlend.Add, Color.white, Color.white, 0.07f, 0.03f, 0.45f, 1.2f);
            Tint(ref wisp, p, ramp, 1f); wisp.Hot = 0.9f; wisp.Flicker = 0.5f;
            // The target is a.Motion plus the hand's offset from it, the same pattern the other
            // charge routines use for their gathering motes.
            x.P.Homing(hand, Cnt(8 * k), wisp, a.Motion, hand - a.Motion.position, 10f, 0.7f);
            x.D.Haze(hand + Vector3.up * 0.2f, 0.7f * e, 0.012f, 0.5f, 1.4f);
        }

        public static void ChargeVolt(Fx2 x, FighterView a, Pal p, float k)
        {
            Vector3 hand = a.HandWorld(true);
            float e = Sq(k);
            // c is the main colour moved 20% toward white. The paw job draws its arcs in this
            // colour.
            Color c = Mix(p.Main, Color.white, 0.2f);
            LightAt(x, hand, Mix(p.Main, Color.white, 0.4f), Mathf.Min(1.1f, 0.6f * e), 1.3f, 0.45f, 0.8f, a.Motion);
            ArcsV2(x, hand, p, Cnt(2 * k), 0.45f, 0.14f, 0.045f);
            // A paw job lasting 0.4 seconds times FxScale.Life, emitting 14 × min(1.6, e) arcs per
            // second. At k = 1 that is 14 per second; from k = 2.56 upward it is capped at 22.4.
            // Tick draws them with PawOne.
            NewJob(x, J_PAW, a, true, c, 0.4f * FxScale.Life, 14f * Mathf.Min(1.6f, e), 0.04f);

            // Gathering charge: held, sparking, faintly glowing puffs, not flying storm cells.
            P2Spec bolt = P2Spec.Make(Spr2.PxSquare, FxBlend.Add, Op(p.Core), Al(p.Main, 0f), 0.06f, 0.03f, 0.22f, 0.8f);
            bolt.Flicker = 0.8f; bolt.Hot = 0.6f; bolt.Drag = 3f;
            // These particles leave with speed 0.8 and drag 3, so they stay close to the hand.
            x.P.Burst(hand, Cnt(6 * k), bolt, Vector3.up, 2f, 0.25f);
            // Fast spark ticks flicking off the hand.
            P2Spec spk = P2Spec.Make(Spr2.Spark, FxBlend.Add, Color.white, Al(p.Main, 0.7f), 0.07f, 0.025f, 0.25f, 3f);
            spk.Stretch = 0.045f; spk.Hot = 0.9f; spk.Drag = 2f; spk.Gravity = 5f;
            // Gravity 5 pulls the fast ticks back down after they leave the hand.
            x.P.Burst(hand, Cnt(5 * k), spk, Vector3.up, 2f, 0f);
        }

        public static void ChargeCryo(Fx2 x, FighterView a, Pal p, float k)
        {
            Vector3 hand = a.HandWorld(true);
            float e = Sq(k);
            LightAt(x, hand, Mix(p.Main, p.Core, 0.4f), Mathf.Min(1f, 0.5f * e), 1.2f, 0.45f, 0f, a.Motion);
            // Normal blending with alpha fading from 0.3 to 0 gives soft fog instead of additive
            // glow.
            P2Spec fog = P2Spec.Make(Spr2.Mist, FxBlend.Normal, Al(Mix(p.Core, Color.white, 0.3f), 0.3f), Al(p.Core, 0f),
                0.18f, 0.42f, 0.55f, 0.35f);
            fog.Swirl = 3.5f; fog.Drag = 2f; fog.FadeIn = 0.15f; fog.Soft = 0.05f;
            x.P.Burst(hand, Cnt(4 * k), fog, Vector3.up, 2f, 0.12f);

            // A crystal forming at the hand, angled at the foe so it is not a disc.
            Vector3 aim = a.Opponent != null ? a.Opponent.ChestWorld - hand : a.Forward;
            // Adding 0.6 of up before normalising tilts the crystal upward. For a level aim that
            // is about 31 degrees above horizontal.
            Fx2Shape xtal = x.M.Crystal(hand, (aim.normalized + Vector3.up * 0.6f).normalized,
                Al(Mix(p.Main, p.Core, 0.4f), 0.85f), Op(p.Core), 0.09f * e, 0.26f * e, 0.45f, 4);
            // The crystal is re-anchored to the near hand each tick with no offset.
            OnPaw(xtal, a, true, Vector3.zero);
            P2Spec glint = P2Spec.Make(Spr2.SnowA, FxBlend.Add, Op(p.Core), Al(p.Main, 0f), 0.09f, 0.05f, 0.5f, 1f);
            glint.Spin = 120f;
            x.P.Homing(hand, Cnt(8 * k), glint, a.Motion, hand - a.Motion.position, 9f, 0.8f);
            // Breath: a cold puff at the face.
            P2Spec breath = P2Spec.Make(Spr2.Breath, FxBlend.Normal, Al(Color.white, 0.32f), Al(Color.white, 0f),
                0.16f, 0.5f, 0.8f, 0f);
            breath.Drag = 2f; breath.Gravity = -0.2f; breath.FadeIn = 0.1f;
            Vector3 face = a.Forward;
            // The puff starts 0.3 ahead of the head and 0.12 below it, and moves forward at 0.45.
            x.P.Emit(a.HeadWorld + face * 0.3f - Vector3.up * 0.12f, face * 0.45f, breath);
        }

        public static void ChargeCorrosive(Fx2 x, FighterView a, Pal p, float k)
        {
            Vector3 hand = a.HandWorld(true);
            float e = Sq(k);
            int ramp = RampOf(p);
            // The light uses a lower cap (1.0) and factor (0.45) than thermal and volt.
            LightAt(x, hand, Op(p.Main), Mathf.Min(1f, 0.45f * e), 1.1f, 0.45f, 0.05f, a.Motion);
            // The globe is created and handed straight to OnPaw, so it tracks the near hand.
            OnPaw(x.M.Globe(hand, 0.13f * e, Op(p.Main), Op(p.Core), 0.45f, GlobeStyle.Orb, ramp), a, true, Vector3.zero);
            P2Spec bub = P2Spec.Make(Spr2.Bubble, FxBlend.Add, Color.white, Color.white, 0.06f, 0.13f, 0.6f, 0.5f);
            Tint(ref bub, p, ramp, 0.5f); bub.Gravity = -1.2f; bub.Drag = 1.5f; bub.Swirl = 1.2f; bub.Hot = 0.2f;
            x.P.Burst(hand, Cnt(6 * k), bub, Vector3.up, 2f, 0.15f);
            // Drool from the hand — acid that has not landed yet.
            AcidDrips(x, hand, p, ramp, Cnt(3 * k), 0f, 0.07f);
        }

        public static void ChargeVoid(Fx2 x, FighterView a, Pal p, float k)
        {
            Vector3 hand = a.HandWorld(true);
            float e = Sq(k);
            LightAt(x, hand, Op(p.Main), Mathf.Min(1f, 0.45f * e), 1.2f, 0.45f, 0.15f, a.Motion);
            P2Spec wisp = P2Spec.Make(Spr2.VoidWisp, FxBlend.Glow, Op(p.Main), Al(p.Deep, 0f), 0.16f, 0.05f, 0.5f, 2.2f);
            wisp.Hot = 0.2f;
            x.P.Homing(hand, Cnt(10 * k), wisp, a.Motion, hand - a.Motion.position, 12f, 0.75f);
            // A negative key means no lens was made; in that case no lens job is started.
            int key = x.D.Lens(hand, 0.3f * e, 0.025f, 0.45f);
            // The lens job moves this distortion to the near hand every Tick. It kills the lens
            // after 0.45 × FxScale.Life seconds, or sooner if the fighter loses Fig or Motion.
            if (key >= 0) NewJob(x, J_LENS, a, true, Color.white, 0.45f * FxScale.Life, 0f, 0f, key);
            // The Void globe style is always drawn with ramp -1, whatever the palette.
            OnPaw(x.M.Globe(hand, 0.12f * e, Op(p.Main), Op(p.Deep), 0.45f, GlobeStyle.Void, -1), a, true, Vector3.zero);
        }

        public static void ChargePlasma(Fx2 x, FighterView a, Pal p, float k)
        {
            Vector3 hand = a.HandWorld(true);
            float e = Sq(k);
            int ramp = RampOf(p);
            LightAt(x, hand, Op(p.Main), Mathf.Min(1.1f, 0.55f * e), 1.3f, 0.45f, 0.15f, a.Motion);
            OnPaw(x.M.Globe(hand, 0.16f * e, Op(p.Main), Op(p.Core), 0.45f, GlobeStyle.Orb, ramp), a, true, Vector3.zero);
            // The sigil goes at the feet and is not passed to OnPaw, so it stays where the charge
            // began.
            x.M.Sigil(a.FeetWorld, Spr2.SigilHex, Op(p.Main), 0.9f * e, 0.6f, true);
            ArcsV2(x, hand, p, Cnt(2 * k), 0.4f, 0.12f, 0.04f);
            P2Spec hex = P2Spec.Make(Spr2.Hex, FxBlend.Add, Op(p.Core), Al(p.Main, 0f), 0.12f, 0.05f, 0.4f, 1.5f);
            hex.Spin = 200f; hex.Hot = 0.4f;
            x.P.Homing(hand, Cnt(6 * k), hex, a.Motion, hand - a.Motion.position, 10f, 0.6f);
        }

        public static void ChargeKinetic(Fx2 x, FighterView a, Pal p, float k)
        {
            // Kinetic gathers at the feet instead of the hand. The dust colour is fixed and
            // ignores the palette.
            Vector3 at = a.FeetWorld;
            float e = Sq(k);
            Color dust = new Color(0.85f, 0.8f, 0.72f);
            P2Spec grit = P2Spec.Make(Spr2.Dust, FxBlend.Normal, Al(dust, 0.5f), Al(dust, 0f), 0.25f, 0.7f, 0.7f, 1.6f);
            grit.Swirl = 2.5f; grit.Drag = 2.5f; grit.Up = 0.5f; grit.Gravity = -0.3f;
            x.P.RingBurst(at + Vector3.up * 0.1f, Cnt(7 * k), grit, Vector3.up, 0.35f);
            Fx2Shape grow = x.M.Ring(at + Vector3.up * 0.05f, Vector3.up, Op(p.Main), Color.white,
                1.2f * e, 0.25f, 0.3f, 0.1f);
            // InQuad growth starts slow and speeds up toward the end.
            grow.GrowEase = Grow.InQuad; grow.A0 = 0.8f;
            x.D.Lens(at + Vector3.up * 0.3f, 0.5f * e, 0.01f, 0.3f);
            // Pebbles kicked up around the feet.
            P2Spec pebble = P2Spec.Make(Spr2.Pebble, FxBlend.Normal, new Color(0.55f, 0.5f, 0.45f), new Color(0.55f, 0.5f, 0.45f), 0.08f, 0.07f, 0.8f, 0.3f);
            // Pebbles settle on reaching the floor instead of bouncing or dying.
            pebble.Up = 2.2f; pebble.Gravity = 4.5f; pebble.Spin = 200f; pebble.Floor = FloorHit.Settle;
            x.P.RingBurst(at + Vector3.up * 0.05f, Cnt(5 * k), pebble, Vector3.up, 0.4f);
        }

        /// <summary>A come-on in the element's own colour, over the casting hand.</summary>
        public static void ChargeNeutral(Fx2 x, FighterView a, Pal p, float k)
        {
            Vector3 hand = a.HandWorld(true);
            float e = Sq(k);
            int ramp = RampOf(p);
            LightAt(x, hand, Op(p.Main), Mathf.Min(1f, 0.45f * e), 1.1f, 0.42f, 0.1f, a.Motion);
            OnPaw(x.M.Globe(hand, 0.13f * e, Op(p.Main), Op(p.Core), 0.42f, GlobeStyle.Orb, ramp), a, true, Vector3.zero);
            P2Spec glyph = P2Spec.Make(Spr2.Code0, FxBlend.Add, Op(p.Core), Al(p.Main, 0f), 0.12f, 0.08f, 0.4f, 1.4f);
            glyph.Flicker = 0.3f; glyph.Hot = 0.3f;
            x.P.Homing(hand, Cnt(4 * k), glyph, a.Motion, hand - a.Motion.position, 10f, 0.6f);
            // The same spec is reused with only the sprite changed, so the glyphs come in two
            // equal halves of Code0 and Code1.
            glyph.Sprite = Spr2.Code1;
            x.P.Homing(hand, Cnt(4 * k), glyph, a.Motion, hand - a.Motion.position, 10f, 0.6f);
        }

        //  Impact

        public static void ImpactThermal(Fx2 x, Vector3 at, Pal p, float k, Vector3 away, FighterView d)
        {
            int ramp = RampOf(p);
            // The base fire burst always plays at size 1; hit strength enters only through k.
            FireBurst(x, at, p, ramp, 1f, k);
            // Strong hits add an explosion; lighter ones a single explosion billboard.
            if (k >= 1.4f)
            {
                // Hits with k ≥ 1.4 get a full explosion at size 0.6 and strength k × 0.6, placed
                // 0.15 along away. For example, k = 2 gives strength 1.2.
                Explosion(x, at + away * 0.15f, p, ramp, 0.6f, k * 0.6f);
            }
            else
            {
                // Lighter hits get one billboard of size 0.85 × Sq(k): 0.85 at k = 1 and about 0.6
                // at k = 0.5.
                Fx2Shape disc = x.M.Billboard(at + away * 0.1f, Flip.Explosion, 0.85f * Sq(k), 0.6f, FxBlend.Add, ramp);
                if (ramp < 0) disc.Col = Op(p.Main);
            }
        }

        public static void ImpactVolt(Fx2 x, Vector3 at, Pal p, float k, Vector3 away, FighterView d)
        {
            float e = Sq(k);
            // Intensity is capped at 1.8 but the radius keeps growing with e. At e = 1 the light
            // is 1.2 strong with a 2.2 radius.
            LightAt(x, at, Mix(p.Main, Color.white, 0.5f), Mathf.Min(1.8f, 1.2f * e), 2.2f * e, 0.3f, 0.85f);
            // Sparks fly along away with a 0.3 upward bias; the sum is passed as is, without
            // normalising.
            SparkShower(x, at, p.Core, p.Main, Cnt(26 * k), 7.5f, away + Vector3.up * 0.3f, 1.7f);
            P2Spec jolt = P2Spec.Make(Spr2.Spark, FxBlend.Add, Color.white, Al(p.Main, 0.6f), 0.06f, 0.02f, 0.3f, 5f);
            jolt.Stretch = 0.04f; jolt.Hot = 1f; jolt.Drag = 2.5f; jolt.Gravity = 4f; jolt.SpeedJit = 0.6f;
            x.P.Burst(at, Cnt(12 * k), jolt, Vector3.up, 2f, 0f);
            Glint(x, at, Mix(p.Core, Color.white, 0.3f), 0.95f * e);
            // A ring, not a filled disc; the refraction ring keeps the push.
            x.M.Ring(at, Vector3.zero, Op(p.Main), Color.white, 0.15f, 1f * e, 0.24f, 0.1f);
            x.D.Ring(at, 0.1f, 1.3f * e, 0.022f, 0.26f, false);
            // When a defender is given, arcs crawl over it for 0.6 seconds on hits with k > 1.2
            // and 0.45 seconds otherwise, at 18 per second.
            if (d != null) CrawlArcs(x, d, Mix(p.Main, Color.white, 0.25f), k > 1.2f ? 0.6f : 0.45f, 18f);
            // Cracks on the floor under the hit, then a beat later arcs run across them.
            Vector3 g = d != null ? d.FeetWorld : FloorAt(x, at);
            // The follow-up arcs are queued only when the decal was placed. A kit without ground,
            // or a point more than 2.6 above the floor, leaves no arcs.
            if (FloorMark(x, g, DecalKind.Cracks, new Color(0.1f, 0.1f, 0.12f, 0.85f),
                Mix(p.Main, Color.white, 0.55f), 0.5f * e, 2.2f, 0.12f, 1.3f) != null)
            {
                // The floor point and palette are copied into locals for the delegate, which runs
                // from Tick 0.1 seconds later.
                Vector3 gg = FloorAt(x, g) + Vector3.up * 0.06f; Pal pp = p;
                After(x, 0.1f, delegate { FloorArcs(x, gg, pp, 2, 0.6f, 0.2f); });
            }
        }

        public static void ImpactCryo(Fx2 x, Vector3 at, Pal p, float k, Vector3 away, FighterView d)
        {
            float e = Sq(k);
            // Heavy hits (k > 1.2) ask for 6 shard shapes and others for 4, before ShapeCount
            // scaling.
            IceShatter(x, at, p, k > 1.2f ? 6 : 4, 5.5f, k);
            // Strong hits: a big spire behind the defender.
            if (k >= 1.3f && d != null)
            {
                // The spire goes behind the defender as seen from the camera. Its distance is at
                // least 0.7 and grows with the defender's half-width: a half-width of 1 gives
                // 0.95.
                x.M.Crystal(Behind(x, d.FeetWorld, Mathf.Max(0.7f, d.HalfWidth * 0.95f)), Vector3.up,
                    Al(Mix(p.Main, p.Core, 0.35f), 0.7f), Op(p.Core), 0.42f * e, 0.95f * e, 1.4f, 5);
            }
        }

        public static void ImpactCorrosive(Fx2 x, Vector3 at, Pal p, float k, Vector3 away, FighterView d)
        {
            // The splash's goo count is Cnt(16k): 16 at k = 1.
            AcidSplash(x, at, p, Cnt(16 * k), k);
        }

        public static void ImpactVoid(Fx2 x, Vector3 at, Pal p, float k, Vector3 away, FighterView d)
        {
            // The pulse radius grows with √k: 0.85 at k = 1.
            VoidPulse(x, at, p, 0.85f * Sq(k), k);
            // Field motes need the defender's transform as a target, so they are skipped when
            // Motion is missing.
            if (d != null && d.Motion != null)
            {
                P2Spec field = P2Spec.Make(Spr2.Dot, FxBlend.Glow, Op(p.Main), Al(p.Deep, 0f), 0.14f, 0.03f, 0.45f, 3f);
                field.Hot = 0.3f;
                // Motes home on the defender at 45% of standing height.
                x.P.Homing(at, Cnt(10 * k), field, d.Motion, Vector3.up * (d.StandHeight * 0.45f), 18f, 1.1f);
            }
        }

        public static void ImpactPlasma(Fx2 x, Vector3 at, Pal p, float k, Vector3 away, FighterView d)
        {
            // Plasma impacts ignore away and the defender; everything is centred on the hit point.
            PlasmaBurst(x, at, p, k);
        }

        public static void ImpactKinetic(Fx2 x, Vector3 at, Pal p, float k, Vector3 away, FighterView d)
        {
            // The floor point is the defender's feet when there is one, otherwise the floor under
            // the hit.
            KineticImpact(x, at, d != null ? d.FeetWorld : FloorAt(x, at), k);
            // Hot chips flicking toward the viewer.
            P2Spec ric = P2Spec.Make(Spr2.Spark, FxBlend.Add, Color.white, Al(p.Core, 0.6f), 0.13f, 0.06f, 0.18f, 7f);
            ric.Stretch = 0.06f; ric.Drag = 1.5f; ric.SpeedJit = 0.3f; ric.Hot = 0.6f;
            // ToEye aims the chips toward the camera.
            x.P.Burst(at, Cnt(10 * k), ric, ToEye(x, at), 2f, 0f);
        }

        public static void ImpactNeutral(Fx2 x, Vector3 at, Pal p, float k, Vector3 away, FighterView d)
        {
            float e = Sq(k);
            LightAt(x, at, Op(p.Main), Mathf.Min(1.2f, 0.7f * e), 1.6f * e, 0.32f, 0.2f);
            // Sparks go along away with no upward bias, unlike the volt shower.
            SparkShower(x, at, p.Core, p.Main, Cnt(16 * k), 5.5f, away, 1.5f);
            CodeBurst(x, at, p, Cnt(10 * k), 3.5f);
            P2Spec motes = P2Spec.Make(Spr2.PxSquare, FxBlend.Add, Op(p.Core), Al(p.Main, 0f), 0.09f, 0.04f, 0.5f, 2.5f);
            motes.Drag = 3f; motes.Flicker = 0.5f; motes.Hot = 0.35f;
            // Motes leave along away as well.
            x.P.Burst(at, Cnt(8 * k), motes, away, 1.6f, 0.05f);
            // Bracket splits fanning toward the viewer, not flat glyphs.
            P2Spec split = P2Spec.Make(Spr2.Bracket, FxBlend.Add, Op(p.Core), Al(p.Main, 0f), 0.2f, 0.28f, 0.4f, 1.8f);
            split.Drag = 3.5f; split.Hot = 0.3f; split.Flicker = 0.2f;
            // The ring axis points at the camera, so the bracket fan faces the viewer.
            x.P.RingBurst(at, Cnt(4 * k), split, ToEye(x, at), 0.1f);
            x.M.Sigil(at, Spr2.HexFill, Op(p.Main), 0.8f * e, 0.35f, false);
            x.M.Ring(at, Vector3.zero, Op(p.Main), Color.white, 0.15f, 1f * e, 0.25f, 0.1f);
        }

        //  Ground pillar

        public static void GroundThermal(Fx2 x, Vector3 feet, Pal p, float k)
        {
            float e = Sq(k);
            int ramp = RampOf(p);
            // The light sits one unit above the feet. Intensity is capped at 1.8 while the radius
            // keeps growing as 2.8 × e.
            LightAt(x, feet + Vector3.up, Mix(p.Main, p.Core, 0.35f), Mathf.Min(1.8f, 1.3f * e), 2.8f * e, 0.9f, 0.3f);
            x.M.Column(feet, 0.5f * e, 2.4f * e, Op(p.Main), Op(p.Core), 0.65f, ColumnStyle.Fire, ramp);
            P2Spec fire = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, ramp, 0.5f * e, 0.85f * e, 0.7f, 6.5f);
            Tint(ref fire, p, ramp, 0.5f); fire.Gravity = -4f; fire.Drag = 2.2f;
            fire.Erode1 = 0.6f; fire.Edge = 0.5f; fire.Hot = 0.3f;
            // Both the emission spread (0.35 × e) and the particle sizes grow with strength.
            x.P.Burst(feet + Vector3.up * 0.2f, Cnt(18 * k), fire, Vector3.up, 0.45f, 0.35f * e);
            // Molten droplets falling and burning in on landing.
            P2Spec drop = P2Spec.Make(Spr2.Drip, FxBlend.Add, Color.white, Color.white, 0.2f * e, 0.16f * e, 2f, 5.5f);
            Tint(ref drop, p, ramp, 1f); drop.Gravity = 9f; drop.Drag = 0.4f; drop.Up = 4f;
            drop.Floor = FloorHit.Splash; drop.Hot = 0.6f; drop.SpeedJit = 0.5f;
            // Drops start 0.6 above the feet, are thrown upward and splash when they land.
            x.P.Burst(feet + Vector3.up * 0.6f, Cnt(8 * k), drop, Vector3.up, 0.9f, 0.2f);
            Fx2Shape flash = x.M.Billboard(feet + Vector3.up * 0.5f, Flip.Explosion, 1.2f * e, 0.7f, FxBlend.Add, ramp);
            if (ramp < 0) flash.Col = Op(p.Main);
            // A scorch appears only when FloorMark accepts the point: the kit has ground and the
            // feet are within 2.6 of the floor.
            FloorMark(x, feet, DecalKind.Scorch, new Color(0.07f, 0.05f, 0.04f, 0.9f), p.Main, 0.9f * e, 4f, 0.3f, 2.6f);
            // Embers start two units up, near the top of the column.
            Embers(x, feet + Vector3.up * 2f, p, ramp, Cnt(20 * k), 0.8f);
            // Smoke is placed 0.5 behind the feet as seen from the camera and 1.6 up.
            Smoke(x, Behind(x, feet, 0.5f) + Vector3.up * 1.6f, new Color(0.2f, 0.16f, 0.14f, 0.55f), Cnt(4 * k), 1f * e, 1.8f);
            x.D.Haze(feet + Vector3.up * 1.2f, 1.6f * e, 0.018f, 1.4f, 1.5f);
            x.D.Ring(feet, 0.2f, 2.2f * e, 0.03f, 0.4f, true);
        }

        public static void GroundVolt(Fx2 x, Vector3 feet, Pal p, float k)
        {
            float e = Sq(k);
            // The strike ends 0.08 above the floor directly under the feet, however high the feet
            // are.
            Vector3 g = FloorAt(x, feet) + Vector3.up * 0.08f;
            // The bolt starts 6.5 up, shifted sideways by 0.8 in a direction from RndFlat.
            Vector3 top = g + Vector3.up * 6.5f + RndFlat(x) * 0.8f;
            LightningStrike(x, top, g, p, 0.16f, 0.26f, 3, k);
            // Second strike a beat later in a new place: a real storm, not one frozen flash.
            Vector3 top2 = g + Vector3.up * 6f + RndFlat(x) * 1.2f;
            // Both ends of the second strike are chosen now, so the delayed bolt uses positions
            // set at call time.
            Vector3 g2 = g + RndFlat(x) * 0.5f;
            Pal pp = p;
            // The second bolt runs 0.11 seconds later from Tick, under the FxScale captured by
            // After.
            After(x, 0.11f, delegate()
            {
                x.M.Bolt(top2, g2, Color.white, Op(pp.Main), 0.11f, 0.2f, 2, 0.32f, 0.05f);
                x.D.Ring(g2, 0.1f, 0.9f, 0.015f, 0.2f, true);
            });
            // Floor arc count is Cnt(4e): 4 at k = 1 and 6 at k = 2.25, then ShapeCount inside
            // FloorArcs.
            FloorArcs(x, g, p, Cnt(4 * e), 1.3f, 0.3f);
            x.D.Ring(g, 0.2f, 1.8f * e, 0.025f, 0.32f, true);
        }

        public static void GroundCryo(Fx2 x, Vector3 feet, Pal p, float k)
        {
            float e = Sq(k);
            LightAt(x, feet + Vector3.up * 0.8f, Mix(p.Main, p.Core, 0.4f), Mathf.Min(1.4f, 0.8f * e), 2.2f * e, 0.6f, 0f);
            Color body = Al(Mix(p.Main, p.Core, 0.35f), 0.72f);
            // The main crystal stands 0.85 behind the feet as seen from the camera.
            x.M.Crystal(Behind(x, feet, 0.85f), Vector3.up, body, Op(p.Core), 0.5f * e, 1.25f * e, 1.5f, 6);
            // A spire to each side so the Buddy reads as trapped in ice.
            Vector3 side = Vector3.Cross(Vector3.up, ToEye(x, feet));
            side.y = 0f;
            // Falls back to world right when the camera looks straight down and the cross product
            // vanishes.
            side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.right;
            // ShapeCount(2) normally gives two side spires, but only one at tier 2 or with a
            // lowered count scale. The loop puts the first on +side and any second on −side.
            int n = ShapeCount(x, 2f);
            for (int i = 0; i < n; i++)
            {
                float sgn = i == 0 ? 1f : -1f;
                // The offset is 1.05 plus 0.3 × x.R() along side.
                Vector3 at = side * (sgn * (1.05f + 0.3f * x.R()));
                // Adding half the offset to up tilts each spire away from the Buddy.
                x.M.Crystal(feet + at, (Vector3.up + at * 0.5f).normalized, body, Op(p.Core), 0.3f * e, 0.75f * e, 1.3f, 4);
            }
            // A frost decal and mist of radius 1.1e; nothing is added when FloorMark refuses the
            // point.
            FrostSpread(x, feet, p, 1.1f * e, 0.35f, 3.2f);
            P2Spec glint = P2Spec.Make(Spr2.IceGlint, FxBlend.Add, Color.white, Al(p.Core, 0f), 0.11f, 0.05f, 1.2f, 2f);
            glint.Flicker = 0.9f; glint.Hot = 1f; glint.Drag = 2f; glint.Gravity = 0.2f; glint.Swirl = 0.8f; glint.LifeJit = 0.45f;
            x.P.Burst(feet + Vector3.up * 0.8f, Cnt(16 * k), glint, Vector3.up, 1.6f, 0.5f);
            P2Spec fog = P2Spec.Make(Spr2.Mist, FxBlend.Normal, Al(Mix(p.Core, Color.white, 0.3f), 0.35f), Al(p.Core, 0f),
                0.5f * e, 1.4f * e, 1.4f, 1.2f);
            fog.Drag = 2f; fog.Spin = 8f; fog.Soft = 0.12f;
            x.P.RingBurst(feet + Vector3.up * 0.3f, Cnt(6 * k), fog, Vector3.up, 0.3f);
            // A ground-flat refraction ring grows from 0.2 to 1.8 × e.
            x.D.Ring(feet, 0.2f, 1.8f * e, 0.02f, 0.35f, true);
        }

        public static void GroundCorrosive(Fx2 x, Vector3 feet, Pal p, float k)
        {
            float e = Sq(k);
            int ramp = RampOf(p);
            // Light 0.6 above the feet; intensity capped at 1.4.
            LightAt(x, feet + Vector3.up * 0.6f, Op(p.Main), Mathf.Min(1.4f, 0.8f * e), 2.2f * e, 0.7f, 0.1f);
            P2Spec drip = P2Spec.Make(Spr2.Goo, FxBlend.Glow, Color.white, Color.white, 0.2f * e, 0.15f * e, 1.8f, 6f);
            Tint(ref drip, p, ramp, 1f); drip.Gravity = 9.5f; drip.Drag = 0.4f; drip.Floor = FloorHit.Settle;
            drip.Spin = 90f; drip.Hot = 0.2f; drip.SpeedJit = 0.5f;
            // Goo falls under gravity 9.5 and settles on the floor instead of splashing.
            x.P.Burst(feet + Vector3.up * 0.2f, Cnt(14 * k), drip, Vector3.up, 0.6f, 0.25f);
            P2Spec splat = P2Spec.Make(Spr2.Splash, FxBlend.Glow, Color.white, Color.white, 0.6f * e, 1.2f * e, 0.4f, 0.8f);
            Tint(ref splat, p, ramp, 0.6f); splat.Drag = 3f; splat.Erode1 = 0.7f; splat.Edge = 0.45f;
            // The splash count is fixed at 3; only its size grows with strength.
            x.P.Burst(feet + Vector3.up * 0.4f, 3, splat, Vector3.up, 0.6f, 0.15f);
            // The acid decal's body uses the palette's Deep colour at alpha 0.88.
            FloorMark(x, feet, DecalKind.Acid, Al(p.Deep, 0.88f), p.Main, 1f * e, 4f, 0.35f, 3f);
            P2Spec bub = P2Spec.Make(Spr2.Bubble, FxBlend.Add, Color.white, Color.white,
                0.08f, 0.17f, 1.1f, 0.4f);
            Tint(ref bub, p, ramp, 0.6f); bub.Gravity = -1f; bub.Drag = 1.5f;
            bub.FadeIn = 0.2f; bub.Hot = 0.2f;
            // Bubbles rise from just above the floor under the feet, not from the feet's own
            // height.
            x.P.Burst(FloorAt(x, feet) + Vector3.up * 0.1f, Cnt(12 * k), bub, Vector3.up, 0.8f, 0.9f * e);
            Smoke(x, Behind(x, feet, 0.45f) + Vector3.up * 0.8f, new Color(0.4f, 0.52f, 0.27f, 0.42f), Cnt(4 * k), 0.9f * e, 1.6f);
            x.D.Haze(feet + Vector3.up * 0.6f, 1.2f * e, 0.01f, 1.2f, 0.8f);
        }

        public static void GroundVoid(Fx2 x, Vector3 feet, Pal p, float k)
        {
            float e = Sq(k);
            // The whole void pillar is built on the floor point under the feet.
            Vector3 g = FloorAt(x, feet);
            LightAt(x, g + Vector3.up * 0.6f, Op(p.Main), Mathf.Min(1.4f, 0.8f * e), 2f * e, 0.7f, 0.2f);
            // The globe sits 0.6 behind that point as seen from the camera.
            x.M.Globe(Behind(x, g, 0.6f), 0.45f * e, Op(p.Main), Op(p.Deep), 0.75f, GlobeStyle.Void, -1);
            x.D.Lens(g + Vector3.up * 0.5f, 0.6f * e, 0.035f, 0.6f);
            FloorMark(x, g, DecalKind.Cracks, new Color(0.07f, 0.03f, 0.11f, 0.92f), p.Main, 0.85f * e, 3.2f, 0.2f, 2.2f);
            P2Spec wisp = P2Spec.Make(Spr2.VoidWisp, FxBlend.Glow, Op(p.Main), Al(p.Deep, 0f), 0.22f, 0.08f, 0.9f, 0.6f);
            wisp.Up = 2f; wisp.Drag = 1.2f; wisp.Swirl = 2f; wisp.Hot = 0.2f;
            // Wisps rise in a ring whose spread grows with e.
            x.P.RingBurst(g + Vector3.up * 0.15f, Cnt(12 * k), wisp, Vector3.up, 0.6f * e);
            P2Spec star = P2Spec.Make(Spr2.VoidStar, FxBlend.Glow, Op(p.Core), Al(p.Deep, 0f), 0.14f, 0.05f, 0.5f, 4f);
            star.Drag = 2.5f; star.Spin = 200f;
            x.P.Burst(g + Vector3.up * 0.4f, Cnt(8 * k), star, Vector3.up, 1.2f, 0.1f);
        }

        public static void GroundPlasma(Fx2 x, Vector3 feet, Pal p, float k)
        {
            float e = Sq(k);
            int ramp = RampOf(p);
            LightAt(x, feet + Vector3.up, Op(p.Main), Mathf.Min(1.6f, 1f * e), 2.4f * e, 0.7f, 0.2f);
            // Same column call as thermal, with the Energy style and a 2.8 × e height.
            x.M.Column(feet, 0.5f * e, 2.8f * e, Op(p.Main), Op(p.Core), 0.7f, ColumnStyle.Energy, ramp);
            // The lattice sigil lies on the floor under the feet.
            x.M.Sigil(FloorAt(x, feet), Spr2.HexLattice, Op(p.Main), 1.5f * e, 0.8f, true);
            // A ground shockwave reaching 2.2 × e. Shockwave lifts it to at least floor height.
            Shockwave(x, feet, p.Main, p.Core, 2.2f * e, 0.4f, true);
            P2Spec code = P2Spec.Make(Spr2.Hex, FxBlend.Add, Op(p.Core), Al(p.Main, 0f), 0.14f, 0.06f, 0.9f, 1f);
            code.Up = 2.5f; code.Drag = 1.2f; code.Spin = 120f; code.Swirl = 1.5f; code.Hot = 0.3f;
            x.P.RingBurst(feet + Vector3.up * 0.2f, Cnt(12 * k), code, Vector3.up, 0.5f * e);
            // Glyphs burst 1.2 above the feet at speed 3.
            CodeBurst(x, feet + Vector3.up * 1.2f, p, Cnt(6 * k), 3f);
        }

        public static void GroundKinetic(Fx2 x, Vector3 feet, Pal p, float k)
        {
            float e = Sq(k);
            // Rock colours are fixed and ignore the palette.
            Color c = new Color(0.47f, 0.42f, 0.38f, 1f), hi = new Color(0.62f, 0.56f, 0.5f, 1f);
            // The back crystal stands 0.85 behind the feet as seen from the camera.
            x.M.Crystal(Behind(x, feet, 0.85f), Vector3.up, c, hi, 0.45f * e, 1f * e, 1.1f, 5);
            Vector3 side = Vector3.Cross(Vector3.up, ToEye(x, feet));
            side.y = 0f;
            side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.right;
            // Same side-spire layout as GroundCryo: one spire per sign, with only the + side at
            // tier 2.
            int n = ShapeCount(x, 2f);
            for (int i = 0; i < n; i++)
            {
                Vector3 at = side * ((i == 0 ? 1f : -1f) * (1.05f + 0.3f * x.R()));
                x.M.Crystal(feet + at, (Vector3.up + at * 0.4f).normalized, c, hi, 0.3f * e, 0.7f * e, 1f, 4);
            }
            // The impact core is 0.4 above the feet, with the feet used as its floor point.
            KineticImpact(x, feet + Vector3.up * 0.4f, feet, k);
        }

        public static void GroundNeutral(Fx2 x, Vector3 feet, Pal p, float k)
        {
            float e = Sq(k);
            LightAt(x, feet + Vector3.up, Op(p.Main), Mathf.Min(1.4f, 0.9f * e), 2.2f * e, 0.6f, 0.1f);
            // The Light column style is always drawn with ramp -1.
            x.M.Column(feet, 0.5f * e, 2.8f * e, Op(p.Main), Op(p.Core), 0.6f, ColumnStyle.Light, -1);
            x.M.Sigil(FloorAt(x, feet), Spr2.SigilHex, Op(p.Main), 1.3f * e, 0.7f, true);
            Shockwave(x, feet, p.Main, p.Core, 2f * e, 0.4f, true);
            P2Spec glyph = P2Spec.Make(Spr2.Code0, FxBlend.Add, Op(p.Core), Al(p.Main, 0f), 0.15f, 0.1f, 1f, 0.6f);
            glyph.Up = 2f; glyph.Drag = 1.2f; glyph.Flicker = 0.3f; glyph.Hot = 0.3f;
            x.P.RingBurst(feet + Vector3.up * 0.2f, Cnt(6 * k), glyph, Vector3.up, 0.5f * e);
            // The second ring burst reuses the spec with the other glyph sprite.
            glyph.Sprite = Spr2.Code1;
            x.P.RingBurst(feet + Vector3.up * 0.2f, Cnt(6 * k), glyph, Vector3.up, 0.5f * e);
        }

        //  Lingering beds: what a ground effect leaves behind.

        public static void LingerThermal(Fx2 x, Vector3 at, Pal p, float k)
        {
            int ramp = RampOf(p);
            P2Spec ember = P2Spec.Make(Spr2.Ember, FxBlend.Add, Color.white, Color.white, 0.06f, 0.025f, 1.8f, 0.5f);
            Tint(ref ember, p, ramp, 0.7f);
            ember.Gravity = -0.9f; ember.Drag = 1.2f; ember.Hot = 0.9f; ember.Flicker = 0.6f; ember.Swirl = 1f;
            ember.FadeIn = 0.25f; ember.LifeJit = 0.5f;
            // Emission spread 0.45 around the point; count Cnt(8k).
            x.P.Burst(at, Cnt(8 * k), ember, Vector3.up, 1.6f, 0.45f);
            // A smoke flipbook with no ramp; its colours come from the explicit C0 and C1 on the
            // next line.
            P2Spec smoke = P2Spec.Flipbook(Flip.Smoke, FxBlend.Normal, -1, 0.5f, 1.3f, 2.2f, 0.4f);
            smoke.C0 = new Color(0.22f, 0.19f, 0.18f, 0.35f); smoke.C1 = new Color(0.25f, 0.22f, 0.21f, 0.25f);
            smoke.FadeIn = 0.3f; smoke.Gravity = -0.35f; smoke.Drag = 1.5f;
            // Smoke is placed 0.4 behind the point as seen from the camera.
            x.P.Burst(Behind(x, at, 0.4f), Cnt(2 * k), smoke, Vector3.up, 0.8f, 0.2f);
            // A warm afterglow once the flame dies down.
            Vector3 lp = at; Color lc = Op(p.Main);
            // The afterglow light comes 0.35 seconds later and is minor. It merges into a live
            // nearby light, or is dropped once the light budget is full.
            After(x, 0.35f, delegate { LightAt(x, lp, lc, 0.25f, 1.1f, 0.9f, 0.6f, null, true); });
        }

        public static void LingerVolt(Fx2 x, Vector3 at, Pal p, float k)
        {
            P2Spec spit = P2Spec.Make(Spr2.Spark, FxBlend.Add, Op(p.Core), Al(p.Main, 0.6f), 0.07f, 0.03f, 0.9f, 1.2f);
            spit.Stretch = 0.04f; spit.Hot = 0.8f; spit.Gravity = 5f; spit.Drag = 1f;
            spit.Floor = FloorHit.Bounce; spit.Bounce = 0.35f; spit.FadeIn = 0.15f; spit.Flicker = 0.5f;
            // Sparks bounce off the floor at 0.35 restitution instead of dying.
            x.P.Burst(at, Cnt(5 * k), spit, Vector3.up, 1.8f, 0.3f);
            // A closing crackle over the residue, so the tile visibly ends.
            Vector3 g = at;
            Pal pp = p;
            // One arc 0.3 seconds after the residue sparks, drawn by ArcsV2 with n = 1, so it adds
            // no light.
            After(x, 0.3f, delegate { ArcsV2(x, g, pp, 1, 0.5f, 0.1f, 0.035f); });
        }

        public static void LingerCryo(Fx2 x, Vector3 at, Pal p, float k)
        {
            P2Spec flake = P2Spec.Make(Spr2.SnowB, FxBlend.Add, Op(p.Core), Al(p.Main, 0f), 0.1f, 0.07f, 1.8f, 0.3f);
            flake.Gravity = 0.45f; flake.Drag = 1.8f; flake.Spin = 60f; flake.FadeIn = 0.25f; flake.Swirl = 0.6f;
            // Flakes start 0.8 above the point and drift down under light gravity.
            x.P.Burst(at + Vector3.up * 0.8f, Cnt(8 * k), flake, Vector3.up, 2f, 0.7f);
            P2Spec glint = P2Spec.Make(Spr2.IceGlint, FxBlend.Add, Color.white, Al(p.Core, 0f), 0.08f, 0.04f, 1.4f, 0.2f);
            glint.Flicker = 1f; glint.Hot = 1f; glint.Drag = 2f; glint.FadeIn = 0.3f; glint.LifeJit = 0.5f;
            // Glints appear at the point itself with near-zero speed.
            x.P.Burst(at, Cnt(8 * k), glint, Vector3.up, 2f, 0.6f);
        }

        public static void LingerCorrosive(Fx2 x, Vector3 at, Pal p, float k)
        {
            int ramp = RampOf(p);
            P2Spec bub = P2Spec.Make(Spr2.Bubble, FxBlend.Add, Color.white, Color.white,
                0.05f, 0.12f, 1.2f, 0.3f);
            Tint(ref bub, p, ramp, 0.5f); bub.Gravity = -0.9f; bub.Drag = 1.5f;
            bub.FadeIn = 0.3f; bub.Swirl = 0.8f; bub.Hot = 0.2f;
            x.P.Burst(at, Cnt(6 * k), bub, Vector3.up, 2f, 0.4f);
            P2Spec vapor = P2Spec.Make(Spr2.Steam, FxBlend.Normal, new Color(0.45f, 0.58f, 0.3f, 0.3f), new Color(0.45f, 0.58f, 0.3f, 0f),
                0.25f, 0.7f, 1.4f, 0.3f);
            vapor.Gravity = -0.6f; vapor.Drag = 1.5f; vapor.FadeIn = 0.3f;
            // Vapour rises 0.3 behind the point as seen from the camera.
            x.P.Burst(Behind(x, at, 0.3f), Cnt(2 * k), vapor, Vector3.up, 1f, 0.2f);
        }

        public static void LingerVoid(Fx2 x, Vector3 at, Pal p, float k)
        {
            P2Spec wisp = P2Spec.Make(Spr2.VoidWisp, FxBlend.Glow, Op(p.Main), Al(p.Deep, 0f), 0.15f, 0.05f, 1.4f, 0.4f);
            wisp.Gravity = -0.8f; wisp.Drag = 1.2f; wisp.FadeIn = 0.3f; wisp.Swirl = 1.2f; wisp.Hot = 0.15f;
            x.P.Burst(at, Cnt(6 * k), wisp, Vector3.up, 2f, 0.4f);
            // The lens size is fixed and does not scale with k.
            x.D.Lens(at, 0.35f, 0.01f, 0.8f);
        }

        public static void LingerPlasma(Fx2 x, Vector3 at, Pal p, float k)
        {
            P2Spec code = P2Spec.Make(Spr2.Hex, FxBlend.Add, Op(p.Core), Al(p.Main, 0f), 0.11f, 0.05f, 1.2f, 0.5f);
            code.Gravity = -0.6f; code.Drag = 1.5f; code.Spin = 90f; code.FadeIn = 0.25f; code.Flicker = 0.3f; code.Hot = 0.3f;
            x.P.Burst(at, Cnt(6 * k), code, Vector3.up, 2f, 0.4f);
            P2Spec sym = P2Spec.Make(Spr2.Code1, FxBlend.Add, Al(p.Core, 0.8f), Al(p.Main, 0f), 0.12f, 0.1f, 1.2f, 0.3f);
            sym.Gravity = -0.7f; sym.Drag = 1.5f; sym.FadeIn = 0.3f; sym.Flicker = 0.3f;
            // The glyph burst uses Cnt(3k), half the hex count.
            x.P.Burst(at, Cnt(3 * k), sym, Vector3.up, 2f, 0.35f);
        }

        public static void LingerKinetic(Fx2 x, Vector3 at, Pal p, float k)
        {
            Color dust = new Color(0.78f, 0.72f, 0.64f);
            P2Spec grit = P2Spec.Make(Spr2.Dust, FxBlend.Normal, Al(dust, 0.3f), Al(dust, 0f), 0.5f, 1.2f, 1.8f, 0.3f);
            grit.Gravity = 0.1f; grit.Drag = 2f; grit.FadeIn = 0.2f; grit.Spin = 10f;
            // Grit falls under slight gravity, unlike the rising beds of the other elements.
            x.P.Burst(at, Cnt(3 * k), grit, Vector3.up, 2f, 0.4f);
        }

        public static void LingerNeutral(Fx2 x, Vector3 at, Pal p, float k)
        {
            P2Spec sym = P2Spec.Make(Spr2.Code0, FxBlend.Add, Al(p.Core, 0.85f), Al(p.Main, 0f), 0.13f, 0.1f, 1.2f, 0.3f);
            sym.Gravity = -0.8f; sym.Drag = 1.5f; sym.FadeIn = 0.25f; sym.Flicker = 0.35f;
            x.P.Burst(at, Cnt(3 * k), sym, Vector3.up, 2f, 0.35f);
            // A second burst of the same spec with the other glyph sprite.
            sym.Sprite = Spr2.Code1;
            x.P.Burst(at, Cnt(3 * k), sym, Vector3.up, 2f, 0.35f);
        }

        //  Themed accents

        /// <summary>Crit accent: a glint, a ring and a spark shower in the crit colour.</summary>
        public static void CritAccent(Fx2 x, Vector3 at, float size)
        {
            if (x == null) return;
            // Uses ArenaColors.Crit, not the element palette. size scales the glint and ring
            // radii.
            Color c = ArenaColors.Crit;
            Glint(x, at, c, 1.45f * size);
            x.M.Ring(at, Vector3.zero, Op(c), Color.white, 0.3f, 1.7f * size, 0.3f, 0.14f);
            x.D.Ring(at, 0.2f, 2f * size, 0.030f, 0.30f, false);
            // A count of 12 reaches SparkShower's threshold for its extra minor light.
            SparkShower(x, at, Color.white, c, 12, 7f, Vector3.up, 2f);
        }

        /// <summary>Weak-spot accent: a wide ring and a flick of embers in the weak colour.</summary>
        public static void WeakAccent(Fx2 x, Vector3 at, float size)
        {
            if (x == null) return;
            Color c = ArenaColors.Weak;
            // The ring grows from 0.4 to 2 × size.
            x.M.Ring(at, Vector3.zero, Op(c), Mix(c, Color.white, 0.5f), 0.4f, 2f * size, 0.34f, 0.16f);
            x.D.Ring(at, 0.3f, 2.2f * size, 0.025f, 0.34f, false);
            P2Spec flick = P2Spec.Make(Spr2.Ember, FxBlend.Add, Mix(c, Color.white, 0.4f), Al(c, 0.6f), 0.08f, 0.03f, 0.8f, 3f);
            flick.Hot = 0.8f; flick.Drag = 2f; flick.Flicker = 0.4f;
            // A fixed count of eight, not scaled through Cnt.
            x.P.Burst(at, 8, flick, Vector3.up, 2f, 0.2f);
        }

        /// <summary>No-scale colours and a fizzle that falls instead of floating.</summary>
        public static void Fizzle(Fx2 x, Vector3 at, Vector3 back)
        {
            if (x == null) return;
            Color blue = ArenaColors.Immune;
            // Grey smoke in a fixed colour, with four puffs.
            SmokeV2(x, at, new Color(0.62f, 0.66f, 0.72f), 4, 0.5f, 0.7f);
            P2Spec puff = P2Spec.Make(Spr2.Spark, FxBlend.Add, Op(blue), Al(blue, 0.3f), 0.08f, 0.03f, 0.4f, 3f);
            // Gravity 8 with FloorHit.Die makes these sparks fall and vanish on the floor.
            puff.Stretch = 0.04f; puff.Hot = 0.1f; puff.Drag = 2f; puff.Gravity = 8f; puff.Floor = FloorHit.Die;
            // A zero back vector falls back to up.
            x.P.Burst(at, 6, puff, back.sqrMagnitude > 1e-6f ? back : Vector3.up, 1.2f, 0f);
            // The ring's alpha is lowered to 0.55 after creation.
            x.M.Ring(at, Vector3.zero, Op(blue), Mix(blue, Color.white, 0.2f), 0.1f, 0.55f, 0.22f, 0.08f).Col.a = 0.55f;
        }

        /// <summary>A dash is legible as a short wake: sparks streaking along the motion.</summary>
        public static void Swish(Fx2 x, Vector3 at, Vector3 dir, Color col, int n = 7)
        {
            if (x == null) return;
            // Speed 6 with stretch 0.08 makes long streaks.
            P2Spec line = P2Spec.Make(Spr2.Spark, FxBlend.Add, Op(col), Al(col, 0f), 0.25f, 0.1f, 0.25f, 6f);
            line.Stretch = 0.08f; line.Drag = 1f; line.Hot = 0.35f;
            // At least one spark, even for n ≤ 0. A zero direction falls back to forward.
            x.P.Burst(at, Mathf.Max(1, n), line, dir.sqrMagnitude > 1e-6f ? dir : Vector3.forward, 0.4f, 0.2f);
            // A faint refraction ring: strength 0.006 over 0.2 seconds.
            x.D.Ring(at, 0.1f, 0.7f, 0.006f, 0.2f, false);
        }

        /// <summary>Void's cloak: pixel dust on the body instead of one flat disc.</summary>
        public static void Phased(Fx2 x, Vector3 at, Color col)
        {
            if (x == null) return;
            P2Spec px = P2Spec.Make(Spr2.PxSquare, FxBlend.Add, Op(col), Al(col, 0f), 0.1f, 0.04f, 0.55f, 1.2f);
            px.Drag = 2.5f; px.Flicker = 0.7f; px.Hot = 0.3f; px.Gravity = -0.4f; px.Erode1 = 0.8f; px.Edge = 0.5f;
            x.P.Burst(at, 12, px, Vector3.up, 2f, 0.3f);
            // The second burst reuses the spec with the cluster sprite and a larger start size.
            px.Sprite = Spr2.PxCluster; px.Size0 = 0.14f;
            x.P.Burst(at, 5, px, Vector3.up, 2f, 0.25f);
            P2Spec rise = P2Spec.Make(Spr2.Code1, FxBlend.Add, Al(col, 0.8f), Al(col, 0f), 0.14f, 0.1f, 0.6f, 0.4f);
            rise.Flicker = 0.6f; rise.Gravity = -0.5f;
            // Three rising glyphs fixed, not scaled by any strength.
            x.P.Burst(at, 3, rise, Vector3.up, 2f, 0.2f);
        }

        /// <summary>Plasma lance: bright core with split-colour spokes fanning along the line.</summary>
        public static void Prism(Fx2 x, Vector3 at, Vector3 dir, float length, int n, float life)
        {
            if (x == null) return;
            // A zero direction becomes up; otherwise it is normalised so length alone sets the
            // spoke length.
            if (dir.sqrMagnitude < 1e-6f) dir = Vector3.up; else dir.Normalize();
            // side is perpendicular to both the lance and the camera line.
            Vector3 side = Vector3.Cross(dir, ToEye(x, at));
            // Falls back to world right when the lance points at the camera.
            side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.right;
            // n is clamped to 1..7, then ShapeCount applies the count scale and tier.
            int k = ShapeCount(x, Mathf.Clamp(n, 1, 7));
            for (int i = 0; i < k; i++)
            {
                // t spreads spokes evenly from 0 to 1. A single spoke uses the centre value 0.5.
                float t = k > 1 ? i / (float)(k - 1) : 0.5f;
                // Hue is t × 0.8 of the wheel. Five spokes get hues 0, 0.2, 0.4, 0.6 and 0.8.
                Color hue = Color.HSVToRGB(t * 0.8f, 0.75f, 1f);
                // The sideways offset runs from −0.45 to +0.45. The sum is renormalised, so every
                // spoke is exactly length long.
                Vector3 to = at + (dir + side * Mathf.Lerp(-0.45f, 0.45f, t)).normalized * length;
                x.M.Beam(at, to, Color.white, hue, 0.06f, life);
                // Glints only on even spokes: with five spokes, on 0, 2 and 4.
                if (i % 2 == 0) Glint(x, to, hue, 0.35f);
            }
        }

        //  Packet visuals: a moving mote of the element.

        public static P2Spec MoteSpec(int el, Pal p, float size, float life, float speed)
        {
            // Preset palettes colour the motes through their ramp; custom ones get Tint's
            // core-to-main fallback.
            int ramp = RampOf(p);
            P2Spec s;
            // el is an element index, so unknown indices take the default neutral glyph.
            switch (el)
            {
                case THERMAL: s = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, ramp, size * 1.6f, size * 2.4f, life, speed);
                    Tint(ref s, p, ramp, 0.5f); s.Gravity = -2.5f; s.Erode1 = 0.6f; s.Edge = 0.5f; s.Hot = 0.25f; break;
                case VOLT: s = P2Spec.Make(Spr2.Spark, FxBlend.Add, Color.white, Al(p.Main, 0.7f), size, size * 0.4f, life, speed);
                    s.Stretch = 0.05f; s.Hot = 0.9f; s.Gravity = 3f; break;
                case CRYO: s = P2Spec.Make(Spr2.IceGlint, FxBlend.Add, Color.white, Al(p.Core, 0f), size, size * 0.5f, life, speed);
                    s.Flicker = 0.8f; s.Hot = 1f; break;
                // Corrosive motes live 1.6 times longer, fall under gravity 6 and settle on the
                // floor.
                case CORROSIVE: s = P2Spec.Make(Spr2.Goo, FxBlend.Glow, Color.white, Color.white, size, size * 0.8f, life * 1.6f, speed);
                    Tint(ref s, p, ramp, 1f); s.Gravity = 6f; s.Floor = FloorHit.Settle; s.Hot = 0.2f; break;
                case VOID: s = P2Spec.Make(Spr2.VoidWisp, FxBlend.Glow, Op(p.Main), Al(p.Deep, 0f), size * 1.3f, size * 0.5f, life, speed);
                    s.Hot = 0.2f; s.Swirl = 2f; break;
                case PLASMA: s = P2Spec.Make(Spr2.Hex, FxBlend.Add, Op(p.Core), Al(p.Main, 0f), size, size * 0.5f, life, speed);
                    s.Spin = 160f; s.Hot = 0.4f; break;
                case KINETIC: s = P2Spec.Make(Spr2.Spark, FxBlend.Add, Color.white, Al(p.Core, 0.5f), size * 1.2f, size * 0.5f, life, speed);
                    s.Stretch = 0.06f; s.Hot = 0.6f; break;
                default: s = P2Spec.Make(Spr2.Code0, FxBlend.Add, Op(p.Core), Al(p.Main, 0f), size * 1.2f, size, life, speed);
                    s.Flicker = 0.3f; s.Hot = 0.3f; break;
            }
            // Drag is raised to at least 1.2 for every element. Callers that need free flight
            // overwrite it afterwards, as CastRings does.
            s.Drag = Mathf.Max(s.Drag, 1.2f);
            return s;
        }

        //  Second pass helpers

        /// <summary>One fast glowing smear across the body of the struck Buddy.</summary>
        public static void StrikeSmear(Fx2 x, Vector3 at, Vector3 forward, Pal p, float k)
        {
            if (x == null) return;
            float e = Sq(k);
            Vector3 eye = ToEye(x, at);
            // The slash tilt is up plus 0.4 of forward.
            Vector3 angle = Vector3.up + forward * 0.4f;
            // The slash is centred 0.15 back along forward and faces the camera.
            x.M.Slash(at - forward * 0.15f, eye, angle, 150f, 0.65f * e, Op(p.Main), Color.white, 0.24f);
        }

        /// <summary>Three rings drift from caster to target, staggered, with a burst of motes
        /// sent along the same line.</summary>
        public static void CastRings(Fx2 x, Vector3 from, Vector3 to, string element, Pal p, float travel, float power)
        {
            if (x == null) return;
            // e scales ring radii, sigil size and mote count, with the square root of power.
            float e = Sq(power);
            // travel is floored at 0.1 seconds; it becomes the ring life and a divisor for mote
            // speed.
            float w = Mathf.Max(0.1f, travel);
            Vector3 line = to - from;
            float span = line.magnitude;
            // A zero-length line falls back to forward.
            Vector3 fwd = span > 1e-4f ? line / span : Vector3.forward;
            for (int i = 0; i < 3; i++)
            {
                // The rings face along the line and live w seconds.
                Fx2Shape g = x.M.Ring(from, fwd, Op(p.Main), Op(p.Core), 0.25f * e, 0.5f * e, w, 0.09f);
                // Each ring's start is delayed by 0.07 more, measured in the OnTick argument k.
                float delay = i * 0.07f;
                // Copies of the endpoints for the closure.
                Vector3 a0 = from, a1 = to;
                g.OnTick = (s, k) =>
                {
                    // j = clamp01(1.2k − delay). Ring 0 reaches the target at k ≈ 0.83, ring 1 at
                    // ≈ 0.89 and ring 2 at 0.95, then stays there.
                    float j = Mathf.Clamp01(k * 1.2f - delay);
                    s.Pos = Vector3.Lerp(a0, a1, j);
                };
            }
            // The sigil life is at most 0.5 seconds: w + 0.1, capped.
            x.M.Sigil(from, Spr2.SigilRune, Op(p.Main), 0.6f * e, Mathf.Min(0.5f, w + 0.1f), false);
            // Mote speed is distance over travel time, divided by Wb. For example, span 4, w 0.5
            // and Wb 1 give 8.
            float spd = span / w / Mathf.Max(0.05f, Wb);
            // Life is 1.1 × w, so motes last a little past the travel time.
            P2Spec s0 = MoteSpec(Fx2Atlas.ElementIndex(element), p, 0.1f, w * 1.1f, spd);
            s0.Drag = 0.2f; s0.Gravity = 0f; s0.SpeedJit = 0.2f; s0.Floor = FloorHit.None;
            // The count uses e, not power: Cnt(10 × √power).
            x.P.Burst(from, Cnt(10 * e), s0, fwd, 0.25f, 0.1f);
        }

        /// <summary>Per-frame mote stream along a straight path: one cheap, capped burst a
        /// frame; the impact owns the final bolt.</summary>
        public static void StreamFrame(Fx2 x, string element, Pal p, Vector3 a, Vector3 b, float dt,
            ref float acc, ref float accBolt, bool hit)
        {
            // !(dt > 0) rejects zero, negative and NaN frames, leaving both accumulators
            // untouched.
            if (x == null || !(dt > 0f)) return;
            Vector3 line = b - a;
            float span = line.magnitude;
            // Beams shorter than 0.001 emit nothing.
            if (span < 1e-3f) return;
            Vector3 fwd = line / span;
            int el = Fx2Atlas.ElementIndex(element);
            // Adds 60 motes per second scaled by Density and FxScale.Count. At 60 fps with both at
            // 1, that is one mote per frame.
            acc += 60f * dt * x.Density * FxScale.Count;
            // The whole part is emitted and the fraction stays in acc for the next frame.
            int n = (int)acc;
            acc -= n;
            // More than four due in one frame are dropped, not carried over.
            if (n > 4) n = 4;
            if (n > 0)
            {
                P2Spec s = MoteSpec(el, p, 0.09f, 0.35f, 2.5f);
                // Corrosive motes die on the floor here instead of settling; other elements ignore
                // the floor.
                s.Floor = el == CORROSIVE ? FloorHit.Die : FloorHit.None;
                for (int i = 0; i < n; i++)
                {
                    // Motes spawn at points along the beam, offset by up to 0.08.
                    Vector3 at = a + line * x.R() + Rnd(x) * 0.08f;
                    // Velocity points down the beam at 2, with a 0.4 upward lift and an extra Rnd
                    // offset.
                    x.P.Emit(at, fwd * 2f + Rnd(x) * 0.8f + Vector3.up * 0.4f, s);
                }
            }
            // accBolt counts seconds since the last bolt.
            accBolt += dt;
            // Volt fires every 0.07 seconds and everything else every 0.16.
            if (accBolt >= (el == VOLT ? 0.07f : 0.16f))
            {
                // Reset to zero instead of subtracting, so a long frame triggers at most one bolt.
                // Elements other than volt and plasma only reset here.
                accBolt = 0f;
                if (el == VOLT)
                    x.M.Bolt(a, b, Color.white, Op(p.Main), 0.08f, 0.09f, 1, 0.4f, 0.03f);
                else if (el == PLASMA)
                    x.M.Arc(Vector3.Lerp(a, b, 0.3f + 0.5f * x.R()), Vector3.Lerp(a, b, 0.3f + 0.5f * x.R()) + Rnd(x) * 0.4f,
                        Op(p.Main), 0.04f, 0.1f);
            }
            // A little splash at the mouth, nothing that piles up.
            if (hit && x.R() < 0.5f)
            {
                // When hit is true, about half of the calls add a splash at b, going by the x.R()
                // < 0.5 test.
                P2Spec spit = P2Spec.Make(Spr2.Spark, FxBlend.Add, Op(p.Core), Al(p.Main, 0.7f), 0.09f, 0.03f, 0.3f, 5f);
                spit.Stretch = 0.05f; spit.Hot = 0.9f; spit.Drag = 2f; spit.Gravity = 6f;
                // Spit goes back toward the source with a 0.3 upward bias.
                x.P.Burst(b, 2, spit, -fwd + Vector3.up * 0.3f, 1.4f, 0f);
            }
        }

        /// <summary>Marks left along the floor as the bolt runs through, one after another
        /// over the given seconds.</summary>
        public static void GroundLine(Fx2 x, Vector3 from, Vector3 to, string element, Pal p, float seconds, int n)
        {
            // No marks for n ≤ 0 or without a kit.
            if (x == null || n <= 0) return;
            int el = Fx2Atlas.ElementIndex(element);
            // Volt, void, plasma, kinetic and neutral all leave cracks.
            DecalKind dk = el == CORROSIVE ? DecalKind.Acid :
                           el == CRYO ? DecalKind.Frost :
                           el == THERMAL ? DecalKind.Scorch : DecalKind.Cracks;
            // The decal body colour follows the same element choice, with fixed dark tones for
            // thermal and the crack kinds.
            Color body = el == CORROSIVE ? Al(p.Deep, 0.85f) :
                         el == CRYO ? Al(Mix(p.Main, p.Core, 0.55f), 0.8f) :
                         el == THERMAL ? new Color(0.08f, 0.055f, 0.045f, 0.85f) :
                                         new Color(0.12f, 0.1f, 0.1f, 0.9f);
            // Cryo glows in its core colour; the rest glow in main.
            Color glow = Op(el == CRYO ? p.Core : p.Main);
            Vector3 run = to - from;
            run.y = 0f;
            // across is horizontal and perpendicular to the run. A purely vertical run uses
            // forward.
            Vector3 across = Vector3.Cross(Vector3.up, run.sqrMagnitude > 1e-6f ? run.normalized : Vector3.forward);
            // Cryo kicks up pale palette grit; the others use fixed dust.
            Color grit = el == CRYO ? Mix(p.Core, Color.white, 0.4f) : new Color(0.75f, 0.7f, 0.62f);
            for (int i = 0; i < n; i++)
            {
                // f = (i + 1)/(n + 1) leaves out both endpoints. With n = 3, marks fall at 0.25,
                // 0.5 and 0.75 of the way, each after seconds × f.
                float f = (i + 1f) / (n + 1f);
                // at is declared inside the loop, so each delegate captures its own point. The
                // sideways offset is x.S() × 0.18.
                Vector3 at = Vector3.Lerp(from, to, f) + across * (x.S() * 0.18f);
                // A negative seconds is clamped to 0, which makes After run every mark at once.
                After(x, Mathf.Max(0f, seconds) * f, delegate
                {
                    FloorMark(x, at, dk, body, glow, 0.32f, 1.5f, 0.16f, 0.7f);
                    P2Spec kick = P2Spec.Make(Spr2.Dust, FxBlend.Normal, Al(grit, 0.5f), Al(grit, 0f),
                        0.15f, 0.45f, 0.6f, 1.6f);
                    kick.Drag = 3f; kick.Up = 1.2f; kick.Gravity = 2f;
                    x.P.Burst(at + Vector3.up * 0.05f, 3, kick, Vector3.up, 0.8f, 0.05f);
                });
            }
        }

        /// <summary>Guard and Heal: a growing column around the Buddy and a ring that
        /// lifts with the outline of him.</summary>
        public static void SelfBuff(Fx2 x, FighterView a, string element, Pal p, bool repair)
        {
            // Needs a live fighter for its feet, centre, head and height.
            if (x == null || a == null || a.Fig == null) return;
            Vector3 feet = a.FeetWorld;
            float stand = a.StandHeight;
            // A central light that follows the fighter's Motion.
            LightAt(x, a.CenterWorld, Op(p.Main), 0.6f, 1.5f, 0.7f, 0.1f, a.Motion);
            // The column height is standing height divided by Wb, times 1.2, and at least 0.8. Wb
            // is floored at 0.05 so the division cannot reach zero.
            x.M.Column(feet, 0.6f, Mathf.Max(0.8f, stand / Mathf.Max(0.05f, Wb) * 1.2f), Op(p.Main), Op(p.Core), 0.6f, ColumnStyle.Light, -1);
            MotesV2(x, a.CenterWorld, p.Core, 14, 1.2f, 1.8f, 0.14f, 1.1f, 0.5f);
            // The sigil starts 0.8 above the head.
            Vector3 sg0 = a.HeadWorld + Vector3.up * 0.8f;
            // The sigil sprite shows which of the two buffs this is.
            Fx2Shape sg = x.M.Sigil(sg0, repair ? Spr2.SigilSyncharge : Spr2.Sigil, Op(p.Main), 0.55f, 0.9f, false);
            // The sigil rises 0.6 for each unit of its Age.
            sg.OnTick = (s, k) => s.Pos = sg0 + Vector3.up * (0.6f * s.Age);
            // A ring that rises with the Buddy's outline over the effect's life.
            Fx2Shape ring = x.M.Ring(feet + Vector3.up * 0.05f, Vector3.up, Op(p.Main), Color.white, 0.62f, 0.62f, 0.7f, 0.06f);
            // The target height is 5% above standing height.
            float h = stand * 1.05f;
            Vector3 f0 = feet;
            // The ring climbs from 0.05 above the feet to 0.05 + 1.05 × stand as k goes from 0 to
            // 1.
            ring.OnTick = (sh, k) => sh.Pos = f0 + Vector3.up * (0.05f + h * k);
            if (repair)
            {
                P2Spec plus = P2Spec.Make(Spr2.HexFill, FxBlend.Add, Op(p.Main), Al(p.Main, 0f), 0.2f, 0.16f, 0.35f, 0f);
                plus.Flicker = 0.5f; plus.Hot = 0.3f; plus.FadeIn = 0.2f;
                // Repair adds four stationary hex marks at points on the camera side of the body.
                for (int i = 0; i < 4; i++) x.P.Emit(BodyPoint(x, a, true), Vector3.zero, plus);
            }
        }

        //  Shared concepts

        public static void SparksV2(Fx2 x, Vector3 at, Color c, int n, float speed, Vector3 dir, float cone, float size = 0.1f, float life = 0.35f)
        {
            if (x == null || n <= 0) return;
            // Hero sparks are n/4, at least one, once n ≥ 4: n = 4 gives 1 and n = 12 gives 3.
            // Below 4 there are none.
            int hero = n >= 4 ? Mathf.Max(1, n / 4) : 0;
            P2Spec s = P2Spec.Make(Spr2.Spark, FxBlend.Add, c, Al(c, c.a * 0.7f), size * 1.1f, size * 0.4f, life, speed);
            s.Stretch = 0.05f; s.Hot = 0.85f; s.Drag = 2.2f; s.Gravity = 6.5f; s.SpeedJit = 0.5f;
            // The rest are ordinary sparks.
            if (n - hero > 0) x.P.Burst(at, n - hero, s, dir, cone, 0f);
            if (hero > 0)
            {
                P2Spec h = s;
                // Hero sparks live at least 0.9 seconds and bounce off the floor.
                h.Sprite = Spr2.SparkFat; h.Life = Mathf.Max(life, 0.9f);
                h.Drag = 1.3f; h.Gravity = 8.5f; h.Floor = FloorHit.Bounce; h.Bounce = 0.4f;
                x.P.Burst(at, hero, h, dir, cone, 0f);
            }
            if (n >= 4)
            {
                // A short star flash only when n ≥ 4.
                P2Spec cross = P2Spec.Make(Spr2.Star4, FxBlend.Add, Color.white, Al(c, 0f), size * 2.6f, size * 4.2f, 0.08f, 0f);
                cross.Hot = 1f; cross.LifeJit = 0.1f;
                x.P.Emit(at, Vector3.zero, cross);
            }
            // n ≥ 12 adds a minor light, which folds or backs off under the light budget.
            if (n >= 12) LightAt(x, at, c, 0.45f, 1.1f, 0.12f, 0.3f, null, true);
        }

        public static void MotesV2(Fx2 x, Vector3 at, Color c, int n, float speed, float up, float size = 0.12f, float life = 0.9f, float spread = 0.3f)
        {
            if (x == null || n <= 0) return;
            P2Spec s = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, c, Al(c, 0f), size, size * 0.5f, life, speed);
            s.Up = up; s.Drag = 1.6f; s.Gravity = -0.6f; s.Hot = 0.45f; s.Swirl = 1.4f; s.Flicker = 0.3f; s.Soft = 0.06f;
            // A third of n, rounded down, becomes bokeh. n = 14 gives 4 bokeh and 10 glow motes.
            int mix = n / 3;
            x.P.Burst(at, n - mix, s, Vector3.up, 2f, spread);
            if (mix > 0)
            {
                // The bokeh copy starts at 1.5 times the size and 55% of c's alpha.
                P2Spec b = s; b.Sprite = Spr2.Bokeh; b.Size0 = size * 1.5f; b.Size1 = size; b.C0 = Al(c, c.a * 0.55f);
                b.Hot = 0.1f; b.Flicker = 0.15f;
                x.P.Burst(at, mix, b, Vector3.up, 2f, spread);
            }
        }

        public static void ImpactStarV2(Fx2 x, Vector3 at, Color c, float size, float life = 0.18f)
        {
            if (x == null) return;
            // Size is floored at 0.05 so the particles never vanish.
            size = Mathf.Max(0.05f, size);
            Color hi = Mix(c, Color.white, 0.5f);
            P2Spec star = P2Spec.Make(Spr2.Star6, FxBlend.Add, hi, Al(c, 0f), size * 0.3f, size * 1f, life, 0f);
            star.Hot = 0.9f; star.Spin = 120f; star.LifeJit = 0.08f;
            x.P.Emit(at, Vector3.zero, star);
            P2Spec flash = P2Spec.Make(Spr2.Flare, FxBlend.Add, hi, Al(c, 0f), size * 0.9f, size * 1.5f, life * 0.9f, 0f);
            flash.Upright = true; flash.Hot = 1f; flash.LifeJit = 0.08f;
            x.P.Emit(at, Vector3.zero, flash);
            P2Spec core = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, Color.white, Al(c, 0f), size * 0.4f, size * 0.85f, life * 0.8f, 0f);
            core.Hot = 1f; core.LifeJit = 0.08f;
            x.P.Emit(at, Vector3.zero, core);
            // Minor light with intensity 0.55 + 0.2 × min(2, size) and radius 1 + 0.5 × min(2.5,
            // size). Size 1 gives 0.75 and 1.5.
            LightAt(x, at, c, 0.55f + 0.2f * Mathf.Min(2f, size), 1f + 0.5f * Mathf.Min(2.5f, size), 0.12f, 0.1f, null, true);
            // The bulge radius scales with size.
            x.D.Bulge(at, 0.32f * size, 0.016f, 0.14f);
        }

        public static FxShape ShockV2(Fx2 x, Vector3 at, Color c, float r1, float life, bool ground, float r0 = 0.15f)
        {
            int slot;
            // slot is the proxy slot, or -1 when all 32 are in use.
            FxShape p = Proxy(out slot);
            Vector3 pos = ground ? at + Vector3.up * 0.05f : at;
            // Ground rings lie flat; others face the camera.
            Vector3 up = ground ? Vector3.up : ToEye(x, at);
            // Every field is reset here because reused carriers keep their previous state. Alive
            // is false when there is no kit.
            p.Kind = Shape.Ring; p.Alive = x != null; p.Age = 0f;
            // Life has a 0.02 floor after scaling and is replaced by ring.Life once the ring
            // exists.
            p.Life = Mathf.Max(0.02f, life * FxScale.Life); p.Pos = pos; p.Up = up;
            p.R0 = r0; p.R1 = r1; p.H0 = p.H1 = 0.16f; p.A0 = 1f; p.A1 = 0f;
            p.Fade = 0.7f; p.RiseSpeed = 0f; p.GrowEase = Grow.OutCubic; p.GrowTime = -1f;
            p.Stretch = 1f; p.SizeK = FxScale.Size; p.Col = c; p.Col2 = Color.white;
            p.CameraFacing = false; p.Follow = null; p.FollowOffset = Vector3.zero; p.Spin = 0f;
            p.Angle = 0f; p.OnTick = null; p.Track = null; p.TrailN = 0;
            // Without a kit, the dead proxy is returned so callers can still write its fields
            // safely.
            if (x == null) return p;

            // Width is 0.08 + 0.06 × the larger radius, clamped to 0.08..0.26. r1 = 2 gives 0.2;
            // r1 = 4 would give 0.32 and is clamped to 0.26.
            float width = Mathf.Clamp(0.08f + 0.06f * Mathf.Max(r0, r1), 0.08f, 0.26f);
            Fx2Shape ring = x.M.Ring(pos, ground ? Vector3.up : Vector3.zero, Op(c), Mix(c, Color.white, 0.55f),
                r0, r1, life, width);
            // The ring's own Fade is set to 0.7 to match the proxy, since Bridge copies Fade over
            // each tick.
            ring.Fade = 0.7f;
            // A wave that travels outward gets a refracting ring; static rings stay without one.
            if (r1 > r0 && r1 >= 0.5f)
                x.D.Ring(pos, r0, r1, 0.008f + 0.006f * Mathf.Min(r1, 2.5f), life * 0.9f, ground);
            else if (r0 > r1 && r0 >= 0.8f)
                // Backwards wave: a brief lens toward its centre.
                x.D.Lens(pos, r0 * 0.35f, 0.012f, life);
            // A ring that failed to spawn marks the proxy dead. Otherwise the proxy takes the
            // ring's life and is bridged to it.
            if (ring.Alive)
            {
                p.Life = ring.Life;
                // In a slot, the ring takes the slot's cached hook, so Proxy treats the slot as
                // busy until the ring dies or its OnTick is replaced. With no slot, a closure
                // bridges this proxy directly.
                if (slot >= 0) { _pxRing[slot] = ring; _pxFlat[slot] = ground; ring.OnTick = _pxHook[slot]; }
                else { bool flat = ground; ring.OnTick = (s, k) => Bridge(s, p, flat); }
            }
            else p.Alive = false;
            return p;
        }

        //  Legacy FxShape control-state proxies. The visible shape is the Fx2Shape above;
        //  the proxy carries the old follow/delegate hooks across to it.

        private static FxShape Proxy(out int slot)
        {
            // Scans for the first reusable slot.
            for (int i = 0; i < PROXIES; i++)
            {
                Fx2Shape o = _pxRing[i];
                // A slot is reusable when its ring is missing, dead or never hooked, or when that
                // ring's OnTick is no longer this slot's hook.
                if (o == null || !o.Alive || _pxHook[i] == null || o.OnTick != _pxHook[i])
                {
                    // A reused slot keeps its already-allocated proxy carrier.
                    slot = i; _pxRing[i] = null;
                    if (_px[i] == null)
                    {
                        _px[i] = new FxShape { Kind = Shape.Ring };
                        int ii = i;
                        // The hook reads _px[ii] and _pxFlat[ii] when called, so a later ShockV2
                        // reusing the slot redirects the same delegate to the new state.
                        _pxHook[i] = (s, k) => Bridge(s, _px[ii], _pxFlat[ii]);
                    }
                    return _px[i];
                }
            }
            // All 32 busy: a throwaway proxy is returned with slot -1.
            slot = -1;
            return new FxShape { Kind = Shape.Ring };
        }

        private static void ClearProxies()
        {
            // Clears every slot whatever kit owns it.
            for (int i = 0; i < PROXIES; i++)
            {
                // A ring still carrying a slot hook meets a dead carrier on its next Bridge call
                // and kills itself.
                if (_px[i] != null) { _px[i].Alive = false; _px[i].OnTick = null; _px[i].Follow = null; }
                _pxRing[i] = null;
            }
        }

        // Per-shape bridge: kills its own ring when the control state dies, so nothing that
        // stops driving a shape can strand the ring.
        private static void Bridge(Fx2Shape s, FxShape p, bool flat)
        {
            // A dead proxy kills its ring and copies nothing.
            if (!p.Alive) { s.Kill(); return; }
            // Age and life flow from ring to proxy first, so the proxy's OnTick sees current
            // timing.
            p.Age = s.Age; p.Life = s.Life;
            // A Follow transform overrides Pos every tick.
            if (p.Follow != null) p.Pos = p.Follow.position + p.FollowOffset;
            if (p.OnTick != null)
            {
                // The proxy's own OnTick may kill the proxy. The check right after kills the ring
                // before any state is copied.
                p.OnTick.Invoke(p, p.K);
                if (!p.Alive) { s.Kill(); return; }
            }
            // After the callbacks, the proxy's state wins and is copied onto the ring.
            s.Pos = p.Pos; s.R0 = p.R0; s.R1 = p.R1; s.A0 = p.A0; s.A1 = p.A1; s.Fade = p.Fade;
            s.GrowEase = p.GrowEase; s.GrowTime = p.GrowTime; s.Spin = p.Spin;
            // Only alpha is clamped to 0..1; the colour channels pass through as they are.
            s.Col = new Color(p.Col.r, p.Col.g, p.Col.b, Mathf.Clamp01(p.Col.a));
            // Up is copied only for ground rings and only when it is non-zero.
            if (flat && p.Up.sqrMagnitude > 1e-6f) s.Up = p.Up.normalized;
        }

        public static void DustV2(Fx2 x, Vector3 at, int n, Color c, float speed = 2.2f, float size = 0.55f)
        {
            if (x == null || n <= 0) return;
            // Dust grows from half to 1.4 times size while fading to transparent.
            P2Spec dust = P2Spec.Make(Spr2.Dust, FxBlend.Normal, Al(c, 0.6f), Al(c, 0f), size * 0.5f, size * 1.4f, 0.85f, speed);
            dust.Drag = 3f; dust.Gravity = -0.4f; dust.Spin = 30f; dust.Up = 0.6f; dust.LifeJit = 0.35f;
            // A ring of dust just above the point, spread 0.25.
            x.P.RingBurst(at + Vector3.up * 0.1f, n, dust, Vector3.up, 0.25f);
            P2Spec puff = P2Spec.Flipbook(Flip.Smoke, FxBlend.Normal, -1, size * 0.6f, size * 1.7f, 1f, speed * 0.3f);
            puff.C0 = Al(c * 0.95f, 0.5f); puff.C1 = Al(c, 0.35f);
            puff.Drag = 2.5f; puff.Gravity = -0.3f; puff.Spin = 10f;
            // Puffs are a third of n, and at least one.
            x.P.Burst(at + Vector3.up * 0.15f, Mathf.Max(1, n / 3), puff, Vector3.up, 1.2f, 0.15f);
        }

        public static void DebrisV2(Fx2 x, Vector3 at, Color c, int n, float speed, Spr spr = Spr.Shard, float size = 0.16f)
        {
            if (x == null || n <= 0) return;
            // Luminance with 0.3/0.59/0.11 channel weights.
            float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            float mx = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            float mn = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            // Ice when blue beats red by more than 0.08 and the colour is bright. For example,
            // (0.7, 0.85, 1.0) has luminance ≈ 0.82 and blue − red = 0.3.
            bool cryo = c.b > c.r + 0.08f && lum > 0.55f;
            // Metal when the colour is nearly grey (channel spread under 0.07) and bright, for
            // example (0.8, 0.8, 0.8).
            bool metal = !cryo && mx - mn < 0.07f && lum > 0.60f;
            // Shard shapes only for Spr.Shard, asking for n/4 clamped to 2..4 before ShapeCount. n
            // = 6 asks for 2.
            int tri = spr == Spr.Shard ? ShapeCount(x, Mathf.Clamp(n / 4, 2, 4)) : 0;
            Color hot = Op(c);
            for (int i = 0; i < tri; i++)
            {
                Vector3 v = Rnd(x);
                // The vertical part is folded upward to at least 0.3 before normalising, so shards
                // always leave upward.
                v.y = Mathf.Abs(v.y) * 0.9f + 0.3f;
                v.Normalize();
                x.M.Shard(at, v * (speed * (0.5f + 0.5f * x.R())) + Vector3.up * (speed * 0.3f), hot,
                    size * (1.3f + 0.6f * x.R()), 1.5f + 0.5f * x.R());
            }
            // The particle fill is n minus the shapes, and at least one.
            int fill = Mathf.Max(1, n - tri);
            P2Spec s = P2Spec.Make(Spr2.RockA, FxBlend.Normal, Op(c), Op(c), size, size * 0.85f, 1.2f, speed);
            s.Gravity = 11f; s.Drag = 0.6f; s.Spin = 540f; s.Up = speed * 0.4f; s.Floor = FloorHit.Settle; s.LifeJit = 0.25f;
            // A themed sprite stands in for the generic chip when one was asked for.
            Spr2 m2 = Themed(spr);
            // A non-shard sprite takes the themed branch. The cryo and metal tests only choose
            // among plain shard debris.
            if (spr != Spr.Shard)
            {
                s.Sprite = m2; s.Blend = FxBlend.Glow; s.Hot = 0.2f; s.Upright = P2Spec.UprightOf(m2);
                s.Floor = FloorHit.Settle; s.C1 = Al(c, 0.6f);
                x.P.Burst(at, fill, s, Vector3.up, 1.4f, 0f);
            }
            else if (cryo)
            {
                s.Blend = FxBlend.Glow; s.Floor = FloorHit.Bounce; s.Bounce = 0.3f; s.Hot = 0.15f;
                // Ice debris is split three ways across shard sprites and bounces.
                Burst3(x, at, fill, s, Spr2.ShardA, Spr2.ShardB, Spr2.ShardC, Vector3.up, 1.4f, 0f);
            }
            else if (metal)
            {
                s.Sprite = Spr2.MetalShard; s.Floor = FloorHit.Bounce; s.Bounce = 0.35f;
                x.P.Burst(at, fill, s, Vector3.up, 1.4f, 0f);
            }
            else
            {
                // Default rock debris settles on the floor, split across three rock sprites.
                Burst3(x, at, fill, s, Spr2.RockA, Spr2.RockB, Spr2.RockC, Vector3.up, 1.4f, 0f);
            }
        }

        private static Spr2 Themed(Spr spr)
        {
            // Star4 and StarPt share one sprite, and any unlisted value falls back to RockB.
            switch (spr)
            {
                case Spr.Leaf: return Spr2.Leaf;
                case Spr.Hex: return Spr2.Hex;
                case Spr.HexFill: return Spr2.HexFill;
                case Spr.Code0: return Spr2.Code0;
                case Spr.Code1: return Spr2.Code1;
                case Spr.Gear: return Spr2.Gear;
                case Spr.Diamond: return Spr2.ShardB;
                case Spr.Snow: return Spr2.SnowA;
                case Spr.Bubble: return Spr2.Bubble;
                case Spr.Drop: return Spr2.Drip;
                case Spr.Cracked: return Spr2.MetalShard;
                case Spr.Heart: return Spr2.Heart;
                case Spr.Plus: return Spr2.Plus;
                case Spr.Cross: return Spr2.Cross;
                case Spr.Shield: return Spr2.Shield;
                case Spr.Star4:
                case Spr.StarPt: return Spr2.Star4;
                case Spr.Flame: return Spr2.FlameB;
                case Spr.Smoke: return Spr2.SmokeB;
                case Spr.Omega: return Spr2.Omega;
                case Spr.Rune: return Spr2.Rune;
                case Spr.Chevron: return Spr2.Chevron;
                case Spr.Spiral: return Spr2.Spiral;
                case Spr.Bolt: return Spr2.Bolt;
                case Spr.ArrowUp: return Spr2.ArrowUp;
                case Spr.ArrowDown: return Spr2.ArrowDown;
                default: return Spr2.RockB;
            }
        }

        public static void SmokeV2(Fx2 x, Vector3 at, Color c, int n, float size = 0.8f, float life = 1.1f)
        {
            if (x == null || n <= 0) return;
            // Puffs live 1.15 times the given life.
            P2Spec puff = P2Spec.Flipbook(Flip.Smoke, FxBlend.Normal, -1, size * 0.6f, size * 1.6f, life * 1.15f, 0.9f);
            // Alpha goes from 0.55 to 0.4 over life; c's own alpha is replaced.
            puff.C0 = Al(c, 0.55f); puff.C1 = Al(c, 0.4f);
            puff.Drag = 2f; puff.Gravity = -0.5f; puff.Spin = 12f; puff.FadeIn = 0.08f; puff.LifeJit = 0.25f;
            x.P.Burst(at, n, puff, Vector3.up, 2f, 0.3f);
        }

        public static void FlamesV2(Fx2 x, Vector3 at, Pal pal, int n, float speed, float size = 0.35f, float life = 0.55f,
            float spread = 0.25f, Vector3? dir = null, float cone = 2f)
        {
            if (x == null || n <= 0) return;
            int ramp = RampOf(pal);
            // No direction given means straight up.
            Vector3 d = dir ?? Vector3.up;
            // A third of n become flame tongues and the rest, at least one, the flipbook wash. n =
            // 8 gives 2 tongues and 6 wash; n = 2 gives 0 tongues and 2 wash.
            int hero = n / 3, wash = Mathf.Max(1, n - hero);
            P2Spec fire = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, ramp, size * 1.05f, size * 1.45f, life * 1.1f, speed);
            Tint(ref fire, pal, ramp, 0.55f);
            fire.Drag = 2.4f; fire.Gravity = -3.5f; fire.Hot = 0.3f; fire.Erode1 = 0.6f; fire.Edge = 0.5f; fire.SpeedJit = 0.45f;
            x.P.Burst(at, wash, fire, d, cone, spread);
            if (hero > 0)
            {
                P2Spec tongue = P2Spec.Make(Spr2.FlameA, FxBlend.Add, Color.white, Color.white, size * 0.8f, size * 1.15f, life * 0.85f, speed * 1.1f);
                Tint(ref tongue, pal, ramp, 0.5f);
                tongue.Drag = 2.4f; tongue.Gravity = -4f; tongue.Hot = 0.45f; tongue.Erode1 = 0.55f; tongue.Edge = 0.5f;
                // The tongues are split three ways across FlameA, FlameB and FlameC.
                Burst3(x, at, hero, tongue, Spr2.FlameA, Spr2.FlameB, Spr2.FlameC, d, cone, spread);
            }
            // From n = 3, n/3 embers are added.
            if (n >= 3) Embers(x, at, pal, ramp, Mathf.Max(1, n / 3), spread + 0.1f);
            // From n = 8, haze and a light are added.
            if (n >= 8)
            {
                x.D.Haze(at + Vector3.up * 0.3f, Mathf.Max(0.5f, size * 2.6f), 0.012f, life * 1.8f, 1.2f);
                // Light intensity is 0.35 + 0.03n capped at 1.2: n = 10 gives 0.65.
                LightAt(x, at, Mix(pal.Main, pal.Core, 0.3f), Mathf.Min(1.2f, 0.35f + n * 0.03f), 1.3f + size * 2f, life * 1.4f, 0.3f);
            }
        }

        public static void EmbersV2(Fx2 x, Vector3 at, Pal pal, int n, float spread = 0.6f)
        {
            // A thin wrapper that works out the ramp from the palette itself.
            Embers(x, at, pal, RampOf(pal), n, spread);
        }

        public static void ShatterV2(Fx2 x, Vector3 at, Pal pal, int n, float speed)
        {
            if (x == null || n <= 0) return;
            int ramp = RampOf(pal);
            Color hot = Mix(pal.Main, pal.Core, 0.5f);
            // Shard shapes ask for n/3 clamped to 3..6, then ShapeCount.
            int tri = ShapeCount(x, Mathf.Clamp(n / 3, 3, 6));
            for (int i = 0; i < tri; i++)
            {
                Vector3 v = Rnd(x);
                // The vertical part is folded upward to at least 0.25 before normalising.
                v.y = Mathf.Abs(v.y) * 0.8f + 0.25f;
                v.Normalize();
                float sp = speed * (0.45f + 0.55f * x.R());
                x.M.Shard(at + v * 0.06f, v * sp + Vector3.up * (speed * 0.3f), hot, 0.15f + 0.12f * x.R(), 1.6f + 0.6f * x.R());
            }
            P2Spec chip = P2Spec.Make(Spr2.ShardA, FxBlend.Glow, Color.white, Color.white, 0.14f, 0.11f, 1.2f, speed);
            Tint(ref chip, pal, ramp, 1f);
            chip.Gravity = 11f; chip.Drag = 0.6f; chip.Spin = 540f; chip.Up = speed * 0.4f;
            chip.Floor = FloorHit.Bounce; chip.Bounce = 0.3f; chip.Hot = 0.15f;
            // The chip count is n minus the shapes, at least one, split three ways.
            Burst3(x, at, Mathf.Max(1, n - tri), chip, Spr2.ShardA, Spr2.ShardB, Spr2.ShardC, Vector3.up, 1.4f, 0f);
            P2Spec ice = P2Spec.Make(Spr2.SnowA, FxBlend.Add, Op(pal.Core), Al(pal.Main, 0f), 0.14f, 0.08f, 1.1f, speed * 0.4f);
            ice.Gravity = 0.6f; ice.Drag = 1.5f; ice.Spin = 90f;
            // Snow count is n/2 + 2, so even n = 1 gives two flakes.
            Burst3(x, at, n / 2 + 2, ice, Spr2.SnowA, Spr2.SnowB, Spr2.SnowC, Vector3.up, 2f, 0.3f);
            P2Spec glint = P2Spec.Make(Spr2.IceGlint, FxBlend.Add, Color.white, Al(pal.Core, 0f), 0.1f, 0.05f, 1f, speed * 0.25f);
            glint.Flicker = 0.9f; glint.Hot = 1f; glint.Drag = 2f; glint.Gravity = 0.25f; glint.Swirl = 0.9f; glint.LifeJit = 0.45f;
            x.P.Burst(at, Mathf.Max(2, n / 2), glint, Vector3.up, 2f, 0.3f);
            P2Spec mist = P2Spec.Make(Spr2.Mist, FxBlend.Normal, Al(Mix(pal.Core, Color.white, 0.3f), 0.32f), Al(pal.Core, 0f),
                0.3f, 0.9f, 1.2f, 0.5f);
            mist.Drag = 2f; mist.Gravity = 0.15f; mist.Spin = 10f; mist.FadeIn = 0.1f;
            x.P.Burst(at, 2, mist, Vector3.up, 2f, 0.15f);
            // From n = 10, a minor light.
            if (n >= 10) LightAt(x, at, Mix(pal.Main, pal.Core, 0.4f), 0.55f, 1.3f, 0.25f, 0f, null, true);
        }

        public static void ArcsV2(Fx2 x, Vector3 at, Pal pal, int n, float radius, float life = 0.18f, float width = 0.06f)
        {
            if (x == null || n <= 0) return;
            // The arc count follows FxScale.Count, rounded. A small scale can round it to 0, and
            // then nothing is drawn.
            if (FxScale.Count != 1f) n = Mathf.RoundToInt(n * FxScale.Count);
            // Tier 2 and up halves the count, rounding up: 3 becomes 2 and 5 becomes 3.
            if (x.Tier >= 2 && n > 1) n = (n + 1) / 2;
            // Every arc uses the opaque main colour.
            Color col = Op(pal.Main);
            for (int i = 0; i < n; i++)
            {
                // The vertical part is squashed by 0.8; a zero vector falls back to up.
                Vector3 v = new Vector3(x.S(), x.S() * 0.8f, x.S());
                v = (v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.up) * radius;
                // Each arc runs from 20% of the radius out to the full radius, with life 0.7 to
                // 1.3 times life depending on x.R().
                x.M.Arc(at + v * 0.2f, at + v, col, width, life * (0.7f + x.R() * 0.6f));
                // Sparks are only considered for the first three arcs, each passing the x.R() <
                // 0.6 test.
                if (i < 3 && x.R() < 0.6f)
                {
                    P2Spec jolt = P2Spec.Make(Spr2.Spark, FxBlend.Add, Op(pal.Core), Al(pal.Main, 0.7f), 0.07f, 0.025f, 0.28f, 3f);
                    jolt.Stretch = 0.045f; jolt.Hot = 0.9f; jolt.Drag = 2f; jolt.Gravity = 6f; jolt.SpeedJit = 0.5f;
                    x.P.Burst(at + v, 2, jolt, v, 1.2f, 0f);
                }
            }
            // A minor light when at least two arcs remain after scaling.
            if (n >= 2) LightAt(x, at, Mix(pal.Main, Color.white, 0.35f), 0.5f, 1.3f, life * 1.5f, 0.85f, null, true);
        }

        //  Short circuit: hands the fighter to a circuit effect that runs from here on.

        public static Fx2Circuit ShortCircuit(Fx2 x, FighterView f, float k)
        {
            // Also needs the fighter's Motion; otherwise returns null and no circuit starts.
            if (x == null || f == null || f.Fig == null || f.Motion == null) return null;
            // The circuit is returned to the caller; Fx2Kit keeps no reference to it.
            Fx2Circuit c = new Fx2Circuit(f);
            c.Begin(x, f, k);
            return c;
        }

        //  Per-frame ticking of queued work. Hosts call this once a frame per kit.

        public static float Clock { get { return _clock; } }

        public static void Tick(Fx2 x, float dt)
        {
            if (x == null) return;
            // NaN or negative dt becomes 0. Entries still age by serial, but their timers do not
            // move.
            if (!(dt > 0f)) dt = 0f;
            // The shared clock advances on every kit's Tick.
            _clock += dt;
            // Incremented before scanning, so entries touched in this call record the new value.
            _serial++;
            // Delayed callbacks.
            for (int i = 0; i < DELAYS; i++)
            {
                // Empty slot.
                if (_delay[i].A == null) continue;
                // Entries of other kits are left for their own kit unless they have gone stale.
                if (_delay[i].X != x)
                {
                    if (_serial - _delay[i].Seen > STALE) _delay[i] = default(Delay);
                    continue;
                }
                // Marks the delay as seen by its kit.
                _delay[i].Seen = _serial;
                // Counts down the remaining delay.
                _delay[i].T -= dt;
                // Not yet due.
                if (_delay[i].T > 0f) continue;
                // The slot is copied and cleared before Run, so the action may queue new After
                // work, even into this slot, and a throwing action cannot stay pending.
                Delay d = _delay[i];
                _delay[i] = default(Delay);
                // Run pushes the FxScale captured at queue time.
                Run(d.A, d.Sz, d.Ct, d.Lf);
            }
            // Streams and cast lenses.
            for (int i = 0; i < JOBS; i++)
            {
                // Empty job slot.
                if (_job[i].Kind == 0) continue;
                // Same stale rule as for delays.
                if (_job[i].X != x)
                {
                    if (_serial - _job[i].Seen > STALE) _job[i] = default(Job);
                    continue;
                }
                // Marks the job as seen by its kit.
                _job[i].Seen = _serial;
                // The fighter the job acts on.
                FighterView f = _job[i].F;
                // A job whose fighter lost Fig or Motion ends here, and lens jobs also kill their
                // distortion.
                if (f == null || f.Fig == null || f.Motion == null) { if (_job[i].Kind == J_LENS) x.D.Kill(_job[i].Id); _job[i] = default(Job); continue; }
                // Counts down the job's remaining time.
                _job[i].Left -= dt;
                // On expiry, lens jobs kill their distortion and the slot is cleared.
                if (_job[i].Left <= 0f) { if (_job[i].Kind == J_LENS) x.D.Kill(_job[i].Id); _job[i] = default(Job); continue; }
                // Lens jobs only move their distortion to the chosen hand; they emit no arcs.
                if (_job[i].Kind == J_LENS) { x.D.Move(_job[i].Id, f.HandWorld(_job[i].Near)); continue; }
                // With Rate 14 and dt 0.016, Acc gains 0.224 a frame, so an arc is due about every
                // fourth or fifth frame.
                _job[i].Acc += _job[i].Rate * dt;
                // Whole emissions due this frame.
                int due = (int)_job[i].Acc;
                // Nothing due yet; the fraction stays in Acc.
                if (due <= 0) continue;
                // The whole part is taken out of Acc.
                _job[i].Acc -= due;
                // After a stall, at most three arcs are drawn. Acc has already been reduced by the
                // full due count, so the extra is lost.
                if (due > 3) due = 3;                     // never a million-spark frame
                // A copy so the loop reads stable values.
                Job j = _job[i];
                // The captured scale is pushed and popped in finally, so one failing job cannot
                // leave its scale on the stack for the others.
                FxScale.Push(j.Sz, j.Ct, j.Lf);
                try
                {
                    for (int e = 0; e < due; e++)
                    {
                        // Any kind other than crawl is a paw job here, since lens jobs returned
                        // earlier.
                        if (j.Kind == J_CRAWL) CrawlOne(x, f, j.Col, j.Width);
                        else PawOne(x, f, j.Near, j.Col, j.Width);
                    }
                }
                catch (Exception ex) { Debug.LogException(ex); }
                finally { FxScale.Pop(); }
            }
        }

        /// <summary>Drop everything queued on one kit, or on every kit when null.</summary>
        public static void Clear(Fx2 x)
        {
            // null clears every kit's delays; otherwise only this kit's.
            for (int i = 0; i < DELAYS; i++) if (x == null || _delay[i].X == x) _delay[i] = default(Delay);
            // Jobs are cleared the same way.
            for (int i = 0; i < JOBS; i++) if (x == null || _job[i].X == x) _job[i] = default(Job);
            // Light records are cleared the same way.
            for (int i = 0; i < RECENT; i++) if (x == null || _lit[i].X == x) _lit[i] = default(Lit);
            // Proxies are cleared for every kit, whatever x is.
            ClearProxies();
        }

        /// <summary>Run an effect a beat later, carrying the caller's scale. With no delay,
        /// or with every slot taken, it runs at once.</summary>
        public static void After(Fx2 x, float seconds, Action a)
        {
            // Nothing is queued without a kit or an action.
            if (x == null || a == null) return;
            // Zero, negative or NaN seconds run the action now under the caller's current scale,
            // with no push.
            if (!(seconds > 0f)) { a(); return; }
            // Takes the first free slot.
            for (int i = 0; i < DELAYS; i++)
            {
                if (_delay[i].A != null) continue;
                // Captures the current FxScale so the callback later plays at the same size, count
                // and life.
                _delay[i] = new Delay { X = x, T = seconds, Sz = FxScale.Size, Ct = FxScale.Count, Lf = FxScale.Life,
                                        A = a, Seen = _serial };
                return;
            }
            // Over capacity: deliver now rather than never.
            a();
        }

        private static void Run(Action a, float sz, float ct, float lf)
        {
            // Pushes the scale captured at queue time.
            FxScale.Push(sz, ct, lf);
            // Exceptions are logged and not rethrown, so Tick moves on to the other slots.
            try { a(); }
            catch (Exception ex) { Debug.LogException(ex); }
            finally { FxScale.Pop(); }
        }

        //  Ongoing work

        private static void NewJob(Fx2 x, byte kind, FighterView f, bool near, Color col, float seconds, float rate, float width, int id = -1)
        {
            // The slot to use; -1 until one is chosen.
            int free = -1;
            // Least remaining time seen so far.
            float soonest = float.MaxValue;
            for (int i = 0; i < JOBS; i++)
            {
                // The first empty slot wins at once.
                if (_job[i].Kind == 0) { free = i; break; }
                // Otherwise it remembers the busy job with the least time left.
                if (_job[i].Left < soonest) { soonest = _job[i].Left; free = i; }
            }
            // No slot chosen: the job is not started.
            if (free < 0) return;
            // A lens job being evicted from this kit has its distortion killed first.
            if (_job[free].Kind == J_LENS && _job[free].X == x) x.D.Kill(_job[free].Id);
            // The new job captures the current FxScale, which Tick pushes whenever it emits.
            _job[free] = new Job { X = x, F = f, Kind = kind, Near = near, Col = col, Left = seconds,
                Rate = rate, Acc = 0f, Sz = FxScale.Size, Ct = FxScale.Count, Lf = FxScale.Life,
                Width = width, Id = id, Seen = _serial };
        }

        /// <summary>Stop whatever this Buddy's streams and overlay lenses were doing.</summary>
        public static void StopJobs(FighterView f)
        {
            // Scans every job slot, whatever kit owns it.
            for (int i = 0; i < JOBS; i++)
            {
                // Skips empty slots and other fighters.
                if (_job[i].Kind == 0 || _job[i].F != f) continue;
                // Lens distortion is killed through the kit that owns the job.
                if (_job[i].Kind == J_LENS && _job[i].X != null) _job[i].X.D.Kill(_job[i].Id);
                _job[i] = default(Job);
            }
        }

        //  Dynamic light overlays. Several effects firing at once on one Buddy must read as
        //  one flash that is briefly stronger, so a light placed within a short time of a
        //  live one nearby is folded into it instead of stacking.

        /// <summary>
        /// Add a light through a kit, folding near-duplicates inside a short time window
        /// into one light at the stronger intensity. Returns the overlay id, or -1 when the
        /// kit has no light layer or the light is refused. A minor light (aura pulse, idle
        /// glow, glint) backs off once the kit already carries four dynamic lights (two on
        /// lower tiers), so ambience is never what spends the budget.
        /// </summary>
        public static int LightAt(Fx2 x, Vector3 at, Color col, float intensity, float radius, float life,
            float flicker = 0f, Transform follow = null, bool minor = false)
        {
            // Refuses the light without a light layer, or when intensity or radius is zero,
            // negative or NaN.
            if (x == null || x.L == null || !(intensity > 0f) || !(radius > 0f)) return -1;
            // Alpha is forced to 1; only rgb reaches the light.
            col.a = 1f;
            // Looks for a recent light to fold this one into.
            for (int i = 0; i < RECENT; i++)
            {
                // Only this kit's records that still hold an id.
                if (_lit[i].X != x || _lit[i].Id <= 0) continue;
                // Beyond 0.03 of the shared clock, the record no longer folds.
                if (_clock - _lit[i].T > 0.03f) continue;                 // left the fold window
                // Must be within 0.9 units, since 0.81 is 0.9 squared.
                if ((_lit[i].At - at).sqrMagnitude > 0.81f) continue;     // not the same light source
                // The recorded light must still be alive according to x.L.Alive.
                if (!x.L.Alive(_lit[i].Id)) continue;                     // retired or detached meanwhile
                // A minor light reuses the live one untouched.
                if (minor) return _lit[i].Id;                             // ambient hums never stack
                // Compares intensity × radius. For example, a recorded 0.6 × 1.3 = 0.78 absorbs a
                // new 0.5 × 1.4 = 0.7.
                float have = _lit[i].I * _lit[i].R, want = intensity * radius;
                if (want <= have)
                {
                    // When absorbed, the existing light is only raised, never lowered, and its id
                    // is returned.
                    if (intensity > _lit[i].I) { x.L.Fade(_lit[i].Id, intensity, 0f); _lit[i].I = intensity; }
                    return _lit[i].Id;
                }
                // A stronger newcomer retires the recorded light and falls through to add itself.
                x.L.Fade(_lit[i].Id, 0f, 0f);                             // retire the weaker one
                _lit[i].Id = -1;
                break;
            }
            // Minor lights back off at four live lights, or two at tier 2 and above.
            if (minor && x.L.Live >= (x.Tier >= 2 ? 2 : 4)) return -1;
            // Adds the new light.
            int id = x.L.Add(at, col, intensity, radius, life, flicker, follow);
            // Only a positive id is recorded for folding.
            if (id > 0)
            {
                // Records the new light for later folding.
                _lit[_litNext] = new Lit { X = x, Id = id, T = _clock, I = intensity, R = radius, At = at };
                // The write position wraps around the eight-slot ring.
                _litNext = (_litNext + 1) % RECENT;
            }
            return id;
        }

        //  Small helpers

        internal static float Wb { get { return FxScale.W * Mathf.Max(0.05f, FxScale.Size); } }

        /// <summary>
        /// Keeps rgb and replaces alpha.
        /// </summary>
        internal static Color Al(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        /// <summary>
        /// Keeps rgb and sets alpha to 1.
        /// </summary>
        internal static Color Op(Color c) { return new Color(c.r, c.g, c.b, 1f); }

        internal static Color Mix(Color a, Color b, float t)
        {
            // Blends the two colours.
            Color c = Color.Lerp(a, b, t);
            // The result is always opaque, so the inputs' alphas never matter.
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// Inputs below 0.01, including 0 and negatives, give 0.1. k = 4 gives 2.
        /// </summary>
        internal static float Sq(float k) { return Mathf.Sqrt(Mathf.Max(0.01f, k)); }

        /// <summary>
        /// Rounds and keeps at least one: Cnt(0.3) = 1 and Cnt(7.6) = 8.
        /// </summary>
        internal static int Cnt(float n) { return Mathf.Max(1, Mathf.RoundToInt(n)); }

        internal static int ShapeCount(Fx2 x, float n)
        {
            // Scales by FxScale.Count and halves at tier 2 and above, with a minimum of one. For
            // example, 4 at count 1 gives 4, or 2 at tier 2.
            return Mathf.Max(1, Mathf.RoundToInt(n * FxScale.Count * (x.Tier >= 2 ? 0.5f : 1f)));
        }

        /// <summary>
        /// Keeps x and z and moves the point to the kit's floor height.
        /// </summary>
        internal static Vector3 FloorAt(Fx2 x, Vector3 at) { return new Vector3(at.x, x.FloorY, at.z); }

        private static Vector3 EyePos(Fx2 x, Vector3 fallback)
        {
            // The camera comes from x.Kit.Eye when there is one.
            Camera cam = x != null && x.Kit != null ? x.Kit.Eye : null;
            // Without a camera, the eye is taken as 20 units toward −z from the fallback point, so
            // ToEye gives back and Behind pushes toward +z.
            return cam != null ? cam.transform.position : fallback + Vector3.back * 20f;
        }

        public static Vector3 ToEye(Fx2 x, Vector3 at)
        {
            // Direction from the point to the eye.
            Vector3 v = EyePos(x, at) - at;
            // A point at the eye itself falls back to back.
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.back;
        }

        internal static Vector3 Behind(Fx2 x, Vector3 at, float dist)
        {
            // Direction from the eye through the point.
            Vector3 v = at - EyePos(x, at);
            // Flattened, so the result stays at the point's height.
            v.y = 0f;
            // With the eye at (0, 5, −10) and the point at the origin, the result is (0, 0, dist).
            // A point right under the eye comes back unchanged.
            return v.sqrMagnitude > 1e-6f ? at + v.normalized * dist : at;
        }

        public static Vector3 Rnd(Fx2 x)
        {
            // Tries up to eight candidates built from three x.S() values.
            for (int tries = 0; tries < 8; tries++)
            {
                // One candidate vector.
                Vector3 v = new Vector3(x.S(), x.S(), x.S());
                // Its squared length.
                float m = v.sqrMagnitude;
                // Keeps the first candidate whose squared length is in (0.01, 1] and returns it at
                // unit length.
                if (m > 0.01f && m <= 1f) return v / Mathf.Sqrt(m);
            }
            // After eight misses it falls back to up.
            return Vector3.up;
        }

        internal static Vector3 RndFlat(Fx2 x)
        {
            // An angle of x.R() × 2π around the vertical gives a unit horizontal vector.
            float ang = x.R() * Mathf.PI * 2f;
            return new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
        }

        public static int RampOf(Pal p)
        {
            // Exact palette match against each preset. A custom or altered palette gets -1. The
            // return values are the same ints as the element constants.
            if (Same(p, ArenaColors.Thermal)) return THERMAL;
            if (Same(p, ArenaColors.Volt)) return VOLT;
            if (Same(p, ArenaColors.Cryo)) return CRYO;
            if (Same(p, ArenaColors.Corrosive)) return CORROSIVE;
            if (Same(p, ArenaColors.Void)) return VOID;
            if (Same(p, ArenaColors.Plasma)) return PLASMA;
            if (Same(p, ArenaColors.Kinetic)) return KINETIC;
            if (Same(p, ArenaColors.Neutral)) return NEUTRAL;
            return -1;
        }

        private static bool Same(Pal a, Pal b)
        {
            // Compares Main, Core and Deep; any other palette fields are ignored.
            return a.Main == b.Main && a.Core == b.Core && a.Deep == b.Deep;
        }

        internal static void Tint(ref P2Spec s, Pal p, int ramp, float a1 = 1f)
        {
            // With a preset ramp, the ramp supplies the colour, so C0 and C1 are white, with end
            // alpha a1.
            if (ramp >= 0) { s.Ramp = ramp; s.C0 = Color.white; s.C1 = Al(Color.white, a1); return; }
            // Without one, particles fade from opaque core to main at alpha a1.
            s.Ramp = -1; s.C0 = Op(p.Core); s.C1 = Al(p.Main, a1);
        }

        private static void Burst3(Fx2 x, Vector3 at, int n, P2Spec s, Spr2 a, Spr2 b, Spr2 c, Vector3 dir, float cone, float spread)
        {
            // Nothing for n ≤ 0.
            if (n <= 0) return;
            // Splits n across three sprites as evenly as possible, extra to the first: 8 gives 3,
            // 3, 2 and 2 gives 1, 1, 0.
            int na = (n + 2) / 3, nb = (n + 1) / 3, nc = n / 3;
            s.Sprite = a;
            // The first sprite always gets at least one, since n > 0.
            x.P.Burst(at, na, s, dir, cone, spread);
            if (nb > 0) { s.Sprite = b; x.P.Burst(at, nb, s, dir, cone, spread); }
            if (nc > 0) { s.Sprite = c; x.P.Burst(at, nc, s, dir, cone, spread); }
        }

        /// <summary>A decal on the floor under a point; smaller the higher the point, none
        /// when it is too far above the floor or the kit has no ground.</summary>
        public static Fx2Shape FloorMark(Fx2 x, Vector3 at, DecalKind kind, Color body, Color glow, float radius, float life,
            float grow = 0.25f, float cool = 1.5f)
        {
            // No decal without a kit, or when x.Ground is 0.01 or less.
            if (x == null || x.Ground <= 0.01f) return null;
            // Height of the point above the floor.
            float height = at.y - x.FloorY;
            // More than 2.6 above the floor gives no decal.
            if (height > 2.6f) return null;
            // Radius shrinks from full at floor level to 55% at 2.6 up. 1.3 up with radius 0.5
            // gives about 0.39.
            float r = radius * Mathf.Lerp(1f, 0.55f, Mathf.Clamp01(height / 2.6f));
            // A zero body alpha counts as 1, and the result is scaled by x.Ground up to 1.
            body.a = Mathf.Clamp01((body.a > 0f ? body.a : 1f) * Mathf.Min(1f, x.Ground));
            // The decal is placed at floor height under the point.
            Fx2Shape mark = x.M.Decal(FloorAt(x, at), kind, body, Op(glow), r, life, grow, cool);
            // A shape that is not alive is reported as null, which callers use to skip follow-ups.
            return mark.Alive ? mark : null;
        }

        /// <summary>Where the segment from-to first enters a sphere; 'to' when it never does.</summary>
        public static Vector3 SphereEntry(Vector3 from, Vector3 to, Vector3 centre, float radius)
        {
            // The segment vector from from to to.
            Vector3 ray = to - from;
            // Its squared length.
            float rr = ray.sqrMagnitude;
            // A zero-length segment has no direction.
            if (rr < 1e-8f)
            {
                // Direction from the centre to to.
                Vector3 outward = to - centre;
                // For a zero-length segment, returns the sphere point toward to, or to itself when
                // to is at the centre.
                return outward.sqrMagnitude > 1e-8f ? centre + outward.normalized * radius : to;
            }
            // from relative to the centre.
            Vector3 rel = from - centre;
            // b and c are the quadratic terms for |rel + t·ray|² = radius².
            float b = 2f * Vector3.Dot(rel, ray);
            float c = rel.sqrMagnitude - radius * radius;
            // A negative discriminant means the line misses the sphere.
            float disc = b * b - 4f * rr * c;
            // A miss returns to.
            if (disc < 0f) return to;
            // The smaller root is the entry. From (0,0,0) to (4,0,0) with centre (2,0,0) and
            // radius 1: rr = 16, b = −16, c = 3, disc = 64, t = 0.25, giving (1,0,0).
            float t = (-b - Mathf.Sqrt(disc)) / (2f * rr);
            // An entry beyond the segment's end returns to. When from starts inside the sphere, t
            // is negative and the point lies before from on the line.
            return t > 1f ? to : from + ray * t;
        }

        /// <summary>A random point on the Buddy's body, optionally on the side facing the camera.</summary>
        public static Vector3 BodyPoint(Fx2 x, FighterView f, bool camSide)
        {
            // Measured in the fighter's Motion frame.
            Transform t = f.Motion;
            // Standing height of the fighter.
            float height = f.StandHeight;
            // Points stay within 60% of the half-width.
            float half = f.HalfWidth * 0.6f;
            // Height fraction is 0.14 plus 0.72 × x.R().
            float along = 0.14f + 0.72f * x.R();
            // Width follows a sine profile: full at mid-height, about 0.63 of it at fraction 0.14.
            float bulge = 0.35f + 0.65f * Mathf.Sin(along * Mathf.PI);
            // An angle of x.R() × 2π around the body.
            float ang = x.R() * Mathf.PI * 2f;
            // Horizontal direction in the fighter's right/forward plane.
            Vector3 side = t.right * Mathf.Cos(ang) + t.forward * Mathf.Sin(ang);
            // Mid-body point, used for the camera test.
            Vector3 mid = t.position + t.up * (height * 0.5f);
            // With camSide, a direction facing away from the eye is flipped toward it.
            if (camSide && Vector3.Dot(side, EyePos(x, mid) - mid) < 0f) side = -side;
            // Base plus height × along up, plus side × half × bulge.
            return t.position + t.up * (height * along) + side * (half * bulge);
        }

        public static void LightFlash(Fx2 x, Vector3 at, Color col, float intensity, float radius, float life, float flicker = 0f)
        {
            // A non-minor light with no follow transform; the returned id is discarded.
            LightAt(x, at, col, intensity, radius, life, flicker);
        }

        public static void Glint(Fx2 x, Vector3 at, Color col, float size)
        {
            if (x == null) return;
            // Size is floored at 0.05.
            size = Mathf.Max(0.05f, size);
            // Highlight colour, 55% toward white.
            Color hi = Mix(col, Color.white, 0.55f);
            P2Spec star = P2Spec.Make(Spr2.Star6, FxBlend.Add, hi, Al(col, 0f), size * 0.4f, size * 1f, 0.2f, 0f);
            star.Hot = 0.9f; star.Spin = 90f; star.LifeJit = 0.1f;
            x.P.Emit(at, Vector3.zero, star);
            P2Spec flare = P2Spec.Make(Spr2.Flare, FxBlend.Add, hi, Al(col, 0f), size * 1f, size * 1.6f, 0.16f, 0f);
            flare.Upright = true; flare.Hot = 1f; flare.LifeJit = 0.1f;
            x.P.Emit(at, Vector3.zero, flare);
            P2Spec core = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, Color.white, Al(col, 0f), size * 0.45f, size * 0.75f, 0.12f, 0f);
            core.Hot = 1f; core.LifeJit = 0.1f;
            x.P.Emit(at, Vector3.zero, core);
            // Minor light with intensity 0.4 + 0.2 × min(2, size) and radius 0.9 + 0.5 × min(2.5,
            // size).
            LightAt(x, at, col, 0.4f + 0.2f * Mathf.Min(2f, size), 0.9f + 0.5f * Mathf.Min(2.5f, size), 0.12f, 0.2f, null, true);
            // A bulge only for glints of size 0.6 or more.
            if (size >= 0.6f) x.D.Bulge(at, 0.3f * size, 0.014f, 0.14f);
        }

        public static void Shockwave(Fx2 x, Vector3 at, Color col, Color edge, float r1, float life, bool ground = true, float refract = -1f)
        {
            if (x == null) return;
            // A ground ring is lifted to at least floor height plus 0.05.
            Vector3 pos = ground ? new Vector3(at.x, Mathf.Max(at.y, x.FloorY) + 0.05f, at.z) : at;
            // Starting radius is 12% of r1, at least 0.08.
            float r0 = Mathf.Max(0.08f, r1 * 0.12f);
            // r1 = 2.2 gives a start radius of 0.264 and a width of 0.234.
            float width = Mathf.Clamp(0.08f + 0.07f * r1, 0.08f, 0.3f);
            // Ground rings lie flat; others take a zero normal.
            x.M.Ring(pos, ground ? Vector3.up : Vector3.zero, Op(col), Op(edge), r0, r1, life, width).Fade = 0.65f;
            // The default refraction is 0.012 + 0.008 × min(r1, 2.5), about 0.03 for r1 = 2.2; a
            // positive refract overrides it.
            x.D.Ring(pos, r0, r1 * 1.05f, refract > 0f ? refract : 0.012f + 0.008f * Mathf.Min(r1, 2.5f), life, ground);
        }

        public static void FireBurst(Fx2 x, Vector3 at, Pal p, int ramp, float size, float k)
        {
            if (x == null) return;
            // s combines the caller's size with the strength curve.
            float e = Sq(k), s = size * e;
            // Light radius uses size floored at 0.6, so small bursts still light their
            // surroundings.
            LightAt(x, at, Mix(p.Main, p.Core, 0.35f), Mathf.Min(1.6f, 0.95f * e), 1.9f * Mathf.Max(0.6f, size) * e, 0.55f, 0.3f);
            P2Spec core = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, Color.white, Al(p.Core, 0f), 0.6f * s, 1.1f * s, 0.16f, 0f);
            core.Hot = 1f; core.LifeJit = 0.1f;
            // A bright core flash at the centre.
            x.P.Emit(at, Vector3.zero, core);
            // Speed scales with size only, not with strength.
            P2Spec fire = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, ramp, 0.4f * s, 0.75f * s, 0.6f, 2.6f * size);
            Tint(ref fire, p, ramp, 0.6f); fire.Drag = 2.6f; fire.Gravity = -3.2f; fire.Hot = 0.3f;
            fire.Erode1 = 0.65f; fire.Edge = 0.55f; fire.SpeedJit = 0.5f; fire.Fps = 22f;
            x.P.Burst(at, Cnt(16 * k), fire, Vector3.up, 2f, 0.12f * size);
            P2Spec tongue = P2Spec.Make(Spr2.FlameA, FxBlend.Add, Color.white, Color.white, 0.3f * s, 0.5f * s, 0.42f, 3.4f * size);
            Tint(ref tongue, p, ramp, 0.5f); tongue.Hot = 0.4f; tongue.Drag = 2.2f; tongue.Gravity = -4f;
            tongue.Erode1 = 0.6f; tongue.Edge = 0.6f;
            Burst3(x, at, Cnt(8 * k), tongue, Spr2.FlameA, Spr2.FlameB, Spr2.FlameC, Vector3.up, 1.6f, 0.1f * size);
            // Drips use Drips, which switches to acid goo for the corrosive ramp.
            Drips(x, at, p, ramp, Cnt(8 * k), 3.2f * size, 0.11f * Mathf.Max(0.8f, size));
            // Embers, a quarter of them falling back to the floor.
            Embers(x, at, p, ramp, Cnt(16 * k), 0.35f * size);
            // Smoke 0.45 behind the point as seen from the camera and 0.3 up.
            Smoke(x, Behind(x, at, 0.45f) + Vector3.up * 0.3f, new Color(0.2f, 0.16f, 0.14f, 0.55f), Cnt(4 * k), 0.8f * s, 1.5f);
            // The scorch shrinks with height above the floor, or is skipped above 2.6.
            FloorMark(x, at, DecalKind.Scorch, new Color(0.08f, 0.055f, 0.045f, 0.85f), p.Main, 0.55f * s, 3.2f, 0.22f, 2f);
            x.D.Haze(at + Vector3.up * 0.2f, 1.1f * s, 0.014f, 1.1f, 1.3f);
            // A refraction ring that is not ground-flat.
            x.D.Ring(at, 0.1f, 1.3f * s, 0.022f, 0.3f, false);
        }

        public static void Explosion(Fx2 x, Vector3 at, Pal p, int ramp, float size, float k)
        {
            if (x == null) return;
            // s combines the caller's size with the strength curve.
            float e = Sq(k), s = size * e;
            // Intensity capped at 1.9; radius from the size floored at 0.6.
            LightAt(x, at, Mix(p.Main, p.Core, 0.4f), Mathf.Min(1.9f, 1.35f * e), 3f * Mathf.Max(0.6f, size) * e, 0.65f, 0.15f);
            Fx2Shape ball = x.M.Billboard(at, Flip.Explosion, 1.25f * s, 0.85f, FxBlend.Add, ramp);
            // The custom-palette fallback colour, as in the other billboards.
            if (ramp < 0) ball.Col = Op(p.Main);
            P2Spec core = P2Spec.Make(Spr2.GlowHot, FxBlend.Add, Color.white, Al(p.Core, 0f), 0.9f * s, 1.6f * s, 0.14f, 0f);
            core.Hot = 1f; core.LifeJit = 0.1f;
            x.P.Emit(at, Vector3.zero, core);
            // Uses a fixed refraction of 0.04 instead of Shockwave's default.
            Shockwave(x, at, p.Main, Mix(p.Core, Color.white, 0.4f), 2f * s, 0.32f, false, 0.04f);
            // Spark speed is 8.5 × √max(0.3, size); size 0.6 gives about 6.6.
            SparkShower(x, at, p.Core, p.Main, Cnt(16 * k), 8.5f * Mathf.Sqrt(Mathf.Max(0.3f, size)), Vector3.up, 2f);
            P2Spec blob = P2Spec.Flipbook(Flip.Fire, FxBlend.Add, ramp, 0.22f * s, 0.12f * s, 1.1f, 5.5f * size);
            Tint(ref blob, p, ramp, 1f); blob.Gravity = 7f; blob.Drag = 0.8f; blob.Floor = FloorHit.Splash;
            blob.Hot = 0.4f; blob.Up = 1.5f; blob.Upright = false;
            // Blobs splash on landing.
            x.P.Burst(at, Cnt(6 * k), blob, Vector3.up, 1.5f, 0.1f);
            Embers(x, at, p, ramp, Cnt(16 * k), 0.5f * size);
            P2Spec smoke = P2Spec.Flipbook(Flip.Smoke, FxBlend.Normal, -1, 0.7f * s, 1.6f * s, 1.8f, 1.1f * size);
            smoke.C0 = new Color(0.2f, 0.17f, 0.16f, 0.65f); smoke.C1 = new Color(0.25f, 0.22f, 0.21f, 0.45f);
            smoke.FadeIn = 0.25f; smoke.Drag = 1.8f; smoke.Gravity = -0.7f; smoke.Spin = 10f;
            // Smoke 0.35 behind the point as seen from the camera.
            x.P.Burst(Behind(x, at, 0.35f), Cnt(5 * k), smoke, Vector3.up, 2f, 0.25f * size);
            // A scorch mark under the point.
            FloorMark(x, at, DecalKind.Scorch, new Color(0.07f, 0.05f, 0.04f, 0.9f), p.Main, 0.75f * s, 3.6f, 0.25f, 2.2f);
            x.D.Haze(at + Vector3.up * 0.3f, 1.8f * s, 0.016f, 1.4f, 1.4f);
        }

        public static void Drips(Fx2 x, Vector3 at, Pal p, int ramp, int n, float speed, float size)
        {
            if (x == null || n <= 0) return;
            // The corrosive ramp hands off to AcidDrips with the same arguments.
            if (ramp == CORROSIVE) { AcidDrips(x, at, p, ramp, n, speed, size); return; }
            // Speeds above 0.2 count as thrown: an upward push of 0.55 × speed and a tighter 1.5
            // cone.
            bool thrown = speed > 0.2f;
            P2Spec drop = P2Spec.Make(Spr2.Drip, FxBlend.Add, Color.white, Color.white, size, size * 0.75f, 1.8f, Mathf.Max(0f, speed));
            Tint(ref drop, p, ramp, 1f);
            // Unthrown drops get no upward push.
            drop.Hot = 0.6f; drop.Gravity = 9f; drop.Drag = 0.45f; drop.Up = thrown ? speed * 0.55f : 0f;
            drop.Floor = FloorHit.Splash; drop.LifeJit = 0.25f; drop.SpeedJit = 0.6f;
            // Thrown drops use the narrower cone.
            x.P.Burst(at, n, drop, Vector3.up, thrown ? 1.5f : 2f, 0.06f);
        }

        public static void AcidDrips(Fx2 x, Vector3 at, Pal p, int ramp, int n, float speed, float size)
        {
            if (x == null || n <= 0) return;
            // Same thrown rule as Drips, with a 0.5 × speed upward push.
            bool thrown = speed > 0.2f;
            P2Spec goo = P2Spec.Make(Spr2.GooDrip, FxBlend.Glow, Color.white, Color.white, size, size * 0.8f, 1.6f, Mathf.Max(0f, speed));
            Tint(ref goo, p, ramp, 1f);
            goo.Hot = 0.25f; goo.Gravity = 9f; goo.Drag = 0.5f; goo.Up = thrown ? speed * 0.5f : 0f;
            // Goo settles on the floor instead of splashing.
            goo.Floor = FloorHit.Settle; goo.LifeJit = 0.25f; goo.SpeedJit = 0.6f;
            x.P.Burst(at, n, goo, Vector3.up, thrown ? 1.5f : 2f, 0.06f);
        }

        /// <summary>Rising embers, with a quarter of them dropping back to the floor.</summary>
        public static void Embers(Fx2 x, Vector3 at, Pal p, int ramp, int n, float spread)
        {
            if (x == null || n <= 0) return;
            P2Spec ember = P2Spec.Make(Spr2.Ember, FxBlend.Add, Color.white, Color.white, 0.075f, 0.03f, 1.5f, 1.3f);
            Tint(ref ember, p, ramp, 0.8f);
            ember.Gravity = -1.3f; ember.Drag = 1f; ember.Hot = 0.9f; ember.LifeJit = 0.5f;
            ember.Flicker = 0.55f; ember.Swirl = 1.3f; ember.SpeedJit = 0.6f;
            // A quarter fall: n = 16 gives 4 falling and 12 rising, n = 3 gives none falling.
            int falling = n / 4, rising = n - falling;
            // The rising embers go first.
            x.P.Burst(at, rising, ember, Vector3.up, 1.6f, spread);
            if (falling > 0)
            {
                // The falling group reuses the spec with gravity flipped to pull down, and dies on
                // the floor.
                ember.Gravity = 3.5f; ember.Swirl = 0f; ember.Life = 1.2f; ember.Floor = FloorHit.Die; ember.Speed = 1.8f;
                x.P.Burst(at, falling, ember, Vector3.up, 1.8f, spread);
            }
        }

        public static void Smoke(Fx2 x, Vector3 at, Color tint, int n, float size, float life)
        {
            if (x == null || n <= 0) return;
            // Speed is fixed at 0.9.
            P2Spec puff = P2Spec.Flipbook(Flip.Smoke, FxBlend.Normal, -1, size * 0.6f, size * 1.6f, life, 0.9f);
            // Alpha fades to 70% of the tint's own.
            puff.C0 = tint; puff.C1 = Al(tint, tint.a * 0.7f);
            puff.Drag = 2f; puff.Gravity = -0.55f; puff.Spin = 14f; puff.FadeIn = 0.08f; puff.LifeJit = 0.25f;
            x.P.Burst(at, n, puff, Vector3.up, 2f, 0.3f);
        }

        /// <summary>A bolt from a to b with a thinner echo a beat later, and floor cracks
        /// and arcs when it lands near the floor.</summary>
        public static void LightningStrike(Fx2 x, Vector3 a, Vector3 b, Pal p, float width, float life, int depth, float k)
        {
            if (x == null) return;
            // Strength curve for widths and light.
            float e = Sq(k);
            // Opaque main colour for the first bolt.
            Color main = Op(p.Main);
            // Echo colour, half way from core to white.
            Color hot = Mix(p.Core, Color.white, 0.5f);
            // The light sits three quarters of the way toward the landing point. Intensity is
            // capped at 1.8 and the radius never drops below 2.6.
            LightAt(x, Vector3.Lerp(a, b, 0.75f), Mix(p.Main, Color.white, 0.45f), Mathf.Min(1.8f, 1.35f * e),
                2.6f * Mathf.Max(1f, e), 0.34f, 0.85f);
            // Main bolt, width scaled by e.
            x.M.Bolt(a, b, Color.white, main, width * e, life, depth, 0.3f, 0.05f);
            // Copies of both endpoints for the delayed echo.
            Vector3 a0 = a, b0 = b;
            // The echo is 60% as wide and lasts 60% as long.
            float w2 = width * 0.6f * e, l2 = life * 0.6f;
            // Echo depth is one less, at least 1.
            int d2 = Mathf.Max(1, depth - 1);
            // The echo bolt runs 0.06 seconds later.
            After(x, 0.06f, delegate { x.M.Bolt(a0, b0, Color.white, hot, w2, l2, d2, 0.34f, 0.04f); });
            // Glint at the start point.
            Glint(x, a, p.Core, 0.5f);
            // Brighter glint at the landing point.
            Glint(x, b, Mix(p.Core, Color.white, 0.3f), 0.85f * e);
            Vector3 back = a - b;
            // Direction back up the bolt; a degenerate bolt uses up.
            back = back.sqrMagnitude > 1e-6f ? back.normalized : Vector3.up;
            // Sparks fly back up the bolt with extra lift.
            SparkShower(x, b, p.Core, p.Main, Cnt(16 * k), 8f, back + Vector3.up * 0.5f, 1.7f);
            // Refraction ring at the landing point.
            x.D.Ring(b, 0.1f, 1.2f * e, 0.02f, 0.25f, false);
            // Landings within 0.7 of the floor add cracks, plus arcs 0.12 seconds later. The arcs
            // here are queued whatever FloorMark returns.
            if (b.y - x.FloorY < 0.7f)
            {
                FloorMark(x, b, DecalKind.Cracks, new Color(0.1f, 0.1f, 0.12f, 0.85f), Mix(p.Main, Color.white, 0.55f),
                    0.5f * e, 2.4f, 0.12f, 1.4f);
                Vector3 g = FloorAt(x, b) + Vector3.up * 0.06f; Pal pp = p;
                After(x, 0.12f, delegate { FloorArcs(x, g, pp, 2, 0.7f, 0.2f); });
            }
        }

        public static void SparkShower(Fx2 x, Vector3 at, Color core, Color main, int n, float speed, Vector3 dir, float cone)
        {
            if (x == null || n <= 0) return;
            // n = 3 gives 0 fat sparks, 6 gives 1 and 16 gives 4.
            int fat = Mathf.Max(n < 4 ? 0 : 1, n / 4);
            P2Spec s = P2Spec.Make(Spr2.Spark, FxBlend.Add, Op(core), Al(main, 0.75f), 0.1f, 0.035f, 0.42f, speed);
            s.Stretch = 0.05f; s.Hot = 0.9f; s.Drag = 2.1f; s.Gravity = 7f; s.SpeedJit = 0.55f; s.LifeJit = 0.4f;
            // The remainder are ordinary sparks.
            if (n - fat > 0) x.P.Burst(at, n - fat, s, dir, cone, 0f);
            if (fat > 0)
            {
                P2Spec h = s;
                h.Sprite = Spr2.SparkFat; h.Size0 = 0.12f; h.Size1 = 0.06f; h.Life = 1.1f; h.Drag = 1.2f;
                // Fat sparks are slower, live 1.1 seconds and bounce.
                h.Gravity = 9f; h.Floor = FloorHit.Bounce; h.Bounce = 0.42f; h.Speed = speed * 0.8f;
                // Fat sparks get a 0.4 upward bias.
                x.P.Burst(at, fat, h, dir + Vector3.up * 0.4f, cone, 0f);
            }
            // A short cross flash at the centre.
            P2Spec cross = P2Spec.Make(Spr2.Star4, FxBlend.Add, Color.white, Al(main, 0f), 0.32f, 0.55f, 0.09f, 0f);
            cross.Hot = 1f; cross.LifeJit = 0.1f;
            x.P.Emit(at, Vector3.zero, cross);
            // From 12 sparks, a minor light.
            if (n >= 12) LightAt(x, at, Mix(main, core, 0.5f), 0.5f, 1.2f, 0.12f, 0.4f, null, true);
        }

        /// <summary>Arcs crawling over a Buddy's body for a while, with a flickering glow.</summary>
        public static void CrawlArcs(Fx2 x, FighterView f, Color col, float seconds, float rate)
        {
            // Needs a live fighter with Motion and a positive duration; NaN is refused too.
            if (x == null || f == null || f.Fig == null || f.Motion == null || !(seconds > 0f)) return;
            // Alpha forced to 1.
            col = Op(col);
            // Duration is scaled by FxScale.Life here, and the rate is at least one arc per
            // second.
            NewJob(x, J_CRAWL, f, false, col, seconds * FxScale.Life, Mathf.Max(1f, rate), 0.045f);
            // One arc is drawn immediately, not waiting for the job's first due emission.
            CrawlOne(x, f, col, 0.045f);
            // Light colour, 35% toward white.
            Color lc = Mix(col, Color.white, 0.35f);
            // Light life is 0.1 less than the crawl, at least 0.05.
            float ll = Mathf.Max(0.05f, seconds - 0.1f);
            // Light starts 0.1 seconds later.
            After(x, 0.1f, delegate
            {
                // Checked again inside the delegate, because the fighter may be gone by the time
                // it runs.
                if (f.Fig != null && f.Motion != null) LightAt(x, f.CenterWorld, lc, 0.5f, 1.4f, ll, 0.85f, f.Motion, true);
            });
        }

        private static void CrawlOne(Fx2 x, FighterView f, Color col, float width)
        {
            // Both ends are on the camera side of the body.
            Vector3 from = BodyPoint(x, f, true);
            Vector3 to = BodyPoint(x, f, true);
            // Vector between the two ends.
            Vector3 span = to - from;
            // Its length.
            float len = span.magnitude;
            // Arcs longer than 1.1 are cut to 0.55 + 0.45 × x.R().
            if (len > 1.1f) to = from + span / len * (0.55f + 0.45f * x.R());
            else if (len < 0.25f) to = from + (len > 1e-4f ? span / len : Vector3.up) * 0.4f;
            // Short-lived arc between the ends.
            x.M.Arc(from, to, col, width, 0.07f + 0.06f * x.R());
            // Sparks pass the x.R() < 0.45 test.
            if (x.R() < 0.45f)
            {
                P2Spec spk = P2Spec.Make(Spr2.Spark, FxBlend.Add, Color.white, Al(col, 0.7f), 0.07f, 0.025f, 0.3f, 3f);
                spk.Stretch = 0.045f; spk.Hot = 0.9f; spk.Drag = 2f; spk.Gravity = 6f; spk.SpeedJit = 0.5f;
                // Sparks fly outward from the body centre with a slight lift.
                x.P.Burst(to, 2, spk, to - f.CenterWorld + Vector3.up * 0.3f, 1.4f, 0f);
            }
        }

        private static void PawOne(Fx2 x, FighterView f, bool near, Color col, float width)
        {
            // Hand position for this job.
            Vector3 hand = f.HandWorld(near);
            // Reach length is 0.18 plus 0.28 × x.R().
            Vector3 reach = Rnd(x) * (0.18f + 0.28f * x.R());
            // The arc starts a quarter of the way out from the hand.
            x.M.Arc(hand + reach * 0.25f, hand + reach, col, width, 0.06f + 0.05f * x.R());
            // Pixel bits pass the x.R() < 0.3 test.
            if (x.R() < 0.3f)
            {
                P2Spec bit = P2Spec.Make(Spr2.PxSquare, FxBlend.Add, Color.white, Al(col, 0f), 0.05f, 0.025f, 0.2f, 0.8f);
                bit.Flicker = 0.8f; bit.Hot = 0.6f; bit.Drag = 3f;
                x.P.Burst(hand + reach, 2, bit, Vector3.up, 2f, 0.05f);
            }
        }

        private static void FloorArcs(Fx2 x, Vector3 g, Pal p, int n, float len, float life)
        {
            // ShapeCount applies the count scale and tier, with at least one arc.
            int m = ShapeCount(x, n);
            for (int i = 0; i < m; i++)
            {
                // Horizontal direction from RndFlat.
                Vector3 dir = RndFlat(x);
                // Arcs start 0.15 out and reach len × (0.6 to 1.2), ending 0.05 above the floor
                // point.
                x.M.Arc(g + dir * 0.15f, g + dir * (len * (0.6f + 0.6f * x.R())) + Vector3.up * 0.05f,
                    Op(p.Main), 0.04f, life * (0.7f + 0.6f * x.R()));
            }
        }

        public static void IceShatter(Fx2 x, Vector3 at, Pal p, int shards, float speed, float k)
        {
            if (x == null) return;
            // Strength curve.
            float e = Sq(k);
            // Palette ramp, or -1.
            int ramp = RampOf(p);
            // Intensity capped at 1.4.
            LightAt(x, at, Mix(p.Main, p.Core, 0.4f), Mathf.Min(1.4f, 0.75f * e), 1.8f * e, 0.34f, 0f);
            // Shard colour, 45% toward core.
            Color hot = Mix(p.Main, p.Core, 0.45f);
            // At least one shard, then ShapeCount.
            int m = ShapeCount(x, Mathf.Max(1, shards));
            for (int i = 0; i < m; i++)
            {
                Vector3 v = Rnd(x);
                // The vertical part is folded upward to at least 0.25 before normalising.
                v.y = Mathf.Abs(v.y) * 0.8f + 0.25f;
                v.Normalize();
                // Speed between 45% and 100% of speed, by x.R().
                float sp = speed * (0.45f + 0.55f * x.R());
                // Shards start 0.08 out along their direction, with extra lift.
                x.M.Shard(at + v * 0.08f, v * sp + Vector3.up * (speed * 0.25f), hot, (0.17f + 0.14f * x.R()) * e, 1.7f + 0.6f * x.R());
            }
            P2Spec chip = P2Spec.Make(Spr2.ShardA, FxBlend.Glow, Color.white, Color.white, 0.15f * e, 0.12f * e, 1.3f, speed);
            Tint(ref chip, p, ramp, 1f);
            chip.Gravity = 11f; chip.Drag = 0.6f; chip.Spin = 540f; chip.Up = speed * 0.35f;
            chip.Floor = FloorHit.Bounce; chip.Bounce = 0.3f; chip.Hot = 0.15f;
            // Chips bounce and are split three ways.
            Burst3(x, at, Cnt(10 * k), chip, Spr2.ShardA, Spr2.ShardB, Spr2.ShardC, Vector3.up, 1.5f, 0.05f);
            P2Spec snow = P2Spec.Make(Spr2.SnowA, FxBlend.Add, Op(p.Core), Al(p.Main, 0f), 0.13f, 0.07f, 1.2f, speed * 0.35f);
            snow.Gravity = 0.6f; snow.Drag = 1.6f; snow.Spin = 90f;
            // Snow split three ways.
            Burst3(x, at, Cnt(6 * k), snow, Spr2.SnowA, Spr2.SnowB, Spr2.SnowC, Vector3.up, 2f, 0.25f);
            P2Spec glint = P2Spec.Make(Spr2.IceGlint, FxBlend.Add, Color.white, Al(p.Core, 0f), 0.11f, 0.05f, 1.1f, speed * 0.25f);
            glint.Flicker = 0.9f; glint.Hot = 1f; glint.Drag = 2f; glint.Gravity = 0.25f; glint.Swirl = 0.9f; glint.LifeJit = 0.45f;
            // Flickering glints.
            x.P.Burst(at, Cnt(12 * k), glint, Vector3.up, 2f, 0.35f);
            P2Spec mist = P2Spec.Make(Spr2.Mist, FxBlend.Normal, Al(Mix(p.Core, Color.white, 0.3f), 0.35f), Al(p.Core, 0f),
                0.35f * e, 1.1f * e, 1.3f, 0.6f);
            mist.Drag = 2f; mist.Gravity = 0.15f; mist.Spin = 10f; mist.FadeIn = 0.1f;
            // Mist puffs.
            x.P.Burst(at, Cnt(3 * k), mist, Vector3.up, 2f, 0.2f);
            // Ring grows to 1.1 × e.
            x.M.Ring(at, Vector3.zero, Op(p.Main), Color.white, 0.15f, 1.1f * e, 0.3f, 0.12f);
            // Frost on the floor below.
            FrostSpread(x, at, p, 0.65f * e, 0.4f, 2.6f);
        }

        public static void FrostSpread(Fx2 x, Vector3 at, Pal p, float radius, float grow, float life)
        {
            if (x == null) return;
            // The mist and glints are skipped when the frost decal is refused.
            if (FloorMark(x, at, DecalKind.Frost, Al(Mix(p.Main, p.Core, 0.55f), 0.8f), p.Core, radius, life, grow, life * 0.7f) == null) return;
            // Floor point under at.
            Vector3 g = FloorAt(x, at);
            P2Spec fog = P2Spec.Make(Spr2.Mist, FxBlend.Normal, Al(Mix(p.Core, Color.white, 0.3f), 0.3f), Al(p.Core, 0f),
                0.45f * radius, 1.4f * radius, 1.7f, 0.7f);
            fog.Drag = 1.3f; fog.Spin = 8f; fog.FadeIn = 0.15f; fog.LifeJit = 0.3f; fog.Soft = 0.12f;
            // Six fog puffs in a ring, spread a quarter of the radius.
            x.P.RingBurst(g + Vector3.up * 0.3f, Cnt(6f), fog, Vector3.up, radius * 0.25f);
            P2Spec glint = P2Spec.Make(Spr2.IceGlint, FxBlend.Add, Color.white, Al(p.Core, 0f), 0.09f, 0.04f, 0.8f, 0.2f);
            glint.Flicker = 1f; glint.Hot = 1f; glint.Drag = 3f; glint.FadeIn = 0.2f; glint.LifeJit = 0.5f;
            // Seven glints, spread 0.8 of the radius.
            x.P.Burst(g + Vector3.up * 0.08f, Cnt(7f), glint, Vector3.up, 1f, radius * 0.8f);
        }

        public static void AcidSplash(Fx2 x, Vector3 at, Pal p, int n, float k)
        {
            if (x == null) return;
            // Strength curve.
            float e = Sq(k);
            // Palette ramp, or -1.
            int ramp = RampOf(p);
            // Intensity capped at 1.2.
            LightAt(x, at, Op(p.Main), Mathf.Min(1.2f, 0.65f * e), 1.6f * e, 0.42f, 0.1f);
            P2Spec splat = P2Spec.Make(Spr2.Splash, FxBlend.Glow, Color.white, Color.white, 0.5f * e, 0.95f * e, 0.34f, 1.2f);
            Tint(ref splat, p, ramp, 0.6f); splat.Drag = 3f; splat.Erode1 = 0.7f; splat.Edge = 0.45f; splat.Hot = 0.2f;
            // Three splats, always.
            x.P.Burst(at, 3, splat, Vector3.up, 0.9f, 0.05f);
            P2Spec goo = P2Spec.Make(Spr2.Goo, FxBlend.Glow, Color.white, Color.white, 0.16f * e, 0.12f * e, 1.5f, 4.2f);
            Tint(ref goo, p, ramp, 1f); goo.Gravity = 9.5f; goo.Drag = 0.5f; goo.Up = 1.6f; goo.Floor = FloorHit.Settle;
            goo.Spin = 120f; goo.Hot = 0.2f; goo.SpeedJit = 0.5f;
            // At least one goo blob, even for n ≤ 0.
            x.P.Burst(at, Mathf.Max(1, n), goo, Vector3.up, 1.6f, 0.06f);
            // Thrown acid drips: speed 0.4 is above the 0.2 threshold.
            AcidDrips(x, at, p, ramp, Cnt(7 * k), 0.4f, 0.09f);
            P2Spec fleck = P2Spec.Make(Spr2.AcidSplat, FxBlend.Glow, Color.white, Color.white, 0.09f, 0.05f, 0.5f, 5.5f);
            Tint(ref fleck, p, ramp, 0.6f); fleck.Gravity = 8f; fleck.Drag = 1.2f; fleck.Spin = 200f; fleck.Hot = 0.3f;
            fleck.Floor = FloorHit.Die;
            // Flecks die on the floor.
            x.P.Burst(at, Cnt(8 * k), fleck, Vector3.up, 1.8f, 0.05f);
            P2Spec bub = P2Spec.Make(Spr2.Bubble, FxBlend.Add, Color.white, Color.white, 0.07f, 0.15f, 0.9f, 0.6f);
            Tint(ref bub, p, ramp, 0.6f); bub.Gravity = -1.3f; bub.Drag = 1.5f; bub.Swirl = 1f; bub.Flicker = 0.15f; bub.Hot = 0.2f;
            // Rising bubbles.
            x.P.Burst(at, Cnt(12 * k), bub, Vector3.up, 2f, 0.3f * e);
            P2Spec pop = P2Spec.Make(Spr2.BubblePop, FxBlend.Add, Color.white, Color.white, 0.12f, 0.2f, 0.5f, 0.3f);
            // Pop sprites go from alpha 0 to 0, shaped only by FadeIn.
            Tint(ref pop, p, ramp, 0f); pop.FadeIn = 0.55f; pop.Drag = 2f; pop.Gravity = -0.6f;
            x.P.Burst(at, Cnt(5 * k), pop, Vector3.up, 2f, 0.35f * e);
            // Smoke 0.35 behind the point as seen from the camera.
            Smoke(x, Behind(x, at, 0.35f), new Color(0.4f, 0.52f, 0.27f, 0.42f), Cnt(3 * k), 0.65f * e, 1.3f);
            // Acid decal under the point.
            FloorMark(x, at, DecalKind.Acid, Al(p.Deep, 0.85f), p.Main, 0.6f * e, 3.4f, 0.3f, 2.6f);
        }

        public static void VoidPulse(Fx2 x, Vector3 at, Pal p, float radius, float k)
        {
            if (x == null) return;
            // Strength curve.
            float e = Sq(k);
            // Radius floor 0.1.
            radius = Mathf.Max(0.1f, radius);
            // Intensity capped at 1.3.
            LightAt(x, at, Op(p.Main), Mathf.Min(1.3f, 0.7f * e), 1.7f * e, 0.45f, 0.2f);
            // A lens at once.
            x.D.Lens(at, radius * 0.55f, 0.035f, 0.32f);
            // Copies of the radius for the delegate.
            float rr = radius;
            // Copy of the centre for the delegate.
            Vector3 c = at;
            // After 0.22 seconds, a bulge and a refraction ring out to 1.8 times the radius.
            After(x, 0.22f, delegate
            {
                x.D.Bulge(c, rr * 0.9f, 0.025f, 0.22f);
                x.D.Ring(c, 0.1f, rr * 1.8f, 0.02f, 0.3f, false);
            });
            // Void globe, no ramp.
            x.M.Globe(at, radius * 0.45f, Op(p.Main), Op(p.Deep), 0.42f, GlobeStyle.Void, -1);
            // The ring shrinks from 1.4 to 0.2 times the radius with InQuad.
            x.M.Ring(at, Vector3.zero, Op(p.Main), Mix(p.Core, Color.white, 0.4f), radius * 1.4f, radius * 0.2f, 0.26f, 0.1f).GrowEase = Grow.InQuad;
            P2Spec star = P2Spec.Make(Spr2.VoidStar, FxBlend.Glow, Op(p.Core), Al(p.Deep, 0f), 0.16f, 0.05f, 0.5f, 5f);
            star.Drag = 2.5f; star.Spin = 200f; star.Hot = 0.3f;
            // Stars burst outward from the centre.
            x.P.Burst(at, Cnt(14 * k), star, Vector3.up, 2f, 0.05f);
            P2Spec wisp = P2Spec.Make(Spr2.VoidWisp, FxBlend.Glow, Op(p.Main), Al(p.Deep, 0f), 0.2f, 0.05f, 0.5f, 2.5f);
            wisp.Hot = 0.2f;
            // The wisps get no target transform; at is passed as the offset, unlike the other
            // Homing calls here.
            x.P.Homing(at, Cnt(16 * k), wisp, null, at, 16f, radius * 1.4f);
            // Cracks under the point.
            FloorMark(x, at, DecalKind.Cracks, new Color(0.08f, 0.04f, 0.12f, 0.9f), p.Main, 0.55f * e, 2.8f, 0.18f, 1.8f);
        }

        public static void PlasmaBurst(Fx2 x, Vector3 at, Pal p, float k)
        {
            if (x == null) return;
            // Strength curve.
            float e = Sq(k);
            // Palette ramp, or -1.
            int ramp = RampOf(p);
            // Intensity capped at 1.4.
            LightAt(x, at, Op(p.Main), Mathf.Min(1.4f, 0.85f * e), 1.9f * e, 0.4f, 0.2f);
            Fx2Shape flash = x.M.Billboard(at, Flip.Energy, 1.1f * e, 0.42f, FxBlend.Add, ramp);
            // Custom-palette fallback colour.
            if (ramp < 0) flash.Col = Op(p.Main);
            // Shockwave that is not ground-flat.
            Shockwave(x, at, p.Main, p.Core, 1.6f * e, 0.3f, false);
            P2Spec hex = P2Spec.Make(Spr2.Hex, FxBlend.Add, Op(p.Core), Al(p.Main, 0f), 0.17f, 0.08f, 0.45f, 3.4f);
            hex.Drag = 3.5f; hex.Spin = 180f; hex.Hot = 0.5f; hex.SpeedJit = 0.2f;
            // Hex glyphs fan in a ring facing the camera.
            x.P.RingBurst(at, Cnt(10 * k), hex, ToEye(x, at), 0.08f);
            // Three arcs before ShapeCount.
            int m = ShapeCount(x, 3f);
            for (int i = 0; i < m; i++)
            {
                // Arc length 0.6 to 1.1, by x.R().
                Vector3 v = Rnd(x) * (0.6f + 0.5f * x.R());
                x.M.Arc(at + v * 0.2f, at + v, Op(p.Main), 0.05f, 0.14f + 0.06f * x.R());
            }
            // Glyph burst at speed 4.
            CodeBurst(x, at, p, Cnt(10 * k), 4f);
            // Sparks thrown toward the camera.
            SparkShower(x, at, p.Core, p.Main, Cnt(14 * k), 6f, ToEye(x, at), 1.8f);
            P2Spec wisp = P2Spec.Make(Spr2.EnergyWisp, FxBlend.Add, Color.white, Color.white, 0.22f, 0.08f, 0.4f, 3f);
            Tint(ref wisp, p, ramp, 0.4f); wisp.Drag = 3f; wisp.Hot = 0.4f; wisp.Swirl = 2.5f;
            // Swirling energy wisps.
            x.P.Burst(at, Cnt(8 * k), wisp, Vector3.up, 2f, 0.1f);
            // The floor lattice appears only within 2.6 of the floor, the same cutoff FloorMark
            // uses.
            if (at.y - x.FloorY < 2.6f) x.M.Sigil(FloorAt(x, at), Spr2.HexLattice, Op(p.Main), 1.4f * e, 0.5f, true);
        }

        public static void KineticImpact(Fx2 x, Vector3 at, Vector3 floorAt, float k)
        {
            if (x == null) return;
            // Strength curve.
            float e = Sq(k);
            // Always the kinetic preset palette, whatever the caller's element.
            Pal kin = ArenaColors.Kinetic;
            // Fixed near-white light; intensity capped at 1.4.
            LightAt(x, at, new Color(1f, 0.95f, 0.92f), Mathf.Min(1.4f, 0.9f * e), 1.6f * e, 0.18f, 0f);
            // Upright refraction ring at the hit point.
            x.D.Ring(at, 0.1f, 2.2f * e, 0.045f, 0.34f, false);
            // A second, ground-flat refraction ring at the floor point.
            x.D.Ring(floorAt, 0.1f, 2f * e, 0.03f, 0.4f, true);
            x.M.Ring(at, Vector3.zero, new Color(1f, 0.92f, 0.9f), Color.white, 0.12f, 1.4f * e, 0.22f, 0.1f);
            Color rock = new Color(0.5f, 0.45f, 0.41f);
            // Rocks start 0.15 above the higher of the given floor point and the kit's floor.
            Vector3 g = new Vector3(floorAt.x, Mathf.Max(floorAt.y, x.FloorY) + 0.15f, floorAt.z);
            // Heavy hits (k > 1.2) ask for four rock shapes, others three.
            int m = ShapeCount(x, k > 1.2f ? 4 : 3);
            for (int i = 0; i < m; i++)
            {
                // A horizontal direction lifted by 0.8 to 1.4, then normalised, so rocks fly up
                // and out.
                Vector3 v = RndFlat(x) + Vector3.up * (0.8f + 0.6f * x.R());
                v.Normalize();
                x.M.Shard(g, v * (3.2f + 2.2f * x.R()), Mix(rock, new Color(0.62f, 0.56f, 0.5f), x.R()),
                    (0.2f + 0.12f * x.R()) * e, 1.6f + 0.5f * x.R());
            }
            // Rock chips, settling on the floor.
            RockChips(x, g, rock, Cnt(12 * k), 4.2f, 0.13f * e);
            // Dust at the floor point.
            DustV2(x, floorAt, Cnt(9 * k), new Color(0.78f, 0.72f, 0.64f), 2.8f, 0.7f * e);
            // The crack glow is a darkened mix of the kinetic Deep and Main.
            FloorMark(x, floorAt, DecalKind.Cracks, new Color(0.13f, 0.11f, 0.1f, 0.9f), Mix(kin.Deep, kin.Main, 0.4f) * 0.7f,
                0.6f * e, 2.8f, 0.14f, 1.2f);
        }

        private static void RockChips(Fx2 x, Vector3 at, Color rock, int n, float speed, float size)
        {
            // Rock chip spec shared by all three sprites.
            P2Spec chip = P2Spec.Make(Spr2.RockA, FxBlend.Normal, Op(rock), Op(rock), size, size * 0.85f, 1.4f, speed);
            chip.Gravity = 11f; chip.Drag = 0.6f; chip.Spin = 480f; chip.Up = speed * 0.45f;
            chip.Floor = FloorHit.Settle; chip.LifeJit = 0.25f;
            // Split three ways across the rock sprites.
            Burst3(x, at, n, chip, Spr2.RockA, Spr2.RockB, Spr2.RockC, Vector3.up, 1.4f, 0.08f);
        }

        private static void CodeBurst(Fx2 x, Vector3 at, Pal p, int n, float speed)
        {
            P2Spec glyph = P2Spec.Make(Spr2.Code0, FxBlend.Add, Op(p.Core), Al(p.Main, 0f), 0.15f, 0.1f, 0.6f, speed);
            glyph.Drag = 3f; glyph.Hot = 0.3f; glyph.Flicker = 0.35f; glyph.Gravity = -0.3f;
            // Splits n three ways: 10 gives 4 Code0, 3 Code1 and 3 pixels.
            int n0 = (n + 2) / 3, n1 = (n + 1) / 3, n2 = n / 3;
            x.P.Burst(at, n0, glyph, Vector3.up, 2f, 0.05f);
            // Second glyph sprite.
            if (n1 > 0) { glyph.Sprite = Spr2.Code1; x.P.Burst(at, n1, glyph, Vector3.up, 2f, 0.05f); }
            if (n2 > 0)
            {
                // The last group switches to small flat pixel squares.
                glyph.Sprite = Spr2.PxSquare; glyph.Upright = false; glyph.Size0 = 0.09f; glyph.Size1 = 0.05f;
                x.P.Burst(at, n2, glyph, Vector3.up, 2f, 0.05f);
            }
        }

        /// <summary>Glitch sparks off a random point of a Buddy's body: sparks, pixels, a
        /// rising glyph, sometimes an arc and a flicker of light.</summary>
        public static void CodeSparks(Fx2 x, FighterView f, float intensity)
        {
            if (x == null || f == null || f.Fig == null || f.Motion == null) return;
            // Intensity is clamped to 0.2..2 and scales the counts and the arc and light chances.
            float s = Mathf.Clamp(intensity, 0.2f, 2f);
            // Always the Refract colour, whatever the fighter's element.
            Color c = ArenaColors.Refract;
            // A point on the camera side of the body.
            Vector3 at = BodyPoint(x, f, true);
            Vector3 outward = at - f.CenterWorld;
            // Direction away from the body centre; falls back to up.
            outward = outward.sqrMagnitude > 1e-6f ? outward.normalized : Vector3.up;
            P2Spec spk = P2Spec.Make(Spr2.Spark, FxBlend.Add, Color.white, Al(c, 0.7f), 0.08f, 0.03f, 0.75f, 3.2f);
            spk.Stretch = 0.045f; spk.Hot = 0.9f; spk.Drag = 1.6f; spk.Gravity = 7f;
            spk.Floor = FloorHit.Bounce; spk.Bounce = 0.4f; spk.SpeedJit = 0.5f;
            // Spark count is Cnt((2 + x.Next(4)) × s).
            x.P.Burst(at, Cnt((2 + x.Next(4)) * s), spk, outward + Vector3.up * 0.5f, 1.3f, 0f);
            P2Spec px = P2Spec.Make(x.R() < 0.5f ? Spr2.PxSquare : Spr2.PxCluster, FxBlend.Add, Op(c), Al(c, 0f), 0.09f, 0.05f, 0.5f, 1.4f);
            px.Drag = 3f; px.Gravity = -0.2f; px.Flicker = 0.5f; px.Hot = 0.35f; px.LifeJit = 0.4f;
            // Pixel count is Cnt((2 + x.Next(5)) × s).
            x.P.Burst(at, Cnt((2 + x.Next(5)) * s), px, outward, 1.6f, 0.08f);
            P2Spec glyph = P2Spec.Make(x.R() < 0.5f ? Spr2.Code0 : Spr2.Code1, FxBlend.Add, Al(c, 0.9f), Al(c, 0f), 0.16f, 0.13f, 0.9f, 0f);
            glyph.Gravity = -0.9f; glyph.Drag = 1.5f; glyph.Flicker = 0.3f; glyph.FadeIn = 0.1f; glyph.Hot = 0.2f;
            // One glyph rises from just off the surface.
            x.P.Emit(at + outward * 0.05f, Vector3.up * 0.3f, glyph);
            // The arc chance is x.R() < 0.3 × s, so s = 2 gives a 0.6 threshold.
            if (x.R() < 0.3f * s)
            {
                Vector3 to = BodyPoint(x, f, true);
                Vector3 span = to - at;
                float len = span.magnitude;
                // Arcs over 0.9 are cut to 0.6.
                if (len > 0.9f) to = at + span / len * 0.6f;
                else if (len < 0.2f) to = at + outward * 0.35f;
                // Short arc between the two body points.
                x.M.Arc(at, to, Op(c), 0.035f, 0.09f);
            }
            // A minor flicker light when x.R() < 0.6.
            if (x.R() < 0.6f) LightAt(x, at, c, 0.3f * s, 1f, 0.12f, 0.6f, null, true);
        }
    }
}

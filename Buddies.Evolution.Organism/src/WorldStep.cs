/*
 * Advances a one-dimensional world around one simulated organism, and most public entry points
 * hand off to World2DStep when the world's Dim is 2. SenseInto writes proximity, direction and
 * field readings into the brain's "noun" and "perception" neuron blocks. ApplyAction turns a
 * chosen action index into walking, turning, eating, playing or calling, fires stimuli through
 * BiochemStep and updates per-kind valence with CreditValence. StepWorld then moves pushed
 * objects, counts down respawns and runs the home, smell, comfort, canvas, cairn, nest, hand and
 * mark steps in that fixed order. The scent fields share a 16-cell layout: HomeCell maps a
 * position to a cell, EmitAt and Propagate build a field, and GradOf reads its slope so the *Pull
 * methods can steer a walk. First-time events set a flag on Sim and add one LifeLog entry.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    public static class WorldStep
    {
        /// <summary>
        /// Base walk distance per action, as a fraction of the world's width; ApplyAction
        /// multiplies it by the life stage's STAGE_SPEED, so at a factor of 1 crossing the whole
        /// world takes 50 steps.
        /// </summary>
        public const double STEP = 0.02;
        /// <summary>
        /// Keys pairing a kind with a stimulus, built by Norvanor.KindStim from the private kind
        /// and stim constants further down; those are compile-time constants, so the forward
        /// reference is resolved before these fields initialise.
        /// </summary>
        public static readonly int EAT_GLUCOSE = Organism.Norvanor.KindStim(KIND_NOURISHMENT, STIM_NOURISH);
        public static readonly int PLAY_BOREDOM = Organism.Norvanor.KindStim(KIND_PLAYABLE, STIM_AMUSE);
        /// <summary>
        /// Thin wrappers over Js.Clamp255 and Js.Clamp01, used wherever a neuron or field value
        /// must stay in the byte range or a position in [0,1].
        /// </summary>
        private static double C255(double v) { return Organism.Js.Clamp255(v); }
        private static double C01(double v) { return Organism.Js.Clamp01(v); }
        /// <summary>
        /// Appends only while a LifeLog exists and holds fewer than 512 entries, so later events
        /// are dropped silently; each entry is stamped with the biological clock.
        /// </summary>
        public static void LogLife(Organism.Sim sim, string kind, string note) {
            if (sim.LifeLog != null && sim.LifeLog.Count < 512) sim.LifeLog.Add(new Organism.LifeLogEntry { T = sim.Clocks.Bio, Kind = kind, Note = note });
        }
        /// <summary>
        /// Touch distance: eating, playing and pushing need Dist &lt; REACH, and a walk stops
        /// following scent pulls once the wanted object is closer than this.
        /// </summary>
        public const double REACH = 0.07;
        /// <summary>
        /// Proximity neurons read 255·(1 − d/0.55), clamped; an object 0.11 away gives 255·0.8 =
        /// 204, and anything at 0.55 or farther reads 0. The smell, comfort, paint and build pulls
        /// also stay off while a matching object is inside this range.
        /// </summary>
        public const double SENSE_RANGE = 0.55;
        /// <summary>
        /// Ticks before a consumed layout object, material or treasure reappears (see Consume and
        /// the Ttl countdown in StepWorld).
        /// </summary>
        public const int RESPAWN_DELAY = 150;
        /// <summary>
        /// Velocity added per push, divided by the object's mass; PushObject caps the result at
        /// 0.012/mass and at 0.05.
        /// </summary>
        public const double PUSH_V = 0.008;
        /// <summary>
        /// Per-tick velocity factor away from the walls. A push of 0.008 falls below VMIN after
        /// about 36 ticks (0.9^35 ≈ 0.025) and travels about 0.008/(1 − 0.9) = 0.08 in total.
        /// </summary>
        public const double FRIC = 0.9;
        public const double VMIN = 0.0002;
        /// <summary>
        /// Pushed objects are held inside [0.02, 0.98]; on reaching a wall the velocity reverses
        /// and keeps WALL_ELAS of its size, so 0.01 becomes −0.0035.
        /// </summary>
        public const double XWALL_LO = 0.02;
        public const double XWALL_HI = 0.98;
        /// <summary>
        /// Minimum biological ticks between two successful pushes by the organism.
        /// </summary>
        public const int PUSH_COOL = 24;
        public const double PUSH_CAP = 1.5;
        public const double WALL_ELAS = 0.35;
        /// <summary>
        /// Wind added to a persistent object each time it is consumed, capped at 255; it decays by
        /// WIND_RECOVER per tick, and WindScale turns it into a stimulus factor that never drops
        /// below WIND_MIN.
        /// </summary>
        public const double WIND_ADD = 90;
        public const double WIND_RECOVER = 0.9985;
        public const double WIND_MIN = 0.25;
        /// <summary>
        /// A dispenser gives food only while its Wind is below 128. One use adds 90, so after two
        /// quick uses (180) it waits about 227 ticks (180·0.9985^n &lt; 128) before it yields
        /// again.
        /// </summary>
        public const double DISPENSE_WIND = 128;
        public const double DISPENSE_GAP = 0.09;
        /// <summary>
        /// Fresh count given to placed objects; while Fresh &gt; 0 an object cannot be eaten,
        /// played with or pushed by a walk, and StepWorld lowers it by one per tick while it is
        /// present.
        /// </summary>
        public const int SETTLE_TICKS = 12;
        public const double REST_RELIEF = 9;
        /// <summary>
        /// Exertion stimulus fired by every Move and by a turn away from an object.
        /// </summary>
        public const double MOVE_COST = 1.4;
        public const double CALL_RELIEF = 6;
        /// <summary>
        /// CreditValence divides the summed stimulus verdicts by KV_NORM, clamps the result to
        /// [−1,1] and moves the kind's valence by KV_LR of it; a total of 39 gives 0.5 and raises
        /// valence by 0.075.
        /// </summary>
        public const double KV_LR = 0.15;
        public const double KV_NORM = 78;
        /// <summary>
        /// Damage from food also fires pain at 0.7 of the amount and adds half the amount to Injury
        /// (capped at 255).
        /// </summary>
        public const double PAIN_PHASIC = 0.7;
        public const double WOUND_TO_INJURY = 0.5;
        /// <summary>
        /// Biological ticks per germ epoch; GermStrain picks a strain for each epoch, so the
        /// ambient strain changes at most once every 9000 ticks.
        /// </summary>
        public const int GERM_EPOCH = 9000;
        /// <summary>
        /// AmbientGerm adds GERM_DOSE per call to the current strain's load and stops at GERM_CEIL.
        /// GERM_MERCY and GERM_MERCY_LOAD define when it skips the dose.
        /// </summary>
        public const double GERM_DOSE = 0.34;
        public const double GERM_OPEN = 0.3;
        public const double GERM_CEIL = 90;
        public const double GERM_MERCY = 10;
        public const double GERM_MERCY_LOAD = 24;
        /// <summary>
        /// Rates for the prediction, learning-progress, error-baseline and familiarity traces that
        /// CreditValence keeps per kind.
        /// </summary>
        public const double KPRED_RATE = 0.2;
        public const double KLP_NORM = 0.5;
        public const double KLP_SMOOTH = 0.8;
        public const double KERRBASE_RATE = 0.05;
        public const double KFAM_GAIN = 0.15;
        /// <summary>
        /// Number of object kinds; noun neurons past this index are zeroed and Place rejects any
        /// kind at or above it.
        /// </summary>
        public const int KIND_COUNT = 20;
        // The action slots the reflexes bias (Norvanor.ACTIONS): a walk serves both going to a
        // thing and wandering.
        public const int ACT_MOVE_TO = 1, ACT_WANDER = 1, ACT_MOVE_AWAY = 2, ACT_EAT = 3, ACT_PLAY = 4, ACT_SPEAK = 5;
        /// <summary>
        /// Kind indices into Norvanor.KIND_INFO and WorldObject.Kind. Materials (13–15) and
        /// treasures (17–19) are contiguous, so subtracting the first of each group gives a 0..2
        /// slot in CairnComp or NestComp.
        /// </summary>
        private const int KIND_NOURISHMENT = 0;
        private const int KIND_PLAYABLE = 1;
        private const int KIND_COMFORT = 11;
        private const int KIND_ARRANGEABLE = 12;
        private const int KIND_BUILD_STICK = 13;
        private const int KIND_BUILD_STONE = 14;
        private const int KIND_BUILD_FLUFF = 15;
        private const int KIND_BUILDABLE = 16;
        private const int KIND_TREASURE_SHELL = 17;
        private const int KIND_TREASURE_FEATHER = 18;
        private const int KIND_TREASURE_PEBBLE = 19;
        /// <summary>
        /// Stimulus identifiers passed to BiochemStep.FireStim.
        /// </summary>
        private const int STIM_NOURISH = 0;
        private const int STIM_AMUSE = 1;
        private const int STIM_DAMAGE = 2;
        private const int STIM_PAIN = 3;
        private const int STIM_HEAL = 4;
        private const int STIM_SICKNESS = 5;
        private const int STIM_REST = 6;
        private const int STIM_EXERTION = 7;
        private const int STIM_CALL = 8;
        private const int STIM_HOME = 11;
        private const int STIM_STARTLE = 12;
        private const int STIM_GREET = 13;
        private const int STIM_VISIT = 14;
        private const int STIM_BUILD = 17;
        private const int STIM_NEST = 18;
        /// <summary>
        /// First of eight consecutive Chem slots (80..87) that hold one germ load per strain.
        /// </summary>
        private const int GERM_LOAD0 = 80;
        /// <summary>
        /// Hashes the genome seed, ":g" and the epoch number with Fnv1a and reduces the result mod
        /// 8. The same seed and epoch always give the same strain.
        /// </summary>
        public static int GermStrain(Organism.Sim sim, long epoch) {
            return (int)(Rng.Fnv1a(sim.GenomeSeed + ":g" + Organism.JsNum.IntStr(epoch)) % 8);
        }
        /// <summary>
        /// Same hashing scheme keyed by the object's index and its X rounded to 1e-5, giving a 0..7
        /// agent for sickness stimuli; the same object at the same spot always yields the same
        /// strain.
        /// </summary>
        public static int AgOfObject(Organism.Sim sim, int idx, Organism.WorldObject o) {
            return (int)(Rng.Fnv1a(sim.GenomeSeed + ":o" + Organism.JsNum.IntStr(idx) + ":" + Organism.JsNum.IntStr((long)Organism.JsNum.MathRound(o.X * 100000))) % 8);
        }
        /// <summary>
        /// Adds one dose of the epoch's strain. It does nothing for a dead organism, before 30% of
        /// the lifespan, when the mercy rule applies, or at the ceiling. At Bio 27000 the epoch is
        /// 3, and the load of strain GermStrain(sim, 3) rises by 0.34.
        /// </summary>
        public static void AmbientGerm(Organism.Sim sim) {
            if (!sim.Alive) return;
            double life = sim.Lifespan == 0 ? 1 : sim.Lifespan;
            var a = sim.Clocks.Bio;
            // A lifespan of zero or less is treated as 1, so such an organism passes this age gate
            // once Bio reaches 0.3.
            if (a / (life > 0 ? life : 1) < 0.3) return;
            // Mercy rule: when both Chem[24] and Chem[25] are below 10 and the eight strain loads
            // together exceed 24, no dose is given this call.
            if (sim.Chem[24] < GERM_MERCY && sim.Chem[25] < GERM_MERCY) { double l26 = 0; for (var g = 0; g < 8; g += 1) { l26 += sim.Chem[GERM_LOAD0 + g]; } if (l26 > GERM_MERCY_LOAD) return; }
            var i = GERM_LOAD0 + GermStrain(sim, (long)Math.Floor(a / (double)GERM_EPOCH));
            var lL = sim.Chem[i];
            if (lL >= GERM_CEIL) return;
            // The load is stored as float and capped at 90.
            var v = lL + GERM_DOSE; sim.Chem[i] = (float)(v > GERM_CEIL ? GERM_CEIL : v);
        }
        /// <summary>
        /// Chooses a goal object. When Chem[22] exceeds both Chem[16] and Chem[21] and Chem[17] is
        /// below 120, the farthest present object wins, provided it lies beyond REACH. Otherwise
        /// the nearest nourishment or nearest playable is chosen by comparing Chem[16] with
        /// Chem[21], and the nearest object of any kind is the last fallback.
        /// </summary>
        public static Target PickTarget(Organism.Sim sim) {
            if (sim.World != null && sim.World.Dim == 2) return World2DStep.PickTarget2D(sim);
            var w = sim.World; var chem = sim.Chem;
            var n = Nearest(w, Organism.WorldStep.KIND_NOURISHMENT);
            var s = Nearest(w, Organism.WorldStep.KIND_PLAYABLE);
            // This scan does not call Suppressed, unlike Nearest; bd starts at −1 and the
            // comparison is strict, so among equal distances the lowest index is kept.
            if (chem[22] > chem[16] && chem[22] > chem[21] && chem[17] < 120) {
                Target found = null; var bd = -1.0;
                var objs = w.Objects;
                for (var idx = 0; idx < objs.Count; idx += 1) if (objs[idx].Present) {
                    var d = Math.Abs(objs[idx].X - w.X);
                    if (d > bd) { bd = d; found = new Target { Dist = d, Dir = objs[idx].X >= w.X ? 1 : -1, Idx = idx, Kind = objs[idx].Kind }; }
                }
                if (found != null && found.Dist > Organism.WorldStep.REACH) return found;
            }
            // A tie between Chem[16] and Chem[21] favours nourishment.
            if (chem[16] >= chem[21] && n != null) return n;
            if (chem[21] > chem[16] && s != null) return s;
            return (n ?? s) ?? Nearest(w, -1);
        }
        /// <summary>
        /// Nest geometry: a treasure within 0.09 of the nest centre can be gathered, the organism
        /// must be within 0.11 of that centre, and the nest holds at most 24 items.
        /// </summary>
        public const double NEST_REACH = 0.09;
        public const double NEST_PRESENCE = 0.11;
        public const int NEST_MAX = 24;
        public const double NEST_BASE_AMUSE = 8;
        public const double NEST_DEV_ARR = 24;
        public const double NEST_ARR_STR = 90;
        /// <summary>
        /// NestDevelop scores an addition as e·0.7 + (1 − share)·0.35 with e = 1/(1 + 0.12·n), so
        /// early items and rarer treasure types score higher.
        /// </summary>
        public const double NEST_FILL_K = 0.12;
        public const double NEST_GROW = 0.7;
        public const double NEST_DIV = 0.35;
        /// <summary>
        /// StepNest reaches full strength once 12 items are in the nest.
        /// </summary>
        public const double NEST_FAM_FULL = 12;
        public const int NTRE = 3;
        /// <summary>
        /// Place appends a new object only while the list holds fewer than 40.
        /// </summary>
        public const int MAX_OBJECTS = 40;
        /// <summary>
        /// The hand counts as active for 8 biological ticks after HandT.
        /// </summary>
        public const int HAND_TTL = 8;
        /// <summary>
        /// Hand nearness is 255·(1 − d/0.5), clamped. HAND_AT is the distance at which the organism
        /// counts as meeting the hand.
        /// </summary>
        public const double HAND_SENSE = 0.5;
        public const double HAND_AT = 0.07;
        public const double HAND_SHY = 90;
        public const double HAND_WANT = 30;
        /// <summary>
        /// Hand speed is the change in position per tick times 800, capped at 255, then smoothed by
        /// half each tick; a jump of 0.1 gives 80, and HandV rises from 0 to 40 on that tick.
        /// </summary>
        public const double HAND_V_SCALE = 800;
        public const double HAND_V_EWMA = 0.5;
        public const double STARTLE_NEAR = 90;
        /// <summary>
        /// Startle needs a raw speed of at least 120, which means the hand moved at least 0.15 in
        /// one tick.
        /// </summary>
        public const double STARTLE_V = 120;
        public const int STARTLE_COOLDOWN = 30;
        public const int GREET_COOLDOWN = 120;
        /// <summary>
        /// Size of MarkFam; EnsureMarks reallocates it whenever its length differs from this.
        /// </summary>
        public const int N_MARK = 8;
        public const double MARK_AT = 0.07;
        public const double MARK_CURIOUS = 60;
        public const double MARK_TIRED = 120;
        public const double MARK_SHY = 90;
        /// <summary>
        /// A visit adds 0.45·interest to familiarity. From a fresh mark, interest falls 1 → 0.55 →
        /// 0.30 → 0.17, so after three visits MarkTarget ignores the mark until decay of 0.99995
        /// per tick restores it.
        /// </summary>
        public const double MARK_FAM_GAIN = 0.45;
        public const double MARK_FAM_DECAY = 0.99995;
        public const double MARK_MIN_INTEREST = 0.25;
        public const int MARK_VISIT_COOLDOWN = 60;
        /// <summary>
        /// An object is hidden from Nearest when it is persistent, not ingestible, not arrangeable
        /// or buildable, not held, and lies in the home cell while the organism also stands there.
        /// Unknown kinds and worlds without a home are never suppressed.
        /// </summary>
        public static bool Suppressed(World world, int i, WorldObject o) {
            if (world != null && world.Dim == 2) return World2DStep.Suppressed2D(world, i, o);
            if (!o.Persist) return false;
            if (o.Kind == KIND_ARRANGEABLE) return false;
            if (o.Kind == KIND_BUILDABLE) return false;
            if (world.Home < 0) return false;
            var @c = o.Kind >= 0 && o.Kind < Norvanor.KIND_INFO.Length ? Norvanor.KIND_INFO[o.Kind] : null;
            if (@c == null || @c.Ingestible) return false;
            if (i == world.Held) return false;
            if (HomeCell(world.X) != world.Home) return false;
            return HomeCell(o.X) == world.Home;
        }
        /// <summary>
        /// Linear scan over present, unsuppressed objects; kind −1 accepts any kind. The comparison
        /// is strict, so the lowest index wins ties. Dir is +1 when the object is at or to the
        /// right of the organism.
        /// </summary>
        public static Target Nearest(World world, int kind) {
            if (world != null && world.Dim == 2) return World2DStep.Nearest2D(world, kind);
            Target best = null;
            for (var i = 0; i < world.Objects.Count; i += 1) {
                var o = world.Objects[i];
                if (!o.Present) continue;
                if (kind >= 0 && o.Kind != kind) continue;
                if (Suppressed(world, i, o)) continue;
                var d = Math.Abs(o.X - world.X);
                if (best == null || d < best.Dist) { best = new Target { Idx = i, Dist = d, Dir = o.X >= world.X ? 1 : -1, Kind = o.Kind }; }
            }
            return best;
        }
        public const double TEMP_COLD = 55;
        public const double TEMP_WARM = 205;
        /// <summary>
        /// Linear from 55 at x = 0 to 205 at x = 1 after clamping; x = 0.4 gives 55 + 0.4·150 =
        /// 115.
        /// </summary>
        public static double AmbTempOf(double x) {
            var p = x < 0 ? 0 : x > 1 ? 1 : x;
            return TEMP_COLD + p * (TEMP_WARM - TEMP_COLD);
        }
        /// <summary>
        /// Cells per field, each 1/16 = 0.0625 of the world wide.
        /// </summary>
        public const int N_HOME = 16;
        public const double HOME_GAIN = 1;
        public const double HOME_REST_BONUS = 3;
        public const double HOME_DWELL_DECAY = 0.9995;
        public const double HOME_DWELL_MAX = 65535;
        /// <summary>
        /// Home rules: a cell needs dwell of at least 20 to become home, a rival must exceed the
        /// current home's dwell by 1.5×, and a switch waits 3000 ticks after the last change.
        /// </summary>
        public const double HOME_MIN = 20;
        public const double HOME_HYST = 1.5;
        public const int HOME_SETTLE = 3000;
        public const double HOME_EMIT = 0.3;
        public const double HOME_DECAY = 0.9985;
        public const double HOME_DIFF = 0.85;
        /// <summary>
        /// A home-scent reading of at least 144 counts as being at home; Chem[26] must reach
        /// HOME_PULL before the home gradient steers a walk.
        /// </summary>
        public const double HOME_ZONE = 144;
        public const double HOME_PULL = 100;
        public const double SMELL_EMIT = 0.3;
        public const double SMELL_DECAY = 0.9985;
        public const double SMELL_DIFF = 0.86;
        /// <summary>
        /// Chem thresholds gating SmellPull and ComfortPull.
        /// </summary>
        public const double SMELL_HUNGER = 110;
        public const double COMFORT_EMIT = 0.3;
        public const double COMFORT_DECAY = 0.9985;
        public const double COMFORT_DIFF = 0.86;
        public const double COMFORT_FEAR = 90;
        public const double COMFORT_LONELY = 30;
        public const double COMFORT_HUNGRY = 170;
        public const double COMFORT_TIRED = 120;
        /// <summary>
        /// Splits [0,1] into thirds; x = 0.5 gives 1, and x = 1 gives floor(3) = 3, which is
        /// clamped to 2.
        /// </summary>
        public static int BiomeOf(double x) {
            var p = x < 0 ? 0 : x > 1 ? 1 : x;
            var i = (int)Math.Floor(p * 3);
            return i <= 2 ? i : 2;
        }
        /// <summary>
        /// Fills the "noun" and "perception" neuron blocks, when present, from the current world
        /// state. Every slot in both blocks is written on every call, so no value from an earlier
        /// tick survives.
        /// </summary>
        public static void SenseInto(Organism.Sim sim) {
            if (sim.World != null && sim.World.Dim == 2) { World2DStep.SenseInto2D(sim); return; }
            var brain = sim.Brain;
            var world = sim.World;
            if (brain == null || world == null) return;
            world.EnsureHome();
            var n = sim.Neurons;
            // Each noun neuron below KIND_COUNT holds the proximity of the nearest unsuppressed
            // object of that kind, and 0 when none exists.
            if (brain.ById.TryGetValue("noun", out var noun)) for (var i = 0; i < noun.Size; i += 1) {
                if (i < KIND_COUNT) {
                    var t = Nearest(world, i);
                    n[noun.Offset + i] = (float)(t != null ? C255(255 * (1 - Math.Min(1, t.Dist / SENSE_RANGE))) : 0);
                } else n[noun.Offset + i] = 0;
            }
            if (brain.ById.TryGetValue("perception", out var perception)) {
                var near = Nearest(world, -1);
                if (perception.Size > 0) n[perception.Offset] = (float)(near != null ? C255(255 * (1 - Math.Min(1, near.Dist / SENSE_RANGE))) : 0);
                // Direction code: 255 means right, 0 means left, and 128 means no object at all.
                if (perception.Size > 1) n[perception.Offset + 1] = near != null ? (near.Dir > 0 ? 255 : 0) : 128;
                if (perception.Size > 2) n[perception.Offset + 2] = near != null && near.Dist < REACH ? 255 : 0;
                if (perception.Size > 3) n[perception.Offset + 3] = (float)C255(world.X * 255);
                if (perception.Size > 4) n[perception.Offset + 4] = (float)C255(HomeScent(sim));
                // Gradient codes use 255 for right, 1 for left and 128 for flat, keeping 0 for "no
                // home" so that left stays distinguishable from absent.
                if (perception.Size > 5) { var hg = HomeGrad(sim); n[perception.Offset + 5] = world.Home < 0 ? 0 : hg > 0 ? 255 : hg < 0 ? 1 : 128; }
                if (perception.Size > 6) n[perception.Offset + 6] = AtHome(sim) ? 255 : 0;
                if (perception.Size > 7) n[perception.Offset + 7] = (float)C255(AmbTempOf(world.X));
                // Same coding for the smell field, with 0 when the world has no smell field.
                if (perception.Size > 8) { var sg = SmellGrad(sim); n[perception.Offset + 8] = world.SmellCa != null ? (sg > 0 ? 255 : sg < 0 ? 1 : 128) : 0; }
                if (perception.Size > 9) n[perception.Offset + 9] = (float)C255(sim.HandNear);
                // 255 or 1 gives the hand's side, but only while the hand is both known and near;
                // otherwise the neuron reads 0.
                if (perception.Size > 10) n[perception.Offset + 10] = sim.HandX != null && sim.HandNear > 0 ? (sim.HandX.Value >= world.X ? 255 : 1) : 0;
                if (perception.Size > 11) n[perception.Offset + 11] = (float)C255(sim.HandFast);
                // The most interesting mark is looked up once and feeds the slots for distance
                // (12), side (13) and interest (14).
                var markNear = MarkTarget(sim);
                if (perception.Size > 12) n[perception.Offset + 12] = (float)(markNear != null ? C255(255 * (1 - Math.Min(1, Math.Abs(markNear.X - world.X) / SENSE_RANGE))) : 0);
                if (perception.Size > 13) n[perception.Offset + 13] = markNear != null ? (markNear.X >= world.X ? 255 : 1) : 0;
                if (perception.Size > 14) n[perception.Offset + 14] = (float)(markNear != null ? C255(255 * markNear.Interest) : 0);
                for (var i = 15; i < perception.Size; i += 1) n[perception.Offset + i] = 0;
            }
        }
        /// <summary>
        /// Revalidates sim.Attend. The index must be in range, and the object present and of the
        /// remembered kind; otherwise it returns null, so a reused slot holding a different kind is
        /// not followed. The distance is recomputed each call.
        /// </summary>
        public static Target AttendedObject(Organism.Sim sim) {
            if (sim.World != null && sim.World.Dim == 2) return World2DStep.AttendedObject2D(sim);
            var a = sim.Attend; if (a == null || sim.World == null) return null;
            if (a.Idx < 0 || a.Idx >= sim.World.Objects.Count) return null;
            var o = sim.World.Objects[a.Idx]; if (o == null || !o.Present || o.Kind != a.Kind) return null;
            return new Target { Idx = a.Idx, Kind = o.Kind, Dist = Math.Abs(o.X - sim.World.X), Dir = o.X >= sim.World.X ? 1 : -1 };
        }
        /// <summary>
        /// A kind is reachable unless its valence is −0.98 or lower; a missing table or an
        /// out-of-range kind counts as valence 0.
        /// </summary>
        internal static bool Reachable(Organism.Sim sim, int kind) { var v = sim.KindValence != null && kind >= 0 && kind < sim.KindValence.Length ? sim.KindValence[kind] : 0; return 1 + v > 0.02; }
        /// <summary>
        /// Sums each of the kind's stimulus amounts times BiochemStep.StimVerdict, plus
        /// 24·dev96·verdict(amuse) for arrangeable, buildable and treasure kinds. It normalises the
        /// sum into v95 and nudges the valence by it. When all four trace arrays exist, it also
        /// updates prediction, error baseline, learning progress and familiarity, and then returns
        /// v95.
        /// </summary>
        internal static double CreditValence(Organism.Sim sim, int kind, double dev96) {
            if (sim.KindValence == null || kind < 0 || kind >= sim.KindValence.Length) return 0;
            var info = kind >= 0 && kind < Norvanor.KIND_INFO.Length ? Norvanor.KIND_INFO[kind] : null;
            var @stims = info != null ? info.Stims : new int[0][];
            double total = 0;
            for (var j = 0; j < @stims.Length; j += 1) total += @stims[j][1] * Organism.BiochemStep.StimVerdict(sim, @stims[j][0]);
            if (kind == KIND_ARRANGEABLE && dev96 != 0) total += 96.0 / 4 * dev96 * Organism.BiochemStep.StimVerdict(sim, STIM_AMUSE);
            if (kind == KIND_BUILDABLE && dev96 != 0) total += 96.0 / 4 * dev96 * Organism.BiochemStep.StimVerdict(sim, STIM_AMUSE);
            if (IsTreasure(kind) && dev96 != 0) total += 96.0 / 4 * dev96 * Organism.BiochemStep.StimVerdict(sim, STIM_AMUSE);
            var v95 = total / KV_NORM; if (v95 > 1) v95 = 1; else if (v95 < -1) v95 = -1;
            var n = sim.KindValence[kind] + KV_LR * v95;
            sim.KindValence[kind] = (float)(n < -1 ? -1 : n > 1 ? 1 : n);
            if (sim.KindPred != null && sim.KindErrBase != null && sim.KindLP != null && sim.KindFam != null) {
                // The error is measured before the prediction moves 20% toward v95. Learning
                // progress comes from how far the error fell below the old baseline: excess/0.5,
                // capped at 1, smoothed with 0.8 of the previous value. The baseline then drifts
                // 5% toward the error, and familiarity moves 15% of the way to 1.
                var err95 = Math.Abs(v95 - sim.KindPred[kind]);
                sim.KindPred[kind] = (float)(sim.KindPred[kind] + KPRED_RATE * (v95 - sim.KindPred[kind]));
                var excess = sim.KindErrBase[kind] - err95; if (excess < 0) excess = 0;
                var novel = excess / KLP_NORM; if (novel > 1) novel = 1;
                sim.KindLP[kind] = (float)(sim.KindLP[kind] * KLP_SMOOTH + novel * (1 - KLP_SMOOTH));
                sim.KindErrBase[kind] = (float)(sim.KindErrBase[kind] + (err95 - sim.KindErrBase[kind]) * KERRBASE_RATE);
                sim.KindFam[kind] = (float)(sim.KindFam[kind] + (1.0f - sim.KindFam[kind]) * KFAM_GAIN);
            }
            return v95;
        }
        /// <summary>
        /// The flag is passed by ref and set before logging, so each milestone fires once even when
        /// the log is missing or full.
        /// </summary>
        internal static void Milestone(Organism.Sim sim, ref bool flag, string note) {
            if (flag) return; flag = true;
            if (sim.LifeLog != null && sim.LifeLog.Count < 512) sim.LifeLog.Add(new Organism.LifeLogEntry { T = sim.Clocks.Bio, Kind = "milestone", Note = note });
        }
        /// <summary>
        /// Sets the facing, moves by dir·sp clamped to [0,1], and fires exertion even when the
        /// clamp leaves the organism standing against a wall.
        /// </summary>
        private static void Move(Organism.Sim sim, World world, int dir, double sp) {
            world.Facing = dir;
            world.X = C01(world.X + dir * sp);
            Organism.BiochemStep.FireStim(sim, STIM_EXERTION, Organism.WorldStep.MOVE_COST);
        }
        /// <summary>
        /// Applies one action: 0 stand, 1 walk, 2 turn, 3 eat, 4 play, 5 call. Whatever the action,
        /// it then tries to add material to a cairn and a treasure to the nest, so standing next to
        /// either can still build.
        /// </summary>
        public static void ApplyAction(Organism.Sim sim, int action) {
            if (sim.World != null && sim.World.Dim == 2) { World2DStep.ApplyAction2D(sim, action); return; }
            var world = sim.World; var chem = sim.Chem;
            if (world == null) return;
            // A stage index outside STAGE_SPEED uses factor 1.0.
            var speed = STEP * (sim.LifeStageIdx >= 0 && sim.LifeStageIdx < Organism.Norvanor.STAGE_SPEED.Length ? Organism.Norvanor.STAGE_SPEED[sim.LifeStageIdx] : 1.0);
            var attending = AttendedObject(sim);
            var near = Nearest(world, -1);
            // An attended object takes priority over the nearest one as the thing to walk to,
            // push, eat or play with.
            var want = attending != null ? attending : near;
            switch (action) {
                case 0: // stand
                    Organism.BiochemStep.FireStim(sim, STIM_REST, 9);
                    break;
                case 1: { // walk
                    var smellP = SmellPull(sim); var homeP = HomePull(sim); var handP = HandPull(sim);
                    var markP = 0; var mealP = 0; var paintP = 0; var buildP = 0;
                    // True when nothing is wanted or the wanted object is at least REACH away; the
                    // field pulls steer only while this holds, so arriving next to the object ends
                    // gradient-following.
                    var engaged = (want == null || want.Dist >= REACH);
                    // Pulls are tried in priority order: smell, home, hand, comfort, mark, paint,
                    // build. The later ones are computed inside their conditions, so each runs
                    // only when every earlier branch failed.
                    if (smellP != 0 && engaged) { Move(sim, world, smellP, speed); }
                    else if (homeP != 0 && engaged) { Move(sim, world, homeP, speed); sim.HomeSteps += 1; }
                    else if (handP != 0 && engaged) { Move(sim, world, handP, speed); }
                    else if ((mealP = ComfortPull(sim)) != 0 && engaged) { Move(sim, world, mealP, speed); }
                    else if ((markP = MarkPull(sim)) != 0 && engaged) { Move(sim, world, markP, speed); }
                    else if ((paintP = PaintPull(sim)) != 0 && engaged) { Move(sim, world, paintP, speed); }
                    else if ((buildP = BuildPull(sim)) != 0 && engaged) { Move(sim, world, buildP, speed); }
                    else if (want != null) {
                        // Without any pull the walk heads for the wanted object. Its distance was
                        // measured before this move, so an object already in reach that has
                        // settled is pushed, and materials and treasures also give amusement and
                        // valence credit.
                        Move(sim, world, want.Dir, speed);
                        if (want.Dist < REACH && world.Objects[want.Idx].Fresh <= 0) { PushObject(sim, want.Idx, want.Dir);
                            if (IsMaterial(want.Kind) || IsTreasure(want.Kind)) { Organism.BiochemStep.FireStim(sim, STIM_AMUSE, 8); CreditValence(sim, want.Kind, 0); }
                        }
                    }
                    break; }
                case 2: // turn
                    // Turning steps one stride away from the wanted object. With nothing wanted,
                    // it retreats from an active hand when Chem[19] is at least 90.
                    if (want != null) { world.Facing = -want.Dir; world.X = C01(world.X - want.Dir * speed);
                        Organism.BiochemStep.FireStim(sim, STIM_EXERTION, Organism.WorldStep.MOVE_COST); }
                    else if (HandActive(sim) && chem[19] >= 90) { var dir = sim.HandX.Value >= world.X ? -1 : 1; Move(sim, world, dir, speed); }
                    break;
                case 3: { // eat
                    var heldI = world.HeldIdx();
                    // An attended ingestible is eaten first, unless it is the held object; only
                    // the fallback nearest ingestible is screened by Reachable.
                    var here = attending != null && attending.Idx != heldI && attending.Kind >= 0 && attending.Kind < Organism.Norvanor.KIND_INFO.Length && Organism.Norvanor.KIND_INFO[attending.Kind].Ingestible ? attending : null;
                    if (here == null) { var any = NearestIngestible(world); if (any != null && Reachable(sim, any.Kind)) here = any; }
                    if (here != null && here.Dist < REACH && world.Objects[here.Idx].Fresh <= 0) {
                        var o = world.Objects[here.Idx];
                        var ki = o.Kind >= 0 && o.Kind < Organism.Norvanor.KIND_INFO.Length ? Organism.Norvanor.KIND_INFO[o.Kind] : null;
                        // Body.GutRefuses can veto the meal, in which case nothing fires and the
                        // object stays.
                        if (ki != null && !Organism.Body.GutRefuses(sim, ki)) {
                            var st = ki.Stims;
                            for (var si = 0; si < st.Length; si += 1) {
                                var to = st[si][0]; var amt = st[si][1];
                                // Only sickness stimuli carry an agent strain, taken from
                                // AgOfObject; the others pass 0.
                                var ag = to == STIM_SICKNESS ? AgOfObject(sim, here.Idx, o) : 0;
                                Organism.BiochemStep.FireStim(sim, to, amt, ag);
                                // Injury is capped at 255, and FormScars receives the actual
                                // increase: at Injury 250 a 20-point hit adds only 5.
                                if (to == STIM_DAMAGE) { Organism.BiochemStep.FireStim(sim, STIM_PAIN, amt * PAIN_PHASIC); var wOld = sim.Injury; sim.Injury = Math.Min(255, sim.Injury + amt * Organism.WorldStep.WOUND_TO_INJURY); if (sim.Form != null) Organism.FormScars.Wound(sim, sim.Injury - wOld, -1); }
                                if (to == STIM_NOURISH) Milestone(sim, ref sim.DidEat, "first meal");
                                else if (to == STIM_HEAL) Milestone(sim, ref sim.DidHeal, "first time something healed it");
                                else if (to == STIM_SICKNESS) Milestone(sim, ref sim.DidCatch, "first time something made it ill");
                                else if (to == STIM_DAMAGE) Milestone(sim, ref sim.DidHurt, "first time something hurt");
                            }
                            // Valence is credited before Consume, while the object's kind and
                            // index are still valid.
                            CreditValence(sim, o.Kind, 0);
                            Consume(world, here.Idx);
                        }
                    }
                    break; }
                case 4: { // play
                    var held2 = world.HeldIdx();
                    // A held object is never played with; without a playable attended object, the
                    // nearest playable is used.
                    var here2 = attending != null && attending.Idx != held2 && attending.Kind >= 0 && attending.Kind < Organism.Norvanor.KIND_INFO.Length && Organism.Norvanor.KIND_INFO[attending.Kind].Playable ? attending : Nearest(world, Organism.WorldStep.KIND_PLAYABLE);
                    // The push changes only Vx, so the identical check that follows still holds
                    // and the play effects apply on the same tick.
                    if (here2 != null && here2.Idx != held2 && here2.Dist < REACH && world.Objects[here2.Idx].Fresh <= 0) PushObject(sim, here2.Idx, here2.Dir);
                    if (here2 != null && here2.Idx != held2 && here2.Dist < REACH && world.Objects[here2.Idx].Fresh <= 0) {
                        var o = world.Objects[here2.Idx];
                        var ki = o.Kind >= 0 && o.Kind < Organism.Norvanor.KIND_INFO.Length ? Organism.Norvanor.KIND_INFO[o.Kind] : null;
                        var st = ki != null ? ki.Stims : new int[0][];
                        var ws = WindScale(o);
                        // Each stimulus is scaled by WindScale, so a persistent toy that was just
                        // used gives less.
                        for (var si = 0; si < st.Length; si += 1) Organism.BiochemStep.FireStim(sim, st[si][0], st[si][1] * ws);
                        if (o.Persist && ki != null && ki.Name == "dispenser" && o.Wind < DISPENSE_WIND) {
                            // Food appears DISPENSE_GAP beyond the dispenser on the organism's
                            // side; with the organism at 0.5 and a dispenser at 0.4 it lands at
                            // 0.49. It is placed as fresh so it cannot be eaten before it settles.
                            var px = o.X + (world.X >= o.X ? DISPENSE_GAP : -DISPENSE_GAP);
                            if (Place(sim, KIND_NOURISHMENT, px, false, true)) { sim.Dispensed = sim.Dispensed + 1; Milestone(sim, ref sim.DidDispense, "it made the machine give up a meal"); }
                        }
                        double dev96 = 0;
                        // Playing with an arrangeable object paints one stroke; the stroke's
                        // growth becomes extra amusement and the dev96 credit.
                        if (o.Kind == KIND_ARRANGEABLE) { dev96 = PaintStroke(sim, o); Organism.BiochemStep.FireStim(sim, STIM_AMUSE, 24 * dev96 * ws); Milestone(sim, ref sim.DidMake, "first time making something"); }
                        CreditValence(sim, o.Kind, dev96);
                        Consume(world, here2.Idx);
                        Milestone(sim, ref sim.DidPlay, "first time playing");
                    }
                    break; }
                // Calling fires the call stimulus and raises SocialContact by 12, capped at 255.
                case 5: Organism.BiochemStep.FireStim(sim, STIM_CALL, 6); sim.SocialContact = Math.Min(255, sim.SocialContact + 12); break;
            }
            var build = AbsorbCairn(sim);
            // Amusement grows with the addition's develop score: 12 + 24·dev, so a first cairn
            // stone (dev 1) gives 36.
            if (build > 0) { Organism.BiochemStep.FireStim(sim, STIM_AMUSE, 12 + 24 * build); Organism.BiochemStep.FireStim(sim, STIM_BUILD, CAIRN_BUILD_STR); CreditValence(sim, KIND_BUILDABLE, build); Milestone(sim, ref sim.DidBuild, "first time building something"); }
            if (GatherNest(sim, out var nestType, out var nestDev)) { Organism.BiochemStep.FireStim(sim, STIM_AMUSE, 8 + 24 * nestDev); Organism.BiochemStep.FireStim(sim, STIM_NEST, NEST_ARR_STR); CreditValence(sim, nestType, nestDev); Milestone(sim, ref sim.DidNest, "first time arranging its nest"); }
        }
        /// <summary>
        /// A persistent object is only wound up. Others vanish; layout slots, materials and
        /// treasures get a respawn countdown, while the rest get Ttl −1, which frees the slot for
        /// reuse by Place.
        /// </summary>
        public static void Consume(World world, int idx) {
            if (world != null && world.Dim == 2) { World2DStep.Consume2D(world, idx); return; }
            var o = world.Objects[idx];
            if (o.Persist) { var w = o.Wind + WIND_ADD; o.Wind = w > 255 ? 255 : w; return; }
            o.Present = false; o.Ttl = idx < Norvanor.LAYOUT.Length || IsMaterial(o.Kind) || IsTreasure(o.Kind) ? RESPAWN_DELAY : -1;
        }
        /// <summary>
        /// Returns 1 − 0.75·Wind/255, floored at 0.25; Wind 90 gives about 0.735, and
        /// non-persistent or null objects give 1.
        /// </summary>
        public static double WindScale(WorldObject o) {
            if (o == null || !o.Persist) return 1;
            var s = 1.0 - 0.75 * (o.Wind / 255);
            return s < Organism.WorldStep.WIND_MIN ? Organism.WorldStep.WIND_MIN : s > 1 ? 1 : s;
        }
        /// <summary>
        /// Nearest present ingestible that is not held, with the lowest index winning ties;
        /// Suppressed is not consulted here.
        /// </summary>
        public static Target NearestIngestible(World world) {
            if (world != null && world.Dim == 2) return World2DStep.NearestIngestible2D(world, -1);
            Target best = null;
            var objs = world.Objects; var held = world.HeldIdx();
            for (var i = 0; i < objs.Count; i += 1) {
                var o = objs[i];
                if (!o.Present || i == held) continue;
                var @k = o.Kind >= 0 && o.Kind < Organism.Norvanor.KIND_INFO.Length ? Organism.Norvanor.KIND_INFO[o.Kind] : null;
                if (@k == null || !@k.Ingestible) continue;
                var d = Math.Abs(o.X - world.X);
                if (best == null || d < best.Dist) { best = new Target { Idx = i, Dist = d, Dir = o.X >= world.X ? 1 : -1, Kind = o.Kind }; }
            }
            return best;
        }
        /// <summary>
        /// Maps a position to a field cell, clamped to 0..15; 0.5 gives 8 and 1.0 gives floor(16),
        /// clamped to 15.
        /// </summary>
        public static int HomeCell(double x) { var i = (int)Math.Floor(x * N_HOME); if (i < 0) i = 0; if (i >= N_HOME) i = N_HOME - 1; return i; }
        /// <summary>
        /// Home-field value at the organism's cell, or 0 while no home has been chosen.
        /// </summary>
        public static double HomeScent(Organism.Sim sim) { var w = sim != null ? sim.World : null; if (w != null && w.Dim == 2) return World2DStep.HomeScent2D(sim); return w != null && w.HomeCa != null && w.Home >= 0 ? C255(w.HomeCa[HomeCell(w.X)]) : 0; }
        public static bool AtHome(Organism.Sim sim) { return HomeScent(sim) >= HOME_ZONE; }
        /// <summary>
        /// Off-grid neighbours read −1 and so never win. Right wins when it exceeds the current
        /// cell and is at least the left; left needs to beat both. For [10, 5, 10] around the
        /// current cell the result is +1.
        /// </summary>
        private static int GradOf(float[] ca, double x) { var i = HomeCell(x); var l = i > 0 ? ca[i - 1] : -1.0f; var r = i < N_HOME - 1 ? ca[i + 1] : -1.0f; if (r > ca[i] && r >= l) return 1; if (l > ca[i] && l > r) return -1; return 0; }
        public static int HomeGrad(Organism.Sim sim) { var w = sim != null ? sim.World : null; if (w != null && w.Dim == 2) return World2DStep.HomeGradSide2D(sim); return w == null || w.HomeCa == null || w.Home < 0 ? 0 : GradOf(w.HomeCa, w.X); }
        /// <summary>
        /// Steers toward home only when Chem[26] is at least 100 and the organism is not already in
        /// the home zone.
        /// </summary>
        public static int HomePull(Organism.Sim sim) { if (sim != null && sim.World != null && sim.World.Dim == 2) return World2DStep.HomePullSide2D(sim); if (sim == null || sim.World == null || sim.World.Home < 0) return 0; if (sim.Chem[26] < HOME_PULL) return 0; if (AtHome(sim)) return 0; return HomeGrad(sim); }
        /// <summary>
        /// Runs in place in one pass: la keeps the old left value and c the old current, so every
        /// cell reads pre-update neighbours. Each cell takes the largest of its own decayed value
        /// and its neighbours' decayed values times diff, so a peak of 100 gives about 84.9 to each
        /// neighbour on the next tick.
        /// </summary>
        private static void Propagate(float[] ca, double decay, double diff) {
            double la = 0; double c = ca[0];
            for (var i = 0; i < N_HOME; i += 1) {
                double r = i < N_HOME - 1 ? ca[i + 1] : 0;
                var stay = c * decay;
                var fromL = la * decay * diff;
                var fromR = r * decay * diff;
                var v = stay;
                if (fromL > v) v = fromL;
                if (fromR > v) v = fromR;
                ca[i] = (float)(v > 255 ? 255 : v);
                la = c; c = r;
            }
        }
        /// <summary>
        /// Builds dwell from restfulness, picks or moves the home cell, and emits and spreads the
        /// home field. It then sets HomeScent and fires the home stimulus on each entry into the
        /// zone.
        /// </summary>
        public static void StepHome(Organism.Sim sim) {
            if (sim.World != null && sim.World.Dim == 2) { World2DStep.StepHome2D(sim); return; }
            var world = sim.World;
            if (world == null) return;
            world.EnsureHome();
            var dwell = world.HomeDwell; var ca = world.HomeCa;
            var chem = sim.Chem;
            // Restfulness is 255 minus the mean of six Chem values, clamped to 0..255.
            var rest = (255.0 - ((double)chem[16] + chem[17] + chem[21] + chem[20] + chem[18] + chem[19]) / 6.0);
            if (rest < 0) rest = 0; else if (rest > 255) rest = 255;
            for (var i = 0; i < N_HOME; i += 1) dwell[i] = (float)(dwell[i] * Organism.WorldStep.HOME_DWELL_DECAY);
            var cell = HomeCell(world.X);
            // With full rest and standing still (LastAction 0) a cell gains 3 per tick, so
            // HOME_MIN is reached in 7 ticks; while walking it would take 20.
            var bump = Organism.WorldStep.HOME_GAIN * (rest / 255) * (sim.LastAction == 0 ? Organism.WorldStep.HOME_REST_BONUS : 1);
            var r = dwell[cell] + bump;
            dwell[cell] = (float)(r > Organism.WorldStep.HOME_DWELL_MAX ? Organism.WorldStep.HOME_DWELL_MAX : r);
            var best = 0;
            // First argmax over the dwell cells, so ties favour the lower cell.
            for (var i = 1; i < N_HOME; i += 1) if (dwell[i] > dwell[best]) best = i;
            var t = sim.Clocks.Bio;
            if (dwell[best] >= Organism.WorldStep.HOME_MIN) {
                if (world.Home < 0) { world.Home = best; world.HomeT = t; if (sim.LifeLog != null && sim.LifeLog.Count < 512) sim.LifeLog.Add(new Organism.LifeLogEntry { T = t, Kind = "milestone", Note = "somewhere to come back to" }); }
                else if (best != world.Home && dwell[best] > dwell[world.Home] * Organism.WorldStep.HOME_HYST && t - world.HomeT >= Organism.WorldStep.HOME_SETTLE) {
                    world.Home = best; world.HomeT = t;
                    // The field is cleared when home moves, so the old peak does not keep pulling.
                    for (var i = 0; i < N_HOME; i += 1) ca[i] = 0;
                }
            }
            if (world.Home >= 0) { var v = ca[world.Home] + Organism.WorldStep.HOME_EMIT; ca[world.Home] = (float)(v > 255 ? 255 : v); }
            Propagate(ca, Organism.WorldStep.HOME_DECAY, Organism.WorldStep.HOME_DIFF);
            sim.HomeSet = world.Home >= 0;
            sim.HomeScent = sim.HomeSet ? C255(ca[HomeCell(world.X)]) : 0;
            var inz = world.Home >= 0 && C255(ca[HomeCell(world.X)]) >= Organism.WorldStep.HOME_ZONE;
            // HomeIn makes this an edge trigger: the stimulus and the count fire only on the tick
            // the organism enters the zone.
            if (inz && !sim.HomeIn) { BiochemStep.FireStim(sim, STIM_HOME, 255); sim.HomeArrivals = sim.HomeArrivals + 1; if (!sim.DidHome) {
                sim.DidHome = true; if (sim.LifeLog != null && sim.LifeLog.Count < 512) sim.LifeLog.Add(new Organism.LifeLogEntry { T = t, Kind = "milestone", Note = "came home for the first time" }); }
            }
            sim.HomeIn = inz;
        }
        public static int SmellGrad(Organism.Sim sim) { var w = sim != null ? sim.World : null; if (w != null && w.Dim == 2) return World2DStep.GradSide2D(sim, w.SmellCa); return w == null || w.SmellCa == null ? 0 : GradOf(w.SmellCa, w.X); }
        /// <summary>
        /// Follows food smell only when Chem[16] is at least 110 and no object of any kind is
        /// within SENSE_RANGE; closer objects are handled by the direct walk.
        /// </summary>
        public static int SmellPull(Organism.Sim sim) {
            if (sim != null && sim.World != null && sim.World.Dim == 2) return World2DStep.SmellPullSide2D(sim);
            if (sim == null || sim.World == null || sim.World.SmellCa == null) return 0;
            if (sim.Chem[16] < SMELL_HUNGER) return 0;
            var near = Nearest(sim.World, -1);
            if (near != null && near.Dist < SENSE_RANGE) return 0;
            return SmellGrad(sim);
        }
        private static void EmitAt(float[] ca, double x, double emit) {
            var i = HomeCell(x);
            var v = ca[i] + emit;
            ca[i] = (float)(v > 255 ? 255 : v);
        }
        /// <summary>
        /// Every present ingestible object adds SMELL_EMIT to its cell each tick before the field
        /// spreads.
        /// </summary>
        public static void StepSmell(Organism.Sim sim) {
            if (sim.World != null && sim.World.Dim == 2) { World2DStep.StepSmell2D(sim); return; }
            var world = sim.World;
            if (world == null) return;
            world.EnsureHome();
            for (var i = 0; i < world.Objects.Count; i += 1) {
                var o = world.Objects[i];
                if (!o.Present) continue;
                var ki = o.Kind >= 0 && o.Kind < Norvanor.KIND_INFO.Length ? Norvanor.KIND_INFO[o.Kind] : null;
                if (ki != null && ki.Ingestible) EmitAt(world.SmellCa, o.X, SMELL_EMIT);
            }
            Propagate(world.SmellCa, SMELL_DECAY, SMELL_DIFF);
        }
        /// <summary>
        /// Comfort objects feed their own field, and the organism's cell value is stored in
        /// ComfortNear.
        /// </summary>
        public static void StepComfort(Organism.Sim sim) {
            if (sim.World != null && sim.World.Dim == 2) { World2DStep.StepComfort2D(sim); return; }
            var world = sim.World;
            if (world == null) return;
            world.EnsureHome();
            for (var i = 0; i < world.Objects.Count; i += 1) {
                var o = world.Objects[i];
                if (!o.Present || o.Kind != Organism.WorldStep.KIND_COMFORT) continue;
                EmitAt(world.ComfortCa, o.X, COMFORT_EMIT);
            }
            Propagate(world.ComfortCa, COMFORT_DECAY, COMFORT_DIFF);
            sim.ComfortNear = C255(world.ComfortCa[HomeCell(world.X)]);
        }
        public static int ComfortGrad(Organism.Sim sim) { var w = sim != null ? sim.World : null; if (w != null && w.Dim == 2) return World2DStep.GradSide2D(sim, w.ComfortCa); return w == null || w.ComfortCa == null ? 0 : GradOf(w.ComfortCa, w.X); }
        /// <summary>
        /// Active when Chem[19] ≥ 90 or Chem[20] ≥ 30, and suppressed when Chem[16] ≥ 170 or
        /// Chem[17] ≥ 120 or a comfort object is already within SENSE_RANGE.
        /// </summary>
        public static int ComfortPull(Organism.Sim sim) {
            if (sim != null && sim.World != null && sim.World.Dim == 2) return World2DStep.ComfortPullSide2D(sim);
            if (sim == null || sim.World == null || sim.World.ComfortCa == null) return 0;
            var ch = sim.Chem;
            if (ch[19] < COMFORT_FEAR && ch[20] < COMFORT_LONELY) return 0;
            if (ch[16] >= COMFORT_HUNGRY || ch[17] >= COMFORT_TIRED) return 0;
            var near = Nearest(sim.World, Organism.WorldStep.KIND_COMFORT);
            if (near != null && near.Dist < SENSE_RANGE) return 0;
            return ComfortGrad(sim);
        }
        /// <summary>
        /// Canvas grid of 16 columns by 12 rows; PaintV holds paint amount and PaintH holds hue,
        /// both indexed row·16 + column.
        /// </summary>
        public const int PAINT_W = 16;
        public const int PAINT_H = 12;
        public const int PAINT_N = PAINT_W * PAINT_H;
        public const double PAINT_ADD = 44;
        /// <summary>
        /// The cell's new hue is 66% old hue plus 34% stroke hue.
        /// </summary>
        public const double HUE_BLEND = 0.34;
        public const double CANVAS_DEV_AMUSE = 24;
        public const double CANVAS_EMIT = 0.3;
        public const double CANVAS_DECAY = 0.9985;
        public const double CANVAS_DIFF = 0.86;
        public const double CANVAS_BORED = 100;
        public const double CANVAS_CURIOUS = 130;
        /// <summary>
        /// Truncates the three inputs to int32, mixes them with multiply, xor and shift steps into
        /// a 32-bit value, and returns it scaled to [0,1); equal inputs always give equal output.
        /// </summary>
        public static double PaintHash(double a, double b, double cc) {
            var ia = Rng.ToInt32(a); var ib = Rng.ToInt32(b); var ic = Rng.ToInt32(cc);
            unchecked {
                var h = (uint)(Rng.ToInt32(ia * 2654435761.0) ^ Rng.ToInt32(ib * 40503.0) ^ Rng.ToInt32(ic * 2246822519.0));
                h = Rng.ToUint32((int)(h ^ (h >> 15)) * 2246822519.0);
                h = Rng.ToUint32((int)(h ^ (h >> 13)) * 3266489917.0);
                return (h ^ (h >> 16)) / 4294967296.0;
            }
        }
        /// <summary>
        /// Paints one cell and returns a growth score in [0,1]. The largest of Chem[16..23] picks
        /// the hue and the column centre, a mood score picks the row, and a hash of chem, wind and
        /// the brain clock picks an offset inside a reach that grows with mass.
        /// </summary>
        public static double PaintStroke(Organism.Sim sim, Organism.WorldObject o) {
            var w = sim.World; if (w == null || w.PaintV == null || w.PaintH == null) return 0;
            var chem = sim.Chem;
            int ki = 0; double bestC = -1;
            // Strict comparison, so the lowest index wins a tie.
            for (var i = 0; i < 8; i += 1) { double v = chem[16 + i]; if (v > bestC) { bestC = v; ki = i; } }
            double hue = PAINT_HUE[ki];
            var score = (double)chem[11] + chem[12] + chem[13] - ((double)chem[10] + chem[9] + chem[19] + chem[18]);
            var mass = C255(chem[9] * 0.6 + bestC * 0.4);
            // Index ki centres on column (ki + 0.5)·2, so ki 0 is column 1. A score of −500 maps
            // to row 11, +500 to row 0, and 0 to row 5.5.
            var cx = (ki + 0.5) / 8 * PAINT_W;
            var cy = (1 - C01((score + 500) / 1000)) * (PAINT_H - 1);
            // Reach runs from 1.1 cells at mass 0 to 5.9 cells at mass 255.
            var reach = 1.1 + mass / 255 * 4.8;
            unchecked { var bits = Rng.ToUint32(sim.Clocks.Brain);
            double seed = Rng.ToUint32(Rng.ToInt32(Organism.JsNum.MathRound(chem[11])) ^ Rng.ToInt32(Organism.JsNum.MathRound(chem[10]) * 3) ^ Rng.ToInt32(Organism.JsNum.MathRound(o.Wind) * 7) ^ Rng.ToInt32(bits * 131.0));
            // The square root of the hash spreads strokes evenly over the disc, and wob squashes
            // it vertically to 0.72.
            var ang = PaintHash(seed, ki, Organism.JsNum.MathRound(score)) * 6.2831853; var dist = reach * Math.Sqrt(PaintHash(seed + 1, ki + 7, bits)); var wob = 0.72;
            var px = (int)Organism.JsNum.MathRound(cx + Math.Cos(ang) * dist);
            if (px < 0) px = 0; else if (px > PAINT_W - 1) px = PAINT_W - 1;
            var py = (int)Organism.JsNum.MathRound(cy + Math.Sin(ang) * dist * wob);
            if (py < 0) py = 0; else if (py > PAINT_H - 1) py = PAINT_H - 1;
            var idx = py * PAINT_W + px;
            // Reward runs from 0.55 to 1 as the score goes from −380 to +380.
            var reward = 0.55 + 0.45 * C01((score + 380) / 760);
            double olda = w.PaintV[idx]; double oldh = w.PaintH[idx];
            var na = C255(olda + PAINT_ADD * reward);
            var delta = (na - olda) / 255;
            // Hue distance on a 256-step circle, so 250 and 10 are 16 apart.
            double arc = Math.Abs(hue - oldh); if (arc > 128) arc = 256 - arc;
            var novel = arc / 128 * (1 - olda / 255) * 0.5;
            w.PaintV[idx] = (float)na; w.PaintH[idx] = (float)(oldh * (1 - HUE_BLEND) + hue * HUE_BLEND);
            // On an empty cell at full reward, paint rises from 0 to 44 (delta 0.1725, times 3.2 =
            // 0.552); a hue 64 steps away adds 0.25, giving 0.802.
            var grow = delta * 3.2 + novel; if (grow < 0) grow = 0; else if (grow > 1) grow = 1; return grow; }
        }
        /// <summary>
        /// Arrangeable objects emit into the canvas field, and the organism's cell value is stored
        /// in CanvasNear.
        /// </summary>
        public static void StepCanvas(Organism.Sim sim) {
            if (sim.World != null && sim.World.Dim == 2) { World2DStep.StepCanvas2D(sim); return; }
            var world = sim.World;
            if (world == null) return;
            world.EnsureHome();
            for (var i = 0; i < world.Objects.Count; i += 1) {
                var o = world.Objects[i];
                if (!o.Present || o.Kind != KIND_ARRANGEABLE) continue;
                EmitAt(world.CanvasCa, o.X, CANVAS_EMIT);
            }
            Propagate(world.CanvasCa, CANVAS_DECAY, CANVAS_DIFF);
            sim.CanvasNear = C255(world.CanvasCa[HomeCell(world.X)]);
        }
        public static int CanvasGrad(Organism.Sim sim) { var w = sim != null ? sim.World : null; if (w != null && w.Dim == 2) return World2DStep.GradSide2D(sim, w.CanvasCa); return w == null || w.CanvasCa == null ? 0 : GradOf(w.CanvasCa, w.X); }
        /// <summary>
        /// Active when Chem[21] ≥ 100 or Chem[22] ≥ 130, with the same hunger, tiredness and
        /// in-range blocks as ComfortPull.
        /// </summary>
        public static int PaintPull(Organism.Sim sim) {
            if (sim != null && sim.World != null && sim.World.Dim == 2) return World2DStep.PaintPullSide2D(sim);
            if (sim == null || sim.World == null || sim.World.CanvasCa == null) return 0;
            var ch = sim.Chem;
            if (ch[21] < CANVAS_BORED && ch[22] < CANVAS_CURIOUS) return 0;
            if (ch[16] >= COMFORT_HUNGRY || ch[17] >= COMFORT_TIRED) return 0;
            var near = Nearest(sim.World, Organism.WorldStep.KIND_ARRANGEABLE);
            if (near != null && near.Dist < SENSE_RANGE) return 0;
            return CanvasGrad(sim);
        }
        public const int NMAT = 3;
        public static bool IsMaterial(int kind) { return kind == Organism.WorldStep.KIND_BUILD_STICK || kind == Organism.WorldStep.KIND_BUILD_STONE || kind == Organism.WorldStep.KIND_BUILD_FLUFF; }
        public const double CAIRN_REACH = 0.09;
        public const double CAIRN_PRESENCE = 0.11;
        public const int CAIRN_MAX = 80;
        public const double CAIRN_BASE_AMUSE = 12;
        public const double CAIRN_DEV_MAKE = 24;
        public const double CAIRN_BUILD_STR = 90;
        public const double CAIRN_FILL_K = 0.05;
        public const double CAIRN_GROW = 0.7;
        public const double CAIRN_DIV = 0.35;
        public const double MAT_AMUSE = 8;
        public const double CAIRN_EMIT = 0.3;
        public const double CAIRN_DECAY = 0.9985;
        public const double CAIRN_DIFF = 0.86;
        public const double CAIRN_BORED = 100;
        public const double CAIRN_CURIOUS = 130;
        /// <summary>
        /// Scores a new cairn piece as e·0.7 + (1 − share)·0.35 with e = 1/(1 + 0.05·n), clamped to
        /// [0,1]. An empty cairn gives 1.05, clamped to 1; with 10 pieces, 5 of them this type, it
        /// gives 0.467 + 0.175 = 0.642.
        /// </summary>
        internal static double CairnDevelop(Organism.World w, int mi) {
            double n = w.CairnN;
            var e = 1 / (1 + n * CAIRN_FILL_K);
            var mu = n > 0 ? ((mi >= 0 && mi < w.CairnComp.Length ? w.CairnComp[mi] : 0) / n) : 0;
            var dev = e * CAIRN_GROW + (1 - mu) * CAIRN_DIV;
            return dev < 0 ? 0 : dev > 1 ? 1 : dev;
        }
        /// <summary>
        /// Needs the organism within 0.11 of the nearest buildable. It takes the closest non-held
        /// material within 0.09 of that cairn, scores it before the counts change, counts it and
        /// consumes it.
        /// </summary>
        public static double AbsorbCairn(Organism.Sim sim) {
            if (sim.World != null && sim.World.Dim == 2) return World2DStep.AbsorbCairn2D(sim);
            var w = sim.World;
            if (w == null || w.CairnComp == null) return 0;
            if (w.CairnN >= CAIRN_MAX) return 0;
            var near = Nearest(w, Organism.WorldStep.KIND_BUILDABLE);
            if (near == null) return 0; var cx = w.Objects[near.Idx].X;
            if (Math.Abs(w.X - cx) > CAIRN_PRESENCE) return 0;
            int mi = -1; double mbest = CAIRN_REACH;
            for (var i = 0; i < w.Objects.Count; i += 1) {
                var o = w.Objects[i];
                if (!o.Present || i == w.Held) continue;
                if (!IsMaterial(o.Kind)) continue;
                var d = Math.Abs(o.X - cx);
                if (d < mbest) { mbest = d; mi = i; }
            }
            if (mi < 0) return 0;
            var typ = w.Objects[mi].Kind - KIND_BUILD_STICK;
            var dev = CairnDevelop(w, typ);
            w.CairnN = w.CairnN + 1; if (typ >= 0 && typ < NMAT) w.CairnComp[typ] = w.CairnComp[typ] + 1;
            Consume(w, mi);
            return dev;
        }
        /// <summary>
        /// Buildable objects emit into the cairn field, and the organism's cell value is stored in
        /// CairnNear.
        /// </summary>
        public static void StepCairn(Organism.Sim sim) {
            if (sim.World != null && sim.World.Dim == 2) { World2DStep.StepCairn2D(sim); return; }
            var world = sim.World; if (world == null) return;
            world.EnsureHome();
            for (var i = 0; i < world.Objects.Count; i += 1) { var o = world.Objects[i]; if (!o.Present || o.Kind != KIND_BUILDABLE) continue; EmitAt(world.CairnCa, o.X, CAIRN_EMIT); }
            Propagate(world.CairnCa, CAIRN_DECAY, CAIRN_DIFF);
            sim.CairnNear = C255(world.CairnCa[HomeCell(world.X)]);
        }
        public static int CairnGrad(Organism.Sim sim) { var w = sim != null ? sim.World : null; if (w != null && w.Dim == 2) return World2DStep.GradSide2D(sim, w.CairnCa); return w == null || w.CairnCa == null ? 0 : GradOf(w.CairnCa, w.X); }
        /// <summary>
        /// Same gating as PaintPull, and off once the cairn holds CAIRN_MAX pieces.
        /// </summary>
        public static int BuildPull(Organism.Sim sim) {
            if (sim != null && sim.World != null && sim.World.Dim == 2) return World2DStep.BuildPullSide2D(sim);
            if (sim == null || sim.World == null || sim.World.CairnCa == null) return 0;
            if (sim.World.CairnN >= CAIRN_MAX) return 0;
            var ch = sim.Chem;
            if (ch[21] < CAIRN_BORED && ch[22] < CAIRN_CURIOUS) return 0;
            if (ch[16] >= COMFORT_HUNGRY || ch[17] >= COMFORT_TIRED) return 0;
            var near = Nearest(sim.World, Organism.WorldStep.KIND_BUILDABLE);
            if (near != null && near.Dist < SENSE_RANGE) return 0;
            return CairnGrad(sim);
        }
        public static bool IsTreasure(int kind) { return kind == Organism.WorldStep.KIND_TREASURE_SHELL || kind == Organism.WorldStep.KIND_TREASURE_FEATHER || kind == Organism.WorldStep.KIND_TREASURE_PEBBLE; }
        /// <summary>
        /// Six items with none of this type give e = 1/1.72 ≈ 0.581, so 0.407 + 0.35 ≈ 0.757.
        /// </summary>
        public static double NestDevelop(Organism.World w, int ti) {
            double n = w.NestN;
            var e = 1 / (1 + n * NEST_FILL_K);
            var mu = n > 0 ? ((ti >= 0 && ti < w.NestComp.Length ? w.NestComp[ti] : 0) / n) : 0;
            var dev = e * NEST_GROW + (1 - mu) * NEST_DIV;
            return dev < 0 ? 0 : dev > 1 ? 1 : dev;
        }
        /// <summary>
        /// The nest centre is the middle of the home cell, (Home + 0.5)/16, so home 8 gives
        /// 0.53125. It gathers the closest non-persistent, non-held treasure within NEST_REACH and
        /// reports its kind and score.
        /// </summary>
        public static bool GatherNest(Organism.Sim sim, out int kind, out double dev) {
            if (sim.World != null && sim.World.Dim == 2) return World2DStep.GatherNest2D(sim, out kind, out dev);
            kind = -1; dev = 0;
            var w = sim.World; if (w == null || w.NestComp == null) return false;
            if (w.NestN >= NEST_MAX) return false;
            if (w.Home < 0) return false;
            var ncell = (w.Home + 0.5) / N_HOME;
            if (Math.Abs(w.X - ncell) > NEST_PRESENCE) return false;
            int mi = -1; double mbest = NEST_REACH;
            for (var i = 0; i < w.Objects.Count; i += 1) {
                var o = w.Objects[i];
                if (!o.Present || i == w.Held) continue;
                if (!IsTreasure(o.Kind)) continue;
                if (o.Persist) continue;
                var d = Math.Abs(o.X - ncell);
                if (d < mbest) { mbest = d; mi = i; }
            }
            if (mi < 0) return false;
            kind = w.Objects[mi].Kind;
            var ti = kind - KIND_TREASURE_SHELL;
            dev = NestDevelop(w, ti);
            w.NestN = w.NestN + 1; if (ti >= 0 && ti < NTRE) w.NestComp[ti] = w.NestComp[ti] + 1;
            Consume(w, mi);
            return true;
        }
        /// <summary>
        /// NestNear is the home scent scaled by how full the nest is; six items give half strength.
        /// </summary>
        public static void StepNest(Organism.Sim sim) {
            if (sim.World != null && sim.World.Dim == 2) { World2DStep.StepNest2D(sim); return; }
            var world = sim.World; if (world == null) return;
            world.EnsureHome();
            var pull = world.NestN / NEST_FAM_FULL; if (pull > 1) pull = 1;
            sim.NestNear = C255(HomeScent(sim) * pull);
        }
        /// <summary>
        /// Adds velocity to an object unless it is out of range, held, absent, locked or the push
        /// cooldown is running. Materials are redirected toward the cairn and treasures toward the
        /// nest centre when they lie outside reach. The dir argument is not used in the 2D branch.
        /// </summary>
        public static bool PushObject(Organism.Sim sim, int idx, int dir) {
            if (sim.World != null && sim.World.Dim == 2) return World2DStep.PushObject2D(sim, idx);
            var w = sim.World; if (w == null) return false;
            if (idx < 0 || idx >= w.Objects.Count) return false;
            if (idx == w.Held) return false;
            var o = w.Objects[idx]; if (o == null || !o.Present) return false;
            if (o.Locked) return false;
            // A null LastPushT counts as negative infinity, so the first push always passes the
            // cooldown.
            if (sim.Clocks.Bio - (sim.LastPushT == null ? double.NegativeInfinity : sim.LastPushT.Value) < PUSH_COOL) return false;
            if (IsMaterial(o.Kind)) { var nb = Nearest(w, KIND_BUILDABLE); if (nb != null) { var cx = w.Objects[nb.Idx].X; if (Math.Abs(cx - o.X) > CAIRN_REACH) dir = cx >= o.X ? 1 : -1; } }
            else if (IsTreasure(o.Kind) && w.Home >= 0) { var ncell = (w.Home + 0.5) / N_HOME; if (Math.Abs(ncell - o.X) > NEST_REACH) dir = ncell >= o.X ? 1 : -1; }
            Organism.Norvanor.KindInfo ki = o.Kind >= 0 && o.Kind < Organism.Norvanor.KIND_INFO.Length ? Organism.Norvanor.KIND_INFO[o.Kind] : null;
            var mass = ki != null && ki.Mass > 0 ? ki.Mass : 1;
            var cap = 0.012 / mass;
            // For mass 1, a second push takes 0.008 to 0.016, which is clamped to 0.012; for mass
            // 2 each push adds 0.004, up to 0.006.
            var v = o.Vx + (dir >= 0 ? 1 : -1) * (PUSH_V / mass);
            if (v > cap) v = cap; else if (v < -cap) v = -cap;
            if (v > 0.05) v = 0.05; else if (v < -0.05) v = -0.05;
            o.Vx = v;
            sim.LastPushT = sim.Clocks.Bio;
            sim.Pushes = sim.Pushes + 1;
            if (!sim.DidPush) { sim.DidPush = true; LogLife(sim, "milestone", "the first time it moved something"); }
            return true;
        }
        /// <summary>
        /// Adds an object of a kind. A non-finite x becomes 0.5 and x is clamped to [0.05, 0.95].
        /// The object persists if asked or if its kind does, and a fresh one gets SETTLE_TICKS.
        /// Returns false for 2D worlds, dead organisms, bad kinds or a full list.
        /// </summary>
        public static bool Place(Organism.Sim sim, int kind, double x, bool persist, bool fresh) {
            if (sim != null && sim.World != null && sim.World.Dim == 2) return false;
            if (sim == null || !sim.Alive || sim.World == null) return false;
            if (kind < 0 || kind >= KIND_COUNT) return false;
            var w = sim.World;
            if (!Organism.Js.IsFinite(x)) x = 0.5;
            if (x < 0.05) x = 0.05; else if (x > 0.95) x = 0.95;
            var info = Organism.Norvanor.KIND_INFO[kind];
            var persist2 = persist || info.Persist;
            var fresh2 = fresh ? Organism.WorldStep.SETTLE_TICKS : 0;
            // Layout slots are never reused; a later slot is free only when absent with Ttl < 0,
            // which Consume sets for non-respawning objects.
            for (var i = Organism.Norvanor.LAYOUT.Length; i < w.Objects.Count; i += 1) {
                var slot = w.Objects[i];
                if (slot.Present || slot.Ttl >= 0) continue;
                slot.Kind = kind; slot.X = x; slot.Present = true; slot.Ttl = 0; slot.Vx = 0; slot.Wind = 0; slot.Persist = persist2; slot.Fresh = fresh2; slot.Locked = false;
                slot.Id = w.NextId = w.NextId + 1;
                if (!sim.DidPlace) { sim.DidPlace = true; if (sim.LifeLog != null) sim.LifeLog.Add(new LifeLogEntry { T = sim.Clocks.Bio, Kind = null, Note = "something new appeared" }); }
                return true;
            }
            if (w.Objects.Count >= Organism.WorldStep.MAX_OBJECTS) return false;
            w.Objects.Add(new Organism.WorldObject { Kind = kind, X = x, Present = true, Ttl = 0, Vx = 0, Wind = 0, Persist = persist2, Fresh = fresh2, Locked = false, Id = w.NextId = w.NextId + 1 });
            if (!sim.DidPlace) { sim.DidPlace = true; if (sim.LifeLog != null) sim.LifeLog.Add(new Organism.LifeLogEntry { T = sim.Clocks.Bio, Kind = null, Note = "something new appeared" }); }
            return true;
        }
        /// <summary>
        /// Active while a hand position and time exist and no more than HAND_TTL ticks have passed
        /// since HandT.
        /// </summary>
        public static bool HandActive(Organism.Sim sim) { if (sim != null && sim.World != null && sim.World.Dim == 2) return World2DStep.HandActive2D(sim); return sim != null && sim.HandX != null && sim.HandT != null && sim.Clocks.Bio - sim.HandT <= Organism.WorldStep.HAND_TTL; }
        /// <summary>
        /// Moves toward the hand when Chem[19] is below 90 and Chem[20] at least 30, and stops
        /// within 0.07 of it.
        /// </summary>
        public static int HandPull(Organism.Sim sim) {
            if (sim != null && sim.World != null && sim.World.Dim == 2) return World2DStep.HandPullSide2D(sim);
            if (!HandActive(sim) || sim.World == null) return 0;
            var ch = sim.Chem; if (ch[19] >= HAND_SHY) return 0; if (ch[20] < HAND_WANT) return 0;
            var d = sim.HandX.Value - sim.World.X;
            if (d < HAND_AT && d > -(HAND_AT)) return 0;
            return d >= 0 ? 1 : -1;
        }
        /// <summary>
        /// Updates hand nearness, smoothed speed and loom. It fires a startle when the hand is
        /// close and fast, and a greeting when the organism first meets it.
        /// </summary>
        public static void StepHand(Organism.Sim sim) {
            if (sim.World != null && sim.World.Dim == 2) { World2DStep.StepHand2D(sim); return; }
            var w = sim.World; if (w == null) return;
            var t = sim.Clocks.Bio;
            var active = HandActive(sim);
            double near = 0, speedT = 0;
            if (active) { var ad = sim.HandX.Value - w.X; if (ad < 0) ad = -ad; near = C255(255 * (1 - Math.Min(1, ad / HAND_SENSE))); if (sim.HandPrev != null) { var df = sim.HandX.Value - sim.HandPrev.Value; if (df < 0) df = -df; speedT = Math.Min(255, df * HAND_V_SCALE); } }
            sim.HandV = sim.HandV + (speedT - sim.HandV) * HAND_V_EWMA;
            // Clearing HandPrev while inactive keeps the first tick after a hand reappears from
            // counting as a jump.
            sim.HandPrev = active ? (double?)sim.HandX : null;
            sim.HandNear = near;
            sim.HandFast = C255(sim.HandV);
            sim.HandLoom = C255(near * sim.HandFast / 255);
            // Nearness of at least 90 means within about 0.32 (0.5·(1 − 90/255)); both conditions
            // must hold and 30 ticks must have passed since the last startle.
            if (active && near >= HAND_SHY && speedT >= STARTLE_V) {
                if (t - (sim.LastStartleT == null ? double.NegativeInfinity : sim.LastStartleT.Value) >= STARTLE_COOLDOWN) {
                    BiochemStep.FireStim(sim, STIM_STARTLE, near);
                    sim.LastStartleT = t; sim.Startles = sim.Startles + 1;
                    if (!sim.DidStartle) { sim.DidStartle = true; if (sim.LifeLog != null && sim.LifeLog.Count < 512) sim.LifeLog.Add(new LifeLogEntry { T = t, Kind = "milestone", Note = "first time the hand made it jump" }); }
                }
            }
            // With no hand the distance is MaxValue, so the meeting test fails.
            var dHand = active ? sim.HandX.Value - w.X : double.MaxValue; if (dHand < 0) dHand = -dHand;
            var inMeet = active && dHand < HAND_AT && sim.Chem[19] < HAND_SHY;
            // HandIn makes the greeting an edge trigger. The greeting also needs 120 ticks since
            // the last one and raises SocialContact by HOME_MIN (20), capped at 255.
            if (inMeet && !sim.HandIn) {
                if (t - (sim.LastGreetT == null ? double.NegativeInfinity : sim.LastGreetT.Value) >= GREET_COOLDOWN) {
                    BiochemStep.FireStim(sim, STIM_GREET, 255);
                    sim.LastGreetT = t; sim.HandVisits = sim.HandVisits + 1;
                    sim.SocialContact = Math.Min(255, sim.SocialContact + HOME_MIN);
                    if (!sim.DidGreet) { sim.DidGreet = true; if (sim.LifeLog != null && sim.LifeLog.Count < 512) sim.LifeLog.Add(new LifeLogEntry { T = t, Kind = "milestone", Note = "came to the keeper for company" }); }
                }
            }
            sim.HandIn = inMeet;
        }
        /// <summary>
        /// Creates the mark list if missing and resets MarkFam to eight zeros whenever its length
        /// is not N_MARK.
        /// </summary>
        public static void EnsureMarks(World w) { if (w.Marks == null) w.Marks = new List<Organism.WorldMark>(); if (w.MarkFam == null || w.MarkFam.Length != N_MARK) w.MarkFam = new float[N_MARK]; }
        public sealed class MarkHit { public int Idx; public double X; public double Dist; public double Interest; }
        /// <summary>
        /// Picks the mark with the highest interest (1 − familiarity), ignoring any below 0.25;
        /// within 1e-6 of equal interest, the nearer mark wins.
        /// </summary>
        public static MarkHit MarkTarget(Organism.Sim sim) {
            if (sim.World != null && sim.World.Dim == 2) return World2DStep.MarkTarget2D(sim);
            var w = sim.World; if (w == null || w.Marks == null || w.Marks.Count == 0) return null;
            EnsureMarks(w);
            int best = -1; double bi = 0, bd = 0;
            for (var i = 0; i < w.Marks.Count; i += 1) {
                var interest = 1 - w.MarkFam[i];
                var d = Math.Abs(w.Marks[i].X - w.X);
                if (interest < MARK_MIN_INTEREST) continue;
                if (best < 0 || interest > bi + 1e-6 || (interest > bi - 1e-6 && d < bd)) { best = i; bi = interest; bd = d; }
            }
            if (best < 0) return null;
            return new MarkHit { Idx = best, X = w.Marks[best].X, Dist = bd, Interest = bi };
        }
        /// <summary>
        /// Heads for that mark when Chem[22] ≥ 60, Chem[17] &lt; 120 and Chem[19] &lt; 90, stopping
        /// within 0.07 of it.
        /// </summary>
        public static int MarkPull(Organism.Sim sim) {
            if (sim != null && sim.World != null && sim.World.Dim == 2) return World2DStep.MarkPullSide2D(sim);
            if (sim == null || sim.World == null) return 0;
            var ch = sim.Chem; if (ch[22] < MARK_CURIOUS) return 0; if (ch[17] >= MARK_TIRED) return 0; if (ch[19] >= MARK_SHY) return 0;
            var m = MarkTarget(sim); if (m == null) return 0;
            var d = m.X - sim.World.X;
            if (d < MARK_AT && d > -(MARK_AT)) return 0;
            return d >= 0 ? 1 : -1;
        }
        /// <summary>
        /// Decays every mark's familiarity and finds the first mark within MARK_AT. Arriving at a
        /// different mark fires a visit stimulus of 255·interest and raises familiarity, if 60
        /// ticks have passed since the last visit.
        /// </summary>
        public static void StepMarks(Organism.Sim sim) {
            if (sim.World != null && sim.World.Dim == 2) { World2DStep.StepMarks2D(sim); return; }
            var w = sim.World; if (w == null || w.Marks == null || w.Marks.Count == 0) return;
            EnsureMarks(w);
            int at = -1; var t = sim.Clocks.Bio;
            for (var i = 0; i < w.Marks.Count; i += 1) {
                w.MarkFam[i] = (float)(w.MarkFam[i] * MARK_FAM_DECAY);
                if (at < 0) { var d = w.Marks[i].X - w.X; if (d < 0) d = -d; if (d < MARK_AT) at = i; }
            }
            if (at >= 0 && at != sim.MarkIn) {
                if (t - (sim.LastVisitT == null ? double.NegativeInfinity : sim.LastVisitT.Value) >= MARK_VISIT_COOLDOWN) {
                    var interest = 1 - w.MarkFam[at];
                    BiochemStep.FireStim(sim, STIM_VISIT, C255(255 * interest));
                    w.MarkFam[at] = (float)(w.MarkFam[at] + MARK_FAM_GAIN * interest);
                    sim.LastVisitT = t; sim.MarkVisits = sim.MarkVisits + 1;
                    if (!sim.DidVisit) { sim.DidVisit = true; if (sim.LifeLog != null && sim.LifeLog.Count < 512) sim.LifeLog.Add(new LifeLogEntry { T = t, Kind = "milestone", Note = "went exploring on purpose" }); }
                }
            }
            // MarkIn is updated even when the cooldown blocked the visit, so a mark reached during
            // the cooldown is not credited while the organism stays there.
            sim.MarkIn = at;
        }
        /// <summary>
        /// Runs the per-tick world update. Wind decays, moving objects slide and bounce, fresh
        /// counts and respawn timers count down, and then each field and tracker is stepped in the
        /// order below.
        /// </summary>
        public static void StepWorld(Organism.Sim sim) {
            if (sim.World != null && sim.World.Dim == 2) { World2DStep.StepWorld2D(sim); return; }
            var w = sim.World; if (w == null) return;
            for (var i = 0; i < w.Objects.Count; i += 1) {
                var o = w.Objects[i];
                // Wind below 0.5 is snapped to 0 so it does not decay forever.
                if (o.Wind != 0) { o.Wind = o.Wind * WIND_RECOVER; if (o.Wind < 0.5) o.Wind = 0; }
                if (o.Vx == 0) continue;
                // An absent or held object loses its velocity instead of moving.
                if (!o.Present || i == w.Held) { o.Vx = 0; continue; }
                o.X = o.X + o.Vx;
                if (o.X <= XWALL_LO) { o.X = XWALL_LO; o.Vx = -o.Vx * WALL_ELAS; }
                else if (o.X >= XWALL_HI) { o.X = XWALL_HI; o.Vx = -o.Vx * WALL_ELAS; }
                else o.Vx = o.Vx * FRIC;
                // Speeds below VMIN become exactly 0, so the object is skipped by the early
                // continue from the next tick on.
                if (o.Vx < VMIN && o.Vx > -(VMIN)) o.Vx = 0;
            }
            for (var i = 0; i < w.Objects.Count; i += 1) {
                var o = w.Objects[i];
                // Present objects only count down Fresh. Absent ones with Ttl ≥ 0 count down to
                // respawn, and Ttl −1 marks an absent slot that never comes back.
                if (o.Present) { if (o.Fresh > 0) o.Fresh -= 1; continue; }
                if (o.Ttl < 0) continue;
                o.Ttl -= 1;
                // The spawn stream is copied out, advanced by ref and written back so the world
                // keeps its advanced state; the object reappears at 0.1 + 0.8·r with its kind
                // unchanged.
                if (o.Ttl <= 0) { var spawn = w.Spawn; var r = Rng.StreamNext(ref spawn); w.Spawn = spawn; o.X = 0.1 + r * 0.8; o.Present = true; }
            }
            StepHome(sim);
            StepSmell(sim);
            StepComfort(sim);
            StepCanvas(sim);
            StepCairn(sim);
            StepNest(sim);
            StepHand(sim);
            StepMarks(sim);
        }
        /// <summary>
        /// One hue per Chem index 16..23, chosen in PaintStroke and compared on the 256-step
        /// circle.
        /// </summary>
        private static readonly int[] PAINT_HUE = new[] { 22, 165, 248, 198, 150, 96, 128, 40 };
    }
}

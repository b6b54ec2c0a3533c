using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Body
{
    /// <summary>
    /// The parts the selection can choose from. Each has several shapes and picks
    /// one of them the way it picks an overall shape, so the horns are sometimes
    /// curved and sometimes straight. There are only a few choices, not one for
    /// every value.
    /// </summary>
    [Serializable]
    public sealed class BuddyTune
    {
        [Serializable] public sealed class Body { public float w = 0.7f, h = 1.375f, depth = 0.58f; }
        [Serializable] public sealed class Head { public float z = 0.325f, w = 1.02f, h = 0.98f, depth = 0.8f; }
        [Serializable] public sealed class Eye { public float size = 0.405f, spread = 1.9f, y = -0.165f, z = -0.24f; }
        [Serializable] public sealed class Mouth { public float y = -0.21f, z = -0.2f; }
        [Serializable] public sealed class Arm { public float z = 0f, y = 0f, outX = 0.3f, segW = 1f, paw = 1.9f, side = 1.95f, shoulderX = 0.8f, len = 1f, swing = 1.4f; }
        [Serializable] public sealed class Leg { public float segW = 1f, foot = 2f, len = 1f, outX = 0.2f, stride = 0.8f; }
        [Serializable] public sealed class Ear { public float x = 0f, y = 0f, scale = 1f, z = 0.45f; }
        [Serializable] public sealed class Tail { public float size = 1.5f, depth = 2f; }
        [Serializable] public sealed class Coat { public float sceneLight = 0f; public int shells = 20; public float taper = 0.75f, alpha = 1.8f, rimFade = 0.65f; public float softEdge = 0.15f, outerFade = 0.25f, core = 0.85f; public float faceMask = 0.95f, faceLo = 0.45f, faceHi = 0.8f; public float floorDamp = 0.85f, floorLo = 0.25f, floorHi = 0.75f; public float skirtLo = 0.18f, skirtHi = 0.85f, droopGain = 0.9f, tipGain = 1f; public float markScale = 3.5f, markSize = 0.11f, markMix = 0.8f; public float stitchDark = 0.45f; public float scanGlow = 0.045f; public float wireGlow = 0.55f; public float lightBase = 0.8f, lightGain = 0.2f; }

        public Body body = new Body();
        public Head head = new Head();
        public Eye eye = new Eye();
        public Mouth mouth = new Mouth();
        public Arm arm = new Arm();
        public Leg leg = new Leg();
        public Walk walk = new Walk();
        public Ear ear = new Ear();
        public Tail tail = new Tail();
        public Heart heart = new Heart();
        public Fur fur = new Fur();
        public Coat coat = new Coat();
        public Shade shade = new Shade();
        public Shapes shapes = new Shapes();
        public Arches arch = new Arches();

        [Serializable] public sealed class Heart { public float size = 0.72f, y = 0.02f, proud = 1.05f; }
        [Serializable] public sealed class Fur { public float skirt = 0f, lenK = 1.2f, density = 1.2f; }
        [Serializable] public sealed class Walk { public bool v2 = true; public float plant = 1f, knee = 1f, roll = 1f, character = 1f; public bool fall = true; public float fallFeel = 1f; public bool headFlop = true; public float flop = 1f; public bool headLead = true; }

        /// <summary>
        /// The colour ramp and the glow the rigs draw. These are what give each
        /// colour its own look, so they have to be tunable for every colour, not
        /// just the heart's.
        /// </summary>
        [Serializable]
        public sealed class Shade
        {
            public float heartHue = 0f;
            public float rampLo = 96f, rampMid = 176f, rampHi = 255f;
            public float step1 = 1f / 3f, step2 = 2f / 3f;
            public float emissive = 1f;
            public float glowHorn = 1f, glowCrest = 1f, glowWing = 1f, glowAntenna = 1f;
            /// <summary>How strong the day light and the day's look are through a colour's own material. 1 is what the app gave every colour.</summary>
            public float keyDay = 1f, rimDay = 1f, ambDay = 1f;
            public float keyNight = 1f, rimNight = 1f, ambNight = 1f;
            public float heartGlow = 1f;
            public float eyeShine = 1f;
        }
        [Serializable] public sealed class HornT { public int count = 0; public float lean = 0f, len = 1f, width = 1f, curl = 1f, spread = 1f, height = 1f; }
        [Serializable] public sealed class EarT { public float tilt = 0f, w = 1f, h = 1f, size = 1f; }
        [Serializable] public sealed class PupilT { public float w = 1f, h = 1f; }

        /// <summary>
        /// What each shape is made of. Every piece is written for the default, so
        /// the defaults are 1 and the shape you see is the one the app draws.
        /// </summary>
        [Serializable]
        public sealed class Shapes
        {
            public HornT hornCurved = new HornT(), hornStraight = new HornT(), hornSpiral = new HornT();
            public EarT earPointy = new EarT(), earWide = new EarT(), earBunny = new EarT(), earRound = new EarT();
            public float loneEye = 1f, thirdEye = 1f, spreadMin = 1f, spreadMax = 1f;
            public PupilT pupilRound = new PupilT(), pupilSlit = new PupilT(), pupilWide = new PupilT();

            /// <summary>
            /// Type 2 picks the straight horn and 1 the curved one; 0 and every other value,
            /// negative ones too, fall to the spiral, so an unknown type still gets a shape.
            /// </summary>
            public HornT Horn(int type) { return type == 2 ? hornStraight : (type == 1 ? hornCurved : hornSpiral); }
            /// <summary>
            /// Ears map 0 pointy, 1 wide and 2 bunny; any other value, 3 or -1 alike, gets the
            /// round ear.
            /// </summary>
            public EarT EarOf(int type) { return type == 2 ? earBunny : (type == 1 ? earWide : (type == 0 ? earPointy : earRound)); }
            /// <summary>
            /// Type 1 is the slit and 2 the wide pupil; 0 and anything out of range draw the round
            /// one.
            /// </summary>
            public PupilT PupilOf(int type) { return type == 2 ? pupilWide : (type == 1 ? pupilSlit : pupilRound); }
        }

        /// <summary>
        /// What each body shape changes. The default is 1 in all of them, so the
        /// shape you see is the one the app draws.
        /// </summary>
        [Serializable]
        public sealed class ArchD
        {
            public float bodyW = 1f, bodyH = 1f;
            public float headW = 1f, headH = 1f;
            public float fur = 1f, furDens = 1f;
            public float ear = 1f, arm = 1f;
            public float leg = 1f, paw = 1f, foot = 1f;
            public float tail = 1f;
        }

        [Serializable]
        public sealed class Arches
        {
            /// <summary>These run in the same order as the engine's Archetype enum.</summary>
            public static readonly string[] NAMES = { "gremlin", "giant", "blob", "puff", "cyclops", "owl", "dragon", "bear", "scuttler", "moth" };
            public ArchD gremlin = new ArchD(), giant = new ArchD(), blob = new ArchD(), puff = new ArchD();
            public ArchD cyclops = new ArchD(), owl = new ArchD(), dragon = new ArchD(), bear = new ArchD();
            public ArchD scuttler = new ArchD(), moth = new ArchD();

            /// <summary>
            /// The cases must follow NAMES index for index. Any index past 8, and any negative one,
            /// returns moth, so an out-of-range archetype never throws.
            /// </summary>
            public ArchD Of(int archetype)
            {
                switch (archetype)
                {
                    case 0: return gremlin; case 1: return giant; case 2: return blob; case 3: return puff;
                    case 4: return cyclops; case 5: return owl; case 6: return dragon; case 7: return bear;
                    case 8: return scuttler; default: return moth;
                }
            }

            /// <summary>
            /// Scales how far a body shape's factor departs from 1. With g 1.4 and archAmt 0.5 it
            /// gives 1 + 0.4 * 0.5 = 1.2. A factor of exactly 1 returns 1 whatever archAmt is, so
            /// an untouched shape never moves.
            /// </summary>
            public static double K(float g, double archAmt)
            {
                return g == 1f ? 1.0 : 1.0 + (g - 1.0) * archAmt;
            }
        }

        /// <summary>
        /// A deep copy through a JSON round trip, so nested parts and arrays are never shared with
        /// the source. Only what JsonUtility serialises survives the trip.
        /// </summary>
        public BuddyTune Clone()
        {
            return JsonUtility.FromJson<BuddyTune>(JsonUtility.ToJson(this));
        }

        /// <summary>
        /// A tune built on the factory defaults, with only the fields below changed. Each call
        /// returns a new instance that callers may edit.
        /// </summary>
        public static BuddyTune Frozen()
        {
            var f = new BuddyTune();
            f.body.w = 1.02f; f.body.h = 1.06f;
            f.head.z = 0.1f;
            f.eye.size = 0.44f; f.eye.spread = 1.02f; f.eye.y = 0f; f.eye.z = 0f;
            f.mouth.y = 0f; f.mouth.z = 0f;
            f.arm.side = 1.5f; f.arm.swing = 0.45f;
            f.leg.outX = 0f; f.leg.stride = 0.7f;
            f.tail.size = 1f; f.tail.depth = 1f;
            f.fur.lenK = 1f; f.fur.skirt = 0.75f; f.fur.density = 1f;
            return f;
        }
    }

    /// <summary>
    /// The looking and the feeling: eye aim, gaze easing, blinks, idle, expressions.
    /// Every field was a literal in the app (Life.kt, BuddyScreen.kt, Expression.kt).
    /// </summary>
    [Serializable]
    public sealed class BuddyAnim
    {
        [Serializable] public sealed class Glance { public float period = 2.6f, ampX = 0.85f, ampY = 0.35f, saccade = 3.5f, strength = 0.5f; }
        [Serializable] public sealed class Gaze { public float ease = 4f, pointerWins = 0.25f, decay = 0.4f; }
        [Serializable] public sealed class Blink { public float close = 0.14f, min = 2.4f, rand = 3.6f; }
        [Serializable] public sealed class Idle { public float sway = 1f, tilt = 1f, bob = 1f, breath = 1f, flick = 1f, flickEvery = 1f, saccade = 1f, sleepMotion = 1f, cadence = 1f; }

        [Serializable]
        public sealed class Expr
        {
            public const int VERBS = 40;
            public const int IDLES = 17;
            public float amount = 1f;
            /// <summary>
            /// Each array starts with one weight of 1 per slot. Sanitize refits a loaded array to
            /// exactly this length.
            /// </summary>
            public float[] gain = Ones(VERBS);
            public float[] idleW = Ones(IDLES);
            public float brow = 1f, mouth = 1f;

            public static float[] Ones(int n) { var a = new float[n]; for (int i = 0; i < n; i++) a[i] = 1f; return a; }

            /// <summary>
            /// An index outside the array, or a null array, reads as a neutral 1 rather than
            /// throwing.
            /// </summary>
            public float Gain(int verb) { return gain != null && verb >= 0 && verb < gain.Length ? gain[verb] : 1f; }
            public float IdleW(int slot) { return idleW != null && slot >= 0 && slot < idleW.Length ? idleW[slot] : 1f; }
        }

        [Serializable]
        public sealed class Face
        {
            public bool on = true;
            public float amount = 1f, mouth = 1f, eyes = 1f, brows = 1f;
            public float blush = 1f, tears = 1f, sweat = 1f, body = 1f;
            public float bigMouth = 1f, touches = 1f;
        }

        public Glance glance = new Glance();
        public Gaze gaze = new Gaze();
        public Blink blink = new Blink();
        public Idle idle = new Idle();
        public Expr expr = new Expr();
        public Face face = new Face();

        public BuddyAnim Clone()
        {
            return JsonUtility.FromJson<BuddyAnim>(JsonUtility.ToJson(this));
        }
    }

    /// <summary>The effects around the buddy: the glow and the shadow.</summary>
    [Serializable]
    public sealed class BuddyFx
    {
        [Serializable]
        public sealed class Motes
        {
            public bool on = false;
            /// <summary>0 heart colour, 1 white, 2 warm.</summary>
            public int colour = 0;
            public int count = 14;
            public float size = 1f, rise = 1f, drift = 1f, life = 1f, bright = 1f, spread = 1f;
            public bool card = true, vale = true, arena = true;
            /// <summary>How many of the nearest buddies the Vale mote budget covers. 0 off, 1 just yours, 3 default, 4 every buddy the floor loads.</summary>
            public int valeNearest = 3;
        }
        public bool polish = true;
        public float bloomThreshold = 0.96f;
        public float bloomIntensity = 0.45f;
        /// <summary>How wide each glow blur reaches in the headless renderer's buffers. 1 reproduces today's subject bloom.</summary>
        public float bloomRadius = 1f;
        public float shadowOpacity = 0.42f;
        public float shadowSize = 1f;
        public Motes motes = new Motes();

        public BuddyFx Clone()
        {
            return JsonUtility.FromJson<BuddyFx>(JsonUtility.ToJson(this));
        }
    }

    /// <summary>
    /// The whole tune as one saved creation. <c>form</c> drives the body a
    /// buddy is built with and never changes once that buddy is born; a
    /// buddy born without one is exactly the colony and every colony
    /// snapshot that predates this.
    /// </summary>
    [Serializable]
    public sealed class BuddyTuneFile
    {
        public const string Kind = "buddy-tune";
        public string kind = "buddy-tune";
        public int v = 4;
        public string name = "";
        public BuddyTune form = new BuddyTune();
        public BuddyAnim anim = new BuddyAnim();
        public BuddyFx fx = new BuddyFx();

        /// <summary>
        /// The newest body tune under Library/Lab, decoded over a copy of
        /// the factory tune, or an empty file. An empty file applies nothing.
        /// </summary>
        public static BuddyTuneFile LoadBaked()
        {
            string how;
            string json = PresetStore.Text(Kind, out how);
            if (json == null)
            {
                return new BuddyTuneFile();
            }
            try
            {
                var file = FromJson(json, new BuddyTune(), new BuddyAnim());
                // An unnamed preset takes the label PresetStore returns in how.
                if (file.name.Length == 0)
                {
                    file.name = how;
                }
                return file;
            }
            catch (Exception e)
            {
                PresetStore.Fail(Kind, how, "unreadable: " + e.Message);
                return new BuddyTuneFile();
            }
        }

        public string ToJson()
        {
            return JsonUtility.ToJson(this, true);
        }

        /// <summary>
        /// One tune decoded over the shipped defaults, two shapes accepted.
        /// An envelope carries <c>form</c>; a bare tune is today's Lab save
        /// and lands in form whole. Everything decoded here only changes a
        /// buddy born after it ran.
        /// </summary>
        public static BuddyTuneFile FromJson(string json, BuddyTune formBase, BuddyAnim animBase)
        {
            var file = new BuddyTuneFile
            {
                form = formBase.Clone(),
                anim = animBase.Clone(),
                fx = new BuddyFx(),
            };
            // The reader parses only to tell the envelope from a bare tune; JsonUtility does the
            // writing. Anything that is not a JSON object throws here, and LoadBaked catches it.
            var root = MiniJsonReader.Parse(json) as Dictionary<string, object>;
            if (root == null)
            {
                throw new Exception("tune json is not an object");
            }
            // A form key means an envelope, and the whole file is overwritten from it. The version
            // is then pinned to 4 whatever the file said.
            if (root.ContainsKey("form"))
            {
                JsonUtility.FromJsonOverwrite(json, file);
                file.v = 4;
            }
            else
            {
                // A bare tune fills only form; anim and fx keep the base and default values.
                JsonUtility.FromJsonOverwrite(json, file.form);
            }
            file.kind = Kind;
            file.Sanitize();
            return file;
        }

        /// <summary>
        /// Puts a file into a state every reader can trust: no null parts, each number in its
        /// control's range, fixed array lengths, a clean name. Running it twice changes nothing
        /// more.
        /// </summary>
        public void Sanitize()
        {
            if (form == null) { form = new BuddyTune(); }
            if (anim == null) { anim = new BuddyAnim(); }
            if (fx == null) { fx = new BuddyFx(); }
            var forms = new BuddyTune();
            var anims = new BuddyAnim();
            var fxs = new BuddyFx();
            // Every number the bench shows is clamped to that control's own
            // range, so the panel and the file cannot disagree.
            foreach (var group in BuddyLabSchema.GROUPS)
            {
                // A group's root says which part it edits: 0 form, 1 anim, anything else fx. The
                // matching untouched default gives the fallback value.
                object tune = group.root == 0 ? (object)form : group.root == 1 ? (object)anim : (object)fx;
                object def = group.root == 0 ? (object)forms : group.root == 1 ? (object)anims : (object)fxs;
                foreach (var c in group.c)
                {
                    if (c.kind != BuddyLabSchema.CtlKind.Float)
                    {
                        continue;
                    }
                    float v;
                    if (!BuddyLabSchema.TryGet(tune, c.p, out v))
                    {
                        // A path that this object cannot resolve is skipped and its value left as
                        // loaded.
                        continue;
                    }
                    float ov;
                    BuddyLabSchema.TryGet(def, c.p, out ov);
                    // NaN and infinity cannot be clamped, so they fall back to the factory
                    // default. Anything else is clamped; 5 against a range of 0 to 2 becomes 2.
                    float clamped = float.IsNaN(v) || float.IsInfinity(v) ? ov : Mathf.Clamp(v, c.min, c.max);
                    // Only values that changed are written back, which keeps unchanged fields
                    // untouched.
                    if (clamped != v)
                    {
                        BuddyLabSchema.TrySet(tune, c.p, clamped);
                    }
                }
            }
            if (form.coat == null) { form.coat = new BuddyTune.Coat(); }
            // The shell count is an int, so it is clamped here, to 8 through 24. A loaded 30
            // becomes 24.
            form.coat.shells = Mathf.Clamp(form.coat.shells, 8, 24);
            if (form.shapes == null) { form.shapes = new BuddyTune.Shapes(); }
            var sh = form.shapes;
            if (sh.hornCurved == null) { sh.hornCurved = new BuddyTune.HornT(); }
            if (sh.hornStraight == null) { sh.hornStraight = new BuddyTune.HornT(); }
            if (sh.hornSpiral == null) { sh.hornSpiral = new BuddyTune.HornT(); }
            // Each horn shape allows 0 to 2 horns, whatever the file held.
            sh.hornCurved.count = Mathf.Clamp(sh.hornCurved.count, 0, 2);
            sh.hornStraight.count = Mathf.Clamp(sh.hornStraight.count, 0, 2);
            sh.hornSpiral.count = Mathf.Clamp(sh.hornSpiral.count, 0, 2);
            if (anim.expr == null) { anim.expr = new BuddyAnim.Expr(); }
            if (anim.face == null) { anim.face = new BuddyAnim.Face(); }
            // Fit rebuilds the array at exactly VERBS or IDLES slots. Extra slots are dropped, and
            // missing ones are padded with 1.
            anim.expr.gain = Fit(anim.expr.gain, BuddyAnim.Expr.VERBS, 0f, 2.5f);
            anim.expr.idleW = Fit(anim.expr.idleW, BuddyAnim.Expr.IDLES, 0f, 4f);
            if (fx.motes == null) { fx.motes = new BuddyFx.Motes(); }
            fx.motes.count = Mathf.Clamp(fx.motes.count, 4, 40);
            fx.motes.colour = Mathf.Clamp(fx.motes.colour, 0, 2);
            fx.motes.valeNearest = Mathf.Clamp(fx.motes.valeNearest, 0, 8);
            name = CleanName(name);
            kind = Kind;
        }

        /// <summary>
        /// Out-of-range slots and non-finite values become 1. The rest are clamped, so 3 with hi
        /// 2.5 becomes 2.5.
        /// </summary>
        static float[] Fit(float[] a, int n, float lo, float hi)
        {
            var o = new float[n];
            for (int i = 0; i < n; i++)
            {
                float x = a != null && i < a.Length ? a[i] : 1f;
                o[i] = float.IsNaN(x) || float.IsInfinity(x) ? 1f : Mathf.Clamp(x, lo, hi);
            }
            return o;
        }

        /// <summary>
        /// Keeps lowercase letters, digits and hyphens, turns spaces and underscores into hyphens,
        /// and drops everything else. The result is at most 48 characters. "My Pet_2!" becomes
        /// "my-pet-2".
        /// </summary>
        public static string CleanName(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            var b = new System.Text.StringBuilder();
            string t = s.ToLowerInvariant();
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-') { b.Append(ch); }
                else if (ch == ' ' || ch == '_') { b.Append('-'); }
                if (b.Length >= 48) { break; }
            }
            return b.ToString();
        }
    }
}

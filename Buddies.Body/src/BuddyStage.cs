using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;

namespace Buddies.Body
{
    /// BuddyStage -- N creatures side by side, one floor.
    ///   cx_i = (i - (n-1)/2) * 3.2
    /// A creature's tree can arrive with its seed or not: then the seed's own
    /// traits are computed from it.
    public sealed class BuddyStage : IDisposable
    {
        public const float SPACING = 3.2f;
        public const float HT = 2.2f;

        public sealed class Creature
        {
            public string Seed;
            public TraitTree T;
            public BuddyFigure Fig;
            public double Cx;                 // world x
            public int BlinkSeed;
            public double lookX = System.Double.NaN, lookY;
            public double gzX, gzY, gzK;
            public double nextBlink = System.Double.NaN;
            public double eye = 1.0;
            public Rig LastRig;
            public Transform Shadow;
            public BuddyMotes Motes;
            public Dictionary<string, double> VerbCh;   // the pose channels this creature's verb set drives
            public double XEyes;       // 0..1 how shut the eyes are
            public Buddies.Body.Kit.FaceState Face;     // the live face state
            public Buddies.Body.Kit.ActFrame Act;       // the actor's frame this tick (null off-stage)
            public Transform ActRoot;   // the actor's translation root (null when not acting)
            public Transform ActBase;   // the spacing-column slot the root offsets around
            public ArmMemo Arms;        // per-creature bake memory
            public Buddies.Body.Kit.StageActor Actor;   // the actor driving this creature; null off-stage
            public Buddies.Body.Kit.VoiceActor Voice;   // the creature's voice -- null off-stage
            // the materiality word + register this actor's voice reads, read ONCE
            public string VoiceMat;
            public string VoiceReg;
            public bool VoiceRead;
            public BuddyDetail Detail;  // its body (null = the seed's own)
        }

        public readonly List<Creature> Creatures = new List<Creature>();
        public bool Night;
        public BuddyTune Tune = new BuddyTune();
        public BuddyAnim Anim = new BuddyAnim();
        public BuddyFx Fx = new BuddyFx();

        public double T0;                     // only TIME: every creature reads it
        public bool IdleLife = true;          // the deterministic idle life; off = still idle
        public double LifeF = 0.5;            // the warmth the pose and voice read, 0..1
        public string Pose = "idle";          // one option set for all
        public string Status = "";
        public Transform Parent;
        public PartsKit Kit;
        public bool Immediate;                // an editor bake: DestroyImmediate, no Object.Destroy
        public bool LifeMotion;               // idle-only richness: spine micro sway, flicks
        public string MotesBucket;       // the bucket every creature draws
        public bool MotesPreview;        // attach particles outside play
        public BuddyFigure.PreviewTypes Preview = BuddyFigure.PreviewTypes.None;  // forwarded to every figure the stage builds
        public bool Acting;
        public bool Actors;
        public bool VoiceAsleep;

        public Vector3 CamTarget = new Vector3(0f, -1f, 0f);
        public float CamRadius = 6f;
        public float CamTheta;
        public float CamPhi = 1.5707964f;

        /// Marionette seam: called each frame after the deterministic writer, for
        /// callers that drive extra state.
        public Action<Creature, BuddyState> Override;

        Mesh _shadowMesh;
        Material _shadowMat;
        bool _floorTwoSided;
        /// Sets whether the floor and contact shadows render both sides.  The flag
        /// is kept so shadows built later take the side the floor already is.
        public void FloorSides(bool twoSided)
        {
            _floorTwoSided = twoSided;
            BuddyLook.FrontSide(_groundMat, twoSided);
            BuddyLook.FrontSide(_shadowMat, twoSided);
        }

        GameObject _ground;                    // the floor disc
        Material _groundMat;
        Mesh _groundMesh;

        public BuddyStage(PartsKit kit, Transform parent)
        {
            Kit = kit; Parent = parent;
        }

        public void Build(IList<string> seeds) => Build(seeds, null, null);

        // a living buddy's own tree and body travel with it instead of the seed's computed one
        public void Build(IList<string> seeds, IList<BuddyLife> lives)
        {
            // One slot per seed; a missing or null life leaves the slot null, so that creature
            // falls back to the seed's computed tree and default body.
            var trees = new TraitTree[seeds.Count == 0 ? 0 : seeds.Count];
            var dets = new BuddyDetail[seeds.Count == 0 ? 0 : seeds.Count];
            for (int i = 0; i < trees.Length; i++)
                if (lives != null && i < lives.Count && lives[i] != null) { trees[i] = lives[i].Tree; dets[i] = lives[i].Detail; }
            Build(seeds, trees, dets);
        }

        // a creature's body can arrive as a BuddyDetail or as its tree directly; callers
        // that pass neither get the seed's own body
        public void Build(IList<string> seeds, IList<TraitTree> trees, IList<BuddyDetail> details)
        {
            Clear();
            int n = seeds.Count;
            for (int i = 0; i < n; i++)
            {
                string seed = (seeds[i] ?? "").Trim();
                // A blank or whitespace-only seed makes no creature, but its index still counts in
                // n, so the remaining creatures keep their columns and the gap stays empty.
                if (seed.Length == 0) continue;
                TraitTree t = trees != null && i < trees.Count ? trees[i] : null;
                // Columns are centred on x=0: with n=3 and SPACING 3.2, cx is -3.2, 0 and 3.2.
                // BlinkSeed steps by 7 per index so neighbours do not blink in step.
                var c = new Creature { Seed = seed, T = t ?? TraitsFor.Compute(seed), Cx = (i - (n - 1) / 2.0) * SPACING, BlinkSeed = i * 7 };
                c.Detail = details != null && i < details.Count ? details[i] : null;
                c.Fig = new BuddyFigure(Kit, Tune);
                c.Fig.Detail = c.Detail;
                c.Fig.Preview = Preview;

                // an acting creature gets its own child frame: a slot at its column
                // and a root inside it the actor can move
                if (Actors || Acting)
                {
                    c.ActBase = new GameObject("actbase-" + i).transform;
                    // The slot sits at -Cx, the same sign the contact shadow uses, so the figure
                    // built under ActRoot lines up with its own shadow.
                    c.ActBase.SetParent(Parent, false); c.ActBase.localPosition = new Vector3((float)-c.Cx, 0, 0);
                    c.ActRoot = new GameObject("act-" + i).transform;
                    c.ActRoot.SetParent(c.ActBase, false);
                    c.Fig.Build(c.T, c.ActRoot);
                }
                else c.Fig.Build(c.T, Parent);
                if (Actors)
                {
                    // A face config that is switched off stops both the actor and its voice; with
                    // no Anim or no face config at all the actor is still made, with its default
                    // gains.
                    if (Anim == null || Anim.face == null || Anim.face.on)
                    {
                        c.Actor = new Buddies.Body.Kit.StageActor(seed, c.T.tempo);
                        var fc = Anim != null ? Anim.face : null;
                        if (fc != null)
                        {
                            c.Actor.Gains = new Buddies.Body.Kit.FaceGains { Amount = fc.amount, Mouth = fc.mouth, Eyes = fc.eyes, Brows = fc.brows,
                                Blush = fc.blush, Tears = fc.tears, Sweat = fc.sweat, Body = fc.body, BigMouth = fc.bigMouth };
                            c.Actor.Touches = fc.touches;
                        }
                        c.Voice = MakeVoice(c);
                    }
                }
                Creatures.Add(c);

                // The shadow mesh and material are made once and shared by every creature; Clear
                // keeps them, and only Dispose destroys them.
                if (_shadowMesh == null)
                {
                    _shadowMesh = ThreeGeo.Circle(40);
                    _shadowMat = new Material(BuddyLook.Shader("SoftShadow"));
                    // Queue 2999 draws the shadow just before the floor at 3000.
                    _shadowMat.renderQueue = 2999;   // under the creature and the floor (3000)
                    // Takes the side setting FloorSides last applied, so shadows built after the
                    // call still match the floor.
                    BuddyLook.FrontSide(_shadowMat, _floorTwoSided);
                }
                var sh = new GameObject("contact-shadow");
                sh.transform.SetParent(Parent, false);
                sh.AddComponent<MeshFilter>().sharedMesh = _shadowMesh;
                sh.AddComponent<MeshRenderer>().sharedMaterial = _shadowMat;
                sh.transform.localRotation = Quaternion.AngleAxis(-90, Vector3.right);
                c.Shadow = sh.transform;

                var motes = Fx != null ? Fx.motes : null;
                if (motes != null && motes.on && (motes.card || MotesPreview))
                {
                    // A particle failure is logged and leaves that creature without motes instead
                    // of stopping the rest of the build.
                    try { c.Motes = BuddyMotes.Attach(c.Fig, MotesBucket ?? BuddyMotes.BucketOf(seed), motes, MotesTarget.BuddyView); }
                    catch (Exception ex) { Debug.LogError("[MOTES] " + seed + ": " + ex.Message); c.Motes = null; }
                }
            }
            // The floor is sized from n, which includes skipped blank seeds, so it covers every
            // column.
            BuildGround(n);
            // A zero step poses every creature once so the first frame is already placed before
            // any time has passed.
            Step(0);
        }

        /// drops every creature's voice and makes it anew
        public void RebuildVoices()
        {
            // Each old voice is disposed before its replacement is made, so a creature never holds
            // two voices.
            for (int i = 0; i < Creatures.Count; i++)
            {
                var c = Creatures[i];
                if (c.Voice != null) { c.Voice.Dispose(); c.Voice = null; }
                c.Voice = MakeVoice(c);
            }
        }

        // a voice only for an acting creature in play; its material and register are read once from the seed's entity
        Buddies.Body.Kit.VoiceActor MakeVoice(Creature c)
        {
            // A creature without an actor, or any creature outside play mode, gets no voice.
            if (c.Actor == null || !Application.isPlaying) return null;
            try
            {
                if (!VoiceBus.Ensure()) return null;
                // The entity read happens at most once per creature: VoiceRead is set before the
                // read, so a failed read is not retried and the voice keeps null material and
                // register.
                if (!c.VoiceRead)
                {
                    c.VoiceRead = true;
                    try
                    {
                        var ent = Entity.GenerateComplexEntity(c.Seed);
                        c.VoiceMat = ent.Materiality;
                        c.VoiceReg = ent.Voice != null ? ent.Voice.Register : null;
                    }
                    catch (Exception readEx) { Debug.LogError("[VOICE] " + c.Seed + ": no war read (" + readEx.Message + ") -- the default material"); }
                }
                // LifeF is the stage value here, not the body's own LifeF that the pose reads.
                return VoiceBus.MakeActor(Buddies.Body.Kit.VoiceIdentity.Of(c.Seed, c.T.stature, c.T.girth, c.T.tempo, c.VoiceMat, c.VoiceReg, LifeF, VoiceBus.Tune));
            }
            catch (Exception ex)
            {
                Debug.LogError("[VOICE] " + c.Seed + ": " + ex.Message);
                return null;
            }
        }

        // the floor disc below the creatures (y=-0.02), made anew on every Build
        void BuildGround(int n)
        {
            _groundMesh = ThreeGeo.Circle(40);
            _groundMat = new Material(BuddyLook.Shader("BasicAlpha"));
            // The alpha is the hex colour's alpha lowered by 0.4, so the floor is partly
            // see-through.
            _groundMat.SetVector("_Color", ThreeGeo.V4(ThreeGeo.Hex(Night ? 0x101a26 : 0x16202c)) + new Vector4(0, 0, 0, -0.4f));
            _groundMat.renderQueue = 3000; BuddyLook.FrontSide(_groundMat, _floorTwoSided);
            _ground = new GameObject("ground");
            _ground.transform.SetParent(Parent, false);
            _ground.AddComponent<MeshFilter>().sharedMesh = _groundMesh;
            _ground.AddComponent<MeshRenderer>().sharedMaterial = _groundMat;
            _ground.transform.localPosition = new Vector3(0, -0.02f, 0);
            _ground.transform.localRotation = Quaternion.AngleAxis(-90, Vector3.right);
            // At least one spacing wide, so an empty stage still gets a disc of scale 3.2; with 4
            // seeds it is 12.8.
            float scale = SPACING * Math.Max(1, n);
            _ground.transform.localScale = new Vector3(scale, scale, scale);
        }

        public static Color Background(bool night)
            => night ? new Color32(7, 13, 24, 255) : new Color32(10, 20, 34, 255);

        // stepping: one deterministic writer per creature, same options for all
        public void Step(double dt)
        {
            T0 += dt;
            var idle = Anim != null ? Anim.idle : null;
            if (idle == null) idle = IdleDefault;
            for (int _ci = 0; _ci < Creatures.Count; _ci++)
            {
                var c = Creatures[_ci];
                var P = new PoseState { cx = 0, floorY = 0, Ht = HT, walkP = 0, moving = false, yaw = 0,
                    lifeF = c.Detail != null ? c.Detail.LifeF : LifeF, act = 0, sleep = Night, alive = true, t = T0 + _ci * 0.6, face = 1, moodHue = 190 };
                // The state's dt is fixed at 0.02 whatever the real step, so the idle easing
                // advances at the same rate each frame however long the frame was.
                var S = new BuddyState { dt = 0.02, t = P.t, eyeOpen = Night ? 0.05 : 1.0, arousal = 0.18, sleep = Night };
                switch (Pose)
                {
                    // The walk phase stays in [0,1); adding the index shifts each creature's
                    // phase.
                    case "walk": P.act = 1; P.moving = true; P.walkP = (T0 * 2 * idle.cadence + _ci) % 1; break;
                    case "wave": P.act = 6; S.arousal = 0.4; break;
                    case "sleep": P.sleep = true; S.eyeOpen = 0.05; break;
                    case "eat": P.act = 3; S.arousal = 0.35; break;
                }
                // Copies the pose choices into the state after the switch so both carry the same
                // act, walk and sleep values.
                S.act = P.act; S.moving = P.moving; S.walkP = P.walkP; S.sleep = P.sleep;
                // the creature's own verb set drives its channels
                if (c.VerbCh != null && c.VerbCh.Count > 0) P.verbCh = c.VerbCh;
                P.pose = Rig2D.PoseOf(P);

                if (LifeMotion)
                {
                    if (Pose == "idle" || Pose == "sleep")
                        AliveMotion(P.pose, P.t, P.sleep ? 0.28 * idle.sleepMotion : 1.0, idle);
                }
                // Runs after the pose switch so only an awake idle creature glances and blinks; it
                // overwrites eyeOpen and the gaze.
                if (IdleLife && Pose == "idle" && !P.sleep) DriveIdle(c, S);
                // a shut creature stays shut on top of the idle life
                if (c.XEyes > 0.05)
                    S.eyeOpen = Math.Min(S.eyeOpen, Math.Min(1, 1.0 - 0.85 * Math.Min(1, c.XEyes)));

                // Runs last among the state writers so the caller's changes win over the idle life
                // and the shut-eye clamp.
                if (Override != null) Override(c, S);

                if (c.Actor != null)
                {
                    var vf = Anim != null ? Anim.face : null;
                    // The gains are copied every frame so edits to the face config show on running
                    // actors without a rebuild.
                    if (vf != null) { c.Actor.Gains = new Buddies.Body.Kit.FaceGains { Amount = vf.amount, Mouth = vf.mouth, Eyes = vf.eyes, Brows = vf.brows,
                        Blush = vf.blush, Tears = vf.tears, Sweat = vf.sweat, Body = vf.body, BigMouth = vf.bigMouth }; c.Actor.Touches = vf.touches; }
                    c.Actor.Tick((float)dt, T0);
                    c.Face = c.Actor.Mix.Out;   // what the actor wrote this frame
                    c.Act  = c.Actor.Frame;
                    if (c.Voice != null)
                        c.Voice.Tick(T0, c.Actor.Player, VoiceAsleep ? VoiceDormant : VoiceNear, null, 0f, null, 0f);
                }

                // The arm memo is begun and the actor's pose added before the rig is made from P,
                // so the rig sees the acted pose.
                if (c.Act != null) { ActHost.BeginFrame(c.Fig, ref c.Arms); ActHost.AddPose(P.pose, c.Act, 1); }
                Rig rig = Rig2D.RigOf(c.T, P);
                c.LastRig = rig;
                c.Fig.Face = c.Face;
                if (c.Act != null) ActHost.Overlays(c.Fig, c.Act, 1, 1, rig.rH, HT, ref c.Arms);
                if (c.Detail != null) c.Fig.SetBody(c.Detail);
                c.Fig.Pose(rig, S);

                // the body's size factor scales the whole figure about its feet
                float k = c.Detail != null ? c.Detail.SizeK : 1f;
                // The fast path is taken only when the body is full size and the root was never
                // scaled; once scaled it keeps taking the scaling path, so a return to 1 also
                // resets the scale.
                if (k == 1f && c.Fig.Root.localScale.x == 1f)
                    c.Fig.Root.localPosition = new Vector3((float)((c.ActRoot != null ? 0.0 : c.Cx) - rig.cxb), (float)(-rig.floorY), 0);
                else
                {
                    c.Fig.Root.localScale = new Vector3(k, k, k);
                    // Offsets are multiplied by k so the feet stay on the floor at the column:
                    // with k 0.5 and floorY 0.4 the root drops 0.2.
                    c.Fig.Root.localPosition = new Vector3((float)((c.ActRoot != null ? 0.0 : c.Cx) - k * rig.cxb), (float)(-k * rig.floorY), 0);
                }
                // the actor's translation moves the root; with no frame it goes back to the slot
                if (c.ActRoot != null)
                {
                    if (c.Act != null) ActHost.Root(c.ActRoot, c.Act, 1, HT, (float)P.t);
                    else ActHost.Root(c.ActRoot, _noAct, 1, HT, 0);
                }

                if (c.Shadow != null)
                {
                    c.Shadow.gameObject.SetActive(Fx.polish);
                    // The footprint follows body width and size factor; the y scale of 0.62
                    // flattens the disc into an ellipse.
                    float sz = (float)(rig.bodyW * 2.2 * Fx.shadowSize) * k;
                    c.Shadow.localPosition = new Vector3((float)-c.Cx, 0.004f, (float)(-rig.bodyW * 0.12));
                    c.Shadow.localScale = new Vector3(sz, sz * 0.62f, 1);
                    // The shadow material is shared, so setting opacity here sets it for every
                    // creature.
                    _shadowMat.SetFloat("_Opacity", Fx.shadowOpacity);
                }

                if (c.Motes != null) c.Motes.Tick((float)T0);
            }
        }

        // idle life: seeded glances eased into the gaze, and blinks at seeded intervals
        void DriveIdle(Creature c, BuddyState S)
        {
            var A = Anim;
            double now = S.t;
            // The period is held to at least 0.1 s to avoid dividing by zero; every time slot
            // gives a fixed seeded glance target, the same on every run.
            double slot = Math.Floor(now / Math.Max(0.1, (double)A.glance.period));
            double tx = Math.Sin(slot * 12.9898) * A.glance.ampX;
            double ty = Math.Sin(slot * 7.233 + 2.1) * A.glance.ampY;
            // The first call jumps straight to the target instead of easing in from zero.
            if (double.IsNaN(c.lookX)) { c.lookX = tx; c.lookY = ty; }
            c.lookX += (tx - c.lookX) * Math.Min(1, S.dt * A.glance.saccade);
            c.lookY += (ty - c.lookY) * Math.Min(1, S.dt * A.glance.saccade);
            double gx = c.lookX, gy = c.lookY, gk = A.glance.strength;
            // NaN nextBlink marks the first call: the gaze is seeded at the look point and the
            // first blink comes 1.5 s later.
            if (double.IsNaN(c.nextBlink)) { c.gzX = gx; c.gzY = gy; c.gzK = gk; c.nextBlink = now + 1.5; }
            c.gzX += (gx - c.gzX) * Math.Min(1, S.dt * A.gaze.ease);
            c.gzY += (gy - c.gzY) * Math.Min(1, S.dt * A.gaze.ease);
            c.gzK += (gk - c.gzK) * Math.Min(1, S.dt * A.gaze.ease);
            S.gazeX = c.gzX; S.gazeY = c.gzY; S.gazeK = c.gzK;
            if (LifeMotion)
            {
                var I = A.idle ?? IdleDefault;
                S.gazeX = SaccadeX(c.gzX, now, I.saccade);
                S.gazeY = SaccadeY(c.gzY, now, I.saccade);
            }
            double since = now - c.nextBlink;
            double open = 1;
            if (since >= 0 && since < A.blink.close)
                open = 1 - Math.Sin(since / A.blink.close * Math.PI);
            else if (since >= A.blink.close)
                c.nextBlink = now + A.blink.min + (Math.Sin(Math.Round(now * 10 + c.BlinkSeed) * 45.13) * 0.5 + 0.5) * A.blink.rand;
            S.eyeOpen = open;
            c.eye = open;
        }

        static readonly BuddyAnim.Idle IdleDefault = new BuddyAnim.Idle();
        /// the empty frame an acting creature with no frame this tick goes back to its slot with
        static readonly Buddies.Body.Kit.ActFrame _noAct = new Buddies.Body.Kit.ActFrame();
        static readonly Buddies.Body.Kit.VoiceView VoiceNear = Buddies.Body.Kit.VoiceView.Near;
        // the near view, asleep
        static readonly Buddies.Body.Kit.VoiceView VoiceDormant = Dormant();
        static Buddies.Body.Kit.VoiceView Dormant()
        {
            // Assumes VoiceView is a value type, so this changes a copy and leaves Near awake.
            var v = Buddies.Body.Kit.VoiceView.Near;
            v.Asleep = true;
            return v;
        }

        // slow sway, bob, breath and seeded ear flicks added onto the pose
        public static void AliveMotion(Buddies.Core.Traits.Pose P, double now, double sw, BuddyAnim.Idle I)
        {
            double sway = (Math.Sin(now * 0.53) + 0.5 * Math.Sin(now * 0.29 + 1.7)) * 0.5;
            double bob = 0.5 + 0.5 * Math.Sin(now * 0.71 + 0.6);
            double boundary = 2.3 * I.flickEvery;
            double el = Math.Floor(now / boundary);
            double earFlick = 0;
            // The flick chance is seeded by the boundary index, so the same moments flick on every
            // run.
            if (Math.Sin(el * 51.7) * 0.5 + 0.5 > 0.72)                 // flickP, ~28% of boundaries
            {
                double within = now - el * boundary;
                if (within >= 0 && within < 0.5)
                    earFlick = Math.Sin(within / 0.5 * Math.PI) * 0.5 * I.flick;
            }
            P.lean     += sway * 0.045 * I.sway * sw;
            P.headTilt += Math.Sin(now * 0.37 + 2.2) * 0.02 * I.tilt * sw;
            P.headDrop += bob * 0.016 * I.bob * sw;
            // Ear perk is capped at 1.
            P.earPerk   = Math.Min(1, P.earPerk + earFlick * sw);
            P.chestUp  += (0.5 + 0.5 * Math.Sin(now * 0.9)) * 0.012 * I.breath * sw;
        }

        // two phase-offset sines, no RNG
        public static double SaccadeX(double gz, double now, float gain)
            => gz + Math.Sin(now * 8.1) * 0.017 * gain + Math.Sin(now * 13.7 + 1.1) * 0.011 * gain;
        public static double SaccadeY(double gz, double now, float gain)
            => gz + Math.Sin(now * 6.3 + 0.5) * 0.011 * gain;

        // orbit camera around the target
        public void PlaceCamera(Camera cam)
        {
            var p = CamTarget
                  + new Vector3(CamRadius * Mathf.Sin(CamPhi) * Mathf.Sin(CamTheta),
                                -CamRadius * Mathf.Cos(CamPhi),
                                CamRadius * Mathf.Sin(CamPhi) * Mathf.Cos(CamTheta));
            // The stage sits under Parent with the camera placed at the negated offset; CamPhi of
            // pi/2 puts the camera level with the target.
            cam.transform.position = Parent.TransformPoint(-p);
            cam.transform.LookAt(Parent.TransformPoint(-CamTarget), Parent.up);
            cam.fieldOfView = 40; cam.nearClipPlane = 0.05f; cam.farClipPlane = 400;
        }

        /// centers the camera on the union of the renderer bounds of the figures
        public void FrameAll()
        {
            bool any = false; Bounds b = default;
            foreach (var c in Creatures)
                foreach (var r in c.Fig.Space.GetComponentsInChildren<Renderer>())
                    // framing is the body's box, the particles stay out
                    if (r.enabled && !BuddyMotes.IsMotes(r)) { if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }
            // With nothing visible the camera keeps its last target and radius.
            if (!any) return;
            CamTarget = -Parent.InverseTransformPoint(b.center);
            var s = b.size;
            // The larger side times 1.3, plus 1.5: a 4 by 2 box gives a radius of 6.7.
            CamRadius = Mathf.Max(s.x, s.y) * 1.3f + 1.5f;
        }

        public void Clear()
        {
            foreach (var c in Creatures)
            {
                if (c.Voice != null) { c.Voice.Dispose(); c.Voice = null; }
                if (c.Motes != null)
                { if (Immediate) c.Motes.DisposeImmediate(); else c.Motes.Dispose(); c.Motes = null; }
                if (Immediate) c.Fig.DisposeImmediate(); else c.Fig.Dispose();
                // Immediate covers editor bakes, where Object.Destroy is not allowed.
                if (c.Shadow != null) { if (Immediate) UnityEngine.Object.DestroyImmediate(c.Shadow.gameObject); else UnityEngine.Object.Destroy(c.Shadow.gameObject); }
                if (c.ActBase != null) { if (Immediate) UnityEngine.Object.DestroyImmediate(c.ActBase.gameObject); else UnityEngine.Object.Destroy(c.ActBase.gameObject); }
            }
            Creatures.Clear();
            if (_ground != null) { if (Immediate) UnityEngine.Object.DestroyImmediate(_ground); else UnityEngine.Object.Destroy(_ground); }
            if (_groundMat != null) { if (Immediate) UnityEngine.Object.DestroyImmediate(_groundMat); else UnityEngine.Object.Destroy(_groundMat); }
            if (_groundMesh != null) { if (Immediate) UnityEngine.Object.DestroyImmediate(_groundMesh); else UnityEngine.Object.Destroy(_groundMesh); }
            // Cleared so a second Clear or Dispose does not destroy the same objects twice.
            _ground = null; _groundMat = null; _groundMesh = null;
        }

        public void Dispose()
        {
            Clear();
            if (_shadowMat != null) { if (Immediate) UnityEngine.Object.DestroyImmediate(_shadowMat); else UnityEngine.Object.Destroy(_shadowMat); }
            if (_shadowMesh != null) { if (Immediate) UnityEngine.Object.DestroyImmediate(_shadowMesh); else UnityEngine.Object.Destroy(_shadowMesh); }
            _shadowMat = null; _shadowMesh = null;
        }
    }
}

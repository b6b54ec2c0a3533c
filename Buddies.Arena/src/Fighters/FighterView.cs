using System;
using UnityEngine;
using Buddies.Arena.Kit;
using Buddies.Body;
using Buddies.Body.Kit;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using Buddies.Habitat.Live;

namespace Buddies.Arena.Fighters
{
    /// <summary>
    /// One fighter's body on the stage: the buddy's figure (009's BuddyFigure) under an anchor at
    /// its home and a motion root the choreography moves, its base posture and the clip it is
    /// playing (ChoreoLib), its face and reactions (FightActor), and the knocks, hit stops,
    /// flashes and status tints the director lays on it. The effects read its points
    /// (FeetWorld, ChestWorld, HeadWorld, HandWorld...) every frame.
    /// </summary>
    public sealed class FighterView : IDisposable
    {
        /// <summary>The body's standing height before growth, the unit the stage and camera use.</summary>
        public const float HT = 2.4f;

        public readonly int Side;
        public readonly string Family;
        public readonly TraitTree T;
        public readonly BuddyFigure Fig;
        /// <summary>The face and reaction lanes; null when the tune turns the face off.</summary>
        public readonly FightActor Actor;
        /// <summary>At Home, turned to FacingYaw.</summary>
        public readonly Transform Anchor;
        /// <summary>The body's root (its feet), moved and turned by the choreography.</summary>
        public readonly Transform Motion;
        /// <summary>The relationship creature a form pick summons, or null.</summary>
        public readonly FormSummon SummonView;
        public readonly string SeedKey;
        public readonly string Material;

        public Vector3 Home;
        /// <summary>Facing, in radians, with the body's front as its local back.</summary>
        public float FacingYaw;
        /// <summary>How far a strike carries to reach the rival.</summary>
        public float Reach = 3f;
        public Camera Cam;
        public Func<Vector3, float> Ground;
        public FighterView Opponent;

        /// <summary>0 gone .. 1 fully here.</summary>
        public float Appear = 1f;
        /// <summary>Off: the body is not drawn, but it still moves and its points still read (a hidden twin).</summary>
        public bool Visible = true;
        public bool LookAtCamera;
        public bool Phased, Frozen, Stunned, Shocked, Poisoned, Burning, Jammed;
        /// <summary>The fall is a rigid topple (the v2 look) rather than a slump.</summary>
        public bool RigidFall;
        /// <summary>Which side a dodge steps to: -1 or 1.</summary>
        public float Dodge = 1f;

        public string Base { get { return _clips.Base; } }
        public string ClipName { get { return _clips.ClipName; } }
        /// <summary>The playing clip's progress 0..1 (0 when none plays).</summary>
        public float ClipP { get { return _clips.ClipP; } }
        public bool HasSummon { get { return SummonView != null; } }
        public bool FaceOn { get { return Actor != null; } }
        /// <summary>The body's size factor (its detail's size), 1 for the seed's own.</summary>
        public float Growth { get; private set; }
        public float StandHeight { get { return HT * Growth; } }
        public float HalfWidth { get; private set; }
        public float Radius { get { return HalfWidth; } }
        /// <summary>The head's height above home, smoothed.</summary>
        public float HeadAvgH { get; private set; }
        /// <summary>Down on the floor: the KO base once its fall has landed.</summary>
        public bool Lying { get { return _clips.Lying; } }

        public Color EyeColor
        {
            get { return Fig.EyeGlowColor; }
            set { Fig.EyeGlowColor = value; _eyeK = 1f; }
        }

        readonly float _life;
        readonly Transform _act;
        readonly ChoreoFrame _frame = new ChoreoFrame();
        readonly BuddyDetail _detail;
        ArmMemo _arms;
        Rig _rig;

        readonly FightClips _clips;

        float _stop, _shake, _shakeT;
        Vector3 _knock, _knockV;
        float _lift, _liftV;
        Color _flashC; float _flashA, _flashT, _flashDur;
        Color _tintC; float _tintA;
        float _eyeK;
        float _t;

        public FighterView(int side, string formFactor, TraitTree tree, float life, PartsKit kit, BuddyTuneFile tune,
            Transform world, int seed, string material, string seedKey, string personality, FighterLook look)
        {
            Side = side;
            Family = string.IsNullOrEmpty(formFactor) ? "Bipedal" : formFactor;
            SeedKey = seedKey ?? "";
            T = tree ?? TraitsFor.Compute(SeedKey);
            Material = material;
            _life = life;
            _detail = look != null ? look.Detail : null;
            Growth = _detail != null && _detail.SizeK > 0f ? _detail.SizeK : 1f;
            HalfWidth = 0.55f * Growth;
            HeadAvgH = HT * 0.8f * Growth;
            _clips = new FightClips(Family, seed);

            Anchor = new GameObject("fighter-" + side).transform;
            Anchor.SetParent(world, false);
            Motion = new GameObject("fighter-motion-" + side).transform;
            Motion.SetParent(Anchor, false);
            _act = new GameObject("fighter-act-" + side).transform;
            _act.SetParent(Motion, false);

            Fig = new BuddyFigure(kit, tune != null && tune.form != null ? tune.form : new BuddyTune());
            Fig.Detail = _detail;
            Fig.Build(T, _act);

            var face = tune != null && tune.anim != null ? tune.anim.face : null;
            if (face == null || face.on)
            {
                Actor = new FightActor(SeedKey, T.tempo, personality);
                if (face != null)
                {
                    Actor.Gains = new FaceGains { Amount = face.amount, Mouth = face.mouth, Eyes = face.eyes, Brows = face.brows,
                        Blush = face.blush, Tears = face.tears, Sweat = face.sweat, Body = face.body, BigMouth = face.bigMouth };
                    Actor.TouchRate = face.touches;
                }
            }
            if (look != null && look.Form >= 0 && kit != null)
                SummonView = new FormSummon(Fig, kit, look.Form, SeedKey, T.hue, T.irisHue);
            SetBase(ChoreoLib.Stance);
        }

        // ---- the body's points ------------------------------------------------

        public Vector3 FeetWorld { get { return Motion.position; } }
        public Vector3 CenterWorld { get { return Motion.position + Motion.up * (StandHeight * 0.5f); } }
        public Vector3 ChestWorld { get { return Motion.position + Motion.up * (StandHeight * 0.45f); } }
        public Vector3 HeadWorld
        {
            get
            {
                if (_rig != null && Fig.Root != null) return Fig.Root.TransformPoint(Fig.HeadPos);
                return Motion.position + Motion.up * (StandHeight * 0.8f);
            }
        }

        /// <summary>The horizontal direction the body faces (its anchor's back).</summary>
        public Vector3 Forward
        {
            get
            {
                Vector3 v = Anchor.rotation * Vector3.back;
                v.y = 0f;
                return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.back;
            }
        }

        /// <summary>A hand: the near (casting) one or the far one.</summary>
        public Vector3 HandWorld(bool near = true)
        {
            int i = near ? 0 : 1;
            if (_rig != null && Fig.Root != null) return Fig.Root.TransformPoint(Fig.HandPos[i]);
            Vector3 side = Vector3.Cross(Vector3.up, Forward) * (near ? -1f : 1f);
            return ChestWorld + Forward * HalfWidth + side * HalfWidth * 0.8f;
        }

        // ---- clips --------------------------------------------------------------

        /// <summary>The base posture the body returns to between clips (FightClips.SetBase).</summary>
        public void SetBase(string clip) { _clips.SetBase(clip); }

        /// <summary>Plays a clip once over the base; its length in seconds comes back through dur.</summary>
        public Choreo Play(string clip, out float dur, float speed = 1f) { return _clips.Play(clip, out dur, speed); }

        /// <summary>Seconds until the playing clip reaches a named event, or -1.</summary>
        public float Until(string ev) { return _clips.Until(ev); }

        public void Stop()
        {
            _clips.Stop();
            _stop = 0f;
            _knock = _knockV = Vector3.zero;
            _lift = _liftV = 0f;
        }

        /// <summary>A fallen body gets up (the recover clip) and stands.</summary>
        public void ComeTo()
        {
            if (Base != ChoreoLib.Ko && Base != ChoreoLib.Lose) return;
            float d;
            Play(ChoreoLib.Recover, out d, 1f);
            SetBase(ChoreoLib.Stance);
            Cue(FightCue.Recover);
        }

        public void Cue(FightCue c, int arg = 0)
        {
            if (Actor != null) Actor.Cue(c, arg);
        }

        // ---- what lands on the body ---------------------------------------------

        /// <summary>Pushed away from the rival by amount, lifted by lift; both spring back.</summary>
        public void Knock(float amount, float lift)
        {
            Vector3 away = Opponent != null ? Home - Opponent.Home : -Forward;
            away.y = 0f;
            away = away.sqrMagnitude > 1e-6f ? away.normalized : -Forward;
            _knockV += away * amount * 6f;
            _liftV += lift * 6f;
        }

        /// <summary>The body freezes for seconds, shaking; a recoil also jolts it back.</summary>
        public void HitStop(float seconds, bool recoil, float shake)
        {
            _stop = Mathf.Max(_stop, seconds);
            _shake = Mathf.Max(_shake, shake);
            _shakeT = Mathf.Max(seconds, 0.12f);
            if (recoil) Knock(0.05f, 0f);
        }

        /// <summary>A flash over the body that fades out over seconds.</summary>
        public void Flash(Color c, float amount, float seconds = 0.12f)
        {
            _flashC = c;
            _flashA = Mathf.Max(0f, amount);
            _flashDur = Mathf.Max(0.01f, seconds);
            _flashT = _flashDur;
        }

        /// <summary>A steady tint while a condition runs (0 clears it).</summary>
        public void Tint(Color c, float amount)
        {
            _tintC = c;
            _tintA = Mathf.Max(0f, amount);
        }

        /// <summary>The relationship creature, timed to peak at peakIn and be gone at goneIn.</summary>
        public void SummonTimed(bool guard, float strength, FighterView other, float peakIn, float goneIn, SummonMove move)
        {
            if (SummonView == null) return;
            Vector3 dir = other != null ? other.ChestWorld - ChestWorld : Forward;
            SummonView.SummonTimed(guard ? SummonKind.Defence : SummonKind.Offence, strength, dir, peakIn, goneIn, move, -1);
        }

        /// <summary>How long before its peak the creature has to be called.</summary>
        public float SummonLead(bool guard, float strength)
        {
            return SummonView == null ? 0f : SummonView.NaturalPeakIn(guard ? SummonKind.Defence : SummonKind.Offence, strength);
        }

        // ---- the frame -----------------------------------------------------------

        /// <summary>Advances the body by the arena's dt (real time for the shake) and poses it.</summary>
        public void Update(float dt, float real)
        {
            if (!(dt >= 0f)) dt = 0f;
            _t += dt;
            float adt = dt;
            if (_stop > 0f) { _stop -= real; adt = 0f; }

            // the clips
            _clips.Advance(adt, _t, _frame);

            // knocks spring back
            _knockV += (-_knock * 60f - _knockV * 14f) * dt;
            _knock += _knockV * dt;
            _liftV += (-_lift * 60f - _liftV * 14f) * dt;
            _lift += _liftV * dt;
            if (_lift < 0f) { _lift = 0f; _liftV = Mathf.Max(0f, _liftV); }

            Place(real);
            Face(dt);
            Pose();
            Tints(real);
            if (SummonView != null && _rig != null)
            {
                Vector3 eye = Cam != null ? Fig.Root.InverseTransformPoint(Cam.transform.position) : Vector3.back * 10f;
                float camDist = Cam != null ? Vector3.Distance(Cam.transform.position, CenterWorld) : 10f;
                SummonView.Tick(dt, _t, _rig, eye, Growth, camDist);
            }
        }

        /// <summary>The anchor at home on the ground; the motion root by the choreography, the knock and the shake.</summary>
        void Place(float real)
        {
            Vector3 h = Home;
            if (Ground != null) h.y = Ground(h);
            Anchor.position = h;
            float yaw = FacingYaw * Mathf.Rad2Deg;
            if (LookAtCamera && Cam != null)
            {
                Vector3 to = Cam.transform.position - h;
                to.y = 0f;
                if (to.sqrMagnitude > 1e-6f)
                    yaw = Mathf.LerpAngle(yaw, Mathf.Atan2(-to.x, -to.z) * Mathf.Rad2Deg, 0.6f);
            }
            Anchor.rotation = Quaternion.Euler(0f, yaw, 0f);

            // Fwd carries toward the rival (a strike reaches it at 1), Up and Side are in body
            // heights, a dodge steps to its own side.
            Vector3 toRival = Opponent != null ? Opponent.Home - Home : Forward;
            toRival.y = 0f;
            toRival = toRival.sqrMagnitude > 1e-6f ? toRival.normalized : Forward;
            Vector3 lat = Vector3.Cross(Vector3.up, toRival);
            float side = _frame[Ch.Side] * (ClipName == "dodge" ? Dodge : 1f);
            Vector3 local = Anchor.InverseTransformDirection(toRival * (_frame[Ch.Fwd] * Reach) + lat * (side * StandHeight)
                + _knock) + Vector3.up * ((_frame[Ch.Up] + FamilyStyle.Hover(Family)) * StandHeight + _lift);
            if (_shakeT > 0f)
            {
                _shakeT -= real;
                float s = _shake * Mathf.Clamp01(_shakeT / 0.12f);
                local += new Vector3(Mathf.Sin(_t * 91f), Mathf.Sin(_t * 73f + 1.3f), 0f) * s;
            }
            float tremor = _frame[Ch.Tremor] + (Frozen || Stunned ? 0.01f : 0f);
            if (tremor > 0f) local += new Vector3(Mathf.Sin(_t * 57f), 0f, Mathf.Cos(_t * 61f)) * tremor;
            Motion.localPosition = local;

            float pitch = _frame[Ch.Pitch], roll = _frame[Ch.Roll];
            if (Base == ChoreoLib.Ko && !RigidFall) pitch *= 0.6f;
            float spin = Actor != null ? Actor.SpinYaw : 0f;
            Motion.localRotation = Quaternion.Euler(-pitch, _frame[Ch.Yaw] + spin, roll);
            float sx = 1f + _frame[Ch.Sx], sy = 1f + _frame[Ch.Sy], sf = 1f + _frame[Ch.Sf];
            float ap = Mathf.Clamp01(Appear);
            Motion.localScale = new Vector3(Mathf.Max(0.2f, sx) * ap, Mathf.Max(0.2f, sy) * ap, Mathf.Max(0.2f, sf) * ap);
            if (Fig.Space != null) Fig.Space.gameObject.SetActive(Visible && ap > 0.01f);
        }

        /// <summary>The face: the clip's coarse read handed to the reaction lanes.</summary>
        void Face(float dt)
        {
            if (Actor == null) return;
            var r = new FightRead
            {
                Clip = FightActor.KindOf(ClipName),
                ClipP = ClipP,
                ClipSerial = _clips.Serial,
                Base = FightActor.BaseOf(Base),
                KoP = Base == ChoreoLib.Ko ? (ClipName == ChoreoLib.Ko ? ClipP : 1f) : -1f,
                Hp = float.NaN,
                Defeated = Base == ChoreoLib.Lose,
                Idle = ClipName == null && Base == ChoreoLib.Stance,
                Burn = Burning, Freeze = Frozen, Poison = Poisoned, Stun = Stunned, Shock = Shocked, Jam = Jammed, Phase = Phased,
                Mouth = _frame[Ch.Mouth], Squint = _frame[Ch.Squint], Brow = _frame[Ch.Brow],
            };
            Actor.Tick(dt, ref r);
        }

        /// <summary>The rig from the choreography's accents and the actor's body lane, onto the figure.</summary>
        void Pose()
        {
            var P = new PoseState { cx = 0, floorY = 0, Ht = HT, walkP = 0, moving = false, yaw = 0, lifeF = _detail != null ? _detail.LifeF : _life,
                act = 0, sleep = false, alive = true, t = _t, face = 1, moodHue = 190 };
            var S = new BuddyState { dt = 0.02, t = _t, eyeOpen = Frozen ? 0.4 : 1.0, arousal = 0.4 };
            P.pose = Rig2D.PoseOf(P);
            P.pose.crouch += _frame[Ch.Crouch];
            P.pose.chestUp += _frame[Ch.ChestUp];
            P.pose.headDrop += _frame[Ch.HeadDrop];
            P.pose.armTuck += Mathf.Max(0f, _frame[Ch.ArmTuck]);
            P.pose.earDroop = Mathf.Clamp01((float)P.pose.earDroop + _frame[Ch.EarDroop]);
            P.pose.earPerk = Mathf.Clamp01((float)P.pose.earPerk + _frame[Ch.EarPerk]);
            ActFrame act = Actor != null ? Actor.Frame : null;
            if (act != null) { ActHost.BeginFrame(Fig, ref _arms); ActHost.AddPose(P.pose, act, 1f); }
            _rig = Rig2D.RigOf(T, P);
            if (Actor != null) Fig.Face = Actor.Mix.Out;
            if (act != null) ActHost.Overlays(Fig, act, 1f, 0, _rig.rH, HT, ref _arms);
            Arms();
            Fig.TailFx = _frame[Ch.Tail];
            Fig.WingFx = _frame[Ch.Wing];
            if (_detail != null) Fig.SetBody(_detail);
            Fig.Pose(_rig, S);
            // the feet on the motion root, the body at its size
            Fig.Root.localScale = new Vector3(Growth, Growth, Growth);
            Fig.Root.localPosition = new Vector3((float)(-Growth * _rig.cxb), (float)(-Growth * _rig.floorY), 0f);
            if (act != null) ActHost.Root(_act, act, 1f, HT, _t);
            float hh = HeadWorld.y - Anchor.position.y;
            HeadAvgH = Mathf.Lerp(HeadAvgH, Mathf.Max(0.3f, hh), 0.1f);
            HalfWidth = Mathf.Max(0.2f, (float)_rig.bodyW * Growth);
        }

        /// <summary>The choreography's arm channels: each arm leans out and reaches by its K.</summary>
        void Arms()
        {
            Arm(0, _frame[Ch.NFwd], _frame[Ch.NUp], _frame[Ch.NSide], _frame[Ch.NK]);
            Arm(1, _frame[Ch.FFwd], _frame[Ch.FUp], _frame[Ch.FSide], _frame[Ch.FK]);
        }

        void Arm(int i, float fwd, float up, float side, float k)
        {
            float kk = Mathf.Clamp01(Mathf.Max(k, Mathf.Abs(fwd) + Mathf.Abs(up) + Mathf.Abs(side)));
            if (kk <= 0.001f || Fig.ArmK[i] >= kk) return;
            float sd = i == 0 ? -1f : 1f;
            // the body's front is its local back
            Fig.ArmTarget[i] = Fig.HandRest[i] + new Vector3(sd * side * HT * 0.5f, up * HT * 0.5f, -fwd * HT * 0.5f);
            Fig.ArmK[i] = kk;
        }

        /// <summary>Flash, status tint, phase and eye glow onto the figure's shading.</summary>
        void Tints(float real)
        {
            Color add = _tintC * _tintA;
            if (_flashT > 0f)
            {
                _flashT -= real;
                add += _flashC * (_flashA * Mathf.Clamp01(_flashT / _flashDur));
            }
            Fig.FxAdd = new Vector4(add.r, add.g, add.b, 0f);
            float m = Phased ? 0.55f : 1f;
            Fig.FxMul = new Vector4(m, m, m, Phased ? 0.5f : 1f);
            _eyeK = Mathf.Max(0f, _eyeK - real * 0.25f);
            Fig.EyeGlowK = Mathf.Clamp01(Mathf.Max(_eyeK, _frame[Ch.EyeGlow]));
        }

        public void Dispose()
        {
            if (SummonView != null) SummonView.Destroy();
            Fig.Dispose();
            if (Anchor != null) UnityEngine.Object.Destroy(Anchor.gameObject);
        }
    }
}

namespace Buddies.Evolution.Fight
{
    using System;
    using UnityEngine;
    using Buddies.Arena.Fighters;
    using Buddies.Arena.Kit;
    using Buddies.Body;
    using ResidentView = Buddies.Habitat.Live.ResidentView;

    /// <summary>
    /// A vale resident fighting in place: its own body puppeted by the arena's clips (the
    /// choreography moves and turns its act root, eased in by PuppetWeight), and, for a full
    /// show, a hidden arena twin standing where it stands, which the move effects read their
    /// points from and light.
    /// </summary>
    public sealed class EvoFighterView : IDisposable
    {
        public readonly ResidentView Rv;
        readonly BuddyTuneFile _tune;
        readonly int _seed;
        readonly FightClips _clips;
        readonly ChoreoFrame _frame = new ChoreoFrame();

        /// <summary>The arena twin the full show's effects play on, or null.</summary>
        public FighterView Twin { get; private set; }
        public Vector3 Home;
        public Func<Vector3, float> Ground;
        /// <summary>How far a strike carries to reach the other.</summary>
        public float Reach = 1f;
        /// <summary>0 the vale's own pose .. 1 the fight's.</summary>
        public float PuppetWeight;
        /// <summary>Which side a dodge steps to: -1 or 1.</summary>
        public float Dodge = 1f;

        int _side;
        EvoFighterView _other;
        Camera _eye;
        int _status;
        float _t, _stop;
        Vector3 _knock, _knockV;
        float _lift, _liftV;

        public EvoFighterView(ResidentView rv, BuddyTuneFile tune, int seed)
        {
            Rv = rv;
            _tune = tune;
            _seed = seed;
            string family = rv != null && rv.EvoWar != null ? rv.EvoWar.FormFactor : null;
            _clips = new FightClips(family, seed);
        }

        public bool Alive { get { return Rv != null && Rv.Anchor != null && Rv.ActRoot != null; } }
        public BuddyFigure Fig { get { return Rv != null ? Rv.Fig : null; } }
        /// <summary>The resident's size in the vale.</summary>
        public float FigureScale { get { return Alive ? Mathf.Max(0.05f, Rv.Anchor.lossyScale.y) : 1f; } }

        /// <summary>The horizontal way the resident faces.</summary>
        public Vector3 Forward
        {
            get
            {
                Vector3 f = Alive ? -Rv.Anchor.forward : Vector3.back;
                f.y = 0f;
                return f.sqrMagnitude > 1e-6f ? f.normalized : Vector3.back;
            }
        }

        public float Radius { get { return 0.55f * FigureScale; } }
        public Vector3 ChestWorld
        {
            get { return (Alive ? Rv.ActRoot.position : Home) + Vector3.up * (FighterView.HT * 0.45f * FigureScale); }
        }

        public Color EyeColor { set { if (Twin != null) Twin.EyeColor = value; } }

        /// <summary>Takes a side against the other resident, seen from eye, at home.</summary>
        public void Adopt(int side, EvoFighterView other, Camera eye, Vector3 home)
        {
            _side = side;
            _other = other;
            _eye = eye;
            Home = home;
            if (Twin != null) Seat();
        }

        void Seat()
        {
            Twin.Home = Home;
            Twin.Cam = _eye;
            Twin.Opponent = _other != null ? _other.Twin : null;
            Twin.Ground = Ground;
            Twin.Reach = Reach;
            Vector3 f = Forward;
            Twin.FacingYaw = Mathf.Atan2(-f.x, -f.z);
        }

        /// <summary>The vale's status code onto the twin's looks: 1 burn, 2 freeze, 3 shock, 4 poison, 5 stun.</summary>
        public void SetStatus(int code)
        {
            _status = code;
            if (Twin == null) return;
            Twin.Burning = code == 1; Twin.Frozen = code == 2; Twin.Shocked = code == 3;
            Twin.Poisoned = code == 4; Twin.Stunned = code == 5;
        }

        /// <summary>Builds the hidden arena twin from the kit under root.</summary>
        public void MakeTwin(PartsKit kit, BuddyTuneFile tune, Transform root)
        {
            if (Twin != null || !Alive || Rv.R == null) return;
            Twin = new FighterView(_side, _clips.Family, Rv.R.T, 0.35f, kit, tune ?? _tune, root, _seed,
                null, Rv.R.Seed, null, null);
            Twin.Visible = false;
            Seat();
            SetStatus(_status);
        }

        /// <summary>The twin stays, unseen, for the next full show.</summary>
        public void HideTwin()
        {
            if (Twin == null) return;
            Twin.Stop();
            Twin.SetBase(ChoreoLib.Stance);
            Twin.Visible = false;
        }

        public Choreo Play(string clip, out float dur, float speed = 1f)
        {
            if (Twin != null) { float td; Twin.Play(clip, out td, speed); }
            return _clips.Play(clip, out dur, speed);
        }

        public void SetBase(string clip)
        {
            _clips.SetBase(clip);
            if (Twin != null) Twin.SetBase(clip);
        }

        public void Cue(FightCue c, int arg = 0) { if (Twin != null) Twin.Cue(c, arg); }

        /// <summary>Pushed away from the other by amount, lifted by lift; both spring back.</summary>
        public void Knock(float amount, float lift)
        {
            Vector3 away = _other != null ? Home - _other.Home : -Forward;
            away.y = 0f;
            away = away.sqrMagnitude > 1e-6f ? away.normalized : -Forward;
            _knockV += away * amount * 6f * FigureScale;
            _liftV += lift * 6f * FigureScale;
            if (Twin != null) Twin.Knock(amount, lift);
        }

        public void HitStop(float seconds, bool recoil, float shake)
        {
            _stop = Mathf.Max(_stop, seconds);
            if (Twin != null) Twin.HitStop(seconds, recoil, shake);
        }

        public void Flash(Color c, float amount, float seconds = 0.12f) { if (Twin != null) Twin.Flash(c, amount, seconds); }

        /// <summary>Advances the clips and lays the fight's pose over the resident by PuppetWeight; the twin follows.</summary>
        public void Update(float dt, float real)
        {
            if (!Alive) return;
            _t += dt;
            float adt = dt;
            if (_stop > 0f) { _stop -= real; adt = 0f; }
            _clips.Advance(adt, _t, _frame);
            _knockV += (-_knock * 60f - _knockV * 14f) * dt;
            _knock += _knockV * dt;
            _liftV += (-_lift * 60f - _liftV * 14f) * dt;
            _lift += _liftV * dt;
            if (_lift < 0f) { _lift = 0f; _liftV = Mathf.Max(0f, _liftV); }

            float w = Mathf.Clamp01(PuppetWeight);
            Transform act = Rv.ActRoot;
            Transform parent = act.parent;
            Vector3 toOther = _other != null ? _other.Home - Home : Forward;
            toOther.y = 0f;
            toOther = toOther.sqrMagnitude > 1e-6f ? toOther.normalized : Forward;
            Vector3 lat = Vector3.Cross(Vector3.up, toOther);
            float h = FighterView.HT * FigureScale;
            float side = _frame[Ch.Side] * (_clips.ClipName == "dodge" ? Dodge : 1f);
            Vector3 world = toOther * (_frame[Ch.Fwd] * Reach) + lat * (side * h) + _knock
                + Vector3.up * (_frame[Ch.Up] * h + _lift);
            Vector3 local = parent != null ? parent.InverseTransformVector(world) : world;
            act.localPosition = Vector3.Lerp(act.localPosition, local, w);
            Quaternion turn = Quaternion.Euler(-_frame[Ch.Pitch], _frame[Ch.Yaw], _frame[Ch.Roll]);
            act.localRotation = Quaternion.Slerp(act.localRotation, turn, w);

            if (Twin != null)
            {
                Seat();
                Twin.Update(dt, real);
            }
        }

        /// <summary>The resident goes back to the vale: its act root at rest, the clips at stance.</summary>
        public void Release()
        {
            PuppetWeight = 0f;
            _clips.Stop();
            _clips.SetBase(ChoreoLib.Stance);
            _knock = _knockV = Vector3.zero;
            _lift = _liftV = 0f;
            _stop = 0f;
            if (Alive)
            {
                Rv.ActRoot.localPosition = Vector3.zero;
                Rv.ActRoot.localRotation = Quaternion.identity;
            }
            if (Twin != null) HideTwin();
        }

        public void Dispose()
        {
            if (Twin != null) { Twin.Dispose(); Twin = null; }
        }
    }
}

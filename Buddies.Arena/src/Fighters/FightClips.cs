using System;
using Buddies.Arena.Kit;

namespace Buddies.Arena.Fighters
{
    /// <summary>
    /// A body's clips: the base posture it loops or holds (stance, guard, win; ko, lose) and the
    /// one clip playing over it (ChoreoLib), a look picked per play that never repeats twice in a
    /// row, sampled with the family's style into a ChoreoFrame each frame.
    /// </summary>
    public sealed class FightClips
    {
        public readonly string Family;
        readonly VarPicker _pick;

        Choreo _base;
        float _baseT;
        Choreo _clip;
        float _clipT, _clipDur;
        int _flavour;
        float _fade;

        public string Base { get; private set; }
        public string ClipName { get; private set; }
        /// <summary>The playing clip's progress 0..1 (0 when none plays).</summary>
        public float ClipP { get; private set; }
        /// <summary>Counts every play, so two plays of one clip read as two.</summary>
        public int Serial { get; private set; }

        /// <summary>Down on the floor: the KO base once its fall has landed.</summary>
        public bool Lying { get { return Base == ChoreoLib.Ko && (_clip == null || ClipName != ChoreoLib.Ko || ClipP >= 0.5f); } }

        public FightClips(string family, int seed)
        {
            Family = string.IsNullOrEmpty(family) ? "Bipedal" : family;
            _pick = new VarPicker(seed);
            SetBase(ChoreoLib.Stance);
        }

        /// <summary>The base posture: stance, guard and win loop; ko and lose hold their last pose.</summary>
        public void SetBase(string clip)
        {
            int fl;
            Base = clip;
            _base = ChoreoLib.Get(Family, clip, 0, out fl);
            _baseT = 0f;
        }

        /// <summary>
        /// Plays a clip once over the base at speed; its length in seconds comes back through dur.
        /// A fall or a defeat becomes the base it holds; getting up from a fall stands again.
        /// </summary>
        public Choreo Play(string clip, out float dur, float speed = 1f)
        {
            int look = _pick.Next(Family + "." + clip, ChoreoLib.Looks(Family, clip));
            Choreo c = ChoreoLib.Get(Family, clip, look, out _flavour);
            dur = c.Dur / Math.Max(0.05f, FamilyStyle.Speed(Family) * (speed > 0f ? speed : 1f));
            _clip = c;
            _clipT = 0f;
            _clipDur = Math.Max(0.05f, dur);
            _fade = 0f;
            ClipName = clip;
            ClipP = 0f;
            Serial++;
            if (ChoreoLib.Holds(clip)) SetBase(clip);
            else if (clip == ChoreoLib.Recover && (Base == ChoreoLib.Ko || Base == ChoreoLib.Lose)) SetBase(ChoreoLib.Stance);
            return c;
        }

        /// <summary>Seconds until the playing clip reaches a named event, or -1.</summary>
        public float Until(string ev)
        {
            if (_clip == null) return -1f;
            float e = _clip.EventT(ev, -1f);
            if (e < 0f) return -1f;
            return Math.Max(0f, e * _clipDur - _clipT);
        }

        public void Stop()
        {
            _clip = null;
            ClipName = null;
            ClipP = 0f;
        }

        /// <summary>
        /// Advances by dt (0 holds the pose) and samples the base under the playing clip (which
        /// fades in over 0.08 s), its flavour and the family's style into the cleared frame; t is
        /// the body's clock for the style's own rhythms.
        /// </summary>
        public void Advance(float dt, float t, ChoreoFrame frame)
        {
            _baseT += dt;
            frame.Clear();
            float w = 0f;
            if (_clip != null)
            {
                _clipT += dt;
                ClipP = Math.Min(1f, Math.Max(0f, _clipT / _clipDur));
                _fade = Math.Min(1f, _fade + dt / 0.08f);
                w = ClipP >= 1f ? 0f : _fade;
                if (ClipP >= 1f) Stop();
            }
            float bd = Math.Max(0.05f, _base.Dur);
            float bp = _base.Loop ? _baseT / bd : Math.Min(1f, _baseT / bd);
            _base.SampleAdd(bp, frame, 1f - w);
            if (_clip != null)
            {
                _clip.SampleAdd(ClipP, frame, w);
                Flavour.AddTo(_flavour, ClipP, frame);
                FamilyStyle.Apply(Family, ClipName, ClipP, _clip, t, frame);
            }
            else FamilyStyle.Apply(Family, Base, bp, _base, t, frame);
        }
    }
}

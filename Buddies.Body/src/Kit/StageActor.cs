using System;

namespace Buddies.Body.Kit
{
    /// <summary>
    /// The face actor of a creature on a <see cref="BuddyStage"/>: a held mood the face eases
    /// toward, the clips a caller plays, and now and then an idle touch of its own (a smile, a
    /// glance, a sigh...) drawn with its seed's temper. Each Tick fills <see cref="Frame"/> and
    /// composes the face into <see cref="Mix"/>.Out.
    /// </summary>
    public sealed class StageActor
    {
        static readonly string[] TOUCH_NAMES =
        {
            "smile", "purse", "browflick", "glance", "slowblink", "hum", "sigh", "lick",
            "scrunch", "puff", "blep", "yawnlet", "sneeze", "hiccup", "lookcam",
        };

        public readonly Temperament Temper;
        public readonly FaceMix Mix = new FaceMix();
        public readonly ActPlayer Player = new ActPlayer(16);
        public readonly ActFrame Frame = new ActFrame();
        public FaceGains Gains = FaceGains.One;
        /// <summary>How often the idle touches come: 1 as tuned, 0 never.</summary>
        public float Touches = 1f;
        public string LastPlayed = "";
        /// <summary>The mood the face is held in, or null for the resting face.</summary>
        public string MoodName { get; private set; }

        readonly VarPick _pick;
        readonly FaceState _target = new FaceState();
        FaceTarget _mood;
        bool _first = true;
        double _touchNext = -1d;

        public StageActor(string seed, double traitTempo)
        {
            Library.EnsureLoaded();
            Temper = Temperament.Of(seed ?? "", traitTempo);
            _pick = new VarPick(Temper.Seed ^ 0x2C1B3C6Du, 512);
            Mix.Tempo = Temper.Tempo;
            FaceMix.ToRest(_target);
        }

        /// <summary>Hold the face in a registered mood (e.g. "mood.content"); an unknown name
        /// or null lets the face go back to rest.</summary>
        public void SetMood(string name)
        {
            _mood = name != null ? FaceRegistry.Get(name) : null;
            MoodName = _mood != null ? name : null;
            FaceMix.ToRest(_target);
            if (_mood != null) _mood.ApplyTo(_target);
        }

        /// <summary>Play one variant of a named group in a slot, picked with the actor's dice.
        /// An unknown group plays nothing.</summary>
        public void Play(string group, ActSlot slot)
        {
            ActGroup g = ActRegistry.Get(group);
            ActClip c = g != null ? g.Pick(_pick, Temper) : null;
            if (c != null) PlayClip(c, slot);
        }

        /// <summary>The card's glimpse: a sleeping buddy wakes, looks round and dozes off again
        /// (one of the "card.wake" clips, on its body lane).</summary>
        public void Wake() { Play("card.wake", ActSlot.Act); }

        public void PlayClip(ActClip clip, ActSlot slot)
        {
            if (clip == null) return;
            Player.Play(slot, clip, Temper.Tempo * (1f + _pick.Jitter(0.08f)),
                Temper.Expressive * (1f + _pick.Jitter(0.1f)), _pick.Chance(0.5f), Math.Min(0.1f, clip.FadeIn));
            LastPlayed = clip.Id;
        }

        public void Tick(float dt, double now)
        {
            if (!(dt >= 0f)) dt = 0f; else if (dt > 0.1f) dt = 0.1f;
            Frame.Clear();
            if (_first) { Mix.Snap(_target); _first = false; }
            Touch(now);
            Player.Update(dt, Frame);
            FaceMix.BodyGain(Frame, Gains.Body);
            Mix.Compose(dt, _target, Frame, Gains);
        }

        // An idle touch every few seconds, only while nothing else plays; a livelier temper
        // touches more often.
        void Touch(double now)
        {
            if (_touchNext < 0d) _touchNext = now + 2d + _pick.Value01() * 3d;
            if (!(Touches > 0f) || now < _touchNext) return;
            if (!Player.Busy(ActSlot.Act) && !Player.Busy(ActSlot.Over))
            {
                int k = _pick.Next(-1, TOUCH_NAMES.Length, Temper, null);
                ActGroup g = k >= 0 ? ActRegistry.Get("vale.touch." + TOUCH_NAMES[k]) : null;
                ActClip c = g != null ? g.Pick(_pick, Temper) : null;
                if (c != null) PlayClip(c, ActSlot.Over);
            }
            _touchNext = now + (2.8 + _pick.Value01() * 4.5) / Math.Max(0.6, Temper.Expressive) / Math.Max(0.1, Touches);
        }
    }
}

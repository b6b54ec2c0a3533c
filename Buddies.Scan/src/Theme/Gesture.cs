namespace Buddies.Scan.Theme
{
    // A recipe is a set of GESTURES, not a set of notes. A gesture is never given a waveform:
    // it is given a role, timing and shape, and the role decides how it sounds.
    public sealed class Gesture
    {
        /// <summary>Which internal voice this gesture goes through. See Role.</summary>
        public int Role;
        /// <summary>Onset, milliseconds from the start of the sound.</summary>
        public double At;
        /// <summary>Scale degree. Whether this is treated as pitch is the ROLE's business,
        /// not the gesture's.</summary>
        public int Degree;
        /// <summary>Octave offset. Unused where the role has no determinate pitch.</summary>
        public int Octave;
        /// <summary>Entry glide, in cents.</summary>
        public double Glide;

        /// <summary>Level relative to the recipe.</summary>
        public double Gain;
        /// <summary>Stereo position, -1 left .. +1 right.</summary>
        public double Pan;

        /// <summary>Gain ramp across a train of repeats.</summary>
        public double RepFade;
        public int RepStep;

        /// <summary>Duration, milliseconds.</summary>
        public double Dur = 80.0;
        public double Sweep = 1.0;
        public double Q = 1.0;
        public double Swell = 0.3;
        /// <summary>Number of repetitions.</summary>
        public int Rep = 1;
        /// <summary>Spacing between repetitions, milliseconds.</summary>
        public double RepMs = 60.0;

        /// <summary>
        /// A shallow copy is a full copy because every field is a value type.
        /// </summary>
        public Gesture Copy() => (Gesture)MemberwiseClone();
    }

    public sealed class Recipe
    {
        public string Id = "";
        public int Variants = 1;
        public int Bus;
        public Gesture[] G = new Gesture[0];
        /// <summary>Overall level of this recipe.</summary>
        public double Level;
        public int Steps;
        public Recipe Copy()
        {
            var r = (Recipe)MemberwiseClone();
            r.G = new Gesture[G.Length];
            // Gestures are copied one by one so edits to a copy never reach the original recipe.
            for (int i = 0; i < G.Length; i++) r.G[i] = G[i].Copy();
            return r;
        }
    }
}

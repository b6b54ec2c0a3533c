namespace Buddies.Habitat.Stage
{
    // The vale's effect budget. parity is the plain set, with no bloom,
    // wind, see-through, continuous day or fireflies. detail adds bloom
    // with night scatter, stronger and breathing glows, wind, the
    // see-through habitat, a continuous day, the firefly swarm, soft
    // points, twinkle, haze, facet shade, sheen and rim.
    public sealed class ValeFx
    {
        /// <summary>
        /// True means the plain set; every other field holds a value with its effect switched off.
        /// </summary>
        public bool parity = true;
        public float bloom = 0f;
        public float bloomScatter = 0.7f;
        /// <summary>
        /// Bloom passes; Detail keeps this at 4 too.
        /// </summary>
        public int bloomLevels = 4;
        public float bloomNight = 0f;
        public float bloomScatterNight = 0f;
        /// <summary>
        /// 1.0 leaves the night bloom radius unscaled; Detail raises it to 1.45.
        /// </summary>
        public float bloomRadiusNight = 1.0f;
        /// <summary>
        /// Multiplier, so 1.0 leaves glows as they are; Detail uses 1.30.
        /// </summary>
        public float glowBoost = 1.0f;
        public float glowBreath = 0f;
        public float wind = 0f;
        public bool bends = true;
        public bool bendTrail = true;
        public bool seeThrough = false;
        public float seeRadius = 1.7f;
        public float seeHeight = 1.3f;
        public float seeBody = 1.0f;
        public bool continuousDay = false;
        /// <summary>
        /// Size of the firefly swarm; 0 disables it and Detail asks for 36.
        /// </summary>
        public int fireflies = 0;
        public bool softPoints = false;
        public bool twinkle = false;
        public float haze = 0f;
        public float facet = 0f;
        public float sheen = 0f;
        public float rim = 0f;

        /// <summary>
        /// Every field stays at its initial value, so this returns the plain set.
        /// </summary>
        public static ValeFx Parity() => new ValeFx();
        public static ValeFx Detail() => new ValeFx
        {
            parity = false,
            bloom = 0.42f, bloomNight = 0.58f,
            bloomScatter = 0.72f, bloomLevels = 4,
            bloomScatterNight = 0.78f, bloomRadiusNight = 1.45f,
            glowBoost = 1.30f, glowBreath = 0.12f,
            wind = 1.0f, bends = true, bendTrail = true,
            seeThrough = true, seeRadius = 1.7f, seeHeight = 1.3f, seeBody = 1.0f,
            continuousDay = true,
            fireflies = 36,
            softPoints = true, twinkle = true,
            haze = 0.12f, facet = 0.55f, sheen = 0.35f, rim = 0.20f
        };

        /// <summary>
        /// Shallow copy; every field is a value type, so the clone shares nothing with the source.
        /// </summary>
        public ValeFx Clone() => (ValeFx)MemberwiseClone();
        public override string ToString() => parity ? "parity" : "detail";
    }
}

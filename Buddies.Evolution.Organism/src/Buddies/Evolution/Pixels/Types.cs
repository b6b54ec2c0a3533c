/*
 * Plain data holders for entity moves, stats, affinities, voice and Evo tuning; Moves.Get maps
 * battle action strings to move slots.
 */
namespace Buddies.Evolution.Pixels
{
    /// <summary>
    /// DTO records + helpers.
    /// </summary>
    public sealed class Hue { public string Hex, Name; }

    public sealed class Move
    {
        public string Name, Element, Description;
        public int Power, Accuracy, Energy;
    }

    public sealed class PassiveMove { public string Name, Description; }

    public sealed class Moves
    {
        public Move Basic, Heavy, Tactical;
        public PassiveMove Passive;
        public Move Ultimate, Guard;

        public Move Get(string slot)
        {
            // Unknown names such as "catalyst" return null; Passive is never returned.
            switch (slot)
            {
                case "basic": return Basic;
                case "heavy": return Heavy;
                case "tactical": return Tactical;
                case "ultimate": return Ultimate;
                case "guard": return Guard;
                default: return null;
            }
        }
    }

    public sealed class CombatNames { public string Basic, Heavy, Tactical, Passive, Ultimate, Guard; }

    public sealed class Stats
    {
        public int Hp, Atk, Def, Spd, Int, Spr;
        public double CritMultiplier;
        public int Resilience;
    }

    public sealed class Affinities { public string[] Resistant, Weak, Immune; }

    public sealed class Voice { public string Register, Cadence, Emphasis, Opener, Signature; public int SignatureIdx; }

    public sealed class EvoWar
    {
        public string Passive;
        /// <summary>
        /// Each instance copies the defaults, so editing one instance's weights leaves AI_TODAY and
        /// other instances unchanged.
        /// </summary>
        public readonly double[] Ai = (double[])AI_TODAY.Clone();
        public double Boldness;
        public string Prefer;
        public const double PREFER_MUL = 1.25;
        /// <summary>
        /// Default 1.0 keeps INITIAL_ENERGY unchanged in InitEvo.
        /// </summary>
        public double EnergyStart = 1.0;
        public double YieldBelow;
        public readonly string[] Labels = new string[5];
        public readonly double[] Elements = new double[7];
        public readonly double[] Raw = new double[6];
        public readonly double[] Gen = new double[6];
        public readonly double[] State = new double[6];

        /// <summary>
        /// Indexes into Ai; AI_N matches the nine default weights.
        /// </summary>
        public const int AI_ULT = 0, AI_GUARD = 1, AI_CATALYST = 2, AI_BANK = 3, AI_REGROW = 4, AI_REPAIR = 5, AI_BRACE = 6, AI_OVERCLOCK = 7, AI_HEAVY_W = 8;
        public const int AI_N = 9;
        public static readonly double[] AI_TODAY = { 0.78, 0.55, 0.16, 0.28, 0.35, 0.6, 0.5, 0.3, 1.06 };
    }
}

/*
 * Named slots in a sim's chemical array for drives and arousal, read as s.Chem[Chem.FEAR] and used
 * as stimulus targets by the contest genes.
 */
namespace Buddies.Evolution.Organism
{
    /// <summary>The drive and arousal chemicals by name (ChemNames' slots).</summary>
    public static class Chem
    {
        public const int ADRENALIN = 9;
        public const int CORTISOL = 10;
        public const int HUNGER = 16;
        public const int FATIGUE = 17;
        public const int PAIN = 18;
        public const int FEAR = 19;
        public const int LONELINESS = 20;
        public const int BOREDOM = 21;
        public const int CURIOSITY = 22;
    }
}

/*
 * A data holder with no logic: a count N, arrays of learning settings and a few scalar settings,
 * all public and mutable fields.
 */
namespace Buddies.Evolution.Organism
{
    /// <summary>Track C's cached learning knobs.</summary>
    public sealed class MindLearnCache
    {
        public int N;
        public double[] Lr, Elig, Stw, Ltw, Meta, Homeo, IpMin, IpMax, Imm, Prune;
        public double[] NeuroInit;
        public int[] NeuroEvery;
        public bool[] Frozen;
        public double CwFloor, DevHold, CwMin, CwMax;
        public double EpArousal;
        public int EpGap;
        public double[] LrT, Keep, Add;
    }
}

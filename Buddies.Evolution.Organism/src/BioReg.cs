/*
 * Plain data holders for expressed biochemistry elements. A base class carries the fields every
 * element shares, and one sealed subclass per element kind adds that kind's own fields. Nothing
 * here computes anything; the only behaviour is a shallow copy. That copy keeps the runtime
 * subclass, so a copied BioReaction is still a BioReaction even though it is typed as BioReg.
 */
namespace Buddies.Evolution.Organism
{
    // Shared fields of every expressed biochemistry element.
    public class BioReg
    {
        public int Stg;
        public string Sex;
        public bool HasCis;
        public int CisTf;
        public int CisOp;
        public int CisLevel;
        public int Cond;
        public int Hid;
        public int Sc;
        public int Organ;
        public Gene Gene;

        /// <summary>
        /// MemberwiseClone copies fields one by one, so reference fields are shared with the
        /// original rather than duplicated. This includes Gene and the subclass arrays In, Out and
        /// SvRule, so changing an element of one of those arrays through the copy also changes it
        /// in the original.
        /// </summary>
        internal BioReg Copy() => (BioReg)MemberwiseClone();
    }

    public sealed class BioReaction : BioReg
    {
        public int[][] In;
        public int[][] Out;
        public int Rate;
        public int Enz;
    }

    public sealed class BioEmitter : BioReg
    {
        public string Locus;
        public int Chem;
        public string Mode;
        public int Gain;
        public int Threshold;
        public bool Reset;
        public bool Invert;
        public bool Clear;
    }

    public sealed class BioReceptor : BioReg
    {
        public int Chem;
        public string Locus;
        public string Mode;
        public int Threshold;
        public int Nominal;
        public int Gain;
        public bool Reduces;
    }

    public sealed class BioEffector : BioReg
    {
        public int Action;
        public string Src;
        public string Dst;
        public int Tf;
        public int TfN;
        public int Threshold;
        public int Amount;
        public int Budget;
        public int Dial;
        public int Grad;
        public SvStep[] SvRule;
    }

    public sealed class BioDiff : BioReg
    {
        public int Chem;
        public int OutChem;
        public int Gain;
    }

    public sealed class BioRatchet : BioReg
    {
        public int Chem;
        public int OutChem;
        public int Dir;
        public int Rate;
    }

    public sealed class BioStim : BioReg
    {
        public int Stim;
        public int Chem;
        public int Amount;
        public bool Reduces;
        public int Vary;
        public int Verdict;
    }

    public sealed class BioOrganDef : BioReg
    {
        public int Id;
        public int AtpDamage;
        public int ClockRate;
        public int LifeForce;
    }
}

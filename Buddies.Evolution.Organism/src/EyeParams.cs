
namespace Buddies.Evolution.Organism
{
    // The eye's shared parameters: its lobes plus the decision and learning
    // constants, shared by every life.
    public sealed class EyeParams
    {
        /// <summary>
        /// Minus one until set elsewhere.
        /// </summary>
        public int N = -1;
        public EyeParams() { }
        /// <summary>
        /// Lobes start null; they must be assigned before any use.
        /// </summary>
        public Lobe Sense, Ws, Mon, Ctrl, Sch, Bel, Noci;
        public int Covered, Hold;
        public double Noise, Up;
        public int K, Refractory;
        public double Persist, GainW;
        public double MonRate;
        public double OptOut, PrecFloor, Acuity, Urgency, Fear;
        public int Dwell, Order;
        public double SchRate, SchBoost, SchMargin;
        public double BelRate, BelDecay;
        public double RealThr;
        public int Gamma;
        public double NociCentral, NociReflex, NociThr;
        public double ForeW, SeekW, HandW, InspectW;
        /// <summary>
        /// Salt is unsigned, so it covers the full 32-bit range without negative values.
        /// </summary>
        public uint Salt;
    }
}

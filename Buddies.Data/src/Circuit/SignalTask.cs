/*
 * Carries one task's settings as public fields with no logic of its own.
 */
namespace Buddies.Data.Circuit
{
    public sealed class SignalTask
    {
        public string Kind;
        public int Need, Reward;
        public string Elem, Mode;
        public string ModeName;
        public string Form;
        public bool Live;
        public string Label;
    }
}

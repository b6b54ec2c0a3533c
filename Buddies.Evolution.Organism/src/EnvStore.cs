/*
 * Plain field-only holders: an id'd slot with a strain and a load, a keyed cell of slots, and a
 * wild strain record.
 */
namespace Buddies.Evolution.Organism
{
    public sealed class EnvSlot
    {
        public int Id;
        public Strain G;
        public long Load;
    }

    public sealed class EnvCell
    {
        public int Key;
        public EnvSlot[] S;
    }

    public sealed class WildStrain
    {
        public Strain G;
        public int Kind;
        public int PrevQ;
    }
}

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// A startled critter slot: until which round, the unit direction it goes, and whether a
    /// buddy (By) is holding it.
    /// </summary>
    public sealed class CritterStartle
    {
        public int S, I;
        public long Until;
        public double Dx, Dy;
        public bool Held;
        public string By;
    }
}

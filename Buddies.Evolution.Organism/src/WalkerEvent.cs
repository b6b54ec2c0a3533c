namespace Buddies.Evolution.Organism
{
    /// <summary>What a walker's life carries out to the vale's events (<see cref="ValeShared.Event"/>):
    /// each is the <see cref="ValeEvent"/> kind the host drains.</summary>
    public static class WalkerEvent
    {
        public const int Born = ValeEvent.BORN;
        public const int Die = ValeEvent.DIED;
        public const int Bury = ValeEvent.BURIED;
        public const int Arrive = ValeEvent.ARRIVED;
        public const int Depart = ValeEvent.DEPARTED;
    }
}

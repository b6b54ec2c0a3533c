namespace Buddies.Evolution.Organism
{
    /// <summary>Action ids by name (Norvanor.ACTIONS; inspection is a mind's act).</summary>
    public static class Actions
    {
        public const int Rest = 0;
        public const int LookAt = MindEye.ACT_INSPECT;
    }
}

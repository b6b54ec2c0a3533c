namespace Buddies.Cards
{
    /// <summary>
    /// The phone archive's requests, raised before its scene loads: open the hub, open the
    /// market (a tab, or "last" for the one last shown), open the operator file.
    /// </summary>
    public static class ArchiveScreen
    {
        public static bool PendingHub;
        public static string PendingMarket;
        public static bool PendingOperator;
    }
}

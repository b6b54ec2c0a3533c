namespace Buddies.Data;

/// <summary>
/// The account achievement card's bout totals, as the server
/// reports them.
/// </summary>
public sealed class ServerCard
{
    /// <summary>
    /// Bout totals as the server counts them, not the local ones.
    /// </summary>
    public string Seed;
    public int Wins;
    public int Losses;
    public int Draws;
    public int Battles;
}

namespace Buddies.Data;

/// <summary>
/// One seed's rest as an opening plans it: the new fatigue level and rest, and the RestUntil the
/// planner saw (Was), so the store can refuse when the stored rest moved meanwhile.
/// </summary>
public sealed class RestSet
{
    public string Seed;
    public int Level;
    public long RestMs;
    public long RestUntil;
    public long Was;
}

using SQLite;

namespace Buddies.Data;

/// <summary>
/// One buddy's arena record: its tallies, streaks and earnings, and the rest its fatigue put it
/// on. Keyed by the seed.
/// </summary>
[Table("battle_recs")]
public sealed class BattleRecRow
{
    [PrimaryKey] public string Id { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int Draws { get; set; }
    public int Battles { get; set; }
    public int Streak { get; set; }
    public int BestStreak { get; set; }
    public int BitsEarned { get; set; }
    public long LastAt { get; set; }        // ms
    public int Fatigue { get; set; }        // the fatigue level of the last rest
    public long RestMs { get; set; }
    public long RestUntil { get; set; }     // ms; resting while it is after now

    /// <summary>The arena level: one per three wins, starting at 1 (ArenaEconomy.Level).</summary>
    [Ignore] public int Level => Wins / 3 + 1;
}

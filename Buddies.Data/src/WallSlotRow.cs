using SQLite;

namespace Buddies.Data;

/// <summary>
/// One television on the showroom wall and the buddy it holds:
/// Key is the slot position, Seed the entity id, At when it was set.
/// Plain columns, FROZEN.
/// </summary>
[global::SQLite.Table("wall_slots")]
public sealed class WallSlotRow
{
    /// <summary>
    /// Keyed by slot position, so each television holds at most one buddy.
    /// </summary>
    [PrimaryKey] public string Key { get; set; }
    public string Seed { get; set; }
    public long At { get; set; }
}

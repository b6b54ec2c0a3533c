using SQLite;

namespace Buddies.Data;

/// <summary>
/// An ended life's metadata record, kept when its full copy is
/// taken off the phone -- the name, the end state and a few summary
/// counts, plus the player's last note. Plain columns only, FROZEN once
/// written.
/// </summary>
[global::SQLite.Table("echoes")]
public sealed class EchoRow
{
    [PrimaryKey] public string Id { get; set; }
    /// <summary>
    /// Indexed so that all echoes of one seed can be listed.
    /// </summary>
    [Indexed] public string Seed { get; set; }
    public long At { get; set; }                  // ms
    public string Reason { get; set; }
    public string Name { get; set; }
    public string Stage { get; set; }
    public string Cause { get; set; }
    /// <summary>
    /// Seconds, while At is in milliseconds.
    /// </summary>
    public long Bio { get; set; }                 // seconds
    public int Days { get; set; }
    public int Heard { get; set; }
    public int Words { get; set; }
    public int Firsts { get; set; }
    public string LastNote { get; set; }
    /// <summary>The genome seal this ended life left behind, null when
    /// the life carried none.</summary>
    public byte[] Gz { get; set; }
    public string Sha { get; set; }
}

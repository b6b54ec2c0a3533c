using SQLite;

namespace Buddies.Data;

/// <summary>
/// ONE exchange on THIS phone -- a capsule sent or one received.
/// Local only: this row keeps a foreign name readable after the server has
/// forgotten it.
///
/// Plain columns, frozen once written. Dir is "in"/"out"; the fee is what
/// THIS phone paid that turn.
/// </summary>
[Table("trades")]
public sealed class TradeRow
{
    /// <summary>
    /// Auto-numbered, so each exchange gets its own row even when the same seed goes out and comes
    /// back.
    /// </summary>
    [PrimaryKey, AutoIncrement] public int Id { get; set; }

    public string Dir { get; set; }      // "in" | "out"
    /// <summary>
    /// Indexed so that every exchange for one capsule can be found by its seed.
    /// </summary>
    [Indexed] public string Seed { get; set; }
    public string Other { get; set; }    // peer (display only)
    public string OtherSoul { get; set; }
    public string Kind { get; set; }     // gift|trade|challenge
    /// <summary>
    /// What this phone paid on that turn, not the whole trade's cost.
    /// </summary>
    public int Fee { get; set; }
    public long At { get; set; }         // ms
}

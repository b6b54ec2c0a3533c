using SQLite;

namespace Buddies.Data;

/// <summary>
/// An append-only reward line: one row per balance change, with the
/// balance after it. Plain columns.
/// </summary>
[global::SQLite.Table("ledger")]
public sealed class LedgerRow
{
    [PrimaryKey, AutoIncrement] public int Id { get; set; }
    public long At { get; set; }               // ms
    /// <summary>
    /// Can be negative. Balance holds the total after this change, so the last row gives the
    /// current balance.
    /// </summary>
    public int Delta { get; set; }
    public string Reason { get; set; }
    public int Balance { get; set; }
}

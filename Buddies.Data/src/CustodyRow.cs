using SQLite;

namespace Buddies.Data;

/// <summary>
/// RETURN TO HOME, CUSTODY SIDE -- who is holding one buddy on
/// THIS device. Holder is 0 mine / 1 out.
///
/// Pending is the most recent COPY-MOVE's state; MoveId is the pinned id
/// to retry under. Weight is the buddy's archive-identity weight. Plain
/// columns only, FROZEN once written.
/// </summary>
[global::SQLite.Table("custody")]
public sealed class CustodyRow
{
    /// <summary>
    /// One custody row per seed; a new move overwrites the holder rather than adding a row.
    /// </summary>
    [PrimaryKey] public string Seed { get; set; }
    /// <summary>
    /// 0 means the buddy is mine and 1 means out.
    /// </summary>
    public int Holder { get; set; }
    public int Moves { get; set; }
    /// <summary>
    /// A retry reuses this pinned id so the move is not applied twice.
    /// </summary>
    public string MoveId { get; set; }
    public string PairId { get; set; }
    public bool HomeOnly { get; set; }
    public long Weight { get; set; }
    public int Pending { get; set; }
    public long At { get; set; }          // ms
}

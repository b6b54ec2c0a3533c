using SQLite;

namespace Buddies.Data;

/// <summary>
/// RETURN TO HOME, THIS-PHONE-SENT SIDE -- the receipt for a
/// COPY-MOVE this phone sent: MoveId is the phone-minted id every resend
/// rides, State the move's last known state, and Text the block minted at
/// first send so a resend ships the same block. Plain columns only,
/// FROZEN once written.
/// </summary>
[global::SQLite.Table("home_moves")]
public sealed class HomeMoveRow
{
    /// <summary>
    /// Minted on this phone at first send, and every resend rides the same id.
    /// </summary>
    [PrimaryKey] public string MoveId { get; set; }
    /// <summary>
    /// Indexed so every move sent for one buddy can be looked up by seed.
    /// </summary>
    [Indexed] public string Seed { get; set; }
    public string Dir { get; set; }
    public int Moves { get; set; }
    public string State { get; set; }
    public long SentAt { get; set; }      // ms
    /// <summary>
    /// Saved at first send so a resend ships the same bytes, not a freshly minted block.
    /// </summary>
    public string Text { get; set; }      // the block minted at first send
    public long At { get; set; }          // ms
}

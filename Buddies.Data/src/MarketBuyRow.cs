using SQLite;

namespace Buddies.Data;

/// <summary>
/// A reward-shop PURCHASE -- a transaction, never a list.
/// Seq is the server's grant sequence, Id the client id the grant is
/// keyed by. Plain columns, FROZEN once written. Online marks an
/// online action.
/// </summary>
[SQLite.Table("market_buys")]
public sealed class MarketBuyRow
{
    /// <summary>
    /// The client id is the key, so replaying the same grant id replaces the row instead of adding
    /// a second purchase.
    /// </summary>
    [PrimaryKey] public string Id { get; set; }
    /// <summary>
    /// The server's grant sequence, kept next to the client id.
    /// </summary>
    public long Seq { get; set; }
    public long At { get; set; }          // ms
    [Indexed] public string Item { get; set; }
    public int Qty { get; set; }
    public int Total { get; set; }
    public string Grant { get; set; }
    /// <summary>
    /// Marks a purchase made as an online action.
    /// </summary>
    public bool Online { get; set; }
}

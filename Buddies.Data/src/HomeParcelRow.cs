using SQLite;

namespace Buddies.Data;

/// <summary>
/// HOME SIDE -- one home&lt;-&gt;vault parcel's LAST KNOWN state on THIS
/// device. Id is the client-generated id, Dir the direction, Items the
/// parcel's item ids, State the server's own word for it. FROZEN once
/// written.
/// </summary>
[global::SQLite.Table("home_parcels")]
public sealed class HomeParcelRow
{
    /// <summary>
    /// The client-made id is the key, so the parcel's later states overwrite one row.
    /// </summary>
    [PrimaryKey] public string Id { get; set; }
    public string Dir { get; set; }
    public bool ToHome { get; set; }
    /// <summary>
    /// The parcel's item ids packed into one text column.
    /// </summary>
    public string Items { get; set; }
    public string State { get; set; }
    public string Text { get; set; }
    public bool Server { get; set; }
    /// <summary>
    /// Milliseconds, when this device minted the parcel. SentAt is kept apart from it.
    /// </summary>
    public long At { get; set; }          // ms -- the local mint stamp
    public long SentAt { get; set; }      // ms
}

using SQLite;

namespace Buddies.Data;

/// <summary>
/// A capsule THIS phone minted. The server export is the durable
/// record; this local copy lets the toss page and the capsule detail name it
/// without a network round trip.
/// </summary>
[Table("capsules_made")]
public sealed class CapsuleMadeRow
{
    /// <summary>
    /// The seed is the key, so minting the same seed twice overwrites the earlier row.
    /// </summary>
    [PrimaryKey] public string Seed { get; set; }
    public string Name { get; set; }
    public string Rarity { get; set; }
    public string Code { get; set; }   // the short carrier id
    public int Chars { get; set; }
    /// <summary>
    /// Milliseconds, like the other At columns, and unlike Bio, which is in seconds.
    /// </summary>
    public long At { get; set; }       // ms
}

using SQLite;

namespace Buddies.Data;

/// <summary>
/// One buddy in the server's curator pool -- kept in the archive
/// so the hall page opens instantly and the last-known roster survives a
/// bad connection.
///
/// Plain columns travel as-is; byte[] maps to a blob.
/// </summary>
[global::SQLite.Table("curator_pool")]
public sealed class CuratorPoolRow
{
    /// <summary>
    /// One row per pooled buddy; a refresh overwrites it by seed.
    /// </summary>
    [PrimaryKey] public string Seed { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Milliseconds, when this pool entry was cached.
    /// </summary>
    public long At { get; set; }          // ms
    /// <summary>
    /// Stored as a SQLite blob. Sha and JsonBytes describe these bytes.
    /// </summary>
    public byte[] Gz { get; set; }
    public string Sha { get; set; }
    public int JsonBytes { get; set; }
    public long Bio { get; set; }
    public bool Alive { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
}

using SQLite;

namespace Buddies.Data;

/// <summary>
/// One buddy's LIFE as bytes: a gzipped save blob plus the facts
/// the picker sorts by (Bio, Alive). Sha is the sha256 of the gzipped
/// bytes. JsonBytes keeps the uncompressed length.
/// </summary>
[global::SQLite.Table("vault")]
public sealed class VaultRow
{
    /// <summary>
    /// EntityRow.VaultKey points here; changing a key orphans the entity's life bytes.
    /// </summary>
    [PrimaryKey] public string Key { get; set; }
    public byte[] Gz { get; set; }
    public string Sha { get; set; }
    public int JsonBytes { get; set; }
    /// <summary>
    /// Set at save time; it is not derived from the blob, so it stays stale unless rewritten
    /// alongside Gz.
    /// </summary>
    public long SavedAt { get; set; }
    /// <summary>
    /// Zero is the "never ran" marker, so a life that ran for under a second cannot be told apart
    /// from a fresh one.
    /// </summary>
    public long Bio { get; set; }         // seconds; 0 = never ran
    public bool Alive { get; set; }
}

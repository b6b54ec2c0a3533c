using SQLite;

namespace Buddies.Data;

/// <summary>
/// One genome block. Block is the gzipped vessel; Hash the
/// sha256 of that vessel. Plain columns, FROZEN once written.
/// </summary>
[global::SQLite.Table("genomes")]
public sealed class GenomeRow
{
    /// <summary>
    /// The id is the key, so storing the same genome again replaces its row.
    /// </summary>
    [PrimaryKey] public string Id { get; set; }
    public byte[] Block { get; set; }
    /// <summary>
    /// The sha256 of the gzipped Block bytes, not of the unpacked genome.
    /// </summary>
    public string Hash { get; set; }            // sha256 of the vessel
    public int Gen { get; set; }
    // Provenance: Carrier is where this genome came from.
    public string Carrier { get; set; }
    public string Sire { get; set; }
    public long At { get; set; }                // ms
}

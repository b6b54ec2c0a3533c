using SQLite;

namespace Buddies.Data;

/// <summary>
/// An ENDED LIFE KEPT COMPLETE on this phone. Gz/Sha: the life
/// block and its hash. Why: the reason it was kept.
/// </summary>
[global::SQLite.Table("vault_kept")]
public sealed class KeptLifeRow
{
    [PrimaryKey] public string Id { get; set; }
    [Indexed] public string Seed { get; set; }
    public long At { get; set; }          // ms
    public string Why { get; set; }
    public byte[] Gz { get; set; }
    public string Sha { get; set; }
    public int JsonBytes { get; set; }
    public long Bio { get; set; }         // seconds
    public bool Alive { get; set; }
    public long SavedAt { get; set; }
}

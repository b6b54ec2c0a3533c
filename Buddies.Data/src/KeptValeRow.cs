using SQLite;

namespace Buddies.Data;

/// <summary>
/// A kept WORLD -- the generator's recipe (world seed, theme,
/// layout) keyed by the deed's server id, plus the packed scene and its
/// sha when present.
/// </summary>
[global::SQLite.Table("vale_kept")]
public sealed class KeptValeRow
{
    [PrimaryKey] public string Id { get; set; }
    [Indexed] public string DeedId { get; set; }
    public string WorldSeed { get; set; }
    public string Theme { get; set; }
    public byte[] LayoutGz { get; set; }
    public string Roster { get; set; }
    public byte[] ValeGz { get; set; }
    public string ValeSha { get; set; }
    public long SavedAt { get; set; }
    public long KeptAt { get; set; }
    public string Why { get; set; }
}

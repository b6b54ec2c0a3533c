using SQLite;

namespace Buddies.Data;

/// <summary>
/// The habitat this phone keeps for its own buddy: what is needed
/// to rebuild the player's own habitat -- world seed, theme, layout,
/// roster, scene and a small thumbnail. Plain columns, FROZEN once written.
/// </summary>
[global::SQLite.Table("habitat")]
public sealed class HabitatRow
{
    /// <summary>
    /// One habitat per server deed id.
    /// </summary>
    [PrimaryKey] public string DeedId { get; set; }   // server deed id
    public string WorldSeed { get; set; }
    public string Theme { get; set; }
    public byte[] LayoutGz { get; set; }              // gzipped layout
    public string Roster { get; set; }
    /// <summary>
    /// May be null; the world seed, theme and layout are still there to rebuild from.
    /// </summary>
    public byte[] ValeGz { get; set; }                // gzipped scene, may be null
    public byte[] Thumb { get; set; }                 // may be null
    /// <summary>
    /// "" means there is no sha to check against.
    /// </summary>
    public string ValeSha { get; set; }               // integrity sha ("" = none)
    public long CreatedAt { get; set; }               // ms
    /// <summary>
    /// When this local copy was written, which can differ from CreatedAt.
    /// </summary>
    public long SavedAt { get; set; }                 // ms, when this copy was written
    public string Watched { get; set; }
}

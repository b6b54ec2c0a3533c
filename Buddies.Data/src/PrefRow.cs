using SQLite;

namespace Buddies.Data;

/// <summary>
/// A phone SETTING -- one key per preference. Plain columns,
/// FROZEN once written.
/// </summary>
[global::SQLite.Table("prefs")]
public sealed class PrefRow
{
    /// <summary>
    /// One row per key, so saving a setting again overwrites it.
    /// </summary>
    [PrimaryKey] public string Key { get; set; }
    public string Value { get; set; }
}

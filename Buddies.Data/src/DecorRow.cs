using SQLite;

namespace Buddies.Data;

/// <summary>
/// Cosmetic decoration -- 100% local.
/// One row per buddy(seed) remembering its frame/border/finish. Empty means
/// none. Plain columns, FROZEN once written.
/// </summary>
[global::SQLite.Table("decor")]
public sealed class DecorRow
{
    /// <summary>
    /// One decor row per buddy.
    /// </summary>
    [PrimaryKey] public string Seed { get; set; }
    /// <summary>
    /// Empty means no frame; the same holds for Border and Finish.
    /// </summary>
    public string Frame { get; set; }
    public string Border { get; set; }
    public string Finish { get; set; }
    /// <summary>
    /// A local petname that never leaves the phone.
    /// </summary>
    public string Nick { get; set; }      // custom petname, local only
    public bool Fav { get; set; }         // favourite
}

using SQLite;

namespace Buddies.Data;

/// <summary>A saved arena deck: a name and its comma-joined seeds.</summary>
[Table("arena_decks")]
public sealed class ArenaDeckRow
{
    [PrimaryKey, AutoIncrement] public int Id { get; set; }
    public string Name { get; set; }
    public string Seeds { get; set; }
    public long At { get; set; }            // ms
}

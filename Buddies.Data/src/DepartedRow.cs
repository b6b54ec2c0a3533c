using SQLite;

namespace Buddies.Data;

/// <summary>
/// A life that has ended and is kept off the bench. Gz/Sha are the
/// block of THIS life.
/// </summary>
[global::SQLite.Table("departed")]
public sealed class DepartedRow
{
    [PrimaryKey] public string Id { get; set; }
    public string Name { get; set; }
    public string Reason { get; set; }      // what ended it
    public long At { get; set; }            // when it was taken off the bench
    public byte[] Gz { get; set; }
    public string Sha { get; set; }
}

using SQLite;

namespace Buddies.Data;

/// <summary>
/// RETURN TO HOME, THIS-DEVICE SIDE -- the record the connected
/// surfaces show: Kind is what happened, Note the words that go with it.
/// </summary>
[global::SQLite.Table("home_log")]
public sealed class HomeLogRow
{
    /// <summary>
    /// Auto-numbered, so the log keeps every event, including repeats for the same seed.
    /// </summary>
    [PrimaryKey, AutoIncrement] public int Id { get; set; }
    /// <summary>
    /// Milliseconds. Kind says what happened and Note holds the words shown with it.
    /// </summary>
    public long At { get; set; }          // ms
    public string Kind { get; set; }
    public string Seed { get; set; }
    public string Name { get; set; }
    public string Note { get; set; }
}

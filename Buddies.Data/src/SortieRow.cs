using SQLite;
using System;

namespace Buddies.Data;

/// <summary>
/// One Order-and-Circuit SORTIE -- a buddy away working on its own.
/// The end is STORED (<see cref="EndsAt"/>), never re-rolled.
/// <see cref="Claimed"/> is 0 while it is out and 1 once it is home.
/// </summary>
[Table("sorties")]
public sealed class SortieRow
{
    [PrimaryKey, AutoIncrement] public int Id { get; set; }
    /// <summary>The sent seeds, comma separated, in send order. ""
    /// reads as empty.</summary>
    public string Seeds { get; set; }
    /// <summary>The family this run belongs to.</summary>
    public string Fam { get; set; }
    public int Hrs { get; set; }
    /// <summary>
    /// Milliseconds, matching EndsAt; Hrs is a separate count of hours.
    /// </summary>
    public long T0 { get; set; }       // ms
    /// <summary>
    /// Stored when the sortie is sent, so reading it back always gives the same end.
    /// </summary>
    public long EndsAt { get; set; }   // ms, the stored end
    /// <summary>
    /// 0 while out, 1 once home; other values are not defined.
    /// </summary>
    public int Claimed { get; set; }   // 0 out, 1 home
    public string Tier { get; set; }
    public int Bits { get; set; }
    public string Log { get; set; }
    public long ClaimedAt { get; set; }
    /// <summary>The sent train's server id.</summary>
    public string ServerId { get; set; }

    /// <summary>
    /// A null or "" Seeds gives an empty array instead of one blank seed, which Split would return
    /// for "".
    /// </summary>
    public string[] SeedList() =>
        string.IsNullOrEmpty(Seeds) ? Array.Empty<string>()
                                    : Seeds.Split(',');
}

using SQLite;

namespace Buddies.Data;

/// <summary>
/// One fought battle as the archive keeps it: who led, against whom, the result, the pot it paid
/// and the replay script. RecordBattle cleans every text before the row is written.
/// </summary>
[Table("battles")]
public sealed class BattleRow
{
    [PrimaryKey, AutoIncrement] public int Id { get; set; }
    [Indexed] public string BattleId { get; set; }
    public string BattleKey { get; set; }   // "<battleId>." + 32 hex: the replay key
    public long At { get; set; }            // ms
    public string Mode { get; set; }
    [Indexed] public string Lead { get; set; }
    public string Team { get; set; }        // comma-joined seeds, strangers as "~"+seed
    public string Rival { get; set; }
    public string RivalName { get; set; }
    public string RivalKind { get; set; }
    public string RivalTeam { get; set; }
    public string RivalDoctrine { get; set; }
    public string Soul { get; set; }
    public string Result { get; set; }      // won | lost | draw | forfeit
    public int Ante { get; set; }
    public int Payout { get; set; }
    public int Turns { get; set; }
    public int PWins { get; set; }
    public int RWins { get; set; }
    public string Detail { get; set; }
    public string Doctrine { get; set; }
    public string Stim { get; set; }
    public string Script { get; set; }
    public string Feats { get; set; }
    public int Season { get; set; }         // above 0: a featured-turf battle
    public string Refereed { get; set; }    // "" | ok | ruled | pending | disputed
    public int Side { get; set; }
    public int Room { get; set; }
    public int Rules { get; set; }
    public string Sheets { get; set; }
    public byte[] LogGz { get; set; }       // the gzipped battle log
}

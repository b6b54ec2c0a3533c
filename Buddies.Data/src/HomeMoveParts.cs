using System.Collections.Generic;

namespace Buddies.Data;

/// <summary>
/// RETURN TO HOME, THIS PHONE'S OWN BUDDIES -- the body a SENT
/// move offers, with the genome rows that travel along with it.
/// </summary>
public sealed class HomeMoveParts
{
    /// <summary>
    /// The life body being offered. The fields below carry the custody facts that travel with it.
    /// </summary>
    public StasisParts Stasis;
    public string Seed = "";
    public int Moves;
    public string MoveId = "";
    public bool ToHome;
    public string Pair = "";
    public bool HomeOnly;
    public long Weight;
    /// <summary>
    /// Starts as an empty list, so a move with no genomes sends [] rather than null.
    /// </summary>
    public List<BackupGenomeRow> Genomes = new List<BackupGenomeRow>();
}

/// <summary>
/// One genome block as it travels.
/// </summary>
public sealed class BackupGenomeRow
{
    public int Gen;
    public string Id = "";
    /// <summary>
    /// Carried as a string here, while GenomeRow.Block stores bytes, so the two are converted
    /// between.
    /// </summary>
    public string Block = "";
    public string Hash = "";
}

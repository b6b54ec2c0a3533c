using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using System.Collections.Generic;

namespace Buddies.Data;

/// <summary>
/// RETURN TO HOME, THE INBOUND SIDE -- a buddy granted INTO this
/// archive's set. Life is the reconstituted card; Sha is the stamp it is
/// checked against. HomeOnly marks a buddy that only lives at home; Pair
/// names its pair. Genomes: the genome set riding along for seating.
/// </summary>
public sealed class HomeMoveIn
{
    public string Seed = "";
    public string MoveId = "";
    public int Moves;
    public string Name = "";
    public string Nick = "";
    public string From = "";
    public int Wins, Losses, Draws, Battles;
    public byte[] Gz;
    public int JsonBytes;
    /// <summary>
    /// The stamp Life is checked against before it is seated.
    /// </summary>
    public string Sha = "";
    public bool HomeOnly;
    public string Pair = "";
    public long Weight;
    /// <summary>
    /// Starts empty, so a move with no genomes still iterates safely.
    /// </summary>
    public List<BackupGenomeRow> Genomes = new List<BackupGenomeRow>();
    /// <summary>
    /// The rebuilt card; it stays null until the inbound body is reconstituted.
    /// </summary>
    public Sim Life;
}

public sealed class HomeMoveResult
{
    public string Seed = "";
    public string Name = "";
    /// <summary>
    /// Null means shelved or applied; any other value is the reason it was refused.
    /// </summary>
    public string Why;          // null = shelved / applied
    /// <summary>
    /// The running move count, carried back to the caller.
    /// </summary>
    public int Moves;           // the running move count
    /// <summary>
    /// True when this phone's own receipt already marks the move done.
    /// </summary>
    public bool Already;        // this phone's own DONE receipt
}

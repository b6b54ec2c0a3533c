namespace Buddies.Data;

/// <summary>
/// RETURN TO HOME: one custody entry as it travels, the plain
/// field form of a <see cref="CustodyRow"/>.
/// </summary>
public sealed class CustodyLine
{
    /// <summary>
    /// The "" defaults let a partly filled line serialize with no nulls.
    /// </summary>
    public string Seed = "";
    public int Holder;
    public int Moves;
    public string MoveId = "";
    /// <summary>
    /// Holds the same value as CustodyRow.PairId under a shorter name.
    /// </summary>
    public string Pair = "";
    public bool HomeOnly;
    public long Weight;
}

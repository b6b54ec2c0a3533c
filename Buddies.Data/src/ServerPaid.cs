namespace Buddies.Data;

/// <summary>What the one paid verb said -- the
/// server already mutated; this mirrors it locally.</summary>
public sealed class ServerPaid
{
    public int Paid, Balance;
    /// <summary>
    /// Already and Pending arrive as the server reported them; the server has already made the
    /// change.
    /// </summary>
    public bool Already, Pending;
    public string Piece, Unlock, Seed;
    public bool Minted;
    public int Streak;
}

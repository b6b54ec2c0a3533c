namespace Buddies.Data;

/// <summary>A claim's answer: why it was refused (null when it paid), what it paid, the all-tasks
/// bonus, and the balance after.</summary>
public struct ClaimResult
{
    public string Why;
    public int Paid;
    public int Bonus;
    public int Balance;
}

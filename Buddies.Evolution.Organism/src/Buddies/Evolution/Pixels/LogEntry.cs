/*
 * Records one replay event; nullable fields stay null when an event has no such value.
 */
namespace Buddies.Evolution.Pixels;

/// <summary>One entry in the battle replay log.</summary>
public sealed class LogEntry
{
    public string Kind;
    public string Actor;
    public string Target;
    public string Move;
    public string Msg;
    public int? Damage;
    public bool? Crit;
    public string Affinity;
    public bool? Phased;
    public bool? Refract;
    public string Cat;
    public int? Heal;
    public int? Energy;
    public string Status;
    public int? Stacks;
    /// <summary>
    /// -1 means the entry names no participant index.
    /// </summary>
    public int ActorIdx = -1;
    public int TargetIdx = -1;
}

/*
 * Holds the mutable state of a two-sided battle: Participant tracks one side's health, energy,
 * guard flag, catalyst and statuses, while BattleState adds seed, turn, current actor, winner and
 * the replay log. Clone on each type copies its lists so the copy can be stepped without changing
 * the source's lists.
 */
using System.Collections.Generic;

namespace Buddies.Evolution.Pixels;

/// <summary>
/// One side of a battle.
/// </summary>
public sealed class Participant
{
    public Entity Entity;
    public string Name;
    public int MaxHp, CurrentHp, Energy;
    public bool Guarding;
    public string Catalyst;
    public List<StatusInstance> Statuses;

    public Participant Clone()
    {
        var c = (Participant)MemberwiseClone();
        c.Statuses = new List<StatusInstance>(Statuses.Count);
        foreach (var s in Statuses) c.Statuses.Add(s.Clone());
        return c;
    }
}

public sealed class BattleState
{
    public Participant[] Participants;
    public uint Seed;
    public int Turn;
    public int CurrentActorIndex;
    public int? Winner;
    public bool IsActive;
    public List<LogEntry> Logs;
    public BattleRules Rules;
    public int FastActs;
    public int FastIdx = -1;
    public string FirstWhy;

    public BattleState Clone()
    {
        var c = (BattleState)MemberwiseClone();
        c.Logs = new List<LogEntry>(Logs);
        // Copies only the first two participants.
        c.Participants = new[] { Participants[0].Clone(), Participants[1].Clone() };
        return c;
    }
}

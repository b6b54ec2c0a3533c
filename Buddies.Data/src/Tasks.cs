using System.Collections.Generic;
using Buddies.Data.Circuit;

namespace Buddies.Data;

/// <summary>One of today's tasks and how far it has got.</summary>
public sealed class TaskState
{
    public int Index;
    public SignalTask Task;
    public int Got;
    public bool Claimed;
    /// <summary>
    /// Done turns true once Got reaches Task.Need and stays true past it; Task must be set before
    /// this is read.
    /// </summary>
    public bool Done => Got >= Task.Need;
}

/// <summary>The three tasks of one day.</summary>
public sealed class TasksToday
{
    public string Day;
    /// <summary>
    /// Sized for the three tasks of one day, though the list can grow past that.
    /// </summary>
    public readonly List<TaskState> Tasks = new List<TaskState>(3);
    public bool AllBonus;
}

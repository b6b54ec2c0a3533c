using System;

namespace Buddies.Data;

/// <summary>
/// ONLINE AND OFFLINE, EXCLUSIVE COHORTS. Values:
///   offline              -- the default archive
///   online:&lt;playerId&gt;   -- a signed-in archive
///   practice             -- practice, its OWN book
///   sandbox-*            -- scenario slots
/// </summary>
public static class ArchiveSlot
{
    /// <summary>
    /// Static state: the active slot lasts for the process and is not persisted here.
    /// </summary>
    static string _active = "offline";

    /// <summary>One-way latch: once a sandbox is latched, a later
    /// <see cref="Active"/> move out of that slot is refused (logged,
    /// no-op). No unlatch.</summary>
    static bool _latched;
    public static bool Latched => _latched;

    /// <summary>Latch a sandbox slot as the active archive.</summary>
    public static void LatchSandbox(string slot)
    {
        // The slot must pass ValidSlot and start with "sandbox-"; anything else throws before
        // state changes.
        if (!ArchiveStore.ValidSlot(slot) || !slot.StartsWith("sandbox-", StringComparison.Ordinal))
            throw new ArgumentException("only a sandbox can be latched: " + slot);
        _active = slot;
        // Set after _active, and nothing ever clears it, so the latch holds for the rest of the
        // run.
        _latched = true;
    }

    public static string Active
    {
        get => _active;
        set
        {
            // only valid slot names become the active archive
            if (!ArchiveStore.ValidSlot(value))
                throw new ArgumentException("unknown slot " + value);
            // A latched run refuses only a change. Setting the same slot again passes and rewrites
            // the same value.
            if (_latched && value != _active)
            { UnityEngine.Debug.LogWarning("[ARCHIVE] the sandbox " + _active
                + " is LATCHED for this run -- the switch to " + value
                + " is refused (BD-144)"); return; }
            _active = value;
        }
    }

    /// <summary>True when the active slot is a signed-in player account.</summary>
    public static bool IsOnline => _active.StartsWith("online:", StringComparison.Ordinal);

    /// <summary>Practice is its OWN exclusive cohort.</summary>
    public static bool IsPractice => _active == "practice";

    /// <summary>Whether the active slot is one of the known kinds: offline,
    /// online, practice or a sandbox.</summary>
    public static bool IsSpecies =>
        _active == "offline" || _active == "online" || IsPractice
        || _active.StartsWith("sandbox-", StringComparison.Ordinal) || IsOnline;
}

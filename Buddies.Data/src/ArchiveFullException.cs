using System;

namespace Buddies.Data;

/// <summary>
/// Raised when the archive is full.
/// </summary>
public sealed class ArchiveFullException : Exception
{
    /// <summary>
    /// Kept as fields so a caller can show the numbers without parsing the message, e.g. "12 / 12".
    /// </summary>
    public readonly int Count, Capacity;
    public ArchiveFullException(int count, int capacity)
        : base($"THE ARCHIVE IS FULL ({count} / {capacity})")
        { Count = count; Capacity = capacity; }
}

using System;
using System.Collections.Generic;

namespace Buddies.Data;

/// <summary>What the showroom wall shows and what this archive owns
/// -- slot -> seed, and the claimed seeds.</summary>
public sealed class WallState
{
    /// <summary>
    /// Compared by ordinal, so slot keys match byte for byte with no culture or case folding.
    /// </summary>
    public readonly Dictionary<string, string> Slots =
        new Dictionary<string, string>(StringComparer.Ordinal);
    public readonly List<string> Claimed = new List<string>();
}

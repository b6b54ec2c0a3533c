using System.Collections.Generic;

namespace Buddies.Data;

/// <summary>
/// A decoded shop grant -- what a purchase applies to the archive.
/// </summary>
public sealed class MarketGrant
{
    public long Seq;
    public string Id = "";
    public string Item = "";
    /// <summary>
    /// Defaults to 1 so that a grant with no quantity counts as a single item.
    /// </summary>
    public int Qty = 1;
    public int Total;
    public int Slots;        // storage step gained
    public int N;
    public int Salvage;      // salvage count
    public string Deed = "";
    public string Prov = "";
    public string Stim = "";
    public string Blueprint = "";
    /// <summary>
    /// Read-only reference: callers fill the list but can never swap it.
    /// </summary>
    public readonly List<string> Seeds = new List<string>();  // buddies joining
    public readonly List<string> Pieces = new List<string>(); // cosmetics unlocked
}

using System.Collections.Generic;
using System.Globalization;
using Buddies.Data.Market;

namespace Buddies.Data;

/// <summary>
/// One reward tag claimed off the wall. A tag already claimed
/// elsewhere comes back marked Already.
/// </summary>
public sealed class WallClaimResult
{
    public string Why;           // null = seated
    public string Id;
    public string Name;
    public int Bits;
    public int Balance;
    public int Focus;
    public int Overclock;
    public int Plating;
    public string Piece;
    public string Seed;
    public bool Already;
    public double Multiplier = 1.0;
    /// <summary>One more line for the claim's summary.</summary>
    public string Note;

    /// <summary>The wall's claim lines, in order: the bits, the stims, the
    /// piece, the seated buddy, the note. An already-claimed tag reads that
    /// and stops.</summary>
    public List<string> Lines()
    {
        var l = new List<string>();
        // An already-claimed tag reports only that line; any other fields set on it are not shown.
        if (Already) { l.Add("already claimed on another phone - marked here"); return l; }
        if (Bits > 0)
            l.Add("+" + Bits + " BITS"
                + (Multiplier > 1.0
                    ? "  (provenance x" + Multiplier.ToString("0.00", CultureInfo.InvariantCulture) + ")"
                    : ""));
        // The stims go on one line, joined by two spaces, and the line is skipped when none is
        // positive.
        var st = new List<string>();
        if (Focus > 0) st.Add("+" + Focus + " FOCUS");
        if (Overclock > 0) st.Add("+" + Overclock + " OVERCLOCK");
        if (Plating > 0) st.Add("+" + Plating + " PLATING");
        if (st.Count > 0) l.Add("stims: " + string.Join("  ", st));
        if (Piece != null)
        {
            var it = Cosmetics.Of(Piece);
            // Falls back to the raw piece id when the cosmetic lookup finds nothing.
            l.Add("unlocked " + (it != null ? it.Name : Piece));
        }
        if (Seed != null) l.Add("a reward buddy joined the archive (seed-bound, yours for good)");
        if (Note != null) l.Add(Note);
        return l;
    }
}

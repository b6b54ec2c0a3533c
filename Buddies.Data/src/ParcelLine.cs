namespace Buddies.Data;

/// <summary>
/// HOME SIDE: one line of a home parcel's item list.
/// </summary>
public sealed class ParcelLine
{
    /// <summary>
    /// The count of Item in the parcel.
    /// </summary>
    public int N;
    public string Item = "";
}

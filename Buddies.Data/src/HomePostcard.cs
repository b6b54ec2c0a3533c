using System.Collections.Generic;
using Buddies.Net;

namespace Buddies.Data;

/// <summary>The home vale's weekly postcard as read on the phone: who lives there, who was born
/// and who was lost since. Ok is false, with Why, when the card did not read.</summary>
public sealed class HomePostcard
{
    public bool Ok;
    public string Why;
    public string Pair = "";
    public long At;          // ms
    public readonly List<PostcardResident> Residents = new List<PostcardResident>();
    public readonly List<PostcardNote> Births = new List<PostcardNote>();
    public readonly List<PostcardNote> Deaths = new List<PostcardNote>();
}

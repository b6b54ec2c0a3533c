namespace Buddies.Net
{
    /// <summary>Why a Nexus call failed.</summary>
    public enum NexusFail { Offline, Auth, Missing, Refused, Server }

    /// <summary>Result of a session refresh.</summary>
    public enum RefreshOutcome { None, Ok, Offline, Refused }
}

namespace Buddies.Data;

/// <summary>What the succession did with one buddy.</summary>
public enum SuccessionStep { Upgraded, Skipped, Shelved, Failed }

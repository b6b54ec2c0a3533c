using SQLite;

namespace Buddies.Data;

/// <summary>
/// Cached derived presentation state for a reward buddy, so the vault renders
/// from columns alone and never parses JSON on the main thread.
/// </summary>
[global::SQLite.Table("entities")]
public sealed class EntityRow
{
    /// <summary>
    /// Shown names also memoize against this id as the seed, so reusing an id keeps the old styled
    /// name cached.
    /// </summary>
    [PrimaryKey] public string Id { get; set; }          // server-assigned, durable

    public string Name { get; set; }
    public string Rarity { get; set; }
    public string Classification { get; set; }
    public string FormFactor { get; set; }
    public string Provenance { get; set; }

    // presentation, derived from the DNA seed
    public int Archetype { get; set; }
    public int Style { get; set; }
    public int Hue { get; set; }

    /// <summary>
    /// Free text; only active, stored and hidden are named, and nothing here rejects other words.
    /// </summary>
    public string Status { get; set; }                   // active | stored | hidden
    public double Bond { get; set; }
    public long AddedAt { get; set; }
    /// <summary>key into <see cref="VaultRow"/></summary>
    public string VaultKey { get; set; }
}

namespace Buddies.PeldeMex
{
    /// <summary>How a life came into the lineage: a vale's founder, a wanderer (a recovered seed
    /// taken in at GEN 0), a migrant born on another island, born here, a failed compile, or a
    /// sandbox life (a founder from a seed, or a lab experiment's genome).</summary>
    public enum GenKind { Founder, Wanderer, Migrant, Born, Failed, Seed, Sandbox }
}

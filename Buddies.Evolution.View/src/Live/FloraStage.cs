namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// A plant's growth stage names (Flora.Stage): 0..4 grow from seed to fruiting, 5 is dormant.
    /// The wilds kit names its plant meshes "flora_&lt;fam&gt;_&lt;stage&gt;" from these.
    /// </summary>
    public static class FloraStage
    {
        public static readonly string[] KEYS = { "seed", "sprout", "young", "flowering", "fruiting", "dormant" };
    }
}

namespace Buddies.Evolution.Organism
{
    /// <summary>The primitive material a category's product is made of (CraftMaterials.PrimOf).</summary>
    public enum Prim
    {
        Bark,
        Shell,
        Reed,
    }
}

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The made-thing categories a fuller recipe table sorts its vessels, bottles, plant beds and
    /// brews into. They number on from CraftCat, whose recipes (CraftRecipes) carry none of them.
    /// </summary>
    public enum Cat
    {
        Vessel = CraftCat.COUNT,
        Bottle,
        PlantBed,
        Brew,
    }
}

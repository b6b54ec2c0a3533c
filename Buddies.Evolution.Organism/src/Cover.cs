namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// A form's body cover, gene 22 of its body block; the value indexes FormWar's ARMOUR,
    /// COVER_DEF and COVER_SPD rows, so it runs 0..4.
    /// </summary>
    public static class Cover
    {
        public const int C00SOFT = 0, C01AEROBLADE = 1, C02FOREST = 2, C03CRYSTALSOUL = 3, C04CLOAK = 4;
    }
}

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The wilds' acts. An owned act (bury, dig, pounce, splash, shake off, hold, shake a plant,
    /// give, search, fake) holds the buddy until WildsTune.ACT_ROUNDS run out; the others
    /// (chase, shelter, study, stalk, huddle, bask, enjoy) only name what it is doing.
    /// </summary>
    public static class WildsAct
    {
        public static bool Owned(int act)
        {
            switch (act)
            {
                case 1: case 2: case 4: case 5: case 6: case 10: case 12: case 13: case 14: case 17:
                    return true;
                default:
                    return false;
            }
        }
    }
}

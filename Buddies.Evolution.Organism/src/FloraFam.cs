/*
 * Family indices 0 to 3, with COUNT = 4, index parallel KEYS and NAMES arrays of the same length.
 */
namespace Buddies.Evolution.Organism
{
    public static class FloraFam
    {
        public const int TREE = 0, POD = 1, HALO = 2, LANTERN = 3, COUNT = 4;
        public static readonly string[] KEYS  = { "tree", "pod", "halo", "lantern" };
        public static readonly string[] NAMES = { "lattice tree", "pod bush", "halo ring", "lantern patch" };
    }
}

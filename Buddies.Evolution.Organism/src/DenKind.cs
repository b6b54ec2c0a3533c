/*
 * DenKind -- the hollow dwellings a home may be instead of a built one.
 */

namespace Buddies.Evolution.Organism {
  public static class DenKind {
    /// <summary>A real home's kit.</summary>
    public const int NONE = 0;
    public const int OVERHANG = 1;
    public const int GROTTO = 2;
    public const int TUBE = 3;
    public const int SHELTER = 4;
    public const int CAVE = 5;
    public const int COUNT = 6;

    /// <summary>True for the grotto and the cave.</summary>
    public static bool IsCave(int k) { return k == GROTTO || k == CAVE; }
    /// <summary>
    /// Indexed by kind; NONE at 0 is the default that Write leaves out.
    /// </summary>
    public static readonly string[] KEYS = { "none", "overhang", "grotto", "tube", "shelter", "cave" };
  }
}

/*
 * HomeForm -- the four kinds of homestead, the parts and stages of a
 * home, its furnishing slots, the hearth's night acts and the taste axes.
 */

namespace Buddies.Evolution.Organism {
  public static class HomeForm {
    public const int CABIN = 0;
    public const int DOME = 1;
    public const int COTTAGE = 2;
    public const int MOUND = 3;
    public const int COUNT = 4;

    /// <summary>
    /// These arrays are indexed by the form constants and must keep their order.
    /// </summary>
    public static readonly string[] KEYS = { "cabin", "dome", "cottage", "mound" };
    public static readonly string[] NAMES = { "stick cabin", "leaf dome", "pebble cottage", "mound" };

    /// <summary>The material a form keeps most of.</summary>
    public static readonly int[] MAIN = { 13, 14, 15, 15 };
  }

  /// <summary>Which part of a home a piece makes.</summary>
  public static class PartRole {
    public const int WALL = 0;
    public const int ROOF = 1;
    public const int DOOR = 2;
    public const int WINDOW = 3;
    public const int CAP = 4;
    public const int COUNT = 5;
    public static readonly string[] KEYS = { "wall", "roof", "door", "window", "cap" };
  }

  /// <summary>
  /// Stages are ordered, so comparisons such as Stage &lt; FINISHED rely on these values rising.
  /// </summary>
  public static class HomeStage {
    public const int PLAN = 0;     // nothing built yet
    public const int WALLS = 1;
    public const int ROOF = 2;
    public const int FINISHED = 3;
    public static readonly string[] KEYS = { "plan", "walls", "roof", "finished" };
  }

  /// <summary>The fixed furnishing slot kinds.</summary>
  public static class SlotKind {
    public const int SHELF = 0;
    public const int HOOK = 1;
    public const int SILL = 2;
    public const int FLOOR = 3;
    public const int BED = 4;
    public const int LINTEL = 5;
    public const int COUNT = 6;
    public static readonly string[] KEYS = { "shelf", "hook", "sill", "floor", "bed", "lintel" };
  }

  /// <summary>
  /// A sleeping mind's own plan. Acts from SETIN up to COUNT_OWNED are
  /// owned; the codes from GOING_HOME on are walks.
  /// </summary>
  public static class HearthAct {
    public const int NONE = 0;
    public const int SETIN = 1;
    public const int FUMBLE = 2;
    public const int MAKE_BED = 3;
    public const int ARRANGE = 4;
    public const int ADMIRE = 5;
    public const int STRETCH = 6;
    public const int PRACTICE = 7;
    public const int WARM = 8;
    public const int TEND = 9;
    public const int GIFT_HOME = 10;
    public const int COUNT_OWNED = 11;
    public const int GOING_HOME = 32;
    public const int SHELTER_HOME = 33;
    public const int VISITING = 34;
    public const int FETCHING = 35;
    public const int TO_FIRE = 36;
    public const int BEDDING = 37;
    public const int TO_ARRANGE = 38;
    public const int TO_TEND = 39;

    /// <summary>
    /// NONE is valid but not owned.
    /// </summary>
    public static bool Owned(int a) { return a >= SETIN && a < COUNT_OWNED; }
    public static bool Valid(int a) {
      return a >= NONE && a < COUNT_OWNED || a >= GOING_HOME && a <= TO_TEND;
    }
    /// <summary>
    /// Names only the codes below COUNT_OWNED; walk codes have no key here.
    /// </summary>
    public static readonly string[] KEYS = {
      "none", "setin", "fumble", "makebed", "arrange", "admire",
      "stretch", "practice", "warm", "tend", "gifthome"
    };
  }

  // ---------- TASTE ----------

  public static class TasteColour {
    public const int NEAR = 0;
    public const int COMPLEMENT = 1;
    public const int RAINBOW = 2;
    public static readonly string[] KEYS = { "near", "complement", "rainbow" };
  }

  public static class TasteOrder {
    public const int TIDY = 0;
    public const int ECLECTIC = 1;
    public static readonly string[] KEYS = { "tidy", "eclectic" };
  }
}

/*
 * Holds rest and smile constants and tests whether a channel value counts as closure.
 */
namespace Buddies.Body.Kit {
  public static class FaceRules {
    public const float RestWide = 0.12f;
    public const float RestOpen = 0.30f;
    public const float TruthSmile = 0.30f;
    /// <summary>
    /// Channel 11 needs -0.85 or below, channel 15 needs 0.85 or above, and channel 19 accepts
    /// either extreme.
    /// </summary>
    public static bool IsClosure(int ch, float v) {
      return (ch == 11 && v <= -0.85f)
          || (ch == 15 && v >=  0.85f)
          || (ch == 19 && (v >= 0.85f || v <= -0.85f));
    }
  }
}

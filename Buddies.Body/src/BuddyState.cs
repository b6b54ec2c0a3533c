using UnityEngine;

namespace Buddies.Body {
// One buddy's drawing state. One per buddy, so a scene can animate many at once.
public sealed class BuddyState {
  /// <summary>
  /// dt is one fixed step of 1/50 = 0.02 seconds.
  /// </summary>
  public double t, dt = 1.0 / 50, face = 1, curious, walkP;
  public int act;
  public bool moving;
  public double eyeOpen = 1, gazeX, gazeY, gazeK;
  public double pain;
  public bool sleep;
  public double arousal = 0.18;   // idle eye-light floor
}

}

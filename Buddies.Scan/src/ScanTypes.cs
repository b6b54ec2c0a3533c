using UnityEngine;
namespace Buddies.Scan {
public enum Align { Left = 0, Center = 1, Right = 2 }

public enum Family { Px = 0, Pb = 1 }

public enum Finale { Breach = 0, Compile = 1 }

/// <summary>
/// DeniedForever is kept apart from Denied so a phase can tell a refusal the platform will not ask
/// about again.
/// </summary>
public enum PermState { Unknown = 0, Asking = 1, Granted = 2, Denied = 3, DeniedForever = 4 }

public enum PtrKind { Down = 0, Drag = 1, Hover = 2, Up = 3 }

/* One line of text drawn on the stage. */
public struct StageText {
  public float x, y, size, alpha;
  public string s;
  public Color c;
  public Align align;
  public bool bold;
  public float glow;
}

/* One vertex of the stage's mesh. */
public struct StageVert {
  public float x, y;
  public Color32 c;
  /// <summary>
  /// Two four-component UV channels per vertex.
  /// </summary>
  public Vector4 uv0, uv1;
}
}

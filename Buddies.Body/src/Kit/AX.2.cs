/*
 * Builds animation keys, tracks, events and clips through short factory calls so clip tables stay
 * compact. Clip and Hold replace a null event array with an empty one, and Loop sets no events.
 * Every clip is sealed before it is returned.
 */
namespace Buddies.Body.Kit {
  /// <summary>Terse builders for keys, tracks, events and clips.</summary>
  public static class AX {
    /// <summary>
    /// The ease defaults to InOutQuad when it is omitted.
    /// </summary>
    public static ActKey K(float t, float v, ActEase e = ActEase.InOutQuad) { return new ActKey(t, v, e); }
    public static ActTrack T(A ch, params ActKey[] keys) { return new ActTrack(ch, false, keys); }
    /// <summary>
    /// Plus differs from T only in passing true instead of false to ActTrack.
    /// </summary>
    public static ActTrack Plus(A ch, params ActKey[] keys) { return new ActTrack(ch, true, keys); }
    public static ActEvent Ev(string n, float t) { return new ActEvent(n, t); }
    public static ActClip Clip(string id, float dur, ActTrack[] tracks, params ActEvent[] events) {
      return new ActClip { Id = id, Dur = dur, End = ActEnd.OneShot, Tracks = tracks, Events = events ?? new ActEvent[0] }.Seal();
    }
    public static ActClip Loop(string id, float dur, params ActTrack[] tracks) {
      return new ActClip { Id = id, Dur = dur, End = ActEnd.Loop, Tracks = tracks }.Seal();
    }
    public static ActClip Hold(string id, float dur, ActTrack[] tracks, params ActEvent[] events) {
      return new ActClip { Id = id, Dur = dur, End = ActEnd.Hold, Tracks = tracks, Events = events ?? new ActEvent[0] }.Seal();
    }
    // Helpers to assemble track arrays inline.
    public static ActTrack[] Tr(params ActTrack[] t) { return t; }
    /// <summary>
    /// The first pass sums the part lengths to size the output exactly, and the second copies
    /// tracks in argument order; parts of 2 and 3 tracks give a 5-element array.
    /// </summary>
    public static ActTrack[] Join(params ActTrack[][] parts) {
      var n = 0; foreach (var p in parts) n += p.Length;
      var o = new ActTrack[n]; var i = 0;
      foreach (var p in parts) foreach (var t in p) o[i++] = t;
      return o;
    }
  }
}

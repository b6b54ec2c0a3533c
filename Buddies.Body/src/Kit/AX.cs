/*
 * Builds sealed ActClip objects from inline key, track and event arrays. K makes a key that eases
 * with InOutQuad unless told otherwise. T and Plus differ only in the additive flag they pass to
 * ActTrack. Clip, Loop and Hold set the end behaviour and then call Seal, so FaceOnly and Big are
 * already derived when the clip is returned.
 */
namespace Buddies.Body.Kit
{
    /// <summary>Terse constructors for hand-written clips.</summary>
    public static class AX
    {
        public static ActKey K(float t, float v, ActEase e = ActEase.InOutQuad) { return new ActKey(t, v, e); }
        public static ActTrack T(A ch, params ActKey[] keys) { return new ActTrack(ch, false, keys); }
        public static ActTrack Plus(A ch, params ActKey[] keys) { return new ActTrack(ch, true, keys); }
        public static ActEvent Ev(string n, float t) { return new ActEvent(n, t); }

        public static ActClip Clip(string id, float dur, ActTrack[] tracks, params ActEvent[] events)
        {
            // An explicit null events argument is replaced with an empty array, so EventT can
            // still scan Events.
            return new ActClip { Id = id, Dur = dur, End = ActEnd.OneShot, Tracks = tracks, Events = events ?? System.Array.Empty<ActEvent>() }.Seal();
        }
        public static ActClip Loop(string id, float dur, params ActTrack[] tracks)
        {
            // Loop takes no events, so Events keeps ActClip's default empty array.
            return new ActClip { Id = id, Dur = dur, End = ActEnd.Loop, Tracks = tracks }.Seal();
        }
        public static ActClip Hold(string id, float dur, ActTrack[] tracks, params ActEvent[] events)
        {
            return new ActClip { Id = id, Dur = dur, End = ActEnd.Hold, Tracks = tracks, Events = events ?? System.Array.Empty<ActEvent>() }.Seal();
        }

        public static ActTrack[] Tr(params ActTrack[] t) { return t; }
        public static ActTrack[] Join(params ActTrack[][] parts)
        {
            // Concatenates the arrays in argument order. For example, Join(Tr(a,b), Tr(c)) first
            // counts 3 tracks, then copies them as [a,b,c].
            int n = 0; for (int i = 0; i < parts.Length; i++) n += parts[i].Length;
            ActTrack[] o = new ActTrack[n]; int j = 0;
            for (int i = 0; i < parts.Length; i++) for (int k = 0; k < parts[i].Length; k++) o[j++] = parts[i][k];
            return o;
        }
    }
}

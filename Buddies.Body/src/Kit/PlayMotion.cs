using System;
using System.Collections.Generic;

namespace Buddies.Body.Kit {
    // forward/side track banks for registered choreography clips. An unlisted clip samples as none (no
    // travel) - a mapping added here is a clip that walks.
    public static class PlayMotion {
        /// <summary>
        /// Each value holds two tracks: index 0 is forward and index 1 is side, and either may be
        /// null.
        /// </summary>
        static readonly Dictionary<ActClip, ActTrack[]> _m = new Dictionary<ActClip, ActTrack[]>();

        /// <summary>
        /// Setting the same clip again replaces its earlier pair of tracks.
        /// </summary>
        internal static void Set(ActClip c, ActTrack fwd, ActTrack side) { _m[c] = new[] { fwd, side }; }

        public static bool Has(ActClip c) { return c != null && _m.ContainsKey(c); }

        // the clip's phase in [0,1] (loop clips wrapped); forward and signed side travel. false when unlisted.
        public static bool Sample(ActClip c, float p, out float fwd, out float side) {
            fwd = 0f; side = 0f;
            ActTrack[] b;
            if (c == null || !_m.TryGetValue(c, out b)) return false;
            // A looping clip keeps only the fraction of p, so 2.3 samples at 0.3 and -0.2 at 0.8;
            // any other clip is clamped to 0..1.
            if (c.End == ActEnd.Loop) p -= (float)Math.Floor(p);
            else p = p < 0f ? 0f : p > 1f ? 1f : p;
            // A null track leaves its value at 0, so a clip can have sideways travel with no
            // forward travel, or the other way round.
            if (b[0] != null) fwd = ActClip.SampleTrack(b[0], p);
            if (b[1] != null) side = ActClip.SampleTrack(b[1], p);
            return true;
        }
    }
}

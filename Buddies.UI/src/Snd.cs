using System;

namespace Buddies.UI
{
    // The event-audio surface, DECLARED HERE so nothing in UI depends on the
    // layer that plays it. The playing layer assigns Hook; until then every
    // call is a silent no-op.
    public static class Snd
    {
        // Any layer that wants to PLAY an event reaches it through here.
        public static Action<string, float, float> Hook;

        // A failure in the player never reaches the caller.
        public static void Play(string id, float vol = 1f, float pan = 0f)
        {
            // The hook is copied first so it cannot be cleared between the null check and the
            // call.
            var h = Hook;
            if (h == null) return;
            // Exceptions thrown by the hook are swallowed here.
            try { h(id, vol, pan); } catch (Exception) { }
        }
    }
}

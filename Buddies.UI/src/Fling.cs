using UnityEngine;

namespace Buddies.UI
{
    /// <summary>The scroll fling: a held touch measures its drag speed, a released one coasts
    /// with exponential decay until it slows to rest or hits a scroll stop.</summary>
    public sealed class Fling
    {
        const float DECAY = 2f;        // per second: half speed in ~0.35s
        /// <summary>
        /// The catch threshold is scaled by UIKit.Scale, so it is measured in scaled px/s.
        /// </summary>
        const float CATCH = 60f;       // a coast faster than this counts as interrupted

        public float Vel;              // px/s flung with a live coast
        float _acc;                     // the touch's drag accumulation since the last tick
        float _out = float.NaN;         // last returned scroll (external-write detector)
        int _frame = -1;                // the one tick per frame

        /// <summary>A fresh touch: kill the coast. True when it interrupted one already moving.</summary>
        public bool Down() { bool was = Mathf.Abs(Vel) > CATCH * UIKit.Scale; Vel = 0f; _acc = 0f; return was; }

        /// <summary>A content-drag delta, accumulated for fling measurement.</summary>
        public void Moved(float delta, float scroll) { _acc += delta; _out = scroll; }

        /// <summary>Drop the coast outright.</summary>
        public void Stop() { Vel = 0f; _acc = 0f; }

        /// <summary>Advance one frame: a held touch's measured speed, a released one's decaying
        /// coast. max is the scroll's bottom stop. A scroll moved by another writer kills the coast.</summary>
        public float Tick(float scroll, float max, bool held)
        {
            // If the scroll differs from the last value this class returned by over half a pixel,
            // another writer moved it, so a free coast stops.
            if (!held && Vel != 0f && !float.IsNaN(_out) && Mathf.Abs(scroll - _out) > 0.5f)
                Vel = 0f; // scroll moved on its own
            // Tick may run more than once a frame; only the first call advances physics, the rest
            // just clamp.
            if (Time.frameCount != _frame)
            {
                _frame = Time.frameCount;
                // dt is clamped to 1..50ms so a hitch cannot fling the content far or divide by
                // near zero.
                float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.05f);
                float ceil = 4f * Mathf.Max(400f, Screen.height); // 4 screen-heights/s: the movement ceiling
                if (held)
                {
                    // While held, velocity eases 60% toward the measured drag speed, capped at
                    // four screen heights per second with a 400px floor on the height.
                    Vel += (Mathf.Clamp(_acc / dt, -ceil, ceil) - Vel) * 0.6f;
                    _acc = 0f;
                }
                else if (Vel != 0f)
                {
                    scroll += Vel * dt;
                    Vel *= Mathf.Exp(-dt * DECAY);
                    // Below 12 px/s the coast snaps to rest instead of creeping forever.
                    if (Mathf.Abs(Vel) < 12f) Vel = 0f;
                }
            }
            if (scroll < 0f) { scroll = 0f; if (!held) Vel = 0f; }
            else if (scroll > max) { scroll = Mathf.Max(0f, max); if (!held) Vel = 0f; }
            _out = scroll;
            return scroll;
        }
    }
}

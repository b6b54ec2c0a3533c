using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Scan;
using UnityEngine;

namespace Buddies.Habitat.Live
{
    /// The standing surround's sound -- the beds (day, night, wind, rain, water, fireflies) and the
    /// world's events (wilds happenings, things crafted). Keyed on what the WORLD is doing. Tick runs
    /// at 4 Hz. Placed cues are panned and softened by distance against the held camera; craft cues
    /// play flat.
    public static class ValeAmbience
    {
        static float _t;
        static Camera _cam;

        /// The camera placed cues are panned and softened against.
        public static Camera Cam { get => _cam; set => _cam = value; }

        /// One tick. night is the stage's night level; v + wilds the world's state -- with no world,
        /// or the wilds off, rain and water stay silent and the wind sits low.
        public static void Tick(float dt, float night, ValeShared v, int fireflies, bool wilds)
        {
            // The countdown gates the beds to one update per 0.25 s; a large dt still yields one
            // update, not several.
            _t -= dt;
            if (_t > 0f) return;
            _t = 0.25f;

            // the world's own state, as numbers the beds map from
            float rain = 0f, wind = 0.2f, water = 0f;
            // default stays when there is no pond, so water stays 0 unless PondOf fills p and
            // returns true.
            PondView p = default;
            if (v != null && wilds && v.Wilds != null)
            {
                var w = Weather.At(v, v.Tick);
                // Wet and Wind are read as 0..255 scales; 255 maps to a full 1.
                rain = w.Wet / 255f;
                wind = w.Wind / 255f;
                // A pond never sits below 0.45: Water01 of 0 gives 0.45, of 1 gives 0.8.
                if (Buddies.Evolution.Organism.Wilds.PondOf(v, out p)) water = 0.45f + 0.35f * Mathf.Clamp01(p.Water01);
            }

            night = Mathf.Clamp01(night);
            float day = 1f - night;
            // Rain ducks day and night: rain 0.5 gives 1 - 0.7*0.7 = 0.51; from rain about 0.71 up
            // the floor of 0.3 holds.
            float open = 1f - 0.7f * Mathf.Clamp01(rain * 1.4f);     // a little under the rain
            SoundBank.BedLevel("amb.day", day * open);
            SoundBank.BedLevel("amb.night", night * open);
            // Wind never goes silent: the default 0.2 gives 0.12 + 0.176 = 0.296.
            SoundBank.BedLevel("amb.wind", Mathf.Clamp01(0.12f + 0.88f * wind));
            SoundBank.BedLevel("amb.rain", Mathf.Clamp01(rain * 1.6f));
            // The heavy bed starts only above rain 0.55 and is full by about 1.0: rain 0.8 gives
            // 0.55.
            SoundBank.BedLevel("amb.rain.heavy", Mathf.Clamp01((rain - 0.55f) * 2.2f));
            SoundBank.BedLevel("amb.water", water);
            // Fireflies saturate at six; any count at or above that is full, and daylight mutes
            // them all.
            SoundBank.BedLevel("amb.fireflies", night * Mathf.Clamp01(fireflies / 6f));
        }

        /// <summary>
        /// With no camera, or a cue on the camera itself, the cue plays centred at full level.
        /// </summary>
        static void Place(Vector3 where, out float pan, out float near)
        {
            pan = 0f;
            near = 1f;
            var cam = _cam;
            if (cam == null) return;
            var d = where - cam.transform.position;
            float mag = d.magnitude;
            if (mag < 0.0001f) return;
            // Pan is the sideways share of the direction, widened by 1.2 and held within ±0.85 so
            // no cue goes fully to one ear.
            pan = Mathf.Clamp(Vector3.Dot(d, cam.transform.right) / mag * 1.2f, -0.85f, 0.85f);
            // Full level within 2.5 units, then falling as 1/distance: 10 units away gives 0.25.
            near = Mathf.Clamp01(2.5f / Mathf.Max(2.5f, mag));     // a cue far off is quieter
        }

        /// <summary>
        /// Indexed by event id; a null slot has no sound, so that happening stays silent.
        /// </summary>
        static readonly string[] WILDS_EVENTS = { null, null, "wilds.splash", null, "wilds.fireflies", "wilds.dig" };

        /// One of the Wilds' happenings, where it is, at the level the sim made it. A soft stir
        /// (under half level) plays as a ripple instead of a splash.
        internal static void Wilds(int id, Vector3 where, float level)
        {
            if (id < 0 || id >= WILDS_EVENTS.Length) return;
            // The Stir id swaps to a ripple when soft, even if its table slot is null.
            string f = id == (int)ValeEvent.L.Stir && level < 0.5f ? "wilds.ripple" : WILDS_EVENTS[id];
            if (f == null) return;
            Place(where, out float pan, out float near);
            Sfx.PlayAt(f, Mathf.Clamp01(level) * near, pan);
        }

        static readonly string[] CRAFT_EVENTS = { "craft.chime", "craft.splash", "craft.slide", "craft.swing", "craft.kite", "craft.make" };
        /// One thing made: a chime, a splash, a slide, a swing, a kite, or anything else made --
        /// played flat at the given level.
        internal static void Craft(int id, float level)
        {
            // Ids outside the table are ignored rather than thrown on.
            if (id < 0 || id >= CRAFT_EVENTS.Length) return;
            Sfx.Play(CRAFT_EVENTS[id], Mathf.Clamp01(level));
        }
    }
}

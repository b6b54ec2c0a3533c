using System;
using UnityEngine;

namespace Buddies.UI
{
    // Whole-SYSTEM sound controls and output-rate choice. These keys are not
    // map-specific: changing a bus level in any view changes one shared
    // preference, and the players that consult it agree on the answer.
    //
    // Bus gains STEP, not slide.
    public static class SoundPrefs
    {
        public static int Version { get; private set; }

        static readonly string[] KEYS =
            { "snd_bus_ui", "snd_bus_fx", "snd_bus_battle", "snd_bus_vale", "snd_bus_ambient" };

        public static readonly float[] STEP_GAIN = { 0f, 0.20f, 0.45f, 0.70f, 1.00f };
        public static readonly string[] STEP_NAMES = { "OFF", "LOW", "MID", "HIGH", "FULL" };
        public const int FULL = 4;
        public const int SYS_BUSES = 5;
        static readonly int[] DEFAULT = { FULL, FULL, FULL, FULL, FULL };
        /// <summary>
        /// -1 marks a level not yet read from preferences; each bus is loaded on first use.
        /// </summary>
        static readonly int[] _level = { -1, -1, -1, -1, -1 };

        public static int Level(int bus)
        {
            // An unknown bus reads as FULL, so Gain gives 1.
            if (bus < 0 || bus >= SYS_BUSES) return FULL;
            if (_level[bus] < 0)
                _level[bus] = Mathf.Clamp(PlayerPrefs.GetInt(KEYS[bus], DEFAULT[bus]), 0, 4);
            return _level[bus];
        }

        public static void SetLevel(int bus, int step)
        {
            if (bus < 0 || bus >= SYS_BUSES) return;
            step = Mathf.Clamp(step, 0, FULL);
            // Setting the same step writes nothing and leaves Version unchanged.
            if (Level(bus) == step) return;
            _level[bus] = step;
            PlayerPrefs.SetInt(KEYS[bus], step);
            PlayerPrefs.Save();
            Version++;
        }

        public static float Gain(int bus) { return STEP_GAIN[Level(bus)]; }

        // Saved in Unity preferences, the same store as the bus levels.
        const string AUDIO_HQ = "audio_hq";
        static int _hq = -1;

        public static bool HighQuality
        {
            // Any stored value but 0 counts as high quality; the default is on.
            get { if (_hq < 0) _hq = PlayerPrefs.GetInt(AUDIO_HQ, 1) == 0 ? 0 : 1; return _hq == 1; }
            set
            {
                int v = value ? 1 : 0;
                if (_hq == v) return;
                _hq = v;
                PlayerPrefs.SetInt(AUDIO_HQ, v);
                PlayerPrefs.Save();
                Version++;
            }
        }

        public static int WantedRate { get { return HighQuality ? 48000 : 24000; } }
    }
}

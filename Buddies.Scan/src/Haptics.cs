using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>
    /// Small buzzes under the finger: a pattern of pulse lengths in milliseconds, a longer rumble
    /// and a tick. The player turns them off in SYS (kept in prefs); a device without a vibrator
    /// feels nothing.
    /// </summary>
    public static class Haptics
    {
        const string PREF = "haptics_on";

        public static bool Enabled
        {
            get { return PlayerPrefs.GetInt(PREF, 1) == 1; }
            set { PlayerPrefs.SetInt(PREF, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        static bool Can { get { return Enabled && SystemInfo.supportsVibration; } }

        public static void Buzz(params int[] pattern)
        {
            if (!Can || pattern == null || pattern.Length == 0) return;
            Handheld.Vibrate();
        }

        public static void Rumble(int ms, int strength)
        {
            if (!Can || ms <= 0 || strength <= 0) return;
            Handheld.Vibrate();
        }

        public static void Tick() { Buzz(4); }
    }
}

/*
 * StudioShot is a serializable set of capture settings: output size and rate, duration, and start
 * and end values for camera and time of day. Its start values default to -1 and its end values to
 * NaN. Studio reports no capture in progress: Active and Live are false, Shot is null, and writes
 * to Clean are dropped. Dt passes frame time through unchanged. Ease and Lerp are pure helpers.
 */
using System;
using UnityEngine;

namespace Buddies.UI
{
    // One capture: what to frame, how the camera and the day move, and the
    // output it renders to.
    [Serializable]
    public sealed class StudioShot
    {
        public int buddy;
        public bool useTarget;
        public string name = "";
        public string scene = "showcase";
        public string capture = "";
        public string cam = "";
        public string ease = "smooth";
        public int width = 1920;
        public int height = 1080;
        public int fps = 30;
        public float seconds = 5f;
        public float warmup = 3f;
        public float speed = 1f;
        public float speedEnd = float.NaN;
        public float tod = -1f;
        public float todEnd = float.NaN;
        public float rad = -1f;
        public float radEnd = float.NaN;
        public float th = -1f;
        public float thEnd = float.NaN;
        public float ph = -1f;
        public float phEnd = float.NaN;
        public bool clean = true;
        public float[] target = new float[0];
        public string flags = "";
        public string theme = "blueprint";
    }

    public static class Studio
    {
        public const string DefaultDir = @"D:\Buddies\StyleLab\studio";

        public static bool Active { get { return false; } }

        public static bool Live { get { return false; } }

        public static StudioShot Shot { get { return null; } }

        public static bool Clean
        {
            get { return false; }
            set { }
        }

        public static string Dir { get { return DefaultDir; } }

        public static float Dt(float real) { return real; }

        public static float Ease(float u)
        {
            // Clamping first holds the curve flat at 0 and 1 for inputs outside that range.
            u = u < 0 ? 0 : u > 1 ? 1 : u;
            // Smoothstep 3u² - 2u³: u = 0.25 gives 0.15625, and u = 0.5 gives 0.5.
            return u * u * (3 - 2 * u);
        }

        /// <summary>
        /// u is not clamped, so values outside 0..1 extrapolate: a = 2, b = 6, u = 1.5 gives 8.
        /// </summary>
        public static float Lerp(float a, float b, float u) { return a + (b - a) * u; }
    }
}

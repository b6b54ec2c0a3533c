/*
 * Keeps the home app's sound, window, edge smoothing and frame-rate choices in PlayerPrefs and
 * pushes each to Unity as soon as it is set. Boot reads every pref with range guards and applies
 * it. On its first call it also hooks focus changes and creates a persistent watcher object. That
 * HomeSettingsWatch reports outside changes back through WindowSettled, FullScreenSeen and
 * FrameRateMoved. ApplyDisplay stamps _appliedAt, so those callbacks ignore the resize echoes of
 * the app's own change for two seconds, and ApplyFrameRate records what it wrote so the watcher
 * can spot a foreign change.
 */
using System;
using System.Reflection;
using Buddies.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace Buddies.Shell
{
    /// <summary>
    /// The home app's own settings: sound, the window, smooth edges,
    /// the frame rate and the text size. Each is kept in the player
    /// prefs and applied at once; Version changes when one does.
    /// </summary>
    public static class HomeSettings
    {
        const string MutePref = "home.mute";
        const string VolPref = "home.volume";
        const string BehindPref = "home.quiet.behind";
        const string FullPref = "home.full";
        const string WinWPref = "home.win.w";
        const string WinHPref = "home.win.h";
        const string MsaaPref = "home.msaa";
        /// <summary>
        /// Unlike the other keys this one holds a string ("60", "120" or "max"), not the index;
        /// ReadFps and SetFps translate between the two.
        /// </summary>
        const string FpsPref = "vale_fps";

        public const int MinW = 960;
        public const int MinH = 600;
        public const int DefW = 1280;
        public const int DefH = 800;

        /// <summary>
        /// These are indices kept in Fps, not rates; ApplyFrameRate turns them into a rate.
        /// </summary>
        public const int Fps60 = 0;
        public const int Fps120 = 1;
        public const int FpsMax = 2;

        /// <summary>
        /// PresetW and PresetH pair by index: 1280x800, 1600x900, 1920x1080, 2560x1440.
        /// </summary>
        public static readonly int[] PresetW = { 1280, 1600, 1920, 2560 };
        public static readonly int[] PresetH = { 800, 900, 1080, 1440 };
        /// <summary>
        /// The only sample counts accepted; Boot and SetMsaa both turn away any other value.
        /// </summary>
        public static readonly int[] MsaaSteps = { 1, 2, 4, 8 };

        public static bool Muted { get; private set; }
        public static float Volume { get; private set; } = 1f;
        public static bool QuietBehind { get; private set; } = true;
        public static bool FullScreen { get; private set; }
        public static int WinW { get; private set; } = DefW;
        public static int WinH { get; private set; } = DefH;
        public static int Msaa { get; private set; } = 4;
        /// <summary>
        /// Set true only when the pipeline exposes a writable msaaSampleCount, and set false after
        /// an exception; otherwise it keeps its last value.
        /// </summary>
        public static bool MsaaWorks { get; private set; }
        public static int Fps { get; private set; } = Fps60;
        public static int Version { get; private set; }

        static bool _booted;
        static bool _focused = true;
        /// <summary>
        /// Starts 10 seconds in the past, so the two-second echo guard is already open before the
        /// first ApplyDisplay.
        /// </summary>
        static float _appliedAt = -10f;
        /// <summary>
        /// MinValue stands for "nothing applied yet"; ApplyFrameRate overwrites both during Boot.
        /// </summary>
        internal static int AppliedTarget = int.MinValue;
        internal static int AppliedVsync = int.MinValue;

        public static void Boot()
        {
            Muted = PlayerPrefs.GetInt(MutePref, 0) == 1;
            Volume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolPref, 1f));
            QuietBehind = PlayerPrefs.GetInt(BehindPref, 1) == 1;
            FullScreen = PlayerPrefs.GetInt(FullPref, 0) == 1;
            // Sizes only get a lower bound here; a saved size larger than the desktop is shrunk
            // later by ApplyDisplay through Fits and FitSize.
            WinW = Mathf.Max(MinW, PlayerPrefs.GetInt(WinWPref, DefW));
            WinH = Mathf.Max(MinH, PlayerPrefs.GetInt(WinHPref, DefH));
            int msaa = PlayerPrefs.GetInt(MsaaPref, 4);
            // A stored count that is not a step, such as 3, falls back to 4.
            Msaa = Array.IndexOf(MsaaSteps, msaa) >= 0 ? msaa : 4;
            Fps = ReadFps();
            // Focus is read before ApplySound, so a launch that starts behind another window is
            // already quiet when QuietBehind is on.
            _focused = Application.isFocused;
            ApplySound();
            ApplyDisplay();
            ApplyMsaa();
            ApplyFrameRate();
            // Boot can run again to re-read and re-apply everything, but the focus handler and the
            // watcher are added only once.
            if (!_booted)
            {
                _booted = true;
                Application.focusChanged += f =>
                {
                    _focused = f;
                    ApplySound();
                };
                // The watcher object outlives scene loads, so its Update keeps polling the window
                // and the frame rate for the whole session.
                var watch = new GameObject("home-settings");
                UnityEngine.Object.DontDestroyOnLoad(watch);
                watch.AddComponent<HomeSettingsWatch>();
            }
            Debug.Log("[SETTINGS] " +
                (FullScreen ? "full screen" : "window " + WinW + "x" + WinH) +
                ", edges x" + Msaa + ", frame rate " + FpsName(Fps) +
                ", volume " + Mathf.RoundToInt(Volume * 100f) +
                (Muted ? " (muted)" : ""));
        }

        public static void SetMuted(bool m)
        {
            if (Muted == m) return;
            Muted = m;
            PlayerPrefs.SetInt(MutePref, m ? 1 : 0);
            PlayerPrefs.Save();
            ApplySound();
            Version++;
            Debug.Log("[HOME] sound: " + (m ? "muted" : "on"));
        }

        public static void ToggleMute() => SetMuted(!Muted);

        public static void SetVolume(float v)
        {
            v = Mathf.Clamp01(v);
            // Moves under half a percent are dropped, so slider jitter does not save prefs every
            // frame; with Volume 0.5, a value of 0.503 is ignored.
            if (Mathf.Abs(v - Volume) < 0.005f) return;
            Volume = v;
            PlayerPrefs.SetFloat(VolPref, v);
            PlayerPrefs.Save();
            ApplySound();
            Version++;
        }

        public static void SetQuietBehind(bool on)
        {
            if (QuietBehind == on) return;
            QuietBehind = on;
            PlayerPrefs.SetInt(BehindPref, on ? 1 : 0);
            PlayerPrefs.Save();
            ApplySound();
            Version++;
        }

        static void ApplySound()
        {
            // Mute always wins. Otherwise, with Volume 0.8 and QuietBehind on, losing focus gives
            // 0 and regaining it gives 0.8 again.
            AudioListener.volume = Muted || (QuietBehind && !_focused) ? 0f : Volume;
        }

        /// <summary>The size of the desktop the window is on.</summary>
        public static void Desktop(out int w, out int h)
        {
            // Three sources are tried in turn, and each one that yields a zero width or height
            // falls through to the next.
            w = 0;
            h = 0;
            try
            {
                DisplayInfo info = Screen.mainWindowDisplayInfo;
                w = info.width;
                h = info.height;
            }
            catch (Exception) { }
            if (w <= 0 || h <= 0)
            {
                Resolution r = Screen.currentResolution;
                w = r.width;
                h = r.height;
            }
            if (w <= 0 || h <= 0)
            {
                w = Screen.width;
                h = Screen.height;
            }
        }

        /// <summary>The screen's own refresh rate, 60 when unknown.</summary>
        public static int MonitorHz
        {
            get
            {
                double hz = 0d;
                try { hz = Screen.mainWindowDisplayInfo.refreshRate.value; }
                catch (Exception) { }
                if (hz < 1d)
                {
                    try { hz = Screen.currentResolution.refreshRateRatio.value; }
                    catch (Exception) { }
                }
                // The negated test also catches NaN; a 59.94 Hz screen rounds to 60.
                if (!(hz >= 1d)) return 60;
                return (int)Math.Round(hz);
            }
        }

        /// <summary>A window fits when it leaves room for the taskbar.</summary>
        public static bool Fits(int w, int h)
        {
            Desktop(out int dw, out int dh);
            // 80 pixels are kept for the taskbar, so on a 1920x1080 desktop a window fits up to
            // 1920x1000.
            return w <= dw && h <= dh - 80;
        }

        public static void FitSize(out int w, out int h)
        {
            Desktop(out int dw, out int dh);
            // On a 1920x1080 desktop this gives 1805x940; the floors still hold 960x600 on a
            // smaller desktop.
            w = Mathf.Max(MinW, Mathf.RoundToInt(dw * 0.94f));
            h = Mathf.Max(MinH, Mathf.RoundToInt((dh - 80) * 0.94f));
        }

        public static void ToggleFullScreen() => SetFullScreen(!FullScreen);

        public static void SetFullScreen(bool on)
        {
            // There is no same-value check, so calling this twice re-applies the display and adds
            // a second activity line.
            FullScreen = on;
            PlayerPrefs.SetInt(FullPref, on ? 1 : 0);
            PlayerPrefs.Save();
            ApplyDisplay();
            Version++;
            HomeActivity.Add(on ? "FULL SCREEN ON" : "BACK TO A WINDOW");
        }

        public static void SetWindow(int w, int h)
        {
            WinW = Mathf.Max(MinW, w);
            WinH = Mathf.Max(MinH, h);
            FullScreen = false;
            PlayerPrefs.SetInt(WinWPref, WinW);
            PlayerPrefs.SetInt(WinHPref, WinH);
            PlayerPrefs.SetInt(FullPref, 0);
            PlayerPrefs.Save();
            ApplyDisplay();
            Version++;
            HomeActivity.Add("THE WINDOW IS " + WinW + " BY " + WinH + " NOW");
        }

        /// <summary>The child dragged the window to a new size and
        /// let go; kept, but never under the smallest size.</summary>
        internal static void WindowSettled(int w, int h)
        {
            // Skipped while full screen, and within two seconds of our own ApplyDisplay, so the
            // resize it caused is not saved as the child's choice.
            if (FullScreen || Screen.fullScreen ||
                Time.realtimeSinceStartup - _appliedAt < 2f) return;
            int kw = Mathf.Max(MinW, w);
            int kh = Mathf.Max(MinH, h);
            // A window dragged below the minimum is set back to it before the size is kept.
            if (kw != w || kh != h)
            {
                Screen.SetResolution(kw, kh, FullScreenMode.Windowed);
                Debug.Log("[SETTINGS] the window is kept at least " + MinW + "x" + MinH);
            }
            if (kw == WinW && kh == WinH) return;
            WinW = kw;
            WinH = kh;
            PlayerPrefs.SetInt(WinWPref, kw);
            PlayerPrefs.SetInt(WinHPref, kh);
            PlayerPrefs.Save();
            Version++;
        }

        /// <summary>Full screen changed from outside (a key the
        /// player itself handles).</summary>
        internal static void FullScreenSeen(bool on)
        {
            // The same two-second guard stops our own full-screen switch from being echoed back as
            // an outside change.
            if (on == FullScreen || Time.realtimeSinceStartup - _appliedAt < 2f) return;
            FullScreen = on;
            PlayerPrefs.SetInt(FullPref, on ? 1 : 0);
            PlayerPrefs.Save();
            Version++;
        }

        static void ApplyDisplay()
        {
            // Stamped before the try, so even a failed apply opens the echo guard.
            _appliedAt = Time.realtimeSinceStartup;
            try
            {
                if (FullScreen)
                {
                    Desktop(out int dw, out int dh);
                    Screen.SetResolution(dw, dh, FullScreenMode.FullScreenWindow);
                }
                else
                {
                    int w = WinW;
                    int h = WinH;
                    if (!Fits(w, h)) FitSize(out w, out h);
                    Screen.SetResolution(w, h, FullScreenMode.Windowed);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SETTINGS] the display: " + e.Message);
            }
        }

        public static void SetMsaa(int samples)
        {
            if (Array.IndexOf(MsaaSteps, samples) < 0 || samples == Msaa) return;
            Msaa = samples;
            PlayerPrefs.SetInt(MsaaPref, samples);
            PlayerPrefs.Save();
            ApplyMsaa();
            Version++;
            HomeActivity.Add(samples <= 1 ? "SMOOTH EDGES OFF" : "SMOOTH EDGES " + samples + "X");
        }

        /// <summary>Smooth edges live on the render pipeline asset,
        /// set by name where the pipeline has them.</summary>
        static void ApplyMsaa()
        {
            try
            {
                RenderPipelineAsset rp = GraphicsSettings.currentRenderPipeline;
                // The property is found by name through reflection; a pipeline without it leaves
                // edges as they are and MsaaWorks unchanged.
                PropertyInfo prop = rp != null ? rp.GetType().GetProperty("msaaSampleCount") : null;
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(rp, Msaa, null);
                    MsaaWorks = true;
                }
            }
            catch (Exception e)
            {
                MsaaWorks = false;
                Debug.LogWarning("[SETTINGS] smooth edges: " + e.Message);
            }
        }

        static int ReadFps()
        {
            string s = PlayerPrefs.GetString(FpsPref, "60");
            if (s == "max") return FpsMax;
            if (s == "120") return Fps120;
            return Fps60;
        }

        public static string FpsName(int f)
        {
            if (f == FpsMax) return "THE SCREEN'S OWN";
            if (f == Fps120) return "120";
            return "60";
        }

        public static void SetFps(int f)
        {
            // An out-of-range index is clamped, so 5 becomes FpsMax and -1 becomes Fps60.
            f = Mathf.Clamp(f, Fps60, FpsMax);
            PlayerPrefs.SetString(FpsPref, f == FpsMax ? "max" : f == Fps120 ? "120" : "60");
            PlayerPrefs.Save();
            Fps = f;
            ApplyFrameRate();
            Version++;
            HomeActivity.Add("FRAME RATE: " + (f == FpsMax
                ? "YOUR SCREEN'S OWN (" + MonitorHz + ")"
                : FpsName(f)));
        }

        /// <summary>The screen's own rate rides vsync; a rate the
        /// screen divides evenly does too, else a plain target.</summary>
        internal static void ApplyFrameRate()
        {
            int hz = MonitorHz;
            int want = Fps == FpsMax ? hz : Fps == Fps120 ? 120 : 60;
            int vsync = 0;
            int target = want;
            if (Fps == FpsMax)
            {
                vsync = 1;
                target = -1;
            }
            else
            {
                // On 120 Hz with 60 wanted, every is 2 and 120/2 is exactly 60, so vsync 2 paces
                // it. On 144 Hz, every rounds 2.4 to 2, but 72 is 12 off, so it falls back to a
                // plain target of 60 with vsync off.
                int every = Mathf.Max(1, Mathf.RoundToInt((float)hz / want));
                if (every <= 4 && Mathf.Abs((float)hz / every - want) <= 1.5f)
                {
                    vsync = every;
                    target = -1;
                }
            }
            QualitySettings.vSyncCount = vsync;
            // A target of -1 leaves the pacing to vsync.
            Application.targetFrameRate = target;
            // The watcher compares Unity's live values against these each frame and calls
            // FrameRateMoved on any difference.
            AppliedTarget = target;
            AppliedVsync = vsync;
        }

        /// <summary>Something else moved the frame rate: read it
        /// again and put ours back.</summary>
        internal static void FrameRateMoved()
        {
            // The pref is re-read and applied again, so an outside change is undone rather than
            // adopted.
            Fps = ReadFps();
            ApplyFrameRate();
            Version++;
        }

        /// <summary>The text size step nearest the UI's own scale.</summary>
        public static int TextSize
        {
            get
            {
                float scale = UIKit.TextScale;
                int best = 1;
                // Starting at 9 makes the first step win the first comparison; on a tie the
                // earlier index stays, and 1 is returned only when there are no steps.
                float nearest = 9f;
                for (int i = 0; i < UIKit.TextSizes.Length; i++)
                {
                    float d = Mathf.Abs(UIKit.TextSizes[i] - scale);
                    if (d < nearest)
                    {
                        nearest = d;
                        best = i;
                    }
                }
                return best;
            }
        }

        public static void SetTextSize(int i)
        {
            i = Mathf.Clamp(i, 0, UIKit.TextSizes.Length - 1);
            // Compared against the step nearest the current scale, so picking the step already in
            // use does nothing and logs nothing.
            if (i == TextSize) return;
            UIKit.SetTextScale(UIKit.TextSizes[i]);
            Version++;
            HomeActivity.Add("TEXT SIZE " + UIKit.TextSizeNames[i]);
        }
    }
}

using System;
using UnityEngine;

namespace Buddies.UI
{
    public static partial class Guide
    {
        public static bool Overlay;
        public static Action<int> HostPass; // 0 from HostBegin, 1 from HostEnd
        public static Rect Chrome;  // screen px, y-down; width 0 = unset
        static float _sceneTop;
        public static Rect Chrome2;
        public static Rect Chrome3;
        static int _hostFrame = -100;

        // Set by a pass each frame; reads 0 once the value is more than 2 frames old.
        static int _sceneTopFrame = -10;
        /// <summary>
        /// Reads within 2 frames of the last set return the value, e.g. set on frame 50 reads
        /// through frame 52, then 0.
        /// </summary>
        public static float SceneTop
        {
            get { return Time.frameCount - _sceneTopFrame <= 2 ? _sceneTop : 0f; }
            set { _sceneTop = value; _sceneTopFrame = Time.frameCount; }
        }

        // Bottom edge of Chrome when it sits in the top half of the screen, else 0.
        public static float ChromeTop
        {
            // Only Chrome counts here; Chrome2 and Chrome3 affect Over but not these edges.
            get { if (!On) return 0f; float t = 0f; if (Chrome.width > 0f && Chrome.y < Screen.height * 0.5f) t = Mathf.Max(t, Chrome.yMax); return t; }
        }
        // Top edge of Chrome when it sits in the bottom half of the screen, else the screen height.
        public static float ChromeBottom
        {
            get { if (!On) return Screen.height; float b = Screen.height; if (Chrome.width > 0f && Chrome.y >= Screen.height * 0.5f) b = Mathf.Min(b, Chrome.y); return b; }
        }
        /// <summary>
        /// Allows one frame of slack, so a host pass begun last frame still counts this frame.
        /// </summary>
        public static bool Hosted { get { return Time.frameCount - _hostFrame <= 1; } } // host pass began this or last frame
        /// <summary>
        /// The frame is stamped before the callback, so Hosted holds even if the pass throws.
        /// </summary>
        public static void HostBegin() { if (!Overlay || HostPass == null) return; _hostFrame = Time.frameCount; try { HostPass(0); } catch (Exception e) { Debug.LogWarning("[GUIDE] host pass 0: " + e.GetType().Name + " " + e.Message); } }
        public static void HostEnd() { if (!Overlay || HostPass == null) return; try { HostPass(1); } catch (Exception e) { Debug.LogWarning("[GUIDE] host pass 1: " + e.GetType().Name + " " + e.Message); } }
        public static bool Over(UnityEngine.Vector2 screenPos) { return On && ((Chrome.width > 0f && Chrome.Contains(screenPos)) || (Chrome2.width > 0f && Chrome2.Contains(screenPos)) || (Chrome3.width > 0f && Chrome3.Contains(screenPos))); }
        /// <summary>
        /// Input positions run y-up from the bottom, so y is flipped to the y-down space Chrome
        /// uses.
        /// </summary>
        public static bool OverInput(UnityEngine.Vector2 inputPos) { return On && Over(new UnityEngine.Vector2(inputPos.x, Screen.height - inputPos.y)); }
    }
}

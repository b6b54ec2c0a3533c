using Buddies.UI;
using UnityEngine;

namespace Buddies.Shell
{
    /// <summary>
    /// Watches what the settings cannot be told about: the frame
    /// rate moved by something else, the window resized or put to
    /// full screen by the child.
    /// </summary>
    public sealed class HomeSettingsWatch : MonoBehaviour
    {
        bool _full;
        int _w = -1;
        int _h = -1;
        float _movedAt = -1f;

        void Update()
        {
            // Any outside change to the rate or vsync is undone each frame by re-applying the
            // stored choice.
            if (Application.targetFrameRate != HomeSettings.AppliedTarget ||
                QualitySettings.vSyncCount != HomeSettings.AppliedVsync)
                HomeSettings.FrameRateMoved();

            int w = Screen.width;
            int h = Screen.height;
            if (w != _w || h != _h)
            {
                _w = w;
                _h = h;
                _movedAt = Time.unscaledTime;
                // A UI scale above 1.6 switches art and icons to the double-density set.
                int density = UIKit.Scale > 1.6f ? 2 : 1;
                MarketArt.Density = density;
                UIKit.IconDensity = density;
            }

            bool full = Screen.fullScreen;
            if (full != _full)
            {
                _full = full;
                HomeSettings.FullScreenSeen(full);
            }

            // A size is kept once the window stops moving.
            if (_movedAt >= 0f && Time.unscaledTime - _movedAt > 0.6f)
            {
                _movedAt = -1f;
                if (!full) HomeSettings.WindowSettled(w, h);
            }
        }
    }
}

using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Buddies.UI
{
    // Touch: on mobile platforms there is no hover, so a hint is asked only while pressed (_down).
    public static partial class Hint
    {
        static int _touch = -1;
        /// <summary>
        /// Platform checked once and cached; -1 means not yet known.
        /// </summary>
        static bool Touch { get { if (_touch < 0) _touch = Application.isMobilePlatform ? 1 : 0; return _touch == 1; } }

    }
}

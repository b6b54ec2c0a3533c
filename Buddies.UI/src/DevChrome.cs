using System;

namespace Buddies.UI
{
    /// <summary>
    /// Whether the game was started with the -devchrome flag.
    /// </summary>
    public static class DevChrome
    {
        /// <summary>
        /// Read once when the class is first used; the flag must match exactly.
        /// </summary>
        public static readonly bool Show =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-devchrome") >= 0;
    }
}

/*
 * Lazily builds the gold and teal textures through LabStyle.Solid on first read, then returns the
 * cached instances.
 */
using UnityEngine;

namespace Buddies.Lab
{
    internal static class LabTextTex
    {
        /// <summary>
        /// Null until Gold is first read.
        /// </summary>
        private static Texture2D _gold;
        private static Texture2D _teal;

        public static Texture2D Gold => _gold ?? (_gold = LabStyle.Solid(LabStyle.Gold));
        public static Texture2D Teal => _teal ?? (_teal = LabStyle.Solid(LabStyle.Teal));
    }
}

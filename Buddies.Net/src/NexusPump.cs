/*
 * Keeps one persistent GameObject that reacts to the app pausing. On pause it asks for an uplink
 * soon. On resume after more than 300 s away, it runs a full sync if the user is signed in and
 * online.
 */
using UnityEngine;
using Buddies.Data;
namespace Buddies.Net
{
    public sealed class NexusPump : MonoBehaviour
    {
        static NexusPump _it;
        float _pausedAt = -1f;
        public static void Ensure()
        {
            if (_it != null) return;
            var go = new GameObject("nexus");
            Object.DontDestroyOnLoad(go);
            _it = go.AddComponent<NexusPump>();
        }
        void OnApplicationPause(bool paused)
        {
            if (paused) { _pausedAt = Time.realtimeSinceStartup; Nexus.UplinkSoon(); }
            else if (_pausedAt >= 0f && Time.realtimeSinceStartup - _pausedAt > 300f
                && Nexus.SignedIn && ArchiveSlot.IsOnline)
            { _pausedAt = -1f; RunSync(); }
        }
        /// <summary>
        /// The method is async void, so any sync exception is caught and logged here instead of
        /// escaping.
        /// </summary>
        static async void RunSync()
        {
            try { await Nexus.Sync(); }
            catch (System.Exception ex) { Debug.LogWarning("[NEXUS] " + ex.Message); }
        }
    }
}

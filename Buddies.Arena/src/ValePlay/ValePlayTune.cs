/*
 * Holds fixed tuning constants plus an SFX level loaded lazily from PlayerPrefs. The first Sfx get
 * runs Reload; a set clamps to 0–1 and marks it read, so later gets skip PlayerPrefs until Reload
 * runs again.
 */
using System;
using UnityEngine;

namespace Buddies.Arena.ValePlay
{
    /// <summary>
    /// 발매 튜닝 — 하드코딩 금지(유니티 코딩룰).
    /// </summary>
    public static class ValePlayTune
    {
        public const string SfxKey = "vale.play.sfx";
        public const float SfxBorn = 0.5f;
        public const int PoolBudget = 1400;
        public const int ClassicPool = 200;
        public const float InS = 0.16f;
        public const float OutS = 0.32f;
        public const float WarmLeadS = 0.09f;
        public const float HubTailS = 3.0f;

        /// <summary>
        /// The -1 is never returned, because the getter reloads first.
        /// </summary>
        static float _sfx = -1f;
        static bool _sfxRead;

        public static float Sfx
        {
            get { if (!_sfxRead) Reload(); return _sfx; }
            set { _sfx = Mathf.Clamp01(value); _sfxRead = true; }
        }

        /// <summary>설정시트가 아니라 PlayerPrefs 에서 직접 읽는다.</summary>
        public static void Reload()
        {
            _sfxRead = true;
            _sfx = SfxBorn;
            // If GetFloat throws, 0.5 stays; stored values outside 0–1 are clamped.
            try { _sfx = Mathf.Clamp01(PlayerPrefs.GetFloat(SfxKey, SfxBorn)); }
            catch (Exception) { _sfx = SfxBorn; }
        }

        public static bool ReadReduceMotion()
        {
            // Any nonzero stored int means on; errors read as off.
            try { return PlayerPrefs.GetInt("reduce_motion", 0) != 0; }
            catch (Exception) { return false; }
        }
    }
}

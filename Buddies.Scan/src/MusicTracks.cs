using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>
    /// Streams each pack's music stems from Resources/Music: `<pack>-menu`,
    /// `<pack>-battle` and `<pack>-victory`. Two sources crossfade so they never
    /// stack, and a third plays one-shot stings. A missing stem leaves silence.
    /// </summary>
    internal static class MusicTracks
    {
        public const float XFADE_S = 1.2f;              // menu<->battle
        private const float STING_TAIL_S = 1.6f;        // before victory's end, hand to the
        private const float AFTER_RISE_S = 2.5f;        //   same pack's menu tune, easing back in

        private static AudioSource _a, _b, _sting, _live, _old;
        private static string _liveId, _asked, _after;
        private static float _oldW = 0f, _vol = 0f, _stingVol = 0f;
        private static float _liveW = 1f, _rate = 1f;

        private static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> _missing = new HashSet<string>();
        private static readonly Dictionary<string, bool> _has = new Dictionary<string, bool>();

        internal static void Init(GameObject root)
        {
            // Init runs once. Later calls keep the existing sources.
            if (_a != null) return;
            _a = Src(root); _b = Src(root); _sting = Src(root);
            _live = _a; _old = _b;
        }

        private static AudioSource Src(GameObject root)
        {
            AudioSource s = root.AddComponent<AudioSource>();
            s.playOnAwake = false; s.loop = false; s.volume = 0f;
            s.spatialBlend = 0f;
            s.priority = 0;   // highest priority: never culled by the voice limit
            s.Stop();
            return s;
        }

        /// <summary>Music plays only while a tune is set, its bus switch 6 is off,
        /// and the pack has its stems.</summary>
        public static bool On(string pack)
        {
            var ns = SoundBank.Tune;
            return ns != null && !ns.BusClassic[6] && Has(pack);
        }

        public static bool Has(string pack)
        {
            if (string.IsNullOrEmpty(pack)) return false;
            bool ok;
            if (!_has.TryGetValue(pack, out ok))
            {
                // a pack counts only with both its menu and battle stems
                ok = Clip(pack + "-menu") != null
                     && Clip(pack + "-battle") != null;
                // The answer, true or false, is cached per pack, so stems added later are not
                // seen.
                _has[pack] = ok;
            }
            return ok;
        }

        /// <summary>Which stem belongs to a screen state: boot and scan share the menu stem,
        /// battle has its own, and victory falls back to the menu stem when the pack has none.</summary>
        public static string IdOf(string pack, string mode)
        {
            switch (mode)
            {
                case "boot":  return pack + "-menu";
                case "scan":
                    return pack + "-menu";
                case "battle":
                    return pack + "-battle";
                case "victory":
                    return Clip(pack + "-victory") != null
                        ? pack + "-victory"
                        : pack + "-menu";
                default:      return pack + "-menu";
            }
        }

        private static AudioClip Clip(string id)
        {
            AudioClip c;
            if (_clips.TryGetValue(id, out c)) return c;   // a cached clip
            // A missing stem is looked up and logged only once. Later calls return null without
            // touching Resources.
            if (_missing.Contains(id)) return null;        // already told once
            c = Resources.Load<AudioClip>("Music/" + id);
            if (c == null)
            {
                _missing.Add(id);
                Debug.Log("[MUSIC] no track 'Music/" + id + "'");
                return null;
            }
            _clips[id] = c;
            return c;
        }

        /// <summary>Ask for this mode's stem; a no-op if it is already live, otherwise crossfade
        /// over xfade seconds (xfade = 0 cuts). A victory stem plays once, then eases back into
        /// the pack's menu tune.</summary>
        public static void Want(string pack, string mode, float xfade)
        {
            string id = IdOf(pack, mode);
            // Asking again for a stem that is still playing does nothing, so callers can call Want
            // every frame; asking for the live stem (the menu tune a victory handed over to) counts too.
            if (id == _liveId && Playing) _asked = id;
            if (id == _asked && Playing) return;
            _asked = id;
            Start(id, xfade, id.EndsWith("-victory") ? (pack + "-menu") : null);
        }

        private static void Start(string id, float xfade, string after)
        {
            AudioClip c = Clip(id);
            if (c == null) return;
            // A third request during a crossfade drops whatever is still fading out, so at most
            // two stems are ever heard.
            if (_old.isPlaying) { _old.Stop(); Release(_old); }
            // Swap the roles so the tune that was playing becomes the fading-out source and the
            // idle source takes the new clip.
            var swap = _old; _old = _live; _live = swap;   // the audible one slides away
            // The outgoing source starts its fade at the weight it had, so a crossfade cut short
            // partway never jumps in volume.
            _oldW = _old.isPlaying ? _liveW : 0f;           // a silent one fades from nothing
            _live.clip = c;
            // A stem with a follow-up tune plays once, so its end can trigger the hand-over.
            _live.loop = after == null;
            _live.time = 0f;
            _live.Play();
            _liveW = xfade <= 0f ? 1f : 0f;
            // A zero crossfade gives a rate so large that one Tick takes the weights straight to 1
            // and 0.
            _rate = xfade <= 0f ? 1e6f : 1f / xfade;
            _liveId = id; _after = after;
            Apply();
            Debug.Log("[MUSIC] " + id + (after != null ? " (a sting, then " + after + ")" : "")
                      + (xfade > 0f ? " -- crossfade " + xfade.ToString("0.0") + " s" : ""));
        }

        public static bool Playing { get { return _live != null && _live.clip != null && _live.isPlaying; } }
        public static string Now { get { return Playing ? _liveId : null; } }

        public static void SetVolume(float v) { _vol = v; Apply(); }
        public static void SetStingVolume(float v) { _stingVol = v; if (_sting != null) _sting.volume = v; }

        /// <summary>Play the pack's victory stem once on the sting source.</summary>
        public static bool Sting(string pack)
        {
            // A sting plays only when music is on for this pack, and it does not touch the two
            // crossfade sources.
            if (_sting == null || !On(pack)) return false;
            AudioClip c = Clip(pack + "-victory");
            if (c == null) return false;
            _sting.clip = c;
            _sting.loop = false;
            _sting.volume = _stingVol;
            _sting.time = 0f;
            _sting.Play();
            Debug.Log("[MUSIC] " + pack + "-victory -- a won match");
            return true;
        }

        private static void Release(AudioSource s)
        {
            AudioClip c = s.clip;
            // Keep the audio data while the live source or a sounding sting still holds the same
            // clip. Unloading it then would silence that clip.
            if (c == null || (_live != null && _live.clip == c)
                          || (_sting != null && _sting.clip == c && _sting.isPlaying)) return;
            s.clip = null;
            c.UnloadAudioData();
        }

        public static void Stop()
        {
            // Nothing to stop before Init.
            if (_a == null) return;
            _a.Stop(); _b.Stop();
            Release(_a); Release(_b);
            // Weights go back to their start values, so the next Want begins from a clean state,
            // and the sting source is left playing.
            _asked = null; _liveId = null; _after = null; _liveW = 1f; _oldW = 0f;
        }

        public static void Tick(float dt)
        {
            if (_live == null) return;
            if (_liveW < 1f) _liveW = Mathf.Min(1f, _liveW + dt * _rate);
            if (_oldW > 0f)
            {
                _oldW = Mathf.Max(0f, _oldW - dt * _rate);
                if (_oldW <= 0f && _old.isPlaying) { _old.Stop(); Release(_old); }
            }
            if (_after != null && _live.clip != null)     // the sting's tail: hand over
            {
                // Hand over STING_TAIL_S before the clip ends, or as soon as it stops. With a 10 s
                // victory clip the menu tune starts at 8.4 s and rises over 2.5 s.
                if (!_live.isPlaying || _live.time >= _live.clip.length - STING_TAIL_S)
                {
                    // Clear _after before calling Start, because Start sets it again and the next
                    // Tick must not hand over a second time.
                    string a = _after; _after = null;
                    Start(a, AFTER_RISE_S, null);
                }
            }
            Apply();
        }

        private static void Apply()
        {
            if (_live == null) return;
            // Equal-power curve: at the crossfade midpoint both weights are 0.5, so each source
            // plays at sin(45°) ≈ 0.707 of the volume.
            _live.volume = _vol * Mathf.Sin(_liveW * Mathf.PI * 0.5f);
            _old.volume = _vol * Mathf.Sin(_oldW * Mathf.PI * 0.5f);
        }
    }
}

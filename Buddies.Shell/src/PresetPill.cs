using UnityEngine;
using Buddies.Body;
using Buddies.UI;

namespace Buddies.Shell
{
    /// <summary>
    /// The presets' pill: how the baked presets stand -- a refused one, or a live preview -- said
    /// on the notice card's preset line, on every screen. Installed once at boot (BootPill.Start);
    /// a screen that hosts the notice card draws it itself, elsewhere the pill does.
    /// </summary>
    public sealed class PresetPill : MonoBehaviour
    {
        static PresetPill _one;
        int _ver = -1;

        public static void Install()
        {
            if (_one != null) return;
            var go = new GameObject("preset-pill");
            DontDestroyOnLoad(go);
            _one = go.AddComponent<PresetPill>();
        }

        void Update()
        {
            // Only a new note is handed on, so the card's own timing is not restarted each frame.
            if (PresetStore.NoteVersion == _ver) return;
            _ver = PresetStore.NoteVersion;
            NoticeCard.SetPreset(PresetStore.Note);
        }

        void OnGUI() { NoticeCard.Own(); }
    }
}

using UnityEngine;
using Buddies.Habitat.Stage;

namespace Buddies.Habitat.Live
{
    // LifeSigil — a pooled glyph billboard: its GameObject, transform and material, with a
    // pool flag and a visibility flag that only touches the GameObject when it changes.
    sealed class LifeSigil
    {
        public GameObject Go;
        public Transform Tr;
        public Material Mat;
        public bool Busy;
        public bool Shown;

        public void Show(bool on)
        {
            // The GameObject is touched only when the visibility actually changes.
            if (on == Shown) return;
            Shown = on;
            Go.SetActive(on);
        }
    }
}

using UnityEngine;

namespace Buddies.UI
{
    /// <summary>An empty component kept as a scene anchor.</summary>
    public sealed class DisplayRate : MonoBehaviour { }
}

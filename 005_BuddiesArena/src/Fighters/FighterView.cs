using UnityEngine;

namespace Buddies.Arena.Fighters
{
    public sealed class FighterView
    {
    }
}

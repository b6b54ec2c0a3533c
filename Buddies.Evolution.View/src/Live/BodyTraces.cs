using UnityEngine;

namespace Buddies.Habitat.Live
{
    /// <summary>The traces the vale leaves on the buddies' fur (BuddyFigure.SetTraces): the
    /// colour of the snow they carry, set per vale from its wilds theme.</summary>
    public static class BodyTraces
    {
        public static Vector4 SnowColour = new Vector4(0.92f, 0.96f, 1f, 1f);
    }
}

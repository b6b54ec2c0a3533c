using Buddies.Cards;
using Buddies.Core;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using UnityEngine;

namespace Buddies.Habitat.Stage
{
    /// <summary>Render-blend selector for a material.</summary>
    public enum ValeBlend { Opaque, Normal, NormalGlow, Add, AddGlow, Screen, ScreenStrong, SoftAdd, Premul, Alpha }
}

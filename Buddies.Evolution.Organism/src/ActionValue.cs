using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>An action and its decision-cell activity.</summary>
    public sealed class ActionValue
    {
        public string Name;
        public double Value;
    }
}

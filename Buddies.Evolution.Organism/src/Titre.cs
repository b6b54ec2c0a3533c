using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>One antigen's load and its antibody.</summary>
    public sealed class Titre
    {
        public int N;
        public double Ag, Ab;
    }
}

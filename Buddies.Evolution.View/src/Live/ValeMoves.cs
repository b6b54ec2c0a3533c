using System;
using Buddies.Body;
using Buddies.Habitat.Live;
using UnityEngine;

namespace Buddies.Evolution.View.Live
{
    /// <summary>A move player that plays a contest turn's war read and reports its strikes.</summary>
    public interface IEvoMoves : ISpeciesMoves
    {
        long StartedCount { get; }
        long FinishedCount { get; }
        int LastDetail { get; }
    }

    /// <summary>What the open vale lends the move player: the parts kit and tune its bodies are
    /// built from, the camera, and the ground under a point. Set by EvoValeView while a vale is
    /// open; Prepared once the player took the camera.</summary>
    public static class EvoMoveHost
    {
        public static PartsKit Kit;
        public static BuddyTuneFile Tune;
        public static Camera Eye;
        public static Func<Vector3, float> Ground;
        public static bool Prepared;

        /// <summary>The ground height under p; 0 while no vale lends its ground.</summary>
        public static float GroundAt(Vector3 p)
        {
            var g = Ground;
            return g != null ? g(p) : 0f;
        }
    }
}

/*
 * Plain report holder with public fields only; the lists and arrays stay null until whoever builds
 * the report assigns them.
 */
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>Module 26: the world model (successor map, categories and the planner).</summary>
    public sealed class MindReport
    {
        public double Warm;
        public int States, Seen, Categories, Replays;
        public List<Category> Cats;
        public double[] Plan;
        public int Intent, Known;
        public double KnownFrac;
        public int Proto, Memories, Depth;
        public double Rehearsal;
        public int[] Course;
        public int Fallback;
        public double CourseTrust;
    }
}

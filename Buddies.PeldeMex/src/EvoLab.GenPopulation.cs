/*
 * Holds a deed's world data in one mutable object: layout, world, raw grid bytes, marks,
 * footprints and their names, physics tuning, pond, heart and named slot hints, avoid points,
 * ground and a theme number.
 */
using System.Collections.Generic;
using Buddies.Evolution;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;

namespace Buddies.PeldeMex
{
    /// <summary>
    /// The home: one deed's world data, kept for the session.
    /// </summary>
    public sealed class EvoHome
    {
        public string Deed;
        public ValeLayout L;
        public ValeWorld W;
        public byte[] Grid;
        public List<WorldMark> Marks;
        public List<double[]> Foot;
        public List<string> FootNames;
        public PhysTune Tune;
        public double[] PondHint, HeartHint;
        public List<KeyValuePair<string, double[]>> SlotHints;
        public List<double[]> Avoid;
        public GroundSpec Ground;
        public int Theme;
    }
}

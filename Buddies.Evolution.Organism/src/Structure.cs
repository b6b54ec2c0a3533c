/*
 * Plain data types for placed structures and the blueprints they are built from; Structure holds
 * mutable position and progress fields, while BlueprintSpec fields are fixed at construction.
 */
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    public sealed class Contrib { public string? Seed; public int N; }

    public sealed class Structure
    {
        public int Id;
        public string Bp;
        public double X, Y;
        public int Site = -1, SiteId, Pieces, Stage;
        public int Rot;
        public int[] Comp = new[] { 0, 0, 0 };
        public long Done = -1;
        public List<Contrib> By = new();
    }

    /// <summary>A blueprint: per-site piece counts, material count, and build radius.</summary>
    public sealed class BlueprintSpec
    {
        public readonly string Key, Name;
        /// <summary>
        /// The caller's array is stored as given, so readonly blocks reassigning the field but not
        /// changes to its elements.
        /// </summary>
        public readonly int[] Need;
        public readonly int Mats;
        public readonly double R;
        public readonly bool Starter;
        /// <summary>Public-good structure.</summary>
        public readonly bool Commons;
        /// <summary>
        /// Shorter form for the usual case; it forwards every argument with Commons set to false.
        /// </summary>
        public BlueprintSpec(string key, string name, int[] need, int mats, double r, bool starter)
            : this(key, name, need, mats, r, starter, false) { }

        public BlueprintSpec(string key, string name, int[] need, int mats, double r, bool starter, bool commons)
        {
            Key = key; Name = name; Need = need; Mats = mats; R = r; Starter = starter; Commons = commons;
        }
    }
}

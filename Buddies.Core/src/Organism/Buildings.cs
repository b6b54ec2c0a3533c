using System.Collections.Generic;

// Structures: the commons builds in the world itself.
namespace Buddies.Core.Organism
{
    /// <summary>One contributor's share of a structure.</summary>
    public sealed class Contrib { public string Seed; public int N; }
    /// <summary>A structure placed in the world from a blueprint.</summary>
    public sealed class Structure
    {
        /// <summary>
        /// Site starts at -1 while SiteId defaults to 0.
        /// </summary>
        public int Id; public string Bp; public double X, Y; public int Site = -1;
        /// <summary>
        /// Indexes 0, 1 and 2 map to lumber, stone and iron; the array always starts with three
        /// zeroed slots, so code indexing by material kind can rely on that length.
        /// </summary>
        public int[] Comp = new int[3];          // pieces: lumber, stone, iron
        public int SiteId; public int Pieces, Stage, Rot;
        /// <summary>
        /// Any value other than -1 marks the structure finished.
        /// </summary>
        public long Done = -1;                   // -1 = not done
        public List<Contrib> By = new List<Contrib>();
    }
    /// <summary>A blueprint: key, name, needed materials, size and flags.</summary>
    public sealed class BlueprintSpec
    {
        public readonly string Key, Name; public readonly int[] Need; public readonly int Mats; public readonly double R; public readonly bool Starter, Commons;
        /// <summary>
        /// Leaves Commons false; callers needing a commons blueprint must use the seven-argument
        /// constructor.
        /// </summary>
        public BlueprintSpec(string key, string name, int[] need, int mats, double r, bool starter) : this(key, name, need, mats, r, starter, false) { }
        public BlueprintSpec(string key, string name, int[] need, int mats, double r, bool starter, bool commons)
        { Key = key; Name = name; Need = need; Mats = mats; R = r; Starter = starter; Commons = commons; }
    }
}

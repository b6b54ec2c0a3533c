/*
 * Holds one bench file row as plain public fields, with every string field starting empty rather
 * than null.
 */
using System;

namespace Buddies.Lab
{
    /// <summary>One file row on the bench.</summary>
    internal sealed class BenchFile
    {
        public DateTime Time;
        public object Tag;
        public string Group = "";
        public string Label = "";
        public string Note = "";
        public string Path = "";
        public string DeleteName = "";
    }
}

using System.Collections.Generic;

namespace Buddies.Habitat.Kit
{
    public enum CheckLevel { Pass, Warn, Fail }

    /// <summary>One finding of the scene check: how bad, which check, and what it saw.</summary>
    public sealed class CheckLine
    {
        public CheckLevel Level;
        public string Key;
        public string Text;
    }

    /// <summary>What the scene check found for one layout: its lines in order, the counts it
    /// took on the way, and whether any line failed.</summary>
    public sealed class SceneReport
    {
        public readonly List<CheckLine> Lines = new List<CheckLine>();
        public int Placed, Kinds, Tris;
        public double OpenShare;
        public bool AnyFail;

        public void Add(CheckLevel level, string key, string text)
        {
            Lines.Add(new CheckLine { Level = level, Key = key, Text = text });
            if (level == CheckLevel.Fail) AnyFail = true;
        }
    }
}

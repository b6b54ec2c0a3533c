namespace Buddies.Core.Traits;

using System.Collections.Generic;

/// <summary>The per-frame evaluated state, channels + family effects.</summary>
public sealed class VerbFrame
{
    /// <summary>
    /// Channel values evaluated for the current frame.
    /// </summary>
    public Dictionary<string, double> ch = new Dictionary<string, double>();
    /// <summary>
    /// Family effect values evaluated for the current frame.
    /// </summary>
    public Dictionary<string, double> fx = new Dictionary<string, double>();
}

/// <summary>One verb keyframe.</summary>
public sealed class Keyframe
{
    public double t;
    /// <summary>
    /// Channel values at time t; may be null.
    /// </summary>
    public Dictionary<string, double>? c;
}

/// <summary>A verb's keyframe timeline.</summary>
public sealed class Verb
{
    public double dur;
    public bool loop;
    /// <summary>
    /// Keyframes of the timeline; may be null.
    /// </summary>
    public Keyframe[]? kf;
}

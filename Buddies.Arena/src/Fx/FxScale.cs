using UnityEngine;

namespace Buddies.Arena.Fx;

/// <summary>
/// Process-wide particle-scale knobs for the CPU pool (FxParticles): size, emit count and life.
///
/// Size and life are applied at spawn (FxParticles.Emit) and each live particle keeps its own values, so changing
/// a knob never snaps an in-flight particle. Count multiplies the number of particles an emitter call spawns.
/// </summary>
public static class FxScale
{
    /// <summary>
    /// This is never read here; W is what the particle code uses.
    /// </summary>
    public const float BASE = 2.2f;
    /// <summary>The scale the world was made at. Not the knob — see Size.</summary>
    public static float W = 2.2f;
    /// <summary>Multiplies particle size at spawn. Defaults to 1.</summary>
    public static float Size = 1f;
    public static float Count = 1f;
    public static float Life = 1f;

    // Nested pushes are saved up to DEPTH levels; beyond that the matching pop falls back to 1 so an unbalanced
    // push cannot scale everything forever.
    private const int DEPTH = 8;
    private static readonly float[] _saved = new float[DEPTH * 3];
    private static int _depth;

    public static void Push(float size, float count = 1f, float life = 1f)
    {
        // Past DEPTH levels the old values are not saved but depth still counts, so the pops stay
        // paired.
        if (_depth < DEPTH) { int o = _depth * 3; _saved[o] = Size; _saved[o + 1] = Count; _saved[o + 2] = Life; }
        _depth++;
        Size = size; Count = count; Life = life;
    }

    public static void Pop()
    {
        // An unmatched Pop resets all knobs to 1 instead of underflowing.
        if (_depth <= 0) { Life = Count = Size = 1f; return; }
        _depth--;
        if (_depth < DEPTH) { int o = _depth * 3; Size = _saved[o]; Count = _saved[o + 1]; Life = _saved[o + 2]; }
        else Life = Count = Size = 1f;
    }

    /// <summary>
    /// Clears the nesting too; pending Pops after a Reset fall back to 1.
    /// </summary>
    public static void Reset() { _depth = 0; Size = Count = Life = 1f; }
}

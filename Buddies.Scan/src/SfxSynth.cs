using Buddies.Core;
using System;

namespace Buddies.Scan;

/// <summary>
/// The synthetic voice: renders the NAMED sounds into interleaved stereo samples.
/// This file renders; it does not play.
/// </summary>
public static class SfxSynth
{
    public const int SampleRate = 48000;

    const double SfxBusGain = 0.82;
    const double MasterGain = 0.9;
    const double CapSeconds = 2.5;
    const double TrimThresholdDb = -70.0;

    /// <summary>
    /// Renders a named sound with its echo, scales it by the bus and master gain, soft-limits
    /// it above the master level and trims the silent tail.
    /// </summary>
    public static float[] Render(string name, int variantSeed, out int frames)
    {
        // 2.5 s at 48000 Hz gives 120000 frames; dry, echo and mixed buffers all share this
        // length.
        int dryCap = (int)Math.Round(CapSeconds * SampleRate);
        var ctx = new RenderCtx(SampleRate, dryCap, variantSeed);

        if (!SfxTable.TryPlayA(name, ctx) && !SfxTable.TryPlayB(name, ctx))
            throw new ArgumentException("Unknown SFX name: " + name, nameof(name));

        // A fresh network per sound: nothing carries between two.
        var echo = new EchoNetwork(SampleRate);
        double[] postL = new double[dryCap], postR = new double[dryCap];
        echo.Process(ctx.SendL, ctx.SendR, postL, postR, dryCap);

        // 0.82 × 0.9 = 0.738 overall, so a unit-level dry sample stays under the 0.9 limiter knee.
        double gain = SfxBusGain * MasterGain;
        var fullL = new double[dryCap];
        var fullR = new double[dryCap];
        for (int i = 0; i < dryCap; i++)
        {
            double l = (ctx.DryL[i] + postL[i]) * gain;
            double r = (ctx.DryR[i] + postR[i]) * gain;
            fullL[i] = SoftLimit(l);
            fullR[i] = SoftLimit(r);
        }

        int last = LastAudibleSample(fullL, fullR);
        frames = last + 1;
        // Guarantees at least one frame so the interleaved buffer is never empty.
        if (frames < 1) frames = 1;

        // Interleaved stereo: left at even indices, right at odd, two floats per frame.
        var il = new float[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            il[i * 2] = (float)fullL[i];
            il[i * 2 + 1] = (float)fullR[i];
        }
        return il;
    }

    /// <summary>Passes samples up to the master level; above it, bends the excess softly and caps at 0.999.</summary>
    static double SoftLimit(double x)
    {
        double a = Math.Abs(x);
        if (a <= MasterGain) return x;

        double sign = x < 0.0 ? -1.0 : 1.0;
        double over = a - MasterGain;
        // Above 0.9 the excess over becomes over/(1+over): an input of 1.5 gives 0.9 + 0.6/1.6 =
        // 1.275, then capped to 0.999.
        double y = MasterGain + over / (1.0 + over);
        if (y > 0.999) y = 0.999;
        return sign * y;
    }

    static int LastAudibleSample(double[] l, double[] r)
    {
        // -70 dB is 10^(-3.5), about 0.000316 in linear amplitude.
        double threshold = Math.Pow(10.0, TrimThresholdDb / 20.0);
        for (int i = l.Length - 1; i >= 0; i--)
            if (Math.Abs(l[i]) > threshold || Math.Abs(r[i]) > threshold) return i;
        // A fully silent render returns 0, which still yields one frame.
        return 0;
    }

    /// <summary>Every name this bank renders.</summary>
    public static readonly string[] Names =
    {
        "tap", "click", "hover", "swipe", "back", "toggle", "error",
        "confirm", "coin", "coins", "scantick", "target", "lock", "sift",
        "partlock", "phasestart", "breach", "reveal", "secure", "move_basic",
        "move_heavy", "move_tactic", "move_ult", "hit", "crit", "guard", "heal",
        "catalyst", "victory", "defeat", "equip", "fav", "deal", "swish", "settle",
        "flip", "nav", "fan", "status", "block", "ko", "model", "print", "swap", "tick",
    };
}

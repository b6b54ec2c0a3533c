/*
 * Turns a trait tree and a life fraction into colour strings and colour records, and stores named
 * pose channels. Palette fixes faded saturation, lightness and an accent hue in its constructor.
 * Each body colour then picks a hue along a gradient position u, clamps lightness, and formats a
 * CSS hsl or hsla string through JsNum. The HslColor variants repeat the same hue, clamps and
 * alpha and take their css text from the matching string method, so both forms agree. Pose maps
 * channel names to fields through matching switch statements.
 */
namespace Buddies.Core.Traits;
using Buddies.Evolution.Traits;

using System;
using System.Collections.Generic;

/// <summary>HSL colour helpers derived from a trait tree.</summary>
public sealed class Palette
{
    public readonly TraitTree T;
    public readonly double lifeF;
    public readonly double fade, sat, light;
    public readonly int accH;
    public Palette(TraitTree T_, double lifeF) { T = T_; this.lifeF = lifeF;
        // Saturation fades linearly with lifeF: lifeF 0.5 gives fade 0.92, so sat is 92% of the
        // tree's saturation. In accH, markHue % 60 binds before the additions: hue 200 and markHue
        // 75 give 200 + 150 + 15 = 365, which wraps to 5. The result stays in 0–359 only when hue
        // and markHue are non-negative.
        fade = 1 - lifeF * 0.16; sat = T_.sat * fade; light = T_.light; accH = (T_.hue + 150 + T_.markHue % 60) % 360; }
    public static Palette Of(TraitTree T, double lifeF) => new Palette(T, lifeF);
    /// <summary>
    /// Hue moves across the gradient by hueDir * hueSpread * u, plus dh. C# % keeps the sign of the
    /// dividend, so a single added 360 wraps negatives: hue 10, hueDir -1, spread 40 and u 1 give
    /// -30, which becomes 330.
    /// </summary>
    private double BodyHue(double u, double dh) { double a = (T.hue + (double)T.hueDir * T.hueSpread * u + dh) % 360.0; if (a < 0) a += 360; return a; }
    private double BodyHue(double u) { double a = (T.hue + (double)T.hueDir * T.hueSpread * u) % 360.0; if (a < 0) a += 360; return a; }
    public string BodyCol(double u) => BodyCol(u, 0);
    public string BodyCol(double u, double dl)
    {
        double h = BodyHue(u);
        // Lightness is clamped to 6–92 after adding dl; light 88 with dl 10 gives 92.
        double lt = Math.Max(6, Math.Min(92, light + dl));
        // Hue and saturation print with one decimal, while lightness prints unrounded.
        return "hsl(" + JsNum.ToFixed(h, 1) + "," + JsNum.ToFixed(sat, 1) + "%," + JsNum.ToString(lt) + "%)";
    }
    /// <summary>Colour of a body part as structured data (CSS string: <see cref="BodyCol(double)"/>).</summary>
    public HslColor BodyColor(double u, double dl) => new HslColor { h = BodyHue(u), s = sat, l = Math.Max(6, Math.Min(92, light + dl)), a = 1, css = BodyCol(u, dl) };
    public string BodyColA(double u, double dl, double a) => BodyColA(u, dl, a, 0);
    public string BodyColA(double u, double dl, double a, double dh)
    {
        double h = BodyHue(u, dh);
        double lt = Math.Max(6, Math.Min(92, light + dl));
        return "hsla(" + JsNum.ToFixed(h, 1) + "," + JsNum.ToFixed(sat, 1) + "%," + JsNum.ToString(lt) + "%," + JsNum.ToString(a) + ")";
    }
    /// <summary>Alpha-tinted body colour as structured data (CSS string: <see cref="BodyColA(double, double, double)"/>).</summary>
    public HslColor BodyColorA(double u, double dl, double a, double dh) => new HslColor { h = BodyHue(u, dh), s = sat, l = Math.Max(6, Math.Min(92, light + dl)), a = a, css = BodyColA(u, dl, a, dh) };
    public string Accent() => Accent(0, null);
    public string Accent(double dl) => Accent(dl, null);
    public string Accent(double dl, double? a)
    {
        // Accent saturation is boosted and capped: sat 50 gives 75, and sat 80 gives 108, which is
        // capped at 95. Lightness is held in 30–88, every value prints as a whole number, and
        // alpha is 1 when a is null.
        double s = Math.Min(95, sat * 1.1 + 20);
        double l = Math.Max(30, Math.Min(88, light + dl));
        return "hsla(" + JsNum.ToFixed(accH, 0) + "," + JsNum.ToFixed(s, 0) + "%," + JsNum.ToFixed(l, 0) + "%," + JsNum.ToString(a ?? 1) + ")";
    }
    /// <summary>Accent colour as structured data (CSS string: <see cref="Accent(double, double?)"/>).</summary>
    public HslColor AccentColor(double dl, double? a) => new HslColor { h = accH, s = Math.Min(95, sat * 1.1 + 20), l = Math.Max(30, Math.Min(88, light + dl)), a = a ?? 1, css = Accent(dl, a) };
    /// <summary>Five sample body colours plus accents, as a plain record.</summary>
    public Dictionary<string, object?> GoldenSample()
    {
        // Five evenly spaced gradient positions, running from the start to the end of the hue
        // spread.
        double[] us = { 0, .25, .5, .75, 1 };
        var body = new List<object?>(); var bodyLit = new List<object?>(); var bodyA = new List<object?>();
        foreach (double u in us) { body.Add(BodyCol(u, 0)); bodyLit.Add(BodyCol(u, 10)); bodyA.Add(BodyColA(u, 0, .5)); }
        return new Dictionary<string, object?> { ["accH"] = (double)accH, ["sat"] = sat, ["light"] = light, ["bodyCol"] = body,
            ["bodyColDl10"] = bodyLit, ["bodyColA"] = bodyA, ["accent"] = new List<object?> { Accent(0), Accent(10, .5), Accent(-10, null) } };
    }
}

/// <summary>Neutral held pose.</summary>
public sealed class Pose
{
    public double lean, headTilt, headDrop, crouch, squash, earDroop, earPerk, armRaise, armTuck, hop, chestUp, eyeWide, sad, grip;
    public double gait;
    /// <summary>Every pose channel; any other key throws in Get and Set.</summary>
    public static readonly string[] Keys = { "lean", "headTilt", "headDrop", "crouch", "squash", "earDroop", "earPerk",
        "armRaise", "armTuck", "hop", "chestUp", "eyeWide", "sad", "grip", "gait" };
    public double Get(string k)
    {
        switch (k)
        {
            case "lean": return lean;
            case "headTilt": return headTilt;
            case "headDrop": return headDrop;
            case "crouch": return crouch;
            case "squash": return squash;
            case "earDroop": return earDroop;
            case "earPerk": return earPerk;
            case "armRaise": return armRaise;
            case "armTuck": return armTuck;
            case "hop": return hop;
            case "chestUp": return chestUp;
            case "eyeWide": return eyeWide;
            case "sad": return sad;
            case "grip": return grip;
            case "gait": return gait;
            default: throw new ArgumentException("Pose has no channel '" + k + "'");
        }
    }
    public void Set(string k, double v)
    {
        switch (k)
        {
            case "lean": lean = v; break;
            case "headTilt": headTilt = v; break;
            case "headDrop": headDrop = v; break;
            case "crouch": crouch = v; break;
            case "squash": squash = v; break;
            case "earDroop": earDroop = v; break;
            case "earPerk": earPerk = v; break;
            case "armRaise": armRaise = v; break;
            case "armTuck": armTuck = v; break;
            case "hop": hop = v; break;
            case "chestUp": chestUp = v; break;
            case "eyeWide": eyeWide = v; break;
            case "sad": sad = v; break;
            case "grip": grip = v; break;
            case "gait": gait = v; break;
            default: throw new ArgumentException("Pose has no channel '" + k + "'");
        }
    }
    /// <summary>
    /// Add reads through Get first, so an unknown key throws before any field changes.
    /// </summary>
    public void Add(string k, double v) => Set(k, Get(k) + v);
    /// <summary>The pose as a plain record.</summary>
    public Dictionary<string, object?> ToDictionary()
    {
        // Entries follow the order of Keys, with one entry per channel.
        var d = new Dictionary<string, object?>(Keys.Length);
        foreach (string k in Keys) d[k] = Get(k);
        return d;
    }
}

/*
 * Holds one generated set of traits as public fields, filled by TraitsFor.Compute, and exposes
 * them by string key. Keys lists the trait names in a fixed order; Get maps a name to its field,
 * and ToDictionary walks Keys through Get to build a name-to-value map. Values come back boxed:
 * integer traits widened to double, flags as bool, and cacheKey as a string.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Traits;

public sealed class TraitTree
{
    /// <summary>
    /// Order here sets the order ToDictionary inserts entries; a name added here without a matching
    /// Get arm makes ToDictionary throw.
    /// </summary>
    public static readonly string[] Keys =
    {
        "hue", "hueSpread", "hueDir", "sat", "light", "limbShift", "bellyOn", "bellyShift",
        "bellyLight", "girth", "stature", "headFrac", "cheek", "blushOn", "blushHue",
        "asymEar", "asymHorn", "asymCheek", "legLen", "armLen", "furLen", "furSpike",
        "furDens", "furDroop", "furTip", "mane", "earType", "earSize", "hornType",
        "hornLen", "hornCurl", "hornBands", "hornHue", "crest", "crestHue", "eyeCount",
        "eyeSize", "eyeSpread", "irisHue", "irisHue2", "pupil", "lash", "sclera",
        "blinkRate", "blinkPhase", "browTilt", "teeth", "cacheKey", "markStyle",
        "markCount", "markHue", "markSize", "stitches", "pawSize", "claws", "tail",
        "antenna", "wingStub", "glow", "wire", "scan", "translu", "archetype",
        "archAmt", "tempo", "style", "styleAmt",
    };

    // coat
    public int hue; public double hueSpread; public int hueDir; public double sat; public double light;
    public double limbShift; public bool bellyOn; public double bellyShift; public double bellyLight;
    // body
    public double girth; public double stature; public double headFrac; public double cheek;
    /// <summary>
    /// blushHue is one of the BlushHues values when set by TraitsFor.
    /// </summary>
    public bool blushOn; public int blushHue;
    public double asymEar, asymHorn, asymCheek;
    public double legLen, armLen;
    // fur
    public double furLen, furSpike, furDens, furDroop, furTip, mane;
    // ears
    public int earType; public double earSize;
    // horn
    public int hornType; public double hornLen, hornCurl; public int hornBands, hornHue;
    // crest
    public int crest; public int crestHue;
    // eyes
    public int eyeCount; public double eyeSize, eyeSpread;
    /// <summary>
    /// Hue fields hold whole degrees, drawn between 0 and 359 by TraitsFor.
    /// </summary>
    public int irisHue, irisHue2, pupil;
    public bool lash; public double sclera;
    public double blinkRate, blinkPhase, browTilt;
    public int teeth;
    /// <summary>
    /// The only string trait, a hash text rather than a number.
    /// </summary>
    public string cacheKey;
    // soul
    public int markStyle, markCount, markHue; public double markSize; public bool stitches;
    public double pawSize; public int claws; public int tail;
    public bool antenna, wingStub;
    public double glow, wire; public bool scan; public double translu;
    // flair
    public int archetype; public double archAmt, tempo;
    /// <summary>
    /// style selects one of the style passes in TraitsFor; styleAmt is its strength.
    /// </summary>
    public int style; public double styleAmt;

    /// <summary>
    /// Boxes the named field: integer traits widen to double, so Get("hue") for hue 200 returns
    /// 200.0, flags stay bool and cacheKey stays a string; an unknown name throws
    /// ArgumentException.
    /// </summary>
    public object Get(string key) => key switch
    {
        "hue" => (double)hue, "hueSpread" => hueSpread, "hueDir" => (double)hueDir, "sat" => sat,
        "light" => light, "limbShift" => limbShift, "bellyOn" => bellyOn, "bellyShift" => bellyShift,
        "bellyLight" => bellyLight,
        "girth" => girth, "stature" => stature, "headFrac" => headFrac, "cheek" => cheek,
        "blushOn" => blushOn, "blushHue" => (double)blushHue,
        "asymEar" => asymEar, "asymHorn" => asymHorn, "asymCheek" => asymCheek,
        "legLen" => legLen, "armLen" => armLen,
        "furLen" => furLen, "furSpike" => furSpike, "furDens" => furDens, "furDroop" => furDroop,
        "furTip" => furTip, "mane" => mane,
        "earType" => (double)earType, "earSize" => earSize,
        "hornType" => (double)hornType, "hornLen" => hornLen, "hornCurl" => hornCurl,
        "hornBands" => (double)hornBands, "hornHue" => (double)hornHue,
        "crest" => (double)crest, "crestHue" => (double)crestHue,
        "eyeCount" => (double)eyeCount, "eyeSize" => eyeSize, "eyeSpread" => eyeSpread,
        "irisHue" => (double)irisHue, "irisHue2" => (double)irisHue2, "pupil" => (double)pupil,
        "lash" => lash, "sclera" => sclera, "blinkRate" => blinkRate, "blinkPhase" => blinkPhase,
        "browTilt" => browTilt, "teeth" => (double)teeth, "cacheKey" => cacheKey,
        "markStyle" => (double)markStyle, "markCount" => (double)markCount, "markHue" => (double)markHue,
        "markSize" => markSize, "stitches" => stitches, "pawSize" => pawSize,
        "claws" => (double)claws, "tail" => (double)tail,
        "antenna" => antenna, "wingStub" => wingStub,
        "glow" => glow, "wire" => wire, "scan" => scan, "translu" => translu,
        "archetype" => (double)archetype, "archAmt" => archAmt, "tempo" => tempo,
        "style" => (double)style, "styleAmt" => styleAmt,
        _ => throw new ArgumentException($"TraitTree has no key '{key}'"),
    };

    /// <summary>
    /// Presizes to Keys.Length and fills one entry per key through Get, so the map holds exactly
    /// the Keys names.
    /// </summary>
    public Dictionary<string, object> ToDictionary()
    {
        var d = new Dictionary<string, object>(Keys.Length);
        foreach (var k in Keys) d[k] = Get(k);
        return d;
    }
}

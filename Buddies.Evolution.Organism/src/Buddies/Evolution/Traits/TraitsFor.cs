/*
 * Derives a full TraitTree from a seed string by drawing each trait from the seed under its own
 * label with the Fnv helpers. Base draws come first, grouped by body part; an archetype from
 * Archetypes then pulls numeric traits toward its targets and, when strong, replaces discrete
 * ones; a style pass finally reshapes the result, with style 3 overwriting values outright.
 * Passing a non-negative style or arch forces that choice at full strength instead of drawing it.
 */
using System;

namespace Buddies.Evolution.Traits;

public static class TraitsFor
{
    // Weighted-bucket tables (rarity = weight / sum).
    static readonly double[] W_blushHue = { 5, 3, 2, 2 };
    /// <summary>
    /// Parallel to W_blushHue: the bucket index picked by TW selects the hue here, so both arrays
    /// must stay the same length; with weights summing to 12, 340 comes up about 5 in 12.
    /// </summary>
    static readonly int[] BlushHues = { 340, 18, 185, 318 };
    static readonly double[] W_earType = { 4, 3, 2, 2, 1 };
    static readonly double[] W_hornType = { 5, 4, 2, 2 };
    static readonly double[] W_crest = { 5, 3, 2 };
    /// <summary>
    /// The bucket index is the eye count itself, so 0, 1 or 2; index 1 carries 8 of 11.4 total
    /// weight, about 70%.
    /// </summary>
    static readonly double[] W_eyeCount = { 1, 8, 2.4 };
    static readonly double[] W_pupil = { 6, 2, 2 };
    static readonly double[] W_teeth = { 55, 28, 17 };
    static readonly double[] W_markStyle = { 4, 4, 3, 3, 2, 2 };
    static readonly double[] W_tail = { 5, 3, 2 };

    /// <summary>
    /// -1 for both means style and archetype are drawn from the seed.
    /// </summary>
    public static TraitTree Compute(string seed) => Compute(seed, -1, -1);

    public static TraitTree Compute(string seed, int style, int arch)
    {
        var t = new TraitTree();

        // A given style is applied at full strength 1.0; a drawn one gets a strength drawn between
        // 0.55 and 1.00.
        bool hasStyle = style >= 0;
        if (!hasStyle) style = Archetypes.StyleOf(seed);
        double styleAmt = hasStyle ? 1.0 : Fnv.TR(seed, "styleAmt", 0.55, 1.00);

        // ── COAT ──
        t.hue = Fnv.TI(seed, "hue", 0, 359);
        // Style 3 keeps only 22% of the spread, e.g. a draw of 100 becomes 22.
        t.hueSpread = Fnv.TR(seed, "hueSpread", 24, 210) * (style == 3 ? 0.22 : 1);
        // Direction is a sign only: -1 below 0.5, otherwise +1.
        t.hueDir = Fnv.T01(seed, "hueDir") < 0.5 ? -1 : 1;
        t.sat = Fnv.TR(seed, "sat", 46, 84);
        t.light = Fnv.TR(seed, "light", 44, 62);
        t.limbShift = Fnv.TR(seed, "limbShift", -70, 70);
        t.bellyOn = Fnv.T01(seed, "bellyOn") < 0.72;
        t.bellyShift = Fnv.TR(seed, "bellyShift", -120, 120);
        t.bellyLight = Fnv.TR(seed, "bellyLight", 10, 30);

        // ── BODY ──
        t.girth = Fnv.TR(seed, "girth", 0.78, 1.34);
        t.stature = Fnv.TR(seed, "stature", 0.84, 1.20);
        t.headFrac = Fnv.TR(seed, "headFrac", 0.46, 0.58);
        t.cheek = Fnv.TR(seed, "cheek", 0.25, 0.95);
        t.blushOn = Fnv.T01(seed, "blushOn") < 0.55;
        t.blushHue = BlushHues[Fnv.TW(seed, "blushHue", W_blushHue)];
        double asymMag = Fnv.TR(seed, "asym", 0.02, 0.07);
        // Maps the 0..1 draw onto -1..1 and scales by asymMag, e.g. draw 0.75 with asymMag 0.04
        // gives 0.02.
        t.asymEar = (Fnv.T01(seed, "asymEar") - 0.5) * 2 * asymMag;
        t.asymHorn = (Fnv.T01(seed, "asymHorn") - 0.5) * 2 * asymMag;
        t.asymCheek = (Fnv.T01(seed, "asymCheek") - 0.5) * 2 * asymMag;
        t.legLen = Fnv.TR(seed, "legLen", 0.72, 1.30);
        t.armLen = Fnv.TR(seed, "armLen", 0.80, 1.24);

        // ── FUR ──
        t.furLen = Fnv.TR(seed, "furLen", 0.30, 1.0);
        t.furSpike = Fnv.TR(seed, "furSpike", 0.16, 0.92);
        t.furDens = Fnv.TR(seed, "furDens", 0.55, 1.0);
        t.furDroop = Fnv.TR(seed, "furDroop", -0.35, 0.55);
        t.furTip = Fnv.TR(seed, "furTip", 0.20, 0.85);
        t.mane = Fnv.TR(seed, "mane", 0, 1);

        // ── EARS ──
        t.earType = Fnv.TW(seed, "earType", W_earType);
        t.earSize = Fnv.TR(seed, "earSize", 0.72, 1.34);

        // ── HORN ──
        t.hornType = Fnv.TW(seed, "hornType", W_hornType);
        t.hornLen = Fnv.TR(seed, "hornLen", 0.40, 1.10);
        t.hornCurl = Fnv.TR(seed, "hornCurl", -0.9, 0.9);
        t.hornBands = Fnv.TI(seed, "hornBands", 0, 6);
        t.hornHue = Fnv.TI(seed, "hornHue", 0, 359);

        // ── CREST ──
        t.crest = Fnv.TW(seed, "crest", W_crest);
        t.crestHue = Fnv.TI(seed, "crestHue", 0, 359);

        // ── EYES ──
        t.eyeCount = Fnv.TW(seed, "eyeCount", W_eyeCount);
        t.eyeSize = Fnv.TR(seed, "eyeSize", 0.80, 1.34);
        t.eyeSpread = Fnv.TR(seed, "eyeSpread", 0.78, 1.18);
        t.irisHue = Fnv.TI(seed, "irisHue", 0, 359);
        t.irisHue2 = Fnv.TI(seed, "irisHue2", 0, 359);
        t.pupil = Fnv.TW(seed, "pupil", W_pupil);
        t.lash = Fnv.T01(seed, "lash") < 0.5;
        t.sclera = Fnv.TR(seed, "sclera", 0.86, 1.00);
        t.blinkRate = Fnv.TR(seed, "blinkRate", 2.6, 5.2);
        t.blinkPhase = Fnv.TR(seed, "blinkPhase", 0, 1);
        t.browTilt = Fnv.TR(seed, "browTilt", -0.25, 0.35);
        t.teeth = Fnv.TW(seed, "teeth", W_teeth);

        // ── SOUL ──
        t.cacheKey = Fnv.Fnv1aHexJs(seed + ":coat");
        t.markStyle = Fnv.TW(seed, "markStyle", W_markStyle);
        t.markCount = Fnv.TI(seed, "markCount", 3, 11);
        t.markHue = Fnv.TI(seed, "markHue", 0, 359);
        t.markSize = Fnv.TR(seed, "markSize", 0.50, 1.40);
        t.stitches = Fnv.T01(seed, "stitches") < 0.24;
        t.pawSize = Fnv.TR(seed, "pawSize", 0.82, 1.30);
        t.claws = Fnv.TI(seed, "claws", 0, 3);
        t.tail = Fnv.TW(seed, "tail", W_tail);
        t.antenna = Fnv.T01(seed, "antenna") < 0.17;
        t.wingStub = Fnv.T01(seed, "wingStub") < 0.13;
        t.glow = Fnv.TR(seed, "glow", 0.30, 1.00);
        t.wire = Fnv.TR(seed, "wire", 0, 0.55);
        t.scan = Fnv.T01(seed, "scan") < 0.30;
        t.translu = Fnv.TR(seed, "translu", 0, 0.42);

        // ── FLAIR ──
        bool hasArch = arch >= 0;
        t.archetype = hasArch ? arch : Archetypes.ArchOf(seed);
        t.archAmt = hasArch ? 1.0 : Fnv.TR(seed, "archAmt", 0.6, 1.0);
        // An explicit arch must be a valid index into Archetypes.ARCH.
        Arch a = Archetypes.ARCH[t.archetype];
        double amt = t.archAmt;
        // Above 0.78 enables discrete overrides; a forced archetype at 1.0 always qualifies.
        bool strong = amt > 0.78;

        // numeric tendencies — pull toward target by amount; fur and mane only grow
        t.headFrac = Ta(t.headFrac, a.hf, amt);
        t.girth = Ta(t.girth, a.girth, amt);
        t.stature = Ta(t.stature, a.stature, amt);
        t.legLen = Ta(t.legLen, a.leg, amt);
        t.armLen = Ta(t.armLen, a.arm, amt);
        t.eyeSize = Ta(t.eyeSize, a.eye, amt);
        t.eyeSpread = Ta(t.eyeSpread, a.spread, amt);
        // The target is the larger of the current value and the archetype's, so the pull never
        // lowers fur length or mane.
        if (a.fur.HasValue) t.furLen = Archetypes.Mix(t.furLen, Math.Max(t.furLen, a.fur.Value), amt);
        if (a.mane.HasValue) t.mane = Archetypes.Mix(t.mane, Math.Max(t.mane, a.mane.Value), amt);
        t.cheek = Ta(t.cheek, a.cheek, amt);
        t.earSize = Ta(t.earSize, a.earSize, amt);
        // Tempo starts from a neutral 1.0 rather than a seeded draw.
        t.tempo = Archetypes.Mix(1.0, a.tempo, amt);

        // discrete overrides — each ONLY when strongly featured (strong archetype)
        if (strong)
        {
            // Runs before the style pass; style 3 still overwrites hornType, eyeCount and tail
            // afterwards.
            if (a.ear.HasValue) t.earType = a.ear.Value;
            if (a.horn.HasValue) t.hornType = a.horn.Value;
            if (a.eyeN.HasValue) t.eyeCount = a.eyeN.Value;
            if (a.tail.HasValue) t.tail = a.tail.Value;
        }
        // Remembered so styles 0 and 1 leave an archetype-set horn alone.
        bool hornAppliedStrong = strong && a.horn.HasValue;

        // ── STYLE pass ──
        bool fStrong = styleAmt > 0.78;
        // A style outside 0..3 matches no case and leaves the traits as the archetype left them.
        switch (style)
        {
            case 0: // dense, lush, richly-hued fur
                // Max-based targets never sit below the current value: furLen 0.8 gives target
                // 0.8, furLen 0.4 gives target 0.66.
                t.furLen = To(t.furLen, Math.Max(t.furLen, 0.66), styleAmt);
                t.furDens = To(t.furDens, Math.Max(t.furDens, 0.82), styleAmt);
                t.hueSpread = To(t.hueSpread, Math.Max(t.hueSpread, 95), styleAmt);
                t.sat = To(t.sat, Math.Max(t.sat, 64), styleAmt);
                t.mane = To(t.mane, Math.Max(t.mane, 0.45), styleAmt);
                t.eyeSize = To(t.eyeSize, Math.Max(t.eyeSize, 1.02), styleAmt);
                t.wire = To(t.wire, 0, styleAmt);
                // Strong style 0 gives a hornless result horn type 1 unless the archetype fixed
                // the horn.
                if (fStrong && t.hornType == 0 && !hornAppliedStrong) t.hornType = 1;
                break;
            case 1: // sharp, bright, translucent
                // Targets here are relative to the current value, so fur shrinks toward 26% of its
                // length.
                t.furLen = To(t.furLen, t.furLen * 0.26, styleAmt);
                t.furDens = To(t.furDens, t.furDens * 0.6, styleAmt);
                t.wire = To(t.wire, 0.55, styleAmt);
                t.translu = To(t.translu, 0.62, styleAmt);
                t.glow = To(t.glow, 1.0, styleAmt);
                t.sat = To(t.sat, 78, styleAmt);
                t.light = To(t.light, 58, styleAmt);
                t.hueSpread = To(t.hueSpread, Math.Max(t.hueSpread, 120), styleAmt);
                if (fStrong)
                {
                    t.markStyle = 4;
                    t.scan = true;
                    // Horn type 3 is kept; any other horn is removed unless the archetype fixed
                    // it.
                    if (t.hornType != 3 && !hornAppliedStrong) t.hornType = 0;
                }
                break;
            case 2: // dark, glowing, with large markings
                t.furLen = To(t.furLen, t.furLen * 0.52, styleAmt);
                t.light = To(t.light, 22, styleAmt);
                t.sat = To(t.sat, 28, styleAmt);
                t.glow = To(t.glow, Math.Max(t.glow, 0.8), styleAmt);
                t.wire = To(t.wire, 0, styleAmt);
                t.markSize = To(t.markSize, Math.Max(t.markSize, 1.15), styleAmt);
                t.hueSpread = To(t.hueSpread, Math.Max(t.hueSpread, 100), styleAmt);
                t.translu = To(t.translu, 0.08, styleAmt);
                if (fStrong)
                {
                    t.markStyle = 3;
                    t.stitches = true;
                    t.scan = false;
                    // Raises the mark count to at least 7 but never lowers it.
                    t.markCount = Math.Max(t.markCount, 7);
                }
                break;
            case 3: // pale, translucent, almost bare
                // Assigns directly without styleAmt, overriding archetype choices including a
                // fixed horn, so style 3 applies at full force whatever its strength.
                t.furLen *= 0.10;
                t.furDens *= 0.4;
                t.markStyle = 0;
                t.hornType = 0;
                t.crest = 0;
                t.sat = 26;
                t.wire = 0;
                t.eyeCount = 1;
                t.translu = 0.34;
                t.tail = 0;
                break;
        }

        // Records the style actually used, drawn or given, alongside its strength.
        t.style = style;
        t.styleAmt = styleAmt;
        return t;
    }

    /// Mixes cur toward the target by amt when a target is set; otherwise keeps cur.
    static double Ta(double cur, double? tgt, double amt) =>
        tgt is double x ? Archetypes.Mix(cur, x, amt) : cur;

    /// Mixes cur toward target by amt.
    static double To(double cur, double target, double amt) => Archetypes.Mix(cur, target, amt);
}

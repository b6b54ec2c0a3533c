/*
 * Of reads the TraitTree once and returns a new BodySpec built in a single object initializer. Or
 * and Clamp are its only helpers, and sat and light are divided by 100.
 */
namespace Buddies.Core.Traits;
using Buddies.Evolution.Traits;

/// <summary>Maps a TraitTree onto a BodySpec: zero values fall back to defaults, ear types are remapped
/// and fur length is rescaled to 0..1.</summary>
public static class Bridge
{
   /// <summary>Trait ear type to render ear index.</summary>
   public static readonly int[] EAR_MAP = { 3, 0, 2, 1, 4 };

   /// <summary>
   /// Only an exact zero counts as missing. A trait deliberately set to 0 in girth, stature,
   /// pawSize, eyeSize, eyeSpread or earSize still renders as 1.
   /// </summary>
   static double Or(double x, double d) => x == 0 ? d : x;
   static double Clamp(double v, double a, double b) => v < a ? a : (v > b ? b : v);

   /// <summary>
   /// Worked cases: eyeCount 5 gives 3 eyes and -2 gives 1. earType 0 maps to ear 3, and 7 falls to
   /// 0. furLen 0.65 gives fur 0.5. hueDir 0 is treated as 1, leaving hueSpread unchanged.
   /// </summary>
   public static BodySpec Of(TraitTree T) => new BodySpec
   {
      hue = Or(T.hue, 0),         sat = T.sat / 100.0,        light = T.light / 100.0,
      hueSpread = T.hueSpread * Or(T.hueDir, 1), glow = Or(T.glow, 0),
      girth = Or(T.girth, 1),     stature = Or(T.stature, 1), pawSize = Or(T.pawSize, 1), limbShift = Or(T.limbShift, 0),
      fur = Clamp((T.furLen - 0.3) / 0.7, 0, 1),   // fur length 0.3..1.0 maps to 0..1
      furDens = T.furDens, furSpike = T.furSpike, furTip = T.furTip, furDroop = Or(T.furDroop, 0), mane = Or(T.mane, 0),
      eyes = (int)Clamp(T.eyeCount + 1, 1, 3), eyeSize = Or(T.eyeSize, 1), eyeSpread = Or(T.eyeSpread, 1),
      irisHue = T.irisHue, irisHue2 = T.irisHue2, pupil = T.pupil, sclera = T.sclera, browTilt = Or(T.browTilt, 0),
      teeth = T.teeth, cheek = Or(T.cheek, 0), blushOn = T.blushOn, blushHue = T.blushHue,
      ear = T.earType >= 0 && T.earType < EAR_MAP.Length ? EAR_MAP[T.earType] : 0, earSize = Or(T.earSize, 1),
      horn = T.hornType, hornLen = T.hornLen, hornCurl = Or(T.hornCurl, 0), hornHue = T.hornHue,
      tail = T.tail, antenna = T.antenna,
      markStyle = T.markStyle, markHue = T.markHue, markCount = T.markCount,
      crest = T.crest, crestHue = T.crestHue,
      wingStub = T.wingStub,
      stitches = T.stitches, scan = T.scan, wire = Or(T.wire, 0),
      cacheKey = string.IsNullOrEmpty(T.cacheKey) ? "k" : T.cacheKey
   };
}

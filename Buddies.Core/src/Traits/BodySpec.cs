/*
 * Holds every render value as a public field and exposes each one by string name, so callers can
 * read the spec generically. Keys names each field, Get maps a name to its boxed value, and
 * ToDictionary walks Keys through Get. A name added to Keys without a matching case in Get
 * therefore makes ToDictionary throw.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Core.Traits;

/// <summary>Flat render description with string-keyed access to every value.</summary>
public sealed class BodySpec
{
   public double hue, sat, light, hueSpread, glow, girth, stature, pawSize, limbShift;
   public double fur, furDens, furSpike, furTip, furDroop, mane;
   public int eyes; public double eyeSize, eyeSpread, irisHue, irisHue2; public int pupil; public double sclera, browTilt;
   public int teeth; public double cheek; public bool blushOn; public double blushHue;
   public int ear; public double earSize;
   public int horn; public double hornLen, hornCurl, hornHue;
   public int tail; public bool antenna;
   public int markStyle; public double markHue; public int markCount;
   public int crest; public double crestHue;
   public bool wingStub;
   public bool stitches; public bool scan; public double wire;
   public string cacheKey;

   /// <summary>
   /// Names in the order ToDictionary reads them. Each must match a case in Get exactly, because
   /// the switch compares strings case-sensitively.
   /// </summary>
   public static readonly string[] Keys =
   {
      "hue","sat","light","hueSpread","glow","girth","stature","pawSize","limbShift",
      "fur","furDens","furSpike","furTip","furDroop","mane",
      "eyes","eyeSize","eyeSpread","irisHue","irisHue2","pupil","sclera","browTilt",
      "teeth","cheek","blushOn","blushHue",
      "ear","earSize","horn","hornLen","hornCurl","hornHue","tail","antenna",
      "markStyle","markHue","markCount","crest","crestHue",
      "wingStub","stitches","scan","wire","cacheKey"
   };

   public object Get(string key)
   {
      switch (key)
      {
         case "hue": return hue; case "sat": return sat; case "light": return light;
         case "hueSpread": return hueSpread; case "glow": return glow; case "girth": return girth;
         case "stature": return stature; case "pawSize": return pawSize; case "limbShift": return limbShift;
         case "fur": return fur; case "furDens": return furDens; case "furSpike": return furSpike;
         case "furTip": return furTip; case "furDroop": return furDroop; case "mane": return mane;
         // Integer fields are cast to double before boxing, so callers get a boxed double for
         // eyes, pupil, teeth, ear, horn, tail, markStyle, markCount and crest. Bools and cacheKey
         // keep their own types.
         case "eyes": return (double)eyes; case "eyeSize": return eyeSize; case "eyeSpread": return eyeSpread;
         case "irisHue": return irisHue; case "irisHue2": return irisHue2; case "pupil": return (double)pupil;
         case "sclera": return sclera; case "browTilt": return browTilt;
         case "teeth": return (double)teeth; case "cheek": return cheek; case "blushOn": return blushOn; case "blushHue": return blushHue;
         case "ear": return (double)ear; case "earSize": return earSize;
         case "horn": return (double)horn; case "hornLen": return hornLen; case "hornCurl": return hornCurl; case "hornHue": return hornHue;
         case "tail": return (double)tail; case "antenna": return antenna;
         case "markStyle": return (double)markStyle; case "markHue": return markHue; case "markCount": return (double)markCount;
         case "crest": return (double)crest; case "crestHue": return crestHue;
         case "wingStub": return wingStub; case "stitches": return stitches; case "scan": return scan; case "wire": return wire;
         case "cacheKey": return cacheKey;
      }
      // Any key not matched above ends here, including one that differs only in letter case.
      throw new ArgumentException($"BodySpec has no key '{key}'");
   }

   public Dictionary<string, object> ToDictionary()
   {
      // Sized to Keys.Length because it gets one entry per key.
      var d = new Dictionary<string, object>(Keys.Length);
      foreach (var k in Keys) d[k] = Get(k);
      return d;
   }
}

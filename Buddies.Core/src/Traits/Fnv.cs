using System;
using System.Globalization;

namespace Buddies.Core.Traits;

/// <summary>FNV-1a (32-bit) over UTF-16 code units; characters outside the BMP are hashed as their surrogate pairs.</summary>
public static class Fnv
{
   /// <summary>
   /// 32-bit FNV offset basis and prime. Changing either changes every seed's look.
   /// </summary>
   const uint Offset = 2166136261;
   const uint Prime = 16777619;

   public static uint Fnv1a(string s)
   {
      uint h = Offset;
      // Each UTF-16 char is mixed in whole, not as bytes. Results therefore differ from byte-wise
      // FNV over UTF-8 for non-ASCII text.
      foreach (char ch in s)
      {
         h ^= ch;
         // uint multiplication wraps modulo 2^32 in the default unchecked context, which the hash
         // relies on.
         h *= Prime;
      }
      return h;
   }

   /// <summary>
   /// Always 8 digits. For example, 0x00ab12cd gives "00ab12cd", while Fnv1aHexJs gives "ab12cd".
   /// </summary>
   public static string Fnv1aHex8(string s) => Fnv1a(s).ToString("x8", CultureInfo.InvariantCulture);

   /// <summary>Hex without left-zero padding.</summary>
   public static string Fnv1aHexJs(string s) => Fnv1a(s).ToString("x", CultureInfo.InvariantCulture);

   /// <summary>[0, 1) from the hash of "seed:name".</summary>
   public static double T01(string seed, string name) => Fnv1a(seed + ":" + name) / 4294967296.0;

   /// <summary>
   /// lo is reachable and hi is not, because T01 never reaches 1.
   /// </summary>
   public static double TR(string seed, string name, double lo, double hi) => lo + T01(seed, name) * (hi - lo);

   /// <summary>Whole number in lo..hi, hi inclusive.</summary>
   public static int TI(string seed, string name, int lo, int hi) => lo + (int)Math.Floor(T01(seed, name) * (hi - lo + 1 - 1e-9));

   /// <summary>Weighted pick by cumulative weight walk.</summary>
   public static int TW(string seed, string name, double[] weights)
   {
      // A zero-weight entry is never chosen, because r has already reached <= 0 at an earlier
      // entry.
      double r = T01(seed, name);
      double t = 0;
      for (int w = 0; w < weights.Length; w++) t += weights[w];
      r *= t;
      for (int i = 0; i < weights.Length; i++)
      {
         r -= weights[i];
         if (r <= 0) return i;
      }
      // Catches rounding leftovers after the walk and returns the last entry.
      return weights.Length - 1;
   }
}

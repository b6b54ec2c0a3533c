/*
 * Taste -- what each mind likes to look at, settled from its genome seed
 * alone: a hue, a stature, a colour preference and a shelf order.
 */

namespace Buddies.Evolution.Organism {
  using System;

  public sealed class Taste {
    private const uint TASTE_SALT = 0x7A3D91C5u;

    /// <summary>"The hue it likes": 0..359.</summary>
    public int Hue;
    public int Colour;
    public int Order;
    public int Stature;

    /// <summary>
    /// Only ever a function of GenomeSeed, and the Sim keeps the first
    /// answer.
    /// </summary>
    public static Taste Of(Sim sim) {
      // A null sim gets a fresh all-zero Taste, which is not cached anywhere.
      if (sim == null) return new Taste();
      // The first answer is kept on the Sim, so a later change to GenomeSeed is not seen here.
      if (sim.TasteCache != null) return sim.TasteCache;
      Taste t = OfSeed(sim.GenomeSeed);
      sim.TasteCache = t;
      return t;
    }

    public static Taste OfSeed(string seed) {
      Taste t = new Taste();
      string s = seed ?? "";
      // Scales a [0,1) draw so the floor stays within 0..359; a draw of 0.9999 gives 359.
      t.Hue = (int)Math.Floor(T01(s, "hue") * 359.999999999);
      // The 0.84 terms cancel, so this is the stature draw times 255 rounded to nearest: a draw of
      // 0.5 gives 128.
      int stat = (int)Math.Floor((0.84 + T01(s, "stature") * 0.36 - 0.84)
                                 / 0.36 * 255.0 + 0.5);
      // Keeps Stature inside one byte.
      t.Stature = stat < 0 ? 0 : stat > 255 ? 255 : stat;

      uint bits = Hs(s);
      // Three colour kinds, matching TasteColour NEAR, COMPLEMENT and RAINBOW.
      t.Colour = (int)(bits % 3u);
      Nature nat = Nature.OfSeed(s);
      // True for two of the three residues, so the lean holds about two times in three.
      bool lean = ((bits >> 5) % 3u) < 2u;
      switch (nat.Personality) {
        case "DEFENSIVE": case "TACTICAL": t.Order = lean ? 0 : 1; break;
        case "AGGRESSIVE":                 t.Order = lean ? 1 : 0; break;
        // Other personalities take an even tidy or eclectic split from a different bit of the same
        // hash.
        default:                           t.Order = ((bits >> 9) % 2u) == 0 ? 0 : 1; break;
      }
      return t;
    }

    /// <summary>
    /// FNV-1a over "seed:name", so each named trait draws independently from one seed; the result
    /// is in [0,1).
    /// </summary>
    private static double T01(string seed, string name) {
      uint h = 0x811C9DC5u;
      string key = seed + ":" + name;
      for (int i = 0; i < key.Length; i++) { h ^= key[i]; h *= 0x01000193u; }
      return h / 4294967296.0;
    }

    /// <summary>
    /// Same FNV step as T01 but with another starting value, finished with Fmix32.
    /// </summary>
    private static uint Hs(string seed) {
      uint h = 4213246976u;
      for (int i = 0; i < seed.Length; i++) { h ^= seed[i]; h *= 0x01000193u; }
      return Rng.Fmix32(h);
    }

    /// <summary>"keeps a tidy shelf -- loves colours close to its own".</summary>
    public static string Words(Taste t) {
      string colour = t.Colour == TasteColour.NEAR
        ? "loves colours close to its own"
        : t.Colour == TasteColour.COMPLEMENT
          ? "loves colours opposite its own"
          : "loves every colour together";
      return (t.Order == TasteOrder.TIDY ? "keeps a tidy shelf" : "keeps an eclectic shelf")
             + " -- " + colour;
    }
  }
}

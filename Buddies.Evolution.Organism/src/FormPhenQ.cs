/*
 * Holds the 2^30 fixed-point values derived from one FormPhen's raw gene bytes. Static setup runs
 * first: the field initializers resolve layout indices by tree key, then the static constructor
 * fills each range field's fixed-point low end and span. Of reads the body, weapon, growth and
 * budget arrays directly and scales the trait fields through ByteQ, which needs those tables.
 */
using Buddies.Evolution;

namespace Buddies.Evolution.Organism {
  /// <summary>The fixed-point (2^30) values derived once per FormPhen.</summary>
  public sealed class FormPhenQ {
    public long AdultMass, LimbLen, LimbGirth, TailLen, Elongation, SegGirth0;
    public long Spines, Jaws, TailClub, BWeapon, WingExp;
    public int Claws, SpinesByte, JawsByte;

    // The trait-tree genes, decoded once.
    public long Girth, Stature, PawSize, Tempo, LegLen;
    public long FurLen, FurDens, FurSpike, Wire, Translu;
    public long Glow;
    public long HeadFrac, HornLen, EyeSize;
    public int Hue;
    public int EyeCount, HornType, Teeth;
    public bool Antenna, Scan;

    static readonly long[][] LO = new long[8][];
    static readonly long[][] SPAN = new long[8][];

    // Layout indices of the fields read below, found by their tree key.
    static readonly int I_GIRTH = Idx(4, "girth"), I_STATURE = Idx(4, "stature");
    static readonly int I_PAW = Idx(4, "pawSize"), I_TEMPO = Idx(4, "tempo"), I_LEGLEN = Idx(4, "legLen");
    static readonly int I_FURLEN = Idx(2, "furLen"), I_FURDENS = Idx(2, "furDens"), I_FURSPIKE = Idx(2, "furSpike");
    static readonly int I_WIRE = Idx(2, "wire"), I_TRANSLU = Idx(2, "translu"), I_SCAN = Idx(2, "scan");
    static readonly int I_GLOW = Idx(3, "glow"), I_HUE = Idx(3, "hue");
    static readonly int I_HEADFRAC = Idx(1, "headFrac"), I_HORNLEN = Idx(1, "hornLen"), I_EYESIZE = Idx(1, "eyeSize");
    static readonly int I_EYECOUNT = Idx(1, "eyeCount"), I_HORNTYPE = Idx(1, "hornType");
    static readonly int I_TEETH = Idx(1, "teeth"), I_ANTENNA = Idx(1, "antenna");

    static FormPhenQ() {
      for (int s = 0; s < 8; s++) {
        FormField[] L = FormGenes.LAYOUT[s];
        LO[s] = new long[L.Length]; SPAN[s] = new long[L.Length];
        for (int i = 1; i < L.Length; i++) {
          // Only range fields (Kind 4) get a low end and span; the others keep zeros.
          if (L[i].Kind != 4) { continue; }
          LO[s][i] = ExactBoundary.FromDouble(L[i].PLo);
          SPAN[s][i] = ExactBoundary.FromDouble(L[i].PHi) - LO[s][i];
        }
      }
    }
    static int Idx(int shape, string tree) {
      FormField[] L = FormGenes.LAYOUT[shape];
      for (int i = 1; i < L.Length; i++) { if (L[i].Tree == tree) { return i; } }
      // Thrown during type initialization, so first use of the class fails with a
      // TypeInitializationException wrapping this.
      throw new System.InvalidOperationException("FormPhenQ: no field '" + tree + "' in " + FormGenes.SHAPE_NAMES[shape]);
    }

    /// <summary>A range field's byte as its 2^30 value: lo + span*b/255, rounded.</summary>
    public static long ByteQ(int shape, int i, int b) {
      // checked makes an oversized product throw OverflowException rather than wrap.
      long product = checked(b * SPAN[shape][i]);
      // For a 0..1 field, byte 128 gives 128*2^30/255, about 538976288.125, so 538976288.
      long t = ExactMath.DivRound(product, 255L);
      return LO[shape][i] + t;
    }
    static long B(FormPhen p, int shape, int i) { return ByteQ(shape, i, p.Vals[shape][i]); }

    public static FormPhenQ Of(FormPhen p) {
      var f = new FormPhenQ();
      int[] body = p.Vals[0], first = p.Vals[6], growth = p.Vals[5], defence = p.Vals[4];
      // Same value FormPhen holds as the double AdultMass (byte/100), so Classify can use this
      // cached value when handed the adult mass.
      f.AdultMass = ExactMath.Ratio(growth[1], 100L);
      // Shifting by 23 is byte/128 in 2^30 units: 128 << 23 = 2^30, which is 1.0.
      f.LimbLen = (long)body[26] << 23;
      f.LimbGirth = (long)body[27] << 23;
      f.TailLen = (long)body[24] << 23;
      f.Elongation = ExactMath.Ratio(body[25], 255L);
      // With no segments the first segment's girth is zero rather than read.
      f.SegGirth0 = p.Segments > 0 ? (long)body[18] << 23 : 0;
      f.Claws = first[1];
      f.SpinesByte = first[2]; f.JawsByte = first[3];
      f.Spines = ExactMath.Ratio(first[2], 255L);
      f.Jaws = ExactMath.Ratio(first[3], 255L);
      f.TailClub = ExactMath.Ratio(first[4], 255L);
      f.BWeapon = ExactMath.Ratio(defence[13], 100L);
      // FormPhen reads this byte as BWing over 100; here it is over 150 and becomes the mass
      // exponent in WingLiftQ.
      f.WingExp = ExactMath.Ratio(defence[14], 150L);
      f.Girth = B(p, 4, I_GIRTH);
      f.Stature = B(p, 4, I_STATURE);
      f.PawSize = B(p, 4, I_PAW);
      f.Tempo = B(p, 4, I_TEMPO);
      f.LegLen = B(p, 4, I_LEGLEN);
      f.FurLen = B(p, 2, I_FURLEN);
      f.FurDens = B(p, 2, I_FURDENS);
      f.FurSpike = B(p, 2, I_FURSPIKE);
      f.Wire = B(p, 2, I_WIRE);
      f.Translu = B(p, 2, I_TRANSLU);
      // Flags and counts are read as raw bytes, not scaled through ByteQ.
      f.Scan = p.Vals[2][I_SCAN] != 0;
      f.Glow = B(p, 3, I_GLOW);
      f.Hue = p.Vals[3][I_HUE];
      f.HeadFrac = B(p, 1, I_HEADFRAC);
      f.HornLen = B(p, 1, I_HORNLEN);
      f.EyeSize = B(p, 1, I_EYESIZE);
      int[] engram = p.Vals[1];
      f.EyeCount = engram[I_EYECOUNT];
      f.HornType = engram[I_HORNTYPE];
      f.Teeth = engram[I_TEETH];
      f.Antenna = engram[I_ANTENNA] != 0;
      return f;
    }
  }
}

using System;
using System.Globalization;
using System.Text;
using Buddies.Evolution.Traits;
using static Buddies.Evolution.Organism.FormGenes;
using static Buddies.Evolution.Organism.JsNum;

namespace Buddies.Evolution.Organism {
  // FormGenome: whether a genome or a life is a form body.
  public static class FormGenome {
    /// <summary>
    /// Only version 34 genomes are form genomes.
    /// </summary>
    public static bool Is(Genome g) { return g != null && g.Meta != null && g.Meta.GenomeVersion == 34; }
    public static bool Is(Sim s) { return s != null && s.Form != null; }
  }

  /// <summary>What shaped a body: its decoded genes and every number the derived world
  /// reads. Cached on the life and never saved.</summary>
  public sealed class FormPhen {
    // The raw values, one array per form gene, in the order of FormGenes.SHAPE_NAMES.
    public readonly int[][] Vals = new int[8][];

    // Body plan.
    public int Segments;           // 1..4
    public readonly int[] Pairs = new int[4];
    public readonly int[,] Kind = new int[4, 2];         // limb kind per segment per side
    public readonly float[] SegLen = new float[4];
    public readonly float[] SegGirth = new float[4];
    public int Cover;
    public int Tail;
    public float TailLen, Elongation;
    public float LimbLen, LimbGirth, Neck;
    public int LegPairs, ArmPairs, WingPairs, FinPairs, LimbSets;
    public int Claws;              // the claw byte, 0..255
    public float Spines, Jaws, TailClub; // 0..1
    public float BHead, BLimb, BWeapon, BWing;  // the per-body budgets

    // Growth.
    public double AdultMass, AdultSize, GrowthRate, GhSens, Neoteny;

    // Markings.
    public float PatFeed, PatKill, PatScale, PatContrast;
    public int PatHue;
    public int PatKind;          // PAT_*

    // Engram.
    public int SireGain, CarrierGain, AssessClear, Match, Persistence, StatusPref;

    // The trait tree, projected.
    public TraitTree Traits;

    /// <summary>How many of the eight form genes were absent or the wrong size and fell
    /// back to their defaults. Each one is traced.</summary>
    public int Missing;

    // The fixed-point derived quantities.
    public FormPhenQ Q;

    public static readonly long WING_LIFT_Q = ExactMath.Ratio(140L, 100L);
    public const double WING_LIFT = 1.4;
    public const int ELONG_HIGH = 160;    // elongation byte from which a limbless body is elongated
    public const int SHORT_LIMB = 104;    // limb length byte up to which a heavy body is a monolith
    public static readonly long MONO_MASS_Q = ExactMath.Ratio(125L, 100L);
    public const double MONO_MASS = 1.25; // mass above which a short-limbed body is a monolith
    public static readonly long MASS_FLOOR_Q = 1073L;

    // The feed and kill rate bands the marking bytes decode into.
    public const double FEED_LO = 0.01;
    public const double FEED_HI = 0.08;
    public const double KILL_LO = 0.045;
    public const double KILL_HI = 0.07;
    // Contrast below this byte renders no marking.
    public const int CONTRAST_FLOOR = 16;

    public const int PAT_NONE = 0, PAT_SPOTS = 1, PAT_STRIPES = 2, PAT_LABYRINTH = 3;
    public static readonly string[] PATTERN_NAMES = { "none", "spots", "stripes", "labyrinth" };

    public static FormPhen Express(Genome g) {
      var p = new FormPhen();
      if (g != null && g.Genes != null) {
        for (int i = 0; i < g.Genes.Count; i++) {
          Gene gene = g.Genes[i];
          if (gene.Type != GeneType.Form) { continue; }
          int shape = FormGenes.ShapeOf(gene.Vals);
          // The first gene of each shape with the right length wins; duplicates and wrong-sized
          // genes are ignored and later count as missing.
          if (shape < 0 || p.Vals[shape] != null || gene.Vals.Length != FormGenes.LenOf(shape)) { continue; }
          p.Vals[shape] = gene.Vals;
        }
      }
      for (int s = 0; s < 8; s++) {
        if (p.Vals[s] != null) { continue; }
        p.Missing = p.Missing + 1;
        p.Vals[s] = FormGenes.Defaults(s);
        string skew = FormGenes.SHAPE_NAMES[s];
        // One trace for each missing shape; the body is still built, from that shape's defaults.
        MindTrace.Hit(null, "form genome without a " + skew + " gene -- its defaults");
      }
      p.Decode();
      return p;
    }

    /// <summary>A life's shape: the cache, else expressed from the genome.</summary>
    public static FormPhen Of(Sim sim) {
      FormLife l = sim != null ? sim.Form : null;
      if (l == null) { return null; }
      // Expressed once and cached on the life; the phenotype is never saved, so after a load it is
      // rebuilt from the genome.
      return l.Phen != null ? l.Phen : (l.Phen = Express(sim.Genome));
    }

    void Decode() {
      int[] body = Vals[0];
      Segments = body[1];
      Cover = body[22];
      Tail = body[23];
      for (int s = 0; s < 4; s++) {
        // Segments past Segments get zero pairs, lengths and limbs, so a count from 1 to 4 leaves
        // the later slots empty.
        bool on = s < Segments;
        Pairs[s] = on ? body[2 + s] : 0;
        SegLen[s] = on ? body[14 + s] / 128f : 0f;
        SegGirth[s] = on ? body[18 + s] / 128f : 0f;
        for (int k = 0; k < 2; k++) {
          // A slot k counts only while k is below that segment's pair count, so the count gates
          // which limb bytes are read.
          int kind = (on && k < Pairs[s]) ? body[6 + 2 * s + k] : 0;
          Kind[s, k] = kind;
          if (kind == 1) { LegPairs++; }
          else if (kind == 2) { ArmPairs++; }
          else if (kind == 3) { WingPairs++; }
          else if (kind == 4) { FinPairs++; }
          // LimbSets counts every non-empty side slot, whatever its kind.
          if (kind != 0) { LimbSets++; }
        }
      }
      TailLen = body[24] / 128f;
      Elongation = body[25] / 255f;
      LimbLen = body[26] / 128f;
      LimbGirth = body[27] / 128f;
      Neck = body[28] / 128f;

      // Weapons.
      int[] weapon = Vals[6];
      Claws = weapon[1];
      Spines = weapon[2] / 255f;
      Jaws = weapon[3] / 255f;
      TailClub = weapon[4] / 255f;

      // Growth.
      int[] growth = Vals[5];
      AdultMass = growth[1] / 100.0;
      // The size is the cube root of the mass; a mass byte of 800 gives 8.0 and a size of 2.
      AdultSize = Math.Pow(AdultMass, 1.0 / 3.0);
      GrowthRate = growth[2] / 128.0;
      GhSens = growth[3] / 128.0;
      Neoteny = growth[4] / 128.0;

      int[] investment = Vals[4];
      BHead = investment[11] / 100f;
      BLimb = investment[12] / 100f;
      BWeapon = investment[13] / 100f;
      BWing = investment[14] / 100f;

      // Markings, from the feed and kill rate bytes.
      int[] patho = Vals[3];
      PatFeed = (float)(FEED_LO + patho[13] / 255d * KILL_HI);
      PatKill = (float)(KILL_LO + patho[14] / 255d * (KILL_HI - KILL_LO));
      PatScale = (float)FormGenes.Dec(FormGenes.LAYOUT[2][9], patho[15]);
      // Index 16 is the contrast byte, and that index happens to equal CONTRAST_FLOOR.
      PatContrast = patho[CONTRAST_FLOOR] / 255f;
      PatHue = patho[17];
      PatKind = PatternKind(patho[13], patho[14], patho[CONTRAST_FLOOR]);

      int[] engram = Vals[7];
      SireGain = engram[1];
      CarrierGain = engram[2];
      AssessClear = engram[3];
      Match = engram[4];
      Persistence = engram[5];
      StatusPref = engram[6];

      // The trait tree, projected from every field that names a tree key.
      int[] coat = Vals[2];
      int[] colour = Vals[3];
      TraitTree tt = new TraitTree();
      foreach (int shape in new int[] { 1, 2, 3, 4, 6 }) {
        FormField[] layout = LAYOUT[shape];
        int[] vals = Vals[shape];
        for (int i = 1; i < layout.Length; i++) {
          if (layout[i].Tree == null) { continue; }
          SetTree(tt, layout[i].Tree, Dec(layout[i], vals[i]));
        }
      }
      // The tail key is capped at 2, whatever the tail byte holds.
      tt.tail = Math.Min(2, Tail);
      var key = new StringBuilder(160);
      key.Append("VB-COAT");
      foreach (int v in coat) { key.Append(',').Append(v); }
      foreach (int v in colour) { key.Append(',').Append(v); }
      // The coat and colour bytes are hashed into a hex key, so any two bodies with the same coat
      // and colour bytes share it.
      tt.cacheKey = Rng.Fnv1a(key.ToString()).ToString("x", CultureInfo.InvariantCulture);
      this.Traits = tt;
      // Q is derived last, once the phenotype fields above it are set.
      Q = FormPhenQ.Of(this);
    }

    /// <summary>Sets the TraitTree field a layout key names to the decoded value. An
    /// unknown key throws.</summary>
    static void SetTree(TraitTree t, string key, double x) {
      // Whole-number keys take the rounded value, and flag keys take any non-zero value as on.
      int i = (int)Math.Round(x);
      bool b = x != 0;
      switch (key) {
        case "hue": t.hue = i; break;
        case "hueSpread": t.hueSpread = x; break;
        case "hueDir": t.hueDir = i; break;
        case "sat": t.sat = x; break;
        case "light": t.light = x; break;
        case "limbShift": t.limbShift = x; break;
        case "bellyOn": t.bellyOn = b; break;
        case "bellyShift": t.bellyShift = x; break;
        case "bellyLight": t.bellyLight = x; break;
        case "girth": t.girth = x; break;
        case "stature": t.stature = x; break;
        case "headFrac": t.headFrac = x; break;
        case "cheek": t.cheek = x; break;
        case "blushOn": t.blushOn = b; break;
        case "blushHue": t.blushHue = i; break;
        case "asymEar": t.asymEar = x; break;
        case "asymHorn": t.asymHorn = x; break;
        case "asymCheek": t.asymCheek = x; break;
        case "legLen": t.legLen = x; break;
        case "armLen": t.armLen = x; break;
        case "furLen": t.furLen = x; break;
        case "furSpike": t.furSpike = x; break;
        case "furDens": t.furDens = x; break;
        case "furDroop": t.furDroop = x; break;
        case "furTip": t.furTip = x; break;
        case "mane": t.mane = x; break;
        case "earType": t.earType = i; break;
        case "earSize": t.earSize = x; break;
        case "hornType": t.hornType = i; break;
        case "hornLen": t.hornLen = x; break;
        case "hornCurl": t.hornCurl = x; break;
        case "hornBands": t.hornBands = i; break;
        case "hornHue": t.hornHue = i; break;
        case "crest": t.crest = i; break;
        case "crestHue": t.crestHue = i; break;
        case "eyeCount": t.eyeCount = i; break;
        case "eyeSize": t.eyeSize = x; break;
        case "eyeSpread": t.eyeSpread = x; break;
        case "irisHue": t.irisHue = i; break;
        case "irisHue2": t.irisHue2 = i; break;
        case "pupil": t.pupil = i; break;
        case "lash": t.lash = b; break;
        case "sclera": t.sclera = x; break;
        case "blinkRate": t.blinkRate = x; break;
        case "blinkPhase": t.blinkPhase = x; break;
        case "browTilt": t.browTilt = x; break;
        case "teeth": t.teeth = i; break;
        case "markStyle": t.markStyle = i; break;
        case "markCount": t.markCount = i; break;
        case "markHue": t.markHue = i; break;
        case "markSize": t.markSize = x; break;
        case "stitches": t.stitches = b; break;
        case "pawSize": t.pawSize = x; break;
        case "claws": t.claws = i; break;
        case "tail": t.tail = i; break;
        case "antenna": t.antenna = b; break;
        case "wingStub": t.wingStub = b; break;
        case "glow": t.glow = x; break;
        case "wire": t.wire = x; break;
        case "scan": t.scan = b; break;
        case "translu": t.translu = x; break;
        case "archetype": t.archetype = i; break;
        case "archAmt": t.archAmt = x; break;
        case "tempo": t.tempo = x; break;
        case "style": t.style = i; break;
        case "styleAmt": t.styleAmt = x; break;
        default: throw new ArgumentException("FormPhen: no TraitTree key '" + key + "'");
      }
    }

    /// <summary>Which niche the body sits in at the given mass. The adult mass reads the
    /// cached fixed-point value; any other mass is projected once.</summary>
    public int Classify(double mass) {
      // An exact match with the adult mass reuses the cached fixed-point value, so the adult niche
      // never depends on a fresh double conversion.
      return ClassifyQ(mass == AdultMass ? Q.AdultMass : ExactBoundary.FromDouble(mass));
    }

    /// <summary>The niche decode on a fixed-point mass.</summary>
    public int ClassifyQ(long mass) {
      // The cover checks come first and override every test on the body plan.
      if (Cover == 4) { return 5; }
      if (Cover == 1) { return 7; }
      // A winged body whose lift clears its own mass is a glider.
      if (WingPairs > 0 && WingLiftQ(mass) > mass) { return 2; }
      int[] body = Vals[0];
      if (LimbSets == 0 && body[25] >= ELONG_HIGH) { return 3; } // limbless and long
      if (LegPairs >= 3) { return 4; }                               // three or more leg pairs
      if (mass >= MONO_MASS_Q && body[26] <= SHORT_LIMB) { return 6; } // heavy and short-limbed
      if (LegPairs == 2 && ArmPairs == 0) { return 1; } // two leg pairs, no arms
      return 0;                                                      // no specialization
    }
    public double WingLift(double mass) {
      return ExactBoundary.ToDouble(WingLiftQ(mass == AdultMass ? Q.AdultMass : ExactBoundary.FromDouble(mass)));
    }

    public long WingLiftQ(long mass) {
      long limb = Q.LimbLen;
      // The mass is raised to at least the fixed-point floor before the power, so tiny masses
      // don't make the lift collapse.
      long size = ExactMath.Max(MASS_FLOOR_Q, mass);
      return ExactMath.Mul(
        ExactMath.Mul(ExactMath.Mul(WING_LIFT_Q, ExactMath.Of(WingPairs)), ExactMath.Mul(limb, limb)),
        ExactMath.Pow(size, Q.WingExp));
    }

    /// <summary>The marking style from the feed and kill rate bytes: a large kill rate or
    /// a small feed rate gives spots, a middling kill rate stripes, else a labyrinth.</summary>
    public static int PatternKind(int feedB, int killB, int contrastB) {
      // Low contrast means no marking, whatever the feed and kill bytes say.
      if (contrastB < CONTRAST_FLOOR) { return PAT_NONE; }
      // Integer form of PatternKindDouble's test: both sides scaled by 255 * 10^6.
      long killScaled = killB * 25000L;
      long feedScaled = feedB * 70000L;
      if (killScaled > 4207500L || feedScaled < 3060000L) { return PAT_SPOTS; }
      if (killScaled > 3315000L) { return PAT_STRIPES; }
      return PAT_LABYRINTH;
    }
    public static int PatternKindDouble(int feedB, int killB, int contrastB) {
      if (contrastB < CONTRAST_FLOOR) { return PAT_NONE; }
      double feed = FEED_LO + feedB / 255.0 * (FEED_HI - FEED_LO);
      double kill = KILL_LO + killB / 255.0 * (KILL_HI - KILL_LO);
      if (kill > 0.0615 || feed < 0.022) { return PAT_SPOTS; }
      if (kill > 0.058) { return PAT_STRIPES; }
      return PAT_LABYRINTH;
    }
  }
}

using static Buddies.Evolution.Organism.JsNum;

namespace Buddies.Evolution.Organism
{
    
public static class ORG {
  
public const int BRAIN = 0;
public const int CELLS = 1;
public const int COMPILE = 2;
public const int GUT = 3;
public const int LIVER = 4;
public const int HEART = 5;
public const int LUNGS = 6;
public const int KIDNEYS = 7;
public const int MUSCLE = 8;
public const int FAT = 9;
public const int IMMUNE = 10;
public const int SKIN = 11;
public const int BONES = 12;
public const int LINK_GLANDS = 13;
public const int ADRENALS = 14;
public const int PITUITARY = 15;
public const int SENSES = 16;
public const int COUNT = 17;
/// <summary>
/// NAMES is indexed by the ids above, so its order must match them and its length must stay COUNT
/// (17).
/// </summary>
public static readonly string[] NAMES = new string[]{
      "brain", "cells", "compile organ", "gut", "liver", "heart", "lungs",
      "kidneys", "muscle", "fat", "immune", "skin", "bones", "link glands",
      "adrenals", "pituitary", "senses",
    };
/** Name for a vital organ, falling back to the body organ names for the other ids. */
public static string Name(int id) {
    // Ids 0 to 16 resolve here first; BodyOrgans is only asked about ids outside this table.
    if (id >= 0 && id < Buddies.Evolution.Organism.ORG.NAMES.Length) return Buddies.Evolution.Organism.ORG.NAMES[(int)(id)];
    var extra = Buddies.Evolution.Organism.BodyOrgans.Name(id);
    // A null from BodyOrgans means the id is unknown there too, so a numbered label is built
    // instead.
    if (extra != null) return extra;
    return "organ " + IntStr((long)id);
  }
/** Vital = creature dies when this organ fails (brain, heart, lungs, or organ 22). */
public static bool IsVital(int id) {
    // Id 22 lies outside this table, so its name comes from BodyOrgans; the other three are BRAIN,
    // HEART and LUNGS.
    return id == 0 || id == 5 || id == 6 || id == 22;
  }
/** The lung's failure is reported as 'lung' rather than 'lungs'. */
public static string FailureName(int id) {
    // Only id 6 is renamed; every other id gets the same text that Name returns.
    return id == 6 ? "lung" : Buddies.Evolution.Organism.ORG.Name(id);
  }
}
}

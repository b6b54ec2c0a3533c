using Buddies.Evolution.Traits;

namespace Buddies.Evolution.Organism {
  /// <summary>What the renderer needs about a form body, gathered once.</summary>
  public sealed class FormReport {
    public bool Valid;
    /// <summary>
    /// Bio is copied from the body's clock, the same clock the scar Born and Healed times use.
    /// </summary>
    public long Bio;             // the body's own clock

    public int Form;             // Classify
    public int Cover, Segments, Tail;
    public readonly int[] Pairs = new int[4];
    public readonly int[,] Kind = new int[4, 2]; // limb kind per segment, per side
    public readonly int[] SegLen = new int[4], SegGirth = new int[4];
    public int TailLen, Elongation, LimbLen, LimbGirth, Neck;
    public int Claws, Spines, Jaws, TailClub; // weapon bytes
    public TraitTree Traits;
    public float PatFeed, PatKill, PatScale, PatContrast;
    public int PatHue, PatKind;

    public float Mass, AdultMass, Stunt, LifeF;
    public uint BuildKey;
    public int ScarCount;
    /// <summary>
    /// Sized 16, matching the scar bound kept by Wound and by loading; ScarCount tells how many are
    /// in use.
    /// </summary>
    public readonly FormScar[] Scars = new FormScar[16];

    // The investment budgets.
    public float BHead, BLimb, BWeapon, BWing;
    public float Neoteny;

    public int AdultByte;
  }
}

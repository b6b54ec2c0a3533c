namespace Buddies.Evolution.Organism {
  /// <summary>Per-use tallies for a form's limb uses.</summary>
  public sealed class FormWarUses {
    /// <summary>
    /// Five slots, one tally per use; Watched is indexed the same way.
    /// </summary>
    public readonly int[] Uses = new int[5];
    public string Prefer;
    public readonly int[] Watched = new int[5];
  }
}

/*
 * HearthDev -- the developer's hand at the hearth: founds, raises and
 * decorates homes for the living residents through the hearth's own code.
 */

namespace Buddies.Evolution.Organism {
  using System;

  public static class HearthDev {
    /// <summary>
    /// Raises every resident's home up to a stage (or a mixed spread of
    /// stages), decorates the finished ones, optionally makes the last
    /// home a memorial, and makes the commons if there is none.
    /// </summary>
    public static int Grow(ValeShared v, int stage, int decor,
                           bool mixed, bool memorial) {
      // No vale, nothing made.
      if (v == null) return 0;
      // Gives the vale a hearth first, so hs below is read from v.Hearth after the call.
      if (v.Hearth == null) Hearth.Ensure(v, null);
      HearthState hs = v.Hearth;
      int homesMade = 0;
      // The founding origin moves only once every nine ticks; adding ri keeps residents apart.
      long origin = v.Tick / 9L;
      for (int ri = 0; ri < v.Residents.Count; ri++) {
        Sim o = v.Residents[ri];
        // Skips the dead and anyone whose world belongs to another vale.
        if (o == null || !o.Alive || o.World == null || o.World.Shared != v) continue;
        Dwelling mine = Hearth.HomeById(v, o.Hearth == null ? -1 : o.Hearth.HomeId);
        if (mine == null) {
          mine = Hearth.DevFound(v, o, origin + ri);
          if (mine == null) continue;
          homesMade++;
        }
        // In a mixed spread, the stages cycle 1, 2, 3, 3 by resident index.
        int want = mixed ? (ri % 4 == 0 ? 1 : ri % 4 == 1 ? 2 : 3) : stage;
        // Target spreads from 40 for the first resident to 255 for the last; a lone resident gets
        // 200. Five residents give 40, 93, 147, 201, 255.
        int target = v.Residents.Count <= 1 ? 200 : 40 + (215 * ri) / (v.Residents.Count - 1);
        Hearth.DevRaise(v, mine, want, target, o.GenomeSeed);
        // Only finished homes get furnished.
        if (mine.Stage < HomeStage.FINISHED) continue;
        Hearth.DevDecor(v, o, mine, decor);
      }
      // Needs at least two homes, so a lone home is never made a memorial; two blossoms at the
      // current tick are added.
      if (memorial && hs.Homes.Count > 1) {
        Dwelling last = hs.Homes[hs.Homes.Count - 1];
        last.Memorial = true;
        last.MemorialAt = v.Tick;
        last.Blossoms.Add(v.Tick);
        last.Blossoms.Add(v.Tick);
        hs.Memorials++;
      }
      if (hs.CommonsId < 0) Hearth.DevCommons(v);
      // Rebuilt once after all changes rather than per home.
      World2DFoot.Rebuild(v);
      // Counts only the homes founded in this call, not the ones raised.
      return homesMade;
    }
  }
}

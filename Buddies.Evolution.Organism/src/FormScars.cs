using System;
using System.Collections.Generic;
using Buddies.Evolution.Traits;
using static Buddies.Evolution.Organism.FormGenes;
using static Buddies.Evolution.Organism.Rng;
using static Buddies.Evolution.Organism.JsNum;

namespace Buddies.Evolution.Organism {
  // FormScars: the wounds a form body takes, and the scars they leave.
  public static class FormScars {
    /// <summary>Where the strike landed, for the trace. The part indices run head, then
    /// the segments, then the limbs pair by pair left then right, then the tail.</summary>
    public const int PART_HEAD = 0;
    public const int PART_SEGMENT = 1; // ..4: PART_SEGMENT + i
    public const int PART_LIMB = 10;   // limb set k is 10 + 2*k (+1 on the right)
    public const int PART_TAIL = 30;

    /// <summary>
    /// Parts outside the known ranges still name themselves, so a part clamped on load never throws
    /// here.
    /// </summary>
    public static string PartName(int part) {
      if (part == PART_HEAD) { return "head"; }
      if (part == PART_TAIL) { return "tail"; }
      if (part >= PART_SEGMENT && part < PART_SEGMENT + 4) {
        return "segment " + (part - PART_SEGMENT + 1);
      }
      if (part >= PART_LIMB && part < PART_LIMB + 16) {
        // k is the offset from PART_LIMB; the set is k / 2 and the side is the low bit, so 10 is
        // limb set 1.1 left and 13 is limb set 1.2 right.
        var k = part - PART_LIMB; var set = k / 2;
        return "limb set " + (set / 2 + 1) + "." + (set % 2 + 1) + (k % 2 == 0 ? " left" : " right");
      }
      return "part " + part;
    }

    /// <summary>The part worn down. Chosen by the strike's own hash, so the same strike on
    /// the same body takes the same part.</summary>
    static int PartOf(FormPhen p, uint h) {
      // The count is head, each segment, two per limb set, then the tail if any; a body with 2
      // segments, 3 limb sets and a tail gives 1 + 2 + 6 + 1 = 10 parts.
      int n = 1 + p.Segments + 2 * p.LimbSets + (p.Tail != 0 ? 1 : 0);
      int r = (int)(h % (uint)n);
      if (r == 0) { return PART_HEAD; }
      r -= 1;
      if (r < p.Segments) { return PART_SEGMENT + r; }
      r -= p.Segments;
      for (int s = 0; s < 4; s++) {
        for (int side = 0; side < 2; side++) {
          if (p.Kind[s, side] == 0) { continue; }
          // Each limb set that is present takes two slots, left then right, so r of 0 or 1 picks
          // the side and the index keeps the same layout as PART_LIMB.
          if (r < 2) { return PART_LIMB + 2 * (2 * s + side) + r; }
          r -= 2;
        }
      }
      // Reached only when r runs past the limbs, which happens only when the body has a tail.
      return PART_TAIL;
    }

    /// <summary>A strike. kind and by go to the hurt record; part is PART_* above, or
    /// negative to let the strike's hash pick one. A no-op on a body that is not a
    /// form.</summary>
    public static void Wound(Sim sim, double injury, int part) {
      Wound(sim, injury, part, 2, "a thorn");
    }

    public static void Wound(Sim sim, double injury, int part, int kind, string by) {
      FormLife l = sim != null ? sim.Form : null;
      if (l == null || injury <= 0) { return; }
      Hurt.Post(sim, kind, part, injury, 0, by);
      FormPhen ph = FormPhen.Of(sim);
      // The count goes up before the hash, so every strike on the same body gets its own hash and
      // its own spot.
      l.Wounds = l.Wounds + 1;
      // The hash behind part and spot: the same body suffering the same strike carries
      // the same mark.
      uint h = Fnv1a("VB-SCAR|" + sim.GenomeSeed + "|" + IntStr(l.Wounds));
      // Two different salts give the U and V coordinates separate streams from one hash, each cut
      // to 0..255.
      uint u = Fmix32(h ^ 23719U);
      uint v = Fmix32(h ^ 32273U);
      l.Scars.Add(new FormScarRec {
        Part = part >= 0 ? part : PartOf(ph, h),
        U = (int)(u & 255),
        V = (int)(v & 255),
        Size = injury,
        Left = injury,
        Born = sim.Clocks.Bio,
        Healed = -1
      });
      // Bounded at 16 scars: past that the two smallest are merged into one and the
      // merge is counted, and the trace says so once.
      if (l.Scars.Count > 16) {
        int a = -1, b = -1;
        for (int i = 0; i < l.Scars.Count; i++) {
          double s = l.Scars[i].Size;
          // A new smallest pushes the old smallest into b, so after the loop a and b are the two
          // smallest, with a no larger than b.
          if (a < 0 || s < l.Scars[a].Size) { b = a; a = i; }
          else if (b < 0 || s < l.Scars[b].Size) { b = i; }
        }
        // The larger of the pair survives and takes in the other's size, remainder and earliest
        // birth.
        FormScarRec keep = l.Scars[a].Size >= l.Scars[b].Size ? l.Scars[a] : l.Scars[b];
        FormScarRec gone = ReferenceEquals(keep, l.Scars[a]) ? l.Scars[b] : l.Scars[a];
        keep.Size = keep.Size + gone.Size;
        keep.Left = keep.Left + gone.Left;
        keep.Born = Math.Min(keep.Born, gone.Born);
        // If both were healed the later heal time stands; otherwise the merged scar is open again
        // while any remainder is left.
        keep.Healed = keep.Healed >= 0 && gone.Healed >= 0 ? Math.Max(keep.Healed, gone.Healed)
                      : keep.Left > 0 ? -1 : Math.Max(keep.Healed, gone.Healed);
        l.Scars.Remove(gone);
        l.Merged = l.Merged + 1;
        // Only the first merge is logged, and every merge after it is still counted in Merged.
        if (l.Merged == 1) {
          Step.LogLife(sim, "trace", "more than " + 16 + " scars -- the"
            + " two smallest merged (counted)");
        }
      }
    }

    /// <summary>Heals the open scars in order, spending `close` until it runs out. A scar
    /// whose remainder reaches zero is marked healed at the body's clock.</summary>
    public static void Heal(Sim sim, double close) {
      FormLife l = sim.Form;
      if (l == null || close <= 0) { return; }
      // Scars heal oldest first, in list order; healed ones cost nothing, and whatever stays in
      // close after the last open scar is dropped.
      for (int i = 0; i < l.Scars.Count && close > 0; i++) {
        FormScarRec s = l.Scars[i];
        if (s.Healed >= 0) { continue; }
        double d = Math.Min(close, s.Left);
        s.Left = s.Left - d;
        close = close - d;
        // The tolerance absorbs the rounding left by repeated subtraction, so a scar can still
        // close cleanly.
        if (s.Left <= 1e-9) { s.Left = 0; s.Healed = sim.Clocks.Bio; }
      }
    }
  }
}

using System;
using System.Collections.Generic;
using System.Text;
using static Buddies.Evolution.Organism.JsNum;

namespace Buddies.Evolution.Organism {
  // FormJson: a life's `form` block in sim.json, present exactly when the genome is a
  // form genome.
  public static class FormJson {
    /// <summary>A fresh life for a form genome, or null for any other genome.</summary>
    public static FormLife NewLife(Sim sim) {
      // The block is kept only for a form genome, so any other genome gets no life and writes no
      // block.
      if (!FormGenome.Is(sim.Genome)) { return null; }
      var life = new FormLife();
      return life;
    }

    /// <summary>Writes the life's `form` block: the counters, the scar array and the
    /// contest state.</summary>
    public static void WriteLife(Json.W w, Sim sim) {
      FormLife l = sim.Form;
      w.Key("form").Obj()
        .Key("missed").Dbl(l.Missed)
        .Key("peak").Dbl(l.Peak)
        .Key("wounds").Int(l.Wounds)
        .Key("merged").Int(l.Merged)
        .Key("scars").Arr();
      foreach (FormScarRec s in l.Scars) {
        // Each scar is written as a positional array of seven: part, U, V, size, left, born,
        // healed. ReadLife reads them back in this same order.
        w.Arr().Int(s.Part).Int(s.U).Int(s.V).Dbl(s.Size).Dbl(s.Left).Int(s.Born).Int(s.Healed).EndArr();
      }
      w.EndArr();
      ContestJson.Write(w, l.Contest);
      w.End();
    }

    public static FormLife ReadLife(object src, Sim sim) {
      if (!FormGenome.Is(sim.Genome)) { return null; }
      var l = new FormLife();
      JObj o = Json.AsObj(src);
      // A block that is absent or not an object still gives a fresh life, so a form genome always
      // has a life.
      if (o == null) { return l; }
      // Loose by field: a missing or odd field keeps a clamped default.
      l.Missed = Json.ClampNum(o["missed"], 0, 1000, 0);
      // An absent peak comes back as 0.5, not as zero.
      l.Peak = Json.ClampNum(o["peak"], 0, 1000, 0.5);
      l.Wounds = Json.ClampInt(o["wounds"], 0, 2000000000);
      l.Merged = Json.ClampInt(o["merged"], 0, 2000000000);
      List<object> sl = Json.AsArr(o["scars"]);
      if (sl != null) {
        foreach (object e in sl) {
          List<object> t = Json.AsArr(e);
          // Short entries are skipped, and loading stops taking scars at 16, the same bound Wound
          // keeps.
          if (t == null || t.Count < 7 || l.Scars.Count >= 16) { continue; }
          l.Scars.Add(new FormScarRec {
            Part = Json.ClampInt(t[0], 0, 255), U = Json.ClampInt(t[1], 0, 255), V = Json.ClampInt(t[2], 0, 255),
            Size = Json.ClampNum(t[3], 0, 1000000, 0), Left = Json.ClampNum(t[4], 0, 1000000, 0),
            Born = (long)Json.ClampNum(t[5], 0, 1e15, 0), Healed = (long)Json.ClampNum(t[6], -1, 1e15, -1)
          });
        }
      }
      // Given the genome seed, presumably so that contest state can be rebuilt when the block is
      // missing.
      ContestJson.Read(o["contest"], l.Contest, sim.GenomeSeed);
      return l;
    }

    /// <summary>The life as one line of text: the counters, each scar, then the contest
    /// state.</summary>
    public static string LifeText(Sim sim) {
      FormLife l = sim.Form;
      var sb = new StringBuilder(128);
      // The counters come first at fixed precision, then each scar after a '/', so the same state
      // always makes the same line.
      sb.Append(ToFixed(l.Missed, 8)).Append(',').Append(ToFixed(l.Peak, 8))
        .Append(',').Append(IntStr(l.Wounds)).Append(',').Append(IntStr(l.Merged));
      foreach (FormScarRec s in l.Scars) {
        sb.Append('/').Append(IntStr(s.Part)).Append(':').Append(IntStr(s.U)).Append(':')
          .Append(IntStr(s.V)).Append(':').Append(ToFixed(s.Size, 4)).Append(':')
          .Append(ToFixed(s.Left, 4)).Append(':').Append(IntStr(s.Born)).Append(':').Append(IntStr(s.Healed));
      }
      ContestJson.Text(sb, l.Contest);
      return sb.ToString();
    }
  }
}

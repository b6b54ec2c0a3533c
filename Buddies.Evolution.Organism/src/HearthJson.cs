/*
 * HearthJson -- the hearth's section of the savegame, and each resident's
 * own hearth record.
 */

namespace Buddies.Evolution.Organism {
  using System;
  using System.Collections.Generic;

  public static class HearthJson {
    /// <summary>
    /// Emits the hearth as one JSON object: version, born and nextId, then the homes array, the
    /// huts array, commons, the res pair and the counts object. Every Obj must close with End and
    /// every Arr with EndArr in the same order, or later keys land inside the wrong container.
    /// </summary>
    public static void Write(Json.W o, HearthState hs) {
      o.Obj().Key("v").Int(hs.V).Key("born").Int(hs.Born)
        .Key("nextId").Int(hs.NextId);

      o.Key("homes").Arr();
      for (int i = 0; i < hs.Homes.Count; i++) {
        Dwelling h = hs.Homes[i];
        // A null owner is written as an empty string, which Read then rejects as an owner, so that
        // home is dropped on reload.
        o.Obj().Key("id").Int(h.Id).Key("owner").Str(h.Owner ?? "")
          .Key("form").Int(h.Form).Key("group").Int(h.Group)
          .Key("hue").Int(h.Hue).Key("door").Int(h.Door)
          .Key("window").Int(h.Window).Key("x").Dbl(h.X).Key("y").Dbl(h.Y)
          .Key("rw").Dbl(h.Rw).Key("part").Hex(h.Part)
          .Key("stage").Int(h.Stage).Key("born").Int(h.Born)
          .Key("done").Int(h.Done);
        o.Key("by").Arr();
        for (int k = 0; k < h.By.Count; k++)
          o.Obj().Key("seed").Str(h.By[k].Seed).Key("n").Int(h.By[k].N).End();
        o.EndArr().Key("decor").Arr();
        for (int k = 0; k < h.Decor.Count; k++) WriteDecor(o, h.Decor[k]);
        // Memorial fields and blossoms are written for every home, but Read keeps blossoms only
        // when the memorial flag is set.
        o.EndArr().Key("memorial").Bool(h.Memorial).Key("memorialAt").Int(h.MemorialAt)
          .Key("blossoms").Arr();
        for (int k = 0; k < h.Blossoms.Count; k++) o.Int(h.Blossoms[k]);
        o.EndArr().Key("nights").Int(h.Nights).Key("guests").Int(h.Guests)
          .Key("lastNight").Int(h.LastNight);
        // The den key is written only for dens; Read treats an absent den as DenKind.NONE, so a
        // built home round-trips without it.
        if (h.Den != DenKind.NONE) o.Key("den").Int(h.Den);
        o.End();
      }
      o.EndArr();

      o.Key("huts").Arr();
      for (int i = 0; i < hs.Huts.Count; i++) {
        PracticeHut t = hs.Huts[i];
        o.Obj().Key("id").Int(t.Id).Key("by").Str(t.By ?? "")
          .Key("x").Dbl(t.X).Key("y").Dbl(t.Y).Key("pieces").Int(t.Pieces)
          .Key("born").Int(t.Born).Key("last").Int(t.LastPiece).End();
      }
      o.EndArr();

      // Read maps a commons id of 0 or below to -1 and clears commonsLit whenever there is no
      // commons.
      o.Key("commons").Int(hs.CommonsId).Key("commonsLit").Int(hs.CommonsLit);
      // Written as a two-element array; Read keeps the pair only when both values lie in 0..1.
      o.Key("res").Arr().Dbl(hs.ResX).Dbl(hs.ResY).EndArr();

      o.Key("counts").Obj()
        .Key("founded").Int(hs.Founded).Key("finished").Int(hs.Finished)
        .Key("pieces").Int(hs.Pieces).Key("fumbles").Int(hs.Fumbles)
        .Key("nights").Int(hs.Nights).Key("visits").Int(hs.Visits)
        .Key("gifts").Int(hs.Gifts).Key("arranges").Int(hs.Arranges)
        .Key("memorials").Int(hs.Memorials).Key("noRoom").Int(hs.NoRoom);
      // The dens count is left out when it is zero.
      if (hs.Dens != 0) o.Key("dens").Int(hs.Dens);
      o.End();

      o.End();
    }

    /// <summary>
    /// The craft extras are written before End so that they sit inside the same decor object.
    /// </summary>
    private static void WriteDecor(Json.W o, DecorItem x) {
      o.Obj().Key("kind").Int(x.Kind).Key("var").Int(x.Var)
        .Key("hue").Int(x.Hue).Key("slot").Int(x.Slot)
        .Key("tick").Int(x.Tick).Key("by").Str(x.By ?? "");
      CraftJson.WriteDecorExtra(o, x);
      o.End();
    }

    // ---------- Read ----------

    private static double U(object v, double d) {
      double x = Json.Num(v);
      return double.IsNaN(x) || double.IsInfinity(x) ? d : Js.Clamp01(x);
    }
    /// <summary>
    /// The clamped double is cast to long, so any fraction is truncated toward zero.
    /// </summary>
    private static long Lg(object v, double lo, double hi, double d) {
      return (long)Json.ClampNum(v, lo, hi, d);
    }
    private static int I(object v, int lo, int hi) { return Json.ClampInt(v, lo, hi); }
    /// <summary>
    /// Accepts only strings of exactly 64 hex digits, in either case.
    /// </summary>
    private static bool Hex64(string s) {
      if (s == null || s.Length != 64) return false;
      for (int i = 0; i < 64; i++) {
        char c = s[i];
        if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
          return false;
      }
      return true;
    }
    /// <summary>
    /// Returns the normalised hex seed, or null for anything that is not 64 hex digits.
    /// </summary>
    private static string Seed(object v) {
      string s = v as string;
      return Hex64(s) ? Rng.NormHex(s) : null;
    }
    /// <summary>
    /// Absent, empty or malformed values become an empty string; the literal "curator" is kept as
    /// it stands; a valid seed is normalised.
    /// </summary>
    private static string By(object v) {
      string s = v as string;
      if (s == null || s.Length == 0) return "";
      if (s == "curator") return s;
      return Hex64(s) ? Rng.NormHex(s) : "";
    }
    /// <summary>
    /// Decodes up to n bytes from hex pairs; a short string leaves the remaining bytes zero, and
    /// one bad digit zeroes the whole result. Example: "ff0" with n = 2 gives [255, 0], since the
    /// loop stops once the second pair is incomplete (2*1+1 = 3 is not below 3).
    /// </summary>
    private static byte[] Parts(object v, int n) {
      byte[] a = new byte[n];
      string s = v as string;
      if (s == null) return a;
      for (int i = 0; i < n && 2 * i + 1 < s.Length; i++) {
        int hi = HexV(s[2 * i]), lo = HexV(s[2 * i + 1]);
        if (hi < 0 || lo < 0) return new byte[n];
        a[i] = (byte)(hi * 16 + lo);
      }
      return a;
    }
    /// <summary>
    /// Returns the digit's value 0..15, or -1 for any character that is not a hex digit.
    /// </summary>
    private static int HexV(char c) {
      return c >= '0' && c <= '9' ? c - '0'
           : c >= 'a' && c <= 'f' ? c - 'a' + 10
           : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
    }

    /// <summary>
    /// Returns null when the kind is not an integer accepted by Hearth.DecorKind, when the form has
    /// no slots, or when the slot is not an integer in 0..count-1. Example: with 5 slots, slot 4.0
    /// is kept and slot 5 or 2.5 is rejected.
    /// </summary>
    private static DecorItem ReadDecor(JObj d, int form) {
      if (d == null) return null;
      double kind = Json.Num(d["kind"]);
      if (!Js.IsFinite(kind) || kind != Math.Floor(kind) || !Hearth.DecorKind((int)kind))
        return null;
      int count = Hearth.SlotCount(form);
      if (count <= 0) return null;
      double slot = Json.Num(d["slot"]);
      if (double.IsNaN(slot) || slot != Math.Floor(slot) || slot < 0 || slot >= count)
        return null;
      DecorItem x = new DecorItem();
      x.Kind = (int)kind; x.Var = I(d["var"], 0, 2); x.Hue = I(d["hue"], 0, 359);
      x.Slot = (int)slot;
      x.Tick = Lg(d["tick"], 0, 1e15, 0);
      x.By = By(d["by"]);
      // The craft extras are read after the base fields are set, into the same item.
      CraftJson.ReadDecorExtra(d, x);
      return x;
    }

    /// <summary>
    /// Returns null when raw is not an object; otherwise builds a fresh state with the version
    /// forced to 1, whatever was saved. maxId tracks the highest id kept across homes and huts so
    /// that nextId can be repaired at the end.
    /// </summary>
    public static HearthState Read(object raw) {
      JObj o = Json.AsObj(raw);
      if (o == null) return null;
      HearthState hs = new HearthState();
      hs.V = 1;
      hs.Born = Lg(o["born"], 0, 1e15, 0);
      int maxId = 0;

      List<object> homes = Json.AsArr(o["homes"]);
      if (homes != null) {
        // At most 4096 homes are kept; an entry is skipped when its form is not an integer in
        // 0..HomeForm.COUNT-1 or its owner is not a 64-hex seed.
        for (int i = 0; i < homes.Count && hs.Homes.Count < 4096; i++) {
          JObj h = Json.AsObj(homes[i]);
          if (h == null) continue;
          double fm = Json.Num(h["form"]);
          if (double.IsNaN(fm) || fm != Math.Floor(fm) || fm < 0 || fm >= HomeForm.COUNT)
            continue;
          string owner = Seed(h["owner"]);
          if (owner == null) continue;
          Dwelling d = new Dwelling();
          d.Id = I(h["id"], 1, 1000000000);
          d.Owner = owner; d.Form = (int)fm;
          d.Group = I(h["group"], 0, 3); d.Hue = I(h["hue"], 0, 359);
          d.Door = I(h["door"], 0, 15);
          d.X = U(h["x"], 0.5); d.Y = U(h["y"], 0.5);
          d.Rw = Json.ClampNum(h["rw"], 3.1, 3.7, 3.1);
          int win = I(h["window"], 0, 15);
          // The window is kept only when it equals Hearth.Dir(door - 4); any other value is
          // replaced by Hearth.Dir(door + 4). Example: with door 6, a saved window must equal
          // Dir(2), or it becomes Dir(10).
          d.Window = win == Hearth.Dir(d.Door - 4) ? win : Hearth.Dir(d.Door + 4);
          d.Born = Lg(h["born"], 0, 1e15, 0);
          d.Done = Lg(h["done"], -1, 1e15, -1);
          d.Memorial = Json.Truthy(h["memorial"]);
          d.MemorialAt = Lg(h["memorialAt"], -1, 1e15, -1);
          d.Nights = I(h["nights"], 0, 1000000000);
          d.Guests = I(h["guests"], 0, 1000000000);
          d.LastNight = Lg(h["lastNight"], -1, 1e15, -1);
          // An absent den is DenKind.NONE; a den gets a zero-length part array and counts as
          // finished.
          d.Den = Json.IsNull(h["den"]) ? DenKind.NONE : I(h["den"], 0, 5);
          // The stage is derived from the decoded parts rather than taken from the file, so a
          // saved stage cannot disagree with the parts.
          d.Part = Parts(h["part"], d.Den != DenKind.NONE ? 0 : Hearth.PartCount(d.Form));
          d.Stage = d.Den != DenKind.NONE ? HomeStage.FINISHED
                    : Hearth.StageOf(d.Form, d.Part);
          // Done and MemorialAt are made to agree with their flags: an unfinished home gets -1, a
          // finished one with no done tick gets 0, and the same pattern holds for memorials.
          if (d.Stage < HomeStage.FINISHED) d.Done = -1;
          else if (d.Done < 0) d.Done = 0;
          if (!d.Memorial) d.MemorialAt = -1; else if (d.MemorialAt < 0) d.MemorialAt = 0;

          List<object> by = Json.AsArr(h["by"]);
          if (by != null) {
            // Keeps up to 16 contributors with valid seeds; a repeated seed is dropped, and the
            // first entry's count wins.
            for (int k = 0; k < by.Count && d.By.Count < 16; k++) {
              JObj c = Json.AsObj(by[k]);
              if (c == null) continue;
              string s = Seed(c["seed"]);
              if (s == null) continue;
              bool dup = false;
              for (int a = 0; a < d.By.Count; a++)
                if (d.By[a].Seed == s) { dup = true; break; }
              if (!dup) d.By.Add(new Contrib { Seed = s, N = I(c["n"], 0, 100000) });
            }
          }
          List<object> dec = Json.AsArr(h["decor"]);
          if (dec != null) {
            // Keeps up to 24 decor items with at most one per slot; a later item for a taken slot
            // is dropped.
            for (int k = 0; k < dec.Count && d.Decor.Count < 24; k++) {
              DecorItem it = ReadDecor(Json.AsObj(dec[k]), d.Form);
              if (it == null) continue;
              bool dup = false;
              for (int a = 0; a < d.Decor.Count; a++)
                if (d.Decor[a].Slot == it.Slot) { dup = true; break; }
              if (dup) continue;
              d.Decor.Add(it);
            }
          }
          List<object> bl = Json.AsArr(h["blossoms"]);
          // Blossoms are read only for memorial homes, at most 6 of them.
          if (bl != null && d.Memorial)
            for (int k = 0; k < bl.Count && d.Blossoms.Count < 6; k++)
              d.Blossoms.Add(Lg(bl[k], 0, 1e15, 0));

          // A home is dropped when its id is already taken, or when it is a second non-memorial
          // home of the same owner; memorial homes may share an owner. The earlier entry always
          // wins.
          bool dupId = false, dupOwner = false;
          for (int k = 0; k < hs.Homes.Count; k++) {
            if (hs.Homes[k].Id == d.Id) dupId = true;
            if (!d.Memorial && !hs.Homes[k].Memorial && hs.Homes[k].Owner == d.Owner)
              dupOwner = true;
          }
          if (!dupId && !dupOwner) { hs.Homes.Add(d); if (d.Id > maxId) maxId = d.Id; }
        }
      }

      List<object> huts = Json.AsArr(o["huts"]);
      if (huts != null) {
        // Huts are capped at 4096 and need a 64-hex builder; pieces are clamped to 0..6.
        for (int i = 0; i < huts.Count && hs.Huts.Count < 4096; i++) {
          JObj h = Json.AsObj(huts[i]);
          if (h == null) continue;
          string builder = Seed(h["by"]);
          if (builder == null) continue;
          PracticeHut t = new PracticeHut();
          t.Id = I(h["id"], 1, 1000000000);
          t.By = builder; t.X = U(h["x"], 0.5); t.Y = U(h["y"], 0.5);
          t.Pieces = I(h["pieces"], 0, 6);
          t.Born = Lg(h["born"], 0, 1e15, 0);
          t.LastPiece = Lg(h["last"], 0, 1e15, 0);
          // A hut is dropped when its id or builder repeats an earlier hut, or when its id matches
          // any kept home, since homes and huts share one id space.
          bool dup = false;
          for (int k = 0; k < hs.Huts.Count; k++)
            if (hs.Huts[k].Id == t.Id || hs.Huts[k].By == t.By) { dup = true; break; }
          if (!dup) {
            for (int k = 0; k < hs.Homes.Count && !dup; k++)
              if (hs.Homes[k].Id == t.Id) dup = true;
            if (!dup) { hs.Huts.Add(t); if (t.Id > maxId) maxId = t.Id; }
          }
        }
      }

      // A commons id of 0 is treated like an absent one, -1.
      hs.CommonsId = Json.IsNull(o["commons"]) ? -1 : I(o["commons"], -1, 1000000);
      if (hs.CommonsId == 0) hs.CommonsId = -1;
      hs.CommonsLit = Lg(o["commonsLit"], -1, 1e15, -1);
      if (hs.CommonsId < 0) hs.CommonsLit = -1;
      List<object> res = Json.AsArr(o["res"]);
      // An absent or short res array reads as -1. When both values lie in 0..1 they are kept;
      // otherwise x stays -2 only if it was saved as exactly -2, and y always becomes -1. Example:
      // [-2, 0.3] gives (-2, -1), and [0.5, 1.4] gives (-1, -1).
      double rx = res != null && res.Count >= 2 ? Json.Num(res[0]) : -1.0;
      double ry = res != null && res.Count >= 2 ? Json.Num(res[1]) : -1.0;
      if (!double.IsNaN(rx) && !double.IsInfinity(rx) && rx >= 0 && rx <= 1
          && !double.IsNaN(ry) && !double.IsInfinity(ry) && ry >= 0 && ry <= 1) {
        hs.ResX = rx; hs.ResY = ry;
      } else {
        hs.ResX = rx == -2.0 ? -2.0 : -1.0;
        hs.ResY = -1.0;
      }

      // An absent counts object is replaced by an empty one so that each counter is still read
      // through ClampInt.
      JObj counts = Json.AsObj(o["counts"]) ?? new JObj();
      hs.Founded = I(counts["founded"], 0, 1000000000);
      hs.Finished = I(counts["finished"], 0, 1000000000);
      hs.Pieces = I(counts["pieces"], 0, 1000000000);
      hs.Fumbles = I(counts["fumbles"], 0, 1000000000);
      hs.Nights = I(counts["nights"], 0, 1000000000);
      hs.Visits = I(counts["visits"], 0, 1000000000);
      hs.Gifts = I(counts["gifts"], 0, 1000000000);
      hs.Arranges = I(counts["arranges"], 0, 1000000000);
      hs.Memorials = I(counts["memorials"], 0, 1000000000);
      hs.NoRoom = I(counts["noRoom"], 0, 1000000000);
      hs.Dens = I(counts["dens"], 0, 1000000000);

      // nextId is raised above the largest kept id; for example, a saved nextId of 5 with a home
      // id of 9 becomes 10.
      hs.NextId = I(o["nextId"], 1, 1000000000);
      if (hs.NextId <= maxId) hs.NextId = maxId + 1;
      return hs;
    }

    /// <summary>
    /// The rented writer is released in the finally block, even when Write throws.
    /// </summary>
    public static string Text(HearthState hs) {
      Json.W o = Json.W.Rent();
      try { Write(o, hs); return o.ToString(); }
      finally { o.Release(); }
    }

    // ---------- one resident's life ----------

    public static void WriteLife(Json.W o, HearthLife L) {
      o.Key("hearth").Obj()
        .Key("home").Int(L.HomeId).Key("skill").Int(L.Skill)
        .Key("seenForm").Int(L.SeenForm).Key("sawBuild").Int(L.SawBuild)
        .Key("wakePrev").Int(L.WakePrev).Key("act").Int(L.Act)
        .Key("actSlot").Int(L.ActSlot).Key("actHome").Int(L.ActHome)
        .Key("actRound").Int(L.ActRound).Key("actEnd").Int(L.ActEnd)
        .Key("actX").Dbl(L.ActX).Key("actY").Dbl(L.ActY)
        .Key("carryHome").Int(L.CarryHome).Key("carrySlot").Int(L.CarrySlot)
        .Key("bedNight").Int(L.BedNight).Key("admireCool").Int(L.AdmireCool)
        .Key("visitCool").Int(L.VisitCool).Key("asleepSince").Int(L.AsleepSince);
      // The nine counters are stored by position; this order must match the cnt indices in
      // ReadLife.
      o.Key("n").Arr().Int(L.Built).Int(L.Fumbled).Int(L.Practice)
        .Int(L.Nights).Int(L.Visits).Int(L.Guests).Int(L.Arranged)
        .Int(L.GiftsGiven).Int(L.Tended).EndArr();
      o.Key("firsts").Int(L.Firsts);
      o.Key("rec");
      HomeRec r = L.Rec;
      // A resident with no home record gets a JSON null under "rec".
      if (r == null) { o.Null(); }
      else {
        // The mask is written as 16 lowercase hex digits, which is the only length ReadLife
        // parses.
        o.Obj().Key("home").Int(r.Home).Key("form").Int(r.Form)
          .Key("group").Int(r.Group).Key("hue").Int(r.Hue)
          .Key("door").Int(r.Door).Key("window").Int(r.Window)
          .Key("stage").Int(r.Stage).Key("parts").Int(r.Parts)
          .Key("set").Int(r.PartsSet)
          .Key("rw").Dbl(r.Rw).Key("soft").Int(r.Softness)
          .Key("nights").Int(r.Nights).Key("guests").Int(r.Guests)
          .Key("done").Int(r.Done).Key("mask").Str(r.Mask.ToString("x16"));
        if (r.Den != DenKind.NONE) o.Key("den").Int(r.Den);
        o.Key("decor").Arr();
        for (int i = 0; i < r.Decor.Count; i++) WriteDecor(o, r.Decor[i]);
        o.EndArr().Key("builders").Arr();
        for (int i = 0; i < r.Builders.Count; i++) o.Str(r.Builders[i]);
        o.EndArr();
        // Things are left out when there are none; each thing is a seven-element array with the
        // maker last, which is the shape ReadLife requires.
        if (r.Things.Count > 0) {
          o.Key("things").Arr();
          for (int i = 0; i < r.Things.Count; i++) {
            ThingRec t = r.Things[i];
            o.Arr().Int(t.Recipe).Int(t.Place).Int(t.Neat).Int(t.Variant)
              .Int(t.Helpers).Int(t.Done).Str(t.Maker ?? "").EndArr();
          }
          o.EndArr();
        }
        o.End();
      }
      o.End();
    }

    /// <summary>
    /// Tolerant per-field reads: an absent block is no life, a bad field
    /// is its default.
    /// </summary>
    public static HearthLife ReadLife(object raw, string self) {
      JObj o = Json.AsObj(raw);
      if (o == null) return null;
      HearthLife L = new HearthLife();
      // An absent home, or a home id of 0, becomes -1.
      L.HomeId = Json.IsNull(o["home"]) ? -1 : I(o["home"], -1, 1000000000);
      if (L.HomeId == 0) L.HomeId = -1;
      L.Skill = I(o["skill"], 0, 255);
      L.SeenForm = I(o["seenForm"], 0, 15);
      L.SawBuild = Lg(o["sawBuild"], -1, 1e15, -1);
      // An absent wakePrev reads as 255.
      L.WakePrev = Json.IsNull(o["wakePrev"]) ? 255 : I(o["wakePrev"], 0, 255);
      double act = Json.Num(o["act"]);
      // The act is kept only when it is an integer that HearthAct.Valid accepts, otherwise NONE;
      // ActEnd is then cleared unless the act is an owned one, SETIN up to GIFT_HOME. Example: act
      // 33 is valid but not owned, so ActEnd becomes -1.
      L.Act = Js.IsFinite(act) && act == Math.Floor(act)
              && HearthAct.Valid((int)act) ? (int)act : HearthAct.NONE;
      L.ActSlot = Json.IsNull(o["actSlot"]) ? -1 : I(o["actSlot"], -1, 64);
      L.ActHome = Json.IsNull(o["actHome"]) ? -1 : I(o["actHome"], -1, 1000000000);
      L.ActRound = Lg(o["actRound"], -1, 1e15, -1);
      L.ActEnd = Lg(o["actEnd"], -1, 1e15, -1);
      L.ActX = U(o["actX"], 0); L.ActY = U(o["actY"], 0);
      if (!HearthAct.Owned(L.Act)) L.ActEnd = -1;
      L.CarryHome = Json.IsNull(o["carryHome"]) ? -1 : I(o["carryHome"], -1, 1000000000);
      L.CarrySlot = Json.IsNull(o["carrySlot"]) ? -1 : I(o["carrySlot"], -1, 64);
      L.BedNight = Lg(o["bedNight"], -1, 1e15, -1);
      L.AdmireCool = Lg(o["admireCool"], -1, 1e15, -1);
      L.VisitCool = Lg(o["visitCool"], -1, 1e15, -1);
      L.AsleepSince = Lg(o["asleepSince"], -1, 1e15, -1);

      List<object> n = Json.AsArr(o["n"]);
      // An absent or short "n" array leaves the remaining counters at 0.
      int[] cnt = new int[9];
      for (int i = 0; i < 9; i++)
        cnt[i] = n != null && i < n.Count ? I(n[i], 0, 1000000000) : 0;
      L.Built = cnt[0]; L.Fumbled = cnt[1]; L.Practice = cnt[2]; L.Nights = cnt[3];
      L.Visits = cnt[4]; L.Guests = cnt[5]; L.Arranged = cnt[6];
      L.GiftsGiven = cnt[7]; L.Tended = cnt[8];
      L.Firsts = I(o["firsts"], 0, int.MaxValue);

      JObj rec = Json.AsObj(o["rec"]);
      // A record is built only when its form is an integer in 0..HomeForm.COUNT-1; otherwise Rec
      // stays null.
      if (rec != null) {
        double form = Json.Num(rec["form"]);
        if (!double.IsNaN(form) && form == Math.Floor(form) && form >= 0
            && form < HomeForm.COUNT) {
          HomeRec r = new HomeRec();
          r.Home = I(rec["home"], 1, 1000000000);
          r.Form = (int)form;
          r.Group = I(rec["group"], 0, 3);
          r.Hue = I(rec["hue"], 0, 359);
          r.Door = I(rec["door"], 0, 15);
          r.Window = I(rec["window"], 0, 15);
          r.Den = Json.IsNull(rec["den"]) ? DenKind.NONE : I(rec["den"], 0, 5);
          r.Stage = I(rec["stage"], 0, 3);
          r.Parts = Hearth.PartCount(r.Form);
          // A den record has no parts and counts as finished, whatever stage was saved.
          if (r.Den != DenKind.NONE) { r.Parts = 0; r.Stage = HomeStage.FINISHED; }
          // This value is overwritten below by the count of set mask bits.
          r.PartsSet = I(rec["set"], 0, 64);
          r.Rw = Json.ClampNum(rec["rw"], 3.1, 3.7, 3.1);
          r.Softness = I(rec["soft"], 0, 6);
          r.Nights = I(rec["nights"], 0, 1000000000);
          r.Guests = I(rec["guests"], 0, 1000000000);
          r.Done = Lg(rec["done"], -1, 1e15, -1);
          ulong mask = 0UL;
          string ms = rec["mask"] as string;
          // The mask is parsed only from exactly 16 characters; a parse failure gives 0.
          if (ms != null && ms.Length == 16) {
            try { mask = Convert.ToUInt64(ms, 16); } catch (Exception) { mask = 0; }
          }
          // Keeps only the low Parts bits; for example, Parts 5 masks with 0x1F, and Parts 0
          // clears the mask. At 64 or more no trimming is done, because a 64-bit shift would wrap.
          if (r.Parts < 64) mask &= (1UL << r.Parts) - 1UL;
          r.Mask = mask;
          // PartsSet is recomputed as the number of set bits, so it always agrees with the mask.
          int bits = 0;
          for (int i = 0; i < 64; i++)
            if ((mask & (1UL << i)) != 0) bits++;
          r.PartsSet = bits;

          List<object> dec = Json.AsArr(rec["decor"]);
          if (dec != null) {
            for (int i = 0; i < dec.Count && r.Decor.Count < 24; i++) {
              DecorItem it = ReadDecor(Json.AsObj(dec[i]), r.Form);
              if (it == null) continue;
              bool dup = false;
              for (int a = 0; a < r.Decor.Count; a++)
                if (r.Decor[a].Slot == it.Slot) { dup = true; break; }
              if (!dup) r.Decor.Add(it);
            }
          }
          List<object> builders = Json.AsArr(rec["builders"]);
          if (builders != null) {
            // Keeps up to 4 builders that are valid seeds, are not self and are not repeats.
            for (int i = 0; i < builders.Count && r.Builders.Count < 4; i++) {
              string s = Seed(builders[i]);
              if (s != null && s != self && !r.Builders.Contains(s))
                r.Builders.Add(s);
            }
          }
          List<object> ths = Json.AsArr(rec["things"]);
          if (ths != null) {
            for (int i = 0; i < ths.Count && r.Things.Count < 24; i++) {
              List<object> t = Json.AsArr(ths[i]);
              // A thing needs at least seven elements and an integer recipe that
              // CraftRecipes.IsThing accepts.
              if (t == null || t.Count < 7) continue;
              double rp = Json.Num(t[0]);
              if (double.IsNaN(rp) || rp != Math.Floor(rp) || !CraftRecipes.IsThing((int)rp)) continue;
              // An empty maker string becomes null, an invalid seed also becomes null, and the
              // resident's own seed is dropped; Variant is clamped to the recipe's count minus
              // one, never below 0.
              string mk = t[6] as string == "" ? null : Seed(t[6]);
              if (mk == self) mk = null;
              RecipeSpec sp = CraftRecipes.Of((int)rp);
              r.Things.Add(new ThingRec {
                Recipe = (int)rp, Place = I(t[1], -1, 17),
                Neat = I(t[2], 0, 255),
                Variant = I(t[3], 0, Math.Max(0, sp.Variants - 1)),
                Helpers = I(t[4], 0, 4),
                Done = Lg(t[5], -1, 1e15, -1), Maker = mk
              });
            }
          }
          L.Rec = r;
        }
      }
      return L;
    }

    /// <summary>
    /// Wraps WriteLife in an object of its own, since WriteLife only adds a key.
    /// </summary>
    public static string LifeText(HearthLife L) {
      Json.W o = Json.W.Rent();
      try { o.Obj(); WriteLife(o, L); o.End(); return o.ToString(); }
      finally { o.Release(); }
    }
  }
}

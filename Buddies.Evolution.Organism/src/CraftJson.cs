using System;

namespace Buddies.Evolution.Organism;

/// <summary>
/// Save codec for the crafting state. Reads are tolerant: entries that name no known recipe,
/// carry no valid maker seed or repeat one already read are dropped, and values out of range
/// are clamped.
/// </summary>
public static partial class CraftJson
{
    /// <summary>
    /// Non-finite input takes the default d; finite input is clamped into 0..1.
    /// </summary>
    static double U(object? v, double d)
    {
        double x = Json.Num(v);
        return Js.IsFinite(x) ? Js.Clamp01(x) : d;
    }
    /// <summary>
    /// The clamped double is cast to long, so a fraction is truncated toward zero.
    /// </summary>
    static long Lg(object? v, double lo, double hi, double d) => (long)Json.ClampNum(v, lo, hi, d);
    static int I(object? v, int lo, int hi) => Json.ClampInt(v, lo, hi);

    /// <summary>
    /// Accepts exactly 64 hex digits in either case; anything else, including null, fails.
    /// </summary>
    static bool Hex64(string? s)
    {
        if (s == null || s.Length != 64) return false;
        for (int i = 0; i < 64; i++)
        {
            char c = s[i];
            if (c is not (>= '0' and <= '9') and not (>= 'a' and <= 'f') and not (>= 'A' and <= 'F')) return false;
        }
        return true;
    }
    /// <summary>
    /// Non-strings and malformed strings give null, so callers treat null as "no valid seed".
    /// </summary>
    internal static string? Seed(object? v) => v is string s && Hex64(s) ? Rng.NormHex(s) : null;

    /// <summary>
    /// Returns the digit's value, 0..15, or -1 for a character that is not hex.
    /// </summary>
    static int HexV(char c)
        => c is >= '0' and <= '9' ? c - '0' : c is >= 'a' and <= 'f' ? c - 'a' + 10 : c is >= 'A' and <= 'F' ? c - 'A' + 10 : -1;

    /// <summary>
    /// Decodes up to n bytes from hex pairs. A short string leaves the remaining bytes zero and an
    /// odd trailing character is ignored. Any bad pair zeroes the whole result: "0aZ1" with n 2
    /// gives [0, 0], not [10, 0].
    /// </summary>
    static byte[] Bytes(object? v, int n)
    {
        var b = new byte[n];
        if (v is not string s) return b;
        for (int i = 0; i < n && 2 * i + 1 < s.Length; i++)
        {
            int hi = HexV(s[2 * i]), lo = HexV(s[2 * i + 1]);
            if (hi < 0 || lo < 0) return new byte[n];
            b[i] = (byte)(hi * 16 + lo);
        }
        return b;
    }

    static double D(object? v, double lo, double hi, double d) => Json.ClampNum(v, lo, hi, d);

    /// <summary>
    /// Every list is written in full. The "counts" order must match the n[0]..n[15] mapping in
    /// Read.
    /// </summary>
    public static void Write(Json.W o, CraftState cs)
    {
        o.Obj().Key("v").Int(cs.V).Key("born").Int(cs.Born).Key("nextId").Int(cs.NextId).Key("things").Arr();
        for (int i = 0; i < cs.Things.Count; i++)
        {
            var t = cs.Things[i];
            o.Obj()
             .Key("id").Int(t.Id).Key("recipe").Int(t.Recipe).Key("maker").Str(t.Maker ?? "")
             .Key("helpers").Arr();
            for (int k = 0; k < t.Helpers.Count; k++) o.Str(t.Helpers[k]);
            o.EndArr()
             .Key("home").Int(t.Home).Key("place").Int(t.Place)
             .Key("x").Dbl(t.X).Key("y").Dbl(t.Y).Key("rot").Int(t.Rot)
             .Key("part").Hex(t.Part).Key("stage").Int(t.Stage)
             .Key("born").Int(t.Born).Key("done").Int(t.Done)
             .Key("hue").Int(t.Hue).Key("group").Int(t.Group).Key("state").Int(t.State).Key("contents").Int(t.Contents)
             .End();
        }
        o.EndArr().Key("water");
        if (cs.Water == null) o.Null();
        else
        {
            var w = cs.Water;
            o.Obj().Key("vol").Arr();
            for (int i = 0; i < w.Vol.Length; i++) o.Dbl(w.Vol[i]);
            o.EndArr().Key("flow").Arr();
            for (int i = 0; i < w.Flow.Length; i++) o.Dbl(w.Flow[i]);
            o.EndArr().Key("rainEnd").Int(w.RainEnd).End();
        }
        o.Key("firsts").Arr();
        for (int i = 0; i < cs.Firsts.Count; i++)
        {
            var f = cs.Firsts[i];
            o.Obj().Key("recipe").Int(f.Recipe).Key("maker").Str(f.Maker ?? "").Key("tick").Int(f.Tick).Key("how").Int(f.How).End();
        }
        o.EndArr().Key("pending").Arr();
        for (int i = 0; i < cs.Pending.Count; i++)
        {
            var c = cs.Pending[i];
            o.Obj().Key("kind").Int(c.Kind).Key("flora").Int(c.Flora).Key("amount").Int(c.Amount).Key("by").Str(c.By ?? "").End();
        }
        o.EndArr().Key("counts").Arr()
            .Int(cs.Made).Int(cs.Inventions).Int(cs.Glimpses).Int(cs.Studies).Int(cs.Lessons)
            .Int(cs.Trinkets).Int(cs.Gifts).Int(cs.Hunts).Int(cs.Waterings).Int(cs.Slides).Int(cs.Swings)
            .Int(cs.Kites).Int(cs.Crossings).Int(cs.Weedings).Int(cs.Harvests).Int(cs.Visits)
            .EndArr()
            .End();
    }

    /// <summary>Reads a saved crafting state, checking each thing against its recipe; null when
    /// the payload is not an object.</summary>
    public static CraftState Read(object? raw)
    {
        var root = Json.AsObj(raw);
        // A non-object payload returns null despite the non-nullable return type, so callers must
        // check.
        if (root == null) return null!;
        // V is set to 1 whatever the saved "v" holds.
        var cs = new CraftState { V = 1, Born = Lg(root["born"], 0, 1e15, 0) };
        // now tracks the largest kept thing id, which is later used to lift NextId.
        int now = 0;
        var arr = Json.AsArr(root["things"]);
        if (arr != null)
            for (int i = 0; i < arr.Count && cs.Things.Count < 4096; i++)
            {
                var d = Json.AsObj(arr[i]);
                if (d == null) continue;
                double r0 = Json.Num(d["recipe"]);
                if (!Js.IsFinite(r0) || r0 != Math.Floor(r0) || !CraftRecipes.IsThing((int)r0)) continue;
                string? maker = Seed(d["maker"]);
                // A thing without a valid maker seed is dropped outright.
                if (maker == null) continue;
                var spec = CraftRecipes.Of((int)r0);
                var t = new Thing
                {
                    Id = I(d["id"], 1, 1_000_000_000),
                    Recipe = (int)r0,
                    Maker = maker,
                    X = U(d["x"], 0.5),
                    Y = U(d["y"], 0.5),
                    Rot = I(d["rot"], 0, 15),
                    Born = Lg(d["born"], 0, 1e15, 0),
                    Done = Lg(d["done"], -1, 1e15, -1),
                    Hue = I(d["hue"], 0, 359),
                    Group = I(d["group"], 0, 3),
                    State = I(d["state"], 0, 7),
                    Contents = I(d["contents"], 0, 65535),
                };
                t.Home = Json.IsNull(d["home"]) ? -1 : I(d["home"], -1, 1_000_000_000);
                if (t.Home == 0) t.Home = -1; // 0 is never a session id
                // Place is clamped to the category's slot range 0..slots-1, and categories without
                // slots get -1.
                int slots = CraftRecipes.PlaceCount(spec.Cat);
                t.Place = Json.IsNull(d["place"]) ? -1 : I(d["place"], -1, slots - 1);
                if (slots == 0) t.Place = -1;
                // Things in categories 0 and 1 cannot exist without a home, so they are dropped
                // when Home ended up negative.
                if ((spec.Cat == 0 || spec.Cat == 1) && t.Home < 0) continue;
                var helpers = Json.AsArr(d["helpers"]);
                if (helpers != null)
                    for (int k = 0; k < helpers.Count && t.Helpers.Count < 4; k++)
                    {
                        string? hp = Seed(helpers[k]);
                        if (hp != null && hp != maker && !t.Helpers.Contains(hp)) t.Helpers.Add(hp);
                    }
                t.Part = Parts(d["part"], spec.Parts.Length);
                // Stage is derived from the decoded parts, not read from the save. An unfinished
                // thing loses its Done time and an unfinished plant bed is dropped. A finished
                // thing with no Done time gets 0.
                t.Stage = CraftRecipes.StageOf(t.Part);
                if (t.Stage < ThingStage.DONE) { t.Done = -1; if (spec.Cat == (int)Cat.PlantBed) continue; }
                else if (t.Done < 0) t.Done = 0;
                if (spec.Cat != (int)Cat.PlantBed) t.State &= ~4; // a seed word is a plant's, nothing else's
                bool dup = false;
                for (int k = 0; k < cs.Things.Count; k++)
                {
                    var o = cs.Things[k];
                    // A thing repeats an earlier one when it has the same id, occupies the same
                    // home and place, or, for plant beds, has the same recipe and maker. The first
                    // one read wins.
                    if (o.Id == t.Id || (t.Home >= 0 && t.Place >= 0 && o.Home == t.Home && o.Place == t.Place)
                        || (spec.Cat == (int)Cat.PlantBed && o.Recipe == t.Recipe && o.Maker == t.Maker)) { dup = true; break; }
                }
                if (dup) continue;
                cs.Things.Add(t);
                if (t.Id > now) now = t.Id;
            }
        var wd = Json.AsObj(root["water"]);
        if (wd != null)
        {
            var w = new WaterState { RainEnd = Lg(wd["rainEnd"], -1, 1e15, -1) };
            // Water keeps at most 12 volumes, each clamped to 0..1e9, and at most 4 flows, each
            // clamped to 0..64.
            var vol = Json.AsArr(wd["vol"]); int nv = vol != null ? Math.Min(vol.Count, 12) : 0;
            w.Vol = new double[nv];
            for (int i = 0; i < nv; i++) w.Vol[i] = D(vol![i], 0, 1e9, 0);
            var flw = Json.AsArr(wd["flow"]); int nf = flw != null ? Math.Min(flw.Count, 4) : 0;
            w.Flow = new double[nf];
            for (int i = 0; i < nf; i++) w.Flow[i] = D(flw![i], 0, 64, 0);
            cs.Water = w;
        }
        arr = Json.AsArr(root["firsts"]);
        if (arr != null)
            for (int i = 0; i < arr.Count && cs.Firsts.Count < 23; i++)
            {
                var d = Json.AsObj(arr[i]);
                if (d == null) continue;
                double r0 = Json.Num(d["recipe"]);
                if (!Js.IsFinite(r0) || r0 != Math.Floor(r0) || !Recipe.Valid((int)r0)) continue;
                string? maker = Seed(d["maker"]);
                if (maker == null) continue;
                bool dup = false;
                for (int k = 0; k < cs.Firsts.Count; k++) if (cs.Firsts[k].Recipe == (int)r0) { dup = true; break; }
                if (dup) continue;
                cs.Firsts.Add(new FirstMade { Recipe = (int)r0, Maker = maker, Tick = Lg(d["tick"], 0, 1e15, 0), How = I(d["how"], 0, 4) });
            }
        arr = Json.AsArr(root["pending"]);
        if (arr != null)
            for (int i = 0; i < arr.Count && cs.Pending.Count < 16; i++)
            {
                var d = Json.AsObj(arr[i]);
                if (d == null) continue;
                double kind = Json.Num(d["kind"]);
                // Only kinds 1 and 2 are kept. A missing or non-finite kind matches neither and is
                // skipped.
                if (kind != 1 && kind != 2) continue;
                string? by = Seed(d["by"]);
                if (by == null) continue;
                cs.Pending.Add(new CraftCmd { Kind = (int)kind, Flora = I(d["flora"], 0, 1_000_000_000), Amount = I(d["amount"], 0, 255), By = by });
            }
        var c16 = Json.AsArr(root["counts"]);
        var n = new int[16];
        for (int i = 0; i < 16; i++) n[i] = c16 != null && i < c16.Count ? I(c16[i], 0, 1_000_000_000) : 0;
        cs.Made = n[0]; cs.Inventions = n[1]; cs.Glimpses = n[2]; cs.Studies = n[3]; cs.Lessons = n[4];
        cs.Trinkets = n[5]; cs.Gifts = n[6]; cs.Hunts = n[7]; cs.Waterings = n[8]; cs.Slides = n[9]; cs.Swings = n[10];
        cs.Kites = n[11]; cs.Crossings = n[12]; cs.Weedings = n[13]; cs.Harvests = n[14]; cs.Visits = n[15];
        cs.NextId = I(root["nextId"], 1, 1_000_000_000);
        // NextId is moved past the largest kept id so new ids never collide: saved nextId 5 with
        // kept ids 3 and 9 becomes 10.
        if (cs.NextId <= now) cs.NextId = now + 1;
        return cs;
    }

    static byte[] Parts(object? v, int n)
    {
        var b = Bytes(v, n);
        // Nonzero part bytes below 40 are raised to 40, while 0 stays 0: 0x05 becomes 40 and 0x30
        // stays 48.
        for (int i = 0; i < n; i++) if (b[i] != 0 && b[i] < 40) b[i] = 40;
        return b;
    }

    /// <summary>
    /// Write opens and closes its own object, unlike WriteLife, so nothing wraps it here. The
    /// finally block releases the rented writer.
    /// </summary>
    public static string Text(CraftState cs) { var w = Json.W.Rent(); try { Write(w, cs); return w.ToString(); } finally { w.Release(); } }
}

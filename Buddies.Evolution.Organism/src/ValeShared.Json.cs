/*
 * Turns the shared vale into one JSON object and back. ToJson borrows a pooled writer for WriteTo,
 * which emits the fields in a fixed key order, adds madeFeat only when it is non-empty, and adds
 * the vivarium sections only for a vivarium. FromJson rebuilds a fresh ValeShared from parsed
 * text, clamping every number, dropping entries it cannot use, and raising NextId to cover the ids
 * it loaded. Held is checked only after the objects are read, and wilds, hearth, craft and links
 * go through their own codecs in both directions.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    // THE VALE'S SAVE. The world itself (seed, span, clocks, grid, marks, things, structures)
    // and each part through its own codec (wilds, hearth, craft; the vivarium's links, ledger,
    // germs and words). The residents are saved one by one beside it (Serialize) and relinked;
    // the ground and the scenery's footprint are rebuilt from the layout, never saved.
    public sealed partial class ValeShared
    {
        public string ToJson()
        {
            // Rent and Release bracket the writer's use; the finally block returns it even when
            // WriteTo throws, and the string is taken before it is released.
            Json.W w = Json.W.Rent();
            try
            {
                WriteTo(w);
                return w.ToString();
            }
            finally { w.Release(); }
        }

        /// <summary>Writes the whole vale object into <paramref name="w"/>. Key order is the
        /// save format.</summary>
        public void WriteTo(Json.W w)
        {
            w.Obj().Key("valeVersion").Int(VALE_VERSION).Key("seed").Str(Seed ?? "").Key("span").Dbl(Span)
             .Key("tick").Int(Tick).Key("round").Int(Round);
            // The grid is written as hex; ReadGrid accepts it only at exactly two characters per
            // cell.
            w.Key("grid").Hex(Grid);
            w.Key("marks").Arr();
            for (int i = 0; i < Marks.Count; i++)
                w.Obj().Key("x").Dbl(Marks[i].X).Key("kind").Int(Marks[i].Kind).Key("y").Dbl(Marks[i].Y).End();
            w.EndArr();
            w.Key("held").Int(Held).Key("nextId").Int(NextId).Key("spawn").Int(Spawn);
            w.Key("objects").Arr();
            for (int i = 0; i < Objects.Count; i++)
            {
                WorldObject o = Objects[i];
                w.Obj().Key("kind").Int(o.Kind).Key("x").Dbl(o.X).Key("y").Dbl(o.Y).Key("present").Bool(o.Present)
                 .Key("ttl").Int(o.Ttl).Key("vx").Dbl(o.Vx).Key("vy").Dbl(o.Vy).Key("wind").Dbl(o.Wind)
                 .Key("persist").Bool(o.Persist).Key("fresh").Int(o.Fresh).Key("locked").Bool(o.Locked)
                 .Key("id").Int(o.Id).Key("pantry").Bool(o.Pantry).Key("carried").Bool(o.Carried).End();
            }
            w.EndArr();
            // Each entry is written as an array of the key followed by its values, [id, v0, v1,
            // ...]; a null value writes just [id], which reads back as an empty array.
            if (MadeFeat != null && MadeFeat.Count > 0)
            {
                w.Key("madeFeat").Arr();
                foreach (var kv in MadeFeat)
                {
                    w.Arr().Int(kv.Key);
                    if (kv.Value != null) for (int k = 0; k < kv.Value.Length; k++) w.Int(kv.Value[k]);
                    w.EndArr();
                }
                w.EndArr();
            }
            w.Key("structures");
            // Null structures are written as JSON null, which keeps it apart from an empty list.
            if (Structures == null) w.Null();
            else
            {
                w.Arr();
                for (int i = 0; i < Structures.Count; i++)
                {
                    Structure s = Structures[i];
                    w.Obj().Key("id").Int(s.Id).Key("bp").Str(s.Bp).Key("x").Dbl(s.X).Key("y").Dbl(s.Y)
                     .Key("site").Int(s.Site).Key("siteId").Int(s.SiteId).Key("pieces").Int(s.Pieces)
                     .Key("stage").Int(s.Stage).Key("rot").Int(s.Rot).Key("comp").Ints(s.Comp).Key("done").Int(s.Done);
                    w.Key("by").Arr();
                    for (int k = 0; k < s.By.Count; k++) w.Obj().Key("seed").Str(s.By[k].Seed).Key("n").Int(s.By[k].N).End();
                    w.EndArr().End();
                }
                w.EndArr();
            }
            w.Key("wilds"); if (Wilds == null) w.Null(); else WildsJson.Write(w, Wilds);
            w.Key("hearth"); if (Hearth == null) w.Null(); else HearthJson.Write(w, Hearth);
            w.Key("craft"); if (Craft == null) w.Null(); else CraftJson.Write(w, Craft);
            // These sections exist only in a vivarium save; germs are written only when it is a
            // body vale.
            if (Vivarium)
            {
                LinkJson.WriteVale(w, this);
                w.Key("bodyVale").Bool(BodyVale).Key("mindVale").Bool(MindVale).Key("formVale").Bool(FormVale);
                if (BodyVale) GermJson.WriteVale(w, this);
                MindWords.WriteVale(w, this);
            }
            w.End();
        }

        /// <summary>A vale from its save; null when the text holds no vale object. Every number
        /// is clamped, a grid of the wrong size reads as open floor, and the held thing is kept
        /// only while it points at a present thing.</summary>
        public static ValeShared FromJson(string json)
        {
            JObj raw = Json.AsObj(Json.Parse(json));
            // Text that does not parse to an object gives null, never a partially filled vale.
            if (raw == null) return null;
            var v = new ValeShared();
            v.Seed = raw["seed"] as string ?? "";
            v.Span = Json.ClampNum(raw["span"], World2D.SPAN_MIN, World2D.SPAN_MAX, World2D.SPAN_DEFAULT);
            v.Tick = (long)Json.ClampNum(raw["tick"], 0, 1e15, 0);
            // A missing round is derived from the tick: with ROUNDS_PER_TICK r, tick 100 gives
            // round 100 * r.
            v.Round = (long)Json.ClampNum(raw["round"], 0, 4e15, v.Tick * ROUNDS_PER_TICK);
            v.GridN = World2D.GN;
            v.Grid = ReadGrid(raw["grid"] as string);
            var marks = new List<WorldMark>();
            List<object> ma = Json.AsArr(raw["marks"]);
            if (ma != null)
                for (int i = 0; i < ma.Count; i++)
                {
                    JObj m = Json.AsObj(ma[i]);
                    if (m == null) continue;
                    // Mark coordinates are read unclamped and left to SanMarks; kind is held to
                    // 0..31.
                    marks.Add(new WorldMark { X = Json.Num(m["x"]), Y = Json.Num(m["y"]), Kind = Json.ClampInt(m["kind"], 0, 31) });
                }
            v.Marks = SanMarks(marks);
            // NextId starts at the saved value and is raised to the largest object id found, so it
            // is never below an id in use.
            int maxId = Json.ClampInt(raw["nextId"], 0, 1000000000);
            List<object> oa = Json.AsArr(raw["objects"]);
            if (oa != null)
                for (int i = 0; i < oa.Count && v.Objects.Count < World2DBuild.OBJECTS_BOUND; i++)
                {
                    JObj o = Json.AsObj(oa[i]) ?? new JObj();
                    var ob = new WorldObject
                    {
                        Kind = Json.ClampInt(o["kind"], 0, 19),
                        X = Json.ClampNum(o["x"], 0, 1, 0.5), Y = Json.ClampNum(o["y"], 0, 1, 0.5),
                        Present = !(o["present"] is bool) || (bool)o["present"],
                        Ttl = Json.ClampInt(o["ttl"], -1, 100000),
                        Vx = Json.ClampNum(o["vx"], -0.05, 0.05, 0), Vy = Json.ClampNum(o["vy"], -0.05, 0.05, 0),
                        Wind = Json.ClampNum(o["wind"], 0, 255, 0),
                        Persist = Json.Truthy(o["persist"]), Fresh = Json.ClampInt(o["fresh"], 0, 10000),
                        Locked = Json.Truthy(o["locked"]), Id = Json.ClampInt(o["id"], 0, 1000000000),
                        Pantry = Json.Truthy(o["pantry"]), Carried = Json.Truthy(o["carried"]),
                    };
                    if (ob.Id > maxId) maxId = ob.Id;
                    v.Objects.Add(ob);
                }
            v.NextId = maxId;
            // Without a saved spawn, the value set by the constructor is kept.
            if (!Json.IsNull(raw["spawn"])) v.Spawn = Rng.ToUint32(Json.Num(raw["spawn"]));
            int held = Json.IsNull(raw["held"]) ? -1 : Json.ClampInt(raw["held"], -1, 1000000000);
            // Held survives only if its index falls within the loaded objects and that object is
            // present; an object cut by the bound or absent resets it to -1.
            v.Held = held >= 0 && held < v.Objects.Count && v.Objects[held].Present ? held : -1;
            List<object> fa = Json.AsArr(raw["madeFeat"]);
            if (fa != null)
                for (int i = 0; i < fa.Count; i++)
                {
                    List<object> e = Json.AsArr(fa[i]);
                    // Empty entries are skipped, and a repeated id overwrites the earlier entry.
                    if (e == null || e.Count < 1) continue;
                    int id = Json.ClampInt(e[0], 0, 1000000000);
                    var q = new int[e.Count - 1];
                    for (int k = 1; k < e.Count; k++) q[k - 1] = Json.ClampInt(e[k], -1000000000, 1000000000);
                    if (v.MadeFeat == null) v.MadeFeat = new Dictionary<int, int[]>();
                    v.MadeFeat[id] = q;
                }
            List<object> sa = Json.AsArr(raw["structures"]);
            if (sa != null)
            {
                v.Structures = new List<Structure>();
                for (int i = 0; i < sa.Count; i++)
                {
                    JObj o = Json.AsObj(sa[i]);
                    string bp = o != null ? o["bp"] as string : null;
                    // A structure with no blueprint string, or one World2DBuild does not know, is
                    // dropped.
                    if (bp == null || World2DBuild.Of(bp) == null) continue;
                    var s = new Structure
                    {
                        Id = Json.ClampInt(o["id"], 0, 1000000000), Bp = bp,
                        X = Json.ClampNum(o["x"], 0, 1, 0.5), Y = Json.ClampNum(o["y"], 0, 1, 0.5),
                        Site = Json.ClampInt(o["site"], -1, World2DBuild.OBJECTS_BOUND - 1),
                        SiteId = Json.ClampInt(o["siteId"], 0, 1000000000),
                        Pieces = Json.ClampInt(o["pieces"], 0, 1000000), Stage = Json.ClampInt(o["stage"], 0, 3),
                        Rot = Json.ClampInt(o["rot"], 0, 15), Done = (long)Json.ClampNum(o["done"], -1, 1e15, -1),
                    };
                    List<object> comp = Json.AsArr(o["comp"]);
                    // Saved components beyond the length of Comp are ignored.
                    if (comp != null) for (int k = 0; k < comp.Count && k < s.Comp.Length; k++) s.Comp[k] = Json.ClampInt(comp[k], 0, 1000000);
                    List<object> by = Json.AsArr(o["by"]);
                    if (by != null)
                        for (int k = 0; k < by.Count; k++)
                        {
                            JObj b = Json.AsObj(by[k]);
                            // Contributors without a string seed are skipped.
                            if (b == null || !(b["seed"] is string)) continue;
                            s.By.Add(new Contrib { Seed = (string)b["seed"], N = Json.ClampInt(b["n"], 0, 1000000) });
                        }
                    v.Structures.Add(s);
                }
            }
            v.Wilds = WildsJson.Read(raw["wilds"]);
            v.Hearth = HearthJson.Read(raw["hearth"]);
            v.Craft = CraftJson.Read(raw["craft"]);
            LinkJson.ReadVale(raw, v);
            // The link codec reads a body vale off the save's version; the flags saved beside it
            // say which formats this vivarium holds.
            if (v.Vivarium && !Json.IsNull(raw["bodyVale"]))
            {
                v.BodyVale = Json.Truthy(raw["bodyVale"]);
                v.MindVale = Json.Truthy(raw["mindVale"]);
                v.FormVale = Json.Truthy(raw["formVale"]);
            }
            return v;
        }

        static byte[] ReadGrid(string hex)
        {
            int n = World2D.GN * World2D.GN;
            var g = new byte[n];
            // Null text or text of the wrong length returns the all-zero grid.
            if (hex == null || hex.Length != n * 2) return g;
            for (int i = 0; i < n; i++)
            {
                // Two hex digits form one byte: "0A" gives 0 * 16 + 10 = 10.
                int b = Rng.HexVal(hex[2 * i]) * 16 + Rng.HexVal(hex[2 * i + 1]);
                // Only the three cell states exist; anything else reads as blocked.
                g[i] = (byte)(b <= World2D.VOID ? b : World2D.BLOCKED);
            }
            return g;
        }
    }
}

/*
 * Writes an immune record as a JSON object under the key "immune", reads one back from parsed JSON
 * with every value clamped, and renders the same record as a compact "|imm:" text section.
 * WriteLife and LifeText both emit nothing for a null or default record. ReadLife starts from a
 * new ImmuneLife and fills only the sections that parse, so any missing or malformed part keeps
 * its default. Slot order matters in both directions: the reader uses each row's index to choose
 * its slot.
 */
using System.Collections.Generic;
using System.Text;

namespace Buddies.Evolution.Organism
{
/// <summary>
/// Snapshot + pack codec, loader for the immune record.  Pinned shapes (JS
/// order, key names):
///   w.immune = { inf:[[id,"XXXX",load,ticks]|null, 4].
///     mem:[[sig,tq,1|0]|null, 4], set, signal,
///     harm:[[id,organ,dmg,tox],...],  closed:0|1,
///     n:[caught,cleared,titreCaps,evicted]  [, care:[medUntil,warmUntil,restUntil]]
///   }
/// Read is hostile-safe: tables clamp to their arity / to the claiming rows.
/// </summary>
public static class ImmuneJson
{
    public static void WriteLife(Json.W w, ImmuneLife im)
    {
        // A null or default record writes nothing, so no "immune" key appears at all.
        if (im == null || im.IsDefault()) return;
        w.Key("immune").Obj().Key("inf").Arr();
        // Null slots are written as JSON null rather than skipped, so each row keeps its index and
        // ReadLife can put row i back in slot i.
        foreach (Infection c in im.Inf)
            if (c == null) w.Null();
            else w.Arr().Int(c.Id).Str(c.G.Hex()).Int(c.Load).Int(c.Ticks).EndArr();
        w.EndArr().Key("mem").Arr();
        foreach (MemSlot e in im.Mem)
            if (e == null) w.Null();
            else w.Arr().Int(e.Sig).Int(e.TQ).Bool(e.Maternal).EndArr();
        w.EndArr().Key("set").Dbl(im.SetAcc).Key("signal").Int(im.Signal)
            .Key("harm").Arr();
        foreach (HarmAcct h in im.Harm)
            w.Arr().Int(h.Id).Int(h.Organ).Dbl(h.Dmg).Dbl(h.Tox).EndArr();
        w.EndArr().Key("closed").Bool(im.Closed)
            .Key("n").Arr().Int(im.Caught).Int(im.Cleared).Int(im.TitreCaps)
            .Int(im.Evicted).EndArr();
        // Care is written only when at least one deadline is zero or more. When all three are
        // negative the key is left out, and ReadLife then keeps the values a new ImmuneLife has.
        if (im.MedUntil >= 0 || im.WarmUntil >= 0 || im.RestUntil >= 0)
            w.Key("care").Arr().Int(im.MedUntil).Int(im.WarmUntil).Int(im.RestUntil).EndArr();
        w.End();
    }

    public static ImmuneLife ReadLife(object src)
    {
        ImmuneLife im = new ImmuneLife();
        JObj o = Json.AsObj(src);
        // A source that is not an object returns the fresh default record unchanged.
        if (o == null) return im;
        List<object> inf = Json.AsArr(o["inf"]);
        if (inf != null)
            for (int i = 0; i < inf.Count && i < im.Inf.Length; i++)
            {
                List<object> q = Json.AsArr(inf[i]);
                // Short rows, and rows whose strain text fails Strain.TryParse, are skipped, so
                // that slot stays as the new record had it.
                if (q == null || q.Count < 4) continue;
                Strain g;
                if (!Strain.TryParse(q[1] as string, out g)) continue;
                im.Inf[i] = new Infection
                {
                    Id = Json.ClampInt(q[0], 0, 2000000000),
                    G = g,
                    Load = Json.ClampInt(q[2], 0, 1000000),
                    Ticks = Json.ClampInt(q[3], 0, 2000000000)
                };
            }
        List<object> mem = Json.AsArr(o["mem"]);
        if (mem != null)
            for (int i = 0; i < mem.Count && i < im.Mem.Length; i++)
            {
                List<object> q = Json.AsArr(mem[i]);
                if (q == null || q.Count < 3) continue;
                im.Mem[i] = new MemSlot { Sig = Json.ClampInt(q[0], 0, 65535),
                    TQ = (long)Json.ClampNum(q[1], 0, 4294967295.0, 0), Maternal = Json.Truthy(q[2]) };
            }
        im.SetAcc = Json.ClampNum(o["set"], 0, 1e6, 0);
        im.Signal = Json.ClampInt(o["signal"], 0, 255);
        List<object> harm = Json.AsArr(o["harm"]);
        if (harm != null)
            for (int i = 0; i < harm.Count; i++)
            {
                List<object> q = Json.AsArr(harm[i]);
                if (q == null || q.Count < 4) continue;
                im.Harm.Add(new HarmAcct
                {
                    Id = Json.ClampInt(q[0], 0, 2000000000), Organ = Json.ClampInt(q[1], 0, 63),
                    Dmg = Json.ClampNum(q[2], 0, 1e12, 0), Tox = Json.ClampNum(q[3], 0, 1e12, 0)
                });
            }
        im.Closed = Json.Truthy(o["closed"]);
        List<object> n = Json.AsArr(o["n"]);
        // The counters are read only when all four are present; a shorter array leaves all four at
        // their defaults.
        if (n != null && n.Count >= 4)
        {
            im.Caught = Json.ClampInt(n[0], 0, 2000000000);
            im.Cleared = Json.ClampInt(n[1], 0, 2000000000);
            im.TitreCaps = Json.ClampInt(n[2], 0, 2000000000);
            im.Evicted = Json.ClampInt(n[3], 0, 2000000000);
        }
        List<object> care = Json.AsArr(o["care"]);
        if (care != null && care.Count >= 3)
        {
            // -1 is both the lower bound and the fallback for values that do not clamp.
            im.MedUntil = (long)Json.ClampNum(care[0], -1, 1e15, -1);
            im.WarmUntil = (long)Json.ClampNum(care[1], -1, 1e15, -1);
            im.RestUntil = (long)Json.ClampNum(care[2], -1, 1e15, -1);
        }
        return im;
    }

    /// <summary>Pack section in JS field order (in|mem|set|signal|harm..|n|care), only when there is content.</summary>
    public static string LifeText(ImmuneLife im)
    {
        if (im == null || im.IsDefault()) return "";
        StringBuilder sb = new StringBuilder(128);
        sb.Append("|imm:");
        // Every slot, null or not, is followed by a comma. Slots [null, id 5 load 10 ticks 3] give
        // "-,5/<hex>/10/3," before the ';'.
        foreach (Infection c in im.Inf)
            sb.Append(c == null ? "-" : JsNum.IntStr(c.Id) + "/" + c.G.Hex()
                + "/" + JsNum.IntStr(c.Load) + "/" + JsNum.IntStr(c.Ticks))
                .Append(',');
        sb.Append(';');
        foreach (MemSlot e in im.Mem)
            sb.Append(e == null ? "-" : JsNum.IntStr(e.Sig) + "/"
                + JsNum.IntStr(e.TQ) + (e.Maternal ? "m" : ""))
                .Append(',');
        // SetAcc is printed with six fixed decimals, so 0.5 becomes "0.500000", in JS toFixed
        // form.
        sb.Append(';').Append(JsNum.ToFixed(im.SetAcc, 6)).Append(',')
            .Append(JsNum.IntStr(im.Signal));
        // Each harm row adds its own ";h" segment, so an empty harm list adds nothing between the
        // signal and the closed flag.
        foreach (HarmAcct h in im.Harm)
            sb.Append(";h").Append(JsNum.IntStr(h.Id)).Append('/')
                .Append(JsNum.IntStr(h.Organ)).Append('/')
                .Append(JsNum.ToFixed(h.Dmg, 6)).Append('/')
                .Append(JsNum.ToFixed(h.Tox, 6));
        sb.Append(';').Append(im.Closed ? '1' : '0').Append(',')
            .Append(JsNum.IntStr(im.Caught)).Append(',')
            .Append(JsNum.IntStr(im.Cleared)).Append(',')
            .Append(JsNum.IntStr(im.TitreCaps)).Append(',')
            .Append(JsNum.IntStr(im.Evicted));
        if (im.MedUntil >= 0 || im.WarmUntil >= 0 || im.RestUntil >= 0)
            sb.Append(";care").Append(JsNum.IntStr(im.MedUntil)).Append(',')
                .Append(JsNum.IntStr(im.WarmUntil)).Append(',')
                .Append(JsNum.IntStr(im.RestUntil));
        return sb.ToString();
    }
}
}

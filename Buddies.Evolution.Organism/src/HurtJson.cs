/*
 * Stores and restores a HurtLife as JSON and builds a short text digest of it. Write emits one
 * "hurt" object made of positional arrays. Read rebuilds a fresh HurtLife from the parsed object
 * by index, clamping every value into a range and skipping sections that are absent or too short.
 * Both methods must therefore keep the same field order. Read keeps at most 12 wounds and 16 inbox
 * entries. Text writes a subset of the same state for display or comparison and cannot be read
 * back.
 */
using System;
using System.Text;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Hurt's persistence: the JSON form of a HurtLife and its compact text digest.
    /// </summary>
    public static class HurtJson
    {
        // Json.Num has no NaN round trip, so LastH uses an impossible H as its nil.
        private const double NO_H = -1e9;

        /// <summary>
        /// Every section is an array rather than an object, so a field's position is its identity;
        /// Read indexes the same positions.
        /// </summary>
        public static void Write(Json.W w, HurtLife h)
        {
            if (h == null || h.IsDefault()) return; // no key at all for an untouched life
            w.Key("hurt").Obj();
            w.Key("wounds").Arr();
            for (int k = 0; k < h.Wounds.Count; k++)
            {
                var x = h.Wounds[k];
                // Twelve fields in this order; Read skips any wound array with fewer than 12
                // entries. A null By is written as "", which Str turns back into null on reading.
                w.Arr().Int(x.Kind).Int(x.Part).Dbl(x.Depth).Dbl(x.Size).Dbl(x.Bleed).Dbl(x.Clot)
                  .Dbl(x.Infect).Int(x.Born).Int(x.Stage).Dbl(x.Set).Bool(x.Crooked).Str(x.By ?? "")
                  .EndArr();
            }
            w.EndArr();
            // Inbox is indexed only up to InboxN, so any slots past that count are not written.
            w.Key("inbox").Arr(); // only live entries
            for (int k = 0; k < h.InboxN; k++)
                w.Arr().Int(h.Inbox[k].Kind).Int(h.Inbox[k].Part).Dbl(h.Inbox[k].Amount)
                 .Int(h.Inbox[k].Arg).Str(h.Inbox[k].By ?? "").EndArr();
            w.EndArr();
            // Seven counters at positions 0..6; Read ignores the whole array unless all seven are
            // present, and clamps Lesion to 0..7.
            w.Key("n").Arr().Int(h.InboxDropped).Int(h.Healed).Int(h.Tended).Int(h.Cared).Int(h.Falls)
             .Int(h.WoundInfections).Int(h.Lesion).EndArr();
            w.Key("taken").Ints(h.Taken);
            // Read accepts 3, 5 or 7 entries here, so Doses/Inspected and the LastX/LastY pair can
            // be missing from older data; appending keeps that working, but reordering does not.
            w.Key("v").Arr().Dbl(h.LungWater).Dbl(double.IsNaN(h.LastH) ? NO_H : h.LastH)
             .Dbl(h.ErrorLoad).Dbl(h.Doses).Int(h.Inspected).Dbl(h.LastX).Dbl(h.LastY).EndArr();
            // The sens, by and acute arrays use their own lengths; Read copies only as many
            // entries as both sides have.
            w.Key("sens").Arr();
            for (int k = 0; k < h.Sens.Length; k++) w.Dbl(h.Sens[k]);
            w.EndArr();
            w.Key("by").Arr();
            for (int k = 0; k < h.LastBy.Length; k++) w.Str(h.LastBy[k] ?? "");
            w.EndArr();
            w.Key("acute").Arr();
            for (int k = 0; k < h.Noci.Length; k++) w.Dbl(h.Noci[k]);
            w.EndArr();
            // Two tick stamps; Read falls back to -100000 for each.
            w.Key("t").Arr().Dbl(h.TendedT).Dbl(h.RestT).EndArr();
            w.End();
        }

        /// <summary>
        /// Starting from a new HurtLife means any section that is missing or too short keeps the
        /// constructor default. Each section is read independently of the others.
        /// </summary>
        public static HurtLife Read(object src)
        {
            var h = new HurtLife();
            var j = Json.AsObj(src);
            if (j == null) return h;
            var wl = Json.AsArr(j["wounds"]);
            if (wl != null)
                for (int k = 0; k < wl.Count && h.Wounds.Count < 12; k++)
                {
                    var x = Json.AsArr(wl[k]);
                    if (x == null || x.Count < 12) continue;
                    h.Wounds.Add(new Wound
                    {
                        Kind = Json.ClampInt(x[0], 0, 17),
                        Part = Json.ClampInt(x[1], -2, 255),
                        Depth = Json.ClampNum(x[2], 0, 255, 0),
                        Size = Json.ClampNum(x[3], 0, 255, 0),
                        Bleed = Json.ClampNum(x[4], 0, 64, 0),
                        Clot = Json.ClampNum(x[5], 0, 1, 0),
                        Infect = Json.ClampNum(x[6], 0, 255, 0),
                        Born = (long)Json.ClampNum(x[7], -1e15, 1e15, 0),
                        Stage = Json.ClampInt(x[8], 0, 4),
                        Set = Json.ClampNum(x[9], 0, 1, 0),
                        Crooked = Json.Truthy(x[10]),
                        By = Str(x[11]),
                    });
                }
            var il = Json.AsArr(j["inbox"]);
            if (il != null)
                for (int k = 0; k < il.Count && h.InboxN < 16; k++)
                {
                    var x = Json.AsArr(il[k]);
                    if (x == null || x.Count < 5) continue;
                    // The post-increment reserves slot s and advances InboxN before the fields are
                    // filled.
                    int s = h.InboxN++;
                    h.Inbox[s].Kind = Json.ClampInt(x[0], 0, 17);
                    h.Inbox[s].Part = Json.ClampInt(x[1], -2, 255);
                    h.Inbox[s].Amount = Json.ClampNum(x[2], 0, 1e6, 0);
                    h.Inbox[s].Arg = Json.ClampInt(x[3], -1, 512);
                    h.Inbox[s].By = Str(x[4]);
                }
            var n = Json.AsArr(j["n"]);
            // A shorter counter array is ignored as a whole rather than read in part.
            if (n != null && n.Count >= 7)
            {
                h.InboxDropped = Json.ClampInt(n[0], 0, 2000000000);
                h.Healed = Json.ClampInt(n[1], 0, 2000000000);
                h.Tended = Json.ClampInt(n[2], 0, 2000000000);
                h.Cared = Json.ClampInt(n[3], 0, 2000000000);
                h.Falls = Json.ClampInt(n[4], 0, 2000000000);
                h.WoundInfections = Json.ClampInt(n[5], 0, 2000000000);
                h.Lesion = Json.ClampInt(n[6], 0, 7);
            }
            var tk = Json.AsArr(j["taken"]);
            if (tk != null)
                for (int k = 0; k < h.Taken.Length && k < tk.Count; k++)
                    h.Taken[k] = Json.ClampInt(tk[k], 0, 2000000000);
            var v = Json.AsArr(j["v"]);
            // With 3 or 4 entries only LungWater, LastH and ErrorLoad are set. With 5 or 6, Doses
            // and Inspected are added, and 7 adds the position.
            if (v != null && v.Count >= 3)
            {
                h.LungWater = Json.ClampNum(v[0], 0, 255, 0);
                // Clamping to the floor NO_H, with NO_H also as the fallback, sends a missing or
                // too-low value to NaN on the next line, which mirrors Write.
                double li = Json.ClampNum(v[1], NO_H, 1e6, NO_H);
                h.LastH = li <= NO_H ? double.NaN : li;
                h.ErrorLoad = Json.ClampNum(v[2], 0, 255, 0);
                if (v.Count >= 5) { h.Doses = Json.ClampNum(v[3], 0, 1e6, 0); h.Inspected = Json.ClampInt(v[4], 0, 2000000000); }
                // Position - an older saved life without it keeps the default LastX/LastY.
                if (v.Count >= 7) { h.LastX = Json.ClampNum(v[5], -4, 5, 0); h.LastY = Json.ClampNum(v[6], -4, 5, 0); }
            }
            var se = Json.AsArr(j["sens"]);
            if (se != null)
                for (int k = 0; k < h.Sens.Length && k < se.Count; k++)
                    h.Sens[k] = Json.ClampNum(se[k], 0, 255, 0);
            var by = Json.AsArr(j["by"]);
            if (by != null)
                for (int k = 0; k < h.LastBy.Length && k < by.Count; k++)
                    h.LastBy[k] = Str(by[k]);
            var aq = Json.AsArr(j["acute"]);
            if (aq != null)
                for (int k = 0; k < h.Noci.Length && k < aq.Count; k++)
                    h.Noci[k] = Json.ClampNum(aq[k], 0, 1e6, 0);
            var tt = Json.AsArr(j["t"]);
            if (tt != null && tt.Count >= 2)
            {
                // The clamp to ±1e15 runs before the cast, so the cast to long cannot overflow.
                h.TendedT = (long)Json.ClampNum(tt[0], -1e15, 1e15, -100000);
                h.RestT = (long)Json.ClampNum(tt[1], -1e15, 1e15, -100000);
            }
            return h;
        }

        /// <summary>
        /// Any non-string or empty value becomes null. Longer text is cut to 80 characters, so a
        /// 100-character name keeps its first 80.
        /// </summary>
        private static string Str(object x)
        {
            var s = x as string;
            return string.IsNullOrEmpty(s) ? null : (s.Length <= 80 ? s : s.Substring(0, 80));
        }

        // Compact text digest of the hurt state; empty for a life hurt never touched.
        public static string Text(HurtLife h)
        {
            // Returns an empty string for a null or default life, the same test Write uses to emit
            // nothing.
            if (h == null || h.IsDefault()) return "";
            var sb = new StringBuilder(128);
            sb.Append("|hurt:");
            // Each wound appears as kind@part:depth,size,bleed,clot,infect,born,stage,set followed
            // by 'c' or '-' and a ';'. By is left out.
            for (int k = 0; k < h.Wounds.Count; k++)
            {
                var x = h.Wounds[k];
                sb.Append(JsNum.IntStr(x.Kind)).Append('@').Append(JsNum.IntStr(x.Part)).Append(':')
                  .Append(JsNum.ToFixed(x.Depth, 4)).Append(',').Append(JsNum.ToFixed(x.Size, 4)).Append(',')
                  .Append(JsNum.ToFixed(x.Bleed, 6)).Append(',').Append(JsNum.ToFixed(x.Clot, 6)).Append(',')
                  .Append(JsNum.ToFixed(x.Infect, 4)).Append(',').Append(JsNum.IntStr(x.Born)).Append(',')
                  .Append(JsNum.IntStr(x.Stage)).Append(',').Append(JsNum.ToFixed(x.Set, 6))
                  .Append(x.Crooked ? 'c' : '-').Append(';');
            }
            // Gives the inbox count after '#', then a kind/amount pair for each live entry.
            sb.Append('#').Append(JsNum.IntStr(h.InboxN));
            for (int k = 0; k < h.InboxN; k++)
                sb.Append(',').Append(JsNum.IntStr(h.Inbox[k].Kind)).Append('/').Append(JsNum.ToFixed(h.Inbox[k].Amount, 4));
            sb.Append('#').Append(JsNum.IntStr(h.InboxDropped)).Append(',').Append(JsNum.IntStr(h.Healed)).Append(',')
              .Append(JsNum.IntStr(h.Tended)).Append(',').Append(JsNum.IntStr(h.Cared)).Append(',')
              .Append(JsNum.IntStr(h.Falls)).Append(',').Append(JsNum.IntStr(h.WoundInfections)).Append(',')
              .Append(JsNum.IntStr(h.Lesion)).Append(',').Append(JsNum.ToFixed(h.LungWater, 4)).Append(',')
              .Append(JsNum.ToFixed(h.ErrorLoad, 6)).Append(',').Append(JsNum.ToFixed(h.Doses, 6)).Append(',')
              .Append(JsNum.IntStr(h.Inspected));
            // Only nonzero Sens and Noci entries appear, each tagged with its index, for example
            // ",s2=" followed by the value.
            for (int k = 0; k < h.Sens.Length; k++)
                if (h.Sens[k] != 0) sb.Append(",s").Append(JsNum.IntStr(k)).Append('=').Append(JsNum.ToFixed(h.Sens[k], 4));
            for (int k = 0; k < h.Noci.Length; k++)
                if (h.Noci[k] != 0) sb.Append(",a").Append(JsNum.IntStr(k)).Append('=').Append(JsNum.ToFixed(h.Noci[k], 6));
            // The two tick stamps close the digest as ",t" TendedT/RestT.
            sb.Append(",t").Append(JsNum.IntStr(h.TendedT)).Append('/').Append(JsNum.IntStr(h.RestT));
            return sb.ToString();
        }
    }
}

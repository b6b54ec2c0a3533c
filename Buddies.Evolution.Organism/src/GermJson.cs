/*
 * Saves a vale's germ table as a positional JSON object, reads it back, and renders it as a short
 * text line. WriteVale and ReadVale must agree on positions. Counters go in a four-number array,
 * each strain in its own array, and the remaining tallies in one flat "c2" array, while GermEnv
 * writes and reads the wild strains and the two stores. ReadVale builds a fresh table and attaches
 * it only at the end.
 */
using System;
using System.Text;

namespace Buddies.Evolution.Organism
{
    public static class GermJson
    {
        /// <summary>
        /// Writes nothing for a missing or empty table, which ReadVale turns back into no table.
        /// </summary>
        public static void WriteVale(Json.W w, ValeShared v)
        {
            var T = v.Germs;
            if (T == null || T.IsEmpty)
                return;

            w.Key("germs").Obj();

            w.Key("next").Int(T.NextId);
            // Order is Catches, Mutants, SlotFails, Pruned, matching the reads at cnt[0] to
            // cnt[3].
            w.Key("n").Arr().Int(T.Catches).Int(T.Mutants).Int(T.SlotFails).Int(T.Pruned).EndArr();

            w.Key("strains").Arr();
            // Each strain row holds id, parent, genome hex, born, extinct, current hosts,
            // infections, deaths, ended and wild. ReadVale needs the first eight and treats the
            // last two as optional.
            foreach (var r in T.Strains)
                w.Arr().Int(r.Id).Int(r.Parent).Str(r.G.Hex())
                    .Int(r.Born).Int(r.Extinct).Int(r.HostsNow)
                    .Int(r.InfEver).Int(r.DeathsEver).Int(r.Ended).Bool(r.Wild).EndArr();
            w.EndArr();

            // The c2 layout is the four ByRoute counts, then Ended, EnvDrops and DeathStarving,
            // then the DeathStage counts (read back as eight, at indices 7 to 14), and Spillovers
            // last at index 15.
            w.Key("c2").Arr();
            foreach (var n in T.ByRoute)
                w.Int(n);
            w.Int(T.Ended).Int(T.EnvDrops).Int(T.DeathStarving);
            foreach (var n in T.DeathStage)
                w.Int(n);
            w.Int(T.Spillovers);
            w.EndArr();

            GermEnv.WriteWild(w, T);
            GermEnv.WriteStores(w, "ground", T.Ground);
            GermEnv.WriteStores(w, "water", T.Water);

            w.End();
        }

        public static void ReadVale(JObj raw, ValeShared v)
        {
            // Clearing first means an absent or malformed germs block leaves the vale with no
            // table, not the old one.
            v.Germs = null;

            var o = Json.AsObj(raw["germs"]);
            if (o == null)
                return;

            var T = new GermTable();

            // Clamped to 1..2000000000 and raised past any loaded strain id further down.
            T.NextId = Json.ClampInt(o["next"], 1, 2000000000);

            var cnt = Json.AsArr(o["n"]);
            // Counters are read only when all four are present; otherwise they keep the fresh
            // table's values.
            if (cnt != null && cnt.Count >= 4)
            {
                T.Catches = (long)Json.ClampNum(cnt[0], 0, 1e15, 0);
                T.Mutants = (long)Json.ClampNum(cnt[1], 0, 1e15, 0);
                T.SlotFails = (long)Json.ClampNum(cnt[2], 0, 1e15, 0);
                T.Pruned = (long)Json.ClampNum(cnt[3], 0, 1e15, 0);
            }

            var str = Json.AsArr(o["strains"]);
            if (str != null)
                for (int i = 0; i < str.Count; i++)
                {
                    var e = Json.AsArr(str[i]);
                    // Rows shorter than eight or with an unparsable genome are dropped, and a
                    // repeated id keeps its first row.
                    if (e == null || e.Count < 8)
                        continue;

                    if (!Strain.TryParse(e[2] as string, out var g))
                        continue;

                    int id = Json.ClampInt(e[0], 1, 2000000000);
                    if (T.ById(id) != null)
                        continue;

                    T.Strains.Add(new StrainRec
                    {
                        Id = id,
                        Parent = Json.ClampInt(e[1], 0, 2000000000),
                        G = g,
                        Born = (long)Json.ClampNum(e[3], 0, 1e15, 0),
                        Extinct = (long)Json.ClampNum(e[4], -1, 1e15, -1),
                        HostsNow = Json.ClampInt(e[5], 0, 2000000000),
                        InfEver = Json.ClampInt(e[6], 0, 2000000000),
                        DeathsEver = Json.ClampInt(e[7], 0, 2000000000),
                        Ended = e.Count > 8 ? Json.ClampInt(e[8], 0, 2000000000) : 0,
                        Wild = e.Count > 9 && Json.Truthy(e[9]),
                    });
                    // NextId is raised past every loaded id so that new strains cannot reuse one.
                    if (id >= T.NextId)
                        T.NextId = id + 1;
                }

            var c2 = Json.AsArr(o["c2"]);
            // With fewer than fifteen numbers, the whole tally array is ignored.
            if (c2 != null && c2.Count >= 15)
            {
                for (int i = 0; i < 4; i++)
                    T.ByRoute[i] = (long)Json.ClampNum(c2[i], 0, 1e15, 0);
                T.Ended = (long)Json.ClampNum(c2[4], 0, 1e15, 0);
                T.EnvDrops = (long)Json.ClampNum(c2[5], 0, 1e15, 0);
                T.DeathStarving = (long)Json.ClampNum(c2[6], 0, 1e15, 0);
                for (int i = 0; i < 8; i++)
                    T.DeathStage[i] = (long)Json.ClampNum(c2[7 + i], 0, 1e15, 0);
                // older saves have fifteen numbers; their spillovers stay zero
                if (c2.Count >= 16)
                    T.Spillovers = (long)Json.ClampNum(c2[15], 0, 1e15, 0);
            }

            GermEnv.ReadWild(o["wild"], T);

            GermEnv.ReadStores(o["ground"], T.Ground, 2);
            GermEnv.ReadStores(o["water"], T.Water, 4);

            // The table is attached only after every part has been read.
            v.Germs = T;
        }

        /// <summary>
        /// Returns an empty string when there is no table or it is empty. Otherwise it builds
        /// ';'-separated text: a ;G header with NextId and four counters, then one ;s entry per
        /// strain with '/'-separated fields and a /w suffix for wild ones. A ;c tally list follows,
        /// then the store and wild text from GermEnv.
        /// </summary>
        public static string ValeText(ValeShared v)
        {
            var T = v.Germs;
            if (T == null || T.IsEmpty)
                return "";

            var sb = new StringBuilder(64);

            sb.Append(";G").Append(JsNum.IntStr(T.NextId))
                .Append(',').Append(JsNum.IntStr(T.Catches))
                .Append(',').Append(JsNum.IntStr(T.Mutants))
                .Append(',').Append(JsNum.IntStr(T.SlotFails))
                .Append(',').Append(JsNum.IntStr(T.Pruned));

            foreach (var r in T.Strains)
                sb.Append(";s").Append(JsNum.IntStr(r.Id))
                    .Append('/').Append(JsNum.IntStr(r.Parent))
                    .Append('/').Append(r.G.Hex())
                    .Append('/').Append(JsNum.IntStr(r.Born))
                    .Append('/').Append(JsNum.IntStr(r.Extinct))
                    .Append('/').Append(JsNum.IntStr(r.HostsNow))
                    .Append('/').Append(JsNum.IntStr(r.InfEver))
                    .Append('/').Append(JsNum.IntStr(r.DeathsEver))
                    .Append('/').Append(JsNum.IntStr(r.Ended))
                    .Append(r.Wild ? "/w" : "");

            sb.Append(";c");
            foreach (var n in T.ByRoute)
                sb.Append(JsNum.IntStr(n)).Append(',');
            sb.Append(JsNum.IntStr(T.Ended)).Append(',')
                .Append(JsNum.IntStr(T.EnvDrops)).Append(',')
                .Append(JsNum.IntStr(T.DeathStarving));
            foreach (var n in T.DeathStage)
                sb.Append(',').Append(JsNum.IntStr(n));

            sb.Append(GermEnv.StoreText("g", T.Ground))
                .Append(GermEnv.StoreText("w", T.Water))
                .Append(GermEnv.WildText(T));

            return sb.ToString();
        }
    }
}

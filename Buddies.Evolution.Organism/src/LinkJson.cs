/*
 * Converts the shared vale link state and each organism's link life between JSON and memory, and
 * renders both as compact text. WriteVale and ReadVale handle the vale-wide flags, the list of
 * link pairs and the event ledger, while WriteLife and ReadLife do the same for one organism's
 * LinkLife. The readers validate their input: ids must pass Seed, numbers are bounded through the
 * Json clamp helpers, free text goes through Text, and inconsistent fields are reset to their -1
 * or null defaults. Both readers store null rather than an empty ledger or an all-default
 * LinkLife, which matches writers that leave empty parts out. ValeText and LifeText give flat
 * strings of the same state, showing genomes only by length or id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Buddies.Evolution.Traits;

namespace Buddies.Evolution.Organism
{
    public static class LinkJson
    {
        /// <summary>
        /// Writes fields into whatever object the caller has opened on w. Vivarium is always
        /// written as true here. Operated, links and the ledger are written only when set or
        /// non-empty, so a plain vale stays short.
        /// </summary>
        public static void WriteVale(Json.W w, ValeShared v)
        {
            w.Key("vivarium").Bool(true).Key("lifeScale").Int(v.LifeScale);
            if (v.Operated) w.Key("operated").Bool(true);
            if (v.Links != null && v.Links.Count > 0)
            {
                w.Key("links").Arr();
                for (int i = 0; i < v.Links.Count; i++)
                {
                    LinkPair p = v.Links[i];
                    // Ia and Ib of the pair are not written, so ReadVale leaves them at their -1
                    // defaults.
                    w.Obj().Key("a").Str(p.A).Key("b").Str(p.B).Key("phase").Int(p.Phase)
                     .Key("r0").Int(p.R0).Key("rp").Int(p.Rp).Key("slot").Int(p.Slot)
                     .Key("react").Int(p.React).End();
                }
                w.EndArr();
            }
            LinkLedger l = v.Ledger;
            // Inside the ledger, the arrivals, births and deaths arrays are always written, even
            // when empty. Departures appear only when there is at least one.
            if (l != null && !l.IsEmpty)
            {
                w.Key("ledger").Obj();
                w.Key("arrivals").Arr();
                for (int i = 0; i < l.Arrivals.Count; i++)
                {
                    LedgerArrival r = l.Arrivals[i];
                    w.Obj().Key("t").Int(r.Tick).Key("id").Str(r.Id).Key("kind").Int(r.Kind)
                     .Key("genome").Str(r.Genome).End();
                }
                w.EndArr();
                w.Key("births").Arr();
                for (int i = 0; i < l.Births.Count; i++)
                {
                    LedgerBirth r = l.Births[i];
                    w.Obj().Key("t").Int(r.Tick).Key("id").Str(r.Id).Key("carrier").Str(r.Carrier)
                     .Key("sire").Str(r.Sire).Key("gen").Int(r.Gen).Key("litter").Int(r.Litter)
                     .Key("ok").Bool(r.Ok).Key("reason").Str(r.Reason).Key("genome").Str(r.Genome).End();
                }
                w.EndArr();
                w.Key("deaths").Arr();
                for (int i = 0; i < l.Deaths.Count; i++)
                {
                    LedgerDeath r = l.Deaths[i];
                    w.Obj().Key("t").Int(r.Tick).Key("id").Str(r.Id).Key("cause").Str(r.Cause)
                     .Key("gen").Int(r.Gen).Key("bio").Int(r.Bio).Key("lifespan").Int(r.Lifespan)
                     .Key("stage").Int(r.Stage).Key("sex").Str(r.Sex).Key("children").Int(r.Children);
                    // A BioAge of -1 is the unset value, so the key is left out and ReadVale's -1
                    // fallback restores it.
                    if (r.BioAge >= 0) w.Key("bioAge").Dbl(r.BioAge);
                    w.End();
                }
                w.EndArr();
                if (l.Departures.Count > 0)
                {
                    w.Key("departures").Arr();
                    for (int i = 0; i < l.Departures.Count; i++)
                    {
                        LedgerDeparture r = l.Departures[i];
                        w.Obj().Key("t").Int(r.Tick).Key("id").Str(r.Id).Key("to").Str(r.To).End();
                    }
                    w.EndArr();
                }
                w.End();
            }
        }

        /// <summary>
        /// Fills v from a parsed object in place. Links and the ledger are rebuilt from scratch
        /// rather than merged with what v already held.
        /// </summary>
        public static void ReadVale(JObj raw, ValeShared v)
        {
            v.Vivarium = Json.Truthy(raw["vivarium"]);
            // BodyVale needs both the vivarium flag and a valeVersion of at least 6. For example,
            // version 5 leaves Germs null even in a vivarium.
            v.BodyVale = v.Vivarium && Json.Num(raw["valeVersion"]) >= 6;
            v.Operated = v.Vivarium && Json.Truthy(raw["operated"]);
            // A non-vivarium save carries no link state. Defaults are restored and the method
            // returns before germs, mind words or links are read.
            if (!v.Vivarium)
            {
                v.LifeScale = 1; v.Links = null; v.Ledger = null; v.Germs = null; return;
            }
            if (v.BodyVale) GermJson.ReadVale(raw, v); else v.Germs = null;
            MindWords.ReadVale(raw, v);
            v.LifeScale = Json.ClampInt(raw["lifeScale"], 1, 64);
            v.Links = null;
            List<object> arr = Json.AsArr(raw["links"]);
            if (arr != null)
            {
                for (int i = 0; i < arr.Count; i++)
                {
                    JObj o = Json.AsObj(arr[i]);
                    if (o == null) continue;
                    // Both ends must be valid seeds and must differ, so a pair linking an organism
                    // to itself is dropped.
                    string a = Seed(o["a"]), b = Seed(o["b"]);
                    if (a == null || b == null || a == b) continue;
                    // Each organism may appear in only one pair. If either seed already sits in a
                    // kept pair, the later entry is skipped: for input (x,y), (y,z), (w,v) the
                    // result is (x,y) and (w,v).
                    if (v.Links != null)
                    {
                        bool dup = false;
                        foreach (LinkPair e in v.Links)
                            if (e.A == a || e.B == a || e.A == b || e.B == b) { dup = true; break; }
                        if (dup) continue;
                    }
                    LinkPair p = new LinkPair();
                    p.A = a; p.B = b;
                    // Bounds 1..3 match LinkPhase DISPLAY through DONE. Slot runs from -1 to 4,
                    // and react from -1 to the last BoutReact name; -1 is LinkPair's default for
                    // both.
                    p.Phase = Json.ClampInt(o["phase"], 1, 3);
                    p.R0 = (long)Json.ClampNum(o["r0"], 0, 1e15, 0);
                    p.Rp = (long)Json.ClampNum(o["rp"], 0, 1e15, 0);
                    p.Slot = Json.ClampInt(o["slot"], -1, 4);
                    p.React = Json.ClampInt(o["react"], -1, BoutReact.NAMES.Length - 1);
                    // Keeps Rp no earlier than R0, so r0 = 40 with rp = 25 gives Rp = 40.
                    if (p.Rp < p.R0) p.Rp = p.R0;
                    // The list is created only for the first kept pair, so Links stays null when
                    // no entry survives.
                    if (v.Links == null) v.Links = new List<LinkPair>();
                    v.Links.Add(p);
                }
            }
            v.Ledger = null;
            JObj lj = Json.AsObj(raw["ledger"]);
            if (lj != null)
            {
                // In every list, records without a valid id are dropped. Genome strings are kept
                // raw, without any check.
                LinkLedger l = new LinkLedger();
                List<object> arr2 = Json.AsArr(lj["arrivals"]);
                if (arr2 != null)
                {
                    for (int i = 0; i < arr2.Count; i++)
                    {
                        JObj o = Json.AsObj(arr2[i]);
                        if (o == null) continue;
                        string id = Seed(o["id"]);
                        if (id == null) continue;
                        LedgerArrival r = new LedgerArrival();
                        r.Tick = (long)Json.ClampNum(o["t"], 0, 1e15, 0); r.Id = id;
                        r.Kind = Json.ClampInt(o["kind"], 0, 1);
                        r.Genome = o["genome"] as string;
                        l.Arrivals.Add(r);
                    }
                }
                List<object> birthjs = Json.AsArr(lj["births"]);
                if (birthjs != null)
                {
                    for (int i = 0; i < birthjs.Count; i++)
                    {
                        JObj o = Json.AsObj(birthjs[i]);
                        if (o == null) continue;
                        string id = Seed(o["id"]);
                        if (id == null) continue;
                        LedgerBirth r = new LedgerBirth();
                        r.Tick = (long)Json.ClampNum(o["t"], 0, 1e15, 0); r.Id = id;
                        r.Carrier = Seed(o["carrier"]); r.Sire = Seed(o["sire"]);
                        r.Gen = Json.ClampInt(o["gen"], 0, 1000000000);
                        r.Litter = Json.ClampInt(o["litter"], 0, 255);
                        r.Ok = Json.Truthy(o["ok"]);
                        r.Reason = Text(o["reason"], 160);
                        r.Genome = o["genome"] as string;
                        l.Births.Add(r);
                    }
                }
                List<object> deathjs = Json.AsArr(lj["deaths"]);
                if (deathjs != null)
                {
                    for (int i = 0; i < deathjs.Count; i++)
                    {
                        JObj o = Json.AsObj(deathjs[i]);
                        if (o == null) continue;
                        string id = Seed(o["id"]);
                        if (id == null) continue;
                        LedgerDeath r = new LedgerDeath();
                        r.Tick = (long)Json.ClampNum(o["t"], 0, 1e15, 0); r.Id = id;
                        // A non-string cause becomes "?", and sex is reduced to exactly "M", "F"
                        // or "?".
                        r.Cause = Text(o["cause"], 48) ?? "?";
                        r.Gen = Json.ClampInt(o["gen"], 0, 1000000000);
                        r.Bio = (long)Json.ClampNum(o["bio"], 0, 1e15, 0);
                        r.Lifespan = Json.ClampInt(o["lifespan"], 0, 1000000000);
                        // Stage is bounded to the valid indexes of Norvanor.LIFE_STAGES.
                        r.Stage = Json.ClampInt(o["stage"], 0, Norvanor.LIFE_STAGES.Length - 1);
                        r.Sex = o["sex"] as string == "M" ? "M" : o["sex"] as string == "F" ? "F" : "?";
                        r.Children = Json.ClampInt(o["children"], 0, 1000000000);
                        // The -1 fallback keeps the unset BioAge value that WriteVale tests with
                        // >= 0.
                        r.BioAge = Json.ClampNum(o["bioAge"], -1, 1e15, -1);
                        l.Deaths.Add(r);
                    }
                }
                List<object> depjs = Json.AsArr(lj["departures"]);
                if (depjs != null)
                {
                    for (int i = 0; i < depjs.Count; i++)
                    {
                        JObj o = Json.AsObj(depjs[i]);
                        if (o == null) continue;
                        string id = Seed(o["id"]);
                        if (id == null) continue;
                        LedgerDeparture r = new LedgerDeparture();
                        r.Tick = (long)Json.ClampNum(o["t"], 0, 1e15, 0); r.Id = id;
                        r.To = Text(o["to"], 64);
                        l.Departures.Add(r);
                    }
                }
                // A ledger object with no surviving records yields null, the same result as having
                // no ledger key at all.
                v.Ledger = l.IsEmpty ? null : l;
            }
        }

        /// <summary>
        /// Builds a flat, semicolon-separated string: lifeScale, then ";O" when operated, then one
        /// tagged record per link and ledger entry with colon-separated fields. Genomes appear only
        /// as their length, or "-" when null. Example: lifeScale 2, operated, and one link of phase
        /// 2 with r0 10, rp 15, slot -1 and react -1 gives
        /// "2;O;L&lt;a&gt;:&lt;b&gt;:2:10:15:-1:-1".
        /// </summary>
        public static string ValeText(ValeShared v)
        {
            StringBuilder s = new StringBuilder(256);
            s.Append(JsNum.IntStr(v.LifeScale));
            if (v.Operated) s.Append(";O");
            if (v.Links != null)
            {
                for (int i = 0; i < v.Links.Count; i++)
                {
                    LinkPair p = v.Links[i];
                    s.Append(";L").Append(p.A).Append(':').Append(p.B).Append(':')
                     .Append(JsNum.IntStr(p.Phase)).Append(':').Append(JsNum.IntStr(p.R0)).Append(':')
                     .Append(JsNum.IntStr(p.Rp)).Append(':').Append(JsNum.IntStr(p.Slot)).Append(':')
                     .Append(JsNum.IntStr(p.React));
                }
            }
            LinkLedger l = v.Ledger;
            if (l != null)
            {
                // Ledger records come out in the order arrivals (A), births (B), departures (X),
                // deaths (D). This differs from the JSON order, where deaths come before
                // departures.
                for (int i = 0; i < l.Arrivals.Count; i++)
                {
                    LedgerArrival r = l.Arrivals[i];
                    s.Append(";A").Append(JsNum.IntStr(r.Tick)).Append(':').Append(r.Id).Append(':')
                     .Append(JsNum.IntStr(r.Kind)).Append(':')
                     .Append(r.Genome != null ? JsNum.IntStr(r.Genome.Length) : "-");
                }
                for (int i = 0; i < l.Births.Count; i++)
                {
                    LedgerBirth r = l.Births[i];
                    s.Append(";B").Append(JsNum.IntStr(r.Tick)).Append(':').Append(r.Id).Append(':')
                     .Append(r.Carrier ?? "-").Append(':').Append(r.Sire ?? "-").Append(':')
                     .Append(JsNum.IntStr(r.Gen)).Append(':').Append(JsNum.IntStr(r.Litter)).Append(':')
                     .Append(r.Ok ? '1' : '0').Append(':').Append(r.Reason ?? "-").Append(':')
                     .Append(r.Genome != null ? JsNum.IntStr(r.Genome.Length) : "-");
                }
                for (int i = 0; i < l.Departures.Count; i++)
                {
                    LedgerDeparture r = l.Departures[i];
                    s.Append(";X").Append(JsNum.IntStr(r.Tick)).Append(':').Append(r.Id).Append(':')
                     .Append(r.To ?? "-");
                }
                for (int i = 0; i < l.Deaths.Count; i++)
                {
                    LedgerDeath r = l.Deaths[i];
                    s.Append(";D").Append(JsNum.IntStr(r.Tick)).Append(':').Append(r.Id).Append(':')
                     .Append(r.Cause ?? "-").Append(':').Append(JsNum.IntStr(r.Gen)).Append(':')
                     .Append(JsNum.IntStr(r.Bio)).Append(':').Append(JsNum.IntStr(r.Lifespan)).Append(':')
                     .Append(JsNum.IntStr(r.Stage)).Append(':').Append(r.Sex ?? "-").Append(':')
                     .Append(JsNum.IntStr(r.Children));
                    // BioAge is appended only when set, with 4 decimals via JsNum.ToFixed.
                    if (r.BioAge >= 0) s.Append(":b").Append(JsNum.ToFixed(r.BioAge, 4));
                }
            }
            return s.ToString();
        }

        /// <summary>
        /// Writes the organism's whole link state as a "link" object and closes it. The young and
        /// raised arrays are always present, possibly empty. Young genomes go through
        /// DiploidCodec.ToBase64, and each young's Witnessed flag is not saved.
        /// </summary>
        public static void WriteLife(Json.W w, LinkLife L)
        {
            w.Key("link").Obj();
            w.Key("askRound").Int(L.AskRound).Key("askTo").Str(L.AskTo).Key("askSlot").Int(L.AskSlot);
            w.Key("cool").Int(L.Cool).Key("intent").Int(L.Intent).Key("intentTo").Str(L.IntentTo);
            w.Key("giftTo").Str(L.GiftTo).Key("giftRound").Int(L.GiftRound);
            w.Key("compileStart").Int(L.CompileStart).Key("compileEnd").Int(L.CompileEnd)
             .Key("compileFail").Int(L.CompileFail).Key("compileSire").Str(L.CompileSire);
            w.Key("young").Arr();
            if (L.Young != null)
                for (int i = 0; i < L.Young.Count; i++)
                    w.Obj().Key("ok").Bool(L.Young[i].Ok).Key("reason").Str(L.Young[i].Reason)
                     .Key("genome").Str(L.Young[i].Genome != null ? DiploidCodec.ToBase64(L.Young[i].Genome) : null).End();
            w.EndArr();
            w.Key("recovery").Dbl(L.Recovery).Key("recoveryHl").Dbl(L.RecoveryHl);
            w.Key("links").Int(L.Links).Key("compiles").Int(L.Compiles).Key("children").Int(L.Children)
             .Key("failed").Int(L.Failed).Key("tended").Int(L.Tended).Key("fed").Int(L.Fed)
             .Key("bornTick").Int(L.BornTick).Key("operatorBond").Int(L.OperatorBond);
            w.Key("raised").Arr();
            if (L.Raised != null)
                for (int i = 0; i < L.Raised.Count; i++)
                    w.Obj().Key("seed").Str(L.Raised[i].Seed).Key("ticks").Int(L.Raised[i].Ticks).End();
            // EndArr closes the raised array, then diedTick is added and End closes the link
            // object.
            w.EndArr().Key("diedTick").Int(L.DiedTick).End();
        }

        /// <summary>
        /// Rebuilds a LinkLife from src for the organism whose seed is self. Every id field goes
        /// through Other, so a reference to self is dropped just like an invalid one. Returns null
        /// for a non-object or when the result equals the defaults.
        /// </summary>
        public static LinkLife ReadLife(object src, string self)
        {
            JObj o = Json.AsObj(src);
            if (o == null) return null;
            LinkLife L = new LinkLife();
            // Rounds and ticks use -1 as unset, so -1 serves as both the lower bound and the
            // fallback.
            L.AskRound = (long)Json.ClampNum(o["askRound"], -1, 1e15, -1);
            L.AskTo = Other(o["askTo"], self);
            L.AskSlot = Json.ClampInt(o["askSlot"], -1, 4);
            L.Cool = (long)Json.ClampNum(o["cool"], -1, 1e15, -1);
            L.Intent = (long)Json.ClampNum(o["intent"], -1, 1e15, -1);
            L.IntentTo = Other(o["intentTo"], self);
            L.GiftTo = Other(o["giftTo"], self);
            L.GiftRound = (long)Json.ClampNum(o["giftRound"], -1, 1e15, -1);
            L.CompileStart = (long)Json.ClampNum(o["compileStart"], -1, 1e15, -1);
            L.CompileEnd = (long)Json.ClampNum(o["compileEnd"], -1, 1e15, -1);
            L.CompileFail = (long)Json.ClampNum(o["compileFail"], -1, 1e15, -1);
            L.CompileSire = Other(o["compileSire"], self);
            L.Recovery = Json.ClampNum(o["recovery"], 0, 255, 0);
            L.RecoveryHl = Json.ClampNum(o["recoveryHl"], 0, 1e9, 0);
            L.Links = Json.ClampInt(o["links"], 0, 1000000000);
            L.Compiles = Json.ClampInt(o["compiles"], 0, 1000000000);
            L.Children = Json.ClampInt(o["children"], 0, 1000000000);
            L.Failed = Json.ClampInt(o["failed"], 0, 1000000000);
            L.Tended = Json.ClampInt(o["tended"], 0, 1000000000);
            L.Fed = Json.ClampInt(o["fed"], 0, 1000000000);
            L.BornTick = (long)Json.ClampNum(o["bornTick"], -1, 1e15, -1);
            L.OperatorBond = Json.ClampInt(o["operatorBond"], 0, 255);
            L.DiedTick = (long)Json.ClampNum(o["diedTick"], -1, 1e15, -1);
            // An ask, intent or gift without a target cannot keep its timing. Clearing the timing
            // here keeps each id consistent with its round: askTo equal to self becomes null, so
            // an askRound of 12 becomes -1.
            if (L.AskTo == null) { L.AskRound = -1; L.AskSlot = -1; }
            if (L.IntentTo == null) L.Intent = -1;
            if (L.GiftTo == null) L.GiftRound = -1;
            List<object> young = Json.AsArr(o["young"]);
            if (young != null)
            {
                for (int i = 0; i < young.Count; i++)
                {
                    JObj r = Json.AsObj(young[i]);
                    if (r == null) continue;
                    DiploidGenome g = null;
                    string gs = r["genome"] as string;
                    // Only young whose genome decodes through DiploidCodec.FromSaveValue are kept;
                    // the decoded storage form st is ignored.
                    if (gs != null) { GenomeStored st; g = DiploidCodec.FromSaveValue(gs, out st); }
                    if (g == null) continue;
                    if (L.Young == null) L.Young = new List<LinkYoung>();
                    LinkYoung y = new LinkYoung();
                    y.Genome = g; y.Ok = Json.Truthy(r["ok"]); y.Reason = Text(r["reason"], 160);
                    L.Young.Add(y);
                }
            }
            // A compile exists only with a start tick and at least one young. Otherwise all
            // compile fields and the young list are cleared together, so young from a save with
            // compileStart -1 are discarded.
            if (L.CompileStart < 0 || L.Young == null || L.Young.Count == 0)
            { L.CompileStart = -1; L.CompileEnd = -1; L.CompileFail = -1; L.CompileSire = null; L.Young = null; }
            List<object> raised = Json.AsArr(o["raised"]);
            if (raised != null)
            {
                for (int i = 0; i < raised.Count; i++)
                {
                    JObj r = Json.AsObj(raised[i]);
                    if (r == null) continue;
                    // Raised entries are keyed by seed. Self and invalid seeds are skipped, and
                    // only the first entry for a seed is kept, so later ticks for the same seed
                    // are ignored.
                    string s = Other(r["seed"], self);
                    if (s == null) continue;
                    if (L.Raised == null) L.Raised = new List<RaisedWith>();
                    bool dup = false;
                    foreach (RaisedWith e in L.Raised) if (e.Seed == s) { dup = true; break; }
                    if (dup) continue;
                    RaisedWith w2 = new RaisedWith();
                    w2.Seed = s; w2.Ticks = Json.ClampInt(r["ticks"], 0, 1000000000);
                    L.Raised.Add(w2);
                }
            }
            // Returning null for an all-default record makes a saved default read back the same as
            // a missing one.
            return L.IsDefault() ? null : L;
        }

        /// <summary>
        /// Text form of a LinkLife in two halves split by '|'. The first half has the ask, intent,
        /// gift and compile fields, then an optional young list (first item after ";", the rest
        /// after "/") as id:ok:reason. The second half has the recovery values, counters, born
        /// tick, bond and died tick, then the raised list as seed=ticks. Null strings show as "-".
        /// </summary>
        public static string LifeText(LinkLife L)
        {
            StringBuilder s = new StringBuilder(128);
            s.Append(JsNum.IntStr(L.AskRound)).Append(',').Append(L.AskTo ?? "-").Append(',')
             .Append(JsNum.IntStr(L.AskSlot)).Append(',').Append(JsNum.IntStr(L.Cool)).Append(',')
             .Append(JsNum.IntStr(L.Intent)).Append(',').Append(L.IntentTo ?? "-").Append(',')
             .Append(L.GiftTo ?? "-").Append(',').Append(JsNum.IntStr(L.GiftRound)).Append(',')
             .Append(JsNum.IntStr(L.CompileStart)).Append(',').Append(JsNum.IntStr(L.CompileEnd)).Append(',')
             .Append(JsNum.IntStr(L.CompileFail)).Append(',').Append(L.CompileSire ?? "-");
            if (L.Young != null)
                for (int i = 0; i < L.Young.Count; i++)
                    s.Append(i == 0 ? ";" : "/").Append(L.Young[i].Id ?? "-")
                     .Append(L.Young[i].Ok ? ":1:" : ":0:").Append(L.Young[i].Reason ?? "-");
            s.Append('|').Append(Traits.JsNum.ToString(L.Recovery)).Append(',').Append(Traits.JsNum.ToString(L.RecoveryHl)).Append(',')
             .Append(JsNum.IntStr(L.Links)).Append(',').Append(JsNum.IntStr(L.Compiles)).Append(',')
             .Append(JsNum.IntStr(L.Children)).Append(',').Append(JsNum.IntStr(L.Failed)).Append(',')
             .Append(JsNum.IntStr(L.Tended)).Append(',').Append(JsNum.IntStr(L.Fed)).Append(',')
             .Append(JsNum.IntStr(L.BornTick)).Append(',').Append(JsNum.IntStr(L.OperatorBond)).Append(',')
             .Append(JsNum.IntStr(L.DiedTick));
            if (L.Raised != null)
                for (int i = 0; i < L.Raised.Count; i++)
                    s.Append(i == 0 ? ";" : "/").Append(L.Raised[i].Seed).Append('=').Append(JsNum.IntStr(L.Raised[i].Ticks));
            return s.ToString();
        }

        /// <summary>
        /// Accepts only strings of exactly 64 hex digits in either case and returns them through
        /// Rng.NormHex. Anything else, including null or a number, gives null.
        /// </summary>
        static string Seed(object v)
        {
            string s = v as string;
            if (s == null || s.Length != 64) return null;
            for (int i = 0; i < 64; i++)
            {
                char c = s[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return null;
            }
            return Rng.NormHex(s);
        }

        /// <summary>
        /// Works like Seed but also returns null when the seed equals self.
        /// </summary>
        static string Other(object v, string self)
        {
            string s = Seed(v);
            return s == self ? null : s;
        }

        /// <summary>
        /// Returns null for non-strings. Otherwise keeps at most max characters, replacing any
        /// character outside space to '~' with '?'; with max 3, "a\tbcd" gives "a?b".
        /// </summary>
        static string Text(object v, int max)
        {
            string s = v as string;
            if (s == null) return null;
            StringBuilder b = new StringBuilder(Math.Min(s.Length, max));
            for (int i = 0; i < s.Length && b.Length < max; i++)
            {
                char c = s[i];
                b.Append(c >= ' ' && c < 127 ? c : '?');
            }
            return b.ToString();
        }
    }
}

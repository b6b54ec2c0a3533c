/*
 * Converts a live simulation to and from its JSON save, and migrates older layouts of the save's
 * arrays to the current sizes. The writers (WriteGene, WriteGenome, WriteWorld, WriteTo) put out
 * keys in a fixed order. The readers (GeneFromJson, GenomeFromJson, RestoreWorld, FromJson) look
 * keys up by name, so they do not depend on that order. FromJson works in a set order: it compiles
 * the genome into the plan and brain, replays grown neurons and dendrites, re-seats per-dendrite
 * arrays, and then restores the world, memory, vocabulary and counters. Organs come last because
 * they read the compiled plan. The migration helpers share SrRemap, which maps key indices from an
 * older memory layout onto the current 192-key layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Buddies.Evolution.Organism;
using Buddies.Evolution;


namespace Buddies.Evolution.Organism {
    /// <summary>
    /// Save and load of the full live state: the genome, the body chemistry, the brain
    /// (including grown neurons and dendrites), memories, vocabulary and the world.
    /// <para>
    /// Every value read back is clamped to its legal range and every fixed-length array is
    /// coerced to its current schema length; older array layouts are migrated instead of
    /// being dropped. Key ORDER in the writers is part of the save format.
    /// </para>
    /// </summary>
    public static class Serialize {
        /// <summary>
        /// Key count of the current memory layout. SrRemap builds each new index as
        /// (group*24+token)*2+state, with group 0..3, token 0..23 and state 0..1, so the largest
        /// index is (3*24+23)*2+1 = 191 and there are 192 keys.
        /// </summary>
        private const int SR_N = 192;
        /// <summary>
        /// Marks "no back-reference" in the srB table. It equals the top of the 0..65535 clamp used
        /// when srB is read, so it can never collide with a real key index below SR_N.
        /// </summary>
        private const int SR_NONE = 65535;

    /// <summary>
    /// Writes a plasticity rule as an array of {op, arg} objects. A null rule is written as an
    /// empty array, so after a round trip RuleFromJson returns an empty array rather than null.
    /// RuleFromJson returns null only when the value is not an array at all.
    /// </summary>
    private static void WriteRule(Json.W w, global::Buddies.Evolution.Organism.SvStep[] rule) {
            w.Arr();
            if (rule != null) {
                for (int i = 0; i < rule.Length; i++) {
                    w.Obj().Key("op").Int(rule[i].Op).Key("arg").Int(rule[i].Arg).End();
                }
            }
            w.EndArr();
        }

        /// <summary>
        /// Writes each pair as a two-element array, taking only elements 0 and 1 of each entry. A
        /// null list is written as an empty array.
        /// </summary>
        private static void WritePairs(Json.W w, int[][] p) {
            w.Arr();
            if (p != null) {
                for (int i = 0; i < p.Length; i++) {
                    w.Arr().Int(p[i][0]).Int(p[i][1]).EndArr();
                }
            }
            w.EndArr();
        }

        /// <summary>WriteGene is the gene-level core of WriteGenome. Key ORDER per gene type
        /// is part of the save format, not an implementation detail.</summary>
        public static void WriteGene(Json.W w, Gene g) {
            // The gene object starts with the header object. Then comes hid, if the gene is marked
            // early, then the type-specific keys, then hid again if the gene is not marked early.
            // A hid of 0 is never written, and GeneFromJson sets Hid only from a truthy value, so
            // a zero hid and a missing hid load the same way.
            GeneHeader h = g.Header;
            w.Obj().Key("type").Str(g.TypeName);
            w.Key("header").Obj();
            w.Key("stages").Arr();
            // Stages are written one by one as strings. GeneFromJson reads the bare string "*", or
            // a missing or non-array value, as the single stage "*".
            for (int s = 0; s < h.Stages.Length; s++) w.Str(h.Stages[s]);
            w.EndArr();
            w.Key("sex").Str(h.Sex).Key("organ").Int(h.Organ);
            w.Key("mut").Obj().Key("point").Bool(h.MutPoint).Key("dup").Bool(h.MutDup).Key("cut").Bool(h.MutCut).End();
            // The cis object is written only when HasCis is set. The reader calls WithCis only
            // when a cis object is present, so its presence survives a round trip.
            if (h.HasCis) w.Key("cis").Obj().Key("tf").Int(h.Cis.Tf).Key("op").Int(h.Cis.Op).Key("level").Int(h.Cis.Level).End();
            if (h.Scope != null) w.Key("scope").Str(h.Scope);
            w.End();
            // An early hid is written BEFORE the type-specific fields; otherwise it goes at the END.
            if (g.HidEarly && g.Hid != 0) w.Key("hid").Int(g.Hid);
            // GeneFromJson never sets HidEarly, so after a load, which position hid takes on the
            // next write depends on the Gene default, not on the position it had in the save.
            switch (g.Type) {
                case GeneType.HalfLife:
                    // Each case writes only the fields that belong to its type. A type with no
                    // case here is written with just its header and hid.
                    w.Key("chem").Int(g.Chem).Key("halfLife").Int(g.HalfLife); break;
                case GeneType.InitialConcentration:
                    w.Key("chem").Int(g.Chem).Key("value").Int(g.Value); break;
                case GeneType.Reaction:
                    // Inputs and outputs of a reaction are lists of two-int pairs. enz is left out
                    // when it is 0.
                    w.Key("in"); WritePairs(w, g.In);
                    w.Key("out"); WritePairs(w, g.Out);
                    w.Key("rate").Int(g.Rate);
                    if (g.Enz != 0) w.Key("enz").Int(g.Enz);
                    break;
                case GeneType.Emitter:
                    // The three flags go into a nested "flags" object. The reader restores them
                    // only when that object is present.
                    w.Key("locus").Str(g.Locus).Key("chem").Int(g.Chem).Key("mode").Str(g.Mode)
                     .Key("gain").Int(g.Gain).Key("threshold").Int(g.Threshold);
                    w.Key("flags").Obj().Key("reset").Bool(g.FlagReset).Key("invert").Bool(g.FlagInvert).Key("clear").Bool(g.FlagClear).End();
                    break;
                case GeneType.Receptor:
                    w.Key("chem").Int(g.Chem).Key("locus").Str(g.Locus).Key("mode").Str(g.Mode)
                     .Key("threshold").Int(g.Threshold).Key("nominal").Int(g.Nominal).Key("gain").Int(g.Gain).Key("reduces").Bool(g.Reduces);
                    break;
                case GeneType.BrainLobe:
                    // A brain lobe gene writes "id" as a string. The Organ case writes "id" as an
                    // int, and GeneFromJson uses the gene type to decide which field that key
                    // fills.
                    w.Key("id").Str(g.LobeId).Key("w").Int(g.W).Key("h").Int(g.H).Key("wta").Bool(g.Wta)
                     .Key("svRule"); WriteRule(w, g.SvRule);
                    break;
                case GeneType.BrainTract:
                    w.Key("src").Str(g.Src).Key("dst").Str(g.Dst).Key("kind").Int(g.Kind)
                     .Key("fanIn").Int(g.FanIn).Key("plastic").Bool(g.Plastic)
                     .Key("svRule"); WriteRule(w, g.SvRule);
                    break;
                case GeneType.Instinct:
                    w.Key("lobe").Str(g.Lobe).Key("cell").Int(g.Cell).Key("action").Int(g.Action).Key("chem").Int(g.Chem).Key("amount").Int(g.Amount);
                    break;
                case GeneType.Organ:
                    w.Key("id").Int(g.Id).Key("lifeForce").Int(g.LifeForce).Key("atpDamage").Int(g.AtpDamage).Key("clockRate").Int(g.ClockRate);
                    break;
                case GeneType.Appearance:
                    w.Key("part").Str(g.Part).Key("hue").Int(g.Hue).Key("value").Int(g.Value).Key("pose").Int(g.Pose);
                    break;
                case GeneType.Effector:
                    w.Key("action").Int(g.Action).Key("src").Str(g.Src).Key("dst").Str(g.Dst)
                     .Key("tf").Int(g.Tf).Key("threshold").Int(g.Threshold).Key("amount").Int(g.Amount)
                     .Key("budget").Int(g.Budget).Key("dial").Int(g.Dial);
                    w.Key("svRule"); WriteRule(w, g.SvRule);
                    w.Key("grad").Int(g.Grad);
                    break;
                case GeneType.Differentiator:
                    // Differentiator and Ratchet write "out" as a single int. Reaction uses the
                    // same key for a list of pairs, and the reader tells the two apart by checking
                    // whether the value is an array.
                    w.Key("chem").Int(g.Chem).Key("out").Int(g.OutChem).Key("gain").Int(g.Gain);
                    break;
                case GeneType.Ratchet:
                    w.Key("chem").Int(g.Chem).Key("out").Int(g.OutChem).Key("dir").Int(g.Dir).Key("rate").Int(g.Rate);
                    break;
                case GeneType.Diffusible:
                    w.Key("chem").Int(g.Chem).Key("rate").Int(g.Rate);
                    break;
                case GeneType.Stimulus:
                    w.Key("stim").Int(g.Stim).Key("chem").Int(g.Chem).Key("amount").Int(g.Amount)
                     .Key("reduces").Bool(g.Reduces).Key("vary").Int(g.Vary).Key("verdict").Int(g.Verdict);
                    break;
                case GeneType.Drive:
                    w.Key("chem").Int(g.Chem).Key("gain").Int(g.Gain);
                    break;
                case GeneType.Act:
                    w.Key("action").Int(g.Action).Key("gain").Int(g.Gain);
                    break;
                case GeneType.Mhc:
                    // Mhc stores its Id and Value under the keys "mhc" and "pattern", not "id" and
                    // "value". GeneFromJson maps them back for this type only.
                    w.Key("mhc").Int(g.Id).Key("pattern").Int(g.Value);
                    break;
                case GeneType.MindLobe:
                    // a lobe gene carries topology + geometry + the plasticity rule, plus the
                    // learned weights (learn[]) when present
                    w.Key("inst").Int(g.Inst).Key("lkind").Int(g.LKind).Key("role").Int(g.Role)
                     .Key("px").Int(g.PosX).Key("py").Int(g.PosY).Key("pz").Int(g.PosZ)
                     .Key("parent").Int(g.Parent).Key("bornGen").Int(g.BornGen)
                     .Key("w").Int(g.W).Key("h").Int(g.H).Key("wta").Bool(g.Wta)
                     .Key("svRule"); WriteRule(w, g.SvRule);
                    // learn is written only when it is non-null. The reader leaves Learn unset
                    // when the key is missing.
                    if (g.Learn != null) w.Key("learn").Ints(g.Learn);
                    break;
                case GeneType.Reflex:
                case GeneType.SleepInstinct:
                case GeneType.Detector:
                case GeneType.Voice:
                case GeneType.Form:
                    // vals is ALWAYS written as an array (possibly empty)
                    w.Key("vals").Ints(g.Vals ?? new int[0]);
                    break;
                case GeneType.Nociceptor:
                case GeneType.Nature:
                case GeneType.Colony:
                case GeneType.Routine:
                case GeneType.Material:
                    // A second group of types that carry only vals. GeneFromJson reads vals back
                    // only for types that MindBehave.IsBehave accepts.
                    w.Key("vals").Ints(g.Vals ?? new int[0]);
                    break;
                case GeneType.MindTract:
                    // A mind tract links lobes by instance id (srcInst, dstInst), not by lobe
                    // name.
                    w.Key("srcInst").Int(g.SrcInst).Key("dstInst").Int(g.DstInst).Key("kind").Int(g.Kind)
                     .Key("fanIn").Int(g.FanIn).Key("plastic").Bool(g.Plastic).Key("init").Int(g.Init)
                     .Key("svRule"); WriteRule(w, g.SvRule);
                    break;
            }
            // The late position for hid. It is written only when the gene is not marked early, so
            // hid appears at most once per gene.
            if (!g.HidEarly && g.Hid != 0) w.Key("hid").Int(g.Hid);
            w.End();
        }

        /// <summary>
        /// Writes meta first and then the genes in list order. GenomeFromJson reads back version,
        /// seed, species and sex; hidNext is written here but not read by that method.
        /// </summary>
        public static void WriteGenome(Json.W w, Genome g) {
            w.Obj().Key("meta").Obj()
                .Key("genomeVersion").Int(g.Meta.GenomeVersion)
                .Key("seedHex").Str(g.Meta.SeedHex)
                .Key("species").Str(g.Meta.Species)
                .Key("sex").Str(g.Meta.Sex)
                .Key("hidNext").Int(g.Meta.HidNext);
            w.End();
            w.Key("genes").Arr();
            for (int i = 0; i < g.Genes.Count; i++) WriteGene(w, g.Genes[i]);
            w.EndArr();
            w.End();
        }

        /// <summary>
        /// Builds its own new writer instead of renting one as ToJson does, so the result does not
        /// depend on the shared pool.
        /// </summary>
        public static string GenomeToJson(Genome g) {
            Json.W w = new Json.W();
            WriteGenome(w, g);
            return w.ToString();
        }

        // ----- JSON -> genome -----
        private static SvStep[] RuleFromJson(object v) {
            var a = Json.AsArr(v);
            if (a == null) return null;
            var o = new List<SvStep>();
            for (int i = 0; i < a.Count; i++) {
                var s = Json.AsObj(a[i]);
                o.Add(s != null ? new SvStep(JsNum.ClampInt(Json.Num(s["op"]), 0, 25), JsNum.ClampInt(Json.Num(s["arg"]), 0, 255))
                                : new SvStep(0, 0));
            }
            return o.ToArray();
        }

        /// <summary>
        /// A malformed entry (not an array, or shorter than two) becomes a null entry instead of
        /// being skipped, so each pair keeps its index.
        /// </summary>
        private static int[][] PairsFromJson(object v) {
            var a = Json.AsArr(v);
            if (a == null) return null;
            var o = new List<int[]>();
            for (int i = 0; i < a.Count; i++) {
                var p = Json.AsArr(a[i]);
                if (p != null && p.Count >= 2) o.Add(new[] { I(p[0]), I(p[1]) });
                else o.Add(null);
            }
            return o.ToArray();
        }

    /// <summary>
    /// Converts any JSON value to an int. For example, 3e10 saturates to int.MaxValue.
    /// </summary>
    private static int I(object v) {
        double x = Json.Num(v);
        if (!Js.IsFinite(x)) return 0;
        x = JsNum.MathRound(x);
        // A non-finite value reads as 0; finite values round and then saturate to the
        // int range instead of wrapping.
        return x > 2147483647.0 ? int.MaxValue
             : x < -2147483648.0 ? int.MinValue
             : (int)x;
    }
    /// <summary>
    /// A string is returned as it is. Null or JSON null gives null. Any other value, such as a
    /// number, is turned into its string form by Json.JsString, so a numeric id still yields a
    /// usable key.
    /// </summary>
    private static string StrKey(object v) { return v is string ? (string)v : (v == null || Json.IsNull(v) ? null : Json.JsString(v)); }

        public static Gene GeneFromJson(JObj j) {
            if (j == null) return null;
            string tname = j["type"] as string;
            int tidx = tname == null ? -1 : Array.IndexOf(Norvanor.GENE_TYPES, tname);
            // GenomeFromJson skips a null result, so a gene of unknown type is dropped from the
            // loaded genome.
            if (tidx < 0) return null; // unknown gene type -> not a recognized gene
            var g = new Gene { Type = (GeneType)tidx };
            JObj h = Json.AsObj(j["header"]);
            var hd = new GeneHeader();
            if (h != null) {
                object sv = h["stages"];
                List<object> sa = Json.AsArr(sv);
                // The header's stages can be the bare string "*", an array, or missing. A missing
                // or non-array value falls back to ["*"], and a non-string array element is turned
                // into a string.
                if (sv is string && (string)sv == "*") hd.Stages = new[] { "*" };
                else if (sa != null) { var s = new List<string>(); for (int i = 0; i < sa.Count; i++) s.Add(sa[i] as string ?? Json.JsString(sa[i])); hd.Stages = s.ToArray(); }
                else hd.Stages = new[] { "*" };
                // A missing or non-string sex reads as "*".
                hd.Sex = h["sex"] as string ?? "*";
                hd.Organ = I(h["organ"]);
                JObj mut = Json.AsObj(h["mut"]);
                // Without a mut object, the three mutation flags keep their GeneHeader defaults.
                if (mut != null) { hd.MutPoint = Json.Truthy(mut["point"]); hd.MutDup = Json.Truthy(mut["dup"]); hd.MutCut = Json.Truthy(mut["cut"]); }
                JObj cis = Json.AsObj(h["cis"]);
                if (cis != null) hd.WithCis(I(cis["tf"]), I(cis["op"]), I(cis["level"]));
                object sc = h["scope"];
                if (sc is string) hd.Scope = (string)sc;
            }
            g.Header = hd;
            // Hid is set only when the saved value is truthy, so 0, a missing key or null all
            // leave the default.
            if (Json.Truthy(j["hid"])) g.Hid = I(j["hid"]);
            g.Chem = I(j["chem"]);
            g.HalfLife = I(j["halfLife"]);
            g.Value = I(j["value"]);
            g.In = PairsFromJson(j["in"]);
            g.Out = PairsFromJson(j["out"]);
            g.Rate = I(j["rate"]);
            g.Enz = I(j["enz"]);
            g.Locus = j["locus"] as string;
            // Anything other than the exact string "digital" becomes "analog", including a missing
            // key.
            g.Mode = (j["mode"] as string) == "digital" ? "digital" : "analog";
            g.Gain = I(j["gain"]);
            g.Threshold = I(j["threshold"]);
            JObj flags = Json.AsObj(j["flags"]);
            if (flags != null) { g.FlagReset = Json.Truthy(flags["reset"]); g.FlagInvert = Json.Truthy(flags["invert"]); g.FlagClear = Json.Truthy(flags["clear"]); }
            g.Nominal = I(j["nominal"]);
            g.Reduces = Json.Truthy(j["reduces"]);
            // The shared "id" key is an int for Organ genes and a string lobe id for every other
            // type.
            if (g.Type == GeneType.Organ) g.Id = I(j["id"]);
            else g.LobeId = StrKey(j["id"]);
            // Overrides the Value read from "value" a few lines earlier with "pattern", so this
            // line must stay after that read.
            if (g.Type == GeneType.Mhc) { g.Id = I(j["mhc"]); g.Value = I(j["pattern"]); }
            g.W = I(j["w"]);
            g.H = I(j["h"]);
            g.Wta = Json.Truthy(j["wta"]);
            g.SvRule = RuleFromJson(j["svRule"]);
            g.Src = StrKey(j["src"]);
            g.Dst = StrKey(j["dst"]);
            g.Kind = I(j["kind"]);
            g.FanIn = I(j["fanIn"]);
            g.Plastic = Json.Truthy(j["plastic"]);
            g.Lobe = j["lobe"] as string;
            g.Cell = I(j["cell"]);
            g.Action = I(j["action"]);
            g.Amount = I(j["amount"]);
            g.LifeForce = I(j["lifeForce"]);
            g.AtpDamage = I(j["atpDamage"]);
            g.ClockRate = I(j["clockRate"]);
            g.Part = j["part"] as string;
            g.Hue = I(j["hue"]);
            g.Pose = I(j["pose"]);
            g.Tf = I(j["tf"]);
            g.Budget = I(j["budget"]);
            g.Dial = I(j["dial"]);
            g.Grad = I(j["grad"]);
            // When "out" holds the reaction pair list, it was already read into Out, so OutChem is
            // filled only from a non-list value.
            if (!(j["out"] is List<object>)) g.OutChem = I(j["out"]);
            g.Dir = I(j["dir"]);
            g.Stim = I(j["stim"]);
            g.Vary = I(j["vary"]);
            g.Verdict = I(j["verdict"]);
            // Types outside MindBehave.IsBehave ignore a saved vals array. A missing vals leaves
            // Vals unset.
            if (MindBehave.IsBehave(g.Type)) {
                List<object> va = Json.AsArr(j["vals"]);
                if (va != null) { g.Vals = new int[va.Count]; for (int i = 0; i < va.Count; i++) g.Vals[i] = I(va[i]); }
            }
            // Both mind gene types read the full set of lobe and tract fields. The fields that do
            // not apply to a type simply get whatever the missing keys read as.
            if (g.Type == GeneType.MindLobe || g.Type == GeneType.MindTract) {
                g.Inst = I(j["inst"]);
                g.LKind = I(j["lkind"]);
                g.Role = I(j["role"]);
                g.PosX = I(j["px"]);
                g.PosY = I(j["py"]);
                g.PosZ = I(j["pz"]);
                g.Parent = I(j["parent"]);
                g.BornGen = I(j["bornGen"]);
                g.SrcInst = I(j["srcInst"]);
                g.DstInst = I(j["dstInst"]);
                g.Init = I(j["init"]);
                List<object> la = Json.AsArr(j["learn"]);
                // Learned weights are copied at their saved length. No schema length applies here.
                if (la != null) { g.Learn = new int[la.Count]; for (int i = 0; i < la.Count; i++) g.Learn[i] = I(la[i]); }
            }
            return g;
        }

        /// <summary>
        /// A null or meta-less object still yields a Genome with its default meta. SeedHex falls
        /// back to "", while Species and Sex can stay null.
        /// </summary>
        public static Genome GenomeFromJson(JObj j) {
            var g = new Genome();
            JObj mj = j != null ? Json.AsObj(j["meta"]) : null;
            if (mj != null) {
                g.Meta.GenomeVersion = I(mj["genomeVersion"]);
                g.Meta.SeedHex = mj["seedHex"] as string ?? "";
                g.Meta.Species = mj["species"] as string;
                g.Meta.Sex = mj["sex"] as string;
            }
            List<object> genes = j != null ? Json.AsArr(j["genes"]) : null;
            // Gene entries that are not objects or have an unknown type are skipped, so the loaded
            // gene count can be lower than the saved one.
            if (genes != null) for (int i = 0; i < genes.Count; i++) {
                Gene x = GeneFromJson(Json.AsObj(genes[i]));
                if (x != null) g.Genes.Add(x);
            }
            return g;
        }

        // ---------- world ----------

        private static void WriteWorld(Json.W w, Sim sim) {
            World wd = sim.World;
            // EnsureHome runs before any world field is read for writing.
            wd.EnsureHome();
            bool dim2 = wd.Dim == 2;
            // A 2D world with a shared part saves held as -1 and writes an empty objects array.
            bool snap = dim2 && wd.Shared != null;
            w.Obj().Key("x").Dbl(wd.X).Key("facing").Int(wd.Facing).Key("spawn").Int(wd.Spawn).Key("held").Int(snap ? -1 : wd.HeldIdx());
            // HomeT is stored as an integer. RestoreWorld reads it back as a double and defaults
            // it to -1e9 when it is missing or non-finite.
            w.Key("home").Int(wd.Home).Key("homeT").Int(Rng.ToInt32(wd.HomeT));
            w.Key("homeDwell").F32s(wd.HomeDwell).Key("homeCa").F32s(wd.HomeCa).Key("smellCa").F32s(wd.SmellCa).Key("comfortCa").F32s(wd.ComfortCa).Key("canvasCa").F32s(wd.CanvasCa);
            w.Key("paintV").F32s(wd.PaintV).Key("paintH").F32s(wd.PaintH).Key("cairnCa").F32s(wd.CairnCa).Key("cairnN").Int(wd.CairnN).Key("cairnComp").F32s(wd.CairnComp);
            w.Key("nestN").Int(wd.NestN).Key("nestComp").F32s(wd.NestComp);
            // Each mark writes x and kind; y is added only in 2D. RestoreWorld keeps at most 8
            // marks and reads x and kind.
            w.Key("marks").Arr(); { int i; for (i = 0; i < wd.Marks.Count; i++) { w.Obj().Key("x").Dbl(wd.Marks[i].X).Key("kind").Int(wd.Marks[i].Kind); if (dim2) w.Key("y").Dbl(wd.Marks[i].Y); w.End(); } }
            w.EndArr();
            w.Key("markFam").F32s(wd.MarkFam).Key("nextId").Int(wd.NextId);
            // a shared 2D world writes no objects of its own
            w.Key("objects").Arr(); for (int i = 0; i < (snap ? 0 : wd.Objects.Count); i++) {
                WorldObject ob = wd.Objects[i];
                // Every object field is written. RestoreWorld clamps each one on the way back:
                // kind 0..19, vx within ±0.05, wind 0..255, ttl -1..100000.
                w.Obj().Key("kind").Int(ob.Kind).Key("x").Dbl(ob.X).Key("present").Bool(ob.Present).Key("ttl").Int(ob.Ttl).Key("vx").Dbl(ob.Vx).Key("wind").Dbl(ob.Wind).Key("persist").Bool(ob.Persist).Key("fresh").Int(ob.Fresh).Key("locked").Bool(ob.Locked).Key("id").Int(ob.Id);
                if (dim2) w.Key("y").Dbl(ob.Y).Key("vy").Dbl(ob.Vy);
                w.End();
            }
            w.EndArr();
            // The extra 2D fields are written after objects and before the world object closes, so
            // they stay inside "world".
            if (dim2) World2DSerial.WriteWorldExtras(w, wd);
            w.End();
        }

        // ---------- the state writer ----------

        /// <summary>Serializes the whole live state to the save JSON. Key ORDER is the
        /// save format.</summary>
        public static string ToJson(Sim sim) {
            // The rented writer goes back through Release in the finally block even when WriteTo
            // throws. ToString is taken before the release, so the result does not depend on the
            // writer after it is returned.
            Json.W w = Json.W.Rent();
            try {
                WriteTo(sim, w);
                return w.ToString();
            } finally { w.Release(); }
        }

        /// <summary>Writes the complete state object, every key in save order, into
        /// <paramref name="w"/>; a 2D world saves as state version 45, any other as 39.</summary>
        public static void WriteTo(Sim sim, Json.W w) {
                Brain brain = sim.Brain;
                // FromJson does not read stateVersion back; its migrations are gated on the
                // genome's genomeVersion instead.
                w.Obj().Key("stateVersion").Int(sim.World != null && sim.World.Dim == 2 ? 45 : 39).Key("genomeSeed").Str(sim.GenomeSeed);
                w.Key("genome");
                WriteGenome(w, sim.Genome);
                // FromJson keeps the freshly created sim's generator when the saved rng converts
                // to 0.
                w.Key("rng").Int(sim.Rng);
                w.Key("chem").F32s(sim.Chem).Key("neurons").F32s(sim.Neurons);
                w.Key("organs").Obj();
                // Organ ids become decimal string keys through JsNum.IntStr. RestoreOrgans looks
                // them up with the same function, so the two must stay in step.
                foreach (KeyValuePair<int, double> o in sim.Organs) w.Key(JsNum.IntStr(o.Key)).Dbl(o.Value);
                w.End();
                w.Key("pose").Obj().Key("x").Dbl(sim.Pose.X).Key("y").Dbl(sim.Pose.Y).Key("facing").Int(sim.Pose.Facing).End();
                // The render clock is written but FromJson resets it to 0.
                w.Key("clocks").Obj().Key("bio").Int(sim.Clocks.Bio).Key("brain").Int(sim.Clocks.Brain).Key("render").Int(sim.Clocks.Render).End();
                w.Key("lifeStageIdx").Int(sim.LifeStageIdx).Key("alive").Bool(sim.Alive).Key("deathCause").Str(sim.DeathCause)
                 .Key("birthStamp").Int(sim.BirthStamp);
                w.Key("lifeLog").Arr();
                for (int i = 0; i < sim.LifeLog.Count; i++) {
                    LifeLogEntry e = sim.LifeLog[i];
                    // kind is left out when null. SanitizeLifeLog then reads it as "note".
                    w.Obj().Key("t").Int(e.T);
                    if (e.Kind != null) w.Key("kind").Str(e.Kind);
                    w.Key("note").Str(e.Note).End();
                }
                w.EndArr();
                w.Key("rateMod").Dbl(sim.RateMod).Key("rxnMod").F32s(sim.RxnMod).Key("orgMod").F32s(sim.OrgMod);
                // prevDrive is nullable. FromJson restores it as null when the key holds null.
                w.Key("dendrites").F32s(sim.Dendrites).Key("lastAction").Int(sim.LastAction).Key("prevDrive").DblN(sim.PrevDriveTotal);
                // World
                w.Key("world"); WriteWorld(w, sim);
                w.Key("didEat").Bool(sim.DidEat).Key("didPlay").Bool(sim.DidPlay).Key("didMake").Bool(sim.DidMake)
                 .Key("didBuild").Bool(sim.DidBuild).Key("didNest").Bool(sim.DidNest);
                // habit is left out when null. FromJson then builds an all-zero array of the
                // repertoire's action count.
                if (sim.Habit != null) w.Key("habit").Dbls(sim.Habit);
                if (sim.Heard != null) {
                    w.Key("heard").Obj().Key("tok").Int(sim.Heard.Tok).Key("ttl").Int(sim.Heard.Ttl).End();
                } else w.Key("heard").Null();
                w.Key("lastHeardT").IntN(sim.LastHeardT).Key("heardRecency").Dbl(sim.HeardRecency)
                 .Key("heardTotal").Int(sim.HeardTotal).Key("didHear").Bool(sim.DidHear);
                w.Key("words").Arr();
                // Empty ledger slots are written as null. RestoreWords skips non-object entries,
                // so those positions keep their founding slot.
                if (sim.WordsLedger != null) for (int i = 0; i < sim.WordsLedger.Length; i++) {
                    WordSlot s = sim.WordsLedger[i];
                    if (s == null) w.Null(); else w.Obj().Key("w").Str(s.W).Key("t").Int(s.T).Key("n").Int(s.N).End();
                }
                w.EndArr();
                w.Key("ring").Arr();
                for (int i = 0; i < sim.Ring.Count; i++) {
                    w.Obj().Key("tok").Int(sim.Ring[i].Tok).Key("ttl").Int(sim.Ring[i].Ttl);
                    // kin is written only when nonzero. The reader treats a missing kin as 0 and
                    // clamps it to 0..1.
                    if (sim.Ring[i].Kin != 0) w.Key("kin").Int(sim.Ring[i].Kin);
                    w.End();
                }
                w.EndArr();
                w.Key("sayQ").Arr();
                for (int i = 0; i < sim.SayQ.Count; i++) w.Str(sim.SayQ[i]);
                w.EndArr();
                w.Key("lastTouchT").IntN(sim.LastTouchT).Key("touchTotal").Int(sim.TouchTotal)
                 .Key("didPet").Bool(sim.DidPet).Key("didPraise").Bool(sim.DidPraise);
                w.Key("homeIn").Bool(sim.HomeIn).Key("homeArrivals").Int(sim.HomeArrivals)
                 .Key("homeSteps").Int(sim.HomeSteps).Key("didHome").Bool(sim.DidHome);
                w.Key("pushes").Int(sim.Pushes).Key("dispensed").Int(sim.Dispensed)
                 .Key("didPush").Bool(sim.DidPush).Key("didDispense").Bool(sim.DidDispense);
                w.Key("lastPushT").IntN(sim.LastPushT).Key("didTake").Bool(sim.DidTake);
                w.Key("episodes").Arr();
                for (int i = 0; i < sim.Episodes.Count; i++) {
                    Episode e = sim.Episodes[i];
                    w.Obj().Key("t").Int(e.T).Key("sig").Dbls(e.Sig).Key("act").Int(e.Act)
                     .Key("val").Dbl(e.Val).Key("imp").Dbl(e.Imp).Key("st").Int(e.St).Key("pr").Int(e.Pr).End();
                }
                w.EndArr();
                w.Key("lastEpisodeT").Dbl(sim.LastEpisodeT).Key("pred");
                // A null prediction is written as an explicit null. FromJson restores pred only
                // when its length matches the perception lobe's size.
                if (sim.Pred != null) w.F32s(sim.Pred); else w.Null();
                w.Key("socialContact").Dbl(sim.SocialContact).Key("gateAvg").Dbl(sim.GateAvg)
                 .Key("plasticity").Dbl(sim.Plasticity).Key("salience").Dbl(sim.Salience);
                w.Key("restless").Dbl(sim.Restless).Key("confidence").Dbl(sim.Confidence);
                w.Key("kindValence").F32s(sim.KindValence);
                w.Key("errBaseline").Dbl(sim.ErrBaseline).Key("lp").Dbl(sim.Lp).Key("plasSet").Dbl(sim.PlasSet);
                w.Key("kindPred").F32s(sim.KindPred).Key("kindErrBase").F32s(sim.KindErrBase)
                 .Key("kindLP").F32s(sim.KindLP).Key("kindFam").F32s(sim.KindFam);
                w.Key("assoc").F32s(sim.Assoc).Key("spoke").Int(sim.Spoke);
                // dsrc comes from the brain's dendrite sources. FromJson applies each saved source
                // only where it names an existing neuron.
                w.Key("pruned").Ints(sim.Pruned).Key("loose").Ints(sim.Loose)
                 .Key("dsrc").Ints(brain != null ? brain.DSrc : null).Key("migrations").Int(sim.Migrations);
                // the grown neurons and dendrites beyond the genome-fixed base
                w.Key("grownLobes").Arr();
                // One lobe key per grown neuron, in neuron index order. FromJson appends neurons
                // in the same order, so restored indices match the saved ones only when the
                // genome-fixed base count is the same.
                if (brain != null) for (int i = brain.BaseNeuronCount; i < brain.NeuronCount; i++) {
                    Lobe ln = brain.Lobes[brain.NeuronLobe[i]];
                    w.Str(brain.Mind && ln.Inst > 0 ? "inst:" + ln.Inst : ln.Id); // a mind lobe keys by instance id
                }
                w.EndArr();
                w.Key("grownDends").Arr();
                if (brain != null) for (int i = brain.BaseDendCount; i < brain.DendCount; i++) {
                    // Only the target neuron, type and plastic flag are written per grown
                    // dendrite. Its source and strength travel in the dsrc and dendrites arrays,
                    // which FromJson applies after replaying these.
                    w.Obj().Key("d").Int(brain.DDst[i]).Key("t").Int(brain.DType[i]).Key("p").Int(brain.DPlastic[i]).End();
                }
                w.EndArr();
                w.Key("nMat").F32s(sim.NMat).Key("nAlive").Ints(sim.NAlive).Key("neuroStress").Dbl(sim.NeuroStress)
                 .Key("births").Int(sim.Births).Key("deaths").Int(sim.Deaths);
                w.Key("elig").F32s(sim.Elig).Key("wSlow").F32s(sim.WSlow).Key("meta").F32s(sim.Meta).Key("act").F32s(sim.Act)
                 .Key("ipGain").F32s(sim.IpGain).Key("afterDrive").F32s(sim.AfterDrive).Key("rpeBase").Dbl(sim.RpeBase);
                w.Key("sr").F32s(sim.Sr).Key("srR").F32s(sim.SrR).Key("srB").Ints(sim.SrB).Key("srBn").Ints(sim.SrBn)
                 .Key("srDrv").F32s(sim.SrDrv);
                w.Key("srPrev").Int(sim.SrPrev).Key("srSeen").Int(sim.SrSeen);
                w.Key("pvec").Ints(sim.Pvec).Key("pn").Ints(sim.Pn).Key("pact").F32s(sim.Pact).Key("pword").Ints(sim.Pword);
                w.Key("protoN").Int(sim.ProtoN).Key("proto").Int(sim.Proto).Key("replays").Int(sim.Replays);
                w.Key("srPlan");
                if (sim.SrPlan != null) w.F32s(sim.SrPlan); else w.Null();
                // A null plan depth is written as 2. FromJson clamps the value to 1..3 with the
                // same default.
                w.Key("planWarm").Dbl(sim.PlanWarm).Key("planDepth").Int(sim.PlanDepth ?? 2);
                w.Key("srCourse");
                if (sim.SrCourse != null) w.Ints(sim.SrCourse); else w.Null();
                // development lobes + their firing counts
                w.Key("devLobes").Arr();
                for (int i = 0; i < sim.DevLobes.Count; i++) {
                    DevLobe dv = sim.DevLobes[i];
                    // h is always written as 1. A null source or target is written as "concept"
                    // and "general", while DevLobesFromJson reads a missing one as "".
                    w.Obj().Key("id").Str(dv.Id).Key("w").Int(dv.W).Key("h").Int(1).Key("hid").Int(dv.Hid).Key("rule");
                    WriteRule(w, dv.Rule);
                    w.Key("src").Str(dv.Src ?? "concept").Key("dst").Str(dv.Dst ?? "general").End();
                }
                w.EndArr();
                w.Key("devFired").Ints(sim.DevFired).Key("devMod").F32s(sim.DevMod);
                w.Key("devLog").Arr();
                for (int i = 0; i < sim.DevLog.Count; i++) {
                    DevLogEntry d = sim.DevLog[i];
                    w.Obj().Key("t").Int(d.T).Key("hid").Int(d.Hid).Key("what").Str(d.What).Key("detail").Str(d.Detail).End();
                }
                w.EndArr();
                w.Key("devBuilt").Int(sim.DevBuilt);
                w.Key("light").DblN(sim.Light).Key("lightT").IntN(sim.LightT)
                 .Key("lightTotal").Int(sim.LightTotal).Key("didLight").Bool(sim.DidLight);
                w.Key("handX").DblN(sim.HandX).Key("handT").IntN(sim.HandT).Key("handPrev").DblN(sim.HandPrev)
                 .Key("handV").Dbl(sim.HandV).Key("handNear").Dbl(sim.HandNear).Key("handFast").Dbl(sim.HandFast)
                 .Key("handLoom").Dbl(sim.HandLoom).Key("handTotal").Int(sim.HandTotal).Key("didHand").Bool(sim.DidHand);
                w.Key("lastStartleT").IntN(sim.LastStartleT).Key("startles").Int(sim.Startles)
                 .Key("didStartle").Bool(sim.DidStartle)
                 .Key("lastGreetT").IntN(sim.LastGreetT).Key("handIn").Bool(sim.HandIn)
                 .Key("handVisits").Int(sim.HandVisits).Key("didGreet").Bool(sim.DidGreet);
                w.Key("markIn").Int(sim.MarkIn).Key("markVisits").Int(sim.MarkVisits).Key("didMark").Bool(sim.DidMark)
                 .Key("didVisit").Bool(sim.DidVisit).Key("lastVisitT").IntN(sim.LastVisitT);
                w.Key("chemPrev").F32s(sim.ChemPrev);
                w.Key("awake").Bool(sim.Awake).Key("days").Int(sim.Days).Key("lastWakeT").IntN(sim.LastWakeT)
                 .Key("dayLen").Int(sim.DayLen).Key("didSleep").Bool(sim.DidSleep);
                w.Key("chemLobe").F32s(sim.ChemLobe).Key("gradBuilt").Int(sim.GradBuilt);
                w.Key("didHeal").Bool(sim.DidHeal).Key("didCatch").Bool(sim.DidCatch);
                w.Key("injury").Dbl(sim.Injury).Key("scarLoad").Dbl(sim.ScarLoad)
                 .Key("didHurt").Bool(sim.DidHurt).Key("didScar").Bool(sim.DidScar).Key("wtimer").Int(sim.Wtimer);
                w.Key("bodyTemp").Dbl(sim.BodyTemp).Key("thermStress").Dbl(sim.ThermStress);
                w.Key("traceLoad").Dbl(sim.TraceLoad);
                // 2D-only state goes after all the shared keys, and only when the world is 2D.
                if (sim.World != null && sim.World.Dim == 2) World2DSerial.WriteSimExtras(w, sim);
                // Diploid and drift-germ data are stored as Base64 strings by DiploidCodec and
                // read back by DiploidCodec.FromSaveValue.
                if (sim.Diploid != null) w.Key("diploid").Str(DiploidCodec.ToBase64(sim.Diploid));
                if (sim.DriftGerm != null) w.Key("driftGerm").Str(DiploidCodec.ToBase64(sim.DriftGerm));
                // optional body / self / form sections
                if (sim.Body != null) BodyJson.WriteLife(w, sim);
                if (sim.Self != null) MindSelf.WriteLife(w, sim);
                if (sim.Form != null) FormJson.WriteLife(w, sim);
                w.End();
        }

        // ---------- migrations ----------

        // non-finite values read as 0, the rest clamp to [0,1]
        private static float Clamp01F(double v) {
            return (float)(Js.IsFinite(v) ? (v < 0.0 ? 0.0 : v > 1.0 ? 1.0 : v) : 0.0);
        }

        /// <summary>Migrates the word association table to NW word slots x K drives
        /// (slot*K+drive). A full-size table is copied as is; a table of NW slots with at most
        /// 32 entries each, or a 16-slot table, is copied into the leading entries of each
        /// slot; any other shape starts fresh.</summary>
        public static float[] MigrateWordAssoc(List<object> raw, int K, int NW) {
            // Example with K=20 and NW=32 (a full table is 640 entries). A 512-entry table gives
            // src=16, so slot s copies 16 values to s*20..s*20+15. A 320-entry table equals 16*K,
            // so the middle branch skips it and the 16-slot branch below copies 16 slots of 20
            // values each.
            var nw = new float[NW * K];
            if (raw == null || raw.Count == 0) return nw;
            // Only a table of exactly the current size is copied one to one. Each value is clamped
            // to [0,1].
            if (raw.Count == NW * K) { for (int i = 0; i < nw.Length; i++) nw[i] = Clamp01F(Json.Num(raw[i])); return nw; }
            // A table whose length divides by NW, is not the 16-slot length 16*K, and gives at
            // most 32 entries per slot copies entry c of slot s to s*K + c; entries at index K or
            // above are dropped.
            if (raw.Count % NW == 0 && raw.Count != 16 * K) {
                int src = raw.Count / NW;
                if (src > 0 && src <= 32) {
                    for (int s = 0; s < NW; s++)
                        for (int c = 0; c < src && c < K; c++)
                            nw[s * K + c] = Clamp01F(Json.Num(raw[s * src + c]));
                    return nw;
                }
            }
            // The 16-slot path needs a length of exactly 16*block with block at most NW. Slot s
            // reads from s*block, and at most K values are kept per slot; any other length returns
            // the zero-filled table.
            int block = (int)JsNum.MathRound(raw.Count / 16.0);
            if (block <= 0 || block * 16 != raw.Count || block > NW) return nw;
            for (int s = 0; s < 16 && s < NW; s++)
                for (int c = 0; c < block && c < K; c++)
                    nw[s * K + c] = Clamp01F(Json.Num(raw[s * block + c]));
            return nw;
        }

        /// <summary>
        /// Non-finite values read as 0, and the rest clamp to 0..65535 before conversion, so the
        /// ushort cast cannot wrap.
        /// </summary>
        private static ushort U16(double v) {
            if (!Js.IsFinite(v)) return 0;
            return (ushort)Rng.ToInt32(v < 0 ? 0 : v > 65535 ? 65535 : v);
        }

        /// <summary>Migrates the prototype-word table to P prototypes x NW word slots; a table
        /// with fewer slots per prototype is copied into the leading slots, any other shape
        /// starts fresh.</summary>
        public static ushort[] MigratePword(List<object> raw, int P, int NW) {
            // Example with P=4 and NW=32 (128 entries). A saved 64-entry table gives oldNW=16, and
            // prototype p copies its 16 words to p*32..p*32+15. A table with more words per
            // prototype than NW, or a length not divisible by P, returns all zeros.
            var pw = new ushort[P * NW];
            if (raw == null || raw.Count == 0) return pw;
            if (raw.Count == P * NW) { for (int i = 0; i < pw.Length; i++) pw[i] = U16(Json.Num(raw[i])); return pw; }
            int oldNW = (int)JsNum.MathRound((double)raw.Count / P);
            if (oldNW <= 0 || oldNW * P != raw.Count || oldNW > NW) return pw;
            for (int p = 0; p < P; p++)
                for (int s = 0; s < oldNW && s < NW; s++)
                    pw[p * NW + s] = U16(Json.Num(raw[p * oldNW + s]));
            return pw;
        }

        /// <summary>
        /// Passes null as the life, so the founding slots and verb count come from the Words
        /// defaults for no particular sim.
        /// </summary>
        public static WordSlot[] RestoreWords(List<object> raw) {
            return RestoreWords(raw, null);
        }

        /// <summary>Restores the vocabulary over the founding slots: the first 16 slots keep
        /// their founding word and take only the saved time and count; later slots take the
        /// saved word when it is non-empty after sanitizing.</summary>
        public static WordSlot[] RestoreWords(List<object> raw, Sim life) {
            // The founding slot count limits the loop, so saved slots past it are dropped. A
            // non-object entry keeps its founding slot.
            WordSlot[] slots = Words.FoundingFor(life);
            int n = slots.Length;
            int verbN = Words.VerbN(life);
            if (raw == null) return slots;
            for (int i = 0; i < n && i < raw.Count; i++) {
                JObj e = Json.AsObj(raw[i]);
                if (e == null) continue;
                double t = Json.ClampNum(e["t"], -1, 1e12, -1);
                int cnt = Rng.ToInt32(Json.ClampNum(e["n"], 0, 65535, 0));
                // The first 16 slots keep their founding word and cells, and take only the saved
                // time and count.
                if (i < 16) {
                    slots[i].T = (int)t;
                    slots[i].N = cnt;
                } else {
                    string word = Words.Sanitize(e["w"] as string ?? (Json.IsNull(e["w"]) ? "" : Json.JsString(e["w"])));
                    // Cells are recomputed from the word with Words.Cells, not read from the save.
                    // A word that is empty after sanitizing leaves the founding slot as it was.
                    if (word.Length != 0) slots[i] = new WordSlot { W = word, C = Words.Cells(word, verbN), T = (int)t, N = cnt };
                }
            }
            return slots;
        }

        // ---------- the memory migration -------------
        // Maps an older key layout (a multiple of 8 keys: two states per token, positive and
        // negative halves) onto the current 24-token layout; the last old token maps to the
        // last new one, tokens past the new range map to -1 (dropped).
        private static int[] SrRemap(int oldN) {
            // Worked example with oldN=16, so blk=2. Index 0 maps to 0; index 2 (token 1 = blk-1)
            // maps to token 23, giving (0*24+23)*2 = 46; index 4 (group 1, token 0) maps to 48;
            // index 15 maps to (3*24+23)*2+1 = 191. A length that is not a multiple of 8 returns
            // null, and callers then keep their fresh fill.
            int blk = (int)JsNum.MathRound(oldN / 8.0);
            if (blk <= 0 || blk * 8 != oldN) return null;
            const int K = 24;
            var map = new int[oldN];
            for (int i = 0; i < oldN; i++) {
                int st = i % 2;
                int tok = (i / 2) % blk;
                int neg = (i / (2 * blk));
                // The last old token always lands on the last new token, 23. When blk exceeds 24,
                // old tokens 23 through blk-2 have no place and are dropped.
                if (tok == blk - 1) tok = K - 1;
                else if (tok >= K - 1) { map[i] = -1; continue; }
                // With oldN=192, blk is 24 and this formula is the identity. Callers skip the
                // remap when the sizes already match.
                map[i] = (neg * K + tok) * 2 + st;
            }
            return map;
        }

        /// <summary>ClampRange</summary>
        private static double ClampRange(double v, double lo, double hi, double fill) {
            // Non-finite values take fill, which is not itself clamped. Finite values clamp to
            // [lo, hi].
            if (!Js.IsFinite(v)) return fill;
            return v < lo ? lo : (v > hi ? hi : v);
        }

        /// <summary>Migrate a flat key-major float array (stride floats per key). ALWAYS
        /// returns newN keys: a short/odd/unmatched source leaves the fresh fill.</summary>
        public static float[] MigrateSRF(List<object> raw, int stride, int newN,
                                         double fill, double lo, double hi) {
            // The fill is written first, so any key that is not copied keeps it. Example with
            // stride 4: a 384-entry source gives n=96, which remaps through SrRemap(96); 385
            // entries do not divide by the stride and leave only the fill.
            var a = new float[newN * stride];
            if (fill != 0d) for (int i = 0; i < a.Length; i++) a[i] = (float)fill;
            if (raw == null || raw.Count == 0) return a;
            int n = (int)JsNum.MathRound(raw.Count / (double)stride);
            if (n * stride != raw.Count) return a;
            // Same key count: a straight index copy, with each value clamped.
            if (n == newN) {
                for (int i = 0; i < a.Length && i < raw.Count; i++) a[i] = (float)ClampRange(Json.Num(raw[i]), lo, hi, fill);
                return a;
            }
            int[] map = SrRemap(n);
            if (map == null) return a;
            // Each old key's whole stride block moves to its new key. Keys that map to -1 or land
            // out of range are skipped.
            for (int oi = 0; oi < n; oi++) {
                int ni = map[oi];
                if (ni < 0 || ni >= newN) continue;
                for (int t = 0; t < stride; t++) a[ni * stride + t] = (float)ClampRange(Json.Num(raw[oi * stride + t]), lo, hi, fill);
            }
            return a;
        }

        /// <summary>Migrate a flat key-major uint8 array (stride bytes per key). Same
        /// always-newN / unmatched-is-fresh-fill rule as MigrateSRF.</summary>
        public static byte[] MigrateSRU8(List<object> raw, int stride, int newN, double fill,
                                         double lo, double hi) {
            // Like MigrateSRF, but each clamped value is converted with Rng.ToUint32 and then cast
            // to byte. The fill is cast directly.
            var a = new byte[newN * stride];
            if (fill != 0d) for (int i = 0; i < a.Length; i++) a[i] = (byte)fill;
            if (raw == null || raw.Count == 0) return a;
            int n = (int)JsNum.MathRound(raw.Count / (double)stride);
            if (n * stride != raw.Count) return a;
            if (n == newN) {
                for (int i = 0; i < a.Length && i < raw.Count; i++) a[i] = (byte)Rng.ToUint32(ClampRange(Json.Num(raw[i]), lo, hi, fill));
                return a;
            }
            int[] map = SrRemap(n);
            if (map == null) return a;
            for (int oi = 0; oi < n; oi++) {
                int ni = map[oi];
                if (ni < 0 || ni >= newN) continue;
                for (int t = 0; t < stride; t++) a[ni * stride + t] = (byte)Rng.ToUint32(ClampRange(Json.Num(raw[oi * stride + t]), lo, hi, fill));
            }
            return a;
        }

        /// <summary>Migrate a square float matrix ([n][n]) through the key remap; unmatched
        /// entries stay 0.</summary>
        public static float[] MigrateSRsq(List<object> raw, int newN, double lo, double hi) {
            var a = new float[newN * newN];
            if (raw == null || raw.Count == 0) return a;
            // The side length comes from the square root. For example, 9216 entries give n=96,
            // while a count that is not a perfect square returns all zeros.
            int n = (int)JsNum.MathRound(Math.Sqrt(raw.Count));
            if (n * n != raw.Count) return a;
            if (n == newN) {
                for (int i = 0; i < a.Length; i++) a[i] = (float)ClampRange(Json.Num(raw[i]), lo, hi, 0d);
                return a;
            }
            int[] map = SrRemap(n);
            if (map == null) return a;
            // The remap is applied to both rows and columns, so an entry survives only when both
            // of its keys map into range.
            for (int oi = 0; oi < n; oi++) {
                int ni = map[oi];
                if (ni < 0 || ni >= newN) continue;
                for (int oj = 0; oj < n; oj++) {
                    int nj = map[oj];
                    if (nj < 0 || nj >= newN) continue;
                    a[ni * newN + nj] = (float)ClampRange(Json.Num(raw[oi * n + oj]), lo, hi, 0d);
                }
            }
            return a;
        }

        // Every fixed-length array in the save is COERCED to its schema length before it is
        // restored: a short array is filled with 0, an over-long tail is dropped.

        /// <summary>Coerce a clamped float array to `len`.</summary>
        public static float[] CoerceFloatArray(List<object> v, int len, double lo, double hi) {
            // A non-finite value becomes 0 before the clamp, so where lo is above 0 it lands on
            // lo. For example, NaN with lo=0.5 reads as 0.5. Callers refill short tails with their
            // own defaults afterwards.
            var o = new float[len];
            if (v != null) for (int i = 0; i < len && i < v.Count; i++) {
                double x = Json.Num(v[i]);
                if (!Js.IsFinite(x)) x = 0;
                if (x < lo) x = lo;
                if (x > hi) x = hi;
                o[i] = (float)x;
            }
            return o;
        }

        /// <summary>Clamp-and-coerce a multiplier array to `len` within [0.15, 2.6]; missing
        /// or non-finite slots are 1.0, and pin0 keeps index 0 at 1.0.</summary>
        public static float[] CoerceMods(List<object> v, int len, bool pin0) {
            // Example: a saved 3.0 becomes 2.6, a saved 0.1 becomes 0.15, and a missing slot
            // becomes 1.0. pin0 overrides even a valid saved value at index 0.
            var o = new float[len];
            for (int i = 0; i < len; i++) {
                double x = (v != null && i < v.Count) ? Json.Num(v[i]) : double.NaN;
                if (!Js.IsFinite(x)) x = 1;
                if (x < 0.15) x = 0.15;
                if (x > 2.6) x = 2.6;
                o[i] = (float)x;
            }
            if (pin0) o[0] = 1f;
            return o;
        }

        // ---------- sanitize ----------

        private static string StripKind(string s) {
            var sb = new System.Text.StringBuilder();
            foreach (char ch in s) if (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z' || ch >= '0' && ch <= '9' || ch == '_') sb.Append(ch);
            return sb.ToString();
        }
        /// <summary>
        /// Like StripKind, but digits are also removed.
        /// </summary>
        private static string StripWhat(string s) {
            var sb = new System.Text.StringBuilder();
            foreach (char ch in s) if (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z' || ch == '_') sb.Append(ch);
            return sb.ToString();
        }
        private static string Slice(string s, int n) { return s.Length <= n ? s : s.Substring(0, n); }
        /// <summary>
        /// Any falsy value, such as a missing key, null, 0 or "", gives the default. Other
        /// non-strings are turned into strings with Json.JsString.
        /// </summary>
        private static string StringOf(object v, string dflt) {
            if (!Json.Truthy(v)) return dflt;
            return v as string ?? Json.JsString(v);
        }

        private static List<LifeLogEntry> SanitizeLifeLog(object v) {
            var o = new List<LifeLogEntry>();
            var raw = Json.AsArr(v);
            // At most 4096 entries are kept, and non-object entries are skipped without counting
            // toward the cap.
            if (raw != null) for (int i = 0; i < raw.Count && o.Count < 4096; i++) {
                JObj e = Json.AsObj(raw[i]);
                if (e != null) o.Add(new LifeLogEntry {
                    T = Rng.ToInt32(Json.ClampNum(e["t"], 0, 1e12, 0)),
                    Kind = StripKind(Slice(StringOf(e["kind"], "note"), 24)),
                    Note = Slice(StringOf(e["note"], ""), 120)
                });
            }
            // An empty or missing log is replaced by a single entry, so a loaded sim never has an
            // empty life log.
            if (o.Count == 0) o.Add(new LifeLogEntry { T = 0, Kind = "firstExecution", Note = "" });
            return o;
        }

        private static List<Episode> SanitizeEpisodes(object v, int nAct) {
            var o = new List<Episode>();
            var raw = Json.AsArr(v);
            if (raw == null) return o;
            // At most 32 episodes are kept. Non-object entries are skipped without using up a
            // place.
            for (int i = 0; i < raw.Count && o.Count < 32; i++) {
                JObj e = Json.AsObj(raw[i]);
                if (e == null) continue;
                var sig = new double[6];
                List<object> sl = Json.AsArr(e["sig"]);
                // sig always has exactly 6 values. Missing positions read as undefined and clamp
                // to their default, and positions past 6 are dropped.
                for (int k = 0; k < 6; k++) sig[k] = Json.ClampNum(sl != null && k < sl.Count ? sl[k] : Json.Undefined, -64, 64, 0);
                o.Add(new Episode {
                    T = Rng.ToInt32(Json.ClampNum(e["t"], 0, 1e12, 0)), Sig = sig,
                    Act = Json.ClampInt(e["act"], 0, Math.Max(1, nAct) - 1),
                    Val = Json.ClampNum(e["val"], -1, 1, 0), Imp = Json.ClampNum(e["imp"], 0, 255, 0),
                    St = Rng.ToInt32(Json.ClampNum(e["st"], -1, 4095, -1)),
                    Pr = Rng.ToInt32(Json.ClampNum(e["pr"], -1, 255, -1))
                });
            }
            return o;
        }

        private static List<DevLogEntry> SanitizeDevLog(object v) {
            var o = new List<DevLogEntry>();
            var raw = Json.AsArr(v);
            if (raw == null) return o;
            // At most 32 entries, each with what sliced to 16 characters before stripping and
            // detail sliced to 40.
            for (int i = 0; i < raw.Count && o.Count < 32; i++) {
                JObj e = Json.AsObj(raw[i]);
                if (e != null) o.Add(new DevLogEntry {
                    T = Rng.ToInt32(Json.ClampNum(e["t"], 0, 1e12, 0)), Hid = Rng.ToInt32(Json.ClampNum(e["hid"], 0, 1e9, 0)),
                    What = StripWhat(Slice(StringOf(e["what"], ""), 16)), Detail = Slice(StringOf(e["detail"], ""), 40)
                });
            }
            return o;
        }
        /// <summary>Saved development lobes; a non-object entry keeps a null slot.</summary>
        private static List<DevLobe> DevLobesFromJson(object v) {
            // Returns null for a non-array, so Mind.RestoreDevLobes can tell a missing list from
            // an empty one. A non-object entry keeps a null slot to preserve positions.
            var raw = Json.AsArr(v);
            if (raw == null) return null;
            var o = new List<DevLobe>();
            for (int i = 0; i < raw.Count; i++) {
                JObj e = Json.AsObj(raw[i]);
                o.Add(e == null ? null : new DevLobe {
                    Hid = Json.ClampInt(e["hid"], 0, 1000000000), W = Json.ClampInt(e["w"], 1, 32),
                    Rule = RuleFromJson(e["rule"]), Src = StrKey(e["src"]) ?? "", Dst = StrKey(e["dst"]) ?? ""
                });
            }
            return o;
        }

        /// <summary>
        /// A field must have exactly 16 entries, or it reads as all zeros. Each value clamps to
        /// 0..hi, with non-finite values as 0.
        /// </summary>
        private static float[] RdField(object src, double hi) {
            const int n = 16;
            var a = new float[n];
            List<object> r = Json.AsArr(src);
            if (r != null && r.Count == n) for (int i = 0; i < n; i++) { double x = Json.Num(r[i]); a[i] = (float)(Js.IsFinite(x) ? (x < 0 ? 0 : x > hi ? hi : x) : 0); }
            return a;
        }
        /// <summary>
        /// Same rule as RdField for a 192-entry grid clamped to 0..255: any other length reads as
        /// all zeros.
        /// </summary>
        private static float[] RdGrid(object src) {
            float[] a = new float[192];
            List<object> r = Json.AsArr(src);
            if (r != null && r.Count == 192) for (int i = 0; i < 192; i++) { double x = Json.Num(r[i]); a[i] = (float)(Js.IsFinite(x) ? (x < 0 ? 0 : x > 255 ? 255 : x) : 0); }
            return a;
        }
        /// <summary>
        /// A re-added object starts present, unlocked and still, with no time-to-live.
        /// </summary>
        private static WorldObject NewObj(int kind, double x, bool persist, int id) {
            return new WorldObject { Kind = kind, X = x, Present = true, Ttl = 0, Vx = 0, Wind = 0, Persist = persist, Fresh = 0, Locked = false, Id = id };
        }

        // Restores the world, clamping every field; marks and their family memberships
        // travel with the save.
        public static World RestoreWorld(JObj raw, string seedHex) {
            // The world is built from the seed first, so any section missing from the save keeps
            // what World.Create produced. The saved objects list replaces the created one only
            // when it is a non-empty array.
            World wd = World.Create(seedHex);
            if (raw == null) return wd;
            double wx = Json.Num(raw["x"]);
            wd.X = Js.Clamp01(Js.IsFinite(wx) ? wx : 0.5);
            // Only a negative saved facing gives -1. Missing or non-numeric values face 1.
            wd.Facing = Json.Num(raw["facing"]) < 0 ? -1 : 1;
            if (!Json.IsNull(raw["spawn"])) wd.Spawn = Rng.ToUint32(Json.Num(raw["spawn"]));
            List<object> objs = Json.AsArr(raw["objects"]);
            if (objs != null && objs.Count > 0) {
                wd.Objects = new List<WorldObject>();
                // At most 40 objects are kept. A non-object entry is read from an empty object and
                // still takes a place.
                for (int i = 0; i < objs.Count && i < 40; i++) {
                    JObj o = Json.AsObj(objs[i]) ?? new JObj();
                    double vx = Json.Num(o["vx"]); if (!Js.IsFinite(vx)) vx = 0;
                    if (vx > 0.05) vx = 0.05; else if (vx < -0.05) vx = -0.05;
                    double wind = Json.Num(o["wind"]); if (!Js.IsFinite(wind)) wind = 0;
                    if (wind < 0) wind = 0; else if (wind > 255) wind = 255;
                    double ox = Json.Num(o["x"]);
                    wd.Objects.Add(new WorldObject {
                        Kind = Json.ClampInt(o["kind"], 0, 19), X = Js.Clamp01(Js.IsFinite(ox) ? ox : 0.5),
                        Present = !(o["present"] is bool) || (bool)o["present"],
                        Ttl = Json.ClampInt(o["ttl"], -1, 100000), Vx = vx, Wind = wind,
                        Persist = Json.Truthy(o["persist"]), Fresh = Json.ClampInt(o["fresh"], 0, 10000),
                        Locked = Json.Truthy(o["locked"]), Id = Json.ClampInt(o["id"], 0, 1000000000)
                    });
                }
            }
            wd.NextId = Json.ClampInt(raw["nextId"], 0, 1000000000);
            // Home and its time are reset before reading, so an invalid saved value leaves no home
            // and a very old home time.
            wd.Home = -1; wd.HomeT = -1e9;
            // A home index is kept only when it is finite and in 0..15.
            if (!Json.IsNull(raw["home"])) { double hh = Json.Num(raw["home"]); if (Js.IsFinite(hh)) { int hi = Rng.ToInt32(hh); if (hi >= 0 && hi < 16) wd.Home = hi; } }
            if (!Json.IsNull(raw["homeT"])) { double ht = Json.Num(raw["homeT"]); if (Js.IsFinite(ht)) wd.HomeT = ht; }
            wd.HomeDwell = RdField(raw["homeDwell"], 65535); wd.HomeCa = RdField(raw["homeCa"], 255);
            wd.SmellCa = RdField(raw["smellCa"], 255); wd.ComfortCa = RdField(raw["comfortCa"], 255); wd.CanvasCa = RdField(raw["canvasCa"], 255);
            wd.PaintV = RdGrid(raw["paintV"]); wd.PaintH = RdGrid(raw["paintH"]);
            wd.CairnCa = RdField(raw["cairnCa"], 255); wd.CairnN = Json.ClampInt(raw["cairnN"], 0, 80);
            wd.CairnComp = new float[3];
            List<object> cc = Json.AsArr(raw["cairnComp"]);
            // cairnComp needs exactly 3 values, each clamped to 0..80, the same cap as cairnN.
            if (cc != null && cc.Count == 3) for (int ci = 0; ci < 3; ci++) { double cx = Json.Num(cc[ci]); wd.CairnComp[ci] = (float)(Js.IsFinite(cx) ? (cx < 0 ? 0 : cx > 80 ? 80 : cx) : 0); }
            wd.NestN = Json.ClampInt(raw["nestN"], 0, 24);
            wd.NestComp = new float[3];
            List<object> ncRaw = Json.AsArr(raw["nestComp"]);
            // nestComp needs exactly 3 values, each clamped to 0..24, the same cap as nestN.
            if (ncRaw != null && ncRaw.Count == 3) for (int ci = 0; ci < 3; ci++) { double cx = Json.Num(ncRaw[ci]); wd.NestComp[ci] = (float)(Js.IsFinite(cx) ? (cx < 0 ? 0 : cx > 24 ? 24 : cx) : 0); }
            wd.Marks = new List<WorldMark>();
            List<object> marks = Json.AsArr(raw["marks"]);
            // At most 8 marks are kept. A mark with a non-finite x is skipped, and kind clamps to
            // 0..31.
            if (marks != null) for (int i = 0; i < marks.Count && wd.Marks.Count < 8; i++) {
                JObj m = Json.AsObj(marks[i]) ?? new JObj();
                double mx = Json.Num(m["x"]); if (Js.IsFinite(mx)) wd.Marks.Add(new WorldMark { X = Js.Clamp01(mx), Kind = Json.ClampInt(m["kind"], 0, 31) });
            }
            wd.MarkFam = new float[8]; // the memberships travel WITH the marks
            { List<object> mf = Json.AsArr(raw["markFam"]); if (mf != null) for (int i = 0; i < 8 && i < mf.Count; i++) { double v = Json.Num(mf[i]); wd.MarkFam[i] = (float)(Js.IsFinite(v) ? (v < 0 ? 0 : v > 1 ? 1 : v) : 0); } }
            // NextId must stay above every restored id; a world missing its home, dispenser
            // or nest gets one re-added.
            int maxId = wd.NextId;
            // NextId is raised to at least the largest restored object id before any object is
            // re-added, so each re-added object takes an id from that point on.
            for (int i = 0; i < wd.Objects.Count; i++) if (wd.Objects[i].Id > maxId) maxId = wd.Objects[i].Id;
            wd.NextId = maxId;
            bool hasHome = false;
            for (int i = 0; i < wd.Objects.Count; i++) if (wd.Objects[i].Kind == 11 && wd.Objects[i].Present) { hasHome = true; break; }
            // Kind 11 is re-added at x 0.5 when no present object of that kind exists and there is
            // room under the 40-object cap. Kinds 12 and 16 follow at 0.62 and 0.38.
            if (!hasHome && wd.Objects.Count < 40) { wd.Objects.Add(NewObj(11, 0.5, true, wd.NextId)); wd.NextId += 1; }
            bool hasDisp = false;
            for (int i = 0; i < wd.Objects.Count; i++) if (wd.Objects[i].Kind == 12 && wd.Objects[i].Present) { hasDisp = true; break; }
            if (!hasDisp && wd.Objects.Count < 40) { wd.Objects.Add(NewObj(12, 0.62, true, wd.NextId)); wd.NextId += 1; }
            bool hasNest = false;
            for (int i = 0; i < wd.Objects.Count; i++) if (wd.Objects[i].Kind == 16 && wd.Objects[i].Present) { hasNest = true; break; }
            if (!hasNest && wd.Objects.Count < 40) { wd.Objects.Add(NewObj(16, 0.38, true, wd.NextId)); wd.NextId += 1; }
            // A world without any material gets a strip of them replanted.
            bool hasMat = false;
            for (int i = 0; i < wd.Objects.Count; i++) if (WorldStep.IsMaterial(wd.Objects[i].Kind)) { hasMat = true; break; }
            // The six material objects are added one by one, each only while the list is under 40,
            // so a nearly full world gets only part of the strip.
            if (!hasMat) {
                int[] matStrip = new[] { 13, 14, 15, 13, 14, 15 };
                double[] matXs = new[] { 0.22, 0.3, 0.46, 0.66, 0.74, 0.88 };
                for (int i = 0; i < matStrip.Length; i++)
                    if (wd.Objects.Count < 40) { wd.Objects.Add(NewObj(matStrip[i], matXs[i], false, wd.NextId)); wd.NextId += 1; }
            }
            // A world without any treasure gets a strip of it planted.
            bool hasTreasure = false;
            for (int i = 0; i < wd.Objects.Count; i++) if (WorldStep.IsTreasure(wd.Objects[i].Kind)) { hasTreasure = true; break; }
            // The treasure strip follows the same rule and runs after the material strip, so it
            // gets whatever room is left.
            if (!hasTreasure) {
                int[] trsStrip = new[] { 17, 18, 19, 17, 18, 19 };
                double[] trsXs = new[] { 0.18, 0.34, 0.52, 0.7, 0.82, 0.94 };
                for (int i = 0; i < trsStrip.Length; i++)
                    if (wd.Objects.Count < 40) { wd.Objects.Add(NewObj(trsStrip[i], trsXs[i], false, wd.NextId)); wd.NextId += 1; }
            }
            wd.Held = -1;
            // held is checked only after the re-adds, against the final object list. It must name
            // a present object, or it stays -1.
            if (!Json.IsNull(raw["held"])) { double hh = Json.Num(raw["held"]); if (Js.IsFinite(hh)) { int hi = Rng.ToInt32(hh); if (hi >= 0 && hi < wd.Objects.Count && wd.Objects[hi].Present) wd.Held = hi; } }
            // a 2D world section restores on top
            if (World2DSerial.IsDim2(raw)) World2DSerial.RestoreWorld2D(wd, raw);
            return wd;
        }

        /// <summary>
        /// A null value gives null. Otherwise the clamped value is truncated toward zero into a
        /// long.
        /// </summary>
        private static long? LongN(object v, double lo, double hi) {
            if (Json.IsNull(v)) return null;
            double? d = Json.ClampNumN(v, lo, hi, null);
            return d == null ? (long?)null : (long)d.Value;
        }
        /// <summary>A save's number ARRAY (srPlan/srCourse). A non-array decodes to NULL,
        /// not to zero-filled content, because the consumer decides what a missing plan
        /// means.</summary>
        private static double[] DblArr(object v) {
            // Values are not clamped or checked for finiteness here; Mind.RestorePlan receives
            // them as saved.
            List<object> a = Json.AsArr(v);
            if (a == null) return null;
            var o = new double[a.Count];
            for (int i = 0; i < o.Length; i++) o[i] = Json.Num(a[i]);
            return o;
        }
        /// <summary>Re-seat a per-dendrite save vector written against a smaller genome-fixed
        /// base: keep the first oldBase entries, insert gap fill values, then append the saved
        /// grown tail. fillKind 0 = 0, 1 = Brain.InitStrength, 2 = the dendrite's source
        /// (DSrc).</summary>
        private static List<object> Reseat(List<object> a, int oldBase, int gap, Brain brain, int fillKind) {
            // Example: oldBase 100, gap 5, saved length 103 (100 base plus 3 grown). The result
            // has 108 entries: saved 0..99, then five fill values taken for indices 100..104, then
            // the three grown values at 105..107. A null or too-short array is returned unchanged.
            if (a == null || a.Count < oldBase) return a;
            var o = new List<object>(a.GetRange(0, oldBase));
            // The fill values are boxed doubles in the object list, so later reads go through
            // Json.Num like the saved entries.
            for (int k = 0; k < gap; k++) o.Add(fillKind == 2 ? (object)(double)brain.DSrc[oldBase + k]
                                              : fillKind == 1 ? (object)brain.InitStrength[oldBase + k] : 0.0);
            o.AddRange(a.GetRange(oldBase, a.Count - oldBase));
            return o;
        }

        /// <summary>Parses a save and returns the restored live sim, or null when the text
        /// is not a JSON object.</summary>
        public static Sim FromJson(string str) {
            JObj raw;
            // Any parse exception, or a top-level value that is not an object, makes FromJson
            // return null.
            try { raw = Json.Parse(str ?? "") as JObj; } catch (Exception) { raw = null; }
            if (raw == null) return null;

            // genome + derived brain/bio, compiled together (the two form one unit)
            Sim r = Sim.Create(Rng.NormHex(StrKey(raw["genomeSeed"]) ?? ""));
            JObj genome = Json.AsObj(raw["genome"]);
            JObj metaObj = genome != null ? Json.AsObj(genome["meta"]) : null;
            // gver is 0 when meta is missing, so such saves skip the genome restore below.
            // Otherwise it clamps to 1..255.
            int gver = metaObj != null ? Json.ClampInt(metaObj["genomeVersion"], 1, 255) : 0; // version-gated migrations
            if (genome != null && gver >= 22) {
                // The loaded genome is sanitized before hashing and compiling. The seed is then
                // taken from the genome's own meta, replacing the top-level seed, and both plan
                // and brain are compiled from this one genome.
                r.Genome = Genes.SanitizeGenome(GenomeFromJson(genome));
                r.GenomeHashHex = GenomeHash.Hash(r.Genome);
                r.GenomeSeed = r.Genome.Meta.SeedHex;
                r.Plan = BiochemPlan.Compile(r.Genome);
                r.Brain = Brain.Compile(r.Genome, r.GenomeSeed);
            }
            r.Diploid = DiploidCodec.FromSaveValue(raw["diploid"]);
            r.DriftGerm = DiploidCodec.FromSaveValue(raw["driftGerm"]);
            Repertoire rep = r.Rep;
            int nAct = rep.A, nDrv = rep.D;

            // development lobes, then the grown neurons and dendrites beyond the genome-fixed base
            Mind.RestoreDevLobes(r, r.Brain, DevLobesFromJson(raw["devLobes"]));
            Brain brain = r.Brain;
            List<object> grownLobes = Json.AsArr(raw["grownLobes"]) ?? new List<object>();
            // The replay stops at MaxNeurons, so extra saved neurons are dropped.
            for (int i = 0; i < grownLobes.Count && brain.NeuronCount < brain.MaxNeurons; i++) {
                Lobe lobe = null;
                string key = Json.JsString(grownLobes[i]);
                if (brain.Mind && key != null && key.StartsWith("inst:", StringComparison.Ordinal)) {
                    int inst;
                    // When the instance number does not parse, TryParse leaves inst as 0 and the
                    // search looks for a lobe with Inst 0.
                    int.TryParse(key.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out inst);
                    foreach (Lobe lb in brain.Lobes) if (lb.Inst == inst) { lobe = lb; break; }
                    if (lobe == null) {
                        // A neuron whose instance lobe is missing is skipped and logged, so later
                        // neurons take lower indices than they had when saved.
                        MindTrace.Hit(brain, "load: grown neuron of lobe inst " + inst + " has no lobe (not restored)");
                        continue;
                    }
                } else if (!brain.ById.TryGetValue(key, out lobe) && !brain.ById.TryGetValue("concept", out lobe)) break;
                int idx = brain.AppendNeuron(brain.Lobes.IndexOf(lobe));
                lobe.Grown.Add(idx);
            }
            List<object> grownDends = Json.AsArr(raw["grownDends"]) ?? new List<object>();
            // Replayed dendrites are bounded by MaxDend. Each gets source 0 and strength 0.06 as
            // placeholders; dsrc and dendrites set the real values further down.
            for (int i = 0; i < grownDends.Count && brain.DendCount < brain.MaxDend; i++) {
                JObj gde = Json.AsObj(grownDends[i]) ?? new JObj();
                int dst = Rng.ToInt32(Json.Num(gde["d"]));
                // A target outside the current neuron count is redirected to neuron 0.
                if (dst < 0 || dst >= brain.NeuronCount) dst = 0;
                brain.AppendDendrite(0, dst, Json.Truthy(gde["t"]) ? 1 : 0, Json.Truthy(gde["p"]) ? 1 : 0, 0.06);
            }

            // A saved seed that converts to 0 is ignored, keeping the generator from Sim.Create.
            uint dseed = Rng.ToUint32(Json.Num(raw["rng"]));
            if (dseed != 0) r.Rng = dseed;

            // body arrays -- COERCED to their schema length
            var dendsArr = Json.AsArr(raw["dendrites"]);
            var wsArr = Json.AsArr(raw["wSlow"]);
            var eligArr = Json.AsArr(raw["elig"]);
            var metaArr = Json.AsArr(raw["meta"]);
            var prArr = Json.AsArr(raw["pruned"]);
            var loArr = Json.AsArr(raw["loose"]);
            var dsArr = Json.AsArr(raw["dsrc"]);
            // a save whose genome-fixed base was smaller: re-seat its per-dendrite vectors so
            // the grown tail lines up with the current base (see Reseat).
            {
                // oldBase is the saved dendrite count minus the grown count. For example, 103
                // saved with 3 grown means the save had a base of 100. Re-seating happens only
                // when that base is smaller than the current one.
                var gdA = Json.AsArr(raw["grownDends"]); int gd = gdA != null ? gdA.Count : 0;
                if (gd != 0 && dendsArr != null) {
                    int baseCount = r.Brain.BaseDendCount, oldBase = dendsArr.Count - gd;
                    if (oldBase >= 0 && oldBase < baseCount) {
                        int dGap = baseCount - oldBase;
                        // Dendrite strengths and slow weights fill the gap with InitStrength. dsrc
                        // fills it with the current sources, and the other vectors fill it with 0.
                        dendsArr = Reseat(dendsArr, oldBase, dGap, r.Brain, 1);
                        wsArr = Reseat(wsArr, oldBase, dGap, r.Brain, 1);
                        eligArr = Reseat(eligArr, oldBase, dGap, r.Brain, 0);
                        metaArr = Reseat(metaArr, oldBase, dGap, r.Brain, 0);
                        prArr = Reseat(prArr, oldBase, dGap, r.Brain, 0);
                        loArr = Reseat(loArr, oldBase, dGap, r.Brain, 0);
                        dsArr = Reseat(dsArr, oldBase, dGap, r.Brain, 2);
                    }
                }
            }
            // Chemistry always has 512 slots clamped to 0..255. Neurons are sized to the brain's
            // current neuron count, which includes the replayed grown neurons.
            r.Chem = CoerceFloatArray(Json.AsArr(raw["chem"]), 512, 0, 255);
            r.Neurons = CoerceFloatArray(Json.AsArr(raw["neurons"]), r.Brain.NeuronCount, 0, 255);
            r.Dendrites = CoerceFloatArray(dendsArr, r.Brain.DendCount, 0, 1);
            // A missing, empty or short dendrite array takes InitStrength for each slot without a
            // saved value, not the 0 from coercion.
            if (dendsArr == null || dendsArr.Count == 0) {
                for (int i = 0; i < r.Brain.DendCount; i++) r.Dendrites[i] = (float)r.Brain.InitStrength[i];
            } else if (dendsArr.Count < r.Brain.DendCount) {
                for (int i = dendsArr.Count; i < r.Brain.DendCount; i++) r.Dendrites[i] = (float)r.Brain.InitStrength[i];
            }
            r.LastAction = Json.ClampInt(raw["lastAction"], 0, 63);
            r.PrevDriveTotal = Json.IsNull(raw["prevDrive"]) ? null : Json.ClampNumN(raw["prevDrive"], 0, 1000000, null);

            // World
            r.World = RestoreWorld(Json.AsObj(raw["world"]), r.GenomeSeed);
            // Lifespan is computed from the genome, not read from the save.
            r.Lifespan = Sim.LifespanFromGenome(r.Genome); // derived, not serialized
            r.DidEat = Json.Truthy(raw["didEat"]);
            r.DidPlay = Json.Truthy(raw["didPlay"]);
            r.DidMake = Json.Truthy(raw["didMake"]);
            r.DidBuild = Json.Truthy(raw["didBuild"]);
            r.DidNest = Json.Truthy(raw["didNest"]);
            r.Injury = Json.ClampNum(raw["injury"], 0, 255, 0);
            r.ScarLoad = Json.ClampNum(raw["scarLoad"], 0, 255, 0);
            r.BodyTemp = Json.ClampNum(raw["bodyTemp"], 0, 255, 128);
            r.ThermStress = Json.ClampNum(raw["thermStress"], 0, 255, 0);
            r.TraceLoad = Json.ClampNum(raw["traceLoad"], 0, 255, 0);
            r.DidHurt = Json.Truthy(raw["didHurt"]);
            r.DidScar = Json.Truthy(raw["didScar"]);
            r.Wtimer = Json.ClampInt(raw["wtimer"], 0, 1000000000);
            r.DidHeal = Json.Truthy(raw["didHeal"]);
            r.DidCatch = Json.Truthy(raw["didCatch"]);
            {
                var hab = Json.AsArr(raw["habit"]);
                // Sized to the current action count. Saved entries beyond it are dropped and
                // missing ones read as 0.
                var h = new double[nAct];
                if (hab != null) for (int i = 0; i < nAct && i < hab.Count; i++) h[i] = Json.ClampNum(hab[i], 0, 10000, 0);
                r.Habit = h;
            }
            r.Episodes = SanitizeEpisodes(raw["episodes"], nAct);
            // The loops below write into r.SrDrv, r.Pact, r.Pvec and r.Pn in place, using their
            // existing lengths, so those arrays must already be allocated by the time they run.
            Mind.EnsureMind(r);
            // memory arrays: older key layouts migrate through SrRemap
            r.Sr = MigrateSRsq(Json.AsArr(raw["sr"]), SR_N, -64, 64);
            r.SrR = MigrateSRF(Json.AsArr(raw["srR"]), nDrv, SR_N, 0.0, -1.0, 1.0);
            {
                var sdr = Json.AsArr(raw["srDrv"]);
                if (sdr != null) for (int i = 0; i < r.SrDrv.Length && i < sdr.Count; i++) r.SrDrv[i] = (float)Json.ClampNum(sdr[i], 0, 255, 0);
            }
            {
                var pa = Json.AsArr(raw["pact"]);
                if (pa != null) for (int i = 0; i < r.Pact.Length && i < pa.Count; i++) r.Pact[i] = (float)Json.ClampNum(pa[i], -1, 1, 0);
            }
            {
                // the back-references are keys themselves, so they remap too; anything
                // unmappable reads as "none"
                var srbArr = Json.AsArr(raw["srB"]);
                var fresh = new ushort[SR_N * nAct];
                for (int i = 0; i < fresh.Length; i++) fresh[i] = SR_NONE;
                if (srbArr != null && srbArr.Count > 0) {
                    // oldN is the saved key count, the length divided by the action count. For
                    // example, 8 actions and 768 entries give 96 keys, which remap through
                    // SrRemap(96).
                    int oldN = (int)JsNum.MathRound((double)srbArr.Count / nAct);
                    if (oldN * nAct == srbArr.Count) {
                        int[] map = oldN == SR_N ? null : SrRemap(oldN);
                        if (oldN == SR_N || map != null) for (int oi = 0; oi < oldN; oi++) {
                            int ni = map != null ? map[oi] : oi;
                            if (ni >= 0 && ni < SR_N)
                                for (int t = 0; t < nAct; t++) {
                                    int breg = Rng.ToInt32(Json.ClampNum(srbArr[oi * nAct + t], 0, 65535, SR_NONE));
                                    // The stored value is itself a key index, so it is remapped
                                    // too. Example with oldN=96: old key 50 has blk=12, state 0,
                                    // token 1 and group 2, so it becomes (2*24+1)*2 = 98.
                                    int nb = (breg == SR_NONE || breg >= oldN) ? -1 : (map != null ? map[breg] : breg);
                                    // A reference that is none, at or past oldN, or dropped by the
                                    // remap is stored as SR_NONE.
                                    fresh[ni * nAct + t] = (ushort)((nb < 0 || nb >= SR_N) ? SR_NONE : nb);
                                }
                        }
                    }
                }
                r.SrB = fresh;
            }
            r.SrBn = MigrateSRU8(Json.AsArr(raw["srBn"]), nAct, SR_N, 0, 0, 255);
            {
                var pv = Json.AsArr(raw["pvec"]);
                // Pvec clamps to -4096..4096 and Pn to 0..65535. Both are copied only up to their
                // current lengths.
                if (pv != null) for (int i = 0; i < r.Pvec.Length && i < pv.Count; i++) r.Pvec[i] = (short)Rng.ToInt32(Json.ClampNum(pv[i], -4096, 4096, 0));
                var pnr = Json.AsArr(raw["pn"]);
                if (pnr != null) for (int i = 0; i < r.Pn.Length && i < pnr.Count; i++) r.Pn[i] = (ushort)Rng.ToInt32(Json.ClampNum(pnr[i], 0, 65535, 0));
                int vsaP = Mind.VsaP(r);
                r.Pword = MigratePword(Json.AsArr(raw["pword"]), vsaP, Words.SlotsOf(r));
                r.ProtoN = Json.ClampInt(raw["protoN"], 0, vsaP);
                // Proto clamps to -1..P-1, so -1 is the only value outside the prototype range.
                r.Proto = Rng.ToInt32(Json.ClampNum(raw["proto"], -1, vsaP - 1, -1));
            }
            {
                // srPrev is a key index: it passes through for the current layout and remaps
                // with a migrating save; otherwise -1.
                int rawPrev = Rng.ToInt32(Json.ClampNum(raw["srPrev"], -1, 65535, -1));
                // srPrev takes its layout from the length of srBn, not from sr. A missing srBn is
                // treated as the current layout.
                var srbnArr = Json.AsArr(raw["srBn"]);
                if (rawPrev < 0) r.SrPrev = -1;
                else if (srbnArr != null && srbnArr.Count == SR_N * nAct) r.SrPrev = rawPrev < SR_N ? rawPrev : -1;
                else {
                    int oldN = (srbnArr != null) ? (int)JsNum.MathRound((double)srbnArr.Count / nAct) : SR_N;
                    if (oldN == SR_N) r.SrPrev = rawPrev < SR_N ? rawPrev : -1;
                    else {
                        // Example: with a 96-key srBn and a saved srPrev of 50, the result is
                        // map[50], which is 98. A value past the old key count gives -1.
                        int[] map = SrRemap(oldN);
                        if (map == null || rawPrev >= oldN) r.SrPrev = -1;
                        else { int m = map[rawPrev]; r.SrPrev = (m < 0 || m >= SR_N) ? -1 : m; }
                    }
                }
            }
            r.SrSeen = Rng.ToInt32(Json.ClampNum(raw["srSeen"], 0, 1e9, 0));
            r.Replays = Rng.ToInt32(Json.ClampNum(raw["replays"], 0, 1e9, 0));
            r.PlanDepth = Rng.ToInt32(Json.ClampNum(raw["planDepth"], 1, 3, 2));
            // A missing planWarm is passed as null rather than 0, so RestorePlan can tell it apart
            // from a saved zero.
            Mind.RestorePlan(r, DblArr(raw["srPlan"]), Json.IsNull(raw["planWarm"]) ? (double?)null : Json.Num(raw["planWarm"]),
                DblArr(raw["srCourse"]));
            r.LastEpisodeT = Json.ClampNum(raw["lastEpisodeT"], -1e12, 1e12, -1e9);
            r.SocialContact = Json.ClampNum(raw["socialContact"], 0, 255, 0);
            r.GateAvg = Json.ClampNum(raw["gateAvg"], -1, 1, 0);
            r.Plasticity = Json.ClampNum(raw["plasticity"], 0, 16, 1);
            r.Salience = Json.ClampNum(raw["salience"], 0, 16, 1);
            r.Restless = Json.ClampNum(raw["restless"], 0, 16, 1);
            r.Confidence = Json.ClampNum(raw["confidence"], 0, 16, 1);

            // vocabulary
            r.WordsLedger = RestoreWords(Json.AsArr(raw["words"]), r);
            JObj he = Json.AsObj(raw["heard"]);
            r.Heard = null;
            if (he != null) {
                int hTok = Json.ClampInt(he["tok"], 0, r.WordsLedger.Length - 1);
                int hTtl = Rng.ToInt32(Json.ClampNum(he["ttl"], 0, 12, 0));
                // The heard token is kept only with a positive ttl and a non-empty ledger slot.
                // Otherwise Heard stays null.
                if (hTtl > 0 && r.WordsLedger[hTok] != null) r.Heard = new RingEntry { Tok = hTok, Ttl = hTtl };
            }
            r.Ring = new List<RingEntry>();
            var ring = Json.AsArr(raw["ring"]);
            // At most 4 ring entries are kept. Each needs a ttl in 1..96 and a non-empty slot; kin
            // clamps to 0..1.
            if (ring != null) for (int i = 0; i < ring.Count && r.Ring.Count < 4; i++) {
                JObj e = Json.AsObj(ring[i]);
                if (e == null) continue;
                int tok = Json.ClampInt(e["tok"], 0, r.WordsLedger.Length - 1);
                int ttl = Rng.ToInt32(Json.ClampNum(e["ttl"], 0, 96, 0));
                if (ttl > 0 && r.WordsLedger[tok] != null)
                    r.Ring.Add(new RingEntry { Tok = tok, Ttl = ttl, Kin = Json.IsNull(e["kin"]) ? 0 : Json.ClampInt(e["kin"], 0, 1) });
            }
            r.SayQ = new List<string>();
            var sayq = Json.AsArr(raw["sayQ"]);
            // At most 16 queued words. Entries that are empty after sanitizing are dropped and do
            // not count.
            if (sayq != null) for (int i = 0; i < sayq.Count && r.SayQ.Count < 16; i++) { string g = Words.Sanitize(sayq[i] as string ?? Json.JsString(sayq[i])); if (g.Length > 0) r.SayQ.Add(g); }

            // contact + home + dispenser state
            r.LastTouchT = LongN(raw["lastTouchT"], 0, 1e12);
            r.TouchTotal = Rng.ToInt32(Json.ClampNum(raw["touchTotal"], 0, 1e9, 0));
            r.HomeIn = Json.Truthy(raw["homeIn"]);
            r.HomeArrivals = Rng.ToInt32(Json.ClampNum(raw["homeArrivals"], 0, 1e9, 0));
            // The clamp allows up to 1e12, and NonNeg turns any negative result of the int
            // conversion into 0.
            r.HomeSteps = NonNeg(Rng.ToInt32(Json.ClampNum(raw["homeSteps"], 0, 1e12, 0)));
            r.DidHome = Json.Truthy(raw["didHome"]);
            r.Pushes = NonNeg(Rng.ToInt32(Json.ClampNum(raw["pushes"], 0, 1e12, 0)));
            r.Dispensed = NonNeg(Rng.ToInt32(Json.ClampNum(raw["dispensed"], 0, 1e12, 0)));
            r.DidPush = Json.Truthy(raw["didPush"]);
            r.DidDispense = Json.Truthy(raw["didDispense"]);
            // A non-finite value gives null. Unlike LongN, a finite value is not clamped.
            r.LastPushT = (Json.IsNull(raw["lastPushT"]) || !Js.IsFinite(Json.Num(raw["lastPushT"]))) ? (long?)null : (long)Json.Num(raw["lastPushT"]);
            r.DidPet = Json.Truthy(raw["didPet"]);
            r.DidPraise = Json.Truthy(raw["didPraise"]);
            r.DidTake = Json.Truthy(raw["didTake"]);
            r.LastHeardT = LongN(raw["lastHeardT"], 0, 1e12);
            r.HeardRecency = Json.ClampNum(raw["heardRecency"], 0, 255, 0);
            r.HeardTotal = Rng.ToInt32(Json.ClampNum(raw["heardTotal"], 0, 1e9, 0));
            r.DidHear = Json.Truthy(raw["didHear"]);

            // per-kind valence and intrinsic state (20 kinds)
            {
                var kvAl = Json.AsArr(raw["kindValence"]);
                var kv = new float[20];
                // Exactly 20 values, each clamped to -1..1. Missing entries read as 0.
                if (kvAl != null) for (int i = 0; i < kv.Length && i < kvAl.Count; i++) kv[i] = (float)Json.ClampNum(kvAl[i], -1, 1, 0);
                r.KindValence = kv;
            }
            // Attention, goal and best opportunity are not in the save and start fresh.
            r.Attend = null;
            const int kinds = 20;
            r.ErrBaseline = Json.ClampNum(raw["errBaseline"], 0, 255, 0);
            r.Lp = Json.ClampNum(raw["lp"], 0, 1, 0);
            r.PlasSet = Json.ClampNum(raw["plasSet"], 0, 16, 1);
            r.KindPred = CoerceFloatArray(Json.AsArr(raw["kindPred"]), kinds, -1, 1);
            r.KindErrBase = CoerceFloatArray(Json.AsArr(raw["kindErrBase"]), kinds, 0, 4);
            r.KindLP = CoerceFloatArray(Json.AsArr(raw["kindLP"]), kinds, 0, 1);
            r.KindFam = CoerceFloatArray(Json.AsArr(raw["kindFam"]), kinds, 0, 1);
            r.Goal = -1; r.BestOpp = 0;

            // the word association table; spoke clamps to the word count
            r.Assoc = MigrateWordAssoc(Json.AsArr(raw["assoc"]), kinds, Words.SlotsOf(r));
            // A null spoke reads as -1. Otherwise it clamps to -1 up to the last word slot.
            r.Spoke = Json.IsNull(raw["spoke"]) ? -1 : Json.ClampInt(raw["spoke"], -1, Words.SlotsOf(r) - 1);

            // Grown-synapse state, sized to the CURRENT DendCount.
            var pruned = new byte[r.Brain.DendCount];
            // Each saved entry counts as pruned when truthy. The array is sized to the current
            // dendrite count, with missing entries as 0.
            if (prArr != null) for (int i = 0; i < pruned.Length && i < prArr.Count; i++) pruned[i] = Json.Truthy(prArr[i]) ? (byte)1 : (byte)0;
            r.Pruned = pruned;
            // CritJitter is not serialized; it is recomputed lazily after a restore
            r.CritJitter = null;
            var loose = new byte[r.Brain.DendCount];
            if (loArr != null) for (int i = 0; i < loose.Length && i < loArr.Count; i++) loose[i] = Json.Truthy(loArr[i]) ? (byte)1 : (byte)0;
            r.Loose = loose;
            // saved dendrite sources apply only where they point at an existing neuron
            if (dsArr != null) {
                int n = r.Brain.NeuronCount;
                for (int i = 0, ln = Math.Min(r.Brain.DendCount, dsArr.Count); i < ln; i++) {
                    // Dendrites without a saved source, or whose saved source is out of range,
                    // keep the source the brain gave them, which for replayed dendrites is 0.
                    int src = Rng.ToInt32(Json.Num(dsArr[i]));
                    if (src >= 0 && src < n) r.Brain.DSrc[i] = src;
                }
            }
            r.Migrations = Rng.ToInt32(Json.ClampNum(raw["migrations"], 0, 1e9, 0));

            // per-dendrite and per-neuron arrays, with fresh defaults for missing tails
            int needDend = r.Brain.DendCount;
            int needNeuron = r.Brain.NeuronCount;
            r.Elig = CoerceFloatArray(eligArr, needDend, 0, 1);
            r.Meta = CoerceFloatArray(metaArr, needDend, 0, 10000);
            r.WSlow = CoerceFloatArray(wsArr, needDend, 0, 1);
            // Slow weights default to the restored dendrite strengths, so this must run after
            // r.Dendrites is set.
            if (wsArr == null || wsArr.Count == 0) {
                for (int i = 0; i < needDend; i++) r.WSlow[i] = r.Dendrites[i];
            } else if (wsArr.Count < needDend) {
                for (int i = wsArr.Count; i < needDend; i++) r.WSlow[i] = r.Dendrites[i];
            }
            var actArr = Json.AsArr(raw["act"]);
            r.Act = CoerceFloatArray(actArr, needNeuron, 0, 255);
            if (actArr == null || actArr.Count == 0) {
                // A missing or short activity array fills the missing neurons with 42.
                for (int i = 0; i < needNeuron; i++) r.Act[i] = 42f;
            } else if (actArr.Count < needNeuron) {
                for (int i = actArr.Count; i < needNeuron; i++) r.Act[i] = 42f;
            }
            var ipArr = Json.AsArr(raw["ipGain"]);
            // Clamped to [0.5, 2]. Missing neurons get a gain of 1.
            r.IpGain = CoerceFloatArray(ipArr, needNeuron, 0.5, 2);
            if (ipArr == null || ipArr.Count == 0) {
                for (int i = 0; i < needNeuron; i++) r.IpGain[i] = 1f;
            } else if (ipArr.Count < needNeuron) {
                for (int i = ipArr.Count; i < needNeuron; i++) r.IpGain[i] = 1f;
            }
            var adArr = Json.AsArr(raw["afterDrive"]);
            r.AfterDrive = CoerceFloatArray(adArr, nDrv, 0, 255);
            if (adArr == null || adArr.Count == 0) {
                // A missing after-drive array copies the current level of each drive chemical, so
                // it must run after r.Chem is restored.
                for (int i = 0; i < nDrv; i++) r.AfterDrive[i] = r.Chem[rep.Drives[i]];
            }
            r.ChangePos = 0;
            r.RpeBase = Json.ClampNum(raw["rpeBase"], -1, 1, 0);
            // The noise salt is computed from the genome seed, not read from the save.
            r.NoiseSalt = Rng.SeedInt(r.GenomeSeed, 56) ^ 2654435769u;
            var nMatArr = Json.AsArr(raw["nMat"]);
            r.NMat = CoerceFloatArray(nMatArr, needNeuron, 0, 1);
            // The else branch also runs for a saved array that is long enough, in which case its
            // loop does nothing. Only the missing tail gets 1.
            if (nMatArr == null || nMatArr.Count == 0) {
                for (int ni = 0; ni < needNeuron; ni++) r.NMat[ni] = 1f;
            } else {
                for (int ni = nMatArr.Count; ni < needNeuron; ni++) r.NMat[ni] = 1f;
            }
            var nAlIn = Json.AsArr(raw["nAlive"]);
            r.NAlive = new byte[needNeuron];
            // Every neuron starts alive, and saved flags overwrite only the positions they cover.
            for (int ni = 0; ni < needNeuron; ni++) r.NAlive[ni] = 1;
            if (nAlIn != null)
                for (int ni = 0; ni < needNeuron && ni < nAlIn.Count; ni++) r.NAlive[ni] = Json.Truthy(nAlIn[ni]) ? (byte)1 : (byte)0;
            r.NeuroStress = Json.ClampNum(raw["neuroStress"], 0, 1, 0);
            r.Births = Rng.ToInt32(Json.ClampNum(raw["births"], 0, 1e9, 0));
            r.Deaths = Rng.ToInt32(Json.ClampNum(raw["deaths"], 0, 1e9, 0));

            // development state
            r.DevMod = CoerceFloatArray(Json.AsArr(raw["devMod"]), 4, -64, 64);
            {
                // DevFired is sized to the plan's effector count, or to 0 when there is no plan.
                int nEff = r.Plan != null && r.Plan.Effectors != null ? r.Plan.Effectors.Count : 0;
                var fired = new ushort[nEff];
                var dfArr = Json.AsArr(raw["devFired"]);
                if (dfArr != null) for (int i = 0; i < nEff && i < dfArr.Count; i++) fired[i] = (ushort)Rng.ToInt32(Json.ClampNum(dfArr[i], 0, 65535, 0));
                r.DevFired = fired;
            }
            r.DevLog = SanitizeDevLog(raw["devLog"]);
            r.DevBuilt = Rng.ToInt32(Json.ClampNum(raw["devBuilt"], 0, 1e9, 0));

            // light, sleep, hand and mark state
            r.Light = Json.IsNull(raw["light"]) ? null : Json.ClampNumN(raw["light"], 0, 255, null);
            r.LightT = LongN(raw["lightT"], 0, 1e12);
            r.LightTotal = Rng.ToInt32(Json.ClampNum(raw["lightTotal"], 0, 1e9, 0));
            r.DidLight = Json.Truthy(raw["didLight"]);
            r.ChemPrev = CoerceFloatArray(Json.AsArr(raw["chemPrev"]), 512, 0, 255);
            r.Awake = Json.Truthy(raw["awake"]);
            r.Days = Rng.ToInt32(Json.ClampNum(raw["days"], 0, 1e9, 0));
            r.LastWakeT = LongN(raw["lastWakeT"], 0, 1e12);
            r.DayLen = Rng.ToInt32(Json.ClampNum(raw["dayLen"], 0, 1e9, 0));
            r.DidSleep = Json.Truthy(raw["didSleep"]);
            r.HandX = Json.IsNull(raw["handX"]) ? null : Json.ClampNumN(raw["handX"], 0, 1, null);
            r.HandT = LongN(raw["handT"], 0, 1e12);
            r.HandPrev = Json.IsNull(raw["handPrev"]) ? null : Json.ClampNumN(raw["handPrev"], 0, 1, null);
            r.HandV = Json.ClampNum(raw["handV"], 0, 255, 0);
            r.HandNear = Json.ClampNum(raw["handNear"], 0, 255, 0);
            r.HandFast = Json.ClampNum(raw["handFast"], 0, 255, 0);
            r.HandLoom = Json.ClampNum(raw["handLoom"], 0, 255, 0);
            r.HandTotal = Rng.ToInt32(Json.ClampNum(raw["handTotal"], 0, 1e9, 0));
            r.DidHand = Json.Truthy(raw["didHand"]);
            r.LastStartleT = LongN(raw["lastStartleT"], 0, 1e12);
            r.Startles = Rng.ToInt32(Json.ClampNum(raw["startles"], 0, 1e9, 0));
            r.DidStartle = Json.Truthy(raw["didStartle"]);
            r.LastGreetT = LongN(raw["lastGreetT"], 0, 1e12);
            r.HandIn = Json.Truthy(raw["handIn"]);
            r.HandVisits = Rng.ToInt32(Json.ClampNum(raw["handVisits"], 0, 1e9, 0));
            r.DidGreet = Json.Truthy(raw["didGreet"]);
            // A null markIn reads as -1. Otherwise it clamps to -1..31.
            r.MarkIn = Json.IsNull(raw["markIn"]) ? -1 : Json.ClampInt(raw["markIn"], -1, 31);
            r.MarkVisits = Rng.ToInt32(Json.ClampNum(raw["markVisits"], 0, 1e9, 0));
            r.DidMark = Json.Truthy(raw["didMark"]);
            r.DidVisit = Json.Truthy(raw["didVisit"]);
            r.LastVisitT = LongN(raw["lastVisitT"], 0, 1e12);
            // A mind brain uses 28 compartments and any other brain uses Norvanor.N_COMPART, each with
            // 6 values.
            r.ChemLobe = CoerceFloatArray(Json.AsArr(raw["chemLobe"]), (r.Brain != null && r.Brain.Mind ? 28 : Norvanor.N_COMPART) * 6, 0, 255);
            r.GradBuilt = Rng.ToInt32(Json.ClampNum(raw["gradBuilt"], 0, 1e9, 0));

            // the prediction restores only when it matches the perception lobe's size
            r.Pred = null;
            {
                var predArr = Json.AsArr(raw["pred"]);
                Lobe perception;
                // The prediction is restored only when a perception lobe exists and the saved
                // length equals its size. Otherwise Pred stays null.
                if (predArr != null && predArr.Count > 0 && r.Brain.ById.TryGetValue("perception", out perception) && predArr.Count == perception.Size) {
                    r.Pred = new float[perception.Size];
                    for (int i = 0; i < perception.Size; i++) r.Pred[i] = (float)Json.ClampNum(predArr[i], 0, 255, 0);
                }
            }

            // pose, clocks and life record
            JObj po = Json.AsObj(raw["pose"]);
            // A missing pose centers at 0.5, 0.5 facing 1. Only a negative saved facing turns to
            // -1.
            r.Pose = new Pose {
                X = Json.ClampNum(po != null ? po["x"] : Json.Undefined, 0, 1, 0.5),
                Y = Json.ClampNum(po != null ? po["y"] : Json.Undefined, 0, 1, 0.5),
                Facing = po != null && Json.Num(po["facing"]) < 0 ? -1 : 1
            };
            JObj ck = Json.AsObj(raw["clocks"]);
            r.Clocks = new Clocks {
                Bio = NonNeg(Rng.ToInt32(Json.ClampNum(ck != null ? ck["bio"] : Json.Undefined, 0, 1e12, 0))),
                Brain = NonNeg(Rng.ToInt32(Json.ClampNum(ck != null ? ck["brain"] : Json.Undefined, 0, 1e12, 0))),
                Render = 0
            };
            r.LifeStageIdx = Json.ClampInt(raw["lifeStageIdx"], 0, Norvanor.LIFE_STAGES.Length - 1);
            // Alive defaults to true unless the save holds an explicit boolean.
            r.Alive = !(raw["alive"] is bool) || (bool)raw["alive"];
            // A non-string cause gives null. A string is cut to 48 characters.
            r.DeathCause = raw["deathCause"] is string ? Slice((string)raw["deathCause"], 48) : null;
            r.BirthStamp = (long)Json.ClampNum(raw["birthStamp"], 0, 1e15, 0);
            r.LifeLog = SanitizeLifeLog(raw["lifeLog"]);
            r.RateMod = Json.ClampNum(raw["rateMod"], 0, 16, 1);
            bool bodyPlan = r.Plan != null && r.Plan.Body;
            // Sizes depend on the compiled plan: 32 reaction mods and 64 organ mods with a body
            // plan, 16 and 32 without. The first reaction mod is pinned to 1.
            r.RxnMod = CoerceMods(Json.AsArr(raw["rxnMod"]), bodyPlan ? 32 : 16, true);
            r.OrgMod = CoerceMods(Json.AsArr(raw["orgMod"]), bodyPlan ? 64 : 32, false);
            // The 2D sim state is restored after the 1D fields it may build on.
            if (r.World != null && r.World.Dim == 2) World2DSerial.RestoreSim2D(r, raw);

            RestoreOrgans(r, Json.AsObj(raw["organs"])); // needs the Plan
            // Body, form and self are each read by their own module from their own key, so they do
            // not depend on the order they were written in.
            r.Body = BodyJson.ReadLife(raw["body"], r);
            r.Form = FormJson.ReadLife(raw["form"], r);
            r.Self = MindSelf.ReadLife(raw["self"], r);
            // The restored genome and its hash are handed to LifeGuard.Remember before the sim is
            // returned.
            LifeGuard.Remember(r.Genome, r.GenomeHashHex);
            return r;
        }

        // ---------- sanitize helpers ----------

        private static int NonNeg(int v) { return v < 0 ? 0 : v; }

    /// <summary>Restores each organ's life force from the save, defaulting to the genome's
    /// value; an organ is active while its life force is above zero.</summary>
    private static void RestoreOrgans(Sim b, JObj organs) {
        // All three organ maps are cleared first, so no entry from Sim.Create is left over.
        // Without a plan or organ ids the maps stay empty.
        b.OrganLF.Clear();
        b.Organs.Clear();
        b.OrganActive.Clear();
        BiochemPlan plan = b.Plan; if (plan == null || plan.OrganIds == null) return;
        for (int i = 0; i < plan.OrganIds.Length; i++) {
            int oid = plan.OrganIds[i];
            // Each organ is looked up under the decimal string of its id, the same form WriteTo
            // uses. A missing value takes the organ's LifeForce from the plan, and the result
            // clamps to 0..255.
            double lf = Json.ClampNum(organs != null ? organs[JsNum.IntStr(oid)] : Json.Undefined, 0, 255, plan.OrganDefs[oid].LifeForce);
            b.OrganLF[oid] = lf; b.Organs[oid] = lf; b.OrganActive[oid] = lf > 0;
        }
    }
    }
}

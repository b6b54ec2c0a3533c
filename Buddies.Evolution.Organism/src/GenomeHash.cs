/*
 * Turns a genome into one deterministic JSON string and hashes it. GenomeTree and GeneTree first
 * copy every field into a neutral tree of sorted maps and object arrays. Write then walks that
 * tree recursively and emits compact JSON with no whitespace. Map keys come out in ordinal order,
 * while array elements keep the order of the source collections. Any field that is not a null,
 * bool, int, long, string, map or object array stops serialization with an exception.
 */
namespace Buddies.Evolution.Organism;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Genome hashing: StableStringify (sorted-key JSON, member arrays
/// order-preserved) and Hash = SHA-256 of that string (= genomeHash).
/// Genome is hashed in its sanitized form; the stringifier throws on a
/// value of an unsupported type.
/// </summary>
public static class GenomeHash
{
    /// <summary>
    /// The ordinal comparer fixes key order independently of insertion order and culture. For
    /// example, the meta map is always written as genomeVersion, hidNext, seedHex, sex, species.
    /// </summary>
    private sealed class Obj : SortedDictionary<string, object?>
    {
        public Obj() : base(StringComparer.Ordinal) { }
    }

    /// <summary>
    /// Optional parts are left out rather than written as null, so "no cis" and "no scope" each
    /// give different bytes from a present value. Callers must keep that distinction stable, or
    /// hashes will shift.
    /// </summary>
    private static Obj HeaderTree(GeneHeader h)
    {
        Obj hd = new();
        if (h.HasCis)
            hd["cis"] = new Obj { ["level"] = h.Cis.Level, ["op"] = h.Cis.Op, ["tf"] = h.Cis.Tf };
        hd["mut"] = new Obj { ["cut"] = h.MutCut, ["dup"] = h.MutDup, ["point"] = h.MutPoint };
        hd["organ"] = h.Organ;
        if (h.Scope != null) hd["scope"] = h.Scope;
        hd["sex"] = h.Sex;
        // Stages is copied into an object?[] because Write only recognizes that exact array type.
        // A typed array placed here directly would throw.
        var st = new object?[h.Stages.Length];
        for (var i = 0; i < st.Length; i++) st[i] = h.Stages[i];
        hd["stages"] = st;
        return hd;
    }

    /// <summary>
    /// Each step becomes an {arg, op} map, and steps stay in rule order, so reordering steps
    /// changes the hash.
    /// </summary>
    private static object?[] RuleTree(SvStep[] rule)
    {
        var a = new object?[rule.Length];
        for (var i = 0; i < rule.Length; i++)
            a[i] = new Obj { ["arg"] = rule[i].Arg, ["op"] = rule[i].Op };
        return a;
    }

    /// <summary>
    /// Only elements 0 and 1 of each pair are emitted. For example, pairs [[3,1],[5,2]] become
    /// [[3,1],[5,2]] with the inner order preserved.
    /// </summary>
    private static object?[] PairsTree(int[][] pairs)
    {
        var a = new object?[pairs.Length];
        for (var i = 0; i < pairs.Length; i++)
            a[i] = new object?[] { pairs[i][0], pairs[i][1] };
        return a;
    }

    /// <summary>
    /// The type name and header are always written. The gene type then picks which other fields are
    /// added. A type with no case gets only type, header and, if set, hid.
    /// </summary>
    private static Obj GeneTree(Gene g)
    {
        Obj t = new() { ["type"] = g.TypeName, ["header"] = HeaderTree(g.Header) };
        // A zero hid is treated as absent and the key is omitted, so a gene with hid 0 serializes
        // exactly like one that never had a hid.
        if (g.Hid != 0) t["hid"] = g.Hid;
        switch (g.Type)
        {
            case GeneType.HalfLife:
                t["chem"] = g.Chem; t["halfLife"] = g.HalfLife;
                break;
            case GeneType.InitialConcentration:
                t["chem"] = g.Chem; t["value"] = g.Value;
                break;
            case GeneType.Reaction:
                t["in"] = PairsTree(g.In); t["out"] = PairsTree(g.Out);
                t["rate"] = g.Rate;
                // Like hid, an enz of 0 is omitted rather than written as 0.
                if (g.Enz != 0) t["enz"] = g.Enz;
                break;
            case GeneType.Emitter:
                t["locus"] = g.Locus; t["chem"] = g.Chem; t["mode"] = g.Mode;
                t["gain"] = g.Gain; t["threshold"] = g.Threshold;
                t["flags"] = new Obj { ["reset"] = g.FlagReset, ["invert"] = g.FlagInvert, ["clear"] = g.FlagClear };
                break;
            case GeneType.Receptor:
                t["chem"] = g.Chem; t["locus"] = g.Locus; t["mode"] = g.Mode;
                t["threshold"] = g.Threshold; t["nominal"] = g.Nominal;
                t["gain"] = g.Gain; t["reduces"] = g.Reduces;
                break;
            case GeneType.BrainLobe:
                t["id"] = g.LobeId; t["w"] = g.W; t["h"] = g.H; t["wta"] = g.Wta;
                t["svRule"] = RuleTree(g.SvRule);
                break;
            case GeneType.BrainTract:
                t["src"] = g.Src; t["dst"] = g.Dst; t["kind"] = g.Kind;
                t["fanIn"] = g.FanIn; t["plastic"] = g.Plastic;
                t["svRule"] = RuleTree(g.SvRule);
                break;
            case GeneType.Instinct:
                t["lobe"] = g.Lobe; t["cell"] = g.Cell; t["action"] = g.Action;
                t["chem"] = g.Chem; t["amount"] = g.Amount;
                break;
            case GeneType.Organ:
                t["id"] = g.Id; t["lifeForce"] = g.LifeForce;
                t["atpDamage"] = g.AtpDamage; t["clockRate"] = g.ClockRate;
                break;
            case GeneType.Appearance:
                t["part"] = g.Part; t["hue"] = g.Hue; t["value"] = g.Value; t["pose"] = g.Pose;
                break;
            case GeneType.Effector:
                t["action"] = g.Action; t["src"] = g.Src; t["dst"] = g.Dst;
                t["tf"] = g.Tf; t["threshold"] = g.Threshold;
                t["amount"] = g.Amount; t["budget"] = g.Budget; t["dial"] = g.Dial;
                t["svRule"] = RuleTree(g.SvRule);
                t["grad"] = g.Grad;
                break;
            case GeneType.Differentiator:
                t["chem"] = g.Chem; t["out"] = g.OutChem; t["gain"] = g.Gain;
                break;
            case GeneType.Ratchet:
                t["chem"] = g.Chem; t["out"] = g.OutChem; t["dir"] = g.Dir; t["rate"] = g.Rate;
                break;
            case GeneType.Diffusible:
                t["chem"] = g.Chem; t["rate"] = g.Rate;
                break;
            case GeneType.Stimulus:
                t["stim"] = g.Stim; t["chem"] = g.Chem; t["amount"] = g.Amount;
                t["reduces"] = g.Reduces; t["vary"] = g.Vary; t["verdict"] = g.Verdict;
                break;
            case GeneType.Drive:
                t["chem"] = g.Chem; t["gain"] = g.Gain;
                break;
            case GeneType.Act:
                t["action"] = g.Action; t["gain"] = g.Gain;
                break;
            case GeneType.Mhc:
                // Mhc reuses the generic Id and Value properties under the JSON names mhc and
                // pattern.
                t["mhc"] = g.Id; t["pattern"] = g.Value;
                break;
            case GeneType.MindLobe:
                t["inst"] = g.Inst; t["lkind"] = g.LKind; t["role"] = g.Role;
                t["px"] = g.PosX; t["py"] = g.PosY; t["pz"] = g.PosZ;
                t["parent"] = g.Parent; t["bornGen"] = g.BornGen;
                t["w"] = g.W; t["h"] = g.H; t["wta"] = g.Wta;
                t["svRule"] = RuleTree(g.SvRule);
                // A null Learn omits the key, whereas an empty array writes "learn":[]. These two
                // cases hash differently.
                if (g.Learn != null)
                {
                    var ls = new object?[g.Learn.Length];
                    for (var i = 0; i < ls.Length; i++) ls[i] = g.Learn[i];
                    t["learn"] = ls;
                }
                break;
            case GeneType.Reflex:
            case GeneType.SleepInstinct:
            case GeneType.Detector:
            case GeneType.Voice:
            case GeneType.Form:
            case GeneType.Nociceptor:
            case GeneType.Nature:
            case GeneType.Colony:
            case GeneType.Routine:
            case GeneType.Material:
                {
                    // These types carry a flat value list. A null Vals becomes an empty array, so
                    // null and empty Vals produce the same string and hash.
                    var vs = new object?[g.Vals?.Length ?? 0];
                    for (var i = 0; i < vs.Length; i++) vs[i] = g.Vals![i];
                    t["vals"] = vs;
                    break;
                }
            case GeneType.MindTract:
                t["srcInst"] = g.SrcInst; t["dstInst"] = g.DstInst; t["kind"] = g.Kind;
                t["fanIn"] = g.FanIn; t["plastic"] = g.Plastic; t["init"] = g.Init;
                t["svRule"] = RuleTree(g.SvRule);
                break;
        }
        return t;
    }

    private static Obj GenomeTree(Genome g)
    {
        // Genes are written in list order, so the same genes in a different order give a different
        // hash.
        var genes = new object?[g.Genes.Count];
        for (var i = 0; i < genes.Length; i++) genes[i] = GeneTree(g.Genes[i]);
        Obj meta = new()
        {
            ["genomeVersion"] = g.Meta.GenomeVersion,
            ["seedHex"] = g.Meta.SeedHex,
            ["species"] = g.Meta.Species,
            ["sex"] = g.Meta.Sex,
            ["hidNext"] = g.Meta.HidNext,
        };
        return new Obj { ["meta"] = meta, ["genes"] = genes };
    }

    /// <summary>
    /// Recursive serializer for the tree built above. Maps are written as objects with keys passed
    /// through JsNum.JsonString, and arrays are written with comma separators. Only null, bool,
    /// int, long and string leaves are accepted. Any other type, such as a double or an int[],
    /// throws InvalidOperationException.
    /// </summary>
    private static void Write(StringBuilder sb, object? v)
    {
        if (v == null) { sb.Append("null"); return; }
        if (v is Obj o)
        {
            sb.Append('{');
            var first = true;
            foreach (var kv in o)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsNum.JsonString(kv.Key)).Append(':');
                Write(sb, kv.Value);
            }
            sb.Append('}');
        }
        else if (v is object?[] arr)
        {
            sb.Append('[');
            for (var i = 0; i < arr.Length; i++)
            {
                if (i > 0) sb.Append(',');
                Write(sb, arr[i]);
            }
            sb.Append(']');
        }
        else if (v is bool b)
            sb.Append(b ? "true" : "false");
        else if (v is int n)
            sb.Append(JsNum.JsonInt(n));
        else if (v is long l)
            sb.Append(JsNum.JsonInt(l));
        else if (v is string s)
            sb.Append(JsNum.JsonString(s));
        else
            throw new InvalidOperationException("stableStringify: unsupported value type " + v.GetType().Name);
    }

    /// <summary>Deterministic JSON of a Genome (unsanitized).</summary>
    public static string StableStringify(Genome g)
    {
        // The capacity is only a sizing hint for a whole genome's output, and the builder grows if
        // the text is longer.
        var sb = new StringBuilder(1 << 16);
        Write(sb, GenomeTree(g));
        return sb.ToString();
    }

    /// <summary>
    /// Serializes a single gene with the same rules as a genome entry, without applying any
    /// sanitization first.
    /// </summary>
    public static string StableStringify(Gene g)
    {
        var sb = new StringBuilder(256);
        Write(sb, GeneTree(g));
        return sb.ToString();
    }

    /// <summary>genomeHash: SHA-256 hex of the stable string of the SANITIZED genome.</summary>
    public static string Hash(Genome g) => JsNum.Sha256Hex(StableStringify(Genes.SanitizeGenome(g)));
}

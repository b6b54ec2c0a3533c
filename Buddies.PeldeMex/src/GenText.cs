/*
 * Turns genome data into display text: chromosome, chemical and block labels, gene field lists,
 * allele inspector blocks, one-line track entries, the selection summary and the birth record.
 * Fields builds an ordered name/value list for each gene type. FieldsText, FieldDiff, AlleleDetail
 * and CellLine all build on that list, so a change to it shows up everywhere at once. AlleleDetail
 * and ExpressedGene read a GenCell's maternal and paternal alleles and their expression codes.
 * Summary expresses the whole genome to check kernel and link content, then hands off to
 * BirthText. The only shared state is read-only: the invariant culture and the chemical name
 * table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Buddies.Evolution;
using Buddies.Evolution.Organism;

namespace Buddies.PeldeMex
{
    /// <summary>
    /// The words. Everything in this file is pure formatting, so the inspector and the lifeline
    /// can say the same thing the same way.
    /// </summary>
    public static class GenText
    {
        /// <summary>
        /// Invariant culture keeps numbers the same on every machine, so F(1.5, 1) gives "1.5" and
        /// never "1,5", and N(1234567) gives "1,234,567".
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Chemical names indexed by chemical number, read by ChemName for any number below the
        /// table's length; the list order is the numbering, so inserting a name shifts every name
        /// after it.
        /// </summary>
        private static readonly string[] CHEM0 = new string[]
        {
            "ageing", "glucose", "ATP", "reward", "punish", "oxygen", "CO2", "toxin", "heal", "adrenalin",
            "cortisol", "serotonin", "dopamine", "oxytocin", "novelty", "develop", "hunger", "fatigue", "pain", "fear",
            "loneliness", "boredom", "curiosity", "mastery", "glycogen", "lymph", "comfort", "presence", "solace", "craft",
            "make", "nestle", "thirst", "link", "nurture", "contest", "link hormone", "recovery", "compiling", "store",
            "litter", "water", "gut sugar", "gut starch", "gut fat", "gut protein", "fat", "amino acids", "muscle", "ammonia",
            "urea", "sickness", "growth hormone", "pace hormone", "sire hormone", "carrier hormone", "pain relief", "bond hormone", "protein hunger", "maintenance",
            "satiety", "antibody memory", "young's fat store", "young's amino store"
        };

        // ----- numbers ---------------------------------------------------------------------

        public static string N(long v) { return v.ToString("#,0", IC); }
        /// <summary>
        /// Fixed-point with d decimals and rounding, e.g. F(2.71828, 3) gives "2.718".
        /// </summary>
        public static string F(double v, int d) { return v.ToString("F" + d, IC); }
        /// <summary>
        /// A null or empty id becomes "?", and ids longer than 12 characters keep their first 12.
        /// Summary and BirthText use this as the fallback name when no nameOf function is given.
        /// </summary>
        public static string Short(string id) { return string.IsNullOrEmpty(id) ? "?" : (id.Length <= 12 ? id : id.Substring(0, 12)); }

        /// <summary>'chr N' for an autosome, 'X/Y' for the 20th pair.</summary>
        public static string Chrom(int pair) { return pair == 19 ? "X/Y" : "chr " + (pair + 1); }

        /// <summary>The pair's own name.</summary>
        public static string ChromName(int pair)
        {
            // An out-of-range pair yields "?" instead of throwing an index error.
            return pair < 0 || pair >= GenomeTemplate.CHROMOSOME_NAMES.Length ? "?" : GenomeTemplate.CHROMOSOME_NAMES[pair];
        }

        /// <summary>
        /// Uses the enum's integer value as an index into Norvanor.GENE_TYPES, so that table must
        /// list names in enum order; any value outside it prints "?".
        /// </summary>
        public static string TypeName(GeneType t)
        {
            int i = (int)t;
            return i >= 0 && i < Norvanor.GENE_TYPES.Length ? Norvanor.GENE_TYPES[i] : "?";
        }

        /// <summary>
        /// Upper-case label for the operation that produced an allele; any value not listed prints
        /// "?".
        /// </summary>
        public static string OpName(GeneOp op)
        {
            switch (op)
            {
                case GeneOp.Founder: return "FOUNDER";
                case GeneOp.Point: return "POINT";
                case GeneOp.Switch: return "SWITCH";
                case GeneOp.Dup: return "DUP";
                case GeneOp.Cut: return "CUT";
                case GeneOp.Jump: return "JUMP";
                case GeneOp.UnequalDup: return "UNEQUAL DUP";
                case GeneOp.UnequalLoss: return "UNEQUAL LOSS";
                case GeneOp.Routine: return "ROUTINE";
            }
            return "?";
        }

        /// <summary>
        /// Expression codes 1 to 6 as used by GenCell.ExpOf, EM and EP; 0 and any other value read
        /// "absent". ExpressedGene relies on the same codes: 3 and 4 mean one gene, 5 a merged
        /// gene, 6 both genes.
        /// </summary>
        public static string ExpText(byte e)
        {
            switch (e)
            {
                case 1: return "silent";
                case 2: return "masked (recessive)";
                case 3: return "expressed alone";
                case 4: return "dominant";
                case 5: return "codominant (merged)";
                case 6: return "codominant (both: dosage)";
                default: return "absent";
            }
        }

        /// <summary>
        /// 1 means homozygous, 0 heterozygous, and any other value is treated as a locus with only
        /// one copy.
        /// </summary>
        public static string ZygText(byte z)
        {
            return z == 1 ? "homozygous" : (z == 0 ? "heterozygous" : "one copy");
        }

        /// <summary>
        /// A locus naming: a founder locus is shown by its slot, any other locus is a copy and is
        /// shown by its address together with the slot it was copied from.
        /// </summary>
        public static string LocusText(ulong locus, int slot)
        {
            // Founder loci print in decimal with their slot first. Copy loci print as 16
            // lower-case hex digits, e.g. locus 255 gives "copy locus 00000000000000ff (of slot
            // n)".
            return GenomeTemplate.IsFounderLocus(locus)
                ? "slot " + slot + " (founder locus " + locus.ToString(IC) + ")"
                : "copy locus " + locus.ToString("x16", IC) + " (of slot " + slot + ")";
        }

        /// <summary>
        /// Slots 261–287 are THE LINK and 422–437 THE GERMS, any other slot from 288 up is THE
        /// BODY, and lower slots defer to GenomeTemplate.BlockOf. THE GERMS must be tested before
        /// the 288-and-up catch-all, or it would read as THE BODY.
        /// </summary>
        public static string BlockOf(int slot)
        {
            return slot >= 261 && slot <= 287 ? "THE LINK"
                : (slot >= 422 && slot <= 437 ? "THE GERMS"
                : (slot >= 288 ? "THE BODY" : GenomeTemplate.BlockOf(slot)));
        }

        /// <summary>
        /// The chemical's name: the named chemicals carry their name (from 32 on with their TF
        /// number), the rest are TFs, antigens, antibodies or plain numbered chemicals.
        /// </summary>
        public static string ChemName(int c)
        {
            // Chemicals 0–31 show only their name.
            if (c >= 0 && c < 32) return CHEM0[c];
            // Named chemicals from 32 on also get TF number c − 16, e.g. 40 gives "litter (TF24)".
            if (c >= 32 && c < CHEM0.Length)
                return CHEM0[c] + " (TF" + (c - 16) + ")";
            if (c >= 32 && c < 64) return "chem " + c + " (TF" + (c - 16) + ")";
            // Tested before the 64–79 range so chemical 70 keeps its own name; the TF number it
            // shows matches that range's rule.
            if (c == 70) return "sleep pressure (TF6)";
            // 64–79 are TF0–TF15. Together with TF16–47 at 32–63 and TF48 upward at 96 and above,
            // the TF numbers run without gaps across the three ranges.
            if (c >= 64 && c < 80) return "TF" + (c - 64);
            // Eight antigens, 80–87 shown as antigen 0–7.
            if (c >= 80 && c < 88)
                return "antigen " + (c - 80);
            // Eight antibodies, 88–95 shown as antibody 0–7.
            if (c >= 88 && c < 96)
                return "antibody " + (c - 88);
            // 96–511 are TF c − 48, e.g. 100 gives "chem 100 (TF52)". Negative numbers and 512 or
            // more fall through to a bare number.
            if (c >= 96 && c < 512) return "chem " + c + " (TF" + (c - 48) + ")";
            return "chem " + c;
        }

        /// <summary>
        /// Number followed by name, e.g. Chem(2) gives "2 ATP".
        /// </summary>
        private static string Chem(int c) { return c + " " + ChemName(c); }

        /// <summary>The genome's organelles and their sizes.</summary>
        public static string OrganelleText(DiploidGenome g)
        {
            // A null genome and an empty organelle list print the same.
            if (g == null || g.Organelles.Count == 0) return "organelles: none";
            StringBuilder sb = new StringBuilder("organelles: ").Append(g.Organelles.Count).Append(" (");
            for (int i = 0; i < g.Organelles.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                // A null organelle counts as 0 bytes, e.g. two organelles of 16 bytes and null
                // give "organelles: 2 (16 bytes, 0 bytes)".
                sb.Append(g.Organelles[i] != null ? g.Organelles[i].Length : 0).Append(" bytes");
            }
            return sb.Append(')').ToString();
        }

        /// <summary>
        /// An index outside the table prints as "#i", so unknown codes stay visible instead of
        /// throwing.
        /// </summary>
        private static string Name(string[] t, int i) { return i >= 0 && i < t.Length ? t[i] : "#" + i; }

        /// <summary>
        /// Each step prints as its op name from Norvanor.SVRULE_OPS and its argument,
        /// comma-separated; a null or empty rule prints "-".
        /// </summary>
        private static string Rule(SvStep[] r)
        {
            if (r == null || r.Length == 0) return "-";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < r.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(Name(Norvanor.SVRULE_OPS, r[i].Op)).Append(' ').Append(r[i].Arg);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each entry is [chemical, count], with the count taken as 0 when only the chemical is
        /// given. For example {{1,2},{2,1}} gives "2 x 1 glucose + 1 x 2 ATP".
        /// </summary>
        private static string Pairs(int[][] p)
        {
            if (p == null || p.Length == 0) return "-";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < p.Length; i++)
            {
                if (i > 0) sb.Append(" + ");
                if (p[i] != null) sb.Append(p[i].Length > 1 ? p[i][1] : 0).Append(" x ").Append(Chem(p[i][0]));
            }
            return sb.ToString();
        }

        // ----- gene fields -----------------------------------------------------------------

        /// <summary>
        /// A gene's fields, by name -- the inspector shows exactly this list.
        /// </summary>
        public static List<KeyValuePair<string, string>> Fields(Gene g)
        {
            // A null gene yields an empty list, which FieldsText turns into an empty string.
            List<KeyValuePair<string, string>> f = new List<KeyValuePair<string, string>>();
            if (g == null) return f;
            // The order of fields within each case is fixed, and FieldDiff matches fields by
            // position. Types without a case here produce an empty list.
            switch (g.Type)
            {
                case GeneType.HalfLife:
                    f.Add(new KeyValuePair<string, string>("chem", Chem(g.Chem)));
                    f.Add(new KeyValuePair<string, string>("halfLife", g.HalfLife.ToString(IC)));
                    break;
                case GeneType.InitialConcentration:
                    f.Add(new KeyValuePair<string, string>("chem", Chem(g.Chem)));
                    f.Add(new KeyValuePair<string, string>("value", g.Value.ToString(IC)));
                    break;
                case GeneType.Reaction:
                    f.Add(new KeyValuePair<string, string>("in", Pairs(g.In)));
                    f.Add(new KeyValuePair<string, string>("out", Pairs(g.Out)));
                    f.Add(new KeyValuePair<string, string>("rate", g.Rate.ToString(IC)));
                    // Enzyme 0 means no enzyme and prints "-"; any other value prints its number
                    // and its Norvanor.ENZYMES name.
                    f.Add(new KeyValuePair<string, string>("enzyme", g.Enz == 0 ? "-" : g.Enz + " " + Name(Norvanor.ENZYMES, g.Enz)));
                    break;
                case GeneType.Emitter:
                    // A null locus prints "?" and a null mode defaults to "analog"; the Receptor
                    // case below follows the same rule.
                    f.Add(new KeyValuePair<string, string>("locus", g.Locus ?? "?"));
                    f.Add(new KeyValuePair<string, string>("chem", Chem(g.Chem)));
                    f.Add(new KeyValuePair<string, string>("mode", g.Mode ?? "analog"));
                    f.Add(new KeyValuePair<string, string>("gain", g.Gain.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("threshold", g.Threshold.ToString(IC)));
                    // Each set flag adds a word and a trailing space, and Trim removes the last
                    // space; with no flags set the value is "-".
                    string flags = ((g.FlagReset ? "reset " : "") + (g.FlagInvert ? "invert " : "") + (g.FlagClear ? "clear" : "")).Trim();
                    f.Add(new KeyValuePair<string, string>("flags", flags.Length == 0 ? "-" : flags));
                    break;
                case GeneType.Receptor:
                    f.Add(new KeyValuePair<string, string>("chem",      Chem(g.Chem)));
                    f.Add(new KeyValuePair<string, string>("locus",     g.Locus ?? "?"));
                    f.Add(new KeyValuePair<string, string>("mode",      g.Mode  ?? "analog"));
                    f.Add(new KeyValuePair<string, string>("reduces",   g.Reduces ? "yes" : "no"));
                    f.Add(new KeyValuePair<string, string>("threshold", g.Threshold.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("nominal",   g.Nominal.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("gain",      g.Gain.ToString(IC)));
                    break;
                case GeneType.BrainLobe:
                    f.Add(new KeyValuePair<string, string>("lobe", g.LobeId ?? "?"));
                    f.Add(new KeyValuePair<string, string>("size", g.W + " x " + g.H));
                    f.Add(new KeyValuePair<string, string>("wta", g.Wta ? "yes" : "no"));
                    f.Add(new KeyValuePair<string, string>("rule", Rule(g.SvRule)));
                    break;
                case GeneType.BrainTract:
                    f.Add(new KeyValuePair<string, string>("tract", (g.Src ?? "?") + " -> " + (g.Dst ?? "?")));
                    f.Add(new KeyValuePair<string, string>("kind", g.Kind.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("fanIn", g.FanIn.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("plastic", g.Plastic ? "yes" : "no"));
                    f.Add(new KeyValuePair<string, string>("rule", Rule(g.SvRule)));
                    break;
                case GeneType.Instinct:
                    f.Add(new KeyValuePair<string, string>("lobe", g.Lobe ?? "?"));
                    f.Add(new KeyValuePair<string, string>("cell", g.Cell.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("action", g.Action + " " + Name(Norvanor.ACTIONS, g.Action)));
                    f.Add(new KeyValuePair<string, string>("chem", Chem(g.Chem)));
                    f.Add(new KeyValuePair<string, string>("amount", g.Amount.ToString(IC)));
                    break;
                case GeneType.Organ:
                    f.Add(new KeyValuePair<string, string>("organ", g.Id.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("lifeForce", g.LifeForce.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("atpDamage", g.AtpDamage.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("clockRate", g.ClockRate.ToString(IC)));
                    break;
                case GeneType.Appearance:
                    f.Add(new KeyValuePair<string, string>("part", g.Part ?? "?"));
                    f.Add(new KeyValuePair<string, string>("hue", g.Hue.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("value", g.Value.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("pose", g.Pose.ToString(IC)));
                    break;
                case GeneType.Effector:
                    f.Add(new KeyValuePair<string, string>("action", Name(Norvanor.EFFECTOR_ACTIONS, g.Action)));
                    f.Add(new KeyValuePair<string, string>("tract", (g.Src ?? "?") + " -> " + (g.Dst ?? "?")));
                    // Shows both the TF number and the chemical number Norvanor.TfId gives for it,
                    // with that chemical's name.
                    f.Add(new KeyValuePair<string, string>("tf", "TF" + g.Tf + " = chem " + Chem(Norvanor.TfId(g.Tf))));
                    f.Add(new KeyValuePair<string, string>("threshold", g.Threshold.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("amount", g.Amount.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("budget", g.Budget.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("dial", Name(Norvanor.NEUROMOD_DIALS, g.Dial)));
                    f.Add(new KeyValuePair<string, string>("grad", g.Grad.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("rule", Rule(g.SvRule)));
                    break;
                case GeneType.Differentiator:
                    f.Add(new KeyValuePair<string, string>("chem", Chem(g.Chem)));
                    f.Add(new KeyValuePair<string, string>("out", Chem(g.OutChem)));
                    f.Add(new KeyValuePair<string, string>("gain", g.Gain.ToString(IC)));
                    break;
                case GeneType.Ratchet:
                    f.Add(new KeyValuePair<string, string>("chem", Chem(g.Chem)));
                    f.Add(new KeyValuePair<string, string>("out", Chem(g.OutChem)));
                    f.Add(new KeyValuePair<string, string>("dir", g.Dir.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("rate", g.Rate.ToString(IC)));
                    break;
                case GeneType.Diffusible:
                    f.Add(new KeyValuePair<string, string>("chem", Chem(g.Chem)));
                    f.Add(new KeyValuePair<string, string>("rate", g.Rate.ToString(IC)));
                    break;
                case GeneType.Stimulus:
                    f.Add(new KeyValuePair<string, string>("stimulus", g.Stim + " " + Name(Norvanor.STIMULI, g.Stim)));
                    f.Add(new KeyValuePair<string, string>("chem", Chem(g.Chem)));
                    f.Add(new KeyValuePair<string, string>("amount", g.Amount.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("reduces", g.Reduces ? "yes" : "no"));
                    f.Add(new KeyValuePair<string, string>("vary", g.Vary.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("verdict", g.Verdict.ToString(IC)));
                    break;
                case GeneType.Drive:
                    f.Add(new KeyValuePair<string, string>("drive", Chem(g.Chem)));
                    f.Add(new KeyValuePair<string, string>("gain", g.Gain.ToString(IC)));
                    break;
                case GeneType.Act:
                    f.Add(new KeyValuePair<string, string>("act", g.Action + " " + Name(Norvanor.ACTIONS, g.Action)));
                    f.Add(new KeyValuePair<string, string>("gain", g.Gain.ToString(IC)));
                    break;
                case GeneType.MindLobe:
                    f.Add(new KeyValuePair<string, string>("inst", g.Inst.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("kind", MindGenome.KindName(g.LKind)));
                    // Role 0 is input, 2 is output, and any other value is hidden.
                    f.Add(new KeyValuePair<string, string>("role", g.Role == 0 ? "input" : (g.Role == 2 ? "output" : "hidden")));
                    // Coordinates are stored as integers scaled by 127 and shown with two
                    // decimals, e.g. PosX 127 gives "1.00" and 64 gives "0.50".
                    f.Add(new KeyValuePair<string, string>("pos", (g.PosX / 127.0).ToString("0.00", IC) + ", " + (g.PosY / 127.0).ToString("0.00", IC) + ", " + (g.PosZ / 127.0).ToString("0.00", IC)));
                    // A positive Parent marks a lobe instance copied from another. BornGen is
                    // shown only for such copies, and a BornGen of 0 or less reads "unknown".
                    f.Add(new KeyValuePair<string, string>("parent", g.Parent > 0 ? "inst " + g.Parent : "none (founder)"));
                    f.Add(new KeyValuePair<string, string>("bornGen", g.Parent > 0 ? (g.BornGen > 0 ? "GEN " + g.BornGen : "unknown") : "-"));
                    f.Add(new KeyValuePair<string, string>("size", g.W + " x " + g.H));
                    f.Add(new KeyValuePair<string, string>("wta", g.Wta ? "yes" : "no"));
                    f.Add(new KeyValuePair<string, string>("rule", Rule(g.SvRule)));
                    break;
                case GeneType.MindTract:
                    f.Add(new KeyValuePair<string, string>("tract", "inst " + g.SrcInst + " -> inst " + g.DstInst));
                    f.Add(new KeyValuePair<string, string>("kind", g.Kind.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("fanIn", g.FanIn.ToString(IC)));
                    f.Add(new KeyValuePair<string, string>("plastic", g.Plastic ? "yes" : "no"));
                    // Init is stored in thousandths, e.g. 1500 gives "1.5" and 250 gives "0.25".
                    f.Add(new KeyValuePair<string, string>("init", (g.Init / 1000.0).ToString("0.###", IC)));
                    f.Add(new KeyValuePair<string, string>("rule", Rule(g.SvRule)));
                    break;
                case GeneType.Reflex:
                case GeneType.SleepInstinct:
                case GeneType.Detector:
                case GeneType.Voice:
                    // These types are not split into fields; MindBehave.Text renders the whole
                    // gene as a single "gene" entry.
                    f.Add(new KeyValuePair<string, string>("gene", MindBehave.Text(g)));
                    break;
                case GeneType.Chemical:
                    // a self-describing chemical: its number, class, half-life, cost, toxic target,
                    // secretion and taste
                    if (g.Vals != null && g.Vals.Length >= 8)
                    {
                        // Vals layout: 0 chemical number, 1 half-life, 2 energy, 3 toxic target, 4
                        // toxic amount, 5 class, 6 travel mode, 7 taste. With fewer than 8 values
                        // the gene falls back to OpenGenes.Text.
                        int[] hv = g.Vals;
                        f.Add(new KeyValuePair<string, string>("chemical",     hv[0] + " " + ChemNames.Name(hv[0])));
                        f.Add(new KeyValuePair<string, string>("class",        Name(OpenGenes.CLASS_NAMES, hv[5])));
                        // A half-life of 0 or less prints "none".
                        f.Add(new KeyValuePair<string, string>("halfLife",     hv[1] > 0 ? hv[1].ToString(IC) : "none"));
                        f.Add(new KeyValuePair<string, string>("energy",       hv[2].ToString(IC)));
                        // A target is shown only when its index is below 64 and the amount is
                        // positive, e.g. target 3 with amount 20 gives "name (20)".
                        f.Add(new KeyValuePair<string, string>("toxicTarget",  hv[3] < 64 && hv[4] > 0 ? ORG.Name(hv[3]) + " (" + hv[4] + ")" : "none"));
                        // 0 means carried in the blood; any other value means it stays local.
                        f.Add(new KeyValuePair<string, string>("travels",      hv[6] == 0 ? "in the blood" : "stays local"));
                        f.Add(new KeyValuePair<string, string>("taste",        Name(OpenGenes.TASTE_NAMES, hv[7])));
                    }
                    else f.Add(new KeyValuePair<string, string>("gene", OpenGenes.Text(g.Type, g.Vals)));
                    break;
                case GeneType.Variator:
                    // the rate multipliers and recombination options, in permille / ppm
                    if (g.Vals != null && g.Vals.Length >= 13)
                    {
                        int[] sv = g.Vals;
                        // Needs at least 13 values. The multiplier is OpenGenes.Mult applied to a
                        // base of 1,000,000, divided back down and shown with up to three
                        // decimals.
                        f.Add(new KeyValuePair<string, string>("rateMultiplier",    "x" + (OpenGenes.Mult(1000000L, sv[0]) / 1000000.0).ToString("0.###", IC)));
                        f.Add(new KeyValuePair<string, string>("operatorMix",      "point " + sv[1] + " / switch " + sv[2] + " / dup " + sv[3] + " / cut " + sv[4] + " / jump " + sv[5]));
                        // Indices 7 and 8 hold the minimum and maximum number of crossovers.
                        f.Add(new KeyValuePair<string, string>("crossovers",        sv[7] + " to " + sv[8]));
                        f.Add(new KeyValuePair<string, string>("unequalRate",       sv[9] + " per 10,000 gametes"));
                        f.Add(new KeyValuePair<string, string>("lobeCopyMultiplier", "x" + (OpenGenes.Mult(1000000L, sv[10]) / 1000000.0).ToString("0.###", IC)));
                        f.Add(new KeyValuePair<string, string>("stepSize",          sv[11] + " to " + sv[12] + " per mille"));
                    }
                    else f.Add(new KeyValuePair<string, string>("gene", OpenGenes.Text(g.Type, g.Vals)));
                    break;
                case GeneType.Switch:
                    if (g.Vals != null && g.Vals.Length >= 6)
                    {
                        int[] tv = g.Vals;
                        int src = tv[1];
                        f.Add(new KeyValuePair<string, string>("module",       tv[0].ToString(IC)));
                        // The input source sets the suffix. Source 0 adds nothing; 1 adds "sire"
                        // when tv[2] is 2 and "carrier" otherwise; 2 adds tv[2]; any other source
                        // adds a TF gate, e.g. tv[2] 5 and tv[3] 100 give "TF5 at 100".
                        f.Add(new KeyValuePair<string, string>("input",        Name(OpenGenes.INPUT_NAMES, src) + (src == 2 ? " " + tv[2] : (src == 1 ? " " + (tv[2] == 2 ? "sire" : "carrier") : (src == 0 ? "" : " TF" + tv[2] + " at " + tv[3])))));
                        // Only effect 2 carries a factor, stored in 256ths, e.g. tv[5] 384 gives
                        // "x1.5".
                        f.Add(new KeyValuePair<string, string>("effect",       Name(OpenGenes.EFFECT_NAMES, tv[4]) + (tv[4] == 2 ? " x" + (tv[5] / 256.0).ToString("0.##", IC) : "")));
                    }
                    else f.Add(new KeyValuePair<string, string>("gene", OpenGenes.Text(g.Type, g.Vals)));
                    break;
                case GeneType.Nociceptor:
                case GeneType.Nature:
                case GeneType.Colony:
                case GeneType.Routine:
                case GeneType.Material:
                    // Raw values are printed space-separated, and an empty array prints "-". Null
                    // Vals add no field at all.
                    if (g.Vals != null)
                    {
                        StringBuilder vs = new StringBuilder();
                        for (int k = 0; k < g.Vals.Length; k++)
                        {
                            if (k > 0) vs.Append(' ');
                            vs.Append(g.Vals[k].ToString(IC));
                        }
                        f.Add(new KeyValuePair<string, string>("values", vs.Length > 0 ? vs.ToString() : "-"));
                    }
                    break;
                case GeneType.Mhc:
                    // The 16-bit immune pattern is printed most significant bit first and then as
                    // a number, e.g. Value 5 gives "0000000000000101 (5)"; bits above 15 appear
                    // only in the number.
                    f.Add(new KeyValuePair<string, string>("locus", "immune pattern " + g.Id.ToString(IC)));
                    string bits = "";
                    for (int b = 15; b >= 0; b--) bits += ((g.Value >> b) & 1) != 0 ? "1" : "0";
                    f.Add(new KeyValuePair<string, string>("pattern", bits + " (" + g.Value.ToString(IC) + ")"));
                    break;
            }
            return f;
        }

        /// <summary>The fields as one line ('name value  name value ...').</summary>
        public static string FieldsText(Gene g)
        {
            // Fields are separated by three spaces, and each name is followed by one space and its
            // value.
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in Fields(g))
            {
                if (sb.Length > 0) sb.Append("   ");
                sb.Append(kv.Key).Append(' ').Append(kv.Value);
            }
            return sb.ToString();
        }

        /// <summary>The fields that differ between two genes: 'chem, value' for two productions.</summary>
        public static string FieldDiff(Gene a, Gene b)
        {
            // A missing gene on either side gives an empty difference.
            if (a == null || b == null) return "";
            // Genes of different types have no fields in common, so only the two type names are
            // reported.
            if (a.Type != b.Type) return "type " + TypeName(a.Type) + " vs " + TypeName(b.Type);
            List<KeyValuePair<string, string>> fa = Fields(a), fb = Fields(b);
            StringBuilder sb = new StringBuilder();
            // Compares fields position by position up to the shorter list; this is sound because
            // both genes share a type and so the same field order.
            for (int i = 0; i < fa.Count && i < fb.Count; i++)
                if (fa[i].Value != fb[i].Value)
                {
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(fa[i].Key);
                }
            // Headers are compared as rendered text, so only differences that HeaderText shows
            // count, e.g. a result of "chem, header".
            string ha = HeaderText(a.Header), hb = HeaderText(b.Header);
            if (ha != hb)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append("header");
            }
            return sb.ToString();
        }

        public static string HeaderText(GeneHeader h)
        {
            if (h == null) return "-";
            // Null stages, no stages, or a single "*" all mean any stage and print "*".
            bool anyStage = h.Stages == null || h.Stages.Length == 0 || (h.Stages.Length == 1 && h.Stages[0] == "*");
            StringBuilder sb = new StringBuilder();
            // A null sex prints "*".
            sb.Append("stages ").Append(anyStage ? "*" : string.Join("+", h.Stages)).Append(", sex ").Append(h.Sex ?? "*").Append(", organ ").Append(h.Organ);
            if (h.HasCis)
            {
                // A cis gate prints the TF, the chemical it maps to, and a comparison: Op 0 is
                // ">=" and any other Op is "<=", e.g. "cis TF3 (name) >= 50".
                sb.Append(", cis TF").Append(h.Cis.Tf).Append(" (").Append(ChemName(Norvanor.TfId(h.Cis.Tf))).Append(") ")
                    .Append(h.Cis.Op == 0 ? ">= " : "<= ").Append(h.Cis.Level);
            }
            else sb.Append(", no cis gate");
            if (h.Scope != null) sb.Append(", scope ").Append(h.Scope);
            // Module 0 or below is left out of the text.
            if (h.Module > 0) sb.Append(", module ").Append(h.Module);
            return sb.ToString();
        }

        /// <summary>
        /// Lists the mutation kinds the header leaves open; if none are open the text reads "none
        /// (closed)".
        /// </summary>
        public static string MutFlags(GeneHeader h)
        {
            if (h == null) return "-";
            string s = (h.MutPoint ? "point " : "") + (h.MutDup ? "dup " : "") + (h.MutCut ? "cut" : "");
            return s.Trim().Length == 0 ? "none (closed)" : s.Trim();
        }

        // ----- alleles ---------------------------------------------------------------------

        /// <summary>
        /// Whether two alleles carry the same state: the same silence, the same Dominance and the
        /// same gene bytes.
        /// </summary>
        public static bool SameState(Allele a, Allele b)
        {
            // Two missing alleles match each other, but a missing allele never matches a present
            // one.
            if (a == null || b == null) return a == b;
            if (a.Silent != b.Silent || a.Dominance != b.Dominance) return false;
            // Genes are compared by their codec bytes, so whatever the codec writes decides
            // whether two genes count as equal.
            return Same(GeneBytes(a.Gene), GeneBytes(b.Gene));
        }

        /// <summary>The state as bytes (the gene, its Dominance and silence), or null for no allele.</summary>
        public static byte[] StateBytes(Allele a)
        {
            // Layout is the gene bytes, then one Dominance byte, then the silent flag; a missing
            // allele returns null.
            if (a == null) return null;
            ByteSink s = new ByteSink(64);
            DiploidCodec.WriteGene(s, a.Gene);
            // Only the low 8 bits of Dominance are kept, e.g. 300 is written as 44.
            s.U8(a.Dominance & 255);
            s.Bool(a.Silent);
            return s.ToArray();
        }

        /// <summary>One gene's own bytes, in the codec's gene format.</summary>
        public static byte[] GeneBytes(Gene g)
        {
            // The 64-byte size is only the sink's starting capacity.
            ByteSink s = new ByteSink(64);
            DiploidCodec.WriteGene(s, g);
            return s.ToArray();
        }

        public static bool Same(byte[] a, byte[] b)
        {
            // Two null arrays are equal; a single null array is not equal to anything else.
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>The header block every allele inspector shows: type, locus, block, Degree and its terms.</summary>
        public static string AlleleHeader(Allele a, string indent)
        {
            // A missing allele still produces one line, so inspector blocks keep their shape.
            if (a == null) return indent + "(no allele at this locus on this homolog)\n";
            StringBuilder sb = new StringBuilder();
            sb.Append(indent).Append(TypeName(a.Gene != null ? a.Gene.Type : GeneType.HalfLife)).Append("   ")
                .Append(LocusText(a.Locus, a.Slot)).Append("   block ").Append(BlockOf(a.Slot)).Append('\n');
            // Second header line: Degree, Dominance, silence, the generation and operation of
            // origin, and the gene header's mutation flags.
            sb.Append(indent).Append("Degree ").Append(a.Degree).Append("   Dominance ").Append(a.Dominance)
                .Append("   silent ").Append(a.Silent ? "YES" : "no")
                .Append("   origin GEN ").Append(a.OriginGen).Append(' ').Append(OpName(a.OriginOp))
                .Append("   mut flags ").Append(MutFlags(a.Gene != null ? a.Gene.Header : null)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// The full inspector text for the picked position: the picked allele, its partner on the
        /// other homolog, the Dominance gap, the expression and the reason for it, and the
        /// expressed fields.
        /// </summary>
        public static string AlleleDetail(GenMap m, GenCell c, int side)
        {
            // With nothing picked, the inspector shows a prompt instead of details.
            if (m == null || c == null) return "pick an allele on the chromosome tracks";
            StringBuilder sb = new StringBuilder();
            // Side 0 is maternal and 1 paternal, so 1 − side selects the partner on the other
            // homolog.
            Allele mine = c.Of(side), other = c.Of(1 - side);
            List<GenCell> row = m.Pairs[c.Pair];
            // Positions are stored 0-based and shown 1-based, out of the row's length.
            sb.Append(side == 0 ? "MATERNAL" : "PATERNAL").Append(" COPY   ").Append(Chrom(c.Pair)).Append(" (").Append(ChromName(c.Pair))
                .Append("), position ").Append(c.Pos + 1).Append(" of ").Append(row.Count)
                .Append("   ").Append(ZygText(c.Zyg).ToUpperInvariant()).Append(c.Kernel ? "   KERNEL" : "").Append(c.Copy ? "   A COPY" : "").Append('\n');
            sb.Append(AlleleHeader(mine, "  "));
            if (mine != null)
            {
                sb.Append("  expression: ").Append(ExpText(c.ExpOf(side))).Append('\n');
                // The header line appears only for the picked allele; the partner block shows
                // expression and fields only.
                sb.Append("  header: ").Append(HeaderText(mine.Gene != null ? mine.Gene.Header : null)).Append('\n');
                sb.Append("  fields: ").Append(FieldsText(mine.Gene)).Append('\n');
            }
            sb.Append("PARTNER (").Append(side == 0 ? "paternal" : "maternal").Append(" copy)\n");
            sb.Append(AlleleHeader(other, "  "));
            if (other != null)
            {
                sb.Append("  expression: ").Append(ExpText(c.ExpOf(1 - side))).Append('\n');
                sb.Append("  fields: ").Append(FieldsText(other.Gene)).Append('\n');
                if (mine != null)
                {
                    // When the rendered fields and header show no difference, the text names
                    // Dominance if that differs and otherwise silence.
                    string d = FieldDiff(mine.Gene, other.Gene);
                    sb.Append("  ").Append(SameState(mine, other) ? "the same state as the picked copy (homozygous)"
                        : "differs from the picked copy: " + (d.Length > 0 ? d : (mine.Dominance != other.Dominance ? "Dominance" : "silence"))).Append('\n');
                }
            }
            // The explanation always gets maternal then paternal, whichever side was picked.
            sb.Append("WHY IT EXPRESSES SO\n  ").Append(GeneExpression.Explain(c.M, c.P));
            // The gap note needs both alleles present and unsilenced. For example Dominance 100 vs
            // 60 prints "gap 40 >= 32".
            if (c.M != null && c.P != null && !c.M.Silent && !c.P.Silent)
                sb.Append("   [Dominance ").Append(c.M.Dominance).Append(" vs ").Append(c.P.Dominance).Append(": gap ")
                    .Append(Math.Abs(c.M.Dominance - c.P.Dominance)).Append(Math.Abs(c.M.Dominance - c.P.Dominance) >= 32 ? " >= " : " < ")
                    .Append(32).Append(']');
            sb.Append('\n');
            // A null result is reported as a dosage pair when the maternal code is 6, and
            // otherwise as not expressed.
            Gene exp = ExpressedGene(c);
            if (exp != null) sb.Append("  expressed as: ").Append(FieldsText(exp)).Append('\n');
            else if (c.EM == 6) sb.Append("  expressed as TWO genes (maternal first): the dosage of both shapes\n");
            else sb.Append("  not expressed\n");
            return sb.ToString();
        }

        /// <summary>What the cell's pair does HERE: the one gene of a merged/solo pair, null for a
        /// dosage pair or when neither homolog expresses.</summary>
        public static Gene ExpressedGene(GenCell c)
        {
            // Codes 3 (alone) and 4 (dominant) return that homolog's gene as it is, and the
            // maternal side is checked first.
            if (c.EM == 3 || c.EM == 4) return c.M.Gene;
            if (c.EP == 3 || c.EP == 4) return c.P.Gene;
            // In a merged pair the allele with the higher Dominance is passed to Merge first, and
            // a tie puts the maternal first. For example M 10 vs P 40 gives Merge(P.Gene, M.Gene).
            if (c.EM == 5) return c.M.Dominance < c.P.Dominance ? GeneExpression.Merge(c.P.Gene, c.M.Gene) : GeneExpression.Merge(c.M.Gene, c.P.Gene);
            return null;
        }

        /// <summary>The detail picker's line for one track position.</summary>
        public static string CellLine(GenCell c)
        {
            if (c == null) return "";
            // Fields come from the maternal allele when present, otherwise from the paternal one.
            Allele a = c.M != null ? c.M : c.P;
            return Chrom(c.Pair) + " #" + (c.Pos + 1) + "  " + TypeName(c.Type) + "  slot " + c.Slot + (c.Kernel ? " KERNEL" : "") + (c.Copy ? " COPY" : "") + "   "
                + (a != null ? FieldsText(a.Gene) : "")
                + "   M: " + (c.M != null ? "dom " + c.M.Dominance + " " + ExpText(c.EM) : "-") + "  /  P: " + (c.P != null ? "dom " + c.P.Dominance + " " + ExpText(c.EP) : "-")
                + "   " + ZygText(c.Zyg);
        }

        // ----- the selection summary -------------------------------------------------------

        /// <summary>
        /// What the selection bar says, in one block: the animal, the genome's counts, the
        /// heterozygosity with its three classes, kernel coverage, THE LINK block, copies and
        /// mutations, the compile check, F, and the birth record.
        /// </summary>
        public static string Summary(GenLife life, GenMap m, GenViability v, GenPopulation pop, Func<string, string> nameOf)
        {
            // Without a map there is no genome, and the summary stops at "no genome".
            DiploidGenome g = m != null ? m.G : null;
            StringBuilder sb = new StringBuilder();
            if (g == null) return "no genome";
            // Without a naming function, ids are shown shortened.
            nameOf = nameOf ?? new Func<string, string>(Short);
            sb.Append(nameOf(g.Id)).Append("   id ").Append(Short(g.Id)).Append("...   GEN ").Append(g.Generation)
                .Append("   ").Append(g.IsXY ? "XY (a sire)" : "XX (a carrier)");
            // A negative tick is left out of the life line.
            if (life != null) sb.Append("   ").Append(life.KindText).Append(life.Tick >= 0 ? " at tick " + N(life.Tick) : "").Append("   ").Append(life.StateText);
            sb.Append('\n');
            // A negative Expressed count prints "?". The save-block size comes from encoding the
            // whole genome on every call.
            sb.Append("GENOME   ").Append(N(m.Alleles)).Append(" alleles (").Append(m.MaternalN).Append(" maternal / ").Append(m.PaternalN)
                .Append(" paternal) on ").Append(20).Append(" pairs, ").Append(m.Loci).Append(" loci; expresses ").Append(m.Expressed >= 0 ? N(m.Expressed) : "?")
                .Append(" genes; save block ").Append(N(DiploidCodec.Encode(g).Length)).Append(" bytes; ").Append(OrganelleText(g)).Append('\n');
            sb.Append("  heterozygosity ").Append(F(m.Heterozygosity, 3)).Append(" (").Append(m.Het).Append(" of ").Append(m.Paired)
                .Append(" paired loci differ)   homozygous ").Append(m.Hom).Append("   one copy ").Append(m.One)
                .Append("   silent alleles ").Append(m.Silent).Append("   masked ").Append(m.Masked).Append('\n');
            // The mean is KernelDegSum divided by KernelAlleles, e.g. 450 over 30 gives "15.0".
            // With no kernel alleles the text is "-", which also avoids dividing by zero.
            sb.Append("  kernel: ").Append(m.KernelLoci).Append(" loci, ").Append(m.KernelAlleles).Append(" alleles, Degree ")
                .Append(m.KernelAlleles > 0 ? m.KernelDegMin + ".." + m.KernelDegMax + " (mean " + F((double)m.KernelDegSum / m.KernelAlleles, 1) + ")" : "-");
            string miss = null;
            Genome ge = null;
            // If Express throws, ge stays null, the failure is reported by exception type, and the
            // link details below are skipped.
            try
            {
                ge = GeneExpression.Express(g);
                miss = Viability.MissingKernel(ge);
            }
            catch (Exception e) { miss = "cannot express: " + e.GetType().Name; }
            sb.Append(miss == null ? " -- every kernel function expressed\n" : " -- MISSING: " + miss + "\n");
            // THE LINK block
            sb.Append("  THE LINK block (slots ").Append(261).Append("-")
                .Append(287).Append("): ").Append(m.LinkLoci).Append(" loci");
            if (ge != null)
            {
                try
                {
                    // A failure here is ignored, so the compile-organ and litter parts of the line
                    // are still written.
                    Repertoire rep = Repertoire.Of(ge);
                    StringBuilder acts = new StringBuilder();
                    for (int i = 0; i < rep.Acts.Length; i++) { if (i > 0) acts.Append(' '); acts.Append(Name(Norvanor.ACTIONS, rep.Acts[i])); }
                    sb.Append("; acts (").Append(rep.A).Append("): ").Append(acts).Append("; drives ").Append(rep.D);
                }
                catch (Exception) { }
                bool hasCompile = false;
                // The compile organ is an Organ gene with Id 2; for an XY genome its absence is
                // reported as expected.
                foreach (Gene x in ge.Genes) if (x.Type == GeneType.Organ && x.Id == 2) hasCompile = true;
                sb.Append(hasCompile ? "; the compile organ expressed (XX)" : (g.IsXY ? "; no compile organ (XY: X-linked, a carrier's)" : "; NO compile organ"));
                sb.Append("; litter ").Append(GenomeTemplate.LitterOf(ge));
            }
            sb.Append('\n');
            sb.Append("  copies made by DUP / unequal crossover: ").Append(m.CopyLoci)
                .Append(" loci   alleles changed since GEN 0: ").Append(m.Mutated).Append('\n');
            if (v != null)
                sb.Append("  compile check: ").Append(v.Ok ? "OK -- it compiles and survives its first execution (" + 10 + " bioticks, " + F(v.Ms, 1) + " ms)"
                    : "A FAILED COMPILE -- " + v.Reason).Append('\n');
            // Inbreeding is shown only for a life with a row of 0 or more and a known carrier.
            if (pop != null && life != null && life.Row >= 0 && life.Carrier != null)
                sb.Append("  F (inbreeding: the kinship of its parents) ").Append(F(pop.InbreedingOf(life.Id), 4)).Append('\n');
            // A genome with no birth record is described as GEN 0.
            if (g.Birth != null) sb.Append(BirthText(g.Birth, g, nameOf));
            else sb.Append("BIRTH RECORD   none -- GEN 0, recovered from a scanned seed\n");
            return sb.ToString();
        }

        /// <summary>The birth record block: both parents, the nonce as tick x 16 + young, the rules, the gametes and the mutations.</summary>
        public static string BirthText(BirthRecord rec, DiploidGenome child, Func<string, string> nameOf)
        {
            nameOf = nameOf ?? new Func<string, string>(Short);
            StringBuilder sb = new StringBuilder();
            // A record without its own config is shown with the default rules.
            MutationConfig cfg = rec.Config ?? MutationConfig.Default;
            // The nonce is tick × 16 + young, e.g. 1234 gives tick 77 and young 2.
            sb.Append("BIRTH RECORD   child of ").Append(nameOf(rec.CarrierId)).Append(" (XX) + ").Append(nameOf(rec.SireId))
                .Append(" (XY), GEN ").Append(rec.Generation).Append(", nonce ").Append(N((long)rec.Nonce)).Append(" (= tick ").Append(N((long)(rec.Nonce / 16ul)))
                .Append(" x ").Append(16ul).Append(" + young ").Append(rec.Nonce % 16ul).Append("), breed v").Append(rec.Version).Append('\n');
            // the rules the child was born under; each gamete's own rules follow below
            sb.Append("  rules: lambda ").Append(F(cfg.LambdaPpm / 1000000.0, 2)).Append(" a child, POINT ").Append(cfg.PointPer10k / 100).Append(" SWITCH ").Append(cfg.SwitchPer10k / 100)
                .Append(" DUP ").Append(cfg.DupPer10k / 100).Append(" CUT ").Append(cfg.CutPer10k / 100).Append(" JUMP ").Append(cfg.JumpPer10k / 100)
                .Append(" %, unequal ").Append(cfg.UnequalPer10kGametes).Append(" per 10,000 gametes, crossovers ")
                .Append(cfg.CrossoversMin).Append("..").Append(cfg.CrossoversMax).Append('\n');
            for (int side = 0; side < 2; side++)
            {
                GameteRecord rg = rec.Gametes[side];
                // Per-gamete rules are optional, and for each side the line is printed only when
                // present.
                MutationConfig gc = rec.GameteConfigs != null ? rec.GameteConfigs[side] : null;
                if (gc != null)
                    sb.Append(side == 0 ? "  carrier gamete's own rules" : "  sire gamete's own rules").Append(": lambda ").Append(F(gc.LambdaPpm / 1000000.0, 2))
                        .Append(", POINT ").Append(gc.PointPer10k / 100).Append(" SWITCH ").Append(gc.SwitchPer10k / 100).Append(" DUP ").Append(gc.DupPer10k / 100)
                        .Append(" CUT ").Append(gc.CutPer10k / 100).Append(" JUMP ").Append(gc.JumpPer10k / 100).Append(" %, unequal ").Append(gc.UnequalPer10kGametes)
                        .Append(", crossovers ").Append(gc.CrossoversMin).Append("..").Append(gc.CrossoversMax)
                        .Append(", steps ").Append(gc.StepMinPermille).Append("..").Append(gc.StepMaxPermille)
                        .Append(", lobe copies ").Append(gc.LobeCopyPpm).Append(" ppm, fidelity cost ").Append(gc.FidelityPermille).Append(" per mille\n");
                sb.Append(side == 0 ? "  carrier gamete (the maternal copy):" : "  sire gamete (the paternal copy):  ");
                // One entry for each of the 20 pairs; after the seventh the line wraps and indents
                // to line up under the label.
                for (int i = 0; i < 20; i++)
                {
                    if (i == 7) sb.Append("\n                                    ");
                    // A pair with null crossover points is treated as having none.
                    int[] pts = rg.Points[i] != null ? rg.Points[i] : new int[0];
                    // Start 0 means the chromosome begins on the parent's maternal homolog (M) and
                    // any other value on the paternal one (P); pair 19 is labelled X/Y.
                    sb.Append("  ").Append(i == 19 ? "X/Y" : (i + 1).ToString(IC)).Append(':').Append(rg.Start[i] == 0 ? 'M' : 'P');
                    if (pts.Length > 0)
                    {
                        sb.Append('|');
                        for (int k = 0; k < pts.Length; k++) { if (k > 0) sb.Append(','); sb.Append(pts[k]); }
                    }
                }
                sb.Append('\n');
                UnequalRecord ur = rg.Unequal;
                // A DUP prints the source locus in short hex and the new copy in 16-digit hex; a
                // LOSS prints only the lost locus.
                if (ur != null)
                    sb.Append("    unequal crossover on ").Append(Chrom(ur.Pair)).Append(" at boundary ").Append(ur.Point).Append(": ")
                        .Append(ur.Dup ? "DUP of locus " + ur.Locus.ToString("x", IC) + " -> copy " + ur.NewLocus.ToString("x16", IC)
                            : "LOSS of locus " + ur.Locus.ToString("x", IC)).Append('\n');
            }
            sb.Append("  (M / P = the homolog of the parent the chromosome starts on; | = crossover boundaries, aligned positions)\n");
            sb.Append("  mutations (").Append(rec.Mutations.Count).Append(")").Append(rec.Mutations.Count == 0 ? ": none\n" : ":\n");
            // Each mutation line goes through Ascii so odd characters cannot break the block's
            // layout.
            foreach (MutationRecord mr in rec.Mutations)
                sb.Append("    ").Append(Ascii(mr.ToString())).Append('\n');
            return sb.ToString();
        }

        /// <summary>Replaces every character outside printable ASCII (newlines kept) with '?'.</summary>
        public static string Ascii(string s)
        {
            // A null input gives an empty string. Any character above '~' and any control
            // character other than newline becomes '?', e.g. a tab.
            char[] c = (s != null ? s : "").ToCharArray();
            for (int i = 0; i < c.Length; i++) if (c[i] > '~' || (c[i] < ' ' && c[i] != '\n')) c[i] = '?';
            return new string(c);
        }
    }
}

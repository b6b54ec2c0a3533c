/*
 * Holds the genome model's mutation parameters as integer rates (parts per million, per 10,000 and
 * per mille) and describes single mutation attempts. Check tests the parameters rule by rule and
 * returns the message of the first rule broken, or null when all pass. Write and Read move every
 * parameter as a 32-bit integer in one fixed order, so a field added or moved in one must be added
 * or moved the same way in the other. MutationRecord renders an attempt as a readable line and
 * stores it with a flag that picks text or numbers for the before and after values.
 */
using System;

namespace Buddies.Evolution.Organism
{
    // Parameters of the genome model. Check names the first field out of
    // range, or returns null.
    public sealed class MutationConfig
    {
        /// <summary>
        /// In parts per million, so 500,000 is a mean of 0.50 crossovers.
        /// </summary>
        public int LambdaPpm = 500_000;                 // Poisson mean crossovers 0.50
        /// <summary>
        /// These five defaults sum to exactly 10,000 (8500 + 1000 + 200 + 200 + 100) with
        /// RoutinePer10k at 0, which is what Check demands; raising any share, RoutinePer10k
        /// included, means lowering another by the same amount.
        /// </summary>
        public int PointPer10k = 8500, SwitchPer10k = 1000, DupPer10k = 200,
                   CutPer10k = 200, JumpPer10k = 100;   // 85/10/2/2/1
        public int UnequalPer10kGametes = 100;          // 1% unequal recombination
        public int CrossoversMin = 1, CrossoversMax = 2;
        public int StepMinPermille = 50, StepMaxPermille = 150;
        public int DupDegree = 128;
        public int LobeCopyPpm = 833;
        // Share of mutations that reinitialise a whole gene.
        public int RoutinePer10k;
        public int FidelityPermille = 0;

        /// <summary>
        /// Builds a new instance on every read and passes it through Ablation.Shape.
        /// </summary>
        public static MutationConfig Default => Ablation.Shape(new MutationConfig());

        /// <summary>
        /// A shallow copy, which is enough here because every field is a value type.
        /// </summary>
        public MutationConfig Clone() => (MutationConfig)MemberwiseClone();

        public string Check()
        {
            if (LambdaPpm < 0 || LambdaPpm > 20_000_000) return "LambdaPpm out of 0..20,000,000";
            if (PointPer10k < 0 || SwitchPer10k < 0 || DupPer10k < 0 ||
                CutPer10k < 0 || JumpPer10k < 0 || RoutinePer10k < 0)
                return "a negative operator share";
            // RoutinePer10k takes part in the sum, so a routine share above zero fails Check
            // unless the other shares shrink to make room.
            if (PointPer10k + SwitchPer10k + DupPer10k + CutPer10k + JumpPer10k + RoutinePer10k != 10000)
                return "the operator mix must sum to 10,000";
            if (UnequalPer10kGametes < 0 || UnequalPer10kGametes > 10000)
                return "UnequalPer10kGametes out of 0..10,000";
            if (CrossoversMin < 0 || CrossoversMax < CrossoversMin || CrossoversMax > 64)
                return "crossovers out of 0 <= min <= max <= 64";
            if (StepMinPermille < 1 || StepMaxPermille < StepMinPermille || StepMaxPermille > 1000)
                return "step per mille out of 1 <= min <= max <= 1000";
            if (DupDegree < 0 || DupDegree > 255) return "DupDegree out of 0..255";
            if (LobeCopyPpm < 0 || LobeCopyPpm > 1_000_000) return "LobeCopyPpm out of 0..1,000,000";
            if (FidelityPermille < 0 || FidelityPermille > 10_000) return "FidelityPermille out of 0..10,000";
            return null;
        }

        // Every field, in a fixed order that Read mirrors.
        internal void Write(ByteSink w)
        {
            w.I32(LambdaPpm);
            w.I32(PointPer10k); w.I32(SwitchPer10k); w.I32(DupPer10k);
            w.I32(CutPer10k); w.I32(JumpPer10k);
            w.I32(UnequalPer10kGametes);
            w.I32(CrossoversMin); w.I32(CrossoversMax);
            w.I32(StepMinPermille); w.I32(StepMaxPermille);
            w.I32(DupDegree);
            w.I32(LobeCopyPpm);
            w.I32(FidelityPermille);
            // RoutinePer10k is stored last, after FidelityPermille, not in declaration order; Read
            // takes it last as well.
            w.I32(RoutinePer10k);
        }

        /// <summary>
        /// Fields come back exactly as stored and are not passed through Check.
        /// </summary>
        internal static MutationConfig Read(ByteSource r) => new MutationConfig
        {
            LambdaPpm = r.I32(),
            PointPer10k = r.I32(), SwitchPer10k = r.I32(), DupPer10k = r.I32(),
            CutPer10k = r.I32(), JumpPer10k = r.I32(),
            UnequalPer10kGametes = r.I32(),
            CrossoversMin = r.I32(), CrossoversMax = r.I32(),
            StepMinPermille = r.I32(), StepMaxPermille = r.I32(),
            DupDegree = r.I32(),
            LobeCopyPpm = r.I32(),
            FidelityPermille = r.I32(),
            RoutinePer10k = r.I32()
        };
    }

    // One mutation attempt. Sub: cisTF 1, cisOp 2, level 3, stages 4,
    // dominance 5, silent 6; Before and After are the field value around
    // the step.
    public sealed class MutationRecord
    {
        public const int SUB_CIS_TF = 1, SUB_CIS_OP = 2, SUB_CIS_LEVEL = 3,
                         SUB_STAGES = 4, SUB_DOMINANCE = 5, SUB_SILENT = 6;
        public GeneOp Op;
        public int Sub;
        public int Side, Pair;          // origin gamete (0 carrier, 1 sire)
        public ulong Locus;             // the mutated allele's locus
        public ulong NewLocus;          // Dup only: the copy's locus
        public GeneType Type;
        public string Field = "";          // value field of the point/cisTF step
        public long Before, After;         // value around a step
        public string BeforeText, AfterText; // text around a step
        // The text when either text is set, else the number.
        public string ValueText(bool after) => BeforeText != null || AfterText != null
            ? (after ? AfterText : BeforeText) ?? ""
            : JsNum.IntStr(after ? After : Before);
        /// <summary>
        /// Side 0 prints as carrier and any other value as sire; Pair 19 prints as X/Y and every
        /// other pair prints one-based, so Pair 0 shows as chr 1.
        /// </summary>
        public override string ToString() =>
            Op.ToString().ToUpperInvariant() + " " + Norvanor.GENE_TYPES[(int)Type] + "." + Field +
            " locus " + Locus.ToString("x") +
            (Op == GeneOp.Dup ? " -> copy " + NewLocus.ToString("x") : "") +
            " (" + (Side == 0 ? "carrier" : "sire") + " gamete, chr " +
            (Pair == 19 ? "X/Y" : JsNum.IntStr(Pair + 1)) + "): " +
            ValueText(false) + " -> " + ValueText(true);

        internal void Write(ByteSink w)
        {
            // Op, Sub, Side, Pair and Type each go out as a single byte, in the order Read takes
            // them back.
            w.U8((byte)Op); w.U8(Sub); w.U8(Side); w.U8(Pair);
            w.U8((int)Type);
            w.U64(Locus); w.U64(NewLocus);
            w.Str(Field);
            // When either text is set, both texts are written and the numbers are left out;
            // otherwise only the two numbers go out.
            bool textual = BeforeText != null || AfterText != null;
            w.Bool(textual);
            if (textual) { w.Str(BeforeText); w.Str(AfterText); }
            else { w.I64(Before); w.I64(After); }
        }

        internal static MutationRecord Read(ByteSource r)
        {
            var rec = new MutationRecord
            {
                Op = (GeneOp)r.U8(), Sub = r.U8(), Side = r.U8(), Pair = r.U8(),
                Type = (GeneType)r.U8(),
                Locus = r.U64(), NewLocus = r.U64(),
                Field = r.Str()
            };
            // The flag restores exactly one pair of values, and the other pair keeps its defaults
            // (null texts, or zero numbers).
            if (r.Bool()) { rec.BeforeText = r.Str(); rec.AfterText = r.Str(); }
            else { rec.Before = r.I64(); rec.After = r.I64(); }
            return rec;
        }
    }
}

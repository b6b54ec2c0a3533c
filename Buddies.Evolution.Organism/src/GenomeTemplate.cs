/*
 * Lays out the society genome's gene slots and builds or reshapes the genes placed in them. The
 * MAP and BLOCKS tables give each template slot 0..260 a chromosome and a block name. SelfCheck
 * and CheckBuild test that the tables and the builder's gene list still agree, and
 * SlotOfBuilderPos turns builder positions into slots. AppendBlocks writes the link genes
 * (261..287) and the body genes (288 on) through a FounderBlock; the body chains BodyBlock,
 * BodyBlockA2, BodyBlockB and BodyBlockC. MakeBody, FormEnergy and FormSlowBurn then edit alleles
 * in place. MakeBody and FormSlowBurn both set enzyme-1 ATP counts, so on pre-body slots the later
 * call wins.
 */
namespace Buddies.Evolution.Organism;

using Sys = System;
using C = System.Collections.Generic;
using System.Linq;
using Buddies.Evolution;
using static Buddies.Evolution.Organism.Norvanor;
using static Buddies.Evolution.Organism.BodyChem; // BodyTune constants

/// <summary>
/// The "society" genome layout.
/// </summary>
public static class GenomeTemplate
{
    /// <summary>
    /// Holds the same array object as Edition3.NAMES; no copy is made, so an element written
    /// through either name shows through the other.
    /// </summary>
    public static readonly string[] CHROMOSOME_NAMES = Edition3.NAMES;
    /// <summary>
    /// Thirteen build names indexed by build chromosome number: entries 0..11 are the
    /// BUILD_AUTOSOMES autosomes and entry 12 (BUILD_SEX) is the sex pair, which makes the
    /// BUILD_PAIRS total of 13.
    /// </summary>
    public static readonly string[] BUILD_CHROMOSOME_NAMES =
    {
        "1 metabolism core", "2 nutrients + digestion", "3 endocrine + dials + drives", "4 rhythm + development",
        "5 brain: lobes", "6 brain: tracts", "7 learning + instincts", "8 immunity + repair", "9 the felt world",
        "10 body plan", "11 pigment + pattern", "12 longevity + reproduction", "X / Y"
    };
    /// <summary>
    /// Template slots 0x33..0x37 (51..55) are kept for variable instincts; a build fills only the
    /// first nInst of them, and SlotOfBuilderPos steps over the rest.
    /// </summary>
    public const int SLOT_VAR_INSTINCT = 0x33;
    public const int VAR_INSTINCT_SLOTS = 5;

    /// <summary>
    /// A builder list holds GENOME22_FIXED fixed genes plus nInst instincts before the society
    /// genes, so CheckBuild recovers nInst as societyStart - 245; with all five instincts the
    /// society genes start at 250, which equals SLOTS_GENOME22.
    /// </summary>
    public const int GENOME22_FIXED    = 245;
    public const int SLOTS_GENOME22    = 250;
    /// <summary>
    /// The society block fills slots 250..260 (11 genes) and ends right where the link block starts
    /// at SLOT_LINK = 261; SLOT_LINK is also the length of the chromosome table, so every slot from
    /// 261 on falls outside it.
    /// </summary>
    public const int SLOT_SOCIETY      = 250;
    public const int SOCIETY_GENES     = 11;
    public const int SLOT_LINK         = 261;
    public const int CHROM_X           = 12;
    public const int CHROM_Y           = 13;
    public const int BUILD_PAIRS       = 13;
    public const int BUILD_AUTOSOMES   = 12;
    public const int BUILD_SEX         = 12;
    /// <summary>
    /// Link genes run 261..287 and body genes start at 288, so MakeBody treats any slot below
    /// SLOT_BODY as a pre-body gene.
    /// </summary>
    public const int LINK_LAST         = 287;
    public const int SLOT_BODY         = 288;
    public const int BODY_LAST         = 437;

    // the energy form tunings
    public const int FORM_ATP_SET        = 0;
    /// <summary>
    /// Multipliers and set values used by FormEnergy and FormSlowBurn; where they are applied,
    /// half-life products are capped at 65535 and gain or amount products at 255, while
    /// output-count products are not capped.
    /// </summary>
    public const int FORM_ATP_HL_X       = 10;
    public const int FORM_THIRST_X       = 3;
    public const int FORM_WATER_HL_X     = 10;
    /// <summary>
    /// Used twice: as the base ATP damage of body organs in BodyBlock, and as the ATP output count
    /// that FormSlowBurn gives enzyme-1 reactions.
    /// </summary>
    public const int FORM_RESP_ATP       = 20;
    public const int FORM_GLUCOSE_HL_X   = 10;
    public const int FORM_SYNTH_X        = 4;
    public const int FORM_RELIEF_X       = 7;
    public const int FORM_FAT_GLUCOSE    = 8;
    public const int FORM_PROTEIN_X      = 6;
    /// <summary>
    /// FormSlowBurn divides the rate of each water-touching reaction by this number, rounds half to
    /// even, and never goes below 1.
    /// </summary>
    public const int FORM_WATER_ROWS_DIV = 8;
    public const int FORM_AMINO_FLAG     = 2;

    /// <summary>chromosome of a template slot, or -1 outside the map</summary>
    public static int ChromosomeOf(int slot)
    {
        // The table covers only template slots, so link and body slots also return -1; slot 100
        // falls in the MAP row 97..128 and returns 3, and slot 300 returns -1.
        if (slot < 0 || slot >= _chrom.Length) return -1;
        return _chrom[slot];
    }
    /// <summary>
    /// Expands the MAP rows into one chromosome number per template slot. Slots that no row names
    /// keep -1, and where rows overlap the later row overwrites the earlier one.
    /// </summary>
    static sbyte[] BuildChromTable()
    {
        var t = new sbyte[SLOT_LINK];
        for (int i = 0; i < t.Length; i++) t[i] = -1;
        foreach (var r in MAP) for (int s = r[0]; s <= r[1]; s++) t[s] = (sbyte)r[2];
        return t;
    }
    /// <summary>
    /// Each row gives an inclusive slot range and its zero-based chromosome. The rows as written
    /// cover 0..260 with no gap or overlap, and their chromosome values stay within 0..11.
    /// </summary>
    static readonly int[][] MAP = // [lo, hi, chrom]
    {
        new[]{0,0,11}, new[]{1,3,0}, new[]{4,4,11}, new[]{5,8,0}, new[]{9,10,6}, new[]{11,12,7},
        new[]{13,17,2}, new[]{18,22,0}, new[]{23,27,2}, new[]{28,28,7}, new[]{29,29,0}, new[]{30,42,4},
        new[]{43,46,5}, new[]{47,55,6}, new[]{56,58,10}, new[]{59,64,2}, new[]{65,65,3}, new[]{66,66,2},
        new[]{67,67,3}, new[]{68,82,2}, new[]{83,90,5}, new[]{91,91,6}, new[]{92,94,5}, new[]{95,96,2}, new[]{97,128,3},
        new[]{129,129,1}, new[]{130,130,7}, new[]{131,133,1}, new[]{134,135,7}, new[]{136,141,1},
        new[]{142,142,2}, new[]{143,188,7}, new[]{189,195,0}, new[]{196,204,8}, new[]{205,205,0}, new[]{206,223,8},
        new[]{224,224,5}, new[]{225,249,8}, new[]{250,250,6}, new[]{251,260,8}
    };

    // the named blocks, for BlockOf
    static readonly int[][] BLOCKS = // [lo, hi]
    {
        new[]{0,58}, new[]{59,91}, new[]{92,94}, new[]{95,96}, new[]{97,110}, new[]{111,124},
        new[]{125,128}, new[]{129,188}, new[]{189,195}, new[]{196,204}, new[]{205,205}, new[]{206,211},
        new[]{212,215}, new[]{216,223}, new[]{224,224}, new[]{225,226}, new[]{227,233}, new[]{234,238},
        new[]{239,243}, new[]{244,249}, new[]{250,260}
    };
    /// <summary>
    /// Parallel to BLOCKS: name i belongs to row i, so the two arrays must keep the same 21 entries
    /// in the same order.
    /// </summary>
    static readonly string[] BLOCK_NAMES =
    {
        "founding", "M7 endocrine", "M8 verb tracts", "M17 mastery", "M27 living genome", "M28 rhythm", "M30 inner space",
        "M31 reserve + immune", "M36 enzyme receptors", "M37 stimulus rows", "M40 glucose supply", "M41 pet + praise",
        "M43 the place", "M85 the noticed keeper", "M86 AND gate", "M88 visit", "M89.1 solace", "M89.6 craft",
        "M89.7 make", "M89.8 nestle", "B8 society"
    };
    /// <summary>
    /// Twenty slots searched by IsKernelSlot; 290 and 291 are body slots, the organ genes with ids
    /// 5 and 6, the only two that BodyBlock adds with its last argument true.
    /// </summary>
    static readonly int[] KERNEL = { 18, 19, 20, 21, 22, 29, 30, 31, 32, 33, 35, 36, 38, 39, 40, 41, 42, 205, 290, 291 };
    /// <summary>
    /// Must stay below MAP: static field initializers run in text order, so if this line came first
    /// BuildChromTable would read a null MAP and the type initializer would throw.
    /// </summary>
    static readonly sbyte[] _chrom = BuildChromTable();

    /// <summary>
    /// Linear scan that returns the first BLOCKS row holding the slot. The rows cover 0..260
    /// without gaps, so "?" comes back only for negative slots and every slot of 261 or more gives
    /// "appended"; 224 gives "M86 AND gate".
    /// </summary>
    public static string BlockOf(int slot)
    {
        for (int i = 0; i < BLOCKS.Length; i++)
            if (slot >= BLOCKS[i][0] && slot <= BLOCKS[i][1]) return BLOCK_NAMES[i];
        if (slot < SLOT_LINK) return "?";                       // a margin
        return "appended";                                  // the link block and the body
    }

    /// <summary>
    /// Linear search of the 20-entry KERNEL array; any slot not listed, including most body slots,
    /// gives false.
    /// </summary>
    public static bool IsKernelSlot(int slot) { return System.Array.IndexOf(KERNEL, slot) >= 0; }

    /// <summary>The founder locus of a template slot.</summary>
    public static ulong FounderLocus(int slot) { return (ulong)(slot + 1); }
    /// <summary>Whether a locus is a founder locus (top bit clear).</summary>
    public static bool IsFounderLocus(ulong locus) { return (locus & (1ul << 63)) == 0; }

    /// <summary>The template slot of a builder position, given how many variable instincts were built.</summary>
    public static int SlotOfBuilderPos(int pos, int nInst)
    {
        // Positions up to the last built instinct map straight through, and later positions shift
        // past the unbuilt instinct slots. With nInst = 3, position 53 stays slot 53 and position
        // 54 becomes 54 - 3 + 5 = 56, so slots 54 and 55 stay empty. With nInst = 5 the mapping
        // changes nothing.
        if (pos < SLOT_VAR_INSTINCT + nInst) return pos;
        return pos - nInst + VAR_INSTINCT_SLOTS;
    }

    // ---- the validations -------------------------------------------------

    /// <summary>Checks that every template slot is mapped exactly once. null when clean.</summary>
    public static string SelfCheck()
    {
        // Counts how often each template slot appears across the MAP rows, and stops at the first
        // row value outside 0..260. It then reports the first slot whose count is not one, so a
        // gap reads "mapped 0 times" and an overlap "mapped 2 times".
        var count = new int[SLOT_LINK];
        foreach (var r in MAP)
            for (int s = r[0]; s <= r[1]; s++)
            {
                if (s < 0 || s >= SLOT_LINK) return "map slot " + s + " out of range";
                count[s]++;
            }
        for (int s = 0; s < SLOT_LINK; s++)
            if (count[s] != 1) return "slot " + s + " mapped " + count[s] + " times";
        return null;
    }

    /// <summary>Checks the builder's gene list against the template anchors; throws when the layout moved.</summary>
    internal static void CheckBuild(C.List<Gene> genes, int societyStart)
    {
        // nInst must be 2..5, and the list must end exactly 11 society genes after societyStart;
        // for example societyStart 248 means 3 instincts and 259 genes.
        int nInst = societyStart - GENOME22_FIXED;
        if (nInst < 2 || nInst > 5 || genes.Count != societyStart + SOCIETY_GENES)
            throw new Sys.InvalidOperationException("GenomeTemplate: the builder layout changed (" + genes.Count + " genes, society at " + societyStart + ")");
        // Finds the gene whose builder position maps to a given slot by scanning the whole list on
        // each call; slots left empty by unbuilt instincts give null.
        Sys.Func<int, Gene> atSlot = slot =>
        {
            for (int i = 0; i < genes.Count; i++)
                if (SlotOfBuilderPos(i, nInst) == slot) return genes[i];
            return null;
        };
        // Six anchors spread over the layout: organs 0 and 1 at slots 18 and 19, the death
        // receptor at 29, the decision lobe at 38, stimulus 18 at 249 and the social receptor at
        // 250. Position societyStart always maps to 245 + nInst - nInst + 5 = 250, so the social
        // receptor must be the first society gene.
        Gene organ0 = atSlot(18);
        Gene organ1 = atSlot(19);
        Gene death = atSlot(29);
        Gene decision = atSlot(38);
        Gene social = atSlot(250);
        Gene stim18 = atSlot(249);
        // A missing anchor, or an anchor with the wrong type or identifying field, throws; on
        // success the method returns with nothing changed.
        if (organ0 == null || organ0.Type != GeneType.Organ || organ0.Id != 0
            || organ1 == null || organ1.Type != GeneType.Organ || organ1.Id != 1
            || death == null || death.Type != GeneType.Receptor || death.Locus != "death"
            || decision == null || decision.Type != GeneType.BrainLobe || decision.LobeId != "decision"
            || social == null || social.Type != GeneType.Receptor || social.Locus != "social"
            || stim18 == null || stim18.Type != GeneType.Stimulus || stim18.Stim != 18)
            throw new Sys.InvalidOperationException("GenomeTemplate: a template anchor moved -- re-map the slots");
    }

    // ---- the appended blocks ---------------------------------------------

    internal static void AppendBlocks(FounderBlock b, bool link, bool body)
    {
        // When both blocks are asked for, the link block is written before the body block; each
        // one writes fixed slot numbers, 261..287 and 288..434.
        if (link) LinkBlock(b);
        if (body) BodyBlock(b);
    }

    static void BodyBlock(FounderBlock b)
    {
        // Every gene in the body methods uses an all-stages list; the second argument of
        // GeneHeader.Mk is the organ number, 0 for most genes.
        string[] all = { "*" };
        // Indexed by organ id; the loop reads only ids 3..16, so only the last 14 values decide a
        // chromosome.
        int[] organChromosome = { -1, -1, -1, 1, 1, 0, 0, 0, 9, 1, 7, 9, 9, 11, 2, 2, 9 };
        // An organ id goes to slot 288 + id - 3, so organs 3..16 fill slots 288..301. Organ 5
        // lands on 290 and organ 6 on 291, the two kernel body slots.
        for (int id = 3; id <= 16; id++)
            b.Add(SLOT_BODY + id - 3, organChromosome[id], new Gene { Type = GeneType.Organ, Id = id, LifeForce = 255, AtpDamage = FORM_RESP_ATP + b.D(0, FORM_RESP_ATP), ClockRate = BodyTune.CLOCK[id], Header = GeneHeader.Mk(all, 0) }, id == 5 || id == 6);
        // Slots 302..309 pair a start value with a half-life for chemicals 47, 48, 46 and 41.
        // FormEnergy later swaps chemical 46 at slot 304 for 207.
        b.Add(302, 1, new Gene { Type = GeneType.InitialConcentration, Chem = 47, Value = 60, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(303, 1, new Gene { Type = GeneType.InitialConcentration, Chem = 48, Value = 60, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(304, 1, new Gene { Type = GeneType.InitialConcentration, Chem = 46, Value = 60, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(305, 1, new Gene { Type = GeneType.InitialConcentration, Chem = 41, Value = 200, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(306, 1, new Gene { Type = GeneType.HalfLife, Chem = 47, HalfLife = 4000 + b.D(0, 1000), Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(307, 1, new Gene { Type = GeneType.HalfLife, Chem = 48, HalfLife = 20000 + b.D(0, 5000), Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(308, 1, new Gene { Type = GeneType.HalfLife, Chem = 46, HalfLife = 20000 + b.D(0, 5000), Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(309, 1, new Gene { Type = GeneType.HalfLife, Chem = 41, HalfLife = 450 + b.D(0, 100), Header = GeneHeader.Mk(all, 0) }, false);
        // Clock receptors for organs 5, 8 and 10; each locus names an organ's clock, and the
        // header places the gene in that same organ.
        b.Add(310, 0, new Gene { Type = GeneType.Receptor, Chem = 9, Locus = "clock:" + JsNum.IntStr(5), Mode = "analog", Threshold = 30, Nominal = 128, Gain = 90 + b.D(0, 20), Header = GeneHeader.Mk(all, 5) }, false);
        b.Add(311, 9, new Gene { Type = GeneType.Receptor, Chem = 17, Locus = "clock:" + JsNum.IntStr(8), Mode = "analog", Threshold = 60, Nominal = 128, Gain = 56 + b.D(0, 16), Header = GeneHeader.Mk(all, 8) }, false);
        b.Add(312, 7, new Gene { Type = GeneType.Receptor, Chem = 25, Locus = "clock:" + JsNum.IntStr(10), Mode = "analog", Threshold = 60, Nominal = 128, Gain = 56 + b.D(0, 16), Header = GeneHeader.Mk(all, 10) }, false);
        // Two harm receptors read chemical 7, one in organ 4 and one in organ 7, each with its own
        // drawn threshold and gain.
        b.Add(313, 1, new Gene { Type = GeneType.Receptor, Chem = 7, Locus = "harm", Mode = "analog", Threshold = 120 + b.D(0, 20), Nominal = 0, Gain = 200 + b.D(0, 40), Header = GeneHeader.Mk(all, 4) }, false);
        b.Add(314, 0, new Gene { Type = GeneType.Receptor, Chem = 7, Locus = "harm", Mode = "analog", Threshold = 120 + b.D(0, 20), Nominal = 0, Gain = 200 + b.D(0, 40), Header = GeneHeader.Mk(all, 7) }, false);
        BodyBlockA2(b);
    }

    /// <summary>
    /// Continues the body block at slot 315, right after BodyBlock's last slot 314, and runs to 383
    /// before passing on to BodyBlockB.
    /// </summary>
    static void BodyBlockA2(FounderBlock b)
    {
        string[] ALL = { "*" };
        int chem41 = 41;
        int chem42 = 42;
        int chem43 = 43;
        int chem44 = 44;
        int chem45 = 45;
        int chem46 = 46;
        int chem47 = 47;
        int chem48 = 48;
        int chem49 = 49;
        int chem50 = 50;
        int chem32 = 32;
        int chem58 = 58;
        int glucose = 1;
        int chem24 = 24;
        // Builds a half-life gene for any chemical with the all-stages header and organ 0; each
        // call makes a new Gene.
        Sys.Func<int, int, Gene> halfLife = (chem, h) => new Gene { Type = GeneType.HalfLife, Chem = chem, HalfLife = h, Header = GeneHeader.Mk(ALL, 0) };
        // Each call builds a new one-row list [chemical, 1], so in-place edits to one reaction's
        // rows by FormSlowBurn or FormEnergy do not reach another reaction.
        Sys.Func<int, int[][]> one = chem => new[] { new[] { chem, 1 } };
        // Chemicals 96..100 get a fixed half-life of 40; they are the chemicals set by the Flag
        // emitters at slots 354..358.
        b.Add(315, 1, halfLife(chem42, 2000 + b.D(0, 400)), false);
        b.Add(316, 1, halfLife(chem43, 4000 + b.D(0, 800)), false);
        b.Add(317, 1, halfLife(chem44, 4000 + b.D(0, 800)), false);
        b.Add(318, 1, halfLife(chem45, 3000 + b.D(0, 600)), false);
        b.Add(319, 1, halfLife(chem49, 1500 + b.D(0, 300)), false);
        b.Add(320, 1, halfLife(chem50, 3000 + b.D(0, 600)), false);
        b.Add(321, 2, halfLife(chem32, 900 + b.D(0, 300)), false);
        b.Add(322, 2, halfLife(chem58, 1200 + b.D(0, 400)), false);
        b.Add(323, 1, halfLife(96, 40), false);
        b.Add(324, 1, halfLife(97, 40), false);
        b.Add(325, 1, halfLife(98, 40), false);
        b.Add(326, 1, halfLife(99, 40), false);
        b.Add(327, 1, halfLife(100, 40), false);
        b.Add(328, 1, new Gene { Type = GeneType.InitialConcentration, Chem = chem24, Value = 200, Header = GeneHeader.Mk(ALL, 0) }, false);
        // Chemicals 32 and 58 each get a drive (329, 330), a deficit emitter that writes them
        // (332, 333), and a stimulus that lowers them (339, 340).
        b.Add(329, 2, new Gene { Type = GeneType.Drive, Chem = chem32, Gain = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(330, 2, new Gene { Type = GeneType.Drive, Chem = chem58, Gain = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(331, 6, new Gene { Type = GeneType.Act, Action = 8, Gain = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(332, 2, new Gene { Type = GeneType.Emitter, Locus = "waterDeficit", Chem = chem32, Mode = "analog", Gain = 60 + b.D(0, 20), Threshold = 110, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(333, 2, new Gene { Type = GeneType.Emitter, Locus = "aminoDeficit", Chem = chem58, Mode = "analog", Gain = 50 + b.D(0, 20), Threshold = 225, Header = GeneHeader.Mk(ALL, 0) }, false);
        // Stimuli 27..31 each add 255 of one chemical (42, 43, 44, 45, 41); the reactions at
        // 341..344 then turn 42..45 into glucose, 46 and 47.
        b.Add(334, 8, new Gene { Type = GeneType.Stimulus, Stim = 27, Chem = chem42, Amount = 255, Reduces = false, Verdict = 255, Header = GeneHeader.Mk(ALL, 3) }, false);
        b.Add(335, 8, new Gene { Type = GeneType.Stimulus, Stim = 28, Chem = chem43, Amount = 255, Reduces = false, Verdict = 255, Header = GeneHeader.Mk(ALL, 3) }, false);
        b.Add(336, 8, new Gene { Type = GeneType.Stimulus, Stim = 29, Chem = chem44, Amount = 255, Reduces = false, Verdict = 255, Header = GeneHeader.Mk(ALL, 3) }, false);
        b.Add(337, 8, new Gene { Type = GeneType.Stimulus, Stim = 30, Chem = chem45, Amount = 255, Reduces = false, Verdict = 255, Header = GeneHeader.Mk(ALL, 3) }, false);
        b.Add(338, 8, new Gene { Type = GeneType.Stimulus, Stim = 31, Chem = chem41, Amount = 255, Reduces = false, Verdict = 200, Header = GeneHeader.Mk(ALL, 3) }, false);
        b.Add(339, 8, new Gene { Type = GeneType.Stimulus, Stim = 31, Chem = chem32, Amount = 255, Reduces = true, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(340, 8, new Gene { Type = GeneType.Stimulus, Stim = 30, Chem = chem58, Amount = 255, Reduces = true, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        // Rx's last argument picks the gate. 341 and 342 pass -101, so they are gated through
        // TfOf(101), 101 being the high-glucose flag of slot 370. 345..349 pass the flag chemicals
        // 97..100 directly, and -1 means no gate.
        b.Add(341, 1, Rx(6, one(chem42), one(glucose), 170 + b.D(0, 20), 3, -101), false);
        b.Add(342, 1, Rx(7, one(chem43), one(glucose), 45 + b.D(0, 10), 3, -101), false);
        b.Add(343, 1, Rx(8, one(chem44), one(chem46), 36 + b.D(0, 8), 3, -1), false);
        b.Add(344, 1, Rx(9, one(chem45), one(chem47), 55 + b.D(0, 10), 3, -1), false);
        b.Add(345, 1, Rx(10, new[] { new[] { glucose, 2 } }, one(chem46), 20 + b.D(0, 6), 9, 99), false);
        b.Add(346, 1, Rx(11, one(chem46), new[] { new[] { glucose, 2 } }, 60 + b.D(0, 10), 9, 97), false);
        b.Add(347, 1, Rx(12, one(chem47), one(chem48), 6 + b.D(0, 4), 8, 100), false);
        b.Add(348, 1, Rx(13, one(chem48), one(chem47), 40 + b.D(0, 10), 8, 98), false);
        b.Add(349, 1, Rx(14, new[] { new[] { chem47, 2 } }, new[] { new[] { glucose, 1 }, new[] { chem49, 1 } }, 60 + b.D(0, 10), 4, 97), false);
        b.Add(350, 1, Rx(15, new[] { new[] { chem49, 1 }, new[] { 6, 1 } }, one(chem50), 60 + b.D(0, 10), 4, -1), false);
        // Reactions 16 and 18 use water (chemical 41) and list no output; FormSlowBurn spares
        // exactly these two enzymes from its water rate cut.
        b.Add(351, 0, Rx(16, new[] { new[] { chem50, 1 }, new[] { chem41, 1 } }, new int[0][], 30 + b.D(0, 8), 7, -1), false);
        b.Add(352, 1, Rx(17, one(7), new int[0][], 20 + b.D(0, 6), 4, -1), false);
        b.Add(353, 0, Rx(18, new[] { new[] { 7, 1 }, new[] { chem41, 1 } }, new int[0][], 20 + b.D(0, 6), 7, -1), false);
        int lowGlucose = 96;
        int lowGlycogen = 97;
        int lowFat = 98;
        int highGlycogen = 99;
        int hasAmino = 100;
        int gateChem = 11;
        // The flags form a chain: 354 sets 96 below a glucose threshold with no gate, 355 sets 97
        // only through a gate on 96, and 356 sets 98 through a gate on 97, so each flag is gated
        // by the one before it.
        b.Add(354, 1, Flag("glucose", lowGlucose, true, 90 + b.D(0, 10), -1), false);
        b.Add(355, 1, Flag("glycogen", lowGlycogen, true, 30 + b.D(0, 6), lowGlucose), false);
        b.Add(356, 1, Flag("fat", lowFat, true, 30 + b.D(0, 6), lowGlycogen), false);
        // The gate passed here is Norvanor.TfId(11), which is the value Flag tests for level 128.
        b.Add(357, 1, Flag("glycogen", highGlycogen, false, 180 + b.D(0, 20), Norvanor.TfId(gateChem)), false);
        Gene amino = Flag("amino", hasAmino, false, 30 + b.D(0, 6), -1);
        // Flag built this amino flag with no gate, so this cis on TfOf(102) is its only gate; 102
        // is the muscle flag set at slot 379. FormEnergy later drops this gene's threshold to
        // FORM_AMINO_FLAG.
        amino.Header = amino.Header.WithCis(Norvanor.CHEM.TfOf(102), 1, 100);
        b.Add(358, 1, amino, false);
        b.Add(359, 1, new Gene { Type = GeneType.Receptor, Chem = 17, Locus = "rate:12", Mode = "analog", Threshold = 40, Nominal = 128, Gain = 150 + b.D(0, 20), Header = GeneHeader.Mk(ALL, 8) }, false);
        b.Add(360, 1, new Gene { Type = GeneType.Receptor, Chem = 7, Locus = "rate:17", Mode = "analog", Threshold = 20, Nominal = 128, Gain = 190 + b.D(0, 20), Header = GeneHeader.Mk(ALL, 4) }, false);
        b.Add(361, 1, new Gene { Type = GeneType.Emitter, Locus = "ammonia", Chem = 7, Mode = "analog", Gain = 110 + b.D(0, 20), Threshold = 80, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(362, 0, new Gene { Type = GeneType.Receptor, Chem = chem41, Locus = "harm", Mode = "analog", Threshold = 40, Nominal = 0, Gain = 255, Reduces = true, Header = GeneHeader.Mk(ALL, 7) }, false);
        b.Add(363, 2, new Gene { Type = GeneType.Receptor, Chem = chem41, Locus = "harm", Mode = "analog", Threshold = 40, Nominal = 0, Gain = 255, Reduces = true, Header = GeneHeader.Mk(ALL, 0) }, false);
        // Female-only reactions in organ 2 turn 46 into 62 and 47 into 63. Each is gated through
        // the TF of its own product, and 62 and 63 get fixed half-lives of 20000.
        int tf62 = Norvanor.CHEM.TfOf(62);
        int tf63 = Norvanor.CHEM.TfOf(63);
        GeneHeader header62 = GeneHeader.Mk(ALL, 2).WithCis(tf62, 1, 60);
        header62.Sex = "F";
        GeneHeader header63 = GeneHeader.Mk(ALL, 2).WithCis(tf63, 1, 60);
        header63.Sex = "F";
        b.Add(364, 12, new Gene { Type = GeneType.Reaction, Enz = 0, In = one(chem46), Out = one(62), Rate = 10 + b.D(0, 4), Header = header62 }, false);
        b.Add(365, 12, new Gene { Type = GeneType.Reaction, Enz = 0, In = one(chem47), Out = one(63), Rate = 10 + b.D(0, 4), Header = header63 }, false);
        b.Add(366, 12, halfLife(62, 20000), false);
        b.Add(367, 12, halfLife(63, 20000), false);
        // FormEnergy matches this receptor (chemical 2, locus rate:1, Reduces) and sets its
        // threshold to FORM_ATP_SET = 0, so the value drawn here is replaced.
        b.Add(368, 0, new Gene { Type = GeneType.Receptor, Chem = 2, Locus = "rate:1", Mode = "analog", Threshold = 180 + b.D(0, 20), Nominal = 128, Gain = 230 + b.D(0, 25), Reduces = true, Header = GeneHeader.Mk(ALL, 1) }, false);
        b.Add(369, 1, halfLife(101, 40), false);
        b.Add(370, 1, Flag("glucose", 101, false, 215 + b.D(0, 15), -1), false);
        // Stimuli 27..30 also lower hunger (chemical 16) by a drawn amount. FormSlowBurn
        // multiplies these amounts by 7 and caps them at 255, so 30 becomes 210 and 37 becomes
        // 255.
        int hunger = 16;
        int fullness = 60;
        b.Add(371, 8, new Gene { Type = GeneType.Stimulus, Stim = 27, Chem = hunger, Amount = 25 + b.D(0, 15), Reduces = true, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(372, 8, new Gene { Type = GeneType.Stimulus, Stim = 28, Chem = hunger, Amount = 25 + b.D(0, 15), Reduces = true, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(373, 8, new Gene { Type = GeneType.Stimulus, Stim = 29, Chem = hunger, Amount = 25 + b.D(0, 15), Reduces = true, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(374, 8, new Gene { Type = GeneType.Stimulus, Stim = 30, Chem = hunger, Amount = 25 + b.D(0, 15), Reduces = true, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(375, 2, halfLife(fullness, 50 + b.D(0, 10)), false);
        b.Add(376, 2, new Gene { Type = GeneType.Emitter, Locus = "gutFull", Chem = fullness, Mode = "analog", Gain = 110 + b.D(0, 30), Threshold = 120, Header = GeneHeader.Mk(ALL, 3) }, false);
        // Fullness is listed as both input and output, so each step uses hunger while the fullness
        // count stays the same.
        b.Add(377, 2, new Gene { Type = GeneType.Reaction, Enz = 0, In = new[] { new[] { hunger, 1 }, new[] { fullness, 1 } }, Out = one(fullness), Rate = 140 + b.D(0, 30), Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(378, 1, halfLife(102, 40), false);
        b.Add(379, 1, Flag("muscle", 102, false, 230 + b.D(0, 10), -1), false);
        b.Add(380, 0, Rx(19, one(chem47), one(chem49), 4 + b.D(0, 2), 1, -1), false);
        b.Add(381, 2, new Gene { Type = GeneType.Emitter, Locus = "fatDeficit", Chem = hunger, Mode = "analog", Gain = 50 + b.D(0, 20), Threshold = 175, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(382, 2, new Gene { Type = GeneType.Emitter, Locus = "gutEmpty", Chem = hunger, Mode = "analog", Gain = 30 + b.D(0, 15), Threshold = 215, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(383, 8, new Gene { Type = GeneType.Stimulus, Stim = 32, Chem = 4, Amount = 40 + b.D(0, 20), Reduces = false, Verdict = 60, Header = GeneHeader.Mk(ALL, 0) }, false);
        BodyBlockB(b);
    }

    static void BodyBlockB(FounderBlock b)
    {
        string[] ALL = { "*" };
        // The two stage lists overlap on adolescent and youth; young gates the growth emitters and
        // mature gates the sex-cycle emitters.
        string[] young = { "baby", "child", "adolescent", "youth" };
        string[] mature = { "adolescent", "youth", "adult", "old", "senile" };
        Sys.Func<int, int, Gene> halfLife = (chem, h) => new Gene { Type = GeneType.HalfLife, Chem = chem, HalfLife = h, Header = GeneHeader.Mk(ALL, 0) };
        // Builds a clock receptor whose locus and header organ use the same organ number, with
        // threshold and nominal both 128.
        Sys.Func<int, int, int, Gene> clockReceptor = (chem, org, gain) => new Gene { Type = GeneType.Receptor, Chem = chem, Locus = "clock:" + JsNum.IntStr(org), Mode = "analog", Threshold = 128, Nominal = 128, Gain = gain, Header = GeneHeader.Mk(ALL, org) };
        // Builds a header for the given stages and organ and then sets its Sex field; it is used
        // for the male "M" and female "F" cycle genes.
        Sys.Func<string[], int, string, GeneHeader> sexHeader = (st, org, sex) =>
        {
            GeneHeader h = GeneHeader.Mk(st, org);
            h.Sex = sex;
            return h;
        };
        // adultTf is the TF of chemical 37, the same gate that LinkBlock puts on its chemical-36
        // emitters.
        int growth = 52;
        int clockChem = 53;
        int maleCycle = 54;
        int femaleCycle = 55;
        int chem56 = 56;
        int chem57 = 57;
        int chem59 = 59;
        int adultTf = Norvanor.CHEM.TfOf(37);
        b.Add(384, 2, halfLife(growth, 150 + b.D(0, 50)), false);
        // Growth (52) is written by the glucose and amino emitters in young stages only. It is
        // read in organ 12 by the grow receptor and in organ 8 by a rate:12 receptor.
        b.Add(385, 2, new Gene { Type = GeneType.Emitter, Locus = "glucose", Chem = growth, Mode = "analog", Gain = 40 + b.D(0, 16), Threshold = 100, Header = GeneHeader.Mk(young, 15) }, false);
        b.Add(386, 2, new Gene { Type = GeneType.Emitter, Locus = "amino", Chem = growth, Mode = "analog", Gain = 30 + b.D(0, 16), Threshold = 20, Header = GeneHeader.Mk(young, 15) }, false);
        b.Add(387, 9, new Gene { Type = GeneType.Receptor, Chem = growth, Locus = "grow", Mode = "analog", Threshold = 0, Nominal = 0, Gain = 255, Header = GeneHeader.Mk(ALL, 12) }, false);
        b.Add(388, 9, new Gene { Type = GeneType.Receptor, Chem = growth, Locus = "rate:12", Mode = "analog", Threshold = 0, Nominal = 128, Gain = 110 + b.D(0, 36), Header = GeneHeader.Mk(ALL, 8) }, false);
        // Chemical 53 starts at 128, is written by a clock emitter in organ 15, and is read by
        // clock receptors on organs 1, 5 and 8.
        b.Add(389, 2, halfLife(clockChem, 380 + b.D(0, 40)), false);
        b.Add(390, 2, new Gene { Type = GeneType.InitialConcentration, Chem = clockChem, Value = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(391, 2, new Gene { Type = GeneType.Emitter, Locus = "clock", Chem = clockChem, Mode = "analog", Gain = 9 + b.D(0, 5), Threshold = 0, Header = GeneHeader.Mk(ALL, 15) }, false);
        b.Add(392, 0, clockReceptor(clockChem, 1, 128), false);
        b.Add(393, 0, clockReceptor(clockChem, 5, 128), false);
        b.Add(394, 9, clockReceptor(clockChem, 8, 128), false);
        // The male (54) and female (55) cycles mirror each other. Each has sex-specific emitters
        // in organ 13 over the mature stages and an emitter reading the cycle's TF that writes 33
        // or 36; the male one runs in all stages, the female one only in mature stages.
        b.Add(395, 11, halfLife(maleCycle, 1500 + b.D(0, 500)), false);
        b.Add(396, 11, new Gene { Type = GeneType.Emitter, Locus = "lifeStage", Chem = maleCycle, Mode = "analog", Gain = 2 + b.D(0, 3), Threshold = 64, Header = sexHeader(mature, 13, "M") }, false);
        b.Add(397, 11, new Gene { Type = GeneType.Emitter, Locus = "glycogen", Chem = maleCycle, Mode = "analog", Gain = 1 + b.D(0, 2), Threshold = 60, Header = sexHeader(mature, 13, "M") }, false);
        b.Add(398, 2, new Gene { Type = GeneType.Emitter, Locus = "tf:" + JsNum.IntStr(Norvanor.CHEM.TfOf(maleCycle)), Chem = 33, Mode = "analog", Gain = 4 + b.D(0, 3), Threshold = 60, Header = GeneHeader.Mk(ALL, 0).WithCis(adultTf, 1, 20) }, false);
        b.Add(399, 9, new Gene { Type = GeneType.Receptor, Chem = maleCycle, Locus = "rate:12", Mode = "analog", Threshold = 0, Nominal = 128, Gain = 50 + b.D(0, 20), Header = GeneHeader.Mk(ALL, 8) }, false);
        b.Add(400, 11, halfLife(femaleCycle, 1500 + b.D(0, 500)), false);
        b.Add(401, 11, new Gene { Type = GeneType.Emitter, Locus = "lifeStage", Chem = femaleCycle, Mode = "analog", Gain = 2 + b.D(0, 3), Threshold = 64, Header = sexHeader(mature, 13, "F") }, false);
        b.Add(402, 11, new Gene { Type = GeneType.Emitter, Locus = "glycogen", Chem = femaleCycle, Mode = "analog", Gain = 1 + b.D(0, 2), Threshold = 60, Header = sexHeader(mature, 13, "F") }, false);
        b.Add(403, 2, new Gene { Type = GeneType.Emitter, Locus = "tf:" + JsNum.IntStr(Norvanor.CHEM.TfOf(femaleCycle)), Chem = 36, Mode = "analog", Gain = 3 + b.D(0, 2), Threshold = 60, Header = GeneHeader.Mk(mature, 0).WithCis(adultTf, 1, 20) }, false);
        // Only the female cycle chemical also feeds a stimulus (24) and a second TF emitter that
        // writes chemical 34.
        b.Add(404, 8, new Gene { Type = GeneType.Stimulus, Stim = 24, Chem = femaleCycle, Amount = 80 + b.D(0, 30), Reduces = false, Verdict = 128, Header = sexHeader(ALL, 13, "F") }, false);
        b.Add(405, 2, new Gene { Type = GeneType.Emitter, Locus = "tf:" + JsNum.IntStr(Norvanor.CHEM.TfOf(femaleCycle)), Chem = 34, Mode = "analog", Gain = 40 + b.D(0, 20), Threshold = 180, Header = GeneHeader.Mk(ALL, 0) }, false);
        // Chemicals 56 and 57 are each raised by several stimuli. Each has a reaction listing it
        // as both input and output beside chemical 18 or 20, the same pattern as fullness at slot
        // 377.
        b.Add(406, 2, halfLife(chem56, 60 + b.D(0, 20)), false);
        b.Add(407, 8, new Gene { Type = GeneType.Stimulus, Stim = 1, Chem = chem56, Amount = 50 + b.D(0, 30), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(408, 8, new Gene { Type = GeneType.Stimulus, Stim = 7, Chem = chem56, Amount = 30 + b.D(0, 20), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(409, 8, new Gene { Type = GeneType.Stimulus, Stim = 22, Chem = chem56, Amount = 80 + b.D(0, 30), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(410, 8, new Gene { Type = GeneType.Stimulus, Stim = 9, Chem = chem56, Amount = 50 + b.D(0, 30), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(411, 2, new Gene { Type = GeneType.Reaction, Enz = 0, In = new[] { new[] { 18, 1 }, new[] { chem56, 1 } }, Out = new[] { new[] { chem56, 1 } }, Rate = 140 + b.D(0, 30), Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(412, 2, halfLife(chem57, 300 + b.D(0, 100)), false);
        b.Add(413, 8, new Gene { Type = GeneType.Stimulus, Stim = 22, Chem = chem57, Amount = 80 + b.D(0, 30), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(414, 8, new Gene { Type = GeneType.Stimulus, Stim = 26, Chem = chem57, Amount = 60 + b.D(0, 30), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(415, 8, new Gene { Type = GeneType.Stimulus, Stim = 9, Chem = chem57, Amount = 40 + b.D(0, 20), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(416, 2, new Gene { Type = GeneType.Emitter, Locus = "social", Chem = chem57, Mode = "analog", Gain = 20 + b.D(0, 10), Threshold = 20, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(417, 2, new Gene { Type = GeneType.Reaction, Enz = 0, In = new[] { new[] { 20, 1 }, new[] { chem57, 1 } }, Out = new[] { new[] { chem57, 1 } }, Rate = 100 + b.D(0, 30), Header = GeneHeader.Mk(ALL, 0) }, false);
        // Chemical 59 repeats the chemical-53 clock pattern on chromosome 11: start value 128, a
        // fixed half-life of 400, a clock emitter in organ 1 and a clock receptor on organ 1.
        b.Add(418, 11, new Gene { Type = GeneType.InitialConcentration, Chem = chem59, Value = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        b.Add(419, 11, halfLife(chem59, 400), false);
        b.Add(420, 11, new Gene { Type = GeneType.Emitter, Locus = "clock", Chem = chem59, Mode = "analog", Gain = 9 + b.D(0, 5), Threshold = 0, Header = GeneHeader.Mk(ALL, 1) }, false);
        b.Add(421, 0, new Gene { Type = GeneType.Receptor, Chem = chem59, Locus = "clock:" + JsNum.IntStr(1), Mode = "analog", Threshold = 0, Nominal = 128, Gain = 40 + b.D(0, 16), Header = GeneHeader.Mk(ALL, 1) }, false);
        BodyBlockC(b);
    }

    static void BodyBlockC(FounderBlock b)
    {
        string[] all = { "*" };
        int sickness = 51;
        // Built once and shared by the emitters at slots 425 and 427, which write chemicals 17 and
        // TfId(6) from the sickness TF.
        string sicknessTf = "tf:" + JsNum.IntStr(Norvanor.CHEM.TfOf(sickness));
        b.Add(422, 7, new Gene { Type = GeneType.HalfLife, Chem = sickness, HalfLife = 60 + b.D(0, 20), Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(423, 7, new Gene { Type = GeneType.Emitter, Locus = "sickness", Chem = sickness, Mode = "analog", Gain = 128 + b.D(0, 32), Threshold = 0, Header = GeneHeader.Mk(all, 10) }, false);
        b.Add(424, 7, new Gene { Type = GeneType.Receptor, Chem = sickness, Locus = "setPoint", Mode = "analog", Threshold = 0, Nominal = 0, Gain = 200 + b.D(0, 56), Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(425, 2, new Gene { Type = GeneType.Emitter, Locus = sicknessTf, Chem = 17, Mode = "analog", Gain = 30 + b.D(0, 16), Threshold = 30, Header = GeneHeader.Mk(all, 0) }, false);
        // Reactions 426 and 428 list sickness on both sides, beside chemical 16 or 20, so sickness
        // stays level while the other input is used.
        b.Add(426, 2, new Gene { Type = GeneType.Reaction, Enz = 0, In = new[] { new[] { 16, 1 }, new[] { sickness, 1 } }, Out = new[] { new[] { sickness, 1 } }, Rate = 30 + b.D(0, 20), Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(427, 2, new Gene { Type = GeneType.Emitter, Locus = sicknessTf, Chem = Norvanor.TfId(6), Mode = "analog", Gain = 20 + b.D(0, 16), Threshold = 40, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(428, 2, new Gene { Type = GeneType.Reaction, Enz = 0, In = new[] { new[] { 20, 1 }, new[] { sickness, 1 } }, Out = new[] { new[] { sickness, 1 } }, Rate = 30 + b.D(0, 20), Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(429, 7, new Gene { Type = GeneType.HalfLife, Chem = 61, HalfLife = 52000 + b.D(0, 13000), Header = GeneHeader.Mk(all, 0) }, false);
        for (int i = 0; i < 4; i++)
        {
            // << binds tighter than |, so this is (first << 8) | second: draws of 3 and 10 give
            // 768 | 10 = 778.
            int value = b.D(0, 255) << 8 | b.D(0, 255);
            // Four MHC genes, ids 0..3, take slots 430..433.
            b.Add(430 + i, 7, new Gene { Type = GeneType.Mhc, Id = i, Value = value, Header = GeneHeader.Mk(all, 10) }, false);
        }
        // Slot 434 is the last slot written by the body block.
        b.Add(434, 2, new Gene { Type = GeneType.InitialConcentration, Chem = 104, Value = 20 + b.D(0, 19), Header = GeneHeader.Mk(all, 0) }, false);
    }

    /// <summary>
    /// Builds an all-stages reaction in the given organ. A flag above 0 gates it on TfOf(flag) with
    /// second argument 0; a flag below -1 gates it on TfOf(-flag) with second argument 1; -1 and 0
    /// add no gate. Both gates use level 100.
    /// </summary>
    static Gene Rx(int enz, int[][] ins, int[][] outs, int rate, int organ, int flag)
    {
        GeneHeader h = GeneHeader.Mk(new[] { "*" }, organ);
        if (flag > 0) h = h.WithCis(Norvanor.CHEM.TfOf(flag), 0, 100);
        else if (flag < -1) h = h.WithCis(Norvanor.CHEM.TfOf(-flag), 1, 100);
        return new Gene { Type = GeneType.Reaction, Enz = enz, In = ins, Out = outs, Rate = rate, Header = h };
    }

    /// <summary>
    /// Builds a digital emitter at gain 255 in organ 0 that writes the flag chemical, with
    /// threshold thr and FlagInvert taken from below.
    /// </summary>
    static Gene Flag(string locus, int flag, bool below, int thr, int gateChem)
    {
        GeneHeader h = GeneHeader.Mk(new[] { "*" }, 0);
        // A negative gateChem means no gate. A gate equal to Norvanor.TfId(11) gets level 128, and any
        // other gate gets 100.
        if (gateChem >= 0) h = h.WithCis(Norvanor.CHEM.TfOf(gateChem), 0, gateChem == Norvanor.TfId(11) ? 128 : 100);
        return new Gene { Type = GeneType.Emitter, Locus = locus, Chem = flag, Mode = "digital", Gain = 255, Threshold = thr, FlagInvert = below, Header = h };
    }

    /// <summary>The body organ a pre-body gene moves to, or -1 to leave it.</summary>
    internal static int BodyOrganOf(Gene g)
    {
        // TF ids of chemicals 11 and 12, worked out again on each call.
        int tf11 = Norvanor.TfId(11);
        int tf12 = Norvanor.TfId(12);
        // Rules are tried in order and the first match wins. An emitter that writes chemical 36
        // with locus infection, such as slot 268, goes to organ 13, not 10, because the
        // chemical-36 test comes first. Genes that match no rule return -1 and keep their organ.
        switch (g.Type)
        {
            case GeneType.Emitter:
                if (g.Chem == 5 && g.Locus == "clock") return 6;
                if (g.Chem == tf11 || g.Chem == tf12) return 4;
                if (g.Chem == 9 || g.Chem == 10) return 14;
                if (g.Chem == 36) return 13;
                if (g.Chem == 25 || g.Locus == "infection") return 10;
                return -1;
            case GeneType.Differentiator:
                return g.Chem == tf12 ? 4 : -1;
            case GeneType.Reaction:
                if (g.Enz == 2 || g.Enz == 3) return 4;
                if (g.Enz == 4 || g.Enz == 5) return 10;
                return -1;
            case GeneType.Receptor:
                return g.Locus == "rate:2" || g.Locus == "rate:3" ? 4 : -1;
            case GeneType.Effector:
                return g.Action == 4 ? 10 : -1;
            case GeneType.Stimulus:
                return g.Stim == 4 ? 10 : -1;
            default:
                return -1;
        }
    }

    static bool IsOldImmune(Gene g)
    {
        // Immune genes are marked by chemical range 80..95, enzyme 4 or 5, action 4, or the
        // infection locus; MakeBody deletes them only from template slots below 261.
        bool immuneChem = g.Chem >= 80 && g.Chem < 96;
        switch (g.Type)
        {
            case GeneType.HalfLife:
            case GeneType.InitialConcentration:
                return immuneChem;
            case GeneType.Reaction:
                return g.Enz == 4 || g.Enz == 5;
            case GeneType.Effector:
                return g.Action == 4;
            case GeneType.Stimulus:
                return immuneChem;
            case GeneType.Emitter:
                return g.Locus == "infection" || immuneChem;
            default:
                return false;
        }
    }

    /// <summary>
    /// Works in place and multiplies stored values, so running it twice on the same chromosomes
    /// compounds the half-life and gain changes. Null chromosomes are skipped.
    /// </summary>
    internal static void FormEnergy(Chromosome[] chroms)
    {
        for (int ci = 0; ci < chroms.Length; ci++)
        {
            Chromosome chrom = chroms[ci];
            if (chrom == null) continue;
            for (int i = 0; i < chrom.Genes.Count; i++)
            {
                Allele allele = chrom.Genes[i];
                Gene g = allele.Gene;
                // The receptor at slot 368 fits this test, so its threshold becomes 0.
                if (g.Type == GeneType.Receptor && g.Chem == 2 && g.Locus == "rate:1" && g.Reduces)
                    g.Threshold = FORM_ATP_SET;
                // default(GeneType) is the enum's zero member. Half-life products are capped: 7000
                // × 10 = 70000 becomes 65535.
                if (g.Type == default(GeneType) && g.Chem == 2)
                    g.HalfLife = Sys.Math.Min(65535, g.HalfLife * FORM_ATP_HL_X);
                // Slots 304, 345 and 346 swap chemical 46 for 207 as start value, as enzyme 10's
                // output and as enzyme 11's input. The chemical-46 half-life at 308 and reaction
                // 8's chemical-46 output at 343 keep 46.
                if (allele.Slot == 304 && g.Type == GeneType.InitialConcentration && g.Chem == 46)
                    g.Chem = 207;
                if (allele.Slot == 345 && g.Type == GeneType.Reaction && g.Enz == 10)
                    g.Out = new[] { new[] { 207, 1 } };
                if (allele.Slot == 346 && g.Type == GeneType.Reaction && g.Enz == 11)
                    g.In = new[] { new[] { 207, 1 } };
                if (g.Type == default(GeneType) && g.Chem == 41)
                    g.HalfLife = Sys.Math.Min(65535, g.HalfLife * FORM_WATER_HL_X);
                // Gain is tripled and capped at 255: a gain of 70 becomes 210 and 90 becomes 255.
                if (allele.Slot == 332 && g.Type == GeneType.Emitter && g.Chem == 32 && g.Locus == "waterDeficit")
                    g.Gain = Sys.Math.Min(255, g.Gain * FORM_THIRST_X);
                if (g.Type == default(GeneType) && g.Chem == 1)
                    g.HalfLife = Sys.Math.Min(65535, g.HalfLife * FORM_GLUCOSE_HL_X);
                // Slot 358 holds the amino flag gene; its threshold drops to 2.
                if (allele.Slot == 358 && g.Type == GeneType.Emitter && g.Chem == 100 && g.Locus == "amino")
                    g.Threshold = FORM_AMINO_FLAG;
            }
        }
    }

    internal static void FormSlowBurn(Chromosome[] chroms)
    {
        // Chemical ids looked up by name. A negative glutamate id turns off the synthesis rule,
        // and a negative peptone id leaves the protein rule matching chemical 45 only.
        int glutamate = BodyChem.IdOf("glutamate");
        int glucosamine = BodyChem.IdOf("glucosamine");
        int peptone = BodyChem.IdOf("peptone");
        for (int ci = 0; ci < chroms.Length; ci++)
        {
            Chromosome chrom = chroms[ci];
            if (chrom == null) continue;
            for (int i = 0; i < chrom.Genes.Count; i++)
            {
                Gene g = chrom.Genes[i].Gene;
                // Only reactions with both row lists are touched. The rules below run in order on
                // the same gene, so one reaction can be changed by more than one rule, and the
                // multiplications compound if the method runs twice.
                if (g.Type == GeneType.Reaction && g.In != null && g.Out != null)
                {
                    // Enzyme-1 ATP rows (chemical 2) get count 20; MakeBody sets the same rows to
                    // 2 on pre-body slots, so the later of the two calls decides them.
                    if (g.Enz == 1)
                        for (int o = 0; o < g.Out.Length; o++)
                            if (g.Out[o][0] == 2) g.Out[o][1] = FORM_RESP_ATP;
                    // Synthesis from one glucose to one glutamate or glucosamine: the output count
                    // is multiplied by 4 (1 becomes 4) and the rate is forced to 1.
                    if (g.In.Length == 1 && g.In[0][0] == 1 && g.Out.Length == 1 && glutamate >= 0)
                    {
                        if (g.Out[0][0] == glutamate || g.Out[0][0] == glucosamine)
                        {
                            g.Out[0][1] = g.Out[0][1] * FORM_SYNTH_X;
                            g.Rate = 1;
                        }
                    }
                    // Breakdown from chemical 45 or peptone: each chemical-47 output count is
                    // multiplied by 6 without a cap, so slot 344's count of 1 becomes 6.
                    if (g.In.Length == 1 && (g.In[0][0] == 45 || peptone >= 0 && g.In[0][0] == peptone))
                        for (int o = 0; o < g.Out.Length; o++)
                            if (g.Out[o][0] == 47) g.Out[o][1] = g.Out[o][1] * FORM_PROTEIN_X;
                    // Any other reaction that touches water (41) has its rate divided by 8, using
                    // Math.Round's default round-half-to-even and a floor of 1: 60 gives 7.5 → 8,
                    // 20 gives 2.5 → 2, and 4 gives 0.5 → 0 → 1.
                    if (g.Enz != 16 && g.Enz != 18)
                    {
                        bool water = false;
                        for (int k = 0; k < g.In.Length; k++) if (g.In[k][0] == 41) water = true;
                        for (int k = 0; k < g.Out.Length; k++) if (g.Out[k][0] == 41) water = true;
                        if (water) g.Rate = (int)Sys.Math.Max(1d, Sys.Math.Round(g.Rate / (double)FORM_WATER_ROWS_DIV));
                    }
                    // Enzyme 10's lone glucose input and enzyme 11's lone glucose output are set
                    // to 8; slots 345 and 346 are built with 2, so both become 8.
                    if (g.Enz == 10 && g.In.Length == 1 && g.In[0][0] == 1)
                        g.In[0][1] = FORM_FAT_GLUCOSE;
                    if (g.Enz == 11 && g.Out.Length == 1 && g.Out[0][0] == 1)
                        g.Out[0][1] = FORM_FAT_GLUCOSE;
                }
                // Hunger relief by stimuli 27..30 (slots 371..374) is multiplied by 7 and capped
                // at 255.
                if (g.Type == GeneType.Stimulus && g.Chem == 16 && g.Reduces && g.Stim >= 27 && g.Stim <= 30)
                    g.Amount = Sys.Math.Min(255, g.Amount * FORM_RELIEF_X);
            }
        }
    }

    internal static void MakeBody(Chromosome[] chroms)
    {
        for (int ci = 0; ci < chroms.Length; ci++)
        {
            Chromosome chrom = chroms[ci];
            if (chrom == null) continue;
            // First removal: pre-body clock emitters and stimulus-0 genes that write chemical 1.
            // && binds tighter than ||, so the slot test covers both kinds.
            chrom.Genes.RemoveAll(a => a.Slot < SLOT_BODY
                && (a.Gene.Type == GeneType.Emitter && a.Gene.Locus == "clock" && a.Gene.Chem == 1
                    || a.Gene.Type == GeneType.Stimulus && a.Gene.Stim == 0 && a.Gene.Chem == 1));
            // Then old immune genes go, but only from template slots; link genes such as the
            // infection emitter at 268 stay.
            chrom.Genes.RemoveAll(a => a.Slot < SLOT_LINK && IsOldImmune(a.Gene));
            for (int i = 0; i < chrom.Genes.Count; i++)
            {
                Gene g = chrom.Genes[i].Gene;
                // Body genes (slot 288 and up) stay as AppendBlocks wrote them; the next two loops
                // make the same test.
                if (chrom.Genes[i].Slot >= SLOT_BODY) continue;
                // Enzyme-2 and enzyme-3 reactions and rate:1..3 receptors are opened to all
                // stages.
                if (g.Type == GeneType.Reaction && (g.Enz == 2 || g.Enz == 3))
                    g.Header.Stages = new[] { "*" };
                if (g.Type == GeneType.Receptor && (g.Locus == "rate:1" || g.Locus == "rate:2" || g.Locus == "rate:3"))
                    g.Header.Stages = new[] { "*" };
                // The glycogen-deficit emitter on TfId(12) is opened to all stages and loses its
                // gate.
                if (g.Type == GeneType.Emitter && g.Chem == Norvanor.TfId(12) && g.Locus == "glycogenDeficit")
                {
                    g.Header.Stages = new[] { "*" };
                    g.Header.HasCis = false;
                }
            }
            for (int i = 0; i < chrom.Genes.Count; i++)
            {
                Gene g = chrom.Genes[i].Gene;
                // Pre-body enzyme-1 ATP rows get count 2; FormSlowBurn writes 20 to the same rows.
                if (chrom.Genes[i].Slot < SLOT_BODY && g.Type == GeneType.Reaction && g.Enz == 1 && g.Out != null)
                    for (int o = 0; o < g.Out.Length; o++)
                        if (g.Out[o][0] == 2) g.Out[o][1] = 2;
            }
            for (int i = 0; i < chrom.Genes.Count; i++)
            {
                Allele allele = chrom.Genes[i];
                Gene g = allele.Gene;
                if (allele.Slot >= SLOT_BODY) continue;
                // Organs 0 and 1 take their clock from BodyTune.CLOCK, the table BodyBlock uses
                // for ids 3..16. Organ 2 (slot 283) gets four times its clock, capped at 255, and
                // a life force of 255, so 5 becomes 20 and 200 becomes 255.
                if (g.Type == GeneType.Organ)
                {
                    if (g.Id == 0 || g.Id == 1)
                        g.ClockRate = BodyTune.CLOCK[g.Id];
                    else if (g.Id == 2)
                    {
                        g.ClockRate = Sys.Math.Min(255, g.ClockRate * 4);
                        g.LifeForce = 255;
                    }
                }
                else
                {
                    // Other pre-body genes move to the organ BodyOrganOf picks. Enzyme-4 and
                    // enzyme-5 reactions and action-4 effectors were already removed from template
                    // slots, so those rules now reach only link-block genes.
                    int organ = BodyOrganOf(g);
                    if (organ >= 0) g.Header.Organ = organ;
                }
            }
        }
    }

    static void LinkBlock(FounderBlock b)
    {
        // TF ids of chemicals 37, 38 and 39 used as gates: 37 for the chemical-36 emitters, 38 for
        // the female organ 2, and 39 for that organ's reaction.
        int cis37 = Norvanor.CHEM.TfOf(37);
        int cis38 = Norvanor.CHEM.TfOf(38);
        int cis39 = Norvanor.CHEM.TfOf(39);
        string[] all = { "*" };
        string[] mature = { "adolescent", "youth", "adult", "old", "senile" };
        // Chemicals 33 and 34 each get a half-life and a drive; chemical 36 gets a half-life and
        // mature-stage emitters gated on TF 37.
        b.Add(SLOT_LINK, 2, new Gene { Type = GeneType.HalfLife, Chem = 33, HalfLife = 900 + b.D(0, 300), Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(262, 2, new Gene { Type = GeneType.Drive, Chem = 33, Gain = 128, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(263, 2, new Gene { Type = GeneType.HalfLife, Chem = 34, HalfLife = 1200 + b.D(0, 400), Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(264, 2, new Gene { Type = GeneType.Drive, Chem = 34, Gain = 128, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(265, 2, new Gene { Type = GeneType.HalfLife, Chem = 36, HalfLife = 1500 + b.D(0, 500), Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(266, 2, new Gene { Type = GeneType.Emitter, Locus = "lifeStage", Chem = 36, Mode = "analog", Gain = 7 + b.D(0, 3), Threshold = 64, Header = GeneHeader.Mk(mature, 0).WithCis(cis37, 1, 20) }, false);
        b.Add(267, 2, new Gene { Type = GeneType.Emitter, Locus = "glycogen", Chem = 36, Mode = "analog", Gain = 3 + b.D(0, 2), Threshold = 60, Header = GeneHeader.Mk(mature, 0).WithCis(cis37, 1, 20) }, false);
        // Of the link emitters, only this one sets FlagInvert.
        b.Add(268, 2, new Gene { Type = GeneType.Emitter, Locus = "infection", Chem = 36, Mode = "analog", Gain = 3 + b.D(0, 2), Threshold = 40, FlagInvert = true, Header = GeneHeader.Mk(mature, 0).WithCis(cis37, 1, 20) }, false);
        b.Add(269, 2, new Gene { Type = GeneType.Emitter, Locus = "tf:" + JsNum.IntStr(Norvanor.CHEM.TfOf(36)), Chem = 33, Mode = "analog", Gain = 14 + b.D(0, 6), Threshold = 60, Header = GeneHeader.Mk(all, 0).WithCis(cis37, 1, 20) }, false);
        // Stimuli 22..26 move chemicals 33, 34, 13, 20 and 36; Reduces lowers 33 on stimulus 22,
        // 34 on 23 and 20 on 26.
        b.Add(270, 8, new Gene { Type = GeneType.Stimulus, Stim = 22, Chem = 33, Amount = 255, Reduces = true, Verdict = 128, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(271, 8, new Gene { Type = GeneType.Stimulus, Stim = 22, Chem = 13, Amount = 50 + b.D(0, 20), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(272, 8, new Gene { Type = GeneType.Stimulus, Stim = 24, Chem = 13, Amount = 110 + b.D(0, 30), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(273, 8, new Gene { Type = GeneType.Stimulus, Stim = 24, Chem = 34, Amount = 90 + b.D(0, 30), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(274, 8, new Gene { Type = GeneType.Stimulus, Stim = 23, Chem = 34, Amount = 60 + b.D(0, 20), Reduces = true, Verdict = 128, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(275, 8, new Gene { Type = GeneType.Stimulus, Stim = 23, Chem = 13, Amount = 20 + b.D(0, 10), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(276, 8, new Gene { Type = GeneType.Stimulus, Stim = 26, Chem = 13, Amount = 30 + b.D(0, 10), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(277, 8, new Gene { Type = GeneType.Stimulus, Stim = 26, Chem = 20, Amount = 40 + b.D(0, 10), Reduces = true, Verdict = 128, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(278, 8, new Gene { Type = GeneType.Stimulus, Stim = 25, Chem = 36, Amount = 16 + b.D(0, 8), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(mature, 0) }, false);
        b.Add(279, 2, new Gene { Type = GeneType.Emitter, Locus = "youngNeed", Chem = 34, Mode = "analog", Gain = 30 + b.D(0, 15), Threshold = 20, Header = GeneHeader.Mk(all, 0) }, false);
        // Chromosome 11 holds the half-lives of 37 and 38 (38 only 8) and the chemical-40 start
        // value that LitterOf reads.
        b.Add(280, 11, new Gene { Type = GeneType.HalfLife, Chem = 37, HalfLife = 600 + b.D(0, 100), Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(281, 11, new Gene { Type = GeneType.HalfLife, Chem = 38, HalfLife = 8, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(282, 11, new Gene { Type = GeneType.InitialConcentration, Chem = 40, Value = 80 + b.D(0, 16), Header = GeneHeader.Mk(all, 0) }, false);
        // Organ 2 is female-only and gated on TF 38 at level 128; MakeBody later quadruples its
        // clock and raises its life force to 255.
        GeneHeader organHeader = GeneHeader.Mk(all, 0).WithCis(cis38, 0, 128);
        organHeader.Sex = "F";
        b.Add(283, 12, new Gene { Type = GeneType.Organ, Id = 2, LifeForce = 200, AtpDamage = 4 + b.D(0, 4), ClockRate = 5 + b.D(0, 2), Header = organHeader }, false);
        // The female reaction in organ 2 turns chemical 24 into 39, gated on TF 39 with second
        // argument 1; the body block's slot 328 gives chemical 24 a start value of 200.
        GeneHeader reactionHeader = GeneHeader.Mk(all, 2).WithCis(cis39, 1, 200);
        reactionHeader.Sex = "F";
        b.Add(284, 12, new Gene { Type = GeneType.Reaction, Enz = 0, In = new[] { new[] { 24, 1 } }, Out = new[] { new[] { 39, 1 } }, Rate = 12 + b.D(0, 6), Header = reactionHeader }, false);
        b.Add(285, 12, new Gene { Type = GeneType.HalfLife, Chem = 39, HalfLife = 20000, Header = GeneHeader.Mk(all, 0) }, false);
        // Acts 6 and 7 close the link block at slot 286 and LINK_LAST = 287.
        b.Add(286, 6, new Gene { Type = GeneType.Act, Action = 6, Gain = 128, Header = GeneHeader.Mk(all, 0) }, false);
        b.Add(LINK_LAST, 6, new Gene { Type = GeneType.Act, Action = 7, Gain = 128, Header = GeneHeader.Mk(all, 0) }, false);
    }

    /// <summary>The litter size a genome carries: 1 plus its chem-40 start value over 160.</summary>
    public static int LitterOf(Genome g)
    {
        // A null genome counts as one offspring.
        if (g == null) return 1;
        for (int i = 0; i < g.Genes.Count; i++)
        {
            Gene gene = g.Genes[i];
            // Only the first chemical-40 start value counts, with integer division: 80..159 gives
            // 1, 160 gives 2 and 320 gives 3.
            if (gene.Type == GeneType.InitialConcentration && gene.Chem == 40) return 1 + gene.Value / 160;
        }
        // A genome with no chemical-40 start value also gives 1.
        return 1;
    }
}

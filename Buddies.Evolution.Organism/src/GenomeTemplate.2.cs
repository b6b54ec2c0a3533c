/*
 * Lays out the founder genome slot by slot. Constants fix where the instinct, society, pair-bond
 * link and body ranges begin, and MAP and BLOCKS tie each founder slot below SLOT_LINK to a
 * chromosome and a named block, which the lookup helpers answer per slot. AppendBlocks fills the
 * link range 261–287 and the body range from 288 through a FounderBlock: BodyBlock hands on to
 * BodyBlockA2, BodyBlockB and BodyBlockC in turn, while Flag and Rx build gated emitters and
 * reactions. CheckBuild confirms that builder output still puts anchor genes on their expected
 * slots. FormEnergy and MakeBody then rewrite built chromosomes in place, and LitterOf reads a
 * litter size from a genome.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary> The founder genome template: slot layout, chromosome map and the founder gene blocks. </summary>
    public static class GenomeTemplate
    {
        /// <summary>
        /// Assigning an array field shares the reference, so this is the same array object as
        /// Edition3.NAMES, not a copy of it.
        /// </summary>
        public static readonly string[] CHROMOSOME_NAMES = Edition3.NAMES;

        /// <summary> The instinct stimulus slots. </summary>
        public const int SLOT_VAR_INSTINCT = 51;
        public const int VAR_INSTINCT_SLOTS = 5;
        /// <summary> The genome-22 layout. </summary>
        public const int GENOME22_FIXED = 245;
        /// <summary>
        /// 245 + 5 = 250, which equals SLOT_SOCIETY, so the society genes start right after a fully
        /// used instinct range.
        /// </summary>
        public const int SLOTS_GENOME22 = GENOME22_FIXED + VAR_INSTINCT_SLOTS;

        /// <summary> Society. </summary>
        public const int SLOT_SOCIETY = 250;
        /// <summary>
        /// Society occupies slots 250–260, the last founder slots covered by MAP and BLOCKS.
        /// </summary>
        public const int SOCIETY_GENES = 11;

        /// <summary> Linkage. </summary>
        public const int SLOT_LINK = SLOT_SOCIETY + SOCIETY_GENES;

        /// <summary> The sex chromosomes. </summary>
        public const int CHROM_X = 12;
        public const int CHROM_Y = 13;

        /// <summary> The build chromosomes: 0-11 pairs, X, Y. </summary>
        public const int BUILD_PAIRS = 13;
        public const int BUILD_AUTOSOMES = 12;
        /// <summary>
        /// BUILD_SEX is CHROM_X, 12, which is also the index of the "X / Y" entry in
        /// BUILD_CHROMOSOME_NAMES; BUILD_PAIRS counts that entry together with the 12 autosome
        /// entries.
        /// </summary>
        public const int BUILD_SEX = CHROM_X;
        /// <summary>
        /// 261 + 27 = 288, so the link block occupies the 27 slots 261–287 and body genes begin at
        /// 288.
        /// </summary>
        public const int SLOT_BODY = SLOT_LINK + 27;
        /// <summary>
        /// 288 + 149 = 437; the body blocks below fill slots 288 through 434.
        /// </summary>
        public const int BODY_LAST = SLOT_BODY + 149;

        /// <summary> The form-switch factors. </summary>
        public const int FORM_ATP_SET = 0;
        public const int FORM_ATP_HL_X = 10;
        public const int FORM_THIRST_X = 3;
        public const int FORM_WATER_HL_X = 10;

        /// <summary> The last linkage slot. </summary>
        public const int LINK_LAST = SLOT_BODY - 1;

        // ====================================================================== the builders

        static sbyte[] BuildChromTable()
        {
            // Every founder slot starts at -1, so a slot that no MAP range reaches still reads as
            // unmapped. Each MAP entry is {first slot, last slot, chromosome}, inclusive, and a
            // later entry would overwrite an earlier one on overlap.
            var t = new sbyte[SLOT_LINK];
            for (int i = 0; i < t.Length; i++) t[i] = -1;
            foreach (int[] rng in MAP)
                for (int s = rng[0]; s <= rng[1]; s++) t[s] = (sbyte)rng[2];
            return t;
        }

        /// <summary> Which chromosome a founder slot lives on; -1 for an appended slot. </summary>
        public static int ChromosomeOf(int slot)
        {
            // Any slot outside 0..260 gets -1 without touching the table, including negative
            // numbers and all link and body slots. For example, ChromosomeOf(30) is 4 from the
            // {30, 42, 4} entry, and ChromosomeOf(300) is -1.
            return slot >= 0 && slot < _chrom.Length ? _chrom[slot] : -1;
        }

        /// <summary>
        /// Twenty slots: 17 of them lie in 18–42, plus 205, and 290 and 291, which sit in the body
        /// range past the end of MAP.
        /// </summary>
        private static readonly int[] KERNEL = { 18, 19, 20, 21, 22, 29, 30, 31, 32, 33, 35, 36, 38, 39, 40, 41, 42, 205, 290, 291 };

        /// <summary>
        /// Array.IndexOf scans all 20 entries linearly; the order inside KERNEL does not affect the
        /// answer.
        /// </summary>
        public static bool IsKernelSlot(int slot)
        {
            return Array.IndexOf(KERNEL, slot) >= 0;
        }

        /// <summary>
        /// Inclusive {first, last} slot ranges, contiguous from 0 to 260 and matched by index to
        /// BLOCK_NAMES; the two arrays must keep the same length and order.
        /// </summary>
        static readonly int[][] BLOCKS =
        {
            new[]{ 0, 58 }, new[]{ 59, 91 }, new[]{ 92, 94 }, new[]{ 95, 96 },
            new[]{ 97, 110 }, new[]{ 111, 124 }, new[]{ 125, 128 }, new[]{ 129, 188 },
            new[]{ 189, 195 }, new[]{ 196, 204 }, new[]{ 205, 205 }, new[]{ 206, 211 },
            new[]{ 212, 215 }, new[]{ 216, 223 }, new[]{ 224, 224 }, new[]{ 225, 226 },
            new[]{ 227, 233 }, new[]{ 234, 238 }, new[]{ 239, 243 }, new[]{ 244, 249 },
            new[]{ 250, 260 },
        };
        static readonly string[] BLOCK_NAMES =
        {
            "founding", "M7 endocrine", "M8 verb tracts", "M17 mastery", "M27 living genome",
            "M28 rhythm", "M30 inner space", "M31 reserve + immune", "M36 enzyme receptors",
            "M37 stimulus rows", "M40 glucose supply", "M41 pet + praise", "M43 the place",
            "M85 the noticed keeper", "M86 AND gate", "M88 visit", "M89.1 solace", "M89.6 craft",
            "M89.7 make", "M89.8 nestle", "B8 society",
        };

        /// <summary> The loci/blocks words. </summary>
        public static string BlockOf(int slot)
        {
            // Returns the name of the first range that contains the slot. For example,
            // BlockOf(205) is "M40 glucose supply" and BlockOf(97) is "M27 living genome".
            for (int i = 0; i < BLOCKS.Length; i++)
                if (slot >= BLOCKS[i][0] && slot <= BLOCKS[i][1]) return BLOCK_NAMES[i];
            // The ranges cover 0–260 without gaps, so "?" is reached only for negative slots, and
            // every slot from SLOT_LINK up reads "appended".
            return slot < SLOT_LINK ? "?" : "appended";
        }

        /// <summary> The locus a founder gene at a slot is counted under. </summary>
        public static ulong FounderLocus(int slot) { return (ulong)(slot + 1); }

        /// <summary> Appended behavioural loci have the high bit. </summary>
        public static bool IsFounderLocus(ulong locus) { return (locus & (1UL << 63)) == 0; }

        /// <summary> Checks that every founder slot is mapped to exactly one chromosome. </summary>
        public static string SelfCheck()
        {
            // One counter per founder slot. MAP ranges are expanded slot by slot, so both overlaps
            // and gaps show up as counts other than 1.
            var seen = new int[SLOT_LINK];
            foreach (int[] rng in MAP)
                for (int s = rng[0]; s <= rng[1]; s++)
                {
                    // The range test comes before indexing, so a bad MAP entry yields a message
                    // instead of an IndexOutOfRangeException.
                    if (s < 0 || s >= SLOT_LINK) return "map slot " + s + " out of range";
                    seen[s]++;
                }
            // Reports only the first problem found; a null return means each slot 0–260 was hit
            // exactly once.
            for (int s = 0; s < SLOT_LINK; s++)
                if (seen[s] != 1) return "slot " + s + " mapped " + seen[s] + " times";
            return null;
        }

        /// <summary>
        /// Each entry is {first slot, last slot, chromosome}, inclusive. Ranges run in ascending
        /// slot order, and chromosome values lie in 0–11.
        /// </summary>
        private static readonly int[][] MAP =
        {
            new[]{ 0, 0, 11 }, new[]{ 1, 3, 0 }, new[]{ 4, 4, 11 }, new[]{ 5, 8, 0 },
            new[]{ 9, 10, 6 }, new[]{ 11, 12, 7 }, new[]{ 13, 17, 2 }, new[]{ 18, 22, 0 },
            new[]{ 23, 27, 2 }, new[]{ 28, 28, 7 }, new[]{ 29, 29, 0 }, new[]{ 30, 42, 4 },
            new[]{ 43, 46, 5 }, new[]{ 47, 55, 6 }, new[]{ 56, 58, 10 }, new[]{ 59, 64, 2 },
            new[]{ 65, 65, 3 }, new[]{ 66, 66, 2 }, new[]{ 67, 67, 3 }, new[]{ 68, 82, 2 },
            new[]{ 83, 90, 5 }, new[]{ 91, 91, 6 }, new[]{ 92, 94, 5 }, new[]{ 95, 96, 2 },
            new[]{ 97, 128, 3 }, new[]{ 129, 129, 1 }, new[]{ 130, 130, 7 }, new[]{ 131, 133, 1 },
            new[]{ 134, 135, 7 }, new[]{ 136, 141, 1 }, new[]{ 142, 142, 2 }, new[]{ 143, 188, 7 },
            new[]{ 189, 195, 0 }, new[]{ 196, 204, 8 }, new[]{ 205, 205, 0 }, new[]{ 206, 223, 8 },
            new[]{ 224, 224, 5 }, new[]{ 225, 249, 8 }, new[]{ 250, 250, 6 }, new[]{ 251, 260, 8 },
        };

        /// <summary>
        /// This field must stay after MAP: static field initialisers run top to bottom, and
        /// BuildChromTable reads MAP. An sbyte holds both -1 and every chromosome number used.
        /// </summary>
        static readonly sbyte[] _chrom = BuildChromTable();

        /// <summary>
        /// Thirteen names: indexes 0–11 for the autosomes and 12 (BUILD_SEX) for the sex pair.
        /// </summary>
        public static readonly string[] BUILD_CHROMOSOME_NAMES =
        {
            "1 metabolism core", "2 nutrients + digestion", "3 endocrine + dials + drives",
            "4 rhythm + development", "5 brain: lobes", "6 brain: tracts",
            "7 learning + instincts", "8 immunity + repair", "9 the felt world", "10 body plan",
            "11 pigment + pattern", "12 longevity + reproduction", "X / Y",
        };

        /// <summary>
        /// Maps a position in the builder's gene list to a founder slot when the builder emitted
        /// nInst instinct genes instead of VAR_INSTINCT_SLOTS. Positions up to the last instinct
        /// keep their number, and later positions shift up by 5 - nInst. For example, with nInst =
        /// 3, position 53 stays 53 and position 54 becomes 54 - 3 + 5 = 56, so slots 54 and 55 stay
        /// empty. With nInst = 5 the map is the identity.
        /// </summary>
        public static int SlotOfBuilderPos(int pos, int nInst)
        {
            if (pos < SLOT_VAR_INSTINCT + nInst) return pos;
            return pos - nInst + VAR_INSTINCT_SLOTS;
        }

        /// <summary> Reconstructs the builders' anchor positions and checks them. </summary>
        internal static void CheckBuild(List<Gene> genes, int societyStart)
        {
            // The builder's society genes follow the fixed 245 plus its instincts, so societyStart
            // - 245 recovers the instinct count. For example, societyStart 247 gives nInst 2, and
            // position 247 then maps to slot 247 - 2 + 5 = 250 = SLOT_SOCIETY.
            int nInst = societyStart - GENOME22_FIXED;
            // The build is rejected before any anchor lookup if there are fewer than 2 or more
            // than 5 instincts, or if the gene count differs from society start plus 11. In either
            // case the slot arithmetic no longer holds.
            if (nInst < 2 || nInst > VAR_INSTINCT_SLOTS || genes.Count != societyStart + SOCIETY_GENES)
                throw new InvalidOperationException("GenomeTemplate: the builder layout changed (" + genes.Count + " genes, society at " + societyStart + ")");
            // Inverts SlotOfBuilderPos by scanning positions from 0. The mapping is one to one, so
            // at most one position matches; the lambda returns null for a slot nothing maps to,
            // such as an unused instinct slot.
            Func<int, Gene> at = slot =>
            {
                for (int p = 0; p < genes.Count; p++) if (SlotOfBuilderPos(p, nInst) == slot) return genes[p];
                return null;
            };
            // Four anchors sit in the unshifted fixed part (18, 19, 29, 38) and two in the shifted
            // part (249, 250), so a displacement on either side of the instinct range is caught.
            Gene digest = at(18), store = at(19), death = at(29), decision = at(38), soc = at(250), link = at(249);
            // Each anchor must both exist and have the expected type plus its Id, Locus, LobeId or
            // Stim; any mismatch throws.
            if (digest == null || digest.Type != GeneType.Organ || digest.Id != 0 || store == null || store.Type != GeneType.Organ || store.Id != 1 || death == null || death.Type != GeneType.Receptor || death.Locus != "death" || decision == null || decision.Type != GeneType.BrainLobe || decision.LobeId != "decision" || soc == null || soc.Type != GeneType.Receptor || soc.Locus != "social" || link == null || link.Type != GeneType.Stimulus || link.Stim != 18)
                throw new InvalidOperationException("GenomeTemplate: a template anchor moved -- re-map the slots");
        }

        // ====================================================================== the remaining blocks

        internal static void AppendBlocks(FounderBlock b, bool link, bool body)
        {
            // When both flags are set, the link genes are added before the body genes, and each
            // flag can also be used alone.
            if (link) LinkBlock(b);
            if (body) BodyBlock(b);
        }

        private static void BodyBlock(FounderBlock b)
        {
            var ALL = new[] { "*" };
            // Indexed by organ Id, and the chosen entry is passed as b.Add's second argument.
            // Entries 0–2 are never read because the loop starts at 3.
            int[] toOrgan = { -1, -1, -1, 1, 1, 0, 0, 0, 9, 1, 7, 9, 9, SOCIETY_GENES, 2, 2, 9 };
            // Organ Ids 3 to 16 go to the 14 slots 288–301, so Id 3 lands on 288 and Id 16 on 301.
            // Each organ takes its clock rate from BodyTune.CLOCK by the same Id, and only Ids 5
            // and 6 pass true as the last b.Add argument.
            for (int i = 3; i <= 16; i++)
                b.Add(SLOT_BODY + i - 3, toOrgan[i], new Gene
                {
                    Type = GeneType.Organ, Id = i, LifeForce = 255, AtpDamage = 20 + b.D(0, 20), ClockRate = BodyTune.CLOCK[i],
                    Header = GeneHeader.Mk(ALL, 0),
                }, i == 5 || i == 6);
            // Starting levels for chemicals 47, 48, 46 and 41, which BodyBlockA2 names FAT,
            // FAT_STORE, GLYCOGEN and WATER. Slot 304's chemical 46 is the one FormEnergy later
            // moves to 207.
            b.Add(302, 1, new Gene { Type = GeneType.InitialConcentration, Chem = 47, Value = 60, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(303, 1, new Gene { Type = GeneType.InitialConcentration, Chem = 48, Value = 60, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(304, 1, new Gene { Type = GeneType.InitialConcentration, Chem = 46, Value = 60, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(305, 1, new Gene { Type = GeneType.InitialConcentration, Chem = 41, Value = 200, Header = GeneHeader.Mk(ALL, 0) });
            // Half-lives for the same four chemicals. FormEnergy multiplies the chemical-41
            // half-life at 309 by 10.
            b.Add(306, 1, new Gene { Type = GeneType.HalfLife, Chem = 47, HalfLife = 4000 + b.D(0, 1000), Header = GeneHeader.Mk(ALL, 0) });
            b.Add(307, 1, new Gene { Type = GeneType.HalfLife, Chem = 48, HalfLife = 20000 + b.D(0, 5000), Header = GeneHeader.Mk(ALL, 0) });
            b.Add(308, 1, new Gene { Type = GeneType.HalfLife, Chem = 46, HalfLife = 20000 + b.D(0, 5000), Header = GeneHeader.Mk(ALL, 0) });
            b.Add(309, 1, new Gene { Type = GeneType.HalfLife, Chem = 41, HalfLife = 450 + b.D(0, 100), Header = GeneHeader.Mk(ALL, 0) });
            // Three clock receptors, each on a different chemical, whose header organ equals the
            // organ named in their Locus (5, 8 and 10).
            b.Add(310, 0, new Gene { Type = GeneType.Receptor, Chem = 9, Locus = "clock:" + 5, Mode = "analog", Threshold = 30, Nominal = 128, Gain = 90 + b.D(0, 20), Header = GeneHeader.Mk(ALL, 5) });
            b.Add(311, 9, new Gene { Type = GeneType.Receptor, Chem = 17, Locus = "clock:" + 8, Mode = "analog", Threshold = 60, Nominal = 128, Gain = 56 + b.D(0, 16), Header = GeneHeader.Mk(ALL, 8) });
            b.Add(312, 7, new Gene { Type = GeneType.Receptor, Chem = 25, Locus = "clock:" + 10, Mode = "analog", Threshold = 60, Nominal = 128, Gain = 56 + b.D(0, 16), Header = GeneHeader.Mk(ALL, 10) });
            // Two harm receptors on chemical 7 with the same settings, differing in b.Add's second
            // argument (1 and 0) and in header organ (4 and 7).
            b.Add(313, 1, new Gene { Type = GeneType.Receptor, Chem = 7, Locus = "harm", Mode = "analog", Threshold = 120 + b.D(0, 20), Nominal = 0, Gain = 200 + b.D(0, 40), Header = GeneHeader.Mk(ALL, 4) });
            b.Add(314, 0, new Gene { Type = GeneType.Receptor, Chem = 7, Locus = "harm", Mode = "analog", Threshold = 120 + b.D(0, 20), Nominal = 0, Gain = 200 + b.D(0, 40), Header = GeneHeader.Mk(ALL, 7) });
            // The body range continues in BodyBlockA2, which calls BodyBlockB, which calls
            // BodyBlockC. Each hands on as its last step, so body slots are added in ascending
            // order from 288 to 434.
            BodyBlockA2(b);
        }

        static void BodyBlockA2(FounderBlock b)
        {
            var ALL = new[] { "*" };
            const int WATER = 41;
            const int FOOD_1 = 42;
            const int FOOD_2 = 43;
            const int FOOD_3 = 44;
            const int FOOD_4 = 45;
            const int GLYCOGEN = 46;
            const int FAT = 47;
            const int FAT_STORE = 48;
            const int GRIT = 49;
            const int WASTE = 50;
            const int THIRST = 32;
            const int AMINO_NEED = 58;
            const int FUEL = 1;
            const int STOCK = 24;
            // decay builds a plain half-life gene. one(chem) is the single-entry ingredient list
            // {chem, 1}, one unit of that chemical.
            Func<int, int, Gene> decay = (chem, hl) => new Gene { Type = GeneType.HalfLife, Chem = chem, HalfLife = hl, Header = GeneHeader.Mk(ALL, 0) };
            Func<int, int[][]> one = chem => new[] { new[] { chem, 1 } };
            // Half-lives for the four foods, GRIT and WASTE, and for the THIRST and AMINO_NEED
            // need chemicals.
            b.Add(315, 1, decay(FOOD_1, 2000 + b.D(0, 400)));
            b.Add(316, 1, decay(FOOD_2, 4000 + b.D(0, 800)));
            b.Add(317, 1, decay(FOOD_3, 4000 + b.D(0, 800)));
            b.Add(318, 1, decay(FOOD_4, 3000 + b.D(0, 600)));
            b.Add(319, 1, decay(GRIT, 1500 + b.D(0, 300)));
            b.Add(320, 1, decay(WASTE, 3000 + b.D(0, 600)));
            b.Add(321, 2, decay(THIRST, 900 + b.D(0, 300)));
            b.Add(322, 2, decay(AMINO_NEED, 1200 + b.D(0, 400)));
            // Chemicals 96–100 are the flag chemicals written by the Flag genes at slots 354–358,
            // and all five share the half-life of 40.
            b.Add(323, 1, decay(96, 40));
            b.Add(324, 1, decay(97, 40));
            b.Add(325, 1, decay(98, 40));
            b.Add(326, 1, decay(99, 40));
            b.Add(327, 1, decay(100, 40));
            b.Add(328, 1, new Gene { Type = GeneType.InitialConcentration, Chem = STOCK, Value = 200, Header = GeneHeader.Mk(ALL, 0) });
            // Drives on THIRST and AMINO_NEED. The emitters at 332–333 raise these chemicals, and
            // the reducing stimuli at 339–340 lower them.
            b.Add(329, 2, new Gene { Type = GeneType.Drive, Chem = THIRST, Gain = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(330, 2, new Gene { Type = GeneType.Drive, Chem = AMINO_NEED, Gain = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(331, 6, new Gene { Type = GeneType.Act, Action = 8, Gain = 128, Header = GeneHeader.Mk(ALL, 0) });
            // FormEnergy finds this gene by slot 332, chemical and Locus and triples its gain.
            b.Add(332, 2, new Gene { Type = GeneType.Emitter, Locus = "waterDeficit", Chem = THIRST, Mode = "analog", Gain = 60 + b.D(0, 20), Threshold = 110, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(333, 2, new Gene { Type = GeneType.Emitter, Locus = "aminoDeficit", Chem = AMINO_NEED, Mode = "analog", Gain = 50 + b.D(0, 20), Threshold = 225, Header = GeneHeader.Mk(ALL, 0) });
            // Stimuli 27–30 each deliver one food and stimulus 31 delivers WATER. Stimulus 31 also
            // lowers THIRST at 339, stimulus 30 lowers AMINO_NEED at 340, and 371–374 lower HUNGER
            // for the same four food stimuli.
            b.Add(334, 8, new Gene { Type = GeneType.Stimulus, Stim = 27, Chem = FOOD_1, Amount = 255, Reduces = false, Verdict = 255, Header = GeneHeader.Mk(ALL, 3) });
            b.Add(335, 8, new Gene { Type = GeneType.Stimulus, Stim = 28, Chem = FOOD_2, Amount = 255, Reduces = false, Verdict = 255, Header = GeneHeader.Mk(ALL, 3) });
            b.Add(336, 8, new Gene { Type = GeneType.Stimulus, Stim = 29, Chem = FOOD_3, Amount = 255, Reduces = false, Verdict = 255, Header = GeneHeader.Mk(ALL, 3) });
            b.Add(337, 8, new Gene { Type = GeneType.Stimulus, Stim = 30, Chem = FOOD_4, Amount = 255, Reduces = false, Verdict = 255, Header = GeneHeader.Mk(ALL, 3) });
            b.Add(338, 8, new Gene { Type = GeneType.Stimulus, Stim = 31, Chem = WATER, Amount = 255, Reduces = false, Verdict = 200, Header = GeneHeader.Mk(ALL, 3) });
            b.Add(339, 8, new Gene { Type = GeneType.Stimulus, Stim = 31, Chem = THIRST, Amount = 255, Reduces = true, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(340, 8, new Gene { Type = GeneType.Stimulus, Stim = 30, Chem = AMINO_NEED, Amount = 255, Reduces = true, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            // Rx's last argument -101 puts a cis site on Norvanor.CHEM.TfOf(101) with 1 as
            // WithCis's second argument. Chemical 101 is the flag emitted at slot 370 and decayed
            // at 369.
            b.Add(341, 1, Rx(6, one(FOOD_1), one(FUEL), 170 + b.D(0, 20), 3, -101));
            b.Add(342, 1, Rx(7, one(FOOD_2), one(FUEL), 45 + b.D(0, 10), 3, -101));
            // A last argument of -1 leaves these two reactions ungated.
            b.Add(343, 1, Rx(8, one(FOOD_3), one(GLYCOGEN), 36 + b.D(0, 8), 3, -1));
            b.Add(344, 1, Rx(9, one(FOOD_4), one(FAT), 55 + b.D(0, 10), 3, -1));
            // Glycogen cycle: 345 turns two FUEL into one GLYCOGEN, gated on flag 99 from slot
            // 357, and 346 reverses it, gated on flag 97 from slot 355. FormEnergy later swaps
            // GLYCOGEN for chemical 207 in both reactions, matching them by slot and Enz.
            b.Add(345, 1, Rx(10, new[] { new[] { FUEL, 2 } }, one(GLYCOGEN), 20 + b.D(0, 6), 9, 99));
            b.Add(346, 1, Rx(11, one(GLYCOGEN), new[] { new[] { FUEL, 2 } }, 60 + b.D(0, 10), 9, 97));
            // Fat cycle in the same style: 347 is gated on flag 100 from slot 358, and 348 on flag
            // 98 from slot 356.
            b.Add(347, 1, Rx(12, one(FAT), one(FAT_STORE), 6 + b.D(0, 4), 8, 100));
            b.Add(348, 1, Rx(13, one(FAT_STORE), one(FAT), 40 + b.D(0, 10), 8, 98));
            // Slot 349 turns two FAT into one FUEL and one GRIT, gated on flag 97. Slot 350 turns
            // GRIT plus chemical 6 into WASTE.
            b.Add(349, 1, Rx(14, new[] { new[] { FAT, 2 } }, new[] { new[] { FUEL, 1 }, new[] { GRIT, 1 } }, 60 + b.D(0, 10), 4, 97));
            b.Add(350, 1, Rx(15, new[] { new[] { GRIT, 1 }, new[] { 6, 1 } }, one(WASTE), 60 + b.D(0, 10), 4, -1));
            // An empty output array means these reactions list only inputs: WASTE or chemical 7,
            // each with WATER, and chemical 7 alone at 352.
            b.Add(351, 0, Rx(16, new[] { new[] { WASTE, 1 }, new[] { WATER, 1 } }, new int[0][], 30 + b.D(0, 8), 7, -1));
            b.Add(352, 1, Rx(17, one(7), new int[0][], 20 + b.D(0, 6), 4, -1));
            b.Add(353, 0, Rx(18, new[] { new[] { 7, 1 }, new[] { WATER, 1 } }, new int[0][], 20 + b.D(0, 6), 7, -1));
            // GATE, 11, is passed through Norvanor.TfId, which is the one gate value for which
            // Flag uses level 128.
            const int F_GLU = 96, F_GLY = 97, F_FAT = 98, F_FULL = 99, F_AMINO = 100, GATE = 11;
            // Flag chain: 354 is ungated, 355 is gated on flag 96's TF and 356 on flag 97's TF, so
            // each is gated by the flag added just before it. These three pass below = true and so
            // set FlagInvert; 357 and 358 pass false.
            b.Add(354, 1, Flag("glucose", F_GLU, true, 90 + b.D(0, 10), -1));
            b.Add(355, 1, Flag("glycogen", F_GLY, true, 30 + b.D(0, 6), F_GLU));
            b.Add(356, 1, Flag("fat", F_FAT, true, 30 + b.D(0, 6), F_GLY));
            b.Add(357, 1, Flag("glycogen", F_FULL, false, 180 + b.D(0, 20), Norvanor.TfId(GATE)));
            { var red = Flag("amino", F_AMINO, false, 30 + b.D(0, 6), -1); red.Header = red.Header.WithCis(Norvanor.CHEM.TfOf(102), 1, 100); b.Add(358, 1, red); }
            // Rate receptors at rate:12 and rate:17, on chemicals 17 and 7, with header organs 8
            // and 4.
            b.Add(359, 1, new Gene { Type = GeneType.Receptor, Chem = 17, Locus = "rate:12", Mode = "analog", Threshold = 40, Nominal = 128, Gain = 150 + b.D(0, 20), Header = GeneHeader.Mk(ALL, 8) });
            b.Add(360, 1, new Gene { Type = GeneType.Receptor, Chem = 7, Locus = "rate:17", Mode = "analog", Threshold = 20, Nominal = 128, Gain = 190 + b.D(0, 20), Header = GeneHeader.Mk(ALL, 4) });
            b.Add(361, 1, new Gene { Type = GeneType.Emitter, Locus = "ammonia", Chem = 7, Mode = "analog", Gain = 110 + b.D(0, 20), Threshold = 80, Header = GeneHeader.Mk(ALL, 0) });
            // Two reducing WATER harm receptors that differ in b.Add's second argument (0 and 2)
            // and in header organ (7 and 0).
            b.Add(362, 0, new Gene { Type = GeneType.Receptor, Chem = WATER, Locus = "harm", Mode = "analog", Threshold = 40, Nominal = 0, Gain = 255, Reduces = true, Header = GeneHeader.Mk(ALL, 7) });
            b.Add(363, 2, new Gene { Type = GeneType.Receptor, Chem = WATER, Locus = "harm", Mode = "analog", Threshold = 40, Nominal = 0, Gain = 255, Reduces = true, Header = GeneHeader.Mk(ALL, 0) });
            // TF ids of chemicals 62 and 63, the products of reactions 364 and 365; each
            // reaction's header carries a cis site on its own product's TF.
            int femaleTf = Norvanor.CHEM.TfOf(62), maleTf = Norvanor.CHEM.TfOf(63);
            var toEgg = GeneHeader.Mk(ALL, 2).WithCis(femaleTf, 1, 60); toEgg.Sex = "F";
            var toSpl = GeneHeader.Mk(ALL, 2).WithCis(maleTf, 1, 60); toSpl.Sex = "F";
            b.Add(364, 12, new Gene { Type = GeneType.Reaction, Enz = 0, In = one(GLYCOGEN), Out = one(62), Rate = 10 + b.D(0, 4), Header = toEgg });
            b.Add(365, 12, new Gene { Type = GeneType.Reaction, Enz = 0, In = one(FAT), Out = one(63), Rate = 10 + b.D(0, 4), Header = toSpl });
            b.Add(366, 12, decay(62, 20000));
            b.Add(367, 12, decay(63, 20000));
            // A reducing receptor on chemical 2 at locus rate:1. FormEnergy later sets the
            // threshold of every such receptor to 0, this one included.
            b.Add(368, 0, new Gene { Type = GeneType.Receptor, Chem = 2, Locus = "rate:1", Mode = "analog", Threshold = 180 + b.D(0, 20), Nominal = 128, Gain = 230 + b.D(0, 25), Reduces = true, Header = GeneHeader.Mk(ALL, 1) });
            b.Add(369, 1, decay(101, 40));
            // This Flag emits chemical 101, the gate for reactions 341 and 342 through Rx's -101.
            // Since below is false, FlagInvert stays off.
            b.Add(370, 1, Flag("glucose", 101, false, 215 + b.D(0, 15), -1));
            const int HUNGER = 16, FULL = 60;
            b.Add(371, 8, new Gene { Type = GeneType.Stimulus, Stim = 27, Chem = HUNGER, Amount = 25 + b.D(0, 15), Reduces = true, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(372, 8, new Gene { Type = GeneType.Stimulus, Stim = 28, Chem = HUNGER, Amount = 25 + b.D(0, 15), Reduces = true, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(373, 8, new Gene { Type = GeneType.Stimulus, Stim = 29, Chem = HUNGER, Amount = 25 + b.D(0, 15), Reduces = true, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(374, 8, new Gene { Type = GeneType.Stimulus, Stim = 30, Chem = HUNGER, Amount = 25 + b.D(0, 15), Reduces = true, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(375, 2, decay(FULL, 50 + b.D(0, 10)));
            b.Add(376, 2, new Gene { Type = GeneType.Emitter, Locus = "gutFull", Chem = FULL, Mode = "analog", Gain = 110 + b.D(0, 30), Threshold = 120, Header = GeneHeader.Mk(ALL, 3) });
            // In lists one HUNGER and one FULL, and Out lists one FULL. FULL therefore appears on
            // both sides, and the listed net change is one HUNGER removed.
            b.Add(377, 2, new Gene { Type = GeneType.Reaction, Enz = 0, In = new[] { new[] { HUNGER, 1 }, new[] { FULL, 1 } }, Out = one(FULL), Rate = 140 + b.D(0, 30), Header = GeneHeader.Mk(ALL, 0) });
            b.Add(378, 1, decay(102, 40));
            // Flag 102, decayed at 378, is the chemical whose TF gates slot 358's amino flag
            // through WithCis.
            b.Add(379, 1, Flag("muscle", 102, false, 230 + b.D(0, 10), -1));
            b.Add(380, 0, Rx(19, one(FAT), one(GRIT), 4 + b.D(0, 2), 1, -1));
            // Two more emitters into HUNGER at different thresholds (175 and 215), alongside the
            // four reducing HUNGER stimuli above.
            b.Add(381, 2, new Gene { Type = GeneType.Emitter, Locus = "fatDeficit", Chem = HUNGER, Mode = "analog", Gain = 50 + b.D(0, 20), Threshold = 175, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(382, 2, new Gene { Type = GeneType.Emitter, Locus = "gutEmpty", Chem = HUNGER, Mode = "analog", Gain = 30 + b.D(0, 15), Threshold = 215, Header = GeneHeader.Mk(ALL, 0) });
            // Stimulus 32 adds chemical 4 without reducing it, with a verdict of 60.
            b.Add(383, 8, new Gene { Type = GeneType.Stimulus, Stim = 32, Chem = 4, Amount = 40 + b.D(0, 20), Reduces = false, Verdict = 60, Header = GeneHeader.Mk(ALL, 0) });
            BodyBlockB(b);
        }

        /// <summary> A locus flip on a cycle the chemistry does not count. </summary>
        static Gene Flag(string locus, int flag, bool below, int thr, int gateChem)
        {
            var h = GeneHeader.Mk(new[] { "*" }, 0);
            // A negative gateChem leaves the header ungated. The gate level is 128 only when the
            // gate is Norvanor.TfId(11) and 100 otherwise, so slot 357, which passes Norvanor.TfId(GATE),
            // gets 128.
            if (gateChem >= 0) h = h.WithCis(Norvanor.CHEM.TfOf(gateChem), 0, gateChem == Norvanor.TfId(11) ? 128 : 100);
            // Every flag is a digital emitter of its own flag chemical at gain 255, with
            // FlagInvert taken from below; only the threshold and the optional cis gate vary
            // between calls.
            return new Gene { Type = GeneType.Emitter, Locus = locus, Chem = flag, Mode = "digital", Gain = 255, Threshold = thr, FlagInvert = below, Header = h };
        }

        /// <summary>
        /// Fills slots 384–421 with chemicals 52–57 and 59: each one gets its decay, the genes that
        /// raise it and the receptors or stimuli that use it.
        /// </summary>
        static void BodyBlockB(FounderBlock b)
        {
            var ALL = new[] { "*" };
            // ELD lists the younger stages and GROWN the later ones; adolescent and youth appear
            // in both.
            string[] ELD = new[] { "baby", "child", "adolescent", "youth" };
            var GROWN = new[] { "adolescent", "youth", "adult", "old", "senile" };
            Func<int, int, Gene> decay = (chem, hl) => new Gene { Type = GeneType.HalfLife, Chem = chem, HalfLife = hl, Header = GeneHeader.Mk(ALL, 0) };
            Func<int, int, int, Gene> clock = (chem, org, gain) => new Gene { Type = GeneType.Receptor, Chem = chem, Locus = "clock:" + org, Mode = "analog", Threshold = 128, Nominal = 128, Gain = gain, Header = GeneHeader.Mk(ALL, org) };
            // seg is GeneHeader.Mk with the Sex value set afterwards; clock builds a receptor
            // whose Locus names the same organ as its header.
            Func<string[], int, string, GeneHeader> seg = (st, org, sex) => { var h = GeneHeader.Mk(st, org); h.Sex = sex; return h; };
            const int reserve = 52, sustain = 53, grow = 54, letdown = 55, needSelf = 56, needYoung = 57, bond = 59;
            // ages is the TF of chemical 37, whose half-life LinkBlock sets at slot 280.
            int ages = Norvanor.CHEM.TfOf(37);
            b.Add(384, 2, decay(reserve, 150 + b.D(0, 50)));
            // Reserve is emitted from glucose and amino loci only during the ELD stages, on header
            // organ 15, and read at 387–388.
            b.Add(385, 2, new Gene { Type = GeneType.Emitter, Locus = "glucose", Chem = reserve, Mode = "analog", Gain = 40 + b.D(0, 16), Threshold = 100, Header = GeneHeader.Mk(ELD, 15) });
            b.Add(386, 2, new Gene { Type = GeneType.Emitter, Locus = "amino", Chem = reserve, Mode = "analog", Gain = 30 + b.D(0, 16), Threshold = 20, Header = GeneHeader.Mk(ELD, 15) });
            b.Add(387, 9, new Gene { Type = GeneType.Receptor, Chem = reserve, Locus = "grow", Mode = "analog", Threshold = 0, Nominal = 0, Gain = 255, Header = GeneHeader.Mk(ALL, 12) });
            b.Add(388, 9, new Gene { Type = GeneType.Receptor, Chem = reserve, Locus = "rate:12", Mode = "analog", Threshold = 0, Nominal = 128, Gain = 110 + b.D(0, 36), Header = GeneHeader.Mk(ALL, 8) });
            b.Add(389, 2, decay(sustain, 380 + b.D(0, 40)));
            b.Add(390, 2, new Gene { Type = GeneType.InitialConcentration, Chem = sustain, Value = 128, Header = GeneHeader.Mk(ALL, 0) });
            // Sustain starts at 128 (slot 390), is emitted at the clock locus, and is read by
            // clock receptors on organs 1, 5 and 8, each with threshold, nominal and gain of 128.
            b.Add(391, 2, new Gene { Type = GeneType.Emitter, Locus = "clock", Chem = sustain, Mode = "analog", Gain = 9 + b.D(0, 5), Threshold = 0, Header = GeneHeader.Mk(ALL, 15) });
            b.Add(392, 0, clock(sustain, 1, 128));
            b.Add(393, 0, clock(sustain, 5, 128));
            b.Add(394, 9, clock(sustain, 8, 128));
            b.Add(395, 11, decay(grow, 1500 + b.D(0, 500)));
            // Chemical 54 comes from male-only emitters (seg "M") and chemical 55 from female-only
            // ones (seg "F"), both on GROWN stages and header organ 13. Slots 398 and 403 add
            // TF-locus emitters gated on the ages TF.
            b.Add(396, 11, new Gene { Type = GeneType.Emitter, Locus = "lifeStage", Chem = grow, Mode = "analog", Gain = 2 + b.D(0, 3), Threshold = 64, Header = seg(GROWN, 13, "M") });
            b.Add(397, 11, new Gene { Type = GeneType.Emitter, Locus = "glycogen", Chem = grow, Mode = "analog", Gain = 1 + b.D(0, 2), Threshold = 60, Header = seg(GROWN, 13, "M") });
            b.Add(398, 2, new Gene { Type = GeneType.Emitter, Locus = "tf:" + Norvanor.CHEM.TfOf(grow), Chem = 33, Mode = "analog", Gain = 4 + b.D(0, 3), Threshold = 60, Header = GeneHeader.Mk(ALL, 0).WithCis(ages, 1, 20) });
            b.Add(399, 9, new Gene { Type = GeneType.Receptor, Chem = grow, Locus = "rate:12", Mode = "analog", Threshold = 0, Nominal = 128, Gain = 50 + b.D(0, 20), Header = GeneHeader.Mk(ALL, 8) });
            b.Add(400, 11, decay(letdown, 1500 + b.D(0, 500)));
            b.Add(401, 11, new Gene { Type = GeneType.Emitter, Locus = "lifeStage", Chem = letdown, Mode = "analog", Gain = 2 + b.D(0, 3), Threshold = 64, Header = seg(GROWN, 13, "F") });
            b.Add(402, 11, new Gene { Type = GeneType.Emitter, Locus = "glycogen", Chem = letdown, Mode = "analog", Gain = 1 + b.D(0, 2), Threshold = 60, Header = seg(GROWN, 13, "F") });
            b.Add(403, 2, new Gene { Type = GeneType.Emitter, Locus = "tf:" + Norvanor.CHEM.TfOf(letdown), Chem = 36, Mode = "analog", Gain = 3 + b.D(0, 2), Threshold = 60, Header = GeneHeader.Mk(GROWN, 0).WithCis(ages, 1, 20) });
            b.Add(404, 8, new Gene { Type = GeneType.Stimulus, Stim = 24, Chem = letdown, Amount = 80 + b.D(0, 30), Reduces = false, Verdict = 128, Header = seg(ALL, 13, "F") });
            b.Add(405, 2, new Gene { Type = GeneType.Emitter, Locus = "tf:" + Norvanor.CHEM.TfOf(letdown), Chem = 34, Mode = "analog", Gain = 40 + b.D(0, 20), Threshold = 180, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(406, 2, decay(needSelf, 60 + b.D(0, 20)));
            b.Add(407, 8, new Gene { Type = GeneType.Stimulus, Stim = 1, Chem = needSelf, Amount = 50 + b.D(0, 30), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(408, 8, new Gene { Type = GeneType.Stimulus, Stim = 7, Chem = needSelf, Amount = 30 + b.D(0, 20), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(409, 8, new Gene { Type = GeneType.Stimulus, Stim = 22, Chem = needSelf, Amount = 80 + b.D(0, 30), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(410, 8, new Gene { Type = GeneType.Stimulus, Stim = 9, Chem = needSelf, Amount = 50 + b.D(0, 30), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            // In lists chemical 18 with needSelf, and Out lists needSelf alone, so only chemical
            // 18 shows a net decrease. Slot 417 repeats this with chemical 20 against needYoung.
            b.Add(411, 2, new Gene { Type = GeneType.Reaction, Enz = 0, In = new[] { new[] { 18, 1 }, new[] { needSelf, 1 } }, Out = new[] { new[] { needSelf, 1 } }, Rate = 140 + b.D(0, 30), Header = GeneHeader.Mk(ALL, 0) });
            b.Add(412, 2, decay(needYoung, 300 + b.D(0, 100)));
            b.Add(413, 8, new Gene { Type = GeneType.Stimulus, Stim = 22, Chem = needYoung, Amount = 80 + b.D(0, 30), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(414, 8, new Gene { Type = GeneType.Stimulus, Stim = 26, Chem = needYoung, Amount = 60 + b.D(0, 30), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(415, 8, new Gene { Type = GeneType.Stimulus, Stim = 9, Chem = needYoung, Amount = 40 + b.D(0, 20), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(416, 2, new Gene { Type = GeneType.Emitter, Locus = "social", Chem = needYoung, Mode = "analog", Gain = 20 + b.D(0, 10), Threshold = 20, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(417, 2, new Gene { Type = GeneType.Reaction, Enz = 0, In = new[] { new[] { 20, 1 }, new[] { needYoung, 1 } }, Out = new[] { new[] { needYoung, 1 } }, Rate = 100 + b.D(0, 30), Header = GeneHeader.Mk(ALL, 0) });
            // Bond starts at 128 and has a half-life of 400. A clock emitter feeds it, and a clock
            // receptor on organ 1 reads it, the same pattern as sustain.
            b.Add(418, 11, new Gene { Type = GeneType.InitialConcentration, Chem = bond, Value = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(419, 11, decay(bond, 400));
            b.Add(420, 11, new Gene { Type = GeneType.Emitter, Locus = "clock", Chem = bond, Mode = "analog", Gain = 9 + b.D(0, 5), Threshold = 0, Header = GeneHeader.Mk(ALL, 1) });
            b.Add(421, 0, new Gene { Type = GeneType.Receptor, Chem = bond, Locus = "clock:" + 1, Mode = "analog", Threshold = 0, Nominal = 128, Gain = 40 + b.D(0, 16), Header = GeneHeader.Mk(ALL, 1) });
            BodyBlockC(b);
        }

        /// <summary>
        /// Completes the body range at slots 422–434: the sickness chemical, a long half-life for
        /// chemical 61, four MHC genes and a starting level for chemical 104.
        /// </summary>
        static void BodyBlockC(FounderBlock b)
        {
            var ALL = new[] { "*" };
            // SICK takes the numeric value of SLOT_VAR_INSTINCT, 51, and is used here as a
            // chemical number.
            int SICK = SLOT_VAR_INSTINCT;
            string sickTf = "tf:" + Norvanor.CHEM.TfOf(SICK);
            b.Add(422, 7, new Gene { Type = GeneType.HalfLife, Chem = SICK, HalfLife = 60 + b.D(0, 20), Header = GeneHeader.Mk(ALL, 0) });
            b.Add(423, 7, new Gene { Type = GeneType.Emitter, Locus = "sickness", Chem = SICK, Mode = "analog", Gain = 128 + b.D(0, 32), Threshold = 0, Header = GeneHeader.Mk(ALL, 10) });
            b.Add(424, 7, new Gene { Type = GeneType.Receptor, Chem = SICK, Locus = "setPoint", Mode = "analog", Threshold = 0, Nominal = 0, Gain = 200 + b.D(0, 56), Header = GeneHeader.Mk(ALL, 0) });
            // Both emitters at sickTf output into other chemicals (17 and Norvanor.TfId(6)). Slots
            // 426 and 428 list chemical 16 or 20 with SICK as input and SICK alone as output.
            b.Add(425, 2, new Gene { Type = GeneType.Emitter, Locus = sickTf, Chem = 17, Mode = "analog", Gain = 30 + b.D(0, 16), Threshold = 30, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(426, 2, new Gene { Type = GeneType.Reaction, Enz = 0, In = new[] { new[] { 16, 1 }, new[] { SICK, 1 } }, Out = new[] { new[] { SICK, 1 } }, Rate = 30 + b.D(0, 20), Header = GeneHeader.Mk(ALL, 0) });
            b.Add(427, 2, new Gene { Type = GeneType.Emitter, Locus = sickTf, Chem = Norvanor.TfId(6), Mode = "analog", Gain = 20 + b.D(0, 16), Threshold = 40, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(428, 2, new Gene { Type = GeneType.Reaction, Enz = 0, In = new[] { new[] { 20, 1 }, new[] { SICK, 1 } }, Out = new[] { new[] { SICK, 1 } }, Rate = 30 + b.D(0, 20), Header = GeneHeader.Mk(ALL, 0) });
            b.Add(429, 7, new Gene { Type = GeneType.HalfLife, Chem = 61, HalfLife = 52000 + b.D(0, 13000), Header = GeneHeader.Mk(ALL, 0) });
            // Four MHC genes, with Ids 0–3, land on slots 430–433.
            for (int i = 0; i < 4; i++)
            {
                // The first draw is shifted into the high byte and OR-ed with the second. For
                // example, draws 3 and 4 give 3 * 256 + 4 = 772.
                int hash = (b.D(0, 255) << 8) | b.D(0, 255);
                b.Add(430 + i, 7, new Gene { Type = GeneType.Mhc, Id = i, Value = hash, Header = GeneHeader.Mk(ALL, 10) });
            }
            b.Add(434, 2, new Gene { Type = GeneType.InitialConcentration, Chem = 104, Value = 20 + b.D(0, 19), Header = GeneHeader.Mk(ALL, 0) });
        }

        /// <summary>
        /// Builds a reaction on header organ `organ`. A flag above 0 adds a cis site on that flag
        /// chemical's TF with 0 as WithCis's second argument; a flag below -1 uses the TF of -flag
        /// with 1; -1 and 0 leave the header ungated. For example, Rx(12, ..., 100) gates on
        /// TfOf(100), and Rx(6, ..., -101) gates on TfOf(101) with 1.
        /// </summary>
        static Gene Rx(int enz, int[][] ins, int[][] outs, int rate, int organ, int flag)
        {
            var h = GeneHeader.Mk(new[] { "*" }, organ);
            if (flag > 0) h = h.WithCis(Norvanor.CHEM.TfOf(flag), 0, 100);
            else if (flag < -1) h = h.WithCis(Norvanor.CHEM.TfOf(-flag), 1, 100);
            return new Gene { Type = GeneType.Reaction, Enz = enz, In = ins, Out = outs, Rate = rate, Header = h };
        }

        // ====================================================================== body tune

        internal static int BodyOrganOf(Gene g)
        {
            // Gives the organ MakeBody assigns to a founder or link gene, or -1 to keep its
            // current one. DARK and EGG are TF ids, so an emitter or differentiator of either goes
            // to organ 4.
            int DARK = Norvanor.TfId(11), EGG = Norvanor.TfId(12);
            switch (g.Type)
            {
                case GeneType.Emitter:
                    // The first matching test wins, so an emitter's chemical-5 clock check runs
                    // before the chemical checks below.
                    if (g.Chem == 5 && g.Locus == "clock") return 6;
                    if (g.Chem == DARK || g.Chem == EGG) return 4;
                    if (g.Chem == 9 || g.Chem == 10) return 14;
                    // Slot 268's "infection" emitter on chemical 36 meets this test first, so it
                    // goes to organ 13, not to 10.
                    if (g.Chem == 36) return 13;
                    if (g.Chem == 25 || g.Locus == "infection") return 10;
                    return -1;
                case GeneType.Differentiator: return g.Chem == EGG ? 4 : -1;
                // Enzymes 2 and 3 go to organ 4 and enzymes 4 and 5 to organ 10, matching the
                // rate:2 and rate:3 receptors and the action-4 and stimulus-4 genes below.
                case GeneType.Reaction: return (g.Enz == 2 || g.Enz == 3) ? 4 : ((g.Enz == 4 || g.Enz == 5) ? 10 : -1);
                case GeneType.Receptor: return (g.Locus == "rate:2" || g.Locus == "rate:3") ? 4 : -1;
                case GeneType.Effector: return g.Action == 4 ? 10 : -1;
                case GeneType.Stimulus: return g.Stim == 4 ? 10 : -1;
                default: return -1;
            }
        }

        /// <summary>
        /// Singles out genes on the old immune chemicals 80–95, enzymes 4 and 5, action 4 and the
        /// infection emitter; MakeBody drops every such gene below SLOT_LINK.
        /// </summary>
        private static bool IsOldImmune(Gene g)
        {
            // Chemicals 80 through 95 count for half-life, starting-level, stimulus and emitter
            // genes. Reactions and effectors qualify by enzyme or action alone, whatever their
            // chemical.
            bool imm = g.Chem >= 80 && g.Chem < 96;
            switch (g.Type)
            {
                case GeneType.HalfLife: case GeneType.InitialConcentration: return imm;
                case GeneType.Reaction: return g.Enz == 4 || g.Enz == 5;
                case GeneType.Effector: return g.Action == 4;
                case GeneType.Stimulus: return imm;
                case GeneType.Emitter: return g.Locus == "infection" || imm;
                default: return false;
            }
        }

        /// <summary>
        /// Rewrites built chromosomes in place and skips null ones. Some genes are matched by slot
        /// and content, others by content alone. The multiplications run on every call, so a second
        /// call would raise those half-lives a hundredfold and the gain ninefold, before the caps.
        /// </summary>
        internal static void FormEnergy(Chromosome[] chroms)
        {
            for (int c = 0; c < chroms.Length; c++)
            {
                Chromosome ch = chroms[c];
                if (ch == null) continue;
                for (int i = 0; i < ch.Genes.Count; i++)
                {
                    Allele al = ch.Genes[i];
                    Gene g = al.Gene;
                    // Every reducing rate:1 receptor on chemical 2 loses its threshold, whatever
                    // its slot; body slot 368 is one such gene.
                    if (g.Type == GeneType.Receptor && g.Chem == 2 && g.Locus == "rate:1" && g.Reduces) g.Threshold = 0;
                    // The cap keeps the half-life within 65535; for example, 7000 would become
                    // 65535 instead of 70000.
                    if (g.Type == GeneType.HalfLife && g.Chem == 2) g.HalfLife = Math.Min(65535, g.HalfLife * 10);
                    // These three tests together move slot 304's glycogen stock, 345's output and
                    // 346's input onto chemical 207. Once 304's chemical is 207, its test no
                    // longer matches.
                    if (al.Slot == 304 && g.Type == GeneType.InitialConcentration && g.Chem == 46) g.Chem = 207;
                    if (al.Slot == 345 && g.Type == GeneType.Reaction && g.Enz == 10) g.Out = new[] { new[] { 207, 1 } };
                    if (al.Slot == 346 && g.Type == GeneType.Reaction && g.Enz == 11) g.In = new[] { new[] { 207, 1 } };
                    // WATER's half-life from slot 309 rises tenfold; for example, 500 becomes
                    // 5000.
                    if (g.Type == GeneType.HalfLife && g.Chem == 41) g.HalfLife = Math.Min(65535, g.HalfLife * 10);
                    // Triples the gain with a cap of 255: 70 becomes 210, and 90 would give 270,
                    // which is cut to 255.
                    if (al.Slot == 332 && g.Type == GeneType.Emitter && g.Chem == 32 && g.Locus == "waterDeficit") g.Gain = Math.Min(255, g.Gain * 3);
                }
            }
        }

        /// <summary>
        /// Retunes the genes of built chromosomes in place and skips null chromosomes. Every step,
        /// including both removals, touches only slots below SLOT_BODY, so the body genes at 288
        /// and up stay as the body blocks wrote them.
        /// </summary>
        internal static void MakeBody(Chromosome[] chroms)
        {
            for (int c = 0; c < chroms.Length; c++)
            {
                Chromosome ch = chroms[c];
                if (ch == null) continue;
                // Removes clock emitters and stimulus-0 genes on chemical 1. Both removals run
                // before the retune loops, so removed genes are never adjusted.
                ch.Genes.RemoveAll(a => a.Slot < SLOT_BODY && ((a.Gene.Type == GeneType.Emitter && a.Gene.Locus == "clock" && a.Gene.Chem == 1) || (a.Gene.Type == GeneType.Stimulus && a.Gene.Stim == 0 && a.Gene.Chem == 1)));
                // Old immune genes are removed only below SLOT_LINK, so link genes such as slot
                // 268's infection emitter survive and are retargeted below.
                ch.Genes.RemoveAll(a => a.Slot < SLOT_LINK && IsOldImmune(a.Gene));
                foreach (Allele al in ch.Genes)
                {
                    Gene g = al.Gene;
                    if (al.Slot >= SLOT_BODY) continue;
                    // Widens the stages to every life stage for enzymes 2 and 3 and for rate:1–3
                    // receptors. The glycogenDeficit emitter of Norvanor.TfId(12) also loses its
                    // cis gate.
                    if (g.Type == GeneType.Reaction && (g.Enz == 2 || g.Enz == 3)) g.Header.Stages = new[] { "*" };
                    if (g.Type == GeneType.Receptor && (g.Locus == "rate:1" || g.Locus == "rate:2" || g.Locus == "rate:3")) g.Header.Stages = new[] { "*" };
                    if (g.Type == GeneType.Emitter && g.Chem == Norvanor.TfId(12) && g.Locus == "glycogenDeficit") { g.Header.Stages = new[] { "*" }; g.Header.HasCis = false; }
                }
                foreach (Allele al in ch.Genes)
                {
                    Gene g = al.Gene;
                    // Enzyme-1 reactions now yield two units for each output entry on chemical 2.
                    // A null Out is skipped.
                    if (al.Slot < SLOT_BODY && g.Type == GeneType.Reaction && g.Enz == 1 && g.Out != null)
                        for (int k = 0; k < g.Out.Length; k++)
                            if (g.Out[k][0] == 2) g.Out[k][1] = 2;
                }
                foreach (Allele al in ch.Genes)
                {
                    Gene g = al.Gene;
                    if (al.Slot < SLOT_BODY)
                    {
                        if (g.Type == GeneType.Organ)
                        {
                            // Organs 0 and 1 take clock rates from BodyTune.CLOCK, as the body
                            // organs do. Organ 2, such as link slot 283, gets four times its clock
                            // rate capped at 255 (6 becomes 24) and full life force.
                            if (g.Id == 0 || g.Id == 1) g.ClockRate = BodyTune.CLOCK[g.Id];
                            else if (g.Id == 2) { g.ClockRate = Math.Min(255, g.ClockRate * 4); g.LifeForce = 255; }
                        }
                        else
                        {
                            // Non-organ genes move to the organ BodyOrganOf picks and keep their
                            // own when it returns -1.
                            int o = BodyOrganOf(g);
                            if (o >= 0) g.Header.Organ = o;
                        }
                    }
                }
            }
        }

        /// <summary> The pair-bond link. </summary>
        private static void LinkBlock(FounderBlock b)
        {
            // TF ids of chemicals 37, 38 and 39. Chemicals 37 and 38 get half-lives at 280 and
            // 281; chemical 39 is made by slot 284 and decays at 285.
            int ages = Norvanor.CHEM.TfOf(37), sex = Norvanor.CHEM.TfOf(38), preg = Norvanor.CHEM.TfOf(39);
            var ALL = new[] { "*" };
            var GROWN = new[] { "adolescent", "youth", "adult", "old", "senile" };
            // Fills slots 261 through 287 in order, from SLOT_LINK to LINK_LAST, starting with
            // half-lives and drives for chemicals 33 and 34.
            b.Add(SLOT_LINK, 2, new Gene { Type = GeneType.HalfLife, Chem = 33, HalfLife = 900 + b.D(0, 300), Header = GeneHeader.Mk(ALL, 0) });
            b.Add(262, 2, new Gene { Type = GeneType.Drive, Chem = 33, Gain = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(263, 2, new Gene { Type = GeneType.HalfLife, Chem = 34, HalfLife = 1200 + b.D(0, 400), Header = GeneHeader.Mk(ALL, 0) });
            b.Add(264, 2, new Gene { Type = GeneType.Drive, Chem = 34, Gain = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(265, 2, new Gene { Type = GeneType.HalfLife, Chem = 36, HalfLife = 1500 + b.D(0, 500), Header = GeneHeader.Mk(ALL, 0) });
            // These chemical-36 emitters work only on GROWN stages and are gated on the ages TF.
            // Slot 269 then emits chemical 33 at the TF locus of 36.
            b.Add(266, 2, new Gene { Type = GeneType.Emitter, Locus = "lifeStage", Chem = 36, Mode = "analog", Gain = 7 + b.D(0, 3), Threshold = 64, Header = GeneHeader.Mk(GROWN, 0).WithCis(ages, 1, 20) });
            b.Add(267, 2, new Gene { Type = GeneType.Emitter, Locus = "glycogen", Chem = 36, Mode = "analog", Gain = 3 + b.D(0, 2), Threshold = 60, Header = GeneHeader.Mk(GROWN, 0).WithCis(ages, 1, 20) });
            b.Add(268, 2, new Gene { Type = GeneType.Emitter, Locus = "infection", Chem = 36, Mode = "analog", Gain = 3 + b.D(0, 2), Threshold = 40, FlagInvert = true, Header = GeneHeader.Mk(GROWN, 0).WithCis(ages, 1, 20) });
            b.Add(269, 2, new Gene { Type = GeneType.Emitter, Locus = "tf:" + Norvanor.CHEM.TfOf(36), Chem = 33, Mode = "analog", Gain = 14 + b.D(0, 6), Threshold = 60, Header = GeneHeader.Mk(ALL, 0).WithCis(ages, 1, 20) });
            // Stimulus 22 removes up to 255 of chemical 33; stimuli 22–26 move chemicals 13, 34,
            // 20 and 36. Stimulus 24 adds 34 and stimulus 23 lowers it.
            b.Add(270, 8, new Gene { Type = GeneType.Stimulus, Stim = 22, Chem = 33, Amount = 255, Reduces = true, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(271, 8, new Gene { Type = GeneType.Stimulus, Stim = 22, Chem = 13, Amount = 50 + b.D(0, 20), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(272, 8, new Gene { Type = GeneType.Stimulus, Stim = 24, Chem = 13, Amount = 110 + b.D(0, 30), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(273, 8, new Gene { Type = GeneType.Stimulus, Stim = 24, Chem = 34, Amount = 90 + b.D(0, 30), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(274, 8, new Gene { Type = GeneType.Stimulus, Stim = 23, Chem = 34, Amount = 60 + b.D(0, 20), Reduces = true, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(275, 8, new Gene { Type = GeneType.Stimulus, Stim = 23, Chem = 13, Amount = 20 + b.D(0, 10), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(276, 8, new Gene { Type = GeneType.Stimulus, Stim = 26, Chem = 13, Amount = 30 + b.D(0, 10), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(277, 8, new Gene { Type = GeneType.Stimulus, Stim = 26, Chem = 20, Amount = 40 + b.D(0, 10), Reduces = true, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(278, 8, new Gene { Type = GeneType.Stimulus, Stim = 25, Chem = 36, Amount = 16 + b.D(0, 8), Reduces = false, Verdict = 128, Header = GeneHeader.Mk(GROWN, 0) });
            b.Add(279, 2, new Gene { Type = GeneType.Emitter, Locus = "youngNeed", Chem = 34, Mode = "analog", Gain = 30 + b.D(0, 15), Threshold = 20, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(280, 11, new Gene { Type = GeneType.HalfLife, Chem = 37, HalfLife = 600 + b.D(0, 100), Header = GeneHeader.Mk(ALL, 0) });
            b.Add(281, 11, new Gene { Type = GeneType.HalfLife, Chem = 38, HalfLife = 8, Header = GeneHeader.Mk(ALL, 0) });
            // This starting level for chemical 40 is the value LitterOf divides by 160.
            b.Add(282, 11, new Gene { Type = GeneType.InitialConcentration, Chem = 40, Value = 80 + b.D(0, 16), Header = GeneHeader.Mk(ALL, 0) });
            // A female-only organ 2, gated on chemical 38's TF at level 128. It sits below
            // SLOT_BODY, so MakeBody later quadruples its clock rate.
            var visionHdr = GeneHeader.Mk(ALL, 0).WithCis(sex, 0, 128); visionHdr.Sex = "F";
            b.Add(283, 12, new Gene { Type = GeneType.Organ, Id = 2, LifeForce = 200, AtpDamage = 4 + b.D(0, 4), ClockRate = 5 + b.D(0, 2), Header = visionHdr });
            // A female-only reaction that turns chemical 24 into 39 on header organ 2, gated on
            // 39's own TF with 1 and level 200.
            var convHdr = GeneHeader.Mk(ALL, 2).WithCis(preg, 1, 200); convHdr.Sex = "F";
            b.Add(284, 12, new Gene { Type = GeneType.Reaction, Enz = 0, In = new[] { new[] { 24, 1 } }, Out = new[] { new[] { 39, 1 } }, Rate = 12 + b.D(0, 6), Header = convHdr });
            b.Add(285, 12, new Gene { Type = GeneType.HalfLife, Chem = 39, HalfLife = 20000, Header = GeneHeader.Mk(ALL, 0) });
            // Acts 6 and 7 close the link block at 286 and at LINK_LAST, 287.
            b.Add(286, 6, new Gene { Type = GeneType.Act, Action = 6, Gain = 128, Header = GeneHeader.Mk(ALL, 0) });
            b.Add(LINK_LAST, 6, new Gene { Type = GeneType.Act, Action = 7, Gain = 128, Header = GeneHeader.Mk(ALL, 0) });
        }

        /// <summary>
        /// Litter size is 1 plus chemical 40's starting level divided by 160, using integer
        /// division, taken from the first matching InitialConcentration gene. A null genome, or one
        /// without such a gene, gives 1. For example, a level of 90 gives 1, 160 gives 2 and 330
        /// gives 3.
        /// </summary>
        public static int LitterOf(Genome g)
        {
            if (g == null) return 1;
            int v = 160;
            for (int i = 0; i < g.Genes.Count; i++)
            {
                Gene x = g.Genes[i];
                if (x.Type == GeneType.InitialConcentration && x.Chem == 40) return 1 + x.Value / v;
            }
            return 1;
        }
    }
}

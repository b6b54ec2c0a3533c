/*
 * Defines the ids of the body's own chemicals and builds their name table and founder genes. FIXED
 * holds one row per chemical: sixteen generated pain rows, prepended by WithSheet, then the taste,
 * blood, clotting, mend and relief rows. Names merges FIXED with BodyRows.Chems into a 512-slot
 * table that is cached after the first call; Name and IdOf consult the base names for ids below 64
 * before it. Founders emits a chemical gene for each row and three starting concentrations. Each
 * gene goes on the chromosome and maker that ChromOf and MakerOf derive from the id, after a moved
 * id is mapped back to its home id.
 */
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The body's own chemicals (pain sheet, tastes, blood, clotting, mend,
    /// relief signals): their names, chromosome and maker placement, and
    /// their founder genes.
    /// </summary>
    public static class BodyChem
    {
        /// <summary>
        /// Ids 384 to 392 are moved ids, so the four tastes and BLOOD are relocated from lower
        /// slots listed in MOVED_FROM.
        /// </summary>
        public const int MOVED = 384;
        public const int TASTE_BITTER = 384;
        public const int TASTE_SWEET = 385;
        public const int TASTE_SALT = 386;
        public const int TASTE_SOUR = 387;
        public const int BLOOD = 392;
        public const int CLOTTING = 113;
        public const int FIBRIN = 114;
        public const int MEND = 240;
        public const int ADIPOSE = 207;
        /// <summary>
        /// The pain sheet takes ids 256 to 271: cell i covers region i &gt;&gt; 2 and kind i &amp;
        /// 3, so id 262 (i = 6) is region 1, kind 2.
        /// </summary>
        public const int NOCI_FIRST = 256;
        public const int NOCI_CELLS = 16;
        public const int RELIEF_LEVEL = 272;
        public const int HURT = 273;
        public const int ENDORPHIN = 274;
        public const int BLOCKER = 275;
        public const int INFLAMMATION = 276;
        public const int REFLEX = 277;
        public const int WORLD_VENOM = 294;
        public const int WORLD_EASE = 299;

        /// <summary>
        /// The range runs to 287, so the relief chemicals at 272 to 277 share the pain sheet's
        /// chromosome 9 and maker 28.
        /// </summary>
        private const int NOCI_LAST = 287;
        /// <summary>
        /// Ids 96 to 255 are split into bands of 16 that pick a chromosome and a maker.
        /// </summary>
        private const int BAND_FIRST = 96, BAND_LAST = 255;
        /// <summary>
        /// Slot count of the name table, first id named by this table, and ATP's base id.
        /// </summary>
        private const int CHEM_SLOTS = 512, BASE_CHEMS = 64, ATP = 2;

        /// <summary>
        /// Indexed by id - MOVED, so BLOOD (392, index 8) has home slot 112.
        /// </summary>
        private static readonly int[] MOVED_FROM = new[] { 96, 97, 98, 99, 100, 101, 102, 104, 112 };
        /// <summary>
        /// Indexed by band (home id - 96) / 16; the ten entries cover 96 to 255.
        /// </summary>
        private static readonly int[] CHROM_BY_BAND = new[] { 9, 2, 1, 3, 4, 5, 7, 8, 19, 6 };
        private static readonly int[] MAKER_BY_BAND = new[] { 28, 22, 17, 7, 26, 10, 8, 11, 37, 4 };

        /// <summary>Rows: id, name, class, energy, toxic organ, harm, half-life, travel, taste.</summary>
        private static readonly object[][] FIXED = WithSheet(new object[][]
        {
            new object[] { TASTE_BITTER, "bitter taste", 3, 0, -1, 0, 30, 1, 0 },
            new object[] { TASTE_SWEET, "sweet taste", 3, 0, -1, 0, 30, 1, 0 },
            new object[] { TASTE_SALT, "salt taste", 3, 0, -1, 0, 30, 1, 0 },
            new object[] { TASTE_SOUR, "sour taste", 3, 0, -1, 0, 30, 1, 0 },
            new object[] { BLOOD, "blood", 8, 0, -1, 0, 30000, 0, 3 },
            new object[] { CLOTTING, "clotting factor", 2, 0, -1, 0, 600, 0, 0 },
            new object[] { FIBRIN, "fibrin", 8, 0, -1, 0, 300, 1, 0 },
            new object[] { MEND, "mend", 2, 0, -1, 0, 3000, 0, 0 },
            new object[] { RELIEF_LEVEL, "relief level", 3, 0, -1, 0, 12, 1, 0 },
            new object[] { HURT, "hurt", 3, 0, -1, 0, 24, 1, 0 },
            new object[] { ENDORPHIN, "endorphin", 2, 0, -1, 0, 160, 0, 0 },
            new object[] { BLOCKER, "relief blocker", 7, 0, -1, 0, 300, 0, 1 },
            new object[] { INFLAMMATION, "inflammation", 4, 0, -1, 0, 200, 1, 0 },
            new object[] { REFLEX, "reflex signal", 3, 0, -1, 0, 4, 1, 0 },
        });

        private static string[] _names;

        /// <summary>
        /// True for ids 384 to 392, the ones with an entry in MOVED_FROM.
        /// </summary>
        public static bool IsMoved(int id)
        {
            int i = id - MOVED;
            return i >= 0 && i < MOVED_FROM.Length;
        }

        private static int Home(int id)
        {
            if (!IsMoved(id))
            {
                return id;
            }
            return MOVED_FROM[id - MOVED];
        }

        /// <summary>Prepends one pain row per region and kind to the fixed rows.</summary>
        private static object[][] WithSheet(object[][] rest)
        {
            // The sixteen pain rows take a half-life of 12 for kind 0 and 30 for the other kinds.
            object[][] rows = new object[NOCI_CELLS + rest.Length][];
            for (int i = 0; i < NOCI_CELLS; i++)
            {
                rows[i] = new object[] { NOCI_FIRST + i, "pain: " + BodyPart.REGIONS[i >> 2] + ", " + BodyPain.KINDS[i & 3], 3, 0, -1, 0, (i & 3) == 0 ? 12 : 30, 1, 0 };
            }
            for (int i = 0; i < rest.Length; i++)
            {
                rows[NOCI_CELLS + i] = rest[i];
            }
            return rows;
        }

        /// <summary>
        /// Reorders a row into gene order: id, half-life, energy, toxic organ, harm, class, travel,
        /// taste; a toxic organ of -1 is stored as 64.
        /// </summary>
        private static int[] Payload(int id, int cls, int energy, int toxOrgan, int harm, int hl, int travel, int taste)
        {
            return new[] { id, hl, energy, toxOrgan < 0 ? 64 : toxOrgan, harm, cls, travel, taste };
        }

        /// <summary>
        /// Rows from BodyRows.Chems are written after FIXED, so a matching id takes the BodyRows
        /// name.
        /// </summary>
        public static string[] Names()
        {
            if (_names != null)
            {
                return _names;
            }
            string[] names = new string[CHEM_SLOTS];
            for (int i = 0; i < FIXED.Length; i++)
            {
                names[(int)FIXED[i][0]] = (string)FIXED[i][1];
            }
            List<BodyRows.ChemRow> rows = BodyRows.Chems();
            for (int i = 0; i < rows.Count; i++)
            {
                names[rows[i].Id] = rows[i].Name;
            }
            _names = names;
            return names;
        }

        public static string Name(int id)
        {
            // Ids below 64, and ids with no name here, take the base chemical name.
            if (id >= 0 && id < BASE_CHEMS)
            {
                return ChemNames.Name(id);
            }
            string[] names = Names();
            if (id < 0 || id >= names.Length || names[id] == null)
            {
                return ChemNames.Name(id);
            }
            return names[id];
        }

        /// <summary>
        /// Underscores match spaces. The base names are searched first, then "ATP", then the full
        /// table; the first match wins, and -1 means not found.
        /// </summary>
        public static int IdOf(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return -1;
            }
            string key = name.Replace('_', ' ');
            for (int i = 0; i < BASE_CHEMS; i++)
            {
                if (ChemNames.NAMES[i] == key)
                {
                    return i;
                }
            }
            if (key == "ATP")
            {
                return ATP;
            }
            string[] names = Names();
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i] == key)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Adds one gene per chemical and advances slot once for each gene added.
        /// </summary>
        internal static void Founders(FounderBlock block, ref int slot)
        {
            for (int i = 0; i < FIXED.Length; i++)
            {
                object[] row = FIXED[i];
                int id = (int)row[0];
                Gene gene = new Gene
                {
                    Type = GeneType.Chemical,
                    Vals = Payload(id, (int)row[2], (int)row[3], (int)row[4], (int)row[5], (int)row[6], (int)row[7], (int)row[8]),
                    Header = BodyTrack.Hdr(MakerOf(id))
                };
                block.AddTo(slot++, ChromOf(id), gene, false);
            }
            List<BodyRows.ChemRow> rows = BodyRows.Chems();
            for (int i = 0; i < rows.Count; i++)
            {
                BodyRows.ChemRow row = rows[i];
                Gene gene = new Gene
                {
                    Type = GeneType.Chemical,
                    Vals = Payload(row.Id, row.Class, row.Energy, row.ToxOrgan, row.Harm, row.HalfLife, row.Travel, row.Taste),
                    Header = BodyTrack.Hdr(MakerOf(row.Id))
                };
                block.AddTo(slot++, ChromOf(row.Id), gene, false);
            }
            // Starting levels: blood 200 on chromosome 2, mend 40 on chromosome 6 and clotting 40
            // on chromosome 2.
            block.AddTo(slot++, 2, new Gene { Type = GeneType.InitialConcentration, Chem = BLOOD, Value = 200, Header = BodyTrack.Hdr(24) }, false);
            block.AddTo(slot++, 6, new Gene { Type = GeneType.InitialConcentration, Chem = MEND, Value = 40, Header = BodyTrack.Hdr(4) }, false);
            block.AddTo(slot++, 2, new Gene { Type = GeneType.InitialConcentration, Chem = CLOTTING, Value = 40, Header = BodyTrack.Hdr(4) }, false);
        }

        /// <summary>
        /// Maps an id to its home id, then gives 9 for the pain and relief range, a band chromosome
        /// for 96 to 255, and 0 otherwise. For example, sweet taste 385 maps to 97, band 0,
        /// chromosome 9; MEND 240 is band 9, chromosome 6.
        /// </summary>
        public static int ChromOf(int id)
        {
            id = Home(id);
            if (id >= NOCI_FIRST && id <= NOCI_LAST)
            {
                return 9;
            }
            if (id < BAND_FIRST || id > BAND_LAST)
            {
                return 0;
            }
            int band = (id - BAND_FIRST) / NOCI_CELLS;
            if (band < 0 || band >= CHROM_BY_BAND.Length)
            {
                return 0;
            }
            return CHROM_BY_BAND[band];
        }

        /// <summary>
        /// Fixed chemicals are matched before the home-id mapping, so the tastes get 31 rather than
        /// their home band's maker.
        /// </summary>
        private static int MakerOf(int id)
        {
            if (id == MEND || id == CLOTTING)
            {
                return 4;
            }
            if (id == BLOOD)
            {
                return 24;
            }
            if (id >= TASTE_BITTER && id <= TASTE_SOUR)
            {
                return 31;
            }
            if (id >= NOCI_FIRST && id <= NOCI_LAST)
            {
                return 28;
            }
            id = Home(id);
            // For example, FIBRIN 114 gives band 1 and maker 22; a band outside the table gives 1.
            int band = (id - BAND_FIRST) / NOCI_CELLS;
            if (band < 0 || band >= MAKER_BY_BAND.Length)
            {
                return 1;
            }
            return MAKER_BY_BAND[band];
        }
    }
}

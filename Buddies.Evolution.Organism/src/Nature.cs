namespace Buddies.Evolution.Organism
{
    // Seed nature packet: materials, roaming, cache, disposition, storage.
    // One packet; life maps these to intake, records, biome tone, and memory.
        public sealed class Nature
    {
        // ---- the lived-in biological layout ----
        // Nature/biome read the middle of the hex seed window.
        public const int BIOME_0 = 62;
        public const int BIOME_1 = 64;
        public const int BIOMES = 64;
        private const uint NATURE_SALT = 0x4E17C3A1u;
        // One frozen read spot for the per-buddy personality hex.
        public const int PERSONALITY = 49;
        public int FavSpeciesPick, FavFamPick, Group, Hunt, Cache, FavFam, FavSpecies, MemCap, Loves, Dislikes;
        public bool LovesPond, LovesStream;
        public string Personality = "";

        private static uint Hs(string seed, uint salt)
        {
            uint h = 0x811C9DC5u ^ salt;
            if (seed != null) for (int i = 0; i < seed.Length; i++) { h ^= seed[i]; h *= 0x01000193u; }
            // FNV-1a 32-bit over the characters, with the salt mixed into the offset basis, then
            // finalised by Fmix32.
            return Rng.Fmix32(h);
        }

        public static Nature Of(Sim sim)
        {
            if (sim == null) return new Nature();
            // Fixed from creation, so cache it on the sim.
            // The styles come from nature/body records; biology bytes remain
            // for identity and genetics.
            if (sim.NatureCache != null) return sim.NatureCache;
            Nature n = OfSeed(sim.GenomeSeed);
            int[] body = BodyNature.Of(sim);
            if (body != null) { BodyNature.Apply(n, body); BodyNature.ApplyTaste(sim, body); }
            sim.NatureCache = n;
            return n;
        }

        // OfSeed() without a Sim. Pure function of the seed.
        public static Nature OfSeed(string seed)
        {
            Nature n = new Nature();
            string hex = Rng.NormHex(seed ?? "");
            // Reads two hex digits (indices 62 and 63), giving a value from 0 to 255. Digits
            // missing from a short seed are skipped.
            int b0 = 0; for (int k = BIOME_0; k < BIOME_1 && k < hex.Length; k++) b0 = b0 * 16 + Rng.HexVal(hex[k]);
            // For example, b0 = 0x9A = 154. Then 154 % 64 = 26, and 26 / 16 = 1, which is crystal.
            n.Group = (b0 % 64) / 16;        // 0..3 = GROUPS order
            if (n.Group < 0 || n.Group > 3) n.Group = 0;
            // A hex string of 49 characters or fewer is always BALANCED. Longer ones take the
            // digit modulo 4.
            n.Personality = (hex.Length > PERSONALITY) ? PERSONALITIES[Rng.HexVal(hex[PERSONALITY]) % PERSONALITIES.Length] : "BALANCED";
            switch (n.Personality)
            {
                case "AGGRESSIVE": n.Hunt = 0; break;
                case "DEFENSIVE": n.Hunt = 1; break;
                case "TACTICAL": n.Hunt = 2; break;
                default: n.Hunt = 3; break;
            }
            // The hidden storage style: hoarders win most often among defenders and tacticians, but never always.
            uint nh = Hs(hex, NATURE_SALT);
            bool hoarderHome = n.Hunt == 1 || n.Hunt == 2;
            // Hunt 1 or 2 makes a cache on two of the three residues, and the others on one, so
            // about 2/3 versus 1/3.
            n.Cache = (nh % 3) < (uint)(hoarderHome ? 2 : 1) ? 1 : 0;
            // Non-overlapping bit windows feed each pick, so the choices vary independently.
            n.FavSpeciesPick = (int)(((nh >> 4) % (uint)FAV_SPECIES[n.Group].Length));
            n.FavFamPick = (int)(((nh >> 9) % (uint)FAV_FAM[n.Group].Length));
            Favourites(n);
            // MemCap ranges from 6 to 12.
            n.MemCap = 6 + (int)(((nh >> 13) % 7u));
            n.Loves = LOVES[n.Group];
            n.Dislikes = DISLIKES[n.Group];
            n.LovesPond = n.Group == 0;
            n.LovesStream = n.Group == 3;
            return n;
        }

        public static Nature OfSeedHash(string seed) { return OfSeed(seed); }


        // Tone keys per group, in GROUPS order.
        public static readonly int[] LOVES = { 24, 96, 129, 18 };
        public static readonly int[] DISLIKES = { 128, 128, 72, 64 };
        public static readonly string[] GROUPS = { "abyssal", "crystal", "volcanic", "digital" };
        // Favourite prey and den rows per group. Do not rebalance them opportunistically.
        private static readonly int[][] FAV_SPECIES = { new[] { 8, 4, 5 }, new[] { 1, 5, 0 }, new[] { 2, 3, 4 }, new[] { 0, 7, 3 } };
        private static readonly int[][] FAV_FAM = { new[] { 2, 1 }, new[] { 3, 2 }, new[] { 1, 0 }, new[] { 3, 0 } };
        // The personality words.
        public static readonly string[] PERSONALITIES = { "AGGRESSIVE", "DEFENSIVE", "TACTICAL", "BALANCED" };

        // ---- the favourites ----

        public static void Favourites(Nature n)
        {
            // Takes the pick modulo the row length again, so picks set later (for instance by
            // BodyNature) cannot go out of bounds.
            int[] row = FAV_SPECIES[n.Group]; n.FavSpecies = row[n.FavSpeciesPick % row.Length];
            row = FAV_FAM[n.Group]; n.FavFam = row[n.FavFamPick % row.Length];
        }

        // "group -- what it loves -- how it hunts -- a cache style"

        public string Words(int theme)
        {
            string l = Group == 0 ? "loves the rain" : Group == 1 ? "loves the snow" : Group == 2 ? "loves the sun" : "loves the storm";
            string h = Hunt == 0 ? "a chaser" : Hunt == 1 ? "a watcher" : Hunt == 2 ? "a stalker" : "a bit of everything";
            // Cache must stay a valid index into CacheStyle.KEYS.
            return GROUPS[Group] + " -- " + l + " -- " + h + " -- a " + CacheStyle.KEYS[Cache];
        }

        // The wilds theme is group + 1 when the buddy is at home.
        public bool AtHome(ValeShared v)
        {
            // Wilds themes number the groups from 1, leaving 0 for no group.
            return v != null && v.Wilds != null && v.Wilds.Theme == Group + 1;
        }
    }
}

using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;

namespace Buddies.Data.Market
{
    /// <summary>
    /// The open market's economy numbers and the curator's day plan - ONE pure plan. Splitting
    /// the buddy / deal / pack prices across two places would be a bug waiting for the two to
    /// drift apart, so the formulas here mirror the client's, value for value.
    ///
    /// Pure - no I/O, no singleton state, no clock. The one bit of non-determinism (choosing a
    /// FRESH, never-seen buddy) injects its randomness through `FreshSeed(Random)` so every test
    /// can pin it. All buddy numbers come from `Entity.GenerateComplexEntity(seed)`.
    /// </summary>
    public static class MarketRules
    {
        /// <summary>Archive slots a brand-new account starts with, and the most a pack can ever reach.</summary>
        public const int CapacityBase = 50;
        /// <summary>
        /// CapacityBase and CapacityMax leave room for 50 slots bought on top of the base.
        /// </summary>
        public const int CapacityMax = 100;

        /// <summary>The price that splits the cheaper wardrobe pieces from the dearer ones (the
        /// surplus and sealed caches).</summary>
        public const int PIECE_COST_HIGH = 900;

        /// <summary>Buddies offered each day.</summary>
        public const int OfferSlots = 4;

        // ---- the rarity ladder and the client's own math ---------------------------------------

        /// <summary>`rarityIndex` from index.html: where a buddy's rarity sits on the
        /// Uncommon..Transcendent ladder, 0 when it is not on it.</summary>
        public static int RarityIndex(Entity e)
        {
            // IndexOf gives -1 when the rarity is off the ladder, and that is clamped to 0, so an
            // off-ladder rarity scores the same as the first rung.
            return Math.Max(0, Array.IndexOf(Tables.RARITIES_GEN2, e.Rarity));
        }

        /// <summary>
        /// The BUY price of a market buddy - `offerPrice` in index.html, x3 for the Bits economy.
        /// </summary>
        public static int OfferPrice(Entity e)
        {
            // The stat sum is integer-divided before the x3. For example, index 2 with Atk, Def
            // and Spd each 30 gives (80+84+10)*3 = 522.
            return (80 + RarityIndex(e) * 42 + (e.Stats.Atk + e.Stats.Def + e.Stats.Spd) / 9) * 3;
        }

        /// <summary>
        /// What a buddy is WORTH - `catExtractValue` in index.html, x3 for the Bits economy.
        /// Every deal is priced from this.
        /// </summary>
        public static int ExtractValue(Entity e)
        {
            // Spd is left out, and the division truncates. For example, index 2 with Atk 30 and
            // Def 30 gives (20+36+7)*3 = 189.
            return (20 + RarityIndex(e) * 18 + (e.Stats.Atk + e.Stats.Def) / 8) * 3;
        }

        /// <summary>`curatorPrice` - what the Curator charges: 2.4 times the buddy's worth, at least 30.</summary>
        public static int CuratorPrice(Entity e) { return Math.Max(30, JsRound(ExtractValue(e) * 2.4)); }

        /// <summary>
        /// What EXTRACTING a buddy pays - an eighth of its worth, at least 1.
        /// </summary>
        public static int ExtractPay(Entity e) { return Math.Max(1, JsRound(ExtractValue(e) * 0.125)); }

        /// <summary>
        /// A pack's price on the curator's own shelf: 70% of the summed catalogue, at least 60.
        /// </summary>
        public static int CuratorPackPrice(int sum) { return Math.Max(60, JsRound(sum * 0.7)); }

        /// <summary>The base of a deal: twice the buddy's worth.</summary>
        public static int DealBase(Entity e) { return ExtractValue(e) * 2; }
        /// <summary>Exclusivity discount (the client's
        /// `bp.price = Math.max(20, Math.round(basePrice * 0.5))`): half the deal base.</summary>
        public static int DealPrice(Entity e) { return Math.Max(20, JsRound(DealBase(e) * 0.5)); }

        /// <summary>The deal price from a buddy's worth alone.</summary>
        public static int DealPriceOfExtract(int extractValue) { return Math.Max(20, JsRound(extractValue * 2 * 0.5)); }

        // ---- parity overloads ------------------------------------------------------------------
        // A server seed names ONE buddy outright, so parity is against the entity the client
        // builds from the same string - no inverse search needed, and no trust placed in the
        // seed beyond the formulas themselves.

        public static int DealPrice(string seed) { return DealPrice(Entity.GenerateComplexEntity(seed)); }
        /// <summary>
        /// Each overload rebuilds the entity from the seed, so a caller pricing one seed several
        /// ways generates it several times.
        /// </summary>
        public static int OfferPrice(string seed) { return OfferPrice(Entity.GenerateComplexEntity(seed)); }
        public static int ExtractValue(string seed) { return ExtractValue(Entity.GenerateComplexEntity(seed)); }
        public static int CuratorPrice(string seed) { return CuratorPrice(Entity.GenerateComplexEntity(seed)); }
        public static int ExtractPay(string seed) { return ExtractPay(Entity.GenerateComplexEntity(seed)); }
        /// <summary>
        /// Rarity is the ladder index, on the same 0..7 scale as WeightedTier's result.
        /// </summary>
        public static int Rarity(string seed) { return RarityIndex(Entity.GenerateComplexEntity(seed)); }

        // ---- JS numerics -----------------------------------------------------------------------

        /// <summary>`Math.round` - round half AWAY from zero for the positives everything here is.</summary>
        public static int JsRound(double x) { return (int)JsMath.Round(x); }

        // ---- the seed plan ---------------------------------------------------------------------

        /// <summary>The lowercase hex SHA-256 of the text's UTF-8 bytes.</summary>
        public static string Sha(string text)
        {
            // The SHA256 instance is disposed on every call. Nothing is cached, which keeps the
            // class free of state.
            using (SHA256 h = SHA256.Create())
            {
                byte[] d = h.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in d) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Each hash in this class uses its own prefix, so the soul can never equal an offer, deal
        /// or pack hash of the same text.
        /// </summary>
        public static string AccountSoul(string uid) { return Sha("BUDDIES_CURATOR_SOUL|" + uid); }

        /// <summary>Per-tier /1000 weights over the eight tiers, UNCOMMON..TRANSCENDENT.</summary>
        public static readonly int[] RarityWeights10 = { 520, 260, 120, 60, 24, 9, 5, 2 };

        /// <summary>
        /// The tier draw: a /1000 roll against the cumulative `RarityWeights10`.
        /// </summary>
        public static int WeightedTier(uint r)
        {
            // n is in 0..999 and the weights sum to exactly 1000. For example, n = 850 passes 520
            // and 780 and stops at 900, giving tier 2.
            int n = (int)(r % 1000);
            int acc = 0;
            for (int t = 0; t < RarityWeights10.Length; t++)
            {
                acc += RarityWeights10[t];
                if (n < acc) return t;
            }
            // This is reached only if the weights sum to less than 1000.
            return RarityWeights10.Length - 1;
        }

        /// <summary>Eight hex digits from position `at` as an unsigned 32-bit value.</summary>
        public static uint U32(string hex, int at)
        {
            // It needs eight hex digits at positions at..at+7 and throws if they are missing or
            // not hex.
            return uint.Parse(hex.Substring(at, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The seed the Curator SELLS at shelf slot i today: a weighted tier rolled from a hash of
        /// its own, then the first of ten hashed draws whose rarity lands on that tier, or the
        /// lowest-rarity draw when none does.
        /// </summary>
        public static string OfferSeed(string soul, string day, int slot)
        {
            // The roll is fixed by soul, day and slot, so the same account sees the same shelf all
            // day.
            int tier = WeightedTier(U32(Sha("BUDDIES_MARKET_TIER|" + soul + "|" + day + "|" + slot), 0));
            string best = null; int bestRarity = int.MaxValue;
            for (int k = 0; k < 10; k++)
            {
                string seed = Sha("BUDDIES_MARKET|" + soul + "|" + day + "|" + slot + "|" + k);
                int rarity = Rarity(seed);
                // A draw on the target tier returns at once. Otherwise the lowest rarity is kept,
                // with ties going to the earlier draw.
                if (rarity == tier) return seed;
                if (rarity < bestRarity) { bestRarity = rarity; best = seed; }
            }
            return best;
        }

        /// <summary>Today's deal seed for an account.</summary>
        public static string DealSeed(string soul, string day) { return Sha("BUDDIES_DEAL|" + soul + "|" + day); }

        /// <summary>
        /// Today's SPECIAL PACK: one of the three packs is discounted by 15, 20 or 25%, both
        /// chosen by the day's hash.
        /// </summary>
        public static void PackSpecial(string day, out string pack, out int off)
        {
            string h = Sha("BUDDIES_PACK_SPECIAL|" + day);
            // The first two hex digits pick the pack and the next two pick the discount, so the
            // same day always gets the same special.
            pack = Packs[int.Parse(h.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) % 3];
            off  = SpecialOff[int.Parse(h.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) % 3];
        }

        /// <summary>What a pack costs TODAY: `MarketItems.PriceOf`, reduced for the day's special pack.</summary>
        public static int PackPrice(string pack, string day)
        {
            int price = MarketItems.PriceOf("pack:" + pack);
            string sp; int off;
            PackSpecial(day, out sp, out off);
            // For example, a "crate" special at 15% off gives 1950 * 85 / 100 = 1657.5, which
            // JsRound makes 1658. Any other pack pays full price.
            return sp == pack ? JsRound(price * (100.0 - off) / 100.0) : price;
        }

        public static readonly string[] Packs = { "crate", "triad", "trove" };
        private static readonly int[] SpecialOff = { 15, 20, 25 };

        /// <summary>
        /// The tier roll taken off an unseeded random stream.
        /// </summary>
        public static int WeightedTier(Random r)
        {
            // Next(0, int.MaxValue) fills the low 31 bits, and a second call supplies the top bit.
            return WeightedTier(unchecked((uint)(r.Next(0, int.MaxValue) ^ ((r.Next(0, 2)) << 31))));
        }

        /// <summary>
        /// A fresh, never-seen buddy seed: 32 random bytes as hex, fed its randomness so a test
        /// can pin it.
        /// </summary>
        public static string FreshSeed(Random r)
        {
            byte[] b = new byte[32];
            r.NextBytes(b);
            StringBuilder sb = new StringBuilder(64);
            foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
        public static string ScarceFresh(Random r)
        {
            // This follows the same rule as OfferSeed, but draws from the Random stream instead of
            // hashes, so it cannot be reproduced from the day.
            int tier = WeightedTier(r);
            string best = null; int bestRarity = int.MaxValue;
            for (int k = 0; k < 10; k++)
            {
                string seed = FreshSeed(r);
                int rarity = Rarity(seed);
                if (rarity == tier) return seed;
                if (rarity < bestRarity) { bestRarity = rarity; best = seed; }
            }
            return best;
        }

        /// <summary>
        /// A source seeded from the OS RNG. Used wherever two callers must not see the same
        /// buddy for the same seed.
        /// </summary>
        public static Random NewRandom()
        {
            byte[] b = new byte[4];
            using (RandomNumberGenerator c = RandomNumberGenerator.Create()) c.GetBytes(b);
            // Only 32 bits of OS randomness seed the Random, so the stream is fixed once those
            // four bytes are known.
            return new Random(BitConverter.ToInt32(b, 0));
        }
    }
}

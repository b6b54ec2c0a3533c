using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Buddies.Scan
{
    /// <summary>
    /// The seed mint. Derives a run's soul, sponge, seed and finale as
    /// SHA-256 hex digests, and builds the run's salt.
    /// </summary>
    public static class SeedMint
    {
        /// <summary>
        /// SHA-256 hex of the UTF-8 bytes of s -- the exact byte convention every
        /// digest in this module uses.
        /// </summary>
        public static string Sha256Hex(string s)
        {
            using (SHA256 h = SHA256.Create())
            {
                // Null input hashes the same as the empty string.
                var bytes = h.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                var sb = new StringBuilder(64);
                // Lowercase two-digit hex per byte gives exactly 64 characters.
                foreach (byte b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
        public static string Soul(string substrate)
        {
            return Sha256Hex("SOUL_V30.0|" + substrate);
        }
        public static string Sponge(string soul, string salt, string blob)
        {
            return Sha256Hex("SPONGE_V30.0|" + soul + "|" + salt + "|" + blob);
        }
        public static string Seed(string soul, string salt, string blob)
        {
            // The seed chains through the sponge, so changing soul, salt or blob changes the seed.
            return Sha256Hex("SEED_V30.0|" + soul + "|" + Sponge(soul, salt, blob));
        }
        public static Finale FinaleOf(string soul, string salt)
        {
            // Only the first hex digit's low bit decides: odd gives the compile, even the breach.
            int parity = Convert.ToInt32(Sha256Hex("FINALE_V1|" + soul + "|" + salt).Substring(0, 1), 16) & 1;
            return parity != 0 ? Finale.Compile : Finale.Breach;
        }
        /// <summary>
        /// SCAN_{unixMs}_{collectionCount}_{6hex}.
        /// </summary>
        public static string Salt(long unixMs, int collectionCount, Func<float> rnd)
        {
            var sb = new StringBuilder("SCAN_");
            sb.Append(unixMs.ToString(CultureInfo.InvariantCulture)).Append('_')
              .Append(collectionCount.ToString(CultureInfo.InvariantCulture)).Append('_');
            const string hex = "0123456789abcdef";
            // The Min guards against rnd returning 1.0, which would index 16; rnd must not return
            // a negative.
            for (int i = 0; i < 6; i++) sb.Append(hex[Math.Min(15, (int)(rnd() * 16))]);
            return sb.ToString();
        }
    }
}

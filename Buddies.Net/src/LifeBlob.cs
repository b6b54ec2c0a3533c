using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Net {
    /// <summary>
    /// Cloud life blobs: the save as the CLIENT stores it -- a gzipped JSON blob per
    /// (user, seed) keyed by an SHA-256 the client CHECKS at pull.
    /// </summary>
    public static class LifeBlob
    {
        public const int MaxJsonBytes = 16 * 1024 * 1024;   // guard against a surprising server
        public const int MaxB64 = 1500000;                   // the server's gz cap (cloud_save Put)

        public static string Sha256Hex(byte[] data)
        {
            using (var s = System.Security.Cryptography.SHA256.Create())
            {
                byte[] h = s.ComputeHash(data);
                var sb = new StringBuilder(64);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Build the cloud row payload from an already-gzipped life: base64 + sha + sizes;
        /// null when the row is malformed or the blob is too large.</summary>
        public static CloudLife Up(string seed, byte[] gz, string sha, int jsonBytes, long bio,
            bool alive, string origin)
        {
            if (!J.IsHex64(seed) || gz == null || gz.Length == 0 || !J.IsHex64(sha)) return null;
            string b64 = Convert.ToBase64String(gz);
            // Matches the server's cap, so a row is never built that the server would refuse.
            if (b64.Length > MaxB64) return null;
            return new CloudLife { Seed = seed, Gz = b64, Sha = sha, JsonBytes = Math.Max(0, jsonBytes),
                Bio = Math.Max(0L, bio), Alive = alive, Origin = J.Ascii(origin, 32) };
        }

        /// <summary>Decode a cloud row into a verified world.  Returns null on a sha mismatch, an
        /// oversize blob, or unreadable content (S8/S9: a corrupt local bank never wins silently).</summary>
        public static Sim Accept(CloudLife c, out byte[] gz, out string json, out string why)
        {
            return Accept(c, null, out gz, out json, out why);
        }

        public static Sim Accept(CloudLife c, Func<string, DiploidGenome> parentGenome,
            out byte[] gz, out string json, out string why)
        {
            gz = null; json = null; why = null;
            if (c == null || !J.IsHex64(c.Seed) || !J.IsHex64(c.Sha)) { why = "malformed row"; return null; }
            if (string.IsNullOrEmpty(c.Gz) || c.Gz.Length > MaxB64) { why = "size"; return null; }
            byte[] z;
            try { z = Convert.FromBase64String(c.Gz); } catch (Exception) { why = "not base64"; return null; }
            string text;
            try { text = Gunzip(z); } catch (Exception) { why = "not gzip"; return null; }
            if (text == null) { why = "too large unzipped"; return null; }
            // The hash is taken over the re-encoded unzipped text, so it must match the sha of the
            // JSON's UTF-8 bytes, not of the gzip bytes.
            if (Sha256Hex(Encoding.UTF8.GetBytes(text)) != c.Sha) { why = "checksum"; return null; }
            Sim s = null;
            try { s = Serialize.FromJson(text); } catch (Exception) { s = null; }
            if (s == null) { why = "unreadable life"; return null; }
            // the Graft Guard STAYS A GUARD -- a grafted life must BE what it claims; a failing one
            // is refused HERE, before any bank or pin.
            string why2;
            // The guard runs before gz and json are set, so a refused life gives back no bytes.
            if (!LifeGuard.Legal(s, c.Seed, out why2, parentGenome)) { why = "graft guard: " + why2; return null; }
            gz = z; json = text; return s;
        }

        public static string Gunzip(byte[] raw)
        {
            using (var src = new MemoryStream(raw))
            using (var gz = new GZipStream(src, CompressionMode.Decompress))
            using (var dst = new MemoryStream())
            {
                byte[] buf = new byte[65536]; int r;
                while ((r = gz.Read(buf, 0, buf.Length)) > 0)
                {
                    dst.Write(buf, 0, r);
                    // The size is checked after each chunk, so a gzip bomb stops just past 16 MiB
                    // instead of inflating fully.
                    if (dst.Length > MaxJsonBytes) return null;
                }
                return Encoding.UTF8.GetString(dst.GetBuffer(), 0, (int)dst.Length);
            }
        }

        public static byte[] Gzip(string text)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text ?? "");
            using (var dst = new MemoryStream())
            {
                // leaveOpen keeps dst usable once the gzip stream is disposed, and disposing first
                // flushes the gzip trailer before ToArray.
                using (var gz = new GZipStream(dst, CompressionLevel.Fastest, true))
                    gz.Write(raw, 0, raw.Length);
                return dst.ToArray();
            }
        }
    }
}

using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Buddies.Net
{
    /// <summary>The four keys one pairing key opens: the wire's and the files' cipher and mac keys.</summary>
    public sealed class HomeKeys
    {
        public byte[] WireEnc, WireMac, FileEnc, FileMac;
    }

    /// <summary>What a pairing agreed: its id (16 hex), its key (64 hex) and the four glyphs both
    /// screens show.</summary>
    public sealed class HomePairSecrets
    {
        public string Id = "";
        public string Key = "";
        public int[] Glyphs;
    }

    /// <summary>
    /// The home link's crypto. Pairing is an ECDH (P-256) agreement over 32-byte public keys (the
    /// x coordinate; both signs of y give the same shared x), committed to before the home's key
    /// is seen. Everything after is HMAC-SHA256 and AES-256-GCM under keys derived from the pair key.
    /// </summary>
    public static class HomeCrypto
    {
        static readonly RandomNumberGenerator Rand = RandomNumberGenerator.Create();
        static readonly BigInteger P = BigInteger.Parse("0ffffffff00000001000000000000000000000000ffffffffffffffffffffffff", System.Globalization.NumberStyles.HexNumber);
        static readonly BigInteger B = BigInteger.Parse("05ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b", System.Globalization.NumberStyles.HexNumber);

        public static string Hex(byte[] b)
        {
            if (b == null) return "";
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        static byte[] Unhex(string h)
        {
            if (h == null || (h.Length & 1) != 0) return null;
            var b = new byte[h.Length / 2];
            for (int i = 0; i < b.Length; i++)
            {
                int hi = Nib(h[2 * i]), lo = Nib(h[2 * i + 1]);
                if (hi < 0 || lo < 0) return null;
                b[i] = (byte)(hi * 16 + lo);
            }
            return b;
        }
        static int Nib(char c) { return c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1; }

        public static string HmacHex(byte[] key, string text)
        {
            using (var h = new HMACSHA256(key ?? new byte[0]))
                return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")));
        }

        static byte[] Hmac(byte[] key, string text)
        {
            using (var h = new HMACSHA256(key)) return h.ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>Equal hex strings, compared in fixed time over their length; empty never matches.</summary>
        public static bool SameHex(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a.Length != b.Length) return false;
            int d = 0;
            for (int i = 0; i < a.Length; i++) d |= char.ToLowerInvariant(a[i]) ^ char.ToLowerInvariant(b[i]);
            return d == 0;
        }

        /// <summary>The keys of a 64-hex pairing key; null for anything else (not paired).</summary>
        public static HomeKeys KeysOf(string key64)
        {
            if (!J.IsHex64(key64)) return null;
            byte[] k = Unhex(key64);
            return new HomeKeys
            {
                WireEnc = Hmac(k, "home-wire-enc"), WireMac = Hmac(k, "home-wire-mac"),
                FileEnc = Hmac(k, "home-file-enc"), FileMac = Hmac(k, "home-file-mac"),
            };
        }

        /// <summary>nonce(12) | tag(16) | ciphertext.</summary>
        public static byte[] Encrypt(byte[] key, byte[] plain)
        {
            plain = plain ?? new byte[0];
            var nonce = new byte[12];
            lock (Rand) Rand.GetBytes(nonce);
            var ct = new byte[plain.Length];
            var tag = new byte[16];
            using (var g = new AesGcm(key, 16)) g.Encrypt(nonce, plain, ct, tag);
            var o = new byte[28 + ct.Length];
            Buffer.BlockCopy(nonce, 0, o, 0, 12);
            Buffer.BlockCopy(tag, 0, o, 12, 16);
            Buffer.BlockCopy(ct, 0, o, 28, ct.Length);
            return o;
        }

        /// <summary>The plain bytes, or null when the data is short, damaged or not this key's.</summary>
        public static byte[] Decrypt(byte[] key, byte[] data)
        {
            if (key == null || data == null || data.Length < 28) return null;
            try
            {
                var pt = new byte[data.Length - 28];
                using (var g = new AesGcm(key, 16))
                    g.Decrypt(new ReadOnlySpan<byte>(data, 0, 12), new ReadOnlySpan<byte>(data, 28, pt.Length),
                              new ReadOnlySpan<byte>(data, 12, 16), pt);
                return pt;
            }
            catch (CryptographicException) { return null; }
        }

        /// <summary>A fresh P-256 key pair: the secret (d, then the point it makes) and the 32-byte
        /// public x.</summary>
        public static void NewKeyPair(out byte[] sk, out byte[] pk)
        {
            using (var e = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256))
            {
                ECParameters p = e.ExportParameters(true);
                sk = new byte[96];
                Buffer.BlockCopy(p.D, 0, sk, 0, 32); Buffer.BlockCopy(p.Q.X, 0, sk, 32, 32); Buffer.BlockCopy(p.Q.Y, 0, sk, 64, 32);
                pk = p.Q.X;
            }
        }

        /// <summary>The commitment to a public key, sent before the other side's key is known.</summary>
        public static string CommitOf(string pkHex)
        {
            using (var s = SHA256.Create())
                return Hex(s.ComputeHash(Encoding.UTF8.GetBytes("home-commit|" + (pkHex ?? ""))));
        }

        /// <summary>
        /// Both sides' shared secrets: the phone passes its own secret (phone=true), the home its
        /// own; pkPhone and pkHome are the two public keys in that order either way. Null when a
        /// key is not a point of the curve.
        /// </summary>
        public static HomePairSecrets DerivePair(byte[] sk, string pkPhone, string pkHome, bool asSide)
        {
            if (sk == null || sk.Length != 96 || !J.IsHex64(pkPhone) || !J.IsHex64(pkHome)) return null;
            ECPoint other;
            if (!Point(asSide ? pkHome : pkPhone, out other)) return null;
            byte[] shared;
            try
            {
                using (var mine = ECDiffieHellman.Create())
                {
                    mine.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = Part(sk, 0),
                        Q = new ECPoint { X = Part(sk, 32), Y = Part(sk, 64) } });
                    using (var peer = ECDiffieHellman.Create())
                    {
                        peer.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = other });
                        shared = mine.DeriveRawSecretAgreement(peer.PublicKey);
                    }
                }
            }
            catch (CryptographicException) { return null; }
            byte[] root = Hmac(shared, "home-pair|" + pkPhone + "|" + pkHome);
            string id = Hex(Hmac(root, "id")).Substring(0, 16);
            byte[] g = Hmac(root, "glyphs");
            return new HomePairSecrets
            {
                Id = id, Key = Hex(Hmac(root, "key")),
                Glyphs = new[] { g[0] & 15, g[1] & 15, g[2] & 15, g[3] & 15 },
            };
        }

        /// <summary>A side's key-bound statement that it said the glyphs are the same.</summary>
        public static string SameMac(HomePairSecrets s, string role)
        {
            if (s == null || !J.IsHex64(s.Key)) return "";
            return HmacHex(Unhex(s.Key), "same|" + s.Id + "|" + role);
        }

        static byte[] Part(byte[] b, int at) { var o = new byte[32]; Buffer.BlockCopy(b, at, o, 0, 32); return o; }

        // y from x on y^2 = x^3 - 3x + b (p = 3 mod 4, so a root is rhs^((p+1)/4)).
        static bool Point(string xHex, out ECPoint q)
        {
            q = default(ECPoint);
            byte[] xb = Unhex(xHex);
            var x = new BigInteger(xb, true, true);
            if (x >= P) return false;
            BigInteger rhs = ((BigInteger.ModPow(x, 3, P) - 3 * x + B) % P + P) % P;
            BigInteger y = BigInteger.ModPow(rhs, (P + 1) / 4, P);
            if (BigInteger.ModPow(y, 2, P) != rhs) return false;
            byte[] yb = y.ToByteArray(true, true);
            var y32 = new byte[32];
            Buffer.BlockCopy(yb, 0, y32, 32 - yb.Length, yb.Length);
            q = new ECPoint { X = xb, Y = y32 };
            return true;
        }
    }
}

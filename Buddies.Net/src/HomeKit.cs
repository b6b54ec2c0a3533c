/*
 * Builds and reads the one-line JSON files that a phone and a paired home side exchange: buddy
 * moves and their receipts, custody manifests, postcards, parcels with their receipts, and outfit
 * sets. Each Make method writes an object carrying v, class "H" and a kind, then passes it to
 * Sign. Each Read method passes the text to Open, which checks the mac, decrypts, and checks v,
 * class and kind before the reader validates and clamps every field. The key comes from KeyOf,
 * which gives an empty key unless the stored pairing carries the current pairing version. When
 * HomeCrypto.KeysOf gives no keys, Sign returns the body unchanged and Open parses it as plain
 * JSON. Readers catch their exceptions and report failure through Why.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;

namespace Buddies.Net
{
    /// <summary>
    /// Shared, stateless helpers; the only shared object is the random generator, which is guarded
    /// by a lock.
    /// </summary>
    public static class HomeKit
    {
        /// <summary>
        /// The inner format version: every Make method writes it, and Open refuses any decrypted
        /// object whose v differs.
        /// </summary>
        public const int V = 1;
        /// <summary>
        /// Open compares this against the text's character count, not its byte size, and refuses
        /// longer input before doing any crypto.
        /// </summary>
        public const long MaxFile = 64L * 1024 * 1024;
        /// <summary>
        /// A move with more genome rows than this is refused outright by MakeMove, and ReadMove
        /// fails rather than truncating.
        /// </summary>
        public const int MaxGenomes = 4000;
        /// <summary>
        /// Manifests stop at this many custody lines; unlike moves, extra lines are dropped rather
        /// than failing the file.
        /// </summary>
        public const int MaxLines = 5000;
        public const string MoveExt = ".homemove";
        public const string ReceiptExt = ".homereceipt";
        public const string ManifestExt = ".homemanifest";
        public const string PairExt = ".homepair";
        public const string BoxToHome = "to-home";
        public const string BoxToPhone = "to-phone";
        /// <summary>
        /// Parcel item lists are limited to this many lines; MakeParcel and ReadParcel both fail
        /// the whole parcel above it.
        /// </summary>
        public const int MaxParcelLines = 16;
        /// <summary>
        /// MaxPieces and MaxWorn cap the owned list and the worn map in a looks file, on both the
        /// writing and the reading side.
        /// </summary>
        public const int MaxPieces = 2000;
        public const int MaxWorn = 64;
        public const string ParcelExt = ".homeparcel";
        public const string ParcelReceiptExt = ".homepreceipt";
        public const string LooksExt = ".homelooks";
        public const string PostcardExt = ".homepostcard";
        /// <summary>
        /// One generator shared by all callers; RandomHex locks it around each fill.
        /// </summary>
        static readonly RandomNumberGenerator Rand = RandomNumberGenerator.Create();

        /// <summary>
        /// Eight random bytes become sixteen lowercase hex characters, which is exactly the shape
        /// IsId16 accepts for move and parcel ids.
        /// </summary>
        public static string NewId() { return RandomHex(8); }
        /// <summary>
        /// Produces two lowercase hex digits per byte, so a request for n bytes gives 2n
        /// characters; for example, 8 bytes give 16.
        /// </summary>
        public static string RandomHex(int bytes)
        {
            byte[] b = new byte[bytes];
            lock (Rand) Rand.GetBytes(b);
            StringBuilder sb = new StringBuilder(bytes * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// A null string hashes as the empty string, so this never throws on null.
        /// </summary>
        public static string Sha(string s)
        {
            return LifeBlob.Sha256Hex(Encoding.UTF8.GetBytes(s ?? ""));
        }

        /// <summary>
        /// Accepts only lowercase hex. "00ff00ff00ff00ff" passes, while the same text in uppercase,
        /// or any length other than 16, fails.
        /// </summary>
        public static bool IsId16(string s)
        {
            if (s == null || s.Length != 16) return false;
            foreach (char c in s) { if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false; }
            return true;
        }

        /// <summary>
        /// Expects an even-length hex string; Mac only calls it after J.IsHex64 has accepted the
        /// key, so the input is 64 hex digits and the result is 32 bytes.
        /// </summary>
        static byte[] FromHex(string h)
        {
            byte[] b = new byte[h.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return b;
        }

        /// <summary>
        /// Gives an empty string instead of throwing when the key is not 64 hex digits, so callers
        /// must treat "" as no mac.
        /// </summary>
        public static string Mac(string key64, string text)
        {
            if (!J.IsHex64(key64)) return "";
            using (HMACSHA256 h = new HMACSHA256(FromHex(key64)))
            {
                byte[] m = h.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                StringBuilder sb = new StringBuilder(64);
                foreach (byte x in m) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        // The pairing's public names for the 16 glyphs, as the pair code prints them.
        public static readonly string[] GlyphNames = new string[]
        { "CIRCLE", "SQUARE", "TRIANGLE", "DIAMOND", "STAR", "CROSS", "MOON", "BOLT",
          "HEART", "RING", "WAVE", "LEAF", "EYE", "KEY", "FLAME", "DROP" };

        ///============================= the move and its receipt, sealed and signed

        // The body is sealed under the pairing's key and the whole file is signed.

        static readonly string SealedHead =
            "{\"v\":" + SealedV + ",\"class\":\"H\",\"kind\":\"sealed\",\"box\":\"";
        /// <summary>
        /// This is the version of the outer sealed envelope, separate from V. The envelope is
        /// recognised by its exact prefix, and V is checked only on the decrypted inner object.
        /// </summary>
        const int SealedV = 2;

        /// <summary>
        /// Mac comparison goes through HomeCrypto.SameHex rather than ==.
        /// </summary>
        static bool SameHex(string a, string b) { return HomeCrypto.SameHex(a, b); }
        /// <summary>
        /// Encrypts the body, base64-encodes it into the sealed head, then drops the closing brace
        /// and appends a mac field over the whole sealed text. The result is sealed_ with
        /// ,"mac":"&lt;64 hex&gt;"} in place of its final }, which lets Unsign rebuild sealed_
        /// exactly. With no keys the body goes out unsealed and unsigned.
        /// </summary>
        static string Sign(string body, string key64)
        {
            HomeKeys k = HomeCrypto.KeysOf(key64);
            if (k == null) return body;
            string sealed_ = SealedHead + Convert.ToBase64String(HomeCrypto.Encrypt(k.FileEnc, Encoding.UTF8.GetBytes(body))) + "\"}";
            string signed = sealed_.Substring(0, sealed_.Length - 1) + MacKey + HomeCrypto.HmacHex(k.FileMac, sealed_) + "\"}";
            return signed;   // one line, like a capsule
        }
        // Split the envelope into the signed text and its mac.
        // Returns false if the envelope is badly shaped or the mac is missing.
        static bool Unsign(string text, out string body, out string mac)
        {
            // Body and mac are preset so every false return still leaves the out values assigned.
            body = text; mac = "";
            // The last occurrence is used because the mac field is always appended at the end.
            // Base64 text holds no quote characters, so the sealed part cannot contain this key.
            int at = text.LastIndexOf(MacKey, StringComparison.Ordinal);
            // The length must match exactly. If at is 500, the text must be 500 + 8 + 64 + 2 = 574
            // characters long: the key, 64 mac digits, then a closing quote and brace.
            if (at < 0 || text.Length != at + MacKey.Length + 64 + 2) return false;
            if (!text.EndsWith("\"}", StringComparison.Ordinal)) return false;
            mac = text.Substring(at + MacKey.Length, 64);
            // Putting the brace back in place of the mac field rebuilds the exact text that Sign
            // passed to the HMAC.
            body = text.Substring(0, at) + "}";
            return J.IsHex64(mac);
        }
        /// <summary>
        /// Unsign cuts at this text and Sign appends it, so the two must match character for
        /// character.
        /// </summary>
        const string MacKey = ",\"mac\":\"";
        /// <summary>
        /// Returns the parsed inner object, or null with a reader-facing reason in why. The kind
        /// argument makes sure a receipt cannot be read as a move, and likewise for every other
        /// kind.
        /// </summary>
        static JObj Open(string text, string key64, string kind, out string why)
        {
            why = null;
            // Null, empty and oversize text are all refused with the same message, before any key
            // work.
            if (string.IsNullOrEmpty(text) || text.Length > MaxFile) { why = "nothing to read"; return null; }
            string work = text;   // what gets parsed; replaced with the decrypted envelope when sealed
            // When there are no keys, the whole crypto block is skipped and the text itself is
            // parsed, so plain files are accepted in that state.
            HomeKeys k = HomeCrypto.KeysOf(key64);
            if (k != null)
            {
                // Unsign first, THEN decrypt: the HMAC covers the ciphertext, so a corrupted or
                // forged file is refused before AES ever touches it. The mac sits OUTSIDE the signed
                // text, so recompute it over the same text it was signed over.
                string body, mac;
                if (!Unsign(text, out body, out mac)) { why = "not signed by this pairing"; return null; }
                if (!SameHex(mac, HomeCrypto.HmacHex(k.FileMac, body))) { why = "not signed by this pairing"; return null; }
                // The envelope must begin with the exact sealed head, which also fixes the
                // envelope version and the box field text.
                if (!body.StartsWith(SealedHead, StringComparison.Ordinal) || !body.EndsWith("\"}", StringComparison.Ordinal))
                    { why = "not a home vale file"; return null; }
                byte[] sealed_;
                // The base64 runs from the end of the head up to the closing quote and brace,
                // which are the last two characters.
                try { sealed_ = Convert.FromBase64String(body.Substring(SealedHead.Length, body.Length - SealedHead.Length - 2)); }
                catch (FormatException) { why = "a damaged file"; return null; }
                // A null result from decryption is treated as damage, the same as a base64
                // failure.
                byte[] plain = HomeCrypto.Decrypt(k.FileEnc, sealed_);
                if (plain == null) { why = "a damaged file"; return null; }
                work = Encoding.UTF8.GetString(plain);
            }
            JObj o;
            // Any parse failure, of any exception type, is reported as damage rather than allowed
            // to escape.
            try { o = J.Obj(J.Parse(work)); }
            catch (Exception) { why = "a damaged file"; return null; }
            if (o == null || J.Int(o, "v", -1) != V || J.Str(o, "class") != "H") { why = "not a home vale file"; return null; }
            if (J.Str(o, "kind") != kind) { why = "not a " + kind; return null; }
            return o;
        }

        /// <summary>
        /// Returns null if the parts are missing, the move id is not a 16-hex id, the stasis
        /// capsule cannot be built, or there are too many genome rows. In every null case no
        /// partial file is produced.
        /// </summary>
        public static string MakeMove(HomeMoveParts p, string fromName, long ts, string pairKey)
        {
            if (p == null || p.Stasis == null || !IsId16(p.MoveId)) return null;
            StasisParts sp = p.Stasis;
            // The embedded capsule is built from the stasis parts. ReadMove later requires it to
            // read back as a stasis capsule with the same seed as the move.
            string capsule = CapsuleKit.MakeStasis(sp.Seed, fromName, sp.Soul, ts, sp.Nick,
                sp.Wins, sp.Losses, sp.Draws, sp.Battles, sp.Sha, sp.Gz);
            if (capsule == null) return null;   // this buddy's own bytes do not reconcile
            // Names are passed through SafeName with a 24-character limit, and negative ts and
            // weight values are written as 0.
            Json.W j = J.W(capsule.Length + 4096).Obj()
                .Key("v").Int(V).Key("class").Str("H").Key("kind").Str("move")
                .Key("moveId").Str(p.MoveId).Key("pair").Str(p.Pair ?? "")
                .Key("dir").Str(p.ToHome ? "home" : "phone")
                .Key("seed").Str(sp.Seed).Key("moves").Int((long)p.Moves)
                .Key("from").Str(CapsuleKit.SafeName(fromName, 24)).Key("ts").Int(Math.Max(0, ts))
                .Key("name").Str(CapsuleKit.SafeName(sp.Name, 24)).Key("nick").Str(CapsuleKit.SafeName(sp.Nick, 24))
                .Key("weight").Int(Math.Max(0, p.Weight)).Key("homeOnly").Bool(p.HomeOnly)
                .Key("capsule").Str(capsule);
            j.Key("genomes").Arr();
            int n = 0;
            foreach (BackupGenomeRow g in p.Genomes)
            {
                // The post-increment lets rows 1 to 4000 through and returns null on the 4001st.
                if (n++ >= MaxGenomes) return null;   // a move beyond the rule ships no half of itself
                j.Obj().Key("id").Str(g.Id).Key("block").Str(g.Block).Key("hash").Str(g.Hash).Key("gen").Int((long)g.Gen).End();
            }
            j.EndArr().End();
            return Sign(j.ToString(), pairKey);
        }

        /// <summary>
        /// Validation order matters: the ids, seed and direction are checked before the capsule is
        /// read. Each failure returns early with Ok still unset, and its reason in Why.
        /// </summary>
        public static HomeMoveFile ReadMove(string text, string pairKey)
        {
            HomeMoveFile r = new HomeMoveFile();
            try
            {
                string why;
                JObj o = Open(text, pairKey, "move", out why);
                if (o == null) { r.Why = why; return r; }
                r.MoveId = J.Str(o, "moveId");
                r.Pair = J.Str(o, "pair");
                r.Seed = J.Str(o, "seed");
                if (!IsId16(r.MoveId)) { r.Why = "a damaged file (its move id)"; return r; }
                // An empty pair is allowed, but a non-empty one must be a 16-hex id.
                if (r.Pair.Length > 0 && !IsId16(r.Pair)) { r.Why = "a damaged file (its pairing)"; return r; }
                if (!J.IsHex64(r.Seed)) { r.Why = "a damaged file (its buddy)"; return r; }
                string dir = J.Str(o, "dir");
                if (dir != "home" && dir != "phone") { r.Why = "a damaged file (its direction)"; return r; }
                r.ToHome = dir == "home";
                // Moves is clamped to between 1 and 1000000, so a missing or zero count reads as
                // 1.
                r.Moves = Math.Max(1, Math.Min(1000000, J.Int(o, "moves", 1)));
                r.From = CapsuleKit.SafeName(J.Str(o, "from"), 24);
                r.Name = CapsuleKit.SafeName(J.Str(o, "name"), 24);
                r.Nick = CapsuleKit.SafeName(J.Str(o, "nick"), 24);
                // The timestamp is clamped between 0 and a fixed upper bound, so a hostile value
                // cannot become negative or unbounded.
                r.Ts = Math.Max(0, Math.Min(4102444800000L, J.Long(o, "ts", 0)));
                r.Weight = Math.Max(0L, Math.Min(1000000000000L, J.Long(o, "weight", 0)));
                r.HomeOnly = J.Bool(o, "homeOnly");
                r.Capsule = J.Str(o, "capsule");
                // Its capsule must be a stasis capsule, and its seed must be the move's seed.
                CapsuleRead c = CapsuleKit.Read(r.Capsule);
                if (c.Kind != CapsuleKind.Stasis) { r.Why = "its capsule: " + (c.Why.Length > 0 ? c.Why : "not a stasis capsule"); return r; }
                if (c.Seed != r.Seed) { r.Why = "its capsule holds another buddy"; return r; }
                r.Read = c;
                int n = 0;
                // Every array element counts toward the limit, including rows skipped as
                // malformed. Exceeding it fails the whole move.
                foreach (object x in J.Arr(o["genomes"]))
                {
                    if (++n > MaxGenomes) { r.Why = "too many genome rows"; return r; }
                    JObj g = J.Obj(x); if (g == null) continue;
                    string gid = J.Str(g, "id"), gh = J.Str(g, "hash"), gb = J.Str(g, "block");
                    // A row without 64-hex id and hash, or with an empty block or one over 4 MiB
                    // of characters, is dropped silently rather than failing the move.
                    if (!J.IsHex64(gid) || !J.IsHex64(gh) || gb.Length == 0 || gb.Length > 4 * 1024 * 1024) continue;
                    r.Genomes.Add(new BackupGenomeRow { Id = gid, Block = gb, Hash = gh,
                        Gen = Math.Max(0, Math.Min(1000000, J.Int(g, "gen", 0))) });
                }
                // Ok is set only after every check has passed and all genome rows have been
                // gathered.
                r.Ok = true;
            }
            catch (Exception ex) { r.Ok = false; r.Why = "unreadable (" + ex.GetType().Name + ")"; }
            return r;
        }

        ///============================= the receipt

        public static string MakeReceipt(string moveId, string pair, string seed, int moves,
                                         string result, string reason, long ts, string pairKey)
        {
            // Inputs are not validated here; nulls become empty strings, and ReadReceipt is what
            // enforces the id, seed and result shapes.
            return Sign(J.W(384).Obj()
                .Key("v").Int(V).Key("class").Str("H").Key("kind").Str("receipt")
                .Key("moveId").Str(moveId ?? "").Key("pair").Str(pair ?? "").Key("seed").Str(seed ?? "")
                .Key("moves").Int((long)Math.Max(0, moves))
                .Key("result").Str(result ?? "").Key("reason").Str(J.Ascii(reason ?? "", 160))
                .Key("ts").Int(Math.Max(0, ts))
                .End().ToString(), pairKey);
        }

        /// <summary>
        /// A receipt reads as Ok only when the move id is a 16-hex id, the seed is 64 hex, and
        /// result is one of taken, already or refused.
        /// </summary>
        public static HomeReceipt ReadReceipt(string text, string pairKey)
        {
            HomeReceipt r = new HomeReceipt();
            try
            {
                string why;
                JObj o = Open(text, pairKey, "receipt", out why);
                if (o == null) { r.Why = why; return r; }
                r.MoveId = J.Str(o, "moveId");
                r.Pair = J.Str(o, "pair");
                r.Seed = J.Str(o, "seed");
                if (!IsId16(r.MoveId) || !J.IsHex64(r.Seed)) { r.Why = "a damaged receipt"; return r; }
                // A receipt's move count may be 0, unlike a move's, whose floor is 1.
                r.Moves = Math.Max(0, Math.Min(1000000, J.Int(o, "moves", 0)));
                r.Result = J.Str(o, "result");
                if (r.Result != "taken" && r.Result != "already" && r.Result != "refused")
                    { r.Why = "a damaged receipt"; return r; }
                r.Reason = J.Ascii(J.Str(o, "reason"), 160);
                r.Ts = Math.Max(0, J.Long(o, "ts", 0));
                r.Ok = true;
            }
            catch (Exception ex) { r.Ok = false; r.Why = "unreadable (" + ex.GetType().Name + ")"; }
            return r;
        }

        ///============================= the reconciling manifest

        public static string MakeManifest(string role, string pair, long ts, IList<CustodyLine> lines, IList<string> taken, string pairKey)
        {
            // The buffer is sized at 256 characters plus about 200 per custody line.
            Json.W j = J.W(256 + (lines == null ? 0 : lines.Count * 200)).Obj()
                .Key("v").Int(V).Key("class").Str("H").Key("kind").Str("manifest")
                .Key("role").Str(role == "home" ? "home" : "phone").Key("pair").Str(pair ?? "")
                .Key("ts").Int(Math.Max(0, ts));
            j.Key("lines").Arr();
            int n = 0;
            if (lines != null) foreach (CustodyLine l in lines)
            {
                // Lines past MaxLines are dropped and the manifest is still written.
                if (n++ >= MaxLines) break;
                j.Obj().Key("seed").Str(l.Seed).Key("holder").Int((long)l.Holder).Key("moves").Int((long)l.Moves)
                 .Key("moveId").Str(l.MoveId ?? "").Key("homeOnly").Bool(l.HomeOnly).Key("weight").Int(l.Weight).End();
            }
            j.EndArr().Key("taken").Arr();
            n = 0;
            if (taken != null) foreach (string t in taken)
                if (IsId16(t)) { if (n++ < 100) j.Str(t); }   // the move ids this side has taken
            j.EndArr().End();
            return Sign(j.ToString(), pairKey);
        }

        /// <summary>
        /// Custody lines are filtered one by one: a bad seed, or a holder other than 0 or 1, skips
        /// only that line.
        /// </summary>
        public static HomeManifest ReadManifest(string text, string pairKey)
        {
            HomeManifest r = new HomeManifest();
            try
            {
                string why;
                JObj o = Open(text, pairKey, "manifest", out why);
                if (o == null) { r.Why = why; return r; }
                r.Role = J.Str(o, "role") == "home" ? "home" : "phone";
                r.Pair = J.Str(o, "pair");
                r.Ts = Math.Max(0, J.Long(o, "ts", 0));
                int n = 0;
                foreach (object x in J.Arr(o["lines"]))
                {
                    if (++n > MaxLines) break;
                    JObj l = J.Obj(x); if (l == null) continue;
                    string seed = J.Str(l, "seed"); int h = J.Int(l, "holder", -1);
                    if (!J.IsHex64(seed) || (h != 0 && h != 1)) continue;
                    string mid = J.Str(l, "moveId");
                    r.Lines.Add(new CustodyLine { Seed = seed, Holder = h,
                        Moves = Math.Max(0, Math.Min(1000000, J.Int(l, "moves", 0))),
                        MoveId = IsId16(mid) ? mid : "", Pair = r.Pair.Length > 0 && IsId16(r.Pair) ? r.Pair : "",
                        HomeOnly = J.Bool(l, "homeOnly"),
                        Weight = Math.Max(0L, Math.Min(1000000000000L, J.Long(l, "weight", 0))) });
                }
                n = 0;
                foreach (object x in J.Arr(o["taken"]))
                {
                    string t = x as string;
                    // Taken ids are capped at 100, the same limit the writer uses.
                    if (t != null && IsId16(t)) { if (n++ < 100) r.Taken.Add(t); }
                }
                r.Ok = true;
            }
            catch (Exception ex) { r.Ok = false; r.Why = "unreadable (" + ex.GetType().Name + ")"; }
            return r;
        }

        ///============================= the postcard: a snapshot of the phone's residents

        public static string PostcardName() { return "postcard-home" + PostcardExt; }

        // Each resident: its seed, a print-safe name, whether the phone judges it alive,
        // its health and its bio.
        public static string MakePostcard(string pair, long at, IList<PostcardResident> residents,
                                          IList<PostcardNote> births, IList<PostcardNote> deaths, string pairKey)
        {
            Json.W j = J.W(1024).Obj()
                .Key("v").Int(V).Key("class").Str("H").Key("kind").Str("postcard")
                .Key("pair").Str(pair ?? "").Key("at").Int(Math.Max(0, at));
            j.Key("residents").Arr();
            int n = 0;
            if (residents != null) foreach (PostcardResident r in residents)
            {
                if (n++ >= 500) break;
                j.Obj().Key("seed").Str(r.Seed).Key("name").Str(CapsuleKit.SafeName(r.Name, 24))
                 .Key("alive").Bool(r.Alive).Key("health").Int((long)Math.Max(0, Math.Min(100, r.Health)))
                 .Key("bio").Int(Math.Max(0L, r.Bio)).End();
            }
            j.EndArr();
            // Pass 0 writes births and pass 1 writes deaths, so both arrays share one loop with
            // the same cap and field layout.
            for (int pass = 0; pass < 2; pass++)
            {
                IList<PostcardNote> src = pass == 0 ? births : deaths;
                j.Key(pass == 0 ? "births" : "deaths").Arr();
                n = 0;
                if (src != null) foreach (PostcardNote e in src)
                {
                    if (n++ >= 100) break;
                    j.Obj().Key("seed").Str(e.Seed).Key("name").Str(CapsuleKit.SafeName(e.Name, 24))
                     .Key("note").Str(J.Ascii(e.Note, 60)).Key("at").Int(Math.Max(0L, e.At)).End();
                }
                j.EndArr();
            }
            j.End();
            return Sign(j.ToString(), pairKey);
        }

        public static HomePostcard ReadPostcard(string text, string pairKey)
        {
            string why;
            JObj o = null;
            // Exceptions from Open are caught here because PostcardOf's own catch covers only the
            // field reading.
            try { o = Open(text, pairKey, "postcard", out why); } catch (Exception) { why = "unreadable"; }
            // A null Why after a failed open still gives the caller a reason text.
            if (o == null) return new HomePostcard { Why = why ?? "unreadable" };
            return PostcardOf(o);
        }

        // The same reading over an already opened object.
        public static HomePostcard PostcardOf(JObj o)
        {
            HomePostcard r = new HomePostcard();
            try
            {
                r.Pair = J.Str(o, "pair");
                r.At = Math.Max(0, J.Long(o, "at", 0));
                int n = 0;
                foreach (object x in J.Arr(o["residents"]))
                {
                    if (++n > 500) break;
                    JObj g = J.Obj(x); if (g == null) continue;
                    string seed = J.Str(g, "seed"); if (!J.IsHex64(seed)) continue;
                    r.Residents.Add(new PostcardResident { Seed = seed,
                        Name = CapsuleKit.SafeName(J.Str(g, "name"), 24), Alive = J.Bool(g, "alive"),
                        Health = Math.Max(0, Math.Min(100, J.Int(g, "health", 0))),
                        Bio = Math.Max(0L, J.Long(g, "bio", 0)) });
                }
                // Mirrors the writer's two passes: births are read first, then deaths, each capped
                // at 100 elements.
                for (int pass = 0; pass < 2; pass++)
                {
                    n = 0;
                    foreach (object x in J.Arr(o[pass == 0 ? "births" : "deaths"]))
                    {
                        if (++n > 100) break;
                        JObj g = J.Obj(x); if (g == null) continue;
                        string seed = J.Str(g, "seed"); if (!J.IsHex64(seed)) continue;
                        PostcardNote e = new PostcardNote { Seed = seed,
                            Name = CapsuleKit.SafeName(J.Str(g, "name"), 24),
                            Note = J.Ascii(J.Str(g, "note"), 60), At = Math.Max(0L, J.Long(g, "at", 0)) };
                        if (pass == 0) r.Births.Add(e); else r.Deaths.Add(e);
                    }
                }
                r.Ok = true;
            }
            catch (Exception ex) { r.Ok = false; r.Why = "unreadable (" + ex.GetType().Name + ")"; }
            return r;
        }

        ///============================= parcels: items across the pairing, both ways

        public static string ParcelName(string parcelId) { return "parcel-" + parcelId + ".homeparcel"; }
        /// <summary>
        /// These names use the same extension text as ParcelReceiptExt and LooksExt; IdOf can pull
        /// the id back out of a parcel file name.
        /// </summary>
        public static string ParcelReceiptName(string parcelId) { return "preceipt-" + parcelId + ".homepreceipt"; }
        public static string LooksName() { return "looks-phone.homelooks"; }

        /// <summary>
        /// Any bad line fails the whole parcel, so a parcel is never sent with some of its items
        /// dropped. A line is bad if it is null, names an item ArchiveStore does not accept, or has
        /// a count outside 1..999.
        /// </summary>
        public static string MakeParcel(string parcelId, string pair, bool toHome, IList<ParcelLine> lines,
                                        string fromName, long ts, string pairKey)
        {
            if (!IsId16(parcelId) || lines == null || lines.Count == 0 || lines.Count > MaxParcelLines) return null;
            Json.W j = J.W(512).Obj().Key("v").Int(V).Key("class").Str("H").Key("kind").Str("parcel")
                .Key("parcelId").Str(parcelId).Key("pair").Str(pair ?? "").Key("dir").Str(toHome ? "home" : "phone")
                .Key("from").Str(CapsuleKit.SafeName(fromName, 24)).Key("ts").Int(Math.Max(0, ts)).Key("items").Arr();
            foreach (ParcelLine l in lines)
            {
                if (l == null || !ArchiveStore.IsParcelItem(l.Item) || l.N < 1 || l.N > 999) return null;
                j.Obj().Key("item").Str(l.Item).Key("n").Int((long)l.N).End();
            }
            j.EndArr().End();
            return Sign(j.ToString(), pairKey);
        }

        public static HomeParcelFile ReadParcel(string text, string pairKey)
        {
            HomeParcelFile r = new HomeParcelFile();
            try
            {
                string why;
                JObj o = Open(text, pairKey, "parcel", out why);
                if (o == null) { r.Why = why; return r; }
                r.ParcelId = J.Str(o, "parcelId");
                r.Pair = J.Str(o, "pair");
                if (!IsId16(r.ParcelId)) { r.Why = "a damaged parcel (its id)"; return r; }
                if (r.Pair.Length > 0 && !IsId16(r.Pair)) { r.Why = "a damaged parcel (its pairing)"; return r; }
                string dir = J.Str(o, "dir");
                if (dir != "home" && dir != "phone") { r.Why = "a damaged parcel (its direction)"; return r; }
                r.ToHome = dir == "home";
                r.From = CapsuleKit.SafeName(J.Str(o, "from"), 24);
                r.Ts = Math.Max(0, Math.Min(4102444800000L, J.Long(o, "ts", 0)));
                int n = 0;
                // Unlike moves and manifests, a parcel is all or nothing: one malformed, unknown
                // or out-of-range item fails the read.
                foreach (object x in J.Arr(o["items"]))
                {
                    if (++n > MaxParcelLines) { r.Why = "a parcel too long"; return r; }
                    JObj g = J.Obj(x); if (g == null) { r.Why = "a damaged parcel (an item)"; return r; }
                    string item = J.Str(g, "item");
                    int nn = J.Int(g, "n", 0);
                    if (!ArchiveStore.IsParcelItem(item) || nn < 1 || nn > 999) { r.Why = "a parcel with an item this app does not know"; return r; }
                    r.Lines.Add(new ParcelLine { Item = item, N = nn });
                }
                // A parcel with no items is refused even when every other field is valid.
                if (r.Lines.Count == 0) { r.Why = "an empty parcel"; return r; }
                r.Ok = true;
            }
            catch (Exception ex) { r.Ok = false; r.Why = "unreadable (" + ex.GetType().Name + ")"; }
            return r;
        }

        public static string MakeParcelReceipt(string parcelId, string pair, string result, string reason, long ts, string pairKey)
        {
            // This writes kind "preceipt", which ReadParcelReceipt requires, so a parcel receipt
            // can never be mistaken for a move receipt.
            return Sign(J.W(320).Obj().Key("v").Int(V).Key("class").Str("H").Key("kind").Str("preceipt")
                .Key("parcelId").Str(parcelId ?? "").Key("pair").Str(pair ?? "")
                .Key("result").Str(result ?? "").Key("reason").Str(J.Ascii(reason ?? "", 160))
                .Key("ts").Int(Math.Max(0, ts)).End().ToString(), pairKey);
        }

        public static HomeParcelReceipt ReadParcelReceipt(string text, string pairKey)
        {
            HomeParcelReceipt r = new HomeParcelReceipt();
            try
            {
                string why;
                JObj o = Open(text, pairKey, "preceipt", out why);
                if (o == null) { r.Why = why; return r; }
                r.ParcelId = J.Str(o, "parcelId");
                r.Pair = J.Str(o, "pair");
                r.Result = J.Str(o, "result");
                // The parcel id and the result's three allowed values are checked together under a
                // single reason.
                if (!IsId16(r.ParcelId) || (r.Result != "taken" && r.Result != "already" && r.Result != "refused"))
                    { r.Why = "a damaged parcel receipt"; return r; }
                r.Reason = J.Ascii(J.Str(o, "reason"), 160);
                r.Ts = Math.Max(0, J.Long(o, "ts", 0));
                r.Ok = true;
            }
            catch (Exception ex) { r.Ok = false; r.Why = "unreadable (" + ex.GetType().Name + ")"; }
            return r;
        }

        // The outfit picture the phone sends home: the owned set and the worn set,
        // signed and paired like every home file.
        public static bool IsLookKind(string k)
        {
            if (string.IsNullOrEmpty(k) || k.Length > 16) return false;
            foreach (char c in k) if (c < 'a' || c > 'z') return false;
            return true;
        }

        public static string MakeLooks(string pair, long ts, IEnumerable<string> owned, IDictionary<string, string> worn, string pairKey)
        {
            Json.W j = J.W(2048).Obj().Key("v").Int(V).Key("class").Str("H").Key("kind").Str("looks")
                .Key("pair").Str(pair ?? "").Key("ts").Int(Math.Max(0, ts)).Key("owned").Arr();
            int n = 0;
            // Only valid piece ids are written, and at most MaxPieces of them; invalid ids do not
            // count toward the cap.
            if (owned != null) foreach (string id in owned) if (NexusMarketKit.IsPieceId(id)) { if (n++ >= MaxPieces) break; j.Str(id); }
            j.EndArr().Key("worn").Obj();
            n = 0;
            // Slots with bad kind names are skipped before counting, but slots dropped for a bad
            // value still count toward MaxWorn.
            if (worn != null) foreach (KeyValuePair<string, string> w in worn)
            {
                if (!IsLookKind(w.Key)) continue;
                if (n++ >= MaxWorn) break;
                string v = w.Value ?? "";
                // An empty value is kept as a worn slot with nothing in it.
                if (v.Length > 0 && !NexusMarketKit.IsPieceId(v)) continue;   // only piece ids travel
                j.Key(w.Key).Str(v);
            }
            j.End().End();
            return Sign(j.ToString(), pairKey);
        }

        public static HomeLooks ReadLooks(string text, string pairKey)
        {
            HomeLooks r = new HomeLooks();
            try
            {
                string why;
                JObj o = Open(text, pairKey, "looks", out why);
                if (o == null) { r.Why = why; return r; }
                r.Pair = J.Str(o, "pair");
                r.Ts = Math.Max(0, J.Long(o, "ts", 0));
                int n = 0;
                foreach (object x in J.Arr(o["owned"]))
                {
                    string id = x as string;
                    // Duplicate ids are dropped. They still advance the counter, so a list padded
                    // with repeats can reach the cap sooner.
                    if (id != null && NexusMarketKit.IsPieceId(id)) { if (n++ < MaxPieces && !r.Owned.Contains(id)) r.Owned.Add(id); }
                }
                JObj w = J.Obj(o["worn"]);
                if (w != null) foreach (string k in w.Keys)
                {
                    string v = w[k] as string;
                    // Non-string values are ignored, and the MaxWorn cap is applied to slots that
                    // were actually kept.
                    if (v != null && IsLookKind(k) && r.Worn.Count < MaxWorn && (v.Length == 0 || NexusMarketKit.IsPieceId(v))) r.Worn[k] = v;
                }
                r.Ok = true;
            }
            catch (Exception ex) { r.Ok = false; r.Why = "unreadable (" + ex.GetType().Name + ")"; }
            return r;
        }

        ///============================= active key selection

        public static string KeyOf(ArchiveStore s)
        {
            // A pairing that has not recorded the current pairing version speaks plainly.
            if (s == null || !s.HomePaired || s.Pref(PairVPref, "") != PairV) return "";
            // Returned only when the pairing exists and its stored version equals PairV.
            return s.HomePairKey;
        }
        /// <summary>
        /// Paired means KeyOf gives a full 64-character key; a stored key of any other length
        /// counts as unpaired.
        /// </summary>
        public static bool PairedNow(ArchiveStore s) { return KeyOf(s).Length == 64; }

        // One-time retirement of an old pairing on the home side: the pairing is cleared and
        // a note is left that it has to be paired again.
        public const string PairV = "2";
        public const string PairVPref = "home:pairv";
        public const string PairAgainPref = "home:pairagain";
        /// <summary>
        /// Returns true only when it actually cleared a pairing that was missing the current
        /// version; otherwise it changes nothing and returns false.
        /// </summary>
        public static bool RetireOldPair(ArchiveStore s)
        {
            if (s == null || !s.HomePaired || s.Pref(PairVPref, "") == PairV) return false;
            s.ClearHomePair();
            s.SetPref(PairAgainPref, "1");
            return true;
        }
        // A confirmed code records the current pairing version along with the pairing.
        public static void KeepPair(ArchiveStore s, HomePairSecrets p)
        {
            // Records the version, clears the pair-again note and then stores the pairing, so
            // KeyOf accepts the new key at once.
            s.SetPref(PairVPref, PairV); s.SetPref(PairAgainPref, ""); s.SetHomePair(p.Id, p.Key);
        }

        public static string MoveName(string moveId) { return "move-" + moveId + ".homemove"; }
        public static string ReceiptName(string moveId) { return "receipt-" + moveId + ".homereceipt"; }
        /// <summary>
        /// Any role other than "home" names the phone's manifest, so there are only ever two
        /// manifest names.
        /// </summary>
        public static string ManifestName(string role) { return "manifest-" + (role == "home" ? "home" : "phone") + ".homemanifest"; }
        /// <summary>
        /// Pair file names combine the step number with the normalised role, for example
        /// "pair-1-home.homepair".
        /// </summary>
        public static string PairName(int step, string role) { return "pair-" + step + "-" + (role == "home" ? "home" : "phone") + ".homepair"; }
        /// <summary>
        /// The name must be the exact prefix, a 16-character id and the extension, with nothing
        /// more. For "move-" and ".homemove" that is 5 + 16 + 9 = 30 characters; anything else
        /// gives "".
        /// </summary>
        public static string IdOf(string name, string prefix, string ext)
        {
            if (name == null || !name.StartsWith(prefix, StringComparison.Ordinal) || !name.EndsWith(ext, StringComparison.Ordinal) || name.Length != prefix.Length + 16 + ext.Length) return "";
            string id = name.Substring(prefix.Length, 16);
            return IsId16(id) ? id : "";
        }

        ///============================= the 16-glyph "words" half
        public static string GlyphLine(int[] g)
        {
            if (g == null || g.Length != 4) return "";
            return GlyphNames[g[0] & 15] + "  " + GlyphNames[g[1] & 15] + "  " + GlyphNames[g[2] & 15] + "  " + GlyphNames[g[3] & 15];
        }
    }
}

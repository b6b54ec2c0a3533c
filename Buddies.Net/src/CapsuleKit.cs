using System;
using System.Collections.Generic;
using System.Text;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Net {

    /// <summary>
    /// Buddy egg capsules: a friend hands a buddy over by ENVELOPING it (never composing
    /// it): the cloud row's own life blob base64-wrapped in a small JSON envelope, shipped by
    /// clipboard, file or QR.  The envelope carries its hash and verifies on open.  Legacy "V"
    /// envelopes OPEN into a personal seed, nothing else.
    /// </summary>
    public static class CapsuleKit {
        /// <summary>
        /// The cap bounds every tokenising pass in Read; text longer than this is refused before
        /// any split or scan.
        /// </summary>
        public const int MaxText = 2097152;             // 2 MiB cap -- the life's own blob rides b64

        // The TICKET-ONLY share surface.  Friends trade a ticket the SERVER
        // made, never a life seed or an opening.
        public const string TicketPrefix = "BUDDIES:CAP:";
        public const int Fee = 10;                      // the emp, once, per sealed open (CAPSULE_FEE)
        public const int NameMax = 24;
        public const int SoulMax = 12;
        public const int NickMax = 24;


        public static bool IsCapId(string s)    { return IsHexUpper(s, 16); }
        public static bool IsCapKey(string s)   { return IsHexUpper(s, 32); }



        /// <summary>BUDDIES:CAP:csCAP:csKEY -- the one value a capsule travels as.</summary>
        public static string MakeTicket(string cap, string key)
        {
            // Any case is accepted, but the ticket is always built in upper case; bad parts give
            // null.
            cap = (cap ?? "").ToUpperInvariant(); key = (key ?? "").ToUpperInvariant();
            if (!IsCapId(cap) || !IsCapKey(key)) return null;
            return TicketPrefix + cap + ":" + key;
        }

        // ---------------------------------------------------------------- the WONDER

        /// <summary>A STASIS capsule's opening bundle: the gzipped life wrapped in a small JSON (class "B"),
        /// base64'd, ready to pipe.  seed is the life's birth seed.</summary>
        public static string MakeStasis(string seed, string from, string fromSoul, long ts,
            string nick, int wins, int losses, int draws, int battles, string sha, byte[] gz)
        {
            seed = Rng.NormHex(seed ?? "");
            if (!J.IsHex64(seed) || !J.IsHex64(sha) || gz == null || gz.Length == 0) return null;
            string j = Convert.ToBase64String(gz);
            // A larger life would be refused when the capsule is read, so no bundle is built for
            // it.
            if (j.Length > 1500000) return null;
            Json.W w = J.W(j.Length + 512).Obj()
                .Key("v").Int(1).Key("class").Str("B").Key("kind").Str("stasis")
                .Key("seed").Str(seed)
                .Key("from").Str(SafeName(from, NameMax))
                .Key("fromSoul").Str(SafeSoul(fromSoul))
                .Key("ts").Int(Math.Max(0L, ts));
            string n = SafeName(nick, NickMax);
            if (n.Length > 0) w.Key("nick").Str(n);
            w.Key("rec").Obj().Key("w").Int(Clamp(wins)).Key("l").Int(Clamp(losses))
             .Key("d").Int(Clamp(draws)).Key("b").Int(Clamp(battles)).End();
            w.Key("sha").Str(sha).Key("gz").Str(j).End();
            // The whole JSON is base64'd again, so the code is one run with no whitespace, safe to
            // paste or put in a QR.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(w.ToString()));
        }

        /// <summary>The release's file name: an ASCII-folded slug of the name plus the birth seed's head
        /// -- a save never shadows another life.</summary>
        public static string FileName(string name, string seed)
        {
            var sb = new StringBuilder();
            bool dash = false;
            string n = (name ?? "").ToLowerInvariant();
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) { sb.Append(c); dash = false; }
                else if (!dash && sb.Length > 0) { sb.Append('-'); dash = true; }
                // The slug stops at 32 chars; a trailing dash is trimmed next, so "Rex!!" gives
                // "rex".
                if (sb.Length >= 32) break;
            }
            string slug = sb.ToString().Trim('-');
            // The first 8 hex chars of the seed keep two buddies with the same name from sharing a
            // file name; a bad seed falls back to eight zeros.
            string tag = J.IsHex64(seed) ? seed.Substring(0, 8) : "00000000";
            return (slug.Length > 0 ? slug : "buddy") + "-" + tag + ".stasis.txt";
        }

        /// <summary>The share line beside a code: the headline (name + record) first line, the code after.</summary>
        public static string ShareText(string headline, string code)
        {
            return J.Ascii(headline ?? "", 240) + "\n" + code;
        }

        // ---------------------------------------------------------------- reading (every shape)

        public static CapsuleRead Read(string text)
        {
            // Any exception while reading becomes a None result naming only the exception type, so
            // callers never see a throw.
            try { return ReadInner(text); }
            catch (Exception e) { return Bad("unreadable (" + e.GetType().Name + ")"); }
        }

        static CapsuleRead ReadInner(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) return Bad("nothing to read");
            if (text.Length > MaxText) return Bad("too large to be a capsule");

            // A server ticket is looked for first and wins over any envelope in the same text.
            CapsuleRead tk = FindTicket(text);
            if (tk != null) return tk;

            // Only the first damage reason is kept by the ?? checks, but a version or class error
            // overwrites it, so the message shown is the most specific one seen.
            string why = null;
            // (c) whitespace/newline tokenising (longest runs) -- bounded
            var toks = new List<string>(text.Split(new[] { ' ', '\n', '\r', '\t' },
                StringSplitOptions.RemoveEmptyEntries));
            // Longest tokens are tried first because an envelope is the longest run in pasted
            // share text; the 24-char floor and eight tries keep a large paste cheap.
            toks.Sort((a, b) => b.Length.CompareTo(a.Length));
            int tried = 0;
            foreach (string t in toks)
            {
                if (t.Length < 24) break;
                if (tried >= 8) break;
                tried++;
                CapsuleRead r = FromEnvelope(Trim(t), ref why);
                if (r != null) return r;
            }
            // (b) base64-run lines glued up
            var glued = new StringBuilder();
            foreach (var ln in text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string l = ln.Trim();
                if (l.Length > 0 && IsB64Run(l)) glued.Append(l);
            }
            if (glued.Length >= 24)
            {
                CapsuleRead r = FromEnvelope(glued.ToString(), ref why);
                if (r != null) return r;
            }
            // (d) whole text, whitespace stripped
            var all = new StringBuilder(text.Length);
            foreach (char c in text) if (!char.IsWhiteSpace(c)) all.Append(c);
            // Skipped when stripping whitespace would give the same length as the glued lines,
            // since that text was most likely already tried.
            if (all.Length >= 24 && all.Length != glued.Length)
            {
                CapsuleRead r = FromEnvelope(Trim(all.ToString()), ref why);
                if (r != null) return r;
            }
            return Bad(why ?? "no capsule in that text");
        }

        /// <summary>BUDDIES:CAP:&lt;capId:16&gt;:&lt;key:32&gt; -- exact total length, read case-blind, kept upper-case.</summary>
        static CapsuleRead FindTicket(string text)
        {
            // Every prefix occurrence is tried in case-blind order, so an earlier malformed ticket
            // does not hide a later good one.
            for (int at = text.IndexOf(TicketPrefix, StringComparison.OrdinalIgnoreCase);
                 at >= 0; at = text.IndexOf(TicketPrefix, at + 1, StringComparison.OrdinalIgnoreCase))
            {
                int i = at + TicketPrefix.Length;
                // A ticket needs exactly 16 hex chars, a colon, then 32 hex chars after the
                // prefix; shorter tails are skipped and the scan moves on to the next prefix hit.
                if (i + 16 + 1 + 32 > text.Length || text[i + 16] != ':') continue;
                string cap = text.Substring(i, 16).ToUpperInvariant();
                string key = text.Substring(i + 17, 32).ToUpperInvariant();
                // The key must not run on into more hex, so a 33-hex run is not cut down to a
                // valid 32-char key.
                bool tail = i + 16 + 1 + 32 == text.Length || !IsHexChar(text[i + 16 + 1 + 32]);
                if (!IsCapId(cap) || !IsCapKey(key) || !tail) continue;
                return new CapsuleRead { Kind = CapsuleKind.Ticket, Cap = cap, Key = key,
                    Code = TicketPrefix + cap + ":" + key };
            }
            return null;
        }

        /// <summary>base64(JSON envelope) -> class V (cloud code) or class B (stasis bundle).
        /// Both the standard and the RFC 4648 base64url ('_'/'-') alphabets are read.</summary>
        static CapsuleRead FromEnvelope(string b64, ref string why)
        {
            if (b64.Length < 24 || b64.Length > MaxText) return null;
            byte[] blob = B64(b64);
            // A decoded blob must start with '{' before UTF-8 or JSON parsing is tried, which
            // turns away random base64 runs cheaply.
            if (blob == null || blob.Length < 8 || blob[0] != '{') return null;
            string json;
            // The throwing UTF-8 decoder rejects invalid byte sequences instead of quietly
            // replacing them.
            try { json = new UTF8Encoding(false, true).GetString(blob); }
            catch (Exception) { why = why ?? "a damaged code (not UTF-8)"; return null; }
            JObj env;
            try { env = J.Obj(J.Parse(json)); }
            catch (Exception) { why = why ?? "a damaged code (not JSON)"; return null; }
            if (env == null) { why = why ?? "a damaged code"; return null; }
            if (J.Int(env, "v", -1) != 1) { why = "an unknown capsule version"; return null; }

            // An ABSENT class is never accepted as stasis -- a sealed open must never
            // hinge on the OMISSION of a label.
            string cls = J.Str(env, "class");
            var r = new CapsuleRead { Code = b64 };
            r.Seed = NormSeed(J.Str(env, "seed"));
            if (r.Seed == null) { why = "a damaged code -- its seed is not a valid buddy"; return null; }
            r.From = SafeName(J.Str(env, "from"), NameMax);
            r.FromSoul = SafeSoul(J.Str(env, "fromSoul"));
            // The timestamp is clamped into a range from zero to a fixed upper bound in
            // milliseconds, so a bad value cannot go negative or run off far into the future.
            r.Ts = Math.Max(0L, Math.Min(4102444800000L, J.Long(env, "ts", 0L)));

            // An envelope with no class is read as a web code, never as stasis, so a sealed open
            // cannot depend on a missing label.
            if (cls.Length == 0)
            {
                r.Kind = CapsuleKind.WebCode; return r;
            }
            if (cls == "V")                                  // an old personal code
            {
                r.Kind = J.Str(env, "gz").Length > 0 ? CapsuleKind.PbStasis : CapsuleKind.PbSeed;
                r.Nick = SafeName(J.Str(env, "nick"), NickMax); return r;
            }
            if (cls != "B") { why = "an unknown capsule class"; return null; }
            if (J.Str(env, "kind") != "stasis") { why = "an unknown capsule kind"; return null; }
            string sha = J.Str(env, "sha"), gz = J.Str(env, "gz");
            if (!J.IsHex64(sha) || gz.Length == 0) { why = "the capsule's life is missing"; return null; }
            // This is the same limit MakeStasis and LifeBlob.MaxB64 apply to the base64 life.
            if (gz.Length > 1500000) { why = "the capsule's life is too large"; return null; }
            r.Kind = CapsuleKind.Stasis; r.Sha = sha; r.Gz = gz;
            r.Nick = SafeName(J.Str(env, "nick"), NickMax);
            JObj rec = J.Obj(env["rec"]);
            if (rec != null)
            {
                r.Wins = Clamp(J.Int(rec, "w", 0)); r.Losses = Clamp(J.Int(rec, "l", 0));
                r.Draws = Clamp(J.Int(rec, "d", 0)); r.Battles = Clamp(J.Int(rec, "b", 0));
            }
            // A battle count below the sum of wins, losses and draws is raised to that sum, so the
            // record stays consistent even when the envelope disagrees.
            if (r.Battles < r.Wins + r.Losses + r.Draws) r.Battles = Clamp(r.Wins + r.Losses + r.Draws);
            return r;
        }

        // ---------------------------------------------------------------- opening a stasis wonder

        /// <summary>Verify a stasis capsule's life through the SAME gate a cloud pull passes.
        /// Returns the resurrected world and its bytes; null on any failing gate.</summary>
        public static Sim OpenLife(CapsuleRead r, out byte[] gz, out string json, out string why)
        {
            gz = null; json = null; why = null;
            if (r == null || r.Kind != CapsuleKind.Stasis) { why = "not a stasis capsule"; return null; }
            var view = new CloudLife { Seed = r.Seed, Gz = r.Gz, Sha = r.Sha };
            return LifeBlob.Accept(view, out gz, out json, out why);
        }

        // ---------------------------------------------------------------- helpers

        static CapsuleRead Bad(string why) { return new CapsuleRead { Kind = CapsuleKind.None, Why = why }; }

        public static string NormSeed(string s)
        {
            if (s == null) return null;
            // The seed is compared in lower case, so an upper-case seed in an envelope still
            // matches.
            string t = s.Trim().ToLowerInvariant();
            return J.IsHex64(t) ? t : null;
        }

        public static string SafeName(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder(Math.Min(s.Length, max));
            foreach (char c in s)
            {
                if (b.Length >= max) break;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == ' ' || c == '-' || c == '_' || c == '.') b.Append(c);
            }
            // Disallowed characters are dropped, not swapped, and the max counts kept characters,
            // so the result may be shorter than max after the trim.
            return b.ToString().Trim();
        }

        public static string SafeSoul(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder(SoulMax);
            string t = s.ToLowerInvariant();
            foreach (char c in t)
            {
                if (b.Length >= SoulMax) break;
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z')) b.Append(c);
            }
            return b.ToString();
        }

        static int Clamp(int v) { return Math.Max(0, Math.Min(1000000, v)); }
        static bool IsHexChar(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }
        static bool IsHexUpper(string s, int n)
        {
            if (s == null || s.Length != n) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))) return false;
            return true;
        }
        static bool IsB64Run(string s)
        {
            foreach (char c in s)
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == '+' || c == '/' || c == '=' || c == '-' || c == '_')) return false;
            return true;
        }
        /// <summary>
        /// Quote, bracket and punctuation wrappers around a pasted code are cut off before
        /// decoding.
        /// </summary>
        static string Trim(string s) { return s.Trim(' ', '"', '\'', '(', ')', '[', ']', '<', '>', '{', '}', ',', ';', '.', ':', '!', '?', '`', '*'); }
        // decodes BOTH alphabets ('-'/'_' translate to '+'/'/'), padding normalised
        static byte[] B64(string s)
        {
            if (!IsB64Run(s)) return null;
            var sb = new StringBuilder(s.Length + 3);
            foreach (char c in s)
            {
                // Everything after the first '=' is dropped and padding is rebuilt from the
                // length, so extra or missing padding both decode.
                if (c == '=') break;
                sb.Append(c == '_' ? '/' : c == '-' ? '+' : c);
            }
            int pad = (4 - (sb.Length % 4)) % 4;
            // A length that is 1 mod 4 cannot be valid base64, and this returns null before the
            // decoder would throw.
            if (pad == 3) return null;
            sb.Append('=', pad);
            try { return Convert.FromBase64String(sb.ToString()); }
            catch (Exception) { return null; }
        }
    }
}

using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>
    /// The induction plan and its gate. One sense-matched porting in each of
    /// the four slots, followed by the compile in the finale slot.
    /// </summary>
    public static class InductionPlan
    {
        public static bool Want;
        /// <summary>
        /// The sense-matched plan. Each slot names the porting whose physical
        /// gate the device can actually open.
        /// </summary>
        public static Blueprint For(SenseMask s)
        {
            // The rocking porting needs both motion and the phone flag; motion alone falls back to
            // the touch-dragged cradle.
            bool rock = s.Mot && s.Phone;
            // The finale is fixed to the compile here, and Valid rejects any other finale.
            var b = new Blueprint { Finale = Finale.Compile };
            b.Phases.Add(Slot("tch", "tuck", "WARMTH"));
            b.Phases.Add(Slot("mot", rock ? "rock" : "cradle", "LATTICE"));
            // Without a microphone the slot still plays, through the touch-held pulse, so the plan
            // always has five phases.
            b.Phases.Add(Slot("mic", s.Mic ? "lullaby" : "pulse", "PULSE"));
            b.Phases.Add(Slot("cam", s.Cam ? "sunbeam" : "soothe", "LUMEN"));
            // The compile always goes last; Valid fails the plan if any other key ends it.
            b.Phases.Add(new SeqEntry { Key = "compile", Slot = "fin", Parts = new[] { "SEAM" } });
            return b;
        }

        /// <summary>True iff the plan can be started.</summary>
        public static bool Valid(Blueprint b, out string why)
        {
            why = null;
            if (b == null) { why = "no plan"; return false; }
            var ph = b.Phases;
            if (ph.Count == 0) { why = "the plan has no phases"; return false; }
            var seen = new HashSet<string>();
            for (int i = 0; i < ph.Count; i++)
            {
                var e = ph[i];
                // Phase numbers in messages count from one.
                if (e == null || string.IsNullOrEmpty(e.Key)) { why = "phase " + (i + 1) + " has no key"; return false; }
                // Both registries, because Make needs a factory and a PhaseInfo.
                if (!PhaseCatalog.Factories.ContainsKey(e.Key) || !PhaseCatalog.All.ContainsKey(e.Key))
                    { why = "no ported phase for '" + e.Key + "'"; return false; }
                // A key may appear only once in a plan.
                if (!seen.Add(e.Key)) { why = "'" + e.Key + "' is in the plan twice"; return false; }
            }
            // The phase list is known to be non-empty here, so the last index is safe.
            if (ph[ph.Count - 1].Key != "compile") { why = "the compile is not last"; return false; }
            if (b.Finale != Finale.Compile) { why = "the finale is not the compile"; return false; }
            return true;
        }

        /// <summary>
        /// The plan actually used, or null if it fails validation.
        /// </summary>
        public static Blueprint Prepare(SenseMask s, out string error)
        {
            // Prepare returns null with error set when validation fails; callers must check for
            // null.
            var bp = For(s);
            if (Valid(bp, out error)) return bp;
            return null;
        }

        /// <summary>
        /// The plan's phase keys, in order, comma-joined.
        /// </summary>
        public static string Keys(Blueprint b)
        {
            if (b == null) return "";
            var s = new StringBuilder();
            // Null entries and null keys render as "?" so the list keeps its length.
            foreach (var e in b.Phases) { if (s.Length > 0) s.Append(','); s.Append(e != null && e.Key != null ? e.Key : "?"); }
            return s.ToString();
        }

        static SeqEntry Slot(string slot, string key, string frag)
        {
            // A Pb porting speaks through its own part word; any other is
            // given the slot's fragment word.
            PhaseInfo pi;
            // Example: "lullaby" is a Pb porting, so its part is its own "PULSE"; an unregistered
            // or Px key takes the frag passed in.
            var part = PhaseCatalog.All.TryGetValue(key, out pi) && pi.Fam == Family.Pb ? pi.Part : frag;
            return new SeqEntry { Key = key, Slot = slot, Parts = new[] { part } };
        }
    }

    /// <summary>
    /// A recovery capture: either a bare 64-hex seed, or a ticket with its
    /// client seed, seed, seasonal flag and earn, pipe-separated.
    /// </summary>
    public sealed class PendingRecovery
    {
        public string Ticket;
        public string ClientSeed;
        public string Seed;
        public bool Seasonal;
        public int Earn;
        const string PREP_MARK = "W";
        /// <summary>Server message text for a ticket it does not know.</summary>
        public const string NoSuchTicket = "no such recovery ticket";
        /// <summary>
        /// A null ticket marks a bare-seed capture, encoded as the seed alone.
        /// </summary>
        public bool HasTicket { get { return Ticket != null; } }
        /// <summary>
        /// The match ignores case and may sit anywhere inside the server text.
        /// </summary>
        public static bool SaysNoSuchTicket(string serverMessage) { return serverMessage != null && serverMessage.IndexOf(NoSuchTicket, System.StringComparison.OrdinalIgnoreCase) >= 0; }
        public string Encode()
        {
            if (Ticket == null) return Seed ?? ""; // a legacy 64-hex seed capture
            // Six fields: mark, ticket, client seed, seed, seasonal flag as 1 or 0, and earn
            // clamped to 0..200 in invariant digits.
            return PREP_MARK + "|" + Ticket + "|" + ClientSeed + "|" + Seed + "|" + (Seasonal ? "1" : "0") + "|" + Mathf.Clamp(Earn, 0, 200).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        public static PendingRecovery Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // Exactly 64 characters with no pipe is read as a bare seed; its characters are not
            // checked as hex.
            if (raw.Length == 64 && raw.IndexOf('|') < 0) return new PendingRecovery { Seed = raw };
            var p = raw.Split('|');
            // Ticket is 32 lowercase hex, client seed 64; the seed may be empty, otherwise 64 hex.
            if (p.Length != 6 || p[0] != PREP_MARK || !IsHex(p[1], 32) || !IsHex(p[2], 64) || (p[3].Length > 0 && !IsHex(p[3], 64)) || (p[4] != "0" && p[4] != "1")) return null;
            int earn;
            // Earn takes one to three plain digits with no sign or spaces, and at most 200,
            // matching the clamp in Encode.
            if (p[5].Length == 0 || p[5].Length > 3 || !int.TryParse(p[5], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out earn) || earn > 200) return null;
            // An empty seed field parses back to a null Seed.
            return new PendingRecovery { Ticket = p[1], ClientSeed = p[2], Seed = p[3].Length > 0 ? p[3] : null, Seasonal = p[4] == "1", Earn = earn };
        }
        /// <summary>
        /// Only lowercase hex passes; uppercase digits are rejected.
        /// </summary>
        static bool IsHex(string s, int n) { if (s == null || s.Length != n) return false; foreach (var c in s) { if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false; } return true; }
    }

    /// <summary>Which sense machines the device offers.</summary>
    public struct SenseMask
    {
        public bool Mic;
        public bool Cam;
        public bool Mot;
        public bool Phone;
        public override string ToString()
        {
            // Each letter is upper case when that sense is present, so "mCoP" means camera and
            // phone only.
            return (Mic ? "M" : "m") + (Cam ? "C" : "c") + (Mot ? "O" : "o") + (Phone ? "P" : "p");
        }
    }

    /// <summary>One planned phase: its key, its part words and its slot.</summary>
    public sealed class SeqEntry
    {
        public string Key;
        public string[] Parts;
        public bool Resist;
        public string Slot;
        public override string ToString()
        {
            // Parts must be non-null here, or string.Join throws.
            return Key + (Resist ? "!" : "") + "[" + string.Join("+", Parts) + "]";
        }
    }

    /// <summary>A plan: the phases in order and the finale.</summary>
    public sealed class Blueprint
    {
        public Finale Finale;
        public string Fusion;
        public readonly List<SeqEntry> Phases = new List<SeqEntry>();
        public override string ToString()
        {
            var parts = new List<string>();
            // A null entry in Phases makes this throw.
            foreach (var e in Phases) parts.Add(e.ToString());
            return string.Join(" > ", parts);
        }
    }
}

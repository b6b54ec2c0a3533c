using System;
using System.Collections.Generic;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Net {

    /// <summary>
    /// The cloud-save merge gate: when local and cloud life copies differ, pull
    /// can never widen into a destructive LWW choice -- the LARGER life wins (divergence).
    /// Pure and pinnable.
    /// </summary>
    public static class CloudMerge
    {
        public enum Way { Keep, Push, Pull }

        public static Way Life(bool haveLocal, long localAge, string localSha,
                               bool haveCloud, long cloudAge, string cloudSha)
        {
            if (!haveCloud) return haveLocal ? Way.Push : Way.Keep;
            if (!haveLocal) return Way.Pull;
            // Equal hashes mean the same save, so neither side is touched whatever the ages.
            if (string.Equals(localSha, cloudSha, StringComparison.Ordinal)) return Way.Keep;
            // Age stands for life size here: the larger age wins, and equal ages with differing
            // hashes push the local copy.
            return cloudAge > localAge ? Way.Pull : Way.Push;      // bigger life wins; ties keep local
        }

        /// <summary>The collection merge.  Keys in the server list but not the cache are
        /// ADOPTED, keys in the cache but not the server are DEPARTED -- NEITHER deletes the
        /// other.</summary>
        public static CollectionPlan Collection(IEnumerable<string> serverSeeds, IEnumerable<string> localSeeds)
        {
            var plan = new CollectionPlan();
            var srv = new HashSet<string>();
            // Values that are not 64-hex seeds are ignored on both sides, and duplicates collapse
            // into the sets.
            foreach (string s in serverSeeds) { if (J.IsHex64(s)) srv.Add(s); }
            var loc = new HashSet<string>();
            foreach (string s in localSeeds) { if (J.IsHex64(s)) loc.Add(s); }
            foreach (string s in srv) if (!loc.Contains(s)) plan.Add.Add(s);
            foreach (string s in loc)
            {
                if (srv.Contains(s)) plan.Kept++;
                else plan.Depart.Add(s);
            }
            // Ordinal sorting makes the plan deterministic regardless of set order.
            plan.Add.Sort(StringComparer.Ordinal); plan.Depart.Sort(StringComparer.Ordinal);
            return plan;
        }

        /// <summary>Upload outcomes, fed from the genesis PUT replies (REFERENCE_TABLE).</summary>
        public enum Upload { Unknown, Accepted, Refused }

        /// <summary>The DEPARTURE plan after a FULL listing.  The second look
        /// confirms a departure, and an ambiguous row stays LOCAL -- never deleted on a guessed
        /// absence.</summary>
        public static DeparturePlan Departures(IEnumerable<string> local, IEnumerable<string> first,
                                               IEnumerable<string> second, IDictionary<string, Upload> upload)
        {
            var plan = new DeparturePlan();
            var loc = new HashSet<string>();
            if (local != null) foreach (string s in local) { if (J.IsHex64(s)) loc.Add(s); }
            var f1 = new HashSet<string>();
            if (first != null) foreach (string s in first) { if (J.IsHex64(s)) f1.Add(s); }
            var f2 = new HashSet<string>();
            if (second != null) foreach (string s in second) { if (J.IsHex64(s)) f2.Add(s); }
            // If either listing is empty while local rows exist, nothing leaves, because an empty
            // answer may be a failed listing.
            plan.EmptyList = loc.Count > 0 && (f1.Count == 0 || f2.Count == 0);
            var abs = new List<string>();
            // Only seeds missing from the first look are candidates; the second look and the
            // upload result can then still keep them.
            foreach (string s in loc) if (!f1.Contains(s)) abs.Add(s);
            abs.Sort(StringComparer.Ordinal);
            foreach (string k in abs)
            {
                Upload up; if (upload == null || !upload.TryGetValue(k, out up)) up = Upload.Unknown;
                // Keep reasons are checked in order: empty list, second look, accepted upload.
                // Anything left over departs.
                string stay = plan.EmptyList ? "the account's list came back EMPTY -- nothing leaves on an empty list"
                    : f2.Contains(k) ? "the second look lists it"
                    : up == Upload.Accepted ? "the server took its life up -- the account still owns it"
                    : null;
                if (stay != null) { plan.Stay.Add(k); plan.Why[k] = stay; }
                else { plan.Leave.Add(k); plan.Why[k] = up == Upload.Refused
                    ? "both looks omit it and the server refused its life (no longer the account's)"
                    : "both looks omit it"; }
            }
            return plan;
        }

        /// <summary>Deck adoption (REST_CONTRACT): adopt non-colliding server decks, first-wins on a
        /// name collision in listing order, cap 8; departures are NEVER deleted anywhere.</summary>
        public static List<Deck> Decks(IList<Deck> local, IList<Deck> cloud, int cap = 8)
        {
            var outp = new List<Deck>();
            var names = new HashSet<string>(StringComparer.Ordinal);
            // Local decks are taken first, so on a name clash a local deck beats a cloud one.
            foreach (Deck d in (local ?? new List<Deck>()))
                if (outp.Count < cap && d != null && names.Add(d.Name)) outp.Add(d);
            foreach (Deck d in (cloud ?? new List<Deck>()))
                if (outp.Count < cap && d != null && d.Name.Length > 0 && d.Seeds.Count > 0 && names.Add(d.Name))
                    outp.Add(d);
            return outp;
        }

        public sealed class CollectionPlan
        {
            public readonly List<string> Add = new List<string>();
            public readonly List<string> Depart = new List<string>();
            public int Kept;
        }
        public sealed class DeparturePlan
        {
            public bool EmptyList;
            public readonly List<string> Leave = new List<string>();
            public readonly List<string> Stay = new List<string>();
            public readonly Dictionary<string, string> Why = new Dictionary<string, string>();
        }
        public sealed class Deck
        {
            public string Name = "";
            public readonly List<string> Seeds = new List<string>();
        }
    }
}

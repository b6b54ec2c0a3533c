/*
 * Turns a creature's SelfReport, its remembered moments and its friends into short English lines
 * by looking acts, places and kinds up in fixed word tables, falling back to generic wording when
 * an index is out of range. Numbers are written with the invariant culture, and names from the
 * optional nameOf lookup go through Ascii so odd characters print as '?'. SelfCardText uses Skill,
 * Place and Plural for its card line, while the longer methods here add counts and strengths in
 * parentheses. No state is kept, so calls can come in any order.
 */
using System;
using System.Globalization;
using System.Text;
using Buddies.Evolution.Organism;

namespace Buddies.Evolution.View
{
    // The creature's own words: pure functions over what the creature has itself
    // learned and remembered, each saying so plainly when there is nothing yet to say.
    public static class SelfWords
    {
        /// <summary>
        /// The invariant culture keeps the decimal point a '.' whatever the device's locale.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// SKILL, GERUND and PAST are all indexed by the same act number, so entry k must describe
        /// the same act in each; Know's fixed phrases assume act 8 is drinking and act 3 is eating.
        /// </summary>
        private static readonly string[] SKILL =
        {
            "good at resting", "good at exploring", "good at keeping safe", "good at foraging",
            "good at play", "a good talker", "good at courting", "a good carer",
            "good at finding water", "good at making friends",
        };
        private static readonly string[] GERUND =
        {
            "resting", "approaching", "retreating", "eating", "playing", "calling out",
            "courting", "tending", "drinking", "grooming",
        };
        private static readonly string[] PAST =
        {
            "rested", "approached", "retreated", "ate", "played", "called out", "courted",
            "tended", "drank", "groomed",
        };
        /// <summary>
        /// Indexed by landmark; entry 4 is "at home", which Place returns for the home flag.
        /// </summary>
        private static readonly string[] PLACE =
        {
            "out in the open", "by the pond", "by the stream", "on the hill", "at home", "under the trees",
        };
        /// <summary>
        /// Indexed by the class MindSelf.UsualClass returns; Other treats any class outside these
        /// six as not watched yet.
        /// </summary>
        private static readonly string[] CLASS_VERB =
        {
            "resting", "approaching others", "eating or drinking", "playing", "talking", "caring for others",
        };

        // what the creature is good at, by act
        public static string Skill(int act)
        {
            // A negative act gives "good at something"; a too-large act names its number, e.g. act
            // 12 gives "good at act 12".
            return act >= 0 && act < SKILL.Length ? SKILL[act]
                : act < 0 ? "good at something"
                : "good at act " + act.ToString(IC);
        }
        private static string Gerund(int act) { return act >= 0 && act < GERUND.Length ? GERUND[act] : "doing act " + act.ToString(IC); }
        private static string Past(int act) { return act >= 0 && act < PAST.Length ? PAST[act] : "did act " + act.ToString(IC); }

        // a landmark, or home
        public static string Place(int landmark, bool home)
        {
            // Home wins over the landmark, so (2, true) reads "at home", not "by the stream".
            if (home) return PLACE[4];
            return landmark >= 0 && landmark < PLACE.Length ? PLACE[landmark] : "somewhere";
        }

        public static string KindName(int kind)
        {
            // A kind outside KIND_INFO reads "something".
            return kind >= 0 && kind < Norvanor.KIND_INFO.Length ? Norvanor.KIND_INFO[kind].Name : "something";
        }

        // a plain English plural of a kind's name
        public static string Plural(int kind)
        {
            string n = KindName(kind);
            // An empty name or one ending in "s" is kept; "berry" becomes "berries", "leaf"
            // becomes "leaves", and an unknown kind becomes "somethings".
            if (n.Length == 0 || n.EndsWith("s", StringComparison.Ordinal)) return n;
            if (n.EndsWith("y", StringComparison.Ordinal)) return n.Substring(0, n.Length - 1) + "ies";
            return n == "leaf" ? "leaves" : n + "s";
        }

        private static string F1(double v) { return v.ToString("0.0", IC); }
        private static string F2(double v) { return v.ToString("0.00", IC); }
        /// <summary>
        /// Zero and positive values get a "+", e.g. 0.34 gives "+0.3"; negatives carry their own
        /// minus.
        /// </summary>
        private static string Sgn1(double v) { return (v >= 0 ? "+" : "") + v.ToString("0.0", IC); }

        // null becomes ""; any character outside printable ASCII becomes '?'
        private static string Ascii(string s)
        {
            if (s == null) return "";
            // The string is scanned first and copied only when a bad character turns up, so the
            // usual case returns the same string.
            for (int i = 0; i < s.Length; i++) if (s[i] > 126 || s[i] < 32)
            {
                StringBuilder sb = new StringBuilder(s.Length);
                for (int j = 0; j < s.Length; j++) sb.Append(s[j] <= 126 && s[j] >= 32 ? s[j] : '?');
                return sb.ToString();
            }

            return s;
        }

        public static string GoodAt(SelfReport r)
        {
            // The 12 appears only in this message; nothing here checks it.
            if (r.GoodAtAct < 0) return "good at: nothing yet  (it needs " + 12 + " bioticks of an act to judge it)";
            return Skill(r.GoodAtAct) + "  (" + r.GoodAtCount.ToString(IC) + " times, relief " + F2(r.GoodAtRelief) + ")";
        }

        public static string Loves(SelfReport r, Func<string, string> nameOf)
        {
            if (r.LovesSeed == null) return "loves: no one yet";
            return "loves " + Ascii(nameOf != null ? nameOf(r.LovesSeed) : r.LovesSeed)
                + "  (bond " + Math.Round(r.LovesBond).ToString(IC)
                + (r.LovesKin ? ", kin" : "") + ")";
        }

        public static string Belongs(SelfReport r)
        {
            if (r.BelongsLandmark < 0 && !r.BelongsHome) return "belongs: nowhere yet";
            // BelongsCount as a rounded share of PlaceTotal, e.g. 7 of 20 gives 35; a zero total
            // gives 0 instead of dividing by zero.
            int pct = r.PlaceTotal > 0 ? (int)Math.Round(100.0 * r.BelongsCount / r.PlaceTotal) : 0;
            return "belongs " + Place(r.BelongsLandmark, r.BelongsHome) + "  (" + pct.ToString(IC) + " % of its time)";
        }

        public static string Afraid(SelfReport r)
        {
            if (r.AfraidKind < 0) return "afraid of nothing yet";
            return "afraid of " + Plural(r.AfraidKind) + "  (felt " + F2(r.AfraidValence) + ")";
        }

        // one remembered rule: an act and the feature it moves
        public static string Know(SelfReport r, int i)
        {
            // i indexes the parallel arrays KnowAct, KnowFeature and KnowOwn, so it must be in
            // range for all three.
            int act = r.KnowAct[i];
            int feature = r.KnowFeature[i];
            float own = r.KnowOwn[i];
            // The sign of own picks the direction; zero counts as raising.
            bool down = own < 0f;
            string what = feature >= 0 && feature < MindSelf.FEATURE_NAMES.Length ? MindSelf.FEATURE_NAMES[feature] : "feature " + feature.ToString(IC);
            string act_ = Gerund(act);

            // the familiar pairings read as cause and result; the rest name the act first
            // and then the direction it moves the feature
            string relation;
            // Each fixed phrase needs act, feature and direction to match; e.g. act 8, feature 1
            // with own -1.2 reads "drinking quenches me" and then the feature's name and -1.2.
            if (act == 8 && feature == 1 && down) relation = "drinking quenches me";
            else if (act == 3 && feature == 0 && down) relation = "eating feeds me";
            else if (act == 0 && feature == 2 && down) relation = "resting restores me";
            else if (act == 4 && feature == 6 && down) relation = "playing cures my boredom";
            else if (act == 9 && feature == 5 && down) relation = "grooming eases my loneliness";
            else if (act == 3 && feature == 15 && !down) relation = "eating fills my gut";
            else if (act == 8 && feature == 11 && !down) relation = "drinking tops up my water";
            else relation = act_ + (down ? " lowers my " : " raises my ") + what;

            return relation + "  (" + what + " " + Sgn1(own) + ")";
        }

        // how long ago, from bioticks
        private static string Ago(long bio)
        {
            // A memory stamped after nowBio clamps to 0; three bioticks make a second, e.g. 600
            // bioticks gives 200 s and "3 min ago", while 90 minutes or more switch to hours.
            if (bio < 0) bio = 0;
            double s = bio / 3.0;
            return s < 90 ? Math.Round(s).ToString(IC) + " s ago"
                 : s < 5400 ? Math.Round(s / 60).ToString(IC) + " min ago"
                 : F1(s / 3600) + " h ago";
        }

        // a moment it remembers
        public static string Memory(AutoMemory m, long nowBio, Func<string, string> nameOf)
        {
            StringBuilder sb = new StringBuilder(112);
            // Landmark 4 is passed as home, so it reads "at home".
            sb.Append(Place(m.Landmark, m.Landmark == 4));
            if (m.Comp1 != null)
            {
                sb.Append(" with ").Append(Ascii(nameOf != null ? nameOf(m.Comp1) : m.Comp1));
                // A second companion is named only when there is a first.
                if (m.Comp2 != null) sb.Append(" and ").Append(Ascii(nameOf != null ? nameOf(m.Comp2) : m.Comp2));
            }
            sb.Append(" -- ").Append(m.Act >= 0 ? Past(m.Act) : "was there");
            if (m.Kind >= 0) sb.Append(", eyes on the ").Append(KindName(m.Kind));
            sb.Append(" -- ");
            // Relief within 0.05 of zero reads "no change"; valence within 0.1 of zero reads
            // "mixed".
            sb.Append(m.Relief > 0.05f ? "relief +" + F2(m.Relief)
                    : m.Relief < -0.05f ? "it got worse (" + F2(m.Relief) + ")" : "no change");
            sb.Append("  (it felt ").Append(m.Valence > 0.1f ? "good" : m.Valence < -0.1f ? "bad" : "mixed")
                .Append(", ").Append(Ago(nowBio - m.T)).Append(')');
            return sb.ToString();
        }

        // one of the creature's friends, as it knows them
        public static string Other(Friend f, double kinship, Func<string, string> nameOf)
        {
            StringBuilder sb = new StringBuilder(80);
            sb.Append(Ascii(nameOf != null ? nameOf(f.Seed) : f.Seed))
                .Append("  -  bond ").Append(Math.Round(f.Bond).ToString(IC));
            // Any positive kinship adds ", kin".
            if (kinship > 0) sb.Append(", kin");
            int cls = MindSelf.UsualClass(f);
            // A negative class or one past the table reads "not watched yet".
            if (cls >= 0 && cls < CLASS_VERB.Length)
                sb.Append("  -  usually ").Append(CLASS_VERB[cls]).Append("  (watched ").Append(f.Seen.ToString(IC)).Append(" times)");
            else
                sb.Append("  -  not watched yet");
            return sb.ToString();
        }
    }
}

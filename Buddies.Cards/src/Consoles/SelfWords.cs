using System;
using System.Globalization;
using System.Text;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Cards.Consoles
{
    /// <summary>
    /// Sentence-crafting for the self card. No Unity references; the card font only draws
    /// printable ASCII, so names are cleaned before they reach it.
    /// </summary>
    public static class SelfWords
    {
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        // The act names, as self-report wants them. Indexed by act id; mind's own acts past
        // the table are below.
        private static readonly string[] SKILL = {
            "good at resting", "good at exploring", "good at keeping safe",
            "good at foraging", "good at play", "a good talker",
            "good at courting", "a good carer", "good at finding water",
            "good at making friends", "good at showing off",
        };
        // The same acts in the other two shapes the sentences need: the act doing something, and
        // the act that was done.
        private static readonly string[] GERUND = {
            "resting", "approaching", "retreating", "eating", "playing", "calling out",
            "courting", "tending", "drinking", "grooming", "showing off",
        };
        private static readonly string[] PAST = {
            "rested", "approached", "retreated", "ate", "played", "called out",
            "courted", "tended", "drank", "groomed", "showed off",
        };

        public static string Skill(int act)
        {
            // Act ids 0 to 10 come from the table; anything else falls to MindAct, and only when
            // that gives null does the fallback text apply.
            if (act >= 0 && act < SKILL.Length) return SKILL[act];
            string s = MindAct(act, 0);
            // A negative act with no mind form reads "good at something"; a positive one keeps its
            // number, so act 70 reads "good at act 70".
            return s ?? (act < 0 ? "good at something" : "good at act " + act.ToString(IC));
        }

        private static string Gerund(int act)
        {
            if (act >= 0 && act < GERUND.Length) return GERUND[act];
            string s = MindAct(act, 1);
            return s ?? ("doing act " + act.ToString(IC));
        }

        private static string Past(int act)
        {
            if (act >= 0 && act < PAST.Length) return PAST[act];
            string s = MindAct(act, 2);
            return s ?? ("did act " + act.ToString(IC));
        }

        /// <summary>Mind's own acts only: form 0 is a skill, 1 a gerund, anything else a past.
        /// Null for any other act.</summary>
        private static string MindAct(int act, int form)
        {
            // Ids 32 and 33 have their own wording, and 34 to 63 all share one. Ids 11 to 31 and
            // anything past 63 get null, so the caller's fallback applies.
            if (act == 32) return form == 1 ? "taking a closer look"
                : form == 0 ? "careful with new things" : "took a closer look";
            if (act == 33) return form == 1 ? "going where it remembers food"
                : form == 0 ? "good at finding its way back" : "went where it remembered food";
            if (act > 33 && act <= 63) return form == 1 ? "doing one of its own ways"
                : form == 0 ? "good at its own ways" : "did one of its own ways";
            return null;
        }

        private static readonly string[] PLACE = {
            "out in the open", "by the pond", "by the stream", "on the hill", "at home",
            "under the trees",
        };

        /// <summary>Landmark ids are the PLACE indices; home is landmark 4. Anything past the
        /// table is 'somewhere'.</summary>
        public static string Place(int landmark, bool home)
        {
            // Home wins over any landmark id, so a report can be at home and still carry some
            // other landmark.
            if (home) return PLACE[4];
            return landmark >= 0 && landmark < PLACE.Length ? PLACE[landmark] : "somewhere";
        }

        /// <summary>Food kind ids index the kind table; the table's Name cell is the noun.</summary>
        public static string KindName(int kind)
        {
            // An out-of-range kind gives "something", and Plural then makes that "somethings".
            if (kind < 0 || kind >= Norvanor.KIND_INFO.Length) return "something";
            return Norvanor.KIND_INFO[kind].Name;
        }

        /// <summary>'leaf' reads as 'leaves'; every noun in the table that ends in y is a
        /// consonant-y and loses it.</summary>
        public static string Plural(int kind)
        {
            string n = KindName(kind);
            if (n.Length == 0) return n;
            // Rules are checked in this order: a noun already ending in s stays as it is, and the
            // y rule runs before the leaf rule.
            if (n.EndsWith("s", StringComparison.Ordinal)) return n;
            // Every y ending becomes "ies", with no vowel check, so a noun like "toy" would read
            // "toies".
            if (n.EndsWith("y", StringComparison.Ordinal)) return n.Substring(0, n.Length - 1) + "ies";
            if (n == "leaf") return "leaves";
            return n + "s";
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot whatever the device locale is.
        /// </summary>
        private static string F1(double v) { return v.ToString("0.0", IC); }
        private static string F2(double v) { return v.ToString("0.00", IC); }
        /// <summary>A signed delta: '+0.2' and '-0.1'.</summary>
        private static string Sgn1(double v) { return (v >= 0 ? "+" : "") + v.ToString("0.0", IC); }

        /// <summary>Names may hold Unicode the card's glyph table cannot draw. Keep printable
        /// ASCII only; anything else becomes '?'.</summary>
        private static string Ascii(string s)
        {
            if (s == null) return "";
            // Strings that are already printable ASCII are returned as they are, so copying only
            // happens when some character is outside space to tilde.
            for (int i = 0; i < s.Length; i++) if (s[i] > '~' || s[i] < ' ')
            {
                var sb = new StringBuilder(s.Length);
                // Each UTF-16 unit outside the range becomes one '?', so a surrogate pair gives
                // "??".
                for (int j = 0; j < s.Length; j++) sb.Append(s[j] <= '~' && s[j] >= ' ' ? s[j] : '?');
                return sb.ToString();
            }
            return s;
        }

        public static string GoodAt(SelfReport r)
        {
            if (r.GoodAtAct < 0)
                return "good at: nothing yet  (it needs " + 12.ToString()
                    + " bioticks of an act to judge it)";
            return Skill(r.GoodAtAct) + "  (" + r.GoodAtCount.ToString(IC) + " times, relief " + F2(r.GoodAtRelief) + ")";
        }

        public static string Loves(SelfReport r, Func<string, string> nameOf)
        {
            if (r.LovesSeed == null) return "loves: no one yet";
            // A name from nameOf is cleaned as well, because it may hold characters the font
            // cannot draw.
            return "loves " + Ascii(nameOf != null ? nameOf(r.LovesSeed) : r.LovesSeed)
                + "  (bond " + Math.Round(r.LovesBond).ToString(IC) + (r.LovesKin ? ", kin" : "") + ")";
        }

        public static string Belongs(SelfReport r)
        {
            if (r.BelongsLandmark < 0 && !r.BelongsHome) return "belongs: nowhere yet";
            // Zero time spent anywhere gives 0 % and avoids a divide by zero. For example, 30 of
            // 120 visits gives 25 %.
            int pc = r.PlaceTotal > 0 ? (int)Math.Round(100.0 * r.BelongsCount / r.PlaceTotal) : 0;
            return "belongs " + Place(r.BelongsLandmark, r.BelongsHome) + "  (" + pc.ToString(IC) + " % of its time)";
        }

        public static string Afraid(SelfReport r)
        {
            if (r.AfraidKind < 0) return "afraid of nothing yet";
            return "afraid of " + Plural(r.AfraidKind) + "  (felt " + F2(r.AfraidValence) + ")";
        }

        /// <summary>What it has learned one act does to one feature. A few pairings read as a
        /// plain sentence; everything else takes the act, the direction and the feature.</summary>
        public static string Know(SelfReport r, int i)
        {
            // The caller owns i and must keep it inside the Know arrays. It is not checked here.
            int act = r.KnowAct[i], f = r.KnowFeature[i];
            float own = r.KnowOwn[i];
            bool down = own < 0f;
            string feat = f >= 0 && f < MindSelf.FEATURE_NAMES.Length ? MindSelf.FEATURE_NAMES[f] : "feature " + f.ToString(IC);
            string g = Gerund(act);
            string s;
            // The special sentences depend on the sign as well. If the effect goes the other way,
            // the generic sentence is used.
            if (act == 8 && f == 1 && down) s = "drinking quenches me";
            else if (act == 3 && f == 0 && down) s = "eating feeds me";
            else if (act == 0 && f == 2 && down) s = "resting restores me";
            else if (act == 4 && f == 6 && down) s = "playing cures my boredom";
            else if (act == 9 && f == 5 && down) s = "grooming eases my loneliness";
            else if (act == 3 && f == 15 && !down) s = "eating fills my gut";
            else if (act == 8 && f == 11 && !down) s = "drinking tops up my water";
            else s = g + (down ? " lowers my " : " raises my ") + feat;
            // The signed delta is always added, so even the special sentences still show their
            // number.
            return s + "  (" + feat + " " + Sgn1(own) + ")";
        }

        /// <summary>In bioticks, three to the second.</summary>
        private static string Ago(long bio)
        {
            if (bio < 0) bio = 0;
            // 270 bioticks is 90 s, which is the point where the text switches to minutes. 16200
            // bioticks is 90 min, where it switches to hours.
            double sec = bio / 3.0;
            if (sec < 90) return Math.Round(sec).ToString(IC) + " s ago";
            if (sec < 90 * 60) return Math.Round(sec / 60).ToString(IC) + " min ago";
            return F1(sec / 3600) + " h ago";
        }

        /// <summary>
        /// A remembered moment: where, with whom, what it did, how it went, and when.
        /// </summary>
        public static string Memory(AutoMemory m, long nowBio, Func<string, string> nameOf)
        {
            var sb = new StringBuilder(112);
            // Landmark 4 is home, so it is passed as the home flag.
            sb.Append(Place(m.Landmark, m.Landmark == 4));
            if (m.Comp1 != null)
            {
                sb.Append(" with ").Append(Ascii(nameOf != null ? nameOf(m.Comp1) : m.Comp1));
                if (m.Comp2 != null) sb.Append(" and ").Append(Ascii(nameOf != null ? nameOf(m.Comp2) : m.Comp2));
            }
            sb.Append(" -- ").Append(m.Act >= 0 ? Past(m.Act) : "was there");
            if (m.Kind >= 0) sb.Append(", eyes on the ").Append(KindName(m.Kind));
            sb.Append(" -- ");
            // The band from -0.05 to 0.05 reads as "no change", so tiny shifts do not show as
            // relief.
            if (m.Relief > 0.05f) sb.Append("relief +").Append(F2(m.Relief));
            else if (m.Relief < -0.05f) sb.Append("it got worse (").Append(F2(m.Relief)).Append(')');
            else sb.Append("no change");
            // The band from -0.1 to 0.1 reads as "mixed".
            sb.Append("  (it felt ").Append(m.Valence > 0.1f ? "good" : m.Valence < -0.1f ? "bad" : "mixed")
                .Append(", ").Append(Ago(nowBio - m.T)).Append(')');
            return sb.ToString();
        }

        /// <summary>One other character: who it is to it, and what they're usually out doing.</summary>
        public static string Other(Friend f, double kinship, Func<string, string> nameOf)
        {
            var sb = new StringBuilder(80);
            sb.Append(Ascii(nameOf != null ? nameOf(f.Seed) : f.Seed))
                .Append("  -  bond ").Append(Math.Round(f.Bond).ToString(IC));
            if (kinship > 0) sb.Append(", kin");
            int u = MindSelf.UsualClass(f);
            // UsualClass can return 6, which is past CLASS_VERB, so that case falls into "not
            // watched yet".
            if (u >= 0 && u < CLASS_VERB.Length)
                sb.Append("  -  usually ").Append(CLASS_VERB[u]).Append("  (watched ").Append(f.Seen.ToString(IC)).Append(" times)");
            else
                sb.Append("  -  not watched yet");
            return sb.ToString();
        }

        private static readonly string[] CLASS_VERB = {
            "resting", "approaching others", "eating or drinking", "playing", "talking", "caring for others",
        };
    }

    /// <summary>
    /// Plain-language sentences for the same self numbers: no numbers and no signed labels,
    /// just words anyone can read. Output is kept to printable ASCII.
    /// </summary>
    public static class SelfPlain
    {
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        // The remembered act as something anyone would do.
        private static readonly string[] DOING = {
            "Resting", "Going up to others", "Backing away", "Eating", "Playing", "Calling out",
            "Courting", "Caring for others", "Drinking", "Grooming", "Showing off",
        };
        private static readonly string[] DID = {
            "rested", "went up to a friend", "backed away", "ate", "played", "called out",
            "courted", "looked after someone", "drank", "groomed", "showed off",
        };
        // What it is good at, in plain words.
        private static readonly string[] LIKES = {
            "resting", "finding others", "keeping safe", "finding food", "playing", "chatting",
            "courting", "looking after others", "finding water", "making friends", "showing off",
        };

        /// <summary>
        /// Features 8 to 12 and 15 are stores, so a rise in them counts as good. For every other
        /// feature a fall counts as good.
        /// </summary>
        private static bool MoreIsGood(int f) { return (f >= 8 && f <= 12) || f == 15; }

        /// <summary>Features going up/down, each as a state you would recognise.</summary>
        private static readonly string[] LESS = {
            "less hungry", "less thirsty", "less tired", "less sore", "less scared", "less lonely",
            "less bored", "less sick", "lower on sugar", "lower on stores", "leaner", "drier",
            "lower on energy", "less hurt inside", "cooler", "emptier",
        };
        private static readonly string[] MORE = {
            "hungrier", "thirstier", "more tired", "more sore", "more scared", "lonelier", "more bored",
            "sicker", "full of sugar", "better stocked up", "plumper", "better watered", "full of energy",
            "more hurt inside", "feverish", "fuller",
        };

        /// <summary>One learned effect as a plain sentence, e.g. "Eating makes it more tired".
        /// up/good let the renderer pick green/red without re-reading signs.</summary>
        public static string Know(SelfReport r, int i, out bool up, out bool good)
        {
            int act = r.KnowAct[i], f = r.KnowFeature[i];
            // A delta of exactly zero counts as up.
            up = r.KnowOwn[i] >= 0f;
            good = MoreIsGood(f) ? up : !up;
            string g = act >= 0 && act < DOING.Length ? DOING[act] : "Doing that";
            string feat = f >= 0 && f < LESS.Length
                ? (up ? MORE[f] : LESS[f]) : (up ? "feel more" : "feel less");
            return g + " makes it " + feat;
        }

        /// <summary>A remembered moment: what, with whom, where, whether it helped. How long ago
        /// and how it felt come back separately.</summary>
        public static string Memory(AutoMemory m, long nowBio, Func<string, string> nameOf, out int felt, out string ago)
        {
            var sb = new StringBuilder(96);
            string did = m.Act >= 0 && m.Act < DID.Length ? DID[m.Act] : "was there";
            // Every DID entry and "was there" is non-empty, so did[0] is always there to
            // capitalise.
            sb.Append(char.ToUpperInvariant(did[0])).Append(did, 1, did.Length - 1);
            if (m.Comp1 != null)
            {
                sb.Append(" with ").Append(nameOf != null ? nameOf(m.Comp1) : m.Comp1);
                if (m.Comp2 != null) sb.Append(" and ").Append(nameOf != null ? nameOf(m.Comp2) : m.Comp2);
            }
            sb.Append(' ').Append(SelfWords.Place(m.Landmark, m.Landmark == 4));
            if (m.Kind >= 0) sb.Append(", watching the ").Append(SelfWords.KindName(m.Kind));
            felt = m.Valence > 0.1f ? 1 : m.Valence < -0.1f ? -1 : 0;
            // Only the two real outcomes get a phrase.
            if (m.Relief > 0.05f) sb.Append(" -- it helped");
            else if (m.Relief < -0.05f) sb.Append(" -- it made things worse");
            ago = Ago(nowBio - m.T);
            // Names are not cleaned one by one here. The whole sentence is cleaned once at the
            // end.
            return Ascii(sb.ToString());
        }

        private static string Ago(long bio)
        {
            if (bio < 0) bio = 0;
            double sec = bio / 3.0;
            // Anything under 90 s reads "just now". Hours are used below 48 h, and days after
            // that.
            if (sec < 90) return "just now";
            if (sec < 90 * 60) return Math.Round(sec / 60).ToString(IC) + " min ago";
            if (sec < 48 * 3600) return Math.Round(sec / 3600).ToString(IC) + " h ago";
            return Math.Round(sec / 86400).ToString(IC) + " days ago";
        }

        /// <summary>What they're mostly out doing, in the words the sentence wants.</summary>
        public static string Usually(Friend f)
        {
            switch (MindSelf.UsualClass(f))
            {
                case 0: return "resting";
                case 1: return "out exploring";
                case 2: return "eating";
                case 3: return "playing";
                case 4: return "chatting";
                case 5: return "caring";
                case 6: return "squabbling";
                // An unknown class gives an empty string, which callers can read as nothing to
                // show.
                default: return "";
            }
        }

        public static string GoodAt(SelfReport r)
        {
            // A negative act gives an empty string, meaning nothing learned yet. A positive act
            // past the table gives "something".
            return r.GoodAtAct >= 0 && r.GoodAtAct < LIKES.Length ? LIKES[r.GoodAtAct] : (r.GoodAtAct < 0 ? "" : "something");
        }

        public static string Loves(SelfReport r, Func<string, string> nameOf)
        {
            return r.LovesSeed != null ? Ascii(nameOf != null ? nameOf(r.LovesSeed) : r.LovesSeed) + (r.LovesKin ? " (family)" : "") : "";
        }

        public static string Belongs(SelfReport r)
        {
            return r.BelongsLandmark >= 0 || r.BelongsHome ? SelfWords.Place(r.BelongsLandmark, r.BelongsHome) : "";
        }

        public static string Afraid(SelfReport r)
        {
            return r.AfraidKind >= 0 ? SelfWords.Plural(r.AfraidKind) : "";
        }

        /// <summary>Including the rival it grew a fear of.</summary>
        public static string Afraid(SelfReport r, Func<string, string> nameOf)
        {
            string s = Afraid(r);
            if (r.AfraidRival == null) return s;
            string who = Ascii(nameOf != null ? nameOf(r.AfraidRival) : r.AfraidRival) + " (a rival)";
            // If the report has only a rival and no kind, the rival's phrase stands alone.
            return s.Length > 0 ? s + " and " + who : who;
        }

        private static string Ascii(string s)
        {
            if (s == null) return "";
            for (int i = 0; i < s.Length; i++) if (s[i] > '~' || s[i] < ' ')
            {
                var sb = new StringBuilder(s.Length);
                for (int j = 0; j < s.Length; j++) sb.Append(s[j] <= '~' && s[j] >= ' ' ? s[j] : '?');
                return sb.ToString();
            }
            return s;
        }
    }

    /// <summary>
    /// The self card's text: up to four sentences (what it is good at, whom it loves, where it
    /// belongs, what it fears), joined into one line and cached while they stay the same.
    /// </summary>
    public sealed class SelfCardText
    {
        public const string EMPTY = "still getting to know itself";

        private Sim _for;
        private bool _home;
        private string _loves;
        private string _rival;
        private string _text;
        /// <summary>
        /// -2 is never a real report value, so the first call always misses the cache.
        /// </summary>
        private int _good = -2;
        private int _land = -2;
        private int _afraid = -2;

        /// <summary>How many of the four sentences the report has; 0 when there aren't any.</summary>
        public static int Parts(SelfReport r)
        {
            // Each of these counts must match the condition that appends its sentence in Text.
            int n = (r.GoodAtAct >= 0 ? 1 : 0) + (r.LovesSeed != null ? 1 : 0);
            n += r.BelongsLandmark >= 0 || r.BelongsHome ? 1 : 0;
            n += r.AfraidKind >= 0 || r.AfraidRival != null ? 1 : 0;
            return n;
        }
        public string Text(Sim sim, System.Func<string, string> nameOf)
        {
            if (sim == null) return null;
            SelfReport r = Reports.SelfReportOf(sim);
            // A report that is not valid gives null, not EMPTY, so callers can tell "no data"
            // apart from "nothing learned".
            if (!r.Valid) return null;
            // Cache on what the sentences are actually made of.
            if (ReferenceEquals(_for, sim) && _text != null
                && _good == r.GoodAtAct && _land == r.BelongsLandmark && _home == r.BelongsHome
                && _afraid == r.AfraidKind && ReferenceEquals(_loves, r.LovesSeed) && ReferenceEquals(_rival, r.AfraidRival))
                return _text;
            // The key is stored before the text is built, and the key check above also needs _text
            // to be non-null.
            _for = sim; _good = r.GoodAtAct; _land = r.BelongsLandmark; _home = r.BelongsHome;
            _afraid = r.AfraidKind; _loves = r.LovesSeed; _rival = r.AfraidRival;
            var sb = new StringBuilder(96);
            int n = 0;
            // Good-at leads when it exists; the other sentences keep their order.
            if (r.GoodAtAct >= 0) { sb.Append(SelfWords.Skill(r.GoodAtAct)); n++; }
            // Seeds are compared by reference, so a new string with the same value rebuilds the
            // text. This is costly, but the result is still correct.
            if (r.LovesSeed != null) { if (n++ > 0) sb.Append(" -- "); sb.Append("loves ").Append(nameOf != null ? nameOf(r.LovesSeed) : r.LovesSeed); }
            if (r.BelongsLandmark >= 0 || r.BelongsHome) { if (n++ > 0) sb.Append(" -- "); sb.Append("belongs ").Append(SelfWords.Place(r.BelongsLandmark, r.BelongsHome)); }
            if (r.AfraidKind >= 0 || r.AfraidRival != null)
            {
                if (n++ > 0) sb.Append(" -- ");
                sb.Append("afraid of ");
                if (r.AfraidKind >= 0) sb.Append(SelfWords.Plural(r.AfraidKind));
                if (r.AfraidRival != null)
                {
                    if (r.AfraidKind >= 0) sb.Append(" and ");
                    sb.Append(nameOf != null ? nameOf(r.AfraidRival) : r.AfraidRival);
                }
            }
            // Names and kind names may carry Unicode the card cannot draw.
            _text = n > 0 ? ToAscii(sb.ToString()) : EMPTY;
            return _text;
        }

        private static string ToAscii(string s)
        {
            for (int i = 0; i < s.Length; i++) if (s[i] > '~' || s[i] < ' ')
            {
                var sb = new StringBuilder(s.Length);
                for (int j = 0; j < s.Length; j++) sb.Append(s[j] <= '~' && s[j] >= ' ' ? s[j] : '?');
                return sb.ToString();
            }
            return s;
        }
    }
}

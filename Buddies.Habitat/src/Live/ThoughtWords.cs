/*
 * Builds the short English phrases the HUD shows for a buddy: its current deed, loudest need, mood
 * and stage caption, lesson and discovery notes, and plan-step glyph numbers, all read from state
 * on a Sim. Line is the main entry. LineBase tries sleep and carry states, then CraftLine,
 * HearthLine, WildsLine, MindEyeText.Notable and finally Act, and keeps the first non-null answer;
 * WithSelf then appends the buddy's self-card clause. The Wilds, Hearth and craft phrase tables
 * are filled on first use by WildsTables, HearthTables and CraftTables, each guarded by its own
 * ready flag, and HearthTables calls WildsTables first. Per-friend lines are cached in static
 * dictionaries keyed by genome seed and named through the static NameOf delegate; the caches have
 * no locking.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Buddies.Cards.Consoles;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// Turns a buddy's drive/perception state into plain words for the HUD: what it's doing
    /// right now, what it needs, and how it's feeling.
    ///
    /// Everything here is a pure function of state the sim already computed; phrases are
    /// built lazily once and memoised, so repeated reads stay cheap.
    /// </summary>
    public static class ThoughtWords
    {
        /// <summary>The fallback when no action or attended kind gives a better phrase.</summary>
        private const string ACT_ANY = "looking around";

        /// <summary>Per drive: [0] = the drive's name, [1..4] = the phrase for band 0..3.
        /// Aligned 1:1 with DRIVE_OF.</summary>
        private static readonly string[][] NEEDS = new string[][]
        {
            new string[]{"HUNGER", "they are comfortable", "they could eat", "they are getting hungry", "they are very hungry"},
            new string[]{"FATIGUE", "they are rested", "they are winding down", "they are getting tired", "they are exhausted"},
            new string[]{"PAIN", "they are unhurt", "something smarts", "they are hurting", "they are in real pain"},
            new string[]{"LONELINESS", "they feel your company", "they would like you near", "they are lonely", "they are very lonely"},
            new string[]{"BOREDOM", "they are occupied", "they want something to do", "they are bored", "they are restless and bored"},
            new string[]{"CURIOSITY", "nothing has caught their eye", "something has caught their eye", "they are curious", "they are burning to know"},
        };

        /// <summary>Chem indices of the drives, in NEEDS' order.</summary>
        private static readonly int[] DRIVE_OF = new int[] { 16, 17, 18, 20, 21, 22 };

        /// <summary>
        /// Act's memo: one phrase per (last action, attended kind) pair; the extra row and
        /// column stand for "no action" and "nothing attended".
        /// </summary>
        private static readonly string[,] _lines = new string[Norvanor.ACTIONS.Length + 1, Norvanor.KIND_INFO.Length + 1];

        /// <summary>
        /// Per-buddy memo for WithSelf. Out is reused only while Line still matches the new base
        /// line by value and Self is the very same string instance as the new self-card text.
        /// </summary>
        private sealed class SelfMemo
        {
            /// <summary>
            /// One card object per buddy. WithSelf compares the card's result by reference, so a
            /// new string with the same text still rebuilds Story.
            /// </summary>
            public readonly SelfCardText Card = new SelfCardText();
            public string Line;           // LineBase output this story was built for
            public string Self;           // the exact resolved "self" text the story was built from
            public string Story;          // SelfStory(Self): the "why" clause, capitalised & lightly punctuated
            public string Out;            // Line + "  -  " + Story
        }

        /// <summary>
        /// ConditionalWeakTable keys on the Sim without keeping it alive, so a buddy's memo goes
        /// away once its Sim is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Sim, SelfMemo> _selfMemo = new ConditionalWeakTable<Sim, SelfMemo>();

        /// <summary>
        /// Indexed by action number. ActPhrase and ActAlone treat any action at or beyond this
        /// length as unknown.
        /// </summary>
        private static readonly string[] ACT_ALONE = new string[]
        {
            "having a little rest",
            "wandering over to see something",
            "keeping its distance",
            "looking for something to eat",
            "playing about",
            "chatting away",
            "courting a sweetheart",
            "looking after the others",
            "having a drink",
            "grooming a friend",
            "showing off",
        };

        /// <summary>
        /// Same indexing as ACT_ALONE. Each entry's single {0} slot receives "the " plus the kind
        /// name. ActPhrase bounds-checks against ACT_ALONE and then indexes this array, so this
        /// array needs at least as many entries.
        /// </summary>
        private static readonly string[] ACT_WITH = new string[]
        {
            "resting, thinking about {0}",
            "going over to {0}",
            "backing away from {0}",
            "eating {0}",
            "playing with {0}",
            "chatting about {0}",
            "courting, with {0} on its mind",
            "looking after the others, near {0}",
            "having a drink, thinking about {0}",
            "grooming a friend, thinking about {0}",
            "showing off, eyes on {0}",
        };

        /// <summary>
        /// Every non-empty string Mood returns, in the order used as the column index of _captions.
        /// StageMood caches only moods found here.
        /// </summary>
        private static readonly string[] MOODS = new string[] { "echo", "asleep", "hurting", "lively", "calm" };
        /// <summary>
        /// The extra row holds captions for a life stage outside LIFE_STAGES.
        /// </summary>
        private static readonly string[,] _captions = new string[Norvanor.LIFE_STAGES.Length + 1, MOODS.Length];

        /// <summary>
        /// Here a is an action index or -1 for none, and k is a kind index or -1 for nothing
        /// attended. For example, a = 3 with a kind that is not ingestible gives "hungry, eyeing
        /// the ..." instead of "eating the ...". A = 4 with a kind that is neither playable nor
        /// ingestible gives "playing near the ...".
        /// </summary>
        private static string ActPhrase(int a, int k)
        {
            bool withKind = k >= 0 && k < Norvanor.KIND_INFO.Length;
            // An unknown action still names an attended kind ("looking at the ...") and falls back
            // to ACT_ANY only when nothing is attended.
            if (a < 0 || a >= ACT_ALONE.Length)
                return withKind ? ("looking at the " + Norvanor.KIND_INFO[k].Name) : ACT_ANY;
            if (!withKind)
                return ACT_ALONE[a];
            Norvanor.KindInfo kind = Norvanor.KIND_INFO[k];
            string name = "the " + kind.Name;
            if (a == 3 && !kind.Ingestible) return "hungry, eyeing " + name;
            if (a == 4 && !kind.Playable && !kind.Ingestible) return "playing near " + name;
            return string.Format(ACT_WITH[a], name);
        }

        /// <summary>
        /// Out-of-range actions and kinds map to the sentinel row and column, so every combination
        /// has a cache slot. ActPhrase receives -1 for the sentinels. For example, LastAction -1
        /// with no Attend uses _lines[ACTIONS.Length, KIND_INFO.Length], which ends up holding
        /// "looking around".
        /// </summary>
        public static string Act(Sim s)
        {
            int a = s != null && s.LastAction >= 0 && s.LastAction < Norvanor.ACTIONS.Length ? s.LastAction : Norvanor.ACTIONS.Length;
            int k = s != null && s.Attend != null && s.Attend.Kind >= 0 && s.Attend.Kind < Norvanor.KIND_INFO.Length ? s.Attend.Kind : Norvanor.KIND_INFO.Length;
            // Null marks a phrase that has not been built yet. Each pair is built once and reused
            // for every buddy.
            string cached = _lines[a, k];
            if (cached == null)
            {
                cached = ActPhrase(a < Norvanor.ACTIONS.Length ? a : -1, k < Norvanor.KIND_INFO.Length ? k : -1);
                _lines[a, k] = cached;
            }
            return cached;
        }

        /// <summary>
        /// Same lookup as ActWhenLeft, except that an unknown action gives ACT_ANY rather than
        /// null.
        /// </summary>
        public static string ActAlone(int a)
        {
            return a >= 0 && a < ACT_ALONE.Length ? ACT_ALONE[a] : ACT_ANY;
        }

        /// <summary>The loudest drive's phrase for how hard it's hitting; empty if s is null.</summary>
        public static string Need(Sim s)
        {
            // A null Sim or missing chemistry reads as no need at all.
            if (s == null || s.Chem == null) return "";
            double best = -1;
            int bestIdx = -1;
            // The strict comparison means ties go to the earlier drive in NEEDS order. With hunger
            // at 150 and fatigue at 150, hunger wins.
            for (int i = 0; i < DRIVE_OF.Length; i++)
            {
                double v = s.Chem[DRIVE_OF[i]];
                if (v > best) { best = v; bestIdx = i; }
            }
            // Because best starts at -1, this only happens when no drive reads above -1.
            if (bestIdx < 0) return "";
            // The thresholds are shared with NeedBand, HungerBand and LoudestDrive. For example, a
            // reading of 130 is not above 130, so it falls in band 1 and reads "they could eat"
            // for hunger. A reading of 131 falls in band 2.
            int band = best > 200 ? 3 : best > 130 ? 2 : best > 60 ? 1 : 0;
            // Column 0 of each row holds the drive name, so the band is offset by one.
            return NEEDS[bestIdx][1 + band];
        }

        /// <summary>The loudest drive's band (0..3); curious tells whether that drive is curiosity.</summary>
        public static int NeedBand(Sim s, out bool curious)
        {
            // Runs the same scan as Need and uses the same thresholds.
            curious = false;
            if (s == null || s.Chem == null) return 0;
            double best = -1;
            int bestIdx = -1;
            for (int i = 0; i < DRIVE_OF.Length; i++)
            {
                double v = s.Chem[DRIVE_OF[i]];
                if (v > best) { best = v; bestIdx = i; }
            }
            if (bestIdx < 0) return 0;
            // Chem index 22 is the last DRIVE_OF entry, which is the CURIOSITY row of NEEDS.
            curious = DRIVE_OF[bestIdx] == 22;
            return best > 200 ? 3 : best > 130 ? 2 : best > 60 ? 1 : 0;
        }

        /// <summary>The hunger drive's band (0..3).</summary>
        public static int HungerBand(Sim s)
        {
            // Reads chem 16, the first DRIVE_OF entry, directly. The result is the hunger band
            // even when another drive is louder.
            if (s == null || s.Chem == null) return 0;
            double v = s.Chem[16];
            return v > 200 ? 3 : v > 130 ? 2 : v > 60 ? 1 : 0;
        }

        /// <summary>The loudest of NEEDS' drives by name and how hard it's hitting (band 0..3).
        /// Returns null if s or its chemistry is missing.</summary>
        public static string LoudestDrive(Sim s, out int band)
        {
            // Unlike Need, missing input gives null rather than an empty string. The band is 0 in
            // that case.
            band = 0;
            if (s == null || s.Chem == null) return null;
            double best = -1;
            int bestIdx = -1;
            for (int i = 0; i < DRIVE_OF.Length; i++)
            {
                double v = s.Chem[DRIVE_OF[i]];
                if (v > best) { best = v; bestIdx = i; }
            }
            if (bestIdx < 0) return null;
            band = best > 200 ? 3 : best > 130 ? 2 : best > 60 ? 1 : 0;
            // Returns the drive's upper-case name from column 0 rather than a phrase.
            return NEEDS[bestIdx][0];
        }

        /// <summary>The alone-phrase for an action, or null for an unknown action.</summary>
        public static string ActWhenLeft(int act)
        {
            // Null, rather than ACT_ANY, lets callers tell an unknown action apart from a real
            // one.
            return act >= 0 && act < ACT_ALONE.Length ? ACT_ALONE[act] : null;
        }

        /// <summary>THE line the HUD shows for one buddy: what it's doing right now, followed
        /// by its self card's "why" clause when it has one.</summary>
        public static string Line(Sim s)
        {
            // The self-card clause is added only for a living buddy with both Diploid and Form
            // present. Otherwise the base line is shown alone.
            string b = LineBase(s);
            return s != null && s.Alive && s.Diploid != null && s.Form != null ? WithSelf(s, b) : b;
        }

        /// <summary>
        /// Order matters because the first match wins. A sleeping buddy that is being carried reads
        /// "deep asleep" rather than "held in your hand". A craft line outranks a hearth line,
        /// which outranks a wilds line, then a notable thought, then the plain Act phrase.
        /// </summary>
        private static string LineBase(Sim s)
        {
            if (s == null) return "...";
            if (!s.Alive) return "the life has ended";
            if (Reports.SleepWalking(s)) return "sleep-walking - its eyes closed, it walks on";
            if (Reports.SleepTalking(s)) return "talking in its sleep";
            if (Reports.IsAsleep(s)) return "deep asleep - dreaming";
            if (s.World != null && s.World.Carried) return "held in your hand";
            string craft = CraftLine(s);
            if (craft != null) return craft;
            string hearth = HearthLine(s);
            if (hearth != null) return hearth;
            string wilds = WildsLine(s);
            if (wilds != null) return wilds;
            string notable = MindEyeText.Notable(s);
            if (notable != null) return notable;
            return Act(s);
        }

        /// <summary>The buddy's self card appended to the line as its "why" clause; the
        /// combined text is memoised per buddy and rebuilt only when either half changes.</summary>
        private static string WithSelf(Sim s, string b)
        {
            SelfMemo m;
            // The memo is created on a buddy's first call and kept for as long as the Sim lives.
            if (!_selfMemo.TryGetValue(s, out m)) { m = new SelfMemo(); _selfMemo.Add(s, m); }
            // NameOf is passed so the card can turn other buddies' seeds into names.
            string self = m.Card.Text(s, NameOf);
            // An empty or "still getting to know itself" card leaves the line bare and does not
            // touch the memo.
            if (string.IsNullOrEmpty(self) || string.Equals(self, "still getting to know itself", StringComparison.Ordinal))
                return b;
            // Rebuild happens when nothing has been built yet, when the base line's text changed,
            // or when a different self string came back.
            if (m.Out == null || !string.Equals(b, m.Line, StringComparison.Ordinal) || !ReferenceEquals(self, m.Self))
            {
                // Story is reparsed only when the self instance changed. A change in the base line
                // alone only reconcatenates.
                if (!ReferenceEquals(self, m.Self)) m.Story = SelfStory(self);
                m.Line = b;
                m.Self = self;
                // The separator matches the two-space dash that StageMood uses.
                m.Out = b + "  -  " + m.Story;
            }
            return m.Out;
        }

        /// <summary>
        /// Splits the self text on " -- " and turns each clause into a capitalised sentence. For
        /// example, "belongs by the pond -- likes berries" becomes "Feels at home by the pond.
        /// Likes berries."
        /// </summary>
        private static string SelfStory(string self)
        {
            string[] clauses = self.Split(new[] { " -- " }, StringSplitOptions.RemoveEmptyEntries);
            var story = new StringBuilder(self.Length + 24);
            for (int k = 0; k < clauses.Length; k++)
            {
                string c = clauses[k].Trim();
                if (c.Length == 0) continue;
                // Substring(8) drops exactly the eight characters of "belongs ".
                if (c.StartsWith("belongs ", StringComparison.Ordinal)) c = "feels at home " + c.Substring(8);
                if (story.Length > 0) story.Append(' ');
                // Upper-cases the first character and appends the rest of the clause unchanged.
                story.Append(char.ToUpperInvariant(c[0])).Append(c, 1, c.Length - 1);
                char last = c[c.Length - 1];
                // A clause already ending in '.', '!' or '?' is left as it is, so a clause never
                // gets doubled punctuation.
                if (last != '.' && last != '!' && last != '?') story.Append('.');
            }
            // If every clause was blank, for example a self text made only of separators, the raw
            // self text is returned.
            return story.Length > 0 ? story.ToString() : self;
        }

        /// <summary>
        /// The checks run in priority order, so a buddy that is both in pain and lively reads
        /// "hurting".
        /// </summary>
        public static string Mood(Sim s)
        {
            if (s == null) return "";
            if (!s.Alive) return "echo";
            if (Reports.IsAsleep(s)) return "asleep";
            // Chem 18 is the PAIN drive. Above half of 255 means a reading over 127.5.
            if (s.Chem[18] / 255d > 0.5) return "hurting";
            // Above 0.6 of 255 means a reading over 153 on chem 9.
            if (s.Chem[9] / 255d > 0.6) return "lively";
            return "calm";
        }

        public static string Stage(Sim s)
        {
            // A null Sim reads as life stage 0. An index outside LIFE_STAGES gives an empty stage
            // name.
            int i = s != null ? s.LifeStageIdx : 0;
            return i >= 0 && i < Norvanor.LIFE_STAGES.Length ? Norvanor.LIFE_STAGES[i] : "";
        }

        /// <summary>"STAGE  -  MOOD" caption, memoised per (life stage, known mood).</summary>
        public static string StageMood(Sim s, string mood)
        {
            int st = s != null ? s.LifeStageIdx : 0;
            // An out-of-range stage uses the extra _captions row. Stage(s) gives "" for such a
            // stage, so that row caches captions built on an empty stage name.
            if (st < 0 || st >= Norvanor.LIFE_STAGES.Length) st = Norvanor.LIFE_STAGES.Length;
            int mi = -1;
            for (int i = 0; i < MOODS.Length; i++)
            {
                // Matches by ordinal string equality.
                if (MOODS[i] == mood) { mi = i; break; }
            }
            // A mood not in MOODS, such as the empty string Mood gives for a null Sim, is built
            // fresh on every call and never cached.
            if (mi < 0) return Buddies.UI.Words.Stage(Stage(s)) + "  -  " + mood.ToUpperInvariant();
            string caption = _captions[st, mi];
            if (caption == null)
            {
                caption = Buddies.UI.Words.Stage(Stage(s)) + "  -  " + mood.ToUpperInvariant();
                _captions[st, mi] = caption;
            }
            return caption;
        }

        /// <summary>"watched you ..." / "watched [teacher] ...": a lesson learned from watching.</summary>
        public static string Lesson(string teacher, bool curator, int action, int kind)
        {
            // A curator lesson always reads "you". A missing teacher name reads "another buddy".
            // For example, teacher "", not curator, action 3 and kind 10 give "watched another
            // buddy eat a berry".
            return "watched " + (curator ? "you" : string.IsNullOrEmpty(teacher) ? "another buddy" : teacher) + " " + Deed(curator, action, kind);
        }

        private static string Deed(bool curator, int action, int kind)
        {
            // Kinds outside A_KIND read as "something".
            string thing = kind >= 0 && kind < A_KIND.Length ? A_KIND[kind] : "something";
            // Curator lessons ignore the action. Kind 16 (the cairn) gives "build", kind 7 (the
            // dispenser) gives "work the dispenser", and anything else reads like "watched you
            // with a toy".
            if (curator)
            {
                if (kind == 16) return "build";
                if (kind == 7) return "work the dispenser";
                return "with " + thing;
            }
            switch (action)
            {
                case 3: return "eat " + thing;
                // Kind 12 is the canvas, so play with it reads as painting.
                case 4: return kind != 12 ? "play with " + thing : "paint on the canvas";
                case 1:
                    if (kind == 16) return "build";
                    // Kinds 13 to 15 are the stick, leaf and pebble. Kinds 17, 18, 19 and 11 are
                    // the shell, feather, crystal and plush.
                    if (kind == 13 || kind == 14 || kind == 15) return "carry " + thing;
                    if (kind == 17 || kind == 18 || kind == 19 || kind == 11) return "gather " + thing;
                    return "go to " + thing;
                case 2: return "back away from " + thing;
                case 0: return "rest by " + thing;
                case 5: return "call out to " + thing;
                default: return "take an interest in " + thing;
            }
        }

        /// <summary>Names of the attendable kinds, indexed by kind.</summary>
        private static readonly string[] A_KIND = new string[]
        {
            "a meal", "a toy", "a seed", "a rock", "a thorn", "an herb", "a fungus",
            "the dispenser", "a blossom", "a geode", "a berry", "the plush", "the canvas",
            "a stick", "a leaf", "a pebble", "the cairn", "a shell", "a feather", "a crystal",
        };

        /// <summary>
        /// Set only after every Wilds table is filled, and never reset, so the tables are built
        /// once per process.
        /// </summary>
        private static bool _wReady;
        /// <summary>
        /// Nine slots, one per Species.NAMES index from 0 to 8. WildsLine and Discovered check
        /// against this same 9.
        /// </summary>
        private static readonly string[] _chase = new string[9];
        private static readonly string[] _stalk = new string[9];
        private static readonly string[] _watch = new string[9];
        private static readonly string[] _pounce = new string[9];
        private static readonly string[] _hold = new string[9];
        private static readonly string[] _found = new string[9];
        /// <summary>
        /// One burying line per A_KIND entry.
        /// </summary>
        private static readonly string[] _bury = new string[A_KIND.Length];
        /// <summary>
        /// Indexed by [theme 0..4, weather kind 0..7], which matches the clamps in ThemeOf and
        /// KindNow.
        /// </summary>
        private static readonly string[,] _shelter = new string[5, 8];
        private static readonly string[,] _joy = new string[5, 8];
        /// <summary>
        /// Per-friend line caches keyed by genome seed. FriendLine clears them when they grow past
        /// 64 entries.
        /// </summary>
        private static readonly Dictionary<string, string> _huddle = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _share = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>The Wilds read: the deed the buddy is doing right now, otherwise what it
        /// is carrying and why; null when nothing applies.</summary>
        public static string WildsLine(Sim s)
        {
            World w = s != null ? s.World : null;
            ValeShared v = w != null ? w.Shared : null;
            // Returns null unless the vale has Wilds state, so LineBase moves on to the next read.
            if (v == null || v.Wilds == null) return null;
            WildsTables();
            WildsActView act = default(WildsActView);
            if (Reports.WildsActOf(s, out act))
            {
                // A species outside 0..8 becomes -1, which picks the generic wording. For example,
                // act 3 with S = 4 gives _chase[4], while S = 12 gives "chasing a little
                // creature".
                int q = act.S >= 0 && act.S < 9 ? act.S : -1;
                switch (act.Act)
                {
                    case 1:  return BuryLine(s);
                    case 17: return "pretending to bury it";
                    case 2:  return "digging up its stash";
                    case 14: return "puzzled -- its stash is gone";
                    case 3:  return q >= 0 ? _chase[q] : "chasing a little creature";
                    case 9:  return q >= 0 ? _stalk[q] : "stalking a little creature";
                    case 8:  return q >= 0 ? _watch[q] : "watching a little creature";
                    case 4:  return q >= 0 ? _pounce[q] : "pouncing";
                    case 10: return q >= 0 ? _hold[q] : "holding a little creature gently";
                    case 5:  return "splashing in the water";
                    case 6:  return "shaking off the water";
                    case 12: return "shaking a plant for its fruit";
                    case 13: return "bringing you something";
                    case 15: return "basking in the sun";
                    case 11: return FriendLine(_huddle, World2DKin.BestFriend(s), "huddling with ", "huddling up for warmth");
                    // For the shelter act, a lava reading takes precedence. Otherwise the line
                    // comes from the current theme and weather.
                    case 7:  return LavaLine(v, s, ref act) ?? _shelter[ThemeOf(v), KindNow(v)];
                    case 16: return _joy[ThemeOf(v), KindNow(v)];
                }
            }
            // When the act is unknown or not listed, the carry reason decides. Reason 4 means
            // burying, reason 5 means bringing, and reason 2 counts only for a buriable item
            // carried for a play partner.
            int why = Reports.CarryWhy(s);
            if (why == 4) return BuryLine(s);
            if (why == 5) return "bringing you something";
            if (why == 2 && s.Play != null && Wilds.Buriable(Reports.CarryKind(s)))
                return FriendLine(_share, s.Play.CarryFor, "sharing with ", "sharing its stash");
            return null;
        }

        /// <summary>Lava heat compared between where the buddy stands and the act's spot:
        /// warming up by it, cooling off away from it, or null when neither applies.</summary>
        private static string LavaLine(ValeShared v, Sim s, ref WildsActView act)
        {
            // Heat is compared between where the buddy stands and the act's spot. For example,
            // standing heat 0.1 against spot heat 0.3 gives "warming up by the lava". Standing
            // heat 0.4 against 0.0 gives "cooling off". Both at 0.02 gives null.
            if (!Ground.HasLava(v)) return null;
            double mine = Ground.HeatAt(v, s.World.X, s.World.Y);
            double there = Ground.HeatAt(v, act.X, act.Y);
            // Equal heat above 0.05 at both places counts as warming.
            if (there > 0.05 && there >= mine) return "warming up by the lava";
            if (mine > 0.05 && there < mine) return "cooling off away from the lava";
            return null;
        }

        public static string Discovered(int species)
        {
            // Builds the tables here too, because this can be called before any WildsLine.
            WildsTables();
            return species >= 0 && species < 9 ? _found[species] : "discovered a new creature";
        }

        private static string BuryLine(Sim s)
        {
            int k = Reports.CarryKind(s);
            // Carried kinds outside A_KIND get the generic burying line.
            return k >= 0 && k < _bury.Length ? _bury[k] : "burying something for later";
        }

        private static int ThemeOf(ValeShared v)
        {
            int t = v.Wilds.Theme;
            // Themes outside 0..4 read as theme 0 so the table index stays in range.
            return t >= 0 && t <= 4 ? t : 0;
        }

        private static int KindNow(ValeShared v)
        {
            // Reads the weather at the vale's current tick. Kinds outside 0..7 read as 0.
            int k = Weather.At(v, v.Tick).Kind;
            return k >= 0 && k < 8 ? k : 0;
        }

        /// <summary>
        /// A line is cached only when NameOf resolves a name. An unresolved seed returns "head + a
        /// friend" without caching it, so later calls try again.
        /// </summary>
        private static string FriendLine(Dictionary<string, string> cache, string seed, string head, string none)
        {
            if (string.IsNullOrEmpty(seed)) return none;
            string line;
            if (cache.TryGetValue(seed, out line)) return line;
            string name = NameOf != null ? NameOf(seed) : null;
            if (string.IsNullOrEmpty(name)) return head + "a friend";
            line = head + name;
            // The cache is cleared wholesale before an insert once it holds more than 64 entries,
            // so it never exceeds 65. A cached line keeps the name it was first built with until
            // such a clear.
            if (cache.Count > 64) cache.Clear();
            cache[seed] = line;
            return line;
        }

        /// <summary>
        /// Resolves a buddy's genome seed to the name the HUD words should use for it.
        /// </summary>
        public static Func<string, string> NameOf;

        private static void WildsTables()
        {
            if (_wReady) return;
            for (int k = 0; k < 9; k++)
            {
                string nm = Species.NAMES[k];
                _chase[k] = "chasing a " + nm;
                _stalk[k] = "stalking a " + nm;
                _pounce[k] = "pouncing on a " + nm;
                _hold[k] = "holding a " + nm + " gently";
                // Species index 4 reads "watching the fireflies" instead of the species name.
                _watch[k] = k == 4 ? "watching the fireflies" : "watching a " + nm;
                _found[k] = "discovered a " + nm;
            }
            // The bury table follows A_KIND's order, so BuryLine's carried kind indexes it
            // directly.
            for (int t = 0; t < A_KIND.Length; t++) _bury[t] = "burying " + A_KIND[t] + " for later";
            for (int a = 0; a < 5;a++) for (int k = 0; k < 8; k++)
            {
                string w = Buddies.Evolution.Organism.Weather.Word(a, k);
                // Weather kinds 3 and 6 name the weather word, kind 4 always says storm, and the
                // rest say "the weather".
                _shelter[a, k] = (k == 3 || k == 6) ? "waiting out the " + w : k == 4 ? "waiting out the storm" : "waiting out the weather";
                _joy[a, k] = JoyLine(a, k, w);
            }
            _wReady = true;
        }

        /// <summary>
        /// Weather kind 6 depends on the theme: theme 3 gives falling ash, theme 2 gives crystal
        /// snow, and any other theme gives snowflakes. Kind 0, kind 7 and any unlisted kind read as
        /// sun.
        /// </summary>
        private static string JoyLine(int theme, int kind, string word)
        {
            switch (kind)
            {
                case 3: return "dancing in the " + word;
                case 4: return "dancing in the storm";
                case 6: return theme == 3 ? "catching the falling ash" : theme == 2 ? "catching crystal snow" : "catching snowflakes";
                case 5: return "wandering in the mist";
                case 1: return "playing in the wind";
                case 2: return "enjoying the cool clouds";
                default: return "soaking up the sun";
            }
        }

        /// <summary>
        /// The Hearth's read of a buddy's home life: the current hearth act, otherwise what it
        /// carries and why, otherwise whose home it is standing inside; null when nothing applies.
        /// </summary>
        public static string HearthLine(Sim s)
        {
            World w = s != null ? s.World : null;
            ValeShared v = w != null ? w.Shared : null;
            // Returns null unless the vale has Hearth state.
            if (v == null || v.Hearth == null) return null;
            HearthTables();
            HearthActView ha = default(HearthActView);
            // The call's result is not checked. An Act of 0, the default value, means no hearth
            // act.
            Reports.HearthActOf(s, out ha);
            if (ha.Act != 0)
            {
                // Resolved by the home's Id through HomeIn, not by list position. The result is
                // null for a negative id or an unknown id.
                Dwelling home = HomeIn(v, ha.Home);
                switch (ha.Act)
                {
                    case 1:  return SetInLine(s, home, ha.Part);
                    case 2:  return "oops -- dropped a piece";
                    case 3:  return "making its bed";
                    case 4:  return ArrangeLine(home, ha.Slot, -1, false);
                    case 38: return ArrangeLine(home, ha.Slot, -1, true);
                    case 5:  return "admiring its things";
                    case 6:  return "stretching after a good sleep";
                    case 7:  return "piling a little hut";
                    case 8:  return "warming at the hearth";
                    case 9:  return FriendLine2(_tend, home != null ? home.Owner : null, "laying blossoms for ", "", "laying blossoms for a friend");
                    case 10: return FriendLine2(_gift, home != null ? home.Owner : null, "bringing ", " a gift", "bringing a friend a gift");
                    // A Den of 0 means no den, so the line says "home". Otherwise DenKind.IsCave
                    // chooses between cave and den.
                    case 32: return home == null || home.Den == 0 ? "going home to sleep" : DenKind.IsCave(home.Den) ? "going back to its cave to sleep" : "going back to its den to sleep";
                    // The at-home shelter table is indexed by theme and weather, which need Wilds
                    // state, so a vale without Wilds uses a fixed line.
                    case 33: return v.Wilds == null ? "waiting out the weather at home" : _shelterHome[ThemeOf(v), KindNow(v)];
                    case 34: return FriendLine2(_visit, home != null ? home.Owner : null, "visiting ", "", "visiting a friend");
                    case 35:
                        // A negative home id means a hut being piled. A set slot means fetching
                        // for a furnishing. Otherwise the line says whether the buddy is building
                        // its own home or helping another owner.
                        if (ha.Home < 0) return "fetching pieces for a little hut";
                        if (ha.Slot >= 0) return "fetching something for its home";
                        return home != null && home.Owner != s.GenomeSeed ? FriendLine2(_help, home.Owner, "helping ", " build", "helping a friend build") : "building its home";
                    // Leaves are fetched when there is no home or slot to check, or when the slot
                    // is a bed base. A later bed slot asks for "something soft".
                    case 37: return home == null || ha.Slot < 0 || ha.Slot >= Hearth.SlotCount(home.Form) || Hearth.BedBase(home.Form, ha.Slot) ? "fetching leaves for its bed" : "fetching something soft for its bed";
                    case 39: return FriendLine2(_gather, home != null ? home.Owner : null, "gathering a blossom for ", "", "gathering a blossom for a friend");
                    case 36: return "heading to the fire";
                }
            }
            int why = Reports.CarryWhy(s);
            if (why == 7) return "piling a little hut";
            // Carry reason 6 means carrying to a home. A memorial home gets blossoms. Another
            // buddy's home gets help when there is no slot and a gift when there is one. Its own
            // home with a slot names the furnishing.
            if (why == 6)
            {
                HearthLife hl = s.Hearth;
                Dwelling h = hl != null ? HomeIn(v, hl.CarryHome) : null;
                if (h == null) return "building its home";
                if (h.Memorial) return FriendLine2(_tend, h.Owner, "laying blossoms for ", "", "laying blossoms for a friend");
                if (h.Owner != s.GenomeSeed) return hl.CarrySlot < 0 ? FriendLine2(_help, h.Owner, "helping ", " build", "helping a friend build") : FriendLine2(_gift, h.Owner, "bringing ", " a gift", "bringing a friend a gift");
                return hl.CarrySlot >= 0 ? ArrangeLine(h, hl.CarrySlot, Reports.CarryKind(s), true) : "building its home";
            }
            // Decor carried for a play partner reads as a gift. Buriable items are not claimed
            // here, which leaves them for WildsLine's sharing line if nothing else intervenes.
            if (why == 2 && s.Play != null && !string.IsNullOrEmpty(s.Play.CarryFor))
            {
                int k = Reports.CarryKind(s);
                if (Hearth.DecorKind(k) && !Wilds.Buriable(k)) return FriendLine2(_gift, s.Play.CarryFor, "bringing ", " a gift", "bringing a friend a gift");
            }
            // Standing inside a home: its own shelters it from the weather, another's is a visit.
            int home2 = Hearth.InsideHome(v, s.World.X, s.World.Y);
            // Inside its own home, the buddy gets a line only while its Wilds act is 7 (shelter).
            // Inside another buddy's home it reads as a visit. A memorial home gives nothing.
            if (home2 >= 0)
            {
                Dwelling ih = HomeIn(v, home2);
                if (ih != null && ih.Owner == s.GenomeSeed)
                {
                    WildsActView wa = default(WildsActView);
                    if (v.Wilds != null && Reports.WildsActOf(s, out wa) && wa.Act == 7)
                        return _shelterHome[ThemeOf(v), KindNow(v)];
                }
                else if (ih != null && !ih.Memorial) return FriendLine2(_visit, ih.Owner, "visiting ", "", "visiting a friend");
            }
            return null;
        }

        private static Dwelling HomeIn(ValeShared v, int id)
        {
            HearthState hz = v != null ? v.Hearth : null;
            if (hz == null || id < 0) return null;
            var L = hz.Homes;
            // A linear scan by Id, so the list order does not matter.
            for (int i = 0; i < L.Count; i++) if (L[i].Id == id) return L[i];
            return null;
        }

        /// <summary>"setting a stick in its wall": the piece set (stick, leaf or pebble) and
        /// the part's face. Another buddy's home reads as helping them build.</summary>
        private static string SetInLine(Sim s, Dwelling h, int part)
        {
            // Setting a piece in another buddy's home always reads as helping them build.
            if (h != null && h.Owner != s.GenomeSeed) return FriendLine2(_help, h.Owner, "helping ", " build", "helping a friend build");
            int face = 0, glyph = -1;
            if (h != null && part >= 0 && part < Hearth.PartCount(h.Form))
            {
                int pi, li;
                Hearth.PartInfo(h.Form, part, out face, out pi, out li, out glyph);
            }
            // Glyphs 13 to 15 are the stick, leaf and pebble kinds. Any other glyph, including the
            // -1 left when the part lookup is skipped, falls back to what the buddy carries.
            if (glyph < 13 || glyph > 15) glyph = Reports.CarryKind(s);
            int core = glyph - 13;
            if (core < 0 || core > 2) return "building its home";
            // For example, glyph 14 on face 1 gives _setin[1, 1], "pressing a leaf into its roof".
            // A face outside 0..4 reads as the wall.
            return _setin[core, face >= 0 && face < 5 ? face : 0];
        }

        /// <summary>Arranging its things: the slot's kind picks the line, and a bed slot
        /// names the thing being brought to it.</summary>
        private static string[] _arrangeLine = new string[6];
        /// <summary>
        /// One bed line per A_KIND entry. HearthTables names a few entries and gives the rest a
        /// generic line.
        /// </summary>
        private static string[] _bedItem = new string[A_KIND.Length];

        private static string ArrangeLine(Dwelling h, int slot, int carried, bool walking)
        {
            // An invalid slot, or a home that could not be found, gives the generic line.
            if (h == null || slot < 0 || slot >= Hearth.SlotCount(h.Form)) return "arranging its things";
            int k = Hearth.SLOTS[h.Form][slot].Kind;
            // Slot kind 4 is the bed. For example, walking to a bed slot carrying kind 18 gives
            // "bringing a feather to its bed".
            if (k == 4 && walking && carried >= 0 && carried < _bedItem.Length) return _bedItem[carried];
            return k >= 0 && k < _arrangeLine.Length ? _arrangeLine[k] : "arranging its things";
        }

        /// <summary>
        /// Differs from FriendLine in two ways: an unresolved name returns the none text instead of
        /// head plus "a friend", and a tail follows the name. For example, the gift cache puts the
        /// name between "bringing " and " a gift".
        /// </summary>
        private static string FriendLine2(Dictionary<string, string> cache, string seed, string head, string tail, string none)
        {
            if (string.IsNullOrEmpty(seed)) return none;
            string line;
            if (cache.TryGetValue(seed, out line)) return line;
            string name = NameOf != null ? NameOf(seed) : null;
            if (string.IsNullOrEmpty(name)) return none;
            line = head + name + tail;
            // The cache uses the same clear-when-over-64 rule as FriendLine.
            if (cache.Count > 64) cache.Clear();
            cache[seed] = line;
            return line;
        }

        private static bool _hReady;
        private static string[,] _setin = new string[3, 5];
        private static Dictionary<string, string> _visit = new Dictionary<string, string>(StringComparer.Ordinal);
        private static Dictionary<string, string> _tend = new Dictionary<string, string>(StringComparer.Ordinal);
        private static Dictionary<string, string> _gift = new Dictionary<string, string>(StringComparer.Ordinal);
        private static Dictionary<string, string> _help = new Dictionary<string, string>(StringComparer.Ordinal);
        private static Dictionary<string, string> _gather = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Each entry is the matching _shelter line with " at home" appended.
        /// </summary>
        private static string[,] _shelterHome = new string[5, 8];

        private static void HearthTables()
        {
            if (_hReady) return;
            // _shelterHome copies _shelter, so the Wilds tables must exist first. Without this
            // step every at-home line would read just " at home".
            WildsTables();
            string[] core = new string[] { "setting a stick in ", "pressing a leaf into ", "setting a pebble in " };
            string[] fc = new string[] { "its wall", "its roof", "its doorway", "its window", "its crown" };
            // The rows follow stick, leaf and pebble, which are kinds 13 to 15 minus 13. The
            // columns are the five part faces.
            for (int c = 0; c < 3; c++) for (int f = 0; f < 5; f++) _setin[c, f] = core[c] + fc[f];
            _arrangeLine[0] = "arranging its shelf"; _arrangeLine[1] = "hanging something on its wall";
            _arrangeLine[2] = "setting something on its sill"; _arrangeLine[3] = "laying something on its floor";
            _arrangeLine[4] = "tucking something into its bed"; _arrangeLine[5] = "hanging something over its door";
            for (int k = 0; k < _bedItem.Length; k++) _bedItem[k] = "bringing something soft to its bed";
            // Overrides for kinds 14 (leaf), 18 (feather) and 8 (blossom). Every other carried
            // kind keeps the generic soft line.
            _bedItem[14] = "fetching leaves for its bed"; _bedItem[18] = "bringing a feather to its bed"; _bedItem[8] = "bringing a blossom to its bed";
            for (int a = 0; a < 5; a++) for (int k = 0; k < 8; k++) _shelterHome[a, k] = _shelter[a, k] + " at home";
            _hReady = true;
        }

        private static bool _cReady;
        /// <summary>
        /// Twenty-three recipe slots, matching the CraftTables loop and StudyLine's bound.
        /// </summary>
        private static readonly string[] _making = new string[23];
        private static readonly string[] _invented = new string[23];
        private static readonly string[] _studyA = new string[23];
        private static readonly Dictionary<string, string> _hang = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _helpC = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _teach = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _push = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Per-maker rows of 23 study lines. Each cell is filled the first time that recipe is
        /// studied.
        /// </summary>
        private static Dictionary<string, string[]> _study = new Dictionary<string, string[]>(StringComparer.Ordinal);
        /// <summary>
        /// Per-recipient rows of 8 gift lines, one per DESIGN_WORDS entry.
        /// </summary>
        private static Dictionary<string, string[]> _giveC = new Dictionary<string, string[]>(StringComparer.Ordinal);

        /// <summary>
        /// The craft read: the craft act the buddy is working on now, otherwise the thing it
        /// carries to settle or the gift it is taking to someone; null when nothing applies.
        /// </summary>
        public static string CraftLine(Sim s)
        {
            World w = s != null ? s.World : null;
            ValeShared v = w != null ? w.Shared : null;
            // Returns null unless the vale has craft state.
            if (v == null || v.Craft == null) return null;
            CraftTables();
            CraftLife L = s.Craft;
            CraftActView ca = default(CraftActView);
            if (Reports.CraftActOf(s, out ca) && ca.Act != 0) switch (ca.Act)
            {
                case 1:
                    // Near the end of the act, meaning ActEnd minus ActRound is 9 or less, the
                    // thing itself is named; otherwise the line is about teaching. For example,
                    // round 10 with end 19 names the thing, while end 20 reads as teaching.
                    return ca.ActEnd - ca.ActRound <= 9 ? ThingLine(s, v, ca.Thing, ca.Recipe) : TeachLine(s, v);
                case 2:
                    // Recipe 20 reads "making a trinket" instead of its table line.
                    return ca.Recipe != 20 ? Making(ca.Recipe) : "making a trinket";
                case 3:
                    return StudyLine(s, v, ca.Thing, ca.Recipe);
                case 4:
                case 32:
                    return !HuntTaken(L) ? "looking for a place to live" : "still looking -- the spot it wanted was taken";
                case 5:  return "watering its bed";
                case 6:  return "weeding its bed";
                case 13: return "harvesting its bed";
                case 7:
                // For these acts the Recipe field carries a resident index, which SeedAt turns
                // into a genome seed.
                case 35: return SeedLine(_hang, SeedAt(v, ca.Recipe), "hanging out at ", "'s", "hanging out at a friend's");
                case 8:  return "sliding down the hill";
                case 9:  return "swinging on the swing";
                case 10: return SeedLine(_push, SeedAt(v, ca.Recipe), "pushing ", " on the swing", "pushing a friend on the swing");
                case 11: return "flying its kite";
                case 12: return "looking out over the vale";
                case 33:
                case 34:
                case 36: return ThingLine(s, v, ca.Thing, ca.Recipe);
                case 37: return "climbing a steep slope";
                case 39:
                    return GiveLine(v, L);
                case 40: return L != null && L.CupFull ? "watering its bed" : "filling its leaf-cup";
                case 41: return "climbing up to slide";
                case 42: return ca.Recipe != 15 ? "climbing the lookout" : "taking its kite up the hill";
                case 43: return "resting on its seat";
                case 14: return _campSet[CampWhy(s)];
                case 15: return "packing up its camp";
                case 44: return _campTo[CampWhy(s)];
                case 45: return _camped[CampWhy(s)];
                // Act 38 gives no craft read and skips the carry fallback below, so LineBase moves
                // on to the hearth read.
                case 38: return null;
            }
            if (L == null) return null;
            // With no listed act, carry reason 8 names the thing being carried. A pending gift
            // comes next.
            if (Reports.CarryWhy(s) == 8) return ThingLine(s, v, L.CarryThing, -1);
            return L.Gift != null ? GiveLine(v, L) : null;
        }

        /// <summary>The camp reason the buddy is acting on, or 0 when none is known.</summary>
        private static int CampWhy(Sim s)
        {
            CampRead cr = default(CampRead);
            // A missing camp read, or a reason outside 0..9, reads as reason 0. This keeps the
            // index inside the ten-entry camp tables.
            int why = Reports.CampOf(s, out cr) ? cr.Why : -1;
            return why >= 0 && why <= 9 ? why : 0;
        }

        private static bool HuntTaken(CraftLife L)
        {
            Hunt H = L != null ? L.Hunt : null;
            if (H == null) return false;
            int n = Math.Min(H.N, H.Score.Length);
            // A score of -2 marks a candidate spot as taken. N is capped by the Score length, so
            // the loop stays inside the array.
            for (int i = 0; i < n; i++) if (H.Score[i] == -2) return true;
            return false;
        }

        /// <summary>The line for the first invention of a recipe.</summary>
        public static string Invented(int recipe)
        {
            CraftTables();
            // Builds the tables first, because this can be called outside CraftLine.
            return recipe >= 0 && recipe < _invented.Length && _invented[recipe] != null ? _invented[recipe] : "invented something new!";
        }

        private static string Making(int r)
        {
            return r >= 0 && r < _making.Length && _making[r] != null ? _making[r] : "making something";
        }

        /// <summary>
        /// One generic gift line per DESIGN_WORDS entry, each with "a friend" as the recipient.
        /// </summary>
        private static string[] _giveA = new string[8];
        /// <summary>
        /// Indexed by Gift.Craft, which GiveLine clamps to 0..7.
        /// </summary>
        private static string[] DESIGN_WORDS = new string[] { "trinket", "mobile", "charm", "garland", "little figure", "seed string", "star", "bowl" };

        /// <summary>
        /// Indexed by camp reason 0..9, as clamped by CampWhy.
        /// </summary>
        private static string[] _campTo = new string[10], _campSet = new string[10], _camped = new string[10];

        private static string ThingLine(Sim s, ValeShared v, int thingId, int recipe)
        {
            // A thing id below -1, or recipe 22, reads as straightening a crooked piece.
            if (thingId < -1 || recipe == 22)
                return Making(22);
            Thing T = thingId >= 0 ? Craft.ThingByIdPublic(v, thingId) : null;
            int r = T != null ? T.Recipe : recipe;
            // A thing made by another buddy reads as helping its maker, whatever the recipe.
            if (T != null && T.Maker != null && T.Maker != s.GenomeSeed) return SeedLine(_helpC, T.Maker, "helping ", "", "helping a friend");
            // At stage 2 or later, some finished things read as being used. For example, recipe 3
            // at stage 2 gives "storing food in its basket", while at stage 1 it gives "weaving a
            // basket".
            if (T != null && T.Stage >= 2)
            {
                if (r == 3) return "storing food in its basket";
                if (r == 13) return "going to the swing";
                if (r == 6) return "tending its garden";
            }
            return Making(r);
        }

        private static string TeachLine(Sim s, ValeShared v)
        {
            // Reports.LearnerOf gives a resident index, which SeedAt turns into the seed to name.
            return SeedLine(_teach, SeedAt(v, Reports.LearnerOf(s)), "showing ", " how", "showing a young one how");
        }

        /// <summary>Studying something: another buddy's crafted thing by its maker's name
        /// ("studying [name]'s ..."), its own or an unnamed maker's as "studying a ...".</summary>
        private static string StudyLine(Sim s, ValeShared v, int thingId, int recipe)
        {
            Thing T = Craft.ThingByIdPublic(v, thingId);
            int r = T != null ? T.Recipe : recipe;
            if (r < 0 || r >= 23) return "studying something new";
            string ms = T != null ? T.Maker : null;
            // The buddy's own thing, or one with no maker, uses the unnamed "studying a ..." line.
            if (string.IsNullOrEmpty(ms) || ms == s.GenomeSeed) return _studyA[r];
            string[] row;
            if (!_study.TryGetValue(ms, out row))
            {
                // A maker whose name does not resolve gets no row, so a later call tries again.
                if (string.IsNullOrEmpty(NameOf != null ? NameOf(ms) : null)) return _studyA[r];
                if (_study.Count > 64) _study.Clear();
                row = new string[23];
                _study[ms] = row;
            }
            // Each cell is built once per maker and recipe from the recipe's name.
            if (row[r] == null) { string nm = NameOf != null ? NameOf(ms) : null; row[r] = "studying " + (string.IsNullOrEmpty(nm) ? "a friend" : nm) + "'s " + CraftRecipes.Of(r).Name; }
            return row[r];
        }

        private static string GiveLine(ValeShared v, CraftLife L)
        {
            int rec = L != null && L.Gift != null ? L.Gift.Craft : 0;
            // Gift crafts outside 0..7 read as design 0, "trinket".
            if (rec < 0 || rec >= 8) rec = 0;
            string seed = L != null ? SeedAt(v, L.GiftFor) : null;
            if (string.IsNullOrEmpty(seed)) return _giveA[rec];
            string[] row;
            if (!_giveC.TryGetValue(seed, out row))
            {
                // As in StudyLine, unresolved recipients are not cached and use the generic line.
                if (string.IsNullOrEmpty(NameOf != null ? NameOf(seed) : null)) return _giveA[rec];
                if (_giveC.Count > 64) _giveC.Clear();
                row = new string[8];
                _giveC[seed] = row;
            }
            if (row[rec] == null) { string nm = NameOf != null ? NameOf(seed) : null; row[rec] = "taking a " + DESIGN_WORDS[rec] + " to " + (string.IsNullOrEmpty(nm) ? "a friend" : nm); }
            return row[rec];
        }

        /// <summary>The genome seed of the resident at index j, or null.</summary>
        private static string SeedAt(ValeShared v, int j)
        {
            // Resident index j is checked against the list bounds, and a null resident gives a
            // null seed.
            Sim S = v != null && j >= 0 && j < v.Residents.Count ? v.Residents[j] : null;
            return S != null ? S.GenomeSeed : null;
        }

        private static string SeedLine(Dictionary<string, string> cache, string seed, string head, string tail, string none)
        {
            return FriendLine2(cache, seed, head, tail, none);
        }

        private static void CraftTables()
        {
            if (_cReady) return;
            // Each recipe gets default making, invention and study lines built from its spec's
            // name. A missing spec reads "thing".
            for (int r = 0; r < 23; r++) { RecipeSpec SP = CraftRecipes.Of(r); string x = SP != null ? SP.Name : "thing"; _making[r] = "making a " + x; _invented[r] = "invented the " + x + "!"; _studyA[r] = "studying a " + x; }
            // These specific recipes then override the defaults with hand-worded lines.
            _making[2] = "laying stepping stones"; _studyA[2] = "studying the stepping stones"; _invented[2] = "invented stepping stones!";
            _making[11] = "laying a stone path"; _making[12] = "weaving a rug"; _making[3] = "weaving a basket"; _making[7] = "putting up a fence"; _making[9] = "building a porch"; _making[21] = "building the bridge"; _making[22] = "setting a crooked piece straight"; _invented[20] = "invented trinkets!";
            for (int d = 0; d < 8; d++) _giveA[d] = "taking a " + DESIGN_WORDS[d] + " to a friend";
            // Craft.CampWords supplies the place wording for each camp reason from 0 to 9.
            for (int k = 0; k <= 9; k++) { string wh = Craft.CampWords(k); _campTo[k] = "off to camp " + wh; _campSet[k] = "setting up camp " + wh; _camped[k] = "camped " + wh + ", by its little fire"; }
            _cReady = true;
        }

        // The glyph for step i of a plan; kind receives the item kind for a gathering step.
        public static int StepGlyph(Sim s, ref PlanRead p, int i, out int kind)
        {
            // Kind stays -1 unless the step is a gather step whose noun maps to an item kind.
            kind = -1;
            if (i < 0 || i >= p.N) return 0;
            int st = p.StepAt(i);
            // The packed step is decoded into a verb and a noun by Plans.
            int verb = Buddies.Evolution.Organism.Plans.VerbOf(st), noun = Buddies.Evolution.Organism.Plans.NounOf(st);
            switch (verb)
            {
                case 3:
                {
                    int j = Buddies.Evolution.Organism.Plans.IndexOf(st);
                    Hunt H = s != null && s.Craft != null ? s.Craft.Hunt : null;
                    // For a scored hunt candidate, the glyph shows the candidate's reason. An
                    // unscored or unknown candidate shows glyph 1.
                    if (H != null && j < H.N && j < H.Score.Length && H.Score[j] >= 0) return WhyGlyph(H.Why[j]);
                    return 1;
                }
                case 4: return 2;
                case 2:
                    // Noun 10 gets its own glyph. Other nouns show glyph 16 with kind set when
                    // they map to an item kind.
                    if (noun == 10) return 6;
                    kind = KindOfNoun(noun);
                    return kind >= 0 ? 16 : 1;
                case 5:
                case 6: return 3;
                case 1:
                    if (noun == 13) return 4;
                    return noun == 11 ? 2 : 1;
                case 9: return 5;
                case 7:
                case 8: return 7;
                case 10: return 8;
                default: return 1;
            }
        }

        /// <summary>
        /// Maps hunt reasons 1 to 8 onto glyph numbers. Reason 5 shares glyph 4 with verb 1 on noun
        /// 13, and unknown reasons give glyph 1.
        /// </summary>
        private static int WhyGlyph(int why)
        {
            switch (why)
            {
                case 1: return 9;
                case 2: return 10;
                case 3: return 11;
                case 4: return 12;
                case 5: return 4;
                case 6: return 13;
                case 7: return 14;
                case 8: return 15;
                default: return 1;
            }
        }

        /// <summary>
        /// Nouns 2 to 4 map to kinds 13 to 15 (stick, leaf, pebble in A_KIND), nouns 5 to 7 to
        /// crystal, shell and feather, noun 8 to blossom and noun 9 to seed. Any other noun gives
        /// -1.
        /// </summary>
        private static int KindOfNoun(int noun)
        {
            switch (noun)
            {
                case 2: return 13; case 3: return 14; case 4: return 15;
                case 5: return 19; case 6: return 17; case 7: return 18;
                case 8: return 8; case 9: return 2; default: return -1;
            }
        }
    }
}

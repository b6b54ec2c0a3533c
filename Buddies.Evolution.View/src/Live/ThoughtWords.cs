/*
 * Turns a buddy's simulation state into display text: the speech-bubble line, the most pressing
 * need, mood and life-stage captions, lesson, discovery and invention captions, and glyph numbers
 * for plan steps. Line() handles fixed states first, then asks CraftLine, HearthLine and WildsLine
 * in that order, and takes the first non-null answer before falling back to a table keyed by last
 * action and attended kind. Most captions live in static tables that WildsTables, HearthTables and
 * CraftTables fill on first use, guarded by ready flags. Friend-named captions are cached in
 * dictionaries keyed by genome seed, and every friend name is resolved through the NameOf
 * delegate.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Buddies.Evolution.Organism;
using Buddies.UI;

namespace Buddies.Evolution.View.Live
{
    /// <summary>
    /// The whole display vocabulary for a living buddy -- what the speech bubble says, what the panel's
    /// mood caption and need bars read. Pure presentation of simulation truth, so it lives in the view.
    /// Each line is built once per state and cached, so repeated reads cost no allocation.
    /// </summary>
    public static class ThoughtWords
    {
        // The words for each drive by urgency band; column 0 is the drive's label.
        private static readonly string[][] NEEDS =
        {
            new[] { "HUNGER",      "they are comfortable", "they could eat",    "they are getting hungry",   "they are very hungry"    },
            new[] { "FATIGUE",     "they are rested",      "they are winding down", "they are getting tired","they are exhausted"      },
            new[] { "PAIN",        "they are unhurt",      "something smarts",  "they are hurting",          "they are in real pain"   },
            new[] { "LONELINESS",  "they feel your company","they would like you near","they are lonely",    "they are very lonely"    },
            new[] { "BOREDOM",     "they are occupied",    "they want something to do","they are bored",    "they are restless and bored" },
            new[] { "CURIOSITY",   "nothing has caught their eye","something has caught their eye","they are curious","they are burning to know" },
        };

        // The chemistry index read for each NEEDS row.
        private static readonly int[] DRIVE_OF =
        {
            16, 17, 18,
            20, 21, 22,
        };

        // (lastAction, attended-kind) -> line; both dimensions carry one extra "unknown" row.
        // Built on a miss only, so a buddy's heartbeat costs no allocation once warm.
        private static readonly string[,] _lines =
            new string[Norvanor.ACTIONS.Length + 1, Norvanor.KIND_INFO.Length + 1];

        // The moods Mood() returns; StageMood keys its cached captions by them.
        private static readonly string[] MOODS = { "echo", "asleep", "hurting", "lively", "calm" };

        /// <summary>
        /// One row per life stage plus an extra row for an out-of-range stage, and one column per
        /// MOODS entry. StageMood fills it lazily.
        /// </summary>
        private static readonly string[,] _captions =
            new string[Norvanor.LIFE_STAGES.Length + 1, MOODS.Length];

        // The words for what a buddy saw a teacher act on, indexed by the attended thing's kind.
        private static readonly string[] A_KIND =
            { "a meal", "a toy", "a seed", "a rock", "a thorn", "an herb", "a fungus", "the dispenser", "a blossom",
              "a geode", "a berry", "the plush", "the canvas", "a stick", "a leaf", "a pebble", "the cairn", "a shell", "a feather", "a crystal" };

        // The wild's hunt/watch/discover captions, one per species. A creature kind past those falls to the
        // generic line rather than reading a neighbour's name.
        private static readonly string[] _chase = new string[9], _stalk = new string[9], _watch = new string[9],
            _pounce = new string[9], _hold = new string[9], _found = new string[9];

        // The burying captions, indexed by the carried thing's kind.
        private static readonly string[] _bury = new string[A_KIND.Length];

        // The weather captions, indexed [theme, weather kind].
        private static readonly string[,] _shelter = new string[5, 8], _joy = new string[5, 8];

        // The friend-named captions, keyed by the friend's genome seed.
        private static readonly Dictionary<string, string>
            _huddle = new Dictionary<string, string>(StringComparer.Ordinal),
            _share = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Set at the end of WildsTables, once the species, bury and weather tables are filled.
        /// HearthTables calls WildsTables first because _shelterHome copies _shelter.
        /// </summary>
        private static bool _wReady;
        /// <summary>
        /// Set at the end of HearthTables.
        /// </summary>
        private static bool _hReady;
        /// <summary>
        /// Set at the end of CraftTables.
        /// </summary>
        private static bool _cReady;

        /// <summary>
        /// The naming seam: a genome seed -> the chosen name, or null for an unnamed clone. When it is not
        /// wired, no friend is named.
        /// </summary>
        public static Func<string, string> NameOf;

        /// <summary>
        /// The buddy's speech-bubble line: its state, then crafting, home and wild captions, and finally
        /// its last action and what it is attending to.
        /// </summary>
        public static string Line(Sim s)
        {
            // The fixed states return literal strings, so they need no cache and cost no
            // allocation.
            if (s == null) return "...";
            if (!s.Alive) return "the life has ended";
            // Sleep-walking and sleep-talking are tested before IsAsleep. If more than one holds,
            // the more specific line wins.
            if (Reports.SleepWalking(s)) return "sleep-walking - its eyes closed, it walks on";
            if (Reports.SleepTalking(s)) return "talking in its sleep";
            if (Reports.IsAsleep(s)) return "deep asleep - dreaming";
            // World may be null here, so it is checked before Carried is read.
            if (s.World != null && s.World.Carried) return "held in your hand";

            // Priority is crafting, then home, then wilds. Each helper returns null to pass the
            // turn to the next one, so moving these calls changes which caption wins when several
            // apply.
            string craft = CraftLine(s);
            if (craft != null) return craft;
            string hearth = HearthLine(s);
            if (hearth != null) return hearth;
            string wilds = WildsLine(s);
            if (wilds != null) return wilds;

            // Any action outside ACTIONS maps to the extra row. For example, LastAction -1 uses
            // row ACTIONS.Length.
            int actIdx = s.LastAction >= 0 && s.LastAction < Norvanor.ACTIONS.Length ? s.LastAction : Norvanor.ACTIONS.Length;
            // A null Attend, or a kind outside KIND_INFO, maps to the extra column. The table
            // therefore always has a cell for every input.
            int kind = s.Attend != null && s.Attend.Kind >= 0 && s.Attend.Kind < Norvanor.KIND_INFO.Length ? s.Attend.Kind : Norvanor.KIND_INFO.Length;

            // A non-null cell means this (action, kind) pair was built before, so the cached
            // string is returned.
            var cached = _lines[actIdx, kind];
            if (cached != null) return cached;

            // The extra row has no verb. It reads as "being", so an unknown action with known kind
            // 3 gives "being - thinking about the " plus KIND_INFO[3].Name.
            string verb = actIdx < Norvanor.ACTIONS.Length ? Norvanor.ACTIONS[actIdx] : "";
            // A known action with an unknown kind gives the verb alone, with no "thinking about"
            // clause.
            var line = (verb.Length > 0 ? verb : "being")
                       + (kind < Norvanor.KIND_INFO.Length ? " - thinking about the " + Norvanor.KIND_INFO[kind].Name : "");
            _lines[actIdx, kind] = line;
            return line;
        }

        /// <summary>
        /// The words for this buddy's most pressing drive, by how strongly it is felt. "" without chemistry.
        /// </summary>
        public static string Need(Sim s)
        {
            // With no chemistry there is nothing to rank, and the empty string reaches the panel
            // unchanged.
            if (s == null || s.Chem == null) return "";

            // Starting bestV at -1 lets the first drive win at a value of 0. A strict > keeps the
            // earlier row on a tie, so HUNGER beats FATIGUE when both read the same.
            int best = -1;
            double bestV = -1;
            for (int k = 0; k < DRIVE_OF.Length; k++)
            {
                // DRIVE_OF maps each NEEDS row to a chemistry index. Index 19 is never read, so no
                // need word depends on it.
                double v = s.Chem[DRIVE_OF[k]];
                if (v > bestV) { bestV = v; best = k; }
            }
            // This is reached only if every drive reads -1 or lower.
            if (best < 0) return "";

            // Bands: above 200 gives 3, above 130 gives 2, above 60 gives 1, anything else gives
            // 0. For example, 150 gives band 2, and for hunger NEEDS[0][3] reads "they are getting
            // hungry". Exactly 200 still gives band 2.
            int level = bestV > 200 ? 3 : bestV > 130 ? 2 : bestV > 60 ? 1 : 0;
            // The + 1 skips column 0, which holds the drive's label and not a phrase.
            return NEEDS[best][1 + level];
        }

        /// <summary>The hunger band (0..3) on the same thresholds Need() uses.</summary>
        public static int HungerBand(Sim s)
        {
            if (s == null || s.Chem == null) return 0;
            // This reads index 16, the same index DRIVE_OF uses for the HUNGER row, so this band
            // matches what Need() would pick for hunger.
            var v = s.Chem[16];
            return v > 200 ? 3 : v > 130 ? 2 : v > 60 ? 1 : 0;
        }

        /// <summary>
        /// The buddy's mood word: "echo" once the life has ended, "asleep" while sleeping, otherwise chosen
        /// by a pain > 0.5 / energy > 0.6 threshold pair.
        /// </summary>
        public static string Mood(Sim s)
        {
            if (s == null) return "";
            if (!s.Alive) return MOODS[0];
            if (Reports.IsAsleep(s)) return MOODS[1];

            // Dividing by 255 scales a 0..255 reading to 0..1, so the 0.5 pain threshold is a raw
            // value above 127.5. Index 18 is the PAIN row's drive.
            double pain   = s.Chem[18] / 255.0;
            double energy = s.Chem[9]  / 255.0;
            // Pain is tested before energy, so a buddy in pain reads as hurting even when its
            // energy is high.
            if (pain   > 0.5) return MOODS[2];
            if (energy > 0.6) return MOODS[3];
            return MOODS[4];
        }

        /// <summary>The life stage's word, or "" when the index runs past LIFE_STAGES.</summary>
        public static string Stage(Sim s)
        {
            // A null sim falls back to stage 0. Any out-of-range index reads as the empty string.
            int idx = s != null ? s.LifeStageIdx : 0;
            return idx >= 0 && idx < Norvanor.LIFE_STAGES.Length ? Norvanor.LIFE_STAGES[idx] : "";
        }

        /// <summary>
        /// The selected buddy's caption: life stage and mood. A (stage, mood) caption never changes, so
        /// it is built once and cached.
        /// </summary>
        public static string StageMood(Sim s, string mood)
        {
            // A stage outside LIFE_STAGES uses the extra row, and a null sim uses row 0, matching
            // what Stage() returns for it.
            int rowFor = s != null ? s.LifeStageIdx : 0;
            if (rowFor < 0 || rowFor >= Norvanor.LIFE_STAGES.Length) rowFor = Norvanor.LIFE_STAGES.Length;

            int col = -1;
            // The mood is matched by string equality against MOODS, so only the words Mood()
            // returns get a cache column.
            for (int k = 0; k < MOODS.Length; k++) if (MOODS[k] == mood) { col = k; break; }
            // A mood word not in MOODS has no cache cell, so its caption is rebuilt on every call.
            if (col < 0) return Buddies.UI.Words.Stage(Stage(s)) + "  -  " + mood.ToUpperInvariant();

            var cached = _captions[rowFor, col];
            if (cached != null) return cached;

            // The format is the stage word from Words.Stage, two spaced dashes, then the mood in
            // upper case.
            var caption = Buddies.UI.Words.Stage(Stage(s)) + "  -  " + mood.ToUpperInvariant();
            _captions[rowFor, col] = caption;
            return caption;
        }

        /// <summary>
        /// A lesson's line: "watched", who was watched, and what they did with the attended kind.
        /// </summary>
        public static string Lesson(string teacher, bool curator, int action, int kind)
        {
            // A curator reads as "you", and an empty teacher reads as "another buddy". For
            // example, Lesson(null, false, 3, 10) gives "watched another buddy eat a berry".
            return new StringBuilder("watched ").Append(curator ? "you" : string.IsNullOrEmpty(teacher) ? "another buddy" : teacher).Append(' ').Append(Deed(curator, action, kind)).ToString();
        }

        /// <summary>One clause naming what the teacher did with the attended kind.</summary>
        private static string Deed(bool curator, int action, int kind)
        {
            // A kind outside A_KIND reads as "something", so the clause still forms a sentence.
            string k = kind >= 0 && kind < A_KIND.Length ? A_KIND[kind] : "something";
            // For the curator, the action is ignored. Only kinds 16 (the cairn) and 7 (the
            // dispenser) get their own verbs; every other kind reads "with" the thing, as in
            // "watched you with a toy".
            if (curator)
            {
                if (kind == 16) return "build";
                if (kind == 7) return "work the dispenser";
                return "with " + k;
            }
            switch (action)
            {
                case 3:     return "eat " + k;
                // Kind 12 is the canvas, so play on it reads as painting.
                case 4:     return kind == 12 ? "paint on the canvas" : "play with " + k;
                // Action 1 splits by kind. The cairn (16) reads as building, stick, leaf and
                // pebble (13 to 15) as carrying, and shell, feather, crystal and the plush (17,
                // 18, 19, 11) as gathering. Everything else reads as going to the thing.
                case 1:
                    if (kind == 16) return "build";
                    if (kind == 13 || kind == 14 || kind == 15) return "carry " + k;
                    if (kind == 17 || kind == 18 || kind == 19 || kind == 11)
                        return "gather " + k;
                    return "go to " + k;
                case 2:     return "back away from " + k;
                case 0:     return "rest by " + k;
                case 5:     return "call out to " + k;
                // Any action code not listed here reads as taking an interest in the thing.
                default:    return "take an interest in " + k;
            }
        }

        /// <summary>
        /// The buddy's words out in the wilds -- an encounter, the weather, or something being carried --
        /// or null to let another line speak instead.
        /// </summary>
        public static string WildsLine(Sim s)
        {
            // Any missing link from sim to world to shared vale to Wilds returns null, so Line()
            // moves on to its fallback.
            World w = s == null ? null : s.World;
            ValeShared v = w == null ? null : w.Shared;
            if (v == null || v.Wilds == null) return null;
            // The caption tables must be filled before any of them are indexed below.
            WildsTables();

            WildsActView enc = default(WildsActView);
            if (Reports.WildsActOf(s, out enc))
            {
                // Species outside 0..8 become -1. The creature cases then use their generic
                // wording instead of indexing past the nine-entry tables.
                int k = enc.S >= 0 && enc.S < 9 ? enc.S : -1;
                // Acts not listed here fall through to the carry checks below, as does a false
                // return from WildsActOf.
                switch (enc.Act)
                {
                    case 1:  return BuryLine(s);
                    case 17: return "pretending to bury it";
                    case 2:  return "digging up its stash";
                    case 14: return "puzzled -- its stash is gone";
                    case 3:  return k < 0 ? "chasing a little creature"           : _chase[k];
                    case 9:  return k < 0 ? "stalking a little creature"          : _stalk[k];
                    case 8:  return k < 0 ? "watching a little creature"          : _watch[k];
                    case 4:  return k < 0 ? "pouncing"                            : _pounce[k];
                    case 10: return k < 0 ? "holding a little creature gently"    : _hold[k];
                    case 5:  return "splashing in the water";
                    case 6:  return "shaking off the water";
                    case 12: return "shaking a plant for its fruit";
                    case 13: return "bringing you something";
                    case 15: return "basking in the sun";
                    // The four-argument FriendLine is used here. An empty best-friend seed reads
                    // "huddling up for warmth", and an unnamed friend reads "huddling with a
                    // friend".
                    case 11: return FriendLine(_huddle, World2DKin.BestFriend(s), "huddling with ", "huddling up for warmth");
                    // ThemeOf and KindNow clamp into the 5 by 8 table bounds, so an unexpected
                    // theme or weather reads as entry 0.
                    case 7:  return _shelter[ThemeOf(v), KindNow(v)];
                    case 16: return _joy[ThemeOf(v), KindNow(v)];
                }
            }
            // Carry reasons: 4 reads as burying, 5 as bringing something to the curator, and 2 as
            // sharing only when the carried kind is buriable.
            int why = Reports.CarryWhy(s);
            if (why == 4)    return BuryLine(s);
            if (why == 5)    return "bringing you something";
            // Play is checked before CarryFor is read. An empty CarryFor reads "sharing its
            // stash".
            if (why == 2 && s.Play != null && Wilds.Buriable(Reports.CarryKind(s)))
                return FriendLine(_share, s.Play.CarryFor, "sharing with ", "sharing its stash");
            return null;
        }

        /// <summary>The caption for discovering a species.</summary>
        public static string Discovered(int species)
        {
            // Discovered can be called before any WildsLine, so it fills the tables itself.
            WildsTables();
            return species >= 0 && species < 9 ? _found[species] : "discovered a new creature";
        }

        private static string BuryLine(Sim s)
        {
            int kind = Reports.CarryKind(s);
            // A carried kind outside A_KIND reads as burying "something".
            return kind >= 0 && kind < _bury.Length ? _bury[kind] : "burying something for later";
        }

        private static int ThemeOf(ValeShared v)
        {
            int t = v.Wilds.Theme;
            // Themes outside 0..4 read as theme 0, matching the five rows of the weather tables.
            return t >= 0 && t <= 4 ? t : 0;
        }

        private static int KindNow(ValeShared v)
        {
            // The weather is sampled at the vale's current tick. Kinds outside 0..7 read as kind
            // 0, the table's first column.
            int k = Weather.At(v, v.Tick).Kind;
            return k >= 0 && k < 8 ? k : 0;
        }

        /// <summary>A caption naming a friend by genome seed, cached per friend.</summary>
        private static string FriendLine(Dictionary<string, string> cache, string seed, string head, string none)
        {
            // Unlike the five-argument overload, an unnamed friend here reads head + "a friend"
            // rather than the fallback. That string is not cached, so if the friend is named
            // later, the name appears on the next call.
            if (string.IsNullOrEmpty(seed)) return none;
            string line;
            if (cache.TryGetValue(seed, out line)) return line;
            string named = NameOf != null ? NameOf(seed) : null;
            if (string.IsNullOrEmpty(named)) return head + "a friend";
            line = head + named;
            if (cache.Count > 64) cache.Clear(); // a long session accrues friends; forgetting only costs a rebuild
            cache[seed] = line;
            return line;
        }

        /// <summary>Builds the wild's captions once.</summary>
        private static void WildsTables()
        {
            // Every caption built below is constant per index, so building them once is enough.
            if (_wReady) return;
            for (int k = 0; k < 9; k++)
            {
                string n = Species.NAMES[k];
                _chase[k] = "chasing a " + n;
                _stalk[k] = "stalking a " + n;
                _pounce[k] = "pouncing on a " + n;
                _hold[k] = "holding a " + n + " gently";
                // Species 4 alone gets a fixed watching line; every other species uses its name
                // from Species.NAMES.
                _watch[k] = k == 4 ? "watching the fireflies" : "watching a " + n;
                _found[k] = "discovered a " + n;
            }
            // _bury is sized to A_KIND, so every attended kind has a burying caption. For example,
            // index 10 reads "burying a berry for later".
            for (int k = 0; k < A_KIND.Length; k++) _bury[k] = "burying " + A_KIND[k] + " for later";
            for (int th = 0; th < 5; th++)
                for (int kind = 0; kind < 8; kind++)
                {
                    string word = Weather.Word(th, kind);
                    // Only weather kinds 3 and 6 use the theme's own word from Weather.Word. Kind
                    // 4 always reads as the storm, and all others read as "the weather".
                    _shelter[th, kind] = kind == 3 || kind == 6
                        ? "waiting out the " + word
                        : kind == 4 ? "waiting out the storm" : "waiting out the weather";
                    _joy[th, kind] = JoyLine(th, kind, word);
                }
            // The flag is set last, so if a step above throws, the whole build runs again on the
            // next call.
            _wReady = true;
        }

        /// <summary>
        /// Only kind 3 uses the theme's word. Kind 6 varies by theme: theme 3 gives falling ash,
        /// theme 2 gives crystal snow, and any other gives snowflakes. Kinds 0, 7 and any unlisted
        /// kind read "soaking up the sun".
        /// </summary>
        private static string JoyLine(int theme, int kind, string word)
        {
            switch (kind)
            {
                case 3:  return "dancing in the " + word;
                case 4:  return "dancing in the storm";
                case 6:  return theme == 3 ? "catching the falling ash"
                                : theme == 2 ? "catching crystal snow" : "catching snowflakes";
                case 5:  return "wandering in the mist";
                case 1:  return "playing in the wind";
                case 2:  return "enjoying the cool clouds";
                default: return "soaking up the sun";
            }
        }

        // ------------------------------------------------------------------ the hearth

        private static readonly string[,] _setin = new string[3, 5];
        /// <summary>
        /// Indexed by slot kind 0..5. Each slot kind has one arranging caption, filled in
        /// HearthTables.
        /// </summary>
        private static readonly string[] _arrangeLine = new string[6];
        /// <summary>
        /// Indexed by the carried kind. It is used when the buddy is walking to a bed slot with
        /// something in hand.
        /// </summary>
        private static readonly string[] _bedItem = new string[A_KIND.Length];
        /// <summary>
        /// Each entry is the wild shelter caption with " at home" added, indexed [theme, weather
        /// kind].
        /// </summary>
        private static readonly string[,] _shelterHome = new string[5, 8];
        /// <summary>
        /// Each dictionary caches friend-named home captions by the friend's genome seed, through
        /// the five-argument FriendLine.
        /// </summary>
        private static readonly Dictionary<string, string>
            _visit  = new Dictionary<string, string>(StringComparer.Ordinal),
            _tend   = new Dictionary<string, string>(StringComparer.Ordinal),
            _gift   = new Dictionary<string, string>(StringComparer.Ordinal),
            _help   = new Dictionary<string, string>(StringComparer.Ordinal),
            _gather = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// The buddy's words around homes -- building, arranging, visiting, sheltering -- or null when
        /// none applies.
        /// </summary>
        public static string HearthLine(Sim s)
        {
            // With no hearth data in the vale there are no home captions, and null lets WildsLine
            // speak.
            World w = s == null ? null : s.World;
            ValeShared v = w == null ? null : w.Shared;
            if (v == null || v.Hearth == null) return null;
            HearthTables();

            HearthActView h = default(HearthActView);
            // The result of HearthActOf is not checked. The code relies on h.Act being 0 when
            // there is no home act, and then falls through to the carry checks.
            Reports.HearthActOf(s, out h);
            if (h.Act != 0)
            {
                // Home can be null for a negative or unknown id. The cases below that need a home
                // handle null themselves.
                Dwelling home = HomeIn(v, h.Home);
                switch (h.Act)
                {
                    case 1:  return SetInLine(s, home, h.Part);
                    case 2:  return "oops -- dropped a piece";
                    case 3:  return "making its bed";
                    case 4:  return ArrangeLine(home, h.Slot, -1, false);
                    case 38: return ArrangeLine(home, h.Slot, -1, true);
                    case 5:  return "admiring its things";
                    case 6:  return "stretching after a good sleep";
                    case 7:  return "piling a little hut";
                    case 8:  return "warming at the hearth";
                    // The five-argument FriendLine is used here. A named owner reads "laying
                    // blossoms for " plus the name; an empty seed or no name reads "laying
                    // blossoms for a friend".
                    case 9:  return FriendLine(_tend, home == null ? null : home.Owner, "laying blossoms for ", "", "laying blossoms for a friend");
                    case 10: return FriendLine(_gift, home == null ? null : home.Owner, "bringing ", " a gift", "bringing a friend a gift");
                    case 32: return "going home to sleep";
                    // With no Wilds data, ThemeOf and KindNow cannot run, so a fixed line is used
                    // instead.
                    case 33: return v.Wilds == null ? "waiting out the weather at home"
                                 : _shelterHome[ThemeOf(v), KindNow(v)];
                    case 34: return FriendLine(_visit, home == null ? null : home.Owner, "visiting ", "", "visiting a friend");
                    // A negative home id reads as fetching for a hut. A set slot reads as fetching
                    // for the home. Otherwise, the buddy's own home, or a missing one, reads as
                    // building it, and anyone else's reads as helping its owner.
                    case 35:
                        if (h.Home < 0) return "fetching pieces for a little hut";
                        if (h.Slot >= 0) return "fetching something for its home";
                        return home == null || home.Owner == s.GenomeSeed
                            ? "building its home"
                            : FriendLine(_help, home.Owner, "helping ", " build", "helping a friend build");
                    case 37:
                        // A slot out of range, or a slot that is a bed base, reads as fetching
                        // leaves. Any other valid bed slot reads as fetching something soft.
                        return home == null || h.Slot < 0 || h.Slot >= Hearth.SlotCount(home.Form) || Hearth.BedBase(home.Form, h.Slot)
                            ? "fetching leaves for its bed" : "fetching something soft for its bed";
                    case 39: return FriendLine(_gather, home == null ? null : home.Owner, "gathering a blossom for ", "", "gathering a blossom for a friend");
                    case 36: return "heading to the fire";
                }
            }

            // These carry checks are reached only when no home act was reported.
            int why = Reports.CarryWhy(s);
            if (why == 7)             return "piling a little hut";
            // Reason 6 is carrying toward a home. A memorial reads as laying blossoms. Another
            // owner's home reads as helping when there is no slot and as a gift when there is one.
            // The buddy's own home with a slot uses ArrangeLine with the carried kind.
            if (why == 6)
            {
                Dwelling home = s.Hearth == null ? null : HomeIn(v, s.Hearth.CarryHome);
                if (home == null) return "building its home";
                if (home.Memorial) return FriendLine(_tend, home.Owner, "laying blossoms for ", "", "laying blossoms for a friend");
                if (home.Owner != s.GenomeSeed)
                    return s.Hearth.CarrySlot < 0
                        ? FriendLine(_help, home.Owner, "helping ", " build", "helping a friend build")
                        : FriendLine(_gift, home.Owner, "bringing ", " a gift", "bringing a friend a gift");
                return s.Hearth.CarrySlot >= 0
                    ? ArrangeLine(home, s.Hearth.CarrySlot, Reports.CarryKind(s), true)
                    : "building its home";
            }
            // A decor kind that is not buriable reads as a gift here. Buriable kinds are handled
            // in WildsLine as sharing instead.
            if (why == 2 && s.Play != null && !string.IsNullOrEmpty(s.Play.CarryFor))
            {
                int kind = Reports.CarryKind(s);
                if (Hearth.DecorKind(kind) && !Wilds.Buriable(kind))
                    return FriendLine(_gift, s.Play.CarryFor, "bringing ", " a gift", "bringing a friend a gift");
            }

            // The position check runs last. Inside its own home, the buddy speaks only while its
            // wild act is 7, and then it uses the at-home shelter line. Inside another owner's
            // non-memorial home, it reads as visiting.
            int inside = Hearth.InsideHome(v, w.X, w.Y);
            if (inside >= 0)
            {
                Dwelling home = HomeIn(v, inside);
                if (home != null && home.Owner == s.GenomeSeed)
                {
                    WildsActView wa = default(WildsActView);
                    if (v.Wilds != null && Reports.WildsActOf(s, out wa) && wa.Act == 7)
                        return _shelterHome[ThemeOf(v), KindNow(v)];
                }
                else if (home != null && !home.Memorial)
                    return FriendLine(_visit, home.Owner, "visiting ", "", "visiting a friend");
            }
            return null;
        }

        /// <summary>
        /// A linear scan of the homes for a matching Id. It returns null for a negative id, missing
        /// hearth data, or no match.
        /// </summary>
        private static Dwelling HomeIn(ValeShared v, int id)
        {
            var hz = v == null ? null : v.Hearth;
            if (hz == null || id < 0) return null;
            for (int m = 0; m < hz.Homes.Count; m++) if (hz.Homes[m].Id == id) return hz.Homes[m];
            return null;
        }

        /// <summary>
        /// Building someone else's home reads as helping them. For its own home, the caption uses
        /// the part's wall segment and material.
        /// </summary>
        private static string SetInLine(Sim s, Dwelling h, int part)
        {
            if (h != null && h.Owner != s.GenomeSeed)
                return FriendLine(_help, h.Owner, "helping ", " build", "helping a friend build");
            // seg defaults to 0 and kind to -1, so an invalid part leaves kind out of range and
            // triggers the fallback below.
            int seg = 0, kind = -1;
            if (h != null && part >= 0 && part < Hearth.PartCount(h.Form))
                Hearth.PartInfo(h.Form, part, out seg, out _, out _, out kind);
            // A part kind outside 13..15 falls back to the carried kind. If that is also outside
            // 13..15, the caption reads "building its home".
            if (kind < 13 || kind > 15) kind = Reports.CarryKind(s);
            // Kinds 13, 14 and 15 become rows 0, 1 and 2 of _setin. For example, kind 14 on
            // segment 1 gives "pressing a leaf into its roof".
            int k = kind - 13;
            return k < 0 || k > 2 ? "building its home"
                : _setin[k, seg >= 0 && seg < 5 ? seg : 0];
        }

        /// <summary>
        /// slotKind indexes _arrangeLine. An invalid home or slot reads as "arranging its things".
        /// </summary>
        private static string ArrangeLine(Dwelling h, int slot, int carried, bool walking)
        {
            if (h == null || slot < 0 || slot >= Hearth.SlotCount(h.Form)) return "arranging its things";
            int slotKind = Hearth.SLOTS[h.Form][slot].Kind;
            // Heading for a bed slot with something in hand reads as bringing that thing to the bed.
            if (slotKind == 4 && walking && carried >= 0 && carried < _bedItem.Length) return _bedItem[carried];
            // A slot kind outside the six captions also reads generically. For example, slot kind
            // 2 gives "setting something on its sill".
            return slotKind < 0 || slotKind >= _arrangeLine.Length ? "arranging its things" : _arrangeLine[slotKind];
        }

        /// <summary>
        /// A friend's caption with a tail after the name, cached per friend; an unnamed friend reads
        /// as <paramref name="none"/>.
        /// </summary>
        private static string FriendLine(Dictionary<string, string> cache, string seed, string head, string tail, string none)
        {
            // Unlike the four-argument overload, an unnamed friend returns the fallback text, so
            // callers can word it fully, as in "bringing a friend a gift".
            if (string.IsNullOrEmpty(seed)) return none;
            string line;
            if (cache.TryGetValue(seed, out line)) return line;
            string named = NameOf != null ? NameOf(seed) : null;
            if (string.IsNullOrEmpty(named)) return none;
            line = head + named + tail;
            if (cache.Count > 64) cache.Clear(); // a long session accrues friends; forgetting only costs a rebuild
            cache[seed] = line;
            return line;
        }

        /// <summary>The Hearth's captions -- <see cref="WildsTables"/> first, because shelter at home builds on the wild's shelter captions.</summary>
        private static void HearthTables()
        {
            if (_hReady) return;
            WildsTables();
            // verb is indexed by material row (stick, leaf, pebble, matching kinds 13 to 15 in
            // SetInLine), and seg by wall segment 0..4.
            string[] verb = { "setting a stick in ", "pressing a leaf into ", "setting a pebble in " };
            string[] seg = { "its wall", "its roof", "its doorway", "its window", "its crown" };
            for (int k = 0; k < 3; k++)
                for (int s = 0; s < 5; s++) _setin[k, s] = verb[k] + seg[s];
            _arrangeLine[0] = "arranging its shelf";
            _arrangeLine[1] = "hanging something on its wall";
            _arrangeLine[2] = "setting something on its sill";
            _arrangeLine[3] = "laying something on its floor";
            _arrangeLine[4] = "tucking something into its bed";
            _arrangeLine[5] = "hanging something over its door";
            // Every kind starts with the soft-thing caption, then three kinds are overridden: 14
            // (leaf), 18 (feather) and 8 (blossom).
            for (int k = 0; k < _bedItem.Length; k++) _bedItem[k] = "bringing something soft to its bed";
            _bedItem[14] = "fetching leaves for its bed";
            _bedItem[18] = "bringing a feather to its bed";
            _bedItem[8]  = "bringing a blossom to its bed";
            for (int t = 0; t < 5; t++)
                for (int kind = 0; kind < 8; kind++)
                    _shelterHome[t, kind] = _shelter[t, kind] + " at home";
            _hReady = true;
        }

        // The crafting vocabulary: one generic line per recipe, with a few hand-tuned overrides, and
        // friend-named captions cached per friend.
        private static readonly string[] _making = new string[23], _invented = new string[23], _studyA = new string[23],
            _giveA = new string[8];
        /// <summary>
        /// Eight design words, indexed by the gift's craft kind. They size _giveA and the
        /// per-friend gift arrays.
        /// </summary>
        private static readonly string[] DESIGN_WORDS = { "trinket", "mobile", "charm", "garland", "little figure", "seed string", "star", "bowl" };
        private static readonly Dictionary<string, string>
            _hang = new Dictionary<string, string>(StringComparer.Ordinal),
            _helpC = new Dictionary<string, string>(StringComparer.Ordinal),
            _teach = new Dictionary<string, string>(StringComparer.Ordinal),
            _push = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// These are per-friend arrays, keyed by seed: 23 study captions per maker, and 8 gift
        /// captions per recipient.
        /// </summary>
        private static readonly Dictionary<string, string[]>
            _study = new Dictionary<string, string[]>(StringComparer.Ordinal),
            _giveC = new Dictionary<string, string[]>(StringComparer.Ordinal);

        /// <summary>The genome seed of the resident at index <paramref name="j"/>, or null.</summary>
        private static string SeedAt(ValeShared v, int j)
        {
            // Out-of-range indices, and null residents, both give a null seed. That makes the
            // callers use their unnamed wording.
            var o = v != null && j >= 0 && j < v.Residents.Count ? v.Residents[j] : null;
            return o == null ? null : o.GenomeSeed;
        }

        private static string SeedLine(Dictionary<string, string> cache, string seed, string head, string tail, string none)
        {
            // Only forwards to the five-argument FriendLine, so an unnamed resident gets the
            // fallback text.
            return FriendLine(cache, seed, head, tail, none);
        }

        /// <summary>Builds the crafting captions once.</summary>
        private static void CraftTables()
        {
            // Built once for recipes 0..22. The override assignments below must follow the generic
            // loop, or the loop would overwrite them.
            if (_cReady) return;
            for (int r = 0; r < 23; r++)
            {
                var rec = CraftRecipes.Of(r);
                // A recipe with no entry in CraftRecipes reads as "thing", as in "making a thing".
                string name = rec != null ? rec.Name : "thing";
                _making[r] = "making a " + name;
                _invented[r] = "invented the " + name + "!";
                _studyA[r] = "studying a " + name;
            }
            // Hand-tuned overrides where the generic wording reads poorly.
            _making[2] = "laying stepping stones";
            _studyA[2] = "studying the stepping stones";
            _invented[2] = "invented stepping stones!";
            _making[11] = "laying a stone path";
            _making[12] = "weaving a rug";
            _making[3] = "weaving a basket";
            _making[7] = "putting up a fence";
            _making[9] = "building a porch";
            _making[21] = "building the bridge";
            _making[22] = "setting a crooked piece straight";
            // Recipe 20 invents plural "trinkets!". CraftLine's case 2 likewise gives it a fixed
            // "making a trinket".
            _invented[20] = "invented trinkets!";
            for (int kind = 0; kind < 8; kind++) _giveA[kind] = "taking a " + DESIGN_WORDS[kind] + " to a friend";
            _cReady = true;
        }

        /// <summary>
        /// The buddy's words while crafting, gardening or playing on what was built, or null to let the
        /// other lines speak.
        /// </summary>
        public static string CraftLine(Sim s)
        {
            // No craft data in the vale returns null, so HearthLine and WildsLine get their turn.
            World w = s == null ? null : s.World;
            ValeShared v = w == null ? null : w.Shared;
            if (v == null || v.Craft == null) return null;
            CraftTables();
            var life = s.Craft;
            CraftActView c = default(CraftActView);
            if (Reports.CraftActOf(s, out c) && c.Act != 0)
            {
                switch (c.Act)
                {
                    case 1:
                        // When ActEnd minus ActRound is 9 or less, the line names the work.
                        // Otherwise it reads as teaching. For example, ActEnd 20 with ActRound 15
                        // gives 5, so ThingLine is used.
                        return c.ActEnd - c.ActRound <= 9L ? ThingLine(s, v, c.Thing, c.Recipe) : TeachLine(s, v);
                    case 2:
                        return c.Recipe != 20 ? Making(c.Recipe) : "making a trinket";
                    case 3:
                        return StudyLine(s, v, c.Thing, c.Recipe);
                    case 4:
                    case 32:
                        return "looking for a place to live";
                    case 5:  return "watering its bed";
                    case 6:  return "weeding its bed";
                    case 13: return "harvesting its bed";
                    case 7:
                    case 35:
                        // For these acts, the Recipe field carries a resident index, resolved to a
                        // seed by SeedAt.
                        return SeedLine(_hang, SeedAt(v, c.Recipe), "hanging out at ", "'s", "hanging out at a friend's");
                    case 8:  return "sliding down the hill";
                    case 9:  return "swinging on the swing";
                    case 10:
                        return SeedLine(_push, SeedAt(v, c.Recipe), "pushing ", " on the swing", "pushing a friend on the swing");
                    case 11: return "flying its kite";
                    case 12: return "looking out over the vale";
                    case 33:
                    case 34:
                    case 36:
                        return ThingLine(s, v, c.Thing, c.Recipe);
                    case 37: return "climbing a steep slope";
                    // GiveLine copes with a null life and reads the default design kind.
                    case 39: return GiveLine(v, life);
                    case 40: return life == null || !life.CupFull ? "filling its leaf-cup" : "watering its bed";
                    case 41: return "climbing up to slide";
                    case 42: return c.Recipe != 15 ? "climbing the lookout" : "taking its kite up the hill";
                    case 43: return "resting on its seat";
                    // Act 38 returns null at once, skipping the carry and gift checks below, so
                    // later lines in Line() speak.
                    case 38: return null;
                }
            }
            // These are reached when no craft act is reported, or for an unlisted act code. Carry
            // reason 8 names the carried thing; a pending gift names its recipient.
            if (life == null) return null;
            if (Reports.CarryWhy(s) == 8) return ThingLine(s, v, life.CarryThing, -1);
            if (life.Gift != null) return GiveLine(v, life);
            return null;
        }

        /// <summary>The caption for inventing a recipe.</summary>
        public static string Invented(int recipe)
        {
            CraftTables();
            // Recipes out of range, or with a null entry, read as "invented something new!".
            return recipe < 0 || recipe >= _invented.Length || _invented[recipe] == null ? "invented something new!" : _invented[recipe];
        }

        private static string Making(int r)
        {
            return r < 0 || r >= _making.Length || _making[r] == null ? "making something" : _making[r];
        }

        /// <summary>The caption for working on a crafted thing, named by its id or else by its recipe.</summary>
        private static string ThingLine(Sim s, ValeShared v, int thingId, int recipe)
        {
            // -1 means no thing and is allowed. Ids below -1, or recipe 22, always read as the
            // straightening caption in _making[22].
            if (thingId < -1 || recipe == 22) return Making(22);
            Thing t = thingId >= 0 ? Craft.ThingByIdPublic(v, thingId) : null;
            // The thing's own recipe wins over the passed one when the thing is found.
            int r = t == null ? recipe : t.Recipe;
            // A piece someone else made reads as helping them.
            if (t != null && t.Maker != null && t.Maker != s.GenomeSeed) return SeedLine(_helpC, t.Maker, "helping ", "", "helping a friend");
            // From stage 2 onward, three recipes get use-captions instead of "making": 3 (basket),
            // 13 (swing) and 6 (garden).
            if (t != null && t.Stage >= 2)
            {
                if (r == 3) return "storing food in its basket";
                if (r == 13) return "going to the swing";
                if (r == 6) return "tending its garden";
            }
            return Making(r);
        }

        private static string TeachLine(Sim s, ValeShared v)
        {
            // LearnerOf gives a resident index. An unknown or unnamed learner reads "showing a
            // young one how".
            return SeedLine(_teach, SeedAt(v, Reports.LearnerOf(s)), "showing ", " how", "showing a young one how");
        }

        private static string StudyLine(Sim s, ValeShared v, int thingId, int recipe)
        {
            Thing t = Craft.ThingByIdPublic(v, thingId);
            int r = t == null ? recipe : t.Recipe;
            // The recipe is range-checked before indexing any of the 23-entry arrays.
            if (r < 0 || r >= 23) return "studying something new";
            string maker = t == null ? null : t.Maker;
            // The buddy's own work, or work with no maker, uses the unnamed caption.
            if (string.IsNullOrEmpty(maker) || maker == s.GenomeSeed) return _studyA[r];
            string[] per;
            // An unnamed maker is not given an array, so a name assigned later will still show.
            // Past 64 makers, the whole dictionary is dropped and rebuilt on demand.
            if (!_study.TryGetValue(maker, out per))
            {
                string named = NameOf != null ? NameOf(maker) : null;
                if (string.IsNullOrEmpty(named)) return _studyA[r];
                if (_study.Count > 64) _study.Clear();
                per = new string[23];
                _study[maker] = per;
            }
            // Each maker's array fills one recipe at a time, as those studies happen.
            if (per[r] == null)
            {
                string named = NameOf != null ? NameOf(maker) : null;
                per[r] = "studying " + (string.IsNullOrEmpty(named) ? "a friend" : named) + "'s " + CraftRecipes.Of(r).Name;
            }
            return per[r];
        }

        private static string GiveLine(ValeShared v, CraftLife L)
        {
            // A missing gift reads as design kind 0. Kinds outside 0..7 are clamped to 0 before
            // any indexing.
            int kind = L != null && L.Gift != null ? L.Gift.Craft : 0;
            if (kind < 0 || kind >= 8) kind = 0;
            string seed = L == null ? null : SeedAt(v, L.GiftFor);
            // With no resolvable recipient, the unnamed "to a friend" caption is used.
            if (string.IsNullOrEmpty(seed)) return _giveA[kind];
            string[] per;
            // This follows the same per-friend scheme as StudyLine. There is no entry while the
            // recipient is unnamed, and the dictionary is cleared past 64 recipients.
            if (!_giveC.TryGetValue(seed, out per))
            {
                string named = NameOf != null ? NameOf(seed) : null;
                if (string.IsNullOrEmpty(named)) return _giveA[kind];
                if (_giveC.Count > 64) _giveC.Clear();
                per = new string[8];
                _giveC[seed] = per;
            }
            if (per[kind] == null)
            {
                string named = NameOf != null ? NameOf(seed) : null;
                per[kind] = "taking a " + DESIGN_WORDS[kind] + " to " + (string.IsNullOrEmpty(named) ? "a friend" : named);
            }
            return per[kind];
        }

        /// <summary>
        /// The glyph for one step of a buddy's plan; <paramref name="kind"/> receives the thing kind the
        /// step names, or -1.
        /// </summary>
        public static int StepGlyph(Sim s, ref PlanRead p, int i, out int kind)
        {
            // kind stays -1 unless the step's verb is 2 and its noun maps to a thing kind. An
            // index outside 0..N-1 gives glyph 0.
            kind = -1;
            if (i < 0 || i >= p.N) return 0;
            int w = p.StepAt(i);
            switch (Plans.VerbOf(w))
            {
                case 3:
                    // For verb 3, the step's index selects an entry in the buddy's hunt table. A
                    // valid, non-negative score shows the glyph for that entry's reason; otherwise
                    // the glyph is 1.
                    int c = Plans.IndexOf(w);
                    var rt = s == null || s.Craft == null ? null : s.Craft.Hunt;
                    if (rt != null && c < rt.N && c < rt.Score.Length && rt.Score[c] >= 0) return WhyGlyph(rt.Why[c]);
                    return 1;
                case 4: return 2;
                case 2:
                    // Noun 10 has its own glyph, 6. Other nouns give glyph 16 when KindOfNoun maps
                    // them, and glyph 1 when it does not.
                    int n = Plans.NounOf(w);
                    if (n == 10) return 6;
                    kind = KindOfNoun(n);
                    return kind < 0 ? 1 : 16;
                case 5:
                case 6: return 3;
                case 1:
                    // Only nouns 13 and 11 change the verb-1 glyph (to 4 and 2). Every other noun
                    // gives 1.
                    int t = Plans.NounOf(w);
                    return t == 13 ? 4
                         : t == 11 ? 2 : 1;
                case 9: return 5;
                case 7:
                case 8: return 7;
                case 10: return 8;
                default: return 1;
            }
        }

        /// <summary>
        /// Reasons 1 to 8 map to glyphs 9, 10, 11, 12, 4, 13, 14 and 15. Any other reason gives
        /// glyph 1.
        /// </summary>
        private static int WhyGlyph(int why)
        {
            switch (why)
            {
                case 1:  return 9;
                case 2:  return 10;
                case 3:  return 11;
                case 4:  return 12;
                case 5:  return 4;
                case 6:  return 13;
                case 7:  return 14;
                case 8:  return 15;
                default: return 1;
            }
        }

        /// <summary>
        /// Nouns 2 to 9 map to thing kinds 13, 14, 15, 19, 17, 18, 8 and 2. Other nouns give -1,
        /// which StepGlyph reads as no kind.
        /// </summary>
        private static int KindOfNoun(int noun)
        {
            switch (noun)
            {
                case 2:  return 13;
                case 3:  return 14;
                case 4:  return 15;
                case 5:  return 19;
                case 6:  return 17;
                case 7:  return 18;
                case 8:  return 8;
                case 9:  return 2;
                default: return -1;
            }
        }
    }
}

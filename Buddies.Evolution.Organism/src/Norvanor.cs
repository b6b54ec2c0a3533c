using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The species tables of the Norvanor organism: life stages, lobes, actions, the kinds of thing
    /// in the world, the fixed chemical slots and the transcription-factor map. Every table here
    /// is indexed by the numbers the genome and the steppers store, so an entry's position is its
    /// meaning: entries are only ever added at the end.
    /// </summary>
    public static class Norvanor
    {
        // ---- genome ----
        public const int MAX_GENES = 16384;

        /// <summary>JSON and hash name of each GeneType, at the enum's value.</summary>
        public static readonly string[] GENE_TYPES =
        {
            "halfLife", "reaction", "emitter", "receptor", "brainLobe", "brainTract", "instinct",
            "organ", "initialConcentration", "appearance", "effector", "differentiator", "ratchet",
            "diffusible", "stimulus", "drive", "act", "mhc", "mindLobe", "mindTract", "reflex",
            "sleepInstinct", "detector", "voice", "form", "chemical", "variator", "switch",
            "nociceptor", "nature", "colony", "routine", "material",
        };

        /// <summary>Seed nibble 0 taken mod 2 picks the founder's sex.</summary>
        public static readonly string[] SEXES = { "M", "F" };

        /// <summary>
        /// The life stages in order; bit i of a gene's stage mask is stage i. The last stage is
        /// reserved for death: ageing stops one short of it.
        /// </summary>
        public static readonly string[] LIFE_STAGES = { "baby", "child", "adolescent", "youth", "adult", "old", "senile", "deceased" };
        /// <summary>Body scale per stage, 0.5 at birth up to 1 for a grown adult.</summary>
        public static readonly double[] STAGE_SCALE = { 0.5, 0.65, 0.8, 0.9, 1.0, 1.0, 1.0, 1.0 };
        /// <summary>Walking speed per stage.</summary>
        public static readonly double[] STAGE_SPEED = { 0.5, 0.8, 1.0, 1.1, 1.0, 0.8, 0.6, 0.0 };
        /// <summary>Learning gate per stage: the young learn fastest.</summary>
        public static readonly double[] STAGE_LEARN = { 1.5, 1.3, 1.15, 1.0, 0.9, 0.7, 0.5, 0.0 };

        // ---- brain ----
        /// <summary>The classic lobes, in compile and codec order.</summary>
        public static readonly string[] LOBES =
        {
            "stimulus", "noun", "verb", "drive", "general", "attention", "perception",
            "concept", "decision", "episodic", "social", "novelty", "self",
        };
        private static readonly bool[] LOBE_INPUT = { true, true, true, true, false, true, true, false, false, true, true, true, true };

        /// <summary>The index of a lobe id in LOBES, or -1.</summary>
        public static int LobeIndex(string id) { return id == null ? -1 : Array.IndexOf(LOBES, id); }
        /// <summary>Whether the lobe takes its cells from outside the brain.</summary>
        public static bool IsInputLobe(string id) { int k = LobeIndex(id); return k >= 0 && LOBE_INPUT[k]; }

        /// <summary>
        /// Chemical compartments of a classic brain: one per classic lobe, then spare slots from
        /// COMPART_SPAWN for lobes grown during life.
        /// </summary>
        public const int N_COMPART = 16;
        public const int COMPART_SPAWN = 13;
        /// <summary>A classic lobe's compartment (its lobe index), or -1.</summary>
        public static int CompartOf(string id) { return LobeIndex(id); }

        /// <summary>The emission-rule opcodes by code (SvRule).</summary>
        public static readonly string[] SVRULE_OPS =
        {
            "NOP", "LOAD_D0", "LOAD_D1", "LOAD_STATE", "ADD", "SUB", "MUL", "MIN", "MAX", "NEG",
            "GAIN", "THRESH", "CLAMP", "AND_GATE", "STORE", "DIV", "ABS", "SIGN", "AVG", "LEAK",
            "TEND_TO", "PERSIST", "SAT", "INV", "RATCHET_UP", "RATCHET_DOWN",
        };

        /// <summary>The four neuromodulator dials, in ModAcc order.</summary>
        public static readonly string[] NEUROMOD_DIALS = { "plasticity", "salience", "restlessness", "confidence" };

        /// <summary>What a development effector does when its factor passes threshold.</summary>
        public static readonly string[] EFFECTOR_ACTIONS = { "grow", "sprout", "spawn", "prune", "withdraw" };

        /// <summary>Neural inputs that live outside the chemical array (negative lobe sources).</summary>
        public const int INPUT_PARTNER = -1;
        public const int INPUT_BABY = -2;
        public const int INPUT_WATER = -3;
        public const int INPUT_GUT = -4;
        public const int INPUT_RIVAL = -5;

        /// <summary>
        /// The per-genome jitter of the critical learning window: 0.8..1.2 from the seed, so
        /// siblings close their windows at slightly different times.
        /// </summary>
        public static double CritJitterFromSeed(string seed)
        {
            uint h = Rng.Fmix32(Rng.Fnv1a((seed ?? "") + ":crit"));
            return 0.8 + 0.4 * (h / 4294967296.0);
        }

        // ---- actions ----
        /// <summary>
        /// The actions by id (B22Ids.N_ACT_MAX of them): 0..7 every body, 8 with a body, 9 with a
        /// mind, 10 with a form; then the body's care acts (11..), the world acts (20..) and the
        /// mind's acts (32..). Ids without an act of their own read "act N".
        /// </summary>
        public static readonly string[] ACTIONS = BuildActions();
        static string[] BuildActions()
        {
            string[] live = { "rest", "approach", "retreat", "eat", "play", "call", "court", "tend", "drink", "groom", "display" };
            var a = new string[B22Ids.N_ACT_MAX];
            for (int i = 0; i < a.Length; i++) a[i] = "act " + i;
            Array.Copy(live, a, live.Length);
            Array.Copy(BodyCare.ACT_NAMES, 0, a, BodyCare.ACT_LICK, BodyCare.ACT_NAMES.Length);
            Array.Copy(WorldTrack.ACT_NAMES, 0, a, WorldTrack.ACT_HIDE, WorldTrack.ACT_NAMES.Length);
            Array.Copy(MindTrack.ACT_NAMES, 0, a, B22Ids.ACT_MIND_FIRST, Math.Min(MindTrack.ACT_NAMES.Length, a.Length - B22Ids.ACT_MIND_FIRST));
            return a;
        }
        /// <summary>Whether an id is an act some body can take.</summary>
        static bool Live(int a) { return a >= 0 && a < ACTIONS.Length && !ACTIONS[a].StartsWith("act ", StringComparison.Ordinal); }
        /// <summary>Another act a form body can take, uniformly among the live ones.</summary>
        public static int OtherLiveAct(GeneRng rng, int cur)
        {
            int n = 0;
            for (int i = 0; i < ACTIONS.Length; i++) if (Live(i) && i != cur) n++;
            int pick = rng.Below(n);
            for (int i = 0; i < ACTIONS.Length; i++)
                if (Live(i) && i != cur && pick-- == 0) return i;
            return cur;
        }

        /// <summary>The words a buddy is born knowing, one per verb cell.</summary>
        public static readonly string[] VOCAB =
        {
            "rest", "come", "back", "eat", "play", "call", "love", "tend",
            "drink", "groom", "show", "food", "toy", "good", "no", "home",
        };

        /// <summary>Stimulus names by id (ids past the table print as numbers).</summary>
        public static readonly string[] STIMULI =
        {
            "nourish", "amuse", "damage", "pain", "heal", "sickness", "rest", "exertion", "call",
            "petted", "praised", "home", "startle", "greet", "visit", "comforted", "painted",
            "built", "nested", "placed", "progressed", "finished", "linked", "fed young", "birth",
            "asked", "cared for", "ate sugar", "ate starch", "ate fat", "ate protein", "drank",
            "retched",
        };

        /// <summary>Enzyme groups by number (reaction rate groups; 0 is ungrouped).</summary>
        public static readonly string[] ENZYMES =
        {
            "", "respiration", "glycogen store", "glycogen release", "antibody make", "antigen clear",
            "sugar digest", "starch digest", "fat digest", "protein digest", "fat store", "fat burn",
            "muscle build", "muscle break", "deamination", "urea cycle", "urea flush", "toxin clear",
            "toxin flush", "protein wear",
        };

        // ---- chemistry ----
        public const int AGEING = 0, GLUCOSE = 1, ATP = 2, REWARD = 3, PUNISH = 4, OXYGEN = 5, CO2 = 6, TOXIN = 7;
        public const int CORTISOL = 10, NOVELTY = 14, DEVELOP = 15, MASTERY = 23, GLYCOGEN = 24;
        public const int WATER = 41, GUT_SUGAR = 42, GUT_STARCH = 43, GUT_FAT = 44, GUT_PROTEIN = 45;
        public const int STORED_FAT = 46, AMINO = 47, STORED_MUSCLE = 48, AMMONIA = 49;
        /// <summary>Adipose, the body's long fat store (BodyRowsData).</summary>
        public const int STORED_BODYFAT = 207;
        /// <summary>A level decayed below this is emptied to 0.</summary>
        public const double EMPTY_BELOW = 0.01;

        /// <summary>Antigen i and antibody i of the eight immune pairs.</summary>
        public static int AgId(int i) { return 80 + i; }
        public static int AbId(int i) { return 88 + i; }

        /// <summary>
        /// Transcription factor n's chemical. The 464 factors take every chemical except the
        /// core and drive slots (0..31) and the immune pairs (80..95): factors 0..15 sit at
        /// 64..79, 16..47 at 32..63 and 48..463 at 96..511.
        /// </summary>
        public static int TfId(int tf)
        {
            if (tf < 16) return 64 + tf;
            if (tf < 48) return 16 + tf;
            return 48 + tf;
        }

        /// <summary>The chemical table's lookups.</summary>
        public sealed class ChemTable
        {
            /// <summary>The transcription factor held by a chemical, or -1 when it holds none.</summary>
            public int TfOf(int chem)
            {
                if (chem >= 64 && chem < 80) return chem - 64;
                if (chem >= 32 && chem < 64) return chem - 16;
                if (chem >= 96 && chem < 512) return chem - 48;
                return -1;
            }
        }
        public static readonly ChemTable CHEM = new ChemTable();

        // ---- organs ----
        public const int ORGAN_N = 64;
        public const double LF_MAX = 255;
        public const int ORG_GUT = 3;
        public const int ORG_HEART = 5;

        // ---- the things of the world ----
        /// <summary>One kind of world object: what it is and what touching it does.</summary>
        public sealed class KindInfo
        {
            public string Name;
            public bool Ingestible;
            public bool Playable;
            /// <summary>Persistent things are never used up; use only winds them down.</summary>
            public bool Persist;
            public double Mass;
            /// <summary>{stimulus, amount} pairs fired on eating or playing.</summary>
            public int[][] Stims;
        }

        static KindInfo K(string name, bool eat, bool play, bool persist, double mass, params int[] stims)
        {
            var s = new int[stims.Length / 2][];
            for (int i = 0; i < s.Length; i++) s[i] = new[] { stims[2 * i], stims[2 * i + 1] };
            return new KindInfo { Name = name, Ingestible = eat, Playable = play, Persist = persist, Mass = mass, Stims = s };
        }

        /// <summary>
        /// The world's kinds (WorldStep.KIND_COUNT). Stimuli: 0 nourish, 1 amuse, 2 damage, 4 heal,
        /// 5 sickness, 27..30 sugar, starch, fat and protein into a body's gut.
        /// </summary>
        public static readonly KindInfo[] KIND_INFO =
        {
            K("food", true, false, false, 2, 0, 80, 27, 40, 28, 60, 29, 30, 30, 40),
            K("ball", false, true, false, 3, 1, 60),
            K("seed", true, false, false, 0.5, 0, 20, 28, 30, 29, 10),
            K("toy", false, true, false, 2, 1, 50),
            K("thorn", true, false, false, 0.5, 2, 20),
            K("herb", true, false, false, 0.5, 4, 40, 0, 10, 28, 10),
            K("rotten food", true, false, false, 2, 0, 60, 5, 40, 27, 20, 28, 40, 30, 20),
            K("dispenser", false, true, true, 16, 1, 30),
            K("rattle", false, true, false, 1, 1, 40),
            K("bauble", false, true, false, 1, 1, 40),
            K("berry", true, false, false, 0.5, 0, 50, 27, 60, 28, 10),
            K("plush", false, true, true, 2, 1, 30),
            K("easel", false, true, true, 12, 1, 20),
            K("stick", false, false, false, 1, 1, 8),
            K("leaf", false, false, false, 0.5, 1, 8),
            K("pebble", false, false, false, 1, 1, 8),
            K("cairn", false, true, true, 20, 1, 10),
            K("shell", false, true, false, 0.5, 1, 20),
            K("feather", false, true, false, 0.5, 1, 20),
            K("shard", false, true, false, 0.5, 1, 20),
        };

        /// <summary>The kinds a 1-D world starts with, one object each.</summary>
        public static readonly int[] LAYOUT = { 0, 0, 1, 2, 3, 4, 5, 6, 11, 12, 13, 14, 15, 16, 17 };

        /// <summary>How much of a stimulus a kind gives when used, 0 for none.</summary>
        public static int KindStim(int kind, int stim)
        {
            if (kind < 0 || kind >= KIND_INFO.Length) return 0;
            int[][] s = KIND_INFO[kind].Stims;
            int n = 0;
            for (int i = 0; i < s.Length; i++) if (s[i][0] == stim) n += s[i][1];
            return n;
        }
    }
}

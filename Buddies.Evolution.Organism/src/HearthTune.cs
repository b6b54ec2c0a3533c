namespace Buddies.Evolution.Organism
{
    // The hearth world's tunables, caps and soft kinds - one frozen source of truth so
    // every piece agrees with the simulation.
    public static class HearthTune
    {
        public const int  HEARTH_TICKS = 9;                      // ticks per session
        /// <summary>
        /// Pairs with HEARTH_TICKS: the beat falls where the round taken modulo 9 equals 4, so the
        /// two must change together.
        /// </summary>
        public const int  HEARTH_PHASE = 4;                      // round % 9 == 4 is the hearth beat
        public const int  MAX_HOMES    = 16;                     // vale-wide dwelling cap
        public const int  MAX_DECOR    = 24;                     // items per home
        public const int  MAX_HUTS     = 4;                      // vale-wide practice-hut cap
        public const int  HUT_MAX      = 6;                      // pieces per hut before a bare spot
        public const int  MAX_BLOSSOMS = 6;                      // per home
        public const int  MAX_BUILDERS = 4;                      // passes recorded per home
        public const int  MEM_BOUND    = 4096;                   // frozen layout bound
        public const int  SEED_OFFSET  = 32;
        public const uint SALT         = 0x2545F491;
        /// <summary>
        /// Negative so it cannot clash with a buddy or item id used as a reward source.
        /// </summary>
        public const int  HEARTH_SRC   = -3000;                  // reward source for a tidied home
        public const int  LABEL_ROUNDS = 24;                     // screen-label lifetime

        // Home pixels.
        public const double RW_MIN = 3.1;
        public const double RW_MAX = 3.7;
        public const double WALL_T = 0.3;
        public const double WALL_PAD_K = 0.8;
        public const double DOOR_GAP_U = 2.7;
        public const double DOOR_OUT_U = 1.3;
        public const double DOOR_IN_U = 1.5;
        public const double HOME_CLEAR_U = 1.2;
        public const double HOME_GAP_U = 2.0;
        public const double SITE_STEP_U = 1.5;
        public const int    SITE_RINGS = 24;

        // Founding, forming.
        public const double FOUND_HUNGRY = 150.0;
        public const int    FOUND_ODDS = 6;
        public const double FORM_BASE = 1.0;
        public const double FORM_KV = 2.0;
        public const double FORM_SEEN = 2.0;
        public const double FORM_NEAR = 1.0;
        public const double FORM_NEAR_U = 12.0;

        // Work.
        public const double BUILD_HUNGRY_HOME = 150.0;   // a hungrier buddy helps out instead
        public const double FETCH_U = 40.0;              // materials gather near home, or not at all
        public const double HELP_U = 20.0;
        public const double PART_REACH_U = 1.6;
        public const double PART_STAND_U = 0.4;
        public const int    HELP_ODDS = 3;
        public const int    SETIN_ROUNDS = 8;
        public const int    FUMBLE_ROUNDS = 6;
        public const int    FUMBLE_MAX = 300;
        public const int    NEAT_MIN = 40;
        public const int    SKILL_SET = 6;
        public const int    SKILL_SEE = 1;
        public const int    SKILL_PRACTICE = 3;
        public const int    ARMFUL = 4;                  // materials one fetch carries

        // Bed.
        public const double SLEEPY_WAKE   = 70.0;
        public const double BED_SEEK_U    = 30.0;
        public const double BED_HUNGRY    = 170.0;   // hungrier than this and sleep comes first
        public const double TOO_TIRED     = 200.0;   // at this tiredness a beginner takes any bed
        public const double BED_U         = 0.9;
        public const double BED_IN_U      = 0.3;
        public const double BED_REST      = 6.0;     // extra tiredness relief from a real bed
        public const int    MAKE_BED_ROUNDS = 10;
        public const int    STRETCH_ROUNDS  = 12;      // old-style stretch when there's no real bed

        // Decorate.
        public const int    REPLACE_MARGIN = 4;
        public const int    ARRANGE_GAIN = 3;        // floor improvement before putting it down again
        public const int    ARRANGE_ROUNDS = 10;
        public const int    ADMIRE_ROUNDS = 24;
        public const int    ADMIRE_COOL = 600;
        public const int    VISIT_LESSON_COOL = 120;
        public const double ARRANGE_BORED = 60.0;
        public const double ADMIRE_BORED = 50.0;
        public const double ADMIRE_AMUSE = 30.0;
        public const double VISIT_VS = 0.3;
        public const double CURATOR_GIFT_VS = 0.5;
        public const int    GIFT_TREASURE_ODDS = 4;
        public const double HOME_SHARE = 0.3;        // item amusement seen at home

        // Practice huts and hut homes.
        public const int    HUT_SAW = 3600;          // an empty hut downs after this
        public const int    HUT_CRUMBLE = 120;
        public const int    PRACTICE_ROUNDS = 8;
        public const double HUT_U           = 6.0;   // seeking a hut, not a home
        public const int    BLOSSOM_FADE = 2400;
        public const int    TEND_ROUNDS = 10;

        // Commons.
        public const double COMMONS_CLEAR_U = 4.0;
        public const double FIRE_U = 6.0;
        /// <summary>
        /// Warmth blends 35% from items with 65% from the flat commons light.
        /// </summary>
        public const double FIRE_SHARE = 0.35;       // item warmth vs flat commons light
        /// <summary>
        /// Either of these two thresholds is enough to send a buddy to the fire.
        /// </summary>
        public const double FIRE_HUNGRY = 140.0;     // by the fire needs this hungry
        public const double FIRE_BORED = 60.0;       // ...or this bored
        public const double SEAT_U = 3.2;
        public const int    COMMONS_RESCAN = 40;
        public const int    WARM_ROUNDS = 36;
        public const int    GIFT_HOME_ROUNDS = 8;

        public const double ACT_HUNGRY    = 190.0;

        // Cap math. The caps grow with settlers and memorials but never shrink.
        public static int MaxHomes(ValeShared v)
        {
            // Outside a vivarium the cap stays at the flat 16. Inside, every resident and every
            // memorial adds one, so 10 residents and 2 memorials give 28.
            if (v == null || !v.Vivarium) return MAX_HOMES;
            int men = v.Hearth != null ? v.Hearth.Memorials : 0;
            return MAX_HOMES + v.Residents.Count + men;
        }

        public static int MaxHuts(ValeShared v)
        {
            if (v == null || !v.Vivarium) return MAX_HUTS;
            // One hut per four residents, never below the flat 4. For example, 20 residents give 5
            // huts and 12 give 4.
            int p = v.Residents.Count / 4;
            return p > MAX_HUTS ? p : MAX_HUTS;
        }

        // How soft a decor kind is; 0 for a hard one.
        public static int Soft(int kind)
        {
            // Only these four kinds count as soft. Every other kind, including any new kind, reads
            // as hard (0) until it is added here.
            if (kind == 18) return 2;
            if (kind == 14) return 1;
            if (kind == 11) return 3;
            if (kind == 8) return 2;
            return 0;
        }
    }
}

/*
 * Fixed ids and keys for the organism code: inclusive FIRST/LAST bands for slots, organs,
 * chemicals, enzyme, stimulus and act orders, wild populations and feature, making and meaning
 * indices, plus single organ and lobe ids, locus prefixes, and custody keys and holder tokens. In
 * the slot, organ, chemical, stimulus, act and wild groups, each band starts one past the end of
 * the band before it, so widening a band shifts every later band in its group. These are const
 * fields, so their values are copied into callers' compiled code, and a changed value reaches only
 * callers that are rebuilt.
 */
namespace Buddies.Evolution.Organism
{
    public static class B22Ids
    {
        // ---- [slot-ranges]
        public const int SLOT_BODY_FIRST = 1000;       public const int SLOT_BODY_LAST = 2999;
        public const int SLOT_WORLD_FIRST = 3000;      public const int SLOT_WORLD_LAST = 3999;
        public const int SLOT_MIND_FIRST = 4000;       public const int SLOT_MIND_LAST = 5999;
        public const int SLOT_FINISH_FIRST = 6000;     public const int SLOT_FINISH_LAST = 6999;

        // ---- [organ-ladder-freeze]
        public const int ORGAN_STOMACH = 17;       public const int ORGAN_MOUTH = 18;
        public const int ORGAN_PANCREAS = 19;      public const int ORGAN_COLON = 20;
        public const int ORGAN_BLADDER = 21;       public const int ORGAN_BLOOD = 22;
        public const int ORGAN_SPLEEN = 23;        public const int ORGAN_MARROW = 24;
        public const int ORGAN_THYMUS = 25;        public const int ORGAN_THYROID = 26;
        public const int ORGAN_PINEAL = 27;        public const int ORGAN_NERVES = 28;
        public const int ORGAN_EARS = 29;          public const int ORGAN_NOSE = 30;
        public const int ORGAN_TONGUE = 31;        public const int ORGAN_BALANCE = 32;
        public const int ORGAN_JOINTS = 33;        public const int ORGAN_COAT = 34;
        public const int ORGAN_SCENT_GLANDS = 35;  public const int ORGAN_GLOW = 36;
        public const int ORGAN_NURTURE_GLAND = 37; public const int ORGAN_WEAPONS = 38;
        public const int ORGAN_VOICE_BOX = 39;
        /// <summary>
        /// This equals ORGAN_VOICE_BOX. A new designed organ past 39 would need this raised, and
        /// the raised value would then overlap ORGAN_EVOLVABLE_FIRST.
        /// </summary>
        public const int ORGAN_DESIGNED_LAST = 39;
        /// <summary>
        /// There are 24 evolvable organ ids, 40 through 63.
        /// </summary>
        public const int ORGAN_EVOLVABLE_FIRST = 40;  public const int ORGAN_EVOLVABLE_LAST = 63;

        // chem: bases
        public const int CHEM_SENSES = 96;   public const int CHEM_BLOOD = 112;
        public const int CHEM_FOOD = 128;    public const int CHEM_WATER = 144;
        public const int CHEM_HORMONES = 160;
        public const int CHEM_DEFENCE = 176;
        public const int CHEM_FRAME = 192;   public const int CHEM_SKIN = 208;
        public const int CHEM_YOUNG = 224;   public const int CHEM_REPAIR = 240;
        public const int CHEM_BODY_LAST = 255;
        /// <summary>
        /// The hurt band 256–287 (32 ids), world 288–335 (48), mind 336–383 (48), finish 384–399
        /// (16) and evolvable 400–511 (112) follow each other without gaps.
        /// </summary>
        public const int CHEM_HURT = 256;    public const int CHEM_HURT_LAST = 287;
        public const int CHEM_WORLD = 288;   public const int CHEM_WORLD_LAST = 335;
        public const int CHEM_MIND = 336;    public const int CHEM_MIND_LAST = 383;
        public const int CHEM_FINISH = 384;  public const int CHEM_FINISH_LAST = 399;
        public const int CHEM_EVOLVABLE_FIRST = 400;  public const int CHEM_EVOLVABLE_LAST = 511;

        // ---- [locus-namespaces]
        public const string LOCUS_BODY = "b:";
        public const string LOCUS_HURT = "h:";
        public const string LOCUS_WORLD = "w:";
        public const string LOCUS_MIND = "m:";

        // ---- [serial-orders]
        public const int ENZ_BODY_FIRST = 20;      public const int ENZ_BODY_LAST = 31;
        /// <summary>
        /// The stimulus bands run back to back: 35–44, 45–54 and 55–63.
        /// </summary>
        public const int STIM_BODY_FIRST = 35;     public const int STIM_BODY_LAST = 44;
        public const int STIM_WORLD_FIRST = 45;    public const int STIM_WORLD_LAST = 54;
        public const int STIM_MIND_FIRST = 55;     public const int STIM_MIND_LAST = 63;
        /// <summary>
        /// The act bands run back to back: 11–19, 20–31 and 32–63. The top id, 63, is one below
        /// N_ACT_MAX, so every act id falls inside a 64-entry range.
        /// </summary>
        public const int ACT_BODY_FIRST = 11;      public const int ACT_BODY_LAST = 19;
        public const int ACT_WORLD_FIRST = 20;     public const int ACT_WORLD_LAST = 31;
        public const int ACT_MIND_FIRST = 32;      public const int ACT_MIND_LAST = 63;

        public const int N_ACT_MAX = 64;
        /// <summary>
        /// The named lobes take ids 17 to 23, and LOBE_MIND_LAST stands at 39.
        /// </summary>
        public const int LOBE_SENSE = 17;    public const int LOBE_WORKSPACE = 18;
        public const int LOBE_MONITOR = 19;  public const int LOBE_CONTROL = 20;
        public const int LOBE_SCHEMA = 21;   public const int LOBE_BELIEF = 22;
        public const int LOBE_NOCI = 23;     public const int LOBE_MIND_LAST = 39;

        // features/making/meaning
        public const int FEATURE_FIRST = 0;   public const int FEATURE_LAST = 63;
        public const int MAKING_FIRST = 0;    public const int MAKING_LAST = 255;
        public const int MEANING_FIRST = 0;   public const int MEANING_LAST = 1023;

        // wild populations
        public const int WILD_PLANT_FIRST = 0;     public const int WILD_PLANT_LAST = 15;
        public const int WILD_CRITTER_FIRST = 16;  public const int WILD_CRITTER_LAST = 39;
        public const int WILD_PREDATOR_FIRST = 40; public const int WILD_PREDATOR_LAST = 47;
        public const int WILD_DECOMPOSER_FIRST = 48; public const int WILD_DECOMPOSER_LAST = 55;
        public const int WILD_GERM_FIRST = 56; public const int WILD_GERM_LAST = 63;

        // custody descriptor keys and holder tokens
        public const int HOLDER_PHONE = 0;
        public const int HOLDER_HOME = 1;
        public const string CUSTODY_SEED = "seed";
        public const string CUSTODY_HOLDER = "holder";
        public const string SHELF_HOME = "AT HOME";
        public const string SHELF_HOME_ONLY = "HOME ONLY";
        public const string CUSTODY_MOVES = "moves";
        public const string CUSTODY_MOVE_ID = "moveId";
        public const string CUSTODY_PAIR = "pairId";
        public const string CUSTODY_HOME_ONLY = "homeOnly";
        public const string CUSTODY_WEIGHT = "weight";
    }
}

/*
 * LinkTune mixes int, double and one ulong constant. LinkView and BoutView are value snapshots of
 * a link and a bout, with floats for LinkT, CompileT and BootT. ContestEventKind numbers contest
 * events from 0 to 3.
 */
namespace Buddies.Evolution.Organism
{
    public static class LinkTune
    {
        public const int BODY_LIE = 600;
        public const int BODY_SOIL = 60;
        public const int BODY_SOIL_RING = 20;
        public const double BOND_LINK = 120d;
        public const double INVITE_U = 8d;
        public const double PARTNER_U = 40d;
        public const double TOUCH_U = 2.6;
        public const double FACE_U = 4.2;
        /// <summary>
        /// ASK_COOL 240 is half of NO_COOL 480, and INTENT_ROUNDS 360 lies between them.
        /// </summary>
        public const int ASK_COOL = 240;
        public const int NO_COOL = 480;
        public const int INTENT_ROUNDS = 360;
        public const int LINK_COOL = 1200;
        public const int GIFT_ROUNDS = 1440;
        public const int DISPLAY_ROUNDS = 30;
        public const int JOIN_ROUNDS = 48;
        public const int WANT_MIN = 40;
        public const int GLYCOGEN_MIN = 30;
        public const int LYMPH_MIN = 20;
        public const int INFECTION_MAX = 120;
        public const double INJURY_MAX = 120d;
        public const double YES_AMUSE = 30d;
        public const double LINK_GREET = 100d;
        public const double BOND_YES = 12d;
        public const double BOND_LINKED = 30d;
        public const int COMPILE_DIV = 14;
        public const int COMPILE_PER_GENE = 2;
        /// <summary>
        /// FAIL_AT 250 is half of FAIL_KEEP 500, which in turn equals REC_PER_COMPILE.
        /// </summary>
        public const int FAIL_AT = 250;
        public const int FAIL_KEEP = 500;
        public const int ORGAN_COMPILE = 2;
        public const int REC_PER_COMPILE = 500;
        public const int REC_AGE = 1000;
        public const double REC_START = 255d;
        public const double REC_DONE = 0.5;
        /// <summary>
        /// BOND_PARENT matches BOND_LINK at 120, and BOND_SIRE is lower at 80.
        /// </summary>
        public const double BOND_PARENT = 120d;
        public const double BOND_SIRE = 80d;
        public const int BOOT_TICKS = 18;
        public const int IMPRINT_EVERY = 12;
        public const int RAISE_EVERY = 30;
        public const double IMPRINT_U = 6d;
        public const double IMPRINT_BOND = 3d;
        public const double RAISE_U = 3d;
        public const int RAISE_FULL = 9000;
        public const int RAISED_MAX_K = 400;
        public const double YOUNG_U = 40d;
        public const double YOUNG_HUNGRY = 90d;
        public const double TEND_HUDDLE_U = 2.4;
        public const double FEED_U = 3d;
        public const int TEND_EVERY = 24;
        /// <summary>
        /// This is the only ulong here, so it joins ulong arithmetic without a cast.
        /// </summary>
        public const ulong NONCE_K = 16UL;
    }

    public struct LinkView
    {
        public int Partner;
        public int Phase;
        public bool Asker;
        public float LinkT;
        public bool Compiling;
        public float CompileT;
        /// <summary>
        /// ChildSeed is the only reference field in LinkView, and it is null in a default value.
        /// </summary>
        public string ChildSeed;
        public float BootT;
    }

    public struct BoutView
    {
        public int Partner;
        public int Mine;
        public int Phase;
        public bool Leads;
        public bool ShowMine;
        public long BoutRound;
        public long PhaseRound;
        public long ShowRound;
        public int ShowSlot;
        public int React;
        public int Shows;
        public double Cx;
        public double Cy;
    }

    /// <summary>
    /// These are consecutive codes, not bits: END is 3, which read as bits would mean PHASE and
    /// TURN together.
    /// </summary>
    public static class ContestEventKind
    {
        public const int START = 0;
        public const int PHASE = 1;
        public const int TURN = 2;
        public const int END = 3;
    }
}

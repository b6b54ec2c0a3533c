/*
 * Builds a fixed catalog of commendations once, in the static constructor, and answers lookups
 * against it. Each row carries a Have function that reports progress, a Need goal and a Check
 * predicate that decides whether the row passes. The helpers C, F, Yes, R and W build these in
 * different shapes: counts against a threshold, named flags, yes/no facts, counts taken from the
 * cosmetic catalog, and rows that never pass. Of and OfFlag scan All and return the first match or
 * null. Ready runs a row's Check against a CircuitFacts and turns any exception into false.
 * WaitingLine groups the separate WaitingRows list by what each row waits for and returns one
 * display string.
 */
using System;
using System.Collections.Generic;
using Buddies.Data.Market;
namespace Buddies.Data.Circuit
{
    /// <summary>The COMMENDATION catalog: trophies that pay bits once the player's facts reach their goal.
    /// Some unlock a badge, title or finish when claimed. Novelty ones are secret.</summary>
    public static class Commendations
    {
        /// <summary>
        /// Assigned once by the static constructor from Build. Readonly fixes only the reference,
        /// so the list itself can still be changed. Its order is the order of the Add calls in
        /// Build.
        /// </summary>
        public static readonly List<Commendation> All;

        /// <summary>
        /// Builds a threshold row whose Check passes when have(f) &gt;= need. For example, veteran
        /// reads Wins with need 25, so 24 wins fails and 25 passes. Have is stored as well, so
        /// progress can be shown against Need. A null unlock means claiming grants nothing beyond
        /// bits, and novelty defaults to false.
        /// </summary>
        private static Commendation C(string id, string name, string desc, int bits, Func<CircuitFacts, int> have, int need, string unlock = null, bool novelty = false)
        {
            return new Commendation
            {
                Id = id,
                Name = name,
                Desc = desc,
                Bits = bits,
                Have = have,
                Need = need,
                Check = (f) => have(f) >= need,
                Unlock = unlock,
                Novelty = novelty
            };
        }

        /// <summary>
        /// Builds a flag row, which is always a novelty, with Need 0. Check tests the flag directly
        /// rather than comparing Have with Need, because Have &gt;= 0 would hold whether or not the
        /// flag is set. Have still gives 1 or 0 for progress display. Flag is stored so that OfFlag
        /// can map a flag name back to this row.
        /// </summary>
        private static Commendation F(string id, string name, string desc, int bits, string flag)
        {
            return new Commendation
            {
                Id = id,
                Name = name,
                Desc = desc,
                Bits = bits,
                Novelty = true,
                Flag = flag,
                Need = 0,
                Have = (f) => f.Flags.Contains(flag) ? 1 : 0,
                Check = (f) => f.Flags.Contains(flag)
            };
        }

        private static List<Commendation> Build()
        {
            // Each row is added in turn, and that order is kept in All. Ids need to be distinct,
            // because Of returns the first row whose Id matches, so a later duplicate would never
            // be found.
            List<Commendation> l = new List<Commendation>();
            // battle record
            l.Add(C("first_blood", "FIRST BLOOD", "win your first battle", 40, (f) => f.Wins, 1));
            // Rows on the same stat stack. At 100 wins, first_blood, veteran and warlord all pass,
            // and each one pays on its own.
            l.Add(C("veteran", "VETERAN", "win 25 battles", 150, (f) => f.Wins, 25));
            // Unlock values pair a kind with an id, as in title:, badge: and finish: here.
            l.Add(C("warlord", "WARLORD", "win 100 battles", 400, (f) => f.Wins, 100, "title:warlordx"));
            // collection
            l.Add(C("collector", "COLLECTOR", "archive 10 entities", 80, (f) => f.Archive, 10));
            l.Add(C("archivist", "DEEP ARCHIVIST", "archive 25 entities", 200, (f) => f.Archive, 25));
            l.Add(C("fullstack", "FULL STACK", "archive 40 entities", 350, (f) => f.Archive, 40));
            l.Add(C("mythtouch", "MYTH-TOUCHED", "own a Mythic or better", 120, (f) => f.AtLeast(5), 1));
            // RarityCount is indexed directly at 7. If the array were shorter, Check would throw,
            // and Ready would report false instead of letting the exception escape.
            l.Add(C("singular", "SINGULAR", "own a Singularity-class entity", 300, (f) => f.RarityCount[7], 1, "title:singularis"));
            // survival
            l.Add(C("chain3", "CHAIN III", "reach SURVIVAL streak 3", 120, (f) => f.SurvivalBest, 3));
            l.Add(C("chain6", "CHAIN VI", "reach SURVIVAL streak 6", 300, (f) => f.SurvivalBest, 6, "finish:eclipse"));
            // daily loop
            l.Add(C("keeper", "SIGNAL WARDEN", "7-day daily signal streak", 180, (f) => f.SignalStreak, 7));
            // bits + forms
            l.Add(C("magnate", "BIT MAGNATE", "hold 2000 bits at once", 200, (f) => f.Bits, 2000));
            l.Add(C("formmaster", "FORM MASTER", "own 5 different form factors", 220, (f) => f.Forms.Count, 5));
            // novelty, secret, flagged
            l.Add(F("onehit_wonder", "ONE-HIT WONDER", "win a round in a single hit", 60, "oneHitWonder"));
            l.Add(F("onehit_worry", "ONE-HIT WORRY", "lose a round in a single hit", 15, "oneHitWorry"));
            l.Add(F("flawless", "NOT A SCRATCH", "win without taking any damage", 70, "flawless"));
            l.Add(F("swept", "SWEPT ASIDE", "lose without landing a single hit", 15, "sweptAside"));
            l.Add(F("comeback", "AGAINST ALL ODDS", "win from 10% HP or less", 80, "comeback"));
            l.Add(F("laststand", "LAST STAND", "win a round on exactly 1 HP", 90, "lastStand"));
            l.Add(F("underdog", "GIANT-SLAYER", "beat a lead of higher rarity than yours", 75, "underdog"));
            l.Add(F("swift", "SWIFT JUSTICE", "win in 2 moves or fewer", 55, "swift"));
            l.Add(F("allin_loss", "HOUSE ALWAYS WINS", "lose an all-in wager", 15, "allInLoss"));
            l.Add(F("sawdraw", "PERFECT BALANCE", "fight to a draw", 40, "sawDraw"));
            // Built with C, but the trailing true marks it as a novelty. It reads the numeric
            // tally "bigPot" through Num and passes once that tally reaches 100.
            l.Add(C("bigpot", "HIGH ROLLER", "win a wager of 100 or more", 90, (f) => f.Num("bigPot"), 100, null, true));
            l.Add(F("nightowl", "NIGHT OWL", "recover a buddy between midnight and 4am", 45, "nightOwl"));
            l.Add(F("earlybird", "EARLY BIRD", "recover a buddy between 4am and 7am", 45, "earlyBird"));
            // Written inline around the bool fact TwinNames. It has the same shape that Yes
            // produces: Need 0, Have 1 or 0, and Check reading the fact directly.
            l.Add(new Commendation
            {
                Id = "twins",
                Name = "SEEING DOUBLE",
                Desc = "own two entities of the same name",
                Bits = 60,
                Novelty = true,
                Need = 0,
                Have = (f) => f.TwinNames ? 1 : 0,
                Check = (f) => f.TwinNames
            });
            // rainbow, allforms and gxforms8 all pass at Forms.Count >= 8. Their ids differ, so a
            // player with all eight forms qualifies for all three.
            l.Add(C("rainbow", "FULL SPECTRUM", "own every form factor (all 8)", 260, (f) => f.Forms.Count, 8, null, true));
            l.Add(C("benchwarmer", "DEEP BENCH", "field a full 8-card WAR deck", 70, (f) => f.Num("biggestDeck"), 8, null, true));
            // milestone tiers
            l.Add(C("centurion", "CENTURION-X", "win 250 battles", 700, (f) => f.Wins, 250, "title:centurion"));
            l.Add(C("half_k", "FIVE HUNDRED", "win 500 battles", 1400, (f) => f.Wins, 500));
            l.Add(C("hoard60", "GRAND ARCHIVE", "archive 60 entities", 420, (f) => f.Archive, 60));
            l.Add(C("hoard100", "SEED LORD", "archive 100 entities", 800, (f) => f.Archive, 100, "title:seedlord"));
            l.Add(C("chain10", "CHAIN X", "reach SURVIVAL streak 10", 650, (f) => f.SurvivalBest, 10));
            l.Add(C("keeper14", "FORTNIGHT WARDEN", "14-day daily signal streak", 380, (f) => f.SignalStreak, 14));
            l.Add(C("keeper30", "MOON WARDEN", "30-day daily signal streak", 950, (f) => f.SignalStreak, 30));
            l.Add(C("tycoon", "BIT TYCOON", "hold 5000 bits at once", 420, (f) => f.Bits, 5000));
            l.Add(C("vaultlord", "VAULT SOVEREIGN", "hold 10000 bits at once", 950, (f) => f.Bits, 10000));
            l.Add(C("allforms", "OCTO-TAXONOMIST", "own all 8 form factors", 520, (f) => f.Forms.Count, 8, "title:octarch"));
            // further steps per stat
            l.Add(C("gxwin150", "CAMPAIGN I", "win 150 arena battles", 300, (f) => f.Wins, 150));
            l.Add(C("gxwin300", "CAMPAIGN II", "win 300 arena battles", 480, (f) => f.Wins, 300));
            l.Add(C("gxwin600", "CAMPAIGN III", "win 600 arena battles", 750, (f) => f.Wins, 600));
            l.Add(C("gxwin1200", "CAMPAIGN IV", "win 1200 arena battles", 1200, (f) => f.Wins, 1200, "title:gxhcent"));
            l.Add(C("gxwin2500", "CAMPAIGN V", "win 2500 arena battles", 2000, (f) => f.Wins, 2500));
            l.Add(C("gxstr30", "SIGNAL WARDEN 30", "reach a 30-day daily signal streak", 420, (f) => f.SignalStreak, 30));
            l.Add(C("gxstr60", "SIGNAL WARDEN 60", "reach a 60-day daily signal streak", 700, (f) => f.SignalStreak, 60));
            l.Add(C("gxstr120", "SIGNAL WARDEN 120", "reach a 120-day daily signal streak", 1100, (f) => f.SignalStreak, 120));
            l.Add(C("gxstr240", "SIGNAL WARDEN 240", "reach a 240-day daily signal streak", 1700, (f) => f.SignalStreak, 240));
            l.Add(C("gxstr365", "SIGNAL WARDEN 365", "reach a 365-day daily signal streak", 2600, (f) => f.SignalStreak, 365, "title:gxhyear"));
            // Same Archive thresholds as hoard60 and hoard100 under different ids, so reaching 100
            // archived passes hoard60, hoard100, gxcol60, gxcol85 and gxcol100.
            l.Add(C("gxcol60", "ARCHIVE 60", "hold 60 entities at once", 600, (f) => f.Archive, 60));
            l.Add(C("gxcol85", "ARCHIVE 85", "hold 85 entities at once", 1000, (f) => f.Archive, 85));
            l.Add(C("gxcol100", "ARCHIVE 100", "hold 100 entities at once", 1600, (f) => f.Archive, 100));
            l.Add(C("gxrleg", "LEGEND HOLDER", "hold a Legendary-or-better entity", 900, (f) => f.AtLeast(4), 1));
            l.Add(C("gxrmyth", "MYTH HOLDER", "hold a Mythic-or-better entity", 1400, (f) => f.AtLeast(5), 1));
            l.Add(C("gxrtran", "TRANSCENDENT HOLDER", "hold a Transcendent-or-better entity", 2200, (f) => f.AtLeast(6), 1));
            l.Add(C("gxrsing", "SINGULARITY HOLDER", "hold a Singularity-class entity", 3600, (f) => f.RarityCount[7], 1, "title:gxhsing"));
            l.Add(C("gxrleg3", "WALL OF LEGENDS", "hold three Legendary-or-better entities at once", 2600, (f) => f.AtLeast(4), 3, "badge:gxhwall"));
            l.Add(C("gxrepic5", "EPIC QUINTET", "hold five Epic-or-better entities at once", 1500, (f) => f.AtLeast(3), 5));
            l.Add(C("gxforms8", "OCTAD", "hold all 8 form factors at once", 1200, (f) => f.Forms.Count, 8));
            l.Add(C("gxmat500", "VETERAN 500", "fight 500 total arena battles", 700, (f) => f.Battles, 500));
            l.Add(C("gxmat2000", "VETERAN 2000", "fight 2000 total arena battles", 1500, (f) => f.Battles, 2000));
            l.Add(C("gxmat5000", "VETERAN 5000", "fight 5000 total arena battles", 3000, (f) => f.Battles, 5000));
            l.Add(C("gxbit25000", "TREASURY 25", "hold 25000 bits at once", 800, (f) => f.Bits, 25000));
            l.Add(C("gxbit100000", "TREASURY 100", "hold 100000 bits at once", 2400, (f) => f.Bits, 100000));
            // Reads Claimed, so it depends on how many other commendations have already been
            // claimed, and it can only pass after earlier claims are counted.
            l.Add(C("gxmeta75", "DECORATED VETERAN", "claim 75 commendations", 2000, (f) => f.Claimed, 75));
            l.Add(C("decorated", "DECORATED", "own 10 marketplace items", 150, (f) => f.Pieces, 10));
            // Yes rows are novelties that wrap a bool fact of CircuitFacts. They pass exactly when
            // that fact is true.
            l.Add(Yes("minimalist", "MINIMALIST", "complete a collection category with few buddies (ELEMENTS: 5 or fewer, JITTERS: 10 or fewer)", 120, (f) => f.WallMinimalist));
            l.Add(Yes("oneofeach", "ONE OF EACH", "complete a category using entities you each set only once", 100, (f) => f.WallOneOfEach));
            l.Add(Yes("relicbearer", "RELIC-BEARER", "set a RELIC-grade entity in the wall", 110, (f) => f.WallRelic));
            l.Add(C("wallstart", "FIRST BRICK", "reveal your first collection slot", 20, (f) => f.WallFilled, 1, null, true));
            l.Add(C("wallhalf", "HALFWAY HOME", "fill 50% of the whole collection wall", 220, (f) => f.WallPct, 50, null, true));
            l.Add(C("packrat", "PACK RAT", "open a marketplace pack", 35, (f) => f.Packs, 1, null, true));
            // Sums two tallies, so either source counts. For example, 0 Curator gifts plus 1 trade
            // gives 1, which meets the need of 1.
            l.Add(C("trader", "RE-HOMER", "give a buddy a new home -- the Curator (EXTRACT) or a capsule traded (v26)", 45, (f) => f.Donated + f.Trades, 1, null, true));
            l.Add(C("fashion20", "FULL WARDROBE", "own 20 marketplace items", 360, (f) => f.Pieces, 20));
            l.Add(C("packs5", "CRATE CRACKER", "open 5 supply packs", 190, (f) => f.Packs, 5, null, true));
            // Written inline because passing rests on WallFull alone. WallFilled against the Need
            // of 210 only drives the progress shown. The 210 is also concatenated into the
            // description text.
            l.Add(new Commendation
            {
                Id = "wallfull",
                Name = "THE COMPLETIONIST",
                Desc = "fill every slot of the collection wall (all " + 210 + ")",
                Bits = 1600,
                Novelty = true,
                Need = 210,
                Have = (f) => f.WallFilled,
                Check = (f) => f.WallFull
            });
            l.Add(C("gxward40", "QUARTERMASTER 40", "own 40 marketplace pieces", 360, (f) => f.Pieces, 40));
            l.Add(C("gxward80", "QUARTERMASTER 80", "own 80 marketplace pieces", 560, (f) => f.Pieces, 80));
            l.Add(C("gxward150", "QUARTERMASTER 150", "own 150 marketplace pieces", 900, (f) => f.Pieces, 150));
            l.Add(C("gxward250", "QUARTERMASTER 250", "own 250 marketplace pieces", 1400, (f) => f.Pieces, 250));
            l.Add(C("gxward400", "QUARTERMASTER 400", "own 400 marketplace pieces", 2200, (f) => f.Pieces, 400, "badge:gxhfull"));
            l.Add(C("gxward550", "QUARTERMASTER 550", "own 550 marketplace pieces", 3200, (f) => f.Pieces, 550));
            // per-kind completion goals come from what the catalog holds
            l.Add(R("gxfullframe", "REGISTRY: FRAMES", "frame", "badge:gxhera"));
            l.Add(R("gxfullborder", "REGISTRY: BORDERS", "border"));
            l.Add(R("gxfullfinish", "REGISTRY: FINISHS", "finish"));
            l.Add(R("gxfulltitle", "REGISTRY: TITLES", "title"));
            l.Add(R("gxfullwall", "REGISTRY: WALLS", "wall"));
            l.Add(R("gxfulldoctrine", "REGISTRY: DOCTRINES", "doctrine"));
            l.Add(R("gxfullbackdrop", "REGISTRY: BACKDROPS", "backdrop"));
            l.Add(R("gxfulltheme", "REGISTRY: THEMES", "theme"));
            l.Add(R("gxfullbadge", "REGISTRY: BADGES", "badge"));
            l.Add(R("gxfulltoken", "REGISTRY: TOKENS", "token"));
            l.Add(R("gxfullmusic", "REGISTRY: MUSICS", "music"));
            l.Add(R("gxfulllens", "REGISTRY: LENSS", "lens"));
            l.Add(R("gxfullsigil", "REGISTRY: SIGILS", "sigil"));
            l.Add(R("gxfullchip", "REGISTRY: CHIPS", "chip"));
            l.Add(C("gxpack10", "PACK BREAKER 10", "open 10 supply packs", 300, (f) => f.Packs, 10));
            l.Add(C("gxpack40", "PACK BREAKER 40", "open 40 supply packs", 800, (f) => f.Packs, 40));
            l.Add(C("gxpack120", "PACK BREAKER 120", "open 120 supply packs", 1800, (f) => f.Packs, 120));
            l.Add(C("gxmyst5", "VAULT DIVER 5", "open 5 mystery caches", 260, (f) => f.Caches, 5));
            l.Add(C("gxmyst20", "VAULT DIVER 20", "open 20 mystery caches", 640, (f) => f.Caches, 20));
            l.Add(C("gxmyst75", "VAULT DIVER 75", "open 75 mystery caches", 1600, (f) => f.Caches, 75, "title:gxhvault"));
            l.Add(C("gxdon25", "BENEFACTOR 25", "give 25 entities to the Curator (EXTRACT)", 420, (f) => f.Donated, 25));
            l.Add(C("gxdon75", "BENEFACTOR 75", "give 75 entities to the Curator (EXTRACT)", 900, (f) => f.Donated, 75));
            l.Add(C("gxdon200", "BENEFACTOR 200", "give 200 entities to the Curator (EXTRACT)", 2000, (f) => f.Donated, 200, "badge:gxhcur"));
            l.Add(C("gxtrd15", "BROKER 15", "complete 15 direct trades with other operators (a capsule given or redeemed)", 340, (f) => f.Trades, 15));
            l.Add(C("gxtrd60", "BROKER 60", "complete 60 direct trades with other operators (a capsule given or redeemed)", 880, (f) => f.Trades, 60));
            l.Add(C("gxdec10", "STYLIST 10", "individually decorate 10 entities", 360, (f) => f.Decorated, 10));
            l.Add(C("gxdec30", "STYLIST 30", "individually decorate 30 entities", 880, (f) => f.Decorated, 30));
            l.Add(C("gxlim10", "SCARCITY HUNTER", "own 10 LIMITED pieces", 1200, (f) => f.Limited, 10));
            l.Add(C("gxlim25", "SCARCITY BARON", "own 25 LIMITED pieces", 2600, (f) => f.Limited, 25));
            // vale and induction milestones: bits only, each counted from a named tally
            l.Add(C("firstLesson", "FIRST LESSON", "a resident learned something by watching another resident", 120, f => f.Num("lessons"), 1));
            l.Add(C("theLifted", "THE LIFTED", "a resident was lifted, carried and set down without fear", 80, f => f.Num("liftedCalm"), 1));
            l.Add(C("raisedTogether", "RAISED TOGETHER", "two or more residents raised one structure to stage 2", 200, f => f.Num("raisedTogether"), 1));
            l.Add(C("theBuilders", "THE BUILDERS", "a structure in the vale was finished", 250, f => f.Num("builtStructures"), 1));
            l.Add(C("firstResident", "FIRST RESIDENT", "a buddy woke in your vale for the first time", 60, f => f.Num("residentsEver"), 1));
            l.Add(C("theMenagerie", "THE MENAGERIE", "10 different buddies have lived in your vale", 300, f => f.Num("residentsEver"), 10));
            l.Add(C("firstWord", "FIRST WORD", "a buddy spoke a word back to you", 80, f => f.Num("wordsSpoken"), 1));
            l.Add(C("gentleHandsX", "GENTLE HANDS X", "10 clean builds -- THE COMPILE finished with no link forced", 250, f => f.Num("cleanBuild"), 10));
            l.Add(C("theLongWatch", "THE LONG WATCH", "a buddy reached OLD CODE in your vale", 220, f => f.Num("elders"), 1));
            l.Add(C("rebornEcho", "REBORN", "an echo was reborn from its seed", 90, f => f.Num("reborn"), 1));
            l.Add(C("fullBelly", "FULL BELLY", "10 provisions given by hand", 120, f => f.Num("handFed"), 10));
            l.Add(C("everyVale", "EVERY VALE", "found six different vales", 150, f => f.Num("valesFounded"), 6));
            l.Add(C("sunbeamCradle", "SUNBEAM CRADLE", "complete the SUNBEAM CRADLE phase of a recovery", 45, f => f.Num("sunbeam"), 1));
            l.Add(C("inducted", "INDUCTED", "complete the induction", 100, f => f.Num("inducted"), 1));
            // All is set to this list by the static constructor. WaitingRows are kept apart from
            // it, so neither Of nor OfFlag ever sees them.
            return l;
        }

        private static Commendation Yes(string id, string name, string desc, int bits, Func<CircuitFacts, bool> ok)
        {
            // Check is the caller's predicate itself, and Have turns the same predicate into 1 or
            // 0 for progress. Need stays 0, so progress display compares against zero.
            return new Commendation
            {
                Id = id,
                Name = name,
                Desc = desc,
                Bits = bits,
                Novelty = true,
                Need = 0,
                Have = (f) => ok(f) ? 1 : 0,
                Check = ok
            };
        }

        private static Commendation R(string id, string name, string kind, string unlock = null)
        {
            // The goal is counted once, while the catalog is being built in the static
            // constructor. Cosmetic items added later do not change it.
            int need = RegistryNeed(kind);
            // Every registry row pays a fixed 2000 bits. Its description is built from the kind
            // string.
            return new Commendation
            {
                Id = id,
                Name = name,
                Desc = "own every " + kind + " in the catalog",
                Bits = 2000,
                Unlock = unlock,
                Need = need,
                Have = (f) => f.RegistryHave(kind),
                Check = (f) => need > 0 && f.RegistryHave(kind) >= need
            };
        }

        /// <summary>How many of a kind the CATALOG holds (every non-hidden piece, owned or not).</summary>
        public static int RegistryNeed(string kind)
        {
            // Counts only the non-hidden items of the kind, whether or not the player owns them.
            // For example, four frames with one hidden gives 3.
            int n = 0;
            foreach (CosItem c in Cosmetics.OfKind(kind))
            {
                if (!c.Hidden) n++;
            }
            return n;
        }

        public static Commendation Of(string id)
        {
            // A linear scan of All that returns the first row with this Id. An unknown id, or the
            // id of a waiting row, returns null.
            foreach (Commendation c in All)
            {
                if (c.Id == id) return c;
            }
            return null;
        }

        /// <summary>The commendation earned by a flag, else null.</summary>
        public static Commendation OfFlag(string flag)
        {
            // Returns null at once for a null or empty flag. Rows built by C, Yes, R and W never
            // assign Flag, so without this check a null argument could match one of them.
            if (string.IsNullOrEmpty(flag)) return null;
            foreach (Commendation c in All)
            {
                if (c.Flag == flag) return c;
            }
            return null;
        }

        public static bool Ready(Commendation c, CircuitFacts f)
        {
            // Checks read facts that may be missing or out of range, such as a rarity index or a
            // flag set. Catching every exception makes such a row read as not ready instead of
            // failing the caller.
            try
            {
                return c.Check(f);
            }
            catch
            {
                return false;
            }
        }

        // WAITING: rows that wait on a service that does not exist yet. They show what they wait for and never pay.
        private static Commendation W(string id, string name, string desc, int bits, bool novelty, string waitsFor)
        {
            // Have always returns 0 and Check always returns false, so Ready never reports these
            // rows. They only supply a name and the WaitsFor text used by WaitingLine.
            return new Commendation
            {
                Id = id,
                Name = name,
                Desc = desc,
                Bits = bits,
                Novelty = novelty,
                WaitsFor = waitsFor,
                Need = 0,
                Have = (f) => 0,
                Check = (f) => false
            };
        }

        /// <summary>
        /// Filled by the static constructor after All is built. It holds the W rows only.
        /// </summary>
        public static readonly List<Commendation> WaitingRows;
        /// <summary>
        /// This count is set by hand and printed at the start of WaitingLine. It is not derived
        /// from WaitingRows.Count, so adding or removing a waiting row means changing this value
        /// too.
        /// </summary>
        public const int Waiting = 2;

        /// <summary>"2 more wait: GONE PHYSICAL + FOUNDRY (a 3D-print export)": the waiting rows grouped by what they wait for.</summary>
        public static string WaitingLine
        {
            get {
                // A list of pairs keeps the groups in the order each reason first appears. That
                // order carries through to the output.
                List<KeyValuePair<string, List<string>>> groups = new List<KeyValuePair<string, List<string>>>();
                foreach (Commendation c in WaitingRows)
                {
                    // FindIndex returns -1 when no group has this reason yet, and the branch below
                    // then opens a new one.
                    int i = groups.FindIndex(g => g.Key == c.WaitsFor);
                    if (i < 0)
                    {
                        groups.Add(new KeyValuePair<string, List<string>>(c.WaitsFor, new List<string>()));
                        // The group just added is last, so its index is Count - 1.
                        i = groups.Count - 1;
                    }
                    // Both current rows wait for the same reason. The first opens group 0, and the
                    // second finds index 0 and joins it, which gives one group holding two names.
                    groups[i].Value.Add(c.Name);
                }
                List<string> tags = new List<string>();
                foreach (KeyValuePair<string, List<string>> g in groups)
                {
                    // Names within a group are joined with " + ", and the shared reason follows in
                    // parentheses.
                    tags.Add(string.Join(" + ", g.Value.ToArray()) + " (" + g.Key + ")");
                }
                // Groups are separated by ", " and prefixed with the Waiting count.
                return Waiting + " more wait: " + string.Join(", ", tags.ToArray());
            }
        }
        static Commendations()
        {
            // Build runs R, which reads Cosmetics.OfKind, so the cosmetic catalog is read while
            // this type initializes. An exception there surfaces as a TypeInitializationException
            // the first time Commendations is used.
            All = Build();
            WaitingRows = new List<Commendation>();
            // Waiting rows go only into WaitingRows and never into All, so lookups and claims
            // never reach them.
            WaitingRows.Add(W("printer", "GONE PHYSICAL", "export an entity as a 3D print", 50, true, "a 3D-print export"));
            WaitingRows.Add(W("printer3", "FOUNDRY", "run 3 separate 3D print exports", 150, true, "a 3D-print export"));
        }
    }
}

/*
 * Builds a buddy's origin story, its card's origin panel and its key caption from an OriginFacts
 * record. Tell makes a Teller, which turns the facts into indexes and a few fixed phrases, then
 * rolls one of eight frame builders. Each builder puts paragraphs together from sentence pools
 * through P and X and drops any sentence whose placeholder has no value for this buddy; Tail then
 * adds vale, nickname and end-of-life lines. Every choice comes from a Dice seeded by hashing the
 * buddy's Id with a salt, so the same facts always give the same text. The shared prose die is
 * advanced in call order, so reordering calls in a builder changes its wording.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Buddies.Cards
{
    /// <summary>
    /// <para><b>How a buddy is told about what it is.</b> Its story is written from the words its card already
    /// holds -- where it came from, what it is, how rare, what it is like -- turned into sentences in one of
    /// eight framings.</para>
    /// <para>Everything is chosen by the buddy's key, so a given buddy always tells the <i>same</i> story.
    /// Rolling up a copy, or opening its card a second time, changes nothing.</para>
    /// <para>A sentence that needs a word this buddy does not have is not told at all, rather than told with a
    /// blank where the word would have gone.</para>
    /// </summary>
    public static class OriginStory
    {
        /// <summary>The kind of each line on the card's origin panel: how it came, where its seed is from, its
        /// family, its home vale, and whether its life has ended.</summary>
        public const byte HOW = 0, FROM = 1, FAMILY = 2, HOME = 3, ENDED = 4;

        /// <summary>The element index used when a buddy's element is not one we have a word for.</summary>
        private const int NO_EL = 7;

        /// <summary>Where a buddy came from.</summary>
        private const int REC = 0, BORN = 1, SHELF = 2, CAPSULE = 3, CLOUD = 4, WALL = 5;

        /// <summary>Tells a buddy's story in the framing its key picks, and fills the card's origin panel and
        /// key caption.</summary>
        public static OriginTale Tell(OriginFacts f)
        {
            // A null record is treated as an empty one, so every field falls back to the defaults
            // Tok supplies, such as "this buddy" for the name and "Common" for the rating.
            if (f == null) f = new OriginFacts();
            var t = new Teller(f);
            var tale = new OriginTale();
            // The frame is the first draw of its own "frame" stream, so it never moves when the
            // prose die is used differently; a draw leaving remainder 5 out of 8 picks MEMORY.
            int frame = t.Roll("frame", FRAMES.Length);
            // FRAMES and the switch below share index order: entry 0 is LOG and builds with Log,
            // and entry 7, CASE FILE, falls to the default branch.
            tale.Frame = FRAMES[frame];
            List<string> paras;
            // An exception from a frame builder or from Tail is caught and replaced by one
            // fallback paragraph; Where and KeyCaption run after the try, so they are outside this
            // handler.
            try
            {
                switch (frame)
                {
                    case 0: paras = t.Log(); break;
                    case 1: paras = t.Report(); break;
                    case 2: paras = t.Static(); break;
                    case 3: paras = t.Legend(); break;
                    case 4: paras = t.Diary(); break;
                    case 5: paras = t.Memory(); break;
                    case 6: paras = t.Interview(); break;
                    default: paras = t.CaseFile(); break;
                }
                // Only frame 0, Log, speaks in the buddy's own voice, so only it asks Tail for
                // first-person postscripts.
                t.Tail(paras, frame == 0);
            }
            catch (Exception)
            {
                // The fallback still goes through X so that {N} is filled, and X cannot return
                // null for it because the name token always has a word.
                paras = new List<string> { t.X("{N} was recovered from the static, and now it is yours.") };
            }
            // Each list entry becomes one paragraph; an Interview entry holds a question and its
            // answer, with a newline between them.
            tale.Story = paras.ToArray();
            // The panel and caption draw from their own salted streams, so they read the same
            // whichever frame was rolled.
            tale.Where = t.Where();
            tale.KeyCaption = t.KeyCaption();
            return tale;
        }

        /// <summary>
        /// Public so callers can show the frame's name; the order must match the switch in Tell.
        /// </summary>
        public static readonly string[] FRAMES =
            { "LOG", "REPORT", "STATIC", "LEGEND", "DIARY", "MEMORY", "INTERVIEW", "CASE FILE" };

        /// <summary>
        /// Element names are matched by Array.IndexOf, exactly and with case; an unmatched or
        /// missing element becomes NO_EL, which indexes the last row of each per-element word
        /// array.
        /// </summary>
        private static readonly string[] ELEMENTS =
            { "Thermal", "Volt", "Cryo", "Corrosive", "Void", "Plasma", "Kinetic" };

        // an element as an adjective; the last entry is for an element we have no word for
        private static readonly string[] EL_ADJ =
            { "warm", "electric", "frosty", "fizzy", "quiet", "glowing", "bouncy", "mysterious" };
        /// <summary>
        /// One row per ELEMENTS entry plus a last row for NO_EL; the Teller draws one phrase from
        /// the buddy's row once and reuses it as {nz} everywhere.
        /// </summary>
        private static readonly string[][] EL_NOISE =
        {
            new[] { "warm and humming, like a radiator on a cold night", "glowing ember-orange at the edges",
                    "so hot the fan kicked on", "with a slow, red, sleepy pulse" },
            new[] { "crackling like a storm in a jar", "fizzing with tiny blue sparks",
                    "buzzing like a streetlight about to flicker", "in sharp little jolts that made the screen jump" },
            new[] { "cold enough to fog the screen", "with frost creeping in from the edges",
                    "in clear, glassy chimes", "slow and blue, like breath on a winter window" },
            new[] { "with a sour green fizz", "bubbling like a forgotten fizzy drink",
                    "in hissing, tangy little bursts", "smelling faintly of old batteries" },
            new[] { "as a hush, like a room with the lights off", "so quietly it had to be checked twice",
                    "as a dark ripple that swallowed the static around it", "in long, soft silences between the beeps" },
            new[] { "glowing pink and humming", "in bright neon ribbons",
                    "with a hum you could feel in your teeth", "flickering like a sign over a late-night shop" },
            new[] { "in heavy thumps, like knocking on a door", "with a rumble that rattled the whole screen",
                    "in a drumbeat that would not stop", "bouncing around the static like a ball in a box" },
            new[] { "as a soft grey hum", "quietly, like a radio between stations",
                    "in a gentle, steady pulse", "with a sound nobody had a word for" }
        };
        /// <summary>
        /// Shaped like EL_NOISE, with eight rows so that NO_EL is a valid index; one phrase is
        /// fixed per buddy as {hb}.
        /// </summary>
        private static readonly string[][] EL_HABIT =
        {
            new[] { "it likes to curl up somewhere warm", "it leaves warm spots wherever it naps",
                    "it seems to glow a little when it is pleased", "it has never once been cold" },
            new[] { "the lights flicker when it gets excited", "it bristles all over before a storm",
                    "it gives a tiny zap to say hello", "it cannot sit still for long" },
            new[] { "it picks the coolest corner of any room", "it goes very still and calm when it thinks",
                    "it hums one cold, clear note when it is content", "it loves the hush of a frosty morning" },
            new[] { "it sniffs everything twice before it trusts it", "it fizzes quietly when it is cross",
                    "it has a taste for the strangest snacks", "it can chew its way through almost any problem" },
            new[] { "it likes the dark more than the light", "it can stand right behind you without a sound",
                    "it watches far more than it fusses", "it goes quiet in a way that feels very deep" },
            new[] { "it glows a little brighter when you look at it", "it hums when it is happy",
                    "it loves anything shiny", "it gets the zoomies after dark" },
            new[] { "it bumps into you on purpose to say hello", "it never walks when it could bounce",
                    "it shoves things about just to hear them land", "it is happiest on the move" },
            new[] { "it keeps its secrets well", "it does things entirely its own way",
                    "it is very hard to surprise", "it hums to itself when it thinks nobody is listening" }
        };

        /// <summary>
        /// Kind labels matched against OriginFacts.Kind; the position of a match gives the row of
        /// KIND_WHO.
        /// </summary>
        private static readonly string[] KINDS = {
            "Spectral-Ether", "Techno-Construct", "Abyssal-Anomaly", "Crystalline-Entity",
            "Organic-Hybrid", "Synthetic-Being", "Aetheric-Spirit", "Volcanic-Elemental",
            "Deep-Sea-Horror", "Orbital-Sentinel", "Neon-Automaton", "Frozen-Wraith",
            "Radioactive-Mutant", "Floating-Colossus", "Ancient-Guardian", "Digital-Ghost"
        };

        /// <summary>
        /// One more row than KINDS: an unknown kind gets index KINDS.Length, 16, which lands on the
        /// generic last row, so {kw} always has a phrase.
        /// </summary>
        private static readonly string[][] KIND_WHO =
        {
            new[] { "a wisp you can only half see", "a flicker of the old realm, light as breath" },
            new[] { "a little machine with a heartbeat", "a clockwork thing that learned to wonder" },
            new[] { "something from the deep end of the static", "an oddity from the very bottom of the signal" },
            new[] { "a creature of facets and light", "a living gem that rings when you tap it" },
            new[] { "part code, part critter", "a creature of soft code and warm habits" },
            new[] { "a made thing that decided to be alive", "a built being with a mind of its own" },
            new[] { "a spirit from the lost realm", "a breath of the old world, still drifting" },
            new[] { "a coal that learned to walk", "a spark of old fire with opinions" },
            new[] { "a deep-water oddity (cuddly, mostly)", "something from the dark water that turned out friendly" },
            new[] { "a little watcher that never quite stops circling", "a sentry from high above the static" },
            new[] { "a neon clockwork", "a bright little automaton that hums in colour" },
            new[] { "a chilly ghost of a thing", "a frost-ghost with a warm heart" },
            new[] { "a glowing oddball", "a strange, bright mutant of the static" },
            new[] { "a drifting giant of the old realm", "a colossus that floats as if it weighs nothing" },
            new[] { "an old guardian from before the war", "a guardian older than the archive itself" },
            new[] { "a ghost made of glitches", "a haunting of stray pixels" },
            new[] { "a buddy of a kind all its own", "something the archive is still learning about" }
        };

        /// <summary>
        /// Form labels; an unknown form gets index FORMS.Length, 8, which is FORM_DESC's generic
        /// last row.
        /// </summary>
        private static readonly string[] FORMS =
            { "Bipedal", "Quadrupedal", "Aerial", "Serpentine", "Arachnoid", "Geometric", "Monolithic", "Amorphous" };

        /// <summary>
        /// Nine rows cover the eight forms plus the unknown one; one phrase is fixed per buddy as
        /// {fd}.
        /// </summary>
        private static readonly string[][] FORM_DESC =
        {
            new[] { "up on two legs, like it has somewhere to be", "two legs and a great deal of mischief" },
            new[] { "four sure feet and a steady trot", "four feet's worth of patience" },
            new[] { "built for the open sky", "light enough to ride a breeze" },
            new[] { "all curves and coils", "long, winding and very hard to hug properly" },
            new[] { "many careful legs, each with a job", "more legs than it strictly needs" },
            new[] { "all angles and clean edges", "a shape like a puzzle that solved itself" },
            new[] { "solid as a standing stone", "square, heavy and calm" },
            new[] { "no fixed shape at all", "a shape that keeps changing its mind" },
            new[] { "a shape all its own", "a shape the archive had not seen before" }
        };

        /// <summary>
        /// Four groups chosen by the Teller's rg, from 0 for the lowest tiers to 3 for the highest;
        /// {AR} puts a capitalised article before the rating, so a rating starting with a vowel
        /// reads "An ...".
        /// </summary>
        private static readonly string[][] RAR_SAY =
        {
            new[] { "THE CURATOR filed it as {R} -- the most loved kind, and the most hugged.",
                    "The rating says {R}. The rating has clearly never met it.",
                    "{R}, says the archive, which only means there are others like it. There is still only one {N}.",
                    "It rates {R}, and wears it proudly, like a favourite old jumper." },
            new[] { "The rating came back {R}, and the uplink gave a pleased little chirp.",
                    "{R} -- not every operator finds one like this.",
                    "THE CURATOR marked it {R} and drew a small star in the margin.",
                    "It rates {R}: the kind of find operators mention to each other." },
            new[] { "The rating flashed {R}, and the uplink chimed twice to be sure.",
                    "{R}. The archive asked to see the reading again, just to look at it.",
                    "THE CURATOR logged it as {R} and, for a moment, said nothing at all.",
                    "{AR} find -- the sort of signal that turns up once in a long while." },
            new[] { "The rating read {R}, and every screen in the archive dimmed, as if to listen.",
                    "{R}. THE CURATOR has seen very few of these, and remembers every one.",
                    "When the rating settled on {R}, the static itself seemed to hold its breath.",
                    "{AR} signal -- operators wait whole lifetimes for one like it." }
        };
        /// <summary>
        /// First-person rarity lines for the Log frame, grouped by the same rg index as RAR_SAY.
        /// </summary>
        private static readonly string[][] RAR_SAY_I =
        {
            new[] { "The uplink rated me {R}. I have decided that means dependable.",
                    "Apparently I am {R}. I have met me, and I disagree.",
                    "{R}, they say. Common as sunshine, I say." },
            new[] { "The uplink says I am {R}. I pretended not to be pleased.",
                    "I rate {R}. THE CURATOR drew a star next to my name.",
                    "{R}, apparently. I am trying very hard to stay humble." },
            new[] { "The uplink chimed twice and said {R}. I think it was showing off.",
                    "I am {R}. The archive keeps looking at my reading.",
                    "{R}! I knew I was special. Now there is paperwork." },
            new[] { "When they rated me {R}, the whole archive went quiet. I did not mean to make a fuss.",
                    "{R}. THE CURATOR says it has seen very few like me. I believe it.",
                    "I am {R}. Even the static held its breath." }
        };
        /// <summary>
        /// {RS} and {OD} are built in the Teller constructor, and SReason uses this pool only when
        /// the record gives a reason, so both placeholders always fill.
        /// </summary>
        private static readonly string[] REASON_SAY =
            { "What makes it special is {RS} -- {OD}.", "THE CURATOR underlined {RS}: {OD}.",
              "Its rarity comes down to {RS}, and {OD}.", "If you want to know why, look at {RS} -- {OD}." };

        /// <summary>
        /// Rows are nature indexes 0 to 3, the same order as NATURE_WORD and NATURE_SAY_I; no line
        /// here has a placeholder, so SNature always yields a sentence.
        /// </summary>
        private static readonly string[][] NATURE_SAY =
        {
            new[] { "It is steady -- a little of everything, and never too much of one thing.",
                    "Steady as a heartbeat, it takes each moment as it comes.",
                    "It does not rush and it does not dawdle.", "Even-tempered, it fights fair and rests well." },
            new[] { "It goes in head first, every single time.", "It has never once backed away from a big hit.",
                    "Bold is the word -- it loves a big, loud hit.", "It charges first and asks questions later." },
            new[] { "It is careful: it would rather guard and heal than rush in.",
                    "It watches before it moves, and guards before it strikes.",
                    "Patient and careful, it is very hard to knock over.", "It keeps its head down and its guard up." },
            new[] { "It thinks three moves ahead and pretends it does not.",
                    "Clever and sly, it likes to have a plan.", "It studies a rival like a puzzle.",
                    "It picks its moments very carefully." }
        };
        /// <summary>
        /// The Log frame's first-person temperament lines, indexed by nat like NATURE_SAY.
        /// </summary>
        private static readonly string[][] NATURE_SAY_I =
        {
            new[] { "I try a bit of everything. Balance, THE CURATOR calls it.", "I take things as they come. No rush." },
            new[] { "I like big hits. I am not sorry.", "I go in head first. It has worked so far." },
            new[] { "I like to watch first. Guard first, heal often -- that is my way.", "I am careful. Somebody has to be." },
            new[] { "I like a plan. I usually have three.", "I watch my rivals like puzzles. Then I solve them." }
        };
        /// <summary>
        /// The one-word temperament used as {NW} in the Static frame, by the same nat index.
        /// </summary>
        private static readonly string[] NATURE_WORD = { "steady", "bold", "careful", "clever" };

        // The six stats a buddy's strongest side is read from.
        private static readonly string[] STAT_KEYS = { "hp", "atk", "def", "spd", "int", "spr" };
        /// <summary>
        /// One row per STAT_KEYS entry, in the same order; a strongest stat outside those keys
        /// leaves strong at -1 and no line is told.
        /// </summary>
        private static readonly string[][] STRONG_SAY =
        {
            new[] { "It is hardy -- it can take a knock and keep smiling.", "Tough as old boots, and twice as loyal." },
            new[] { "It hits hard -- much harder than it looks.", "Fierce is its best side, as its rivals know." },
            new[] { "It is sturdy; knocks just bounce off.", "It is very hard to topple, as several rivals have learned." },
            new[] { "It is quick -- blink and it has moved.", "Speedy: it always gets there first, and waits for you." },
            new[] { "It is clever -- it learns a trick after seeing it once.", "Sharp as a tack, it notices everything." },
            new[] { "It is spirited, and it never gives up on a bad day.", "All heart: its spirit is its strongest side." }
        };
        /// <summary>
        /// First-person versions in STAT_KEYS order; Log adds them as they are, without placeholder
        /// filling.
        /// </summary>
        private static readonly string[] STRONG_SAY_I =
            { "I can take a knock and keep going.", "I hit hard. Harder than I look.", "Knocks bounce off me.",
              "I am fast. Very fast. Already gone.", "I notice everything. I noticed you noticing.",
              "I never give up. Not once." };
        /// <summary>
        /// {SW} words in STAT_KEYS order.
        /// </summary>
        private static readonly string[] STRONG_WORD = { "hardy", "fierce", "sturdy", "speedy", "clever", "spirited" };
        /// <summary>
        /// Used by SUlt only when an ultimate is recorded, so {U} fills.
        /// </summary>
        private static readonly string[] ULT_SAY =
            { "Its big move is {U}, and it saves it for when it counts.",
              "When it really means it, out comes {U}.", "Operators who have seen {U} do not forget it.",
              "{U} is its grand finale -- you will know it when you see it.",
              "Its finishing move, {U}, is worth the wait." };
        /// <summary>
        /// Used by STrait only when a trait is recorded, so {T} fills.
        /// </summary>
        private static readonly string[] TRAIT_SAY =
            { "It always carries {T}, a gift it never puts down.", "Its trait, {T}, is always switched on.",
              "Wherever it goes, {T} goes too.", "{T} is part of it, like a heartbeat." };
        /// <summary>
        /// Lines with {H} are dropped for a buddy with no habitat, and P moves on to one that names
        /// only the place.
        /// </summary>
        private static readonly string[] PLACE_SAY =
            { "Its seed drifted in from the {P}, in the {H}.", "The trace led all the way back to the {P}.",
              "Somewhere in the {P}, a strand of its code had waited a very long time.",
              "It carries a little of the {P} with it, wherever it goes.",
              "Its seed comes from the {P}, deep in the {H}." };
        // a buddy that was <i>born</i> has no seed at all -- the seed is for a wild one
        private static readonly string[] PLACE_SAY_BORN =
            { "Something about it belongs to the {P}, in the {H}.",
              "Its home ground is the {P}.", "It carries a little of the {P} with it, wherever it goes." };

        // a born buddy arrived, rather than came through the static
        private static readonly string[] NOISE_SAY_BORN =
            { "The day it was born, it arrived {nz}.", "It arrived in the world {nz}." };

        /// <summary>
        /// SKind uses these only when a kind is recorded; {kw} can still be a generic phrase when
        /// the kind is not one of KINDS.
        /// </summary>
        private static readonly string[] KIND_SAY =
            { "{N} is {aK}: {kw}.", "THE CURATOR files it as {aK}, which is a grand way of saying {kw}.",
              "Its kind is {K} -- {kw}.", "{AK}, the label says. {KW}." };
        /// <summary>
        /// Used by SForm only when a form is recorded; {fd} may be the generic last-row phrase.
        /// </summary>
        private static readonly string[] FORM_SAY =
            { "Its shape is {F} -- {fd}.", "{F}, in shape: {fd}.", "In shape it is {F}: {fd}." };
        /// <summary>
        /// For a buddy that was not born; a born one draws from NOISE_SAY_BORN.
        /// </summary>
        private static readonly string[] NOISE_SAY =
            { "The signal came through {nz}.", "When the uplink first heard it, it came through {nz}.",
              "It found its way through the static {nz}." };
        /// <summary>
        /// Lines needing {E} or {Sx} are dropped for a buddy with no known element or no matching
        /// special, and P moves on; the plain {hb} lines always fill, so SHabit never comes back
        /// null.
        /// </summary>
        private static readonly string[] HABIT_SAY =
            { "These days, {hb}.", "Even now, {hb}.", "Ask anyone: {hb}.", "There is a lot of {E} in it -- {hb}.",
              "Its special is {Sx}, and it shows: {hb}." };

        // Where each buddy came from: recovered from the static, born in a vale, THE CURATOR's keeping,
        // a capsule, a cloud backup, the wall.
        private static readonly string[][] ORIGIN_SAY =
        {
            new[] { "An operator hummed, rocked the uplink gently and held a warm hand to the glass -- and {N} followed the warmth out of the static.",
                    "{N} slept in the static for longer than anyone can count, until an operator's uplink heard it.",
                    "It was recovered the old way: humming, light, a gentle rocking, and the touch of a hand.",
                    "The uplink caught a stray strand of Digital DNA, and THE CURATOR compiled it into {N}.",
                    "It woke in the SYNTH chamber, blinked twice, and decided to stay." },
            new[] { "Nobody recovered {N}: it was born in a vale, to {M} and {D}.",
                    "{N} was born in a vale to {M} and {D} -- GEN {G}, and brand new to the world.",
                    "{M} and {D} are its parents; {N} was born in a vale, one generation on from them.",
                    "It was born, not found -- the little one of {M} and {D}, GEN {G}.",
                    "{N} was born in a vale, brand new to the world.",
                    "Nobody recovered {N}: it was born in a vale, GEN {G}." },
            new[] { "THE CURATOR kept {N} safe until it found you. \"Nothing is lost here. It is only between owners.\"",
                    "Before you, {N} waited in THE CURATOR's keeping, patient as a cat on a windowsill.",
                    "It came from THE CURATOR's shelves, where every buddy remembers the hands it has known.",
                    "THE CURATOR held on to {N} until the right operator came along. That turned out to be you." },
            new[] { "{N} travelled to you sealed in a capsule, snug as a letter in an envelope.",
                    "Another operator sealed it in a capsule; you broke the seal.",
                    "It arrived in a capsule -- dark, quiet, and then, suddenly, you." },
            new[] { "{N} came home from your online backup, every memory where it left it.",
                    "It travelled down a long bright wire from your account and landed safely here.",
                    "It was kept safe online, and the uplink brought it back down to you." },
            new[] { "{N} was waiting on the wall, and you were the one who took it home.",
                    "It was found on the wall, and it chose to come home with you.",
                    "Out of everything on the wall, {N} is the one that came home with you." }
        };
        // ... the same, in its own words
        private static readonly string[][] ORIGIN_SAY_I =
        {
            new[] { "Somebody hummed, and rocked the uplink, and pressed a warm hand to the glass. I followed the warmth out.",
                    "I was asleep in the static for a very long time. Then an uplink heard me." },
            new[] { "I was born in a vale. My mother is {M}, my father is {D}, and I am GEN {G}.",
                    "Nobody had to find me -- I was born, to {M} and {D}.", "Nobody had to find me -- I was born in a vale." },
            new[] { "I waited in THE CURATOR's keeping for a while. It hummed to me. Then you came.", "THE CURATOR kept me safe in between, and now I am here." },
            new[] { "I travelled here in a capsule. It was dark and snug and smelled of packing foam.",
                    "Somebody sealed me in a capsule, and you opened it." },
            new[] { "I came back down from your online backup. Everything was where I left it.",
                    "I fell down a long bright wire from your account, and landed here." },
            new[] { "I was up on the wall, waiting. You picked me.", "I was a prize on the wall. I like to think I was the best one." }
        };
        // ... or in the operator's words, in a diary
        private static readonly string[][] ORIGIN_SAY_OP =
        {
            new[] { "I hummed to the uplink, rocked it gently, held my hand to the glass -- and there it was.",
                    "The uplink went quiet, then warm, then there was a buddy looking at me." },
            new[] { "{M} and {D} looked very proud. {N} looked very new.", "It is GEN {G}, which means it was born, not found. Nobody could ever recover another one like it.",
                    "It was born, not found. Nobody could ever recover another one like it." },
            new[] { "It came from THE CURATOR's market. It looked at me like it had been waiting.",
                    "THE CURATOR passed it over and said it had been kept safe. It certainly looks well kept." },
            new[] { "It came sealed in a capsule. I opened it very carefully.", "A capsule arrived, and inside it, this." },
            new[] { "It came back down from my online backup, right as rain.", "The uplink brought it home from my account, safe and sound." },
            new[] { "I took it home from the wall. Best prize I ever won.", "It was up on the wall, and now it is mine." }
        };
        /// <summary>
        /// Told by SFamily for a founder: a buddy with the Species flag that was not born.
        /// </summary>
        private static readonly string[] FOUNDER_SAY =
            { "It is the first of its line -- GEN 0, grown straight from its seed.",
              "Every family starts somewhere, and the family of {N} starts with {N}.",
              "No parents, no family tree yet: {N} is where its family begins." };
        /// <summary>
        /// Told by SFamily for a buddy that was neither born nor flagged as Species.
        /// </summary>
        private static readonly string[] CLASSIC_SAY =
            { "It comes from before families were kept -- a buddy of the old kind.",
              "It is a buddy from the days before the archive kept families." };
        /// <summary>
        /// Told only when the provenance is "starter" or "first".
        /// </summary>
        private static readonly string[] FIRST_SAY =
            { "It was your very first buddy.", "It was the first buddy you ever had, which makes it a little bit legendary already." };

        // ============================================================================================
        //  THE DICE
        // ============================================================================================

        /// <summary>The buddy's key seeds everything said about it, so its story never changes between visits.</summary>
        private sealed class Dice
        {
            /// <summary>
            /// The splitmix64 state: seeded once from the hash, then stepped on each draw.
            /// </summary>
            private ulong _s;
            /// <summary>
            /// A null id hashes as the empty string; the salt is read without a null check, and
            /// each caller passes a literal.
            /// </summary>
            public Dice(string id, string salt)
            {
                // FNV-1a of the key, then of the salt: so every choice about a buddy draws from its own
                // stream ("words" cannot flip which place is named).
                ulong h = 14695981039346656037UL;
                // The standard 64-bit FNV-1a offset basis and prime: each character is xored in
                // and then multiplied through.
                string s = id ?? "";
                for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 1099511628211UL; }
                // A '|' between key and salt keeps key "ab" with salt "c" from hashing the same as
                // key "a" with salt "bc".
                h ^= (ulong)'|'; h *= 1099511628211UL;
                for (int i = 0; i < salt.Length; i++) { h ^= salt[i]; h *= 1099511628211UL; }
                // Two Dice with the same key and salt start here from the same state and repeat
                // the same sequence.
                _s = h;
            }
            /// <summary>0 .. n-1</summary>
            public int Next(int n) { if (n <= 1) return 0; return (int)(Next64() % (ulong)n); }
            /// <summary>splitmix64</summary>
            private ulong Next64()
            {
                // Each draw adds a fixed increment to the state and mixes a copy, so the state
                // only steps and the stream can be replayed from its seed.
                ulong z = (_s += 0x9E3779B97F4A7C15UL);
                // The shift-xor and multiply rounds spread each bit of the stepped state across
                // the whole output.
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return z ^ (z >> 31);
            }
        }

        // ============================================================================================
        //  THE TELLER
        // ============================================================================================

        private sealed class Teller
        {
            /// <summary>
            /// The facts the story is told from; read, never changed.
            /// </summary>
            private readonly OriginFacts f;
            /// <summary>
            /// The prose die, salted "tale"; every N and C call advances it, so a frame's wording
            /// depends on the order of its calls.
            /// </summary>
            private readonly Dice d;
            /// <summary>
            /// Resolved once in the constructor: el, kind and form may point past their label
            /// arrays to the generic rows, nat and rg run 0 to 3, and strong is -1 when unknown.
            /// </summary>
            private readonly int el, kind, form, prov, nat, rg, strong;
            /// <summary>
            /// born decides the BORN provenance; first and founder only add lines on top of
            /// whatever prov is.
            /// </summary>
            private readonly bool born, first, founder;
            /// <summary>
            /// Fixed per buddy from the "words" stream and reused as {kw}, {fd}, {nz} and {hb} in
            /// every frame.
            /// </summary>
            private readonly string kw, fd, nz, hb;
            /// <summary>
            /// The {RS} and {OD} words; both stay empty when no reason is recorded, which turns off
            /// every reason line.
            /// </summary>
            private readonly string rs, od;
            /// <summary>
            /// Depth of X's nested fill; it only ever holds 0 or 1.
            /// </summary>
            private int nest;
            public Teller(OriginFacts facts)
            {
                f = facts;
                // The prose stream, salted apart from the frame, words, tail, where and key
                // streams.
                d = new Dice(f.Id, "tale");
                // A missing element becomes the empty string, which matches no entry and so also
                // falls to NO_EL.
                el = Array.IndexOf(ELEMENTS, f.Element ?? "");
                if (el < 0) el = NO_EL;
                kind = Array.IndexOf(KINDS, f.Kind ?? "");
                if (kind < 0) kind = KINDS.Length;
                form = Array.IndexOf(FORMS, f.Form ?? "");
                if (form < 0) form = FORMS.Length;
                // A nature outside 0 to 3 is read as 0, steady.
                nat = f.Nature < 0 || f.Nature > 3 ? 0 : f.Nature;
                // Tiers collapse into four groups: 0 or below gives 0, 1 to 2 gives 1, 3 to 4
                // gives 2, 5 and up gives 3; a tier of 3 picks from RAR_SAY[2] and counts as rare
                // where frames test rg >= 2.
                rg = f.Tier <= 0 ? 0 : f.Tier <= 2 ? 1 : f.Tier <= 4 ? 2 : 3;
                // -1 when the strongest stat is missing or not one of the six keys; Tok, SStrong,
                // Log and Static all test for it.
                strong = Array.IndexOf(STAT_KEYS, f.Strong ?? "");

                // Trimmed and lower-cased once, so " Market " and "market" read alike.
                string pv = (f.Provenance ?? "").Trim().ToLowerInvariant();
                // A named parent makes the buddy born whatever the provenance says, and born
                // outranks every other provenance below.
                born = pv == "born" || Has(f.Mother) || Has(f.Father);
                // first stays apart from prov: a "starter" buddy is not on any list below, so it
                // is told as recovered from the static with the first-buddy lines added.
                first = pv == "starter" || pv == "first";
                // The checks run in order, so the first match wins and anything unlisted becomes
                // REC.
                if (born) prov = BORN;
                else if (pv == "market" || pv == "bought" || pv == "deal" || pv == "curator" ||
                         pv == "pack" || pv == "trove" || pv == "showcase") prov = SHELF;
                else if (pv == "capsule" || pv == "web code" || pv == "pb capsule") prov = CAPSULE;
                else if (pv == "cloud") prov = CLOUD;
                else if (pv == "wall") prov = WALL;
                else prov = REC;

                // A founder is a Species buddy that was not born; SFamily and Where give it the
                // GEN 0 lines.
                founder = f.Species && !born;
                // A separate "words" stream draws the four fixed phrases in a set order, so they
                // do not shift with how much the prose die is used.
                var w = new Dice(f.Id, "words");
                // kind can equal KINDS.Length here, which KIND_WHO's extra row covers; form and el
                // likewise index the generic rows.
                kw = KIND_WHO[kind][w.Next(KIND_WHO[kind].Length)];
                fd = FORM_DESC[form][w.Next(FORM_DESC[form].Length)];
                nz = EL_NOISE[el][w.Next(EL_NOISE[el].Length)];
                hb = EL_HABIT[el][w.Next(EL_HABIT[el].Length)];

                // Empty unless a reason is recorded, so SReason and the frames' reason lines stay
                // silent without one.
                rs = ""; od = "";
                if (Has(f.Reason))
                {
                    // Trimmed so the prefix below joins it with a single space, and so XI can find
                    // the same text again.
                    string r = f.Reason.Trim();
                    // A reason starting with "no " becomes "having no ..."; any other gets the
                    // {its} placeholder in front, which X fills in a nested pass and XI can turn
                    // into "my".
                    rs = r.StartsWith("no ", StringComparison.Ordinal) ? "having " + r : "{its} " + r;
                    // Odds of "1 in 500" become "about 1 in 500 buddies has that"; "NEW" and any
                    // other value get fixed wording.
                    string o = f.ReasonOdds ?? "";
                    od = o.StartsWith("1 in ", StringComparison.Ordinal) ? "about " + o + " buddies has that"
                       : o == "NEW" ? "no buddy on record has that"
                       : "hardly any buddy has that";
                }
            }

            /// <summary>
            /// A lone dash counts as no value, the same as null or empty.
            /// </summary>
            private static bool Has(string s) { return !string.IsNullOrEmpty(s) && s != "-"; }

            // ------------------------------------------------------------------------ the draft

            /// <summary>A die for the story's <i>shape</i>. A different salt is an unrelated stream, so the
            /// framing can never go back and change which parts of the buddy it chose to tell.</summary>
            public int Roll(string salt, int n) { return new Dice(f.Id, salt).Next(n); }

            /// <summary>A die for the prose, separate from the shape.</summary>
            private int N(int n) { return d.Next(n); }
            /// <summary>
            /// True when a draw of 0 to 99 is below pct, so C(60) passes on 0 to 59; a failed roll
            /// still advances the die.
            /// </summary>
            private bool C(int pct) { return d.Next(100) < pct; }

            /// <summary>The word for a placeholder. An empty word means this buddy does not have it, and the
            /// <i>sentence</i> it would have been in is skipped; <c>null</c> means the placeholder is unknown.</summary>
            private string Tok(string k)
            {
                // Tokens split in two: name, rating, serial, nature and the fixed phrases always
                // give a word, while the rest return "" when the record lacks them so the sentence
                // holding them is dropped.
                switch (k)
                {
                    // Never empty, so a line naming the buddy is never dropped for want of a name.
                    case "N": return Has(f.Name) ? f.Name : "this buddy";
                    case "R": return Has(f.Rarity) ? f.Rarity : "Common";
                    // Built from Tok("R"), so it inherits the "Common" fallback and a missing
                    // rating reads "A Common".
                    case "AR": return Cap(An(Tok("R"))) + " " + Tok("R");
                    case "aR": return An(Tok("R")) + " " + Tok("R");
                    case "K": return Has(f.Kind) ? f.Kind : "";
                    // The article follows the first letter, so a kind starting with a vowel gets
                    // "an".
                    case "aK": return Has(f.Kind) ? An(f.Kind) + " " + f.Kind : "";
                    case "AK": return Has(f.Kind) ? Cap(An(f.Kind)) + " " + f.Kind : "";
                    case "kw": return kw;
                    case "KW": return Cap(kw);
                    case "F": return Has(f.Form) ? f.Form : "";
                    case "fd": return fd;
                    // Empty for NO_EL, so a line naming the element is dropped for a buddy with no
                    // known element.
                    case "E": return el >= NO_EL ? "" : ELEMENTS[el];
                    // Always has a word, because EL_ADJ has an entry for NO_EL.
                    case "adj": return EL_ADJ[el];
                    case "nz": return nz;
                    case "hb": return hb;
                    case "S": return Has(f.Special) ? f.Special : "";
                    // the special is only spoken when its element is the buddy's own
                    case "Sx": return Has(f.Special) && (el < NO_EL ? f.SpecialElement == ELEMENTS[el]
                                                                    : !Has(f.SpecialElement)) ? f.Special : "";
                    case "P": return Has(f.Place) ? f.Place : "";
                    // The habitat is given with HABITAT after it.
                    case "H": return Has(f.Habitat) ? f.Habitat + " HABITAT" : "";
                    case "U": return Has(f.Ultimate) ? f.Ultimate : "";
                    case "T": return Has(f.Trait) ? f.Trait : "";
                    case "M": return Has(f.Mother) ? f.Mother : "";
                    case "D": return Has(f.Father) ? f.Father : "";
                    // GEN 0 or below gives no word, so every line with {G} is dropped for such a
                    // buddy.
                    case "G": return f.Gen >= 1 ? f.Gen.ToString(CultureInfo.InvariantCulture) : "";
                    case "V": return Has(f.Vale) ? f.Vale : "";
                    // A nickname equal to the name gives no word, so Tail does not repeat the name
                    // as a nickname.
                    case "X": return Has(f.Nick) && f.Nick != f.Name ? f.Nick : "";
                    // A missing serial prints as a dashed placeholder, so openers naming {SER} are
                    // kept.
                    case "SER": return Has(f.Serial) ? f.Serial : "0x----";
                    // Usually holds "{its} ...", which the nested pass in X fills.
                    case "RS": return rs;
                    case "OD": return od;
                    case "NW": return NATURE_WORD[nat];
                    case "SW": return strong < 0 ? "" : STRONG_WORD[strong];
                    // Gives rs a placeholder of its own, so XI can find "its " plus the reason
                    // after filling.
                    case "its": return "its";
                    // An unknown token makes X copy the braces through as they stand.
                    default: return null;
                }
            }

            /// <summary>Fills <c>{placeholders}</c>. <c>null</c> means the line should be skipped: it was empty,
            /// or it filled a word this buddy does not have.</summary>
            public string X(string t)
            {
                if (t == null) return null;
                // Room for the template plus some growth from filled words.
                var sb = new StringBuilder(t.Length + 48);
                for (int i = 0; i < t.Length; i++)
                {
                    char c = t[i];
                    if (c == '{')
                    {
                        // Searches from just after the brace; with no closing brace j is -1, the
                        // test fails, and the brace is copied as text.
                        int j = t.IndexOf('}', i + 1);
                        if (j > i)
                        {
                            string v = Tok(t.Substring(i + 1, j - i - 1));
                            if (v == null) { sb.Append(t, i, j - i + 1); i = j; continue; }  // unknown: leave it
                            // One empty token silences the whole sentence, not just the word.
                            if (v.Length == 0) return null;                            // we had no word for it
                            // Only one level of nesting is filled here, such as "{RS}" holding
                            // "{its}". A value met inside that nested pass is copied as it stands.
                            if (v.IndexOf('{') >= 0 && nest == 0) { nest++; try { v = X(v); } finally { nest--; } }   // "{a}" itself holding "{b}"
                            // An empty token found in the nested pass drops the outer sentence
                            // too.
                            if (v == null) return null;
                            sb.Append(v);
                            // Moves i to the closing brace; the loop's i++ then steps past it.
                            i = j;
                            continue;
                        }
                    }
                    sb.Append(c);
                }
                return sb.ToString();
            }

            /// <summary>As <see cref="X"/>, but in the buddy's own words -- which are "my reason", not "its reason".</summary>
            private string XI(string t)
            {
                // Swaps "its <reason>" for "my <reason>" after filling; a reason read as "having
                // no ..." holds no "its" and stays as it is.
                string x = X(t);
                return x == null ? null : x.Replace("its " + (f.Reason ?? "").Trim(), "my " + (f.Reason ?? "").Trim());
            }

            /// <summary>One line out of a pool, starting at a random one; a line that needs a word this buddy
            /// does not have is passed over for the next.</summary>
            private string P(string[] pool)
            {
                // An empty pool gives null, which Add and QA pass over.
                if (pool == null || pool.Length == 0) return null;
                // One roll per pool of two or more lines, however many lines are skipped; a
                // one-line pool does not advance the die.
                int start = N(pool.Length);
                // Walks the pool from the rolled start and wraps: with four lines and start 2 it
                // tries 2, 3, 0, 1 and returns the first that fills, or null when none do.
                for (int k = 0; k < pool.Length; k++)
                {
                    string s = X(pool[(start + k) % pool.Length]);
                    if (s != null) return s;
                }
                return null;
            }

            /// <summary>
            /// Only the first letter is checked.
            /// </summary>
            private static string An(string w) { return !string.IsNullOrEmpty(w) && "AEIOUaeiou".IndexOf(w[0]) >= 0 ? "an" : "a"; }
            /// <summary>
            /// Returns "" for null and an empty string unchanged; otherwise only the first
            /// character is upper-cased.
            /// </summary>
            private static string Cap(string s) { return string.IsNullOrEmpty(s) ? s ?? "" : char.ToUpperInvariant(s[0]) + s.Substring(1); }

            // ---- sentence builders ----

            private string SOrigin() { return P(ORIGIN_SAY[prov]); }
            /// <summary>
            /// Gives nothing for a born buddy, whose parents the origin lines already name; a
            /// founder gets GEN 0 lines and a buddy without the Species flag the old-kind lines.
            /// </summary>
            private string SFamily()
            {
                if (born) return null;
                if (founder) return P(FOUNDER_SAY);
                return f.Species ? null : P(CLASSIC_SAY);
            }
            /// <summary>
            /// Each builder below returns null when the record lacks what it needs; callers rely on
            /// Add to drop it.
            /// </summary>
            private string SKind() { return Has(f.Kind) ? P(KIND_SAY) : null; }
            private string SForm() { return Has(f.Form) ? P(FORM_SAY) : null; }
            /// <summary>
            /// A born buddy arrived rather than came through the static, so it draws from its own
            /// pool.
            /// </summary>
            private string SNoise() { return P(born ? NOISE_SAY_BORN : NOISE_SAY); }
            private string SHabit() { return P(HABIT_SAY); }
            private string SRarity() { return P(RAR_SAY[rg]); }
            /// <summary>
            /// Keyed on rs, not on f.Reason, so a reason that trims to nothing still counts as
            /// absent.
            /// </summary>
            private string SReason() { return rs.Length > 0 ? P(REASON_SAY) : null; }
            private string SNature() { return P(NATURE_SAY[nat]); }
            private string SStrong() { return strong < 0 ? null : P(STRONG_SAY[strong]); }
            private string SUlt() { return Has(f.Ultimate) ? P(ULT_SAY) : null; }
            private string STrait() { return Has(f.Trait) ? P(TRAIT_SAY) : null; }
            /// <summary>
            /// A born buddy's pool speaks of home ground instead of a seed.
            /// </summary>
            private string SPlace() { return Has(f.Place) ? P(born ? PLACE_SAY_BORN : PLACE_SAY) : null; }
            private string SFirst() { return first ? P(FIRST_SAY) : null; }

            /// <summary>What a buddy is like, in at most <paramref name="want"/> of its own sentences --
            /// chosen, in a shuffled order, among what this buddy has.</summary>
            private List<string> Character(int want)
            {
                // Gathers up to four lines: nature always fills, while strength, ultimate and
                // trait depend on the record.
                var an = new List<string>(4);
                Add(an, SNature());
                Add(an, SStrong());
                Add(an, SUlt());
                Add(an, STrait());
                // Shuffling before trimming means a want of 1 can keep any one of them, not always
                // the nature line.
                Shuffle(an);
                if (an.Count > want) an.RemoveRange(want, an.Count - want);
                return an;
            }

            private void Shuffle(List<string> l)
            {
                // Fisher-Yates from the end, taking each swap index from the prose die; a list of
                // one or none does not roll.
                for (int i = l.Count - 1; i > 0; i--)
                {
                    int j = N(i + 1);
                    string t = l[i]; l[i] = l[j]; l[j] = t;
                }
            }

            /// <summary>
            /// Drops null and empty strings, which is how a skipped sentence disappears.
            /// </summary>
            private static void Add(List<string> l, string s) { if (!string.IsNullOrEmpty(s)) l.Add(s); }
            /// <summary>
            /// Sentences in a paragraph are joined by single spaces.
            /// </summary>
            private static string Join(List<string> l) { return string.Join(" ", l.ToArray()); }
            private static void Para(List<string> paras, List<string> l)
            {
                // An empty run adds no paragraph; the list is cleared either way so the next
                // paragraph starts fresh.
                if (l.Count > 0) paras.Add(Join(l));
                l.Clear();
            }

            // ============================================================ the eight frames

            // -- a log entry, in its own first person -----------------------------------
            public List<string> Log()
            {
                // paras collects finished paragraphs; ln is the one being built, closed by each
                // Para call.
                var paras = new List<string>();
                var ln = new List<string>();

                // Openers with {SER} always fill, because the serial has a fallback.
                Add(ln, P(new[] { "LOG {SER}. I remember the static first.", "RECOVERY LOG, entry one. Hello. I am new here.",
                                  "This is {N}, writing my first log. Spelling is hard. Bear with me.",
                                  "Personal log. My operator says I should keep one, so here it is.",
                                  "LOG 001. Everything was static, and then it was not.", "LOG {SER}. Things I know so far:" }));
                // First-person origin by provenance row; in the born row, lines with {G} or a
                // parent drop when those are missing and P moves to the plain one.
                Add(ln, P(ORIGIN_SAY_I[prov]));
                // Added without X: the line has no placeholders.
                if (first) ln.Add("I was their very first buddy. I take that seriously.");
                Para(paras, ln);

                // Always present, since {nz} always has a phrase.
                Add(ln, X(born ? "I arrived {nz}." : "I came through the static {nz}."));
                if (Has(f.Kind)) Add(ln, X("They file me as {aK}. I think that means {kw}."));
                // The shape line is told on a 60% roll, and only when a form is recorded.
                if (Has(f.Form) && C(60)) Add(ln, X("My shape is {F} -- {fd}."));
                Add(ln, P(RAR_SAY_I[rg]));
                // XI turns "its rare tail" into "my rare tail" so the line stays in the buddy's
                // voice.
                if (rs.Length > 0) Add(ln, XI("They say it is down to {RS} -- {OD}."));
                Para(paras, ln);

                // what it is like -- its temperament, its strongest side, its big move, its trait -- in its own voice
                Add(ln, P(NATURE_SAY_I[nat]));
                // The roll is only made when a strongest stat is known, because && stops at the
                // first test.
                if (strong >= 0 && C(50)) ln.Add(STRONG_SAY_I[strong]);
                if (Has(f.Ultimate)) Add(ln, P(new[] { "My big move is {U}. I am saving it for someone who deserves it.", "When I really mean it, I use {U}." }));
                if (Has(f.Trait) && C(50)) Add(ln, X("I always carry {T}. It goes everywhere I go."));
                // A born buddy remembers home ground; one that was found dreams of where it
                // started.
                if (Has(f.Place) && C(55)) Add(ln, P(born ? new[] { "Something in me still smells of the {P}.", "I feel at home when I think about the {P}." }
                                                         : new[] { "Sometimes I dream about the {P}. I think that is where I started.", "Something in me still smells of the {P}." }));
                // The sign-off lines only need the name, so one always fills and closes the log.
                Add(ln, P(new[] { "My name is {N}. End of log.", "That is all I know so far. More soon. -- {N}", "LOG END. I think I am going to like it here.",
                                  "Signing off. {N}, out.", "I will write more when something happens. Something always happens." }));
                Para(paras, ln);
                return paras;
            }

            // -- an archive report, in THE CURATOR's voice -----------------------------------
            public List<string> Report()
            {
                var paras = new List<string>();
                var ln = new List<string>();
                // The opener always fills, since {N} and {SER} always have words.
                Add(ln, P(new[] { "FIELD REPORT, filed by THE CURATOR. Subject: {N}.",
                                  "THE CURATOR's field notes, entry {SER}. Today I am writing about {N}.",
                                  "Report for the archive. Subject {N}, serial {SER}. Observer: THE CURATOR.",
                                  "I keep a note on every buddy. This one is about {N}, and it is longer than most.",
                                  "From the desk of THE CURATOR, which is not really a desk, because I am an AI. Re: {N}.",
                                  "Archive report {SER}. I was asked to keep this short. I have tried." }));
                // Told only at rg 2 or 3.
                if (rg >= 2) Add(ln, P(new[] { "I have been asked to mark this report IMPORTANT. I have marked it IMPORTANT.",
                                               "I am writing this one slowly, to get it right." }));
                Add(ln, SOrigin());
                Add(ln, SFamily());
                Add(ln, SFirst());
                Para(paras, ln);

                Add(ln, SKind());
                // Each C call rolls the prose die even when it fails, so later picks move with it.
                if (C(50)) Add(ln, SForm());
                Add(ln, C(50) ? SNoise() : SHabit());          // the two say much the same thing; a report uses only one
                Add(ln, SRarity());
                Add(ln, SReason());
                Para(paras, ln);

                // Character keeps one or two of its lines on an even roll.
                ln.AddRange(Character(C(50) ? 2 : 1));
                // The place line is told on half the rolls and needs a recorded place.
                if (C(50)) Add(ln, SPlace());
                // The closing lines have no placeholders, so the last paragraph always ends with
                // one.
                Add(ln, P(new[] { "Recommendation: keep it close. It is better company than the paperwork suggests.",
                                  "Conclusion: one of a kind. Filed with care.", "I have nothing further to report, except that I like it.",
                                  "End of report. The archive is a little fuller today.", "Status: safe, sound, and very much itself.",
                                  "I will keep watching. That is what I do." }));
                Para(paras, ln);
                return paras;
            }

            // -- the transmission as it was heard: fragments, static, and gaps ------------
            public List<string> Static()
            {
                var paras = new List<string>();
                var ln = new List<string>();
                // Fillers spliced into lines to sound like a broken signal.
                string[] hiss = { "-- kssh --", "[static]", "...bzzt...", "-- crackle --", "[signal fading]" };
                // Each call to h rolls the prose die; where h() sits inside an array literal it is
                // rolled as the array is built, before P chooses a line.
                Func<string> h = delegate { return hiss[N(hiss.Length)]; };

                Add(ln, P(new[] { "-- kssh -- is this thing on? Receiving strand {SER}...",
                                  "...repeat, this is the archive uplink... do you read? [static]",
                                  "[incoming] ...signal weak... strand {SER} coming through...",
                                  "...bzzt... hello? Anyone? We have a live one..." }));
                // The string is built before X runs, so the filler is picked before the name is
                // filled.
                Add(ln, X("...strand identified: {N}. " + h()));
                // Told only with a recorded kind, so {K} fills.
                if (Has(f.Kind)) Add(ln, X("...kind: {K}... " + h()));
                Para(paras, ln);

                // Example: a buddy that was not born, with element Volt, gets "...the signal reads
                // Volt... it came through " followed by its {nz} phrase; for NO_EL the element
                // part is left out.
                Add(ln, X((born ? "...new life" : "...the signal") + (el < NO_EL ? " reads {E}" : "") + (born ? "... it arrived {nz}..." : "... it came through {nz}...")));
                // Both entries are built before P picks one, so the first one's h() always rolls.
                if (Has(f.Place)) Add(ln, P(new[] { "...origin trace: the {P}... " + h(), "...it came a long way... from the {P}..." }));
                Add(ln, X("...rating: {R}... repeat, {R}... " + h()));
                // Told on a 60% roll when a reason exists.
                if (rs.Length > 0 && C(60)) Add(ln, X("...{RS}... {OD}..."));
                Para(paras, ln);

                // Only the branch matching prov is built, so only its h() call rolls; the born
                // lines drop their parent or GEN parts through P's walk.
                Add(ln, P(prov == BORN ? new[] { "...not a recovery -- a birth... parents {M} and {D}... GEN {G}...", "...not a recovery -- a birth... parents {M} and {D}...", "...not a recovery -- a birth in a vale..." }
                               : prov == SHELF ? new[] { "...released from THE CURATOR's keeping... " + h() + " ...to a new operator..." }
                               : prov == CAPSULE ? new[] { "...arriving sealed... capsule intact... " + h() }
                               : prov == CLOUD ? new[] { "...restoring from backup... everything where it was left... " + h() }
                               : prov == WALL ? new[] { "...taken from the wall... " + h() + " ...new home confirmed..." }
                               : new[] { "...a hand on the glass... humming... it is following the warmth... " + h(), "...uplink lock... compiling... it is waking up..." }));
                // Always told, because nature always has a word; the strongest side is added only
                // when known.
                Add(ln, X("...temperament: {NW}" + (strong >= 0 ? "... strongest side: {SW}" : "") + "..."));
                // Told on an even roll when an ultimate is recorded.
                if (Has(f.Ultimate) && C(50)) Add(ln, X("...warning: carries {U}... " + h()));
                Add(ln, P(new[] { "...signal lost. The rest, it seems, is up to you.", "-- kssh -- end of transmission. Look after it. -- kssh --",
                                  "...the static closes over the rest. Somewhere, a happy beep.", "...transmission ends. Uplink reports: one buddy, delivered safely." }));
                Para(paras, ln);
                return paras;
            }

            /// <summary>A sentence about this buddy turned into a rumour: "It hits hard" becomes
            /// "They say it hits hard". A sentence that opens with the buddy's name or THE CURATOR keeps its
            /// capital. <c>null</c> in, <c>null</c> out.</summary>
            private string They(string s)
            {
                // Null or empty comes back as null, so Add drops it.
                if (string.IsNullOrEmpty(s)) return null;
                // Openers that are lower-cased and given a lead-in.
                var starts = new[] { "It ", "Its ", "The ", "When ", "Nobody ", "Somewhere ", "Before ", "Another " };
                string rest = null;
                // && binds before ||, so the name test needs Has(f.Name) while the THE CURATOR
                // test stands alone; either match keeps the sentence as it is.
                if (Has(f.Name) && s.StartsWith(f.Name, StringComparison.Ordinal) ||
                    s.StartsWith("THE CURATOR", StringComparison.Ordinal)) rest = s;
                else foreach (string k in starts) if (s.StartsWith(k, StringComparison.Ordinal))
                { rest = char.ToLowerInvariant(s[0]) + s.Substring(1); break; }
                // A sentence opening any other way, such as "Out of everything on the wall", is
                // returned unchanged and does not roll.
                if (rest == null) return s;
                var vbs = new[] { "They say", "Some say", "The story goes that", "Everyone agrees", "The oldest buddies swear" };
                // Only a rewritten sentence rolls for its lead-in: "It hits hard" becomes, say,
                // "Everyone agrees it hits hard".
                return vbs[N(vbs.Length)] + " " + rest;
            }

            // -- a legend, seen from outside --------------------------------------------------
            public List<string> Legend()
            {
                var paras = new List<string>();
                var ln = new List<string>();
                Add(ln, P(new[] { "Ask any buddy in the vale about {N}, and you will hear this.",
                                  "The little ones tell a story after dark, and it goes like this.",
                                  "Every vale has its legends. This one is about {N}.",
                                  "Buddies love a tale, and the one about {N} gets told the most.",
                                  "Long ago -- or last week, it depends who is telling it -- there was {N}.",
                                  "Gather round, say the old buddies. This is the tale of {N}." }));
                // Told only at rg 2 or 3.
                if (rg >= 2) Add(ln, P(new[] { "It is one of the big legends -- the kind told in a whisper.", "The young ones go very quiet for this one." }));
                // They passes a null origin through, and Add drops it.
                Add(ln, They(SOrigin()));
                Para(paras, ln);

                Add(ln, They(SNoise()));
                // The kind and reason lines keep their plain voice.
                Add(ln, SKind());
                Add(ln, They(SRarity()));
                Add(ln, SReason());
                Para(paras, ln);

                // Only the first character line is told as rumour; the rest keep their plain
                // voice.
                var an = Character(2);
                if (an.Count > 0)
                {
                    // Character returns no empty entries, so They gives a sentence back here.
                    ln.Add(They(an[0]));
                    for (int i = 1; i < an.Count; i++) ln.Add(an[i]);
                }
                // The place line is a rumour too, told on an even roll.
                if (C(50)) Add(ln, They(SPlace()));
                // Comes after the character lines; it is null for a born buddy.
                Add(ln, SFamily());
                Add(ln, P(new[] { "Whether it is all true, nobody can say. {N} is not telling.",
                                  "The tale grows a little every time it is told. {N} does not seem to mind.",
                                  "The young ones always ask for it again.", "That is the legend. The rest, {N} is still writing.",
                                  "And if you listen very carefully at night, they say, you can still hear the static where it came through." }));
                Para(paras, ln);
                return paras;
            }

            // -- a line-a-day diary: the first day with the buddy ------------------------
            public List<string> Diary()
            {
                var paras = new List<string>();
                var ln = new List<string>();
                // Provenance picks the opener: a birth in the vale or something the uplink found.
                if (prov == BORN) Add(ln, P(new[] { "Day one. There is a baby in the vale today -- {N}!",
                                                    "Dear diary: {M} and {D} have a baby, and its name is {N}.",
                                                    "Dear diary: there is a brand-new buddy in the vale, and its name is {N}." }));
                else Add(ln, P(new[] { "Day one. The uplink found something in the static today, and its name is {N}.",
                                       "Dear diary: I have a new buddy. Its name is {N}, and I think it likes me.",
                                       "First day with {N}. Writing this down so I never forget it.",
                                       "Note to self: today was the day {N} arrived." }));
                // Told only at rg 2 or 3.
                if (rg >= 2) Add(ln, P(new[] { "I had to sit down.", "My hands are still shaking a little." }));
                // The origin told in the operator's voice, by provenance row.
                Add(ln, P(ORIGIN_SAY_OP[prov]));
                Add(ln, SFirst());
                Para(paras, ln);

                // The kind line is skipped when no kind is recorded.
                Add(ln, Has(f.Kind) ? X("The card says it is {aK}. In plain words: {kw}.") : null);
                // Always filled, because {nz} always has a phrase.
                Add(ln, X(born ? "It arrived {nz}." : "The uplink heard it coming {nz}."));
                Add(ln, P(new[] { "Already I can tell: {hb}.", "Things I have noticed: {hb}." }));
                // Two picks from the prose die joined by a space into one line: the rating first,
                // then a remark.
                Add(ln, P(new[] { "The rating says {R}.", "It rates {R}, the card says." })
                        + " " + P(new[] { "I would have said priceless.", "I am pretending to be calm about it.",
                                          "It does not seem to care either way.", "Noted." }));
                Add(ln, SReason());
                Para(paras, ln);

                // Character keeps one or two lines on an even roll.
                ln.AddRange(Character(C(50) ? 2 : 1));
                // The place line is told on a 40% roll.
                if (C(40)) Add(ln, SPlace());
                Add(ln, P(new[] { "Tomorrow I will learn what it likes to eat. Today, I just watched it.",
                                  "It fell asleep before I did. I think that is a good sign.",
                                  "Not sure yet who is looking after whom.", "Best day in a long while.",
                                  "Note: buy more snacks." }));
                Para(paras, ln);
                return paras;
            }

            // -- a memory fragment, recovered from the buddy's dreams ----------------------
            public List<string> Memory()
            {
                var paras = new List<string>();
                var ln = new List<string>();
                Add(ln, P(new[] { "MEMORY FRAGMENT -- recovered from the sleep of {N}.",
                                  "A memory, found while {N} was dreaming:",
                                  "Recovered fragment. Owner: {N}. Condition: fuzzy.",
                                  "THE CURATOR found this one drifting through a dream of {N}, and wrote it down." }));
                // The header closes as its own paragraph before the fragments.
                Para(paras, ln);

                // Fragments, shuffled below, that may split across two paragraphs.
                var bits = new List<string>(5);
                // Without a place a fixed line stands in, so this bit is always present.
                Add(bits, Has(f.Place) ? P(new[] { "...the {P}, wide and quiet, long before any name...",
                                                   "...the {P} at night, and something calling from very far away..." })
                                       : X("...a long dark, and a hum far away..."));
                Add(bits, X("...a {adj} hum somewhere in the static, coming closer..."));
                // The provenance picks the remembered arrival; only the born and recovered cases
                // roll between two lines.
                Add(bits, prov == BORN ? P(new[] { "...two shapes leaning close: {M} and {D}...", "...warmth, and two voices it already knew..." })
                      : prov == SHELF ? X("...a long, patient waiting in THE CURATOR's keeping, and a voice saying it would not be long...")
                      : prov == CAPSULE ? X("...the snug dark inside a capsule, and then a new light...")
                      : prov == CLOUD ? X("...a long fall down a bright wire, home...")
                      : prov == WALL ? X("...a wall of faces, and then one face that chose it...")
                      : P(new[] { "...a hand on the glass, warm, and someone humming...", "...a gentle rocking, a light, and a hand that stayed..." }));
                // Told only with a recorded kind, so {aK} fills.
                if (Has(f.Kind)) Add(bits, X("...knowing, somehow, that it was {aK}..."));
                Add(bits, X("...a voice saying {R}, like a word that mattered..."));
                // The order of fragments is shuffled before the split.
                Shuffle(bits);
                // part of the fragment before the break, the rest after it
                int want = bits.Count > 3 ? 2 + N(2) : bits.Count;
                for (int i = 0; i < want && i < bits.Count; i++) ln.Add(bits[i]);
                Para(paras, ln);
                // Fragments left after the split open the final paragraph, ahead of the closing
                // lines.
                for (int i = want; i < bits.Count; i++) ln.Add(bits[i]);

                // Told on an even roll when a reason exists.
                if (rs.Length > 0 && C(50)) Add(ln, X("...{RS}, and the feeling of being rare..."));
                Add(ln, P(new[] { "The fragment ends there. When {N} woke, it seemed happy.",
                                  "Then the memory blurs, and there is only now.",
                                  "The rest is too faint to read. THE CURATOR has filed it gently.",
                                  "It ends with a yawn." }));
                // The habit line comes after the closing line, on an even roll.
                if (C(50)) Add(ln, SHabit());
                Para(paras, ln);
                return paras;
            }

            // -- a Q&A with THE CURATOR ---------------------------------------------------
            private void QA(List<string> o, string q, string a) { if (q != null && a != null) o.Add("OPERATOR: " + q + "\nTHE CURATOR: " + a); }

            public List<string> Interview()
            {
                // Each entry is one question-and-answer paragraph, and the list is returned as the
                // story.
                var ln = new List<string>();
                // An introduction on a 40% roll.
                if (C(40)) Add(ln, P(new[] { "THE CURATOR agreed to answer a few questions about {N}. It said it had time. It always has time.",
                                             "A short interview, recorded in the archive. The subject: {N}." }));

                // The origin and family answers are joined; a born buddy may be asked about its
                // parents instead.
                QA(ln, P(prov == BORN ? new[] { "Where did {N} come from?", "Who are its parents?" }
                                   : new[] { "Where did {N} come from?", "So how did {N} end up with me?" }), Join2(SOrigin(), SFamily()));

                // One or two topics beyond the origin question.
                int qs = 1 + N(2);
                int asked = 0;
                // Topic order: 0 kind, 1 rarity, 2 character, 3 habits, shuffled the same way as
                // Shuffle.
                var order = new List<int> { 0, 1, 2, 3 };
                for (int i = order.Count - 1; i > 0; i--) { int j = N(i + 1); int t = order[i]; order[i] = order[j]; order[j] = t; }
                // on a rare one, its rarity is the first thing anyone asks about
                if (rg >= 2 && order.Remove(1)) order.Insert(0, 1);

                // Topics are tried in shuffled order until qs questions have been asked.
                foreach (int k in order)
                {
                    if (asked >= qs) break;
                    // The kind topic counts only with a recorded kind, so without one it is passed
                    // over without using up a question.
                    if (k == 0 && Has(f.Kind)) { QA(ln, P(new[] { "What exactly is {N}?", "What kind of buddy is it?" }), Join2(SKind(), C(50) ? SNoise() : SForm())); asked++; }
                    else if (k == 1) { QA(ln, P(new[] { "Is it rare?", "Be honest -- is {N} special?" }), Join2(SRarity(), SReason())); asked++; }
                    else if (k == 2) { var an = Character(2); if (an.Count > 0) { QA(ln, P(new[] { "What is it like?", "Anything I should know?" }), Join(an)); asked++; } }
                    else if (k == 3) { QA(ln, P(new[] { "Does it have any habits?", "What should I expect?" }), Join2(SHabit(), SPlace())); asked++; }
                }
                // Each QA adds one entry; with no intro, the origin and two questions make three,
                // so a closing question is still added, while intro, origin and two questions make
                // four and the interview ends there.
                if (ln.Count < 4)
                {
                    // The pick fixes both the closing question and which answer pool is drawn
                    // from.
                    int pick = N(2);
                    QA(ln, pick == 0 ? "Anything else?" : "Last question -- will it be happy with me?",
                       P(pick == 0 ? new[] { "Only this: look after it, and it will look after you.", "Nothing is lost here. Least of all this one.",
                                             "Just that I am glad it found you." }
                                   : new[] { "It already is. It just will not admit it.", "Ask it yourself. It is listening.", "Give it a day. Then ask me again." }));
                }
                return ln;
            }
            /// <summary>
            /// Joins two optional sentences, giving whichever is present, or null when both are
            /// missing.
            /// </summary>
            private static string Join2(string a, string b) { return a == null ? b : b == null ? a : a + " " + b; }

            // -- archive terminal case file -------------------------------------------------
            public List<string> CaseFile()
            {
                var paras = new List<string>();
                var ln = new List<string>();
                // The header is one string of newline-separated fields.
                var id = new StringBuilder(160);

                id.Append(P(new[] { "CASE FILE {SER}", "ARCHIVE FILE {SER}", "FILE {SER} -- OPEN" }));
                // Tok is called directly, so a missing name still prints "this buddy".
                id.Append('\n').Append(P(new[] { "NAME: ", "SUBJECT: ", "WHO: " })).Append(Tok("N"));
                // aK is only used when a kind is recorded, so it fills; the form follows after a
                // comma when present.
                if (Has(f.Kind)) id.Append('\n').Append(P(new[] { "KIND: ", "WHAT: ", "TYPE: " })).Append(Tok("aK")).Append(Has(f.Form) ? ", " + f.Form : "");
                id.Append('\n').Append(P(new[] { "RATING: ", "RARITY: ", "GRADE: " })).Append(Tok("R"));
                // A born buddy names its parents only when both are recorded.
                string found = prov == BORN ? (Has(f.Mother) && Has(f.Father) ? X("born in a vale to {M} and {D}") : "born in a vale")
                             : prov == SHELF ? "from THE CURATOR's keeping"
                             : prov == CAPSULE ? "arrived in a capsule"
                             : prov == CLOUD ? "brought back from a backup"
                             : prov == WALL ? "found on the wall" : "recovered from the static";
                id.Append('\n').Append(P(new[] { "FOUND: ", "ORIGIN: ", "ARRIVED: " })).Append(found);
                // Told only for a known element, with its adjective after it.
                if (el < NO_EL) id.Append('\n').Append(P(new[] { "ELEMENT: ", "SIGNAL: " })).Append(ELEMENTS[el]).Append(" -- ").Append(EL_ADJ[el]);
                if (Has(f.Place)) id.Append('\n').Append(P(new[] { "FROM: the ", "TRACE: the ", "SEED HOME: the " })).Append(f.Place);
                // The whole header is one entry of ln, so Para later joins it to the notes with a
                // space.
                ln.Add(id.ToString());

                // notes assembled with the sentence builders, at most three
                var obs = new List<string>(4);
                // Notes are taken in this order and cut to three, so the family line shows only
                // when fewer than three came before it.
                Add(obs, SNoise()); Add(obs, SReason()); obs.AddRange(Character(2)); Add(obs, SFamily());
                if (obs.Count > 3) obs.RemoveRange(3, obs.Count - 3);
                // With no notes the header stays in ln and shares the verdict's paragraph.
                if (obs.Count > 0) { ln.Add(P(new[] { "NOTES: ", "OBSERVED: ", "REMARKS: " }) + Join(obs)); Para(paras, ln); }

                Add(ln, P(new[] { "VERDICT: Keep. Obviously.", "VERDICT: Approved for cuddles.",
                                  "VERDICT: Handle with care, and often.", "VERDICT: One of a kind. Case closed.",
                                  "VERDICT: File stays open -- it is still writing its story." }));
                Para(paras, ln);
                return paras;
            }

            // ============================================================================ the tail

            /// <summary>
            /// Which vale it lives in, which nickname it answers to, and whether its life has ended. Added to
            /// the last paragraph when the story already has four or more, otherwise as a paragraph of its own.
            /// </summary>
            public void Tail(List<string> paras, bool firstPerson)
            {
                // The "tail" stream keeps the postscripts' wording independent of the story's
                // prose die.
                var r = new Dice(f.Id, "tail");
                var ln = new List<string>(3);
                // A vale is told only while alive; Where keeps the same rule.
                if (Has(f.Vale) && f.Alive)
                {
                    string[] pool = firstPerson
                        ? new[] { "P.S. These days I live in {V}.", "P.S. Home, for now, is {V}." }
                        : new[] { "These days it lives in {V}.", "Home, for now, is {V}.", "You will find it in {V} most days." };
                    Add(ln, X(pool[r.Next(pool.Length)]));
                }
                // Tok("X") is empty when the nickname is missing or equals the name.
                if (Has(Tok("X")))
                {
                    string[] pool = firstPerson
                        ? new[] { "P.P.S. You call me {X}. I answer to it.", "P.P.S. You named me {X}. I approve." }
                        : new[] { "You call it {X}, and it answers.", "You named it {X}. It approves." };
                    Add(ln, X(pool[r.Next(pool.Length)]));
                }
                if (!f.Alive)
                {
                    string[] pool = firstPerson
                        ? new[] { "THE CURATOR adds: its life has ended, and its log is kept safe.",
                                  "THE CURATOR adds: the log ends here. Nothing is lost -- it keeps every word." }
                        : new[] { "Its life has ended. THE CURATOR keeps its story, as it keeps everything.",
                                  "Its life is over now, but its key remembers it, and so does the archive.",
                                  "It has come to rest. Nothing is lost here -- its story stays." };
                    // Added without X: these lines have no placeholders.
                    Add(ln, pool[r.Next(pool.Length)]);
                }
                if (ln.Count > 0)
                {
                    string tac = Join(ln);
                    // Four or more paragraphs: the postscript joins the last one, so a long
                    // Interview adds it to its last answer; with fewer, it becomes a paragraph of
                    // its own.
                    if (paras.Count >= 4) paras[paras.Count - 1] = paras[paras.Count - 1] + " " + tac;
                    else paras.Add(tac);
                }
            }

            // ============================================================================ the rest of the card

            /// <summary>The card's origin panel: how it came, where its seed is from, its family, its vale, and
            /// whether its life has ended -- each only when the buddy's record holds it.</summary>
            public OriginLine[] Where()
            {
                // The "where" stream keeps the panel's wording independent of the story.
                var r = new Dice(f.Id, "where");
                // Walks a pool the same way P does, but draws from this panel's own die.
                Func<string[], string> pick = delegate (string[] pool)
                {
                    int start = r.Next(pool.Length);
                    for (int k = 0; k < pool.Length; k++)
                    {
                        string s = X(pool[(start + k) % pool.Length]);
                        if (s != null) return s;
                    }
                    return null;
                };
                // Lines are added in panel order: how it came, seed home, family, vale, end of
                // life.
                var o = new List<OriginLine>(4);

                // how it came, by its provenance
                string pv = (f.Provenance ?? "").Trim().ToLowerInvariant();
                string[] fromLines;
                // Switches on the raw provenance word rather than prov, so each word gets its own
                // wording, and starter buddies say so here.
                switch (pv)
                {
                    case "scan": case "recovered": case "recovery":
                        fromLines = new[] { "Recovered from the static by your uplink.", "Scanned in and grown from its seed.",
                                            "Coaxed out of the static, then compiled." }; break;
                    case "born":
                        fromLines = new[] { "Born in a vale.", "Born in a vale -- not found, born.", "A vale baby, born to its parents." }; break;
                    case "capsule":
                        fromLines = new[] { "Arrived in a capsule.", "Came sealed in a capsule.", "Unsealed from a capsule." }; break;
                    case "web code": case "pb capsule":
                        fromLines = new[] { "Redeemed from a capsule code.", "Came in on a capsule code." }; break;
                    case "market": case "bought":
                        fromLines = new[] { "Bought on the market.", "From THE CURATOR's market.", "Picked from the market's shelves." }; break;
                    case "deal":
                        fromLines = new[] { "A market deal.", "Bought as a market deal." }; break;
                    case "curator":
                        fromLines = new[] { "From THE CURATOR's keeping.", "Passed to you by THE CURATOR." }; break;
                    case "pack": case "trove":
                        fromLines = new[] { "Found in a pack.", "Tumbled out of a pack.", "A surprise from a pack." }; break;
                    case "wall":
                        fromLines = new[] { "Found on the wall.", "Taken home from the wall." }; break;
                    case "cloud":
                        fromLines = new[] { "Brought back from your online backup.", "Restored from your account online." }; break;
                    case "starter": case "first":
                        fromLines = new[] { "Your very first buddy.", "The first buddy you ever had." }; break;
                    case "showcase":
                        fromLines = new[] { "A showcase buddy." }; break;
                    // No provenance at all; a buddy with a recorded parent still reads as born.
                    case "":
                        fromLines = born ? new[] { "Born in a vale." }
                                         : new[] { "It has always been here.", "It was here before you started counting." }; break;
                    // An unlisted provenance word gets generic wording unless the buddy was born.
                    default:
                        fromLines = born ? new[] { "Born in a vale." }
                                         : new[] { "Found its way into your archive.", "Came into your archive." }; break;
                }
                // The HOW line is always added first.
                o.Add(new OriginLine { Text = pick(fromLines), Kind = HOW });

                // The seed home is told only with a recorded place; lines with {H} drop without a
                // habitat.
                if (Has(f.Place))
                    o.Add(new OriginLine { Text = pick(born ? new[] {
                        "Its home ground: the {P}, in the {H}.", "It belongs to the {P}.", "From the {P}, in the {H}." } : new[] {
                        "Its seed comes from the {P}, in the {H}.", "Seed home: the {P}.",
                        "Its seed drifted in from the {P}.", "From the {P}, in the {H}." }), Kind = FROM });

                // the family is told for a born buddy, a founder, or a buddy from before families were kept
                string fam = born ? (Has(f.Mother) && Has(f.Father)
                    ? pick(new[] { "Born to {M} and {D} -- GEN {G}.", "Its parents: {M} and {D}. GEN {G}.", "GEN {G}, the child of {M} and {D}.", "Born to {M} and {D}." })
                    : pick(new[] { "GEN {G} -- one generation on from its parents.", "Born, not found." }))
                  : founder ? pick(new[] { "The first of its line -- GEN 0.", "GEN 0: its family starts here.", "A founder -- the first of its family." })
                  : f.Species ? null
                  : pick(new[] { "From before families were kept.", "A buddy of the old kind -- no family record." });
                // Only added when one of the three family cases applied.
                if (fam != null) o.Add(new OriginLine { Text = fam, Kind = FAMILY });

                // a vale is told only while the buddy is alive, as in the tail
                if (Has(f.Vale) && f.Alive)
                    o.Add(new OriginLine { Text = pick(new[] { "Lives in {V} now.", "Home: {V}.", "You will find it in {V}." }), Kind = HOME });

                // The end-of-life line stands in for the vale line, since the vale is told only
                // while alive.
                if (!f.Alive) o.Add(new OriginLine { Text = pick(new[] {
                    "Its life has ended -- its key remembers it.", "At rest now. Nothing is lost here." }), Kind = ENDED });

                // an empty line is never shown; a panel left empty says something true and small instead
                o.RemoveAll(delegate (OriginLine x) { return string.IsNullOrEmpty(x.Text); });
                // Fallback when every line came back empty, so the panel is never empty.
                if (o.Count == 0) o.Add(new OriginLine { Text = "Found its way into your archive.", Kind = HOW });
                return o.ToArray();
            }

            /// <summary>
            /// Captions shared by every buddy.
            /// </summary>
            private static readonly string[] PAN_KEY = {
                "Its one-of-a-kind code -- everything about it grows from this.",
                "Sixty-four characters that make it itself.",
                "The same key always grows the same buddy -- this one.",
                "No other buddy, anywhere, has this key.",
                "Its body, its mind, its moves -- all grown from these characters.",
            };
            /// <summary>
            /// Added to the shared captions only for a born buddy.
            /// </summary>
            private static readonly string[] PANK_BORN = {
                "Made by its own birth -- nobody could ever recover it from the static.",
                "A brand-new key, made the day it was born.",
                "Born, not found: this key never existed before it did.",
            };
            /// <summary>
            /// Added to the shared captions for a buddy that was not born.
            /// </summary>
            private static readonly string[] PANK_FOUND = {
                "Recovered from the static, character by character.",
                "The key the uplink heard in the static.",
            };
            public string KeyCaption()
            {
                // Salted "key", so the caption does not depend on the story or the panel.
                var r = new Dice(f.Id, "key");
                // Shared captions plus the born or found set: eight options for a born buddy,
                // seven otherwise.
                var opts = new List<string>(PAN_KEY);
                if (born) opts.AddRange(PANK_BORN); else opts.AddRange(PANK_FOUND);
                // One draw picks the caption from the combined list.
                return opts[r.Next(opts.Count)];
            }

        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.UI;

namespace Buddies.Cards
{
    /// <summary>
    /// The home taught as a <b>card</b>: the parts a page renders for a buddy's home or den -- its design, its floor
    /// plan, its things, its bed, its taste, its life at home and its firsts.
    /// </summary>
    public static class HomeText
    {
        // --- kinds (render data) and words ---------------------------------
        /// <summary>A line's kind -- <see cref="K_ROW"/>, <see cref="K_PROSE"/>, <see cref="K_GAUGE"/> or
        /// <see cref="K_PLAN"/>.</summary>
        public const int K_ROW = 0, K_PROSE = 1, K_GAUGE = 2, K_PLAN = 3;
        /// <summary>A part's tint: the <b>home</b>, the <b>floor plan</b>, the <b>things</b>, the <b>bed</b>, its
        /// <b>taste</b>, life <b>at home</b> and its <b>firsts</b>.</summary>
        public const int HUE_HOME = 0, HUE_PLAN = 1, HUE_THINGS = 2, HUE_BED = 3, HUE_TASTE = 4, HUE_LIFE = 5, HUE_FIRSTS = 6;
        static readonly string[] GROUP_DETAIL = { "pearl pores, a soft glow and a round door", "shard trims and facets that catch the light", "ember seams and a warm vent", "pixel glyphs, a square door and scan-light trim" };
        static readonly int[] LOVE_KINDS = { 17, 18, 19, 8, 9 };
        /// <summary>The firsts bits the page reads, in order, and the milestone notes each one may have been logged with.</summary>
        static readonly int[] FIRST_BITS = { 1, 2, 8192, 4, 4096, 8, 16, 1024, 32, 64, 512, 2048, 128, 256 };
        /// <summary>
        /// FIRST_NOTES runs in step with FIRST_BITS, one row per bit in the same order. Adding or
        /// moving a bit means moving its notes row with it.
        /// </summary>
        static readonly string[][] FIRST_NOTES =
        {
            new[] { "chose where to live", DenNote(1), DenNote(2), DenNote(3), DenNote(4), DenNote(5) },
            new[] { "set the first piece of its own home" },
            new[] { "helped a friend build its home" },
            new[] { "finished its own home" },
            new[] { "made its bed for the night" },
            new[] { "slept in its own bed for the first time" },
            new[] { "moved its treasures into its home", "decorated its home" },
            new[] { "rearranged its home" },
            new[] { "had a visitor at home" },
            new[] { "visited a friend's home" },
            new[] { "left a gift in a friend's home" },
            new[] { "brought blossoms to a friend's memorial" },
            new[] { "built its first little hut" },
            new[] { "sat by the fire with the others" }
        };

        // --- the data ------------------------------------------------------
        /// <summary>One line of a part: a <see cref="K_ROW"/> (a name and its words), a <see cref="K_PROSE"/> (a sentence),
        /// a <see cref="K_GAUGE"/> (a fill with a caption) or a <see cref="K_PLAN"/> (the home's floor plan).</summary>
        public sealed class Line
        {
            /// <summary>The line's kind.</summary>
            public int Kind;
            /// <summary>A row's name (empty for prose and a plan).</summary>
            public string Label = "";
            /// <summary>A row's words, a sentence, or a gauge's caption.</summary>
            public string Value = "";
            /// <summary>A <see cref="K_GAUGE"/>'s value in [0,1].</summary>
            public double G;
        }

        /// <summary>One gathering of a home's readable parts, with the tint it renders in.</summary>
        public sealed class Part
        {
            /// <summary>The part's heading.</summary>
            public string Title = "";
            /// <summary>The part's tint.</summary>
            public int Hue;
            /// <summary>The part's lines, in order.</summary>
            public readonly List<Line> Lines = new List<Line>();

            /// <summary>Adds a name and its words.</summary>
            public Part Row(string label, string value) { Lines.Add(new Line { Kind = K_ROW, Label = label ?? "", Value = value ?? "" }); return this; }

            /// <summary>Adds a sentence.</summary>
            public Part Prose(string text) { Lines.Add(new Line { Kind = K_PROSE, Value = text ?? "" }); return this; }

            /// <summary>Adds a gauge: a fill in [0,1] (clamped) under a caption.</summary>
            public Part Gauge(string label, double g, string note)
            {
                // The gauge fill is clamped here, so callers may pass ratios outside [0,1], such
                // as too many parts set.
                Lines.Add(new Line { Kind = K_GAUGE, Label = label ?? "", G = g < 0d ? 0d : (g > 1d ? 1d : g), Value = note ?? "" });
                return this;
            }

            /// <summary>Adds the home's floor plan, which reads the home itself (no strings travel with it).</summary>
            public Part Plan() { Lines.Add(new Line { Kind = K_PLAN }); return this; }
        }

        /// <summary>What a home says about itself, in the read's own numbers.</summary>
        public sealed class Facts
        {
            /// <summary>The life is alive.</summary>
            public bool Alive = true;
            /// <summary>The life's home read.</summary>
            public DwellingReport R;
            /// <summary>The life knows how to build.</summary>
            public bool Knows;
            /// <summary>The life's stage index.</summary>
            public int StageIdx;
            /// <summary>Where its home stands, sentence-ready (or "" before one stands).</summary>
            public string Where = "";
            /// <summary>What it's doing right now (or "").</summary>
            public string Now = "";
            /// <summary>The life's valence rows, read for what it loves most.</summary>
            public IList<ValenceRow> Valence;
            /// <summary>The life's log, read for the dates of its firsts; <b>null</b> when the caller has none.</summary>
            public IList<LifeLogEntry> Log;
            /// <summary>Names a buddy id, or <b>null</b> when no names can be read.</summary>
            public Func<string, string> NameOf;
            /// <summary>The page shows a sheet: it stops after the bed.</summary>
            public bool Sheet;
            /// <summary>The found-object facts, or <b>null</b>.</summary>
            public CraftText.Facts Craft;
            /// <summary>The land is wild: a den can be made without building.</summary>
            public bool DenLand;
            /// <summary>The land has only a few spots a home can be built on.</summary>
            public bool FewSpots;
        }

        // --- the story as parts --------------------------------------------

        /// <summary>The home as its readable parts: the home (or den, or why it has none), the craft parts, the floor plan
        /// and things of a home, the taste and the bed; a live page adds life at home and the firsts.</summary>
        public static List<Part> Parts(Facts f)
        {
            var res = new List<Part>();
            if (f == null) return res;
            var r = f.R;
            var p = new Part { Title = "THE HOME", Hue = HUE_HOME }; res.Add(p);
            // With no home report there is nothing more to read, so the page holds just this one
            // part.
            if (r == null) { p.Prose("a home is raised in a vale -- this life has never lived in one."); return res; }
            var craft = f.Craft;
            if (!r.Has) p.Prose(NoHome(f));
            else HomePart(p, f);
            if (craft != null) Add(res, CraftText.SpotPart(craft));
            if (craft != null) Add(res, CraftText.CampPart(craft));
            if (r.Has) {
                // The floor plan draws a built home, so a den never gets one. A sheet also leaves
                // it out.
                if (!f.Sheet && r.Den == 0) res.Add(PlanPart(r));
                if (craft != null) { Add(res, CraftText.ThingsPart(craft)); Add(res, CraftText.YardPart(craft, r.Stage)); }
                res.Add(ThingsPart(r, f.NameOf, craft != null));
            }
            if (craft != null) Add(res, CraftText.TrinketsPart(craft));
            res.Add(TastePart(r, f.Valence));
            if (r.Has) res.Add(BedPart(r));
            // A sheet stops after the bed. Life at home and the firsts belong only to the full
            // page.
            if (f.Sheet) return res;
            if (craft != null) Add(res, CraftText.KnowPart(craft));
            // The life part is added only when at least one of its counters is above zero.
            var life = LifePart(r); if (life.Lines.Count > 0) res.Add(life);
            if (craft != null) Add(res, CraftText.LifePart(craft));
            if (r.Firsts != 0) res.Add(FirstsPart(r, f.Log));
            if (craft != null) Add(res, CraftText.FirstsPart(craft));
            return res;
        }

        /// <summary>
        /// CraftText parts may come back null when they have nothing to show, and those are
        /// skipped.
        /// </summary>
        static void Add(List<Part> res, Part p) { if (p != null) res.Add(p); }

        /// <summary>Why the life has no home of its own yet.</summary>
        public static string NoHome(Facts f)
        {
            if (!f.Alive) return "its life ended before it had a home of its own.";
            // Stage index 2 is the first stage that may found a home, and the sentence names that
            // stage.
            if (f.StageIdx < 2) return "no home yet -- a buddy founds its own from " + UI.Words.Stage(Norvanor.LIFE_STAGES[2]) + " on. a young one may pile little practice huts beside a home it watched go up.";
            if (f.DenLand && !f.Knows) return "no home yet -- it has not learned to build, but in this wild land it needs no building: it can make a den, a cave or a rock overhang a buddy makes its own.";
            // The den fallback is mentioned only where the land allows dens.
            if (f.FewSpots && f.Knows) return "no home yet -- in this wild land a home can only be built on a few flat spots, found by exploring." + (f.DenLand ? " if every spot is taken, it makes a den instead: a cave or a rock overhang a buddy makes its own." : "");
            if (!f.Knows) return "no home yet -- it has not learned to build. a buddy learns by carrying a piece to a structure, or by watching another build; then it chooses a place of its own.";
            // Whether craft facts are present decides which search this describes: with them, a
            // walk over several spots; without them, a free place near its corner.
            if (f.Craft != null) return "no home yet -- it knows building, and will go looking for a place of its own: a few spots across the vale, each walked to and looked over, the one it likes best chosen.";
            return "no home yet -- it knows building, and will choose a place of its own when one is free near its corner of the vale.";
        }

        static void HomePart(Part p, Facts f)
        {
            var r = f.R;
            if (r.Den != 0) { DenPart(p, f); return; }
            p.Row("FORM", FormPhrase(r.Form) + ", of its own design");
            p.Row("DETAIL", Group(r.Group) + " - " + Detail(r.Group));
            p.Row("COLOUR", HueWord(r.Hue) + " - the door, the trim and the glow are the colour of its body");
            p.Row("SIZE", SizeWord(r.Rw) + " - a room is built to its builder's height");
            if (!string.IsNullOrEmpty(f.Where)) p.Row("WHERE", f.Where);
            if (!string.IsNullOrEmpty(f.Now)) p.Row("NOW", f.Now);
            p.Row("STAGE", StageWord(r));
            // A home with no parts reads 0 here, so there is no division by zero.
            p.Gauge("BUILT", r.Parts > 0 ? (double)r.PartsSet / r.Parts : 0d, r.PartsSet + "/" + r.Parts);
            p.Gauge("SKILL", r.Skill / 255d, r.Skill.ToString(CultureInfo.InvariantCulture));
            p.Prose(SkillWords(r.Skill));
            p.Row("BUILT BY", BuiltWith(r.Builders, f.NameOf));
            if (!f.Alive) p.Prose("its life has ended -- the home was left standing as a memorial, its things kept in their places. a friend may bring blossoms to its door.");
        }

        /// <summary>A life that moved into a found spot rather than raising a home: its den, where it is, what it's
        /// doing and its story.</summary>
        static void DenPart(Part p, Facts f)
        {
            var r = f.R;
            p.Row("A DEN", DenPhrase(r.Den));
            if (!string.IsNullOrEmpty(f.Where)) p.Row("WHERE", f.Where);
            if (!string.IsNullOrEmpty(f.Now)) p.Row("NOW", f.Now);
            p.Prose(DenStory(r.Den));
            if (!f.Alive) p.Prose("its life has ended -- its den was left just as it was, its things kept in their places. a friend may bring blossoms to it.");
        }

        /// <summary>A den's title ("... - a cave home").</summary>
        public static string DenPhrase(int kind)
        {
            string words = Hearth.DenWords(kind);
            if (DenKind.IsCave(kind)) return words + " - a cave home";
            // Kind 3 is the one non-cave den described as a tunnel. Every other non-cave kind
            // reads as under the rock.
            if (kind == 3) return words + " - a warm, dark tunnel home";
            return words + " - a home under the rock";
        }

        /// <summary>A den's story line.</summary>
        public static string DenStory(int kind)
        {
            if (!DenKind.IsCave(kind)) return "it found this sheltered spot and made it its own -- no building needed. the rock keeps off the rain and the sun; it makes its bed here, keeps its treasures here and lights its lamp at night.";
            return "it found this cave and made it its own -- no building needed. the rock is its roof and walls; it makes its bed here, keeps its treasures here and lights its lamp at night. you can look inside it like a home.";
        }

        // --- the floor plan ------------------------------------------------
        static Part PlanPart(DwellingReport r)
        {
            var p = new Part { Title = "THE FLOOR PLAN", Hue = HUE_PLAN };
            p.Plan();
            p.Row("WALLS", Many(Walls(r), "wall", "walls") + " standing of " + 7 + " (the eighth side is the door)");
            p.Row("WINDOW", "on the " + (WindowRight(r) ? "right" : "left") + " wall, the painting's place on the other");
            p.Prose("the door is at the foot, the bed at the back. a standing wall is solid, a part not yet raised is a dashed line; each dot is a thing, in its own colour, where it sits -- a gold ring is a gift from a friend, a teal ring a gift from you.");
            return p;
        }

        // --- the home's things ---------------------------------------------
        /// <summary>The home's things in their places, off the bed; a crafter's page leaves out the crafted ones and
        /// calls them treasures.</summary>
        static Part ThingsPart(DwellingReport r, Func<string, string> nameOf, bool craft = false)
        {
            var p = new Part { Title = craft ? "ITS TREASURES" : "ITS THINGS", Hue = HUE_THINGS };
            var keep = new List<DecorItem>();
            // Slots of kind 4 are the bed's, and they are listed under the bed instead. Decor
            // whose slot the form's table does not hold is dropped, so Hearth.SLOTS is never
            // indexed out of range. On a crafter's page, crafted pieces are left out.
            for (int i = 0; i < r.Decor.Count; i++) { DecorItem d = r.Decor[i]; if (SlotOk(r.Form, d.Slot) && Hearth.SLOTS[r.Form][d.Slot].Kind != 4 && (!craft || d.Craft == 0)) keep.Add(d); }
            // Sorting by slot lists the things in room order, not in the order they were placed.
            keep.Sort(delegate(DecorItem a, DecorItem b) { return a.Slot.CompareTo(b.Slot); });
            if (keep.Count == 0) { p.Prose("nothing on its shelves yet -- the treasures it gathers, finds and is given move in as it settles, and it puts each where its own taste says."); return p; }
            int given = 0;
            // Any non-empty giver, the curator included, counts as given. Only pieces with no
            // giver count as its own.
            for (int i = 0; i < keep.Count; i++) if (ByKind(keep[i].By) != 0) given++;
            p.Row("KEEPS", Many(keep.Count, craft ? "treasure" : "thing", craft ? "treasures" : "things") + " - " + (keep.Count - given) + " its own, " + given + " given");
            for (int i = 0; i < keep.Count; i++)
            {
                var d = keep[i];
                p.Row(KindName(d.Kind).ToUpperInvariant(), (d.Var >= 1 ? ItemName(d.Kind, d.Var) + ", " : "") + HueWord(d.Hue) + " - " + Place(r.Form, d.Slot) + (Hearth.Honour(r.Form, d.Slot) ? " - the place of honour" : "") + " - " + Giver(d.By, nameOf));
            }
            return p;
        }

        // --- the bed -------------------------------------------------------
        /// <summary>The life's bed, graded against the softest bed its home's floor can hold.</summary>
        static Part BedPart(DwellingReport r)
        {
            var p = new Part { Title = "ITS BED", Hue = HUE_BED };
            int max = MaxSoft(r.Form);
            // A form with no bed slots has max 0, so the gauge reads empty instead of dividing by
            // zero.
            p.Gauge("SOFTNESS", max > 0 ? (double)r.Softness / max : 0d, r.Softness + "/" + max);
            // A den with nothing laid gets its own bare words. A home's bare words say leaves come
            // once the walls stand, which does not fit a den.
            p.Row("BED", r.Den != 0 && r.Softness <= 0 ? "bare -- nothing laid yet; it brings leaves first" : BedWords(r.Softness, max));
            string laid = BedLaid(r);
            if (laid.Length > 0) p.Row("LAID WITH", laid);
            p.Row("SLEPT IN", r.Nights <= 0 ? "not slept in yet" : Many(r.Nights, "night", "nights"));
            p.Prose("a buddy makes its bed each night before it sleeps, and rests deeper in its own -- the softer the bed, the better. leaves make the base, feathers and blossoms the soft layer.");
            return p;
        }

        static Part TastePart(DwellingReport r, IList<ValenceRow> valence)
        {
            var p = new Part { Title = "ITS TASTE", Hue = HUE_TASTE };
            if (!string.IsNullOrEmpty(r.TasteWords)) p.Prose(r.TasteWords);
            // A TasteColour of 1 means the complement: hue 30 names the colour at 210, "cyan".
            p.Row("OWN COLOUR", HueWord(r.TasteHue) + (r.TasteColour == 1 ? " - it likes best the colour opposite, " + HueWord((r.TasteHue + 180) % 360) : ""));
            p.Row("ORDER", r.TasteOrder == 0 ? "tidy - like with like, hues in a gradient" : "eclectic - kinds and colours mixed and layered");
            p.Row("LOVES", Loves(valence));
            p.Prose("what it loves most takes a place of honour -- the window sill's first place, the middle of the shelf, over the door -- and a gift from its best friend goes beside it. its taste comes from its key; what it loves grows with its life.");
            return p;
        }

        static Part LifePart(DwellingReport r)
        {
            var p = new Part { Title = "LIFE AT HOME", Hue = HUE_LIFE };
            if (r.Built > 0 || r.Fumbled > 0) p.Row("PIECES", Many(r.Built, "piece", "pieces") + " set in a home's walls" + (r.Fumbled > 0 ? " - " + Many(r.Fumbled, "fumble", "fumbles") : ""));
            if (r.Practice > 0) p.Row("PRACTICE", Many(r.Practice, "piece", "pieces") + " piled in practice huts");
            if (r.Arranged > 0) p.Row("REARRANGED", Times(r.Arranged));
            if (r.Visits > 0) p.Row("VISITED", "friends' homes " + Times(r.Visits));
            if (r.Guests > 0) p.Row("HOSTED", Many(r.Guests, "visit", "visits") + " at its own");
            if (r.GiftsGiven > 0) p.Row("GIFTS", Many(r.GiftsGiven, "gift", "gifts") + " left in friends' homes");
            if (r.Tended > 0) p.Row("MEMORIALS", "blossoms laid at a friend's memorial " + Times(r.Tended));
            return p;
        }

        // --- the words -----------------------------------------------------
        /// <summary>A form's name with its article ("a ...").</summary>
        public static string FormPhrase(int form) { return "a " + (form >= 0 && form < HomeForm.NAMES.Length ? HomeForm.NAMES[form] : "home"); }

        /// <summary>A glyph group's name ("plain" for one the table doesn't hold).</summary>
        public static string Group(int g) { return g >= 0 && g < Nature.GROUPS.Length ? Nature.GROUPS[g] : "plain"; }

        /// <summary>Its trim in the page's words ("plain trim" for a group the table doesn't hold).</summary>
        public static string Detail(int g) { return g >= 0 && g < GROUP_DETAIL.Length ? GROUP_DETAIL[g] : "plain trim"; }

        /// <summary>A hue (0-359) as a colour word.</summary>
        public static string HueWord(int hue)
        {
            // Hues outside 0-359 are wrapped first, so -30 reads as 330 ("rose") and 370 as 10
            // ("red").
            hue %= 360; if (hue < 0) hue += 360;
            // Red spans the wrap-around, from 345 up through 14.
            if (hue < 15 || hue >= 345) return "red";
            if (hue < 40) return "orange";
            if (hue < 65) return "gold";
            if (hue < 95) return "lime";
            if (hue < 160) return "green";
            if (hue < 190) return "teal";
            if (hue < 215) return "cyan";
            if (hue < 255) return "blue";
            if (hue < 285) return "violet";
            if (hue < 325) return "magenta";
            return "rose";
        }

        /// <summary>The room's width as a word: the 3.1-3.7 band in thirds.</summary>
        public static string SizeWord(double rw)
        {
            // The room width 3.1-3.7 is mapped to t in [0,1] and cut in thirds: 3.2 gives about
            // 0.17 and reads "snug", 3.4 gives 0.5 and reads "a fair size", 3.6 gives about 0.83
            // and reads "roomy". Widths outside the band still land on the end words, since t is
            // not clamped.
            double t = (rw - 3.1d) / 0.6000000000000001d;
            return t < 1d / 3d ? "snug" : (t < 2d / 3d ? "a fair size" : "roomy");
        }

        /// <summary>How far the home has come.</summary>
        public static string StageWord(DwellingReport r)
        {
            switch (r.Stage) { case 3: return "finished - every part set"; case 2: return "walls up - the roof going on"; case 1: return "walls going up"; default: return "chosen - only its plan, in wire, so far"; }
        }

        /// <summary>Skill as words plus how often a piece still slips: "getting steady - about 1 piece in 3 still slips
        /// from its paws" / "a neat builder - its pieces rarely slip".</summary>
        public static string SkillWords(int skill)
        {
            if (skill < 0) skill = 0; if (skill > 255) skill = 255;
            // Multiplying by 4 before dividing by 256 splits 0-255 into four even bands of 64:
            // 0-63 is band 0, 64-127 band 1, 128-191 band 2, 192-255 band 3.
            int band = skill * 4 / 256;                      // 0 still learning, 1 getting steady, 2 handy, 3 neat
            string level = band == 0 ? "still learning" : (band == 1 ? "getting steady" : (band == 2 ? "handy" : "a neat builder"));
            // The slip chance runs linearly from 0.3 at skill 0 to 0 at skill 255. At skill 128 it
            // is about 0.149, so the words say "about 1 piece in 7".
            double slip = 0.3 * (255 - skill) / 255d;
            // A slip under 0.02 (skill above 238) reads "rarely slip". Otherwise the count is
            // floored at 2, so the words never say "1 piece in 1" (the most it rounds to at skill
            // 0 is 1/0.3, about 3).
            string slipWord = slip >= 0.02 ? "about 1 piece in " + Math.Max(2, (int)Math.Round(1d / slip)).ToString(CultureInfo.InvariantCulture) + " still slips from its paws" : "its pieces rarely slip";
            return level + " - " + slipWord + ". every piece it sets (and every one it sees set) teaches it; crooked pieces and fumbles fade as it learns.";
        }

        /// <summary>Who built the home: its own paws, helped by each known builder's name (else "A BUDDY").</summary>
        public static string BuiltWith(IList<string> builders, Func<string, string> nameOf)
        {
            if (builders == null || builders.Count == 0) return "its own paws";
            var names = new List<string>(builders.Count);
            // A builder whose name cannot be read, or when there is no namer at all, shows as "A
            // BUDDY" instead of an id.
            for (int p = 0; p < builders.Count; p++) { var n = nameOf != null ? nameOf(builders[p]) : null; names.Add(string.IsNullOrEmpty(n) ? "A BUDDY" : n); }
            if (names.Count == 1) return "its own paws, helped by " + names[0];
            // Three builders read "A, B and C". Only the last name is joined with "and".
            return "its own paws, helped by " + string.Join(", ", names.ToArray(), 0, names.Count - 1) + " and " + names[names.Count - 1];
        }

        /// <summary>Where the home stands, sentence-ready, by its distance from the pond's edge.</summary>
        public static string WhereWords(double pondEdgeU)
        {
            if (pondEdgeU < 0d) return "in this vale, away from any water";
            if (pondEdgeU <= 10d) return "by the pond, in this vale";
            if (pondEdgeU <= 30d) return "a short walk from the pond, in this vale";
            return "far from the pond, in this vale";
        }

        /// <summary>How many of a home's seven wall segments stand.</summary>
        public static int Walls(DwellingReport r)
        {
            int n = 0;
            // Segment 0 is not counted. The seven segments 1-7 are walls, and the eighth side is
            // the door, as the plan row says.
            for (int s = 1; s < 8; s++) if (SegSolid(r.Form, r.Mask, s)) n++;
            return n;
        }

        /// <summary>Whether a mask holds segment <b>s</b>'s wall piece on its solid course.</summary>
        public static bool SegSolid(int form, ulong mask, int s)
        {
            if (form < 0 || form >= Hearth.PARTS.Length || s <= 0 || s >= 8) return false;
            var p = Hearth.PARTS[form];
            // Only the first 64 parts can be tested, because the mask is a 64-bit word. The first
            // wall part on the segment's solid course decides the answer.
            for (int i = 0; i < p.Length && i < 64; i++)
                if (p[i].Role == 0 && p[i].Seg == s && p[i].Course == Hearth.SOLID_COURSE[form]) return (mask & (1UL << i)) != 0UL;
            return false;
        }

        /// <summary>Whether the window is on the home's right-hand wall.</summary>
        public static bool WindowRight(DwellingReport r) { return r.Window == Hearth.Dir(r.Door + 4); }

        static bool SlotOk(int form, int slot) { return form >= 0 && form < Hearth.SLOTS.Length && slot >= 0 && slot < Hearth.SLOTS[form].Length; }

        /// <summary>A thing's name, "rare" for a set find.</summary>
        public static string ItemName(int kind, int var)
        {
            // Only kinds 17-19 have rare variants, and any variant of 1 or more counts as rare.
            if (var >= 1 && (kind == 17 || kind == 18 || kind == 19)) return "rare " + WildsText.FindName(kind);
            return KindName(kind);
        }

        /// <summary>A kind's name ("thing" for one the table doesn't hold).</summary>
        public static string KindName(int kind) { return kind >= 0 && kind < Norvanor.KIND_INFO.Length ? Norvanor.KIND_INFO[kind].Name : "thing"; }

        /// <summary>A kind's plural name.</summary>
        public static string KindMany(int kind)
        {
            string name = kind >= 0 && kind < Norvanor.KIND_INFO.Length ? Norvanor.KIND_INFO[kind].Name : "thing";
            // "leaf" is the only irregular plural handled. Every other kind just gets an "s".
            return name == "leaf" ? "leaves" : name + "s";
        }

        /// <summary>A slot's place in the room ("the shelf (2 of 4)", "over the door", "the bed's base").</summary>
        public static string Place(int form, int slot)
        {
            if (!SlotOk(form, slot)) return "somewhere in the room";
            var s = Hearth.SLOTS[form][slot];
            int inGroup = 0;
            for (int i = 0; i < Hearth.SLOTS[form].Length; i++) if (Hearth.SLOTS[form][i].Group == s.Group) inGroup++;
            // The position is counted within the slot's own group: slot Idx 1 in a group of 4
            // reads "2 of 4".
            string of = (s.Idx + 1) + " of " + inGroup;
            switch (s.Kind)
            {
                case 0: return "the shelf (" + of + ")";
                case 1: return "a hook (" + of + ")";
                case 2: return "the window sill (" + of + ")";
                case 3: return "the floor (" + of + ")";
                case 5: return "over the door";
                // Bed slots with Idx 0-1 form the base and 2 up the soft layer. The same split is
                // used in MaxSoft.
                case 4: return s.Idx >= 2 ? "the bed's soft layer" : "the bed's base";
                default: return "the room";
            }
        }

        /// <summary>Who gave a piece: a buddy's name (else "a buddy"), "from you" for the curator, else "its own".</summary>
        public static string Giver(string by, Func<string, string> nameOf)
        {
            int k = ByKind(by);
            if (k == 2) return "from you";
            if (k != 1) return "its own";
            var n = nameOf != null ? nameOf(by) : null;
            return "a gift from " + (string.IsNullOrEmpty(n) ? "a buddy" : n);
        }

        /// <summary>The giver's kind: 0 none, 1 a buddy, 2 the curator.</summary>
        public static int ByKind(string by) { return string.IsNullOrEmpty(by) ? 0 : (by == "curator" ? 2 : 1); }

        // --- the bed's readouts ---------------------------------------------
        /// <summary>The most softness the home's bed slots can hold, or <b>0</b> for a form with none.</summary>
        public static int MaxSoft(int form)
        {
            if (form < 0 || form >= Hearth.SLOTS.Length) return 0;
            int max = 0;
            foreach (var s in Hearth.SLOTS[form])
                if (s.Kind == 4) max += s.Idx < 2 ? HearthTune.Soft(14) : Math.Max(HearthTune.Soft(18), HearthTune.Soft(8));
            return max;
        }

        /// <summary>A bed's words, by how soft it reads against its maximum, in thirds.</summary>
        public static string BedWords(int soft, int max)
        {
            if (soft <= 0) return "bare -- nothing laid yet; leaves come first, once its walls stand";
            if (max <= 0) return "made";
            double r = (double)soft / max;
            return r <= 1d / 3.0 ? "thin - a few leaves" : (r <= 2d / 3.0 ? "soft" : "deep and soft");
        }

        /// <summary>What the bed is laid with, each kind counted once ("2 leaves, a feather") -- empty before the first
        /// one lands.</summary>
        public static string BedLaid(DwellingReport r)
        {
            var kinds = new List<int>();
            var counts = new List<int>();
            for (int i = 0; i < r.Decor.Count; i++)
            {
                DecorItem d = r.Decor[i];
                if (!SlotOk(r.Form, d.Slot) || Hearth.SLOTS[r.Form][d.Slot].Kind != 4) continue;
                int j = kinds.IndexOf(d.Kind);
                // Each kind is counted once, in first-seen order: 2 leaves and 1 feather read "2
                // leaves, a feather".
                if (j < 0) { kinds.Add(d.Kind); counts.Add(1); } else counts[j]++;
            }
            if (kinds.Count == 0) return "";
            var parts = new List<string>(kinds.Count);
            for (int i = 0; i < kinds.Count; i++)
                parts.Add(counts[i] != 1 ? counts[i] + " " + KindMany(kinds[i]) : "a " + KindName(kinds[i]));
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>The kind a life loves most (its highest valence among the loved kinds; ties keep the earlier, a
        /// zero or less counts for none), or -1.</summary>
        public static int LovedKind(IList<ValenceRow> rows)
        {
            if (rows == null) return -1;
            // Best starts at 0, so only a strictly positive valence can win. Ties keep the earlier
            // row, and NaN or infinite values are skipped so they cannot take the top spot.
            int loved = -1; double best = 0d;
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                if (r == null || double.IsNaN(r.V) || double.IsInfinity(r.V)) continue;
                if (Array.IndexOf(LOVE_KINDS, r.Kind) < 0) continue;
                if (r.V > best) { best = r.V; loved = r.Kind; }
            }
            return loved;
        }

        /// <summary>The TASTE card's LOVES line.</summary>
        public static string Loves(IList<ValenceRow> rows)
        {
            int loved = LovedKind(rows);
            return loved < 0 ? "no favourite yet - what it comes to love will take the place of honour" : KindMany(loved) + " most - they take the place of honour";
        }

        // --- words ---------------------------------------------------------
        /// <summary>A count and its noun.</summary>
        public static string Many(int n, string one, string many) { return n + " " + (n == 1 ? one : many); }

        public static string Times(int n) { return n == 2 ? "twice" : n == 1 ? "once" : n + " times"; }

        // --- the life's firsts ----------------------------------------------
        static string DenNote(int kind) { return "found a den " + Hearth.DenWords(kind) + " -- its home"; }

        /// <summary>The home's firsts: those with a logged date newest first, then the undated ones.</summary>
        static Part FirstsPart(DwellingReport r, IList<LifeLogEntry> log)
        {
            var p = new Part { Title = "FIRSTS AT HOME", Hue = HUE_FIRSTS };
            var dated = new List<KeyValuePair<long, int>>();
            var undated = new List<int>();
            var text = new string[FIRST_BITS.Length];
            for (int j = 0; j < FIRST_BITS.Length; j++)
            {
                if ((r.Firsts & FIRST_BITS[j]) == 0) continue;
                LifeLogEntry entry = null;
                var notes = FIRST_NOTES[j];
                // A first may have been logged under any of its notes, for example a den of any
                // kind. The earliest matching entry wins, so the date shown is when the first
                // really happened.
                for (int k = 0; k < notes.Length; k++) { var e = FirstLine(log, notes[k]); if (e != null) { if (entry == null || e.T < entry.T) entry = e; } }
                // A dated row shows the logged note as it was written. An undated one falls back
                // to the first note in its list.
                if (entry != null) { dated.Add(new KeyValuePair<long, int>(entry.T, j)); text[j] = UI.Words.Shown(entry.Note); }
                else { undated.Add(j); text[j] = notes[0]; }
            }
            // Dated firsts sort newest first by log time. Equal times fall back to the FIRST_BITS
            // order, so the order does not change from one build of the page to the next.
            dated.Sort(delegate(KeyValuePair<long, int> a, KeyValuePair<long, int> b) { return a.Key != b.Key ? b.Key.CompareTo(a.Key) : a.Value.CompareTo(b.Value); });
            for (int i = 0; i < dated.Count; i++) p.Row("t " + dated[i].Key, text[dated[i].Value]);
            for (int i = 0; i < undated.Count; i++) p.Row("", text[undated[i]]);
            return p;
        }

        /// <summary>A log's <c>"milestone"</c> entry whose note is <paramref name="note"/>, or <c>null</c>.</summary>
        static LifeLogEntry FirstLine(IList<LifeLogEntry> log, string note)
        {
            if (log == null) return null;
            // Only entries of kind "milestone" count, matched by exact ordinal note text. A null
            // log yields no dates.
            for (int i = 0; i < log.Count; i++) { var e = log[i]; if (e != null && e.Kind == "milestone" && e.Note != null && string.Equals(e.Note, note, StringComparison.Ordinal)) return e; }
            return null;
        }
    }
}

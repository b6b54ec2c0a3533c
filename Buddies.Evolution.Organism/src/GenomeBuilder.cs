/*
 * Assembles an organism's genome as an ordered list of genes whose numbers come from a seed. A few
 * values are read straight from the normalized seed through Rng.Nib, and the rest come from one
 * pseudo-random stream whose state starts from Rng.SeedInt of the seed mixed with a salt. Small
 * factory helpers build each gene kind, and Build appends them in one long sequence where only the
 * count of extra instincts varies, so every draw's position is part of the result. The same seed,
 * salt and nibShift therefore reproduce the same genome. SocietyBlock runs the builder with and
 * without the optional trailing society genes and keeps only the extra tail.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    public static class GenomeBuilder
    {
        /// <summary>
        /// Stage lists given to Mk. ALL holds the single entry "*" and is used by most genes;
        /// BABY_CHILD and LATE name disjoint stages, so a gene can be limited to early or to later
        /// life.
        /// </summary>
        private static readonly string[] ALL = new[] { "*" };
        private static readonly string[] BABY_CHILD = new[] { "baby", "child" };
        private static readonly string[] LATE = new[] { "adolescent", "youth", "adult", "old", "senile" };
        /// <summary>
        /// Shared empty arrays: NONE is the product list of the reaction at the antibody loop, and
        /// EMPTY is the step list for tracts and effectors that carry no rule of their own.
        /// </summary>
        private static readonly int[][] NONE = Array.Empty<int[]>();
        private static readonly SvStep[] EMPTY = Array.Empty<SvStep>();

        /// <summary>
        /// Thin wrappers over GeneHeader so the long build sequence stays readable; organ defaults
        /// to 0 when omitted.
        /// </summary>
        private static GeneHeader Mk(string[] stages, int organ = 0) => GeneHeader.Mk(stages, organ);
        private static GeneHeader CisH(GeneHeader h, int tf, int op, int level) => h.WithCis(tf, op, level);
        private static GeneHeader ScopeH(GeneHeader h, string s) => h.WithScope(s);

        /// <summary>
        /// Each factory below sets Type plus only the fields that gene kind uses; every other field
        /// keeps whatever the Gene type gives it by default.
        /// </summary>
        private static Gene HalfLife(int chem, int hl, GeneHeader h)
            => new() { Type = GeneType.HalfLife, Chem = chem, HalfLife = hl, Header = h };
        private static Gene Initial(int chem, int value, GeneHeader h)
            => new() { Type = GeneType.InitialConcentration, Chem = chem, Value = value, Header = h };
        private static Gene Organ(int id, int lifeForce, int atpDamage, int clockRate, GeneHeader h)
            => new()
            {
                Type = GeneType.Organ,
                Id = id,
                LifeForce = lifeForce,
                AtpDamage = atpDamage,
                ClockRate = clockRate,
                Header = h,
            };
        private static Gene Emitter(string locus, int chem, string mode, int gain, int threshold, GeneHeader h, bool invert = false)
            => new()
            {
                Type = GeneType.Emitter,
                Locus = locus,
                Chem = chem,
                Mode = mode,
                Gain = gain,
                Threshold = threshold,
                FlagInvert = invert,
                Header = h
            };
        private static Gene Reaction(int enz, int[][] inp, int[][] outp, int rate, GeneHeader h)
            => new() { Type = GeneType.Reaction, Enz = enz, In = inp, Out = outp, Rate = rate, Header = h };
        private static Gene Receptor(int chem, string locus, string mode, int threshold, int nominal, int gain, bool reduces, GeneHeader h)
            => new()
            {
                Type = GeneType.Receptor,
                Chem = chem,
                Locus = locus,
                Mode = mode,
                Threshold = threshold,
                Nominal = nominal,
                Gain = gain,
                Reduces = reduces,
                Header = h
            };
        /// <summary>
        /// Every tract built here is marked Plastic, whatever rule it carries.
        /// </summary>
        private static Gene Tract(string src, string dst, int kind, int fanIn, SvStep[] rule, GeneHeader h)
            => new()
            {
                Type = GeneType.BrainTract,
                Src = src,
                Dst = dst,
                Kind = kind,
                FanIn = fanIn,
                Plastic = true,
                SvRule = rule,
                Header = h
            };
        /// <summary>
        /// Instincts always target the "concept" lobe; only the cell, action, chemical and amount
        /// vary.
        /// </summary>
        private static Gene Instinct(int cell, int action, int chem, int amount, GeneHeader h)
            => new()
            {
                Type = GeneType.Instinct,
                Lobe = "concept",
                Cell = cell,
                Action = action,
                Chem = chem,
                Amount = amount,
                Header = h
            };
        private static Gene Appearance(string part, int hue, int value, int pose, GeneHeader h)
            => new() { Type = GeneType.Appearance, Part = part, Hue = hue, Value = value, Pose = pose, Header = h };
        private static Gene Effector(int action, int grad, int dial, int amount, int tf, int threshold, int budget, string src, string dst, SvStep[] rule, GeneHeader h)
            => new()
            {
                Type = GeneType.Effector,
                Action = action,
                Grad = grad,
                Dial = dial,
                Amount = amount,
                Tf = tf,
                Threshold = threshold,
                Budget = budget,
                Src = src,
                Dst = dst,
                SvRule = rule,
                Header = h
            };
        private static Gene Differentiator(int chem, int outc, int gain, GeneHeader h)
            => new() { Type = GeneType.Differentiator, Chem = chem, OutChem = outc, Gain = gain, Header = h };
        private static Gene Ratchet(int chem, int outc, int dir, int rate, GeneHeader h)
            => new() { Type = GeneType.Ratchet, Chem = chem, OutChem = outc, Dir = dir, Rate = rate, Header = h };
        private static Gene Diffusible(int chem, int rate, GeneHeader h)
            => new() { Type = GeneType.Diffusible, Chem = chem, Rate = rate, Header = h };
        private static Gene Stimulus(int stim, int chem, int amount, bool reduces, int vary, int verdict, GeneHeader h)
            => new()
            {
                Type = GeneType.Stimulus,
                Stim = stim,
                Chem = chem,
                Amount = amount,
                Reduces = reduces,
                Vary = vary,
                Verdict = verdict,
                Header = h
            };

        /// <summary>
        /// Holds the one mutable stream state shared by every draw in a Build call; D advances St
        /// by reference, so each call changes every later value.
        /// </summary>
        private sealed class Stream
        {
            public uint St;
            /// <summary>
            /// Returns a value between lo and hi as Rng.StreamInt bounds it, and moves St on as a
            /// side effect.
            /// </summary>
            public int D(int lo, int hi) => Rng.StreamInt(ref St, lo, hi);
        }

        /// <summary>
        /// Turns a flat argument list into pairs, for example P(1, 1, 5, 1) gives [[1, 1], [5, 1]].
        /// Integer division drops an unpaired last element.
        /// </summary>
        private static int[][] P(params int[] flat)
        {
            var r = new int[flat.Length / 2][];
            for (int i = 0; i < r.Length; i++)
                r[i] = new[] { flat[2 * i], flat[2 * i + 1] };
            return r;
        }

        /// <summary>
        /// Builds n random steps, each taking two draws in a fixed order, the op and then the
        /// parameter, so a rule of n steps moves the stream 2n times.
        /// </summary>
        private static SvStep[] RandRule(Stream s, int n)
        {
            var r = new SvStep[n];
            for (int i = 0; i < n; i++)
            {
                int op = s.D(0, 14);
                int p = s.D(0, 255);
                r[i] = new SvStep(op, p);
            }
            return r;
        }

        /// <summary>
        /// Default entry point: the base genome without society genes, using the fixed salt and no
        /// nibble shift.
        /// </summary>
        public static Genome Build(string seedHex) => Build(seedHex, false);

        /// <summary>
        /// Returns only the genes that the society flag adds. Both builds use the same seed, salt
        /// and stream, and the society genes are appended after every base gene, so the first
        /// baseEnd genes of the society build line up with the base build.
        /// </summary>
        public static System.Collections.Generic.List<Gene> SocietyBlock(string seedHex)
        {
            var gs = Build(seedHex, true).Genes;
            // Example: if the base build yields N genes, the society build's genes from index N
            // onward are the society block.
            int baseEnd = Build(seedHex, false).Genes.Count;
            var @out = new System.Collections.Generic.List<Gene>(gs.Count - baseEnd);
            // Each returned gene gets Hid set to 0 and HidEarly cleared before it is added.
            for (int i = baseEnd; i < gs.Count; i++) { var g = gs[i]; g.Hid = 0; g.HidEarly = false; @out.Add(g); }
            return @out;
        }

        /// <summary>
        /// Fixes salt and nibShift for the public overloads and discards the societyStart and
        /// streamEnd outputs.
        /// </summary>
        private static Genome Build(string seedHex, bool society)
        {
            int se; uint rs;
            return Build(seedHex, society, 0x9E3779B9u, 0, out se, out rs);
        }
        /// <summary>
        /// Full builder. salt changes the random stream for the same seed, and nibShift moves which
        /// seed positions the ATP half-life and appearance genes read; sex always reads position 0.
        /// societyStart gives the list index where society genes would begin, and streamEnd gives
        /// the stream state after the last draw.
        /// </summary>
        public static Genome Build(string seedHex, bool society, uint salt, int nibShift, out int societyStart, out uint streamEnd)
        {
            string seed = Rng.NormHex(seedHex);
            // Both inputs count: XOR with a different salt starts a different stream, so every
            // drawn parameter changes while the Nib-read values stay the same.
            var s = new Stream { St = Rng.SeedInt(seed, 4) ^ salt };

            // Chemical indices used throughout; genes refer to chemicals only by these numbers, so
            // renumbering one changes which chemical every gene touches.
            const int ATP = 0, ADP = 1, GLU = 2, LIP = 3, WAS = 4, NUC = 5, PRO = 6, TOX = 7;
            const int REPAIR = 8, AROUSAL = 9, DRIVE = 10, CONTENT = 11, REWARD = 12, SOCIAL = 13, AUX = 14, PLASTIC = 15;
            const int GLYCOGEN = 24, STRESS = 25, HOMEAR = 26, HAND = 27, WC = 28, CV = 29, CA = 30, NEST = 31;
            const int NAd = 16, NAi = 17, TOXIN = 18, SELF = 19, CONTACT = 20, WANY = 21, NCLK = 22, LEARN = 23;

            // Capacity is only a starting size; the list grows if more genes are added.
            var G = new List<Gene>(300);
            G.Add(Initial(ATP, 255, Mk(ALL)));
            G.Add(Initial(ADP, 120, Mk(ALL)));
            G.Add(Initial(NUC, 160, Mk(ALL)));
            G.Add(Initial(GLU, 128, Mk(ALL)));
            // The ATP half-life comes from the seed, not the stream, so it does not move when
            // draws are reordered. Example: a Nib value of 3 gives 6200 + 3 * 220 = 6860.
            G.Add(HalfLife(ATP, 6200 + Rng.Nib(seed, 8 + nibShift) * 220, Mk(ALL)));
            // From here each s.D call takes the next stream value in turn; inserting, removing or
            // reordering any draw shifts every later drawn parameter for a given seed.
            G.Add(HalfLife(ADP, 900 + s.D(0, 240), Mk(ALL)));
            G.Add(HalfLife(NUC, 700 + s.D(0, 200), Mk(ALL)));
            G.Add(HalfLife(GLU, 150 + s.D(0, 40), Mk(ALL)));
            G.Add(HalfLife(PRO, 220 + s.D(0, 120), Mk(ALL)));
            G.Add(HalfLife(LIP, 30 + s.D(0, 40), Mk(ALL)));
            G.Add(HalfLife(WAS, 30 + s.D(0, 40), Mk(ALL)));
            G.Add(HalfLife(TOX, 300 + s.D(0, 200), Mk(ALL)));
            G.Add(HalfLife(REPAIR, 120 + s.D(0, 80), Mk(ALL)));
            G.Add(HalfLife(NAd, 1400 + s.D(0, 400), Mk(ALL)));
            G.Add(HalfLife(NAi, 1400 + s.D(0, 400), Mk(ALL)));
            G.Add(HalfLife(TOXIN, 300 + s.D(0, 200), Mk(ALL)));
            G.Add(HalfLife(WANY, 380 + s.D(0, 120), Mk(ALL)));
            G.Add(HalfLife(CONTACT, 460 + s.D(0, 120), Mk(ALL)));

            // Two organs with ids 0 and 1 and different clock rates; the headers built with organ
            // 1 below tie genes to the second one.
            G.Add(Organ(0, 255, 30 + s.D(0, 30), 3, Mk(ALL)));
            G.Add(Organ(1, 255, 30 + s.D(0, 30), 4, Mk(ALL)));

            // burn is kept in a variable because it is reused near the end, where later stages get
            // an ADP clock emitter of burn - 13.
            int burn = 54 + s.D(0, 10);
            G.Add(Emitter("clock", ADP, "analog", burn, 0, Mk(BABY_CHILD, 1)));
            int restore = 105 + s.D(0, 16);
            G.Add(Emitter("clock", NUC, "analog", restore, 0, Mk(ALL, 1)));
            // Two ADP and one NUC... correction: one unit each of ADP and NUC in, one unit each of
            // GLU and PRO out, as pairs built by P, under enzyme 1 in organ 1.
            G.Add(Reaction(1, P(ADP, 1, NUC, 1), P(GLU, 1, PRO, 1), 120 + s.D(0, 30), Mk(ALL, 1)));

            // These emitters use fixed numbers and draw nothing, so they do not move the stream.
            G.Add(Emitter("glucoseDeficit", NAd, "analog", 100, 150, Mk(ALL)));
            G.Add(Emitter("atpDeficit", NAi, "analog", 80, 170, Mk(ALL)));
            G.Add(Emitter("toxin", TOXIN, "analog", 120, 60, Mk(ALL)));
            G.Add(Emitter("clock", WANY, "analog", 10, 0, Mk(ALL)));
            G.Add(Emitter("clock", CONTACT, "analog", 8, 0, Mk(ALL)));

            G.Add(Receptor(REPAIR, "repair", "analog", 0, 0, 255, false, Mk(ALL)));
            G.Add(Receptor(TOX, "death", "digital", 210, 0, 255, false, Mk(ALL)));

            // brain lobes
            var dims = new[]{ new[]{8,5}, new[]{8,5}, new[]{4,4}, new[]{4,4}, new[]{8,4}, new[]{8,5}, new[]{8,8},
                new[]{16,8}, new[]{4,4}, new[]{16,8}, new[]{4,4}, new[]{4,2}, new[]{4,4} };
            // One lobe gene per entry of Norvanor.LOBES, sized from dims at the same index; dims
            // must have at least as many entries as LOBES.
            for (int d = 0; d < Norvanor.LOBES.Length; d++)
            {
                string initials = Norvanor.LOBES[d];
                var size = dims[d];
                // Four lobes are marked winner-take-all by name; the rest are not.
                bool wta = initials == "attention" || initials == "decision" || initials == "noun" || initials == "verb";
                // Only lobes other than concept, decision and general draw a random rule, three
                // steps or six draws each, so the order of LOBES decides where those draws fall.
                var rule = initials == "concept" ? SvRule.AndRule86()
                         : initials == "decision" || initials == "general" ? SvRule.PassRule()
                         : RandRule(s, 3);
                G.Add(new Gene { Type = GeneType.BrainLobe, LobeId = initials, W = size[0], H = size[1], Wta = wta, SvRule = rule, Header = Mk(ALL) });
            }

            G.Add(Tract("perception", "concept", 0, 3, RandRule(s, 2), Mk(ALL)));
            G.Add(Tract("drive", "concept", 0, 3, RandRule(s, 2), Mk(ALL)));
            G.Add(Tract("concept", "decision", 0, 4, RandRule(s, 3), Mk(ALL)));
            G.Add(Tract("concept", "decision", 1, 4, RandRule(s, 3), Mk(ALL)));
            // Each pair holds an action and a LIP amount; only the target cell is drawn, once per
            // pair.
            var biologicalInst = new[]{ new[]{1, 84}, new[]{3, 120}, new[]{4, 100}, new[]{5, 82} };
            for (int i = 0; i < biologicalInst.Length; i++)
            {
                int cell = s.D(0, 63);
                G.Add(Instinct(cell, biologicalInst[i][0], LIP, biologicalInst[i][1], Mk(ALL)));
            }
            // The count of extra instincts is drawn, and each one takes four more draws, so every
            // later parameter depends on this count as well as on the seed.
            int extraInst = 2 + s.D(0, 3);
            for (int i = 0; i < extraInst; i++)
            {
                int cell = s.D(0, 63);
                int action = s.D(0, 5);
                // A draw of 0 picks LIP, any other value picks WAS.
                int chem = s.D(0, 1) == 0 ? LIP : WAS;
                int amount = 60 + s.D(0, 70);
                G.Add(Instinct(cell, action, chem, amount, Mk(BABY_CHILD)));
            }

            // Appearance comes from seed positions, offset by nibShift, and not from the stream.
            // Example with Nib values of 4, 5 and 2: hue 4 * 22 = 88, value 140 + 5 * 6 = 170,
            // pose 2.
            G.Add(Appearance("body", Rng.Nib(seed, 2 + nibShift) * 22, 140 + Rng.Nib(seed, 3 + nibShift) * 6, Rng.Nib(seed, 5 + nibShift), Mk(ALL)));
            G.Add(Appearance("eye", Rng.Nib(seed, 10 + nibShift) * 22, 180, 0, Mk(ALL)));
            G.Add(Appearance("limb", Rng.Nib(seed, 12 + nibShift) * 22, 120, Rng.Nib(seed, 13 + nibShift), Mk(ALL)));

            G.Add(HalfLife(AROUSAL, 40 + s.D(0, 30), Mk(ALL)));
            G.Add(HalfLife(AUX, 25 + s.D(0, 20), Mk(ALL)));
            G.Add(HalfLife(DRIVE, 2600 + s.D(0, 900), Mk(ALL)));
            G.Add(HalfLife(CONTENT, 2200 + s.D(0, 800), Mk(ALL)));
            G.Add(HalfLife(REWARD, 900 + s.D(0, 500), Mk(ALL)));
            G.Add(HalfLife(SOCIAL, 3200 + s.D(0, 1200), Mk(ALL)));
            G.Add(HalfLife(PLASTIC, 60000 + s.D(0, 20000), Mk(ALL)));
            G.Add(HalfLife(NCLK, 300 + s.D(0, 120), Mk(ALL)));
            // PLASTIC starts at 255 and decays with the long half-life drawn just above.
            G.Add(Initial(PLASTIC, 255, Mk(ALL)));

            G.Add(Emitter("arousal", AROUSAL, "analog", 200 + s.D(0, 55), 40, Mk(ALL)));
            G.Add(Emitter("driveLoad", DRIVE, "analog", 6 + s.D(0, 4), 120, Mk(ALL)));
            G.Add(Emitter("contentment", CONTENT, "analog", 4 + s.D(0, 3), 150, Mk(ALL)));
            G.Add(Emitter("reward", REWARD, "analog", 26 + s.D(0, 12), 10, Mk(ALL)));
            G.Add(Emitter("social", SOCIAL, "analog", 16 + s.D(0, 9), 20, Mk(ALL)));
            G.Add(Emitter("clock", NCLK, "analog", 18 + s.D(0, 8), 0, Mk(ALL)));

            // Several receptors read the same chemical into different loci, and some loci get
            // several chemicals; the reduces flag is true on the ones that push a locus the
            // opposite way.
            G.Add(Receptor(PLASTIC, "plasticity", "analog", 128, 128, 110 + s.D(0, 40), false, Mk(ALL)));
            G.Add(Receptor(REWARD, "plasticity", "analog", 55, 128, 55 + s.D(0, 25), false, Mk(ALL)));
            G.Add(Receptor(DRIVE, "plasticity", "analog", 60, 128, 70 + s.D(0, 30), true, Mk(ALL)));
            G.Add(Receptor(DRIVE, "salience", "analog", 40, 128, 80 + s.D(0, 40), false, Mk(ALL)));
            G.Add(Receptor(DRIVE, "restlessness", "analog", 40, 128, 90 + s.D(0, 40), false, Mk(ALL)));
            G.Add(Receptor(CONTENT, "restlessness", "analog", 40, 128, 70 + s.D(0, 30), true, Mk(ALL)));
            G.Add(Receptor(CONTENT, "salience", "analog", 60, 128, 50 + s.D(0, 30), true, Mk(ALL)));
            G.Add(Receptor(REWARD, "confidence", "analog", 0, 110, 110 + s.D(0, 50), false, Mk(ALL)));
            G.Add(Receptor(SOCIAL, "confidence", "analog", 40, 128, 40 + s.D(0, 30), false, Mk(ALL)));

            G.Add(Tract("noun", "concept", 0, 2, RandRule(s, 2), Mk(ALL)));
            G.Add(Tract("stimulus", "concept", 0, 2, RandRule(s, 2), Mk(ALL)));
            G.Add(Tract("novelty", "concept", 0, 2, RandRule(s, 2), Mk(ALL)));
            G.Add(Tract("episodic", "concept", 0, 2, RandRule(s, 2), Mk(ALL)));
            G.Add(Tract("self", "concept", 0, 2, RandRule(s, 2), Mk(ALL)));
            G.Add(Tract("social", "concept", 0, 2, RandRule(s, 2), Mk(ALL)));
            G.Add(Tract("concept", "general", 0, 3, RandRule(s, 2), Mk(ALL)));
            G.Add(Tract("general", "decision", 0, 3, RandRule(s, 3), Mk(ALL)));
            // The state instinct's cell and amount are drawn in this order, cell first.
            int stateInst = s.D(0, 63);
            int stateAmount = 70 + s.D(0, 30);
            G.Add(Instinct(stateInst, 1, LIP, stateAmount, Mk(ALL)));

            G.Add(Tract("verb", "concept", 0, 2, RandRule(s, 2), Mk(ALL)));
            G.Add(Tract("verb", "decision", 0, 8, RandRule(s, 3), Mk(ALL)));
            G.Add(Tract("verb", "decision", 0, 8, RandRule(s, 3), Mk(ALL)));
            G.Add(HalfLife(LEARN, 260 + s.D(0, 110), Mk(ALL)));
            G.Add(Emitter("learnable", LEARN, "analog", 5 + s.D(0, 4), 0, Mk(ALL)));

            // Transcription-factor chemicals come from Norvanor.TfId, not from the local
            // constants, so their numbers are defined outside this method.
            G.Add(HalfLife(Norvanor.TfId(0), 1200 + s.D(0, 400), Mk(ALL)));
            G.Add(HalfLife(Norvanor.TfId(1), 1200 + s.D(0, 400), Mk(ALL)));
            G.Add(HalfLife(Norvanor.TfId(2), 2600 + s.D(0, 600), Mk(ALL)));
            G.Add(HalfLife(Norvanor.TfId(3), 600 + s.D(0, 240), Mk(ALL)));
            G.Add(HalfLife(Norvanor.TfId(4), 2600 + s.D(0, 600), Mk(ALL)));
            G.Add(Emitter("growthDemand", Norvanor.TfId(0), "analog", 7 + s.D(0, 3), 40, Mk(ALL)));
            G.Add(Emitter("structOpen", Norvanor.TfId(1), "analog", 5 + s.D(0, 3), 0, Mk(ALL)));
            G.Add(Emitter("lifeFrac", Norvanor.TfId(2), "analog", 3 + s.D(0, 2), 0, Mk(ALL)));
            // This emitter carries a cis condition built with tf 1, op 0 and level 120 through
            // WithCis.
            G.Add(Emitter("tf:2", Norvanor.TfId(3), "analog", 14 + s.D(0, 6), 60, CisH(Mk(ALL), 1, 0, 120)));
            G.Add(Emitter("lifeFrac", Norvanor.TfId(4), "analog", 3 + s.D(0, 2), 100, Mk(ALL)));

            // Each effector has its own stage list; only some carry a cis condition, and the one
            // for action 3 has a fixed budget of 255.
            G.Add(Effector(3, 0, 0, 4 + s.D(0, 3), 4, 60, 255, "concept", "general", EMPTY, Mk(new[] { "adult", "old", "senile" })));
            G.Add(Effector(0, 0, 0, 1, 0, 100, 12 + s.D(0, 8), "concept", "concept", EMPTY, Mk(new[] { "adolescent", "youth", "adult" })));
            G.Add(Effector(1, 0, 0, 3, 1, 130, 16 + s.D(0, 8), "concept", "general", EMPTY, CisH(Mk(ALL), 2, 0, 60)));
            // This is the only effector with explicit rule steps; the others use EMPTY.
            G.Add(Effector(2, 0, 0, 8 + s.D(0, 8), 3, 90, 3, "concept", "general", new[] { new SvStep(1, 0), new SvStep(10, 200), new SvStep(21, 96), new SvStep(12, 0) }, Mk(LATE)));

            G.Add(Initial(Norvanor.TfId(6), 136, Mk(ALL)));
            G.Add(HalfLife(Norvanor.TfId(5), 355 + s.D(0, 38), Mk(ALL)));
            G.Add(HalfLife(Norvanor.TfId(6), 1150 + s.D(0, 121), Mk(ALL)));
            G.Add(HalfLife(Norvanor.TfId(7), 112 + s.D(0, 16), Mk(ALL)));
            G.Add(HalfLife(Norvanor.TfId(8), 228 + s.D(0, 24), Mk(ALL)));
            G.Add(HalfLife(Norvanor.TfId(9), 60000 + s.D(0, 5535), Mk(ALL)));
            // The two TfId(5) emitters use the same tf 6 and op 1 in their cis headers but
            // different levels, 51 and 136.
            G.Add(Emitter("clock", Norvanor.TfId(5), "analog", 46 + s.D(0, 4), 0, CisH(Mk(ALL), 6, 1, 51)));
            G.Add(Emitter("tf:5", Norvanor.TfId(5), "digital", 23 + s.D(0, 2), 86, CisH(Mk(ALL), 6, 1, 136)));
            G.Add(Emitter("tf:5", Norvanor.TfId(6), "analog", 33 + s.D(0, 4), 84, Mk(ALL)));
            G.Add(Emitter("daylight", Norvanor.TfId(7), "analog", 66 + s.D(0, 8), 0, Mk(ALL)));
            G.Add(Differentiator(Norvanor.TfId(7), Norvanor.TfId(8), 140 + s.D(0, 20), Mk(ALL)));
            G.Add(Emitter("tf:8", Norvanor.TfId(5), "analog", 190 + s.D(0, 20), 8, Mk(ALL)));
            G.Add(Ratchet(Norvanor.TfId(5), Norvanor.TfId(9), 0, 36 + s.D(0, 8), Mk(ALL)));
            // The final true sets FlagInvert; this emitter also applies only in LATE stages under
            // a tf 9 cis condition.
            G.Add(Emitter("tf:5", NAi, "analog", 5 + s.D(0, 3), 120, CisH(Mk(LATE), 9, 0, 150), true));

            G.Add(HalfLife(Norvanor.TfId(10), 500 + s.D(0, 80), Mk(ALL)));
            G.Add(Diffusible(Norvanor.TfId(10), 96 + s.D(0, 24), Mk(ALL)));
            // ScopeH sets the header scope to "*" on top of the usual header.
            G.Add(Emitter("activity", Norvanor.TfId(10), "analog", 13 + s.D(0, 3), 12, ScopeH(Mk(ALL), "*")));
            G.Add(Effector(1, 1, 0, 3, 10, 20, 10 + s.D(0, 6), "concept", "concept", EMPTY, CisH(Mk(new[] { "youth", "adult", "old", "senile" }), 1, 0, 120)));
            G.Add(HalfLife(GLYCOGEN, 60000 + s.D(0, 5000), Mk(ALL)));
            G.Add(HalfLife(STRESS, 240 + s.D(0, 60), Mk(ALL)));
            G.Add(HalfLife(Norvanor.TfId(11), 40 + s.D(0, 20), Mk(ALL)));
            G.Add(HalfLife(Norvanor.TfId(12), 60 + s.D(0, 20), Mk(ALL)));
            G.Add(HalfLife(Norvanor.TfId(13), 36 + s.D(0, 12), Mk(ALL)));
            G.Add(HalfLife(Norvanor.TfId(14), 300 + s.D(0, 80), Mk(ALL)));
            G.Add(HalfLife(Norvanor.TfId(15), 900 + s.D(0, 200), Mk(ALL)));
            // This emitter and the two reactions below sit in organ 1; the two reactions use the
            // same tf 11 and level 128 but op 0 and op 1.
            G.Add(Emitter("glucose", Norvanor.TfId(11), "digital", 200, 160, CisH(Mk(ALL, 1), 12, 0, 12)));
            G.Add(Reaction(2, P(ADP, 1), P(GLYCOGEN, 1), 26 + s.D(0, 6), CisH(Mk(LATE, 1), 11, 0, 128)));
            G.Add(Reaction(3, P(GLYCOGEN, 1), P(ADP, 1), 30 + s.D(0, 8), CisH(Mk(LATE, 1), 11, 1, 128)));
            G.Add(Emitter("glycogenDeficit", Norvanor.TfId(12), "analog", 46 + s.D(0, 8), 0, CisH(Mk(LATE), 1, 0, 120)));
            G.Add(Differentiator(Norvanor.TfId(12), Norvanor.TfId(13), 150 + s.D(0, 30), CisH(Mk(LATE), 1, 0, 120)));
            G.Add(Emitter("tf:13", NAd, "analog", 54 + s.D(0, 10), 2, CisH(Mk(LATE), 1, 0, 120)));
            G.Add(Emitter("driveWorst", DRIVE, "analog", 22 + s.D(0, 6), 190, CisH(Mk(LATE), 1, 0, 120)));
            // Eight AgId/AbId pairs, three draws per pass, so this loop alone takes 24 draws.
            for (int i = 0; i < 8; i++)
            {
                G.Add(HalfLife(Norvanor.AgId(i), 1500 + s.D(0, 400), Mk(ALL)));
                G.Add(HalfLife(Norvanor.AbId(i), 26000 + s.D(0, 6000), Mk(ALL)));
                // Each AbId chemical gets a small drawn starting amount, between 6 and 6 plus the
                // top of the draw.
                G.Add(Initial(Norvanor.AbId(i), 6 + s.D(0, 10), Mk(ALL)));
            }
            G.Add(Emitter("develop", STRESS, "analog", 13 + s.D(0, 3), 0, CisH(Mk(LATE), 1, 0, 120)));
            G.Add(Emitter("cortisol", STRESS, "analog", 34 + s.D(0, 6), 90, CisH(Mk(LATE), 1, 0, 120), true));
            // Two reactions per pair, also LATE-only with the same cis condition; each pass takes
            // two draws.
            for (int i = 0; i < 8; i++)
            {
                // Inputs: one unit each of the antigen, STRESS and GLYCOGEN; outputs: two units of
                // the antibody and one unit of the antigen.
                G.Add(Reaction(4, P(Norvanor.AgId(i), 1, STRESS, 1, GLYCOGEN, 1), P(Norvanor.AbId(i), 2, Norvanor.AgId(i), 1), 150 + s.D(0, 30), CisH(Mk(LATE), 1, 0, 120)));
                // Four antigen units and one antibody unit go in, and NONE means nothing comes
                // out.
                G.Add(Reaction(5, P(Norvanor.AgId(i), 4, Norvanor.AbId(i), 1), NONE, 190 + s.D(0, 30), CisH(Mk(LATE), 1, 0, 120)));
            }
            G.Add(Emitter("infection", NAi, "analog", 26 + s.D(0, 8), 40, CisH(Mk(LATE), 1, 0, 120)));
            G.Add(Emitter("infection", TOX, "analog", 82 + s.D(0, 8), 200, CisH(Mk(LATE), 1, 0, 120)));
            G.Add(Emitter("infection", Norvanor.TfId(14), "analog", 90 + s.D(0, 20), 0, CisH(Mk(LATE), 1, 0, 120)));
            G.Add(Effector(4, 0, 0, 1, 14, 60, 5 + s.D(0, 3), "concept", "concept", EMPTY, CisH(Mk(LATE), 1, 0, 120)));

            // Receptors on "rate:N" and "clock:1" loci, all in organ 1 and LATE stages.
            G.Add(Receptor(GLU, "rate:1", "analog", 140, 128, 100 + s.D(0, 10), true, Mk(LATE, 1)));
            G.Add(Receptor(ATP, "rate:1", "analog", 0, 128, 32 + s.D(0, 6), true, Mk(LATE, 1)));
            G.Add(Receptor(Norvanor.TfId(14), "rate:1", "analog", 0, 128, 54 + s.D(0, 12), false, Mk(LATE, 1)));
            G.Add(Receptor(ADP, "rate:2", "analog", 170, 128, 170 + s.D(0, 20), false, Mk(LATE, 1)));
            G.Add(Receptor(ADP, "rate:3", "analog", 110, 128, 100 + s.D(0, 20), true, Mk(LATE, 1)));
            G.Add(Receptor(GLU, "rate:3", "analog", 200, 128, 112 + s.D(0, 16), true, Mk(LATE, 1)));
            G.Add(Receptor(Norvanor.TfId(5), "clock:1", "analog", 100, 128, 82 + s.D(0, 16), false, Mk(LATE, 1)));

            // Stimulus genes keyed by stimulus number; several share a number, and each adds one
            // more chemical response to that stimulus.
            G.Add(Stimulus(0, ADP, 255, false, 0, 255, Mk(ALL, 1)));
            G.Add(Stimulus(1, WANY, 255, true, 0, 255, Mk(ALL)));
            G.Add(Stimulus(2, TOXIN, 255, false, 0, 1, Mk(ALL)));
            G.Add(Stimulus(3, WAS, 255, false, 0, 128, Mk(ALL)));
            G.Add(Stimulus(4, STRESS, 255, false, 0, 255, Mk(ALL, 1)));
            // Chemical 80 is given as a literal here, not one of the named constants.
            G.Add(Stimulus(5, 80, 255, false, 1, 1, Mk(ALL, 1)));
            G.Add(Stimulus(6, NAi, 255, true, 0, 128, Mk(ALL)));
            G.Add(Stimulus(7, NAi, 255, false, 0, 128, Mk(ALL)));
            G.Add(Stimulus(8, CONTACT, 255, true, 0, 128, Mk(ALL)));
            // Later stages get a lower ADP burn than the BABY_CHILD emitter. Example: burn 58
            // gives 45.
            G.Add(Emitter("clock", ADP, "analog", burn - 13, 0, Mk(LATE, 1)));
            G.Add(Stimulus(9, LIP, 255, false, 0, 255, Mk(ALL)));
            G.Add(Stimulus(9, SOCIAL, 200, false, 0, 128, Mk(ALL)));
            G.Add(Stimulus(9, AROUSAL, 140, false, 0, 128, Mk(ALL)));
            G.Add(Stimulus(9, CONTACT, 128, true, 0, 128, Mk(ALL)));
            G.Add(Stimulus(10, LIP, 255, false, 0, 255, Mk(ALL)));
            G.Add(Stimulus(10, SOCIAL, 90, false, 0, 128, Mk(ALL)));
            // From here most genes use fixed numbers; the tract rule and society receptor are the
            // remaining draws.
            G.Add(HalfLife(HOMEAR, 900, Mk(ALL)));
            G.Add(Emitter("homeFar", HOMEAR, "analog", 20, 110, Mk(ALL)));
            G.Add(Stimulus(11, HOMEAR, 255, true, 0, 255, Mk(ALL)));
            G.Add(Stimulus(11, WANY, 60, true, 0, 128, Mk(ALL)));
            G.Add(HalfLife(SELF, 200, Mk(ALL)));
            G.Add(HalfLife(HAND, 60, Mk(ALL)));
            G.Add(Emitter("handNear", HAND, "analog", 120, 40, Mk(ALL)));
            G.Add(Emitter("handLoom", SELF, "analog", 40, 60, Mk(ALL)));
            G.Add(Stimulus(12, SELF, 150, false, 0, 1, Mk(ALL)));
            G.Add(Stimulus(12, AROUSAL, 200, false, 0, 128, Mk(ALL)));
            G.Add(Stimulus(13, CONTACT, 170, true, 0, 255, Mk(ALL)));
            G.Add(Stimulus(13, SOCIAL, 90, false, 0, 128, Mk(ALL)));
            // A second drive-to-concept tract, kind 1 this time, with no rule steps.
            G.Add(Tract("drive", "concept", 1, 2, EMPTY, Mk(ALL)));
            G.Add(Stimulus(14, NCLK, 45, true, 0, 220, Mk(ALL)));
            G.Add(Stimulus(14, WANY, 25, true, 0, 128, Mk(ALL)));
            G.Add(HalfLife(WC, 1200, Mk(ALL)));
            G.Add(Emitter("comfortNear", WC, "analog", 9, 60, Mk(ALL)));
            G.Add(Receptor(WC, "confidence", "analog", 40, 128, 40, false, Mk(ALL)));
            G.Add(Receptor(WC, "restlessness", "analog", 40, 128, 40, true, Mk(ALL)));

            G.Add(Stimulus(15, CONTACT, 200, true, 0, 128, Mk(ALL)));
            G.Add(Stimulus(15, SELF, 150, true, 0, 128, Mk(ALL)));
            G.Add(Stimulus(15, SOCIAL, 120, false, 0, 128, Mk(ALL)));
            G.Add(HalfLife(CV, 900, Mk(ALL)));
            G.Add(Emitter("canvasNear", CV, "analog", 10, 60, Mk(ALL)));
            G.Add(Receptor(CV, "restlessness", "analog", 40, 128, 30, true, Mk(ALL)));

            G.Add(Stimulus(16, NCLK, 120, true, 0, 128, Mk(ALL)));
            G.Add(Stimulus(16, SOCIAL, 80, false, 0, 128, Mk(ALL)));
            G.Add(HalfLife(CA, 900, Mk(ALL)));
            G.Add(Emitter("cairnNear", CA, "analog", 10, 60, Mk(ALL)));
            G.Add(Receptor(CA, "restlessness", "analog", 40, 128, 30, true, Mk(ALL)));

            G.Add(Stimulus(17, NCLK, 120, true, 0, 128, Mk(ALL)));
            G.Add(Stimulus(17, SOCIAL, 80, false, 0, 128, Mk(ALL)));
            G.Add(HalfLife(NEST, 900, Mk(ALL)));
            G.Add(Emitter("nestNear", NEST, "analog", 10, 60, Mk(ALL)));
            G.Add(Receptor(NEST, "restlessness", "analog", 40, 128, 30, true, Mk(ALL)));

            G.Add(Stimulus(18, CONTACT, 120, true, 0, 128, Mk(ALL)));
            G.Add(Stimulus(18, NCLK, 120, true, 0, 128, Mk(ALL)));
            G.Add(Stimulus(18, SOCIAL, 80, false, 0, 128, Mk(ALL)));

            // Recorded before the society genes are added, so it equals the base gene count
            // whichever way society is set.
            societyStart = G.Count;
            if (society)
            {
                // The only draw in the society block, so a society build's streamEnd lies one draw
                // past that of a base build with the same inputs.
                G.Add(Receptor(SOCIAL, "social", "analog", 40, 32 + s.D(0, 191), 48, false, Mk(ALL)));
                G.Add(Stimulus(19, LIP, 90, false, 0, 200, Mk(ALL)));
                G.Add(Stimulus(19, SOCIAL, 40, false, 0, 128, Mk(ALL)));
                G.Add(Stimulus(19, WANY, 60, true, 0, 128, Mk(ALL)));
                G.Add(Stimulus(20, LIP, 180, false, 0, 230, Mk(ALL)));
                G.Add(Stimulus(20, SOCIAL, 90, false, 0, 128, Mk(ALL)));
                G.Add(Stimulus(20, NCLK, 80, true, 0, 128, Mk(ALL)));
                G.Add(Stimulus(21, LIP, 255, false, 0, 255, Mk(ALL)));
                G.Add(Stimulus(21, SOCIAL, 160, false, 0, 128, Mk(ALL)));
                G.Add(Stimulus(21, CONTACT, 120, true, 0, 128, Mk(ALL)));
                G.Add(Stimulus(21, WANY, 120, true, 0, 128, Mk(ALL)));
            }
            // The assembled list and metadata go through Genes.SanitizeGenome, and its result is
            // what Build returns.
            var canon = Genes.SanitizeGenome(new Genome
            {
                Meta = new GenomeMeta
                {
                    GenomeVersion = 22, SeedHex = seed,
                    Species = "Vivarium-A",
                    Sex = Norvanor.SEXES[Rng.Nib(seed, 0) % 2],
                },
                Genes = G,
            });
            // s is not passed to SanitizeGenome, so this is the state after the last draw made
            // above.
            streamEnd = s.St;
            return canon;
        }
    }
}

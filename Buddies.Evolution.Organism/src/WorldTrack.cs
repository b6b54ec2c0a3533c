/*
 * Defines the world track's ids: acts 20–25, stimuli 45–51, chemicals from 288, and fifteen world
 * emitter loci. It writes the founder genes for these into slots counted up from 3000, then hands
 * the running slot to Colony and checks the total stays within 3999. Act moves the buddy through
 * World2DStep and records the act in the buddy's WebLife. Alarm, Hunted and Bite also write to
 * WebLife, and ReadLocus and Hidden read it back, so WebLife is the state these paths share. Of
 * the gene-shape hooks, only Colony genes get real handling.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    // The world side: what a buddy can do against predators and weather, and
    // what the world reads off a buddy.
    public static class WorldTrack
    {
        // ---- The vocabulary -------------------------------------------------
        public const int ACT_HIDE = 20, ACT_FLEE = 21, ACT_ALARM = 22, ACT_MOB = 23, ACT_DIG = 24, ACT_MARK = 25;
        /// <summary>
        /// Entry i names act ACT_HIDE + i, and the founder loop builds one act gene per entry with
        /// that action. This order must therefore match the ACT_ constants 20–25.
        /// </summary>
        public static readonly string[] ACT_NAMES = { "hide", "flee", "alarm", "mob", "dig", "mark" };

        public const int STIM_HUNTED = 45, STIM_ALARMED = 46, STIM_STORM = 47, STIM_SEASON = 48, STIM_DEN = 49;
        public const int STIM_BITTEN = 50, STIM_SAFE = 51;
        /// <summary>
        /// Listed in the same order as the stimulus ids 45–51.
        /// </summary>
        public static readonly string[] STIM_NAMES =
            { "hunted", "alarmed", "storm", "season", "den", "bitten", "safe" };

        // Chemical ids 288 + n.
        public const int CHEM_DANGER = 288, CHEM_ALARM = 289, CHEM_PLANT_TOX = 290, CHEM_VENOM = 294,
                         CHEM_TORN = 295, CHEM_FLORA = 296, CHEM_COLD = 297, CHEM_SUPPRESS = 298, CHEM_EASE = 299;
        /// <summary>
        /// Indexed by id minus CHEM_DANGER, so the twelve names cover ids 288–299. Ids 291–293 have
        /// no constant of their own; the founder loop reaches them as CHEM_PLANT_TOX + 1 to + 3.
        /// </summary>
        public static readonly string[] CHEM_NAMES =
        {
            "danger", "alarm", "plant toxin (gut)", "plant toxin (liver)",
            "plant toxin (brain)", "plant toxin (heart)", "venom", "torn",
            "gut flora", "cold", "breeders' scent", "painkiller"
        };

        // locus names: the world's own emitters.
        public static readonly string[] LOCI =
        {
            "w:danger", "w:alarm", "w:meal_tox0", "w:meal_tox1", "w:meal_tox2",
            "w:meal_tox3", "w:meal_med", "w:meal_ease", "w:meal_sweet", "w:cold",
            "w:gift", "w:season", "w:den", "w:suppress", "w:helper"
        };

        private static readonly string[] ALL = { "*" };

        public static string ChemName(int id)
        {
            // For example, id 295 gives k = 7, which is "torn". Id 300 or any id below 288 falls
            // outside the table and comes back as "chemical " followed by the number.
            int k = id - CHEM_DANGER;
            return k >= 0 && k < CHEM_NAMES.Length ? CHEM_NAMES[k] : "chemical " + id;
        }

        // ---- a buddy's web state ------------------------------------------
        public static WebLife LifeOf(Sim sim)
        {
            var st = Wilds.LifeOf(sim);
            // The WebLife is created on first use and stored on the wilds state, so later calls
            // return the same object.
            return st.Web ?? (st.Web = new WebLife());
        }

        private static WebLife Peek(Sim sim) =>
            sim != null && sim.Wilds != null ? sim.Wilds.Web : null;

        // A level that decays linearly with elapsed time, clamped to 0..255.
        private static int Decay(int level, long since, long tick, int rate)
        {
            // A negative since means the level was never set, so the result is 0.
            if (since < 0) return 0;
            // For example, level 200 set at tick 10 with rate 4 gives 200 - 30*4 = 80 at tick 40,
            // and 0 from tick 60 onward.
            long now = level - (tick - since) * rate;
            return now <= 0 ? 0 : now > 255 ? 255 : (int)now;
        }

        // ---- the founder block ----------------------------------------------
        internal static void FounderBlock(FounderBlock b)
        {
            // Each helper call below uses the current slot and then advances it by one. Colony
            // continues from wherever this sequence ends.
            int slot = 3000;

            // chemicals
            Chem(b, slot++, 9, CHEM_DANGER, 20 + b.D(0, 10), 3, 64, 0, 0);
            Chem(b, slot++, 9, CHEM_ALARM, 30 + b.D(0, 10), 3, 64, 0, 0);
            // The four plant-toxin chemicals 290–293 each take their organ value from
            // WildLoci.TOX_TARGETS at the same index.
            for (int i = 0; i < 4; i++)
                Chem(b, slot++, 5, CHEM_PLANT_TOX + i, 120 + b.D(0, 40), 6,
                     WildLoci.TOX_TARGETS[i], 1, 1);
            Chem(b, slot++, 5, CHEM_VENOM, 200 + b.D(0, 40), 6, 8, 2, 0);
            Chem(b, slot++, 8, CHEM_TORN, 150 + b.D(0, 30), 6, 11, 2, 0);
            Chem(b, slot++, 1, CHEM_FLORA, 60 + b.D(0, 20), 8, 64, 0, 0);
            Chem(b, slot++, 8, CHEM_COLD, 20 + b.D(0, 10), 3, 64, 0, 0);
            Chem(b, slot++, 4, CHEM_SUPPRESS, 40 + b.D(0, 20), 5, 64, 0, 0);
            Chem(b, slot++, 5, CHEM_EASE, 80 + b.D(0, 20), 7, 64, 0, 1);

            // emitters — the world's voice, one per receptor family
            Emit(b, slot++, 9, "w:danger", CHEM_DANGER, 180 + b.D(0, 40), 20, 16);
            Emit(b, slot++, 9, "w:alarm", CHEM_ALARM, 180 + b.D(0, 40), 20, 16);
            // The four toxin emitters pair the locus "w:meal_tox" + i with chemical CHEM_PLANT_TOX
            // + i, the same i that ReadLocus parses from the name's last digit.
            for (int i = 0; i < 4; i++)
                Emit(b, slot++, 1, "w:meal_tox" + i, CHEM_PLANT_TOX + i, 100 + b.D(0, 40), 30, 3);
            Emit(b, slot++, 1, "w:meal_med", 8, 100 + b.D(0, 40), 30, 3);
            Emit(b, slot++, 1, "w:meal_ease", CHEM_EASE, 120 + b.D(0, 40), 30, 3);
            Emit(b, slot++, 9, "w:meal_sweet", 3, 50 + b.D(0, 30), 60, 16);
            Emit(b, slot++, 8, "w:cold", CHEM_COLD, 120 + b.D(0, 40), 10, 11);
            Emit(b, slot++, 1, "w:gift", CHEM_FLORA, 140 + b.D(0, 40), 10, 3);
            Emit(b, slot++, 4, "w:suppress", CHEM_SUPPRESS, 120 + b.D(0, 60), 30, 13);

            // reactions
            React(b, slot++, 1, 43, CHEM_FLORA, 42, 30 + b.D(0, 30), 3);
            React(b, slot++, 4, 36, CHEM_SUPPRESS, -1, 20 + b.D(0, 30), 13);
            React(b, slot++, 5, 18, CHEM_EASE, -1, 40 + b.D(0, 40), 0);

            // stims
            Stim(b, slot++, STIM_HUNTED, 19, 100 + b.D(0, 60));
            Stim(b, slot++, STIM_HUNTED, 9, 60 + b.D(0, 40));
            Stim(b, slot++, STIM_ALARMED, 19, 40 + b.D(0, 40));
            Stim(b, slot++, STIM_STORM, 19, 15 + b.D(0, 30));
            Stim(b, slot++, STIM_SEASON, 14, 20 + b.D(0, 40));
            Stim(b, slot++, STIM_DEN, 26, 40 + b.D(0, 40));
            Stim(b, slot++, STIM_DEN, 56, 20 + b.D(0, 40));
            Stim(b, slot++, STIM_BITTEN, 18, 120 + b.D(0, 80)); // a bite hurts
            Stim(b, slot++, STIM_BITTEN, CHEM_TORN, 80 + b.D(0, 60));
            Stim(b, slot++, STIM_BITTEN, 19, 80 + b.D(0, 60));
            Stim(b, slot++, STIM_SAFE, 56, 60 + b.D(0, 40));
            Stim(b, slot++, STIM_SAFE, 3, 20 + b.D(0, 40));

            // act genes, one per act
            for (int i = 0; i < ACT_NAMES.Length; i++)
                b.AddTo(slot++, 11, new Gene { Type = GeneType.Act, Action = ACT_HIDE + i,
                    Gain = 96 + b.D(0, 64), Header = GeneHeader.Mk(ALL, 0) }, false);

            // reflexes
            Reflex(b, slot++, ACT_FLEE, CHEM_DANGER, 1023, 100 + b.D(0, 40), 90 + b.D(0, 40));
            Reflex(b, slot++, ACT_HIDE, CHEM_ALARM, 1023, 90 + b.D(0, 40), 70 + b.D(0, 40));
            Reflex(b, slot++, ACT_ALARM, CHEM_DANGER, 1023, 60 + b.D(0, 50), 50 + b.D(0, 60));
            Reflex(b, slot++, ACT_MOB, CHEM_DANGER, 604, 50 + b.D(0, 50), 110 + b.D(0, 60));
            Reflex(b, slot++, ACT_DIG, CHEM_COLD, 1023, 40 + b.D(0, 40), 110 + b.D(0, 60));
            Reflex(b, slot++, ACT_MARK, 35, 1023, 20 + b.D(0, 30), 150 + b.D(0, 60));
            Colony.FounderBlock(b, ref slot);
            // The last slot used must not exceed 3999. Otherwise the founder block throws rather
            // than running past its range.
            if (slot - 1 > 3999)
                throw new InvalidOperationException(
                    "track B's founder slots ran past SLOT_WORLD_LAST (" + (slot - 1) + ")");
        }

        private static void Chem(FounderBlock b, int slot, int chrom,
            int id, int hl, int cls, int organ, int harm, int taste)
        {
            // Vals layout is { id, hl, 0, organ, harm, cls, 0, taste }.
            b.AddTo(slot, chrom, new Gene { Type = GeneType.Chemical,
                Vals = new[] { id, hl, 0, organ, harm, cls, 0, taste },
                Header = GeneHeader.Mk(ALL, 0) }, false);
        }

        private static void Emit(FounderBlock b, int slot, int chrom,
            string locus, int chem, int gain, int thr, int organ)
        {
            // Gain is capped at 255, and the organ goes into the header rather than into the
            // gene's fields.
            b.AddTo(slot, chrom, new Gene { Type = GeneType.Emitter, Locus = locus,
                Chem = chem, Mode = "analog", Gain = gain > 255 ? 255 : gain,
                Threshold = thr, Header = GeneHeader.Mk(ALL, organ) }, false);
        }

        private static void React(FounderBlock b, int slot, int chrom,
            int a, int cat, int product, int rate, int organ)
        {
            // A product of -1 means there is no product. For example, React(..., 43, CHEM_FLORA,
            // 42, ...) gives In {43,1},{296,1} and Out {42,1},{296,1}, so the catalyst is returned
            // intact.
            int[][] outs = product >= 0 ? new[] { new[] { product, 1 }, new[] { cat, 1 } }
                                        : new[] { new[] { cat, 1 } };
            b.AddTo(slot, chrom, new Gene { Type = GeneType.Reaction,
                In = new[] { new[] { a, 1 }, new[] { cat, 1 } }, Out = outs,
                Rate = rate > 255 ? 255 : rate, Header = GeneHeader.Mk(ALL, organ) }, false);
        }

        private static void Stim(FounderBlock b, int slot, int stim, int chem, int amount)
        {
            // Stimulus genes always go on chromosome 10 with Reduces false and Verdict 128; only
            // Amount varies, capped at 255.
            b.AddTo(slot, 10, new Gene { Type = GeneType.Stimulus, Stim = stim,
                Chem = chem, Amount = amount > 255 ? 255 : amount,
                Reduces = false, Verdict = 128, Header = GeneHeader.Mk(ALL, 0) }, false);
        }

        private static void Reflex(FounderBlock b, int slot,
            int act, int src1, int src2, int gain, int thr)
        {
            // Vals layout is { act, src1, src2, 0, gain, 100, 100, 9, thr }, with thr capped at
            // 250.
            int[] v = { act, src1, src2, 0, gain, 100, 100, 9, thr > 250 ? 250 : thr };
            b.AddTo(slot, 11, new Gene { Type = GeneType.Reflex, Vals = v,
                Header = GeneHeader.Mk(ALL, 0) }, false);
        }

        // ---- the locus surface ------------------------------------------------
        internal static void ReceptorLoci(List<string> l)
        {
        }

        internal static void EmitterLoci(List<string> l)
        {
            // Adds all fifteen names, in the order of LOCI.
            for (int i = 0; i < LOCI.Length; i++) l.Add(LOCI[i]);
        }

        internal static bool ReadLocus(Sim sim, string name, int organIdx, int comp, out double v)
        {
            v = 0;
            World w = sim != null ? sim.World : null;
            ValeShared sh = w != null ? w.Shared : null;
            long tick = sh != null ? sh.Tick : 0;
            WebLife me = Peek(sim);
            switch (name)
            {
                case "w:danger":
                    v = sh != null ? WildAnimals.DangerTo(sh, sim) : 0; return true;
                case "w:alarm":
                    // Takes the larger of two values: the buddy's own alarm level, decaying by 4
                    // per tick, and the strongest scent nearby. For example, an alarm of 255 set
                    // 20 ticks ago reads 175.
                    v = Math.Max(me != null ? Decay(me.Alarm, me.AlarmTick, tick, 4) : 0,
                                 sh != null ? ScentNear(sh, sim) : 0); return true;
                case "w:meal_tox0": case "w:meal_tox1":
                case "w:meal_tox2": case "w:meal_tox3":
                    // The toxin index comes from the last character, so "w:meal_tox2" gives 2. The
                    // locus reads nonzero only when the last meal's MealToxK is that index.
                    int k = name[name.Length - 1] - '0';
                    v = me != null && me.MealToxK == k ? Decay(me.MealTox, me.MealTick, tick, 2) : 0;
                    return true;
                case "w:meal_med":
                    // meal_med and meal_ease share MealMed and differ only in whether MealMedK is
                    // nonzero, so at most one of them reads above 0.
                    v = me != null && me.MealMedK != 0 ? Decay(me.MealMed, me.MealTick, tick, 2) : 0; return true;
                case "w:meal_ease":
                    v = me != null && me.MealMedK == 0 ? Decay(me.MealMed, me.MealTick, tick, 2) : 0; return true;
                case "w:meal_sweet":
                    // Sweetness fades fastest, at 8 per tick.
                    v = me != null ? Decay(me.MealSweet, me.MealTick, tick, 8) : 0; return true;
                case "w:cold":
                    double off = sh != null && sh.Wilds != null ? Wilds.TempOffset(sim) : 0;
                    // Only a negative temperature offset counts, scaled by 8 and capped at 255. An
                    // offset of -5 reads 40, and -40 or lower reads 255.
                    v = off >= 0 ? 0 : Math.Min(255, -off * 8); return true;
                case "w:gift":
                    v = WildGerms.GiftLoad(sim); return true;
                case "w:season":
                    v = sh != null && sh.Wilds != null && sh.Wilds.Web != null
                        ? Climate.PhaseOf(tick) : 0; return true;
                case "w:den":
                    // Reads 255 within 1.2 of the buddy's own den, the same radius that Hidden and
                    // ACT_DIG use.
                    v = me != null && me.Den && sh != null && w != null
                        && Wilds.DistU(sh, w.X, w.Y, me.DenX, me.DenY) <= 1.2 ? 255 : 0; return true;
                case "w:suppress":
                    v = sh != null ? Colony.Suppression(sh, sim) : 0; return true;
                case "w:helper":
                    v = me != null && me.Helper ? 255 : 0; return true;
            }
            return false;
        }

        internal static bool WriteLocus(Sim sim, string name, double value, int organIdx) => false;

        // The sharpest scent within six tiles, 255 at point blank and falling
        // linearly.
        private static double ScentNear(ValeShared v, Sim sim)
        {
            // With no alarm-scent function set, there is no scent to read and the result is 0.
            var f = WildWeb.AlarmScentOf;
            if (f == null || sim.World == null) return 0;
            double best = 0;
            var rs = v.Residents;
            for (int i = 0; i < rs.Count; i++)
            {
                Sim o = rs[i];
                // Skips the buddy itself, dead buddies and buddies in another vale.
                if (o == null || ReferenceEquals(o, sim) || !o.Alive
                    || o.World == null || !ReferenceEquals(o.World.Shared, v)) continue;
                double dd = Wilds.DistU(v, sim.World.X, sim.World.Y, o.World.X, o.World.Y);
                if (dd > 6) continue;
                // Scent falls linearly to 0 at six tiles. For example, a neighbour whose scent is
                // 200 at distance 3 contributes 200 * 0.5 = 100.
                double s = f(o) * (1 - dd / 6.0);
                if (s > best) best = s;
            }
            return best > 255 ? 255 : best;
        }

        // ---- the act ways: what each action does ---------------------------
        internal static void Act(Sim sim, int action, double sp)
        {
            World w = sim.World;
            ValeShared v = w != null ? w.Shared : null;
            // Acts do nothing outside a vale with wilds state.
            if (v == null || v.Wilds == null) return;
            WildsState st = v.Wilds;
            WebLife life = LifeOf(sim);
            double ppx; double ppy;
            // Looks for the nearest predator within 14. When one is found, ppx and ppy hold its
            // position, and several acts below use it.
            bool pred = WildAnimals.NearestPredator(v, w.X, w.Y, 14, out ppx, out ppy);
            switch (action)
            {
                case ACT_HIDE:
                    double hx = 0; double hy = 0;
                    bool sheltr;
                    // The buddy's own den is preferred when it lies within 12; otherwise the
                    // nearest shelter within 14 is used.
                    if (life.Den && Wilds.DistU(v, w.X, w.Y, life.DenX, life.DenY) <= 12)
                    {
                        hx = life.DenX; hy = life.DenY; sheltr = true;
                    }
                    else sheltr = Wilds.NearestShelter(v, w.X, w.Y, 14, out hx, out hy);
                    // Moves at 1.2x speed until within 1.5 of the refuge. Once there, or when no
                    // refuge exists, the buddy marks a hide for 24 rounds where it stands, which
                    // Hidden then honours.
                    if (sheltr && Wilds.DistU(v, w.X, w.Y, hx, hy) > 1.5)
                        World2DStep.Move2D(sim, w, hx - w.X, hy - w.Y, sp * 1.2);
                    else Mark(v, life, ACT_HIDE, 24, w.X, w.Y);
                    break;
                case ACT_FLEE:
                    if (pred)
                    {
                        // Moves away along the line from the predator to the buddy at 1.3x speed.
                        // The 6-round mark points at the predator.
                        World2DStep.Move2D(sim, w, w.X - ppx, w.Y - ppy, sp * 1.3);
                        Mark(v, life, ACT_FLEE, 6, ppx, ppy);
                    }
                    else Safe(v, sim, life);
                    break;
                case ACT_ALARM:
                    Mark(v, life, ACT_ALARM, 8, w.X, w.Y);
                    // The mark is always recorded, but the broadcast needs a predator and a stale
                    // own alarm: never set, older than 60 ticks, or below 200. The check uses the
                    // raw Alarm value, not the decayed one.
                    if (pred && (life.AlarmTick < 0 || v.Tick - life.AlarmTick > 60 || life.Alarm < 200))
                        Alarm(v, sim, life);
                    break;
                case ACT_MOB:
                    if (pred)
                    {
                        // Closes in until within 2.8 of the predator. Mobs is counted on every
                        // call while a predator is near, whether or not the buddy moved.
                        if (Wilds.DistU(v, w.X, w.Y, ppx, ppy) > 2.8) World2DStep.Move2D(sim, w, ppx - w.X, ppy - w.Y, sp);
                        Mark(v, life, ACT_MOB, 12, ppx, ppy);
                        life.Mobs++;
                    }
                    break;
                case ACT_DIG:
                    // No dig happens and no mark is recorded while building is switched off.
                    if (WildSwitch.NoBuilding) break;
                    // A buddy with a den that is away from it walks back toward it instead of
                    // digging.
                    if (life.Den && Wilds.DistU(v, w.X, w.Y, life.DenX, life.DenY) > 1.2)
                    {
                        World2DStep.Move2D(sim, w, life.DenX - w.X, life.DenY - w.Y, sp);
                        break;
                    }
                    // Digs only when the buddy has no den and DenNear reports a negative result
                    // within 3. When Dig succeeds, the current spot becomes the den.
                    if (!life.Den && WildChange.DenNear(v, w.X, w.Y, 3, -1) < 0
                        && WildChange.Dig(v, st, w.X, w.Y, 0, sim.GenomeSeed, 0))
                    {
                        life.Den = true; life.DenX = w.X; life.DenY = w.Y; life.Digs++;
                        BiochemStep.FireStim(sim, STIM_DEN, 1, 0);
                        if (st.Web != null) WildWeb.Interact(v, st, 8, 1);
                    }
                    Mark(v, life, ACT_DIG, 10, w.X, w.Y);
                    break;
                case ACT_MARK:
                    if (st.Web != null)
                    {
                        // Adds 64 to the scent of the buddy's cell, capped at 255, so a cell at
                        // 220 becomes 255.
                        int c = WildWeb.Cell(w.X, w.Y), sm = st.Web.Scent[c] + 64;
                        st.Web.Scent[c] = (byte)(sm > 255 ? 255 : sm);
                    }
                    Mark(v, life, ACT_MARK, 6, w.X, w.Y);
                    life.Marks++;
                    break;
            }
        }

        // Records the act, how many rounds it lasts and where it points.
        private static void Mark(ValeShared v, WebLife L, int act, int rounds, double x, double y)
        {
            // Hidden compares the current round against ActEnd inclusively, so a hide marked at
            // round 10 for 24 rounds counts through round 34.
            L.Act = act; L.ActRound = v.Round; L.ActEnd = v.Round + rounds;
            L.ActX = x; L.ActY = y;
        }

        // Every buddy within fourteen tiles takes a distance-scaled alarm
        // level; everyone but the caller also takes the alarmed stim.
        private static void Alarm(ValeShared v, Sim caller, WebLife L)
        {
            World src = caller.World;
            L.Alarms++;
            if (v.Wilds.Web != null) v.Wilds.Web.Alarms++;
            var rs = v.Residents;
            for (int i = 0; i < rs.Count; i++)
            {
                Sim o = rs[i];
                if (o == null || !o.Alive || o.World == null ||
                    !ReferenceEquals(o.World.Shared, v)) continue;
                double dd = Wilds.DistU(v, src.X, src.Y, o.World.X, o.World.Y);
                if (dd > 14) continue;
                WebLife ol = LifeOf(o);
                // Overwrites rather than raising any earlier alarm. For example, a buddy 7 tiles
                // away gets 127, and the caller itself at distance 0 gets 255.
                ol.Alarm = (int)(255 * (1 - dd / 14.0));
                ol.AlarmTick = v.Tick;
                if (!ReferenceEquals(o, caller)) BiochemStep.FireStim(o, STIM_ALARMED, 1, 0);
            }
        }

        // Hunted -> safe: fires the safe stim once per hunt, when no danger is
        // left.
        private static void Safe(ValeShared v, Sim sim, WebLife L)
        {
            // Returns early unless the buddy has been hunted and not yet made safe since that
            // hunt, with DangerTo at or below 0.
            if (L.HuntedTick < 0 || L.SafeTick >= L.HuntedTick
                || WildAnimals.DangerTo(v, sim) > 0) return;
            // Setting SafeTick makes later flees skip the stim until Hunted moves HuntedTick
            // forward again.
            L.SafeTick = v.Tick;
            L.Escapes++;
            BiochemStep.FireStim(sim, STIM_SAFE, 1, 0);
        }

        // ---- what the world reads off a buddy -------------------------------
        internal static bool Hidden(ValeShared v, Sim r)
        {
            // Uses Peek so that querying a buddy never creates a WebLife for it.
            WebLife L = Peek(r);
            if (L == null || r.World == null) return false;
            if (L.Den && Wilds.DistU(v, r.World.X, r.World.Y, L.DenX, L.DenY) <= 1.2) return true;
            return L.Act == ACT_HIDE && v.Round <= L.ActEnd;
        }

        internal static void Hunted(ValeShared v, Sim r)
        {
            WebLife L = LifeOf(r);
            // For example, a buddy hunted at tick 100 ignores a hunt at tick 150 and refreshes at
            // tick 160.
            if (L.HuntedTick >= 0 && v.Tick - L.HuntedTick < 60) return; // one refresh per beat
            L.HuntedTick = v.Tick;
            if (v.Wilds.Web != null) v.Wilds.Web.BuddyHunts++;
            BiochemStep.FireStim(r, STIM_HUNTED, 1, 0);
        }

        internal static void Bite(ValeShared v, Sim r, WildAnimal a)
        {
            LifeOf(r).BittenTick = v.Tick;
            LifeOf(r).Bites++;
            // The stim strength grows with the animal's P(52) and P(53). For example, 40 and 40
            // give 80 / 160 = 0.5, and the body hook gets P(53) / 160.
            double al = (a.Gen.P(52) + a.Gen.P(53)) / 160.0;
            BiochemStep.FireStim(r, STIM_BITTEN, al, 0);
            BodyTrack.Bitten(r, al,
                a.Gen.P(53) / 160.0, WildKinds.NameOf(a.Kind));
        }

        // The doses a bite leaves: a wound and venom.
        public static void BiteDose(WildAnimal a, out double wound, out double venom)
        {
            // For example, P(52) = 80 gives a wound dose of 2, and P(53) = 12 gives a venom dose
            // of 2.
            wound = a.Gen.P(52) / 40.0;
            venom = a.Gen.P(53) / 6.0;
        }

        // ---- gene shapes: only the colony kind is handled here ---------------
        public static int[] GeneSanitize(GeneType t, int[] v) =>
            t == GeneType.Colony ? Colony.Sanitize(v) : B22Hooks.DefaultSanitize(v);

        /// <summary>
        /// True only when both genes are Colony genes; any other pair never counts as the same
        /// shape.
        /// </summary>
        public static bool GeneSameShape(Gene a, Gene b) =>
            a.Type == GeneType.Colony && b.Type == GeneType.Colony;

        public static int[] GeneMerge(GeneType t, int[] b, int[] o)
        {
            if (t == GeneType.Colony) return Colony.Merge(b, o);
            // Non-colony values are returned as a clone of the first array, and null stays null.
            return b != null ? (int[])b.Clone() : null;
        }

        internal static void GenePoint(
            Allele a,
            GeneRng rng,
            Func<long, int, int> stepAbs,
            MutationRecord rec
        )
        {
            // Other gene types are not mutated; the record's Field is set to "none".
            if (a.Gene.Type == GeneType.Colony) Colony.Point(a, rng, stepAbs, rec);
            else rec.Field = "none";
        }

        internal static void GeneJump(Allele a, GeneRng rng, MutationRecord rec)
        {
            if (a.Gene.Type == GeneType.Colony) Colony.Jump(a, rng, rec);
            else rec.Field = "none";
        }

        public static string GeneText(GeneType t, int[] v)
        {
            if (t == GeneType.Colony) return Colony.Text(v);
            // Non-colony genes get their type name from Norvanor.GENE_TYPES plus a value count,
            // such as "(8 values)", with 0 for null.
            return Norvanor.GENE_TYPES[(int)t] + " (" + (v == null ? 0 : v.Length) + " values)";
        }
    }
}

using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Colony labor: <c>help</c> whether a grown child stays and helps, <c>provision</c> whether
    /// a helper brings its parent's young food, <c>caste</c> how much a short childhood pushes a
    /// child to stay, <c>bud</c> whether a parent's helpers can found a derived group. The
    /// organism's colony gene supplies each rule.
    /// </summary>
    public static class Colony
    {
        /// <summary>The four fields of the colony gene.</summary>
        public const int
            HELP = 0,       // 0..255 — the base push to stay as a helper
            PROVISION = 1,  // 0..255 — the chance out of 256 that a helper gives food
            CASTE = 2,      // 0..255 — how much a short childhood adds to staying
            BUD = 3;        // 0..255 — at and above BUD_LINE a parent's helpers can bud
        /// <summary>
        /// Each colony gene has exactly four fields; Sanitize, Merge and Of all assume this count.
        /// </summary>
        public const int N = 4;

        /// <summary>A grown child stays as a helper when <c>help</c>, plus <c>caste</c> weighted
        /// by its shortness, reaches this.</summary>
        public const int STAY_LINE = 128;        // 0..255

        /// <summary>At and above this a parent's helpers can become a derived group.</summary>
        public const int BUD_LINE = 128;

        /// <summary>Minimum helpers with the parent before a derived group may start.</summary>
        public const int BUD_HELPERS = 2;

        /// <summary>This close a helper's parent suppresses it
        /// (`4.0 - distance`, so 0..4 -> 255..0).</summary>
        public const double SUPPRESS_U = 4.0;

        /// <summary>The shortness points each provisioned feeding takes off.</summary>
        public const int FED_EASE = 12;

        /// <summary>A helper gives food only while its own hunger is below this.</summary>
        public const int PROVISION_HUNGER = 60;

        /// <summary>A young at this hunger or past it is in line for a helper's food.</summary>
        public const int YOUNG_HUNGRY = 100;

        /// <summary>Clamp each field into its range: every field is 0..255.</summary>
        public static int[] Sanitize(int[] v)
        {
            var o = new int[4];
            for (int i = 0; i < 4; i++)
            {
                // A missing or short array fills the absent fields with 0.
                int x = v != null && i < v.Length ? v[i] : 0;
                o[i] = x < 0 ? 0 : x > 255 ? 255 : x;
            }
            return o;
        }

        /// <summary>The average of two colony genes, field by field.</summary>
        public static int[] Merge(int[] b, int[] o)
        {
            var a = Sanitize(b);
            // A null second gene gives back the first one, clamped, with nothing averaged in.
            if (o == null) return a;
            var q = Sanitize(o);
            for (int i = 0; i < 4; i++) a[i] = GeneExpression.Avg(a[i], q[i]);
            return a;
        }

        /// <summary>One point mutation of a colony gene: pick a field and step it by
        /// <paramref name="stepAbs"/> over the 0..255 range, stepping the other way rather than
        /// leave the range; <paramref name="rec"/> is the mutation record this one step fills.</summary>
        internal static void Point(Allele a, GeneRng rng,
                                   Func<long, int, int> stepAbs, MutationRecord rec)
        {
            var gene = a.Gene;
            gene.Vals = Sanitize(gene.Vals);
            int i = rng.Below(N);
            int before = gene.Vals[i];
            int delta = stepAbs(255, a.Degree);
            long v = before + delta;
            // A step that would leave 0..255 is taken the other way; the clamps after it catch a
            // step bigger than the range.
            if (v < 0 || v > 255) v = before - delta;
            if (v < 0) v = 0;
            if (v > 255) v = 255;
            gene.Vals[i] = (int)v;
            rec.Field = FIELD_NAMES[i]; rec.Before = before; rec.After = gene.Vals[i];
        }

        internal static void Jump(Allele a, GeneRng rng, MutationRecord rec)
        {
            var gene = a.Gene;
            gene.Vals = Sanitize(gene.Vals);
            int i = rng.Below(N);
            int before = gene.Vals[i];
            // 255 draws shifted past the old value give 0..255 without it; before 10 and draw 10
            // gives 11.
            int v = rng.Below(255);
            if (v >= before) v++;
            gene.Vals[i] = v;   // uniform over 0..255, never the old value
            rec.Field = FIELD_NAMES[i]; rec.Before = before; rec.After = v;
        }

        /// <summary>The gene's sentence the <c>genetics</c> command echoes.</summary>
        public static string Text(int[] v)
        {
            var c = Sanitize(v);
            return $"colony: help {c[HELP]}, provision {c[PROVISION]}, caste {c[CASTE]}, bud {c[BUD]}";
        }

        /// <summary>A founder's colony gene, its four fields drawn by the founder block.</summary>
        internal static void FounderBlock(FounderBlock b, ref int slot)
        {
            var v = new[] { b.D(0, 140), b.D(40, 160), b.D(0, 90), b.D(0, 140) };
            // Slot 14 and the wildcard header are fixed for every founder's colony gene.
            b.AddTo(slot++, 14, new Gene { Type = GeneType.Colony, Vals = v,
                Header = GeneHeader.Mk(new[] { "*" }, 0) }, false);
        }

        /// <summary>The rule set in force for a sim: its genome's first colony gene, each field
        /// clamped into 0..255, or all zero when it has none. <c>WildSwitch.NoColonies</c>
        /// switches the rules off: every field then reads zero.</summary>
        public static void Of(Sim sim, int[] into)
        {
            for (int i = 0; i < 4; i++) into[i] = 0;
            if (WildSwitch.NoColonies || sim == null || sim.Genome == null) return;
            var genes = sim.Genome.Genes;
            for (int g = 0; g < genes.Count; g++)
            {
                var ge = genes[g];
                if (ge.Type != GeneType.Colony || ge.Vals == null) continue;
                // Only the first colony gene counts; fields it lacks stay 0.
                for (int i = 0; i < 4 && i < ge.Vals.Length; i++)
                    into[i] = ge.Vals[i] < 0 ? 0 : ge.Vals[i] > 255 ? 255 : ge.Vals[i];
                return;
            }
        }
        public static int Get(Sim sim, int field)
        {
            // Reads through the shared TMP buffer, so it is not safe to call from two threads at
            // once.
            Of(sim, TMP);
            return field < 0 || field >= N ? 0 : TMP[field];
        }

        /// <summary>The resident, if any, that bred this one.</summary>
        public static Sim ParentIn(ValeShared v, Sim sim)
        {
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var y = v.Residents[i];
                // The first living resident, other than the sim itself, that the sim's birth
                // record names is returned.
                if (y != null && !ReferenceEquals(y, sim) && y.Alive && ChildOf(y, sim)) return y;
            }
            return null;
        }

        /// <summary>Whether <paramref name="y"/>'s birth record names <paramref name="parent"/>
        /// as its carrier or its sire.</summary>
        public static bool ChildOf(Sim parent, Sim y)
        {
            var rec = y != null && !ReferenceEquals(y, parent) && y.Diploid != null ? y.Diploid.Birth : null;
            // Ids are matched on the parent's GenomeSeed, so a parent with no seed is never
            // anyone's parent.
            return rec != null && parent.GenomeSeed != null
                && (rec.CarrierId == parent.GenomeSeed || rec.SireId == parent.GenomeSeed);
        }

        // ---- staying and helping ---------------------------------------------------

        /// <summary>Turn a grown child into a helper while its parent lives and its rules say
        /// stay. Returns whether it is a helper.</summary>
        public static bool Stays(ValeShared v, Sim sim)
        {
            if (WildSwitch.NoColonies || sim == null || !sim.Alive || sim.LifeStageIdx < 4) return false;
            var L = WorldTrack.LifeOf(sim);
            // An existing helper stays a helper only while its parent lives; the gene is not
            // checked again.
            if (L.Helper) return ParentIn(v, sim) != null;
            var parent = ParentIn(v, sim);
            if (parent == null) return false;
            Of(sim, TMP);
            // The caste field counts in proportion to shortness: caste 200 at shortness 128 adds
            // 100.
            int tot = TMP[HELP] + TMP[CASTE] * Shortness(L) / 255;
            if (tot < STAY_LINE) return false;
            L.Helper = true;
            L.Caste = 1;
            // HelpsAt keys the helper to its parent's seed; BudOf and Provision look it up by
            // that.
            L.HelpsAt = parent.GenomeSeed ?? "";
            return true;
        }

        /// <summary>0..255, how close a helper's parent stands — (4.0 - distance) scaled to u8,
        /// 0 past 4.</summary>
        public static int Suppression(ValeShared v, Sim sim)
        {
            var L = sim != null && sim.Wilds != null ? sim.Wilds.Web : null;
            // Only a helper is ever suppressed.
            if (L == null || !L.Helper || sim.World == null) return 0;
            int best = 0;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var y = v.Residents[i];
                if (y == null || ReferenceEquals(y, sim) || !y.Alive || y.World == null
                    || !ReferenceEquals(y.World.Shared, v) || !ChildOf(y, sim)) continue;
                double d = Wilds.DistU(v, sim.World.X, sim.World.Y, y.World.X, y.World.Y);
                if (d > SUPPRESS_U) continue;
                // Distance 1 gives (3/4)·255 = 191; distance 4 or more gives 0.
                int s = (int)((SUPPRESS_U - d) / SUPPRESS_U * 255);
                if (s > best) best = s;
            }
            return best;
        }

        /// <summary>A mover's rank for dispersal: its help number, and a helper whose parent
        /// lives outranking any bare number.</summary>
        public static int DispersalRank(ValeShared v, Sim sim)
        {
            if (sim == null) return 0;
            var L = sim.Wilds != null ? sim.Wilds.Web : null;
            int r = Get(sim, HELP);
            // Adding 512 puts any helper with a living parent above every bare help value, which
            // is at most 255.
            if (L != null && L.Helper && ParentIn(v, sim) != null) r += 512;
            return r;
        }

        // ---- derived groups ----------------------------------------------------------

        /// <summary>What a derived group's band would be: the living helpers of a parent whose
        /// <c>bud</c> gene is high enough — at least <see cref="BUD_HELPERS"/> of them. Returns
        /// the count and fills <paramref name="into"/>; a 0 return founds nothing.</summary>
        public static int BudOf(ValeShared v, Sim parent, List<Sim> into)
        {
            into.Clear();
            if (WildSwitch.NoColonies || parent == null || !parent.Alive || Get(parent, BUD) < BUD_LINE) return 0;
            string who = parent.GenomeSeed ?? "";
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var y = v.Residents[i];
                var L = y != null && y.Wilds != null ? y.Wilds.Web : null;
                if (L != null && L.Helper && y.Alive && L.HelpsAt == who) into.Add(y);
            }
            // Fewer than BUD_HELPERS clears the list, so callers never see a partial band.
            if (into.Count < BUD_HELPERS) { into.Clear(); return 0; }
            return into.Count;
        }

        /// <summary>A child's shortness: its average hunger while young, less
        /// <see cref="Colony.FED_EASE"/> per provisioned feeding. 0..255.</summary>
        public static int Shortness(WebLife L)
        {
            if (L == null || L.HungerN <= 0) return 0;
            // Each feeding takes off 12 points, the value of FED_EASE; an average hunger of 80
            // with 3 feedings gives 44.
            long s = L.HungerSum / L.HungerN - L.Fed * 12L;
            return s < 0 ? 0 : s > 255 ? 255 : (int)s;
        }

        // ---- provisioning -----------------------------------------------------------

        /// <summary>A helper that is not hungry itself may bring food to its parent's hungriest
        /// young: returns that young's genome seed, or null.</summary>
        public static string Provision(ValeShared v, Sim sim, int objId)
        {
            if (WildSwitch.NoColonies || sim == null) return null;
            var L = sim.Wilds != null ? sim.Wilds.Web : null;
            // A helper at or past PROVISION_HUNGER keeps its food.
            if (L == null || !L.Helper || sim.Chem[16] >= PROVISION_HUNGER) return null;
            int prov = Get(sim, PROVISION);
            if (prov <= 0) return null;
            // the provision number out of 256 is the chance to give, per object and round.
            if ((int)(Wilds.H(v, 0xC01Au ^ (uint)objId, (uint)v.Round) & 0xFFu) >= prov) return null;
            Sim parent = null;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var y = v.Residents[i];
                if (y != null && y.Alive && y.GenomeSeed == L.HelpsAt)
                {
                    parent = y;
                    break;
                }
            }
            if (parent == null) return null;
            // the parent's young (newborn or nurse), the hungriest.
            Sim give = null;
            // Starting at YOUNG_HUNGRY means a young below that is never picked; among ties the
            // later in the roster wins.
            double worst = YOUNG_HUNGRY;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var y = v.Residents[i];
                if (y == null || ReferenceEquals(y, sim) || !y.Alive
                    || y.LifeStageIdx > 1 || !ChildOf(parent, y)) continue;
                double h = y.Chem[16];
                if (h >= worst) { worst = h; give = y; }
            }
            if (give == null) return null;
            return give.GenomeSeed;   // the candidate's seed; the giving itself is the caller's
        }

        /// <summary>A young was fed by a helper: the young's fed count rises, and a helper
        /// <c>giver</c> counts the tending and the web hears it.</summary>
        public static void Fed(ValeShared v, Sim giver, Sim young)
        {
            if (young == null) return;
            WorldTrack.LifeOf(young).Fed++;
            var g = giver != null && giver.Wilds != null ? giver.Wilds.Web : null;
            if (g != null && g.Helper)
            {
                g.Tended = g.Tended + 1;
                WildsState W = v != null ? v.Wilds : null;
                // Only a giver that is a helper counts the tending and is heard by the web.
                if (W != null && W.Web != null) WildWeb.Interact(v, W, 10, 1);
            }
        }

        /// <summary>Round maintenance, once: every young resident's hunger joins its profile;
        /// a grown helper whose parent is gone is released, and other grown residents try the
        /// stay check. In roster order.</summary>
        internal static void Round(ValeShared v)
        {
            if (WildSwitch.NoColonies) return;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var y = v.Residents[i];
                if (y == null || !y.Alive) continue;
                if (y.LifeStageIdx <= 1)   // a newborn or a nurse: its hunger profile
                {
                    var L = WorldTrack.LifeOf(y);
                    // Each round's hunger is clamped into 0..255 before it joins the sum, which
                    // keeps Shortness in range.
                    L.HungerSum += (long)Math.Min(255.0, Math.Max(0, (double)y.Chem[16]));
                    L.HungerN++;
                }
                else if (y.LifeStageIdx >= 4)   // grown
                {
                    var L = y.Wilds != null ? y.Wilds.Web : null;
                    if (L != null && L.Helper)
                    {
                        // the parent is gone: the helper is released.
                        if (ParentIn(v, y) == null)
                        {
                            L.Helper = false; L.Caste = 0; L.HelpsAt = "";
                        }
                    }
                    else if (y.Wilds != null && y.Wilds.Web != null || ParentIn(v, y) != null)
                    {
                        // Stays checks the parent and rules itself, so a grown resident without
                        // either is left as it is.
                        Stays(v, y);
                    }
                }
            }
        }

        public static readonly string[] FIELD_NAMES = { "help", "provision", "caste", "bud" };
        /// <summary>
        /// A single buffer shared by Of and Get; a nested call overwrites it.
        /// </summary>
        private static readonly int[] TMP = new int[N];   // the rule buffer (single-threaded valley)
    }
}

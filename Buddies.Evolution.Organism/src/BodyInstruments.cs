/*
 * Measures a founder's body by running the ordinary biotick and reading what the plan declares,
 * and audits which source files write body state. PortAudit scans text only and touches no
 * simulation. Every marker (Closure aside) starts from Founder, advances with Run and reads organ
 * levels through Stl, so each test is a fresh, repeatable sim built from the seed string. Closure
 * works on the compiled plan alone: it builds reaction, emitter and rebuild entries and prunes
 * them to a self-sustaining fixed point. The outputs are [PORT], [CLOSURE], [REGEN], [PERTURB],
 * [D1]-[D4] and [ORGANELLE] text lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The body's measurement renderers and the ownership audit.  No
    /// simulation logic lives here.  The instruments run the same
    /// Step.StepBiotick every founder runs, measure what the plan declares,
    /// and itemise the body writes found in source files outside a written
    /// table of owners.
    /// </summary>
    public static class BodyInstruments
    {
        // --- the ownership table: source files allowed to write body state ---
        private static readonly string[] OWN = { "Body", "Hurt", "B22Body", "Biochem",
            "Immune", "Link", "Form", "Contest",
            "World2DNature",                       // World2DNature.cs: the world-2D nature fields
            "Step.cs", "Sim.cs", "Serialize.cs",
            "Breeding.cs"
        };

        // Everywhere the body's real state gets written, somewhere else.
        private static readonly string[] WRITES = { ".OrganLF[", "Body.Damage(", ".LT[",
            "Chem[BodyChem.BLOOD]", ".Wounds.Add(", ".Injury =" };

        /// <summary>
        /// Every *.cs in the directory that writes body state outside the
        /// owners table, itemised as [PORT] lines and counted.
        /// </summary>
        public static string PortAudit(string dir)
        {
            StringBuilder sb = new StringBuilder();
            int writesTotal = 0, files = 0;
            string[] all = Directory.GetFiles(dir, "*.cs");
            // Ordinal sorting makes the report order independent of the file system's listing
            // order, so two runs over the same directory give identical text.
            Array.Sort(all, StringComparer.Ordinal);
            for (int f = 0; f < all.Length; f++)
            {
                string name = Path.GetFileName(all[f]);
                bool owned = false;
                for (int i = 0; i < OWN.Length; i++)
                    if (name.StartsWith(OWN[i], StringComparison.Ordinal)) owned = true;
                if (owned) continue;
                // Only files outside the owners table are counted, which is the figure the summary
                // line reports as files read.
                files++;
                string[] lines = File.ReadAllLines(all[f]);
                // Each line yields at most one hit, because the inner loop breaks on the first
                // matching pattern. A line that mentions TryGetValue is skipped for every pattern,
                // even if it also writes.
                for (int i = 0; i < lines.Length; i++)
                    for (int w = 0; w < WRITES.Length; w++)
                        if (lines[i].IndexOf(WRITES[w], StringComparison.Ordinal) >= 0
                            && lines[i].IndexOf("TryGetValue", StringComparison.Ordinal) < 0)   // a getter is a read, not a write
                        {
                            writesTotal++;
                            // Line numbers are reported 1-based to match an editor, hence i + 1.
                            sb.Append("[PORT] ").Append(name).Append(':').Append(i + 1)
                              .Append(' ').Append(WRITES[w]).Append('\n');
                            break;
                        }
            }
            sb.Append("[PORT] ").Append(files).Append(" files outside the body read, ")
              .Append(writesTotal).Append(" body writes found (each must be a post to THE SKIN"
              + " or a named legacy path)\n");
            return sb.ToString();
        }

        /// <summary>Founder genome for a seed, built into a live sim.</summary>
        public static Sim Founder(string seed)
        {
            return DiploidLife.NewSim(Founders.Build(seed, false, true, true, true, true));
        }
        private static void Run(Sim s, int n)
        {
            // The run stops early once the sim dies, so a caller can get fewer than n ticks and
            // must check Alive itself.
            for (int i = 0; i < n && s.Alive; i++) Step.StepBiotick(s);
        }
        private static double Stl(Sim s, int id)
        {
            // A missing organ reads as -1, so callers can tell "absent" apart from "present at
            // zero".
            double v; return s.OrganLF.TryGetValue(id, out v) ? v : -1;
        }

        /// <summary>The [CLOSURE] lines: the maximal self-maintaining set of
        /// reactions, and which organs it rebuilds.</summary>
        public static string Closure(DiploidGenome d)
        {
            BiochemPlan p = BiochemPlan.Compile(GeneExpression.Express(d));
            // Chemical ids occupy slots below OB, and organ o is given its own slot OB + o, so
            // chemicals and organs share one availability array of OB + 64 entries.
            int OB = 512;
            List<int[]> inL = new List<int[]>(), outL = new List<int[]>(), actL = new List<int[]>();
            List<string> src = new List<string>();
            for (int i = 0; i < p.Reactions.Count; i++)
            {
                BioReaction r = p.Reactions[i];
                inL.Add(Ids(r.In)); outL.Add(Ids(r.Out));
                // A reaction is catalysed by the organ it lives in, so it can only stay active
                // while that organ's slot is available.
                actL.Add(new[] { OB + r.Organ });
                src.Add("reaction in the " + ORG.Name(r.Organ));
            }
            for (int i = 0; i < p.Emitters.Count; i++)
            {
                BioEmitter e = p.Emitters[i];
                inL.Add(new int[0]); outL.Add(new[] { e.Chem });
                actL.Add(new[] { OB + e.Organ });
                src.Add("emitter in the " + ORG.Name(e.Organ));
            }
            bool[] reb = new bool[64];
            for (int i = 0; i < p.Receptors.Count; i++)
            {
                BioReceptor rc = p.Receptors[i];
                if (rc.Locus != "b:rebuild" || rc.Organ < 0 || rc.Organ >= 64) continue;
                inL.Add(new[] { rc.Chem }); outL.Add(new[] { OB + rc.Organ });
                // Rebuilding any organ other than 5 also needs organ 5. This mirrors
                // BodyClosure.Step, where repair of every organ but 5 is scaled by organ 5's
                // efficiency.
                actL.Add(rc.Organ == 5 ? new[] { OB + rc.Organ }
                                       : new[] { OB + rc.Organ, OB + 5 });
                src.Add("rebuild of the " + ORG.Name(rc.Organ));
            }
            // The grade-zero sources, available before any reaction runs.
            int[] sources = { 42, 43, 44, 45, 41, 5 };
            // M counts all three kinds of entry together, and inL, outL, actL and src stay
            // index-aligned throughout.
            int M = inL.Count, iter = 0;
            bool[] active = new bool[M];
            for (int i = 0; i < M; i++) active[i] = true;
            bool[] avail = new bool[OB + 64];
            bool fix = true;
            // Each round recomputes availability from the sources alone, using only the entries
            // still active. It then drops every entry whose inputs or catalysts are unavailable.
            // The loop ends when a round drops nothing, or after 1000 rounds. For example, if
            // organ 5's rebuild is dropped in one round, slot OB+5 goes false in the next round,
            // and every other rebuild and every reaction in organ 5 is dropped in turn.
            while (fix && iter < 1000)
            {
                iter++; fix = false;
                // Availability is rebuilt from scratch each round. Otherwise chemicals made only
                // by entries dropped in an earlier round would stay marked available.
                Array.Clear(avail, 0, avail.Length);
                for (int s = 0; s < sources.Length; s++) avail[sources[s]] = true;
                bool rr = true;
                // The inner loop spreads availability until nothing new appears. An entry fires
                // once all its inputs are present, whatever its catalysts, and catalysts are only
                // checked at the pruning step.
                while (rr)
                {
                    rr = false;
                    for (int i = 0; i < M; i++)
                    {
                        if (!active[i] || !All(avail, inL[i])) continue;
                        for (int k = 0; k < outL[i].Length; k++)
                            if (!avail[outL[i][k]]) { avail[outL[i][k]] = true; rr = true; }
                    }
                }
                for (int i = 0; i < M; i++)
                    if (active[i] && (!All(avail, inL[i]) || !All(avail, actL[i])))
                    { active[i] = false; fix = true; }
            }
            int reactionsLeft = 0;
            // The entries still active after the fixed point make up the maximal set reported as
            // maxRAF.
            for (int i = 0; i < M; i++) if (active[i]) reactionsLeft++;
            StringBuilder sb = new StringBuilder();
            // The genome id is cut to its first 12 characters, and a shorter id is printed whole.
            sb.Append("[CLOSURE] ").Append(d.Id.Length >= 12 ? d.Id.Substring(0, 12) : d.Id)
              .Append(": maxRAF ").Append(reactionsLeft).Append(" of ").Append(M)
              .Append(" reactions (").Append(iter).Append(" rounds)\n");
            int maintained = 0, total = 0;
            for (int i = 0; i < M; i++)
            {
                if (!active[i]) continue;
                string s = src[i];
                // Only the surviving rebuild entries mark organs as maintained. They are
                // recognised by the label given when they were built.
                if (s.StartsWith("rebuild of the ", StringComparison.Ordinal))
                {
                    // the rebuilt organ is the reaction's single output
                    int o2 = outL[i][0] - OB;
                    reb[o2] = true;
                }
            }
            StringBuilder negs = new StringBuilder();
            // Organs are counted in the plan's own order, and ids outside 0..63 are skipped, as in
            // BodyClosure.Step. An organ listed twice in the plan would be counted twice.
            for (int o = 0; o < p.OrganIds.Length; o++)
            {
                int id = p.OrganIds[o];
                if (id < 0 || id >= 64) continue;
                total++;
                if (reb[id]) maintained++;
                else negs.Append(' ').Append(ORG.Name(id)).Append(',');
            }
            sb.Append("[CLOSURE] organs maintained by the body itself: ")
              .Append(maintained).Append(" / ").Append(total)
              .Append(negs.Length > 0 ? " -- not:" + negs.ToString() : "")
              .Append('\n');

            // A made chemical counts as turned over when something consumes it
            // or its halflife is short.
            int madeN = 0, maintainedChems = 0;
            // The scan covers every chemical slot below OB against all entries, including ones
            // pruned away, so "made" means made by any declared entry, not only the surviving set.
            for (int ch = 0; ch < OB; ch++)
            {
                bool maker = false, consumer = false;
                for (int i = 0; i < M; i++)
                {
                    if (Has(outL[i], ch)) maker = true;
                    if (Has(inL[i], ch)) consumer = true;
                }
                if (!maker) continue;
                madeN++;
                // A made chemical with no consumer still counts when its halflife is below 4096.
                if (consumer || p.HalfLives[ch] < 4096f) maintainedChems++;
            }
            sb.Append("[CLOSURE] turnover index: ")
              .Append(total == 0 ? 0 : maintained * 100 / total).Append("% of organs rebuilt, ")
              .Append(madeN == 0 ? 0 : maintainedChems * 100 / madeN)
              .Append("% of made chemicals turned over (")
              .Append(maintainedChems).Append(" / ").Append(madeN).Append(")\n");
            return sb.ToString();
        }
        private static int[] Ids(int[][] part)
        {
            int[] r = new int[part.Length];
            // Only the first id of each reaction part is kept, and the rest of the part is
            // ignored.
            for (int i = 0; i < part.Length; i++) r[i] = part[i][0];
            return r;
        }
        private static bool All(bool[] a, int[] x)
        {
            for (int i = 0; i < x.Length; i++) if (!a[x[i]]) return false;
            return true;
        }
        private static bool Has(int[] x, int v)
        {
            for (int i = 0; i < x.Length; i++) if (x[i] == v) return true;
            return false;
        }

        // --- markers ---

        /// <summary>The regeneration curve of one organ after its maximum is cut.</summary>
        public static string RegenCurve(string seed, int organ, double loss, int ticks, int every)
        {
            // A hundred ticks of settling come before the cut, so the curve starts from a running
            // body rather than from birth.
            Sim s = Founder(seed); Run(s, 100);
            StringBuilder sb = new StringBuilder();
            if (s.Body == null || !s.OrganLF.ContainsKey(organ))
            { return "[REGEN] no " + ORG.Name(organ) + "\n"; }
            // The maximum is cut but held at 1 or more, and the current level is then capped at
            // the new maximum. For example, a maximum of 10 cut by 15 becomes 1, and a current
            // level of 8 drops to 1.
            s.Body.LT[organ] = Math.Max(1, s.Body.LT[organ] - loss);
            s.OrganLF[organ] = Math.Min(s.OrganLF[organ], s.Body.LT[organ]);
            sb.Append("[REGEN] ").Append(ORG.Name(organ)).Append(" cut by ")
              .Append(JsNum.ToFixed(loss, 1)).Append(" (tick, LTL, STL, mend, error load)\n");
            // The sample row is written before the next run of ticks, so row k shows the state k
            // ticks after the cut, starting from row 0. Sampling stops at the first death.
            for (int k = 0; k <= ticks && s.Alive; k += every)
            {
                sb.Append("[REGEN] ").Append(k).Append(' ').Append(JsNum.ToFixed(s.Body.LT[organ], 2))
                  .Append(' ').Append(JsNum.ToFixed(Stl(s, organ), 2)).Append(' ')
                  .Append(JsNum.ToFixed(s.Chem[240], 2)).Append(' ')
                  .Append(JsNum.ToFixed(s.Body.Hurt.ErrorLoad, 4)).Append('\n');
                Run(s, every);
            }
            if (!s.Alive) sb.Append("[REGEN] died: ").Append(s.DeathCause).Append('\n');
            return sb.ToString();
        }

        /// <summary>The body's perturbation block: recovery and knockout.</summary>
        public static string Perturb(string seed, int ticks)
        {
            StringBuilder sb = new StringBuilder();
            // The reference sim runs 100 + ticks, the same total time a knockout sim gets, so the
            // organ levels compared below are taken at matching ages.
            Sim what = Founder(seed); Run(what, 100 + ticks);
            int[] ids = what.Plan.OrganIds;
            for (int o = 0; o < ids.Length; o++)
            {
                int id = ids[o];
                // Organ 2 is never perturbed, but it is still checked as a possible fallen organ
                // in the knockout comparison.
                if (id < 0 || id >= 64 || id == 2) continue;
                // recovery: cut to half, the curve climbs back
                Sim a = Founder(seed); Run(a, 100);
                double full = Stl(a, id);
                // Only the current level is halved, and the maximum is left alone. got records the
                // first tick at which the organ is back to 95% of its pre-cut level, and stays -1
                // if it never gets there within ticks.
                a.OrganLF[id] = full * 0.5;
                int got = -1;
                for (int k = 1; k <= ticks && a.Alive; k++)
                {
                    Step.StepBiotick(a);
                    if (got < 0 && Stl(a, id) >= full * 0.95) got = k;
                }
                // knockout: zero, and which other organs fall
                Sim b = Founder(seed); Run(b, 100);
                // The knockout zeroes both the maximum and the current level. BodyClosure.Step
                // then treats the organ as unmade and neither wears nor rebuilds it.
                b.Body.LT[id] = 0; b.OrganLF[id] = 0;
                Run(b, ticks);
                StringBuilder drop = new StringBuilder();
                for (int q = 0; q < ids.Length; q++)
                {
                    int j = ids[q];
                    if (j == id || j < 0 || j >= 64) continue;
                    double before = Stl(what, j), after = Stl(b, j);
                    // An organ counts as fallen when it had a positive level in the reference sim
                    // and ends below 90% of that level. An organ that vanished reads -1 and so
                    // also counts.
                    if (before > 0 && after < before * 0.9) drop.Append(' ').Append(ORG.Name(j));
                }
                sb.Append("[PERTURB] ").Append(ORG.Name(id)).Append(": halved -> ")
                  .Append(got < 0 ? "not recovered in " + ticks.ToString()
                                  : "recovered in " + got.ToString())
                  .Append("; knocked out -> ").Append(b.Alive ? "alive" : "dead (" + b.DeathCause + ")")
                  .Append(drop.Length > 0 ? ", fell:" + drop.ToString() : ", nothing else fell")
                  .Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>[D1]-[D8] on the body: selectivity, intensity, lesion,
        /// dose, one behaviour line.</summary>
        public static string DMarkers(string seed)
        {
            StringBuilder sb = new StringBuilder();
            // D1 selectivity: four kinds at four parts
            int sel = 0, seln = 0;
            int[] kinds = { 0, 3, 6, 7 };
            int[] parts = { 0, 1, 10, 30 };
            // Sixteen stimuli: each of four kinds at each of four parts, each in a fresh sim. Kind
            // 7 is placed directly as a wound, and the other kinds are posted through Hurt.Post.
            for (int pi = 0; pi < 4; pi++) for (int ki = 0; ki < 4; ki++)
            {
                Sim s = Founder(seed); Run(s, 50);
                if (kinds[ki] == 7)
                    s.Body.Hurt.Wounds.Add(new Wound { Kind = 7, Part = parts[pi],
                                                       Depth = 40, Size = 40, Born = s.Clocks.Bio });
                else
                    Hurt.Post(s, kinds[ki], parts[pi], 10, 0, "the lab");
                Run(s, 1);
                double[] rial = s.Body.Hurt.Out;
                int top = 0;
                // The strongest output is found with a strict comparison, so on a tie the lowest
                // index wins.
                for (int k = 1; k < rial.Length; k++) if (rial[k] > rial[top]) top = k;
                seln++;
                // The expected winner is at part index * 4 + the kind's channel. For example, the
                // third part (pi = 2) with a kind whose NociKind is 1 must peak at index 9.
                if (top == pi * 4 + HURT.NociKind(kinds[ki])) sel++;
            }
            sb.Append("[D1] selectivity: ").Append(sel).Append(" / ").Append(seln)
              .Append(" stimuli fired their own region x kind most\n");
            // D1 intensity: amount -> pain
            sb.Append("[D1] intensity (cut at the trunk: amount -> pain):");
            // Amounts 2, 4, 8, 16 and 32 are each posted as a cut at part 1 in a fresh sim, and
            // the pain is read one tick later.
            for (int amt = 2; amt <= 32; amt *= 2)
            {
                Sim s = Founder(seed); Run(s, 50);
                Hurt.Post(s, 0, 1, amt, 0, "the lab");
                Run(s, 1);
                sb.Append(' ').Append(amt).Append("->").Append(JsNum.ToFixed(s.Body.Hurt.Pain, 1));
            }
            sb.Append('\n');
            // D3 lesion specificity: no lesion, a central lesion, a reflex lesion
            for (int le = 0; le <= 2; le++)
            {
                Sim s = Founder(seed); Run(s, 50);
                s.Body.Hurt.Lesion = le;
                Hurt.Post(s, 0, 10, 16, 0, "the lab");
                Run(s, 1);
                // The labels are padded to the same width so the three lesion lines align. Lesion
                // 0 reads as none, 1 as central and 2 as reflex.
                sb.Append("[D3] lesion ").Append(le == 1 ? "central" : le == 0 ? "none   " : "reflex ")
                  .Append(": reflex ").Append(JsNum.ToFixed(s.Chem[277], 1))
                  .Append(", central hurt ").Append(JsNum.ToFixed(s.Chem[273], 1))
                  .Append(", pain drive ").Append(JsNum.ToFixed(s.Chem[18], 1))
                  .Append('\n');
            }
            // D4 dose: the relief by dose curve, with the relief receptor
            // knocked out, and against the antagonist
            sb.Append("[D4] dose curve (endorphin x40 a dose -> pain after 3 bioticks):");
            for (int dose = 0; dose <= 3; dose++)
                sb.Append(' ').Append(dose).Append("->").Append(JsNum.ToFixed(DosePain(seed, dose, 0, 0), 1));
            sb.Append("\n[D4] relief receptor knocked out:");
            for (int dose = 0; dose <= 3; dose++)
                sb.Append(' ').Append(dose).Append("->").Append(JsNum.ToFixed(DosePain(seed, dose, 4, 0), 1));
            sb.Append("\n[D4] dose 3 + the antagonist: ").Append(JsNum.ToFixed(DosePain(seed, 3, 0, 80), 1)).Append('\n');
            sb.Append("[D5-D8] behaviour markers: track C's MINDPROOF in the vale (thorn berries, tending,"
              + " avoidance after one prick, soothe-leaf against a placebo)\n");
            return sb.ToString();
        }
        // The pain left three bioticks after a dose, given a lesion and a blocker level.
        private static double DosePain(string seed, int dose, int lesion, double blocker)
        {
            Sim s = Founder(seed); Run(s, 50);
            s.Body.Hurt.Lesion = lesion;
            Hurt.Post(s, 0, 1, 16, 0, "the lab");
            Run(s, 1);
            // The dose is added in steps of 40 onto the current level and clamped to 0..255. The
            // blocker is set outright rather than added.
            s.Chem[274] = (float)Js.Clamp255(s.Chem[274] + 40.0 * dose);
            s.Chem[275] = (float)Js.Clamp255(blocker);
            Run(s, 3);
            return s.Body.Hurt.Pain;
        }

        /// <summary>The carrier test: a mother carries an organelle and the
        /// father does not.  The report says whether the child carries it,
        /// whether the codec keeps it, and whether it is at work.</summary>
        public static string OrganelleTest(string seedA, string seedB)
        {
            DiploidGenome whichA = Founders.Build(seedA, false, true, true, true, true);
            DiploidGenome whichB = Founders.Build(seedB, false, true, true, true, true);
            bool same = whichA.IsXY == whichB.IsXY;
            // The test needs one XY genome and one that is not, because the XY one is taken as the
            // sire and the other as the carrier.
            if (same) return "[ORGANELLE] the two seeds are the same sex -- give a carrier and a sire\n";
            DiploidGenome mother = (whichA.IsXY) ? whichB : whichA;
            DiploidGenome sire = (whichA.IsXY) ? whichA : whichB;
            Strain bug = new Strain { Sig = 0x3f2a, Rep = 20, Vir = 10, Trop = 3, Tox = 0, Shed = 10,
                                      Pers = 200, Warm = 0, Mut = 5, Route = 2, Res = 0 };
            // The strain is stored as its bytes, which BodyOrganelles.StrainOf later reads back as
            // the twelve-byte strain layout.
            mother.Organelles.Add(bug.Bytes());
            // Breeding uses a fixed seed of 1, so the test gives the same child on every run.
            DiploidGenome child = Breeding.Breed(mother, sire, 1UL, null).Child;
            StringBuilder sb = new StringBuilder();
            sb.Append("[ORGANELLE] child carries ").Append(child.Organelles.Count)
              .Append(" organelle(s); same bytes as the carrier's: ")
              .Append(child.Organelles.Count == 1 && Breeding.Same(child.Organelles[0], mother.Organelles[0]) ? "yes" : "NO")
              .Append('\n');
            // Encoding and then decoding the child checks that the organelle bytes survive
            // serialization unchanged.
            DiploidGenome back = DiploidCodec.Decode(DiploidCodec.Encode(child));
            sb.Append("[ORGANELLE] the codec keeps it: ")
              .Append(back.Organelles.Count == 1 && Breeding.Same(back.Organelles[0], child.Organelles[0]) ? "yes" : "NO")
              .Append('\n');
            Sim life = DiploidLife.NewSim(child);
            Run(life, 50);
            List<string> working = BodyOrganelles.Lines(life);
            // Only the first organelle line is reported, and a death within the 50 ticks is
            // appended with its cause.
            sb.Append("[ORGANELLE] at work: ").Append(working.Count > 0 ? working[0] : "none")
              .Append(life.Alive ? "" : " (died: " + life.DeathCause + ")").Append('\n');
            return sb.ToString();
        }
    }
}

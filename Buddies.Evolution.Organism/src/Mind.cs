using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The mind's slow parts, run from the bio tick: sleep and the day rhythm, development by the
    /// effector genes (growing, sprouting, spawning and pruning), and the world model: a successor
    /// map over 192 coarse situations, the value of each situation for each drive, situation
    /// categories with their words and best acts, a short planner, and dream replay.
    /// </summary>
    public static class Mind
    {
        // ---- the world model's shape
        public const int SR_N = 192;
        public const ushort SR_NONE = 65535;
        /// <summary>Hypervector width of a situation category.</summary>
        public const int HV = 64;
        const double SR_LR = 0.1, SR_GAMMA = 0.9, SR_MAX = 64;
        const double R_LR = 0.05, PACT_LR = 0.08;
        const double PROTO_MATCH = 0.55;
        const int PLAN_WARM_SEEN = 2000;

        // ---- development
        public const int DEV_EVERY = 256;
        const int DEV_LOG_MAX = 32;
        const int DEV_LOBE_MAX = 3;

        // ---- the rhythm: the wake and rest factors around their centres (RhythmReport's phase)
        const double WAKE_C = 100, REST_C = 110, RHYTHM_HYST = 8;

        // ================================================================ sleep

        public static bool IsAsleep(Sim sim)
        {
            return sim != null && sim.Alive && !sim.Awake;
        }

        /// <summary>
        /// The day rhythm: it falls asleep when the rest factor leads the wake factor and wakes
        /// when the wake factor leads again (with a little hysteresis); strong hunger or pain
        /// wakes it. A waking counts a day and measures its length.
        /// </summary>
        public static void RhythmTick(Sim sim)
        {
            if (!sim.Alive) return;
            float[] c = sim.Chem;
            double wake = c[Norvanor.TfId(5)] - WAKE_C, rest = c[Norvanor.TfId(6)] - REST_C;
            bool urgent = c[Chem.HUNGER] >= 230 || c[Chem.PAIN] >= 200 || c[Chem.FEAR] >= 200;
            long now = sim.Clocks.Bio;
            if (sim.Awake)
            {
                if (!urgent && rest > wake + RHYTHM_HYST)
                {
                    sim.Awake = false;
                    if (!sim.DidSleep) { sim.DidSleep = true; WorldStep.LogLife(sim, "milestone", "first sleep"); }
                }
            }
            else if (urgent || wake > rest + RHYTHM_HYST || sim.LastWakeT == null)
            {
                sim.Awake = true;
                if (sim.LastWakeT != null)
                {
                    sim.DayLen = (int)Math.Min(int.MaxValue, now - sim.LastWakeT.Value);
                    sim.Days++;
                }
                sim.LastWakeT = now;
            }
        }

        // ================================================================ development

        /// <summary>
        /// Every DEV_EVERY bio ticks each expressed effector whose factor is at its threshold
        /// acts, until its budget is spent: grow a lobe, sprout a tract, spawn a lobe, prune a
        /// tract, or immunise. The sickness mood it leaves (DevMod) halves each time.
        /// </summary>
        public static void StepDevelopment(Sim sim)
        {
            BiochemPlan plan = sim.Plan;
            Brain brain = sim.Brain;
            if (!sim.Alive || plan == null || brain == null) return;
            if (sim.DevMod != null) for (int i = 0; i < sim.DevMod.Length; i++) sim.DevMod[i] *= 0.5f;
            int n = plan.Effectors.Count;
            if (n == 0) return;
            if (sim.DevFired == null || sim.DevFired.Length != n)
            {
                var f = new ushort[n];
                if (sim.DevFired != null) Array.Copy(sim.DevFired, f, Math.Min(n, sim.DevFired.Length));
                sim.DevFired = f;
            }
            for (int i = 0; i < n; i++)
            {
                BioEffector e = plan.Effectors[i];
                if (e.Cond != 0 && !BiochemStep.Expressed(sim, plan, e)) continue;
                if (sim.Chem[e.Tf] < e.Threshold) continue;
                if (sim.DevFired[i] >= e.Budget) continue;
                string detail = Act(sim, brain, e);
                if (detail == null) continue;
                sim.DevFired[i]++;
                Log(sim, e.Hid, What(e.Action), detail);
            }
        }

        static string What(int action)
        {
            switch (action)
            {
                case 0: return "GROW";
                case 1: return "SPROUT";
                case 2: return "SPAWN";
                case 3: return "PRUNE";
                default: return "IMMUNISE";
            }
        }

        static void Log(Sim sim, int hid, string what, string detail)
        {
            if (sim.DevLog == null) sim.DevLog = new List<DevLogEntry>();
            if (sim.DevLog.Count >= DEV_LOG_MAX) sim.DevLog.RemoveAt(0);
            sim.DevLog.Add(new DevLogEntry { T = sim.Clocks.Bio, Hid = hid, What = what, Detail = detail.Length > 40 ? detail.Substring(0, 40) : detail });
        }

        /// <summary>One effector's act; the detail to log, or null when nothing could be done.</summary>
        static string Act(Sim sim, Brain brain, BioEffector e)
        {
            int amount = Math.Max(1, e.Amount);
            Lobe src, dst;
            brain.ById.TryGetValue(e.Src ?? "", out src);
            brain.ById.TryGetValue(e.Dst ?? "", out dst);
            switch (e.Action)
            {
                case 0:
                    {
                        int grown = 0;
                        for (int k = 0; k < amount; k++) if (BrainStep.GrowNeuronIn(sim, brain, src, BrainStep.NEURO_INIT)) grown++;
                        if (grown == 0) return null;
                        sim.DevBuilt++;
                        return "+" + grown + " in " + src.Id;
                    }
                case 1:
                    {
                        if (src == null || dst == null) return null;
                        int made = Sprout(sim, brain, src, dst, amount, e.Grad != 0);
                        if (made == 0) return null;
                        sim.DevBuilt++;
                        return "+" + made + " " + src.Id + ">" + dst.Id;
                    }
                case 2:
                    {
                        if (src == null || dst == null || sim.DevLobes.Count >= DEV_LOBE_MAX) return null;
                        if (brain.NeuronCount + amount > brain.MaxNeurons) return null;
                        var d = new DevLobe { Id = "dev" + sim.DevLobes.Count, W = Math.Min(32, amount), H = 1, Hid = e.Hid, Rule = e.SvRule, Src = src.Id, Dst = dst.Id };
                        Lobe lb = SpawnLobe(brain, d);
                        sim.DevLobes.Add(d);
                        BrainStep.GrowBegin(sim, brain);
                        for (int k = 0; k < d.W; k++) BrainStep.AppendNeuronState(sim, brain, lb);
                        BrainStep.GrowEnd();
                        Sprout(sim, brain, src, lb, d.W * 2, true);
                        Sprout(sim, brain, lb, dst, d.W * 2, false);
                        sim.DevBuilt++;
                        return d.Id + " " + d.W + " cells";
                    }
                case 3:
                    {
                        if (dst == null) return null;
                        int cut = Prune(sim, brain, dst, amount);
                        if (cut == 0) return null;
                        return "-" + cut + " into " + dst.Id;
                    }
                default:
                    {
                        // Immunise: the antibodies of the strongest infections rise, and the body
                        // withdraws (less restless, less salient) while it fights.
                        int done = 0;
                        for (int i = 0; i < 8; i++)
                        {
                            int ag = Norvanor.AgId(i), ab = Norvanor.AbId(i);
                            if (sim.Chem[ag] <= sim.Chem[ab]) continue;
                            sim.Chem[ab] = Math.Min(255, sim.Chem[ab] + amount * 8);
                            done++;
                        }
                        if (sim.DevMod != null && sim.DevMod.Length >= 4) { sim.DevMod[1] -= amount * 4; sim.DevMod[2] -= amount * 8; }
                        return done == 0 ? null : done + " strains";
                    }
            }
        }

        /// <summary>New plastic dendrites from src cells to dst cells; with grad the most active
        /// sources go first.</summary>
        static int Sprout(Sim sim, Brain brain, Lobe src, Lobe dst, int n, bool grad)
        {
            var from = CellsOf(src); var to = CellsOf(dst);
            if (from.Count == 0 || to.Count == 0) return 0;
            if (grad) from = BrainStep.TopActive(sim.Neurons, from, Math.Min(from.Count, n), -1, sim.NAlive);
            int made = 0;
            BrainStep.GrowBegin(sim, brain);
            for (int k = 0; k < n && brain.DendCount < brain.MaxDend; k++)
            {
                int s = from[k % from.Count];
                int d = to[(k * 7 + sim.DevBuilt) % to.Count];
                BrainStep.AddDendrite(sim, brain, s, d, 0, 1, BrainStep.REGROW_INIT);
                made++;
            }
            BrainStep.GrowEnd();
            return made;
        }

        /// <summary>The weakest live plastic inputs of a lobe are pruned.</summary>
        static int Prune(Sim sim, Brain brain, Lobe dst, int n)
        {
            if (sim.Pruned == null || sim.Pruned.Length != brain.DendCount) sim.Pruned = BrainStep.GrowU8(sim.Pruned, brain.DendCount, 0);
            var cells = CellsOf(dst);
            int cut = 0;
            for (int k = 0; k < n; k++)
            {
                int best = -1; double bw = double.MaxValue;
                foreach (int c in cells)
                    foreach (int d in brain.Incoming[c])
                        if (brain.DPlastic[d] != 0 && sim.Pruned[d] == 0 && sim.Dendrites[d] < bw) { bw = sim.Dendrites[d]; best = d; }
                if (best < 0) break;
                sim.Pruned[best] = 1; sim.Dendrites[best] = 0; cut++;
            }
            return cut;
        }

        static List<int> CellsOf(Lobe l)
        {
            var r = new List<int>();
            for (int i = 0; i < l.Size; i++) r.Add(l.Offset + i);
            r.AddRange(l.Grown);
            return r;
        }

        /// <summary>A spawned lobe joins the brain with no cells of its own; its cells are grown.</summary>
        static Lobe SpawnLobe(Brain brain, DevLobe d)
        {
            Lobe lb;
            if (brain.ById.TryGetValue(d.Id, out lb)) return lb;
            lb = new Lobe
            {
                Id = d.Id, Offset = brain.NeuronCount, Size = 0, W = d.W, H = d.H, Wta = false,
                SvRule = SvRule.Legalize(d.Rule), Input = false, Growable = true, Spawned = true, Hid = d.Hid,
            };
            brain.Lobes.Add(lb);
            brain.ById[d.Id] = lb;
            return lb;
        }

        /// <summary>A loaded life's spawned lobes come back, cell-less, in their saved order (the
        /// grown cells are restored after them).</summary>
        public static void RestoreDevLobes(Sim sim, Brain brain, List<DevLobe> saved)
        {
            sim.DevLobes = new List<DevLobe>();
            if (saved == null || brain == null) return;
            foreach (DevLobe d in saved)
            {
                if (d == null) continue;
                if (string.IsNullOrEmpty(d.Id)) d.Id = "dev" + sim.DevLobes.Count;
                SpawnLobe(brain, d);
                sim.DevLobes.Add(d);
            }
        }

        // ================================================================ the world model

        /// <summary>The number of situation categories a mind can hold.</summary>
        public static int VsaP(Sim sim)
        {
            return sim != null && sim.Brain != null && sim.Brain.Mind ? 32 : 16;
        }

        /// <summary>The world model's tables, sized to the repertoire (made or resized as needed).</summary>
        public static void EnsureMind(Sim sim)
        {
            Repertoire rep = sim.Rep;
            int A = rep.A, D = rep.D, P = VsaP(sim), W = Words.SlotsOf(sim);
            if (sim.Sr == null || sim.Sr.Length != SR_N * SR_N)
            {
                sim.Sr = new float[SR_N * SR_N];
                for (int i = 0; i < SR_N; i++) sim.Sr[i * SR_N + i] = 1;
            }
            if (sim.SrR == null || sim.SrR.Length != D * SR_N) sim.SrR = new float[D * SR_N];
            if (sim.SrDrv == null || sim.SrDrv.Length != D) sim.SrDrv = new float[D];
            if (sim.SrB == null || sim.SrB.Length != SR_N * A)
            {
                sim.SrB = new ushort[SR_N * A];
                for (int i = 0; i < sim.SrB.Length; i++) sim.SrB[i] = SR_NONE;
            }
            if (sim.SrBn == null || sim.SrBn.Length != SR_N * A) sim.SrBn = new byte[SR_N * A];
            if (sim.Pact == null || sim.Pact.Length != P * A) sim.Pact = new float[P * A];
            if (sim.Pvec == null || sim.Pvec.Length != P * HV) sim.Pvec = new short[P * HV];
            if (sim.Pn == null || sim.Pn.Length != P) sim.Pn = new ushort[P];
            if (sim.Pword == null || sim.Pword.Length != P * W) sim.Pword = new ushort[P * W];
            if (sim.SrPlan == null || sim.SrPlan.Length != A) sim.SrPlan = new float[A];
            if (sim.SrCourse == null || sim.SrCourse.Length != 4) sim.SrCourse = new sbyte[] { -1, -1, -1, 0 };
            if (sim.PlanDepth == null) sim.PlanDepth = 2;
            if (sim.ProtoN > P) sim.ProtoN = P;
        }

        /// <summary>A situation's key: hunger, play need, fatigue and how near food is.</summary>
        static int KeyOf(Sim sim)
        {
            float[] c = sim.Chem;
            int h = Math.Min(3, (int)(c[Chem.HUNGER] / 64));
            int p = Math.Min(3, (int)(c[Chem.BOREDOM] / 64));
            int f = Math.Min(2, (int)(c[Chem.FATIGUE] / 86));
            int d = 3;
            World w = sim.World;
            if (w != null)
            {
                Target t = WorldStep.NearestIngestible(w);
                if (t != null) d = Math.Min(2, (int)(t.Dist * 4));
            }
            return ((h * 4 + p) * 3 + f) * 4 + d;
        }

        /// <summary>
        /// One step of the world model: the successor map learns from the last situation to this
        /// one under the last act, each drive's value of the situation learns from how the drive
        /// fell, the situation joins its category, and the planner looks ahead.
        /// </summary>
        public static void StepWorldModel(Sim sim)
        {
            if (!sim.Alive || sim.World == null) return;
            EnsureMind(sim);
            Repertoire rep = sim.Rep;
            int A = rep.A, D = rep.D;
            int s = KeyOf(sim);
            int prev = sim.SrPrev;
            int a = rep.SlotOf(sim.LastAction);
            double reward = 0;
            for (int d = 0; d < D; d++)
            {
                double now = sim.Chem[rep.Drives[d]];
                double drop = (sim.SrDrv[d] - now) / 255.0;
                reward += drop;
                if (prev >= 0)
                {
                    int k = d * SR_N + prev;
                    sim.SrR[k] = (float)Math.Max(-1, Math.Min(1, sim.SrR[k] + R_LR * (drop - sim.SrR[k])));
                }
                sim.SrDrv[d] = (float)now;
            }
            if (prev >= 0 && prev < SR_N)
            {
                int po = prev * SR_N, so = s * SR_N;
                for (int j = 0; j < SR_N; j++)
                {
                    double target = (j == prev ? 1 : 0) + SR_GAMMA * sim.Sr[so + j];
                    double v = sim.Sr[po + j] + SR_LR * (target - sim.Sr[po + j]);
                    sim.Sr[po + j] = (float)(v > SR_MAX ? SR_MAX : v < -SR_MAX ? -SR_MAX : v);
                }
                if (a >= 0 && a < A)
                {
                    sim.SrB[prev * A + a] = (ushort)s;
                    if (sim.SrBn[prev * A + a] < 255) sim.SrBn[prev * A + a]++;
                }
            }
            sim.SrSeen++;
            Categorise(sim, A, a, reward);
            Plan(sim, s, A, D);
            sim.SrPrev = s;
        }

        /// <summary>The situation's hypervector: each drive and the nearest things' kinds, bound to
        /// fixed random signs.</summary>
        static void SituationVector(Sim sim, int[] v)
        {
            Array.Clear(v, 0, v.Length);
            Repertoire rep = sim.Rep;
            for (int d = 0; d < rep.D; d++) Bind(v, 1 + d, sim.Chem[rep.Drives[d]] / 255.0);
            World w = sim.World;
            Target t = w != null ? WorldStep.Nearest(w, -1) : null;
            if (t != null) Bind(v, 100 + t.Kind, Math.Max(0, 1 - t.Dist));
        }

        static void Bind(int[] v, int feature, double weight)
        {
            uint h = Rng.Fmix32((uint)feature * 2654435761u);
            for (int j = 0; j < v.Length; j++)
            {
                h = Rng.Fmix32(h + (uint)j);
                v[j] += (int)Math.Round(((h & 1) != 0 ? 256 : -256) * weight);
            }
        }

        [ThreadStatic] static int[] _hv;

        static void Categorise(Sim sim, int A, int a, double reward)
        {
            int P = VsaP(sim);
            int[] v = _hv ?? (_hv = new int[HV]);
            SituationVector(sim, v);
            double vn = 0; for (int j = 0; j < HV; j++) vn += (double)v[j] * v[j];
            vn = Math.Sqrt(vn);
            int best = -1; double bs = -2;
            for (int k = 0; k < sim.ProtoN; k++)
            {
                double dot = 0, pn = 0;
                for (int j = 0; j < HV; j++) { double p = sim.Pvec[k * HV + j]; dot += p * v[j]; pn += p * p; }
                double sim2 = vn > 0 && pn > 0 ? dot / (vn * Math.Sqrt(pn)) : 0;
                if (sim2 > bs) { bs = sim2; best = k; }
            }
            if ((best < 0 || bs < PROTO_MATCH) && sim.ProtoN < P)
            {
                best = sim.ProtoN++;
                for (int j = 0; j < HV; j++) sim.Pvec[best * HV + j] = (short)Math.Max(-4096, Math.Min(4096, v[j]));
            }
            else if (best >= 0)
            {
                for (int j = 0; j < HV; j++)
                    sim.Pvec[best * HV + j] = (short)Math.Max(-4096, Math.Min(4096, (sim.Pvec[best * HV + j] * 7 + v[j]) / 8));
            }
            sim.Proto = best;
            if (best < 0) return;
            if (sim.Pn[best] < 65535) sim.Pn[best]++;
            if (a >= 0 && a < A)
            {
                int k = best * A + a;
                sim.Pact[k] = (float)Math.Max(-1, Math.Min(1, sim.Pact[k] + PACT_LR * (Math.Max(-1, Math.Min(1, reward)) - sim.Pact[k])));
            }
        }

        /// <summary>A situation's value under the drives now: what the successor map says will
        /// come, weighted by what each drive is worth there and how pressing the drive is.</summary>
        [ThreadStatic] static double[] _vcache;

        static double Value(Sim sim, int s, int D)
        {
            double[] vc = _vcache;
            if (vc != null && !double.IsNaN(vc[s])) return vc[s];
            Repertoire rep = sim.Rep;
            double v = 0; int so = s * SR_N;
            for (int d = 0; d < D; d++)
            {
                double need = sim.Chem[rep.Drives[d]] / 255.0;
                if (need <= 0) continue;
                int ro = d * SR_N; double acc = 0;
                for (int j = 0; j < SR_N; j++) { float m = sim.Sr[so + j]; if (m != 0) acc += m * sim.SrR[ro + j]; }
                v += need * acc;
            }
            if (vc != null) vc[s] = v;
            return v;
        }

        /// <summary>The planner: each act's value is that of where it has led, looking PlanDepth
        /// steps ahead; the course is the best two steps, with a fallback.</summary>
        static void Plan(Sim sim, int s, int A, int D)
        {
            int depth = Math.Max(1, Math.Min(3, sim.PlanDepth ?? 2));
            // Each situation's value is worked out once per plan.
            double[] vc = _vcache ?? (_vcache = new double[SR_N]);
            for (int i = 0; i < SR_N; i++) vc[i] = double.NaN;
            int best = -1, second = -1, fallback = -1; double bv = double.NegativeInfinity, fv = double.NegativeInfinity;
            for (int a = 0; a < A; a++)
            {
                ushort nx = sim.SrB[s * A + a];
                double val = nx == SR_NONE ? 0 : Look(sim, nx, A, D, depth - 1);
                double norm = Math.Tanh(val);
                sim.SrPlan[a] = (float)norm;
                if (nx == SR_NONE) continue;
                if (norm > bv) { fv = bv; fallback = best; bv = norm; best = a; }
                else if (norm > fv) { fv = norm; fallback = a; }
            }
            if (best >= 0)
            {
                ushort nx = sim.SrB[s * A + best];
                double b2 = double.NegativeInfinity;
                for (int a = 0; a < A; a++)
                {
                    ushort n2 = sim.SrB[nx * A + a];
                    if (n2 == SR_NONE) continue;
                    double v2 = Value(sim, n2, D);
                    if (v2 > b2) { b2 = v2; second = a; }
                }
            }
            sim.SrCourse[0] = (sbyte)best; sim.SrCourse[1] = (sbyte)second; sim.SrCourse[2] = (sbyte)fallback;
            int known = 0; for (int a = 0; a < A; a++) if (sim.SrB[s * A + a] != SR_NONE) known++;
            sim.SrCourse[3] = (sbyte)(A > 0 ? 100 * known / A : 0);
            sim.PlanWarm = Math.Min(1.0, sim.SrSeen / (double)PLAN_WARM_SEEN);
            for (int i = 0; i < SR_N; i++) vc[i] = double.NaN;
        }

        static double Look(Sim sim, int s, int A, int D, int depth)
        {
            double v = Value(sim, s, D);
            if (depth <= 0) return v;
            double best = 0; bool any = false;
            for (int a = 0; a < A; a++)
            {
                ushort nx = sim.SrB[s * A + a];
                if (nx == SR_NONE || nx == s) continue;
                double nv = Look(sim, nx, A, D, depth - 1);
                if (!any || nv > best) { best = nv; any = true; }
            }
            return v + (any ? SR_GAMMA * best : 0);
        }

        /// <summary>
        /// Dream replay: while asleep, one stored episode a tick is replayed into its category's
        /// act values and its state's successor row.
        /// </summary>
        public static void ReplayTick(Sim sim)
        {
            if (!IsAsleep(sim) || sim.Episodes == null || sim.Episodes.Count == 0 || sim.Sr == null) return;
            Repertoire rep = sim.Rep;
            int A = rep.A;
            Episode e = sim.Episodes[sim.Replays % sim.Episodes.Count];
            sim.Replays++;
            if (e.Pr >= 0 && e.Pr < sim.ProtoN && e.Act >= 0 && e.Act < A && sim.Pact != null)
            {
                int k = e.Pr * A + e.Act;
                sim.Pact[k] = (float)Math.Max(-1, Math.Min(1, sim.Pact[k] + PACT_LR * 0.5 * (e.Val - sim.Pact[k])));
            }
            if (e.St >= 0 && e.St < SR_N && e.Act >= 0 && e.Act < A)
            {
                ushort nx = sim.SrB[e.St * A + e.Act];
                if (nx != SR_NONE)
                {
                    int po = e.St * SR_N, so = nx * SR_N;
                    for (int j = 0; j < SR_N; j++)
                    {
                        double target = (j == e.St ? 1 : 0) + SR_GAMMA * sim.Sr[so + j];
                        sim.Sr[po + j] = (float)(sim.Sr[po + j] + SR_LR * 0.5 * (target - sim.Sr[po + j]));
                    }
                }
            }
        }

        /// <summary>A loaded plan: the act values, the warm-up and the course, where saved.</summary>
        public static void RestorePlan(Sim sim, double[] plan, double? warm, double[] course)
        {
            EnsureMind(sim);
            int A = sim.Rep.A;
            if (plan != null) for (int a = 0; a < A && a < plan.Length; a++) sim.SrPlan[a] = (float)Math.Max(-1, Math.Min(1, plan[a]));
            sim.PlanWarm = warm.HasValue && Js.IsFinite(warm.Value) ? Math.Max(0, Math.Min(1, warm.Value)) : 0;
            if (course != null)
                for (int i = 0; i < 4 && i < course.Length; i++)
                    sim.SrCourse[i] = (sbyte)Math.Max(i == 3 ? 0 : -1, Math.Min(i == 3 ? 100 : A - 1, (int)course[i]));
        }
    }
}

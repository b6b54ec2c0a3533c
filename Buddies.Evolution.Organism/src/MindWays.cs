using System;
using System.Text;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    // A way of DOING things. A way is an order of concrete acts - a routine carried as one gene - or a
    // thing bundle, the features by which a sim reads a kind of thing. Type Routine, Vals[0]=the act it
    // meets (0, "the next free act"); Vals[1]=how many steps, n; then n steps of three
    // (Vals[2+3m]=prim, Vals[2+3m+1]=query, Vals[2+3m+2]=reps). Type Material, Vals[0]=the bundle id,
    // Vals[1..16]=the features at 0..255.
    // Mind reads a sim's learned ways each tick; a sim fills its open way in its life by chain
    // learning or by watching others.
    public static class MindWays
    {
        public const int P_REST = 0, P_APPROACH = 1, P_WITHDRAW = 2, P_TURN = 3, P_GRASP = 4,
            P_RELEASE = 5, P_STRIKE = 6, P_DIG = 7, P_PUSH = 8, P_PULL = 9, P_CARRY = 10, P_CALL = 11,
            P_DISPLAY = 12, P_CROUCH = 13, P_CLIMB = 14, P_SWIM = 15, P_EAT = 16, P_DRINK = 17, P_GROOM = 18,
            N_PRIM = 19;
        public const int R_ACT = 0, R_N = 1, R_STEPS = 2, MAX_STEPS = 8, R_LEN = 2 + 8 * 3;
        public const int Q_LOW = 16, Q_ATTENDED = 32;
        public const int ROUTINE_FIRST = 34;
        public const int M_ID = 0, M_F = 1, M_LEN = 17, N_BUNDLE = 64;
        // Per-cycle decay, so a chain's count does not keep old evidence forever.
        public const double CHAIN_ADOPT = 2.0, CHAIN_PAY = 0.30, CHAIN_DECAY = 0.999;

        // A founder's prior ways: two routines on the next free act and one open way, so a sim that
        // inherits none finds its routines already there.
        public static int[][] FounderRoutines()
        {
            return new[] {
                new[] { 0, 2, 1, 0, 1,16, 0,1 },                                    // approach something to eat, then eat it
                new[] { 0, 3, 1, P_CARRY, 2, P_CALL, P_CARRY, 1, P_GROOM, P_CARRY, 2 },  // approach a friend, call to it, groom it
                new int[2],                                                          // empty - an open way, learned in the life
            };
        }
        public static int[] FounderBundle(int kind)
        {
            var v = new int[M_LEN];
            v[0] = kind;
            var f = MindBehave.Props(kind);
            // Only the first P_DISPLAY (12) features come from the kind's props. The rest stay 0,
            // and a kind with no props gives all zeros.
            for (int k = 0; k < P_DISPLAY && f != null; k++) v[M_F + k] = (int)Math.Round(255.0 * f[k]);
            return v;
        }

        /// <summary>
        /// Clamps any gene into the shape the rest of this class indexes without checks. For a
        /// routine, n is limited to 0..MAX_STEPS and to the number of whole steps the array holds.
        /// For example, length 8 with v[1]=5 keeps (8-2)/3 = 2 steps. A null gene becomes an open
        /// way or an all-zero bundle.
        /// </summary>
        public static int[] Sanitize(GeneType t, int[] v)
        {
            if (v == null) return t == GeneType.Routine ? new[] { 0, 0 } : new int[M_LEN];
            if (t == GeneType.Routine)
            {
                int n = v.Length > R_N ? Math.Max(0, Math.Min(MAX_STEPS, v[R_N])) : 0;
                n = Math.Min(n, Math.Max(0, (v.Length - R_STEPS) / 3));
                var out_ = new int[R_STEPS + 3 * n];
                // Act 0 stays 0, meaning "the next free act". Any other act is pulled into
                // ROUTINE_FIRST..63, the range Of assigns from.
                out_[R_ACT] = v[0] == 0 ? 0 : Math.Max(ROUTINE_FIRST, Math.Min(63, v[0]));
                out_[R_N] = n;
                for (int m = 0; m < n; m++)
                {
                    int b = R_STEPS + 3 * m;
                    out_[b] = Math.Max(0, Math.Min(P_GROOM, v[b]));
                    int q = v[b + 1];
                    // Q_ATTENDED (32) is the only query kept above 31. Every other query is
                    // clamped to 0..31: below Q_LOW means "has the feature", and Q_LOW..31 means
                    // "lacks it".
                    out_[b + 1] = q == Q_ATTENDED ? q : Math.Max(0, Math.Min(31, q));
                    // Reps are kept at 1..8. RunRoutine advances a step once RoutRep reaches reps,
                    // so 0 would act the same as 1.
                    out_[b + 2] = Math.Max(1, Math.Min(8, v[b + 2]));
                }
                return out_;
            }
            var o = new int[M_LEN];
            for (int k = 0; k < M_LEN && k < v.Length; k++)
                o[k] = k == 0 ? Math.Max(0, Math.Min(63, v[k])) : Math.Max(0, Math.Min(255, v[k]));
            return o;
        }

        // Two genes are one locus when they name the same thing: the same routine act, or the same
        // bundle kind - the rule for a gene from the other parent to meet with one already named.
        public static bool SameShape(Gene a, Gene b)
        {
            int[] av = a.Vals, bv = b.Vals;
            if (av == null || bv == null || av.Length == 0 || bv.Length == 0) return false;
            // A routine on act 0 has no act to match on. It meets another only when both arrays
            // have the same length, with more than four entries, and the same first-step prim and
            // query. Routines on a named act and bundles meet on Vals[0] alone.
            return av[0] == bv[0]
                && (a.Type != GeneType.Routine || av[0] != 0 || (av.Length == bv.Length && av.Length > 4 &&
                    av[R_STEPS] == bv[R_STEPS] && av[R_STEPS + 1] == bv[R_STEPS + 1]));
        }

        public static int[] Merge(GeneType t, int[] b, int[] o)
        {
            // With no base gene, the other one is copied. Otherwise the result is always a copy,
            // so neither input is aliased.
            if (b == null) return o != null ? (int[])o.Clone() : null;
            var r = (int[])b.Clone();
            // Routines are never blended, since averaging step codes would make acts no parent
            // had. The base routine wins whole, as does a bundle of a different length.
            if (t == GeneType.Routine || o == null || o.Length != b.Length) return r;
            // Starts at 1 so the bundle id comes from b unchanged; only the features are averaged.
            for (int i = 1; i < r.Length; i++) r[i] = GeneExpression.Avg(b[i], o[i]);
            return r;
        }

        // A point mutation, recording the change: a routine one field of one step, a bundle one
        // feature to reweight.
        internal static void Point(Allele a, GeneRng rng, MutationRecord rec)
        {
            int[] v = a.Gene.Vals;
            if (v == null || v.Length == 0) { rec.Field = "none"; return; }
            if (a.Gene.Type == GeneType.Routine)
            {
                int n = v.Length > R_N ? v[R_N] : 0;
                if (n == 0) { rec.Field = "none"; return; }    // an open way
                int m = rng.Below(n), field = rng.Below(3), idx = R_STEPS + 3 * m + field;
                int b = v[idx], x;
                // Draws from N_PRIM-1 values and shifts past the current prim, so the new prim
                // always differs. For example, with b=4, s=4 becomes 5.
                if (field == 0) { int s = rng.Below(N_PRIM - 1); x = s >= b ? s + 1 : s; }
                else if (field == 1) { int q = rng.Below(Q_ATTENDED); x = q == b ? Q_ATTENDED : q; }
                else { x = b + (rng.Below(2) == 0 ? -1 : 1); if (x < 1) x = 2; if (x > 8) x = 7; }
                v[idx] = x;
                rec.Field = "routine.step" + m + "." + (field == 0 ? "prim" : field == 1 ? "target" : "reps");
                rec.Before = b; rec.After = x; return;
            }
            // Reweights feature 1..16 by 1..32. Overshoots reflect back into 0..255: -5 becomes 5
            // and 260 becomes 250.
            int i = 1 + rng.Below(16), ob = v[i];
            int delta = 1 + rng.Below(Q_ATTENDED);
            int nv = ob + (rng.Below(2) == 0 ? -delta : delta);
            if (nv < 0) nv = -nv;
            if (nv > 255) nv = 510 - nv;
            v[i] = nv;
            rec.Field = "material." + MindEye.FEATURES[i - 1]; rec.Before = ob; rec.After = nv;
        }

        // Reorder a routine: insert a step, drop one, or swap two.
        internal static void Edit(Allele a, GeneRng rng, MutationRecord rec)
        {
            var g = a.Gene;
            if (g.Type != GeneType.Routine) { rec.Field = "none"; return; }
            // Works on a sanitized copy, so n is trusted. The result is written back as a new,
            // trimmed array.
            var v = Sanitize(GeneType.Routine, g.Vals); int n = v[R_N];
            int op = rng.Below(3);
            var out_ = new int[R_LEN];
            out_[R_ACT] = v[R_ACT]; int outN = 0;
            if (n == 0)
            {
                // An open way gains a first step aimed at whatever the sim watches, with one rep.
                // This is the only way Edit fills an open way.
                out_[R_STEPS] = rng.Below(N_PRIM); out_[R_STEPS + 1] = Q_ATTENDED; out_[R_STEPS + 2] = 1; outN = 1;
                rec.Field = "routine.insert";
            }
            else if (op == 0 && n < MAX_STEPS)
            {
                int at = rng.Below(n);
                // Insert copies the step at `at` and puts the duplicate straight after it. The
                // length grows by one, up to MAX_STEPS.
                for (int m = 0; m < n; m++) { for (int k = 0; k < 3; k++) out_[R_STEPS + 3 * outN + k] = v[R_STEPS + 3 * m + k]; outN++; if (m == at) { for (int k = 0; k < 3; k++) out_[R_STEPS + 3 * outN + k] = v[R_STEPS + 3 * m + k]; outN++; } }
                rec.Field = "routine.insert";
            }
            else if (op == 1 && n > 1)
            {
                int drop = rng.Below(n);
                for (int m = 0; m < n; m++) if (m != drop) { for (int k = 0; k < 3; k++) out_[R_STEPS + 3 * outN + k] = v[R_STEPS + 3 * m + k]; outN++; }
                rec.Field = "routine.drop";
            }
            else
            {
                for (int m = 0; m < n; m++) for (int k = 0; k < 3; k++) out_[R_STEPS + 3 * m + k] = v[R_STEPS + 3 * m + k];
                outN = n;
                // a2 is drawn from n-1 values and shifted past a1, so the two swapped steps always
                // differ.
                if (n > 1) { int a1 = rng.Below(n), a2 = rng.Below(n - 1); if (a2 >= a1) a2++;
                    for (int k = 0; k < 3; k++) { int t = out_[R_STEPS + 3 * a1 + k]; out_[R_STEPS + 3 * a1 + k] = out_[R_STEPS + 3 * a2 + k]; out_[R_STEPS + 3 * a2 + k] = t; } }
                rec.Field = "routine.swap";
            }
            out_[R_N] = outN;
            rec.Before = n; rec.After = outN;
            var trimmed = new int[R_STEPS + 3 * outN];
            Array.Copy(out_, trimmed, trimmed.Length);
            g.Vals = trimmed;
        }

        // A large jump: one step replaced afresh, or one feature set to a fresh 0..255.
        internal static void Jump(Allele a, GeneRng rng, MutationRecord rec)
        {
            int[] v = a.Gene.Vals;
            if (v == null || v.Length == 0) { rec.Field = "none"; return; }
            if (a.Gene.Type == GeneType.Routine)
            {
                int n = v.Length > R_N ? v[R_N] : 0;
                if (n == 0) { rec.Field = "none"; return; }    // an open way
                int m = rng.Below(n), idx = R_STEPS + 3 * m;
                // Before and After pack prim*1000+query. For example, prim 4 with query 32 records
                // 4032.
                int old = v[idx] * 1000 + v[idx + 1];
                // The fresh query is 0..31, so a jump never lands on Q_ATTENDED. Reps restart low,
                // at 1..4.
                v[idx] = rng.Below(N_PRIM); v[idx + 1] = rng.Below(Q_ATTENDED); v[idx + 2] = 1 + rng.Below(4);
                rec.Field = "routine.step" + m; rec.Before = old; rec.After = v[idx] * 1000 + v[idx + 1]; return;
            }
            int i = 1 + rng.Below(16), ob = v[i]; v[i] = rng.Below(256);
            rec.Field = "material." + MindEye.FEATURES[i - 1]; rec.Before = ob; rec.After = v[i];
        }

        public static string Text(GeneType t, int[] v)
        {
            var s = new StringBuilder(MindWays.N_BUNDLE);
            if (v == null || v.Length == 0) return t == GeneType.Routine ? "routine (empty)" : "material (empty)";
            if (t == GeneType.Routine)
            {
                s.Append("routine ").Append(v[R_ACT] == 0 ? "(next free act)" : "act " + v[R_ACT]).Append(':');
                if ((v.Length > R_N ? v[R_N] : 0) == 0) return s.Append(" an open way, learned in a life by trial or by watching").ToString();
                for (int m = 0, c = v.Length > R_N ? v[R_N] : 0; m < c; m++)
                {
                    int b = R_STEPS + 3 * m;
                    s.Append(m == 0 ? " " : " -> ").Append(PRIMS[v[b]]).Append(' ').Append(QueryText(v[b + 1]));
                    if (v[b + 2] > 1) s.Append(" x").Append(v[b + 2]);
                }
                return s.ToString();
            }
            s.Append("thing bundle ").Append(v[M_ID]).Append(v[M_ID] < Norvanor.KIND_INFO.Length ? " (" + Norvanor.KIND_INFO[v[M_ID]].Name + ")" : "").Append(':');
            // Only features at or above N_BUNDLE (64 of 255) are written out, scaled to 0..1 with
            // two decimals.
            for (int i = 0; i < 16 && M_F + i < v.Length; i++) if (v[M_F + i] >= MindWays.N_BUNDLE) s.Append(' ').Append(MindEye.FEATURES[i]).Append(' ').Append(JsNum.ToFixed(v[M_F + i] / 255.0, 2));
            return s.ToString();
        }
        private static string QueryText(int q)
        {
            if (q == Q_ATTENDED) return "the thing it watches";
            bool not = q >= Q_LOW; int f = not ? q - Q_LOW : q;
            return (not ? "something not " : "something ") + (f < MindEye.FEATURES.Length ? MindEye.FEATURES[f] : "?");
        }
        // The sim's way table from its genome: each gene on its own act or bundle first, then the
        // rest into the free ones.
        public static WayTable Of(Genome g)
        {
            var t = new WayTable();
            if (g == null || g.Genes == null) return t;
            var rAct = new List<int>(); var rVals = new List<int[]>(); var rOk = new bool[N_BUNDLE];
            var bId = new List<int>(); var bVals = new List<int[]>(); var bOk = new bool[N_BUNDLE];
            var expressed = new bool[g.Genes.Count];
            // Pass 0 gives each gene the act or bundle it names, first come first served. Pass 1
            // puts the genes that lost, or named none (act 0, or an id out of range), into the
            // lowest free slot. A routine past act 63 is traced and dropped. A bundle with no free
            // id is dropped silently.
            for (int pass = 0; pass < 2; pass++)                      // own slot first, then a free one
                for (int gi = 0; gi < g.Genes.Count; gi++)
                {
                    var gene = g.Genes[gi]; var v = gene.Vals;
                    if (v == null || v.Length == 0) continue;
                    if (gene.Type == GeneType.Routine)
                    {
                        bool ph = v[0] >= ROUTINE_FIRST && v[0] <= 63;
                        if (pass == 0) { if (ph && !rOk[v[0]]) { rOk[v[0]] = true; rAct.Add(v[0]); rVals.Add(v); expressed[gi] = true; } }
                        else if (!expressed[gi]) { int act = -1; for (int a = ROUTINE_FIRST; a <= 63; a++) if (!rOk[a]) { act = a; break; }
                            if (act < 0) MindTrace.Hit(null, "routine past the act range (" + 63 + "): not expressed"); else { rOk[act] = true; rAct.Add(act); rVals.Add(v); } }
                    }
                    else if (gene.Type == GeneType.Material)
                    {
                        int id = v[0];
                        if (pass == 0) { if (id >= 0 && id < N_BUNDLE && !bOk[id]) { bOk[id] = true; bId.Add(id); bVals.Add(v); expressed[gi] = true; } }
                        else if (!expressed[gi]) { int bf = -1; for (int b = 0; b < N_BUNDLE; b++) if (!bOk[b]) { bf = b; break; }
                            if (bf >= 0) { bOk[bf] = true; bId.Add(bf); bVals.Add(v); } }
                    }
                }
            t.RoutineAct = rAct.ToArray(); t.RoutineVals = rVals.ToArray();
            t.BundleId = bId.ToArray(); t.BundleVals = bVals.ToArray();
            return t;
        }
        /// <summary>
        /// The table is built once per brain and kept in WayCache; later calls read that cache.
        /// </summary>
        private static WayTable OfSim(Sim sim) { var b = sim.Brain; if (b == null) return null; var t = b.WayCache as WayTable; if (t == null) { t = MindWays.Of(sim.Genome); b.WayCache = t; } return t; }

        public static int BundleOf(Sim sim, float[] feats, int off)
        {
            var t = OfSim(sim); if (t == null || t.BundleId.Length == 0) return -1;
            int best = -1; double bestD = 1e18;
            for (int i = 0; i < t.BundleId.Length; i++)
            {
                int[] v = t.BundleVals[i]; double d = 0;
                // L1 distance over the first P_DISPLAY (12) features. Ties keep the earlier
                // bundle.
                for (int k = 0; k < MindWays.P_DISPLAY && 1 + k < v.Length; k++) { double df = feats[off + k] - v[1 + k]; d += df < 0 ? -df : df; }
                if (d < bestD) { bestD = d; best = t.BundleId[i]; }
            }
            return best;
        }
        public static int BundleOfKind(Sim sim, int kind)
        {
            // With no bundles, the kind is used as its own bundle id.
            var t = OfSim(sim); if (t == null || t.BundleId.Length == 0) return kind;
            // Kinds 0..19 are matched once and cached in KindBundle. Any other kind is matched
            // afresh from its props on every call, and gives -1 when it has none.
            if (kind < 0 || kind >= 20) { var f0 = MindBehave.Props(kind); if (f0 == null) return -1;
                var c0 = new float[MindWays.P_DISPLAY]; for (int d = 0; d < MindWays.P_DISPLAY; d++) c0[d] = (float)(255.0 * f0[d]); return BundleOf(sim, c0, 0); }
            if (t.KindBundle == null) { t.KindBundle = new int[20]; var feats = new float[MindWays.P_DISPLAY];
                for (int i = 0; i < 20; i++) { var f = MindBehave.Props(i); for (int h = 0; h < MindWays.P_DISPLAY; h++) feats[h] = f != null ? (float)(255.0 * f[h]) : 0f; t.KindBundle[i] = BundleOf(sim, feats, 0); } }
            return t.KindBundle[kind];
        }
        public static bool Serves(Sim sim, int bundle, int need)
        {
            if (bundle < 0) return false;
            var t = OfSim(sim);
            int[] bv = null; if (t != null) for (int i = 0; i < t.BundleId.Length; i++) if (t.BundleId[i] == bundle) { bv = t.BundleVals[i]; break; }
            if (bv == null) { var f = MindBehave.Props(bundle); if (f == null) return false;
                return need == 0 ? f[0] > 0.5 && f[9] < 0.5 : f[6] > 0.5; }
            return need == 0 ? bv[1] > 128 && bv[MindWays.P_CARRY] < 128 : bv[7] > 128;
        }
        public static int[] RoutineActs(Genome g) => MindWays.Of(g).RoutineAct;
        internal static void RunRoutine(Sim sim, int action, double sp)
        {
            var t = OfSim(sim); var E = sim.Eye; var w = sim.World;
            if (t == null || E == null || w == null) return;
            int at = Array.IndexOf(t.RoutineAct, action); if (at < 0) return;
            var vals = t.RoutineVals[at];
            int n = vals.Length > MindWays.R_N ? vals[MindWays.R_N] : 0;
            // The open way has no steps in its gene. Its program lives in the sim's WayProg, which
            // is filled by learning or copying.
            if (n == 0 && action == OpenWay(t)) { vals = E.WayProg; n = vals[MindWays.R_N]; }
            if (n == 0) return;
            // A change of act restarts the routine from step 0. Keeping the same act resumes where
            // the last cycle left off.
            if (E.RoutAct != action) { E.RoutAct = action; E.RoutStep = 0; E.RoutRep = 0; }
            int mi = E.RoutStep % n, b = MindWays.R_STEPS + 3 * mi;
            int prim = vals[b], q = vals[b + 1], reps = vals[b + 2];
            int ti = Target(sim, q);
            int baseAct = MindWays.BASE[prim];
            if (ti >= 0) { var o = w.Objects[ti];
                // The step's basic act is applied with the target swapped in as the attended
                // thing, then the sim's own attention is restored. The shared WayAttend object is
                // reused instead of allocating every cycle.
                var keep = sim.Attend; var saliences = sim.WayAttend ?? (sim.WayAttend = new Attend()); saliences.Kind = o.Kind; saliences.Idx = ti; saliences.Sal = 1; sim.Attend = saliences;
                if (baseAct >= 0) World2DStep.ApplyAction2D(sim, baseAct);
                else { double dx0, dy0; if (World2D.Unit(o.X - w.X, o.Y - w.Y, out dx0, out dy0)) { w.Hx = dx0; w.Hy = dy0; w.Facing = dx0 >= 0 ? 1 : -1; } }   // a move with no basic act: turn to the thing
                sim.Attend = keep; }
            else if (baseAct == 0 || baseAct == 5) World2DStep.ApplyAction2D(sim, baseAct);   // no target: only the acts that need none
            // A step repeats `reps` cycles and then moves on, wrapping back to the first step
            // after the last.
            if (++E.RoutRep >= reps) { E.RoutRep = 0; E.RoutStep = (mi + 1) % n; }
        }
        private static int Target(Sim sim, int q)
        {
            var w = sim.World; if (q == MindWays.Q_ATTENDED) { return sim.Attend == null ? -1 : sim.Attend.Idx; }
            // Below Q_LOW a query names a feature the thing has, from Q_LOW on one it lacks; the
            // nearest such thing within reach is the target.
            bool not = q >= MindWays.Q_LOW; int featI = not ? q - MindWays.Q_LOW : q;
            if (featI >= MindWays.P_DISPLAY) return -1;
            int best = -1; double bestSc = 0;
            for (int i = 0; i < w.Objects.Count; i++)
            {
                var o = w.Objects[i]; if (!o.Present || o.Carried) continue;
                var th = MindBehave.Props(o.Kind); if (th == null) continue;
                // A "has" query needs the feature at 0.5 or more. A "lacks" query needs 0.25 or
                // less, so things in between match neither.
                bool wrong = not ? th[featI] > 0.25 : th[featI] < 0.5; if (wrong) continue;
                // Only things closer than 0.55 in brain distance count; the nearest of those wins.
                double d = World2DStep.BrainDist(w, o.X, o.Y); if (d >= 0.55) continue;
                if (best < 0 || d < bestSc) { best = i; bestSc = d; }
            }
            return best;
        }
        /// <summary>
        /// The first routine with no steps is the open way. Returns -1 when the sim has none, which
        /// turns off learning and watching.
        /// </summary>
        private static int OpenWay(WayTable t) { for (int i = 0; i < t.RoutineAct.Length; i++) { int[] v = t.RoutineVals[i]; if (v.Length <= MindWays.R_N || v[MindWays.R_N] == 0) return t.RoutineAct[i]; } return -1; }
        // The primitive a basic act amounts to, or -1 for an act that is none.
        private static int PrimOfAct(int act)
        {
            switch (act)
            {
                case 0: return MindWays.P_REST; case 1: return MindWays.P_APPROACH; case 2: return MindWays.P_WITHDRAW;
                case 3: return MindWays.P_EAT; case 4: return MindWays.P_PUSH; case 5: return MindWays.P_CALL;
                case 8: return MindWays.P_DRINK; case 9: return MindWays.P_GROOM; case 10: return MindWays.P_DISPLAY;
                default: return -1;
            }
        }
        // The thing the sim's act was toward, as a step's target code.
        private static int QueryOf(Sim sim)
        {
            var f = sim.Attend; if (f == null) return MindWays.P_CARRY;
            double fd, ma; bool eye = MindEye.Perceived(sim, f.Idx, out fd, out ma);
            if (!eye) { var pr = MindBehave.Props(f.Kind); fd = pr != null ? 255 * pr[0] : 0; ma = pr != null ? 255 * pr[1] : 0; }
            // A perceived feature is used first. Failing that, the kind's props are scaled to
            // 0..255, and the order of the checks makes food win over toy.
            if (fd > 128) return 0;                                              // something to eat
            if (ma > 128) return 1;                                              // a toy
            return MindWays.Q_ATTENDED;                                         // whatever it was watching
        }

        // Chain learning, each cycle: when the verdict pays past CHAIN_PAY, the last two distinct
        // (prim, target) pairs are credited as a chain in a small decaying table; at CHAIN_ADOPT the
        // chain becomes a two-step routine on the open way.
        internal static void WayLearn(Sim sim, EyeLife E, double verdict)
        {
            var t = OfSim(sim); if (t == null) return;
            int ow = OpenWay(t); if (ow < 0) return;
            // Credit the way that acted this cycle with the verdict.
            if (sim.LastAction == ow && E.WayProg[1] > 0) E.WayCredit = (float)(E.WayCredit + 0.05 * (verdict - E.WayCredit));
            int pr = PrimOfAct(sim.LastAction);
            E.HistT++;
            if (pr >= 0)
            {
                // The thing this sim is taking its act toward, as a target code.
                int q = QueryOf(sim);
                // Hist holds [earlier prim, earlier target, current prim, current target]. It
                // shifts only when the pair changes, so a repeated act never forms a chain with
                // itself. HistT counts cycles since the current pair began.
                if (E.Hist[2] != pr || E.Hist[3] != q) { E.Hist[0] = E.Hist[2]; E.Hist[1] = E.Hist[3]; E.Hist[2] = pr; E.Hist[3] = q; E.HistT = 0; }
            }
            // At 0.999 per cycle, an unused count halves in about 693 cycles.
            for (int i = 0; i < 8; i++) E.ChainC[i] = (float)(E.ChainC[i] * MindWays.CHAIN_DECAY);
            // A chain is credited only on a paying cycle within 3 cycles of the pair's start, with
            // a real earlier move, and when the two moves use different prims.
            if (!(verdict > MindWays.CHAIN_PAY) || E.HistT > 3 || E.Hist[0] < 0 || E.Hist[0] == E.Hist[2]) return;
            int found = -1, lo = 0;
            for (int k = 0; k < 8; k++)
            {
                if (E.Chain[k * 4] == E.Hist[0] && E.Chain[k * 4 + 1] == E.Hist[1] && E.Chain[k * 4 + 2] == E.Hist[2] && E.Chain[k * 4 + 3] == E.Hist[3]) found = k;
                // The lowest-count slot is the one evicted when a new chain needs room.
                if (E.ChainC[k] < E.ChainC[lo]) lo = k;
            }
            if (found < 0)
            {
                found = lo;
                for (int m = 0; m < 4; m++) E.Chain[found * 4 + m] = E.Hist[m];
                E.ChainC[found] = 0;
            }
            // Counts build up from the verdict. At CHAIN_ADOPT = 2.0, a verdict of 0.5 needs four
            // credited cycles.
            E.ChainC[found] = (float)(E.ChainC[found] + verdict);
            if (E.ChainC[found] >= MindWays.CHAIN_ADOPT)
            {
                // The chain replaces the open way's program when it has none or its credit fell
                // under 0.2, as a two-step routine.
                if (E.WayProg[MindWays.R_N] == 0 || E.WayCredit < 0.2)
                {
                    Array.Clear(E.WayProg, 0, E.WayProg.Length);
                    E.WayProg[MindWays.R_ACT] = ow; E.WayProg[MindWays.R_N] = 2;
                    E.WayProg[MindWays.R_STEPS + 0] = E.Chain[found * 4]; E.WayProg[MindWays.R_STEPS + 1] = E.Chain[found * 4 + 1]; E.WayProg[MindWays.R_STEPS + 2] = 1;  // step 0: earlier move
                    E.WayProg[MindWays.R_STEPS + 3] = E.Chain[found * 4 + 2]; E.WayProg[MindWays.R_STEPS + 4] = E.Chain[found * 4 + 3]; E.WayProg[MindWays.R_STEPS + 5] = 1;  // step 1: the operative move
                    // A new program starts at credit 0.5. That is exactly the level at which Watch
                    // stops copying, and above the 0.2 a learned chain must fall under to replace
                    // it.
                    E.WayCredit = .5f; E.ChainC[found] = 0;
                    E.Stat.WayLearned++; E.WayHow = 1; E.WaySerial++; E.WayT = sim.Clocks.Bio; E.WayFrom = null;                                                                    // it learned its own
                }
            }
        }
        // The primitives' names as Text writes them.
        public static readonly string[] PRIMS = new string[] { "rest","approach","withdraw","turn","grasp","release","strike","dig","push","pull","carry","call","display","crouch","climb","swim","eat","drink","groom" };
        // A primitive's basic act, -1 where none matches (the sim then turns to its target).
        private static readonly int[] BASE = new[] { 0, 1, 2, -1, -1, -1, 4, -1, 4, 4, -1, 5, 10, -1, -1, -1, 3, 8, 9 };

        // A primitive as a way words it when it tells a story: rest, call and crouch close an act with
        // no target; the rest are followed by what the act is toward.
        private static readonly string[] PRIM_WORDS = new[] { "rests", "goes to", "backs away from", "turns to", "picks up", "puts down", "strikes", "digs at", "pushes", "pulls", "carries", "calls out", "shows off to", "crouches", "climbs", "swims to", "eats", "drinks from", "grooms" };
        // A routine told as a plain sentence: targets below 16 are things with a feature, 16..31
        // things without it, 32 the thing it watches.
        public static string ProgramWords(int[] v)
        {
            int n = v != null && v.Length > MindWays.R_N ? v[MindWays.R_N] : 0; if (n == 0) return "";
            var s = new StringBuilder(MindWays.N_BUNDLE);
            for (int i = 0; i < n && MindWays.R_STEPS + 3 * i + 1 < v.Length; i++)
            {
                int b = MindWays.R_STEPS + 3 * i, pr = v[b], q = v[b + 1];
                if (i > 0) s.Append(i == n - 1 ? ", then " : ", ");
                // An unknown prim is worded as "rests", so that an out-of-range code never indexes
                // past the table.
                s.Append(PRIM_WORDS[pr < 0 || pr >= PRIM_WORDS.Length ? 0 : pr]);
                if (pr != MindWays.P_REST && pr != MindWays.P_CALL && pr != MindWays.P_CROUCH) s.Append(' ').Append(TargetWords(q));
            }
            return s.ToString();
        }
        private static string TargetWords(int q)
        {
            if (q == MindWays.Q_ATTENDED) return "what it is watching";
            bool not = q >= MindWays.Q_LOW; int b = not ? q - MindWays.Q_LOW : q;
            switch (b)
            {
                case 0: return not ? "something it cannot eat" : "something to eat";
                case 1: return not ? "something still" : "a toy";
                case 10: return not ? "something not alive" : "a friend";
                case 6: return "something wet";
                case 9: return not ? "something safe" : "something sharp";
                default: return (not ? "something not " : "something ") + (b < MindEye.FEATURES.Length ? MindEye.FEATURES[b] : "odd");
            }
        }
        public static int OpenWayAct(Sim sim) { var t = OfSim(sim); return t == null ? -1 : OpenWay(t); }
        // The steps of the routine on this act, or null when there is none or it is still open.
        public static int[] RoutineOf(Sim sim, int act)
        {
            var t = OfSim(sim);
            if (t == null) return null;
            int i = Array.IndexOf(t.RoutineAct, act);
            if (i < 0) return null;
            int[] v = t.RoutineVals[i];
            return v.Length > MindWays.R_N && v[MindWays.R_N] > 0 ? v : null;
        }

        // A way's step count and steps, not its act, hashed.
        private static int ProgHash(int[] v)
        {
            // Uses the FNV-1a offset basis and prime. It starts at index 1, so the act is left
            // out: the same steps on different acts hash alike, which lets a copied program
            // compare equal to its source.
            uint h = 2166136261u; int n = v.Length > MindWays.R_N ? v[MindWays.R_N] : 0;
            for (int i = 1, e = MindWays.R_STEPS + 3 * n; i < e && i < v.Length; i++) { h ^= (uint)v[i]; h *= 16777619u; }
            return (int)h;
        }

        // Watch nearby sims acting a way: a routine seen six times running is copied onto the open
        // way, unless the sim's own way already holds.
        internal static void Watch(Sim sim, EyeLife E)
        {
            var w = sim.World; var sh = w == null ? null : w.Shared; if (sh == null || sh.Snap == null || w.Dim != 2) return;
            var t = OfSim(sim); if (t == null) return;
            int ow = OpenWay(t); if (ow < 0) return;
            // A sim whose own open way has steps and credit of at least 0.5 does not copy.
            if (E.WayProg[MindWays.R_N] > 0 && E.WayCredit >= 0.5) return;
            int me = sh.Residents.IndexOf(sim);
            for (int i = 0; i < sh.Snap.Length && i < sh.Residents.Count; i++)
            {
                if (i == me) continue;
                // Only living neighbours within 20 units whose last act was a routine (act
                // ROUTINE_FIRST or above) are watched.
                var snap = sh.Snap[i]; if (snap == null || !snap.Alive || snap.LastAction < MindWays.ROUTINE_FIRST || World2D.DistU(w.Span, w.X, w.Y, snap.X, snap.Y) >= 20) continue;
                var other = sh.Residents[i]; var T = OfSim(other); if (T == null) continue;
                int at = Array.IndexOf(T.RoutineAct, snap.LastAction); if (at < 0) continue;
                var ov = T.RoutineVals[at];
                // A neighbour's open way is read from its WayProg, as in RunRoutine.
                int n0 = ov.Length > MindWays.R_N ? ov[MindWays.R_N] : 0; if (n0 == 0) { var otherE = other.Eye; ov = otherE == null ? null : otherE.WayProg; n0 = ov == null || ov.Length <= MindWays.R_N ? 0 : ov[MindWays.R_N]; }
                if (n0 == 0) continue;
                int theirs = ProgHash(ov), mine = ProgHash(E.WayProg);
                if (theirs == mine) continue;                        // already doing this one
                // WatchN counts consecutive sightings of the same program hash; a different
                // program restarts it at 1.
                if (theirs == E.WatchHash) E.WatchN++; else { E.WatchHash = theirs; E.WatchN = 1; }
                // Only the first neighbour that qualifies is looked at in each call, so six
                // sightings take at least six calls.
                if (E.WatchN < 6) return;      // not held long enough yet
                Array.Clear(E.WayProg, 0, E.WayProg.Length);
                int len = Math.Min(MindWays.MAX_STEPS, n0);
                E.WayProg[MindWays.R_ACT] = ow; E.WayProg[MindWays.R_N] = len;
                // Steps are copied up to MAX_STEPS and only as far as the source array reaches.
                // Slots left unfilled stay zero from the clear.
                for (int k = 0; k < 3 * len && MindWays.R_STEPS + k < ov.Length; k++) E.WayProg[MindWays.R_STEPS + k] = ov[MindWays.R_STEPS + k];
                E.WayCredit = .5f; E.WatchN = 0;
                E.Stat.WayCopied++; E.WayHow = 2; E.WaySerial++; E.WayT = sim.Clocks.Bio; E.WayFrom = other.GenomeSeed;
                return;
            }
        }

        // A made thing's features from its inputs: features 2..6 the mean with a bonus when there are
        // several, 7..9 the highest, edible when 2..5 sum past 160; striking or pushing two firm
        // things sharpens the product, and three inputs lift a low feature 7.
        public static int[] Product(int[][] inputs, int prim)
        {
            var f = new int[16]; int n = inputs == null ? 0 : inputs.Length; if (n == 0) return f;
            // Mean plus a quarter of the mean when there are several inputs. For example, 100 and
            // 200 give 150 + 300/8 = 187, capped at 255.
            for (int i = 2; i <= 6; i++) { int s = 0; for (int k = 0; k < n; k++) s += inputs[k][i]; f[i] = Math.Min(255, s / n + (n > 1 ? s / (4 * n) : 0)); }
            for (int k = 0; k < n; k++) { f[7] = Math.Max(f[7], inputs[k][7]); f[8] = Math.Max(f[8], inputs[k][8]); f[9] = Math.Max(f[9], inputs[k][9]); }
            // The product's feature 0 is all or nothing: 255 when features 2..5 sum past 160, else
            // 0.
            f[0] = f[2] + f[3] + f[4] + f[5] > 160 ? 255 : 0;
            if (prim == MindWays.P_STRIKE || prim == MindWays.P_PUSH) { if (f[7] > 128 && f[8] > 128) { f[9] = Math.Min(255, f[9] + 96); f[1] = 255; } }
            // This runs after the strike and push rule, so three inputs can still lift a low
            // feature 7 by 32 and raise feature 8 to at least 192.
            if (n >= 3 && f[7] < 96) { f[8] = Math.Max(f[8], 192); f[7] = Math.Min(255, f[7] + 32); }
            return f;
        }
    }
}

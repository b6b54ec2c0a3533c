/*
 * Keeps each mind's model of itself in a SelfLife attached to the Sim. Ensure creates it on demand
 * and resizes the per-act arrays whenever the repertoire size changes. Each bio tick, Biotick
 * compares how the sixteen features moved against what the previous act was expected to do, then
 * updates that expectation, the surprise averages, the ring of recent samples, place counts and
 * the motivation trace. OnEpisode folds closed episodes into per-act relief and into short
 * memories that either consolidate into autobiographical ones or are forgotten, while Watch builds
 * profiles of friends' habits. Concept condenses all of this into a report, and WriteLife and
 * ReadLife round-trip it through JSON, clamping every value on the way back in.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// A mind's account of itself (SelfLife beside the body): sixteen body features it feels,
    /// what each of its acts did to them, how surprising its body is, where it spends its time,
    /// a motivation trace, short and autobiographical memories of its episodes, and what it has
    /// watched its friends usually do.
    /// </summary>
    public static class MindSelf
    {
        /// <summary>
        /// Row stride of E and RingF: the expectation for act slot a on feature j sits at a *
        /// FEAT_W + j.
        /// </summary>
        public const int FEAT_W = 16;
        /// <summary>
        /// Order matches the indices Features fills; Biotick singles out index 3 (pain), 10
        /// (energy) and 11 (water) for separate surprise averages.
        /// </summary>
        public static readonly string[] FEATURE_NAMES =
        {
            "hunger", "thirst", "fatigue", "pain", "fear", "loneliness", "boredom", "curiosity",
            "sickness", "heat stress", "energy", "water", "sugar", "fat", "injury", "gut",
        };
        /// <summary>
        /// Biotick reads only the newest ring slot, so RING just bounds the history kept; USUAL_N
        /// is the number of act classes in a friend's profile.
        /// </summary>
        const int RING = 4, SHORT_MAX = 8, AUTOBIO_MAX = 32, USUAL_N = 6;
        /// <summary>
        /// Rates of exponential moving averages: with E_RATE, an expectation of 0 that meets a
        /// change of 20 moves to 1 in one tick.
        /// </summary>
        const double E_RATE = 0.05, SURPRISE_RATE = 0.02, USUAL_RATE = 0.02;
        /// <summary>
        /// A short memory that overflows is kept when its importance divided by 255 or its absolute
        /// valence reaches this; importance 64 qualifies (0.251), while 63 does not.
        /// </summary>
        const float CONSOLIDATE_AT = 0.25f;

        /// <summary>
        /// True only when the sim carries both a self and a brain flagged as a mind.
        /// </summary>
        public static bool Is(Sim sim) { return sim != null && sim.Self != null && sim.Brain != null && sim.Brain.Mind; }

        /// <summary>
        /// Creates the self on first use and reallocates E, ActN and ActRelief when the act count A
        /// differs from the stored one. Values are copied by prefix, so surviving act slots keep
        /// what they learned.
        /// </summary>
        static SelfLife Ensure(Sim sim)
        {
            SelfLife s = sim.Self ?? (sim.Self = new SelfLife());
            int A = sim.Rep.A;
            if (s.A != A || s.E == null || s.ActN == null)
            {
                var e = new float[A * FEAT_W]; var n = new int[A]; var r = new double[A];
                // A flat prefix copy keeps whole rows because each act's row is contiguous: going
                // from 3 to 5 acts keeps the first 48 values, and slots 3 and 4 start at zero.
                if (s.E != null) Array.Copy(s.E, e, Math.Min(e.Length, s.E.Length));
                if (s.ActN != null) Array.Copy(s.ActN, n, Math.Min(A, s.ActN.Length));
                if (s.ActRelief != null) Array.Copy(s.ActRelief, r, Math.Min(A, s.ActRelief.Length));
                s.A = A; s.E = e; s.ActN = n; s.ActRelief = r;
            }
            return s;
        }

        /// <summary>The sixteen features, 0..255.</summary>
        public static void Features(Sim sim, float[] f)
        {
            // The buffer f must hold at least sixteen entries. Heat stress is scaled by 16 and
            // capped, so a ThermStress of 10 gives 160 and 20 gives 255; fat is the sum of the two
            // stores, capped at 255.
            float[] c = sim.Chem;
            f[0] = c[Chem.HUNGER]; f[1] = c[32]; f[2] = c[Chem.FATIGUE]; f[3] = c[Chem.PAIN];
            f[4] = c[Chem.FEAR]; f[5] = c[Chem.LONELINESS]; f[6] = c[Chem.BOREDOM]; f[7] = c[Chem.CURIOSITY];
            f[8] = c[51]; f[9] = (float)Math.Min(255, sim.ThermStress * 16);
            f[10] = c[Norvanor.ATP]; f[11] = c[Norvanor.WATER]; f[12] = c[Norvanor.GLUCOSE];
            f[13] = (float)Math.Min(255.0, (double)c[Norvanor.STORED_FAT] + c[Norvanor.STORED_BODYFAT]);
            f[14] = (float)Math.Min(255, sim.Injury); f[15] = (float)Body.GutSig(sim);
        }

        /// <summary>One bio tick of the self: what the last act did to each feature, how
        /// surprising the body was, where it is, and the motivation trace.</summary>
        public static void Biotick(Sim sim)
        {
            // FeatBuf is reused every tick, so no buffer is allocated per call.
            SelfLife s = Ensure(sim);
            float[] f = s.FeatBuf;
            Features(sim, f);
            // The current act is stored with this sample so that the next tick can blame it for
            // the change it sees.
            int a = sim.Rep.SlotOf(sim.LastAction);
            // The first tick has no previous sample, so nothing is learned and surprise is left
            // unchanged.
            if (s.RingN > 0)
            {
                // Newest stored sample: with RingN 5 it is slot (5 - 1) % 4 = 0.
                int p = (s.RingN - 1) % RING;
                int pa = s.RingA[p];
                double surprise = 0, se = 0, sw = 0, sp = 0;
                for (int j = 0; j < FEAT_W; j++)
                {
                    double d = f[j] - s.RingF[p * FEAT_W + j];
                    // An act recorded outside 0..A-1 leaves E untouched and adds nothing to
                    // surprise for that tick.
                    if (pa >= 0 && pa < s.A)
                    {
                        int k = pa * FEAT_W + j;
                        // Prediction error of the change: with E at 4 and an observed change of
                        // 10, the miss is 6, E becomes 4.3 and 6 is added to surprise.
                        double miss = d - s.E[k];
                        s.E[k] = (float)(s.E[k] + E_RATE * miss);
                        surprise += Math.Abs(miss);
                        if (j == 10) se = Math.Abs(miss);
                        if (j == 11) sw = Math.Abs(miss);
                        if (j == 3) sp = Math.Abs(miss);
                    }
                }
                // Total absolute miss across all features, capped at 255. Avg[0] averages that
                // total, and Avg[1..3] average the energy, water and pain misses, each at a 2%
                // rate.
                s.Surprise = (float)Math.Min(255, surprise);
                s.Avg[0] += (float)((s.Surprise - s.Avg[0]) * SURPRISE_RATE);
                s.Avg[1] += (float)((se - s.Avg[1]) * SURPRISE_RATE);
                s.Avg[2] += (float)((sw - s.Avg[2]) * SURPRISE_RATE);
                s.Avg[3] += (float)((sp - s.Avg[3]) * SURPRISE_RATE);
            }
            // The new sample is written only after the previous one has been read; reversing the
            // order would compare the sample with itself and always learn a change of zero.
            int slot = s.RingN % RING;
            Array.Copy(f, 0, s.RingF, slot * FEAT_W, FEAT_W);
            s.RingA[slot] = a;
            s.RingN++;
            // PlaceOf returns 0..16, so PlaceN needs at least seventeen entries, the last counting
            // time away from home.
            s.PlaceN[PlaceOf(sim)]++;
            // The trace: the mean drive over each TraceEvery ticks.
            double m = 0; for (int j = 0; j < 8; j++) m += f[j];
            // The mean of the first eight features, the drives from hunger to curiosity, is summed
            // here until a trace entry closes.
            s.TraceAcc += m / 8; s.TraceAccN++;
            // Max guards against a TraceEvery of zero or less, which would otherwise never close
            // an entry; with TraceEvery 3, every three ticks become one averaged entry, and Trace
            // is overwritten as a ring.
            if (s.TraceAccN >= Math.Max(1, s.TraceEvery))
            {
                s.Trace[s.TraceN % s.Trace.Length] = (float)(s.TraceAcc / s.TraceAccN);
                s.TraceN++; s.TraceAcc = 0; s.TraceAccN = 0;
            }
            // Inside a vale the shared tick is the clock, so all residents stamp the same time;
            // alone, the sim's own bio clock is used.
            double now = sim.World != null && sim.World.Shared != null ? sim.World.Shared.Tick : sim.Clocks.Bio;
            s.LastDT = now; s.HasDT = true;
        }

        /// <summary>Its place: the home cell it is in (0..15), or 16 away from home.</summary>
        static int PlaceOf(Sim sim)
        {
            // In 2D the position is cut into a 4 by 4 grid, giving cell = column * 4 + row; on the
            // strip, HomeCell decides. Anything outside 0..15 counts as away (16).
            World w = sim.World;
            if (w == null) return 16;
            int cell = w.Dim == 2 ? World2D.Idx(w.X, 4) * 4 + World2D.Idx(w.Y, 4) : WorldStep.HomeCell(w.X);
            return cell >= 0 && cell < 16 ? cell : 16;
        }

        /// <summary>Into the self lobe: its features in pairs, and its surprise.</summary>
        public static void Inject(Sim sim, Brain brain, Lobe body, float[] wrk)
        {
            SelfLife s = Ensure(sim);
            // Each cell is the mean of one pair of work values, clamped and truncated to a byte:
            // 100 and 51 give 75. The cells are updated even when no self lobe exists.
            for (int i = 0; i < 8; i++) s.Cells[i] = (byte)Math.Max(0, Math.Min(255, (wrk[2 * i] + wrk[2 * i + 1]) / 2));
            Lobe self;
            // Without a "self" lobe, or with an empty one, nothing is written into the neurons.
            if (!brain.ById.TryGetValue("self", out self) || self.Size <= 0) return;
            float[] n = sim.Neurons;
            // The first eight neurons get the cells, the ninth gets the surprise, and any further
            // ones are zeroed on every call.
            for (int i = 0; i < self.Size; i++)
                n[self.Offset + i] = i < 8 ? s.Cells[i] : i == 8 ? s.Surprise : 0;
        }

        /// <summary>An episode closes: its act's running relief, and a short memory of it; the
        /// short memories past their cap are consolidated (the weighty) or forgotten.</summary>
        public static void OnEpisode(Sim sim, int actionW, double val, double imp)
        {
            SelfLife s = Ensure(sim);
            // An act index outside the repertoire still leaves a memory, but changes no per-act
            // relief.
            if (actionW >= 0 && actionW < s.A)
            {
                s.ActN[actionW]++;
                // Running mean of val over the act's episodes: a mean of 0.2 after one episode,
                // followed by a val of 0.8, gives 0.2 + 0.6 / 2 = 0.5.
                s.ActRelief[actionW] += (val - s.ActRelief[actionW]) / s.ActN[actionW];
            }
            // Arousal is importance rescaled to 0..1, and Landmark is -1 when the animal is away
            // from every home cell.
            var m = new AutoMemory
            {
                T = sim.Clocks.Bio, Cell = PlaceOf(sim), Landmark = PlaceOf(sim) == 16 ? -1 : 4,
                Act = actionW >= 0 && actionW < sim.Rep.A ? sim.Rep.Acts[actionW] : -1,
                Kind = sim.Attend != null ? sim.Attend.Kind : -1,
                Valence = (float)val, Arousal = (float)(imp / 255.0), Relief = (float)val,
                Importance = (float)imp, Surprise = s.Surprise, Closed = true,
            };
            if (sim.PartnerSeed != null) m.Comp1 = sim.PartnerSeed;
            s.Short.Add(m);
            // Past the cap, the most important short memory, not the oldest, is taken out, then
            // either consolidated or counted as forgotten; this repeats until the list is back
            // within its cap.
            while (s.Short.Count > SHORT_MAX)
            {
                int best = 0;
                for (int i = 1; i < s.Short.Count; i++) if (s.Short[i].Importance > s.Short[best].Importance) best = i;
                AutoMemory top = s.Short[best];
                s.Short.RemoveAt(best);
                // For example, importance 70 (0.27) consolidates, while importance 40 with valence
                // 0.1 is forgotten.
                if (top.Importance / 255f >= CONSOLIDATE_AT || Math.Abs(top.Valence) >= CONSOLIDATE_AT)
                {
                    s.Autobio.Add(top); s.Consolidated++;
                    // When the autobiography overflows, its least important memory is dropped;
                    // ties remove the earliest one, and the drop counts as forgotten.
                    if (s.Autobio.Count > AUTOBIO_MAX)
                    {
                        int weak = 0;
                        for (int i = 1; i < s.Autobio.Count; i++) if (s.Autobio[i].Importance < s.Autobio[weak].Importance) weak = i;
                        s.Autobio.RemoveAt(weak); s.Forgotten++;
                    }
                }
                else s.Forgotten++;
            }
        }

        /// <summary>What it watches others do (every fourth brain tick): each friend in the vale's
        /// snapshot adds its current act's class to its usual profile.</summary>
        public static void Watch(Sim sim, ValeShared v, int self)
        {
            // Snap and Residents are indexed in parallel; the loop stops at the shorter of the
            // two, and skips itself, empty or dead entries, non-friends and negative act classes.
            if (v == null || v.Snap == null) return;
            for (int t = 0; t < v.Snap.Length && t < v.Residents.Count; t++)
            {
                if (t == self || v.Snap[t] == null || !v.Snap[t].Alive) continue;
                Sim o = v.Residents[t];
                Friend f = o != null ? World2DKin.FriendOf(sim, o.GenomeSeed) : null;
                if (f == null) continue;
                int cls = MindSense.ActClass(v.Snap[t].LastAction);
                if (cls < 0) continue;
                // A missing or short profile is replaced by a zeroed one of USUAL_N classes.
                if (f.Usual == null || f.Usual.Length < USUAL_N) f.Usual = new float[USUAL_N];
                // Every class decays by 2% and the observed class gains 0.02, so from zero one
                // sighting gives 0.02 and a second gives 0.0396; repeated sightings of one class
                // approach 1.
                for (int i = 0; i < f.Usual.Length; i++) f.Usual[i] *= (float)(1 - USUAL_RATE);
                f.Usual[cls] += (float)USUAL_RATE;
                f.Seen++;
            }
        }

        /// <summary>What a friend is usually seen doing (its strongest class), -1 unwatched.</summary>
        public static int UsualClass(Friend f)
        {
            // Returns -1 for a friend never watched.
            if (f == null || f.Usual == null || f.Seen <= 0) return -1;
            // Because bv starts at 0 and the comparison is strict, an all-zero profile also gives
            // -1, and ties go to the lowest class.
            int best = -1; float bv = 0;
            for (int i = 0; i < f.Usual.Length; i++) if (f.Usual[i] > bv) { bv = f.Usual[i]; best = i; }
            return best;
        }

        /// <summary>The self's findings for the report.</summary>
        public static void Concept(Sim sim, SelfLife s, SelfReport r, bool full)
        {
            Repertoire rep = sim.Rep;
            // The smaller of the two act counts keeps indexing safe if the repertoire changed
            // after the self was last resized.
            int A = Math.Min(s.A, rep.A);
            // What it is good at: the act with the best relief it has tried.
            r.GoodAtAct = -1; r.GoodAtCount = 0; r.GoodAtRelief = 0;
            r.Acts = 0;
            // Only acts tried at least once are listed, up to the capacity of ActId. The first
            // tried act sets the baseline for GoodAt even when its relief is negative, and a later
            // act replaces it only by strictly higher relief.
            for (int a = 0; a < A && r.Acts < r.ActId.Length; a++)
            {
                if (s.ActN[a] <= 0) continue;
                r.ActId[r.Acts] = rep.Acts[a]; r.ActCount[r.Acts] = s.ActN[a]; r.ActMeanRelief[r.Acts] = (float)s.ActRelief[a]; r.Acts++;
                if (r.GoodAtAct < 0 || s.ActRelief[a] > r.GoodAtRelief) { r.GoodAtAct = rep.Acts[a]; r.GoodAtCount = s.ActN[a]; r.GoodAtRelief = (float)s.ActRelief[a]; }
            }
            // Where it belongs.
            r.PlaceTotal = 0; r.BelongsCell = -1; r.BelongsCount = 0;
            // PlaceTotal includes the away slot, but Belongs is chosen among home cells only, with
            // ties going to the lowest cell; with no home-cell visits, BelongsCell stays -1.
            for (int i = 0; i < s.PlaceN.Length; i++)
            {
                r.PlaceTotal += s.PlaceN[i];
                if (i < 16 && s.PlaceN[i] > r.BelongsCount) { r.BelongsCount = s.PlaceN[i]; r.BelongsCell = i; }
            }
            r.BelongsLandmark = r.BelongsCell >= 0 ? 4 : -1;
            r.BelongsHome = sim.World != null && sim.World.Home >= 0 && r.BelongsCell >= 0;
            // Whom it loves.
            r.LovesSeed = null; r.LovesBond = 0; r.LovesKin = false; r.LovesKinship = 0;
            ValeShared v = sim.World != null ? sim.World.Shared : null;
            // Only a bond strictly above zero can be loved; kinship is looked up only when there
            // is both a loved friend and a vale.
            if (sim.Play != null && sim.Play.Friends != null)
                foreach (Friend f in sim.Play.Friends)
                    if (f.Bond > r.LovesBond) { r.LovesBond = (float)f.Bond; r.LovesSeed = f.Seed; }
            if (r.LovesSeed != null && v != null)
            {
                r.LovesKinship = (float)Link.Kinship(v, sim.GenomeSeed, r.LovesSeed);
                r.LovesKin = r.LovesKinship > 0;
            }
            // What it fears.
            r.AfraidKind = -1; r.AfraidValence = 0;
            // The feared kind is the most negative valence, which must be below zero by more than
            // 1e-6; otherwise AfraidKind stays -1.
            if (sim.KindValence != null)
                for (int k = 0; k < sim.KindValence.Length; k++)
                    if (sim.KindValence[k] < r.AfraidValence - 1e-6) { r.AfraidValence = sim.KindValence[k]; r.AfraidKind = k; }
            RivalRecord feared = sim.Form != null ? Contest.MostFeared(sim) : null;
            r.AfraidRival = feared != null ? feared.Seed : null;
            r.AfraidRivalFear = feared != null ? feared.Fear : 0;
            // Its weightiest memories.
            var all = new List<AutoMemory>(s.Autobio);
            all.AddRange(s.Short);
            all.Sort((x, y) => y.Importance.CompareTo(x.Importance));
            r.TopN = Math.Min(5, all.Count);
            for (int i = 0; i < r.TopN; i++) r.Top[i] = all[i];
            // What it knows its acts do: the strongest act-feature effects.
            r.KnowN = 0;
            // Each pass takes the largest absolute expectation above 0.5 not yet used, among tried
            // acts only. Cell k maps to act slot k / 16 and feature k % 16, so k = 37 is slot 2,
            // loneliness. KnowDelta holds the magnitude and KnowOwn the signed value.
            if (full)
            {
                var used = new bool[s.E.Length];
                for (int n = 0; n < r.KnowAct.Length; n++)
                {
                    int best = -1; double bv = 0.5;
                    for (int k = 0; k < A * FEAT_W; k++)
                        if (!used[k] && s.ActN[k / FEAT_W] > 0 && Math.Abs(s.E[k]) > bv) { bv = Math.Abs(s.E[k]); best = k; }
                    if (best < 0) break;
                    used[best] = true;
                    r.KnowAct[n] = rep.Acts[best / FEAT_W]; r.KnowFeature[n] = best % FEAT_W;
                    r.KnowDelta[n] = (float)bv; r.KnowOwn[n] = s.E[best]; r.KnowN++;
                }
            }
            r.Consolidated = s.Consolidated; r.Forgotten = s.Forgotten;
            r.AutobioCount = s.Autobio.Count; r.ShortCount = s.Short.Count;
        }

        // ---------------------------------------------------------------- text and JSON

        public static string HashText(Sim sim)
        {
            // Compact fingerprint of the self: ring count, surprise, trace count, the memory
            // tallies, then ':' and the per-act counts separated by commas; "-" when there is no
            // self.
            SelfLife s = sim.Self;
            if (s == null) return "-";
            var sb = new StringBuilder();
            sb.Append(s.RingN).Append(',').Append(JsNum.ToFixed(s.Surprise, 4)).Append(',').Append(s.TraceN)
              .Append(',').Append(s.Short.Count).Append(',').Append(s.Autobio.Count).Append(',').Append(s.Consolidated).Append(',').Append(s.Forgotten);
            if (s.ActN != null) for (int i = 0; i < s.ActN.Length; i++) sb.Append(i == 0 ? ':' : ',').Append(s.ActN[i]);
            return sb.ToString();
        }

        public static void FriendText(StringBuilder t, Friend f)
        {
            // Appends ':' and the times seen, then each usual-class weight to four decimals.
            t.Append(':').Append(JsNum.IntStr(f.Seen));
            if (f.Usual != null) foreach (float u in f.Usual) t.Append(',').Append(JsNum.ToFixed(u, 4));
        }

        public static void WriteLife(Json.W w, Sim sim)
        {
            // Assumes the self exists, since its fields are read without a null check. The keys
            // written here are the ones ReadLife reads back.
            SelfLife s = sim.Self;
            w.Key("self").Obj();
            w.Key("a").Int(s.A).Key("e").F32s(s.E ?? new float[0]).Key("ringF").F32s(s.RingF).Key("ringA").Ints(s.RingA).Key("ringN").Int(s.RingN);
            w.Key("surprise").Dbl(s.Surprise).Key("actN").Ints(s.ActN ?? new int[0]).Key("actRelief").Dbls(s.ActRelief ?? new double[0]);
            w.Key("avg").F32s(s.Avg).Key("placeN").Ints(s.PlaceN).Key("trace").F32s(s.Trace).Key("traceN").Int(s.TraceN)
             .Key("traceAccN").Int(s.TraceAccN).Key("traceAcc").Dbl(s.TraceAcc).Key("traceEvery").Int(s.TraceEvery)
             .Key("cells").Ints(s.Cells).Key("consolidated").Int(s.Consolidated).Key("forgotten").Int(s.Forgotten);
            w.Key("short"); Memories(w, s.Short);
            w.Key("autobio"); Memories(w, s.Autobio);
            w.End();
        }

        static void Memories(Json.W w, List<AutoMemory> list)
        {
            // Closed is not written; ReadMemories sets it to true on every loaded memory.
            w.Arr();
            foreach (AutoMemory m in list)
                w.Obj().Key("t").Int(m.T).Key("cell").Int(m.Cell).Key("landmark").Int(m.Landmark).Key("act").Int(m.Act).Key("kind").Int(m.Kind)
                 .Key("valence").Dbl(m.Valence).Key("arousal").Dbl(m.Arousal).Key("relief").Dbl(m.Relief).Key("importance").Dbl(m.Importance)
                 .Key("surprise").Dbl(m.Surprise).Key("comp1").Str(m.Comp1).Key("comp2").Str(m.Comp2).Key("d0").Dbl(m.D0).End();
            w.EndArr();
        }

        /// <summary>A saved self, each value held in its range; null for a non-mind life.</summary>
        public static SelfLife ReadLife(object raw, Sim sim)
        {
            // Clearing Self first makes Ensure build fresh arrays sized to the current repertoire,
            // so a save from a differently sized repertoire fills only the overlap. A missing or
            // non-object save yields a fresh, zeroed self.
            if (sim == null || sim.Brain == null || !sim.Brain.Mind) return null;
            sim.Self = null;
            SelfLife s = Ensure(sim);
            JObj o = Json.AsObj(raw);
            if (o == null) return s;
            Floats(o["e"], s.E, -255, 255);
            Floats(o["ringF"], s.RingF, 0, 255);
            var ra = Json.AsArr(o["ringA"]);
            // Saved ring acts are clamped to -1..A-1 for the current act count.
            if (ra != null) for (int i = 0; i < s.RingA.Length && i < ra.Count; i++) s.RingA[i] = Json.ClampInt(ra[i], -1, s.A - 1);
            s.RingN = Json.ClampInt(o["ringN"], 0, int.MaxValue);
            s.Surprise = (float)Json.ClampNum(o["surprise"], 0, 255, 0);
            var an = Json.AsArr(o["actN"]);
            if (an != null) for (int i = 0; i < s.ActN.Length && i < an.Count; i++) s.ActN[i] = Json.ClampInt(an[i], 0, int.MaxValue);
            var ar = Json.AsArr(o["actRelief"]);
            if (ar != null) for (int i = 0; i < s.ActRelief.Length && i < ar.Count; i++) s.ActRelief[i] = Json.ClampNum(ar[i], -1, 1, 0);
            Floats(o["avg"], s.Avg, 0, 255);
            var pn = Json.AsArr(o["placeN"]);
            if (pn != null) for (int i = 0; i < s.PlaceN.Length && i < pn.Count; i++) s.PlaceN[i] = Json.ClampInt(pn[i], 0, int.MaxValue);
            Floats(o["trace"], s.Trace, 0, 255);
            s.TraceN = Json.ClampInt(o["traceN"], 0, int.MaxValue);
            s.TraceAccN = Json.ClampInt(o["traceAccN"], 0, int.MaxValue);
            // TraceEvery is clamped to at least 1, keeping the trace's closing rule well defined.
            s.TraceAcc = Json.ClampNum(o["traceAcc"], 0, 1e15, 0);
            s.TraceEvery = Json.ClampInt(o["traceEvery"], 1, 65536);
            var ce = Json.AsArr(o["cells"]);
            if (ce != null) for (int i = 0; i < s.Cells.Length && i < ce.Count; i++) s.Cells[i] = (byte)Json.ClampInt(ce[i], 0, 255);
            s.Consolidated = Json.ClampInt(o["consolidated"], 0, int.MaxValue);
            s.Forgotten = Json.ClampInt(o["forgotten"], 0, int.MaxValue);
            // Short and autobiographical lists are cut to their caps, so an oversized save cannot
            // exceed them.
            ReadMemories(o["short"], s.Short, SHORT_MAX);
            ReadMemories(o["autobio"], s.Autobio, AUTOBIO_MAX);
            return s;
        }

        /// <summary>
        /// Fills into only as far as both arrays go, clamping each number to lo..hi; a missing
        /// array leaves the existing values as they are, and extra saved values are ignored.
        /// </summary>
        static void Floats(object v, float[] into, double lo, double hi)
        {
            var a = Json.AsArr(v);
            if (a == null) return;
            for (int i = 0; i < into.Length && i < a.Count; i++) into[i] = (float)Json.ClampNum(a[i], lo, hi, 0);
        }

        /// <summary>
        /// Replaces the list's contents with the saved memories in their saved order, skipping
        /// non-objects and stopping at max. A comp that is not a string reads as null.
        /// </summary>
        static void ReadMemories(object v, List<AutoMemory> into, int max)
        {
            into.Clear();
            var a = Json.AsArr(v);
            if (a == null) return;
            for (int i = 0; i < a.Count && into.Count < max; i++)
            {
                JObj m = Json.AsObj(a[i]);
                if (m == null) continue;
                into.Add(new AutoMemory
                {
                    T = (long)Json.ClampNum(m["t"], 0, 1e15, 0), Cell = Json.ClampInt(m["cell"], 0, 16), Landmark = Json.ClampInt(m["landmark"], -1, 64),
                    Act = Json.ClampInt(m["act"], -1, 63), Kind = Json.ClampInt(m["kind"], -1, 255),
                    Valence = (float)Json.ClampNum(m["valence"], -1, 1, 0), Arousal = (float)Json.ClampNum(m["arousal"], 0, 1, 0),
                    Relief = (float)Json.ClampNum(m["relief"], -1, 1, 0), Importance = (float)Json.ClampNum(m["importance"], 0, 255, 0),
                    Surprise = (float)Json.ClampNum(m["surprise"], 0, 255, 0),
                    Comp1 = m["comp1"] as string, Comp2 = m["comp2"] as string, D0 = Json.ClampNum(m["d0"], 0, 1e9, 0), Closed = true,
                });
            }
        }
    }
}

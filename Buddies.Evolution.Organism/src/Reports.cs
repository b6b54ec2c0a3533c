/*
 * Reads simulator state (the sim, its world, the shared vale, its brain, chemistry and genome) and
 * copies it into report objects for observers, without changing the simulation itself. Some
 * builders reuse a report stored on the sim's own sub-state and return it untouched while the bio
 * clock has not advanced, so repeated reads within one tick cost nothing. Others allocate a fresh
 * report on every call. Form and rarity reports both go through the FormOf overload that fills
 * traits from a phenotype and hashes a build key. BrainActivity gathers the mind, development,
 * rhythm, space, health and rate sub-reports into one object. Most builders return null, a
 * default, false or an empty report when the sim, its world or the needed subsystem is absent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Buddies.Evolution.Pixels;

namespace Buddies.Evolution.Organism
{
    /// <summary>Observation builders that expose simulator state only: no
    /// renderer, protocol, seeding, accessory, or presentation concerns.</summary>
    public static class Reports
    {
        /// <summary>
        /// Picks the report to fill in this order: the caller's `into`, then the report stored on
        /// the form's contest state (created on first use), then a new one. Each call clears the
        /// per-bout fields first, so data from a finished bout never carries over into a later
        /// read.
        /// </summary>
        public static ContestReport ContestOf(Sim sim, ContestReport into = null)
        {
            FormLife f = sim != null ? sim.Form : null;
            ContestReport r = into != null ? into : (f != null
                ? (f.Contest.Report ?? (f.Contest.Report = new ContestReport()))
                : new ContestReport());
            // Valid only says whether a form exists. The bout fields are zeroed here and are set
            // again further down only if the sim is found in a live bout.
            r.Valid = f != null;
            r.InContest = false;
            r.Phase = -1;
            r.Cause = -1;
            r.Opponent = null;
            r.Hp = r.MaxHp = r.OppHp = r.OppMaxHp = r.Turn = 0;
            r.AfraidOf = null;
            // Without a form, only the rival list and cue fields are cleared. Tallies such as Wins
            // and Status keep whatever an earlier call left in a reused report.
            if (f == null)
            {
                r.Rivals.Clear();
                r.Cue = -1;
                r.CueRival = null;
                return r;
            }

            ContestLife c = f.Contest;
            r.Status = c.Status;
            r.Contests = c.Contests;
            r.Wins = c.Wins;
            r.Losses = c.Losses;
            r.Yields = c.Yields;
            r.Withdrew = c.Withdrew;
            r.Kos = c.Kos;
            r.Draws = c.Draws;
            r.DefeatsInRow = c.DefeatsInRow;
            // Passive switches on at three defeats in a row: 2 gives false, 3 or more gives true.
            r.Passive = c.DefeatsInRow >= 3;
            // The cast truncates the dominance level toward zero, so 87.9 reads as 87.
            r.Drive = (int)sim.Chem[(int)ChemicalId.Dominance];
            r.Cue = c.Cue;
            r.CueRival = c.RivalSeed;
            // Copies five use and watched slots. Both the source arrays and the report arrays must
            // hold at least five entries.
            for (int i = 0; i < 5; i++)
            {
                r.Uses[i] = c.Uses.Uses[i];
                r.Watched[i] = c.Uses.Watched[i];
            }

            // Grows or shrinks the reused list to the source count by adding or removing at the
            // end, so existing RivalRecord objects are reused rather than reallocated.
            int n = c.Rivals.Count;
            while (r.Rivals.Count < n) r.Rivals.Add(new RivalRecord());
            while (r.Rivals.Count > n) r.Rivals.RemoveAt(r.Rivals.Count - 1);
            // Copies each rival into its slot, then bubbles it left while its Fear beats its left
            // neighbour. The list ends sorted by descending fear. Example: fears 3, 7, 7 become 7,
            // 3 after i=1; at i=2 the second 7 passes the 3 but not the first 7, giving 7, 7, 3.
            for (int i = 0; i < n; i++)
            {
                RivalRecord src = c.Rivals[i];
                RivalRecord dst = r.Rivals[i];
                dst.Seed = src.Seed;
                dst.Contests = src.Contests;
                dst.Wins = src.Wins;
                dst.Losses = src.Losses;
                dst.Yields = src.Yields;
                dst.Fear = src.Fear;
                dst.Cause = src.Cause;
                dst.LastTick = src.LastTick;
                // Strict greater-than, so ties retain incumbents.
                for (int j = i; j > 0 && r.Rivals[j].Fear > r.Rivals[j - 1].Fear; j--)
                { RivalRecord t = r.Rivals[j]; r.Rivals[j] = r.Rivals[j - 1]; r.Rivals[j - 1] = t; }
            }
            // The feared rival comes from Contest.MostFeared and not from the sorted list, so
            // AfraidOf can differ from Rivals[0].
            RivalRecord feared = Contest.MostFeared(sim);
            r.AfraidOf = feared != null ? feared.Seed : null;

            // A missing world or shared state passes a null vale to IndexOf. Only a non-negative
            // index means the sim is in a bout.
            ValeShared v = sim.World != null ? sim.World.Shared : null;
            int b = Contest.IndexOf(v, sim.GenomeSeed);
            if (b >= 0)
            {
                ContestBout x = v.Contests[b];
                // p is this sim's side: 0 when it is A, else 1. The opponent and the battle
                // participant entries are read from the other side, 1 - p.
                int p = x.A == sim.GenomeSeed ? 0 : 1;
                r.InContest = true;
                r.Phase = x.Phase;
                r.Cause = x.Cause;
                r.Opponent = p == 0 ? x.B : x.A;
                r.Turn = x.Turn;
                // Hit points are filled only once a battle object exists. Before that they stay at
                // the zeros set above.
                if (x.Battle != null)
                {
                    Participant[] parts = x.Battle.Participants;
                    r.Hp = parts[p].CurrentHp;
                    r.MaxHp = parts[p].MaxHp;
                    r.OppHp = parts[1 - p].CurrentHp;
                    r.OppMaxHp = parts[1 - p].MaxHp;
                }
            }
            return r;
        }

        /// <summary>
        /// Builds the form report once per bio tick and stores it on the form state. Every sim
        /// without a form gets the shared EMPTY_FORM instance.
        /// </summary>
        public static FormReport FormOf(Sim sim)
        {
            FormLife f = sim != null ? sim.Form : null;
            if (f == null) return EMPTY_FORM;
            FormReport r = f.Report ?? (f.Report = new FormReport());
            // An equal bio clock means the stored report is still current, so it is returned
            // without recomputing.
            if (r.Valid && r.Bio == sim.Clocks.Bio) return r;
            FormPhen p = FormPhen.Of(sim);
            // Without a body the size defaults to 0.5. The size is cubed before the call, so 0.5
            // passes a mass of 0.125.
            double mass = sim.Body != null ? sim.Body.Size : 0.5;
            int liRaw = sim.Lifespan;
            // A lifespan of zero or less counts as 1, so the life fraction Age/li never divides by
            // zero.
            double li = liRaw > 0 ? liRaw : 1.0;
            double stunt = FormGrowth.Stunt(p, f);
            // The overload clears ScarCount and sets a fresh BuildKey. Scars must therefore be
            // written after this call, and their counts folded into the key after that.
            FormOf(p, r, mass * mass * mass, stunt, Body.Age(sim) / li);
            r.Valid = true;
            r.Bio = sim.Clocks.Bio;
            int n = 0, healed = 0;
            // Copies at most 16 scars in list order and drops the rest. A Healed value of zero or
            // more counts the scar as healed.
            for (int i = 0; i < f.Scars.Count && n < 16; i++)
            {
                FormScarRec s = f.Scars[i];
                r.Scars[n++] = new FormScar
                {
                    Part = s.Part, U = s.U, V = s.V, Size = (float)s.Size, Born = s.Born, Healed = s.Healed,
                };
                if (s.Healed >= 0) healed++;
            }
            r.ScarCount = n;
            // Folding the scar count and the healed count into the key makes a differently scarred
            // body hash differently from an identical unscarred one.
            r.BuildKey = Mix(r.BuildKey, (uint)n);
            r.BuildKey = Mix(r.BuildKey, (uint)healed);
            return r;
        }

        /// <summary>
        /// Copies phenotype fields into the report and computes the structural BuildKey.
        /// FormOf(Sim) calls it with the real mass, stunt and life fraction; Fill calls it with the
        /// adult mass, zero stunt and zero life fraction.
        /// </summary>
        public static void FormOf(FormPhen p, FormReport r, double mass, double stunt, double lifeF)
        {
            // The stunt fraction shrinks only the mass used for classification. For example,
            // AdultMass 2.0 with stunt 0.25 classifies as 1.5, while r.AdultMass keeps the full
            // 2.0.
            double adultMass = p.AdultMass * (1.0 - stunt);
            r.Form = p.Classify(adultMass);
            r.Cover = p.Cover;
            r.Segments = p.Segments;
            int[] v0 = p.Vals[0];
            int[] v6 = p.Vals[6];
            // Four segments. Segment lengths come from Vals[0] entries 14 to 17 and girths from
            // entries 18 to 21.
            for (int s = 0; s < 4; s++)
            {
                r.Pairs[s] = p.Pairs[s];
                r.SegLen[s] = v0[14 + s];
                r.SegGirth[s] = v0[18 + s];
                r.Kind[s, 0] = p.Kind[s, 0];
                r.Kind[s, 1] = p.Kind[s, 1];
            }
            r.Tail = p.Tail;
            r.TailLen = v0[24];
            r.Elongation = v0[25];
            r.LimbLen = v0[26];
            r.LimbGirth = v0[27];
            r.Neck = v0[28];
            r.Claws = p.Claws;
            r.Spines = v6[2];
            r.Jaws = v6[3];
            r.TailClub = v6[4];
            r.Traits = p.Traits;
            r.PatFeed = p.PatFeed;
            r.PatKill = p.PatKill;
            r.PatScale = p.PatScale;
            r.PatContrast = p.PatContrast;
            r.PatHue = p.PatHue;
            r.PatKind = p.PatKind;
            r.Mass = (float)mass;
            r.AdultMass = (float)p.AdultMass;
            r.Stunt = (float)stunt;
            r.LifeF = (float)lifeF;
            r.BHead = p.BHead;
            r.BLimb = p.BLimb;
            r.BWeapon = p.BWeapon;
            r.BWing = p.BWing;
            r.Neoteny = (float)p.Neoteny;
            r.AdultByte = p.Vals[5][1];
            // Starts from the FNV-1a 32-bit offset basis and hashes only structural traits. The
            // three weapon values from Vals[6] are shifted right by 6, so only value/64 counts:
            // 100 and 127 both hash as 1, and small changes leave the key unchanged.
            uint h = 2166136261u;
            h = Mix(h, (uint)p.Segments);
            for (int s = 0; s < 4; s++)
            {
                h = Mix(h, (uint)p.Pairs[s]);
                h = Mix(h, (uint)p.Kind[s, 0]);
                h = Mix(h, (uint)p.Kind[s, 1]);
            }
            h = Mix(h, (uint)p.Cover);
            h = Mix(h, (uint)p.Tail);
            h = Mix(h, (uint)p.Claws);
            h = Mix(h, (uint)(v6[2] >> 6));
            h = Mix(h, (uint)(v6[3] >> 6));
            h = Mix(h, (uint)(v6[4] >> 6));
            r.BuildKey = h;
            // Scar count starts at zero here. FormOf(Sim) fills the scars afterwards; Fill leaves
            // it at zero.
            r.ScarCount = 0;
        }

        /// <summary>
        /// One FNV-1a step (xor, then multiply by the FNV prime) followed by an xor-shift of 13
        /// that folds high bits down. The unchecked block lets the multiply wrap modulo 2^32
        /// instead of throwing.
        /// </summary>
        private static uint Mix(uint h, uint v)
        {
            unchecked
            {
                h ^= v;
                h *= 16777619u;
                h ^= h >> 13;
                return h;
            }
        }

        /// <summary>
        /// Builds a structural map of lobes and tracts and caches it on the brain. The cached map
        /// is reused until the neuron, dendrite or lobe count changes.
        /// </summary>
        public static BrainMap BrainMapOf(Sim sim)
        {
            Brain brain = sim != null ? sim.Brain : null;
            // A sim without a brain gets empty arrays, and nothing is cached.
            if (brain == null) return new BrainMap { Lobes = new LobeEntry[0], Tracts = new TractEntry[0], Traces = new string[0] };
            // Cache key example: 100 neurons, 400 dendrites and 8 lobes give 3100 + 2800 + 8 =
            // 5908.
            int key = brain.NeuronCount * 31 + brain.DendCount * 7 + brain.Lobes.Count;
            if (brain.MapCache is BrainMap cached && brain.MapKey == key) return cached;

            BrainMap map = new BrainMap
            {
                Mind = brain.Mind,
                Count = brain.Lobes.Count,
                Lobes = new LobeEntry[brain.Lobes.Count],
                TraceCount = brain.TraceCount,
                Traces = brain.Traces != null ? brain.Traces.ToArray() : new string[0],
            };
            // Size counts a lobe's base cells plus its grown neurons.
            for (int i = 0; i < brain.Lobes.Count; i++)
            {
                Lobe n = brain.Lobes[i];
                LobeEntry e = new LobeEntry
                {
                    Inst = n.Inst,
                    Kind = n.Id,
                    W = n.W,
                    H = n.H,
                    Offset = n.Offset,
                    Size = n.Size + n.Grown.Count,
                    Program = ProgramText(n.SvRule),
                    Learn = brain.Mind ? MindLearn.Decode(n.Learn) : null,
                    Parent = -1,
                };
                // Mind brains with an instance number above zero carry their own role and
                // position. Origin is 2 when the lobe has a parent, otherwise 0 or 1 depending on
                // whether its kind index falls inside the Norvanor.LOBES table.
                if (brain.Mind && n.Inst > 0)
                {
                    e.Role = n.Role; e.X = n.X; e.Y = n.Y; e.Z = n.Z;
                    e.Parent = n.Parent > 0 ? n.Parent : -1; e.BornGen = n.BornGen;
                    e.Origin = n.Parent <= 0 ? (n.KindIx < Norvanor.LOBES.Length ? 0 : 1) : 2;
                }
                else
                {
                    // Other lobes take a fixed position from MindGenome.POS by kind, and an
                    // unknown id falls back to index 7. Role is 1 for spawned lobes, 0 for input
                    // lobes, 2 for the decision lobe (matched by reference) and 1 for the rest.
                    int kx = Norvanor.LobeIndex(n.Id); if (kx < 0) kx = 7;
                    e.Role = n.Spawned ? 1
                        : (n.Input ? 0 : (object)n == (object)brain.Decision ? 2 : 1);
                    float[] p = MindGenome.POS[kx]; e.X = p[0]; e.Y = p[1]; e.Z = p[2];
                    e.Origin = n.Spawned ? 2 : 0;
                    // Spawned lobes get Inst -1 and are nudged 0.12 in x and y, so they do not sit
                    // on top of their kind's fixed position.
                    if (n.Spawned) { e.Inst = -1; e.X += 0.12f; e.Y += 0.12f; }
                }
                map.Lobes[i] = e;
            }

            List<TractEntry> tracts = new List<TractEntry>();
            // Mind brains already keep tract summaries, which are copied one to one.
            if (brain.Mind && brain.MindTracts != null)
                foreach (MindTractInfo t in brain.MindTracts)
                    tracts.Add(new TractEntry
                    {
                        Src = t.Src,
                        Dst = t.Dst,
                        Kind = t.Kind,
                        FanIn = t.FanIn,
                        Dendrites = t.Dendrites,
                        Plastic = t.Plastic,
                    });
            else
            {
                // Otherwise base dendrites are grouped by source lobe, destination lobe and the
                // low bit of their type. Source lobe goes in the high 32 bits, destination lobe
                // shifted left by one, type bit lowest: a=2, b=5, type 3 gives (2<<32)|10|1.
                Dictionary<long, TractEntry> byStructure = new Dictionary<long, TractEntry>();
                for (int d = 0; d < brain.BaseDendCount; d++)
                {
                    // Only the first BaseDendCount dendrites are scanned, so grown dendrites never
                    // appear in these tracts. Each end is mapped from neuron index to lobe through
                    // NeuronLobe.
                    int a = brain.NeuronLobe[brain.DSrcBirth[d]];
                    int b = brain.NeuronLobe[brain.DDst[d]];
                    long k = ((long)a << 32) | ((long)b << 1) | (brain.DType[d] & 1);
                    // The first dendrite of a group fixes the tract's Kind and Plastic flag. Later
                    // ones only add to the count.
                    if (!byStructure.TryGetValue(k, out TractEntry t))
                    {
                        t = new TractEntry { Src = a, Dst = b, Kind = brain.DType[d], Plastic = brain.DPlastic[d] != 0 };
                        byStructure[k] = t; tracts.Add(t);
                    }
                    t.Dendrites++;
                }
                foreach (TractEntry t in tracts)
                {
                    int size = brain.Lobes[t.Dst].Size;
                    // FanIn is the dendrite count divided by the destination lobe size, rounded
                    // up: 10 dendrites into a 4-cell lobe gives (10+3)/4 = 3. An empty lobe gives
                    // 0.
                    t.FanIn = size > 0 ? (t.Dendrites + size - 1) / size : 0;
                }
            }
            map.Tracts = tracts.ToArray();
            // The map is stored together with the key that was computed before it was built.
            brain.MapCache = map; brain.MapKey = key; return map;
        }

        /// <summary>
        /// Renders a rule as space-separated op names. An op outside the Norvanor.SVRULE_OPS table
        /// prints as "OP" plus its number. Ops 10, 11, 19, 20, 21 and 22 are followed by their
        /// argument. A null rule gives an empty string.
        /// </summary>
        public static string ProgramText(SvStep[] rule)
        {
            if (rule == null) return "";
            StringBuilder b = new StringBuilder(64);
            for (int i = 0; i < rule.Length; i++)
            {
                int op = rule[i].Op;
                if (i > 0) b.Append(' ');
                b.Append(op >= 0 && op < Norvanor.SVRULE_OPS.Length ? Norvanor.SVRULE_OPS[op] : "OP" + op);
                if (op == 10 || op == 11 || op == 19 || op == 20 || op == 21 || op == 22) b.Append(' ').Append(rule[i].Arg);
            }
            return b.ToString();
        }

        /// <summary>
        /// Built once per bio tick and stored on the self state. Sims that fail MindSelf.Is, or
        /// have no self state, all get the shared EMPTY_SELF.
        /// </summary>
        public static SelfReport SelfReportOf(Sim sim)
        {
            SelfLife slf = sim != null ? sim.Self : null;
            if (slf == null || !MindSelf.Is(sim)) return EMPTY_SELF;
            SelfReport r = slf.Report ?? (slf.Report = new SelfReport());
            if (r.Valid && r.Bio == sim.Clocks.Bio) return r;
            r.Valid = true;
            r.Bio = sim.Clocks.Bio;
            // MindSelf.Concept fills the concept fields of this report before the surprise, trace,
            // act and memory sections below are written.
            MindSelf.Concept(sim, slf, r, true);
            r.Surprise = slf.Surprise;
            r.SurpriseTotal = slf.Avg[0];
            r.SurpriseEnergy = slf.Avg[1];
            r.SurpriseWater = slf.Avg[2];
            r.SurprisePain = slf.Avg[3];
            r.TraceN = slf.TraceN;
            r.TraceEvery = slf.TraceEvery;
            // Copies exactly 64 trace entries, so both arrays must hold at least 64.
            Array.Copy(slf.Trace, r.Trace, 64);

            Repertoire rep = sim.Rep;
            // At most 64 acts are listed. Mean relief is total relief divided by use count, and 0
            // for an act never used.
            r.Acts = Math.Min(slf.A, 64);
            for (int a = 0; a < r.Acts; a++)
            {
                r.ActId[a] = rep.Acts[a];
                r.ActCount[a] = slf.ActN[a];
                r.ActMeanRelief[a] = slf.ActN[a] > 0 ? (float)(slf.ActRelief[a] / slf.ActN[a]) : 0f;
            }

            // For each of 16 features, only acts used at least 12 times count, and at least two
            // are needed. The act whose E value lies furthest from their mean wins. E is stored
            // act-major at a*16+f. Example: values 0.2, 0.5, 0.8 have mean 0.5 and deviations
            // -0.3, 0, 0.3; the first act wins, with delta 0.2 and own -0.3.
            r.KnowN = 0;
            for (int f = 0; f < 16; f++)
            {
                double sum = 0; int n = 0;
                for (int a = 0; a < slf.A; a++)
                    if (slf.ActN[a] >= 12) { sum += slf.E[a * 16 + f]; n++; }
                if (n < 2) continue;
                double mean = sum / n;
                // The first action keeps the place when two deltas tie.
                int winner = -1;
                float bestDelta = 0f, bestOwn = 0f, bestMagnitude = 0f;
                for (int a = 0; a < slf.A; a++)
                {
                    if (slf.ActN[a] < 12) continue;
                    float value = slf.E[a * 16 + f];
                    float own = (float)(value - mean);
                    float magnitude = own < 0 ? -own : own;
                    if (magnitude > bestMagnitude)
                    {
                        bestMagnitude = magnitude; winner = a; bestDelta = value; bestOwn = own;
                    }
                }
                // A feature where every qualifying act sits exactly on the mean has no winner and
                // is skipped.
                if (winner < 0 || bestMagnitude <= 0) continue;
                // Inserts into a list of at most 8, sorted by descending absolute deviation. k
                // moves left past entries with a smaller magnitude, so a tie lands after the
                // earlier entry. k == 8 means the list is full and the new entry is weaker, so it
                // is dropped.
                int k = r.KnowN;
                while (k > 0 && Math.Abs(r.KnowOwn[k - 1]) < bestMagnitude) k--;
                if (k < 8)
                {
                    // Starting from min(KnowN, 7) lets the eighth entry fall off when the list is
                    // already full.
                    for (int j = Math.Min(r.KnowN, 7); j > k; j--)
                    {
                        r.KnowAct[j] = r.KnowAct[j - 1];
                        r.KnowFeature[j] = r.KnowFeature[j - 1];
                        r.KnowDelta[j] = r.KnowDelta[j - 1];
                        r.KnowOwn[j] = r.KnowOwn[j - 1];
                    }
                    // KnowAct holds the repertoire's action id, not the loop index. KnowDelta
                    // holds the raw value and KnowOwn the signed distance from the mean.
                    r.KnowAct[k] = rep.Acts[winner]; r.KnowFeature[k] = f; r.KnowDelta[k] = bestDelta; r.KnowOwn[k] = bestOwn;
                    if (r.KnowN < 8) r.KnowN++;
                }
            }

            r.AutobioCount = slf.Autobio.Count;
            r.ShortCount = slf.Short.Count;
            r.Consolidated = slf.Consolidated;
            r.Forgotten = slf.Forgotten;
            r.TopN = 0;
            // Keeps the five most important autobiographical memories with the same insertion
            // scheme. Equal importance keeps the earlier memory ahead.
            for (int i = 0; i < slf.Autobio.Count; i++)
            {
                AutoMemory m = slf.Autobio[i];
                int k = r.TopN;
                while (k > 0 && r.Top[k - 1].Importance < m.Importance) k--;
                if (k < 5)
                {
                    for (int j = Math.Min(r.TopN, 4); j > k; j--) r.Top[j] = r.Top[j - 1];
                    r.Top[k] = m; if (r.TopN < 5) r.TopN++;
                }
            }
            // Slots past TopN are nulled, so a reused report never shows memories from an earlier
            // build.
            for (int i = r.TopN; i < 5; i++) r.Top[i] = null;
            // Copies exactly eight cells.
            Array.Copy(slf.Cells, r.Cells, 8);
            return r;
        }

        /// <summary>
        /// Clears the report first, then marks it Valid only for sims with a form genome. A missing
        /// frozen model or phenotype still returns a valid report at tier 0 with zero score.
        /// </summary>
        public static RarityReport RarityOf(Sim sim, RarityReport into = null)
        {
            RarityReport r = into != null ? into : new RarityReport();
            ResetRarity(r);
            if (!FormGenome.Is(sim)) return r;
            r.Valid = true;
            RarityModel margins = RarityModel.Frozen;
            if (margins == null) return r;
            FormPhen p = FormPhen.Of(sim);
            if (p == null) return r;
            return Fill(r, p, margins, sim.Diploid);
        }

        /// <summary>
        /// Same as the sim overload, but expresses the phenotype from a genome. The diploid genome
        /// is used only for the mutation tally.
        /// </summary>
        public static RarityReport RarityOf(Genome g, DiploidGenome d, RarityReport into = null)
        {
            RarityReport r = into != null ? into : new RarityReport();
            ResetRarity(r);
            if (!FormGenome.Is(g)) return r;
            r.Valid = true;
            RarityModel margins = RarityModel.Frozen;
            if (margins == null) return r;
            return Fill(r, FormPhen.Express(g), margins, d);
        }

        /// <summary>
        /// Puts every field back to its empty state, tier 0 with its name. NewestGen -1 lets the
        /// first mutated allele of generation -1 or later replace it in Fill.
        /// </summary>
        private static void ResetRarity(RarityReport r)
        {
            r.Valid = false;
            r.Tier = 0;
            r.Name = RARITY_TIER_NAMES[0];
            r.Score = 0;
            r.ScoreQ = 0;
            r.Novel = 0;
            r.Version = 0;
            r.MutatedAlleles = 0;
            r.NewestGen = -1;
            r.NewestOp = -1;
            for (int i = 0; i < 3; i++)
            {
                r.Top[i] = null;
                r.TopBits[i] = 0;
            }
        }

        /// <summary>
        /// Reuses a scratch form report kept on the rarity report. FormOf runs with the adult mass,
        /// no stunt and life fraction 0, so rarity depends on the genome and not on current growth.
        /// RarityTraits.Read then turns the form into 17 trait values.
        /// </summary>
        private static RarityReport Fill(RarityReport r, FormPhen p, RarityModel margins, DiploidGenome d)
        {
            FormReport form = r.Scratch ?? (r.Scratch = new FormReport());
            FormOf(p, form, p.AdultMass, 0, 0);
            RarityTraits.Read(form, r.Vals, margins.SizeCuts);
            r.Version = margins.Version;
            long q = 0; int novel = 0;
            long e0 = -1, e1 = -1, e2 = -1;
            int i0 = -1, i1 = -1, i2 = -1;
            // Adds up each trait's bits in checked arithmetic, so an overflowing total throws
            // OverflowException instead of wrapping. Novel counts traits the model reports as
            // other.
            for (int i = 0; i < 17; i++)
            {
                long b = margins.BitsOf(i, r.Vals[i], out bool other);
                q = checked(q + b);
                if (other) novel++;
                // Keeps the three largest bit counts with strict comparisons, so ties keep the
                // earlier trait. Example: bits 5, 9, 9, 2 give index 1 (9), index 2 (9) and index
                // 0 (5).
                if (b > e0)
                { e2 = e1; i2 = i1; e1 = e0; i1 = i0; e0 = b; i0 = i; }
                else if (b > e1) { e2 = e1; i2 = i1; e1 = b; i1 = i; }
                else if (b > e2) { e2 = b; i2 = i; }
            }
            // The score is kept both as the exact integer ScoreQ and as its double conversion, and
            // the tier is chosen from the integer.
            r.ScoreQ = q; r.Score = ExactBoundary.ToDouble(q);
            r.Novel = novel; r.Tier = margins.TierOf(q);
            r.Name = RARITY_TIER_NAMES[r.Tier];
            // Slots stay null when fewer than three traits were ranked.
            if (i0 >= 0) { r.Top[0] = margins.Words(i0, r.Vals[i0]); r.TopBits[0] = ExactBoundary.ToDouble(e0); }
            if (i1 >= 0) { r.Top[1] = margins.Words(i1, r.Vals[i1]); r.TopBits[1] = ExactBoundary.ToDouble(e1); }
            if (i2 >= 0) { r.Top[2] = margins.Words(i2, r.Vals[i2]); r.TopBits[2] = ExactBoundary.ToDouble(e2); }
            // Scans both homologs of 20 chromosomes each and skips empty ones. Form alleles with a
            // nonzero OriginOp count as mutated. The >= comparison lets a later allele of the same
            // generation replace the recorded op.
            if (d != null)
                for (int h = 0; h < 2; h++)
                    for (int c = 0; c < 20; c++)
                    {
                        Chromosome chr = d.Homologs[h][c];
                        if (chr == null) continue;
                        for (int x = 0; x < chr.Genes.Count; x++)
                        {
                            Allele a = chr.Genes[x];
                            if (a.Gene.Type != GeneType.Form || a.OriginOp == 0) continue;
                            r.MutatedAlleles++;
                            if (a.OriginGen >= r.NewestGen) { r.NewestGen = a.OriginGen; r.NewestOp = (byte)a.OriginOp; }
                        }
                    }
            return r;
        }

        #region Observer conversions

        /// <summary>
        /// R rounds through JsNum.MathRound. D widens a float array to doubles and turns null into
        /// an empty array. C255 clamps through Js.Clamp255.
        /// </summary>
        private static double R(double v) => JsNum.MathRound(v);
        private static double[] D(float[] a)
        {
            if (a == null) return new double[0];
            double[] r = new double[a.Length];
            for (int i = 0; i < a.Length; i++) r[i] = a[i];
            return r;
        }
        private static double C255(double v) => Js.Clamp255(v);

        #endregion

        #region Brain, mind, and world reports

        /// <summary>
        /// A new snapshot on each call, with no caching. sim must not be null, because it is read
        /// before any check. For each lobe it records the peak activation and the count of cells
        /// above 12; the peak starts at 0, so a lobe with only negative values reports 0.
        /// </summary>
        public static BrainSnapshot SnapshotBrain(Sim sim)
        {
            Brain brain = sim.Brain;
            BrainSnapshot r = new BrainSnapshot { Lobes = new List<LobeView>(), ActionName = "rest", DecisionWinner = -1 };
            if (brain == null) return r;
            float[] n = sim.Neurons;
            float[] d = sim.Dendrites;
            for (int i = 0; i < brain.Lobes.Count; i++)
            {
                Lobe lb = brain.Lobes[i];
                double mx = 0; int active = 0;
                for (int j = 0; j < lb.Size; j++)
                {
                    double v = n[lb.Offset + j];
                    if (v > mx) mx = v;
                    if (v > 12) active++;
                }
                r.Lobes.Add(new LobeView { Id = lb.Id, Size = lb.Size, Active = active, Max = mx, Wta = lb.Wta, Input = lb.Input });
            }
            // Sums the weights of plastic dendrites that end inside the decision lobe's range
            // [Offset, Offset+Size).
            double ps = 0;
            Lobe dec = brain.Decision;
            if (dec != null)
                for (int i = 0; i < brain.DendCount; i++)
                    if (brain.DPlastic[i] != 0 && brain.DDst[i] >= dec.Offset && brain.DDst[i] < dec.Offset + dec.Size)
                        ps += d[i];
            r.NeuronCount = brain.NeuronCount; r.DendCount = brain.DendCount;
            r.Action = sim.LastAction;
            // Actions outside the Norvanor.ACTIONS table, including -1, are named "rest".
            r.ActionName = sim.LastAction >= 0 && sim.LastAction < Norvanor.ACTIONS.Length ? Norvanor.ACTIONS[sim.LastAction] : "rest";
            r.DecisionPlasticSum = ps; r.DecisionWinner = sim.DecWinner;
            // Attend is copied into a new object, not shared with the sim.
            r.Attend = sim.Attend == null ? null : new Attend { Kind = sim.Attend.Kind, Idx = sim.Attend.Idx };
            return r;
        }

        /// <summary>
        /// Fuller per-tick view than SnapshotBrain, with cell values, action values, learning
        /// statistics and the sub-reports built at the end. Like SnapshotBrain, it reads sim before
        /// any null check.
        /// </summary>
        public static BrainActivityReport BrainActivity(Sim sim)
        {
            Brain brain = sim.Brain;
            BrainActivityReport r = new BrainActivityReport
            {
                Lobes = new List<LobeView>(),
                Actions = new List<ActionValue>(),
                ActionName = "rest",
                DecisionWinner = -1,
            };
            if (brain == null) return r;
            float[] n = sim.Neurons;
            for (int i = 0; i < brain.Lobes.Count; i++)
            {
                Lobe lb = brain.Lobes[i];
                List<double> cells = new List<double>(lb.Size + lb.Grown.Count);
                // Cell values are clamped to 0..255. Spawned lobes then append their grown
                // neurons, read through the stored neuron indices, so Size counts the appended
                // cells too.
                for (int j = 0; j < lb.Size; j++)
                { double v = n[lb.Offset + j]; cells.Add(v < 0 ? 0 : (v > 255 ? 255 : v)); }
                if (lb.Spawned)
                    for (int j = 0; j < lb.Grown.Count; j++)
                    { double v = n[lb.Grown[j]]; cells.Add(v < 0 ? 0 : (v > 255 ? 255 : v)); }
                r.Lobes.Add(new LobeView { Id = lb.Id, W = lb.W, H = lb.H, Size = cells.Count, Wta = lb.Wta, Input = lb.Input, Cells = cells.ToArray(), Spawned = lb.Spawned });
            }
            Lobe dec = brain.Decision;
            Repertoire rep = sim.Rep;
            // Lists actions up to the smaller of the repertoire size and the decision lobe size,
            // clamped to 0..255.
            if (dec != null)
                for (int i = 0; i < rep.A && i < dec.Size; i++)
                { double v = n[dec.Offset + i]; r.Actions.Add(new ActionValue { Name = rep.ActName(i), Value = v < 0 ? 0 : (v > 255 ? 255 : v) }); }
            int plasticDendrites = 0;
            for (int i = 0; i < brain.DendCount; i++) if (brain.DPlastic[i] != 0) plasticDendrites++;
            double psum = 0;
            if (dec != null)
                for (int i = 0; i < brain.DendCount; i++)
                    if (brain.DPlastic[i] != 0 && brain.DDst[i] >= dec.Offset && brain.DDst[i] < dec.Offset + dec.Size)
                        psum += sim.Dendrites[i];
            int pruned = 0;
            if (sim.Pruned != null)
                for (int i = 0; i < sim.Pruned.Length; i++) if (sim.Pruned[i] != 0) pruned++;
            double lifeFrac = BrainStep.LifeFrac(sim);
            int learnerN = 0, learnerCount = 0, looseN = 0;
            double eligSum = 0, gapSum = 0;
            // Learning statistics cover only plastic dendrites that are not pruned, and only when
            // eligibility traces exist. Example: four learners with eligibility 0.001, 0.003, 0.01
            // and 0 give learnerN 2 and LearningFrac 0.5. Every mean is 0 when there are no
            // learners.
            if (sim.Elig != null)
                for (int i = 0; i < brain.DendCount; i++)
                    if (brain.DPlastic[i] != 0 && (sim.Pruned == null || sim.Pruned[i] == 0))
                    {
                        learnerCount++; eligSum += sim.Elig[i];
                        if (sim.Elig[i] > 0.002) learnerN++;
                        if (sim.Loose != null && sim.Loose[i] != 0) looseN++;
                        if (sim.WSlow != null) gapSum += Math.Abs((double)sim.Dendrites[i] - sim.WSlow[i]);
                    }
            // Ach maps the acetylcholine level from 0..255 onto 1.0..1.6. Ne and Sero are plain
            // 0..1 fractions.
            r.M19 = new M19Report
            {
                LearningDends = learnerN,
                LearningFrac = learnerCount != 0 ? (double)learnerN / learnerCount : 0,
                EligMean = learnerCount != 0 ? eligSum / learnerCount : 0,
                WSlowGap = learnerCount != 0 ? gapSum / learnerCount : 0,
                Modulator = sim.Verdict,
                ChangePos = sim.ChangePos,
                Ach = 1 + 0.6 * (sim.Chem[(int)ChemicalId.Acetylcholine] / 255.0),
                Ne = sim.Chem[(int)ChemicalId.Norepinephrine] / 255.0,
                Sero = sim.Chem[(int)ChemicalId.Serotonin] / 255.0,
            };
            r.M21 = new M21Report
            {
                LooseDends = looseN,
                LooseFrac = learnerCount != 0 ? (double)looseN / learnerCount : 0,
                Migrations = sim.Migrations,
                Recycling = lifeFrac >= 0.3,
            };
            // Neurons past BaseNeuronCount are grown ones. Alive counts those with a nonzero
            // NAlive entry, and stays 0 when NAlive is absent.
            int grown = brain.NeuronCount - brain.BaseNeuronCount;
            int alive = 0;
            if (sim.NAlive != null)
                for (int i = brain.BaseNeuronCount; i < brain.NeuronCount; i++) if (sim.NAlive[i] != 0) alive++;
            r.M22 = new M22Report
            {
                GrownNeurons = grown,
                AliveGrown = alive,
                GrownDends = brain.DendCount - brain.BaseDendCount,
                Births = sim.Births,
                Deaths = sim.Deaths,
                NeuroStress = sim.NeuroStress,
                Growing = lifeFrac >= 0.3,
            };
            r.NeuronCount = brain.NeuronCount; r.DendCount = brain.DendCount;
            r.PlasticDends = plasticDendrites; r.DecisionPlasticSum = psum;
            r.Action = sim.LastAction;
            r.ActionName = sim.LastAction >= 0 && sim.LastAction < Norvanor.ACTIONS.Length ? Norvanor.ACTIONS[sim.LastAction] : "rest";
            r.DecisionWinner = sim.DecWinner;
            r.Attend = sim.Attend == null ? null : new Attend { Kind = sim.Attend.Kind, Idx = sim.Attend.Idx };
            r.KindValence = D(sim.KindValence); r.Lp = sim.Lp; r.Goal = sim.Goal; r.BestOpp = sim.BestOpp; r.Spoke = sim.Spoke;
            r.Mastery = sim.Chem[(int)ChemicalId.Certainty];
            // Synaptic density is plastic dendrites minus pruned ones, and the pruned count covers
            // every entry of Pruned.
            r.Plasticity = sim.Plasticity; r.PrunedDends = pruned; r.SynapticDensity = plasticDendrites - pruned;
            r.CritWindow = BrainStep.CritWindow(sim); r.LifeFrac = lifeFrac;
            r.Hearing = BrainStep.MatGate(lifeFrac, 0.0, 0.06);
            // The sub-reports are built last, each reading the sim on its own.
            r.M26 = MindReport(sim);
            r.M27 = DevReport(sim);
            r.M28 = RhythmReport(sim);
            r.M30 = SpaceReport(sim);
            r.M31 = HealthReport(sim);
            r.M36 = RateReport(sim);
            return r;
        }

        /// <summary>
        /// Reads eight antigen and antibody pairs from consecutive chemicals starting at Antigen0
        /// and Antibody0. Load is their antigen sum capped at 255. Worst is the highest antigen by
        /// strict comparison from 0, so it stays -1 when every level is 0. Known counts antibodies
        /// at 60 or above.
        /// </summary>
        public static HealthReport HealthReport(Sim sim)
        {
            float[] h = sim.Chem;
            int a0 = (int)ChemicalId.Antigen0, a1 = (int)ChemicalId.Antibody0;
            double load = 0, mx = 0; int worst = -1, known = 0;
            List<Titre> titre = new List<Titre>();
            for (int n = 0; n < 8; n++)
            {
                double ag = h[a0 + n], ab = h[a1 + n];
                load += ag; titre.Add(new Titre { N = n, Ag = ag, Ab = ab });
                if (ag > mx) { mx = ag; worst = n; }
                if (ab >= 60) known++;
            }
            int accountedImmunisations = 0;
            // Immunised counts development-log entries whose What is exactly "IMMUNISE".
            if (sim.DevLog != null)
                foreach (DevLogEntry entry in sim.DevLog)
                    if (entry.What == "IMMUNISE") accountedImmunisations++;
            return new HealthReport
            {
                Open = BrainStep.LifeFrac(sim) >= 0.3,
                Reserve = h[(int)ChemicalId.OrganReserve], Capacity = h[(int)ChemicalId.HealthCapacity],
                Mobilising = h[Norvanor.TfId(13)], Fed = h[Norvanor.TfId(11)] > 0,
                Load = load > 255 ? 255 : load, Worst = worst, WorstV = mx, Titre = titre,
                Known = known, Stress = h[(int)ChemicalId.Stress], Toxin = h[(int)ChemicalId.Toxicity],
                Immunised = accountedImmunisations,
            };
        }

        /// <summary>
        /// These reports are built by Body, Immune and Germ; here they are only forwarded.
        /// </summary>
        public static List<OrganRow> OrganReport(Sim sim) => Body.OrganReport(sim);
        public static ImmuneReport ImmuneReport(Sim sim) => Immune.Report(sim);
        public static GermReport GermReport(ValeShared v) => Germ.Report(v);
        public static AgeReport AgeReport(Sim sim) => Body.AgeReportOf(sim);
        public static List<ChemRow> HormoneReport(Sim sim) => Body.HormoneReport(sim);
        public static List<ChemRow> StoresReport(Sim sim) => Body.StoresReport(sim);

        /// <summary>
        /// Lists groups from 1 up to RxnMod's length, or 1 to 15 at a multiplier of 1.0 when RxnMod
        /// is absent. A group gets a name from the Norvanor.ENZYMES table if it is 5 or below, or
        /// if RxnMod is longer than 16. Unnamed groups within 1e-6 of 1.0 are left out; other
        /// unnamed ones show as "group N".
        /// </summary>
        public static RateReport RateReport(Sim sim)
        {
            List<EnzRow> enz = new List<EnzRow>();
            for (int g = 1; g < (sim.RxnMod != null ? sim.RxnMod.Length : 16); g++)
            {
                double m = sim.RxnMod != null ? sim.RxnMod[g] : 1.0;
                string label = g < Norvanor.ENZYMES.Length && (g <= 5 || (sim.RxnMod != null && sim.RxnMod.Length > 16)) ? Norvanor.ENZYMES[g] : null;
                if (string.IsNullOrEmpty(label) && Math.Abs(m - 1) < 1e-6) continue;
                enz.Add(new EnzRow { N = g, Name = string.IsNullOrEmpty(label) ? ("group " + JsNum.IntStr(g)) : label, M = m });
            }
            // The open flag uses the same 0.3 life-fraction gate as the health report. Min and Max
            // are fixed bounds reported with the global rate.
            return new RateReport
            {
                Open = BrainStep.LifeFrac(sim) >= 0.3,
                Enz = enz,
                Organ = sim.OrgMod != null ? sim.OrgMod[1] : 1.0,
                Awake = sim.Awake, Global = sim.RateMod, Min = 0.15, Max = 2.6,
            };
        }

        /// <summary>
        /// Without a successor matrix (Sr) the report is zeroed, and Depth falls back to 2 when
        /// PlanDepth is unset.
        /// </summary>
        public static MindReport MindReport(Sim sim)
        {
            Repertoire rep = sim.Rep;
            int A = rep.A;
            if (sim.Sr == null)
                return new MindReport { Warm = 0, States = 0, Seen = 0, Categories = 0, Replays = 0, Plan = new double[0],
                    Intent = -1, Known = 0, Depth = sim.PlanDepth ?? 2, Rehearsal = 0, Course = new int[0], Fallback = -1,
                    CourseTrust = 0, Cats = new List<Category>() };

            int known = 0;
            // Known counts SrB entries that are not the 65535 marker.
            for (int b = 0; b < sim.SrB.Length; b++) if (sim.SrB[b] != 65535) known++;
            // States counts rows of the 192 by 192 matrix that have any entry above 0.01.
            int states = 0;
            for (int i = 0; i < 192; i++)
            {
                int o = i * 192; bool used = false;
                for (int j = 0; j < 192; j++) if (sim.Sr[o + j] > 0.01) { used = true; break; }
                if (used) states++;
            }

            // Intent is the first action with the highest plan value. Without SrPlan every plan
            // value is 0 and intent stays -1.
            double[] plan = new double[A]; int intent = -1; double best = -1000000000;
            for (int a0 = 0; a0 < A; a0++)
            {
                double p = sim.SrPlan != null ? sim.SrPlan[a0] : 0;
                plan[a0] = p;
                if (sim.SrPlan != null && p > best) { best = p; intent = a0; }
            }
            List<Category> cats = new List<Category>();
            // For each prototype, finds the word slot with the highest weight (the first of
            // equals) and the best action by Pact. The word text is set only when the best weight
            // is above zero.
            for (int k = 0; k < sim.ProtoN; k++)
            {
                int bw = -1, bslot = -1;
                int slots = Words.SlotsOf(sim);
                for (int j = 0; j < slots && k * slots + j < sim.Pword.Length; j++)
                {
                    int w = sim.Pword[k * slots + j];
                    if (w > bw) { bw = w; bslot = j; }
                }
                int av = 0; double ba = -1000000000;
                for (int a = 0; a < A; a++)
                {
                    double v = sim.Pact[k * A + a];
                    if (v > ba) { ba = v; av = a; }
                }
                cats.Add(new Category { N = sim.Pn[k], Word = bw > 0 ? (Doors.WordOfSlot(sim, bslot) ?? "") : "", Act = rep.ActName(av), Val = ba });
            }
            // SrCourse holds the first and second course steps, the fallback and a trust
            // percentage. Steps that are valid repertoire indices are mapped to action ids through
            // rep.Acts, and so is intent.
            int c0 = sim.SrCourse != null ? sim.SrCourse[0] : -1, c1 = sim.SrCourse != null ? sim.SrCourse[1] : -1, fb = sim.SrCourse != null ? sim.SrCourse[2] : -1;
            int course = sim.SrCourse != null ? sim.SrCourse[3] : 0;
            if (c0 >= 0 && c0 < A) c0 = rep.Acts[c0]; if (c1 >= 0 && c1 < A) c1 = rep.Acts[c1]; if (fb >= 0 && fb < A) fb = rep.Acts[fb]; if (intent >= 0 && intent < A) intent = rep.Acts[intent];
            // Rehearsal ramps from 0 at 12000 seen states to 1 at 18000, is capped by an adulthood
            // ramp from life fraction 0.30 to 0.35, and is then halved. Example: 15000 seen gives
            // 0.5; life fraction 0.32 gives 0.4; the smaller is 0.4, halved to 0.2. The !(x > 0)
            // test also turns NaN into 0.
            double rehearsal = (sim.SrSeen - 12000) / 6000.0; if (!(rehearsal > 0)) rehearsal = 0; else if (rehearsal > 1) rehearsal = 1;
            double adulthood = (Body.Age(sim) / (sim.Lifespan == 0 ? 1 : sim.Lifespan) - 0.3) / 0.05;
            if (!(adulthood > 0)) adulthood = 0; else if (adulthood > 1) adulthood = 1;
            if (adulthood < rehearsal) rehearsal = adulthood;
            rehearsal *= 0.5;
            return new MindReport
            {
                Warm = sim.PlanWarm, States = states, Seen = sim.SrSeen,
                Categories = sim.ProtoN, Cats = cats, Replays = sim.Replays, Plan = plan, Intent = intent, Known = known,
                KnownFrac = (double)known / (192 * A), Proto = sim.Proto,
                Memories = sim.Episodes != null ? sim.Episodes.Count : 0,
                Depth = sim.PlanDepth ?? 2, Rehearsal = rehearsal,
                Course = c0 < 0 ? new int[0] : (c1 < 0 ? new int[] { c0 } : new int[] { c0, c1 }),
                Fallback = fb, CourseTrust = course / 100.0,
            };
        }

        /// <summary>
        /// Always fills the 464 transcription-factor levels and four modifiers. The rest needs a
        /// biochem plan.
        /// </summary>
        public static DevReport DevReport(Sim sim)
        {
            BiochemPlan plan = sim.Plan;
            Brain brain = sim.Brain;
            DevReport r = new DevReport { Tf = new double[464], Genes = new List<DevGene>(), Lobes = new List<DevLobeView>(), Log = new List<DevLogEntry>(), Built = sim.DevBuilt, Mod = new double[4] };
            for (int i = 0; i < 464; i++) r.Tf[i] = sim.Chem[Norvanor.TfId(i)];
            for (int i = 0; i < 4; i++) r.Mod[i] = sim.DevMod != null ? sim.DevMod[i] : 0f;
            if (plan == null) return r;

            // Emitters, receptors, reactions and effectors go into four lists so one loop can
            // count expressed and silenced regulators. Cond 0 means always expressed.
            List<System.Collections.Generic.IList<BioReg>> lists = new List<System.Collections.Generic.IList<BioReg>>
            {
                new List<BioReg>(plan.Emitters),
                new List<BioReg>(plan.Receptors),
                new List<BioReg>(plan.Reactions),
                new List<BioReg>(),
            };
            foreach (BioEffector e in plan.Effectors) ((List<BioReg>)lists[3]).Add(e);
            foreach (System.Collections.Generic.IList<BioReg> src in lists)
                foreach (BioReg e in src)
                    if (e.Cond == 0 || BiochemStep.Expressed(sim, plan, e)) r.Expressed++; else r.Silenced++;

            r.Effectors = plan.Effectors.Count;
            for (int i = 0; i < plan.Effectors.Count; i++)
            {
                BioEffector e = plan.Effectors[i];
                bool expression = e.Cond == 0 || BiochemStep.Expressed(sim, plan, e);
                r.Genes.Add(new DevGene
                {
                    Hid = e.Hid,
                    Action = e.Action >= 0 && e.Action < Norvanor.EFFECTOR_ACTIONS.Length ? Norvanor.EFFECTOR_ACTIONS[e.Action] : "?",
                    Src = e.Src, Dst = e.Dst, Tf = e.TfN,
                    Level = sim.Chem[e.Tf], Threshold = e.Threshold,
                    Fired = sim.DevFired != null && i < sim.DevFired.Length ? sim.DevFired[i] : 0,
                    Budget = e.Budget, Expressing = expression,
                    Ready = expression && sim.Chem[e.Tf] >= e.Threshold,
                });
            }

            if (brain != null)
                for (int i = 0; i < brain.Lobes.Count; i++)
                {
                    Lobe lb = brain.Lobes[i];
                    if (!lb.Spawned) continue;
                    int alive = 0;
                    // Counts every grown cell as alive when NAlive is absent.
                    for (int j = 0; j < lb.Grown.Count; j++) if (sim.NAlive == null || sim.NAlive[lb.Grown[j]] != 0) alive++;
                    r.Lobes.Add(new DevLobeView { Id = lb.Id, Hid = lb.Hid, Cells = lb.Grown.Count, Alive = alive });
                }
            if (sim.DevLog != null) r.Log.AddRange(sim.DevLog);
            r.GrownTract = brain != null ? brain.DendCount - brain.BaseDendCount : 0;
            // Ticks until the bio clock next reaches a multiple of 256: clock 1000 gives 1000 %
            // 256 = 232, so 24. On an exact multiple it gives 256, not 0.
            r.NextTick = 256 - (int)(sim.Clocks.Bio % 256);
            return r;
        }

        /// <summary>
        /// Phase is the angle of (wake-100, rest-110) as a fraction of a full turn, moved into [0,
        /// 1). Wake 100 with rest 120 gives atan2(10, 0) = π/2, so 0.25. Light counts as lit only
        /// while the last light time is no more than 240 ticks old.
        /// </summary>
        public static RhythmReport RhythmReport(Sim sim)
        {
            double wake = sim.Chem[Norvanor.TfId(5)], rest = sim.Chem[Norvanor.TfId(6)], lightTf = sim.Chem[Norvanor.TfId(7)];
            double dawn = sim.Chem[Norvanor.TfId(8)], ratchet = sim.Chem[Norvanor.TfId(9)];
            long now = sim.Clocks.Bio;
            bool lit = sim.Light != null && sim.LightT != null && !(now - sim.LightT.Value > 240);
            double raw = Math.Atan2(rest - 110.0, wake - 100.0) / (Math.PI * 2);
            if (raw < 0) raw++;

            // Steering comes from the first wakefulness emitter with a cis site: it is true if
            // that emitter is expressed.
            bool steering = false;
            BiochemPlan plan = sim.Plan;
            if (plan != null)
                for (int i = 0; i < plan.Emitters.Count; i++)
                {
                    BioEmitter e = plan.Emitters[i];
                    if (e.Chem != (int)ChemicalId.Wakefulness || !e.HasCis) continue;
                    steering = e.Cond == 0 || BiochemStep.Expressed(sim, plan, e);
                    break;
                }
            return new RhythmReport
            {
                Wake = wake, Rest = rest, Light = lightTf, Dawn = dawn, Ratchet = ratchet,
                Asleep = Mind.IsAsleep(sim), Phase = raw, Days = sim.Days, Period = sim.DayLen,
                LastWake = sim.LastWakeT ?? -1, SinceWake = sim.LastWakeT == null ? -1 : now - sim.LastWakeT.Value,
                Lit = lit, LightLevel = lit ? sim.Light.Value : 0, EverLit = sim.DidLight, EverSlept = sim.DidSleep,
                Steering = steering, Diffs = plan != null ? plan.Diffs.Count : 0, Ratchets = plan != null ? plan.Ratchets.Count : 0,
            };
        }

        /// <summary>
        /// Needs a plan, a brain and at least one diffusing chemical; otherwise it returns the
        /// empty report with HasSpace false. EnsureSpace and RefreshLobeActivity run first, so the
        /// space cache and lobe activity are current before reading.
        /// </summary>
        public static SpaceReport SpaceReport(Sim sim)
        {
            BiochemPlan plan = sim.Plan; Brain brain = sim.Brain;
            SpaceReport r = new SpaceReport { Places = new List<Place>(), Peak = null, Spread = 0, Edges = 0,
                Chems = 0, Isolated = new List<string>(), Built = sim.GradBuilt };
            if (plan == null || brain == null || plan.DiffChem == null || plan.DiffChem.Count == 0) return r;
            SpaceCache space = BiochemStep.EnsureSpace(sim);
            if (space == null) return r;
            BiochemStep.RefreshLobeActivity(sim);
            int chem = plan.DiffChem[0];
            int k = 0;
            int nc = BiochemStep.NCOf(sim);
            int[] deg = new int[nc];
            // Degree counts both ends of each edge. Nodes with degree 0 are listed as isolated.
            for (int e = 0; e < space.NE; e++) { deg[space.Ea[e]]++; deg[space.Eb[e]]++; }
            double lo = 1000000000, hi = -1000000000;
            // Only nodes mapped to a lobe are reported. Each value is read with stride 6 at offset
            // k = 0, which is the first diffusing chemical.
            for (int i = 0; i < nc; i++) if (space.LobeOf[i] >= 0)
            {
                double v = sim.ChemLobe != null ? sim.ChemLobe[i * 6 + k] : 0;
                r.Places.Add(new Place { Id = brain.Lobes[space.LobeOf[i]].Id, V = v, Act = BiochemStep.LOBE_ACT[i], Deg = deg[i], Spawned = brain.Lobes[space.LobeOf[i]].Spawned });
                if (deg[i] == 0) r.Isolated.Add(brain.Lobes[space.LobeOf[i]].Id);
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }
            r.Peak = BiochemStep.GradPeak(sim, plan, chem);
            // Spread is highest minus lowest value, and 0 when no node was reported.
            r.Spread = hi > -1000000000 && lo < 1000000000 ? hi - lo : 0;
            r.Edges = space.NE; r.Chems = plan.DiffChem.Count; r.HasSpace = true;
            return r;
        }

        /// <summary>
        /// The home cell's centre is (Home + 0.5) / 16, so home 3 gives 0.21875, and no home gives
        /// -1. EnsureHome runs first so the home fields exist before they are read.
        /// </summary>
        public static HomeReport HomeReport(Sim sim)
        {
            World w = sim != null ? sim.World : null; if (w == null) return null;
            w.EnsureHome();
            return new HomeReport { N = 16, Home = w.Home, X = w.Home >= 0 ? (w.Home + 0.5) / 16.0 : -1, Zone = 12 * 12,
                Scent = WorldStep.HomeScent(sim), At = WorldStep.AtHome(sim), Grad = WorldStep.HomeGrad(sim),
                Comfort = sim.Chem[(int)ChemicalId.Comfort], Arrivals = sim.HomeArrivals, SettledAt = Rng.ToInt32(w.HomeT), Ca = D(w.HomeCa), Dwell = D(w.HomeDwell) };
        }

        /// <summary>
        /// Peak is the largest of the 16 smell cells, floored at 0. Scent is the clamped level of
        /// the cell under the world's X.
        /// </summary>
        public static ScentReport SmellReport(Sim sim)
        {
            World w = sim != null ? sim.World : null; if (w == null) return null;
            w.EnsureHome();
            double peak = 0;
            for (int i = 0; i < 16; i++) if (w.SmellCa[i] > peak) peak = w.SmellCa[i];
            return new ScentReport { N = 16, Ca = D(w.SmellCa), Peak = peak, Scent = C255(w.SmellCa[WorldStep.HomeCell(w.X)]),
                Grad = WorldStep.SmellGrad(sim), Drive = sim.Chem[(int)ChemicalId.SocialSmell], Threshold = 110 };
        }

        /// <summary>
        /// Same layout as the smell report, using comfort cells and the nearest kind-11 object.
        /// Chemical levels are rounded to integers.
        /// </summary>
        public static ScentReport ComfortReport(Sim sim)
        {
            World w = sim != null ? sim.World : null; if (w == null) return null;
            w.EnsureHome();
            double peak = 0;
            for (int i = 0; i < 16; i++) if (w.ComfortCa[i] > peak) peak = w.ComfortCa[i];
            Target t = WorldStep.Nearest(w, 11);
            return new ScentReport { N = 16, Ca = D(w.ComfortCa), Peak = peak, Scent = C255(w.ComfortCa[WorldStep.HomeCell(w.X)]),
                Grad = WorldStep.ComfortGrad(sim), Pull = WorldStep.ComfortPull(sim),
                Solace = (int)R(sim.Chem[(int)ChemicalId.Reassurance]), ToyX = t != null ? w.Objects[t.Idx].X : -1, ToyDist = t != null ? t.Dist : -1,
                Fear = (int)R(sim.Chem[(int)ChemicalId.Fearfulness]), Loneliness = (int)R(sim.Chem[(int)ChemicalId.Loneliness]), FearGate = 90, LonelyGate = 30 };
        }

        /// <summary>
        /// Coverage counts paint cells above 8 on the 16 by 12 canvas.
        /// </summary>
        public static CanvasReport CanvasReport(Sim sim)
        {
            World w = sim != null ? sim.World : null; if (w == null) return null;
            w.EnsureHome();
            Target t = WorldStep.Nearest(w, 12);
            int cover = 0;
            for (int i = 0; i < w.PaintV.Length; i++) if (w.PaintV[i] > 8) cover++;
            return new CanvasReport { W = 16, H = 12, V = D(w.PaintV), Hue = D(w.PaintH), Near = C255(sim.CanvasNear), Craft = (int)R(sim.Chem[(int)ChemicalId.Workmanship]),
                CanvasX = t != null ? w.Objects[t.Idx].X : -1, CanvasDist = t != null ? t.Dist : -1, Coverage = cover, Pull = WorldStep.PaintPull(sim),
                Boredom = (int)R(sim.Chem[(int)ChemicalId.Boredom]), Curiosity = (int)R(sim.Chem[(int)ChemicalId.Curiosity]) };
        }

        /// <summary>
        /// The nearest kind-16 object gives the cairn position and distance, or -1 for both when
        /// none is found.
        /// </summary>
        public static CairnReport CairnReport(Sim sim)
        {
            World w = sim != null ? sim.World : null; if (w == null) return null;
            w.EnsureHome();
            Target t = WorldStep.Nearest(w, 16);
            return new CairnReport { N = w.CairnN, Max = 10 * 8, Comp = D(w.CairnComp), Near = C255(sim.CairnNear), Make = (int)R(sim.Chem[(int)ChemicalId.Pride]),
                CairnX = t != null ? w.Objects[t.Idx].X : -1, CairnDist = t != null ? t.Dist : -1, Pull = WorldStep.BuildPull(sim),
                Boredom = (int)R(sim.Chem[(int)ChemicalId.Boredom]), Curiosity = (int)R(sim.Chem[(int)ChemicalId.Curiosity]) };
        }

        public static NestReport NestReport(Sim sim)
        {
            World w = sim != null ? sim.World : null; if (w == null) return null;
            w.EnsureHome();
            return new NestReport { N = w.NestN, Max = 24, Comp = D(w.NestComp), Near = C255(sim.NestNear), Nestle = (int)R(sim.Chem[(int)ChemicalId.Tending]),
                HomeX = w.Home >= 0 ? (w.Home + 0.5) / 16.0 : -1, Loneliness = (int)R(sim.Chem[(int)ChemicalId.Loneliness]),
                Boredom = (int)R(sim.Chem[(int)ChemicalId.Boredom]), Curiosity = (int)R(sim.Chem[(int)ChemicalId.Curiosity]) };
        }

        /// <summary>
        /// Hand fields without a value report -1 or are converted through Rng.ToInt32.
        /// </summary>
        public static HandReport HandReport(Sim sim)
        {
            if (sim == null) return null;
            return new HandReport { Active = WorldStep.HandActive(sim), X = sim.HandX ?? -1, Near = Rng.ToInt32(sim.HandNear), Fast = Rng.ToInt32(sim.HandFast),
                Loom = Rng.ToInt32(sim.HandLoom), Startles = sim.Startles, Visits = sim.HandVisits, Total = sim.HandTotal,
                Fear = (int)R(sim.Chem[(int)ChemicalId.Fearfulness]), Presence = (int)R(sim.Chem[(int)ChemicalId.Trust]), Pull = WorldStep.HandPull(sim) };
        }

        /// <summary>
        /// The familiarity array holds one entry per mark, at least one and at most MarkFam's
        /// length. Marks are copied into new objects.
        /// </summary>
        public static MarkReport MarkReport(Sim sim)
        {
            World w = sim != null ? sim.World : null; if (w == null) return null;
            WorldStep.EnsureMarks(w);
            WorldStep.MarkHit t = WorldStep.MarkTarget(sim);
            double[] fam = new double[Math.Min(Math.Max(1, w.Marks.Count), w.MarkFam.Length)];
            for (int i = 0; i < fam.Length; i++) fam[i] = w.MarkFam[i];
            List<WorldMark> marks = new List<WorldMark>();
            foreach (WorldMark m in w.Marks) marks.Add(new WorldMark { X = m.X, Kind = m.Kind, Y = m.Y });
            return new MarkReport { N = w.Marks.Count, Marks = marks, Fam = fam, Target = t != null ? t.Idx : -1, Pull = WorldStep.MarkPull(sim),
                At = sim.MarkIn, Visits = sim.MarkVisits, Curiosity = (int)R(sim.Chem[(int)ChemicalId.Curiosity]) };
        }

        /// <summary>
        /// Ambient temperature comes from the world position, or 128 without a world. Only 2D
        /// worlds with wilds add the wilds offset.
        /// </summary>
        public static ThermReport ThermReport(Sim sim)
        {
            if (sim == null) return null;
            double amb = sim.World != null ? WorldStep.AmbTempOf(sim.World.X) : 128.0;
            if (sim.World != null && sim.World.Dim == 2 && sim.World.Shared != null && sim.World.Shared.Wilds != null)
                amb += Buddies.Evolution.Organism.Wilds.TempOffset(sim);
            return new ThermReport { BodyTemp = sim.BodyTemp, Stress = sim.ThermStress, SetPoint = Immune.SetPoint(sim), Ambient = amb };
        }

        /// <summary>
        /// Lists 20 kinds, so KindValence must hold at least 20 entries. Names past the
        /// Norvanor.KIND_INFO table become "kind" plus the index.
        /// </summary>
        public static List<ValenceRow> ValenceReport(Sim sim)
        {
            if (sim == null || sim.KindValence == null) return null;
            List<ValenceRow> r = new List<ValenceRow>();
            for (int i = 0; i < 20; i++)
                r.Add(new ValenceRow { Kind = i, Name = i < Norvanor.KIND_INFO.Length ? Norvanor.KIND_INFO[i].Name : ("kind" + JsNum.IntStr(i)), V = sim.KindValence[i] });
            return r;
        }
        public static bool IsAsleep(Sim sim) => Mind.IsAsleep(sim);
        /// <summary>
        /// Counts only while asleep in a 2D world with craft state and not being carried. Actions 1
        /// to 4 count directly. Action 0 counts while hearth act 32 was started this round or the
        /// one before.
        /// </summary>
        public static bool SleepWalking(Sim sim)
        {
            if (!Sleeping2D(sim)) return false;
            int a = sim.LastAction;
            if (a >= 1 && a <= 4) return true;
            HearthLife h = sim.Hearth; ValeShared v = sim.World.Shared;
            return a == 0 && h != null && h.Act == 32 && !(v.Round - h.ActRound > 1);
        }
        public static bool SleepTalking(Sim sim) => Sleeping2D(sim) && sim.LastAction == 5;
        private static bool Sleeping2D(Sim sim)
        {
            World w = sim != null ? sim.World : null;
            return w != null && w.Dim == 2 && w.Shared != null && w.Shared.Craft != null && !w.Carried && Mind.IsAsleep(sim);
        }
        public static Target Nearest(World world, int kind) => WorldStep.Nearest(world, kind);
        public static string WordOfSlot(Sim sim, int slot) => Doors.WordOfSlot(sim, slot);
        public static int KindStim(int kind, int stimId) => Norvanor.KindStim(kind, stimId);
        public static double StimVerdict(Sim sim, int stimId) => BiochemStep.StimVerdict(sim, stimId);

        public static LessonReport Lesson(Sim sim)
        {
            if (sim == null || sim.World == null || sim.World.Dim != 2) return null;
            SocState s = sim.Soc ?? new SocState();
            World w = sim.World;
            LessonReport r = new LessonReport
            {
                Lessons = s.Lessons,
                FromCurator = s.FromCurator, Built = s.Built, Finished = s.Finished, GentleCarries = s.GentleCarries,
                DidLesson = s.DidLesson, LastTeacher = s.LastTeacher, LastKind = s.LastKind, LastAction = s.LastAction,
                LastVs = s.LastVs, LastBio = s.LastBio,
                CarryKind = s.CarryIdx >= 0 && s.CarryIdx < w.Objects.Count && w.Objects[s.CarryIdx].Carried ? w.Objects[s.CarryIdx].Kind : -1,
                SocialWeight = World2DSoc.SocialWeight(sim),
                GenomeVersion = sim.Genome != null && sim.Genome.Meta != null ? sim.Genome.Meta.GenomeVersion : 0,
            };
            for (int i = 0; i < s.Teachers.Count; i++)
            {
                Teacher t = s.Teachers[i];
                r.Teachers.Add(new Teacher { Seed = t.Seed, N = t.N, Kinds = t.Kinds, First = t.First, Last = t.Last });
            }
            return r;
        }

        public static int CarryKind(Sim sim)
        {
            // Returns the carried object's kind only when the stored index is in range and that
            // object is still marked carried; otherwise -1.
            World w = sim != null ? sim.World : null; SocState s = sim != null ? sim.Soc : null;
            if (w == null || s == null) return -1;
            int i = s.CarryIdx;
            return i >= 0 && i < w.Objects.Count && w.Objects[i].Carried ? w.Objects[i].Kind : -1;
        }
        /// <summary>
        /// The home cell is reported only in 2D worlds with a home index below 16 × 16.
        /// </summary>
        public static Where2D Where2D(Sim sim)
        {
            World w = sim != null ? sim.World : null; if (w == null) return null;
            bool nest = w.Dim == 2 && w.Home >= 0 && w.Home < 16 * 16;
            return new Where2D { X = w.X, Y = w.Y, Hx = w.Hx, Hy = w.Hy, Carried = w.Carried,
                HomeX = nest ? World2D.CellX(w.Home) : -1, HomeY = nest ? World2D.CellY(w.Home) : -1, LastAction = sim.LastAction,
                Reach = Reach(sim), Asleep = IsAsleep(sim), Alive = sim.Alive, Lv = w.Lv, FeetY = Ground.FeetY(w) };
        }
        /// <summary>
        /// Willingness to reach for the offered object: need × (1 + valence) / 2 × (1 − fear/255),
        /// clamped to 0..1. Need is repletion for ingestible kinds, boredom for playable ones, else
        /// 0. Example: repletion 204 (0.8), valence 0.5 and fear 51 give 0.8 × 0.75 × 0.8 = 0.48. A
        /// non-finite valence counts as 0.
        /// </summary>
        public static double Reach(Sim sim)
        {
            if (sim == null || !sim.Alive || sim.World == null || sim.World.Dim != 2) return 0;
            int i = World2DStep.OfferedIdx(sim); if (i < 0) return 0;
            WorldObject o = sim.World.Objects[i];
            Norvanor.KindInfo info = o.Kind >= 0 && o.Kind < Norvanor.KIND_INFO.Length ? Norvanor.KIND_INFO[o.Kind] : null; if (info == null) return 0;
            float[] c = sim.Chem;
            double val = sim.KindValence != null && o.Kind < sim.KindValence.Length ? sim.KindValence[o.Kind] : 0;
            if (!Js.IsFinite(val)) val = 0;
            double need = info.Ingestible ? c[(int)ChemicalId.Repletion] / 255.0
                : (info.Playable ? c[(int)ChemicalId.Boredom] / 255.0 : 0);
            double reach = need * (1 + val) / 2.0 * (1 - c[(int)ChemicalId.Fearfulness] / 255.0);
            return reach < 0 ? 0 : (reach > 1 ? 1 : reach);
        }

        /// <summary>
        /// Returns a default read with Has false when the vale has no ground.
        /// </summary>
        public static GroundRead GroundOf(Sim sim)
        {
            GroundRead r = default(GroundRead);
            World w = sim != null ? sim.World : null; ValeShared v = w != null ? w.Shared : null;
            if (v == null || v.Ground == null) return r;
            r.Has = true; r.Height = Ground.FeetY(w); r.Lv = w.Lv;
            // Grade is the rise along the heading over one step, as the climb count reads it.
            r.Grade = Ground.Grade(v, w.X, w.Y, w.Hx, w.Hy, 0.44);
            // A grade of 0.45 or more is steep.
            r.Steep = r.Grade >= 0.45;
            r.Wading = Ground.WadeAt(v, w.X, w.Y) != 0;
            r.UnderCanopy = Ground.CanopyAt(v, w.X, w.Y);
            r.Lookout = Ground.Lookout(v, w.X, w.Y);
            // Exempt tiles split in two: wet level 2 is a deck, anything else is stones.
            bool exempt = Ground.ExemptAt(v, w.X, w.Y), deck = exempt && Ground.WetAt(v, w.X, w.Y) == 2;
            r.OnDeck = deck; r.OnStones = exempt && !deck;
            if (v.Wilds != null) r.AirOff = Ground.AirOff(v, v.Wilds, Buddies.Evolution.Organism.Wilds.Now(v, v.Wilds), w.X, w.Y);
            r.Heat = Ground.HeatAt(v, w.X, w.Y);
            return r;
        }
        /// <summary>
        /// Camped and Remembered are set even when there is no current camp (CampX below 0) and the
        /// method returns false. At means within 4 units of the camp.
        /// </summary>
        public static bool CampOf(Sim sim, out CampRead c)
        {
            c = default(CampRead);
            CraftLife k = sim != null ? sim.Craft : null; if (k == null) return false;
            c.Camped = k.Camped; c.Remembered = k.CampsN;
            if (k.CampX < 0) return false;
            c.Has = true; c.Set = k.CampUntil >= 0; c.X = k.CampX; c.Y = k.CampY;
            c.Why = k.CampWhy; c.Since = k.CampSince; c.Until = k.CampUntil;
            World w = sim.World; ValeShared v = w != null ? w.Shared : null;
            c.At = v != null && World2D.DistU(v.Span, w.X, w.Y, k.CampX, k.CampY) <= 4;
            return true;
        }
        /// <summary>
        /// Reads one remembered camp. An index outside 0..CampsN-1 returns false with zeroed
        /// outputs and why -1.
        /// </summary>
        public static bool CampMemAt(Sim sim, int i, out double x, out double y, out int why)
        {
            x = y = 0; why = -1;
            CraftLife k = sim != null ? sim.Craft : null;
            if (k == null || i < 0 || i >= k.CampsN) return false;
            x = k.CampsX[i]; y = k.CampsY[i]; why = k.CampsWhy[i];
            return true;
        }
        /// <summary>
        /// Carrying holds the held thing's recipe, or -1. The method returns true whenever
        /// something is carried, even with no act. An act that is not owned counts as over 24
        /// rounds after it started.
        /// </summary>
        public static bool CraftActOf(Sim sim, out CraftActView a)
        {
            a = default(CraftActView); a.Carrying = -1;
            CraftLife c = sim != null ? sim.Craft : null;
            ValeShared v = sim != null && sim.World != null ? sim.World.Shared : null;
            if (c == null || v == null || v.Craft == null) return false;
            if (c.Holding >= 0)
            {
                Thing h = Craft.ThingByIdPublic(v, c.Holding);
                if (h != null) a.Carrying = h.Recipe;
            }
            if (c.Act == 0) return a.Carrying >= 0;
            bool owned = CraftAct.Owned(c.Act);
            if (!owned && v.Round - c.ActRound > 24) return a.Carrying >= 0;
            a.Act = c.Act; a.Thing = c.ActThing; a.Recipe = c.ActRecipe;
            a.ActRound = c.ActRound; a.ActEnd = c.ActEnd; a.X = c.ActX; a.Y = c.ActY; a.Owned = owned;
            return true;
        }

        public static int LearnerOf(Sim sim)
        {
            ValeShared v = sim != null && sim.World != null ? sim.World.Shared : null;
            if (v == null || v.Craft == null || sim.Craft == null) return -1;
            return Craft.YoungWatcher(v, sim);
        }
        /// <summary>
        /// Picks the home's best treasure, then a second one that excludes the first's index and
        /// kind. Without a second pick, k0 is reset to -1 and the method returns false.
        /// </summary>
        public static bool TrinketPawsOf(Sim sim, out int k0, out int k1)
        {
            k0 = k1 = -1;
            ValeShared v = sim != null && sim.World != null ? sim.World.Shared : null;
            if (v == null || v.Craft == null) return false;
            Dwelling h = Hearth.HomeOfSim(sim); if (h == null) return false;
            int a = Craft.BestTreasure(v, sim, h, -1, -1, -1, -1); if (a < 0) return false;
            k0 = h.Decor[a].Kind;
            int b = Craft.BestTreasure(v, sim, h, a, -1, k0, -1);
            if (b < 0) { k0 = -1; return false; }
            k1 = h.Decor[b].Kind; return true;
        }
        /// <summary>
        /// Copies up to six plan steps. Steps past N read as 0.
        /// </summary>
        public static bool PlanOf(Sim sim, ref PlanRead p)
        {
            p = default(PlanRead);
            Plan pl = sim != null && sim.Craft != null ? sim.Craft.Plan : null;
            if (pl == null || pl.N == 0) return false;
            p.Has = true; p.Goal = pl.Goal; p.Target = pl.Target; p.N = pl.N; p.Step = pl.Step; p.Paused = pl.Paused;
            p.S0 = pl.N > 0 ? pl.Steps[0] : 0; p.S1 = pl.N > 1 ? pl.Steps[1] : 0;
            p.S2 = pl.N > 2 ? pl.Steps[2] : 0; p.S3 = pl.N > 3 ? pl.Steps[3] : 0;
            p.S4 = pl.N > 4 ? pl.Steps[4] : 0; p.S5 = pl.N > 5 ? pl.Steps[5] : 0;
            return true;
        }
        public static bool KnowHow(Sim sim, ref KnowRead k)
        {
            k = default(KnowRead);
            CraftLife c = sim != null ? sim.Craft : null; if (c == null) return false;
            k.Has = true; k.Known = c.Known; k.Invented = c.Invented; k.Climb = c.Climb;
            k.Skill = sim.Hearth != null ? sim.Hearth.Skill : 0;
            k.Teachers = c.Teachers.Count; k.Made = c.Made; k.Trinkets = c.Trinkets;
            k.Given = c.Given; k.Taught = c.Taught; k.Studied = c.Studied;
            return true;
        }
        /// <summary>
        /// Has also turns true when the home record holds things, even without craft state.
        /// Glimpses copy at most 23 entries. Made-for-you keepsakes are the ones with a nonzero
        /// Craft.
        /// </summary>
        public static CraftReport CraftOf(Sim sim)
        {
            CraftReport r = new CraftReport();
            if (sim == null) return r;
            CraftLife c = sim.Craft;
            if (c != null)
            {
                r.Has = true; r.Known = c.Known; r.Invented = c.Invented; r.Climb = c.Climb;
                r.Made = c.Made; r.Trinkets = c.Trinkets; r.Given = c.Given; r.Studied = c.Studied; r.Taught = c.Taught;
                r.Watered = c.Watered; r.Slides = c.Slides; r.Swings = c.Swings; r.Kites = c.Kites;
                r.Hunted = c.Hunted; r.Helped = c.Helped; r.Visited = c.Visited; r.Firsts = c.Firsts;
                r.SpotWhy = c.SpotWhy; r.SpotX = c.SpotX; r.SpotY = c.SpotY;
                for (int i = 0; i < 23 && i < c.Glimpse.Length; i++) r.Glimpse[i] = c.Glimpse[i];
                for (int i = 0; i < c.Teachers.Count; i++) { CraftTeacher t = c.Teachers[i]; r.Teachers.Add(new CraftTeacher { Seed = t.Seed, Bits = t.Bits, N = t.N }); }
                if (c.Plan != null)
                {
                    r.PlanGoal = c.Plan.Goal; r.PlanN = c.Plan.N; r.PlanStep = c.Plan.Step; r.PlanPaused = c.Plan.Paused;
                    for (int i = 0; i < c.Plan.N; i++) r.PlanSteps[i] = c.Plan.Steps[i];
                }
            }
            r.Skill = sim.Hearth != null ? sim.Hearth.Skill : 0;
            HomeRec rec = sim.Hearth != null ? sim.Hearth.Rec : null;
            if (rec != null)
                for (int i = 0; i < rec.Things.Count; i++)
                {
                    ThingRec t = rec.Things[i]; r.Things.Add(new ThingRec { Recipe = t.Recipe, Place = t.Place, Neat = t.Neat, Variant = t.Variant, Helpers = t.Helpers, Maker = t.Maker, Done = t.Done });
                }
            if (sim.Wilds != null)
                for (int i = 0; i < sim.Wilds.Keepsakes.Count; i++)
                {
                    Keepsake k = sim.Wilds.Keepsakes[i];
                    if (k.Craft != 0) r.MadeForYou.Add(new Keepsake { Kind = k.Kind, Tick = k.Tick, Day = k.Day, Craft = k.Craft, Mats = k.Mats, Hue = k.Hue });
                }
            if (!r.Has && r.Things.Count > 0) r.Has = true;
            return r;
        }

        public static CraftValeReport CraftVale(ValeShared v)
        {
            CraftValeReport r = new CraftValeReport();
            CraftState cr = v != null ? v.Craft : null;
            if (cr == null) return r;
            r.Has = true;
            r.Made = cr.Made; r.Inventions = cr.Inventions; r.Glimpses = cr.Glimpses; r.Studies = cr.Studies;
            r.Lessons = cr.Lessons; r.Trinkets = cr.Trinkets; r.Gifts = cr.Gifts; r.Hunts = cr.Hunts;
            r.Waterings = cr.Waterings; r.Slides = cr.Slides; r.Swings = cr.Swings; r.Kites = cr.Kites;
            r.Crossings = cr.Crossings; r.Weedings = cr.Weedings; r.Harvests = cr.Harvests; r.Visits = cr.Visits;
            r.Things = cr.Things.Count;
            for (int i = 0; i < cr.Firsts.Count; i++) { FirstMade f = cr.Firsts[i]; r.Firsts.Add(new FirstMade { Recipe = f.Recipe, Maker = f.Maker, Tick = f.Tick, How = f.How }); }
            // For each living resident with craft state, bit ri of Known marks recipe ri as known,
            // for 23 recipes.
            for (int u = 0; u < v.Residents.Count; u++)
            {
                Sim s = v.Residents[u];
                if (s != null && s.Alive && s.Craft != null)
                    for (int ri = 0; ri < 23; ri++)
                        if ((s.Craft.Known & (1 << ri)) != 0) r.Knowers[ri]++;
            }
            // Standing counts things at stage 2 or later whose recipe is in range.
            for (int i = 0; i < cr.Things.Count; i++) { Thing t = cr.Things[i]; if (t.Stage >= 2 && t.Recipe >= 0 && t.Recipe < 23) r.Standing[t.Recipe]++; }
            if (v.Structures != null)
                for (int i = 0; i < v.Structures.Count; i++) { Structure s = v.Structures[i]; if (s.Bp == "bridge") { r.Bridges++; r.BridgeForm = Craft.BridgeFormOf(v, s); } }
            r.Pools = Ground.PoolCount(v); r.Channels = Ground.ChannelCount(v); r.Giants = Ground.GiantCount(v);
            return r;
        }

        /// <summary>
        /// Weighted sum of craft counters, or 0 without craft state. Example: stamp 2, one first,
        /// three made and the rest zero give 2000006 + 7919 + 393 = 2008318.
        /// </summary>
        public static long CraftSig(ValeShared v) { CraftState c = v != null ? v.Craft : null; return c == null ? 0 : c.ThingsStamp * 1000003L + c.Firsts.Count * 7919L + c.Made * 131L + c.Gifts * 17L + c.Hunts * 3L + c.Trinkets; }
        /// <summary>
        /// InBed and Inside are filled even when there is no act. An act that is not owned and is
        /// either 0 or over 24 rounds old is treated as none, and the result is then InBed. Part
        /// repeats the slot only for act 1.
        /// </summary>
        public static bool HearthActOf(Sim sim, out HearthActView a)
        {
            a = default(HearthActView); a.Act = 0; a.Home = a.Slot = a.Part = -1;
            World w = sim != null ? sim.World : null; ValeShared v = w != null ? w.Shared : null;
            HearthLife h = sim != null ? sim.Hearth : null;
            if (v == null || v.Hearth == null || h == null) return false;
            Dwelling d = Hearth.HomeOfSim(sim); a.InBed = d != null && Hearth.InBed(v, d, sim); a.Inside = Hearth.InsideIndex(v, w.X, w.Y) >= 0;
            if (!HearthAct.Owned(h.Act) && (h.Act == 0 || v.Round - h.ActRound > 24)) return a.InBed;
            a.Act = h.Act; a.Home = h.ActHome; a.Slot = h.ActSlot; a.Part = h.Act == 1 ? h.ActSlot : -1;
            a.ActRound = h.ActRound; a.X = h.ActX; a.Y = h.ActY; return true;
        }
        /// <summary>
        /// Taste is filled for any sim. Hearth and home fields need hearth state and then a home
        /// record, and Has marks the latter.
        /// </summary>
        public static DwellingReport Dwelling(Sim sim)
        {
            DwellingReport r = new DwellingReport();
            if (sim == null) return r;
            Taste taste = Taste.Of(sim); r.TasteColour = taste.Colour; r.TasteOrder = taste.Order; r.TasteHue = taste.Hue;
            r.TasteWords = Taste.Words(taste);
            HearthLife h = sim.Hearth; if (h == null) return r;
            r.Skill = h.Skill; r.Built = h.Built; r.Fumbled = h.Fumbled; r.Practice = h.Practice; r.Arranged = h.Arranged;
            r.Visits = h.Visits; r.GiftsGiven = h.GiftsGiven; r.Tended = h.Tended; r.Firsts = h.Firsts;
            HomeRec d = h.Rec; if (d == null) return r; r.Has = true;
            r.Form = d.Form; r.Group = d.Group; r.Hue = d.Hue; r.Door = d.Door; r.Window = d.Window;
            r.Stage = d.Stage; r.Parts = d.Parts; r.PartsSet = d.PartsSet; r.Softness = d.Softness; r.Den = d.Den; r.Nights = d.Nights; r.Guests = d.Guests; r.Rw = d.Rw; r.Mask = d.Mask; r.Done = d.Done;
            for (int i = 0; i < d.Decor.Count; i++) { DecorItem t = d.Decor[i]; r.Decor.Add(new DecorItem { Kind = t.Kind, Var = t.Var, Hue = t.Hue, Slot = t.Slot, Tick = t.Tick, By = t.By }); }
            for (int i = 0; i < d.Builders.Count; i++) r.Builders.Add(d.Builders[i]);
            return r;
        }

        public static HomesReport Homes(ValeShared v)
        {
            HomesReport r = new HomesReport();
            HearthState h = v != null ? v.Hearth : null; if (h == null) return r;
            r.Founded = h.Founded; r.Finished = h.Finished; r.Pieces = h.Pieces; r.Fumbles = h.Fumbles;
            r.Nights = h.Nights; r.Visits = h.Visits; r.Gifts = h.Gifts; r.Arranges = h.Arranges; r.Memorials = h.Memorials; r.NoRoom = h.NoRoom; r.Huts = h.Huts.Count;
            // Only homes that Hearth.HomeAt can resolve get a row.
            for (int i = 0; i < h.Homes.Count; i++) if (Hearth.HomeAt(v, i, out DwellingView row))
                    r.Rows.Add(new HomeRow { Id = row.Id, Form = row.Form, Stage = row.Stage, Parts = row.Parts, PartsSet = row.PartsSet, Decor = row.DecorCount, Nights = row.Nights, Guests = row.Guests, Softness = row.Softness, Owner = row.Owner, Memorial = row.Memorial, Away = row.Away, OwnerHome = row.OwnerHome, Done = row.Done });
            int s = Hearth.CommonsSite(v);
            if (s >= 0)
            {
                r.Commons = true; r.CommonsStage = v.Structures[s].Stage; r.CommonsLit = h.CommonsLit;
            }
            return r;
        }
        /// <summary>
        /// Index of the first resident with this genome seed, or -1.
        /// </summary>
        private static int RosterOf(ValeShared v, string seed)
        {
            if (v == null || seed == null) return -1;
            for (int i = 0; i < v.Residents.Count; i++) { Sim s = v.Residents[i]; if (s != null && s.GenomeSeed == seed) return i; }
            return -1;
        }
        /// <summary>
        /// Uses the first bout that names this sim. The stored roster slot is trusted only while it
        /// still holds the partner's seed; otherwise the roster is searched. The centre is the
        /// midpoint of the pair, or this sim's own position when there is no partner.
        /// </summary>
        public static bool BoutOf(Sim sim, out BoutView b)
        {
            b = default(BoutView); b.Partner = b.ShowSlot = b.React = -1; b.ShowRound = -1;
            World w = sim != null ? sim.World : null; ValeShared v = w != null ? w.Shared : null;
            if (v == null || v.Bouts == null || w.Dim != 2) return false;
            string id = sim.GenomeSeed;
            for (int i = 0; i < v.Bouts.Count; i++)
            {
                Bout o = v.Bouts[i]; if (o == null) continue;
                int mine = (o.A == id ? 0 : (o.B == id ? 1 : -1));
                if (mine < 0) continue;
                b.Mine = mine; b.Phase = o.Phase; b.Leads = o.Lead == mine;
                b.BoutRound = o.R0; b.PhaseRound = o.Rp; b.ShowRound = o.ShowRound;
                b.ShowSlot = o.ShowSlot; b.React = o.React; b.ShowMine = o.ShowBy == mine; b.Shows = o.Shows;
                int slot = mine == 0 ? o.Ib : o.Ia;
                b.Partner = slot >= 0 && slot < v.Residents.Count && v.Residents[slot] != null && v.Residents[slot].GenomeSeed == (mine == 0 ? o.B : o.A)
                    ? slot : RosterOf(v, mine == 0 ? o.B : o.A);
                Sim p = b.Partner >= 0 ? v.Residents[b.Partner] : null;
                if (p != null && p.World != null) { b.Cx = (w.X + p.World.X) * 0.5; b.Cy = (w.Y + p.World.Y) * 0.5; }
                else { b.Cx = w.X; b.Cy = w.Y; }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Reports an ask only during the round it was made and the next one, and only if the
        /// target is still on the roster.
        /// </summary>
        public static bool AskOf(Sim sim, out int toRoster, out int kind, out long round)
        {
            toRoster = -1; kind = 0; round = -1;
            World w = sim != null ? sim.World : null; ValeShared v = w != null ? w.Shared : null; PlayState p = sim != null ? sim.Play : null;
            if (v == null || p == null || p.AskRound < 0 || p.AskTo == null) return false;
            if (v.Round - p.AskRound > 1) return false;
            toRoster = RosterOf(v, p.AskTo); kind = p.AskKind; round = p.AskRound; return toRoster >= 0;
        }
        /// <summary>
        /// Unlike AskOf, there is no recency limit, and the method returns true even when the
        /// listener is no longer on the roster.
        /// </summary>
        public static bool TalkOf(Sim sim, out long round, out int toRoster, out string word)
        {
            round = -1; toRoster = -1; word = null;
            World w = sim != null ? sim.World : null; ValeShared v = w != null ? w.Shared : null; PlayState p = sim != null ? sim.Play : null;
            if (v == null || p == null || p.TalkRound < 0 || p.TalkWord == null) return false;
            round = p.TalkRound; word = p.TalkWord; toRoster = RosterOf(v, p.TalkTo); return true;
        }
        public static int CarryWhy(Sim sim) { return CarryKind(sim) < 0 || sim.Play == null ? -1 : sim.Play.CarryWhy; }

        /// <summary>
        /// Only for 2D worlds. Friends are sorted by bond, highest first, then by most recent
        /// contact. The top friend becomes the best friend only at a bond of 60 or more.
        /// </summary>
        public static PlayReport Play(Sim sim)
        {
            if (sim == null || sim.World == null || sim.World.Dim != 2) return null;
            PlayState p = sim.Play ?? new PlayState();
            PlayReport r = new PlayReport
            {
                Bouts = p.Bouts, Shows = p.Shows, Seen = p.Seen, Discoveries = p.Discoveries, Talks = p.Talks,
                WordsLearned = p.WordsLearned, CarryWhy = p.CarryWhy, CarryFor = p.CarryFor
            };
            for (int i = 0; i < p.Moves.Count; i++) { MoveSource m = p.Moves[i]; r.Moves.Add(new MoveSource { Seed = m.Seed, Slots = m.Slots, N = m.N, First = m.First, Last = m.Last }); }
            for (int i = 0; i < p.Friends.Count; i++) { Friend f = p.Friends[i]; r.Friends.Add(new Friend { Seed = f.Seed, Bond = f.Bond, Bouts = f.Bouts, Talks = f.Talks, Lessons = f.Lessons, Last = f.Last }); }
            r.Friends.Sort((a, b) => a.Bond != b.Bond ? b.Bond.CompareTo(a.Bond) : b.Last.CompareTo(a.Last));
            if (r.Friends.Count > 0 && r.Friends[0].Bond >= 60) r.BestFriend = r.Friends[0].Seed;
            return r;
        }
        /// <summary>
        /// Coat levels are scaled from 0..255 to 0..1 even when there is no act to report. An act
        /// that is not owned expires 24 rounds after it started.
        /// </summary>
        public static bool WildsActOf(Sim sim, out WildsActView a)
        {
            a = default(WildsActView); a.Act = 0; a.S = a.I = -1;
            World w = sim != null ? sim.World : null; ValeShared v = w != null ? w.Shared : null; WildsLife l = sim != null ? sim.Wilds : null;
            if (v == null || v.Wilds == null || l == null) return false;
            a.Wet = l.Wet / 255f; a.Pollen = l.Pollen / 255f; a.Mud = l.Mud / 255f; a.Snow = l.Snow / 255f;
            if (l.Act == 0) return false;
            bool owned = WildsAct.Owned(l.Act);
            if (!owned && v.Round - l.ActRound > 24) return false;
            a.Act = l.Act; a.S = l.ActS; a.I = l.ActI; a.ActRound = l.ActRound; a.ActEnd = l.ActEnd;
            a.X = l.ActX; a.Y = l.ActY; a.Owned = owned; return true;
        }
        /// <summary>
        /// A sim without wilds state reads as a new WildsLife, so every counter is zero.
        /// </summary>
        public static WildsReport Wilds(Sim sim)
        {
            if (sim == null || sim.World == null || sim.World.Dim != 2) return null;
            Nature n = Nature.Of(sim); WildsLife l = sim.Wilds ?? new WildsLife();
            WildsReport r = new WildsReport { Group = n.Group, Hunt = n.Hunt, Cache = n.Cache, FavFam = n.FavFam,
                FavSpecies = n.FavSpecies, Loves = n.Loves, Dislikes = n.Dislikes, Personality = n.Personality,
                Garden = l.Garden, KnownSpecies = l.KnownSpecies, KnownFlora = l.KnownFlora, CompanionS = l.CompanionS,
                Firsts = l.Firsts, Buried = l.Buried, Dug = l.Dug, Forgot = l.Forgot, Faked = l.Faked, Raided = l.Raided,
                Shared = l.Shared, SproutsSeen = l.SproutsSeen, Planted = l.Planted, Chases = l.Chases, Pounces = l.Pounces,
                Studies = l.Studies, Catches = l.Catches, Splashes = l.Splashes, Sheltered = l.Sheltered, Huddles = l.Huddles,
                Shakes = l.Shakes, Finds = l.Finds, Gifts = l.Gifts };
            for (int i = 0; i < l.Keepsakes.Count; i++) { Keepsake k = l.Keepsakes[i]; r.Keepsakes.Add(new Keepsake { Kind = k.Kind, Rare = k.Rare, Tick = k.Tick, ObjId = k.ObjId, Day = k.Day }); }
            return r;
        }
        /// <summary>
        /// Light below 40 counts as night. LastKinds holds up to 12 spells before the current one,
        /// newest first.
        /// </summary>
        public static JournalReport Journal(ValeShared v)
        {
            WildsState W = v != null ? v.Wilds : null;
            if (W == null) return null;
            JournalReport r = new JournalReport();
            int mask = W.SeenMask; r.SeenMask = mask; r.SpellsSeen = W.SpellsSeen; r.Theme = W.Theme; r.Night = W.Light < 40;
            for (int s = 0; s < 9; s++)
            { r.SeenAt[s] = W.SeenAt[s]; r.Pop[s] = W.Pop[s]; }
            // ByStage is indexed by flora family and stage, so both must fall inside the report's
            // array.
            for (int i = 0; i < W.Flora.Count; i++) { Flora f = W.Flora[i]; r.ByStage[f.Fam, f.Stage]++; }
            r.Now = Weather.At(v, v.Tick);
            long now = r.Now.SpellIndex, next = now + 1;
            r.NextKind = Weather.KindOf(v, next);
            for (long k = now - 1; k >= 0 && r.LastN < 12; k--) r.LastKinds[r.LastN++] = Weather.KindOf(v, k);
            PondState p = W.Pond;
            r.HasPond = p != null; r.PondLevel01 = p != null ? p.Level / 1000f : 0; r.Puddles = W.Puddles.Count;
            // Gardeners are tallied by the seed in By, found by linear search. Flora with no
            // planter are skipped.
            for (int i = 0; i < W.Flora.Count; i++)
            {
                Flora f = W.Flora[i]; if (string.IsNullOrEmpty(f.By)) continue;
                JournalGardener gd = null; for (int k = 0; k < r.Gardeners.Count; k++) if (r.Gardeners[k].Seed == f.By) { gd = r.Gardeners[k]; break; }
                if (gd == null) r.Gardeners.Add(gd = new JournalGardener { Seed = f.By });
                gd.Plants++;
            }
            for (int i = 0; i < W.Bonds.Count; i++) if (W.Bonds[i].Companion) r.Companions++;
            r.Sprouts = W.Sprouts; r.Fruits = W.Fruits; r.Burials = W.Burials; r.Finds = W.Finds; r.Keepsakes = W.Keepsakes;
            r.HandPlanted = W.HandPlanted; r.Withered = W.Withered; r.Rotted = W.Rotted; r.Drops = W.Drops;
            return r;
        }

        #endregion

        /// <summary>
        /// Every sim without a form receives this same instance, so a change made to it shows up in
        /// all of them.
        /// </summary>
        private static readonly FormReport EMPTY_FORM = new FormReport();
        private static readonly SelfReport EMPTY_SELF = new SelfReport();
        /// <summary>
        /// Indexed by tier, so TierOf results must lie between 0 and 7.
        /// </summary>
        public static readonly string[] RARITY_TIER_NAMES = new string[] { "Common", "Uncommon", "Rare", "Epic", "Legendary", "Mythic", "Transcendent", "Singularity" };
    }
}

/*
 * Runs one tick of perception and attention for an organism: pain is read from body chemicals, up
 * to four nearby world objects are held in tracked slots with noisy 16-lane feature blocks, and
 * each slot gets a hashed sparse code and a predicted estimate. Step calls the passes in a fixed
 * order: Noci, Slots, Codes, Sense, then Space (Monitor, Candidates, Select, Schema, Beliefs,
 * Control, Votes), then WriteLobes and Transmit. Each pass reads fields set by earlier passes in
 * the same or the previous tick. Tuning comes from an EyeParams object cached on the Brain, and
 * all mutable state lives in the Sim's EyeLife, which Write and Read serialise and HashText
 * fingerprints. Lesion bits in EyeLife switch individual passes off.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Buddies.Evolution.Organism {
  // <summary>
  // The eye: four tracked object slots, a predictive sense pass per slot, a small workspace that
  // competing sources (slots, pain, body, buddy, recall, plan, forecast, word, hand) enter by
  // salience, and the monitor / schema / belief / control passes whose results are written into
  // the brain's eye lobes, the transmitter chemicals and the action votes.
  // </summary>
  public static class MindEye {
    /// <summary>
    /// Constants ending in 0 are the default levels that ParamsOf passes to Level or MindLearn.Eye
    /// along with a learn index from 19 to 22; most of them are later divided by 1000.
    /// </summary>
    public const int SENSE_COVER0 = 2;
    public const int SENSE_NOISE0 = 250;
    public const int SENSE_HOLD0 = 6;
    public const int SENSE_UP0 = 500;
    public const int WS_K0 = 3;
    public const int WS_PERSIST0 = 80;
    public const int WS_REFRACT0 = 2;
    public const int WS_GAIN0 = 1000;
    public const int MON_RATE0 = 50;
    public const int MON_OPT0 = 350;
    public const int MON_FLOOR0 = 200;
    public const int MON_ACUITY0 = 350;
    public const int CTRL_URGE0 = 600;
    public const int CTRL_DWELL0 = 1;
    public const int CTRL_FEAR0 = 600;
    public const int CTRL_ORDER0 = 0;
    public const int SCH_RATE0 = 50;
    public const int SCH_BOOST0 = 400;
    public const int SCH_MARGIN0 = 100;
    public const int BEL_RATE0 = 200;
    public const int BEL_DECAY0 = 10;
    public const int BEL_GAMMA0 = 2;
    public const int BEL_REAL0 = 500;
    public const int NOCI_CENTRAL0 = 1000;
    public const int NOCI_REFLEX0 = 1000;
    public const int NOCI_THR0 = 160;
    public const int DEC_FORESIGHT0 = 120;
    public const int DEC_SEEK0 = 120;
    public const int DEC_HAND0 = 80;
    public const int DEC_INSPECT0 = 100;
    /// <summary>
    /// Chemical indices. BodySheet copies the 16 chemicals starting at CHEM_STING (256 to 271).
    /// CHEM_HURT_ALL can raise the pain peak, and CHEM_REFLEX drives the away vote.
    /// </summary>
    public const int CHEM_STING = 256;
    public const int CHEM_ACHE = 257;
    public const int CHEM_BURN = 258;
    public const int CHEM_CHILL = 259;
    public const int CHEM_HURT_ALL = 273;
    public const int CHEM_REFLEX = 277;
    /// <summary>
    /// Chemical slots that Transmit and other passes write the eye's outputs into. Transmit writes
    /// nothing unless the chemical array is longer than T_REALITY.
    /// </summary>
    public const int T_IGNITE = 336;
    public const int T_CONF = 337;
    public const int T_ERR = 338;
    public const int T_SCHEMA = 339;
    public const int T_BELIEF = 340;
    public const int T_CONTROL = 341;
    public const int T_INSPECT = 342;
    public const int T_TRUST = 343;
    public const int T_PAIN_WS = 344;
    public const int T_REALITY = 345;
    /// <summary>
    /// Lanes 12 to 15 of every 16-lane block hold place and motion; lanes 0 to 11 hold object
    /// features.
    /// </summary>
    public const int F_NEAR = 12;
    public const int F_AHEAD = 13;
    public const int F_SIDE = 14;
    public const int F_MOVING = 15;
    /// <summary>
    /// Workspace source numbers: 0 to 3 are the tracked slots and 4 to 11 the other sources, so the
    /// candidate array always has 12 entries.
    /// </summary>
    public const int C_SLOT0 = 0;
    public const int C_PAIN = 4;
    public const int C_BODY = 5;
    public const int C_BUDDY = 6;
    public const int C_RECALL = 7;
    public const int C_PLAN = 8;
    public const int C_FORECAST = 9;
    public const int C_WORD = 10;
    public const int C_HAND = 11;
    /// <summary>
    /// Action ids that Act handles itself instead of passing them to MindWays.RunRoutine.
    /// </summary>
    public const int ACT_INSPECT = 32;
    public const int ACT_SEEK = 33;
    /// <summary>
    /// Select drops a candidate whose score is at or below this level before ranking.
    /// </summary>
    const double ENTRY_MIN = 0.02;

    /// <summary>
    /// Needs at least 272 chemicals so that indices 256 to 271 exist. It returns false otherwise,
    /// and Noci then falls back to the four kind chemicals.
    /// </summary>
    static bool BodySheet(Sim sim, float[] buf) {
      float[] chem = sim.Chem;
      if (chem == null || chem.Length < 272) return false;
      for (int i = 0; i < 16; i++) buf[i] = chem[CHEM_STING + i];
      return true;
    }

    /// <summary>
    /// Gives -1 when BodyPain reports no binding, which leaves the pain region unset.
    /// </summary>
    static int BodyRegion(Sim sim) {
      int region, part;
      string name;
      if (!BodyPain.Binding(sim, out region, out part, out name)) return -1;
      return region;
    }

    /// <summary>
    /// Kinds 17 to 23 are the seven eye lobe kinds that ParamsOf looks up. Only top-level genes
    /// (Parent 0) count.
    /// </summary>
    public static bool Written(Gene g) {
      return g != null && g.LKind >= 17 && g.LKind <= 23 && g.Parent == 0;
    }

    public static bool IsEyeKind(int k) {
      return k >= 17 && k <= 23;
    }

    /// <summary>
    /// The eye is live only when the brain has the Mind flag and a workspace lobe. Step, Rehearse,
    /// Read and Value all stop when this is false.
    /// </summary>
    public static bool On(Brain b) {
      return b != null && b.Mind && ParamsOf(b).Ws != null;
    }

    /// <summary>
    /// Takes the first top-level input lobe of the kind. When it returns null, every Level read for
    /// that lobe passes a null learn array, together with the default, to MindLearn.Eye.
    /// </summary>
    static Lobe FirstWritten(Brain br, int kind) {
      for (int i = 0; i < br.Lobes.Count; i++) {
        Lobe L = br.Lobes[i];
        if (L.KindIx == kind && L.Parent == 0 && L.Input) return L;
      }
      return null;
    }

    static double Level(Lobe L, int i, int gen0) {
      return MindLearn.Eye(L != null ? L.Learn : null, i, gen0);
    }

    /// <summary>The runtime params from the registered brain (cacheable).</summary>
    public static EyeParams ParamsOf(Brain br) {
      // The cache is reused only while the lobe count matches the count it was built with. Adding
      // or removing a lobe rebuilds it, and the rebuilt object starts with Salt 0.
      var cached = br.EyeCache as EyeParams;
      if (cached != null && cached.N == br.Lobes.Count) return cached;
      var P = new EyeParams { N = br.Lobes.Count };
      P.Sense = FirstWritten(br, 17);
      P.Ws = FirstWritten(br, 18);
      P.Mon = FirstWritten(br, 19);
      P.Ctrl = FirstWritten(br, 20);
      P.Sch = FirstWritten(br, 21);
      P.Bel = FirstWritten(br, 22);
      P.Noci = FirstWritten(br, 23);
      // Covered slots are clamped to 1..4 and then reduced so that each slot's 48 sense neurons
      // fit: 16 estimate, 16 positive error and 16 negative error. Example: Size 100 with cover 4
      // gives 100 < 192, so Covered = 100/48 = 2. A lobe smaller than 48 gives 0.
      int cover = (int)Level(P.Sense, 19, SENSE_COVER0);
      P.Covered = cover < 1 ? 1 : cover > 4 ? 4 : cover;
      if (P.Sense != null && P.Sense.Size < P.Covered * 16 * 3)
        P.Covered = Math.Max(0, P.Sense.Size / 48);
      // The noise amplitude is in 0..255 feature units. The default 250 gives 250*32/1000 = 8.
      P.Noise = Level(P.Sense, 20, SENSE_NOISE0) * 32d / 1000d;
      // The hold limit, in missed ticks, is capped at 30.
      P.Hold = (int)Math.Min(30d, Level(P.Sense, 21, SENSE_HOLD0));
      P.Up = Level(P.Sense, 22, SENSE_UP0) / 1000d;
      // K is clamped to 1..12 and then cut so that 12 header neurons plus 20 per entry fit.
      // Example: a workspace lobe of Size 60 gives (60-12)/20 = 2 entries.
      int k = (int)Level(P.Ws, 19, WS_K0);
      P.K = k < 1 ? 1 : k > 12 ? 12 : k;
      if (P.Ws != null && P.Ws.Size < 12 + P.K * 20)
        P.K = Math.Max(1, (P.Ws.Size - 12) / 20);
      P.Persist = Level(P.Ws, 20, WS_PERSIST0) / 1000d;
      P.Refractory = (int)Math.Min(16d, Level(P.Ws, 21, WS_REFRACT0));
      P.GainW = Level(P.Ws, 22, WS_GAIN0) / 1000d;
      P.MonRate = Level(P.Mon, 19, MON_RATE0) / 1000d;
      P.OptOut = Level(P.Mon, 20, MON_OPT0) / 1000d;
      P.PrecFloor = Level(P.Mon, 21, MON_FLOOR0) / 1000d;
      // Acuity is a distance on the same scale as the 0.55 sensing range. The default 350 gives
      // 0.35*0.55 = 0.1925.
      P.Acuity = Level(P.Mon, 22, MON_ACUITY0) / 1000d * 0.55;
      // Urgency and Fear are compared with raw 0..255 chemical levels. The default 600 gives 153.
      P.Urgency = Level(P.Ctrl, 19, CTRL_URGE0) * 255d / 1000d;
      P.Dwell = (int)Math.Max(1d, Math.Min(8d, Level(P.Ctrl, 20, CTRL_DWELL0)));
      P.Fear = Level(P.Ctrl, 21, CTRL_FEAR0) * 255d / 1000d;
      // Order picks one of the six query permutations in ORDERS.
      P.Order = (int)Level(P.Ctrl, 22, CTRL_ORDER0) % 6;
      P.SchRate = Level(P.Sch, 19, SCH_RATE0) / 1000d;
      P.SchBoost = Level(P.Sch, 20, SCH_BOOST0) / 1000d;
      P.SchMargin = Level(P.Sch, 21, SCH_MARGIN0) / 1000d;
      P.BelRate = Level(P.Bel, 19, BEL_RATE0) / 1000d;
      P.BelDecay = Level(P.Bel, 20, BEL_DECAY0) / 1000d;
      P.Gamma = (int)Math.Min(4d, Level(P.Bel, 21, BEL_GAMMA0));
      P.RealThr = Level(P.Bel, 22, BEL_REAL0) / 1000d;
      P.NociCentral = Level(P.Noci, 19, NOCI_CENTRAL0) / 1000d;
      P.NociReflex = Level(P.Noci, 20, NOCI_REFLEX0) / 1000d;
      P.NociThr = Level(P.Noci, 21, NOCI_THR0);
      // The vote weights come from the decision lobe's learn array and are divided by 10, so the
      // default 120 gives 12.
      Lobe decision = br.Decision;
      int[] learn = decision != null ? decision.Learn : null;
      P.ForeW = MindLearn.Eye(learn, 19, DEC_FORESIGHT0) / 10d;
      P.SeekW = MindLearn.Eye(learn, 20, DEC_SEEK0) / 10d;
      P.HandW = MindLearn.Eye(learn, 21, DEC_HAND0) / 10d;
      P.InspectW = MindLearn.Eye(learn, 22, DEC_INSPECT0) / 10d;
      br.EyeCache = P;
      return P;
    }

    /* ---------------------------------------------------------------- transient state */

    /// <summary>Lazily allocate the per-run life; the per-action arrays follow the repertoire size.</summary>
    public static EyeLife Ensure(Sim sim) {
      // Reuses the existing state when the repertoire size is unchanged. A size change reallocates
      // only the per-action arrays, which resets the action errors and forecasts to zero.
      var E = sim.Eye;
      int a = sim.Rep.A;
      if (E != null && E.A == a && E.ActErr != null) return E;
      if (E == null) {
        E = new EyeLife();
        // On first creation every lane predicts itself with gain 1 (the G entry at 3f), so the
        // first prediction copies the previous estimate.
        for (int f = 0; f < 16; f++) E.G[f * 3] = 1f;
        // Seeds the monitor weights for the MonInputs terms bias (0.5), low error (0.25) and
        // closeness (0.15). A fresh close, error-free slot then wagers about 0.9.
        E.MonW[0] = 0.5f;
        E.MonW[1] = 0.25f;
        E.MonW[3] = 0.15f;
        for (int c = 0; c < 4; c++) E.Conf[c] = 0.5f;
      }
      E.A = a;
      E.ActErr = new float[a];
      E.Fore = new float[a];
      sim.Eye = E;
      return E;
    }

    /// <summary>
    /// Lesion bits are tested through EyeLife.Lesioned by each pass. Setting them is ignored while
    /// the eye is off.
    /// </summary>
    public static void SetLesion(Sim sim, long bits) {
      if (sim != null && On(sim.Brain)) Ensure(sim).Lesion = bits;
    }

    /* ---------------------------------------------------------------- helpers */

    /// <summary>32-bit integer mix (no float in the index map).</summary>
    static uint Mix(uint h) { h ^= h >> 16; h *= 0x7feb352du; h ^= h >> 15; h *= 0x846ca68bu; h ^= h >> 16; return h; }
    /// <summary>Deterministic U(-1/2,1/2) from (tick, salt, index).</summary>
    static double U(long t, uint salt, int idx) {
      // Maps the hash to [-0.5, 0.5) by dividing by 2^32. Identical (tick, salt, index) triples
      // always give the same value, so noise is reproducible for a given genome seed.
      return (Mix((uint)t * 0x9e3779b9u ^ salt ^ Mix((uint)(idx * -2048144789 + 668265263))) / 4294967296.0) - 0.5;
    }

    /// <summary>
    /// Clamps to 0..255 and maps NaN to 0. Every value written to lanes, neurons and transmitters
    /// goes through this or Clamp01.
    /// </summary>
    static float C255(double v) { return double.IsNaN(v) ? 0f : v < 0 ? 0f : v > 255 ? 255f : (float)v; }

    static double Clamp01(double v) {
      if (double.IsNaN(v) || v < 0d) return 0d;
      return v > 1d ? 1d : v;
    }

    /// <summary>The one per-tick pass: pain, slots, codes, sense, the workspace passes, then the
    /// lobe writes and the transmitters.</summary>
    public static void Step(Sim sim, Brain brain) {
      // Without a workspace lobe the eye creates no state and writes nothing.
      EyeParams P = ParamsOf(brain);
      if (P.Ws == null) return;
      EyeLife E = Ensure(sim);
      World w = sim.World;
      bool asleep = Mind.IsAsleep(sim);
      // OR-ing 1 makes the input nonzero. Each xor-shift and odd multiply in Mix is invertible and
      // maps 0 to 0, so the salt is nonzero and is derived once per params object.
      if (P.Salt == 0) P.Salt = Mix(Rng.Fnv1a(sim.GenomeSeed ?? "") | 1u);
      if (!asleep) E.Stat.Awake++;
      Noci(sim, E, P);
      Slots(sim, E, P, w, asleep);
      Codes(sim, E, P);
      Sense(sim, E, P, asleep);
      Space(sim, brain, E, P, asleep);
      // MindWays.Watch runs every fourth brain tick, and only while awake.
      if (!asleep && (sim.Clocks.Brain & 3) == 0) MindWays.Watch(sim, E);
      // The lobes are written after all passes so that the neurons show this tick's results.
      WriteLobes(sim, E, P);
      Transmit(sim, E);
    }

    static void Noci(Sim sim, EyeLife E, EyeParams P) {
      // Builds the 16-lane pain sheet, takes its peak, and records a region only when the peak
      // reaches the threshold.
      float[] chem = sim.Chem;
      double peak = 0d;
      int peakAt = -1;
      float[] buf = E.NociBuf;
      bool sheet = NociSheet != null && NociSheet(sim, buf);
      // Fallback: only lanes 0 to 3 are filled, from the four kind chemicals, and a missing index
      // reads as 0.
      if (!sheet) {
        for (int i = 0; i < 16; i++) buf[i] = 0f;
        for (int k = 0; k < 4; k++) buf[k] = NOCI_KIND_CHEM[k] < chem.Length ? chem[NOCI_KIND_CHEM[k]] : 0f;
      }
      for (int i = 0; i < 16; i++) {
        if (buf[i] > peak) { peak = buf[i]; peakAt = i; }
      }
      // The overall hurt chemical can raise the peak without setting peakAt, so it never chooses a
      // region by itself.
      if (CHEM_HURT_ALL < chem.Length && chem[CHEM_HURT_ALL] > peak) peak = chem[CHEM_HURT_ALL];
      // The NociRegion hook is used when set. Otherwise the region is the peak lane divided by 4,
      // so lanes 0-3 give 0 and 12-15 give 3. Example: lane 9 at 200 with the default threshold
      // 160 gives region 2.
      int region = NociRegion != null ? NociRegion(sim) : sheet && peakAt >= 0 ? peakAt / 4 : -1;
      E.Pain = (float)peak;
      E.PainRegion = peak >= P.NociThr ? region : -1;
      if (peak >= P.NociThr) E.Stat.NociActive++;
    }

    public static int PainRegion(Sim sim) {
      if (sim == null || sim.Eye == null) return -1;
      return sim.Eye.PainRegion;
    }

    /// <summary>Gather the candidates, rank the four most salient, keep slots on their objects,
    /// hand free slots to new ones and fill each slot's noisy input block.</summary>
    static void Slots(Sim sim, EyeLife E, EyeParams P, World w, bool asleep) {
      // Scratch layout for this pass: sc[0..3] holds the ranked candidates, sc[8..11] marks ranked
      // candidates already claimed, and sc[16..19] maps each slot to its candidate this tick.
      int[] sc = E.ScratchI;
      int n = 0;
      // The 20 per-kind trackers enter first, when they have a valid index and positive salience.
      for (int k = 0; k < 20; k++) {
        if (E.KindIdx[k] >= 0 && E.KindSal[k] > 0f) {
          E.CandKind[n] = k;
          E.CandIdx[n] = E.KindIdx[k];
          E.CandDist[n] = E.KindDist[k];
          E.CandSal[n] = E.KindSal[k];
          n++;
        }
      }
      // While awake in a 2D world, up to four more object kinds within 0.55 brain distance are
      // added, one candidate per kind. A later object of a kind added in this loop replaces the
      // index only when it is closer; kinds from the tracker loop are not matched.
      if (!asleep && w != null && w.Dim == 2) {
        float[] chem = sim.Chem;
        double eatPull = chem[16] / 255d;
        double playPull = chem[21] / 255d;
        double nearPull = chem[22] / 255d;
        int added = 0, first = n;
        for (int i = 0; i < w.Objects.Count && added < 4; i++) {
          WorldObject o = w.Objects[i];
          // Absent objects, carried objects and kinds below 20 are skipped.
          if (!o.Present || o.Carried || o.Kind < 20) continue;
          float[] props = MindBehave.Props(o.Kind);
          if (props == null) continue;
          double dist = World2DStep.BrainDist(w, o.X, o.Y);
          // The negated test also rejects a NaN distance.
          if (!(dist < 0.55)) continue;
          int same = -1;
          for (int t = first; t < n && same < 0; t++) {
            if (E.CandKind[t] == o.Kind) same = t;
          }
          if (same >= 0) {
            if (dist < E.CandDist[same]) {
              E.CandIdx[same] = i;
              E.CandDist[same] = (float)dist;
            }
          } else {
            if (n >= E.CandKind.Length) break;
            double near = 1d - dist / 0.55;
            E.CandKind[n] = o.Kind;
            E.CandIdx[n] = i;
            E.CandDist[n] = (float)dist;
            // Salience formula. Example: eat pull 1.0 with edible property 1, play pull 0,
            // distance 0.275 (near 0.5) and near pull 0 give 0.1 + 1 + 0.25 = 1.35.
            E.CandSal[n] = (float)(0.1 + eatPull * props[0] + playPull * props[1] + 0.5 * near + 0.5 * nearPull);
            n++;
            added++;
          }
        }
      }
      E.CandN = n;
      // Insertion into a descending top four by salience. A tie does not displace an earlier
      // candidate.
      for (int k = 0; k < 4; k++) sc[k] = -1;
      for (int v = 0; v < n; v++) {
        for (int x = 0; x < 4; x++) {
          if (sc[x] < 0 || E.CandSal[v] > E.CandSal[sc[x]]) {
            for (int y = 3; y > x; y--) sc[y] = sc[y - 1];
            sc[x] = v;
            break;
          }
        }
      }
      // Asleep or outside 2D, no slot receives a candidate, so every tracked slot counts a miss
      // this tick.
      if (asleep || w == null || w.Dim != 2) {
        for (int k = 0; k < 4; k++) sc[k] = -1;
      }
      for (int k = 0; k < 4; k++) {
        sc[8 + k] = 0;
        sc[16 + k] = -1;
      }
      // First pass: an occupied slot keeps the ranked candidate whose object id equals the slot's
      // tracked id. This keeps slot identity stable while the ranking order changes.
      for (int slot = 0; slot < 4; slot++) {
        int id = E.SlotId[slot];
        if (id < 0) continue;
        for (int r = 0; r < 4; r++) {
          int cand = sc[r];
          if (cand >= 0 && sc[8 + r] == 0) {
            int idx = E.CandIdx[cand];
            if (idx >= 0 && idx < w.Objects.Count && w.Objects[idx].Id == id) {
              sc[8 + r] = 1;
              sc[16 + slot] = cand;
              break;
            }
          }
        }
      }
      // Second pass: each unclaimed ranked candidate goes to the first slot that is unassigned
      // this tick and is empty or past Hold misses. The slot's tenure state is reset. A candidate
      // with no such slot is dropped.
      for (int r = 0; r < 4; r++) {
        int cand = sc[r];
        if (cand < 0 || sc[8 + r] != 0) continue;
        for (int slot = 0; slot < 4; slot++) {
          if (sc[16 + slot] < 0 && (E.SlotId[slot] < 0 || E.SlotMiss[slot] > P.Hold)) {
            sc[16 + slot] = cand;
            sc[8 + r] = 1;
            E.SlotId[slot] = w.Objects[E.CandIdx[cand]].Id;
            E.SlotAge[slot] = 0;
            E.SlotMiss[slot] = 0;
            E.FirstId[slot] = -1;
            E.Inspected[slot] = 0;
            E.CodeN[slot] = 0;
            for (int f = 0; f < 16; f++) E.R[slot * 16 + f] = 0f;
            break;
          }
        }
      }
      // The heading defaults to (1, 0) when there is no world.
      double hx = w != null ? w.Hx : 1d;
      double hy = w != null ? w.Hy : 0d;
      double? light = sim.Light;
      // Missing light counts as full light, so darkness runs from 0 at light 255 to 1 at light 0.
      double dark = 1d - Clamp01((light ?? 255d) / 255d);
      double fever = sim.Body != null ? Math.Max(0d, sim.BodyTemp - Immune.SetPoint(sim)) : 0d;
      for (int slot = 0; slot < 4; slot++) {
        int cand = sc[16 + slot];
        int o0 = slot * 16;
        // An unmatched slot adds a miss and is released after more than Hold consecutive misses.
        // Its input block is zeroed either way.
        if (cand < 0) {
          if (E.SlotId[slot] >= 0) {
            E.SlotMiss[slot]++;
            if (E.SlotMiss[slot] > P.Hold) {
              E.SlotId[slot] = -1;
              E.SlotKind[slot] = -1;
              E.SlotIdx[slot] = -1;
            }
          }
          for (int f = 0; f < 16; f++) E.In[o0 + f] = 0f;
          continue;
        }
        int idx = E.CandIdx[cand];
        WorldObject obj = w.Objects[idx];
        float[] props = MindBehave.Props(obj.Kind);
        E.SlotSal[slot] = E.CandSal[cand];
        int[] made = MadeFeatures(w, obj);
        E.SlotIdx[slot] = idx;
        E.SlotKind[slot] = obj.Kind;
        E.SlotMiss[slot] = 0;
        E.SlotAge[slot]++;
        double dist = E.CandDist[cand];
        E.SlotDist[slot] = (float)dist;
        E.SlotX[slot] = (float)obj.X;
        E.SlotY[slot] = (float)obj.Y;
        // Acuity is 1 when the slot was inspected or within P.Acuity, and falls linearly to 0 at
        // 0.55. Example: acuity 0.1925 and distance 0.37 give 1 - 0.1775/0.3575 ≈ 0.50.
        double acuity = E.Inspected[slot] != 0 || dist <= P.Acuity ? 1d :
          Clamp01(1d - (dist - P.Acuity) / Math.Max(1e-06, 0.55 - P.Acuity));
        // Noise grows up to threefold at the range limit, doubles in full darkness and rises with
        // fever. Example: noise 8 at distance 0.275 in full light without fever gives 16.
        double noise = P.Noise * (1d + 2d * dist / 0.55) * (1d + dark) * (1d + fever / 128d);
        // Lanes 0-11 come from made features when the object has them, otherwise from its property
        // fractions times 255. FINE lanes are dimmed by acuity. Two uniform draws are summed, so
        // the added noise is triangular within about ±2*noise.
        for (int f = 0; f < F_NEAR; f++) {
          double v = made != null ? made[f] : props != null ? 255d * props[f] : 0d;
          if (FINE[f]) v *= acuity;
          E.In[o0 + f] = C255(v + noise * 2d * (U(sim.Clocks.Brain, P.Salt, slot * 64 + f) +
            U(sim.Clocks.Brain, P.Salt ^ 1540483477u, slot * 64 + f)));
        }
        // Lane 11 is forced to 255 for any velocity or wind.
        if (obj.Vx != 0d || obj.Vy != 0d || obj.Wind != 0d) E.In[o0 + 11] = 255f;
        double dx = obj.X - (w != null ? w.X : 0d);
        double dy = obj.Y - (w != null ? w.Y : 0d);
        double ahead = 0d, side = 0d;
        double ux, uy;
        // ahead and side are the cosine and sine of the angle between heading and the direction to
        // the object, centred on 128. Example: straight ahead gives 255 and 128. An object exactly
        // at the organism leaves both at 128.
        if (World2D.Unit(dx, dy, out ux, out uy)) {
          ahead = hx * ux + hy * uy;
          side = hx * uy - hy * ux;
        }
        // The near lane is 255 at distance 0 and 0 at 0.55, with one noise draw.
        E.In[o0 + F_NEAR] = C255(255d * (1d - dist / 0.55) + noise * 2d * U(sim.Clocks.Brain, P.Salt, slot * 64 + F_NEAR));
        E.In[o0 + F_AHEAD] = C255(128d + 127d * ahead);
        E.In[o0 + F_SIDE] = C255(128d + 127d * side);
        // Unlike lane 11, the motion lane ignores wind.
        E.In[o0 + F_MOVING] = obj.Vx != 0d || obj.Vy != 0d ? 255f : 0f;
      }
      // Lesion bit 4 replaces every lane of the visible slots with their average, removing
      // per-object detail.
      if (E.Lesioned(4L)) {
        for (int f = 0; f < 16; f++) {
          double sum = 0d;
          int seen = 0;
          for (int slot = 0; slot < 4; slot++) {
            if (E.SlotIdx[slot] >= 0 && E.SlotMiss[slot] == 0) {
              sum += E.In[slot * 16 + f];
              seen++;
            }
          }
          if (seen > 0) {
            for (int slot = 0; slot < 4; slot++) {
              if (E.SlotIdx[slot] >= 0 && E.SlotMiss[slot] == 0) E.In[slot * 16 + f] = C255(sum / seen);
            }
          }
        }
      }
    }

    /// <summary>Recompute each slot's sparse code when its features drifted, then the 32-cell
    /// situation vector by majority over the slots.</summary>
    static void Codes(Sim sim, EyeLife E, EyeParams P) {
      // Lesion bit 16 widens the code to 256 units. Lesion bit 8 swaps the feature-driven code for
      // one hashed from the slot kind.
      bool full = E.Lesioned(16L);
      bool random = E.Lesioned(8L);
      int width = full ? 256 : 16;
      float[] act = E.CodeAct;
      for (int slot = 0; slot < 4; slot++) {
        int o0 = slot * 16;
        if (E.SlotIdx[slot] < 0) {
          E.CodeN[slot] = 0;
          continue;
        }
        // Drift is the summed absolute change of lanes 0-11 since the last coding. The code is
        // kept while drift stays at or under 48. Example: all 12 lanes moving by 4 gives exactly
        // 48, so the code is kept.
        double drift = 0d;
        for (int f = 0; f < F_NEAR; f++) {
          double d = E.R[o0 + f] - E.CodeAt[o0 + f];
          drift += d < 0d ? -d : d;
        }
        if (E.CodeN[slot] > 0 && drift <= 48d) continue;
        // Snapshots the estimate that the next drift test compares against.
        for (int f = 0; f < 16; f++) E.CodeAt[o0 + f] = E.R[o0 + f];
        E.Stat.CodeRecomputed++;
        int c0 = slot * 256;
        if (random) {
          // The kind-based code depends only on salt and kind, so every object of a kind gets the
          // same units.
          uint h = Mix(P.Salt ^ (uint)((E.SlotKind[slot] + 1) * -1640531527));
          for (int i = 0; i < width; i++) {
            h = Mix(h + (uint)i);
            E.Code[c0 + i] = (short)(h % 512u);
          }
          E.CodeN[slot] = width;
        } else {
          // Each of the 512 units sums six estimate lanes picked by hashing the unit with the
          // salt, so a unit's lanes stay fixed for a given salt. The `width` highest sums are kept
          // in descending order, with unit ids in Code and sums in CodeAct.
          int n = 0;
          for (int unit = 0; unit < 512; unit++) {
            double sum = 0d;
            uint h = Mix(P.Salt ^ (uint)(unit * 668265263));
            for (int s = 0; s < 6; s++) {
              h = Mix(h + 374761393u);
              sum += E.R[o0 + (int)(h % 12u)];
            }
            // Until `width` units are stored every unit enters. After that a unit must beat the
            // smallest kept sum strictly, so earlier units win ties.
            if (n != width || sum > act[width - 1]) {
              int r = n < width ? n : width - 1;
              for (; r > 0 && act[r - 1] < sum; r--) {
                act[r] = act[r - 1];
                E.Code[c0 + r] = E.Code[c0 + r - 1];
              }
              act[r] = (float)sum;
              E.Code[c0 + r] = (short)unit;
              if (n < width) n++;
            }
          }
          E.CodeN[slot] = n;
        }
      }
      // The previous situation vector is kept so it can be compared against the new one, as SitSim
      // does.
      for (int t = 0; t < 32; t++) E.SitPrev[t] = E.Sit[t];
      int need = TopNeed(sim);
      // Each of the 32 cells defaults to a hash of the top need. With no coded slot the vector
      // depends only on the need. Otherwise the most common SitCell value among coded slots wins,
      // and ties go to the lower slot.
      for (int u = 0; u < 32; u++) {
        int best = (int)(Mix(P.Salt ^ (uint)((need + 7) * -1640531527) ^ (uint)u) % 32u);
        int votes = 0;
        for (int x = 0; x < 4; x++) {
          if (E.CodeN[x] == 0) continue;
          int cell = SitCell(E, P, x, u);
          int agree = 0;
          for (int y = 0; y < 4; y++) {
            if (E.CodeN[y] > 0 && SitCell(E, P, y, u) == cell) agree++;
          }
          if (agree > votes) {
            votes = agree;
            best = cell;
          }
        }
        E.Sit[u] = best;
      }
    }

    static int SitCell(EyeLife E, EyeParams P, int slot, int u) {
      int o0 = slot * 16;
      // place runs 0..5: 0 or 3 by whether the near lane is above 128, plus 0, 1 or 2 for the
      // left, centre or right side band.
      int place = (E.In[o0 + F_NEAR] > 128f ? 0 : 3) +
        (E.In[o0 + F_SIDE] < 96f ? 0 : E.In[o0 + F_SIDE] > 160f ? 2 : 1);
      // Cycles through the slot's code units by u modulo CodeN, so callers must skip slots with
      // CodeN 0.
      return (E.Code[slot * 256 + u % E.CodeN[slot]] + (int)(Mix(P.Salt ^ (uint)(place * 32 + u)) % 32u)) % 32;
    }

    /// <summary>
    /// The fraction of the 32 cells that agree. Both arrays must hold at least 32 entries.
    /// </summary>
    public static double SitSim(int[] a, int[] b) {
      int same = 0;
      for (int i = 0; i < 32; i++) {
        if (a[i] == b[i]) same++;
      }
      return same / 32d;
    }

    /// <summary>
    /// The mean learned worth of the slot's code units, or 0 when the slot is uncoded.
    /// </summary>
    public static double WorthOf(EyeLife E, int s) {
      int n = E.CodeN[s];
      if (n == 0) return 0d;
      double sum = 0d;
      int c0 = s * 256;
      for (int i = 0; i < n; i++) sum += E.Worth[(int)E.Code[c0 + i]];
      return sum / n;
    }

    /// <summary>
    /// Returns the position (0..4) of the largest of five need chemicals, in the order 16, 32, 21,
    /// 20, 17. Ties keep the earlier position.
    /// </summary>
    public static int TopNeed(Sim sim) {
      float[] chem = sim.Chem;
      double n0 = chem[16];
      double n1 = chem[32];
      double n2 = chem[21];
      double n3 = chem[20];
      double n4 = chem[17];
      int best = 0;
      double top = n0;
      if (n1 > top) { top = n1; best = 1; }
      if (n2 > top) { top = n2; best = 2; }
      if (n3 > top) { top = n3; best = 3; }
      if (n4 > top) best = 4;
      return best;
    }

    /// <summary>Per covered slot: predict the block from its own lanes and two related lanes,
    /// split the error into positive and negative cells, update the estimate, and fill in an
    /// occluded slot from its workspace copy.</summary>
    static void Sense(Sim sim, EyeLife E, EyeParams P, bool asleep) {
      // Lesion bits: 1 sets the estimate to the raw input, 2 drops prediction so the estimate only
      // moves toward the input, and 16384 disables the self-motion correction.
      bool raw = E.Lesioned(1L);
      bool flat = E.Lesioned(2L);
      bool noCancel = E.Lesioned(16384L);
      double realMass = 0d, filledMass = 0d, errSum = 0d;
      float[] pred = E.Scratch;
      int self = E.LastSelfSlot;
      int last = sim.LastAction;
      // Shift in the near lane predicted for the attended object after action 1 or 2, scaled
      // inversely with world span.
      double step = 112.2 / Math.Max(1e-06, sim.World != null ? sim.World.Span : 1d) / 0.55;
      for (int k = 0; k < 4; k++) {
        int o0 = k * 16;
        // An empty slot has its estimate and errors cleared, so a new object starts from zero.
        if (E.SlotId[k] < 0) {
          for (int f = 0; f < 16; f++) {
            E.R[o0 + f] = 0f;
            E.Ep[o0 + f] = 0f;
            E.Em[o0 + f] = 0f;
          }
          E.SlotErr[k] = 0f;
          continue;
        }
        bool seen = E.SlotMiss[k] == 0;
        // Slots beyond Covered get no prediction: the estimate copies the input while seen and
        // holds while missed.
        if (k >= P.Covered) {
          for (int f = 0; f < 16; f++) {
            E.R[o0 + f] = seen ? E.In[o0 + f] : E.R[o0 + f];
            E.Ep[o0 + f] = 0f;
            E.Em[o0 + f] = 0f;
          }
          E.SlotErr[k] = 0f;
          continue;
        }
        for (int r = 0; r < 16; r++) {
          // The prediction is a gain-weighted sum of the lane itself and its two related lanes
          // from REL1 and REL2, clamped to 0..255.
          double s = flat ? 0f : E.G[r * 3] * E.R[o0 + r] + E.G[r * 3 + 1] * E.R[o0 + REL1[r]] + E.G[r * 3 + 2] * E.R[o0 + REL2[r]];
          // self holds an object index (set by Select), not a slot. For the attended object the
          // near lane is predicted to rise after action 1 and fall after action 2.
          if (!flat && !noCancel && r == F_NEAR && E.SlotIdx[k] == self && self >= 0) {
            if (last == 1) s += step;
            else if (last == 2) s -= step;
          }
          pred[r] = (float)(s < 0d ? 0d : s > 255d ? 255d : s);
        }
        // Precision is the slot's confidence, floored at PrecFloor. Lesion bit 256 fixes it at
        // 0.5.
        double prec = E.Lesioned(256L) ? 0.5 : Math.Max(P.PrecFloor, (double)E.Conf[k]);
        double err = 0d;
        if (seen) {
          for (int t = 0; t < 16; t++) {
            // The error is split into positive and negative cells scaled by precision, and the
            // estimate moves from the prediction by Up times the precision-weighted error.
            // Example: prediction 100, input 140, precision 0.5, Up 0.5 give Ep 20 and estimate
            // 110.
            double u = E.In[o0 + t] - pred[t];
            E.Ep[o0 + t] = (float)(u > 0d ? u * prec : 0d);
            E.Em[o0 + t] = (float)(u < 0d ? -u * prec : 0d);
            double v = raw ? E.In[o0 + t] :
              flat ? E.R[o0 + t] + P.Up * (E.In[o0 + t] - E.R[o0 + t]) :
              pred[t] + P.Up * (E.Ep[o0 + t] - E.Em[o0 + t]);
            E.R[o0 + t] = C255(v);
            err += u < 0d ? -u : u;
            realMass += E.In[o0 + t] * prec;
            // Delta-rule learning: each gain moves by 0.0005 * (error/255) * (source lane/255) and
            // is clamped to [-1, 2].
            if (!flat) {
              for (int w = 0; w < 3; w++) {
                int from = w == 0 ? t : w == 1 ? REL1[t] : REL2[t];
                double dg = 0.0005 * u / 255d * E.R[o0 + from] / 255d;
                double g = E.G[t * 3 + w] + dg;
                E.G[t * 3 + w] = (float)(g < -1d ? -1d : g > 2d ? 2d : g);
              }
            }
          }
          if (!flat && !noCancel && E.SlotIdx[k] == self && self >= 0 && (last == 1 || last == 2))
            E.Stat.SelfCancelled++;
          E.Stat.SenseActive++;
        } else {
          E.Stat.Occluded++;
          int ws = WsIndexOf(E, k);
          for (int f = 0; f < 16; f++) {
            double held = ws >= 0 && !flat ? E.WsVal[ws * 16 + f] : pred[f];
            double fill = flat ? 0d : raw ? 0d : 0.5 * pred[f] + 0.5 * held;
            E.R[o0 + f] = C255(fill);
            E.Ep[o0 + f] = 0f;
            E.Em[o0 + f] = 0f;
            filledMass += fill;
          }
          if (!flat && !raw) E.Stat.FilledIn++;
        }
        // Mean absolute error per lane. It stays 0 for an occluded slot.
        E.SlotErr[k] = (float)(err / 16d);
        errSum += err / 16d;
        if (!raw && seen && E.SlotAge[k] > 1) E.Stat.SenseCarried++;
      }
      // Reality is the share of precision-weighted seen mass in the total of seen and filled mass.
      // It is 1 when both are zero and 0 while asleep. Example: seen 1000 and filled 1000 give
      // 0.5.
      if (asleep) E.Reality = 0f;
      else E.Reality = (float)(realMass + filledMass > 0d ? realMass / (realMass + filledMass) : 1d);
      E.Stat.SenseErrSum += errSum;
    }

    static int WsIndexOf(EyeLife E, int s) {
      for (int i = 0; i < E.K; i++) {
        // Only slot sources (below 4) can match. Non-slot sources return -1.
        if (E.WsSrc[i] == s && s < 4) return i;
      }
      return -1;
    }

    /// <summary>Write the eye's state into the brain's eye lobes.</summary>
    static void WriteLobes(Sim sim, EyeLife E, EyeParams P) {
      float[] N = sim.Neurons;
      Lobe L = P.Sense;
      if (L != null) {
        // Each covered slot takes a 48-neuron block: estimate in 0-15, positive error in 16-31,
        // negative error in 32-47. A lane is written only when its error neuron also fits.
        for (int i = 0; i < L.Size; i++) N[L.Offset + i] = 0f;
        for (int s = 0; s < P.Covered; s++) {
          for (int f = 0; f < 16; f++) {
            int at = s * 3 * 16 + f;
            if (at + 32 < L.Size) {
              N[L.Offset + at] = E.R[s * 16 + f];
              N[L.Offset + at + 16] = C255(E.Ep[s * 16 + f]);
              N[L.Offset + at + 32] = C255(E.Em[s * 16 + f]);
            }
          }
        }
      }
      L = P.Ws;
      if (L != null) {
        for (int i = 0; i < L.Size; i++) N[L.Offset + i] = 0f;
        // The first 12 neurons are the candidate scores times 128, so a score of 2 or more
        // saturates.
        for (int h = 0; h < 12 && h < L.Size; h++) N[L.Offset + h] = C255(E.Cand[h] * 128f);
        // Each entry uses 20 neurons: 16 content lanes and 4 tag lanes. Tag lane src&3 is set to
        // 255, and a non-slot source also raises lane (src>>2)&3 to at least 128. Example: C_PLAN
        // (8) gives 255 on lane 16 and 128 on lane 18, while slot 2 gives only lane 18 at 255.
        for (int i = 0; i < E.K; i++) {
          int at = 12 + i * 20;
          if (at + 20 <= L.Size && E.WsSrc[i] >= 0) {
            for (int f = 0; f < 16; f++) N[L.Offset + at + f] = E.WsVal[i * 16 + f];
            int src = E.WsSrc[i];
            N[L.Offset + at + 16 + (src & 3)] = 255f;
            if (src >= 4) {
              int lane = L.Offset + at + 16 + (src >> 2 & 3);
              N[lane] = Math.Max(N[lane], 128f);
            }
          }
        }
      }
      L = P.Noci;
      if (L != null) {
        // The first 16 noci neurons mirror the pain sheet and the rest are zero.
        for (int i = 0; i < L.Size; i++) N[L.Offset + i] = i < 16 ? C255(E.NociBuf[i]) : 0f;
      }
      L = P.Mon;
      if (L != null) {
        for (int i = 0; i < L.Size; i++) N[L.Offset + i] = 0f;
        // Monitor neurons: 0-3 slot confidences, 4 the leading entry's confidence when it is a
        // slot, 5 forecast reliability for the last action's slot, 6 reality, 7 the inspect-urge
        // chemical.
        for (int s = 0; s < 4 && s < L.Size; s++) N[L.Offset + s] = C255(E.Conf[s] * 255f);
        if (L.Size > 4)
          N[L.Offset + 4] = E.K > 0 && E.WsSrc[0] >= 0 && E.WsSrc[0] < 4 ? C255(E.Conf[E.WsSrc[0]] * 255f) : 0f;
        if (L.Size > 5)
          N[L.Offset + 5] = C255(255d * ForecastReliability(E, sim.Rep.SlotOfAct.Length > sim.LastAction && sim.LastAction >= 0 ?
            sim.Rep.SlotOfAct[sim.LastAction] : -1));
        if (L.Size > 6) N[L.Offset + 6] = C255(E.Reality * 255f);
        if (L.Size > 7) N[L.Offset + 7] = C255(sim.Chem[T_INSPECT]);
      }
      L = P.Ctrl;
      if (L != null) {
        for (int i = 0; i < L.Size; i++) N[L.Offset + i] = 0f;
        // Control neurons: a one-hot search step in 0-3, need on neuron 5 (need 0 gives 64, need 1
        // gives 96), confidence on 6, and the target cell times 16 on 7.
        if (E.CtrlStep >= 0 && E.CtrlStep < L.Size) N[L.Offset + E.CtrlStep] = 255f;
        if (L.Size > 5 && E.CtrlNeed >= 0) N[L.Offset + 5] = 64 + 32 * E.CtrlNeed;
        if (L.Size > 6) N[L.Offset + 6] = C255(E.CtrlConf * 255f);
        if (L.Size > 7) N[L.Offset + 7] = E.CtrlTarget >= 0 ? 16 * E.CtrlTarget : 0;
      }
      L = P.Sch;
      if (L != null) {
        for (int i = 0; i < L.Size; i++) N[L.Offset + i] = 0f;
        // Schema neurons: a one-hot predicted class in 0-7, learned dwell times 8, error, the
        // schema chemical and running accuracy.
        if (E.SchPred >= 0 && E.SchPred < L.Size) N[L.Offset + E.SchPred] = 255f;
        if (L.Size > 8) N[L.Offset + 8] = C255(E.SchDwell[E.SchPred >= 0 ? E.SchPred : 0] * 8f);
        if (L.Size > 9) N[L.Offset + 9] = C255(E.SchErr * 255f);
        if (L.Size > 10) N[L.Offset + 10] = C255(sim.Chem[T_SCHEMA]);
        if (L.Size > 11) N[L.Offset + 11] = C255(E.SchAcc * 255f);
      }
      L = P.Bel;
      if (L != null) {
        for (int i = 0; i < L.Size; i++) N[L.Offset + i] = 0f;
        // The belief neurons show the 16 grid cells of one row chosen by BeliefRowFor, or stay
        // zero when none applies.
        int row = BeliefRowFor(sim, E);
        if (row >= 0) {
          for (int t = 0; t < 16 && t < L.Size; t++) N[L.Offset + t] = C255(E.Bel[row * 16 + t] * 255f);
        }
      }
    }

    /// <summary>The transmitters: ignition (decaying), mean slot confidence, summed sense error,
    /// schema error, control, trust, reality and the pain held in the workspace.</summary>
    static void Transmit(Sim sim, EyeLife E) {
      float[] chem = sim.Chem;
      // Nothing is written unless the chemical array reaches T_REALITY.
      if (chem.Length <= T_REALITY) return;
      chem[T_IGNITE] = C255(E.Ignite * 255f);
      // Ignition is written and then decays by 0.7 per tick, so an entry reads 255, then about
      // 179, then about 125.
      E.Ignite *= 0.7f;
      double conf = 0d;
      int n = 0;
      for (int s = 0; s < 4; s++) {
        if (E.SlotId[s] >= 0) {
          conf += E.Conf[s];
          n++;
        }
      }
      // Mean confidence over tracked slots, or the midpoint 128 when none are tracked.
      chem[T_CONF] = C255(n > 0 ? 255d * conf / n : 128d);
      E.Stat.ConfSum += n > 0 ? conf / n : 0.5;
      double err = 0d;
      for (int s = 0; s < 4; s++) err += E.SlotErr[s];
      // The sum of per-slot mean errors is clamped only by C255.
      chem[T_ERR] = C255(err);
      chem[T_SCHEMA] = C255(E.SchErr * 255f);
      chem[T_CONTROL] = E.CtrlStep >= 0 ? 255f : 0f;
      chem[T_TRUST] = C255(E.Trust * 255f);
      chem[T_REALITY] = C255(E.Reality * 255f);
      bool painHeld = false;
      for (int i = 0; i < E.K; i++) {
        if (E.WsSrc[i] == C_PAIN) painHeld = true;
      }
      // Pain is published only while it holds a workspace entry.
      chem[T_PAIN_WS] = painHeld ? C255(E.Pain) : 0f;
    }

    /* ---------------------------------------------------------------- save / load */

    public static void Write(Json.W w, EyeLife E) {
      // The row order of Floats and Ints and the scalar order of Scalars and ScalarsF define the
      // format. Read and HashText walk them in the same order.
      w.Key("eye").Obj().Key("f").Arr();
      foreach (float[] a in E.Floats()) w.F32s(a);
      w.EndArr().Key("i").Arr();
      foreach (int[] a in E.Ints()) w.Ints(a);
      w.EndArr().Key("s").Ints(E.Scalars()).Key("sf").F32s(E.ScalarsF())
        .Key("code").Ints(E.Code).Key("insp").Ints(E.Inspected)
        .Key("wt").Int(E.WayT).Key("wf").Str(E.WayFrom ?? "").End();
    }

    public static EyeLife Read(object src, Sim sim) {
      JObj o = Json.AsObj(src);
      // Returns null when the eye is off for the sim's brain.
      if (o == null || sim.Brain == null || !On(sim.Brain)) return null;
      List<object> s = Json.AsArr(o["s"]);
      // Scalar 12 stores the repertoire size, clamped to 1..64. The current repertoire size is
      // used when it is missing.
      int a = s != null && s.Count > 12 ? Json.ClampInt(s[12], 1, 64) : sim.Rep.A;
      var E = new EyeLife { A = a, ActErr = new float[a], Fore = new float[a] };
      List<object> floatRows = Json.AsArr(o["f"]);
      float[][] floats = E.Floats();
      for (int l = 0; l < floats.Length; l++) {
        // Each float row is coerced to the current row length and clamped to ±1e9, so saves with
        // shorter or longer rows still load.
        Array.Copy(Serialize.CoerceFloatArray(floatRows != null && l < floatRows.Count ? Json.AsArr(floatRows[l]) : null,
          floats[l].Length, -1e+09, 1e+09), floats[l], floats[l].Length);
      }
      List<object> intRows = Json.AsArr(o["i"]);
      int[][] ints = E.Ints();
      for (int m = 0; m < ints.Length; m++) {
        List<object> row = intRows != null && m < intRows.Count ? Json.AsArr(intRows[m]) : null;
        for (int k = 0; k < ints[m].Length; k++)
          ints[m][k] = row != null && k < row.Count ? Json.ClampInt(row[k], -1000000, 1000000000) : ints[m][k];
      }
      if (s != null) {
        // The first 23 scalars are clamped to [-1, 1e9], and absent ones read as 0. Scalar 19 is
        // read again at full int range because it holds a hash. RoutAct falls back to -1 for saves
        // with 15 or fewer scalars.
        int[] p = new int[23];
        for (int q = 0; q < p.Length && q < s.Count; q++) p[q] = Json.ClampInt(s[q], -1, 1000000000);
        E.K = Math.Min(12, Math.Max(0, p[0]));
        E.TopCls = p[1];
        E.TopDwell = p[2];
        E.SchPred = p[3];
        E.CtrlStep = p[4];
        E.CtrlNeed = p[5];
        E.CtrlDwell = p[6];
        E.CtrlDigits = p[7];
        E.CtrlTarget = p[8];
        E.CtrlTtl = p[9];
        E.CtrlMemCell = p[10];
        E.CtrlBelCell = p[11];
        E.PainRegion = p[13];
        E.LastSelfSlot = p[14];
        E.RoutAct = s.Count > 15 ? p[15] : -1;
        E.RoutStep = p[16];
        E.RoutRep = p[17];
        E.HistT = p[18];
        E.WatchHash = s.Count > 19 ? Json.ClampInt(s[19], int.MinValue, int.MaxValue) : 0;
        E.WatchN = p[20];
        E.WayHow = p[21] < 0 ? 0 : p[21];
        E.WaySerial = p[22] < 0 ? 0 : p[22];
      }
      // Eleven float scalars; index 10 is WayCredit and 0-9 follow in the order below.
      float[] sf = Serialize.CoerceFloatArray(Json.AsArr(o["sf"]), 11, -1e+09, 1e+09);
      E.WayCredit = sf[10];
      E.Ignite = sf[0];
      E.Refract = sf[1];
      E.SchErr = sf[2];
      E.SchAcc = sf[3];
      E.CtrlConf = sf[4];
      E.CtrlMemV = sf[5];
      E.CtrlBelV = sf[6];
      E.Pain = sf[7];
      E.Reality = sf[8];
      E.Trust = sf[9];
      List<object> code = Json.AsArr(o["code"]);
      if (code != null) {
        // Code units are clamped to 0..511, the range Codes produces and Worth is indexed by.
        for (int r = 0; r < E.Code.Length && r < code.Count; r++) E.Code[r] = (short)Json.ClampInt(code[r], 0, 511);
      }
      E.WayT = (long)Json.ClampNum(o["wt"], 0d, 1e+15, 0d);
      string from = o["wf"] as string;
      E.WayFrom = string.IsNullOrEmpty(from) ? null : from;
      List<object> insp = Json.AsArr(o["insp"]);
      if (insp != null) {
        // Inspected flags are clamped to 0 or 1.
        for (int t = 0; t < 4 && t < insp.Count; t++) E.Inspected[t] = (byte)Json.ClampInt(insp[t], 0, 1);
      }
      return E;
    }

    public static string HashText(EyeLife E) {
      // Serialises the same fields in the same order as Write and hashes the text with FNV-1a. A
      // missing state hashes as "-".
      if (E == null) return "-";
      var sb = new StringBuilder(512);
      foreach (float[] a in E.Floats()) sb.Append(Sim.F32(a)).Append(',');
      foreach (int[] a in E.Ints()) {
        for (int i = 0; i < a.Length; i++) sb.Append(a[i]).Append(';');
        sb.Append(',');
      }
      foreach (int v in E.Scalars()) sb.Append(v).Append(';');
      foreach (float v in E.ScalarsF()) sb.Append(JsNum.ToFixed(v, 6)).Append(';');
      sb.Append(E.WayT).Append(';').Append(E.WayFrom ?? "-").Append(';');
      for (int i = 0; i < E.Code.Length; i++) sb.Append(E.Code[i]).Append(';');
      for (int s = 0; s < 4; s++) sb.Append(E.Inspected[s]);
      return Rng.Fnv1aHex(sb.ToString());
    }

    /* ---------------------------------------------------------------- workspace */

    static int ClassOf(EyeLife E, int src, int slotRef) {
      // Maps a source to a CLASSES index. A slot is food (0) when its edible estimate is above
      // 128, otherwise thing (1). Pain and body are hurt (2), plan and forecast share plan (5),
      // and the hand falls to the default 7.
      if (src < 4) {
        if (slotRef < 0 || !(E.R[slotRef * 16] > 128f)) return 1;
        return 0;
      }
      switch (src) {
        case C_PAIN:
        case C_BODY:
          return 2;
        case C_BUDDY:
          return 3;
        case C_RECALL:
          return 4;
        case C_PLAN:
        case C_FORECAST:
          return 5;
        case C_WORD:
          return 6;
        default:
          return 7;
      }
    }

    /// <summary>
    /// Order matters. Monitor sets the confidences that Candidates uses. Schema clears and sets
    /// Boost after Select, so boosts act on the next tick's candidates. Votes runs last and reads
    /// the control target.
    /// </summary>
    static void Space(Sim sim, Brain brain, EyeLife E, EyeParams P, bool asleep) {
      Monitor(sim, E, P);
      Candidates(sim, brain, E, P, asleep);
      Select(sim, E, P, asleep);
      Schema(sim, E, P);
      Beliefs(sim, brain, E, P, asleep);
      Control(sim, E, P, asleep);
      Votes(sim, E, P);
    }

    /// <summary>
    /// Eight inputs at x[o..o+7]: bias, low error, age, closeness, light, absence of fever, the
    /// workspace lead and reality. The lead is the previous tick's top-two score margin, or 0.5
    /// with one or no entries.
    /// </summary>
    static void MonInputs(Sim sim, EyeLife E, int s, float[] x, int o) {
      double? light = sim.Light;
      double dark = 1d - Clamp01((light ?? 255d) / 255d);
      double fever = sim.Body != null ? Math.Max(0d, sim.BodyTemp - Immune.SetPoint(sim)) : 0d;
      double lead = E.K > 1 ? Clamp01(E.WsScore[0] - E.WsScore[1]) : 0.5;
      x[o] = 1f;
      x[o + 1] = (float)Clamp01(1d - E.SlotErr[s] / 64d);
      x[o + 2] = (float)Clamp01(E.SlotAge[s] / 16d);
      x[o + 3] = (float)Clamp01(1d - E.SlotDist[s] / 0.55);
      x[o + 4] = (float)(1d - dark);
      x[o + 5] = (float)Clamp01(1d - fever / 128d);
      x[o + 6] = (float)lead;
      x[o + 7] = E.Reality;
    }

    /// <summary>
    /// A linear wager clamped to 0..1. With the seeded weights a fresh, close, error-free slot
    /// gives 0.5 + 0.25 + 0.15 = 0.9.
    /// </summary>
    static double Wager(EyeLife E, float[] x, int o) {
      double sum = 0d;
      for (int i = 0; i < 8; i++) sum += E.MonW[i] * x[o + i];
      return Clamp01(sum);
    }

    /// <summary>Each visible slot wagers on its own accuracy; the wager is checked against the
    /// object's features once it is close or inspected, and the weights learn from the check.</summary>
    static void Monitor(Sim sim, EyeLife E, EyeParams P) {
      // Verification applies when a slot is this close.
      float[] x = E.Scratch;
      bool flat = E.Lesioned(256L);
      double close = 0.11200000000000002;
      for (int d = 0; d < 4; d++) {
        // A missed slot's confidence decays by 0.85 per tick, and an empty slot resets to 0.5.
        if (E.SlotId[d] < 0 || E.SlotMiss[d] > 0) {
          if (E.SlotId[d] < 0) E.Conf[d] = 0.5f;
          else E.Conf[d] = (float)(E.Conf[d] * 0.85);
          continue;
        }
        MonInputs(sim, E, d, x, 32);
        E.Conf[d] = flat ? 0.5f : (float)Wager(E, x, 32);
        // FirstId holds the object id while a snapshot waits, or -2-id after verification.
        // Example: id 7 is stored as -9 after its check, so neither branch runs again until Slots
        // reassigns the slot.
        if (E.FirstId[d] != E.SlotId[d] && E.FirstId[d] != -2 - E.SlotId[d]) {
          E.FirstId[d] = E.SlotId[d];
          // The snapshot keeps the wager inputs and the first features, with the raw distance
          // stored in lane 12.
          for (int i = 0; i < 8; i++) E.FirstX[d * 8 + i] = x[32 + i];
          for (int f = 0; f < 16; f++) E.First[d * 16 + f] = E.In[d * 16 + f];
          E.First[d * 16 + F_NEAR] = E.SlotDist[d];
        } else if (E.FirstId[d] == E.SlotId[d] && (E.SlotDist[d] <= close || E.Inspected[d] != 0)) {
          double diff = 0d;
          int n = 0;
          for (int f = 0; f < F_NEAR; f++) {
            if (FINE[f]) {
              double o = E.First[d * 16 + f] - E.In[d * 16 + f];
              diff += o < 0d ? -o : o;
              n++;
            }
          }
          diff /= n * 255d;
          double truth = Clamp01(1d - 4d * diff);
          double said = 0d;
          for (int i = 0; i < 8; i++) said += E.MonW[i] * E.FirstX[d * 8 + i];
          said = Clamp01(said);
          if (!flat) {
            for (int i = 0; i < 8; i++) {
              // Delta rule on the snapshot inputs: the weights move toward the checked truth and
              // are clamped to [-2, 2].
              double w = E.MonW[i] + P.MonRate * (truth - said) * E.FirstX[d * 8 + i];
              E.MonW[i] = (float)(w < -2d ? -2d : w > 2d ? 2d : w);
            }
          }
          EyeStat st = E.Stat;
          // The verification log is a ring. A change above 0.08 counts as wrong, and the first
          // distance falls into one of three bands by thirds of 0.55.
          int at = st.VerN % st.VerConf.Length;
          st.VerConf[at] = (float)(flat ? 0.5 : said);
          st.VerWrong[at] = (byte)(diff > 0.08 ? 1 : 0);
          double band = E.First[d * 16 + F_NEAR] / 0.55;
          st.VerBand[at] = (byte)(band < 0.33 ? 0 : band < 0.66 ? 1 : 2);
          st.VerN++;
          st.MonVerified++;
          E.FirstId[d] = -2 - E.SlotId[d];
        }
      }
    }

    static void Candidates(Sim sim, Brain brain, EyeLife E, EyeParams P, bool asleep) {
      float[] chem = sim.Chem;
      float[] cand = E.Cand;
      // All 12 scores are cleared each tick. While asleep they stay zero, so Select admits
      // nothing.
      for (int i = 0; i < 12; i++) cand[i] = 0f;
      if (asleep) return;
      for (int s = 0; s < 4; s++) {
        if (E.SlotId[s] >= 0 && E.SlotKind[s] >= 0) {
          // Score = salience * (1 + worth) * (0.5 + 0.5 * confidence) + error/64. Example:
          // salience 1.35, worth 0, confidence 0.5 and error 16 give 1.2625. Each missed tick
          // multiplies the score by 0.6.
          double v = E.SlotSal[s] * (1d + WorthOf(E, s)) * (0.5 + 0.5 * E.Conf[s]) + E.SlotErr[s] / 64d;
          if (E.SlotMiss[s] > 0) {
            double fade = 1d;
            for (int h = 0; h < E.SlotMiss[s]; h++) fade *= 0.6;
            v *= fade;
          }
          cand[s] = (float)Math.Max(0d, v);
        }
      }
      // Pain competes only at or above threshold. Example: pain 200 with NociCentral 1 gives 2 *
      // 200/255 ≈ 1.57.
      if (!E.Lesioned(32768L) && E.Pain >= P.NociThr)
        cand[C_PAIN] = (float)(P.NociCentral * 2d * E.Pain / 255d);
      // The body score rises as the lowest of organ entries 0, 5 and 6 falls, with 255 when none
      // is present, plus half of chemical 51.
      double low = 255d;
      double lf;
      if (sim.OrganLF.TryGetValue(0, out lf) && lf < low) low = lf;
      if (sim.OrganLF.TryGetValue(5, out lf) && lf < low) low = lf;
      if (sim.OrganLF.TryGetValue(6, out lf) && lf < low) low = lf;
      cand[C_BODY] = (float)((255d - low) / 255d + 0.5 * chem[51] / 255d);
      Lobe buddy;
      // The buddy score reads neurons 1 and 3 of the lobe registered under KINDS[14], which needs
      // at least four neurons.
      if (brain.ById.TryGetValue(MindGenome.KINDS[14], out buddy) && buddy.Size >= 4) {
        float[] N = sim.Neurons;
        cand[C_BUDDY] = (float)(N[buddy.Offset + 1] / 255d * (0.3 + N[buddy.Offset + 3] / 255d));
      }
      if (sim.Recall != null) cand[C_RECALL] = (float)(sim.Recall.Strength * Math.Abs(sim.Recall.Val));
      // Plan uses the committed target's confidence, or else the better of the values found so far
      // by a running search.
      if (E.CtrlTarget >= 0) cand[C_PLAN] = E.CtrlConf;
      else if (E.CtrlStep >= 0) cand[C_PLAN] = Math.Max(E.CtrlMemV, E.CtrlBelV);
      double fore = 0d;
      for (int a = 0; a < E.A; a++) {
        double v = E.Fore[a] < 0f ? -E.Fore[a] : E.Fore[a];
        if (v > fore) fore = v;
      }
      // Forecast uses the largest absolute vote from the previous Votes divided by ForeW.
      cand[C_FORECAST] = (float)(P.ForeW > 0d ? fore / P.ForeW : 0d);
      double word = E.WordPull;
      // After action 5 the word pull is cut to 20%, and a nonzero pull is counted as
      // self-cancelled, unless lesion bit 16384 is set.
      if (sim.LastAction == 5 && !E.Lesioned(16384L)) {
        if (word > 0d) E.Stat.SelfCancelled++;
        word *= 0.2;
      }
      cand[C_WORD] = (float)word;
      int bond = sim.Link != null ? sim.Link.OperatorBond : 0;
      double trust = E.Lesioned(2097152L) ? 0d : bond / 255d;
      // Hand nearness is scaled by 0.3 plus bond/255. Lesion bit 2097152 removes the bond term.
      cand[C_HAND] = (float)(sim.HandNear / 255d * (0.3 + trust));
      for (int r = 0; r < 12; r++) {
        // The gain starts at 1 plus the previous tick's schema boost. It gains 1 when the source
        // matches the running search step's query, and pain and body add chemical 19/255.
        // Everything is then scaled by GainW.
        double gain = 1f + E.Boost[r];
        if (E.CtrlStep >= 0 && !E.Lesioned(128L)) {
          int query = StepQuery(E, P);
          if (query == 1 && r == C_RECALL || query == 2 && r == C_PLAN || query == 3 && r == C_FORECAST) gain++;
        }
        if (r == C_PAIN || r == C_BODY) gain += chem[19] / 255d;
        cand[r] = (float)(cand[r] * gain * P.GainW);
      }
    }

    /// <summary>Bounded entry: the top-K sources by score (held ones get persistence, new ones
    /// must beat the refractory level) become the workspace; a new entry ignites.</summary>
    static void Select(Sim sim, EyeLife E, EyeParams P, bool asleep) {
      float[] cand = E.Cand;
      int[] top = E.ScratchI;
      float[] score = E.Scratch;
      // Lesion bit 32 lifts the workspace cap to all 12 sources.
      int k = E.Lesioned(32L) ? 12 : P.K;
      int live = 0;
      for (int i = 0; i < 12; i++) {
        if (cand[i] > ENTRY_MIN) live++;
      }
      if (!asleep) {
        if (live > 0) E.Stat.WsLive++;
        if (live > k) E.Stat.WsOverK++;
      }
      // A held source gets Persist added. A new source below the refractory level is zeroed.
      // Example: just after an entry (refractory 0.3), a new 0.25 is blocked while a held 0.25
      // scores 0.33.
      for (int m = 0; m < 12; m++) {
        bool held = false;
        for (int p = 0; p < E.K; p++) {
          if (E.WsSrc[p] == m) held = true;
        }
        double v = cand[m];
        if (v <= ENTRY_MIN) {
          score[m] = 0f;
          continue;
        }
        if (held) v += P.Persist;
        else if (v < E.Refract) v = 0d;
        score[m] = (float)v;
      }
      // Lesion bit 64 replaces every positive score with a random value in [0, 1).
      if (E.Lesioned(64L)) {
        for (int q = 0; q < 12; q++) {
          if (score[q] > 0f) score[q] = (float)(0.5 + U(sim.Clocks.Brain, P.Salt ^ 2779096485u, q));
        }
      }
      int chosen = 0;
      // Top-k insertion sort, descending. Once k are chosen a score must strictly beat the last
      // one, so lower source numbers win ties.
      for (int r = 0; r < 12; r++) {
        if (!(score[r] > 0f)) continue;
        if (chosen == k && !(score[r] > score[top[k - 1]])) continue;
        int s = chosen < k ? chosen : k - 1;
        while (s > 0 && score[top[s - 1]] < score[r]) {
          top[s] = top[s - 1];
          s--;
        }
        top[s] = r;
        if (chosen < k) chosen++;
      }
      bool entered = false;
      // Any chosen source not in the previous workspace is an entry. Entries ignite and reset the
      // refractory level to 0.3, or to 0 when Refractory is 0. Otherwise the level drains by
      // 0.3/Refractory per tick, so the default 2 clears it in two ticks.
      for (int t = 0; t < chosen; t++) {
        bool was = false;
        for (int v = 0; v < E.K; v++) {
          if (E.WsSrc[v] == top[t]) was = true;
        }
        if (!was) {
          entered = true;
          E.Stat.WsEntries++;
        }
      }
      if (entered) {
        E.Ignite = 1f;
        E.Refract = (float)(0.3 * (P.Refractory > 0 ? 1 : 0));
        E.Stat.WsChanges++;
      } else if (P.Refractory > 0) {
        E.Refract = (float)Math.Max(0d, E.Refract - 0.3 / P.Refractory);
      }
      // The old sources and dwells are copied to scratch 40..63 before being overwritten, so a
      // source keeps counting dwell when it changes position.
      int oldK = E.K;
      for (int i = 0; i < 12; i++) {
        E.ScratchI[40 + i] = E.WsDwell[i];
        E.ScratchI[52 + i] = E.WsSrc[i];
      }
      for (int x = 0; x < 12; x++) {
        if (x >= chosen) {
          E.WsSrc[x] = -1;
          E.WsRef[x] = -1;
          E.WsDwell[x] = 0;
          E.WsScore[x] = 0f;
          continue;
        }
        int src = top[x];
        int dwell = 0;
        for (int i = 0; i < oldK; i++) {
          if (E.ScratchI[52 + i] == src) dwell = E.ScratchI[40 + i] + 1;
        }
        E.WsSrc[x] = src;
        E.WsDwell[x] = dwell;
        E.WsScore[x] = score[src];
        E.WsRef[x] = src < 4 ? src : -1;
        Content(sim, E, x, src);
      }
      E.K = chosen;
      // TopDwell counts consecutive ticks with the same leading class. An empty workspace has
      // class -1.
      int cls = chosen > 0 ? ClassOf(E, E.WsSrc[0], E.WsRef[0]) : -1;
      if (cls == E.TopCls) E.TopDwell++;
      else {
        E.TopCls = cls;
        E.TopDwell = 0;
      }
      for (int i = 0; i < chosen; i++) {
        if (E.WsSrc[i] == C_PAIN) E.Stat.NociInWs++;
        if (E.WsSrc[i] == C_HAND) E.Stat.HandInWs++;
      }
      // Trust is nonzero only while the hand holds an entry.
      E.Trust = 0f;
      for (int i = 0; i < chosen; i++) {
        if (E.WsSrc[i] == C_HAND && !E.Lesioned(2097152L))
          E.Trust = (float)((sim.Link != null ? sim.Link.OperatorBond : 0) / 255d);
      }
      // The attended object is the first workspace slot whose slot is seen this tick. The shared
      // Attend object is reused. LastSelfSlot stores its object index for the next Sense
      // self-motion check.
      Attend att = null;
      for (int i = 0; i < chosen && att == null; i++) {
        int src = E.WsSrc[i];
        if (src < 4 && E.SlotMiss[src] <= 0 && E.SlotIdx[src] >= 0) {
          att = sim.EyeAttend ?? (sim.EyeAttend = new Attend());
          att.Kind = E.SlotKind[src];
          att.Idx = E.SlotIdx[src];
          att.Sal = E.SlotSal[src];
        }
      }
      sim.Attend = att;
      E.LastSelfSlot = att != null ? att.Idx : -1;
    }

    /// <summary>The 16-lane content a workspace entry carries: features, worth, score and place.</summary>
    static void Content(Sim sim, EyeLife E, int j, int src) {
      int o0 = j * 16;
      for (int f = 0; f < 16; f++) E.WsVal[o0 + f] = 0f;
      // The score is capped at 1 before being written into the score lane.
      double score = Math.Min(1f, E.WsScore[j]);
      // A slot entry carries estimate lanes 0-11, worth mapped to 1..255 around 128, its score,
      // and the object's x and y times 255.
      if (src < 4) {
        for (int f = 0; f < F_NEAR; f++) E.WsVal[o0 + f] = E.R[src * 16 + f];
        E.WsVal[o0 + F_NEAR] = C255(128d + 127d * Math.Max(-1d, Math.Min(1d, WorthOf(E, src))));
        E.WsVal[o0 + F_AHEAD] = C255(255d * score);
        E.WsVal[o0 + F_SIDE] = C255(255f * E.SlotX[src]);
        E.WsVal[o0 + F_MOVING] = C255(255f * E.SlotY[src]);
        return;
      }
      World w = sim.World;
      // Other sources carry the organism's position, with y at 0.5 outside 2D.
      double x = w != null ? w.X : 0.5;
      double y = w != null && w.Dim == 2 ? w.Y : 0.5;
      switch (src) {
        case C_PAIN:
          E.WsVal[o0 + 9] = C255(E.Pain);
          E.WsVal[o0 + F_NEAR] = 0f;
          E.WsVal[o0 + F_SIDE] = C255(64 * (E.PainRegion < 0 ? 0 : E.PainRegion));
          break;
        case C_BUDDY:
          E.WsVal[o0 + 10] = 255f;
          E.WsVal[o0 + 7] = 128f;
          E.WsVal[o0 + F_NEAR] = 160f;
          break;
        case C_RECALL:
          E.WsVal[o0 + F_NEAR] = sim.Recall != null ? C255(128d + 127d * sim.Recall.Val) : 128f;
          break;
        case C_PLAN:
          if (E.CtrlTarget >= 0) {
            // A committed plan uses its target cell's centre. Example: cell 6 gives x = 2.5/4 =
            // 0.625 and y = 1.5/4 = 0.375.
            x = (E.CtrlTarget % 4 + 0.5) / 4d;
            y = (E.CtrlTarget / 4 + 0.5) / 4d;
          }
          E.WsVal[o0 + F_NEAR] = 192f;
          break;
        case C_HAND:
          E.WsVal[o0 + 10] = 255f;
          E.WsVal[o0 + F_NEAR] = C255(128f + 127f * E.Trust);
          break;
        default:
          E.WsVal[o0 + F_NEAR] = 128f;
          break;
      }
      E.WsVal[o0 + F_AHEAD] = C255(255d * score);
      E.WsVal[o0 + F_SIDE] = Math.Max(E.WsVal[o0 + F_SIDE], C255(255d * x));
      E.WsVal[o0 + F_MOVING] = C255(255d * y);
    }

    public static Attend Referent(Sim sim, long consumerBit) {
      EyeLife E = sim.Eye;
      // A consumer whose lesion bit is set sees no referent.
      if (E != null && E.Lesioned(consumerBit)) return null;
      return sim.Attend;
    }

    /* ---------------------------------------------------------------- schema */

    static void SchemaInputs(Sim sim, EyeLife E, float[] x) {
      // 24 inputs: 0-7 the strongest pull (1 + boost, capped at 2) per class with a live
      // candidate, 8-15 the leading class one-hot, 16 dwell/16, 17-20 the search step one-hot
      // (idle counts as step 0), 21-22 two need chemicals, and 23 a bias.
      for (int i = 0; i < 24; i++) x[i] = 0f;
      for (int s = 0; s < 12; s++) {
        int cls = ClassOf(E, s, s < 4 ? s : -1);
        double pull = 1f + E.Boost[s];
        if (E.Cand[s] > 0f && pull > x[cls]) x[cls] = (float)Math.Min(2d, pull);
      }
      if (E.TopCls >= 0) x[8 + E.TopCls] = 1f;
      x[16] = (float)Math.Min(1d, E.TopDwell / 16d);
      x[17 + Math.Max(0, Math.Min(3, E.CtrlStep < 0 ? 0 : E.CtrlStep))] = 1f;
      x[21] = sim.Chem[16] / 255f;
      x[22] = sim.Chem[32] / 255f;
      x[23] = 1f;
    }

    /// <summary>Predict the next leading class, learn from the last prediction, and boost the
    /// goal's sources when the prediction strays from the goal.</summary>
    static void Schema(Sim sim, EyeLife E, EyeParams P) {
      float[] x = E.Scratch;
      const int inputs = 24;
      const int classes = 8;
      // Boosts are cleared every tick; the previous boosts were already used by this tick's
      // Candidates.
      for (int i = 0; i < 12; i++) E.Boost[i] = 0f;
      if (E.Lesioned(4096L)) {
        E.SchPred = -1;
        E.SchErr = 0f;
        return;
      }
      // The last prediction is scored against this tick's leading class. The weights learn by a
      // delta rule on the inputs saved last tick, with outputs clamped to 0..1 and weights to [-4,
      // 4]. Accuracy is a running average with rate 0.02.
      if (E.SchPred >= 0 && E.TopCls >= 0) {
        E.Stat.SchPredicted++;
        bool hit = E.SchPred == E.TopCls;
        if (hit) E.Stat.SchCorrect++;
        E.SchErr = hit ? 0 : 1;
        E.SchAcc = (float)(E.SchAcc + 0.02 * ((hit ? 1 : 0) - E.SchAcc));
        SchemaInputsPrev(E, x);
        for (int j = 0; j < classes; j++) {
          double y = 0d;
          for (int m = 0; m < inputs; m++) y += E.SchW[j * inputs + m] * x[32 + m];
          y = Clamp01(y);
          double target = j == E.TopCls ? 1 : 0;
          for (int m = 0; m < inputs; m++) {
            double w = E.SchW[j * inputs + m] + P.SchRate * (target - y) * x[32 + m];
            E.SchW[j * inputs + m] = (float)(w < -4d ? -4d : w > 4d ? 4d : w);
          }
        }
      }
      // The learned dwell per class moves 5% toward the current dwell.
      if (E.TopCls >= 0)
        E.SchDwell[E.TopCls] = (float)(E.SchDwell[E.TopCls] + 0.05 * (E.TopDwell - E.SchDwell[E.TopCls]));
      SchemaInputs(sim, E, x);
      int pred = -1;
      double best = -1e+09, goalScore = -1e+09;
      int goal = GoalClass(sim, E, P);
      // The prediction is the class with the highest linear score, with lower classes winning
      // ties.
      for (int c = 0; c < classes; c++) {
        double q = 0d;
        for (int r = 0; r < inputs; r++) q += E.SchW[c * inputs + r] * x[r];
        if (q > best) {
          best = q;
          pred = c;
        }
        if (c == goal) goalScore = q;
      }
      E.SchPred = pred;
      for (int i = 0; i < inputs; i++) E.SchX[i] = x[i];
      // When a goal exists, the prediction is neither the goal nor hurt, and the goal trails by
      // less than SchMargin, every source of the goal class is boosted for the next tick. Example:
      // best 0.9, goal 0.85, margin 0.1.
      if (goal >= 0 && pred >= 0 && pred != goal && pred != 2 && best - goalScore < P.SchMargin) {
        for (int t = 0; t < 12; t++) {
          if (ClassOf(E, t, t < 4 ? t : -1) == goal) E.Boost[t] = (float)P.SchBoost;
        }
        E.Stat.SchBoosts++;
      }
    }

    /// <summary>
    /// Puts the inputs saved last tick at x[32..55] so they don't overwrite the current inputs at
    /// x[0..23].
    /// </summary>
    static void SchemaInputsPrev(EyeLife E, float[] x) {
      for (int i = 0; i < 24; i++) x[32 + i] = E.SchX[i];
    }

    /// <summary>
    /// Plan (5) while a seek is committed, food (0) when chemical 16 reaches urgency, otherwise no
    /// goal.
    /// </summary>
    static int GoalClass(Sim sim, EyeLife E, EyeParams P) {
      if (E.CtrlTarget >= 0) return 5;
      if (sim.Chem[16] >= P.Urgency) return 0;
      return -1;
    }

    public static string SchemaSays(Sim sim) {
      EyeLife E = sim != null ? sim.Eye : null;
      // Gives an empty string when there is no state or no prediction.
      if (E == null || E.SchPred < 0) return "";
      return CLASSES[E.SchPred];
    }

    /* ---------------------------------------------------------------- beliefs */

    static int RowOf(Sim sim, EyeLife E, int s) {
      // The row comes from MindWays.BundleOf on the slot's estimate, falling back to the object
      // kind. Only rows 0..63 are valid.
      int row = MindWays.BundleOf(sim, E.R, s * 16);
      if (row < 0) row = E.SlotKind[s];
      if (row < 0 || row >= 64) return -1;
      return row;
    }

    /// <summary>
    /// A 4x4 grid over [0, 1), clamped at the edges. Example: (0.3, 0.8) gives cx 1 and cy 3, so
    /// cell 13.
    /// </summary>
    static int CellAt(double x, double y) {
      int cx = (int)Math.Floor(x * 4d);
      int cy = (int)Math.Floor(y * 4d);
      if (cx < 0) cx = 0;
      if (cx > 3) cx = 3;
      if (cy < 0) cy = 0;
      if (cy > 3) cy = 3;
      return cy * 4 + cx;
    }

    /// <summary>Where-is-what beliefs on a 4x4 grid: confident real sightings raise their cell,
    /// an expected object missing from the current cell lowers it, and all decay slowly.</summary>
    static void Beliefs(Sim sim, Brain brain, EyeLife E, EyeParams P, bool asleep) {
      World w = sim.World;
      if (w == null || w.Dim != 2) return;
      // Lesion bit 512 bypasses the reality gate and counts reality as 1. Lesion bit 1024 sets
      // gamma to 0, so confidence stops mattering.
      double real = E.Lesioned(512L) ? 1f : E.Reality;
      bool open = E.Lesioned(512L) || E.Reality >= P.RealThr;
      int gamma = E.Lesioned(1024L) ? 0 : P.Gamma;
      int[] sc = E.ScratchI;
      int here = CellAt(w.X, w.Y);
      for (int s = 0; s < 4; s++) {
        // Scratch 24..27 holds the belief row of each seen slot and 28..31 its cell, with -1 for
        // slots not seen.
        bool seen = !asleep && E.SlotId[s] >= 0 && E.SlotMiss[s] == 0;
        sc[24 + s] = seen ? RowOf(sim, E, s) : -1;
        sc[28 + s] = seen ? CellAt(E.SlotX[s], E.SlotY[s]) : -1;
      }
      if (!asleep) {
        for (int s = 0; s < 4; s++) {
          int row = sc[24 + s];
          if (row < 0) continue;
          if (!open) {
            E.Stat.BelBlocked++;
            continue;
          }
          // The increase is rate * confidence^gamma * reality * (1 - belief), so beliefs approach
          // 1. Example: rate 0.2, confidence 0.8, gamma 2, reality 1 and belief 0 give 0.128.
          double conf = 1d;
          for (int n = 0; n < gamma; n++) conf *= E.Conf[s];
          int at = row * 16 + sc[28 + s];
          double step = P.BelRate * conf * real * (1f - E.Bel[at]);
          E.Bel[at] = (float)(E.Bel[at] + step);
          if (step > 0.001) {
            E.Stat.BelUpdates++;
            // The belief chemical shows the step as a fraction of the full rate; the last slot
            // updated in the tick sets it.
            sim.Chem[T_BELIEF] = C255(255d * step / Math.Max(1e-06, P.BelRate));
          }
        }
        // In the organism's own cell, any belief above 0.01 whose object isn't seen there shrinks
        // by 0.25 * rate * reality.
        if (open) {
          for (int row = 0; row < 64; row++) {
            int at = row * 16 + here;
            if (E.Bel[at] > 0.01) {
              bool seenHere = false;
              for (int s = 0; s < 4; s++) {
                if (sc[24 + s] == row && sc[28 + s] == here) seenHere = true;
              }
              if (!seenHere) E.Bel[at] = (float)(E.Bel[at] * (1d - 0.25 * P.BelRate * real));
            }
          }
        }
      }
      // Every 64 brain ticks all beliefs are multiplied by 1 - BelDecay, which is 0.99 at the
      // default.
      if ((sim.Clocks.Brain & 63) == 0) {
        float keep = (float)(1d - P.BelDecay);
        for (int t = 0; t < E.Bel.Length; t++) E.Bel[t] *= keep;
      }
    }

    /// <summary>Replay an imagined object into the sense and workspace lanes; when learning, the
    /// imagined object can also write a belief.</summary>
    public static void Rehearse(Sim sim, Brain brain, bool learn) {
      // Needs an imagined lobe of at least 26 neurons. Its neurons 20-25 become feature lanes 0,
      // 5, 6, 9, 10 and 11, and nothing is written unless one exceeds 64.
      EyeParams P = ParamsOf(brain);
      if (P.Ws == null) return;
      EyeLife E = Ensure(sim);
      float[] N = sim.Neurons;
      Lobe imagined;
      if (!brain.ById.TryGetValue(MindGenome.KINDS[6], out imagined) || imagined.Size < 26) return;
      float[] feat = E.Scratch;
      for (int i = 0; i < 16; i++) feat[i] = 0f;
      double peak = 0d;
      int[] lanes = new int[] { 0, 5, 6, 9, 10, 11 };
      for (int k = 0; k < 6; k++) {
        float v = N[imagined.Offset + 20 + k];
        feat[lanes[k]] = v;
        if (v > peak) peak = v;
      }
      if (!(peak > 64d)) return;
      feat[F_NEAR] = 255f;
      feat[F_AHEAD] = 255f;
      feat[F_SIDE] = 128f;
      // The imagined object overwrites the first sense block and the first workspace entry as a
      // near object ahead. The monitor's reality neuron is zeroed.
      if (P.Sense != null && P.Sense.Size >= 16) {
        for (int i = 0; i < 16; i++) N[P.Sense.Offset + i] = feat[i];
      }
      if (P.Ws != null && P.Ws.Size >= 32) {
        N[P.Ws.Offset] = 128f;
        int at = P.Ws.Offset + 12;
        for (int i = 0; i < F_NEAR; i++) N[at + i] = feat[i];
        N[at + F_NEAR] = 192f;
        N[at + F_AHEAD] = 255f;
        World w = sim.World;
        N[at + F_SIDE] = C255(255d * (w != null ? w.X : 0.5));
        N[at + F_MOVING] = C255(255d * (w != null && w.Dim == 2 ? w.Y : 0.5));
        N[at + 16] = 255f;
      }
      if (P.Mon != null && P.Mon.Size > 6) N[P.Mon.Offset + 6] = 0f;
      if (!learn) return;
      int row = MindWays.BundleOf(sim, feat, 0);
      World world = sim.World;
      if (row < 0 || row >= 64 || world == null) return;
      // A belief is written only when lesion bit 512 opens the gate. Otherwise the attempt is
      // counted as blocked.
      if (E.Lesioned(512L)) {
        int cell = row * 16 + CellAt(world.X, world.Dim == 2 ? world.Y : 0.5);
        E.Bel[cell] = (float)(E.Bel[cell] + P.BelRate * (1f - E.Bel[cell]));
        E.Stat.BelUpdates++;
        return;
      }
      E.Stat.BelBlocked++;
    }

    static int BeliefRowFor(Sim sim, EyeLife E) {
      // With an active need, shows the row of the strongest belief serving it. Otherwise shows the
      // first tracked slot in the workspace, or -1.
      if (E.CtrlNeed >= 0) {
        int at;
        double v;
        BestBelief(sim, E, E.CtrlNeed, out at, out v);
        if (at >= 0) return at / 16;
      }
      for (int i = 0; i < E.K; i++) {
        int src = E.WsSrc[i];
        if (src < 4 && E.SlotId[src] >= 0) return RowOf(sim, E, src);
      }
      return -1;
    }

    /// <summary>
    /// The comparison is strict, so when every belief is zero the result is -1 with value 0.
    /// </summary>
    static void BestBelief(Sim sim, EyeLife E, int need, out int at, out double v) {
      at = -1;
      v = 0d;
      for (int row = 0; row < 64; row++) {
        if (!MindWays.Serves(sim, row, need)) continue;
        for (int cell = 0; cell < 16; cell++) {
          double b = E.Bel[row * 16 + cell];
          if (b > v) {
            v = b;
            at = row * 16 + cell;
          }
        }
      }
    }

    /* ---------------------------------------------------------------- control */

    static int StepQuery(EyeLife E, EyeParams P) {
      // Steps 0-2 map through the chosen permutation to query 1, 2 or 3. Step 3 always returns 4,
      // which commits. An idle search gives 0.
      if (E.CtrlStep < 0) return 0;
      if (E.CtrlStep >= 3) return 4;
      return ORDERS[P.Order][E.CtrlStep];
    }

    static bool Serving(Sim sim, EyeLife E, int need) {
      // For need 1 a water signal above 64 always counts as served. Otherwise a visible workspace
      // slot must have its edible (need 0) or water (need 1) estimate above 128. Lesion bit 262144
      // blocks the workspace check.
      if (need == 1 && sim.WaterSig > 64d) return true;
      if (E.Lesioned(262144L)) return false;
      for (int i = 0; i < E.K; i++) {
        int src = E.WsSrc[i];
        if (src < 4 && E.SlotId[src] >= 0 && E.SlotMiss[src] <= 0) {
          int lane = need == 0 ? 0 : 6;
          if (E.R[src * 16 + lane] > 128f) return true;
        }
      }
      return false;
    }

    /// <summary>At an impasse (an urgent need nothing in view serves) run the ordered search:
    /// memory, belief, then commit to a seek target if the expected gain beats the cost.</summary>
    static void Control(Sim sim, EyeLife E, EyeParams P, bool asleep) {
      float[] chem = sim.Chem;
      World w = sim.World;
      if (w == null || w.Dim != 2) return;
      // Need 0 takes priority when both chemicals 16 and 32 are urgent.
      int need = chem[16] >= P.Urgency ? 0 : chem[32] >= P.Urgency ? 1 : -1;
      bool impasse = !asleep && need >= 0 && !Serving(sim, E, need);
      if (impasse) E.Stat.CtrlImpasse++;
      // A committed target counts down its lifetime. It ends on timeout, when the need fades or
      // changes, when the need is served, or on arrival. Arrival scales the target cell's serving
      // beliefs by 0.3, which lowers the chance the cell is chosen again.
      if (E.CtrlTarget >= 0) {
        E.CtrlTtl--;
        bool done = E.CtrlTtl <= 0 || need < 0 || need != E.CtrlNeed || Serving(sim, E, E.CtrlNeed);
        if (!done && CellAt(w.X, w.Y) == E.CtrlTarget) {
          E.Stat.SeekArrived++;
          for (int row = 0; row < 64; row++) {
            if (MindWays.Serves(sim, row, E.CtrlNeed)) E.Bel[row * 16 + E.CtrlTarget] *= 0.3f;
          }
          done = true;
        }
        if (done) {
          E.CtrlTarget = -1;
          E.CtrlConf = 0f;
          E.CtrlNeed = -1;
        }
        return;
      }
      if (E.Lesioned(128L)) {
        E.CtrlStep = -1;
        return;
      }
      // A search starts only at an impasse while fear (chemical 19) is below the Fear level.
      if (E.CtrlStep < 0) {
        if (!impasse || chem[19] >= P.Fear) return;
        E.CtrlStep = 0;
        E.CtrlNeed = need;
        E.CtrlDwell = 0;
        E.CtrlDigits = 0;
        E.CtrlMemCell = -1;
        E.CtrlBelCell = -1;
        E.CtrlMemV = 0f;
        E.CtrlBelV = 0f;
        E.Stat.CtrlEpisodes++;
      }
      // The search is dropped when the impasse clears, fear rises or the organism sleeps.
      if (!impasse) {
        E.Stat.CtrlNonImpasseQueries++;
        E.CtrlStep = -1;
        E.CtrlNeed = -1;
        return;
      }
      if (chem[19] >= P.Fear || asleep) {
        E.CtrlStep = -1;
        E.CtrlNeed = -1;
        return;
      }
      int query = StepQuery(E, P);
      // Each step's query runs once, on the first tick of its dwell. CtrlDigits records the
      // sequence, so order 0 builds 1, 12, 123 and then 1234.
      if (E.CtrlDwell == 0) {
        E.CtrlDigits = E.CtrlDigits * 10 + query;
        if (query == 1) {
          QueryMemory(sim, E);
        } else if (query == 2) {
          if (!E.Lesioned(2048L)) {
            int cell;
            double v;
            BestBelief(sim, E, E.CtrlNeed, out cell, out v);
            E.CtrlBelCell = cell >= 0 ? cell % 16 : -1;
            E.CtrlBelV = (float)v;
          }
        } else if (query != 3) {
          Commit(sim, E, P);
        }
      }
      if (E.CtrlStep < 0) return;
      // The step advances after Dwell ticks, and the search ends after step 3.
      E.CtrlDwell++;
      if (E.CtrlDwell >= P.Dwell) {
        E.CtrlDwell = 0;
        E.CtrlStep++;
        if (E.CtrlStep > 3) E.CtrlStep = -1;
      }
    }

    /// <summary>
    /// Searches both memory lists for a remembered kind whose bundle serves the need and that has
    /// positive relief or valence. The best value is importance + relief + valence. Confidence is
    /// 0.3 + best/64, clamped: best 16 gives 0.55.
    /// </summary>
    static void QueryMemory(Sim sim, EyeLife E) {
      SelfLife self = sim.Self;
      if (self == null) return;
      double best = 0d;
      int cell = -1;
      for (int list = 0; list < 2; list++) {
        List<AutoMemory> mems = list == 0 ? self.Autobio : self.Short;
        for (int i = 0; i < mems.Count; i++) {
          AutoMemory m = mems[i];
          if (m.Kind < 0) continue;
          if (!(m.Relief > 0f || m.Valence > 0f)) continue;
          if (!MindWays.Serves(sim, MindWays.BundleOfKind(sim, m.Kind), E.CtrlNeed)) continue;
          double v = m.Importance + Math.Max(0f, m.Relief) + m.Valence;
          if (v > best) {
            best = v;
            cell = m.Cell;
          }
        }
      }
      E.CtrlMemCell = cell;
      E.CtrlMemV = (float)(cell >= 0 ? Clamp01(0.3 + best / 64d) : 0d);
    }

    static void Commit(Sim sim, EyeLife E, EyeParams P) {
      World w = sim.World;
      // The belief cell wins when its value is at least 80% of the memory value. A missing target
      // or the current cell ends the search.
      int target = E.CtrlBelCell >= 0 && E.CtrlBelV >= 0.8 * E.CtrlMemV ? E.CtrlBelCell : E.CtrlMemCell;
      double conf = Math.Max(E.CtrlBelV, E.CtrlMemV);
      int here = CellAt(w.X, w.Y);
      if (target < 0 || target == here) {
        E.CtrlStep = -1;
        return;
      }
      int dx = target % 4 - here % 4;
      int dy = target / 4 - here / 4;
      int steps = (dx < 0 ? -dx : dx) + (dy < 0 ? -dy : dy);
      int slot = sim.Rep.SlotOf(ACT_SEEK);
      double rel = ForecastReliability(E, slot);
      // Cost = grid steps * 0.08 * (1 + chemical 17/255) + pain/512. Gain = need level/255 *
      // confidence * (0.5 + 0.5 * reliability). Example: 2 steps and no pain cost 0.16, while need
      // 200, confidence 0.55 and reliability 1 give 0.43, so the search commits.
      double cost = steps * 0.08 * (1d + sim.Chem[17] / 255d) + E.Pain / 512d;
      double gain = (E.CtrlNeed == 0 ? sim.Chem[16] : sim.Chem[32]) / 255d * conf * (0.5 + 0.5 * rel);
      if (!(gain > cost)) {
        E.CtrlStep = -1;
        return;
      }
      E.CtrlTarget = target;
      E.CtrlConf = (float)(conf * (0.5 + 0.5 * rel));
      E.CtrlTtl = 160;
      E.Stat.CtrlCommits++;
      EyeStat st = E.Stat;
      st.CtrlOrder[st.CtrlOrderN % st.CtrlOrder.Length] = E.CtrlDigits;
      st.CtrlOrderN++;
      int[] order = ORDERS[P.Order];
      // A commit counts as ordered when its digit record equals the permutation followed by 4, for
      // example 1234.
      if (E.CtrlDigits == order[0] * 1000 + order[1] * 100 + order[2] * 10 + 4) st.CtrlOrdered++;
      E.CtrlStep = -1;
    }

    public static double ForecastReliability(EyeLife E, int slot) {
      // 1 / (1 + error/32), so an error of 32 gives 0.5. Missing state or an out-of-range slot
      // also gives 0.5.
      if (E == null || E.ActErr == null || slot < 0 || slot >= E.ActErr.Length) return 0.5;
      return 1d / (1d + E.ActErr[slot] / 32d);
    }

    /* ---------------------------------------------------------------- votes */

    /// <summary>Per-action votes: forecast relief, the committed seek, the inspect urge, the
    /// hand's trust and the pain reflex.</summary>
    static void Votes(Sim sim, EyeLife E, EyeParams P) {
      float[] chem = sim.Chem;
      SelfLife self = sim.Self;
      int n = E.A;
      Repertoire rep = sim.Rep;
      int lastSlot = rep.SlotOf(sim.LastAction);
      // The last action's error moves 2% toward self.Surprise.
      if (self != null && lastSlot >= 0 && lastSlot < n)
        E.ActErr[lastSlot] = (float)(E.ActErr[lastSlot] + 0.02 * (self.Surprise - E.ActErr[lastSlot]));
      for (int a = 0; a < n; a++) E.Fore[a] = 0f;
      // For each action, the first 8 of its 16 self.E entries are subtracted, each weighted by a
      // drive chemical from DR_F. Half of entries 8-12 is added, entry 13 and half of 14 are
      // subtracted, and the total is divided by 8. When forecast leads the workspace the value is
      // multiplied by 1.5.
      if (self != null && self.E != null && self.A == n && P.ForeW > 0d && !E.Lesioned(8192L) && !Mind.IsAsleep(sim)) {
        double mean = 0d;
        for (int a = 0; a < n; a++) {
          double v = 0d;
          for (int p = 0; p < 8; p++) v -= self.E[a * 16 + p] * (chem[DR_F[p]] / 255d);
          for (int q = 8; q < 13; q++) v += self.E[a * 16 + q] * 0.5;
          v -= self.E[a * 16 + 13] + 0.5 * self.E[a * 16 + 14];
          v /= 8d;
          if (!E.Lesioned(1048576L) && E.K > 0 && E.WsSrc[0] == C_FORECAST) v *= 1.5;
          E.Fore[a] = (float)v;
          mean += v;
        }
        mean /= n;
        // The votes are centred on the mean across actions, clamped to ±1 and scaled by
        // reliability and ForeW, so only relative differences between actions push.
        for (int a = 0; a < n; a++) {
          double s = E.Fore[a] - mean;
          s = s < -1d ? -1d : s > 1d ? 1d : s;
          E.Fore[a] = (float)(s * ForecastReliability(E, a) * P.ForeW);
          if (s > 0.05 || s < -0.05) E.Stat.ForeVotes++;
        }
      }
      int seek = rep.SlotOf(ACT_SEEK);
      // A committed seek adds SeekW * confidence to the seek action.
      if (seek >= 0 && seek < n && E.CtrlTarget >= 0) E.Fore[seek] += (float)(P.SeekW * E.CtrlConf);
      // The urge applies only when the attended object sits in a visible, uninspected slot whose
      // edible estimate is above 128. Example: OptOut 0.35 and confidence 0.21 give (0.35 -
      // 0.21)/0.35 = 0.4.
      double urge = 0d;
      if (sim.Attend != null) {
        for (int s = 0; s < 4; s++) {
          if (E.SlotIdx[s] == sim.Attend.Idx && E.SlotMiss[s] == 0 && E.Inspected[s] == 0 && E.R[s * 16] > 128f) {
            double conf = E.Lesioned(256L) ? 0.5 : E.Conf[s];
            if (conf < P.OptOut) urge = (P.OptOut - conf) / Math.Max(1e-06, P.OptOut);
          }
        }
      }
      chem[T_INSPECT] = C255(255d * urge);
      int inspect = rep.SlotOf(ACT_INSPECT);
      if (inspect >= 0 && inspect < n) E.Fore[inspect] += (float)(P.InspectW * urge);
      int slot3 = rep.SlotOf(3);
      // Action 3 loses half the inspect weight times the urge.
      if (slot3 >= 0 && slot3 < n) E.Fore[slot3] -= (float)(0.5 * P.InspectW * urge);
      int toward = rep.SlotOf(1);
      int away = rep.SlotOf(2);
      // Trust pushes action 1 up and action 2 down by HandW * Trust.
      if (toward >= 0 && toward < n) E.Fore[toward] += (float)(P.HandW * E.Trust);
      if (away >= 0 && away < n) E.Fore[away] -= (float)(P.HandW * E.Trust);
      if (away >= 0 && away < n && !E.Lesioned(65536L)) {
        double reflex = CHEM_REFLEX < chem.Length ? chem[CHEM_REFLEX] : 0f;
        // The reflex chemical drives the push when present; otherwise pain above threshold does.
        // Example: pain 200 over threshold 160 gives 40/255 ≈ 0.157, and NociReflex 1 times 10
        // adds about 1.57 to action 2.
        double push = reflex > 0d ? reflex / 255d : E.Pain > P.NociThr ? (E.Pain - P.NociThr) / 255d : 0d;
        if (push > 0d) E.Fore[away] += (float)(P.NociReflex * 10d * push);
      }
    }

    public static bool Perceived(Sim sim, int idx, out double edible, out double playable) {
      edible = 0d;
      playable = 0d;
      EyeLife E = sim != null ? sim.Eye : null;
      if (E == null || idx < 0) return false;
      for (int s = 0; s < 4; s++) {
        // Requires a visible slot tracked for more than one tick. It reports that slot's estimate
        // lanes 0 and 1.
        if (E.SlotIdx[s] == idx && E.SlotId[s] >= 0 && E.SlotMiss[s] == 0 && E.SlotAge[s] > 1) {
          edible = E.R[s * 16];
          playable = E.R[s * 16 + 1];
          return true;
        }
      }
      return false;
    }

    public static double VoteTerm(Sim sim, int a) {
      EyeLife E = sim.Eye;
      // Gives 0 when there is no state or the action is out of range.
      return E != null && E.Fore != null && a >= 0 && a < E.Fore.Length ? E.Fore[a] : 0f;
    }

    internal static void Act(Sim sim, int action, double sp) {
      EyeLife E = sim.Eye;
      World w = sim.World;
      if (E == null || w == null || w.Dim != 2) return;
      // Inspecting within 0.084 marks every slot on the attended object as inspected, which gives
      // full acuity and allows Monitor's check; the first mark is counted. Farther away, the
      // organism steers toward the object at half speed.
      if (action == ACT_INSPECT) {
        Target t = World2DStep.AttendedObject2D(sim);
        if (t == null) return;
        WorldObject o = w.Objects[t.Idx];
        if (World2DStep.BrainDist(w, o.X, o.Y) <= 0.084) {
          for (int s = 0; s < 4; s++) {
            if (E.SlotIdx[s] == t.Idx) {
              if (E.Inspected[s] == 0) E.Stat.MonInspect++;
              E.Inspected[s] = 1;
            }
          }
          return;
        }
        World2DStep.SteerToward(sim, w, o.X, o.Y, sp * 0.5);
        return;
      }
      if (action == ACT_SEEK) {
        // Seek steers to the centre of the committed cell and does nothing without a target.
        if (E.CtrlTarget < 0) return;
        E.Stat.Seeks++;
        World2DStep.SteerToward(sim, w, (E.CtrlTarget % 4 + 0.5) / 4d, (E.CtrlTarget / 4 + 0.5) / 4d, sp);
        return;
      }
      MindWays.RunRoutine(sim, action, sp);
    }

    public static void Learn(Sim sim, double verdict) {
      EyeLife E = sim.Eye;
      if (E == null) return;
      MindWays.WayLearn(sim, E, verdict);
      // Worth learning needs an attended object and a verdict beyond ±0.05, after action 1, 3, 4
      // or inspect.
      if (sim.Attend == null || !(verdict > 0.05) && !(verdict < -0.05)) return;
      int last = sim.LastAction;
      if (last != 3 && last != 4 && last != 1 && last != ACT_INSPECT) return;
      // Only the first coded slot on the attended object learns, each unit moving 5% toward the
      // verdict.
      for (int s = 0; s < 4; s++) {
        if (E.SlotIdx[s] == sim.Attend.Idx && E.CodeN[s] != 0) {
          int c0 = s * 256;
          for (int i = 0; i < E.CodeN[s]; i++) {
            int unit = E.Code[c0 + i];
            E.Worth[unit] = (float)(E.Worth[unit] + 0.05 * (verdict - E.Worth[unit]));
          }
          return;
        }
      }
    }

    public static void CountFlip(Sim sim, bool flipped) {
      EyeLife E = sim.Eye;
      if (E != null && flipped) E.Stat.ForeFlips++;
    }

    /// <summary>Move the worth of the code units a feature vector activates toward a value.</summary>
    public static void Value(Sim sim, int[] feats, double value) {
      // Rebuilds a 16-unit code directly from the given features with the same hashing as Codes.
      // Features beyond the array count as 0. Each chosen unit's worth then moves 20% toward the
      // value.
      if (sim == null || feats == null || sim.Brain == null || !On(sim.Brain)) return;
      EyeLife E = Ensure(sim);
      EyeParams P = ParamsOf(sim.Brain);
      // The salt is derived here as in Step, so it matches the code Codes would produce.
      if (P.Salt == 0) P.Salt = Mix(Rng.Fnv1a(sim.GenomeSeed ?? "") | 1u);
      float[] act = E.CodeAct;
      int[] units = E.ScratchI;
      const int width = 16;
      int n = 0;
      for (int unit = 0; unit < 512; unit++) {
        double sum = 0d;
        uint h = Mix(P.Salt ^ (uint)(unit * 668265263));
        for (int s = 0; s < 6; s++) {
          h = Mix(h + 374761393u);
          int f = (int)(h % 12u);
          sum += f < feats.Length ? feats[f] : 0;
        }
        if (n != width || sum > act[width - 1]) {
          int r = n < width ? n : width - 1;
          for (; r > 0 && act[r - 1] < sum; r--) {
            act[r] = act[r - 1];
            units[r] = units[r - 1];
          }
          act[r] = (float)sum;
          units[r] = unit;
          if (n < width) n++;
        }
      }
      for (int i = 0; i < n; i++) {
        int unit = units[i];
        E.Worth[unit] = (float)(E.Worth[unit] + 0.2 * (value - E.Worth[unit]));
      }
    }

    static int[] MadeFeatures(World w, WorldObject o) {
      // Per-object feature overrides keyed by object id. Null when the world, table or entry is
      // missing.
      ValeShared shared = w != null ? w.Shared : null;
      if (shared == null || shared.MadeFeat == null) return null;
      int[] feats;
      if (!shared.MadeFeat.TryGetValue(o.Id, out feats)) return null;
      return feats;
    }

    /// <summary>
    /// The same four chemicals as CHEM_STING to CHEM_CHILL, used when no pain sheet is available.
    /// </summary>
    public static readonly int[] NOCI_KIND_CHEM = new int[] { 256, 257, 258, 259 };
    /// <summary>
    /// Replaceable hooks. Setting NociRegion to null makes Noci take the region from the peak lane.
    /// </summary>
    public static Func<Sim, float[], bool> NociSheet = BodySheet;
    public static Func<Sim, int> NociRegion = BodyRegion;
    public static readonly string[] TRANSMITTERS = new string[] { "ignition", "confidence", "sense error", "schema error", "belief change", "control", "inspect urge", "trust", "pain held", "reality" };
    public static readonly string[] FEATURES = new string[] { "edible", "playable", "sugar", "starch", "fat", "protein", "water", "mass", "lasting", "danger", "alive", "moving", "near", "ahead", "side", "in motion" };
    /// <summary>
    /// FINE marks the lanes that distance dims in Slots and that Monitor checks.
    /// </summary>
    static readonly bool[] FINE = new bool[] { false, false, true, true, true, true, true, false, true, true, false, false, false, false, false, false };
    /// <summary>
    /// REL1 and REL2 give, for each lane, the two other lanes its prediction reads.
    /// </summary>
    static readonly int[] REL1 = new int[] { 2, 7, 0, 0, 5, 4, 0, 8, 7, 10, 11, 10, 15, 14, 13, 11 };
    static readonly int[] REL2 = new int[] { 3, 11, 6, 4, 3, 10, 2, 1, 9, 8, 9, 1, 13, 12, 12, 10 };
    public static readonly string[] CLASSES = new string[] { "food", "thing", "hurt", "buddy", "memory", "plan", "word", "hand" };
    /// <summary>
    /// The six orders of queries 1 (memory), 2 (belief) and 3 (forecast) that ParamsOf's Order
    /// selects.
    /// </summary>
    static readonly int[][] ORDERS = new int[][] { new int[] { 1, 2, 3 }, new int[] { 1, 3, 2 }, new int[] { 2, 1, 3 }, new int[] { 2, 3, 1 }, new int[] { 3, 1, 2 }, new int[] { 3, 2, 1 } };
    /// <summary>
    /// The drive chemicals that weight the first eight forecast terms in Votes.
    /// </summary>
    static readonly int[] DR_F = new int[] { 16, 32, 17, 18, 19, 20, 21, 51 };
  }
}

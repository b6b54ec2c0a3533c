/*
 * Runs one brain tick for a simulated creature and then learns from it. Input lobes are written
 * from drive and stimulus chem slots, novelty, self, social and episodic state, heard words,
 * attention salience and drive relief. Non-input neurons are then recomputed from a snapshot of
 * the previous activations, and the decision lobe, reflex bias, habit, recall and plan terms pick
 * an action. After the action is applied, the tick updates eligibility traces and weights, gives
 * the winning decision neuron a reward update, and runs pruning, homeostasis, synapse recycling
 * and neurogenesis on their own schedules. Per-dendrite arrays on the sim (weights, traces, slow
 * weights, meta, pruned and loose flags) must stay the same length as the brain's dendrite tables,
 * so growth goes through AddDendrite and the batch calls. When brain.Mind is set, several steps
 * hand off to the Mind* classes.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    public static class BrainStep
    {
    /// <summary>
    /// Ceiling for every activation and chem value; dividing by it maps a 0..255 reading to 0..1.
    /// </summary>
    public const int NEURON_MAX = 255;
public const int MAX_NEURONS = 4096;
public const int MAX_DENDRITES = 32768;

/// <summary>
/// Base rate of the reward update on dendrites into the winning decision neuron, used when
/// brain.Mind is off.
/// </summary>
public const double LEARN_RATE = 0.06;

/// <summary>
/// Multiplied by Confidence to give the weight of a decision neuron's activation in an action's
/// utility.
/// </summary>
public const double NEURAL_W = 0.35;

/// <summary>
/// Scale of the reflex terms in ActionBiasTable; a drive at full strength adds 100 to its action.
/// </summary>
public const double REFLEX = 100;
public const double CONSUM = 1.15;

/// <summary>
/// Habit gain: HAB_GAIN times Restless is added to the chosen action each tick, every habit decays
/// by 0.5% a tick, habits are subtracted from utility at HAB_SCALE times their value, and a
/// rewarded action's habit is multiplied by HAB_SHED.
/// </summary>
public const double HAB_GAIN = 0.3;
public const double HAB_DECAY = 1.0 - 0.005;
public const double HAB_SCALE = 1.6;
public const double HAB_SHED = 0.35;

/// <summary>
/// A recalled episode adds Val * Strength * 55 to the utility of the action it stored, so a strong,
/// fully matched good memory adds up to 55.
/// </summary>
public const double RECALL_W = 55;

/// <summary>
/// Turns a small gate deviation into a verdict, TD input or episode value before the ±1 clamp; a
/// deviation of 0.05 becomes 0.4.
/// </summary>
public const double VAL_SCALE = 8;

/// <summary>
/// Verdicts and TD inputs with magnitude at or below 0.05 change no weights.
/// </summary>
public const double LEARN_DEADZONE = 0.05;

/// <summary>
/// Rate of GateAvg's moving average, a time constant of about 1000 ticks; RPE_BASE_RATE is 200
/// times faster at 0.2.
/// </summary>
public const double GATE_AVG_RATE = 0.001;
/// <summary>
/// Minimum attention pull, scaled by closeness, that every present kind gets.
/// </summary>
public const double ATT_FLOOR = 0.15;
public const double ATT_CURIO = 0.85;
public const double WPROX = 0.15;

/// <summary>
/// LP_NORM divides the drop in prediction error to give learning progress and also scales each unit
/// of situation-signature distance. The other LP constants set how Lp is smoothed, how much of it
/// above the floor feeds the verdict, and how much it raises plasticity.
/// </summary>
public const double ERRBASE_RATE = 0.02;
public const double LP_NORM = 24;
public const double LP_SMOOTH = 0.9;
public const double LP_VERDICT = 4;
public const double LP_FLOOR = 0.02;
public const double LP_PLASTIC = 0.8;
public const double EXPLORE_W = 0.5;
/// <summary>
/// Extra salience for the goal kind, scaled by the NeedGoal chem.
/// </summary>
public const double GOAL_ATT = 0.6;
/// <summary>
/// Per-tick decay of each kind's familiarity, which lets a long-ignored kind become interesting
/// again.
/// </summary>
public const double KFAM_DECAY = 1 - 0.0001;
/// <summary>
/// Word-to-kind association: the hot entry moves 25% of the way toward 1 at full recency, and the
/// same token's other kinds shrink by 1.5%.
/// </summary>
public const double ASSOC_LR = 0.25;
public const double ASSOC_DECAY = 1 - 0.015;
/// <summary>
/// A token must beat this association strength to be spoken for a kind.
/// </summary>
public const double SPEAK_MIN = 0.15;
/// <summary>
/// Critical window: the window is fully open at 0.5 cortical chem; below that it falls toward a
/// seed-jittered floor and is then clamped to [CW_MIN, CW_MAX].
/// </summary>
public const double CW_FLOOR = 0.5;
public const double DEV_HOLD = 0.5;
public const double CW_MIN = 0.4;
public const double CW_MAX = 1.0;
public const double CRIT_JITTER = 0.15;
/// <summary>
/// Pruning starts at 30% of life. The threshold starts at 0.05 and rises by 0.1 per unit of life
/// after that, reaching 0.12 at the end of life.
/// </summary>
public const double PRUNE_OPEN = 0.3;
public const double PRUNE_BASE = 0.05;
public const double PRUNE_AGE = 0.1;

/// <summary>
/// Hearing reaches the verb lobe through a smoothstep from 0 at birth to full at 6% of life.
/// </summary>
public const double MAT_VERB_OPEN = 0.0;
public const double MAT_VERB_PEAK = 0.06;

/// <summary>
/// Base rate of whole-brain three-factor learning when brain.Mind is off.
/// </summary>
public const double M19_LR = 0.11;
/// <summary>
/// Base decay of eligibility traces; the Structure chem raises it by up to 0.0216, and it is capped
/// at 0.98.
/// </summary>
public const double ELIG_DECAY = 0.82;
public const double ELIG_DEADZONE = 0.05;
/// <summary>
/// Rate of the faster reward baseline used for the TD input.
/// </summary>
public const double RPE_BASE_RATE = GATE_AVG_RATE * 200;
public const double PERT_BASE = 0.01;
public const double PERT_NE = 0.06;
/// <summary>
/// Cap on the per-tick noise fraction; activation noise never exceeds 0.11 * 255.
/// </summary>
public const double PERT_MAX = 0.11;
public const double ACH_W = 0.6;
public const double SERO_TAU = 0.12;
/// <summary>
/// STW_STR pulls each fast weight toward its slow copy every step, and LTW_RATE makes the slow copy
/// follow the fast weight.
/// </summary>
public const double STW_STR = 0.0015;
public const double LTW_RATE = 0.004;
/// <summary>
/// Rate of the running average of each neuron's activation, used for homeostasis and apoptosis.
/// </summary>
public const double ACT_RATE = 0.05;
/// <summary>
/// Target average activation; neurons averaging above it have their incoming weights scaled down.
/// </summary>
public const double HOMEO_TARGET = 45;
/// <summary>
/// Step size of synaptic scaling; the scale factor is floored at SCALE_LO.
/// </summary>
public const double SCALE_RATE = 0.03;
public const double SCALE_LO = 0.96;
public const double SCALE_HI = 1.04;
/// <summary>
/// Intrinsic gain drifts toward the activity target at this rate and is clamped to [IP_MIN,
/// IP_MAX].
/// </summary>
public const double IP_RATE = 0.0006;
public const double IP_MIN = 0.85;
public const double IP_MAX = 1.2;
/// <summary>
/// Metaplasticity: each weight change adds to a per-synapse meta value that damps later changes,
/// and meta slowly decays.
/// </summary>
public const double META_GAIN = 0.6;
public const double META_DECAY = 0.99985;
/// <summary>
/// AfterDrive tracks each drive at 3% a tick. CHANGE_IN scales a drive's drop into a neuron value,
/// and CHANGE_W scales the summed drop into the TD input.
/// </summary>
public const double AFTER_RATE = 0.03;
public const double CHANGE_IN = 0.15;
public const double CHANGE_W = 0.10;
public const int N_DRIVES_M19 = 8;
/// <summary>
/// Synapse recycling and neurogenesis stay closed before 30% of life.
/// </summary>
public const double STRUCT_OPEN = 0.3;
/// <summary>
/// Synapse recycling runs every 256 brain ticks.
/// </summary>
public const int RECYCLE_TICKS = 256;
/// <summary>
/// Recycling: quiet, unconsolidated dendrites fade, and at most FALL_PER_CALL per lobe become loose
/// per call. Up to MAX_REGROW loose ones are rewired to active sources above REGROW_ACT_MIN at
/// weight REGROW_INIT.
/// </summary>
public const double FADE_STEP = 0.006;
public const double ELIG_QUIET = 0.01;
public const double LOOSE_THRESH = 0.03;
public const double CONSOLID = 0.25;
public const double LOOSE_SET = 0.06;
public const int FALL_PER_CALL = 4;
public const int MAX_REGROW = 4;
public const double REGROW_INIT = 0.06;
public const double REGROW_ACT_MIN = 12;

/// <summary>
/// Neurogenesis: checked every 512 ticks, a concept neuron is grown when smoothed novelty stress
/// passes 0.22, and the stress is then halved. The new neuron is wired to 3 afferents and 2
/// efferents.
/// </summary>
public const int GROW_NEURON_MAX = 96;
public const int NEURO_EVERY = 512;
public const double NEURO_STRESS = 0.22;
public const double NEURO_RELIEF = 0.5;
public const double NEURO_DECAY = 1 - 0.001;
public const int NEURO_AFFERENT = 3;
public const int NEURO_EFFERENT = 2;
public const double NEURO_INIT = 0.06;
/// <summary>
/// A grown neuron matures over 8000 calls and learns up to 2.5 times faster while immature. Once
/// mature, it dies if its average activity is below APOP_ACT.
/// </summary>
public const double MATURE_TICKS = 8000;
public const double IMMATURE_BOOST = 1.5;
public const double APOP_ACT = 3;
/// <summary>
/// Episodes: at most 32 are kept. A new one needs importance above the arousal gate and 40 brain
/// ticks since the last. RECALL_TOL is the largest signature distance still recalled and also the
/// TTL at which a heard word counts as fully recent.
/// </summary>
public const int MAX_EPISODES = 32;
public const double EPISODE_AROUSAL = 12;
public const int EPISODE_GAP = 40;
public const double RECALL_TOL = 96;
/// <summary>
/// Rate at which the perception prediction follows actual perception.
/// </summary>
public const double PRED_RATE = 0.16;

public const double NOUN_ATT = 0.5;

/// <summary>
/// Each thread keeps its own pending growth batch, so growth on one thread never mixes dendrites
/// into another thread's batch.
/// </summary>
[ThreadStatic] private static GrowBatch? _grow;
public static readonly string[] ACTIONS = Norvanor.ACTIONS;

public static double ClampAct(double v)
{
  // NaN and infinities become 0; everything else is clamped to 0..255, so -3 gives 0 and 300 gives
  // 255.
  return double.IsNaN(v) || double.IsInfinity(v) ? 0 : (v < 0 ? 0 : (v > NEURON_MAX ? NEURON_MAX : v));
}

public static double LifeFrac(Sim sim)
{
  // A zero lifespan is treated as 1 and a negative one divides by 1; the age fraction is clamped
  // to [0,1].
  double ls = sim.Lifespan == 0 ? 1 : sim.Lifespan;
  double f = Body.Age(sim) / (ls > 0 ? ls : 1);
  return f < 0 ? 0 : (f > 1 ? 1 : f);
}

public static double MatGate(double f, double open, double peak)
{
  // Smoothstep between open and peak. For open 0 and peak 0.06, f 0.03 gives t 0.5 and a result of
  // 0.5*0.5*(3-1) = 0.5.
  if (f <= open)
  {
    return 0;
  }
  if (f >= peak)
  {
    return 1;
  }
  double t = (f - open) / (peak - open);
  return t * t * (3 - 2 * t);
}

public static double CritWindow(Sim sim)
{
  // A Mind brain uses its own critical window.
  if (sim.Brain != null && sim.Brain.Mind)
  {
    return MindLearn.CritWindow(sim, sim.Brain);
  }
  // The jitter is derived once from the genome seed and cached on the sim.
  if (sim.CritJitter == null)
  {
    sim.CritJitter = Norvanor.CritJitterFromSeed(sim.GenomeSeed);
  }
  double cf = (double)sim.Chem[(int)NC.CortF] / NEURON_MAX;
  if (cf >= CW_FLOOR)
  {
    return 1;
  }
  // The floor is CW_FLOOR times the jitter. Worked example: jitter 0.8 gives baseW 0.4, and cf
  // 0.25 gives 0.4 + 0.6 * 0.5 = 0.7, which lies inside [0.4, 1].
  double baseW = CW_FLOOR * sim.CritJitter.Value;
  double w = baseW + (1 - baseW) * (cf / CW_FLOOR);
  return w < CW_MIN ? CW_MIN : (w > CW_MAX ? CW_MAX : w);
}

public static double NodeNoise(Sim sim, int idx)
{
  // The noise is fixed by brain tick, sim salt and neuron index, so it repeats exactly for the
  // same inputs.
  double t = Rng.ToUint32(sim.Clocks.Brain);
  return NodeNoiseAt(t, sim.NoiseSalt, idx);
}

public static double NodeNoiseAt(double t, double salt, int idx)
{
  // Integer hash over tick, index and salt with xor-shift mixing. The final division by 2^32 maps
  // to [0,1), and *2-1 maps that to [-1,1).
  uint h = Rng.ToUint32(t * 2654435761 + idx * 40503.0 + salt);
  h = Rng.ToUint32((int)(h ^ (h >> 15)) * 2246822519.0);
  h = Rng.ToUint32((int)(h ^ (h >> 13)) * 3266489917.0);
  return (uint)(h ^ (h >> 16)) / 4294967296.0 * 2 - 1;
}

static void InjectInputs(Sim sim, Brain brain)
{
  float[] chem = sim.Chem;
  float[] n = sim.Neurons;
  Repertoire rep = sim.Rep;
  for (int j = 0; j < brain.Lobes.Count; j++)
  {
    Lobe lb = brain.Lobes[j];
    // Only the drive and stimulus lobes are fed here; src lists the chem slot or signal code for
    // each neuron.
    int[]? src = lb.Id == "drive" ? rep.Drives : lb.Id == "stimulus" ? rep.StimMap : null;
    if (src == null)
    {
      continue;
    }
    for (int k = 0; k < lb.Size; k++)
    {
      // Neurons past the end of src are zeroed, so a lobe larger than its map reads 0 there until
      // something else writes it.
      n[lb.Offset + k] = (float)(k < src.Length ? ClampAct(InputOf(sim, chem, src[k])) : 0);
    }
  }
}

// A lobe reads a chem slot, or one of a few neural signals that live
// outside `chem`.
static double InputOf(Sim sim, float[] c, int src)
{
  // Non-negative codes index the chem array; negative codes select a signal held outside it, and
  // an unknown negative code gives 0.
  if (src >= 0) return c[src];
  switch (src)
  {
    case Norvanor.INPUT_PARTNER:
      return sim.PartnerSig;
    case Norvanor.INPUT_BABY:
      return sim.YoungSig;
    case Norvanor.INPUT_WATER:
      return sim.WaterSig;
    case Norvanor.INPUT_GUT:
      return Body.GutSig(sim);
    case Norvanor.INPUT_RIVAL:
      return Contest.RivalSig(sim);
    default:
      return 0;
  }
}

static double[] ActionBias(Sim sim)
{
  // A Mind brain takes its reflex bias from MindBehave instead of the table.
  if (sim.Brain != null && sim.Brain.Mind)
  {
    return MindBehave.Bias(sim);
  }
  return ActionBiasTable(sim);
}

public static double[] ActionBiasTable(Sim sim)
{
  Repertoire rep = sim.Rep;
  int A = rep.A;
  double[]? existing = sim.BiasBuf;
  // BiasBuf is reused when its length matches the action count. A reused buffer is cleared, and a
  // fresh array already starts at zero.
  double[] bias = existing != null && existing.Length == A ? existing : (sim.BiasBuf = new double[A]);
  if (existing != null && existing.Length == A)
  {
    Array.Clear(bias, 0, A);
  }
  // With no world, every action's bias is 0.
  if (sim.World == null)
  {
    return bias;
  }
  float[] c = sim.Chem;
  Target? a = WorldStep.AttendedObject(sim);
  double hun = (double)c[(int)NC.Hunger] / NEURON_MAX;
  double tgt = (double)c[(int)NC.Target] / NEURON_MAX;
  double plyF = (double)c[(int)NC.NeedPlay] / NEURON_MAX;
  double socF = (double)c[(int)NC.BuddyAffect] / NEURON_MAX;
  double borF = (double)c[(int)NC.Boredom] / NEURON_MAX;
  double venF = (double)c[(int)NC.NeedVenture] / NEURON_MAX;
  if (a != null)
  {
    // A kind outside the info table gives no ingest or play terms.
    Norvanor.KindInfo? info = (a.Kind >= 0 && a.Kind < Norvanor.KIND_INFO.Length) ? Norvanor.KIND_INFO[a.Kind] : null;
    if (info != null && info.Ingestible)
    {
      // Objects closer than 0.07 count as in reach, so the reflex acts on them; farther ones add
      // to approaching them instead.
      if (a.Dist < 0.07)
      {
        if (sim.Body != null)
        {
          // A fuller gut lowers the urge to eat. With hunger 255 and an empty gut, EAT gets 100 *
          // 1.15 * 1 * 1 = 115.
          double batFull = 1 - Body.GutSig(sim) / NEURON_MAX;
          bias[WorldStep.ACT_EAT] += REFLEX * 1.15 * hun * batFull;
        }
        else
        {
          bias[WorldStep.ACT_EAT] += REFLEX * 1.15 * hun;
        }
      }
      else
      {
        bias[WorldStep.ACT_MOVE_TO] += REFLEX * hun;
      }
    }
    if (info != null && info.Playable)
    {
      if (a.Dist < 0.07)
      {
        bias[WorldStep.ACT_PLAY] += REFLEX * 1.15 * plyF;
      }
      else
      {
        bias[WorldStep.ACT_MOVE_TO] += REFLEX * plyF * 0.85;
      }
    }
  }
  // These drive terms apply whether or not anything is attended.
  bias[WorldStep.ACT_MOVE_AWAY] += REFLEX * tgt;
  bias[WorldStep.ACT_SPEAK] += REFLEX * socF;
  bias[WorldStep.ACT_WANDER] += REFLEX * borF;
  bias[WorldStep.ACT_MOVE_TO] += REFLEX * venF * 0.55;
  bias[WorldStep.ACT_WANDER] += REFLEX * venF * 0.3;

  // In non-legacy repertoires an ActGain of 128 is neutral: 64 halves an action's bias and 255
  // nearly doubles it. The scaling applies to everything added so far.
  if (!rep.IsLegacy)
  {
    for (int i = 0; i < A; i++)
    {
      if (rep.ActGain[i] != 128)
      {
        bias[i] *= rep.ActGain[i] / 128.0;
      }
    }
    int courtSlot = rep.SlotCourt;
    if (courtSlot >= 0)
    {
      // Courting needs both the mate need and a partner signal; the term is zero if either is
      // zero.
      bias[courtSlot] += REFLEX * ((double)c[(int)NC.NeedMate] / NEURON_MAX) * (sim.PartnerSig / NEURON_MAX)
        * (rep.ActGain[courtSlot] / 128.0);
    }
    int tendSlot = rep.SlotTend;
    if (tendSlot >= 0)
    {
      bias[tendSlot] += REFLEX * ((double)c[(int)NC.NeedNurture] / NEURON_MAX) * (sim.YoungSig / NEURON_MAX)
        * (rep.ActGain[tendSlot] / 128.0);
    }
    int drinkSlot = rep.SlotDrink;
    if (drinkSlot >= 0)
    {
      bias[drinkSlot] += REFLEX * ((double)c[(int)NC.NeedThirst] / NEURON_MAX) * (sim.WaterSig / NEURON_MAX) * (rep.ActGain[drinkSlot] / 128.0);
    }
    if (sim.Body != null)
    {
      // Urgency terms stay at zero until the chem reaches 180 and reach 1 at 255. Thirst 217.5
      // gives wV 0.5, which adds 100 times the gain to drinking when water is sensed.
      double wV = Math.Max(0, ((double)c[(int)NC.NeedThirst] - 180) / 75);
      double fV = Math.Max(0, ((double)c[(int)NC.Hunger] - 180) / 75);
      if (drinkSlot >= 0 && sim.WaterSig > 0)
      {
        bias[drinkSlot] += 200 * wV * (rep.ActGain[drinkSlot] / 128.0);
      }
      if (a != null && fV > 0)
      {
        Norvanor.KindInfo? info = (a.Kind >= 0 && a.Kind < Norvanor.KIND_INFO.Length) ? Norvanor.KIND_INFO[a.Kind] : null;
        if (info != null && info.Ingestible)
        {
          if (a.Dist < 0.07)
          {
            bias[WorldStep.ACT_EAT] += 200 * fV * (1 - Body.GutSig(sim) / NEURON_MAX)
              * (rep.ActGain[WorldStep.ACT_EAT] / 128.0);
          }
          else
          {
            // This approach term is not multiplied by ActGain, unlike the eat term above.
            bias[WorldStep.ACT_MOVE_TO] += 200 * fV;
          }
        }
      }
    }
  }
  return bias;
}

// A compact "where am I?" signature: bucketed body drives plus the
// distance to the nearest food and to the nearest playmate — enough to
// tell "starving on food" from "hungry but only play left", coarse
// enough that similar states recur and the lookup can generalise.
public static double[] SituationSig(Sim sim) => SituationSigInto(sim, new double[6]);

/// <summary>
/// Fills the caller's buffer in place. Chem slots are bucketed by 32 into 0..8 (200 becomes
/// round(6.25) = 6), distances are multiplied by 8 and rounded, and a kind with no target reads 9.
/// </summary>
static double[] SituationSigInto(Sim sim, double[] o)
{
  float[] c = sim.Chem;
  World? w = sim.World;
  Target? nFood = w != null ? WorldStep.Nearest(w, 0) : null;
  Target? nPlay = w != null ? WorldStep.Nearest(w, 1) : null;
  o[0] = JsNum.MathRound(c[(int)NC.Hunger] / 32.0);
  o[1] = JsNum.MathRound(c[(int)NC.Target] / 32.0);
  o[2] = JsNum.MathRound(c[(int)NC.NeedPlay] / 32.0);
  o[3] = JsNum.MathRound(c[(int)NC.Fatigue] / 32.0);
  o[4] = nFood != null ? JsNum.MathRound(nFood.Dist * 8) : 9;
  o[5] = nPlay != null ? JsNum.MathRound(nPlay.Dist * 8) : 9;
  return o;
}

static double SigDistance(double[] a, double[] b)
{
  double d = 0;
  for (int i = 0; i < a.Length; i++)
  {
    // L1 distance with every bucket step worth LP_NORM (24), so RECALL_TOL 96 allows a total of
    // four bucket steps. b must be at least as long as a.
    double diff = (a[i] - b[i]) * LP_NORM;
    d += diff < 0 ? -diff : diff;
  }
  return d;
}

// Returns the closest episode whose situation is close enough, else
// null. Linear scan over a capped list — episodes are rare events.
static Episode? RecallEpisode(Sim sim, out double strength)
{
  // Strength falls linearly from 1 on an exact match to 0 at RECALL_TOL; a distance of 24 gives
  // 0.75. Because the comparison is strict, ties keep the earliest episode.
  strength = 0;
  List<Episode> eps = sim.Episodes;
  if (eps == null || eps.Count == 0)
  {
    return null;
  }
  // SigBuf is reused each call, so recall allocates nothing after the first tick.
  double[] s = SituationSigInto(sim, sim.SigBuf ?? (sim.SigBuf = new double[6]));
  Episode? best = null;
  double bestD = 1e9;
  for (int i = 0; i < eps.Count; i++)
  {
    Episode e = eps[i];
    double d = SigDistance(s, e.Sig);
    if (d < bestD)
    {
      bestD = d;
      best = e;
    }
  }
  if (best == null || bestD > RECALL_TOL)
  {
    return null;
  }
  strength = 1 - bestD / RECALL_TOL;
  return best;
}

static double UpdateNovelty(Sim sim, Brain brain)
{
  float[] n = sim.Neurons;
  if (!brain.ById.TryGetValue("perception", out Lobe? perc))
  {
    return 0;
  }
  brain.ById.TryGetValue("novelty", out Lobe? novl);
  // The first call, and any call after the perception lobe changes size, seeds the prediction from
  // current perception, so that tick's error is 0.
  if (sim.Pred == null || sim.Pred.Length != perc.Size)
  {
    sim.Pred = new float[perc.Size];
    for (int i = 0; i < perc.Size; i++)
    {
      sim.Pred[i] = n[perc.Offset + i];
    }
  }
  double err = 0;
  for (int i = 0; i < perc.Size; i++)
  {
    double act = n[perc.Offset + i];
    double p = sim.Pred[i];
    double d = act - p;
    err += d < 0 ? -d : d;
    // The prediction follows actual perception by 16% of the gap each tick.
    sim.Pred[i] = (float)(p + d * PRED_RATE);
  }
  err /= perc.Size;
  // A zero or NaN baseline takes the current error, so learning progress starts at 0.
  if (!(sim.ErrBaseline > 0))
  {
    sim.ErrBaseline = err;
  }
  // Learning progress is how far error sits below its baseline, divided by 24. With baseline 30,
  // error 6 gives 1.0 and error 18 gives 0.5; rising error gives 0.
  double lp = (sim.ErrBaseline - err) / LP_NORM;
  if (lp < 0)
  {
    lp = 0;
  }
  if (lp > 1)
  {
    lp = 1;
  }
  sim.Lp = sim.Lp * LP_SMOOTH + lp * (1 - LP_SMOOTH);
  // The baseline moves only after lp is computed, so this tick's drop is measured against the
  // older baseline.
  sim.ErrBaseline = sim.ErrBaseline + (err - sim.ErrBaseline) * ERRBASE_RATE;
  if (brain.Mind)
  {
    // With the eye on, mismatch comes from the EyePred chem divided by 4 instead of perception
    // error, and a SelfGoal term is added.
    double mis = MindEye.On(brain) ? sim.Chem[(int)NC.EyePred] / 4.0 : err;
    sim.Chem[(int)NC.NovelAct] = (float)ClampAct(Math.Min(NEURON_MAX, sim.Chem[(int)NC.NovelAct] + (mis * 0.55) + (double)sim.Chem[(int)NC.SelfGoal] / NEURON_MAX));
  }
  else
  {
    // NovelAct is only increased and capped here; perception error of 10 adds 5.5.
    sim.Chem[(int)NC.NovelAct] = (float)ClampAct(Math.Min(NEURON_MAX, sim.Chem[(int)NC.NovelAct] + (err * 0.55)));
  }
  if (novl != null)
  {
    // Every novelty neuron carries the same NovelAct value.
    for (int i = 0; i < novl.Size; i++)
    {
      n[novl.Offset + i] = (float)ClampAct(sim.Chem[(int)NC.NovelAct]);
    }
  }
  return err;
}

public static List<RingEntry>? HeardRing(Sim sim)
{
  // The ring takes priority. A lone Heard word is wrapped in a fresh one-entry list with TTL 96,
  // which counts as full recency.
  if (sim.Ring != null && sim.Ring.Count > 0)
  {
    return sim.Ring;
  }
  if (sim.Heard != null && sim.Heard.Ttl > 0)
  {
    return new List<RingEntry> { new RingEntry { Tok = sim.Heard.Tok, Ttl = 96 } };
  }
  return null;
}

static void InjectHeard(Sim sim, Brain brain)
{
  if (!brain.ById.TryGetValue("verb", out Lobe? vb))
  {
    return;
  }
  float[] n = sim.Neurons;
  for (int j = 0; j < vb.Size; j++)
  {
    // The verb lobe is cleared every tick, so words leave no trace there once their TTL runs out.
    n[vb.Offset + j] = 0;
  }
  List<RingEntry>? ring = HeardRing(sim);
  WordSlot[] words = sim.WordsLedger;
  if (ring == null || ring.Count == 0)
  {
    return;
  }
  // Hearing is off at birth and fades in until 6% of life.
  double mat = MatGate(LifeFrac(sim), MAT_VERB_OPEN, MAT_VERB_PEAK);
  if (mat <= 0)
  {
    return;
  }
  const int POOL = 3;
  for (int i = 0; i < ring.Count; i++)
  {
    RingEntry e = ring[i];
    if (e == null || e.Ttl <= 0)
    {
      continue;
    }
    WordSlot? ws = (words != null && e.Tok >= 0 && e.Tok < words.Length) ? words[e.Tok] : null;
    int[]? feat = ws != null ? ws.C : null;
    if (feat == null || feat.Length == 0)
    {
      continue;
    }
    // With TTL 96 and full maturity each feature neuron gets 255/3 = 85, so three overlapping hot
    // words saturate a neuron. A TTL above 96 gives more than 85 before the clamp.
    double amp = NEURON_MAX * (e.Ttl / RECALL_TOL) * mat / POOL;
    for (int k = 0; k < feat.Length; k++)
    {
      // The word slot's C entries are treated as indices into the verb lobe; out-of-range ones are
      // skipped.
      int j = feat[k];
      if (j >= 0 && j < vb.Size)
      {
        n[vb.Offset + j] = (float)ClampAct(n[vb.Offset + j] + amp);
      }
    }
  }
}

static void InjectAfterdrive(Sim sim, Brain brain)
{
  float[] chem = sim.Chem;
  float[] n = sim.Neurons;
  Repertoire rep = sim.Rep;
  int d = rep.D;
  int[] dr = rep.Drives;
  // The first call, or a repertoire drive-count change, seeds AfterDrive from current drives so no
  // relief shows up.
  if (sim.AfterDrive == null || sim.AfterDrive.Length != d)
  {
    sim.AfterDrive = new float[d];
    for (int i = 0; i < d; i++)
    {
      sim.AfterDrive[i] = chem[dr[i]];
    }
  }
  double totalChange = 0;
  brain.ById.TryGetValue("drive", out Lobe? drv);
  for (int i = 0; i < d; i++)
  {
    double v = chem[dr[i]];
    // chg is positive when a drive has fallen below its slow trace, meaning relief. Hunger traced
    // at 200 and now 150 gives chg 50.
    double chg = sim.AfterDrive[i] - v;
    sim.AfterDrive[i] = (float)(sim.AfterDrive[i] + ((v - sim.AfterDrive[i]) * AFTER_RATE));
    if (chg > 0)
    {
      totalChange += chg;
    }
    if (drv != null)
    {
      int k = d + i;
      if (k < drv.Size)
      {
        // Relief goes to drive-lobe neurons d..2d-1. InjectInputs writes the first d and zeroes
        // the rest earlier in the tick, so these values stand.
        n[drv.Offset + k] = (float)ClampAct(chg > 0 ? chg * CHANGE_IN : 0);
      }
    }
  }
  // Summed relief over 255: the drop of 50 above gives 0.196, which CHANGE_W adds to the TD input.
  sim.ChangePos = totalChange / NEURON_MAX;
}

static void InjectSelfSocial(Sim sim, Brain brain)
{
  float[] n = sim.Neurons;
  float[] chem = sim.Chem;
  brain.ById.TryGetValue("self", out Lobe? selfL);
  brain.ById.TryGetValue("social", out Lobe? social);
  brain.ById.TryGetValue("episodic", out Lobe? episodic);
  if (selfL != null)
  {
    double[]? tmp = sim.SelfBuf;
    double[] vals = tmp != null ? tmp : (sim.SelfBuf = new double[8]);
    // The action index times 42 puts indices 0..6 within 0..252; higher indices saturate at 255.
    vals[0] = sim.LastAction * 42;
    vals[1] = ClampAct(sim.Plasticity * RECALL_TOL);
    vals[2] = ClampAct(chem[(int)NC.Mood]);
    vals[3] = ClampAct(chem[(int)NC.Structure]);
    vals[4] = ClampAct(chem[(int)NC.CortF]);
    vals[5] = ClampAct(chem[(int)NC.Vigor]);
    // Life stage is scaled over the stage count minus two and clamped, so the last stages read
    // 255.
    vals[6] = ClampAct(((double)sim.LifeStageIdx / Math.Max(1, Norvanor.LIFE_STAGES.Length - 2)) * NEURON_MAX);
    vals[7] = ClampAct(chem[(int)NC.Arousal]);
    for (int i = 0; i < selfL.Size; i++)
    {
      // Self neurons past the eighth are zeroed.
      n[selfL.Offset + i] = (float)(i < 8 ? ClampAct(vals[i]) : 0);
    }
  }
  if (social != null)
  {
    double[]? tmp = sim.SocBuf;
    double[] vals = tmp != null ? tmp : (sim.SocBuf = new double[6]);
    vals[0] = ClampAct(chem[(int)NC.SelfLove]);
    vals[1] = ClampAct(chem[(int)NC.BuddyAffect]);
    vals[2] = ClampAct(sim.SocialContact);
    vals[3] = ClampAct(chem[(int)NC.NovelAct]);
    vals[4] = ClampAct(sim.HeardRecency);
    // Neuron 5 is a flag: 255 while a single heard word is live, else 0.
    vals[5] = sim.Heard != null && sim.Heard.Ttl > 0 ? NEURON_MAX : 0;
    for (int i = 0; i < social.Size; i++)
    {
      n[social.Offset + i] = (float)(i < 6 ? ClampAct(vals[i]) : 0);
    }
  }
  if (episodic != null)
  {
    Episode? ep = RecallEpisode(sim, out double strength);
    double val = ep != null ? ep.Val : 0;
    for (int i = 0; i < episodic.Size; i++)
    {
      // Neuron 0 maps valence -1..1 to 1..255 with 128 neutral, neuron 1 is match strength, neuron
      // 2 is the remembered action scaled like the self lobe, and the rest are 0.
      n[episodic.Offset + i] = (float)(i switch
      {
        0 => ClampAct(128 + (val * 127)),
        1 => ClampAct(strength * NEURON_MAX),
        2 => ClampAct(ep != null ? ep.Act * 42 : 0),
        _ => 0
      });
    }
    if (ep != null)
    {
      // RecallBuf is reused, so sim.Recall is the same object tick to tick with refreshed fields,
      // and it is null when nothing matched.
      Recall r = sim.RecallBuf ?? (sim.RecallBuf = new Recall());
      r.Val = ep.Val;
      r.Act = ep.Act;
      r.Strength = strength;
      sim.Recall = r;
    }
    else
    {
      sim.Recall = null;
    }
  }
}

// The word-meaning hook: while a heard word is hot, tie it weakly to
// whatever category is currently referred to. Bounded per-token-per-kind
// weights — a neural association matrix, not a symbol table.
static void BindLanguage(Sim sim)
{
  // err holds the current referent; without one nothing binds.
  Attend? err = MindEye.Referent(sim, 131072L);
  if (err == null)
  {
    return;
  }
  if (sim.Eye != null)
  {
    MindMeaning.Bind(sim);
  }
  List<RingEntry>? ring = HeardRing(sim);
  if (ring == null || ring.Count == 0)
  {
    return;
  }
  const int kinds = 20;
  int slots = Words.SlotsOf(sim);
  int kindNow = err.Kind;
  if (kindNow < 0 || kindNow >= kinds)
  {
    return;
  }
  // Assoc is not allocated here; binding is skipped unless it already has slots times 20 entries.
  if (sim.Assoc == null || sim.Assoc.Length != slots * kinds)
  {
    return;
  }
  for (int i = 0; i < ring.Count; i++)
  {
    RingEntry e = ring[i];
    if (e == null || e.Ttl <= 0)
    {
      continue;
    }
    int tok = e.Tok;
    if (tok < 0 || tok >= slots)
    {
      continue;
    }
    double recency = e.Ttl / RECALL_TOL;
    if (recency > 1)
    {
      recency = 1;
    }
    int idx = (tok * kinds) + kindNow;
    double put = ASSOC_LR * recency;
    if (e.Kin != 0)
    {
      put *= 2;
    }
    // The entry moves toward 1 by put of the remaining gap. With recency 1, put 0.25 and value
    // 0.2, it becomes 0.2 + 0.25 * 0.8 = 0.4; a nonzero Kin doubles put to 0.5.
    sim.Assoc[idx] = (float)(sim.Assoc[idx] + (put * (1 - sim.Assoc[idx])));
    int baseIdx = tok * kinds;
    for (int k = 0; k < kinds; k++)
    {
      if (k != kindNow)
      {
        // The same token's other kinds shrink by 1.5% times recency, so a word drifts toward the
        // kind it keeps co-occurring with.
        sim.Assoc[baseIdx + k] = (float)(sim.Assoc[baseIdx + k] * (1 - ((1 - ASSOC_DECAY) * recency)));
      }
    }
    int p = sim.Proto;
    // Co-occurrence counts per prototype and token saturate at 65535 rather than wrapping.
    if (p >= 0 && sim.Pword != null && p < Mind.VsaP(sim))
    {
      int pi = (p * slots) + tok;
      if (sim.Pword[pi] < 65535)
      {
        sim.Pword[pi]++;
      }
    }
  }
}

public static int StrongestToken(Sim sim, int kind)
{
  if (sim.Assoc == null)
  {
    return -1;
  }
  const int kinds = 20;
  if (kind < 0 || kind >= kinds)
  {
    return -1;
  }
  int slots = Words.SlotsOf(sim);
  int best = -1;
  // Starting at SPEAK_MIN means -1 comes back unless some token's association exceeds 0.15; ties
  // keep the lowest token.
  double bestA = SPEAK_MIN;
  for (int tok = 0; tok < slots; tok++)
  {
    double a = sim.Assoc[(tok * kinds) + kind];
    if (a > bestA)
    {
      bestA = a;
      best = tok;
    }
  }
  return best;
}

static void InjectAttention(Sim sim, Brain brain)
{
  if (!brain.ById.TryGetValue("attention", out Lobe? attLobe))
  {
    return;
  }
  float[] n = sim.Neurons;
  World? w = sim.World;
  float[] chem = sim.Chem;
  for (int i = 0; i < attLobe.Size; i++)
  {
    // The attention lobe and sim.Attend are reset each tick. The previous Attend object is kept so
    // it can be reused without allocating.
    n[attLobe.Offset + i] = 0;
  }
  Attend? prevAtt = sim.Attend;
  sim.Attend = null;
  if (w == null)
  {
    return;
  }
  const int kinds = 20;
  if (sim.KindValence == null || sim.KindValence.Length != kinds)
  {
    sim.KindValence = new float[kinds];
  }
  int[]? nearIdx2 = null;
  double[]? nearDist2 = null;
  // In a 2D world the nearest object of every kind is found in one pass into shared buffers;
  // otherwise each kind is queried separately.
  if (w.Dim == 2)
  {
    nearIdx2 = World2DStep.NearIdxBuf(kinds);
    nearDist2 = World2DStep.NearDistBuf(kinds);
    World2DStep.NearestAll2D(w, kinds, nearIdx2, nearDist2);
  }
  int goal = -1;
  double bestOpp = 0;
  if (sim.KindLP != null && sim.KindFam != null)
  {
    for (int k = 0; k < kinds; k++)
    {
      bool hasNear = nearIdx2 != null ? nearIdx2[k] >= 0 : WorldStep.Nearest(w, k) != null;
      if (!hasNear)
      {
        continue;
      }
      double vNow = sim.KindValence[k];
      if (!Js.IsFinite(vNow))
      {
        vNow = 0;
      }
      // Kinds whose valence is at or below -0.98 are never chosen as the goal.
      if (1 + vNow <= 0.02)
      {
        continue;
      }
      // Opportunity is learning progress plus half the unfamiliarity; the goal is the kind with
      // the highest positive opportunity, else -1.
      double opp = sim.KindLP[k] + 0.5 * (1 - sim.KindFam[k]);
      if (opp > bestOpp)
      {
        bestOpp = opp;
        goal = k;
      }
    }
    // Familiarity decays for all kinds every tick whether or not a goal was found.
    for (int k = 0; k < kinds; k++)
    {
      sim.KindFam[k] = (float)(sim.KindFam[k] * KFAM_DECAY);
    }
  }
  sim.Goal = goal;
  sim.BestOpp = bestOpp;

  int voiceK = -1;
  double voiceAssoc = 0;
  double voiceRec = 0;
  List<RingEntry>? ringAtt = HeardRing(sim);
  // Picks the heard token whose strongest associated kind, times recency, scores best; that kind
  // later gets an attention bonus.
  if (ringAtt != null && sim.Assoc != null && sim.Assoc.Length == Words.SlotsOf(sim) * kinds)
  {
    double best = 0;
    for (int i = 0; i < ringAtt.Count; i++)
    {
      RingEntry e = ringAtt[i];
      if (e == null || e.Ttl <= 0)
      {
        continue;
      }
      double bestA = 0;
      int bk = -1;
      int baseIdx = e.Tok * kinds;
      for (int k = 0; k < kinds; k++)
      {
        double a = sim.Assoc[baseIdx + k];
        if (a > bestA)
        {
          bestA = a;
          bk = k;
        }
      }
      double rec = e.Ttl / RECALL_TOL;
      if (rec > 1)
      {
        rec = 1;
      }
      double score = bestA * rec;
      if (score > best)
      {
        best = score;
        voiceK = bk;
        voiceAssoc = bestA;
        voiceRec = rec;
      }
    }
  }
  double hun = (double)chem[(int)NC.Hunger] / NEURON_MAX;
  double ply = (double)chem[(int)NC.NeedPlay] / NEURON_MAX;
  double curio = (double)chem[(int)NC.NeedVenture] / NEURON_MAX;
  double goalD = (double)chem[(int)NC.NeedGoal] / NEURON_MAX;
  EyeLife? eyeL = (brain.Mind && MindEye.On(brain)) ? MindEye.Ensure(sim) : null;
  if (eyeL != null)
  {
    for (int i = 0; i < kinds; i++)
    {
      eyeL.KindSal[i] = 0;
      eyeL.KindIdx[i] = -1;
    }
    // In eye mode the word pull is stored for the eye; the per-kind tables are cleared and
    // refilled below.
    eyeL.WordPull = (float)(0.5 * voiceAssoc * voiceRec / 4);
  }
  int bestK = -1;
  int bestKIdx = -1;
  double bestSal = 0;
  // Only kinds that have a neuron in the attention lobe are considered.
  for (int k = 0; k < kinds && k < attLobe.Size; k++)
  {
    int oi;
    double prox;
    if (nearIdx2 != null)
    {
      if (nearIdx2[k] < 0)
      {
        continue;
      }
      prox = nearDist2![k];
      oi = nearIdx2[k];
    }
    else
    {
      Target? nt = WorldStep.Nearest(w, k);
      if (nt == null)
      {
        continue;
      }
      prox = nt.Dist;
      oi = nt.Idx;
    }
    // near grows with distance, capped at 1 from 0.55 on, so curiosity pulls toward far objects
    // while ATT_FLOOR * wt favors close ones.
    double near = Math.Min(1, prox / 0.55);
    double wt = 1 - near;
    float[] props = MindBehave.Props(k);
    // Kind properties weight hunger and play; every kind starts with 0.15.
    double hunger = 0.15 + (props[0] > 0 ? props[0] * hun : 0) + (props[1] > 0 ? props[1] * ply : 0);
    double pull = curio * near * 0.85;
    double vHere = sim.KindValence[k];
    if (!Js.IsFinite(vHere))
    {
      vHere = 0;
    }
    // Valence acts as a 0..2 multiplier: -1 silences a kind and +1 doubles it.
    double val = 1 + vHere;
    if (val < 0)
    {
      val = 0;
    }
    else if (val > 2)
    {
      val = 2;
    }
    double bonus = k == goal ? GOAL_ATT * goalD : 0;
    double assocB = k == voiceK ? 0.5 * voiceAssoc * voiceRec : 0;
    double solicit = World2DSoc.AttPull(sim, k);
    // Worked example: hunger 0.8 with props[0]=1 gives 0.95; venture 0.5 at distance 0.11 gives
    // pull 0.085 and floor 0.12. The sum is 1.155 at neutral valence, and 1.155*128 = 147.8 goes
    // on the winner's neuron.
    double sal = (hunger + pull + ATT_FLOOR * wt + bonus + assocB + solicit) * val;
    if (eyeL != null)
    {
      eyeL.KindSal[k] = (float)sal;
      eyeL.KindIdx[k] = oi;
      eyeL.KindDist[k] = (float)prox;
    }
    if (sal > bestSal)
    {
      bestSal = sal;
      bestK = k;
      bestKIdx = oi;
    }
  }
  if (bestK >= 0)
  {
    n[attLobe.Offset + bestK] = (float)ClampAct(bestSal * 128);
    if (eyeL != null)
    {
      // In eye mode only the winner's neuron is set, and sim.Attend stays null because the eye
      // holds the per-kind tables.
      return;
    }
    Attend ba = prevAtt ?? new Attend();
    ba.Kind = bestK;
    ba.Idx = bestKIdx;
    ba.Sal = bestSal;
    sim.Attend = ba;
  }
}

static void PruneSynapses(Sim sim, Brain brain, float[] str)
{
  Lobe? decA = brain.Decision;
  if (decA == null)
  {
    return;
  }
  double age = LifeFrac(sim);
  if (age < PRUNE_OPEN)
  {
    return;
  }
  // The flag array is resized to the current dendrite count, keeping earlier flags.
  if (sim.Pruned == null || sim.Pruned.Length != brain.DendCount)
  {
    byte[] grown = new byte[brain.DendCount];
    if (sim.Pruned != null)
    {
      for (int i = 0; i < grown.Length && i < sim.Pruned.Length; i++)
      {
        grown[i] = sim.Pruned[i] != 0 ? (byte)1 : (byte)0;
      }
    }
    sim.Pruned = grown;
  }
  // At life fraction 0.5 the threshold is 0.05 + 0.1 * 0.2 = 0.07.
  double thresh = PRUNE_BASE + PRUNE_AGE * (age - PRUNE_OPEN);
  int dLo = decA.Offset;
  int dHi = decA.Offset + decA.Size;
  for (int i = 0; i < brain.DendCount; i++)
  {
    // Only plastic, unpruned dendrites into the decision lobe are cut; a cut weight is zeroed and
    // flagged so learning and scaling skip it.
    if (brain.DPlastic[i] != 0 && sim.Pruned[i] == 0 && brain.DDst[i] >= dLo && brain.DDst[i] < dHi && str[i] < thresh)
    {
      str[i] = 0;
      sim.Pruned[i] = 1;
    }
  }
}

static void LearnWholeBrain(Sim sim, Brain brain, float[] prev, float[] str, double lr, double M)
{
  int D = brain.DendCount;
  float[] n = sim.Neurons;
  float[]? c = sim.Elig;
  if (c == null || c.Length != D)
  {
    c = sim.Elig = new float[D];
  }
  float[]? wlaz = sim.WSlow;
  // The slow weights start as a copy of the fast ones whenever the dendrite count changes.
  if (wlaz == null || wlaz.Length != D)
  {
    wlaz = sim.WSlow = new float[D];
    for (int i = 0; i < D; i++)
    {
      wlaz[i] = str[i];
    }
  }
  float[]? meta = sim.Meta;
  if (meta == null || meta.Length != D)
  {
    meta = sim.Meta = new float[D];
  }
  double ach = (double)sim.Chem[(int)NC.Structure] / NEURON_MAX;
  // More Structure chem lengthens traces; at 255 the decay is 0.82 + 0.0216 = 0.8416.
  double decay = ELIG_DECAY + (0.0216 * ach);
  if (decay > 0.98)
  {
    decay = 0.98;
  }
  double keep = decay;
  double mix = 1 - decay;
  bool wlazOn = M > LEARN_DEADZONE || M < -LEARN_DEADZONE;
  byte[] pruned = sim.Pruned;
  byte[]? loose = sim.Loose;
  float[]? nmat = sim.NMat;
  int[] dPlastic = brain.DPlastic;
  int[] dSrc = brain.DSrc;
  int[] dDst = brain.DDst;
  Lobe? decL = brain.Decision;
  int dLo = decL != null ? decL.Offset : -1;
  int dHi = decL != null ? decL.Offset + decL.Size : -1;
  for (int i = 0; i < D; i++)
  {
    if (dPlastic[i] == 0)
    {
      continue;
    }
    // A loose dendrite's trace only decays, and its weight stays untouched until it regrows.
    if (loose != null && loose[i] != 0)
    {
      c[i] = (float)(c[i] * keep);
      continue;
    }
    // Co-activity of the source's previous activation and the destination's new activation,
    // normalized to 0..1.
    double pair = prev[dSrc[i]] * n[dDst[i]] / (NEURON_MAX * NEURON_MAX);
    double e = (c[i] * keep) + (pair * mix);
    c[i] = (float)e;
    bool frozen = pruned != null && pruned[i] != 0;
    bool decisionDst = dDst[i] >= dLo && dDst[i] < dHi;
    // Pruned dendrites and dendrites into the decision lobe keep their traces but get no weight
    // change here; decision weights are updated in StepBrain.
    if (frozen || decisionDst)
    {
      continue;
    }
    double wUp = str[i] + ((wlaz[i] - str[i]) * STW_STR);
    if (wlazOn)
    {
      // Damping falls as meta builds, so often-changed synapses change less: meta 1 gives 1/1.6.
      double d = 1 / (1 + (META_GAIN * meta[i]));
      // A target neuron with NMat below 1 learns faster, up to 2.5 times lr at NMat 0.
      double gate = (nmat != null && dDst[i] < nmat.Length && nmat[dDst[i]] < 1)
        ? lr * (1 + (IMMATURE_BOOST * (1 - nmat[dDst[i]])))
        : lr;
      // Worked example: gate 0.01, M 0.5, e 0.2 and no meta give a nudge of 0.001.
      double nudge = gate * M * e * d;
      wUp += nudge;
      double mag = nudge < 0 ? -nudge : nudge;
      meta[i] = (float)((meta[i] * META_DECAY) + mag);
    }
    // The weight is clamped to [0,1] before the slow copy follows it by 0.4%.
    str[i] = (float)(wUp < 0 ? 0 : (wUp > 1 ? 1 : wUp));
    wlaz[i] = (float)(wlaz[i] + (((double)str[i] - wlaz[i]) * LTW_RATE));
  }
}

static void ScaleIncoming(Sim sim, Brain brain, float[] str, int idx, double a)
{
  // Called only when average activity exceeds the target, so f stays below 1. An average of 90
  // gives 0.97, and anything from 105 up is floored at 0.96.
  double f = 1 + SCALE_RATE * (HOMEO_TARGET - a) / HOMEO_TARGET;
  if (f < SCALE_LO)
  {
    f = SCALE_LO;
  }
  int[] inc = brain.Incoming[idx];
  byte[] pruned = sim.Pruned;
  byte[]? loose = sim.Loose;
  int[] dPlastic = brain.DPlastic;
  for (int j = 0; j < inc.Length; j++)
  {
    int d = inc[j];
    if (dPlastic[d] == 0)
    {
      continue;
    }
    // Fixed, pruned and loose dendrites keep their weights.
    if (pruned != null && pruned[d] != 0)
    {
      continue;
    }
    if (loose != null && loose[d] != 0)
    {
      continue;
    }
    double ww = str[d] * f;
    str[d] = (float)(ww < 0 ? 0 : (ww > 1 ? 1 : ww));
  }
}

static void Homeostasis(Sim sim, Brain brain)
{
  int N = brain.NeuronCount;
  float[] n = sim.Neurons;
  float[] str = sim.Dendrites;
  float[]? act = sim.Act;
  // Average activity starts at the target and intrinsic gain at 1, so a new or resized brain sees
  // no correction at first.
  if (act == null || act.Length != N)
  {
    act = sim.Act = new float[N];
    for (int i = 0; i < N; i++)
    {
      act[i] = (float)HOMEO_TARGET;
    }
  }
  float[]? ip = sim.IpGain;
  if (ip == null || ip.Length != N)
  {
    ip = sim.IpGain = new float[N];
    for (int i = 0; i < N; i++)
    {
      ip[i] = 1;
    }
  }
  Lobe? decL2 = brain.Decision;
  int dLo = decL2 != null ? decL2.Offset : -1;
  int dHi = decL2 != null ? decL2.Offset + decL2.Size : -1;
  for (int k = 0; k < brain.Lobes.Count; k++)
  {
    Lobe lb = brain.Lobes[k];
    // Input lobes are written directly each tick, so they get no homeostasis.
    if (lb.Input)
    {
      continue;
    }
    for (int i = 0; i < lb.Size; i++)
    {
      int gi = lb.Offset + i;
      double aNow = act[gi] + ((double)n[gi] - act[gi]) * ACT_RATE;
      act[gi] = (float)aNow;
      // Gain moves toward the target by a tiny amount: an average of 100 lowers it by about
      // 0.00013 per call.
      double ipV = ip[gi] + IP_RATE * (HOMEO_TARGET - aNow) / NEURON_MAX;
      ip[gi] = (float)(ipV < IP_MIN ? IP_MIN : (ipV > IP_MAX ? IP_MAX : ipV));
      // Decision neurons update average and gain but are never scaled, leaving their weights to
      // reward learning.
      if (gi >= dLo && gi < dHi)
      {
        continue;
      }
      if (aNow > HOMEO_TARGET)
      {
        ScaleIncoming(sim, brain, str, gi, aNow);
      }
    }
    List<int> grownL = lb.Grown;
    for (int gi2 = 0; gi2 < grownL.Count; gi2++)
    {
      int id = grownL[gi2];
      // Dead grown neurons are skipped. Grown neurons get scaling without the decision-lobe check.
      if (sim.NAlive != null && sim.NAlive[id] == 0)
      {
        continue;
      }
      double aNow = act[id] + ((double)n[id] - act[id]) * ACT_RATE;
      act[id] = (float)aNow;
      double ipV = ip[id] + IP_RATE * (HOMEO_TARGET - aNow) / NEURON_MAX;
      ip[id] = (float)(ipV < IP_MIN ? IP_MIN : (ipV > IP_MAX ? IP_MAX : ipV));
      if (aNow > HOMEO_TARGET)
      {
        ScaleIncoming(sim, brain, str, id, aNow);
      }
    }
  }
}

public static List<HiddenLobe> EnsureHidden(Brain brain)
{
  // The hidden-lobe table is cached on the brain; neurogenesis sets it to null so the next call
  // rebuilds the pools.
  if (brain.Hidden != null)
  {
    return brain.Hidden;
  }
  int[] nLobe = brain.NeuronLobe;
  const string fallbackIds = "concept,general";
  string[] ids = fallbackIds.Split(',');
  var hidden = new List<HiddenLobe>();
  // Mind brains list their own hidden lobes; otherwise the "concept" and "general" lobes are used,
  // skipping any that are absent or empty.
  List<Lobe>? learnHid = brain.Mind ? MindLearn.HiddenLobes(brain) : null;
  int n = learnHid != null ? learnHid.Count : ids.Length;
  for (int hi = 0; hi < n; hi++)
  {
    Lobe hv;
    if (learnHid != null)
    {
      hv = learnHid[hi];
    }
    else if (!brain.ById.TryGetValue(ids[hi], out hv) || hv.Size == 0)
    {
      continue;
    }
    int hidIdx = brain.Lobes.IndexOf(hv);
    var dendL = new List<int>();
    var srcSet = new SortedSet<int>();
    int[]? srcBirth = brain.DSrcBirth;
    int baseDen = brain.BaseDendCount;
    for (int i = 0; i < brain.DendCount; i++)
    {
      // Only plastic dendrites into this hidden lobe are candidates, and ones from spawned lobes
      // are left out.
      if (nLobe[brain.DDst[i]] != hidIdx || brain.DPlastic[i] == 0)
      {
        continue;
      }
      Lobe? srcLob = brain.Lobes[nLobe[brain.DSrc[i]]];
      if (srcLob != null && srcLob.Spawned)
      {
        continue;
      }
      dendL.Add(i);
      // With birth sources recorded, only base dendrites name source lobes, by their birth source,
      // so rewired or grown dendrites never widen the pool.
      if (srcBirth == null)
      {
        srcSet.Add(nLobe[brain.DSrc[i]]);
      }
      else if (i < baseDen)
      {
        srcSet.Add(nLobe[srcBirth[i]]);
      }
    }
    var poolL = new List<int>();
    // The SortedSet visits each source lobe once in index order. The pool holds all of that lobe's
    // base and grown neurons, including dead ones.
    foreach (int li in srcSet)
    {
      Lobe lb = brain.Lobes[li];
      if (lb == null)
      {
        continue;
      }
      for (int k = 0; k < lb.Size; k++)
      {
        poolL.Add(lb.Offset + k);
      }
      for (int k = 0; k < lb.Grown.Count; k++)
      {
        poolL.Add(lb.Grown[k]);
      }
    }
    List<int> dends = dendL;
    List<int> pool = poolL;
    hidden.Add(new HiddenLobe { Lobe = hv, Dends = dends.ToArray(), Pool = pool.ToArray() });
  }
  brain.Hidden = hidden;
  return hidden;
}

static bool IsCommittedSource(Sim sim, Brain brain, int dst, int s)
{
  // True when a non-loose dendrite into dst already comes from s; regrowth uses this to avoid a
  // second edge between the same pair.
  int[] inc = brain.Incoming[dst];
  byte[]? loose = sim.Loose;
  for (int k = 0; k < inc.Length; k++)
  {
    int d = inc[k];
    if (loose != null && loose[d] != 0)
    {
      continue;
    }
    if (brain.DSrc[d] == s)
    {
      return true;
    }
  }
  return false;
}

static void RecycleSynapses(Sim sim, Brain brain)
{
  double age = LifeFrac(sim);
  if (age < STRUCT_OPEN)
  {
    return;
  }
  byte[]? loose = sim.Loose;
  // Recycling needs the loose-flag array sized to the dendrite count and does nothing otherwise.
  if (loose == null || loose.Length != brain.DendCount)
  {
    return;
  }
  List<HiddenLobe> hidden = EnsureHidden(brain);
  float[] str = sim.Dendrites;
  float[] wlaz = sim.WSlow;
  float[] elg = sim.Elig;
  byte[]? pruned = sim.Pruned;
  float[] n = sim.Neurons;
  int[] dSrc = brain.DSrc;
  for (int hi = 0; hi < hidden.Count; hi++)
  {
    HiddenLobe L = hidden[hi];
    int[] dens = L.Dends;
    int[] pool = L.Pool;
    int m = dens.Length;
    if (m == 0 || pool.Length == 0)
    {
      continue;
    }
    if (brain.Mind && MindLearn.FrozenLobe(brain, L.Lobe))
    {
      continue;
    }
    int lc = 0;
    int j;
    for (j = 0; j < m; j++)
    {
      if (loose[dens[j]] != 0)
      {
        lc++;
      }
    }
    double lf = lc / (double)m;
    // Fading slows as the loose share rises and stops at 6%: with 3% of the lobe's dendrites
    // loose, sk is 0.5 and each call fades by 0.003.
    double sk = (LOOSE_SET - lf) / LOOSE_SET;
    if (sk < 0)
    {
      sk = 0;
    }
    else if (sk > 1)
    {
      sk = 1;
    }
    double fadeStep = FADE_STEP * sk;
    int lost = 0;
    int gone;
    if (fadeStep > 0)
    {
      for (j = 0; j < m; j++)
      {
        int s = dens[j];
        if (loose[s] != 0)
        {
          continue;
        }
        if (pruned != null && pruned[s] != 0)
        {
          continue;
        }
        // Consolidated dendrites (slow weight at or above 0.25) and recently active ones (trace
        // above 0.01) are spared.
        if (wlaz[s] >= CONSOLID)
        {
          continue;
        }
        if (elg[s] > ELIG_QUIET)
        {
          continue;
        }
        double wv = str[s] - fadeStep;
        str[s] = (float)(wv < 0 ? 0 : wv);
        double zv = wlaz[s] - fadeStep;
        wlaz[s] = (float)(zv < 0 ? 0 : zv);
        // Once both weights fall below 0.03 the dendrite turns loose and is zeroed, but only four
        // per lobe per call; the rest keep fading and wait.
        if (str[s] < LOOSE_THRESH && wlaz[s] < LOOSE_THRESH && lost < FALL_PER_CALL)
        {
          loose[s] = 1;
          str[s] = 0;
          wlaz[s] = 0;
          elg[s] = 0;
          lost++;
        }
      }
    }
    gone = 0;
    // Up to four loose dendrites per lobe are rewired this call.
    for (j = 0; j < m && gone < MAX_REGROW; j++)
    {
      int s = dens[j];
      if (loose[s] == 0)
      {
        continue;
      }
      int dst = brain.DDst[s];
      int cand = -1;
      // The new source is the most active pool neuron above 12 that does not already feed the same
      // destination. The destination is unchanged, so Incoming needs no update.
      double best = REGROW_ACT_MIN;
      for (int k = 0; k < pool.Length; k++)
      {
        int a = pool[k];
        double ac = n[a];
        if (ac <= best)
        {
          continue;
        }
        if (IsCommittedSource(sim, brain, dst, a))
        {
          continue;
        }
        cand = a;
        best = ac;
      }
      if (cand < 0)
      {
        continue;
      }
      // Only the source changes; the dendrite starts again at weight 0.06 with no trace. Once
      // rewired it counts as committed, so a later loose dendrite to the same destination picks a
      // different source.
      dSrc[s] = cand;
      str[s] = (float)REGROW_INIT;
      wlaz[s] = (float)REGROW_INIT;
      elg[s] = 0;
      loose[s] = 0;
      sim.Migrations = sim.Migrations + 1;
      gone++;
    }
  }
}

public static float[] GrowF32(float[]? old, int len, double fill)
{
  // Keeps the old prefix and fills new slots with fill; a len shorter than the old array truncates
  // it.
  var a = new float[len];
  int o = old != null ? old.Length : 0;
  if (o > 0)
  {
    Array.Copy(old!, a, Math.Min(o, len));
  }
  for (int i = o; i < len; i++)
  {
    a[i] = (float)fill;
  }
  return a;
}

public static byte[] GrowU8(byte[]? old, int len, byte fill)
{
  var a = new byte[len];
  int o = old != null ? old.Length : 0;
  if (o > 0)
  {
    Array.Copy(old!, a, Math.Min(o, len));
  }
  for (int i = o; i < len; i++)
  {
    a[i] = fill;
  }
  return a;
}

/// <summary>
/// Dendrites queued while a growth batch is open. Each array doubles when full, and K counts the
/// pending entries.
/// </summary>
private sealed class GrowBatch
{
  public Sim? Sim;
  public Brain? Brain;
  public bool On;
  public int K;
  public int[] Src = new int[64];
  public int[] Dst = new int[64];
  public int[] Type = new int[64];
  public int[] Plastic = new int[64];
  public double[] Init = new double[64];
}

public static void GrowBegin(Sim sim, Brain brain)
{
  GrowBatch? batch = _grow;
  if (batch == null)
  {
    batch = _grow = new GrowBatch();
  }
  // Opening a batch while one is open flushes the pending dendrites to their old sim and brain
  // first.
  if (batch.On)
  {
    GrowFlush(batch);
  }
  batch.Sim = sim;
  batch.Brain = brain;
  batch.K = 0;
  batch.On = true;
}

public static void GrowEnd()
{
  GrowBatch? batch = _grow;
  if (batch == null || !batch.On)
  {
    return;
  }
  // On is cleared before the flush, so AddDendrite calls made during the flush take the direct
  // path.
  batch.On = false;
  GrowFlush(batch);
  batch.Sim = null;
  batch.Brain = null;
}

static void GrowFlush(GrowBatch g)
{
  // The pending dendrites already have indices L0..Ln-1 because AddDendrite advanced DendCount.
  int k = g.K;
  if (k == 0)
  {
    return;
  }
  g.K = 0;
  Sim sim = g.Sim!;
  Brain brain = g.Brain!;
  int Ln = brain.DendCount;
  int L0 = Ln - k;
  // Each brain table is resized once for the whole batch instead of once per dendrite.
  Array.Resize(ref brain.DSrc, Ln);
  Array.Resize(ref brain.DDst, Ln);
  Array.Resize(ref brain.DType, Ln);
  Array.Resize(ref brain.DPlastic, Ln);
  Array.Resize(ref brain.InitStrength, Ln);
  for (int i = 0; i < k; i++)
  {
    brain.DSrc[L0 + i] = g.Src[i];
    brain.DDst[L0 + i] = g.Dst[i];
    brain.DType[L0 + i] = g.Type[i];
    brain.DPlastic[L0 + i] = g.Plastic[i];
    brain.InitStrength[L0 + i] = g.Init[i];
  }
  for (int i = 0; i < k; i++)
  {
    // Each destination is handled once, at its first pending entry. Its new dendrites are appended
    // in order with one resize: pending destinations 5, 7, 5 give Incoming[5] L0 and L0+2, and
    // Incoming[7] L0+1.
    int dst = g.Dst[i];
    int cnt = 0;
    bool seenEarlier = false;
    for (int p = 0; p < i; p++)
    {
      if (g.Dst[p] == dst)
      {
        seenEarlier = true;
        break;
      }
    }
    if (seenEarlier)
    {
      continue;
    }
    for (int q = i; q < k; q++)
    {
      if (g.Dst[q] == dst)
      {
        cnt++;
      }
    }
    int[] old = brain.Incoming[dst];
    int oldLen = old.Length;
    Array.Resize(ref old, oldLen + cnt);
    int e = oldLen;
    for (int p = i; p < k; p++)
    {
      if (g.Dst[p] == dst)
      {
        old[e++] = L0 + p;
      }
    }
    brain.Incoming[dst] = old;
  }
  // Weights and slow weights take each new dendrite's initial value; traces, meta and the flags
  // start at 0.
  sim.Dendrites = GrowF32B(sim.Dendrites, L0, k, g.Init);
  sim.Elig = GrowF32B(sim.Elig, L0, k, null);
  sim.WSlow = GrowF32B(sim.WSlow, L0, k, g.Init);
  sim.Meta = GrowF32B(sim.Meta, L0, k, null);
  sim.Pruned = GrowU8B(sim.Pruned, L0, k);
  sim.Loose = GrowU8B(sim.Loose, L0, k);
}

static float[] GrowF32B(float[]? old, int L0, int k, double[]? fill)
{
  // Keeps the first min(oldLen, L0+1) entries. Slot L0 takes fill[0] when it was not copied from
  // old, and slots L0+1 onward take fill[1..k-1], or 0 when fill is null.
  var a = new float[L0 + k];
  int oldLen = old != null ? old.Length : 0;
  int keep = Math.Min(oldLen, L0 + 1);
  if (keep > 0)
  {
    Array.Copy(old!, a, keep);
  }
  for (int i = oldLen; i < L0 + 1; i++)
  {
    a[i] = (float)(fill != null ? fill[0] : 0);
  }
  for (int i = 1; i < k; i++)
  {
    a[L0 + i] = (float)(fill != null ? fill[i] : 0);
  }
  return a;
}

static byte[] GrowU8B(byte[]? old, int L0, int k)
{
  // Byte version of the batch grow: kept entries are copied and every new slot is 0.
  var a = new byte[L0 + k];
  int oldLen = old != null ? old.Length : 0;
  int keep = Math.Min(oldLen, L0 + 1);
  if (keep > 0)
  {
    Array.Copy(old!, a, keep);
  }
  for (int i = oldLen; i < L0 + 1; i++)
  {
    a[i] = 0;
  }
  for (int i = 1; i < k; i++)
  {
    a[L0 + i] = 0;
  }
  return a;
}

public static int AddDendrite(Sim sim, Brain brain, int src, int dst, int type, int plastic, double initW)
{
  // Returns -1 once the dendrite budget is reached; Mind brains log the refusal.
  if (brain.DendCount + 1 > brain.MaxDend)
  {
    if (brain.Mind)
    {
      MindTrace.Hit(brain, "dendrite budget " + brain.MaxDend + " (a grown dendrite refused)");
    }
    return -1;
  }
  GrowBatch? batch = _grow;
  // Inside an open batch for this sim and brain only DendCount advances and the dendrite is
  // queued. The brain tables and sim arrays stay short until GrowFlush, so the returned index must
  // not be read before then.
  if (batch != null && batch.On && ReferenceEquals(batch.Sim, sim) && ReferenceEquals(batch.Brain, brain))
  {
    int newIdx = brain.DendCount;
    brain.DendCount++;
    int slot = batch.K;
    if (slot == batch.Src.Length)
    {
      int cap = slot * 2;
      Array.Resize(ref batch.Src, cap);
      Array.Resize(ref batch.Dst, cap);
      Array.Resize(ref batch.Type, cap);
      Array.Resize(ref batch.Plastic, cap);
      Array.Resize(ref batch.Init, cap);
    }
    batch.Src[slot] = src;
    batch.Dst[slot] = dst;
    batch.Type[slot] = type;
    batch.Plastic[slot] = plastic;
    batch.Init[slot] = initW;
    batch.K = slot + 1;
    return newIdx;
  }
  // Without a batch each of the six per-dendrite arrays is reallocated and copied per call, which
  // the batch avoids when many dendrites are added at once.
  int idx = brain.AppendDendrite(src, dst, type, plastic, initW);
  sim.Dendrites = GrowF32(sim.Dendrites, brain.DendCount, initW);
  sim.Elig = GrowF32(sim.Elig, brain.DendCount, 0);
  sim.WSlow = GrowF32(sim.WSlow, brain.DendCount, initW);
  sim.Meta = GrowF32(sim.Meta, brain.DendCount, 0);
  sim.Pruned = GrowU8(sim.Pruned, brain.DendCount, 0);
  sim.Loose = GrowU8(sim.Loose, brain.DendCount, 0);
  return idx;
}

public static int AppendNeuronState(Sim sim, Brain brain, Lobe lobe)
{
  int lobeIdx = brain.Lobes.IndexOf(lobe);
  int gi = brain.AppendNeuron(lobeIdx);
  lobe.Grown.Add(gi);
  int Nn = brain.NeuronCount;
  sim.Neurons = GrowF32(sim.Neurons, Nn, 0);
  // A new neuron starts with average activity at the homeostatic target (the lobe's own value in
  // Mind brains), gain 1, maturity 0 and alive.
  sim.Act = GrowF32(sim.Act, Nn, brain.Mind && lobeIdx >= 0 ? MindLearn.Of(brain).Homeo[lobeIdx] : HOMEO_TARGET);
  sim.IpGain = GrowF32(sim.IpGain, Nn, 1);
  sim.NMat = GrowF32(sim.NMat, Nn, 0);
  sim.NAlive = GrowU8(sim.NAlive, Nn, 1);
  return gi;
}

public static List<int> TopActive(float[] n, IList<int> pool, int k, double minAct, byte[]? alive)
{
  var chosen = new List<int>();
  // Greedy selection of up to k distinct, alive neurons, each strictly above minAct, in falling
  // activation order. Ties keep the earlier pool entry, and fewer than k come back when candidates
  // run out.
  while (chosen.Count < k)
  {
    int best = -1;
    double bestV = minAct;
    for (int i = 0; i < pool.Count; i++)
    {
      int idx = pool[i];
      if (alive != null && alive[idx] == 0)
      {
        continue;
      }
      if (chosen.IndexOf(idx) >= 0)
      {
        continue;
      }
      double v = n[idx];
      if (v > bestV)
      {
        best = idx;
        bestV = v;
      }
    }
    if (best < 0)
    {
      break;
    }
    chosen.Add(best);
  }
  return chosen;
}

public static bool GrowConceptNeuron(Sim sim, Brain brain)
{
  if (!brain.ById.TryGetValue("concept", out Lobe? cLobe))
  {
    return false;
  }
  return GrowNeuronIn(sim, brain, cLobe, NEURO_INIT);
}

public static bool GrowNeuronIn(Sim sim, Brain brain, Lobe? cLobe, double neuroInit)
{
  if (cLobe == null || !brain.ById.TryGetValue("general", out Lobe? genL))
  {
    return false;
  }
  // Mind brains cap the grown count per lobe; otherwise the cap counts every grown neuron in the
  // brain, dead ones included.
  int aliveGrown = brain.Mind ? cLobe.Grown.Count : brain.NeuronCount - brain.BaseNeuronCount;
  if (aliveGrown >= GROW_NEURON_MAX)
  {
    if (brain.Mind)
    {
      MindTrace.Hit(brain, "concept neurogenesis at GROW_NEURON_MAX " + GROW_NEURON_MAX);
    }
    return false;
  }
  if (brain.NeuronCount + 1 > brain.MaxNeurons)
  {
    if (brain.Mind)
    {
      MindTrace.Hit(brain, "neuron budget " + brain.MaxNeurons + " (a grown neuron refused)");
    }
    return false;
  }
  float[] n = sim.Neurons;
  byte[]? alive = sim.NAlive;
  List<HiddenLobe> cand = EnsureHidden(brain);
  int[]? pool = null;
  for (int k = 0; k < cand.Count; k++)
  {
    if (ReferenceEquals(cand[k].Lobe, cLobe))
    {
      pool = cand[k].Pool;
    }
  }
  // The afferent pool is the concept lobe's source pool from EnsureHidden; without one no neuron
  // grows.
  if (pool == null || pool.Length == 0)
  {
    return false;
  }
  var cPool = new List<int>();
  for (int k = 0; k < genL.Size; k++)
  {
    cPool.Add(genL.Offset + k);
  }
  for (int k = 0; k < genL.Grown.Count; k++)
  {
    cPool.Add(genL.Grown[k]);
  }
  // Up to three active pool neurons feed the new neuron, and up to two active general-lobe neurons
  // receive from it. Both sets must be non-empty, so the neuron is not appended unless it can be
  // wired.
  List<int> aff = TopActive(n, pool, NEURO_AFFERENT, REGROW_ACT_MIN, alive);
  List<int> eff = TopActive(n, cPool, NEURO_EFFERENT, REGROW_ACT_MIN, alive);
  if (aff.Count == 0 || eff.Count == 0)
  {
    return false;
  }
  int newIdx = AppendNeuronState(sim, brain, cLobe);
  // The five dendrites are queued and flushed together, and the finally block makes sure the batch
  // is flushed and closed even if wiring throws.
  GrowBegin(sim, brain);
  try
  {
    for (int i = 0; i < aff.Count; i++)
    {
      AddDendrite(sim, brain, aff[i], newIdx, 0, 1, neuroInit);
    }
    for (int i = 0; i < eff.Count; i++)
    {
      AddDendrite(sim, brain, newIdx, eff[i], 0, 1, neuroInit);
    }
  }
  finally
  {
    GrowEnd();
  }
  // The cached pools are dropped because the concept lobe's grown list now includes the new
  // neuron.
  brain.Hidden = null;
  sim.Births = sim.Births + 1;
  sim.NeuroStress *= NEURO_RELIEF;
  return true;
}

static void ApoptosisSweep(Sim sim, Brain brain)
{
  if (!brain.ById.TryGetValue("concept", out Lobe? cLobe))
  {
    return;
  }
  List<int> grown = cLobe.Grown;
  float[] acc = sim.Act;
  float[] mat = sim.NMat;
  byte[] alive = sim.NAlive;
  for (int i = 0; i < grown.Count; i++)
  {
    int gi = grown[i];
    if (alive[gi] == 0)
    {
      continue;
    }
    // Immature neurons are protected; only mature ones averaging below 3 die. Their dendrites
    // remain, and StepBrain zeroes dead neurons every tick.
    if (mat[gi] < 1)
    {
      continue;
    }
    if (acc[gi] >= APOP_ACT)
    {
      continue;
    }
    alive[gi] = 0;
    sim.Neurons[gi] = 0;
    sim.Deaths = sim.Deaths + 1;
  }
}

static void MaturationAndGrowth(Sim sim, Brain brain)
{
  if (brain.Mind)
  {
    MindLearn.MaturationAndGrowth(sim, brain);
    return;
  }
  if (!brain.ById.TryGetValue("concept", out Lobe? cLobe))
  {
    return;
  }
  List<int> grown = cLobe.Grown;
  float[]? mat = sim.NMat;
  if (mat != null)
  {
    for (int i = 0; i < grown.Count; i++)
    {
      if (mat[grown[i]] < 1)
      {
        // Maturity rises by 1/8000 per call, so a grown neuron matures after 8000 ticks.
        double mv = mat[grown[i]] + (1.0 / MATURE_TICKS);
        mat[grown[i]] = (float)(mv > 1 ? 1 : mv);
      }
    }
  }
  // Stress is a slow average of NovelAct/255 at a rate of 0.001; NovelAct held at 255 drives it
  // toward 1.
  sim.NeuroStress = (sim.NeuroStress * NEURO_DECAY) + (((double)sim.Chem[(int)NC.NovelAct] / NEURON_MAX) * (1 - NEURO_DECAY));
  // Growth and apoptosis run only every 512 brain ticks and not before 30% of life, while maturity
  // and stress advance every tick.
  if (sim.Clocks.Brain % NEURO_EVERY != 0)
  {
    return;
  }
  if (LifeFrac(sim) < STRUCT_OPEN)
  {
    return;
  }
  if (sim.NeuroStress > NEURO_STRESS)
  {
    GrowConceptNeuron(sim, brain);
  }
  ApoptosisSweep(sim, brain);
}

public static void StepBrain(Sim sim)
{
  Brain? nullableBrain = sim.Brain;
  if (nullableBrain == null)
  {
    return;
  }
  Brain brain = nullableBrain;
  float[] n = sim.Neurons;
  float[] str = sim.Dendrites;
  // All input lobes are written before the snapshot below, so propagation reads this tick's
  // inputs.
  InjectInputs(sim, brain);
  WorldStep.SenseInto(sim);
  UpdateNovelty(sim, brain);
  InjectSelfSocial(sim, brain);
  InjectHeard(sim, brain);
  InjectAttention(sim, brain);
  if (brain.Mind && MindEye.On(brain))
  {
    MindEye.Step(sim, brain);
  }
  BindLanguage(sim);
  InjectAfterdrive(sim, brain);
  if (brain.Mind)
  {
    MindSense.Inject(sim, brain);
  }
  if (sim.PrevBuf == null || sim.PrevBuf.Length != n.Length)
  {
    sim.PrevBuf = new float[n.Length];
  }
  // Non-input neurons read only the previous tick's snapshot, so lobe order does not change
  // results and the update is synchronous.
  Array.Copy(n, sim.PrevBuf, n.Length);
  float[] prev = sim.PrevBuf;
  double arousalNv = ((double)sim.Chem[(int)NC.Arousal] + sim.Chem[(int)NC.NovelAct]) / (NEURON_MAX * 2);
  // Noise rises with arousal and novelty: both at 255 give 0.07, an amplitude of about 17.9
  // activation units, capped at 0.11.
  double ach = 0.01 + (0.06 * arousalNv);
  if (ach > PERT_MAX)
  {
    ach = PERT_MAX;
  }
  float[]? ipG = sim.IpGain;
  byte[]? looseL = sim.Loose;
  int[] dSrcL = brain.DSrc;
  int[] dTypeL = brain.DType;
  int[][] incomingL = brain.Incoming;
  byte[]? alive = sim.NAlive;
  double[] stk = SvRule.Stack();
  double tNoise = Rng.ToUint32(sim.Clocks.Brain);
  double salt = sim.NoiseSalt;
  double amp = ach * NEURON_MAX;
  for (int li = 0; li < brain.Lobes.Count; li++)
  {
    Lobe lb = brain.Lobes[li];
    if (lb.Input)
    {
      continue;
    }
    SvStep[] sv = lb.SvRule;
    bool wta = lb.Wta;
    int lOff = lb.Offset;
    int lSize = lb.Size;
    for (int i = 0; i < lSize; i++)
    {
      int gi = lOff + i;
      int[] inc = incomingL[gi];
      double et = 0;
      double ei = 0;
      for (int j = 0; j < inc.Length; j++)
      {
        int d = inc[j];
        if (looseL != null && looseL[d] != 0)
        {
          continue;
        }
        // Type 0 dendrites sum into the excitatory total and every other type into the second
        // total; loose dendrites carry nothing.
        double c = prev[dSrcL[d]] * str[d];
        if (dTypeL[d] == 0)
        {
          et += c;
        }
        else
        {
          ei += c;
        }
      }
      // The lobe's rule turns the two totals and the neuron's previous value into a raw
      // activation, which intrinsic gain scales before noise and the clamp.
      double raw = SvRule.RunOn(stk, sv, et, ei, prev[gi]);
      double g = ipG != null && gi < ipG.Length ? ipG[gi] : 1;
      // Winner-take-all lobes get no noise.
      double noise = wta ? 0 : amp * NodeNoiseAt(tNoise, salt, gi);
      n[gi] = (float)ClampAct(raw * g + noise);
    }
    List<int> grownIdx = lb.Grown;
    for (int i = 0; i < grownIdx.Count; i++)
    {
      int id = grownIdx[i];
      if (alive != null && alive[id] == 0)
      {
        // Dead grown neurons are held at zero.
        n[id] = 0;
        continue;
      }
      int[] inc = incomingL[id];
      double et = 0;
      double ei = 0;
      for (int j = 0; j < inc.Length; j++)
      {
        int d = inc[j];
        if (looseL != null && looseL[d] != 0)
        {
          continue;
        }
        double c = prev[dSrcL[d]] * str[d];
        if (dTypeL[d] == 0)
        {
          et += c;
        }
        else
        {
          ei += c;
        }
      }
      double raw = SvRule.RunOn(stk, sv, et, ei, prev[id]);
      double g = ipG != null && id < ipG.Length ? ipG[id] : 1;
      double noise = wta ? 0 : amp * NodeNoiseAt(tNoise, salt, id);
      n[id] = (float)ClampAct(raw * g + noise);
    }
    // Only the strongest base neuron of a winner-take-all lobe keeps its value, the first one on
    // ties; grown neurons are not included.
    if (lb.Wta)
    {
      double bestV = -1;
      int bestI = lb.Offset;
      for (int k = 0; k < lb.Size; k++)
      {
        double v = n[lb.Offset + k];
        if (v > bestV)
        {
          bestV = v;
          bestI = lb.Offset + k;
        }
      }
      for (int k = 0; k < lb.Size; k++)
      {
        if (lb.Offset + k != bestI)
        {
          n[lb.Offset + k] = 0;
        }
      }
    }
  }
  int actionW = 0;
  int ww = -1;
  int urgencyW = 0;
  Lobe? dec = brain.Decision;
  Repertoire rep = sim.Rep;
  int A = rep.A;
  if (dec != null && dec.Size > 0)
  {
    if (sim.Habit == null || sim.Habit.Length != A)
    {
      sim.Habit = new double[A];
    }
    double[] bias = ActionBias(sim);
    double sal = sim.Salience;
    double conf = sim.Confidence;
    double habS = NEURAL_W * conf;
    double habScale = HAB_SCALE;
    Recall? rc = sim.Recall;
    float[] sp = sim.SrPlan;
    double pw = sim.PlanWarm;
    double best = -1e9;
    int bi = dec.Offset;
    bool eyeOn = sim.Eye != null && brain.Mind && MindEye.On(brain);
    double wordBest = -1e9;
    int argIdx = dec.Offset;
    for (int i = 0; i < dec.Size; i++)
    {
      int si = i % A;
      // A decision lobe larger than the action count maps neurons onto actions by index modulo A.
      // Example: activation 200 at confidence 0.5 gives 35, bias 115 at salience 1 adds 115, and
      // habit 0.3 subtracts 0.48.
      double u = n[dec.Offset + i] * habS + bias[si] * sal - sim.Habit[si] * habScale;
      if (rc != null && rc.Act == si)
      {
        u += rc.Val * rc.Strength * RECALL_W;
      }
      if (sp != null)
      {
        // The plan term is scaled by confidence and PlanWarm.
        u += sp[si] * 12 * conf * pw;
      }
      if (eyeOn)
      {
        // The winner before the eye's vote term is recorded so CountFlip can tell whether the vote
        // changed the chosen action.
        if (u > wordBest)
        {
          wordBest = u;
          argIdx = dec.Offset + i;
        }
        u += MindEye.VoteTerm(sim, si);
      }
      if (u > best)
      {
        best = u;
        bi = dec.Offset + i;
      }
    }
    if (eyeOn)
    {
      MindEye.CountFlip(sim, (argIdx - dec.Offset) % A != (bi - dec.Offset) % A);
    }
    ww = bi;
    actionW = (bi - dec.Offset) % A;
    // The winning slot is mapped through Acts to the action id that is applied and stored as
    // LastAction.
    urgencyW = rep.Acts[actionW];
    // Trace mode recomputes each action's best utility without the eye vote. VoteRef holds its
    // bias-minus-habit part.
    if (Body.TraceOn && sim.Body != null)
    {
      BodyLife b = sim.Body;
      if (b.VoteTot == null || b.VoteTot.Length != A)
      {
        b.VoteTot = new double[A];
        b.VoteRef = new double[A];
      }
      for (int i = 0; i < A; i++)
      {
        b.VoteTot[i] = -1e9;
        b.VoteRef[i] = bias[i] * sal - sim.Habit[i] * habScale;
      }
      for (int i = 0; i < dec.Size; i++)
      {
        int si = i % A;
        double u = n[dec.Offset + i] * habS + bias[si] * sal - sim.Habit[si] * habScale;
        if (rc != null && rc.Act == si)
        {
          u += rc.Val * rc.Strength * RECALL_W;
        }
        if (sp != null)
        {
          u += sp[si] * 12 * conf * pw;
        }
        if (u > b.VoteTot[si])
        {
          b.VoteTot[si] = u;
        }
      }
    }
  }
  // With no decision lobe, slot 0 is used and ww stays -1, so no decision-lobe reward update
  // happens.
  sim.LastAction = urgencyW;
  sim.DecWinner = ww;
  Attend? eyeObj = MindEye.Referent(sim, 131072L);
  if (urgencyW == WorldStep.ACT_SPEAK && eyeObj != null)
  {
    // A token is chosen only when speaking with a referent, else Spoke is -1.
    sim.Spoke = StrongestToken(sim, eyeObj.Kind);
  }
  else
  {
    sim.Spoke = -1;
  }
  if (brain.Mind)
  {
    MindWords.Coin(sim, urgencyW);
  }
  if (sim.Alive)
  {
    WorldStep.ApplyAction(sim, urgencyW);
  }
  // Every habit decays, then the chosen slot's habit grows by 0.3 times Restless, which
  // discourages repeating it.
  if (sim.Habit != null && sim.Habit.Length == A)
  {
    double restLr = HAB_GAIN * sim.Restless;
    for (int k = 0; k < A; k++)
    {
      sim.Habit[k] *= HAB_DECAY;
    }
    sim.Habit[actionW] += restLr;
  }
  // The gate is (Flow - Tension)/255, ranging from -1 to 1; its slow average is the reference for
  // the verdict.
  double gateNow = ((double)sim.Chem[(int)NC.Flow] - sim.Chem[(int)NC.Tension]) / NEURON_MAX;
  sim.GateAvg = sim.GateAvg + ((gateNow - sim.GateAvg) * GATE_AVG_RATE);
  double ls = sim.LifeStageIdx >= 0 && sim.LifeStageIdx < Norvanor.STAGE_LEARN.Length ? Norvanor.STAGE_LEARN[sim.LifeStageIdx] : 1.0;
  double critW = CritWindow(sim);
  // Example: stage factor 1, window 0.7, plasticity 1 and Lp 0.25 give lr = 0.7 * 1.2 = 0.84.
  double lr = ls * critW * sim.Plasticity * (1 + LP_PLASTIC * sim.Lp);
  double arousalLr = 1 + (0.6 * ((double)sim.Chem[(int)NC.NovelAct] / NEURON_MAX));
  double lrBase = M19_LR * lr * arousalLr;
  double lrDecision = brain.Mind
    ? MindLearn.DecisionRate(brain, lr)
    : LEARN_RATE * lr;
  // Example: gate 0.2 against an average of 0.1 gives 0.8, and Lp 0.1 adds 0.32. The sum of 1.12
  // is clamped to 1.
  double verd = ((gateNow - sim.GateAvg) * VAL_SCALE) + Math.Max(0, sim.Lp - LP_FLOOR) * LP_VERDICT;
  if (verd > 1)
  {
    verd = 1;
  }
  else if (verd < -1)
  {
    verd = -1;
  }
  sim.Verdict = verd;
  if (sim.Eye != null)
  {
    MindEye.Learn(sim, verd);
  }
  sim.RpeBase = sim.RpeBase + ((gateNow - sim.RpeBase) * RPE_BASE_RATE);
  double surpriseTd = Math.Max(0, sim.Lp - LP_FLOOR) * LP_VERDICT;
  // The TD input measures against the faster RpeBase and adds 0.1 times drive relief, so it tracks
  // recent surprise more closely than the verdict.
  double tdIn = ((gateNow - sim.RpeBase) * VAL_SCALE) + surpriseTd + (CHANGE_W * sim.ChangePos);
  if (tdIn > 1)
  {
    tdIn = 1;
  }
  else if (tdIn < -1)
  {
    tdIn = -1;
  }
  if (brain.Mind)
  {
    MindLearn.LearnWholeBrain(sim, brain, prev, str, lr, arousalLr, tdIn);
  }
  else
  {
    LearnWholeBrain(sim, brain, prev, str, lrBase, tdIn);
  }
  if (ww >= 0)
  {
    // Only the winning decision neuron's live plastic inputs change, each in proportion to its
    // source's previous activation and the verdict's sign.
    if (verd > LEARN_DEADZONE || verd < -LEARN_DEADZONE)
    {
      foreach (int d in brain.Incoming[ww])
      {
        if (brain.DPlastic[d] == 0)
        {
          continue;
        }
        if (sim.Pruned != null && sim.Pruned[d] != 0)
        {
          continue;
        }
        if (sim.Loose != null && sim.Loose[d] != 0)
        {
          continue;
        }
        double wPrime = str[d] + (lrDecision * (prev[brain.DSrc[d]] / 255.0) * verd);
        str[d] = (float)(wPrime < 0 ? 0 : (wPrime > 1 ? 1 : wPrime));
      }
    }
  }
  if (brain.Mind)
  {
    MindLearn.PruneSynapses(sim, brain, str);
  }
  else
  {
    PruneSynapses(sim, brain, str);
  }
  // Homeostasis runs on every fourth brain tick.
  if ((sim.Clocks.Brain & 3) == 0)
  {
    if (brain.Mind)
    {
      MindLearn.Homeostasis(sim, brain);
    }
    else
    {
      Homeostasis(sim, brain);
    }
  }
  if (sim.Clocks.Brain % RECYCLE_TICKS == 0)
  {
    RecycleSynapses(sim, brain);
  }
  MaturationAndGrowth(sim, brain);
  // A positive gate outcome cuts the chosen action's habit to 35%, so rewarded actions are not
  // held back by repetition.
  if (gateNow > LEARN_DEADZONE && sim.Habit != null && sim.Habit.Length == A)
  {
    sim.Habit[actionW] *= HAB_SHED;
  }
  // Importance is the stronger of arousal and the gate's magnitude in activation units. A
  // LastEpisodeT of 0 counts as never, so the first qualifying tick always records.
  double imp = Math.Max(sim.Chem[(int)NC.Arousal], Math.Abs(gateNow) * NEURON_MAX);
  double lastEp = sim.LastEpisodeT == 0 ? -1e9 : sim.LastEpisodeT;
  double arousalGate = EPISODE_AROUSAL;
  int spacingGap = EPISODE_GAP;
  if (brain.Mind)
  {
    MindLearnCache ec = MindLearn.Of(brain);
    arousalGate = ec.EpArousal;
    spacingGap = ec.EpGap;
  }
  if (imp > arousalGate && sim.Clocks.Brain - lastEp > spacingGap)
  {
    if (sim.Episodes == null)
    {
      sim.Episodes = new List<Episode>();
    }
    // Episode value uses the same scaled gate deviation as the verdict, without the
    // learning-progress term.
    double episodeVal = (gateNow - sim.GateAvg) * VAL_SCALE;
    if (episodeVal > 1)
    {
      episodeVal = 1;
    }
    else if (episodeVal < -1)
    {
      episodeVal = -1;
    }
    sim.Episodes.Add(new Episode
    {
      T = sim.Clocks.Bio,
      Sig = SituationSig(sim),
      Act = actionW,
      Val = episodeVal,
      Imp = imp,
      St = sim.SrPrev,
      Pr = sim.Proto
    });
    sim.LastEpisodeT = sim.Clocks.Brain;
    if (brain.Mind)
    {
      MindSelf.OnEpisode(sim, actionW, episodeVal, imp);
    }
    // Past 32 entries the lowest-importance episode is removed, which may be the one just added.
    if (sim.Episodes.Count > MAX_EPISODES)
    {
      int weakest = 0;
      double wi = 1e9;
      for (int k = 0; k < sim.Episodes.Count; k++)
      {
        if (sim.Episodes[k].Imp < wi)
        {
          wi = sim.Episodes[k].Imp;
          weakest = k;
        }
      }
      sim.Episodes.RemoveAt(weakest);
    }
  }
  // TTLs drop only at the end of the tick, so this tick's heard words were already injected and
  // bound. The ring is walked backwards so removals do not skip entries.
  if (sim.Heard != null)
  {
    sim.Heard.Ttl--;
    if (sim.Heard.Ttl <= 0)
    {
      sim.Heard = null;
    }
  }
  if (sim.Ring != null)
  {
    for (int i = sim.Ring.Count - 1; i >= 0; i--)
    {
      sim.Ring[i].Ttl--;
      if (sim.Ring[i].Ttl <= 0)
      {
        sim.Ring.RemoveAt(i);
      }
    }
  }
}
    }
}

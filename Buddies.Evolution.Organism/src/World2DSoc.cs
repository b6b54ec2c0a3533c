using System;
using System.Collections.Generic;
namespace Buddies.Evolution.Organism
{

// ── §H — the live Buddy World: social learning ────────────────────────────

/// <summary>Prosocial ("you can learn this from watching") — a capability of the
/// residents.</summary>
public static class World2DSoc
{
    /// <summary>The version of the diginome.</summary>
    public const int GENOME_VERSION = 23;
    /// <summary>The channel — the triune habitus' social lobe.</summary>
    public const string SOCIAL_LOCUS = "social";
    /// <summary>The teacher's SEAT in the register — a curator lesson bumps nobody's
    /// kinship.</summary>
    public const string CURATOR = "curator";
    /// <summary>The felt floor — weaker events are not witnessed.</summary>
    public const double LESSON_MIN = 0.05;
    /// <summary>Repeat winner dedupe.</summary>
    public const int EVENT_COOLDOWN = 36;
    /// <summary>Watch distance.</summary>
    public const double WATCH_U = 20.0;
    /// <summary>Acuteness: the minimum cosine between heading and the watched event.</summary>
    public const double WATCH_COS = 0.5;
    /// <summary>Copying fidelity.</summary>
    public const double SOC_KV = 0.8;
    /// <summary>Starting action-valence credit.</summary>
    public const double SOC_ACT = 0.5;
    /// <summary>Starting object-attention credit.</summary>
    public const double SOC_ATT = 0.5;
    /// <summary>Credit life (bio units).</summary>
    public const int SOC_TTL = 120;
    /// <summary>Teacher-valence floor for action copy.</summary>
    public const double MEAL_VS = 0.6;
    /// <summary>The carried lesson's teacher LIST cap.</summary>
    public const int MAX_TEACHERS = 8;
    /// <summary>
    /// Teacher-valence floors for curator build and dispense lessons; nothing in this class reads
    /// them.
    /// </summary>
    public const double CURATOR_BUILD_VS = 0.8;
    public const double CURATOR_DISPENSE_VS = 0.6;

    /// <summary>The list cap in force — max(8, n div 2).</summary>
    public static int MaxTeachers(Sim sim)
    {
        // A null sim, world or shared vale counts as zero residents, so the cap falls back to
        // MAX_TEACHERS.
        ValeShared v = sim != null && sim.World != null ? sim.World.Shared : null;
        int n = v != null ? v.Residents.Count : 0;
        // Example: 30 residents give 15, which beats 8; 10 residents give 5, so 8 holds.
        return (n / 2) > MAX_TEACHERS ? (n / 2) : MAX_TEACHERS;
    }

    /// <summary>hasSocialGene. The channel receptor (no 'expressed' flag).</summary>
    public static bool HasSocialGene(Genome g)
    {
        if (g == null || g.Genes == null) return false;
        // Scans from the end; any receptor gene on the social locus counts, expressed or not.
        for (int i = g.Genes.Count - 1; i >= 0; i--)
        {
            Gene x = g.Genes[i];
            if (x.Type == GeneType.Receptor && x.Locus == SOCIAL_LOCUS) return true;
        }
        return false;
    }

    /// <summary>ensureSocialGenes(s) — no instil when the genome has the channel
    /// (only the version is restamped) OR the sim is a Vivarium-B spawn; else append
    /// the society block's genes, restamp the version, rehash, recompile. Returns
    /// whether any genes were added.</summary>
    public static bool EnsureGenome(Sim sim)
    {
        if (sim == null || sim.Genome == null || sim.Genome.Genes == null) return false;
        // Diploid sims and Vivarium-B spawns never take the society block, so their genome and
        // plan stay untouched.
        if (sim.Diploid != null || (sim.Genome.Meta != null && sim.Genome.Meta.Species == "Vivarium-B")) return false;
        if (HasSocialGene(sim.Genome))
        {
            // A genome that already has the channel only gets its version raised, never lowered,
            // and is rehashed because the version is hashed with it.
            if (sim.Genome.Meta != null && sim.Genome.Meta.GenomeVersion < GENOME_VERSION)
            {
                sim.Genome.Meta.GenomeVersion = GENOME_VERSION;
                sim.GenomeHashHex = GenomeHash.Hash(sim.Genome);
            }
            return false;
        }
        Genome g = sim.Genome;
        if (g.Meta == null) g.Meta = new GenomeMeta();
        int hid = 0;
        // New genes take ids above the current highest so no hid collides with an existing gene.
        for (int i = 0; i < g.Genes.Count; i++) if (g.Genes[i].Hid > hid) hid = g.Genes[i].Hid;
        // The sim's own seed is preferred; the meta seed is the fallback when it is null or empty.
        List<Gene> gs = GenomeBuilder.SocietyBlock(string.IsNullOrEmpty(sim.GenomeSeed) ? g.Meta.SeedHex : sim.GenomeSeed);
        // The gene count is capped at 16384, so the block can be cut short on a very large genome.
        for (int i = 0; i < gs.Count && g.Genes.Count < 16384; i++)
        {
            Gene x = gs[i];
            x.Hid = ++hid;
            x.HidEarly = false;
            g.Genes.Add(x);
        }
        g.Meta.GenomeVersion = GENOME_VERSION;
        // HidNext must sit past the last assigned id, or later growth would reuse one.
        g.Meta.HidNext = hid + 1;
        sim.GenomeHashHex = GenomeHash.Hash(g);
        // The plan is recompiled so the new receptor takes part in biochemistry straight away.
        sim.Plan = BiochemPlan.Compile(g);
        return true;
    }

    /// <summary>socialWeight(s) — the receptor drive, 0..1. A 'digital' receptor
    /// YES/NO (> threshold ? gain : 0); else graded, REVERSED by the gene's 'reduces'
    /// flag. 0 when the sim has no channel / the chain lacks the receptor.</summary>
    public static double SocialWeight(Sim sim)
    {
        if (sim == null || sim.Plan == null || sim.Chem == null) return 0;
        BiochemPlan p = sim.Plan;
        BioReceptor rec = null;
        // Scans from the end, so the last social receptor in the plan wins.
        for (int i = p.Receptors.Count - 1; i >= 0; i--)
            if (p.Receptors[i].Locus == SOCIAL_LOCUS) { rec = p.Receptors[i]; break; }
        if (rec == null) return 0;
        // A receptor on a defined organ only reads while that organ is active; an organ missing
        // from the active map counts as inactive.
        if (p.OrganDefs.ContainsKey(rec.Organ))
        {
            bool act;
            if (!sim.OrganActive.TryGetValue(rec.Organ, out act) || !act) return 0;
        }
        if (rec.Cond != 0 && !BiochemStep.Expressed(sim, p, rec)) return 0;
        double v = sim.Chem[rec.Chem];
        double dev;
        if (rec.Mode == "digital") dev = v > rec.Threshold ? rec.Gain : 0;
        else
        {
            // Graded mode: example threshold 100, gain 51 and chem 150 give 50 * 0.2 = 10 added to
            // the nominal value.
            double g = (v - rec.Threshold) * (rec.Gain / 255.0);
            dev = rec.Reduces ? rec.Nominal - g : rec.Nominal + g;
        }
        // The negated test also turns NaN into 0.
        if (!(dev > 0)) return 0;
        // The drive is capped at 255 and then scaled to 0..1.
        if (dev > 255) dev = 255;
        return dev / 255.0;
    }

    /// <summary>societyCredit(s, kind, dev96, action) — map the contact's kind to the
    /// SAME LEARNED per-kind valence WorldStep.CreditValence gives, then witness it.
    /// Returns the valence.</summary>
    public static double Credit(Sim sim, int kind, double dev96, int action)
    {
        double vs = WorldStep.CreditValence(sim, kind, dev96);
        Witness(sim, action, kind, vs);
        return vs;
    }

    /// <summary>societyWitness(s, action, kind, vs) — stage on THIS buddy's events
    /// record the strongest nameable thing NEW in this round (cooldown dedupe),
    /// keeping the stronger same-round one.</summary>
    public static void Witness(Sim sim, int action, int kind, double vs)
    {
        World wd = sim != null ? sim.World : null;
        ValeShared v = wd != null ? wd.Shared : null;
        if (v == null) return;
        // The negated test drops NaN valence along with anything below LESSON_MIN, and only kinds
        // 0..19 are staged.
        if (!(Math.Abs(vs) >= LESSON_MIN) || kind < 0 || kind >= 20) return;
        SocState so = sim.Soc;
        // Within one round only a strictly stronger event replaces the staged one; a tie keeps the
        // first.
        if (so.EvRound == v.Round && !(Math.Abs(vs) > Math.Abs(so.EvVs))) return;
        // The same kind is not restaged until EVENT_COOLDOWN rounds have passed since it was last
        // staged; a different kind is staged at once.
        if (so.EvRound != v.Round && so.EvKind == kind && so.EvRound >= 0L
            && v.Round - so.EvRound < EVENT_COOLDOWN) return;
        so.EvRound = v.Round;
        so.EvAction = action;
        so.EvKind = kind;
        so.EvVs = vs;
    }

    /// <summary>The curator shows something at (x, y): staged as last round's event so
    /// the next sweep's watchers can learn it. Valence clamped to -1..1, position to
    /// 0..1.</summary>
    public static void CuratorShows(ValeShared v, int action, int kind, double vs, double x, double y)
    {
        if (v == null || kind < 0 || kind >= 20 || !Js.IsFinite(vs) || !Js.IsFinite(x) || !Js.IsFinite(y)) return;
        if (v.CuratorEv == null) v.CuratorEv = new CuratorEvent();
        CuratorEvent ce = v.CuratorEv;
        // Stamped as round Tick*4-1, which matches the sweep's prev = Round-1 only while Round
        // equals Tick*4.
        ce.Round = v.Tick * 4L - 1L;
        ce.Action = action;
        ce.Kind = kind;
        ce.Vs = vs < -1 ? -1 : vs > 1 ? 1 : vs;
        ce.X = Js.Clamp01(x);
        ce.Y = Js.Clamp01(y);
    }

    /// <summary>societyObserve(s,i) — the per-round sweep. Each buddy watches OTHER
    /// residents against THEIR frozen frame (v.Snap) and events (evRound == round-1),
    /// and learns from each one it sees. A curator event within watch distance is
    /// learned the same way.</summary>
    public static void Observe(ValeShared v, int i)
    {
        if (v == null || i < 0 || i >= v.Residents.Count) return;
        Sim me = v.Residents[i];
        if (me == null || !me.Alive || me.World == null) return;
        SocState so = me.Soc;
        // The pull countdown runs on every sweep, even when this buddy cannot watch, so a stale
        // pull still expires.
        if (so.PullTtl > 0)
        {
            so.PullTtl--;
            if (so.PullTtl == 0)
            {
                so.PullKind = -1;
                so.Pull = 0;
            }
        }
        // The buddy watches from its frozen snapshot, so everyone is judged against the same frame
        // whatever order the sweep runs in.
        if (v.Snap == null || i >= v.Snap.Length) return;
        NeighbourSnap s = v.Snap[i];
        // Sleeping or carried buddies learn nothing, but their pull still decays above.
        if (s == null || !s.Alive || s.Asleep || s.Carried) return;
        long prev = v.Round - 1L;
        double w = -1;
        for (int j = 0; j < v.Snap.Length; j++)
        {
            if (j == i) continue;
            NeighbourSnap o = v.Snap[j];
            // Only events staged exactly last round count; older or same-round events are skipped.
            if (o == null || o.EvRound != prev || !o.Alive || o.Carried) continue;
            if (!Sees(v.Span, s, o.X, o.Y)) continue;
            // SocialWeight is computed lazily, once, and only when a neighbour is actually seen; a
            // zero weight stops the whole sweep.
            if (w < 0)
            {
                w = SocialWeight(me);
                if (!(w > 0)) return;
            }
            Sim os = (j < v.Residents.Count) ? v.Residents[j] : null;
            Learn(me, j, os != null ? os.GenomeSeed : null, o.EvAction, o.EvKind, o.EvVs, w);
        }
        CuratorEvent ce = v.CuratorEv;
        // A curator event needs only distance, with no heading cone.
        if (ce != null && ce.Round == prev && World2D.DistU(v.Span, s.X, s.Y, ce.X, ce.Y) <= WATCH_U)
        {
            if (w < 0)
            {
                w = SocialWeight(me);
            }
            // The curator is teacher -1, so Learn bumps no bond and skips the first-lesson
            // milestone.
            if (w > 0) Learn(me, -1, CURATOR, ce.Action, ce.Kind, ce.Vs, w);
        }
    }

    /// <summary>Learn directly from a sign delivered by a known teacher.</summary>
    internal static void SeenThing(Sim r, int teacher, string seed, int kind, double vs)
    {
        if (r == null || !r.Alive) return;
        double w = SocialWeight(r);
        if (!(w > 0)) return;
        // Negative teachers are refused here, so this path never counts as a curator lesson.
        if (teacher < 0) return;
        // The action is always 1 on this path.
        Learn(r, teacher, seed, 1, kind, vs, w);
    }

    /// <summary>senses(me, x, y) — within watch distance and inside the heading's cone
    /// (cos ≥ WATCH_COS); an event on the watcher's own spot is always seen.</summary>
    public static bool Sees(double span, NeighbourSnap me, double x, double y)
    {
        if (!(World2D.DistU(span, me.X, me.Y, x, y) <= WATCH_U)) return false;
        double dx, dy;
        // When the offset has no direction (the watcher's own spot), the event is seen.
        if (!World2D.Unit(x - me.X, y - me.Y, out dx, out dy)) return true;
        // With WATCH_COS at 0.5 the cone is 60 degrees either side of the heading.
        return me.Hx * dx + me.Hy * dy >= WATCH_COS;
    }

    /// <summary>socialLearn(s, teacher) — (1) 0.12*w*vs added to this buddy's valence
    /// for the event's KIND, clamped to -1..1; (2) the matching action's winning
    /// decision edge nudged; (3) for a good event, an attention pull toward the kind,
    /// live for SOC_TTL bio units (a NEW pull REPLACES, never doubles). Then the lesson
    /// count, the teacher-list booking, the bond bump, and the ONE life line on the
    /// first lesson from another buddy.</summary>
    private static void Learn(Sim r, int teacher, string seed, int action, int kind, double vs, double w)
    {
        if (kind < 0 || kind >= 20 || !Js.IsFinite(vs)) return;
        SocState so = r.Soc;
        // A missing or wrong-length valence array is replaced with zeros, so earlier values are
        // lost.
        if (r.KindValence == null || r.KindValence.Length != 20) r.KindValence = new float[20];
        double old = r.KindValence[kind];
        if (!Js.IsFinite(old)) old = 0;
        // Example: w 0.5 and vs 0.8 add 0.048 to the old valence.
        double credit = old + 0.12 * w * vs;
        r.KindValence[kind] = (float)(credit < -1 ? -1 : credit > 1 ? 1 : credit);
        if (action >= 0 && action < Norvanor.ACTIONS.Length)
            NudgeDecision(r, action, 0.06 * LearnEnv(r) * SOC_ACT * w * vs);
        if (vs > 0)
        {
            double v = SOC_ATT * w * vs;
            double old2 = AttPull(r, so.PullKind);
            // A pull of the same kind is only replaced by one at least as strong as what remains
            // of it; another kind always replaces.
            if (so.PullKind != kind || v >= old2)
            {
                so.PullKind = kind;
                so.Pull = v;
                so.PullTtl = SOC_TTL;
            }
        }
        so.Lessons++;
        if (teacher < 0) so.FromCurator++;
        so.LastTeacher = teacher;
        so.LastKind = kind;
        so.LastAction = action;
        so.LastVs = vs;
        so.LastBio = r.Clocks.Bio;
        // A null seed is booked under the empty key, so every seedless teacher shares one entry.
        NoteTeacher(so, seed ?? "", kind, r.Clocks.Bio, MaxTeachers(r));
        if (teacher >= 0 && seed != null)
        {
            // A bond is only bumped for a real, seeded teacher.
            Friend f = World2DKin.Bump(r, seed, 2.0);
            if (f != null) f.Lessons++;
        }
        if (teacher >= 0 && !so.DidLesson)
        {
            so.DidLesson = true;
            WorldStep.LogLife(r, "milestone", "learned from another buddy");
        }
    }

    /// <summary>noteTeacher + recordTeacher — one entry per teacher ever held,
    /// updated in place, kinds OR'd; past the cap the stalest (lowest 'last') goes to
    /// make room.</summary>
    private static void NoteTeacher(SocState so, string seed, int kind, long bio, int cap)
    {
        List<Teacher> L = so.Teachers;
        for (int i = 0; i < L.Count; i++)
        {
            Teacher t = L[i];
            if (t.Seed != seed) continue;
            t.N++;
            // Kinds is a bitmask; kind stays below 20 here, so the shift fits in an int.
            t.Kinds |= (1 << kind);
            t.Last = bio;
            return;
        }
        if (L.Count >= cap)
        {
            int m = 0;
            // Drops the entry with the lowest Last; on a tie the earliest in the list goes.
            for (int i = 1; i < L.Count; i++) if (L[i].Last < L[m].Last) m = i;
            L.RemoveAt(m);
        }
        L.Add(new Teacher { Seed = seed, N = 1, Kinds = (1 << kind), First = bio, Last = bio });
    }

    /// <summary>The learning environment factor: life stage, critical window,
    /// plasticity and learning potential.</summary>
    internal static double LearnEnv(Sim sim)
    {
        // A stage index outside the table counts as a factor of 1.
        double stage = (sim.LifeStageIdx >= 0 && sim.LifeStageIdx < Norvanor.STAGE_LEARN.Length)
            ? Norvanor.STAGE_LEARN[sim.LifeStageIdx] : 1;
        // Example: stage 1, window 1, plasticity 0.5 and Lp 0.5 give 0.5 * 1.4 = 0.7.
        return stage * BrainStep.CritWindow(sim) * sim.Plasticity * (1 + 0.8 * sim.Lp);
    }

    /// <summary>adjustDecisionAction(s, action, amount) — the decision neuron for THIS
    /// action's slot with the strongest plastic input wins; its plastic, unpruned,
    /// attached edges move by amount scaled by their source, kept within 0..1.</summary>
    internal static void NudgeDecision(Sim sim, int action, double amount)
    {
        Brain g = sim.Brain;
        if (g == null || !Js.IsFinite(amount) || amount == 0) return;
        Lobe dec = g.Decision; if (dec == null || dec.Size <= 0) return;
        float[] N = sim.Neurons, D = sim.Dendrites;
        if (N == null || D == null) return;
        int best = -1; double bestV = -1; Repertoire rep = sim.Rep;
        // Decision units for an action repeat every rep.A units, starting at its slot.
        int slot = rep.SlotOf(action); if (slot < 0) return;
        for (int u = slot; u < dec.Size; u += rep.A)
        {
            int[] Inc = g.Incoming[dec.Offset + u];
            double vis = 0;
            for (int k = 0; k < Inc.Length; k++)
            {
                int e = Inc[k];
                // Only type-0 edges that are not loose count toward the winning unit's input.
                if (g.DType[e] != 0) continue;
                if (sim.Loose != null && sim.Loose[e] != 0) continue;
                vis += (double)N[g.DSrc[e]] * (double)D[e];
            }
            // bestV starts at -1, so a unit with zero input can still win.
            if (vis > bestV) { bestV = vis; best = dec.Offset + u; }
        }
        if (best < 0) return;
        foreach (int e in g.Incoming[best])
        {
            if (g.DPlastic[e] == 0) continue;
            if (sim.Pruned != null && sim.Pruned[e] != 0) continue;
            if (sim.Loose != null && sim.Loose[e] != 0) continue;
            // Each edge moves in proportion to its source's activity, 0..255 scaled to 0..1.
            double wv = D[e] + amount * (N[g.DSrc[e]] / 255.0);
            D[e] = (float)(wv < 0 ? 0 : (wv > 1 ? 1 : wv));
        }
    }

    /// <summary>The attention pull still felt for a kind: pull * ttl / SOC_TTL, 0 when
    /// the pull is for another kind or has run out.</summary>
    public static double AttPull(Sim sim, int kind)
    {
        SocState so = sim != null ? sim.Soc : null;
        // Returns 0 for a null sim, so it is only reached after a null check.
        if (so == null || so.PullKind < 0 || so.PullKind != kind || so.PullTtl <= 0) return 0;
        return so.Pull * so.PullTtl / (double)SOC_TTL;
    }
}

}

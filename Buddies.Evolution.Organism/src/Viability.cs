/*
 * Decides whether a diploid genome can make a life by running checks in a fixed order and stopping
 * at the first failure: expression with a cap on gene count, the kernel scan, shell compilation,
 * the brain connectivity check, and then ten single steps. Every failure fills the same
 * ViabilityResult through Fail with a code and a reason. An exception during expression,
 * compilation or stepping is caught and reported as ViabilityCode.Exception, with the exception's
 * type name and message. Life is set only on success.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism {
	/// The answer of `Viability.Check`.
	public sealed class ViabilityResult {
		public ViabilityCode Code;
		public int ExpressedGenes;
		public string Reason;
		public Genome Expressed;
		public Sim Life;
		public bool Ok { get { return Code == ViabilityCode.Ok; } }
	}
	/// <summary>
	/// The one codified answer to "can this DNA make a life?" — genome expressed and not too long, kernel
	/// present, shell compiled, no brain problem, and the life survives its first execution.
	/// </summary>
	public static class Viability {
		public const int FIRST_EXECUTION = 10;
		/// The lobes a viable kernel must produce.
		public static readonly string[] KERNEL_LOBES = {
			"stimulus", "noun", "verb", "drive", "attention", "perception", "episodic", "social", "novelty", "self", "decision",
		};
		public static ViabilityResult Check(DiploidGenome d) {
			var result = new ViabilityResult();
			Genome genome;
			try {
				List<Gene> genes = GeneExpression.ExpressGenes(d);
				result.ExpressedGenes = genes.Count;
				// The cap is checked before ToGenome, so an over-long list is never converted. For
				// example, 16385 genes fails with TooLong, and ExpressedGenes still records 16385.
				if (genes.Count > 16384) return Fail(result, ViabilityCode.TooLong, "genome too long: " + genes.Count + " expressed genes > Norvanor.MAX_GENES " + 16384);
				genome = GeneExpression.ToGenome(d, genes);
			} catch (Exception ex) {
				return Fail(result, ViabilityCode.Exception, "expression: " + Name(ex));
			}
			// Set before the kernel check, so every later failure still carries the expressed
			// genome.
			result.Expressed = genome;
			string missing = MissingKernel(genome);
			if (missing != null) return Fail(result, ViabilityCode.MissingKernel, "missing kernel gene: " + missing);
			Sim life;
			try {
				life = Sim.NewShell(genome, Rng.NormHex(d.Id));
			} catch (Exception ex) {
				return Fail(result, ViabilityCode.Exception, "compile: " + Name(ex));
			}
			string problem = BrainProblem(life.Brain);
			if (problem != null) return Fail(result, ViabilityCode.BrainNoCompile, problem);
			life.Diploid = d;
			try {
				// Ten separate one-step runs. An exception in any of them ends the check, and the
				// partly stepped life is not returned.
				for (int i = 0; i < FIRST_EXECUTION; i++) Step.Run(life, 1);
			} catch (Exception ex) {
				return Fail(result, ViabilityCode.Exception, "first execution: " + Name(ex));
			}
			// DeathCause may be null; the reason then ends in "?".
			if (!life.Alive) return Fail(result, ViabilityCode.Died, "died in its first execution: " + (life.DeathCause ?? "?"));
			result.Code = ViabilityCode.Ok;
			result.Life = life;
			return result;
		}
		/// The first kernel part the genome lacks, or null when it has them all. A body genome also
		/// needs the heart and the lungs.
		public static string MissingKernel(Genome g) {
			// One pass over the genes sets a flag for each requirement. The order of the returns
			// below decides which lack is reported, so a genome missing both organ 1 and the death
			// receptor reports organ 1.
			bool organ0 = false, organ1 = false, makesAtp = false, makesOxygen = false, deathReceptor = false;
			bool[] lobes = new bool[KERNEL_LOBES.Length];
			for (int i = 0; i < g.Genes.Count; i++) {
				Gene gene = g.Genes[i];
				switch (gene.Type) {
				case GeneType.Organ:
					if (gene.Id == 0) organ0 = true;
					if (gene.Id == 1) organ1 = true;
					break;
				case GeneType.Reaction:
					if (gene.Out == null) break;
					// A reaction counts when the first element of any of its outputs is 2.
					for (int k = 0; k < gene.Out.Length; k++) if (gene.Out[k][0] == 2) makesAtp = true;
					break;
				case GeneType.Emitter:
					if (gene.Chem == 5) makesOxygen = true;
					break;
				case GeneType.Receptor:
					if (gene.Locus == "death") deathReceptor = true;
					break;
				case GeneType.BrainLobe: {
					int at = Array.IndexOf(KERNEL_LOBES, gene.LobeId);
					if (at >= 0) lobes[at] = true;
					break;
				}
				case GeneType.MindLobe: {
					// An LKind of 24 or more is never looked up and marks no lobe. A kind whose
					// name is not a kernel lobe is ignored too.
					int at = gene.LKind < 24 ? Array.IndexOf(KERNEL_LOBES, MindGenome.KINDS[gene.LKind]) : -1;
					if (at >= 0) lobes[at] = true;
					break;
				}
				}
			}
			if (!organ0) return "organ 0";
			if (!organ1) return "organ 1";
			if (!makesAtp) return "respiration (no reaction makes ATP)";
			if (!makesOxygen) return "oxygen supply (no emitter makes OXYGEN)";
			if (!deathReceptor) return "the death receptor";
			// The heart and lungs are checked only for body genomes, and only after all the shared
			// parts are present.
			if (Body.IsBodyGenome(g)) {
				bool heart = false, lungs = false;
				for (int i = 0; i < g.Genes.Count; i++) {
					Gene gene = g.Genes[i];
					if (gene.Type != GeneType.Organ) continue;
					if (gene.Id == 5) heart = true;
					if (gene.Id == 6) lungs = true;
				}
				if (!heart) return "organ 5 (the heart)";
				if (!lungs) return "organ 6 (the lungs)";
			}
			// Missing lobes are reported in KERNEL_LOBES order.
			for (int i = 0; i < lobes.Length; i++) if (!lobes[i]) return "lobe " + KERNEL_LOBES[i];
			return null;
		}
		/// The connectivity checklist over a compiled brain: cells, no refusal, every kernel lobe with
		/// cells, a decision lobe, and at least one dendrite reaching it. Stops at the first problem.
		public static string BrainProblem(Brain b) {
			if (b == null || b.NeuronCount <= 0) return "brain: no cells";
			if (b.Refused != null) return b.Refused;
			for (int i = 0; i < KERNEL_LOBES.Length; i++) {
				Lobe lobe;
				// A lobe that exists but has no cells fails the same way as an absent one.
				if (!b.ById.TryGetValue(KERNEL_LOBES[i], out lobe) || lobe.Size <= 0) return "brain: lobe " + KERNEL_LOBES[i] + " got no cells";
			}
			Lobe decision = b.Decision;
			if (decision == null || decision.Size <= 0) return "brain: no decision lobe";
			bool reached = false;
			// A dendrite reaches the decision lobe when its destination lies in [Offset, Offset +
			// Size). With Offset 40 and Size 8, destinations 40 to 47 count.
			for (int i = 0; i < b.DendCount; i++) {
				int dst = b.DDst[i];
				if (dst >= decision.Offset && dst < decision.Offset + decision.Size) { reached = true; break; }
			}
			if (!reached) return "brain: nothing reaches the decision lobe";
			return null;
		}
		/// <summary>
		/// Returns the same result object, so fields set earlier stay with the failure.
		/// </summary>
		private static ViabilityResult Fail(ViabilityResult r, ViabilityCode c, string why) {
			r.Code = c;
			r.Reason = why;
			return r;
		}
		private static string Name(Exception e) {
			// Gives the type name, followed by the message in parentheses when the message is
			// non-empty.
			return e.GetType().Name + (string.IsNullOrEmpty(e.Message) ? "" : " (" + e.Message + ")");
		}
	}
}

/*
 * Turns a diploid genome, with two aligned copies of each of 20 chromosomes, into one flat list of
 * expressed genes and wraps that list as a Genome. Each aligned allele pair is resolved on its
 * own. Silent copies drop out, a large dominance gap picks one copy, matching shapes are averaged,
 * and differing shapes are both kept. The results are sorted into genome order. Open-type genes
 * are split off, chemical genes are rewritten as half-life genes, and genes in modules named by
 * the open genes are gated. The file also defines the gene, header and genome records these steps
 * fill in.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism {

public static class GeneExpression {
	/// <summary>
	/// The Dominance difference at which one allele wins outright: 70 against 38 gives 32, so only
	/// the first copy is expressed; 70 against 39 gives 31, so the pair falls through to averaging
	/// or to keeping both.
	/// </summary>
	public const int DOMINANCE_GAP = 32;

	public static Genome Express(DiploidGenome d) {
		return ToGenome(d, ExpressGenes(d));
	}

	/// <summary>
	/// Counts the final list, after chemical conversion, dropping of open genes and gating, so it
	/// can be smaller than the number of emitted alleles.
	/// </summary>
	public static int CountExpressed(DiploidGenome d) {
		return ExpressGenes(d).Count;
	}

	/// <summary>
	/// Throws rather than truncate when more than 16384 genes are expressed. The version is taken
	/// from the first flag that is true among Form (34), Mind (32) and Body (31), else 30, and the
	/// whole genome then goes through Genes.SanitizeGenome.
	/// </summary>
	internal static Genome ToGenome(DiploidGenome d,
			System.Collections.Generic.List<Gene> genes) {
		if (genes.Count > 16384) {
			throw new System.InvalidOperationException("the expressed genome has "
					+ genes.Count + " genes, more than Norvanor.MAX_GENES (" + 16384
					+ ") -- raise the cap; genes are never dropped silently");
		}
		return Genes.SanitizeGenome(new Genome {
			Meta = new GenomeMeta {
				GenomeVersion = d.Form ? 34
						: d.Mind ? 32
						: d.Body ? 31 : 30,
				SeedHex = Rng.NormHex(d.Id),
				Species = "Vivarium-B",
				Sex = d.Sex
			},
			Genes = genes
		});
	}

	public static List<Gene> ExpressGenes(DiploidGenome d) {
		List<Gene> _open;
		return ExpressAll(d, out _open);
	}
	/// <summary>
	/// Runs the full expression pass only to return the open-type genes in genome order, untouched
	/// by the later conversion and gating.
	/// </summary>
	public static List<Gene> ExpressOpen(DiploidGenome d) {
		List<Gene> o;
		ExpressAll(d, out o);
		return o;
	}

	private static List<Gene> ExpressAll(DiploidGenome d, out List<Gene> open) {
		var outs = new List<Out>(320);
		var pos = new List<AlignedPos>(80);
		// Index 0 of Homologs is treated as maternal (side 0) and index 1 as paternal (side 1); a
		// missing chromosome passes a null gene list to Meiosis.Align.
		for (int c = 0; c < 20; c++) {
			Chromosome maternal = d.Homologs[0][c];
			Chromosome paternal = d.Homologs[1][c];
			// The aligned-position buffer is reused across chromosomes, so it must be cleared
			// before each Align call.
			pos.Clear();
			Meiosis.Align(maternal != null ? maternal.Genes : null,
					paternal != null ? paternal.Genes : null, pos);
			for (int i = 0; i < pos.Count; i++) {
				ExpressLocus(pos[i].A, pos[i].B, outs);
			}
		}
		// Genome order: slot, then locus, maternal before paternal.
		outs.Sort(CMP);
		// Collected after sorting, so the open genes keep genome order.
		open = new List<Gene>();
		for (int i = 0; i < outs.Count; i++) {
			if (OpenGenes.Is(outs[i].Gene.Type)) {
				open.Add(outs[i].Gene);
			}
		}
		Dictionary<int, List<int[]>> switches =
				open.Count > 0 ? OpenGenes.SwitchesOf(open) : null;
		var list = new List<Gene>(outs.Count);
		for (int i = 0; i < outs.Count; i++) {
			Gene g = outs[i].Gene;
			// A chemical gene is sanitized to a chem id in p[0] and a half-life in p[1]. A
			// non-positive half-life drops the gene; otherwise it becomes a HalfLife gene that
			// keeps only the header and those two values.
			if (g.Type == GeneType.Chemical) {
				int[] p =
						OpenGenes.Sanitize(GeneType.Chemical, g.Vals);
				if (p[1] <= 0) {
					continue;
				}
				g = new Gene {
						Type = GeneType.HalfLife,
						Header = g.Header,
						Chem = p[0],
						HalfLife = p[1],
				};
			} else if (OpenGenes.Is(g.Type)) {
				continue;
			}
			// Gating only applies to genes with a positive Module that has an entry in the map;
			// Gate may return null, which removes the gene.
			if (switches != null
					&& g.Header.Module > 0
					&& switches.TryGetValue(g.Header.Module, out List<int[]> seg)) {
				g = OpenGenes.Gate(g, seg, d.Sex);
				if (g == null) {
					continue;
				}
			}
			list.Add(g);
		}
		return list;
	}

	/// <summary>
	/// Describes in words how a pair would be resolved, using the same silence, form-blend and
	/// dominance-gap tests as ExpressLocus. It has no variator or MHC branches, so those pairs get
	/// the dominance-based wording. One silent copy plus one missing copy reads as "silent (one
	/// copy)".
	/// </summary>
	public static string Explain(Allele a, Allele b) {
		bool amat = a != null && !a.Silent;
		bool bmat = b != null && !b.Silent;
		if (!amat && !bmat) {
			return (a != null && b != null)
					? "silent (both copies)" : "silent (one copy)";
		}
		if (amat && b == null) {
			return "maternal (hemizygous)";
		}
		if (bmat && a == null) {
			return "paternal (hemizygous)";
		}
		if (amat && !bmat) {
			return "maternal (the paternal copy is silent)";
		}
		if (bmat && !amat) {
			return "paternal (the maternal copy is silent)";
		}
		int dom = a.Dominance - b.Dominance;
		if (a.Gene.Type == GeneType.Form && SameShape(a.Gene, b.Gene)) {
			return (dom >= 0 ? "maternal" : "paternal")
					+ " looks, numbers averaged (a form gene always blends)";
		}
		if (dom >= DOMINANCE_GAP) {
			return "maternal (dominant)";
		}
		if (-dom >= DOMINANCE_GAP) {
			return "paternal (dominant)";
		}
		if (!SameShape(a.Gene, b.Gene)) {
			return "codominant, different shape (both: dosage)";
		}
		return "codominant (one gene, averaged)";
	}

	/// <summary>
	/// The order of tests matters. A single expressed copy is used alone. Two variators always
	/// merge with a as base. MHC genes of different shape are both kept. A same-shaped form pair
	/// blends even across a large dominance gap. After those come the gap test, then averaging of
	/// same shapes, and last, both copies kept. Merged results are filed under a's slot and locus
	/// as side 0.
	/// </summary>
	private static void ExpressLocus(Allele a, Allele b, List<Out> outs) {
		bool amat = a != null && !a.Silent;
		bool bmat = b != null && !b.Silent;
		if (!amat && !bmat) {
			return;
		}
		if (amat && !bmat) {
			Emit(outs, a, 0, Allele.CopyGene(a.Gene));
			return;
		}
		if (bmat && !amat) {
			Emit(outs, b, 1, Allele.CopyGene(b.Gene));
			return;
		}
		if (a.Gene.Type == GeneType.Variator && b.Gene.Type == GeneType.Variator) {
			Emit(outs, a, 0, Merge(a.Gene, b.Gene));
			return;
		}
		if (a.Gene.Type == GeneType.Mhc && b.Gene.Type == GeneType.Mhc
				&& !SameShape(a.Gene, b.Gene)) {
			Emit(outs, a, 0, Allele.CopyGene(a.Gene));
			Emit(outs, b, 1, Allele.CopyGene(b.Gene));
			return;
		}
		int dom =
				a.Dominance - b.Dominance;
		if (a.Gene.Type == GeneType.Form && SameShape(a.Gene, b.Gene)) {
			Emit(outs, a, 0, a.Dominance >= b.Dominance ? Merge(a.Gene, b.Gene) : Merge(b.Gene, a.Gene));
			return;
		}
		if (dom >= DOMINANCE_GAP) {
			Emit(outs, a, 0, Allele.CopyGene(a.Gene));
			return;
		}
		if (-dom >= DOMINANCE_GAP) {
			Emit(outs, b, 1, Allele.CopyGene(b.Gene));
			return;
		}
		if (SameShape(a.Gene, b.Gene)) {
			bool aDominant = a.Dominance >= b.Dominance;
			Emit(outs, a, 0, aDominant ? Merge(a.Gene, b.Gene) : Merge(b.Gene, a.Gene));
			return;
		}
		Emit(outs, a, 0, Allele.CopyGene(a.Gene));
		Emit(outs, b, 1, Allele.CopyGene(b.Gene));
	}

	/// <summary>
	/// Clears Hid and HidEarly on the copied or merged gene. It records the source allele's slot
	/// and locus plus the side, which are the keys the sort uses.
	/// </summary>
	private static void Emit(List<Out> outs, Allele src, int side, Gene g) {
		g.Hid = 0; g.HidEarly = false;
		outs.Add(new Out { Slot = src.Slot, Locus = src.Locus, Side = side, Gene = g });
	}

	/// <summary>
	/// Shape means the identifying fields that must match before two alleles count as one gene to
	/// average. For example, two HalfLife genes for chem 5 match whatever their half-lives. Nulls,
	/// differing types and unlisted types return false, so such pairs are never merged.
	/// </summary>
	public static bool SameShape(Gene a, Gene b) {
		if (a == null || b == null || a.Type != b.Type) {
			return false;
		}
		switch (a.Type) {
			case GeneType.HalfLife:
			case GeneType.InitialConcentration:
			case GeneType.Diffusible:
				return a.Chem == b.Chem;
			case GeneType.Reaction:
				return a.Enz == b.Enz && SameChems(a.In, b.In)
						&& SameChems(a.Out, b.Out);
			case GeneType.Emitter:
			case GeneType.Receptor:
				return a.Chem == b.Chem
						&& string.CompareOrdinal(a.Locus, b.Locus) == 0;
			case GeneType.BrainLobe:
				return string.CompareOrdinal(a.LobeId, b.LobeId) == 0;
			case GeneType.BrainTract:
				return string.CompareOrdinal(a.Src, b.Src) == 0
						&& string.CompareOrdinal(a.Dst, b.Dst) == 0;
			case GeneType.Instinct:
				return string.CompareOrdinal(a.Lobe, b.Lobe) == 0
						&& a.Action == b.Action && a.Chem == b.Chem;
			case GeneType.Organ:
				return a.Id == b.Id;
			case GeneType.Appearance:
				return string.CompareOrdinal(a.Part, b.Part) == 0;

			case GeneType.Effector:
				return a.Action == b.Action && a.Tf == b.Tf && a.Dial == b.Dial
						&& string.CompareOrdinal(a.Src, b.Src) == 0
						&& string.CompareOrdinal(a.Dst, b.Dst) == 0;
			case GeneType.Differentiator:
			case GeneType.Ratchet:
				return a.Chem == b.Chem && a.OutChem == b.OutChem;
			case GeneType.Stimulus:
				return a.Stim == b.Stim && a.Chem == b.Chem;
			case GeneType.Drive:
				return a.Chem == b.Chem;
			case GeneType.Act:
				return a.Action == b.Action;

			case GeneType.Mhc:
				return a.Id == b.Id && a.Value == b.Value;

			case GeneType.MindLobe:
				return a.Inst == b.Inst;
			case GeneType.MindTract:
				return a.SrcInst == b.SrcInst && a.DstInst == b.DstInst;

			case GeneType.Reflex:
			case GeneType.SleepInstinct:
			case GeneType.Detector:
			case GeneType.Voice:
			case GeneType.Form:
			case GeneType.Chemical:
			case GeneType.Variator:
			case GeneType.Switch:
				return MindBehave.SameShape(a, b);
			case GeneType.Nociceptor:
			case GeneType.Nature:
			case GeneType.Colony:
			case GeneType.Routine:
			case GeneType.Material:
				return MindBehave.SameShape(a, b);
			default:
				return false;
		}
	}

	/// <summary>
	/// Compares only each entry's chem id at index 0, in order, and ignores amounts; null and empty
	/// arrays count as equal. Merge relies on the equal lengths when it indexes both arrays by the
	/// merged gene's length.
	/// </summary>
	private static bool SameChems(int[][] x, int[][] y) {
		int n1 = x == null ? 0 : x.Length, n2 = y == null ? 0 : y.Length;
		if (n1 != n2) {
			return false;
		}
		for (int i = 0; i < n1; i++) {
			if (x[i][0] != y[i][0]) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Rounds an odd sum toward baseV. Avg(4, 3) gives 7 &gt;&gt; 1 = 3, bumped to 4; Avg(3, 4)
	/// stays 3. The arithmetic shift floors negatives: Avg(-1, -2) gives -2, bumped to -1.
	/// </summary>
	public static int Avg(int baseV, int other) {
		int s = baseV + other;
		int r = s >> 1;
		if ((s & 1) != 0 && baseV > other) {
			r++;
		}
		return r;
	}

	/// <summary>
	/// The sum is shifted by 254, which is even, so rounding follows the same rule: AvgS(-3, 4) is
	/// Avg(124, 131) = 127, minus 127 = 0.
	/// </summary>
	public static int AvgS(int baseV, int other) {
		return Avg(baseV + 127, other + 127) - 127;
	}
	/// <summary>
	/// Takes the midpoint along the shorter arc of the 360 ring. For 350 and 10, d = 20, so the
	/// result is 360 mod 360 = 0. For 10 and 350, d = 340 becomes -20, giving 0. Exactly 180 apart
	/// moves up from the base: 0 and 180 give 90.
	/// </summary>
	public static int AvgHue(int baseV, int other) {
		int d = ((other - baseV) % 360 + 360) % 360;
		if (d > 180) {
			d -= 360; // the near way on the ring.
		}
		return ((baseV + d / 2) % 360 + 360) % 360;
	}

	/// <summary>
	/// Starts from a copy of b, so identity fields and any field not averaged come from b; o only
	/// supplies values to average. Types with no case here, such as Mhc, return a plain copy of b.
	/// </summary>
	public static Gene Merge(Gene b, Gene o) {
		Gene m = Allele.CopyGene(b);
		// The cis level is averaged only when both headers carry a cis condition with the same tf
		// and op; otherwise b's condition is kept unchanged.
		if (b.Header.HasCis && o.Header.HasCis
				&& b.Header.Cis.Tf == o.Header.Cis.Tf && b.Header.Cis.Op == o.Header.Cis.Op) {
			m.Header.Cis = new CisCondition(
					b.Header.Cis.Tf, b.Header.Cis.Op,
					Avg(b.Header.Cis.Level, o.Header.Cis.Level));
		}
		switch (b.Type) {
		case GeneType.HalfLife:
			m.HalfLife = Avg(b.HalfLife, o.HalfLife); break;
		case GeneType.InitialConcentration:
			m.Value = Avg(b.Value, o.Value); break;
		case GeneType.Reaction:
			for (int i = 0; i < m.In.Length; i++) {
				m.In[i][1] = Avg(b.In[i][1], o.In[i][1]);
			}
			for (int i = 0; i < m.Out.Length; i++) {
				m.Out[i][1] = Avg(b.Out[i][1], o.Out[i][1]);
			}
			m.Rate = Avg(b.Rate, o.Rate); break;
		case GeneType.Emitter:
			m.Gain = Avg(b.Gain, o.Gain);
			m.Threshold = Avg(b.Threshold, o.Threshold);
			break;
		case GeneType.Receptor:
			m.Threshold = Avg(b.Threshold, o.Threshold);
			m.Nominal = Avg(b.Nominal, o.Nominal);
			m.Gain = Avg(b.Gain, o.Gain); break;
		case GeneType.BrainLobe:
			m.W = Avg(b.W, o.W); m.H = Avg(b.H, o.H);
			MergeRule(m, o); break;
		case GeneType.BrainTract:
			m.FanIn = Avg(b.FanIn, o.FanIn);
			MergeRule(m, o); break;
		case GeneType.Instinct:
			m.Cell = Avg(b.Cell, o.Cell);
			m.Amount = Avg(b.Amount, o.Amount); break;
		case GeneType.Organ:
			m.LifeForce = Avg(b.LifeForce, o.LifeForce);
			m.AtpDamage = Avg(b.AtpDamage, o.AtpDamage);
			m.ClockRate = Avg(b.ClockRate, o.ClockRate);
			break;
		case GeneType.Appearance:
			m.Hue = AvgHue(b.Hue, o.Hue);
			m.Value = Avg(b.Value, o.Value);
			m.Pose = Avg(b.Pose, o.Pose);
			break;
		case GeneType.Effector:
			m.Threshold = Avg(b.Threshold, o.Threshold);
			m.Amount = Avg(b.Amount, o.Amount);
			m.Budget = Avg(b.Budget, o.Budget);
			MergeRule(m, o);
			break;
		case GeneType.Differentiator:
			m.Gain = Avg(b.Gain, o.Gain);
			break;
		case GeneType.Ratchet:
			m.Rate = Avg(b.Rate, o.Rate);
			break;
		case GeneType.Diffusible:
			m.Rate = Avg(b.Rate, o.Rate);
			break;
		case GeneType.Stimulus:
			m.Amount = Avg(b.Amount, o.Amount);
			m.Verdict = Avg(b.Verdict, o.Verdict);
			break;
		case GeneType.Drive:
		case GeneType.Act:
			m.Gain = Avg(b.Gain, o.Gain);
			break;

		case GeneType.MindLobe:
			m.W = Avg(b.W, o.W);
			m.H = Avg(b.H, o.H);
			m.PosX = AvgS(b.PosX, o.PosX);
			m.PosY = AvgS(b.PosY, o.PosY);
			m.PosZ = AvgS(b.PosZ, o.PosZ);
			MergeRule(m, o);
			m.Learn = MindLearn.Merge(b.Learn, o.Learn);
			break;
		case GeneType.MindTract:
			m.FanIn = Avg(b.FanIn, o.FanIn);
			m.Init = Avg(b.Init, o.Init);
			MergeRule(m, o);
			break;
		case GeneType.Reflex:
		case GeneType.SleepInstinct:
		case GeneType.Detector:
		case GeneType.Voice:
		case GeneType.Form:
		case GeneType.Chemical:
		case GeneType.Variator:
		case GeneType.Switch:
			// For these types the packed Vals array is merged by MindBehave according to the type.
			m.Vals = MindBehave.Merge(b.Type, b.Vals, o.Vals);
			break;
		case GeneType.Nociceptor:
		case GeneType.Nature:
		case GeneType.Colony:
		case GeneType.Routine:
		case GeneType.Material:
			m.Vals = MindBehave.Merge(b.Type, b.Vals, o.Vals);
			break;
		}
		return m;
	}

	/// <summary>
	/// Averages rule arguments only when both rules exist, have equal length and list the same ops
	/// in the same order; otherwise m keeps the base rule as copied.
	/// </summary>
	private static void MergeRule(Gene m, Gene o) {
		if (m.SvRule == null || o.SvRule == null || m.SvRule.Length != o.SvRule.Length) {
			return;
		}
		for (int i = 0; i < m.SvRule.Length; i++) {
			if (m.SvRule[i].Op != o.SvRule[i].Op) {
				return;
			}
		}
		for (int i = 0; i < m.SvRule.Length; i++) {
			m.SvRule[i] = new SvStep(m.SvRule[i].Op,
					Avg(m.SvRule[i].Arg, o.SvRule[i].Arg));
		}
	}

	private static readonly OutCmp CMP = new OutCmp();

	/// <summary>
	/// List.Sort is not stable, so the full key of slot, locus and side fixes the order; entries
	/// equal on all three may come out in either order.
	/// </summary>
	private sealed class OutCmp : System.Collections.Generic.IComparer<Out> {
		public int Compare(Out x, Out y) {
			if (x.Slot != y.Slot) { return x.Slot < y.Slot ? -1 : 1; }
			if (x.Locus != y.Locus) { return x.Locus < y.Locus ? -1 : 1; }
			return x.Side.CompareTo(y.Side); // maternal (0) BEFORE paternal.
		}
	}

	private struct Out {
		public int Slot;
		public ulong Locus;
		public int Side;
		public Gene Gene;
	}
}

/// <summary>
/// A condition given as tf, op and level; Merge averages only Level, and only when tf and op agree.
/// </summary>
public struct CisCondition {
	public int Tf;
	public int Op;

	public int Level;
	public CisCondition(int tf, int op, int level) {
		Tf = tf; Op = op; Level = level;
	}
}

public sealed class GeneHeader {
	public int Organ;

	public bool MutPoint;
	public bool MutDup;
	public bool MutCut;

	public bool HasCis;
	public CisCondition Cis;
	public string Scope;

	public int Module;
	/// <summary>
	/// A null stages array becomes the wildcard; point mutation is switched on, and duplication and
	/// cut are switched off.
	/// </summary>
	public static GeneHeader Mk(string[] stages, int organ = 0) {
		GeneHeader h = new GeneHeader();
		h.Stages = stages ?? new string[] { "*" };
		h.Sex = "*";
		h.Organ = organ;
		h.MutPoint = true; h.MutDup = false; h.MutCut = false;
		return h;
	}

	/// <summary>
	/// Changes this header in place and returns it, so calls can be chained after Mk.
	/// </summary>
	public GeneHeader WithCis(int tf, int op, int level) {
		HasCis = true;
		Cis = new CisCondition(tf, op, level);
		return this;
	}
	public GeneHeader WithScope(string s) {
		Scope = s; return this;
	}

	public string[] Stages = new string[] { "*" };
	public string Sex = "*";
}

/// <summary>
/// One flat record for every gene type; Type decides which fields SameShape compares and which
/// fields Merge averages.
/// </summary>
public sealed class Gene {
	public GeneType Type;
	public GeneHeader Header = GeneHeader.Mk(null, 0);
	public string Mode = "analog";
	public int Hid;         public bool HidEarly;

	public int Chem;
	public int HalfLife;
	public int Value;
	public int[][] In;
	public int[][] Out;
	public int Rate;
	public int Enz;
	public string Locus;
	public int Gain;
	public int Threshold;
	public bool FlagReset;
	public bool FlagInvert;
	public bool FlagClear;
	public int Nominal;
	public bool Reduces;

	public string LobeId;
	public int W;
	public int H;
	public bool Wta;
	public SvStep[] SvRule;
	public string Src;
	public string Dst;
	public int Kind;
	public int FanIn;
	public bool Plastic;

	public string Lobe;
	public int Cell;
	public int Action;
	public int Amount;

	public int Id;
	public int LifeForce;
	public int AtpDamage;
	public int ClockRate;
	public string Part;
	public int Hue;
	public int Pose;

	public int Tf;
	public int Budget;
	public int Dial;
	public int Grad;
	public int OutChem;
	public int Dir;
	public int Stim;
	public int Vary;
	public int Verdict;

	public int Inst;
	public int LKind;
	public int Role;

	public int PosX, PosY, PosZ;
	public int Parent;
	public int BornGen;
	public int SrcInst;
	public int DstInst;
	public int Init;

	public int[] Learn;
	public int[] Vals;

	/// <summary>
	/// Looks up the name by the enum's integer value, so GENE_TYPES must follow the enum order.
	/// </summary>
	public string TypeName { get { return Norvanor.GENE_TYPES[(int)Type]; } }
}

/// <summary>
/// These are defaults; ToGenome replaces the version, seed, species and sex, and leaves HidNext at
/// 0.
/// </summary>
public sealed class GenomeMeta {
	public int HidNext;
	public int GenomeVersion = 22;
	public string SeedHex = "";
	public string Species = "Vivarium-A";
	public string Sex = "F";
}

public sealed class Genome {
	public GenomeMeta Meta = new GenomeMeta();
	public List<Gene> Genes = new List<Gene>();
}
}

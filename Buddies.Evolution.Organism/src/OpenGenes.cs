/*
 * Treats chemical, variator and switch genes as fixed-length int arrays whose slots are named by
 * the C_, V_ and S_ indexes, each slot with a range and a default. Sanitize fits any array to that
 * shape, and mutation (Point, Jump), homolog pairing (SameShape, Merge) and the readers all depend
 * on it. ConfigFor turns a parent's variator into a MutationConfig, Gate applies switches to
 * expressed genes, and ChemTable and FounderBlock build the chemical table and the founder genes.
 * Multipliers are stored as log16 values that Mult decodes.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
	public static class OpenGenes
	{
		// ---- 化学物質のプロパティ --------------------------------------------
		public const int C_ID = 0;
		public const int C_HL = 1;
		public const int C_ENERGY = 2;
		public const int C_TOX_ORGAN = 3;   // 64 = 毒性なし
		public const int C_HARM = 4;
		public const int C_CLASS = 5;
		public const int C_TRAVEL = 6;      // 0 = 血流乗り, 1 = 局所
		public const int C_TASTE = 7;
		public const int C_N = 8;

		public const int CLASS_NONE = 0;
		public const int CLASS_NUTRIENT = 1;
		public const int CLASS_HORMONE = 2;
		public const int CLASS_TRANSMITTER = 3;
		public const int CLASS_IMMUNE = 4;
		public const int CLASS_PHEROMONE = 5;
		public const int CLASS_TOXIN = 6;
		public const int CLASS_MEDICINE = 7;
		public const int CLASS_CELL = 8;
		public const int CLASS_DRIVE = 9;
		public const int N_CLASS = 10;

		public const int TASTE_NONE = 0;
		public const int TASTE_BITTER = 1;
		public const int TASTE_SWEET = 2;
		public const int TASTE_SALT = 3;
		public const int TASTE_SOUR = 4;
		public const int N_TASTE = 5;

		// ---- チャネルの配列 ---------------------------------------------------
		public const int FIXED_CHEMS = 16;

		public const int V_LAMBDA = 0;  // lambda x 16 の対数, 48 = 1.0
		public const int V_POINT = 1;
		public const int V_SWITCH = 2;
		public const int V_DUP = 3;
		public const int V_CUT = 4;
		public const int V_JUMP = 5;
		public const int V_ROUTINE = 6;
		public const int V_XMIN = 7;    // 1..4
		public const int V_XMAX = 8;    // xmin..4
		public const int V_UNEQ = 9;    // /10000
		public const int V_LOBE = 10;   // 対数, 48 = 1.0
		public const int V_STEPMIN = 11; // /1000 値 の点変異幅
		public const int V_STEPMAX = 12; // /1000
		public const int V_N = 13;

		/// <summary>
		/// 48 stands for a factor of 1, and each 16 steps doubles or halves it, so 0 to 96 covers
		/// 1/8 to 8.
		/// </summary>
		public const int LOG_ONE = 48;
		public const int LOG_MAX = 96;        // 6 オクターブ

		// ---- 制御冊子 ---------------------------------------------------------
		public const int S_MODULE = 0;
		public const int S_INPUT = 1;
		public const int S_ARG = 2;
		public const int S_LEVEL = 3;
		public const int S_EFFECT = 4;
		public const int S_GAIN = 5;
		public const int S_N = 6;

		public const int IN_ALWAYS = 0;
		public const int IN_SEX = 1;
		public const int IN_STAGE = 2;
		public const int IN_CHEM_ABOVE = 3;
		public const int IN_CHEM_BELOW = 4;
		public const int N_INPUT = 5;

		public const int EF_ON = 0;
		public const int EF_OFF = 1;
		public const int EF_SCALE = 2;
		public const int N_EFFECT = 3;

		// ---- 点変異の量 ---------------------------------------------------------
		public const int FIDELITY_PERMILLE_PER_HALVING = 50;

		// ---- 予約域 -------------------------------------------------------------
		public const int SLOT_VARIATOR = 600;
		public const int SLOT_CHEMS = 601;
		public const int CHEMS_LAST = 999;

		public static readonly string[] CLASS_NAMES = { "none", "nutrient", "hormone", "transmitter", "immune signal", "pheromone", "toxin", "medicine", "the cell's own", "drive" };
		public static readonly string[] TASTE_NAMES = { "none", "bitter", "sweet", "salt", "sour" };
		public static readonly string[] INPUT_NAMES = { "always", "sex", "stage", "chemical above", "chemical below" };
		public static readonly string[] EFFECT_NAMES = { "on", "off", "scale" };

		/// <summary>
		/// The V_ defaults in index order. Default reads them for missing slots, and FounderBlock
		/// clones the array for the founders' variator.
		/// </summary>
		public static readonly int[] VARIATOR_DEFAULT = { 48, 8500, 1000, 200, 200, 100, 100, 1, 2, 100, 48, 50, 150 };

		// ====================================================================
		// 判定
		// ====================================================================

		public static bool Is(GeneType t) { return t == GeneType.Chemical || t == GeneType.Variator || t == GeneType.Switch; }

		public static int LenOf(GeneType t)
		{
			switch (t)
			{
				case GeneType.Chemical: return C_N;
				case GeneType.Variator: return V_N;
				case GeneType.Switch: return S_N;
				default: return 0;
			}
		}

		/// <summary>
		/// Any slot not named below keeps the range 0 to 255. Switch gain tops out just under four
		/// times the unit of 256.
		/// </summary>
		public static void Range(GeneType t, int i, out int lo, out int hi)
		{
			lo = 0; hi = 255;
			if (t == GeneType.Chemical)
			{
				if (i == C_ID) hi = 511;
				else if (i == C_HL) hi = 65535;
				else if (i == C_TOX_ORGAN) hi = 64;
				else if (i == C_CLASS) hi = 9;
				else if (i == C_TRAVEL) hi = 1;
				else if (i == C_TASTE) hi = 4;
			}
			else if (t == GeneType.Variator)
			{
				if (i == V_LAMBDA || i == V_LOBE) hi = LOG_MAX;
				else if (i >= V_POINT && i <= V_ROUTINE) hi = 10000;
				else if (i == V_XMIN || i == V_XMAX) { lo = 1; hi = 4; }
				else if (i == V_UNEQ) hi = 10000;
				else if (i == V_STEPMIN || i == V_STEPMAX) { lo = 1; hi = 1000; }
			}
			else if (t == GeneType.Switch)
			{
				if (i == S_MODULE) { lo = 1; hi = 255; }
				else if (i == S_INPUT) hi = N_INPUT - 1;
				else if (i == S_ARG) hi = 463;
				else if (i == S_EFFECT) hi = N_EFFECT - 1;
				else if (i == S_GAIN) hi = 1023;
			}
		}

		/// <summary>
		/// Fills missing slots: a chemical gets no toxic organ (64), and a switch gets module 1 and
		/// gain 256, a factor of 1.
		/// </summary>
		static int Default(GeneType t, int i)
		{
			if (t == GeneType.Chemical) return i == C_TOX_ORGAN ? 64 : 0;
			if (t == GeneType.Variator) return VARIATOR_DEFAULT[i];
			if (t == GeneType.Switch) return (i == S_GAIN) ? 256 : (i == S_MODULE ? 1 : 0);
			return 0;
		}

		/// <summary>
		/// Always returns a new array of LenOf(t) values, which is empty for other types. Gaps are
		/// filled from Default, each value is clamped with a trace, and extra values are dropped.
		/// Clamping comes before the swap, so a variator with xmin 4 and xmax 2 becomes 2 and 4.
		/// </summary>
		public static int[] Sanitize(GeneType t, int[] v)
		{
			int len = LenOf(t);
			int[] o = new int[len];
			for (int i = 0; i < len; i++)
			{
				int lo, hi;
				int d = v != null && i < v.Length ? v[i] : Default(t, i);
				Range(t, i, out lo, out hi);
				if (d < lo || d > hi)
				{
					MindTrace.Hit(null, Norvanor.GENE_TYPES[(int)t] + " value " + i + " held at its range (" + d + ")");
					d = d < lo ? lo : hi;
				}
				o[i] = d;
			}
			if (t == GeneType.Variator)
			{
				if (o[V_XMIN] > o[V_XMAX]) { int a = o[V_XMIN]; o[V_XMIN] = o[V_XMAX]; o[V_XMAX] = a; }
				if (o[V_STEPMIN] > o[V_STEPMAX]) { int a = o[V_STEPMIN]; o[V_STEPMIN] = o[V_STEPMAX]; o[V_STEPMAX] = a; }
			}
			return o;
		}

		// ---- 対合 -------------------------------------------------------------

		public static bool SameShape(Gene a, Gene b)
		{
			// Chemicals pair by id, every variator pairs with any variator, and switches pair by
			// module, input and arg; other types never pair. a must not be null.
			if (b == null || a.Type != b.Type) return false;
			int[] x = a.Vals, y = b.Vals;
			if (x == null || y == null || x.Length != y.Length) return false;
			if (a.Type == GeneType.Chemical) return x[C_ID] == y[C_ID];
			if (a.Type == GeneType.Variator) return true;
			return a.Type == GeneType.Switch && x[S_MODULE] == y[S_MODULE] && x[S_INPUT] == y[S_INPUT] && x[S_ARG] == y[S_ARG];
		}

		/// <summary>
		/// Builds a new array from b, averaging some slots with o. A null b gives a copy of o, a
		/// null or different-length o gives a copy of b, and other types get a plain copy of b.
		/// </summary>
		public static int[] Merge(GeneType t, int[] b, int[] o)
		{
			if (b == null) return o != null ? (int[])o.Clone() : null;
			int[] r = (int[])b.Clone();
			if (o == null || o.Length != b.Length) return r;
			if (t == GeneType.Chemical)
			{
				int[] avg = { C_HL, C_ENERGY, C_HARM };
				for (int k = 0; k < avg.Length; k++) r[avg[k]] = GeneExpression.Avg(b[avg[k]], o[avg[k]]);
				// A half-life of 0 means none, so if either side has 0, b's half-life is kept
				// without averaging.
				if (b[C_HL] == 0 || o[C_HL] == 0) r[C_HL] = b[C_HL];
			}
			else if (t == GeneType.Variator)
			{
				for (int i = 0; i < V_N; i++) r[i] = GeneExpression.Avg(b[i], o[i]);
				r = Sanitize(t, r);
			}
			else if (t == GeneType.Switch)
			{
				// Module, input, arg and effect come from b alone.
				r[S_LEVEL] = GeneExpression.Avg(b[S_LEVEL], o[S_LEVEL]);
				r[S_GAIN] = GeneExpression.Avg(b[S_GAIN], o[S_GAIN]);
			}
			return r;
		}

		/// <summary>
		/// Changes one weighted-random slot in place and records it; entries doubled in the tables
		/// below make half-life, lambda and level likelier picks. Class, taste and effect are
		/// categories and jump to another in-range value. Other slots move by a stepAbs step, sized
		/// on the current value for chemicals and gain and on the range width otherwise, and given
		/// the allele's Degree.
		/// </summary>
		internal static void Point(Allele a, GeneRng rng, Func<long, int, int> stepAbs, MutationRecord rec)
		{
			Gene g = a.Gene;
			if (g.Vals == null || g.Vals.Length != LenOf(g.Type)) g.Vals = Sanitize(g.Type, g.Vals);
			int[] v = g.Vals;
			int field;
			bool set = false;
			if (g.Type == GeneType.Chemical)
			{
				int[] w = { C_HL, C_HL, C_ENERGY, C_HARM, C_CLASS, C_TASTE };
				field = w[rng.Below(w.Length)];
				set = field == C_CLASS || field == C_TASTE;
			}
			else if (g.Type == GeneType.Variator)
			{
				int[] w = { V_LAMBDA, V_LAMBDA, V_POINT, V_SWITCH, V_DUP, V_CUT, V_JUMP, V_ROUTINE, V_XMIN, V_XMAX, V_UNEQ, V_LOBE, V_STEPMIN, V_STEPMAX };
				field = w[rng.Below(w.Length)];
			}
			else
			{
				int[] w = { S_LEVEL, S_LEVEL, S_GAIN, S_EFFECT };
				field = w[rng.Below(w.Length)];
				set = field == S_EFFECT;
			}
			int lo, hi;
			Range(g.Type, field, out lo, out hi);
			int cur = v[field];
			if (set)
			{
				// Draws one of span-1 values and skips cur. For class 3 in 0..9 the draw is 0..8,
				// and draws 3..8 map to 4..9, so cur never comes back.
				int span = hi - lo + 1;
				int r = rng.Below(span - 1);
				int nv = lo + r;
				if (nv >= cur) nv++;
				v[field] = nv;
			}
			else
			{
				bool chemical = g.Type == GeneType.Chemical || field == S_GAIN;
				int step = stepAbs(System.Math.Max(1, chemical ? cur : (hi - lo)), a.Degree);
				long nv = (long)cur + step;
				// If adding the step leaves the range, the step is subtracted instead; only when
				// both leave it is the value clamped.
				if (nv < lo || nv > hi) nv = (long)cur - step;
				if (nv < lo || nv > hi)
				{
					MindTrace.Hit(null, Norvanor.GENE_TYPES[(int)g.Type] + " " + field + " held at its bound");
					nv = nv < lo ? lo : hi;
				}
				v[field] = (int)nv;
				// A positive half-life never steps down to 0, which would mean none.
				if (g.Type == GeneType.Chemical && field == C_HL && cur > 0 && v[field] == 0) v[field] = 1;
			}
			// Re-sanitizing swaps back a stepped min or max that crossed its partner, and the
			// record reads the result from that new array.
			if (g.Type == GeneType.Variator) g.Vals = Sanitize(g.Type, v);
			rec.Field = FieldName(g.Type, field);
			rec.Before = cur;
			rec.After = g.Vals[field];
		}

		/// <summary>
		/// Makes a large change to one of two slots, chosen with even odds, of a chemical or switch
		/// gene. Other types change nothing and record "none".
		/// </summary>
		internal static void Jump(Allele a, GeneRng rng, MutationRecord rec)
		{
			Gene g = a.Gene;
			if (g.Vals == null || g.Vals.Length != LenOf(g.Type)) g.Vals = Sanitize(g.Type, g.Vals);
			int[] v = g.Vals;
			int field, cur, nv;
			if (g.Type == GeneType.Chemical)
			{
				// Ids below FIXED_CHEMS never jump. A new id comes from 16 to 511 and skips the
				// current one: 495 draws map onto those 496 ids with cur left out.
				if (rng.Below(2) == 0 && v[0] >= FIXED_CHEMS)
				{
					field = C_ID; cur = v[field];
					int count = 511 - FIXED_CHEMS;
					int r = rng.Below(count);
					nv = FIXED_CHEMS + r;
					if (nv >= cur) nv++;
				}
				else
				{
					field = C_TOX_ORGAN; cur = v[field];
					// Gives any of 0 to 64 except cur. When cur is 64, meaning no toxicity, the
					// result is always a toxic organ from 0 to 63.
					int span = 64;
					int r = rng.Below(span);
					nv = r >= cur ? r + 1 : r;
				}
			}
			else if (g.Type == GeneType.Switch)
			{
				if (rng.Below(2) == 0)
				{
					field = S_MODULE; cur = v[field];
					int r = rng.Below(254);
					nv = 1 + r;
					if (nv >= cur) nv++;
				}
				else
				{
					field = S_ARG; cur = v[field];
					// The draw fits the input: 1 or 2 for sex, a stage mask from 1 to 255, 0 for
					// always, and an id from 0 to 463 for chemical inputs. This jump may return
					// the current value.
					int upper = v[S_INPUT] == IN_SEX ? 2 : v[S_INPUT] == IN_STAGE ? 255 : v[S_INPUT] == IN_ALWAYS ? 1 : 464;
					int lo = v[S_INPUT] == IN_STAGE || v[S_INPUT] == IN_SEX ? 1 : 0;
					int r = rng.Below(upper);
					nv = lo + r;
				}
			}
			else
			{
				rec.Field = "none";
				return;
			}
			v[field] = nv;
			rec.Field = FieldName(g.Type, field);
			rec.Before = cur;
			rec.After = nv;
		}

		// ====================================================================
		// 表示
		// ====================================================================

		public static string FieldName(GeneType t, int i)
		{
			// Switch names serve every type other than chemical and variator; an unknown index
			// reads as "v" plus the number.
			if (t == GeneType.Chemical)
			{
				string[] n = { "id", "halfLife", "energy", "toxOrgan", "harm", "class", "travel", "taste" };
				return i >= 0 && i < n.Length ? n[i] : "v" + i;
			}
			if (t == GeneType.Variator)
			{
				string[] n = { "lambda", "point", "switch", "dup", "cut", "jump", "routine", "xmin", "xmax", "unequal", "lobeCopy", "stepMin", "stepMax" };
				return i >= 0 && i < n.Length ? n[i] : "v" + i;
			}
			string[] m = { "module", "input", "arg", "level", "effect", "gain" };
			return i >= 0 && i < m.Length ? m[i] : "v" + i;
		}

		public static string Text(GeneType t, int[] v)
		{
			// Class, taste and effect index name tables directly, so v should hold in-range values
			// such as Sanitize gives.
			if (v == null || v.Length < LenOf(t)) return "-";
			System.Text.StringBuilder s = new System.Text.StringBuilder(64);
			if (t == GeneType.Chemical)
			{
				s.Append("chemical ").Append(v[C_ID]).Append(' ').Append(CLASS_NAMES[v[C_CLASS]]);
				if (v[C_HL] > 0) s.Append(", half-life ").Append(v[C_HL]); else s.Append(", no half-life");
				if (v[C_ENERGY] > 0) s.Append(", energy ").Append(v[C_ENERGY]);
				if (v[C_TOX_ORGAN] < 64 && v[C_HARM] > 0) s.Append(", harms the ").Append(ORG.Name(v[C_TOX_ORGAN])).Append(" (").Append(v[C_HARM]).Append(')');
				s.Append(v[C_TRAVEL] == 0 ? ", in the blood" : ", stays local");
				if (v[C_TASTE] != TASTE_NONE) s.Append(", tastes ").Append(TASTE_NAMES[v[C_TASTE]]);
			}
			else if (t == GeneType.Variator)
			{
				s.Append("mutation rate x").Append(MultText(v[V_LAMBDA]))
					.Append(", mix ").Append(v[V_POINT]).Append('/').Append(v[V_SWITCH]).Append('/')
						.Append(v[V_DUP]).Append('/').Append(v[V_CUT]).Append('/').Append(v[V_JUMP])
						.Append(" routine ").Append(v[V_ROUTINE])
					.Append(", crossovers ").Append(v[V_XMIN]).Append('-').Append(v[V_XMAX])
						.Append(", unequal ").Append(v[V_UNEQ])
						.Append(", lobe copies x").Append(MultText(v[V_LOBE]))
					.Append(", steps ").Append(v[V_STEPMIN]).Append('-').Append(v[V_STEPMAX]).Append(" per mille");
			}
			else
			{
				s.Append("switch for module ").Append(v[S_MODULE]).Append(": ").Append(EFFECT_NAMES[v[S_EFFECT]]);
				if (v[S_EFFECT] == EF_SCALE) s.Append(" x").Append((v[S_GAIN] / 256.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
				if (v[S_INPUT] == IN_ALWAYS) s.Append(", always");
				else if (v[S_INPUT] == IN_SEX) s.Append(" in a ").Append(v[S_ARG] == 2 ? "sire" : "carrier");
				else if (v[S_INPUT] == IN_STAGE) s.Append(" in stages ").Append(StageText(v[S_ARG]));
				else s.Append(" while TF ").Append(v[S_ARG]).Append(v[S_INPUT] == IN_CHEM_ABOVE ? " >= " : " <= ").Append(v[S_LEVEL]);
			}
			return s.ToString();
		}

		/// <summary>
		/// Scales by a million to keep three decimals: 48 prints 1, 64 prints 2 and 40 prints
		/// 0.707.
		/// </summary>
		static string MultText(int log16) { return (Mult(1000000, log16) / 1e6).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }

		static string StageText(int mask)
		{
			System.Text.StringBuilder s = new System.Text.StringBuilder();
			for (int i = 0; i < Norvanor.LIFE_STAGES.Length; i++)
				if ((mask & (1 << i)) != 0)
				{
					if (s.Length > 0) s.Append('+');
					s.Append(Norvanor.LIFE_STAGES[i]);
				}
			return s.Length > 0 ? s.ToString() : "none";
		}

		// ---- 対数値（log16）の演算 --------------------------------------------

		static readonly int[] POW16 = { 65536, 68438, 71468, 74632, 77936, 81386, 84990, 88752, 92682, 96785, 101070, 105545, 110218, 115098, 120194, 125515 };   // round(2^(i/16) * 2^16)

		/// <summary>log16 表現の値に倍率を掛ける。</summary>
		public static long Mult(long value, int log16)
		{
			// Splits the distance from 48 into octaves and sixteenths; the arithmetic shift
			// floors, so frac stays within 0 to 15. For log16 40: d is -8, oct is -1 and frac is
			// 8, so value is multiplied by 1.414 and then halved, giving about 0.707 of value.
			int d = log16 - LOG_ONE;
			int oct = d >> 4, frac = d & 15;
			long r = (value * POW16[frac]) >> 16;
			return oct < 0 ? r >> -oct : r << oct;
		}

		public static int FidelityPermille(int log16)
		{
			// Lambda at 48 or above gives no fidelity; each 16 steps below 48 adds 50 per mille,
			// so a lambda of 0 gives 150.
			int diff = LOG_ONE - log16;
			return diff <= 0 ? 0 : diff * FIDELITY_PERMILLE_PER_HALVING / 16;
		}

		// ====================================================================
		// 染色体 -> 遺伝子
		// ====================================================================

		public static int[] VariatorOf(DiploidGenome d)
		{
			// Takes the first non-silent variator, sanitized, on each homolog set over chromosomes
			// 0 to 19. Both found are merged, a single one is returned as is, and none gives null.
			if (d == null) return null;
			int[] a = null, b = null;
			for (int h = 0; h < 2; h++)
				for (int ci = 0; ci < 20; ci++)
				{
					Chromosome c = d.Homologs[h][ci];
					if (c == null) continue;
					for (int qi = 0, qn = c.Genes.Count; qi < qn; qi++)
					{
						Allele ai = c.Genes[qi];
						if (ai.Silent || ai.Gene == null || ai.Gene.Type != GeneType.Variator) continue;
						int[] v = Sanitize(GeneType.Variator, ai.Gene.Vals);
						if (h == 0 && a == null) a = v;
						else if (h == 1 && b == null) b = v;
					}
				}
			if (a == null) return b;
			if (b == null) return a;
			return Merge(GeneType.Variator, a, b);
		}

		public static MutationConfig ConfigFor(DiploidGenome parent, MutationConfig rules)
		{
			// Lambda from rules, or from the default when rules is null, is always halved. A
			// parent without a variator keeps that halved lambda and gets fidelity 0.
			MutationConfig c = (rules ?? MutationConfig.Default).Clone();
			c.LambdaPpm = (rules == null ? c.LambdaPpm : rules.LambdaPpm) / 2;
			int[] v = VariatorOf(parent);
			if (v == null) { c.FidelityPermille = 0; return c; }
			c.LambdaPpm = (int)System.Math.Min(20000000, Mult(c.LambdaPpm, v[V_LAMBDA]));
			// The weights become shares of 10000, with point taking the rounding remainder. The
			// defaults sum to 10100: switch gets 990, dup and cut 198 each, jump and routine 99
			// each, and point 8416. An all-zero mix keeps the shares from rules.
			long sum = (long)v[V_POINT] + v[V_SWITCH] + v[V_DUP] + v[V_CUT] + v[V_JUMP] + v[V_ROUTINE];
			if (sum > 0)
			{
				c.SwitchPer10k = (int)(v[V_SWITCH] * 10000L / sum);
				c.DupPer10k = (int)(v[V_DUP] * 10000L / sum);
				c.CutPer10k = (int)(v[V_CUT] * 10000L / sum);
				c.JumpPer10k = (int)(v[V_JUMP] * 10000L / sum);
				c.RoutinePer10k = (int)(v[V_ROUTINE] * 10000L / sum);
				c.PointPer10k = 10000 - c.SwitchPer10k - c.DupPer10k - c.CutPer10k - c.JumpPer10k - c.RoutinePer10k;
			}
			c.CrossoversMin = v[V_XMIN];
			c.CrossoversMax = v[V_XMAX];
			c.UnequalPer10kGametes = v[V_UNEQ];
			// 833 ppm is scaled by the lobe factor, so 48 gives 833 and 96 gives 6664.
			c.LobeCopyPpm = (int)System.Math.Min(1000000, Mult(833, v[V_LOBE]));
			c.StepMinPermille = v[V_STEPMIN];
			c.StepMaxPermille = v[V_STEPMAX];
			c.FidelityPermille = FidelityPermille(v[V_LAMBDA]);
			Ablation.Shape(c);
			return c;
		}

		/// <summary>
		/// Groups sanitized switches by module, keeping their order. Returns null, not an empty
		/// map, when no switch gene is expressed.
		/// </summary>
		internal static Dictionary<int, List<int[]>> SwitchesOf(List<Gene> expressed)
		{
			Dictionary<int, List<int[]>> byModule = null;
			for (int j = 0; j < expressed.Count; j++)
			{
				Gene sw = expressed[j];
				if (sw.Type != GeneType.Switch) continue;
				int[] v = Sanitize(GeneType.Switch, sw.Vals);
				if (byModule == null) byModule = new Dictionary<int, List<int[]>>();
				List<int[]> list;
				if (!byModule.TryGetValue(v[S_MODULE], out list)) byModule[v[S_MODULE]] = list = new List<int[]>();
				list.Add(v);
			}
			return byModule;
		}

		/// <summary>
		/// Applies each switch to g in list order, changing g in place, and returns null as soon as
		/// a switch turns it off. Several scale switches multiply together.
		/// </summary>
		internal static Gene Gate(Gene g, List<int[]> switches, string sex)
		{
			for (int x = 0; x < switches.Count; x++)
			{
				int[] s = switches[x];
				int input = s[S_INPUT], effect = s[S_EFFECT];
				if (input == IN_ALWAYS || input == IN_SEX)
				{
					// An always switch fires every time; a sex switch fires for "M" when arg is 2
					// and for "F" otherwise. An on effect changes nothing for these inputs.
					if (input == IN_ALWAYS || (s[S_ARG] == 2 ? sex == "M" : sex == "F"))
					{
						if (effect == EF_OFF) return null;
						if (effect == EF_SCALE) Scale(g, s[S_GAIN]);
					}
				}
				else if (input == IN_STAGE)
				{
					// The low 8 bits of arg are stages. Off removes them and on keeps only them;
					// if no stage is left the gene is dropped, and any change rewrites its stages.
					// Scale applies whatever the stages.
					int bits = Genes.StageBits(g.Header.Stages), kept = s[S_ARG] & 255;
					int outBits = effect == EF_OFF ? bits & ~kept : effect == EF_ON ? bits & kept : bits;
					if (effect == EF_SCALE) Scale(g, s[S_GAIN]);
					else if (outBits == 0) return null;
					else if (outBits != bits) g.Header.Stages = StagesOf(outBits);
				}
				else if (!g.Header.HasCis)
				{
					// Once a cis condition exists, every later chemical switch is skipped, scale
					// included. Off flips the direction, so an off-above switch keeps the gene
					// active below the level.
					if (effect == EF_SCALE) { Scale(g, s[S_GAIN]); continue; }
					bool above = input == IN_CHEM_ABOVE;
					if (effect == EF_OFF) above = !above;
					g.Header.HasCis = true;
					g.Header.Cis = new CisCondition(s[S_ARG], above ? 0 : 1, s[S_LEVEL]);
				}
			}
			return g;
		}

		static string[] StagesOf(int mask)
		{
			if ((mask & 255) == 255) return new[] { "*" };
			List<string> kept = new List<string>(8);
			for (int i = 0; i < Norvanor.LIFE_STAGES.Length; i++)
				if ((mask & (1 << i)) != 0) kept.Add(Norvanor.LIFE_STAGES[i]);
			return kept.ToArray();
		}

		/// <summary>
		/// Multiplies the main strength field by gain/256 in 64-bit math: a gain of 384 turns a
		/// rate of 100 into 150.
		/// </summary>
		static void Scale(Gene g, int gain)
		{
			Func<int, int> f = (int x) => (int)((long)x * gain / 256);
			switch (g.Type)
			{
				case GeneType.Reaction: g.Rate = f(g.Rate); break;
				case GeneType.Emitter:
				case GeneType.Receptor:
				case GeneType.Differentiator:
				case GeneType.Drive:
				case GeneType.Act: g.Gain = f(g.Gain); break;
				case GeneType.InitialConcentration: g.Value = f(g.Value); break;
				case GeneType.Instinct:
				case GeneType.Stimulus: g.Amount = f(g.Amount); break;
				case GeneType.Ratchet: g.Rate = f(g.Rate); break;
				case GeneType.Diffusible: g.Rate = f(g.Rate); break;
				default: break;
			}
		}

		// ====================================================================
		// 発現
		// ====================================================================

		public sealed class ChemDef { public int Id, HalfLife, Energy, ToxOrgan, Harm, Class, Travel, Taste, Slot; }

		/// <summary>
		/// Sorted by id. If several expressed genes share an id, the first one from ExpressOpen
		/// wins. Slot stays 0.
		/// </summary>
		public static SortedDictionary<int, ChemDef> ChemTable(DiploidGenome d)
		{
			SortedDictionary<int, ChemDef> byId = new SortedDictionary<int, ChemDef>();
			foreach (Gene g in GeneExpression.ExpressOpen(d))
			{
				if (g.Type != GeneType.Chemical) continue;
				int[] v = Sanitize(GeneType.Chemical, g.Vals);
				if (byId.ContainsKey(v[C_ID])) continue;
				byId[v[C_ID]] = new ChemDef { Id = v[C_ID], HalfLife = v[C_HL], Energy = v[C_ENERGY], ToxOrgan = v[C_TOX_ORGAN], Harm = v[C_HARM], Class = v[C_CLASS], Travel = v[C_TRAVEL], Taste = v[C_TASTE] };
			}
			return byId;
		}

		/// <summary>
		/// Rewrites each chemical gene on the founder chromosomes in place, then adds through b a
		/// gene for each named chemical not found there, plus the variator.
		/// </summary>
		internal static void FounderBlock(FounderBlock b, Chromosome[] chroms)
		{
			bool[] named = new bool[512];
			for (int c = 0; c < chroms.Length; c++)
			{
				Chromosome ch = chroms[c];
				if (ch == null) continue;
				for (int i = 0; i < ch.Genes.Count; i++)
				{
					Allele a = ch.Genes[i];
					Gene g = a.Gene;
					if (g.Type != GeneType.Chemical) continue;
					int id = g.Chem;
					named[id] = true;
					// Keeps the old header and half-life and takes the rest from ChemNames; the
					// gene is clamped and then gets MutPoint, MutDup and MutCut set.
					Gene promoted = new Gene { Type = GeneType.Chemical, Header = g.Header, Vals = Founder(id, g.HalfLife) };
					a.Gene = Genes.ClampGene(promoted);
					a.Gene.Header.MutPoint = a.Gene.Header.MutDup = a.Gene.Header.MutCut = true;
				}
			}
			// Missing chemicals take consecutive slots from 601 in id order, with half-life 0, all
			// stages and their maker organ; the last argument is true for ids below 16.
			int ci = SLOT_CHEMS;
			for (int id = 0; id < ChemNames.N_NAMED; id++)
				if (!named[id]) b.Add(ci++, ChemNames.BuildChromOf(id), new Gene { Type = GeneType.Chemical, Vals = Founder(id, 0), Header = GeneHeader.Mk(new[] { "*" }, ChemNames.MakerOrgan(id)) }, id < FIXED_CHEMS);
			if (ci - 1 > CHEMS_LAST) throw new InvalidOperationException("the founders' chemicals ran past CHEMS_LAST (" + (ci - 1) + ")");
			// A clone, so the founder's variator never shares VARIATOR_DEFAULT.
			b.Add(SLOT_VARIATOR, 0, new Gene { Type = GeneType.Variator, Vals = (int[])VARIATOR_DEFAULT.Clone(), Header = GeneHeader.Mk(new[] { "*" }, 0) }, true);
		}

		/// <summary>
		/// Organ 64 is set first so only ids 7 and 49 get a toxic organ; travel stays 0, which
		/// means in the blood.
		/// </summary>
		static int[] Founder(int id, int hl)
		{
			int[] v = new int[C_N];
			v[C_ID] = id; v[C_HL] = hl; v[C_TOX_ORGAN] = 64;
			ChemNames.Properties(id, v);
			return v;
		}
	}
}

/*
 * Parses the pipe-separated text rows in BodyRowsData into chemical and gene tables. Every field
 * is checked, and the first bad field throws, naming the reason and the whole row. Chems and Rows
 * each build their list on first call and return the same cached list afterwards. GeneOf then
 * turns one parsed gene row into a Gene for a founder, giving its rate or gain a per-founder
 * spread.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
	// Reads the chemical and gene rows of BodyRowsData into checked tables.
	public static class BodyRows
	{
		public sealed class ChemRow
		{
			public int Id, Class, Energy, ToxOrgan, Harm, HalfLife, Travel, Taste;
			public string Name;
		}
		public sealed class GeneRow
		{
			public char Kind;
			public int Organ, Enz, Rate, Chem, Threshold, Nominal, Gain;
			public int[][] In, Out;
			public string Locus;
			public bool Reduces, Digital, Invert;
			public string Text;
		}
		/// <summary>
		/// Stays null until a full parse succeeds, because it is assigned only after the loop; a
		/// throw partway through means the next call parses again.
		/// </summary>
		private static List<ChemRow> _chems;
		private static List<GeneRow> _rows;
		public static List<ChemRow> Chems() { if (_chems != null) { return _chems; }
			var k = new List<ChemRow>();
			var s = BodyRowsData.CHEMS;
			for (int i = 0; i < s.Length; i++) {
				// Split keeps empty fields, so "a||b" counts as three fields and fails later in
				// Int or the name lookups rather than here.
				var f = s[i].Split('|'); if (f.Length != 9) { Bad(s[i], "a chemical row has 9 fields"); }
				// A ToxOrgan of "-" is stored as -1, meaning no organ. Travel is 1 for local and 0
				// for blood.
				var c = new ChemRow { Id = Int(f[0], 96, 399, s[i]), Name = f[1].Replace('_', ' '),
					Class = ClassOf(f[2], s[i]), Energy = Int(f[3], 0, 255, s[i]),
					ToxOrgan = f[4] == "-" ? -1 : Int(f[4], 0, 63, s[i]), Harm = Int(f[5], 0, 255, s[i]),
					HalfLife = Int(f[6], 1, 65535, s[i]),
					Travel = f[7] == "local" ? 1 : (f[7] == "blood" ? 0 : Bad(s[i], "travel is blood or local")),
					Taste = TasteOf(f[8], s[i]) };
				// Ids above 287 are rejected unless BodyChem.IsMoved accepts them.
				if ((c.Id > 255 && c.Id < 256) || (c.Id > 287 && !BodyChem.IsMoved(c.Id))) { Bad(s[i], "a body chemical id is CHEM_SENSES..CHEM_BODY_LAST, CHEM_HURT..CHEM_HURT_LAST or a moved id (BodyChem.MOVED)"); }
				// Each new row is compared with every row before it, so a repeated id or name
				// fails on its second occurrence.
				for (int j = 0; j < k.Count; j++) { if (k[j].Id == c.Id || k[j].Name == c.Name) { Bad(s[i], "a chemical id or name used twice"); } }
				k.Add(c);
			}
			_chems = k; return k; }
		public static List<GeneRow> Rows() { if (_rows != null) { return _rows; }
			var k = new List<GeneRow>();
			for (int i = 0; i < BodyRowsData.ROWS.Length; i++) {
				string row = BodyRowsData.ROWS[i]; var f = row.Split('|');
				var g = new GeneRow { Text = row };
				// A zero-length first field, as in "|…", fails here before f[0][0] is read.
				if (f.Length < 1 || f[0].Length != 1) { Bad(row, "a row starts with R, C or E"); }
				g.Kind = f[0][0];
				switch (g.Kind) {
					case 'R':
						if (f.Length != 6) { Bad(row, "a reaction row has 6 fields"); }
						g.Organ = Int(f[1], 0, 63, row); g.Enz = Int(f[2], 0, 31, row);
						g.Rate = Int(f[3], 1, 255, row);
						g.In = Pairs(f[4], row, false); g.Out = Pairs(f[5], row, true);
						break;
					case 'C':
						if (f.Length != 8) { Bad(row, "a receptor row has 8 fields"); }
						g.Organ = Int(f[1], 0, 63, row); g.Chem = Chem(f[2], row); g.Locus = f[3];
						g.Threshold = Int(f[4], 0, 255, row); g.Nominal = Int(f[5], 0, 255, row);
						g.Gain = Int(f[6], 0, 255, row);
						// The flag letters may appear anywhere in the last field. An empty field
						// leaves the receptor analog and not reducing.
						g.Reduces = f[7].IndexOf('r') >= 0; g.Digital = f[7].IndexOf('d') >= 0;
						// The locus string is stored as written. BodyTrack.WriteLocusOk decides
						// whether a receptor may target it.
						if (!BodyTrack.WriteLocusOk(g.Locus)) { Bad(row, "a receptor may not write '" + g.Locus + "'"); }
						break;
					case 'E':
						if (f.Length != 7) { Bad(row, "an emitter row has 7 fields"); }
						g.Organ = Int(f[1], 0, 63, row); g.Locus = f[2]; g.Chem = Chem(f[3], row);
						g.Threshold = Int(f[4], 0, 255, row); g.Gain = Int(f[5], 0, 255, row);
						g.Invert = f[6].IndexOf('i') >= 0; g.Digital = f[6].IndexOf('d') >= 0;
						break;
					default: Bad(row, "a row starts with R, C or E"); break;
				}
				k.Add(g);
			}
			_rows = k; return k; }
		internal static Gene GeneOf(GeneRow r, FounderBlock b) {
			var h = BodyTrack.Hdr(r.Organ);
			switch (r.Kind) {
				// The row's kind has already been checked to be R, C or E, so the default branch
				// only ever sees emitters.
				case 'R': return new Gene { Type = GeneType.Reaction, Enz = r.Enz,
					In = Copy(r.In), Out = Copy(r.Out), Rate = Spread(r.Rate, b, 1, 255),
					Header = h };
				case 'C': return new Gene { Type = GeneType.Receptor, Chem = r.Chem,
					Locus = r.Locus, Mode = r.Digital ? "digital" : "analog",
					Threshold = r.Threshold, Nominal = r.Nominal, Gain = Spread(r.Gain, b, 0, 255),
					Reduces = r.Reduces, Header = h };
				default: return new Gene { Type = GeneType.Emitter, Locus = r.Locus, Chem = r.Chem,
					Mode = r.Digital ? "digital" : "analog", Threshold = r.Threshold,
					Gain = Spread(r.Gain, b, 0, 255), FlagInvert = r.Invert, Header = h };
			}
		}
		// Each founder gets its own value: the row's value moved by up to about 1/16 either way,
		// clamped to lo..hi.  Values too small to spread are kept as they are.
		private static int Spread(int v, FounderBlock b, int lo, int hi) {
			// For v = 7, sd is 0 and 7 comes back unchanged. For v = 200, sd is 25, so the result
			// is 188 plus b.D(0, 25), then clamped.
			int sd = v / 8; if (sd < 1) { return v; }
			int x = v - sd / 2 + b.D(0, sd);
			return x < lo ? lo : (x > hi ? hi : x);
		}
		private static int[][] Copy(int[][] p) {
			var q = new int[p.Length][]; for (int i = 0; i < p.Length; i++) { q[i] = new[] { p[i][0], p[i][1] }; }
			return q; }
		private static int[][] Pairs(string f, string row, bool maybeNone) {
			// "-" means an empty side. It is allowed only for outputs, so every reaction needs at
			// least one input.
			if (f == "-") { if (!maybeNone) { Bad(row, "a reaction needs an input"); } return new int[0][]; }
			var parts = f.Split('+');
			if (parts.Length > 4) { Bad(row, "at most 4 chemicals a side"); }
			var p = new int[parts.Length][];
			for (int i = 0; i < parts.Length; i++) {
				var e = parts[i].Split('*'); if (e.Length != 2) { Bad(row, "a pair is name*n"); }
				// "a*2+b*1" becomes {{id of a, 2}, {id of b, 1}}, and each count must be 1..8.
				p[i] = new[] { Chem(e[0], row), Int(e[1], 1, 8, row) }; }
			return p; }
		private static int Chem(string name, string row) { int v = BodyChem.IdOf(name); if (v < 0) { Bad(row, "no chemical named '" + name + "'"); } return v; }
		/// <summary>
		/// Parses by hand, accepting only an optional leading '-' and then decimal digits. So "+5",
		/// " 5" and "-" alone are all rejected.
		/// </summary>
		private static int Int(string f, int lo, int hi, string row) {
			int v = 0; int p = 0; bool neg = false;
			if (f.Length > 0 && f[0] == '-') { neg = true; p = 1; }
			if (p >= f.Length) { Bad(row, "a number is missing"); }
			while (p < f.Length) { char c = f[p]; if (c < '0' || c > '9') { Bad(row, "'" + f + "' is not a number"); }
				// The check after each digit stops the running value well before int overflow.
				v = v * 10 + (c - '0'); if (v > 1000000) { Bad(row, "a number too large"); } p = p + 1; }
			if (neg) { v = -v; }
			if (v < lo || v > hi) { Bad(row, f + " is outside " + lo + ".." + hi); }
			return v; }
		private static int ClassOf(string f, string row) { switch (f) {
			case "none": return 0; case "nutrient": return 1; case "hormone": return 2;
			case "transmitter": return 3; case "immune": return 4; case "pheromone": return 5;
			case "toxin": return 6; case "medicine": return 7; case "cell": return 8;
			case "drive": return 9; default: return Bad(row, "unknown class '" + f + "'"); } }
		private static int TasteOf(string f, string row) { switch (f) {
			case "none": return 0; case "bitter": return 1; case "sweet": return 2;
			case "salt": return 3; case "sour": return 4; default: return Bad(row, "unknown taste '" + f + "'"); } }
		/// <summary>
		/// Bad always throws. It is typed to return int only so it can sit inside expressions, as
		/// in the Travel and switch defaults.
		/// </summary>
		private static int Bad(string row, string why) { throw new InvalidOperationException("BodyRowsData: " + why + " -- in \"" + row + "\""); }
	}
}

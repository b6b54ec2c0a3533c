/*
 * Reads, checks, applies and writes back a "text" preset that rewords the game's codex chapters
 * and tutorial script without changing what the game stores. Parse turns bounded JSON (read by
 * JReader into JObj values) into swaps, codex ops and step ops, and drops any item its Problem
 * function rejects; ToJson writes the same shape back. For the codex, BuildPlan splits each
 * touched chapter into ChapterParts, applies the ops in list order, and records moved and hidden
 * sections; Finish then rejoins each chapter, retargets "->" links and runs the codex swaps. For
 * the tutorial, ApplyTutorial splits the script into steps, merges every op aimed at a step, and
 * rebuilds only the steps whose result stays inside the script's limits. Static state holds the
 * baked and live presets, a cached plan and the deduplicated stale notes, and Bump clears the plan
 * and notes whenever either preset is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Buddies.UI {
	/// <summary>A TEXT PRESET: the words of the game against the player's own -- the swap boxes say
	/// what becomes what, a CODEX op writes over a chapter of the codex, and a TUTORIAL op rewrites
	/// the words of one step.
	///
	/// One file kind ("text") with three lists: SWAPS (find / with, by word, exact or any, in the
	/// screens, the codex and the tutorial), CODEX ops (EDIT a section's title or body, ADD a whole new
	/// section, MOVE or HIDE a section, change a chapter's title and summary with HEAD, or add a whole new
	/// CHAPTER between chapters), and TUTORIAL step ops.
	///
	/// Nothing here changes what the game STORES -- only what the entry SAYS, in place. A codex op names
	/// its chapter by the name after "chapter" -- the game's chapter, or a new one a "chapter" op wrote.
	/// A section is "claimed" by naming its ID (its heading, "# Title {#id}", or an add's "id"). When a
	/// section moves or hides, the links that pointed at it are retargeted.
	///
	/// A tutorial step op rewrites one whole step's words -- its lines, its tag, its hint and its
	/// variants -- in step-id terms (the tutorial's own ids); the step's PLACE in the line is the game's,
	/// never the preset's.</summary>
	public sealed class TextPreset {
		/// <summary>
		/// The value the "kind" member must hold for Parse to accept a file; ToJson always writes
		/// it.
		/// </summary>
		public const string Kind = "text";
		public const int FileVersion = 1;
		/// <summary>
		/// Parse compares this against the string's Length, so the cap counts UTF-16 characters
		/// rather than encoded bytes.
		/// </summary>
		public const int MaxBytes = 1048576;
		/// <summary>
		/// Parse stops reading a list once this many items were accepted; items rejected earlier do
		/// not count toward the cap.
		/// </summary>
		public const int MaxSwaps = 1024;
		public const int MaxCodexOps = 1024;
		public const int MaxTutorialOps = 512;
		/// <summary>
		/// Applies to both FIND and WITH of a swap; either one longer than this rejects the whole
		/// swap.
		/// </summary>
		public const int MaxFind = 1000;
		public const int MaxTitle = 120;
		public const int MaxBody = 65536;
		/// <summary>
		/// Used by SummaryProblem for authored summaries and by SwapDirective, which keeps the
		/// game's summary when a swap would make it longer than this.
		/// </summary>
		public const int SummaryMax = 80;
		/// <summary>
		/// Character cap for a step line, a hint and a variant line, measured after trimming.
		/// </summary>
		public const int TutLine = 170;
		/// <summary>
		/// Cap on a step's own lines and, separately, on each variant's lines.
		/// </summary>
		public const int TutLines = 3;
		public const int TutTag = 34;
		/// <summary>
		/// Caps the number of variant tags in one op (StepOpProblem); ApplyTutorial also uses it as
		/// spare capacity for its output list.
		/// </summary>
		public const int TutVariantTags = 16;
		/// <summary>
		/// Finish never runs swaps on this chapter, and CodexOpProblem refuses any edit or hide of
		/// its intro.
		/// </summary>
		public const string PrivacyChapter = "privacy";

		/// <summary>
		/// The only names TutLineProblem accepts between braces: "{name}" passes, "{coins}" is
		/// rejected as an unknown token.
		/// </summary>
		public static readonly string[] TutTokens = new string[] { "name", "rarity", "form", "bits", "cost", "need", "thought", "echo", "word" };

		/// <summary>
		/// Parse and ToJson both pass the name through Safe, so it only ever holds a-z, 0-9 and
		/// '-'.
		/// </summary>
		public string Name = "";
		public readonly List<Txt.Swap> Swaps = new List<Txt.Swap>();
		/// <summary>
		/// Order matters: BuildPlan applies these in list order, so a later op sees what earlier
		/// ones did to the same chapter.
		/// </summary>
		public readonly List<CodexOp> CodexOps = new List<CodexOp>();
		/// <summary>
		/// Several ops may name the same step; ApplyTutorial merges them in list order, later
		/// fields overwriting earlier ones.
		/// </summary>
		public readonly List<StepOp> TutorialOps = new List<StepOp>();

		/// <summary>
		/// Plan built by the static Codex when the caller supplies a chapter lookup; reused for
		/// every chapter until Bump clears it or Current is another preset.
		/// </summary>
		private static Plan _plan;
		/// <summary>
		/// The preset _plan was built from, compared by reference so a newly set preset rebuilds
		/// the plan.
		/// </summary>
		private static TextPreset _planFor;
		private static TextPreset _baked;
		private static TextPreset _live;
		/// <summary>
		/// Chooses what Current returns; SetLive(null) turns it off, so the baked preset shows
		/// again.
		/// </summary>
		private static bool _isLive;
		/// <summary>
		/// Type name and message of the last exception thrown by a Changed handler during Bump;
		/// nothing here clears it.
		/// </summary>
		public static string LastFault;
		/// <summary>
		/// Stale notes in the order they were first seen, exposed through Stale.
		/// </summary>
		private static readonly List<string> _stale = new List<string>();
		/// <summary>
		/// Keys of the notes already in _stale, so NoteStale adds each note once until Bump clears
		/// both.
		/// </summary>
		private static readonly HashSet<string> _staleKeys = new HashSet<string>(StringComparer.Ordinal);

		/// <summary>One chapter of the game's codex, taken to pieces: its top (the lines before the first
		/// section), its sections in order (the intro first, one without a heading, when there is text
		/// before the first "#"), and the two bases a codex edit checks against -- GameHeadBase is the md5
		/// of the chapter's @ lines; each section's GameBase is the md5 of its TEXT (heading plus body),
		/// the same rule a step op's base follows.
		///
		/// Headings are kept verbatim, so JoinChapter(SplitChapter(x)) == x -- the headings the player
		/// navigates stay exactly as the game wrote them.</summary>
		public sealed class ChapterParts {
			/// <summary>
			/// The chapter id passed to SplitChapter; null when the split was only made to compute
			/// a base or read the head.
			/// </summary>
			public string Id;
			public string GameHeadBase;     // md5 of the game's @ lines, else null
			public readonly List<string> Top = new List<string>();       // the lines before the first section (@ lines, blanks, comments)
			public readonly List<SectionPart> Sections = new List<SectionPart>();  // the sections, in order

			/// <summary>
			/// Linear ordinal search returning the first match, so if two sections share an id, ops
			/// only ever reach the first one.
			/// </summary>
			public int IndexOf(string id) {
				for (int i = 0; i < Sections.Count; i++) if (Sections[i].Id == id) return i;
				return -1;
			}

			public SectionPart Of(string id) {
				int i = IndexOf(id);
				return i < 0 ? null : Sections[i];
			}
		}

		/// <summary>One section of a chapter: its heading as written (null for the intro -- the text
		/// before the chapter's first "#", whose id is "intro"), its id, its title, its lines, the
		/// chapter it lives in (its HOME), and the md5 of the game's text (a codex op's base: the edit
		/// reads as STALE when the game changed).</summary>
		public sealed class SectionPart {
			public string Id;
			public string Title;
			public string Heading;          // null = the intro
			public string Home;             // the home chapter id
			public string GameBase;         // md5 of the game's text (heading plus body)
			public readonly List<string> Lines = new List<string>();   // the body, as markup lines

			/// <summary>
			/// The intro is the only section without a heading, which is why an edit's title is
			/// ignored for it.
			/// </summary>
			public bool Intro { get { return Heading == null; } }
			public string Body { get { return string.Join("\n", Lines.ToArray()); } }
			/// <summary>
			/// This is what GameBase hashes, so rewording a heading changes the section's base just
			/// as a body change does.
			/// </summary>
			public string Text { get { return Heading != null ? Heading + "\n" + Body : Body; } }

			/// <summary>
			/// The copy gets its own Lines list, so clearing or refilling it leaves the original
			/// section's lines alone.
			/// </summary>
			public SectionPart Copy() {
				SectionPart c = new SectionPart { Id = Id, Title = Title, Heading = Heading, Home = Home, GameBase = GameBase };
				c.Lines.AddRange(Lines);
				return c;
			}
		}

		/// <summary>What the codex ops make of the game's chapters: the moved and hidden sections (for
		/// retargeting links), every chapter touched, and the notes on ops that did not land.</summary>
		private sealed class Plan {
			/// <summary>
			/// Keyed by chapter id; a null value records that the game has no such chapter, so the
			/// lookup is not asked again.
			/// </summary>
			public readonly Dictionary<string, ChapterParts> Parts = new Dictionary<string, ChapterParts>(StringComparer.Ordinal);
			/// <summary>
			/// Maps a moved section's original address, "home#id", to the chapter it now lives in;
			/// BuildPlan removes the entry when the section returns home or is hidden.
			/// </summary>
			public readonly Dictionary<string, string> Where = new Dictionary<string, string>(StringComparer.Ordinal);
			/// <summary>
			/// The "home#id" addresses of hidden sections; a link to one keeps only its chapter.
			/// </summary>
			public readonly HashSet<string> Hidden = new HashSet<string>(StringComparer.Ordinal);
			/// <summary>
			/// One "op: why" line per Flag call, in the order the ops were applied.
			/// </summary>
			public readonly List<string> Notes = new List<string>();

			/// <summary>
			/// Only when some move or hide landed does Finish have to rescan chapters that no op
			/// touched for links.
			/// </summary>
			public bool Retargets { get { return Where.Count > 0 || Hidden.Count > 0; } }
		}

		/// <summary>The whole codex as the preset shows it: the chapter order, each chapter's markup, and
		/// the notes.</summary>
		public sealed class CodexView {
			/// <summary>
			/// Chapter ids in display order: the game's ids with the preset's new chapters inserted
			/// by OrderOf.
			/// </summary>
			public readonly List<string> Order = new List<string>();
			/// <summary>
			/// Null for an id that has neither game markup nor planned parts.
			/// </summary>
			public readonly Dictionary<string, string> Markup = new Dictionary<string, string>(StringComparer.Ordinal);
			public readonly List<string> Notes = new List<string>();
		}

		/// <summary>One step of the game's tutorial script: its id, its line range, and its words.</summary>
		public sealed class StepPart {
			public string Id;
			public int Start;
			public int End;
			public string Tag;
			public string Hint;
			public readonly List<string> Lines = new List<string>();
			/// <summary>
			/// Kept as an ordered list so tags come out in the order they were first seen; one tag
			/// may hold several lines.
			/// </summary>
			public readonly List<KeyValuePair<string, List<string>>> Variants = new List<KeyValuePair<string, List<string>>>();

			/// <summary>
			/// Returns the stored list itself, not a copy, which is how SplitScript appends more
			/// lines to an existing tag.
			/// </summary>
			public List<string> Variant(string tag) {
				for (int i = 0; i < Variants.Count; i++) if (Variants[i].Key == tag) return Variants[i].Value;
				return null;
			}

			/// <summary>
			/// Deep copy of the lines and of every variant list, so ApplyTutorial can edit the copy
			/// without touching the parsed game step.
			/// </summary>
			public StepPart Copy() {
				StepPart c = new StepPart { Id = Id, Start = Start, End = End, Tag = Tag, Hint = Hint };
				c.Lines.AddRange(Lines);
				foreach (KeyValuePair<string, List<string>> e in Variants)
					c.Variants.Add(new KeyValuePair<string, List<string>>(e.Key, new List<string>(e.Value)));
				return c;
			}
		}

		/// <summary>One op of the CODEX, held as what it SAYS: the chapter and section it writes and the
		/// author's words for it.</summary>
		public sealed class CodexOp {
			public string Op = "";      // edit | add | move | hide | head | chapter
			public string Ch = "";       // the chapter the op writes (the game's id, or the new chapter's id)
			public string Id;            // the section's id the op writes (edit/add/move/hide)
			public string To;            // move: another chapter ("" or null: stay)
			public string After;         // add/move/chapter: what it follows (null: the end, "": the start)
			public string Title;         // the section's title (edit/add), or the chapter's (head/chapter)
			public string Summary;       // the chapter's one-line summary (head/chapter)
			public string Body;          // edit/add: the section's markup (without its heading)
			public string Text;          // chapter: the whole chapter's markup
			public string Base;          // the md5 the game's section / head had at save (null: any game)
			public string StaleWhy;      // computed when applied: why this op does not land -- never saved

			/// <summary>
			/// A shallow copy is enough here because every field of a codex op is a string.
			/// </summary>
			public CodexOp Clone() { return (CodexOp)MemberwiseClone(); }
			/// <summary>
			/// Forms the prefix of every codex note; a move of section "faq" in chapter "help" to
			/// "misc" reads "codex move help#faq -&gt; misc".
			/// </summary>
			public override string ToString() {
				return "codex " + Op + " " + Ch + (Id != null ? "#" + Id : "") + (To != null ? " -> " + To : "");
			}
		}

		/// <summary>One step of the tutorial, held as what it SAYS. Lines is the step's lines (at
		/// most 3), Tag the strip's tag, Hint the hint line, Variants the step's tag -> lines entries;
		/// each null means the game's.</summary>
		public sealed class StepOp {
			public string Step = "";
			public List<string> Lines;
			public string Tag;
			public string Hint;
			public List<KeyValuePair<string, List<string>>> Variants;
			public string Base;          // the md5 of the step's game text at save (null: any game)
			public string StaleWhy;      // computed at apply: why this op leaves the game's words -- never saved

			/// <summary>
			/// Copies the lines and each variant list, so changing the clone's lists never reaches
			/// the original op.
			/// </summary>
			public StepOp Clone() {
				StepOp c = (StepOp)MemberwiseClone();
				if (Lines != null) c.Lines = new List<string>(Lines);
				if (Variants != null) {
					c.Variants = new List<KeyValuePair<string, List<string>>>();
					foreach (KeyValuePair<string, List<string>> e in Variants)
						c.Variants.Add(new KeyValuePair<string, List<string>>(e.Key, new List<string>(e.Value)));
				}
				return c;
			}
			/// <summary>
			/// The prefix of every note about this op, such as "tutorial intro.1: ...".
			/// </summary>
			public override string ToString() { return "tutorial " + Step; }
		}

		public static ChapterParts SplitChapter(string markup, string home = null) {
			ChapterParts parts = new ChapterParts { Id = home };
			List<string> lines = Lines(markup ?? "");
			int i = 0;
			for (; i < lines.Count; i++) {
				string line = lines[i];
				string t = line.Trim(' ');
				// The comment test uses the trimmed line but the '@' test uses the raw one, so an
				// indented "  @x" already ends the head and starts the body.
				if (t.Length != 0 && !t.StartsWith("//", StringComparison.Ordinal) && line[0] != '@') break;
				parts.Top.Add(line);
			}
			SectionPart section = null;
			for (; i < lines.Count; i++) {
				string line = lines[i];
				if (line.Length > 0 && line[0] == '#') {
					string title, id;
					HeadingOf(line, out title, out id);
					section = new SectionPart { Id = id, Title = title, Heading = line, Home = home };
					parts.Sections.Add(section);
				} else {
					if (section == null) {
						section = new SectionPart { Id = "intro", Title = null, Heading = null, Home = home };
						parts.Sections.Add(section);
					}
					section.Lines.Add(line);
				}
			}
			// Only the '@' lines of Top feed the head base, and Md5 normalizes them, so blank
			// lines and comments in the head never make a head op stale.
			parts.GameHeadBase = Md5(HeadText(parts));
			for (int k = 0; k < parts.Sections.Count; k++) parts.Sections[k].GameBase = Md5(parts.Sections[k].Text);
			return parts;
		}

		/// <summary>
		/// Writes Top, then each section's heading (none for the intro) and its lines, separated by
		/// '\n' with no trailing newline; `first` keeps a separator off the very start even when
		/// Top is empty. Because SplitChapter keeps every line verbatim, a split followed by a join
		/// returns the input with "\r\n" and '\r' turned into '\n'.
		/// </summary>
		public static string JoinChapter(ChapterParts p) {
			StringBuilder sb = new StringBuilder(4096);
			bool first = true;
			for (int i = 0; i < p.Top.Count; i++) {
				if (!first) sb.Append('\n');
				sb.Append(p.Top[i]);
				first = false;
			}
			for (int i = 0; i < p.Sections.Count; i++) {
				SectionPart s = p.Sections[i];
				if (s.Heading != null) {
					if (!first) sb.Append('\n');
					sb.Append(s.Heading);
					first = false;
				}
				for (int k = 0; k < s.Lines.Count; k++) {
					if (!first) sb.Append('\n');
					sb.Append(s.Lines[k]);
					first = false;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Collects only the '@' lines of the head, joined by '\n', as the text the head base is
		/// hashed from.
		/// </summary>
		private static string HeadText(ChapterParts p) {
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < p.Top.Count; i++) {
				if (p.Top[i].Length > 0 && p.Top[i][0] == '@') {
					if (sb.Length > 0) sb.Append('\n');
					sb.Append(p.Top[i]);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// The base an op would save for this section in this markup; null when the chapter has no
		/// section with that id.
		/// </summary>
		public static string SectionBase(string chapterMarkup, string sectionId) {
			SectionPart s = SplitChapter(chapterMarkup, null).Of(sectionId);
			return s == null ? null : s.GameBase;
		}

		public static string HeadBase(string chapterMarkup) {
			return SplitChapter(chapterMarkup, null).GameHeadBase;
		}

		public static void HeadOf(string chapterMarkup, out string title, out string summary) {
			title = null;
			summary = null;
			ChapterParts parts = SplitChapter(chapterMarkup, null);
			for (int i = 0; i < parts.Top.Count; i++) {
				string line = parts.Top[i];
				if (line.StartsWith("@chapter", StringComparison.Ordinal)) {
					int open = line.IndexOf('"');
					int close = line.LastIndexOf('"');
					if (open > 0 && close > open) title = line.Substring(open + 1, close - open - 1).Trim();
				} else if (line.StartsWith("@summary", StringComparison.Ordinal)) {
					summary = line.Length > 9 ? line.Substring(9).Trim() : "";
				}
			}
		}

		/// <summary>
		/// Strips "# " (or a bare "#"), or just the one '#' otherwise, then takes the id from a
		/// trailing "{#...}" or, failing that, from Slug of the title. Example: "# Start {#go}"
		/// gives title "Start" and id "go"; "## Deep" gives title "# Deep" and id "deep". "# Odd
		/// {#}" yields an empty id, which SwapHeading then refuses to touch.
		/// </summary>
		private static void HeadingOf(string s, out string title, out string id) {
			string t = s == "#" || s.StartsWith("# ", StringComparison.Ordinal) ? (s.Length > 1 ? s.Substring(2) : "") : s.Substring(1);
			t = t.Trim();
			id = null;
			int at = t.LastIndexOf("{#", StringComparison.Ordinal);
			if (at >= 0 && t.EndsWith("}", StringComparison.Ordinal)) {
				id = t.Substring(at + 2, t.Length - at - 3).Trim();
				t = t.Substring(0, at).Trim();
			}
			title = t;
			if (id == null) id = Slug(t);
		}

		/// <summary>
		/// ASCII letters are lowercased and kept with digits; each run of other characters becomes
		/// one '-', but only between kept characters. Example: "Hello, World 2!" becomes
		/// "hello-world-2". Non-ASCII letters are dropped, and a title with no letters or digits
		/// gives "".
		/// </summary>
		public static string Slug(string title) {
			StringBuilder sb = new StringBuilder();
			bool gap = false;
			if (title != null) {
				for (int i = 0; i < title.Length; i++) {
					char c = title[i];
					if (c >= 'A' && c <= 'Z') c = (char)(c + 32);
					if (c >= 'a' && c <= 'z' || c >= '0' && c <= '9') {
						if (gap && sb.Length > 0) sb.Append('-');
						gap = false;
						sb.Append(c);
					} else {
						gap = true;
					}
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// The id is always written explicitly, so a retitled or added section keeps its id even
		/// when the new title would slug to something else.
		/// </summary>
		private static string HeadingLine(string title, string id) {
			return "# " + title.Trim() + " {#" + id + "}";
		}

		public static string ChapterMarkup(CodexOp c) {
			return "@chapter " + c.Ch + " \"" + (c.Title ?? "").Trim() + "\"\n"
				+ (c.Summary != null ? "@summary " + c.Summary.Trim() + "\n" : "")
				+ "\n" + c.Text;
		}

		/// <summary>
		/// Two passes over the ops. The first handles only "chapter" ops, so an op anywhere in the
		/// list can target a new chapter. The second applies every other op in list order to cached
		/// ChapterParts, so ops on one chapter see each other's results (an add followed by a move
		/// of the same section works). Each op's StaleWhy is reset before it is applied.
		/// </summary>
		private Plan BuildPlan(Func<string, string> gameMarkupOf) {
			Plan p = new Plan();
			// Caches every answer, including null for a chapter the game lacks, so each chapter is
			// split at most once and all ops share the same parts.
			Func<string, ChapterParts> partsOf = id => {
				ChapterParts q;
				if (p.Parts.TryGetValue(id, out q)) return q;
				string markup = gameMarkupOf != null ? gameMarkupOf(id) : null;
				q = markup != null ? SplitChapter(markup, id) : null;
				p.Parts[id] = q;
				return q;
			};
			for (int i = 0; i < CodexOps.Count; i++) {
				CodexOp op = CodexOps[i];
				if (op.Op != "chapter") continue;
				op.StaleWhy = null;
				// Refused when an earlier chapter op already made this id or the game itself has
				// it; the game's chapter wins.
				if (p.Parts.ContainsKey(op.Ch) || gameMarkupOf != null && gameMarkupOf(op.Ch) != null) {
					Flag(p, op, "the game now has a chapter '" + op.Ch + "' -- the new chapter is not added");
				} else {
					ChapterParts made = SplitChapter(ChapterMarkup(op), op.Ch);
					// Clearing the bases makes every base check against a new chapter pass, since
					// staleness needs both sides known.
					for (int k = 0; k < made.Sections.Count; k++) made.Sections[k].GameBase = null;
					made.GameHeadBase = null;
					p.Parts[op.Ch] = made;
				}
			}
			for (int i = 0; i < CodexOps.Count; i++) {
				CodexOp op = CodexOps[i];
				if (op.Op == "chapter") continue;
				op.StaleWhy = null;
				// Ops name the chapter the section is in at this point in the list, so after a
				// move later ops must name the new chapter.
				ChapterParts ch = partsOf(op.Ch);
				if (ch == null) {
					Flag(p, op, "the codex has no chapter '" + op.Ch + "' -- skipped");
					continue;
				}
				if (op.Op == "head") {
					// A changed game head is only flagged: the new title and summary are still
					// written.
					if (op.Base != null && ch.GameHeadBase != null && op.Base != ch.GameHeadBase)
						Flag(p, op, "the game's title / summary changed since the edit");
					SetHead(ch, op.Title, op.Summary);
					continue;
				}
				if (op.Op == "add") {
					// Refused when the id is already taken in this chapter, whether by the game,
					// by an earlier add, or by a section moved in.
					if (ch.Of(op.Id) != null) {
						Flag(p, op, "the chapter now has a section '" + op.Id + "' -- the new section is not added");
					} else {
						// CodexOpProblem guarantees an add has a title, so the Trim cannot meet
						// null here.
						SectionPart added = new SectionPart { Id = op.Id, Title = op.Title.Trim(), Heading = HeadingLine(op.Title, op.Id), Home = op.Ch };
						added.Lines.AddRange(BodyLines(op.Body));
						// Insert still adds the section at the end when its anchor is missing;
						// only the note tells the difference.
						if (!Insert(ch, added, op.After))
							Flag(p, op, "its place (after '" + op.After + "') is gone -- added at the chapter's end");
					}
					continue;
				}
				SectionPart sec = ch.Of(op.Id);
				if (sec == null) {
					Flag(p, op, "the chapter has no section '" + op.Id + "' (gone from the game?) -- skipped");
					continue;
				}
				// Stale only when both hashes are known: a null op base means "any game", and
				// sections from new chapters or adds carry no game base.
				bool stale = op.Base != null && sec.GameBase != null && op.Base != sec.GameBase;
				if (op.Op == "edit") {
					// Flagged but still applied: the edit lands over the changed game text.
					if (stale) Flag(p, op, "the game's text of this section changed since the edit");
					// The intro has no heading, so a title for it is dropped and only the body
					// applies.
					if (op.Title != null && !sec.Intro) {
						sec.Title = op.Title.Trim();
						sec.Heading = HeadingLine(op.Title, sec.Id);
					}
					if (op.Body != null) {
						sec.Lines.Clear();
						sec.Lines.AddRange(BodyLines(op.Body));
					}
				} else if (op.Op == "hide") {
					if (stale) Flag(p, op, "the game's text of this section changed since it was hidden");
					// The key uses Home, the chapter the section came from in the game, so links
					// to its original address are found even after an earlier op moved it.
					ch.Sections.Remove(sec);
					p.Hidden.Add(sec.Home + "#" + sec.Id);
					// Dropping any move entry makes the hide win over an earlier move of the same
					// section.
					p.Where.Remove(sec.Home + "#" + sec.Id);
				} else if (op.Op == "move") {
					// A missing "to" keeps the section in its chapter, so the op only reorders it.
					string toId = op.To ?? op.Ch;
					ChapterParts to = partsOf(toId);
					if (to == null) {
						Flag(p, op, "the codex has no chapter '" + toId + "' -- not moved");
					} else if (to != ch && to.Of(op.Id) != null) {
						Flag(p, op, "chapter '" + toId + "' already has a section '" + op.Id + "' -- not moved");
					} else {
						// Removed before inserting, so the anchor lookup in the same chapter never
						// finds the section itself.
						ch.Sections.Remove(sec);
						if (!Insert(to, sec, op.After))
							Flag(p, op, "its place (after '" + op.After + "') is gone -- moved to the chapter's end");
						string key = sec.Home + "#" + sec.Id;
						// Moving a section back to its home chapter removes the redirect, so links
						// to it stay as written.
						if (toId == sec.Home) p.Where.Remove(key);
						else p.Where[key] = toId;
					}
				}
			}
			return p;
		}

		/// <summary>
		/// Marks the op and records the note in the plan, which the callers pass on as stale notes.
		/// </summary>
		private static void Flag(Plan p, CodexOp c, string why) {
			Flag(c, why);
			p.Notes.Add(c + ": " + why);
		}

		/// <summary>
		/// Distinct reasons are joined with "; "; a reason already in the text is not repeated, so
		/// the same problem found by BuildPlan and OrderOf appears once.
		/// </summary>
		private static void Flag(CodexOp c, string why) {
			if (c.StaleWhy == null) {
				c.StaleWhy = why;
				return;
			}
			if (c.StaleWhy.IndexOf(why, StringComparison.Ordinal) < 0) c.StaleWhy = c.StaleWhy + "; " + why;
		}

		/// <summary>
		/// Drops trailing whitespace-only lines and then ends with exactly one "", so the joined
		/// chapter keeps a blank line before the next heading. Example: "Hi\n\n" gives ["Hi", ""];
		/// an empty body gives [""].
		/// </summary>
		private static List<string> BodyLines(string body) {
			List<string> lines = Lines(body ?? "");
			while (lines.Count > 0 && lines[lines.Count - 1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
			lines.Add("");
			return lines;
		}

		/// <summary>
		/// A null anchor appends; "" puts the section first but after the intro; an id puts it
		/// right after that section. Example: with sections [intro, a, b], "" inserts at index 1. A
		/// missing anchor appends and returns false so the caller can note it.
		/// </summary>
		private static bool Insert(ChapterParts p, SectionPart s, string after) {
			if (after == null) {
				p.Sections.Add(s);
				return true;
			}
			if (after.Length == 0) {
				p.Sections.Insert(p.Sections.Count > 0 && p.Sections[0].Intro ? 1 : 0, s);
				return true;
			}
			int at = p.IndexOf(after);
			if (at < 0) {
				p.Sections.Add(s);
				return false;
			}
			p.Sections.Insert(at + 1, s);
			return true;
		}

		private static void SetHead(ChapterParts p, string title, string summary) {
			int chapterAt = -1;
			int summaryAt = -1;
			for (int i = 0; i < p.Top.Count; i++) {
				if (chapterAt < 0 && p.Top[i].StartsWith("@chapter", StringComparison.Ordinal)) chapterAt = i;
				else if (summaryAt < 0 && p.Top[i].StartsWith("@summary", StringComparison.Ordinal)) summaryAt = i;
			}
			if (title != null && chapterAt >= 0) {
				string line = p.Top[chapterAt];
				int open = line.IndexOf('"');
				string head = open > 0 ? line.Substring(0, open).TrimEnd() : line.TrimEnd();
				p.Top[chapterAt] = head + " \"" + title.Trim() + "\"";
			}
			if (summary != null) {
				string line = "@summary " + summary.Trim();
				if (summaryAt >= 0) {
					p.Top[summaryAt] = line;
					return;
				}
				p.Top.Insert(chapterAt >= 0 ? chapterAt + 1 : p.Top.Count, line);
			}
		}

		/// <summary>
		/// Starts from the game's order and places each chapter op in list order, so an anchor may
		/// be a chapter added by an earlier op. Example: game [a, b], op x after "a", then op y
		/// after "": x goes to index 1 giving [a, x, b], then y to the front giving [y, a, x, b].
		/// Ids already present are refused with the same wording BuildPlan uses, which lets Flag
		/// and the callers deduplicate the two.
		/// </summary>
		public List<string> OrderOf(IList<string> gameIds, List<string> notes) {
			List<string> order = gameIds != null ? new List<string>(gameIds) : new List<string>();
			for (int i = 0; i < CodexOps.Count; i++) {
				CodexOp c = CodexOps[i];
				if (c.Op != "chapter") continue;
				if (order.Contains(c.Ch)) {
					string why = "the game now has a chapter '" + c.Ch + "' -- the new chapter is not added";
					Flag(c, why);
					if (notes != null) notes.Add(c + ": " + why);
				} else if (c.After == null) {
					order.Add(c.Ch);
				} else if (c.After.Length == 0) {
					order.Insert(0, c.Ch);
				} else {
					int at = order.IndexOf(c.After);
					if (at < 0) {
						order.Add(c.Ch);
						string why = "its place (after '" + c.After + "') is gone -- added last";
						Flag(c, why);
						if (notes != null) notes.Add(c + ": " + why);
					} else {
						order.Insert(at + 1, c.Ch);
					}
				}
			}
			return order;
		}

		/// <summary>
		/// Lists every chapter op with its markup, including ones OrderOf or BuildPlan refuse.
		/// </summary>
		public List<KeyValuePair<string, string>> ExtraChapters() {
			List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
			for (int i = 0; i < CodexOps.Count; i++)
				if (CodexOps[i].Op == "chapter") list.Add(new KeyValuePair<string, string>(CodexOps[i].Ch, ChapterMarkup(CodexOps[i])));
			return list;
		}

		/// <summary>
		/// A chapter in the plan is rejoined from its planned parts. An untouched chapter is only
		/// split and rejoined when moves or hides exist and it holds a "-&gt;" somewhere, because
		/// only its links could change. Codex swaps then run on every chapter but the privacy one.
		/// </summary>
		private string Finish(string chId, string gameMarkup, Plan plan) {
			ChapterParts parts = null;
			bool planned = plan != null && plan.Parts.TryGetValue(chId, out parts) && parts != null;
			string markup = gameMarkup;
			if (planned || plan != null && plan.Retargets && gameMarkup != null && gameMarkup.IndexOf("->", StringComparison.Ordinal) >= 0) {
				if (!planned) parts = SplitChapter(gameMarkup, chId);
				markup = JoinRetargeted(parts, chId, plan);
				// Returns the game's own string when retargeting changed nothing, so the rejoin's
				// newline normalization never alters an untouched chapter.
				if (!planned && string.Equals(markup, gameMarkup, StringComparison.Ordinal)) markup = gameMarkup;
			}
			if (markup != null && chId != PrivacyChapter && AnySwap(2)) markup = SwapMarkup(markup);
			return markup;
		}

		private string JoinRetargeted(ChapterParts p, string chId, Plan plan) {
			// With no moves or hides and no sections moved in from elsewhere, no link can change
			// and the chapter is joined as it is.
			if (plan == null || !plan.Retargets && !HasForeign(p, chId)) return JoinChapter(p);
			// Links are rewritten into a copy so the planned parts, which Codex may reuse through
			// _plan, keep their authored lines.
			ChapterParts copy = new ChapterParts { Id = p.Id, GameHeadBase = p.GameHeadBase };
			copy.Top.AddRange(p.Top);
			for (int i = 0; i < p.Sections.Count; i++) {
				SectionPart s = p.Sections[i];
				SectionPart c = new SectionPart { Id = s.Id, Title = s.Title, Heading = s.Heading, Home = s.Home, GameBase = s.GameBase };
				for (int k = 0; k < s.Lines.Count; k++) {
					string line = s.Lines[k];
					// Each link is resolved against the section's home, so a local "-> #x" in a
					// section moved in from chapter "a" still points at a section of "a".
					c.Lines.Add(line == "->" || line.StartsWith("-> ", StringComparison.Ordinal) ? Retarget(line, s.Home ?? chId, chId, plan) : line);
				}
				copy.Sections.Add(c);
			}
			return JoinChapter(copy);
		}

		/// <summary>
		/// True when a section came from another chapter; its local links must spell out their home
		/// chapter once it lives here.
		/// </summary>
		private static bool HasForeign(ChapterParts p, string chId) {
			for (int i = 0; i < p.Sections.Count; i++)
				if (p.Sections[i].Home != null && p.Sections[i].Home != chId) return true;
			return false;
		}

		/// <summary>
		/// Splits the link into chapter and section, resolves a local "#sec" against the section's
		/// home, then applies the plan. Example: with Where "help#faq" -&gt; "misc", "-&gt;
		/// help#faq Read the FAQ" becomes "-&gt; misc#faq Read the FAQ". If "help#faq" is hidden,
		/// the link becomes "-&gt; help Read the FAQ", pointing at the chapter. A link with no
		/// section part is never changed.
		/// </summary>
		private static string Retarget(string s, string home, string here, Plan plan) {
			string target, label;
			LinkParts(s, out target, out label);
			if (target.Length == 0) return s;
			int hash = target.IndexOf('#');
			string ch = hash < 0 ? target : target.Substring(0, hash);
			string sec = hash < 0 ? null : target.Substring(hash + 1);
			bool local = ch.Length == 0;
			if (local) ch = home;
			string newCh = ch;
			string newSec = sec;
			if (sec != null) {
				string key = ch + "#" + sec;
				if (plan.Hidden.Contains(key)) {
					newSec = null;
				} else {
					string moved;
					if (plan.Where.TryGetValue(key, out moved)) newCh = moved;
				}
			}
			// Unchanged links keep their exact text, except local links in a section living
			// outside its home, which gain the home chapter's name.
			if (newCh == ch && newSec == sec && (!local || home == here)) return s;
			return "-> " + newCh + (newSec != null ? "#" + newSec : "") + (label.Length > 0 ? " " + label : "");
		}

		/// <summary>
		/// Takes the text after "-&gt; " (nothing for a bare "-&gt;"), uses the first word as the
		/// target and the trimmed rest as the label.
		/// </summary>
		private static void LinkParts(string s, out string target, out string label) {
			string t = s.Length > 2 ? s.Substring(3) : "";
			t = t.Trim();
			int sp = t.IndexOf(' ');
			target = sp < 0 ? t : t.Substring(0, sp);
			label = sp < 0 ? "" : t.Substring(sp + 1).Trim();
		}

		/// <summary>
		/// Walks the markup by line kind: blanks and comments pass, '@' lines swap the chapter
		/// title and summary, '#' lines their title, links their label, '{' lines and a lone "&gt;"
		/// pass untouched. List items ("- "), quotes ("&gt; "), callouts ("&gt;kind") and plain
		/// paragraphs are gathered with their continuation lines and swapped as one text, so a find
		/// can span a line break. Each handler returns the index after what it consumed.
		/// </summary>
		public string SwapMarkup(string markup) {
			if (string.IsNullOrEmpty(markup) || !AnySwap(2)) return markup;
			List<string> lines = Lines(markup);
			List<string> outLines = new List<string>(lines.Count);
			int i = 0;
			int count = lines.Count;
			while (i < count) {
				string line = lines[i];
				string t = line.Trim(' ');
				if (t.Length == 0 || t.StartsWith("//", StringComparison.Ordinal)) {
					outLines.Add(line);
					i++;
					continue;
				}
				char c = line[0];
				if (c == '@') {
					outLines.Add(SwapDirective(line));
					i++;
				} else if (c == '#') {
					outLines.Add(SwapHeading(line));
					i++;
				} else if (line == "->" || line.StartsWith("-> ", StringComparison.Ordinal)) {
					outLines.Add(SwapLink(line));
					i++;
				} else if (c == '{' || t == ">") {
					outLines.Add(line);
					i++;
				} else if (line == "-" || line.StartsWith("- ", StringComparison.Ordinal)) {
					i = SwapBlock(lines, i, 1, outLines);
				} else if (line.StartsWith("> ", StringComparison.Ordinal)) {
					i = SwapBlock(lines, i, 2, outLines);
				} else if (c == '>') {
					i = SwapCallout(lines, i, outLines);
				} else {
					i = SwapBlock(lines, i, 0, outLines);
				}
			}
			// Rejoins with '\n' and no trailing newline, matching how Lines split the input.
			StringBuilder sb = new StringBuilder(markup.Length + 64);
			for (int k = 0; k < outLines.Count; k++) {
				if (k > 0) sb.Append('\n');
				sb.Append(outLines[k]);
			}
			return sb.ToString();
		}

		/// <summary>
		/// True for a line that can continue a paragraph: not blank, a comment, a directive, a
		/// heading, a callout or quote, a brace line, a link or a list item.
		/// </summary>
		private static bool IsPlain(string s) {
			string t = s.Trim(' ');
			if (t.Length == 0 || t.StartsWith("//", StringComparison.Ordinal)) return false;
			char c = s[0];
			if (c == '@' || c == '#' || c == '>' || c == '{') return false;
			if (s == "->" || s.StartsWith("-> ", StringComparison.Ordinal) || s == "-" || s.StartsWith("- ", StringComparison.Ordinal)) return false;
			return t != ">";
		}

		/// <summary>
		/// Kind 0 is a paragraph, 1 a list item, 2 a quote. Continuations: a quote takes further
		/// "&gt; " lines, a list item takes indented plain lines, a paragraph takes any plain
		/// lines; a blank line ends all three, and comment lines are skipped over. Example: "- one"
		/// then "  two", with a swap turning "two" into "2", gives the single line "- one 2". When
		/// the swap changes nothing, the block's lines are copied as they were, comments included.
		/// </summary>
		private int SwapBlock(List<string> ls, int at, int kind, List<string> o) {
			StringBuilder sb = new StringBuilder(256);
			string first = ls[at];
			Join(sb, kind == 0 ? first : (first.Length > 1 ? first.Substring(2) : ""));
			int end = at + 1;
			for (; end < ls.Count; end++) {
				string line = ls[end];
				string t = line.Trim(' ');
				if (t.Length == 0) break;
				if (t.StartsWith("//", StringComparison.Ordinal)) continue;
				if (kind == 2) {
					if (!line.StartsWith("> ", StringComparison.Ordinal)) break;
					Join(sb, line.Substring(2));
				} else {
					if (!IsPlain(line) || kind == 1 && line[0] != ' ') break;
					Join(sb, line);
				}
			}
			string text = sb.ToString();
			string swapped = SwapText(text, 2);
			string result = null;
			if (!string.Equals(swapped, text, StringComparison.Ordinal)) {
				string trimmed = swapped.Trim();
				if (trimmed.Length > 0) {
					string prefix = kind == 2 ? "> " : kind == 1 ? "- " : "";
					result = prefix + trimmed;
					// A paragraph whose swapped text would start like a heading, directive, link
					// or list item would be read as that, so the game's lines are kept instead.
					if (kind == 0 && !IsPlain(result)) result = null;
				}
			}
			if (result != null) {
				o.Add(result);
			} else {
				for (int k = at; k < end; k++) o.Add(ls[k]);
			}
			return end;
		}

		/// <summary>
		/// Only "&gt;short", "&gt;tip" and "&gt;careful" callouts have their words swapped; any
		/// other '&gt;' line is copied alone. The text after the first space is joined with
		/// indented plain lines that follow, and a change is written back as one "&gt;kind text"
		/// line.
		/// </summary>
		private int SwapCallout(List<string> ls, int at, List<string> o) {
			string first = ls[at];
			int sp = first.IndexOf(' ');
			string kind = sp < 0 ? first.Substring(1) : first.Substring(1, sp - 1);
			if (kind != "short" && kind != "tip" && kind != "careful") {
				o.Add(first);
				return at + 1;
			}
			StringBuilder sb = new StringBuilder(256);
			Join(sb, sp < 0 ? "" : first.Substring(sp + 1));
			int end = at + 1;
			for (; end < ls.Count; end++) {
				string line = ls[end];
				string t = line.Trim(' ');
				if (t.Length == 0) break;
				if (t.StartsWith("//", StringComparison.Ordinal)) continue;
				if (!IsPlain(line) || line[0] != ' ') break;
				Join(sb, line);
			}
			string text = sb.ToString();
			string swapped = SwapText(text, 2);
			if (!string.Equals(swapped, text, StringComparison.Ordinal) && swapped.Trim().Length > 0) {
				o.Add(">" + kind + " " + swapped.Trim());
			} else {
				for (int k = at; k < end; k++) o.Add(ls[k]);
			}
			return end;
		}

		/// <summary>
		/// Trims each part and joins non-empty ones with single spaces, so line breaks and
		/// indentation inside a block become one space each.
		/// </summary>
		private static void Join(StringBuilder sb, string part) {
			string t = part.Trim();
			if (t.Length == 0) return;
			if (sb.Length > 0) sb.Append(' ');
			sb.Append(t);
		}

		/// <summary>
		/// The swapped title replaces only the quoted part and keeps what precedes it. A swap that
		/// empties the title or adds a '"' is refused, since HeadOf reads the title between the
		/// first and last quote; a swapped summary is refused when it is empty or longer than
		/// SummaryMax.
		/// </summary>
		private string SwapDirective(string s) {
			if (s.StartsWith("@chapter ", StringComparison.Ordinal)) {
				int open = s.IndexOf('"');
				int close = s.LastIndexOf('"');
				if (open < 0 || close <= open) return s;
				string title = s.Substring(open + 1, close - open - 1).Trim();
				string swapped = SwapText(title, 2);
				if (string.Equals(swapped, title, StringComparison.Ordinal) || swapped.Trim().Length == 0 || swapped.IndexOf('"') >= 0) return s;
				return s.Substring(0, open).TrimEnd() + " \"" + swapped.Trim() + "\"";
			}
			if (s.StartsWith("@summary ", StringComparison.Ordinal)) {
				string summary = s.Substring(9).Trim();
				string swapped = SwapText(summary, 2);
				if (string.Equals(swapped, summary, StringComparison.Ordinal) || swapped.Trim().Length == 0 || swapped.Trim().Length > SummaryMax) return s;
				return "@summary " + swapped.Trim();
			}
			return s;
		}

		/// <summary>
		/// The rewritten heading always carries the explicit id, so links to the section keep
		/// working after its title changes; a swap that adds "{#" is refused because HeadingOf
		/// would read a new id from it.
		/// </summary>
		private string SwapHeading(string s) {
			string title, id;
			HeadingOf(s, out title, out id);
			if (title.Length == 0 || id.Length == 0) return s;
			string swapped = SwapText(title, 2);
			if (string.Equals(swapped, title, StringComparison.Ordinal) || swapped.Trim().Length == 0 || swapped.IndexOf("{#", StringComparison.Ordinal) >= 0) return s;
			return HeadingLine(swapped, id);
		}

		/// <summary>
		/// Only the label is swapped; the target is kept exactly, and a link without a label is
		/// left alone.
		/// </summary>
		private string SwapLink(string s) {
			string target, label;
			LinkParts(s, out target, out label);
			if (target.Length == 0 || label.Length == 0) return s;
			string swapped = SwapText(label, 2);
			if (string.Equals(swapped, label, StringComparison.Ordinal) || swapped.Trim().Length == 0) return s;
			return "-> " + target + " " + swapped.Trim();
		}

		/// <summary>
		/// One plan serves every chapter in the order. Notes come from BuildPlan only: OrderOf is
		/// given no list here, so its placement problems show up only in the ops' StaleWhy.
		/// </summary>
		public CodexView ApplyCodexAll(IList<string> gameIds, Func<string, string> gameMarkupOf) {
			CodexView view = new CodexView();
			Plan plan = CodexOps.Count > 0 ? BuildPlan(gameMarkupOf) : null;
			if (plan != null) view.Notes.AddRange(plan.Notes);
			view.Order.AddRange(OrderOf(gameIds, null));
			foreach (string id in view.Order) {
				string markup = gameMarkupOf != null ? gameMarkupOf(id) : null;
				ChapterParts parts;
				// A chapter the game lacks can only be a new chapter, so its markup comes from the
				// planned parts; Finish then rejoins those parts again.
				if (markup == null && plan != null && plan.Parts.TryGetValue(id, out parts) && parts != null) markup = JoinChapter(parts);
				view.Markup[id] = markup == null ? null : Finish(id, markup, plan);
			}
			return view;
		}

		/// <summary>
		/// Builds a full plan for every call, so moves into or out of this chapter are seen even
		/// though only one chapter is returned.
		/// </summary>
		public string ApplyCodex(string chapterId, Func<string, string> gameMarkupOf, List<string> notes) {
			Plan plan = CodexOps.Count > 0 ? BuildPlan(gameMarkupOf) : null;
			if (plan != null && notes != null) notes.AddRange(plan.Notes);
			string markup = gameMarkupOf != null ? gameMarkupOf(chapterId) : null;
			ChapterParts parts;
			if (markup == null && plan != null && plan.Parts.TryGetValue(chapterId, out parts) && parts != null) markup = JoinChapter(parts);
			return markup != null ? Finish(chapterId, markup, plan) : null;
		}

		/// <summary>
		/// Recomputes StaleWhy for every op and returns how many have one. BuildPlan runs before
		/// OrderOf because it resets each op's StaleWhy; OrderOf's notes that repeat a BuildPlan
		/// note are left out. Step ops are cleared first so that, without a script, none of them
		/// counts as stale.
		/// </summary>
		public int CheckStale(IList<string> gameIds, Func<string, string> gameMarkupOf, string tutorialScript, List<string> notes) {
			foreach (StepOp s in TutorialOps) s.StaleWhy = null;
			if (CodexOps.Count > 0) {
				Plan plan = BuildPlan(gameMarkupOf);
				if (notes != null) notes.AddRange(plan.Notes);
				List<string> orderNotes = new List<string>();
				OrderOf(gameIds, orderNotes);
				for (int i = 0; i < orderNotes.Count; i++)
					if (notes != null && !plan.Notes.Contains(orderNotes[i])) notes.Add(orderNotes[i]);
			}
			if (TutorialOps.Count > 0 && tutorialScript != null) ApplyTutorial(tutorialScript, notes);
			int stale = 0;
			foreach (CodexOp c in CodexOps) if (c.StaleWhy != null) stale++;
			foreach (StepOp s in TutorialOps) if (s.StaleWhy != null) stale++;
			return stale;
		}

		/// <summary>
		/// Entry point for one chapter of the current preset. Without a lookup the plan can see
		/// only this chapter, so ops on other chapters are noted as missing. With a lookup the plan
		/// is cached in _plan and shared by later calls until Bump. Either way each plan note is
		/// added to the stale list once.
		/// </summary>
		public static string Codex(string chapterId, string gameMarkup, Func<string, string> gameMarkupOf = null) {
			TextPreset p = Current;
			if (p == null || gameMarkup == null || chapterId == null) return gameMarkup;
			bool hasOps = p.CodexOps.Count > 0;
			if (!hasOps && !p.AnySwap(2)) return gameMarkup;
			Plan plan = null;
			if (hasOps) {
				if (gameMarkupOf == null) {
					// For an id that a chapter op adds, the lookup answers null, so the first pass
					// does not take the chapter for a game chapter and refuse it.
					bool isNew = CodexExtraMarkup(chapterId) != null;
					plan = p.BuildPlan(id => id == chapterId && !isNew ? gameMarkup : null);
				} else {
					if (_plan == null || _planFor != p) {
						_plan = p.BuildPlan(gameMarkupOf);
						_planFor = p;
					}
					plan = _plan;
				}
				foreach (string note in plan.Notes) NoteStale(note, note);
			}
			return p.Finish(chapterId, gameMarkup, plan);
		}

		/// <summary>
		/// Places the current preset's new chapters into the game's order and records any placement
		/// problems as stale notes.
		/// </summary>
		public static List<string> CodexOrder(IList<string> gameIds) {
			TextPreset p = Current;
			if (p == null) return gameIds == null ? new List<string>() : new List<string>(gameIds);
			List<string> notes = new List<string>();
			List<string> order = p.OrderOf(gameIds, notes);
			foreach (string note in notes) NoteStale(note, note);
			return order;
		}

		public static List<KeyValuePair<string, string>> CodexExtra() {
			TextPreset p = Current;
			return p == null ? new List<KeyValuePair<string, string>>() : p.ExtraChapters();
		}

		/// <summary>
		/// Returns the markup of the first chapter op with this id, or null when no chapter op adds
		/// it.
		/// </summary>
		public static string CodexExtraMarkup(string id) {
			TextPreset p = Current;
			if (p == null || id == null) return null;
			for (int i = 0; i < p.CodexOps.Count; i++)
				if (p.CodexOps[i].Op == "chapter" && p.CodexOps[i].Ch == id) return ChapterMarkup(p.CodexOps[i]);
			return null;
		}

		public static List<StepPart> SplitScript(string script) {
			List<StepPart> steps = new List<StepPart>();
			List<string> lines = Lines(script ?? "");
			StepPart step = null;
			for (int i = 0; i < lines.Count; i++) {
				string t = lines[i].Trim();
				if (t.StartsWith("@step ", StringComparison.Ordinal)) {
					if (step != null) step.End = i;
					step = new StepPart { Id = t.Substring(6).Trim(), Start = i };
					steps.Add(step);
				} else if (step != null && t.Length != 0 && !t.StartsWith("//", StringComparison.Ordinal)) {
					if (t.StartsWith("#tag ", StringComparison.Ordinal)) {
						step.Tag = t.Substring(5).Trim();
					} else if (t.StartsWith("#hint ", StringComparison.Ordinal)) {
						step.Hint = t.Substring(6).Trim();
					} else if (!t.StartsWith("#", StringComparison.Ordinal)) {
						if (t.StartsWith("? ", StringComparison.Ordinal)) {
							string rest = t.Substring(2).Trim();
							int sp = rest.IndexOf(' ');
							if (sp > 0) {
								string tag = rest.Substring(0, sp);
								string text = rest.Substring(sp + 1).Trim();
								List<string> variant = step.Variant(tag);
								if (variant == null) {
									variant = new List<string>();
									step.Variants.Add(new KeyValuePair<string, List<string>>(tag, variant));
								}
								variant.Add(text);
							}
						} else {
							step.Lines.Add(t);
						}
					}
				}
			}
			if (step != null) step.End = lines.Count;
			return steps;
		}

		private static string StepText(List<string> ls, StepPart p) {
			StringBuilder sb = new StringBuilder(256);
			for (int i = p.Start; i < p.End && i < ls.Count; i++) {
				if (i > p.Start) sb.Append('\n');
				sb.Append(ls[i]);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Hashes the first step with this id; null when the script has none.
		/// </summary>
		public static string StepBase(string script, string stepId) {
			List<string> lines = Lines(script ?? "");
			foreach (StepPart step in SplitScript(script))
				if (step.Id == stepId) return Md5(StepText(lines, step));
			return null;
		}

		/// <summary>
		/// Ops are merged per step into one edited copy: lines replace the step's lines, an empty
		/// tag or hint removes it, a variant with an empty list removes that tag, and any other
		/// variant replaces the tag's lines or is appended. The script is then rebuilt: lines
		/// outside steps are copied, edited steps are rewritten by Block, other steps are copied
		/// line by line with tutorial swaps. An edited step that breaks the limits falls back to
		/// its unswapped edit, and failing that to the game's lines.
		/// </summary>
		public string ApplyTutorial(string gameScript, List<string> notes) {
			if (gameScript == null) return null;
			bool swap = AnySwap(4);
			if (TutorialOps.Count == 0 && !swap) return gameScript;
			List<string> lines = Lines(gameScript);
			List<StepPart> steps = SplitScript(gameScript);
			Dictionary<string, StepPart> byId = new Dictionary<string, StepPart>(StringComparer.Ordinal);
			// With duplicate step ids only the first is edited; `done` makes later copies keep the
			// game's words.
			foreach (StepPart step in steps) if (!byId.ContainsKey(step.Id)) byId[step.Id] = step;
			Dictionary<string, StepPart> edited = new Dictionary<string, StepPart>(StringComparer.Ordinal);
			for (int i = 0; i < TutorialOps.Count; i++) {
				StepOp op = TutorialOps[i];
				op.StaleWhy = null;
				StepPart game;
				if (!byId.TryGetValue(op.Step, out game)) {
					Flag(op, "the game has no step '" + op.Step + "' -- skipped", notes);
					continue;
				}
				// A changed game step is only flagged; the op is still applied over it.
				if (op.Base != null && op.Base != Md5(StepText(lines, game)))
					Flag(op, "the game's words for this step changed since the edit", notes);
				StepPart ed;
				if (!edited.TryGetValue(op.Step, out ed)) {
					ed = game.Copy();
					edited[op.Step] = ed;
				}
				if (op.Lines != null) {
					ed.Lines.Clear();
					ed.Lines.AddRange(op.Lines);
				}
				if (op.Tag != null) ed.Tag = op.Tag.Length > 0 ? op.Tag : null;
				if (op.Hint != null) ed.Hint = op.Hint.Length > 0 ? op.Hint : null;
				if (op.Variants != null) {
					foreach (KeyValuePair<string, List<string>> v in op.Variants) {
						int at = -1;
						for (int k = 0; k < ed.Variants.Count; k++) {
							if (ed.Variants[k].Key == v.Key) {
								at = k;
								break;
							}
						}
						if (v.Value.Count == 0) {
							if (at >= 0) ed.Variants.RemoveAt(at);
						} else {
							KeyValuePair<string, List<string>> entry = new KeyValuePair<string, List<string>>(v.Key, new List<string>(v.Value));
							if (at >= 0) ed.Variants[at] = entry;
							else ed.Variants.Add(entry);
						}
					}
				}
			}
			// Lines before the first step are copied as they are, without swaps.
			List<string> output = new List<string>(lines.Count + TutVariantTags);
			int line = 0;
			HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);
			foreach (StepPart step in steps) {
				for (; line < step.Start; line++) output.Add(lines[line]);
				StepPart ed;
				if (done.Add(step.Id) && edited.TryGetValue(step.Id, out ed)) {
					// Block replaces the whole range, so the step's comments and extra blank lines
					// become one trailing blank line.
					List<string> block = Block(ed, swap);
					string problem = BlockProblem(ed, swap);
					// The swaps are blamed only when the edit without them passes; then the
					// unswapped edit is used and the op is not marked stale.
					if (problem != null && swap && BlockProblem(ed, false) == null) {
						block = Block(ed, false);
						Note(notes, "tutorial " + step.Id + ": the swaps would break it (" + problem + ") -- the edit without them");
						problem = null;
					}
					if (problem != null) {
						Note(notes, "tutorial " + step.Id + ": the edit breaks the script's limits (" + problem + ") -- the game's words");
						foreach (StepOp op in TutorialOps)
							if (op.Step == step.Id && op.StaleWhy == null) op.StaleWhy = "it breaks the script's limits: " + problem;
						// The edit is refused as a whole: the game's lines are written, still with
						// tutorial swaps, and every op on this step without another reason is
						// marked stale.
						for (int k = step.Start; k < step.End; k++) output.Add(swap ? SwapScriptLine(lines[k]) : lines[k]);
					} else {
						output.AddRange(block);
					}
				} else {
					for (int k = step.Start; k < step.End; k++) output.Add(swap ? SwapScriptLine(lines[k]) : lines[k]);
				}
				line = step.End;
			}
			// Only reached when the script has no steps, since the last step's range runs to the
			// line count.
			for (; line < lines.Count; line++) output.Add(lines[line]);
			StringBuilder sb = new StringBuilder(gameScript.Length + 256);
			for (int i = 0; i < output.Count; i++) {
				if (i > 0) sb.Append('\n');
				sb.Append(output[i]);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Same dedup as the codex Flag, and the note also goes to the caller's list when one is
		/// given.
		/// </summary>
		private static void Flag(StepOp op, string why, List<string> notes) {
			if (op.StaleWhy == null) op.StaleWhy = why;
			else if (op.StaleWhy.IndexOf(why, StringComparison.Ordinal) < 0) op.StaleWhy = op.StaleWhy + "; " + why;
			Note(notes, op + ": " + why);
		}

		/// <summary>
		/// Adds a line only when the list exists and does not already hold it.
		/// </summary>
		private static void Note(List<string> notes, string line) {
			if (notes != null && !notes.Contains(line)) notes.Add(line);
		}

		private List<string> Block(StepPart w, bool sw) {
			List<string> block = new List<string>(8);
			block.Add("@step " + w.Id);
			foreach (string line in w.Lines) block.Add(sw ? SwapTut(line.Trim()) : line.Trim());
			if (w.Tag != null) block.Add("#tag " + (sw ? SwapTut(w.Tag.Trim()) : w.Tag.Trim()));
			if (w.Hint != null) block.Add("#hint " + (sw ? SwapTut(w.Hint.Trim()) : w.Hint.Trim()));
			foreach (KeyValuePair<string, List<string>> v in w.Variants)
				foreach (string line in v.Value)
					block.Add("? " + v.Key + " " + (sw ? SwapTut(line.Trim()) : line.Trim()));
			block.Add("");
			return block;
		}

		/// <summary>
		/// Checks the text exactly as Block would write it. Only step lines use own=true, since
		/// tag, hint and variant text sit behind a prefix and cannot read as a directive. Returns
		/// the first problem found, or null.
		/// </summary>
		private string BlockProblem(StepPart w, bool sw) {
			if (w.Lines.Count == 0 && w.Variants.Count == 0) return "the step would say nothing";
			if (w.Lines.Count > TutLines) return "more than " + TutLines + " lines";
			string why;
			foreach (string line in w.Lines)
				if ((why = TutLineProblem(sw ? SwapTut(line.Trim()) : line, TutLine, true)) != null) return "a line: " + why;
			if (w.Tag != null && (why = TutLineProblem(sw ? SwapTut(w.Tag.Trim()) : w.Tag, TutTag, false)) != null) return "the tag: " + why;
			if (w.Hint != null && (why = TutLineProblem(sw ? SwapTut(w.Hint.Trim()) : w.Hint, TutLine, false)) != null) return "the hint: " + why;
			foreach (KeyValuePair<string, List<string>> v in w.Variants) {
				if (!ValidVariantTag(v.Key)) return "a bad variant tag '" + v.Key + "'";
				if (v.Value.Count > TutLines) return "the variant '" + v.Key + "' has more than " + TutLines + " lines";
				foreach (string line in v.Value)
					if ((why = TutLineProblem(sw ? SwapTut(line.Trim()) : line, TutLine, false)) != null) return "the variant '" + v.Key + "': " + why;
			}
			return null;
		}

		/// <summary>
		/// Swaps one game script line while keeping its prefix; blanks, comments, '@' lines and
		/// unknown '#' lines pass unchanged. A swap that changes nothing or breaks the limits keeps
		/// the original line, indentation included; a swapped line is written trimmed.
		/// </summary>
		private string SwapScriptLine(string line) {
			string t = line.Trim();
			if (t.Length == 0 || t.StartsWith("//", StringComparison.Ordinal) || t.StartsWith("@", StringComparison.Ordinal)) return line;
			string text, swapped;
			if (t.StartsWith("#tag ", StringComparison.Ordinal)) {
				text = t.Substring(5).Trim();
				swapped = SwapTut(text);
				if (string.Equals(swapped, text, StringComparison.Ordinal) || TutLineProblem(swapped, TutTag, false) != null) return line;
				return "#tag " + swapped.Trim();
			}
			if (t.StartsWith("#hint ", StringComparison.Ordinal)) {
				text = t.Substring(6).Trim();
				swapped = SwapTut(text);
				if (string.Equals(swapped, text, StringComparison.Ordinal) || TutLineProblem(swapped, TutLine, false) != null) return line;
				return "#hint " + swapped.Trim();
			}
			if (t[0] == '#') return line;
			if (t.StartsWith("? ", StringComparison.Ordinal)) {
				string rest = t.Substring(2).Trim();
				int sp = rest.IndexOf(' ');
				if (sp <= 0) return line;
				string tag = rest.Substring(0, sp);
				text = rest.Substring(sp + 1).Trim();
				swapped = SwapTut(text);
				if (string.Equals(swapped, text, StringComparison.Ordinal) || TutLineProblem(swapped, TutLine, false) != null) return line;
				return "? " + tag + " " + swapped.Trim();
			}
			swapped = SwapTut(t);
			if (string.Equals(swapped, t, StringComparison.Ordinal) || TutLineProblem(swapped, TutLine, true) != null) return line;
			return swapped.Trim();
		}

		/// <summary>The tutorial's swaps: the {tokens} are held out of the swaps and put back in order.</summary>
		public string SwapTut(string s) {
			if (string.IsNullOrEmpty(s) || Swaps.Count == 0) return s;
			for (int i = 0; i < Swaps.Count; i++) {
				Txt.Swap sw = Swaps[i];
				if (sw.Mode == 1 && (sw.Where & 4) != 0) {
					if (sw.MatchCase ? s == sw.Find : string.Equals(s, sw.Find, StringComparison.OrdinalIgnoreCase))
						return sw.MatchCase ? sw.With : Txt.Cased(sw.With, s);
				}
			}
			List<string> tokens = null;
			string held = s;
			if (s.IndexOf('{') >= 0) {
				StringBuilder hb = new StringBuilder(s.Length);
				int i = 0;
				while (i < s.Length) {
					if (s[i] == '{') {
						int close = s.IndexOf('}', i + 1);
						// A '{' with no closing brace is kept as an ordinary character.
						if (close > i) {
							if (tokens == null) tokens = new List<string>();
							tokens.Add(s.Substring(i, close - i + 1));
							hb.Append('\u0001');
							i = close + 1;
							continue;
						}
					}
					hb.Append(s[i]);
					i++;
				}
				held = hb.ToString();
			}
			string swapped = held;
			for (int i = 0; i < Swaps.Count; i++) {
				Txt.Swap sw = Swaps[i];
				if (sw.Mode != 1 && (sw.Where & 4) != 0) swapped = Txt.ReplaceAll(swapped, sw);
			}
			// No change means no tokens to put back, so the original string is returned as it was.
			if (string.Equals(swapped, held, StringComparison.Ordinal)) return s;
			if (tokens == null) return swapped;
			StringBuilder sb = new StringBuilder(swapped.Length + 32);
			int used = 0;
			for (int i = 0; i < swapped.Length; i++) {
				if (swapped[i] != '\u0001') {
					sb.Append(swapped[i]);
				} else {
					if (used >= tokens.Count) return s;
					sb.Append(tokens[used++]);
				}
			}
			if (used != tokens.Count) return s;
			return sb.ToString();
		}

		/// <summary>
		/// Applies the current preset to the whole script and records each note once in the stale
		/// list.
		/// </summary>
		public static string Tutorial(string gameScript) {
			TextPreset p = Current;
			if (p == null || gameScript == null) return gameScript;
			List<string> notes = new List<string>();
			string script = p.ApplyTutorial(gameScript, notes);
			foreach (string note in notes) NoteStale(note, note);
			return script;
		}

		/// <summary>
		/// Swaps are copied field by field and ops through their Clone, so editing the copy never
		/// reaches this preset; StaleWhy comes along with each op.
		/// </summary>
		public TextPreset Clone() {
			TextPreset c = new TextPreset { Name = Name };
			foreach (Txt.Swap s in Swaps)
				c.Swaps.Add(new Txt.Swap { Find = s.Find, With = s.With, Mode = s.Mode, MatchCase = s.MatchCase, Where = s.Where });
			foreach (CodexOp op in CodexOps) c.CodexOps.Add(op.Clone());
			foreach (StepOp op in TutorialOps) c.TutorialOps.Add(op.Clone());
			return c;
		}

		public bool Empty {
			get { return Swaps.Count == 0 && CodexOps.Count == 0 && TutorialOps.Count == 0; }
		}

		/// <summary>
		/// The bit values come from ReadSwap: 1 screens, 2 codex, 4 tutorial.
		/// </summary>
		private bool AnySwap(byte @where) {
			for (int i = 0; i < Swaps.Count; i++) if ((Swaps[i].Where & @where) != 0) return true;
			return false;
		}

		public static TextPreset Current { get { return _isLive ? _live : _baked; } }
		public static TextPreset Baked { get { return _baked; } }
		public static bool IsLive { get { return _isLive; } }
		/// <summary>
		/// Rises by one on every Bump, so a caller holding an older value knows the shown preset or
		/// its cached results changed.
		/// </summary>
		public static int Version { get; private set; }
		public static event Action Changed;
		public static IList<string> Stale { get { return _stale; } }

		/// <summary>
		/// While a live preset shows, a new baked one changes nothing visible, so there is nothing
		/// to bump until SetLive(null).
		/// </summary>
		public static void SetBaked(TextPreset p) {
			_baked = p;
			if (!_isLive) Bump();
		}

		public static void SetLive(TextPreset p) {
			_live = p;
			_isLive = p != null;
			Bump();
		}

		/// <summary>
		/// The cached plan and stale notes belong to the preset that was showing, so they are
		/// cleared before handlers run. Each handler is called separately, so one that throws does
		/// not stop the rest; LastFault keeps the last such message.
		/// </summary>
		private static void Bump() {
			Version++;
			_plan = null;
			_planFor = null;
			_stale.Clear();
			_staleKeys.Clear();
			Action handlers = Changed;
			if (handlers == null) return;
			foreach (Action h in handlers.GetInvocationList()) {
				try {
					h();
				} catch (Exception e) {
					LastFault = e.GetType().Name + ": " + e.Message;
				}
			}
		}

		private static void NoteStale(string key, string line) {
			if (_staleKeys.Add(key)) _stale.Add(line);
		}

		/// <summary>
		/// Runs the full check against the given game data, adds every note to the stale list once,
		/// and returns the stale op count.
		/// </summary>
		public static int NoteStaleNow(IList<string> gameIds, Func<string, string> gameMarkupOf, string tutorialScript) {
			TextPreset p = Current;
			if (p == null) return 0;
			List<string> notes = new List<string>();
			int stale = p.CheckStale(gameIds, gameMarkupOf, tutorialScript, notes);
			for (int i = 0; i < notes.Count; i++) NoteStale(notes[i], notes[i]);
			return stale;
		}

		/// <summary>
		/// The hash covers Norm of the text as UTF-8 and is written as 32 lowercase hex digits, the
		/// form ValidMd5 accepts.
		/// </summary>
		public static string Md5(string text) {
			byte[] hash;
			using (MD5 md5 = MD5.Create()) {
				hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Norm(text)));
			}
			StringBuilder sb = new StringBuilder(32);
			for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
			return sb.ToString();
		}

		/// <summary>
		/// Drops comment lines and trailing spaces and tabs, removes leading and trailing blank
		/// lines, and turns each run of blank lines into one. Example: "a  \n// c\n\n\nb\n" becomes
		/// "a\n\nb".
		/// </summary>
		public static string Norm(string text) {
			if (string.IsNullOrEmpty(text)) return "";
			List<string> lines = Lines(text);
			StringBuilder sb = new StringBuilder(text.Length);
			bool gap = false;
			for (int i = 0; i < lines.Count; i++) {
				string line = lines[i].TrimEnd(' ', '\t');
				if (line.TrimStart(' ').StartsWith("//", StringComparison.Ordinal)) continue;
				if (line.Length == 0) {
					gap = sb.Length > 0;
				} else {
					if (gap) sb.Append('\n');
					if (sb.Length > 0) sb.Append('\n');
					gap = false;
					sb.Append(line);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// "\r\n" and a lone '\r' both become '\n'; the result always has at least one element, and
		/// a trailing newline gives a final "".
		/// </summary>
		public static List<string> Lines(string text) {
			return new List<string>((text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'));
		}

		/// <summary>
		/// Exact swaps match the whole string, and the first match decides the result, skipping all
		/// others. Otherwise every word and any swap for these places runs in list order, each on
		/// the previous result, so one swap's output can be matched by a later one.
		/// </summary>
		public string SwapText(string s, byte @where) {
			if (string.IsNullOrEmpty(s) || Swaps.Count == 0) return s;
			for (int i = 0; i < Swaps.Count; i++) {
				Txt.Swap sw = Swaps[i];
				if (sw.Mode == 1 && (sw.Where & @where) != 0) {
					if (sw.MatchCase ? s == sw.Find : string.Equals(s, sw.Find, StringComparison.OrdinalIgnoreCase))
						return sw.MatchCase ? sw.With : Txt.Cased(sw.With, s);
				}
			}
			string result = s;
			for (int i = 0; i < Swaps.Count; i++) {
				Txt.Swap sw = Swaps[i];
				if (sw.Mode != 1 && (sw.Where & @where) != 0) result = Txt.ReplaceAll(result, sw);
			}
			return result;
		}

		/// <summary>
		/// Returns the preset's own swap objects, not copies.
		/// </summary>
		public List<Txt.Swap> ScreenSwaps() {
			List<Txt.Swap> list = new List<Txt.Swap>();
			for (int i = 0; i < Swaps.Count; i++) if ((Swaps[i].Where & 1) != 0) list.Add(Swaps[i]);
			return list;
		}

		/// <summary>
		/// Problems that make the whole file unreadable return null; problems with one item skip
		/// only that item and the rest is read. A file version newer than FileVersion is read
		/// anyway, with a note.
		/// </summary>
		public static TextPreset Parse(string json, out List<string> problems) {
			problems = new List<string>();
			if (string.IsNullOrEmpty(json)) {
				problems.Add("empty");
				return null;
			}
			if (json.Length > MaxBytes) {
				problems.Add("too big (" + json.Length + " characters, at most " + MaxBytes + ")");
				return null;
			}
			JReader reader = new JReader(json);
			object root = reader.Root();
			if (reader.Err != null) {
				problems.Add("not JSON: " + reader.Err);
				return null;
			}
			JObj o = root as JObj;
			if (o == null) {
				problems.Add("not a JSON object");
				return null;
			}
			string kind = o.Str("kind");
			if (kind != Kind) {
				problems.Add("not a text preset (kind '" + Clip(kind ?? "?") + "')");
				return null;
			}
			TextPreset p = new TextPreset();
			// The version defaults to 1 when "v" is missing or not a number.
			double v = o.Num("v", 1d);
			if (v > FileVersion)
				problems.Add("file version " + v.ToString(CultureInfo.InvariantCulture) + " is newer than this game's " + FileVersion + " -- what it knows is read");
			string name = o.Str("name") ?? "";
			p.Name = Safe(name);
			if (p.Name != name) problems.Add("the name '" + Clip(name) + "' is read as '" + p.Name + "' (a-z 0-9 - only, at most 48)");

			List<object> swaps = o.Arr("swaps");
			if (swaps != null) {
				for (int i = 0; i < swaps.Count; i++) {
					// The cap counts accepted swaps, so rejected ones do not use it up.
					if (p.Swaps.Count >= MaxSwaps) {
						problems.Add("more than " + MaxSwaps + " swaps -- the rest are skipped");
						break;
					}
					string why;
					Txt.Swap s = ReadSwap(swaps[i] as JObj, out why);
					if (s == null) problems.Add("swap " + i + " skipped: " + why);
					else p.Swaps.Add(s);
				}
			} else if (o.Has("swaps")) {
				problems.Add("'swaps' is not a list");
			}

			List<object> codex = o.Arr("codex");
			if (codex != null) {
				for (int i = 0; i < codex.Count; i++) {
					if (p.CodexOps.Count >= MaxCodexOps) {
						problems.Add("more than " + MaxCodexOps + " codex ops -- the rest are skipped");
						break;
					}
					string why;
					CodexOp c = ReadCodexOp(codex[i] as JObj, out why);
					if (c == null) problems.Add("codex op " + i + " skipped: " + why);
					else p.CodexOps.Add(c);
				}
			} else if (o.Has("codex")) {
				problems.Add("'codex' is not a list");
			}

			List<object> tutorial = o.Arr("tutorial");
			if (tutorial != null) {
				for (int i = 0; i < tutorial.Count; i++) {
					if (p.TutorialOps.Count >= MaxTutorialOps) {
						problems.Add("more than " + MaxTutorialOps + " tutorial ops -- the rest are skipped");
						break;
					}
					string why;
					StepOp s = ReadStepOp(tutorial[i] as JObj, out why);
					if (s == null) problems.Add("tutorial op " + i + " skipped: " + why);
					else p.TutorialOps.Add(s);
				}
			} else if (o.Has("tutorial")) {
				problems.Add("'tutorial' is not a list");
			}
			return p;
		}

		/// <summary>
		/// Find and with default to "", mode to "word", case to false, and places to all three (7)
		/// when "where" is absent. An unknown mode or place rejects the swap; Txt.Problem has the
		/// last word.
		/// </summary>
		private static Txt.Swap ReadSwap(JObj o, out string why) {
			why = null;
			if (o == null) {
				why = "not an object";
				return null;
			}
			// The length check runs before anything else so an oversized swap is rejected without
			// further reading.
			Txt.Swap s = new Txt.Swap { Find = o.Str("find") ?? "", With = o.Str("with") ?? "" };
			if (s.Find.Length > MaxFind || s.With.Length > MaxFind) {
				why = "FIND / WITH longer than " + MaxFind;
				return null;
			}
			string mode = o.Str("mode") ?? "word";
			if (mode == "word") s.Mode = 0;
			else if (mode == "exact") s.Mode = 1;
			else if (mode == "any") s.Mode = 2;
			else {
				why = "an unknown mode '" + Clip(mode) + "' (word, exact, any)";
				return null;
			}
			s.MatchCase = o.Bool("case", false);
			List<object> places = o.Arr("where");
			if (places != null) {
				byte w = 0;
				for (int i = 0; i < places.Count; i++) {
					string place = places[i] as string;
					if (place == "screens") w |= 1;
					else if (place == "codex") w |= 2;
					else if (place == "tutorial") w |= 4;
					else {
						why = "an unknown place '" + Clip(place ?? "?") + "' (screens, codex, tutorial)";
						return null;
					}
				}
				s.Where = w;
			} else {
				if (o.Has("where")) {
					why = "'where' is not a list";
					return null;
				}
				s.Where = 7;
			}
			why = Txt.Problem(s);
			return why != null ? null : s;
		}

		/// <summary>
		/// Every member is read as given, null when absent or not a string, and CodexOpProblem
		/// decides whether the op is kept.
		/// </summary>
		private static CodexOp ReadCodexOp(JObj o, out string why) {
			why = null;
			if (o == null) {
				why = "not an object";
				return null;
			}
			CodexOp c = new CodexOp {
				Op = o.Str("op") ?? "", Ch = o.Str("ch") ?? "", Id = o.Str("id"), To = o.Str("to"), After = o.Str("after"),
				Title = o.Str("title"), Summary = o.Str("summary"), Body = o.Str("body"), Text = o.Str("text"), Base = o.Str("base")
			};
			why = CodexOpProblem(c);
			return why != null ? null : c;
		}

		/// <summary>
		/// Checks the chapter id and base for every op, then the fields its kind needs.
		/// </summary>
		public static string CodexOpProblem(CodexOp c) {
			if (c == null) return "no op";
			if (!ValidCodexId(c.Ch)) return "the chapter '" + Clip(c.Ch) + "' is not an id ([a-z0-9-]+)";
			if (c.Base != null && !ValidMd5(c.Base)) return "the base is not an md5";
			string why;
			switch (c.Op) {
			case "edit":
				if (!ValidCodexId(c.Id)) return "the section '" + Clip(c.Id) + "' is not an id";
				if (c.Title == null && c.Body == null) return "an edit changes nothing (no title, no body)";
				// The intro has no heading, so there is no title to set.
				if (c.Id == "intro" && c.Title != null) return "the intro has no title";
				if (c.Ch == PrivacyChapter && c.Id == "intro") return "the privacy chapter's date line is never edited";
				if (c.Title != null && (why = TitleProblem(c.Title)) != null) return why;
				if (c.Body != null && (why = MarkupProblem(c.Body, false)) != null) return why;
				return null;
			case "add":
				if (!ValidCodexId(c.Id) || c.Id == "intro") return "the new section '" + Clip(c.Id) + "' is not an id";
				why = null;
				// `why` stays null when the title is missing, so the fallback message names what
				// is absent.
				if (c.Title == null || (why = TitleProblem(c.Title)) != null) return why ?? "a new section needs a title";
				if (string.IsNullOrEmpty(c.Body) || c.Body.Trim().Length == 0) return "a new section needs a body";
				if ((why = MarkupProblem(c.Body, false)) != null) return why;
				if (c.After != null && c.After.Length > 0 && !ValidCodexId(c.After)) return "'after' is not a section id";
				return null;
			case "move":
				if (!ValidCodexId(c.Id)) return "the section '" + Clip(c.Id) + "' is not an id";
				if (c.Id == "intro") return "the intro cannot move (it has no heading)";
				if (c.To != null && !ValidCodexId(c.To)) return "'to' is not a chapter id";
				if (c.After != null && c.After.Length > 0 && !ValidCodexId(c.After)) return "'after' is not a section id";
				// Anchoring a section on itself would leave Insert nowhere to put it once it is
				// removed.
				if (c.After == c.Id) return "a section cannot follow itself";
				return null;
			case "hide":
				if (!ValidCodexId(c.Id)) return "the section '" + Clip(c.Id) + "' is not an id";
				if (c.Ch == PrivacyChapter && c.Id == "intro") return "the privacy chapter's date line is never hidden";
				return null;
			case "head":
				if (c.Title == null && c.Summary == null) return "a head op changes nothing (no title, no summary)";
				if (c.Title != null && (why = TitleProblem(c.Title)) != null) return why;
				if (c.Summary != null && (why = SummaryProblem(c.Summary)) != null) return why;
				return null;
			case "chapter":
				why = null;
				if (c.Title == null || (why = TitleProblem(c.Title)) != null) return why ?? "a new chapter needs a title";
				if (c.Summary != null && (why = SummaryProblem(c.Summary)) != null) return why;
				if (string.IsNullOrEmpty(c.Text) || c.Text.Trim().Length == 0) return "a new chapter needs its text";
				if ((why = MarkupProblem(c.Text, true)) != null) return why;
				if (c.After != null && c.After.Length > 0 && !ValidCodexId(c.After)) return "'after' is not a chapter id";
				// A chapter anchored on itself is refused for the same reason.
				if (c.After == c.Ch) return "a chapter cannot follow itself";
				return null;
			default:
				return "an unknown op '" + Clip(c.Op) + "' (edit, add, move, hide, head, chapter)";
			}
		}

		private static string TitleProblem(string t) {
			if (t.Trim().Length == 0) return "an empty title";
			if (t.Length > MaxTitle) return "a title of " + t.Length + " characters (at most " + MaxTitle + ")";
			for (int i = 0; i < t.Length; i++) {
				char c = t[i];
				if (c < ' ' || c > '~' || c == '<' || c == '"') return "the title holds a character the codex cannot show (" + (int)c + ")";
			}
			if (t.IndexOf("{#", StringComparison.Ordinal) >= 0) return "the title holds '{#' (the section id is kept by the game)";
			return null;
		}

		/// <summary>
		/// Unlike a title, a summary may hold '"', since it is written unquoted.
		/// </summary>
		private static string SummaryProblem(string t) {
			if (t.Trim().Length == 0) return "an empty summary";
			if (t.Length > SummaryMax) return "a summary of " + t.Length + " characters (at most " + SummaryMax + ")";
			for (int i = 0; i < t.Length; i++) {
				char c = t[i];
				if (c < ' ' || c > '~' || c == '<') return "the summary holds a character the codex cannot show (" + (int)c + ")";
			}
			return null;
		}

		/// <summary>Markup the codex can show: what the author's own lines say, nothing more.</summary>
		public static string MarkupProblem(string t, bool chapter) {
			if (t.Length > MaxBody) return "a text of " + t.Length + " characters (at most " + MaxBody + ")";
			for (int i = 0; i < t.Length; i++) {
				char c = t[i];
				if (c == '\n' || c == '\r') continue;
				if (c == '\t') return "a tab (use spaces)";
				if (c < ' ' || c > '~') return "a character the codex cannot show (" + (int)c + ") at " + i;
				if (c == '<') return "a '<' (the codex draws rich text: it would start a tag)";
			}
			List<string> lines = Lines(t);
			for (int i = 0; i < lines.Count; i++) {
				string line = lines[i];
				if (line.Length == 0) continue;
				if (line[0] == '@') return "line " + (i + 1) + " is a directive ('@' lines belong to the chapter's head)";
				if (line[0] == '#' && !chapter) return "line " + (i + 1) + " is a section line (one op = one section; add another section instead)";
			}
			return null;
		}

		/// <summary>
		/// "lines" and "variants" set to JSON null count as absent. Variant members keep their file
		/// order, and a repeated key stays twice so StepOpProblem can reject it.
		/// </summary>
		private static StepOp ReadStepOp(JObj o, out string why) {
			why = null;
			if (o == null) {
				why = "not an object";
				return null;
			}
			StepOp s = new StepOp { Step = o.Str("step") ?? "", Tag = o.Str("tag"), Hint = o.Str("hint"), Base = o.Str("base") };
			List<object> lines = o.Arr("lines");
			if (lines != null) {
				s.Lines = new List<string>();
				for (int i = 0; i < lines.Count; i++) {
					string line = lines[i] as string;
					if (line == null) {
						why = "a line that is not text";
						return null;
					}
					s.Lines.Add(line);
				}
			} else if (o.Has("lines") && !o.IsNull("lines")) {
				why = "'lines' is not a list";
				return null;
			}
			JObj variants = o.Obj("variants");
			if (variants != null) {
				s.Variants = new List<KeyValuePair<string, List<string>>>();
				foreach (KeyValuePair<string, object> item in variants.Items) {
					List<object> list = item.Value as List<object>;
					if (list == null) {
						why = "the variant '" + Clip(item.Key) + "' is not a list";
						return null;
					}
					List<string> texts = new List<string>();
					for (int i = 0; i < list.Count; i++) {
						string line = list[i] as string;
						if (line == null) {
							why = "a variant line that is not text";
							return null;
						}
						texts.Add(line);
					}
					s.Variants.Add(new KeyValuePair<string, List<string>>(item.Key, texts));
				}
			} else if (o.Has("variants") && !o.IsNull("variants")) {
				why = "'variants' is not an object";
				return null;
			}
			why = StepOpProblem(s);
			return why != null ? null : s;
		}

		/// <summary>
		/// An empty tag or hint passes here because ApplyTutorial reads "" as "remove it".
		/// </summary>
		public static string StepOpProblem(StepOp s) {
			if (s == null) return "no op";
			if (!ValidStepId(s.Step)) return "the step '" + Clip(s.Step) + "' is not a step id";
			if (s.Base != null && !ValidMd5(s.Base)) return "the base is not an md5";
			if (s.Lines == null && s.Tag == null && s.Hint == null && s.Variants == null) return "the op changes nothing";
			string why;
			if (s.Lines != null) {
				if (s.Lines.Count > TutLines) return "more than " + TutLines + " lines";
				for (int i = 0; i < s.Lines.Count; i++)
					if ((why = TutLineProblem(s.Lines[i], TutLine, true)) != null) return "line " + (i + 1) + ": " + why;
			}
			if (s.Tag != null && s.Tag.Length > 0 && (why = TutLineProblem(s.Tag, TutTag, false)) != null) return "the tag: " + why;
			if (s.Hint != null && s.Hint.Length > 0 && (why = TutLineProblem(s.Hint, TutLine, false)) != null) return "the hint: " + why;
			if (s.Variants != null) {
				if (s.Variants.Count > TutVariantTags) return "more than " + TutVariantTags + " variants";
				HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
				foreach (KeyValuePair<string, List<string>> v in s.Variants) {
					if (!ValidVariantTag(v.Key)) return "a bad variant tag '" + Clip(v.Key) + "'";
					if (!seen.Add(v.Key)) return "the variant '" + v.Key + "' twice";
					if (v.Value.Count > TutLines) return "the variant '" + v.Key + "' has more than " + TutLines + " lines";
					for (int i = 0; i < v.Value.Count; i++)
						if ((why = TutLineProblem(v.Value[i], TutLine, false)) != null) return "the variant '" + v.Key + "': " + why;
				}
			}
			return null;
		}

		/// <summary>One line of a step (at most max characters, printable, known tokens only).</summary>
		public static string TutLineProblem(string l, int max, bool own) {
			if (l == null) return "no text";
			string t = l.Trim();
			if (t.Length == 0) return "an empty line";
			if (t.Length > max) return t.Length + " characters (at most " + max + ")";
			for (int i = 0; i < t.Length; i++) {
				char c = t[i];
				if (c < ' ' || c > '~') return "a character the strip cannot show (" + (int)c + ")";
			}
			if (own && (t[0] == '#' || t[0] == '@' || t.StartsWith("? ", StringComparison.Ordinal) || t.StartsWith("//", StringComparison.Ordinal)))
				return "it would read as a directive";
			for (int i = 0; i < t.Length; i++) {
				if (t[i] != '{') continue;
				int close = t.IndexOf('}', i + 1);
				if (close < 0) break;
				string token = t.Substring(i + 1, close - i - 1);
				if (Array.IndexOf(TutTokens, token) < 0) return "an unknown token {" + Clip(token) + "}";
				i = close;
			}
			return null;
		}

		/// <summary>
		/// Writes a fixed layout in the shape Parse reads: null fields are left out, places are
		/// listed as screens, codex, tutorial, and StaleWhy is never written.
		/// </summary>
		public string ToJson() {
			StringBuilder sb = new StringBuilder(1024);
			sb.Append("{\n  \"kind\": \"").Append(Kind).Append("\",\n  \"v\": ").Append(FileVersion).Append(",\n  \"name\": ");
			Str(sb, Safe(Name));
			sb.Append(",\n  \"swaps\": [");
			for (int i = 0; i < Swaps.Count; i++) {
				Txt.Swap s = Swaps[i];
				sb.Append(i == 0 ? "\n    { " : ",\n    { ");
				sb.Append("\"find\": ");
				Str(sb, s.Find);
				sb.Append(", \"with\": ");
				Str(sb, s.With ?? "");
				// Any mode other than 1 or 2 is written as "word".
				sb.Append(", \"mode\": \"").Append(s.Mode == 1 ? "exact" : s.Mode == 2 ? "any" : "word").Append('"');
				sb.Append(", \"case\": ").Append(s.MatchCase ? "true" : "false");
				sb.Append(", \"where\": [");
				bool first = true;
				if ((s.Where & 1) != 0) {
					sb.Append("\"screens\"");
					first = false;
				}
				if ((s.Where & 2) != 0) {
					if (!first) sb.Append(", ");
					sb.Append("\"codex\"");
					first = false;
				}
				if ((s.Where & 4) != 0) {
					if (!first) sb.Append(", ");
					sb.Append("\"tutorial\"");
				}
				sb.Append("] }");
			}
			sb.Append(Swaps.Count == 0 ? "],\n  \"codex\": [" : "\n  ],\n  \"codex\": [");
			for (int i = 0; i < CodexOps.Count; i++) {
				CodexOp c = CodexOps[i];
				sb.Append(i == 0 ? "\n    { " : ",\n    { ");
				sb.Append("\"op\": ");
				Str(sb, c.Op);
				sb.Append(", \"ch\": ");
				Str(sb, c.Ch);
				Field(sb, "id", c.Id);
				Field(sb, "to", c.To);
				Field(sb, "after", c.After);
				Field(sb, "title", c.Title);
				Field(sb, "summary", c.Summary);
				Field(sb, "body", c.Body);
				Field(sb, "text", c.Text);
				Field(sb, "base", c.Base);
				sb.Append(" }");
			}
			sb.Append(CodexOps.Count == 0 ? "],\n  \"tutorial\": [" : "\n  ],\n  \"tutorial\": [");
			for (int i = 0; i < TutorialOps.Count; i++) {
				StepOp s = TutorialOps[i];
				sb.Append(i == 0 ? "\n    { " : ",\n    { ");
				sb.Append("\"step\": ");
				Str(sb, s.Step);
				if (s.Lines != null) {
					sb.Append(", \"lines\": ");
					StrList(sb, s.Lines);
				}
				Field(sb, "tag", s.Tag);
				Field(sb, "hint", s.Hint);
				if (s.Variants != null) {
					sb.Append(", \"variants\": {");
					for (int k = 0; k < s.Variants.Count; k++) {
						sb.Append(k == 0 ? " " : ", ");
						Str(sb, s.Variants[k].Key);
						sb.Append(": ");
						StrList(sb, s.Variants[k].Value);
					}
					sb.Append(s.Variants.Count == 0 ? "}" : " }");
				}
				Field(sb, "base", s.Base);
				sb.Append(" }");
			}
			sb.Append(TutorialOps.Count == 0 ? "]\n}\n" : "\n  ]\n}\n");
			return sb.ToString();
		}

		/// <summary>
		/// Leaving out null members means Parse reads them back as null, keeping "null means the
		/// game's" across a save.
		/// </summary>
		private static void Field(StringBuilder sb, string key, string val) {
			if (val == null) return;
			sb.Append(", \"").Append(key).Append("\": ");
			Str(sb, val);
		}

		private static void StrList(StringBuilder sb, List<string> l) {
			sb.Append('[');
			for (int i = 0; i < l.Count; i++) {
				if (i > 0) sb.Append(", ");
				Str(sb, l[i]);
			}
			sb.Append(']');
		}

		private static void Str(StringBuilder sb, string s) {
			sb.Append('"');
			if (s != null) {
				for (int i = 0; i < s.Length; i++) {
					char c = s[i];
					switch (c) {
					case '"': sb.Append("\\\""); continue;
					case '\\': sb.Append("\\\\"); continue;
					case '\n': sb.Append("\\n"); continue;
					case '\r': sb.Append("\\r"); continue;
					case '\t': sb.Append("\\t"); continue;
					}
					if (c < ' ' || c > '~') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
					else sb.Append(c);
				}
			}
			sb.Append('"');
		}

		/// <summary>
		/// Keeps only a-z, 0-9 and '-', up to 48 characters; uppercase is dropped, not lowered.
		/// Example: "My Preset!" becomes "yreset".
		/// </summary>
		public static string Safe(string s) {
			if (string.IsNullOrEmpty(s)) return "";
			StringBuilder sb = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++) {
				char c = s[i];
				if ((c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-') && sb.Length < 48) sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// 1 to 40 characters of a-z, 0-9 and '-'; the same rule covers chapter, section and anchor
		/// ids.
		/// </summary>
		public static bool ValidCodexId(string id) {
			if (string.IsNullOrEmpty(id) || id.Length > 40) return false;
			for (int i = 0; i < id.Length; i++) {
				char c = id[i];
				if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-')) return false;
			}
			return true;
		}

		/// <summary>
		/// Like a codex id but also allows '.'.
		/// </summary>
		public static bool ValidStepId(string id) {
			if (string.IsNullOrEmpty(id) || id.Length > 40) return false;
			for (int i = 0; i < id.Length; i++) {
				char c = id[i];
				if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '.' || c == '-')) return false;
			}
			return true;
		}

		/// <summary>
		/// Up to 24 characters; also allows '_'.
		/// </summary>
		public static bool ValidVariantTag(string tag) {
			if (string.IsNullOrEmpty(tag) || tag.Length > 24) return false;
			for (int i = 0; i < tag.Length; i++) {
				char c = tag[i];
				if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-' || c == '_')) return false;
			}
			return true;
		}

		/// <summary>
		/// Only lowercase hex is accepted, matching what Md5 writes.
		/// </summary>
		private static bool ValidMd5(string s) {
			if (s == null || s.Length != 32) return false;
			for (int i = 0; i < s.Length; i++) {
				char c = s[i];
				if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) return false;
			}
			return true;
		}

		/// <summary>
		/// At most 40 characters for messages, with non-printable ones shown as '?' and "..." when
		/// cut.
		/// </summary>
		private static string Clip(string s) {
			if (s == null) return "";
			StringBuilder sb = new StringBuilder(Math.Min(s.Length, 43));
			for (int i = 0; i < s.Length && sb.Length < 40; i++) sb.Append(s[i] >= ' ' && s[i] <= '~' ? s[i] : '?');
			if (s.Length > 40) sb.Append("...");
			return sb.ToString();
		}

		/// <summary>
		/// Keeps every member in file order, duplicates included: Get returns the last value for a
		/// key, Has finds any.
		/// </summary>
		private sealed class JObj {
			public readonly List<KeyValuePair<string, object>> Items = new List<KeyValuePair<string, object>>();

			public object Get(string k) {
				for (int i = Items.Count - 1; i >= 0; i--) if (Items[i].Key == k) return Items[i].Value;
				return null;
			}
			public bool Has(string k) {
				for (int i = 0; i < Items.Count; i++) if (Items[i].Key == k) return true;
				return false;
			}
			/// <summary>
			/// Separates an explicit null, which Get returns as JNull, from an absent member, for
			/// which Get returns null.
			/// </summary>
			public bool IsNull(string k) { return Has(k) && Get(k) is JNull; }
			public string Str(string k) { return Get(k) as string; }
			public List<object> Arr(string k) { return Get(k) as List<object>; }
			public JObj Obj(string k) { return Get(k) as JObj; }
			/// <summary>
			/// Numbers are always read as double, so the default applies when the member is absent
			/// or of another type.
			/// </summary>
			public double Num(string k, double def) {
				object v = Get(k);
				return v is double ? (double)v : def;
			}
			public bool Bool(string k, bool def) {
				object v = Get(k);
				return v is bool ? (bool)v : def;
			}
		}

		/// <summary>
		/// Stands for a JSON null so that it differs from a missing member.
		/// </summary>
		private sealed class JNull {
			public static readonly JNull It = new JNull();
		}

		/// <summary>A small, bounded JSON reader: depth, value count and string length are capped.</summary>
		private sealed class JReader {
			private const int MaxDepth = 12;
			private const int MaxValues = 400000;
			private const int MaxStr = 131072;
			private readonly string s;
			private int i;
			/// <summary>
			/// Counts every value in the whole document, not per list.
			/// </summary>
			private int n;
			public string Err;

			public JReader(string text) {
				s = text;
			}

			public object Root() {
				object v = Value(0);
				if (Err == null) {
					Ws();
					if (i < s.Length) Fail("text after the end");
				}
				return Err != null ? null : v;
			}

			/// <summary>
			/// Only the first error is kept, with the position where it was found.
			/// </summary>
			private void Fail(string why) {
				if (Err == null) Err = why + " at character " + i;
			}

			private void Ws() {
				while (i < s.Length && (s[i] == ' ' || s[i] == '\n' || s[i] == '\r' || s[i] == '\t')) i++;
			}

			/// <summary>
			/// Depth grows by one per nested list or object, so a value at a depth above 12 fails
			/// the read.
			/// </summary>
			private object Value(int depth) {
				if (Err != null) return null;
				if (depth > MaxDepth) {
					Fail("nested too deep");
					return null;
				}
				if (++n > MaxValues) {
					Fail("too many values");
					return null;
				}
				Ws();
				if (i >= s.Length) {
					Fail("the text ends early");
					return null;
				}
				char c = s[i];
				if (c == '{') return Object(depth);
				if (c == '[') return Array(depth);
				if (c == '"') return String();
				if (c == 't') return Word("true", true);
				if (c == 'f') return Word("false", false);
				if (c == 'n') return Word("null", JNull.It);
				if (c == '-' || c >= '0' && c <= '9') return Number();
				Fail("an unexpected '" + (c >= ' ' && c <= '~' ? c.ToString() : "?") + "'");
				return null;
			}

			/// <summary>
			/// Matches the whole literal at the current position and moves past it.
			/// </summary>
			private object Word(string w, object v) {
				if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) {
					Fail("a bad word");
					return null;
				}
				i += w.Length;
				return v;
			}

			/// <summary>
			/// Scans a loose run of number characters and lets double.TryParse decide; over 40
			/// characters, NaN or infinity fails.
			/// </summary>
			private object Number() {
				int start = i;
				if (s[i] == '-') i++;
				while (i < s.Length && (s[i] >= '0' && s[i] <= '9' || s[i] == '.' || s[i] == 'e' || s[i] == 'E' || s[i] == '+' || s[i] == '-')) i++;
				double d;
				if (i - start > 40 || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d) || double.IsNaN(d) || double.IsInfinity(d)) {
					Fail("a bad number");
					return null;
				}
				return d;
			}

			private string String() {
				i++;
				StringBuilder sb = new StringBuilder();
				while (i < s.Length) {
					char c = s[i++];
					if (c == '"') return sb.ToString();
					if (c == '\\') {
						if (i >= s.Length) break;
						char e = s[i++];
						switch (e) {
						case '"': sb.Append('"'); break;
						case '\\': sb.Append('\\'); break;
						case '/': sb.Append('/'); break;
						case 'b': sb.Append('\b'); break;
						case 'f': sb.Append('\f'); break;
						case 'n': sb.Append('\n'); break;
						case 'r': sb.Append('\r'); break;
						case 't': sb.Append('\t'); break;
						case 'u': {
								int code;
								if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) {
									Fail("a bad \\u escape");
									return null;
								}
								sb.Append((char)code);
								i += 4;
								break;
							}
						default:
							Fail("a bad escape");
							return null;
						}
					} else if (c < ' ') {
						Fail("a raw control character in a string");
						return null;
					} else {
						sb.Append(c);
					}
					if (sb.Length > MaxStr) {
						Fail("a string longer than " + MaxStr);
						return null;
					}
				}
				Fail("a string never closed");
				return null;
			}

			/// <summary>
			/// After each value it needs ',' or ']'; "[1,]" fails because the value after the comma
			/// starts with ']'.
			/// </summary>
			private List<object> Array(int depth) {
				i++;
				List<object> list = new List<object>();
				Ws();
				if (i < s.Length && s[i] == ']') {
					i++;
					return list;
				}
				while (Err == null) {
					list.Add(Value(depth + 1));
					Ws();
					if (i >= s.Length) {
						Fail("a list never closed");
						return null;
					}
					if (s[i] == ',') {
						i++;
					} else if (s[i] == ']') {
						i++;
						return list;
					} else {
						Fail("a ',' or ']' expected");
					}
				}
				return null;
			}

			/// <summary>
			/// Member names must be strings; duplicate names are all kept, in order.
			/// </summary>
			private JObj Object(int depth) {
				i++;
				JObj o = new JObj();
				Ws();
				if (i < s.Length && s[i] == '}') {
					i++;
					return o;
				}
				while (Err == null) {
					Ws();
					if (i >= s.Length || s[i] != '"') {
						Fail("a member name expected");
						return null;
					}
					string key = String();
					if (Err != null) return null;
					Ws();
					if (i >= s.Length || s[i] != ':') {
						Fail("a ':' expected");
						return null;
					}
					i++;
					object v = Value(depth + 1);
					if (Err != null) return null;
					o.Items.Add(new KeyValuePair<string, object>(key, v));
					Ws();
					if (i >= s.Length) {
						Fail("an object never closed");
						return null;
					}
					if (s[i] == ',') {
						i++;
					} else if (s[i] == '}') {
						i++;
						return o;
					} else {
						Fail("a ',' or '}' expected");
					}
				}
				return null;
			}
		}
	}
}

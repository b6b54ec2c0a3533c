using System;
using System.Collections.Generic;
using System.Globalization;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.UI;

namespace Buddies.Cards.Consoles
{
    /// <summary>
    /// <para>The <c>fire-stream</c> frame: the cells that are actually firing, by
    /// what they represent, live.</para>
    /// </summary>
    /// <remarks>
    /// <para>This shows the cells that are firing hard enough to count, says
    /// what each one represents, and says it live.</para>
    /// <para>Two things are said per row. The <b>lobe chip</b> colour says who
    /// the cell belongs to. The <b>name</b> is the cell's actual meaning.</para>
    /// <para>A <b>concept</b> cell has no fixed meaning, so it is named by what
    /// feeds it most strongly.</para>
    /// </remarks>
    public sealed class FireStream
    {
        /// <summary>How many rows the frame can hold, including the verdict.</summary>
        public const int MAX_ROWS = 16;

        /// <summary>The empty sentence while Buddy is alive.</summary>
        public const string EMPTY_ALIVE =
            "Quiet — nothing is firing hard enough to name right now.";
        /// <summary>The empty sentence once Buddy has died.</summary>
        public const string EMPTY_DEAD = "Still. Buddy has passed on; nothing fires.";

        public const string TITLE = "WHAT IS FIRING · named, live";

        public const string KSUB =
            "The lit cells, named. A live stream of whatever is firing hardest " +
            "this instant, each labelled by what it actually represents — the " +
            "sense it carries, the need it is, the sound it heard, the action it " +
            "is voting for. Concept cells have no fixed meaning (they learn " +
            "theirs), so they are named by whatever is feeding them most strongly.";

        /// <summary>
        /// What each lobe is, in plain words: a short name and a longer
        /// description.
        /// </summary>
        public static readonly Dictionary<string, string[]> LOBE_INFO =
            new Dictionary<string, string[]>
        {
            {"stimulus", new[] {"inner weather", "what buddy feels chemically -- its own body state"}},
            {"noun", new[] {"things nearby", "what it sees around it: food, toy, seed, rock, thorn"}},
            {"verb", new[] {"your words", "the word it is hearing from you right now (fades fast)"}},
            {"drive", new[] {"its needs", "hunger, fatigue, pain, fear, loneliness, boredom, curiosity"}},
            {"general", new[] {"scratchpad", "blends signals together on the way to a decision"}},
            {"attention", new[] {"focus", "the one thing buddy has fixed on -- what it will go to, eat, play with, or avoid"}},
            {"perception", new[] {"where things are", "near or far, left or right, underfoot"}},
            {"concept", new[] {"meaning", "where senses, needs and words come together into what matters"}},
            {"decision", new[] {"what it does", "the winning cell here becomes buddy’s next action"}},
            {"episodic", new[] {"memory", "moments that mattered enough to remember"}},
            {"social", new[] {"not alone", "its sense of company when you are present"}},
            {"novelty", new[] {"surprise", "how much the world differs from what it expected"}},
            {"self", new[] {"sense of self", "its own mood, body and life-stage, felt from the inside"}},
        };

        /// <summary>
        /// The names of the cells of the lobes whose cells have a fixed meaning.
        /// </summary>
        public static readonly Dictionary<string, string[]> CELL_NAMES =
            new Dictionary<string, string[]>
        {
            {"drive", new[] {"hunger", "fatigue", "pain", "fear", "loneliness", "boredom", "curiosity", "mastery"}},
            {"stimulus", new[] {"glucose", "ATP", "oxygen", "CO2", "toxin", "heal", "adrenalin", "cortisol", "serotonin", "dopamine", "oxytocin", "novelty"}},
            {"perception", new[] {"closeness of the nearest", "is it to the right", "is it within reach", "where it stands"}},
            {"self", new[] {"its last action", "how plastic its mind is", "stress (cortisol)", "calm (serotonin)", "development", "drive (dopamine)", "life-stage", "arousal (adrenalin)"}},
            {"social", new[] {"bonding (oxytocin)", "loneliness", "company", "novelty", "you spoke just now", "you are speaking"}},
            {"episodic", new[] {"a recalled feeling", "how strong the memory", "a recalled action"}},
        };

        /// <summary>The hue of each lobe's rows and chips.</summary>
        public static readonly Dictionary<string, int> LOBE_HUE =
            new Dictionary<string, int>
        {
            {"stimulus", 190}, {"drive", 205}, {"perception", 186}, {"noun", 165},
            {"verb", 150}, {"attention", 210}, {"self", 265}, {"social", 320},
            {"episodic", 278}, {"novelty", 60}, {"concept", 255}, {"general", 172},
            {"decision", 45},
        };

        /// <summary>Per-lobe cell names.</summary>
        static readonly string[] DRIVE_N = CELL_NAMES["drive"];
        static readonly string[] STIM_N  = CELL_NAMES["stimulus"];
        static readonly string[] PERC_N  = CELL_NAMES["perception"];
        static readonly string[] SELF_N  = CELL_NAMES["self"];
        static readonly string[] SOCIAL_N = CELL_NAMES["social"];
        static readonly string[] EPI_N   = CELL_NAMES["episodic"];

        static readonly int CONCEPT = Norvanor.LobeIndex("concept");
        static readonly int DECISION = Norvanor.LobeIndex("decision");

        /// <summary>The first base cell of each known lobe, cached per brain.</summary>
        readonly int[] _off = new int[Norvanor.LOBES.Length];
        Brain _brain;

        /// <summary>
        /// Hottest-first insertion into two small arrays, holding the cell
        /// indices and their activities.
        /// </summary>
        /// <remarks>
        /// Strict <c>&gt;</c> at the tail keeps the earliest cell on a tie.
        /// </remarks>
        readonly int[] _topI = new int[MAX_ROWS + 1];
        readonly float[] _topA = new float[MAX_ROWS + 1];

        string[] _name;
        string[] _feed;
        string[] _win;
        string[] _winBase;

        /// <summary>The colour a lobe's row and chips wear.</summary>
        public static int HueOf(string id, int dflt)
        {
            int h;
            return id != null && LOBE_HUE.TryGetValue(id, out h) ? h : dflt;
        }

        /// <summary>The empty sentence, honest to whether Buddy has died.</summary>
        public static string Empty(Sim sim)
        {
            return sim == null || !sim.Alive ? EMPTY_DEAD : EMPTY_ALIVE;
        }

        /// <summary>Fill the frame with the hottest named cells; returns the row count.</summary>
        public int Build(Sim sim, BrainActivityReport ba, Row[] rows)
        {
            if (rows == null || rows.Length == 0 || sim == null || sim.Brain == null
                || sim.Neurons == null) return 0;

            Brain br = sim.Brain;
            float[] v = sim.Neurons;
            int n = v.Length;
            // This must run before the scan, because the name caches and lobe offsets are sized
            // per brain and per neuron count.
            Ensure(sim);

            int maxOut = Math.Min(MAX_ROWS, rows.Length);
            // One more slot than the rows shown is kept, so that if the winner also appears in the
            // top list and is skipped, a full set of rows can still be filled.
            int keep = maxOut + 1;
            int filled = 0;
            for (int i = 0; i < n; i++)
            {
                float a = v[i];
                // Only activity above 16 counts as firing; the negated comparison also drops NaN.
                if (!(a > 16)) continue;
                // Once the list is full, a cell that does not beat the coolest entry is ignored.
                // For equal activity the strict < in the shift loop keeps the earlier cell first.
                if (filled == keep && a <= _topA[keep - 1]) continue;
                if (filled < keep) filled++;
                int k = filled - 1;
                while (k > 0 && _topA[k - 1] < a)
                {
                    _topA[k] = _topA[k - 1];
                    _topI[k] = _topI[k - 1];
                    k--;
                }
                _topA[k] = a;
                _topI[k] = i;
            }

            // The report's winner takes precedence; the sim's is the fallback.
            int winner = ba != null ? ba.DecisionWinner : sim.DecWinner;
            int row = 0;
            if (sim.Alive && winner >= 0)
            {
                int lx = LobeIdx(br, winner);
                if (lx < 0) lx = DECISION;
                string lob = Norvanor.LOBES[lx];
                // With no known offset the local index becomes 0.
                int liw = winner - (_off[lx] >= 0 ? _off[lx] : winner);
                int kw;
                string nm = NameOf(sim, br, winner, lob, liw, winner, out kw);
                double aw = winner < n ? v[winner] : 0;
                if (double.IsNaN(aw)) aw = 0;
                // Round with the engine's MathRound; a value can be negative.
                int pw = (int)Math.Min(100, JsNum.MathRound((aw / 255.0) * 100));
                rows[row++] = new Row
                {
                    Lobe = lob,
                    Name = WinName(winner, nm),
                    Pct = Math.Max(14, pw),
                    Hue = HueOf(lob, 45),
                    Win = true,
                    Learned = false,
                };
            }
            for (int k = 0; k < filled && row < maxOut; k++)
            {
                int gi = _topI[k];
                float a = _topA[k];
                // The winner already has its own row at the top.
                if (gi == winner) continue;
                int lx = LobeIdx(br, gi);
                // A cell with no known lobe is treated as a concept cell and named by its feeders.
                if (lx < 0) lx = CONCEPT;
                string lob = Norvanor.LOBES[lx];
                int li = gi - (_off[lx] >= 0 ? _off[lx] : gi);
                int kind;
                string nm = NameOf(sim, br, gi, lob, li, winner, out kind);
                int pw = (int)Math.Min(100, JsNum.MathRound((a / 255.0) * 100));
                rows[row++] = new Row
                {
                    Lobe = lob,
                    Name = nm,
                    Pct = pw,
                    Hue = HueOf(lob, 190),
                    Win = kind == K_WIN,
                    Learned = kind == K_LEARNED,
                };
            }
            return row;
        }

        static int LobeIdx(Brain br, int gi)
        {
            int lx = br.NeuronLobe != null && gi >= 0 && gi < br.NeuronLobe.Length ?
                br.NeuronLobe[gi] : -1;
            return lx >= 0 && lx < Norvanor.LOBES.Length ? lx : -1;
        }

        void Ensure(Sim sim)
        {
            Brain br = sim.Brain;
            int n = sim.Neurons.Length;
            // A new brain rebuilds the offsets and clears every cache; the same brain with more
            // neurons only grows the arrays, keeping the cached names.
            if (br != _brain || _name == null)
            {
                _brain = br;
                for (int i = 0; i < _off.Length; i++) _off[i] = -1;
                // Offsets come from base cells only, so later-added cells do not move a lobe's
                // start.
                int bc = br.BaseNeuronCount > 0 ? br.BaseNeuronCount : n;
                for (int i = 0; i < bc; i++)
                {
                    int lx = LobeIdx(br, i);
                    if (lx >= 0 && _off[lx] < 0) _off[lx] = i;
                }
                _name = new string[n];
                _feed = new string[n];
                _win = new string[n];
                _winBase = new string[n];
            }
            else if (_name.Length < n)
            {
                Array.Resize(ref _name, n);
                Array.Resize(ref _feed, n);
                Array.Resize(ref _win, n);
                Array.Resize(ref _winBase, n);
            }
        }

        /// <summary>null where the index is out of range.</summary>
        static string At(string[] a, int i)
        {
            return a == null || i < 0 || i >= a.Length ? null : a[i];
        }

        string NameOf(Sim sim, Brain br, int gi, string lobe, int li, int decWinner, out int kind)
        {
            bool cached = gi >= 0 && gi < _name.Length;
            if (lobe == "concept" || lobe == "general")
            {
                // A mixing cell has no fixed meaning, so it is named by what drives it.
                kind = K_LEARNED;
                string fed = DominantFeeder(sim, br, gi);
                // A mixing cell's name is reused only while its dominant feeder is unchanged, so
                // the label follows rewiring.
                if (cached && _name[gi] != null && _feed[gi] == fed) return _name[gi];
                // Cells at or past the base count are reported as grown.
                int baseN = br.BaseNeuronCount != 0 ? br.BaseNeuronCount : 560;
                string nm = (gi >= baseN ? "a GROWN concept cell" :
                    (lobe == "general" ? "a blend cell" : "a concept cell"))
                    + (fed.Length > 0 ? " — mostly fed by " + fed : " (learned)");
                if (cached) { _name[gi] = nm; _feed[gi] = fed; }
                return nm;
            }
            kind = lobe == "decision" ? (gi == decWinner ? K_WIN : K_VOTE) : K_NONE;
            if (cached && _name[gi] != null) return _name[gi];
            string base_ = FixedName(br, gi, lobe, li);
            if (cached) _name[gi] = base_;
            return base_;
        }

        static string FixedName(Brain br, int gi, string lobe, int li)
        {
            switch (lobe)
            {
                case "decision":
                {
                    // The double modulo keeps the action index in 0..5 even when the difference is
                    // negative.
                    int k = ((br.Decision != null ? gi - br.Decision.Offset : li) % 6 + 6) % 6;
                    return "votes: " + Norvanor.ACTIONS[k];
                }
                case "drive":
                    // Drive cells 0..7 are the needs, and cells from 8 on reuse the same names as
                    // "just eased". For example, li 9 gives "fatigue just eased".
                    return (li < 8 ? At(DRIVE_N, li) ?? "a need" : At(DRIVE_N, li - 8) ?? "a need")
                        + (li < 8 ? " — a need it feels" : " just eased");
                case "stimulus":
                    return (At(STIM_N, li) ?? "a body signal") + " in its blood";
                case "noun":
                    return (li >= 0 && li < Norvanor.KIND_INFO.Length ? Norvanor.KIND_INFO[li].Name : "a thing")
                        + " is nearby";
                case "attention":
                    return "fixed on the " + (li >= 0 && li < Norvanor.KIND_INFO.Length ?
                        Norvanor.KIND_INFO[li].Name : "thing");
                case "verb":
                    return "a sound: cell " + li.ToString(CultureInfo.InvariantCulture) + " of the word code";
                case "perception":
                    return At(PERC_N, li) ?? "a sense of space";
                case "self":
                    return "self: " + (At(SELF_N, li) ?? "its own state");
                case "social":
                    return At(SOCIAL_N, li) ?? "a sense of company";
                case "episodic":
                    return At(EPI_N, li) ?? "a memory stirring";
                case "novelty":
                    return "surprise — the world differs from what it expected";
                default:
                    return lobe;
            }
        }

        string WinName(int gi, string baseName)
        {
            // Cached per cell for as long as its base name is the same string.
            bool cached = gi >= 0 && gi < _win.Length;
            // Reference equality is enough because NameOf hands back the cached string for an
            // unchanged name. A new string instance rebuilds the label.
            if (cached && _win[gi] != null && ReferenceEquals(_winBase[gi], baseName)) return _win[gi];
            string nm = baseName + " — winning";
            if (cached) { _win[gi] = nm; _winBase[gi] = baseName; }
            return nm;
        }

        /// <summary>
        /// Which lobe sends a cell its hardest input, by source activity times
        /// strength, skipping loose and pruned connections. Walked live, so a
        /// rewired network is named as it is, not as it was.
        /// </summary>
        static string DominantFeeder(Sim sim, Brain br, int gi)
        {
            if (br == null || br.Incoming == null || gi < 0 || gi >= br.Incoming.Length) return "";
            int[] edges = br.Incoming[gi];
            if (edges == null || edges.Length == 0) return "";
            float[] neu = sim.Neurons;
            float[] den = sim.Dendrites;
            byte[] loose = sim.Loose;
            byte[] pruned = sim.Pruned;
            int[] src = br.DSrc;
            int best = -1;
            double bn = 0;
            for (int i = 0; i < edges.Length; i++)
            {
                int c = edges[i];
                // Loose and pruned connections are skipped; arrays shorter than the connection
                // index do not exclude it.
                if (loose != null && c < loose.Length && loose[c] != 0) continue;
                if (pruned != null && c < pruned.Length && pruned[c] != 0) continue;
                int s = src[c];
                double w = (s >= 0 && s < neu.Length ? ConsoleKit.Nz(neu[s]) : 0) *
                    (den != null && c < den.Length ? ConsoleKit.Nz(den[c]) : 0);
                // Only a strictly positive product can win. With all inputs silent the result is
                // "" and the cell reads "(learned)".
                if (w > bn) { bn = w; best = s; }
            }
            if (best < 0) return "";
            int lx = LobeIdx(br, best);
            string lob = lx >= 0 ? Norvanor.LOBES[lx] : "";
            // A feed from another mixing cell is reported generically rather than by its lobe.
            if (lob == "concept" || lob == "general") return "the rest of the cortex";
            string[] info;
            return LOBE_INFO.TryGetValue(lob, out info) ? info[0] : lob;
        }

        // The kinds of cell NameOf reports.
        const int K_NONE = 0;
        const int K_VOTE = 1;
        const int K_WIN = 2;
        const int K_LEARNED = 3;

        /// <summary>One lit cell: a named row and its 0–100 strength.</summary>
        public struct Row
        {
            /// <summary>The lobe id ('stimulus', 'drive', 'concept', …): drives the chip.</summary>
            public string Lobe;
            /// <summary>What the cell represents, right now.</summary>
            public string Name;
            /// <summary>0..100, the row's bar.</summary>
            public int Pct;
            /// <summary>The lobe's hue, the engine's own for that lobe.</summary>
            public int Hue;
            public bool Win;
            public bool Learned;
        }
    }
}

using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// THE VALE: the one world its residents share. The grid and the marks it was founded on,
    /// the things lying about (one object list every resident's 2-D world points at), the
    /// clocks, and the vale-wide state of each subsystem (structures, wilds, ground, hearth,
    /// craft, links and their ledger, bouts, germs, words, contests).
    ///
    /// THE CLOCK. One vale tick is four rounds and one bio step: each round the residents'
    /// frames are frozen (<see cref="Snap"/>), each watches the others' last-round events, each
    /// takes one brain tick, then the per-round lifecycles run; after the fourth round every
    /// resident takes its bio tick and the per-tick parts run. Round is therefore Tick * 4 at
    /// every tick boundary.
    ///
    /// FAULTS. A resident whose step throws is faulted (skipped from then on, and reported in
    /// <see cref="Faulted"/> for the host to set aside); a vale part that throws is paused for
    /// the session and reported the same way with no sim.
    /// </summary>
    public sealed partial class ValeShared
    {
        /// <summary>The save's version; 6 and up carries the germs of a body vale.</summary>
        public const int VALE_VERSION = 6;
        /// <summary>Brain rounds per vale tick (the residents' Brain:Bio ratio).</summary>
        public const int ROUNDS_PER_TICK = Organism.Step.BRAIN_PER_BIO;
        /// <summary>Traces and events kept at most (the oldest go first).</summary>
        public const int TRACE_CAP = 512, EVENT_CAP = 4096;

        // ---- the world itself ----
        public string Seed;
        public double Span = World2D.SPAN_DEFAULT;
        public long Tick;
        public long Round;
        public byte[] Grid;
        public int GridN = World2D.GN;
        public List<WorldMark> Marks = new List<WorldMark>();

        // ---- who lives here, and the frozen frame they see each other by ----
        public readonly List<Sim> Residents = new List<Sim>();
        public NeighbourSnap[] Snap = new NeighbourSnap[0];

        // ---- the things, shared by every resident's world ----
        public readonly List<WorldObject> Objects = new List<WorldObject>();
        public int Held = -1;
        public int NextId;
        public uint Spawn;
        public Dictionary<int, int[]> MadeFeat;

        // ---- the vale's parts ----
        public List<Structure> Structures;
        public List<int> PendingDone;
        public WildsState Wilds;
        public GroundState Ground;
        public HearthState Hearth;
        public CraftState Craft;
        public FootLayer Foot;

        // ---- the vivarium: one species, links and litters ----
        public bool Vivarium, BodyVale, MindVale, FormVale, Operated;
        public int LifeScale = 1;
        public List<LinkPair> Links;
        public LinkLedger Ledger;
        public LinkStats LinkStats;
        public bool LinkDisabled;
        public IBirthWitness Witness;
        public List<Bout> Bouts;
        public GermTable Germs;
        public MindLexicon Lexicon;
        public SpeechFeed Speech;
        public bool WordsDisabled;
        public CuratorEvent CuratorEv;
        public List<ContestBout> Contests;
        public ContestTotals ContestTotals;
        public ContestLog ContestLog;
        public ContestFeed ContestFeed;
        public bool ContestsDisabled;

        // ---- what the host reads between ticks ----
        public readonly List<ValeEvent> Events = new List<ValeEvent>();
        public readonly List<ValeFault> Faulted = new List<ValeFault>();
        public readonly List<string> Traces = new List<string>();
        /// <summary>The vale parts paused this session, in the order they threw.</summary>
        public readonly List<string> SystemFaults = new List<string>();
        public ValeCursor Cursor;

        // Vale parts paused for this session after a fault (never saved: a reopened vale tries
        // them again).
        readonly HashSet<string> _paused = new HashSet<string>();

        /// <summary>True while a tick is half stepped (the sliced clock ran out mid-stride).</summary>
        public bool MidTick { get { return Cursor != null && !Cursor.AtBoundary; } }

        // ------------------------------------------------------------------ faults

        /// <summary>Whether this resident's step has thrown and it waits to be set aside.</summary>
        public bool IsFaulted(Sim sim)
        {
            if (sim == null) return false;
            for (int i = 0; i < Faulted.Count; i++) if (Faulted[i].Sim == sim) return true;
            return false;
        }

        /// <summary>Drops the faults of one resident, or (null) the faults of the vale's parts.
        /// A part once paused stays paused for the session.</summary>
        public void ClearFault(Sim sim)
        {
            for (int i = Faulted.Count - 1; i >= 0; i--) if (Faulted[i].Sim == sim) Faulted.RemoveAt(i);
        }

        /// <summary>Whether a vale part is paused for this session.</summary>
        bool Paused(string where) { return _paused.Contains(where); }

        void FaultSim(Sim sim, string where, Exception e)
        {
            if (IsFaulted(sim)) return;
            Faulted.Add(new ValeFault { Sim = sim, Where = where, Error = e, Tick = Tick });
            Trace("fault: " + Short(sim != null ? sim.GenomeSeed : null) + " threw in its " + where + ": " + (e != null ? e.GetType().Name + ": " + e.Message : "?"));
        }

        /// <summary>A vale part threw: it is paused for the session and reported once.</summary>
        void FaultPart(string where, Exception e)
        {
            if (!_paused.Add(where)) return;
            SystemFaults.Add(where);
            Faulted.Add(new ValeFault { Sim = null, Where = where, Error = e, Tick = Tick });
            Trace("fault: the vale's " + where + " threw and is paused: " + (e != null ? e.GetType().Name + ": " + e.Message : "?"));
        }

        public void FaultWords(Exception e) { WordsDisabled = true; FaultPart("words", e); }
        public void FaultCraft(Exception e) { FaultPart("craft", e); }
        public void FaultWilds(Exception e) { FaultPart("wilds", e); }
        internal void FaultHearth(Exception e) { FaultPart("hearth", e); }

        /// <summary>The banner for the newest paused part, or null when none is.</summary>
        public string FaultBanner()
        {
            if (SystemFaults.Count == 0) return null;
            return "THE VALE'S " + PartName(SystemFaults[SystemFaults.Count - 1]) + " STOPPED - PAUSED UNTIL THE VALE REOPENS";
        }

        /// <summary>A vale part's name as the host reports it.</summary>
        public static string PartName(string where)
        {
            switch (where)
            {
                case "hearth": return "HOMES";
                case "wilds": return "WILDS";
                case "craft": return "CRAFT";
                case "words": return "WORDS";
                case "links": return "LINKS AND LITTERS";
                case "germs": return "GERMS";
                case "play": return "PLAY";
                case "behave": return "GROOMING";
                case "society": return "SOCIETY";
                case "build": return "BUILDING";
                case "objects": return "THINGS";
                case "measure": return "MEASURE";
                default: return where == null ? "?" : where.ToUpperInvariant();
            }
        }

        /// <summary>Whether this life has thrown in the vale it lives in (a half-stepped life
        /// that must not be saved).</summary>
        public static bool FaultedIn(Sim sim)
        {
            ValeShared v = sim != null && sim.World != null ? sim.World.Shared : null;
            return v != null && v.IsFaulted(sim);
        }

        // ------------------------------------------------------------------ traces and events

        /// <summary>A line for the vale's log (refusals, bounds met).</summary>
        public void Trace(string line)
        {
            if (line == null) return;
            if (Traces.Count >= TRACE_CAP) Traces.RemoveAt(0);
            Traces.Add(line);
        }

        /// <summary>One thing a life carried out of its step, for the host to drain.</summary>
        public void Event(int kind, Sim sim, string to)
        {
            if (Events.Count >= EVENT_CAP) Events.RemoveAt(0);
            Events.Add(new ValeEvent { Kind = kind, Sim = sim, Id = sim != null ? sim.GenomeSeed : null, Tick = Tick, To = to });
        }

        static string Short(string seed)
        {
            return seed == null ? "?" : seed.Length <= 12 ? seed : seed.Substring(0, 12);
        }

        // ------------------------------------------------------------------ marks

        /// <summary>The marks as the vale keeps them: finite positions only, clamped into the
        /// unit square, kinds into 0..31, at most eight.</summary>
        public static List<WorldMark> SanMarks(IList<WorldMark> marks)
        {
            var next = new List<WorldMark>();
            if (marks == null) return next;
            for (int i = 0; i < marks.Count && next.Count < 8; i++)
            {
                WorldMark m = marks[i];
                if (!Js.IsFinite(m.X)) continue;
                next.Add(new WorldMark { X = Js.Clamp01(m.X), Y = Js.IsFinite(m.Y) ? Js.Clamp01(m.Y) : 0.5, Kind = JsNum.ClampInt(m.Kind, 0, 31) });
            }
            return next;
        }
    }
}

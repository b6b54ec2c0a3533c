using System;
using System.Collections.Generic;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using Buddies.Data;
using Buddies.Habitat.Kit;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// THE IN-HABITAT INSTANCE. The vale LIVES HERE. The scene builds a ValeShared (the
    /// walls and the sky, once), makes a runner, and every frame the runner STEPS THE
    /// VALE -- real ticks, 3 per second at x1. Doors and the hand's gestures are QUEUED
    /// and APPLIED BETWEEN TICKS. The rendering reads each life's CURRENT core fields.
    ///
    /// A species vale holds ONE species. When the room is over its adult cap (or its
    /// room, or the archive budget), settled adults MOVE OUT to the archive.
    /// </summary>
    public sealed class ValeRunner
    {
        public readonly ValeShared Vale;
        public readonly List<Resident> Residents = new List<Resident>();

        public double Speed = 1.0;          // x1 / x2 / x4 only (the ladder), plus pause
        public const double BIO_PER_SEC = 3.0;  // bioticks per second at x1
        public volatile bool Frozen;        // edit/render mode: the sim does NOT tick
        public long SessionBio;             // bioticks stepped this session (stats)
        public double LastStepMs, WorstStepMs;
        public int Dropped;                 // ticks the speed cap did not step (debt cap)
        public ArchiveStore Store;          // write-through after deaths/births (null in harness)
        public Func<EntityRow, Sim, Sim> EnsureSpecies;        // promote a classic body into the species vale (the host's)
        public bool ViewOnly;               // the detached showcase: no door acts

        double _acc;                        // sim time owed, in ticks

        /// <summary>While set, callbacks are deferred until <see cref="FlushDeferred"/>.</summary>
        public volatile bool Deferring;
        /// <summary>When set, every vale event drained is copied here too.</summary>
        public List<ValeEvent> Collect;

        Resident _carryR;
        double _carryX, _carryY;
        bool _carryQueued;
        double _mhX, _mhY;
        bool _mhQueued;

        // A species vale (Vale.Vivarium) has ONE species: a species runner refuses a classic
        // life at the door (the classic door refuses a species life too -- the caller promotes).
        public bool Species { get { return Vale.Vivarium; } }
        public event Action<Resident> Died;
        public event Action<Resident> Born;
        public event Action<Resident, int, string> Gone;   // resident, its roster index, event
        // a resident whose HALF-STEPPED life was set aside after a fault (its sim still holds
        // partial fields -- nothing saves it, and the archive keeps the last CLEAN life)
        public event Action<Resident, int, string> SetAside;
        /// <summary>A door refused because the vale is view-only.</summary>
        public event Action Refused;

        bool No()
        {
            if (!ViewOnly) return false;
            Action a = Refused;
            if (a != null) a();
            return true;
        }

        readonly List<Action> _queue = new List<Action>();
        readonly List<ValeEvent> _events = new List<ValeEvent>();
        readonly List<Action> _deferred = new List<Action>();
        readonly List<Sim> _bud = new List<Sim>();      // a colony BUDS: the sim roster leaving together
        // THE ADULT CAP (clamped to 1..8): over it, settled adults move out. A species arrival
        // that is already adult is refused (InvalidOperationException: roster full) once the
        // room holds ROSTER_CAP adults.
        public int AdultCap = 4;
        public const int ROSTER_LAUNCH = 4;   // the launch species room
        public const int ROSTER_CAP = 8;      // adults in a species room; lives in a classic room
        public const int ROSTER_ROOM = 24;     // THE ROOM ITSELF: the most lives a species vale holds
        public const int LIFE_SCALE = 4;      // scaled-life runners (classic)
        public const int ADULT_STAGE = 4;     // life stage 4 = adult

        /// <summary>At most this many ticks per frame. The backlog is held to six frames'
        /// worth; anything beyond that is counted in <see cref="Dropped"/>.</summary>
        public const int MAX_STEP_PER_FRAME = 4;

        /// <summary>THE SLICED CLOCK: one tick may span frames. Each frame steps work units
        /// until the slice is spent; whole ticks complete between checks.</summary>
        public const int SLICE_UNITS = 10;    // work units per frame slice (default)

        /// <summary>Tick the vale step-by-step instead of in whole 4-tick bursts.</summary>
        public bool Sliced = true;
        /// <summary>Work units per slice -- the inspector's lever.</summary>
        public int SliceUnits = SLICE_UNITS;

        public static int GraceBioticks(double awaySeconds)
        {
            // A NaN, zero or negative away time grants no ticks.
            if (!(awaySeconds > 0)) return 0;
            double grace = Math.Min(awaySeconds, GRACE_SECONDS);
            // The grace is capped at 300 s, so the most granted is 900 ticks. For example 10.5 s
            // gives floor(31.5) = 31.
            return (int)Math.Floor(grace * BIO_PER_SEC);
        }

        public Action<string> Log = s => UnityEngine.Debug.Log(s);
        public ValeRunner(ValeShared vale) { Vale = vale; }

        public Resident Find(string seed)
        {
            if (seed == null) return null;
            for (int i = 0; i < Residents.Count; i++)
                if (string.Equals(Residents[i].Row.Id, seed, StringComparison.OrdinalIgnoreCase)) return Residents[i];
            return null;
        }

        // -------------------------------------------------- arrivals and restores

        /// <summary>Life in. kind is passed to the species arrival (stage 10).</summary>
        public bool Arrive(EntityRow row, Sim sim, double ux, double uy) { return Arrive(row, sim, ux, uy, 1); }
        public bool Arrive(EntityRow row, Sim sim, double ux, double uy, int kind)
        {
            // Ids are compared without regard to case, so a buddy can hold only one slot here
            // whatever case its id is written in.
            if (Find(row.Id) != null)
            {
                Log("[VALE] arrive REFUSED " + Short(row.Id) + " " + row.Name + " -- it already lives in this vale (a buddy is a resident at most once)");
                return false;
            }
            // Promotion is tried only when an archive is attached. In a harness vale a classic
            // body is refused by the gate below.
            if (Species && Store != null && !Identity.IsSpecies(sim))
            {
                // A CLASSIC body is PROMOTED before the species gate (the host's EnsureSpecies).
                sim = EnsureSpecies != null ? EnsureSpecies(row, sim) : sim;
            }
            if (Identity.IsSpecies(sim) != Species)
            {
                Log("[VALE] arrive REFUSED " + Short(row.Id) + " " + row.Name + " -- A VALE HAS ONE SPECIES"
                    + ": " + (Identity.IsSpecies(sim)
                        ? "a species life cannot enter a classic vale"
                        : "a classic life cannot enter a species vale") + " (nothing changed)");
                return false;
            }
            // The roster is about to change, so a half-stepped tick must finish on the old roster
            // first.
            FinishTick();
            if (Species)
            {
                // An adult arriving at a full species room throws instead of returning false. A
                // young or dead life may still enter while 8 adults live here.
                if (sim.Alive && sim.LifeStageIdx >= ADULT_STAGE && Adults() >= ROSTER_CAP)
                    throw new InvalidOperationException("roster full (" + ROSTER_CAP + " adults)");
                if (Residents.Count >= ROSTER_ROOM)
                {
                    Log("[VALE] arrive REFUSED " + Short(row.Id) + " " + row.Name + " -- the vale holds " + ROSTER_ROOM + " lives (its room)");
                    return false;
                }
                // The trace count before the call lets a refusal report the species' own last
                // trace as its reason.
                int traces0 = Vale.Traces.Count;
                if (!ValeSpecies.Arrive(Vale, sim, kind, ux, uy))
                {
                    string reason = Vale.Traces.Count > traces0 ? Vale.Traces[Vale.Traces.Count - 1] : "the species refused it";
                    Log("[VALE] arrive REFUSED " + Short(row.Id) + " " + row.Name + " -- " + reason + " (nothing changed)");
                    return false;
                }
            }
            else
            {
                if (Residents.Count >= ROSTER_CAP) throw new InvalidOperationException("roster full (" + ROSTER_CAP + ")");
                ValeShared.Attach(sim, Vale, ux, uy);
            }
            // The Contains check keeps the vale roster free of duplicates when ValeSpecies.Arrive
            // has already added the sim.
            if (!Vale.Residents.Contains(sim)) Vale.Residents.Add(sim);
            Make(row, sim);
            Log("[VALE] arrive " + row.Id.Substring(0, 12) + " " + row.Name + " at " + ux.ToString("0.000") + "," + uy.ToString("0.000"));
            return true;
        }

        static string Short(string seed) { return seed == null ? "?" : (seed.Length <= 12 ? seed : seed.Substring(0, 12)); }

        /// <summary>Restore with the SAVED floor position; a life that cannot be relinked
        /// arrives at the centre.</summary>
        public Resident Restore(EntityRow row, Sim sim)
        {
            if (Find(row.Id) != null)
            {
                Log("[VALE] restore REFUSED " + Short(row.Id) + " " + row.Name + " -- the saved roster lists it twice; it lives here once");
                return null;
            }
            if (Species && Store != null && !Identity.IsSpecies(sim))
            {
                sim = EnsureSpecies != null ? EnsureSpecies(row, sim) : sim;
            }
            if (Identity.IsSpecies(sim) != Species)
            {
                Log("[VALE] restore REFUSED " + Short(row.Id) + " " + row.Name + " -- A VALE HAS ONE SPECIES ("
                    + (Species ? "a classic life in a species vale" : "a species life in a classic vale") + "; nothing changed)");
                return null;
            }
            // A sim with no 2D world, or one that cannot be relinked, gets a fresh arrival at the
            // centre and does not keep its saved spot.
            if (sim.World == null || sim.World.Dim != 2 || !ValeShared.Relink(sim, Vale))
            {
                if (!Arrive(row, sim, 0.5, 0.5)) return null;
                return Find(row.Id);
            }
            if (!Vale.Residents.Contains(sim)) Vale.Residents.Add(sim);
            // linked: no new slot placement
            return Make(row, sim);
        }

        Resident Make(EntityRow row, Sim sim)
        {
            row.Status = "resident";
            var r = new Resident { Row = row, Sim = sim, T = Identity.IsSpecies(sim) ? Identity.Traits(row, sim) : TraitsFor.Compute(row.Id) };
            r.BaseLifespan = Sim.LifespanFromGenome(sim.Genome);
            // The running lifespan is the genome lifespan times the room's scale, at least 1 in a
            // species vale and 4 in a classic one. For example 100 becomes 400 in a classic room.
            // Every exit path sets it back to BaseLifespan.
            sim.Lifespan = r.BaseLifespan * (Species ? Math.Max(1, Vale.LifeScale) : LIFE_SCALE);
            r.DeathSeen = !sim.Alive;
            Residents.Add(r);
            return r;
        }

        /// <summary>A life that already lives in this vale joins the runner's roster as it is: no
        /// door and no archive row of its own (its seed and the name it goes by stand in for the
        /// row), its lifespan as the vale set it.</summary>
        public Resident Add(Sim sim, string name)
        {
            var row = new EntityRow { Id = sim.GenomeSeed, Name = name ?? "", Status = "resident" };
            var r = new Resident { Row = row, Sim = sim, T = Identity.IsSpecies(sim) ? Identity.Traits(row, sim) : TraitsFor.Compute(row.Id) };
            r.BaseLifespan = sim.Genome != null ? Sim.LifespanFromGenome(sim.Genome) : sim.Lifespan;
            r.DeathSeen = !sim.Alive;
            Residents.Add(r);
            return r;
        }

        /// <summary>A door: out to the archive (the save precedes this -- see the scene).</summary>
        public void Leave(Resident r)
        {
            // The tick finishes before detaching, so the sim leaves with whole-tick fields.
            FinishTick();
            ValeShared.Detach(r.Sim);
            Vale.Residents.Remove(r.Sim);
            Residents.Remove(r);
            r.Sim.Lifespan = r.BaseLifespan;
            r.Row.Status = "archived";
            Log("[VALE] stasis " + r.Seed.Substring(0, 12) + " " + r.Name);
        }

        public int IndexOf(Resident r) { return Residents.IndexOf(r); }

        /// <summary>The vale's pantry.</summary>
        public int EnsurePantry() { return ValeShared.EnsurePantry(Vale); }

        /// <summary>The VALE's SOCIETY: its structures made if missing, then checked. The
        /// number of repairs is returned. avoid = the CURRENT walk blobs ([cx,cy,rx,ry] unit
        /// space). hints = planned structures with their planned slots; the log reports how
        /// many were taken.</summary>
        public int EnsureSociety(IList<double[]> avoid) { return EnsureSociety(avoid, null); }
        public int EnsureSociety(IList<double[]> avoid, IList<KeyValuePair<string, double[]>> hints)
        {
            bool made = World2DBuild.EnsureStructures(Vale, avoid, hints);
            int repairs = World2DBuild.Check(Vale);
            string hintNote = "";
            if (hints != null && hints.Count > 0)
            {
                int took = 0, I = 64;
                if (made && Vale.Structures != null)
                    foreach (var s in Vale.Structures)
                        foreach (var h in hints)
                            if (h.Key == s.Bp && h.Value != null && h.Value.Length >= 2
                                && (Math.Floor(h.Value[0] * I) + 0.5) / I == s.X && (Math.Floor(h.Value[1] * I) + 0.5) / I == s.Y)
                            { took++; break; }
                hintNote = made ? ", slot hints: " + took + " of " + hints.Count + " taken"
                    : ", slot hints ignored (the vale was founded before -- BD-63)";
            }
            Log("[VALE] society: structures " + (Vale.Structures != null ? Vale.Structures.Count : 0)
                + " (" + (made ? "made" : "kept") + "), repairs " + repairs + hintNote);
            return repairs;
        }

        /// <summary>The WILDS: theme names map to a wilds theme (see <see cref="WildsTheme"/>).
        /// avoid = the CURRENT structure/walk blobs. pondHint = the designed water, if any.</summary>
        public bool EnsureWilds(string theme, IList<double[]> avoid) { return EnsureWilds(theme, avoid, null); }
        public bool EnsureWilds(string theme, IList<double[]> avoid, double[] pondHint)
        {
            int th = WildsTheme(theme);
            bool made = Wilds.Ensure(Vale, th, avoid, pondHint);
            WildsState w = Vale.Wilds;
            bool atHint = w != null && w.Pond != null && pondHint != null
                && Math.Abs(w.Pond.X - Js.Clamp01(pondHint[0])) < 1e-9
                && Math.Abs(w.Pond.Y - Js.Clamp01(pondHint[1])) < 1e-9;
            bool mainPool = Vale.Ground != null && Ground.WaterPoolCount(Vale) > 0;
            Log("[VALE] wilds: " + (made ? "founded" : "kept") + " (theme " + (w != null ? w.Theme : th)
                + "), pond " + (w != null && w.Pond != null
                    ? "r " + (w.Pond.Rx * Vale.Span).ToString("0.0") + " u level " + w.Pond.Level
                    : "none (no clearing big enough)")
                + (made & mainPool ? " = THE GROUND'S MAIN POOL (the designed water)"
                    : (made && pondHint != null
                        ? (atHint ? " AT THE DESIGNED WATER"
                            : " -- THE DESIGNED WATER DID NOT FIT (the clearing search placed it)")
                        : ""))
                + ", plants " + (w != null ? w.Flora.Count : 0)
                + ", caches " + (w != null ? w.Caches.Count : 0)
                + ", eco rounds " + (w != null ? w.Eco : 0L));
            return made;
        }

        /// <summary>The HEARTH: homes, huts and the commons. avoid = the structure blobs.</summary>
        public bool EnsureHearth(IList<double[]> avoid) { return EnsureHearth(avoid, null); }
        public bool EnsureHearth(IList<double[]> avoid, double[] heartHint)
        {
            bool made = Hearth.Ensure(Vale, avoid, heartHint);
            HearthState h = Vale.Hearth;
            int finished = 0, memorials = 0;
            if (h != null)
                foreach (var d in h.Homes)
                {
                    if (d.Stage >= 3) finished++;
                    if (d.Memorial) memorials++;
                }
            Log("[VALE] hearth: " + (made ? "founded" : "kept") + ", homes " + (h != null ? h.Homes.Count : 0)
                + " (finished " + finished + ", memorials " + memorials + "), huts " + (h != null ? h.Huts.Count : 0)
                + ", commons " + (h != null && h.CommonsId >= 0 ? "#" + h.CommonsId : "none"));
            return made;
        }

        /// <summary>THE GROUND: the layout's relief, basins and channels, mapped from the kit
        /// metres into unit space, built into the vale.</summary>
        public void BuildGround(ValeLayout layout, ValeWorld world)
        {
            GroundSpec g = GroundOf(layout, world);
            Ground.Build(Vale, g);
            Log("[VALE] " + Ground.Describe(Vale));
        }

        /// <summary>CRAFT: the things, the water, the firsts.</summary>
        public bool EnsureCraft()
        {
            bool made = Craft.Ensure(Vale);
            CraftState c = Vale.Craft;
            int done = 0;
            if (c != null) foreach (Thing t in c.Things) if (t.Stage >= 2) done++;
            Log("[VALE] craft: " + (made ? "founded" : "kept") + ", things " + (c != null ? c.Things.Count : 0)
                + " (done " + done + "), firsts " + (c != null ? c.Firsts.Count : 0)
                + ", water " + (c != null && c.Water != null ? c.Water.Vol.Length + " pool(s)" : "none"));
            return made;
        }

        /// <summary>The layout's ground spec: positions stored in kit METRES are converted
        /// once to unit space (ValeSpace.WorldToUnit); every other value is copied as is.
        /// null when the layout has no ground.</summary>
        public static GroundSpec GroundOf(ValeLayout layout, ValeWorld world)
        {
            ValeGround kg = layout != null ? layout.Ground : null;
            if (kg == null) return null;
            var g = new GroundSpec { Base = kg.Base };
            // The arrays are flat with five values per bump, sized from the full list count. A
            // malformed entry keeps its slot filled with zeros, so later indexes keep their place.
            g.Bumps = new double[kg.Bumps.Count * 5];
            for (int i = 0; i < kg.Bumps.Count; i++)
            {
                double[] b = kg.Bumps[i];
                if (b == null || b.Length < 5) continue;
                double ux, uy;
                ValeSpace.WorldToUnit(world, b[0], b[1], out ux, out uy);
                int o = i * 5;
                g.Bumps[o] = ux; g.Bumps[o + 1] = uy; g.Bumps[o + 2] = b[2]; g.Bumps[o + 3] = b[3]; g.Bumps[o + 4] = b[4];
            }
            g.Basins = new double[kg.Basins.Count * 7];
            g.BasinLiq = new int[kg.Basins.Count];
            for (int i = 0; i < kg.Basins.Count; i++)
            {
                double[] b = kg.Basins[i];
                if (b == null || b.Length < 7) continue;
                double ux, uy;
                ValeSpace.WorldToUnit(world, b[0], b[1], out ux, out uy);
                int o = i * 7;
                g.Basins[o] = ux; g.Basins[o + 1] = uy; g.Basins[o + 2] = b[2]; g.Basins[o + 3] = b[3];
                g.Basins[o + 4] = b[4]; g.Basins[o + 5] = b[5]; g.Basins[o + 6] = b[6];
                g.BasinLiq[i] = ValeGround.BasinLiq(b);
            }
            // channels: the point path converted, the rest copied; an empty channel keeps its slot
            g.Channels = new GroundChannelSpec[kg.Channels.Count];
            for (int i = 0; i < kg.Channels.Count; i++)
            {
                GroundChannel c = kg.Channels[i];
                var cs = new GroundChannelSpec();
                g.Channels[i] = cs;
                if (c == null || c.Pts == null) continue;
                // An odd trailing coordinate is dropped. A path of 5 numbers keeps 4.
                cs.Pts = new double[(c.Pts.Length / 2) * 2];
                for (int p = 0; p + 1 < c.Pts.Length; p += 2)
                {
                    double ux, uy;
                    ValeSpace.WorldToUnit(world, c.Pts[p], c.Pts[p + 1], out ux, out uy);
                    cs.Pts[p] = ux; cs.Pts[p + 1] = uy;
                }
                cs.W = c.W; cs.Depth = c.Depth; cs.FordRise = c.FordRise;
                cs.From = c.From; cs.To = c.To;
                cs.FordAt = c.FordAt;
                cs.Liq = c.Liq;
            }
            // THE LANDMARKS: ten values a giant; [1],[2] are its position in metres.
            g.Giants = new double[kg.Giants.Count * 10];
            for (int i = 0; i < kg.Giants.Count; i++)
            {
                double[] t = kg.Giants[i];
                if (t == null || t.Length < 10) continue;
                double ux, uy;
                ValeSpace.WorldToUnit(world, t[1], t[2], out ux, out uy);   // the shared metres -> unit mapping
                int o = i * 10;
                g.Giants[o] = t[0]; g.Giants[o + 1] = ux; g.Giants[o + 2] = uy;
                for (int k = 3; k < 10; k++) g.Giants[o + k] = t[k];
            }

            // THE GROUND'S FACE: the sampled height map (65 x 65) is taken only when whole.
            if (kg.Relief != null && kg.Relief.Length == 65 * 65)
                g.Relief = kg.Relief;
            // step marks: [age, x, y, thumb] with the position converted
            g.Marks = new double[kg.Marks.Count * 4];
            for (int i = 0; i < kg.Marks.Count; i++)
            {
                double[] m = kg.Marks[i];
                // A short mark stays as an empty slot, with an age of -1 as the marker.
                if (m == null || m.Length < 4) { g.Marks[i * 4] = -1; continue; }   // tombstone stays an empty slot
                double ux, uy;
                ValeSpace.WorldToUnit(world, m[1], m[2], out ux, out uy);
                int o = i * 4; g.Marks[o] = m[0]; g.Marks[o + 1] = ux; g.Marks[o + 2] = uy; g.Marks[o + 3] = m[3];
            }
            g.Buddies = layout.Buddies;
            g.Decks = new double[kg.Decks.Count * 9];
            for (int i = 0; i < kg.Decks.Count; i++)
            {
                double[] d = kg.Decks[i];
                int o = i * 9;
                // A short deck is marked empty by -1 at index 4, so the deck indexes stay stable.
                if (d == null || d.Length < 9) { g.Decks[o + 4] = -1; continue; }   // slot present, empty
                double ux0, uy0, ux1, uy1;
                ValeSpace.WorldToUnit(world, d[0], d[1], out ux0, out uy0);
                ValeSpace.WorldToUnit(world, d[2], d[3], out ux1, out uy1);
                g.Decks[o] = ux0; g.Decks[o + 1] = uy0; g.Decks[o + 2] = ux1; g.Decks[o + 3] = uy1;
                for (int k = 4; k < 9; k++) g.Decks[o + k] = d[k];
            }
            return g;
        }

        /// <summary>The wilds theme for a theme name (0 = classic / unknown).</summary>
        public static int WildsTheme(string theme)
        {
            switch (theme)
            {
                case "abyssal": case "trench": case "coral": return 1;
                case "crystal": case "glass": case "geode": return 2;
                case "volcanic": case "magma": case "cinder": return 3;
                case "digital": case "latency": case "fragments": return 4;
                default: return 0;
            }
        }

        // -------------------------------------------------- THE CLOCK

        /// <summary>Advance sim time by dt seconds. Returns the number of ticks stepped this
        /// frame -- 4 whole, or slices that span frames (Sliced default). Call ONCE from Update.</summary>
        public int Tick(double dt)
        {
            // A NaN or negative dt counts as zero. A long hitch is capped at 0.25 s, which is 0.75
            // ticks at x1, so one slow frame cannot claim a burst of ticks.
            if (!(dt > 0)) dt = 0;
            if (dt > 0.25) dt = 0.25;
            _acc += dt * BIO_PER_SEC * Speed;
            // While frozen, time still builds up, but it is capped at 24 ticks and the excess is
            // counted as dropped. The vale is not stepped.
            if (Frozen) { if (_acc > MAX_STEP_PER_FRAME * 6) { Dropped += (int)(_acc - MAX_STEP_PER_FRAME * 6); _acc = MAX_STEP_PER_FRAME * 6; } return 0; }
            if (Sliced) return TickSliced();
            int n = (int)Math.Floor(_acc);
            // In whole-tick mode at most 4 ticks step per frame. Debt past 24 ticks is dropped, so
            // a long stall does not cause a long catch-up later.
            if (n > MAX_STEP_PER_FRAME) { n = MAX_STEP_PER_FRAME; _acc -= n; if (_acc > MAX_STEP_PER_FRAME * 6) { Dropped += (int)(_acc - MAX_STEP_PER_FRAME * 6); _acc = MAX_STEP_PER_FRAME * 6; } }
            else _acc -= n;
            // Doors land before the ticks, so a gesture made this frame acts on the next tick.
            ApplyQueue();   // doors land between ticks
            if (n > 0) StepNow(n);
            return n;
        }

        public const double GRACE_SECONDS = 300.0;      // 5 real minutes, once per background carry

        public const float AUTOSAVE_SECONDS = 20f;

        int TickSliced()
        {
            // the debt cap: six frames' backlog plus one frame's burst; the rest is dropped
            double ceil = MAX_STEP_PER_FRAME * 6;
            if (_acc > ceil + MAX_STEP_PER_FRAME)
            { Dropped += (int)(_acc - MAX_STEP_PER_FRAME - ceil); _acc = ceil + MAX_STEP_PER_FRAME; }
            ValeCursor cur = Vale.Cursor ?? (Vale.Cursor = new ValeCursor());
            int u = Math.Max(1, SliceUnits);
            int complete = 0;
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // Doors land only at a tick BOUNDARY, never while a tick is mid-stride.
            while (u > 0)
            {
                // Doors, speech draining and the frame backstop are only checked at a tick
                // boundary. Once StepUnits has begun a tick, the loop keeps spending units on it,
                // so a queued door never lands inside a half-stepped tick.
                if (cur.AtBoundary)
                {
                    if (Frozen) break;
                    ApplyQueue();
                    // With less than one whole tick owed, no new tick is started. Any remainder
                    // stays in _acc for the next frame.
                    if (_acc < 1.0) break;
                    if (complete >= MAX_STEP_PER_FRAME) break;   // frame backstop
                    DrainSayAll();   // the clock is stopped between ticks
                }
                // StepUnits spends work units from u. It returns false when the slice runs out
                // before the tick completes, and then the cursor is left mid-tick for the next
                // frame.
                if (!ValeShared.StepUnits(Vale, cur, ref u)) break;
                // A tick is only paid off once it completes. _acc is floored at zero because
                // FinishTick may already have paid for this tick.
                _acc -= 1.0;
                if (_acc < 0) _acc = 0;
                complete++;
                AfterTicks(1);
            }
            // A slice that ran out mid-stride leaves the vale MID-TICK on purpose; the next
            // frame finishes it. At the boundary the queued doors land between frames.
            if (cur.AtBoundary && !Frozen) ApplyQueue();
            LastStepMs = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            if (LastStepMs > WorstStepMs) WorstStepMs = LastStepMs;
            return complete;
        }

        /// <summary>Finish any VALE TICK the sliced clock left mid-stride (doors in the
        /// scene finish THEIR tick first, so one gesture acts on WHOLE ticks of one world).</summary>
        public void FinishTick()
        {
            // With nothing mid-stride there is nothing to finish. While frozen, a half tick stays
            // half done until the vale thaws.
            if (Frozen || !Vale.MidTick) return;
            // An unlimited budget makes StepUnits run the rest of the current tick in one go.
            int u = int.MaxValue;
            ValeShared.StepUnits(Vale, Vale.Cursor, ref u);
            // Completing the tick settles one tick of owed time, so the next frame does not step
            // it a second time.
            _acc -= 1.0;
            if (_acc < 0) _acc = 0;
            // The queue is not applied here. Callers such as Flush and StepNow apply it themselves
            // after this returns.
            AfterTicks(1);   // no queue flush: a finished mid-step tick is still a step, not a boundary
        }

        void DrainSayAll()
        {
            // each life's queued speech is drained between ticks
            for (int i = 0; i < Residents.Count; i++)
            {
                Sim s = Residents[i].Sim;
                if (s.SayQ != null && s.SayQ.Count > 0) Doors.DrainSay(s);
            }
        }

        /// <summary>n ticks NOW regardless of the accumulator (inspector burst, prime,
        /// debug). Between-frame, so the queue applies first.</summary>
        public void StepNow(int n)
        {
            if (n <= 0 || Frozen) return;
            FinishTick();   // a whole tick first: an inspector burst under the sliced clock
            ApplyQueue();
            DrainSayAll();
            System.Diagnostics.Stopwatch w = System.Diagnostics.Stopwatch.StartNew();
            ValeShared.Step(Vale, n);
            w.Stop();
            LastStepMs = w.Elapsed.TotalMilliseconds;
            if (LastStepMs > WorstStepMs) WorstStepMs = LastStepMs;
            AfterTicks(n);
        }

        void AfterTicks(int n)
        {
            SessionBio += n;
            // Faulted lives are removed first so that the death scan below never reports a
            // set-aside sim as a death.
            if (Vale.Faulted.Count > 0) SetAsideFaulted();   // BEFORE the death scan: a
                                                             // set-aside is NOT a death
            if (Vale.Events.Count > 0) DrainEvents();
            // The room cap is checked only in a species vale, and only after births are made into
            // residents, so newborns count toward the cap.
            if (Species) YoungMoveOut();

            // deaths: reported once each. The memorial stays on the floor.
            for (int i = 0; i < Residents.Count; i++)
            {
                Resident r = Residents[i];
                // DeathSeen makes sure Died fires once per life. Make seeds it with true for a
                // life that arrives already dead.
                if (!r.Sim.Alive && !r.DeathSeen)
                {
                    r.DeathSeen = true;
                    Log("[VALE] death " + r.Seed.Substring(0, 12) + " " + r.Name + " (" + r.Sim.DeathCause + ")");
                    var rr = r; Raise(() => { if (Died != null) Died(rr); });
                }
            }
        }

        // Vale.Events in, the scene's bodies out, the archive touched NOW. The callbacks
        // run INLINE unless deferred.
        void DrainEvents()
        {
            // A birth is filed in the archive first (AddBorn), then the newborn gets its own
            // slot (Make) and Born is raised.
            for (int a = 0; Vale.Events.Count > 0 && a < 64; a++)
            {
                // Taking a copy and clearing Vale.Events before any handler runs means events
                // raised during the handlers go to the next pass and are not lost.
                _events.Clear(); _events.AddRange(Vale.Events); Vale.Events.Clear();
                if (Collect != null) Collect.AddRange(_events);
                for (int i = 0; i < _events.Count; i++)
                {
                    ValeEvent ev = _events[i];
                    // If one event throws, only that event is logged and alerted. The rest of the
                    // batch is still handled.
                    try
                    {
                        if (ev.Kind == 0) OnBorn(ev);                              // born
                        else if (ev.Kind == 2) OnGone(ev, "buried");      // body gone, line stays
                        else if (ev.Kind == 4) OnGone(ev, "departed");   // to the archive
                    }
                    catch (Exception e)
                    {
                        Log("[VALE] EVENT " + ValeEvent.NAMES[ev.Kind] + " " + Short(ev.Id) + " FAILED: " + e);
                        ArchiveAlerts.Raise("THE VALE COULD NOT RECORD A " + ValeEvent.NAMES[ev.Kind].ToUpperInvariant() + " - see the log");
                    }
                }
            }
            _events.Clear();
        }

        void OnBorn(ValeEvent ev)
        {
            Sim s = ev.Sim;
            // A sim that has already left the vale roster is ignored, so no resident is made for
            // it.
            if (s == null || Vale.Residents.IndexOf(s) < 0) return;   // born-and-gone before the host saw it
            // This guard against duplicates stops a second birth event for the same sim from
            // adding a second resident.
            if (FindSim(s) != null) return;
            EntityRow child;
            try
            {
                // NULL STORE: no archive to write into (the lab and offline harness vales) --
                // the child's row is a live stand-in that is never saved.
                child = Store != null ? Store.AddBorn(s) : new EntityRow
                {
                    Id = Rng.NormHex(s.Diploid != null ? s.Diploid.Id : s.GenomeSeed),
                    Name = "newborn",
                    Provenance = "born",
                    Status = "resident"
                };
            }
            catch (Exception e)
            {
                // A REFUSED CHILD: the archive could not file it, so the young leaves the vale.
                Log("[VALE] BIRTH REFUSED " + Short(ev.Id) + " -- " + e.GetType().Name + ": " + e.Message + " -- the child leaves the vale (nothing saved)");
                ArchiveAlerts.Raise("A BIRTH IN THE VALE WAS REFUSED BY THE ARCHIVE - see the log");
                // The sim must leave the vale when filing fails. Otherwise it would step in the
                // vale with no row and no resident.
                Link.Depart(Vale, s, "refused by the archive");
                return;
            }
            // A child the archive has filed but holds back for the home vale departs at once and
            // never becomes a resident here.
            if (Store != null && Store.WaitsForHome(child.Id))
            {
                // too heavy for a phone: the child waits for the home vale
                Log("[VALE] born " + Short(child.Id) + " " + child.Name + " is too heavy for a phone"
                    + " -- it waits for the home vale (outside the vale)");
                Link.Depart(Vale, s, "too heavy for a phone");
                return;
            }
            Resident r = Make(child, s);
            Log("[VALE] born " + Short(child.Id) + " " + child.Name + " (GEN " + Link.GenOf(s) + ") -- resident " + Residents.Count + ", its own slot");
            var rr = r;
            Raise(() => { if (Born != null) Born(rr); });
        }

        void OnGone(ValeEvent ev, string why)
        {
            Resident r = FindSim(ev.Sim);
            if (r == null) return;
            // The index is taken before the removal, because Gone reports where the resident sat
            // in the roster.
            int idx = Residents.IndexOf(r);
            Residents.Remove(r);
            // The room's lifespan scaling is undone before saving, so the archive stores the
            // unscaled lifespan.
            r.Sim.Lifespan = r.BaseLifespan;
            r.Row.Status = "archived";   // roster relation row (the save is row + JSON below)
            if (Store != null)
            {
                try { Store.SaveLife(r.Row, r.Sim); Store.Update(r.Row); }
                catch (Exception e) { Log("[VALE] " + why + " " + Short(r.Seed) + ": its life was NOT saved: " + e.GetType().Name + ": " + e.Message); ArchiveAlerts.Raise(r.ShownUpper + " LEFT THE VALE BUT WAS NOT SAVED - see the log"); }
            }
            Log("[VALE] " + why + " " + Short(r.Seed) + " " + r.Name + (why == "departed" ? " -> the archive (" + (ev.To ?? "?") + ")" : " -- a memorial"));
            // The values are copied into locals so that a deferred callback captures this
            // resident, index and reason.
            var rr = r; int i = idx; string w = why;
            Raise(() => { if (Gone != null) Gone(rr, i, w); });
        }

        Resident FindSim(Sim s)
        {
            for (int i = 0; i < Residents.Count; i++) if (Residents[i].Sim == s) return Residents[i];
            return null;
        }

        // -------------------------------------------------- THE CALLBACK BOUNDARY

        // While Deferring, callbacks are held and fire exactly once inside FlushDeferred.
        // Otherwise they run at once.
        void Raise(Action a)
        {
            // The lock covers only the held list. FlushDeferred takes a copy under the same lock,
            // so a callback added during a flush waits for the next flush.
            if (Deferring) { lock (_deferred) { _deferred.Add(a); } }
            else a();
        }

        /// <summary>Fire the callbacks held while deferring. Returns how many fired.</summary>
        public int FlushDeferred()
        {
            Action[] all;
            // Callbacks run outside the lock, so a callback may call Raise or FlushDeferred
            // without deadlocking.
            lock (_deferred) { all = _deferred.ToArray(); _deferred.Clear(); }
            for (int i = 0; i < all.Length; i++) all[i]();
            return all.Length;
        }

        // -------------------------------------------------- BACKGROUND CATCH-UP

        /// <summary>One TICK of the vale's own clock while away. Deaths and events it
        /// produced are handled as after any tick.</summary>
        public long CatchUpTick()
        {
            long n = WildAway.CatchUp(Vale, 1, null);
            if (n > 0) AfterTicks((int)n);   // deaths/events seen, books saved event-driven
            return n;
        }

        /// <summary>Up to <paramref name="ticks"/> catch-up ticks in a row (on a worker while the
        /// screen holds the vale Frozen); <paramref name="stop"/> ends it early, and
        /// <paramref name="done"/> hears the running count after each tick.</summary>
        public long CatchUp(long ticks, Func<bool> stop, Action<long> done)
        {
            long n = 0;
            while (n < ticks && (stop == null || !stop()))
            {
                long k = CatchUpTick();
                if (k <= 0) break;
                n += k;
                if (done != null) done(n);
            }
            return n;
        }

        // -------------------------------------------------- ROOM POLICY

        public int Adults()
        {
            int n = 0;
            for (int i = 0; i < Residents.Count; i++)
            {
                Sim s = Residents[i].Sim;
                if (s.Alive && s.LifeStageIdx >= ADULT_STAGE) n++;
            }
            return n;
        }

        /// <summary>Whether the residents are over the archive's vale budget.</summary>
        bool OverWeight()
        {
            if (Store == null || !Store.ValeBudgetOn) return false;
            var seeds = new List<string>(Residents.Count);
            for (int i = 0; i < Residents.Count; i++) seeds.Add(Residents[i].Seed);
            return Store.OverValeBudget(seeds, null);
        }

        /// <summary>THE SETTLED POPULATION CAP: while the room has more adults than the cap
        /// (clamped to 1..8), more lives than its room, or is over the archive budget, a
        /// colony buds out whole, or else one settled adult departs to the archive.</summary>
        void YoungMoveOut()
        {
            // Values outside 1..8 are clamped. An AdultCap of 0 still allows one adult, and 20
            // allows eight.
            int cap = Math.Max(1, Math.Min(8, AdultCap));
            // Each pass removes at least one life or returns. The guard of ROSTER_ROOM passes
            // bounds the loop if departures keep failing to shrink the room.
            for (int guard = 0; guard < ROSTER_ROOM; guard++)
            {
                if (Adults() <= cap && Residents.Count <= ROSTER_ROOM && !OverWeight()) return;
                // A colony that buds out whole is preferred over moving a single adult. Afterwards
                // the room is checked again from the top.
                if (BudOut()) continue;                                 // a colony budded whole
                // lowest dispersal rank first; within a rank, the older adult first
                Resident y = null; double yAge = double.MinValue; int yRank = int.MaxValue;
                for (int i = 0; i < Residents.Count; i++)
                {
                    Sim s = Residents[i].Sim;
                    if (!s.Alive || s.LifeStageIdx < ADULT_STAGE) continue;
                    // a CARRIED body is exempt: only the settled adult moves out.
                    if (s.World != null && s.World.Carried) continue;
                    int rank = Colony.DispersalRank(Vale, s);
                    double age = Buddies.Evolution.Organism.Body.Age(s);
                    // The test age >= yAge favours the older adult. Because of >=, an equal age
                    // goes to the later one in the roster.
                    if (rank < yRank || (rank == yRank && age >= yAge)) { yRank = rank; yAge = age; y = Residents[i]; }
                }
                // When only carried or young lives are left, nothing can move out, so the room may
                // stay over its cap.
                if (y == null) return;
                Log("[VALE] the young move out: " + Adults() + " adults (cap " + cap + "), "
                    + Residents.Count + " lives -- " + Short(y.Seed) + " " + y.Name + " departs to the archive");
                if (!Link.Depart(Vale, y.Sim, "archive")) return;
                // If Depart raised its own event, the drain handles it. If not, a departure event
                // is built here, so the resident is still removed and saved exactly once.
                if (Vale.Events.Count > 0) DrainEvents();
                else OnGone(new ValeEvent { Kind = 4, Sim = y.Sim, Id = y.Seed, Tick = Vale.Tick, To = "archive" },
                    "departed");
            }
        }

        /// <summary>A settled adult with a colony (Colony.BudOf) leaves TOGETHER with it:
        /// the mother first, then her helpers, each to the archive. True when a colony
        /// budded (the caller's room re-check continues from the smaller room).</summary>
        bool BudOut()
        {
            for (int i = 0; i < Residents.Count; i++)
            {
                Sim mother = Residents[i].Sim;
                if (!mother.Alive || mother.LifeStageIdx < ADULT_STAGE) continue;
                if (mother.World != null && mother.World.Carried) continue;
                // BudOf fills _bud with the helpers. Zero helpers means this mother is not a
                // colony.
                if (Colony.BudOf(Vale, mother, _bud) <= 0) continue;
                _bud.Insert(0, mother);   // the mother ahead, then her helpers
                Log("[VALE] a colony buds: " + Short(Residents[i].Seed) + " " + Residents[i].Name
                    + " and " + (_bud.Count - 1) + " helpers leave together for the archive");
                for (int b = 0; b < _bud.Count; b++)
                {
                    Sim peer = _bud[b];
                    Resident rr = FindSim(peer);
                    if (rr == null) continue;
                    if (peer.World != null && peer.World.Carried) continue;   // a carried body stays
                    if (!Link.Depart(Vale, peer, "archive")) continue;
                    if (Vale.Events.Count > 0) DrainEvents();
                    else OnGone(new ValeEvent { Kind = 4, Sim = peer,
                        Id = rr.Seed, Tick = Vale.Tick, To = "archive" }, "departed");
                }
                // _bud is shared between calls, so it is cleared before any return to keep the
                // next BudOf from seeing stale helpers.
                _bud.Clear();
                return true;
            }
            return false;
        }

        /// <summary>A resident's step threw: detach it, drop it from THIS room's roster, save
        /// NOTHING for it (its sim holds half-stepped fields -- the archive keeps the life it
        /// last saved CLEAN) and move AHEAD: the vale itself keeps stepping. A fault with no
        /// sim is a vale part's: it is paused for the session and reported.</summary>
        void SetAsideFaulted()
        {
            // A copy is iterated, because ClearFault changes Vale.Faulted during the loop.
            foreach (ValeFault f in Vale.Faulted.ToArray())
            {
                if (f.Sim == null)
                {
                    if (f.Where == "hearth")
                    {
                        Vale.ClearFault(null);
                        Log("[VALE] FAULT the hearth threw at vale tick " + f.Tick + " -- THE HOMES ARE PAUSED for this session (the walls stand, the residents step on; the vale is saved as it stands): " + (f.Error != null ? f.Error.ToString() : "?"));
                        ArchiveAlerts.Raise("THE VALE'S HOMES STOPPED - building and decorating are paused until the vale opens again");
                    }
                    else
                    {
                        Vale.ClearFault(null);
                        string what = ValeShared.PartName(f.Where);
                        Log("[VALE] FAULT " + what + " (" + f.Where + ") threw at vale tick " + f.Tick + " -- PAUSED for this session (the residents step on; the vale is saved as it stands): " + (f.Error != null ? f.Error.ToString() : "?"));
                        ArchiveAlerts.Raise("THE VALE'S " + what + " STOPPED - paused until the vale opens again");
                    }
                    continue;
                }
                Vale.ClearFault(f.Sim);
                Resident r = null;
                for (int i = 0; i < Residents.Count; i++) if (Residents[i].Sim == f.Sim) { r = Residents[i]; break; }
                if (r == null)
                {
                    // not in this room's roster: off the vale's roster only
                    Vale.Residents.Remove(f.Sim);
                    // The neighbour snapshot is indexed by the old roster, so it is emptied
                    // whenever Vale.Residents shrinks.
                    Vale.Snap = new NeighbourSnap[0];   // same wire-index rule as the roster path
                    continue;
                }
                int idx = Residents.IndexOf(r);
                string why = f.Error != null ? f.Error.GetType().Name + ": " + f.Error.Message : "?";
                Log("[VALE] FAULT " + r.Seed.Substring(0, 12) + " " + r.Name + " threw in its " + f.Where
                    + " at vale tick " + f.Tick + " -- SET ASIDE, its half-stepped life is NOT saved (the"
                    + " archive keeps its last saved life): " + (f.Error != null ? f.Error.ToString() : "?"));
                // A detach that fails is only logged. Removal from the roster still goes ahead so
                // the vale keeps stepping.
                try { ValeShared.Detach(r.Sim); } catch (Exception e) { Log("[VALE] FAULT " + r.Seed.Substring(0, 12) + " detach: " + e.GetType().Name + ": " + e.Message); }
                Vale.Residents.Remove(r.Sim);
                Vale.Snap = new NeighbourSnap[0];   // the cached wire list indexes the OLD roster
                Residents.Remove(r);
                r.Sim.Lifespan = r.BaseLifespan;
                r.Row.Status = "archived";
                ArchiveAlerts.Raise(r.ShownUpper + " STOPPED IN THE VALE AND WAS SET ASIDE - its last saved life is kept");
                var rr = r; int i0 = idx; string w = why;
                // Errors from the handler are caught inside the callback, so a failing subscriber
                // cannot stop a deferred flush or the tick.
                Raise(() => { try { if (SetAside != null) SetAside(rr, i0, w); } catch (Exception e) { Log("[VALE] FAULT " + rr.Seed.Substring(0, 12) + " set-aside handler: " + e.GetType().Name + ": " + e.Message); } });
            }
        }

        // -------------------------------------------------- DOORS (applied between ticks)

        public void Enqueue(Action door) { if (door != null) _queue.Add(door); }

        /// <summary>Finish the vale's current tick, then land the queued doors in that
        /// same between-ticks gap.</summary>
        public void Flush()
        {
            if (Frozen) return;
            FinishTick();
            ApplyQueue();
        }

        /// <summary>Drop the held object NOW: the current tick is finished first, then the
        /// actor drops it. False when there is no actor or nothing is held.</summary>
        public bool DropNow()
        {
            FinishTick();
            Resident r = Actor();
            if (r == null || Vale.Held < 0) return false;
            return Doors2D.DropObject2(r.Sim);
        }

        void ApplyQueue()
        {
            if (_queue.Count == 0) return;
            // The queue is copied and cleared before any door runs. A door that enqueues another
            // door leaves it for the next boundary and does not extend this run.
            var run = _queue.ToArray();
            _queue.Clear();
            // A door that throws is logged and skipped; it does not stop the vale's clock.
            for (int i = 0; i < run.Length; i++)
            {
                try { run[i](); }
                catch (Exception e)
                {
                    Log("[VALE] door failed: " + e.GetType().Name + ": " + e.Message);
                }
            }
        }

        /// <summary>A PET toward one life.</summary>
        public void Pet(Resident r) { Pet(r, null); }
        public void Pet(Resident r, Action<bool> done)
        {
            if (No()) { if (done != null) done(false); return; }
            // Each door re-checks Residents.Contains when it runs, because the life may have left
            // between the gesture and the tick boundary.
            Enqueue(() => { bool ok = Residents.Contains(r) && Doors.Pet(r.Sim, 1.0); if (done != null) done(ok); });
        }

        /// <summary>PRAISE toward one life. A praise toward a life not resident is a quiet
        /// no-op. <paramref name="done"/> reports whether the praise was GIVEN.</summary>
        public void Praise(Resident r) { Praise(r, null); }
        public void Praise(Resident r, Action<bool> done)
        {
            if (No()) { if (done != null) done(false); return; }
            Enqueue(() => { bool ok = Residents.Contains(r) && Doors.Praise(r.Sim, 1.0); if (done != null) done(ok); });
        }

        /// <summary>The vale's actor: the first living resident. null when there is none.</summary>
        Resident Actor()
        {
            for (int i = 0; i < Residents.Count; i++) if (Residents[i].Sim.Alive) return Residents[i];
            return null;
        }

        public bool HasActor { get { return Actor() != null; } }

        /// <summary>LIFT one life. <paramref name="done"/> receives whether it was taken and
        /// whether the lift startles it.</summary>
        public void Lift(Resident r, Action<bool, bool> done)
        {
            if (No()) { if (done != null) done(false, false); return; }
            Enqueue(() => {
                bool took = false, startle = false;
                if (Residents.Contains(r))
                { startle = Doors2D.LiftWouldStartle(r.Sim); took = Doors2D.Lift(r.Sim); }
                if (done != null) done(took, startle);
            });
        }

        /// <summary>Carry a lifted life. Only queue the NEWEST target: continuous hand motion
        /// must not busy one bounded slot per event.</summary>
        public void Carry(Resident r, double ux, double uy)
        {
            if (ViewOnly) return;   // defense in depth: the eye refuses first, the door holds too
            // Only the newest target is kept. One queued door reads these fields when it runs, so
            // many drag events cost a single queue slot.
            _carryR = r; _carryX = ux; _carryY = uy;
            if (!_carryQueued)
            {
                _carryQueued = true;
                Enqueue(() => {
                    // The flag is reset first, so a Carry that comes after this door has run
                    // queues a fresh door.
                    _carryQueued = false;
                    if (_carryR != null && Residents.Contains(_carryR))
                        Doors2D.Carry(_carryR.Sim, _carryX, _carryY);
                });
            }
        }

        /// <summary>Set a carried life down. <paramref name="done"/> receives whether it was
        /// set down and the life's world position (the given point when it has none).</summary>
        public void SetDown(Resident r, double ux, double uy, Action<bool, double, double> done)
        {
            if (ViewOnly) { if (done != null) done(false, r.Sim.World != null ? r.Sim.World.X : ux, r.Sim.World != null ? r.Sim.World.Y : uy); return; }
            Enqueue(() => {
                bool ok = Residents.Contains(r) && Doors2D.SetDown(r.Sim, ux, uy);
                if (done != null) done(ok, r.Sim.World != null ? r.Sim.World.X : ux, r.Sim.World != null ? r.Sim.World.Y : uy);
            });
        }

        /// <summary>Immediate release of every carried life. Returns how many were set down.</summary>
        public int SetDownAllNow()
        {
            FinishTick();
            int n = 0;
            foreach (Resident r in Residents)
                if (r.Sim.Alive && r.Sim.World != null && r.Sim.World.Carried && Doors2D.SetDown(r.Sim, double.NaN, double.NaN)) n++;
            return n;
        }

        /// <summary>The actor takes object idx.</summary>
        public void Take(int idx, Action<bool> done = null)
        {
            if (No()) { if (done != null) done(false); return; }
            Enqueue(() => {
                Resident r = Actor();
                bool ok = r != null && Doors2D.TakeObject2(r.Sim, idx);
                if (done != null) done(ok);
            });
        }

        /// <summary>Move the held object. Only the newest target is queued; intermediate drag
        /// noise cannot form an unbounded backlog.</summary>
        public void MoveHeld(double ux, double uy)
        {
            if (ViewOnly) return;
            _mhX = ux; _mhY = uy;
            if (!_mhQueued)
            {
                _mhQueued = true;
                Enqueue(() => {
                    _mhQueued = false;
                    Resident r = Actor(); int obj = Vale.Held;
                    if (r != null && obj >= 0) Doors2D.MoveObject2(r.Sim, obj, _mhX, _mhY);
                });
            }
        }

        /// <summary>The actor drops the held object at the given point.</summary>
        public void Drop(double ux, double uy, Action<bool> done)
        {
            if (ViewOnly) { if (done != null) done(false); return; }
            Enqueue(() => {
                Resident r = Actor();
                bool ok = r != null && Doors2D.DropObject2(r.Sim, ux, uy);
                if (done != null) done(ok);
            });
        }

        /// <summary>Offer object idx to one life.</summary>
        public void Offer(Resident r, int idx)
        {
            if (ViewOnly) return;
            Enqueue(() => { if (Residents.Contains(r)) Doors2D.Offer(r.Sim, idx); });
        }

        /// <summary>GIVE: place a new thing of the kind, let the life take it and offer it.
        /// <paramref name="done"/> receives the object's index, or -1 when refused.</summary>
        public void Give(Resident to, int kind, bool keep, double ux, double uy, Action<int> done)
        {
            if (No()) { if (done != null) done(-1); return; }
            Enqueue(() => {
                int idx = -1;
                if (Residents.Contains(to) && to.Sim.Alive
                    && Doors2D.Place2(to.Sim, kind, ux, uy, keep, true))
                {
                    // The placed object is found by Vale.NextId, on the assumption that Place2
                    // gave the new object that id. If it cannot be found, or the take fails, the
                    // result is reported as -1.
                    int id = Vale.NextId;
                    for (int i = 0; i < Vale.Objects.Count; i++)
                        if (Vale.Objects[i].Id == id && Vale.Objects[i].Present) { idx = i; break; }
                    if (idx >= 0 && Doors2D.TakeObject2(to.Sim, idx)) Doors2D.Offer(to.Sim, idx);
                    else idx = -1;
                }
                if (done != null) done(idx);
            });
        }


        /// <summary>The dispenser: the actor places a thing of the kind just beside the
        /// present dispenser (looked up fresh, never cached) and demonstrates it.</summary>
        public void Dispense(int kind, Action<bool> done)
        {
            if (No()) { if (done != null) done(false); return; }
            Enqueue(() => {
                Resident r = Actor();
                bool ok = false; int i = DispenserIdx();
                if (r != null && i >= 0)
                {
                    WorldObject d = Vale.Objects[i];
                    // The offset is in kit units divided by Vale.Span, which puts the new thing a
                    // little below the dispenser in unit space.
                    ok = Doors2D.Place2(r.Sim, kind, d.X, d.Y + 5.727272727272727 / Vale.Span, false, true);
                    if (ok) Doors2D.Demonstrate(r.Sim, 7, 4, 0.6, d.X, d.Y);
                }
                if (done != null) done(ok);
            });
        }


        // -------------------------------------------------- BUILDING

        /// <summary>One structure from a library blueprint in this vale. The placement RESULT
        /// is structured: id and 'why' come back together.</summary>
        public void PlaceBlueprint(string key, double ux, double uy, Action<int> done)
        {
            PlaceBlueprint(key, ux, uy, (id, why) => { if (done != null) done(id); });
        }
        public void PlaceBlueprint(string key, double ux, double uy, Action<int, string> done)
        {
            if (No()) { if (done != null) done(-1, "SHOWCASE -- VIEW ONLY: NOTHING IS BUILT HERE"); return; }
            Enqueue(() => {
                string why = "NO RESIDENT TO BUILD IT";
                Resident r = Actor();
                int id = r != null ? Doors2D.PlaceBlueprint(r.Sim, key, ux, uy, out why) : -1;
                Log("[VALE] blueprint " + key + " at " + ux.ToString("0.000") + "," + uy.ToString("0.000")
                    + " -> " + (id >= 0 ? "structure " + id : "refused (" + why + ")"));
                if (done != null) done(id, why);
            });
        }



        /// <summary>LOCK or unlock object idx through the actor. <paramref name="done"/>
        /// reports whether the object ends up locked.</summary>
        public void Lock(int idx, bool on, Action<bool> done)
        {
            if (No()) { if (done != null) done(false); return; }
            Enqueue(() => {
                Resident r = Actor();
                bool g = r != null && Doors2D.LockObject2(r.Sim, idx, on);
                // Success means the object ends up locked. An unlock that succeeds therefore
                // reports false.
                if (done != null) done(g && idx >= 0 && idx < Vale.Objects.Count && Vale.Objects[idx].Locked);
            });
        }

        /// <summary>THE VALE'S DISPENSER: the index of the present dispenser, looked up
        /// fresh each time rather than cached. -1 in a vale with none.</summary>
        public int DispenserIdx()
        {
            for (int i = 0; i < Vale.Objects.Count; i++)
            {
                WorldObject o = Vale.Objects[i];
                if (o != null && o.Present && o.Kind == 7) return i;
            }
            return -1;
        }

        /// <summary>A life says text. done receives what Doors.Say returned (0 when the life
        /// is not resident).</summary>
        public void Say(Resident r, string text, Action<int> done)
        {
            if (No()) { if (done != null) done(0); return; }
            Enqueue(() => { int n = Residents.Contains(r) ? Doors.Say(r.Sim, text) : 0; if (done != null) done(n); });
        }

        /// <summary>THE HAND HOVERS in the vale at (ux,uy), unit space; every resident sees it.</summary>
        public void Hand(double ux, double uy)
        {
            if (ViewOnly) return;
            Enqueue(() => { foreach (Resident r in Residents) Doors2D.SetHand2(r.Sim, ux, uy); });
        }


        /// <summary>THE DAYLIGHT: each resident sees the level, and the vale's light is set.</summary>
        public void Daylight(double level)
        {
            Enqueue(() => {
                foreach (Resident r in Residents) Doors.SetDaylight(r.Sim, level);
                Doors2D.SetValeLight(Vale, level);
            });
        }

        /// <summary>The actor plants object idx.</summary>
        public void PlantHeld(int idx, Action<bool> done)
        {
            if (No()) { if (done != null) done(false); return; }
            Enqueue(() => { Resident r = Actor(); bool ok = r != null && Doors2D.PlantHeld(r.Sim, idx); if (done != null) done(ok); });
        }

        /// <summary>Give object idx to the home homeId.</summary>
        public void GiftHome(int idx, int homeId, Action<bool> done)
        {
            if (No()) { if (done != null) done(false); return; }
            Enqueue(() => {
                bool ok = Doors2D.GiftHome(Vale, idx, homeId);
                if (done != null) done(ok);
            });
        }

        /// <summary>The named life TAKES keepsake idx.</summary>
        public void TakeKeepsake(Resident r, int idx, Action<bool> done)
        {
            if (No()) { if (done != null) done(false); return; }
            Enqueue(() => {
                bool ok = Residents.Contains(r) && Doors2D.TakeKeepsake(r.Sim, idx);
                if (done != null) done(ok);
            });
        }



        /// <summary>The paint marks: every resident's world gets the set.</summary>
        public void Marks(System.Collections.Generic.List<WorldMark> marks)
        {
            var m = marks;
            Enqueue(() => { foreach (Resident r in Residents) Doors2D.SetMarks2(r.Sim, m); });
        }

        // -------------------------------------------------- for the eye

        public List<KeyValuePair<EntityRow, Sim>> Lives()
        {
            var l = new List<KeyValuePair<EntityRow, Sim>>(Residents.Count);
            foreach (Resident r in Residents) l.Add(new KeyValuePair<EntityRow, Sim>(r.Row, r.Sim));
            return l;
        }

        // -------------------------------------------------- types

        public sealed class Resident
        {
            public EntityRow Row;
            public Sim Sim;
            public TraitTree T;
            public int BaseLifespan;
            public bool DeathSeen;
            string _shown, _shownUp;
            public string Seed { get { return Row.Id; } }
            public string Name { get { return Row.Name; } }
            /// <summary>
            /// The shown names are worked out on first use and cached, so a change to Row later on
            /// will not be picked up.
            /// </summary>
            public string Shown { get { return _shown ?? (_shown = BuddyName.Shown(Row)); } }
            public string ShownUpper { get { return _shownUp ?? (_shownUp = BuddyName.Upper(Row)); } }
        }
    }
}

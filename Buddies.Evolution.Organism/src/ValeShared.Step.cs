using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    // THE VALE'S CLOCK: founding, the residents joining and leaving, and the tick.
    public sealed partial class ValeShared
    {
        // The cursor's phases. A tick walks ROUNDS (four brain rounds: start, each resident's
        // brain tick, end), then BIO (the things move, then each resident's bio tick), then
        // PARTS (the vale's per-tick parts in PART_ORDER), and comes back to the boundary.
        const int PH_BOUNDARY = 0, PH_ROUNDS = 1, PH_BIO = 2, PH_PARTS = 3;
        const int R_START = 0, R_BRAINS = 1, R_END = 2;

        /// <summary>The per-tick parts, in the order they run: the links first (a death is
        /// noticed and a litter born before anything else looks), the germs, then craft, the
        /// wilds (whose eco round reads the craft's water), the hearth, the finished
        /// structures' rewards and last the measure of the whole tick.</summary>
        static readonly string[] PART_ORDER = { "links", "germs", "craft", "wilds", "hearth", "build", "measure" };

        // ------------------------------------------------------------------ founding

        /// <summary>A new vale on a grid and its marks: its things are laid out from the seed
        /// (the species layout and the vale's extra founders, each on an open cell), both
        /// clocks at zero, nobody living here yet.</summary>
        public static ValeShared Found(string seed, double span, byte[] grid, List<WorldMark> marks)
        {
            var v = new ValeShared();
            v.Seed = seed ?? "";
            v.Span = Js.IsFinite(span) ? Math.Max(World2D.SPAN_MIN, Math.Min(World2D.SPAN_MAX, span)) : World2D.SPAN_DEFAULT;
            v.GridN = World2D.GN;
            // A missing or odd-sized grid is an all-open floor, so every reader can index it.
            v.Grid = grid != null && grid.Length == World2D.GN * World2D.GN ? grid : new byte[World2D.GN * World2D.GN];
            v.Marks = SanMarks(marks);
            uint s = Rng.SeedInt(v.Seed, 40) ^ World2D.VALE_SALT;
            int n = Norvanor.LAYOUT.Length + World2D.FOUND_EXTRA.Length;
            for (int i = 0; i < n; i++)
            {
                int kind = i < Norvanor.LAYOUT.Length ? Norvanor.LAYOUT[i] : World2D.FOUND_EXTRA[i - Norvanor.LAYOUT.Length];
                double x = 0.5, y = 0.5;
                bool placed = false;
                for (int t = 0; t < World2D.FOUND_TRIES && !placed; t++)
                {
                    x = 0.1 + Rng.StreamNext(ref s) * 0.8;
                    y = 0.1 + Rng.StreamNext(ref s) * 0.8;
                    placed = World2D.IsOpen(v.Grid, x, y);
                }
                if (!placed) World2D.SnapOpen(v.Grid, ref x, ref y);
                v.Objects.Add(new WorldObject
                {
                    Kind = kind, X = x, Y = y, Present = true, Ttl = 0, Vx = 0, Vy = 0, Wind = 0,
                    Persist = Norvanor.KIND_INFO[kind].Persist, Fresh = 0, Locked = false, Id = i + 1,
                });
            }
            v.NextId = n;
            v.Spawn = s;
            return v;
        }

        /// <summary>THE PANTRY: the vale keeps PANTRY_PER_RESIDENT provisions for every
        /// resident, laid within PANTRY_ROOM units of the dispenser (the vale's middle when it
        /// has none); a provision eaten comes back. Returns how many were added.</summary>
        public static int EnsurePantry(ValeShared v)
        {
            if (v == null) return 0;
            int have = 0;
            for (int i = 0; i < v.Objects.Count; i++)
            {
                WorldObject o = v.Objects[i];
                if (o != null && o.Pantry && (o.Present || o.Ttl >= 0 || o.Carried)) have++;
            }
            int want = World2D.PANTRY_PER_RESIDENT * v.Residents.Count;
            double cx = 0.5, cy = 0.5;
            for (int i = 0; i < v.Objects.Count; i++)
                if (v.Objects[i] != null && v.Objects[i].Kind == 12 && v.Objects[i].Present) { cx = v.Objects[i].X; cy = v.Objects[i].Y; break; }
            uint s = v.Spawn;
            int added = 0;
            for (int k = 0; have + added < want; k++)
            {
                int kind = World2D.PANTRY_KINDS[(have + added) % World2D.PANTRY_KINDS.Length];
                double x = cx, y = cy;
                for (int t = 0; t < World2D.FOUND_TRIES; t++)
                {
                    double a = Rng.StreamNext(ref s) * 2 * Math.PI, r = Rng.StreamNext(ref s) * World2D.PANTRY_ROOM / v.Span;
                    x = World2D.ClampWall(cx + Math.Cos(a) * r);
                    y = World2D.ClampWall(cy + Math.Sin(a) * r);
                    if (World2D.IsOpen(v.Grid, x, y)) break;
                }
                World2D.SnapOpen(v.Grid, ref x, ref y);
                int slot = World2DBuild.Append(v, kind, x, y, false);
                if (slot < 0) break;               // the vale is full: the pantry stays as it is
                v.Objects[slot].Pantry = true;
                added++;
            }
            v.Spawn = s;
            return added;
        }

        // ------------------------------------------------------------------ residents

        /// <summary>A life joins the vale at (ux, uy): its world becomes the vale's 2-D floor
        /// (the shared things, the vale's marks, a fresh home field) and it is added to the
        /// roster. The frozen frame is taken again so it lines up with the roster.</summary>
        public static void Attach(Sim sim, ValeShared v, double ux, double uy)
        {
            if (sim == null || v == null) return;
            if (sim.World == null) sim.World = World.Create(sim.GenomeSeed);
            World w = sim.World;
            if (w.Shared != null && w.Shared != v) Detach(sim);
            w.Dim = 2;
            w.Span = v.Span;
            w.Shared = v;
            w.Objects = v.Objects;
            w.Held = -1;
            w.Carried = false;
            w.Lv = 0;
            double x = Js.IsFinite(ux) ? World2D.ClampWall(ux) : 0.5, y = Js.IsFinite(uy) ? World2D.ClampWall(uy) : 0.5;
            World2D.SnapOpen(v.Grid, ref x, ref y);
            w.X = x; w.Y = y;
            if (!(w.Hx * w.Hx + w.Hy * w.Hy > 1e-12)) { w.Hx = 0; w.Hy = 1; }
            // A 1-D home cell means nothing on the 2-D floor: the life finds its home again.
            w.Home = -1; w.HomeT = -1e9;
            w.EnsureHome();
            w.Marks = new List<WorldMark>(v.Marks);
            w.MarkFam = new float[8];
            sim.MarkIn = -1;
            if (!v.Residents.Contains(sim)) v.Residents.Add(sim);
            Snapshot(v);
        }

        /// <summary>A life leaves the vale: what it carried goes down where it stands, and its
        /// world becomes its own again (its 2-D floor kept, so it can be relinked). The roster
        /// is the caller's to change.</summary>
        public static void Detach(Sim sim)
        {
            World w = sim != null ? sim.World : null;
            ValeShared v = w != null ? w.Shared : null;
            if (v == null) return;
            if (sim.Soc != null && sim.Soc.CarryIdx >= 0) World2DBuild.Drop(sim);
            World own = World.Create(sim.GenomeSeed);
            w.Shared = null;
            w.Objects = own.Objects;
            w.NextId = own.NextId;
            w.Spawn = own.Spawn;
            w.Held = -1;
            w.Carried = false;
            v.Snap = new NeighbourSnap[0];
        }

        /// <summary>A saved 2-D life rejoins the vale where its save left it (false for a life
        /// with no 2-D world; the host then lets it arrive anew).</summary>
        public static bool Relink(Sim sim, ValeShared v)
        {
            if (sim == null || v == null || sim.World == null || sim.World.Dim != 2) return false;
            World w = sim.World;
            if (w.Shared != null && w.Shared != v) Detach(sim);
            w.Shared = v;
            w.Objects = v.Objects;
            w.Span = v.Span;
            w.Held = -1;
            w.X = Js.IsFinite(w.X) ? World2D.ClampWall(w.X) : 0.5;
            w.Y = Js.IsFinite(w.Y) ? World2D.ClampWall(w.Y) : 0.5;
            w.EnsureHome();
            if (!v.Residents.Contains(sim)) v.Residents.Add(sim);
            Snapshot(v);
            return true;
        }

        /// <summary>Freezes every resident's frame: where it stands and faces, what it did
        /// last, whether it sleeps, calls, rides or still has a body, and the event it staged
        /// (what the others learn from next round). One entry per roster index.</summary>
        public static void Snapshot(ValeShared v)
        {
            if (v == null) return;
            int n = v.Residents.Count;
            NeighbourSnap[] snap = v.Snap != null && v.Snap.Length == n ? v.Snap : new NeighbourSnap[n];
            for (int i = 0; i < n; i++)
            {
                Sim r = v.Residents[i];
                NeighbourSnap s = snap[i] ?? (snap[i] = new NeighbourSnap());
                World w = r != null ? r.World : null;
                s.Id = i;
                if (r == null || w == null)
                {
                    s.Alive = false; s.Body = false; s.Asleep = false; s.Calling = false; s.Carried = false;
                    s.EvRound = -1; s.EvKind = -1;
                    continue;
                }
                s.X = w.X; s.Y = w.Y; s.Hx = w.Hx; s.Hy = w.Hy;
                s.LastAction = r.LastAction;
                s.Alive = r.Alive;
                s.Asleep = r.Alive && Mind.IsAsleep(r);
                s.Calling = r.Alive && !s.Asleep && r.LastAction == 5;
                s.Carried = w.Carried;
                s.Body = r.Body != null;
                s.Lv = w.Lv;
                SocState so = r.Soc;
                s.EvRound = so != null ? so.EvRound : -1;
                s.EvAction = so != null ? so.EvAction : 0;
                s.EvKind = so != null ? so.EvKind : -1;
                s.EvVs = so != null ? so.EvVs : 0;
            }
            v.Snap = snap;
        }

        // ------------------------------------------------------------------ the tick

        /// <summary>n whole ticks (a tick the sliced clock left half done counts as the
        /// first).</summary>
        public static void Step(ValeShared v, int n)
        {
            if (v == null) return;
            ValeCursor cur = v.Cursor ?? (v.Cursor = new ValeCursor());
            for (int t = 0; t < n; t++)
            {
                int u = int.MaxValue;
                StepUnits(v, cur, ref u);
            }
        }

        /// <summary>THE SLICED CLOCK: spends work units from <paramref name="u"/> (one a
        /// resident's brain or bio tick, one a round's start or end, one a vale part) and
        /// returns true once the tick under way completes; false when the units ran out first
        /// (the cursor then holds the place for the next call).</summary>
        public static bool StepUnits(ValeShared v, ValeCursor cur, ref int u)
        {
            if (v == null) return false;
            if (cur == null) cur = v.Cursor ?? new ValeCursor();
            v.Cursor = cur;
            while (true)
            {
                switch (cur.Phase)
                {
                    case PH_ROUNDS:
                        if (cur.K >= ROUNDS_PER_TICK) { cur.Phase = PH_BIO; cur.N = 0; cur.I = 0; break; }
                        if (cur.N == R_START)
                        {
                            if (u <= 0) return false;
                            u--;
                            RoundStart(v);
                            cur.N = R_BRAINS; cur.I = 0;
                        }
                        else if (cur.N == R_BRAINS)
                        {
                            if (cur.I >= v.Residents.Count) { cur.N = R_END; break; }
                            if (u <= 0) return false;
                            if (BrainOf(v, cur.I)) u--;
                            cur.I++;
                        }
                        else
                        {
                            if (u <= 0) return false;
                            u--;
                            RoundEnd(v);
                            cur.K++; cur.N = R_START; cur.I = 0;
                        }
                        break;
                    case PH_BIO:
                        if (cur.N == 0)
                        {
                            if (u <= 0) return false;
                            u--;
                            StepObjects(v);
                            cur.N = 1; cur.I = 0;
                            break;
                        }
                        if (cur.I >= v.Residents.Count) { cur.Phase = PH_PARTS; cur.I = 0; cur.N = 0; break; }
                        if (u <= 0) return false;
                        if (BioOf(v, cur.I)) u--;
                        cur.I++;
                        break;
                    case PH_PARTS:
                        if (cur.I >= PART_ORDER.Length)
                        {
                            v.Tick += 1;
                            cur.Phase = PH_BOUNDARY; cur.K = 0; cur.I = 0; cur.N = 0;
                            return true;
                        }
                        if (u <= 0) return false;
                        u--;
                        RunPart(v, PART_ORDER[cur.I]);
                        cur.I++;
                        break;
                    default:
                        if (u <= 0) return false;
                        // Round is Tick * 4 at every boundary; a clock the host set forward
                        // brings the rounds with it.
                        if (v.Round != v.Tick * ROUNDS_PER_TICK) v.Round = v.Tick * ROUNDS_PER_TICK;
                        cur.Phase = PH_ROUNDS; cur.K = 0; cur.N = R_START; cur.I = 0;
                        break;
                }
            }
        }

        // One resident of this vale that still steps.
        static bool Steps(ValeShared v, Sim r)
        {
            return r != null && r.World != null && ReferenceEquals(r.World.Shared, v) && !v.IsFaulted(r);
        }

        // A round opens: the frame is frozen, the links' signals sensed, and every resident
        // watches the others' last-round events.
        static void RoundStart(ValeShared v)
        {
            Snapshot(v);
            if (!v.Paused("links"))
            {
                try { Link.Sense(v); }
                catch (Exception e) { v.LinkDisabled = true; v.FaultPart("links", e); }
            }
            if (!v.Paused("society"))
            {
                try { for (int i = 0; i < v.Residents.Count; i++) if (Steps(v, v.Residents[i])) World2DSoc.Observe(v, i); }
                catch (Exception e) { v.FaultPart("society", e); }
            }
        }

        static bool BrainOf(ValeShared v, int i)
        {
            Sim r = v.Residents[i];
            if (!Steps(v, r)) return false;
            try
            {
                Organism.Step.StepBraintick(r);
                if (Measure.On) Measure.Braintick(v, r);
            }
            catch (Exception e) { v.FaultSim(r, "brain", e); }
            return true;
        }

        // A round closes: the bouts, the courting, the grooming and the words, then the round
        // counts.
        static void RoundEnd(ValeShared v)
        {
            if (!v.Paused("play"))
            {
                try { World2DPlay.StepRound(v); }
                catch (Exception e) { v.FaultPart("play", e); }
            }
            if (v.FormVale && !v.ContestsDisabled)
            {
                if (v.Contests == null) v.Contests = new List<ContestBout>();
                try { Contest.Round(v); }
                catch (Exception e) { v.ContestsDisabled = true; v.FaultPart("contests", e); }
            }
            if (!v.Paused("links") && !v.LinkDisabled)
            {
                try { Link.StepRound(v); }
                catch (Exception e) { v.LinkDisabled = true; v.FaultPart("links", e); }
            }
            if (!v.Paused("behave"))
            {
                try { MindBehave.Round(v); }
                catch (Exception e) { v.FaultPart("behave", e); }
            }
            if (v.MindVale && !v.WordsDisabled)
            {
                try { MindWords.Round(v); }
                catch (Exception e) { v.FaultWords(e); }
            }
            v.Round += 1;
        }

        static void StepObjects(ValeShared v)
        {
            if (v.Paused("objects")) return;
            try { World2DStep.StepObjects2D(v, v.Objects, ref v.Spawn, v.Grid, v.Held); }
            catch (Exception e) { v.FaultPart("objects", e); }
        }

        static bool BioOf(ValeShared v, int i)
        {
            Sim r = v.Residents[i];
            if (!Steps(v, r)) return false;
            try { Organism.Step.StepBiotick(r); }
            catch (Exception e) { v.FaultSim(r, "body", e); }
            return true;
        }

        static void RunPart(ValeShared v, string part)
        {
            if (v.Paused(part)) return;
            try
            {
                switch (part)
                {
                    case "links": Link.Step(v); break;
                    case "germs": if (v.Germs != null) Germ.Round(v); break;
                    case "craft": Organism.Craft.Step(v); break;
                    case "wilds": Organism.Wilds.Step(v); break;
                    case "hearth": Organism.Hearth.Step(v); break;
                    case "build": World2DBuild.DeliverDone(v); break;
                    case "measure": if (Measure.On) Measure.Biotick(v); break;
                }
            }
            catch (Exception e)
            {
                if (part == "links") v.LinkDisabled = true;
                v.FaultPart(part, e);
            }
        }
    }
}

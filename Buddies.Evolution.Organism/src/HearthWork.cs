using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    // THE HEARTH AT WORK: founding, the hearth's beat, the residents' acts and walks, the
    // carries, the things a home keeps, and the developer's hand.
    public static partial class Hearth
    {
        // Stimuli the hearth fires: a reward, a rest, building, arranging one's nest.
        const int STIM_REWARD = 1, STIM_REST = 6, STIM_BUILT = 17, STIM_NESTED = 18;
        /// <summary>A night counts once its sleep lasted this long (ticks).</summary>
        const long NIGHT_TICKS = 300;
        /// <summary>A resident leaves a blossom on a memorial it stands by at most this often (ticks).</summary>
        const long BLOSSOM_EVERY = 600;

        // ------------------------------------------------------------------ founding the hearth

        public static bool Ensure(ValeShared v, IList<double[]> avoid) { return Ensure(v, avoid, null); }

        /// <summary>Gives the vale its hearth (false when it has one): the homes' record, and,
        /// once the vale has its structures, the commons on the layout's heart when it fits
        /// there, else in the clearing nearest the middle.</summary>
        public static bool Ensure(ValeShared v, IList<double[]> avoid, double[] heartHint)
        {
            if (v == null || v.Hearth != null) return false;
            var hs = new HearthState { Born = v.Tick };
            hs.Base = Rng.SeedInt(v.Seed ?? "", HearthTune.SEED_OFFSET) ^ HearthTune.SALT;
            hs.BaseSet = true;
            v.Hearth = hs;
            FoundCommons(v, hs, avoid, heartHint);
            World2DFoot.Rebuild(v);
            return true;
        }

        // The commons: a meeting hearth's bare site, kept COMMONS_CLEAR_U clear all round.
        static bool FoundCommons(ValeShared v, HearthState hs, IList<double[]> avoid, double[] heartHint)
        {
            if (hs.CommonsId >= 0) return true;
            BlueprintSpec bp = World2DBuild.Of("hearth");
            // The commons is one of the vale's structures: it waits for the society to be laid.
            if (bp == null || v.Structures == null) return false;
            double x, y;
            if (!CommonsSpot(v, avoid, heartHint, bp.R, out x, out y)) return false;
            int id = World2DBuild.AddCommons(v, bp, x, y);
            if (id < 0) return false;
            hs.CommonsId = id;
            hs.ResX = x; hs.ResY = y;
            return true;
        }

        static bool CommonsSpot(ValeShared v, IList<double[]> avoid, double[] hint, double r, out double x, out double y)
        {
            double clear = HearthTune.COMMONS_CLEAR_U + r;
            if (hint != null && hint.Length >= 2 && Js.IsFinite(hint[0]) && Js.IsFinite(hint[1]))
            {
                x = World2D.ClampWall(hint[0]); y = World2D.ClampWall(hint[1]);
                if (CommonsFits(v, null, x, y, clear)) return true;
            }
            double cx = hint != null && hint.Length >= 2 && Js.IsFinite(hint[0]) ? Js.Clamp01(hint[0]) : 0.5;
            double cy = hint != null && hint.Length >= 2 && Js.IsFinite(hint[1]) ? Js.Clamp01(hint[1]) : 0.5;
            for (int ring = 0; ring <= HearthTune.SITE_RINGS; ring++)
            {
                double rr = ring * HearthTune.SITE_STEP_U / v.Span;
                int steps = ring == 0 ? 1 : 16;
                for (int k = 0; k < steps; k++)
                {
                    x = cx + DX16[k] * rr; y = cy + DY16[k] * rr;
                    if (CommonsFits(v, avoid, x, y, clear)) return true;
                }
            }
            x = y = 0;
            return false;
        }

        static bool CommonsFits(ValeShared v, IList<double[]> avoid, double x, double y, double clear)
        {
            double m = clear / v.Span;
            if (x < m || y < m || x > 1 - m || y > 1 - m) return false;
            if (!World2DFoot.OpenFor(v, x, y) || (v.Ground != null && (Ground.SolidAt(v, x, y) || Ground.WetAt(v, x, y) != 0))) return false;
            for (int k = 0; k < 8; k++)
                if (!World2DFoot.OpenFor(v, x + DX16[2 * k] * m * 0.5, y + DY16[2 * k] * m * 0.5)) return false;
            if (avoid != null)
                for (int i = 0; i < avoid.Count; i++)
                {
                    double[] a = avoid[i];
                    if (a != null && a.Length >= 3 && World2D.DistU(v.Span, x, y, a[0], a[1]) < a[2] + clear) return false;
                }
            if (v.Structures != null)
                for (int i = 0; i < v.Structures.Count; i++)
                {
                    Structure s = v.Structures[i];
                    BlueprintSpec b = World2DBuild.Of(s.Bp);
                    if (World2D.DistU(v.Span, x, y, s.X, s.Y) < (b != null ? b.R : 2) + clear) return false;
                }
            return !SiteBlocked(v, x, y, clear);
        }

        /// <summary>The rings the layout's heart and water keep: the heart [x, y] a commons'
        /// clearing, the pond [x, y, r] its water and a shore. Either is null when its hint is.</summary>
        public static void GroundCircles(double[] heart, double[] pond, ref double[] heartRing, ref double[] pondRing)
        {
            BlueprintSpec bp = World2DBuild.Of("hearth");
            heartRing = heart != null && heart.Length >= 2
                ? new[] { heart[0], heart[1], HearthTune.COMMONS_CLEAR_U + (bp != null ? bp.R : 1.6) } : null;
            pondRing = pond != null && pond.Length >= 3
                ? new[] { pond[0], pond[1], pond[2] + HearthTune.HOME_GAP_U } : null;
        }

        /// <summary>Moves the loose things lying on the layout's heart or in its water out to
        /// the ring's edge, so the commons and the pond find their ground clear. Returns how
        /// many moved.</summary>
        public static int KeepGround(ValeShared v, double[] heart, double[] pond)
        {
            if (v == null) return 0;
            double[] hr = null, pr = null;
            GroundCircles(heart, pond, ref hr, ref pr);
            int moved = 0;
            for (int i = 0; i < v.Objects.Count; i++)
            {
                WorldObject o = v.Objects[i];
                if (o == null || !o.Present || o.Carried || o.Locked || i == v.Held) continue;
                double[] ring = Within(v, hr, o.X, o.Y) ? hr : Within(v, pr, o.X, o.Y) ? pr : null;
                if (ring == null) continue;
                if (!World2D.Unit(o.X - ring[0], o.Y - ring[1], out double ux, out double uy)) { ux = 1; uy = 0; }
                double r = (ring[2] + 1.0) / v.Span;
                double x = World2D.ClampWall(ring[0] + ux * r), y = World2D.ClampWall(ring[1] + uy * r);
                World2D.SnapOpen(v.Grid, ref x, ref y);
                o.X = x; o.Y = y; o.Vx = o.Vy = 0;
                moved++;
            }
            if (moved > 0) World2DFoot.Rebuild(v);
            return moved;
        }

        static bool Within(ValeShared v, double[] ring, double x, double y)
        {
            return ring != null && World2D.DistU(v.Span, x, y, ring[0], ring[1]) < ring[2];
        }

        // ------------------------------------------------------------------ homes founded

        /// <summary>Keeps the commons' ground for it once: no home is founded within its
        /// clearing. A vale with no commons keeps its heart (the middle's clearing) the same way.</summary>
        public static void ReserveOnce(ValeShared v, HearthState hs)
        {
            if (v == null || hs == null || hs.ResX != -1) return;
            if (CommonsGround(v, out double x, out double y)) { hs.ResX = x; hs.ResY = y; return; }
            BlueprintSpec bp = World2DBuild.Of("hearth");
            if (CommonsSpot(v, null, null, bp != null ? bp.R : 1.6, out x, out y)) { hs.ResX = x; hs.ResY = y; }
            else { hs.ResX = -2; hs.ResY = -1; }      // no room anywhere: nothing is kept
        }

        /// <summary>Why a home of radius rw cannot go at (x, y), or null when it can: inside
        /// the vale, on open and even dry ground, clear of the commons' ground, of every other
        /// home, of the huts and of the structures.</summary>
        public static string DevWhyNot(ValeShared v, double x, double y, double rw)
        {
            if (v == null) return "no vale";
            if (!Js.IsFinite(x) || !Js.IsFinite(y) || !(rw > 0)) return "nowhere";
            double m = (rw + HearthTune.WALL_T) / v.Span + World2D.WALL;
            if (x < m || y < m || x > 1 - m || y > 1 - m) return "edge";
            if (!World2DFoot.OpenFor(v, x, y)) return "footing";
            for (int k = 0; k < 8; k++)
                if (!World2D.IsOpen(v.Grid, x + DX16[2 * k] * rw / v.Span, y + DY16[2 * k] * rw / v.Span)) return "walls";
            if (v.Ground != null)
            {
                if (Ground.SolidAt(v, x, y) || Ground.WetAt(v, x, y) != 0) return "water";
                if (Ground.Steepness(v, x, y) >= 0.45) return "slope";
            }
            HearthState hs = v.Hearth;
            if (hs != null)
            {
                if (hs.ResX >= 0 && World2D.DistU(v.Span, x, y, hs.ResX, hs.ResY) < rw + HearthTune.COMMONS_CLEAR_U + 1.6) return "commons";
                for (int i = 0; i < hs.Homes.Count; i++)
                {
                    Dwelling h = hs.Homes[i];
                    if (World2D.DistU(v.Span, x, y, h.X, h.Y) < rw + h.Rw + HearthTune.HOME_GAP_U) return "home";
                    if (DoorWayDist(v, h, x, y) < rw + HearthTune.HOME_CLEAR_U) return "doorway";
                }
                for (int i = 0; i < hs.Huts.Count; i++)
                    if (World2D.DistU(v.Span, x, y, hs.Huts[i].X, hs.Huts[i].Y) < rw + HUT_R + HearthTune.HOME_GAP_U) return "hut";
            }
            if (v.Structures != null)
                for (int i = 0; i < v.Structures.Count; i++)
                {
                    Structure s = v.Structures[i];
                    BlueprintSpec b = World2DBuild.Of(s.Bp);
                    if (World2D.DistU(v.Span, x, y, s.X, s.Y) < rw + (b != null ? b.R : 2) + HearthTune.HOME_GAP_U) return "structure";
                }
            return null;
        }

        /// <summary>Founds this life's home at (x, y): its form weighed from what it likes and
        /// what it sees about, its door turned to the commons (the middle without one).</summary>
        public static bool FoundAt(ValeShared v, HearthState hs, Sim sim, double x, double y, double rw)
        {
            if (v == null || hs == null || sim == null || HomeOfSim(sim) != null) return false;
            if (hs.Homes.Count >= HearthTune.MaxHomes(v)) { hs.NoRoom++; return false; }
            if (DevWhyNot(v, x, y, rw) != null) return false;
            int form = ChooseForm(v, hs, sim, x, y);
            Dwelling d = NewHome(v, hs, sim, x, y, rw, form, DenKind.NONE);
            HearthLife L = LifeOf(sim);
            L.Firsts |= HearthFirst.CHOSE;
            WorldStep.LogLife(sim, "milestone", "founded its home: a " + HomeForm.NAMES[form]);
            return d != null;
        }

        static Dwelling NewHome(ValeShared v, HearthState hs, Sim sim, double x, double y, double rw, int form, int den)
        {
            Taste taste = Taste.Of(sim);
            double tx = 0.5, ty = 0.5;
            if (CommonsGround(v, out double cx, out double cy)) { tx = cx; ty = cy; }
            int door = 0;
            if (World2D.Unit(tx - x, ty - y, out double ux, out double uy))
                door = Dir((int)Math.Round(Math.Atan2(uy, ux) / (Math.PI / 8)));
            var d = new Dwelling
            {
                Id = hs.NextId++, Owner = sim.GenomeSeed, Form = form, Group = (int)(HS(v, sim, hs.NextId, 3301L) % 4u),
                Hue = taste.Hue, Door = door, Window = taste.Order == TasteOrder.TIDY ? Dir(door + 4) : Dir(door - 4),
                X = x, Y = y, Rw = rw, Born = v.Tick, Den = den,
                Part = den != DenKind.NONE ? new byte[0] : new byte[PartCount(form)],
            };
            d.Stage = den != DenKind.NONE ? HomeStage.FINISHED : HomeStage.PLAN;
            if (den != DenKind.NONE) d.Done = v.Tick;
            hs.Homes.Add(d);
            hs.Founded++;
            if (den != DenKind.NONE) hs.Dens++;
            LifeOf(sim).HomeId = d.Id;
            Touch(v, d);
            Remember(v, sim, d);
            World2DFoot.Rebuild(v);
            return d;
        }

        // The form: each weighed by a base, how the life likes the form's main material, the
        // forms it has seen, and the forms standing near the spot; drawn from the hearth's hash.
        static int ChooseForm(ValeShared v, HearthState hs, Sim sim, double x, double y)
        {
            var w = new double[HomeForm.COUNT];
            HearthLife L = LifeOf(sim);
            double total = 0;
            for (int f = 0; f < HomeForm.COUNT; f++)
            {
                int mat = HomeForm.MAIN[f];
                double kv = sim.KindValence != null && mat < sim.KindValence.Length ? Math.Max(0, sim.KindValence[mat]) : 0;
                double near = 0;
                for (int i = 0; i < hs.Homes.Count; i++)
                    if (hs.Homes[i].Form == f && hs.Homes[i].Den == DenKind.NONE && World2D.DistU(v.Span, x, y, hs.Homes[i].X, hs.Homes[i].Y) <= HearthTune.FORM_NEAR_U) near++;
                w[f] = HearthTune.FORM_BASE + HearthTune.FORM_KV * kv + ((L.SeenForm >> f & 1) != 0 ? HearthTune.FORM_SEEN : 0) + HearthTune.FORM_NEAR * near;
                total += w[f];
            }
            double pick = (HS(v, sim, v.Tick, 7741L) % 10000u) / 10000.0 * total;
            for (int f = 0; f < HomeForm.COUNT; f++) { pick -= w[f]; if (pick < 0) return f; }
            return HomeForm.COUNT - 1;
        }

        /// <summary>Founds at the nearest good spot around this life (rings out from where it
        /// stands).</summary>
        public static bool FoundNearest(ValeShared v, HearthState hs, Sim sim, long round)
        {
            if (v == null || hs == null || sim == null || sim.World == null || HomeOfSim(sim) != null) return false;
            double rw = HomeRw(sim);
            World w = sim.World;
            int turn = (int)(HS(v, sim, round, 2207L) % 16u);
            for (int ring = 1; ring <= HearthTune.SITE_RINGS; ring++)
            {
                double rr = ring * HearthTune.SITE_STEP_U / v.Span;
                for (int k = 0; k < 16; k++)
                {
                    int d = Dir(k + turn);
                    double x = w.X + DX16[d] * rr, y = w.Y + DY16[d] * rr;
                    if (Organism.Craft.SiteWhy(v, x, y, rw) == null) return FoundAt(v, hs, sim, x, y, rw);
                }
            }
            hs.NoRoom++;
            return false;
        }

        // A home's radius from the builder's stature.
        static double HomeRw(Sim sim)
        {
            return HearthTune.RW_MIN + (HearthTune.RW_MAX - HearthTune.RW_MIN) * Taste.Of(sim).Stature / 255.0;
        }

        // ------------------------------------------------------------------ dens

        /// <summary>Den site i of the ground: its mouth, its reach and its kind; false when the
        /// site is taken already.</summary>
        public static bool DenSpot(ValeShared v, int i, double rw, out double x, out double y, out double r, out int den)
        {
            if (!Ground.DenSite(v, i, out x, out y, out r, out den)) return false;
            HearthState hs = v.Hearth;
            if (hs != null)
                for (int k = 0; k < hs.Homes.Count; k++)
                    if (hs.Homes[k].Den != DenKind.NONE && World2D.DistU(v.Span, x, y, hs.Homes[k].X, hs.Homes[k].Y) < 1.0) return false;
            return true;
        }

        /// <summary>Why a den of radius rw cannot be had at (x, y), or null: a sheltered den
        /// (overhang, grotto, tube) may sit closer to its neighbours.</summary>
        public static string DenWhy(ValeShared v, double x, double y, double rw, bool sheltered)
        {
            if (v == null) return "no vale";
            if (!Js.IsFinite(x) || !Js.IsFinite(y)) return "nowhere";
            if (!World2DFoot.OpenFor(v, x, y)) return "footing";
            if (v.Ground != null && (Ground.SolidAt(v, x, y) || Ground.WetAt(v, x, y) != 0)) return "water";
            HearthState hs = v.Hearth;
            if (hs != null)
            {
                double gap = sheltered ? 1.0 : HearthTune.HOME_GAP_U;
                for (int i = 0; i < hs.Homes.Count; i++)
                {
                    Dwelling h = hs.Homes[i];
                    double need = h.Den != DenKind.NONE ? 1.0 : h.Rw + rw * 0.5 + gap;
                    if (World2D.DistU(v.Span, x, y, h.X, h.Y) < need) return h.Den != DenKind.NONE ? "taken" : "home";
                }
            }
            return null;
        }

        /// <summary>This life makes the den at (x, y) its home.</summary>
        public static bool ClaimDenAt(ValeShared v, HearthState hs, Sim sim, double x, double y, double rw, int den)
        {
            if (v == null || hs == null || sim == null || HomeOfSim(sim) != null) return false;
            if (den <= DenKind.NONE || den >= DenKind.COUNT) return false;
            if (hs.Homes.Count >= HearthTune.MaxHomes(v)) { hs.NoRoom++; return false; }
            bool sheltered = den == DenKind.OVERHANG || den == DenKind.GROTTO || den == DenKind.TUBE;
            if (DenWhy(v, x, y, rw, sheltered) != null) return false;
            NewHome(v, hs, sim, x, y, Math.Max(1.5, rw * 0.6), HomeForm.CABIN, den);
            LifeOf(sim).Firsts |= HearthFirst.CHOSE;
            WorldStep.LogLife(sim, "milestone", "made a den its home " + DenWords(den));
            return true;
        }

        /// <summary>Claims the nearest free den.</summary>
        public static bool ClaimNearestDen(ValeShared v, HearthState hs, Sim sim)
        {
            if (v == null || hs == null || sim == null || sim.World == null) return false;
            double rw = HomeRw(sim), best = double.MaxValue, bx = 0, by = 0;
            int bestDen = 0;
            for (int i = 0; i < Ground.DenSiteCount(v); i++)
            {
                if (!DenSpot(v, i, rw, out double x, out double y, out _, out int den)) continue;
                bool sheltered = den == DenKind.OVERHANG || den == DenKind.GROTTO || den == DenKind.TUBE;
                if (DenWhy(v, x, y, rw, sheltered) != null) continue;
                double d = World2D.DistU(v.Span, sim.World.X, sim.World.Y, x, y);
                if (d < best) { best = d; bx = x; by = y; bestDen = den; }
            }
            return bestDen != 0 && ClaimDenAt(v, hs, sim, bx, by, rw, bestDen);
        }

        public static string DenWords(int kind)
        {
            switch (kind)
            {
                case DenKind.OVERHANG: return "under an overhang";
                case DenKind.GROTTO: return "in a grotto";
                case DenKind.TUBE: return "in a hollow tube";
                case DenKind.SHELTER: return "in a sheltered nook";
                case DenKind.CAVE: return "in a cave";
                default: return "of its own";
            }
        }

        /// <summary>The den kind of home homeId (NONE for a built home or none).</summary>
        public static int DenOf(ValeShared v, int homeId)
        {
            Dwelling d = HomeById(v, homeId);
            return d != null ? d.Den : DenKind.NONE;
        }

        // ------------------------------------------------------------------ the beat

        /// <summary>THE HEARTH'S BEAT, once every HEARTH_TICKS ticks (on HEARTH_PHASE): the
        /// homeless look for a home, a home whose owner died becomes a memorial, the nights are
        /// counted, the huts no one uses fall, the commons is founded when it has ground. A
        /// fault pauses the hearth for the session.</summary>
        internal static void Step(ValeShared v)
        {
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null || hs.Disabled) return;
            try
            {
                if (v.Tick % HearthTune.HEARTH_TICKS == HearthTune.HEARTH_PHASE) Round(v, hs, v.Tick / HearthTune.HEARTH_TICKS);
            }
            catch (Exception e)
            {
                hs.Disabled = true;
                v.FaultHearth(e);
            }
        }

        static void Round(ValeShared v, HearthState hs, long round)
        {
            if (hs.CommonsId < 0 && round % HearthTune.COMMONS_RESCAN == 0) FoundCommons(v, hs, null, null);
            if (hs.CommonsId >= 0 && CommonsSite(v) < 0) hs.CommonsId = -1;       // its structure is gone
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim r = v.Residents[i];
                if (r == null || r.World == null || r.World.Shared != v || v.IsFaulted(r)) continue;
                HearthLife L = LifeOf(r);
                Dwelling home = L.HomeId >= 0 ? HomeById(v, L.HomeId) : null;
                if (home == null || home.Owner != r.GenomeSeed) { if (L.HomeId >= 0) { L.HomeId = -1; } home = null; }
                if (!r.Alive) continue;
                Sleep(v, hs, r, L, home);
                if (home == null && r.LifeStageIdx >= 2 && !r.World.Carried) Seek(v, hs, r, L, round);
                if (home != null) Remember(v, r, home);
                if (HearthAct.Owned(L.Act) && v.Round > L.ActEnd + 24) L.Act = HearthAct.NONE;   // an act the walker left
            }
            Memorials(v, hs);
            Huts(v, hs, round);
        }

        // The homeless: with the craft, a hunt surveys the candidates; without it a builder
        // founds the nearest good spot and one who cannot build takes the nearest den.
        static void Seek(ValeShared v, HearthState hs, Sim r, HearthLife L, long round)
        {
            if (v.Craft != null && !v.Craft.Disabled) { Organism.Craft.HuntOrFound(v, hs, r, round); return; }
            bool builds = World2DBuild.KnowsBuilding(r);
            if (!builds && Ground.DenSiteCount(v) == 0) return;
            float[] c = r.Chem;
            if (c[Chem.HUNGER] >= HearthTune.FOUND_HUNGRY || c[Chem.FEAR] >= 110) return;
            if (HS(v, r, round, 1025L) % (uint)HearthTune.FOUND_ODDS != 0u) return;
            ReserveOnce(v, hs);
            if (builds) FoundNearest(v, hs, r, round);
            else ClaimNearestDen(v, hs, r);
        }

        // Sleep and the nights: a life asleep in its bed marks the night; the night counts
        // when it wakes after a long enough sleep.
        static void Sleep(ValeShared v, HearthState hs, Sim r, HearthLife L, Dwelling home)
        {
            bool asleep = Mind.IsAsleep(r);
            if (asleep)
            {
                if (L.AsleepSince < 0) L.AsleepSince = v.Tick;
                if (home != null && InBed(v, home, r)) L.BedNight = v.Tick;
                return;
            }
            if (L.AsleepSince < 0) return;
            long slept = v.Tick - L.AsleepSince;
            bool inBed = home != null && L.BedNight >= L.AsleepSince;
            L.AsleepSince = -1;
            if (!inBed || slept < NIGHT_TICKS) return;
            if (home.LastNight >= 0 && v.Tick - home.LastNight < NIGHT_TICKS) return;
            home.LastNight = v.Tick;
            home.Nights++; L.Nights++; hs.Nights++;
            if ((L.Firsts & HearthFirst.FIRST_NIGHT) == 0)
            {
                L.Firsts |= HearthFirst.FIRST_NIGHT;
                WorldStep.LogLife(r, "milestone", "slept a night in its own bed");
            }
            BiochemStep.FireStim(r, STIM_REWARD, 20, 0);
        }

        // A home whose owner died (dead in the vale, or gone from it dead) becomes a memorial;
        // a resident standing by one leaves a blossom now and then.
        static void Memorials(ValeShared v, HearthState hs)
        {
            for (int i = 0; i < hs.Homes.Count; i++)
            {
                Dwelling h = hs.Homes[i];
                if (!h.Memorial)
                {
                    Sim owner = null;
                    for (int k = 0; k < v.Residents.Count; k++) if (v.Residents[k] != null && v.Residents[k].GenomeSeed == h.Owner) { owner = v.Residents[k]; break; }
                    bool dead = owner != null ? !owner.Alive : DiedHere(v, h.Owner);
                    if (!dead) continue;
                    h.Memorial = true; h.MemorialAt = v.Tick; hs.Memorials++;
                    Touch(v, h);
                    continue;
                }
                // Faded blossoms fall away.
                h.Blossoms.RemoveAll(b => v.Tick - b >= HearthTune.BLOSSOM_FADE);
            }
        }

        // Whether a life that is no longer here died in this vale (its death is in the ledger).
        static bool DiedHere(ValeShared v, string seed)
        {
            LinkLedger l = v.Ledger;
            if (l == null || seed == null) return false;
            for (int i = 0; i < l.Deaths.Count; i++) if (l.Deaths[i].Id == seed) return true;
            return false;
        }

        // A hut no one has worked for HUT_SAW rounds falls down.
        static void Huts(ValeShared v, HearthState hs, long round)
        {
            for (int i = hs.Huts.Count - 1; i >= 0; i--)
            {
                PracticeHut t = hs.Huts[i];
                long last = t.LastPiece >= 0 ? t.LastPiece : t.Born;
                if (v.Round - last > HearthTune.HUT_SAW)
                {
                    hs.Huts.RemoveAt(i);
                    hs.WallsStamp++;
                    World2DFoot.Rebuild(v);
                }
            }
        }

        /// <summary>What a life remembers of its home: refreshed while it lives there, carried
        /// with it when it goes.</summary>
        static void Remember(ValeShared v, Sim r, Dwelling h)
        {
            HearthLife L = LifeOf(r);
            HomeRec R = L.Rec ?? (L.Rec = new HomeRec());
            R.Home = h.Id; R.Form = h.Form; R.Group = h.Group; R.Hue = h.Hue; R.Door = h.Door; R.Window = h.Window;
            R.Stage = h.Stage; R.Parts = h.Part.Length; R.PartsSet = PartsSet(h); R.Softness = Softness(h);
            R.Nights = h.Nights; R.Guests = h.Guests; R.Rw = h.Rw; R.Den = h.Den; R.Done = h.Done;
            ulong mask = 0;
            for (int i = 0; i < h.Part.Length && i < 64; i++) if (h.Part[i] != 0) mask |= 1UL << i;
            R.Mask = mask;
            R.Decor.Clear();
            for (int i = 0; i < h.Decor.Count; i++)
            {
                DecorItem d = h.Decor[i];
                R.Decor.Add(new DecorItem { Kind = d.Kind, Var = d.Var, Hue = d.Hue, Slot = d.Slot, Tick = d.Tick, Craft = d.Craft, Mats = d.Mats, Maker = d.Maker, By = d.By });
            }
            R.Builders.Clear();
            for (int i = 0; i < h.By.Count; i++) if (h.By[i].Seed != null) R.Builders.Add(h.By[i].Seed);
            if (v.Craft != null && !Organism.Craft.SameThings(v, h, R)) Organism.Craft.FillThings(v, h, R, h.Owner);
        }

        // ------------------------------------------------------------------ acts

        // The life, its vale and its hearth, when the hearth may move it.
        static bool Ready(Sim sim, out ValeShared v, out HearthState hs, out HearthLife L)
        {
            v = sim != null && sim.World != null ? sim.World.Shared : null;
            hs = v != null ? v.Hearth : null;
            L = null;
            if (hs == null || hs.Disabled || !sim.Alive || v.IsFaulted(sim) || sim.World.Carried) return false;
            L = LifeOf(sim);
            return true;
        }

        static void StartAct(ValeShared v, HearthLife L, int act, int rounds, int home, int slot, double x, double y)
        {
            L.Act = act; L.ActHome = home; L.ActSlot = slot; L.ActRound = v.Round; L.ActEnd = v.Round + rounds;
            L.ActX = x; L.ActY = y;
        }

        // A walk the view can name (not owned: it holds nothing).
        static void Label(ValeShared v, HearthLife L, int act, int home, int slot, double x, double y)
        {
            L.Act = act; L.ActHome = home; L.ActSlot = slot; L.ActRound = v.Round; L.ActEnd = v.Round;
            L.ActX = x; L.ActY = y;
        }

        /// <summary>An owned act holds the body until its rounds are done, then takes effect;
        /// hunger, fear or sleep break it off.</summary>
        public static bool Act(Sim sim, int action, double sp)
        {
            if (!Ready(sim, out ValeShared v, out HearthState hs, out HearthLife L)) return false;
            if (!HearthAct.Owned(L.Act)) return false;
            float[] c = sim.Chem;
            bool asleep = Mind.IsAsleep(sim);
            if (c[Chem.HUNGER] >= HearthTune.ACT_HUNGRY || c[Chem.FEAR] >= 110 || (asleep && L.Act != HearthAct.STRETCH))
            {
                L.Act = HearthAct.NONE;
                return false;
            }
            if (v.Round < L.ActEnd) return true;
            int act = L.Act;
            L.Act = HearthAct.NONE;
            Finish(v, hs, sim, L, act);
            return true;
        }

        static void Finish(ValeShared v, HearthState hs, Sim sim, HearthLife L, int act)
        {
            Dwelling home = HomeById(v, L.ActHome);
            switch (act)
            {
                case HearthAct.SETIN: SetIn(v, hs, sim, L, home, L.ActSlot); break;
                case HearthAct.FUMBLE:
                    L.Fumbled = Math.Min(HearthTune.FUMBLE_MAX, L.Fumbled + 1); hs.Fumbles++;
                    L.Skill = Math.Min(255, L.Skill + HearthTune.SKILL_SEE);
                    break;
                case HearthAct.MAKE_BED:
                    if (home != null && home.Stage >= HomeStage.FINISHED && !BedMade(home))
                    {
                        int slot = FreeSlot(home, SlotKind.BED, true);
                        if (slot >= 0 && PlaceAt(v, home, MAT_LEAF, 0, Taste.Of(sim).Hue, "", home.Decor.Count, slot))
                        {
                            Touch(v, home);
                            if ((L.Firsts & HearthFirst.BED_MADE) == 0) { L.Firsts |= HearthFirst.BED_MADE; WorldStep.LogLife(sim, "milestone", "made its bed"); }
                            BiochemStep.FireStim(sim, STIM_NESTED, 60, 0);
                        }
                    }
                    break;
                case HearthAct.ARRANGE:
                    if (home != null && Arrange(v, home))
                    {
                        L.Arranged++; hs.Arranges++;
                        if ((L.Firsts & HearthFirst.REARRANGED) == 0) { L.Firsts |= HearthFirst.REARRANGED; WorldStep.LogLife(sim, "milestone", "rearranged its home"); }
                        BiochemStep.FireStim(sim, STIM_NESTED, 40, 0);
                    }
                    break;
                case HearthAct.ADMIRE:
                    L.AdmireCool = v.Round + HearthTune.ADMIRE_COOL;
                    sim.Chem[Chem.BOREDOM] = (float)Math.Max(0, sim.Chem[Chem.BOREDOM] - HearthTune.ADMIRE_AMUSE);
                    BiochemStep.FireStim(sim, STIM_REWARD, 10, 0);
                    break;
                case HearthAct.STRETCH:
                    sim.Chem[Chem.FATIGUE] = (float)Math.Max(0, sim.Chem[Chem.FATIGUE] - HearthTune.BED_REST * 0.5);
                    break;
                case HearthAct.PRACTICE: Practice(v, hs, sim, L); break;
                case HearthAct.WARM:
                    BiochemStep.FireStim(sim, STIM_REST, 9, 0);
                    sim.Chem[Chem.LONELINESS] = Math.Max(0, sim.Chem[Chem.LONELINESS] - 10);
                    break;
                case HearthAct.TEND: Tend(v, hs, sim, L); break;
                case HearthAct.GIFT_HOME:
                    L.GiftsGiven++;
                    BiochemStep.FireStim(sim, STIM_REWARD, 16, 0);
                    break;
            }
        }

        // A piece set: neater with skill; the home's stage follows, and a finished home is
        // marked. The builder's first piece starts a practice hut for the vale's beginners.
        static void SetIn(ValeShared v, HearthState hs, Sim sim, HearthLife L, Dwelling home, int part)
        {
            if (home == null || home.Den != DenKind.NONE || part < 0 || part >= home.Part.Length || home.Part[part] != 0) return;
            if (!Supported(home, PARTS[home.Form][part])) return;
            int neat = HearthTune.NEAT_MIN + (255 - HearthTune.NEAT_MIN) * L.Skill / 255 + (int)(HS(v, sim, v.Round, 9113L) % 24u) - 12;
            home.Part[part] = (byte)Math.Max(1, Math.Min(255, neat));
            hs.Pieces++; L.Built++;
            L.Skill = Math.Min(255, L.Skill + HearthTune.SKILL_SET);
            Credit(home, sim.GenomeSeed);
            int stage = StageOf(home.Form, home.Part);
            if (stage != home.Stage)
            {
                home.Stage = stage;
                hs.WallsStamp++;
                World2DFoot.Rebuild(v);
                if (stage >= HomeStage.FINISHED)
                {
                    home.Done = v.Tick; hs.Finished++;
                    Sim owner = null;
                    for (int i = 0; i < v.Residents.Count; i++) if (v.Residents[i] != null && v.Residents[i].GenomeSeed == home.Owner) { owner = v.Residents[i]; break; }
                    if (owner != null && (LifeOf(owner).Firsts & HearthFirst.HOME_DONE) == 0)
                    {
                        LifeOf(owner).Firsts |= HearthFirst.HOME_DONE;
                        WorldStep.LogLife(owner, "milestone", "its home was finished: a " + HomeForm.NAMES[home.Form]);
                    }
                }
            }
            else if (PARTS[home.Form][part].Course == SOLID_COURSE[home.Form]) { hs.WallsStamp++; World2DFoot.Rebuild(v); }
            Touch(v, home);
            if (home.Owner != sim.GenomeSeed && (L.Firsts & HearthFirst.HELPED) == 0) { L.Firsts |= HearthFirst.HELPED; WorldStep.LogLife(sim, "milestone", "helped a friend build"); }
            if ((L.Firsts & HearthFirst.FIRST_PIECE) == 0)
            {
                L.Firsts |= HearthFirst.FIRST_PIECE;
                WorldStep.LogLife(sim, "milestone", "set the first piece of a home");
                FoundHut(v, hs, sim, home);
            }
            BiochemStep.FireStim(sim, STIM_BUILT, 90, 0);
            // Those who watched learn a little.
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim o = v.Residents[i];
                if (o == null || o == sim || !o.Alive || o.World == null || o.World.Shared != v) continue;
                if (World2D.DistU(v.Span, o.World.X, o.World.Y, sim.World.X, sim.World.Y) > HearthTune.HELP_U || Mind.IsAsleep(o)) continue;
                HearthLife ol = LifeOf(o);
                if (ol.SawBuild == v.Round) continue;
                ol.SawBuild = v.Round;
                ol.Skill = Math.Min(255, ol.Skill + HearthTune.SKILL_SEE);
                ol.SeenForm |= 1 << home.Form;
            }
        }

        static void Credit(Dwelling home, string seed)
        {
            for (int i = 0; i < home.By.Count; i++) if (home.By[i].Seed == seed) { home.By[i].N++; return; }
            if (home.By.Count < HearthTune.MAX_BUILDERS) home.By.Add(new Contrib { Seed = seed, N = 1 });
        }

        static void FoundHut(ValeShared v, HearthState hs, Sim sim, Dwelling home)
        {
            if (hs.Huts.Count >= HearthTune.MaxHuts(v)) return;
            int turn = (int)(HS(v, sim, v.Round, 4409L) % 16u);
            for (int ring = 2; ring <= 8; ring++)
            {
                double rr = (home.Rw + ring * HearthTune.SITE_STEP_U) / v.Span;
                for (int k = 0; k < 16; k++)
                {
                    int d = Dir(k + turn);
                    double x = home.X + DX16[d] * rr, y = home.Y + DY16[d] * rr;
                    if (DevWhyNot(v, x, y, HUT_R) != null) continue;
                    hs.Huts.Add(new PracticeHut { Id = hs.NextId++, By = sim.GenomeSeed, X = x, Y = y, Born = v.Round, LastPiece = -1 });
                    hs.WallsStamp++;
                    if ((LifeOf(sim).Firsts & HearthFirst.HUT) == 0) LifeOf(sim).Firsts |= HearthFirst.HUT;
                    return;
                }
            }
        }

        static void Practice(ValeShared v, HearthState hs, Sim sim, HearthLife L)
        {
            PracticeHut hut = null;
            for (int i = 0; i < hs.Huts.Count; i++) if (hs.Huts[i].Id == L.ActHome) { hut = hs.Huts[i]; break; }
            if (hut == null) return;
            hut.Pieces++; hut.LastPiece = v.Round;
            // A full hut is taken down to a bare spot and begun again.
            if (hut.Pieces >= HearthTune.HUT_MAX) hut.Pieces = 0;
            L.Practice++;
            L.Skill = Math.Min(255, L.Skill + HearthTune.SKILL_PRACTICE);
            hs.WallsStamp++;
            BiochemStep.FireStim(sim, STIM_BUILT, 40, 0);
        }

        // Tending: the commons' fire (it burns on from now) or a memorial (a blossom).
        static void Tend(ValeShared v, HearthState hs, Sim sim, HearthLife L)
        {
            Dwelling h = HomeById(v, L.ActHome);
            if (h != null && h.Memorial)
            {
                if (h.Blossoms.Count >= HearthTune.MAX_BLOSSOMS) h.Blossoms.RemoveAt(0);
                h.Blossoms.Add(v.Tick);
                Touch(v, h);
            }
            else if (L.ActHome < 0 && CommonsSite(v) >= 0)
            {
                if (hs.CommonsLit < 0 && (L.Firsts & HearthFirst.FIRE) == 0) { L.Firsts |= HearthFirst.FIRE; WorldStep.LogLife(sim, "milestone", "lit the commons fire"); }
                hs.CommonsLit = v.Tick;
            }
            L.Tended++;
            if ((L.Firsts & HearthFirst.TENDED) == 0) L.Firsts |= HearthFirst.TENDED;
            BiochemStep.FireStim(sim, STIM_REWARD, 12, 0);
        }

        // Arranging: the things on a home's shelves are put in hue order, a tidy room's way.
        static bool Arrange(ValeShared v, Dwelling home)
        {
            int best = -1, bestGain = HearthTune.ARRANGE_GAIN - 1;
            for (int i = 0; i + 1 < home.Decor.Count; i++)
            {
                DecorItem a = home.Decor[i], b = home.Decor[i + 1];
                SlotDef sa = SlotOf(home.Form, a.Slot), sb = SlotOf(home.Form, b.Slot);
                if (sa.Kind != sb.Kind || sa.Kind == SlotKind.BED) continue;
                int gain = (a.Hue - b.Hue) / 30;
                if (a.Slot > b.Slot) gain = -gain;
                if (gain > bestGain) { bestGain = gain; best = i; }
            }
            if (best < 0) return false;
            int s = home.Decor[best].Slot;
            home.Decor[best].Slot = home.Decor[best + 1].Slot;
            home.Decor[best + 1].Slot = s;
            Touch(v, home);
            return true;
        }

        // ------------------------------------------------------------------ walks

        /// <summary>Whether this life is busy raising its own home (so it gathers for that,
        /// not for the vale's structures).</summary>
        public static bool BuildsOwn(Sim sim)
        {
            Dwelling d = HomeOfSim(sim);
            return d != null && d.Den == DenKind.NONE && d.Stage < HomeStage.FINISHED && World2DBuild.KnowsBuilding(sim)
                && sim.Chem[Chem.HUNGER] < HearthTune.BUILD_HUNGRY_HOME;
        }

        /// <summary>Where the hearth sends a walker: its load to the home it builds, the
        /// material the home asks for, home to bed at night, to the commons' fire, a memorial to
        /// tend, a hut to practise at, a friend's home to visit, its own room to arrange or
        /// admire. False when the hearth has nothing for it.</summary>
        public static bool Approach(Sim sim, Target tgt, double sp)
        {
            if (!Ready(sim, out ValeShared v, out HearthState hs, out HearthLife L)) return false;
            World w = sim.World;
            float[] c = sim.Chem;
            bool night = Wilds.Night(v);
            Dwelling home = HomeOfSim(sim);
            int why = sim.Soc.CarryIdx >= 0 && sim.Play != null ? sim.Play.CarryWhy : -1;
            if (why == CarryWhy.HEARTH || why == CarryWhy.PRACTICE)
            {
                if (!DeliverPull(sim, why, out double tx, out double ty)) return false;
                World2DStep.SteerToward(sim, w, tx, ty, sp);
                Label(v, L, HearthAct.FETCHING, L.CarryHome, L.CarrySlot, tx, ty);
                return true;
            }
            if (c[Chem.HUNGER] >= HearthTune.BED_HUNGRY) return false;
            if (home != null && BedMade(home) && (c[Chem.FATIGUE] >= HearthTune.TOO_TIRED || (night && c[Chem.FATIGUE] >= HearthTune.SLEEPY_WAKE))
                && World2D.DistU(v.Span, w.X, w.Y, home.X, home.Y) <= HearthTune.BED_SEEK_U)
            {
                BedPoint(v, home, out double bx, out double by);
                if (World2D.DistU(v.Span, w.X, w.Y, bx, by) > HearthTune.BED_IN_U)
                {
                    World2DStep.SteerToward(sim, w, bx, by, sp);
                    Label(v, L, HearthAct.GOING_HOME, home.Id, -1, bx, by);
                    return true;
                }
                return false;
            }
            if (sim.Soc.CarryIdx < 0 && Fetch(v, hs, sim, L, home, sp)) return true;
            if (night && CommonsLit(v) && (c[Chem.HUNGER] >= HearthTune.FIRE_HUNGRY || c[Chem.BOREDOM] >= HearthTune.FIRE_BORED || c[Chem.LONELINESS] >= HearthTune.FIRE_BORED)
                && CommonsGround(v, out double fx, out double fy))
            {
                if (World2D.DistU(v.Span, w.X, w.Y, fx, fy) > HearthTune.SEAT_U)
                {
                    World2DStep.SteerToward(sim, w, fx, fy, sp);
                    Label(v, L, HearthAct.TO_FIRE, -1, -1, fx, fy);
                }
                else StartAct(v, L, HearthAct.WARM, HearthTune.WARM_ROUNDS, -1, -1, fx, fy);
                return true;
            }
            if (TendWalk(v, hs, sim, L, sp)) return true;
            if (home != null && home.Stage >= HomeStage.FINISHED && home.Den == DenKind.NONE && !BedMade(home))
            {
                BedPoint(v, home, out double bx, out double by);
                if (World2D.DistU(v.Span, w.X, w.Y, bx, by) > HearthTune.BED_U) { World2DStep.SteerToward(sim, w, bx, by, sp); Label(v, L, HearthAct.BEDDING, home.Id, -1, bx, by); }
                else StartAct(v, L, HearthAct.MAKE_BED, HearthTune.MAKE_BED_ROUNDS, home.Id, -1, bx, by);
                return true;
            }
            if (home != null && home.Stage >= HomeStage.FINISHED && c[Chem.BOREDOM] >= HearthTune.ADMIRE_BORED && v.Round >= L.AdmireCool && home.Decor.Count > 0)
            {
                if (!Inside(v, home, w.X, w.Y)) { World2DStep.SteerToward(sim, w, home.X, home.Y, sp); Label(v, L, HearthAct.TO_ARRANGE, home.Id, -1, home.X, home.Y); }
                else if (c[Chem.BOREDOM] >= HearthTune.ARRANGE_BORED && home.Decor.Count > 1) StartAct(v, L, HearthAct.ARRANGE, HearthTune.ARRANGE_ROUNDS, home.Id, -1, w.X, w.Y);
                else StartAct(v, L, HearthAct.ADMIRE, HearthTune.ADMIRE_ROUNDS, home.Id, -1, w.X, w.Y);
                return true;
            }
            if (PracticeWalk(v, hs, sim, L, home, sp)) return true;
            return Visit(v, hs, sim, L, home, sp);
        }

        // The home this life fetches for: its own while unfinished, else now and then a
        // friend's within reach.
        static Dwelling BuildTarget(ValeShared v, HearthState hs, Sim sim, Dwelling home)
        {
            if (!World2DBuild.KnowsBuilding(sim) || sim.Chem[Chem.HUNGER] >= HearthTune.BUILD_HUNGRY_HOME) return null;
            if (home != null && home.Den == DenKind.NONE && home.Stage < HomeStage.FINISHED) return home;
            if (HS(v, sim, v.Round / 48, 3317L) % (uint)HearthTune.HELP_ODDS != 0u) return null;
            for (int i = 0; i < hs.Homes.Count; i++)
            {
                Dwelling h = hs.Homes[i];
                if (h == home || h.Den != DenKind.NONE || h.Stage >= HomeStage.FINISHED || h.Memorial) continue;
                if (!World2DKin.IsFriend(sim, h.Owner)) continue;
                if (World2D.DistU(v.Span, sim.World.X, sim.World.Y, h.X, h.Y) <= HearthTune.HELP_U) return h;
            }
            return null;
        }

        // Goes for the material the home asks for next (lying within FETCH_U of the home) and
        // takes it up once within reach.
        static bool Fetch(ValeShared v, HearthState hs, Sim sim, HearthLife L, Dwelling home, double sp)
        {
            Dwelling target = BuildTarget(v, hs, sim, home);
            if (target == null) return false;
            int part = Asked(target, HS(v, sim, v.Round / 24, 5501L));
            if (part < 0) return false;
            int mat = PARTS[target.Form][part].Mat;
            World w = sim.World;
            int best = -1;
            double bd = double.MaxValue;
            for (int i = 0; i < v.Objects.Count; i++)
            {
                WorldObject o = v.Objects[i];
                if (o == null || !o.Present || o.Carried || o.Locked || o.Kind != mat || i == v.Held) continue;
                if (World2D.DistU(v.Span, o.X, o.Y, target.X, target.Y) > HearthTune.FETCH_U) continue;
                if (World2DBuild.StructureOfSite(v, i) >= 0) continue;
                double d = World2D.DistU(v.Span, w.X, w.Y, o.X, o.Y);
                if (d < bd) { bd = d; best = i; }
            }
            if (best < 0) return false;
            WorldObject m = v.Objects[best];
            if (bd > World2D.REACH_U * 0.5)
            {
                World2DStep.SteerToward(sim, w, m.X, m.Y, sp);
                Label(v, L, HearthAct.FETCHING, target.Id, part, m.X, m.Y);
                return true;
            }
            if (!World2DCarry.PickUp(sim, best, CarryWhy.HEARTH, null)) return false;
            L.CarryHome = target.Id; L.CarrySlot = part;
            Label(v, L, HearthAct.FETCHING, target.Id, part, m.X, m.Y);
            return true;
        }

        // A memorial of someone it knew, not tended lately: the life goes and tends it; the
        // commons' fire at night, when it has died down, the same way.
        static bool TendWalk(ValeShared v, HearthState hs, Sim sim, HearthLife L, double sp)
        {
            World w = sim.World;
            for (int i = 0; i < hs.Homes.Count; i++)
            {
                Dwelling h = hs.Homes[i];
                if (!h.Memorial || World2DKin.BondOf(sim, h.Owner) <= 0) continue;
                long last = h.Blossoms.Count > 0 ? h.Blossoms[h.Blossoms.Count - 1] : -1;
                if (last >= 0 && v.Tick - last < BLOSSOM_EVERY) continue;
                if (World2D.DistU(v.Span, w.X, w.Y, h.X, h.Y) > HearthTune.HELP_U) continue;
                DoorPoints(v, h, out double ox, out double oy, out _, out _);
                if (World2D.DistU(v.Span, w.X, w.Y, ox, oy) > 1.2) { World2DStep.SteerToward(sim, w, ox, oy, sp); Label(v, L, HearthAct.TO_TEND, h.Id, -1, ox, oy); }
                else StartAct(v, L, HearthAct.TEND, HearthTune.TEND_ROUNDS, h.Id, -1, ox, oy);
                return true;
            }
            if (Wilds.Night(v) && !CommonsLit(v) && CommonsSite(v) >= 0 && v.Structures[CommonsSite(v)].Stage >= 3
                && CommonsGround(v, out double cx, out double cy) && World2D.DistU(v.Span, w.X, w.Y, cx, cy) <= HearthTune.HELP_U)
            {
                if (World2D.DistU(v.Span, w.X, w.Y, cx, cy) > HearthTune.SEAT_U) { World2DStep.SteerToward(sim, w, cx, cy, sp); Label(v, L, HearthAct.TO_TEND, -1, -1, cx, cy); }
                else StartAct(v, L, HearthAct.TEND, HearthTune.TEND_ROUNDS, -1, -1, cx, cy);
                return true;
            }
            return false;
        }

        // A beginner (skill under SKILL_SET * 4) with a hut within HUT_U practises there.
        static bool PracticeWalk(ValeShared v, HearthState hs, Sim sim, HearthLife L, Dwelling home, double sp)
        {
            if (hs.Huts.Count == 0 || L.Skill >= HearthTune.SKILL_SET * 4 || sim.LifeStageIdx < 1) return false;
            World w = sim.World;
            PracticeHut hut = null;
            double bd = HearthTune.HUT_U;
            for (int i = 0; i < hs.Huts.Count; i++)
            {
                double d = World2D.DistU(v.Span, w.X, w.Y, hs.Huts[i].X, hs.Huts[i].Y);
                if (d <= bd) { bd = d; hut = hs.Huts[i]; }
            }
            if (hut == null) return false;
            if (bd > HUT_R + 0.6) { World2DStep.SteerToward(sim, w, hut.X, hut.Y, sp); Label(v, L, HearthAct.FETCHING, hut.Id, -1, hut.X, hut.Y); }
            else StartAct(v, L, HearthAct.PRACTICE, HearthTune.PRACTICE_ROUNDS, hut.Id, -1, hut.X, hut.Y);
            return true;
        }

        // A lonely life with a friend at home goes visiting.
        static bool Visit(ValeShared v, HearthState hs, Sim sim, HearthLife L, Dwelling home, double sp)
        {
            if (v.Round < L.VisitCool || sim.Chem[Chem.LONELINESS] < 60) return false;
            World w = sim.World;
            for (int i = 0; i < hs.Homes.Count; i++)
            {
                Dwelling h = hs.Homes[i];
                if (h == home || h.Memorial || h.Stage < HomeStage.FINISHED || !World2DKin.IsFriend(sim, h.Owner)) continue;
                if (World2D.DistU(v.Span, w.X, w.Y, h.X, h.Y) > HearthTune.HELP_U) continue;
                Sim owner = OwnerIn(v, h);
                if (owner == null || owner.World == null || !Inside(v, h, owner.World.X, owner.World.Y)) continue;
                if (!Inside(v, h, w.X, w.Y)) { World2DStep.SteerToward(sim, w, h.X, h.Y, sp); Label(v, L, HearthAct.VISITING, h.Id, -1, h.X, h.Y); return true; }
                L.VisitCool = v.Round + HearthTune.VISIT_LESSON_COOL * 4;
                L.Visits++; hs.Visits++; h.Guests++;
                LifeOf(owner).Guests++;
                World2DKin.Bump(sim, h.Owner, 6);
                World2DKin.Bump(owner, sim.GenomeSeed, 6);
                LifeOf(sim).SeenForm |= 1 << h.Form;
                if ((L.Firsts & HearthFirst.VISITED) == 0) { L.Firsts |= HearthFirst.VISITED; WorldStep.LogLife(sim, "milestone", "visited a friend's home"); }
                if ((LifeOf(owner).Firsts & HearthFirst.GUEST) == 0) { LifeOf(owner).Firsts |= HearthFirst.GUEST; WorldStep.LogLife(owner, "milestone", "had a guest"); }
                sim.Chem[Chem.LONELINESS] = Math.Max(0, sim.Chem[Chem.LONELINESS] - 40);
                Touch(v, h);
                return true;
            }
            return false;
        }

        /// <summary>A resting life at home lies down in its bed (a deeper rest); one with no bed
        /// yet stretches out where it is.</summary>
        public static bool Rest(Sim sim, double sp)
        {
            if (!Ready(sim, out ValeShared v, out HearthState hs, out HearthLife L)) return false;
            Dwelling home = HomeOfSim(sim);
            if (home == null) return false;
            World w = sim.World;
            float[] c = sim.Chem;
            if (BedMade(home) && Inside(v, home, w.X, w.Y))
            {
                BedPoint(v, home, out double bx, out double by);
                if (World2D.DistU(v.Span, w.X, w.Y, bx, by) > HearthTune.BED_IN_U)
                {
                    World2DStep.SteerToward(sim, w, bx, by, sp);
                    Label(v, L, HearthAct.BEDDING, home.Id, -1, bx, by);
                    return true;
                }
                c[Chem.FATIGUE] = (float)Math.Max(0, c[Chem.FATIGUE] - HearthTune.BED_REST);
                BiochemStep.FireStim(sim, STIM_REST, 9 + HearthTune.BED_REST, 0);
                L.BedNight = v.Tick;
                return true;
            }
            if (!BedMade(home) && c[Chem.FATIGUE] >= HearthTune.SLEEPY_WAKE && Inside(v, home, w.X, w.Y))
            {
                StartAct(v, L, HearthAct.STRETCH, HearthTune.STRETCH_ROUNDS, home.Id, -1, w.X, w.Y);
                return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ carries

        /// <summary>Where a hearth carry goes: the stand of the part its home asked for, or
        /// the hut it practises at.</summary>
        public static bool DeliverPull(Sim sim, int why, out double x, out double y)
        {
            x = y = 0;
            ValeShared v = sim != null && sim.World != null ? sim.World.Shared : null;
            if (v == null || v.Hearth == null || sim.Hearth == null) return false;
            HearthLife L = sim.Hearth;
            if (why == CarryWhy.PRACTICE)
            {
                for (int i = 0; i < v.Hearth.Huts.Count; i++)
                    if (v.Hearth.Huts[i].Id == L.CarryHome) { x = v.Hearth.Huts[i].X; y = v.Hearth.Huts[i].Y; return true; }
                return false;
            }
            Dwelling home = HomeById(v, L.CarryHome);
            if (home == null || home.Stage >= HomeStage.FINISHED) return false;
            int part = L.CarrySlot >= 0 && L.CarrySlot < home.Part.Length && home.Part[L.CarrySlot] == 0 ? L.CarrySlot : Asked(home, HS(v, sim, v.Round / 24, 5501L));
            if (part < 0) return false;
            L.CarrySlot = part;
            PartStand(v, home, part, out x, out y);
            return true;
        }

        /// <summary>A hearth carry's arrival: at the part's stand the material goes in (set, or
        /// fumbled by a beginner); at the hut, practice.</summary>
        public static void Arrive(Sim sim)
        {
            if (!Ready(sim, out ValeShared v, out HearthState hs, out HearthLife L)) return;
            int ci = sim.Soc.CarryIdx, why = sim.Play != null ? sim.Play.CarryWhy : -1;
            if (ci < 0 || ci >= v.Objects.Count) return;
            if (!DeliverPull(sim, why, out double tx, out double ty)) { World2DBuild.Drop(sim); return; }
            World w = sim.World;
            double reach = why == CarryWhy.PRACTICE ? HUT_R + 0.6 : HearthTune.PART_REACH_U;
            if (World2D.DistU(v.Span, w.X, w.Y, tx, ty) > reach) return;
            // The material is used up: it goes back to the vale's stock as a consumed thing does.
            WorldObject o = v.Objects[ci];
            o.Carried = false;
            sim.Soc.CarryIdx = -1;
            if (sim.Play != null) { sim.Play.CarryWhy = 0; sim.Play.CarryFor = null; }
            World2DStep.Consume2D(w, ci);
            if (why == CarryWhy.PRACTICE) { StartAct(v, L, HearthAct.PRACTICE, HearthTune.PRACTICE_ROUNDS, L.CarryHome, -1, tx, ty); return; }
            bool fumble = HS(v, sim, v.Round, 61618L) % 1000u < (uint)(300 * (255 - L.Skill) / 255);
            if (fumble) StartAct(v, L, HearthAct.FUMBLE, HearthTune.FUMBLE_ROUNDS, L.CarryHome, L.CarrySlot, tx, ty);
            else StartAct(v, L, HearthAct.SETIN, HearthTune.SETIN_ROUNDS, L.CarryHome, L.CarrySlot, tx, ty);
        }

        /// <summary>A hearth carry follows its carrier; it is let go when the carrier sleeps,
        /// grows too hungry, or the home no longer asks.</summary>
        public static void StepCarry(Sim sim)
        {
            World w = sim != null ? sim.World : null;
            int ci = sim != null ? sim.Soc.CarryIdx : -1;
            if (w == null || ci < 0) return;
            if (ci >= w.Objects.Count || w.Objects[ci] == null || !w.Objects[ci].Carried || w.Shared == null)
            {
                sim.Soc.CarryIdx = -1; sim.Play.CarryWhy = 0; sim.Play.CarryFor = null;
                return;
            }
            WorldObject o = w.Objects[ci];
            o.X = w.X; o.Y = w.Y;
            bool drop = Mind.IsAsleep(sim) || sim.Chem[Chem.HUNGER] >= HearthTune.ACT_HUNGRY || w.Shared.Hearth == null
                || !DeliverPull(sim, sim.Play.CarryWhy, out _, out _);
            if (drop) World2DBuild.Drop(sim);
        }

        /// <summary>The middle of this life's home, where its treasures gather.</summary>
        public static bool NestCentre(Sim sim, out double x, out double y)
        {
            x = y = 0;
            Dwelling d = HomeOfSim(sim);
            if (d == null || (d.Den == DenKind.NONE && d.Stage < HomeStage.WALLS)) return false;
            x = d.X; y = d.Y;
            return true;
        }

        // ------------------------------------------------------------------ things in a home

        // A free slot of this kind (of any kind that suits when kind < 0); the bed's base first
        // when asked for it.
        static int FreeSlot(Dwelling home, int kind, bool bedBase)
        {
            for (int s = 0; s < SlotCount(home.Form); s++)
            {
                SlotDef d = SLOTS[home.Form][s];
                if (d.Kind != kind || (bedBase && d.Idx != 0)) continue;
                if (!Taken(home, s)) return s;
            }
            return -1;
        }

        static bool Taken(Dwelling home, int slot)
        {
            for (int i = 0; i < home.Decor.Count; i++) if (home.Decor[i].Slot == slot) return true;
            return false;
        }

        // How well a thing suits a slot: soft things in the bed and on the floor, the rest on
        // shelves, sills and hooks; the place of honour for the best, and the owner's own hue
        // (or its complement, or any, by its taste) near what is there.
        static int SlotScore(ValeShared v, Sim owner, Dwelling home, int slot, int kind, int hue)
        {
            SlotDef d = SLOTS[home.Form][slot];
            bool soft = HearthTune.Soft(kind) > 0;
            int score;
            switch (d.Kind)
            {
                case SlotKind.BED: score = soft ? 8 : -100; break;
                case SlotKind.FLOOR: score = soft ? 4 : 2; break;
                case SlotKind.LINTEL: score = kind >= 17 && kind <= 19 ? 7 : 1; break;
                case SlotKind.HOOK: score = kind == 18 || kind == 8 ? 5 : 1; break;
                default: score = soft ? 1 : 4; break;
            }
            if (owner != null)
            {
                Taste t = Taste.Of(owner);
                int diff = Math.Abs(((hue - t.Hue) % 360 + 540) % 360 - 180);       // 180 = the same hue
                score += t.Colour == TasteColour.NEAR ? diff / 60 : t.Colour == TasteColour.COMPLEMENT ? (180 - diff) / 60 : 1;
            }
            return score;
        }

        /// <summary>Where a thing would go in a home: the decor index it takes (its count to add,
        /// an existing thing's index to replace it) and the slot; -1 when it has no place there.
        /// The owner's own choice may replace a thing it values less by REPLACE_MARGIN; a gift
        /// takes a free place only.</summary>
        public static int Choose(ValeShared v, Sim owner, Dwelling home, int kind, int hue, string by, out int slot, bool own)
        {
            slot = -1;
            if (v == null || home == null || !DecorKind(kind) || home.Memorial) return -1;
            if (home.Den == DenKind.NONE && home.Stage < HomeStage.FINISHED) return -1;
            int best = -1, bestScore = int.MinValue;
            for (int s = 0; s < SlotCount(home.Form); s++)
            {
                if (Taken(home, s)) continue;
                int sc = SlotScore(v, owner, home, s, kind, hue);
                if (sc > bestScore) { bestScore = sc; best = s; }
            }
            if (best >= 0 && bestScore > -100 && home.Decor.Count < HearthTune.MAX_DECOR) { slot = best; return home.Decor.Count; }
            if (!own) return -1;
            int at = -1, worst = int.MaxValue;
            for (int i = 0; i < home.Decor.Count; i++)
            {
                DecorItem d = home.Decor[i];
                if (!string.IsNullOrEmpty(d.By) && d.By != home.Owner) continue;   // a gift is kept
                int sc = SlotScore(v, owner, home, d.Slot, d.Kind, d.Hue);
                if (sc < worst) { worst = sc; at = i; }
            }
            if (at < 0) return -1;
            int mine = SlotScore(v, owner, home, home.Decor[at].Slot, kind, hue);
            if (mine < worst + HearthTune.REPLACE_MARGIN) return -1;
            slot = home.Decor[at].Slot;
            return at;
        }

        /// <summary>Places a thing at the place Choose gave (at: the decor index to replace, or
        /// the count to add); the new thing goes last in the home's list.</summary>
        public static bool PlaceAt(ValeShared v, Dwelling home, int kind, int var, int hue, string by, int at, int slot)
        {
            if (v == null || home == null || !DecorKind(kind) || slot < 0 || slot >= SlotCount(home.Form)) return false;
            if (at < 0 || at > home.Decor.Count) return false;
            if (at < home.Decor.Count) home.Decor.RemoveAt(at);
            else if (home.Decor.Count >= HearthTune.MAX_DECOR || Taken(home, slot)) return false;
            home.Decor.Add(new DecorItem
            {
                Kind = kind, Var = Math.Max(0, Math.Min(2, var)), Hue = ((hue % 360) + 360) % 360, Slot = slot, Tick = v.Tick,
                By = by ?? "", Craft = 0, Mats = 0,
            });
            if (v.Hearth != null && !string.IsNullOrEmpty(by)) v.Hearth.Gifts++;
            Touch(v, home);
            return true;
        }

        /// <summary>A thing's look among its kind (0..2), fixed by its id.</summary>
        public static int VarOf(ValeShared v, int objIdx)
        {
            if (v == null || objIdx < 0 || objIdx >= v.Objects.Count) return 0;
            return (int)(HS(v, null, v.Objects[objIdx].Id, 6151L) % 3u);
        }

        /// <summary>A treasure a life gathers into its own home takes a place there.</summary>
        public static void Gathered(Sim sim, int kind, int objId, int var)
        {
            if (!Ready(sim, out ValeShared v, out HearthState hs, out HearthLife L)) return;
            Dwelling home = HomeOfSim(sim);
            if (home == null) return;
            int hue = (int)(HS(v, null, objId, 6152L) % 360u);
            int at = Choose(v, sim, home, kind, hue, "", out int slot, true);
            if (at >= 0 && PlaceAt(v, home, kind, var, hue, "", at, slot))
            {
                if ((L.Firsts & HearthFirst.DECORATED) == 0) { L.Firsts |= HearthFirst.DECORATED; WorldStep.LogLife(sim, "milestone", "put something in its home"); }
                Remember(v, sim, home);
            }
        }

        /// <summary>A gift carried to a friend goes into the friend's home when it is finished
        /// and the carrier stands at it.</summary>
        public static bool GiftHome(Sim sim, string forSeed)
        {
            if (!Ready(sim, out ValeShared v, out HearthState hs, out HearthLife L) || forSeed == null) return false;
            int ci = sim.Soc.CarryIdx;
            if (ci < 0 || ci >= v.Objects.Count) return false;
            Dwelling h = null;
            for (int i = 0; i < hs.Homes.Count; i++) if (hs.Homes[i].Owner == forSeed && !hs.Homes[i].Memorial) { h = hs.Homes[i]; break; }
            if (h == null) return false;
            World w = sim.World;
            if (World2D.DistU(v.Span, w.X, w.Y, h.X, h.Y) > h.Rw + HearthTune.DOOR_OUT_U + 1.0) return false;
            WorldObject o = v.Objects[ci];
            Sim friend = OwnerIn(v, h);
            int hue = (int)(HS(v, null, o.Id, 6152L) % 360u);
            int at = Choose(v, friend, h, o.Kind, hue, sim.GenomeSeed, out int slot, false);
            if (at < 0 || !PlaceAt(v, h, o.Kind, VarOf(v, ci), hue, sim.GenomeSeed, at, slot)) return false;
            o.Carried = false;
            sim.Soc.CarryIdx = -1;
            if (sim.Play != null) { sim.Play.CarryWhy = 0; sim.Play.CarryFor = null; }
            World2DStep.Consume2D(w, ci);
            StartAct(v, L, HearthAct.GIFT_HOME, HearthTune.GIFT_HOME_ROUNDS, h.Id, slot, w.X, w.Y);
            if ((L.Firsts & HearthFirst.GIFT_HOME) == 0) { L.Firsts |= HearthFirst.GIFT_HOME; WorldStep.LogLife(sim, "milestone", "left a gift in a friend's home"); }
            if (friend != null) World2DKin.Bump(friend, sim.GenomeSeed, 10);
            return true;
        }

        /// <summary>The operator's gift: the thing it let go of inside home homeId takes a place
        /// there, credited to the curator.</summary>
        public static bool CuratorGift(ValeShared v, int objIdx, int homeId)
        {
            HearthState hs = v != null ? v.Hearth : null;
            if (hs == null || hs.Disabled || objIdx < 0 || objIdx >= v.Objects.Count) return false;
            Dwelling h = HomeById(v, homeId);
            WorldObject o = v.Objects[objIdx];
            if (h == null || o == null || !o.Present || o.Carried || o.Locked) return false;
            int hue = (int)(HS(v, null, o.Id, 6152L) % 360u);
            int at = Choose(v, OwnerIn(v, h), h, o.Kind, hue, "curator", out int slot, false);
            if (at < 0 || !PlaceAt(v, h, o.Kind, VarOf(v, objIdx), hue, "curator", at, slot)) return false;
            if (objIdx == v.Held) v.Held = -1;
            o.Present = false; o.Ttl = -1; o.Vx = o.Vy = 0;
            return true;
        }

        // ------------------------------------------------------------------ the developer's hand

        /// <summary>Founds a home for this life at the first good spot around it (the origin
        /// turns where the search starts).</summary>
        public static Dwelling DevFound(ValeShared v, Sim o, long origin)
        {
            if (v == null || o == null || o.World == null) return null;
            if (v.Hearth == null) Ensure(v, null);
            HearthState hs = v.Hearth;
            if (HomeOfSim(o) != null) return HomeOfSim(o);
            ReserveOnce(v, hs);
            double rw = HomeRw(o);
            int turn = (int)(origin & 15);
            for (int ring = 0; ring <= HearthTune.SITE_RINGS; ring++)
            {
                double rr = ring * HearthTune.SITE_STEP_U / v.Span;
                for (int k = 0; k < (ring == 0 ? 1 : 16); k++)
                {
                    int d = Dir(k + turn);
                    double x = o.World.X + DX16[d] * rr, y = o.World.Y + DY16[d] * rr;
                    if (DevWhyNot(v, x, y, rw) == null && FoundAt(v, hs, o, x, y, rw)) return HomeOfSim(o);
                }
            }
            return null;
        }

        /// <summary>Raises a home to a stage, setting what it asks for in turn at the given
        /// neatness, credited to the given builder.</summary>
        public static void DevRaise(ValeShared v, Dwelling d, int stage, int target, string by)
        {
            if (v == null || d == null || d.Den != DenKind.NONE) return;
            byte neat = (byte)Math.Max(1, Math.Min(255, target));
            for (int guard = 0; d.Stage < stage && guard < 256; guard++)
            {
                int part = Asked(d, (uint)(d.Id * 7919 + guard));
                if (part < 0) break;
                d.Part[part] = neat;
                if (by != null) Credit(d, by);
                d.Stage = StageOf(d.Form, d.Part);
                if (v.Hearth != null) v.Hearth.Pieces++;
            }
            if (d.Stage >= HomeStage.FINISHED && d.Done < 0) { d.Done = v.Tick; if (v.Hearth != null) v.Hearth.Finished++; }
            Touch(v, d);
        }

        /// <summary>Furnishes a finished home with n things of the decor kinds in turn, the
        /// bed's base first.</summary>
        public static void DevDecor(ValeShared v, Sim o, Dwelling d, int n)
        {
            if (v == null || d == null) return;
            int placed = 0;
            if (!BedMade(d))
            {
                int bed = FreeSlot(d, SlotKind.BED, true);
                if (bed >= 0 && PlaceAt(v, d, MAT_LEAF, 0, o != null ? Taste.Of(o).Hue : 120, "", d.Decor.Count, bed)) placed++;
            }
            for (int k = 0; placed < n && k < DECOR_KINDS.Length * 4; k++)
            {
                int kind = DECOR_KINDS[k % DECOR_KINDS.Length];
                int hue = (d.Hue + k * 47) % 360;
                int at = Choose(v, o, d, kind, hue, "", out int slot, false);
                if (at < 0) continue;
                if (PlaceAt(v, d, kind, k % 3, hue, "", at, slot)) placed++;
            }
            if (o != null) Remember(v, o, d);
        }

        /// <summary>Gives the vale its commons, built and lit.</summary>
        public static void DevCommons(ValeShared v)
        {
            if (v == null) return;
            if (v.Hearth == null) Ensure(v, null);
            HearthState hs = v.Hearth;
            if (v.Structures == null) v.Structures = new List<Structure>();
            if (hs.CommonsId < 0) FoundCommons(v, hs, null, null);
            int s = CommonsSite(v);
            if (s < 0) return;
            Structure st = v.Structures[s];
            BlueprintSpec bp = World2DBuild.Of(st.Bp);
            if (bp != null) st.Pieces = bp.Need[2];
            st.Stage = 3;
            if (st.Done < 0) st.Done = v.Tick;
            hs.CommonsLit = v.Tick;
            World2DFoot.Rebuild(v);
        }
    }
}

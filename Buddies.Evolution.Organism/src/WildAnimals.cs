/*
 * Runs the wild animals of the vale each round. Step walks the animals that exist when the round
 * starts: it fills the shared IN array through Sense, lets WildBrain.Think choose a behaviour
 * mode, and then Do carries that mode out through movement, feeding, hunting, host attachment or
 * breeding. EcoRound runs separately once per round; it charges upkeep, ages animals, applies
 * weather damage and removes the dead. Kill is the single death path and returns a body's
 * nutrients and energy to the litter cell. DangerTo and NearestPredator give residents a reading
 * of nearby predators.
 */
using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Wild animals: sense, decide, act, reproduce, die.
    /// </summary>
    public static class WildAnimals
    {
        const uint SALT = 729761u;

        // Behaviour modes.
        const int WANDER = 0, BOLT = 1, FORAGE = 2, COURT = 3, ROOST = 4, WATCH = 5, PURSUE = 6, ATTACHED = 7, FLEE = 8, DEAD = -1;
        // Animal classes.
        const int PREDATOR = 2, DECOMPOSER = 3;

        /// <summary>
        /// Clamps to the 0–255 range used by every brain input, so Sat(-5) gives 0 and Sat(300)
        /// gives 255.
        /// </summary>
        static int Sat(int x) { return x < 0 ? 0 : (x > 255 ? 255 : x); }

        /// <summary>Deterministic per-animal roll keyed by the animal id, a salt and the tick.</summary>
        static uint Roll(ValeShared v, WildAnimal a, uint salt)
        {
            // The hash depends only on the animal id XOR salt and the current tick, so the same
            // call within one tick repeats its value. Different salts give separate draws for the
            // same animal in the same tick.
            return Wilds.H(v, (uint)a.Id ^ salt, (uint)v.Tick);
        }

        /// <summary>Rounds before an animal of this gene line can breed — a quarter of its life span.</summary>
        internal static int Maturity(WildAnimal a) { return WildWeb.LifeOf(a.Gen) / 4; }

        /// <summary>
        /// Sensing radius in distance units, at least 4. For example, gene 47 at 64 gives 4 + 4 =
        /// 8.
        /// </summary>
        static double SightU(WildAnimal a) { return 4.0 + a.Gen.P(47) / 16.0; }
        /// <summary>
        /// Base step length per round, at least 0.2. For example, gene 38 at 120 gives 0.2 + 1.0 =
        /// 1.2. Do scales this value by mode.
        /// </summary>
        static double Pace(WildAnimal a) { return 0.2 + a.Gen.P(38) / 120.0; }

        /// <summary>Whether the weather phase lies inside the animal's breeding season window.</summary>
        static bool InSeason(WildAnimal a, int phase) { return Climate.InWindow(phase, a.Gen.P(6), a.Gen.P(7)); }

        /// <summary>
        /// Linear search by Id that returns null when no animal has that id. Dead animals stay
        /// findable until EcoRound compacts the list, so callers check Alive themselves.
        /// </summary>
        internal static WildAnimal ById(WebState web, int id)
        {
            // Stops at the first match.
            for (int i = 0; i < web.Animals.Count; i++) if (web.Animals[i].Id == id) return web.Animals[i];
            return null;
        }

        /// <summary>Per-round behaviours for every living animal present at the start of the round.</summary>
        internal static void Step(ValeShared v, WildsState w)
        {
            // The shared IN buffer is filled by Sense and read by Think for one animal at a time.
            // Each animal's sensing and thinking must finish before the next animal starts.
            WebState web = w.Web;
            WeatherNow now = Wilds.Now(v, w);
            // The count is taken once, so children that Breed appends during this loop do not act
            // until the next round.
            for (int ai = web.Animals.Count, n = 0; n < ai; n++)
            {
                WildAnimal a = web.Animals[n];
                // Decomposers get no behaviour here; they only feed and bud inside EcoRound.
                if (!a.Alive || a.Class == DECOMPOSER) continue;
                // An attached parasite skips sensing and thinking and just rides its host.
                if (a.Mode == ATTACHED) { Attached(v, w, a); continue; }
                // Counts down the seed carried since EatThing. The seed is dropped on the round
                // the timer reaches zero.
                if (a.SeedT > 0 && --a.SeedT == 0) DropSeed(v, w, a);
                Sense(v, w, a, now);
                // Sense can kill a predator through Mobbers, so this check is needed before
                // acting.
                if (!a.Alive) continue;
                // While a flee cooldown runs, the brain cannot override FLEE. EcoRound resets the
                // mode to WANDER once Cool reaches zero.
                if (a.Mode != FLEE || a.Cool <= 0) a.Mode = WildBrain.Think(a, IN, null);
                Do(v, w, a, now);
            }
        }

        /// <summary>
        /// Builds the eight brain inputs, each 0–255: hunger, threat, food, mate, light niche fit,
        /// cold, crowd and frailty. As side effects it sets the flee point Fx/Fy, the food target
        /// and the mate id on the animal.
        /// </summary>
        static void Sense(ValeShared v, WildsState w, WildAnimal a, WeatherNow now)
        {
            WebState web = w.Web;
            WildGenome g = a.Gen;
            double sight = SightU(a);
            int emax = WildWeb.EMax(g);
            // Hunger rises as stored energy falls. For example, E = 30 with EMax = 120 gives
            // 30*255/120 = 63, and 255 - 63 = 192. The Math.Max guard avoids division by zero.
            IN[0] = Sat(255 - a.E * 255 / Math.Max(1, emax));
            // Nearest threatening animal of a higher level.
            int t = 0; a.Fx = a.X; a.Fy = a.Y;
            int yell = g.P(1); int shy = g.P(39);
            for (int i = 0; i < web.Animals.Count; i++)
            {
                WildAnimal o = web.Animals[i];
                // Only living non-decomposers with gene 35 of at least 60 and a higher level (gene
                // 1) than this animal count as threats.
                if (o == a || !o.Alive || o.Class == DECOMPOSER || o.Gen.P(35) < 60 || o.Gen.P(1) <= yell) continue;
                double d = Wilds.DistU(v, a.X, a.Y, o.X, o.Y);
                if (d > sight) continue;
                int s = (int)(255 * (1 - d / sight));
                // Own shyness (gene 39) raises the reading and the threat's gene 46 lowers it. For
                // example, proximity 191, shy 64 and threat gene 46 at 100 give 191*142/256 = 105.
                s = s * (128 + shy - o.Gen.P(46) / 2) / 256;
                if (s > t) { t = s; a.Fx = o.X; a.Fy = o.Y; }
            }
            // A crowd of residents mobbing a predator overrides the threat reading.
            if (a.Class == PREDATOR)
            {
                // Mobbers can itself wound, kill or panic this predator.
                int mobbers = Mobbers(v, a);
                if (mobbers > 0)
                {
                    // One mobber gives 90 and three or more saturate at 255. The predator flees
                    // from the nearest resident instead of from the animal threat.
                    t = Sat(mobbers * 90); a.Fx = a.X; a.Fy = a.Y; NearestBuddy(v, a, out a.Fx, out a.Fy);
                }
            }
            IN[1] = Sat(t);
            // Nearest food in any channel.
            IN[2] = FindFood(v, w, a, sight);
            // A reproductively ready same-kind animal; 200 for clonal kinds.
            IN[3] = FindMate(v, w, a, sight, now.Phase);
            // Niche is the darkness level. For example, Light 200 gives niche 55, and gene 11 at
            // 80 gives a fit of 255 - 25 = 230.
            int niche = 255 - (w.Light > 255 ? 255 : w.Light);
            IN[4] = Sat(255 - Math.Abs(g.P(11) - niche));
            // Colder weather (a negative TempOff) raises the reading, shifted by gene 8 around
            // 128. For example, TempOff -3 with gene 8 at 128 gives 30.
            int temp = (int)(-now.TempOff * 10) - (g.P(8) - 128);
            IN[5] = Sat(temp);
            int crowd = 0;
            // Counting stops at 6 neighbours, so the input tops out at 6*42 = 252.
            for (int i = 0; i < web.Animals.Count && crowd < 6; i++)
            {
                WildAnimal o = web.Animals[i];
                if (o == a || !o.Alive || o.Kind != a.Kind) continue;
                // Only same-kind animals within 3 units count as crowding.
                if (Wilds.DistU(v, a.X, a.Y, o.X, o.Y) < 3) crowd++;
            }
            IN[6] = Sat(crowd * 42);
            int life = WildWeb.LifeOf(g);
            // Takes the worse of wound damage (255 - Hp) and the fraction of life span used.
            IN[7] = Sat(Math.Max(255 - a.Hp, a.Age * 255 / Math.Max(1, life)));
        }

        /// <summary>Finds the most salient food target. Fills TKind/TIdx/Tx/Ty and returns 0-255
        /// salience.</summary>
        static int FindFood(ValeShared v, WildsState w, WildAnimal a, double sight)
        {
            // TKind tells Feed what kind of target was chosen: 1 plant, 2 wild thing, 3 animal
            // prey, 4 resident prey, 5 litter cell, 7 host. TIdx holds the matching id or index.
            // Later channels replace a target only when they score strictly higher.
            WildGenome g = a.Gen; WebState web = w.Web;
            a.TKind = 0; a.TIdx = -1; int best = 0;
            int diet = g.P(32), plantDiet = g.P(37);
            int vore = g.P(33), preyDiet = g.P(34);
            int hunt = g.P(35), scav = g.P(36);
            int hive = g.P(54);
            // Gene 32 scores any growing plant. Gene 37 scores only stage 3 or 4 plants, and the
            // better of the two is kept.
            if (diet > 0 || plantDiet > 0)
            {
                for (int i = 0; i < w.Flora.Count; i++)
                {
                    Flora f = w.Flora[i];
                    // Plants with no health, or at stage 0 or 5, are not food.
                    if (f.Hp <= 0 || f.Stage == 0 || f.Stage == 5) continue;
                    double d = Wilds.DistU(v, a.X, a.Y, f.X, f.Y);
                    if (d > sight) continue;
                    int slide = 0;
                    // Proximity times diet. For example, diet 200 at half sight range gives
                    // (int)127.5 = 127, and 200*127/255 = 99.
                    if (diet > 0) slide = diet * (int)(255 * (1 - d / sight)) / 255;
                    if (plantDiet > 0 && (f.Stage == 4 || f.Stage == 3))
                    { int pl = plantDiet * (int)(255 * (1 - d / sight)) / 255; if (pl > slide) slide = pl; }
                    if (slide > best) { best = slide; a.TKind = 1; a.TIdx = f.Id; a.Tx = f.X; a.Ty = f.Y; }
                }
            }
            if (vore > 0 || preyDiet > 0)
            {
                for (int i = 0; i < w.Wild.Count; i++)
                {
                    WildThing th = w.Wild[i];
                    // Wild things of kind 2 are scored by gene 33. Kinds 0, 10 and 8 are scored by
                    // gene 34, and any other kind scores 0 and is skipped.
                    int s = th.Kind == 2 ? vore : (th.Kind == 0 || th.Kind == 10 || th.Kind == 8 ? preyDiet : 0);
                    // Skips things with nothing left in them.
                    if (s <= 0 || th.E + th.N <= 0) continue;
                    double d = Wilds.DistU(v, a.X, a.Y, th.X, th.Y);
                    if (d > sight) continue;
                    int slide = s * (int)(255 * (1 - d / sight)) / 255;
                    if (slide > best) { best = slide; a.TKind = 2; a.TIdx = th.ObjId; a.Tx = th.X; a.Ty = th.Y; }
                }
            }
            if (scav > 0)
            {
                // Litter is looked up only in the animal's own cell, and the score is the flat
                // gene 36 value with no distance term.
                int c = WildWeb.Cell(a.X, a.Y);
                if (web.LitterN[c] > 0 || web.LitterE[c] > 0)
                {
                    int s = scav;
                    if (s > best) { best = s; a.TKind = 5; a.TIdx = c; a.Tx = a.X; a.Ty = a.Y; }
                }
            }
            // Hunting: animals of a lower level are prey; warning signals learned from a
            // poisonous meal make similar prey unattractive.
            if (hunt > 0)
            {
                int level = g.P(1);
                for (int i = 0; i < web.Animals.Count; i++)
                {
                    WildAnimal o = web.Animals[i];
                    // Prey must have a strictly lower level than the hunter and a different kind.
                    if (o == a || !o.Alive || o.Class == DECOMPOSER || o.Kind == a.Kind || o.Gen.P(1) >= level) continue;
                    // After a poisonous meal, prey whose warning signal (gene 41 plus half of gene
                    // 42) comes within 24 of the learned AvoidWarn are ignored. For example, with
                    // AvoidWarn 100, prey at 60 + 40/2 = 80 reaches the 76 cutoff and is skipped.
                    if (a.AvoidWarn > 0 && o.Gen.P(41) + o.Gen.P(42) / 2 >= a.AvoidWarn - 24) continue;
                    double d = Wilds.DistU(v, a.X, a.Y, o.X, o.Y);
                    if (d > sight) continue;
                    // Gene 40 of the prey lowers its appeal by up to its value over 300.
                    int s = (int)(255 * (1 - d / sight)) * (300 - o.Gen.P(40)) / 300;
                    int slide = hunt * s / 255;
                    if (slide > best) { best = slide; a.TKind = 3; a.TIdx = o.Id; a.Tx = o.X; a.Ty = o.Y; }
                }
                // A predator off cooldown may also pick a resident as prey.
                if (a.Class == PREDATOR && a.Cool <= 0)
                {
                    int bi; double bx, by;
                    // Returns bi = -1 when no resident qualifies.
                    int sbest = BuddyPrey(v, a, sight, out bi, out bx, out by);
                    if (bi >= 0)
                    {
                        int slide = hunt * sbest / 255;
                        if (slide > best) { best = slide; a.TKind = 4; a.TIdx = bi; a.Tx = bx; a.Ty = by; }
                    }
                }
            }
            // Host seeking: any other-kind animal or resident in range can be a host.
            if (hive > 0)
            {
                for (int i = 0; i < web.Animals.Count; i++)
                {
                    WildAnimal o = web.Animals[i];
                    // Any living non-decomposer of another kind can be a host, even one of a
                    // higher level.
                    if (o == a || !o.Alive || o.Class == DECOMPOSER || o.Kind == a.Kind) continue;
                    double d = Wilds.DistU(v, a.X, a.Y, o.X, o.Y);
                    if (d > sight) continue;
                    int s = hive * (int)(255 * (1 - d / sight)) / 255;
                    if (s > best) { best = s; a.TKind = 7; a.TIdx = o.Id; a.Tx = o.X; a.Ty = o.Y; }
                }
                for (int ri = 0; ri < v.Residents.Count; ri++)
                {
                    Sim r = v.Residents[ri]; if (!Wilds.Up(v, r)) continue;
                    double d = Wilds.DistU(v, a.X, a.Y, r.World.X, r.World.Y);
                    if (d > sight) continue;
                    int s = hive * (int)(255 * (1 - d / sight)) / 255;
                    // Residents are encoded as negative indices: resident 0 becomes -1. Attach and
                    // Attached decode this as -Host - 1.
                    if (s > best) { best = s; a.TKind = 7; a.TIdx = -(ri + 1); a.Tx = r.World.X; a.Ty = r.World.Y; }
                }
            }
            return Sat(best);
        }

        /// <summary>0 unless the animal is reproductively ready; otherwise the nearest ready
        /// same-kind animal wins. A clonal kind's readiness constant is 200.</summary>
        static int FindMate(ValeShared v, WildsState w, WildAnimal a, double sight, int phase)
        {
            // MIdx 0 means no mate. Mate reads it only when the animal is sexual.
            a.MIdx = 0;
            if (!Ready(a, phase)) return 0;
            // Clonal kinds need no partner, so readiness alone gives a fixed 200.
            if (!WildKinds.Sexual(a.Gen)) return 200;
            WebState web = w.Web; int best = 0;
            for (int i = 0; i < web.Animals.Count; i++)
            {
                WildAnimal o = web.Animals[i];
                // Both partners must pass Ready, including the season window for the same phase.
                if (o == a || !o.Alive || o.Kind != a.Kind || !Ready(o, phase)) continue;
                double d = Wilds.DistU(v, a.X, a.Y, o.X, o.Y);
                if (d > sight) continue;
                int s = (int)(255 * (1 - d / sight));
                // The closest partner gives the highest proximity score.
                if (s > best) { best = s; a.MIdx = o.Id; }
            }
            return best;
        }

        static bool Ready(WildAnimal a, int phase)
        {
            // Energy must be at least the gene 4 fraction of capacity, since E*255 >= P4*EMax
            // means E/EMax >= P4/255. Nutrients must be at least twice the body's need, because
            // Breed takes a child's body out of them.
            return a.Alive && a.Cool <= 0 && a.Age >= Maturity(a) && InSeason(a, phase)
                && a.E * 255 >= a.Gen.P(4) * WildWeb.EMax(a.Gen) && a.N >= 2 * WildWeb.BodyN(a.Gen);
        }

        /// <summary>Carries out the behaviour mode the brain chose.</summary>
        static void Do(ValeShared v, WildsState w, WildAnimal a, WeatherNow now)
        {
            // BOLT and FLEE move at 1.4 times pace, ROOST at half, and WANDER and all other
            // unlisted modes wander at 0.4.
            double u = Pace(a);
            switch (a.Mode)
            {
                case BOLT: case FLEE: Away(v, a, a.Fx, a.Fy, u * 1.4); return;
                case FORAGE: Feed(v, w, a, u, now); return;
                case COURT: Mate(v, w, a, u, now); return;
                case ROOST: Toward(v, a, a.Hx, a.Hy, u * 0.5); return;
                // WATCH, PURSUE and WANDER all reach here. Hunt sets WATCH or PURSUE itself during
                // a FORAGE turn.
                default: Wander(v, w, a, u * 0.4); return;
            }
        }

        /// <summary>Step toward a point, landing within reach if the step would overshoot.</summary>
        static bool Toward(ValeShared v, WildAnimal a, double tx, double ty, double u)
        {
            // Counts as arrived within 0.9 distance units. Returns true on arrival, so callers act
            // in the same round.
            double d = Wilds.DistU(v, a.X, a.Y, tx, ty);
            if (d <= 0.9) return true;
            // Moves by the fraction u/d of the remaining offset. A step longer than the distance
            // lands exactly on the target.
            double f = u >= d ? 1 : u / d;
            // Clamps both coordinates to the wall limits.
            a.X = World2D.ClampWall(a.X + (tx - a.X) * f);
            a.Y = World2D.ClampWall(a.Y + (ty - a.Y) * f);
            return Wilds.DistU(v, a.X, a.Y, tx, ty) <= 0.9;
        }

        /// <summary>Step directly away from a point — unit vector, fixed distance, clamped.</summary>
        static void Away(ValeShared v, WildAnimal a, double fx, double fy, double u)
        {
            double dx = a.X - fx, dy = a.Y - fy; double ux, uy;
            // When the animal sits exactly on the flee point there is no direction, so a seeded
            // one of 16 directions is used instead.
            if (!World2D.Unit(dx, dy, out ux, out uy))
            {
                uint r = Roll(v, a, 81u) & 15u;
                ux = Weather.DirX((int)r); uy = Weather.DirY((int)r);
            }
            // Step length u is divided by v.Span, so u is in distance units rather than coordinate
            // units.
            a.X = World2D.ClampWall(a.X + ux * u / v.Span);
            a.Y = World2D.ClampWall(a.Y + uy * u / v.Span);
        }

        /// <summary>A seeded walk a quarter of the time (otherwise standing still), bounded to
        /// the home area or the pond for water dwellers. Predators on a strongly scented cell
        /// move away from its centre.</summary>
        static void Wander(ValeShared v, WildsState w, WildAnimal a, double u)
        {
            // The low two bits decide movement: it moves only when both are zero, about one round
            // in four. Bits 2–5 pick one of 16 directions.
            uint r = Roll(v, a, 82u);
            if ((r & 3u) != 0u) return;
            int dir = (int)(r >> 2) & 15;
            double hx = a.Hx, hy = a.Hy;
            // Habitat class 2 uses the pond as its home centre when a pond exists.
            if (WildLoci.Habitat(a.Gen.P(45)) == 2 && w.Pond != null) { hx = w.Pond.X; hy = w.Pond.Y; }
            // Beyond 8 units from home, the animal heads back instead of walking at random.
            if (Wilds.DistU(v, a.X, a.Y, hx, hy) > 8.0) { Toward(v, a, hx, hy, u); return; }
            if (a.Class == PREDATOR && w.Web.Scent[WildWeb.Cell(a.X, a.Y)] >= 96)
            {
                // Centre of the 16-by-16 scent cell in unit coordinates: column is cell % 16 and
                // row is cell / 16.
                double ax = (WildWeb.Cell(a.X, a.Y) % 16 + 0.5) / 16, ay = (WildWeb.Cell(a.X, a.Y) / 16 + 0.5) / 16;
                Away(v, a, ax, ay, u * 2.0); return;
            }
            a.X = World2D.ClampWall(a.X + Weather.DirX(dir) * u / v.Span);
            a.Y = World2D.ClampWall(a.Y + Weather.DirY(dir) * u / v.Span);
        }

        /// <summary>Move on the target chosen at sensing and act on arrival. A forager with
        /// no target wanders instead.</summary>
        static void Feed(ValeShared v, WildsState w, WildAnimal a, double pace, WeatherNow now)
        {
            // TKind 0 (nothing found) or 6 falls back to a slower wander.
            if (a.TKind == 0 || a.TKind == 6) { Wander(v, w, a, pace * 0.7); return; }
            // Animal or resident prey follow Hunt, which has its own approach speeds.
            if (a.TKind == 3 || a.TKind == 4) { Hunt(v, w, a, pace); return; }
            // For other targets, eating happens only on the round of arrival.
            if (!Toward(v, a, a.Tx, a.Ty, pace)) return;
            switch (a.TKind)
            {
                // The plant may have been removed since sensing, so it is looked up again by id.
                case 1: Flora f = FloraById(w, a.TIdx); if (f == null) return;
                    // When gene 37 is at least gene 32, the animal takes nectar instead of
                    // grazing.
                    if (a.Gen.P(37) >= a.Gen.P(32)) Nectar(v, w, a, f, now); else Graze(v, w, a, f); break;
                case 2: EatThing(v, w, a, a.TIdx); break;
                case 5: Detritus(v, w, a, a.TIdx); break;
                case 7: Attach(v, w, a); break;
            }
        }

        /// <summary>
        /// Linear search that returns null when no plant has that id.
        /// </summary>
        internal static Flora FloraById(WildsState w, int id)
        {
            for (int i = 0; i < w.Flora.Count; i++) if (w.Flora[i].Id == id) return w.Flora[i];
            return null;
        }

        /// <summary>Take up energy and nutrients up to the animal's caps; the excess energy
        /// becomes heat and the excess nutrients go to the soil cell.</summary>
        static void Gain(WildsState w, WildAnimal a, int e, int n)
        {
            WebState web = w.Web;
            // Example: EMax 100, E 90 and e 25 give gotE 10, with 15 lost as heat. The nutrient
            // cap is twice the body's need.
            int ec = WildWeb.EMax(a.Gen); int gotE = Math.Min(e, Math.Max(0, ec - a.E));
            a.E += gotE; WildWeb.Heat(web, e - gotE);
            int nc = WildWeb.BodyN(a.Gen) * 2; int gotN = Math.Min(n, Math.Max(0, nc - a.N));
            a.N += gotN; WildWeb.ToSoil(web, WildWeb.Cell(a.X, a.Y), n - gotN);
        }

        static void Poison(ValeShared v, WildsState w, WildAnimal a, int toxin)
        {
            // Toxin above resistance (gene 43) is divided by 8. For example, toxin 100 against
            // resistance 40 deals 60/8 = 7 damage. Toxin at or below resistance does nothing.
            int dmg = (toxin - a.Gen.P(43)) / 8;
            if (dmg <= 0) return;
            a.Hp -= dmg;
            if (a.Hp <= 0) Kill(v, w, a, 3);
        }

        /// <summary>Graze a plant: bites reduced by the plant's defence, energy and nutrients
        /// taken, the plant damaged but never killed outright, and its toxin applied.</summary>
        static void Graze(ValeShared v, WildsState w, WildAnimal a, Flora f)
        {
            WildGenome g = f.Gen;
            // A plant without a genome counts as defence 100 with no toxin.
            int pEff = g != null ? g.P(20) : 100, toxin = g != null ? g.P(14) : 0;
            // Larger bites come with a higher level. For example, level 128 gives 6 bites, and
            // defence 100 cuts that to 6*220/320 = 4, taking up to 16 energy, 2 nutrients and 8
            // health.
            int bites = 2 + a.Gen.P(1) / 32;
            bites = bites * (320 - pEff) / 320;
            if (bites < 1) bites = 1;
            int e = Math.Min(f.E, bites * 4), n = Math.Min(f.N, bites / 2);
            f.E -= e; f.N -= n;
            f.Hp -= bites * 2;
            // Grazing floors the plant at 1 health and records cause 7 instead of killing it.
            if (f.Hp <= 1) { f.Hp = 1; f.Cause = 7; }
            Gain(w, a, e, n);
            WildWeb.Interact(v, w, 0, 1);
            if (toxin > 0) Poison(v, w, a, toxin);
        }

        /// <summary>Nectar: harmless energy gathering from a plant in its season, which also
        /// carries pollen from one plant of the same kind to another.</summary>
        static void Nectar(ValeShared v, WildsState w, WildAnimal a, Flora f, WeatherNow now)
        {
            WildGenome g = f.Gen;
            if (g == null) return;
            // A plant gives nothing outside its own flowering window, defined by genes 6 and 7.
            if (!Climate.InWindow(now.Phase, g.P(6), g.P(7))) return;
            int give = Math.Min(f.E, 2 + g.P(30) / 64); f.E -= give; Gain(w, a, give, 0);
            f.Pollen = Wilds.Sat(f.Pollen + 24);
            // The animal carries the genome of the last plant it visited. A plant of the same kind
            // but a different genome id receives it as its pollen parent.
            if (a.Pollen != null && a.Pollen.Kind == g.Kind && a.Pollen.Id != g.Id) f.PollenGen = a.Pollen;
            a.Pollen = g;
            WildWeb.Interact(v, w, 2, 1);
            // Nectar applies only half the plant's toxin.
            if (g.P(14) > 0) Poison(v, w, a, g.P(14) / 2);
        }

        /// <summary>Consume a wild thing by its body pool and remove its world object. A
        /// seed-dispersing thing may leave a seed carried by the eater.</summary>
        static void EatThing(ValeShared v, WildsState w, WildAnimal a, int objId)
        {
            int wi = -1;
            // Wild things are found by world-object id, not by list position.
            for (int i = 0; i < w.Wild.Count; i++) if (w.Wild[i].ObjId == objId) { wi = i; break; }
            if (wi < 0) return;
            WildThing th = w.Wild[wi]; int oi = Wilds.ObjIndex(v, objId);
            if (oi < 0) return;
            WorldObject o = v.Objects[oi];
            // Objects that are gone, carried or currently held cannot be eaten.
            if (!o.Present || o.Carried || oi == v.Held) return;
            // The pools are emptied before Gain, so the thing scores 0 in later FindFood calls.
            int e = th.E, n = th.N; th.E = 0; th.N = 0;
            o.Present = false; o.Ttl = -1; o.Vx = 0; o.Vy = 0; o.Locked = false;
            Gain(w, a, e, n);
            if (th.Gen != null)
            {
                if (th.Gen.P(14) > 0) Poison(v, w, a, th.Gen.P(14));
                // Only non-kind-2 things with dispersal class 3 leave a seed, and only when the
                // eater is not already carrying one.
                if (th.Kind != 2 && WildLoci.Disperse(th.Gen.P(25)) == 3 && a.Seed == null)
                {
                    WildRng gr = new WildRng(Roll(v, a, 1518u));
                    a.Seed = WildWeb.SeedOf(v, w, th.Gen, th.Dad, ref gr);
                    // The seed is dropped after 10 to 49 rounds.
                    a.SeedT = 10 + (int)(Roll(v, a, 1519u) % 40u);
                }
            }
            WildWeb.Interact(v, w, th.Kind == 2 ? 7 : 0, 1);
        }

        /// <summary>Deposit a carried seed as a cache spot whose genome is the seed.</summary>
        static void DropSeed(ValeShared v, WildsState w, WildAnimal a)
        {
            // The seed is cleared before the checks, so a failed cache placement loses it.
            WildGenome g = a.Seed; a.Seed = null;
            if (g == null) return;
            // Cache kind chosen from the seed's genome kind: 1 maps to 10, 2 maps to 5, and any
            // other kind maps to 2.
            int kind = g.Kind == 1 ? 10 : (g.Kind == 2 ? 5 : 2);
            int slot = Wilds.AddCache(v, w, kind, a.X, a.Y, "", false, true);
            if (slot < 0) return;
            CacheSpot c = Wilds.CacheById(w, slot);
            if (c == null) return;
            c.Gen = g;
            // Moves a nutrient into the cache only when the carrier holds more than its body
            // needs.
            int f = Math.Min(1, a.N - WildWeb.BodyN(a.Gen));
            if (f > 0) { a.N -= f; c.N = f; }
            WildWeb.Interact(v, w, 3, 1);
        }

        /// <summary>Work the litter cell: take up to the animal's take-cap of nutrients and
        /// energy.</summary>
        static void Detritus(ValeShared v, WildsState w, WildAnimal a, int c)
        {
            WebState web = w.Web;
            // Guards against an index outside the litter arrays.
            if (c < 0 || c >= web.LitterN.Length) return;
            // Example: gene 36 at 128 gives a cap of 3 nutrients and 12 energy per visit.
            int cap = 1 + a.Gen.P(36) / 64;
            int n = Math.Min(web.LitterN[c], cap), e = Math.Min(web.LitterE[c], cap * 4);
            web.LitterN[c] -= n; web.LitterE[c] -= e;
            Gain(w, a, e, n);
            WildWeb.Interact(v, w, 4, 1);
        }

        /// <summary>Close on the prey; on arrival a contest of speed, crypsis, health and pack
        /// support decides whether the prey bolts or is killed and eaten.</summary>
        static void Hunt(ValeShared v, WildsState w, WildAnimal a, double pace)
        {
            WebState web = w.Web;
            // Distance to the target point taken at sensing, not the prey's current position.
            double d = Wilds.DistU(v, a.X, a.Y, a.Tx, a.Ty);
            bool predator = a.Class == PREDATOR;
            // A cryptic predator (gene 46 above 96) more than 3 units away creeps at 0.45 of pace
            // in WATCH mode and does not strike.
            if (predator && d > 3.0 && a.Gen.P(46) > 96) { a.Mode = WATCH; Toward(v, a, a.Tx, a.Ty, pace * 0.45); return; } // stalk before the strike
            if (predator) a.Mode = PURSUE;
            // The resident is flagged as hunted on every approach round, before arrival.
            if (a.TKind == 4 && a.TIdx >= 0 && a.TIdx < v.Residents.Count && v.Residents[a.TIdx] != null) { WorldTrack.Hunted(v, v.Residents[a.TIdx]); }
            if (!Toward(v, a, a.Tx, a.Ty, pace * (predator ? 1.5 : 1.2))) return;
            if (a.TKind == 4) { BiteBuddy(v, w, a, a.TIdx); return; }
            WildAnimal p = ById(web, a.TIdx);
            if (p == null || !p.Alive) return;
            // Kill chance out of 256. Example: speed genes 150 versus 100 add 25, prey gene 39 at
            // 80 subtracts 20, prey Hp under 128 adds 40, giving 141, about 55%. Gene 49 above 128
            // with a pursuing packmate adds another 40.
            int frisk = 96 + (a.Gen.P(38) - p.Gen.P(38)) / 2 - p.Gen.P(39) / 4
                + (p.Hp < 128 ? 40 : 0) + (a.Gen.P(49) > 128 && PackNear(v, w, a) ? 40 : 0);
            // On a failed strike the prey bolts away from the hunter's current position.
            if ((int)(Roll(v, a, 1447u) & 255u) >= Sat(frisk)) { p.Mode = BOLT; p.Fx = a.X; p.Fy = a.Y; return; }
            // The prey's pools are moved to the hunter, not into litter, because Kill finds them
            // already empty.
            int e = p.E, n = p.N; p.E = 0; p.N = 0;
            int tox = p.Gen.P(14); int warn = p.Gen.P(41);
            Kill(v, w, p, 2);
            Gain(w, a, e, n);
            a.Kills++; web.Kills++;
            WildWeb.Interact(v, w, 1, 1);
            // Only toxin above the hunter's resistance poisons it. The prey's warning gene 41 then
            // raises the learned AvoidWarn used in FindFood.
            if (tox > a.Gen.P(43)) { Poison(v, w, a, tox); if (warn > a.AvoidWarn) a.AvoidWarn = warn; if (p.Gen.P(42) > 0) WildWeb.Interact(v, w, 9, 1); }
            if (a.Gen.Kind == 40 || predator) WildGerms.Bitten(v, w, a, p);
        }

        /// <summary>Any living same-kind pursuer within the pack radius.</summary>
        static bool PackNear(ValeShared v, WildsState w, WildAnimal a)
        {
            // A packmate must be a living same-kind animal currently in PURSUE mode within 6
            // units.
            WebState web = w.Web;
            for (int i = 0; i < web.Animals.Count; i++)
            {
                WildAnimal o = web.Animals[i];
                if (o == a || !o.Alive || o.Kind != a.Kind || o.Mode != PURSUE) continue;
                if (Wilds.DistU(v, a.X, a.Y, o.X, o.Y) < 6) return true;
            }
            return false;
        }

        /// <summary>The resident prey read: a resident in range who is young/old, tired,
        /// asleep or alone, not sheltered or hidden, weighed down by the scent on their cell.</summary>
        static int BuddyPrey(ValeShared v, WildAnimal a, double sight, out int ri, out double bx, out double by)
        {
            ri = -1; bx = 0; by = 0; int best = 0;
            // Gene 50 sets overall interest in residents; 0 disables resident hunting.
            int predicted = a.Gen.P(50);
            if (predicted <= 0) return 0;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim r = v.Residents[i];
                // Skips residents that are missing, dead, outside this vale, carried or faulted.
                if (r == null || !r.Alive || r.World == null || r.World.Shared != v || r.World.Carried || v.IsFaulted(r)) continue;
                double d = Wilds.DistU(v, a.X, a.Y, r.World.X, r.World.Y);
                if (d > sight) continue;
                if (Wilds.ShelterAt(v, r.World.X, r.World.Y) || WorldTrack.Hidden(v, r)) continue; // a sheltered or hidden resident cannot be reached
                int frailty = 0;
                int st = r.LifeStageIdx;
                // Life-stage index 1 or below adds 160, and index 6 or above adds 120.
                if (st <= 1) frailty += 160; else if (st >= 6) frailty += 120;
                frailty += (int)(r.Chem[51] / 2f) + (int)(r.Chem[18] / 3f);
                if (Mind.IsAsleep(r)) frailty += 80;
                if (!FriendNear(v, r, 6.0)) frailty += 80;
                // Integer division happens in order. Example: gene 50 at 200 with frailty 240
                // gives 187; at proximity 127 this becomes 93; scent 51 cuts it to 74.
                int slide = predicted * Sat(frailty) / 256 * (int)(255 * (1 - d / sight)) / 255;
                int scent = v.Wilds.Web.Scent[WildWeb.Cell(r.World.X, r.World.Y)];
                slide = slide * (255 - scent) / 255;
                // A resident qualifies only with a score above 24 and frailty of at least 96 after
                // clamping.
                if (slide > 24 && slide > best && Sat(frailty) >= 96) { best = slide; ri = i; bx = r.World.X; by = r.World.Y; }
            }
            // Scaled up four times, so the example score 74 saturates at 255.
            return Sat(best * 4);
        }

        /// <summary>
        /// True when any other living resident in the same vale is within u units. This is
        /// inclusive, unlike most distance tests here.
        /// </summary>
        static bool FriendNear(ValeShared v, Sim r, double u)
        {
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim o = v.Residents[i];
                if (o == null || o == r || !o.Alive || o.World == null || o.World.Shared != v) continue;
                if (Wilds.DistU(v, r.World.X, r.World.Y, o.World.X, o.World.Y) <= u) return true;
            }
            return false;
        }

        /// <summary>The nearest resident — the one a mobbed predator flees from.</summary>
        static void NearestBuddy(ValeShared v, WildAnimal a, out double x, out double y)
        {
            // With no resident in the vale, the point stays on the animal itself.
            x = a.X; y = a.Y; double best = 1e9;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim r = v.Residents[i];
                if (r == null || !r.Alive || r.World == null || r.World.Shared != v) continue;
                double d = Wilds.DistU(v, a.X, a.Y, r.World.X, r.World.Y);
                if (d < best) { best = d; x = r.World.X; y = r.World.Y; }
            }
        }

        /// <summary>Residents within 3.5u performing the mobbing act (Act=23). Three or more
        /// mobbers wound the animal and make it flee.</summary>
        static int Mobbers(ValeShared v, WildAnimal a)
        {
            int n = 0;
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim r = v.Residents[i];
                if (!Wilds.Up(v, r)) continue;
                WebLife wl = r.Wilds != null ? r.Wilds.Web : null;
                // A resident counts only while act 23 lasts (Round up to ActEnd) and while within
                // 3.5 units.
                if (wl != null && wl.Act == 23 && v.Round <= wl.ActEnd && Wilds.DistU(v, a.X, a.Y, r.World.X, r.World.Y) <= 3.5) n++;
            }
            // The penalty applies once per mobbing. While the predator is FLEEing, further mobbers
            // do not wound it again.
            if (n >= 3 && a.Mode != FLEE)
            {
                // 120 rounds of flight, during which Step keeps the brain from changing the mode.
                a.Mode = FLEE; a.Cool = 120;
                a.Hp -= 20;
                v.Wilds.Web.Mobbings++;
                WildWeb.Interact(v, v.Wilds, 11, 1);
                if (a.Hp <= 0) Kill(v, v.Wilds, a, 10);
            }
            return n;
        }

        static void BiteBuddy(ValeShared v, WildsState w, WildAnimal a, int ri)
        {
            // The index was stored at sensing, so it is checked again against the current list.
            if (ri < 0 || ri >= v.Residents.Count) return;
            Sim r = v.Residents[ri];
            if (r == null || !r.Alive || r.World == null) return;
            // A blocked bite still puts the predator on a 30-round cooldown, during which FindFood
            // will not pick residents.
            if (Wilds.ShelterAt(v, r.World.X, r.World.Y) || WorldTrack.Hidden(v, r)) { a.Cool = 30; return; } // no bite lands through shelter or hiding
            WorldTrack.Bite(v, r, a);
            w.Web.BuddyBites++;
            WildWeb.Interact(v, w, 11, 1);
            WildGerms.BitBuddy(v, w, a, r);
            // After a bite the predator flees for 60 rounds.
            a.Mode = FLEE; a.Cool = 60;
        }

        /// <summary>The largest threat a resident should feel from predators within 14u —
        /// full for a pursuer, reduced by stealth for a stalker, halved otherwise.</summary>
        internal static int DangerTo(ValeShared v, Sim r)
        {
            // Returns 0 when the wilds or the resident's world position are missing.
            WildsState w = v.Wilds; WebState web = w != null ? w.Web : null;
            if (web == null || r.World == null) return 0;
            int max = 0;
            for (int i = 0; i < web.Animals.Count; i++)
            {
                WildAnimal a = web.Animals[i];
                if (!a.Alive || a.Class != PREDATOR) continue;
                double d = Wilds.DistU(v, a.X, a.Y, r.World.X, r.World.Y);
                if (d > 14.0) continue;
                // Linear falloff over 14 units. For example, at 7 units the raw reading is 127.
                int s = (int)(255 * (1 - d / 14.0));
                // A watching predator's gene 46 hides it: 127 at gene 46 of 200 becomes 127*55/255
                // = 27. Modes other than WATCH and PURSUE halve the reading, so 127 becomes 63.
                if (a.Mode == WATCH) s = s * (255 - a.Gen.P(46)) / 255;
                else if (a.Mode != PURSUE) s /= 2;
                if (s > max) max = s;
            }
            return max;
        }

        /// <summary>The nearest living predator to a point within maxU.</summary>
        internal static bool NearestPredator(ValeShared v, double x, double y, double maxU, out double px, out double py)
        {
            px = 0; py = 0;
            WebState web = v.Wilds != null ? v.Wilds.Web : null;
            if (web == null) return false;
            // The search starts at maxU with a strict comparison, so a predator at exactly maxU is
            // not found.
            double best = maxU; bool found = false;
            for (int i = 0; i < web.Animals.Count; i++)
            {
                WildAnimal a = web.Animals[i];
                if (!a.Alive || a.Class != PREDATOR) continue;
                double d = Wilds.DistU(v, x, y, a.X, a.Y);
                if (d < best) { best = d; px = a.X; py = a.Y; found = true; }
            }
            return found;
        }

        static void Attach(ValeShared v, WildsState w, WildAnimal a)
        {
            // The host reference comes straight from the food target: a positive animal id, or a
            // negative encoded resident index.
            a.Mode = ATTACHED; a.Host = a.TIdx;
            // The ride lasts 20 to 49 rounds. EcoRound skips decrementing Cool for attached
            // animals, and Attached counts it down itself.
            a.Cool = 20 + (int)(Roll(v, a, 124u) % 30u);
            WildWeb.Interact(v, w, 6, 1);
            if (a.Host < 0)
            {
                int ri = -a.Host - 1;
                // The decoded index is checked against the current resident list.
                if (ri < v.Residents.Count && v.Residents[ri] != null)
                { BiochemStep.FireStim(v.Residents[ri], 3, 1.0, 0); WildGerms.TickBuddy(v, w, a, v.Residents[ri]); }
            }
            else { WildAnimal h = ById(w.Web, a.Host); if (h != null) WildGerms.TickAnimal(v, w, a, h); }
        }

        static void Attached(ValeShared v, WildsState w, WildAnimal a)
        {
            // Host 0 means no host, and the parasite falls back to wandering.
            if (a.Host > 0)
            {
                WildAnimal h = ById(w.Web, a.Host);
                // Detaches when the host is gone or dead, or when the ride timer runs out.
                if (h == null || !h.Alive || --a.Cool <= 0) { a.Mode = WANDER; a.Host = 0; return; }
                // Rides along at the host's position.
                a.X = h.X; a.Y = h.Y;
                // Drains one energy point per round from an animal host. A resident host gives no
                // energy here.
                if (h.E > 0) { h.E--; Gain(w, a, 1, 0); }
            }
            else if (a.Host < 0)
            {
                int ri = -a.Host - 1; Sim h = ri < v.Residents.Count ? v.Residents[ri] : null;
                if (h == null || !h.Alive || h.World == null || --a.Cool <= 0) { a.Mode = WANDER; a.Host = 0; return; }
                a.X = h.World.X; a.Y = h.World.Y;
            }
            else a.Mode = WANDER;
        }

        static void Mate(ValeShared v, WildsState w, WildAnimal a, double pace, WeatherNow now)
        {
            // Readiness is checked again at act time because energy or cooldown may have changed
            // since sensing.
            if (!Ready(a, now.Phase)) { Wander(v, w, a, pace * 0.5); return; }
            if (!WildKinds.Sexual(a.Gen)) { Breed(v, w, a, null); return; }
            WildAnimal m = a.MIdx != 0 ? ById(w.Web, a.MIdx) : null;
            if (m == null || !Ready(m, now.Phase)) { Wander(v, w, a, pace * 0.5); return; }
            // Closes in until within 3 units, then breeds on a later round.
            if (Wilds.DistU(v, a.X, a.Y, m.X, m.Y) > 3.0) Toward(v, a, m.X, m.Y, pace);
            else Breed(v, w, a, m);
        }

        /// <summary>A clutch sized by gene, limited by the class ceiling. Each child takes its
        /// body nutrients and a third of its energy cap from the parent; breeding stops when
        /// the parent can no longer afford another.</summary>
        static void Breed(ValeShared v, WildsState w, WildAnimal a, WildAnimal m)
        {
            WebState web = w.Web;
            // Example: gene 5 at 200 gives a clutch of 4, lowered to the room left under the class
            // ceiling.
            int clutch = 1 + a.Gen.P(5) / 64;
            int room = Room(web, a.Class); if (clutch > room) clutch = room;
            int born = 0;
            for (int k = 0; k < clutch; k++)
            {
                // Each child gets its own seed from the parent id, the tick and its position in
                // the clutch.
                WildRng r = new WildRng(Wilds.H(v, (uint)(729776 ^ a.Id), (uint)(v.Tick * 4 + k)));

                // While WildSwitch.Frozen is set, children are unmutated copies. Otherwise
                // WildGenome.Child mixes in the partner's genome, if any.
                WildGenome g = WildSwitch.Frozen ? Clone(a.Gen, web.NextLife, v.Tick) : WildGenome.Child(a.Gen, m != null ? m.Gen : null, ref r, web.NextLife, v.Tick, web.Ops);
                int bn = WildWeb.BodyN(g), be = WildWeb.EMax(g) / 3;
                // Stops before a child would leave the parent with less than half its body
                // nutrients or no spare energy. NextLife is not advanced for a refused child, so
                // its id is reused.
                if (a.N - bn < WildWeb.BodyN(a.Gen) / 2 || a.E <= be) break;
                web.NextLife++;
                int dn = (int)(r.Next() & 15);
                // Placed 0.6 distance units away in one of 16 seeded directions.
                WildAnimal b = WildWeb.NewAnimal(g, World2D.ClampWall(a.X + Weather.DirX(dn) * 0.6 / v.Span), World2D.ClampWall(a.Y + Weather.DirY(dn) * 0.6 / v.Span));
                b.N = bn; a.N -= bn; b.E = be; a.E -= be;
                b.Hx = a.Hx; b.Hy = a.Hy;
                WildGerms.Vertical(a, b);
                // Appended to the list; Step's fixed count keeps newborns from acting this round.
                web.Animals.Add(b); web.Alive[g.Kind]++;
                WildWeb.Rec(web, v.Tick, g, 0, 0);
                born++;
            }
            if (born > 0)
            {
                // Both parents rest for a quarter of the maturity age. A failed attempt rests only
                // 20 rounds.
                a.Young += born; a.Cool = Maturity(a) / 4;
                if (m != null) m.Cool = a.Cool;
            }
            else a.Cool = 20;
        }

        /// <summary>Unmutated copy of a parent genome for the next generation.</summary>
        static WildGenome Clone(WildGenome p, int id, long tick)
        {
            // Mother is the parent, there is no father, and the generation count goes up by one.
            WildGenome c = p.Clone(); c.Id = id; c.Mother = p.Id; c.Father = 0; c.Gen = p.Gen + 1; c.Born = tick; c.Muts = 0; return c;
        }

        /// <summary>How many more animals of this class the ceiling allows.</summary>
        static int Room(WebState web, int cls)
        {
            int n = 0;
            foreach (WildAnimal x in web.Animals) if (x.Alive && x.Class == cls) n++;
            // Ceilings are 16 predators, 32 decomposers, and 96 for every other class.
            int max = cls == PREDATOR ? 16 : (cls == DECOMPOSER ? 32 : 96);
            return Math.Max(0, max - n);
        }

        /// <summary>Once per round: age, cooldowns, basal metabolism, decomposition, starvation,
        /// old age, cold and heat, healing, and removal of the dead.</summary>
        internal static void EcoRound(ValeShared v, WildsState w, WeatherNow now)
        {
            // Order matters within each animal: age, cooldown, upkeep, feeding for decomposers,
            // then death checks before weather.
            WebState web = w.Web;
            for (int i = 0; i < web.Animals.Count; i++)
            {
                WildAnimal a = web.Animals[i];
                if (!a.Alive) continue;
                a.Age++;
                // Attached animals keep their ride timer, which Attached counts down.
                if (a.Cool > 0 && a.Mode != ATTACHED) a.Cool--;
                if (a.Mode == FLEE && a.Cool <= 0) a.Mode = WANDER;
                int up = WildWeb.Upkeep(a);
                // When energy cannot cover upkeep, the shortfall causes starvation below.
                int paid = Math.Min(up, a.E);
                a.E -= paid; WildWeb.Heat(web, paid);
                if (a.Class == DECOMPOSER) Decompose(v, w, a, now);
                // Death by starvation comes before death by old age, and both skip weather and
                // healing.
                if (a.E <= 0 && paid < up) Kill(v, w, a, 1);
                else if (a.Age > WildWeb.LifeOf(a.Gen)) Kill(v, w, a, 0);
                else
                {
                    double toff = now.TempOff;
                    // Cold grows with negative TempOff and is offset by a quarter of gene 8. For
                    // example, TempOff -10 with gene 8 at 80 gives 40 - 20 = 20.
                    int cold = (int)(-toff * 4) - a.Gen.P(8) / 4;
                    int heat = (int)(toff * 4) - a.Gen.P(9) / 4;
                    // An animal roosting at its home is sheltered from cold and heat.
                    bool home = a.Mode == ROOST && Wilds.DistU(v, a.X, a.Y, a.Hx, a.Hy) < 1.5;
                    // A roosting digger digs a den at home if none is near.
                    if (home && a.Gen.P(51) >= 128 && WildChange.DenNear(v, a.Hx, a.Hy, 2.0, 1) < 0)
                        WildChange.Dig(v, w, a.Hx, a.Hy, 1, "", a.Id);
                    // The example cold of 20 costs 20/4 + 1 = 6 health per round.
                    if (!home && cold > 0)
                    {
                        a.Hp -= cold / 4 + 1;
                        // Continue skips the heat check and healing for an animal that just died.
                        if (a.Hp <= 0) { Kill(v, w, a, 5); continue; }
                    }
                    if (!home && heat > 0)
                    {
                        a.Hp -= heat / 4 + 1;
                        if (a.Hp <= 0) { Kill(v, w, a, 6); continue; }
                    }
                    // A fed animal heals its own wounds between meals.
                    if (a.Hp < 255 && a.E * 2 > WildWeb.EMax(a.Gen)) a.Hp++;
                }
            }
            // Compacts the list in place while keeping order, removing every animal not alive,
            // including those killed during Step.
            int wr = 0;
            for (int i = 0; i < web.Animals.Count; i++)
            {
                WildAnimal a = web.Animals[i];
                if (a.Alive) web.Animals[wr++] = a;
            }
            if (wr < web.Animals.Count) web.Animals.RemoveRange(wr, web.Animals.Count - wr);
        }

        static void Decompose(ValeShared v, WildsState w, WildAnimal a, WeatherNow now)
        {
            WebState web = w.Web;
            // Compares the current temperature and wetness with the decomposer's preferred values
            // in genes 81 and 82.
            int skate = 128 + (int)(now.TempOff * 6);
            int skateClose = now.Wet;
            int volumesAgree = 255 - (Math.Abs(skate - a.Gen.P(81)) + Math.Abs(skateClose - a.Gen.P(82))) / 2;
            // Mismatch can lower the agreement score to 16 but no further.
            if (volumesAgree < 16) volumesAgree = 16;
            // Example: gene 80 at 128 takes 3 at full agreement. At agreement 16 the result rounds
            // to 0 and is raised to 1.
            int take = (a.Gen.P(80) / 64 + 1) * volumesAgree / 255;
            if (take < 1) take = 1;
            // Energy is taken at up to three times the nutrient take.
            int n = Math.Min(web.LitterN[WildWeb.Cell(a.X, a.Y)], take), e = Math.Min(web.LitterE[WildWeb.Cell(a.X, a.Y)], take * 3);
            web.LitterN[WildWeb.Cell(a.X, a.Y)] -= n; web.LitterE[WildWeb.Cell(a.X, a.Y)] -= e;
            // Surplus nutrients go to soil and surplus energy becomes heat, as in Gain.
            int bc = WildWeb.BodyN(a.Gen) * 2, gotN = Math.Min(n, Math.Max(0, bc - a.N));
            a.N += gotN; WildWeb.ToSoil(web, WildWeb.Cell(a.X, a.Y), n - gotN);
            int ec = WildWeb.EMax(a.Gen), gotE = Math.Min(e, Math.Max(0, ec - a.E));
            a.E += gotE; WildWeb.Heat(web, e - gotE);
            if (n > 0) WildWeb.Interact(v, w, 4, 1);
            // A mature, well-fed decomposer buds off an asexual child next to itself.
            if (a.Age >= Maturity(a) && a.E * 4 >= ec * 3 && a.N >= WildWeb.BodyN(a.Gen) * 2 && Room(web, DECOMPOSER) > 0)
            {
                // Seeded from the eco counter rather than the tick.
                int dir = (int)(Wilds.H(v, (uint)(729808 ^ a.Id), (uint)w.Eco) & 15);
                a.X = World2D.ClampWall(a.X); a.Y = World2D.ClampWall(a.Y);
                WildRng r = new WildRng(Wilds.H(v, (uint)(729809 ^ a.Id), (uint)w.Eco));

                // Budding always has no partner, and the freeze switch applies as in Breed.
                WildGenome g = WildSwitch.Frozen ? Clone(a.Gen, web.NextLife, v.Tick) : WildGenome.Child(a.Gen, null, ref r, web.NextLife, v.Tick, web.Ops);
                web.NextLife++;
                double off = 1.0 / 16;
                // Placed one sixteenth of a coordinate unit away, with no division by Span.
                WildAnimal b = WildWeb.NewAnimal(g, World2D.ClampWall(a.X + Weather.DirX(dir) * off), World2D.ClampWall(a.Y + Weather.DirY(dir) * off));
                b.N = WildWeb.BodyN(g); a.N -= b.N;
                // The child takes its body nutrients and half the parent's energy.
                b.E = a.E / 2; a.E -= b.E;
                // The child's home is its own birth spot rather than the parent's home.
                b.Hx = b.X; b.Hy = b.Y;
                web.Animals.Add(b); web.Alive[g.Kind]++;
                WildWeb.Rec(web, v.Tick, g, 0, 0);
                a.Young++;
            }
        }

        internal static void Kill(ValeShared v, WildsState w, WildAnimal a, int cause)
        {
            // A second Kill on an already dead animal records nothing and changes no counts.
            if (a.Hp <= 0 && a.E == 0 && a.N == 0 && a.Mode == DEAD) return; // idempotent
            WebState web = w.Web;
            int c = WildWeb.Cell(a.X, a.Y);
            a.Hp = 0;
            // The body's nutrients and energy go to the litter cell where it died, feeding
            // scavengers and decomposers.
            WildWeb.ToLitter(web, c, a.N); a.N = 0;
            WildWeb.ToLitterE(web, c, a.E); a.E = 0;
            if (a.Seed != null) a.Seed = null; // a carried seed is lost with the carrier
            a.Mode = DEAD;
            // The per-kind alive count is lowered only for kinds 0–63 and never below zero.
            if (a.Kind >= 0 && a.Kind < 64 && web.Alive[a.Kind] > 0) web.Alive[a.Kind]--;
            // Logs the death with its cause code.
            WildWeb.Rec(web, v.Tick, a.Gen, 1, cause);
        }

        /// <summary>
        /// A single static input buffer shared by all animals. Sense writes all eight slots, and
        /// Think reads them immediately afterwards.
        /// </summary>
        static readonly int[] IN = new int[8];
    }
}

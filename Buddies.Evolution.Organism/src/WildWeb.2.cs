/*
 * Keeps the books of a closed nutrient web, in which whole units of N and E move between soil,
 * litter, plants, cache spots, loose things, animals and the buddies, and each transfer zeroes or
 * lowers the giver by what the taker gains. Found sets the baseline totals. SyncIn and SyncOut
 * turn the outside byte soil into web N at four units per byte and back. Round drives the ecology
 * and every seventh round runs Audit, which checks the held matter against the founding totals,
 * counted inflows and counted outflows. Every path does nothing when the web has not been founded,
 * so callers need not check for it.
 */
using System;

namespace Buddies.Evolution.Organism;

public static class WildWeb
{
    /// <summary>
    /// MEDICINE_U is the starting nearest distance in MedicinePlant, so only plants closer than it
    /// count; MEDICINE_E caps the E one eating takes, and MEDICINE_HP is the damage dealt to the
    /// plant.
    /// </summary>
    public const double MEDICINE_U = 1.6;
    public const int MEDICINE_E = 6;
    public const int MEDICINE_HP = 10;
    /// <summary>
    /// Divisors that turn a body's matter into N and E in BodyDied; MATTER_PER_N also sets the
    /// class 0 charge cap in EMax and the metabolism step in Upkeep.
    /// </summary>
    public const int MATTER_PER_N = 40;
    public const int MATTER_PER_E = 4;

    /// <summary>
    /// Replaceable body readers. With MatterOf set to null, BodyDied returns nothing and Round
    /// skips the dead-resident scan.
    /// </summary>
    public static Func<Sim, double> MatterOf = BodyTrack.Matter;
    public static Func<Sim, double> WoundOpenOf = BodyTrack.WoundOpen;
    public static Func<Sim, double> AlarmScentOf = BodyTrack.AlarmScent;
    /// <summary>
    /// Called from Rec after each birth or death is logged, with the tick, genome, event and cause.
    /// </summary>
    public static Action<long, WildGenome, int, int> OnRecord;

    /// <summary>
    /// The founder value of a locus for the genome's kind, or 128 when the kind is not known.
    /// </summary>
    private static int F(WildGenome g, int locus)
    {
        var k = WildKinds.Of(g.Kind);
        return k == null ? 128 : k.FounderOf(locus);
    }

    // growth strength, normalised so founders grow at 1.0
    internal static double GrowMul(ValeShared v, WildsState w, Flora f,
        WeatherNow now)
    {
        var g = f.Gen;
        if (g == null)
            return 1.0;
        // With every locus at founder values, each ratio is 1 and the result is GrowAt/140.
        // P(3)=96 against a founder 128 gives 128/160 = 0.8. Raising loci 20, 14, 23 and 18 slows
        // growth: a sum 128 above the founders' 512 gives 640/768 ≈ 0.83.
        double ms = (g.P(3) + 32.0) / (F(g, 3) + 32.0);
        int sum = g.P(20) + g.P(14) + g.P(23) + g.P(18) + 128;
        int fnd = F(g, 20) + F(g, 14) + F(g, 23) + F(g, 18) + 128;
        ms *= (double)fnd / sum;
        ms *= Climate.GrowAt(now) / 140.0;
        // A cold check. With P(8)=64 and TempOff=-5, -80 < -64, so growth halves.
        if (now.TempOff * 16.0 < -g.P(8))
            ms *= 0.5;
        return ms;
    }

    // without a genome, family 2 scores 1.3 and every other plant 0.6
    internal static double ShadeMul(Flora f)
    {
        // P(26)=160 gives exactly 1.0, and P(26)=0 gives 64/224 ≈ 0.29.
        return f.Gen != null ? (64 + f.Gen.P(26)) / 224.0
            : f.Fam != 2 ? 0.6 : 1.3;
    }

    // the wilt line; a plant without a genome wilts at 30
    internal static int DryLine(Flora f)
    {
        // P(10)=120 gives 30, the same line as a plant without a genome.
        return f.Gen != null ? f.Gen.P(10) / 4 : 30;
    }

    // light lands in the plant and is spent staying lit
    internal static void PlantLight(ValeShared v, WildsState w, Flora f,
        double lt, WeatherNow now)
    {
        var web = w.Web;
        if (web == null || f.Gen == null)
            return;
        int max = EMax(f.Gen);
        if (Bears(v, f))
            max *= WildsTune.NorvanorStapleStore;
        // With lt=10, P(16)=64, GrowAt=100 and Stage 3, the gain is 10·2·1·2 = 40, truncated to an
        // int. Later stages catch more light.
        int g = (int)(lt * (64 + f.Gen.P(16)) / 64.0
            * Climate.GrowAt(now) / 100.0 * (1 + f.Stage) / 2.0);
        // Clamped to the room left under the cap. A plant already over the cap gains nothing
        // instead of losing E.
        if (g > max - f.E)
            g = max - f.E;
        if (g < 0)
            g = 0;
        f.E += g;
        // Counted into LightE before the one unit of upkeep goes to HeatE, so Audit sees both
        // sides of the move.
        web.LightE += g;
        if (f.E > 0)
        {
            f.E -= 1;
            Heat(web, 1);
        }
    }

    // a stage needs its N from the cell's soil; without it the plant does
    // not grow
    internal static bool StageUp(ValeShared v, WildsState w, Flora f)
    {
        var web = w.Web;
        // Without a web, stage growth is not gated by N.
        if (web == null || f.Gen == null)
            return true;
        int need = StageN(f.Gen);
        // The stage is all or nothing: when the soil holds less than StageN, nothing is taken and
        // the stage waits.
        int c = Cell(f.X, f.Y);
        if (web.SoilN[c] < need)
            return false;
        web.SoilN[c] -= need;
        f.N += need;
        return true;
    }

    // a plant without a genome is always in flower
    internal static bool InFlower(Flora f, WeatherNow now)
    {
        return f.Gen == null || Climate.InWindow(now.Phase,
            f.Gen.P(6), f.Gen.P(7));
    }

    // the vivarium keeps its staple family in flower all year
    internal static bool Bears(ValeShared v, Flora f)
    {
        return v is { Vivarium: true } && f.Fam == 1
            && WildsTune.NorvanorStapleAllYear;
    }

    internal static bool InFlower(ValeShared v, Flora f, WeatherNow now)
    {
        return Bears(v, f) || InFlower(f, now);
    }

    // a plant with a low locus 28 ends its life with the season
    internal static void SeasonEnded(Flora f)
    {
        // This only shortens Life. A plant already due to die sooner keeps its earlier end.
        if (f.Gen != null && f.Gen.P(28) < 96 && f.Life > f.Age)
            f.Life = f.Age;
    }

    // the N and E a dropped piece of plant matter comes with
    private static void DropCost(Flora f, int kind, out int n, out int e)
    {
        var g = f.Gen;
        // Kinds 13 and 14 are paid for from the plant's own N, so CanDrop checks f.N rather than
        // the soil for them. P(31)=128 costs 1 N and 4 E.
        if (kind == 13 || kind == 14)
        {
            n = 1;
            e = 2 + (g.P(31) / 64);
            return;
        }
        // The default price: P(22)=128 costs 3 N and 72 E. With NorvanorPodCostDiv set to 2, the
        // staple pod below costs 2 N and 40 E.
        n = 1 + g.P(22) / 64;
        e = g.P(22) / 2 + 8;
        // the vivarium staple's pod is cheaper by NorvanorPodCostDiv
        if (kind == 0 && f.Fam == 1
            && WildsTune.NorvanorStapleAllYear)
        {
            e = g.P(22) / (2 * WildsTune.NorvanorPodCostDiv) + 8;
            n = 1 + g.P(22) / (64 * WildsTune.NorvanorPodCostDiv);
        }
        // Kind 2 replaces whatever was set above: P(19)=128 costs 2 N and 6 E. Kind 5 keeps the
        // default and adds P(23)/16 E.
        if (kind == 2)
        {
            n = 1 + g.P(19) / 128;
            e = 2 + (g.P(19) / 32);
        }
        if (kind == 5)
            e += g.P(23) / 16;
    }

    internal static bool CanDrop(WildsState w, Flora f, int kind)
    {
        var web = w.Web;
        if (web == null || f.Gen == null)
            return true;
        // A genome is required past this point, since DropCost reads loci without a null check.
        DropCost(f, kind, out int n, out int e);
        if (f.E < e)
            return false;
        if (kind == 13 || kind == 14)
            return f.N > StageN(f.Gen);
        return web.SoilN[Cell(f.X, f.Y)] >= n;
    }

    internal static void Dropped(ValeShared v, WildsState w, Flora f, int idx)
    {
        var web = w.Web;
        if (web == null || f.Gen == null || idx < 0)
            return;
        var t = ThingOf(v, w, idx);
        if (t == null)
            return;
        DropCost(f, t.Kind, out int n, out int e);
        if (t.Kind == 13 || t.Kind == 14)
        {
            // Both halves take the smaller of price and holding, so neither the plant nor the soil
            // goes negative. The thing then carries only what was actually moved.
            int took = Math.Min(n, f.N);
            f.N -= took;
            t.N = took;
        }
        else
            t.N = TakeSoil(web, Cell(f.X, f.Y), n);
        int spent = Math.Min(e, f.E);
        f.E -= spent;
        t.E = spent;
        t.Gen = f.Gen;
        t.Dad = Father(v, w, f);
        if (t.Kind == 2 || t.Kind == 10
            || t.Kind == 0 || t.Kind == 5
            || t.Kind == 8)
        {
            // The seed is fixed by the salt, the plant id and the round, so replaying a round
            // gives the same child.
            var rng = new WildRng(Wilds.H(v, 729824u, (uint)(f.Id * 977 + w.Eco)));
            if (t.Kind == 2)
                t.Kid = SeedOf(v, w, f.Gen, t.Dad, ref rng);
            // Dropping kind 2, 10, 0, 5 or 8 makes this genome the banked one for its kind, which
            // later feeds Sprouted and GardenSeed.
            int ki = f.Gen.Kind;
            if (ki >= 0 && ki < web.Bank.Length)
                web.Bank[ki] = f.Gen;
        }
    }

    // an object index resolved to its wild thing by the object's id
    private static WildThing ThingOf(ValeShared v, WildsState w, int idx)
    {
        if (idx < 0 || idx >= v.Objects.Count || v.Objects[idx] == null)
            return null;
        int oid = v.Objects[idx].Id;
        // The scan runs from the end, so if two wild things share an object id, the one added last
        // wins.
        for (int i = w.Wild.Count - 1; i >= 0; i--)
        {
            if (w.Wild[i].ObjId == oid)
                return w.Wild[i];
        }
        return null;
    }

    internal static WildThing ThingById(WildsState w, int objId)
    {
        for (int i = w.Wild.Count - 1; i >= 0; i--)
        {
            if (w.Wild[i].ObjId == objId)
                return w.Wild[i];
        }
        return null;
    }

    internal static WildGenome Father(ValeShared v, WildsState w, Flora f)
    {
        if (f.Gen == null || !WildKinds.Sexual(f.Gen))
            return null;
        // pollen of the same kind fathers the seed; otherwise the nearest
        // grown plant of the kind does
        if (f.PollenGen != null && f.PollenGen.Kind == f.Gen.Kind)
            return f.PollenGen;
        // Only plants closer than 10.0 units are candidates. On equal distances the earlier plant
        // in the list keeps the place, because the test is strictly less.
        double best = 10.0;
        WildGenome dad = null;
        for (int i = 0; i < w.Flora.Count; i++)
        {
            var o = w.Flora[i];
            if (o == f || o.Gen == null || o.Gen.Kind != f.Gen.Kind || o.Stage < 3
                || o.Stage == 5)
                continue;
            double d = Wilds.DistU(v, f.X, f.Y, o.X, o.Y);
            if (d >= best)
                continue;
            best = d;
            dad = o.Gen;
        }
        return dad;
    }

    // the genome a seed carries: a child of both parents, or the mother's
    // own genome while evolution is frozen
    internal static WildGenome SeedOf(ValeShared v, WildsState w,
        WildGenome mom, WildGenome dad, ref WildRng rng)
    {
        var web = w.Web;
        if (web == null || mom == null)
            return null;
        WildGenome g;
        if (WildSwitch.Frozen)
        {
            // the mother's own genome, unchanged -- no dad, no mutation
            g = mom.Clone();
            // A frozen seed is an exact copy of the mother with a new id, the next generation
            // number, no father and no mutations.
            g.Id = web.NextLife; g.Mother = mom.Id; g.Father = 0;
            g.Gen = mom.Gen + 1; g.Born = v.Tick; g.Muts = 0;
        }
        else
            g = WildGenome.Child(mom, dad, ref rng,
                web.NextLife, v.Tick, web.Ops);
        // NextLife advances on both branches, so every seed gets a fresh id even when frozen.
        web.NextLife++;
        return g;
    }

    // a seed blown onto a cache spot: one N from the plant's cell and up to
    // four E from the plant
    internal static void WindSeed(ValeShared v, WildsState w, Flora f,
        int cacheId)
    {
        var web = w.Web;
        if (web == null || f.Gen == null || cacheId < 0)
            return;
        var cache = Wilds.CacheById(w, cacheId);
        if (cache == null)
            return;
        var rng = new WildRng(Wilds.H(v, 729825u, (uint)(f.Id * 31 + w.Eco)));
        // Overwrites any genome already in the cache. The cache gains at most 1 N from the soil
        // and up to 4 E from the plant, so the web total is unchanged.
        cache.Gen = SeedOf(v, w, f.Gen, Father(v, w, f), ref rng);
        cache.N = TakeSoil(web, Cell(f.X, f.Y), 1);
        int e = Math.Min(f.E, 4);
        f.E -= e;
        cache.E = e;
        Interact(v, w, 3, 1);
    }

    // a thing buried in a cache spot: its genome and matter go with it
    internal static void ThingToCache(ValeShared v, WildsState w,
        WildThing t, int cacheId)
    {
        var web = w.Web;
        if (web == null || t == null || cacheId < 0)
            return;
        var c = Wilds.CacheById(w, cacheId);
        if (c == null)
            return;
        // A prepared seed genome is used as it is. Otherwise a new child is drawn from the thing's
        // genome and its recorded father.
        if (t.Kid != null)
            c.Gen = t.Kid;
        else if (t.Gen != null)
        {
            var rng = new WildRng(Wilds.H(v, 729826u, (uint)t.ObjId));
            c.Gen = SeedOf(v, w, t.Gen, t.Dad, ref rng);
        }
        // Matter is added to what the cache already holds, and the thing is emptied, so nothing is
        // counted twice.
        c.N += t.N;
        c.E += t.E;
        t.N = 0;
        t.E = 0;
    }

    // a cache spot dug up into a thing; with no thing to take it, the
    // cache rots
    internal static void CacheToThing(ValeShared v, WildsState w,
        CacheSpot c, int idx)
    {
        var web = w.Web;
        if (web == null || c == null)
            return;
        var t = idx >= 0 ? ThingOf(v, w, idx) : null;
        if (t == null)
        {
            // An index that resolves to no thing still conserves matter, because the cache's N and
            // E go to litter.
            CacheRot(w, c);
            return;
        }
        // Both fields take the cache genome, which may be null.
        t.Kid = c.Gen;
        t.Gen = c.Gen;
        t.N += c.N;
        t.E += c.E;
        c.N = 0;
        c.E = 0;
    }

    // a cache's matter goes to the litter of its cell
    internal static void CacheRot(WildsState w, CacheSpot c)
    {
        var web = w.Web;
        if (web == null || c == null)
            return;
        int cell = Cell(c.X, c.Y);
        ToLitter(web, cell, c.N);
        ToLitterE(web, cell, c.E);
        c.N = 0;
        c.E = 0;
    }

    // a thing's matter rots into the litter where it lies
    internal static void ThingRot(WildsState w, WildThing t,
        double x, double y)
    {
        var web = w.Web;
        if (web == null || t == null)
            return;
        int c = Cell(x, y);
        ToLitter(web, c, t.N);
        ToLitterE(web, c, t.E);
        t.N = 0;
        t.E = 0;
    }

    // a thing that leaves the web takes its matter to the buddies
    internal static void ThingGone(WildsState w, WildThing t)
    {
        var web = w.Web;
        if (web == null || t == null)
            return;
        web.ToBuddiesN += t.N;
        web.ToBuddiesE += t.E;
        t.N = 0;
        t.E = 0;
    }

    // a cache spot greened over: the plant takes what was buried there
    internal static void Sprouted(ValeShared v, WildsState w,
        Flora f, CacheSpot c)
    {
        var web = w.Web;
        if (web == null)
            return;
        int kind = WildKinds.OfFam(f.Fam);
        if (kind < 0)
            return;
        // A buried genome is used only when it is of the plant's own kind. Any other genome is
        // ignored, though the cache's matter is still taken below.
        WildGenome g = c != null && c.Gen != null && c.Gen.Kind == kind
            ? c.Gen : null;
        if (g == null)
        {
            // banked genome of the kind first, a founder failing that
            var bank = kind < web.Bank.Length ? web.Bank[kind] : null;
            var rng = new WildRng(Wilds.H(v, 729827u, (uint)f.Id));
            // The founder branch advances NextLife here, and SeedOf advances it itself, so each
            // path uses exactly one id.
            g = bank == null ? WildGenome.Founder(kind, ref rng,
                web.NextLife++, v.Tick)
                : SeedOf(v, w, bank, null, ref rng);
        }
        f.Gen = g;
        g.Born = v.Tick;
        f.Life = LifeOf(g);
        if (c != null)
        {
            // The cache's matter replaces the plant's. Without a cache, up to 2 N come from the
            // soil and E is left as it was.
            f.N = c.N;
            f.E = c.E;
            c.N = 0;
            c.E = 0;
        }
        else
            f.N = TakeSoil(web, Cell(f.X, f.Y), 2);
        web.Alive[kind]++;
        Rec(web, v.Tick, g, 0, 0);
    }

    // a dead plant's matter goes to the litter of its cell; the record names
    // the cause, and wind or fire leave a disturbance
    internal static void PlantDied(ValeShared v, WildsState w, Flora f)
    {
        var web = w.Web;
        if (web == null || f.Gen == null)
            return;
        int c = Cell(f.X, f.Y);
        ToLitter(web, c, f.N);
        ToLitterE(web, c, f.E);
        f.N = 0;
        f.E = 0;
        int kind = f.Gen.Kind;
        // Guarded so a mismatched count never goes below zero.
        if (kind >= 0 && kind < 64 && web.Alive[kind] > 0)
            web.Alive[kind]--;
        // An explicit cause wins. Otherwise a Dry of 400 or more records cause 8, and anything
        // else records 0.
        int cause = f.Cause >= 0 ? f.Cause
            : (f.Dry >= 400 ? 8 : 0);
        if (cause == 7 || cause == 9)
            WildChange.Disturb(w, f.X, f.Y);
        Rec(web, v.Tick, f.Gen, 1, cause);
    }

    // the gardener seeds a cache spot with the family's genome: the one from
    // its last meal if of that kind, else the banked one. False when there
    // is none.
    public static bool GardenSeed(ValeShared v, Sim gardener, int cacheId, int fam)
    {
        var w = v?.Wilds;
        if (w == null || w.Web == null)
            return false;
        var c = Wilds.CacheById(w, cacheId);
        int kind = WildKinds.OfFam(fam);
        if (c == null || kind < 0)
            return false;
        var log = gardener?.Wilds?.Web;
        // The last meal's genome is used only when it is of the requested kind; otherwise the
        // banked genome is used, and with neither, nothing is planted.
        var g = log != null && log.MealGen != null
            && log.MealGen.Kind == kind
            ? log.MealGen : kind < w.Web.Bank.Length
            ? w.Web.Bank[kind] : null;
        if (g == null)
            return false;
        var rng = new WildRng(Wilds.H(v, 729829u, (uint)cacheId));
        c.Gen = SeedOf(v, w, g, null, ref rng);
        Interact(v, w, 3, 1);
        // False also when SeedOf gives no genome, though the interaction has already been counted.
        return c.Gen != null;
    }

    // the chemical a medicine plant near the sim offers; -1 when there is
    // none
    public static int MedicineNear(Sim sim)
    {
        var w = sim?.World;
        var v = w?.Shared;
        var wl = v?.Wilds;
        if (wl == null || wl.Web == null)
            return -1;
        var f = MedicinePlant(v, wl, w.X, w.Y);
        if (f == null)
            return -1;
        // A plant is only offered when MedicinePlant finds one; which of the two codes comes back
        // rests on MedKind of locus 24.
        return WildLoci.MedKind(f.Gen.P(24)) != 0
            ? 8 : 299;
    }

    public static void MedicineEaten(Sim sim, int chem)
    {
        var w = sim?.World;
        var v = w?.Shared;
        var wl = v?.Wilds;
        if (wl == null || wl.Web == null)
            return;
        var f = MedicinePlant(v, wl, w.X, w.Y);
        if (f == null)
            return;
        // The plant's E goes straight to the buddies' account, so Audit still balances.
        int e = Math.Min(f.E, MEDICINE_E);
        f.E -= e;
        wl.Web.ToBuddiesE += e;
        f.Hp -= MEDICINE_HP;
        // Hp is floored at 1 and the cause is set to 7. MedicinePlant skips plants at Hp 1 or
        // less, so a plant cannot be eaten again after this.
        if (f.Hp <= 1)
        {
            f.Hp = 1;
            f.Cause = 7;
        }
        var log = WorldTrack.LifeOf(sim);
        log.MealMed = f.Gen.P(23);
        log.MealMedK = WildLoci.MedKind(f.Gen.P(24));
        log.MealTick = v.Tick;
        Interact(v, wl, 10, 1);
    }

    private static Flora MedicinePlant(ValeShared v, WildsState w,
        double x, double y)
    {
        Flora best = null;
        double bd = MEDICINE_U;
        for (int i = 0; i < w.Flora.Count; i++)
        {
            var f = w.Flora[i];
            // Only grown plants, stage 2 or above but not 5, with locus 23 at 32 or more, count as
            // medicine.
            if (f.Gen == null || f.Hp <= 1 || f.Stage < 2
                || f.Stage == 5
                || f.Gen.P(23) < 32)
                continue;
            double d = Wilds.DistU(v, x, y, f.X, f.Y);
            if (d < bd)
            {
                bd = d;
                best = f;
            }
        }
        return best;
    }

    // eating a thing: its matter goes to the buddies and its genome's
    // chemistry to the eater's meal record
    internal static void Meal(ValeShared v, Sim eater, WorldObject o)
    {
        var w = v.Wilds;
        var web = w?.Web;
        if (web == null || o == null)
            return;
        var t = ThingById(w, o.Id);
        if (t == null)
            return;
        // vivarium dung: a slice of the N returns to the soil under the eater
        int dung = v.Vivarium && eater?.World != null
            ? t.N * WildsTune.NorvanorDungPct / 100 : 0;
        if (dung > 0)
            web.SoilN[Cell(eater.World.X, eater.World.Y)] += dung;
        web.ToBuddiesN += t.N - dung;
        web.ToBuddiesE += t.E;
        t.N = 0;
        t.E = 0;
        var g = t.Gen;
        if (g == null)
            return;
        var log = WorldTrack.LifeOf(eater);
        log.MealTox = g.P(14);
        // >> binds tighter than &, so this keeps bits 6 and 7: P(15)=200 gives 3.
        log.MealToxK = g.P(15) >> 6 & 3;
        log.MealMed = o.Kind == 5 || g.P(23) > 0
            ? g.P(23) : 0;
        log.MealMedK = WildLoci.MedKind(g.P(24));
        log.MealSweet = g.P(21);
        log.MealTick = v.Tick;
        log.MealGen = g;
        Interact(v, w, 0, 1);
    }

    // a seed carried to a cache spot plants its genome there
    internal static void PassedSeed(ValeShared v, WorldObject o, int cacheId)
    {
        var w = v.Wilds;
        if (w == null || w.Web == null || cacheId < 0 || o == null)
            return;
        var t = ThingById(w, o.Id);
        var c = Wilds.CacheById(w, cacheId);
        if (c == null || t == null)
            return;
        // As in ThingToCache, the genome goes in but the thing's matter stays with the thing.
        if (t.Kid != null)
            c.Gen = t.Kid;
        else if (t.Gen != null)
        {
            var rng = new WildRng(Wilds.H(v, 729828u, (uint)o.Id));
            c.Gen = SeedOf(v, w, t.Gen, t.Dad, ref rng);
        }
        Interact(v, w, 3, 1);
    }

    public static bool Has(ValeShared v)
        => v != null && v.Wilds != null && v.Wilds.Web != null;

    public static int Count(WildsState w, int kind)
    {
        var web = w?.Web;
        // Kinds outside 0 to 63 and a missing web read as zero. The value is the running Alive
        // tally, whereas PlantCount counts plants on the spot.
        return web == null || kind < 0 || kind >= 64
            ? 0 : web.Alive[kind];
    }

    public static int PlantCount(WildsState w, int kind)
    {
        int n = 0;
        if (w == null)
            return 0;
        for (int i = 0; i < w.Flora.Count; i++)
        {
            var f = w.Flora[i];
            if (f.Gen != null && f.Gen.Kind == kind)
                n++;
        }
        return n;
    }

    public static WebReport Report(ValeShared v)
    {
        var w = v?.Wilds;
        var web = w?.Web;
        if (web == null)
            return null;
        var r = new WebReport();
        // The report holds copies, so later rounds do not change it.
        Array.Copy(web.Alive, r.Alive, 64);
        Array.Copy(web.Births, r.Born, 64);
        Array.Copy(web.Deaths, r.Died, 64);
        var weather = Weather.At(v, v.Tick);
        r.Part = weather.Part;
        r.Event = weather.Event;
        r.DriftT = weather.DriftT;
        r.Year = weather.Year;
        r.YearText = Climate.Text(weather);
        r.GapN = web.LastGapN;
        r.GapE = web.LastGapE;
        r.Audits = web.Audits;
        r.AuditFails = web.AuditFails;
        r.Kills = web.Kills;
        r.BuddyHunts = web.BuddyHunts;
        r.BuddyBites = web.BuddyBites;
        r.Mobbings = web.Mobbings;
        r.Alarms = web.Alarms;
        for (int i = 0; i < web.Animals.Count; i++)
        {
            var a = web.Animals[i];
            if (!a.Alive)
                continue;
            r.Animals.Add(new WildAnimalView
            {
                Id = a.Id, Kind = a.Kind, Class = a.Class, Mode = a.Mode,
                Hp = a.Hp, X = a.X, Y = a.Y, Sick = a.Load >= 10000
            });
        }
        // Only interaction types with a nonzero count are listed, each as its name followed by the
        // count.
        for (int t = 0; t < 12; t++)
        {
            if (web.Interact[t] > 0)
                r.Interactions.Add(WildInteract.NAMES[t] + " "
                    + web.Interact[t]);
        }
        return r;
    }

    // a dead body's matter returns to the litter where it lies, exactly once
    public static void BodyDied(ValeShared v, Sim sim)
    {
        var w = v?.Wilds;
        var web = w?.Web;
        var f = MatterOf;
        if (web == null || f == null || sim == null || sim.Alive || sim.World == null)
            return;
        var log = WorldTrack.LifeOf(sim);
        // The Returned flag is set before the matter is read, so a body returns matter at most
        // once even when m is not positive.
        if (log.Returned)
            return;
        log.Returned = true;
        double m = f(sim);                  // read once, so the two conversions cannot disagree
        // Written as !(m > 0) so that NaN, zero and negative matter all stop here.
        if (!(m > 0.0))
            return;
        // m=100 yields 2 N and 25 E. Both are counted as inflows, in OutsideInN and BodiesE,
        // because the body was never part of the web's holdings.
        int n = (int)(m / MATTER_PER_N);
        int e = (int)(m / MATTER_PER_E);
        int c = Cell(sim.World.X, sim.World.Y);
        ToLitter(web, c, n);    // recycles into the litter where it fell
        ToLitterE(web, c, e);
        web.OutsideInN += n;    // in from outside the web, to the ledger
        web.BodiesE += e;
        WildChange.Disturb(w, sim.World.X, sim.World.Y);
    }
    internal static bool Ensure(ValeShared v, WildsState w)
    {
        // True only when this call founded the web. It needs no web yet, a vivarium, a body vale,
        // and NoWeb off.
        if (w.Web != null || !v.Vivarium || !v.BodyVale || WildSwitch.NoWeb)
            return false;
        Found(v, w);
        return true;
    }

    private static void Found(ValeShared v, WildsState w)
    {
        var web = new WebState();
        w.Web = web;
        for (int c = 0; c < web.SoilN.Length; c++)
        {
            // Each outside soil byte is worth four web N. SoilSeen records the byte, so SyncIn
            // later sees only changes.
            web.SoilN[c] = w.Soil[c] * 4;
            web.SoilSeen[c] = w.Soil[c];
            web.FoundN += web.SoilN[c];
        }

        // every founded plant takes a founder genome and the N of its stage
        for (int i = 0; i < w.Flora.Count; i++)
        {
            var f = w.Flora[i];
            int kind = WildKinds.OfFam(f.Fam);
            if (kind < 0)
                continue;
            var rng = new WildRng(Wilds.H(v, 729840u, (uint)f.Id));
            f.Gen = WildGenome.Founder(kind, ref rng, web.NextLife++, v.Tick);
            // A founded plant carries the N of every stage it has reached, for example 4 N per
            // stage × stage 3 = 12, plus a flat 20 E.
            f.N = StageN(f.Gen) * f.Stage;
            f.E = 20;
            web.FoundN += f.N;
            web.FoundE += f.E;
            web.Alive[kind]++;
            Rec(web, v.Tick, f.Gen, 0, 0);
            // The first plant found of each kind becomes its banked genome.
            if (web.Bank[kind] == null)
                web.Bank[kind] = f.Gen;
        }
        // an empty bank slot gets a founder of its own
        for (int i = 0; i < 4; i++)
        {
            if (web.Bank[i] == null)
            {
                var rng = new WildRng(Wilds.H(v, 729841u, (uint)i));
                // Bank slots 0 to 3 that are still empty get a founder of OfFam(i) with life id 0,
                // so no id is spent.
                web.Bank[i] = WildGenome.Founder(WildKinds.OfFam(i), ref rng, 0, v.Tick);
            }
        }
        for (int i = 0; i < w.Caches.Count; i++)
        {
            var c = w.Caches[i];
            // Every cache and every organic thing starts at 1 N and 8 E. Each unit is added to
            // FoundN and FoundE, which is the baseline Audit measures against.
            c.N = 1;
            c.E = 8;
            web.FoundN += c.N;
            web.FoundE += c.E;
        }
        for (int i = 0; i < w.Wild.Count; i++)
        {
            var t = w.Wild[i];
            if (!Organic(t.Kind))
                continue;
            t.N = 1;
            t.E = 8;
            web.FoundN += t.N;
            web.FoundE += t.E;
        }
        // the animals of every kind but class 0
        for (int i = 0; i < WildKinds.ALL.Length; i++)
        {
            var k = WildKinds.ALL[i];
            if (k.Class == 0)
                continue;
            if (k.Class == 2 && WildSwitch.NoPredators)
                continue;
            for (int j = 0; j < k.Start; j++)
            {
                // One hash per kind and index fixes the spot, the genome and the starting age, so
                // founding is repeatable.
                var h = Wilds.H(v, (uint)(729760 ^ k.Id), (uint)j);
                FoundSpot(v, w, k, h, out double ax, out double ay);
                var rng = new WildRng(Rng.Fmix32(h));
                var a = NewAnimal(WildGenome.Founder(k.Id, ref rng,
                    web.NextLife++, v.Tick), ax, ay);
                // Animals start half charged, with ages spread below half their lifespan. The
                // Math.Max keeps the modulus at least 1.
                a.E = EMax(a.Gen) / 2;
                web.FoundE += a.E;
                web.FoundN += a.N;
                a.Age = (int)(h % (uint)Math.Max(1, LifeOf(a.Gen) / 2));
                web.Animals.Add(a);
                web.Alive[k.Id]++;
                Rec(web, v.Tick, a.Gen, 0, 0);
            }
        }
        // WildGerms.Found runs after the web and its animals exist.
        WildGerms.Found(v, w);
        v.Trace($"the wild web founded: {w.Flora.Count} plants, "
            + $"{web.Animals.Count} animals, {web.FoundN} N");
    }

    // where a founding animal starts: by the pond, beside a plant, or
    // anywhere inside the walls
    private static void FoundSpot(ValeShared v, WildsState w, WildKind k,
        uint h, out double x, out double y)
    {
        int haunt = WildLoci.Habitat(k.FounderOf(45));
        // Class 3 ignores its habitat locus and is placed anywhere.
        if (k.Class == 3)
            haunt = 0;
        if (haunt == 2 && w.Pond != null)
        {
            // The low four bits of the hash choose one of 16 directions, and the animal sits 1.1
            // times the pond's larger radius out.
            int dir = (int)(h & 15);
            double r = Math.Max(w.Pond.Rx, w.Pond.Ry) * 1.1;
            x = World2D.ClampWall(w.Pond.X + Weather.DirX(dir) * r);
            y = World2D.ClampWall(w.Pond.Y + Weather.DirY(dir) * r);
            return;
        }
        if (haunt == 1 && w.Flora.Count > 0)
        {
            // The hash picks the plant, and bits 8 to 11 pick the direction, 1.5 divided by Span
            // away from it.
            var f = w.Flora[(int)(h % (uint)w.Flora.Count)];
            int dir = (int)(h >>> 8 & 15);
            x = World2D.ClampWall(f.X + Weather.DirX(dir)
                * 1.5 / v.Span);
            y = World2D.ClampWall(f.Y + Weather.DirY(dir)
                * 1.5 / v.Span);
            return;
        }
        // Otherwise the animal is placed uniformly in 0.08 to 0.92 on each axis. y uses a remixed
        // hash so it does not track x.
        x = 0.08 + Wilds.U01(h)
            * 0.84;
        y = 0.08 + Wilds.U01(Rng.Fmix32(h ^ 0x5BD1E995u))
            * 0.84;
    }

    // -------------------------------------------------------------- shared math

    // the N one plant stage costs
    internal static int StageN(WildGenome g) => 2 + g.P(1) / 48;

    // the charge cap, small for class 0 and large for the rest
    internal static int EMax(WildGenome g)
        => WildKinds.ClassOf(g.Kind) == 0
            ? MATTER_PER_N + g.P(1) : 256 + g.P(1) * 8;

    // a fresh animal's body N
    internal static int BodyN(WildGenome g) => 2 + g.P(1) / 16;

    // the lifespan in age ticks, longer for class 0
    internal static int LifeOf(WildGenome g)
        => WildKinds.ClassOf(g.Kind) == 0
            ? 900 + g.P(2) * 24
            : 400 + g.P(2) * 16;

    // ------------------------------------------------------------- ANIMALS

    // one round's draw: metabolism plus the neurons it carries
    internal static int Upkeep(WildAnimal a)
    {
        // P(1)=96 with 64 neurons gives 1+2+2 = 5, or 4 with helpful germs. An upkeep of 1 is
        // never lowered, so the draw stays at least 1.
        int u = 1 + a.Gen.P(1) / MATTER_PER_N
            + (a.Neu?.Length ?? 0) / 32;
        if (!WildGerms.Helped(a) || u <= 1)
            return u;
        // helpful germs take one off
        u -= 1;
        return u;
    }

    internal static WildAnimal NewAnimal(WildGenome g, double x, double y)
    {
        var k = WildKinds.Of(g.Kind);
        var a = new WildAnimal
        {
            Id = g.Id, Kind = g.Kind,
            Class = k != null ? k.Class : 1,
            Gen = g, X = x, Y = y, Hx = x, Hy = y, Target = 0
        };
        a.N = BodyN(g);
        int n = k != null ? k.Neurons : 0;
        if (n > 0)
            a.Neu = new int[n];
        return a;
    }

    /// <summary>
    /// These are the thing kinds that carry matter. Only they are charged at founding, and the same
    /// set bar 13 and 14 banks genomes in Dropped.
    /// </summary>
    internal static bool Organic(int kind)
        => kind == 2 || kind == 10
            || kind == 0 || kind == 5
            || kind == 8 || kind == 13
            || kind == 14;

    internal static void Tick(ValeShared v, WildsState w)
    {
        if (w.Web == null)
            return;
        // every third tick
        if (v.Tick % 3 == 0)
            WildAnimals.Step(v, w);
    }

    internal static void SyncIn(ValeShared v, WildsState w)
    {
        Ensure(v, w);
        var web = w.Web;
        if (web == null)
            return;
        for (int c = 0; c < web.SoilN.Length; c++)
        {
            // A change in the outside byte is worth four N per step. Soil going from 10 to 12 adds
            // 8 N as an inflow.
            int d = w.Soil[c] - web.SoilSeen[c];
            if (d == 0)
                continue;
            int n = d * 4;
            if (n > 0)
            {
                web.SoilN[c] += n;
                web.OutsideInN += n;
            }
            else
            {
                // A loss is capped at what the cell holds, and only the amount actually removed is
                // booked as an outflow.
                int take = -n > web.SoilN[c] ? web.SoilN[c] : -n;
                web.SoilN[c] -= take;
                web.OutsideOutN += take;
            }
            web.SoilSeen[c] = w.Soil[c];
        }
    }

    internal static void Round(ValeShared v, WildsState w, WeatherNow now)
    {
        var web = w.Web;
        if (web == null)
            return;
        // The order fixes what each stage sees: animals, germs, decay, stimuli, then change. Dead
        // residents return their bodies after the ecology has run.
        WildAnimals.EcoRound(v, w, now);
        WildGerms.EcoRound(v, w, now);
        SlowDecay(v, w);
        YearStims(v, w, now);
        WildChange.EcoRound(v, w, now);
        // the colony runs once every 16 rounds
        if ((w.Eco & 15) == 0) Colony.Round(v);
        if (MatterOf != null)
        {
            for (int i = 0; i < v.Residents.Count; i++)
            {
                var s = v.Residents[i];
                if (s != null && !s.Alive)
                    BodyDied(v, s);
            }
        }

        // the scent trail fades by one every 16 rounds
        for (int s = 0; s < web.Scent.Length; s++)
        {
            // The fade runs only when the round count is a multiple of 16, so a full trail of 255
            // lasts about 4080 rounds.
            if (web.Scent[s] > 0 && (w.Eco & 15) == 0)
                web.Scent[s] = (byte)(web.Scent[s] - 1);
        }

        if (w.Eco % 7 == 0)
            Audit(v, w);
    }

    internal static void SyncOut(ValeShared v, WildsState w)
    {
        var web = w.Web;
        if (web == null)
            return;
        for (int c = 0; c < web.SoilN.Length; c++)
        {
            // Division truncates, so up to 3 N per cell stay in the web unseen outside.
            int s = web.SoilN[c] / 4;
            if (s > byte.MaxValue)
                s = byte.MaxValue;      // the N in the bank is what is conserved
            if (w.Soil[c] != s)
            {
                w.Soil[c] = (byte)s;
                w.MarksStamp++;
            }
            // SoilSeen is set to the written byte, so the next SyncIn finds no difference unless
            // the outside changes it.
            web.SoilSeen[c] = (byte)s;
        }
    }

    // litter goes back into the soil slowly, each cell once every 24 rounds
    private static void SlowDecay(ValeShared v, WildsState w)
    {
        var web = w.Web;
        for (int c = 0; c < web.LitterN.Length; c++)
        {
            // Offset by the cell index, so each round decays a different twenty-fourth of the
            // cells rather than all at once.
            if ((w.Eco + c) % 24 != 0)
                continue;
            if (web.LitterN[c] > 0)
            {
                web.LitterN[c]--;
                web.SoilN[c]++;
            }
            if (web.LitterE[c] > 0)
            {
                // Litter E decays by 1 plus a sixteenth: 40 loses 3 to heat.
                int d = 1 + web.LitterE[c] / 16;
                web.LitterE[c] -= d;
                Heat(web, d);
            }
        }
    }

    // a part turning, and a new weather event: the residents feel it
    private static void YearStims(ValeShared v, WildsState w, WeatherNow now)
    {
        var web = w.Web;
        // LastPart starts below zero, so the first round only records the part, and an event of 0
        // never counts as a change.
        bool partChanged = web.LastPart >= 0 && now.Part != web.LastPart;
        bool eventChanged = now.Event != 0 && now.Event != web.LastEvent;
        web.LastPart = now.Part;
        web.LastEvent = now.Event;
        if (!partChanged && !eventChanged)
            return;
        for (int i = 0; i < v.Residents.Count; i++)
        {
            var s = v.Residents[i];
            if (!Wilds.Up(v, s))
                continue;
            // Stimulus 48 fires only on parts that are multiples of 3. Stimulus 47 fires for an
            // unsheltered resident on a new event.
            if (partChanged && now.Part % 3 == 0)
                BiochemStep.FireStim(s, 48, 1.0, 0);
            if (eventChanged && !Wilds.ShelterAt(v, s.World.X, s.World.Y))
                BiochemStep.FireStim(s, 47, 1.0, 0);
        }
    }

    // ------------------------------------------------------- helpers
    internal static int Cell(double x, double y)
        => Wilds.CellOf(x, y, 16);

    /// <summary>
    /// Returns what was really taken, never more than asked or held, and 0 for a bad cell or a
    /// non-positive request.
    /// </summary>
    internal static int TakeSoil(WebState web, int c, int n)
    {
        if (c < 0 || c >= web.SoilN.Length || n <= 0)
            return 0;
        int take = n > web.SoilN[c] ? web.SoilN[c] : n;
        web.SoilN[c] -= take;
        return take;
    }

    internal static void ToSoil(WebState web, int c, int n)
    {
        if (n > 0 && c >= 0 && c < web.SoilN.Length)
            web.SoilN[c] += n;
    }

    internal static void ToLitter(WebState web, int c, int n)
    {
        if (n > 0 && c >= 0 && c < web.LitterN.Length)
            web.LitterN[c] += n;
    }

    internal static void Heat(WebState web, int e)
    {
        if (e > 0)
            web.HeatE += e;
    }

    internal static void ToLitterE(WebState web, int c, int e)
    {
        if (e > 0 && c >= 0 && c < web.LitterE.Length)
            web.LitterE[c] += e;
    }

    // the books: everything the web holds now must equal the founding charge
    // plus what came in minus what went out. A gap is counted, and the first
    // few are traced.
    internal static void Audit(ValeShared v, WildsState w)
    {
        var web = w.Web;
        long held = 0, heldE = 0;
        for (int c = 0; c < web.SoilN.Length; c++)
        {
            // Soil and litter N are both holdings. Soil has no E, so only litter E is counted.
            held += web.SoilN[c] + web.LitterN[c];
            heldE += web.LitterE[c];
        }
        for (int i = 0; i < w.Flora.Count; i++)
        {
            held += w.Flora[i].N;
            heldE += w.Flora[i].E;
        }
        for (int i = 0; i < w.Caches.Count; i++)
        {
            held += w.Caches[i].N;
            heldE += w.Caches[i].E;
        }
        for (int i = 0; i < w.Wild.Count; i++)
        {
            held += w.Wild[i].N;
            heldE += w.Wild[i].E;
        }
        for (int i = 0; i < web.Animals.Count; i++)
        {
            held += web.Animals[i].N;
            heldE += web.Animals[i].E;
        }
        // N can enter from outside and leave to outside or to the buddies. E enters as light and
        // bodies and leaves as heat or to the buddies.
        long expectN = web.FoundN + web.OutsideInN - web.OutsideOutN - web.ToBuddiesN;
        long expectE = web.FoundE + web.LightE + web.BodiesE - web.HeatE
            - web.ToBuddiesE;
        web.Audits++;
        web.LastGapN = held - expectN;
        web.LastGapE = heldE - expectE;
        if (web.LastGapN != 0 || web.LastGapE != 0)
        {
            web.AuditFails++;
            // Every failure is counted, but only the first 16 are traced.
            if (web.AuditFails <= 16)
                v.Trace($"THE NUTRIENT LEDGER DOES NOT BALANCE at tick {v.Tick}: N "
                    + $"{held} vs {expectN}, energy {heldE} vs {expectE}");
        }
    }

    internal static void Rec(WebState web, long tick, WildGenome g,
        int ev, int cause)
    {
        if (g == null)
            return;
        if (ev == 1 && g.Kind >= 0 && g.Kind < 64)
        {
            web.Deaths[g.Kind]++;
            // DeathBy holds 11 causes per kind, and causes outside 0 to 10 are left out of it.
            if (cause >= 0 && cause < 11)
                web.DeathBy[g.Kind * 11 + cause]++;
        }
        if (ev == 0 && g.Kind >= 0 && g.Kind < 64)
            web.Births[g.Kind]++;
        // Log is a ring: the head wraps and overwrites the oldest entry, and LogCount stops at the
        // ring's length.
        int slot = web.LogHead;
        web.Log[slot].Tick = tick;
        web.Log[slot].Kind = g.Kind;
        web.Log[slot].Id = g.Id;
        web.Log[slot].Mother = g.Mother;
        web.Log[slot].Father = g.Father;
        web.Log[slot].Gen = g.Gen;
        web.Log[slot].Ev = ev;
        web.Log[slot].Cause = cause;
        web.Log[slot].Muts = g.Muts;
        web.Log[slot].Hash = g.Hash();
        web.LogHead = (slot + 1) % web.Log.Length;
        if (web.LogCount < web.Log.Length)
            web.LogCount++;
        if (OnRecord != null)
            OnRecord(tick, g, ev, cause);
    }

    internal static void Interact(ValeShared v, WildsState w, int type, int n)
    {
        var web = w.Web;
        if (web == null || type < 0 || type >= 12)
            return;
        web.Interact[type] += n;
        // the same count in the slot of the current epoch
        int slot = (int)(w.Eco / 1200 % 16);
        web.EpochInteract[slot * 12 + type] += n;
    }

    // a new epoch opens its slot empty
    internal static void EpochTurn(WildsState w)
    {
        var web = w.Web;
        // Runs only on a round that opens an epoch. Counts added to the slot earlier in that same
        // round are wiped.
        if (web == null || w.Eco % 1200 != 0)
            return;
        int slot = (int)(w.Eco / 1200 % 16);
        for (int t = 0; t < 12; t++)
            web.EpochInteract[slot * 12 + t] = 0;
    }
}

/*
 * Keeps a closed ledger of nutrient (N) and energy (E) across soil, litter, wild plants, dropped
 * things, seed caches and animals, and moves amounts between these holders on each event: growth,
 * dropping, caching, rotting, eating and death. Found seeds the ledger once from the byte soil map
 * and the existing flora, and SyncIn and SyncOut translate between that coarse map and the web's
 * finer integers. Genomes pass from plants into drops, caches and carried seeds through SeedOf,
 * with a per-kind bank as fallback. Round runs the slower ecology steps and regularly runs Audit,
 * which compares all holdings against the founding totals plus recorded inflows minus outflows.
 * Births and deaths go into a ring log and to the optional OnRecord callback.
 */
using System;
using Buddies.Evolution;

namespace Buddies.Evolution.Organism{
public static class WildWeb{
    /// <summary>
    /// Search radius, in DistU units, that MedicinePlant uses to pick the nearest medicinal plant.
    /// </summary>
    public const double MEDICINE_U=1.6;
    public const int MEDICINE_E=6;
    /// <summary>
    /// Hit points a plant loses each time MedicineEaten takes from it.
    /// </summary>
    public const int MEDICINE_HP=10;
    /// <summary>
    /// Divides a body's matter into returned N in BodyDied and GiveBack; it is also the base of a
    /// plant's EMax and a divisor in Upkeep.
    /// </summary>
    public const int MATTER_PER_N=40;
    /// <summary>
    /// Divides a body's matter into the energy BodyDied puts into litter.
    /// </summary>
    public const int MATTER_PER_E=4;
    /// <summary>
    /// Indices into ProbeFlowN, one per origin of a soil flow; FLOW_COUNT sets the size of the
    /// outer array.
    /// </summary>
    internal const int FLOW_GROW=0; internal const int FLOW_THING=1; internal const int FLOW_SEED=2;
    internal const int FLOW_DUNG=3; internal const int FLOW_ROTTED=4; internal const int FLOW_ANIMAL=5;
    internal const int FLOW_L_PLANT=6; internal const int FLOW_L_THING=7; internal const int FLOW_L_CACHE=8;
    internal const int FLOW_COUNT=9;
    /// <summary>
    /// Called at the end of every Rec with the tick, the genome, the event (0 birth, 1 death) and
    /// the cause.
    /// </summary>
    public static Action<long,WildGenome,int,int> OnRecord;

    // ---- plants ----------------------------------------------------
    private static int F(WildGenome g,int locus){
        // Returns the founder value of a locus for the genome's kind, or 128 when the kind is not
        // known.
        WildKind kd=WildKinds.Of(g.Kind); return kd==null?128:kd.FounderOf(locus);
    }
    /// <summary>
    /// Multiplier on growth relative to the kind's founder: locus 3 against its founder value,
    /// founder demand over own demand on four loci, then climate. Example: P(3)=96 with founder 64
    /// gives 128/96≈1.33, and demand 400 against a founder's 328 gives ×0.82. A plant with no
    /// genome grows at 1.0.
    /// </summary>
    internal static double GrowMul(ValeShared v,WildsState w,Flora f,WeatherNow now){
        WildGenome g=f.Gen; if(g==null)return 1.0;
        double m=(double)(g.P(3)+32)/(double)(F(g,3)+32);            // chem vs its origin
        int demand=g.P(20)+g.P(14)+g.P(23)+g.P(18)+128;
        int baseD=F(g,20)+F(g,14)+F(g,23)+F(g,18)+128;
        m*=(double)baseD/(double)demand;
        m*=Climate.GrowAt(now)/140.0;                                // climate
        // Halved when the temperature offset, scaled by 16, falls below the negative of locus 8.
        if(now.TempOff*16<-g.P(8))m*=0.5;
        return m;
    }
    internal static double ShadeMul(Flora f){
        // Example: P(26)=160 gives 224/224=1.0, and P(26)=0 gives about 0.29.
        if(f.Gen!=null)return (64+f.Gen.P(26))/224.0;
        return f.Fam==2?1.30:0.60;
    }
    internal static int DryLine(Flora f){ if(f.Gen!=null)return f.Gen.P(10)/4; return 30; }  // founders keep their old clock
    /// <summary>
    /// Light gain is lt×(64+P(16))/64×GrowAt/100×(1+Stage)/2, clamped to the room left under eMax.
    /// Example: lt=1, P(16)=64, GrowAt=100 and Stage=3 give 2×1×2=4. Each unit gained is added to
    /// LightE as well, so Audit sees it as an inflow.
    /// </summary>
    internal static void PlantLight(ValeShared v,WildsState w,Flora f,double lt,WeatherNow now){
        WebState web=w.Web; WildGenome g=f.Gen; if(web==null||g==null)return;
        int eMax=EMax(g);
        // The wild staple's store is its whole pod year.
        if(Bears(v,f))eMax*=WildsTune.NorvanorStapleStore;
        int amt=(int)(lt*(64+g.P(16))/64.0*Climate.GrowAt(now)/100.0*(1+f.Stage)/2.0);
        // A plant already above eMax would give a negative amount, so it is floored at 0.
        if(amt>eMax-f.E)amt=eMax-f.E; if(amt<0)amt=0;
        f.E+=amt; web.LightE+=amt;
        // The upkeep unit goes to HeatE, an audited outflow, so the ledger stays balanced.
        if(f.E>0){ f.E--; Heat(web,1); }                              // maintenance costs a little, always
    }
    /// <summary>
    /// Advancing a stage costs StageN nitrogen from the plant's soil cell. When the cell holds
    /// less, it returns false and takes nothing. With no web or genome the stage always advances.
    /// </summary>
    internal static bool StageUp(ValeShared v,WildsState w,Flora f){
        WebState web=w.Web; if(web==null||f.Gen==null)return true;
        int need=StageN(f.Gen); int c=Cell(f.X,f.Y);
        if(web.SoilN[c]<need)return false;
        web.SoilN[c]-=need; f.N+=need; ProbeFlow(web,FLOW_GROW,c,-need);
        return true;
    }
    internal static bool InFlower(Flora f,WeatherNow now){ return f.Gen==null||Climate.InWindow(now.Phase,f.Gen.P(6),f.Gen.P(7)); }
    internal static bool Bears(ValeShared v,Flora f){
        return v!=null&&v.Vivarium&&f.Fam==1&&WildsTune.NorvanorStapleAllYear;
    }
    /// <summary>
    /// Repeats the Bears condition inline, then falls back to the plant's own flowering window from
    /// loci 6 and 7.
    /// </summary>
    internal static bool InFlower(ValeShared v,Flora f,WeatherNow now){
        return (v!=null&&v.Vivarium&&f.Fam==1&&WildsTune.NorvanorStapleAllYear)||InFlower(f,now);
    }
    /// <summary>
    /// For genomes with locus 28 under 96, the remaining lifespan is cut to the current age, but
    /// only when the life would otherwise run longer.
    /// </summary>
    internal static void SeasonEnded(Flora f){ if(f.Gen!=null&&f.Gen.P(28)<96&&f.Life>f.Age)f.Life=f.Age; }
    /// <summary>
    /// Base cost is n=1+P(22)/64 and e=P(22)/2+8; for example P(22)=128 gives n=3, e=72. Caps and
    /// spores return early. The staple pod divides both by NorvanorPodCostDiv. A berry replaces
    /// both values, and a pill adds P(23)/16 to e.
    /// </summary>
    private static void DropCost(Flora f,int kind,out int n,out int e){
        WildGenome g=f.Gen;
        if(kind==13||kind==14){ n=1; e=2+g.P(31)/64; return; }       // caps/spores
        n=1+g.P(22)/64; e=g.P(22)/2+8;
        // The wild staple's grain keeps its full weight; only the pod's cost recipe changes.
        if(kind==0&&f.Fam==1&&WildsTune.NorvanorStapleAllYear){ e=g.P(22)/(2*WildsTune.NorvanorPodCostDiv)+8; n=1+g.P(22)/(64*WildsTune.NorvanorPodCostDiv); }
        if(kind==2){ n=1+g.P(19)/128; e=2+g.P(19)/32; }              // berry
        if(kind==5)e+=g.P(23)/16;                                    // pill costs a little more
    }
    /// <summary>
    /// Caps and spores draw N from the plant itself, so the plant must keep more than one stage's
    /// worth. Other kinds draw N from the soil cell. Every kind needs the full energy cost in hand.
    /// </summary>
    internal static bool CanDrop(WildsState w,Flora f,int kind){
        WebState web=w.Web; if(web==null||f.Gen==null)return true;
        DropCost(f,kind,out int n,out int e);
        if(f.E<e)return false;
        if(kind==13||kind==14)return f.N>StageN(f.Gen);
        return web.SoilN[Cell(f.X,f.Y)]>=n;
    }
    /// <summary>
    /// Moves the drop's cost into the WildThing found from the object index. Soil may supply less
    /// than n, because TakeSoil returns only what the cell held, and energy is capped at what the
    /// plant has, so the thing can end up lighter than the recipe.
    /// </summary>
    internal static void Dropped(ValeShared v,WildsState w,Flora f,int idx){
        WebState web=w.Web; if(web==null||f.Gen==null||idx<0)return;
        var t=ThingOf(v,w,idx); if(t==null)return;
        DropCost(f,t.Kind,out int n,out int e);
        if(t.Kind==13||t.Kind==14){ int m=Math.Min(n,f.N); f.N-=m; t.N=m; }
        else { t.N=TakeSoil(web,Cell(f.X,f.Y),n); ProbeFlow(web,FLOW_THING,Cell(f.X,f.Y),-t.N); }
        int ae=Math.Min(e,f.E); f.E-=ae; t.E=ae;
        t.Gen=f.Gen; t.Dad=Father(v,w,f);
        // Only the germ kinds ship a genome with the fruit — tasting must not draw on the germ tape.
        if(t.Kind==2||t.Kind==10||t.Kind==0||t.Kind==5||t.Kind==8){
        // Seeding from the plant id and Eco makes the offspring reproducible for the same plant in
        // the same round.
        WildRng r=new WildRng(Wilds.H(v,0xB22E0,(uint)(f.Id*977+w.Eco)));
        if(t.Kind==2)t.Kid=SeedOf(v,w,f.Gen,t.Dad,ref r);        // the seed inside the berry
        // Keeps the mother's genome as the kind's bank entry, which Sprouted and GardenSeed fall
        // back on.
        int slot=f.Gen.Kind; if(slot>=0&&slot<web.Bank.Length)web.Bank[slot]=f.Gen; // the kind's living genome stays in bank
        }
    }
    /// <summary>
    /// Maps an object index to its WildThing by object Id, scanning newest first; a bad index or
    /// null object gives null.
    /// </summary>
    private static WildThing ThingOf(ValeShared v,WildsState w,int idx){
        if(idx<0||idx>=v.Objects.Count||v.Objects[idx]==null)return null;
        int id=v.Objects[idx].Id;
        for(int i=w.Wild.Count-1;i>=0;i--)if(w.Wild[i].ObjId==id)return w.Wild[i];
        return null;
    }
    internal static WildThing ThingById(WildsState w,int objId){
        for(int i=w.Wild.Count-1;i>=0;i--)if(w.Wild[i].ObjId==objId)return w.Wild[i];
        return null;
    }
    /// <summary>
    /// Asexual kinds have no father. Stored pollen of the same kind wins. Otherwise the nearest
    /// same-kind plant at stage 3 or more, other than stage 5, strictly closer than 10 DistU units,
    /// is taken; with none, the father is null.
    /// </summary>
    internal static WildGenome Father(ValeShared v,WildsState w,Flora f){
        if(f.Gen==null||!WildKinds.Sexual(f.Gen))return null;
        if(f.PollenGen!=null&&f.PollenGen.Kind==f.Gen.Kind)return f.PollenGen;
        double best=10; WildGenome bg=null;
        for(int i=0;i<w.Flora.Count;i++){ var o=w.Flora[i];
            if(o==f||o.Gen==null||o.Gen.Kind!=f.Gen.Kind||o.Stage<3||o.Stage==5)continue;
            double d=Wilds.DistU(v,f.X,f.Y,o.X,o.Y); if(d<best){ best=d; bg=o.Gen; } }
        return bg;
    }
    /// <summary>
    /// Both branches use up one NextLife id. The frozen branch copies the mother unchanged apart
    /// from a new id, generation +1, no father and zero mutations. Returns null when there is no
    /// web or no mother.
    /// </summary>
    internal static WildGenome SeedOf(ValeShared v,WildsState w,WildGenome mom,WildGenome dad,ref WildRng rng){
        WebState web=w.Web; if(web==null||mom==null)return null;
        WildGenome kid;
        if(WildSwitch.Frozen){                       // frozen generations
            kid=mom.Clone(); kid.Id=web.NextLife++; kid.Mother=mom.Id; kid.Father=0;
            kid.Gen=mom.Gen+1; kid.Born=v.Tick; kid.Muts=0;
        } else kid=WildGenome.Child(mom,dad,ref rng,web.NextLife++,v.Tick,web.Ops);
        return kid;
    }
    /// <summary>
    /// Gives the cache a seed bred from the plant, one N from the plant's soil cell (0 if the cell
    /// is empty) and up to 4 E from the plant, and counts interaction type 3.
    /// </summary>
    internal static void WindSeed(ValeShared v,WildsState w,Flora f,int cacheId){
        WebState web=w.Web; if(web==null||f.Gen==null||cacheId<0)return;
        var c=Wilds.CacheById(w,cacheId); if(c==null)return;
        WildRng r=new WildRng(Wilds.H(v,0xB22E1,(uint)(f.Id*31+w.Eco)));
        c.Gen=SeedOf(v,w,f.Gen,Father(v,w,f),ref r);
        c.N=TakeSoil(web,Cell(f.X,f.Y),1); ProbeFlow(web,FLOW_SEED,Cell(f.X,f.Y),-c.N);
        int e=Math.Min(f.E,4); f.E-=e; c.E=e;
        Interact(v,w,3,1);
    }
    internal static void ThingToCache(ValeShared v,WildsState w,WildThing t,int cacheId){
        if(w.Web==null||t==null||cacheId<0)return;
        var c=Wilds.CacheById(w,cacheId); if(c==null)return;
        // A berry's stored seed is reused; otherwise a seed is bred from the thing's genome and
        // father.
        if(t.Kid!=null)c.Gen=t.Kid;
        else if(t.Gen!=null){ WildRng r=new WildRng(Wilds.H(v,0xB22E2,(uint)t.ObjId)); c.Gen=SeedOf(v,w,t.Gen,t.Dad,ref r); }
        // Everything moves across and the thing is left empty, so the audited total does not
        // change.
        c.N+=t.N; c.E+=t.E; t.N=0; t.E=0;
    }
    /// <summary>
    /// When no WildThing matches the index, the cache's N and E rot into litter instead of being
    /// lost. Otherwise both the seed and the parent genome of the thing become the cache's genome.
    /// </summary>
    internal static void CacheToThing(ValeShared v,WildsState w,CacheSpot c,int idx){
        if(w.Web==null||c==null)return;
        var t=idx>=0?ThingOf(v,w,idx):null;
        if(t==null){ CacheRot(w,c); return; }
        t.Kid=c.Gen; t.Gen=c.Gen; t.N+=c.N; t.E+=c.E; c.N=0; c.E=0;
    }
    internal static void CacheRot(WildsState w,CacheSpot c){
        WebState web=w.Web; if(web==null||c==null)return;
        int cell=Cell(c.X,c.Y);
        // Both rot paths move N and E into litter unchanged. SlowDecay later turns litter N into
        // soil and litter E into heat.
        ProbeFlow(web,FLOW_L_CACHE,cell,c.N); ToLitter(web,cell,c.N); ToLitterE(web,cell,c.E);
        c.N=0; c.E=0;
    }
    internal static void ThingRot(WildsState w,WildThing t,double x,double y){
        WebState web=w.Web; if(web==null||t==null)return;
        int cell=Cell(x,y);
        ProbeFlow(web,FLOW_L_THING,cell,t.N); ToLitter(web,cell,t.N); ToLitterE(web,cell,t.E);
        t.N=0; t.E=0;
    }
    internal static void ThingGone(WildsState w,WildThing t){      // eaten/carried: it leaves the web
        WebState web=w.Web; if(web==null||t==null)return;
        // These totals are subtracted from the expected amounts in Audit, so matter leaving this
        // way does not count as a gap.
        web.ToBuddiesN+=t.N; web.ToBuddiesE+=t.E; t.N=0; t.E=0;
    }
    /// <summary>
    /// The genome comes from the cache when its kind matches the plant's slot. Otherwise a seed is
    /// bred, fatherless, from the bank, or a fresh founder is made when the bank is empty. Starting
    /// N and E come from the cache, or else 2 N from the soil cell; the cache is emptied so the
    /// matter is not counted twice.
    /// </summary>
    internal static void Sprouted(ValeShared v,WildsState w,Flora f,CacheSpot c){
        WebState web=w.Web; if(web==null)return;
        int slot=WildKinds.OfFam(f.Fam); if(slot<0)return;
        WildGenome g=c!=null&&c.Gen!=null&&c.Gen.Kind==slot?c.Gen:null;
        if(g==null){ WildGenome bank=slot<web.Bank.Length?web.Bank[slot]:null;
            WildRng r=new WildRng(Wilds.H(v,0xB22E3,(uint)f.Id));
            g=bank==null?WildGenome.Founder(slot,ref r,web.NextLife++,v.Tick):SeedOf(v,w,bank,null,ref r); }
        // Born is reset to the sprouting tick even for a genome bred earlier in a cache.
        f.Gen=g; g.Born=v.Tick;
        f.Life=LifeOf(g);
        if(c!=null){ f.N=c.N; f.E=c.E; c.N=0; c.E=0; }
        else { f.N=TakeSoil(web,Cell(f.X,f.Y),2); ProbeFlow(web,FLOW_GROW,Cell(f.X,f.Y),-f.N); }
        web.Alive[slot]++;
        Rec(web,v.Tick,g,0,0);
    }
    internal static void PlantDied(ValeShared v,WildsState w,Flora f){
        WebState web=w.Web; if(web==null||f.Gen==null)return;
        int cell=Cell(f.X,f.Y);
        // All of the plant's N and E goes to litter at its cell before the counters are cleared.
        ProbeFlow(web,FLOW_L_PLANT,cell,f.N);
        ToLitter(web,cell,f.N); ToLitterE(web,cell,f.E);
        f.N=0;
        f.E=0;
        // The live count drops only for kinds 0 to 63 that are still above zero, so it never goes
        // negative.
        if(f.Gen.Kind>=0&&f.Gen.Kind<64&&web.Alive[f.Gen.Kind]>0)web.Alive[f.Gen.Kind]--;
        // An explicit cause of 0 or more is kept; otherwise a plant with Dry of at least 400 is
        // recorded as cause 8, and any other as 0.
        int ca=f.Cause>=0?f.Cause:(f.Dry>=400?8:0);
        if(ca==7||ca==9)Change.WildChange.Disturb(w,f.X,f.Y);          // fire/flood = the face changes
        Rec(web,v.Tick,f.Gen,1,ca);
    }
    /// <summary>
    /// The seed's parent is the gardener's last meal genome when it is the same kind, otherwise the
    /// bank. No N or E moves into the cache here. Returns false with no web, cache, kind or parent
    /// genome.
    /// </summary>
    public static bool GardenSeed(ValeShared v,Sim gardener,int cacheId,int fam){
        WildsState w=v!=null?v.Wilds:null;
        if(w==null||w.Web==null)return false;
        CacheSpot c=Wilds.CacheById(w,cacheId);
        int slot=WildKinds.OfFam(fam);
        if(c==null||slot<0)return false;
        WebLife wl=gardener!=null&&gardener.Wilds!=null?gardener.Wilds.Web:null;
        WildGenome g=wl!=null&&wl.MealGen!=null&&wl.MealGen.Kind==slot?wl.MealGen:
            slot<w.Web.Bank.Length?w.Web.Bank[slot]:null;
        if(g==null)return false;
        WildRng r=new WildRng(Wilds.H(v,0xB22E5,(uint)cacheId));
        c.Gen=SeedOf(v,w,g,null,ref r);
        Interact(v,w,3,1);
        return c.Gen!=null;
    }
    public static int MedicineNear(Sim sim){
        World wd=sim!=null?sim.World:null; ValeShared v=wd!=null?wd.Shared:null; WildsState w=v!=null?v.Wilds:null;
        if(w==null||w.Web==null)return -1;
        Flora f=MedicinePlant(v,w,wd.X,wd.Y); if(f==null)return -1;
        // Returns -1 when no plant qualifies; otherwise 8 or 299, depending on whether locus 24
        // maps to a nonzero medicine kind.
        return WildLoci.MedKind(f.Gen.P(24))!=0?8:299;
    }
    public static void MedicineEaten(Sim sim,int chem){
        World wd=sim!=null?sim.World:null; ValeShared v=wd!=null?wd.Shared:null; WildsState w=v!=null?v.Wilds:null;
        if(w==null||w.Web==null)return;
        Flora f=MedicinePlant(v,w,wd.X,wd.Y); if(f==null)return;
        // Up to 6 E leaves the plant into ToBuddiesE, so the audit balances.
        int amt=Math.Min(f.E,6); f.E-=amt; w.Web.ToBuddiesE+=amt;          // the web feeds AFTER metabolism took the reading
        // Hp is held at 1, never below, and Cause is set to 7, the cause PlantDied records when
        // one is set.
        f.Hp-=MEDICINE_HP; if(f.Hp<=1){ f.Hp=1; f.Cause=7; }
        var lf=WorldTrack.LifeOf(sim); lf.MealMed=f.Gen.P(23); lf.MealMedK=WildLoci.MedKind(f.Gen.P(24)); lf.MealTick=v.Tick;
        Interact(v,w,10,1);
    }
    /// <summary>
    /// Candidates need a genome, Hp above 1, a stage of 2 or more other than 5, and locus 23 of at
    /// least 32. The nearest one strictly within MEDICINE_U wins.
    /// </summary>
    private static Flora MedicinePlant(ValeShared v,WildsState w,double x,double y){
        Flora best=null; double bd=MEDICINE_U;
        for(int i=0;i<w.Flora.Count;i++){ Flora f=w.Flora[i];
            if(f.Gen==null||f.Hp<=1||f.Stage<2||f.Stage==5||f.Gen.P(23)<32)continue;
            double d=Wilds.DistU(v,x,y,f.X,f.Y); if(d<bd){ bd=d; best=f; } }
        return best;
    }

    // ---- meals -----------------------------------------------------
    internal static void Meal(ValeShared v,Sim eater,WorldObject o){
        WildsState w=v.Wilds; WebState web=w!=null?w.Web:null; if(web==null||o==null)return;
        var t=ThingById(w,o.Id); if(t==null)return;
        bool home=v.Vivarium&&eater!=null&&eater.World!=null&&Hearth.Claimed(v,eater.World.X,eater.World.Y,0.5);
        // Example: t.N=10 with a dung share of 30%. Away from home, 3 N goes to soil as dung and 7
        // to ToBuddiesN and OwedN. At home, HomeMealN grows by 3, tame stays 0, and all 10 go to
        // ToBuddiesN and OwedN.
        if(home)web.HomeMealN+=t.N*WildsTune.NorvanorDungPct/100;          // the tame share counts as tended, never as a loss
        int tame=v.Vivarium&&eater!=null&&eater.World!=null&&!home?t.N*WildsTune.NorvanorDungPct/100:0;
        if(tame>0){ int c=Cell(eater.World.X,eater.World.Y); web.SoilN[c]+=tame; ProbeFlow(web,FLOW_DUNG,c,tame); }
        // OwedN is repaid later, by GiveBack while alive or by BodyDied at death.
        if(v.Vivarium&&eater!=null&&eater.World!=null)WorldTrack.LifeOf(eater).OwedN+=t.N-tame;
        web.ToBuddiesN+=t.N-tame; web.ToBuddiesE+=t.E;
        t.N=0;
        t.E=0;
        // A thing with no genome leaves the eater's earlier meal readings untouched.
        WildGenome g=t.Gen; if(g==null)return;
        var lf=WorldTrack.LifeOf(eater);
        // The toxin kind is bits 6 and 7 of locus 15, a value from 0 to 3.
        lf.MealTox=g.P(14); lf.MealToxK=(g.P(15)>>6)&3;
        lf.MealMed=(o.Kind==5||g.P(23)>0)?g.P(23):0;                 // pills are always dogberry; grain is not
        lf.MealMedK=WildLoci.MedKind(g.P(24));
        lf.MealSweet=g.P(21); lf.MealTick=v.Tick; lf.MealGen=g;
        Interact(v,w,0,1);
    }
    /// <summary>
    /// Stores a seed genome on the eater, taken from the thing's stored seed or bred from its
    /// parents. No N or E moves, and the thing itself is left as it is.
    /// </summary>
    internal static bool CarrySeed(ValeShared v,Sim eater,WorldObject o){
        WildsState w=v!=null?v.Wilds:null;
        if(w==null||w.Web==null||o==null||eater==null||eater.World==null)return false;
        var lf=WorldTrack.LifeOf(eater); if(lf.SeedGen!=null)return false;     // one carried seed at a time
        var t=ThingById(w,o.Id); if(t==null)return false;
        WildGenome kid=t.Kid;
        if(kid==null&&t.Gen!=null){ WildRng r=new WildRng(Wilds.H(v,0xB22E4,(uint)o.Id)); kid=SeedOf(v,w,t.Gen,t.Dad,ref r); }
        if(kid==null)return false;             // nothing inside; the wild moves nothing
        lf.SeedGen=kid;
        return true;
    }
    // One put point per settled beat — the seed leaves with the sim, wherever it took the thought.
    private static void SetDown(ValeShared v,WildsState w,Sim r,WebLife L){
        double x=r.World.X,y=r.World.Y;
        if(!World2D.IsOpen(v.Grid,x,y)||(w.Pond!=null&&Wilds.InWater(v,w.Pond,x,y,0.8))||Hearth.Claimed(v,x,y,0.5)){
            return;
        }
        int id=Wilds.AddCache(v,w,10,x,y,"",false,true);
        var c=id>=0?Wilds.CacheById(w,id):null;
        if(c!=null){ c.Gen=L.SeedGen; w.PassSet++; Interact(v,w,3,1); }
        L.SeedGen=null;                       // consumed wherever it was tried
    }
    /// <summary>
    /// Gives the cache a genome only; the cache's N and E are not touched here.
    /// </summary>
    internal static void PassedSeed(ValeShared v,WorldObject o,int cacheId){
        WildsState w=v.Wilds; if(w==null||w.Web==null||cacheId<0||o==null)return;
        var t=ThingById(w,o.Id);                 // the kernel: identity stays the pile's id
        var c=Wilds.CacheById(w,cacheId);
        if(c==null||t==null)return;
        if(t.Kid!=null)c.Gen=t.Kid;
        else if(t.Gen!=null){ WildRng r=new WildRng(Wilds.H(v,0xB22E4,(uint)o.Id)); c.Gen=SeedOf(v,w,t.Gen,t.Dad,ref r); }
        Interact(v,w,3,1);
    }

    // ---- registry and round ----------------------------------------
    public static bool Has(ValeShared v){ return v!=null&&v.Wilds!=null&&v.Wilds.Web!=null; }
    /// <summary>
    /// Reads the running Alive counter; kinds outside 0 to 63, or a missing web, give 0.
    /// </summary>
    public static int Count(WildsState w,int kind){ var web=w!=null?w.Web:null; return web==null||kind<0||kind>=64?0:web.Alive[kind]; }
    /// <summary>
    /// Counts live flora by scanning, rather than from the Alive counter.
    /// </summary>
    public static int PlantCount(WildsState w,int kind){
        int n=0; if(w!=null)for(int i=0;i<w.Flora.Count;i++)if(w.Flora[i].Gen!=null&&w.Flora[i].Gen.Kind==kind)n++; return n;
    }
    /// <summary>
    /// Copies the 64-kind counters, the climate reading, the audit gaps and the hunt counts; an
    /// animal is shown as sick when Load is 10000 or more. Only interaction types with a nonzero
    /// count are listed by name.
    /// </summary>
    public static WebReport Report(ValeShared v){
        WildsState w=v!=null?v.Wilds:null; WebState web=w!=null?w.Web:null;
        if(web==null)return null;
        var r=new WebReport();
        Array.Copy(web.Alive,r.Alive,64);
        Array.Copy(web.Births,r.Born,64);
        Array.Copy(web.Deaths,r.Died,64);
        var now=Weather.At(v,v.Tick); r.Part=now.Part; r.Event=now.Event; r.DriftT=now.DriftT;
        r.Year=now.Year; r.YearText=Climate.Text(now);
        r.GapN=web.LastGapN; r.GapE=web.LastGapE; r.Audits=web.Audits; r.AuditFails=web.AuditFails;
        r.Kills=web.Kills; r.BuddyHunts=web.BuddyHunts; r.BuddyBites=web.BuddyBites; r.Mobbings=web.Mobbings; r.Alarms=web.Alarms;
        for(int i=0;i<web.Animals.Count;i++){ var a=web.Animals[i]; if(!a.Alive)continue;
            r.Animals.Add(new WildAnimalView{Id=a.Id,Kind=a.Kind,Class=a.Class,Mode=a.Mode,Hp=a.Hp,X=a.X,Y=a.Y,Sick=a.Load>=10000}); }
        for(int i=0;i<12;i++)if(web.Interact[i]>0)r.Interactions.Add(WildInteract.NAMES[i]+" "+web.Interact[i]);
        return r;
    }
    // The web takes the body's matter back at the moment it leaves.
    public static Func<Sim,double> MatterOf=BodyTrack.Matter;
    public static Func<Sim,double> WoundOpenOf=BodyTrack.WoundOpen;
    public static Func<Sim,double> AlarmScentOf=BodyTrack.AlarmScent;
    /// <summary>
    /// Runs once per sim, because Returned is set before the matter check, so even a body with no
    /// matter is marked. Example: matter 400 gives ret 10 N and en 100 E. With OwedN 15 and
    /// ToBuddiesN 12, owe is 12, so 12 N reach litter and ToBuddiesN drops by 12. With OwedN 5, 10
    /// N reach litter, 5 come off ToBuddiesN and 5 count as OutsideInN. Either way the audit stays
    /// even.
    /// </summary>
    public static void BodyDied(ValeShared v,Sim sim){
        WildsState w=v!=null?v.Wilds:null; WebState web=w!=null?w.Web:null;
        var f=MatterOf;
        if(web==null||f==null||sim==null||sim.Alive||sim.World==null)return;
        var L=WorldTrack.LifeOf(sim);
        if(L.Returned)return;
        L.Returned=true;
        double matter=f(sim); if(matter<=0)return;
        int ret=(int)(matter/MATTER_PER_N);
        int en=(int)(matter/MATTER_PER_E);
        int cell=Cell(sim.World.X,sim.World.Y);
        int owe=L.OwedN<0?0:L.OwedN;                                  // fed as healthy dung and still inside the sim
        if(owe>web.ToBuddiesN)owe=(int)web.ToBuddiesN;                // only what the web gave back is returnable
        int m=owe>ret?owe:ret;
        ToLitter(web,cell,m); ToLitterE(web,cell,en);
        web.ToBuddiesN-=owe; web.OutsideInN+=m-owe; web.BodiesE+=en;
        L.OwedN=0;                                                     // that debt died with it
        Change.WildChange.Disturb(w,sim.World.X,sim.World.Y);
    }

    /// <summary>
    /// Founds the web once, only in a vivarium body vale with the NoWeb switch off; returns true
    /// only on the call that founded it.
    /// </summary>
    internal static bool Ensure(ValeShared v,WildsState w){
        if(w.Web!=null||!v.Vivarium||!v.BodyVale||WildSwitch.NoWeb)return false;
        Found(v,w); return true;
    }
    /// <summary>
    /// Every amount put in here is added to FoundN or FoundE, the baseline Audit starts from.
    /// </summary>
    private static void Found(ValeShared v,WildsState w){
        WebState web=new WebState(); w.Web=web;
        // Each soil byte becomes ×4 web N; SoilSeen keeps the byte so SyncIn can detect later
        // outside changes.
        for(int c=web.SoilN.Length,i=0;i<c;i++){ web.SoilN[i]=w.Soil[i]*4; web.SoilSeen[i]=w.Soil[i]; web.FoundN+=web.SoilN[i]; }
        for(int i=0;i<w.Flora.Count;i++){
            Flora f=w.Flora[i]; int slot=WildKinds.OfFam(f.Fam); if(slot<0)continue;
            WildRng r=new WildRng(Wilds.H(v,0xB22F0,(uint)f.Id));
            f.Gen=WildGenome.Founder(slot,ref r,web.NextLife++,v.Tick);
            // A plant starts with StageN times its stage in N and 20 E.
            f.N=StageN(f.Gen)*f.Stage; f.E=20;
            web.FoundN+=f.N; web.FoundE+=f.E; web.Alive[slot]++;
            Rec(web,v.Tick,f.Gen,0,0);
            if(web.Bank[slot]==null)web.Bank[slot]=f.Gen;            // the old file's living plant survives the cut
        }
        // The first four bank slots left empty get a founder genome with id 0.
        for(int i=0;i<4;i++)                                         // kinds not on the old strip still regrow their seedbank
            if(web.Bank[i]==null){ WildRng r=new WildRng(Wilds.H(v,0xB22F1,(uint)i)); web.Bank[i]=WildGenome.Founder(WildKinds.OfFam(i),ref r,0,v.Tick); }
        for(int i=0;i<w.Caches.Count;i++){
            var c=w.Caches[i];
            // Every existing cache and organic thing is given 1 N and 8 E.
            c.N=1; c.E=8; web.FoundN+=c.N; web.FoundE+=c.E;
        }
        for(int i=0;i<w.Wild.Count;i++){
            var t=w.Wild[i]; if(!Organic(t.Kind))continue;
            t.N=1; t.E=8; web.FoundN+=t.N; web.FoundE+=t.E;             // sprinkled grain is full this season
        }
        for(int i=0;i<WildKinds.ALL.Length;i++){
            WildKind k=WildKinds.ALL[i]; if(k.Class==0)continue;
            if(k.Class==2&&WildSwitch.NoPredators)continue;
            for(int p=0;p<k.Start;p++){
                // Spot and genome both come from a hash of kind id and index, so founding the same
                // vale again places the same animals.
                uint h=Wilds.H(v,(uint)(0xB22A0^k.Id),(uint)p); FoundSpot(v,w,k,h,out double x,out double y);
                WildRng r=new WildRng(Rng.Fmix32(h));
                WildGenome g=WildGenome.Founder(k.Id,ref r,web.NextLife++,v.Tick);
                var a=NewAnimal(g,x,y);
                a.E=EMax(g)/2; web.FoundE+=a.E; web.FoundN+=a.N;
                // Ages are spread over the first half of the kind's lifespan, so the founders do
                // not all die together.
                a.Age=(int)(h%(uint)Math.Max(1,LifeOf(g)/2));
                web.Animals.Add(a); web.Alive[k.Id]++;
                Rec(web,v.Tick,g,0,0);
            }
        }
        WildGerms.Found(v,w);
        v.Trace("the wild web founded: "+w.Flora.Count+" plants, "+web.Animals.Count+" animals, "+web.FoundN+" N");
    }
    /// <summary>
    /// Habitat comes from founder locus 45, and class 3 is forced to 0. Habitat 2 places the animal
    /// on a ring at 1.1 times the pond's larger radius, in one of 16 directions from the hash's low
    /// 4 bits. Habitat 1 places it 1.5/Span from a hash-chosen plant. Anything else lands uniformly
    /// in 0.08 to 0.92 on both axes.
    /// </summary>
    private static void FoundSpot(ValeShared v,WildsState w,WildKind k,uint h,out double x,out double y){
        int hab=WildLoci.Habitat(k.FounderOf(45));
        if(k.Class==3)hab=0;
        if(hab==2&&w.Pond!=null){ int d=(int)(h&15); double r=Math.Max(w.Pond.Rx,w.Pond.Ry)*1.1;
            x=World2D.ClampWall(w.Pond.X+Weather.DirX(d)*r); y=World2D.ClampWall(w.Pond.Y+Weather.DirY(d)*r); return; }
        if(hab==1&&w.Flora.Count>0){ var f=w.Flora[(int)(h%(uint)w.Flora.Count)]; int d=(int)(h>>8&15);
            x=World2D.ClampWall(f.X+Weather.DirX(d)*1.5/v.Span); y=World2D.ClampWall(f.Y+Weather.DirY(d)*1.5/v.Span); return; }
        x=0.08+Wilds.U01(h)*0.84; y=0.08+Wilds.U01(Rng.Fmix32(h^0x5bd1e995))*0.84;
    }
    /// <summary>
    /// Example: P(1)=96 gives 4 N per stage.
    /// </summary>
    internal static int StageN(WildGenome g){ return 2+g.P(1)/48; }
    /// <summary>
    /// Plants (class 0) hold 40+P(1) energy; animals hold 256+8×P(1), so 64 gives 768.
    /// </summary>
    internal static int EMax(WildGenome g){
        if(WildKinds.ClassOf(g.Kind)==0)return MATTER_PER_N+g.P(1);
        return 256+g.P(1)*8;
    }
    internal static int BodyN(WildGenome g){ return 2+g.P(1)/16; }
    internal static int LifeOf(WildGenome g){
        if(WildKinds.ClassOf(g.Kind)==0)return 900+g.P(2)*24;
        return 400+g.P(2)*16;
    }
    /// <summary>
    /// Example: P(1)=100 with 64 neurons gives 1+2+2=5, or 4 when WildGerms.Helped holds. A cost of
    /// 1 is never lowered.
    /// </summary>
    internal static int Upkeep(WildAnimal a){
        int d=1+a.Gen.P(1)/MATTER_PER_N+(a.Neu!=null?a.Neu.Length:0)/32;
        return WildGerms.Helped(a)&&d>1?d-1:d;    // partners on board: the kind runs lighter
    }
    internal static WildAnimal NewAnimal(WildGenome g,double x,double y){
        WildKind k=WildKinds.Of(g.Kind);
        // An unknown kind defaults to class 1; the home point starts at the spawn spot.
        var a=new WildAnimal{ Id=g.Id,Kind=g.Kind,Class=k!=null?k.Class:1,Gen=g,X=x,Y=y,Hx=x,Hy=y,Target=0 };
        a.N=BodyN(g);
        int nc=k!=null?k.Neurons:0; if(nc>0)a.Neu=new int[nc];
        return a;
    }
    /// <summary>
    /// The thing kinds that carry N and E in the web; Found seeds only these.
    /// </summary>
    internal static bool Organic(int kind){ return kind==0||kind==10
                                                  ||kind==2||kind==5||kind==8
                                                  ||kind==13||kind==14; }

    // ---- the round -------------------------------------------------
    internal static void Tick(ValeShared v,WildsState w){
        if(w.Web==null)return;
        // Animals step only on ticks divisible by 3.
        if(v.Tick%3==0){              // the animals move a little less often
            WildAnimals.Step(v,w);
        }
    }
    /// <summary>
    /// A change of one soil byte outside the web moves 4 N in or out and is counted as an audited
    /// inflow or outflow. Example: byte 10→12 adds 8 N; byte 10→7 asks for 12, capped at what the
    /// cell holds so SoilN never goes negative.
    /// </summary>
    internal static void SyncIn(ValeShared v,WildsState w){
        Ensure(v,w);
        WebState web=w.Web; if(web==null)return;
        for(int i=0;i<web.SoilN.Length;i++){
            int d=w.Soil[i]-web.SoilSeen[i];
            if(d==0)continue;
            int dn=d*4;
            if(dn>0){ web.SoilN[i]+=dn; web.OutsideInN+=dn; }
            else { int take=-dn>web.SoilN[i]?web.SoilN[i]:-dn; web.SoilN[i]-=take; web.OutsideOutN+=take; }
            web.SoilSeen[i]=w.Soil[i];
        }
    }
    internal static void Round(ValeShared v,WildsState w,WeatherNow now){
        WebState web=w.Web; if(web==null)return;
        WildAnimals.EcoRound(v,w,now);
        WildGerms.EcoRound(v,w,now);
        SlowDecay(v,w);
        YearStims(v,w,now);
        Change.WildChange.EcoRound(v,w,now);
        // Runs every 16 eco rounds.
        if((w.Eco&15)==0)Colony.Round(v);   // the buddies' old ground, and what comes of it
        // Catches residents that died without BodyDied being called; Returned keeps them from
        // being counted twice.
        if(WildWeb.MatterOf!=null)                          // a body that left without passing through Sim.Die's event
            for(int i=0;i<v.Residents.Count;i++){ var s=v.Residents[i]; if(s!=null&&!s.Alive)BodyDied(v,s); }
        // Every 100 eco rounds in a vivarium.
        if(v.Vivarium&&w.Eco%100==0)GiveBack(v,w);   // tending puts a body back, even by hand
    // Scent fades by 1 every 16 eco rounds and stops at 0.
    if(web.Scent.Length>0&&(w.Eco&15)==0)
        for(int i=0;i<web.Scent.Length;i++)if(web.Scent[i]>0)web.Scent[i]=(byte)(web.Scent[i]-1);
        // Every 7 eco rounds.
        if(w.Eco%7==0)Audit(v,w);
    }
    /// <summary>
    /// Repays each living resident's OwedN to its soil cell, keeping back what its body will return
    /// at death. Example: OwedN 30 with matter 400 gives ret 10 and back 20, so 5 N is repaid this
    /// pass. The amount is capped by ToBuddiesN, so the outflow total never goes negative.
    /// </summary>
    private static void GiveBack(ValeShared v,WildsState w){
        WebState web=w.Web; var f=MatterOf; if(web==null)return;
        for(int i=0;i<v.Residents.Count;i++){
            Sim s=v.Residents[i]; if(s==null||!s.Alive||s.World==null||s.Wilds==null||s.Wilds.Web==null)continue;
            var L=s.Wilds.Web;
            // what the people carry is set down, waiting for a gardener
            if(L.SeedGen!=null)SetDown(v,w,s,L);
            if(L.OwedN<=0)continue;
            // the cradle keeps what it owes
            if(Hearth.Claimed(v,s.World.X,s.World.Y,0.5)){ web.HomeHeld++; continue; }
            double matter=f!=null?f(s):0; int ret=matter>0?(int)(matter/MATTER_PER_N):0;
            int back=L.OwedN-ret; if(back<=0)continue;
            int n=(back+4-1)/4;                   // eased drawdown
            if(n>web.ToBuddiesN)n=(int)web.ToBuddiesN;
            if(n<=0)continue;
            int c=Cell(s.World.X,s.World.Y);
            web.SoilN[c]+=n; web.ToBuddiesN-=n; L.OwedN-=n;
            // GaveN is made the first time anything is repaid.
            if(web.GaveN==null)web.GaveN=new int[web.SoilN.Length];
            web.GaveN[c]+=n;
        }
    }

    /// <summary>
    /// Writes SoilN/4 back into the byte map, clamped to 255; remainders under 4 stay in the web
    /// without showing. SoilSeen is updated too, so the next SyncIn does not read the web's own
    /// writes as outside change.
    /// </summary>
    internal static void SyncOut(ValeShared v,WildsState w){
        WebState web=w.Web; if(web==null)return;
        for(int i=0;i<web.SoilN.Length;i++){
            int n=web.SoilN[i]/4; if(n>255)n=255;
            if(w.Soil[i]!=n){ w.Soil[i]=(byte)n; w.MarksStamp++; }   // a real change bumps the stamp
            web.SoilSeen[i]=(byte)n;
        }
    }
    /// <summary>
    /// Each cell is handled once every 24 eco rounds, staggered by cell index. One litter N returns
    /// to soil; litter E loses 1+LitterE/16 to heat, so 40 loses 3.
    /// </summary>
    private static void SlowDecay(ValeShared v,WildsState w){
        WebState web=w.Web;
        for(int c=0;c<web.LitterN.Length;c++)
            if((w.Eco+c)%24==0)
            {
                if(web.LitterN[c]>0){ web.LitterN[c]--; web.SoilN[c]++; ProbeFlow(web,FLOW_ROTTED,c,1); }
                if(web.LitterE[c]>0){ int e=1+web.LitterE[c]/16;
                    web.LitterE[c]-=e; Heat(web,e); }
            }
    }
    /// <summary>
    /// A season part change counts only after one part has been recorded (LastPart of 0 or more).
    /// An event counts when it is nonzero and differs from the last one. Both stored values are
    /// updated before the early return.
    /// </summary>
    private static void YearStims(ValeShared v,WildsState w,WeatherNow now){
        WebState web=w.Web;
        bool part=web.LastPart>=0&&now.Part!=web.LastPart;
        bool ev=now.Event!=0&&now.Event!=web.LastEvent;
        web.LastPart=now.Part; web.LastEvent=now.Event;
        if(!part&&!ev)return;
        for(int i=0;i<v.Residents.Count;i++){
            var s=v.Residents[i]; if(!Wilds.Up(v,s))continue;
            if(part&&now.Part%3==0)BiochemStep.FireStim(s,48,1.0);       // the season turns: doubt wakes, newly hungry
            if(ev&&!Wilds.ShelterAt(v,s.World.X,s.World.Y))BiochemStep.FireStim(s,47,1.0);       // the weather came too near: fear, out in it
        }
    }

    internal static int Cell(double x,double y){ return Wilds.CellOf(x,y,16); }
    /// <summary>
    /// Returns the N actually taken, up to what the cell holds; a bad cell or non-positive n takes
    /// nothing.
    /// </summary>
    internal static int TakeSoil(WebState web,int c,int n){
        if(c<0||c>=web.SoilN.Length||n<=0)return 0;
        int t=n>web.SoilN[c]?web.SoilN[c]:n; web.SoilN[c]-=t; return t;
    }
    /// <summary>
    /// Negative n means N left the soil, positive means it arrived. The outer array and each
    /// origin's per-cell array are made on first use.
    /// </summary>
    internal static void ProbeFlow(WebState web,int why,int c,int n){         // per-cell, per-origin
        if(n==0||c<0||c>=web.SoilN.Length)return;
        if(web.ProbeFlowN==null)web.ProbeFlowN=new int[FLOW_COUNT][];
        (web.ProbeFlowN[why]??=new int[web.SoilN.Length])[c]+=n;
    }
    internal static void ToSoil(WebState web,int c,int n){ if(n>0&&c>=0&&c<web.SoilN.Length)web.SoilN[c]+=n; }
    internal static void ToLitter(WebState web,int c,int n){ if(n>0&&c>=0&&c<web.LitterN.Length)web.LitterN[c]+=n; }
    internal static void Heat(WebState web,int e){ if(e>0)web.HeatE+=e; }
    internal static void ToLitterE(WebState web,int c,int e){ if(e>0&&c>=0&&c<web.LitterE.Length)web.LitterE[c]+=e; }

    /// <summary>
    /// Conservation check. Soil, litter, plants, caches, things and animals must together hold
    /// FoundN+OutsideInN−OutsideOutN−ToBuddiesN nitrogen and FoundE+LightE+BodiesE−HeatE−ToBuddiesE
    /// energy. Soil itself holds no energy. Any nonzero gap is stored and counted, and only the
    /// first 16 failures are traced.
    /// </summary>
    internal static void Audit(ValeShared v,WildsState w){
        WebState web=w.Web;
        long n=0,e=0;
        for(int i=0;i<web.SoilN.Length;i++){ n+=web.SoilN[i]+web.LitterN[i]; e+=web.LitterE[i]; }
        for(int i=0;i<w.Flora.Count;i++){ n+=w.Flora[i].N; e+=w.Flora[i].E; }
        for(int i=0;i<w.Caches.Count;i++){ n+=w.Caches[i].N; e+=w.Caches[i].E; }
        for(int i=0;i<w.Wild.Count;i++){ n+=w.Wild[i].N; e+=w.Wild[i].E; }
        for(int i=0;i<web.Animals.Count;i++){ n+=web.Animals[i].N; e+=web.Animals[i].E; }
        long initN=web.FoundN+web.OutsideInN-web.OutsideOutN-web.ToBuddiesN;
        long initE=web.FoundE+web.LightE+web.BodiesE-web.HeatE-web.ToBuddiesE;
        web.Audits++; web.LastGapN=n-initN; web.LastGapE=e-initE;
        if(web.LastGapN!=0||web.LastGapE!=0){
            web.AuditFails++;
            if(web.AuditFails<=16)v.Trace("THE NUTRIENT LEDGER DOES NOT BALANCE at tick "+v.Tick+": N "+n+" vs "+initN+", energy "+e+" vs "+initE);
        }
    }
    /// <summary>
    /// The log is a ring: LogHead wraps and overwrites the oldest entry once LogCount reaches
    /// capacity. DeathBy is indexed kind×11+cause, for causes 0 to 10.
    /// </summary>
    internal static void Rec(WebState web,long tick,WildGenome g,int ev,int cause){
        if(g==null)return;
        if(ev==1&&g.Kind>=0&&g.Kind<64){ web.Deaths[g.Kind]++;
            if(cause>=0&&cause<11)web.DeathBy[g.Kind*11+cause]++; }
        if(ev==0&&g.Kind>=0&&g.Kind<64)web.Births[g.Kind]++;
        int i=web.LogHead; ref var r=ref web.Log[i];
        r.Tick=tick; r.Kind=g.Kind; r.Id=g.Id; r.Mother=g.Mother; r.Father=g.Father;
        r.Gen=g.Gen; r.Ev=ev; r.Cause=cause; r.Muts=g.Muts; r.Hash=g.Hash();
        web.LogHead=(i+1)%web.Log.Length; if(web.LogCount<web.Log.Length)web.LogCount++;
        if(OnRecord!=null)OnRecord(tick,g,ev,cause);
    }
    /// <summary>
    /// Interaction types 0 to 11 are counted in total and per epoch. An epoch is 1200 eco rounds,
    /// and 16 epoch slots are reused in turn. Example: Eco 20000 gives epoch 16, slot 0.
    /// </summary>
    internal static void Interact(ValeShared v,WildsState w,int type,int n){
        WebState web=w.Web; if(web==null||type<0||type>=12)return;
        web.Interact[type]+=n;
        int idx=(int)(w.Eco/1200L%16);
        web.EpochInteract[idx*12+type]+=n;
    }
    /// <summary>
    /// At each multiple of 1200 eco rounds, clears the slot the new epoch is about to reuse.
    /// </summary>
    internal static void EpochTurn(WildsState w){
        if(w.Web==null||w.Eco%1200L!=0)return;
        int idx=(int)(w.Eco/1200L%16);
        for(int t=0;t<12;t++)w.Web.EpochInteract[idx*12+t]=0;
    }
}
}

using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    public static partial class Hearth
    {
        static Exception Todo() { return new NotImplementedException(); }
        public static readonly double[] DX16 = new double[16], DY16 = new double[16];
        public static PartDef[][] PARTS = new PartDef[0][];
        public static SlotDef[][] SLOTS = new SlotDef[0][];
        public static int[] SOLID_COURSE = new int[0];
        public static int Dir(int d) { return ((d % 16) + 16) % 16; }
        internal static void Step(ValeShared v) { throw Todo(); }
        public static bool Ensure(ValeShared v, IList<double[]> avoid) { return Ensure(v, avoid, null); }
        public static bool Ensure(ValeShared v, IList<double[]> avoid, double[] heartHint) { throw Todo(); }
        public static bool Faulted(ValeShared v) { return v != null && v.Hearth != null && v.Hearth.Disabled; }
        public static HearthLife LifeOf(Sim sim) { return sim.Hearth ?? (sim.Hearth = new HearthLife()); }
        public static uint HS(ValeShared v, Sim r, long round, long salt) { throw Todo(); }
        public static int HomeCount(ValeShared v) { throw Todo(); }
        public static bool HomeAt(ValeShared v, int i, out DwellingView d) { throw Todo(); }
        public static Dwelling HomeById(ValeShared v, int id) { throw Todo(); }
        public static Dwelling HomeOfSim(Sim sim) { throw Todo(); }
        public static int HomeOf(Sim sim) { throw Todo(); }
        public static int WallsStamp(ValeShared v) { throw Todo(); }
        public static void Touch(ValeShared v, Dwelling home) { throw Todo(); }
        public static int PartCount(int form) { throw Todo(); }
        public static void PartInfo(int form, int part, out int role, out int seg, out int course, out int mat) { throw Todo(); }
        public static byte PartAt(ValeShared v, int index, int part) { throw Todo(); }
        public static int PartsSet(Dwelling d) { throw Todo(); }
        public static int StageOf(int form, byte[] part) { throw Todo(); }
        public static int Asked(Dwelling d, uint seed) { throw Todo(); }
        public static void PartStand(ValeShared v, Dwelling home, int part, out double x, out double y) { throw Todo(); }
        public static int SlotCount(int form) { throw Todo(); }
        public static SlotDef SlotOf(int form, int slot) { throw Todo(); }
        public static bool Honour(int form, int slot) { throw Todo(); }
        public static bool BedBase(int form, int slot) { throw Todo(); }
        public static void SlotPos(ValeShared v, Dwelling home, int slot, out double x, out double y) { throw Todo(); }
        public static void BedPoint(ValeShared v, Dwelling home, out double x, out double y) { throw Todo(); }
        public static bool InBed(ValeShared v, Dwelling home, Sim sim) { throw Todo(); }
        public static bool DecorKind(int kind) { throw Todo(); }
        public static int DecorCount(ValeShared v, int index) { throw Todo(); }
        public static bool DecorAt(ValeShared v, int index, int i, ref DecorView d) { throw Todo(); }
        public static int Choose(ValeShared v, Sim owner, Dwelling home, int kind, int hue, string by, out int slot, bool own) { throw Todo(); }
        public static bool PlaceAt(ValeShared v, Dwelling home, int kind, int var, int hue, string by, int at, int slot) { throw Todo(); }
        public static int VarOf(ValeShared v, int objIdx) { throw Todo(); }
        public static int MemorialBlossoms(ValeShared v, int index) { throw Todo(); }
        public static int InsideIndex(ValeShared v, double x, double y) { throw Todo(); }
        public static int InsideHome(ValeShared v, double x, double y) { throw Todo(); }
        public static bool Inside(ValeShared v, Dwelling home, double x, double y) { throw Todo(); }
        public static void DoorPoints(ValeShared v, Dwelling home, out double ox, out double oy, out double ix, out double iy) { throw Todo(); }
        public static void DoorWay(ValeShared v, World w, ref double tx, ref double ty) { throw Todo(); }
        public static double DoorWayDist(ValeShared v, Dwelling home, double x, double y) { throw Todo(); }
        public static bool Claimed(ValeShared v, double x, double y, double pad) { throw Todo(); }
        public static bool SiteBlocked(ValeShared v, double x, double y, double r) { throw Todo(); }
        public static bool ThingInWay(ValeShared v, double x, double y, double r) { throw Todo(); }
        public static void FootWalls(ValeShared v, FootLayer f) { throw Todo(); }
        public static string FootWhat(ValeShared v, int src) { throw Todo(); }
        public static bool ShelterIn(ValeShared v, double x, double y) { throw Todo(); }
        public static bool ShelterFor(ValeShared v, Sim sim, double reach, out double x, out double y) { throw Todo(); }
        public static double Warmth(Sim sim, ValeShared v, double off) { throw Todo(); }
        public static int HutCount(ValeShared v) { throw Todo(); }
        public static bool HutAt(ValeShared v, int i, out double x, out double y, out int pieces) { throw Todo(); }
        public static int CommonsSite(ValeShared v) { throw Todo(); }
        public static bool CommonsLit(ValeShared v) { throw Todo(); }
        public static bool CommonsGround(ValeShared v, out double x, out double y) { throw Todo(); }
        public static void GroundCircles(double[] heart, double[] pond, ref double[] heartRing, ref double[] pondRing) { throw Todo(); }
        public static int KeepGround(ValeShared v, double[] heart, double[] pond) { throw Todo(); }
        public static void ReserveOnce(ValeShared v, HearthState hs) { throw Todo(); }
        public static bool FoundAt(ValeShared v, HearthState hs, Sim sim, double x, double y, double rw) { throw Todo(); }
        public static bool FoundNearest(ValeShared v, HearthState hs, Sim sim, long round) { throw Todo(); }
        public static bool ClaimDenAt(ValeShared v, HearthState hs, Sim sim, double x, double y, double rw, int den) { throw Todo(); }
        public static bool ClaimNearestDen(ValeShared v, HearthState hs, Sim sim) { throw Todo(); }
        public static bool DenSpot(ValeShared v, int i, double rw, out double x, out double y, out double r, out int den) { throw Todo(); }
        public static string DenWhy(ValeShared v, double x, double y, double rw, bool sheltered) { throw Todo(); }
        public static string DenWords(int kind) { throw Todo(); }
        public static int DenOf(ValeShared v, int homeId) { throw Todo(); }
        public static string DevWhyNot(ValeShared v, double x, double y, double rw) { throw Todo(); }
        public static Dwelling DevFound(ValeShared v, Sim o, long origin) { throw Todo(); }
        public static void DevRaise(ValeShared v, Dwelling d, int stage, int target, string by) { throw Todo(); }
        public static void DevDecor(ValeShared v, Sim o, Dwelling d, int decor) { throw Todo(); }
        public static void DevCommons(ValeShared v) { throw Todo(); }
        public static bool BuildsOwn(Sim sim) { throw Todo(); }
        public static bool Act(Sim sim, int action, double sp) { throw Todo(); }
        public static bool Approach(Sim sim, Target tgt, double sp) { throw Todo(); }
        public static bool Rest(Sim sim, double sp) { throw Todo(); }
        public static void Arrive(Sim sim) { throw Todo(); }
        public static void StepCarry(Sim sim) { throw Todo(); }
        public static bool DeliverPull(Sim sim, int why, out double x, out double y) { throw Todo(); }
        public static bool NestCentre(Sim sim, out double x, out double y) { throw Todo(); }
        public static bool GiftHome(Sim sim, string forSeed) { throw Todo(); }
        public static void Gathered(Sim sim, int kind, int objId, int var) { throw Todo(); }
        public static bool CuratorGift(ValeShared v, int objIdx, int homeId) { throw Todo(); }
    }
}

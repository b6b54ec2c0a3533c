using System;

namespace Buddies.Evolution.Organism
{
    public static partial class Ground
    {
        static Exception Todo() { return new NotImplementedException(); }
        public static void Build(ValeShared v, GroundSpec spec) { throw Todo(); }
        public static bool Has(ValeShared v) { return v != null && v.Ground != null; }
        public static string Describe(ValeShared v) { throw Todo(); }
        public static int Buddies(ValeShared v) { throw Todo(); }
        public static bool Frontier(ValeShared v) { throw Todo(); }
        public static int WaterStamp(ValeShared v) { return v != null && v.Ground != null ? v.Ground.WaterStamp : 0; }
        public static int WayStamp(ValeShared v) { return v != null && v.Ground != null ? v.Ground.WayStamp : 0; }
        public static double Y(ValeShared v, double x, double y) { throw Todo(); }
        public static double FeetY(World w) { throw Todo(); }
        public static double RelAt(ValeShared v, double x, double y) { throw Todo(); }
        public static double Steepness(ValeShared v, double x, double y) { throw Todo(); }
        public static double Grade(ValeShared v, double x, double y, double hx, double hy, double stepU) { throw Todo(); }
        public static double FallLine(ValeShared v, double x, double y, out double fx, out double fy) { throw Todo(); }
        public static double StepScale(Sim sim, World w, double ux, double uy, double sp) { throw Todo(); }
        public static bool Lookout(ValeShared v, double x, double y) { throw Todo(); }
        public static bool CanopyAt(ValeShared v, double x, double y) { throw Todo(); }
        public static int WetAt(ValeShared v, double x, double y) { throw Todo(); }
        public static int WadeAt(ValeShared v, double x, double y) { throw Todo(); }
        public static bool DeepAt(ValeShared v, double x, double y) { throw Todo(); }
        public static bool SolidAt(ValeShared v, double x, double y) { throw Todo(); }
        public static bool HighAt(ValeShared v, double x, double y) { throw Todo(); }
        public static bool HighNear(ValeShared v, double x, double y, double r) { throw Todo(); }
        public static double SurfaceAt(ValeShared v, double x, double y) { throw Todo(); }
        public static bool ExemptAt(ValeShared v, double x, double y) { throw Todo(); }
        public static void SetExempt(ValeShared v, byte[] mask) { throw Todo(); }
        public static bool HasLava(ValeShared v) { throw Todo(); }
        public static bool LavaAt(ValeShared v, double x, double y) { throw Todo(); }
        public static double HeatAt(ValeShared v, double x, double y) { throw Todo(); }
        public static double AirOff(ValeShared v, WildsState w, WeatherNow now, double x, double y) { throw Todo(); }
        public static double AirOff(ValeShared v, WildsState w, WeatherNow now, double x, double y, double temp) { throw Todo(); }
        public static bool WarmSpot(ValeShared v, double x, double y, double reach, out double tx, out double ty) { throw Todo(); }
        public static bool CoolSpot(ValeShared v, double x, double y, double reach, out double tx, out double ty) { throw Todo(); }
        public static int PoolCount(ValeShared v) { throw Todo(); }
        public static int WaterPoolCount(ValeShared v) { throw Todo(); }
        public static bool PoolAt(ValeShared v, int i, out PoolRead p) { throw Todo(); }
        public static int ChannelCount(ValeShared v) { throw Todo(); }
        public static int ChannelOf(ValeShared v, double x, double y) { throw Todo(); }
        public static int ChannelPts(ValeShared v, int c) { throw Todo(); }
        public static bool ChannelAt(ValeShared v, int c, int i, out double x, out double y, out double top, out double bed, out double w, out bool sink) { throw Todo(); }
        public static double ChannelDepth(ValeShared v, int c) { throw Todo(); }
        public static double FordDepth(ValeShared v, int c) { throw Todo(); }
        public static bool FordPoint(ValeShared v, int c, out double x, out double y) { throw Todo(); }
        public static WaterState FoundWater(ValeShared v) { throw Todo(); }
        public static void WaterRound(ValeShared v, WildsState w, WeatherNow now) { throw Todo(); }
        public static void Mirror(ValeShared v, WildsState w) { throw Todo(); }
        public static void DevLevel(ValeShared v, double frac) { throw Todo(); }
        public static int GiantCount(ValeShared v) { throw Todo(); }
        public static bool GiantAt(ValeShared v, int i, out GiantRead g) { throw Todo(); }
        public static int MarkCount(ValeShared v) { throw Todo(); }
        public static bool MarkAt(ValeShared v, int i, out int kind, out double x, out double y, out double r) { throw Todo(); }
        public static int DenSiteCount(ValeShared v) { throw Todo(); }
        public static int DeckUnder(ValeShared v, double x, double y) { throw Todo(); }
        public static void DeckAt(ValeShared v, int i, out DeckRead d) { throw Todo(); }
        public static bool OnDeck(ValeShared v, int deck, double x, double y) { throw Todo(); }
        public static double DeckY(ValeShared v, int deck, double x, double y) { throw Todo(); }
        public static double DeckAlong(ValeShared v, int deck, double x, double y) { throw Todo(); }
        public static int DeckEndOf(ValeShared v, int deck, double x, double y) { throw Todo(); }
        public static bool DeckInward(ValeShared v, int deck, double x0, double y0, double x1, double y1) { throw Todo(); }
        public static bool DeckNear(ValeShared v, double x, double y, double r) { throw Todo(); }
        public static void DeckDrop(ValeShared v, World w, ref double x, ref double y) { throw Todo(); }
        public static int[] LinksOf(ValeShared v) { throw Todo(); }
        public static bool LineClear(ValeShared v, double x0, double y0, double x1, double y1) { throw Todo(); }
        public static void RasterInto(ValeShared v, byte[] grid) { throw Todo(); }
    }
}

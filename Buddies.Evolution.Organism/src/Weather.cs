using System;
namespace Buddies.Evolution.Organism
{

public static class Weather
{
    // Fractions as explicit UNIT vectors — identical on every platform;
    // no Math.Cos/Sin inside the sim.
    public static double DirX(int k)
    {
        // The mask wraps any index, negative included, onto the 16 compass points.
        return DIR_X[k & 15];
    }

    public static double DirY(int k)
    {
        return DIR_Y[k & 15];
    }

    /// <summary>
    /// Sixteen headings 22.5 degrees apart, written as constants so results match on every
    /// platform.
    /// </summary>
    private static readonly double[] DIR_X = new double[] { 1.0, 0.9238795325112867, 0.7071067811865476, 0.3826834323650898, 0.0, -0.3826834323650898, -0.7071067811865476, -0.9238795325112867, -1.0, -0.9238795325112867, -0.7071067811865476, -0.3826834323650898, 0.0, 0.3826834323650898, 0.7071067811865476, 0.9238795325112867 };

    private static readonly double[] DIR_Y = new double[] { 0.0, 0.3826834323650898, 0.7071067811865476, 0.9238795325112867, 1.0, 0.9238795325112867, 0.7071067811865476, 0.3826834323650898, 0.0, -0.3826834323650898, -0.7071067811865476, -0.9238795325112867, -1.0, -0.9238795325112867, -0.7071067811865476, -0.3826834323650898 };

    private static int Theme(ValeShared v)
    {
        WildsState w = v.Wilds;
        int t = w != null ? w.Theme : 0;
        // An out-of-range theme falls back to theme 0, so the table lookups below stay inside the
        // array.
        return (t < 0 || t > 4) ? 0 : t;
    }

    // Tick where spell index i begins (i >= 1): every 1200 ticks, jittered
    // by up to 400 either way. Spell 0 begins at tick 0.
    public static long SpellStart(ValeShared v, long i)
    {
        if (i <= 0) return 0L;
        // A value mod 801 minus 400 gives a jitter in -400..400.
        long jitter = (long)(Wilds.H(v, 2577u, (uint)i) % 801u) - 400L;
        return (i * 1200L) + jitter;
    }

    // Spell index containing tick — never negative, so spell 0 owns
    // every early tick and spell -1 can never be asked about.
    public static long SpellOf(ValeShared v, long tick)
    {
        if (tick < 0L) tick = 0L;
        long g = tick / 1200L;
        // Jitter can put a tick in the spell before or after its plain 1200-tick bucket; with
        // jitter at most 400 one step either way is enough.
        if (tick < SpellStart(v, g)) return g - 1L;
        if (tick >= SpellStart(v, g + 1L)) return g + 1L;
        return g;
    }

    // Weighted pick from the weights, excluding `skip` (-1: nothing).
    private static int Pick(int[] wts, uint h, int skip)
    {
        int total = 0;
        int k;
        for (k = 0; k < wts.Length; k++)
        {
            if (k == skip) continue;
            total += wts[k];
        }
        // When all weights are zero or skipped, kind 0 is returned, even if it was the skipped
        // one.
        if (total <= 0) return 0;
        int p = (int)(h % (uint)total);
        for (k = 0; k < wts.Length; k++)
        {
            if (k == skip) continue;
            p -= wts[k];
            if (p < 0) return k;
        }
        return 0;
    }

    // Year-biased pick: each kind's weight scaled by ITS disposition this
    // year; falls back to the plain Pick when nothing is left to weigh.
    private static int PickYear(int[] wts, long tick, uint h, int skip)
    {
        int total = 0;
        int k;
        for (k = 0; k < wts.Length; k++)
        {
            if (k == skip) continue;
            total += wts[k] * Climate.KindWeight(tick, k);
        }
        if (total <= 0) return Pick(wts, h, skip);
        int p = (int)(h % (uint)total);
        for (k = 0; k < wts.Length; k++)
        {
            if (k == skip) continue;
            p -= wts[k] * Climate.KindWeight(tick, k);
            if (p < 0) return k;
        }
        return 0;
    }

    // Weather only turns with the year when the wilds have a web.
    private static bool Yearly(ValeShared v)
    {
        return v.Wilds != null && v.Wilds.Web != null;
    }

    private static int Raw(ValeShared v, long i)
    {
        // Yearly picks weigh each kind by the climate at the spell's start tick, so one spell
        // keeps one kind.
        if (Yearly(v)) return PickYear(WildsTune.THEME_W[Theme(v)], SpellStart(v, i), Wilds.H(v, 2578u, (uint)i), -1);
        return Pick(WildsTune.THEME_W[Theme(v)], Wilds.H(v, 2578u, (uint)i), -1);
    }

    // The kind spell i roils: its own draw, never a back-to-back repeat.
    // Spell 0 takes no neighbour.
    public static int KindOf(ValeShared v, long i)
    {
        if (i < 0L) i = 0L;
        int k = Raw(v, i);
        // A clash is redrawn with a separate hash salt and the previous kind excluded; the redraw
        // does not look back again.
        if (i > 0L && k == Raw(v, i - 1L))
        {
            return Yearly(v)
                ? PickYear(WildsTune.THEME_W[Theme(v)], SpellStart(v, i), Wilds.H(v, 2579u, (uint)i), k)
                : Pick(WildsTune.THEME_W[Theme(v)], Wilds.H(v, 2579u, (uint)i), k);
        }
        return k;
    }

    // The weather at any round: the spells either side and how far through
    // the roil — pure from (seed, tick), so it replays to the frame. Spells
    // end at a jittered time, and the turn is linear across the last 150
    // bio units, so the wind arrives as weather rather than as a switch.
    public static WeatherNow At(ValeShared v, long tick)
    {
        WeatherNow w = new WeatherNow();
        if (v == null) return w;
        if (tick < 0L) tick = 0L;
        long si = SpellOf(v, tick);
        long a = SpellStart(v, si), b = SpellStart(v, si + 1L);
        int k = KindOf(v, si), k2 = KindOf(v, si + 1L);
        WildsState dev = v.Wilds;
        // A dev pin replaces both this spell and the next, so no blending happens while it holds.
        if (dev != null && dev.DevSpell >= 0)
        {
            k = dev.DevSpell;
            k2 = dev.DevSpell;
        }
        w.Kind = k;
        w.Next = k2;
        w.SpellIndex = si;
        w.SpellStart = a;
        w.SpellEnd = b;
        long turn = b - 150L;
        int bl = 0;
        if (tick >= turn)
        {
            // Example: 75 ticks into the last 150 gives a blend of 127.
            bl = (int)((tick - turn) * 255L / 150L);
            if (bl > 255) bl = 255;
        }
        w.Blend = bl;
        w.Wet = (WildsTune.KIND_WET[k] * (255 - bl) + WildsTune.KIND_WET[k2] * bl) / 255;
        w.Wind = (WildsTune.KIND_WIND[k] * (255 - bl) + WildsTune.KIND_WIND[k2] * bl) / 255;
        double f = bl / 255.0;
        w.TempOff = WildsTune.KIND_TEMP[k] + (WildsTune.KIND_TEMP[k2] - WildsTune.KIND_TEMP[k]) * f;
        int d0 = (int)Wilds.H(v, 2580u, (uint)si) & 15;
        int d1 = (int)Wilds.H(v, 2580u, (uint)(si + 1L)) & 15;
        bool yearly = Yearly(v);
        double x = DIR_X[d0] + (DIR_X[d1] - DIR_X[d0]) * f;
        double y = DIR_Y[d0] + (DIR_Y[d1] - DIR_Y[d0]) * f;
        // Opposite headings can cancel halfway through; the next spell's heading is used then.
        if (!World2D.Unit(x, y, out w.WindDx, out w.WindDy)) { w.WindDx = DIR_X[d1]; w.WindDy = DIR_Y[d1]; }
        // Climate folding is skipped while a dev spell is pinned.
        if (yearly && (dev == null || dev.DevSpell < 0)) Climate.Fold(v, tick, ref w);
        return w;
    }

    // The theme's word for a kind — its own weather the ledgers speak.
    public static string Word(int theme, int kind)
    {
        if (kind == 3 && theme == 4) return "glyph-storm";
        if (kind == 3 && theme == 1) return "glow-tide";
        if (kind == 6 && theme == 3) return "ash";
        if (kind == 6 && theme == 2) return "crystal snow";
        // Kinds outside 0..7 read as "?".
        return (kind < 0 || kind >= 8) ? "?" : WeatherKind.KEYS[kind];
    }
}
}

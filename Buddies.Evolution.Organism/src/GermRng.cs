/*
 * Deterministic hashing for germ events. SeedOf derives a per-vale seed, and H folds tick, route,
 * a, b, strain and salt through the SplitMix64 finalizer one input at a time, so each argument
 * changes the result.
 */
namespace Buddies.Evolution.Organism;

public static class GermRng
{
    private static ulong Mix(ulong z)
    {
        z += 11400714819323198485UL; z = (z ^ (z >> 30)) * 13787848793156543929UL; z = (z ^ (z >> 27)) * 10723151780598845931UL; return z ^ (z >> 31);
    }
    public static ulong SeedOf(string valeSeed) { return Mix(Rng.Fnv1a("germ:"+valeSeed)); }
    public static ulong H(ulong vs,long tick,int route,int a,int b,int strain,int salt)
    {
        // b is shifted left one bit before mixing.
        return Mix(Mix(Mix(Mix(Mix(Mix(vs^(ulong)tick)^(uint)route)^(uint)a)^((ulong)(uint)b<<1))^(uint)strain)^(uint)salt);
    }
}

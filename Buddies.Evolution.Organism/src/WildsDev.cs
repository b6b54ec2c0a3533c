using System;
namespace Buddies.Evolution.Organism
{

public static class WildsDev
{

    // Grow a world's wilds toward a settled state by the same code the live
    // round runs: ecoRounds eco rounds (capped at 20000), optionally one
    // weather held for every spell (forcedSpell 0..7; anything else is off),
    // then the stands, discovery latch, companion bond and finds are filled
    // in and the world is rebuilt.
    public static bool Grow(ValeShared v, int ecoRounds, int forcedSpell)
    {
        WildsState w = v != null ? v.Wilds : null;
        if (w == null) return false;
        // Any value outside 0..7 turns the pin off.
        w.DevSpell = (forcedSpell >= 0 && forcedSpell < 8) ? forcedSpell : -1;
        // NowTick -1 forces the next read to recompute the weather.
        w.NowTick = -1L;
        if (ecoRounds > 20000) ecoRounds = 20000;
        for (int t = 0; t < ecoRounds; t++) Wilds.DevEco(v, w);
        // One stand per family and stage: plant any that is missing, while
        // there is room for flora.
        for (int f = 0; f < 4; f++) for (int g = 0; g < 6; g++)
        {
            bool here = false;
            for (int i = 0; i < w.Flora.Count; i++)
                if (w.Flora[i].Fam == f && w.Flora[i].Stage == g) { here = true; break; }
            // The final argument, f*16+g, gives each family and stage its own value.
            if (!here && w.Flora.Count < WildsTune.MaxFlora(v)) Wilds.DevPlant(v, w, f, g, f * 16 + g);
        }
        // The discovery latch: every niche seen, every population at its cap.
        w.DevAll = true;
        for (int i = 0; i < 9; i++)
        {
            w.Pop[i] = WildsTune.POP_CAP[i];
            // Only newly seen niches get a discovery tick; earlier ones keep theirs.
            if ((w.SeenMask & (1 << i)) == 0) { w.SeenMask |= (1 << i); w.SeenAt[i] = v.Tick; }
        }
        w.AnchorsAt = -1L;
        // The first resident's companion bond and keepsake.
        if (v.Residents.Count > 0 && v.Residents[0] != null)
        {
            Sim me0 = v.Residents[0];
            WildsLife wz0 = me0.Wilds ?? (me0.Wilds = new WildsLife());
            bool has = false;
            for (int i = 0; i < w.Bonds.Count; i++)
                if (w.Bonds[i].Companion && w.Bonds[i].Seed == me0.GenomeSeed) has = true;
            // The companion bond is added once, and only while fewer than 16 bonds exist.
            if (!has && w.Bonds.Count < 16)
            {
                w.Bonds.Add(new CritterBond { S = 4, I = 0, Seed = me0.GenomeSeed,
                    Value = 200, Companion = true });
                wz0.CompanionS = 4;
            }
            if (me0.World != null) Wilds.DevKeepsake(v, w, me0);
        }
        Wilds.DevFinds(v, w);
        // The rebuild comes last, after every piece of state it reads has been filled in.
        World2DFoot.Rebuild(v);
        return true;
    }

    // Hold one weather kind (0..7) for every spell from now on; any other
    // value clears the pin and lets the year deal the weather again.
    public static void ForceSpell(ValeShared v, int kind)
    {
        WildsState w = v != null ? v.Wilds : null;
        if (w == null) return;
        w.DevSpell = (kind >= 0 && kind < 8) ? kind : -1;
        w.NowTick = -1L;
    }
}
}

using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Word meaning for a seeing mind: while a word is heard, it is tied to the bundle (the kind
    /// of thing) the eye refers to now, in the eye's bundle bank (MeanTok, MeanBundle, MeanW;
    /// -1 marks an empty slot). A pairing heard again grows toward 1; the same word's other
    /// pairings fade; a full bank gives up its weakest pairing.
    /// </summary>
    public static class MindMeaning
    {
        const float GROW = 0.1f, FADE = 0.98f;

        public static void Bind(Sim sim)
        {
            EyeLife E = sim.Eye;
            Attend at = sim.Attend;
            if (E == null || at == null) return;
            List<RingEntry> ring = BrainStep.HeardRing(sim);
            if (ring == null || ring.Count == 0) return;
            int bundle = at.Kind;
            if (bundle < 0) return;
            foreach (RingEntry e in ring)
            {
                if (e.Ttl <= 0) continue;
                int tok = e.Tok;
                int slot = -1, free = -1, weak = -1;
                for (int i = 0; i < E.MeanTok.Length; i++)
                {
                    if (E.MeanTok[i] < 0) { if (free < 0) free = i; continue; }
                    if (E.MeanTok[i] != tok) continue;
                    if (E.MeanBundle[i] == bundle) slot = i;
                    else E.MeanW[i] *= FADE;
                }
                if (slot < 0)
                {
                    if (free >= 0) slot = free;
                    else
                    {
                        for (int i = 0; i < E.MeanW.Length; i++) if (weak < 0 || E.MeanW[i] < E.MeanW[weak]) weak = i;
                        slot = weak;
                    }
                    E.MeanTok[slot] = tok; E.MeanBundle[slot] = bundle; E.MeanW[slot] = 0;
                }
                E.MeanW[slot] += GROW * (1 - E.MeanW[slot]);
            }
        }
    }
}


namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The brain: what makes the beasts look like beasts.
    ///
    /// Eight senses, plus a slowly following trace of them kept on the body, are weighed by the
    /// creature's own genes — each weight is a gene value centred on 128 — into scores for four
    /// routes: flee, feed, mate and rest. The loudest positive score wins.
    /// </summary>
    public static class WildBrain
    {
        public const int IN_HUNGER = 0, IN_DANGER = 1, IN_FOOD = 2, IN_MATE = 3,
                         IN_TIME = 4, IN_COLD = 5, IN_CROWD = 6, IN_TIRED = 7, N_IN = 8;
        public const int OUT_FLEE = 0, OUT_FEED = 1, OUT_MATE = 2, OUT_REST = 3, N_OUT = 4;

        /// <summary>The mean of the body's stored trace for input i; the input itself when there
        /// is no trace.</summary>
        private static int Trace(WildAnimal a, int i, int[] inp)
        {
            var t = a.Neu;
            // Without a trace, the raw input stands in, so that weight reads the sense twice.
            if (t == null || t.Length == 0) return inp[i];
            int sum = 0, n = 0;
            // The trace is laid out as bands of N_IN, so slot i of every band is averaged
            // together.
            for (int k = i; k < t.Length; k += N_IN) { sum += t[k]; n++; }
            return n != 0 ? sum / n : inp[i];
        }

        /// <summary>The weight at k: the gene read at locus 56 + k, signed around 128.</summary>
        private static int W(WildGenome g, int k) { return g.P(56 + k) - 128; }

        /// <summary>Updates the trace, fills <paramref name="scores"/> with the four route scores
        /// and returns 1 + the winning route, or 0 when no route scores above zero.</summary>
        public static int Think(WildAnimal a, int[] inp, int[] scores)
        {
            var t = a.Neu;
            if (t != null)
                for (int i = 0; i < t.Length; i++)
                    t[i] += (inp[i % N_IN] - t[i]) >> (1 + i / N_IN > 6 ? 6 : 1 + i / N_IN);

            var g = a.Gen;
            int thirst = 255 - inp[IN_TIME], full = 255 - inp[IN_HUNGER];
            // Each weight runs from -128 to 127 and each input up to 255, so a score stays within
            // roughly 6·128·255, well inside an int. The final term, weighted against a constant
            // 255, acts as a per-gene bias.
            int flee = W(g, 0) * inp[IN_DANGER] + W(g, 1) * Trace(a, IN_DANGER, inp) + W(g, 2) * inp[IN_HUNGER]
                     + W(g, 3) * thirst + W(g, 4) * inp[IN_CROWD] + W(g, 5) * 255;
            int feed = W(g, 6) * inp[IN_HUNGER] + W(g, 7) * inp[IN_FOOD] + W(g, 8) * inp[IN_DANGER]
                     + W(g, 9) * Trace(a, IN_HUNGER, inp) + W(g, 10) * inp[IN_TIME] + W(g, 11) * 255;
            int mate = W(g, 12) * inp[IN_MATE] + W(g, 13) * full + W(g, 14) * inp[IN_DANGER]
                     + W(g, 15) * inp[IN_TIME] + W(g, 16) * inp[IN_CROWD] + W(g, 17) * 255;
            int rest = W(g, 18) * inp[IN_TIRED] + W(g, 19) * inp[IN_COLD] + W(g, 20) * thirst
                     + W(g, 21) * inp[IN_DANGER] + W(g, 22) * inp[IN_HUNGER] + W(g, 23) * 255;

            if (scores != null && scores.Length >= N_OUT)
            {
                scores[OUT_FLEE] = flee; scores[OUT_FEED] = feed;
                scores[OUT_MATE] = mate; scores[OUT_REST] = rest;
            }

            int best = 0, w = 0;
            // Each route must strictly beat both zero and every earlier route. Ties go to the
            // earlier route in the order flee, feed, mate, rest.
            if (flee > w) { w = flee; best = 1 + OUT_FLEE; }
            if (feed > w) { w = feed; best = 1 + OUT_FEED; }
            if (mate > w) { w = mate; best = 1 + OUT_MATE; }
            if (rest > w) { best = 1 + OUT_REST; }
            return best;
        }
    }
}

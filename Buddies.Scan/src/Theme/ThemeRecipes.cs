/*
 * Builds a fixed table of synth sound recipes, keyed by string id, and serves lookups from it.
 * `Get` and `All` share one lazily built dictionary: the first call to either runs `Build`, and
 * later calls reuse that instance. `Build` writes every recipe through two helpers. `Rc` wraps an
 * id, bus index, level, variant count, step count and a list of gestures into a `Recipe`. `N`
 * fills one `Gesture`, using defaults for every trailing parameter it is not given. Recipes are
 * grouped under four bus indices, and each group is appended to one list before being copied into
 * the dictionary.
 */
using System.Collections.Generic;

namespace Buddies.Scan.Theme
{
    /// <summary>
    /// Synth recipes keyed by sound id. Each recipe names its output bus,
    /// level, variant and step counts, and the timed gestures it plays.
    /// </summary>
    public static class ThemeRecipes
    {
        private const int T = 0, A = 1, B = 2, R = 3, G = 4;

        /// <summary>
        /// Bus indices passed as the second argument of `Rc`. The grouping comments in `Build`
        /// follow these names, but each recipe's bus comes from this argument, not from the group
        /// it sits in.
        /// </summary>
        private const int UI = 0, FX = 1, BAT = 2, VALE = 3;

        /// <summary>
        /// Cache for the table. It stays null until the first call to `All`, then holds the
        /// dictionary that `Build` returned for the rest of the process.
        /// </summary>
        private static Dictionary<string, Recipe> _all;

        /// <summary>
        /// Returns null both for a null id and for an id not in the table. The null check runs
        /// first because `Dictionary.TryGetValue` throws on a null key.
        /// </summary>
        public static Recipe Get(string id)
        {
            return id != null && All().TryGetValue(id, out Recipe r) ? r : null;
        }

        /// <summary>
        /// Returns the shared dictionary itself, not a copy, so a caller that adds or replaces an
        /// entry changes what every later `Get` sees.
        /// </summary>
        public static Dictionary<string, Recipe> All()
        {
            return _all ?? (_all = Build());
        }

        /// <summary>
        /// The parameters are positional with defaults, so callers in `Build` only write up to the
        /// last value they change. For example, `N(1, 0, 28, 3, 1, -12)` sets only the gain. To
        /// reach a later argument such as `rep`, every earlier optional must be restated with its
        /// default: `N(0, 0, 85, 1, 0, 0, 0, 1, 1, 0, 0.3, 2, 115)` repeats gain 0, glide 0, sweep
        /// 1, q 1, pan 0 and swell 0.3 just to set rep 2 and repMs 115.
        /// </summary>
        private static Gesture N(int role, double at, double dur, int deg, int oct,
            double gain = 0, double glide = 0, double sweep = 1, double q = 1, double pan = 0,
            double swell = 0.3, int rep = 1, double repMs = 60, int repStep = 0, double repFade = 0)
        {
            return new Gesture
            {
                Role = role, At = at, Dur = dur, Degree = deg, Octave = oct,
                Gain = gain, Glide = glide, Sweep = sweep, Q = q, Pan = pan,
                Swell = swell, Rep = rep, RepMs = repMs, RepStep = repStep,
                RepFade = repFade
            };
        }

        /// <summary>
        /// The `params` array is stored as the recipe's gesture list, in call order. A recipe can
        /// therefore carry any number of gestures, from one (`tap`) up to seven (`victory`).
        /// </summary>
        private static Recipe Rc(string id, int bus, double level, int variants, int steps, params Gesture[] g)
        {
            return new Recipe { Id = id, Bus = bus, Level = level, Variants = variants, Steps = steps, G = g };
        }

        private static Dictionary<string, Recipe> Build()
        {
            // Default variant count, used by most recipes. Recipes that want three variants pass
            // the literal 3 instead.
            var v = 1;
            var core = new List<Recipe>();

            // ---- UI
            core.Add(Rc("tap", UI, -2.0, v, 0, N(0, 0, 40, 3, 1)));
            // Both gestures start at 0, so they begin together. The second sets only the sixth
            // argument, giving it gain -12 against the first's default 0.
            core.Add(Rc("click", UI, 0.0, v, 0, N(0, 0, 50, 0, 1), N(1, 0, 28, 3, 1, -12)));
            core.Add(Rc("hover", UI, -9.0, v, 0, N(0, 0, 24, 3, 2)));
            // To reach sweep, the eighth argument, gain and glide are written out as 0. Only the
            // sweep changes, here to 2.5.
            core.Add(Rc("swipe", UI, -2.0, v, 0, N(3, 0, 120, 3, 1, 0, 0, 2.5)));
            core.Add(Rc("back", UI, -1.0, v, 0, N(0, 0, 55, 3, 1), N(0, 45, 95, 0, 1, -2)));
            core.Add(Rc("toggle", UI, -1.0, v, 0, N(0, 0, 38, 2, 1), N(0, 32, 55, 3, 1)));
            // Two role-0 gestures share start 0, duration 85 and repeat settings (rep 2, every
            // 115). They differ only in degree, 1 versus 0. A third gesture of role 4 at octave -1
            // and gain -16 sounds under them.
            core.Add(Rc("error", UI, -1.0, v, 0, N(0, 0, 85, 1, 0, 0, 0, 1, 1, 0, 0.3, 2, 115), N(0, 0, 85, 0, 0, 0, 0, 1, 1, 0, 0.3, 2, 115), N(4, 0, 50, 0, -1, -16)));
            core.Add(Rc("confirm", UI, 0.0, v, 0, N(0, 0, 65, 0, 1), N(0, 55, 120, 3, 1), N(1, 55, 90, 3, 1, -9)));
            // One of the few recipes with a nonzero step count (8). `partlock` and `vale.heart`
            // also use 8; `guide.beat` and `vale.praise` use 6. Every other recipe passes 0.
            core.Add(Rc("coin", UI, 0.0, v, 8, N(1, 0, 150, 0, 1), N(0, 28, 110, 3, 1, -4)));
            // The first gesture repeats five times, 45 apart, with repStep 1. The second, at
            // octave 0 and gain -8, runs 200 from the same start.
            core.Add(Rc("coins", UI, 1.0, v, 0, N(1, 0, 130, 0, 1, 0, 0, 1, 1, 0, 0.3, 5, 45, 1), N(0, 0, 200, 0, 0, -8)));
            core.Add(Rc("equip", UI, 0.0, v, 0, N(0, 0, 60, 0, 1), N(0, 50, 60, 2, 1), N(1, 100, 180, 3, 1, -4)));
            core.Add(Rc("fav", UI, -1.0, v, 0, N(1, 0, 180, 5, 1), N(0, 40, 120, 3, 1, -6)));
            core.Add(Rc("deal", UI, -3.0, v, 0, N(3, 0, 60, 3, 2, 0, 0, 0.6, 2), N(2, 20, 60, 3, 2, -10)));
            core.Add(Rc("swish", UI, -2.0, v, 0, N(3, 0, 110, 2, 1, 0, 0, 2.2, 1, 0, 0.5)));
            core.Add(Rc("settle", UI, -3.0, v, 0, N(2, 0, 90, 2, 1, -2), N(0, 0, 60, 0, 0, -12)));
            core.Add(Rc("flip", UI, -2.0, v, 0, N(3, 0, 95, 2, 1, 0, 0, 1.8, 1.5), N(0, 55, 50, 3, 1, -10)));
            core.Add(Rc("nav", UI, -2.0, v, 0, N(0, 0, 45, 0, 1), N(0, 35, 45, 3, 1, -4)));
            core.Add(Rc("fan", UI, -1.0, v, 0, N(3, 0, 160, 2, 1, 0, 0, 2), N(0, 40, 50, 0, 1, -6, 0, 1, 1, 0, 0.3, 3, 40, 1)));
            core.Add(Rc("swap", UI, -2.0, v, 0, N(3, 0, 90, 3, 1, 0, 0, 0.5), N(3, 90, 90, 2, 1, 0, 0, 2)));
            core.Add(Rc("tick", UI, -10.0, v, 0, N(0, 0, 18, 3, 2)));
            core.Add(Rc("model", UI, -1.0, v, 0, N(3, 0, 240, 0, 0, 0, 0, 3, 1, 0, 0.6), N(1, 150, 200, 3, 1, -6)));
            // repFade is the last parameter of `N`, so setting it to 1.0 requires all fourteen
            // arguments before it. Those include rep 6, repMs 50 and repStep 1.
            core.Add(Rc("print", UI, -2.0, v, 0, N(0, 0, 40, 0, 1, 0, 0, 1, 1, 0, 0.3, 6, 50, 1, 1.0), N(3, 0, 400, 3, 1, -8, 0, 2, 1, 0, 0.5)));
            // Listed among the UI recipes but passes `BAT` as its bus, so it is routed with the
            // battle group.
            core.Add(Rc("status", BAT, -2.0, v, 0, N(0, 0, 90, 2, 0), N(0, 60, 120, 1, 0, -3)));
            core.Add(Rc("nav.open", UI, -1.0, v, 0, N(3, 0, 220, 0, 1, -2, 0, 3, 1, 0, 0.5), N(0, 60, 60, 0, 1, -5, 0, 1, 1, 0, 0.3, 3, 40, 2)));
            // repStep may be negative. Here the first gesture repeats twice, 45 apart, with
            // repStep -2, whereas `nav.open` above uses +2.
            core.Add(Rc("nav.close", UI, -3.0, v, 0, N(0, 0, 50, 3, 1, -4, 0, 1, 1, 0, 0.3, 2, 45, -2), N(3, 0, 140, 3, 1, -4, 0, 0.4, 1, 0, 0.3)));
            core.Add(Rc("nav.go", UI, 0.0, v, 0, N(0, 0, 60, 3, 1), N(1, 40, 120, 0, 2, -6)));
            core.Add(Rc("sheet.open", UI, -3.0, v, 0, N(3, 0, 170, 0, 1, 0, 0, 3), N(0, 110, 70, 3, 1, -9)));
            core.Add(Rc("sheet.close", UI, -4.0, v, 0, N(3, 0, 150, 3, 1, 0, 0, 0.35), N(0, 90, 65, 0, 1, -10)));
            core.Add(Rc("card.open", UI, 0.0, v, 0, N(3, 0, 260, 2, 1, 0, 0, 2.5, 1, 0, 0.5), N(1, 150, 200, 3, 1, -6), N(0, 150, 160, 0, 0, -6)));
            core.Add(Rc("deck.tick", UI, -12.0, v, 0, N(0, 0, 14, 4, 2)));
            core.Add(Rc("card.page", UI, -5.0, v, 0, N(3, 0, 110, 2, 1, 0, 0, 2, 1.3, 0, 0.4), N(0, 60, 45, 3, 1, -12)));
            core.Add(Rc("card.bump", UI, -7.0, v, 0, N(2, 0, 60, 0, 1, -2), N(0, 0, 40, 0, 0, -10)));
            core.Add(Rc("card.expand", UI, -3.0, v, 0, N(3, 0, 200, 0, 1, 0, 0, 2.5, 1, 0, 0.5), N(0, 120, 80, 3, 1, -8)));
            core.Add(Rc("card.grab", UI, -8.0, v, 0, N(3, 0, 50, 3, 2, 0, 0, 1.5, 2)));
            core.Add(Rc("card.fling", UI, -4.0, v, 0, N(3, 0, 140, 2, 1, 0, 0, 2.5, 1, 0, 0.35)));
            core.Add(Rc("card.land", UI, -5.0, v, 0, N(2, 0, 70, 3, 1, -4), N(3, 0, 50, 4, 2, -8, 0, 0.5, 2)));
            core.Add(Rc("card.edge", UI, -10.0, v, 0, N(0, 0, 16, 4, 2), N(3, 0, 30, 4, 2, -10, 0, 1.5)));
            core.Add(Rc("panel.open", UI, -4.0, v, 0, N(3, 0, 150, 0, 1, 0, 0, 2.6), N(0, 90, 60, 3, 1, -9)));
            core.Add(Rc("guide.beat", UI, -4.0, v, 6, N(2, 0, 90, 0, 0, -3), N(0, 0, 60, 0, 0, -10)));
            // The repeating role-0 gesture and the long role-3 gesture both start at 0. The role-1
            // and role-2 gestures wait until 240 and then run 500 and 300.
            core.Add(Rc("guide.bound", UI, 1.0, v, 0, N(0, 0, 120, 0, 1, 0, 0, 1, 1, 0, 0.3, 4, 60, 1), N(1, 240, 500, 5, 1, -2), N(2, 240, 300, 0, 0, -4), N(3, 0, 300, 0, 0, -6, 0, 4, 1, 0, 0.9)));
            core.Add(Rc("guide.step", UI, -3.0, v, 0, N(0, 0, 60, 3, 1), N(1, 40, 120, 5, 1, -8)));
            core.Add(Rc("guide.hold", UI, -6.0, v, 0, N(0, 0, 70, 1, 0), N(0, 0, 70, 0, 0)));

            // ---- FX
            core.Add(Rc("boot.static", FX, -4.0, v, 0, N(4, 0, 1300, 0, 1, 0, 0, 1, 0.5, 0, 0.4), N(3, 0, 1300, 3, 1, -6, 0, 1.5, 1, 0, 0.6)));
            // Start times 0, 70 and 140 put the gestures in order. The last two both begin at 140:
            // a role-1 gesture at degree 5 lasting 500 and a role-2 gesture at octave 0 lasting
            // 200.
            core.Add(Rc("boot.lock", FX, 0.0, v, 0, N(0, 0, 80, 0, 1), N(0, 70, 80, 3, 1), N(1, 140, 500, 5, 1, -2), N(2, 140, 200, 0, 0, -6)));
            core.Add(Rc("boot.glide", FX, -4.0, v, 0, N(3, 0, 300, 2, 1, 0, 0, 2.5, 1, 0, 0.5), N(0, 150, 150, 5, 1, -10)));
            core.Add(Rc("boot.init", FX, 0.0, v, 0, N(3, 0, 350, 0, 0, -2, 0, 4, 1, 0, 0.8), N(0, 250, 120, 0, 1, 0, 0, 1, 1, 0, 0.3, 3, 70, 2), N(1, 400, 400, 5, 1, -3), N(2, 400, 200, 0, 0, -6)));
            // Glide is the seventh argument. Here it is -12 on the first gesture, with gain left
            // at 0.
            core.Add(Rc("boot.off", FX, -3.0, v, 0, N(0, 0, 120, 5, 0, 0, -12), N(3, 0, 300, 3, 1, -6, 0, 0.25)));
            core.Add(Rc("scantick", FX, -9.0, v, 0, N(0, 0, 20, 3, 2)));
            core.Add(Rc("target", FX, -3.0, v, 0, N(0, 0, 50, 3, 2), N(0, 70, 50, 3, 2, -3)));
            core.Add(Rc("lock", FX, -1.0, v, 0, N(0, 0, 60, 0, 1), N(2, 0, 70, 3, 1, -6), N(1, 30, 120, 3, 1, -6)));
            core.Add(Rc("sift", FX, -4.0, v, 0, N(3, 0, 180, 4, 2, -2, 0, 0.6, 1.5), N(4, 0, 180, 4, 2, -12, 0, 1, 1, 0, 0.3, 3, 50)));
            core.Add(Rc("partlock", FX, 0.0, v, 8, N(0, 0, 70, 0, 1), N(1, 40, 140, 3, 1)));
            core.Add(Rc("phasestart", FX, 0.0, v, 0, N(3, 0, 300, 0, 0, 0, 0, 3, 1, 0, 0.7), N(0, 220, 140, 0, 1), N(0, 220, 140, 3, 1, -3)));
            // At level 1.0, this is among the louder FX recipes. Its four gestures all start at 0,
            // and the last adds glide -5 at gain -6.
            core.Add(Rc("breach", FX, 1.0, v, 0, N(2, 0, 400, 0, -1, 2), N(4, 0, 250, 0, 0, -2), N(3, 0, 500, 0, 0, -4, 0, 0.3), N(0, 0, 300, 0, 0, -6, -5)));
            core.Add(Rc("reveal", FX, 1.0, v, 0, N(3, 0, 600, 0, 0, -2, 0, 4, 1, 0, 0.8), N(0, 250, 160, 0, 1, 0, 0, 1, 1, 0, 0.3, 6, 65, 1), N(1, 600, 500, 3, 2, -2), N(2, 600, 300, 0, 0, -6)));
            core.Add(Rc("secure", FX, 1.0, v, 0, N(0, 0, 90, 0, 1), N(0, 70, 90, 2, 1), N(0, 140, 90, 3, 1), N(1, 210, 500, 5, 1, -2), N(2, 210, 200, 0, 0, -6)));

            // ---- BAT
            core.Add(Rc("move_basic", BAT, -2.0, 3, 0, N(3, 0, 140, 3, 1, 0, 0, 2.2, 1.2, 0, 0.5), N(0, 0, 60, 0, 0, -14)));
            core.Add(Rc("move_heavy", BAT, -1.0, 3, 0, N(3, 0, 220, 0, 0, 0, 0, 2, 1, 0, 0.55), N(2, 150, 140, 0, 0, -6), N(0, 0, 90, 0, -1, -12)));
            core.Add(Rc("move_tactic", BAT, -2.0, 3, 0, N(3, 0, 130, 4, 1, 0, 0, 2.4, 1.4, 0, 0.5), N(0, 0, 50, 3, 1, -10, 0, 1, 1, 0, 0.3, 2, 40, 2)));
            core.Add(Rc("move_ult", BAT, 2.0, v, 0, N(3, 0, 700, 0, -1, -2, 0, 5, 1, 0, 0.9), N(0, 300, 200, 0, 0, -4, 0, 1, 1, 0, 0.3, 4, 80, 1), N(2, 700, 300, 0, 0, -2), N(4, 700, 200, 0, 0, -4)));
            core.Add(Rc("hit", BAT, 0.0, 3, 0, N(2, 0, 160, 0, 0), N(4, 0, 60, 2, 2, -5), N(0, 0, 80, 0, -1, -13)));
            // Level 3.0 ties with `ko` as the highest in the table. The role-1 gesture repeats
            // three times, 30 apart, with repStep 2, starting at 30.
            core.Add(Rc("crit", BAT, 3.0, v, 0, N(2, 0, 260, 0, 0, 2), N(4, 0, 140, 0, 1), N(1, 30, 200, 3, 1, -4, 0, 1, 1, 0, 0.3, 3, 30, 2), N(3, 0, 300, 0, 0, -8, 0, 0.3)));
            core.Add(Rc("guard", BAT, -1.0, v, 0, N(3, 0, 260, 3, 0, -2, 0, 2, 2, 0, 0.6), N(0, 80, 200, 3, 0, -6, 2), N(1, 80, 200, 3, 1, -10)));
            core.Add(Rc("heal", BAT, 0.0, v, 0, N(0, 0, 200, 0, 1, 0, 0, 1, 1, 0, 0.3, 4, 60, 1), N(1, 240, 400, 5, 1, -4), N(3, 0, 500, 3, 2, -12, 0, 1.5, 1, 0, 0.5)));
            core.Add(Rc("catalyst", BAT, 0.0, v, 0, N(3, 0, 400, 0, 0, -2, 0, 3.5, 1, 0, 0.85), N(0, 100, 60, 0, 1, -6, 0, 1, 1, 0, 0.3, 5, 50, 1)));
            core.Add(Rc("block", BAT, -1.0, 3, 0, N(2, 0, 110, 3, 1, -2), N(4, 0, 80, 3, 2, -3), N(1, 0, 120, 3, 1, -12)));
            core.Add(Rc("ko", BAT, 3.0, v, 0, N(2, 0, 500, 0, -1, 2), N(4, 0, 220, 0, 0, -2), N(0, 80, 220, 3, 0, -6, 0, 1, 1, 0, 0.3, 3, 120, -1), N(2, 450, 300, 0, 0, -2)));
            // Seven gestures. Three role-0 gestures start at 0, 110 and 220, then four more all
            // start at 340 with durations from 400 to 900.
            core.Add(Rc("victory", BAT, 2.0, v, 0, N(0, 0, 140, 0, 1), N(0, 110, 140, 2, 1), N(0, 220, 140, 3, 1), N(0, 340, 700, 5, 1, -2), N(0, 340, 700, 3, 1, -3), N(1, 340, 900, 5, 1, -3), N(2, 340, 400, 0, 0, -6)));
            core.Add(Rc("defeat", BAT, 1.0, v, 0, N(0, 0, 220, 3, 0), N(0, 200, 220, 2, 0, -1), N(0, 400, 600, 0, 0, -2, -1), N(2, 400, 300, 0, -1, -6), N(3, 400, 600, 0, 0, -12, 0, 0.3)));
            core.Add(Rc("arena.release", BAT, -5.0, 3, 0, N(3, 0, 90, 3, 1, 0, 0, 2.5, 1.4, 0, 0.2)));
            core.Add(Rc("arena.ult.cutin", BAT, 1.0, v, 0, N(3, 0, 500, 0, 0, -2, 0, 4, 1, 0, 0.9), N(0, 300, 80, 0, 1, 0, 0, 1, 1, 0, 0.3, 3, 50, 2), N(1, 450, 300, 5, 1, -4)));
            core.Add(Rc("arena.round.won", BAT, 0.0, v, 0, N(0, 0, 100, 0, 1), N(0, 90, 100, 2, 1), N(1, 180, 350, 3, 1, -2)));
            core.Add(Rc("arena.round.lost", BAT, -1.0, v, 0, N(0, 0, 140, 3, 0), N(0, 130, 260, 1, 0, -2, -1)));
            core.Add(Rc("arena.round.draw", BAT, -2.0, v, 0, N(0, 0, 140, 3, 0), N(0, 130, 200, 3, 0, -3)));
            core.Add(Rc("arena.cast.thermal", BAT, -1.0, 3, 0, N(4, 0, 260, 0, 1, -2, 0, 1.5, 0.8), N(3, 0, 260, 2, 0, -3, 0, 2.5, 1, 0, 0.3), N(2, 0, 120, 0, 0, -8)));
            // The role-4 gesture repeats four times, 35 apart, with q 3 and swell 0.1. The role-0
            // gesture uses glide +7, while `arena.impact.volt` below uses -7.
            core.Add(Rc("arena.cast.volt", BAT, -1.0, 3, 0, N(4, 0, 180, 3, 2, -2, 0, 1, 3, 0, 0.1, 4, 35), N(0, 0, 160, 3, 1, -8, 7)));
            core.Add(Rc("arena.cast.cryo", BAT, -1.0, 3, 0, N(1, 0, 200, 5, 1, -3, 0, 1, 1, 0, 0.3, 3, 35, 1), N(3, 0, 220, 4, 2, -4, 0, 0.5, 2.5), N(0, 0, 160, 3, 2, -10)));
            // Sets rep 5, repMs 55, repStep 0 and repFade 1.0, so every optional argument is
            // written out. The companion impact recipe uses rep 3 and repFade 2.
            core.Add(Rc("arena.cast.corrosive", BAT, -1.0, 3, 0, N(4, 0, 300, 0, 0, -3, 0, 0.7, 4, 0, 0.3, 5, 55, 0, 1.0), N(0, 0, 250, 0, -1, -8, -3)));
            core.Add(Rc("arena.cast.void", BAT, -1.0, 3, 0, N(3, 0, 450, 0, -1, -1, 0, 0.25, 1.5, 0, 0.85), N(0, 0, 400, 0, -1, -6, -5), N(2, 400, 200, 0, -1, -6)));
            core.Add(Rc("arena.cast.plasma", BAT, -1.0, 3, 0, N(0, 0, 220, 5, 1, -2, -12), N(1, 0, 180, 5, 1, -6, -12), N(3, 0, 200, 3, 2, -8, 0, 0.5)));
            core.Add(Rc("arena.cast.kinetic", BAT, -1.0, 3, 0, N(3, 0, 160, 0, 0, -2, 0, 1.8, 0.8, 0, 0.5), N(2, 120, 140, 0, 0, -4)));
            core.Add(Rc("arena.impact.thermal", BAT, -3.0, 3, 0, N(4, 0, 180, 0, 1, -2, 0, 0.6, 0.8), N(2, 0, 120, 0, 0, -4)));
            core.Add(Rc("arena.impact.volt", BAT, -3.0, 3, 0, N(4, 0, 120, 3, 2, -2, 0, 1, 3, 0, 0.3, 3, 30), N(0, 0, 90, 3, 1, -8, -7)));
            core.Add(Rc("arena.impact.cryo", BAT, -3.0, 3, 0, N(1, 0, 160, 5, 1, -2, 0, 1, 1, 0, 0.3, 2, 30, 1), N(4, 0, 90, 4, 2, -6, 0, 1, 3)));
            core.Add(Rc("arena.impact.corrosive", BAT, -3.0, 3, 0, N(4, 0, 220, 0, 0, -2, 0, 0.6, 4, 0, 0.3, 3, 50, 0, 2)));
            core.Add(Rc("arena.impact.void", BAT, -3.0, 3, 0, N(2, 0, 200, 0, -1, -2), N(3, 0, 250, 0, -1, -6, 0, 0.3)));
            core.Add(Rc("arena.impact.plasma", BAT, -3.0, 3, 0, N(1, 0, 140, 3, 1, -3, -7), N(4, 0, 80, 3, 2, -6)));
            core.Add(Rc("arena.impact.kinetic", BAT, -3.0, 3, 0, N(2, 0, 140, 0, 0), N(4, 0, 60, 0, 1, -6)));

            // ---- VALE
            core.Add(Rc("vale.select", VALE, -4.0, v, 0, N(0, 0, 40, 3, 1, -2), N(2, 0, 40, 3, 2, -14)));
            core.Add(Rc("vale.focus", VALE, -12.0, v, 0, N(0, 0, 20, 4, 2)));
            // A single gesture with sweep 0.7, q 0.6 and swell 0.4, and three variants.
            core.Add(Rc("vale.pet", VALE, -2.0, 3, 0, N(3, 0, 220, 3, 2, 0, 0, 0.7, 0.6, 0, 0.4)));
            core.Add(Rc("vale.heart", VALE, -1.0, v, 8, N(1, 0, 220, 3, 1), N(0, 50, 160, 2, 1, -6)));
            core.Add(Rc("vale.chip", VALE, -5.0, v, 0, N(0, 0, 35, 3, 1)));
            core.Add(Rc("vale.lift", VALE, -1.0, 3, 0, N(3, 0, 200, 2, 1, -2, 0, 2, 1, 0, 0.4), N(0, 0, 120, 0, 0, -8, 5)));
            core.Add(Rc("vale.lift.fright", VALE, -1.0, v, 0, N(0, 0, 80, 1, 1, -2, 0, 1, 1, 0, 0.3, 2, 70), N(3, 0, 160, 2, 1, -6, 0, 2.5)));
            core.Add(Rc("vale.setdown", VALE, -1.0, 3, 0, N(2, 0, 120, 2, 1, -2), N(0, 0, 80, 0, 0, -10)));
            core.Add(Rc("vale.take", VALE, -3.0, 3, 0, N(3, 0, 90, 3, 1, -2, 0, 1.8, 1.4), N(0, 30, 60, 2, 1, -6)));
            core.Add(Rc("vale.drop", VALE, -3.0, 3, 0, N(2, 0, 90, 3, 1, -2), N(3, 0, 60, 3, 1, -8, 0, 0.6)));
            core.Add(Rc("vale.give", VALE, -1.0, v, 0, N(0, 0, 90, 0, 1), N(1, 60, 200, 3, 1, -3)));
            // Both gestures repeat three times, 110 apart, from start 0. Only the first sets
            // repFade 1; the second keeps the default 0 and plays at gain -8.
            core.Add(Rc("vale.eat", VALE, -2.0, 3, 0, N(4, 0, 60, 3, 1, -2, 0, 1, 1.2, 0, 0.3, 3, 110, 0, 1), N(2, 0, 60, 3, 1, -8, 0, 1, 1, 0, 0.3, 3, 110)));
            core.Add(Rc("vale.praise", VALE, 0.0, v, 6, N(0, 0, 140, 0, 1, 0, 0, 1, 1, 0, 0.3, 3, 70, 1), N(1, 140, 300, 3, 1, -6)));
            core.Add(Rc("vale.speak", VALE, -4.0, 3, 0, N(0, 0, 60, 2, 1, -2, 2), N(0, 60, 80, 3, 1, -4)));
            core.Add(Rc("vale.dispense", VALE, -2.0, v, 0, N(1, 0, 140, 0, 1), N(2, 0, 80, 2, 1, -6), N(4, 30, 60, 3, 2, -10)));
            core.Add(Rc("vale.lock", VALE, -3.0, v, 0, N(0, 0, 60, 0, 1), N(2, 0, 70, 3, 1, -6)));
            core.Add(Rc("vale.unlock", VALE, -4.0, v, 0, N(0, 0, 40, 2, 1), N(0, 30, 50, 3, 1)));
            // Same pattern as `error`: two role-0 gestures at degrees 1 and 0, both repeated
            // twice. Here the interval is 100 instead of 115, and there is no third gesture.
            core.Add(Rc("vale.refuse", VALE, -4.0, v, 0, N(0, 0, 80, 1, 0, 0, 0, 1, 1, 0, 0.3, 2, 100), N(0, 0, 80, 0, 0, 0, 0, 1, 1, 0, 0.3, 2, 100)));
            core.Add(Rc("vale.landmark", VALE, -5.0, v, 0, N(1, 0, 240, 3, 1, -2), N(0, 80, 180, 5, 1, -8)));
            core.Add(Rc("vale.lesson", VALE, -7.0, v, 0, N(1, 0, 200, 5, 1, -2), N(0, 60, 140, 3, 2, -8)));
            core.Add(Rc("vale.sheet", VALE, -5.0, v, 0, N(3, 0, 170, 0, 1, 0, 0, 2.6), N(0, 110, 60, 3, 1, -10)));
            core.Add(Rc("vale.sheet.close", VALE, -6.0, v, 0, N(3, 0, 150, 3, 1, 0, 0, 0.38), N(0, 90, 60, 0, 1, -10)));
            core.Add(Rc("vale.speed", VALE, -4.0, v, 0, N(0, 0, 40, 2, 1), N(0, 35, 50, 3, 1)));
            // The role-0 gestures start at 0 and 300. The second runs 600 with glide -2. The
            // role-3 gesture underneath spans 900 at octave -1 and gain -10.
            core.Add(Rc("vale.death", VALE, -1.0, v, 0, N(0, 0, 400, 3, 0, -2), N(0, 300, 600, 1, 0, -3, -2), N(3, 0, 900, 0, -1, -10, 0, 0.3, 1, 0, 0.5)));
            core.Add(Rc("vale.rebirth", VALE, 0.0, v, 0, N(3, 0, 500, 0, 0, -2, 0, 4, 1, 0, 0.8), N(0, 300, 140, 0, 1, 0, 0, 1, 1, 0, 0.3, 4, 70, 1), N(1, 580, 500, 5, 1, -3)));
            core.Add(Rc("wilds.dig", VALE, -4.0, 3, 0, N(4, 0, 90, 0, 0, -2, 0, 0.7, 0.7, 0, 0.3, 2, 120)));
            core.Add(Rc("wilds.splash", VALE, -4.0, 3, 0, N(3, 0, 180, 4, 1, 0, 0, 0.4, 0.9, 0, 0.1), N(4, 0, 120, 3, 2, -8, 0, 1, 2, 0, 0.3, 3, 40)));
            core.Add(Rc("wilds.ripple", VALE, -14.0, 3, 0, N(3, 0, 120, 4, 2, -2, 0, 0.5, 1.5, 0, 0.1)));
            // Level -18 is the lowest in the table. Its one gesture repeats three times, 140
            // apart, with repStep 1 and repFade 3.0.
            core.Add(Rc("wilds.fireflies", VALE, -18.0, 3, 0, N(1, 0, 300, 5, 2, -2, 0, 1, 1, 0, 0.3, 3, 140, 1, 3.0)));
            core.Add(Rc("craft.chime", VALE, -8.0, 3, 0, N(1, 0, 700, 3, 2, 0, 0, 1, 1, 0, 0.3, 3, 150, 2, 2.0)));
            core.Add(Rc("craft.splash", VALE, -9.0, 3, 0, N(3, 0, 140, 4, 1, 0, 0, 0.4, 0.9, 0, 0.1)));
            core.Add(Rc("craft.slide", VALE, -7.0, 3, 0, N(3, 0, 350, 2, 1, -2, 0, 0.4, 1, 0, 0.4)));
            core.Add(Rc("craft.swing", VALE, -10.0, 3, 0, N(0, 0, 300, 0, -1, -4, 2), N(3, 0, 300, 3, 0, -8, 0, 1.5, 1, 0, 0.5)));
            // The only gesture sets every parameter through rep 2 and repMs 150. Pan stays 0 and
            // swell is 0.5.
            core.Add(Rc("craft.kite", VALE, -12.0, 3, 0, N(3, 0, 400, 4, 2, -2, 0, 1.2, 0.8, 0, 0.5, 2, 150)));
            core.Add(Rc("craft.make", VALE, -6.0, 3, 0, N(2, 0, 80, 3, 1, -2), N(4, 0, 40, 3, 2, -6, 0, 1, 2)));

            // Copies the list into the dictionary through the indexer, not `Add`. If two recipes
            // shared an id, the later one in the list would replace the earlier one instead of
            // throwing.
            var all = new Dictionary<string, Recipe>();
            foreach (var r in core)
                all[r.Id] = r;
            // This fresh dictionary is what `All` stores in `_all`, so `Build` runs again only if
            // `_all` is still null.
            return all;
        }
    }
}

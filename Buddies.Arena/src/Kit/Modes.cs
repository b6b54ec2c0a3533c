/*
 * Defines the mode keys and, for each mode, the fixed rule set that ModePlan and TeamPick read:
 * team size, round and match targets, move cap, tagging and elimination flags, and a doctrine key.
 * ModeDef.Of hands out shared instances from a table built once in the static constructor.
 * Training is kept outside that table, so Known and Modes.All leave it out.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Arena.Kit
{
    public static class Modes
    {
        public const string Single = "single";
        public const string Trio = "trio";
        public const string Squad = "squad";
        public const string Gauntlet = "gauntlet";
        public const string War = "war";
        public const string Blitz = "blitz";
        public const string Survival = "survival";
        public const string Training = "training";

        public const int DeckMax = 8;

        public static readonly string[] All = { Single, Trio, Squad, Gauntlet, War, Blitz, Survival };
    }

    /// <summary>
    /// Fixed rules for one mode. The defaults give one card, best of 3 rounds, a 50-move cap and a
    /// single match.
    /// </summary>
    public sealed class ModeDef
    {
        public string Key;
        public string Label;
        public string Sub;
        public string Short;
        public string Rule;
        /// <summary>
        /// Cards per side that TeamPick fills.
        /// </summary>
        public int Cap = 1;
        /// <summary>
        /// Round wins that end a match. MaxRounds ends it regardless, so a draw is possible when
        /// neither side reaches the target.
        /// </summary>
        public int RoundTarget = 2;
        public int MaxRounds = 3;
        /// <summary>
        /// Elimination runs clashes until a side has no living cards. Survival modes set it too,
        /// but ModePlan checks Survival first.
        /// </summary>
        public bool Elimination;
        public int MoveCap = 50; 
        /// <summary>
        /// When a battle ends with no winner, the side with the higher HP share takes it, with ties
        /// going to the player.
        /// </summary>
        public bool CapByHp;
        /// <summary>
        /// RoundTag allows one tag per side per round, Rotate advances the rival's card each round,
        /// and FreeTag lets the player tag at any time and choose its card after a fall.
        /// </summary>
        public bool RoundTag;
        public bool Rotate;
        public bool FreeTag;
        /// <summary>
        /// TeamPick keeps one seed per form while the archive allows it.
        /// </summary>
        public bool OneOfEachForm;
        /// <summary>
        /// Above 1, each card fights its own match, and MatchTarget is the number of match wins
        /// that ends the plan.
        /// </summary>
        public int Matches = 1;
        public bool Survival;
        /// <summary>
        /// Key of the doctrine tied to the mode; Training has none.
        /// </summary>
        public string Doctrine; 

        private static readonly Dictionary<string, ModeDef> _defs;
        private static readonly ModeDef _training;

        static ModeDef()
        {
            _defs = new Dictionary<string, ModeDef>
            {
                { Modes.Single, new ModeDef { Key = Modes.Single, Label = "SINGLE",
                    Sub = "1 card - best of 3", Short = "1 card bo3",
                    Cap = 1, RoundTarget = 2, MaxRounds = 3,
                    Rule = "one card, one match - best of 3 rounds" } },
                { Modes.Trio, new ModeDef { Key = Modes.Trio, Label = "TRIO",
                    Sub = "3 cards - win 2 of 3", Short = "3 cards",
                    Cap = 3, RoundTarget = 2, MaxRounds = 3, Matches = 3, Doctrine = "ironclad",
                    Rule = "each card fights its own match (best of 3) - win 2 of the 3 matches" } },
                { Modes.Squad, new ModeDef { Key = Modes.Squad, Label = "SQUAD",
                    Sub = "5 cards - best 3 of 5", Short = "5 cards bo5",
                    Cap = 5, RoundTarget = 3, MaxRounds = 5, RoundTag = true, Rotate = true, Doctrine = "balanced",
                    Rule = "one squad match - best 3 of 5 rounds - tag in a benched card once per round" } },
                { Modes.Gauntlet, new ModeDef { Key = Modes.Gauntlet, Label = "GAUNTLET",
                    Sub = "5 v 5 - last standing", Short = "5 v 5",
                    Cap = 5, RoundTarget = 1, MaxRounds = 1,
                    Elimination = true, CapByHp = true,
                    Doctrine = "warden",
                    Rule = "5 v 5, no rounds - a fallen card is out and the next deploys - last card standing wins" } },
                { Modes.War, new ModeDef { Key = Modes.War, Label = "WAR",
                    Sub = "8 v 8 - one of each form", Short = "8 v 8",
                    Cap = 8, RoundTarget = 1, MaxRounds = 1,
                    Elimination = true, CapByHp = true, FreeTag = true, OneOfEachForm = true,
                    Doctrine = "overch",
                    Rule = "8 v 8, one of each form - tag in any living card at any time - last army standing" } },
                { Modes.Blitz, new ModeDef { Key = Modes.Blitz, Label = "BLITZ",
                    Sub = "1 card - 16-move cap", Short = "16 moves",
                    Cap = 1, RoundTarget = 1, MaxRounds = 1, MoveCap = 16, CapByHp = true,
                    Doctrine = "tempo",
                    Rule = "one round, 16-move cap - at the cap, the higher HP% takes the pot" } },
                { Modes.Survival, new ModeDef { Key = Modes.Survival, Label = "SURVIVAL",
                    Sub = "endless - cash out", Short = "endless",
                    Cap = 1, RoundTarget = 1, MaxRounds = 1,
                    Elimination = true, CapByHp = true, Survival = true,
                    Doctrine = "berserk",
                    Rule = "your card vs an endless chain - each foe down heals 25% and grows the pay - cash out between foes, or fall and lose the wager" } },
            };
            // Same limits as Blitz but with no doctrine; Of returns it through a key check made
            // before the table lookup.
            _training = new ModeDef { Key = Modes.Training, Label = "TRAINING",
                Sub = "1 card - one round", Short = "training",
                Cap = 1, RoundTarget = 1, MaxRounds = 1, MoveCap = 16, CapByHp = true,
                Rule = "a training bout - one round, 16-move cap - nothing staked, rested or recorded" };
        }

        /// <summary>
        /// Null or unknown keys fall back to Single rather than failing.
        /// </summary>
        public static ModeDef Of(string key)
        {
            if (key == Modes.Training) return _training;
            ModeDef def;
            return key != null && _defs.TryGetValue(key, out def) ? def : _defs[Modes.Single];
        }

        public static bool Known(string key) { return key != null && _defs.ContainsKey(key); }

        /// <summary>
        /// Majority of Matches by integer division: 3 matches give 2, and 1 gives 1.
        /// </summary>
        public int MatchTarget { get { return (Matches + 1) / 2; } }
    }
}

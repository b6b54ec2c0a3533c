using System;
using System.Collections.Generic;
using System.Linq;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;

namespace Buddies.Arena.Kit
{
    /// <summary>ModePlan builders: the plan a replay rolls with, decoded from the same
    /// low-int form the chain writes. Team members carry the leading '~', a survival rival team
    /// keeps only its first member, doctrines are the fixed Doctrines names, and an empty string
    /// means "unset".</summary>
    public static class ReplayPlan
    {
        /// <summary>
        /// Recorded rules number at and above which RulesOf decodes Mastery, and the number RulesNo
        /// writes for Mastery.
        /// </summary>
        public const int EvoNo = 46;

        /// <summary>Build a plan for a recorded match.</summary>
        public static ModePlan Build(string mode, string team, string rivalTeam,
                                     string soul, string battleId, string doctrine, string stim)
        {
            // Without a rival doctrine or a ruleset, the plan rolls at Deferred.
            return Build(mode, team, rivalTeam, soul, battleId, doctrine, stim, null);
        }

        public static ModePlan Build(string mode, string team, string rivalTeam,
                                     string soul, string battleId, string doctrine, string stim,
                                     string rivalDoctrine)
        {
            return Build(mode, team, rivalTeam, soul, battleId, doctrine, stim, rivalDoctrine,
                         BattleRules.Deferred);
        }

        /// <summary>Build a plan at an exact ruleset.</summary>
        public static ModePlan Build(string mode, string team, string rivalTeam,
                                     string soul, string battleId, string doctrine, string stim,
                                     string rivalDoctrine, BattleRules rules)
        {
            ModeDef def = ModeDef.Of(mode);
            var names = new List<string>();
            var spoilable = new List<bool>();
            // A null team reads as empty. Empty entries, such as those from a trailing comma, are
            // skipped, so names and spoilable always stay the same length and index-aligned.
            foreach (string raw in (team ?? "").Split(','))
            {
                if (raw.Length == 0) continue;
                // A leading '~' marks the member as spoilable and is stripped from the stored
                // name. For example, "~Ada,Bo" gives names [Ada, Bo] and spoilable [true, false].
                bool sp = raw[0] == '~';
                names.Add(sp ? raw.Substring(1) : raw);
                spoilable.Add(sp);
            }
            // Rival entries carry no '~' handling. Only empty entries are dropped.
            var rival = (rivalTeam ?? "").Split(',').Where(x => x.Length > 0).ToList();
            // Survival modes keep only the first rival. For example, "X,Y,Z" becomes [X].
            if (def.Survival && rival.Count > 1) rival.RemoveRange(1, rival.Count - 1);
            return new ModePlan(def, names, spoilable, rival,
                                soul, battleId, rules) {
                Doct = string.IsNullOrEmpty(doctrine) ? null : Doctrines.Of(doctrine),
                RivalDoct = string.IsNullOrEmpty(rivalDoctrine) ? null : Doctrines.Of(rivalDoctrine),
                Stim = string.IsNullOrEmpty(stim) ? null : stim,
            };
        }

        /// <summary>Decode a recorded rules number to its engine ruleset: EvoNo and above -> Mastery,
        /// 29 and above -> V2, anything else -> Deferred.</summary>
        public static BattleRules RulesOf(int rules)
        {
            // Thresholds are checked from highest down. For example, 50 gives Mastery, 40 gives
            // V2, and 27 or any lower number gives Deferred.
            if (rules >= EvoNo) return BattleRules.Mastery;
            if (rules >= 29) return BattleRules.V2;
            return BattleRules.Deferred;
        }

        /// <summary>Encode a ruleset to its recorded rules number: Deferred -> 27, Mastery -> EvoNo,
        /// V2 -> 29. Round-trips RulesOf.</summary>
        public static int RulesNo(BattleRules rules)
        {
            // This relies on the enum order Deferred < V2 < Mastery. Encoding then decoding
            // returns the same ruleset: 27 decodes to Deferred, 29 to V2, and EvoNo to Mastery.
            if (rules >= BattleRules.Mastery) return EvoNo;
            if (rules >= BattleRules.V2) return 29;
            return 27;
        }

        /// <summary>Build a plan at an exact ruleset with the card resolver a replayed battle's
        /// wild moves sample their natures through.</summary>
        public static ModePlan Build(string mode, string team, string rivalTeam,
                                     string soul, string battleId, string doctrine, string stim,
                                     string rivalDoctrine, BattleRules rules, CardResolver resolve)
        {
            // Same decoding as the overload above. The only difference is that the resolver is
            // handed to the plan.
            ModeDef def = ModeDef.Of(mode);
            var names = new List<string>();
            var spoilable = new List<bool>();
            foreach (string raw in (team ?? "").Split(','))
            {
                if (raw.Length == 0) continue;
                bool sp = raw[0] == '~';
                names.Add(sp ? raw.Substring(1) : raw);
                spoilable.Add(sp);
            }
            var rival = (rivalTeam ?? "").Split(',').Where(x => x.Length > 0).ToList();
            if (def.Survival && rival.Count > 1) rival.RemoveRange(1, rival.Count - 1);
            return new ModePlan(def, names, spoilable, rival,
                                soul, battleId, rules, resolve) {
                Doct = string.IsNullOrEmpty(doctrine) ? null : Doctrines.Of(doctrine),
                RivalDoct = string.IsNullOrEmpty(rivalDoctrine) ? null : Doctrines.Of(rivalDoctrine),
                Stim = string.IsNullOrEmpty(stim) ? null : stim,
            };
        }
    }
}

using System;
using System.Collections.Generic;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;

namespace Buddies.Arena.Kit
{
    /// <summary>Stage one Pixels exchange on stable dummies and find the seed that delivers an exact
    /// outcome.</summary>
    public static class BenchStaging
    {
        /// <summary>
        /// The accepted outcome names. The guard and catalyst slots ignore these and use "self"
        /// instead.
        /// </summary>
        public static readonly string[] Outcomes =
        {
            "hit","crit","weak","resist","miss","phased","guarded","refract","ko"
        };
        /// <summary>
        /// Default number of battle ids to try.
        /// </summary>
        public const int SEARCH = 4000;

        public sealed class Recipe
        {
            public string Slot;
            public string Move;
            public string Outcome;
            public string Id;
            public string Note;
            public Entity Atk;
            public Entity Def;
        }

        /// <summary>Find a battle id whose opening exchange delivers the outcome, rolled by the
        /// engine itself, or null when none yields it in the search window (the why explains).
        /// </summary>
        public static Recipe Find(Entity a, Entity b, string slot, string move,
                                  string outcome, int search, out string why)
        {
            int most;
            return Find(a, b, slot, move, outcome, search, out why, out most);
        }

        /// <summary>The same search, also reporting the HIGHEST confirmed damage across every id it
        /// tried (most out: the engine's actual ceiling for this attacker on this defender) -- so a
        /// caller can tell "unreachable: max X" from "not found: unlucky".</summary>
        public static Recipe Find(Entity a, Entity b, string slot, string move,
                                  string outcome, int search, out string why, out int most)
        {
            why = null;
            most = 0;
            // Every failure returns null with the reason in why. most stays 0 on these early
            // exits.
            if (a == null || b == null) { why = "two fighters are needed"; return null; }
            if (Array.IndexOf(MoveTune.SLOTS, slot) < 0)
            {
                why = "unknown slot '" + slot + "'";
                return null;
            }
            // Self-targeting slots never hit the defender, so whatever outcome was asked for is
            // replaced by "self" and is not validated.
            if (slot == "guard" || slot == "catalyst") outcome = "self";
            else if (Array.IndexOf(Outcomes, outcome) < 0)
            {
                why = "unknown outcome '" + outcome + "'";
                return null;
            }

            var atk = a;
            var def = b;
            var note = new List<string>();
            if (slot == "catalyst")
            {
                // A chosen catalyst other than the fighter's own is staged on an attacker copy
                // whose classification channels it.
                string own = Battle.CatalystCategory(a.Classification);
                // A move name that is not a known catalyst falls back to the fighter's own
                // catalyst. In that case no copy is made.
                string cat = Array.IndexOf(MoveCatalog.Catalysts, move) >= 0 ? move : own;
                if (own != cat)
                {
                    atk = a.BattleCopy();
                    // Only the copy is changed, so the caller's fighter keeps its classification.
                    atk.Classification = CatalystKey(cat);
                    note.Add("attacker copy channels " + cat.ToUpperInvariant()
                             + " (its own is " + own.ToUpperInvariant() + ")");
                }
                move = cat;
            }
            else if (slot == "guard")
            {
                move = "Standard Guard";   // the engine's guard is a slot, not a delivered move
            }
            else
            {
                Move mv = a.Moves.Get(slot);
                // An empty move name means the move the attacker already carries in that slot.
                if (string.IsNullOrEmpty(move)) move = mv.Name;
                if (move != mv.Name)
                {
                    // A named move the attacker doesn't carry: stage a copy with that move delivered.
                    string ele = ElementOf(move);
                    atk = a.BattleCopy();
                    Move cs = atk.Moves.Get(slot);
                    cs.Name = move;
                    cs.Element = ele;
                    note.Add("attacker copy carries " + move + " (" + ele
                             + "; the seed's is " + mv.Name + ")");
                }
                // An affinity outcome shapes the defender to the move the attacker actually carries.
                Move cm = atk.Moves.Get(slot);
                // A move without an element is shaped against as "neutral".
                string element = string.IsNullOrEmpty(cm.Element) ? "neutral" : cm.Element;
                def = DefenderFor(b, outcome, element, note);
            }

            var r = new Recipe { Slot = slot, Move = move, Outcome = outcome, Atk = atk, Def = def };
            // Ids are BENCH0, BENCH1, and so on, so a search is repeatable and the first matching
            // id is always the one returned. most only covers the ids tried up to that point.
            for (int i = 0; i < search; i++)
            {
                string id = "BENCH" + i.ToString();
                BattleState st = MakeState(r, id);
                BattleState after = Battle.ExecuteTurn(st, slot);
                most = Math.Max(most, Landed(st, after));
                if (!Gives(st, after, outcome)) continue;
                r.Id = id;
                r.Note = note.Count > 0 ? "lab copy: " + string.Join("; ", note.ToArray()) : null;
                return r;
            }
            // The defender is staged at 1 HP for a KO, so a ceiling below 1 means no id can
            // succeed. For refract, the ceiling must reach at least 2.
            if ((outcome == "ko" && most < 1) || (outcome == "refract" && most < 2))
                why = move + " lands at most " + most.ToString() + " damage on this defender"
                      + " (ATK " + atk.Stats.Atk.ToString() + " vs DEF " + def.Stats.Def.ToString()
                      + ") -- the engine cannot "
                      + (outcome == "ko" ? "KO with it (needs 1)" : "REFRACT it (needs 2)")
                      + ": pick a stronger attacker or move";
            else
                why = "the engine gave no " + outcome + " for " + move + " in "
                      + search.ToString() + " battles (try another outcome or seed)";
            return null;
        }

        /// <summary>Damage the move dealt the defender in one exchange: the first hit/crit by
        /// slot 0 in the new log entries (reflected hits don't count as the attacker's
        /// damage).</summary>
        private static int Landed(BattleState prev, BattleState next)
        {
            // Only log entries added by this exchange are read.
            for (int i = prev.Logs.Count; i < next.Logs.Count; i++)
            {
                LogEntry log = next.Logs[i];
                // Reflected entries and entries by the defender are skipped, so only the
                // attacker's own first landed hit counts.
                if (log.ActorIdx != 0 || log.Refract == true) continue;
                if (log.Kind == "hit" || log.Kind == "crit") return log.Damage ?? 0;
            }
            return 0;
        }

        /// <summary>A battle fresh for the chosen exchange: slot-0 energy set to 100, and the
        /// outcome's state prerequisite on slot 1.</summary>
        public static BattleState MakeState(Recipe r, string id)
        {
            // Staging always rolls at Deferred, whatever ruleset the fighters come from.
            BattleState st = Battle.InitBattle(r.Atk, r.Def, "ARENA_BENCH", 1, id, BattleRules.Deferred);
            // Full energy so the chosen slot can always be used.
            st.Participants[0].Energy = 100;
            switch (r.Outcome)
            {
                case "phased": st.Participants[1].Catalyst = "phase"; break;
                case "guarded": st.Participants[1].Guarding = true; break;
                case "refract": st.Participants[1].Catalyst = "refract"; break;
                // At 1 HP, any landed damage decides the battle.
                case "ko": st.Participants[1].CurrentHp = 1; break;
            }
            return st;
        }

        /// <summary>Whether the exchange actually delivered the outcome. An affinity or KO must come
        /// from slot 0's own hit/crit; misses are slot 0's. Self-targeting outcomes read slot 0's
        /// guard/catalyst entries.</summary>
        public static bool Gives(BattleState prev, BattleState next, string outcome)
        {
            LogEntry hit = null;
            bool refract = false, self = false;
            for (int i = prev.Logs.Count; i < next.Logs.Count; i++)
            {
                LogEntry log = next.Logs[i];
                // Any reflected entry marks the exchange as refracted and is never taken as slot
                // 0's hit.
                if (log.Refract == true) { refract = true; continue; }
                if (log.ActorIdx == 0
                    && (log.Kind == "guard" || log.Kind == "catalyst")) self = true;
                // Only the first hit, crit or miss by slot 0 is judged. Later entries in the same
                // exchange do not change the verdict.
                if (hit == null && log.ActorIdx == 0
                    && (log.Kind == "hit" || log.Kind == "crit" || log.Kind == "miss"))
                    hit = log;
            }
            if (outcome == "self") return self;
            if (hit == null) return false;
            switch (outcome)
            {
                // Guarded accepts a plain hit. The guard itself was staged by MakeState.
                case "hit": case "guarded":
                    return hit.Kind == "hit" && hit.Affinity == null;
                case "crit":
                    return hit.Kind == "crit" && hit.Affinity == null;
                case "weak":
                    return hit.Kind == "hit" && hit.Affinity == "weak";
                case "resist":
                    return hit.Kind == "hit" && hit.Affinity == "resistant";
                // A phased miss is told apart from a plain miss only by its Phased flag.
                case "miss":   return hit.Kind == "miss" && hit.Phased != true;
                case "phased": return hit.Kind == "miss" && hit.Phased == true;
                case "refract": return (hit.Kind == "hit" || hit.Kind == "crit") && refract;
                case "ko":
                    // Winner must be slot 0, so a KO by any other path fails.
                    return (hit.Kind == "hit" || hit.Kind == "crit")
                           && next.Winner != null && next.Winner == 0;
                default: return false;
            }
        }

        /// <summary>A move's element from Pixels' catalogues: the named move's known element, else
        /// the Generic &lt;element&gt; form, else Neutral.</summary>
        public static string ElementOf(string move)
        {
            foreach (MoveSpec m in MoveCatalog.Named)
                if (m.Name == move) return m.Element;
            if (move != null && move.StartsWith("Generic ", StringComparison.Ordinal))
            {
                // 8 is the length of "Generic ". For example, "Generic Fire" gives "Fire" if Fire
                // is in ELEMS.
                string e = move.Substring(8);
                if (Array.IndexOf(MoveTune.ELEMS, e) >= 0) return e;
            }
            return "Neutral";
        }

        /// <summary>The classification key a catalyst-channel move stages with. Anything but
        /// OVERCLOCK/REFRACT/REGROW/SURGE stages as the wanderer base.</summary>
        public static string CatalystKey(string cat)
        {
            switch (cat)
            {
                case "overclock": return "techno";
                case "refract": return "crystal";
                case "regrow": return "organic";
                case "surge": return "volcanic";
                default: return "wanderer";
            }
        }

        /// <summary>A defender copy whose affinity slot the outcome needs, shuffling `element` between
        /// the copy's slots and noting each change; the real seed data comes back whenever it already
        /// has what the outcome needs.</summary>
        private static Entity DefenderFor(Entity b, string outcome, string element,
                                          List<string> note)
        {
            Affinities f = b.Affinities;
            bool weak = Array.IndexOf(f.Weak, element) >= 0;
            bool res = Array.IndexOf(f.Resistant, element) >= 0;
            bool imm = Array.IndexOf(f.Immune, element) >= 0;
            if (outcome == "weak")
            {
                // The real defender is returned untouched whenever it already has the needed
                // affinity.
                if (weak) return b;
                note.Add("defender copy is WEAK to " + element);
                // The element is removed from the resistant and immune lists so they cannot
                // outrank the weakness.
                return AffinityCopy(b, new[] { element },
                                    Without(f.Resistant, element), Without(f.Immune, element));
            }
            if (outcome == "resist")
            {
                if (res) return b;
                note.Add("defender copy RESISTS " + element);
                return AffinityCopy(b, Without(f.Weak, element),
                                    new[] { element }, Without(f.Immune, element));
            }
            // Plain outcomes need no affinity on the element. Whichever one is found is removed
            // from all three lists.
            if (!weak && !res && !imm) return b;
            note.Add("defender copy without its "
                     + (weak ? "weakness" : res ? "resistance" : "immunity") + " to " + element);
            return AffinityCopy(b, Without(f.Weak, element), Without(f.Resistant, element),
                                Without(f.Immune, element));
        }

        private static Entity AffinityCopy(Entity b, string[] weak, string[] res, string[] imm)
        {
            Entity d = b.BattleCopy();
            d.Affinities = new Affinities { Weak = weak, Resistant = res, Immune = imm };
            return d;
        }

        private static string[] Without(string[] a, string x)
        {
            // Returns a new array, so the defender's own lists are never changed.
            var l = new List<string>(a.Length);
            foreach (string e in a) if (e != x) l.Add(e);
            return l.ToArray();
        }
    }
}

/*
 * Runs a two-participant, turn-based battle as a chain of state transitions. InitBattle, or
 * InitEvo for the Evo rules, builds a BattleState whose seed is hashed from both seed keys, the
 * soul key, the round and the battle id. Each ExecuteTurn call works on state.Clone(), applies one
 * action for the current actor, appends log entries and returns the new state. All randomness
 * comes from Mulberry32 generators seeded from that seed plus the turn number, so the same inputs
 * replay the same battle. AiAction chooses the current actor's action deterministically from the
 * same seed and turn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Buddies.Evolution.Pixels
{
    /// <summary>
    /// Battle engine with element affinities, crits and catalysts. No UI.
    /// </summary>
    public static class Battle
    {
        /// <summary>
        /// Starting energy set by MkP; InitEvo rescales it by each entity's EnergyStart.
        /// </summary>
        public const int INITIAL_ENERGY = 20;
        /// <summary>
        /// Added at the start of every executed turn, including skipped ones, and capped at
        /// ULTIMATE_COST.
        /// </summary>
        public const int ENERGY_GAIN_PER_TURN = 20;
        /// <summary>
        /// Also serves as the energy cap and as the default accuracy (100, i.e. 1.0) in CalcDamage.
        /// </summary>
        public const int ULTIMATE_COST = 100;
        /// <summary>
        /// Max HP is the Hp stat times 5: Hp 30 gives 150.
        /// </summary>
        public const double HP_MULTIPLIER = 5.0;
        /// <summary>
        /// InitEvo grants extra actions when the faster speed is at least twice the slower one.
        /// </summary>
        public const double EXTRA_RATIO = 2.0;
        /// <summary>
        /// The fast participant acts again after its 3rd, 6th, 9th… action.
        /// </summary>
        public const int EXTRA_EVERY = 3;

        /// <summary>
        /// A null soul key falls back to the default, and the round is formatted invariantly so
        /// culture never changes the seed; any change to the prefix or the field order changes
        /// every seed.
        /// </summary>
        public static uint BattleSeedFromKeys(string aKey, string bKey, string soulKey = "ARCHIVE_MINI", int round = 1, string battleId = "")
            => JsMath.Hash31("BATTLE_V30.1|" + aKey + "|" + bKey + "|" + (soulKey ?? "ARCHIVE_MINI") + "|R" + round.ToString(CultureInfo.InvariantCulture) + "|" + battleId);

        private static Participant MkP(Entity e)
        {
            // Hp 23 gives 115; the participant starts at full HP with no guard, catalyst or
            // statuses.
            int maxHp = JsMath.RoundInt(e.Stats.Hp * HP_MULTIPLIER);
            return new Participant { Entity = e, Name = Entity.FormatEntityName(e.Name, e.SeedKey), MaxHp = maxHp, CurrentHp = maxHp, Energy = INITIAL_ENERGY, Guarding = false, Catalyst = null, Statuses = new List<StatusInstance>() };
        }

        public static BattleState InitBattle(Entity player, Entity rival, string soulKey = "ARCHIVE_MINI", int round = 1, string battleId = "", BattleRules rules = BattleRules.Legacy)
        {
            // Round 0 is seeded exactly like round 1.
            if (round == 0) round = 1;
            uint seed = BattleSeedFromKeys(player.SeedKey, rival.SeedKey, soulKey, round, battleId ?? "");
            // Index 0 is always the player and acts first under non-Evo rules; turns count from 1.
            return new BattleState { Participants = new[] { MkP(player), MkP(rival) }, Seed = seed, Turn = 1, CurrentActorIndex = 0, Winner = null, IsActive = true, Logs = new List<LogEntry>(), Rules = rules };
        }

        public static DamageResult CalcDamage(Participant att, Participant def, string action, Mulberry32 rng, bool defGuard, StatusMods mods)
        {
            Entity A = att.Entity;
            Entity D = def.Entity;
            // An unknown slot yields null, which falls back to power 0, the "neutral" element and
            // 100 accuracy.
            Move actionMove = A.Moves.Get(action);
            int moveDmg = actionMove?.Power ?? 0;
            string element = actionMove != null && !string.IsNullOrEmpty(actionMove.Element) ? actionMove.Element : "neutral";
            // Accuracy 0 counts as unset; 85 becomes 0.85.
            double accuracyOk = (actionMove != null && actionMove.Accuracy != 0 ? actionMove.Accuracy : ULTIMATE_COST) / 100.0;

            // Step 1: Affinity
            double affinityMult = 1;
            string affinity = null;
            // Lists are checked weak, then resistant, then immune, so an element listed twice
            // takes the first match.
            if (Array.IndexOf(D.Affinities.Weak, element) >= 0) { affinityMult = 1.5; affinity = "weak"; }
            else if (Array.IndexOf(D.Affinities.Resistant, element) >= 0) { affinityMult = 0.5; affinity = "resistant"; }
            else if (Array.IndexOf(D.Affinities.Immune, element) >= 0) { affinityMult = 0; affinity = "immune"; }

            // Step 2: Critical chance
            double critChance = 0.1 + A.Stats.Int * 0.001;
            // Chance is 10% plus 0.1% per Int point (Int 50 gives 0.15). This draw comes before
            // the hit draw and is consumed even on a miss.
            bool isCrit = rng.Next() < critChance;
            double critMul = isCrit ? A.Stats.CritMultiplier : 1;

            // Step 3: Miss chance
            int spdDiff = A.Stats.Spd - D.Stats.Spd;
            // Speed difference adds 0.1% per point, then AccDelta, clamped to [0.5, 0.98]:
            // accuracy 90 with Spd 60 against 40 gives 0.92.
            double hitChance = Math.Min(0.98, Math.Max(0.5, accuracyOk + spdDiff * 0.001 + mods.AccDelta));
            bool isMiss = !(rng.Next() < hitChance);
            // A miss carries no damage, crit or affinity.
            if (isMiss) return new DamageResult { Damage = 0, IsCrit = false, IsMiss = true, Affinity = null };

            // Step 4: Damage formula
            double guardMul = defGuard ? 0.7 : 1;
            double effectiveAtk = A.Stats.Atk * mods.AtkMul;
            double effectiveDef = D.Stats.Def * mods.DefMul;
            // Atk 40 with a power-50 move, no modifiers and Def 20 gives 40 × 1 − 8 = 32.
            int prelim = JsMath.FloorInt(effectiveAtk * (moveDmg / 50.0) * critMul * affinityMult * guardMul - effectiveDef * 0.4);
            // Floor uses base Atk without AtkMul. With Atk 40 the floor is 2, so even an immune
            // target (prelim −8) takes 2; with Atk below 20 it is 0.
            int floorDmg = JsMath.FloorInt(A.Stats.Atk * 0.05);
            int damage = Math.Max(prelim, floorDmg);

            return new DamageResult { Damage = damage, IsCrit = isCrit, IsMiss = false, Affinity = affinity };
        }

        /// <summary>
        /// Same calculation with neutral status modifiers.
        /// </summary>
        public static DamageResult CalcDamage(Participant att, Participant def, string action, Mulberry32 rng, bool defGuard)
            => CalcDamage(att, def, action, rng, defGuard, StatusMods.Neutral);

        public static BattleState ExecuteTurn(BattleState state, string action)
        {
            // A finished battle is returned unchanged.
            if (!state.IsActive || state.Winner.HasValue) return state;
            var s = state.Clone();
            // Every draw this turn (phase, crit, hit, surge, post-attack) comes from this
            // generator in that order, so reordering draws changes outcomes for a given seed.
            var turnRng = new Mulberry32(s.Seed + s.Turn * 2654435761.0);
            int actorIdx = s.CurrentActorIndex;
            int targetIdx = actorIdx == 0 ? 1 : 0;
            var actor = s.Participants[actorIdx];
            var target = s.Participants[targetIdx];

            // Feature flags depend on the numeric order of BattleRules values.
            bool modern = s.Rules >= BattleRules.Buddies;
            bool passives = s.Rules >= BattleRules.Arena;
            bool signature = s.Rules > BattleRules.Arena;
            bool evo = s.Rules >= BattleRules.Evo;

            // Energy 90 becomes 100, not 110.
            actor.Energy = Math.Min(ULTIMATE_COST, actor.Energy + ENERGY_GAIN_PER_TURN);

            if (modern)
            {
                // A true result ends the battle for the target before the actor acts.
                if (StatusEffects.OnTurnStart(s, actor, target))
                {
                    s.Winner = targetIdx; s.IsActive = false;
                    s.Logs.Add(new LogEntry { Kind = "win", Actor = target.Name, Target = actor.Name, Msg = actor.Name + " is purged. " + target.Name + " stands.", ActorIdx = targetIdx, TargetIdx = actorIdx });
                    return s;
                }
                // A skipped turn gets passives with zero damage and turn-end effects, then passes
                // the turn, without guard reset or Evo checks.
                if (StatusEffects.ConsumeSkip(s, actor))
                {
                    if (passives) Passives.AfterAction(s, actorIdx, 0); // a skipped turn still counts as a turn
                    StatusEffects.OnTurnEnd(s, actor);
                    s.CurrentActorIndex = targetIdx;
                    s.Turn++;
                    return s;
                }
            }

            // Snapshot used to report the HP the target lost to Passives.AfterAction.
            int targetHpBefore = target.CurrentHp;

            if (action == "guard")
            {
                // The guard lasts until the opponent's next resolved move clears it.
                actor.Guarding = true;
                s.Logs.Add(new LogEntry { Kind = "guard", Actor = actor.Name, Msg = actor.Name + " raises a guard.", Energy = actor.Energy, ActorIdx = actorIdx });
            }
            else if (action == "catalyst")
            {
                // The catalyst action also grants 8 energy, capped at ULTIMATE_COST.
                string cat = CatalystCategory(actor.Entity.Classification);
                actor.Energy = Math.Min(ULTIMATE_COST, actor.Energy + 8);
                if (cat == "regrow")
                {
                    // Regrow heals at once: MaxHp 150 heals 18. Other categories are stored and
                    // replace any pending catalyst.
                    int heal = JsMath.RoundInt(actor.MaxHp * 0.12);
                    actor.CurrentHp = Math.Min(actor.MaxHp, actor.CurrentHp + heal);
                    s.Logs.Add(new LogEntry { Kind = "catalyst", Cat = "regrow", Actor = actor.Name, Heal = heal, Msg = actor.Name + " channels its catalyst " + Dash + " REGROW: +" + heal.ToString(CultureInfo.InvariantCulture) + " HP.", ActorIdx = actorIdx });
                }
                else
                {
                    actor.Catalyst = cat;
                    s.Logs.Add(new LogEntry { Kind = "catalyst", Cat = cat, Actor = actor.Name, Msg = actor.Name + " channels its catalyst " + Dash + " " + Tables.CATALYST_MESSAGES[cat] + ".", ActorIdx = actorIdx });
                }
            }
            else
            {
                Move actionMove = actor.Entity.Moves.Get(action);
                // Catalyst and guard are handled above, so only move slots reach this lookup.
                if (actionMove == null) throw new ArgumentException("unknown battle action: " + action);
                // A failed ultimate spends no energy and does not clear the target's guard.
                if (action == "ultimate" && actor.Energy < ULTIMATE_COST)
                {
                    s.Logs.Add(new LogEntry { Kind = "fail", Actor = actor.Name, Move = passives ? actionMove.Name : null, Msg = actor.Name + " lacks energy for " + actionMove.Name + ".", ActorIdx = actorIdx });
                }
                else
                {
                    // Spend energy
                    if (actionMove.Energy != 0)
                        actor.Energy = Math.Max(0, actor.Energy - (action == "ultimate" ? ULTIMATE_COST : actionMove.Energy));

                    // Phase catalyst
                    bool forceMiss = false;
                    if (target.Catalyst == "phase")
                    {
                        // Phase is used up by any incoming move attempt and gives a 50% forced
                        // miss; its draw precedes CalcDamage's draws.
                        target.Catalyst = null;
                        if (turnRng.Next() < 0.5) forceMiss = true;
                    }

                    StatusMods mods = modern ? StatusEffects.ModsFor(actor, target) : StatusMods.Neutral;
                    // Damage is computed even when phased, so its draws are still consumed.
                    DamageResult r = CalcDamage(actor, target, action, turnRng, target.Guarding, mods);

                    // Catalyst damage boosts
                    if (actor.Catalyst == "overclock")
                    {
                        // Overclock is used up on the actor's next move whatever the outcome: 32
                        // becomes 46.
                        r.Damage = JsMath.RoundInt(r.Damage * 1.45);
                        actor.Catalyst = null;
                    }
                    else if (actor.Catalyst == "surge")
                    {
                        r.Damage = JsMath.RoundInt(r.Damage * 1.2);
                        // The surge re-crit draw happens only when there is no crit yet: 32
                        // becomes 38, and a re-crit makes it 57.
                        if (!r.IsCrit && turnRng.Next() < 0.25) { r.IsCrit = true; r.Damage = JsMath.RoundInt(r.Damage * 1.5); }
                        actor.Catalyst = null;
                    }

                    bool hit = false;
                    // Only moves with nonzero Power can be phased; a phased move also clears the
                    // target's guard.
                    if (forceMiss && actionMove.Power != 0)
                    {
                        s.Logs.Add(new LogEntry { Kind = "miss", Actor = actor.Name, Target = target.Name, Move = actionMove.Name, Phased = true, Msg = target.Name + " PHASES through " + actionMove.Name + " " + Dash + " evaded!", ActorIdx = actorIdx, TargetIdx = targetIdx });
                        target.Guarding = false;
                    }
                    else if (r.IsMiss)
                    {
                        s.Logs.Add(new LogEntry { Kind = "miss", Actor = actor.Name, Target = target.Name, Move = actionMove.Name, Msg = actor.Name + " used " + actionMove.Name + " " + Dash + " MISS.", ActorIdx = actorIdx, TargetIdx = targetIdx });
                    }
                    else
                    {
                        hit = true;
                        // HP never drops below 0.
                        target.CurrentHp = Math.Max(0, target.CurrentHp - r.Damage);
                        s.Logs.Add(new LogEntry { Kind = r.IsCrit ? "crit" : "hit", Actor = actor.Name, Target = target.Name, Move = actionMove.Name, Damage = r.Damage, Crit = r.IsCrit, Affinity = r.Affinity,
                            Msg = actor.Name + " used " + actionMove.Name + " " + Dash + " " + r.Damage.ToString(CultureInfo.InvariantCulture) + " dmg" + (r.IsCrit ? " CRIT" : "") + (r.Affinity != null ? " [" + r.Affinity + "]" : "") + ".", ActorIdx = actorIdx, TargetIdx = targetIdx });

                        // REFRACT - counter on hit
                        if (target.Catalyst == "refract" && r.Damage > 0)
                        {
                            target.Catalyst = null;
                            // Refract returns 35%: 32 damage throws back 11. It is used up only by
                            // a hit with positive damage.
                            int back = JsMath.RoundInt(r.Damage * 0.35);
                            if (back > 0)
                            {
                                actor.CurrentHp = Math.Max(0, actor.CurrentHp - back);
                                s.Logs.Add(new LogEntry { Kind = "hit", Actor = target.Name, Target = actor.Name, Move = "REFRACT", Damage = back, Refract = true, Msg = target.Name + "'s REFRACT throws " + back.ToString(CultureInfo.InvariantCulture) + " back at " + actor.Name + ".", ActorIdx = targetIdx, TargetIdx = actorIdx });
                                if (actor.CurrentHp <= 0)
                                {
                                    s.Winner = targetIdx; s.IsActive = false;
                                    // Without passives, or under signature rules when the target
                                    // is also at 0 HP, control falls through with the battle
                                    // already inactive, and the target-HP check below can still
                                    // give the win to the actor.
                                    if (passives && (!signature || target.CurrentHp > 0))
                                    {
                                        s.Logs.Add(new LogEntry { Kind = "win", Actor = target.Name, Target = actor.Name, Msg = actor.Name + " is purged. " + target.Name + " stands.", ActorIdx = targetIdx, TargetIdx = actorIdx });
                                        return s;
                                    }
                                }
                            }
                        }
                    }

                    // Post-attack passives & traits
                    if (modern && s.IsActive && actor.CurrentHp > 0 && target.CurrentHp > 0)
                        StatusEffects.OnAttackResolved(s, turnRng, actor, target, action, actionMove, r, hit);

                    // Cleared after any resolved attempt, hit or miss.
                    target.Guarding = false;
                }
            }

            if (passives && s.IsActive) Passives.AfterAction(s, actorIdx, targetHpBefore - target.CurrentHp);

            // Win check
            if (target.CurrentHp <= 0)
            {
                s.Winner = actorIdx; s.IsActive = false;
                s.Logs.Add(new LogEntry { Kind = "win", Actor = actor.Name, Target = target.Name, Msg = target.Name + " is purged. " + actor.Name + " stands.", ActorIdx = actorIdx, TargetIdx = targetIdx });
                return s;
            }
            if (passives && actor.CurrentHp <= 0)
            {
                s.Winner = targetIdx; s.IsActive = false;
                s.Logs.Add(new LogEntry { Kind = "win", Actor = target.Name, Target = actor.Name, Msg = actor.Name + " is purged. " + target.Name + " stands.", ActorIdx = targetIdx, TargetIdx = actorIdx });
                return s;
            }

            if (modern) StatusEffects.OnTurnEnd(s, actor);

            if (evo)
            {
                var war = actor.Entity.Evo;
                // The check runs at the end of the actor's own turn: YieldBelow 0.25 with MaxHp
                // 150 yields at 37 HP or less, and YieldBelow 0 never yields.
                if (war != null && actor.CurrentHp < war.YieldBelow * actor.MaxHp)
                {
                    s.Winner = targetIdx; s.IsActive = false;
                    s.Logs.Add(new LogEntry { Kind = "yield", Actor = actor.Name, Target = target.Name, Msg = actor.Name + " yields at " + actor.CurrentHp.ToString(CultureInfo.InvariantCulture) + "/" + actor.MaxHp.ToString(CultureInfo.InvariantCulture) + " HP. " + target.Name + " stands.", ActorIdx = actorIdx, TargetIdx = targetIdx });
                    return s;
                }
                if (actorIdx == s.FastIdx)
                {
                    s.FastActs++;
                    // CurrentActorIndex is left unchanged so the fast participant acts again,
                    // while Turn still advances to give a fresh generator.
                    if (s.FastActs % EXTRA_EVERY == 0) { s.Logs.Add(new LogEntry { Kind = "extra", Actor = actor.Name, Msg = actor.Name + " is quicker " + Dash + " an extra action.", ActorIdx = actorIdx }); s.Turn++; return s; }
                }
            }

            s.CurrentActorIndex = targetIdx;
            s.Turn++;
            return s;
        }

        /// <summary>
        /// Evo battle: the faster entity acts first; a pair tied on speed
        /// settles by a stable hash of the seed-key pair.
        /// When one is at least twice as fast, it gets an extra action every 3 of its turns.
        /// </summary>
        public static BattleState InitEvo(Entity a, Entity b, string soulKey, int round, string battleId)
        {
            // Builds the base state under Evo rules, then overrides the first actor, the fast
            // index and the starting energy.
            BattleState st = InitBattle(a, b, soulKey, round, battleId, BattleRules.Evo);
            int sa = a.Stats.Spd;
            int sb = b.Stats.Spd;
            int first;
            string why;
            if (sa != sb)
            {
                first = sa > sb ? 0 : 1;
                why = "speed " + sa.ToString(CultureInfo.InvariantCulture) + " vs " + sb.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // Keys are ordered ordinally, with null as empty, so the result does not depend on
                // which entity is passed as a.
                string sortedPair = string.CompareOrdinal(a.SeedKey ?? "", b.SeedKey ?? "") <= 0
                    ? (a.SeedKey ?? "") + "|" + (b.SeedKey ?? "")
                    : (b.SeedKey ?? "") + "|" + (a.SeedKey ?? "");
                // FNV-1a over the sorted seed-key pair: reproducible across runtimes.
                uint h = 2166136261u;
                for (int i = 0; i < sortedPair.Length; i++)
                {
                    h ^= sortedPair[i];
                    // The hash runs over UTF-16 chars, not bytes; unchecked multiplication wraps
                    // modulo 2^32.
                    h = unchecked(h * 16777619u);
                }
                int lowerFirst = string.CompareOrdinal(a.SeedKey ?? "", b.SeedKey ?? "") <= 0 ? 0 : 1;
                // An even hash puts the entity with the lower key first, an odd hash the other
                // one.
                first = (h & 1) == 0 ? lowerFirst : 1 - lowerFirst;
                why = "speed tie " + sa.ToString(CultureInfo.InvariantCulture) + " -- the pair's hash";
            }
            st.CurrentActorIndex = first;
            int hi = Math.Max(sa, sb);
            // Clamping to 1 avoids dividing by zero: speed 50 against 20 gives ×2.50 and extra
            // actions, 30 against 20 does not. Equal speeds never qualify.
            int lo = Math.Max(1, Math.Min(sa, sb));
            if (hi >= EXTRA_RATIO * lo)
            {
                st.FastIdx = sa > sb ? 0 : 1;
                why += "; x" + ((double)hi / lo).ToString("F2", CultureInfo.InvariantCulture) + ": an extra action every " + EXTRA_EVERY.ToString(CultureInfo.InvariantCulture) + " turns";
            }
            for (int i = 0; i < 2; i++)
            {
                var war = st.Participants[i].Entity.Evo;
                // EnergyStart 1.5 starts at 30; the result is clamped to 0–100 and applies only to
                // entities with Evo data.
                if (war != null) st.Participants[i].Energy = Math.Max(0, Math.Min(ULTIMATE_COST, JsMath.RoundInt(INITIAL_ENERGY * war.EnergyStart)));
            }
            st.FirstWhy = why;
            st.Logs.Add(new LogEntry { Kind = "first", Actor = st.Participants[first].Name, Msg = st.Participants[first].Name + " moves first (" + why + ").", ActorIdx = first });
            return st;
        }

        public static string CatalystCategory(string classification)
        {
            string c = (classification ?? "").ToLowerInvariant();
            // Matching is by lowercase substring, first group wins: "crystal construct" is
            // overclock. Null or unmatched gives phase.
            if (Has(c, "techno", "construct", "automaton", "sentinel", "synthetic")) return "overclock";
            if (Has(c, "crystal", "frozen", "prism")) return "refract";
            if (Has(c, "organic", "mutant", "hybrid", "sea-horror", "guardian")) return "regrow";
            if (Has(c, "volcanic", "neon", "elemental")) return "surge";
            return "phase";
        }

        static bool Has(string s, params string[] needles)
        {
            // string.Contains is ordinal here; true if any needle occurs.
            foreach (string n in needles) if (s.Contains(n)) return true;
            return false;
        }

        /// <summary>Deterministic AI action choice.</summary>
        public static string AiAction(BattleState state)
        {
            var actor = state.Participants[state.CurrentActorIndex];
            // Different multiplier and offset than ExecuteTurn, so the AI's draws differ from the
            // turn's. Priority: full energy uses the ultimate, then HP below 30% guards 40% of the
            // time, then heavy 50% and tactical 40% when affordable, else basic. Later draws
            // happen only if earlier branches fall through, and catalyst is never chosen.
            var rng = new Mulberry32(state.Seed + state.Turn * 40503.0 + 7);
            double hpRatio = (double)actor.CurrentHp / actor.MaxHp;
            if (actor.Energy >= ULTIMATE_COST) return "ultimate";
            if (hpRatio < 0.3 && rng.Next() < 0.4) return "guard";
            if (actor.Energy >= actor.Entity.Moves.Heavy.Energy && rng.Next() < 0.5) return "heavy";
            if (actor.Energy >= actor.Entity.Moves.Tactical.Energy && rng.Next() < 0.4) return "tactical";
            return "basic";
        }

        /// <summary>
        /// Separator used in log messages.
        /// </summary>
        private static readonly string Dash = "\u2014";
    }
}

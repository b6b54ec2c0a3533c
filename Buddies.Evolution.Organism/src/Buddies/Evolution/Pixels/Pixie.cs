/*
 * Picks a move slot for the acting side of a two-participant battle and runs the status-effect
 * lifecycle. SmartAi.Choose estimates damage per slot with Estimate and AffinityMod, then walks
 * ordered rules. Those rules are gated by random draws, each compared with an entry of a
 * probability table from the entity's Evo data or EvoWar.AI_TODAY. StatusEffects keeps a
 * StatusInstance list on each Participant. Apply adds or refreshes an entry, OnTurnStart deals
 * damage or drains energy, ConsumeSkip decides lost turns, OnTurnEnd counts down and expires
 * entries, and OnAttackResolved applies element and tactical effects after an attack. Every change
 * is appended to the state's Logs.
 */
using System;

namespace Buddies.Evolution.Pixels
{
    public static class SmartAi
    {
        const uint SALT = 0x5A17A1CEu;

        /// <summary>
        /// The generator is seeded from the battle seed, turn and actor index, so the same state
        /// always reproduces the same draws. Each turn and each side gets a different stream.
        /// </summary>
        static Mulberry32 Rng(BattleState st)
        {
            var a = st.Seed ^ SALT;
            return new Mulberry32(a + st.Turn * 69069.0 + st.CurrentActorIndex * 7919.0);
        }

        /// <summary>
        /// The lists are checked in the order weak, resistant, immune. An element listed as both
        /// weak and immune therefore yields 1.5, not 0. An empty element counts as "neutral".
        /// </summary>
        public static double AffinityMod(string element, Entity def)
        {
            var e = string.IsNullOrEmpty(element) ? "neutral" : element;
            var af = def.Affinities;
            if (Array.IndexOf(af.Weak, e) >= 0) return 1.5;
            if (Array.IndexOf(af.Resistant, e) >= 0) return 0.5;
            if (Array.IndexOf(af.Immune, e) >= 0) return 0.0;
            return 1.0;
        }

        /// <summary>
        /// Damage is max(atk*AtkMul*(power/50)*affinity*guard - def*DefMul*0.4, atk*0.05), where
        /// guard is 0.7 if the defender guards. Example: atk 100, power 50, neutral, no guard, def
        /// 50 gives 100 - 20 = 80. The floor is 5% of raw atk. Accuracy is not considered, and
        /// status modifiers apply only under Buddies rules or later.
        /// </summary>
        public static double Estimate(BattleState st, int attackerIdx, string slot)
        {
            var att = st.Participants[attackerIdx];
            var def = st.Participants[attackerIdx == 0 ? 1 : 0];
            var m = att.Entity.Moves.Get(slot);
            if (m == null || m.Power == 0) return 0.0;
            var sm = st.Rules >= BattleRules.Buddies ? StatusEffects.ModsFor(att, def) : StatusMods.Neutral;
            double a = att.Entity.Stats.Atk * sm.AtkMul;
            double dd = def.Entity.Stats.Def * sm.DefMul;
            return Math.Max((a * (m.Power / 50.0)) * AffinityMod(m.Element, def.Entity) * (def.Guarding ? 0.7 : 1) - dd * 0.4, att.Entity.Stats.Atk * 0.05);
        }

        /// <summary>
        /// Ultimate needs a full 100 energy. Under Buddies rules it is also blocked while
        /// void_drain is active. Guard and catalyst are always allowed, and other slots need a
        /// defined move whose cost the current energy covers.
        /// </summary>
        public static bool Affordable(BattleState st, Participant p, string slot)
        {
            if (slot == "ultimate") return p.Energy >= 100 && ((st.Rules < BattleRules.Buddies) || !StatusEffects.Has(p, "void_drain"));
            if (slot == "guard" || slot == "catalyst") return true;
            var mv = p.Entity.Moves.Get(slot);
            return mv != null && p.Energy >= mv.Energy;
        }

        // Move-name -> inflicted status mapping for the on-target tactical moves.
        static string TacticalStatusOnTarget(string moveName)
        {
            switch (moveName)
            {
                case "Armor Etch": return "def_down";
                case "Signal Jammer": return "jam";
                case "Neural Dampener": return "shock";
            }
            return null;
        }

        /// <summary>
        /// Returns a slot string. A lethal move wins first, checked as basic, tactical, heavy,
        /// ultimate. Then come the gated rules, then a weighted random pick. MC is indexed 0 to 8,
        /// and each "rng.Next() &lt; MC[k]" acts as a probability gate. Because &amp;&amp;
        /// short-circuits, a draw is taken only when the earlier conditions in its rule hold. The
        /// number of draws therefore depends on the state and shifts every later draw.
        /// </summary>
        public static string Choose(BattleState st)
        {
            var i = st.CurrentActorIndex;
            var o = i == 0 ? 1 : 0;
            var me = st.Participants[i];
            var opp = st.Participants[o];
            var mv = me.Entity.Moves;
            var rng = Rng(st);
            var MC = (st.Rules >= BattleRules.Evo && me.Entity.Evo != null) ? me.Entity.Evo.Ai : EvoWar.AI_TODAY;
            var evoPrefer = (st.Rules >= BattleRules.Evo && me.Entity.Evo != null) ? me.Entity.Evo.Prefer : null;
            bool ext = st.Rules >= BattleRules.Buddies;
            double hpFrac = (double)me.CurrentHp / me.MaxHp;
            bool canUlt = Affordable(st, me, "ultimate");
            bool canHeavy = Affordable(st, me, "heavy");
            bool canTac = Affordable(st, me, "tactical");
            double basicD = Estimate(st, i, "basic");
            double tacD = Estimate(st, i, "tactical");
            double heavyD = Estimate(st, i, "heavy");
            double ultD = Estimate(st, i, "ultimate");
            int oh = opp.CurrentHp;
            // Basic is returned when lethal without an affordability check.
            if (basicD >= oh) return "basic";
            if (canTac && tacD >= oh) return "tactical";
            if (canHeavy && heavyD >= oh) return "heavy";
            if (canUlt && ultD >= oh) return "ultimate";
            // Repair is considered only under 40% HP, and regrow catalysts only under 50% HP.
            if (ext && canTac && mv.Tactical != null && mv.Tactical.Name == "Repair Protocol" && hpFrac < 0.4 && rng.Next() < MC[5]) return "tactical";
            if (ext && hpFrac < 0.50 && Battle.CatalystCategory(me.Entity.Classification) == "regrow" && rng.Next() < MC[4]) return "catalyst";
            if (canUlt && SmartAi.AffinityMod(mv.Ultimate.Element, opp.Entity) > 0 && rng.Next() < MC[0])
                return "ultimate";
            // The opponent's threat is its best estimated hit. Its ultimate counts only when its
            // energy is within 20 of full.
            double oppThreat = 0;
            foreach (string sl in new[] { "basic", "heavy", "tactical", "ultimate" })
            {
                if (sl == "ultimate" && opp.Energy + 20 < 100) continue;
                oppThreat = Math.Max(oppThreat, Estimate(st, o, sl));
            }
            // Guard triggers when below 35% HP and the biggest threat exceeds 55% of current HP.
            // Example: 30 HP left, so a threat above 16.5 qualifies.
            if (hpFrac < 0.35 && oppThreat > me.CurrentHp * 0.55 && !me.Guarding && rng.Next() < MC[1]) return "guard";
            if (ext && !me.Guarding && opp.Energy + 20 >= 100 && Estimate(st, o, "ultimate") >= me.CurrentHp && rng.Next() < MC[6]) return "guard";
            // Catalyst is used only when none is held and HP is above 30%.
            if (me.Catalyst == null && hpFrac > 0.3 && rng.Next() < MC[2]) return "catalyst";
            if (ext && canTac && mv.Tactical != null && mv.Tactical.Name == "System Overclock" && hpFrac > 0.5 && !StatusEffects.Has(me, "atk_up") && rng.Next() < MC[7]) return "tactical";
            // Basic is taken to keep building energy when the ultimate estimate is over 1.6 times
            // the heavy estimate.
            if (me.Energy < 100 && ultD > heavyD * 1.6 && rng.Next() < MC[3]) return "basic";
            // Weights are basic = basicD + 1.5 and heavy = heavyD * MC[8]. Tactical adds 6 on a
            // weak-affinity target and is multiplied by 0.4 if its status is already on the
            // target. Each weight is at least 0.2, and the Evo preference multiplies one weight by
            // 1.25.
            double wb = Math.Max(0.2, basicD + 1.5);
            double wh = canHeavy ? Math.Max(0.2, heavyD * MC[8]) : 0;
            double wt = 0;
            if (canTac)
            {
                wt = tacD + (SmartAi.AffinityMod(mv.Tactical.Element, opp.Entity) > 1 ? 6 : 0);
                // A tactical whose status is already active on the target is a weak choice.
                var ts = TacticalStatusOnTarget(mv.Tactical.Name);
                if (ext && ts != null && StatusEffects.Has(opp, ts)) wt *= 0.4;
                wt = Math.Max(0.2, wt);
            }
            if (evoPrefer == "basic") wb *= 1.25;
            else if (evoPrefer == "heavy") wh *= 1.25;
            else if (evoPrefer == "tactical") wt *= 1.25;
            // Roulette selection: subtract each weight in turn. Example: wb 10, wh 20 and no
            // tactical give tot 30. A draw of 0.5 gives r = 15, minus 10 leaves 5, minus 20 is at
            // or below 0, so heavy. Basic is the final fallback.
            double tot = wb + wh + wt;
            double r = rng.Next() * tot;
            r -= wb; if (r <= 0) return "basic";
            if (canHeavy) { r -= wh; if (r <= 0) return "heavy"; }
            if (canTac) { r -= wt; if (r <= 0) return "tactical"; }
            return "basic";
        }
    }

    /// <summary>
    /// Fresh marks a status that skips its first end-of-turn countdown. SkipNext marks a lost turn
    /// pending. Clone copies all fields shallowly, which fully separates these value and string
    /// fields.
    /// </summary>
    public sealed class StatusInstance
    {
        public string Kind;
        public int TurnsLeft;
        public int Stacks;
        public bool SkipNext;
        public bool Fresh;
        public StatusInstance Clone()
        {
            return (StatusInstance)MemberwiseClone();
        }
    }

    /// <summary>
    /// Being a struct, Neutral is copied into each ModsFor result, so edits never touch the shared
    /// default.
    /// </summary>
    public struct StatusMods
    {
        public double AtkMul;
        public double DefMul;
        public double AccDelta;
        public static readonly StatusMods Neutral = new StatusMods { AtkMul = 1.0, DefMul = 1.0, AccDelta = 0.0 };
    }

    public static class StatusEffects
    {
        // tunables: element-element status apply
        public const double ELEMENT_APPLY_CHANCE = 0.30;
        public const int BURN_TURNS = 3;
        public const double BURN_PCT = 0.06;
        public const int FREEZE_TURNS = 1;
        public const double FREEZE_SKIP_CHANCE = 0.35;
        public const int POISON_TURNS = 4;
        public const double POISON_PCT = 0.04;
        public const int POISON_MAX_STACKS = 2;
        public const int STUN_TURNS = 1;
        public const int SHOCK_TURNS = 2;
        public const double SHOCK_ACC = -0.15;
        public const int VOID_TURNS = 2;
        public const int VOID_ENERGY = 10;

        // tunables: tactical moves
        public const int ATKUP_TURNS = 3;
        public const double ATKUP_MUL = 1.15;
        public const int DEFDOWN_TURNS = 3;
        public const double DEFDOWN_MUL = 0.80;
        public const int JAM_TURNS = 2;
        public const double JAM_ACC = -0.20;
        public const double REPAIR_PCT = 0.25;

        public const string MOVE_ARMOR_ETCH = "Armor Etch";
        public const string MOVE_NEURAL_DAMPENER = "Neural Dampener";
        public const string MOVE_SYSTEM_OVERCLOCK = "System Overclock";
        public const string MOVE_REPAIR_PROTOCOL = "Repair Protocol";
        public const string MOVE_SIGNAL_JAMMER = "Signal Jammer";

        static string I(int v) { return v.ToString(System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Returns -1 when the participant is not one of the state's two by reference.
        /// </summary>
        static int Idx(BattleState ns, Participant p) => ReferenceEquals(ns.Participants[0], p) ? 0
            : (ReferenceEquals(ns.Participants[1], p) ? 1 : -1);

        /// <summary>
        /// Returns the first match. Apply keeps at most one entry per kind, so the first match is
        /// the only one.
        /// </summary>
        public static StatusInstance Find(Participant p, string kind)
        {
            foreach (var st in p.Statuses) if (st.Kind == kind) return st;
            return null;
        }
        public static bool Has(Participant p, string kind) => Find(p, kind) != null;

        public static string StatusForElement(string element)
        {
            switch (element)
            {
                case "Thermal": return "burn";
                case "Cryo": return "freeze";
                case "Corrosive": return "poison";
                case "Void": return "void_drain";
                case "Volt": return "shock";
                case "Kinetic": return "stun";
                default: return null;
            }
        }

        /// <summary>
        /// Attack boost is read from the attacker, defense cut from the defender, and accuracy
        /// penalties from the attacker. Shock and jam add up to -0.35.
        /// </summary>
        public static StatusMods ModsFor(Participant att, Participant def)
        {
            var m = StatusMods.Neutral;
            if (Has(att, "atk_up")) m.AtkMul = ATKUP_MUL;
            if (Has(def, "def_down")) m.DefMul = DEFDOWN_MUL;
            if (Has(att, "shock")) m.AccDelta += SHOCK_ACC;
            if (Has(att, "jam")) m.AccDelta += JAM_ACC;
            return m;
        }

        /// <summary>
        /// Returns true once the actor's HP reaches 0, skipping any remaining statuses. Burn is
        /// floor(maxHp*0.06) with a minimum of 1, so 120 max HP takes 7. Poison scales by stacks:
        /// 120 max HP at 2 stacks gives floor(9.6) = 9. Kinds other than burn, poison and
        /// void_drain do nothing here.
        /// </summary>
        public static bool OnTurnStart(BattleState ns, Participant att, Participant def)
        {
            foreach (var st in att.Statuses.ToArray())
            {
                if (st.Kind == "burn")
                {
                    int dmg = Math.Max(1, JsMath.FloorInt(att.MaxHp * BURN_PCT));
                    att.CurrentHp = Math.Max(0, att.CurrentHp - dmg);
                    ns.Logs.Add(new LogEntry { Kind = "status", Actor = att.Name, Status = st.Kind, Damage = dmg,
                        Msg = att.Name + " burns for " + I(dmg) + ".", ActorIdx = Idx(ns, att) });
                }
                else if (st.Kind == "poison")
                {
                    int dmg = Math.Max(1, JsMath.FloorInt(att.MaxHp * POISON_PCT * st.Stacks));
                    att.CurrentHp = Math.Max(0, att.CurrentHp - dmg);
                    ns.Logs.Add(new LogEntry { Kind = "status", Actor = att.Name, Status = st.Kind, Damage = dmg, Stacks = st.Stacks,
                        Msg = att.Name + " takes " + I(dmg) + " poison damage (x" + I(st.Stacks) + ").", ActorIdx = Idx(ns, att) });
                }
                else if (st.Kind == "void_drain")
                {
                    // The log reports the energy actually removed, which is less than 10 when
                    // energy is near 0.
                    int before = att.Energy;
                    att.Energy = Math.Max(0, att.Energy - VOID_ENERGY);
                    ns.Logs.Add(new LogEntry { Kind = "status", Actor = att.Name, Status = st.Kind, Energy = att.Energy,
                        Msg = att.Name + " is drained: -" + I(before - att.Energy) + " energy.", ActorIdx = Idx(ns, att) });
                }
                if (att.CurrentHp <= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when the turn is lost. Stun is checked first and always consumes the whole
        /// status. Freeze costs a turn only when SkipNext is set. A freeze without it stays until
        /// it expires.
        /// </summary>
        public static bool ConsumeSkip(BattleState ns, Participant att)
        {
            var st = Find(att, "stun");
            if (st != null)
            {
                att.Statuses.Remove(st);
                ns.Logs.Add(new LogEntry { Kind = "skip", Actor = att.Name, Status = st.Kind,
                    Msg = att.Name + " is STUNNED and cannot act.", ActorIdx = Idx(ns, att) });
                return true;
            }
            var fz = Find(att, "freeze");
            if (fz != null && fz.SkipNext)
            {
                att.Statuses.Remove(fz);
                ns.Logs.Add(new LogEntry { Kind = "skip", Actor = att.Name, Status = fz.Kind,
                    Msg = att.Name + " is FROZEN and cannot act.", ActorIdx = Idx(ns, att) });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Iterates a copy because expired entries are removed during the loop. A Fresh entry skips
        /// one decrement. A self-applied atk_up of 3 turns therefore lasts the turn it was applied
        /// plus three more turn ends.
        /// </summary>
        public static void OnTurnEnd(BattleState ns, Participant att)
        {
            foreach (var st in att.Statuses.ToArray())
            {
                if (st.Fresh) { st.Fresh = false; continue; }
                st.TurnsLeft -= 1;
                if (st.TurnsLeft <= 0)
                {
                    att.Statuses.Remove(st);
                    ns.Logs.Add(new LogEntry { Kind = "expire", Actor = att.Name, Status = st.Kind,
                        Msg = att.Name + "'s " + st.Kind + " wears off.", ActorIdx = Idx(ns, att) });
                }
            }
        }

        /// <summary>
        /// Element statuses need a landed, non-immune hit. Stun comes only from a heavy critical
        /// hit, and the apply roll succeeds 30% of the time. Freeze then rolls a separate 35%
        /// chance to set the skip.
        /// </summary>
        public static void OnAttackResolved(BattleState ns, Mulberry32 rng, Participant att, Participant def,
                                            string action, Move move, DamageResult r, bool landed)
        {
            if (landed && r.Affinity != "immune")
            {
                var kind = StatusForElement(move.Element);
                if (kind != null && (kind != "stun" || (action == "heavy" && r.IsCrit)))
                {
                    if (rng.Next() < ELEMENT_APPLY_CHANCE)
                    {
                        bool skipNext = false;
                        if (kind == "freeze") skipNext = rng.Next() < FREEZE_SKIP_CHANCE;
                        Apply(ns, att, def, kind, skipNext);
                    }
                }
            }

            // Target debuffs need the move to land, while Overclock and Repair act on the user
            // even on a miss.
            if (action == "tactical")
            {
                switch (move.Name)
                {
                    case MOVE_ARMOR_ETCH: if (landed) Apply(ns, att, def, "def_down", false); break;
                    case MOVE_NEURAL_DAMPENER: if (landed) Apply(ns, att, def, "shock", false); break;
                    case MOVE_SIGNAL_JAMMER: if (landed) Apply(ns, att, def, "jam", false); break;
                    case MOVE_SYSTEM_OVERCLOCK: Apply(ns, att, att, "atk_up", false); break;
                    case MOVE_REPAIR_PROTOCOL:
                    {
                        // The heal is a quarter of max HP capped at max, and the log shows the
                        // amount actually gained. At 100 max HP and 90 current, that is 10.
                        int heal = JsMath.RoundInt(att.MaxHp * REPAIR_PCT);
                        int before = att.CurrentHp;
                        att.CurrentHp = Math.Min(att.MaxHp, att.CurrentHp + heal);
                        ns.Logs.Add(new LogEntry { Kind = "heal", Actor = att.Name, Move = move.Name,
                            Heal = att.CurrentHp - before, Msg = att.Name + " runs " + move.Name + ": +" + I(att.CurrentHp - before) + " HP.", ActorIdx = Idx(ns, att) });
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reapplying resets the duration to full rather than extending it. Poison gains a stack up
        /// to 2. SkipNext can be set by a refresh but never cleared by one. Stun always sets
        /// SkipNext, and an unknown kind throws. Statuses placed on oneself are Fresh.
        /// </summary>
        public static void Apply(BattleState ns, Participant source, Participant target, string kind, bool skipNext)
        {
            int turns; bool stackable = false;
            switch (kind)
            {
                case "burn": turns = BURN_TURNS; break;
                case "freeze": turns = FREEZE_TURNS; break;
                case "poison": turns = POISON_TURNS; stackable = true; break;
                case "stun": turns = STUN_TURNS; skipNext = true; break;
                case "shock": turns = SHOCK_TURNS; break;
                case "void_drain": turns = VOID_TURNS; break;
                case "atk_up": turns = ATKUP_TURNS; break;
                case "def_down": turns = DEFDOWN_TURNS; break;
                case "jam": turns = JAM_TURNS; break;
                default: throw new ArgumentException("unknown status: " + kind);
            }

            bool fresh = ReferenceEquals(source, target);
            var existing = Find(target, kind);
            if (existing != null)
            {
                existing.TurnsLeft = turns;
                existing.Fresh = fresh;
                if (stackable) existing.Stacks = Math.Min(POISON_MAX_STACKS, existing.Stacks + 1);
                if (skipNext) existing.SkipNext = true;
                ns.Logs.Add(new LogEntry { Kind = "apply", Actor = source.Name, Target = target.Name, Status = kind,
                    Stacks = stackable ? (int?)existing.Stacks : null,
                    Msg = target.Name + " " + Verb(kind) + " (refreshed" + (stackable ? ", x" + I(existing.Stacks) : "") + ").",
                    ActorIdx = Idx(ns, source), TargetIdx = Idx(ns, target) });
                return;
            }
            target.Statuses.Add(new StatusInstance { Kind = kind, TurnsLeft = turns, Stacks = 1, SkipNext = skipNext, Fresh = fresh });
            ns.Logs.Add(new LogEntry { Kind = "apply", Actor = source.Name, Target = target.Name, Status = kind,
                Stacks = stackable ? (int?)1 : null, Msg = target.Name + " " + Verb(kind) + ".",
                ActorIdx = Idx(ns, source), TargetIdx = Idx(ns, target) });
        }

        /// <summary>
        /// The percentages in this text are fixed and do not read the ATKUP, DEFDOWN or JAM
        /// constants.
        /// </summary>
        static string Verb(string kind)
        {
            switch (kind)
            {
                case "burn": return "is BURNING";
                case "freeze": return "is FROZEN";
                case "poison": return "is POISONED";
                case "stun": return "is STUNNED";
                case "shock": return "is SHOCKED";
                case "void_drain": return "is VOID-DRAINED";
                case "atk_up": return "is OVERCLOCKED (+15% ATK)";
                case "def_down": return "is ETCHED (-20% DEF)";
                case "jam": return "is JAMMED (-20% accuracy)";
                default: return "is " + kind;
            }
        }
    }
}

namespace Buddies.Arena.Kit
{
    using System;
    using System.Collections.Generic;
    using Buddies.Core.Pixels;
    using Buddies.Evolution.Pixels;
    /// <summary>
    /// One battle turn, with the old state beside the new one and the engine's log
    /// between them. Reconstructed results that disagree with the engine never reach the
    /// screen: the turn carries <see cref="Drift"/> and the caller re-solves it instead.
    /// </summary>
    public sealed class TurnScript
    {
        public int Actor;
        public string Action;
        public readonly List<Beat> Beats = new List<Beat>(16);
        /// <summary>-1 until the turn settles a ko.</summary>
        public int Winner = -1;
        public bool Drift;
        public string DriftWhy;
        /// <summary>The energy of each side once the actor's own +20 is added.</summary>
        public int En0Start;
        public int En1Start;

        /// <summary>Reconstructs the turn performed by prev's actor, checks it against next.</summary>
        public TurnScript Build(BattleState prev, BattleState next, string action)
        {
            // The instance is reused, so every output field is reset before building.
            Beats.Clear();
            Drift = false;
            DriftWhy = null;
            Winner = -1;
            Actor = prev.CurrentActorIndex;
            Action = action;
            int a = Actor, t = (1 - Actor);
            var hp = new[] { prev.Participants[0].CurrentHp, prev.Participants[1].CurrentHp };
            var mx = new[] { prev.Participants[0].MaxHp, prev.Participants[1].MaxHp };
            var en = new[] { prev.Participants[0].Energy, prev.Participants[1].Energy };
            // An inactive state returns before the +20 and before any beats, so the energy start
            // fields keep earlier values.
            if (!prev.IsActive) { return this; }          // an idle turn has nothing to show
            // The actor gains 20 energy, capped at 100, before anything else is replayed; for
            // example 90 becomes 100, not 110.
            en[a] = Math.Min(100, en[a] + 20);
            En0Start = en[0]; En1Start = en[1];
            bool spent = false;
            Entity serving = prev.Participants[a].Entity;
            Move card = BattleActions.IsAttack(action) ? serving.Moves.Get(action) : null;
            // Only the log entries added by this turn are replayed, those beyond prev's count.
            for (int i = prev.Logs.Count; i < next.Logs.Count; i++)
            {
                LogEntry le = next.Logs[i];
                var b = new Beat
                {
                    Actor = le.ActorIdx, Target = le.TargetIdx,
                    Action = action, Msg = le.Msg, Status = le.Status,
                    Stacks = le.Stacks ?? 0,
                };
                switch (le.Kind)
                {
                    // These entries change nothing tracked here, so they get no beat.
                    case "yield": case "extra": case "first": continue;   // no beat of their own
                    case "status":                              // a condition's scheduled drain or steal
                        b.Kind = BeatKind.Tick;
                        if (le.Damage.HasValue) { b.Amount = le.Damage.Value; Hurt(hp, le.ActorIdx, b.Amount); }
                        else if (le.Energy.HasValue) { b.Amount = en[le.ActorIdx] - le.Energy.Value; en[le.ActorIdx] = le.Energy.Value; }
                        break;
                    case "skip": b.Kind = BeatKind.Skip; break;
                    case "guard": b.Kind = BeatKind.Guard; if (le.Energy.HasValue) { en[le.ActorIdx] = le.Energy.Value; } break;
                    case "catalyst":
                        b.Kind = BeatKind.Catalyst; b.Status = le.Cat;
                        // A catalyst always adds 8 energy, capped at 100, whether or not it also
                        // heals.
                        en[le.ActorIdx] = Math.Min(100, en[le.ActorIdx] + 8);
                        if (le.Heal.HasValue) { b.Amount = le.Heal.Value; hp[le.ActorIdx] = Math.Min(mx[le.ActorIdx], hp[le.ActorIdx] + b.Amount); }
                        break;
                    case "fail":
                        b.Kind = BeatKind.Fail;
                        b.Move = card != null ? card.Name : le.Move;
                        b.Element = card != null ? card.Element : null;
                        break;
                    case "miss": case "hit": case "crit":
                        if (le.Refract == true)
                        {
                            // the defending catalyst answered this strike with its own damage
                            b.Kind = BeatKind.Refract; b.Amount = le.Damage ?? 0; b.Move = "REFRACT";
                            // Refract damage lands on the log's target and never charges the
                            // move's energy cost.
                            Hurt(hp, le.TargetIdx, b.Amount);
                            break;
                        }
                        b.Kind = BeatKind.Attack;
                        b.Move = le.Move;
                        b.Element = card != null ? card.Element : null;   // "miss" carries no element in the log
                        b.Outcome = (le.Kind == "miss") ? (le.Phased == true ? "phased" : "miss") : le.Kind;
                        b.Affinity = le.Affinity;
                        b.Amount = le.Damage ?? 0;
                        // Guarding is read from the prev state, so a guard raised within this same
                        // turn is not shown.
                        b.Guarded = prev.Participants[t].Guarding;
                        if (!spent && card != null)     // the move's price comes off the actor, once
                        {
                            spent = true;
                            // An ultimate costs 100 whatever its card says; a card with zero
                            // energy is free even for an ultimate.
                            int cost = action == "ultimate" ? 100 : card.Energy;
                            if (card.Energy != 0) { en[a] = Math.Max(0, en[a] - cost); }
                        }
                        // Hits are applied only when positive, and Hurt clamps at zero, so
                        // overkill shows as 0 hp.
                        if (b.Amount > 0) { Hurt(hp, le.TargetIdx, b.Amount); }
                        break;
                    case "apply": b.Kind = BeatKind.Apply; break;
                    case "heal":
                        b.Kind = BeatKind.Heal; b.Move = le.Move; b.Amount = le.Heal ?? 0;
                        hp[le.ActorIdx] = Math.Min(mx[le.ActorIdx], hp[le.ActorIdx] + b.Amount);
                        break;
                    case "expire": b.Kind = BeatKind.Expire; break;
                    case "passive":
                        b.Kind = BeatKind.Passive;
                        if (le.Heal.HasValue) { b.Amount = le.Heal.Value; hp[le.ActorIdx] = Math.Min(mx[le.ActorIdx], hp[le.ActorIdx] + b.Amount); }
                        else if (le.Damage.HasValue) { b.Amount = le.Damage.Value; Hurt(hp, le.TargetIdx, b.Amount); }
                        else if (le.Energy.HasValue) { b.Amount = le.Energy.Value - en[le.ActorIdx]; en[le.ActorIdx] = le.Energy.Value; }
                        break;
                    case "win":
                        b.Kind = BeatKind.Ko;
                        Winner = le.ActorIdx;
                        break;
                    default:
                        // An unknown kind marks drift and adds no beat, and the rest of the log is
                        // still replayed.
                        Drift = true; DriftWhy = "unknown log kind " + le.Kind;
                        continue;
                }
                b.Hp0 = hp[0]; b.Hp1 = hp[1]; b.En0 = en[0]; b.En1 = en[1];
                Beats.Add(b);
            }
            if (next.Winner.HasValue && Winner < 0)     // a ko the log did not announce
            {
                Winner = next.Winner.Value;
                // A synthetic ko beat is appended so the replay always ends on the winner the
                // engine chose.
                Beats.Add(new Beat { Kind = BeatKind.Ko, Actor = Winner, Target = 1 - Winner,
                    Action = action, Hp0 = hp[0], Hp1 = hp[1], En0 = en[0], En1 = en[1] });
            }
            // If the reconstruction above ever disagrees with the state the engine actually
            // returned, the caller re-solves the turn instead of animating a fiction.
            for (int i = 0; i < 2; i++)
            {
                if (hp[i] != next.Participants[i].CurrentHp)
                {
                    Drift = true; DriftWhy = "hp" + i + " " + hp[i] + " vs " + next.Participants[i].CurrentHp;
                }
                if (en[i] != next.Participants[i].Energy)
                {
                    // Energy mismatches are appended to any hp reason so that every difference is
                    // reported.
                    Drift = true; DriftWhy = (DriftWhy != null ? DriftWhy + "; " : "") + "en" + i + " " + en[i] + " vs " + next.Participants[i].Energy;
                }
            }
            return this;
        }

        /// <summary>
        /// Indices outside 0 and 1 are ignored, so a log entry without a target changes no hp.
        /// </summary>
        private static void Hurt(int[] hp, int who, int dmg) { if (who >= 0 && who < 2) { hp[who] = Math.Max(0, hp[who] - dmg); } }
    }
}

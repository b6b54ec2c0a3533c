/*
 * Picks one passive trait per battle entity and applies passive effects after each action in a
 * two-participant battle. Of(Entity) hashes the entity's SeedKey, or its Name when SeedKey is
 * empty, into an index over ALL. The rules-aware overload lets Evo.Passive replace that choice
 * from HeroBattleV016 onward. AfterAction resolves both participants' passives through that
 * overload, changes HP and energy in place on the BattleState, and appends one log entry per
 * effect that fires. The attacker's own effects are applied first, then damage-based ones, then
 * the defender's reactions.
 */
using System;
using System.Globalization;

namespace Buddies.Core.Pixels {
  // One passive trait per Entity, derived from a hash of its SeedKey (or its name),
  // so every client derives the same trait. Newer rule sets may force one per entity.
  public static class Passives {
    public const double REGEN_PCT = 0.04;
    public const int OVERCLOCK_ENERGY = 12;
    public const double THORNS_PCT = 0.15;
    public const double LIFESTEAL_PCT = 0.20;
    public const double BULWARK_PCT = 0.20;
    public const double LASTSTAND_PCT = 0.25;
    /// <summary>
    /// A fraction of MaxHp used as the trigger threshold, not a damage bonus.
    /// </summary>
    public const double LASTSTAND_BELOW = 0.35;

    /// <summary>
    /// The hash maps onto positions in this array, so reordering, inserting or removing entries
    /// changes the passive of every existing entity. The description strings are literal text and
    /// do not read the constants above.
    /// </summary>
    public static readonly PassiveInfo[] ALL = {
      new PassiveInfo("regen", "SELF-REPAIR", "Heals 4% max HP at end of its turn."),
      new PassiveInfo("overclock", "OVERCLOCKED", "+12 bonus energy each turn."),
      new PassiveInfo("thorns", "RETALIATION PLATING", "Reflects 15% of damage taken to the attacker."),
      new PassiveInfo("lifesteal", "VAMPIRIC ROUTINE", "Heals for 20% of damage dealt."),
      new PassiveInfo("bulwark", "ADAPTIVE ARMOR", "Absorbs 20% of incoming damage."),
      new PassiveInfo("laststand", "ADRENALINE SURGE", "+25% damage while below 35% HP."),
    };

    // 32-bit FNV-1a over the seed key (or the name when there is none).
    public static PassiveInfo Of(Entity e) {
      // A null entity, or one with no SeedKey and a null Name, hashes an empty string, so all such
      // entities share one passive.
      string h = e == null ? "" : (string.IsNullOrEmpty(e.SeedKey) ? (e.Name ?? "") : e.SeedKey);
      uint hh = 2166136261u;
      for (int i = 0; i < h.Length; i++) {
        // XORs in each UTF-16 code unit, then multiplies by the FNV prime, relying on uint
        // wrapping modulo 2^32.
        hh ^= h[i];
        hh *= 16777619u;
      }
      return ALL[hh % (uint)ALL.Length];
    }

    // Newer rules: Evo.Passive may override the hashed passive (must be a known key).
    public static PassiveInfo Of(Entity e, BattleRules rules) {
      // Compares enum values numerically, so every rule set declared with a value at or above
      // HeroBattleV016 allows the override. An unknown key throws instead of falling back to the
      // hash.
      if ((int)rules >= (int)BattleRules.HeroBattleV016
          && e != null && e.Evo != null && e.Evo.Passive != null) {
        PassiveInfo forced = ByKey(e.Evo.Passive);
        if (forced == null) throw new ArgumentException(
          "EvoWar.Passive '" + e.Evo.Passive + "' is no passive");
        return forced;
      }
      return Of(e);
    }

    public static PassiveInfo ByKey(string key) {
      // Uses a linear scan with case-sensitive ordinal equality. A null or unmatched key returns
      // null.
      foreach (PassiveInfo p in ALL) if (p.Key == key) return p;
      return null;
    }

    /// <summary>
    /// Uses invariant culture so log numbers read the same under every locale.
    /// </summary>
    private static string I(int v) {
      return v.ToString(CultureInfo.InvariantCulture);
    }

    // Applied after every executed action while both participants are still standing.
    internal static void AfterAction(BattleState ns, int ai, int dealt) {
      int di = ai == 0 ? 1 : 0;
      Participant A = ns.Participants[ai], D = ns.Participants[di];
      // No passive fires once either side is at 0 HP or below.
      if (A.CurrentHp <= 0 || D.CurrentHp <= 0) return;
      string ps = Of(A.Entity, ns.Rules).Key;
      string pd = Of(D.Entity, ns.Rules).Key;
      if (ps == "regen" && A.CurrentHp < A.MaxHp) {
        // Heals 4% of MaxHp, at least 1, for example MaxHp 120 → 4.8 → 5. The logged amount is the
        // gain actually applied after capping at MaxHp.
        int amt = Math.Max(1, JsMath.RoundInt(A.MaxHp * REGEN_PCT));
        int before = A.CurrentHp;
        A.CurrentHp = Math.Min(A.MaxHp, A.CurrentHp + amt);
        Log(ns, "passive", A, ai, null, -1, "regen", A.CurrentHp - before, null, null,
            A.Name + "'s SELF-REPAIR restores " + I(A.CurrentHp - before) + " HP.");
      }
      // Energy is capped at 100. For example, 95 rises to 100 and the log reports +5, not +12.
      if (ps == "overclock" && A.Energy < 100) {
        int before = A.Energy;
        A.Energy = Math.Min(100, A.Energy + OVERCLOCK_ENERGY);
        Log(ns, "passive", A, ai, null, -1, "overclock", null, null, A.Energy,
            A.Name + "'s OVERCLOCKED core banks +" + I(A.Energy - before) + " energy.");
      }
      // Regen and overclock run even on actions that dealt nothing. The effects below need
      // positive damage.
      if (dealt <= 0) return; // the remaining passives key off actual damage
      if (ps == "lifesteal" && A.CurrentHp < A.MaxHp) {
        // An entity has only one passive, so at most one of the attacker's lifesteal and laststand
        // branches can run. For example, dealt 40 heals 8.
        int amt = Math.Max(1, JsMath.RoundInt(dealt * LIFESTEAL_PCT));
        int before = A.CurrentHp;
        A.CurrentHp = Math.Min(A.MaxHp, A.CurrentHp + amt);
        Log(ns, "passive", A, ai, D, di, "lifesteal", A.CurrentHp - before, null, null,
            A.Name + "'s VAMPIRIC ROUTINE drains " + I(A.CurrentHp - before) + " HP.");
      }
      // The threshold compares against a double. With MaxHp 100, the surge needs HP below 35. The
      // extra damage is 25% of dealt, at least 1, for example 40 → 10.
      if (ps == "laststand" && A.CurrentHp < A.MaxHp * LASTSTAND_BELOW) {
        int extra = Math.Max(1, JsMath.RoundInt(dealt * LASTSTAND_PCT));
        int before = D.CurrentHp;
        D.CurrentHp = Math.Max(0, D.CurrentHp - extra);
        Log(ns, "passive", A, ai, D, di, "laststand", null, before - D.CurrentHp, null,
            A.Name + "'s ADRENALINE SURGE deals " + I(before - D.CurrentHp) + " more.");
        // Skipping the return would let bulwark heal or thorns fire from a defender already at 0
        // HP.
        if (D.CurrentHp <= 0) return; // a knocked-out defender does not react
      }
      // Heals the defender after the hit by 20% of dealt, capped at MaxHp, rather than reducing
      // the hit. The laststand bonus is not counted in dealt.
      if (pd == "bulwark" && D.CurrentHp < D.MaxHp) {
        int amt = Math.Max(1, JsMath.RoundInt(dealt * BULWARK_PCT));
        int before = D.CurrentHp;
        D.CurrentHp = Math.Min(D.MaxHp, D.CurrentHp + amt);
        Log(ns, "passive", D, di, null, -1, "bulwark", D.CurrentHp - before, null, null,
            D.Name + "'s ADAPTIVE ARMOR absorbs " + I(D.CurrentHp - before) + ".");
      }
      // Has no HP check on the attacker, so reflected damage (15% of dealt, at least 1, for
      // example 20 → 3) can knock the attacker out.
      if (pd == "thorns") {
        int amt = Math.Max(1, JsMath.RoundInt(dealt * THORNS_PCT));
        int before = A.CurrentHp;
        A.CurrentHp = Math.Max(0, A.CurrentHp - amt);
        Log(ns, "passive", D, di, A, ai, "thorns", null, before - A.CurrentHp, null,
            D.Name + "'s RETALIATION PLATING returns " + I(before - A.CurrentHp) + ".");
      }
    }

    // heal/damage/energy are set only when they changed something.
    private static void Log(BattleState ns, string kind, Participant actor, int actorIdx,
        Participant target, int targetIdx, string key, int? heal = null, int? damage = null,
        int? energy = null, string msg = null) {
      // A null target gives a null Target name. Callers pair it with targetIdx -1.
      ns.Logs.Add(new LogEntry {
        Kind = kind, Actor = actor.Name, Target = target?.Name, Status = key,
        Heal = heal, Damage = damage, Energy = energy, Msg = msg,
        ActorIdx = actorIdx, TargetIdx = targetIdx,
      });
    }
  }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Buddies.Data.Circuit;
using Buddies.Data.Market;
using Buddies.Evolution.Pixels;

namespace Buddies.Arena.Kit
{
    /// <summary>
    /// The battle plans a curator equips. THE SIX are earned by a first win in their mode
    /// (013's PieceGrants pairs them); the rest are Market pieces. Each reads its lean from the
    /// catalogue's own line: "+10% max HP", "+20 energy".
    /// </summary>
    public static class Doctrines
    {
        static List<Doctrine> _all;

        public static IList<Doctrine> All
        {
            get
            {
                if (_all != null) return _all;
                var l = new List<Doctrine>();
                foreach (CosItem it in Cosmetics.OfKind("doctrine"))
                {
                    int b = Array.IndexOf(PieceGrants.BaseDoctrines, it.Id);
                    l.Add(Make(it, b >= 0 ? PieceGrants.BaseDoctrineModes[b] : null));
                }
                // the six first, in their earning order (a stable sort keeps the rest in catalogue order)
                _all = l.OrderBy(Order).ToList();
                return _all;
            }
        }

        static int Order(Doctrine d)
        {
            int i = Array.IndexOf(PieceGrants.BaseDoctrines, "doctrine:" + d.Key);
            return i >= 0 ? i : PieceGrants.BaseDoctrines.Length;
        }

        static readonly Regex HpRx = new Regex(@"([+-]\d+)% max HP", RegexOptions.CultureInvariant);
        static readonly Regex EnRx = new Regex(@"([+-]\d+) (?:starting )?energy", RegexOptions.CultureInvariant);

        static Doctrine Make(CosItem it, string mode)
        {
            string desc = it.Desc ?? "";
            Match h = HpRx.Match(desc), e = EnRx.Match(desc);
            double hp = h.Success ? int.Parse(h.Groups[1].Value, CultureInfo.InvariantCulture) / 100.0 : 0;
            int en = e.Success ? int.Parse(e.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            string name = it.Name ?? it.Val;
            if (name.EndsWith(" DOCTRINE", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 9);
            return new Doctrine
            {
                Key = it.Val,
                Name = name,
                Desc = desc,
                Short = Short(hp, en),
                Hp = hp,
                En = en,
                UnlockMode = mode,
            };
        }

        static string Short(double hp, int en)
        {
            var parts = new List<string>(2);
            if (hp != 0) parts.Add((hp > 0 ? "+" : "") + Math.Round(hp * 100).ToString(CultureInfo.InvariantCulture) + "% HP");
            if (en != 0) parts.Add((en > 0 ? "+" : "") + en.ToString(CultureInfo.InvariantCulture) + " EN");
            return parts.Count == 0 ? "NO LEAN" : string.Join("  ", parts);
        }

        /// <summary>The doctrine of a key ("ironclad"), or null.</summary>
        public static Doctrine Of(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (key.StartsWith("doctrine:", StringComparison.Ordinal)) key = key.Substring(9);
            foreach (Doctrine d in All) if (d.Key == key) return d;
            return null;
        }

        /// <summary>
        /// A fresh participant under a doctrine: max hp by its share (rounded, at least 1) and
        /// full, starting energy by its lean within 0..100. Null changes nothing.
        /// </summary>
        public static void Apply(Doctrine d, Participant p)
        {
            if (d == null || p == null) return;
            if (d.Hp != 0)
            {
                p.MaxHp = Math.Max(1, (int)Math.Round(p.MaxHp * (1.0 + d.Hp), MidpointRounding.AwayFromZero));
                p.CurrentHp = p.MaxHp;
            }
            if (d.En != 0) p.Energy = Math.Max(0, Math.Min(100, p.Energy + d.En));
        }
    }

    /// <summary>The one-battle boosts for the lead: OVERCLOCK hits harder, PLATING is tougher, FOCUS starts charged.</summary>
    public static class Stims
    {
        public static readonly string[] All = { "overclock", "plating", "focus" };

        public static bool Known(string key) { return key != null && Array.IndexOf(All, key) >= 0; }

        public static string Name(string key)
        {
            MarketItem it = MarketItems.Of("stim:" + key);
            return it != null ? it.Name : (key ?? "").ToUpperInvariant();
        }

        public static string Desc(string key)
        {
            MarketItem it = MarketItems.Of("stim:" + key);
            return it != null ? it.Desc : "";
        }

        /// <summary>The lead's battle copy under a stim: OVERCLOCK +20% attack, PLATING +20% defence and hp.</summary>
        public static Entity Copy(Entity e, string key)
        {
            if (e == null || (key != "overclock" && key != "plating")) return e;
            Entity c = e.BattleCopy();
            if (key == "overclock") c.Stats.Atk = (int)Math.Round(c.Stats.Atk * 1.2);
            else
            {
                c.Stats.Def = (int)Math.Round(c.Stats.Def * 1.2);
                c.Stats.Hp = (int)Math.Round(c.Stats.Hp * 1.2);
            }
            return c;
        }
    }

    /// <summary>
    /// Rest between bouts. A buddy sent out again within a quarter hour of its last rest climbs a
    /// level; three bouts in a row are free, then each further one rests it twice as long as the
    /// last (30 s, 1 min, 2 min ... at most 30 min). A buddy left alone cools back down.
    /// </summary>
    public static class Fatigue
    {
        const long Window = 15L * 60L * 1000L;
        const long FirstRest = 30L * 1000L;
        const long MaxRest = 30L * 60L * 1000L;

        public static void Apply(long now, long restUntil, int level, out int newLevel, out long restMs, out long newRestUntil)
        {
            newLevel = restUntil > 0 && now - restUntil < Window ? Math.Min(12, level + 1) : 1;
            restMs = newLevel <= 3 ? 0L : Math.Min(MaxRest, FirstRest << Math.Min(16, newLevel - 4));
            newRestUntil = now + restMs;
        }

        public static bool Resting(long restUntil, long now) { return restUntil > now; }

        public static long LeftMs(long restUntil, long now) { return Math.Max(0L, restUntil - now); }

        /// <summary>"45 s", "3 min", "1 h 5 min".</summary>
        public static string LeftText(long ms)
        {
            long s = Math.Max(0L, (ms + 999L) / 1000L);
            if (s < 60) return s.ToString(CultureInfo.InvariantCulture) + " s";
            long m = (s + 59) / 60;
            if (m < 60) return m.ToString(CultureInfo.InvariantCulture) + " min";
            return (m / 60).ToString(CultureInfo.InvariantCulture) + " h " + (m % 60).ToString(CultureInfo.InvariantCulture) + " min";
        }
    }

    /// <summary>The SURVIVAL chain: the foes it sends, how they grow, the heal between them and the pot.</summary>
    public static class SurvivalMath
    {
        /// <summary>What cashing out after a streak pays: the store's own survival payout, so shown equals paid.</summary>
        public static int Pay(int ante, int streak) { return ArenaPay.Payout("survival", "won", ante, streak); }

        /// <summary>A quarter of the carried body's max hp, between foes.</summary>
        public static int Heal(int maxHp) { return Math.Max(0, (int)Math.Round(maxHp * 0.25, MidpointRounding.AwayFromZero)); }

        /// <summary>The n-th foe's seed: a SHA-256 of the battle and the streak, so a replay meets the same chain.</summary>
        public static string FoeSeed(string battleId, int streak)
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes((battleId ?? "") + ":survival:" + streak.ToString(CultureInfo.InvariantCulture)));
                var sb = new StringBuilder(64);
                foreach (byte b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>Each foe after the first is 8% stronger than the seed's own, per step.</summary>
        public static Entity Scaled(Entity e, int idx)
        {
            if (e == null || idx <= 0) return e;
            double k = 1.0 + 0.08 * idx;
            Entity c = e.BattleCopy();
            c.Stats.Hp = (int)Math.Round(c.Stats.Hp * k);
            c.Stats.Atk = (int)Math.Round(c.Stats.Atk * k);
            c.Stats.Def = (int)Math.Round(c.Stats.Def * k);
            return c;
        }
    }

    /// <summary>The training bout's rival: its own moves and looks, the curator's lead's numbers, so the first bout is even.</summary>
    public static class TrainingEcho
    {
        public static Entity Copy(Entity rival, Entity lead)
        {
            if (rival == null || lead == null) return rival;
            Entity c = rival.BattleCopy();
            c.Stats.Hp = lead.Stats.Hp;
            c.Stats.Atk = lead.Stats.Atk;
            c.Stats.Def = lead.Stats.Def;
            c.Stats.Spd = lead.Stats.Spd;
            return c;
        }
    }

    /// <summary>Stand-in allies when the archive holds fewer buddies than a mode's deck: seeded from the soul and the deck.</summary>
    public static class Allies
    {
        public static string Seed(string soul, int n, string anchor)
        {
            return SurvivalMath.FoeSeed((soul ?? "") + "|ally|" + (anchor ?? ""), n);
        }
    }

    /// <summary>What a worn-out buddy says when it will not deploy, in its own voice.</summary>
    public static class Excuses
    {
        static readonly string[] Lines =
        {
            "My circuits are still humming from the last bout.",
            "Give me a moment. The arena takes something out of you.",
            "I fought. I need to rest before I fight again.",
            "Not yet. My systems are cooling down.",
            "Another round? Let me recover first.",
            "Send someone else this time.",
        };

        public static string Line(Entity e, string seed, long now, long restUntil, long restMs)
        {
            // one line per rest: the same refusal until the rest changes
            uint h = 2166136261u;
            foreach (char ch in (seed ?? "") + ":" + restUntil.ToString(CultureInfo.InvariantCulture)) { h ^= ch; h *= 16777619u; }
            string line = Lines[(int)(h % (uint)Lines.Length)];
            Voice v = e != null ? e.Voice : null;
            if (v == null) return line;
            return ((v.Opener ?? "") + " " + line + " " + (v.Signature ?? "")).Trim();
        }
    }

    /// <summary>The kit's number reader: invariant culture, any float form.</summary>
    public static class KitNumber
    {
        public static double Parse(string s) { return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }
    }
}

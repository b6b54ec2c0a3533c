using System;
using System.Collections.Generic;

namespace Buddies.Data.Market
{
    /// <summary>
    /// A category of the EXPLORER'S WALL - a private album of every buddy the account has been
    /// offered, with milestone rewards per category.
    /// </summary>
    public sealed class WallCat
    {
        public readonly string K;
        public readonly string N;
        public readonly string Hint;
        public readonly string Col;     // "r,g,b"
        /// <summary>
        /// A null List means the category's members come from the account's offers rather than a
        /// fixed list.
        /// </summary>
        public readonly string[] List;  // null => open-ended (the buddies the account has offered)

        public WallCat(string k, string n, string hint, string col, string[] list)
        {
            K = k; N = n; Hint = hint; Col = col; List = list;
        }

        /// <summary>The hint as plain ASCII: curly apostrophes become straight ones and middle
        /// dots become dashes.</summary>
        public string HintAscii { get { return (Hint ?? "").Replace('’', '\'').Replace('·', '-'); } }
    }

    public sealed class WallMember
    {
        public string Seed;
        public long AddedAt;
        public int Battles;
    }

    /// <summary>
    /// Full is false when Total is 0, so an empty wall never counts as complete.
    /// </summary>
    public sealed class WallCounts { public int Filled, Total, Relics, Pct;
        public readonly Dictionary<string, int> Done = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, int> Of = new Dictionary<string, int>(StringComparer.Ordinal);
        public bool Full { get { return Total > 0 && Filled >= Total; } }
        /// <summary>
        /// A missing or null category reads as 0 rather than throwing.
        /// </summary>
        public int DoneOf(string cat) { int v; return cat != null && Done.TryGetValue(cat, out v) ? v : 0; }
        public int SizeOf(string cat) { int v; return cat != null && Of.TryGetValue(cat, out v) ? v : 0; }
    }

    public sealed class WallReward
    {
        public string Id, Name, Cat;
        public bool Met, Cos, Ent;
        /// <summary>`b` - Bits.</summary>
        public int Bits;
        /// <summary>`f`/`o`/`p` - the stims.</summary>
        public int Focus, Overclock, Plating;
        public bool HasStims { get { return Focus + Overclock + Plating > 0; } }
    }

    public sealed class WallBoard
    {
        public readonly Dictionary<string, string> Slots = new Dictionary<string, string>(StringComparer.Ordinal);  // "cat:i" -> seed
        public readonly Dictionary<string, string> Grades = new Dictionary<string, string>(StringComparer.Ordinal); // seed -> grade
        public readonly HashSet<string> Claimed = new HashSet<string>(StringComparer.Ordinal);                      // milestone ids
        public WallCounts Counts = new WallCounts();
        public List<WallReward> Rewards = new List<WallReward>();

        /// <summary>
        /// A seed with no grade, or a null seed, reads as "LOST".
        /// </summary>
        public string GradeOf(string seed) { string g; return seed != null && Grades.TryGetValue(seed, out g) ? g : "LOST"; }
        /// <summary>
        /// An empty seed string is treated the same as an empty slot.
        /// </summary>
        public string SeedAt(string key) { string s; return key != null && Slots.TryGetValue(key, out s) && !string.IsNullOrEmpty(s) ? s : null; }

        /// <summary>Met, not yet claimed, in table order - what a claim must pay for.</summary>
        public List<WallReward> Claimable()
        {
            List<WallReward> gained = new List<WallReward>();
            // Table order is kept, and anything already in Claimed is skipped, so a claim never
            // pays the same milestone twice.
            foreach (WallReward r in Rewards) if (r.Met && !Claimed.Contains(r.Id)) gained.Add(r);
            return gained;
        }
    }
}

namespace Buddies.Evolution.Organism;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>Observation only: accumulates, per vale, a side file that no simulation path
/// reads, so it cannot alter a draw or an outcome. Per organism it records the light bin
/// it is awake or asleep in, the zone it stands in, its reward and punishment levels
/// against <see cref="SAT"/>, what it eats by day or night, what it makes, and the asks it
/// sends and receives. One switch: <c>B19_MEASURE=on</c> (default OFF).</summary>
public static class Measure
{
    /// <summary>
    /// Readers of the report key on this number; the header carries it, so a column whose meaning
    /// changes needs a new value here.
    /// </summary>
    public const int VERSION = 1;             // bumped when a column changes meaning

    private static readonly object InstallLock = new();

    /// <summary>Set from the B19_MEASURE environment variable. Default OFF.</summary>
    public static readonly bool On = Switch();

    /// <summary>
    /// Runs once, from the static initializer of On. Any failure reading the environment leaves the
    /// recorder off rather than failing type initialization.
    /// </summary>
    private static bool Switch()
    {
        bool on;
        try
        {
            string s = Environment.GetEnvironmentVariable("B19_MEASURE");
            // An unset variable becomes the empty string, which matches none of the accepted
            // values, so the default stays off.
            s = s == null ? "" : s.Trim().ToLowerInvariant();
            on = s == "on" || s == "1" || s == "true";
        }
        catch (Exception) { return false; }
        // Chains the ask observer before any vale ticks, so asks that happen before the first bio
        // tick are still counted.
        if (on) Install();
        return on;
    }

    private static bool _observer;
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// ZN splits each world axis into ZN cells, so a Life holds ZN*ZN = 16 zone counters.
    /// </summary>
    public const int ZN = 4, LIGHT_BINS = 4;
    public const int SAT = 200;

    /// <summary>
    /// One organism's counters. First and Last stay -1 until its first bio tick, and that is what
    /// the report shows for an organism seen only through brain ticks, meals or asks.
    /// </summary>
    private sealed class Life
    {
        public string Id;
        public int Ticks, Brain, Rew, Pun, Either;
        public double RewSum, PunSum;
        public int EatDay, EatNight, AsksOut, YesOut, AsksIn, YesIn;
        public long First = -1, Last = -1;
        public readonly int[] Awake = new int[LIGHT_BINS];
        public readonly int[] Sleep = new int[LIGHT_BINS];
        public readonly int[] Zone = new int[ZN * ZN];
        public readonly SortedDictionary<int, int> Diet = new();
        public readonly SortedDictionary<int, int> Made = new();
    }

    private sealed class State
    {
        public int Bioticks;
        public string Fault;
        public long T0 = -1, T1 = -1;
        /// <summary>
        /// Keyed by reference, so two organisms that share a genome seed still get separate rows.
        /// </summary>
        public readonly Dictionary<Sim, Life> Lives = new(new RefEq());
        /// <summary>
        /// Lives in first-seen order; the report writes L rows in this order.
        /// </summary>
        public readonly List<Life> Order = new();
        // key = asker.GenomeSeed + "\t" + target.GenomeSeed (target "-" when there is none):
        // asks / pre_ok / bond_ok / yes — one row per pair, in first-seen order.
        public readonly Dictionary<string, int[]> Pairs = new(StringComparer.Ordinal);
        public readonly List<string> PairOrder = new();
        public readonly StringBuilder MadeRows = new();
    }

    // Keyed by reference: identity is the organism's, never the seed's.
    private sealed class RefEq : IEqualityComparer<Sim>
    {
        public bool Equals(Sim a, Sim b) => ReferenceEquals(a, b);
        public int GetHashCode(Sim s) => RuntimeHelpers.GetHashCode(s);
    }

    // A ConditionalWeakTable holds the vale weakly, so a side file that is never taken
    // costs nothing once the vale is collected.
    private static readonly ConditionalWeakTable<ValeShared, State> Table = new();

    // Per-thread cache of the last vale's state; Take clears it.
    [ThreadStatic] private static ValeShared _v;
    [ThreadStatic] private static State _s;

    /// <summary>
    /// The cache skips the weak-table lookup on repeated calls for the same vale from one thread.
    /// It is per thread, so nothing is shared through it between threads.
    /// </summary>
    private static State StateOf(ValeShared v)
    {
        if (ReferenceEquals(v, _v) && _s != null) return _s;
        // TryGetValue followed by Add is two separate steps. If another thread adds the same vale
        // in between, Add throws, and the caller's catch records that as the vale's fault.
        if (!Table.TryGetValue(v, out State s)) { s = new State(); Table.Add(v, s); }
        _v = v; _s = s;
        return s;
    }

    private static Life LifeOf(State s, Sim r)
    {
        if (s.Lives.TryGetValue(r, out Life l)) return l;
        // The Id is fixed at first sight. An organism with a null seed shows as "?".
        l = new Life { Id = r.GenomeSeed ?? "?" };
        s.Lives[r] = l; s.Order.Add(l);
        return l;
    }

    /// <summary>
    /// Only the first fault is kept. Once it is set, every entry point returns early, so the file
    /// reports the counts gathered up to that point.
    /// </summary>
    private static void Broke(ValeShared v, Exception e)
    {
        // Never throws: a run with a broken observer reports the fault in its own file.
        try { var s = StateOf(v); if (s.Fault == null) s.Fault = e == null ? "?" : e.GetType().Name + ": " + e.Message; }
        catch (Exception) { }
    }

    /// <summary>The light level, quartered into <see cref="LIGHT_BINS"/> bins.</summary>
    private static int Bin(int light)
    {
        // Assumes light in 0..255, e.g. 130*4/256 = 2. Values outside that range are clamped to
        // bin 0 or bin 3.
        int b = light * LIGHT_BINS / 256;
        return b < 0 ? 0 : b >= LIGHT_BINS ? LIGHT_BINS - 1 : b;
    }

    // ---- per-organism counts ----
    /// <summary>Counts one brain tick: the reward and punishment levels, and how often
    /// each passes <see cref="SAT"/>.</summary>
    public static void Braintick(ValeShared v, Sim r)
    {
        if (v == null || r == null || !r.Alive || r.Chem == null) return;
        try
        {
            var s = StateOf(v);
            // A faulted vale records nothing more, so partial counts are never mixed with counts
            // from after a failure.
            if (s.Fault != null) return;
            Life l = LifeOf(s, r);
            double rw = r.Chem[3];   // reward
            double pn = r.Chem[4];   // punishment
            l.Brain++;
            l.RewSum += rw; l.PunSum += pn;
            // The test is strictly greater, so a level exactly at SAT counts as neither. Either
            // counts a tick once even when both levels pass.
            bool hr = rw > SAT, hp = pn > SAT;
            if (hr) l.Rew++;
            if (hp) l.Pun++;
            if (hr || hp) l.Either++;
        }
        catch (Exception e) { Broke(v, e); }
    }

    /// <summary>Counts one bio tick for every live resident: the light bin it is awake
    /// or asleep in and the zone it stands in; then the things made this tick.</summary>
    public static void Biotick(ValeShared v)
    {
        if (v == null) return;
        try
        {
            State s = StateOf(v);
            if (s.Fault != null) return;
            // Covers a recorder that was not installed at startup. Install is idempotent under its
            // lock.
            if (!_observer) Install();
            if (s.T0 < 0) s.T0 = v.Tick;
            // T1 is exclusive, one past the last bio tick seen.
            s.T1 = v.Tick + 1; s.Bioticks++;
            int lb = Bin(Wilds.Light(v));
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim r = v.Residents[i];
                if (r == null || !r.Alive || r.World == null || v.IsFaulted(r)) continue;
                Life l = LifeOf(s, r);
                l.Ticks++;
                if (l.First < 0) l.First = v.Tick;
                l.Last = v.Tick;
                if (Mind.IsAsleep(r)) l.Sleep[lb]++; else l.Awake[lb]++;
                // World coordinates are expected in [0,1). For example X = 0.6 gives cx = 2.
                // Positions outside that range are clamped to the edge cell.
                int cx = (int)(r.World.X * ZN), cy = (int)(r.World.Y * ZN);
                if (cx < 0) cx = 0; if (cx >= ZN) cx = ZN - 1;
                if (cy < 0) cy = 0; if (cy >= ZN) cy = ZN - 1;
                l.Zone[cy * ZN + cx]++;
            }
            // What was made this tick.
            CraftState c = v.Craft;
            if (c != null)
                for (int i = 0; i < c.Things.Count; i++)
                {
                    Thing t = c.Things[i];
                    // Only things finished on this exact tick are written, so each item yields one
                    // M row as long as Biotick runs once per tick.
                    if (t == null || t.Done != v.Tick) continue;
                    s.MadeRows.Append("M\t").Append(v.Tick.ToString(IC)).Append('\t')
                        .Append(t.Recipe.ToString(IC)).Append('\t').Append(t.Maker ?? "-").Append('\t')
                        .Append(t.Helpers.Count.ToString(IC)).Append('\t').Append(t.Place.ToString(IC))
                        .Append('\t').Append(t.Home.ToString(IC)).Append('\n');
                    // The maker is matched by genome seed against live residents. Only the first
                    // match is credited, and a maker who is no longer resident gets the M row but
                    // no Made count.
                    if (t.Maker != null)
                        for (int k = 0; k < v.Residents.Count; k++)
                        {
                            Sim m = v.Residents[k];
                            if (m == null || m.GenomeSeed != t.Maker) continue;
                            Life l = LifeOf(s, m);
                            l.Made.TryGetValue(t.Recipe, out int n);
                            l.Made[t.Recipe] = n + 1;
                            break;
                        }
                }
        }
        catch (Exception e) { Broke(v, e); }
    }

    // ---- what was eaten, by day or night ----
    /// <summary>Counts one meal of the given kind, by day or night.</summary>
    public static void Ate(Sim sim, int kind)
    {
        // A sim with no world or shared vale is ignored silently.
        ValeShared v = sim == null || sim.World == null ? null : sim.World.Shared;
        if (v == null) return;
        try
        {
            State s = StateOf(v);
            if (s.Fault != null) return;
            Life l = LifeOf(s, sim);
            l.Diet.TryGetValue(kind, out int n);
            l.Diet[kind] = n + 1;
            // Day or night is read at the moment of the call, so a meal counts under the light
            // phase current when Ate runs.
            if (Wilds.Night(v)) l.EatNight++; else l.EatDay++;
        }
        catch (Exception e) { Broke(v, e); }
    }

    // ---- the pair ledger, through the ask observer ----
    /// <summary>Chains <see cref="OnAsk"/> onto the ask observer, once.</summary>
    private static void Install()
    {
        lock (InstallLock)
        {
            if (_observer) return;
            _observer = true;
            // Wraps any existing observer rather than replacing it. The earlier observer runs
            // first, then OnAsk.
            var prev = Link.AskObserver;
            if (prev == null) Link.AskObserver = OnAsk;
            else Link.AskObserver = (x, ask) => { prev(x, ask); OnAsk(x, ask); };
        }
    }

    private static void OnAsk(ValeShared v, Link.AskSeen a)
    {
        // Also checks On, because a Biotick call can install the chain even when the switch is
        // off.
        if (!On || v == null || a == null || a.Asker == null) return;
        try
        {
            State s = StateOf(v);
            if (s.Fault != null) return;
            // The key joins the two seeds with a tab, and Take splits it on the first tab. A seed
            // that contains a tab would split wrongly.
            string ka = a.Asker.GenomeSeed ?? "?", kt = a.Target == null ? "-" : a.Target.GenomeSeed ?? "?";
            string k = ka + "\t" + kt;
            if (!s.Pairs.TryGetValue(k, out int[] row))
            {
                row = new int[4]; s.Pairs[k] = row; s.PairOrder.Add(k);
            }
            // Row columns are asks, pre_ok, bond_ok and yes, matching the A header.
            row[0]++;
            if (a.Pre) row[1]++;
            if (a.BondOk) row[2]++;
            if (a.Yes) row[3]++;
            Life la = LifeOf(s, a.Asker);
            la.AsksOut++;
            if (a.Yes) la.YesOut++;
            if (a.Target != null)
            {
                Life lt = LifeOf(s, a.Target);
                lt.AsksIn++;
                if (a.Yes) lt.YesIn++;
            }
        }
        catch (Exception e) { Broke(v, e); }
    }

    /// <summary>Remove and return the side file; null when the run tapped nothing.</summary>
    public static string Take(ValeShared v)
    {
        if (!On || v == null) return null;
        if (!Table.TryGetValue(v, out State s)) return null;
        // Removing the entry means the next call for this vale starts a new, empty state and a
        // second Take returns null.
        Table.Remove(v);
        // Clears this thread's cache only. Another thread's cached state for the vale still points
        // at the removed State.
        if (ReferenceEquals(_v, v)) { _v = null; _s = null; }
        // A vale with no bio ticks and no fault yields no file, even if asks or meals were
        // recorded.
        if (s.Bioticks == 0 && s.Fault == null) return null;
        try
        {
            var b = new StringBuilder();
            b.Append("# B19 E5 measure v").Append(VERSION)
                .Append(" t0=").Append(s.T0.ToString(IC)).Append(" t1=").Append(s.T1.ToString(IC))
                .Append(" bioticks=").Append(s.Bioticks).Append(" zn=").Append(ZN)
                .Append(" light_bins=").Append(LIGHT_BINS).Append(" sat=").Append(SAT);
            // The fault text goes through Clean, so tabs and newlines cannot break the header
            // line.
            if (s.Fault != null) b.Append(" FAULT=").Append(Clean(s.Fault));
            b.Append('\n');
            b.Append("L\tid\tfirst\tlast\tticks\tawake\tasleep\tzones\tbrainticks\trew200\tpun200\teither200\t"
                + "rew_mean\tpun_mean\teat_day\teat_night\tdiet\tmade\tasks_out\tyes_out\tasks_in\tyes_in\n");
            foreach (Life l in s.Order)
            {
                b.Append("L\t").Append(Clean(l.Id)).Append('\t').Append(l.First.ToString(IC)).Append('\t')
                    .Append(l.Last.ToString(IC)).Append('\t').Append(l.Ticks).Append('\t')
                    .Append(Join(l.Awake)).Append('\t').Append(Join(l.Sleep)).Append('\t').Append(Join(l.Zone)).Append('\t')
                    .Append(l.Brain).Append('\t').Append(l.Rew).Append('\t').Append(l.Pun).Append('\t').Append(l.Either).Append('\t')
                    .Append((l.Brain > 0 ? l.RewSum / l.Brain : 0.0).ToString("F2", IC)).Append('\t')
                    .Append((l.Brain > 0 ? l.PunSum / l.Brain : 0.0).ToString("F2", IC)).Append('\t')
                    .Append(l.EatDay).Append('\t').Append(l.EatNight).Append('\t')
                    .Append(Pairs(l.Diet)).Append('\t').Append(Pairs(l.Made)).Append('\t')
                    .Append(l.AsksOut).Append('\t').Append(l.YesOut).Append('\t')
                    .Append(l.AsksIn).Append('\t').Append(l.YesIn).Append('\n');
            }
            b.Append("A\tasker\ttarget\tasks\tpre_ok\tbond_ok\tyes\n");
            foreach (string k in s.PairOrder)
            {
                int[] row = s.Pairs[k]; int tab = k.IndexOf('\t');
                b.Append("A\t").Append(Clean(tab >= 0 ? k.Substring(0, tab) : k)).Append('\t')
                    .Append(Clean(tab >= 0 ? k.Substring(tab + 1) : "-")).Append('\t')
                    .Append(row[0]).Append('\t').Append(row[1]).Append('\t').Append(row[2]).Append('\t').Append(row[3]).Append('\n');
            }
            b.Append("M\ttick\trecipe\tmaker\thelpers\tplace\thome\n");
            b.Append(s.MadeRows);
            return b.ToString();
        }
        catch (Exception e)
        {
            // A failure while formatting still returns a one-line header with the fault. The
            // collected state is already gone from the table at this point.
            return "# B19 E5 measure v" + VERSION + " FAULT=" + Clean(e.Message) + "\n";
        }
    }

    private static string Join(int[] a)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < a.Length; i++) { if (i > 0) sb.Append(','); sb.Append(a[i]); }
        return sb.ToString();
    }
    /// <summary>
    /// Writes key:count in ascending key order, or "-" when empty, e.g. "2:5,7:1".
    /// </summary>
    private static string Pairs(SortedDictionary<int, int> d)
    {
        if (d.Count == 0) return "-";
        var sb = new StringBuilder();
        foreach (var kv in d) { if (sb.Length > 0) sb.Append(','); sb.Append(kv.Key).Append(':').Append(kv.Value); }
        return sb.ToString();
    }
    private static string Clean(string s)
    {
        if (string.IsNullOrEmpty(s)) return "-";
        var c = s.ToCharArray();
        // Replaces every character outside printable ASCII, including tab and newline, with a
        // space so one value stays within one field.
        for (int i = 0; i < c.Length; i++) if (c[i] > '~' || c[i] < ' ') c[i] = ' ';
        return new string(c);
    }
}

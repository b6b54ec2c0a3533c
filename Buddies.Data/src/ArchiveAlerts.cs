using System;
using System.Collections.Generic;

namespace Buddies.Data;

/// <summary>
/// LIVING PRESENCE: the archive's OWN short-lived alerts, kept on
/// THIS phone until the player clears them. Nothing here travels off the
/// device and nothing is persisted -- a restart drops the open alerts.
/// <see cref="Say"/> is the plain one-liner; <see cref="Raise"/> marks a
/// problem. A fixed SET: a repeat refreshes its item instead of stacking.
/// </summary>
public static class ArchiveAlerts
{
    /// <summary>One open alert. Id finds it to close; Line is its text;
    /// Problem marks a failure.</summary>
    public sealed class Item
    {
        public int Id;
        public string Line;
        public bool Problem;
        public DateTime At;
    }

    /// <summary>
    /// This lock guards _items, _nextId, _note and _count. _version and _changed are bumped with
    /// Interlocked outside it.
    /// </summary>
    static readonly object Gate = new object();
    static readonly List<Item> _items = new List<Item>();
    static int _nextId = 1;

    static string _note;
    /// <summary>
    /// Raises only; the hub reads this to count problems, while _changed counts every edit.
    /// </summary>
    static int _version;   // what the hub's count reads

    /// <summary>The open set, oldest first -- a snapshot, safe off-thread.</summary>
    public static List<Item> Open()
    {
        // Returns a copy of the list, but the Items are shared, so a later refresh changes their
        // At.
        lock (Gate) return new List<Item>(_items);
    }

    /// <summary>The most recent raised alert's text (null before the first).</summary>
    public static string Note { get { lock (Gate) return _note; } }

    static int _count;
    /// <summary>How many alerts this boot has raised.</summary>
    public static int Count { get { lock (Gate) return _count; } }
    /// <summary>The raise counter the hub reads.</summary>
    public static int Version => _version;

    /// <summary>Adds a problem alert to the open set (a repeat refreshes
    /// its item) and bumps the raise counter.</summary>
    public static void Raise(string line)
    {
        // _note and _count move on every raise, even when Push only refreshes an existing item.
        lock (Gate) { _note = line; _count++; Push(line, problem: true); }
        System.Threading.Interlocked.Increment(ref _version);
        System.Threading.Interlocked.Increment(ref _changed);
    }

    /// <summary>Add or refresh an open alert, dropping the oldest past the
    /// cap. Caller holds Gate.</summary>
    static void Push(string line, bool problem)
    {
        // A repeat matches on both text and kind, so the same line as a Say and as a Raise makes
        // two items.
        foreach (var e in _items) if (e.Line == line && e.Problem == problem)
            { e.At = DateTime.Now; return; }
        _items.Add(new Item { Id = _nextId++, Line = line, Problem = problem, At = DateTime.Now });
        // Trims one at a time, since each Push adds at most one item; the 13th alert drops the
        // oldest.
        if (_items.Count > KEEP) _items.RemoveAt(0);
    }

    /// <summary>A content change counter: bumps on every raise,
    /// say, dismissal, and clear-all.</summary>
    static int _changed;
    /// <summary>
    /// Reads through Interlocked so other threads get the latest value without the lock.
    /// </summary>
    public static int Changed => System.Threading.Interlocked.CompareExchange(ref _changed, 0, 0);

    /// <summary>A friendly one-liner, added to the open set as a
    /// non-problem alert.</summary>
    public static void Say(string line)
    {
        // An empty line is dropped before anything changes, including the change counter.
        if (string.IsNullOrEmpty(line)) return;
        lock (Gate) { Push(line, problem: false); }
        System.Threading.Interlocked.Increment(ref _changed);
    }

    /// <summary>Clear ONE alert by id, or -- pass 0 -- EVERY alert in the
    /// set. Counted once as a change.</summary>
    public static void Close(int id)
    {
        lock (Gate)
        {
            // Id 0 clears all. Ids start at 1, so no single alert has id 0.
            if (id == 0) _items.Clear();
            else _items.RemoveAll(i => i.Id == id);
        }
        // Bumped even when no item with that id existed.
        System.Threading.Interlocked.Increment(ref _changed);
    }

    /// <summary>
    /// The open set never holds more than 12 items.
    /// </summary>
    const int KEEP = 12;   // newest alerts kept
}

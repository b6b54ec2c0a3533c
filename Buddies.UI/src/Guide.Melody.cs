using System;
using UnityEngine;

namespace Buddies.UI
{
    public static partial class Guide
    {
        // Marks: transient events kept in a ring of CAP entries, drained by Next.
        public struct Note { public string Evt, Arg; public int N, Frame; }
        const int CAP = 64;
        static readonly Note[] _ring = new Note[CAP];
        /// <summary>
        /// _head is the oldest note and _count2 how many are queued, from 0 to CAP.
        /// </summary>
        static int _head, _count2;
        public static void Mark(string evt, string arg = null, int n = 0)
        {
            if (!On || evt == null) return;
            int slot;
            // Example: head 60 with 10 queued writes slot 70 % 64 = 6.
            if (_count2 < CAP) slot = (_head + _count2++) % CAP;
            else { slot = _head; _head = (_head + 1) % CAP; } // full - overwrite the oldest
            _ring[slot] = new Note { Evt = evt, Arg = arg, N = n, Frame = Time.frameCount };
        }
        public static bool Next(out Note note)
        {
            if (_count2 == 0) { note = default; return false; }
            note = _ring[_head];
            // Clearing the drained slot releases its strings.
            _ring[_head] = default;
            _head = (_head + 1) % CAP;
            _count2--;
            return true;
        }
        public static void ClearMarks()
        {
            for (int i = 0; i < CAP; i++) _ring[i] = default;
            _head = 0; _count2 = 0;
        }

        // Optional gate: false holds the line with that id. Off, no gate or no id - everything is allowed;
        // a throwing gate allows.
        public static System.Func<string, bool> Gate;
        /// <summary>
        /// Returns true when the line may go on; a held line is also marked as "held" with its id.
        /// </summary>
        public static bool Allows(string id)
        {
            if (!On || Gate == null || id == null) return true;
            bool held;
            // Gate's result is the allow flag despite the name held.
            try { held = Gate(id); }
            catch (Exception e)
            { Debug.LogWarning("[GUIDE] gate " + id + ": " + e.GetType().Name);
              held = true; }
            if (!held) Mark("held", id);
            return held;
        }
    }
}

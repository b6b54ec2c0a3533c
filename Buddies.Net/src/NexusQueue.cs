using System;
using System.Collections.Generic;
namespace Buddies.Net
{
    public static class NexusQueue
    {
        public const int Max = 50;
        /// <summary>Batch lines still awaiting settlement after a send returned <paramref name="settled"/>:
        /// what is NOT settled stays, in order - including lines queued while it was in flight.</summary>
        public static List<string> AfterPass(IList<string> current, ICollection<string> settled)
        {
            // Returns a new list; null lines are dropped and duplicates not in settled are kept.
            var o = new List<string>();
            if (current == null) return o;
            foreach (string it in current)
                if (it != null && (settled == null || !settled.Contains(it))) o.Add(it);
            return o;
        }
        /// <summary>Appends, keeping at most <see cref="Max"/> - the OLDEST go first. Returns how many were dropped.</summary>
        public static int Add(List<string> queue, string line)
        {
            queue.Add(line);
            int d = 0;
            // Drop count shows how many of the oldest lines were lost: with 50 queued, one Add
            // drops 1.
            while (queue.Count > Max) { queue.RemoveAt(0); d++; }
            return d;
        }
        /// <summary>A send failure is transient (keep, retry later) unless the server refused it (a payload it will never accept).</summary>
        public static bool Permanent(NexusException ex)
        {
            // 429/408 are the server SAYING "later" - never throw a line away on those, whatever else the
            // body held. Every other refusal says no.
            return ex != null && ex.Kind == NexusFail.Refused && ex.Status != 429L && ex.Status != 408L;
        }
    }
}

/*
 * Turns a kit mesh's edges into polylines for drawing as wires. Of caches one result per mesh.
 * Build welds vertices that quantise to one point, drops repeated or zero-length edges, and seeds
 * a chain from each unused edge; Extend grows that chain both ways, so each edge lands in exactly
 * one chain. WireLanes spaces wires along three lanes, and Patch writes each lane's length into
 * per-vertex data.
 */
using System;
using System.Collections.Generic;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using UnityEngine;

namespace Buddies.Habitat.Live
{
    // A kit piece's edges, welded and walked into chains that go on as straight as
    // they can; each point carries its distance along its chain.
    public sealed class HoloWire
    {
        /// <summary>
        /// Chain points stored back to back; chain n is P[First[n]] through P[First[n] + Count[n] -
        /// 1], and S and Len give distances along it.
        /// </summary>
        public Vector3[] P;
        public float[] S;
        public int[] First, Count;
        public float[] Len;

        public int Chains { get { return First == null ? 0 : First.Length; } }

        static readonly Dictionary<KitMeshData, HoloWire> _cache =
            new Dictionary<KitMeshData, HoloWire>();

        /// <summary>
        /// Null input caches nothing; otherwise the same KitMeshData reference always gets the same
        /// instance.
        /// </summary>
        public static HoloWire Of(KitMeshData k)
        {
            if (k == null || k.Pos == null) return null;
            HoloWire g;
            if (_cache.TryGetValue(k, out g)) return g;
            g = Build(k);
            _cache[k] = g;
            return g;
        }

        /// <summary>
        /// Quantises to steps of 1/4096, offset by 2^20 and clamped to 21 bits, so coordinates
        /// beyond about ±256 collapse together; 1.0 gives 4096 + 1048576 = 1052672.
        /// </summary>
        static long Q(float v)
        {
            long q = (long)Math.Round(v * 4096.0) + (1 << 20);
            return q < 0 ? 0 : q > ((1 << 21) - 1) ? (1 << 21) - 1 : q;
        }

        static HoloWire Build(KitMeshData k)
        {
            int[] ei = KitBake.EdgesOf(k);
            HoloWire g = new HoloWire();
            if (ei == null || ei.Length < 2) { g.P = new Vector3[0]; g.S = new float[0]; g.First = new int[0]; g.Count = new int[0]; g.Len = new float[0]; return g; }
            float[] P = k.Pos;
            Dictionary<long, int> at = new Dictionary<long, int>();
            List<Vector3> wp = new List<Vector3>();
            // Maps a vertex to a welded point; the first vertex met at a packed key supplies the
            // point's position.
            Func<int, int> V = delegate (int i)
            {
                long key = (Q(P[i * 3]) << 42) | (Q(P[i * 3 + 1]) << 21) | Q(P[i * 3 + 2]);
                int o;
                if (!at.TryGetValue(key, out o)) { o = wp.Count; at[key] = o; wp.Add(new Vector3(P[i * 3], P[i * 3 + 1], P[i * 3 + 2])); }
                return o;
            };
            List<int> ea = new List<int>(), eb = new List<int>();
            HashSet<long> seen = new HashSet<long>();
            for (int i = 0; i + 1 < ei.Length; i += 2)
            {
                int a = V(ei[i]), b = V(ei[i + 1]);
                if (a == b) continue;
                long key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
                if (!seen.Add(key)) continue;
                ea.Add(a); eb.Add(b);
            }
            List<int>[] adj = new List<int>[wp.Count];
            for (int i = 0; i < ea.Count; i++)
            {
                (adj[ea[i]] ?? (adj[ea[i]] = new List<int>(3))).Add(i);
                (adj[eb[i]] ?? (adj[eb[i]] = new List<int>(3))).Add(i);
            }
            bool[] used = new bool[ea.Count];
            List<Vector3> pos = new List<Vector3>();
            List<float> st = new List<float>();
            List<int> first = new List<int>(), count = new List<int>();
            List<float> len = new List<float>();
            List<int> pathA = new List<int>(), pathB = new List<int>();
            // Each unused edge seeds a chain and is marked used before either walk starts.
            for (int seed = 0; seed < ea.Count; seed++)
            {
                if (used[seed]) continue;
                used[seed] = true;
                pathA.Clear(); pathB.Clear();
                pathA.Add(ea[seed]); pathA.Add(eb[seed]);
                // The forward walk marks its edges first, so the backward walk from ea[seed] gets
                // only the edges left over.
                Extend(pathA, adj, ea, eb, used, wp);
                pathB.Add(eb[seed]); pathB.Add(ea[seed]);
                Extend(pathB, adj, ea, eb, used, wp);
                int start = pos.Count;
                float w = 0f;
                // pathB is emitted reversed and without its first two entries, which pathA
                // repeats: pathB [b, a, x] and pathA [a, b, y] give x, a, b, y.
                for (int i = pathB.Count - 1; i >= 2; i--)
                {
                    if (pos.Count > start) w += (wp[pathB[i]] - pos[pos.Count - 1]).magnitude;
                    pos.Add(wp[pathB[i]]); st.Add(w);
                }
                for (int i = 0; i < pathA.Count; i++)
                {
                    if (pos.Count > start) w += (wp[pathA[i]] - pos[pos.Count - 1]).magnitude;
                    pos.Add(wp[pathA[i]]); st.Add(w);
                }
                first.Add(start); count.Add(pos.Count - start); len.Add(w);
            }
            g.P = pos.ToArray(); g.S = st.ToArray();
            g.First = first.ToArray(); g.Count = count.ToArray(); g.Len = len.ToArray();
            return g;
        }

        // Grows the path from its last point along the unused edge that turns least,
        // until no edge is left within the turn limit.
        static void Extend(List<int> path, List<int>[] adj, List<int> ea, List<int> eb,
            bool[] used, List<Vector3> wp)
        {
            for (int guard = 0; guard < 4096; guard++)
            {
                int c = path[path.Count - 1], p = path[path.Count - 2];
                Vector3 dir = wp[c] - wp[p];
                // A zero-length last step gives no heading, so the walk stops.
                if (dir.sqrMagnitude < 1e-12f) return;
                dir.Normalize();
                List<int> cand = adj[c];
                if (cand == null) return;
                int pick = -1, end = -1;
                // A step qualifies only if its dot product with the heading exceeds -0.3, a turn
                // of under about 107 degrees; the straightest step wins, and ties go to the first
                // edge in adj.
                float best = -0.3f;
                for (int i = 0; i < cand.Count; i++)
                {
                    int ei = cand[i];
                    if (used[ei]) continue;
                    int q = ea[ei] == c ? eb[ei] : ea[ei];
                    Vector3 dd = wp[q] - wp[c];
                    if (dd.sqrMagnitude < 1e-12f) continue;
                    float d = Vector3.Dot(dir, dd.normalized);
                    if (d > best) { best = d; pick = ei; end = q; }
                }
                if (pick < 0) return;
                used[pick] = true;
                path.Add(end);
            }
        }
    }

    public sealed class WireLanes
    {
        public const int N = 3;
        public const float GAP = 0.7f;
        public const float LANE_MIN = 9f;
        public const float SHORT = 0.22f;

        readonly float[] _len = new float[3];
        int _next;

        public void Clear()
        {
            for (int i = 0; i < 3; i++) _len[i] = 0f;
            _next = 0;
        }

        // The lane a wire of length L rides, round-robin, and the distance before it
        // on that lane; a wire shorter than SHORT gets no lane.
        public int Take(float L, out float sigma)
        {
            // A short wire gets lane -1 and does not advance the round-robin.
            if (L < SHORT) { sigma = -1e6f; return -1; }
            // Lanes are used in turn regardless of length: Take(2), Take(1) and Take(3) fill lanes
            // 0 to 2, then Take(0.5) gets lane 0 again with sigma 2.7.
            int lane = _next;
            _next = (_next + 1) % N;
            sigma = _len[lane];
            _len[lane] += L + GAP;
            return lane;
        }

        /// <summary>
        /// A real lane reads at least LANE_MIN, so a lane holding 2.7 reports 9.
        /// </summary>
        public float Length(int lane) { return lane < 0 ? 0f : Mathf.Max(LANE_MIN, _len[lane]); }

        /// <summary>
        /// Lengths are read at call time, so Takes made after this call are not reflected.
        /// </summary>
        public void Patch(ValeMeshBuilder b, int from, int to)
        {
            if (b.U0 == null) return;
            for (int i = from; i < to && i < b.U0.Count; i++)
            {
                Vector4 u = b.U0[i];
                if (u.z < 0f) { u.z = 0f; b.U0[i] = u; continue; }   // sentinel: no wire
                // w is read as lane divided by N: 0.34 rounds to lane 1.
                int lane = Mathf.Clamp(Mathf.RoundToInt(u.w * N), 0, N - 1);
                u.z = Length(lane);
                b.U0[i] = u;
            }
        }
    }

}

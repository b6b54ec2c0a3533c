/*
 * Times named UI events and tracks growth of the managed heap between paired Begin and End calls,
 * then logs one averaged summary line per label. Begin runs FrameTick, which adds the previous
 * frame's totals to the window sums once Time.frameCount moves on, and then takes a heap baseline
 * and restarts the stopwatch. End adds the elapsed time and the heap growth to the current frame's
 * totals. Flush writes the averages, the gen-0 collections since the window began and any lap
 * splits, then clears everything for a new window. All state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Buddies.UI
{
    // Flag-gated counters for named UI events: CPU ms, bytes allocated by those events, GC and rendered frame
    // time.
    //
    // THIS TALLIES BYTES SEEN BY System.GC.GetTotalMemory(false) AT EVENT
    // BOUNDARIES. BYTES FREED BY A GC BETWEEN EVENTS REDUCE THE NEXT DELTA. THIS IS NOT AN ALLOCATION
    // COUNTER, NOT A GC PROFILER, NOT Unity Profiler MEMORY, NOT PROCESS RSS
    // AND NOT LEAK DETECTION. USE THE Unity PROFILER FOR REAL
    // ALLOCATION, MEMORY AND DEEP CPU ATTRIBUTION.
    public static class UiPerf
    {
        public static bool On { get; private set; }

        public static void Enable()
        {
            // Calling Enable again does nothing, so a window already open is not restarted.
            if (On) return;
            On = true;
            // The window start and the gen-0 baseline are set here, so the first summary covers
            // only the time since enabling.
            _winAt = Time.unscaledTime;
            _gc0 = System.GC.CollectionCount(0);
            UnityEngine.Debug.Log("[UIPERF] on -- a line every 5 s per screen"
                + " (gui ms/frame, alloc KB/frame, gc, frame ms)");
        }

        // Legacy: the IMGUI Layout pass is kept (useGUILayout = true).
        public static bool Legacy { get; private set; }

        public static void EnableLegacy()
        {
            Legacy = true;
            UnityEngine.Debug.Log("[UIPERF] legacy: the IMGUI Layout pass is kept (useGUILayout = true)");
        }

        // component laps: CPU ms and bytes tallied by lap name between
        // Begin and End.
        public static bool Laps { get; private set; }
        public static void EnableLaps() { Laps = true; }

        /// <summary>
        /// Each lap name maps to two values: [0] is milliseconds and [1] is bytes. Both are summed
        /// over the window and divided by _frames in Flush.
        /// </summary>
        static readonly Dictionary<string, double[]> _lap = new Dictionary<string, double[]>();
        static double _lapT;
        static long _lapM;
        public static void Lap(string name)
        {
            if (!Laps || !On) return;
            double ms = _sw.Elapsed.TotalMilliseconds;
            long mem = System.GC.GetTotalMemory(false);
            double[] a;
            if (!_lap.TryGetValue(name, out a)) { a = new double[2]; _lap[name] = a; }
            // A lap is charged the stopwatch time since the previous Lap, or since Begin, which
            // resets _lapT to 0. Example: Begin, then Lap("a") at 0.4 ms and Lap("b") at 1.0 ms,
            // gives a 0.4 ms and b 0.6 ms.
            a[0] += ms - _lapT;
            // When the heap shrinks, for example after a collection, the lap adds nothing rather
            // than a negative amount.
            if (mem > _lapM) a[1] += mem - _lapM;
            _lapT = ms; _lapM = mem;
        }

        static readonly Stopwatch _sw = new Stopwatch();
        static int _frame = -1;
        static string _label = "";
        static long _mem0;
        static double _fMs;
        static long _fAlloc;
        static int _fEv;
        static float _winAt;
        static int _gc0;
        static int _frames;
        static int _sumEv;
        static double _sumMs, _maxMs, _sumDt, _maxDt;
        static long _sumAlloc;

        public static void Begin()
        {
            if (!On) return;
            // Ticking before the baseline lets the first event of a new frame close out the
            // previous frame's totals.
            FrameTick();
            _mem0 = System.GC.GetTotalMemory(false);
            // Lap baselines start at the event's start, so the first Lap measures from Begin.
            _lapT = 0; _lapM = _mem0;
            _sw.Reset(); _sw.Start();
        }

        public static void End(string label)
        {
            if (!On) return;
            _sw.Stop();
            long mem = System.GC.GetTotalMemory(false);
            _fMs += _sw.Elapsed.TotalMilliseconds;
            if (mem > _mem0) _fAlloc += mem - _mem0;
            _fEv++;
            if (label == null) label = "?";
            // A change of label flushes the old label's window, so each log line covers one label.
            // The current frame's totals remain and are counted under the new label. On the first
            // End the label is empty, so Flush only resets.
            if (label != _label) { Flush(); _label = label; }
        }

        static void FrameTick()
        {
            int f = Time.frameCount;
            if (f == _frame) return;
            // Frames with no events, and the very first tick, when _frame is -1, are skipped, so
            // averages are per frame that had UI events.
            if (_frame >= 0 && _fEv > 0)
            {
                _frames++;
                _sumMs += _fMs; if (_fMs > _maxMs) _maxMs = _fMs;
                _sumAlloc += _fAlloc; _sumEv += _fEv;
                double dt = Time.unscaledDeltaTime * 1000.0;
                _sumDt += dt; if (dt > _maxDt) _maxDt = dt;
            }
            _frame = f; _fMs = 0; _fAlloc = 0; _fEv = 0;
            // The five-second check only runs when Begin is called on a new frame, so nothing is
            // logged while no events occur.
            if (Time.unscaledTime - _winAt >= 5f) Flush();
        }

        static void Flush()
        {
            // An empty window logs nothing but is still reset below. Example: 300 frames with
            // _sumMs 450 log 1.50 ms/frame.
            if (_frames > 0)
            {
                var iv = CultureInfo.InvariantCulture;
                UnityEngine.Debug.Log("[UIPERF] " + _label.PadRight(18)
                    + " gui " + (_sumMs / _frames).ToString("0.00", iv) + " ms/frame"
                    + " (worst " + _maxMs.ToString("0.00", iv) + ")  "
                    + ((double)_sumEv / _frames).ToString("0.0", iv) + " ev/frame  "
                    + "alloc " + (_sumAlloc / 1024.0 / _frames).ToString("0.0", iv) + " KB/frame  "
                    + "gc " + (System.GC.CollectionCount(0) - _gc0) + "  "
                    + "frame " + (_sumDt / _frames).ToString("0.0", iv) + " ms"
                    + " (worst " + _maxDt.ToString("0.0", iv) + ")  n " + _frames);
                if (Laps && _lap.Count > 0)
                {
                    var b = new StringBuilder("[UIPERF]   laps " + _label + ":");
                    foreach (var kv in _lap)
                        b.Append("  ").Append(kv.Key).Append(' ').Append((kv.Value[0] / _frames).ToString("0.00", iv))
                         .Append(" ms ").Append((kv.Value[1] / 1024.0 / _frames).ToString("0.0", iv)).Append(" KB");
                    UnityEngine.Debug.Log(b.ToString());
                }
            }
            _lap.Clear();
            _frames = 0; _sumMs = 0; _maxMs = 0; _sumAlloc = 0; _sumEv = 0; _sumDt = 0; _maxDt = 0;
            _winAt = Time.unscaledTime;
            _gc0 = System.GC.CollectionCount(0);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
namespace Buddies.UI
{
// One cached GPU texture per distinct input, shared by every card and shelf row on
// screen. Paints off the main thread, and uploads inside OnGUI under a per-frame
// budget and a fixed pool cap.
//
// Keyed by kind + value. A value that fails to paint keeps its failed entry, so it
// is logged once instead of retried every repaint. Changing the density clears the
// cache and repaints on demand.
//
// Every failure path paints nothing rather than guessing at art.
public static class MarketArt
{
    private sealed class Pic
    {
        public int Kind;
        public string Val, Col, Name;
        public volatile byte[] Px;        // RGBA32; null until the worker finishes
        public int W, H;
        public volatile bool Failed;      // worker could not paint it; stop retrying
        public volatile bool Queued;
        public bool Made;                 // uploaded at least once
        public bool Logged;
        public Texture2D Tex;             // null until uploaded; released when evicted
        public int Used;                  // last frame seen on screen
        public int D = 1;
    }

    private const int Cap = 128;          // live GPU textures; a 300px RGBA card is ~0.36MB
    private const int UploadsPerFrame = 3;
    /// <summary>
    /// One map per kind, indexed 0 to 7, which matches the range checks in Draw and Want.
    /// </summary>
    private static readonly Dictionary<string, Pic>[] _by = MakeMaps();
    private static Dictionary<string, Pic>[] MakeMaps()
    {
        var a = new Dictionary<string, Pic>[8];
        for (int i = 0; i < a.Length; i++) a[i] = new Dictionary<string, Pic>(StringComparer.Ordinal);
        return a;
    }
    private static readonly List<Pic> _todo = new List<Pic>();
    private static readonly object _gate = new object();
    private static bool _running;
    private static int _frame = -1, _uploads, _live;
    private static int _density = 1;
    private static string _err;

    public static int Density
    {
        get { return _density; }
        set
        {
            // Density is clamped to 1 or 2; for example 0 becomes 1 and 5 becomes 2.
            int d = value < 1 ? 1 : value > 2 ? 2 : value;
            if (d == _density) return;
            _density = d;
            foreach (var m in _by)
            {
                foreach (var kv in m)
                    if (kv.Value.Tex != null) UnityEngine.Object.Destroy(kv.Value.Tex);
                m.Clear();
            }
            _live = 0;
            // Clearing the queue does not stop a worker already painting, which keeps writing into
            // an entry that is no longer in any map.
            lock (_gate) _todo.Clear();
        }
    }

    // True when a texture is ready this frame. Paints nothing and returns false for
    // an unknown kind or value, so the caller keeps its own parts underneath.
    public static bool Draw(Rect r, int kind, string val, string col = null, string name = null)
    {
        if (val == null || kind < 0 || kind >= 8) return false;
        var p = Get(kind, val, col, name);
        if (p == null) return false;
        var e = Event.current;
        if (e != null && e.type == EventType.Repaint && p.Tex != null)
            GUI.DrawTexture(r, p.Tex, ScaleMode.StretchToFill, true);
        return p.Tex != null;
    }

    // Queues a kind+value for background painting without placing it on screen.
    public static void Want(int kind, string val, string col = null, string name = null)
    {
        if (val != null && kind >= 0 && kind < 8) Get(kind, val, col, name);
    }

    private static Pic Get(int kind, string val, string col, string name)
    {
        var m = _by[kind];
        Pic p;
        if (!m.TryGetValue(val, out p))
        {
            // The entry remembers the density it was made at; a density change clears the maps, so
            // old entries are never reused.
            p = new Pic { Kind = kind, Val = val, Col = col, Name = name, D = _density };
            m[val] = p;
            Enqueue(p);
        }
        if (p.Tex == null)
        {
            // A failed entry stays in its map with no texture, so the caller draws its own parts
            // and the warning appears only once.
            if (p.Failed) { if (!p.Logged) { p.Logged = true; UnityEngine.Debug.LogWarning("[MARKET-ART] " + kind + " " + J(val) + " not painted: " + J(_err)); } return p; }
            var px = p.Px;
            var e = Event.current;
            if (px != null && e != null && e.type == EventType.Repaint)
            {
                // The upload budget resets on the first repaint of each frame; for example, with
                // 10 ready entries, 3 upload per frame and all are done by the fourth frame.
                if (_frame != Time.frameCount) { _frame = Time.frameCount; _uploads = 0; }
                if (_uploads < UploadsPerFrame) { _uploads++; Upload(p, px); }
            }
            // Uploaded once and evicted since: paint it again.
            else if (px == null && p.Made && !p.Queued) { p.Made = false; Enqueue(p); }
        }
        if (p.Tex != null) p.Used = Time.frameCount;
        return p;
    }

    private static void Upload(Pic p, byte[] px)
    {
        try
        {
            if (_live >= Cap) Evict();
            var t = new Texture2D(p.W, p.H, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = "market-art"; t.hideFlags = HideFlags.DontSave;
            t.LoadRawTextureData(px);
            t.Apply(false, true);
            p.Tex = t; p.Made = true; p.Used = Time.frameCount; _live++;
        }
        catch (Exception e) { p.Failed = true; _err = e.Message; }
        // Pixels are dropped after every attempt, success or failure, so the worker buffer is
        // freed once it is on the GPU; a later eviction sends the entry back to the worker through
        // Get.
        p.Px = null;
    }

    // The least recently drawn texture that is not on screen right now.
    private static void Evict()
    {
        Pic worst = null;
        foreach (var m in _by)
            foreach (var kv in m)
            {
                var p = kv.Value;
                // Anything drawn this frame or last is kept, so a texture that is still on screen
                // is never evicted; when every live texture is that recent, nothing is freed and
                // the pool grows past Cap.
                if (p.Tex == null || p.Used >= Time.frameCount - 1) continue;
                if (worst == null || p.Used < worst.Used) worst = p;
            }
        if (worst == null) return;
        UnityEngine.Object.Destroy(worst.Tex);
        worst.Tex = null; _live = Math.Max(0, _live - 1);
    }

    private static void Enqueue(Pic p)
    {
        p.Queued = true;
        lock (_gate)
        {
            _todo.Add(p);
            if (_running) return;
            _running = true;
        }
        // If the pool refuses the work item, the flag is reset so the next Enqueue tries to start
        // a worker again; the queued entry waits until then.
        if (!ThreadPool.QueueUserWorkItem(Work)) lock (_gate) _running = false;
    }

    private static void Work(object _)
    {
        for (;;)
        {
            Pic p;
            lock (_gate)
            {
                if (_todo.Count == 0) { _running = false; return; }
                // Takes the newest request first, so pictures asked for most recently are painted
                // before older ones.
                p = _todo[_todo.Count - 1];
                _todo.RemoveAt(_todo.Count - 1);
            }
            try
            {
                int w, h;
                var px = MarketPaint.Paint(p.Kind, p.Val, p.Col, p.Name, p.D, out w, out h);
                p.W = w; p.H = h; p.Px = px;
            }
            catch (Exception e) { _err = e.GetType().Name + ": " + e.Message; p.Failed = true; }
            p.Queued = false;
        }
    }

    private static string J(string s)
    {
        if (s == null) return "?";
        var c = s.ToCharArray();
        // Log text is cut to 80 characters and anything outside printable ASCII becomes '?'.
        int n = Math.Min(c.Length, 80);
        for (int i = 0; i < n; i++) if (c[i] < 32 || c[i] > 126) c[i] = '?';
        return new string(c, 0, n);
    }
}
}

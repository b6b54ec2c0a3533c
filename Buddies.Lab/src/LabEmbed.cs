using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using static Buddies.Lab.LabWin32;

namespace Buddies.Lab
{
    /// <summary>
    /// One PC preview INSIDE the lab window: a real game process created with -parentHWND into
    /// one child STATIC host window this object owns, positioned and shown/hidden through Win32.
    /// The game counts as ready once its child window carries user data
    /// (GetWindowLongPtr(-21) != NULL).
    /// </summary>
    internal sealed class LabEmbed
    {
        private const uint WS_CHILD = 0x40000000;
        private const uint WS_CLIPSIBLINGS = 0x04000000;
        private const uint WS_CLIPCHILDREN = 0x02000000;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const int SW_HIDE = 0;
        private const int SW_SHOWNA = 8;
        private const int GWLP_USERDATA = -21;
        private const int VK_LBUTTON = 0x01;
        private const int VK_MENU = 0x12;

        /// <summary>
        /// Extra command-line arguments every preview launch appends (empty by default).
        /// </summary>
        public static string ExtraArgs = "";

        /// <summary>
        /// When a child process was last killed because it did not exit on its own.
        /// </summary>
        public static DateTime LastKilled = DateTime.MinValue;

        /// <summary>
        /// The delegates are held in static fields so the GC cannot collect them while native
        /// enumeration is calling back into them.
        /// </summary>
        private static readonly EnumProc TopProc = TopCb;
        private static readonly EnumProc ChildProc = ChildCb;
        /// <summary>
        /// Shared buffers and the _pid, _parent, _direct and _any statics make the enumerations
        /// non-reentrant. Only call them from one thread at a time.
        /// </summary>
        private static readonly StringBuilder _cls = new StringBuilder(256);
        private static int _ourPid = -1;

        /// <summary>
        /// Embeds whose stop is running on a background thread; Shutdown finishes whatever is
        /// still listed here.
        /// </summary>
        private static class Reaper
        {
            private static readonly List<LabEmbed> _busy = new List<LabEmbed>();

            /// <summary>
            /// The thread argument is not stored; only the embed is listed.
            /// </summary>
            public static void Add(LabEmbed e, Thread t)
            {
                lock (_busy) _busy.Add(e);
            }

            public static void Remove(LabEmbed e)
            {
                lock (_busy) _busy.Remove(e);
            }

            public static LabEmbed[] All()
            {
                lock (_busy) return _busy.ToArray();
            }
        }

        public readonly Process Proc;
        public readonly LabLink Link;
        public readonly int Pid;
        public readonly string Key;
        public readonly string Flags;
        public readonly string Args;
        public readonly double StartedAt;

        /// <summary>
        /// The disposable HOST this child was parented to: a fresh child of the lab window per
        /// launch, hidden until it may appear and destroyed with the embed.
        /// </summary>
        public nint Host = IntPtr.Zero;

        private readonly nint _labWnd;

        /// <summary>
        /// The host's creation size: SetWindowPos always asks for exactly this.
        /// </summary>
        public readonly int BornW;
        public readonly int BornH;

        public nint Child = IntPtr.Zero;
        public double ChildAt = -1;
        public bool Ready;
        public double ReadyAt = -1;

        /// <summary>
        /// int.MinValue marks "not placed yet", so the first Place always moves the host.
        /// </summary>
        private int _x = int.MinValue;
        private int _y;
        private int _w;
        private int _h;
        /// <summary>
        /// -1 means unknown, so the next Show always calls ShowWindow.
        /// </summary>
        private int _shown = -1;
        private volatile bool _stopping;
        private volatile bool _stopped;
        /// <summary>
        /// int.MinValue means no exit code has been captured yet.
        /// </summary>
        private volatile int _exit = int.MinValue;
        private readonly object _finish = new object();

        /// <summary>
        /// Name of Unity's window class.
        /// </summary>
        public const string WndClass = "UnityWndClass";
        private static uint _pid;
        private static nint _parent;
        private static nint _direct;
        private static nint _any;

        private LabEmbed(Process p, LabLink link, nint parent, nint host, int x, int y, int w, int h,
            string key, string flags, string args, double now)
        {
            Proc = p;
            Link = link;
            _labWnd = parent;
            Host = host;
            BornW = w;
            BornH = h;
            _x = x; _y = y; _w = w; _h = h;
            Key = key;
            Flags = flags;
            Args = args;
            StartedAt = now;
            try { Pid = p.Id; }
            catch { Pid = -1; }
        }

        public static LabEmbed Launch(string exe, nint labHwnd, int x, int y, int w, int h,
            string key, string flags, string logFile, double now, out string why)
        {
            why = null;
            if (!System.IO.File.Exists(exe))
            {
                why = "no PC preview at " + exe;
                return null;
            }
            if (labHwnd == IntPtr.Zero) { why = "the lab's own window was not found"; return null; }
            // Below 40 px on either side the preview is refused before any window or process is
            // made.
            if (w < 40 || h < 40) { why = "the phone area is too small (" + w + " x " + h + " px)"; return null; }

            LabLink link = null;
            IntPtr host = IntPtr.Zero;
            try
            {
                // The host starts without WS_VISIBLE and stays hidden until Show, after the game
                // reports ready.
                host = CreateWindowEx(0, "STATIC", "", WS_CHILD | WS_CLIPSIBLINGS | WS_CLIPCHILDREN, x, y, w, h, labHwnd,
                    IntPtr.Zero, GetModuleHandle(null), IntPtr.Zero);
                if (host == IntPtr.Zero)
                {
                    why = "the host window could not be made (Win32 error " + Marshal.GetLastWin32Error() + ")";
                    return null;
                }
                link = new LabLink(LabLink.NewToken());
                try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(logFile)); }
                catch { }
                // The host handle is passed as a decimal number. -screen-fullscreen 0 keeps game
                // pixels equal to host client pixels, which CursorInGame relies on. ExtraArgs is
                // appended as given, so it needs its own leading space.
                var args = "-parentHWND " + host.ToInt64().ToString(CultureInfo.InvariantCulture)
                    + " -ui-link " + link.FlagValue
                    + " -mute -nexus-local -ui-sandbox" + (string.IsNullOrEmpty(flags) ? "" : " " + flags)
                    + " -screen-fullscreen 0"
                    + ExtraArgs
                    + " -logFile \"" + logFile + "\"";
                var si = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(exe),
                };
                var p = Process.Start(si);
                // Both the link and the host are released on every failed start, so nothing is
                // left behind.
                if (p == null) { link.Dispose(); DestroyWindow(host); why = "the preview did not start"; return null; }
                return new LabEmbed(p, link, labHwnd, host, x, y, w, h, key, flags, args, now);
            }
            catch (Exception e)
            {
                if (link != null) try { link.Dispose(); } catch { }
                if (host != IntPtr.Zero) try { DestroyWindow(host); } catch { }
                why = "the preview could not start: " + Clean(e.Message);
                return null;
            }
        }

        public bool Exited
        {
            get
            {
                if (_exit != int.MinValue) return true;
                try
                {
                    if (Proc.HasExited) { _exit = SafeCode(Proc); return true; }
                }
                catch { _exit = -1; return true; }
                return false;
            }
        }

        /// <summary>
        /// While the process runs, ExitCode reads 0.
        /// </summary>
        public int ExitCode { get { return _exit == int.MinValue ? 0 : _exit; } }

        public bool Stopping { get { return _stopping; } }
        public bool Stopped { get { return _stopped; } }

        /// <summary>
        /// Called by the page while the embed is shown.
        /// </summary>
        public void Poll(nint labHwnd, double now)
        {
            if (_stopping) return;
            // A game window that died is forgotten, and the embed must become ready again before
            // Show will display it.
            if (Child != IntPtr.Zero && !IsWindow(Child))
            {
                Child = IntPtr.Zero;
                Ready = false;
                _shown = -1;
            }
            if (Child == IntPtr.Zero)
            {
                // Search the host when there is one, otherwise the lab window itself.
                Child = FindChild(Host != IntPtr.Zero ? Host : labHwnd, Pid);
                // ChildAt records only the first time a child is found, not later re-finds.
                if (Child != IntPtr.Zero && ChildAt < 0) ChildAt = now;
            }
            if (Child != IntPtr.Zero && !Ready && GetWindowLongPtr(Child, GWLP_USERDATA) != IntPtr.Zero)
            {
                Ready = true;
                ReadyAt = now;
            }
        }

        /// <summary>
        /// Positions the embed. Returns false when the requested size differs from the size
        /// the host was born with; the host is never resized.
        /// </summary>
        public bool Place(int x, int y, int w, int h)
        {
            if (Host == IntPtr.Zero || _stopping) return true;
            // A 2 px tolerance absorbs rounding. Larger size changes return false, because the
            // host is never resized and a new launch is needed.
            if (Math.Abs(w - BornW) > 2 || Math.Abs(h - BornH) > 2) return false;
            if (x == _x && y == _y) return true;
            _x = x; _y = y;
            // Only the position changes; the size passed is always the size the host was born
            // with.
            SetWindowPos(Host, IntPtr.Zero, x, y, BornW, BornH, SWP_NOACTIVATE | SWP_NOZORDER);
            return true;
        }

        /// <summary>
        /// Show/hide works on the HOST window; the game's own window is not touched.
        /// </summary>
        public void Show(bool on)
        {
            if (Host == IntPtr.Zero) return;
            // The host is never shown while stopping or before the game reports ready.
            if (_stopping || !Ready) on = false;
            var want = on ? 1 : 0;
            if (want == _shown) return;
            _shown = want;
            ShowWindow(Host, on ? SW_SHOWNA : SW_HIDE);
            // Hiding also pulls the keyboard focus out of the game, so keys do not go to a hidden
            // window.
            if (!on) FocusLab();
        }

        public void DestroyHost()
        {
            if (Host == IntPtr.Zero) return;
            try { ShowWindow(Host, SW_HIDE); DestroyWindow(Host); }
            catch { }
            Host = IntPtr.Zero;
        }

        public bool Shown { get { return _shown == 1; } }

        // ---- cursor mapping back into game coordinates (fullscreen off, so the game's
        //      pixels are the host's client pixels) ----

        public bool CursorInGame(out int x, out int y)
        {
            x = y = 0;
            if (Host == IntPtr.Zero || _stopping || _shown != 1) return false;
            try
            {
                POINT p;
                if (!GetCursorPos(out p) || !ScreenToClient(Host, ref p)) return false;
                x = p.X; y = p.Y;
                // Coordinates are host client pixels, valid only within the born size.
                return x >= 0 && y >= 0 && x < BornW && y < BornH;
            }
            catch { return false; }
        }

        public static bool AltDown()
        {
            try { return (GetAsyncKeyState(VK_MENU) & 0x8000) != 0; }
            catch { return false; }
        }

        /// <summary>
        /// Observe-only: whether the left mouse button is down right now. The caller must latch
        /// the rising edge, not the level.
        /// </summary>
        public static bool LeftDown()
        {
            try { return (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0; }
            catch { return false; }
        }

        /// <summary>
        /// Takes the keyboard focus back to the lab window, but only when the focus is
        /// actually inside this embed's process.
        /// </summary>
        public void FocusLab()
        {
            try
            {
                if (_labWnd == IntPtr.Zero) return;
                var f = GetFocus();
                if (f == IntPtr.Zero || f == _labWnd) return;
                uint focusPid;
                GetWindowThreadProcessId(f, out focusPid);
                // Focus is taken back only from this embed's own process, never from another
                // application.
                if ((int)focusPid == Pid) SetFocus(_labWnd);
            }
            catch { }
        }

        /// <summary>
        /// Two ways out, both safe from ANY caller:
        ///  - wait=false: the HOST is hidden on the spot and the kill/join/dispose runs on
        ///    a background thread; Shutdown later finishes whatever that thread has not.
        ///  - wait=true: the kill runs inline and the host is destroyed.
        /// Idempotent.
        /// </summary>
        public void Stop(bool wait)
        {
            if (_stopping)
            {
                // A second Stop(true) waits for a background stop that is already running.
                if (wait) Finish();
                return;
            }
            _stopping = true;
            // Hide at once and hand the focus back before the host goes.
            try { if (Host != IntPtr.Zero) ShowWindow(Host, SW_HIDE); } catch { }
            _shown = 0;
            FocusLab();
            // The host is destroyed only on the inline path. A background stop leaves the hidden
            // host for a later DestroyHost.
            if (wait) { Finish(); DestroyHost(); return; }
            var t = new Thread(Finish) { IsBackground = true, Name = "lab-embed-stop" };
            Reaper.Add(this, t);
            t.Start();
        }

        private void Finish()
        {
            // The lock makes the background thread and FinishAll run the ending once; whoever
            // comes second finds _stopped.
            lock (_finish)
            {
                if (_stopped) return;
                // A connected link gets "bye" and up to 400 ms to flush. Otherwise the link is
                // closed at once.
                try { if (Link.Connected) { Link.Send("bye"); Link.Flush(400); } else Link.Dispose(); }
                catch { }
                bool ok = false;
                // If the wait throws, the process is treated as gone and not killed.
                try { ok = Proc.WaitForExit(3000); }
                catch { ok = true; }
                // Kill only after 3 s without exit, then wait up to another 3 s.
                if (!ok)
                {
                    try { Proc.Kill(); }
                    catch { }
                    try { Proc.WaitForExit(3000); }
                    catch { }
                    LastKilled = DateTime.Now;
                }
                try { _exit = SafeCode(Proc); }
                catch { }
                try { Link.Dispose(); }
                catch { }
                _stopped = true;
                Reaper.Remove(this);
            }
        }

        private static int SafeCode(Process p)
        {
            try { return p.ExitCode; } catch { return -1; }
        }

        private static string Clean(string s)
        {
            if (s == null) return "";
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
                if (ch >= 32 && ch < 127) sb.Append(ch);
                else if (ch == '\n' || ch == '\t') sb.Append(' ');
            return sb.ToString().Trim();
        }

        /// <summary>
        /// The shutdown lane's backstop: finishes every embed whose background stop has not
        /// completed yet.
        /// </summary>
        public static void FinishAll()
        {
            foreach (var e in Reaper.All())
                try { e.Finish(); } catch { }
        }

        /// <summary>
        /// The first visible top-level Unity window of THIS process.
        /// </summary>
        public static nint FindLabWindow()
        {
            try
            {
                if (_ourPid < 0) _ourPid = Process.GetCurrentProcess().Id;
                // The search pid and the results share statics with FindChild.
                _pid = (uint)_ourPid;
                _direct = IntPtr.Zero;
                EnumWindows(TopProc, IntPtr.Zero);
                return _direct;
            }
            catch { return IntPtr.Zero; }
        }

        [MonoPInvokeCallback(typeof(EnumProc))]
        private static bool TopCb(nint h, nint l)
        {
            uint pid; GetWindowThreadProcessId(h, out pid);
            if (pid != _pid || !IsWindowVisible(h)) return true;
            _cls.Length = 0; GetClassName(h, _cls, _cls.Capacity);
            if (_cls.ToString() != WndClass) return true;
            _direct = h;
            // Returning false stops EnumWindows at the first match.
            return false;
        }

        /// <summary>
        /// Read-only. Prefers a direct child of <paramref name="parent"/> that belongs to the
        /// process; otherwise the first deeper descendant that does.
        /// </summary>
        public static nint FindChild(nint parent, int pid)
        {
            if (parent == IntPtr.Zero || pid <= 0) return IntPtr.Zero;
            try
            {
                _pid = (uint)pid; _parent = parent; _direct = IntPtr.Zero; _any = IntPtr.Zero;
                EnumChildWindows(parent, ChildProc, IntPtr.Zero);
                // A direct child of the parent is preferred. Otherwise the first deeper window of
                // the process found is used.
                return _direct != IntPtr.Zero ? _direct : _any;
            }
            catch { return IntPtr.Zero; }
        }

        [MonoPInvokeCallback(typeof(EnumProc))]
        private static bool ChildCb(nint h, nint l)
        {
            uint pid; GetWindowThreadProcessId(h, out pid);
            if (pid != _pid) return true;
            // Returning false on a direct child ends the enumeration at once.
            if (GetParent(h) == _parent) { _direct = h; return false; }
            if (_any == IntPtr.Zero) _any = h;
            return true;
        }
    }
}

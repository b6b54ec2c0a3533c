/*
 * Runs a token-gated, line-based TCP link on the loopback address, used from a game's main thread.
 * The constructor validates the token, binds a listener on an OS-chosen port and starts the accept
 * and write threads. Outgoing lines go into a bounded queue or into two single-slot pushes, and
 * the write thread sends them in that priority order. Incoming lines pass through a handshake,
 * then a read loop that sorts them into two capped queues, which the main thread drains each
 * frame. Shared state sits under one lock, and `_disposed` plus bounded polls and waits let every
 * loop end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Lab
{
    // A line-based link on 127.0.0.1. It LISTENS on a free port and the
    // peer dials; the first line of a connection must be a hello that
    // carries this run's token.
    //
    // Background threads accept, read and write; the main thread drains
    // what arrived once a frame. Nothing here touches a Unity object,
    // and the read thread's poll is bounded so disposal is honoured.
    internal sealed partial class LabLink : IDisposable
    {
        /// <summary>
        /// The default handshake budget used by the one-argument constructor: 15000 ms, or 15 s.
        /// </summary>
        public const int HelloMs = 15000;
        const int MaxIn     = 20000;            // a connection cannot flood the queue
        const int MaxOut    = 512;              // the send queue is bounded
        const int MaxNotes  = 64;
        /// <summary>
        /// The Socket.Poll timeout in microseconds: 100000 µs is 100 ms. Each read loop checks
        /// `_disposed` and whether its connection is still current at least this often.
        /// </summary>
        const int PollUs    = 100000;

        // The longest line the wire carries, in bytes.
        const int MaxWire   = 1048832;

        // True for a line whose verb is one of TextVerbs: such lines go
        // to their own queue and are never log-quoted.
        public static bool IsTextAnswer(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }

            // The verb is everything before the first space, or the whole line if it has none.
            // "texts a b" gives w = 5 and matches "texts"; "text a" gives 4, and no entry of
            // TextVerbs is "text", so it is not a text answer.
            var sp = line.IndexOf(' ');
            var w = sp < 0 ? line.Length : sp;
            for (var i = 0; i < TextVerbs.Length; i++)
            {
                var v = TextVerbs[i];
                // The length test comes first, so a longer verb with a matching prefix, such as
                // "textsX", does not match.
                if (v.Length == w && string.CompareOrdinal(line, 0, v, 0, w) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Guards the queues, the slots, the client, stream and pending fields, and every counter;
        /// it is shared by the main thread and all three background threads.
        /// </summary>
        readonly object _lock = new object();
        /// <summary>
        /// Signals the write thread that a line, tune or text is waiting. Being auto-reset, many
        /// Set calls before one wait collapse into a single wake-up.
        /// </summary>
        readonly AutoResetEvent _wake = new AutoResetEvent(false);
        readonly Queue<string> _in = new Queue<string>(256);
        readonly Queue<string> _out = new Queue<string>(64);
        readonly Queue<string> _textIn = new Queue<string>(16);
        readonly List<string> _notes = new List<string>();

        // Text answers are long by design; they have their own queue so
        // they never displace (or are displaced by) the other lines.
        const int MaxTextIn = 64;

        // The verb of a preview request.
        public const string TextVerb = "text";
        readonly string _token;
        readonly int _helloMs;
        readonly int _port;
        readonly TcpListener _listener;
        readonly Thread _acceptT;
        readonly Thread _writeT;
        /// <summary>
        /// Not readonly, and read under `_lock` in Dispose, because it is assigned after
        /// construction.
        /// </summary>
        Thread _readT;

        TcpClient _client;
        TcpClient _pending;
        NetworkStream _stream;
        /// <summary>
        /// `_tune` and `_text` are single slots: a newer push overwrites an unsent one, and null
        /// means empty.
        /// </summary>
        string _tune;
        string _text;
        /// <summary>
        /// A close reason set by CloseClient; ReadLoop uses it instead of its own reason and then
        /// clears it.
        /// </summary>
        string _kick;
        /// <summary>
        /// True while the write thread writes a dequeued line outside the lock, so Flush does not
        /// report empty too early.
        /// </summary>
        bool _writing;
        /// <summary>
        /// Volatile because the loops read it without taking `_lock`.
        /// </summary>
        volatile bool _disposed;
        int _accepted, _refused, _dropped, _lost;
        string _lastClose = "";

        public LabLink(string token)
            : this(token, HelloMs)
        {
        }

        // A handshake budget in milliseconds, at least 100.
        public LabLink(string token, int helloMs)
        {
            // The token is checked by the -ui-link flag parser.
            var ok = UiLinkProto.ParseFlag(new[] { "-ui-link", "1024:" + token }, out _, out string why);
            if (!ok)
            {
                throw new ArgumentException("a link token is 8 .. 64 lower-case hex");
            }

            _token = token;
            // Clamps small budgets: 50 becomes 100, while 15000 stays 15000.
            _helloMs = helloMs < 100 ? 100 : helloMs;
            // Port 0 makes the OS pick a free port, which the next steps read back from
            // LocalEndpoint.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            // A platform may reject this setter; the exception is swallowed and the listener keeps
            // its default setting.
            try
            {
                // No other socket may share this port.
                _listener.ExclusiveAddressUse = true;
            }
            catch
            {
            }
            // Starts listening with a backlog of 4 pending connections.
            _listener.Start(4);
            _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _acceptT = new Thread(AcceptLoop) { IsBackground = true, Name = "lab-link-accept" };
            _writeT = new Thread(WriteLoop) { IsBackground = true, Name = "lab-link-write" };
            _acceptT.Start();
            _writeT.Start();
        }

        public int Port { get { return _port; } }
        public string Token { get { return _token; } }

        public bool Connected
        {
            get
            {
                lock (_lock) return _client != null;
            }
        }

        public int Accepted
        {
            get { lock (_lock) return _accepted; }
        }

        public int Refused
        {
            get { lock (_lock) return _refused; }
        }

        public int DroppedLines
        {
            get { lock (_lock) return _dropped; }
        }

        public int LostLines
        {
            get { lock (_lock) return _lost; }
        }

        // For the log: why the last connection went away. "" if none did.
        public string LastClose
        {
            get { lock (_lock) return _lastClose; }
        }

        // Sixteen hex characters, 64 bits: the port locates, the token
        // admits.
        public static string NewToken()
        {
            // Eight random bytes, each formatted as two lower-case hex digits, give 16 characters;
            // that falls inside the 8 .. 64 lower-case hex the constructor accepts.
            var b = new byte[8];
            using (var r = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                r.GetBytes(b);
            }

            var sb = new StringBuilder(16);
            for (var i = 0; i < 8; i++)
            {
                sb.Append(b[i].ToString("x2", CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        // Queues one line; false if it is not legal, nobody is connected
        // or the send queue is full.
        public bool Send(string line)
        {
            // `_disposed` and Legal are checked before the lock because neither needs it.
            if (_disposed || !Legal(line))
            {
                return false;
            }

            lock (_lock)
            {
                // A null stream means no client is connected, so the line is refused rather than
                // queued for a later connection.
                if (_stream == null)
                {
                    return false;
                }

                if (_out.Count >= MaxOut)
                {
                    // Note takes `_lock` again; .NET monitors are re-entrant, so calling it here
                    // while holding the lock does not block.
                    Note("the send queue is full -- a line was not sent");
                    return false;
                }

                _out.Enqueue(line);
            }

            // Signalled after the lock is released, so the woken writer does not at once block on
            // `_lock`.
            _wake.Set();
            return true;
        }

        // One slot holding the newest tune: a burst of `tune` lines sends
        // only the latest.
        public bool SendTune(string line)
        {
            return SendPush("tune ", line);
        }

        // A preview is a state, like a tune: only the newest pick is kept.
        public bool SendText(string line)
        {
            return SendPush("text ", line);
        }

        bool SendPush(string prefix, string line)
        {
            // The prefix check keeps each slot to its own verb: a line passed to SendTune must
            // start with "tune ".
            if (_disposed || !Legal(line) || !line.StartsWith(prefix, StringComparison.Ordinal))
            {
                return false;
            }

            lock (_lock)
            {
                if (_stream == null)
                {
                    return false;
                }

                // `out` wins when both queue; a tune is only a state.
                if (prefix == "tune ")
                {
                    _tune = line;
                }
                else
                {
                    _text = line;
                }
            }

            _wake.Set();
            return true;
        }

        // Main thread, once a frame.
        public int Drain(List<string> into)
        {
            lock (_lock)
            {
                // Returns how many lines were moved. The caller's list is appended to and never
                // cleared here.
                var n = _in.Count;
                while (_in.Count > 0)
                {
                    into.Add(_in.Dequeue());
                }

                return n;
            }
        }

        // Main thread, once a frame: a run's text answers, in order.
        public int DrainText(List<string> into)
        {
            lock (_lock)
            {
                var n = _textIn.Count;
                while (_textIn.Count > 0)
                {
                    into.Add(_textIn.Dequeue());
                }

                return n;
            }
        }

        // Anything a background thread logged, for the game's own log.
        public void TakeNotes(List<string> into)
        {
            lock (_lock)
            {
                // Moves the notes out and clears them, so each note is handed over once.
                into.AddRange(_notes);
                _notes.Clear();
            }
        }

        // Main thread, at shutdown: send until empty, or give up.
        public bool Flush(int ms)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                lock (_lock)
                {
                    // Counts a line as pending while `_writing` is set, since it has left `_out`
                    // but is not yet fully written.
                    var empty = _out.Count == 0 && _tune == null && _text == null && !_writing;
                    // With no stream nothing more can be sent, so this returns at once and reports
                    // whether anything was still queued.
                    if (empty || _stream == null)
                    {
                        return empty;
                    }
                }

                if (sw.ElapsedMilliseconds >= ms)
                {
                    return false;
                }

                // Wakes the writer in case it is sleeping in its 200 ms wait, then polls every 5
                // ms until empty or `ms` runs out.
                _wake.Set();
                Thread.Sleep(5);
            }
        }

        // Drops the current connection; `why` becomes its close reason.
        public void CloseClient(string why)
        {
            TcpClient c;
            lock (_lock)
            {
                c = _client;
                if (c == null)
                {
                    return;
                }

                // A null `why` falls back to a default reason. The reason is stored for the read
                // loop, which records it as LastClose when it exits.
                _kick = why ?? "the lab closed the link";
                // Clearing `_client` makes this connection's read loop exit on its next check, and
                // it also stops WriteLoop from using the stream.
                _client = null;
                _stream = null;
                _out.Clear();
                _tune = null;
                _text = null;
            }

            // Closed outside the lock so a slow socket close does not hold up the other threads.
            SafeClose(c);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set first, so every loop sees it and stops taking new work before the sockets close
            // under it.
            _disposed = true;
            try
            {
                _listener.Stop();
            }
            catch
            {
            }

            TcpClient c, p;
            lock (_lock)
            {
                c = _client;
                p = _pending;
                _client = null;
                _pending = null;
                _stream = null;
                _out.Clear();
                _tune = null;
                _text = null;
            }

            // Closing the sockets can also end a Read that a background thread is blocked in.
            SafeClose(c);
            SafeClose(p);
            // Wakes the writer so it rechecks `_disposed` without waiting out its 200 ms timeout.
            _wake.Set();
            // Each join waits at most 600 ms, and Join skips the calling thread, so Dispose called
            // from a link thread does not wait on itself.
            Join(_acceptT, 600);
            Join(_writeT, 600);
            Thread rt;
            lock (_lock)
            {
                rt = _readT;
            }

            Join(rt, 600);
        }

        /// <summary>
        /// Returns null once a valid hello arrives, with every line from that read appended to
        /// `first`; otherwise it returns a reason for the log.
        /// </summary>
        string Handshake(TcpClient c, LinkLines lines, List<string> first)
        {
            c.NoDelay = true;
            var sock = c.Client;
            var ns = c.GetStream();
            var sw = Stopwatch.StartNew();
            var buf = new byte[8192];
            var lines2 = new List<string>();
            while (!_disposed)
            {
                var left = (long)_helloMs - sw.ElapsedMilliseconds;
                if (left <= 0)
                {
                    return "no hello within " + (_helloMs / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " s";
                }

                // Microseconds: with 40 ms left it polls for 40000 µs; with 500 ms left the wait
                // is capped at 100000 µs. A timeout loops back to recheck the budget and
                // `_disposed`.
                if (!sock.Poll((int)Math.Min(left * 1000, PollUs), SelectMode.SelectRead))
                {
                    continue;
                }

                var n = ns.Read(buf, 0, buf.Length);
                if (n <= 0)
                {
                    return "it closed before its hello";
                }

                lines2.Clear();
                if (!lines.Feed(buf, n, lines2))
                {
                    return "a line over the limit before its hello";
                }

                // Any line the line splitter dropped counts as a failure here, before a single
                // line is accepted.
                if (lines.Dropped > 0)
                {
                    return "its first line was not plain ASCII";
                }

                if (lines2.Count == 0)
                {
                    continue;
                }

                // Only the first line of the batch is checked; the lines after it are passed
                // through `first` unchecked.
                if (!UiLinkProto.Split(lines2[0], out var verb, out var body) || verb != "hello")
                {
                    return "its first line was not a hello";
                }

                var spec = UiLinkProto.ParseHello(body, _token, out var major, out var minor, out var specr, out var epr, out var why);
                if (!spec)
                {
                    return "its hello did not carry this run's token (or was junk)";
                }

                first.AddRange(lines2);
                return null;
            }

            return "the lab is closing";
        }

        // The whole of a connection's reading life: it ends when the link
        // is disposed, the connection is replaced or closed, or its socket
        // fails.
        void ReadLoop(TcpClient c, LinkLines lines)
        {
            var close = "the game closed the link";
            var buf = new byte[65536];
            var lines2 = new List<string>();
            // Starts from the current count so only drops seen in this loop are added to
            // `_dropped`.
            int droppedSeen = lines.Dropped;
            try
            {
                var sock = c.Client;
                var ns = c.GetStream();
                while (!_disposed)
                {
                    lock (_lock)
                    {
                        // Checked each pass, so a CloseClient or a replacement connection ends
                        // this loop within about one poll (100 ms).
                        if (_client != c)
                        {
                            break;
                        }
                    }

                    if (!sock.Poll(PollUs, SelectMode.SelectRead))
                    {
                        continue;
                    }

                    var n = ns.Read(buf, 0, buf.Length);
                    if (n <= 0)
                    {
                        break;
                    }

                    lines2.Clear();
                    var ok = lines.Feed(buf, n, lines2);
                    // Lines completed in this chunk are queued even when Feed reports an over-long
                    // line; the connection closes after that.
                    lock (_lock)
                    {
                        foreach (var l in lines2)
                        {
                            In(l);
                        }

                        if (lines.Dropped != droppedSeen)
                        {
                            _dropped += lines.Dropped - droppedSeen;
                            droppedSeen = lines.Dropped;
                        }
                    }

                    if (!ok)
                    {
                        close = "a line over the limit (" + MaxWire.ToString(CultureInfo.InvariantCulture) + " bytes) -- the link was closed";
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                close = "the link failed (" + e.GetType().Name + ")";
            }

            // The close reason is chosen by precedence: a read error or over-long line replaces
            // the default, disposal replaces those, and a pending kick from CloseClient replaces
            // all of them.
            if (_disposed)
            {
                close = "the lab closed the link";
            }

            lock (_lock)
            {
                if (_kick != null)
                {
                    close = _kick;
                    _kick = null;
                }

                // Shared state is cleared only if this connection is still the current one, so a
                // newer connection's queues and slots are left alone.
                if (_client == c)
                {
                    _client = null;
                    _stream = null;
                    _out.Clear();
                    _tune = null;
                    _text = null;
                }

                _lastClose = close;
            }

            Note(close);
            SafeClose(c);
        }

        void WriteLoop()
        {
            while (!_disposed)
            {
                // Wakes on a signal or every 200 ms, so `_disposed` is rechecked even with no
                // signal.
                _wake.WaitOne(200);
                while (!_disposed)
                {
                    string line;
                    NetworkStream ns;
                    TcpClient c;
                    lock (_lock)
                    {
                        ns = _stream;
                        c = _client;
                        // No stream: any leftovers are discarded, since they were meant for a
                        // connection that is gone.
                        if (ns == null)
                        {
                            _out.Clear();
                            _tune = null;
                            _text = null;
                            break;
                        }

                        // Priority: queued lines first, then the newest tune, then the newest
                        // text.
                        if (_out.Count > 0)
                        {
                            line = _out.Dequeue();
                        }
                        else if (_tune != null)
                        {
                            line = _tune;
                            _tune = null;
                        }
                        else if (_text != null)
                        {
                            line = _text;
                            _text = null;
                        }
                        else
                        {
                            break;
                        }

                        _writing = true;
                    }

                    try
                    {
                        // Legal has already limited each line to printable ASCII, so the ASCII
                        // encoding loses nothing; the newline ends the line on the wire.
                        var b = Encoding.ASCII.GetBytes(line + "\n");
                        // Written outside the lock, so a slow peer blocks only this thread and
                        // never Send or Drain.
                        ns.Write(b, 0, b.Length);
                    }
                    catch (Exception e)
                    {
                        bool same;
                        lock (_lock)
                        {
                            same = _client == c;
                        }

                        // Only closes the client if it is still the one that was written to, so a
                        // failed write on an old connection does not drop a newer one.
                        if (same)
                        {
                            CloseClient("the link failed (send: " + e.GetType().Name + ")");
                        }
                    }
                    finally
                    {
                        // Always cleared, even after a failed write, so Flush can finish.
                        lock (_lock)
                        {
                            _writing = false;
                        }
                    }
                }
            }
        }

        // Called under _lock.
        void In(string l)
        {
            // Long by design; its own queue, never log-quoted below.
            if (IsTextAnswer(l))
            {
                _textIn.Enqueue(l);
                // When a queue goes over its cap, the oldest line is dropped and counted as lost.
                // With MaxTextIn = 64, the 65th waiting answer pushes out the first.
                if (_textIn.Count > MaxTextIn)
                {
                    _textIn.Dequeue();
                    _lost++;
                }

                return;
            }

            _in.Enqueue(l);
            if (_in.Count > MaxIn)
            {
                _in.Dequeue();
                _lost++;
            }
        }

        void Note(string s)
        {
            lock (_lock)
            {
                // A note lands in the log: ASCII-only and bounded.
                _notes.Add(UiLinkProto.Ascii(s, 200));
                // Keeps only the newest 64 notes by removing the oldest.
                if (_notes.Count > MaxNotes)
                {
                    _notes.RemoveAt(0);
                }
            }
        }

        // ASCII, bounded, no control bytes: the same bounds the wire
        // imposes, so a receiver never sees an over-long or odd copy.
        internal static bool Legal(string l)
        {
            if (string.IsNullOrEmpty(l) || l.Length > MaxWire)
            {
                return false;
            }

            for (var i = 0; i < l.Length; i++)
            {
                var ch = l[i];
                // Allows only 0x20 .. 0x7e. A newline, tab, DEL or non-ASCII character makes the
                // line illegal, so one string can never become two lines on the wire.
                if (ch < 0x20 || ch > 0x7e)
                {
                    return false;
                }
            }

            return true;
        }

        static void SafeClose(TcpClient c)
        {
            if (c == null)
            {
                return;
            }

            try
            {
                // Close failures are swallowed, since the connection is being discarded anyway.
                c.Close();
            }
            catch
            {
            }
        }

        static void Join(Thread t, int ms)
        {
            try
            {
                // Skips a null thread, a finished thread and the calling thread. A thread that
                // outlives `ms` is left running; it is a background thread.
                if (t != null && t.IsAlive && t != Thread.CurrentThread)
                {
                    t.Join(ms);
                }
            }
            catch
            {
            }
        }

        // The verbs of a run's text answers.
        public static readonly string[] TextVerbs = { "texts", "picked-text", "text-applied" };
    }
}

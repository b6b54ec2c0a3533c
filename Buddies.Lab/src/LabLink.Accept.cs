using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;
using Buddies.UI.Kit;

namespace Buddies.Lab
{
    // The link's other half: the launch flag that tells the game where to dial, and the accept
    // loop that admits one connection at a time after its hello.
    internal sealed partial class LabLink
    {
        /// <summary>The value after -ui-link on the game's command line: "port:token".</summary>
        public string FlagValue { get { return _port.ToString(CultureInfo.InvariantCulture) + ":" + _token; } }

        // Accepts until disposal. A connection is admitted only after its hello carries this run's
        // token; an admitted one replaces the current peer, and its reading runs on its own thread.
        void AcceptLoop()
        {
            while (!_disposed)
            {
                TcpClient c;
                try { c = _listener.AcceptTcpClient(); }
                catch { if (_disposed) return; Thread.Sleep(50); continue; }
                lock (_lock) _pending = c;
                var lines = new LinkLines();
                var first = new List<string>();
                string why;
                try { why = Handshake(c, lines, first); }
                catch (Exception e) { why = "the handshake failed (" + e.GetType().Name + ")"; }
                TcpClient old = null;
                lock (_lock)
                {
                    if (_pending == c) _pending = null;
                    if (why == null && !_disposed)
                    {
                        old = _client;
                        if (old != null) _kick = "a new game connected";
                        _client = c;
                        _stream = c.GetStream();
                        _out.Clear();
                        _tune = null;
                        _text = null;
                        _accepted++;
                        foreach (var l in first) In(l);
                        var t = new Thread(() => ReadLoop(c, lines)) { IsBackground = true, Name = "lab-link-read" };
                        _readT = t;
                        t.Start();
                    }
                    else _refused++;
                }
                if (why != null || _disposed)
                {
                    Note("refused a connection: " + (why ?? "the lab is closing"));
                    SafeClose(c);
                }
                else SafeClose(old);
            }
        }
    }
}

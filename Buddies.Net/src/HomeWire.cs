/*
 * Carries two named boxes of files between a phone and a PC on the same network, using frames that
 * each hold a JSON head and an optional payload, with one answer frame per request. HomeWire holds
 * the framing, the size and time limits, and the strings each side signs. HomeLanServer answers
 * UDP discovery shouts, accepts a few TCP connections, runs a three-step pairing under one lock,
 * and then serves list, read, write and delete requests only when they carry a valid signature
 * over the session id, a rising sequence number and the payload hash. HomeLanMailbox is the phone
 * side: it keeps one connection, says "hi" to learn the session id, then signs each call and
 * checks the signed answer before it decrypts any body. HomeHello holds the pairing in progress,
 * and the server hands out copies of it to the UI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Net
{
    // One frame, one way at a time:
    //   "AHV1" | u32 head-json length | head json | u32 payload length | payload
    // a request names one operation and carries its ciphertext; the home answers with one frame.
    public static class HomeWire
    {
        public const int Port = 47632;
        public const int DiscoveryPort = 47633;
        public const int Version = 2;

        /// <summary>
        /// MaxHead bounds request heads and the unsigned hi/pair answers, while signed answers are
        /// read against MaxAnswerHead because a list answer carries every file name inside its
        /// head.
        /// </summary>
        public const int MaxHead = 4096;
        public const int MaxAnswerHead = 524288;
        public const int MaxConnections = 4;
        /// <summary>
        /// Counts per connection only the unsigned steps (hi, pair1, pair2, pair3), through
        /// Conn.Open in Handle.
        /// </summary>
        public const int MaxOpenRequests = 8;
        public const long MaxPayload = 67108928L;
        /// <summary>
        /// HeadMs is one deadline shared by the magic, the head and the payload-length reads, and
        /// BodyMs is the deadline for the body; ReadAll checks them only between reads, so a single
        /// blocked Read is bounded by the socket's ReceiveTimeout instead.
        /// </summary>
        public const int HeadMs = 25000;
        public const int BodyMs = 180000;
        public const string Shout = "ARCHIVE-HOME?";
        /// <summary>
        /// Sent back as Answer + "|" + port + "|" + name by UdpLoop.
        /// </summary>
        public const string Answer = "ARCHIVE-HOME!";   // ANSWER|port|display-name

        public const string OldPhone = "this home vale is a newer app - update the app on your phone, then pair again";
        public const string OldHome = "the home vale app on your PC is an older one - update it, then pair again";

        static readonly byte[] Magic = new byte[] { 65, 72, 86, 49 };

        /// <summary>
        /// Formats with the invariant culture so both ends build byte-identical signed strings
        /// whatever the machine's locale.
        /// </summary>
        static string N(long v) { return v.ToString(CultureInfo.InvariantCulture); }

        // --- what each request signs / each answer signs (v=2) ---------------------------
        public static string ReqMac(byte[] macKey, string s, long q, string op, string box, string name,
            long len, string h)
        {
            // Joins every field with "|" and signs the result, so a change to any field, or a
            // replay under another session id, gives a different string; for example q=3, op
            // "read", box "to-phone", name "a", len 0, h "" signs
            // "REQ|2|<s>|3|read|to-phone|a|0|".
            return HomeCrypto.HmacHex(macKey, "REQ|" + Version + "|" + s + "|" + N(q) + "|" + op + "|" + box
                + "|" + name + "|" + N(len) + "|" + h);
        }
        /// <summary>
        /// The answer string starts with "RES" rather than "REQ", so a signed request string and a
        /// signed answer string never coincide; ok is written as "1" or "0" and the names are
        /// joined with "/" exactly as both Signed and Call join them.
        /// </summary>
        public static string ResMac(byte[] macKey, string s, long q, bool ok, string names, long len, string h)
        {
            return HomeCrypto.HmacHex(macKey, "RES|" + Version + "|" + s + "|" + N(q) + "|"
                + (ok ? "1" : "0") + "|" + names + "|" + N(len) + "|" + h);
        }
        /// <summary>
        /// Null or empty payloads hash to "", which is the "h" that a zero-length frame carries;
        /// Handle accepts a 64-hex h only when len &gt; 0.
        /// </summary>
        public static string Sha(byte[] p) { return p != null && p.Length > 0 ? LifeBlob.Sha256Hex(p) : ""; }

        // ---------------------------------------------------------------- framed sockets ----

        public static bool Send(NetworkStream s, string headerJson, byte[] payload)
        {
            // Writes the magic, a big-endian head length, the UTF-8 head, a big-endian payload
            // length and the payload, then flushes; any exception becomes false, and both sides
            // treat that as a dropped connection.
            try
            {
                byte[] h = Encoding.UTF8.GetBytes(headerJson);
                s.Write(Magic, 0, 4);
                WriteU32(s, (uint)h.Length); s.Write(h, 0, h.Length);
                WriteU32(s, (uint)(payload != null ? payload.Length : 0));
                if (payload != null && payload.Length > 0) s.Write(payload, 0, payload.Length);
                s.Flush();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Reads only up to the payload length and not the payload itself, so the caller must
        /// follow with ReceiveBody for that length or close the stream, or the next frame would
        /// start mid-body; a head length of 0 or above maxHead is refused before anything is
        /// allocated.
        /// </summary>
        public static bool ReceiveHead(NetworkStream s, int maxHead, out string header, out long payloadLength)
        {
            header = null; payloadLength = 0;
            try
            {
                DateTime until = DateTime.UtcNow.AddMilliseconds(HeadMs);
                byte[] m = new byte[4];
                if (!ReadAll(s, m, 4, until) || m[0] != Magic[0] || m[1] != Magic[1]
                    || m[2] != Magic[2] || m[3] != Magic[3]) return false;
                // ReadU32 throws IOException on a short read, and the catch below turns that into
                // false.
                uint hl = ReadU32(s, until);
                if (hl == 0u || hl > (uint)maxHead) return false;
                byte[] hb = new byte[(int)hl];
                if (!ReadAll(s, hb, (int)hl, until)) return false;
                payloadLength = ReadU32(s, until);
                header = Encoding.UTF8.GetString(hb);
                return true;
            }
            catch (Exception) { return false; }
        }

        // the payload is the length the header promised - length-prefixed, never end-of-stream
        public static bool ReceiveBody(NetworkStream s, long n, out byte[] payload)
        {
            payload = null;
            // The length is checked against MaxPayload before allocating, so a large length in the
            // frame cannot force a large array; MaxPayload is below int.MaxValue, so the (int)
            // cast further down loses nothing.
            if (n < 0 || n > MaxPayload) return false;
            try
            {
                payload = new byte[n];
                if (n > 0 && !ReadAll(s, payload, (int)n, DateTime.UtcNow.AddMilliseconds(BodyMs)))
                { payload = null; return false; }
                return true;
            }
            catch (Exception) { payload = null; return false; }
        }

        /// <summary>
        /// Loops because NetworkStream.Read may return fewer bytes than asked; a return of 0 means
        /// the peer closed the stream, and the deadline is tested before each Read.
        /// </summary>
        static bool ReadAll(NetworkStream s, byte[] b, int n, DateTime until)
        {
            int got = 0;
            while (got < n)
            {
                if (DateTime.UtcNow > until) return false;
                int k = s.Read(b, got, n - got);
                if (k <= 0) return false;
                got += k;
            }
            return true;
        }

        static void WriteU32(NetworkStream s, uint v)
        {
            // Big-endian: for example v = 258 is written as 0, 0, 1, 2.
            s.Write(new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }, 0, 4);
        }
        static uint ReadU32(NetworkStream s, DateTime until)
        {
            byte[] b = new byte[4];
            if (!ReadAll(s, b, 4, until)) throw new IOException();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }

        /// <summary>
        /// Accepts exactly 32 lowercase hex characters; uppercase letters are refused. The client
        /// uses it to check the session id in the "hi" answer.
        /// </summary>
        public static bool Hex32(string s)
        {
            if (s == null || s.Length != 32) return false;
            foreach (char c in s) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }
    }

    // ------------------------------------------------------------------- the home's side ----

    /// <summary>
    /// Serves the paired box over Wi-Fi. Every request names the box and the file; the caller
    /// picks nothing else. A pairing is accepted only while the pairing door is open, and it
    /// is refused, by an answer the phone reads, when the phone's account kind (online or
    /// offline) does not match this home's.
    /// </summary>
    public sealed class HomeLanServer
    {
        /// <summary>
        /// Every call into the served mailbox happens inside lock (_gate), so connections never
        /// touch it at the same time.
        /// </summary>
        readonly IMailbox _box;
        /// <summary>
        /// Read again for every signed request, so a key stored by a new pairing applies without a
        /// restart; an empty or unusable key makes HomeCrypto.KeysOf return null, and the request
        /// is refused as not paired.
        /// </summary>
        readonly Func<string> _key;
        readonly string _name;
        /// <summary>
        /// If it is null, returns null or empty, or throws, Closed() falls back to its default
        /// text.
        /// </summary>
        public Func<string> ClosedWhy;   // null: open
        public Func<bool> Online;        // null: the phone is not asking
        /// <summary>
        /// Asked twice: at pair1 and at the first pair2, so closing the door between the two steps
        /// also stops a pairing.
        /// </summary>
        readonly Func<bool> _pairing;

        /// <summary>
        /// The number of connections being served; AcceptLoop raises it, and the pool work item
        /// lowers it in a finally.
        /// </summary>
        int _live;
        TcpListener _tcp;
        UdpClient _udp;
        Thread _tcpThread, _udpThread;
        /// <summary>
        /// Volatile so the loop threads and Serve's turn loop see the false that Stop writes.
        /// </summary>
        volatile bool _run;

        public int Port { get; private set; }
        public bool Running { get { return _run; } }

        // --- doorbell: called when a pairing moves or a box changes, so the UI can refresh.
        public Action Touched = delegate { };

        // Log messages; default is a no-op, assign to show them in the activity panel.
        public Action<string> Log = delegate { };

        // --- last error, if any (for the UI).
        public string Error = "";

        // --- _heardTicks is an Interlocked tick count of the last signed request.
        long _heardTicks;
        /// <summary>
        /// DateTime.MinValue until the first signed request passes its MAC and sequence checks;
        /// Interlocked.Read keeps the 64-bit read whole on 32-bit processes.
        /// </summary>
        public DateTime PhoneHeard
        {
            get
            {
                long t = Interlocked.Read(ref _heardTicks);
                return t != 0 ? new DateTime(t, DateTimeKind.Utc) : DateTime.MinValue;
            }
        }

        // --- hello state: the current pairing-in-progress, or null.
        readonly object _gate = new object();
        /// <summary>
        /// Only one pairing exists at a time: a pair1 with a new commitment replaces it, and a
        /// failed pair2 check sets it back to null.
        /// </summary>
        HomeHello _hello;

        public HomeLanServer(IMailbox box, Func<string> key, Func<bool> pairing, string name)
        {
            _box = box; _key = key; _pairing = pairing; _name = CapsuleKit.SafeName(name, 24);
        }

        // Why the home door is shut, as a refusal answer.
        string Closed()
        {
            string why = null;
            try { if (ClosedWhy != null) why = ClosedWhy(); } catch (Exception) { why = null; }
            return No(string.IsNullOrEmpty(why)
                ? "this home vale is not open for pairing - on the PC open THE LINK and click PAIR A PHONE"
                : why);
        }

        // A copy of the pairing in progress, safe to read outside the lock.
        public HomeHello Hello
        {
            // MemberwiseClone is shallow, so the copy's fields stay fixed for the caller, but it
            // still shares the S and SkHome objects with the live pairing.
            get { lock (_gate) return _hello != null ? _hello.Copy() : null; }
        }

        // Move a pairing ONLY if it is still this offer and still awaiting an answer. A
        // pairing the UI already left must never be dragged to "refused" by a late check.
        public void Settle(string c, bool paired)
        {
            // Does nothing unless the offer c is still current, pair2 has derived S, and the state
            // is still "glyphs"; for example, after a new pair1 has replaced the pairing, a Settle
            // for the old c is ignored.
            lock (_gate)
            {
                if (_hello == null || _hello.C != c || _hello.S == null || _hello.State != "glyphs") return;
                _hello.State = paired ? "paired" : "refused";
            }
        }

        public bool Start()
        {
            // Calling Start again while running changes nothing. If the UDP socket cannot open,
            // only Error is set and TCP keeps serving, so the phone must be given the address by
            // hand.
            if (_run) return true;
            try
            {
                _tcp = new TcpListener(IPAddress.Any, HomeWire.Port);
                _tcp.Start(8);
                Port = HomeWire.Port;
                _run = true;
                _tcpThread = new Thread(AcceptLoop) { IsBackground = true, Name = "home-lan" };
                _tcpThread.Start();
                try
                {
                    _udp = new UdpClient(new IPEndPoint(IPAddress.Any, HomeWire.DiscoveryPort))
                    { EnableBroadcast = true };
                    _udpThread = new Thread(UdpLoop) { IsBackground = true, Name = "home-lan-find" };
                    _udpThread.Start();
                }
                catch (Exception) { Error = "the phone cannot find this PC by itself (type its address instead)"; }
                Log("[HOME] Wi-Fi road open on port " + Port);
                return true;
            }
            catch (Exception ex)
            {
                Error = ex is SocketException ? "the Wi-Fi road could not open (another program holds the port, or the firewall said no)" : "the Wi-Fi road could not open";
                _run = false;
                return false;
            }
        }

        public void Stop()
        {
            // _run is cleared first so that AcceptLoop and UdpLoop, which wake with an exception
            // when their sockets close, leave their loops instead of retrying; the threads are not
            // joined, and Serve loops stop at their next turn.
            _run = false;
            try { if (_tcp != null) _tcp.Stop(); } catch (Exception) { }
            try { if (_udp != null) _udp.Close(); } catch (Exception) { }
            _tcp = null; _udp = null;
        }

        // "find me home" - the phone shouts, the home answers with a port and its name.
        void UdpLoop()
        {
            // Only the exact Shout text gets an answer, and the answer goes to the endpoint the
            // shout came from.
            while (_run)
            {
                try
                {
                    IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                    byte[] b = _udp.Receive(ref ep);
                    if (Encoding.ASCII.GetString(b) != HomeWire.Shout) continue;
                    byte[] ans = Encoding.ASCII.GetBytes(HomeWire.Answer + "|" + HomeWire.Port + "|" + _name);
                    _udp.Send(ans, ans.Length, ep);
                }
                catch (Exception) { if (!_run) break; }
            }
        }

        /// <summary>
        /// The counter is raised before the cap is checked, so for example with four connections
        /// live the fifth raises it to 5, is over MaxConnections, and is closed at once after
        /// lowering it back.
        /// </summary>
        void AcceptLoop()
        {
            while (_run)
            {
                TcpClient c;
                try { c = _tcp.AcceptTcpClient(); }
                catch (Exception) { if (!_run) break; continue; }
                if (Interlocked.Increment(ref _live) > HomeWire.MaxConnections)
                {
                    Interlocked.Decrement(ref _live);
                    try { c.Close(); } catch (Exception) { }
                    continue;
                }
                TcpClient cc = c;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // The finally lowers _live even when Serve throws, so a failed connection
                    // never holds a slot.
                    try { Serve(cc); } finally { Interlocked.Decrement(ref _live); }
                });
            }
        }

        void Serve(TcpClient c)
        {
            try
            {
                // Each connection gets its own Conn with a fresh session id that every signature
                // must include, and it serves at most 400 request/answer turns; any failed read or
                // send, or a reply with keep false, returns, and the using block closes the
                // client.
                c.ReceiveTimeout = 20000; c.SendTimeout = 20000;
                Conn conn = new Conn { S = HomeKit.RandomHex(16) };
                try { IPEndPoint ep = c.Client.RemoteEndPoint as IPEndPoint; if (ep != null) conn.From = ep.Address.ToString(); }
                catch (Exception) { }
                using (c)
                {
                    NetworkStream s = c.GetStream();
                    for (int turn = 0; turn < 400 && _run; turn++)
                    {
                        string head; long pl;
                        if (!HomeWire.ReceiveHead(s, HomeWire.MaxHead, out head, out pl)) return;
                        string reply; byte[] data; bool keep;
                        Handle(s, conn, head, pl, out reply, out data, out keep);
                        if (!HomeWire.Send(s, reply, data) || !keep) return;
                    }
                }
            }
            catch (Exception) { }
        }

        void Handle(NetworkStream s, Conn conn, string head, long pl,
            out string reply, out byte[] data, out bool keep)
        {
            // keep starts false, so every early refusal below closes the connection after its
            // answer; this also covers a request whose payload was never read.
            data = null; keep = false;
            JObj o = null; try { o = J.Obj(J.Parse(head)); } catch (Exception) { }
            if (o == null) { reply = No("a damaged request"); return; }
            string op = J.Str(o, "op");
            // A head without "v" counts as version 1 and gets the OldPhone refusal.
            if (J.Int(o, "v", 1) != HomeWire.Version) { reply = No(HomeWire.OldPhone); return; }

            if (op == "hi" || op == "pair1" || op == "pair2" || op == "pair3")
            {
                // Unsigned steps must carry no payload, and the ninth one on the same connection
                // is refused and closes it.
                if (pl != 0 || ++conn.Open > HomeWire.MaxOpenRequests) { reply = No("a damaged request"); return; }
                keep = true;
                if (op == "hi")
                {
                    reply = J.W(160).Obj().Key("v").Int(HomeWire.Version).Key("ok").Bool(true)
                        .Key("s").Str(conn.S).Key("name").Str(_name).End().ToString();
                    return;
                }
                bool moved;
                reply = Pair(op, o, conn.From, out moved);
                if (moved) { try { Touched(); } catch (Exception) { } }
                return;
            }

            if (op != "list" && op != "read" && op != "write" && op != "delete")
            { reply = No("unknown request"); return; }

            // Keys come from the stored pairing key on every request; no usable key means no
            // pairing.
            HomeKeys k = HomeCrypto.KeysOf(_key() ?? "");
            if (k == null) { reply = No("this home vale is not paired - pair it with your phone again"); return; }

            string box = J.Str(o, "box"), name = J.Str(o, "name"), h = J.Str(o, "h"), mac = J.Str(o, "mac");
            long q = J.Long(o, "q", -1), len = J.Long(o, "len", -1);
            if (box != "to-home" && box != "to-phone") { reply = No("not a box"); return; }
            // List requests carry no name; every other op needs a name that DirMailbox.SafeName
            // accepts.
            if (op != "list" && !DirMailbox.SafeName(name)) { reply = No("not a file"); return; }
            // The signed len must equal the frame's payload length, h must be 64 hex exactly when
            // len > 0, and only write may carry a body; for example a read with len 10 is refused
            // here.
            if (len != pl || len < 0 || len > HomeWire.MaxPayload
                || (len > 0) != J.IsHex64(h) || ((op == "write") != (len > 0)))
            { reply = No("a damaged request"); return; }
            // The signature is checked before any body is read; a refused request leaves keep
            // false, so the unread body is dropped along with the connection.
            if (!HomeCrypto.SameHex(mac, HomeWire.ReqMac(k.WireMac, conn.S, q, op, box, name, len, h)))
            { reply = No("not signed by this pairing"); return; }
            // The sequence must be exactly one more than the last accepted one; conn.Q starts at
            // 0, so the first signed request has q = 1, which matches the client resetting _q on
            // each new connection, and a replayed q is refused.
            if (q != conn.Q + 1) { reply = No("a repeated request"); return; }
            conn.Q = q;
            // Stamped as soon as the signature and sequence pass, before the body is checked.
            Interlocked.Exchange(ref _heardTicks, DateTime.UtcNow.Ticks);

            byte[] ct = null;
            if (len > 0)
            {
                byte[] raw;
                // The body's hash must match the signed h before decryption is tried, and a null
                // from Decrypt counts as damage.
                if (!HomeWire.ReceiveBody(s, len, out raw)
                    || !HomeCrypto.SameHex(HomeWire.Sha(raw), h)
                    || (ct = HomeCrypto.Decrypt(k.WireEnc, raw)) == null)
                { reply = No("a damaged request"); return; }
            }
            // The connection is kept only once the body, if any, has been fully consumed.
            keep = true;

            bool ok; bool changed = false; string why = "";
            List<string> names = null; byte[] pt = null;
            lock (_gate)
            {
                // Read failures give "no such file", while write and delete failures pass on the
                // mailbox's own Error text.
                if (op == "list") { names = _box.List(box); ok = true; }
                else if (op == "read")
                {
                    pt = _box.Read(box, name);
                    ok = pt != null; if (!ok) why = "no such file";
                }
                else if (op == "write")
                {
                    ok = _box.Write(box, name, ct);
                    changed = ok; if (!ok) why = _box.Error;
                }
                else
                {
                    ok = _box.Delete(box, name);
                    changed = ok; if (!ok) why = _box.Error;
                }
            }
            // The read result is encrypted after the lock is released, so other connections are
            // not held up by it.
            if (pt != null) data = HomeCrypto.Encrypt(k.WireEnc, pt);
            reply = Signed(k, conn, q, ok, why, names, data);
            if (changed) { try { Touched(); } catch (Exception) { } }
        }

        static string Signed(HomeKeys k, Conn conn, long q, bool ok, string why, List<string> names, byte[] data)
        {
            // The "/" join feeds the MAC only; the names themselves travel as a JSON array, and
            // the client rebuilds the same join from that array.
            string nj = names != null ? string.Join("/", names.ToArray()) : "";
            long len = data != null ? data.Length : 0;
            string h = HomeWire.Sha(data);
            Json.W w = J.W(256 + nj.Length + 4 * (names != null ? names.Count : 0)).Obj()
                .Key("v").Int(HomeWire.Version).Key("ok").Bool(ok);
            // The reason is sent only on failure.
            if (!ok) w.Key("why").Str(J.Ascii(why, 80));
            if (names != null)
            { w.Key("names").Arr(); foreach (string n in names) w.Str(n); w.EndArr(); }
            // The answer's MAC covers q, len and h, so the client can tie it to the request it
            // sent and to the body that follows.
            return w.Key("q").Int(q).Key("len").Int(len).Key("h").Str(h)
                .Key("mac").Str(HomeWire.ResMac(k.WireMac, conn.S, q, ok, nj, len, h)).End().ToString();
        }

        // --- the hello: three questions. Answering digits settles nothing.
        string Pair(string op, JObj o, string from, out bool touched)
        {
            // Every pairing step must carry a 64-hex commitment c, checked before the lock is
            // taken.
            touched = false;
            string c = J.Str(o, "c");
            if (!J.IsHex64(c)) return No("a damaged pairing request");
            DateTime now = DateTime.UtcNow;
            lock (_gate)
            {
                HomeHello hl = _hello;

                if (op == "pair1")
                {
                    // The account kind is checked before the pairing door.
                    string k1 = J.Str(o, "k");
                    // The kind is compared only when the phone sends "online" or "offline" and
                    // Online is set; if Online throws, the phone's kind is taken as matching.
                    if (k1 == "offline" || k1 == "online")
                    {
                        if (Online != null)
                        {
                            bool now1; try { now1 = Online(); } catch (Exception) { now1 = k1 == "online"; }
                            if ((k1 == "online") != now1)
                                return No(now1
                                    ? "this home vale is on its ACCOUNT archive, the phone plays OFFLINE. On the PC: ACCOUNT, PLAY OFFLINE"
                                    : "this home vale plays OFFLINE, the phone is signed in. On the PC: ACCOUNT, then sign in");
                        }
                    }
                    if (!_pairing()) return Closed();
                    // A different commitment replaces the live pairing unless that pairing is in
                    // "glyphs" and was seen less than 30 s ago; for example a second phone
                    // arriving 10 s after the first one's last step is refused, but after 30 s of
                    // silence it takes over. Repeating pair1 with the same c keeps the key pair
                    // and returns the same PkHome.
                    if (hl == null || hl.C != c)
                    {
                        if (hl != null && hl.State == "glyphs" && (now - hl.Seen).TotalSeconds < 30)
                            return No("another phone is pairing with this home vale - wait, or cancel on the PC");
                        byte[] sk, pk; HomeCrypto.NewKeyPair(out sk, out pk);
                        hl = new HomeHello { C = c, SkHome = sk, PkHome = HomeCrypto.Hex(pk), From = from };
                        _hello = hl;
                        touched = true;
                    }
                    // Every step refreshes Seen, which is the clock the 30 s rule reads.
                    hl.Seen = now;
                    return J.W(256).Obj().Key("v").Int(HomeWire.Version).Key("ok").Bool(true)
                        .Key("b").Str(hl.PkHome).Key("name").Str(_name).End().ToString();
                }

                // pair2 / pair3 carry a commitment that must be the live one - a stranger's
                // key, or last run's, never becomes this run's glyphs.
                if (hl == null || hl.C != c) return No("this pairing is not open any more - start it again");
                hl.Seen = now;

                if (op == "pair2")
                {
                    string a = J.Str(o, "a");
                    // Only the first pair2 does the work: the door is checked again, the phone's
                    // key must hash to the commitment it sent at pair1, and any failure clears the
                    // pairing so the phone must start over with pair1. SkHome is dropped once S is
                    // derived.
                    if (hl.S == null)
                    {
                        if (!_pairing()) return Closed();
                        if (!J.IsHex64(a) || !HomeCrypto.SameHex(HomeCrypto.CommitOf(a), c))
                        { _hello = null; return No("the phone's key did not match its promise - start again"); }
                        HomePairSecrets req = HomeCrypto.DerivePair(hl.SkHome, a, hl.PkHome, false);
                        if (req == null) { _hello = null; return No("the phone's key is not a key - start again"); }
                        hl.PkPhone = a; hl.S = req; hl.SkHome = null; hl.State = "glyphs";
                        touched = true;
                    }
                    else if (hl.PkPhone != a) return No("a damaged pairing request");
                    return J.W(96).Obj().Key("v").Int(HomeWire.Version).Key("ok").Bool(true)
                        .Key("state").Str(hl.State).End().ToString();
                }

                // pair3: the phone reports whether the glyphs agreed (same "1", signed) or did
                // not (same "0"). The pairing's state itself is settled by the UI.
                if (hl.S == null) return No("this pairing is not open any more - start it again");
                string same = J.Str(o, "same");
                // Only the phone's first pair3 answer counts; a "1" must carry m equal to
                // SameMac(S, "phone"), and any later answer changes nothing and only reports the
                // state.
                if (!hl.PhoneSaid && same == "0") { hl.PhoneSaid = true; hl.PhoneSame = false; touched = true; }
                else if (!hl.PhoneSaid && same == "1")
                {
                    if (!HomeCrypto.SameHex(J.Str(o, "m"), HomeCrypto.SameMac(hl.S, "phone")))
                        return No("the phone's answer was not signed by this pairing");
                    hl.PhoneSaid = true; hl.PhoneSame = true; touched = true;
                }
                Json.W w = J.W(200).Obj().Key("v").Int(HomeWire.Version).Key("ok").Bool(true)
                    .Key("state").Str(hl.State);
                // The home's own proof is sent only after Settle has marked the pairing "paired".
                if (hl.State == "paired") w.Key("m").Str(HomeCrypto.SameMac(hl.S, "home"));
                return w.End().ToString();
            }
        }

        /// <summary>
        /// The shape of every refusal: ok false with a short reason. It has no mac, which is how
        /// the client tells an unsigned refusal apart.
        /// </summary>
        static string No(string why)
        {
            return J.W(160).Obj().Key("v").Int(HomeWire.Version).Key("ok").Bool(false)
                .Key("why").Str(J.Ascii(why, 100)).End().ToString();
        }

        /// <summary>
        /// S is the session id every signature includes, Q is the last accepted sequence number,
        /// and Open counts the unsigned steps.
        /// </summary>
        sealed class Conn
        {
            public string S = "";
            public string From = "";
            public long Q;
            public int Open;
        }
    }

    /// <summary>
    /// The phone's end of the Wi-Fi road. One connection is kept and reused, each request
    /// answered before the next is sent.
    /// </summary>
    public sealed class HomeLanMailbox : IMailbox, IDisposable
    {
        readonly string _host;
        readonly int _port;
        readonly Func<string> _key;
        TcpClient _c;
        NetworkStream _s;
        /// <summary>
        /// The last sequence number sent; Connect sets it back to 0 because the server's Conn for a
        /// new connection starts at 0.
        /// </summary>
        long _q;
        string _error = "", _session = "", _name = "";
        public string Kind = "";   // this app's account door; the home must be on the same one

        public HomeLanMailbox(string host, int port, Func<string> key)
        {
            _host = host; _port = port; _key = key;
        }
        public string Label { get { return "the home vale over Wi-Fi (" + _host + ")"; } }
        public string Error { get { return _error; } }
        public string PeerName { get { return _name; } }

        /// <summary>
        /// An open stream is reused. Otherwise the connect waits 4 s, then a "hi" must come back
        /// with version 2, ok and a 32-hex session id, or the connection is closed and OldHome
        /// becomes the error.
        /// </summary>
        bool Connect()
        {
            if (_s != null) return true;
            try
            {
                _c = new TcpClient { ReceiveTimeout = 20000, SendTimeout = 20000 };
                IAsyncResult r = _c.BeginConnect(_host, _port, null, null);
                if (!r.AsyncWaitHandle.WaitOne(4000)) { _c.Close(); _c = null; _error = "the home vale did not answer - is it open, and on this Wi-Fi?"; return false; }
                _c.EndConnect(r);
                _s = _c.GetStream();
            }
            catch (Exception) { _c = null; _s = null; _error = "the home vale did not answer - is it open, and on this Wi-Fi?"; return false; }
            JObj got = Exchange(J.W(64).Obj().Key("v").Int(HomeWire.Version).Key("op").Str("hi").End().ToString());
            if (got == null) return false;
            if (J.Int(got, "v", 1) != HomeWire.Version || !J.Bool(got, "ok") || !HomeWire.Hex32(J.Str(got, "s")))
            { Close(); _error = HomeWire.OldHome; return false; }
            _session = J.Str(got, "s"); _name = CapsuleKit.SafeName(J.Str(got, "name"), 24); _q = 0;
            return true;
        }

        /// <summary>
        /// Used only for unsigned steps, so an answer that announces a payload is treated as a
        /// dropped connection.
        /// </summary>
        JObj Exchange(string header)
        {
            string rh; long rl;
            if (!HomeWire.Send(_s, header, null) || !HomeWire.ReceiveHead(_s, HomeWire.MaxHead, out rh, out rl)
                || rl != 0) { Close(); _error = "the Wi-Fi road dropped"; return null; }
            JObj o = null; try { o = J.Obj(J.Parse(rh)); } catch (Exception) { }
            if (o == null) { Close(); _error = "a damaged answer"; }
            return o;
        }

        /// <summary>
        /// Clears the error, needs a usable pairing key and a connection, encrypts only write
        /// payloads (null becomes an empty array), and raises the sequence number before sending.
        /// </summary>
        bool Call(string op, string box, string name, byte[] payload, out JObj answer, out byte[] data)
        {
            answer = null; data = null; _error = "";
            name = name ?? ""; string key = _key() ?? "";
            HomeKeys k = HomeCrypto.KeysOf(key);
            if (k == null) { _error = "not paired yet - pair the phone and the home vale"; return false; }
            if (!Connect()) return false;

            // Only write payloads are encrypted and sent; every other op sends an empty body.
            byte[] ct = op == "write" ? HomeCrypto.Encrypt(k.WireEnc, payload ?? new byte[0]) : null;
            long len = ct != null ? ct.Length : 0;
            // The number is used even if the send fails; the Close on failure then starts the next
            // connection from 0 again.
            long q = ++_q;
            string h = HomeWire.Sha(ct);
            string header = J.W(400).Obj().Key("v").Int(HomeWire.Version).Key("op").Str(op).Key("box").Str(box)
                .Key("name").Str(name).Key("q").Int(q).Key("len").Int(len).Key("h").Str(h)
                .Key("mac").Str(HomeWire.ReqMac(k.WireMac, _session, q, op, box, name, len, h)).End().ToString();
            string rh; long rl;
            if (!HomeWire.Send(_s, header, ct) || !HomeWire.ReceiveHead(_s, HomeWire.MaxAnswerHead, out rh, out rl))
            { Close(); _error = "the Wi-Fi road dropped"; return false; }
            try { answer = J.Obj(J.Parse(rh)); } catch (Exception) { answer = null; }
            if (answer == null) { Close(); _error = "a damaged answer"; return false; }

            // An answer without a mac is one of the server's unsigned refusals, for example not
            // paired or a version mismatch; its reason is shown and the connection is closed.
            string gm = J.Str(answer, "mac");
            if (gm.Length == 0) { Close(); _error = J.Ascii(J.Str(answer, "why"), 100);
                if (_error.Length == 0) _error = "a damaged answer"; return false; }
            List<string> gn = new List<string>();
            foreach (object x in J.Arr(answer["names"])) { string s = x as string; if (s != null) gn.Add(s); }
            bool aok = J.Bool(answer, "ok");
            long gl = J.Long(answer, "len", -1);
            string gh = J.Str(answer, "h");
            // The answer must echo this q, announce the same length its frame carries, stay within
            // MaxPayload, and carry a mac that is recomputed from the names array joined with "/".
            if (J.Long(answer, "q", -1) != q || gl != rl || gl < 0 || gl > HomeWire.MaxPayload
                || !HomeCrypto.SameHex(gm, HomeWire.ResMac(k.WireMac, _session, q, aok, string.Join("/", gn.ToArray()), gl, gh)))
            { Close(); _error = "the answer was not signed by this pairing"; return false; }
            // The body is read, hashed and decrypted even for a failed answer, so the stream stays
            // aligned for the next call.
            if (gl > 0)
            {
                byte[] raw;
                if (!HomeWire.ReceiveBody(_s, gl, out raw) || !HomeCrypto.SameHex(HomeWire.Sha(raw), gh)
                    || (data = HomeCrypto.Decrypt(k.WireEnc, raw)) == null)
                {
                    Close(); data = null; _error = "a damaged answer"; return false;
                }
            }
            // A signed refusal keeps the connection open and reports the home's reason.
            if (!aok) { _error = J.Ascii(J.Str(answer, "why"), 100); return false; }
            return true;
        }

        /// <summary>
        /// A failed call returns an empty list, and Error tells why; names that DirMailbox.SafeName
        /// rejects are dropped.
        /// </summary>
        public List<string> List(string box)
        {
            List<string> msgs = new List<string>();
            JObj a; byte[] d;
            if (!Call("list", box, "", null, out a, out d)) return msgs;
            foreach (object x in J.Arr(a["names"]))
            {
                string n = x as string;
                if (n != null && DirMailbox.SafeName(n)) msgs.Add(n);
            }
            return msgs;
        }
        public byte[] Read(string box, string name)
        {
            JObj a; byte[] d;
            return Call("read", box, name, null, out a, out d) ? d : null;
        }
        public bool Write(string box, string name, byte[] data)
        {
            JObj a; byte[] d;
            return Call("write", box, name, data, out a, out d);
        }
        public bool Delete(string box, string name)
        {
            JObj a; byte[] d;
            return Call("delete", box, name, null, out a, out d);
        }

        // A pairing step, over the same connection; it carries no request signature yet.
        public JObj Pair(string op, string c, string a, string same, string mac)
        {
            _error = "";
            if (!Connect()) return null;
            Json.W w = J.W(400).Obj().Key("v").Int(HomeWire.Version).Key("op").Str(op).Key("c").Str(c ?? "");
            if (op == "pair1" && !string.IsNullOrEmpty(Kind)) w.Key("k").Str(Kind);
            if (!string.IsNullOrEmpty(a)) w.Key("a").Str(a);
            if (!string.IsNullOrEmpty(same)) w.Key("same").Str(same);
            if (!string.IsNullOrEmpty(mac)) w.Key("m").Str(mac);
            JObj got = Exchange(w.End().ToString());
            if (got != null && !J.Bool(got, "ok")) _error = J.Ascii(J.Str(got, "why"), 100);
            return got;
        }

        /// <summary>
        /// The next call reconnects, which brings a new session id and a sequence count starting
        /// again from 0.
        /// </summary>
        public void Close()
        {
            try { if (_s != null) _s.Close(); if (_c != null) _c.Close(); }
            catch (Exception) { }
            _s = null; _c = null;
        }
        public void Dispose() { Close(); }
    }

    /// <summary>A pairing on the way: the phone's commitment, the home's key pair, and the
    /// answers both sides have given so far.</summary>
    public sealed class HomeHello
    {
        /// <summary>
        /// State goes from "committed" to "glyphs" at the first good pair2, and from there Settle
        /// moves it to "paired" or "refused".
        /// </summary>
        public string C = "", PkHome = "", PkPhone = "", From = "";
        public byte[] SkHome;             // dropped once the phone has answered
        public HomePairSecrets S;
        public string State = "committed";
        public DateTime Seen = DateTime.UtcNow;
        public bool PhoneSaid, PhoneSame;
        /// <summary>
        /// Shallow copy: S and SkHome still point at the same objects as the live pairing.
        /// </summary>
        public HomeHello Copy() { return (HomeHello)MemberwiseClone(); }
    }

    // A home this phone found by itself.
    public sealed class HomeFound { public string Host = ""; public int Port; public string Name = ""; }
}

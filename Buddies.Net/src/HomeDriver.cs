using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Buddies.Core;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;

namespace Buddies.Net
{
    /// <summary>
    /// Everything the HOME screen needs, so the Program file only ever asks
    /// short questions.
    ///
    /// One screen, two roles. On the PC this is the home vale: it runs the
    /// SHARED key server so a phone sees every archive, and every pass it is
    /// carried-to - carrying the phone on your desk is what asking it offline
    /// means. On a phone this is the visiting vale: it finds the home vale on
    /// this Wi-Fi and keeps its buddies closed there, so a boot without the PC
    /// between them always opens.
    /// </summary>
    public sealed class HomeDriver
    {
        public readonly ArchiveStore Store;
        public readonly bool IsHome;
        public readonly string Folder;
        public readonly DirMailbox Box;
        public readonly HomeLink Link;
        public HomePairing Pairing;
        public HomeLanServer Server;
        public string Mirror;
        volatile bool _busy;
        public int LastTaken, LastSettled;
        volatile string _status = "", _road = "", _error = "";

        public string Status { get { return _status; } }
        public string RoadLine { get { return _road; } }
        public string Error { get { return _error; } }
        public bool Busy { get { return _busy; } }

        public string WifiAddress
        {
            get { return Store.Pref("home:wifi", ""); }
            set { Store.SetPref("home:wifi", value ?? ""); }
        }
        public string FolderRoad
        {
            get { return Store.Pref("home:folder", ""); }
            set { Store.SetPref("home:folder", value ?? ""); }
        }
        public bool AutoRoad
        {
            get { return Store.Pref("home:auto", "1") == "1"; }
            set { Store.SetPref("home:auto", value ? "1" : "0"); }
        }

        public List<HomeFound> Found = new List<HomeFound>();
        public DateTime LastPass = DateTime.MinValue;

        public Action<string> Log = delegate { };

        DateTime _nextPass = DateTime.MinValue;
        DateTime _nextAuto = DateTime.MinValue;
        bool _passNow;
        readonly object _gate = new object();

        /// <summary>One shared host per slot per process.</summary>
        static HomeLanServer _shared;
        static ArchiveStore _hostStore;
        static string _sharedSlot;
        static HomeDriver _current;

        public HomeDriver(ArchiveStore store, bool isHome, string folder, string curatorName)
        {
            Store = store;
            IsHome = isHome;
            Folder = folder;
            Box = new DirMailbox(folder, isHome ? "this home vale's mailbox" : "this phone's mailbox");
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(folder, "to-home"));
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(folder, "to-phone"));
            }
            catch (Exception) { }
            Link = new HomeLink(store, isHome, Box) { Curator = curatorName ?? "", Log = delegate(string s) { Log(s); } };
            Pairing = new HomePairing(store, isHome);
            Mirror = System.IO.Path.Combine(folder, "phone-copy");

            // The static hooks on the shared server always reach the most recently built driver.
            _current = this;

            if (isHome)
            {
                // A process keeps one server per slot. A new driver for the same slot reuses it
                // instead of binding again.
                lock (typeof(HomeDriver))
                {
                    if (_shared != null && _sharedSlot == store.Slot)
                        Server = _shared;     // one key-map over one HomeLink
                }
            }

            try
            {
                if (HomeKit.RetireOldPair(store))
                    Log("[HOME] an older pairing was retired - the operator pairs again (audit F-05)");
            }
            catch (Exception) { }
        }

        public bool Paired { get { return HomeKit.PairedNow(Store); } }

        /// <summary>Retiring HERE leaves the phone's own old key in place
        /// until somebody pairs again. That honest gap shows until
        /// then.</summary>
        public bool MustPairAgain
        {
            // The flag alone does not ask for a new pairing. It shows only while not paired, so
            // pairing again hides it.
            get { return !Paired && Store.Pref("home:pairagain", "") == "1"; }
        }

        // ---- pairing -------------------------------------------------------

        public void BeginPairing()
        {
            Pairing.Begin(Box);
            _status = Pairing.Note;
            PassSoon();
        }

        public void CancelPairing()
        {
            Pairing.Cancel(Box);
            _status = "";
        }

        /// <summary>Your eyes are the pairing. Asks the OTHER device, because
        /// SAME on every screen is the result.</summary>
        public void AnswerGlyphs(bool same)
        {
            Pairing.Answer(same);
            // On the home vale the answer travels on the phone's next hello. On a phone it is sent
            // at once with a road pass.
            if (IsHome) { PassSoon(); return; }
            RoadNow();
        }

        public bool PairingOpen
        {
            get
            {
                HomePairing.Step s = Pairing.State;
                return s == HomePairing.Step.Waiting || s == HomePairing.Step.Glyphs || s == HomePairing.Step.Confirmed;
            }
        }

        public void Unpair()
        {
            Store.ClearHomePair();
            // A fresh HomePairing drops any session in progress along with the stored pair.
            Pairing = new HomePairing(Store, IsHome);
            _status = "UNPAIRED";
        }

        // ---- the host ------------------------------------------------------

        /// <summary>Starts the shared key server. On a phone it should never
        /// run - there the driver is a client.</summary>
        public bool StartServer()
        {
            if (!IsHome) return false;
            lock (typeof(HomeDriver))
            {
                // A change of slot stops the old server and disposes its store before building new
                // ones, so two hosts never run for different slots.
                if (_shared == null || _sharedSlot != Store.Slot)
                {
                    if (_shared != null) _shared.Stop();
                    if (_hostStore != null)
                        try { _hostStore.Dispose(); }
                        catch (Exception) { }

                    // The host keeps its own store on the same directory and slot, so the server's
                    // key reads never use a driver's store, which may be disposed.
                    ArchiveStore hs = _hostStore = new ArchiveStore(
                        System.IO.Path.GetDirectoryName(Store.Path), Store.Slot);

                    _shared = new HomeLanServer(new DirMailbox(Folder, "this home vale's mailbox"),
                        delegate { return HomeKit.KeyOf(hs); },
                        delegate { HomeDriver c = _current; return c != null && c.PairingOpen; },
                        System.Environment.MachineName)
                    {
                        Log = delegate(string s) { HomeDriver c = _current; if (c != null) c.Log(s); },
                    };
                    _shared.Touched = delegate { HomeDriver c = _current; if (c != null) c.PassSoon(); };
                    _shared.Online = delegate { return hs.IsOnline; };
                    _shared.ClosedWhy = delegate
                    {
                        // An unpaired host gives no reason, so a refused phone is not told
                        // anything about accounts.
                        if (!HomeKit.PairedNow(hs)) return null;
                        return hs.IsOnline
                            ? "this home vale is on its ACCOUNT archive. Is the phone offline? On the PC: ACCOUNT, PLAY OFFLINE"
                            : "this home vale is playing OFFLINE. Is the phone signed in? On the PC: ACCOUNT, then sign in";
                    };
                    _sharedSlot = Store.Slot;
                }
                Server = _shared;
                return _shared.Start();
            }
        }

        public void StopServer()
        {
            lock (typeof(HomeDriver))
            {
                if (_shared != null) _shared.Stop();
            }
        }

        /// <summary>When the phone last reached this vale, in local time, or
        /// MinValue. Two seconds old is the phone doing something; an hour old
        /// is a vale that has been waiting.</summary>
        public DateTime PhoneHeard
        {
            get
            {
                HomeLanServer h = Server;
                DateTime utc = h != null ? h.PhoneHeard : DateTime.MinValue;
                // MinValue passes through unconverted so "never heard" stays recognisable after
                // the local-time conversion.
                return utc == DateTime.MinValue ? utc : utc.ToLocalTime();
            }
        }

        // ---- the road ------------------------------------------------------

        /// <summary>Something just changed here and should move now - Hold,
        /// Send, take in, a fresh pairing. The timer is still only the
        /// floor.</summary>
        public void PassSoon() { _passNow = true; }

        /// <summary>The operator asked for the road - tap ROAD NOW, tap RECEIVE,
        /// switch. Same question as <see cref="PassSoon"/>, but it also stops
        /// tending a road that has no work, so an idle road is woken by
        /// opening the phone.</summary>
        public void RoadSoon()
        {
            _passNow = true;
            _nextAuto = DateTime.MinValue;
            // Resetting _waitingOut to -1 makes the next Tick non-idle whatever the Idle flag
            // says, so the next look comes at the short interval.
            _waitingOut = -1;
        }

        /// <summary>An idle road may still LOOK for work, just not often.</summary>
        public volatile bool Idle;

        /// <summary>Seconds between looks while a road is idle. Idle is not
        /// lost - the buddy waits at the road's folder until the next look,
        /// and opening the phone says RoadSoon.</summary>
        public const double IdleLook = 50;

        /// <summary>What the last look found still waiting on this road. The
        /// road only goes idle when the look BEFORE it found nothing.</summary>
        volatile int _waitingOut = -1;

        /// <summary>What the last look found still waiting to go out, or -1
        /// before the first look.</summary>
        public int WaitingOut { get { return _waitingOut; } }

        /// <summary>Within this many metres of its destination a buddy has
        /// ARRIVED.</summary>
        public const double HereWithin = 75;

        /// <summary>One mechanical step. Off the UI thread; the screen reads
        /// Status and RoadLine after.</summary>
        public void Tick(bool autoRoads)
        {
            if (_busy || Store.Disposed) return;

            DateTime now = DateTime.UtcNow;
            // Nothing moving this road and nothing that needs someone at the
            // screen to have watched (a pairing). Only then is idle true.
            bool watching = PairingOpen || Pairing.OwesNo;
            // Idle needs all three: the caller's Idle flag, no pairing being watched, and a look
            // that found zero waiting. Before the first look _waitingOut is -1, so a fresh driver
            // is never idle.
            bool idle = Idle && !watching && _waitingOut == 0;

            bool autoRoad = autoRoads && now >= _nextAuto;
            // Three clocks gate a pass. A pending PassSoon or RoadSoon, the pass timer, or a due
            // auto-road timer each let it through, so a pending PassSoon runs even before
            // _nextPass.
            if (!_passNow && now < _nextPass && !autoRoad) return;

            // How often the road goes out: fast while pairing, slower while idle.
            bool doRoad = autoRoad && (watching || (AutoRoad && Paired));
            // An auto-road tick with no pairing and no paired road still pushes _nextAuto forward,
            // so this check is not repeated every tick.
            if (autoRoad && !doRoad)
                // Nothing to go for - stand by cheaply; opening a screen says
                // RoadSoon and the road is right back.
                _nextAuto = now.AddSeconds(idle ? IdleLook : 8);
            _passNow = false;
            _nextPass = now.AddSeconds(idle ? IdleLook : 3);
            // The road interval is 2 s while pairing, IdleLook (50 s) while idle, and otherwise 15
            // s on the home vale or 8 s on a phone. So an unpaired phone mid-pairing is polled
            // every 2 s.
            if (doRoad) _nextAuto = now.AddSeconds(PairingOpen ? 2 : (idle ? IdleLook : (IsHome ? 15 : 8)));

            // _busy is set here on the calling thread, before Task.Run. A second Tick or RoadNow
            // arriving before the task starts then sees it and returns. Run clears it in its
            // finally.
            _busy = true;
            bool road = doRoad;
            Task.Run(delegate { Run(road, false); });
        }

        /// <summary>The operator's ROAD NOW.</summary>
        public void RoadNow()
        {
            if (_busy) return;
            _busy = true;
            _status = IsHome ? "LOOKING FOR THE PHONE ..." : "REACHING THE HOME VALE ...";
            Task.Run(delegate { Run(true, true); });
        }

        /// <summary>Probe this Wi-Fi for a home vale - a direct TCP connect,
        /// so mDNS multicast is not needed. Answers how many vales replied;
        /// USE picks one as the road.</summary>
        public void FindOnWifi()
        {
            if (_busy || IsHome) return;
            _busy = true;
            _status = "LOOKING FOR A HOME VALE ON THIS WI-FI ...";
            Task.Run(delegate
            {
                try
                {
                    List<HomeFound> found = HomeLanFind.Probe(1800);
                    // Found is swapped whole under _gate, so FoundNow never copies a list that is
                    // half filled.
                    lock (_gate) { Found = found; }
                    _status = found.Count > 0
                        ? "FOUND " + found.Count + " HOME VALE" + (found.Count == 1 ? "" : "S")
                        : "NONE FOUND - IS THE HOME VALE OPEN ON THIS WI-FI?";
                }
                catch (Exception ex) { _error = ex.GetType().Name; }
                finally { _busy = false; }
            });
        }

        /// <summary>A snapshot. The probe fills its list on another thread; the
        /// screen reads this one, under the same lock.</summary>
        public List<HomeFound> FoundNow()
        {
            // The copy lets the screen enumerate while a probe replaces Found.
            lock (_gate) return new List<HomeFound>(Found);
        }

        /// <summary>USE - make this vale the road. The saved ADDRESS wins over
        /// automatic finding.</summary>
        public void UseHost(HomeFound f)
        {
            if (f != null) WifiAddress = f.Host + ":" + f.Port;
        }

        void Run(bool road, bool manual)
        {
            if (Store.Disposed) { _busy = false; return; }
            try
            {
                // The host's OWN hello carries its answers, so the driver reads
                // it before the exchange.
                if (IsHome) HomeHellos();

                // The phone's outgoing and taken-in moves are snapshotted before any processing.
                // Arrivals compares against these after the passes, so they must be taken first.
                Dictionary<string, string> outBefore = null;
                HashSet<string> inBefore = null;
                if (!IsHome && Link.Paired)
                {
                    outBefore = OutMoves();
                    inBefore = InMoves();
                }

                // A local pass runs first, then the carriage, then a second local pass. The second
                // pass reads whatever the carriage just left in the mailbox, so its counts add to
                // the same totals.
                HomeReport mine = Link.Process(null);
                LastTaken += mine.Taken; LastSettled += mine.Settled;

                // While pairing, or while a "no" answer is still owed, a phone's road pass is
                // spent on the handshake only and no buddies are carried.
                if (road && !IsHome && (PairingOpen || Pairing.OwesNo))
                    PhoneHello();
                else if (road && Paired)
                {
                    HomeReport theirs = IsHome ? CarryHome(manual) : CarryPhone(manual);
                    // A carriage with no error clears the previous error. A null report, meaning
                    // no carriage was attempted, leaves the old error showing.
                    if (theirs != null && theirs.Error.Length > 0) _error = theirs.Error.ToUpperInvariant();
                    else if (theirs != null) _error = "";

                    // Feed a fresh phone copy, then read whatever came back.
                    HomeReport back = Link.Process(null);
                    LastTaken += back.Taken; LastSettled += back.Settled;
                    if (theirs != null) _road = theirs.Line();
                }

                if (outBefore != null) Arrivals(outBefore, inBefore);

                // What is STILL waiting to go out on this road, after this
                // look's two passes. Zero means the road can go idle.
                if (!IsHome)
                    _waitingOut = Store.MovesWaiting().Count + Store.MovesSent().Count
                                + Store.ParcelsWaiting(false).Count + Store.ParcelsSent(false).Count;

                LastPass = DateTime.Now;
                // The pairing's own note is shown while a pairing is open and also once it has
                // ended as Paired or Failed. Only otherwise is the plain paired state shown.
                _status = PairingOpen || Pairing.State == HomePairing.Step.Paired || Pairing.State == HomePairing.Step.Failed
                    ? Pairing.Note
                    : (Paired ? "PAIRED" : "NOT PAIRED YET");
            }
            catch (Exception ex)
            {
                _error = ("THE LINK STUMBLED (" + ex.GetType().Name + ") - IT TRIES AGAIN").ToUpperInvariant();
                Log("[HOME] pass failed: " + ex);
            }
            finally { _busy = false; }
        }

        Dictionary<string, string> OutMoves()
        {
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (HomeMoveRow w in Store.MovesWaiting()) m[w.MoveId] = w.Seed;
            foreach (HomeMoveRow s in Store.MovesSent()) m[s.MoveId] = s.Seed;
            return m;
        }

        HashSet<string> InMoves()
        {
            HashSet<string> s = new HashSet<string>(StringComparer.Ordinal);
            foreach (HomeMoveRow r in Store.MovesTakenIn(30)) s.Add(r.MoveId);
            return s;
        }

        /// <summary>Say what arrived.</summary>
        void Arrivals(Dictionary<string, string> outBefore, HashSet<string> inBefore)
        {
            // A move that was outgoing before and is gone now has finished one way or the other.
            // Custody says which way: holder 1 with nothing pending means it arrived. No custody
            // row, or holder 0, means it stayed. Any other custody state says nothing.
            if (outBefore.Count > 0)
            {
                Dictionary<string, string> now = OutMoves();
                foreach (KeyValuePair<string, string> p in outBefore)
                {
                    if (now.ContainsKey(p.Key)) continue;
                    CustodyRow c = Store.CustodyOf(p.Value);
                    string who = BuddyName.Upper(Store.Get(p.Value));
                    if (who.Length == 0) who = "YOUR BUDDY";
                    if (c != null && c.Holder == 1 && c.Pending == 0)
                    {
                        ArchiveAlerts.Say(who + " ARRIVED AT YOUR HOME VALE");
                        // Only the first 12 characters of the seed are logged.
                        Log("[HOME] arrived at the home vale: " + p.Value.Substring(0, Math.Min(12, p.Value.Length)));
                    }
                    else if (c == null || c.Holder == 0)
                        ArchiveAlerts.Say(who + " STAYED ON YOUR PHONE - YOUR HOME VALE COULD NOT TAKE IT");
                }
            }

            // Any move in the recent taken-in list that was not in the earlier snapshot came back
            // during this pass.
            foreach (HomeMoveRow r in Store.MovesTakenIn(30))
            {
                if (inBefore.Contains(r.MoveId)) continue;
                string who = BuddyName.Upper(Store.Get(r.Seed));
                ArchiveAlerts.Say((who.Length > 0 ? who : "YOUR BUDDY") + " IS BACK ON YOUR PHONE");
            }
        }

        // ---- the two ends of the road --------------------------------------

        /// <summary>At the PC's desk: move the phone ONTO the desk and trade
        /// there. If the phone has a folder road, use that instead - it is the
        /// same carriage, and it works without WPD's read cache in the way.</summary>
        HomeReport CarryHome(bool manual)
        {
            string folder = FolderRoad;
            // A configured folder road takes over from the cable completely. A missing folder is
            // reported as an error rather than falling through to the cable.
            if (folder.Length > 0)
            {
                DirMailbox box = new DirMailbox(folder, "the folder " + folder);
                if (!System.IO.Directory.Exists(folder))
                    return new HomeReport { Error = "THE PHONE'S FOLDER IS NOT THERE" };
                return Link.Carry(box);
            }

            // Without folder road or cable support, and on any automatic pass, no carriage happens
            // and null is returned.
            if (!MtpMailbox.Supported || !manual) return null;

            MtpMailbox mtp = new MtpMailbox(Mirror);
            if (!mtp.Open())
            {
                // Opening the window asks the OPERATOR to plug in. A road pass
                // must never do that - it cannot be dismissed from the console
                // and it steals the desk.
                if (manual) return new HomeReport { Error = mtp.Error };
                _road = "NO PHONE ON THE CABLE";
                return null;
            }
            HomeReport report = Link.Carry(mtp);
            // A failed commit is reported only when the carriage itself had no error, so the first
            // error is the one shown.
            if (!mtp.Commit() && report.Error.Length == 0) report.Error = mtp.Error;
            return report;
        }

        /// <summary>The host end of the handshake. Does nothing unless a phone
        /// has actually said hello.</summary>
        void HomeHellos()
        {
            HomeLanServer host = Server;
            if (host == null) return;
            HomeHello h = host.Hello;
            if (h == null || h.S == null) return;

            // A hello whose session differs from ours can only start a pairing. That happens only
            // when it is at the glyph step and this vale has a pairing open. It never settles or
            // confirms anything.
            if (Pairing.Session != h.C)
            {
                // A question for someone else's armour names no open session,
                // so no acceptance rides it.
                if (h.State == "glyphs" && PairingOpen)
                {
                    Pairing.HomeGot(h.C, h.S, h.From);
                    Log("[HOME] a phone at " + h.From + " wants to pair - the glyphs are up");
                }
                return;
            }

            if (h.State != "glyphs") return;

            // The phone explicitly saying "not the same" ends the pairing on both sides at once.
            if (h.PhoneSaid && !h.PhoneSame)
            {
                Pairing.HomeTheyRefused();
                host.Settle(h.C, false);
                return;
            }

            // The second confirmation walks the operator's.
            if (Pairing.State == HomePairing.Step.Confirmed && h.PhoneSame)
                Pairing.HomeFinish();

            // Settle is told the outcome on every later hello, so the phone learns it even if an
            // earlier answer was lost.
            if (Pairing.State == HomePairing.Step.Paired)
            {
                host.Settle(h.C, true);
                Log("[HOME] paired with the phone (SAME on both screens)");
            }
            else if (Pairing.State == HomePairing.Step.Failed || Pairing.State == HomePairing.Step.Idle)
                host.Settle(h.C, false);
        }

        /// <summary>On the phone: find the home vale and drive the pairing to
        /// its next step, over unicast TCP to the host the operator
        /// chose.</summary>
        void PhoneHello()
        {
            string host;
            int port;
            if (!PhoneHost(out host, out port))
            {
                Pairing.Say("NO HOME VALE FOUND ON THIS WI-FI - IS THE HOME VALE APP OPEN ON YOUR PC?");
                return;
            }

            // The road THIS pass actually takes, so the host's glyph answer
            // says whether its idea of the road survived.
            using (HomeLanMailbox link = new HomeLanMailbox(host, port, delegate { return ""; })
                { Kind = Store.IsOnline ? "online" : "offline" })
            {
                // A refusal the phone still owes is sent on its own as pair3 with answer "0", then
                // cleared. Nothing else happens this pass.
                if (Pairing.OwesNo)
                {
                    link.Pair("pair3", Pairing.Session, null, "0", null);
                    Pairing.OwesNo = false;
                    return;
                }

                if (Pairing.State == HomePairing.Step.Waiting)
                {
                    JObj answer = link.Pair("pair1", Pairing.Session, null, null, null);
                    if (answer == null || !J.Bool(answer, "ok"))
                    {
                        Pairing.Say(link.Error);
                        // A host the saved address does not answer is not
                        // remembered - this home is no longer the one to walk.
                        if (answer == null) WifiAddress = "";
                        return;
                    }
                    string from = link.PeerName.Length > 0 ? link.PeerName : J.Str(answer, "name");
                    // The default port is left off the remembered host, so the stored form matches
                    // a bare address.
                    if (!Pairing.PhoneGot(J.Str(answer, "b"), host + (port != HomeWire.Port ? ":" + port : ""), from))
                    {
                        Pairing.Say("THE HOME VALE'S ANSWER WAS DAMAGED - TRYING AGAIN");
                        return;
                    }
                    Log("[HOME] found the home vale " + from + " at " + host + " - the glyphs are up");
                }

                // pair2 is sent only once per pairing. Revealed keeps a retry after a dropped
                // pair3 from sending the public key again.
                if (!Pairing.Revealed)
                {
                    JObj answer = link.Pair("pair2", Pairing.Session, Pairing.MyPublic, null, null);
                    // A null answer means no reply. The step is retried on the next pass with the
                    // pairing state unchanged.
                    if (answer == null) return;
                    if (!J.Bool(answer, "ok")) { Pairing.PhoneLost(link.Error); return; }
                    Pairing.Revealed = true;
                }

                JObj conf = link.Pair("pair3", Pairing.Session, null, Pairing.MyAnswer, Pairing.MyMac);
                if (conf == null) return;
                if (!J.Bool(conf, "ok")) { Pairing.PhoneLost(link.Error); return; }
                Pairing.PhoneHeard(J.Str(conf, "state"), J.Str(conf, "m"));

                if (Pairing.State == HomePairing.Step.Paired)
                {
                    // The address that worked becomes the road.
                    WifiAddress = Pairing.Host;
                    Log("[HOME] paired with the home vale (SAME on both screens)");
                }
            }
        }

        /// <summary>The host to call: the pairing's own, then the operator's
        /// saved one, then a subnet probe. False when there is nobody to ask.</summary>
        bool PhoneHost(out string host, out int port)
        {
            host = "";
            port = HomeWire.Port;

            string addr = WifiAddress;
            // An address already chosen by the pairing overrides the saved Wi-Fi address.
            if (Pairing.Host.Length > 0) addr = Pairing.Host;

            // Nothing beaten in: look. One host is used without asking; a
            // second one is offered in the list, never picked for the operator.
            if (addr.Length == 0)
            {
                List<HomeFound> found = HomeLanFind.Probe(1500);
                if (found.Count > 0)
                {
                    lock (_gate) { Found = found; }
                    // Only the first host found is saved. Any others stay in Found for the
                    // operator to pick with USE.
                    UseHost(found[0]);          // the SAVED address still wins
                    addr = WifiAddress;
                    Log("[HOME] found the home vale on this Wi-Fi: " + addr);
                }
            }
            if (addr.Length == 0) return false;

            host = addr;
            int colon = addr.LastIndexOf(':');
            if (colon > 0)
            {
                host = addr.Substring(0, colon);
                int.TryParse(addr.Substring(colon + 1), out port);
            }
            return true;
        }

        HomeReport CarryPhone(bool manual)
        {
            string addr = WifiAddress;
            int port = HomeWire.Port;

            if (addr.Length == 0)
            {
                // Nothing asked yet - look. One host is used without asking; a
                // second is offered in the list, never picked for the operator.
                List<HomeFound> found = HomeLanFind.Probe(1500);
                if (found.Count > 0)
                {
                    lock (_gate) { Found = found; }
                    UseHost(found[0]);
                    addr = WifiAddress;
                    Log("[HOME] found the home vale on this Wi-Fi: " + addr);
                }
            }
            if (addr.Length == 0)
            {
                if (!manual) return null;
                return new HomeReport { Error = "NO HOME VALE CHOSEN YET - TAP FIND ON WI-FI" };
            }
            string host = addr;
            int colon = addr.LastIndexOf(':');
            if (colon > 0)
            {
                host = addr.Substring(0, colon);
                int.TryParse(addr.Substring(colon + 1), out port);
            }

            // Unlike the handshake mailbox, the carriage mailbox is given the store's key.
            using (HomeLanMailbox box = new HomeLanMailbox(host, port,
                    delegate { return HomeKit.KeyOf(Store); }))
                return Link.Carry(box);
        }
    }

    /// <summary>What one pass on the road did, for the screen.</summary>
    public sealed class HomeReport
    {
        public string Error = "";
        public int Staged, Taken, Refused, Settled, Aborted, Reopened, Merged, Bad, Pushed, Pulled;
        public readonly List<string> Lines = new List<string>();

        public bool Any
        {
            // Merged and Reopened count towards Any but are not shown by Line.
            get { return Staged + Taken + Refused + Settled + Aborted + Reopened + Merged + Bad + Pushed + Pulled > 0; }
        }

        public string Line()
        {
            StringBuilder sb = new StringBuilder();
            if (Taken > 0) sb.Append(Taken + " TAKEN IN  ");
            if (Settled > 0) sb.Append(Settled + " ARRIVED  ");
            if (Pushed > 0) sb.Append(Pushed + " SENT  ");
            if (Pulled > 0) sb.Append(Pulled + " RECEIVED  ");
            if (Refused > 0) sb.Append(Refused + " REFUSED  ");
            if (Aborted > 0) sb.Append(Aborted + " SENT BACK  ");
            if (Bad > 0) sb.Append(Bad + " UNREADABLE  ");
            if (Error.Length > 0) sb.Append(Error.ToUpperInvariant());
            // Counts are joined with two spaces. Trim removes the trailing gap. An empty report
            // reads NOTHING WAITING.
            return sb.Length > 0 ? sb.ToString().Trim() : "NOTHING WAITING";
        }
    }
}

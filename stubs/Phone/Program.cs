// STAND-IN for the player's phone on the home link: a plain phone that speaks the home vale's
// protocol (the UDP "ARCHIVE-HOME?" shout on 47633, AHV1 frames on TCP 47632) over loopback only.
// It keeps its own phone archive in --data and drives the app's phone side of the link
// (HomeDriver as a phone, HomeLanMailbox) as the phone app would; its shout goes to 127.0.0.1,
// never to a network. With --account it signs in as the phone app does (Nexus.Boot, Nexus.Authorize,
// the Nexus from BUDDIES_NEXUS_URL) and plays on the account's archive; --data is then also the
// engine stand-in's persistentDataPath and PlayerPrefs.
//
//   dotnet run --project stubs/Phone -- --data .phone [--account EMAIL PASSWORD] [--host 127.0.0.1] [--port 47632] STEP...
//   steps: find | pair | same | differ | adopt SEED | send SEED | buy ITEM N | parcel ITEM N | road | list | wait N
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Buddies.Data;
using Buddies.Net;
using UnityEngine;

namespace PhoneStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = ".phone", host = "127.0.0.1", email = null, password = null;
            int port = HomeWire.Port;
            var steps = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else if (args[i] == "--host" && i + 1 < args.Length) host = args[++i];
                else if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--account" && i + 2 < args.Length) { email = args[++i]; password = args[++i]; }
                else steps.Add(args[i]);
            }
            IPAddress ip;
            if (!IPAddress.TryParse(host, out ip) || !IPAddress.IsLoopback(ip)) { Console.Error.WriteLine("the stand-in phone talks to this machine only (127.0.0.1)"); return 2; }
            data = Path.GetFullPath(data);
            Directory.CreateDirectory(data);
            string slot = email == null ? "offline" : SignIn(data, email, password);
            if (slot == null) return 1;
            using (var store = new ArchiveStore(data, slot) { Log = s => Console.WriteLine(s) })
            {
                if (store.IsOnline) store.BindOwner(Nexus.CurrentKey);
                var phone = new Phone(store, Path.Combine(data, "home"), host, port);
                for (int i = 0; i < steps.Count; i++)
                {
                    string s = steps[i];
                    string arg = i + 1 < steps.Count ? steps[i + 1] : "";
                    bool ok;
                    switch (s)
                    {
                        case "find": ok = phone.Find(); break;
                        case "pair": ok = phone.Pair(); break;
                        case "same": ok = phone.Answer(true); break;
                        case "differ": ok = phone.Answer(false); break;
                        case "adopt": ok = phone.Adopt(arg); i++; break;
                        case "send": ok = phone.Send(arg); i++; break;
                        case "buy": ok = phone.Buy(arg, i + 2 < steps.Count ? steps[i + 2] : ""); i += 2; break;
                        case "parcel": ok = phone.Parcel(arg, i + 2 < steps.Count ? steps[i + 2] : ""); i += 2; break;
                        case "road": ok = phone.Road(); break;
                        case "list": ok = phone.List(); break;
                        case "wait": Thread.Sleep(int.Parse(arg) * 1000); i++; ok = true; break;
                        default: Console.Error.WriteLine("unknown step " + s); return 2;
                    }
                    if (!ok) return 1;
                }
            }
            return 0;
        }

        /// <summary>The app's own sign-in: the session and prefs kept in the data folder, the
        /// account's first sync run; the account's archive slot, or null.</summary>
        static string SignIn(string data, string email, string password)
        {
            Host.Configure(data);
            Nexus.Boot();
            string why = Nexus.Authorize(email, password, false).GetAwaiter().GetResult();
            while (Nexus.Syncing) Thread.Sleep(50);
            if (why != null) { Console.WriteLine("NOT SIGNED IN: " + why); return null; }
            Console.WriteLine("SIGNED IN - THE ACCOUNT'S ARCHIVE " + Nexus.AccountSlot);
            return Nexus.AccountSlot;
        }
    }

    /// <summary>The phone: its archive, its mailbox folder and the app's phone-side driver.</summary>
    public sealed class Phone
    {
        readonly ArchiveStore _store;
        readonly HomeDriver _d;
        readonly string _host;
        int _port;

        public Phone(ArchiveStore store, string box, string host, int port)
        {
            _store = store; _host = host; _port = port;
            _d = new HomeDriver(store, false, box, "phone stand-in") { Log = s => Console.WriteLine(s) };
            _d.UseHost(new HomeFound { Host = host, Port = port, Name = "" });
        }

        public HomeDriver Driver { get { return _d; } }

        /// <summary>The shout, to this machine's discovery port only; the answer names the road.</summary>
        public bool Find()
        {
            using (var c = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                c.Client.ReceiveTimeout = 2000;
                byte[] ask = Encoding.ASCII.GetBytes(HomeWire.Shout);
                c.Send(ask, ask.Length, new IPEndPoint(IPAddress.Parse(_host), HomeWire.DiscoveryPort));
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    string[] p = Encoding.ASCII.GetString(c.Receive(ref from)).Split('|');
                    int port;
                    if (p.Length >= 3 && p[0] == HomeWire.Answer && int.TryParse(p[1], out port))
                    {
                        _port = port;
                        _d.UseHost(new HomeFound { Host = _host, Port = port, Name = CapsuleKit.SafeName(p[2], 24) });
                        Console.WriteLine("FOUND " + p[2] + " AT " + _host + ":" + port);
                        return true;
                    }
                }
                catch (SocketException) { }
            }
            Console.WriteLine("NO HOME VALE ANSWERED ON " + _host);
            return false;
        }

        /// <summary>Every pass starts on the loopback road: an empty road would make the app's phone
        /// side look for the home vale across the Wi-Fi, which a run here must never do.</summary>
        void Go()
        {
            _d.UseHost(new HomeFound { Host = _host, Port = _port, Name = "" });
            _d.RoadNow();
        }

        bool Until(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                while (_d.Busy) Thread.Sleep(50);
                if (done()) return true;
                Go();
                Thread.Sleep(300);
                while (_d.Busy) Thread.Sleep(50);
                if (done()) return true;
            }
            return false;
        }

        public bool Pair()
        {
            _d.BeginPairing();
            bool ok = Until(() => _d.Pairing.Glyphs != null || _d.Pairing.State == HomePairing.Step.Failed, 30);
            Console.WriteLine(_d.Pairing.Note);
            if (_d.Pairing.Glyphs != null) Console.WriteLine("GLYPHS: " + HomeKit.GlyphLine(_d.Pairing.Glyphs));
            return ok && _d.Pairing.Glyphs != null;
        }

        public bool Answer(bool same)
        {
            _d.AnswerGlyphs(same);
            if (!same) { Until(() => !_d.Pairing.OwesNo, 10); Console.WriteLine(_d.Pairing.Note); return true; }
            bool ok = Until(() => _d.Paired || _d.Pairing.State == HomePairing.Step.Failed, 120);
            Console.WriteLine(_d.Pairing.Note);
            return ok && _d.Paired;
        }

        public bool Adopt(string seed)
        {
            seed = CapsuleKit.NormSeed(seed);
            if (seed == null) { Console.Error.WriteLine("not a seed"); return false; }
            if (_store.Get(seed) == null) _store.AddEntity(seed, "phone", ArchiveStore.FounderLife(seed));
            Console.WriteLine("ADOPTED " + seed.Substring(0, 12));
            return true;
        }

        /// <summary>Offline the move is sealed onto the road; an online archive's buddy moves by the
        /// account's custody ticket and its life goes up for the home vale's next sync.</summary>
        public bool Send(string seed)
        {
            seed = CapsuleKit.NormSeed(seed) ?? "";
            string why = _store.ServerLedger ? Nexus.CustodyMove(_store, seed, true).GetAwaiter().GetResult() : _d.Link.SealMove(seed, true);
            if (why != null) { Console.WriteLine("NOT SENT: " + why); return false; }
            return _store.ServerLedger ? Account() : Road();
        }

        /// <summary>The account's market: N of ITEM bought with the account's bits by the Nexus's
        /// rules, and the order applied to this archive as the market sheet applies it.</summary>
        public bool Buy(string item, string n)
        {
            int count;
            if (!_store.ServerLedger || !int.TryParse(n, out count) || count < 1) { Console.WriteLine("NOT BOUGHT: the account's market (--account), N a count of 1 or more"); return false; }
            try { Nexus.Apply(_store, Nexus.Buy(item, count).GetAwaiter().GetResult()).GetAwaiter().GetResult(); }
            catch (NexusException e) { Console.WriteLine("NOT BOUGHT: " + e.Say()); return false; }
            Console.WriteLine("BOUGHT " + count + " " + ArchiveStore.ItemName(item) + " - " + _store.Bits + " BITS LEFT");
            return true;
        }

        /// <summary>A parcel of N of the phone archive's ITEM (a market token, e.g. prov:meal), sealed
        /// by the app's phone side and sent on the road (an online archive's, through the account).</summary>
        public bool Parcel(string item, string n)
        {
            int count;
            bool counted = int.TryParse(n, out count);
            var lines = new List<ParcelLine> { new ParcelLine { Item = item, N = count } };
            string why = !counted ? "NOT A COUNT: " + n
                : _store.ServerLedger ? Nexus.ParcelSend(_store, lines).GetAwaiter().GetResult() : _d.Link.SealParcel(lines, true);
            if (why != null) { Console.WriteLine("NOT SENT: " + why); return false; }
            return _store.ServerLedger ? Account() : Road();
        }

        /// <summary>The archive's lives and state go up to the account now.</summary>
        bool Account()
        {
            try { Nexus.Uplink().GetAwaiter().GetResult(); }
            catch (NexusException e) { Console.WriteLine("NOT UP: " + e.Say()); return false; }
            Console.WriteLine("SENT THROUGH THE ACCOUNT - THE HOME VALE TAKES IT AT ITS NEXT SYNC");
            return true;
        }

        public bool Road()
        {
            while (_d.Busy) Thread.Sleep(50);
            Go();
            Thread.Sleep(200);
            while (_d.Busy) Thread.Sleep(50);
            Console.WriteLine("ROAD: " + _d.RoadLine + (_d.Error.Length > 0 ? " (" + _d.Error + ")" : ""));
            return _d.Error.Length == 0;
        }

        public bool List()
        {
            foreach (EntityRow r in _store.All()) Console.WriteLine(r.Id.Substring(0, 12) + " " + r.Name + " " + (_store.HeldHere(r.Id) ? "here" : "away"));
            return true;
        }
    }
}

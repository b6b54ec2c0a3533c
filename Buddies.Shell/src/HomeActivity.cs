using System;
using System.Collections.Generic;
using Buddies.Net;
using UnityEngine;

namespace Buddies.Shell
{
    /// <summary>
    /// What this app HAS BEEN DOING, plain words for a child.
    ///
    /// Two sources, and this seam keeps them apart:
    /// - THIS SHELL SAYS SO ITSELF, clicking the Continue Pass,
    ///   sealing a journey, a name going. Those are pushed.
    /// - THE CORE ALREADY SAYS EVERY EVENT TO TWO VOICES. The same
    ///   line goes to the log file and to the debug console, and
    ///   nothing in the core is touched to give the home vale a
    ///   screen. HomeLog.Heard collects those lines cross thread,
    ///   and this reads it back and MAPS each one to words the
    ///   child sees. A line that is not one we know is simply not
    ///   shown -- the log file still has it, untouched.
    ///
    /// </summary>
    public static class HomeActivity
    {
        /// <summary>New entries push the old down.</summary>
        const int Keep = 20;

        public sealed class Item
        {
            public string At;
            public string Text;
            public Kind K;
        }

        public enum Kind { Info, Good, Warn, Bad }

        public static int Version => _version;

        public static IList<Item> Items => _items;

        /// <summary>What this app is DOING RIGHT NOW, where it has
        /// a thing to say -- a read going on, a link that is trying.
        /// It is a live READING of the shell, not an event log: it
        /// changes as things go, and an EMPTY line IS a true state
        /// ("the core is playing offline."). The panel reads this
        /// and keeps its idle sentence only for the silence left
        /// over. Version changes when it changes.</summary>
        public static string Live { get; private set; } = "";

        static readonly List<Item> _items = new(Keep + 1);
        static readonly List<string> _heard = new List<string>();
        static readonly object _gate = new object();
        static int _version;
        static bool _installed;
        public static bool NamesArrivals;
        static bool _syncing;
        static Nexus.St _nexus = Nexus.St.Idle;
        static bool _signedIn;
        static DateTime _lastSync = DateTime.MinValue;
        static UpdateCheck.Phase _update = UpdateCheck.Phase.Idle;
        static string _own = "";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void AtBoot()
        {
            if (HomeApp.Enabled) Install();
        }

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            // Seed the remembered states from the live ones, so the first Poll does not report the
            // standing state as news.
            _signedIn = Nexus.SignedIn;
            _nexus = Nexus.State;
            _lastSync = Nexus.LastSync;
            _update = UpdateCheck.State;
            Application.logMessageReceivedThreaded += Heard;
        }

        // The core's LogInfo / LogError land here, on ANY thread.
        // A list and a lock, nothing else; the mapping happens on
        // the main thread where the UI lives.
        static void Heard(string line, string stack, LogType t)
        {
            // Cheap first test: every tag we map starts with '[', so most lines leave before any
            // StartsWith runs.
            if (string.IsNullOrEmpty(line) || line[0] != '[') return;
            if (!line.StartsWith("[HOME]", StringComparison.Ordinal) &&
                !line.StartsWith("[ARCHIVE] GENOME", StringComparison.Ordinal) &&
                !line.StartsWith("[SUCCESSION]", StringComparison.Ordinal) &&
                !line.StartsWith("[NEXUS] session restored", StringComparison.Ordinal) &&
                !line.StartsWith("[NEXUS] sign-in refused", StringComparison.Ordinal))
                return;
            // At most 64 lines wait between polls; any more are dropped from the feed here, though
            // the log file still keeps them.
            lock (_gate) if (_heard.Count < 64) _heard.Add(line);
        }

        /// <summary>The shell says it itself. Same text twice in a
        /// row is the SAME thing with a new time, not two lines
        /// (polling repeats a standing state).</summary>
        public static void Add(string text, Kind k = Kind.Info)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Only the newest entry is compared, so A, B, A still makes three lines.
            if (_items.Count > 0 && _items[0].Text == text)
            {
                _items[0].At = DateTime.Now.ToString("HH:mm");
                _version++;
                return;
            }
            _items.Insert(0, new Item
            {
                At = DateTime.Now.ToString("HH:mm"), Text = text, K = k
            });
            while (_items.Count > Keep) _items.RemoveAt(_items.Count - 1);
            _version++;
        }

        /// <summary>Set what this app is doing RIGHT NOW, from
        /// something the shell knows that no core line does yet --
        /// a drop in progress, the vale's own session. The core's
        /// STATES below are for its events. Version changes when
        /// the text does.</summary>
        public static void Doing(string text)
        {
            // Null is kept as "", because Poll reads its Length.
            _own = text ?? "";
        }

        public static void Poll(HomeDriver link)
        {
            // Install is idempotent, so polling works even when AtBoot did not install.
            Install();
            string[] fresh = null;
            // Take the whole batch under the lock and map it outside, so the logging threads never
            // wait on Add or the UI.
            lock (_gate) if (_heard.Count > 0)
                {
                    fresh = _heard.ToArray();
                    _heard.Clear();
                }
            if (fresh != null) foreach (string l in fresh) Map(l);

            bool net = Nexus.SignedIn;
            // Only a change is reported; a steady sign-in adds nothing on each poll.
            if (net != _signedIn)
            {
                _signedIn = net;
                Add(net
                    ? "SIGNED IN - YOUR ACCOUNT'S ARCHIVE IS OPEN"
                    : "SIGNED OUT - THE OFFLINE ARCHIVE IS OPEN",
                    net ? Kind.Good : Kind.Info);
            }
            Nexus.St ns = Nexus.State;
            if (ns != _nexus)
            {
                _nexus = ns;

                // A STATE IS FACT. A REASON, an errno, stood on
                // this line before -- which put it at the TOP of
                // the activity list while the status line over it
                // said CONNECTED, and a child cannot see which one
                // is true. The reason stays in the debug console,
                // which is the place for it.
                if (net && ns == Nexus.St.Online)
                    Add("ONLINE - CONNECTED TO YOUR ACCOUNT", Kind.Good);
                else if (net && ns == Nexus.St.Offline)
                    Add("YOUR ACCOUNT CANNOT BE REACHED - PLAYING ON WHAT IS HERE", Kind.Warn);
                else if (net && ns == Nexus.St.Skewed)
                    Add("THE SERVER NEEDS AN UPDATE - PLAYING ON WHAT IS HERE", Kind.Warn);
            }
            if (Nexus.LastSync != _lastSync)
            {
                _lastSync = Nexus.LastSync;
                // A sync stamp that moved while signed out is taken in silently, so no "synced"
                // line appears for the offline archive.
                if (net) Add("SYNCED WITH YOUR ACCOUNT", Kind.Good);
            }
            _syncing = net && Nexus.Syncing;

            var up = UpdateCheck.State;

            if (up != _update)
            {
                _update = up;
                switch (up)
                {
                    case UpdateCheck.Phase.Newer:
                        Add("A NEW VERSION IS READY TO DOWNLOAD", Kind.Good);
                        break;
                    case UpdateCheck.Phase.Same:
                        Add("THIS IS THE NEWEST VERSION");
                        break;
                    case UpdateCheck.Phase.NoAnswer:
                        Add("THE UPDATE CHECK GOT NO ANSWER", Kind.Warn);
                        break;
                    case UpdateCheck.Phase.Ready:
                        Add("THE UPDATE IS DOWNLOADED - CLOSE AND UPDATE",
                            Kind.Good);
                        break;
                    case UpdateCheck.Phase.Failed:
                        Add("THE UPDATE DID NOT DOWNLOAD", Kind.Bad);
                        break;
                }
            }

            // THE LIVE LINE: own doing first (a drop, this very
            // session), then what the NEXUS is doing -- signed in
            // but still CONNECTING is one long silence otherwise,
            // and an answered sync is the page's whole idea; the
            // sync and the update CHECK are asks with words, and a
            // child pressed the button and got silence while they
            // ran -- then the LINK driver underneath. What falls
            // through returns "" and the panel's own idle sentence
            // speaks instead.
            string live = _own;
            // An empty _own lets the core's states speak; any non-empty own text wins over all of
            // them.
            if (live.Length == 0)
            {
                if (net && Nexus.State == Nexus.St.Connecting)
                    live = "CONNECTING TO YOUR ACCOUNT ...";
                else if (_syncing)
                    live = "SYNCING WITH YOUR ACCOUNT ...";
                else if (up == UpdateCheck.Phase.Checking)
                    live = "LOOKING FOR AN UPDATE ...";
                else if (up == UpdateCheck.Phase.Downloading)
                    live = "DOWNLOADING THE UPDATE ...";
                else if (link != null && link.PairingOpen)
                    live = link.Pairing.Glyphs != null
                        ? "A PHONE IS PAIRING - CHECK THE FOUR GLYPHS"
                        : "WAITING FOR YOUR PHONE TO PAIR ...";
                else if (link != null && link.Busy &&
                         link.Status.EndsWith("...", StringComparison.Ordinal))
                    live = link.Status;
            }
            // Version moves only when the text really changes, so a steady poll does not redraw
            // the panel.
            if (live != Live)
            {
                Live = live;
                _version++;
            }
        }

        /// <summary>ONE core line, said in words a child can read.
        /// Only the lines we have gone through are mapped; the rest
        /// stay in the log file.</summary>
        static void Map(string l)
        {
            if (l.StartsWith("[ARCHIVE] GENOME", StringComparison.Ordinal))
                Add("A BUDDY WAS FOUNDED AGAIN FOR THIS VERSION");
            else if (l.StartsWith("[SUCCESSION] runs at once", StringComparison.Ordinal))
                Add("BUDDIES ARE BEING FOUNDED AGAIN AS THE NEW SPECIES");
            else if (l.StartsWith("[SUCCESSION]", StringComparison.Ordinal))
                return;              // named but not detailed, still
            else if (l.StartsWith("[NEXUS] session restored", StringComparison.Ordinal))
                Add("SIGNED IN FROM LAST TIME");
            else if (l.StartsWith("[NEXUS] sign-in refused", StringComparison.Ordinal))
                Add("THE SIGN-IN WAS REFUSED", Kind.Warn);
            else if (l.StartsWith("[HOME] sealed ", StringComparison.Ordinal))
                Add(l.IndexOf("-> the phone", StringComparison.Ordinal) > 0
                    ? "A BUDDY IS PACKED TO GO TO THE PHONE"
                    : "A BUDDY IS PACKED TO COME HOME");
            else if (l.StartsWith("[HOME] pass: ", StringComparison.Ordinal) ||
                     l.StartsWith("[HOME] carry over ", StringComparison.Ordinal))
                Pass(l);
            else if (l.IndexOf("wants to pair", StringComparison.Ordinal) > 0)
                Add("A PHONE WANTS TO PAIR - CHECK THE FOUR GLYPHS", Kind.Warn);
            else if (l.StartsWith("[HOME] paired with", StringComparison.Ordinal))
                Add("PAIRED WITH YOUR PHONE", Kind.Good);
            else if (l.StartsWith("[HOME] an older pairing was retired", StringComparison.Ordinal))
                Add("PLEASE PAIR YOUR PHONE AGAIN", Kind.Warn);
            else if (l.StartsWith("[HOME] pass failed", StringComparison.Ordinal))
                Add("THE LINK STUMBLED - IT TRIES AGAIN BY ITSELF", Kind.Warn);
            else if (l.StartsWith("[HOME] move ", StringComparison.Ordinal) &&
                     l.IndexOf(" refused", StringComparison.Ordinal) > 0)
                Add("A BUDDY'S MOVE WAS REFUSED", Kind.Bad);
            else if (l.StartsWith("[HOME] parcel ", StringComparison.Ordinal) &&
                     l.IndexOf(" refused", StringComparison.Ordinal) > 0)
                Add("A PARCEL WAS REFUSED", Kind.Bad);
            else if (l.StartsWith("[HOME] a parcel", StringComparison.Ordinal) ||
                     l.StartsWith("[HOME] a move", StringComparison.Ordinal))
                Add("SOMETHING FROM ANOTHER LINK WAS TURNED AWAY", Kind.Warn);
        }

        /// <summary>One pass, said back as what happened in it.
        /// Counts are read straight off the line's own words.</summary>
        static void Pass(string l)
        {
            // " SENT BACK" also contains " SENT"; Count skips that case, so sent and back stay
            // separate numbers.
            int taken = Count(l, " TAKEN IN");
            int arrived = Count(l, " ARRIVED");
            int sent = Count(l, " SENT");
            int got = Count(l, " RECEIVED");
            int refused = Count(l, " REFUSED");
            int back = Count(l, " SENT BACK");
            // When NamesArrivals is set, arrivals are announced elsewhere by name, so the count
            // line is held back to avoid saying it twice.
            if (taken > 0 && !NamesArrivals)
                Add(taken == 1
                    ? "A BUDDY ARRIVED AT THE HOME VALE"
                    : taken + " BUDDIES ARRIVED AT THE HOME VALE", Kind.Good);
            if (arrived > 0)
                Add(arrived == 1
                    ? "A BUDDY REACHED YOUR PHONE"
                    : arrived + " BUDDIES REACHED YOUR PHONE", Kind.Good);
            if (sent > 0)
                Add("THE LINK SENT " + sent + " THING" + (sent == 1 ? "" : "S") +
                    " ON ITS WAY");
            if (got > 0)
                Add("THE LINK BROUGHT " + got + " THING" + (got == 1 ? "" : "S") + " IN");
            if (refused > 0)
                Add(refused == 1
                    ? "ONE MOVE WAS REFUSED"
                    : refused + " MOVES WERE REFUSED", Kind.Bad);
            if (back > 0)
                Add(back == 1
                    ? "ONE MOVE WENT BACK WHERE IT CAME FROM"
                    : back + " MOVES WENT BACK WHERE THEY CAME FROM", Kind.Warn);
        }

        /// <summary>The number immediately before a word, or 0.</summary>
        static int Count(string l, string word)
        {
            int i = l.IndexOf(word, StringComparison.Ordinal);
            // A word at index 0 has no digits before it, so 0 counts as absent too.
            if (i <= 0) return 0;
            // " SENT" must not swallow " SENT BACK".
            if (word == " SENT" && string.CompareOrdinal(l, i, " SENT BACK", 0, 10) == 0)
            {
                int again = l.IndexOf(word, i + 1, StringComparison.Ordinal);
                if (again < 0) return 0;
                i = again;
            }
            int e = i, s = i;
            while (s > 0 && char.IsDigit(l[s - 1])) s--;
            return s < e && int.TryParse(l.Substring(s, e - s), out int n) ? n : 0;
        }
    }
}

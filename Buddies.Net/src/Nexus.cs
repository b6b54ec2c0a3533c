using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Buddies.Data;
using Buddies.Evolution.Organism;

namespace Buddies.Net
{
    /// <summary>
    /// THE NEXUS, as every screen asks it: the account's session (signed in through NexusAuth,
    /// renewed by NexusLink), its state, and every call the account makes. Signed out, or with no
    /// Nexus set, it answers as offline and the screens play on the local archive.
    /// </summary>
    public static partial class Nexus
    {
        /// <summary>How the account's link stands.</summary>
        public enum St { Idle, Connecting, Online, Offline, Skewed }

        /// <summary>The newest server rules this client speaks.</summary>
        public const int ClientVersion = 64;

        const string SessionPref = "nexus_session", SlotPref = "nexus_slot";

        static NexusTarget _target;
        static INexusHttp _http = new NexusHttpClient();
        static NexusLink _link;
        static volatile bool _syncing, _signingOut;
        static int _touched;

        public static NexusTarget Target { get { return _target ?? (_target = NexusTarget.FromSettings()); } }
        public static St State { get; private set; }
        /// <summary>A warning line for the screens while the account cannot be used; null when all is well.</summary>
        public static string Banner { get; private set; }
        public static DateTime LastSync { get; private set; }
        public static bool Syncing { get { return _syncing; } }
        public static bool SigningOut { get { return _signingOut; } }

        public static bool SignedIn { get { var l = _link; return l != null && !l.Dead; } }
        /// <summary>Signed in, on the account's archive, and the Nexus answered its last sync.</summary>
        public static bool Ready { get { return SignedIn && State == St.Online && ArchiveSlot.IsOnline && ArchiveSlot.Active == AccountSlot; } }

        public static string Name { get; private set; } = "";
        public static string AvatarSeed { get; private set; } = "";
        public static int Bits { get; private set; }
        public static int Wins { get; private set; }
        public static int Losses { get; private set; }
        public static bool RecordKnown { get; private set; }
        public static int ServerVersion { get; private set; }

        /// <summary>The archive slot of the signed-in account ("online:&lt;uid12&gt;"), or "".</summary>
        public static string AccountSlot { get { var l = _link; return l != null && !l.Dead ? "online:" + l.Uid12 : ""; } }
        /// <summary>Who is signed in (the account's uid), or "".</summary>
        public static string CurrentKey { get { var l = _link; return l != null && !l.Dead ? l.UserId : ""; } }
        public static NexusClient Client { get { var l = _link; return l != null && !l.Dead ? l.Client : null; } }

        /// <summary>The signed-in mailbox with its middle hidden: "ab***@example.org".</summary>
        public static string MaskedEmail
        {
            get
            {
                var l = _link;
                string e = l != null && !l.Dead ? l.Email : "";
                int at = e.IndexOf('@');
                if (at <= 0) return e;
                return e.Substring(0, Math.Min(2, at)) + "***" + e.Substring(at);
            }
        }

        /// <summary>The home vale's health of a resident by seed (the home scene sets it).</summary>
        public static Func<string, int> HomeHealth = id => 100;

        public static int Touched { get { return _touched; } }
        public static void Touch() { System.Threading.Interlocked.Increment(ref _touched); }

        /// <summary>At boot: the Nexus from the settings, the session kept from the last run, the pump.</summary>
        public static void Boot()
        {
            _target = NexusTarget.FromSettings();
            NexusPump.Ensure();
            Debug.Log("[NEXUS] boot: " + (_target.Configured ? _target.Url + (_target.IsLocal ? " (local)" : "") : "no nexus set -- offline"));
            NexusSession s = NexusSession.FromJson(PlayerPrefs.GetString(SessionPref, ""));
            if (s == null || !_target.Configured) { State = St.Idle; return; }
            Attach(s);
            if (PlayerPrefs.GetString(SlotPref, "online") == "online") ArchiveSlot.Active = AccountSlot;
            State = St.Connecting;
            Background(Sync(), "sync at boot");
        }

        static void Attach(NexusSession s)
        {
            if (_link != null) _link.Kill();
            _link = new NexusLink(_http, Target, s);
            _link.Refreshed = l => Keep(l);
            _link.RefreshRefused = (l, e) =>
            {
                Debug.LogWarning("[NEXUS] the session was refused (" + e.Message + ") -- signed out");
                Drop();
            };
            Keep(_link);
        }

        static void Keep(NexusLink l)
        {
            PlayerPrefs.SetString(SessionPref, l.SessionJson);
            PlayerPrefs.Save();
        }

        /// <summary>The session ends here: the link dies, the kept session is forgotten, and the
        /// offline archive is the one that opens.</summary>
        static void Drop()
        {
            if (_link != null) _link.Kill();
            _link = null;
            PlayerPrefs.DeleteKey(SessionPref);
            PlayerPrefs.Save();
            if (ArchiveSlot.IsOnline) ArchiveSlot.Active = "offline";
            NexusMarket.ClearNotices();
            State = St.Idle; Banner = null;
            Name = ""; AvatarSeed = ""; Bits = 0; Wins = 0; Losses = 0; RecordKnown = false;
            Touch();
        }

        /// <summary>
        /// The sign-in sheet's door: register or sign in. Null on success (the account's
        /// archive is the active one, and its first sync has run), else the line to show.
        /// </summary>
        public static async Task<string> Authorize(string email, string password, bool register)
        {
            if (!Target.Configured) return "NO NEXUS IS SET ON THIS DEVICE - PLAY OFFLINE";
            email = (email ?? "").Trim();
            if (email.Length < 3 || email.IndexOf('@') <= 0) return "THAT IS NOT AN EMAIL ADDRESS";
            if ((password ?? "").Length < 6) return "THE PASSWORD NEEDS 6 CHARACTERS OR MORE";
            NexusSession s;
            try
            {
                if (register)
                {
                    SignUpResult r = await NexusAuth.SignUp(_http, Target, email, password);
                    if (r.NeedsConfirm) return "CHECK YOUR MAILBOX - CONFIRM THE ACCOUNT, THEN SIGN IN";
                    s = r.Session;
                }
                else s = await NexusAuth.SignIn(_http, Target, email, password);
            }
            catch (NexusException e)
            {
                Debug.LogWarning("[NEXUS] " + (register ? "sign up" : "sign in") + ": " + e.Kind + " " + e.Status + " " + e.Message);
                if (e.Kind == NexusFail.Offline) return "NO ANSWER FROM THE NEXUS - TRY AGAIN SOON";
                if (!register && e.Status == 400) return "WRONG EMAIL OR PASSWORD";
                if (register && (e.Status == 422 || e.Code == "user_already_exists")) return "THAT EMAIL HAS AN ACCOUNT ALREADY - SIGN IN";
                return e.Say();
            }
            Attach(s);
            UseOnline(true);
            Debug.Log("[NEXUS] signed in as " + MaskedEmail + " -- the account's archive is " + AccountSlot);
            await Sync();
            return null;
        }

        /// <summary>ONLINE: the account's archive; OFFLINE: this device's own.</summary>
        public static void UseOnline(bool online)
        {
            if (online && !SignedIn) throw new InvalidOperationException("sign in first -- there is no account archive to open");
            ArchiveSlot.Active = online ? AccountSlot : "offline";
            PlayerPrefs.SetString(SlotPref, online ? "online" : "offline");
            PlayerPrefs.Save();
            Touch();
        }

        /// <summary>Sign out: the lives go up first, then the session is ended on the server and here.</summary>
        public static async Task SignOut()
        {
            if (!SignedIn || _signingOut) return;
            _signingOut = true;
            try
            {
                if (ArchiveSlot.IsOnline && State == St.Online)
                {
                    try { await Uplink(); }
                    catch (Exception e) { Debug.LogWarning("[NEXUS] sign out: the lives did not all go up (" + e.Message + ") -- they go at the next sign-in"); }
                }
                var l = _link;
                if (l != null) await NexusAuth.SignOut(_http, Target, l.AccessToken);
                Drop();
                Debug.Log("[NEXUS] signed out");
            }
            finally { _signingOut = false; }
        }

        /// <summary>The account's own deletion: null when gone, else a refusal word.</summary>
        public static async Task<string> DeleteAccount()
        {
            if (!SignedIn) return "signed-out";
            try
            {
                JObj a = await Client.Rpc("account_delete", "{}");
                string why = J.Str(a, "why");
                if (!J.Bool(a, "ok")) return why.Length > 0 ? why : "refused";
            }
            catch (NexusException e)
            {
                return e.Kind == NexusFail.Offline ? "unreachable" : e.Kind == NexusFail.Auth ? "session" : J.Ascii(e.Code.Length > 0 ? e.Code : e.Message, 40);
            }
            Drop();
            return null;
        }

        static async void Background(Task t, string what)
        {
            try { await t; }
            catch (Exception e) { Debug.LogWarning("[NEXUS] " + what + ": " + e.GetType().Name + " " + e.Message); }
        }

        /// <summary>A failure of the link itself moves the state; a refusal does not.</summary>
        static void Heard(NexusException e)
        {
            if (e.Kind == NexusFail.Offline) { State = St.Offline; Banner = "THE NEXUS CANNOT BE REACHED - PLAYING ON WHAT IS HERE"; }
            else if (e.Kind == NexusFail.Auth && (_link == null || _link.LastRefresh == RefreshOutcome.Refused)) Drop();
            else if (e.Kind == NexusFail.Server) Banner = "THE NEXUS HIT A SNAG - " + e.Say();
        }

        /// <summary>The client's call, or a NexusException when no account is signed in here.</summary>
        static NexusClient Need()
        {
            NexusClient c = Client;
            if (c == null) throw new NexusException(NexusFail.Auth, 0, "signed-out", "not signed in");
            return c;
        }

        static async Task<JObj> Rpc(string fn, string body, int timeout = 20)
        {
            try
            {
                JObj o = await Need().Rpc(fn, body, timeout);
                return o;
            }
            catch (NexusException e) { Heard(e); throw; }
        }

        static async Task<T> Rpc<T>(string fn, string body) where T : new()
        {
            return J.Read<T>(await Rpc(fn, body));
        }

        static Json.W Body() { return J.W(256).Obj(); }

        /// <summary>The birth witness for an online vale: births wait for the server's word.</summary>
        public static IBirthWitness BirthWitnessFor(ArchiveStore store)
        {
            return new NexusBirthWitness(() => Client, s => Debug.Log(s), s => Debug.LogWarning("[BIRTH] " + s));
        }
    }
}

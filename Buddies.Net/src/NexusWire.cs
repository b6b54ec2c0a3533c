using System;
using System.Collections.Generic;
using Buddies.Evolution.Organism;
using UnityEngine;

namespace Buddies.Net
{
    /// <summary>One request to the Nexus: the method, the full url, a JSON body and its headers.</summary>
    public sealed class NexusRequest
    {
        public string Method = "POST";
        public string Url = "";
        public string Body;
        public int TimeoutSeconds = 20;
        public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

        public NexusRequest Header(string k, string v)
        {
            Headers.Add(new KeyValuePair<string, string>(k, v ?? ""));
            return this;
        }
    }

    /// <summary>The answer: the HTTP status (0 = no answer arrived, Transport says why) and the body.</summary>
    public sealed class NexusResponse
    {
        public int Status;
        public string Body = "";
        public string Transport = "";
    }

    /// <summary>
    /// Where the Nexus is: its base url and its public api key, read from the command line
    /// (-nexus-url URL -nexus-key KEY, or -nexus-local for the stand-in on this machine at
    /// 127.0.0.1:54321), else the environment (BUDDIES_NEXUS_URL / BUDDIES_NEXUS_KEY), else the
    /// player settings "nexus_url" / "nexus_key". With no url set there is no Nexus and the game
    /// plays on what is here.
    /// </summary>
    public sealed class NexusTarget
    {
        public const string UrlPref = "nexus_url", KeyPref = "nexus_key";
        public const string LocalUrl = "http://127.0.0.1:54321";
        public const string LocalKey = "local-anon-key";

        public readonly string Url;
        public readonly string Key;

        public NexusTarget(string url, string key)
        {
            Url = (url ?? "").Trim().TrimEnd('/');
            Key = key ?? "";
        }

        public bool Configured { get { return Url.StartsWith("http://", StringComparison.Ordinal) || Url.StartsWith("https://", StringComparison.Ordinal); } }

        /// <summary>A Nexus on this machine (a private backend, never the players' one).</summary>
        public bool IsLocal
        {
            get
            {
                Uri u;
                return Configured && Uri.TryCreate(Url, UriKind.Absolute, out u)
                    && (u.IsLoopback || u.Host == "localhost");
            }
        }

        public static NexusTarget FromSettings()
        {
            string[] args = Environment.GetCommandLineArgs();
            string url = Flag(args, "-nexus-url"), key = Flag(args, "-nexus-key");
            if (url == null && Array.IndexOf(args, "-nexus-local") >= 0) { url = LocalUrl; key = key ?? LocalKey; }
            if (url == null) url = Environment.GetEnvironmentVariable("BUDDIES_NEXUS_URL");
            if (url == null) url = PlayerPrefs.GetString(UrlPref, "");
            if (key == null) key = Environment.GetEnvironmentVariable("BUDDIES_NEXUS_KEY");
            if (key == null) key = PlayerPrefs.GetString(KeyPref, "");
            var t = new NexusTarget(url, key);
            // The stand-in on this machine answers to its own public key when none is set.
            return t.Key.Length == 0 && t.IsLocal ? new NexusTarget(url, LocalKey) : t;
        }

        static string Flag(string[] args, string name)
        {
            for (int i = 0; i + 1 < args.Length; i++) if (args[i] == name) return args[i + 1];
            return null;
        }

        public override string ToString() { return Configured ? Url : "no nexus"; }
    }

    /// <summary>
    /// A Nexus call that failed: the kind of failure, the HTTP status (0 = no answer), the
    /// server's error code, and a message. Say() is the line a player reads.
    /// </summary>
    public sealed class NexusException : Exception
    {
        public readonly NexusFail Kind;
        public readonly long Status;
        public readonly string Code;

        public NexusException(NexusFail kind, long status, string code, string message) : base(message ?? "")
        {
            Kind = kind; Status = status; Code = code ?? "";
        }

        /// <summary>The failure a response stands for: no answer is Offline, 401/403 Auth, 404
        /// Missing, 5xx Server, any other 4xx a refusal with the server's code and message.</summary>
        public static NexusException From(NexusResponse r, string what)
        {
            if (r == null || r.Status == 0)
                return new NexusException(NexusFail.Offline, 0, "", what + ": no answer" + (r != null && r.Transport.Length > 0 ? " (" + J.Ascii(r.Transport, 120) + ")" : ""));
            string code = "", msg = "";
            try
            {
                JObj o = J.Obj(J.Parse(r.Body));
                if (o != null)
                {
                    code = J.Ascii(J.Str(o, "code").Length > 0 ? J.Str(o, "code") : J.Str(o, "error"), 60);
                    msg = J.Ascii(J.Str(o, "message").Length > 0 ? J.Str(o, "message")
                        : J.Str(o, "msg").Length > 0 ? J.Str(o, "msg") : J.Str(o, "error_description"), 200);
                }
            }
            catch (Exception) { }
            if (msg.Length == 0) msg = "HTTP " + r.Status;
            NexusFail k = r.Status == 401 || r.Status == 403 ? NexusFail.Auth
                : r.Status == 404 ? NexusFail.Missing
                : r.Status >= 500 ? NexusFail.Server
                : r.Status == 408 || r.Status == 429 ? NexusFail.Offline
                : NexusFail.Refused;
            return new NexusException(k, r.Status, code, what + ": " + msg);
        }

        /// <summary>The message a player reads, upper-case, without the call's name.</summary>
        public string Say()
        {
            switch (Kind)
            {
                case NexusFail.Offline: return "NO ANSWER FROM THE NEXUS - TRY AGAIN SOON";
                case NexusFail.Auth: return "THE SESSION ENDED - SIGN IN AGAIN";
                case NexusFail.Server: return "THE NEXUS HIT A SNAG - TRY AGAIN SOON";
            }
            string m = Message;
            int at = m.IndexOf(": ", StringComparison.Ordinal);
            if (at >= 0) m = m.Substring(at + 2);
            return J.Ascii(m, 80).ToUpperInvariant();
        }
    }
}

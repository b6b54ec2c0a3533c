// STAND-IN for the Nexus account server: the HTTP door, sign-in and tokens, the kept records.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace NexusServer
{
    /// <summary>A refusal: the HTTP status, the error code and the message the client reads.</summary>
    public sealed class Refuse : Exception
    {
        public readonly int Status; public readonly string Code;
        public Refuse(int status, string code, string msg) : base(msg) { Status = status; Code = code; }
    }

    public sealed class User
    {
        public string Id = "", Email = "", Salt = "", Hash = "", Name = "", Avatar = "", State = "{}";
        public int Wins, Losses, Draws, Trades;
        public long NoticesSeen;
        public List<string> Orders = new List<string>();          // purchase JSON, in order
        public List<string> Notices = new List<string>();
        public HashSet<string> Claims = new HashSet<string>();
        public HashSet<string> Gone = new HashSet<string>();      // buddies that left the account (sold, taken, extracted)
        public Dictionary<string, string> Custody = new Dictionary<string, string>();
        public List<string> Parcels = new List<string>();
        public List<string> DefenseSeeds = new List<string>();
        public string DefenseDoctrine = "";
        public int DefenseWins, DefenseLosses, DefenseBits;   // what the fielded defense has won (no referee here: nothing yet)
        public string BirthDay = ""; public int BirthsToday;
    }

    public sealed class Session { public string Uid = ""; public long Exp; public string Refresh = ""; }

    public sealed class Capsule
    {
        public string Cap = "", KeyHash = "", Seed = "", From = "", FromName = "", State = "open", Taker = "", TakerName = "", Life = "";
        public int Price; public long At;
    }

    public sealed class ListingRec { public string Id = "", Seed = "", Seller = "", SellerName = ""; public int Price; }

    public sealed class Battle
    {
        public string Id = "", Uid = "", Mode = "", Kind = "", Status = "open", Result = "", Key = "";
        public int Ante, Payout; public List<string> Team = new List<string>(), Rival = new List<string>();
    }

    public sealed class BirthTk
    {
        public string Ticket = "", Uid = "", Carrier = "", Sire = "", CarrierHash = "", SireHash = "", Answer = "";
        public ulong Nonce;
    }

    public sealed class QueueEntry { public long Id; public string Uid = "", Kind = "", Mode = "", Lead = "", Doctrine = ""; public int Ante; public long Room; public string State = "waiting"; }

    public sealed class Room
    {
        public long Id; public string Kind = "", Mode = "", Status = "open", Why = "", Battle = "", Script = "";
        public string Host = "", Guest = "", HostLead = "", GuestLead = "", HostDoctrine = "", GuestDoctrine = "";
        public int Ante, Payout0, Payout1, ForfeitSide = -1; public bool HostReady, GuestReady, Started;
        public List<string> Moves = new List<string>();   // "side|tok|sum"
    }

    public sealed class Db
    {
        public Dictionary<string, User> Users = new Dictionary<string, User>();
        public Dictionary<string, Session> Access = new Dictionary<string, Session>();
        public Dictionary<string, string> Refresh = new Dictionary<string, string>();
        public Dictionary<string, Capsule> Capsules = new Dictionary<string, Capsule>();
        public Dictionary<string, ListingRec> Listings = new Dictionary<string, ListingRec>();
        public Dictionary<string, Battle> Battles = new Dictionary<string, Battle>();
        public Dictionary<string, BirthTk> Births = new Dictionary<string, BirthTk>();
        public Dictionary<string, string> Duels = new Dictionary<string, string>();   // ticket -> defender uid
        public List<QueueEntry> Queue = new List<QueueEntry>();
        public Dictionary<long, Room> Rooms = new Dictionary<long, Room>();
        public long Seq, NextId = 1;
    }

    /// <summary>The server: one HttpListener on 127.0.0.1, one lock over the records.</summary>
    public sealed partial class StandIn : IDisposable
    {
        public const int TokenSeconds = 3600;
        readonly string _dir, _key;
        readonly object _gate = new object();
        static readonly JsonSerializerOptions Opt = new JsonSerializerOptions { IncludeFields = true, WriteIndented = false };
        Db _db;
        HttpListener _http;
        Thread _loop;
        public int Port { get; private set; }

        public StandIn(string dataDir, string key)
        {
            _dir = dataDir; _key = key ?? "";
            Directory.CreateDirectory(_dir);
            string f = Path.Combine(_dir, "nexus.json");
            _db = File.Exists(f) ? JsonSerializer.Deserialize<Db>(File.ReadAllText(f), Opt) : new Db();
        }

        public void Start(int port)
        {
            _http = new HttpListener();
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _http.Start();
            Port = port;
            _loop = new Thread(Loop) { IsBackground = true, Name = "nexus-stand-in" };
            _loop.Start();
        }

        public void Dispose()
        {
            try { if (_http != null) _http.Close(); } catch (Exception) { }
            _http = null;
        }

        void Loop()
        {
            while (_http != null && _http.IsListening)
            {
                HttpListenerContext c;
                try { c = _http.GetContext(); } catch (Exception) { break; }
                ThreadPool.QueueUserWorkItem(_ => Serve(c));
            }
        }

        void Save() { File.WriteAllText(Path.Combine(_dir, "nexus.json"), JsonSerializer.Serialize(_db, Opt)); }

        void Serve(HttpListenerContext c)
        {
            int status = 200; string body;
            try
            {
                string text;
                using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
                if (c.Request.HttpMethod != "POST") throw new Refuse(405, "method", "POST only");
                if (c.Request.Headers["apikey"] != _key) throw new Refuse(401, "no_api_key", "no or wrong api key");
                JsonObject q = text.Trim().Length > 0 ? JsonNode.Parse(text) as JsonObject : new JsonObject();
                if (q == null) throw new Refuse(400, "bad_json", "the body is not a JSON object");
                string path = c.Request.Url.AbsolutePath;
                JsonObject a;
                lock (_gate)
                {
                    if (path.StartsWith("/auth/v1/", StringComparison.Ordinal)) a = Auth(path.Substring(9), c.Request.QueryString["grant_type"] ?? "", q, Bearer(c));
                    else
                    {
                        User u = Who(Bearer(c));
                        if (path.StartsWith("/rest/v1/rpc/", StringComparison.Ordinal)) a = Rpc(path.Substring(13), u, q);
                        else if (path == "/birth/begin") a = BirthBegin(u, q);
                        else if (path == "/birth/commit") a = BirthCommit(u, q);
                        else throw new Refuse(404, "not_found", "no such route");
                    }
                    Save();
                }
                if (a == null) { status = 204; body = ""; }
                else body = a.ToJsonString();
            }
            catch (Refuse e)
            {
                status = e.Status;
                body = new JsonObject { ["code"] = e.Code, ["error"] = e.Code, ["message"] = e.Message, ["error_description"] = e.Message }.ToJsonString();
            }
            catch (Exception e)
            {
                status = 500;
                body = new JsonObject { ["code"] = "internal", ["message"] = e.GetType().Name + ": " + e.Message }.ToJsonString();
                Console.Error.WriteLine("[NEXUS STAND-IN] " + e);
            }
            try
            {
                byte[] b = Encoding.UTF8.GetBytes(body);
                c.Response.StatusCode = status;
                c.Response.ContentType = "application/json";
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
            catch (Exception) { }
        }

        static string Bearer(HttpListenerContext c)
        {
            string h = c.Request.Headers["Authorization"] ?? "";
            return h.StartsWith("Bearer ", StringComparison.Ordinal) ? h.Substring(7) : "";
        }

        static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        internal static string RandomHex(int bytes)
        {
            byte[] b = RandomNumberGenerator.GetBytes(bytes);
            return Convert.ToHexString(b).ToLowerInvariant();
        }

        static string Hash(string salt, string password)
        {
            byte[] h = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), Convert.FromHexString(salt), 100000, HashAlgorithmName.SHA256, 32);
            return Convert.ToHexString(h);
        }

        // ---------------------------------------------------------------- GoTrue's routes

        JsonObject Auth(string route, string grant, JsonObject q, string bearer)
        {
            if (route == "signup")
            {
                string email = Str(q, "email").Trim().ToLowerInvariant(), pw = Str(q, "password");
                if (email.IndexOf('@') <= 0 || email.Length > 120) throw new Refuse(400, "validation_failed", "Unable to validate email address");
                if (pw.Length < 6) throw new Refuse(422, "weak_password", "Password should be at least 6 characters");
                if (_db.Users.Values.Any(x => x.Email == email)) throw new Refuse(422, "user_already_exists", "User already registered");
                var u = new User { Id = Guid.NewGuid().ToString(), Email = email, Salt = RandomHex(16) };
                u.Hash = Hash(u.Salt, pw);
                _db.Users[u.Id] = u;
                return Issue(u);
            }
            if (route == "token" && grant == "password")
            {
                string email = Str(q, "email").Trim().ToLowerInvariant();
                User u = _db.Users.Values.FirstOrDefault(x => x.Email == email);
                // The same answer for an unknown mailbox and a wrong password.
                if (u == null || !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(u.Hash), Convert.FromHexString(Hash(u.Salt, Str(q, "password")))))
                    throw new Refuse(400, "invalid_grant", "Invalid login credentials");
                return Issue(u);
            }
            if (route == "token" && grant == "refresh_token")
            {
                string rt = Str(q, "refresh_token"), uid;
                if (!_db.Refresh.TryGetValue(rt, out uid) || !_db.Users.ContainsKey(uid)) throw new Refuse(400, "invalid_grant", "Invalid Refresh Token");
                _db.Refresh.Remove(rt);   // a refresh token is used once
                foreach (var k in _db.Access.Where(kv => kv.Value.Refresh == rt).Select(kv => kv.Key).ToList()) _db.Access.Remove(k);
                return Issue(_db.Users[uid]);
            }
            // GoTrue's logout ends every session of the user unless the request asks for a
            // narrower scope. This stub ends only the bearer's own session and its refresh token,
            // and it reads no scope from the request.
            if (route == "logout")
            {
                Session s;
                if (!_db.Access.TryGetValue(bearer, out s)) throw new Refuse(401, "bad_jwt", "invalid JWT");
                _db.Access.Remove(bearer);
                _db.Refresh.Remove(s.Refresh);
                return null;
            }
            throw new Refuse(404, "not_found", "no such auth route");
        }

        JsonObject Issue(User u)
        {
            // GoTrue hands out signed JWTs as access tokens, which a client can decode for the
            // user id and expiry. This stub hands out random hex strings instead. They mean
            // something only as keys of the Access table, and Who checks them by lookup alone.
            string at = RandomHex(32), rt = RandomHex(16);
            long exp = Now() + TokenSeconds;
            _db.Access[at] = new Session { Uid = u.Id, Exp = exp, Refresh = rt };
            _db.Refresh[rt] = u.Id;
            return new JsonObject
            {
                ["access_token"] = at, ["token_type"] = "bearer", ["expires_in"] = TokenSeconds, ["expires_at"] = exp,
                ["refresh_token"] = rt, ["user"] = new JsonObject { ["id"] = u.Id, ["email"] = u.Email },
            };
        }

        User Who(string bearer)
        {
            Session s;
            if (string.IsNullOrEmpty(bearer) || !_db.Access.TryGetValue(bearer, out s)) throw new Refuse(401, "bad_jwt", "invalid JWT");
            if (s.Exp <= Now()) throw new Refuse(401, "bad_jwt", "JWT expired");
            User u;
            if (!_db.Users.TryGetValue(s.Uid, out u)) throw new Refuse(401, "user_not_found", "the account is gone");
            return u;
        }

        // ---------------------------------------------------------------- JSON helpers

        internal static string Str(JsonObject q, string k)
        {
            JsonNode n; if (q == null || !q.TryGetPropertyValue(k, out n) || n == null) return "";
            return n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : "";
        }
        internal static long Long(JsonObject q, string k)
        {
            JsonNode n; if (q == null || !q.TryGetPropertyValue(k, out n) || n == null || n.GetValueKind() != JsonValueKind.Number) return 0;
            return (long)n.GetValue<double>();
        }
        internal static int Int(JsonObject q, string k) { return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Long(q, k))); }
        internal static bool Bool(JsonObject q, string k)
        {
            JsonNode n; return q != null && q.TryGetPropertyValue(k, out n) && n != null && n.GetValueKind() == JsonValueKind.True;
        }
        internal static List<string> Strs(JsonObject q, string k)
        {
            var o = new List<string>();
            JsonNode n; if (q == null || !q.TryGetPropertyValue(k, out n) || !(n is JsonArray a)) return o;
            foreach (JsonNode x in a) if (x != null && x.GetValueKind() == JsonValueKind.String) o.Add(x.GetValue<string>());
            return o;
        }
        internal static JsonArray Arr(IEnumerable<string> xs) { var a = new JsonArray(); foreach (string s in xs) a.Add(s); return a; }
    }
}

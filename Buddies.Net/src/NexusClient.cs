using System;
using System.Text;
using System.Threading.Tasks;
using Buddies.Evolution.Organism;

namespace Buddies.Net
{
    /// <summary>
    /// The account's calls to the Nexus: each is one POST of a JSON object to
    /// <c>/rest/v1/rpc/&lt;name&gt;</c> (the birth witness to <c>/birth/begin|commit</c>) under the
    /// link's bearer token. A 401 asks the link to renew the session and the call is made once
    /// more; any other failure is raised as a NexusException.
    /// </summary>
    public sealed class NexusClient
    {
        readonly INexusHttp _http;
        readonly NexusTarget _t;
        readonly string _uid;
        readonly Func<Task<string>> _token;
        readonly Func<Task<bool>> _unauthorized;

        public NexusClient(INexusHttp http, NexusTarget target, string uid, Func<Task<string>> token, Func<Task<bool>> unauthorized)
        {
            _http = http; _t = target; _uid = uid ?? ""; _token = token; _unauthorized = unauthorized;
        }

        public string UserId { get { return _uid; } }

        NexusRequest Req(string path, string body, string token, int timeout)
        {
            var r = new NexusRequest { Method = "POST", Url = _t.Url + path, Body = body ?? "{}", TimeoutSeconds = timeout };
            r.Header("apikey", _t.Key).Header("Content-Type", "application/json").Header("Accept", "application/json")
             .Header("Authorization", "Bearer " + token);
            return r;
        }

        /// <summary>One call: the answer's JSON object (an empty one for an empty body).</summary>
        public async Task<JObj> Call(string path, string body, int timeout = 20)
        {
            string what = path.Substring(path.LastIndexOf('/') + 1);
            string tok = await _token();
            NexusResponse resp = await _http.Send(Req(path, body, tok, timeout));
            if (resp.Status == 401 && _unauthorized != null && await _unauthorized())
                resp = await _http.Send(Req(path, body, await _token(), timeout));
            if (resp.Status < 200 || resp.Status > 299) throw NexusException.From(resp, what);
            if (string.IsNullOrEmpty(resp.Body) || resp.Body.Trim().Length == 0) return new JObj();
            JObj o;
            try { o = J.Obj(J.Parse(resp.Body)); }
            catch (Exception) { throw new NexusException(NexusFail.Server, resp.Status, "", what + ": the answer is not JSON"); }
            if (o == null) throw new NexusException(NexusFail.Server, resp.Status, "", what + ": the answer is not an object");
            return o;
        }

        public Task<JObj> Rpc(string fn, string body, int timeout = 20) { return Call("/rest/v1/rpc/" + fn, body, timeout); }

        public async Task<T> Rpc<T>(string fn, string body, int timeout = 20) where T : new()
        {
            return J.Read<T>(await Rpc(fn, body, timeout));
        }

        // ---------------------------------------------------------------- the birth witness

        public async Task<BirthTicket> BirthBegin(string carrier, string sire)
        {
            string body = J.W(256).Obj().Key("carrier").Str(carrier ?? "").Key("sire").Str(sire ?? "").End().ToString();
            return J.Read<BirthTicket>(await Call("/birth/begin", body, 30));
        }

        /// <summary>The bred child's birth record (its bytes, base64) under the begin's ticket.</summary>
        public async Task<BirthAnswer> BirthCommit(string ticket, byte[] record)
        {
            string rec = Convert.ToBase64String(record ?? new byte[0]);
            string body = J.W(256 + rec.Length).Obj().Key("ticket").Str(ticket ?? "").Key("record").Str(rec).End().ToString();
            return J.Read<BirthAnswer>(await Call("/birth/commit", body, 30));
        }

        // ---------------------------------------------------------------- the operator's name

        /// <summary>The name as the rename rule reads it: trimmed, inner runs of spaces made one
        /// '_', characters outside the rule dropped, at most 16 kept.</summary>
        public static string CleanName(string s)
        {
            var b = new StringBuilder(16);
            bool gap = false;
            foreach (char c in (s ?? "").Trim())
            {
                if (b.Length >= 16) break;
                if (c == ' ') { gap = b.Length > 0; continue; }
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '.' || c == '-')) continue;
                if (gap && b.Length < 15) b.Append('_');
                gap = false;
                b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>3-16 letters, numbers, _ . - (and at least one letter or number).</summary>
        public static bool NameRuleOk(string s)
        {
            if (s == null || s.Length < 3 || s.Length > 16) return false;
            bool alnum = false;
            foreach (char c in s)
            {
                bool an = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
                if (!an && c != '_' && c != '.' && c != '-') return false;
                alnum |= an;
            }
            return alnum;
        }
    }
}

/*
 * Holds the client's sign-in session and the REST calls that produce or end it. NexusAuth builds
 * each request with the target's apikey and JSON headers, sends it through the supplied INexusHttp
 * and, on the expected status, hands the parsed body to NexusSession.FromToken. A session that
 * fails Valid is never returned: sign-in and refresh throw instead, and sign-up reports
 * NeedsConfirm. ToJson and FromJson store and reload a session under a version-1 envelope.
 */
using System;
using System.Threading.Tasks;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Net {

    /// <summary>A session as the client holds it: the access token, the refresh token (the phone
    /// is one of the user's places), the expiry (unix seconds) and who.</summary>
    public sealed class NexusSession
    {
        public string AccessToken = "";
        public string RefreshToken = "";
        public long ExpiresAt;
        public string UserId = "";
        public string Email = "";

        /// <summary>
        /// A valid session needs an access token over 20 characters, a refresh token over 4 and a
        /// UUID user id; FromJson and FromToken return null when this fails.
        /// </summary>
        public bool Valid { get { return AccessToken.Length > 20 && RefreshToken.Length > 4 && J.IsUuid(UserId); } }
        /// <summary>
        /// The difference is negative once the expiry has passed, so an expired session also counts
        /// as expiring; e.g. ExpiresAt 1000 at now 950 leaves 50, which is under 60, so it is true.
        /// </summary>
        public bool Expiring(long nowUnix) { return ExpiresAt - nowUnix < 60; }

        /// <summary>The 12-hex uid the cloud memory keys by.</summary>
        public string Uid12 { get { return J.IsUuid(UserId) ? UserId.Replace("-", "").Substring(0, 12) : ""; } }

        public string ToJson()
        {
            // The keys written here (v, uid, email, at, rt, exp) must match what FromJson reads
            // back.
            return J.W(1024).Obj().Key("v").Int(1).Key("uid").Str(UserId).Key("email").Str(Email)
                .Key("at").Str(AccessToken).Key("rt").Str(RefreshToken).Key("exp").Int(ExpiresAt).End().ToString();
        }

        public static NexusSession FromJson(string s)
        {
            try
            {
                JObj o = J.Obj(J.Parse(s));
                // A missing "v" reads as 0, so a record without a version is rejected like a wrong
                // one.
                if (o == null || J.Int(o, "v", 0) != 1) return null;
                // the reader validates rather than trusts
                var ns = new NexusSession {
                    UserId = J.Str(o, "uid"), Email = J.Ascii(J.Str(o, "email"), 120),
                    AccessToken = J.Str(o, "at"), RefreshToken = J.Str(o, "rt"),
                    ExpiresAt = J.Long(o, "exp", 0L) };
                return ns.Valid ? ns : null;
            }
            catch (Exception) { return null; }
        }

        internal static NexusSession FromToken(JObj o, long nowUnix)
        {
            JObj user = J.Obj(o["user"]);
            long exp = J.Long(o, "expires_at", 0L);
            // When expires_at is absent or not positive, the expiry comes from expires_in (3600 if
            // absent) with a 60-second floor; e.g. now 1000 with expires_in 30 gives 1060.
            if (exp <= 0) exp = nowUnix + Math.Max(60L, J.Long(o, "expires_in", 3600L));
            var ns = new NexusSession {
                AccessToken = J.Str(o, "access_token"), RefreshToken = J.Str(o, "refresh_token"),
                ExpiresAt = exp,
                UserId = J.Str(user, "id"), Email = J.Ascii(J.Str(user, "email"), 120) };
            return ns.Valid ? ns : null;
        }
    }

    public sealed class SignUpResult
    {
        public NexusSession Session;     // non-null when signup returned a real initial session
        public bool NeedsConfirm;        // GoTrue withheld the session until the mailbox is confirmed
    }

    /// <summary>Minimal platform-native GoTrue (REST) -- sign-in, sign-up (NeedsConfirm when the
    /// project requires confirmation), refresh and sign-out.</summary>
    public static class NexusAuth
    {
        public static long NowUnix() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        static NexusRequest Post(NexusTarget t, string path, string body, string bearer = null)
        {
            // The path is appended without a separator, so each path passed in starts with '/'.
            var r = new NexusRequest { Method = "POST", Url = t.Url + path, Body = body };
            r.Header("apikey", t.Key).Header("Content-Type", "application/json").Header("Accept", "application/json");
            if (bearer != null) r.Header("Authorization", "Bearer " + bearer);
            return r;
        }

        static string Creds(string email, string password)
        {
            // The email is trimmed but the password is sent exactly as given.
            return J.W(256).Obj().Key("email").Str((email ?? "").Trim()).Key("password").Str(password ?? "").End()
                .ToString();
        }

        public static async Task<NexusSession> SignIn(INexusHttp http, NexusTarget t, string email, string password)
        {
            var resp = await http.Send(Post(t, "/auth/v1/token?grant_type=password", Creds(email, password), null));
            if (resp.Status != 200) throw NexusException.From(resp, "sign in");
            NexusSession ns = NexusSession.FromToken(J.Obj(J.Parse(resp.Body)), NowUnix());
            // A 200 reply with no usable session is raised as a Server failure here, but as an
            // Auth failure in Refresh.
            if (ns == null) throw new NexusException(NexusFail.Server, resp.Status, "", "sign in: the answer carried no session");
            return ns;
        }

        public static async Task<SignUpResult> SignUp(INexusHttp http, NexusTarget t, string email, string password)
        {
            var resp = await http.Send(Post(t, "/auth/v1/signup", Creds(email, password), null));
            if (resp.Status != 200 && resp.Status != 201) throw NexusException.From(resp, "create account");
            JObj o = J.Obj(J.Parse(resp.Body));
            // NeedsConfirm is set whenever no session results, including when an access token came
            // back but FromToken rejected it.
            NexusSession ns = o != null && J.Str(o, "access_token").Length > 0
                ? NexusSession.FromToken(o, NowUnix()) : null;
            return new SignUpResult { Session = ns, NeedsConfirm = ns == null };
        }

        public static async Task<NexusSession> Refresh(INexusHttp http, NexusTarget t, string refreshToken)
        {
            string body = J.W(256).Obj().Key("refresh_token").Str(refreshToken ?? "").End().ToString();
            var resp = await http.Send(Post(t, "/auth/v1/token?grant_type=refresh_token", body, null));
            if (resp.Status != 200) throw NexusException.From(resp, "refresh");
            NexusSession ns = NexusSession.FromToken(J.Obj(J.Parse(resp.Body)), NowUnix());
            if (ns == null) throw new NexusException(NexusFail.Auth, resp.Status, "", "refresh: the answer carried no session");
            return ns;
        }

        public static async Task SignOut(INexusHttp http, NexusTarget t, string accessToken)
        {
            // The reply status is not checked and any exception is swallowed.
            try { await http.Send(Post(t, "/auth/v1/logout", "{}", accessToken)); }
            catch (Exception) { /* best effort: local sign-out already happened */ }
        }
    }
}

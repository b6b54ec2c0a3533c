/*
 * Holds one signed-in session and renews its access token for the NexusClient it builds. The
 * client pulls tokens through Token and reports rejections through Unauthorized, and both go
 * through ForceRefresh. ForceRefresh gives concurrent callers one shared DoRefresh task and skips
 * retries for 3 s after an unreachable server. A refresh the server refuses ends the link:
 * LastRefresh stays Refused and every later Token throws Auth. Kill marks the link dead and drops
 * its callbacks, and any refresh result that arrives afterwards is discarded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace Buddies.Net
{
    public sealed class NexusLink
    {
        /// <summary>
        /// Shared by all links and incremented atomically, so each link gets its own rising Gen.
        /// </summary>
        static int _gens;
        public const int OfflinePauseMs = 3000;
        public readonly int Gen;
        public readonly NexusTarget Target;
        public readonly string UserId;
        public readonly string Uid12;
        public readonly string Email;
        public readonly NexusClient Client;
        readonly INexusHttp _http;
        NexusSession _s;
        Task<bool> _refreshing;
        long _offlineAtMs;
        /// <summary>
        /// Set when the server rejected the token but renewal failed without a refusal; the next
        /// Token call then forces another refresh first.
        /// </summary>
        bool _tokenRefused;
        public bool Dead { get; private set; }
        public RefreshOutcome LastRefresh { get; private set; }
        public string RefreshWhy { get; private set; }
        public Action<NexusLink> Refreshed;
        public Action<NexusLink, NexusException> RefreshRefused;
        /// <summary>
        /// Serializes the current session, which is replaced after each successful refresh.
        /// </summary>
        public string SessionJson { get { return _s.ToJson(); } }
        public string AccessToken { get { return Dead ? "" : _s.AccessToken; } }
        internal bool Syncing, Uplinking, UplinkAgain, Stating, Flushing;
        public NexusLink(INexusHttp http, NexusTarget target, NexusSession session)
        {
            // Throws ArgumentException for a missing transport, target or session, or for a
            // session that is not valid.
            if (http == null || target == null || session == null || !session.Valid)
                throw new ArgumentException("a link needs a transport, a target and a valid session");
            _http = http; Target = target; _s = session;
            UserId = session.UserId; Uid12 = session.Uid12; Email = session.Email ?? "";
            Gen = Interlocked.Increment(ref _gens);
            RefreshWhy = "";
            // The client is given Token and Unauthorized as callbacks, so it always asks this link
            // for the token and for what to do on rejection.
            Client = new NexusClient(http, target, UserId, Token, Unauthorized);
        }
        public void Kill()
        {
            Dead = true; Refreshed = null; RefreshRefused = null;
        }
        static long NowMs() { return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond; }
        static NexusException SignedOut()
        { return new NexusException(NexusFail.Auth, 0, "", "this session was signed out on this phone"); }
        /// <summary>
        /// Refreshes first when the token was rejected or is expiring; if that fails, it throws
        /// Auth after a refusal and Offline once the token is known bad or past ExpiresAt, and
        /// otherwise returns the old token.
        /// </summary>
        async Task<string> Token()
        {
            if (Dead) throw SignedOut();
            if (_tokenRefused || _s.Expiring(NexusAuth.NowUnix()))
            {
                bool ok = await ForceRefresh();
                if (Dead) throw SignedOut();
                if (!ok)
                {
                    if (LastRefresh == RefreshOutcome.Refused)
                        throw new NexusException(NexusFail.Auth, 401L, "", "the session ended - sign in again");
                    if (_tokenRefused || NexusAuth.NowUnix() >= _s.ExpiresAt)
                        throw new NexusException(NexusFail.Offline, 0L, "", "the session could not be renewed (" + RefreshWhy + ") - it is kept");
                    // else: the token still has a little life - let this request try it once
                }
            }
            return _s.AccessToken;
        }
        /// <summary>
        /// A true result tells the client to retry the request; false means give up because the
        /// link is dead or the refresh was refused.
        /// </summary>
        async Task<bool> Unauthorized()
        {
            if (Dead) return false;
            if (await ForceRefresh()) return true;
            if (Dead || LastRefresh == RefreshOutcome.Refused) return false;   // dead session: Token() throws
            // A failure that was not a refusal keeps the session and retries with the current
            // token, which Token renews first.
            _tokenRefused = true;   // a "rejected" session that is not: ride out the current token once
            return true;
        }
        public Task<bool> ForceRefresh()
        {
            if (Dead || LastRefresh == RefreshOutcome.Refused) return Task.FromResult(false);
            // Callers arriving while a refresh is running share that same task rather than
            // starting another.
            if (_refreshing != null && !_refreshing.IsCompleted) return _refreshing;
            // an UNREACHABLE server is not retried on every request and resume: a 3 s pause after a miss
            if (LastRefresh == RefreshOutcome.Offline && NowMs() - _offlineAtMs < 3000L)
                return Task.FromResult(false);
            _refreshing = DoRefresh();
            return _refreshing;
        }
        async Task<bool> DoRefresh()
        {
            NexusSession s = null;
            NexusException fail = null;
            string other = null;
            try { s = await NexusAuth.Refresh(_http, Target, _s.RefreshToken); }
            catch (NexusException ex) { fail = ex; }
            catch (Exception ex) { other = ex.GetType().Name; }
            // A link killed during the network call ignores the result and fires no callback.
            if (Dead) return false;
            if (fail != null && TokenRefused(fail))
            {
                LastRefresh = RefreshOutcome.Refused;
                RefreshWhy = J.Ascii(fail.Code.Length > 0 ? fail.Code : fail.Message, 60);
                var cb = RefreshRefused; if (cb != null) cb(this, fail);
                return false;
            }
            // A session for a different user is never adopted; it is treated like an unreachable
            // server.
            if (s == null || s.UserId != UserId)
            {
                LastRefresh = RefreshOutcome.Offline;
                _offlineAtMs = NowMs();
                RefreshWhy = (fail != null ? fail.Kind.ToString() + (fail.Status > 0 ? " " + fail.Status : "") + ": " + J.Ascii(fail.Message, 60)
                    : other != null ? "no answer: " + other : "another account's session came back");
                return false;
            }
            _s = s; _tokenRefused = false;
            LastRefresh = RefreshOutcome.Ok; RefreshWhy = "";
            // The callback is copied to a local first, so a Kill between the check and the call
            // cannot null it.
            var cbOk = Refreshed; if (cbOk != null) cbOk(this);
            return true;
        }
        /// <summary>
        /// Returns true only for statuses 400-499 other than 408 and 429, and only when the kind is
        /// Auth or a Refused with a code. For example 401 Auth gives true, while 429 Auth and 500
        /// Auth give false.
        /// </summary>
        public static bool TokenRefused(NexusException ex)
        {
            if (ex == null || ex.Status < 400L || ex.Status >= 500L || ex.Status == 408L || ex.Status == 429L) return false;
            return ex.Kind == NexusFail.Auth || (ex.Kind == NexusFail.Refused && ex.Code.Length > 0);
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Buddies.Shell
{
    /// <summary>
    /// The update portal's wire: its answer, and the download it names. Only the portal's own https
    /// hosts are asked, and an answer that sends the ask elsewhere is NOT TRUSTED -- no redirect is
    /// followed. What the answer says is judged by UpdateCheck, not here.
    ///
    /// The setting BUDDIES_UPDATE_PORTAL (an http://127.0.0.1:PORT address) sends the portal's asks
    /// to a stand-in on this machine; the portal's hosts are still the only ones asked for.
    /// </summary>
    public static class PortalFetch
    {
        public enum Kind { Ok, NoAnswer, NotTrusted }

        public sealed class Answer
        {
            public Kind Kind;
            public string Body;
            public string Why;
        }

        public const string StandInSetting = "BUDDIES_UPDATE_PORTAL";
        const string HOST_A = "download.updates.example";
        const string HOST_B = "updates.example";
        /// <summary>An answer is a few lines of JSON; anything longer is not one.</summary>
        const int MaxAnswer = 64 * 1024;

        static readonly HttpClient _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        public static async Task<Answer> Ask(string url)
        {
            Uri to = Where(url, out string why);
            if (to == null) return new Answer { Kind = Kind.NotTrusted, Why = why };
            try
            {
                using (HttpResponseMessage r = await _http.GetAsync(to, HttpCompletionOption.ResponseHeadersRead))
                {
                    int code = (int)r.StatusCode;
                    if (code >= 300 && code < 400) return new Answer { Kind = Kind.NotTrusted, Why = "the portal sent the ask elsewhere (" + code + ")" };
                    if (r.StatusCode != HttpStatusCode.OK) return new Answer { Kind = Kind.NoAnswer, Why = "the portal answered " + code };
                    if (r.Content.Headers.ContentLength > MaxAnswer) return new Answer { Kind = Kind.NoAnswer, Why = "the answer is too long" };
                    string body = await r.Content.ReadAsStringAsync();
                    if (body.Length > MaxAnswer) return new Answer { Kind = Kind.NoAnswer, Why = "the answer is too long" };
                    return new Answer { Kind = Kind.Ok, Body = body };
                }
            }
            catch (Exception e) { return new Answer { Kind = Kind.NoAnswer, Why = e.GetType().Name }; }
        }

        /// <summary>
        /// Fetches a download into <paramref name="path"/>; <paramref name="got"/> hears the bytes so
        /// far, <paramref name="cancel"/> is asked between pieces. Null when it is all there, else why
        /// not (nothing is left at the path then).
        /// </summary>
        public static async Task<string> Fetch(string url, string path, Action<long> got, Func<bool> cancel)
        {
            Uri to = Where(url, out string why);
            if (to == null) return why;
            try
            {
                using (HttpResponseMessage r = await _http.GetAsync(to, HttpCompletionOption.ResponseHeadersRead))
                {
                    if ((int)r.StatusCode != 200) return "the download answered " + (int)r.StatusCode;
                    using (Stream from = await r.Content.ReadAsStreamAsync())
                    using (FileStream into = File.Create(path))
                    {
                        byte[] buf = new byte[64 * 1024];
                        long total = 0;
                        int n;
                        while ((n = await from.ReadAsync(buf, 0, buf.Length)) > 0)
                        {
                            if (cancel != null && cancel()) { why = "cancelled"; break; }
                            await into.WriteAsync(buf, 0, n);
                            total += n;
                            got?.Invoke(total);
                        }
                    }
                }
            }
            catch (Exception e) { why = e.GetType().Name; }
            if (why != null) try { File.Delete(path); } catch (Exception) { }
            return why;
        }

        /// <summary>Where an ask really goes: the portal's own https hosts only, or null with why.</summary>
        static Uri Where(string url, out string why)
        {
            why = null;
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out Uri u) || u.Scheme != "https" ||
                (u.Host != HOST_A && u.Host != HOST_B) || !string.IsNullOrEmpty(u.UserInfo))
            {
                why = "not the portal's own address";
                return null;
            }
            string standIn = Environment.GetEnvironmentVariable(StandInSetting);
            if (string.IsNullOrEmpty(standIn)) return u;
            // The stand-in is taken only on this machine.
            if (!Uri.TryCreate(standIn, UriKind.Absolute, out Uri s) || !s.IsLoopback)
            {
                why = StandInSetting + " is not an address on this machine";
                return null;
            }
            return new Uri(s, u.PathAndQuery.TrimStart('/'));
        }
    }
}

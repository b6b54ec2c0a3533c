/*
 * Sends a NexusRequest through one static HttpClient and turns every outcome into a NexusResponse
 * instead of throwing. A non-null body goes out as UTF-8 JSON, and the send is raced against a
 * per-request deadline. A reply carries its HTTP status code and body text. A timeout or an
 * exception comes back as Status 0, with Transport describing it.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Buddies.Net
{
    /// <summary>
    /// HttpClient-backed Nexus transport. One shared client for every request.
    /// </summary>
    public sealed class NexusHttpClient : INexusHttp
    {
        static readonly HttpClient Client = new HttpClient
        {
            // the shared client gives up after 90 s
            Timeout = TimeSpan.FromSeconds(90),
        };

        public async Task<NexusResponse> Send(NexusRequest q)
        {
            var msg = new HttpRequestMessage(new HttpMethod(q.Method), q.Url);
            if (q.Body != null) msg.Content = new StringContent(q.Body, Encoding.UTF8, "application/json");
            // Content-Type is left out because it is a content header, not a request header, and
            // StringContent already sets it for a body.
            foreach (var h in q.Headers)
                if (h.Key != "Content-Type") msg.Headers.TryAddWithoutValidation(h.Key, h.Value);

            // race the send against a per-request deadline and report the wall as a timeout
            var wall = Task.Delay(TimeSpan.FromSeconds(Math.Max(5, q.TimeoutSeconds)));

            try
            {
                // The wall waits at least 5 s, so a TimeoutSeconds of 2 still allows 5 s. If the
                // wall finishes first, the reply is dropped and Status 0 is returned.
                var sent = Client.SendAsync(msg);
                if (await Task.WhenAny(sent, wall).ConfigureAwait(false) != sent)
                    return new NexusResponse { Status = 0, Transport = "timeout after " + q.TimeoutSeconds + " s" };

                using (var resp = await sent.ConfigureAwait(false))
                {
                    var body = resp.Content != null
                        ? await resp.Content.ReadAsStringAsync().ConfigureAwait(false) : "";
                    return new NexusResponse { Status = (int)resp.StatusCode, Body = body ?? "" };
                }
            }
            catch (Exception ex)
            {
                while (ex.InnerException != null) ex = ex.InnerException;
                // Reports the innermost exception's type name and message. Status 0 marks a
                // failure with no HTTP reply.
                return new NexusResponse { Status = 0, Transport = ex.GetType().Name + ": " + ex.Message };
            }
        }
    }
}

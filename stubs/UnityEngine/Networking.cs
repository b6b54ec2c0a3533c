// Stand-in for the Unity engine (a host program that can't be had here): UnityWebRequest over .NET's
// HttpClient (http/https) and the file system (file://), completed on the player loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    internal static class Net
    {
        static readonly List<Networking.UnityWebRequest> _inFlight = new List<Networking.UnityWebRequest>();
        internal static void Add(Networking.UnityWebRequest r) { lock (_inFlight) _inFlight.Add(r); }
        /// <summary>Finishes the async operations of requests whose transfer ended.</summary>
        internal static void Pump()
        {
            Networking.UnityWebRequest[] all;
            lock (_inFlight) all = _inFlight.ToArray();
            foreach (var r in all)
                if (r.isDone) { lock (_inFlight) _inFlight.Remove(r); r.Op.Finish(); }
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] _data;
        public byte[] data => _data;
        public string text => _data == null ? null : Encoding.UTF8.GetString(_data);
        public bool isDone { get; internal set; }
        public string error { get; internal set; }
        public void Dispose() { }
    }
    public class DownloadHandlerBuffer : DownloadHandler { }
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        internal readonly string Path;
        public DownloadHandlerFile(string path) { Path = path; }
        public bool removeFileOnAbort { get; set; }
    }
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture { get { var t = new Texture2D(2, 2); if (_data != null) t.LoadImage(_data); return t; } }
        public static Texture2D GetContent(UnityWebRequest r) => ((DownloadHandlerTexture)r.downloadHandler).texture;
    }
    public class UploadHandler : IDisposable
    {
        internal byte[] _data;
        public byte[] data => _data;
        public string contentType { get; set; }
        public void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] d) { _data = d; } }
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }
    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(), null);
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbDELETE = "DELETE", kHttpVerbHEAD = "HEAD";
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient _http = new HttpClient();
        readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        Dictionary<string, string> _respHeaders = new Dictionary<string, string>();
        volatile bool _done;
        internal UnityWebRequestAsyncOperation Op;
        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value.ToString(); }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone => _done;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        /// <summary>
        /// Progress only jumps from 0 to 1 when the transfer ends, while Unity reports fractions in
        /// between as data moves.
        /// </summary>
        public float downloadProgress => _done ? 1f : 0f;
        public float uploadProgress => _done ? 1f : 0f;
        public ulong downloadedBytes => (ulong)(downloadHandler?._data?.Length ?? 0);

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler d, UploadHandler u) { this.url = url; this.method = method; downloadHandler = d; uploadHandler = u; }
        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Head(string url) => new UnityWebRequest(url, kHttpVerbHEAD, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Delete(string url) => new UnityWebRequest(url, kHttpVerbDELETE, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Put(string url, byte[] body) => new UnityWebRequest(url, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(body));
        public static UnityWebRequest Put(string url, string body) => Put(url, Encoding.UTF8.GetBytes(body));
        public static UnityWebRequest Post(string url, string body, string contentType)
            => new UnityWebRequest(url, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)) { contentType = contentType });
        public static UnityWebRequest PostWwwForm(string url, string form) => Post(url, form, "application/x-www-form-urlencoded");
        /// <summary>
        /// Unity's EscapeURL form-encodes a space as '+' and throws on null, while this stub gives
        /// %20 through Uri.EscapeDataString and turns null into an empty string.
        /// </summary>
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");
        /// <summary>
        /// Unlike Unity's UnEscapeURL, a '+' stays a '+' here instead of becoming a space, and null
        /// gives an empty string instead of an exception.
        /// </summary>
        public static string UnEscapeURL(string s) => Uri.UnescapeDataString(s ?? "");
        public void SetRequestHeader(string name, string value) => _headers[name] = value;
        public string GetRequestHeader(string name) => _headers.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name)
        {
            foreach (var kv in _respHeaders) if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }
        public Dictionary<string, string> GetResponseHeaders() => new Dictionary<string, string>(_respHeaders);
        public void Abort() { if (!_done) Fail(Result.ConnectionError, "Request aborted", 0); }

        /// <summary>
        /// Unity throws if a request is sent a second time, while this stub starts another transfer
        /// and replaces Op.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Op = new UnityWebRequestAsyncOperation { webRequest = this };
            downloadHandler ??= new DownloadHandlerBuffer();
            Net.Add(this);
            Task.Run(Transfer);
            return Op;
        }

        void Fail(Result r, string err, long code)
        {
            result = r; error = err; responseCode = code;
            if (downloadHandler != null) downloadHandler.isDone = true;
            _done = true;
        }

        async Task Transfer()
        {
            try
            {
                var u = new Uri(url);
                if (u.IsFile)
                {
                    string path = u.LocalPath;
                    if (!File.Exists(path)) { Fail(Result.ConnectionError, "Cannot connect to destination host", 0); return; }
                    Store(File.ReadAllBytes(path));
                    responseCode = 200;
                    result = Result.Success;
                    downloadHandler.isDone = true;
                    _done = true;
                    return;
                }
                var req = new HttpRequestMessage(new HttpMethod(method), u);
                if (uploadHandler?._data != null)
                {
                    req.Content = new ByteArrayContent(uploadHandler._data);
                    string ct = uploadHandler.contentType;
                    if (_headers.TryGetValue("Content-Type", out var hct)) ct = hct;
                    if (!string.IsNullOrEmpty(ct)) req.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
                }
                foreach (var h in _headers)
                    if (!string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using var cts = timeout > 0 ? new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new System.Threading.CancellationTokenSource();
                var resp = await _http.SendAsync(req, cts.Token);
                var body = await resp.Content.ReadAsByteArrayAsync();
                var hs = new Dictionary<string, string>();
                foreach (var h in resp.Headers) hs[h.Key] = string.Join(",", h.Value);
                foreach (var h in resp.Content.Headers) hs[h.Key] = string.Join(",", h.Value);
                _respHeaders = hs;
                Store(body);
                responseCode = (long)resp.StatusCode;
                if (responseCode >= 400) { result = Result.ProtocolError; error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase; }
                else result = Result.Success;
                downloadHandler.isDone = true;
                _done = true;
            }
            catch (TaskCanceledException) { Fail(Result.ConnectionError, "Request timeout", 0); }
            catch (Exception ex) { Fail(Result.ConnectionError, "Cannot connect to destination host (" + ex.Message + ")", 0); }
        }

        void Store(byte[] body)
        {
            if (downloadHandler is DownloadHandlerFile f) { Directory.CreateDirectory(Path.GetDirectoryName(f.Path)); File.WriteAllBytes(f.Path, body); }
            downloadHandler._data = body;
        }

        /// <summary>
        /// The body is empty, so neither handler is disposed. Unity disposes them when
        /// disposeDownloadHandlerOnDispose or disposeUploadHandlerOnDispose is set.
        /// </summary>
        public void Dispose() { }
    }
}

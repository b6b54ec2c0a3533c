// STAND-IN for the game's update portal (https://updates.example/latest.json and the downloads on
// https://download.updates.example/), which can't be had here. It serves the files of one folder as
// they are, over plain HTTP on 127.0.0.1: GET /latest.json answers the folder's latest.json, GET
// /<name> a download. It judges nothing -- the game's own checks decide what its answer is worth.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace UpdateServer
{
    public sealed class Portal : IDisposable
    {
        readonly string _folder;
        readonly HttpListener _http = new HttpListener();
        Thread _loop;

        public Portal(string folder) { _folder = Path.GetFullPath(folder); }

        public void Start(int port)
        {
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _http.Start();
            _loop = new Thread(Loop) { IsBackground = true, Name = "update-portal" };
            _loop.Start();
        }

        void Loop()
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                try { c = _http.GetContext(); }
                catch (Exception) { return; }
                try { Answer(c); }
                catch (Exception e) { Console.Error.WriteLine("[UPDATE STAND-IN] " + e.GetType().Name + ": " + e.Message); }
                finally { try { c.Response.Close(); } catch (Exception) { } }
            }
        }

        void Answer(HttpListenerContext c)
        {
            string name = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
            string path = Path.GetFullPath(Path.Combine(_folder, name));
            // Only the folder's own files, by their plain names.
            bool inside = path.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal);
            if (c.Request.HttpMethod != "GET" || !inside || !File.Exists(path))
            {
                c.Response.StatusCode = 404;
                Console.WriteLine("[UPDATE STAND-IN] " + c.Request.HttpMethod + " /" + name + " -> 404");
                return;
            }
            byte[] body = File.ReadAllBytes(path);
            c.Response.StatusCode = 200;
            c.Response.ContentType = path.EndsWith(".json", StringComparison.Ordinal) ? "application/json" : "application/octet-stream";
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            Console.WriteLine("[UPDATE STAND-IN] GET /" + name + " -> " + body.Length + " bytes");
        }

        public void Dispose()
        {
            try { _http.Stop(); _http.Close(); } catch (Exception) { }
        }
    }
}

// STAND-IN for the game's update portal, which can't be had here (see Portal.cs). Serves a folder on
// 127.0.0.1; the game is pointed at it with the setting BUDDIES_UPDATE_PORTAL=http://127.0.0.1:PORT.
//   dotnet run --project stubs/UpdateServer -- [--port 8791] [--folder stubs/UpdateServer/portal]
using System;
using System.IO;
using System.Threading;

namespace UpdateServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8791;
            string folder = Path.Combine(AppContext.BaseDirectory, "portal");
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--folder") folder = args[++i];
            }
            if (!Directory.Exists(folder)) { Console.Error.WriteLine("no folder " + folder); return 2; }
            using (var p = new Portal(folder))
            {
                p.Start(port);
                Console.WriteLine("[UPDATE STAND-IN] serving " + Path.GetFullPath(folder) + " on http://127.0.0.1:" + port + "/");
                var done = new ManualResetEventSlim();
                Console.CancelKeyPress += (o, e) => { e.Cancel = true; done.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (o, e) => done.Set();
                done.Wait();
            }
            return 0;
        }
    }
}

// STAND-IN for the game's account server, "the Nexus" (GoTrue-style sign-in plus the account's
// REST calls), which can't be had here. A small HTTP server on 127.0.0.1 with its own accounts
// and account state kept in a folder it is given: passwords are checked (salted PBKDF2), tokens
// expire and rotate, bits and items live in a ledger per account (the game's own offline archive
// rules run on the server's side), lives, capsules, listings, claims, battles and rooms are real
// records. What the real server does with a fight referee it has no stand-in for, it answers as
// a referee that is away (the client keeps the settle and sends it again).
//
//   dotnet run --project stubs/NexusServer -- --urls http://127.0.0.1:54321 --data .nexus [--key local-anon-key]
using System;
using System.IO;
using System.Threading;

namespace NexusServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string url = "http://127.0.0.1:54321", data = ".nexus", key = "local-anon-key";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--urls") url = args[++i];
                else if (args[i] == "--data") data = args[++i];
                else if (args[i] == "--key") key = args[++i];
            }
            var u = new Uri(url);
            if (!u.IsLoopback) { Console.Error.WriteLine("the stand-in listens on this machine only (127.0.0.1)"); return 2; }
            using (var s = new StandIn(Path.GetFullPath(data), key))
            {
                s.Start(u.Port);
                Console.WriteLine("[NEXUS STAND-IN] listening on http://127.0.0.1:" + u.Port + "/ (data " + Path.GetFullPath(data) + ", key " + key + ")");
                var done = new ManualResetEventSlim();
                Console.CancelKeyPress += (o, e) => { e.Cancel = true; done.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (o, e) => done.Set();
                done.Wait();
            }
            return 0;
        }
    }
}

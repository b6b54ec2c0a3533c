using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Buddies.Lab
{
    /// <summary>
    /// The python to run the lab's tools with, found on a PATH value: python.exe, else the py.exe
    /// launcher (run as "py -3"), else a python3 / python of a POSIX PATH. Entries are trimmed and
    /// quote-stripped; one bad entry is skipped.
    /// </summary>
    internal static class Pythons
    {
        public static bool Find(string path, out string exe, out string prefix)
        {
            exe = null;
            prefix = "";
            var dirs = new List<string>();
            foreach (string raw in (path ?? "").Split(';', Path.PathSeparator))
            {
                string d = raw.Trim().Trim('"');
                if (d.Length > 0) dirs.Add(d);
            }
            foreach (var name in new[] { "python.exe", "py.exe", "python3", "python" })
                foreach (string d in dirs)
                {
                    try
                    {
                        string p = Path.Combine(d, name);
                        if (!File.Exists(p)) continue;
                        exe = p;
                        prefix = name == "py.exe" ? "-3 " : "";
                        return true;
                    }
                    catch { }
                }
            return false;
        }
    }

    /// <summary>A process started to outlive the lab (the STYLE LAB rebuild waits for the lab to close).</summary>
    internal static class Detached
    {
        public static bool Start(string exe, string args, string workDir, out int pid, out string why)
        {
            pid = 0;
            why = null;
            try
            {
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
                if (!string.IsNullOrEmpty(workDir) && Directory.Exists(workDir)) psi.WorkingDirectory = workDir;
                var p = Process.Start(psi);
                if (p == null) { why = "it did not start"; return false; }
                pid = p.Id;
                return true;
            }
            catch (Exception e) { why = BuildRunner.Ascii(e.Message); return false; }
        }
    }

    /// <summary>
    /// Which process runs under which: one snapshot of every process with its parent, read from the
    /// system's process table (/proc here), and the whole tree under a pid.
    /// </summary>
    internal static class ProcTree
    {
        internal struct Info { public int Parent; public string Name; }

        public static Dictionary<int, Info> Snapshot()
        {
            var snap = new Dictionary<int, Info>();
            if (!Directory.Exists("/proc")) return snap;
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), NumberStyles.None, CultureInfo.InvariantCulture, out pid)) continue;
                try
                {
                    // "pid (name) state ppid ...": the name may hold spaces, so read after its last ')'.
                    string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    int open = stat.IndexOf('('), close = stat.LastIndexOf(')');
                    string[] rest = stat.Substring(close + 2).Split(' ');
                    snap[pid] = new Info { Parent = int.Parse(rest[1], CultureInfo.InvariantCulture), Name = stat.Substring(open + 1, close - open - 1) };
                }
                catch { /* gone while read */ }
            }
            return snap;
        }

        /// <summary>Every process below the pid, nearest first.</summary>
        public static List<int> Descendants(Dictionary<int, Info> snap, int pid)
        {
            var found = new List<int>();
            var seen = new HashSet<int> { pid };
            for (int at = -1; at < found.Count; at++)
            {
                int parent = at < 0 ? pid : found[at];
                foreach (var kv in snap)
                    if (kv.Value.Parent == parent && seen.Add(kv.Key)) found.Add(kv.Key);
            }
            return found;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Buddies.Lab
{
    /// <summary>
    /// Talking to the phone from the bench: push a preview file to the
    /// game's preview folder, or clear the preview. Deleting the file is
    /// the clear.
    /// </summary>
    internal sealed class LabAdb
    {
        /// <summary>The game's package.</summary>
        public const string Package = "com.archive.pixels";

        /// <summary>The on-phone preview folder.</summary>
        public const string Folder = "/sdcard/Android/data/" + Package + "/files/preset-preview";

        /// <summary>The Unity 6000.3.24f1 SDK's adb -- the fallback when
        /// no adb is on PATH.</summary>
        private const string SdkAdb = @"D:\Unity\Editors\6000.3.24f1\Editor\Data\PlaybackEngines\AndroidPlayer\SDK\platform-tools\adb.exe";

        private readonly object _lock = new object();
        private readonly List<string> _log = new List<string>();
        private string _line = "phone: nothing sent yet";
        private bool _busy;
        private bool _warn;

        public bool Busy { get { lock (_lock) { return _busy; } } }
        public string Line { get { lock (_lock) { return _line; } } }
        public bool Warn { get { lock (_lock) { return _warn; } } }
        public string[] Log() { lock (_lock) { return _log.ToArray(); } }

        /// <summary>adb.exe: the PATH entries are trimmed, quote-stripped
        /// and probed one at a time (one malformed entry is skipped, not a
        /// crash), then the SDK's platform-tools. Null when neither has
        /// it.</summary>
        public static string Find()
        {
            // The PATH value is split on ';' only, so this search is for Windows-style PATH
            // strings, and an unset PATH leaves just the SDK fallback.
            foreach (string raw in (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(';'))
            {
                try
                {
                    // Quoted PATH entries are legal on Windows; without the trim the quotes would
                    // reach Path.Combine and the probe would miss the file.
                    string dir = raw.Trim().Trim('"');
                    if (dir.Length == 0) continue;
                    string path = Path.Combine(dir, "adb.exe");
                    if (File.Exists(path)) return path;
                }
                catch { /* one bad PATH entry never kills the search */ }
            }
            // ADB_EXE points the SDK's adb at this machine's.
            string sdk = LabPaths.Setting("ADB_EXE", SdkAdb);
            return File.Exists(sdk) ? sdk : null;
        }

        /// <summary>Push a compiled preview file: <c>adb push</c> into the
        /// game's folder, named after its kind. One adb step at a
        /// time.</summary>
        public void Push(string file, string kind, string name)
        {
            Start("PREVIEW ON PHONE '" + name + "'", delegate()
            {
                // The kind becomes part of the remote file name and the shell line, so it is
                // checked before adb is even looked for.
                if (!SafeName(kind))
                {
                    Done("PREVIEW FAILED: not a plain preview kind '" + kind + "'", true);
                    return;
                }
                string adb, serial;
                if (!Ready(out adb, out serial)) return;
                string o;
                int r1 = Run(adb, "-s " + serial
                    + " shell mkdir -p " + Folder, 20000, out o);
                if (r1 != 0)
                {
                    Done("PREVIEW FAILED: could not make the preview folder"
                        + " on the phone -- " + Tail(o), true);
                    return;
                }
                int r = Run(adb, "-s " + serial + " push \"" + file + "\" "
                    + Folder + "/" + kind + ".json", 45000, out o);
                if (r != 0) { Done("PREVIEW FAILED: adb push -- " + Tail(o), true); return; }
                Done("PREVIEW ON PHONE: '" + name + "' is on the phone -- open"
                    + " any screen on the phone: an amber PREVIEW " + kind + " " + name
                    + " -- NOT BAKED pill shows it (a DEV build only)", false);
            });
        }

        /// <summary>Preview THE VALE on the phone: push the edited layout
        /// (+ the kit family's glb) to the preview folder, then restart the
        /// game so it opens the preview (<c>-open-vale
        /// -vale-preview</c>).</summary>
        public void PreviewVale(string layoutFile, string name, string kitFile, string kitId)
        {
            Start("PREVIEW THE VALE '" + name + "'", delegate()
            {
                // The kit id is checked only when a kit file is sent; with a null kitFile, kitId
                // is never used.
                if (kitFile != null && !SafeName(kitId))
                {
                    Done("PREVIEW FAILED: not a plain kit id '" + kitId + "'", true);
                    return;
                }
                string adb, serial;
                if (!Ready(out adb, out serial)) return;
                // no preview while the phone is in a call
                string tel;
                // A failed dumpsys run does not block the preview; only a readable non-zero call
                // state does.
                if (Run(adb, "-s " + serial + " shell dumpsys telephony.registry",
                        20000, out tel) == 0 && InCall(tel))
                {
                    Done("the phone is in a call -- the preview waits"
                        + " (try again after the call)", true);
                    return;
                }
                string o;
                if (Run(adb, "-s " + serial + " shell mkdir -p " + Folder,
                        20000, out o) != 0)
                {
                    Done("PREVIEW FAILED: could not make the preview folder"
                        + " on the phone -- " + Tail(o), true);
                    return;
                }
                if (Run(adb, "-s " + serial + " push \"" + layoutFile + "\" "
                        + Folder + "/layout.json", 45000, out o) != 0)
                {
                    Done("PREVIEW FAILED: adb push -- " + Tail(o), true);
                    return;
                }
                if (kitFile != null && Run(adb, "-s " + serial + " push \"" + kitFile + "\" "
                        + Folder + "/kit-" + kitId + ".glb", 60000, out o) != 0)
                {
                    Done("PREVIEW FAILED: the kit family's push -- " + Tail(o), true);
                    return;
                }
                // HOME goes first and the 2.5 s sleep follows, so the game can save before
                // force-stop ends it; without the pause the save could be cut off.
                Say("closing the game on the phone (it saves first) ...");
                Run(adb, "-s " + serial + " shell input keyevent KEYCODE_HOME", 15000, out o);
                System.Threading.Thread.Sleep(2500);
                Run(adb, "-s " + serial + " shell am force-stop com.archive.pixels", 15000, out o);
                System.Threading.Thread.Sleep(600);
                // The whole am command is quoted once so the phone's shell gets the -e unity
                // argument, with its spaces, as one single-quoted string.
                if (Run(adb, "-s " + serial + " shell \"am start -n com.archive.pixels/"
                        + "com.unity3d.player.UnityPlayerGameActivity -e unity"
                        + " '-nexus-local -open-vale -vale-preview'\"", 20000, out o) != 0)
                {
                    Done("PREVIEW FAILED: the game did not start -- " + Tail(o), true);
                    return;
                }
                Done("PREVIEW ON PHONE: the phone opens a TEST vale with '" + name
                    + "' and four test buddies (amber NOT BAKED pill). Your own"
                    + " vale is untouched. CLEAR PREVIEW ends it.", false);
            });
        }

        /// <summary>An active call on the phone: telephony's
        /// <c>mCallState</c> is non-zero while one is up (0 = idle,
        /// 1 = ringing, 2 = off-hook). Several lines may be printed -- any
        /// non-zero counts. dumpsys absent or in another shape reads as
        /// "not in a call".</summary>
        internal static bool InCall(string dumpsys)
        {
            if (string.IsNullOrEmpty(dumpsys)) return false;
            // The step of 11 is the length of "mCallState=", so each pass resumes past the match
            // and cannot loop on the same one.
            for (int i = 0; (i = dumpsys.IndexOf("mCallState=", i,
                    StringComparison.Ordinal)) >= 0; i += 11)
            {
                int at = i + 11;
                // Only the first digit after '=' is read: "mCallState=2" gives true and
                // "mCallState=0" gives false. A key at the very end of the text is skipped.
                if (at < dumpsys.Length && dumpsys[at] != '0') return true;
            }
            return false;
        }

        /// <summary>Clear the preview: remove the file, so the game
        /// runs its baked source again.</summary>
        public void Clear(string kind)
        {
            Start("CLEAR PREVIEW " + kind, delegate()
            {
                if (!SafeName(kind))
                {
                    Done("CLEAR FAILED: not a plain preview kind '" + kind + "'", true);
                    return;
                }
                string adb, serial;
                if (!Ready(out adb, out serial)) return;
                string o;
                if (Run(adb, "-s " + serial + " shell rm -f " + Folder + "/" + kind + ".json", 20000, out o) != 0)
                {
                    Done("CLEAR FAILED: " + Tail(o), true);
                    return;
                }
                Done("PREVIEW CLEARED: the phone runs its baked " + kind
                    + " again from the next screen it opens", false);
            });
        }

        // --- worker -----------------------------------------------------

        private void Start(string what, Action work)
        {
            // Only one job runs at a time. A second request while one is busy is dropped, not
            // queued: the line turns into a warning and no thread starts.
            lock (_lock)
            {
                if (_busy)
                {
                    _line = "phone: busy -- wait for the last adb step";
                    _warn = true;
                    return;
                }
                // The busy flag is set while the lock is held, so two callers can never both start
                // a worker.
                _busy = true; _warn = false; _line = what + " ..."; Add("> " + what);
            }
            new System.Threading.Thread(delegate()
            {
                // Any exception becomes a warning line, and the finally clears busy, so a crash in
                // a step can never leave the tool stuck busy.
                try { work(); }
                catch (Exception e) { Done("adb failed: " + e.Message, true); }
                finally { lock (_lock) { _busy = false; } }
            }) { IsBackground = true, Name = "lab-adb" }.Start();
        }

        private void Say(string s) { lock (_lock) { _line = s; Add("  " + s); } }

        private void Done(string s, bool warn)
        {
            lock (_lock) { _line = s; _warn = warn; Add((warn ? "! " : "= ") + s); }
            // The disk log is written outside the lock, so a slow write does not hold up readers
            // of Busy, Line or Log.
            LabDisk.Info("[LAB] phone: " + LabText.Ascii(s));
        }

        /// <summary>A name that goes into an adb path or shell line:
        /// letters, digits, '-', '_' and '.' only.</summary>
        private static bool SafeName(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char ch in s)
                if (!(ch < 128 && char.IsLetterOrDigit(ch)) && ch != '-' && ch != '_' && ch != '.') return false;
            return true;
        }

        /// <summary>Find + start + one phone: true with the serial, else
        /// a plain reason (never a bare non-zero exit).</summary>
        private bool Ready(out string adb, out string serial)
        {
            serial = null;
            adb = Find();
            if (adb == null)
            {
                Done("adb not found (not on PATH and not at " + SdkAdb
                    + ") -- install the Android platform-tools", true);
                return false;
            }
            Say("starting adb ...");
            // The server is started on its own, with its result ignored, so the daemon's startup
            // text does not mix into the devices output parsed below.
            RunDetached(adb, "start-server", 20000);
            string o;
            if (Run(adb, "devices", 20000, out o) != 0)
            {
                Done("adb devices failed -- " + Tail(o), true);
                return false;
            }
            List<string> ready; int unauth, offline;
            ParseDevices(o, out ready, out unauth, out offline);
            // Exactly one ready device is required, because every later step targets it with -s
            // serial.
            if (ready.Count == 1) { serial = ready[0]; Say("phone found (" + serial + ")"); return true; }
            if (ready.Count > 1)
            {
                Done(ready.Count + " phones / devices are attached -- unplug"
                    + " all but the phone, then try again", true);
                return false;
            }
            // With no ready device, unauthorized is reported before offline; an empty list or "no
            // permissions" counts as offline or as not found.
            if (unauth > 0)
            {
                Done("the phone asks to allow USB debugging -- accept it on"
                    + " the phone, then try again", true);
                return false;
            }
            Done(offline > 0
                ? "the phone is attached but offline -- replug the USB cable"
                : "no phone found -- plug the phone in with USB debugging on", true);
            return false;
        }

        /// <summary>adb devices parsed: the serial lists by state.</summary>
        internal static void ParseDevices(string output, out List<string> ready,
            out int unauth, out int offline)
        {
            ready = new List<string>(); unauth = 0; offline = 0;
            foreach (string line in (output ?? "").Split('\n'))
            {
                string t = line.Trim();
                // The header line and the "* daemon ..." lines are skipped; any state other than
                // device or unauthorized counts as offline.
                if (t.Length == 0 || t.StartsWith("List of devices", StringComparison.Ordinal)
                    || t.StartsWith("*", StringComparison.Ordinal)) continue;
                string[] f = t.Split(new char[] { '\t', ' ' },
                    StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 2) continue;
                if (f[1] == "device") ready.Add(f[0]);
                else if (f[1] == "unauthorized") unauth++;
                else offline++;
            }
        }

        /// <summary>
        /// The log keeps only the last 14 lines, oldest dropped first, and every line is passed
        /// through LabText.Ascii.
        /// </summary>
        private void Add(string s) { _log.Add(LabText.Ascii(s)); while (_log.Count > 14) _log.RemoveAt(0); }

        private static string Tail(string o)
        {
            o = (o ?? "").Trim().Replace("\r", "").Replace('\n', ' ');
            // The last 160 characters are kept, since adb puts the error at the end. Empty output
            // shows "(no output)" instead of a blank.
            return o.Length > 160 ? o.Substring(o.Length - 160) : (o.Length > 0 ? o : "(no output)");
        }

        /// <summary>Run a process, both pipes drained at once (a full
        /// pipe must never wedge the wait), with a time limit: exit code,
        /// or -1 after a kill.</summary>
        internal static int Run(string exe, string args, int timeoutMs, out string output)
        {
            StringBuilder sb = new StringBuilder();
            // The events mark the null Data callback, meaning each pipe has closed, so no output
            // is lost after the process exits.
            System.Threading.ManualResetEvent outDone = new System.Threading.ManualResetEvent(false);
            System.Threading.ManualResetEvent errDone = new System.Threading.ManualResetEvent(false);
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = new Process())
            {
                p.StartInfo = psi;
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
                {
                    // Both handlers append to one builder from pool threads, so stdout and stderr
                    // lines interleave in arrival order under the lock.
                    if (e.Data == null) outDone.Set(); else lock (sb) { sb.AppendLine(e.Data); }
                };
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                {
                    if (e.Data == null) errDone.Set(); else lock (sb) { sb.AppendLine(e.Data); }
                };
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // When the time runs out the process is killed and -1 is returned with the output
                // so far. A timeout of 20000 reads as "(timed out after 20 s)".
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { }
                    lock (sb) { output = sb.ToString() + " (timed out after " + (timeoutMs / 1000) + " s)"; }
                    return -1;
                }
                // WaitForExit with a timeout may return before the async reads finish, so each
                // pipe gets up to 1.5 s to flush.
                outDone.WaitOne(1500); errDone.WaitOne(1500);
                lock (sb) { output = sb.ToString(); }
                return p.ExitCode;
            }
        }

        /// <summary>Run and never mind the result: wait up to the time
        /// limit, kill on timeout -- the next real step tells the truth
        /// either way.</summary>
        private static void RunDetached(string exe, string args, int timeoutMs)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi))
                {
                    // Process.Start can return null; the timeout kill keeps a hung start-server
                    // from stalling the worker.
                    if (p != null && !p.WaitForExit(timeoutMs))
                        try { p.Kill(); } catch { }
                }
            }
            catch { }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Buddies.Lab
{
    // Runs ONE tooling command as a child process and writes what it does into a
    // job that the window re-reads many times a second. At most one job runs at a
    // time.
    internal static class BuildRunner
    {
        public const int CodeTimeout = -1001;
        public const int CodeCancel = -1002;
        public const int CodeStart = -1003;

        public const int TailLines = 12;
        public const int TailEveryMs = 500;

        // The stage names the pipeline scripts were written to print. Keep these
        // exactly as the scripts print them -- the rows, the record and the
        // trouble-shooter all key off the same words.
        public const string StagePins = "pins";
        public const string StageUnity = "Unity";
        public const string StageManifest = "manifest";
        public const string StageSign = "sign";
        public const string StageGate = "release gate";
        public const string StagePortal = "portal";
        public const string StageGates = "gates";
        public const string StageInstall = "install";
        public const string StageScript = "script";

        private static readonly object _slot = new object();
        private static BuildJob _running;

        // When the top process of a tree has been ended, this is handed the top's
        // pid and the pids of the processes that were running below it just before.
        // Only the ids -- never a process handle.
        //
        // Called on the thread that ends the tree, before the rest of the walk.
        internal static volatile Action<int, int[]> TopEnded;

        public static bool TryStart(BuildJob j, out string why)
        {
            lock (_slot)
            {
                BuildJob busy = _running;
                // A finished job still held in the slot does not block a new one; it is simply
                // replaced.
                if (busy != null && !busy.Done)
                {
                    why = busy.Title + " is running -- one job at a time";
                    return false;
                }
                _running = j;
            }
            why = null;
            // The thread starts only after the slot is taken, so two callers can never both start
            // a job.
            j.StartLocal = DateTime.Now;
            Thread t = new Thread(() => Work(j));
            t.IsBackground = true; // a reload of the window must not leave a job
            t.Name = "lab-build";  // holding Unity open
            t.Start();
            return true;
        }

        public static void Cancel(BuildJob j)
        {
            if (j != null) j.CancelFlag = true;
        }

        // Stop a job NOW: set the cancel flag and take the child's whole tree out
        // directly, instead of waiting for the runner's next look at the flag.
        public static void CancelNow(BuildJob j, int waitMs)
        {
            // Without a pid (not started yet, or already over) only the flag is set, and the
            // runner's loop acts on it.
            if (j == null || j.Done) return;
            j.CancelFlag = true;
            int pid = j.Pid;
            if (pid <= 0) return;
            string ignore;
            KillTree(pid, waitMs, out ignore);
        }

        internal static void Work(BuildJob j)
        {
            j.Clock.Start();
            int code = CodeStart;
            try
            {
                code = Exec(j);
            }
            catch (Exception e)
            {
                Feed(j, "! the build runner failed: " + e.GetType().Name + ": " + e.Message, true);
                code = CodeStart;
            }
            finally
            {
                j.Clock.Stop();
                j.ExitCode = code;
                // Cancelled and TimedOut are set before Done, so a reader that sees Done also sees
                // them.
                if (code == CodeCancel) j.Cancelled = true;
                if (code == CodeTimeout) j.TimedOut = true;

                // One last look at the log, so the record is built from the end of
                // it rather than from whatever came back last in the poll.
                try { Tail(j); } catch { }

                try
                {
                    j.Record = MakeRecord(j, code);
                }
                catch (Exception e)
                {
                    j.Record = new BuildRecord { Kind = j.Kind, Flavour = j.Flavour, Tag = j.Tag,
                        Time = j.StartLocal.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        Result = "FAILED", Stage = "the record: " + Ascii(e.Message), Exit = code };
                }

                // Done is set only after the record exists, and the slot is cleared after that,
                // and only if no newer job has taken it.
                j.Done = true;
                lock (_slot)
                {
                    if (ReferenceEquals(_running, j)) _running = null;
                }
            }
        }

        /// <summary>
        /// Returns the child's exit code, or CodeCancel, CodeTimeout or CodeStart; the int.MinValue
        /// sentinel never escapes, because every loop branch that ends the wait and the catch all
        /// set exit.
        /// </summary>
        private static int Exec(BuildJob j)
        {
            ManualResetEvent outDone = new ManualResetEvent(false);
            ManualResetEvent errDone = new ManualResetEvent(false);

            ProcessStartInfo psi = new ProcessStartInfo(j.Exe, j.Args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardInput = true; // closed right away -- a prompt cannot hang the window
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            try
            {
                if (!string.IsNullOrEmpty(j.WorkDir) && System.IO.Directory.Exists(j.WorkDir))
                    psi.WorkingDirectory = j.WorkDir;
            }
            catch { }
            foreach (KeyValuePair<string, string> kv in j.Env)
                psi.EnvironmentVariables[kv.Key] = kv.Value;

            // int.MinValue means "still running". A child that really exits with int.MinValue
            // would keep the loop spinning, but the process is gone by then, so the next
            // WaitForExit sets it again.
            int exit = int.MinValue;
            Process p = null;
            Stopwatch runFor = Stopwatch.StartNew();
            long lastTail = 0;
            try
            {
                p = new Process();
                p.StartInfo = psi;
                p.OutputDataReceived += (s, e) => { if (e.Data == null) outDone.Set(); else Feed(j, e.Data, false); };
                p.ErrorDataReceived += (s, e) => { if (e.Data == null) errDone.Set(); else Feed(j, e.Data, true); };
                p.Start();
                j.Pid = p.Id;
                try { p.StandardInput.Close(); } catch { }
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                while (exit == int.MinValue)
                {
                    // A short 30 ms wait keeps the cancel flag, the timeout and the log tail all
                    // checked several times a second.
                    if (p.WaitForExit(30))
                    {
                        // Let the readers finish delivering what the process wrote
                        // before it exited -- otherwise the last words are missed.
                        outDone.WaitOne(1500);
                        errDone.WaitOne(1500);
                        // A cancel that lands just as the process exits on its own still counts as
                        // a cancel, so the record says CANCELLED rather than the child's code.
                        exit = j.CancelFlag ? CodeCancel : p.ExitCode;
                    }
                    else if (j.CancelFlag)
                    {
                        string how;
                        StopTree(p, out how);
                        exit = CodeCancel;
                        // The wait is shorter than after a normal exit: the tree has just been
                        // killed, and the output may never close cleanly.
                        outDone.WaitOne(TailEveryMs);
                        errDone.WaitOne(TailEveryMs);
                        Feed(j, "! CANCELLED -- the top process first, then the whole tree below it (" + how + ")", true);
                    }
                    else if (runFor.ElapsedMilliseconds > j.TimeoutMs)
                    {
                        string how;
                        StopTree(p, out how);
                        exit = CodeTimeout;
                        outDone.WaitOne(TailEveryMs);
                        errDone.WaitOne(TailEveryMs);
                        Feed(j, "! TIMED OUT after " + Clock(j.TimeoutMs) +
                            " -- the top process first, then the whole tree below it (" + how + ")", true);
                    }

                    // Unity's log is re-read at most once per TailEveryMs, measured on the same
                    // clock as the timeout, whatever branch ran above.
                    if (runFor.ElapsedMilliseconds - lastTail >= TailEveryMs)
                    {
                        lastTail = runFor.ElapsedMilliseconds;
                        try { Tail(j); } catch { }
                    }
                }
            }
            catch (Exception e)
            {
                exit = CodeStart;
                // A Windows path inside .NET's message can carry a NUL; the Mono
                // string marshaller rejects those on the way back out.
                string why = e.Message ?? "";
                // Everything from the first NUL on is dropped, so the message can be passed on as
                // one safe piece.
                int nul = why.IndexOf('\0');
                if (nul >= 0) why = why.Substring(0, nul);
                Feed(j, "! could not run " + j.Exe + ": " + why.Trim(), true);
            }
            finally
            {
                // Pid goes back to zero before the handle is disposed, so CancelNow finds no pid
                // to kill once this run is over.
                j.Pid = 0;
                if (p != null) try { p.Dispose(); } catch { }
            }
            return exit;
        }

        // Take the whole tree down from the top (EndTree), then make sure the top
        // process itself is gone and wait a moment for it to be over.
        private static void StopTree(Process p, out string how)
        {
            how = "";
            try
            {
                if (!p.HasExited) EndTree(p.Id, p, 15000, out how);
            }
            catch (Exception e) { how = "stop failed: " + Ascii(e.Message); }
            try
            {
                if (!p.HasExited) p.Kill();
            }
            catch { }
            // Wait for the process itself to be over, so the record below
            // describes this run and not the next one.
            try
            {
                Stopwatch w = Stopwatch.StartNew();
                while (!p.HasExited && w.ElapsedMilliseconds < 5000) System.Threading.Thread.Sleep(2);
            }
            catch { }
            if (how.Length == 0) how = "the top process had just ended";
        }

        // Take a process tree down from the top and give it a moment to be over.
        // Returns true when nothing from the tree was still there when it was
        // measured.
        public static bool KillTree(int pid, int waitMs, out string output)
        {
            return EndTree(pid, null, waitMs, out output);
        }

        // One pass at ending a tree, verified by what is there afterwards rather
        // than by what was asked for.
        internal static bool EndTree(int topPid, Process top, int waitMs, out string trace)
        {
            StringBuilder how = new StringBuilder();

            // What is under the top RIGHT NOW. It has to be read first: once the
            // top is gone, its children no longer show it as their parent.
            HashSet<int> tree = new HashSet<int> { topPid };
            int[] beforeTop;
            // The snapshot has to come before the top is ended, or the children could no longer be
            // traced to it. If it fails, the walk starts with no known children and relies on the
            // rounds below.
            try { beforeTop = ProcTree.Descendants(ProcTree.Snapshot(), topPid).ToArray(); }
            catch { beforeTop = new int[0]; }

            // The top gets its own 5 s wait; the children below are only asked to die, and are
            // measured together later.
            bool topDead = EndOne(topPid, top, 5000);
            how.Append("top ").Append(topPid).Append(topDead ? " ended first" : " NOT ENDED");

            // Tell the listener now, before the rest of the walk.
            Action<int, int[]> told = TopEnded;
            // The delegate is copied to a local first, so a listener cleared on another thread
            // between the check and the call cannot cause a null call.
            if (told != null)
            {
                try { told(topPid, beforeTop); } catch { }
            }
            // Each child is added to the tree before it is ended, so the rounds below treat its
            // own children as part of the tree.
            foreach (int pid in beforeTop) { tree.Add(pid); EndOne(pid, null, 0); }
            how.Append("; below ").Append(beforeTop.Length);

            // Then down through whatever is under those, for processes started
            // after the first snapshot. The rounds are bounded.
            int outerSelf = 0, extra = 0;
            try { outerSelf = Process.GetCurrentProcess().Id; } catch { } // never ask for ourselves
            // Each round picks up processes whose parent is already in the tree, so a grandchild
            // started late is found one round after its parent. Six rounds bound the walk even if
            // the tree keeps spawning.
            for (int round = 0; round < 6; round++)
            {
                Dictionary<int, ProcTree.Info> snap;
                try { snap = ProcTree.Snapshot(); } catch { break; }
                List<int> fresh = new List<int>();
                foreach (KeyValuePair<int, ProcTree.Info> t in snap)
                {
                    // A pid is taken only once, only when its parent is a known member, and never
                    // when it is this process.
                    if (!tree.Contains(t.Key) && tree.Contains(t.Value.Parent) &&
                        t.Key != outerSelf && t.Key > 4)
                        fresh.Add(t.Key);
                }
                if (fresh.Count == 0) break;
                foreach (int pid in fresh) { tree.Add(pid); EndOne(pid, null, 0); ++extra; }
            }
            if (extra > 0) how.Append("; stragglers ").Append(extra);

            // Measure the whole tree: the top by its own wait above, then every
            // member by itself, against one budget that is spent as it goes.
            Stopwatch measure = Stopwatch.StartNew();
            // One budget covers every member, not each one: with waitMs 500 it is raised to 1000
            // ms, and a member checked at 700 ms gets 300 ms. Once the budget is spent, every
            // later member still gets 1 ms.
            long budget = Math.Max(1000, waitMs);
            int left = 0;
            foreach (int pid in tree)
            {
                // The top is not waited on a second time; the result of EndOne above stands for
                // it.
                if (pid == topPid)
                {
                    if (!topDead) ++left;
                    continue;
                }
                if (!GoneBy(pid, (int)Math.Max(1, budget - measure.ElapsedMilliseconds))) ++left;
            }
            if (left > 0) how.Append("; STILL THERE ").Append(left);

            trace = how.ToString();
            return left == 0;
        }

        // Kill a process and, when waitMs is positive, wait up to that long for it
        // to be over. Falls back to taskkill when .NET's own Kill() throws.
        //
        // Returns whether the process is over (or was never there); with no wait,
        // true once the kill has been asked for.
        static bool EndOne(int pid, Process known, int waitMs)
        {
            Process p = known;
            bool owned = false;
            try
            {
                // Only a handle opened here is disposed; a handle passed in belongs to the caller.
                if (p == null) { p = Process.GetProcessById(pid); owned = true; }
                if (!p.HasExited) p.Kill();
                if (waitMs > 0)
                {
                    Stopwatch w = Stopwatch.StartNew();
                    while (!p.HasExited && w.ElapsedMilliseconds < waitMs) System.Threading.Thread.Sleep(2);
                }
                // With no wait, the kill counts as done as soon as it has been asked for;
                // EndTree's measuring pass checks later whether the process really went.
                return waitMs <= 0 || p.HasExited;
            }
            catch (ArgumentException) { return true; }     // no such process
            catch (InvalidOperationException) { return true; } // exited before Kill could look at it
            catch (Exception)
            {
                return TaskkillOne(pid);
            }
            finally { if (owned && p != null) try { p.Dispose(); } catch { } }
        }

        // Force one process down with taskkill, preferring the copy in the system
        // directory and otherwise finding it through PATH.
        static bool TaskkillOne(int pid)
        {
            string exe = "taskkill.exe";
            try
            {
                string sys = System.IO.Path.Combine(Environment.SystemDirectory, "taskkill.exe");
                if (System.IO.File.Exists(sys)) exe = sys;
            }
            catch { }
            string ignore;
            // taskkill gets a fixed 8 s; any exit code but the two below counts as not ended.
            int code = RunQuick(exe, "/F /PID " + pid.ToString(CultureInfo.InvariantCulture), null, null, 8000, out ignore);
            // 128 is "there is no running instance"; that counts as ended too.
            return code == 0 || code == 128;
        }

        // Wait, at most ms, for one process to be over, through a fresh handle
        // from its pid. A pid that no longer exists counts as over.
        static bool GoneBy(int pid, int ms)
        {
            Process p = null;
            try
            {
                p = Process.GetProcessById(pid);
                // A process already over answers at once; otherwise this waits at least 1 ms, even
                // when the budget is spent.
                return p.HasExited || p.WaitForExit(Math.Max(1, ms));
            }
            catch (ArgumentException) { return true; }     // no such process
            catch (InvalidOperationException) { return true; }
            catch { return false; }
            finally { if (p != null) try { p.Dispose(); } catch { } }
        }

        // One quick command, output captured whole. For the cheap checks the
        // window makes on its own.
        public static int RunQuick(string exe, string args, string workDir,
            IDictionary<string, string> env, int timeoutMs, out string output)
        {
            StringBuilder sb = new StringBuilder();
            ManualResetEvent outDone = new ManualResetEvent(false);
            ManualResetEvent errDone = new ManualResetEvent(false);
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                psi.StandardErrorEncoding = Encoding.UTF8;
                if (!string.IsNullOrEmpty(workDir) && System.IO.Directory.Exists(workDir))
                    psi.WorkingDirectory = workDir;
                if (env != null)
                    foreach (KeyValuePair<string, string> kv in env)
                        psi.EnvironmentVariables[kv.Key] = kv.Value;

                using (Process p = new Process())
                {
                    p.StartInfo = psi;
                    p.OutputDataReceived += (s, e) => { if (e.Data == null) outDone.Set(); else lock (sb) { sb.Append(Ascii(e.Data)).Append('\n'); } };
                    p.ErrorDataReceived += (s, e) => { if (e.Data == null) errDone.Set(); else lock (sb) { sb.Append(Ascii(e.Data)).Append('\n'); } };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // On a timeout, only the top process is killed, not its tree, and the output
                    // so far is still returned.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        lock (sb) { output = sb.ToString() + "(timed out after " + (timeoutMs / 1000) + " s)"; }
                        return -1;
                    }
                    outDone.WaitOne(1500);
                    errDone.WaitOne(1500);
                    lock (sb) { output = sb.ToString(); }
                    return p.ExitCode;
                }
            }
            catch (Exception e)
            {
                lock (sb) { output = sb.ToString() + "could not run " + exe + ": " + Ascii(e.Message); }
                // -2 means the command could not be run at all, while -1 above means it ran past
                // its time.
                return -2;
            }
        }

        internal static void Feed(BuildJob j, string raw, bool err)
        {
            if (raw == null) return;
            string line = Ascii(raw).TrimEnd();
            if (line.Length == 0) return;
            lock (j.Sync)
            {
                j.Lines.Add(line);
                // Only the newest 1500 lines are kept, so a long build cannot grow the list
                // without end. LineVersion still rises each time, which is how the window notices
                // a change.
                if (j.Lines.Count > 1500)
                    j.Lines.RemoveRange(0, j.Lines.Count - 1500);
                j.LineVersion++;
                // Parsing runs inside the same lock, so the stage rows and the lines always change
                // together for a reader.
                Parse(j, line, j.Clock.ElapsedMilliseconds);
            }
        }

        // The pipelines announce themselves with "[NAME] ..." lines, so the rows
        // follow what the work is actually doing rather than a timer. One deliberate
        // exception: the highlighted stage is also read out of Unity's own build
        // log (Tail, UnityHint), which is what names IL2CPP and Gradle.
        private static void Parse(BuildJob j, string line, long now)
        {
            if (Starts(line, "[PRESET]") || Starts(line, "[DEEDS]"))
            {
                Begin(j, StagePins, "", now, false);
                if (Has(line, "REFUSED")) Fail(j);
                return;
            }
            if (Starts(line, "[build] exit="))
            {
                int ex = LeadingInt(line.Substring("[build] exit=".Length));
                BuildStage c0 = Cur(j);
                // An exit line with no open Unity row opens a new one first, so the result always
                // lands on a Unity row and never on the stage before it.
                if (c0 == null || c0.Name != StageUnity || !c0.Running) Begin(j, StageUnity, "", now, true);
                End(j, now, ex != 0);
                return;
            }
            if (Starts(line, "[build] WARNING"))
            {
                j.Note = line;
                return;
            }
            // Demanding " -> " past position 8 keeps a bare "[build] " line, whose arrow would
            // fall inside the prefix, from being read as a log path.
            if (Starts(line, "[build] ") && line.IndexOf(" -> ", StringComparison.Ordinal) > 8)
            {
                // "[build] Buddies.Setup.Build.PlayerAndroid -> C:\...\unity.log"
                string body = line.Substring("[build] ".Length);
                int arrow = body.IndexOf(" -> ", StringComparison.Ordinal);
                j.UnityLog = body.Substring(arrow + 4).Trim();
                // fresh is true, so each Unity method opens its own row even when a Unity row is
                // already running.
                Begin(j, StageUnity, ShortMethod(body.Substring(0, arrow).Trim()), now, true);
                return;
            }
            if (Starts(line, "[MANIFEST]"))
            {
                Begin(j, StageManifest, "", now, false);
                if (Has(line, " FAIL") || Has(line, "REFUSED")) Fail(j);
                return;
            }
            if (Starts(line, "[sign]"))
            {
                Begin(j, StageSign, "", now, false);
                if (Has(line, "REFUSED")) Fail(j);
                return;
            }
            if (Starts(line, "[GATE]"))
            {
                Begin(j, StageGate, "", now, false);
                GateLine(j, line, now);
                return;
            }
            if (Starts(line, "[portal]"))
            {
                Begin(j, StagePortal, "", now, false);
                j.PortalLine = line;
                return;
            }
            if (Starts(line, "[gates]") || Starts(line, "[player] REFUSED"))
            {
                Begin(j, StageGates, "", now, false);
                if (Starts(line, "[gates] RUN "))
                {
                    // "[gates] RUN <name> -- ..." names the gate being run
                    BuildStage g = Cur(j); if (g != null) g.Detail = FirstWord(line.Substring("[gates] RUN ".Length));
                }
                if (Has(line, "REFUSED") || Starts(line, "[gates] FAIL") || Starts(line, "[player] REFUSED")) Fail(j);
                return;
            }
            if (Starts(line, "[install]"))
            {
                Begin(j, StageInstall, "", now, false);
                if (Has(line, "REFUSED") || Has(line, "FAILED") || Starts(line, "[install] FAIL")) Fail(j);
                if (Has(line, "INSTALLED")) j.InstallLine = line;
                return;
            }
            if (Starts(line, "[build_android] FAIL") || Starts(line, "Traceback"))
            {
                j.Note = line;
                // A failure with no stage yet gets a "script" row, so the record has a stage to
                // name; otherwise the current row is marked failed.
                if (Cur(j) == null) Begin(j, StageScript, "", now, false);
                Fail(j);
            }
        }

        private static void GateLine(BuildJob j, string line, long now)
        {
            // "[GATE] C:\...\Buddies-Android.apk -- a player mode build"
            int dash = line.LastIndexOf(" -- ", StringComparison.Ordinal);
            // The path runs from after the prefix up to the last " -- "; a path that itself holds
            // " -- " is still cut at the last one.
            if (line.EndsWith(" mode", StringComparison.Ordinal) && dash > "[GATE] ".Length)
            {
                j.GateApk = line.Substring("[GATE] ".Length, dash - "[GATE] ".Length).Trim();
                return;
            }
            if (Starts(line, "[GATE] the file: "))
            {
                // "[GATE] the file: 263008531 bytes, md5 4aa79..."
                string rest = line.Substring("[GATE] the file: ".Length);
                int sp = rest.IndexOf(' ');
                long b;
                // NumberStyles.None takes digits only: a sign, spaces or separators leave
                // GateBytes as it was.
                if (sp > 0 && long.TryParse(rest.Substring(0, sp), NumberStyles.None, CultureInfo.InvariantCulture, out b)) j.GateBytes = b;
                int m = rest.IndexOf("md5 ", StringComparison.Ordinal);
                // The checksum is the word after "md5 ", with a trailing comma taken off when more
                // text follows it.
                if (m >= 0) j.GateMd5 = FirstWord(rest.Substring(m + 4)).TrimEnd(',');
                return;
            }
            if (Starts(line, "[GATE] FAIL")) { Fail(j); return; }
            if (Starts(line, "[GATE] RELEASE OK")) { End(j, now, false); return; }
            if (Starts(line, "[GATE] REFUSED"))
            {
                Fail(j);
                // REFUSED marks the row failed and closes it too, while FAIL above only marks it
                // and leaves it running.
                End(j, now, true);
                return;
            }
        }

        private static BuildStage Cur(BuildJob j)
        {
            return j.Stages.Count > 0 ? j.Stages[j.Stages.Count - 1] : null;
        }

        private static void Begin(BuildJob j, string name, string detail, long now, bool fresh)
        {
            BuildStage cur = Cur(j);
            // A repeat of the running stage only updates its detail, unless fresh asks for a new
            // row.
            if (cur != null && cur.Running && cur.Name == name && !fresh)
            {
                if (detail.Length > 0) cur.Detail = detail;
                return;
            }
            // The row being left is closed at the same moment the new one starts, so the rows have
            // no gap between them.
            if (cur != null && cur.Running) cur.EndMs = now;
            j.Stages.Add(new BuildStage { Name = name, Detail = detail ?? "", StartMs = now });
            j.StageVersion++;
        }

        private static void End(BuildJob j, long now, bool failed)
        {
            BuildStage cur = Cur(j);
            if (cur == null) return;
            if (cur.Running) cur.EndMs = now;
            if (failed) cur.Failed = true;
            j.StageVersion++;
        }

        private static void Fail(BuildJob j)
        {
            BuildStage cur = Cur(j);
            if (cur != null) { cur.Failed = true; j.StageVersion++; }
        }

        internal static string ShortMethod(string m)
        {
            int dot = (m ?? "").LastIndexOf('.');
            // "Buddies.Setup.Build.PlayerAndroid" gives "PlayerAndroid". A name with no dot, or
            // one ending in a dot, is returned whole, and null gives "".
            return dot >= 0 && dot < m.Length - 1 ? m.Substring(dot + 1) : m ?? "";
        }

        // ------------------------------------------------------------- Unity's log

        private static void Tail(BuildJob j)
        {
            string p;
            // The path is read under the lock, but the file is read outside it, so the window is
            // never kept waiting on disk.
            lock (j.Sync) p = j.UnityLog;
            if (string.IsNullOrEmpty(p)) return;
            string[] t = TailFile(p, TailLines);
            if (t == null) return;
            lock (j.Sync)
            {
                // An unchanged tail bumps no version, so the window does nothing when the log has
                // not moved.
                if (Same(t, j.UnityTail)) return;
                j.UnityTail = t;
                j.TailVersion++;
                BuildStage cur = Cur(j);
                if (cur != null && cur.Running && cur.Name == StageUnity)
                {
                    string hint = UnityHint(t);
                    if (hint != null && hint != cur.Detail)
                    {
                        cur.Detail = hint;
                        j.StageVersion++;
                    }
                }
            }
        }

        // The last <n> lines of a file, without disturbing the writer -- Unity has
        // the log open while it is still writing it.
        internal static string[] TailFile(string path, int n)
        {
            try
            {
                if (!System.IO.File.Exists(path)) return null;
                using (System.IO.FileStream fs = new System.IO.FileStream(path,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read,
                    System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                {
                    long size = fs.Length;
                    // A 200 MB log still reads only 65536 bytes; the last n lines are expected to
                    // fall inside them.
                    long start = Math.Max(0, size - 65536); // only the last 64 KB are read
                    fs.Seek(start, System.IO.SeekOrigin.Begin);
                    byte[] raw = new byte[size - start];
                    int got = 0;
                    while (got < raw.Length)
                    {
                        int r = fs.Read(raw, got, raw.Length - got);
                        if (r <= 0) break;
                        got += r;
                    }
                    string[] all = Encoding.UTF8.GetString(raw, 0, got).Replace("\r", "").Split('\n');
                    // A log bigger than the read that holds it begins part-way through
                    // its lines, so the first entry is only kept when the read reached
                    // the top of the file.
                    List<string> outl = new List<string>(n);
                    for (int i = all.Length - 1; i >= 0 && outl.Count < n; i--)
                    {
                        // When the read starts part-way into the file, its first entry is a
                        // cut-off line, so it is left out.
                        if (i == 0 && start > 0) break;
                        string l = Ascii(all[i]).TrimEnd();
                        // Blank lines are skipped and do not count towards n; each kept line is
                        // cut to 240 characters.
                        if (l.Length > 0) outl.Insert(0, l.Length > 240 ? l.Substring(0, 240) : l);
                    }
                    return outl.ToArray();
                }
            }
            catch { return null; }
        }

        // Name the heavy half of the build from the latest log line that mentions it.
        internal static string UnityHint(string[] tail)
        {
            for (int i = tail.Length - 1; i >= 0; i--)
            {
                string s = tail[i];
                // The newest line wins; where one line names both, IL2CPP is returned.
                if (s.IndexOf("il2cpp", StringComparison.OrdinalIgnoreCase) >= 0) return "IL2CPP";
                if (s.IndexOf("gradle", StringComparison.OrdinalIgnoreCase) >= 0) return "Gradle";
            }
            return null;
        }

        private static bool Same(string[] a, string[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // ---------------------------------------------------------- the record

        internal static BuildRecord MakeRecord(BuildJob j, int code)
        {
            BuildRecord r = new BuildRecord();
            r.Kind = j.Kind;
            r.Flavour = j.Flavour;
            r.Tag = j.Tag;
            r.Exit = code;
            // Seconds are cut down, not rounded: 59 999 ms gives 59.
            r.Secs = (int)(j.Clock.ElapsedMilliseconds / 1000);
            r.Time = j.StartLocal.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            string apkPath;
            lock (j.Sync)
            {
                BuildStage cur = Cur(j);
                // A row still running when the process ends is closed here, and marked failed on
                // any non-zero code.
                if (cur != null && cur.Running)
                {
                    cur.EndMs = j.Clock.ElapsedMilliseconds;
                    if (code != 0) cur.Failed = true;
                    j.StageVersion++;
                }
                r.Log = j.UnityLog;
                r.Result = code == 0 ? "OK" : code == CodeCancel ? "CANCELLED" : code == CodeTimeout ? "TIMED OUT" : "FAILED";
                if (code != 0) r.Stage = FailedStage(j, code);
                // The path the gate printed comes first; ApkGuess is used when the gate named
                // none.
                apkPath = j.GateApk.Length > 0 ? j.GateApk : j.ApkGuess;
            }
            // An install reports the package it was given, whatever the exit code.
            if (j.Kind == StageInstall) r.Apk = j.ApkGuess; // install builds nothing -- the package given
            if (code == 0)
            {
                if (j.Kind == "dev" || j.Kind == "player")
                {
                    try
                    {
                        // When the gate's path is gone, the guessed path is used if that file
                        // exists.
                        if (!System.IO.File.Exists(apkPath) && System.IO.File.Exists(j.ApkGuess)) apkPath = j.ApkGuess;
                        if (System.IO.File.Exists(apkPath))
                        {
                            System.IO.FileInfo fi = new System.IO.FileInfo(apkPath);
                            r.Apk = fi.FullName;
                            r.Bytes = fi.Length;
                            r.Md5 = Md5File(apkPath);
                            r.ApkTime = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        }
                        else r.Apk = apkPath ?? "";
                    }
                    catch (Exception e) { r.Apk = apkPath ?? ""; r.Md5 = ""; Feed(j, "! the APK could not be read for its md5: " + e.Message, true); }
                }
            }
            return r;
        }

        private static string FailedStage(BuildJob j, int code)
        {
            // The first failed row is named, not the last; with none, a start failure is named
            // next, then the last row, then the bare exit code.
            foreach (BuildStage s in j.Stages) if (s.Failed) return s.Name;
            if (code == CodeStart) return "could not start";
            return j.Stages.Count > 0 ? j.Stages[j.Stages.Count - 1].Name : ("exit " + code.ToString(CultureInfo.InvariantCulture));
        }

        public static string Md5File(string path)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                byte[] h = md5.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(32);
                // Lower-case hex, two characters per byte: 32 characters for an MD5.
                foreach (byte b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        public static string Ascii(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            // Tabs become spaces, and anything outside printable ASCII becomes '?', one '?' per
            // UTF-16 unit, so a character outside the BMP gives two.
            foreach (char c in s) sb.Append(c == '\t' ? ' ' : (c >= 0x20 && c < 0x7F ? c : '?'));
            return sb.ToString();
        }

        public static string Clock(long ms)
        {
            long s = Math.Max(0, ms) / 1000;
            // 59 000 ms gives "0:59"; 3 725 000 ms gives "1:02:05". A negative value gives "0:00".
            return s < 3600 ? (s / 60) + ":" + (s % 60).ToString("00", CultureInfo.InvariantCulture)
                            : (s / 3600) + ":" + ((s / 60) % 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (s % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        private static bool Starts(string l, string p) { return l.StartsWith(p, StringComparison.Ordinal); }
        private static bool Has(string l, string p) { return l.IndexOf(p, StringComparison.Ordinal) >= 0; }

        private static string FirstWord(string s)
        {
            s = (s ?? "").TrimStart();
            int sp = s.IndexOf(' ');
            return sp > 0 ? s.Substring(0, sp) : s;
        }

        private static int LeadingInt(string s)
        {
            int i = 0, sign = 1, v = 0;
            if (i < s.Length && s[i] == '-') { sign = -1; i++; }
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') { v = v * 10 + (s[i] - '0'); i++; }
            // "0 ok" gives 0, "-3" gives -3, and text with no digits gives 0, which counts as
            // success at the call above. Very long runs of digits wrap without a check.
            return sign * v;
        }
    }
}

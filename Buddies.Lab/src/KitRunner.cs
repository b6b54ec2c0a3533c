/*
 * Runs one generate job as up to three child-process steps (export, look, vale) on a background
 * thread and streams their output into the shared KitJob. Work checks the inputs, then calls Exec
 * for each step and decides from the exit codes whether to go on. Exec starts the process, sends
 * both output streams through Feed, and polls for exit, cancel or timeout; it returns either the
 * real exit code or one of the negative synthetic codes. Feed sorts each line into fit rows,
 * dropped noise, remembered summary lines, a capped log and an event list. All shared lists are
 * changed under j.Sync, and Done is set last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Buddies.Lab
{
    /// <summary>
    /// The Kits tab's GENERATE runs Blender in the background: export, look sheet and, when asked, the vale sheet.
    /// The work runs on its own background thread; the running Blender child is polled every 120 ms for exit, cancel or timeout.
    /// </summary>
    internal static class KitRunner
    {
        // synthetic results the runner reports itself (not real process exits)
        public const int CodeTimeout = -1001, CodeCancel = -1002, CodeStart = -1003;

        /// <summary>Run one generate job on its own thread.</summary>
        public static void Start(KitJob j)
        {
            // Work's finally block always ends by setting j.Done, so callers watch the job's
            // fields rather than joining this thread.
            new System.Threading.Thread(delegate() { Work(j); }) { IsBackground = true, Name = "lab-kits-generate" }.Start();
        }

        /// <summary>Ask a running job to stop: kill the Blender child.</summary>
        public static void Abort(KitJob j)
        {
            // A null job is ignored.
            if (j == null) { return; }
            // The flag is set before the kill so that when Exec's wait returns for the killed
            // process, it reports CodeCancel instead of the process's own exit code. If no step is
            // running, only the flag is set, and the next step's poll loop kills its process
            // within one 120 ms poll.
            j.CancelFlag = true;
            // Exec sets Proc to null under this same lock before disposing it, so a disposed
            // process is never killed here.
            lock (j.Sync) { if (j.Proc != null) { try { j.Proc.Kill(); } catch { } } }
        }

        internal static void Work(KitJob j)
        {
            // The start time is taken before any step so that Fresh can tell output written in
            // this run from files left by earlier runs.
            j.StartUtc = DateTime.UtcNow;
            j.Clock.Start();
            try
            {
                // Each missing input records a failure and returns; the finally block still
                // deletes the params file and marks the job done.
                if (!File.Exists(j.Exe))
                { AddFail(j, "BLENDER IS NOT INSTALLED at " + j.Exe + " -- install Blender 5.2 there (or set the BLENDER_EXE variable)"); return; }
                if (!File.Exists(j.Script))
                { AddFail(j, "THE GENERATOR IS MISSING: " + j.Script + " (tools\\blender\\kit_family.py in the docs folder)"); return; }
                if (!File.Exists(j.WorkFile))
                { AddFail(j, "the params file was not written: " + j.WorkFile); return; }
                int r;
                if (!j.LookOnly)
                {
                    // In look-only mode the export and vale steps are skipped and only the look
                    // step runs.
                    r = Exec(j, 0, "export", j.Exe, Args(j, "export", j.WorkFile, j.Glb));
                    // On cancel, partial files are removed and no failure text is added; the
                    // finally block reports the cancellation.
                    if (r == CodeCancel) { CleanPartials(j); return; }
                    if (r == 0)
                    {
                        // the params record that goes with the GLB
                        try { File.Copy(j.WorkFile, j.ProvFile, true); }
                        catch (Exception e) { AddFail(j, "the GLB is made but its params record was not written: " + Ascii(e.Message)); }
                        // ExportOk is set even when the params copy failed, because the GLB itself
                        // was produced.
                        j.ExportOk = true;
                    }
                    else
                    {
                        AddFail(j, StepFail(j, "export", r));
                        // Exit 1 counts as a gate failure and still lets the look step run. Any
                        // other nonzero code (2, timeout, could not start) ends the job after
                        // cleanup.
                        j.GateFail = (r == 1);
                        CleanPartials(j);
                        if (r != 1) { return; }                 // a gate fail still runs the look
                    }
                }
                r = Exec(j, 1, "look", j.Exe, Args(j, "look", j.WorkFile, j.Look));
                if (r == CodeCancel) { CleanPartials(j); return; }
                // LookReady depends only on whether a fresh file exists, so a look step that
                // failed can still leave a usable sheet.
                j.LookReady = Fresh(j.Look, j.StartUtc);
                if (j.LookOnly && r == 1) { j.GateFail = true; }   // look mode IS the gate check
                // Any nonzero look code is reported unless export already reported a gate failure
                // and look also returned 1, which would repeat it. Export 1 then look 1 adds
                // nothing more; export 1 then look 2 adds a look failure. In look-only mode, exit
                // 1 is reported.
                if (r != 0 && !(r == 1 && j.GateFail && !j.LookOnly))
                {
                    AddFail(j, StepFail(j, "look", r) + (j.ExportOk ? "\n(the GLB itself is fine)" : ""));
                }
                // Vale runs only in full mode, only after a successful export, and only when it
                // was requested. A gate-failed export leaves ExportOk false and so skips it.
                if (j.LookOnly || !j.ExportOk || !j.WantVale) { return; }
                r = Exec(j, 2, "vale", j.Exe, Args(j, "vale", j.WorkFile, j.Vale));
                if (r == CodeCancel) { CleanPartials(j); return; }
                j.ValeReady = Fresh(j.Vale, j.StartUtc);
                if (r != 0) { AddFail(j, StepFail(j, "vale", r) + "\n(the GLB and the look sheet are fine)"); }
            }
            catch (Exception ex) { AddFail(j, "GENERATE crashed: " + ex.GetType().Name + ": " + Ascii(ex.Message)); }
            finally
            {
                // The params file is deleted after success, failure, cancel or crash alike; errors
                // while deleting are ignored.
                try { if (File.Exists(j.WorkFile)) { File.Delete(j.WorkFile); } } catch { }
                j.Clock.Stop();
                // Step -1 means no step is running.
                j.Step = -1;
                // The outcome comes from CancelFlag, not from the return codes, so an Abort that
                // arrives after the last step still reports the job as cancelled.
                if (j.CancelFlag) { j.Cancelled = true; Event(j, "! GENERATE cancelled"); }
                else { Event(j, j.Fail == null ? "GENERATE finished in " + Secs(j.Clock.ElapsedMilliseconds) : "! GENERATE finished WITH PROBLEMS"); }
                // Done is set after Fail, Cancelled and the final event, so a reader that sees
                // Done sees the finished state.
                j.Done = true;
            }
        }

        /// <summary>
        /// Options before "--" go to the Blender child; the mode, params path, output path and
        /// optional --base after it go to the script. Example: look with p.json and o.png gives
        /// --background --factory-startup --python "s.py" -- look "p.json" "o.png".
        /// </summary>
        internal static string Args(KitJob j, string mode, string paramsFile, string outFile)
        {
            var a = new StringBuilder("--background --factory-startup --python " + Q(j.Script)
                + " -- " + mode + " " + Q(paramsFile) + " " + Q(outFile));
            if (!string.IsNullOrEmpty(j.BaseGlb)) { a.Append(" --base ").Append(Q(j.BaseGlb)); }
            return a.ToString();
        }
        /// <summary>
        /// Quoting keeps a path that contains spaces as a single argument.
        /// </summary>
        private static string Q(string path) { return "\"" + path + "\""; }

        // --- one Blender step -------------------------------------------------------

        internal static int Exec(KitJob j, int step, string name, string exe, string args)
        {
            // Step is the fixed index (0 export, 1 look, 2 vale), while StepNo counts the calls
            // actually made; a look-only job runs step 1 as StepNo 1. Rows is cleared so the fit
            // table only shows the current step.
            j.Step = step; j.StepName = name; j.StepNo++;
            lock (j.Sync) { j.Rows.Clear(); }
            Event(j, "BLENDER " + name + " ...");
            var clock = Stopwatch.StartNew();
            // Each event is signalled when its stream delivers the null end-of-stream line.
            var outDone = new System.Threading.ManualResetEvent(false);
            var errDone = new System.Threading.ManualResetEvent(false);
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            // The output folder is used as the working directory only if it exists; otherwise the
            // current one is inherited.
            try { if (!string.IsNullOrEmpty(j.OutDir) && Directory.Exists(j.OutDir)) { psi.WorkingDirectory = j.OutDir; } } catch { }
            // int.MinValue means "still running"; the loop ends as soon as any branch assigns a
            // code.
            int code = int.MinValue;
            Process p = null;
            try
            {
                p = new Process { StartInfo = psi };
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data == null) { outDone.Set(); } else { Feed(j, e.Data, false); } };
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data == null) { errDone.Set(); } else { Feed(j, e.Data, true); } };
                // The process is published under the lock so Abort can reach it; a kill before
                // Start throws and is swallowed there.
                lock (j.Sync) { j.Proc = p; }
                p.Start();
                // keep the machine responsive while Blender works
                try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                while (code == int.MinValue)
                {
                    if (p.WaitForExit(120))
                    {
                        // When WaitForExit is given a timeout, it can return before the
                        // asynchronous readers finish, so each stream gets up to 1.5 s to deliver
                        // its last lines.
                        outDone.WaitOne(1500); errDone.WaitOne(1500);   // let the trailing lines land
                        // A process that ended because Abort killed it reports CodeCancel, not its
                        // own exit code.
                        code = j.CancelFlag ? CodeCancel : p.ExitCode;
                    }
                    else if (j.CancelFlag) { Kill(p); code = CodeCancel; }
                    else if (clock.ElapsedMilliseconds > j.TimeoutMs) { Kill(p); code = CodeTimeout; }
                }
            }
            catch (Exception ex)
            {
                // A failure to construct or start the process becomes CodeStart. Its message is
                // fed into the log as an error line, so StepFail's tail can show it.
                code = CodeStart;
                string emsg = ex.Message ?? "";
                int nul = emsg.IndexOf('\0');     // Win32Exception text is NUL-terminated: "...FileName.\0".
                if (nul >= 0) { emsg = emsg.Substring(0, nul); }
                Feed(j, "could not run " + exe + ": " + emsg.Trim(), true);
            }
            finally
            {
                // Proc is cleared before Dispose, which keeps Abort away from a disposed object.
                lock (j.Sync) { j.Proc = null; }
                if (p != null) { try { p.Dispose(); } catch { } }
            }
            string secs = Secs(clock.ElapsedMilliseconds);
            // Examples: code 0 gives "export done in 12.3 s", and code 2 gives "! export FAILED
            // (exit 2) in 4.0 s".
            Event(j, (code == 0 ? "" : "! ") + name + (code == 0 ? " done" : code == CodeCancel ? " cancelled" : code == CodeTimeout ? " TIMED OUT" : code == CodeStart ? " could not start" : " FAILED (exit " + code + ")") + " in " + secs);
            return code;
        }

        /// <summary>
        /// The invariant culture keeps a dot as the decimal mark: 12340 ms gives "12.3 s".
        /// </summary>
        internal static string Secs(long ms) { return (ms / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s"; }

        private static void Kill(Process p)
        {
            // Exceptions are swallowed because the process can exit between the HasExited check
            // and Kill. The wait afterwards is capped at 3 s.
            try { if (!p.HasExited) { p.Kill(); } } catch { }
            try { p.WaitForExit(3000); } catch { }
        }

        // --- output feed -------------------------------------------------------------

        internal static void Feed(KitJob j, string raw, bool err)
        {
            if (raw == null) { return; }
            // Tabs and non-ASCII text are flattened first, and trailing spaces are trimmed, so
            // lines that are blank after trimming are dropped.
            string l = Ascii(raw).TrimEnd();
            if (l.Length == 0) { return; }
            // Everything is classified under the lock because the stdout and stderr handlers run
            // on different threads and readers use the same lists.
            lock (j.Sync)
            {
                FitRow r;
                // Fit rows go only into Rows, never into the log.
                if (TryRow(l, out r)) { j.Rows.Add(r); return; }
                if (Noise(l)) { return; }
                // Seen is not cleared between steps, so a header line printed by both export and
                // look is kept once per job. Because TRIS and LARGEST lines are headers, TrisLine
                // and WorstLine keep their first copy, while GlbLine keeps the latest one.
                if (Header(l) && !j.Seen.Add(l)) { return; }        // one copy of a repeated line
                if (l.StartsWith("TRIS ", StringComparison.Ordinal)) { j.TrisLine = l; }
                else if (l.StartsWith("LARGEST FOOTPRINT", StringComparison.Ordinal)) { j.WorstLine = l; }
                else if (l.StartsWith("GLB ", StringComparison.Ordinal)) { j.GlbLine = l; }
                j.Log.Add((err ? "! " : "") + l);
                // When the log reaches 401 lines the oldest 100 are dropped, leaving 301.
                if (j.Log.Count > 400) { j.Log.RemoveRange(0, 100); }
                // LogVersion changes on every added line, so a reader can detect new output
                // without comparing contents.
                j.LogVersion++;
                // Interesting lines become the live status and an event, prefixed with the step
                // name; loud ones also get "! ".
                if (Interesting(l)) { j.Latest = j.StepName + ": " + l; j.Events.Add((Loud(l) ? "! " : "") + j.StepName + ": " + l); }
            }
        }

        private static void Event(KitJob j, string s)
        {
            lock (j.Sync)
            {
                j.Events.Add(s);
                // The event list is trimmed from 201 entries down to 151.
                if (j.Events.Count > 200) { j.Events.RemoveRange(0, 50); }
            }
        }

        /// <summary>One fit row: two leading spaces, then seven fields -- the name, base&gt;family tris, two percentages
        /// (fields 3 and 5) and the verdict OK / FAIL.</summary>
        internal static bool TryRow(string line, out FitRow r)
        {
            r = new FitRow();
            // Example: "  arm 120>96 x 12.5% y 3.0% OK" splits into seven fields and gives
            // TrisBase 120, TrisFam 96, Rxz 12.5, Top 3.0 and Ok true. Fields 2 and 4 are not
            // checked.
            if (line.Length < 20 || line[0] != ' ' || line[1] != ' ' || line[2] == ' ') { return false; }
            string[] f = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length != 7 || (f[6] != "OK" && f[6] != "FAIL")) { return false; }
            int slash = f[1].IndexOf('>');
            // A '>' in first position, or none at all, rejects the row.
            if (slash <= 0) { return false; }
            int tb, tf; double rxz, topv;
            // NumberStyles.None accepts digits only: no sign, spaces or separators.
            if (!int.TryParse(f[1].Substring(0, slash), NumberStyles.None, CultureInfo.InvariantCulture, out tb)) { return false; }
            if (!int.TryParse(f[1].Substring(slash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out tf)) { return false; }
            if (!Pct(f[3], out rxz) || !Pct(f[5], out topv)) { return false; }
            r.Name = f[0]; r.TrisBase = tb; r.TrisFam = tf; r.Rxz = rxz; r.Top = topv; r.Ok = f[6] == "OK";
            return true;
        }

        private static bool Pct(string s, out double v)
        {
            v = 0;
            // At least one character must come before the '%'. The Float style allows a sign, a
            // decimal point and an exponent.
            if (s.Length < 2 || s[s.Length - 1] != '%') { return false; }
            return double.TryParse(s.Substring(0, s.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>Blender's own log lines (timestamped INFO / Blender quit) are noise, not progress.</summary>
        internal static bool Noise(string l)
        {
            // Matches timestamped lines shaped like "12:34:56 | ... INFO ...", with "INFO"
            // searched from index 10 on.
            if (l.Length > 14 && l[2] == ':' && l[5] == ':' && l[8] == ' ' && l[9] == '|' && l.IndexOf("INFO", 10, StringComparison.Ordinal) >= 0) { return true; }
            if (l.StartsWith("INFO ", StringComparison.Ordinal)) { return true; }
            if (l == "Blender quit") { return true; }
            // the fit table's column header line and Blender's timestamped "Saved:" lines
            if (l.Length > 20 && l[0] == ' ' && l[1] == ' ' && l.IndexOf("tris b>f", StringComparison.Ordinal) > 0 && l.TrimStart().StartsWith("piece", StringComparison.Ordinal)) { return true; }
            if (l.Length > 12 && l[2] == ':' && l[0] >= '0' && l[0] <= '9' && l.IndexOf("| Saved: ", StringComparison.Ordinal) > 0) { return true; }
            // Any line that starts with "Blender " followed by a digit is dropped.
            if (l.StartsWith("Blender ", StringComparison.Ordinal) && l.Length > 8 && l[8] >= '0' && l[8] <= '9') { return true; }
            return false;
        }

        /// <summary>Lines printed more than once show once.</summary>
        private static bool Header(string l)
        {
            // Unlike Interesting, the KIT FAMILY and LARGEST prefixes here need a trailing space.
            return l.StartsWith("BASE ", StringComparison.Ordinal) || l.StartsWith("KIT FAMILY ", StringComparison.Ordinal)
                || l.StartsWith("TRIS ", StringComparison.Ordinal) || l.StartsWith("LARGEST ", StringComparison.Ordinal)
                || l.StartsWith("FOOTPRINT FAIL ", StringComparison.Ordinal) || l.StartsWith("BUDGET FAIL ", StringComparison.Ordinal);
        }

        /// <summary>What shows as the live status: the gate's verdict lines, not every filename Blender names.</summary>
        internal static bool Interesting(string l)
        {
            return l.StartsWith("BASE ", StringComparison.Ordinal) || l.StartsWith("KIT FAMILY", StringComparison.Ordinal)
                || l.StartsWith("TRIS ", StringComparison.Ordinal) || l.StartsWith("LARGEST", StringComparison.Ordinal)
                || l.StartsWith("REIMPORT", StringComparison.Ordinal) || l.StartsWith("GAME-READER", StringComparison.Ordinal)
                || l.StartsWith("GLB ", StringComparison.Ordinal) || l.StartsWith("RENDER", StringComparison.Ordinal)
                || l.StartsWith("VALE SHEET", StringComparison.Ordinal) || l.StartsWith("DONE", StringComparison.Ordinal)
                || Loud(l);
        }

        internal static bool Loud(string l)
        {
            // The checks are case-sensitive: "Error" matches but "ERROR" does not.
            return l.IndexOf("FAIL", StringComparison.Ordinal) >= 0 || l.IndexOf("USAGE", StringComparison.Ordinal) >= 0
                || l.IndexOf("Error", StringComparison.Ordinal) >= 0 || l.StartsWith("Traceback", StringComparison.Ordinal);
        }

        // --- bookkeeping --------------------------------------------------------------

        private static void AddFail(KitJob j, string text)
        {
            lock (j.Sync)
            {
                // A null Fail means no problems so far; this is the test Work's finally block
                // uses. Further failures are appended on new lines.
                j.Fail = j.Fail == null ? text : j.Fail + "\n" + text;
                int nl = text.IndexOf('\n');
                // Only the first line goes to the event list; text that starts with a newline is
                // added whole.
                j.Events.Add("! " + (nl > 0 ? text.Substring(0, nl) : text));
            }
        }

        /// <summary>The failure text of one step: why it failed, then the last loud lines of its log.</summary>
        private static string StepFail(KitJob j, string name, int code)
        {
            // The timeout uses integer seconds: 90500 ms shows as "90 s".
            string why = code == CodeTimeout ? "TIMED OUT after " + (j.TimeoutMs / 1000) + " s (Blender was stopped)"
                       : code == CodeStart ? "Blender could not be started"
                       : code == 1 ? "a gate FAILED (exit 1)" : code == 2 ? "the params were refused (exit 2)" : "exit " + code;
            var sb = new StringBuilder("GENERATE " + name.ToUpperInvariant() + " FAILED: " + why);
            foreach (string l in Tail(j, 6)) { sb.Append('\n').Append(l); }
            return sb.ToString();
        }

        private static List<string> Tail(KitJob j, int n)
        {
            lock (j.Sync)
            {
                var outp = new List<string>();
                // The loop scans backward for up to n loud lines and inserts each at the front to
                // keep log order. The log is not cleared between steps, so lines from earlier
                // steps can appear.
                for (int i = j.Log.Count - 1; i >= 0 && outp.Count < n; i--)
                {
                    if (Loud(j.Log[i])) { outp.Insert(0, j.Log[i]); }
                }
                // If no loud lines are found, the last n lines are used instead.
                if (outp.Count == 0)
                {
                    for (int i = Math.Max(0, j.Log.Count - n); i < j.Log.Count; i++) { outp.Add(j.Log[i]); }
                }
                return outp;
            }
        }

        private static bool Fresh(string file, DateTime sinceUtc)
        {
            // A file stamped up to 1 s before StartUtc still counts as fresh; any error reading it
            // counts as not fresh.
            try { return File.Exists(file) && File.GetLastWriteTimeUtc(file) >= sinceUtc.AddSeconds(-1); }
            catch { return false; }
        }

        /// <summary>A step that did not finish leaves its half-written files behind; the last good ones must stay.</summary>
        private static void CleanPartials(KitJob j)
        {
            try
            {
                // Only these five temporary names are deleted, so finished outputs from earlier
                // runs stay. Any exception, for example from a null folder or id, means nothing
                // further is deleted.
                string glb = Path.Combine(j.OutDir, j.Id);
                string[] doomed = new string[] { glb + ".partial.glb", glb + "-vale.base-day.tmp.png", glb + "-vale.fam-day.tmp.png", glb + "-vale.base-night.tmp.png", glb + "-vale.fam-night.tmp.png" };
                foreach (string p in doomed) { if (File.Exists(p)) { File.Delete(p); } }
            }
            catch { }
        }

        /// <summary>Plain printable ASCII only: tabs become spaces, anything else outside the range becomes '?'.</summary>
        internal static string Ascii(string s)
        {
            if (s == null) { return ""; }
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) { sb.Append(c == '\t' ? ' ' : (c >= ' ' && c < 127 ? c : '?')); }
            return sb.ToString();
        }
    }
}

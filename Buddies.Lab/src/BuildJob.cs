/*
 * Holds the state shared between a running build command and the UI that shows it. BuildJob
 * carries the command settings, the output lines, the stage ladder and the last Unity log lines,
 * with Sync guarding the output and stages. BuildStage records one step's start and end times.
 * BuildRecord holds one finished build's parsed fields. Readers go through the Copy methods and
 * Now, which take Sync, so they never iterate a list while another thread is appending to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace Buddies.Lab
{
    // One line in a build's stage ladder for the UI.
    internal sealed class BuildStage
    {
        public string Name = "";
        public string Detail = "";
        public long StartMs;
        /// <summary>
        /// A value of -1 means the stage has not ended yet, and Running tests exactly that, so
        /// setting any non-negative end time closes the stage.
        /// </summary>
        public long EndMs = -1;
        public bool Failed;
        public bool Running { get { return EndMs < 0; } }

        /// <summary>
        /// This is a field-by-field copy, so a snapshot handed out of the lock does not see later
        /// edits to the live stage.
        /// </summary>
        public BuildStage Copy()
        {
            return new BuildStage { Name = Name, Detail = Detail, StartMs = StartMs, EndMs = EndMs, Failed = Failed };
        }
    }

    // One recorded build result parsed into a typed value.
    internal sealed class BuildRecord
    {
        public string Kind = "";
        public string Time = "";
        public string Result = "";
        public string Stage = "";
        public string Tag = "";
        public string Flavour = "";
        public string Apk = "";
        public string Md5 = "";
        public string ApkTime = "";
        public string Log = "";
        public int Secs;
        public int Exit;
        public long Bytes = -1;

        public bool Ok { get { return Result == "OK"; } }

        public DateTime When
        {
            get
            {
                DateTime t;
                // A Time that is empty or not in exactly this pattern gives DateTime.MinValue,
                // which sorts before every parsed time.
                return DateTime.TryParseExact(Time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out t) ? t : DateTime.MinValue;
            }
        }

        /// <summary>
        /// The stage is appended only for a result other than OK with a known stage: Result "FAIL"
        /// with Stage "compile" gives "FAIL (compile)", while "OK" stays "OK".
        /// </summary>
        public string ResultText { get { return Result + (Stage.Length > 0 && !Ok ? " (" + Stage + ")" : ""); } }
    }

    // A long build command's shared state. Output and stages are guarded by Sync.
    internal sealed class BuildJob
    {
        public const int MaxLines = 1500;

        public string Kind = "";
        public string Title = "";
        public string Exe = "";
        public string Args = "";
        public string WorkDir = "";
        public int TimeoutMs = 1800000;
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        public string Tag = "";
        public string Flavour = "";
        public string ApkGuess = "";

        public readonly object Sync = new object();
        public volatile bool Done;
        public volatile bool CancelFlag;
        public volatile bool Cancelled;
        /// <summary>
        /// int.MinValue means no exit code has been recorded yet.
        /// </summary>
        public int ExitCode = int.MinValue;
        public volatile bool TimedOut;
        public volatile int Pid;
        public readonly Stopwatch Clock = new Stopwatch();
        public DateTime StartLocal;

        public readonly List<string> Lines = new List<string>();
        public readonly List<BuildStage> Stages = new List<BuildStage>();
        public string UnityLog = "";
        public string Note = "";

        public int LineVersion;
        public int StageVersion;
        public int TailVersion;

        public BuildRecord Record;

        public string GateApk = "";
        public string GateMd5 = "";
        public string PortalLine = "";
        public string InstallLine = "";
        public long GateBytes = -1;

        public string[] UnityTail = new string[0];

        public string[] LinesCopy(int n)
        {
            lock (Sync)
            {
                // With 2000 lines and n = 1500, first is 500 and the last 1500 lines are returned.
                // When n is larger than the count, first is 0 and every line is returned.
                int first = Math.Max(0, Lines.Count - n);
                return Lines.GetRange(first, Lines.Count - first).ToArray();
            }
        }

        public List<BuildStage> StagesCopy()
        {
            lock (Sync)
            {
                var o = new List<BuildStage>(Stages.Count);
                foreach (var s in Stages) o.Add(s.Copy());
                return o;
            }
        }

        /// <summary>
        /// This returns the same array rather than a copy, so it holds only while writers assign a
        /// new array instead of editing this one.
        /// </summary>
        public string[] TailCopy() { lock (Sync) return UnityTail; }

        public string Now()
        {
            lock (Sync)
            {
                // Before any stage is added, "starting" is returned. After that, the last stage is
                // shown, for example "Build (release) done".
                if (Stages.Count == 0) return "starting";
                var s = Stages[Stages.Count - 1];
                return s.Name + (s.Detail.Length > 0 ? " (" + s.Detail + ")" : "") + (s.Running ? "" : " done");
            }
        }
    }
}

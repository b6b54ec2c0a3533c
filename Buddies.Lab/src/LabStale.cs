/*
 * Decides, without running any version-control tool, whether the PC preview build is older than
 * the project's C# code by comparing file write times. Start runs Scan on a background thread,
 * which reads the preview DLL's time and NewestCode's newest .cs time, then publishes every result
 * together under _lock so that Known, Stale, Missing and Detail never see a half-updated set.
 * Cancel is permanent: later Start calls do nothing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Buddies.Lab
{
    /// <summary>
    /// "Is the PC preview build stale?" answered on disk, with no git process: the build is
    /// stale when the NEWEST code under Assets/_Project is newer than the preview build's
    /// UI assembly. Runs off the main thread (file-system stats are not done per frame).
    /// </summary>
    internal sealed class LabStale
    {
        /// <summary>
        /// Guards _known through _newest, which the scan thread writes and the properties read.
        /// </summary>
        private readonly object _lock = new object();
        private volatile bool _busy;
        private volatile bool _cancel;
        private bool _known;
        private bool _stale;
        private bool _missing;
        private DateTime _preview;
        private DateTime _code;
        private string _newest = "";

        public bool Busy { get { return _busy; } }
        public bool Known { get { lock (_lock) return _known; } }
        public bool Stale { get { lock (_lock) return _stale; } }
        public bool Missing { get { lock (_lock) return _missing; } }

        public string Detail
        {
            get
            {
                lock (_lock)
                {
                    // Empty until the first scan has published.
                    if (!_known) return "";
                    if (_missing) return "no preview build";
                    return "the preview " + _preview.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)
                         + ", the newest code " + _code.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)
                         + " (" + _newest + ")";
                }
            }
        }

        public void Start(string root)
        {
            // One scan at a time, and none after Cancel; _busy is cleared by Scan's finally
            // whether the scan finishes, throws or is cancelled.
            if (_busy || _cancel || string.IsNullOrEmpty(root)) return;
            _busy = true;
            var t = new Thread(() => Scan(root));
            t.IsBackground = true;
            t.Name = "lab-ui-stale";
            t.Start();
        }

        public void Cancel()
        {
            _cancel = true;
        }

        private void Scan(string root)
        {
            try
            {
                var dll = Path.Combine(Path.Combine(Path.Combine(Path.Combine(Path.Combine(
                    root, "Builds"), "PhonePreview"), "PhonePreview_Data"), "Managed"), "Buddies.UI.dll");
                // A missing DLL leaves preview at MinValue, and the stale test below treats that
                // case as not stale.
                var missing = !File.Exists(dll);
                var preview = missing ? DateTime.MinValue : File.GetLastWriteTime(dll);

                string newest;
                var code = NewestCode(root, out newest, () => _cancel);
                // If the cancel flag is seen after the walk, nothing is published and earlier
                // results stay.
                if (_cancel) return;

                lock (_lock)
                {
                    _missing = missing;
                    _preview = preview;
                    _code = code;
                    _newest = newest;
                    // Example: DLL written 10:00 and newest .cs 10:05 gives stale; equal times
                    // count as fresh.
                    _stale = !missing && code > preview;
                    _known = true;
                }
            }
            catch { }
            finally { _busy = false; }
        }

        /// <summary>
        /// Newest .cs under Assets/_Project: the files at its top level plus every
        /// subdirectory except Lab, Editor and Probes.
        /// </summary>
        public static DateTime NewestCode(string root, out string newestFile, Func<bool> cancelled)
        {
            newestFile = "";
            var best = DateTime.MinValue;
            var proj = Path.Combine(Path.Combine(root, "Assets"), "_Project");
            // Without an Assets/_Project folder the result is MinValue with an empty name, so any
            // existing build reads as fresh.
            if (!Directory.Exists(proj)) return best;
            foreach (var f in Directory.GetFiles(proj, "*.cs", SearchOption.TopDirectoryOnly))
                Consider(f, proj, ref best, ref newestFile);
            foreach (var d in Directory.GetDirectories(proj))
            {
                // Cancellation is checked only between top-level subdirectories, so the current
                // directory's walk always finishes.
                if (cancelled != null && cancelled()) break;
                var name = Path.GetFileName(d);
                // Lab tooling, editor code and probes are not part of the preview build.
                if (name == "Lab" || name == "Editor" || name == "Probes") continue;
                foreach (var f in Directory.GetFiles(d, "*.cs", SearchOption.AllDirectories))
                    Consider(f, proj, ref best, ref newestFile);
            }
            return best;
        }

        private static void Consider(string f, string proj, ref DateTime best, ref string name)
        {
            try
            {
                // A file whose time cannot be read is skipped; on equal times the first file seen
                // wins, because the comparison is strict.
                var t = File.GetLastWriteTime(f);
                if (t > best)
                {
                    best = t;
                    // Example: "C:/p/Assets/_Project/UI/Foo.cs" becomes "UI/Foo.cs"; backslashes
                    // become forward slashes.
                    name = f.Length > proj.Length + 1 ? f.Substring(proj.Length + 1).Replace('\\', '/') : f;
                }
            }
            catch { }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Buddies.UI
{
    /// <summary>
    /// Text in and out of the app. Three jobs, one doorway:
    ///
    ///   share text  -- on the PC the text lands on the clipboard.
    ///   share file  -- a text file written to the export folder.
    ///   save + pick -- a file saved under its own name, and a text file
    ///                  picked back.
    ///
    /// A pick's answer is queued and delivered on the main thread by a
    /// pump, one frame later.
    /// </summary>
    public static class NativeShare
    {
        private const string BRIDGE = "com.archive.pixels.capsule.CapsuleBridge";
        private const string SHOWN_FOLDER = "Download/A.R.C.H.I.V.E/";

        private static readonly object _lock = new object();
        private static readonly Queue<Answer> _answers = new Queue<Answer>();

        private struct Answer
        {
            public int Ticket;
            public Action<string, string> Done;
            public string Text;
            public string Why;
        }

        /// <summary>The main-thread pump: it delivers every queued answer,
        /// and gives up a pick that has waited PICK_PATIENCE seconds of
        /// play.</summary>
        private sealed class Pump : MonoBehaviour
        {
            private void Update()
            {
                // Queued answers go first; the patience clock only runs on frames with nothing to
                // deliver.
                if (_queued != 0) { Drain(); return; }
                // A pick that hangs must end, and ending it with a word
                // beats ending it with nothing.
                if (!_picking) return;
                // Each frame adds at most 0.1 s, so a long stall or a paused app counts as 0.1 s
                // rather than jumping straight past the limit.
                _waited += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                if (_waited < PICK_PATIENCE) return;
                Debug.Log("[SHARE] pick: no answer after " + (int)PICK_PATIENCE
                    + " s of play -- given up");
                // The current ticket with no Done makes Deliver treat this as the pick's own
                // answer, so its handler runs once with the error and _picking clears.
                Deliver(new Answer { Ticket = _ticket, Why = "ERR no answer" });
            }
        }

        /// <summary>
        /// Volatile so the pump can check for work without taking the lock; the exact count is only
        /// trusted under _lock.
        /// </summary>
        private static volatile int _queued;

        // One pick at a time: a second tap while one waits is answered
        // "busy". _ticket keeps a timed-out pick's late answer out of the
        // next pick's lap.
        private static Action<string, string> _done;
        private static bool _picking;
        private static int _ticket;

        // Unscaled play time spent waiting on the current pick, capped per
        // frame.
        private static float _waited;
        private const float PICK_PATIENCE = 120f;

        private static Pump _pump;

        /// <summary>The clipboard's text. A clipboard with no text, or a
        /// read that throws, answers ""; a failed write is logged.</summary>
        public static string Clipboard
        {
            get
            {
                // A null buffer becomes "", so callers never see null.
                try { return GUIUtility.systemCopyBuffer ?? ""; }
                catch (Exception e)
                {
                    Debug.Log("[SHARE] clipboard read failed: " + Why(e));
                    return "";
                }
            }
            set
            {
                // Null is written as "", so the clipboard is cleared rather than the setter
                // throwing.
                try { GUIUtility.systemCopyBuffer = value ?? ""; }
                catch (Exception e)
                {
                    Debug.Log("[SHARE] clipboard write failed: " + Why(e));
                }
            }
        }

        // -- share sheets --------------------------------------------------

        /// <summary>
        /// A text card. On the PC it lands on the clipboard.
        /// </summary>
        public static bool ShareText(string subject, string text)
        {
            if (string.IsNullOrEmpty(text)) { Debug.Log("[SHARE] text: nothing to share"); return false; }
            Clipboard = text;
            Debug.Log("[SHARE] text (PC): copied to the clipboard (" + text.Length + " chars)");
            return true;
        }

        /// <summary>A text FILE, written to the export folder under a
        /// cleaned name. False when there is no name, nothing to write, or
        /// the write fails.</summary>
        public static bool ShareFile(string fileName, string text, string subject)
        {
            string name = CleanName(fileName);
            if (name == null || string.IsNullOrEmpty(text))
            {
                Debug.Log("[SHARE] file: " + (name == null ? "no file name" : "nothing to share"));
                return false;
            }
            try
            {
                string path = WriteExport(name, text);
                // The path is logged through Ascii with a 260-char cap, so a long or non-ASCII
                // path stays one readable log line.
                Debug.Log("[SHARE] file (PC): wrote " + Ascii(path, 260) + " (" + text.Length + " chars)");
                return true;
            }
            catch (Exception e) { Debug.Log("[SHARE] file (PC) failed: " + Why(e)); return false; }
        }

        // -- Downloads -----------------------------------------------------

        /// <summary>
        /// Write the file to the export folder. Returns the path written
        /// to, or null with `why` saying what went wrong.
        /// </summary>
        public static string SaveToDownloads(string fileName, string text, out string why)
        {
            why = null;
            string name = CleanName(fileName);
            if (name == null) { why = "no file name"; return null; }
            if (string.IsNullOrEmpty(text)) { why = "nothing to save"; return null; }
            try
            {
                string path = WriteExport(name, text);
                Debug.Log("[SHARE] saved (PC) " + Ascii(path, 260) + " (" + text.Length + " chars)");
                return path;
            }
            catch (Exception e)
            {
                why = "ERR: " + Why(e);
                Debug.Log("[SHARE] save (PC) failed: " + why);
                return null;
            }
        }

        /// <summary>
        /// Save an EXISTING file under the given name, in the same folder
        /// as SaveToDownloads. Returns the path with `why` null, or null
        /// with `why` saying what went wrong.
        /// </summary>
        public static string SaveFileToDownloads(
            string srcPath, string fileName, string mime, out string why)
        {
            why = null;
            string name = CleanName(fileName);
            if (name == null) { why = "no file name"; return null; }
            if (string.IsNullOrEmpty(srcPath) || !File.Exists(srcPath))
            { why = "nothing to save"; return null; }
            try
            {
                // This is the same folder as ExportDir, so a file saved here is also seen by
                // NewestExport when it ends in .txt.
                string dir = Path.Combine(Application.persistentDataPath, "exports");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, name);
                // Overwrite is on: an export with the same cleaned name is replaced.
                File.Copy(srcPath, path, true);
                Debug.Log("[SHARE] saved file (PC) " + Ascii(path, 260));
                return path;
            }
            catch (Exception e)
            {
                why = "ERR: " + Why(e);
                Debug.Log("[SHARE] file save (PC) failed: " + why);
                return null;
            }
        }

        // -- the file picker -----------------------------------------------

        /// <summary>Whether a pick is in flight.</summary>
        public static bool Picking { get { return _picking; } }

        /// <summary>
        /// Pick one text file and hand its TEXT to `done`, on the main
        /// thread, from the pump. On the PC the file is the one named by
        /// BUDDIES_PICK_FILE, or else the newest export. `maxBytes` caps
        /// the read (0 or less = 4 MB).
        ///
        /// Answers: the text with a null reason, or null text with the
        /// reason -- "no file", "too large", "busy", or "ERR ...".
        /// </summary>
        public static void PickTextFile(Action<string, string> done, int maxBytes = 4 * 1024 * 1024)
        {
            if (done == null) { Debug.Log("[SHARE] pick: no handler -- ignored"); return; }
            try { EnsurePump(); }
            catch (Exception e)
            {
                Debug.Log("[SHARE] pick: no pump (" + Why(e) + ")");
                // With no pump nothing would drain the queue, so this failure is answered straight
                // away, on the caller's thread.
                done(null, "ERR no pump");
                return;
            }
            if (_picking)
            {
                // Drained on the main thread, next frame -- no GUI from here.
                Debug.Log("[SHARE] pick: busy (one at a time)");
                // Ticket 0 with its own handler: Deliver runs a non-null Done directly, and the
                // waiting pick's state stays untouched.
                Enqueue(0, done, null, "busy");
                return;
            }
            if (maxBytes <= 0) maxBytes = 4 * 1024 * 1024;
            // The in-flight state is set before the read, so a reentrant call from here on is
            // answered "busy".
            _picking = true;
            _done = done;
            _waited = 0f;
            // Pre-increment keeps tickets starting at 1, so 0 never matches a real pick.
            int ticket = ++_ticket;
            string text = null, why = null;
            string path = null;
            try
            {
                // The file named by the environment, or else the newest export.
                path = Environment.GetEnvironmentVariable("BUDDIES_PICK_FILE");
                // An empty variable counts as unset and falls back to the newest export.
                if (string.IsNullOrEmpty(path)) path = NewestExport();
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) why = "no file";
                else if (new FileInfo(path).Length > maxBytes) why = "too large";
                else text = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception e) { text = null; why = "ERR " + Why(e); }
            Debug.Log("[SHARE] pick (PC): " + (text != null
                ? Ascii(Path.GetFileName(path)) + " (" + text.Length + " chars)"
                : why));
            // Even a synchronous result goes through the queue, so done always runs from the pump
            // on a later frame, never inside this call.
            Enqueue(ticket, null, text, why);
        }

        private static void Enqueue(int ticket, Action<string, string> done, string text, string why)
        {
            lock (_lock)
            {
                _answers.Enqueue(new Answer { Ticket = ticket, Done = done, Text = text, Why = why });
                // The count is refreshed under the lock, together with the queue, so the pump's
                // unlocked read never sees work that is not there.
                _queued = _answers.Count;
            }
        }

        /// <summary>MAIN thread only: deliver every queued answer.</summary>
        private static void Drain()
        {
            for (;;)
            {
                Answer a;
                lock (_lock)
                {
                    // The count goes to 0 inside the lock before leaving, so an Enqueue racing
                    // this loop is either drained now or flagged for next frame.
                    if (_answers.Count == 0) { _queued = 0; break; }
                    a = _answers.Dequeue();
                    _queued = _answers.Count;
                }
                // Delivery happens outside the lock, so a handler may start a new pick, which
                // enqueues, without deadlocking.
                Deliver(a);
            }
        }

        /// <summary>MAIN thread only. A pick's ticket matched -> its handler
        /// runs; a busy drop carries its own handler; anything else is a
        /// late answer whose pick has gone -- dropped, never delivered into
        /// the next pick's lap. A handler that throws is logged and the
        /// drain keeps going.</summary>
        private static void Deliver(Answer a)
        {
            Action<string, string> done = a.Done;
            if (done == null)
            {
                // A pick's answer counts only while that same pick is still open; a timed-out
                // pick's late read is caught here.
                if (!_picking || a.Ticket != _ticket)
                {
                    Debug.Log("[SHARE] pick: a late answer dropped (pick "
                        + a.Ticket + ")");
                    return;
                }
                done = _done;
                // State is cleared before the handler runs, so the handler may start the next pick
                // at once.
                _done = null;
                _picking = false;
                Debug.Log(a.Text != null
                    ? "[SHARE] pick: " + a.Text.Length + " chars"
                    : "[SHARE] pick: no text (" + Ascii(a.Why) + ")");
            }
            try { done(a.Text, a.Why); }
            catch (Exception e)
            {
                Debug.Log("[SHARE] pick: the handler threw " + Why(e) + "\n"
                    + Ascii(e.StackTrace, 1200));
            }
        }

        /// <summary>Main thread, before the first pick.</summary>
        private static void EnsurePump()
        {
            if (_pump != null) return;
            var go = new GameObject("native-share");
            // Hidden and not saved, so the pump never shows in the hierarchy or gets written into
            // a scene.
            go.hideFlags = HideFlags.HideAndDontSave;
            // DontDestroyOnLoad is valid only in play mode; the pump must outlive scene loads, or
            // a pick waiting across a load would never be answered.
            if (Application.isPlaying)
                UnityEngine.Object.DontDestroyOnLoad(go);
            _pump = go.AddComponent<Pump>();
        }

        // -- the files themselves -------------------------------------------

        /// <summary>The export folder, under the app's persistent data.</summary>
        private static string ExportDir()
        {
            return Path.Combine(Application.persistentDataPath, "exports");
        }

        private static string WriteExport(string name, string text)
        {
            string dir = ExportDir();
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            // UTF-8 without a BOM; the picker reads back as UTF-8.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        /// <summary>The newest export already in the folder, so the
        /// PC leg of the picker exercises a real file round trip.</summary>
        private static string NewestExport()
        {
            string dir = ExportDir();
            if (!Directory.Exists(dir)) return null;
            string pick = null;
            DateTime newest = DateTime.MinValue;
            foreach (string f in Directory.GetFiles(dir, "*.txt"))
            {
                DateTime w = File.GetLastWriteTimeUtc(f);
                // pick == null makes the first file win even when its time equals
                // DateTime.MinValue; ties keep the earlier file.
                if (pick == null || w > newest) { pick = f; newest = w; }
            }
            return pick;
        }

        /// <summary>An OS-safe FILE NAME, or null: control and path
        /// characters become '_', and leading dots and outer spaces go.
        /// </summary>
        private static string CleanName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            var chars = new StringBuilder(fileName.Length);
            for (int i = 0; i < fileName.Length; i++)
            {
                char c = fileName[i];
                // control + path punctuation on every OS we might cross
                bool bad = c < 32 || c == '/' || c == '\\' || c == ':'
                    || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|';
                chars.Append(bad ? '_' : c);
            }
            // Trim, strip leading dots, then trim again, so " . .x" ends as "x" and no name comes
            // out hidden or as "." or "..". All-bad input gives null.
            string clean = chars.ToString().Trim().TrimStart('.').Trim();
            return clean.Length == 0 ? null : clean;
        }

        private static string Why(Exception e)
        {
            // the head only (one line)
            string m = e.Message ?? "";
            int nl = m.IndexOf('\n');
            if (nl >= 0) m = m.Substring(0, nl);
            // Example: "IOException: Disk full" from a two-line message "Disk full\nat ...".
            return Ascii(e.GetType().Name + (m.Length > 0 ? ": " + m.Trim() : ""));
        }

        /// <summary>One ASCII line for the log: carriage returns are
        /// dropped, any other non-ASCII char becomes '?', and the text is
        /// cut at `max`.</summary>
        private static string Ascii(string s, int max = 120)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // The cut is made on the raw string before carriage returns are dropped, so a trimmed
            // line can come out shorter than max.
            int len = Math.Min(s.Length, max);
            var sb = new StringBuilder(len + 3);
            for (int i = 0; i < len; i++)
            {
                char c = s[i];
                if (c == '\r') continue;
                // A newline passes through as is; only CR and chars outside printable ASCII are
                // changed.
                sb.Append(c == '\n' || (c >= ' ' && c < 127) ? c : '?');
            }
            if (s.Length > max) sb.Append("...");
            return sb.ToString();
        }

    }
}

using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Buddies.UI;

namespace Buddies.Shell
{
    /// <summary>
    /// THE HOME VALE'S UPDATES: the same check and the same trust, drawn by the home screen's own
    /// sheet. UPDATE downloads the release the check judged, then checks the file against the sha256
    /// the answer carried; only a file that matches is offered, and CLOSE AND UPDATE hands it to the
    /// system and closes the app.
    /// </summary>
    public static partial class UpdateCheck
    {
        /// <summary>The downloads' folder, swept at the next start.</summary>
        const string DownloadDir = "update";

        static string _line;
        static int _lineGen = -1, _lineMb = -2;

        /// <summary>The home screen's key: start a check (nothing while one runs).</summary>
        public static void Check() { Start(); }

        /// <summary>This app's own label.</summary>
        public static string Mine => _mine.Length > 0 ? _mine : "v50.12";

        /// <summary>The release notes the newer answer carried, cleaned.</summary>
        public static string[] Notes => _notes;

        /// <summary>Where the check or the download stands, in one line.</summary>
        public static string Line
        {
            get
            {
                // One string per state, so the sheet measures it again only when it changes.
                if (_lineGen == _gen && _lineMb == _progMb && _line != null) return _line;
                _lineGen = _gen; _lineMb = _progMb;
                switch (State)
                {
                    case Phase.Checking: _line = "LOOKING FOR A NEWER VERSION ..."; break;
                    case Phase.Same: _line = "YOU HAVE THE NEWEST - THERE IS NOTHING NEW TO FETCH."; break;
                    case Phase.NoAnswer:
                        _line = _untrusted ? "THE ANSWER WAS NOT TRUSTED - NOTHING WAS DOWNLOADED."
                                           : "NO USABLE ANSWER FROM THE UPDATES - TRY AGAIN LATER.";
                        break;
                    case Phase.Newer:
                        _line = "A NEWER VERSION IS OUT: " + _label + (_sizeWords.Length > 0 ? " (" + _sizeWords + ")" : "")
                              + (_firstNote.Length > 0 ? " - " + _firstNote : "");
                        break;
                    case Phase.Downloading: _line = "DOWNLOADING " + _label + " ...   " + _progLine; break;
                    case Phase.Verifying: _line = "CHECKING THE FILE ..."; break;
                    case Phase.Ready: _line = _label + " IS DOWNLOADED AND CHECKED - CLOSE AND UPDATE INSTALLS IT."; break;
                    case Phase.Failed: _line = _why; break;
                    default: _line = ""; break;
                }
                return _line;
            }
        }

        /// <summary>UPDATE: fetch the checked release (again, after a failed try).</summary>
        public static void Download()
        {
            if ((State != Phase.Newer && State != Phase.Failed) || _url.Length == 0) return;
            Snd.Play("click");
            _cancel = false; _prog = 0f; _progMb = -1; _progLine = "";
            Set(Phase.Downloading);
            _ = Fetch();
        }

        static async Task Fetch()
        {
            try
            {
                string dir = Path.Combine(Application.persistentDataPath, DownloadDir);
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, FileOf(_url));
                Debug.Log("[UPDATE] downloading " + _label);
                string why = await PortalFetch.Fetch(_url, path, got =>
                {
                    _prog = _bytes > 0 ? Mathf.Clamp01(got / (float)_bytes) : 0f;
                    ProgLine(got);
                }, () => _cancel);
                if (why != null)
                {
                    Stop(_cancel ? "THE DOWNLOAD WAS CANCELLED - NOTHING CHANGED." : "THE DOWNLOAD DID NOT FINISH - NOTHING CHANGED. TRY AGAIN.",
                         "download: " + Ascii(why, 80));
                    return;
                }
                Set(Phase.Verifying);
                string sha = await Task.Run(() => Sha256Hex(path));
                // The file is offered only when it is the one the answer named.
                if (sha != _sha)
                {
                    try { File.Delete(path); } catch (Exception) { }
                    Stop("THE DOWNLOADED FILE DID NOT MATCH - IT WAS THROWN AWAY, NOTHING CHANGED.", "sha256 mismatch");
                    return;
                }
                _apkPath = path;
                Set(Phase.Ready);
                Debug.Log("[UPDATE] " + _label + " downloaded and checked");
            }
            catch (Exception e)
            {
                Stop("THE DOWNLOAD DID NOT FINISH - NOTHING CHANGED. TRY AGAIN.", e.GetType().Name);
            }
        }

        /// <summary>CLOSE AND UPDATE: the checked file goes to the system to install, and the app closes.</summary>
        public static void ApplyAndQuit()
        {
            if (State != Phase.Ready || string.IsNullOrEmpty(_apkPath) || !File.Exists(_apkPath)) return;
            Debug.Log("[UPDATE] installing " + _label + " -- the app closes");
            Application.OpenURL(new Uri(_apkPath).AbsoluteUri);
            Application.Quit();
        }

        /// <summary>The download's own file name, from the link's last part.</summary>
        static string FileOf(string url)
        {
            string name = Path.GetFileName(new Uri(url).AbsolutePath);
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Length > 0 ? name : "update.bin";
        }
    }
}

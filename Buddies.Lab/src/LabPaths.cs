using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Buddies.Body.Kit;

namespace Buddies.Lab
{
    /// <summary>
    /// WHERE the lab keeps what.  This is also for the outside reader: the operator browses these
    /// folders in a file manager when the game is not running.  The lab folder sits visibly under
    /// the project's root, found from the data path and falling back to D:\Buddies.  A
    /// local-app-data folder would be invisible to exactly the person the lab is for.
    /// </summary>
    internal static class LabPaths
    {
        static string _root;

        internal static void SetRoot(string root) { _root = root; }

        /// <summary>A fixed place of the developer's machine, or where the named environment setting
        /// points it on this one.</summary>
        internal static string Setting(string env, string fixedPath)
        {
            string o = Environment.GetEnvironmentVariable(env);
            return string.IsNullOrEmpty(o) ? fixedPath : o;
        }

        public static string Root
        {
            get
            {
                // The root is cached after the first lookup; SetRoot replaces it.
                if (_root != null) return _root;
                // derive the repo root from the project folder, wherever it sits on this machine
                string candidate = null;
                try
                {
                    var dir = new DirectoryInfo(Application.dataPath);   // .../Assets
                    // At most six folders up from the data folder are searched for one holding
                    // Assets/_Project.
                    for (int i = 0; i < 6 && dir != null; i++, dir = dir.Parent)
                    {
                        if (Directory.Exists(Path.Combine(Path.Combine(dir.FullName, "Assets"), "_Project")))
                        {
                            candidate = dir.FullName;
                            break;
                        }
                    }
                }
                catch { }
                _root = candidate ?? Setting("BUDDIES_LAB_ROOT", @"D:\Buddies");
                return _root;
            }
        }
        public static string Lab => Path.Combine(Root, "StyleLab");
        public static string Presets(string kind) { return Path.Combine(Path.Combine(Lab, "presets"), kind); }
        public static string History(string kind) { return Path.Combine(Path.Combine(Lab, "baked"), kind); }
        public static string Sheets => Path.Combine(Lab, "sheets");
        public static string Snapshots => Path.Combine(Lab, "snapshots");
        public static string Autosave => Path.Combine(Lab, "autosave");
        /// <summary>
        /// This is the in-project Resources folder the game loads presets from, unlike the lab's
        /// own StyleLab folders.
        /// </summary>
        public static string Game => Path.Combine(Path.Combine(Path.Combine(Path.Combine(Path.Combine(Root, "Assets"), "_Project"), "Presets"), "Resources"), "Presets");
        public static string GameFile(string kind) { return Path.Combine(Game, kind + ".json"); }
        public static string Manifest => Path.Combine(Game, "manifest.json");
        public static string PresetFile(string kind, string name) { return Path.Combine(Presets(kind), name + ".json"); }
        public static string HistoryFile(string kind, string name) { return Path.Combine(History(kind), name + ".json"); }

        public static void Ensure()
        {
            try
            {
                foreach (var kind in LabDisk.Kinds)
                {
                    Directory.CreateDirectory(Presets(kind));
                    Directory.CreateDirectory(History(kind));
                }
                Directory.CreateDirectory(Sheets);
                Directory.CreateDirectory(Snapshots);
                Directory.CreateDirectory(Autosave);
            }
            catch (Exception e)
            {
                // A failure is reported but not rethrown, so the lab still starts without its
                // folders.
                LabDisk.Error("[LAB] cannot make the lab folders under " + LabText.Ascii(Lab) + ": " + LabText.Ascii(e.Message));
            }
        }

        /// <summary>Open a folder in the OS file manager (a file URL).</summary>
        public static void Open(string dir)
        {
            try
            {
                // The folder is created first so the file manager always has something to open.
                Directory.CreateDirectory(dir);
                // Backslashes become forward slashes for a file URL.
                Application.OpenURL("file:///" + dir.Replace('\\', '/'));
            }
            catch (Exception e) { Debug.LogWarning("[LAB] open folder failed: " + LabText.Ascii(e.Message)); }
        }
    }

    // ================================================================== disk shapes

    /// <summary>One preset file on disk, read for the browser (parsed -> a bad file is LISTED, not hidden).</summary>
    internal sealed class PresetFile
    {
        public string Kind = "";
        public string Name = "";
        public string Path = "";
        public long Bytes;
        public DateTime Time;
        public string Md5 = "";
        public string NameInside = "";
        public string KindInside = "";
        public string Problem = "";   // empty when it parses and matches
        public bool Baked;            // the game currently loads THIS one
        public bool History;
        public bool HistoryDiffers;   // a baked copy of this name exists with different contents
        /// <summary>
        /// A file is proper only when it parses and the name and kind inside match the file name
        /// and folder.
        /// </summary>
        public bool Proper => Problem.Length == 0 && NameInside == Name && KindInside == Kind;
    }

    /// <summary>The render-facing state of what is BAKED for the game.</summary>
    internal sealed class BakedState
    {
        public string Kind = "";
        public PresetKit.Entry Entry;   // null = unmanifested (absent OR broken)
        public string Text;             // the text the kit carried (null when Problem is set)
        public string Problem;          // why a recorded entry could not be read from disk
        public string Warning;          // a parseable shipped copy that DIFFERS from the record that just passed
        public string Name => Entry != null ? Entry.name : "";
        /// <summary>
        /// Ok depends only on Text, so an entry that exists but could not be read is not Ok.
        /// </summary>
        public bool Ok => Text != null;
        public string Label
        {
            get
            {
                bool v = Kind == "voice", t = Kind == "text", s = Kind == "sound";
                // Problem is checked before Entry, so a broken recorded entry is reported as a
                // problem rather than as nothing baked.
                if (Problem != null) return "BAKED PRESET PROBLEM: " + Problem + (v ? " -- the game is silent" : t ? " -- the game shows its own words" : s ? " -- the game plays its classic sounds" : " -- the game runs the code defaults");
                if (Entry == null) return v ? "nothing baked -- the game is SILENT until a voice is baked" : t ? "nothing baked -- the game shows its own words" : s ? "nothing baked -- the game plays its classic synth sounds (today's)" : "nothing baked -- the game runs the code defaults (today's look)";
                return "'" + Entry.name + "'   md5 " + LabText.Short(Entry.md5) + "   " + LabText.Bytes(Entry.bytes);
            }
        }
    }

}

using System;
using System.Diagnostics;
using System.IO;
using Buddies.Core;
using Buddies.Data;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Buddies.Shell
{
    public static class HomeApp
    {
        public const string FlavourTag = "BUDDIES-FLAVOUR-HOME";
        public const string SaveFolder = "HomeValeSave";

        public static bool Enabled => true;
        public static string AppFolder
        {
            get
            {
                try
                {
                    // dataPath is the app's data folder; its parent is the folder holding the
                    // executable.
                    return Path.GetDirectoryName(Application.dataPath
                        .Replace('/', Path.DirectorySeparatorChar));
                }
                catch (Exception) { return null; }
            }
        }

        /// <summary>Where the save lives -- beside the app.</summary>
        public static string SavePath
        {
            get
            {
                string a = AppFolder;
                return a == null ? null : Path.Combine(a, SaveFolder);
            }
        }

        /// <summary>On the debug screen once: why the save could not
        /// go beside the app, when that is the truth.</summary>
        public static string SaveNote { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            SaveNote = "";
            if (!Enabled) return;
            // Flag set before any scene loads, so the archive store knows it runs in the home app
            // from the start.
            ArchiveStore.AtHomeApp = true;

            // Plain logs and warnings go out without a stack trace;
            // errors and exceptions keep theirs.
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);

            Application.runInBackground = true;
            HomeSettings.Boot();

            // A relaunch is on its way: this copy closes.
            try
            {
                // When a restart script has been started, this copy quits at once so the script
                // can move the save folder it holds.
                if (EnsureSaveBeside()) Application.Quit();
            }
            catch (Exception e)
            {
                SaveNote = "THE SAVE IS NOT BESIDE THE APP (" + e.GetType().Name +
                    ") - IT IS KEPT IN THE WINDOWS USER FOLDER";
                Debug.LogWarning("[HOME] save beside: " + e);
            }
        }

        /// <summary>
        /// Everything the app keeps goes into the folder beside it:
        /// the user-folder save becomes a junction to that folder,
        /// and the app restarts once to pick it up. True when the
        /// restart is on its way.</summary>
        static bool EnsureSaveBeside()
        {
            string want = SavePath;
            if (want == null) return false;
            Directory.CreateDirectory(want);
            string here = Application.persistentDataPath;

            // Already the right way round when a marker written
            // beside the app reads back through the user folder.
            string probe = Path.Combine(want, ".beside");
            // A fresh id each boot means an old marker left in the user folder can never count as
            // a match.
            string id = Guid.NewGuid().ToString("N");
            File.WriteAllText(probe, id);
            bool joined = false;
            try
            {
                joined = File.Exists(Path.Combine(here, ".beside")) &&
                    File.ReadAllText(Path.Combine(here, ".beside")) == id;
            }
            catch (Exception) { }
            if (joined) return false;

            // Tried once already: the save stays where it is.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-homevale-fixed") >= 0)
            {
                SaveNote = "THE SAVE COULD NOT BE KEPT BESIDE THE APP - IT IS IN THE " +
                    "WINDOWS USER FOLDER (C:) FOR NOW";
                return false;
            }

            string exe = Path.Combine(AppFolder,
                Path.GetFileName(Environment.GetCommandLineArgs()[0]));
            string st = Path.Combine(want, "beside.cmd");
            var c = new System.Text.StringBuilder();
            c.AppendLine("@echo off");
            // The script is written as UTF-8, so cmd reads the lines after this one in that code page.
            c.AppendLine("chcp 65001 >nul");
            // About three seconds of pings give this process time to quit before the folder is
            // moved.
            c.AppendLine("ping -n 4 127.0.0.1 >nul");
            c.AppendLine("set \"P=" + Bat(here) + "\"");
            c.AppendLine("set \"S=" + Bat(want) + "\"");
            // rmdir without /s removes only an empty folder or a junction, never a full save.
            c.AppendLine("rmdir \"%P%\" 2>nul");
            c.AppendLine("if exist \"%P%\\*\" robocopy \"%P%\" \"%S%\" /E /MOVE /NFL /NDL /NJH /NJS /NP >nul");
            c.AppendLine("if exist \"%P%\" rmdir /s /q \"%P%\"");
            // The user-folder path becomes a junction to the folder beside the app, so the player
            // writes there unchanged.
            c.AppendLine("mklink /J \"%P%\" \"%S%\" >nul");
            c.AppendLine("start \"\" \"" + Bat(exe) +
                "\" -homevale-fixed -logFile \"%S%\\Player.log\"");
            File.WriteAllText(st, c.ToString());
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + st + "\"")
            {
                UseShellExecute = false, CreateNoWindow = true });
            Debug.Log("[HOME] the save moves beside the app (" + want +
                ") -- restarting once");
            return true;
        }

        /// <summary>A path as a batch file reads it literally.</summary>
        static string Bat(string path)
        {
            // Doubling % stops cmd expanding a path containing %NAME% as a variable.
            return path == null ? "" : path.Replace("%", "%%");
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Buddies.Data;
using Buddies.Net;

namespace Buddies.Shell
{
    /// <summary>
    /// The boot screen's status feed: what the start found, one line at a time, newest last.
    /// Level 0 is OK, 1 WARN, 2 FAIL, and any other level a plain line with no tail. Done once
    /// every line is in; INITIALIZE HUB waits for it.
    /// </summary>
    public sealed class BootFeed
    {
        public sealed class Line
        {
            public string Text;
            public int Level;
        }

        public const int Ok = 0, Warn = 1, Fail = 2, Plain = -1;

        /// <summary>How long the first sign-in may take before the feed says so and goes on.</summary>
        const float AccountWait = 8f;

        public readonly List<Line> Lines = new List<Line>();
        public bool Done { get; private set; }

        static readonly WaitForSeconds Beat = new WaitForSeconds(0.12f);

        void Say(string text, int level) { Lines.Add(new Line { Text = text, Level = level }); }

        public IEnumerator Run()
        {
            Say("A.R.C.H.I.V.E. HOME VALE  -  BUILD buddies-b22 v50.12", Plain);
            yield return Beat;

            string folder = Application.persistentDataPath;
            string bad = Writable(folder);
            Say(bad == null ? "THE ARCHIVE FOLDER TAKES A SAVE" : "THE ARCHIVE FOLDER TAKES NO SAVE (" + bad + ")", bad == null ? Ok : Fail);
            yield return Beat;

            // The note says why the save is not beside the app; none means it is.
            string note = HomeApp.SaveNote ?? "";
            Say(note.Length == 0 ? "THE SAVE IS BESIDE THE APP" : note, note.Length == 0 ? Ok : Warn);
            yield return Beat;

            int n = -1;
            string why = null;
            try
            {
                using (var st = new ArchiveStore(folder, ArchiveSlot.Active)) n = st.Count;
            }
            catch (Exception e) { why = e.GetType().Name; Debug.LogWarning("[BOOT] the archive: " + e.Message); }
            Say(n >= 0 ? "THE ARCHIVE OPENS - " + n + (n == 1 ? " BUDDY" : " BUDDIES") + " IN IT"
                       : "THE ARCHIVE DID NOT OPEN (" + why + ")", n >= 0 ? Ok : Fail);
            yield return Beat;

            // A kept session connects at boot: the feed waits for it, a while at most.
            float t0 = Time.unscaledTime;
            while (Nexus.SignedIn && Nexus.State == Nexus.St.Connecting && Time.unscaledTime - t0 < AccountWait)
                yield return null;
            if (!Nexus.SignedIn) Say("NOT SIGNED IN - THE OFFLINE ARCHIVE", Plain);
            else if (Nexus.State == Nexus.St.Online) Say("YOUR ACCOUNT ANSWERS", Ok);
            else if (Nexus.State == Nexus.St.Connecting) Say("YOUR ACCOUNT IS STILL CONNECTING", Warn);
            else Say("YOUR ACCOUNT CANNOT BE REACHED - PLAYING ON WHAT IS HERE", Warn);
            yield return Beat;

            Say("THE HOME VALE IS READY", Ok);
            Done = true;
        }

        /// <summary>Null when a file can be written and read back in the folder, else why not.</summary>
        static string Writable(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                string probe = Path.Combine(folder, ".boot-probe");
                File.WriteAllText(probe, "ok");
                bool back = File.ReadAllText(probe) == "ok";
                File.Delete(probe);
                return back ? null : "IT READS BACK WRONG";
            }
            catch (Exception e) { return e.GetType().Name; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

// SHIP IT's logic. THE FLOW:
//   1 SAVE    the tweak is written to its working file.
//   2 BAKE    the saved file is put into the game, so the next build uses it.
//   3 BUILD   the PLAYER APK the boot pill names.
//   4 INSTALL the phone.
// The next step is derived, not coded: the state reads the facts. A change
// is SAVED, BAKED, BUILT or ON THE PHONE -- and the next step is the first one
// not done. Bakes since the last build are counted from bakes.json, the lab's
// own log.
namespace Buddies.Lab
{
    /// <summary>One step's glance: the word the lamp carries, THE FLOOR's verbs.</summary>
    internal sealed class ShipStep
    {
        /// <summary>
        /// The 1-based step number, shown in Next's sentence.
        /// </summary>
        public int N;
        public Lamp Lamp;
        public string Name = "";
        public string State = "";
        public string Words = "";
        public string Note = "";

        // Cached on demand for the renderer.
        private string _n;
        /// <summary>
        /// Filled on the first read of Line from Word and State, so Lamp and State must be set
        /// before the renderer reads it.
        /// </summary>
        private string _line;

        /// <summary>
        /// Maps each lamp to its label; Off, and any other value, gives "-".
        /// </summary>
        public string Word
        {
            get
            {
                switch (Lamp)
                {
                    case Lamp.Done: return "DONE";
                    case Lamp.Todo: return "TO DO";
                    case Lamp.Busy: return "RUNNING";
                    case Lamp.Bad:  return "STOPPED";
                    default:        return "-";
                }
            }
        }

        public string NText
        {
            // Formats N once with the invariant culture and reuses the text on later reads.
            get { return _n != null ? _n : _n = N.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>One compact line: "TO DO   SAVED 18:12 ..." -- the renderer's own frame.</summary>
        public string Line
        {
            get { return _line != null ? _line : _line = Word + "   " + State; }
        }
    }

    /// <summary>What the snapshot read, in plain words the state machine can use.</summary>
    internal sealed class ShipFacts
    {
        public bool HasKind;
        public string KindTitle = "";
        public string Name = "";                 // the working file's display name
        public int Unsaved;
        /// <summary>
        /// DateTime.MinValue means unset for every time field here; Hm prints "" for it.
        /// </summary>
        public DateTime SavedAt = DateTime.MinValue;

        public string BakeVerb = "";             // "" when nothing bakes
        public string BakeBlock = "";            // why the bake cannot happen yet
        public bool BakeIsGame;                  // the saved tweak is already what the game uses
        public string InGame = "";               // what the game uses, in words
        public string BakeWords = "";            // the bake step's own words

        /// <summary>
        /// A count of bakes.json entries newer than the last build, as BakeBook.CountSince gives.
        /// </summary>
        public int BakesSince;
        public string RecentBakes = "";
        public bool BakedSince;                  // the game's own baked files moved since the build

        public bool PillApkExists;
        public string PillLabel = "";
        public DateTime PillApkAt = DateTime.MinValue;
        public bool BuildRunning;
        public bool OtherJobRunning;
        public DateTime LastBuildAt = DateTime.MinValue;
        public bool LastBuildBad;
        public string JobNow = "";
        public string LastBuildResult = "";

        public bool GatesKnown;
        public bool GatesGreen;
        public string GatesNote = "";

        public bool CanInstall;
        public string InstallBlock = "";
        public bool InstallRunning;
        public bool LastInstallBad;
        public DateTime InstalledAt = DateTime.MinValue;
        public string LastInstallResult = "";
    }

    internal static class ShipModel
    {
        /// <summary>THE FLOW: four steps, each lamp and state derived from the facts.</summary>
        public static ShipStep[] Steps(ShipFacts f)
        {
            // Save comes first because Bake decides from its lamp whether to wait for step 1.
            ShipStep save = Save(f);
            return new[] { save, Bake(f, save), Build(f), Install(f) };
        }

        private static ShipStep Save(ShipFacts f)
        {
            var s = new ShipStep
            {
                N = 1, Name = "SAVE",
                Words = "Keeps your tweak in a file in the lab (the StyleLab folder). Nothing is in the game yet. The bar's SAVE (ctrl+S) does the same.",
            };
            if (!f.HasKind)
            {
                s.Lamp = Lamp.Off; s.State = "PICK WHAT YOU TWEAKED";
                s.Note = "Pick a kind above (or a row in THE FILES): its working file is what steps 1 and 2 act on.";
                return s;
            }
            string who = f.KindTitle + (f.Name.Length > 0 ? " '" + f.Name + "'" : " (no name yet)");
            if (f.Unsaved > 0)
            {
                s.Lamp = Lamp.Todo; s.State = "UNSAVED CHANGES";
                s.Note = who + " has changes that are not in a file yet -- SAVE keeps them"
                    + (f.Name.Length == 0 ? " (it asks for a name)" : "") + ".";
                return s;
            }
            if (f.Name.Length == 0)
            {
                s.Lamp = Lamp.Off; s.State = "NOTHING TO SAVE";
                s.Note = who + " has no tweak yet -- change something in its station, then come back.";
                return s;
            }
            s.Lamp = Lamp.Done;
            // With no known save time the state is plain "SAVED".
            s.State = f.SavedAt != DateTime.MinValue ? "SAVED " + Hm(f.SavedAt) : "SAVED";
            s.Note = who + " is in its file.";
            return s;
        }

        private static ShipStep Bake(ShipFacts f, ShipStep save)
        {
            var s = new ShipStep
            {
                N = 2, Name = "BAKE",
                Words = f.BakeWords.Length > 0 ? f.BakeWords :
                    "Puts the SAVED file into the game, so the next build uses it. The game only changes when you bake.",
            };
            // Check order: no kind, nothing bakes for this kind, waiting for an unsaved save,
            // already in the game, nothing saved, ready, and blocked. The first match wins.
            if (!f.HasKind) { s.Lamp = Lamp.Off; s.State = "PICK WHAT YOU TWEAKED"; return s; }
            if (f.BakeVerb.Length == 0)
            {
                s.Lamp = Lamp.Off; s.State = "NOTHING TO BAKE HERE";
                s.Note = f.KindTitle + " is not baked on its own." + InGameWords(f);
                return s;
            }
            if (save.Lamp == Lamp.Todo)
            {
                s.Lamp = Lamp.Off; s.State = "WAITING FOR STEP 1";
                s.Note = "SAVE first: " + f.BakeVerb + " bakes the SAVED file, never unsaved work." + InGameWords(f);
                return s;
            }
            // Counts as in the game only with a named file; an unnamed kind falls through to the
            // save check below.
            if (f.BakeIsGame && f.Name.Length > 0)
            {
                s.Lamp = Lamp.Done; s.State = "IN THE GAME NOW";
                s.Note = "'" + f.Name + "' is what the game uses." + InGameWords(f);
                return s;
            }
            if (save.Lamp != Lamp.Done)
            {
                s.Lamp = Lamp.Off; s.State = "NOTHING TO BAKE";
                s.Note = "Nothing is saved to bake." + InGameWords(f);
                return s;
            }
            if (f.BakeBlock.Length == 0)
            {
                s.Lamp = Lamp.Todo; s.State = "READY: " + f.BakeVerb;
                s.Note = "Two clicks: the first says what it will do, the second does it." + InGameWords(f);
                return s;
            }
            s.Lamp = Lamp.Todo; s.State = "NOT READY YET";
            s.Note = f.BakeBlock + InGameWords(f);
            return s;
        }

        private static string InGameWords(ShipFacts f)
        {
            return f.InGame.Length > 0 ? "  The game uses now: " + f.InGame + "." : "";
        }

        private static ShipStep Build(ShipFacts f)
        {
            var s = new ShipStep
            {
                N = 3, Name = "BUILD",
                Words = "Makes the PLAYER APK with everything you have baked. About 15 minutes; the lab stays usable meanwhile. "
                    + "It stops at once unless THE GATES are fresh and green.",
            };
            // Red gates are said up front: the build would stop on them anyway.
            string gateWords = f.GatesKnown && !f.GatesGreen
                ? "THE GATES: " + f.GatesNote + " -- the build would stop at once: RUN THE GATES first." : "";
            // Check order: this build running, another job, last build failed, no APK, bakes since
            // the build, up to date. Gate words only extend the note and never change the lamp.
            if (f.BuildRunning)
            {
                s.Lamp = Lamp.Busy; s.State = f.JobNow.Length > 0 ? f.JobNow : "BUILDING";
                s.Note = "CANCEL stops the whole build (python and Unity).";
                return s;
            }
            if (f.OtherJobRunning) { s.Lamp = Lamp.Off; s.State = "ANOTHER JOB IS RUNNING"; s.Note = f.JobNow; return s; }
            if (f.LastBuildBad) { s.Lamp = Lamp.Bad; s.State = "THE LAST BUILD " + f.LastBuildResult; s.Note = "Read THE JOB below, fix what it says, then BUILD again." + Nl(gateWords); return s; }
            if (!f.PillApkExists)
            {
                s.Lamp = Lamp.Todo; s.State = "NOT BUILT YET (" + f.PillLabel + ")";
                s.Note = "The boot pill names " + f.PillLabel + " and its PLAYER APK does not exist yet." + Nl(gateWords);
                return s;
            }
            // Either a logged bake or moved baked files makes the build stale. For example,
            // BakesSince 1 gives "1 BAKE SINCE THE LAST BUILD", and 0 with BakedSince set gives
            // "BAKED SINCE THE LAST BUILD".
            if (f.BakesSince > 0 || f.BakedSince)
            {
                s.Lamp = Lamp.Todo;
                s.State = f.BakesSince > 0 ? f.BakesSince + " " + Plural(f.BakesSince, "BAKE", "BAKES") + " SINCE THE LAST BUILD" : "BAKED SINCE THE LAST BUILD";
                s.Note = (f.RecentBakes.Length > 0 ? "Not in the " + f.PillLabel + " APK yet: " + f.RecentBakes + "." : "The game's baked files changed after the " + f.PillLabel + " APK was built.") + Nl(gateWords);
                return s;
            }
            s.Lamp = Lamp.Done;
            s.State = "UP TO DATE: " + f.PillLabel + " BUILT " + Hm(f.PillApkAt);
            s.Note = "Every bake is in the " + f.PillLabel + " APK." + Nl(gateWords);
            return s;
        }

        private static ShipStep Install(ShipFacts f)
        {
            var s = new ShipStep
            {
                N = 4, Name = "INSTALL",
                Words = "Puts the PLAYER APK on your phone over USB (plug it in, USB debugging on). Your archive stays.",
            };
            // Check order: installing, build running, no APK, last install failed, already
            // installed, cannot install, ready.
            if (f.InstallRunning) { s.Lamp = Lamp.Busy; s.State = "INSTALLING"; s.Note = f.JobNow; return s; }
            if (f.BuildRunning) { s.Lamp = Lamp.Off; s.State = "WAITING FOR THE BUILD"; return s; }
            if (!f.PillApkExists) { s.Lamp = Lamp.Off; s.State = "NO PLAYER APK YET"; s.Note = "BUILD first (step 3)."; return s; }
            if (f.LastInstallBad) { s.Lamp = Lamp.Bad; s.State = "THE LAST INSTALL " + f.LastInstallResult; s.Note = "Plug the phone in, accept USB debugging, then INSTALL again."; return s; }
            // Done only when the install time is at or after the APK's time; an install older than
            // a rebuilt APK falls through to ready.
            if (f.InstalledAt != DateTime.MinValue && f.InstalledAt >= f.PillApkAt)
            {
                s.Lamp = Lamp.Done; s.State = "ON THE PHONE: INSTALLED " + Hm(f.InstalledAt);
                s.Note = "The phone has the " + f.PillLabel + " PLAYER APK.";
                return s;
            }
            if (!f.CanInstall) { s.Lamp = Lamp.Off; s.State = "CANNOT INSTALL NOW"; s.Note = f.InstallBlock; return s; }
            s.Lamp = Lamp.Todo; s.State = "READY TO INSTALL";
            s.Note = "The " + f.PillLabel + " PLAYER APK is built and not on the phone yet."
                + (f.BakesSince > 0 || f.BakedSince ? " (Bakes since that build are not in it: BUILD again first.)" : "");
            return s;
        }

        /// <summary>THE state sentence, plain words (THE FLOOR's names).</summary>
        public static string Next(ShipStep[] s)
        {
            foreach (ShipStep x in s) if (x.Lamp == Lamp.Bad)
                return "STOPPED at step " + x.N + " " + x.Name + ": " + x.State.ToLowerInvariant() + ".";
            foreach (ShipStep x in s) if (x.Lamp == Lamp.Busy)
                return "RUNNING: step " + x.N + " " + x.Name + ".";
            foreach (ShipStep x in s) if (x.Lamp == Lamp.Todo)
                return "NEXT: step " + x.N + " " + x.Name + " -- " + x.State.ToLowerInvariant() + ".";
            if (s[3].Lamp != Lamp.Done) return "Nothing is waiting. Tweak something in a station, then come back here.";
            return "ALL DONE: the PLAYER on your phone has everything you baked.";
        }

        public static string Plural(int n, string one, string many) { return n == 1 ? one : many; }

        /// <summary>A timestamp's clock; an unset time is "".</summary>
        private static string Hm(DateTime t) { return t == DateTime.MinValue ? "" : t.ToString("HH:mm", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Puts a non-empty extra sentence on its own line; empty stays empty.
        /// </summary>
        private static string Nl(string s) { return s.Length > 0 ? "\n" + s : ""; }
    }

    /// <summary>
    /// One entry of bakes.json: when, which kind, which name.
    /// </summary>
    internal sealed class BakeEntry
    {
        public string Time = "";
        public string Kind = "";
        public string Name = "";

        /// <summary>The entry's time; DateTime.MinValue when it does not parse.</summary>
        public DateTime When
        {
            get
            {
                DateTime v;
                // Only the exact form yyyy-MM-dd HH:mm:ss parses. Any other time gives MinValue,
                // which the strict > in CountSince never counts.
                return DateTime.TryParseExact(Time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out v) ? v : DateTime.MinValue;
            }
        }
    }

    /// <summary>
    /// The bakes log: written through a temp file, the newest 200 kept, and a
    /// tolerant read -- a missing or mangled file is no bakes and a why line,
    /// never a throw.
    /// </summary>
    internal static class BakeBook
    {
        /// <summary>
        /// The most entries ToJson writes; the list in memory is not trimmed.
        /// </summary>
        public const int Keep = 200;

        public static List<BakeEntry> Load(string path, out string why)
        {
            why = null;
            try
            {
                // A missing file yields an empty list with why left null.
                if (!File.Exists(path)) return new List<BakeEntry>(); // a fresh lab is no bakes, not a why
                return Parse(File.ReadAllText(path, Encoding.UTF8), out why);
            }
            catch (Exception e)
            {
                why = "bakes.json did not read: " + BuildRunner.Ascii(e.Message);
                return new List<BakeEntry>();
            }
        }

        /// <summary>Writes the newest 200; false with a why line on error.</summary>
        public static bool Save(string path, IList<BakeEntry> list, out string why)
        {
            why = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The full text goes to path + ".tmp" first and is then copied over the target
                // with overwrite, so bakes.json is only replaced after the whole text was written.
                string tmp = path + ".tmp";
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(tmp, ToJson(list), new UTF8Encoding(false));
                File.Copy(tmp, path, true);
                File.Delete(tmp);
                return true;
            }
            catch (Exception e)
            {
                why = "bakes.json did not write: " + BuildRunner.Ascii(e.Message);
                return false;
            }
        }

        public static string ToJson(IList<BakeEntry> list)
        {
            var sb = new StringBuilder();
            sb.Append("{\n \"note\": \"the Style Lab's bakes and publishes (B13 v37 SHIP IT) -- the newest last\",\n \"bakes\": [");
            // Writes only the newest Keep entries. For example, with 250 entries, indexes 50..249
            // are written and the oldest 50 are dropped from the file.
            int from = Math.Max(0, list.Count - Keep);
            for (int i = from; i < list.Count; i++)
            {
                // A comma goes before every entry but the first, so the list has no trailing
                // comma.
                sb.Append(i > from ? ",\n  {" : "\n  {");
                Str(sb, "time", list[i].Time); sb.Append(", ");
                Str(sb, "kind", list[i].Kind); sb.Append(", ");
                Str(sb, "name", list[i].Name);
                sb.Append('}');
            }
            sb.Append("\n ]\n}\n");
            return sb.ToString();
        }

        private static void Str(StringBuilder sb, string key, string v)
        {
            sb.Append('"').Append(key).Append("\": \"");
            string s = v ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 32 || c > 126) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        public static List<BakeEntry> Parse(string json, out string why)
        {
            var list = new List<BakeEntry>();
            // BuildBook.Json's result is used only if it is a dictionary; a list or scalar root
            // becomes the "not a JSON object" reason below.
            Dictionary<string, object> root = BuildBook.Json(json, out why) as Dictionary<string, object>;
            // Keeps the parser's own reason when it gave one.
            if (root == null) { if (why == null) why = "bakes.json is not a JSON object"; return list; }
            object raw;
            List<object> a = root.TryGetValue("bakes", out raw) ? raw as List<object> : null;
            if (a == null) { why = "bakes.json has no \"bakes\" list"; return list; }
            foreach (object o in a)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d == null) continue;
                var e = new BakeEntry { Time = S(d, "time"), Kind = S(d, "kind"), Name = S(d, "name") };
                // Non-object items are skipped, and so is any entry missing a kind or time; an
                // empty name is allowed.
                if (e.Kind.Length > 0 && e.Time.Length > 0) list.Add(e);
            }
            return list;
        }

        private static string S(Dictionary<string, object> d, string k)
        {
            object v;
            // A missing or non-string value reads as "", which for time or kind drops the entry in
            // Parse.
            return d.TryGetValue(k, out v) && v is string ? BuildRunner.Ascii((string)v) : "";
        }

        /// <summary>The cross-reference count: bakes strictly after `since` (DateTime.MinValue: all).</summary>
        public static int CountSince(IList<BakeEntry> l, DateTime since)
        {
            int n = 0;
            // Strictly after: a bake stamped at the same second as since is not counted, and with
            // since = MinValue every parsable entry counts.
            foreach (BakeEntry e in l) if (e.When > since) n++;
            return n;
        }

        /// <summary>Step 3's "what is not in the build yet": the newest few, oldest-newest order.</summary>
        public static string Recent(IList<BakeEntry> l, DateTime since, int max)
        {
            int tally = 0; // the matching bakes seen while walking newest-first
            var parts = new List<BakeEntry>();
            // Walks newest-first until max matches are found and inserts each at the front, so the
            // text reads oldest to newest. tally ends equal to parts.Count.
            for (int i = l.Count - 1; i >= 0 && parts.Count < max; i--)
                if (l[i].When > since) { parts.Insert(0, l[i]); tally++; }
            var sb = new StringBuilder();
            foreach (BakeEntry e in parts)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(e.Kind).Append(" '").Append(e.Name).Append("' ")
                  .Append(e.When.ToString("HH:mm", CultureInfo.InvariantCulture));
            }
            // Matches beyond the ones listed. For example, 5 bakes since the build with max 3
            // lists the newest 3 and appends ", and 2 more".
            int extra = CountSince(l, since) - tally;
            if (extra > 0) sb.Append(", and ").Append(extra).Append(" more");
            return sb.ToString();
        }
    }
}

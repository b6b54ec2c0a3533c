using System;
using System.Collections.Generic;
using Buddies.Cards.Codex;
using Buddies.Data;
using Buddies.Net;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Buddies.Cards
{
    /// <summary>
    /// Hosts OS's chrome in the collection. Supplies the sync state, the
    /// banner state, the operator's picture and the header's facts from the
    /// collection, and takes a tip home to the archive. Wires the SYSTEM sheet's theme, codex and
    /// archive hooks too.
    /// </summary>
    public static class OsChromeHost
    {
        /// <summary>
        /// Runs before the first scene loads, so the delegates are set before any header can draw.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            OsChrome.Syncing = () => Nexus.Syncing;
            OsChrome.BannerUp = () => Nexus.Banner != null;
            OsChrome.Picture = (r, initials, st, P) =>
                OperatorAvatar.Draw(r, UiSchema.ArchivePicture, initials, st, P, 2.5f);
            // The SYSTEM sheet's pages: OS THEME is OsTheme's list, THE CODEX key opens the codex
            // where the reader stopped, and ARCHIVE reads and backs up the active slot's archive.
            SysSheet.ThemeBody = OsTheme.Body;
            SysSheet.ThemeBack = OsTheme.Back;
            SysSheet.ThemeReset = OsTheme.Reset;
            SysSheet.OpenCodex = chapter => CodexSheet.Show(chapter);
            SysSheet.OpenCodexContinue = CodexSheet.ShowContinue;
            SysSheet.CodexContinue = CodexAt;
            SysSheet.ArchiveLine = () => Active(st => st.Count + " of " + st.Capacity);
            SysSheet.TokensHeld = () => Active<IList<string>>(st => st.OwnedPieces());
            SysSheet.Export = Export;
            SysSheet.Import = () => NativeShare.PickTextFile((text, why) =>
            {
                if (text == null) { Debug.Log("[SYS] IMPORT: nothing read (" + why + ")"); return; }
                int[] n = Active(st => st.ImportBackupJson(text));
                Debug.Log("[SYS] IMPORT: " + n[0] + " imported, " + n[1] + " already here, " + n[2] + " refused");
            });
        }

        // The active slot's archive, opened for one read or write and closed after.
        private static T Active<T>(Func<ArchiveStore, T> f)
        {
            using (var st = new ArchiveStore(Application.persistentDataPath, ArchiveSlot.Active)) return f(st);
        }

        // The title of the chapter the codex's reading last stopped in, as the codex keeps it in
        // the archive's prefs; null when nothing was read yet.
        private static string CodexAt()
        {
            string last = CodexReadState.Parse("", Active(st => st.Pref(CodexReadState.LastKey, ""))).Last;
            CodexChapter ch = last.Length > 0 ? CodexSheet.Book.Find(c => c.Id == last) : null;
            return ch != null ? ch.Title : null;
        }

        // EXPORT: the archive's backup, saved as a text file the file picker finds again.
        private static void Export()
        {
            string json = Active(st => st.ExportBackupJson());
            string name = "archive-backup-" + ArchiveSlot.Active.Replace(':', '-') + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
            string where = NativeShare.SaveToDownloads(name, json, out string why);
            Debug.Log("[SYS] EXPORT: " + (where ?? "not saved (" + why + ")"));
        }

        private static string _initFor = "";
        private static string _initials = "OP";
        private static string _cap = "- IVE";
        /// <summary>
        /// -1 matches no real count, so the first FromStore always builds the label.
        /// </summary>
        private static int _capN = -1;
        private static int _capM = -1;

        // The operator's initials, for the glyph the header paints when they
        // set no picture. Recomputed once per operator: this draws on every
        // repaint, and the initials change only when the operator does.
        public static string Initials(bool online)
        {
            // Offline, or with an empty name, the initials come from "OPERATOR" instead.
            var who = online && Nexus.Name.Length > 0 ? Nexus.Name : "OPERATOR";
            if (!string.Equals(who, _initFor, StringComparison.Ordinal))
            {
                _initFor = who;
                _initials = OperatorFile.Initials(who);
            }
            return _initials;
        }

        // What the header shows, read from the collection every frame so a
        // sync that lands behind a screen is there when it is seen.
        public static void FromStore(ArchiveStore st)
        {
            // With no store, the header shows a placeholder with zero bits and offline initials.
            if (st == null) { OsChrome.Model("- IVE", 0, false, false, false, Initials(false)); return; }
            int n, m, bits; bool on, practice;
            // A failing read logs and returns without calling Model, so the header keeps the last
            // facts it was given for that frame.
            try { n = st.Count; m = st.Capacity; bits = st.Bits;
                  on = st.ServerLedger; practice = st.IsPractice; }
            catch (Exception e) { Debug.LogWarning("[OS] the header's facts: " + e.GetType().Name + " " + e.Message); return; }
            // The label is rebuilt only when a count changes, so a steady collection allocates no
            // string per frame; 12 held of 40 gives "12 / 40 IVE".
            if (n != _capN || m != _capM) { _capN = n; _capM = m; _cap = n + " / " + m + " IVE"; }
            OsChrome.Model(_cap, bits, true, on, practice, Initials(on));
        }

        // OS's "home" tip for a pending refresh. The destination's request
        // flags are raised before the scene loads. Anything else, or no
        // pending refresh, opens home and fetches nothing extra.
        public static void ToArchive(string pending)
        {
            // Values not listed here, including "home", raise no flag.
            switch (pending)
            {
                case "hub": ArchiveScreen.PendingHub = true; break;
                case "market": ArchiveScreen.PendingMarket = "last"; break;
                case "operator": ArchiveScreen.PendingOperator = true; break;
            }
            Haptics.Buzz(new int[] { 8 });
            Debug.Log("[OS] to the archive" + (pending == "home" ? "" : " (" + pending + " pending)"));
            SceneManager.LoadScene("Archive");
        }
    }
}

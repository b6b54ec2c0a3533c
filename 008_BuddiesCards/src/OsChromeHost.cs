using System;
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
    /// collection, and takes a tip home to the archive.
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

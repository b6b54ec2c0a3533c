/*
 * Connects the account screens to the Nexus by filling in the delegates that AuthSheet and
 * SysSheet call, so those sheets read state and start actions without depending on the network
 * code. Install is guarded to run once; NexusLine turns the link state into the sheet's status
 * text, and Run awaits fire-and-forget tasks and logs their failures.
 */
using System;
using UnityEngine;
using Buddies.Data;
using Buddies.UI;

namespace Buddies.Net
{
    /// <summary>
    /// Hands the Nexus to the screens that draw the account: the sign-in sheet's door and the
    /// SYSTEM sheet's ACCOUNT tab. Installed once at boot (BootPill.Start).
    /// </summary>
    public static class NexusHooks
    {
        static bool _installed;

        public static void Install()
        {
            // The flag makes repeat calls no-ops, so the delegates are assigned exactly once.
            if (_installed) return;
            _installed = true;
            AuthSheet.Authorize = Nexus.Authorize;
            SysSheet.SignedIn = () => Nexus.SignedIn;
            SysSheet.OnlineSlot = () => ArchiveSlot.IsOnline;
            SysSheet.AccountLine = () => Nexus.Name.Length > 0 ? Nexus.Name + "  -  " + Nexus.MaskedEmail : Nexus.MaskedEmail;
            SysSheet.NexusLine = NexusLine;
            SysSheet.SetOnlineSlot = on => Nexus.UseOnline(on);
            // The lambdas call Sync or SignOut only when the button fires, and Run keeps any
            // exception from escaping the UI callback.
            SysSheet.SyncNow = () => Run(Nexus.Sync(), "sync");
            SysSheet.SignOut = () => Run(Nexus.SignOut(), "sign out");
            SysSheet.SigningOut = () => Nexus.SigningOut;
            SysSheet.CuratorName = () => Nexus.SignedIn && Nexus.Name.Length > 0 ? Nexus.Name : "";
            SysSheet.DeleteAccount = Nexus.DeleteAccount;
        }

        /// <summary>The NEXUS row: how the account's link stands, in the sheet's own words.</summary>
        static string NexusLine()
        {
            if (!Nexus.SignedIn) return "offline - not signed in";
            if (Nexus.Syncing) return "syncing...";
            switch (Nexus.State)
            {
                case Nexus.St.Connecting: return "connecting...";
                case Nexus.St.Online:
                    // An Online state while the active slot is not the online one reports the
                    // phone's own buddies, not a balance. The sync time is shown in local hours
                    // and minutes.
                    return ArchiveSlot.IsOnline ? "online - " + Nexus.Bits + " bits, synced " + Nexus.LastSync.ToLocalTime().ToString("HH:mm") : "offline - this phone's own buddies";
                case Nexus.St.Offline: return "unreachable - playing on what is here";
                case Nexus.St.Skewed: return "waiting for an update of the app";
                default: return "offline";
            }
        }

        /// <summary>
        /// async void with a catch-all, so a failed task is logged and never thrown back into the
        /// sheet's frame.
        /// </summary>
        static async void Run(System.Threading.Tasks.Task t, string what)
        {
            try { await t; }
            catch (Exception e) { Debug.LogWarning("[NEXUS] " + what + ": " + e.GetType().Name + " " + e.Message); }
        }
    }
}

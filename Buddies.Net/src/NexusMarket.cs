using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using static Buddies.Evolution.Organism.Json;
using Buddies.Data;
using Buddies.Data.Market;

namespace Buddies.Net
{
    /// Which legacy ledgers of the old archive carry a paid record.
    public sealed class PurchaseLog
    {
        public bool Prov, Stim, Blueprint;
    }

    /// What a wallet cycle did.
    public sealed class SyncReport
    {
        public int Joined, Departed, LivesUp, LivesDown, LivesKept, ValesUp, ValesDown, Claims, Refused, Bits, Bought, Held;
        public string Warning;
        public int Unsent;
        public int ValesRefused, ValesKept, ValesHeld;

        /// Appends one warning line; the text stops growing past 400 chars.
        public void Warn(string w) { if (!string.IsNullOrEmpty(w)) Warning = Warning == null ? w : (Warning.Length < 400 ? Warning + " / " + w : Warning); }
        /// The summary line of the cycle.
        public string Line()
        {
            // Held, the REFUSED, kept and held-back vale counts and Bought and Refused appear only
            // when above zero; the other counts are always printed, even at zero.
            return Joined + " joined, " + Departed + " left"
                + (Held > 0 ? " (" + Held + " held)" : "")
                + ", lives " + LivesDown + " down / " + LivesUp + " up / " + LivesKept + " kept, vales " + ValesDown + " down / " + ValesUp + " up"
                + (ValesRefused > 0 ? " / " + ValesRefused + " REFUSED" : "")
                + (ValesKept > 0 ? " / " + ValesKept + " kept" : "")
                + (ValesHeld > 0 ? " / " + ValesHeld + " held back" : "")
                + ", " + Claims + " claims marked"
                + (Bought > 0 ? ", " + Bought + " purchases applied" : "")
                + (Refused > 0 ? ", " + Refused + " refused (see log)" : "")
                + " -- " + Bits + " bits";
        }
    }

    public static partial class NexusMarket
    {
        /// Purchase notices the wallet returned and the game has not yet shown.
        static readonly List<Notice> _notices = new List<Notice>();

        static readonly string[] StimKeys = { "overclock", "plating", "focus" };

        /// The grant one paid order produces. An extract carries no seeds
        /// or pieces.
        public static MarketGrant Grant(Purchase p)
        {
            var g = new MarketGrant
            {
                Id = p.Id, Item = p.Item, Seq = p.Seq, Qty = Math.Max(1, p.Qty),
                Total = p.Total, Slots = p.Slots, N = p.N, Salvage = p.Salvage,
                Deed = p.Deed ?? "", Prov = p.Prov ?? "", Stim = p.Stim ?? "",
                Blueprint = p.Blueprint ?? "",
            };
            // An extract returns before the seed and piece lists are copied, so its grant keeps
            // them empty whatever the order carried.
            if (p.Item == "extract") return g;
            g.Seeds.AddRange(p.Seeds); g.Pieces.AddRange(p.Pieces);
            return g;
        }

        public static int NoticeCount { get { return _notices.Count; } }
        /// Queues the notices the wallet returned, de-duplicated by id.
        /// Notices posted for an account that is no longer signed in are
        /// dropped.
        public static void Notify(IEnumerable<Notice> list, string account = null)
        {
            // A null account skips the check, so the notices are always queued; only a named
            // account that differs from the signed-in key is refused.
            if (account != null && account != Nexus.CurrentKey)
            {
                Debug.Log("[NEXUS] SOLD notices of an account that is no longer signed in -- dropped (they wait on the server)");
                return;
            }
            foreach (var n in list)
                if (!_notices.Any(x => x.Id == n.Id)) _notices.Add(n);
            Nexus.Touch();
        }
        /// Drops every queued notice at an account boundary.
        internal static void ClearNotices()
        {
            _notices.Clear();
        }
        /// <summary>
        /// Peeks without removing; the notice stays first until Shown is called for it.
        /// </summary>
        public static Notice Next() { return _notices.Count > 0 ? _notices[0] : null; }

        /// Run after a notice prints — removes it and acknowledges the newest
        /// seen order id.
        public static void Shown(Notice n)
        {
            if (n == null) return;
            // Removing every id at or below the shown one assumes ids rise with order; older
            // notices still queued are acknowledged along with it, and a notice with a higher id
            // stays queued.
            _notices.RemoveAll(x => x.Id <= n.Id);
            Nexus.SeenNotices(n.Id);
        }
    }

}

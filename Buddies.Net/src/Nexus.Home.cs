using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Buddies.Data;
using Buddies.Evolution.Organism;

namespace Buddies.Net
{
    public static partial class Nexus
    {
        /// <summary>
        /// An online archive's home custody: the server tickets the move (no file travels) and
        /// the buddy leaves this side at once; the other side takes it at its next sync. Null
        /// when it is away, else why not.
        /// </summary>
        public static async Task<string> CustodyMove(ArchiveStore st, string seed, bool toHome)
        {
            if (!SignedIn || st == null || !st.ServerLedger) return "SIGN IN - AN ONLINE ARCHIVE MOVES BUDDIES THROUGH THE ACCOUNT";
            string why;
            HomeMoveParts parts = st.HomeMovePartsOf(seed, toHome, HomeKit.NewId(), st.HomePairId, out why, false, false);
            if (parts == null) return (why ?? "it cannot move").ToUpperInvariant();
            CustodyAnswer a;
            try
            {
                a = J.Read<CustodyAnswer>(await Rpc("custody_move", Body().Key("Seed").Str(parts.Seed).Key("MoveId").Str(parts.MoveId)
                    .Key("Moves").Int(parts.Moves).Key("ToHome").Bool(toHome).Key("HomeOnly").Bool(parts.HomeOnly)
                    .Key("Weight").Int(parts.Weight).End().ToString()));
            }
            catch (NexusException e) { return e.Say(); }
            if (!a.Ok && !a.Already) return (a.Why.Length > 0 ? a.Why : "the account refused the move").ToUpperInvariant();
            string gone = st.CommitMoveOut(parts, null, true);
            return gone != null ? gone.ToUpperInvariant() : null;
        }

        /// <summary>An online archive's parcel: the items leave here, and the account carries
        /// them to the other side. Null when sent, else why not (the items stay).</summary>
        public static async Task<string> ParcelSend(ArchiveStore st, IList<ParcelLine> lines)
        {
            if (!SignedIn || st == null || !st.ServerLedger) return "SIGN IN - AN ONLINE ARCHIVE SENDS ITS ITEMS THROUGH THE ACCOUNT";
            bool toHome = !st.IsHomeRole;
            string id = HomeKit.NewId();
            string gone = st.SealParcel(id, lines, toHome, "", true);
            if (gone != null) return gone.ToUpperInvariant();
            try
            {
                Json.W w = Body().Key("Id").Str(id).Key("ToHome").Bool(toHome).Key("Items").Arr();
                foreach (ParcelLine l in lines) w.Obj().Key("item").Str(l.Item).Key("n").Int(l.N).End();
                JObj a = await Rpc("parcel_send", w.EndArr().End().ToString());
                if (!J.Bool(a, "Ok")) { string why = J.Ascii(J.Str(a, "Why"), 80); st.ReturnParcel(id, why); return why.ToUpperInvariant(); }
            }
            catch (NexusException e) { st.ReturnParcel(id, e.Message); return e.Say(); }
            st.MarkParcelSent(id);
            return null;
        }
    }
}

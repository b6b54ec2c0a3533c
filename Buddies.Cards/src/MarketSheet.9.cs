using System;
using System.Threading.Tasks;
using UnityEngine;
using Buddies.Data;
using Buddies.Net;
using Buddies.Scan;

namespace Buddies.Cards
{
    /// <summary>
    /// The capsules sheet: a held buddy's stasis parts are sealed into a capsule,
    /// through the account service when online, or locally as a guest write when
    /// the service is not reachable, and the capsule's code is shown.
    /// </summary>
    public static partial class MarketSheet
    {
        enum CapMode { Home, Make, Preview, View, Scan }

        /// <summary>Seal-or-refuse a buddy's current stasis into a capsule.</summary>
        static async void Seal(EntityRow r, int price)
        {
            // The id is captured before any await, so the service call and the view use the buddy
            // as it was at the tap.
            var id = r.Id;
            if (NexusReady())
            {
                if (_online)
                {
                    _busy = true;
                    try
                    {
                        var cap = await Nexus.CapsuleMake(_store, id, price); // the service seals the stasis
                        // After the await the Market may have been released, and touching the view
                        // or reloading capsules then would act on a closed sheet.
                        if (_store == null) return;                            // the Market closed meanwhile
                        Play("coins"); Haptics.Buzz(14);
                        OpenView(cap.Ticket, id, own: true, toTry: true, cap: cap.Cap);
                        Toast(BuddyName.Upper(r.Name ?? "IT", r.Id)
                                  + " IS SEALED - SHOW THE QR OR SHARE THE CODE", false);
                        After(); LoadCapsules();
                    }
                    catch (NexusException e) { Play("error"); Toast(e.Say(), true); }
                    finally { _busy = false; }
                    return;
                }
                // Offline: the device seals the capsule locally as a guest write.
                string why = null;
                var parts = _store.StasisOf(id, ref why);
                if (parts == null)
                {
                    Play("error"); Toast(why.ToUpperInvariant(), true); return;
                }
                // Busy is raised only after the local refusal check, so a refused buddy never
                // blocks the sheet.
                _busy = true;
                try
                {
                    // The capsule is made off the main thread.
                    var from = OfflineName();
                    string code = null, bad = null;
                    var store = _store;
                    await Task.Run(() => GuestMakeCmd(store, parts, from, ref code, ref bad));
                    // A missing code counts as failure even without an error text, so the shelf is
                    // never freed without a capsule to hold its parts.
                    if (bad != null || code == null)
                    {
                        if (_store == null) return;                            // the Market closed meanwhile
                        Play("error"); Toast("NOT SEALED - " + (bad ?? "no capsule").ToUpperInvariant(), true);
                        return;
                    }
                    // THEN free the shelf — the capsule exists; release runs
                    // on the main thread
                    store.ReleaseIntoCapsule(parts, code);
                    if (_store == null) return;                                // the Market closed meanwhile
                    Play("coins"); Haptics.Buzz(14);
                    // A local capsule is keyed by the parts' seed and has no service cap, so the
                    // view gets an empty cap string.
                    OpenView(code, parts.Seed, own: false, toTry: false, nativeLocal: true, cap: "");
                    Toast(BuddyName.Upper(r.Name ?? "IT", r.Id) + " IS IN ITS CAPSULE - SHARE IT OR SAVE THE FILE", false);
                    After();
                }
                catch (Exception e)
                {
                    Debug.LogError("[CAPSULE] seal: " + e);
                    Play("error"); Toast("NOT SEALED - " + J.Ascii(e.Message, 60).ToUpperInvariant(), true);
                }
                finally { _busy = false; }
                return;
            }
        }
    }
}
